using KSP.Game;
using KSP.Sim;
using KSP.Sim.impl;
using KSP.VolumeCloud;
using UnityEngine;

namespace MunShot;

/// <summary>
/// The planet you're in orbit of, and where it is: in the physics space
/// (<see cref="Find"/>) and as drawn in the scaled space (<see cref="FindDrawn"/>).
/// The body can be none (adrift), or a body no longer drawn.
/// </summary>
internal static class Planet
{
    /// <summary>
    /// The CelestialBodyComponent you're orbiting, if any.
    /// </summary>
    public static CelestialBodyComponent Orbited()
        => GameManager.Instance?.Game?.ViewController?.GetActiveSimVessel(true)?.mainBody;

    /// <summary>
    /// "Up" at <paramref name="physicsPosition"/>: the direction from the body's
    /// centre to it, in physics vectors. Falls back when there's no body or
    /// physics space, or the direction can't be told.
    /// </summary>
    public static Vector3 UpAt(Vector3 physicsPosition, Vector3 fallback)
        => UpAt(Orbited(), physicsPosition, fallback);

    /// <summary>
    /// Same as the overload above, but for a given body instead of the orbited one.
    /// </summary>
    public static Vector3 UpAt(CelestialBodyComponent body, Vector3 physicsPosition, Vector3 fallback)
    {
        var space = GameManager.Instance?.Game?.UniverseView?.PhysicsSpace;

        if (body == null || space == null)
        {
            return fallback;
        }

        // The origin of the body's celestial frame is the body's centre, so the direction runs
        // from the centre out to the position.
        var frame = body.transform.celestialFrame;
        var anchor = new Position(frame, Vector3d.zero);
        // Subtracted and normalized in double precision, and only turned to a float vector once
        // it's a unit direction.
        var away = MathDP.Normalize(MathDP.Delta(space.PhysicsToPosition(physicsPosition), anchor));
        var up = (Vector3)space.VectorToPhysics(away);

        // A good result has a squared length near 1. Anything under 0.5 is too short or zero to
        // tell a direction, so the fallback is used.
        return up.sqrMagnitude > 0.5f ? up.normalized : fallback;
    }

    /// <summary>
    /// A body's centre, <c>radius</c> (its mean radius), and the depth
    /// of its atmosphere (<c>0</c> without one), in the physics space — none
    /// when there's no body or no physics space.
    /// </summary>
    public static bool Find(CelestialBodyComponent body,
                           out Vector3 centre, out double radius, out double atmosphere)
    {
        // The outs are set before any return, so a false result always leaves them zeroed.
        centre = Vector3.zero;
        radius = 0;
        atmosphere = 0;

        var space = GameManager.Instance?.Game?.UniverseView?.PhysicsSpace;

        if (body == null || space == null)
        {
            return false;
        }

        var frame = body.transform.celestialFrame;
        var anchor = new Position(frame, Vector3d.zero);
        centre = (Vector3)space.PositionToPhysics(anchor);
        radius = body.radius;
        // This is 0 without an atmosphere, so radius + atmosphere is the outer edge either way.
        atmosphere = body.hasAtmosphere ? body.atmosphereDepth : 0;

        return true;
    }

    /// <summary>
    /// How much clouds show around <paramref name="body"/> to <paramref name="camera"/>:
    /// the body's volumetric cloud layers, times how much of the surface draws
    /// at all — neither the renderer's layer nor the cloud pose has a strength
    /// to read, the surface-tile blend is the one that does. <c>0</c> for none, none
    /// enabled, none around, or a cloud set for another body.
    /// </summary>
    public static float CloudsShown(Camera camera, CelestialBodyComponent body)
    {
        // Clouds that are off globally, or have no enabled renderer on this camera, show nothing.
        if (camera == null
            || body == null
            || !VolumeCloudRenderer.IsEnabledClouds()
            || !camera.TryGetComponent(out VolumeCloudRenderer renderer)
            || !renderer.isActiveAndEnabled)
        {
            return 0;
        }

        var world = GameManager.Instance?.Game;

        // Only a cloud helper named for this body counts, so a cloud set for another body gives 0.
        if (!HasCloudLayer(body.bodyName)
            || world?.CelestialBodies == null
            || !world.CelestialBodies.TryGetCelestialBodyBehavior(body.bodyName, out var view))
        {
            return 0;
        }

        var surfaces = view != null && view.PqsController != null ? view.PqsController.PQSRenderer : null;

        // The surface transition is clamped to 0..1 and inverted. For example, a transition of
        // 0.25 shows clouds at 0.75. No surface renderer gives 0.
        return surfaces != null ? 1f - Mathf.Clamp01(surfaces.GetTransition(false)) : 0f;
    }

