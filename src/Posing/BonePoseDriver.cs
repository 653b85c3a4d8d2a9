using System.Collections.Generic;
using UnityEngine;

namespace MunShot.Posing
{
  /// <summary>
  /// Runs in LateUpdate, after the Animator has written the bones, and overwrites the bones the sketch
  /// asks for, so the Animator doesn't undo it.
  ///
  /// A bone can be posed outright, turned or slid from what the Animator wrote, taken from rest, edited
  /// with a rotation before and after, or made to follow a leader bone. What the Animator wrote is read
  /// back each frame unless the bone still holds what was written the frame before.
  /// </summary>
  [DefaultExecutionOrder(10000)]
  internal sealed class BonePoseDriver : MonoBehaviour
  {
    /// <summary>
    /// Bones placed at a fixed local position. They are written before the moves, so a bone that is
    /// both placed and moved ends at the placed position plus its offsets.
    /// </summary>
    private readonly List<(Transform Bone, Vector3 Position)> _placed = new();
    private readonly List<(Transform Bone, Vector3 Offset)> _moves = new();
    private readonly List<(Transform Bone, Vector3 Offset)> _slides = new();
    /// <summary>
    /// These are rebuilt by Combine. The matching "Before" dictionaries keep the previous entries
    /// so a rebuild doesn't lose what was learned of the Animator.
    /// </summary>
    private Dictionary<Transform, Moved> _moved = new();

    private readonly List<(Transform Bone, Quaternion Local)> _set = new();
    private readonly List<(Transform Bone, Quaternion Offset)> _turns = new();
    private readonly List<(Transform Bone, Quaternion Parent, Quaternion Own)> _edits = new();
    private Dictionary<Transform, Rotated> _rotated = new();
    private Dictionary<Transform, Rotated> _rotatedBefore = new();
    private Dictionary<Transform, Moved> _movedBefore = new();
    private readonly List<(Transform Bone, Quaternion Local)> _rests = new();
    private readonly List<Follower> _followers = new();

    /// <summary>
    /// A bone carried along with a leader bone: each frame it is put back where the Animator left it,
    /// then turned and moved about the leader by the change the leader got on top of its unedited
    /// rotation.
    /// </summary>
    private sealed class Follower
    {
      public Transform Bone;
      public Transform Leader;
      public Quaternion AnimatedRotation;
      public Vector3 AnimatedPosition;
      public Quaternion WrittenRotation;
      public Vector3 WrittenPosition;
      public bool HasWritten;
    }

    /// <summary>
    /// A bone whose rotation is posed, taken from rest, turned from what the Animator wrote, or edited.
    /// The rotation written is <see cref="Parent"/>, then the posed, rest or turned rotation, then
    /// <see cref="Own"/>.
    ///
    /// <see cref="HasWritten"/> is whether a rotation has been written to this bone, which is what tells
    /// the last written rotation apart from a new one from the Animator.
    /// </summary>
    private sealed class Rotated
    {
      public Transform Bone;
      public Quaternion Turn { get; set; } = Quaternion.identity;
      public bool IsSet;              // what was posed
      public Quaternion Set;
      public bool FromRest;           // rotation taken from rest
      public Quaternion Rest;
      public Quaternion Parent { get; set; } = Quaternion.identity;
      public Quaternion Own { get; set; } = Quaternion.identity;
      public Quaternion Animated;     // what the Animator last wrote
      public Quaternion Written;      // what was last written to the bone
      public bool HasWritten;
    }

    /// <summary>
    /// A bone that is moved: its position is what the Animator wrote, plus the offset of the moves and
    /// the offset of the slides.
    /// </summary>
    private sealed class Moved
    {
      public Transform Bone;
      public Vector3 Offset;         // offset from the moves
      public Vector3 Edit;           // offset from the slides
      public Vector3 Animated;       // what the Animator last wrote
      public Vector3 Written;        // what was last written to the bone
      public bool HasWritten;
    }

