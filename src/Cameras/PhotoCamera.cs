using System;
using Redux.Cameras;
using Redux.Modules;
using KSP.Game;
using KSP.Sim;
using KSP.Sim.impl;
using UnityEngine;

namespace MunShot.Cameras
{
    // The shot handed to the game's camera manager while photo mode drives the view: it reports
    // where the flight camera should be, and this one wins while the override is set. It is
    // always a perspective lens.
    public sealed class PhotoCamera : ICameraShotProvider, ICameraShot, ICameraNearClipProvider
    {
        public const float MinFieldOfView = 10f;
        public const float MaxFieldOfView = 140f;

        // Near clip for a close-up, against the usual 0.5.
        private const float CloseNearClip = 0.05f;

        // Close-up range, in metres.
        public const float UpCloseRange = 2f;

        private const float NearClip = 0.5f;
        private const float RollSpeed = 45f;
        /// <summary>
        /// One wheel step moves as far as 0.2 s of flying at base speed. At a fly speed of 10 m/s,
        /// that is 2 m per step.
        /// </summary>
        private const float WheelStepSeconds = 0.2f;
        /// <summary>
        /// Each wheel step multiplies the orbit distance by 0.9. From 100 m, one step in gives 90 m
        /// and one step out gives about 111 m.
        /// </summary>
        private const float OrbitZoomPerStep = 0.9f;
        private const float MinOrbitDistance = 0.5f;
        private const float MaxOrbitDistance = 20000f;
        private const float FastMultiplier = 5f;
        private const float SlowMultiplier = 0.2f;
        /// <summary>
        /// While boosting, speed doubles every second. From a base of 10 m/s, after 3 s it is 80
        /// m/s.
        /// </summary>
        private const float BoostDoublingSeconds = 1f;
        private const float MaxBoostSpeed = 2000f;

        private readonly KeyboardMouseCameraInput _keyboardMouse;
        private readonly Action<string> _logInfo;
        private readonly Action<string> _logError;

        private UniverseCameraManager _cameraManager;
        private FirstPersonCameraTarget _firstPersonTarget;
        private IPhysicsSpaceProvider _physicsSpace;
        /// <summary>
        /// Remembered so that Release only turns input back on if the game had it on.
        /// </summary>
        private bool _gameInputWasEnabled;

        private Position _position;
        private Rotation _rotation;
        private double _fieldOfView;
        private float _orbitDistance;
        private float _boostSeconds;

        public bool IsEngaged { get; private set; }
        public PhotoCameraMode Mode { get; private set; }
        public OrbitTarget Target { get; private set; }

        public event Action Changed;

        public PhotoCamera(KeyboardMouseCameraInput keyboardMouse, Action<string> logInfo, Action<string> logError)
        {
            _keyboardMouse = keyboardMouse ?? throw new ArgumentNullException(nameof(keyboardMouse));
            _logInfo = logInfo ?? throw new ArgumentNullException(nameof(logInfo));
            _logError = logError ?? throw new ArgumentNullException(nameof(logError));
        }

        public ICameraShot Shot => this;

        public Position CameraPosition => _position;
        public Rotation CameraRotation => _rotation;

        // Derived in the space the shot is given back to the game in (ICameraShot.IsPhysicsRelative).
        public Vector CameraForward => _physicsSpace.PhysicsToVector(PhysicsRotation() * Vector3.forward);
        public Vector CameraUp => _physicsSpace.PhysicsToVector(PhysicsRotation() * Vector3.up);

        // The shot reports the field of view as a double; callers set it as a float, clamped.
        double ICameraShot.FieldOfView => _fieldOfView;
        public float FieldOfView
        {
            get => (float)_fieldOfView;
            set => _fieldOfView = Mathf.Clamp(value, MinFieldOfView, MaxFieldOfView);
        }

        public double OrthographicSize => 5d;
        public bool IsOrthographic => false;

        // Member of ICameraNearClipProvider: a closer plane up close, so nearby hulls aren't
        // clipped away.
        public float NearClipPlane => UpClose ? CloseNearClip : NearClip;

        // Set by whoever wants the close near clip; cleared on release.
        public bool UpClose { get; set; }

