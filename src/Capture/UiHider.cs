using System;
using KSP.Game;
using KSP.UI;

namespace MunShot.Capture
{
    // Gets the game's UI out of the way while photo mode is open.
    public sealed class UiHider
    {
        readonly Action<string> _logInfo;
        readonly Action<string> _logWarning;

        UIViewController _viewController;
        UIView _restoreView;
        bool _viewChangedByOthers;

        public bool IsEngaged { get; private set; }

        public UiHider(Action<string> logInfo, Action<string> logWarning)
        {
            _logInfo = logInfo ?? throw new ArgumentNullException(nameof(logInfo));
            _logWarning = logWarning ?? throw new ArgumentNullException(nameof(logWarning));
        }

        // Pushes the game's photo mode view.
        public void Engage()
        {
            if (IsEngaged) return;

            UIViewController viewController = GameManager.Instance?.Game?.UI?.ViewController;
            if (viewController == null)
            {
                _logWarning("Photo mode: can't hide the UI, the game's UI view controller isn't available.");
                return;
            }

            _viewController = viewController;
            _restoreView = viewController.CurrentView;
            _viewChangedByOthers = false;
            IsEngaged = true;

            // If the photo mode view is already up there is nothing to push.
            if (_restoreView != UIStateViews.PhotoModeView)
            {
                viewController.PushView(UIStateViews.PhotoModeView);
            }

            // Watched so that a view put up by something else can be hidden
            // again.
            viewController.CurrentViewChanged += OnViewChanged;
            _logInfo("Photo mode: UI hidden.");
        }

        // Called once a frame. Switches the hide back on if anything has put
        // another view in photo mode's place since, so the UI stays out of the
        // capture.
        public void Tick()
        {
            if (!IsEngaged || !_viewChangedByOthers) return;

            // Cleared before the checks, so one change leads to at most one push.
            _viewChangedByOthers = false;
            if (_viewController == null || IsHidden(_viewController.CurrentView)) return;

            // The view that took over becomes the one Release puts back.
            _restoreView = _viewController.CurrentView;
            _viewController.PushView(UIStateViews.PhotoModeView);
            _logWarning("Photo mode: the UI was switched back while photo mode is open; hid it again.");
        }

        // Puts back the view that was up before the hide, if the UI is still
        // hidden.
        public void Release()
        {
            if (!IsEngaged) return;
            IsEngaged = false;

            if (_viewController == null) return;
            _viewController.CurrentViewChanged -= OnViewChanged;

            // The earlier view comes back only while the UI is still hidden. If another view has
            // already replaced the hide, it is left as it is.
            if (_restoreView != null && !IsHidden(_restoreView) && IsHidden(_viewController.CurrentView))
            {
                _viewController.PushView(_restoreView);
                _logInfo("Photo mode: UI shown again.");
            }

            _viewController = null;
            _restoreView = null;
        }

        void OnViewChanged(UIView view)
        {
            // Switches to either hidden view don't count, including this class's own pushes. The
            // re-hide waits for Tick instead of pushing from inside the event.
            if (!IsHidden(view)) _viewChangedByOthers = true;
        }

        static bool IsHidden(UIView view)
        {
            return view == UIStateViews.PhotoModeView || view == UIStateViews.UIHiddenView;
        }
    }
}
