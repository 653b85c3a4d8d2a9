using System;
using System.Collections.Generic;
using UnityEngine;

namespace MunShot.Posing
{
    /// <summary>
    /// The kerbal's jetpack bones as each of its two poses has them, sampled from the
    /// animations that own them: "kerbal_jp_idle" deployed and "kerbal_idle" folded.
    /// Each clip is sampled once and the result cached.
    /// </summary>
    internal static class JetpackBones
    {
        public const string DeployedClip = "kerbal_jp_idle";
        public const string FoldedClip = "kerbal_idle";

        /// <summary>The kerbal's bones' name prefix.</summary>
        private const string BonePrefix = "bone_kerbal_";

        /// <summary>The jetpack bones' prefix after <see cref="BonePrefix"/>, and the
        /// jetpack's attach point, which belongs to neither pose.</summary>
        private const string JetpackPrefix = "eva_";
        private const string AttachPoint = "eva_ach";

        /// <summary>
        /// Poses are keyed by clip name alone. The first animator sampled supplies the pose that
        /// every later call gets.
        /// </summary>
        private static readonly Dictionary<string, BonePose> Sampled = new(StringComparer.Ordinal);

        /// <summary>The jetpack bones as <paramref name="deployed"/>'s pose has them,
        /// sampled once. The animator's root is put back after sampling. On failure the
        /// reason's in <paramref name="problem"/>.</summary>
        public static BonePose For(Animator animator, bool deployed, out string problem)
        {
            problem = null;
            var name = deployed ? DeployedClip : FoldedClip;
            // A cached pose is returned without looking at the animator, even a null one.
            if (Sampled.TryGetValue(name, out var cached)) return cached;
            AnimationClip clip = null;
            var controller = animator != null ? animator.runtimeAnimatorController : null;
            if (controller != null)
            {
                foreach (var candidate in controller.animationClips)
                {
                    if (candidate != null && candidate.name == name)
                    {
                        clip = candidate;
                        break;
                    }
                }
            }
            // Failures aren't cached, so a later call tries again.
            if (clip == null)
            {
                problem = "the kerbal's animations have no '" + name + "' to take the jetpack's " +
                    (deployed ? "deployed" : "folded") + " position from";
                return null;
            }
            var root = animator.transform;
            var rootPosition = root.localPosition;
            var rootRotation = root.localRotation;
            // Sampling at time 0 leaves the whole hierarchy posed, root included. Only the root is
            // put back.
            clip.SampleAnimation(animator.gameObject, 0);
            root.localPosition = rootPosition;
            root.localRotation = rootRotation;
            var rotations = new Dictionary<string, Quaternion>(StringComparer.Ordinal);
            var positions = new Dictionary<string, Vector3>(StringComparer.Ordinal);
            foreach (var bone in animator.GetComponentsInChildren<Transform>(true))
            {
                if (bone.name.StartsWith(BonePrefix + JetpackPrefix, StringComparison.Ordinal))
                {
                    // Keys drop "bone_kerbal_", so "bone_kerbal_eva_x" is stored as "eva_x".
                    var key = bone.name.Substring(BonePrefix.Length);
                    if (key == AttachPoint) continue;
                    rotations[key] = bone.localRotation;
                    positions[key] = bone.localPosition;
                }
            }
            // A pose with no jetpack bones isn't cached.
            if (rotations.Count == 0)
            {
                problem = "the kerbal has no jetpack bones ('" + BonePrefix + JetpackPrefix + "*')";
                return null;
            }
            var pose = new BonePose(rotations, null, null, positions);
            Sampled[name] = pose;
            return pose;
        }
    }
}
