using Redux.Modules;
using UnityEngine;

namespace MunShot.Cameras
{
    // Keyboard and mouse bindings for the photo camera. Holding the right mouse button looks
    // around, reading the mouse delta every frame with the cursor locked and hidden so the
    // pointer can't wander off; the wheel steps, and the rest comes from the settings' bindings.
    public sealed class KeyboardMouseCameraInput
    {
        // Mouse travel to degrees of look.
        private const float DegreesPerPixel = 0.15f;

        private bool _looking;
        private CursorLockMode _cursorLockBeforeLook;
        private bool _cursorVisibleBeforeLook;

        // A fresh read of this frame's bindings: the mouse look and wheel unless mouseTaken, the
        // rest only when keyboardTaken is false. 'taken' means a text field has focus, so typing
        // your way through the dialogue doesn't also spin and fly the camera.
        public PhotoCameraIntent Read(bool mouseTaken, bool keyboardTaken)
        {
            PhotoCameraIntent intent = new PhotoCameraIntent();

            UpdateLooking(mouseTaken);
            if (_looking)
            {
                // Mouse movement in pixels becomes degrees: 100 px of travel gives 15° of look.
                intent.Look = Mouse.SystemDelta * DegreesPerPixel;
            }

            if (!mouseTaken)
            {
                // Raw scroll is passed on as a step count, and its sign gives the direction.
                intent.Steps = Mouse.SystemScroll.y;
            }

            if (keyboardTaken)
            {
                return intent;
            }

            // Opposed directions cancel; diagonals are scaled back to full speed rather than
            // travelling faster than a straight line.
            intent.Move = Vector2.ClampMagnitude(new Vector2(
                Axis(MunShotSettings.Right.Held, MunShotSettings.Left.Held),
                Axis(MunShotSettings.Forward.Held, MunShotSettings.Back.Held)), 1f);
            intent.Roll = Axis(MunShotSettings.RollLeft.Held, MunShotSettings.RollRight.Held);

            intent.Fast = MunShotSettings.Fast.Held;
            intent.Slow = MunShotSettings.Slow.Held;
            intent.Level = MunShotSettings.LevelHorizon.Down;
            return intent;
        }

        public void Reset()
        {
            StopLooking();
        }

        private void UpdateLooking(bool mouseTaken)
        {
            Mouse.MouseButton button = Mouse.Right;
            bool holding = button != null && button.IsPressed();

            // Look starts only on the frame the button is pressed, and never while the mouse is
            // taken. A button already held when the mouse is freed does not start looking.
            if (!_looking && holding && button.WasPressedThisFrame() && !mouseTaken)
            {
                _looking = true;
                // The cursor's state is saved so that stopping puts back exactly what was there.
                _cursorLockBeforeLook = Cursor.lockState;
                _cursorVisibleBeforeLook = Cursor.visible;
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
                return;
            }

            // Releasing the button ends look even while the mouse is taken.
            if (_looking && !holding)
            {
                StopLooking();
            }
        }

        private void StopLooking()
        {
            // Without this guard, the saved values would be applied when look never started.
            if (!_looking)
            {
                return;
            }

            _looking = false;
            Cursor.lockState = _cursorLockBeforeLook;
            Cursor.visible = _cursorVisibleBeforeLook;
        }

        private static float Axis(bool positive, bool negative)
            => (positive ? 1f : 0f) - (negative ? 1f : 0f);
    }
}
