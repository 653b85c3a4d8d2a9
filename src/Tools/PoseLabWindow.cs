/*
 * Builds a floating UI Toolkit panel that lists a target Animator's animation clips, filters them
 * by name, and lets the user hold one clip at a scrubbed time through a PosePlayer. The target is
 * the selected Photo Mode entry's double when there is one, otherwise the active EVA kerbal found
 * by EvaKerbalLocator; RefreshTarget picks it and SetTarget reloads the clip list and readout.
 * Photo Mode events keep the target in step and hide the panel during a capture. The owner calls
 * Tick to notice a vanished EVA kerbal and Dispose to unsubscribe and destroy the panel. The
 * diagnostic buttons hand the current Animator to RigDiagnostics, log the full report and show
 * only its first line in the status label.
 */
using KSP.Game;
using MunShot.Posing;
using SpaceWarp2.API.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UitkForKsp2.API;
using UitkForKsp2.Controls;
using UnityEngine;
using UnityEngine.UIElements;
using ILogger = SpaceWarp2.API.Logging.ILogger;

namespace MunShot.Tools {
    /// <summary>
    /// The pose lab: pick a clip and scrub through it on the held kerbal.
    ///
    /// It acts on <see cref="PhotoSession.Selected"/> while Photo Mode has one selected,
    /// posing that entry's double. With nothing selected it holds the active EVA kerbal instead.
    /// </summary>
    public sealed class PoseLabWindow : IDisposable {
        /// <summary>
        /// Identifies the panel to Window.Create through WindowOptions.
        /// </summary>
        private const string WindowId = "MunShot_PoseLab";

        // One picture per frame of a 60 fps clip.
        private const float SliderStep = 1.0f / 60f;

        /// <summary>
        /// Each dependency is required; the constructor throws ArgumentNullException for a null
        /// one.
        /// </summary>
        private readonly ILogger _logger;
        private readonly PosePlayer _evaPlayer;
        private readonly PhotoMode _photoMode;
        private readonly PanelRenderer _renderer;
        /// <summary>
        /// Every clip of the current target, refilled by SetTarget; _shownClips is the filtered
        /// subset.
        /// </summary>
        private readonly List<AnimationClip> _allClips = new List<AnimationClip>();
        /// <summary>
        /// This list is the ListView's itemsSource, so it is cleared and refilled in place and then
        /// RefreshItems is called, never replaced.
        /// </summary>
        private readonly List<AnimationClip> _shownClips = new List<AnimationClip>();

        private AppShell _shell;
        private Label _status;
        private Label _target;
        private TextField _search;
        private ListView _clipList;
        private Label _clipInfo;
        private Slider _timeSlider;
        private Toggle _freeze;
        private Label _readout;

        /// <summary>
        /// Null means there is no target yet: nobody to pose, or a double still being built.
        /// EnsureTarget and OnPhotoModeChanged test against it.
        /// </summary>
        private Animator _animator;
        private string _targetName;
        private AnimationClip _selectedClip;
        /// <summary>
        /// Stays null until TakeSnapshot, and CompareToSnapshot refuses to run before then.
        /// </summary>
        private RigDiagnostics.RigSnapshot _snapshot;

        /// <summary>
        /// Changes only through SetOpen, which ignores a request for the state it already has.
        /// </summary>
        public bool IsOpen { get; private set; }

        /// <summary>False once the panel has been destroyed.</summary>
        public bool IsAlive => _renderer != null;

        /// <summary>
        /// The player being driven: the selected photo double's while one is selected,
        /// otherwise the one for the EVA kerbal.
        /// </summary>
        private PosePlayer Player => _photoMode.Session.Selected?.Player ?? _evaPlayer;

        /// <summary>
        /// BuildContent runs before Window.Create, so every control field exists before the panel
        /// is shown or any Photo Mode event arrives. The panel starts hidden.
        /// </summary>
        public PoseLabWindow(ILogger logger, PosePlayer evaPlayer, PhotoMode photoMode) {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _evaPlayer = evaPlayer ?? throw new ArgumentNullException(nameof(evaPlayer));
            _photoMode = photoMode ?? throw new ArgumentNullException(nameof(photoMode));

            WindowOptions options = new WindowOptions {
                WindowId = WindowId,
                Parent = null,
                IsHidingEnabled = false,
                UseStockScale = true,
                DisableGameInputForTextFields = true,
                BringToFrontOnPointerDown = true,
                BlockGameInput = true,
                MoveOptions = new MoveOptions { IsMovingEnabled = true, CheckScreenBounds = true },
            };

            _renderer = Window.Create(options, BuildContent());
            _renderer.Hide();

            // These three subscriptions are undone in Dispose.
            _photoMode.Changed += OnPhotoModeChanged;
            _photoMode.Capture.Started += OnCaptureStarted;
            _photoMode.Capture.Finished += OnCaptureFinished;
        }

