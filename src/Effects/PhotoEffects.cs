using System;
using KSP.Game;
using MunShot.Posing;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MunShot.Effects;

/// <summary>
/// An effect the player brought into the scene for a photo: a copy of one of the game's particle
/// effects, held still at a chosen moment and scaled to a chosen size, shown by a marker that can
/// be picked, and destroyed together with it.
/// </summary>
public sealed class PhotoEffect : IMarkedPlaceable
{
    /// <summary>The range <see cref="Size"/> is clamped to.</summary>
    public const float MinSize = 0.1f;

    /// <inheritdoc cref="MinSize"/>
    public const float MaxSize = 5f;

    /// <summary>How far into its run a new effect starts, as a share of its length: most effects
    /// are in full swing there, where at 0 nothing has come out yet.</summary>
    private const float StartShare = 0.4f;

    private static readonly Color MarkerColor = new Color(1f, 0.6f, 0.2f, 1f);

    private readonly GameObject _root;
    private readonly GameObject _effect;
    private readonly ParticleSystem[] _systems;
    private readonly PlaceableMarker _marker;
    private float _moment;
    private float _size;
    private bool _gone;

    /// <summary>What was last simulated, so the particles are only run again when one changes.</summary>
    private bool _shown;
    private float _shownMoment;
    private float _shownSize;
    private Vector3 _shownPosition;
    private Quaternion _shownRotation;

    public PhotoEffectKind Kind { get; }

    /// <summary>The effect's number among those of its kind, fixed when it was created.</summary>
    public int Number { get; }

    /// <inheritdoc />
    public Transform Root => _gone ? null : _root.transform;

    /// <inheritdoc />
    public bool IsPlaceable => !_gone;

    /// <inheritdoc />
    public Vector3 Centre => _root.transform.position;

    /// <summary>Smoke, fire and sparks have a way up and a way out, so every effect can be turned.</summary>
    public bool CanTurn => true;

    /// <summary>The effect's length in seconds: the furthest <see cref="Moment"/> goes.</summary>
    public float MaxMoment { get; }

    /// <summary>Seconds into the effect that the photo shows, 0 to <see cref="MaxMoment"/>.</summary>
    public float Moment
    {
        get => _moment;
        set => _moment = Mathf.Clamp(value, 0f, MaxMoment);
    }

    /// <summary>A scale on the game's effect: 1 is as the game plays it, 0.1 to 5.</summary>
    public float Size
    {
        get => _size;
        set => _size = Mathf.Clamp(value, MinSize, MaxSize);
    }

    public PhotoEffect(PhotoEffectSpec spec, int number, GameObject prefab, Transform parent, Vector3 position,
        Quaternion rotation, Shader markerShader)
    {
        if (spec == null) throw new ArgumentNullException(nameof(spec));
        if (prefab == null) throw new ArgumentNullException(nameof(prefab));
        Kind = spec.Kind;
        Number = number;
        MaxMoment = spec.Length;
        _moment = spec.Length * StartShare;
        _size = Mathf.Clamp(spec.DefaultSize, MinSize, MaxSize);
        var name = $"MunShot effect {spec.Kind} {number}";
        _root = new GameObject(name);
        // As with the lights: the parent first, keeping local values, then the world pose.
        _root.transform.SetParent(parent, false);
        _root.transform.SetPositionAndRotation(position, rotation);
        // The copy sits at the root's origin, so moving and turning the root moves the effect.
        _effect = Object.Instantiate(prefab, _root.transform, false);
        _effect.name = name + " particles";
        _effect.transform.localPosition = Vector3.zero;
        _effect.transform.localRotation = Quaternion.identity;
        _effect.transform.localScale = Vector3.one * _size;
        _effect.SetActive(true);
        _systems = TopSystems(_effect.transform);
        _marker = new PlaceableMarker(_root.transform, name, markerShader, MarkerColor);
    }

    /// <summary>
    /// Shows the effect at its moment and size. The game is paused, so the particles don't run by
    /// themselves: they're simulated from the start up to the moment by hand, and only again when
    /// the moment, the size or the effect's place has changed.
    /// </summary>
    public void Tick()
    {
        if (_gone) return;
        var at = _root.transform;
        if (_shown && _shownMoment == _moment && _shownSize == _size && at.position == _shownPosition &&
            at.rotation == _shownRotation)
            return;
        _effect.transform.localScale = Vector3.one * _size;
        // Simulating from a restart leaves each system paused at the moment, child systems with it.
        foreach (var system in _systems)
            if (system != null) system.Simulate(_moment, true, true);
        _shown = true;
        _shownMoment = _moment;
        _shownSize = _size;
        _shownPosition = at.position;
        _shownRotation = at.rotation;
    }

    /// <inheritdoc />
    public void ShowMarker(bool shown) => _marker.Shown = shown;

    /// <inheritdoc />
    public bool TryPick(Ray ray, out Vector3 point)
    {
        point = default(Vector3);
        return !_gone && _marker.TryPick(ray, out point);
    }

    /// <summary>Gone for good, marker and particles together.</summary>
    public void Destroy()
    {
        _gone = true;
        Object.Destroy(_root);
        _marker.Destroy();
    }

