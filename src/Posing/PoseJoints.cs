using System;
using System.Collections.Generic;
using UnityEngine;

namespace MunShot.Posing;

/// <summary>The joints a pose can bend, and the controls each one has</summary>
/// <remarks>
///   Each <see cref="Control"/> is one way its limb can bend, and a
///   <see cref="Part"/> is one bone it bends with and the share it takes.
///   Zero is every control's rest.
/// </remarks>
public static class PoseJoints
{
  const string JointKey = "MunShot/Joint/";
  const string ControlKey = "MunShot/PoseControl/";

  /// <summary>
  /// Unity's axes: right, up and forward, read in the part's frame.
  /// </summary>
  static readonly Vector3 X = Vector3.right;
  static readonly Vector3 Y = Vector3.up;
  static readonly Vector3 Z = Vector3.forward;

  /// <summary>How a part's axis is read and where its edit goes</summary>
  public enum Frame
  {
    /// <summary>A turn in the bone's own frame</summary>
    Own,

    /// <summary>A turn in the parent's frame</summary>
    Parent,

    /// <summary>
    ///   A straight move rather than a turn: the part's
    ///   <see cref="Part.Share">share</see> is metres per percent of travel.
    /// </summary>
    Slide
  }

  /// <summary>What a control's value is measured in</summary>
  ///
  /// <remarks>
  ///   Degrees, for a control that turns a bone, and percent, for a control
  ///   that slides one.
  /// </remarks>
  public enum Unit
  {
    Degrees,
    Percent
  }

  /// <summary>One bone a control bends, and how</summary>
  public readonly struct Part
  {
    /// <summary>The engine's bone name, in its own spelling</summary>
    public string Bone { get; }

    /// <summary>The turn or slide axis, read in <see cref="Frame"/></summary>
    public Vector3 Axis { get; }

    /// <summary>
    /// Decides both how Axis is read and whether the part turns or slides.
    /// </summary>
    public Frame Frame { get; }

    /// <summary>
    ///   The share of the control's value this bone takes — for a slide, the
    ///   metres per percent of travel.
    /// </summary>
    public float Share { get; }

    /// <summary>Which side of a two-sided range reaches this bone</summary>
    /// <remarks>
    ///   Zero for both sides, positive for positive values only, negative for
    ///   negative values only.
    /// </remarks>
    public int Side { get; }

    /// <summary>Whether the bone's edit is found from rest, not from its own turn</summary>
    public bool FromRest { get; }

    public Part(
      string bone, Vector3 axis,
      float share        = 1f,
      Frame frame        = Frame.Own,
      int   side         = 0,
      bool  fromRest     = false)
    {
      Bone     = bone;
      Axis     = axis;
      Share    = share;
      Frame    = frame;
      Side     = side;
      FromRest = fromRest;
    }

    /// <summary>Whether a value's sign reaches this part</summary>
    public bool AppliesTo(float value)
    {
      // A value of zero reaches only two-sided parts. Stored values are never zero.
      return Side == 0
    || (Side > 0 ? value > 0f : value < 0f);
    }
  }

  /// <summary>One bend a limb has</summary>
  ///
  /// <remarks>
  ///   <see cref="Min">Minimum</see> and <see cref="Max">maximum</see> are
  ///   the control's stops — degrees for a turn, percent for a slide.
  /// </remarks>
  public sealed class Control
  {
    /// <summary>The control's key</summary>
    public string Id { get; }

    /// <summary>The key its display name is looked up under</summary>
    public string NameKey { get; }

    /// <summary>
    /// Every range built here contains zero, the rest value, so clamping never moves a control away
    /// from rest.
    /// </summary>
    public float Min { get; }

    public float Max { get; }

    /// <summary>Every bone that moves with it</summary>
    public IReadOnlyList<Part> Parts { get; }

    /// <summary>A control whose first part slides is read in percent</summary>
    public Unit Unit => Parts.Count > 0 && Parts[0].Frame == Frame.Slide ? Unit.Percent : Unit.Degrees;

    /// <summary>
    /// Unit is decided by the first part alone. In every control built here, the parts either all
    /// turn or all slide.
    /// </summary>
    public Control(
      string id, string nameKey, float min, float max,
      params Part[] parts)
    {
      Id      = id;
      NameKey = nameKey;
      Min     = min;
      Max     = max;
      Parts   = parts;
    }
  }

  /// <summary>A limb's slider rows</summary>
  public sealed class Group
  {
    /// <summary>The group's heading, or none when its rows need no one</summary>
    public string HeadingKey { get; }

    public IReadOnlyList<Control> Controls { get; }

