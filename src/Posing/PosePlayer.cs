using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Experimental.Animations;
using UnityEngine.Playables;

namespace MunShot.Posing;

/// <summary>
/// Holds a <see cref="ClipPose"/> still on a kerbal's Animator.
///
/// A <see cref="PlayableGraph"/> drives the Animator through its own output, given a sorting order
/// of <see cref="OutputSortingOrder"/>. The clip's playable is paused with a speed of zero, so
/// setting its time picks the frame that is shown and holds it.
///
/// The graph runs on <see cref="DirectorUpdateMode.UnscaledGameTime"/>; since the clip never
/// advances, the held frame does not change with game time.
///
/// The pose can also carry bones and eyes (<see cref="BonePose"/>, <see cref="EyeStyle"/>), which
/// compose with the clip: the eyes are a separate mesh, so nothing clashes; the bones override the
/// clip for those bones each frame, from <see cref="BonePoseDriver"/>.
/// </summary>
public sealed class PosePlayer
{
    /// <summary>
    /// Sorting order given to this graph's output in Build. It sets where the held pose falls among
    /// the outputs driving the same Animator, so changing it changes what the clip overrides or is
    /// overridden by.
    /// </summary>
    private const ushort OutputSortingOrder = 1000;
    private readonly Action<string> _logError;
    private readonly Action<string> _logInfo;
    private readonly Func<Animator, float> _gameSpeedFor;
    private readonly Dictionary<string, Transform> _bonesByName = new(StringComparer.Ordinal);
    private PlayableGraph _graph;
    private AnimationClipPlayable _clipPlayable;
    private AnimationClip _clip;
    private Animator _animator;
    private BonePoseDriver _driver;
    private BonePose _bones;
    private PoseEdits.BoneEdits _edits;
    private Animator _rigOf;
    private SkinnedMeshRenderer _hose;
    private EyeOverlay _eyes;
    private EyeStyle _eyeStyle;
    private EyeLashes _lashes;
    private bool _lashesOn;
    private bool _baseFrozen;

    /// <summary>The clip being held, or <c>null</c> if none is (a bones-only pose can be held too).</summary>
    public ClipPose? Current { get; private set; }

    /// <summary>The bone overrides being held, or <c>null</c> if none are.</summary>
    public BonePose CurrentBones => _bones;

    /// <summary>True while the bones being held carry the player's own adjustments.</summary>
    public bool HasEdits => _edits != null;

    /// <summary>The eye style being held, or <c>null</c> if none is.</summary>
    public EyeStyle CurrentEyes => _eyeStyle;

    /// <summary>True while the kerbal has its eye lashes on.</summary>
    public bool CurrentLashes => _lashesOn;

    /// <summary>True while a pose is being held on the current Animator.</summary>
    public bool IsHolding => _animator != null && ((Current.HasValue && _graph.IsValid()) || _bones != null);

    /// <summary>True while the held pose stops the base animation instead of blending with it.</summary>
    public bool FreezeBaseAnimation { get; private set; }

    /// <param name="gameSpeedFor">
    /// Resolves an Animator to the speed its base animation runs at, restored when the base
    /// animation is no longer frozen.
    /// </param>
    public PosePlayer(Action<string> logError, Action<string> logInfo, Func<Animator, float> gameSpeedFor)
    {
        _logError = logError ?? throw new ArgumentNullException(nameof(logError));
        _logInfo = logInfo ?? throw new ArgumentNullException(nameof(logInfo));
        _gameSpeedFor = gameSpeedFor ?? throw new ArgumentNullException(nameof(gameSpeedFor));
    }