        /// <summary>
        /// Opening re-resolves the target, since the selection or the EVA kerbal may have changed
        /// while the panel was closed.
        /// </summary>
        public void SetOpen(bool open) {
            if (open == IsOpen) {
                return;
            }
            IsOpen = open;
            if (open) {
                _renderer.Show();
                RefreshTarget();
            } else {
                // Only the EVA player is released on close; a photo double's player keeps its
                // pose.
                _evaPlayer.Release();
                _renderer.Hide();
            }
        }

        /// <summary>
        /// With no photo entry selected, an EVA player that still reports a Current pose but is no
        /// longer holding is taken to mean its kerbal is gone.
        /// </summary>
        public void Tick() {
            // Posing a photo's double: it goes with the session.
            if (_photoMode.Session.Selected == null && _evaPlayer.Current.HasValue && !_evaPlayer.IsHolding) {
                _logger.LogInfo(
                    "Pose lab: the posed kerbal '" + _targetName + "' is gone; releasing the pose.");
                _evaPlayer.Release();
                // Clearing the Animator makes the next EnsureTarget call look for a new target.
                _animator = null;
                ShowStatus("The posed kerbal is gone. Press Refresh on another EVA kerbal.");
                UpdateReadout();
            }
        }

        /// <summary>Whether a point (bottom-left origin screen pixels, as Mouse.Position) is over the panel.</summary>
        public bool IsPointerOver(Vector2 screen) {
            // A closed panel, or a shell not yet attached to a panel, never counts as under the
            // pointer.
            if (!IsOpen || _shell?.panel == null) {
                return false;
            }
            // Screen y counts up from the bottom, panel y down from the top, so the point is flipped.
            Vector2 panelPoint = RuntimePanelUtils.ScreenToPanel(_shell.panel, new Vector2(screen.x, Screen.height - screen.y));
            // Example: with a 1080-pixel-high screen, a pointer at screen y 100 is tested at panel
            // y 980 against the shell's bounds.
            return _shell.worldBound.Contains(panelPoint);
        }

        /// <summary>True while one of our text fields has keyboard focus.</summary>
        public bool IsTyping {
            get {
                // GetFirstOfType checks the focused element and then its ancestors, so focus on a
                // field's inner text element counts, including the slider's FloatField input.
                VisualElement focused = _shell?.panel?.focusController?.focusedElement as VisualElement;
                return IsOpen && focused != null && (focused.GetFirstOfType<TextField>() != null || focused.GetFirstOfType<FloatField>() != null);
            }
        }

        /// <summary>
        /// Destroying the renderer's GameObject makes IsAlive false, because Unity's null
        /// comparison treats a destroyed object as null.
        /// </summary>
        public void Dispose() {
            _photoMode.Changed -= OnPhotoModeChanged;
            _photoMode.Capture.Started -= OnCaptureStarted;
            _photoMode.Capture.Finished -= OnCaptureFinished;
            _evaPlayer.Release();
            if (_renderer != null) {
                UnityEngine.Object.Destroy(_renderer.gameObject);
            }
        }

        /// <summary>
        /// Ignored while closed; opening the panel re-resolves the target anyway.
        /// </summary>
        private void OnPhotoModeChanged() {
            if (!IsOpen) {
                return;
            }
            PhotoSession.Entry entry = _photoMode.Session.Selected;
            // The expected Animator is the selected entry's double once it is ready, otherwise
            // null. Refreshing only on a mismatch means deselecting while an EVA kerbal is
            // targeted switches back to that kerbal, and a double finishing its build replaces the
            // null target.
            if ((entry != null && entry.IsReady ? entry.Double.Animator : null) != _animator) {
                RefreshTarget();
            }
        }

        // Don't steal a press (or a snapshot) from the panel we're about to capture.
        private void OnCaptureStarted() {
            if (IsOpen) {
                _renderer.Hide();
            }
        }

        /// <summary>
        /// The panel comes back only if it was open when the capture began; the message is not
        /// used.
        /// </summary>
        private void OnCaptureFinished(string message) {
            if (IsOpen) {
                _renderer.Show();
            }
        }

