using System;
using System.Collections.Generic;
using KSP.Game;
using UnityEngine;

namespace MunShot.Posing;

/// <summary>
/// A kerbal's 3D double, posed for a photo - see <c>PhotoDoubleFactory</c> for how it's built.
/// </summary>
public sealed class PhotoDouble
{
    /// <summary>
    /// A double moves from Building to Ready or Failed once and never back.
    /// </summary>
    public enum BuildState { Building, Ready, Failed }

    /// <summary>How long <see cref="Tick"/> keeps waiting for a model the game never finishes.</summary>
    private const float BuildTimeoutSeconds = 20f;

    /// <summary>Ticks (frames) after <c>CharacterExists</c> before the face is set up.</summary>
    private const int FramesAfterBuilt = 2;

    /// <summary>Part of the name of the visor's renderers inside the model.</summary>
    private const string VisorName = "visor";
    private const string HelmetName = "helm_spacesuit_01(Clone)";
    private const string HelmetMeshName = "mesh_helmet_01";
    private const string EyeOffsetParameter = "eyeOffsetPercentage";
    private const string EyeSymmetryParameter = "EyeSymmetry_Phase";
    private const string EyeHeightAttribute = "EYEHEIGHT";
    private const string EyeSymmetryAttribute = "EYESYMMETRY";

    private readonly float _startedAt;
    private int _framesSinceBuilt;

    private Light[]? _lights;
    private Material? _helmetMaterial;
    private bool _lightsRequested;
    private static readonly int EmissionMapId = Shader.PropertyToID("_EmissionMap");
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
    // The faceplate's emission colour while the lamps are lit; linear, over 1.
    private static readonly Color LampGlow = new(2.6082377f, 2.6082377f, 2.6082377f, 1f);

    /// <summary>The game's roster pick for this kerbal.</summary>
    public KerbalCandidate Source { get; }

    public Kerbal3DModel Model { get; }

    public Animator Animator { get; }

    public BuildState State { get; private set; } = BuildState.Building;

    /// <summary>Why the build failed; non-null only in <see cref="BuildState.Failed"/>.</summary>
    public string? Failure { get; private set; }

    public bool HelmetOn { get; private set; } = true;

    public bool VisorOn { get; private set; } = true;

    /// <remarks>Built by <see cref="PhotoDoubleFactory"/> only.</remarks>
    internal PhotoDouble(KerbalCandidate source, Kerbal3DModel model, Animator animator)
    {
        // Unscaled time, so the timeout runs the same whatever the game's time scale.
        _startedAt = Time.unscaledTime;
        Source = source;
        Model = model;
        Animator = animator;
    }

    /// <summary>Advance the build one frame. Returns <c>true</c> once <see cref="State"/> is no longer <see cref="BuildState.Building"/>.</summary>
    public bool Tick()
    {
        if (State != BuildState.Building)
        {
            return false;
        }
        // True also for a model Unity has destroyed.
        if (Model == null)
        {
            return Fail("its model was destroyed while being built");
        }
        if (!Model.CharacterExists)
        {
            // Keeps returning false while waiting; only past 20 seconds does Fail end the build.
            return Time.unscaledTime - _startedAt > BuildTimeoutSeconds
                && Fail($"the game didn't finish building it within {BuildTimeoutSeconds:0} seconds");
        }
        // With FramesAfterBuilt at 2, the first tick that sees the character only counts; the
        // second sets up the face.
        if (++_framesSinceBuilt < FramesAfterBuilt)
        {
            return false; // gives the model a frame to settle first
        }
        SetFace();
        State = BuildState.Ready;
        return true;
    }

    /// <summary>Command the helmet on or off for this double.</summary>
    public void SetHelmet(bool on)
    {
        HelmetOn = on;
        if (Model != null)
        {
            Model.SetHelmetVisible(on);
        }
        // The lamps depend on the helmet, so they're re-evaluated whenever it changes.
        ApplyLights();
    }

    /// <summary>On if the lamps are wanted, whether or not the helmet that carries them is on.</summary>
    public bool LightsOn { get; private set; }

    /// <summary>
    /// Command the helmet lamps and the faceplate glow on or off for this double. The first time they
    /// are asked for, the parts are fitted (<see cref="FitLights"/>) once their assets are available.
    /// </summary>
    public void SetLights(bool on, HelmetLightAssets assets, Action<string> logWarning)
    {
        LightsOn = on;
        if (on && !_lightsRequested)
        {
            // Set before asking, so later calls never fit a second rig. Switching off afterwards
            // doesn't cancel the fitting; FitLights applies whatever state holds when the assets
            // arrive.
            _lightsRequested = true;
            assets.Get((rig, glow) => FitLights(rig, glow, logWarning));
        }
        ApplyLights();
    }