    public Group(string headingKey, params Control[] controls)
    {
      // A null key means the rows show under no heading.
      HeadingKey = headingKey;
      Controls   = controls;
    }
  }

  /// <summary>A joint the figure can be posed at</summary>
  public sealed class Joint
  {
    /// <summary>The joint's key</summary>
    public string Id { get; }

    /// <summary>The key its name is looked up under</summary>
    public string NameKey { get; }

    /// <summary>Where the joint's marker sits on the figure</summary>
    public Vector2 Spot { get; }

    public IReadOnlyList<Group> Groups { get; }

    public Joint(
      string id, string nameKey, Vector2 spot,
      params Group[] groups)
    {
      Id      = id;
      NameKey = nameKey;
      Spot    = spot;
      Groups  = groups;
    }
  }

  /// <summary>Every limb the body has a pose for</summary>
  public static IReadOnlyList<Joint> All { get; } = Build();

  /// <summary>
  /// Runs once, when All is first read. Its joint order is the order ToBones composes turns in.
  /// </summary>
  static IReadOnlyList<Joint> Build()
  {
    // Control ids must differ across every joint, because edits are keyed by id alone, while name
    // keys repeat freely. Slide shares are metres per percent: smile 100 moves each upper corner
    // 0.025 m, and tongue.out 100 moves tongue_01 0.08 m. For width, left and right parts take
    // opposite Z so the two sides move apart or together.
    var joints = new List<Joint>
    {
      new Joint("head", JointKey + "Head", new Vector2(100f, 36f),
        new Group(null,
          new Control("head.nod",  ControlKey + "Nod",  -35f, 35f, new Part("head", Z)),
          new Control("head.turn", ControlKey + "Turn", -60f, 60f, new Part("head", X)),
          new Control("head.tilt", ControlKey + "Tilt", -25f, 25f, new Part("head", Y)))),

      new Joint("neck", JointKey + "Neck", new Vector2(100f, 133f),
        new Group(null,
          new Control("neck.nod",  ControlKey + "Nod",  -35f, 35f, new Part("neck_ach", X)),
          new Control("neck.turn", ControlKey + "Turn", -60f, 60f, new Part("neck_ach", Z)),
          new Control("neck.tilt", ControlKey + "Tilt", -25f, 25f, new Part("neck_ach", Y)))),

      Eye("r", JointKey + "RightEye", new Vector2(88f, 64f), -1f),
      Eye("l", JointKey + "LeftEye", new Vector2(112f, 64f), 1f),

      new Joint("mouth", JointKey + "Mouth", new Vector2(100f, 98f),
        new Group(null,
          new Control("mouth.open", ControlKey + "Open", 0f, 25f, new Part("jaw_d", Z)),
          new Control("mouth.smile", ControlKey + "Smile", -100f, 100f,
            Slide("jaw_u_lips_l_corner", -X, 0.00025f),
            Slide("jaw_u_lips_r_corner", -X, 0.00025f),
            Slide("jaw_d_lips_l", -X, 0.00012f),
            Slide("jaw_d_lips_r", -X, 0.00012f)),
          new Control("mouth.width", ControlKey + "Width", -100f, 100f,
            Slide("jaw_u_lips_l_corner", -Z, 0.0002f),
            Slide("jaw_u_lips_r_corner", Z, 0.0002f),
            Slide("jaw_u_lips_l", -Z, 0.00012f),
            Slide("jaw_u_lips_r", Z, 0.00012f),
            Slide("jaw_d_lips_l", -Z, 0.00012f),
            Slide("jaw_d_lips_r", Z, 0.00012f)),
          new Control("mouth.leftcorner", ControlKey + "LeftCorner", -100f, 100f,
            Slide("jaw_u_lips_l_corner", -X, 0.00025f)),
          new Control("mouth.rightcorner", ControlKey + "RightCorner", -100f, 100f,
            Slide("jaw_u_lips_r_corner", -X, 0.00025f)),
          new Control("mouth.upperlip", ControlKey + "UpperLip", -5f, 15f, new Part("jaw_u", -Z)),
          new Control("mouth.pout", ControlKey + "Pout", -30f, 100f,
            Slide("jaw_u_lips_lc", -Y, 0.00015f),
            Slide("jaw_u_lips_rc", -Y, 0.00015f),
            Slide("jaw_d_lips_lc", -Y, 0.00015f),
            Slide("jaw_d_lips_rc", -Y, 0.00015f))),
        new Group(ControlKey + "Tongue",
          new Control("tongue.out", ControlKey + "StickOut", 0f, 100f,
            Slide("tongue_01", -Y, 0.0008f)),
          new Control("tongue.updown", ControlKey + "UpDown", -60f, 60f,
            new Part("tongue_01", Y, 0.4f),
            new Part("tongue_02", Y, 0.6f)),
          new Control("tongue.sideways", ControlKey + "Sideways", -45f, 45f,
            new Part("tongue_01", Z, 0.5f),
            new Part("tongue_02", Z, 0.5f)))),

      new Joint("spine", JointKey + "Spine", new Vector2(100f, 172f),
        new Group(null,
          new Control("spine.forward",  ControlKey + "LeanForward",  -30f, 45f, new Part("spine_lower", -Z)),
          new Control("spine.sideways", ControlKey + "LeanSideways", -30f, 30f, new Part("spine_lower", Y)),
          new Control("spine.turn",     ControlKey + "Turn",         -45f, 45f, new Part("spine_lower", X))))
    };

    // false comes first, so every right-side joint precedes the left-side ones in All.
    foreach (var left in new[] { false, true })
    {
      var bonePrefix = left ? "l_" : "r_";
      var sideName   = left ? "Left" : "Right";
      var idPrefix   = left ? "l" : "r";
      // mirror flips the axes of sideways bends so that one value poses both limbs alike. across
      // places the marker: the left shoulder sits at x 134 and the right at 66.
      var mirror     = left ? 1f : -1f;
      var across     = left ? 1f : -1f;

      // The twist splits 0.4 and 0.6, so a twist of 60 turns the collar 24 degrees and the
      // shoulder 36.
      joints.Add(new Joint(idPrefix + "shoulder", JointKey + sideName + "Shoulder",
        new Vector2(100f + 34f * across, 150f),
        new Group(null,
          new Control(idPrefix + "shoulder.raise", ControlKey + "Raise", -90f, 90f,
            new Part(bonePrefix + "shoulder", -mirror * Y)),
          new Control(idPrefix + "shoulder.forward", ControlKey + "SwingForward", -90f, 90f,
            new Part(bonePrefix + "shoulder", -Z)),
          new Control(idPrefix + "shoulder.twist", ControlKey + "Twist", -60f, 60f,
            new Part(bonePrefix + "collar", X, 0.4f),
            new Part(bonePrefix + "shoulder", X, 0.6f)))));

      joints.Add(new Joint(idPrefix + "elbow", JointKey + sideName + "Elbow",
        new Vector2(100f + 55f * across, 174f),
        new Group(null,
          new Control(idPrefix + "elbow.bend", ControlKey + "Bend", -10f, 140f,
            new Part(bonePrefix + "elbow", -Z)))));

      // Twist is split evenly between hand and elbow. The elbow joint comes earlier in All, so the
      // elbow's Local is bend * twist. Positive thumb spread turns thumb_01 in its own frame, and
      // negative spread turns it in the parent frame. Curl 80 turns thumb_02 and thumb_03 by 40
      // degrees apiece.
      joints.Add(new Joint(idPrefix + "hand", JointKey + sideName + "Hand",
        new Vector2(100f + 65f * across, 211f),
        new Group(ControlKey + "Wrist",
          new Control(idPrefix + "hand.bend", ControlKey + "Bend", -70f, 70f,
            new Part(bonePrefix + "hand", Z)),
          new Control(idPrefix + "hand.tilt", ControlKey + "TiltSideways", -40f, 40f,
            new Part(bonePrefix + "hand", mirror * Y)),
          new Control(idPrefix + "hand.twist", ControlKey + "Twist", -60f, 60f,
            new Part(bonePrefix + "hand", X, 0.5f),
            new Part(bonePrefix + "elbow", X, 0.5f))),
        new Group(ControlKey + "Thumb",
          new Control(idPrefix + "thumb.spread", ControlKey + "Spread", -30f, 30f,
            new Part(bonePrefix + "thumb_01", mirror * Y, 1f, Frame.Own, 1, true),
            new Part(bonePrefix + "thumb_01", mirror * X, -1.2f, Frame.Parent, -1, true)),
          new Control(idPrefix + "thumb.curl", ControlKey + "Curl", -10f, 80f,
            new Part(bonePrefix + "thumb_02", ThumbCurl(mirror), 0.5f, Frame.Own, 0, true),
            new Part(bonePrefix + "thumb_03", ThumbCurl(mirror), 0.5f, Frame.Own, 0, true))),
        new Group(ControlKey + "Pointer",
          Curl(idPrefix + "pointer.curl", bonePrefix + "pointer"),
          new Control(idPrefix + "pointer.spread", ControlKey + "Spread", -20f, 20f,
            new Part(bonePrefix + "pointer_01", mirror * Y))),
        new Group(ControlKey + "Middle",
          Curl(idPrefix + "middle.curl", bonePrefix + "middle")),
        new Group(ControlKey + "Pinky",
          Curl(idPrefix + "pinky.curl", bonePrefix + "pinky"),
          new Control(idPrefix + "pinky.spread", ControlKey + "Spread", -20f, 20f,
            new Part(bonePrefix + "pinky_01", -mirror * Y)))));

      joints.Add(new Joint(idPrefix + "hip", JointKey + sideName + "Hip",
        new Vector2(100f + 14f * across, 203f),
        new Group(null,
          new Control(idPrefix + "hip.lift", ControlKey + "LiftLeg", -45f, 90f,
            new Part(bonePrefix + "thigh", -Z)),
          new Control(idPrefix + "hip.spread", ControlKey + "Spread", -20f, 45f,
            new Part(bonePrefix + "thigh", -mirror * Y)),
          new Control(idPrefix + "hip.twist", ControlKey + "Twist", -45f, 45f,
            new Part(bonePrefix + "thigh", -mirror * X)))));

      joints.Add(new Joint(idPrefix + "knee", JointKey + sideName + "Knee",
        new Vector2(100f + 17f * across, 228f),
        new Group(null,
          new Control(idPrefix + "knee.bend", ControlKey + "Bend", -5f, 130f,
            new Part(bonePrefix + "knee", Z)))));

      joints.Add(new Joint(idPrefix + "foot", JointKey + sideName + "Foot",
        new Vector2(100f + 18f * across, 262f),
        new Group(null,
          new Control(idPrefix + "foot.point", ControlKey + "PointToes", -40f, 40f,
            new Part(bonePrefix + "foot", Z)))));
    }

    return joints;
  }