    /// <summary>
    /// Every distinct clip on an Animator's controller, sorted by name. Clips are told apart by
    /// name; the first clip with a given name is kept.
    /// </summary>
    public static IReadOnlyList<AnimationClip> GetClips(Animator animator)
    {
        var clips = new List<AnimationClip>();
        var controller = animator != null ? animator.runtimeAnimatorController : null;
        if (controller == null)
        {
            return clips;
        }

        var seen = new HashSet<string>();
        foreach (var clip in controller.animationClips)
        {
            if (clip != null && seen.Add(clip.name))
            {
                clips.Add(clip);
            }
        }

        // Ordinal comparison is case-sensitive, so "Zed" sorts before "apple".
        clips.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
        return clips;
    }

    /// <summary>Hold a clip pose on an Animator, creating or retargeting the graph as needed.</summary>
    public bool Hold(Animator animator, ClipPose pose) => Hold(animator, pose, null);

    /// <summary>
    /// Hold a pose on an Animator: a clip, bone overrides, eyes and lashes - any of them can be
    /// `null`/off, and together they compose every frame.
    /// </summary>
    public bool Hold(Animator animator, ClipPose? clip, BonePose bones, EyeStyle eyes = null, bool lashes = false)
    {
        // This doubles as the "nothing to hold" check. It is null only when there is neither a
        // clip nor bones, and it is otherwise reused in every log line below.
        string holding = clip.HasValue
            ? bones != null
                ? $"{clip.Value} with {bones}"
                : clip.Value.ToString()
            : bones != null
                ? bones.ToString()
                : null;

        if (animator == null)
        {
            _logError("Cannot hold " + (holding ?? "a pose") + ": no Animator was given.");
            return false;
        }
        if (holding == null)
        {
            _logError("Cannot hold a pose on '" + animator.name + "': it has neither a clip nor bones.");
            return false;
        }

        AnimationClip resolved = null;
        if (clip.HasValue)
        {
            resolved = FindClip(animator, clip.Value.ClipName);
            if (resolved == null)
            {
                var controller = animator.runtimeAnimatorController;
                _logError("Cannot hold " + holding + " on '" + animator.name + "': its controller '"
                          + (controller != null ? controller.name : "<none>") + "' has no clip named '"
                          + clip.Value.ClipName + "'.");
                return false;
            }
        }

        // Release must run before _animator is replaced. It restores the old Animator's speed and
        // tears down its eyes, lashes and driver; done after, the old kerbal would stay at speed
        // zero.
        if (_animator != animator)
        {
            Release();
        }
        _animator = animator;

        if (resolved != null)
        {
            // The graph is invalid on a first hold and after a bones-only hold, which destroys it
            // in ReleaseClip.
            if (!_graph.IsValid())
            {
                Build(animator);
            }
            // A new clip gets a new playable; the time is set after.
            if (_clip != resolved)
            {
                SetClip(resolved);
            }

            // For example, a requested time of 4 on a 2.5 second clip holds 2.5. Current records
            // the clamped time and the resolved clip name.
            float time = Mathf.Min(clip.Value.Time, resolved.length);
            _clipPlayable.SetTime(time);
            Current = new ClipPose(resolved.name, time);
        }
        else
        {
            // Bones are the whole pose; a graph still holding a clip would blend it in underneath.
            ReleaseClip();
        }

        // These read _animator, so they come after it is set. ApplyBaseFreeze is last because it
        // depends on IsHolding, which reads Current and _bones.
        SetBones(bones);
        SetEyes(eyes);
        SetLashes(lashes);
        ApplyBaseFreeze();
        return true;
    }

    /// <summary>Stop holding anything and give control back to the game.</summary>
    public void Release()
    {
        // Runs first, while _animator is still set, so the game's speed can be restored on it.
        UnfreezeBase();
        ReleaseClip();
        // Edits are cleared before SetBones(null), because UpdateDriver only destroys the driver
        // once both bones and edits are null.
        _edits = null;
        SetBones(null);
        SetEyes(null);
        SetLashes(false);
        _animator = null;
        // Clearing _rigOf forces FindRig to rescan on the next pose.
        _rigOf = null;
        _bonesByName.Clear();
        _hose = null;
    }