    /// <summary>
    /// Sets the posed bones, the turns and offsets on top of what the Animator wrote, and the bones
    /// placed at a local position.
    /// </summary>
    public void Set(IEnumerable<(Transform Bone, Quaternion Local)> set,
        IEnumerable<(Transform Bone, Quaternion Offset)> turned,
        IEnumerable<(Transform Bone, Vector3 Offset)> moved,
        IEnumerable<(Transform Bone, Vector3 Position)> placed)
    {
      _set.Clear();
      _set.AddRange(set);
      _turns.Clear();
      _turns.AddRange(turned);
      _placed.Clear();
      _placed.AddRange(placed);
      _moves.Clear();
      _moves.AddRange(moved);
      Combine();
    }

    /// <summary>
    /// Sets the edits: the rotations put before and after a bone's own, the slides added to a bone's
    /// position, and the bones taken from rest.
    /// </summary>
    public void SetEdits(IEnumerable<(Transform Bone, Quaternion Parent, Quaternion Own)> edits,
        IEnumerable<(Transform Bone, Vector3 Offset)> slides,
        IEnumerable<(Transform Bone, Quaternion Local)> fromRest)
    {
      _edits.Clear();
      _edits.AddRange(edits);
      _rests.Clear();
      _rests.AddRange(fromRest);
      _slides.Clear();
      _slides.AddRange(slides);
      Combine();
    }

    /// <summary>
    /// Sets the bones that follow a leader bone. A pair passed again keeps what it has learned of the
    /// Animator.
    /// </summary>
    public void SetFollowers(IEnumerable<(Transform Bone, Transform Leader)> followers)
    {
      var combined = new List<Follower>();
      foreach (var (bone, leader) in followers)
      {
        if (bone == null || leader == null) continue;
        // Reusing the existing follower keeps its captured Animator pose. A fresh one would
        // capture the pose this driver last wrote.
        combined.Add(_followers.Find(f => f.Bone == bone && f.Leader == leader) ??
            new Follower { Bone = bone, Leader = leader });
      }

      // Followers no longer passed are put back where the Animator left them.
      foreach (var old in _followers)
        if (!combined.Contains(old)) Restore(old);

      _followers.Clear();
      _followers.AddRange(combined);
    }

    /// <summary>
    /// Has the mesh draw the neck without the edits: the neck is swapped in the mesh's bones for a
    /// stand-in under a copy of the neck base, and both stand-ins hold the unedited rotations.
    /// </summary>
    public void KeepUnedited(SkinnedMeshRenderer mesh, Transform neckBase, Transform neck)
    {
      if (mesh == _keptMesh && neckBase == _neckBase && neck == _neck) return;
      // This runs before the checks, so passing a null argument, or a neck the mesh doesn't use,
      // ends any earlier keeping.
      StopKeeping();
      if (mesh == null || neckBase == null || neck == null || neckBase.parent == null) return;
      Transform[] bones = mesh.bones;
      int index = System.Array.IndexOf(bones, neck);
      if (index < 0) return;

      _keptMesh = mesh;
      // The original array is kept so StopKeeping can hand it back to the mesh.
      _keptMeshBones = bones;
      _neckBase = neckBase;
      _neck = neck;
      _standInBase = new GameObject("MunShot unedited " + neckBase.name).transform;
      _standInBase.SetParent(neckBase.parent, false);
      _standInNeck = new GameObject("MunShot unedited " + neck.name).transform;
      _standInNeck.SetParent(_standInBase, false);
      CopyUnedited();

      // The mesh draws the stand-in in place of the neck.
      var withStandIn = (Transform[])bones.Clone();
      // Only the neck's entry changes; every other entry still points at the real bones.
      withStandIn[index] = _standInNeck;
      mesh.bones = withStandIn;
    }

    private SkinnedMeshRenderer _keptMesh;
    private Transform[] _keptMeshBones;
    private Transform _neckBase;
    private Transform _neck;
    private Transform _standInBase;
    private Transform _standInNeck;

    /// <summary>
    /// Puts the mesh's own bones back and removes the stand-ins.
    /// </summary>
    private void StopKeeping()
    {
      if (_keptMesh != null && _keptMeshBones != null) _keptMesh.bones = _keptMeshBones;
      if (_standInBase != null) Destroy(_standInBase.gameObject);
      _keptMesh = null;
      _keptMeshBones = null;
      _neckBase = _neck = _standInBase = _standInNeck = null;
    }