    private static bool HasCloudLayer(string bodyName)
    {
        var list = CloudRenderList.Instance();
        // A missing list counts as 0 entries, so the loop doesn't run and the result is false.
        var count = list?.GetCount() ?? 0;

        for (var i = 0; i < count; i++)
        {
            var helper = list.GetHelperByIndex(i);

            if (helper?.CelestialBodyName == bodyName)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The current scaled-space camera.
    /// </summary>
    public static Camera FarCamera()
        => GameManager.Instance?.Game?.GraphicsManager?.GetCurrentScaledUnityCamera();

    /// <summary>
    /// A body as drawn in the scaled space: its centre, <c>radius</c> (in Unity
    /// units, grown to its widest cloud layer), its radius in metres per Unity unit
    /// (<c>metres</c>, for its size on screen), its surface renderer
    /// (<c>surface</c>), and <c>sea</c> when the body has an ocean.
    /// False when it isn't drawn.
    /// </summary>
    public static bool FindDrawn(CelestialBodyComponent body,
                                 out Vector3 centre, out float radius, out float metres,
                                 out Renderer surface, out bool sea)
    {
        surface = null;
        sea = false;
        centre = Vector3.zero;
        radius = 0;
        metres = 0;

        if (body == null)
        {
            return false;
        }

        foreach (var view in ScaledPlanetaryBodyView.Active)
        {
            // A zero scaled radius is skipped because it is the divisor for metres below.
            if (view != null
                && view.Model == body
                && view.ScaledRadius > 0)
            {
                surface = view.Renderer;
                sea = body.hasOcean;
                centre = view.transform.position;
                radius = view.ScaledRadius; // Unity units
                // This is worked out before cloud layers grow the radius, so it stays the surface
                // ratio. For example, 600000 m over 6 units gives 100000 metres per unit.
                metres = (float)(body.radius / view.ScaledRadius);

                foreach (var (filter, renderer) in CloudLayersOf(view))
                {
                    if (filter == null || renderer == null || !renderer.enabled || filter.sharedMesh == null)
                    {
                        continue;
                    }

                    // Mesh bounds are local. Scaling by lossyScale gives world half-sizes, and the
                    // widest axis is the layer's radius.
                    var extents = Vector3.Scale(filter.sharedMesh.bounds.extents, filter.transform.lossyScale);
                    radius = Mathf.Max(radius,
                        Mathf.Max(extents.x, Mathf.Max(extents.y, extents.z)));
                }

                // The first matching view wins.
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Every body drawn right now, stars aside: each body's surface renderer, with
    /// <paramref name="orbited"/>'s entry flagged.
    /// </summary>
    /// <param name="into">
    /// Cleared & refilled, so the list's the caller's to keep between calls.
    /// </param>
    public static void FindDrawnBodies(CelestialBodyComponent orbited,
                                       System.Collections.Generic.List<(Renderer surface, bool orbited)> into)
    {
        into.Clear();

        foreach (var view in ScaledPlanetaryBodyView.Active)
        {
            if (view != null && view.Renderer != null && view.Model != null
                && !view.Model.IsStar)
            {
                into.Add((view.Renderer, view.Model == orbited));
            }
        }
    }

    /// <summary>
    /// A body's cloud layers: the meshes under its view whose shader's name holds
    /// <see cref="CloudShader"/>. Redone only when <paramref name="view"/> changes.
    /// </summary>
    private static readonly System.Collections.Generic.List<(MeshFilter filter, Renderer renderer)> _cloudLayers
        = new System.Collections.Generic.List<(MeshFilter, Renderer)>();

    /// <summary>
    /// The cache key. The list is shared and is rebuilt whenever a different view is asked for, so
    /// an earlier result is overwritten.
    /// </summary>
    private static ScaledPlanetaryBodyView _cloudLayersOf;

    private static System.Collections.Generic.List<(MeshFilter filter, Renderer renderer)> CloudLayersOf(ScaledPlanetaryBodyView view)
    {
        if (view == _cloudLayersOf)
        {
            return _cloudLayers;
        }

        _cloudLayersOf = view;
        _cloudLayers.Clear();

        // Inactive children are included, so a layer disabled now is still listed. FindDrawn skips
        // disabled renderers on each call.
        foreach (var filter in view.GetComponentsInChildren<MeshFilter>(true))
        {
            var renderer = filter.GetComponent<Renderer>();
            var material = renderer != null ? renderer.sharedMaterial : null;
            var shader = material != null ? material.shader : null;

            // A substring match, so any shader with this folder in its name counts.
            if (shader != null && shader.name.Contains(CloudShader))
            {
                _cloudLayers.Add((filter, renderer));
            }
        }

        return _cloudLayers;
    }

    private const string CloudShader = "/Clouds/";
}
