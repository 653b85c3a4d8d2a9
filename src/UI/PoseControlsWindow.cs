/*
 * A pose editor window for photo mode, built from a UXML asset through UitkForKsp2 and kept hidden
 * until Refresh decides to show it. Bind runs once the panel root exists; it wires the buttons and
 * puts a KerbalFigure where the placeholder was. Clicking a joint on the figure calls ShowJoint,
 * which rebuilds one slider row per control of that joint. Every drag or typed number goes to
 * PhotoMode.SetPoseControl, and each photo mode event runs Refresh. Refresh then sets visibility
 * and copies the selected entry's stored edits back into the existing sliders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using KSP.UI.Binding;
using MunShot.Posing;
using UitkForKsp2.API;
using UitkForKsp2.Controls;
using UnityEngine;
using UnityEngine.UIElements;

namespace MunShot.UI
{
    internal sealed class PoseControlsWindow : IDisposable
    {
        private const string WindowId = "MunShot_PoseControls";

        private readonly PhotoMode _photoMode;
        private readonly PanelRenderer _renderer;
        /// <summary>
        /// Each control is paired with its slider and number box so Refresh can push stored values
        /// without rebuilding rows. ShowJoint clears this list and SliderRow refills it.
        /// </summary>
        private readonly List<(PoseJoints.Control Control, Slider Slider, TextField Box)> _sliders =
            new List<(PoseJoints.Control, Slider, TextField)>();

        private AppShell _shell;
        private KerbalFigure _figure;
        private Label _jointName;
        private ScrollView _controls;
        private Label _hint;
        private Button _resetJoint;

        /// <summary>
        /// The joint whose controls are listed; null means none is chosen and the hint shows. It is
        /// kept when the selected entry changes, and it can be set before Bind runs.
        /// </summary>
        private PoseJoints.Joint _joint;
        /// <summary>
        /// The entry the rows were last built for. Refresh compares it by reference to notice a new
        /// selection.
        /// </summary>
        private PhotoSession.Entry _shownFor;
        private bool _hiddenForCapture;

        public bool IsOpen { get; private set; }

        public PoseControlsWindow(PhotoMode photoMode, VisualTreeAsset uxml)
        {
            _photoMode = photoMode ?? throw new ArgumentNullException(nameof(photoMode));
            if (uxml == null) throw new ArgumentNullException(nameof(uxml));

            WindowOptions options = new WindowOptions
            {
                WindowId = WindowId,
                Parent = null,
                IsHidingEnabled = false,
                UseStockScale = true,
                DisableGameInputForTextFields = true,
                BringToFrontOnPointerDown = true,
                BlockGameInput = true,
                MoveOptions = new MoveOptions { IsMovingEnabled = true, CheckScreenBounds = true },
            };

            // The window starts hidden. Until Bind has set _shell, Refresh also keeps it hidden.
            _renderer = Window.Create(options, uxml);
            _renderer.OnPanelRoot(Bind);
            _renderer.EnableLocalization();
            _renderer.EnableUiSounds();
            _renderer.Hide();

            // Each subscription here is removed in Dispose, and each one ends in Refresh.
            _photoMode.OpenChanged += OnOpenChanged;
            _photoMode.Changed += Refresh;
            _photoMode.Capture.Started += OnCaptureStarted;
            _photoMode.Capture.Finished += OnCaptureFinished;
        }

        public void Dispose()
        {
            _photoMode.OpenChanged -= OnOpenChanged;
            _photoMode.Changed -= Refresh;
            _photoMode.Capture.Started -= OnCaptureStarted;
            _photoMode.Capture.Finished -= OnCaptureFinished;

            if (_renderer != null) UnityEngine.Object.Destroy(_renderer.gameObject);
        }

        public void Open()
        {
            IsOpen = true;
            Refresh();
        }

        public void Close()
        {
            IsOpen = false;
            Refresh();
        }

        /// <summary>
        /// All four checks must pass: open, attached to a panel, not display:none, and the renderer
        /// object active.
        /// </summary>
        public bool IsShown =>
            IsOpen
            && _shell?.panel != null
            && _shell.resolvedStyle.display != DisplayStyle.None
            && _renderer.gameObject.activeInHierarchy;

        /// <summary>Screen points are bottom-up here — the panel is top-down — so flip on the way.</summary>
        public bool IsPointerOver(Vector2 screen)
        {
            if (!IsShown) return false;

            // Example: on a 1080-pixel-high screen, screen y 100 becomes 980 before the panel
            // conversion.
            Vector2 panel = RuntimePanelUtils.ScreenToPanel(_shell.panel, new Vector2(screen.x, Screen.height - screen.y));
            return _shell.worldBound.Contains(panel);
        }

        /// <summary>Whether a TextField here holds the caret — it then owns the keyboard.</summary>
        public bool IsTyping
        {
            get
            {
                VisualElement focused = _shell?.panel?.focusController?.focusedElement as VisualElement;
                // GetFirstOfType starts at the focused element itself and walks up its ancestors.
                // This catches the inner input element of a TextField as well.
                return IsOpen && focused?.GetFirstOfType<TextField>() != null;
            }
        }

        /// <summary>The window strings are baked at construction; this re-reads them for a new language.</summary>
        public void Relocalize()
        {
            if (_shell == null) return;

            _figure.Relocalize();
            // Rebuilding the rows re-translates the joint name, the headings and the control
            // names.
            ShowJoint(_joint);
        }

        private void OnOpenChanged(bool open) => Refresh();

        /// <summary>The window stays out of every screenshot.</summary>
        private void OnCaptureStarted()
        {
            _hiddenForCapture = true;
            Refresh();
        }

        private void OnCaptureFinished(string message)
        {
            _hiddenForCapture = false;
            Refresh();
        }

        private void Refresh()
        {
            PhotoSession.Entry entry = _photoMode.Session.Selected;
            // Showable needs photo mode open and a selected entry that is ready and customized.
            // Pending means the entry is still loading, so IsOpen is kept and the window appears
            // once it is ready.
            bool showable = _photoMode.IsOpen && entry is { IsReady: true, Customized: true };
            bool pending = _photoMode.IsOpen && entry is { IsReady: false };

            // Any other state closes the window for good. For example, a ready entry that is not
            // customized needs another Open.
            if (IsOpen && !showable && !pending) IsOpen = false;

            // Even while open, the window stays hidden when the photo mode UI is hidden or a
            // capture is running.
            bool show = IsOpen && showable && !_photoMode.UiHidden && !_hiddenForCapture && _shell != null;
            if (show) _renderer.Show();
            else _renderer.Hide();

            if (!show) return;

            // A new selection rebuilds the rows for the remembered joint instead of only updating
            // values.
            if (!ReferenceEquals(entry, _shownFor))
            {
                _shownFor = entry;
                ShowJoint(_joint); // that joint may not exist on this portrait, and the sliders must match it
                return;
            }

            // Nothing rebuilds the sliders while posing, so they can never fight your drag.
            foreach ((PoseJoints.Control control, Slider slider, TextField box) in _sliders)
                ShowValue(slider, box, entry.Edits.Get(control.Id));
        }

        private void Bind(VisualElement root)
        {
            _shell = Required<AppShell>(root, "pose-window");
            _jointName = Required<Label>(root, "joint-name");
            _hint = Required<Label>(root, "hint");
            _controls = Required<ScrollView>(root, "controls");
            _resetJoint = Required<Button>(root, "reset-joint");
            Button resetAll = Required<Button>(root, "reset-all");
            VisualElement spot = Required<VisualElement>(root, "figure-spot");

            _shell.CloseClicked += Close;
            _resetJoint.clicked += ResetJoint;
            resetAll.clicked += ResetAll;

            _figure = new KerbalFigure();
            _figure.JointClicked += ShowJoint;
            // The figure goes in at the placeholder's index before the placeholder is removed, so
            // it takes the same spot in the layout.
            spot.parent.Insert(spot.parent.IndexOf(spot), _figure);
            spot.RemoveFromHierarchy();

            // A joint chosen before binding is shown now.
            ShowJoint(_joint);
        }

        private static T Required<T>(VisualElement root, string name) where T : VisualElement
        {
            T found = root.Q<T>(name);
            if (found == null) throw new InvalidOperationException($"PoseControlsWindow.uxml has no {typeof(T).Name} named '{name}'.");
            return found;
        }

        private void ShowJoint(PoseJoints.Joint joint)
        {
            _joint = joint;
            if (_shell == null) return; // this can be called before the window is bound

            _figure.Select(joint);
            _controls.Clear();
            _sliders.Clear();

            bool chosen = joint != null;
            _hint.style.display = chosen ? DisplayStyle.None : DisplayStyle.Flex;
            _resetJoint.style.display = chosen ? DisplayStyle.Flex : DisplayStyle.None;
            _jointName.text = chosen ? Localization.Translate(joint.NameKey) : "";

            if (!chosen) return;

            PhotoSession.Entry entry = _photoMode.Session.Selected;
            foreach (PoseJoints.Group group in joint.Groups)
            {
                if (group.HeadingKey != null)
                    _controls.Add(Styled(new Label(Localization.Translate(group.HeadingKey)),
                        "pose-heading", "pm-dim", "uppercase"));

                foreach (PoseJoints.Control control in group.Controls)
                    _controls.Add(SliderRow(control, entry?.Edits.Get(control.Id) ?? 0f));
            }
        }

        private static T Styled<T>(T element, params string[] classes) where T : VisualElement
        {
            foreach (string name in classes) element.AddToClassList(name);
            return element;
        }

        /// <summary>Slider, number box and unit — drags and typed values move the same joint.</summary>
        private VisualElement SliderRow(PoseJoints.Control control, float setting)
        {
            VisualElement row = Styled(new VisualElement(), "pm-row");

            row.Add(Styled(new Label(Localization.Translate(control.NameKey)),
                "pose-control-name"));

            Slider slider = Styled(new Slider(control.Min, control.Max), "pose-slider");
            // A delayed field reports its value only on commit, such as Enter or losing focus, not
            // on each keystroke.
            TextField box = Styled(new TextField { isDelayed = true }, "pose-number");
            Label unit = Styled(new Label(control.Unit == PoseJoints.Unit.Percent ? "%" : "°"), "pose-unit");
            ShowValue(slider, box, setting);

            // SetValueWithoutNotify stops each side repeating the other.
            slider.RegisterValueChangedCallback(change =>
            {
                // Dragging snaps to whole units, while the number box keeps tenths.
                float value = Mathf.Round(change.newValue);
                _photoMode.SetPoseControl(control, value);
                box.SetValueWithoutNotify(Number(value));
            });

            box.RegisterValueChangedCallback(change =>
            {
                if (!TryParse(change.newValue, out float typed))
                {
                    // Text that does not parse is put back to the previous value, and nothing is
                    // sent.
                    box.SetValueWithoutNotify(change.previousValue);
                    return;
                }

                // Example with a range of -45 to 45: typed 12.34 is stored as 12.3, and typed 200
                // clamps to 45.
                float value = Mathf.Round(Mathf.Clamp(typed, control.Min, control.Max) * 10f) / 10f;
                _photoMode.SetPoseControl(control, value);
                ShowValue(slider, box, value);
            });

            row.Add(slider);
            row.Add(box);
            row.Add(unit);

            _sliders.Add((control, slider, box));
            return row;
        }

        private static void ShowValue(Slider slider, TextField box, float setting)
        {
            slider.SetValueWithoutNotify(setting);
            box.SetValueWithoutNotify(Number(setting));
        }

        /// <summary>
        /// Shows at most one decimal in the current culture. For example, 12 shows as "12", and
        /// 12.3 shows as "12,3" where the comma is the decimal sign.
        /// </summary>
        private static string Number(float value) => value.ToString("0.#", CultureInfo.CurrentCulture);

        private static bool TryParse(string text, out float value)
        {
            // A trailing unit sign may be typed along with the number.
            text = text?.Trim().TrimEnd('°', '%').Trim();
            // The current culture is tried first, then the invariant one. NumberStyles.Float
            // allows no group separators, so "12.5" fails under a comma culture and then parses as
            // 12.5 by the invariant rule. Text such as "30°" is trimmed to "30" first.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                || float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private void ResetJoint()
        {
            // With no joint chosen the reset button is hidden, and this does nothing.
            if (_joint != null) _photoMode.ResetJoint(_joint);
        }

        private void ResetAll() => _photoMode.ResetPoseEdits();
    }
}
