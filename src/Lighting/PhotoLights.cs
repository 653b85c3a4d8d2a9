using System;
using MunShot.Posing;
using UnityEngine;

namespace MunShot.Lighting;

/// <summary>
/// A light the player brought into the scene for a photo: a point or a spot with a colour,
/// brightness, range and spot angle, shown by a marker that can be picked, and destroyed together
/// with it.
/// </summary>
public sealed class PhotoLight : IMarkedPlaceable
{
    /// <summary>The range <see cref="Brightness"/> is clamped to.</summary>
    public const float MinBrightness = 0.1f;

    /// <inheritdoc cref="MinBrightness"/>
    public const float MaxBrightness = 8f;

    /// <summary>The range <see cref="Range"/> is clamped to, in metres.</summary>
    public const float MinRange = 1f;

    /// <inheritdoc cref="MinRange"/>
    public const float MaxRange = 200f;

    /// <summary>The range <see cref="SpotAngle"/> is clamped to, in degrees.</summary>
    public const float MinSpotAngle = 5f;

    /// <inheritdoc cref="MinSpotAngle"/>
    public const float MaxSpotAngle = 150f;

    private readonly GameObject _root;
    private readonly Light _light;
    private readonly PlaceableMarker _marker;
    private readonly GameObject _pointer;

    /// <summary>The kerbals' layer, read in <see cref="Apply"/> while <see cref="KerbalsOnly"/> is on.</summary>
    private readonly Func<int> _kerbalLayer;

    private PhotoLightKind _kind;
    private Color _color = Color.white;
    private float _brightness = 2f;
    private float _range = 10f;
    private float _spotAngle = 45f;
    private bool _kerbalsOnly;
    private bool _gone;

    /// <summary>The light's number, fixed when it was created.</summary>
    public int Number { get; }

    /// <inheritdoc />
    public Transform Root => _gone ? null : _root.transform;

    /// <inheritdoc />
    public bool IsPlaceable => !_gone;

    /// <inheritdoc />
    public Vector3 Centre => _root.transform.position;

    /// <summary>Only a spot has a direction worth turning.</summary>
    public bool CanTurn => _kind == PhotoLightKind.Spot;

    public PhotoLightKind Kind
    {
        get => _kind;
        set
        {
            _kind = value;
            Apply();
        }
    }

    /// <summary>Alpha ignored: the colour is always kept at full alpha.</summary>
    public Color Color
    {
        get => _color;
        set
        {
            // Forcing alpha to 1 means a translucent colour picked by the player can't dim the
            // light or the marker.
            _color = new Color(value.r, value.g, value.b, 1f);
            Apply();
        }
    }

    public float Brightness
    {
        get => _brightness;
        set
        {
            // Values outside the range are clamped, not rejected, for example 20 becomes 8.
            _brightness = Mathf.Clamp(value, MinBrightness, MaxBrightness);
            Apply();
        }
    }

    public float Range
    {
        get => _range;
        set
        {
            _range = Mathf.Clamp(value, MinRange, MaxRange);
            Apply();
        }
    }

    /// <summary>The outer angle; the inner one is kept a fixed fraction of it in <see cref="Apply"/>,
    /// so there's one control for how wide the light opens.</summary>
    public float SpotAngle
    {
        get => _spotAngle;
        set
        {
            _spotAngle = Mathf.Clamp(value, MinSpotAngle, MaxSpotAngle);
            Apply();
        }
    }

    /// <summary>On: the light reaches the kerbals' layer only. Off: every layer but layer 8.</summary>
    public bool KerbalsOnly
    {
        get => _kerbalsOnly;
        set
        {
            _kerbalsOnly = value;
            Apply();
        }
    }

