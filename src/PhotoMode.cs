/*
 * Runs photo mode during flight. It owns a set of helpers that each take over one part of the game
 * on Open and give it back on Close. Interface commands are routed to the session of doubles, the
 * manipulator, camera, lights, effects, look and capture. Open checks for the flight view and an
 * engaged camera, then engages the pause, input lock, UI hider, sharp textures and look, and Close
 * releases them with the pause last. Tick must be called every frame, open or closed. Most double
 * commands go through ReadySelected and end by raising Changed, while Status carries translated
 * messages for the player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KSP.Game;
using KSP.Input;
using KSP.Sim.impl;
using MunShot.Capture;
using MunShot.Cameras;
using MunShot.Effects;
using MunShot.Lighting;
using MunShot.Posing;
using SpaceWarp2.API.Logging;
using UnityEngine;
using UnityEngine.InputSystem;
using ILogger = SpaceWarp2.API.Logging.ILogger;

namespace MunShot
{
    /// <summary>The mod's whole brain, except where every button and hotkey is wired up and how the pieces are drawn
    /// (the interface). Opening it pauses gameplay, hides the HUD, renders the ground sharp and takes over the camera;
    /// what follows is a stack of pieces that each work alone -- making doubles in front of the camera
    /// (<see cref="Session"/>), moving them (<see cref="Manipulator"/>), posing them, snapping them to the ground or
    /// standing them upright, orbiting the vessel or a double (<see cref="PhotoCamera"/>), lights
    /// (<see cref="PhotoLights"/>), effects (<see cref="PhotoEffects"/>), the look of the picture
    /// (<see cref="PhotoLook"/>), helmet details -- and a picture of it all (<see cref="Capture"/>).
    /// </summary>
    public sealed class PhotoMode
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Called on every Open, so the preset list is reloaded each time photo mode opens rather
        /// than once at construction.
        /// </summary>
        private readonly Func<IReadOnlyList<PosePreset>> _loadPresets;
        /// <summary>
        /// These helpers are built once in the constructor, engaged by each successful Open and
        /// released by each Close.
        /// </summary>
        private readonly GamePause _pause;
        private readonly UiHider _uiHider;
        private readonly SharpTextures _sharpTextures;
        private readonly HelmetLightAssets _helmetLights;
        private readonly PhotoModeInputLock _inputLock;

        /// <summary>
        /// The game's screenshot action while photo mode listens to it, kept so the handler is
        /// detached from that same action later.
        /// </summary>
        private InputAction? _screenshotKey;

        // The player's vessel as an orbit target, rebuilt only when the active vessel changes.
        private VesselComponent? _targetVessel;
        /// <summary>
        /// Cached together with _targetVessel so the same target instance survives every refresh
        /// and Camera.Target is still found in the rebuilt list; it stays null when there is no
        /// active vessel.
        /// </summary>
        private OrbitTarget? _vesselTarget;

        /// <summary>
        /// Session, Camera and Capture are passed in, while Look, Lights, Effects and Manipulator
        /// are created by the constructor.
        /// </summary>
        public PhotoSession Session { get; }
        public PlaceableManipulator Manipulator { get; }
        public PhotoCamera Camera { get; }
        public PhotoLook Look { get; }
        public PhotoLights Lights { get; }
        public PhotoEffects Effects { get; }

        /// <summary>Takes the pictures; photo mode is told when a photo is saved or fails so it can say so.</summary>
        public PhotoCapture Capture { get; }

        /// <summary>
        /// Read-only view of the list RefreshOrbitTargets rebuilds: the vessel first when there is
        /// one, then ready doubles in session order.
        /// </summary>
        public IReadOnlyList<OrbitTarget> OrbitTargets => _orbitTargets;

        public bool IsOpen { get; private set; }
        /// <summary>
        /// Reset to false on both Open and Close, so every session starts with the panel shown.
        /// </summary>
        public bool UiHidden { get; private set; }

        /// <summary>
        /// Raised with true at the end of a successful Open and with false at the end of Close.
        /// </summary>
        public event Action<bool>? OpenChanged;
        /// <summary>
        /// Carries no detail of what changed; it is also raised from the session, manipulator and
        /// camera subscriptions, so listeners should simply redraw.
        /// </summary>
        public event Action? Changed;
        /// <summary>
        /// Carries a message already translated for display.
        /// </summary>
        public event Action<string>? Status;

        /// <summary>
        /// Backing list for OrbitTargets; cleared on Close and refilled only by
        /// RefreshOrbitTargets.
        /// </summary>
        private readonly List<OrbitTarget> _orbitTargets = new List<OrbitTarget>();
        // Each double's orbit target lives as long as its entry does; a target's position is computed when the camera
        // asks.
        private readonly Dictionary<PhotoSession.Entry, OrbitTarget> _doubleTargets = new Dictionary<PhotoSession.Entry, OrbitTarget>();

        /// <summary>
        /// Replaced on each Open from the loader and left as is on Close.
        /// </summary>
        public IReadOnlyList<PosePreset> Presets { get; private set; } = Array.Empty<PosePreset>();

        /// <summary>
        /// Filled once per Open, so kerbals that appear later are not listed until photo mode is
        /// reopened; reset to an empty listing on Close.
        /// </summary>
        public KerbalCandidates.Listing Kerbals { get; private set; } = new KerbalCandidates.Listing();

        /// <summary>
        /// All five arguments are null-checked before any helper is built, so a missing one throws
        /// before any event is subscribed.
        /// </summary>
        public PhotoMode(
            ILogger logger,
            PhotoSession session,
            PhotoCamera camera,
            PhotoCapture capture,
            Func<IReadOnlyList<PosePreset>> loadPresets)
        {
            _loadPresets = loadPresets ?? throw new ArgumentNullException(nameof(loadPresets));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            Session = session ?? throw new ArgumentNullException(nameof(session));
            Camera = camera ?? throw new ArgumentNullException(nameof(camera));
            Capture = capture ?? throw new ArgumentNullException(nameof(capture));
            _pause = new GamePause(Info, Warn);
            _uiHider = new UiHider(Info, Warn);
            _sharpTextures = new SharpTextures(Info);
            _inputLock = new PhotoModeInputLock(Info, Warn);
            Look = new PhotoLook(Info, Warn);
            // Lights gets a getter rather than the layer's value, so it reads the session's kerbal
            // layer at the time it needs it.
            Lights = new PhotoLights(() => session.KerbalLayer, Info, Warn);
            Effects = new PhotoEffects(Info, Warn);
            _helmetLights = new HelmetLightAssets(Warn);

            // The manipulator handles the session's doubles plus lights and effects as placeable
            // sets, and reports its errors through the logger's error level.
            Manipulator = new PlaceableManipulator(session, new IPlaceableSet[] { Lights, Effects },
                Look, Info, message => _logger.LogError(message));

            Session.EntryChanged += OnEntryChanged;
            Manipulator.Selected += OnClicked;
            Camera.Changed += RaiseChanged;
            // A null message from Finished means there is nothing to report, so Status is raised
            // only for a real message.
            Capture.Finished += message =>
            {
                if (message != null)
                    Status?.Invoke(message);
            };
        }

        /// <summary>Enters photo mode; returns false (and says why) when the player isn't in flight or has no camera.</summary>
        public bool Open()
        {
            // A second call reports success without engaging anything again.
            if (IsOpen)
                return true;

            GameInstance? game = GameManager.Instance?.Game;
            // Only the flight view is allowed; the log records the state the game is actually in,
            // or that it has none yet.
            if (game?.GlobalGameState == null || game.GlobalGameState.GetState() != GameState.FlightView)
            {
                Status?.Invoke(Localization.Translate("MunShot/Status/OnlyInFlight"));
                _logger.LogInfo("Photo mode: not opened; the game is in " +
                                (game?.GlobalGameState?.GetState().ToString() ?? "no state yet") + ", not flight.");
                return false;
            }

            // The camera is engaged before any other state changes, so a refusal here leaves
            // IsOpen false and nothing else engaged.
            if (!Camera.Engage())
            {
                Status?.Invoke(Localization.Translate("MunShot/Status/CameraUnavailable"));
                return false;
            }

            // A loader that returns null is treated as having no presets.
            Presets = _loadPresets() ?? Array.Empty<PosePreset>();
            IsOpen = true;
            UiHidden = false;

            // Part hover outlines are suppressed and any current ones cleared; Close lifts the
            // suppression again.
            PartHoverOutlines.Suppressed = true;
            game.UI?.OutlineManager?.ClearOutlines();

            // Order matters for Close, which releases these helpers with the pause last.
            _pause.Engage();
            _inputLock.Engage();
            _uiHider.Engage();
            _sharpTextures.Engage();
            Look.Engage();
            ListenToScreenshotKey(true);

            Camera? camera = CurrentCamera();
            if (camera == null)
                _logger.LogWarning("Photo mode: no camera; kerbals are listed by distance from the scene's origin instead.");

            Kerbals = KerbalCandidates.FindAll(
                camera != null ? camera.transform.position : Vector3.zero,
                Info,
                Warn);

            // Orbit targets are built before listeners hear of the opening, so their first redraw
            // can list the vessel.
            RefreshOrbitTargets();
            OpenChanged?.Invoke(true);
            RaiseChanged();
            return true;
        }

        /// <summary>Leaves photo mode: removes every double, releases the camera, handles and lights, and stops the
        /// pausing and the screenshot interception.</summary>
        public void Close()
        {
            if (!IsOpen)
                return;

            // Cleared first, so callbacks that arrive during teardown, such as AddEffect's, see
            // photo mode closed and do nothing.
            IsOpen = false;
            UiHidden = false;

            // Counted before Session.Close empties the entries, so the log line below appears only
            // when doubles were actually removed.
            bool hadDoubles = Session.Entries.Count > 0;
            Session.Close();
            Manipulator.Reset();
            // Dropping the cached vessel and double targets means the next Open builds fresh ones.
            _doubleTargets.Clear();
            _orbitTargets.Clear();
            _targetVessel = null;
            _vesselTarget = null;

            // The screenshot key is detached and any capture in progress cancelled before the
            // camera is released.
            ListenToScreenshotKey(false);
            Capture.Cancel();
            Camera.Release();
            Look.Release();
            Lights.Clear();
            Effects.Clear();
            _helmetLights.Release();
            _uiHider.Release();
            _sharpTextures.Release();
            _inputLock.Release();
            _pause.Release();
            PartHoverOutlines.Suppressed = false;

            Kerbals = new KerbalCandidates.Listing();

            if (hadDoubles)
                _logger.LogInfo("Photo mode: closed; doubles removed and originals shown again.");

            OpenChanged?.Invoke(false);
            RaiseChanged();
        }

        /// <summary>One frame of photo mode: the pause, the interface hiding, capture and the session advance every
        /// frame; while open, the look and sharp textures follow the player's camera, the markers show unless the
        /// interface is hidden or a photo is being taken, then the handles and camera (<see cref="TickHandlesAndCamera"/>)
        /// and the effects.</summary>
        /// <param name="pointerOverUi">True while the pointer is over our window.</param>
        /// <param name="typing">True while a text field has the keyboard (the camera's keys stay out of its way).</param>
        public void Tick(bool pointerOverUi, bool typing)
        {
            // These four run before the IsOpen check, so they keep advancing on frames after Close
            // as well.
            _pause.Tick();
            _uiHider.Tick();
            Capture.Tick();
            Session.Tick();
            if (!IsOpen)
                return;

            Look.Tick(CurrentCamera());
            _sharpTextures.Tick(CurrentCamera());
            // Recomputed every frame from the camera's current position; see IsUpClose.
            Camera.UpClose = IsUpClose(CurrentCamera());
            // Light and effect markers are hidden during a capture as well as while the interface
            // is hidden.
            bool showMarkers = !UiHidden && !Capture.IsCapturing;
            Lights.ShowMarkers(showMarkers);
            Effects.ShowMarkers(showMarkers);
            TickHandlesAndCamera(pointerOverUi, typing);
            // Effects advance after the handles and the camera have moved for this frame.
            Effects.Tick();
        }

        /// <summary>
        /// Decides who gets the mouse this frame. During a capture neither the handles nor the
        /// camera move. With the interface hidden, only the camera moves, and the mouse is never
        /// held back from it. Otherwise the manipulator runs first, and the camera then ignores the
        /// mouse while the pointer is over the window or a drag is under way.
        /// </summary>
        private void TickHandlesAndCamera(bool pointerOverUi, bool typing)
        {
            if (Capture.IsCapturing)
            {
                Manipulator.HideAll();
                return;
            }

            if (UiHidden)
            {
                Manipulator.HideAll();
                Camera.Tick(false, typing);
                return;
            }

            Mouse.MouseButton left = Mouse.Left;
            bool rightHeld = Mouse.Right != null && Mouse.Right.IsPressed();
            // Without a left mouse button the manipulator is skipped entirely, but the camera
            // still ticks.
            if (left != null)
            {
                Manipulator.Tick(CurrentCamera(), Mouse.Position, left.WasPressedThisFrame(), left.IsPressed(),
                    left.WasReleasedThisFrame(), pointerOverUi, MunShotSettings.Fast.Held, MunShotSettings.Fast.Held,
                    rightHeld, MunShotSettings.TiltWhileDragging.Held, MunShotSettings.TipWhileDragging.Held);
            }

            // The manipulator has already ticked, so IsDragging includes a drag started this frame
            // and the camera does not turn during it.
            Camera.Tick(pointerOverUi || Manipulator.IsDragging, typing);
        }

        /// <summary>
        /// The filter is lazy, so the result reflects the session at the moment it is enumerated.
        /// </summary>
        public IEnumerable<KerbalCandidate> NotYetIn(IEnumerable<KerbalCandidate> candidates) =>
            candidates.Where(candidate => !Session.Contains(candidate.Info));

        /// <summary>Brings a kerbal somewhere else in the world into the scene as a double.</summary>
        public void Bring(KerbalCandidate candidate)
        {
            // Ignored while closed; a kerbal already in the scene only gets a status message.
            if (!IsOpen || candidate == null)
                return;

            if (Session.Contains(candidate.Info))
            {
                Status?.Invoke(Localization.Format("MunShot/Status/AlreadyIn", candidate.Name));
                return;
            }

            Session.Bring(candidate, CurrentCamera(), message =>
            {
                Status?.Invoke(message);
                // Building finished, failed or was cancelled; either way, say so.
                RaiseChanged();
            });
        }

        /// <summary>Selects a double without a click: the manipulator and the camera follow the same way a click does.</summary>
        public void Select(PhotoSession.Entry entry)
        {
            // Unlike a click, this path raises no Status message, and it does not check whether
            // the double has finished building.
            if (entry == null)
                return;
            Session.Select(entry);
            Manipulator.ShowHandles();
            Camera.SetTarget(OrbitTargetFor(entry));
            RaiseChanged();
        }

        /// <summary>Shows or hides all of photo mode's own interface (the panel part); photo mode itself stays open.</summary>
        public void ToggleUiHidden()
        {
            if (!IsOpen)
                return;
            UiHidden = !UiHidden;
            RaiseChanged();
        }

        /// <summary>Takes one double out of the scene (<see cref="RemoveAll"/>).</summary>
        public void Remove(PhotoSession.Entry entry)
        {
            if (entry == null)
                return;
            RemoveAll(new[] { entry }, announce: true);
        }

        /// <summary>Removes every selected double, light and effect at once.</summary>
        public void RemoveMoving()
        {
            // Lights and effects are removed here directly; doubles go through RemoveAll, which
            // also rebuilds the orbit targets.
            if (!IsOpen || Manipulator.Moving.Count == 0)
                return;
            List<PhotoSession.Entry> doubles = Manipulator.Moving.OfType<PhotoSession.Entry>().ToList();
            List<PhotoLight> lights = Manipulator.Moving.OfType<PhotoLight>().ToList();
            List<PhotoEffect> effects = Manipulator.Moving.OfType<PhotoEffect>().ToList();
            foreach (PhotoLight light in lights)
                Lights.Remove(light);
            foreach (PhotoEffect effect in effects)
                Effects.Remove(effect);

            // Counts how many of the three kinds were in the selection. For example, two doubles
            // and one light give kinds 2, so RemoveAll stays quiet and a single ItemsRemoved
            // message reports 3.
            int kinds = (doubles.Count > 0 ? 1 : 0) + (lights.Count > 0 ? 1 : 0) + (effects.Count > 0 ? 1 : 0);
            // When only lights or effects were removed, the manipulator is pointed at whichever
            // light or effect that set now selects.
            if (doubles.Count > 0)
                RemoveAll(doubles, announce: kinds == 1);
            else if (lights.Count > 0 && Lights.Selected != null)
                Manipulator.Select(Lights.Selected);
            else if (effects.Count > 0 && Effects.Selected != null)
                Manipulator.Select(Effects.Selected);

            // A doubles-only removal matches none of these branches, because RemoveAll has already
            // announced it.
            if (kinds > 1)
                Status?.Invoke(Localization.Format("MunShot/Status/ItemsRemoved", doubles.Count + lights.Count + effects.Count));
            else if (lights.Count > 0)
                Status?.Invoke(LightsRemovedNote(lights));
            else if (effects.Count > 0)
                Status?.Invoke(EffectsRemovedNote(effects));

            RaiseChanged();
        }

        /// <summary>Takes doubles out of the scene and shows their originals again.</summary>
        private void RemoveAll(IReadOnlyList<PhotoSession.Entry> entries, bool announce = true)
        {
            // Each double is logged and removed in turn; the targets are rebuilt once afterwards,
            // which also drops a camera target that belonged to a removed double.
            foreach (PhotoSession.Entry entry in entries)
            {
                _logger.LogInfo($"Photo mode: {entry.Double.Source.Name}'s double removed.");
                Session.Remove(entry);
            }
            RefreshOrbitTargets();
            // One entry names the kerbal, and more give a count; for example, three entries give
            // AllBack with 3.
            if (announce)
                Status?.Invoke(entries.Count == 1
                    ? Localization.Format("MunShot/Status/BackWhereTheyWere", entries[0].Double.Source.Name)
                    : Localization.Format("MunShot/Status/AllBack", entries.Count));
            RaiseChanged();
        }

        /// <summary>Holds the selected double in a pose; null lets go. False when there's no double ready for it, or the
        /// pose couldn't be held.</summary>
        public bool HoldPreset(PosePreset preset)
        {
            PhotoSession.Entry? entry = ReadySelected();
            if (entry == null)
                return false;
            bool held = Hold(entry, preset);
            RaiseChanged();
            return held;
        }

        /// <summary>Deploys or folds the selected double's jetpack and re-applies its current pose.</summary>
        public void SetJetpack(bool deployed)
        {
            PhotoSession.Entry? entry = ReadySelected();
            if (entry == null)
                return;
            // The flag is set before Hold, so the current preset is re-applied with the new
            // jetpack state.
            entry.Jetpack = deployed;
            Hold(entry, entry.Preset);
            RaiseChanged();
        }

        /// <summary>
        /// With no preset and the jetpack folded there is nothing to hold, so the player is
        /// released. Otherwise the jetpack bones are added unless the preset's clip already poses
        /// the jetpack, and they are combined with the preset's bones through BonePose.Over. A
        /// jetpack pose that can't be built is only logged, and the hold goes ahead without it.
        /// Edits are re-applied after either outcome.
        /// </summary>
        private bool Hold(PhotoSession.Entry entry, PosePreset? preset)
        {
            Animator animator = entry.Double.Animator;
            ClipPose? clip = null;
            bool clipHasJetpack = false;
            // ClipFor picks the clip for the current jetpack state and reports whether that clip
            // already covers the jetpack.
            if (preset != null)
                clip = preset.ClipFor(entry.Jetpack, out clipHasJetpack);

            // For example, a null preset with the jetpack deployed skips this branch and holds
            // only the jetpack bones, with no clip.
            if (preset == null && !entry.Jetpack)
            {
                entry.Player.Release();
                entry.Preset = null;
                ApplyEdits(entry);
                return true;
            }

            BonePose? jetpack = null;
            if (!clipHasJetpack)
            {
                jetpack = JetpackBones.For(animator, entry.Jetpack, out string why);
                if (jetpack == null)
                    _logger.LogWarning("Photo mode: " + entry.Double.Source.Name + "'s jetpack can't be " +
                                       (entry.Jetpack ? "deployed" : "folded") + " for '" +
                                       (preset?.DisplayName ?? "their own animation") + "': " + why + ".");
            }

            bool held = entry.Player.Hold(animator, clip, BonePose.Over(jetpack, preset?.Bones), preset?.Eyes, preset?.Lashes ?? false);
            // The preset is recorded only on success, so a failed hold keeps the previous one.
            if (held)
                entry.Preset = preset;
            ApplyEdits(entry);
            if (!held)
                Status?.Invoke(Localization.Format("MunShot/Status/CouldNotHold",
                    preset?.DisplayName ?? Localization.Translate("MunShot/UI/NoPose")));
            return held;
        }

        public void SetCustomized(bool on)
        {
            PhotoSession.Entry? entry = ReadySelected();
            if (entry == null)
                return;
            // Turning editing off keeps the stored edits and only stops applying them, so turning
            // it back on restores them.
            entry.Customized = on;
            ApplyEdits(entry);
            RaiseChanged();
        }

        public void SetPoseControl(PoseJoints.Control control, float degrees)
        {
            PhotoSession.Entry? entry = ReadySelected();
            // Ignored unless editing is on; unlike the other pose commands, this raises no Changed
            // event.
            if (entry == null || !entry.Customized)
                return;
            entry.Edits.Set(control, degrees);
            ApplyEdits(entry);
        }

        public void ResetJoint(PoseJoints.Joint joint)
        {
            PhotoSession.Entry? entry = ReadySelected();
            if (entry == null)
                return;
            entry.Edits.Reset(joint);
            ApplyEdits(entry);
            RaiseChanged();
        }

        public void ResetPoseEdits()
        {
            PhotoSession.Entry? entry = ReadySelected();
            if (entry == null)
                return;
            entry.Edits.Clear();
            ApplyEdits(entry);
            RaiseChanged();
        }

        /// <summary>Applies the player's hand edits to a double's pose, or clears them when editing is off.</summary>
        private static void ApplyEdits(PhotoSession.Entry entry)
        {
            // Edits are pushed only when editing is on and there is something to push. Otherwise
            // they are cleared from the player, and only if it holds some, so an unedited double
            // is left alone.
            if (entry.Customized && !entry.Edits.IsEmpty)
            {
                entry.Player.SetEdits(entry.Double.Animator, entry.Edits.ToBones());
                return;
            }
            if (entry.Player.HasEdits)
                entry.Player.SetEdits(entry.Double.Animator, null);
        }

        public void SetHelmet(bool on)
        {
            PhotoSession.Entry? entry = ReadySelected();
            if (entry == null)
                return;
            entry.Double.SetHelmet(on);
            RaiseChanged();
        }

        public void SetHelmetLights(bool on)
        {
            PhotoSession.Entry? entry = ReadySelected();
            if (entry == null)
                return;
            entry.Double.SetLights(on, _helmetLights, Warn);
            RaiseChanged();
        }

        public void SetVisor(bool on)
        {
            PhotoSession.Entry? entry = ReadySelected();
            if (entry == null)
                return;
            entry.Double.SetVisor(on);
            // A visor change may leave a warning on the double; it is logged but not shown to the
            // player.
            if (entry.Double.VisorWarning != null)
                _logger.LogWarning(entry.Double.VisorWarning);
            RaiseChanged();
        }

        public void SetTool(HandleMode mode)
        {
            Manipulator.SetMode(mode);
            RaiseChanged();
        }

        public void SetAngleSnap(bool on)
        {
            Manipulator.AngleSnap = on;
            RaiseChanged();
        }

        public void SnapToSurface()
        {
            // Session.DropToSurface has the PlaceAction shape, so it is passed as a method group.
            ForEachToPlace(Session.DropToSurface, "MunShot/Status/AllOnSurface");
        }

        public void StandUpright()
        {
            Camera? camera = CurrentCamera();
            if (camera == null)
            {
                Status?.Invoke(Localization.Translate("MunShot/Status/NoCamera"));
                return;
            }
            Vector3 up = Planet.UpAt(camera.transform.position, camera.transform.up);
            // Up is the planet's up at the camera (the camera's own up without a planet), taken once,
            // when the command is given, and used for every double.
            ForEachToPlace((PhotoSession.Entry entry, out string message) => Session.StandUpright(entry, up, out message),
                "MunShot/Status/AllUpright");
        }

        /// <summary>
        /// With one entry, its own message is shown whether it succeeded or failed. With several,
        /// the first failure is shown, or the placed count when all succeeded. For example, with
        /// three moved doubles where the second fails, that failure is shown even though the other
        /// two were placed.
        /// </summary>
        private void ForEachToPlace(PlaceAction place, string allKey)
        {
            List<PhotoSession.Entry> entries = Manipulator.Moving.OfType<PhotoSession.Entry>().ToList();
            // With nothing moving, the selected double is the only one acted on.
            if (entries.Count == 0)
                entries.Add(Session.Selected);

            string? firstMessage = null;
            string? firstFailure = null;
            int placed = 0;
            foreach (PhotoSession.Entry entry in entries)
            {
                if (place(entry, out string message))
                    placed++;
                else if (firstFailure == null)
                    firstFailure = message;
                // Holds the first entry's message whatever its outcome; it is used only when there
                // is exactly one entry.
                if (firstMessage == null)
                    firstMessage = message;
            }

            Status?.Invoke(entries.Count != 1
                ? firstFailure ?? Localization.Format(allKey, placed)
                : firstMessage);
        }

        public void SetCameraMode(PhotoCameraMode mode)
        {
            // Orbit needs a target, so the first orbit target (the vessel when there is one) is
            // set first; an empty list gives null.
            if (mode == PhotoCameraMode.Orbit && Camera.Target == null)
                Camera.SetTarget(_orbitTargets.FirstOrDefault());
            // The camera's message is shown either way, and only a refusal is logged.
            if (!Camera.SetMode(mode, out string message))
                _logger.LogInfo("Photo camera: " + message);
            Status?.Invoke(message);
        }

        public void SetOrbitTarget(OrbitTarget target)
        {
            // Null is ignored, so this never clears the target; only RefreshOrbitTargets does
            // that.
            if (target != null)
                Camera.SetTarget(target);
        }

        public void TakePhoto()
        {
            // This is the same call the game's screenshot key triggers while photo mode listens to
            // it.
            Capture.Take();
        }

        public void SetDepthOfField(bool on)
        {
            Look.DepthOfField = on;
            RaiseChanged();
        }

        public void SetFocusDistance(float metres)
        {
            // Choosing a focus distance turns depth of field on, as choosing an aperture does.
            Look.DepthOfField = true;
            // Positive infinity passes through unclamped; any finite value is clamped, so a value
            // below MinFocusDistance becomes MinFocusDistance.
            Look.FocusDistance = float.IsPositiveInfinity(metres) ? metres : Mathf.Clamp(metres, PhotoLook.MinFocusDistance, PhotoLook.MaxFocusDistance);
            RaiseChanged();
        }

        public void AddLight()
        {
            if (!IsOpen)
                return;
            // The checks run in order: open, then room for another light, then a camera; every
            // refusal except the first says why.
            if (!Lights.CanAdd)
            {
                Status?.Invoke(Localization.Format("MunShot/Status/LightsFull", PhotoLights.MaxLights));
                return;
            }
            Camera? camera = CurrentCamera();
            if (camera == null)
            {
                Status?.Invoke(Localization.Translate("MunShot/Status/NoCamera"));
                return;
            }
            // Lights.Add may still return null, and then nothing is reported here.
            PhotoLight? light = Lights.Add(camera, PhotoSession.ActivePhysicsSpace());
            if (light == null)
                return;
            Manipulator.Select(light);
            Status?.Invoke(Localization.Format("MunShot/Status/LightAdded", LightName(light)));
            RaiseChanged();
        }

        public void RemoveLight(PhotoLight light)
        {
            if (light == null)
                return;
            // Checked before removal, because only a light that was part of the moving set makes
            // the manipulator switch to the set's next selected light.
            bool wasMoving = Manipulator.Moving.Contains<IPlaceable>(light);
            Lights.Remove(light);
            if (wasMoving && Lights.Selected != null)
                Manipulator.Select(Lights.Selected);
            Status?.Invoke(LightsRemovedNote(new[] { light }));
            RaiseChanged();
        }

        private static string LightsRemovedNote(IReadOnlyList<PhotoLight> lights) =>
            lights.Count != 1
                ? Localization.Format("MunShot/Status/LightsRemoved", lights.Count)
                : Localization.Format("MunShot/Status/LightRemoved", LightName(lights[0]));

        public void SelectLight(PhotoLight light)
        {
            Lights.Select(light);
            Manipulator.Select(light);
            RaiseChanged();
        }

        public void ChangeLight(Action<PhotoLight> change)
        {
            if (Lights.Selected == null)
                return;
            change(Lights.Selected);
            RaiseChanged();
        }

        public static string LightName(PhotoLight light) =>
            Localization.Format("MunShot/UI/LightName", light.Number);

        public void AddEffect(PhotoEffectKind kind)
        {
            if (!IsOpen)
                return;
            if (!Effects.CanAdd)
            {
                Status?.Invoke(Localization.Format("MunShot/Status/EffectsFull", PhotoEffects.MaxEffects));
                return;
            }
            // Effects need a camera just as lights do.
            Camera? camera = CurrentCamera();
            if (camera == null)
            {
                Status?.Invoke(Localization.Translate("MunShot/Status/NoCamera"));
                return;
            }
            // The callback may run after Add returns, by which time photo mode may have closed, so
            // it does nothing when closed; a null effect means it wasn't created.
            Effects.Add(kind, camera, PhotoSession.ActivePhysicsSpace(), effect =>
            {
                if (!IsOpen)
                    return;
                if (effect == null)
                {
                    Status?.Invoke(Localization.Format("MunShot/Status/EffectNotAdded", EffectKindName(kind)));
                }
                else
                {
                    Manipulator.Select(effect);
                    Status?.Invoke(Localization.Format("MunShot/Status/EffectAdded", EffectName(effect)));
                }
                RaiseChanged();
            });
        }

        public void RemoveEffect(PhotoEffect effect)
        {
            if (effect == null)
                return;
            // As in RemoveLight, checked before removal so the manipulator switches only if the
            // removed effect was being moved.
            bool wasMoving = Manipulator.Moving.Contains<IPlaceable>(effect);
            Effects.Remove(effect);
            if (wasMoving && Effects.Selected != null)
                Manipulator.Select(Effects.Selected);
            Status?.Invoke(EffectsRemovedNote(new[] { effect }));
            RaiseChanged();
        }

        private static string EffectsRemovedNote(IReadOnlyList<PhotoEffect> effects) =>
            effects.Count != 1
                ? Localization.Format("MunShot/Status/EffectsRemoved", effects.Count)
                : Localization.Format("MunShot/Status/EffectRemoved", EffectName(effects[0]));

        public void SelectEffect(PhotoEffect effect)
        {
            Effects.Select(effect);
            Manipulator.Select(effect);
            RaiseChanged();
        }

        public void ChangeEffect(Action<PhotoEffect> change)
        {
            if (Effects.Selected == null)
                return;
            change(Effects.Selected);
            RaiseChanged();
        }

        public static string EffectKindName(PhotoEffectKind kind) =>
            Localization.Translate(PhotoEffectSpec.Of(kind).NameKey);

        public static string EffectName(PhotoEffect effect) =>
            Localization.Format("MunShot/UI/EffectName", EffectKindName(effect.Kind), effect.Number);

        public void SetExposure(float stops)
        {
            // Exposure is symmetric around zero, clamped to plus or minus MaxExposure stops;
            // contrast, saturation and warmth below share MaxColorAdjustment.
            Look.Exposure = Mathf.Clamp(stops, -PhotoLook.MaxExposure, PhotoLook.MaxExposure);
            RaiseChanged();
        }

        public void SetContrast(float amount)
        {
            Look.Contrast = Mathf.Clamp(amount, -PhotoLook.MaxColorAdjustment, PhotoLook.MaxColorAdjustment);
            RaiseChanged();
        }

        public void SetSaturation(float amount)
        {
            Look.Saturation = Mathf.Clamp(amount, -PhotoLook.MaxColorAdjustment, PhotoLook.MaxColorAdjustment);
            RaiseChanged();
        }

        public void SetWarmth(float amount)
        {
            Look.Warmth = Mathf.Clamp(amount, -PhotoLook.MaxColorAdjustment, PhotoLook.MaxColorAdjustment);
            RaiseChanged();
        }

        public void ResetColor()
        {
            Look.ResetColor();
            RaiseChanged();
        }

        public void SetFilter(PhotoFilter filter)
        {
            Look.Filter = filter;
            RaiseChanged();
        }

        /// <summary>
        /// The translation key is built from the enum member's name, so renaming a member needs a
        /// matching key.
        /// </summary>
        public static string FilterName(PhotoFilter filter) =>
            Localization.Translate("MunShot/Filter/" + filter);

        /// <summary>
        /// Sets both ink and paper colors at once from a preset look; the single-color setters
        /// below can then change either one.
        /// </summary>
        public void SetInkLook(InkLook look)
        {
            (Look.InkColor, Look.PaperColor) = PhotoLook.InkLookColors(look);
            RaiseChanged();
        }

        public void SetInkColor(Color color)
        {
            Look.InkColor = color;
            RaiseChanged();
        }

        public void SetPaperColor(Color color)
        {
            Look.PaperColor = color;
            RaiseChanged();
        }

        public void SetLineDetail(float detail)
        {
            // This and the next amounts are fractions clamped to 0..1; for example, 1.4 becomes 1
            // and -0.2 becomes 0.
            Look.LineDetail = Mathf.Clamp01(detail);
            RaiseChanged();
        }

        public void SetShadeDarkness(float darkness)
        {
            Look.ShadeDarkness = Mathf.Clamp01(darkness);
            RaiseChanged();
        }

        public void SetFisheye(float amount)
        {
            Look.Fisheye = Mathf.Clamp01(amount);
            RaiseChanged();
        }

        public void SetFrameShape(FrameShape shape)
        {
            // Stored on the capture as its crop rather than on the look.
            Capture.Crop = shape;
            RaiseChanged();
        }

        public void SetVignette(float amount)
        {
            Look.Vignette = Mathf.Clamp01(amount);
            RaiseChanged();
        }

        public void SetAperture(float fNumber)
        {
            // Setting an aperture also turns depth of field on; the f-number is clamped to the
            // aperture range.
            Look.DepthOfField = true;
            Look.Aperture = Mathf.Clamp(fNumber, PhotoLook.MinAperture, PhotoLook.MaxAperture);
            RaiseChanged();
        }

        public void FocusOnSelected()
        {
            PhotoSession.Entry? entry = ReadySelected();
            if (entry == null)
                return;
            Camera? camera = CurrentCamera();
            if (camera == null)
            {
                Status?.Invoke(Localization.Translate("MunShot/Status/NoCamera"));
                return;
            }
            string name = entry.Double.Source.Name;
            if (!PhotoSession.BoundsOf(entry, out Bounds bounds))
            {
                _logger.LogWarning("Photo mode: can't focus on " + name + "; their double has no bounds.");
                return;
            }
            // Measured along the view direction, not as a straight line: a double 10 m ahead and 5
            // m to the side gives 10. A negative result means the double is behind the camera, and
            // it is refused below.
            float distance = Vector3.Dot(bounds.center - camera.transform.position, camera.transform.forward);
            if (distance < PhotoLook.MinFocusDistance)
            {
                Status?.Invoke(Localization.Format("MunShot/Status/FocusBehind", name));
                return;
            }
            // SetFocusDistance also switches depth of field on and clamps the result to the
            // maximum focus distance.
            SetFocusDistance(distance);
            Status?.Invoke(Localization.Format("MunShot/Status/FocusedOn", name));
        }

        /// <summary>
        /// Returns the selected double only once it has finished building. Otherwise it tells the
        /// player whether to bring a kerbal or wait, and returns null. Every pose and helmet
        /// command starts here.
        /// </summary>
        private PhotoSession.Entry? ReadySelected()
        {
            PhotoSession.Entry? entry = Session.Selected;
            if (entry != null && entry.IsReady)
                return entry;
            Status?.Invoke(entry == null
                ? Localization.Translate("MunShot/Status/BringKerbalFirst")
                : Localization.Translate("MunShot/Status/StillBuilding"));
            return null;
        }

        private void OnEntryChanged(PhotoSession.Entry entry)
        {
            // Targets are rebuilt before reporting, so a double that just became ready can already
            // be orbited.
            RefreshOrbitTargets();
            if (entry.IsReady)
                Status?.Invoke(Localization.Format("MunShot/Status/InFrontOfCamera", entry.Double.Source.Name));
            else
                Status?.Invoke(Localization.Format("MunShot/Status/BuildFailed", entry.Double.Source.Name));
            RaiseChanged();
        }

        /// <summary>
        /// Only a double becomes the camera's orbit target; selecting a light or effect leaves the
        /// camera's target unchanged.
        /// </summary>
        private void OnClicked(IPlaceable placeable)
        {
            if (placeable is PhotoSession.Entry entry)
            {
                Camera.SetTarget(OrbitTargetFor(entry));
                Status?.Invoke(Localization.Format("MunShot/Status/Selected", entry.Double.Source.Name));
            }
            else if (placeable is PhotoLight light)
            {
                Status?.Invoke(Localization.Format("MunShot/Status/Selected", LightName(light)));
            }
            else if (placeable is PhotoEffect effect)
            {
                Status?.Invoke(Localization.Format("MunShot/Status/Selected", EffectName(effect)));
            }
            RaiseChanged();
        }

        private void RaiseChanged()
        {
            Changed?.Invoke();
        }

        /// <summary>
        /// Info and Warn are handed to the helpers as callbacks, so they log through this mod's
        /// logger.
        /// </summary>
        private void Info(string message)
        {
            _logger.LogInfo(message);
        }

        private void Warn(string message)
        {
            _logger.LogWarning(message);
        }

        /// <summary>Rebuilds the orbit targets: the player's vessel, then every ready double. A camera target that is no
        /// longer among them is dropped.</summary>
        private void RefreshOrbitTargets()
        {
            _orbitTargets.Clear();
            OrbitTarget? vesselTarget = ActiveVesselTarget();
            if (vesselTarget != null)
                _orbitTargets.Add(vesselTarget);
            foreach (PhotoSession.Entry entry in Session.Entries)
            {
                // Doubles still building are left out, so orbit cannot target them until they are
                // ready.
                if (entry.IsReady)
                    _orbitTargets.Add(OrbitTargetFor(entry));
            }
            // A target no longer in the list is cleared, so the camera never orbits a removed
            // double.
            if (Camera.Target != null && !_orbitTargets.Contains(Camera.Target))
                Camera.SetTarget(null);
        }

        private OrbitTarget? ActiveVesselTarget()
        {
            VesselComponent? vessel = GameManager.Instance?.Game?.ViewController?.GetActiveSimVessel(true);
            // A new target is built only when the active vessel changes, so each refresh returns
            // the same instance; a null vessel is cached the same way.
            if (vessel != _targetVessel)
            {
                _targetVessel = vessel;
                _vesselTarget = MunShot.Cameras.OrbitTargets.Vessel(vessel);
            }
            return _vesselTarget;
        }

        private OrbitTarget OrbitTargetFor(PhotoSession.Entry entry)
        {
            // Before the lookup, targets of doubles that have left the session are dropped from
            // the cache.
            foreach (PhotoSession.Entry gone in _doubleTargets.Keys.Where(it => !Session.Entries.Contains(it)).ToList())
                _doubleTargets.Remove(gone);

            // Reusing the cached instance keeps it matching the one in _orbitTargets and the
            // camera's current target.
            if (!_doubleTargets.TryGetValue(entry, out OrbitTarget target))
            {
                // Yields null once the double has left the session or has no bounds, and otherwise
                // the center of its bounds.
                target = new OrbitTarget(entry.Double.Source.Name, () =>
                {
                    if (!Session.Entries.Contains(entry) || !PhotoSession.BoundsOf(entry, out Bounds bounds))
                        return null;
                    return bounds.center;
                });
                _doubleTargets[entry] = target;
            }
            return target;
        }

        private void ListenToScreenshotKey(bool listen)
        {
            // Any earlier subscription is removed first, so calling with true twice does not
            // attach the handler twice.
            if (_screenshotKey != null)
            {
                _screenshotKey.performed -= OnScreenshotKey;
                _screenshotKey = null;
            }
            if (!listen)
                return;

            GameInput? input = GameManager.Instance?.Game?.Input;
            // When the game has no input yet, the key stays null and only a warning is logged.
            _screenshotKey = input != null ? input.Global.TakeScreenshot : null;
            if (_screenshotKey != null)
            {
                _screenshotKey.performed += OnScreenshotKey;
                return;
            }
            _logger.LogWarning("Photo mode: the game's screenshot key isn't available; use Take photo instead.");
        }

        private void OnScreenshotKey(InputAction.CallbackContext context)
        {
            Capture.Take();
        }

        /// <summary>True when the camera is within 2 m of the ground or of a double.</summary>
        private bool IsUpClose(Camera? camera)
        {
            if (camera == null)
                return false;
            Vector3 position = camera.transform.position;
            // Ground is found with a sphere test that ignores triggers; doubles are checked by
            // squared distance to their bounds against the squared range, which avoids a square
            // root.
            if (Physics.CheckSphere(position, PhotoCamera.UpCloseRange, SurfaceSnap.GroundLayers, QueryTriggerInteraction.Ignore))
                return true;
            foreach (PhotoSession.Entry entry in Session.Entries)
            {
                if (PhotoSession.BoundsOf(entry, out Bounds bounds) && bounds.SqrDistance(position) < PhotoCamera.UpCloseRange * PhotoCamera.UpCloseRange)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Asks the game on every call; null anywhere along the chain gives null, which callers
        /// treat as having no camera.
        /// </summary>
        private static Camera? CurrentCamera() =>
            GameManager.Instance?.Game?.GraphicsManager?.GetCurrentUnityCamera();

        /// <summary>
        /// Shared shape of DropToSurface and the StandUpright lambda: it returns whether the double
        /// was placed and gives a message for the status line.
        /// </summary>
        private delegate bool PlaceAction(PhotoSession.Entry entry, out string message);
    }
}
