/*
 * Engage builds two lock definitions side by side: one that switches off every action it finds,
 * and one that records each action's state before the lock. It applies the first through the
 * game's input manager and keeps the second until Release hands it back. Both methods return early
 * when already in the requested state, so a repeated call does nothing. If the flight definition
 * can't be found, Engage logs a warning and leaves IsEngaged false, so a later Release also does
 * nothing.
 */
using System;
using KSP.Game;
using KSP.Input;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MunShot.Capture
{
    // Keeps control input away from the flight code while photo mode is open.
    //
    // Each action of the flight input definition is switched off on its own.
    // The EVA definition is switched off as a whole. Quicksave and quickload
    // live in the global definition, so those actions are switched off there.
    // Everything is put back to the state it had when the lock was engaged
    // once photo mode closes.
    public sealed class PhotoModeInputLock
    {
        static readonly string FlightSet = "FlightInputDefinition";
        static readonly string EvaSet = "EVAInputDefinition";
        static readonly string GlobalSet = "GlobalInputDefinition";

        readonly Action<string> _logInfo;
        readonly Action<string> _logWarning;

        /// <summary>
        /// Filled during Engage by LockAction and the EVA step. Release applies it once and then
        /// clears it.
        /// </summary>
        InputLockDefinition _restore;

        public bool IsEngaged { get; private set; }

        public PhotoModeInputLock(Action<string> logInfo, Action<string> logWarning)
        {
            _logInfo = logInfo ?? throw new ArgumentNullException(nameof(logInfo));
            _logWarning = logWarning ?? throw new ArgumentNullException(nameof(logWarning));
        }

        public void Engage()
        {
            if (IsEngaged) return;

            GameInstance game = GameManager.Instance?.Game;
            InputManager manager = game?.InputManager;

            // Only the flight definition is required. A missing EVA or global definition just
            // skips its locks.
            if (manager?.InputDefinitions == null
                || game.Input == null
                || !manager.InputDefinitions.TryGetValue(FlightSet, out InputDefinition flight))
            {
                _logWarning("Photo mode: can't lock flight controls, the game's flight input isn't available.");
                return;
            }

            manager.InputDefinitions.TryGetValue(EvaSet, out InputDefinition eva);
            manager.InputDefinitions.TryGetValue(GlobalSet, out InputDefinition global);

            var locking = new InputLockDefinition();
            // This has to exist before the first LockAction call, because LockAction adds the
            // saved states to it.
            _restore = new InputLockDefinition();

            int flightHeld = 0;
            // Actions come from the game's Flight action map. Only those the flight definition
            // also knows by name are locked, and flightHeld counts them.
            foreach (InputAction action in game.Input.Flight.Get().actions)
            {
                if (LockAction(locking, flight, FlightSet, action)) flightHeld++;
            }

            if (eva != null)
            {
                locking.InputLocks.Add(SetLock(EvaSet, false));
                // EVA's current enabled state is saved, so Release puts it back as it was rather
                // than switching it on.
                _restore.InputLocks.Add(SetLock(EvaSet, eva.Enabled));
            }

            string quicksave;
            if (global == null)
            {
                quicksave = "quicksave and quickload NOT locked";
                _logWarning("Photo mode: can't lock quicksave and quickload, the game's global input isn't available.");
            }
            else
            {
                var globalActions = new InputAction[] {
                    game.Input.Global.QuickSave,
                    game.Input.Global.QuickLoad,
                    game.Input.Global.QuickLoadHold
                };

                int globalHeld = 0;
                foreach (InputAction action in globalActions)
                {
                    if (LockAction(locking, global, GlobalSet, action)) globalHeld++;
                }
                // The count can be below three when an action is null or missing from the global
                // definition.
                quicksave = $"{globalHeld} quicksave/quickload actions off";
            }

            manager.SetInputLock(locking, false);

            IsEngaged = true;
            _logInfo($"Photo mode: controls locked ({flightHeld} flight actions off, EVA off, {quicksave}).");
        }

        public void Release()
        {
            if (!IsEngaged) return;
            IsEngaged = false;

            InputLockDefinition restore = _restore;
            _restore = null;

            // If the game or its input manager is gone by now, the saved states are dropped
            // without being applied.
            GameManager.Instance?.Game?.InputManager?.SetInputLock(restore, false);
            _logInfo("Photo mode: controls back as they were.");
        }

        // An action that exists in the definition is switched off, and its
        // current state is kept so it can be written back afterwards.
        bool LockAction(InputLockDefinition locking, InputDefinition set, string setName, InputAction action)
        {
            // Skipped actions go into neither list, so every lock entry has a matching restore
            // entry.
            if (action == null || !set.TryGetAction(action.name, out ToggleableInputAction state))
                return false;

            // DefinitionEnabled carries the definition's current state, so locking one action
            // leaves its whole definition on or off as it was.
            locking.InputLocks.Add(ActionLock(setName, action.name, set.Enabled, false));
            _restore.InputLocks.Add(ActionLock(setName, action.name, set.Enabled, state.Enabled));
            return true;
        }

        static InputLockDefinition.InputLock ActionLock(string set, string action, bool setEnabled, bool actionEnabled)
        {
            return new InputLockDefinition.InputLock
            {
                DefinitionID = set,
                InputID = action,
                DefinitionEnabled = setEnabled,
                InputEnabled = actionEnabled
            };
        }

        /// <summary>
        /// Sets the definition flag and the input flag to the same value, which is how the EVA
        /// definition is switched off and later put back as a whole.
        /// </summary>
        static InputLockDefinition.InputLock SetLock(string set, bool enabled)
        {
            return new InputLockDefinition.InputLock
            {
                DefinitionID = set,
                DefinitionEnabled = enabled,
                InputEnabled = enabled
            };
        }
    }
}