    /// <summary>Pose (re)positions the edit panel is making, blended in over the held pose's own.</summary>
    public void SetEdits(Animator animator, PoseEdits.BoneEdits edits)
    {
        if (animator == null)
        {
            return;
        }

        bool sameKerbal = _animator == animator;
        if (!sameKerbal)
        {
            Release();
        }

        _animator = animator;
        // An edit set with no turns and no slides counts as no edits, even if it lists bones to
        // return to rest.
        _edits = edits != null && edits.Turns.Count + edits.Slides.Count > 0 ? edits : null;
        // On the same kerbal the rig is not rescanned and the held overrides are not re-sent; only
        // the panel edits are refreshed.
        UpdateDriver(poseChanged: !sameKerbal);
    }

    /// <summary>
    /// Stop the game's base animation while a pose is held, so a one-frame (static) pose is frozen
    /// rather than blended with whatever pose the character is otherwise in. The kerbal's normal
    /// animation resumes when the pose is released. Off by default.
    /// </summary>
    public void SetFreezeBaseAnimation(bool freeze)
    {
        FreezeBaseAnimation = freeze;
        ApplyBaseFreeze();
    }

    /// <summary>
    /// Re-applies the freeze of the base animation. Call every game frame (`Update`): the game can
    /// rewrite <c>Animator.speed</c>, which would resume the animator behind a held pose.
    /// </summary>
    public void Tick()
    {
        // Cheap when not frozen: UnfreezeBase returns at once unless this class set the speed.
        ApplyBaseFreeze();
    }

    /// <summary>
    /// Apply the held pose immediately instead of waiting for the next graph update - for a
    /// pose being scrubbed or changed while paused. Returns false if no clip is held.
    /// </summary>
    public bool ApplyNow(float time)
    {
        if (!IsHolding || !Current.HasValue || !_graph.IsValid())
        {
            return false;
        }
        _clipPlayable.SetTime(Mathf.Clamp(time, 0f, _clip.length));
        // Evaluating with a delta of zero writes the pose now without advancing time.
        _graph.Evaluate(0f);
        return true;
    }

    private void Build(Animator animator)
    {
        _graph = PlayableGraph.Create("MunShot Pose (" + animator.name + ")");
        _graph.SetTimeUpdateMode(DirectorUpdateMode.UnscaledGameTime);

        AnimationPlayableOutput
            .Create(_graph, "MunShot Pose", animator)
            .SetSortingOrder(OutputSortingOrder);

        _graph.Play();
    }

    private void ReleaseClip()
    {
        if (_graph.IsValid())
        {
            // Destroying the graph also destroys its playables and output, so the handles below
            // are only reset.
            _graph.Destroy();
        }
        _graph = default;
        _clipPlayable = default;
        _clip = null;
        Current = null;
    }

    private void SetBones(BonePose bones)
    {
        _bones = bones;
        UpdateDriver(poseChanged: true);
    }

