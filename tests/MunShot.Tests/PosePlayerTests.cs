using System.Collections.Generic;
using System.Linq;
using KSP.Animation;
using MunShot.Posing;
using Stubs;
using UnityEngine;
using Xunit;

namespace MunShot.Tests;

/// <summary>Poses held on a kerbal: the pose player on the EVA kerbal as the plugin builds it, and presets, the jetpack
/// and hand edits on a double through photo mode. Bones are read after the frame's LateUpdate.</summary>
public sealed class PosePlayerTests
{
    readonly List<string> _info = new(), _errors = new();

    static void Same(Quaternion expected, Quaternion actual) =>
        Assert.True(Quaternion.Angle(expected, actual) < 0.05f, $"expected {expected.eulerAngles}, got {actual.eulerAngles}");

    static Transform Bone(Component kerbal, string name) =>
        kerbal.GetComponentsInChildren<Transform>(true).Single(t => t.name == "bone_kerbal_" + name);

    static Dictionary<Transform, (Vector3, Quaternion)> Snapshot(Component kerbal) =>
        kerbal.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("bone_kerbal_")).ToDictionary(t => t, t => (t.localPosition, t.localRotation));

    /// <summary>The EVA kerbal's animator and a player built as MunShotPlugin.NewPosePlayer builds it.</summary>
    (Animator, PosePlayer) EvaKerbal()
    {
        FlightScene.Build();
        var player = new PosePlayer(m => _errors.Add(m), m => _info.Add(m),
            _ => AnimationManager.GetAnimSpeedForTimeWarpRate(FlightScene.Game?.ViewController?.TimeWarp?.CurrentRate ?? 1f));
        return (FlightScene.EvaKerbal.GetComponent<Animator>(), player);
    }

    static BonePose Bones(Dictionary<string, Quaternion> rotations = null, Dictionary<string, Quaternion> turns = null, Dictionary<string, Vector3> moves = null) =>
        new(rotations, turns, moves, null);

    [Theory]
    [InlineData(1.5f, 1.5f)]
    [InlineData(10f, 3f)]
    public void HoldSetsRotationsTurnsWhatTheAnimatorWroteAndMovesBones(float time, float held)
    {
        var (animator, player) = EvaKerbal();
        animator.enabled = false;   // The test writes the head as the game's animation would.
        Transform elbow = Bone(animator, "r_elbow"), head = Bone(animator, "head"), jaw = Bone(animator, "jaw_d");
        Vector3 jawAt = jaw.localPosition;
        var turn = Quaternion.Euler(0, 0, 8);

        Assert.True(player.Hold(animator, new ClipPose("kerbal_wave", time),
            Bones(new() { ["r_elbow"] = Quaternion.Euler(0, 0, -70) }, new() { ["head"] = turn }, new() { ["jaw_d"] = new Vector3(0, 0.01f, 0) })));
        var animated = Quaternion.Euler(5, 10, 0);
        head.localRotation = animated;
        Engine.RunFrame();

        Assert.Equal(new ClipPose("kerbal_wave", held), player.Current);
        Same(Quaternion.Euler(0, 0, -70), elbow.localRotation);
        Same(turn * animated, head.localRotation);
        Assert.Equal(jawAt + new Vector3(0, 0.01f, 0), jaw.localPosition);

        // The next frame the game's animation writes the head anew: the turn goes on top of that.
        head.localRotation = Quaternion.Euler(-20, 0, 0);
        Engine.RunFrame();
        Same(turn * Quaternion.Euler(-20, 0, 0), head.localRotation);
        Assert.Empty(_errors);
    }

    [Fact]
    public void ReleaseHandsTheBonesBackToTheGame()
    {
        var (animator, player) = EvaKerbal();
        var elbow = Bone(animator, "r_elbow");
        var rest = elbow.localRotation;
        player.Hold(animator, new ClipPose("kerbal_idle", 0), Bones(new() { ["r_elbow"] = Quaternion.Euler(0, 0, -70) }));
        Engine.RunFrame();

        player.Release();
        Engine.RunFrame();

        Same(rest, elbow.localRotation);
        Assert.False(player.IsHolding);
        Assert.Null(player.Current);
    }

    [Fact]
    public void AClipTheControllerLacksIsRefusedAndNothingIsHeld()
    {
        var (animator, player) = EvaKerbal();
        var elbow = Bone(animator, "r_elbow");
        var before = elbow.localRotation;

        Assert.False(player.Hold(animator, new ClipPose("kerbal_backflip", 0), Bones(new() { ["r_elbow"] = Quaternion.Euler(0, 0, -70) })));
        Engine.RunFrame();

        Assert.False(player.IsHolding);
        Same(before, elbow.localRotation);
        Assert.Contains("its controller 'kerbal_eva' has no clip named 'kerbal_backflip'", Assert.Single(_errors));
    }

    [Fact]
    public void UnknownBoneNamesAreReportedAndTheKnownOnesStillPosed()
    {
        var (animator, player) = EvaKerbal();

        Assert.True(player.Hold(animator, null, Bones(new() { ["r_elbow"] = Quaternion.Euler(0, 0, -70), ["tail"] = Quaternion.identity },
            new() { ["bone_kerbal_head"] = Quaternion.Euler(0, 0, 8) })));
        Engine.RunFrame();

        Same(Quaternion.Euler(0, 0, -70), Bone(animator, "r_elbow").localRotation);
        string error = Assert.Single(_errors);
        Assert.Contains("no bones named tail, bone_kerbal_head", error);
    }

    /// <summary>Each pose control, pushed to its stop, moves every bone it names on the rig after LateUpdate.</summary>
    [Fact]
    public void EveryPoseControlMovesTheBonesItNames()
    {
        var (animator, player) = EvaKerbal();
        var rest = Snapshot(animator);
        var stuck = new List<string>();

        foreach (var control in PoseJoints.All.SelectMany(PoseJoints.ControlsOf))
        {
            float value = control.Max > 0f ? control.Max : control.Min;
            var edits = new PoseEdits();
            edits.Set(control, value);
            // The game's animation writes its own pose every frame; the edits go on top of it.
            foreach (var (bone, (position, rotation)) in rest) { bone.localPosition = position; bone.localRotation = rotation; }
            player.SetEdits(animator, edits.ToBones());
            Engine.RunFrame();

            foreach (var part in control.Parts.Where(p => p.AppliesTo(value)))
            {
                var bone = Bone(animator, part.Bone);
                var (position, rotation) = rest[bone];
                if (Quaternion.Angle(rotation, bone.localRotation) < 0.5f && Vector3.Distance(position, bone.localPosition) < 1e-4f)
                    stuck.Add(control.Id + ": " + part.Bone);
            }
        }

        Assert.Empty(stuck);
        Assert.Empty(_errors);
    }

    // ---- Through photo mode on a double, as the window's preset list, jetpack toggle and pose controls call it ----

    static (Flight, PhotoSession.Entry) DoubleInPhotoMode()
    {
        var f = Flight.Start().Run("key LeftAlt+P", "frames 2");
        f.PhotoMode.Bring(f.PhotoMode.Kerbals.InScene.Single());
        f.Run("frames 8");
        var entry = f.PhotoMode.Session.Selected;
        Assert.True(entry.IsReady);
        return (f, entry);
    }

    static PosePreset Preset(Flight f, string id) => f.PhotoMode.Presets.Single(p => p.Id == id);

    [Fact]
    public void APresetHoldsItsClipAndBonesAndNoneLetsGo()
    {
        var (f, entry) = DoubleInPhotoMode();
        using var _ = f;
        var shoulder = Bone(entry.Root, "r_shoulder");
        var rest = shoulder.localRotation;

        Assert.True(f.PhotoMode.HoldPreset(Preset(f, "wave")));
        f.Run("frames 1");
        Assert.Equal(new ClipPose("kerbal_idle", 0.5f), entry.Player.Current);
        Same(Quaternion.Euler(0, 100, 0) * rest, shoulder.localRotation);

        Assert.True(f.PhotoMode.HoldPreset(null));
        f.Run("frames 1");
        Assert.False(entry.Player.IsHolding);
        Assert.Null(entry.Preset);
        Same(rest, shoulder.localRotation);

        // Chosen again, the preset turns the shoulder from what the animator plays, not from its last turn.
        Assert.True(f.PhotoMode.HoldPreset(Preset(f, "wave")));
        f.Run("frames 1");
        Same(Quaternion.Euler(0, 100, 0) * rest, shoulder.localRotation);

        // Bones alone go over the folded jetpack's; one both rotated and turned keeps its rotation.
        var both = new PosePreset("both", "Both", null, null, Bones(new() { ["r_shoulder"] = Quaternion.Euler(0, 0, -70) },
            new() { ["r_shoulder"] = Quaternion.Euler(0, 100, 0) }));
        Assert.True(f.PhotoMode.HoldPreset(both));
        f.Run("frames 1");
        Same(Quaternion.Euler(0, 0, -70), shoulder.localRotation);
    }

    [Fact]
    public void TheJetpackTakesThePresetsJetpackClipOrIsHeldDeployedOrFolded()
    {
        var (f, entry) = DoubleInPhotoMode();
        using var _ = f;
        var arm = Bone(entry.Root, "eva_l_arm01_pitcher");
        var sampled = arm.localRotation;

        f.PhotoMode.HoldPreset(Preset(f, "stand"));
        f.PhotoMode.SetJetpack(true);
        Assert.Equal("kerbal_jp_idle", entry.Player.Current?.ClipName);
        f.PhotoMode.SetJetpack(false);
        Assert.Equal("kerbal_idle", entry.Player.Current?.ClipName);

        // Wave has no jetpack version: its ground clip is held with the jetpack's bones laid under it.
        f.PhotoMode.HoldPreset(Preset(f, "wave"));
        f.PhotoMode.SetJetpack(true);
        arm.localRotation = Quaternion.Euler(30, 0, 0);
        f.Run("frames 1");
        Assert.Equal(new ClipPose("kerbal_idle", 0.5f), entry.Player.Current);
        Assert.True(entry.Jetpack);
        Same(sampled, arm.localRotation);

        // No pose and a deployed jetpack still holds the jetpack; folding it then lets go altogether.
        f.PhotoMode.HoldPreset(null);
        Assert.True(entry.Player.IsHolding);
        Assert.Null(entry.Player.Current);
        f.PhotoMode.SetJetpack(false);
        Assert.False(entry.Player.IsHolding);
        Assert.DoesNotContain(f.Log, l => l.StartsWith("[Warning]") || l.StartsWith("[Error]"));
    }

    [Fact]
    public void HandEditsGoOnTopOfThePresetOnlyWhileCustomizing()
    {
        var (f, entry) = DoubleInPhotoMode();
        using var _ = f;
        var shoulder = Bone(entry.Root, "r_shoulder");
        var rest = shoulder.localRotation;
        var raise = PoseJoints.All.SelectMany(PoseJoints.ControlsOf).Single(c => c.Id == "rshoulder.raise");
        f.PhotoMode.HoldPreset(Preset(f, "wave"));

        f.PhotoMode.SetPoseControl(raise, 30f);
        Assert.True(entry.Edits.IsEmpty);
        f.PhotoMode.SetCustomized(true);
        f.PhotoMode.SetPoseControl(raise, 30f);
        f.Run("frames 1");
        Same(Quaternion.Euler(0, 100, 0) * rest * Quaternion.AngleAxis(30f, Vector3.up), shoulder.localRotation);

        f.PhotoMode.SetCustomized(false);
        f.Run("frames 1");
        Assert.False(entry.Player.HasEdits);
        Same(Quaternion.Euler(0, 100, 0) * rest, shoulder.localRotation);
    }
}