    public PhotoLight(int number, Transform parent, Vector3 position, Quaternion rotation, Shader markerShader,
        Func<int> kerbalLayer)
    {
        Number = number;
        // The layer is read on every Apply rather than stored, so a later change is picked up by
        // the next Apply.
        _kerbalLayer = kerbalLayer ?? throw new ArgumentNullException(nameof(kerbalLayer));
        _root = new GameObject($"MunShot light {number}");
        // The parent is set first, keeping local values, and then the world pose is written. This
        // way the requested position and rotation hold whatever the parent's transform is.
        _root.transform.SetParent(parent, false);
        _root.transform.SetPositionAndRotation(position, rotation);
        _light = _root.AddComponent<Light>();
        _light.shadows = LightShadows.None;
        _marker = new PlaceableMarker(_root.transform, $"MunShot light {number}", markerShader, _color);
        // The pointer sits 0.12 m along local +Z, which is the direction a spot shines.
        _pointer = _marker.AddPart(PrimitiveType.Cylinder, new Vector3(0f, 0f, 0.12f),
            new Vector3(0.03f, 0.06f, 0.03f));
        // A cylinder laid along the light's own +Z, pointing where a spot shines.
        _pointer.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        // Apply runs here so the new light already has the defaults: a white point light,
        // brightness 2, range 10 m, angle 45°.
        Apply();
    }

    /// <summary>Shows or hides the marker; the pointer shows only with it, and only on a spot.</summary>
    public void ShowMarker(bool shown)
    {
        _marker.Shown = shown;
        _pointer.SetActive(shown && _kind == PhotoLightKind.Spot);
    }

    /// <inheritdoc />
    public bool TryPick(Ray ray, out Vector3 point)
    {
        point = default(Vector3);
        return !_gone && _marker.TryPick(ray, out point);
    }

    /// <summary>Gone for good, marker and light together.</summary>
    public void Destroy()
    {
        _gone = true;
        // Destroying the root takes the Light component with it. The marker is released
        // separately.
        UnityEngine.Object.Destroy(_root);
        _marker.Destroy();
    }

    private void Apply()
    {
        _light.type = _kind == PhotoLightKind.Spot ? LightType.Spot : LightType.Point;
        _light.color = _color;
        _light.intensity = _brightness;
        _light.range = _range;
        _light.spotAngle = _spotAngle;
        // The inner angle is 0.6 of the outer one, for example 45° gives 27°.
        _light.innerSpotAngle = _spotAngle * 0.6f;
        // 1 << layer turns a layer index into a mask bit. The other mask is every bit but layer 8.
        _light.cullingMask = _kerbalsOnly ? 1 << _kerbalLayer.Invoke() : ~(1 << 8);
        _marker.Color = _color;
        // The pointer is resynced here because a change of Kind has to hide or show it.
        _pointer.SetActive(_marker.Shown && _kind == PhotoLightKind.Spot);
    }
}

/// <summary>
/// The photo mode's lights, at most <see cref="MaxLights"/> at a time.
/// </summary>
public sealed class PhotoLights : Posing.PlaceableSet<PhotoLight>
{
    /// <summary>The most lights there can be at a time.</summary>
    public const int MaxLights = 4;

    /// <summary>How far in front of the camera a new light lands, in metres, turned the way the
    /// camera is.</summary>
    private const float DistanceInFront = 2f;

    private readonly Action<string> _logWarning;
    private readonly Func<int> _kerbalLayer;

    public PhotoLights(Func<int> kerbalLayer, Action<string> logInfo, Action<string> logWarning)
        : base(MaxLights, logInfo)
    {
        _kerbalLayer = kerbalLayer ?? throw new ArgumentNullException(nameof(kerbalLayer));
        _logWarning = logWarning ?? throw new ArgumentNullException(nameof(logWarning));
    }

    /// <summary>
    /// Null at the maximum, without a camera, or without a marker shader. Without a parent the
    /// light goes under the scene's root, with a warning.
    /// </summary>
    public PhotoLight Add(Camera camera, Transform parent)
    {
        // When null is returned here, nothing has been created or added.
        if (!CanAdd || camera == null) return null;
        var shader = PlaceableMarker.FindShader(_logWarning);
        if (shader == null) return null;
        if (parent == null)
            _logWarning.Invoke("Photo mode: no vessel to place lights beside; the light goes under the " +
                               "scene's root, so a floating origin shift would move it.");
        var camTransform = camera.transform;
        var light = new PhotoLight(FreeNumber(_ => true), parent,
            camTransform.position + camTransform.forward * DistanceInFront, camTransform.rotation,
            shader, _kerbalLayer);
        Added(light);
        LogInfo.Invoke($"Photo mode: light {light.Number} added " +
            $"{DistanceInFront}m in front of the camera, under '{(parent != null ? parent.name : "<scene root>")}'.");
        return light;
    }

    protected override string Describe(PhotoLight light) => $"light {light.Number}";

    protected override string PluralName => "light(s)";
}