        // Takes over the flight camera and disables gameplay input. Fails - and leaves the game's
        // camera alone - unless the camera manager and physics space are there, the flight camera
        // is on screen, and it has a shot to start from. A first-person camera is left on the way
        // in and its kerbal remembered, so that view is selected again on release.
        public bool Engage()
        {
            // Calling this again while engaged keeps the current shot and mode untouched.
            if (IsEngaged)
            {
                return true;
            }

            GameInstance game = GameManager.Instance?.Game;
            UniverseCameraManager cameraManager = game?.CameraManager;
            IPhysicsSpaceProvider physicsSpace = game?.UniverseView?.PhysicsSpace;
            if (cameraManager == null || physicsSpace == null)
            {
                _logError("Photo camera: can't take over the camera, the game's camera manager or physics space isn't there.");
                return false;
            }

            if (cameraManager.PrimaryScreenCameraID != CameraID.Flight)
            {
                _logError($"Photo camera: can't take over the camera, the screen shows the {cameraManager.PrimaryScreenCameraID} camera, not the flight camera.");
                return false;
            }

            // Read before leaving first person, so Release can select this kerbal again.
            _firstPersonTarget = cameraManager.IsFirstPersonCameraActive
                ? cameraManager.ActiveFirstPersonCameraTarget
                : null;
            if (cameraManager.ExitFirstPersonCamera(false))
            {
                _logInfo("Photo camera: left the first-person camera; it's selected again when photo mode closes.");
            }

            PartCameraController.Deactivate();

            // Read after leaving first person, so the shot starts from the outside view.
            ICameraShot startingShot = cameraManager.GetCameraShotIncludeOverride(CameraID.Flight);
            if (startingShot == null)
            {
                _logError("Photo camera: can't take over the camera, the flight camera has no shot to start from.");
                // The kerbal's view left above is selected again, so the game's camera is as it was.
                if (_firstPersonTarget != null) cameraManager.SelectFirstPersonCameraTarget(_firstPersonTarget);
                return false;
            }

            _cameraManager = cameraManager;
            _physicsSpace = physicsSpace;
            _position = startingShot.CameraPosition;
            // A non-positive field of view from the game falls back to 60°.
            _fieldOfView = startingShot.FieldOfView > 0
                ? Mathf.Clamp((float)startingShot.FieldOfView, MinFieldOfView, MaxFieldOfView)
                : 60d;
            _rotation = startingShot.CameraRotation;

            // Recorded before DisableInput, or it would always read as off.
            _gameInputWasEnabled = cameraManager.InputEnabled;
            cameraManager.DisableInput();
            cameraManager.SetCameraShotOverride(CameraID.Flight, this);
            // The override is set first and then refreshed, so the very next shot built is this
            // one.
            cameraManager.RefreshCameraShot(CameraID.Flight);

            // Set before SetMode, so Changed listeners already see IsEngaged as true.
            IsEngaged = true;
            SetMode(PhotoCameraMode.Free);
            _logInfo($"Photo camera: took over the flight camera at field of view {_fieldOfView:0.#}°.");
            return true;
        }

        // Gives the camera back: override cleared, refreshed, input restored the way the game
        // had it. Does nothing when not engaged.
        public void Release()
        {
            if (!IsEngaged)
            {
                return;
            }

            IsEngaged = false;
            _boostSeconds = 0f;
            // If look was held when photo mode closed, this restores the cursor's lock and
            // visibility.
            _keyboardMouse.Reset();

            UniverseCameraManager cameraManager = _cameraManager;
            if (cameraManager != null)
            {
                // The override is only cleared while it is still this camera, so an override
                // installed by someone else is left in place.
                if (cameraManager.GetCameraShotIncludeOverride(CameraID.Flight) == this)
                {
                    cameraManager.ClearCameraShotOverride(CameraID.Flight);
                    cameraManager.RefreshCameraShot(CameraID.Flight);
                }

                // Go back to the kerbal's view the player left photo mode from. If that figure is
                // gone by now, the flight camera stays outside as Engage left it.
                if (_firstPersonTarget != null && !cameraManager.SelectFirstPersonCameraTarget(_firstPersonTarget))
                {
                    _logInfo($"Photo camera: couldn't go back to {_firstPersonTarget.KerbalName}'s first-person view; it's no longer available.");
                }

                if (_gameInputWasEnabled)
                {
                    cameraManager.EnableInput();
                }
            }

            // These are reset directly, so Release raises no Changed event and logs no mode
            // change.
            _cameraManager = null;
            _physicsSpace = null;
            _firstPersonTarget = null;
            Target = null;
            Mode = PhotoCameraMode.Free;
            UpClose = false;
            _logInfo("Photo camera: gave the flight camera back.");
        }

