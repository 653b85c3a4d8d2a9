using System.Collections.Generic;
using UnityEngine;

namespace MunShot.Posing
{
    public sealed partial class BonePose
    {
        /// <summary>
        /// A pose from its four groups, each keyed by bone name without the "bone_kerbal_" prefix.
        /// A null group means no bones in it, so every group can be read without a null check.
        /// </summary>
        public BonePose(
            IReadOnlyDictionary<string, Quaternion> rotations,
            IReadOnlyDictionary<string, Quaternion> turns,
            IReadOnlyDictionary<string, Vector3> moves,
            IReadOnlyDictionary<string, Vector3> positions)
        {
            // The dictionaries are kept as given, comparer included. Over merges ordinally
            // whatever comparer they have.
            Rotations = rotations ?? NoRotations;
            Turns = turns ?? NoRotations;
            Moves = moves ?? NoMoves;
            Positions = positions ?? NoMoves;
        }
    }
}