  /// <summary>One eye, its lids and where it looks</summary>
  static Joint Eye(string side, string nameKey, Vector2 spot, float mirror)
  {
    // The lids turn in the parent frame. mirror gives each eye the opposite sign, and the lower
    // lid takes the upper lid's sign reversed. The right eye's marker sits left of centre.
    return new Joint(side + "eye", nameKey, spot,
      new Group(null,
        new Control(side + "eye.sideways", ControlKey + "LookSideways", -35f, 35f,
          new Part(side + "_eye", Z)),
        new Control(side + "eye.updown", ControlKey + "LookUpDown", -30f, 30f,
          new Part(side + "_eye", -X)),
        new Control(side + "eye.upper", ControlKey + "UpperLid", -30f, 110f,
          new Part(side + "_eye_lid_u", mirror * X, 1f, Frame.Parent)),
        new Control(side + "eye.lower", ControlKey + "LowerLid", -30f, 90f,
          new Part(side + "_eye_lid_d", -mirror * X, 1f, Frame.Parent)),
        new Control(side + "eye.upperslant", ControlKey + "UpperSlant", -60f, 60f,
          new Part(side + "_eye_lid_u", mirror * Y, 1f, Frame.Parent)),
        new Control(side + "eye.lowerslant", ControlKey + "LowerSlant", -60f, 60f,
          new Part(side + "_eye_lid_d", mirror * Y, 1f, Frame.Parent))));
  }