        public void SetTarget(OrbitTarget target)
        {
            // Setting the same target again raises no Changed event.
            if (ReferenceEquals(Target, target))
            {
                return;
            }

            Target = target;
            if (Mode == PhotoCameraMode.Orbit)
            {
                // In orbit, a new target is aimed at straight away. A null target or one with no
                // centre drops back to free flight, and SetMode raises Changed itself.
                if (target == null || !BeginOrbit())
                {
                    SetMode(PhotoCameraMode.Free);
                    return;
                }

                Changed?.Invoke();
                return;
            }

            Changed?.Invoke();
        }

        public bool SetMode(PhotoCameraMode mode, out string message)
        {
            if (!IsEngaged)
            {
                message = Localization.Translate("MunShot/Status/CameraOff");
                return false;
            }

            if (mode == PhotoCameraMode.Orbit)
            {
                if (Target == null)
                {
                    message = Localization.Translate("MunShot/Status/PickOrbitTarget");
                    return false;
                }

                if (!BeginOrbit())
                {
                    message = Localization.Format("MunShot/Status/OrbitTargetGone", Target.Name);
                    return false;
                }
            }

            // Free mode is always accepted while engaged.
            SetMode(mode);
            message = mode == PhotoCameraMode.Orbit
                ? Localization.Format("MunShot/Status/Orbiting", Target.Name)
                : Localization.Translate("MunShot/Status/FlyingFree");
            return true;
        }

        // Called once a frame by the owner, before the game builds the frame's shot. Mouse look and
        // wheel are skipped when the mouse is taken; the other bindings when the keyboard is, so
        // typing your way through the dialogue doesn't spin and fly at the same time.
        public void Tick(bool mouseTaken, bool keyboardTaken)
        {
            if (!IsEngaged)
            {
                return;
            }

            // A different camera manager means the game instance changed under photo mode.
            if (_cameraManager == null || _physicsSpace == null || GameManager.Instance?.Game?.CameraManager != _cameraManager)
            {
                _logError("Photo camera: the game's camera manager went away while photo mode was open; letting go.");
                Release();
                return;
            }

            // Unscaled, so the camera keeps moving when the game is paused or its time scale
            // changes.
            float deltaTime = Time.unscaledDeltaTime;
            PhotoCameraIntent intent = _keyboardMouse.Read(mouseTaken, keyboardTaken);

            // Fast wins when both Fast and Slow are held.
            float speed = intent.Fast ? FastMultiplier : intent.Slow ? SlowMultiplier : 1f;

            Quaternion rotation = PhysicsRotation();

            // Degrees per second, scaled by the speed multiplier.
            float roll = intent.Roll * RollSpeed * speed * deltaTime;

            // Yaw about the camera's up and pitch about its right, with roll about its forward.
            rotation = Quaternion.AngleAxis(intent.Look.x, rotation * Vector3.up)
                     * Quaternion.AngleAxis(-intent.Look.y, rotation * Vector3.right)
                     * Quaternion.AngleAxis(roll, rotation * Vector3.forward)
                     * rotation;

            if (intent.Level)
            {
                // Applied only on the frame the key goes down, not while it is held.
                rotation = Levelled(rotation);
            }

            _rotation = _physicsSpace.PhysicsToRotation(rotation);

            if (Mode == PhotoCameraMode.Orbit)
            {
                // In orbit, distance comes from the wheel alone.
                TickOrbit(rotation * Vector3.forward, intent, speed);
            }
            else
            {
                TickFree(rotation, intent, speed, deltaTime);
            }
        }

        private void TickFree(Quaternion rotation, PhotoCameraIntent intent, float speed, float deltaTime)
        {
            // Move.x goes along the camera's right and Move.y along its forward. Vertical movement
            // comes from the wheel.
            Vector3 horizontal = rotation * new Vector3(intent.Move.x, 0f, intent.Move.y);
            float baseSpeed = MunShotSettings.FlySpeed * speed;

            // Fast keeps growing while it's held and there is somewhere to go; letting go (or
            // standing still) drops it straight back down.
            bool boosting = intent.Fast && horizontal.sqrMagnitude > 0.01f;
            _boostSeconds = boosting ? _boostSeconds + deltaTime : 0f;

            float flySpeed = boosting
                ? Mathf.Min(baseSpeed * Mathf.Pow(2f, _boostSeconds / BoostDoublingSeconds), Mathf.Max(MaxBoostSpeed, baseSpeed))
                : baseSpeed;

            Vector3 up = rotation * Vector3.up;
            // Wheel steps use the unboosted base speed and ignore deltaTime, because they count in
            // steps, not seconds.
            Vector3 offset = Vector3.ClampMagnitude(horizontal, 1f) * (flySpeed * deltaTime)
                           + up * (intent.Steps * baseSpeed * WheelStepSeconds);

            _position = _physicsSpace.PhysicsToPosition(PhysicsPosition() + offset);
        }

