/*
 * Flies photo mode's free and orbit cameras with scripted input through the Flight harness and
 * reads the result off FlightScene.Camera's transform. In these tests, Flight.Open begins with
 * photo mode already open, and Flight.Start begins with it closed, ready for the LeftAlt+P toggle.
 * f.Run plays commands such as "hold W 30", "key R", "mouse x y", "down right" and "wheel n", and
 * each command advances frames. The later tests check that photo mode hands the flight camera,
 * input and pause back to the game, and that it refuses to open when it can't take the camera.
 */
using System;
using System.Linq;
using KSP.Game;
using MunShot.Cameras;
using Redux.Rendering;
using Stubs;
using UnityEngine;
using Xunit;

namespace MunShot.Tests;

/// <summary>The free and orbit camera flown from the keys, mouse and wheel, read off the game's flight camera.</summary>
public sealed class PhotoCameraTests
{
    static Camera Cam => FlightScene.Camera;

    /// <summary>
    /// The default tolerance is 1 cm (or 0.01 degrees for angles), which absorbs float drift over
    /// 30 to 60 frames of integration.
    /// </summary>
    static void Near(float expected, float actual, float within = 0.01f) =>
        Assert.True(Math.Abs(expected - actual) <= within, $"expected {expected}, got {actual}");

    [Theory]
    [InlineData(KeyCode.None, 2.5f)]          // 30 frames at 5 m/s
    [InlineData(KeyCode.LeftControl, 0.5f)]   // slow: ×0.2
    [InlineData(KeyCode.LeftShift, 15.027f)]  // fast: 25 m/s doubling each second, Σ 25·2^(k/60)/60 for k = 1..30
    public void WFliesForwardAtTheChosenSpeed(KeyCode modifier, float metres)
    {
        using var f = Flight.Open();
        Vector3 start = Cam.transform.position, forward = Cam.transform.forward;
        // Release(KeyCode.None) is also called in the unmodified case, so the test treats it as
        // having no effect.
        if (modifier != KeyCode.None) InputState.Press(modifier);
        f.Run("hold W 30");
        InputState.Release(modifier);

        Vector3 moved = Cam.transform.position - start;
        Near(metres, Vector3.Dot(moved, forward));
        // Any sideways or vertical drift would show here, because the movement has to lie entirely
        // along the starting forward axis.
        Near(0f, Vector3.ProjectOnPlane(moved, forward).magnitude);
    }

    [Fact]
    public void RightDragLooksAroundWithTheCursorLockedUntilLetGo()
    {
        using var f = Flight.Open();
        Vector3 forward = Cam.transform.forward, up = Cam.transform.up;
        // The cursor is moved before the button goes down, so the drag measures exactly 100 px
        // from 960 to 1060.
        f.Run("mouse 960 540", "down right", "mouse 1060 540");
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        f.Run("up right", "mouse 1160 540");

        // 100 px to the right is 15° of yaw; moving after letting go turns nothing.
        Near(15f, Vector3.SignedAngle(forward, Cam.transform.forward, up), 0.05f);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Cursor.visible);
    }

    [Fact]
    public void QRollsAndRLevelsTheHorizonKeepingTheView()
    {
        using var f = Flight.Open();
        Vector3 forward = Cam.transform.forward, up = Cam.transform.up;
        f.Run("hold Q 60");
        // Holding Q for 60 frames rolls the camera 45 degrees about its forward axis, which works
        // out to 0.75 degrees per frame.
        Near(45f, Vector3.SignedAngle(up, Cam.transform.up, forward), 0.05f);

        // R should undo the roll and leave yaw and pitch untouched, which is why the forward
        // direction is compared again below.
        f.Run("key R");
        // Planet up here is world up (Kerbin's centre is 600 km below): the right axis lies flat again.
        Near(0f, Cam.transform.right.y, 1e-3f);
        Assert.True(Cam.transform.up.y > 0f);
        Near(0f, Vector3.Angle(forward, Cam.transform.forward), 0.05f);
    }

    [Fact]
    public void WheelMovesAlongTheCamerasUp()
    {
        using var f = Flight.Open();
        Vector3 start = Cam.transform.position, up = Cam.transform.up;
        f.Run("wheel 2");
        // Two notches × 5 m/s × 0.2 s.
        Near(2f, Vector3.Dot(Cam.transform.position - start, up));
    }

    [Fact]
    public void OrbitCirclesTheVesselAndTheWheelZooms()
    {
        using var f = Flight.Open();
        // The mode change is read back after one frame, so SetCameraMode takes effect on the next
        // tick.
        f.PhotoMode.SetCameraMode(PhotoCameraMode.Orbit);
        f.Run("frames 1");
        Assert.Equal(PhotoCameraMode.Orbit, f.PhotoMode.Camera.Mode);
        Assert.True(f.PhotoMode.Camera.Target.TryGetCentre(out Vector3 centre));
        float distance = Vector3.Distance(Cam.transform.position, centre);
        Vector3 before = Cam.transform.position;

        // A 300 px drag must swing the camera around the centre at the same distance while it
        // keeps looking at the centre.
        f.Run("mouse 960 540", "down right", "mouse 1260 540", "up right");
        Near(distance, Vector3.Distance(Cam.transform.position, centre), 0.01f);
        Near(0f, Vector3.Angle(Cam.transform.forward, centre - Cam.transform.position), 0.05f);
        Assert.True(Vector3.Distance(before, Cam.transform.position) > 1f);

        f.Run("wheel 1");
        // One wheel notch shortens the distance to 90 percent, so 10 m becomes 9 m.
        Near(distance * 0.9f, Vector3.Distance(Cam.transform.position, centre), 0.01f);
    }

    [Fact]
    public void OpeningIsRefusedWithoutTheFlightCameraAndLeavesTheGameAlone()
    {
        using var f = Flight.Start();
        // Making the map camera primary leaves photo mode with no flight camera to take over,
        // which forces it to refuse.
        FlightScene.Game.CameraManager.PrimaryScreenCameraID = CameraID.Map;
        f.Run("key LeftAlt+P", "frames 1");

        Assert.False(f.PhotoMode.IsOpen);
        Assert.Contains(f.Log, l => l.StartsWith("[Error] Photo camera: can't take over the camera"));
        Assert.False(FlightScene.Game.ViewController.IsPaused);
        Assert.True(FlightScene.Game.CameraManager.InputEnabled);
        // Photo mode must not leave any render hook registered from its own assembly after it
        // refuses to open.
        Assert.All(CameraRenderHooks.Hooks, h => Assert.NotEqual(typeof(PhotoMode).Assembly, h.GetType().Assembly));
    }

    [Fact]
    public void ClosingGivesTheCameraBack()
    {
        using var f = Flight.Open();
        // The camera is flown first so that its shot has changed, and the second LeftAlt+P then
        // closes photo mode.
        f.Run("hold W 30", "key LeftAlt+P", "frames 1");
        Assert.False(f.PhotoMode.IsOpen);
        var manager = FlightScene.Game.CameraManager;
        // Closing must remove the camera-shot override, so the flight camera is back on the
        // manager's own FlightShot.
        Assert.Same(manager.FlightShot, manager.GetCameraShotIncludeOverride(CameraID.Flight));
        Assert.True(manager.InputEnabled);
    }
}
