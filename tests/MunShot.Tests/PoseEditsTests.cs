/*
 * Unit tests for `PoseEdits`, without the game running. Controls and joints are looked up by id in
 * `PoseJoints.All`. The tests check the stored values after clamping, per-joint and full resets,
 * and the bone turns, slides and from-rest set that `ToBones` builds. `Same` compares rotations by
 * the angle between them, so small float differences, or q against -q, don't fail a check.
 */
using System.Linq;
using MunShot.Posing;
using UnityEngine;
using Xunit;

namespace MunShot.Tests;

/// <summary>The pose controls' values and the bone edits they make.</summary>
public sealed class PoseEditsTests
{
    /// <summary>
    /// `Single` throws if an id is missing or appears twice, so a renamed control fails here
    /// loudly.
    /// </summary>
    static PoseJoints.Control Control(string id) =>
        PoseJoints.All.SelectMany(PoseJoints.ControlsOf).Single(c => c.Id == id);

    static PoseJoints.Joint Joint(string id) => PoseJoints.All.Single(j => j.Id == id);

    static void Same(Quaternion expected, Quaternion actual) =>
        Assert.True(Quaternion.Angle(expected, actual) < 0.01f, $"expected {expected}, got {actual}");

    [Theory]
    [InlineData("head.nod", 20f, 20f)]
    [InlineData("head.nod", 50f, 35f)]
    [InlineData("head.nod", -90f, -35f)]
    [InlineData("mouth.open", -5f, 0f)]
    [InlineData("relbow.bend", 0f, 0f)]
    public void SetClampsToTheStopsAndZeroLeavesTheControlUnset(string id, float value, float expected)
    {
        var edits = new PoseEdits();

        edits.Set(Control(id), value);

        Assert.Equal(expected, edits.Get(id));
        Assert.Equal(expected == 0f, edits.IsEmpty);
        Assert.Equal(expected == 0f, edits.ToBones().Turns.Count == 0);
    }

    [Fact]
    public void ResetPutsBackOneJointAndClearPutsBackAll()
    {
        var edits = new PoseEdits();
        edits.Set(Control("rhand.bend"), 30f);
        edits.Set(Control("rthumb.curl"), 40f);
        edits.Set(Control("relbow.bend"), 90f);

        // rthumb.curl belongs to the rhand joint, so resetting the hand clears it as well, while
        // the elbow keeps its 90.
        edits.Reset(Joint("rhand"));

        Assert.Equal(0f, edits.Get("rhand.bend"));
        Assert.Equal(0f, edits.Get("rthumb.curl"));
        Assert.Equal(90f, edits.Get("relbow.bend"));
        edits.Clear();
        Assert.True(edits.IsEmpty);
    }

    [Fact]
    public void ToBonesComposesTurnsInTheirFramesAndSumsSlides()
    {
        var edits = new PoseEdits();
        edits.Set(Control("head.nod"), 10f);
        edits.Set(Control("head.turn"), 20f);
        edits.Set(Control("relbow.bend"), 90f);
        edits.Set(Control("rhand.twist"), 40f);
        edits.Set(Control("leye.upper"), 30f);
        edits.Set(Control("mouth.smile"), 50f);
        edits.Set(Control("mouth.leftcorner"), 20f);

        // Head nod 10 about forward and turn 20 about right multiply into `Local`, with `Turned`
        // left at identity. The hand twist of 40 shows up as 20 about right on both the elbow and
        // the hand.
        var bones = edits.ToBones();

        Same(Quaternion.AngleAxis(10f, Vector3.forward) * Quaternion.AngleAxis(20f, Vector3.right), bones.Turns["head"].Local);
        Same(Quaternion.identity, bones.Turns["head"].Turned);
        Same(Quaternion.AngleAxis(90f, -Vector3.forward) * Quaternion.AngleAxis(20f, Vector3.right), bones.Turns["r_elbow"].Local);
        Same(Quaternion.AngleAxis(20f, Vector3.right), bones.Turns["r_hand"].Local);
        // The upper lid's 30 goes into `Turned`, not `Local`.
        Same(Quaternion.AngleAxis(30f, Vector3.right), bones.Turns["l_eye_lid_u"].Turned);
        Same(Quaternion.identity, bones.Turns["l_eye_lid_u"].Local);
        // The smile of 50 and the left corner of 20 slide the left corner -0.0175 and the right
        // corner -0.0125 along x. No control here sets a bone from rest.
        Assert.True(Vector3.Distance(new Vector3(-0.0175f, 0f, 0f), bones.Slides["jaw_u_lips_l_corner"]) < 1e-6f);
        Assert.True(Vector3.Distance(new Vector3(-0.0125f, 0f, 0f), bones.Slides["jaw_u_lips_r_corner"]) < 1e-6f);
        Assert.Empty(bones.FromRest);
    }

    [Theory]
    [InlineData(10f)]
    [InlineData(-10f)]
    public void ASignedThumbSpreadTakesOneFrameAndMarksItsGroupFromRest(float spread)
    {
        var edits = new PoseEdits();

        // A positive spread of 10 gives `Local` 10 about -up. A negative one gives `Turned` 12
        // about -right instead. Either sign marks all three thumb bones as set from rest.
        edits.Set(Control("rthumb.spread"), spread);
        var bones = edits.ToBones();

        var (turned, local) = bones.Turns["r_thumb_01"];
        Same(spread > 0 ? Quaternion.AngleAxis(10f, -Vector3.up) : Quaternion.identity, local);
        Same(spread < 0 ? Quaternion.AngleAxis(12f, -Vector3.right) : Quaternion.identity, turned);
        Assert.Equal(new[] { "r_thumb_01", "r_thumb_02", "r_thumb_03" }, bones.FromRest.OrderBy(b => b).ToArray());
    }
}
