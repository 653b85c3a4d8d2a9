using UnityEngine;

namespace MunShot.Posing;

/// <summary>
/// The in-world move/rotate handles, drawn by hand out of line renderers. No physics colliders -
/// picking is a ray-to-shape test in <see cref="TryPick"/> instead, which is cheaper and keeps the
/// handles from shoving anything.
/// </summary>
internal sealed class DrawnHandles : ManipulationHandles
{
    private static readonly Color[] AxisColors = {
        new(0.9f, 0.25f, 0.25f), // x - red
        new(0.3f, 0.85f, 0.3f),  // y - green
        new(0.3f, 0.5f, 1f),     // z - blue
    };

    private const float SizeOnScreen = 0.06f;
    private const float RingRadius = 1f;
    private const float ArrowLength = 1.2f;
    private const float LineWidth = 0.04f;
    private const float PickTolerance = 0.12f;
    private const int RingSegments = 64;

    private readonly GameObject _root;
    private readonly GameObject _moveGroup;
    private readonly GameObject _rotateGroup;
    private HandleMode _mode;
    private readonly Material[] _materials = new Material[3];

    public override Transform? Root => _root != null ? _root.transform : null;

    public DrawnHandles(int layer)
    {
        _root = new GameObject("MunShot handles (drawn)");
        _moveGroup = new GameObject("move");
        _rotateGroup = new GameObject("rotate");
        _moveGroup.transform.SetParent(_root.transform, false);
        _rotateGroup.transform.SetParent(_root.transform, false);

        for (var axis = 0; axis < 3; axis++)
        {
            var material = _materials[axis] = OverlayMaterial(AxisColors[axis]);

            var direction = Axis(axis);
            // The arrow runs from the origin 1.2 local units along its axis; Follow's scale turns
            // that into a size on screen.
            AddLine(_moveGroup, "arrow " + "xyz"[axis], material, new[] { Vector3.zero, direction * ArrowLength });

            // The two axes around this one, so e.g. the Y ring lies flat in the horizontal plane.
            var along = Axis((axis + 1) % 3);
            // For axis 1 (Y), along is Z and across is X; for axis 0 (X), along is Y and across is
            // Z.
            var across = Axis((axis + 2) % 3);
            // One point more than there are segments: the last repeats the first and closes the ring.
            var points = new Vector3[RingSegments + 1];
            for (var i = 0; i <= RingSegments; i++)
            {
                // Each step is 2π/64, about 5.6°; i = 64 gives 2π, landing back on the point for i
                // = 0.
                var angle = i * Mathf.PI * 2f / RingSegments;
                points[i] = (along * Mathf.Cos(angle) + across * Mathf.Sin(angle)) * RingRadius;
            }
            AddLine(_rotateGroup, "ring " + "xyz"[axis], material, points);
        }

        // Set after every line exists so all children get the layer; the handles start hidden
        // until SetVisible(true).
        _root.SetLayerRecursive(layer);
        _root.SetActive(false);
    }

    public override void SetMode(HandleMode mode)
    {
        _mode = mode;
        _moveGroup.SetActive(mode == HandleMode.Move);
        _rotateGroup.SetActive(mode == HandleMode.Rotate);
    }

    public override void SetVisible(bool visible)
    {
        if (_root == null)
        {
            return;
        }
        _root.SetActive(visible);
        if (visible)
        {
            SetMode(_mode);
        }
    }

    public override void Follow(Vector3 position, Quaternion rotation, Camera camera)
    {
        if (_root == null)
        {
            return;
        }
        _root.transform.SetPositionAndRotation(position, rotation);
        // The scale is uniform, which lets TryPick read it from x alone.
        _root.transform.localScale = Vector3.one * ScreenSizeScale(position, camera, SizeOnScreen);
    }

