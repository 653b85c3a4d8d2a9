using System;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace MunShot.Posing
{
    /// <summary>
    /// A camera that draws only the handles' layer over the game's view: it copies the
    /// given view's position, projection and viewport each frame and sets its depth above
    /// every other game camera, so the handles stay on top.
    /// </summary>
    public sealed class HandlesCamera : IDisposable
    {
        /// <summary>The layer the handles are made in.</summary>
        public const int Layer = 8;

        /// <summary>
        /// The logger is required and checked once here, so every later log call can use it
        /// directly.
        /// </summary>
        private readonly Action<string> _logInfo;
        private Camera _camera;
        /// <summary>
        /// This buffer is reused every frame so the camera list isn't allocated again each time.
        /// HighestDepth grows it.
        /// </summary>
        private Camera[] _all = new Camera[16];

        public HandlesCamera(Action<string> logInfo)
        {
            _logInfo = logInfo ?? throw new ArgumentNullException(nameof(logInfo));
        }

        /// <summary>Copy the game's view this frame, or stop drawing over it when there is
        /// nothing to draw over.</summary>
        public void Follow(Camera view)
        {
            if (view == null)
            {
                // The camera is disabled rather than destroyed, and is picked up again when a view
                // comes back.
                if (_camera != null) _camera.enabled = false;
                return;
            }
            if (_camera == null)
            {
                Create();
            }
            var from = view.transform;
            _camera.transform.SetPositionAndRotation(from.position, from.rotation);
            _camera.fieldOfView = view.fieldOfView;
            _camera.nearClipPlane = view.nearClipPlane;
            _camera.farClipPlane = view.farClipPlane;
            _camera.rect = view.rect;
            _camera.targetTexture = view.targetTexture;
            _camera.targetDisplay = view.targetDisplay;
            // Depth is worked out again every frame, because the game's cameras can change theirs.
            _camera.depth = HighestDepth() + 1;
            _camera.enabled = true;
        }

        public void Dispose()
        {
            if (_camera != null) UnityEngine.Object.Destroy(_camera.gameObject);
            _camera = null;
        }

        private void Create()
        {
            var host = new GameObject("MunShot handles camera")
            {
                hideFlags = HideFlags.DontSave,
            };
            // The camera outlives scene loads. Only Dispose removes it.
            UnityEngine.Object.DontDestroyOnLoad(host);
            _camera = host.AddComponent<Camera>();
            _camera.cullingMask = 1 << Layer;
            // Nothing is cleared, so the game's image under the handles is kept.
            _camera.clearFlags = CameraClearFlags.Nothing;
            _camera.allowHDR = true;
            _camera.allowMSAA = false;
            _camera.useOcclusionCulling = false;
            // Only the handles are drawn: no post-processing, shadows, or colour and depth
            // textures, and no volumes.
            var data = _camera.GetUniversalAdditionalCameraData();
            data.renderPostProcessing = false;
            data.renderShadows = false;
            data.requiresColorOption = CameraOverrideOption.Off;
            data.requiresDepthOption = CameraOverrideOption.Off;
            data.volumeLayerMask = 0;
            _logInfo($"Photo mode: handles camera made, drawing layer {Layer} ({LayerMask.LayerToName(Layer)}) " +
                "over the game's cameras without post-processing.");
        }

        private float HighestDepth()
        {
            if (_all.Length < Camera.allCamerasCount)
            {
                // Doubling leaves room for cameras added later before the buffer must grow again.
                _all = new Camera[Camera.allCamerasCount * 2];
            }
            var count = Camera.GetAllCameras(_all);
            var highest = float.MinValue;
            for (var i = 0; i < count; i++)
            {
                var camera = _all[i];
                // Leaving this camera out keeps its own depth from pushing itself up by one every
                // frame.
                if (camera != _camera && camera.cameraType == CameraType.Game && camera.depth > highest)
                {
                    highest = camera.depth;
                }
            }
            // With no other game camera, the handles camera gets depth 1.
            return highest == float.MinValue ? 0 : highest;
        }
    }
}
