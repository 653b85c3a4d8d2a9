using System.Collections.Generic;
using UnityEngine;

namespace MunShot.Posing;

// A raycast shape built from the kerbal's own skeleton: capsules (and one
// sphere for the head) spanning the parent->child bone pairs. Used to pick the
// body for rotation while it's posed.
public sealed class KerbalHitShape
{
    // Per-segment radii, roughly hip-to-shoulder. Generous rather than exact:
    // the job is catching a click on the body, not modelling the skeleton.
    const float TorsoRadius = 0.20f;
    const float BackpackRadius = 0.22f;
    const float UpperArmRadius = 0.09f;
    const float ForearmRadius = 0.08f;
    const float HandRadius = 0.07f;
    const float ThighRadius = 0.10f;
    const float ShinRadius = 0.09f;
    const float FootRadius = 0.08f;
    const float JetpackArmRadius = 0.06f;
    const float HeadRadius = 0.28f;

    readonly List<(Transform From, Transform To, float Radius)> _capsules = new();
    readonly Transform _head;
    readonly Transform _leftEye;
    readonly Transform _rightEye;

    public KerbalHitShape(Transform root)
    {
        // Only 'bone_kerbal_*' transforms are skeleton bones.
        var bones = new Dictionary<string, Transform>(System.StringComparer.Ordinal);
        foreach (var t in root.GetComponentsInChildren<Transform>(true))
            if (t.name.StartsWith(KerbalRig.BonePrefix, System.StringComparison.Ordinal))
                bones[t.name.Substring(KerbalRig.BonePrefix.Length)] = t;

        Transform Bone(string name)
            => bones.TryGetValue(name, out var bone) ? bone : null;

        void Link(string from, string to, float radius)
        {
            var a = Bone(from);
            var b = Bone(to);
            // A bone missing from the rig just drops that capsule. IsEmpty is true only when no
            // capsule and no head bone were found.
            if (a != null && b != null)
                _capsules.Add((a, b, radius));
        }

        Link("pelvis", "spine_lower", TorsoRadius);
        Link("spine_lower", "spine_upper", TorsoRadius);
        Link("spine_upper", "neck", TorsoRadius);
        Link("eva_ach", "eva_root", BackpackRadius);

        foreach (string side in new[] { "l", "r" })
        {
            Link($"{side}_collar", $"{side}_shoulder", UpperArmRadius);
            Link($"{side}_shoulder", $"{side}_elbow", UpperArmRadius);
            Link($"{side}_elbow", $"{side}_hand", ForearmRadius);
            Link($"{side}_hand", $"{side}_middle_03", HandRadius);
            Link("pelvis", $"{side}_thigh", ThighRadius);
            Link($"{side}_thigh", $"{side}_knee", ThighRadius);
            Link($"{side}_knee", $"{side}_foot", ShinRadius);
            Link($"{side}_foot", $"{side}_toe", FootRadius);
            Link($"eva_{side}_arm01_pitcher", $"eva_{side}_arm03_pitcher", JetpackArmRadius);
        }

        _head = Bone("head");
        _leftEye = Bone("l_eye_offset");
        _rightEye = Bone("r_eye_offset");
    }

    public bool IsEmpty => _capsules.Count == 0 && _head == null;

    public bool Raycast(Ray ray, out float distance)
    {
        distance = float.MaxValue;
        foreach (var (from, to, radius) in _capsules)
        {
            // Bones can be destroyed after construction, so each one is checked on every cast.
            if (from == null || to == null) continue;
            if (RayCapsule(ray, from.position, to.position, radius, out float d) && d < distance)
                distance = d;
        }
        if (_head != null)
        {
            // Centre of the head bone and the two eye bones, when the eyes exist.
            Vector3 headCentre = _leftEye != null && _rightEye != null
                ? (_head.position + _leftEye.position + _rightEye.position) / 3f
                : _head.position;
            if (RayCapsule(ray, headCentre, headCentre, HeadRadius, out float d) && d < distance)
                distance = d;
        }
        // float.MaxValue stands for no hit, so it is never returned as a real distance.
        return distance < float.MaxValue;
    }

    // Closest approach of a ray to a segment swollen by a radius (a sphere
    // when both ends are the same point).
    static bool RayCapsule(Ray ray, Vector3 a, Vector3 b, float radius, out float distance)
    {
        Vector3 d1 = ray.direction, d2 = b - a;
        Vector3 r = ray.origin - a;
        float A = Vector3.Dot(d1, d1), E = Vector3.Dot(d2, d2);
        float B = Vector3.Dot(d1, d2), C = Vector3.Dot(d1, r), F = Vector3.Dot(d2, r);
        float det = A * E - B * B;
        // s is the segment parameter (0 = a, 1 = b) nearest the ray. For a sphere (a == b, so E =
        // 0) or a ray parallel to the segment (det ≈ 0), end a is used.
        float s = E > 1e-8f && det > 1e-8f ? Mathf.Clamp01((A * F - B * C) / det) : 0f;
        Vector3 onSegment = a + d2 * s;
        // This is the ray parameter of the point nearest onSegment. It is clamped at 0, so a body
        // behind the origin is measured from the origin itself.
        float along = Mathf.Max(0f, Vector3.Dot(onSegment - ray.origin, d1) / A);
        float offset = (ray.origin + d1 * along - onSegment).magnitude;
        distance = 0f;
        if (offset > radius) return false;
        // Backs off from the closest point by the half-chord. Dividing by sqrt(A) turns metres
        // into ray units (1 for a unit direction). With radius 0.2, offset 0.12 and along 5, the
        // half-chord is 0.16, so distance = 4.84. Inside the capsule this gives 0.
        distance = Mathf.Max(0f, along - Mathf.Sqrt(radius * radius - offset * offset) / Mathf.Sqrt(A));
        return true;
    }
}