        private void TickOrbit(Vector3 forward, PhotoCameraIntent intent, float speed)
        {
            if (!Target.TryGetCentre(out Vector3 centre))
            {
                _logInfo($"Photo camera: {Target.Name} is gone; flying free.");
                // Cleared so the next Orbit request asks for a new target.
                Target = null;
                SetMode(PhotoCameraMode.Free);
                return;
            }

            // The speed multiplier scales the step count: with Fast on, one step zooms as 0.9⁵ ≈
            // 0.59.
            float zoom = Mathf.Pow(OrbitZoomPerStep, intent.Steps * speed);
            _orbitDistance = Mathf.Clamp(_orbitDistance * zoom, MinOrbitDistance, MaxOrbitDistance);

            // Sits behind the target along the view, at the distance kept: turning the view swings
            // the camera around the target.
            _position = _physicsSpace.PhysicsToPosition(centre - forward * _orbitDistance);
        }

        // Entering orbit looks straight at the target from wherever the camera is, at the current
        // distance. Returns false when the target has no centre to look at.
        private bool BeginOrbit()
        {
            if (Target == null || !Target.TryGetCentre(out Vector3 centre))
            {
                return false;
            }

            Vector3 position = PhysicsPosition();

            Quaternion rotation = PhysicsRotation();
            Vector3 toTarget = centre - position;
            float distance = toTarget.magnitude;
            // When the camera sits on the centre, there is no direction to turn to, so the
            // rotation is kept.
            if (distance > 0.001f)
            {
                // This turns by the shortest arc onto the target, with no separate roll added.
                rotation = Quaternion.FromToRotation(rotation * Vector3.forward, toTarget / distance) * rotation;
            }

            _rotation = _physicsSpace.PhysicsToRotation(rotation);
            // A camera closer than 0.5 m or farther than 20 km is moved to that limit along the
            // same line of sight.
            _orbitDistance = Mathf.Clamp(distance, MinOrbitDistance, MaxOrbitDistance);
            _position = _physicsSpace.PhysicsToPosition(centre - rotation * Vector3.forward * _orbitDistance);
            return true;
        }

        private void SetMode(PhotoCameraMode mode)
        {
            bool changed = Mode != mode;
            Mode = mode;
            // Boost resets on every call, even when the mode is unchanged.
            _boostSeconds = 0f;

            if (changed)
            {
                _logInfo($"Photo camera: {(mode == PhotoCameraMode.Orbit ? $"orbiting {Target?.Name}" : "flying free")}.");
            }

            // Changed is raised even when the mode stays the same.
            Changed?.Invoke();
        }

        // Turns the camera's up to the planet's up at its position, keeping the view direction.
        // Looking straight along that up, the camera's own up is flattened onto the horizon
        // instead, and the rotation is kept when that leaves nothing.
        private Quaternion Levelled(Quaternion rotation)
        {
            Vector3 up = PlanetUp();
            Vector3 forward = rotation * Vector3.forward;

            // When forward is almost parallel to up, LookRotation has no usable up to work with.
            if (Vector3.Cross(forward, up).sqrMagnitude > 1e-6f)
            {
                return Quaternion.LookRotation(forward, up);
            }

            Vector3 projected = Vector3.ProjectOnPlane(rotation * Vector3.up, up);
            return projected.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(forward, projected) : rotation;
        }

        private Quaternion PhysicsRotation() => (Quaternion)_physicsSpace.RotationToPhysics(_rotation);
        private Vector3 PhysicsPosition() => (Vector3)_physicsSpace.PositionToPhysics(_position);

        // Up from the planet at the camera's position, with the physics space's up as the fallback.
        private Vector3 PlanetUp() => Planet.UpAt(PhysicsPosition(), _physicsSpace.transform.up);
    }
}
