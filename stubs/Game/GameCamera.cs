// Stand-in for the game's camera manager (KSP.Game UniverseCameraManager, CameraID): each LateUpdate it puts the flight camera where the current shot (or its override) says.
using System.Collections.Generic;
using KSP.Sim;
using Redux.Cameras;
using UnityEngine;

namespace KSP.Game
{
    public enum CameraID { Flight, Map, OAB, KSC, TrackingStation }

    /// <summary>The game's own flight shot: a fixed pose and field of view.</summary>
    public partial class FlightCameraShot : ICameraShot, ICameraShotProvider
    {
        public Position CameraPosition { get; set; }
        public Rotation CameraRotation { get; set; }
        public double FieldOfView { get; set; } = 60d;
        public Vector CameraForward => new(CameraRotation.coordinateSystem, CameraRotation.localRotation * new Vector3d(0, 0, 1));
        public Vector CameraUp => new(CameraRotation.coordinateSystem, CameraRotation.localRotation * new Vector3d(0, 1, 0));
        public double OrthographicSize => 5d;
        public bool IsOrthographic => false;
        public ICameraShot Shot => this;
    }

    public partial class UniverseCameraManager : MonoBehaviour
    {
        readonly Dictionary<CameraID, ICameraShotProvider> _overrides = new();

        public CameraID PrimaryScreenCameraID { get; set; } = CameraID.Flight;
        public FlightCameraShot FlightShot { get; } = new();
        public bool InputEnabled { get; private set; } = true;
        public FirstPersonCameraTarget ActiveFirstPersonCameraTarget { get; private set; }
        public bool IsFirstPersonCameraActive => ActiveFirstPersonCameraTarget != null;
        /// <summary>How many times a shot was (re)built and applied to the camera.</summary>
        public int ShotsApplied { get; private set; }

        public void DisableInput() => InputEnabled = false;
        public void EnableInput() => InputEnabled = true;

        public bool ExitFirstPersonCamera(bool instant)
        {
            if (ActiveFirstPersonCameraTarget == null) return false;
            ActiveFirstPersonCameraTarget = null;
            return true;
        }

        /// <summary>Looks through a kerbal in the scene; false when no built kerbal has that name.</summary>
        public bool SelectFirstPersonCameraTarget(FirstPersonCameraTarget target)
        {
            foreach (var model in FindObjectsByType<Kerbal3DModel>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                if (target != null && model.CharacterExists && model.ThisKerbalInfo?.Attributes.GetFullName() == target.KerbalName)
                {
                    ActiveFirstPersonCameraTarget = target;
                    return true;
                }
            return false;
        }

        public void SetCameraShotOverride(CameraID id, ICameraShotProvider provider) => _overrides[id] = provider;
        public void ClearCameraShotOverride(CameraID id) => _overrides.Remove(id);

        public ICameraShot GetCameraShotIncludeOverride(CameraID id) =>
            _overrides.TryGetValue(id, out var provider) && provider != null ? provider.Shot : id == CameraID.Flight ? FlightShot : null;

        public void RefreshCameraShot(CameraID id) { if (id == PrimaryScreenCameraID) Apply(); }

        void LateUpdate() => Apply();

        /// <summary>Puts the flight camera (and the scaled camera with it) where the shot says.</summary>
        void Apply()
        {
            var game = GameManager.Instance?.Game;
            var camera = game?.GraphicsManager.GetCurrentUnityCamera();
            var space = game?.UniverseView.PhysicsSpace;
            var shot = GetCameraShotIncludeOverride(PrimaryScreenCameraID);
            if (camera == null || space == null || shot == null) return;
            var position = (Vector3)space.PositionToPhysics(shot.CameraPosition);
            var rotation = (Quaternion)space.RotationToPhysics(shot.CameraRotation);
            camera.transform.SetPositionAndRotation(position, rotation);
            camera.fieldOfView = (float)shot.FieldOfView;
            _overrides.TryGetValue(PrimaryScreenCameraID, out var provider);
            camera.nearClipPlane = (provider as ICameraNearClipProvider ?? shot as ICameraNearClipProvider)?.NearClipPlane ?? 0.5f;
            var scaled = game.GraphicsManager.GetCurrentScaledUnityCamera();
            if (scaled != null)
            {
                scaled.transform.rotation = rotation;
                scaled.fieldOfView = camera.fieldOfView;
                Stubs.FlightScene.PlaceScaledCamera(scaled, position);
            }
            ShotsApplied++;
        }
    }
}
