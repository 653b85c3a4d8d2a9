using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using JetBrains.Annotations;
using KSP.Animation;
using KSP.Game;
using KSP.Messages;
using MunShot.Cameras;
using MunShot.Capture;
using MunShot.Posing;
using MunShot.Tools;
using MunShot.UI;
using Redux.ExtraModTypes;
using SpaceWarp2.API;
using SpaceWarp2.API.Configuration;
using SpaceWarp2.API.Input;
using SpaceWarp2.API.Loading;
using UnityEngine;
using UnityEngine.UIElements;

namespace MunShot
{
    /// <summary>
    /// MunShot's entry point: binds the settings, loads the photo mode assets, and opens and
    /// closes photo mode in flight from the keyboard shortcut, the app tray and the pause menu.
    /// </summary>
    public class MunShotPlugin : KerbalMod
    {
        /// <summary>
        /// The stock pose presets file in the pose folder.
        /// </summary>
        const string StockPresetsFile = "stock.json";

        /// <summary>
        /// Pose presets sit as JSON files in this folder within the mod's folder.
        /// </summary>
        const string PresetsFolder = "Poses";

        /// <summary>
        /// Addresses of the mod's assets.
        /// </summary>
        const string WindowAddress = "MunShot/PhotoModeWindow.uxml";
        const string ToolbarIconAddress = "MunShot/toolbar.png";
        const string PoseControlsAddress = "MunShot/PoseControlsWindow.uxml";
        const string CelShaderAddress = "MunShot/CelShading.shader";

        /// <summary>
        /// The campaign loading step that loads the assets above.
        /// </summary>
        const string LoadAssetsStep = "MunShot: Loading photo mode";

        [CanBeNull]
        PhotoMode _photoMode;

        /// <summary>The pose player for the EVA kerbal; photo mode's doubles get their own from the PhotoSession.</summary>
        [NotNull]
        PosePlayer _evaPlayer;

        [CanBeNull]
        PhotoModeWindow _window;

        [CanBeNull]
        PoseLabWindow _poseLab;

        [CanBeNull]
        PauseMenuButton _pauseMenuButton;

        [CanBeNull]
        VisualTreeAsset _windowUxml;

        [CanBeNull]
        VisualTreeAsset _poseControlsUxml;

        /// <summary>
        /// Set by the first LoadAssets call and never cleared here, so the assets are requested
        /// only once.
        /// </summary>
        bool _assetsRequested;

        public override void OnPreInitialized()
        {
            MunShotSettings.Bind(SWConfiguration);
            SaveLoad.AddCampaignLoadAction(SWMetadata.Guid, LoadAssetsStep, CampaignPhase.Loading, LoadAssets);
        }

        public override void OnInitialized()
        {
            MunShotConverters.Register();

            // The patch keeps vessel part hover from outlining parts while photo mode is open.
            // Photo mode still works when the patch fails; the failure is logged.
            try { CreateHarmonyAndPatchAll(); }
            catch (Exception e)
            {
                SWLogger.LogError($"Couldn't patch the game's part hover (UIManager.LateUpdateMouseOverLogic); in photo mode, " +
                                  $"hovering a vessel part will clear the kerbals' outlines and outline the part. {e}");
            }

            // The session is handed NewPosePlayer itself rather than a player, so it can build one
            // for each double.
            PhotoSession session = new PhotoSession(new PhotoDoubleFactory(message => SWLogger.LogError(message)),
                                                    NewPosePlayer,
                                                    message => SWLogger.LogInfo(message),
                                                    message => SWLogger.LogError(message));

            PhotoCamera camera = new PhotoCamera(new KeyboardMouseCameraInput(),
                                                 message =>SWLogger.LogInfo(message),
                                                 message => SWLogger.LogError(message));

            PhotoCapture capture = new PhotoCapture(message => SWLogger.LogInfo(message),
                                                    message => SWLogger.LogError(message));

            _photoMode = new PhotoMode(SWLogger, session, camera, capture, LoadPresets);

            _photoMode.OpenChanged += open => AppBarButton.SetPressed(open);  // The app tray button shows whether photo mode is open.
            _evaPlayer = NewPosePlayer();
            _pauseMenuButton = new PauseMenuButton(() => OpenPhotoMode(), () => Enabled, SWLogger);
            // When Messages is null, neither game state changes nor the pause menu reach photo
            // mode.
            Messages?.PersistentSubscribe<GameStateChangedMessage>(OnGameStateChanged);
            Messages?.PersistentSubscribe<EscapeMenuOpenedMessage>(_ => OnPauseMenuOpened());
        }

