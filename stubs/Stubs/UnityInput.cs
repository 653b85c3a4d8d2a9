// Stand-in for Unity's legacy input manager and cursor (UnityEngine.Input, Cursor), read from Stubs.InputState.
using Stubs;

namespace UnityEngine
{
    public static partial class Input
    {
        public static Vector3 mousePosition => InputState.MousePosition;
        public static Vector2 mouseScrollDelta => new Vector2(0, InputState.Scroll);
        public static bool GetKey(KeyCode key) => InputState.IsHeld(key);
        public static bool GetKeyDown(KeyCode key) => InputState.WentDown(key);
        public static bool GetKeyUp(KeyCode key) => InputState.WentUp(key);
        public static bool GetMouseButton(int button) => InputState.ButtonHeld(button);
        public static bool GetMouseButtonDown(int button) => InputState.ButtonDown(button);
        public static bool GetMouseButtonUp(int button) => InputState.ButtonUp(button);
        public static string inputString => InputState.Typed;
    }
}

namespace UnityEngine
{
    public enum CursorLockMode { None, Locked, Confined }

    /// <summary>Stand-in for Unity's Cursor: whether the pointer is locked and shown.</summary>
    public static partial class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