        private VisualElement BuildContent() {
            _shell = new AppShell { Title = "MunShot: Pose Lab" };
            // The close button goes through SetOpen, so closing releases the EVA pose the same way
            // as a call from the owner.
            _shell.CloseClicked += () => SetOpen(false);
            _shell.style.width = 400;

            _status = new Label {
                style = { whiteSpace = WhiteSpace.Normal, marginBottom = 4 },
            };
            _shell.Add(_status);

            _target = new Label { style = { marginTop = 6, unityFontStyleAndWeight = FontStyle.Bold } };
            _shell.Add(_target);
            _shell.Add(new Button(RefreshTarget) { text = "Refresh" });

            _search = new TextField("Search");
            // Each keystroke refilters the current clip list.
            _search.RegisterValueChangedCallback(_ => ApplyFilter());
            _shell.Add(_search);

            _clipList = new ListView {
                itemsSource = _shownClips,
                fixedItemHeight = 20,
                selectionType = SelectionType.Single,
                makeItem = () => new Label(),
                bindItem = (VisualElement element, int index) => ((Label)element).text = _shownClips[index].name,
                style = { height = 220, marginTop = 4, marginBottom = 4 },
            };
            _clipList.selectionChanged += OnClipSelected;
            _shell.Add(_clipList);

            _clipInfo = new Label();
            _shell.Add(_clipInfo);

            _timeSlider = new Slider("Time", 0f, 1f) {
                showInputField = true,
            };
            _timeSlider.RegisterValueChangedCallback(evt => OnTimeChanged(evt.newValue));
            // Stays disabled until ShowClip has a clip whose length sets the range.
            _timeSlider.SetEnabled(false);
            _shell.Add(_timeSlider);

            VisualElement playback = new VisualElement { style = { flexDirection = FlexDirection.Row, marginTop = 4 } };
            playback.Add(new Button(HoldSelected) { text = "Hold" });
            playback.Add(new Button(ReleasePose) { text = "Release" });
            playback.Add(new Button(CopyReadout) { text = "Copy" });
            _shell.Add(playback);

            _freeze = new Toggle("Freeze game animation");
            // Player is read when the toggle changes, so the setting goes to whichever player is
            // current at that moment; SetTarget later syncs the toggle without firing this
            // callback.
            _freeze.RegisterValueChangedCallback(evt => Player.SetFreezeBaseAnimation(evt.newValue));
            _shell.Add(_freeze);

            VisualElement diagnostics = new VisualElement { style = { flexDirection = FlexDirection.Row, marginTop = 4 } };
            diagnostics.Add(new Button(DumpRig) { text = "Dump rig" });
            diagnostics.Add(new Button(WhatMoves) { text = "What moves" });
            diagnostics.Add(new Button(TakeSnapshot) { text = "Snapshot" });
            diagnostics.Add(new Button(CompareToSnapshot) { text = "Compare" });
            _shell.Add(diagnostics);

            _readout = new Label { style = { marginTop = 4, whiteSpace = WhiteSpace.Normal } };
            _shell.Add(_readout);

            // Fills the readout before the panel is first shown.
            UpdateReadout();
            return _shell;
        }

        /// <summary>
        /// A selected photo entry always wins over the EVA kerbal. A double that is not ready yet
        /// becomes a null target, with its name still shown.
        /// </summary>
        private void RefreshTarget() {
            PhotoSession.Entry selected = _photoMode.Session.Selected;
            if (selected != null) {
                if (!selected.IsReady) {
                    SetTarget(null, selected.Double.Source.Name, "Posing: " + selected.Double.Source.Name + "'s double (building…)");
                } else {
                    SetTarget(selected.Double.Animator, selected.Double.Source.Name, "Posing: " + selected.Double.Source.Name + "'s double");
                }
                return;
            }

            // On failure the locator's reason goes to both the status line and the log.
            if (!EvaKerbalLocator.TryFind(GameManager.Instance?.Game, out EvaKerbalLocator.Result result, out string reason)) {
                SetTarget(null, null, "Posing: nobody");
                ShowStatus(reason);
                _logger.LogInfo("Pose lab: no kerbal to pose. " + reason);
                return;
            }

            // Never hold a pose across two kerbals.
            if (_evaPlayer.IsHolding && (result.Animator != _animator)) {
                _evaPlayer.Release();
            }
            SetTarget(result.Animator, result.KerbalName, "Posing: " + result.KerbalName + " (the active EVA kerbal)");
        }

