/*
 * Exposes photo-mode actions as RelayCommands and display state as bindable properties for a UI
 * Toolkit panel. The constructor wires each command either to a callback the owner supplies
 * (switching tabs, or opening the kerbal, effect and filter menus) or straight to a method on the
 * PhotoMode instance. Four commands carry can-execute checks that read PhotoMode state, and the
 * owner calls RefreshCommands to have them re-evaluated after that state changes. Every other
 * property is a plain backing-field value pushed in from outside through SetField, and no member
 * of the class reads PhotoMode to fill them.
 */
using System;
using System.Linq;
using MunShot.Cameras;
using MunShot.Lighting;
using MunShot.Posing;
using UitkForKsp2.MVVM.Core;
using UitkForKsp2.MVVM.Commands;
using Unity.Properties;

namespace MunShot.UI
{
    // CreateProperty marks the properties the running UI reads. Unity's
    // binding system caches which properties it can reach, so a property
    // unmarked here compiles cleanly and then simply shows nothing.
    internal class PhotoModeViewModel : ViewModelBase
    {
        /// <summary>
        /// Used only by CanBringIn. The constructor's lambdas and method groups capture the
        /// photoMode parameter instead, but both refer to the same object, so a change to one is
        /// seen by the other.
        /// </summary>
        private readonly PhotoMode _photoMode;
        /// <summary>
        /// These two backing fields sit up here rather than beside their properties. Like every
        /// string field in the class, they start empty rather than null, so a bound label shows
        /// nothing until the owner pushes a value.
        /// </summary>
        private string _effectMomentText = string.Empty;
        private string _effectSizeText = string.Empty;

