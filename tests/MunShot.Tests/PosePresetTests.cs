/*
 * Tests how `PosePreset` picks a clip for the kerbal's variant, falling back to the other variant,
 * and how its display name is looked up in the localization tables or falls back to its name.
 */
using System;
using System.Collections.Generic;
using I2.Loc;
using MunShot.Posing;
using UnityEngine;
using Xunit;

namespace MunShot.Tests;

/// <summary>A preset's clip for each kerbal variant, and its label.</summary>
public sealed class PosePresetTests
{
    /// <summary>
    /// A bone pose is supplied so that the rows giving a preset no clip at all still construct.
    /// </summary>
    static readonly BonePose SomeBones = new(
        new Dictionary<string, Quaternion> { ["head"] = Quaternion.identity }, null, null, null);

    [Theory]
    [InlineData("idle", "jp", false, "idle", true)]
    [InlineData("idle", "jp", true, "jp", true)]
    [InlineData("idle", null, true, "idle", false)]
    [InlineData(null, "jp", false, "jp", false)]
    [InlineData(null, "jp", true, "jp", true)]
    [InlineData(null, null, true, null, false)]
    [InlineData(null, null, false, null, false)]
    public void ClipForPrefersTheKerbalsVariantAndFallsBackToTheOther(
        string ground, string jetpack, bool onJetpack, string expected, bool expectExact)
    {
        // Ground "idle" with no jetpack clip, for a jetpack kerbal, falls back to "idle" with
        // exact false. With no clips at all the result is null and exact is false. `Get` returns
        // the variant's own clip, with no fallback.
        var preset = new PosePreset("p", "P",
            ground != null ? new ClipPose(ground, 1) : null,
            jetpack != null ? new ClipPose(jetpack, 2) : null,
            SomeBones);

        ClipPose? clip = preset.ClipFor(onJetpack, out bool exact);

        Assert.Equal(expected, clip?.ClipName);
        Assert.Equal(expectExact, exact);
        Assert.Equal(onJetpack ? preset.Jetpack : preset.Ground,
            preset.Get(onJetpack ? PoseVariant.Jetpack : PoseVariant.Ground));
    }

    [Fact]
    public void DisplayNameIsTheTranslationOfTheIdOrElseTheName()
    {
        // The terms live in shared static state, so they are cleared before and after the test so
        // that "Winken" never reaches other tests. The term is looked up under "MunShot/Pose/"
        // followed by the id.
        LocalizationManager.ClearTerms();
        LocalizationManager.CurrentLanguage = "English";
        var wave = new PosePreset("wave", "Wave", new ClipPose("kerbal_idle", 0), null);
        Assert.Equal("Wave", wave.DisplayName);

        LocalizationManager.AddTerm("MunShot/Pose/wave", "Winken");
        Assert.Equal("Winken", wave.DisplayName);
        LocalizationManager.ClearTerms();
    }
}
