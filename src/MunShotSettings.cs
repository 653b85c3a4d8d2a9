using SpaceWarp2.API.Configuration;
using Input = SpaceWarp2.API.Input;
using KeyCode = UnityEngine.KeyCode;

namespace MunShot
{
    /// <summary>
    /// The mod's configuration: photo mode's keys, the developer pose lab, and the photo camera's
    /// speed and keys. Each value falls back to its default until the configuration is bound.
    /// </summary>
    public static class MunShotSettings
    {
        private const string PhotoModeSection = "Photo Mode";
        private const string DeveloperSection = "Developer";
        private const string CameraSection = "Photo Camera";
        private const float DefaultFlySpeed = 5f;

        private static readonly Input.KeyboardShortcut DefaultTogglePhotoMode = new(KeyCode.P, KeyCode.LeftAlt);
        private static readonly Input.KeyboardShortcut DefaultTogglePoseLab = new(KeyCode.L, KeyCode.LeftAlt);

        /// <summary>
        /// These stay null until Bind runs. Every getter below then answers with its default.
        /// </summary>
        private static ConfigValue<Input.KeyboardShortcut>? _togglePhotoMode;
        private static ConfigValue<bool>? _poseLabEnabled;
        private static ConfigValue<Input.KeyboardShortcut>? _togglePoseLab;
        private static ConfigValue<float>? _flySpeed;
        private static ConfigValue<Input.KeyBind>? _hideUi, _removeKerbal, _removeKerbalAlternate,
                                                   _tilt, _tip,
                                                   _forward, _back, _left, _right, _rollLeft, _rollRight,
                                                   _level, _fast, _slow;

        /// <summary> Alt-P by default; opens and closes photo mode in flight. </summary>
        public static Input.KeyboardShortcut TogglePhotoMode => _togglePhotoMode?.Value ?? DefaultTogglePhotoMode;

        /// <summary> Developer-only; hidden from the settings. </summary>
        public static bool PoseLabEnabled => _poseLabEnabled?.Value ?? false;

        ///<summary>Shortcut to open the pose lab when that's enabled </summary>
        public static Input.KeyboardShortcut TogglePoseLab => _togglePoseLab?.Value ?? DefaultTogglePoseLab;

        /// <summary> Takes the highlighted kerbals out of the shot. </summary>
        public static Input.KeyBind RemoveKerbal => _removeKerbal?.Value ?? new Input.KeyBind(KeyCode.Delete);
        /// <summary> A second key for <see cref="RemoveKerbal"/>. </summary>
        public static Input.KeyBind RemoveKerbalAlternate => _removeKerbalAlternate?.Value ?? new Input.KeyBind(KeyCode.Backspace);

        /// <summary> While dragging, also lean the kerbals to the side from the mouse. </summary>
        public static Input.KeyBind TiltWhileDragging => _tilt?.Value ?? new Input.KeyBind(KeyCode.LeftControl);

        /// <summary> While dragging with Tilt held, tip the kerbals forward and back from the mouse instead. </summary>
        public static Input.KeyBind TipWhileDragging => _tip?.Value ?? new Input.KeyBind(KeyCode.LeftAlt);

        /// <summary> The panels and handles: gone from the shot while framing, back with a second press. </summary>
        public static Input.KeyBind HideUi => _hideUi?.Value ?? new Input.KeyBind(KeyCode.H);

        /// <summary> The free camera's speed, in metres per second. </summary>
        public static float FlySpeed => _flySpeed?.Value ?? DefaultFlySpeed;

        /// <summary> The free camera's fly keys. </summary>
        public static Input.KeyBind Forward => _forward?.Value ?? new Input.KeyBind(KeyCode.W);
        /// <summary>
        /// Like Forward, each of these falls back to a new KeyBind of its default key on every read
        /// before Bind.
        /// </summary>
        public static Input.KeyBind Back => _back?.Value ?? new Input.KeyBind(KeyCode.S);
        public static Input.KeyBind Left => _left?.Value ?? new Input.KeyBind(KeyCode.A);
        public static Input.KeyBind Right => _right?.Value ?? new Input.KeyBind(KeyCode.D);
        public static Input.KeyBind RollLeft => _rollLeft?.Value ?? new Input.KeyBind(KeyCode.Q);
        public static Input.KeyBind RollRight => _rollRight?.Value ?? new Input.KeyBind(KeyCode.E);
        public static Input.KeyBind LevelHorizon => _level?.Value ?? new Input.KeyBind(KeyCode.R);    /// Levels the horizon, still looking the same way.

        /// Faster and slower photo camera movement.
        public static Input.KeyBind Fast => _fast?.Value ?? new Input.KeyBind(KeyCode.LeftShift);     
        /// <summary>
        /// By default Slow shares LeftControl with Tilt While Dragging, and Tip shares LeftAlt with
        /// the photo mode and pose lab shortcuts.
        /// </summary>
        public static Input.KeyBind Slow => _slow?.Value ?? new Input.KeyBind(KeyCode.LeftControl);

