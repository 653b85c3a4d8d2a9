using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace MunShot.Posing;

/// <summary>The values a pose's controls have been set to</summary>
/// <remarks>
///   The body is posed one <see cref="PoseJoints.Control"/> at a time, and the
///   editor holds the result as one number per control — its value in the
///   control's own unit. A control that isn't set carries nothing onto the pose.
/// </remarks>
public sealed class PoseEdits
{
  /// <summary>
  ///   Every control that has been set. A control that is absent carries
  ///   nothing.
  /// </summary>
  ///
  /// <remarks>
  ///   Ordinal-compared, because the ids are <c>"family.control"</c> and
  ///   nothing else — no culture may reorder them.
  /// </remarks>
  readonly Dictionary<string, float> _values = new(StringComparer.Ordinal);

  /// <summary>Whether nothing has been set.</summary>
  public bool IsEmpty => _values.Count == 0;

  /// <summary>
  ///   The current value of a control — degrees, or percent of its travel,
  ///   whatever its <see cref="PoseJoints.Control.Unit"/> is — or zero if it
  ///   has not been set.
  /// </summary>
  public float Get(string controlId)
  {
    if (!_values.TryGetValue(controlId, out var value)) { return 0f; }
    return value;
  }

  /// <summary>
  ///   Set a control's value, clamped to its stops. Zero removes the control.
  /// </summary>
  public void Set(PoseJoints.Control control, float value)
  {
    if (control is null)
      throw new ArgumentNullException(nameof(control));

    // Clamped first, so a value past a stop is kept at the stop.
    value = Mathf.Clamp(value, control.Min, control.Max);
    // Zero is rest, so it is dropped rather than stored. Get then reads it as zero, and ToBones no
    // longer marks its group.
    if (Mathf.Approximately(value, 0f))
      _values.Remove(control.Id);
    else
      _values[control.Id] = value;
  }

  /// <summary>
  ///   Put one limb back the way the figure was found: remove every control
  ///   it owns.
  /// </summary>
  public void Reset(PoseJoints.Joint joint)
  {
    // Only this joint's controls are removed. A bone that another joint also reaches keeps that
    // joint's edit.
    foreach (var control in PoseJoints.ControlsOf(joint))
      _values.Remove(control.Id);
  }

  /// <summary>Every control put back the way the figure was found.</summary>
  public void Clear()
  {
    _values.Clear();
  }

  /// <summary>The pose's edits, in engine bone coordinates.</summary>
  ///
  /// <remarks>
  ///   A group with any control set marks every from-rest bone of that group,
  ///   whatever value its controls hold.
  /// </remarks>
  public BoneEdits ToBones()
  {
    // A bone reached from more than one joint, like an elbow bent by its own joint and by the
    // hand's twist, collects every turn into one entry.
    var turns = new Dictionary<string, (Quaternion Turned, Quaternion Local)>(
      StringComparer.Ordinal);
    var slides = new Dictionary<string, Vector3>(StringComparer.Ordinal);
    var fromRest = new HashSet<string>(StringComparer.Ordinal);

    foreach (var joint in PoseJoints.All)
      foreach (var group in joint.Groups)
      {
        // The group is marked before any sign or value is checked, so setting only a thumb's curl
        // still marks thumb_01 from rest through the spread control's parts.
        var touched = false;
        foreach (var control in group.Controls)
          touched |= _values.ContainsKey(control.Id);

        if (touched)
          foreach (var control in group.Controls)
            foreach (var part in control.Parts)
              if (part.FromRest) { fromRest.Add(part.Bone); }

        foreach (var control in group.Controls)
        {
          if (!_values.TryGetValue(control.Id, out var value)) { continue; }

          foreach (var part in control.Parts)
          {
            // A signed part takes one side of the range only. With thumb.spread at -10, only the
            // parent-frame part applies, and its share of -1.2 makes it a 12 degree turn.
            if (!part.AppliesTo(value)) { continue; }

            if (part.Frame == PoseJoints.Frame.Slide)
            {
              // A bone that is missing reads as the zero vector, so slides from several controls
              // add up. Smile 50 and left corner 20 move jaw_u_lips_l_corner 0.0125 + 0.005 =
              // 0.0175 m along -X.
              slides.TryGetValue(part.Bone, out var so_far);
              slides[part.Bone] = so_far + part.Axis * (value * part.Share);
              continue;
            }

            var turn = Quaternion.AngleAxis(value * part.Share, part.Axis);
            if (!turns.TryGetValue(part.Bone, out var both))
              both = (Quaternion.identity, Quaternion.identity);

            // Parent-frame turns are multiplied on the left and own-frame turns on the right.
            // Quaternions don't commute, so the order of All, its groups and their controls
            // decides the result: head nod then head turn gives Local = nod * turn.
            if (part.Frame == PoseJoints.Frame.Parent)
              both.Turned = turn * both.Turned;
            else
              both.Local = both.Local * turn;

            // The tuple is a copy, so it must be stored back or the composed turn is lost.
            turns[part.Bone] = both;
          }
        }
      }

    return new BoneEdits(turns, slides, fromRest);
  }

  /// <summary>The pose's edits, in the engine's bone coordinates.</summary>
  public sealed class BoneEdits
  {
    /// <summary>
    ///   Each bone's turn, split by frame: parts in the <em>parent</em> frame
    ///   are composed into <c>Turned</c>, parts in the bone's own frame into
    ///   <c>Local</c>.
    /// </summary>
    public IReadOnlyDictionary<string, (Quaternion Turned, Quaternion Local)> Turns { get; }

    /// <summary>
    ///   Each bone's straight move, summed over the sliding parts that reach it.
    /// </summary>
    public IReadOnlyDictionary<string, Vector3> Slides { get; }

    /// <summary>
    ///   The bones whose edit is found from rest rather than from their own
    ///   current turn.
    /// </summary>
    public IReadOnlyCollection<string> FromRest { get; }

    public BoneEdits(
      IReadOnlyDictionary<string, (Quaternion Turned, Quaternion Local)> turns,
      IReadOnlyDictionary<string, Vector3> slides,
      IReadOnlyCollection<string> fromRest)
    {
      Turns    = turns;
      Slides   = slides;
      FromRest = fromRest;
    }
  }
}