    /// <summary>
    /// The driver re-sets the bone poses every frame, overriding the clip's output for those
    /// bones, and carries the player's own edits too.
    /// </summary>
    private void UpdateDriver(bool poseChanged = true)
    {
        // && binds tighter than ||: the driver goes when both bones and edits are null, or when
        // there is no Animator.
        if (_bones == null && _edits == null || _animator == null)
        {
            if (_driver != null)
            {
                // Destroyed (not just disabled) so it cannot outlive the pose.
                _driver.enabled = false;
                // Destroy takes effect at the end of the frame. Disabling first stops the driver
                // from running in the meantime.
                UnityEngine.Object.Destroy(_driver);
            }
            _driver = null;
            return;
        }

        FindRig(poseChanged);

        var byName = _bonesByName;
        var missing = new List<string>();

        bool created = _driver == null;
        if (created)
        {
            // Adopt an enabled driver already on the kerbal, otherwise add a new one.
            var existing = _animator.GetComponent<BonePoseDriver>();
            // Only an enabled driver is adopted. One disabled above and still awaiting destruction
            // would otherwise be picked up in the same frame.
            _driver = existing != null && existing.enabled
                ? existing
                : _animator.gameObject.AddComponent<BonePoseDriver>();
        }

        // The held bone overrides are only re-sent when the pose changed or the driver is new.
        if (poseChanged || created)
        {
            var rotations = Resolve(_bones?.Rotations, byName, missing);
            var turns = Resolve(_bones?.Turns, byName, missing);
            var moves = Resolve(_bones?.Moves, byName, missing);
            var positions = Resolve(_bones?.Positions, byName, missing);
            _driver.Set(rotations, turns, moves, positions);
        }

        // The panel's own edits: turns and slides, plus the bones going back to their rest pose.
        var panelTurns = new List<(Transform, Quaternion, Quaternion)>();
        // Panel edits are resolved and re-sent on every call, unlike the held overrides.
        foreach (var (bone, (parent, own)) in Resolve(_edits?.Turns, byName, missing))
        {
            panelTurns.Add((bone, parent, own));
        }
        var panelSlides = Resolve(_edits?.Slides, byName, missing);
        var fromRest = ResolveFromRest(byName);

        // A name missing from several lists appears once per list. This is logged on each call
        // that resolves anything missing.
        if (missing.Count > 0)
        {
            _logError("Pose on '" + _animator.name + "': no bones named " + string.Join(", ", missing)
                      + " (without the 'bone_kerbal_' prefix); those parts keep their animation.");
        }

        _driver.SetEdits(panelTurns, panelSlides, fromRest);

        // While edits are held, the helmet follows the head.
        var followers = new List<(Transform, Transform)>();
        if (_edits != null && byName.TryGetValue("helmet", out var helmet)
            && byName.TryGetValue("head", out var head))
        {
            followers.Add((helmet, head));
        }
        _driver.SetFollowers(followers);

        // The hose mesh is only handed over while edits are held.
        byName.TryGetValue("neck_ach", out var achNeck);
        byName.TryGetValue("neck", out var neck);
        // A null hose is passed when there are no edits, so the driver leaves that mesh alone.
        _driver.KeepUnedited(_edits != null ? _hose : null, achNeck, neck);

        // Ends the method body; only local functions follow.
        return;

        // Each bone the edits return to rest, with its rest rotation; bones the rig lacks or that
        // have no known rest are skipped.
        List<(Transform, Quaternion)> ResolveFromRest(Dictionary<string, Transform> bones)
        {
            var pairs = new List<(Transform, Quaternion)>();
            if (_edits != null)
            {
                foreach (var id in _edits.FromRest)
                {
                    if (bones.TryGetValue(id, out var transform)
                        && KerbalRig.TryGetRest(id, out var rest))
                    {
                        pairs.Add((transform, rest));
                    }
                }
            }
            return pairs;
        }

        // Bone names to transforms; names the rig lacks are collected as not found.
        List<(Transform, T)> Resolve<T>(
            IReadOnlyDictionary<string, T> list, Dictionary<string, Transform> bones, List<string> notFound)
        {
            var resolved = new List<(Transform, T)>();
            if (list != null)
            {
                foreach (var pair in list)
                {
                    if (bones.TryGetValue(pair.Key, out var transform))
                    {
                        resolved.Add((transform, pair.Value));
                    }
                    else
                    {
                        notFound.Add(pair.Key);
                    }
                }
            }
            return resolved;
        }
    }

