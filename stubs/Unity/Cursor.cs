// Stand-in for Unity's cursor (UnityEngine.Cursor): whether the pointer is locked and shown.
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
