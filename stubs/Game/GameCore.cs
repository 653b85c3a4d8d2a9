// Stand-in for the game's core (KSP.Game: GameManager, GameInstance, game state, view controller with time warp and pause, graphics, roster, update loop, kerbal models).
using System;
using System.Collections.Generic;
using KSP.Assets;
using KSP.Input;
using KSP.Messages;
using KSP.Sim.impl;
using UnityEngine;

namespace KSP.Game
{
    public enum GameState
    {
        Invalid, WarmUpLoading, MainMenu, KerbalSpaceCenter, VehicleAssemblyBuilder, Loading, TrackingStation,
        ResearchAndDevelopment, Launchpad, Runway, TrainingCenter, MissionControl, PhotoBooth, FlightView, Map3DView, PauseMenu,
        KSC = KerbalSpaceCenter,
    }

    /// <summary>The game object that runs the game: owns the instance and the asset provider, and ticks both.</summary>
    public partial class GameManager : MonoBehaviour
    {
        public static GameManager Instance { get; private set; }
        public GameInstance Game { get; set; }
        public AssetProvider Assets { get; } = new();

        void Awake() => Instance = this;
        void OnDestroy() { if (ReferenceEquals(Instance, this)) Instance = null; }
        void Update()
        {
            Assets.Tick();
            Game?.RunUpdates(Time.deltaTime);
        }
    }

    /// <summary>Something the game updates each frame (registered with <see cref="GameInstance.RegisterUpdate"/>).</summary>
    public partial interface IUpdate
    {
        void OnUpdate(float deltaTime);
    }

    public partial class GameInstance
    {
        readonly List<IUpdate> _updates = new();

        public MessageCenter Messages { get; } = new();
        public GameStateMachine GlobalGameState { get; }
        public UIManager UI { get; }
        public ViewController ViewController { get; } = new();
        public GraphicsManager GraphicsManager { get; } = new();
        public UniverseView UniverseView { get; } = new();
        public CelestialBodyProvider CelestialBodies { get; } = new();
        public SessionManager SessionManager { get; } = new();
        public OABProvider OAB { get; } = new();
        public GameInput Input { get; } = new();
        public InputManager InputManager { get; }
        public UniverseCameraManager CameraManager { get; set; }
        /// <summary>Names of the game's input actions performed so far (what the game reacted to).</summary>
        public List<string> ActionsPerformed { get; } = new();

        public GameInstance()
        {
            GlobalGameState = new GameStateMachine(Messages);
            UI = new UIManager(this);
            InputManager = new InputManager(Input);
            foreach (var map in Input.Maps)
                foreach (var action in map.actions)
                    action.performed += _ => ActionsPerformed.Add(action.name);
        }

        public void RegisterUpdate(IUpdate update) { if (update != null && !_updates.Contains(update)) _updates.Add(update); }
        public void UnregisterUpdate(IUpdate update) => _updates.Remove(update);
        internal bool IsRegistered(IUpdate update) => _updates.Contains(update);

        internal void RunUpdates(float deltaTime)
        {
            foreach (var update in _updates.ToArray())
                if (_updates.Contains(update)) update.OnUpdate(deltaTime);
        }
    }

    /// <summary>The game's state; a change is announced with a <see cref="GameStateChangedMessage"/>.</summary>
    public partial class GameStateMachine
    {
        readonly MessageCenter _messages;
        GameState _state = GameState.Invalid, _announced = GameState.Invalid;
        internal GameStateMachine(MessageCenter messages) => _messages = messages;

        public GameState GetState() => _state;

        /// <summary>Sets the state; announces it (once) when asked and it differs from the last one announced.</summary>
        internal void SetState(GameState state, bool announce)
        {
            _state = state;
            if (announce) Announce();
        }

        internal void Announce()
        {
            if (_state == _announced) return;
            var previous = _announced;
            _announced = _state;
            _messages.Publish(new GameStateChangedMessage { PreviousState = previous, CurrentState = _state });
        }
    }

    public partial class TimeWarp
    {
        public float CurrentRate { get; set; } = 1f;
    }

    /// <summary>The flight view: the active vessel, loaded vessels and kerbals, time warp and pause.</summary>
    public partial class ViewController
    {
        VesselComponent _active;
        public TimeWarp TimeWarp { get; } = new();
        public bool IsPaused { get; private set; }

        /// <summary>Pauses or resumes the simulation (time scale 0 or the warp rate).</summary>
        public void SetPause(bool paused)
        {
            IsPaused = paused;
            Time.timeScale = paused ? 0f : Mathf.Max(TimeWarp.CurrentRate, 0f);
        }