        /// <summary>
        /// All five arguments are required. The checks run in parameter order, so when several are
        /// null the exception names the first of them. Every check runs before any command is
        /// created.
        /// </summary>
        public PhotoModeViewModel(
            PhotoMode photoMode,
            Action<PhotoModeTab> showTab,
            Action openKerbalMenu,
            Action openEffectMenu,
            Action openFilterMenu)
        {
            // The throw expression stores the reference and rejects null in one step. The four
            // callbacks are checked separately below because they are only captured by lambdas and
            // never stored in a field.
            _photoMode = photoMode ?? throw new ArgumentNullException(nameof(photoMode));
            if (showTab == null)
            {
                throw new ArgumentNullException(nameof(showTab));
            }
            if (openKerbalMenu == null)
            {
                throw new ArgumentNullException(nameof(openKerbalMenu));
            }
            if (openEffectMenu == null)
            {
                throw new ArgumentNullException(nameof(openEffectMenu));
            }
            if (openFilterMenu == null)
            {
                throw new ArgumentNullException(nameof(openFilterMenu));
            }

            // Each tab command captures showTab and passes a fixed PhotoModeTab value. With no
            // can-execute predicate these seven commands are always enabled, and the owner's
            // callback decides what showing a tab means.
            ShowKerbalsCommand = new RelayCommand(
                () => showTab(PhotoModeTab.Kerbals));

            ShowPoseCommand = new RelayCommand(
                () => showTab(PhotoModeTab.Pose));

            ShowCameraCommand = new RelayCommand(
                () => showTab(PhotoModeTab.Camera));

            ShowColorCommand = new RelayCommand(
                () => showTab(PhotoModeTab.Color));

            ShowFiltersCommand = new RelayCommand(
                () => showTab(PhotoModeTab.Filters));

            ShowLightCommand = new RelayCommand(
                () => showTab(PhotoModeTab.Light));

            ShowFxCommand = new RelayCommand(
                () => showTab(PhotoModeTab.Fx));

            // Adding an effect opens a menu instead of adding one directly. The button is enabled
            // only while Effects.CanAdd is true, and RefreshCommands re-checks that value.
            AddEffectCommand = new RelayCommand(
                openEffectMenu,
                () => photoMode.Effects.CanAdd);

            // Unlike effects, a light is added directly by a method group bound to this photoMode
            // instance. It shares the same enabled rule, reading Lights.CanAdd, and is also
            // refreshed by RefreshCommands.
            AddLightCommand = new RelayCommand(
                photoMode.AddLight,
                () => photoMode.Lights.CanAdd);

            // Point and spot commands hand ChangeLight a lambda that only sets Kind on the light
            // it receives. Which light that is gets decided inside ChangeLight, not here.
            PointLightCommand = new RelayCommand(
                () => photoMode.ChangeLight(
                    light => light.Kind = PhotoLightKind.Point));

            SpotLightCommand = new RelayCommand(
                () => photoMode.ChangeLight(
                    light => light.Kind = PhotoLightKind.Spot));

            // Opens the kerbal menu only when CanBringIn finds at least one kerbal still
            // available. The check is re-run through RefreshCommands.
            BringInCommand = new RelayCommand(
                openKerbalMenu,
                CanBringIn);

            // Move and rotate differ only in the HandleMode passed to SetTool. Neither has an
            // enabled check.
            MoveToolCommand = new RelayCommand(
                () => photoMode.SetTool(HandleMode.Move));

            RotateToolCommand = new RelayCommand(
                () => photoMode.SetTool(HandleMode.Rotate));

            // Snap, stand-upright and focus are bound as method groups with no predicate, so they
            // stay enabled even with nothing selected. Whatever happens then is left to PhotoMode.
            SnapToSurfaceCommand = new RelayCommand(photoMode.SnapToSurface);

            StandUprightCommand = new RelayCommand(photoMode.StandUpright);

            // Free and orbit differ only in the PhotoCameraMode passed. The IsOrbiting property
            // below is not updated by these commands; the owner sets it.
            FreeCameraCommand = new RelayCommand(
                () => photoMode.SetCameraMode(PhotoCameraMode.Free));

            OrbitCameraCommand = new RelayCommand(
                () => photoMode.SetCameraMode(PhotoCameraMode.Orbit));

            FocusOnSelectedCommand = new RelayCommand(photoMode.FocusOnSelected);

            // Reset is enabled only while Look.ColorChanged reports a change, so the button greys
            // out once the colour is back at its default after a refresh.
            ResetColorCommand = new RelayCommand(
                photoMode.ResetColor,
                () => photoMode.Look.ColorChanged);

            // Opens the filter menu through the owner's callback and is always enabled.
            ChooseFilterCommand = new RelayCommand(openFilterMenu);

            // The four ink commands differ only in the InkLook value. IsInk, IsCel and HasLines
            // are not touched here and must be pushed by the owner.
            ClassicInkCommand = new RelayCommand(
                () => photoMode.SetInkLook(InkLook.Classic));

            BlueprintInkCommand = new RelayCommand(
                () => photoMode.SetInkLook(InkLook.Blueprint));

            SepiaInkCommand = new RelayCommand(
                () => photoMode.SetInkLook(InkLook.Sepia));

            ChalkInkCommand = new RelayCommand(
                () => photoMode.SetInkLook(InkLook.Chalk));

            // Bound as a method group with no predicate, so the photo button is always enabled.
            TakePhotoCommand = new RelayCommand(photoMode.TakePhoto);
        }

        /// <summary>
        /// Every command property is get-only and assigned exactly once in the constructor, so
        /// bindings can read it once and keep the same instance.
        /// </summary>
        [CreateProperty]
        public RelayCommand ShowKerbalsCommand { get; }

        [CreateProperty]
        public RelayCommand ShowPoseCommand { get; }

        [CreateProperty]
        public RelayCommand ShowCameraCommand { get; }

        [CreateProperty]
        public RelayCommand ShowColorCommand { get; }

        [CreateProperty]
        public RelayCommand ShowFiltersCommand { get; }

        [CreateProperty]
        public RelayCommand ShowLightCommand { get; }

        [CreateProperty]
        public RelayCommand ShowFxCommand { get; }

        [CreateProperty]
        public RelayCommand AddEffectCommand { get; }

        [CreateProperty]
        public RelayCommand AddLightCommand { get; }

        [CreateProperty]
        public RelayCommand PointLightCommand { get; }

        [CreateProperty]
        public RelayCommand SpotLightCommand { get; }

