// Stand-in for the game's input (KSP.Input: GameInput action maps, InputManager with definitions and locks) and its message bus (KSP.Messages).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace KSP.Input
{
    /// <summary>The game's input actions, grouped in maps; all enabled from the start.</summary>
    public partial class GameInput
    {
        public GlobalActions Global { get; } = new();
        public FlightActions Flight { get; } = new();
        public EVAActions EVA { get; } = new();
        internal IEnumerable<InputActionMap> Maps => new[] { Global.Get(), Flight.Get(), EVA.Get() };

        public partial class GlobalActions
        {
            readonly InputActionMap _map = new("Global");
            public GlobalActions()
            {
                // In this stub the binding path is passed as the second argument of AddAction; in
                // the Unity Input System, the second parameter of AddAction is the action type,
                // and a binding is given through the named binding parameter.
                TakeScreenshot = _map.AddAction("TakeScreenshot", "<Keyboard>/f1");
                QuickSave = _map.AddAction("QuickSave", "<Keyboard>/f5");
                QuickLoad = _map.AddAction("QuickLoad", "<Keyboard>/f9");
                QuickLoadHold = _map.AddAction("QuickLoadHold", "<Keyboard>/f9");
                _map.Enable();
            }
            public InputAction TakeScreenshot { get; }
            public InputAction QuickSave { get; }
            public InputAction QuickLoad { get; }
            public InputAction QuickLoadHold { get; }
            public InputActionMap Get() => _map;
        }

        public partial class FlightActions
        {
            readonly InputActionMap _map = new("Flight");
            public FlightActions()
            {
                foreach (var (name, key) in new[] { ("Stage", "space"), ("ThrottleUp", "leftShift"), ("ThrottleDown", "leftCtrl"),
                             ("PitchDown", "w"), ("PitchUp", "s"), ("YawLeft", "a"), ("YawRight", "d"), ("RollLeft", "q"), ("RollRight", "e"),
                             ("ToggleSAS", "t"), ("ToggleRCS", "r"), ("ToggleLights", "u"),
                             ("SwitchVesselNext", "rightBracket"), ("SwitchVesselPrev", "leftBracket") })
                    _map.AddAction(name, "<Keyboard>/" + key);
                _map.Enable();
            }
            public InputActionMap Get() => _map;
        }

        public partial class EVAActions
        {
            readonly InputActionMap _map = new("EVA");
            public EVAActions()
            {
                foreach (var (name, key) in new[] { ("MoveForward", "w"), ("MoveBack", "s"), ("MoveLeft", "a"), ("MoveRight", "d"), ("Jump", "space"), ("ToggleJetpack", "r") })
                    _map.AddAction(name, "<Keyboard>/" + key);
                _map.Enable();
            }
            public InputActionMap Get() => _map;
        }
    }

    /// <summary>One action of a definition that can be switched off on its own; its input action runs only while both are on.</summary>
    public partial class ToggleableInputAction
    {
        readonly InputAction _action;
        readonly InputDefinition _owner;
        bool _enabled = true;
        internal ToggleableInputAction(InputAction action, InputDefinition owner) { _action = action; _owner = owner; }
        public bool Enabled { get => _enabled; set { _enabled = value; Sync(); } }
        internal void Sync() { if (_enabled && _owner.Enabled) _action.Enable(); else _action.Disable(); }
    }

    /// <summary>A set of the game's input actions (flight, EVA, global) that is switched on and off as a whole.</summary>
    public partial class InputDefinition
    {
        readonly Dictionary<string, ToggleableInputAction> _actions = new();
        bool _enabled = true;
        internal InputDefinition(InputActionMap map) { foreach (var a in map.actions) _actions[a.name] = new ToggleableInputAction(a, this); }
        public bool Enabled { get => _enabled; set { _enabled = value; foreach (var a in _actions.Values) a.Sync(); } }
        public bool TryGetAction(string name, out ToggleableInputAction action) => _actions.TryGetValue(name ?? "", out action);
    }

    public partial class InputLockDefinition
    {
        public List<InputLock> InputLocks { get; } = new();

        /// <summary>Sets a definition on or off, and (with an input id) one of its actions.</summary>
        public partial class InputLock
        {
            public string DefinitionID;
            public string InputID;
            public bool DefinitionEnabled;
            public bool InputEnabled;
        }
    }

    public partial class InputManager
    {
        internal InputManager(GameInput input)
        {
            InputDefinitions = new Dictionary<string, InputDefinition>
            {
                ["FlightInputDefinition"] = new(input.Flight.Get()),
                ["EVAInputDefinition"] = new(input.EVA.Get()),
                ["GlobalInputDefinition"] = new(input.Global.Get()),
            };
        }

        public Dictionary<string, InputDefinition> InputDefinitions { get; }

        /// <summary>Applies every lock of the definition in order.</summary>
        public void SetInputLock(InputLockDefinition definition, bool forceRefresh)
        {
            if (definition == null) return;
            foreach (var l in definition.InputLocks)
            {
                if (l?.DefinitionID == null || !InputDefinitions.TryGetValue(l.DefinitionID, out var set)) continue;
                set.Enabled = l.DefinitionEnabled;
                if (l.InputID != null && set.TryGetAction(l.InputID, out var action)) action.Enabled = l.InputEnabled;
            }
        }
    }
}

namespace KSP.Messages
{
    public partial class MessageCenterMessage { }

    public partial class GameStateChangedMessage : MessageCenterMessage
    {
        public KSP.Game.GameState PreviousState;
        public KSP.Game.GameState CurrentState;
    }

    public partial class EscapeMenuOpenedMessage : MessageCenterMessage { }

    /// <summary>The game's message bus: subscribers of a message type get each published message in subscription order.</summary>
    public partial class MessageCenter
    {
        readonly List<(Type Type, Action<MessageCenterMessage> Callback, bool Persistent)> _subscribers = new();

        public void Subscribe<T>(Action<MessageCenterMessage> callback) where T : MessageCenterMessage => _subscribers.Add((typeof(T), callback, false));
        public void PersistentSubscribe<T>(Action<MessageCenterMessage> callback) where T : MessageCenterMessage => _subscribers.Add((typeof(T), callback, true));
        public void Unsubscribe<T>(Action<MessageCenterMessage> callback) where T : MessageCenterMessage =>
            _subscribers.RemoveAll(s => s.Type == typeof(T) && s.Callback == callback);

        /// <summary>Drops the subscriptions that don't outlive a scene change.</summary>
        internal void DropSceneSubscriptions() => _subscribers.RemoveAll(s => !s.Persistent);

        public void Publish<T>(T message) where T : MessageCenterMessage
        {
            foreach (var (type, callback, _) in _subscribers.ToArray())
                if (type.IsInstanceOfType(message))
                {
                    try { callback(message); }
                    catch (Exception e) { Debug.LogException(e); }
                }
        }
    }
}
