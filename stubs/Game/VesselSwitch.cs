// Stand-in for the game's vessel switching in flight: the flight keys ] and [ make the next or previous loaded
// vessel the active one.
using System;
using System.Linq;
using KSP.Sim.impl;
using UnityEngine.InputSystem;

namespace Stubs
{
    public static partial class FlightScene
    {
        static void InstallVesselSwitch()
        {
            foreach (InputAction action in Game.Input.Flight.Get().actions)
                if (action.name == "SwitchVesselNext" || action.name == "SwitchVesselPrev")
                    action.performed += context => SwitchVessel(context.action.name == "SwitchVesselNext" ? 1 : -1);
        }

        static void SwitchVessel(int step)
        {
            VesselComponent[] loaded = { Vessel, EvaVessel };
            int at = Array.IndexOf(loaded, Game.ViewController.GetActiveSimVessel(true));
            Game.ViewController.SetActiveSimVessel(loaded[(at + step + loaded.Length) % loaded.Length]);
        }
    }
}
