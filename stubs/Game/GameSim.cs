// Stand-in for the game's simulation objects (KSP.Sim.impl vessels, kerbals, parts, celestial bodies and their views): plain data linked to scene objects.
using System.Collections.Generic;
using KSP.Game;
using UnityEngine;

namespace KSP.Sim.impl
{
    public partial class VesselComponent
    {
        public string Name;
        public bool IsKerbalEVA;
        public CelestialBodyComponent mainBody;
        public SimulationObjectModel SimulationObject;
        /// <summary>The vessel in the scene while it is loaded; null when it is far away.</summary>
        internal VesselBehavior Behavior;
        /// <summary>Where an unloaded vessel is.</summary>
        internal Position StoredCenterOfMass;

        public string RevealDisplayName() => Name;

        /// <summary>The centre of mass: the middle of the loaded vessel's colliders, else its stored position.</summary>
        public Position CenterOfMass
        {
            get
            {
                var space = GameManager.Instance?.Game?.UniverseView?.PhysicsSpace;
                if (Behavior == null || space == null) return StoredCenterOfMass;
                var colliders = Behavior.GetComponentsInChildren<Collider>();
                var centre = Behavior.transform.position;
                if (colliders.Length > 0)
                {
                    var b = colliders[0].bounds;
                    foreach (var c in colliders) b.Encapsulate(c.bounds);
                    centre = b.center;
                }
                return space.PhysicsToPosition(centre);
            }
        }
    }

    public partial class SimulationObjectModel
    {
        public KerbalComponent Kerbal;
        public bool IsDestroyedOrBeingDestroyed;
    }

    public partial class KerbalComponent
    {
        public KerbalInfo Info;
        internal KerbalBehavior Behavior;
    }

    /// <summary>A loaded vessel in the scene; its parent is the physics space.</summary>
    public partial class VesselBehavior : MonoBehaviour
    {
        public VesselComponent Model;
    }

    /// <summary>A loaded kerbal (on EVA) in the scene.</summary>
    public partial class KerbalBehavior : MonoBehaviour
    {
        public KSP.Animation.AnimationManager_EVA EVAAnimationManager;
    }

    /// <summary>A part of a loaded vessel.</summary>
    public partial class PartBehavior : MonoBehaviour
    {
        public string PartName;
    }

    /// <summary>The body's frame holder: the celestial frame's origin is the body's centre.</summary>
    public partial class TransformModel
    {
        public ICoordinateSystem celestialFrame;
    }

    public partial class CelestialBodyComponent
    {
        public string bodyName;
        public double radius;
        public bool hasAtmosphere;
        public double atmosphereDepth;
        public bool hasOcean;
        public bool IsStar;
        public TransformModel transform = new();
    }

    /// <summary>The body's surface renderer; the transition is how far the scaled body has given way to the surface tiles (0..1).</summary>
    public partial class PQSRenderer
    {
        public float Transition;
        public float GetTransition(bool smoothed) => Transition;
    }

    public partial class PQS
    {
        public PQSRenderer PQSRenderer = new();
    }

    /// <summary>A body as loaded in the scene.</summary>
    public partial class CelestialBodyBehavior
    {
        public CelestialBodyComponent Model;
        public PQS PqsController = new();
    }

    /// <summary>A body drawn in the scaled space; listed in <see cref="Active"/> while enabled.</summary>
    public partial class ScaledPlanetaryBodyView : MonoBehaviour
    {
        static readonly List<ScaledPlanetaryBodyView> s_active = new();
        public static IEnumerable<ScaledPlanetaryBodyView> Active => s_active.ToArray();
        public CelestialBodyComponent Model;
        public float ScaledRadius;
        public Renderer Renderer;
        void OnEnable() { if (!s_active.Contains(this)) s_active.Add(this); }
        void OnDisable() => s_active.Remove(this);
        void OnDestroy() => s_active.Remove(this);
    }
}