    /// <summary>
    /// The systems with no other system above them in the copy: simulating those with their
    /// children runs each system once.
    /// </summary>
    private static ParticleSystem[] TopSystems(Transform top)
    {
        var all = top.GetComponentsInChildren<ParticleSystem>(true);
        return Array.FindAll(all, system =>
        {
            for (var up = system.transform; up != top && up != null;)
            {
                up = up.parent;
                if (up != null && up.GetComponent<ParticleSystem>() != null) return false;
            }
            return true;
        });
    }
}

/// <summary>
/// The photo mode's effects, at most <see cref="MaxEffects"/> at a time, numbered per kind. Each
/// is loaded from the game's assets, so adding one answers later.
/// </summary>
public sealed class PhotoEffects : PlaceableSet<PhotoEffect>
{
    /// <summary>The most effects there can be at a time.</summary>
    public const int MaxEffects = 8;

    /// <summary>How far in front of the camera a new effect lands, in metres: further than a light,
    /// as the effects are bigger.</summary>
    private const float DistanceInFront = 5f;

    private readonly Action<string> _logWarning;

    /// <summary>Loads asked for and not answered yet; they count towards the maximum.</summary>
    private int _loading;

    /// <summary>Clear bumps it, so loads begun before then see a stale number and add nothing.</summary>
    private int _generation;

    public PhotoEffects(Action<string> logInfo, Action<string> logWarning)
        : base(MaxEffects, logInfo)
    {
        _logWarning = logWarning ?? throw new ArgumentNullException(nameof(logWarning));
    }

    /// <summary>
    /// Loads the kind's effect and puts it in front of the camera, selected, then answers
    /// <paramref name="done"/> with it; with null at the maximum, without a camera, without a
    /// marker shader or when the load failed. Without a parent the effect goes under the scene's
    /// root, with a warning. A load that ends after <see cref="Clear"/> adds nothing and answers
    /// null.
    /// </summary>
    public void Add(PhotoEffectKind kind, Camera camera, Transform parent, Action<PhotoEffect> done)
    {
        if (done == null) throw new ArgumentNullException(nameof(done));
        if (All.Count + _loading >= MaxEffects || camera == null)
        {
            done(null);
            return;
        }
        var shader = PlaceableMarker.FindShader(_logWarning);
        if (shader == null)
        {
            done(null);
            return;
        }
        var assets = GameManager.Instance?.Assets;
        if (assets == null)
        {
            _logWarning("Photo mode: the game's asset provider isn't available, so effects can't be loaded.");
            done(null);
            return;
        }
        if (parent == null)
            _logWarning("Photo mode: no vessel to place effects beside; the effect goes under the " +
                        "scene's root, so a floating origin shift would move it.");

        var spec = PhotoEffectSpec.Of(kind);
        var generation = _generation;
        // Where the camera looks now, for when the camera is gone by the time the load ends.
        var camTransform = camera.transform;
        var position = camTransform.position + camTransform.forward * DistanceInFront;
        var rotation = Upright(position, camTransform);
        _loading++;
        assets.Load<GameObject>(spec.Address, prefab =>
        {
            if (generation != _generation)
            {
                // Cleared while loading: nothing is made, and the answer is that nothing was added.
                LogInfo($"Photo mode: the {kind} effect finished loading after the effects were cleared; dropped.");
                done(null);
                return;
            }
            _loading--;
            if (prefab == null)
            {
                _logWarning($"Photo mode: the game's effect '{spec.Address}' didn't load.");
                done(null);
                return;
            }
            if (camera != null)
            {
                camTransform = camera.transform;
                position = camTransform.position + camTransform.forward * DistanceInFront;
                rotation = Upright(position, camTransform);
            }
            // A parent destroyed while loading counts as none, as Unity's null check has it.
            var under = parent != null ? parent : null;
            var effect = new PhotoEffect(spec, FreeNumber(other => other.Kind == kind), prefab, under,
                position, rotation, shader);
            Added(effect);
            effect.Tick();
            LogInfo($"Photo mode: {Describe(effect)} added {DistanceInFront}m in front of the camera, " +
                    $"under '{(under != null ? under.name : "<scene root>")}'.");
            done(effect);
        }, true);
    }

    /// <summary>Shows every effect at its moment and size; called every frame while open.</summary>
    public void Tick()
    {
        foreach (var effect in All) effect.Tick();
    }

    /// <summary>Removes every effect, and drops the loads still on their way.</summary>
    public override void Clear()
    {
        _generation++;
        _loading = 0;
        base.Clear();
    }

    protected override string Describe(PhotoEffect effect) => $"{effect.Kind} effect {effect.Number}";

    protected override string PluralName => "effect(s)";

    /// <summary>Facing the way the camera does, but standing up from the ground, so smoke and fire
    /// rise.</summary>
    private static Quaternion Upright(Vector3 position, Transform camera)
    {
        var up = Planet.UpAt(position, camera.up);
        var forward = Vector3.ProjectOnPlane(camera.forward, up);
        if (forward.sqrMagnitude < 1e-6f) forward = Vector3.ProjectOnPlane(camera.up, up);
        return forward.sqrMagnitude < 1e-6f ? camera.rotation : Quaternion.LookRotation(forward, up);
    }
}
