/*
 * Reads the live transform hierarchy under a kerbal's Animator and turns it into text reports.
 * DumpRig writes the tree and each skinned mesh's bone links to a timestamped file. Snapshot
 * records every transform's local position, rotation and scale under a path key from PathFrom.
 * Compare takes a fresh snapshot and diffs it against an earlier one. WhatMoves calls a
 * caller-supplied sampler across a clip, snapshots each sample, and sorts transforms into animated
 * ones and ones held away from the live snapshot, grouped by body area; the live snapshot is the
 * reference for each bone's own pose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace MunShot.Tools
{
    /// <summary>
    /// Diagnostics for inspecting a kerbal's rig while the game runs: transform dumps, pose snapshots and comparisons.
    /// </summary>
    public static class RigDiagnostics
    {
        /// <summary>
        /// Distance in local position units, treated as metres by Millimetres; Compare and
        /// WhatMoves count distances at or below it as no change.
        /// </summary>
        private const float PositionEpsilon = 0.0001f;

        /// <summary>
        /// Compared with Quaternion.Angle, which yields degrees; smaller turns count as unchanged.
        /// </summary>
        private const float AngleEpsilonDegrees = 0.05f;

        /// <summary>
        /// Only Compare checks scale; WhatMoves ignores it.
        /// </summary>
        private const float ScaleEpsilon = 0.0001f;

        /// <summary>
        /// A snapshot of a kerbal's live local transforms, keyed by the forward-slash path from the Animator.  Diff two
        /// snapshots with <see cref="Compare(RigSnapshot, string)"/> to see which bones a held animation really moves.
        /// </summary>
        public sealed class RigSnapshot
        {
            /// <summary>
            /// Keeps the dictionary it is given; Snapshot builds a new one on each call, so no two
            /// snapshots share one.
            /// </summary>
            internal RigSnapshot(Animator animator, string label, Dictionary<string, (Vector3 Position, Quaternion Rotation, Vector3 Scale)> poses)
            {
                Animator = animator;
                Label = label;
                Poses = poses;
            }

            /// <summary>
            /// Kept so Compare can snapshot the same rig again; Unity's overloaded equality makes
            /// it compare equal to null once the Animator is destroyed, which Compare checks.
            /// </summary>
            public Animator Animator { get; }

            public string Label { get; }

            /// <summary>
            /// Keys come from PathFrom, so the Animator's own transform is stored as
            /// "&lt;animator&gt;"; values are local, not world, poses.
            /// </summary>
            internal Dictionary<string, (Vector3 Position, Quaternion Rotation, Vector3 Scale)> Poses { get; }
        }

        /// <summary>
        /// Writes a human-readable dump of a kerbal's transform tree and skinned meshes to disk, in a MunShot folder
        /// under the game's persistent data path, and returns the file path.  Each bone's quaternion and Euler angles
        /// are captured at the moment of the call, so the dump should be taken while a candidate pose is held.
        /// </summary>
        /// <param name="animator">The kerbal's Animator.</param>
        /// <param name="kerbalName">Kerbal name, used in the heading and the file name.</param>
        /// <param name="clipDescription">Free-form description of the clip held, written at the top of the dump.</param>
        public static string DumpRig(Animator animator, string kerbalName, string clipDescription)
        {
            if (animator == null)
            {
                throw new ArgumentNullException(nameof(animator));
            }

            Transform root = animator.transform;
            var report = new StringBuilder();

            report.AppendLine("# MunShot live rig dump: " + kerbalName);
            report.AppendLine("Animator: " + TransformPath.From(null, root)
                + " (avatar '" + (animator.avatar ? animator.avatar.name : "<none>")
                + "', controller '" + (animator.runtimeAnimatorController ? animator.runtimeAnimatorController.name : "<none>") + "')");
            report.AppendLine("Held clip: " + clipDescription);
            report.AppendLine();

            report.AppendLine("## Skinned meshes (paths relative to the Animator; '!' marks a bone outside it)");
            // Passing true includes inactive objects, so hidden meshes are still listed, with
            // active=False.
            foreach (SkinnedMeshRenderer renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh mesh = renderer.sharedMesh;
                report.AppendLine("- " + PathFrom(root, renderer.transform)
                    + ": mesh '" + (mesh ? mesh.name : "<none>") + "', "
                    + $"active={renderer.gameObject.activeInHierarchy}, enabled={renderer.enabled}, "
                    + "rootBone=" + DescribeBone(root, renderer.rootBone));

                var bones = new List<string>();
                // The bones array can hold null entries; DescribeBone prints those as "<null>"
                // rather than failing.
                foreach (Transform bone in renderer.bones)
                {
                    bones.Add(DescribeBone(root, bone));
                }

                report.AppendLine($"    bones ({bones.Count}): {string.Join(", ", bones)}");
            }

            report.AppendLine();
            report.AppendLine("## Transform tree under the Animator (kerbal bones: local rotation as a quaternion x y z w, then Euler angles)");
            // Starts at depth 0, so the Animator's own transform is written unindented and its
            // children two spaces deeper per level.
            WriteTree(report, root, 0);

            // CreateDirectory does nothing when the folder already exists, so this is safe on
            // every call.
            string directory = Path.Combine(Application.persistentDataPath, "MunShot");
            Directory.CreateDirectory(directory);

            // The stamp uses local time to the second; a kerbal named "A B" gives a name like
            // rig-dump-A_B-yyyyMMdd-HHmmss.txt, and two dumps within the same second share a path,
            // the later one replacing the earlier.
            string path = Path.Combine(directory, "rig-dump-" + Sanitize(kerbalName)
                + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt");
            File.WriteAllText(path, report.ToString());

            return path;
        }

        /// <summary>
        /// Captures every transform's local pose under the kerbal's Animator.
        /// </summary>
        public static RigSnapshot Snapshot(Animator animator, string label)
        {
            if (animator == null)
            {
                throw new ArgumentNullException(nameof(animator));
            }

            Transform root = animator.transform;
            var poses = new Dictionary<string, (Vector3, Quaternion, Vector3)>();
            // Includes the root and inactive transforms; siblings with the same name produce the
            // same path, and the assignment keeps the last one instead of throwing.
            foreach (Transform transform in root.GetComponentsInChildren<Transform>(true))
            {
                poses[PathFrom(root, transform)] = (transform.localPosition, transform.localRotation, transform.localScale);
            }

            return new RigSnapshot(animator, label, poses);
        }

        /// <summary>
        /// Describes which transforms' local poses changed between an earlier snapshot and the kerbal's current state.
        /// Capture a snapshot, apply a pose, then compare: only transforms that changed show up, each with how far its
        /// rotation, position and scale moved.
        /// </summary>
        public static string Compare(RigSnapshot before, string afterLabel)
        {
            if (before == null)
            {
                throw new ArgumentNullException(nameof(before));
            }

            // True once the snapshot's kerbal has been destroyed, so the rig is not read again.
            if (before.Animator == null)
            {
                return "The snapshot's kerbal no longer exists.";
            }

            // The after state is read at the moment of this call, so the report reflects whatever
            // pose is applied now.
            RigSnapshot after = RigDiagnostics.Snapshot(before.Animator, afterLabel);
            var moved = new List<string>();
            foreach (KeyValuePair<string, (Vector3 Position, Quaternion Rotation, Vector3 Scale)> pose in after.Poses)
            {
                // Transforms that appeared since the snapshot are listed with a "+" and skip the
                // distance checks.
                if (!before.Poses.TryGetValue(pose.Key, out (Vector3 Position, Quaternion Rotation, Vector3 Scale) earlier))
                {
                    moved.Add("  + " + pose.Key + " (new)");
                    continue;
                }

                float angle = Quaternion.Angle(earlier.Rotation, pose.Value.Rotation);
                float movement = Vector3.Distance(earlier.Position, pose.Value.Position);
                float resizing = Vector3.Distance(earlier.Scale, pose.Value.Scale);
                // Any one of the three changes past its threshold is enough to list the transform.
                if (movement > PositionEpsilon || angle > AngleEpsilonDegrees || resizing > ScaleEpsilon)
                {
                    // All three distances are printed, even those below their thresholds.
                    moved.Add("  " + pose.Key + ": rot " + angle.ToString("0.00", CultureInfo.InvariantCulture) + "°, "
                        + "pos " + movement.ToString("0.0000", CultureInfo.InvariantCulture) + ", "
                        + "scale " + resizing.ToString("0.0000", CultureInfo.InvariantCulture));
                }
            }

            // Second pass lists transforms that existed before but are gone now.
            foreach (string path in before.Poses.Keys)
            {
                if (!after.Poses.ContainsKey(path))
                {
                    moved.Add("  - " + path + " (gone)");
                }
            }

            // Ordinal order puts "  + " lines before "  - " lines, and both before the "
            // <animator>" and path lines, since '+' and '-' sort below '<' and letters.
            moved.Sort(StringComparer.Ordinal);
            // The count includes new and gone entries while the total counts only current
            // transforms, so 3 moved plus 1 gone reads "4 of N".
            return $"{moved.Count} of {after.Poses.Count} transforms moved from '{before.Label}' to '{afterLabel}':\n"
                + string.Join("\n", moved);
        }

        /// <summary>
        /// Discovers which transforms an animation animates and which it leaves holding another pose.  The clip is
        /// sampled across its length: a bone whose pose moves is animated, and a bone that stays still while its pose
        /// differs from <paramref name="live"/> is held by the clip away from its own pose.
        /// </summary>
        /// <param name="applyAt">Must sample the clip at the given time and return whether it applied.</param>
        public static string WhatMoves(
            Animator animator,
            string clipName,
            float clipLength,
            Func<float, bool> applyAt,
            RigDiagnostics.RigSnapshot live,
            int samples = 9)
        {
            if (animator == null)
            {
                throw new ArgumentNullException(nameof(animator));
            }

            if (applyAt == null)
            {
                throw new ArgumentNullException(nameof(applyAt));
            }

            if (live == null)
            {
                throw new ArgumentNullException(nameof(live));
            }

            // At least two samples keep the divisor below nonzero and always cover both ends of
            // the clip.
            samples = Math.Max(2, samples);
            var poses = new List<RigSnapshot>();
            for (int index = 0; index < samples; index++)
            {
                // With clipLength 2 and 9 samples, the times are 0, 0.25, 0.5 and so on up to 2.0.
                float time = clipLength * index / (samples - 1);
                // Stops at the first failed sample and reports no partial result; the rig is left
                // at the last pose applied.
                if (!applyAt(time))
                {
                    return "Could not sample '" + clipName + "' at " + time.ToString("0.000", CultureInfo.InvariantCulture) + "s (no pose held).";
                }

                poses.Add(Snapshot(animator, $"{clipName} @ {time:0.000}s"));
            }

            // How far each transform moves over the clip's length.
            var rotated = new Dictionary<string, float>();
            var displaced = new Dictionary<string, float>();
            RigSnapshot first = poses[0];
            // Each sample is measured from the first, not from its neighbour, and the largest
            // change is kept, so a bone that moves mid-clip and returns still counts as animated.
            for (int index = 1; index < poses.Count; index++)
            {
                foreach (KeyValuePair<string, (Vector3 Position, Quaternion Rotation, Vector3 Scale)> pose in poses[index].Poses)
                {
                    // Transforms missing from the first sample are not measured.
                    if (!first.Poses.TryGetValue(pose.Key, out (Vector3 Position, Quaternion Rotation, Vector3 Scale) start))
                    {
                        continue;
                    }

                    float rotation = Quaternion.Angle(start.Rotation, pose.Value.Rotation);
                    float movement = Vector3.Distance(start.Position, pose.Value.Position);
                    // Scale is not considered here, so a bone that only scales is never counted as
                    // animated.
                    if (rotation > AngleEpsilonDegrees || movement > PositionEpsilon)
                    {
                        // Both maps get the same keys, so the later lookup into displaced always
                        // succeeds; displaced may hold a value below the threshold when only the
                        // rotation passed.
                        rotated[pose.Key] = Math.Max(rotation, rotated.TryGetValue(pose.Key, out float known) ? known : 0f);
                        displaced[pose.Key] = Math.Max(movement, displaced.TryGetValue(pose.Key, out float settled) ? settled : 0f);
                    }
                }
            }

            var animated = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (string path in rotated.Keys)
            {
                // Movement is shown only past the threshold; for example 1.2° and 0.004 m reads
                // "(1.2°, 4.0mm)".
                string detail = "(" + rotated[path].ToString("0.0", CultureInfo.InvariantCulture) + "°"
                    + (displaced[path] > PositionEpsilon ? ", " + Millimetres(displaced[path]) : string.Empty) + ")";
                AddByArea(animated, path, detail);
            }

            var held = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            int heldOut = 0;
            // Held bones compare the first sample, not later ones, against the live snapshot;
            // animated bones are excluded.
            foreach (KeyValuePair<string, (Vector3 Position, Quaternion Rotation, Vector3 Scale)> pose in first.Poses)
            {
                // Transforms already counted as animated, or absent from the live snapshot, are
                // skipped.
                if (rotated.ContainsKey(pose.Key) || !live.Poses.TryGetValue(pose.Key, out (Vector3 Position, Quaternion Rotation, Vector3 Scale) current))
                {
                    continue;
                }

                float rotation = Quaternion.Angle(current.Rotation, pose.Value.Rotation);
                float movement = Vector3.Distance(current.Position, pose.Value.Position);
                if (rotation <= AngleEpsilonDegrees && movement <= PositionEpsilon)
                {
                    continue;
                }

                string detail = "(" + rotation.ToString("0.0", CultureInfo.InvariantCulture) + "° from own pose"
                    + (movement > PositionEpsilon ? ", " + Millimetres(movement) : string.Empty) + ")";
                AddByArea(held, pose.Key, detail);
                heldOut++;
            }

            var result = new StringBuilder();
            // The animated count is the number of keys in rotated, which includes transforms that
            // only moved position.
            result.Append("'" + clipName + "' (" + clipLength.ToString("0.000", CultureInfo.InvariantCulture) + "s, " + samples + " samples) "
                + "animates " + rotated.Count + " and holds " + heldOut + " transforms");
            AppendAreas(result, "animates", animated);
            AppendAreas(result, "holds", held);
            return result.ToString();
        }

        private static void AddByArea(SortedDictionary<string, List<string>> byArea, string path, string detail)
        {
            // LastIndexOf gives -1 when there is no '/', so the whole path is kept;
            // "a/b/bone_kerbal_neck" yields "bone_kerbal_neck".
            string name = path.Substring(path.LastIndexOf('/') + 1);
            string area = AreaOf(name);
            if (!byArea.TryGetValue(area, out List<string> names))
            {
                byArea[area] = names = new List<string>();
            }

            // The prefix is removed for display only; Replace here is case-sensitive, while AreaOf
            // lowercases the name first.
            names.Add(name.Replace("bone_kerbal_", string.Empty) + " " + detail);
        }

        private static void AppendAreas(StringBuilder result, string heading, SortedDictionary<string, List<string>> byArea)
        {
            // Empty groups add no heading.
            if (byArea.Count == 0)
            {
                return;
            }

            result.Append("\n " + heading + ":");
            foreach (KeyValuePair<string, List<string>> area in byArea)
            {
                // Sorts the group's list in place, so each area's entries are in ordinal order.
                area.Value.Sort(StringComparer.Ordinal);
                result.Append($"\n  {area.Key} ({area.Value.Count}): {string.Join(", ", area.Value)}");
            }
        }

        private static string Millimetres(float metres)
        {
            // For example 0.0123 becomes "12.3mm".
            return (metres * 1000f).ToString("0.0", CultureInfo.InvariantCulture) + "mm";
        }

        private static string AreaOf(string transformName)
        {
            string name = transformName.ToLowerInvariant();
            // Checks run in order and the first match wins, so a kerbal bone whose name mentions
            // both a finger word and "eye" lands under fingers.
            if (!name.StartsWith("bone_kerbal_"))
            {
                return "other (not a kerbal bone)";
            }

            if (name.Contains("thumb") || name.Contains("pointer") || name.Contains("middle") || name.Contains("pinky"))
            {
                return "fingers";
            }

            if (name.Contains("eye"))
            {
                return "eyes";
            }

            if (name.Contains("jaw") || name.Contains("lips") || name.Contains("teeth") || name.Contains("tongue"))
            {
                return "mouth";
            }

            // Only names ending in "_head" count here; other names containing "head" fall through
            // to body.
            if (name.EndsWith("_head") || name.Contains("neck") || name.Contains("helmet"))
            {
                return "head";
            }

            return "body";
        }

        private static void WriteTree(StringBuilder report, Transform transform, int depth)
        {
            // Two spaces of indent per level of depth.
            report.Append(' ', depth * 2).Append(transform.name);

            if (!transform.gameObject.activeSelf)
            {
                report.Append("  (inactive)");
            }

            // Ordinal and case-sensitive, unlike the lowercased test in AreaOf, so only exact-case
            // kerbal bones get rotation values.
            if (transform.name.StartsWith("bone_kerbal_", StringComparison.Ordinal))
            {
                Quaternion rotation = transform.localRotation;
                Vector3 euler = transform.localEulerAngles;
                // The "R" round-trip format writes the quaternion exactly, while Euler angles are
                // rounded to two decimals.
                report.Append(string.Format(CultureInfo.InvariantCulture,
                    "  rot {0:R} {1:R} {2:R} {3:R}  euler {4:0.00} {5:0.00} {6:0.00}",
                    rotation.x, rotation.y, rotation.z, rotation.w, euler.x, euler.y, euler.z));
            }

            report.AppendLine();

            // Recursion depth equals the depth of the transform tree.
            for (int index = 0; index < transform.childCount; index++)
            {
                WriteTree(report, transform.GetChild(index), depth + 1);
            }
        }

        /// <summary>
        /// Like <see cref="TransformPath.From(Transform, Transform)"/>, but marks bones outside the Animator with a
        /// leading '!' so off-rig links stand out.
        /// </summary>
        private static string DescribeBone(Transform root, Transform bone)
        {
            // Covers a missing rootBone and null entries in a renderer's bones array.
            if (bone == null)
            {
                return "<null>";
            }

            // IsChildOf is also true when the bone is the root itself, which then prints as
            // "<animator>".
            return bone.IsChildOf(root) ? PathFrom(root, bone) : "!" + TransformPath.From(null, bone);
        }

        private static string PathFrom(Transform root, Transform transform)
        {
            // The Animator's own transform is given a fixed label instead of a relative path.
            return transform == root ? "<animator>" : TransformPath.From(root, transform);
        }

        private static string Sanitize(string name)
        {
            var builder = new StringBuilder();
            // A null name falls back to "kerbal", giving file names like rig-dump-kerbal-….txt.
            string safe = name ?? "kerbal";
            for (int index = 0; index < safe.Length; index++)
            {
                char c = safe[index];
                // The invalid set depends on the platform; on Windows "A B:C" becomes "A_B_C", and
                // spaces are replaced everywhere.
                builder.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 || c == ' ' ? '_' : c);
            }

            return builder.ToString();
        }
    }
}
