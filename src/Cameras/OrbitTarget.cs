using System;
using KSP.Game;
using KSP.Sim;
using KSP.Sim.impl;
using UnityEngine;

namespace MunShot.Cameras
{
    // What the photo camera can orbit around: a name to show, and where its centre is right now.
    // A null centre means the thing is gone.
    public sealed class OrbitTarget
    {
        private readonly Func<string> _name;
        private readonly Func<Vector3?> _centre;

        // A label ready for the dialogue's target row, re-read on every call.
        public string Name
        {
            get
            {
                string name = _name();

                // A null or empty name shows as "<unnamed>" rather than a blank row.
                return !string.IsNullOrEmpty(name) ? name : "<unnamed>";
            }
        }

        /// <summary>
        /// The name is fixed once here. The centre is still asked for on every call.
        /// </summary>
        public OrbitTarget(string name, Func<Vector3?> centre)
            : this(() => name, centre)
        {
        }

        public OrbitTarget(Func<string> name, Func<Vector3?> centre)
        {
            _name = name ?? throw new ArgumentNullException(nameof(name));
            _centre = centre ?? throw new ArgumentNullException(nameof(centre));
        }

        public bool TryGetCentre(out Vector3 centre)
        {
            Vector3? value = _centre();
            // When the target is gone, the centre is zero. Callers must check the return value
            // rather than the point.
            centre = value ?? Vector3.zero;
            return value != null;
        }

        public override string ToString() => Name;
    }

    // Targets backed by the game, for callers that don't want to spell out the factories.
    public static class OrbitTargets
    {
        // A vessel: wherever its centre of mass is right now, in physics space.
        public static OrbitTarget Vessel(VesselComponent vessel)
        {
            // A null vessel gives a null target. SetTarget treats that as "no target" and, while
            // orbiting, drops to free flight.
            if (vessel == null)
            {
                return null;
            }

            // Read once here so a vessel that is destroyed before the first Name call still has a
            // label.
            string lastName = vessel.RevealDisplayName();
            return new OrbitTarget(
                () =>
                {
                    // Re-read while the vessel is still alive; once it is gone, the last name stays.
                    if (vessel.SimulationObject != null && !vessel.SimulationObject.IsDestroyedOrBeingDestroyed)
                    {
                        lastName = vessel.RevealDisplayName();
                    }

                    return Localization.Format("MunShot/UI/ActiveVessel", lastName);
                },
                () =>
                {
                    // The physics space is looked up on every call, not captured, and a missing
                    // one counts as "gone".
                    IPhysicsSpaceProvider physicsSpace = GameManager.Instance?.Game?.UniverseView?.PhysicsSpace;
                    if (physicsSpace == null || vessel.SimulationObject == null || vessel.SimulationObject.IsDestroyedOrBeingDestroyed)
                    {
                        return null;
                    }

                    // The game's position is narrowed to a float Vector3 in physics space.
                    return (Vector3)physicsSpace.PositionToPhysics(vessel.CenterOfMass);
                });
        }
    }
}
