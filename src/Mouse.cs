using UnityEngine;
using UnityEngine.InputSystem.Controls;
using Device = UnityEngine.InputSystem.Mouse;

namespace MunShot
{
    /// <summary>
    /// The mouse, read straight off the input system's device rather than through the game's
    /// actions, which photo mode locks. Without a mouse the buttons are null and the rest reads
    /// zero.
    /// </summary>
    public static class Mouse
    {
        /// <summary>
        /// What one wheel notch reads as on the game's input system: Windows' wheel delta, 120.
        /// Touchpads and smooth wheels report parts of it, which become parts of a notch.
        /// </summary>
        private const float Notch = 120f;

        private static Device _device;
        private static MouseButton _left;
        private static MouseButton _right;

        /// <summary>The pointer in screen pixels, origin bottom-left, as the cameras' screen points.</summary>
        public static Vector2 Position => Current != null ? Current.position.ReadValue() : Vector2.zero;

        public static MouseButton Left => Current != null ? _left : null;

        public static MouseButton Right => Current != null ? _right : null;

        /// <summary>This frame's movement in pixels, +y up; the device still reports it while the
        /// cursor is locked and hidden.</summary>
        public static Vector2 SystemDelta => Current != null ? Current.delta.ReadValue() : Vector2.zero;

        /// <summary>This frame's wheel in notches, about ±1 each, + away from the player.</summary>
        public static Vector2 SystemScroll
        {
            get
            {
                if (Current == null) return Vector2.zero;
                // 120 gives one notch, -240 two towards the player, 40 a third of one.
                return Current.scroll.ReadValue() / Notch;
            }
        }

        /// <summary>The current mouse; the buttons are rewrapped when the device changes.</summary>
        private static Device Current
        {
            get
            {
                Device device = Device.current;
                if (device != _device)
                {
                    _device = device;
                    _left = device != null ? new MouseButton(device.leftButton) : null;
                    _right = device != null ? new MouseButton(device.rightButton) : null;
                }
                return device;
            }
        }

        /// <summary>One of the mouse's buttons.</summary>
        public sealed class MouseButton
        {
            private readonly ButtonControl _control;

            internal MouseButton(ButtonControl control)
            {
                _control = control;
            }

            public bool IsPressed() => _control.isPressed;

            public bool WasPressedThisFrame() => _control.wasPressedThisFrame;

            public bool WasReleasedThisFrame() => _control.wasReleasedThisFrame;
        }
    }
}
