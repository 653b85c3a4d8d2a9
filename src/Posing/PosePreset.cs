using System;

namespace MunShot.Posing;

/// <summary>
/// One pose in the preset list. Either version or both can be given - when only one is, it is
/// used for either variant.
///
/// <see cref="Id"/> keys the in-game-language label (`MunShot/Pose/{Id}`) and must stay the entry's
/// own; <see cref="Name"/> is the default label used when no translation exists.
/// </summary>
public sealed class PosePreset
{
    /// <summary>Stable identifier; keys the in-game-language label (`MunShot/Pose/{Id}`).</summary>
    public string Id { get; }

    /// <summary>Default label, shown when the current language has no translation.</summary>
    public string Name { get; }

    /// <summary>
    /// The label to show: the translation when one exists, otherwise <see cref="Name"/>.
    /// Resolved at display time, so a change of language is picked up.
    /// </summary>
    public string DisplayName => Localization.TranslateOr("MunShot/Pose/" + Id, Name);

    public ClipPose? Ground { get; }
    public ClipPose? Jetpack { get; }

    /// <summary>Bone overrides held with the pose, or <c>null</c> for none.</summary>
    public BonePose Bones { get; }

    /// <summary>Eye look for the preset, or <c>null</c> for none.</summary>
    public EyeStyle Eyes { get; }

    /// <summary>Whether the kerbal wears eye lashes with this preset (see <see cref="EyeLashes"/>).</summary>
    public bool Lashes { get; }

    /// <param name="bones">
    /// Bone overrides held on either variant (<see cref="BonePose"/>). When a pose has a bone
    /// part it can stand alone, with no clip at all.
    /// </param>
    /// <param name="eyes">Optional eye look held with the pose.</param>
    /// <param name="lashes">Whether the kerbal wears eye lashes with the pose.</param>
    public PosePreset(string id, string name, ClipPose? ground, ClipPose? jetpack, BonePose bones = null, EyeStyle eyes = null, bool lashes = false)
    {
        // Whitespace ids are refused because the id forms the translation key.
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException("A pose preset needs an id.", nameof(id));
        }
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException($"Pose preset '{id}' needs a name.", nameof(name));
        }
        // A preset must have at least one of a ground clip, a jetpack clip or bones. A bones-only
        // preset has neither clip.
        if (!ground.HasValue && !jetpack.HasValue && bones == null)
        {
            throw new ArgumentException($"Pose preset '{id}' needs a ground or a jetpack version, or bones.");
        }
        Id = id;
        Name = name;
        Ground = ground;
        Jetpack = jetpack;
        Bones = bones;
        Eyes = eyes;
        Lashes = lashes;
    }

    /// <summary>This pose's version for one variant, or <c>null</c> if it has none.</summary>
    public ClipPose? Get(PoseVariant variant)
    {
        // Any variant other than Jetpack reads the ground version.
        return variant == PoseVariant.Jetpack ? Jetpack : Ground;
    }

    /// <summary>
    /// The version to apply on a Kerbal, preferring the matching variant and falling back to the
    /// other when only that one is defined.
    /// <c>exact</c> is <c>false</c> when the preferred variant was missing.
    /// </summary>
    public ClipPose? ClipFor(bool jetpack, out bool exact)
    {
        // For example, a jetpack kerbal on a preset with only a ground clip gets the ground clip
        // with exact false. A bones-only preset returns null with exact false.
        var preferred = Get(jetpack ? PoseVariant.Jetpack : PoseVariant.Ground);
        exact = preferred.HasValue;
        return preferred ?? Get(jetpack ? PoseVariant.Ground : PoseVariant.Jetpack);
    }
}