    /// <summary>
    /// Leaves a follower with the rotation and position the Animator last gave it.
    /// </summary>
    private static void Restore(Follower f)
    {
      // Before the first write, AnimatedRotation and AnimatedPosition hold default values, so
      // nothing is restored.
      if (f.Bone == null || !f.HasWritten) return;
      f.Bone.localRotation = f.AnimatedRotation;
      f.Bone.localPosition = f.AnimatedPosition;
    }

    private void OnDestroy()
    {
      StopKeeping();
      foreach (var f in _followers) Restore(f);
    }

    /// <summary>
    /// A bone's rotation before the edits: the posed rotation, or the turn on top of what the Animator
    /// wrote.
    /// </summary>
    private Quaternion Unedited(Transform bone)
    {
      // A bone this driver doesn't rotate is unedited as it stands.
      if (!_rotated.TryGetValue(bone, out var rotated)) return bone.localRotation;
      if (rotated.IsSet) return rotated.Set;
      // Until the first write, Animated has not been captured, so the bone's current rotation
      // stands in for it.
      return rotated.HasWritten ? rotated.Turn * rotated.Animated : rotated.Turn * bone.localRotation;
    }

    /// <summary>
    /// Copies the neck base and the neck onto the stand-ins, with their unedited rotations.
    /// </summary>
    private void CopyUnedited()
    {
      if (_standInBase == null || _neckBase == null || _neck == null) return;
      _standInBase.localPosition = _neckBase.localPosition;
      _standInBase.localRotation = Unedited(_neckBase);
      _standInBase.localScale = _neckBase.localScale;
      _standInNeck.localPosition = _neck.localPosition;
      _standInNeck.localRotation = Unedited(_neck);
      _standInNeck.localScale = _neck.localScale;
    }

    private void Combine()
    {
      (_rotated, _rotatedBefore) = (_rotatedBefore, _rotated);
      // The previous entries stay in _rotatedBefore. For copies Animated, Written and HasWritten
      // from them, so a bone kept across calls doesn't take its own written rotation for the
      // Animator's.
      _rotated.Clear();
      // This is assigned after the dictionary swap below, before MovedFor is first called.
      Dictionary<Transform, Moved> oldMoved;
      var old = _rotatedBefore;

      Rotated For(Transform bone)
      {
        // A bone named in several lists shares one entry, so its pose, turn, edit and rest all
        // combine. Within one list, the last entry for a bone wins.
        if (_rotated.TryGetValue(bone, out var rotated))
        {
          return rotated;
        }

        // A new entry starts with identity turn, parent and own rotations, and is neither posed
        // nor from rest.
        rotated = new Rotated { Bone = bone };
        if (old.TryGetValue(bone, out var was))
        {
          rotated.Animated = was.Animated;
          rotated.Written = was.Written;
          rotated.HasWritten = was.HasWritten;
        }

        return _rotated[bone] = rotated;
      }

      Moved MovedFor(Transform bone)
      {
        if (_moved.TryGetValue(bone, out var moved)) return moved;
        moved = new Moved { Bone = bone };
        if (oldMoved.TryGetValue(bone, out var was))
        {
          moved.Animated = was.Animated;
          moved.Written = was.Written;
          moved.HasWritten = was.HasWritten;
        }
        return _moved[bone] = moved;
      }

      foreach (var (bone, local) in _set)
      {
        if (bone == null) continue;
        var l = For(bone);
        l.IsSet = true;
        l.Set = local;
      }

      foreach (var (bone, offset) in _turns)
      {
        if (bone == null) continue;
        For(bone).Turn = offset;
      }

      foreach (var (bone, parent, own) in _edits)
      {
        if (bone == null) continue;
        var l = For(bone);
        l.Parent = parent;
        l.Own = own;
      }

      foreach (var (bone, rest) in _rests)
      {
        if (bone == null) continue;
        var l = For(bone);
        l.FromRest = true;
        l.Rest = rest;
      }

      (_moved, _movedBefore) = (_movedBefore, _moved);
      _moved.Clear();
      oldMoved = _movedBefore;

      foreach (var (bone, offset) in _moves)
      {
        if (bone == null) continue;
        MovedFor(bone).Offset = offset;
      }

      foreach (var (bone, offset) in _slides)
      {
        if (bone == null) continue;
        MovedFor(bone).Edit = offset;
      }
    }