    private void FitLights(GameObject? rig, Texture2D? glow, Action<string> logWarning)
    {
        // If the double was destroyed before the assets arrived, or no rig came, nothing is
        // fitted.
        if (Model == null || rig == null)
        {
            return;
        }
        var helmet = FindChild(Model.transform, HelmetName);
        if (helmet == null)
        {
            logWarning($"Photo double of {Source.Name}: no helmet '{HelmetName}' to fit helmet lights to.");
            return;
        }
        // The faceplate glow is the helmet mesh's emission map, on this renderer's own instance of
        // its material, so only the double glows.
        var faceplate = helmet.Find(HelmetMeshName);
        var renderer = faceplate != null ? faceplate.GetComponent<MeshRenderer>() : null;
        if (renderer != null && glow != null)
        {
            // renderer.material gives this renderer its own copy, which this double owns and
            // destroys in Destroy.
            _helmetMaterial = renderer.material;
            _helmetMaterial.SetTexture(EmissionMapId, glow);
        }
        // The lamps are parented under the helmet so they follow it; layer 8 is taken out of what
        // they light.
        var mount = UnityEngine.Object.Instantiate(rig, helmet, false);
        // Inactive lights are included, so all of the rig's lamps get switched.
        _lights = mount.GetComponentsInChildren<Light>(true);
        foreach (var light in _lights)
        {
            light.cullingMask &= ~(1 << 8);
        }
        ApplyLights();
    }

    private void ApplyLights()
    {
        // Taking the helmet off keeps LightsOn, so the lamps come back with the helmet.
        var lit = LightsOn && HelmetOn;
        if (_helmetMaterial != null)
        {
            _helmetMaterial.SetColor(EmissionColorId, lit ? LampGlow : Color.black);
        }
        if (_lights == null)
        {
            return;
        }
        foreach (var light in _lights)
        {
            // Lights destroyed with the model are skipped.
            if (light != null)
            {
                light.enabled = lit;
            }
        }
    }

    /// <summary>Depth-first search by name.</summary>
    private static Transform? FindChild(Transform parent, string name)
    {
        // Pre-order search: a node is checked before its children, and the first match wins.
        foreach (Transform child in parent)
        {
            if (child.name == name)
            {
                return child;
            }
            var deeper = FindChild(child, name);
            if (deeper != null)
            {
                return deeper;
            }
        }
        return null;
    }

    /// <summary>Command the visor up (on) or down (off) for this double.</summary>
    public void SetVisor(bool on)
    {
        VisorOn = on;
        if (Model == null)
        {
            return;
        }
        // The visor may be several renderers within the model, so find them by name rather than by path.
        var seen = 0;
        foreach (var renderer in Model.GetComponentsInChildren<Renderer>(true))
        {
            // A case-insensitive substring match, so e.g. "Visor_glass" counts.
            if (renderer.gameObject.name.IndexOf(VisorName, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Hides the renderer while leaving its GameObject active.
                renderer.forceRenderingOff = !on;
                seen++;
            }
        }
        if (seen == 0)
        {
            VisorWarning = $"Photo double of {Source.Name}: no visor found (no renderer named '*{VisorName}*').";
        }
    }

    /// <summary>Non-null if the visor couldn't be operated.</summary>
    public string? VisorWarning { get; private set; }

    /// <summary>Destroys the double's GameObject. Safe to call twice.</summary>
    public void Destroy()
    {
        if (Model != null)
        {
            // Skipped without a running game; the model is taken off the game's update list before
            // it goes.
            KSP.Game.GameManager.Instance?.Game?.UnregisterUpdate(Model);
            UnityEngine.Object.Destroy(Model.gameObject);
        }
        if (_helmetMaterial != null)
        {
            UnityEngine.Object.Destroy(_helmetMaterial);
        }
        // Cleared so ApplyLights has nothing left to touch afterwards.
        _helmetMaterial = null;
        _lights = null;
    }

    /// <summary>Non-null if the face wasn't fully set up.</summary>
    public string? FaceWarning { get; private set; }

    /// <summary>
    /// Sets the animator's <c>eyeOffsetPercentage</c> and <c>EyeSymmetry_Phase</c> from the kerbal's
    /// <c>EYEHEIGHT</c> and <c>EYESYMMETRY</c> attributes.
    /// </summary>
    private void SetFace()
    {
        var problems = new List<string>();
        SetFloatFromAttribute(EyeOffsetParameter, EyeHeightAttribute,
            value => Convert.ToInt32(value), problems);
        SetFloatFromAttribute(EyeSymmetryParameter, EyeSymmetryAttribute,
            value => Convert.ToSingle(value), problems);
        if (problems.Count > 0)
        {
            FaceWarning = $"Photo double of {Source.Name}: face not fully set up ({string.Join("; ", problems)}).";
        }
    }

    private void SetFloatFromAttribute(string parameter, string attribute, Func<object, float> convert, List<string> problems)
    {
        if (!HasFloatParameter(parameter))
        {
            problems.Add($"the animation controller has no '{parameter}'");
            return;
        }
        // A missing or null attribute becomes a reported problem, not an exception.
        if (Model.Attributes == null || !Model.Attributes.TryGetValue(attribute, out var value) || value == null)
        {
            problems.Add($"the kerbal has no '{attribute}' attribute");
            return;
        }
        try
        {
            Animator.SetFloat(parameter, convert(value));
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            problems.Add($"'{attribute}' is {value.GetType().Name} '{value}', not a number");
        }
    }

    private bool HasFloatParameter(string name)
    {
        if (Animator == null)
        {
            return false;
        }
        foreach (var parameter in Animator.parameters)
        {
            // Both name and type must match, so a same-named parameter of another type is reported
            // as missing.
            if (parameter.type == AnimatorControllerParameterType.Float && parameter.name == name)
            {
                return true;
            }
        }
        return false;
    }

    private bool Fail(string reason)
    {
        State = BuildState.Failed;
        Failure = $"Photo double of {Source.Name} failed: {reason}.";
        // Returns true so Tick reports the build as finished.
        return true;
    }
}
