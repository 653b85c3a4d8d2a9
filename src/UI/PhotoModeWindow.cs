/*
 * Lays a full-screen UI Toolkit overlay over photo mode, wires each named control in the layout to
 * a PhotoMode setter, and redraws every control from PhotoMode state whenever PhotoMode raises
 * Changed. The constructor creates the window and registers CoverScreen and Bind to run once the
 * roots exist, so every element field stays null until Bind has run and each use is null-guarded.
 * User edits flow out through value-changed callbacks, and state flows back in through Refresh,
 * which writes with SetValueWithoutNotify so those callbacks do not fire again. Tick must be
 * called each frame to keep the key hints and the drag selection box current. Dispose undoes the
 * constructor's event subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MunShot.Cameras;
using MunShot.Capture;
using MunShot.Effects;
using MunShot.Lighting;
using MunShot.Posing;
using SpaceWarp2.API.Input;
using UitkForKsp2.API;
using UitkForKsp2.Controls;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using GameInput = KSP.Input.GameInput;
using GameManager = KSP.Game.GameManager;
using ILogger = SpaceWarp2.API.Logging.ILogger;
using Units = KSP.Units;

namespace MunShot.UI
{
    /// <summary>
    /// The photo-mode overlay: a UI Toolkit window laid over the whole screen, shown while photo
    /// mode is open and hidden while a photograph is being captured.
    /// </summary>
    public sealed class PhotoModeWindow : IDisposable
    {
        /// <summary>
        /// Identifier handed to Window.Create through WindowOptions.
        /// </summary>
        const string WindowId = "MunShot_PhotoMode";

        /// <summary>How long a status toast stays up.</summary>
        const long ToastMilliseconds = 3500;

        /// <summary>
        /// USS class names. MarkActive switches both together, while Item rows only get the
        /// selected class.
        /// </summary>
        const string SelectedClass = "selected";
        const string ActiveClass = "active";

        /// <summary>
        /// Source of all state shown here and target of every control's change. The constructor
        /// subscribes to its events and Dispose removes exactly those subscriptions.
        /// </summary>
        readonly PhotoMode _photoMode;
        readonly ILogger _logger;
        readonly PanelRenderer _renderer;
        /// <summary>
        /// Set as the root's dataSource in Bind, so layout bindings read from it. Refresh writes
        /// its texts and flags, and it calls back into ShowTab and the three dropdown builders.
        /// </summary>
        readonly PhotoModeViewModel _model;

        /// <summary>
        /// Rebuilt by ListPoses. The first entry is null, which stands for no pose, and the rest
        /// are presets sorted by display name.
        /// </summary>
        readonly List<PosePreset> _poseChoices = [];
        /// <summary>
        /// Filled in Bind. Either half of a pair may be null when the layout lacks that element,
        /// and ShowTab handles both.
        /// </summary>
        readonly Dictionary<PhotoModeTab, (Button Button, VisualElement Page)> _tabs = [];
        /// <summary>
        /// Remembered so Bind can show whichever tab was current before the panel root existed.
        /// </summary>
        PhotoModeTab _tab;
        (PhotoCameraMode Mode, bool Dragging)? _hintsFor;
        /// <summary>
        /// Incremented for each toast. A scheduled hide only acts if this still equals the id it
        /// captured.
        /// </summary>
        int _toastId;

        /// <summary>
        /// Panel root from Bind. It is null until then, and Tick, IsPointerOver and ShowToast check
        /// it before using it.
        /// </summary>
        VisualElement _root;
        /// <summary>
        /// The visible interface that Hide UI hides. Refresh does nothing while it is null.
        /// </summary>
        VisualElement _chrome;
        VisualElement _sidebar;
        VisualElement _sidePanel;
        Button _shutter;
        VisualElement _hints;
        /// <summary>
        /// Repositioned by Tick each frame while a drag box exists.
        /// </summary>
        VisualElement _selectionBox;
        /// <summary>
        /// Created only if the layout has a frame-guides element. Grid and shape changes are
        /// skipped while it is null.
        /// </summary>
        FrameGuides _frameGuides;
        Selector _frameGrid;
        Selector _frameShape;

        Button _bringIn;
        ScrollView _kerbalList;
        ScrollView _poseList;
        ScrollView _orbitList;
        Toggle _helmet;
        Toggle _visor;
        Toggle _helmetLights;
        Toggle _angleSnap;
        Toggle _jetpack;
        Toggle _customizePose;
        Button _openPoseControls;
        /// <summary>
        /// Created on the first OpenPoseControls and then reused until Dispose.
        /// </summary>
        PoseControlsWindow _poseControls;
        /// <summary>
        /// May be null. In that case the pose controls window is never created and its button stays
        /// disabled.
        /// </summary>
        readonly VisualTreeAsset _poseControlsUxml;
        Button _move;
        Button _rotate;
        Button _lightMove;
        Button _lightRotate;
        Button _addEffect;
        ScrollView _effectList;
        Slider _effectMoment;
        Slider _effectSize;
        Button _free;
        Button _orbit;

        Slider _fieldOfView;
        Slider _fisheye;
        Slider _vignette;
        Toggle _depthOfField;
        Slider _focusDistance;
        Slider _blur;
        /// <summary>
        /// One entry per InkLook value in enum order. The button is null when the layout lacks it.
        /// </summary>
        readonly List<(InkLook look, Button button)> _inkLooks = [];
        ColorPicker _inkColor;
        ColorPicker _paperColor;
        Slider _lineDetail;
        Slider _shade;

        Slider _exposure;
        Slider _contrast;
        Slider _saturation;
        Slider _warmth;
        Button _chooseFilter;

        ScrollView _lightList;
        Button _pointLight;
        Button _spotLight;
        ColorPicker _lightColor;
        Slider _lightBrightness;
        Slider _lightRange;
        Slider _spotAngle;
        Toggle _kerbalsOnly;
        /// <summary>
        /// The light whose color was last pushed into _lightColor, compared by reference in
        /// RefreshLights.
        /// </summary>
        PhotoLight _colorShownFor;

        /// <summary>
        /// True once Window.Create has returned a renderer.
        /// </summary>
        public bool IsAlive => _renderer != null;

        public PhotoModeWindow(
            PhotoMode photoMode,
            VisualTreeAsset uxml,
            VisualTreeAsset poseControlsUxml,
            ILogger logger)
        {
            // Stored before the null checks and allowed to be null, unlike the other arguments.
            _poseControlsUxml = poseControlsUxml;
            _photoMode = photoMode ?? throw new ArgumentNullException(nameof(photoMode));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            if (uxml == null) throw new ArgumentNullException(nameof(uxml));

            // The model's commands call back into this window to switch tabs and to open the
            // Kerbal, effect and filter dropdowns.
            _model = new PhotoModeViewModel(photoMode, ShowTab, OpenKerbalMenu, OpenEffectMenu, OpenFilterMenu);

            var options = new WindowOptions
            {
                WindowId = WindowId,
                Parent = null,
                IsHidingEnabled = false,
                UseStockScale = true,
                DisableGameInputForTextFields = true,

                // It must not hijack the cursor: the manipulator needs it.
                BringToFrontOnPointerDown = false,
                BlockGameInput = false,
                MoveOptions = new MoveOptions { IsMovingEnabled = false, CheckScreenBounds = false },
            };

            // Builds the panel from the main layout. Bind has not run at this point.
            _renderer = Window.Create(options, uxml);

            // CoverScreen gets the window root and Bind gets the panel root once they exist. Until
            // Bind runs, every element field is null.
            _renderer.OnWindowRoot(CoverScreen);
            _renderer.OnPanelRoot(Bind);
            _renderer.EnableLocalization();
            _renderer.EnableUiSounds();

            // Stays hidden until OnOpenChanged reports that photo mode opened.
            _renderer.Hide();

            // Every Changed triggers a full Refresh, and Status messages become toasts.
            _photoMode.OpenChanged += OnOpenChanged;
            _photoMode.Changed += Refresh;
            _photoMode.Status += ShowToast;

            // The interface must not end up in the screenshot.
            _photoMode.Capture.Started += OnCaptureStarted;
            // Finished shows the overlay again, matching the hide in OnCaptureStarted.
            _photoMode.Capture.Finished += OnCaptureFinished;

            // A language change rebuilds translated lists and hints through OnLanguageChanged.
            I2.Loc.LocalizationManager.OnLocalizeEvent += OnLanguageChanged;
        }

        /// <summary>
        /// Removes each subscription made in the constructor, so no further PhotoMode or
        /// localization events reach this window. It then disposes the pose controls and destroys
        /// the renderer's GameObject, which takes the panel with it.
        /// </summary>
        public void Dispose()
        {
            _photoMode.OpenChanged -= OnOpenChanged;
            _photoMode.Changed -= Refresh;
            _photoMode.Status -= ShowToast;
            _photoMode.Capture.Started -= OnCaptureStarted;
            _photoMode.Capture.Finished -= OnCaptureFinished;
            I2.Loc.LocalizationManager.OnLocalizeEvent -= OnLanguageChanged;

            _poseControls?.Dispose();

            if (_renderer != null) UnityEngine.Object.Destroy(_renderer.gameObject);
        }

        /// <summary>
        /// Called every frame: keeps the control hints current while photo mode is open, and
        /// draws the drag selection box.
        /// </summary>
        public void Tick()
        {
            // ShowHints returns at once unless the camera mode or the dragging state changed, so
            // calling it every frame costs little.
            if (_photoMode.IsOpen) ShowHints(_photoMode.Camera.Mode, _photoMode.Manipulator.IsDraggingBody);

            // Before Bind runs, or while the root is detached from a panel, there is nothing to
            // place the box on.
            if (_selectionBox == null || _root?.panel == null) return;

            // No box is drawn while photo mode is closed, whatever the manipulator reports.
            Rect? box = _photoMode.IsOpen ? _photoMode.Manipulator.SelectionBox : null;
            if (!box.HasValue)
            {
                SetShown(_selectionBox, false);
                return;
            }

            // The drag gives a box in screen pixels from the bottom-left corner; the panel is
            // laid out in points from the top-left.
            Rect rect = box.Value;
            // Rect yMax is the upper edge in bottom-up pixels, so it gives the panel top. For
            // example, with Screen.height 1080 and a box from y 200 to 500, the top becomes pixel
            // 580 and the bottom 880 before panel scaling.
            Vector2 topLeft = RuntimePanelUtils.ScreenToPanel(_root.panel, new Vector2(rect.xMin, Screen.height - rect.yMax));
            Vector2 bottomRight = RuntimePanelUtils.ScreenToPanel(_root.panel, new Vector2(rect.xMax, Screen.height - rect.yMin));
            // Width and height come from the two converted corners, so panel scaling applies to
            // the size as well as the position.
            SetShown(_selectionBox, true);
            _selectionBox.style.left = topLeft.x;
            _selectionBox.style.top = topLeft.y;
            _selectionBox.style.width = bottomRight.x - topLeft.x;
            _selectionBox.style.height = bottomRight.y - topLeft.y;
        }

        /// <summary>
        /// Whether a text box has the keyboard, so <see cref="PhotoMode"/> must not spend a
        /// typed letter on its own shortcuts.
        /// </summary>
        public bool IsTyping => _poseControls != null && _poseControls.IsTyping;

        /// <summary>
        /// Reports whether it actually closed a shown pose-controls window. It returns false if
        /// that window was never created or is already hidden.
        /// </summary>
        public bool ClosePoseControls()
        {
            if (_poseControls == null || !_poseControls.IsShown) return false;

            _poseControls.Close();
            return true;
        }

        /// <summary>
        /// Whether the pointer is over the overlay's panel, not counting the window it sits
        /// inside: that window fills the screen by design, and taking it for an overlay element
        /// would have <see cref="PhotoMode"/> leave the cursor free so the player could never
        /// get it back.
        /// </summary>
        public bool IsPointerOver(Vector2 screen)
        {
            // The separate pose-controls window counts first, even while the overlay itself is
            // closed or hidden.
            if (_poseControls != null && _poseControls.IsPointerOver(screen))
                return true;

            // When closed, when Hide UI is on, or before a panel exists, nothing of the overlay is
            // under the pointer.
            if (!_photoMode.IsOpen || _photoMode.UiHidden || _root?.panel == null) return false;

            // Flips y from bottom-up screen pixels to the panel's top-down space, as Tick does.
            Vector2 panelPoint = RuntimePanelUtils.ScreenToPanel(_root.panel, new Vector2(screen.x, Screen.height - screen.y));
            // Pick returns the topmost pickable element. CoverScreen set the two outer layers to
            // Ignore, so they are skipped.
            VisualElement picked = _root.panel.Pick(panelPoint);
            // A hit counts only when the picked element lies below _root. _root itself and its
            // ancestors are excluded.
            return picked != null && !Encloses(picked, _root);
        }

        /// <summary>
        /// True when outer is element itself or any ancestor of it, found by walking up the parent
        /// chain.
        /// </summary>
        static bool Encloses(VisualElement outer, VisualElement element)
        {
            for (VisualElement walk = element; walk != null; walk = walk.parent)
            {
                if (walk == outer) return true;
            }

            return false;
        }

        /// <summary>
        /// True for a non-null element that is displayed and whose world bounds contain the point,
        /// in panel coordinates.
        /// </summary>
        static bool Contains(VisualElement element, Vector2 point)
            => element != null && element.resolvedStyle.display != DisplayStyle.None && element.worldBound.Contains(point);

        /// <summary>
        /// Pins the window root and its parent to the panel's top-left corner at full size, and
        /// lets clicks through them to whatever lies underneath.
        /// </summary>
        static void CoverScreen(VisualElement windowRoot)
        {
            // Applies the same layout to the window root and its parent, skipping whichever is
            // null.
            foreach (VisualElement layer in new[] { windowRoot, windowRoot?.parent })
            {
                if (layer == null) continue;
                // Ignore makes Pick pass over these layers, so clicks reach elements beneath them
                // and IsPointerOver does not count them.
                layer.pickingMode = PickingMode.Ignore;
                layer.style.position = Position.Absolute;
                layer.style.left = 0;
                layer.style.top = 0;
                layer.style.width = new StyleLength(Length.Percent(100));
                layer.style.height = new StyleLength(Length.Percent(100));
            }
        }

        /// <summary>
        /// Runs once the panel root exists. Required logs each missing element and returns null, so
        /// the window still builds with parts missing and every later use checks for null.
        /// </summary>
        void Bind(VisualElement root)
        {
            _root = root;
            root.dataSource = _model;

            _chrome = Required<VisualElement>(root, "chrome");
            _sidebar = Required<VisualElement>(root, "sidebar");
            _sidePanel = Required<VisualElement>(root, "side-panel");
            _shutter = Required<Button>(root, "shutter");
            _hints = Required<VisualElement>(root, "hints");
            _selectionBox = Required<VisualElement>(root, "selection-box");

            VisualElement guides = Required<VisualElement>(root, "frame-guides");
            if (guides != null) _frameGuides = new FrameGuides(guides);

            // Without chrome or side-panel, no controls are wired and Refresh stays inert, but the
            // frame guides and the selection box still work.
            if (_chrome == null || _sidePanel == null) return;

            // The only thing this toggle changes is whether side-panel is shown.
            Toggle panelToggle = Required<Toggle>(root, "panel-toggle");
            // The toggle's new value drives the side panel's display directly.
            panelToggle?.RegisterValueChangedCallback(change => SetShown(_sidePanel, change.newValue));

            // Tab buttons paired with their pages. ShowTab shows the page of the chosen tab and
            // hides the rest.
            _tabs[PhotoModeTab.Kerbals] = (Required<Button>(root, "tab-kerbals"), Required<VisualElement>(root, "page-kerbals"));
            _tabs[PhotoModeTab.Pose] = (Required<Button>(root, "tab-pose"), Required<VisualElement>(root, "page-pose"));
            _tabs[PhotoModeTab.Camera] = (Required<Button>(root, "tab-camera"), Required<VisualElement>(root, "page-camera"));
            _tabs[PhotoModeTab.Color] = (Required<Button>(root, "tab-color"), Required<VisualElement>(root, "page-color"));
            _tabs[PhotoModeTab.Filters] = (Required<Button>(root, "tab-filters"), Required<VisualElement>(root, "page-filters"));
            _tabs[PhotoModeTab.Light] = (Required<Button>(root, "tab-light"), Required<VisualElement>(root, "page-light"));
            _tabs[PhotoModeTab.Fx] = (Required<Button>(root, "tab-fx"), Required<VisualElement>(root, "page-fx"));

            // The tab buttons share one tooltip.
            Tooltip tooltip = Required<Tooltip>(root, "tooltip");
            // Each tab button gets its own manipulator, but all of them point to the one tooltip
            // element.
            if (tooltip != null)
            {
                foreach (var tab in _tabs.Values)
                {
                    tab.Button?.AddManipulator(new UitkForKsp2.API.Manipulator.TooltipManipulator(tooltip));
                }
            }

            _bringIn = Required<Button>(root, "bring-in");
            _kerbalList = Required<ScrollView>(root, "kerbal-list");
            _poseList = Required<ScrollView>(root, "pose-list");
            _orbitList = Required<ScrollView>(root, "orbit-list");
            _helmet = Required<Toggle>(root, "helmet");
            _visor = Required<Toggle>(root, "visor");
            _helmetLights = Required<Toggle>(root, "helmet-lights");
            _move = Required<Button>(root, "tool-move");
            _rotate = Required<Button>(root, "tool-rotate");
            _lightMove = Required<Button>(root, "light-tool-move");
            _lightRotate = Required<Button>(root, "light-tool-rotate");
            _angleSnap = Required<Toggle>(root, "angle-snap");
            _jetpack = Required<Toggle>(root, "jetpack");
            _customizePose = Required<Toggle>(root, "customize-pose");
            _openPoseControls = Required<Button>(root, "pose-controls");
            _free = Required<Button>(root, "camera-free");
            _orbit = Required<Button>(root, "camera-orbit");
            _fieldOfView = Required<Slider>(root, "field-of-view");
            _fisheye = Required<Slider>(root, "fisheye");
            _vignette = Required<Slider>(root, "vignette");
            _depthOfField = Required<Toggle>(root, "depth-of-field");
            _focusDistance = Required<Slider>(root, "focus-distance");
            _blur = Required<Slider>(root, "blur");

            // Each color slider runs symmetrically from -max to +max and forwards its value
            // unchanged.
            _exposure = ColorSlider(root, "exposure", PhotoLook.MaxExposure, _photoMode.SetExposure);
            _contrast = ColorSlider(root, "contrast", PhotoLook.MaxColorAdjustment, _photoMode.SetContrast);
            _saturation = ColorSlider(root, "saturation", PhotoLook.MaxColorAdjustment, _photoMode.SetSaturation);
            _warmth = ColorSlider(root, "warmth", PhotoLook.MaxColorAdjustment, _photoMode.SetWarmth);
            _chooseFilter = Required<Button>(root, "choose-filter");

            // These fill their fields before the Refresh at the end of Bind reads them.
            BindInk(root);
            BindLights(root);
            BindEffects(root);

            // Each toggle forwards its new value directly. Refresh writes back without notifying,
            // so nothing loops back here.
            _helmet?.RegisterValueChangedCallback(change => _photoMode.SetHelmet(change.newValue));
            _visor?.RegisterValueChangedCallback(change => _photoMode.SetVisor(change.newValue));
            _helmetLights?.RegisterValueChangedCallback(change => _photoMode.SetHelmetLights(change.newValue));
            _angleSnap?.RegisterValueChangedCallback(change => _photoMode.SetAngleSnap(change.newValue));
            _jetpack?.RegisterValueChangedCallback(change => _photoMode.SetJetpack(change.newValue));
            _customizePose?.RegisterValueChangedCallback(change => _photoMode.SetCustomized(change.newValue));
            if (_openPoseControls != null) _openPoseControls.clicked += OpenPoseControls;

            // Writes the camera's FieldOfView directly and updates the degree label at once,
            // without waiting for a Refresh.
            if (_fieldOfView != null)
            {
                _fieldOfView.lowValue = PhotoCamera.MinFieldOfView;
                _fieldOfView.highValue = PhotoCamera.MaxFieldOfView;
                _fieldOfView.RegisterValueChangedCallback(change =>
                {
                    _photoMode.Camera.FieldOfView = change.newValue;
                    ShowFieldOfView();
                });
            }

            _fisheye?.RegisterValueChangedCallback(change => _photoMode.SetFisheye(change.newValue));
            _vignette?.RegisterValueChangedCallback(change => _photoMode.SetVignette(change.newValue));

            // A selector's index is cast straight to FrameGrid or FrameShape, so the name lists in
            // GridNames and ShapeNames must keep the enum order.
            _frameGrid = Required<Selector>(root, "frame-grid");
            _frameShape = Required<Selector>(root, "frame-shape");
            PlainSelector(_frameGrid);
            PlainSelector(_frameShape);

            _frameGrid?.RegisterValueChangedCallback(change =>
            {
                // The grid only changes the on-screen guides; it is not passed to PhotoMode.
                if (_frameGuides != null) _frameGuides.Grid = (FrameGrid)change.newValue;
            });
            _frameShape?.RegisterValueChangedCallback(change =>
                _photoMode.SetFrameShape((FrameShape)change.newValue));

            _depthOfField?.RegisterValueChangedCallback(change => _photoMode.SetDepthOfField(change.newValue));
            // The 0 to 1 slider is mapped logarithmically, and 1 means infinite focus.
            _focusDistance?.RegisterValueChangedCallback(change =>
                _photoMode.SetFocusDistance(FocusDistanceAt(change.newValue)));
            // The left end of the blur slider gives MaxAperture and the right end gives
            // MinAperture.
            _blur?.RegisterValueChangedCallback(change =>
                _photoMode.SetAperture(ApertureAt(change.newValue)));

            // Shows the remembered tab and then pushes the current state into the newly found
            // controls.
            ShowTab(_tab);
            Refresh();
        }

        /// <summary>
        /// Moment is linear over a per-effect range set in RefreshEffects. Size is mapped
        /// logarithmically between MinSize and MaxSize. Both go through ChangeEffect.
        /// </summary>
        void BindEffects(VisualElement root)
        {
            _addEffect = Required<Button>(root, "add-effect");
            _effectList = Required<ScrollView>(root, "effect-list");
            _effectMoment = Required<Slider>(root, "effect-moment");
            _effectSize = Required<Slider>(root, "effect-size");
            _effectMoment?.RegisterValueChangedCallback(change =>
                _photoMode.ChangeEffect(effect => effect.Moment = change.newValue));
            _effectSize?.RegisterValueChangedCallback(change =>
                _photoMode.ChangeEffect(effect => effect.Size = ValueAt(change.newValue, PhotoEffect.MinSize, PhotoEffect.MaxSize)));
        }

        /// <summary>
        /// Button names are "ink-" followed by the lower-cased enum name, one per InkLook value.
        /// </summary>
        void BindInk(VisualElement root)
        {
            foreach (InkLook look in Enum.GetValues(typeof(InkLook)))
                _inkLooks.Add((look, Required<Button>(root, "ink-" + look.ToString().ToLowerInvariant())));

            _inkColor = Required<ColorPicker>(root, "ink-color");
            _paperColor = Required<ColorPicker>(root, "paper-color");
            _inkColor?.RegisterValueChangedCallback(change => _photoMode.SetInkColor(change.newValue));
            _paperColor?.RegisterValueChangedCallback(change => _photoMode.SetPaperColor(change.newValue));

            _lineDetail = Required<Slider>(root, "line-detail");
            _shade = Required<Slider>(root, "shade");
            _lineDetail?.RegisterValueChangedCallback(change => _photoMode.SetLineDetail(change.newValue));
            _shade?.RegisterValueChangedCallback(change => _photoMode.SetShadeDarkness(change.newValue));
        }

        /// <summary>
        /// P0 renders a 0 to 1 fraction as a whole percentage; 0.35 shows as 35% in English
        /// cultures. An ink-look button is active only when both of its colors match, so several or
        /// none may be active.
        /// </summary>
        void RefreshInk(PhotoLook look)
        {
            _model.IsInk = look.Filter == PhotoFilter.Ink;
            _model.IsCel = look.Filter == PhotoFilter.CelShaded;
            _model.HasLines = _model.IsInk || _model.IsCel;

            _lineDetail?.SetValueWithoutNotify(look.LineDetail);
            _model.LineDetailText = look.LineDetail.ToString("P0", CultureInfo.CurrentCulture);
            _shade?.SetValueWithoutNotify(look.ShadeDarkness);
            _model.ShadeText = look.ShadeDarkness.ToString("P0", CultureInfo.CurrentCulture);

            foreach (var (value, button) in _inkLooks)
            {
                var (ink, paper) = PhotoLook.InkLookColors(value);
                MarkActive(button, look.InkColor == ink && look.PaperColor == paper);
            }

            // Unlike the sliders, the pickers are assigned through value, which raises their
            // change callbacks. The inequality check limits this to real changes.
            if (_inkColor != null && _inkColor.value != look.InkColor) _inkColor.value = look.InkColor;
            if (_paperColor != null && _paperColor.value != look.PaperColor) _paperColor.value = look.PaperColor;
        }

        /// <summary>
        /// Brightness and range are mapped logarithmically between their limits. Spot angle is
        /// linear over PhotoLight's limits. Color and the Kerbals-only flag are passed as they are.
        /// </summary>
        void BindLights(VisualElement root)
        {
            _lightList = Required<ScrollView>(root, "light-list");
            _pointLight = Required<Button>(root, "light-point");
            _spotLight = Required<Button>(root, "light-spot");
            _lightColor = Required<ColorPicker>(root, "light-color");
            _lightBrightness = Required<Slider>(root, "light-brightness");
            _lightRange = Required<Slider>(root, "light-range");
            _spotAngle = Required<Slider>(root, "spot-angle");
            _kerbalsOnly = Required<Toggle>(root, "light-kerbals-only");

            _lightColor?.RegisterValueChangedCallback(change =>
                _photoMode.ChangeLight(light => light.Color = change.newValue));
            _lightBrightness?.RegisterValueChangedCallback(change =>
                _photoMode.ChangeLight(light => light.Brightness = ValueAt(change.newValue, PhotoLight.MinBrightness, PhotoLight.MaxBrightness)));
            _lightRange?.RegisterValueChangedCallback(change =>
                _photoMode.ChangeLight(light => light.Range = ValueAt(change.newValue, PhotoLight.MinRange, PhotoLight.MaxRange)));

            if (_spotAngle != null)
            {
                _spotAngle.lowValue = PhotoLight.MinSpotAngle;
                _spotAngle.highValue = PhotoLight.MaxSpotAngle;
                _spotAngle.RegisterValueChangedCallback(change =>
                    _photoMode.ChangeLight(light => light.SpotAngle = change.newValue));
            }

            _kerbalsOnly?.RegisterValueChangedCallback(change =>
                _photoMode.ChangeLight(light => light.KerbalsOnly = change.newValue));
        }

        /// <summary>
        /// Returns null if the slider is missing, which leaves the caller's field null.
        /// </summary>
        Slider ColorSlider(VisualElement root, string name, float max, Action<float> set)
        {
            Slider slider = Required<Slider>(root, name);
            if (slider == null) return null;

            slider.lowValue = -max;
            slider.highValue = max;
            slider.RegisterValueChangedCallback(change => set(change.newValue));
            return slider;
        }

        /// <summary>
        /// Looks up the first descendant of type T with that name, and logs an error naming both
        /// the type and the name if none is found.
        /// </summary>
        T Required<T>(VisualElement root, string name) where T : VisualElement
        {
            T element = root.Q<T>(name);
            if (element == null)
                _logger.LogError($"Photo mode overlay: PhotoModeWindow.uxml has no {typeof(T).Name} named '{name}'.");

            return element;
        }

        /// <summary>
        /// On opening, the pose list is rebuilt, any toast is dropped, and the Kerbals tab comes
        /// first before the panel appears. Refresh runs in both cases.
        /// </summary>
        void OnOpenChanged(bool open)
        {
            if (open)
            {
                // Force the hint panel to be rebuilt.
                _hintsFor = null;
                ListPoses();
                _model.ToastVisible = false;
                ShowTab(PhotoModeTab.Kerbals);
                _renderer.Show();
            }
            else
            {
                _renderer.Hide();
            }

            Refresh();
        }

        /// <summary>
        /// Clearing _hintsFor forces translated hint rows to be rebuilt, and ListPoses re-sorts the
        /// presets by name under the new language.
        /// </summary>
        void OnLanguageChanged()
        {
            _hintsFor = null;
            ListPoses();
            _poseControls?.Relocalize();
            Refresh();
        }

        /// <summary>
        /// Only hides when open, so a capture made while photo mode is closed leaves the overlay as
        /// it is.
        /// </summary>
        void OnCaptureStarted()
        {
            if (_photoMode.IsOpen) _renderer.Hide();
        }

        void OnCaptureFinished(string message)
        {
            // Shown again once the photograph is taken, if photo mode is still open.
            if (_photoMode.IsOpen) _renderer.Show();
        }

        /// <summary>
        /// Example: toast 1 at 0 ms and toast 2 at 2000 ms. Toast 1's timer fires at 3500 ms, finds
        /// _toastId is 2 and does nothing, so toast 2 stays up until 5500 ms.
        /// </summary>
        void ShowToast(string message)
        {
            if (string.IsNullOrEmpty(message) || _root == null) return;

            int id = ++_toastId;
            _model.Toast = message;
            _model.ToastVisible = true;

            // An older toast's timer must not blank out a newer toast early.
            _root.schedule.Execute(() =>
            {
                if (id == _toastId) _model.ToastVisible = false;
            }).ExecuteLater(ToastMilliseconds);
        }

        /// <summary>
        /// The title is the tab's TabNames key with a leading '#'. The lookup throws for any tab
        /// missing from TabNames.
        /// </summary>
        void ShowTab(PhotoModeTab tab)
        {
            _tab = tab;
            _model.PageTitle = "#" + TabNames[tab];

            foreach (var pair in _tabs)
            {
                bool shown = pair.Key == tab;
                MarkActive(pair.Value.Button, shown);
                if (pair.Value.Page != null) SetShown(pair.Value.Page, shown);
            }
        }

        /// <summary>
        /// Built on each call so the names follow the current language. Their order must match
        /// FrameGrid.
        /// </summary>
        static string[] GridNames() =>
        [
            Localization.Translate("MunShot/UI/GridNone"),
            Localization.Translate("MunShot/UI/GridThirds"),
            Localization.Translate("MunShot/UI/GridCentre"),
            Localization.Translate("MunShot/UI/GridGoldenRatio"),
        ];

        /// <summary>
        /// Only the first entry is translated; the ratios are fixed text. The order must match
        /// FrameShape.
        /// </summary>
        static string[] ShapeNames() =>
        [
            Localization.Translate("MunShot/UI/FrameFull"),
            "16:9",
            "3:2",
            "4:3",
            "1:1",
            "21:9",
            "9:16",
        ];

        static void PlainSelector(Selector selector)
        {
            if (selector == null) return;

            selector.Label = string.Empty;
            selector.ShowLimiterButtons = false;
        }

        /// <summary>
        /// The index must fall within names, or the label lookup throws. The label text is set
        /// explicitly along with the value.
        /// </summary>
        static void ShowChoice(Selector selector, string[] names, int index)
        {
            if (selector == null) return;

            selector.SetChoices(names);
            selector.SetValueWithoutNotify(index);
            selector.ValueLabel.text = names[index];
        }

        /// <summary>
        /// Reads the inline display value when one is set and falls back to the resolved style
        /// otherwise. It returns early when the element already matches, so no redundant Show or
        /// Hide calls are made.
        /// </summary>
        static void SetShown(VisualElement element, bool shown)
        {
            if (element == null) return;

            StyleEnum<DisplayStyle> current = element.style.display;
            bool isShown = current.keyword == StyleKeyword.Undefined
                ? current.value != DisplayStyle.None
                : element.resolvedStyle.display != DisplayStyle.None;
            if (isShown == shown) return;

            if (shown) element.Show();
            else element.Hide();
        }

        /// <summary>
        /// The full redraw run on each Changed. It does nothing until Bind has found the chrome.
        /// </summary>
        void Refresh()
        {
            if (_chrome == null) return;

            // "Hide UI" hides the chrome only.
            SetShown(_chrome, !_photoMode.UiHidden);

            PhotoSession session = _photoMode.Session;
            PhotoSession.Entry selected = session.Selected;
            // Ready needs a selected entry. Every later dereference of selected.Double is guarded
            // by ready through short-circuiting.
            bool ready = selected != null && selected.IsReady;

            _model.HasKerbals = session.Entries.Count > 0;
            _model.SelectedName = selected != null
                ? selected.Double.Source.Name.ToUpperInvariant()
                : "#MunShot/UI/NobodyIn";

            RefreshKerbals(session, selected);
            RefreshPoses(selected, ready);

            _helmet?.SetEnabled(ready);
            // Not ready: the helmet and visor boxes show as ticked and disabled, while helmet
            // lights show as unticked.
            _helmet?.SetValueWithoutNotify(!ready || selected.Double.HelmetOn);
            _visor?.SetEnabled(ready && selected.Double.HelmetOn);
            _visor?.SetValueWithoutNotify(!ready || selected.Double.VisorOn);
            _helmetLights?.SetEnabled(ready && selected.Double.HelmetOn);
            _helmetLights?.SetValueWithoutNotify(ready && selected.Double.LightsOn);

            MarkActive(_move, _photoMode.Manipulator.Mode == HandleMode.Move);
            MarkActive(_rotate, _photoMode.Manipulator.Mode == HandleMode.Rotate);
            // With a point light selected, the light move tool always shows as active, whatever
            // the manipulator mode.
            bool pointSelected = _photoMode.Lights.Selected?.Kind == PhotoLightKind.Point;
            MarkActive(_lightMove, pointSelected || _photoMode.Manipulator.Mode == HandleMode.Move);
            MarkActive(_lightRotate, _photoMode.Manipulator.Mode == HandleMode.Rotate);
            _angleSnap?.SetValueWithoutNotify(_photoMode.Manipulator.AngleSnap);

            PhotoCamera camera = _photoMode.Camera;
            MarkActive(_free, camera.Mode == PhotoCameraMode.Free);
            MarkActive(_orbit, camera.Mode == PhotoCameraMode.Orbit);
            _model.IsOrbiting = camera.Mode == PhotoCameraMode.Orbit;
            RefreshOrbitTargets(camera);

            _fieldOfView?.SetValueWithoutNotify(camera.FieldOfView);
            ShowFieldOfView();
            _fisheye?.SetValueWithoutNotify(_photoMode.Look.Fisheye);
            _model.FisheyeText = _photoMode.Look.Fisheye.ToString("P0", CultureInfo.CurrentCulture);
            _vignette?.SetValueWithoutNotify(_photoMode.Look.Vignette);
            _model.VignetteText = _photoMode.Look.Vignette.ToString("P0", CultureInfo.CurrentCulture);

            // The choice lists are rebuilt on every Refresh, so a language change also reaches the
            // selectors.
            if (_frameGuides != null)
            {
                _frameGuides.Shape = _photoMode.Capture.Crop;
                ShowChoice(_frameGrid, GridNames(), (int)_frameGuides.Grid);
                ShowChoice(_frameShape, ShapeNames(), (int)_photoMode.Capture.Crop);
            }

            RefreshFocus(_photoMode.Look);
            RefreshColor(_photoMode.Look);
            _model.FilterName = PhotoMode.FilterName(_photoMode.Look.Filter);
            RefreshInk(_photoMode.Look);
            RefreshLights(_photoMode.Lights);
            RefreshEffects(_photoMode.Effects);

            ShowHints(camera.Mode, _photoMode.Manipulator.IsDraggingBody);
        }

        /// <summary>
        /// Rebuilds all rows from scratch. An entry that is not ready gets an ellipsis after its
        /// name, and each row's buttons capture their own entry.
        /// </summary>
        void RefreshKerbals(PhotoSession session, PhotoSession.Entry selected)
        {
            if (_kerbalList == null) return;

            _kerbalList.Clear();
            foreach (PhotoSession.Entry entry in session.Entries)
            {
                var row = new VisualElement();
                row.AddToClassList("pm-item-row");

                Button select = Item(entry.IsReady ? entry.Double.Source.Name : entry.Double.Source.Name + "…", entry == selected,
                    () => _photoMode.Select(entry));

                var remove = new Button(() => _photoMode.Remove(entry)) { text = "×" };
                remove.AddToClassList("pm-remove");

                row.Add(select);
                row.Add(remove);
                _kerbalList.Add(row);
            }

            _model.RefreshCommands();
        }

        /// <summary>
        /// Does nothing without the pose-controls layout.
        /// </summary>
        void OpenPoseControls()
        {
            if (_poseControlsUxml == null) return;
            _poseControls ??= new PoseControlsWindow(_photoMode, _poseControlsUxml);
            _poseControls.Open();
        }

        /// <summary>
        /// When nothing is ready, jetpack and customize are disabled and unticked, and every pose
        /// button is disabled. The pose-controls button also needs customization turned on.
        /// </summary>
        void RefreshPoses(PhotoSession.Entry selected, bool ready)
        {
            _jetpack?.SetEnabled(ready);
            _jetpack?.SetValueWithoutNotify(ready && selected.Jetpack);

            bool customized = ready && selected.Customized;
            _customizePose?.SetEnabled(ready);
            _customizePose?.SetValueWithoutNotify(customized);
            _openPoseControls?.SetEnabled(customized && _poseControlsUxml != null);

            if (_poseList == null) return;

            _poseList.Clear();
            // When ready with no preset, the null choice matches current, so the no-pose row is
            // the one marked.
            PosePreset current = ready ? selected.Preset : null;
            foreach (PosePreset choice in _poseChoices)
            {
                Button button = Item(PoseLabel(choice), ready && choice == current, () => _photoMode.HoldPreset(choice));
                button.SetEnabled(ready);
                _poseList.Add(button);
            }
        }

        /// <summary>
        /// Rebuilds one row per orbit target and marks the row equal to the camera's current
        /// target.
        /// </summary>
        void RefreshOrbitTargets(PhotoCamera camera)
        {
            if (_orbitList == null) return;

            _orbitList.Clear();
            foreach (OrbitTarget target in _photoMode.OrbitTargets)
            {
                _orbitList.Add(Item(target.Name, camera.Target == target, () => _photoMode.SetOrbitTarget(target)));
            }
        }

        /// <summary>
        /// A list row button with the pm-item class and the selected class set as given.
        /// </summary>
        static Button Item(string text, bool selected, Action clicked)
        {
            var button = new Button(clicked) { text = text };
            button.AddToClassList("pm-item");
            button.EnableInClassList(SelectedClass, selected);
            return button;
        }

        /// <summary>
        /// Sets or clears both the active and selected classes together, and ignores a null
        /// element.
        /// </summary>
        static void MarkActive(VisualElement element, bool active)
        {
            element?.EnableInClassList(ActiveClass, active);
            element?.EnableInClassList(SelectedClass, active);
        }

        /// <summary>A selectable row per member of <paramref name="set"/>, with a remove button.</summary>
        static void RefreshPlaceables<T>(VisualElement list, PlaceableSet<T> set, Func<T, string> name,
            Action<T> select, Action<T> remove) where T : class, IMarkedPlaceable
        {
            // Clears and rebuilds the list, marking the set's selected member. Each row captures
            // its own item for select and remove.
            if (list == null) return;

            list.Clear();
            foreach (T item in set.All)
            {
                var row = new VisualElement();
                row.AddToClassList("pm-item-row");

                Button pick = Item(name(item), item == set.Selected, () => select(item));

                var removeButton = new Button(() => remove(item)) { text = "×" };
                removeButton.AddToClassList("pm-remove");

                row.Add(pick);
                row.Add(removeButton);
                list.Add(row);
            }
        }

        /// <summary>
        /// Example of the log mapping: with limits 0.1 and 100, brightness 1 gives a slider
        /// position of log(10)/log(1000) = 1/3, and ValueAt(1/3) gives 0.1 × 1000^(1/3) = 1 back.
        /// </summary>
        void RefreshLights(PhotoLights lights)
        {
            _model.HasLights = lights.All.Count > 0;
            RefreshPlaceables(_lightList, lights, PhotoMode.LightName, _photoMode.SelectLight, _photoMode.RemoveLight);

            PhotoLight light = lights.Selected;
            _model.HasSelectedLight = light != null;
            _model.IsSpotLight = light?.Kind == PhotoLightKind.Spot;
            // With no selection, forgetting _colorShownFor makes the next selected light push its
            // color again.
            if (light == null)
            {
                _colorShownFor = null;
                return;
            }

            _model.SelectedLightName = PhotoMode.LightName(light).ToUpper(CultureInfo.CurrentCulture);
            MarkActive(_pointLight, light.Kind == PhotoLightKind.Point);
            MarkActive(_spotLight, light.Kind == PhotoLightKind.Spot);

            // Only set for a different light, so the picker isn't reset while it is in use.
            if (_lightColor != null && _colorShownFor != light)
            {
                _colorShownFor = light;
                _lightColor.value = light.Color;
            }

            _lightBrightness?.SetValueWithoutNotify(SliderAt(light.Brightness, PhotoLight.MinBrightness, PhotoLight.MaxBrightness));
            _lightRange?.SetValueWithoutNotify(SliderAt(light.Range, PhotoLight.MinRange, PhotoLight.MaxRange));
            _spotAngle?.SetValueWithoutNotify(light.SpotAngle);
            _kerbalsOnly?.SetValueWithoutNotify(light.KerbalsOnly);

            // Below 10 one decimal is shown and at 10 or more none, so 2.5 shows as "2.5" and 12.3
            // as "12".
            _model.LightBrightnessText = light.Brightness.ToString(light.Brightness < 10f ? "0.0" : "0", CultureInfo.CurrentCulture);
            _model.LightRangeText = light.Range.ToString("0", CultureInfo.CurrentCulture) + " " + Units.SymbolMeters;
            _model.SpotAngleText = light.SpotAngle.ToString("0", CultureInfo.CurrentCulture) + Units.SymbolDegree;
        }

        /// <summary>
        /// Rebuilds the effect list, then loads the selected effect's moment and size. With nothing
        /// selected, the slider values are left as they were.
        /// </summary>
        void RefreshEffects(PhotoEffects effects)
        {
            _model.HasEffects = effects.All.Count > 0;
            RefreshPlaceables(_effectList, effects, PhotoMode.EffectName, _photoMode.SelectEffect,
                _photoMode.RemoveEffect);

            PhotoEffect effect = effects.Selected;
            _model.HasSelectedEffect = effect != null;
            if (effect == null) return;

            _model.SelectedEffectName = PhotoMode.EffectName(effect).ToUpper(CultureInfo.CurrentCulture);
            if (_effectMoment != null)
            {
                // Set every time, not only at build time: each effect has its own length.
                _effectMoment.lowValue = 0f;
                _effectMoment.highValue = effect.MaxMoment;
                _effectMoment.SetValueWithoutNotify(effect.Moment);
            }

            // A size of 0.5 shows as "×0.50" and a size of 2 as "×2.0".
            _effectSize?.SetValueWithoutNotify(SliderAt(effect.Size, PhotoEffect.MinSize, PhotoEffect.MaxSize));
            _model.EffectMomentText = effect.Moment.ToString("0.00", CultureInfo.CurrentCulture) + " " + Units.SymbolSeconds;
            _model.EffectSizeText = "×" + effect.Size.ToString(effect.Size < 1f ? "0.00" : "0.0", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// The color sliders are linear, so the stored values go in unchanged, unlike the
        /// log-mapped light and focus sliders.
        /// </summary>
        void RefreshColor(PhotoLook look)
        {
            _exposure?.SetValueWithoutNotify(look.Exposure);
            _contrast?.SetValueWithoutNotify(look.Contrast);
            _saturation?.SetValueWithoutNotify(look.Saturation);
            _warmth?.SetValueWithoutNotify(look.Warmth);

            _model.ExposureText = Signed(look.Exposure, "0.0");
            _model.ContrastText = Signed(look.Contrast, "0");
            _model.SaturationText = Signed(look.Saturation, "0");
            _model.WarmthText = Signed(look.Warmth, "0");
            _model.RefreshCommands();
        }

        /// <summary>
        /// Adds a plus sign only to a positive value whose text is not just the zero text. With
        /// "0.0", 0.04 shows as "0.0", 1.5 shows as "+1.5" and -2 stays "-2.0".
        /// </summary>
        static string Signed(float value, string format)
        {
            string text = value.ToString(format, CultureInfo.CurrentCulture);
            return value > 0f && text != 0f.ToString(format, CultureInfo.CurrentCulture) ? "+" + text : text;
        }

        void RefreshFocus(PhotoLook look)
        {
            _depthOfField?.SetValueWithoutNotify(look.DepthOfField);
            _focusDistance?.SetValueWithoutNotify(SliderAt(look.FocusDistance, PhotoLook.MinFocusDistance, PhotoLook.MaxFocusDistance));
            // Uses the same reversed limits as ApertureAt, so the slider and the written value
            // agree.
            _blur?.SetValueWithoutNotify(SliderAt(look.Aperture, PhotoLook.MaxAperture, PhotoLook.MinAperture));
            _model.FocusDistanceText = FocusDistanceText(look.FocusDistance);
            // "0.#" drops a trailing zero, so 2.8 shows as "f/2.8" and 8 as "f/8".
            _model.ApertureText = "f/" + look.Aperture.ToString("0.#", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Infinity shows as the infinity sign. Below 10 m one decimal is shown, so 4.5 shows as
        /// "4.5 m" and 25 as "25 m".
        /// </summary>
        static string FocusDistanceText(float metres)
            => float.IsPositiveInfinity(metres)
                ? "∞"
                : metres.ToString(metres < 10f ? "0.0" : "0", CultureInfo.CurrentCulture) + " " + Units.SymbolMeters;

        // Logarithmic; the far end of the slider is infinity.
        static float FocusDistanceAt(float slider)
            => slider >= 1f ? float.PositiveInfinity : ValueAt(slider, PhotoLook.MinFocusDistance, PhotoLook.MaxFocusDistance);

        /// <summary>
        /// Reversed limits: slider 0 gives MaxAperture and slider 1 gives MinAperture.
        /// </summary>
        static float ApertureAt(float slider) => ValueAt(slider, PhotoLook.MaxAperture, PhotoLook.MinAperture);

        // 0..1 → from..to along a log curve: every one of these spans an order of magnitude or
        // two, and a linear slider puts the normal range in its last quarter.
        static float ValueAt(float slider, float from, float to)
            => from * Mathf.Pow(to / from, Mathf.Clamp01(slider));

        /// <summary>
        /// Inverse of ValueAt, clamped to 0 to 1. Infinity maps to the far end, matching
        /// FocusDistanceAt.
        /// </summary>
        static float SliderAt(float value, float from, float to)
            => float.IsPositiveInfinity(value) ? 1f : Mathf.Clamp01(Mathf.Log(value / from) / Mathf.Log(to / from));

        /// <summary>
        /// Rounds to whole degrees.
        /// </summary>
        void ShowFieldOfView()
            => _model.FieldOfViewText = _photoMode.Camera.FieldOfView.ToString("0", CultureInfo.CurrentCulture) + Units.SymbolDegree;

        /// <summary>
        /// Lists Kerbals not yet in the photo, in two sections. The second section's separator
        /// appears only if the first section added something. The menu drops down under the
        /// bring-in button.
        /// </summary>
        void OpenKerbalMenu()
        {
            var menu = new GenericDropdownMenu();
            bool any = AddSection(menu, "MunShot/UI/InThisScene", _photoMode.NotYetIn(_photoMode.Kerbals.InScene).ToList(), false);
            any |= AddSection(menu, "MunShot/UI/Elsewhere", _photoMode.NotYetIn(_photoMode.Kerbals.Elsewhere).ToList(), any);

            // With no candidates, a disabled line explains why. It says no Kerbals if the roster
            // is empty, and otherwise that everyone is already in.
            if (!any)
                menu.AddDisabledItem(Localization.Translate(_photoMode.Kerbals.Count == 0
                    ? "MunShot/UI/NoKerbals"
                    : "MunShot/UI/EveryoneIsIn"), false);

            menu.DropDown(_bringIn.worldBound, _bringIn, DropdownMenuSizeMode.Auto);
        }

        /// <summary>
        /// Groups follow enum order, each with a disabled heading and separators between groups.
        /// Kinds are listed under the group their spec names. A group with no kinds still shows its
        /// heading.
        /// </summary>
        void OpenEffectMenu()
        {
            if (_addEffect == null) return;

            var menu = new GenericDropdownMenu();
            var kinds = (PhotoEffectKind[])Enum.GetValues(typeof(PhotoEffectKind));
            bool first = true;

            foreach (PhotoEffectGroup group in (PhotoEffectGroup[])Enum.GetValues(typeof(PhotoEffectGroup)))
            {
                if (!first) menu.AddSeparator(string.Empty);
                first = false;

                menu.AddDisabledItem(Localization.Translate(PhotoEffectSpec.GroupNameKey(group)), false);
                foreach (PhotoEffectKind kind in kinds)
                {
                    if (PhotoEffectSpec.Of(kind).Group != group) continue;

                    menu.AddItem(PhotoMode.EffectKindName(kind), false, () => _photoMode.AddEffect(kind));
                }
            }

            menu.DropDown(_addEffect.worldBound, _addEffect, DropdownMenuSizeMode.Auto);
        }

        /// <summary>A popup of every filter, with the current one checked.</summary>
        void OpenFilterMenu()
        {
            // Lists every PhotoFilter in enum order and ticks the current one.
            if (_chooseFilter == null) return;

            var menu = new GenericDropdownMenu();
            foreach (PhotoFilter filter in (PhotoFilter[])Enum.GetValues(typeof(PhotoFilter)))
            {
                menu.AddItem(PhotoMode.FilterName(filter), filter == _photoMode.Look.Filter, () => _photoMode.SetFilter(filter));
            }

            menu.DropDown(_chooseFilter.worldBound, _chooseFilter, DropdownMenuSizeMode.Auto);
        }

        /// <summary>
        /// Populates a menu with one group of Kerbals under its own heading.
        /// A disabled item serves as the heading: GenericDropdownMenu has no section title.
        /// </summary>
        bool AddSection(GenericDropdownMenu menu, string headingKey, List<KerbalCandidate> candidates, bool separate)
        {
            // An empty group adds nothing and returns false, so the caller knows whether the next
            // section needs a separator.
            if (candidates.Count == 0) return false;

            if (separate) menu.AddSeparator(string.Empty);
            menu.AddDisabledItem(Localization.Translate(headingKey), false);

            foreach (KerbalCandidate candidate in candidates)
            {
                menu.AddItem(candidate.Name, false, () => _photoMode.Bring(candidate));
            }

            return true;
        }

        /// <summary>
        /// Null goes first so the no-pose row stays at the top. The presets are then sorted with
        /// the localization's name order.
        /// </summary>
        void ListPoses()
        {
            _poseChoices.Clear();
            _poseChoices.Add(null);
            _poseChoices.AddRange(_photoMode.Presets.OrderBy(preset => preset.DisplayName, Localization.NameOrder));
        }

        /// <summary>
        /// The null choice gets the translated no-pose label.
        /// </summary>
        static string PoseLabel(PosePreset preset) => preset != null ? preset.DisplayName : Localization.Translate("MunShot/UI/NoPose");

        void ShowHints(PhotoCameraMode mode, bool dragging)
        {
            // The last mode and dragging pair is cached, so rows are rebuilt only when it changes
            // or _hintsFor has been cleared.
            if (_hints == null || _hintsFor == (mode, dragging)) return;

            _hintsFor = (mode, dragging);
            _hints.Clear();

            // While dragging a body only the three drag hints are shown; the camera hints are left
            // out.
            if (dragging)
            {
                AddHint("MunShot/UI/HintTurn", Localization.Translate("MunShot/UI/KeyRightMouse"));
                AddHint("MunShot/UI/HintLean", Key(MunShotSettings.TiltWhileDragging));
                AddHint("MunShot/UI/HintTip", Key(MunShotSettings.TiltWhileDragging), Key(MunShotSettings.TipWhileDragging));
                return;
            }

            if (mode == PhotoCameraMode.Free)
            {
                AddHint("MunShot/UI/HintFly", Key(MunShotSettings.Forward), Key(MunShotSettings.Left), Key(MunShotSettings.Back), Key(MunShotSettings.Right));
                AddHint("MunShot/UI/HintLook", Localization.Translate("MunShot/UI/KeyRightMouse"));
                AddHint("MunShot/UI/HintUpDown", Localization.Translate("MunShot/UI/KeyWheel"));
            }
            else
            {
                AddHint("MunShot/UI/HintCircle", Localization.Translate("MunShot/UI/KeyRightMouse"));
                AddHint("MunShot/UI/HintCloser", Localization.Translate("MunShot/UI/KeyWheel"));
            }

            AddHint("MunShot/UI/HintRoll", Key(MunShotSettings.RollLeft), Key(MunShotSettings.RollRight));
            AddHint("MunShot/UI/HintLevel", Key(MunShotSettings.LevelHorizon));
            AddHint("MunShot/UI/HintSelectSeveral", Localization.Translate("MunShot/UI/KeyDrag"));
            AddHint("MunShot/UI/HintRemove", Key(MunShotSettings.RemoveKerbal));
            AddHint("MunShot/UI/HintHideUi", Key(MunShotSettings.HideUi));
            AddHint("MunShot/UI/HintTakePhoto", ScreenshotKey());
            AddHint("MunShot/UI/HintExit", Shortcut(MunShotSettings.TogglePhotoMode));
        }

        /// <summary>
        /// Each key becomes a chip label, followed by the translated action label, all in one row
        /// added to _hints.
        /// </summary>
        void AddHint(string actionKey, params string[] keys)
        {
            var row = new VisualElement();
            row.AddToClassList("pm-hint");

            foreach (string key in keys)
            {
                var chip = new Label(key);
                chip.AddToClassList("pm-key");
                row.Add(chip);
            }

            var action = new Label(Localization.Translate(actionKey));
            action.AddToClassList("pm-action");
            row.Add(action);

            _hints.Add(row);
        }

        /// <summary>
        /// Shows the bind's key code by its display name.
        /// </summary>
        static string Key(KeyBind key) => KeyName(key.Code);

        /// <summary>
        /// Null modifiers count as none. For example, LeftControl with main P gives the translated
        /// Ctrl name followed by " + P".
        /// </summary>
        static string Shortcut(KeyboardShortcut shortcut)
        {
            var parts = new List<string>();
            foreach (KeyCode modifier in shortcut.Modifiers ?? [])
                parts.Add(KeyName(modifier));

            parts.Add(KeyName(shortcut.Main));
            return string.Join(" + ", parts);
        }

        /// <summary>
        /// Shift, Ctrl and Alt map to one translated name whichever side is pressed. Space, Enter
        /// and Esc are translated. Other keys fall through to name rewriting.
        /// </summary>
        static string KeyName(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.LeftShift:
                case KeyCode.RightShift:
                    return Localization.Translate("MunShot/UI/KeyShift");
                case KeyCode.LeftControl:
                case KeyCode.RightControl:
                    return Localization.Translate("MunShot/UI/KeyCtrl");
                case KeyCode.LeftAlt:
                case KeyCode.RightAlt:
                    return Localization.Translate("MunShot/UI/KeyAlt");
                case KeyCode.Space:
                    return Localization.Translate("MunShot/UI/KeySpace");
                case KeyCode.Return:
                    return Localization.Translate("MunShot/UI/KeyEnter");
                case KeyCode.Escape:
                    return Localization.Translate("MunShot/UI/KeyEsc");
                default:
                    string name = key.ToString();

                    // Unity names the digit row Alpha1 and so on, where the player sees a 1;
                    // keypad keys get a localized name around their digit or symbol.
                    if (name.StartsWith("Alpha", StringComparison.Ordinal) && name.Length == 6) return name.Substring(5);
                    // "Keypad5" passes "5" into the translated numpad format, and "KeypadPlus"
                    // passes "Plus".
                    if (name.StartsWith("Keypad", StringComparison.Ordinal))
                        return Localization.Format("MunShot/UI/KeyNumpad", name.Substring(6));

                    return name;
            }
        }

        /// <summary>The game's own screenshot binding, or F1 if it can't be read.</summary>
        static string ScreenshotKey()
            => GameManager.Instance?.Game?.Input?.Global.TakeScreenshot
                   ?.GetBindingDisplayString(InputBinding.DisplayStringOptions.DontIncludeInteractions) is { Length: > 0 } bound
                ? bound
                : "F1";

        /// <summary>
        /// Localization key for each tab's page title. ShowTab indexes it directly, so every tab it
        /// is given must appear here.
        /// </summary>
        static readonly Dictionary<PhotoModeTab, string> TabNames = new()
        {
            [PhotoModeTab.Kerbals] = "MunShot/UI/Kerbals",
            [PhotoModeTab.Pose] = "MunShot/UI/Pose",
            [PhotoModeTab.Camera] = "MunShot/UI/Camera",
            [PhotoModeTab.Color] = "MunShot/UI/Color",
            [PhotoModeTab.Filters] = "MunShot/UI/Filters",
            [PhotoModeTab.Light] = "MunShot/UI/Light",
            [PhotoModeTab.Fx] = "MunShot/UI/Fx"
        };
    }
}