  /// <summary>The axis a thumb's outer joints curl about</summary>
  static Vector3 ThumbCurl(float mirror)
  {
    // Only Y takes the side's sign. The length is about one, since 0.53² + 0.85² = 1.0034.
    return new Vector3(0f, -0.53f * mirror, 0.85f);
  }

  /// <summary>A part that slides its bone along an axis</summary>
  static Part Slide(string bone, Vector3 axis, float metresPerPercent)
  {
    return new Part(bone, axis, metresPerPercent, Frame.Slide);
  }

  /// <summary>A finger's curl across its three joints</summary>
  static Control Curl(string id, string finger)
  {
    // The shares 0.9, 1.1 and 0.9 sum to 2.9. A curl of 45 turns the three joints 40.5, 49.5 and
    // 40.5 degrees.
    return new Control(id, ControlKey + "Curl", -20f, 45f,
      new Part(finger + "_01", Z, 0.9f),
      new Part(finger + "_02", Z, 1.1f),
      new Part(finger + "_03", Z, 0.9f));
  }

  /// <summary>Every control a limb has, in the order the editor shows them</summary>
  public static IEnumerable<Control> ControlsOf(Joint joint)
  {
    // As this is an iterator, the null check runs when enumeration starts, not at the call.
    if (joint is null)
      throw new ArgumentNullException(nameof(joint));

    foreach (var group in joint.Groups)
      foreach (var control in group.Controls)
        yield return control;
  }
}
