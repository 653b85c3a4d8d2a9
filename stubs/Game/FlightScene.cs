// Stand-in for the game's flight scene: a planet with ground, the active vessel, its EVA kerbal beside it, crew far away, the cameras and the game state (Stubs.FlightScene, shared by the host and the tests).
using KSP.Game;
using KSP.Sim;
using KSP.Sim.impl;
using KSP.VolumeCloud;
using UnityEngine;

namespace Stubs
{
    public static partial class FlightScene
    {
        /// <summary>The layer of the planet's surface collider.</summary>
        public const int GroundLayer = 15;
        /// <summary>Metres per unit of the scaled space.</summary>
        public const double ScaledSpaceFactor = 100000d;

        static ScaledPlanetaryBodyView s_kerbinView;

        public static GameInstance Game { get; private set; }
        public static CelestialBodyComponent Kerbin { get; private set; }
        public static PhysicsSpace PhysicsSpace { get; private set; }
        public static GameObject Ground { get; private set; }
        /// <summary>The active vessel (standing at the physics-space origin), its EVA kerbal's vessel and model, and the far vessel.</summary>
        public static VesselComponent Vessel { get; private set; }
        public static VesselComponent EvaVessel { get; private set; }
        public static Kerbal3DModel EvaKerbal { get; private set; }
        public static VesselComponent FarVessel { get; private set; }
        public static Camera Camera { get; private set; }
        public static Camera ScaledCamera { get; private set; }

        /// <summary>Resets the engine and builds the scene; the game is in FlightView and every step is installed.</summary>
        public static void Build()
        {
            Engine.Reset();
            var manager = new GameObject("GameManager").AddComponent<GameManager>();
            Game = manager.Game = new GameInstance();

            Kerbin = new CelestialBodyComponent { bodyName = "Kerbin", radius = 600000, hasAtmosphere = true, atmosphereDepth = 70000, hasOcean = true };
            Kerbin.transform.celestialFrame = new CoordinateFrame(new Vector3d(0, -Kerbin.radius, 0), QuaternionD.identity);
            Game.CelestialBodies.Loaded["Kerbin"] = new CelestialBodyBehavior { Model = Kerbin };

            PhysicsSpace = new GameObject("PhysicsSpace").AddComponent<PhysicsSpace>();
            Game.UniverseView.Space = PhysicsSpace;
            Ground = new GameObject("Kerbin surface") { layer = GroundLayer };
            var ground = Ground.AddComponent<BoxCollider>();
            ground.center = new Vector3(0, -5, 0);
            ground.size = new Vector3(20000, 10, 20000);

            // The active vessel: a lander can standing at the origin.
            Vessel = new VesselComponent { Name = "Kerbal X", mainBody = Kerbin, SimulationObject = new SimulationObjectModel() };
            var ship = LoadedVessel(Vessel, Vector3.zero, Quaternion.identity);
            var pod = new GameObject("mk1_pod");
            pod.transform.SetParent(ship.transform, false);
            pod.AddComponent<PartBehavior>().PartName = "mk1_pod";
            var hull = pod.AddComponent<BoxCollider>();
            hull.center = new Vector3(0, 1.5f, 0);
            hull.size = new Vector3(2, 3, 2);
            pod.AddComponent<MeshFilter>().sharedMesh = GamePrefabs.Box("mk1_pod", hull.center, hull.size);
            pod.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("KSP2/Parts/Paintable")) { name = "mk1_pod" };

            // Valentina on EVA, 3 m to its right, facing the camera side.
            var valentina = new KerbalInfo("Valentina", "Kerman", 42, 0.15f);
            EvaVessel = new VesselComponent
            {
                Name = "Valentina Kerman", IsKerbalEVA = true, mainBody = Kerbin,
                SimulationObject = new SimulationObjectModel { Kerbal = new KerbalComponent { Info = valentina } },
            };
            var eva = LoadedVessel(EvaVessel, new Vector3(3, 0, 0), Quaternion.Euler(0, 200, 0));
            var part = eva.gameObject.AddComponent<PartBehavior>();
            part.PartName = "kerbalEVA";
            var model = GamePrefabs.EvaKerbal();
            model.transform.SetParent(eva.transform, false);
            EvaKerbal = model.GetComponent<Kerbal3DModel>();
            EvaKerbal.ThisKerbalInfo = valentina;
            EvaKerbal.partOwner = part;
            EvaKerbal.AttributesRulesSetName = "KERBALATTRIBUTES_EVA";
            EvaKerbal.BuildCharacter();
            var kerbal = eva.gameObject.AddComponent<KerbalBehavior>();
            kerbal.EVAAnimationManager = model.GetComponent<KSP.Animation.AnimationManager_EVA>();
            EvaVessel.SimulationObject.Kerbal.Behavior = kerbal;

            // A station far away (not loaded) with three crew; everybody is on the roster.
            FarVessel = new VesselComponent { Name = "Mun Station", mainBody = Kerbin, SimulationObject = new SimulationObjectModel() };
            FarVessel.StoredCenterOfMass = new Position(Kerbin.transform.celestialFrame, new Vector3d(0, Kerbin.radius + 250000, 0));
            var roster = Game.SessionManager.KerbalRosterManager;
            roster.AddKerbal(new KerbalInfo("Jebediah", "Kerman", 50, 0.0f));
            roster.AddKerbal(new KerbalInfo("Bill", "Kerman", 35, -0.2f));
            roster.AddKerbal(valentina);
            roster.AddKerbal(new KerbalInfo("Bob", "Kerman", 60, 0.3f));
            Game.ViewController.SetActiveSimVessel(Vessel);