        /// <summary>
        /// Binds the configuration entries once; later calls and a missing configuration do nothing.
        /// </summary>
        public static void Bind(IConfigFile? config)
        {
            // _togglePhotoMode is the first entry assigned below, so its being set marks Bind as
            // done.
            if (config == null || _togglePhotoMode != null)
                return;

            // The section's display name is the localization key MunShot/Settings/PhotoMode.
            IConfigSection photoMode = config.GetOrCreateSection(PhotoModeSection, Loc("PhotoMode"));
            _togglePhotoMode = new ConfigValue<Input.KeyboardShortcut>(
                photoMode.BindEntry("Toggle Photo Mode", DefaultTogglePhotoMode,
                                    "Opens and closes photo mode in flight. It's also in the app tray and the pause menu.",
                                    null, Loc("TogglePhotoMode"), LocDescription("TogglePhotoMode"), null));

            _hideUi = Key(photoMode, "Hide Photo Mode UI", "HideUi", KeyCode.H,
                       "Hides photo mode's panels and handles to frame the shot; press again to bring them back.");
            _removeKerbal = Key(photoMode, "Remove Kerbal", "RemoveKerbal", KeyCode.Delete,
                       "Takes the highlighted kerbals out of the shot; the real ones show again where they are.");
            _removeKerbalAlternate = Key(photoMode, "Remove Kerbal (Alternate)", "RemoveKerbalAlternate", KeyCode.Backspace,
                       "A second key for Remove kerbal.");
            _tilt = Key(photoMode, "Tilt While Dragging", "TiltWhileDragging", KeyCode.LeftControl,
                       "Hold while dragging kerbals to lean them to the side with the mouse. Hold Alt as well to tip them forward and back instead. Holding the right mouse button turns them.");
            _tip = Key(photoMode, "Tip While Dragging", "TipWhileDragging", KeyCode.LeftAlt,
                       "Hold with Tilt while dragging to tip the dragged kerbals forward and back with the mouse.");

            // The developer section and its entries have no localization keys. Their Hidden tag
            // keeps them off the settings screen.
            IConfigSection developer = config.GetOrCreateSection(DeveloperSection);
            string[] hiddenTags = { "Hidden" };
            // Off by default, so the pose lab shortcut does nothing until this is turned on.
            _poseLabEnabled = new ConfigValue<bool>(developer.BindEntry("Enable Pose Lab", false,
                                    "Lets the developer pose lab be opened in flight, for picking poses from the game's animations and inspecting the kerbal rig. Not for players.", null, null, null, hiddenTags));
            _togglePoseLab = new ConfigValue<Input.KeyboardShortcut>(developer.BindEntry("Toggle Pose Lab", DefaultTogglePoseLab,
                                    "Opens and closes the developer pose lab in flight, when Enable Pose Lab is on.", null, null, null, hiddenTags));

            IConfigSection camera = config.GetOrCreateSection(CameraSection, Loc("PhotoCamera"));
            // Limited to 0.5–100 m/s and shown with two decimals; the default of 5 lies inside
            // that range.
            _flySpeed = new ConfigValue<float>(camera.BindEntry("Fly Speed", DefaultFlySpeed,
                                    "How fast the free camera flies, in metres per second. Hold Faster for five times this, doubling every second it stays held (up to 2000 m/s); Slower for a fifth.",
                                    new RangeConstraint<float>(0.5f, 100f, 1024, "{0:F2}"), Loc("FlySpeed"), LocDescription("FlySpeed"), null));
            _forward = Key(camera, "Fly Forward", "FlyForward", KeyCode.W, "Free camera: fly forward.");
            _back = Key(camera, "Fly Back", "FlyBack", KeyCode.S, "Free camera: fly backward.");
            _left = Key(camera, "Fly Left", "FlyLeft", KeyCode.A, "Free camera: fly left.");
            _right = Key(camera, "Fly Right", "FlyRight", KeyCode.D, "Free camera: fly right.");
            _rollLeft = Key(camera, "Roll Left", "RollLeft", KeyCode.Q, "Tilts the photo camera to the left.");
            _rollRight = Key(camera, "Roll Right", "RollRight", KeyCode.E, "Tilts the photo camera to the right.");
            _level = Key(camera, "Level Horizon", "LevelHorizon", KeyCode.R, "Turns the photo camera back to a level horizon, still looking the same way.");
            _fast = Key(camera, "Fast", "Fast", KeyCode.LeftShift,
                        "Hold to move the photo camera five times faster, speeding up the longer it's held while flying. Also adds kerbals to the selection when clicking or dragging a box, and turns rings in finer steps.");
            _slow = Key(camera, "Slow", "Slow", KeyCode.LeftControl,
                        "Hold to move the photo camera five times slower.");
        }

        /// <summary>A KeyBind entry with its localization keys.</summary>        
        private static ConfigValue<Input.KeyBind> Key(IConfigSection section, string configKey, string id, KeyCode key, string description) =>
            new ConfigValue<Input.KeyBind>(section.BindEntry(configKey, new Input.KeyBind(key), description,
                                    null, Loc(id), LocDescription(id), null));

        /// <summary>
        /// The id must match the translation key MunShot/Settings/&lt;id&gt;.
        /// </summary>
        private static string Loc(string id) => "MunShot/Settings/" + id;

        /// <summary>
        /// The description's translation key is MunShot/Settings/Description/&lt;id&gt;.
        /// </summary>
        private static string LocDescription(string id) => "MunShot/Settings/Description/" + id;
    }
}
