// Stand-in for the loader's camera extensions (Redux.Cameras: camera shots and their overrides, first-person targets).
using KSP.Sim;

namespace Redux.Cameras
{
    /// <summary>Where a camera should be and how it sees, in the game's frames.</summary>
    public partial interface ICameraShot
    {
        Position CameraPosition { get; }
        Rotation CameraRotation { get; }
        Vector CameraForward { get; }
        Vector CameraUp { get; }
        double FieldOfView { get; }
        double OrthographicSize { get; }
        bool IsOrthographic { get; }
    }

    /// <summary>Something that hands the camera manager a shot (e.g. an override of a camera's shot).</summary>
    public partial interface ICameraShotProvider
    {
        ICameraShot Shot { get; }
    }

    /// <summary>A shot provider that also asks for a near clip plane.</summary>
    public partial interface ICameraNearClipProvider
    {
        float NearClipPlane { get; }
    }

    /// <summary>A kerbal the first-person camera can look through.</summary>
    public partial class FirstPersonCameraTarget
    {
        public FirstPersonCameraTarget(string kerbalName) { KerbalName = kerbalName; }
        public string KerbalName { get; }
    }
}