        [CreateProperty]
        public RelayCommand ResetColorCommand { get; }

        [CreateProperty]
        public RelayCommand ChooseFilterCommand { get; }

        [CreateProperty]
        public RelayCommand ClassicInkCommand { get; }

        [CreateProperty]
        public RelayCommand BlueprintInkCommand { get; }

        [CreateProperty]
        public RelayCommand SepiaInkCommand { get; }

        [CreateProperty]
        public RelayCommand ChalkInkCommand { get; }

        [CreateProperty]
        public RelayCommand BringInCommand { get; }

        [CreateProperty]
        public RelayCommand MoveToolCommand { get; }

        [CreateProperty]
        public RelayCommand RotateToolCommand { get; }

        [CreateProperty]
        public RelayCommand SnapToSurfaceCommand { get; }

        [CreateProperty]
        public RelayCommand StandUprightCommand { get; }

        [CreateProperty]
        public RelayCommand FreeCameraCommand { get; }

        [CreateProperty]
        public RelayCommand OrbitCameraCommand { get; }

        [CreateProperty]
        public RelayCommand FocusOnSelectedCommand { get; }

        [CreateProperty]
        public RelayCommand TakePhotoCommand { get; }

        /// <summary>
        /// These are exactly the four commands built with a can-execute predicate; the rest have
        /// none to re-check. This is the only place the class asks for re-evaluation. A predicate
        /// added to another command needs a matching call here, or its enabled state will not
        /// follow PhotoMode.
        /// </summary>
        public void RefreshCommands()
        {
            BringInCommand.RaiseCanExecuteChanged();
            ResetColorCommand.RaiseCanExecuteChanged();
            AddLightCommand.RaiseCanExecuteChanged();
            AddEffectCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// The result is true when either kerbal list still has someone not yet in the scene.
        /// Example: if every kerbal in InScene is already placed but Elsewhere holds one that is
        /// not, the first Any is false and the second is true. Because of the short-circuit,
        /// Elsewhere is only filtered when InScene yields nobody.
        /// </summary>
        private bool CanBringIn()
        {
            return _photoMode.NotYetIn(_photoMode.Kerbals.InScene).Any()
                || _photoMode.NotYetIn(_photoMode.Kerbals.Elsewhere).Any();
        }

        /// <summary>
        /// From here on each backing field sits directly above its property. Bool fields start
        /// false, so flags such as HasKerbals read false until the owner sets them.
        /// </summary>
        private bool _hasKerbals;

        [CreateProperty]
        public bool HasKerbals
        {
            get
            {
                return _hasKerbals;
            }
            set
            {
                // Passing nameof rather than a literal keeps the reported name in step with the
                // property if it is renamed. The same pattern is used by every setter below.
                SetField(ref _hasKerbals, value, nameof(HasKerbals));
            }
        }

        private string _pageTitle = string.Empty;

        /// <summary>
        /// Like every text property in this class, PageTitle holds a ready-made string. No
        /// formatting or number conversion happens here; callers supply the final display text.
        /// </summary>
        [CreateProperty]
        public string PageTitle
        {
            get
            {
                return _pageTitle;
            }
            set
            {
                SetField(ref _pageTitle, value, nameof(PageTitle));
            }
        }

        private string _selectedName = string.Empty;

        [CreateProperty]
        public string SelectedName
        {
            get
            {
                return _selectedName;
            }
            set
            {
                SetField(ref _selectedName, value, nameof(SelectedName));
            }
        }

        private bool _isOrbiting;

        /// <summary>
        /// Set by the owner, not derived from the camera commands. If it is not updated after
        /// OrbitCameraCommand or FreeCameraCommand runs, the bound view shows a stale mode.
        /// </summary>
        [CreateProperty]
        public bool IsOrbiting
        {
            get
            {
                return _isOrbiting;
            }
            set
            {
                SetField(ref _isOrbiting, value, nameof(IsOrbiting));
            }
        }

        private string _fieldOfViewText = string.Empty;

        [CreateProperty]
        public string FieldOfViewText
        {
            get
            {
                return _fieldOfViewText;
            }
            set
            {
                SetField(ref _fieldOfViewText, value, nameof(FieldOfViewText));
            }
        }

        private string _fisheyeText = string.Empty;

        [CreateProperty]
        public string FisheyeText
        {
            get
            {
                return _fisheyeText;
            }
            set
            {
                SetField(ref _fisheyeText, value, nameof(FisheyeText));
            }
        }

        private string _vignetteText = string.Empty;

        [CreateProperty]
        public string VignetteText
        {
            get
            {
                return _vignetteText;
            }
            set
            {
                SetField(ref _vignetteText, value, nameof(VignetteText));
            }
        }

        private bool _hasLights;

        [CreateProperty]
        public bool HasLights
        {
            get
            {
                return _hasLights;
            }
            set
            {
                SetField(ref _hasLights, value, nameof(HasLights));
            }
        }

        /// <summary>
        /// HasLights and HasSelectedLight are separate flags, so lights can exist with none
        /// selected. The owner must keep both, plus IsSpotLight and the light texts, consistent
        /// with each other.
        /// </summary>
        private bool _hasSelectedLight;

        [CreateProperty]
        public bool HasSelectedLight
        {
            get
            {
                return _hasSelectedLight;
            }
            set
            {
                SetField(ref _hasSelectedLight, value, nameof(HasSelectedLight));
            }
        }

        private bool _isSpotLight;

        /// <summary>
        /// Not updated by PointLightCommand or SpotLightCommand; the owner pushes the selected
        /// light's kind here after the change.
        /// </summary>
        [CreateProperty]
        public bool IsSpotLight
        {
            get
            {
                return _isSpotLight;
            }
            set
            {
                SetField(ref _isSpotLight, value, nameof(IsSpotLight));
            }
        }

        /// <summary>
        /// IsInk, IsCel and HasLines are independent booleans. The class does not enforce that only
        /// one look is active; that rule, if any, lives with whoever sets them.
        /// </summary>
        private bool _isInk;

        [CreateProperty]
        public bool IsInk
        {
            get
            {
                return _isInk;
            }
            set
            {
                SetField(ref _isInk, value, nameof(IsInk));
            }
        }

        private bool _isCel;

        [CreateProperty]
        public bool IsCel
        {
            get
            {
                return _isCel;
            }
            set
            {
                SetField(ref _isCel, value, nameof(IsCel));
            }
        }

        private bool _hasLines;

        [CreateProperty]
        public bool HasLines
        {
            get
            {
                return _hasLines;
            }
            set
            {
                SetField(ref _hasLines, value, nameof(HasLines));
            }
        }

        private string _lineDetailText = string.Empty;

        [CreateProperty]
        public string LineDetailText
        {
            get
            {
                return _lineDetailText;
            }
            set
            {
                SetField(ref _lineDetailText, value, nameof(LineDetailText));
            }
        }

        private string _shadeText = string.Empty;

        [CreateProperty]
        public string ShadeText
        {
            get
            {
                return _shadeText;
            }
            set
            {
                SetField(ref _shadeText, value, nameof(ShadeText));
            }
        }

        private string _selectedLightName = string.Empty;

        [CreateProperty]
        public string SelectedLightName
        {
            get
            {
                return _selectedLightName;
            }
            set
            {
                SetField(ref _selectedLightName, value, nameof(SelectedLightName));
            }
        }

        private string _lightBrightnessText = string.Empty;

        [CreateProperty]
        public string LightBrightnessText
        {
            get
            {
                return _lightBrightnessText;
            }
            set
            {
                SetField(ref _lightBrightnessText, value, nameof(LightBrightnessText));
            }
        }

        private string _lightRangeText = string.Empty;

        [CreateProperty]
        public string LightRangeText
        {
            get
            {
                return _lightRangeText;
            }
            set
            {
                SetField(ref _lightRangeText, value, nameof(LightRangeText));
            }
        }

        private string _spotAngleText = string.Empty;

        [CreateProperty]
        public string SpotAngleText
        {
            get
            {
                return _spotAngleText;
            }
            set
            {
                SetField(ref _spotAngleText, value, nameof(SpotAngleText));
            }
        }

        /// <summary>
        /// HasEffects and HasSelectedEffect mirror the light flags: effects can exist with none
        /// selected, and both are pushed from outside.
        /// </summary>
        private bool _hasEffects;

        [CreateProperty]
        public bool HasEffects
        {
            get
            {
                return _hasEffects;
            }
            set
            {
                SetField(ref _hasEffects, value, nameof(HasEffects));
            }
        }

        private bool _hasSelectedEffect;

        [CreateProperty]
        public bool HasSelectedEffect
        {
            get
            {
                return _hasSelectedEffect;
            }
            set
            {
                SetField(ref _hasSelectedEffect, value, nameof(HasSelectedEffect));
            }
        }

        private string _selectedEffectName = string.Empty;

        [CreateProperty]
        public string SelectedEffectName
        {
            get
            {
                return _selectedEffectName;
            }
            set
            {
                SetField(ref _selectedEffectName, value, nameof(SelectedEffectName));
            }
        }

        /// <summary>
        /// Backed by the field declared at the top of the class rather than one beside it, as is
        /// EffectSizeText below.
        /// </summary>
        [CreateProperty]
        public string EffectMomentText
        {
            get
            {
                return _effectMomentText;
            }
            set
            {
                SetField(ref _effectMomentText, value, nameof(EffectMomentText));
            }
        }

        [CreateProperty]
        public string EffectSizeText
        {
            get
            {
                return _effectSizeText;
            }
            set
            {
                SetField(ref _effectSizeText, value, nameof(EffectSizeText));
            }
        }

        /// <summary>
        /// Exposure, contrast, saturation and warmth are four independent text values.
        /// ResetColorCommand does not clear them, so the owner re-pushes them after a reset.
        /// </summary>
        private string _exposureText = string.Empty;

        [CreateProperty]
        public string ExposureText
        {
            get
            {
                return _exposureText;
            }
            set
            {
                SetField(ref _exposureText, value, nameof(ExposureText));
            }
        }

        private string _contrastText = string.Empty;

        [CreateProperty]
        public string ContrastText
        {
            get
            {
                return _contrastText;
            }
            set
            {
                SetField(ref _contrastText, value, nameof(ContrastText));
            }
        }

        private string _saturationText = string.Empty;

        [CreateProperty]
        public string SaturationText
        {
            get
            {
                return _saturationText;
            }
            set
            {
                SetField(ref _saturationText, value, nameof(SaturationText));
            }
        }

        private string _warmthText = string.Empty;

        [CreateProperty]
        public string WarmthText
        {
            get
            {
                return _warmthText;
            }
            set
            {
                SetField(ref _warmthText, value, nameof(WarmthText));
            }
        }

        private string _filterName = string.Empty;

        [CreateProperty]
        public string FilterName
        {
            get
            {
                return _filterName;
            }
            set
            {
                SetField(ref _filterName, value, nameof(FilterName));
            }
        }

        private string _focusDistanceText = string.Empty;

        [CreateProperty]
        public string FocusDistanceText
        {
            get
            {
                return _focusDistanceText;
            }
            set
            {
                SetField(ref _focusDistanceText, value, nameof(FocusDistanceText));
            }
        }

        private string _apertureText = string.Empty;

        [CreateProperty]
        public string ApertureText
        {
            get
            {
                return _apertureText;
            }
            set
            {
                SetField(ref _apertureText, value, nameof(ApertureText));
            }
        }

        /// <summary>
        /// Toast holds the message text and ToastVisible controls whether it shows. Setting one
        /// never changes the other, so showing or hiding a message takes both assignments from the
        /// caller.
        /// </summary>
        private string _toast = string.Empty;

        [CreateProperty]
        public string Toast
        {
            get
            {
                return _toast;
            }
            set
            {
                SetField(ref _toast, value, nameof(Toast));
            }
        }

        private bool _toastVisible;

        [CreateProperty]
        public bool ToastVisible
        {
            get
            {
                return _toastVisible;
            }
            set
            {
                SetField(ref _toastVisible, value, nameof(ToastVisible));
            }
        }
    }
}
