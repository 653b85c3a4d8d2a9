using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace MunShot.Posing;

/// <summary>
/// Rests a character on whatever's below it: one ray cast down from a little above its lowest
/// bone, on the ground layers, leaving out the character itself and any hidden ones, and the
/// character moved along up so that bone is on the surface hit.
///
/// Reported either way, with every collider along the ray, so the log says which surface it was.
/// </summary>
public static class SurfaceSnap
{
    /// <summary>How far above the lowest bone the search starts, and so how high above it a surface
    /// can still be found. Half a metre.</summary>
    private const float SearchStartAboveLowest = 0.5f;

    /// <summary>A drop this small is doing nothing worth the bookkeeping.</summary>
    private const float MinimumMove = 0.001f;

    /// <summary>The layers a surface is searched for on: the default raycast layers without the
    /// ones listed.</summary>
    public static readonly int GroundLayers = Physics.DefaultRaycastLayers
        & ~LayerMaskOf(10, 27, 5, 6, 25, 26, 8, 9, 1, 3, 18, 12, 29, 30, 31, 21);

    /// <summary>
    /// The character's bones under <paramref name="root"/>, inactive ones included, found by their
    /// name's prefix.
    /// </summary>
    public static Transform[] FindBones(Transform root)
    {
        var list = new List<Transform>();
        foreach (var t in root.GetComponentsInChildren<Transform>(true))
            if (t.name.StartsWith("bone_kerbal_", StringComparison.Ordinal)) list.Add(t);
        return list.ToArray();
    }

    /// <summary>
    /// Moves <paramref name="root"/> along <paramref name="up"/> until its lowest bone rests on the
    /// nearest surface below it. Reports where it landed either way.
    /// </summary>
    /// <returns>whether a surface was found at all.</returns>
    public static bool TryDrop(Transform root, Transform[] bones, Vector3 up,
        float reach, IReadOnlyList<Transform> ignore, out string landedOn)
    {
        landedOn = "nothing (no bones to rest)";
        // A null bone array or an empty one means there is nothing to measure from.
        if (root == null || bones is null || bones.Length == 0) return false;

        // The lowest bone, measured along up, as the clip's current pose puts it.
        Transform lowest = null;
        // Heights are dot products with up, so this works for any up direction, not only world Y.
        float lowestHeight = float.MaxValue;
        foreach (var bone in bones)
        {
            // Bones that have been destroyed since they were found are skipped.
            if (bone == null) continue;
            float height = Vector3.Dot(bone.position, up);
            if (height < lowestHeight)
            {
                lowestHeight = height;
                lowest = bone;
            }
        }
        if (lowest == null) return false;

        // Starting above the lowest bone rather than at it: a raycast doesn't find a surface it
        // starts inside, so a surface the bone has sunk into would be missed.
        var start = lowest.position + up * SearchStartAboveLowest;
        // The ray covers the half metre above plus reach below, for example a reach of 2 gives a
        // 2.5 m ray.
        float distance = SearchStartAboveLowest + reach;
        bool found = TryFindSurface(start, -up, distance, ignore, root, out var hit);
        // The ray is described whether or not a surface was found, so a miss is also logged with
        // what was along the way.
        string along = DescribeRay(start, -up, distance, ignore, root);

        if (!found)
        {
            landedOn = $"nothing within {reach:0.##}m below '{lowest.name}'; along the way: {along}";
            return false;
        }

        // Drop is signed: a surface 0.3 m below the bone gives −0.3 and the character moves down.
        // A surface the bone has sunk into gives a positive drop and lifts it.
        float drop = Vector3.Dot(hit.point - lowest.position, up);
        // Even when the move is skipped, the result still counts as a landing.
        if (Mathf.Abs(drop) > MinimumMove)
            root.position += up * drop;

        landedOn = $"{Describe(hit.collider)}, {Signed(-drop)} below " +
            $"'{lowest.name}' (moved {Signed(drop)} up); " +
            $"along the way, from {SearchStartAboveLowest:0.##}m above it: {along}";

        return true;
    }