    private void LateUpdate()
    {
      // Placing comes first, so the moves below read the placed position as the Animator's.
      foreach (var (bone, position) in _placed)
      {
        if (bone != null) bone.localPosition = position;
      }

      foreach (var posed in _rotated.Values)
      {
        if (posed.Bone == null) continue;
        Quaternion local;
        // The bone's rotation is taken as the Animator's unless it still holds what was written last.
        // Read for every bone, so Unedited has it for a bone taken from rest too.
        var animated = posed.Bone.localRotation;
        // An angle within 0.01 degrees of the last write means the Animator didn't write the
        // bone this frame. Reading it back would stack the turn, giving 10 degrees, then 20,
        // then 30.
        if (!posed.HasWritten || Quaternion.Angle(animated, posed.Written) > 0.01f)
          posed.Animated = animated;
        // Rest takes precedence over a pose, and a pose over a turn. The turn is ignored whenever
        // either is present.
        if (posed.FromRest)
        {
          local = posed.Rest;
        }
        else if (posed.IsSet)
        {
          local = posed.Set;
        }
        else
        {
          local = posed.Turn * posed.Animated;
        }

        // Parent is applied on the left, in the parent's space, and Own on the right, in the
        // bone's own space.
        posed.Written = posed.Parent * local * posed.Own;
        posed.HasWritten = true;
        posed.Bone.localRotation = posed.Written;
      }

      foreach (var moved in _moved.Values)
      {
        if (moved.Bone == null) continue;
        var animated = moved.Bone.localPosition;
        // A squared distance of 1e-10 is a distance of 1e-5. Anything closer is taken as this
        // driver's own last write.
        if (!moved.HasWritten || (animated - moved.Written).sqrMagnitude > 1e-10f)
          moved.Animated = animated;
        // For example, Animated (0, 1, 0) with Offset (0, 0.1, 0) and Edit (0.05, 0, 0) writes
        // (0.05, 1.1, 0).
        moved.Written = moved.Animated + moved.Offset + moved.Edit;
        moved.HasWritten = true;
        moved.Bone.localPosition = moved.Written;
      }

      // A follower is put back where the Animator left it, then turned and moved about the leader by
      // the change the leader got on top of its unedited rotation.
      foreach (var f in _followers)
      {
        if (f.Bone == null || f.Leader == null) continue;
        var local = f.Bone.localRotation;
        var pos = f.Bone.localPosition;
        // A change in either rotation or position recaptures both.
        if (!f.HasWritten || Quaternion.Angle(local, f.WrittenRotation) > 0.01f ||
            (pos - f.WrittenPosition).sqrMagnitude > 1e-10f)
        {
          f.AnimatedRotation = local;
          f.AnimatedPosition = pos;
        }

        // The follower is reset first, so the leader's change applies to the Animator's pose and
        // not to last frame's result.
        f.Bone.localRotation = f.AnimatedRotation;
        f.Bone.localPosition = f.AnimatedPosition;

        var parent = f.Leader.parent != null ? f.Leader.parent.rotation : Quaternion.identity;
        // dRot is the leader's world rotation relative to what it would be with its unedited local
        // rotation. It is identity when the leader is not edited.
        var dRot = f.Leader.rotation * Quaternion.Inverse(parent * Unedited(f.Leader));
        var lp = f.Leader.position;
        // The follower's offset from the leader is swung about the leader's position, and the
        // follower is turned by the same amount.
        f.Bone.SetPositionAndRotation(lp + dRot * (f.Bone.position - lp), dRot * f.Bone.rotation);

        // The local values are recorded so that next frame can tell an Animator write from this
        // one.
        f.WrittenRotation = f.Bone.localRotation;
        f.WrittenPosition = f.Bone.localPosition;
        f.HasWritten = true;
      }

      // Last, so the stand-ins get this frame's bones.
      CopyUnedited();
    }

  }
}
