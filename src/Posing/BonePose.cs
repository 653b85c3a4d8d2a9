using System;
using System.Collections.Generic;
using UnityEngine;

namespace MunShot.Posing
{
    /// <summary>
    /// A per-bone pose of a kerbal rig, made of rotations, turns, position offsets and replaced positions.
    /// </summary>
    public sealed partial class BonePose
    {
        /// <summary>
        /// Bones posed by a rotation.
        /// </summary>
        public IReadOnlyDictionary<string, Quaternion> Rotations { get; }

        /// <summary>
        /// Bones posed by a turn.
        /// </summary>
        public IReadOnlyDictionary<string, Quaternion> Turns { get; }

        /// <summary>
        /// Bones whose local position is offset, keyed by bone name.
        /// </summary>
        public IReadOnlyDictionary<string, Vector3> Moves { get; }

        /// <summary>
        /// Layers two poses with over taking precedence per bone. If one side is null the other is
        /// returned as is, and if both are null the result is null.
        /// </summary>
        public static BonePose Over(BonePose under, BonePose over)
        {
            if (under == null)
            {
                return over;
            }

            if (over == null)
            {
                return under;
            }

            // Merge lets over's entry replace under's for the same bone, within each group
            // separately.
            Dictionary<string, Quaternion> rotations = Merge(under.Rotations, over.Rotations);
            Dictionary<string, Quaternion> turns = Merge(under.Turns, over.Turns);

            // A layer's style for a bone displaces the layer below's, whichever groups it sits in.
            foreach (string bone in over.Rotations.Keys)
            {
                // Runs after both merges, so a turn from under is dropped when over rotates the
                // same bone. For example, a neck turned below and rotated above ends with only the
                // rotation. Over's own turn for that bone stays; the driver lets the rotation win.
                if (!over.Turns.ContainsKey(bone)) turns.Remove(bone);
            }

            foreach (string bone in over.Turns.Keys)
            {
                if (!over.Rotations.ContainsKey(bone)) rotations.Remove(bone);
            }

            // Moves and Positions are merged independently, so a bone can keep an offset from
            // under while over replaces its position.
            return new BonePose(rotations, turns, Merge(under.Moves, over.Moves), Merge(under.Positions, over.Positions));
        }

        private static Dictionary<string, T> Merge<T>(IReadOnlyDictionary<string, T> under, IReadOnlyDictionary<string, T> over)
        {
            // Keys match ordinally and case-sensitively, whatever comparer the inputs used.
            var combined = new Dictionary<string, T>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, T> entry in under)
            {
                combined[entry.Key] = entry.Value;
            }

            foreach (KeyValuePair<string, T> entry in over)
            {
                combined[entry.Key] = entry.Value;
            }

            return combined;
        }

        /// <summary>
        /// Bones whose local position is replaced outright, keyed by bone name.
        /// </summary>
        public IReadOnlyDictionary<string, Vector3> Positions { get; }

        private static readonly IReadOnlyDictionary<string, Quaternion> NoRotations = new Dictionary<string, Quaternion>();

        private static readonly IReadOnlyDictionary<string, Vector3> NoMoves = new Dictionary<string, Vector3>();

        public override string ToString()
        {
            // This counts entries across groups, so a bone posed in more than one group is counted
            // once per group.
            return $"{Rotations.Count + Turns.Count + Moves.Count + Positions.Count} posed bones";
        }
    }
}