        /// <summary>
        /// The freeze toggle is read back from Player after the target changes, because Player may
        /// now be a different double's player or the EVA one.
        /// </summary>
        private void SetTarget(Animator animator, string name, string label) {
            _animator = animator;
            _targetName = name;
            _target.text = label;
            // Each target carries its own setting once its player is built.
            _freeze.SetValueWithoutNotify(Player.FreezeBaseAnimation);

            _allClips.Clear();
            if (animator != null) {
                _allClips.AddRange(PosePlayer.GetClips(animator));
            }
            ApplyFilter();

            if (animator != null && _allClips.Count == 0) {
                RuntimeAnimatorController controller = animator.runtimeAnimatorController;
                string why = "'" + name + "' has no animation clips (controller '" + (controller != null ? controller.name : "<none>") + "').";
                ShowStatus(why);
                _logger.LogWarning("Pose lab: " + why);
            }
            UpdateReadout();
        }

        /// <summary>
        /// Makes one attempt to resolve a missing target, then reports why there is still none.
        /// Returns whether an Animator is available.
        /// </summary>
        private bool EnsureTarget() {
            if (_animator == null) {
                RefreshTarget();
            }
            if (_animator == null) {
                ShowStatus(_photoMode.Session.Selected != null ? "The double is still being built." : "There's nobody to pose.");
            }
            return _animator != null;
        }

        private void ApplyFilter() {
            // A null or whitespace-only search counts as empty and shows every clip.
            string filter = _search?.value?.Trim() ?? string.Empty;
            _shownClips.Clear();
            foreach (AnimationClip clip in _allClips) {
                // Case-insensitive substring match: "wave" matches a clip named "Idle_Wave01".
                if (filter.Length == 0 || clip.name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) {
                    _shownClips.Add(clip);
                }
            }
            _clipList?.RefreshItems();
        }

        private void OnClipSelected(IEnumerable<object> selection) {
            // An empty selection, such as one cleared by a list refresh, changes nothing.
            AnimationClip clip = selection.OfType<AnimationClip>().FirstOrDefault();
            if (clip == null) {
                return;
            }
            ShowClip(clip);
            // Resetting without notify keeps OnTimeChanged from firing; the re-hold below is done
            // explicitly instead.
            _timeSlider.SetValueWithoutNotify(0f);
            // Keep holding, now on the newly selected clip.
            if (Player.IsHolding) {
                HoldSelected();
            } else {
                UpdateReadout();
            }
        }

        private void ShowClip(AnimationClip clip) {
            _selectedClip = clip;
            // Length is shown with three decimals and frame rate rounded to a whole number, both
            // in invariant culture.
            _clipInfo.text = clip.name + ": " + Format(clip.length) + "s, " + clip.frameRate.ToString("0", CultureInfo.InvariantCulture)
                           + " fps, " + (clip.isLooping ? "looping" : "not looping");
            // Keeps the range above zero for a zero-length clip: length 0 gives a high value of
            // 1/60, about 0.0167.
            _timeSlider.highValue = Mathf.Max(clip.length, SliderStep);
            _timeSlider.SetEnabled(true);
        }

        /// <summary>
        /// The new value is not used directly; HoldSelected reads the slider itself.
        /// </summary>
        private void OnTimeChanged(float time) {
            // Scrubbing while held moves the pose; otherwise there's nothing to move.
            if (Player.IsHolding && _selectedClip != null) {
                HoldSelected();
            } else {
                UpdateReadout();
            }
        }

        private void HoldSelected() {
            if (_selectedClip == null) {
                ShowStatus("Pick a clip first.");
                return;
            }
            if (!EnsureTarget()) {
                return;
            }
            // The time is clamped at zero before the pose is built.
            var pose = new ClipPose(_selectedClip.name, Mathf.Max(0f, _timeSlider.value));
            // A failed hold leaves the previous state and points the user to the log for details.
            if (!Player.Hold(_animator, pose)) {
                ShowStatus("Could not hold " + pose + "; see the log.");
            }
            UpdateReadout();
        }

        private void ReleasePose() {
            Player.Release();
            UpdateReadout();
        }

        private void CopyReadout() {
            ClipPose? pose = CurrentPose();
            if (pose.HasValue) {
                // Copies the same text the readout shows for the pose; nothing is copied when
                // there is no held pose and no selected clip.
                GUIUtility.systemCopyBuffer = pose.Value.ToString();
                _logger.LogInfo("Pose lab: copied " + pose.Value);
            }
        }