        /// <summary> When the pause menu opens, photo mode closes; if Esc only closed the pose controls, the game resumes instead. </summary>
        void OnPauseMenuOpened()
        {
            // ClosePoseControls returns true when Esc only closed the pose controls. The pause
            // menu that the same Esc opened is then dismissed, and photo mode stays open.
            if (_photoMode is {IsOpen: true} && _window != null && _window.ClosePoseControls())
            {
                Game?.UI?.EscapeMenu?.ResumeGame();
                return;
            }
            
            _photoMode.Close();
            _pauseMenuButton!.OnPauseMenuOpened();
        }

        /// <summary>
        /// Every call builds a separate player, so the EVA kerbal and each of the session's doubles
        /// never share one. Without a game or view controller, the rate falls back to 1.
        /// </summary>
        PosePlayer NewPosePlayer() =>
            new PosePlayer(message => SWLogger.LogError(message),
                           message => SWLogger.LogInfo(message),
                           _ => AnimationManager.GetAnimSpeedForTimeWarpRate(Game?.ViewController?.TimeWarp?.CurrentRate ?? 1f));   // Animations run at the time warp rate.

        /// <summary>
        /// The pose presets from the mod's pose folder: the stock file and any custom files beside it.
        /// </summary>
        IReadOnlyList<PosePreset> LoadPresets()
        {
            string poses = Path.Combine(SWMetadata.Folder.FullName, PresetsFolder);
            IReadOnlyList<PosePreset> all = PosePresetLibrary.LoadFolder(poses, StockPresetsFile, message => SWLogger.LogWarning(message));
            SWLogger.LogInfo($"Loaded {all.Count} pose presets from '{poses}'.");
            return all;
        }

        void LoadAssets(Action done)
        {
            // The loading step runs for every campaign load, but the assets from the first request
            // are kept. Later runs finish at once.
            if (_assetsRequested)
            {
                done();
                return;
            }
            _assetsRequested = true;

            // Counts the four loads below. Each callback calls LoadDone exactly once, whether or
            // not its asset arrived, so a missing asset never stalls campaign loading. Adding or
            // removing a load means changing this count.
            int pending = 4;
            // Runs done only when the last of the four callbacks has come back.
            void LoadDone() { if (--pending == 0) done(); }

            Assets.Load<VisualTreeAsset>(WindowAddress, uxml => { _windowUxml = uxml; if (uxml == null) SWLogger.LogError($"Could not load the photo mode window '{WindowAddress}'; photo mode will open without it."); LoadDone(); }, optional: true);
            Assets.Load<VisualTreeAsset>(PoseControlsAddress, uxml => { _poseControlsUxml = uxml; if (uxml == null) SWLogger.LogError($"Could not load the pose controls window '{PoseControlsAddress}'; Customize pose works without its sliders."); LoadDone(); }, optional: true);
            // The shader goes to Look only when it loaded and the card supports it; otherwise Look
            // keeps no shader.
            Assets.Load<Shader>(CelShaderAddress, shader =>
            {
                if (shader == null)
                    SWLogger.LogError($"Could not load the cel shading shader '{CelShaderAddress}'; the Cel shaded and Ink filters won't change the picture.");
                else if (!shader.isSupported)
                    SWLogger.LogError($"The cel shading shader '{CelShaderAddress}' isn't supported on this graphics card; the Cel shaded and Ink filters won't change the picture.");
                else
                    _photoMode!.Look.CelShader = shader;
                LoadDone();
            }, optional: true);
            Assets.Load<Texture2D>(ToolbarIconAddress, texture =>
            {
                if (texture == null) SWLogger.LogError($"Could not load the app tray icon '{ToolbarIconAddress}'; there's no photo mode button in the app tray. Use the pause menu or the keyboard shortcut.");
                else AppBarButton.Register(SWMetadata.Guid, texture, open => { if (open) OpenPhotoMode(); else _photoMode!.Close(); });
                LoadDone();
            }, optional: true);
        }