        public VesselComponent GetActiveSimVessel(bool requireValidInSim = true) =>
            _active == null || requireValidInSim && _active.SimulationObject is { IsDestroyedOrBeingDestroyed: true } ? null : _active;
        public void SetActiveSimVessel(VesselComponent vessel) => _active = vessel;
        public VesselBehavior GetBehaviorIfLoaded(VesselComponent vessel) => vessel?.Behavior != null ? vessel.Behavior : null;
        public KerbalBehavior GetBehaviorIfLoaded(KerbalComponent kerbal) => kerbal?.Behavior != null ? kerbal.Behavior : null;
    }

    /// <summary>The cameras the game renders with.</summary>
    public partial class GraphicsManager
    {
        public Camera FlightCamera, ScaledCamera;
        public Camera GetCurrentUnityCamera() => FlightCamera != null ? FlightCamera : null;
        public Camera GetCurrentScaledUnityCamera() => ScaledCamera != null ? ScaledCamera : null;
    }

    public partial class UniverseView
    {
        public PhysicsSpace Space;
        public KSP.Sim.IPhysicsSpaceProvider PhysicsSpace => Space != null ? Space : null;
    }

    public partial class CelestialBodyProvider
    {
        public readonly Dictionary<string, CelestialBodyBehavior> Loaded = new();
        public bool TryGetCelestialBodyBehavior(string name, out CelestialBodyBehavior behavior) =>
            Loaded.TryGetValue(name ?? "", out behavior);
    }

    public partial class SessionManager
    {
        public KerbalRosterManager KerbalRosterManager = new();
    }

    public partial class KerbalRosterManager
    {
        readonly List<KerbalInfo> _kerbals = new();
        public List<KerbalInfo> GetAllKerbals() => new(_kerbals);
        public void AddKerbal(KerbalInfo info) => _kerbals.Add(info);
    }

    public partial class KerbalAttributes
    {
        public string FirstName, Surname;
        /// <summary>Appearance attributes by name (e.g. EYEHEIGHT, EYESYMMETRY).</summary>
        public readonly Dictionary<string, object> Values = new();
        public string GetFullName() => string.IsNullOrEmpty(Surname) ? FirstName : FirstName + " " + Surname;
    }

    public partial class KerbalInfo
    {
        public KerbalAttributes Attributes = new();
        public KerbalInfo(string firstName, string surname, int eyeHeight, float eyeSymmetry)
        {
            Attributes.FirstName = firstName;
            Attributes.Surname = surname;
            Attributes.Values["EYEHEIGHT"] = eyeHeight;
            Attributes.Values["EYESYMMETRY"] = eyeSymmetry;
        }
        public override string ToString() => Attributes.GetFullName();
    }

    /// <summary>The vehicle assembly building, when one is open (never in flight).</summary>
    public partial class OABProvider
    {
        public KSP.OAB.ObjectAssemblyBuilder Current;
    }

    public partial class KerbalMonoBehaviour : MonoBehaviour
    {
        public GameInstance Game => GameManager.Instance?.Game;
    }

    /// <summary>
    /// A kerbal's 3D model. The game updates it until the character is built (two updates after it is
    /// enabled); building fills <see cref="Attributes"/> from the kerbal's info and shows the helmet on EVA.
    /// </summary>
    public partial class Kerbal3DModel : KerbalMonoBehaviour, IUpdate
    {
        const string HelmetName = "helm_spacesuit_01(Clone)";
        int _updates;

        public bool CharacterExists;
        public KerbalInfo ThisKerbalInfo { get; set; }
        public bool IsEVAKerbal { get; set; }
        public bool IsInExternalSeat { get; set; }
        public string AttributesRulesSetName { get; set; }
        public Dictionary<string, object> Attributes;
        /// <summary>The part the kerbal sits in or is (EVA); null for kerbals not aboard anything.</summary>
        public PartBehavior partOwner;
        public bool HelmetVisible { get; private set; }

        void OnEnable() => Game?.RegisterUpdate(this);
        void OnDisable() => Game?.UnregisterUpdate(this);

        public void OnUpdate(float deltaTime)
        {
            if (!CharacterExists && ++_updates >= 2) BuildCharacter();
        }

        internal void BuildCharacter()
        {
            Attributes = ThisKerbalInfo != null ? new Dictionary<string, object>(ThisKerbalInfo.Attributes.Values) : new Dictionary<string, object>();
            CharacterExists = true;
            SetHelmetVisible(IsEVAKerbal || IsInExternalSeat);
        }

        public void SetHelmetVisible(bool visible)
        {
            HelmetVisible = visible;
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (t.name == HelmetName) t.gameObject.SetActive(visible);
        }
    }
}