        private void DumpRig() {
            if (!EnsureTarget()) {
                return;
            }
            // Any exception from the dump is logged and turned into a status message instead of
            // propagating.
            try {
                string path = RigDiagnostics.DumpRig(_animator, _targetName, DescribeHeld());
                _logger.LogInfo("Pose lab: rig of '" + _targetName + "' dumped to " + path);
                ShowStatus("Rig dumped to " + path);
            } catch (Exception error) {
                _logger.LogError("Pose lab: could not dump the rig of '" + _targetName + "': " + error);
                ShowStatus("Could not dump the rig; see the log.");
            }
        }

        /// <summary>
        /// Holds the selected clip and writes out which transforms end up somewhere different
        /// from the kerbal's own pose, and by how much. No overlay needed for that.
        /// </summary>
        private void WhatMoves() {
            if (_selectedClip == null) {
                ShowStatus("Pick a clip first.");
                return;
            }
            if (!EnsureTarget()) {
                return;
            }

            PosePlayer player = Player;
            // Remembers the held pose so the finally block can restore it after the measurement.
            ClipPose? heldBefore = player.IsHolding ? player.Current : default(ClipPose?);
            player.Release();
            // Releasing and then updating with zero delta lets the Animator apply the kerbal's own
            // pose before the baseline snapshot is taken.
            _animator.Update(0f);

            RigDiagnostics.RigSnapshot before = RigDiagnostics.Snapshot(_animator, "own pose");
            string report;
            try {
                // Holds the clip at time zero to measure against the baseline; an early return
                // here still runs the finally block.
                if (!player.Hold(_animator, new ClipPose(_selectedClip.name, 0f))) {
                    ShowStatus("Could not hold '" + _selectedClip.name + "'; see the log.");
                    return;
                }
                // ApplyNow is passed as a callback so RigDiagnostics can re-apply the held pose
                // while it measures.
                report = RigDiagnostics.WhatMoves(
                    _animator, _selectedClip.name, _selectedClip.length, player.ApplyNow, before, 9);
            } finally {
                // Put back whatever the lab was showing.
                if (heldBefore.HasValue) {
                    player.Hold(_animator, heldBefore.Value);
                } else {
                    player.Release();
                }
            }

            _logger.LogInfo("Pose lab: " + report);
            int newline = report.IndexOf('\n');
            // Only the first line of the multi-line report fits the status label; the full report
            // is in the log.
            ShowStatus((newline < 0 ? report : report.Substring(0, newline)) + ". Details are in the log.");
            UpdateReadout();
        }

        private void TakeSnapshot() {
            if (!EnsureTarget()) {
                return;
            }
            // Labelled with the held pose, or "live animation", so the comparison can say what the
            // snapshot showed.
            _snapshot = RigDiagnostics.Snapshot(_animator, DescribeHeld());
            ShowStatus("Snapshot taken at " + _snapshot.Label + ". Change the frame or clip, then Compare.");
        }

        /// <summary>
        /// Needs no live target check; it compares the stored snapshot against the Animator state
        /// RigDiagnostics reads now.
        /// </summary>
        private void CompareToSnapshot() {
            if (_snapshot == null) {
                ShowStatus("Take a Snapshot first.");
                return;
            }
            string report = RigDiagnostics.Compare(_snapshot, DescribeHeld());
            _logger.LogInfo("Pose lab: " + report);
            int newline = report.IndexOf('\n');
            ShowStatus((newline < 0 ? report : report.Substring(0, newline)) + " Details are in the log.");
        }

        /// <summary>The held pose, or the selection if nothing is held yet.</summary>
        private ClipPose? CurrentPose() {
            ClipPose? held = Player.Current;
            if (held != null) {
                return Player.Current;
            }
            if (_selectedClip != null) {
                return new ClipPose(_selectedClip.name, Mathf.Max(0f, _timeSlider.value));
            }
            return null;
        }

        private string DescribeHeld() {
            return Player.Current?.ToString() ?? "live animation";
        }

        /// <summary>
        /// Returns early if called before BuildContent has created the readout label. Shows, for
        /// example, "Holding: " followed by the pose, or just "Not holding" when no clip is picked.
        /// </summary>
        private void UpdateReadout() {
            if (_readout == null) {
                return;
            }
            ClipPose? pose = CurrentPose();
            string state = Player.IsHolding ? "Holding" : "Not holding";
            _readout.text = pose.HasValue ? state + ": " + pose.Value : state;
        }

        private void ShowStatus(string text) {
            _status.text = text;
        }

        /// <summary>
        /// Invariant culture keeps the decimal point the same whatever the system locale.
        /// </summary>
        private static string Format(float seconds) {
            return seconds.ToString("0.000", CultureInfo.InvariantCulture);
        }
    }
}