        public override void OnCampaignUnloading()
        {
            // Closes photo mode and the lab while the windows still exist; only then are they
            // disposed.
            EndPhotoMode();

            _window?.Dispose();
            _window = null;
            _poseLab?.Dispose();
            _poseLab = null;
        }

        void EndPhotoMode()
        {
            _photoMode?.Close();                        /// Closes and puts the game camera back first.
            if (_poseLab is {IsAlive: true})
                _poseLab.SetOpen(false);

            _evaPlayer?.Release();                      /// The kerbal drops back to his own animation.
        }

        void OpenPhotoMode()
        {
            // The window is built before photo mode opens. With no window asset, photo mode still
            // opens, only without a panel.
            EnsureWindow();

            if (!_photoMode!.Open())                    /// Photo mode couldn't open here; the tray button pops back out.
                AppBarButton.SetPressed(false);
        }
        void EnsureWindow()
        {
            // A live window is reused. A dead one is disposed and rebuilt from the loaded asset.
            if (_window is {IsAlive: true})
                return;

            _window?.Dispose();
            _window = null;

            if (_windowUxml == null)
            {
                SWLogger.LogError("Photo mode: no window to show; 'MunShot/PhotoModeWindow.uxml' isn't loaded. Close photo mode with the keyboard shortcut.");
                return;
            }
            _window = new PhotoModeWindow(_photoMode!, _windowUxml, _poseControlsUxml, SWLogger);
        }

        void Update()
        {
            if (_photoMode == null)
                return;

            // Enabled is part of the check, so a disabled mod ignores the shortcut and the pose
            // lab key.
            bool inFlight = Enabled && Game?.GlobalGameState?.GetState() == GameState.FlightView;
            /// While a name is being typed, those keys are the text's, not ours.
            bool typing = (_poseLab is {IsAlive: true} && _poseLab.IsTyping) || (_window is {IsAlive: true} && _window.IsTyping);
            if (inFlight)  /// The shortcut only works in flight.
            {
                if (MunShotSettings.TogglePhotoMode.Down && !typing)
                {
                    if (_photoMode.IsOpen)
                        _photoMode.Close();
                    else
                        OpenPhotoMode();
                }
            }

            bool labOpen = _poseLab is {IsAlive: true};
            bool windowAlive = _window is {IsAlive: true};

            if (_photoMode.IsOpen && MunShotSettings.HideUi.Down && !typing)    /// The panels and handles out of the shot, for the frame.
                _photoMode.ToggleUiHidden();

            if (_photoMode.IsOpen && !typing && (MunShotSettings.RemoveKerbal.Down || MunShotSettings.RemoveKerbalAlternate.Down))
                _photoMode.RemoveMoving();

            // The pose lab needs the hidden Enable Pose Lab setting as well as flight.
            if (inFlight && MunShotSettings.PoseLabEnabled && MunShotSettings.TogglePoseLab.Down && !typing)
            {
                PoseLabWindow lab = GetOrCreatePoseLab();
                lab.SetOpen(!lab.IsOpen);
                // From here on, labOpen means the lab is alive, so a lab created this frame is
                // also ticked this frame.
                labOpen = _poseLab.IsAlive;
            }
            Vector2 mouse = Mouse.Position;
            bool pointerOverUi = (windowAlive && _window.IsPointerOver(mouse)) || (labOpen && _poseLab.IsPointerOver(mouse)); /// Mouse clicks go to our panels rather than to the scene.
            
            _photoMode.Tick(pointerOverUi, typing);

            if (windowAlive) _window.Tick();
            
            _evaPlayer.Tick();                          /// Keeps the EVA kerbal posed.
            
            if (labOpen) _poseLab.Tick();
        }

        [NotNull]
        PoseLabWindow GetOrCreatePoseLab()
        { 
            // A dead lab is disposed and replaced. Every lab drives the same EVA pose player.
            if (_poseLab is not {IsAlive: true})
            {
                _poseLab?.Dispose();
                _poseLab = new PoseLabWindow(SWLogger, _evaPlayer, _photoMode!);
            }
            return _poseLab;
        }
        void OnGameStateChanged(MessageCenterMessage message)
        {
            // Leaving flight for any other state closes photo mode and releases the EVA kerbal.
            if (message is GameStateChangedMessage {CurrentState: var state} && state != GameState.FlightView)
                EndPhotoMode();
        }
    }
}