            BuildScaledSpace();
            BuildCameras();
            Game.UI.EscapeMenu.Build();
            Game.GlobalGameState.SetState(GameState.FlightView, true);

            UIManager.Install();
            Rendering.Install();
            Panels.Install();
            InstallVesselSwitch();
        }

        static VesselBehavior LoadedVessel(VesselComponent vessel, Vector3 position, Quaternion rotation)
        {
            var go = new GameObject(vessel.Name);
            go.transform.SetParent(PhysicsSpace.transform, false);
            go.transform.SetPositionAndRotation(position, rotation);
            var behavior = go.AddComponent<VesselBehavior>();
            behavior.Model = vessel;
            vessel.Behavior = behavior;
            return behavior;
        }

        static void BuildScaledSpace()
        {
            ScaledPlanetaryBodyView Body(CelestialBodyComponent body, Vector3 at)
            {
                var radius = (float)(body.radius / ScaledSpaceFactor);
                var go = new GameObject(body.bodyName + " (scaled)") { layer = 9 };
                go.transform.position = at;
                go.AddComponent<MeshFilter>().sharedMesh = GamePrefabs.Box(body.bodyName, Vector3.zero, Vector3.one * 2f * radius);
                var renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = new Material(Shader.Find("KSP2/Environment/ScaledPlanet")) { name = body.bodyName };
                var view = go.AddComponent<ScaledPlanetaryBodyView>();
                view.Model = body;
                view.ScaledRadius = radius;
                view.Renderer = renderer;
                return view;
            }
            s_kerbinView = Body(Kerbin, Vector3.zero);
            var clouds = new GameObject("Kerbin clouds") { layer = 9 };
            clouds.transform.SetParent(s_kerbinView.transform, false);
            clouds.AddComponent<MeshFilter>().sharedMesh = GamePrefabs.Box("Kerbin clouds", Vector3.zero, Vector3.one * 12.12f);
            clouds.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("KSP2/Environment/Clouds/ScaledClouds")) { name = "Kerbin clouds" };
            new GameObject("Kerbin cloud layer").AddComponent<CloudRenderHelper>().CelestialBodyName = "Kerbin";
            Body(new CelestialBodyComponent { bodyName = "Mun", radius = 200000 }, new Vector3(0, 0, 120));
            Body(new CelestialBodyComponent { bodyName = "Kerbol", radius = 261600000, IsStar = true }, new Vector3(136000, 0, 0));
        }

        static void BuildCameras()
        {
            var scaled = new GameObject("ScaledCamera");
            ScaledCamera = scaled.AddComponent<Camera>();
            ScaledCamera.depth = -1;
            ScaledCamera.cullingMask = 1 << 9;
            ScaledCamera.nearClipPlane = 0.001f;
            ScaledCamera.farClipPlane = 3000000f;
            var flight = new GameObject("FlightCamera") { tag = "MainCamera" };
            Camera = flight.AddComponent<Camera>();
            Camera.farClipPlane = 100000f;
            Camera.cullingMask = ~(1 << 9);
            flight.AddComponent<VolumeCloudRenderer>();
            Game.GraphicsManager.FlightCamera = Camera;
            Game.GraphicsManager.ScaledCamera = ScaledCamera;

            var cameras = new GameObject("UniverseCameraManager").AddComponent<UniverseCameraManager>();
            Game.CameraManager = cameras;
            // The game's flight camera looks at the vessel from behind and above its left side.
            var eye = new Vector3(-6, 3, -10);
            var look = Quaternion.LookRotation(new Vector3(0, 1.5f, 0) - eye, Vector3.up);
            cameras.FlightShot.CameraPosition = PhysicsSpace.PhysicsToPosition(eye);
            cameras.FlightShot.CameraRotation = PhysicsSpace.PhysicsToRotation(look);
            cameras.FlightShot.FieldOfView = 60d;
            cameras.RefreshCameraShot(CameraID.Flight);
        }

        /// <summary>Keeps the scaled camera where the flight camera is, seen from the scaled planet.</summary>
        internal static void PlaceScaledCamera(Camera scaled, Vector3 physicsPosition)
        {
            if (s_kerbinView == null || Kerbin == null || PhysicsSpace == null) return;
            var fromCentre = PhysicsSpace.PhysicsToPosition(physicsPosition).Universe - Kerbin.transform.celestialFrame.Origin;
            scaled.transform.position = s_kerbinView.transform.position + (Vector3)(fromCentre / ScaledSpaceFactor);
        }

        /// <summary>The game changes state (announced with GameStateChangedMessage); leaving flight drops scene subscriptions.</summary>
        public static void SetState(GameState state)
        {
            Game.GlobalGameState.SetState(state, true);
            if (state != GameState.FlightView && state != GameState.PauseMenu) Game.Messages.DropSceneSubscriptions();
        }

        /// <summary>The player clicks the pause menu's entry of that object name or text; false if the menu shows none.</summary>
        public static bool ClickPauseMenu(string nameOrText) => Game != null && Game.UI.EscapeMenu.Press(nameOrText);

        /// <summary>
        /// The player presses Escape. In flight the pause menu opens: the game pauses and enters PauseMenu, publishes
        /// EscapeMenuOpenedMessage, and announces the state only if the menu is still open after that. With the menu open,
        /// Escape resumes the game (back to the state before).
        /// </summary>
        public static void PressEscape()
        {
            var menu = Game.UI.EscapeMenu;
            if (menu.IsOpen)
            {
                menu.ResumeGame();
                return;
            }
            if (Game.GlobalGameState.GetState() != GameState.FlightView) return;
            menu.Open();
            if (menu.IsOpen) Game.GlobalGameState.Announce();
        }
    }
}