    public override bool TryPick(Ray ray, out HandleHit hit)
    {
        hit = default;
        if (_root == null || !_root.activeInHierarchy)
        {
            return false;
        }
        var transform = _root.transform;
        // The root has no parent, so its lossy scale is the scale Follow set.
        var scale = transform.lossyScale.x;
        // Tolerance is in world units: at scale 0.5 a ray must pass within 0.06 of a handle.
        var tolerance = PickTolerance * scale;
        var picked = false;
        for (var axis = 0; axis < 3; axis++)
        {
            var worldAxis = transform.TransformDirection(Axis(axis));
            float distance;
            if (_mode == HandleMode.Rotate)
            {
                // Distance to the ring: intersect with the ring's plane, measure how far that point
                // sits from the centre, compare with the radius.
                var plane = new Plane(worldAxis, transform.position);
                // No hit when the ray runs parallel to the ring's plane or the plane lies behind
                // it, and that ring is skipped.
                if (!plane.Raycast(ray, out var along))
                {
                    continue;
                }
                var rim = ray.GetPoint(along);
                // At scale 2 the ring's radius is 2, so a plane hit 2.1 from the centre is 0.1
                // off, inside the 0.24 tolerance.
                distance = Mathf.Abs((rim - transform.position).magnitude - RingRadius * scale);
            }
            else
            {
                distance = DistanceRayToSegment(ray, transform.position,
                    transform.position + worldAxis * ArrowLength * scale);
            }
            if (distance < tolerance)
            {
                // Narrowing the tolerance to the best distance so far means a later axis wins only
                // if strictly closer.
                tolerance = distance;
                hit = new HandleHit(_mode, axis);
                picked = true;
            }
        }
        return picked;
    }

    public override void Dispose()
    {
        if (_root != null)
        {
            Object.Destroy(_root);
        }
        // The line materials are this set's own, so they go with it.
        foreach (var material in _materials) Object.Destroy(material);
    }

    private static Vector3 Axis(int axis) => axis switch
    {
        0 => Vector3.right,
        1 => Vector3.up,
        _ => Vector3.forward,
    };

    /// <summary>One unlit, shadowless line in the handles' local space, as a child of <paramref name="parent"/>.</summary>
    private static void AddLine(GameObject parent, string name, Material material, Vector3[] points)
    {
        var lineGo = new GameObject(name);
        lineGo.transform.SetParent(parent.transform, false);
        var line = lineGo.AddComponent<LineRenderer>();
        line.useWorldSpace = false;
        line.sharedMaterial = material;
        line.widthMultiplier = LineWidth;
        line.positionCount = points.Length;
        line.SetPositions(points);
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
    }

    /// <summary>
    /// A material that draws over the world instead of into it: its ZTest is set to ALWAYS, in a
    /// material of our own so no other object's is touched.
    /// </summary>
    private static Material OverlayMaterial(Color color)
    {
        // The first of these shaders found is used.
        var shader = Shader.Find("Hidden/Internal-Colored")
            ?? Shader.Find("Sprites/Default")
            ?? Shader.Find("Unlit/Color");
        var material = new Material(shader);
        material.color = color;
        material.renderQueue = 4000; // after everything else in the world
        SetIfPresent(material, "_ZTest", 8); // ALWAYS
        SetIfPresent(material, "_ZWrite", 0);
        SetIfPresent(material, "_Cull", 0); // off, so it shows from every side
        SetIfPresent(material, "_SrcBlend", 5); // SrcAlpha
        SetIfPresent(material, "_DstBlend", 10); // OneMinusSrcAlpha
        return material;
    }

    /// <summary>
    /// Fallback shaders may lack some of these properties; missing ones are skipped.
    /// </summary>
    private static void SetIfPresent(Material material, string property, int value)
    {
        if (material.HasProperty(property))
        {
            material.SetInt(property, value);
        }
    }

    /// <summary>Shortest distance between a ray and a segment - the standard closest-points-of-two-lines solution.</summary>
    private static float DistanceRayToSegment(Ray ray, Vector3 a, Vector3 b)
    {
        var d = ray.direction; // unit
        var segment = b - a;
        var p = ray.origin - a;
        var dd = Vector3.Dot(d, d); // 1
        var ds = Vector3.Dot(d, segment);
        var ss = Vector3.Dot(segment, segment);
        var pd = Vector3.Dot(d, p);
        var ps = Vector3.Dot(segment, p);
        var denominator = dd * ss - ds * ds;
        // u is clamped to the segment; for a ray near-parallel to it (denominator at most 1e-6)
        // endpoint a is used.
        var u = denominator > 1e-6f ? Mathf.Clamp01((dd * ps - ds * pd) / denominator) : 0f;
        // t is recomputed from the clamped u and kept at or after the ray origin. A ray from
        // (0,0,-5) along +Z against segment (0,1,0)-(1,1,0) gives u = 0, t = 5, distance 1.
        var t = Mathf.Max(0f, (ds * u - pd) / dd);
        var closestOnRay = ray.origin + d * t;
        var closestOnSegment = a + segment * u;
        return (closestOnRay - closestOnSegment).magnitude;
    }
}