    /// <summary>
    /// What every collider a ray passes through is, nearest first, and which a surface search
    /// wouldn't answer with and why: on the scene's ground layers, outside this character's own
    /// body, and (<paramref name="ignore"/>) outside a hidden other character's too. Run from
    /// <see cref="TryDrop"/> for its log line.
    /// </summary>
    private static string DescribeRay(Vector3 origin, Vector3 direction, float distance,
        IReadOnlyList<Transform> ignore, Transform self)
    {
        // All default layers are cast here, not only GroundLayers, so non-ground colliders show up
        // too, marked as skipped.
        var hits = Physics.RaycastAll(origin, direction, distance, Physics.DefaultRaycastLayers,
            QueryTriggerInteraction.Ignore);
        if (hits.Length == 0) return "no colliders";

        return string
            .Join("; ",
                hits.OrderBy(h => h.distance)
                    .Select(h =>
                    {
                        var name = Describe(h.collider);
                        // Only the first reason that applies is shown, checked in the order layer,
                        // then this character, then hidden ones.
                        var flags = (GroundLayers & (1 << h.collider.gameObject.layer)) == 0 ? " (not ground; skipped)"
                            : IsUnder(h.transform, self) ? " (the double; skipped)"
                            : IsUnderAny(h.transform, ignore) ? " (a hidden kerbal's body; skipped)"
                            : "";
                        return $"{name} at {h.distance.ToString("0.000", CultureInfo.InvariantCulture)}m{flags}";
                    }));
    }

    private static string Describe(Collider c)
    {
        if (c == null) return "<no collider>";
        var layerName = LayerMask.LayerToName(c.gameObject.layer);
        return $"{c.GetType().Name} '{TransformPath.From(null, c.transform)}' (layer {c.gameObject.layer} '{layerName}')";
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a '.' in the log. Zero is printed without a sign.
    /// </summary>
    private static string Signed(float metres) => metres.ToString("+0.000;-0.000;0.000", CultureInfo.InvariantCulture) + "m";

    /// <summary>
    /// The nearest hit along the ray on the ground layers, triggers ignored, leaving out colliders
    /// under <paramref name="self"/> or any of <paramref name="ignore"/>.
    /// </summary>
    public static bool TryFindSurface(Vector3 origin, Vector3 direction, float distance,
        IReadOnlyList<Transform> ignore, Transform self, out RaycastHit nearestHit)
    {
        nearestHit = default(RaycastHit);
        float nearest = float.MaxValue;
        foreach (var hit in Physics.RaycastAll(origin, direction, distance, GroundLayers,
                     QueryTriggerInteraction.Ignore))
        {
            // RaycastAll doesn't return hits in distance order, so the nearest one is tracked by
            // hand.
            if (hit.distance >= nearest ||
                IsUnder(hit.transform, self) || IsUnderAny(hit.transform, ignore))
                continue;
            nearest = hit.distance;
            nearestHit = hit;
        }
        // If no hit passed the filters, the sentinel is still float.MaxValue.
        return nearest < float.MaxValue;
    }

    private static int LayerMaskOf(params int[] layers) => layers.Aggregate(0, (mask, layer) => mask | (1 << layer));


    /// <summary>True if <paramref name="t"/> is one of <paramref name="roots"/> or a descendant of one.</summary>
    private static bool IsUnderAny(Transform t, IReadOnlyList<Transform> roots)
    {
        if (roots is null) return false;
        foreach (var r in roots)
            if (IsUnder(t, r)) return true;
        return false;
    }

    /// <summary>
    /// IsChildOf is also true for root itself, so a hit on the root's own collider is excluded.
    /// </summary>
    private static bool IsUnder(Transform t, Transform root) =>
        root != null && t.IsChildOf(root);
}
