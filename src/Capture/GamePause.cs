using System;
using KSP.Game;

namespace MunShot.Capture
{
    // Holds the game's simulation still while photo mode is open, through the game's own pause,
    // so vessels, kerbals and time stand where they were when the player opened it.
    public sealed class GamePause
    {
        readonly Action<string> _logInfo;
        readonly Action<string> _logWarning;

        // The view controller that was paused, and whether it was paused already before Engage.
        ViewController _viewController;
        bool _wasPaused;

        public bool IsEngaged { get; private set; }

        public GamePause(Action<string> logInfo, Action<string> logWarning)
        {
            _logInfo = logInfo ?? throw new ArgumentNullException(nameof(logInfo));
            _logWarning = logWarning ?? throw new ArgumentNullException(nameof(logWarning));
        }

        // Pauses the game, remembering whether it was paused already.
        public void Engage()
        {
            if (IsEngaged) return;

            ViewController viewController = GameManager.Instance?.Game?.ViewController;
            if (viewController == null)
            {
                _logWarning("Photo mode: can't pause the game, its view controller isn't available; the game keeps running.");
                return;
            }

            _viewController = viewController;
            _wasPaused = viewController.IsPaused;
            IsEngaged = true;
            if (!_wasPaused) viewController.SetPause(true);
            _logInfo(_wasPaused ? "Photo mode: the game was paused already." : "Photo mode: game paused.");
        }

        // Called once a frame. Pauses again when something has resumed the game in the meantime
        // (the pause menu's Resume after Esc only closed the pose controls, for one).
        public void Tick()
        {
            if (!IsEngaged || _viewController == null || _viewController.IsPaused) return;

            _viewController.SetPause(true);
            _logInfo("Photo mode: the game was resumed while photo mode is open; paused it again.");
        }

        // Puts back the pause state Engage found, unless the pause menu has opened since: the game then
        // stays paused as the menu left it, and the menu's Resume resumes it. Nothing happens when not engaged.
        public void Release()
        {
            if (!IsEngaged) return;
            IsEngaged = false;

            if (_viewController != null && _viewController.IsPaused != _wasPaused
                && GameManager.Instance?.Game?.GlobalGameState?.GetState() != GameState.PauseMenu)
            {
                _viewController.SetPause(_wasPaused);
                _logInfo("Photo mode: game resumed.");
            }
            _viewController = null;
        }
    }
}