    /// <summary>
    /// Collect the kerbal's pose bones once per rig, for the bone poses being held.
    ///
    /// Keyed by the bone name with the "bone_kerbal_" prefix cut, such as `pelvis`.
    /// </summary>
    private void FindRig(bool again)
    {
        // A rescan happens when asked, or when the Animator differs from the one last scanned.
        if (!again && _rigOf != null && _rigOf == _animator)
        {
            return;
        }

        _rigOf = _animator;
        _bonesByName.Clear();
        _hose = null;
        foreach (var transform in _animator.GetComponentsInChildren<Transform>(true))
        {
            if (transform.name.StartsWith("bone_kerbal_", StringComparison.Ordinal))
            {
                // For example, "bone_kerbal_pelvis" is stored as "pelvis". A later bone with the
                // same cut name replaces an earlier one.
                _bonesByName[transform.name.Substring("bone_kerbal_".Length)] = transform;
            }
        }

        // Found once per rig as well, never per frame.
        foreach (var renderer in _animator.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            // If several renderers share this name, the last one found is kept.
            if (renderer.name == "mesh_spacesuit_01_hardware")
            {
                _hose = renderer;
            }
        }
    }

    /// <summary>
    /// The lashes are put on this kerbal by <see cref="EyeLashes"/>: re-applied when the held
    /// setting changes, and removed on release.
    /// </summary>
    private void SetLashes(bool lashes)
    {
        // This skips only when the setting is unchanged and the lashes object matches it. Lashes
        // that were wanted but not created, such as when there was no Animator or Apply returned
        // null, are tried again.
        if (lashes == _lashesOn && (_lashes != null) == lashes)
        {
            return;
        }
        _lashes?.Release();
        _lashes = null;
        _lashesOn = lashes;
        if (lashes && _animator != null)
        {
            _lashes = EyeLashes.Apply(_animator.transform, _logInfo, _logError);
        }
    }

    /// <summary>
    /// The eyes are an overlay (see <see cref="EyeOverlay"/>): destroy the previous set and, if
    /// `eyes` is set, create it on this Animator's rig. Called on every `Hold`, so the current
    /// style is stored alongside.
    /// </summary>
    private void SetEyes(EyeStyle eyes)
    {
        // The overlay is always rebuilt, even for the same style, so a new Animator gets its own
        // set.
        _eyes?.Destroy();
        _eyes = null;
        _eyeStyle = eyes;
        if (eyes != null && _animator != null)
        {
            _eyes = EyeOverlay.Create(_animator.transform, eyes, _logInfo, _logError);
        }
    }

    private void SetClip(AnimationClip clip)
    {
        if (_clipPlayable.IsValid())
        {
            _clipPlayable.Destroy();
        }

        _clipPlayable = AnimationClipPlayable.Create(_graph, clip);
        // Foot IK would move the feet away from the clip's frame.
        _clipPlayable.SetApplyFootIK(false);
        _clipPlayable.Pause();
        // Pausing and a speed of zero both keep the time from advancing, so SetTime alone picks
        // the frame.
        _clipPlayable.SetSpeed(0d);
        // Output 0 is the only output, the one made in Build.
        _graph.GetOutput(0).SetSourcePlayable(_clipPlayable);
        _clip = clip;
    }

    /// <summary>Find a clip on a controller by name, without allocating the deduplicated list.</summary>
    private static AnimationClip FindClip(Animator animator, string clipName)
    {
        var controller = animator.runtimeAnimatorController;
        if (controller == null)
        {
            return null;
        }
        foreach (var clip in controller.animationClips)
        {
            // The first match is returned, the same clip GetClips keeps for a name.
            if (clip != null && clip.name == clipName)
            {
                return clip;
            }
        }
        return null;
    }

    private void ApplyBaseFreeze()
    {
        if (FreezeBaseAnimation && IsHolding)
        {
            // Written every Tick because the game can set the speed back.
            _animator.speed = 0f;
            _baseFrozen = true;
        }
        else
        {
            UnfreezeBase();
        }
    }

    private void UnfreezeBase()
    {
        // The speed is restored only if this class set it to zero, so an unfrozen Animator's speed
        // is never touched.
        if (!_baseFrozen)
        {
            return;
        }
        _baseFrozen = false;
        if (_animator != null)
        {
            _animator.speed = _gameSpeedFor(_animator);
        }
    }
}
