using System;
using UnityEngine;

namespace MunShot.Capture
{
    // Tells the engine to load textures at full detail while photo mode is
    // open, by giving the camera's streaming controller a negative mipmap bias.
    public sealed class SharpTextures
    {
        // The mipmap bias set on the camera's streaming controller.
        const float Bias = -2f;

        readonly Action<string> _logInfo;

        Camera _camera;
        StreamingController _controller;
        bool _added;
        float _priorBias;

        public bool IsEngaged { get; private set; }

        public SharpTextures(Action<string> logInfo)
        {
            _logInfo = logInfo ?? throw new ArgumentNullException(nameof(logInfo));
        }

        public void Engage()
        {
            if (IsEngaged) return;

            if (!QualitySettings.streamingMipmapsActive)
            {
                // Without streaming, textures are already loaded at full
                // resolution.
                _logInfo("Photo mode: texture streaming is off, so every texture is already as sharp as it gets.");
                return;
            }

            // No camera is touched here. The bias is applied on the next Tick.
            IsEngaged = true;
        }

        // Called once a frame. Follows the given camera: when it changes, the
        // previous camera is put back and the new one gets the bias.
        public void Tick(Camera camera)
        {
            // Also applies the bias again once the controller has been destroyed, since a
            // destroyed component compares equal to null.
            if (!IsEngaged || (camera == _camera && _controller != null)) return;

            // The previous camera is put back before the new one is touched, so at most one camera
            // carries the bias.
            Restore();

            if (camera == null) return;

            _camera = camera;
            _controller = camera.GetComponent<StreamingController>();
            // A controller added here is destroyed on restore. One that was already on the camera
            // only gets its earlier bias back.
            _added = _controller == null;

            if (_added)
            {
                _controller = camera.gameObject.AddComponent<StreamingController>();
            }

            _priorBias = _controller.streamingMipmapBias;
            _controller.streamingMipmapBias = Bias;
        }

        public void Release()
        {
            // Can be called when not engaged, because Restore does nothing without a controller.
            IsEngaged = false;
            Restore();
        }

        void Restore()
        {
            if (_controller != null)
            {
                if (_added)
                {
                    UnityEngine.Object.Destroy(_controller);
                }
                else
                {
                    _controller.streamingMipmapBias = _priorBias;
                }
            }

            _camera = null;
            _controller = null;
            _added = false;
        }
    }
}
