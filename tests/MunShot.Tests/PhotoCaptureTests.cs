/*
 * Covers taking a photo and the game state photo mode holds while it is open, using the same
 * Flight harness with photo mode open or closed. The shutter is pressed through the UI or through
 * TakePhoto, and the PNG appears under Application.persistentDataPath in PhotoCapture.Folder a
 * frame or two later. Files are compared as before-and-after sets, so photos from earlier steps
 * don't confuse the count. Other tests toggle LeftAlt+P and check that the pause, UI view,
 * streaming mip bias, input definitions and per-frame part hover all switch on while open and go
 * back to their earlier state on close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KSP.Game;
using KSP.UI;
using MunShot.Capture;
using Stubs;
using UnityEngine;
using Xunit;

namespace MunShot.Tests;

/// <summary>Taking the photo and what photo mode holds while open: the pause, the hidden HUD, sharp textures, the
/// input lock and the part-hover patch.</summary>
public sealed class PhotoCaptureTests
{
    static string Photos => Path.Combine(Application.persistentDataPath, PhotoCapture.Folder);

    /// <summary>
    /// A missing folder counts as no photos, so the tests can take before-and-after snapshots even
    /// before the first capture.
    /// </summary>
    static string[] Files() => Directory.Exists(Photos) ? Directory.GetFiles(Photos, "*.png") : Array.Empty<string>();

    // Width and height from the PNG's header.
    static (int, int) PixelSize(string png)
    {
        byte[] b = File.ReadAllBytes(png);
        // Per the PNG standard, the 8-byte signature comes first, then the IHDR chunk's length and
        // type, so width sits at bytes 16 to 19 and height at 20 to 23, both big-endian.
        return (b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19], b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23]);
    }

    [Fact]
    public void ThePhotoIsWrittenCroppedToEachFrameShape()
    {
        using var f = Flight.Open();
        var said = new List<string>();
        f.PhotoMode.Status += said.Add;
        // The screen is 1920×1080. Each shape takes the largest centred crop, rounded to whole
        // pixels: 3:2 at full height is 1620 wide, 21:9 at full width is 1920×9/21 = 822.86, which
        // rounds to 823, and 9:16 is 1080×9/16 = 607.5, which rounds to 608.
        var expected = new Dictionary<FrameShape, (int, int)>
        {
            [FrameShape.Full] = (1920, 1080), [FrameShape.Wide16By9] = (1920, 1080), [FrameShape.Photo3By2] = (1620, 1080),
            [FrameShape.Classic4By3] = (1440, 1080), [FrameShape.Square] = (1080, 1080),
            [FrameShape.Cinema21By9] = (1920, 823), [FrameShape.Portrait9By16] = (608, 1080),
        };
        // This check makes the table fail if a new FrameShape is added without an expected size.
        Assert.Equal(Enum.GetValues<FrameShape>().Length, expected.Count);
        foreach ((FrameShape shape, (int, int) size) in expected)
        {
            string[] before = Files();
            f.PhotoMode.SetFrameShape(shape);
            // Two frames are enough for the capture to finish and write its file.
            f.Run("click shutter", "frames 2");
            string photo = Assert.Single(Files().Except(before));
            Assert.Equal(size, PixelSize(photo));
            // The Status event's last message must name the exact file that was just written.
            Assert.Equal($"Photo saved: {photo}", said.Last());
        }
    }

    [Theory]
    [InlineData(FrameShape.Full, 0, 0, 1000, 600)]
    [InlineData(FrameShape.Wide16By9, 0, 18.75f, 1000, 562.5f)]
    [InlineData(FrameShape.Photo3By2, 50, 0, 900, 600)]
    [InlineData(FrameShape.Classic4By3, 100, 0, 800, 600)]
    [InlineData(FrameShape.Square, 200, 0, 600, 600)]
    [InlineData(FrameShape.Cinema21By9, 0, 85.714f, 1000, 428.571f)]
    [InlineData(FrameShape.Portrait9By16, 331.25f, 0, 337.5f, 600)]
    public void FitIsTheLargestCentredFrameOfTheShape(FrameShape shape, float x, float y, float width, float height)
    {
        // The frame fits a 1000×600 screen. For 3:2, the height stays at 600, the width is 900 and
        // x = (1000−900)/2 = 50. For 21:9, the width stays at 1000, the height is 428.571 and y =
        // (600−428.571)/2 = 85.714.
        Rect frame = PhotoFrame.Fit(1000, 600, shape);
        Assert.Equal(new[] { x, y, width, height }, new[] { frame.x, frame.y, frame.width, frame.height },
            new FloatNear());
    }

    /// <summary>
    /// Assert.Equal compares the two arrays item by item with this comparer. GetHashCode returns 0
    /// for every value so that hashing never separates nearly equal floats.
    /// </summary>
    sealed class FloatNear : IEqualityComparer<float>
    {
        public bool Equals(float a, float b) => Math.Abs(a - b) < 0.01f;
        public int GetHashCode(float value) => 0;
    }

    [Fact]
    public void ASecondTakeWhileCapturingIsIgnored()
    {
        using var f = Flight.Open();
        int started = 0, finished = 0;
        f.PhotoMode.Capture.Started += () => started++;
        f.PhotoMode.Capture.Finished += _ => finished++;
        f.PhotoMode.TakePhoto();
        f.Run("frames 1");
        // The second call comes one frame in, while the first capture is still running, so it must
        // start nothing.
        f.PhotoMode.TakePhoto();
        f.Run("frames 3");

        Assert.Equal((1, 1), (started, finished));
        Assert.Single(Files());
        Assert.False(f.PhotoMode.Capture.IsCapturing);
    }

    [Fact]
    public void ClosingMidCaptureCancelsItWithNothingToTell()
    {
        using var f = Flight.Open();
        var finished = new List<string>();
        f.PhotoMode.Capture.Finished += finished.Add;
        f.PhotoMode.TakePhoto();
        // Photo mode is closed while the capture is still running, and the three frames let any
        // leftover capture work run out.
        f.Run("key LeftAlt+P", "frames 3");

        // Finished is raised exactly once, with null in place of a saved path, and no file is left
        // behind.
        Assert.Equal(new string[] { null }, finished);
        Assert.False(f.PhotoMode.Capture.IsCapturing);
        Assert.Empty(Files());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TheGameStaysPausedWhileOpenAndGetsItsPauseBack(bool pausedBefore)
    {
        using var f = Flight.Start();
        var view = FlightScene.Game.ViewController;
        view.SetPause(pausedBefore);
        f.Run("key LeftAlt+P", "frames 1");
        Assert.True(view.IsPaused);

        // Photo mode re-applies the pause every frame, so an outside unpause lasts only until the
        // next tick.
        view.SetPause(false);
        f.Run("frames 1");
        Assert.True(view.IsPaused);

        f.Run("key LeftAlt+P", "frames 1");
        // Closing restores whatever pause state the game had before opening, whether it was paused
        // or not.
        Assert.Equal(pausedBefore, view.IsPaused);
    }

    [Fact]
    public void PartHoverIsSkippedOnlyWhilePhotoModeIsOpen()
    {
        using var f = Flight.Start();
        UIManager ui = FlightScene.Game.UI;
        // MouseOverUpdates grows by one per frame while the part-hover update runs, so a
        // difference of 0 over two frames means it was skipped.
        int runs = ui.MouseOverUpdates;
        f.Run("frames 2");
        Assert.Equal(runs + 2, ui.MouseOverUpdates);

        f.Run("key LeftAlt+P", "frames 1");
        runs = ui.MouseOverUpdates;
        f.Run("frames 2");
        Assert.Equal(runs, ui.MouseOverUpdates);

        f.Run("key LeftAlt+P", "frames 1");
        runs = ui.MouseOverUpdates;
        f.Run("frames 2");
        Assert.Equal(runs + 2, ui.MouseOverUpdates);
    }

    [Fact]
    public void HudSharpTexturesAndInputLockEngageWhileOpenAndReleaseOnClose()
    {
        using var f = Flight.Open();
        var game = FlightScene.Game;
        var flightActions = game.Input.Flight.Get().actions;
        Assert.Equal(UIStateViews.PhotoModeView, game.UI.ViewController.CurrentView);
        // The StreamingController added while open carries a mipmap bias of −2 for sharper
        // textures, and it is removed entirely on close.
        Assert.Equal(-2f, FlightScene.Camera.GetComponent<StreamingController>().streamingMipmapBias);
        Assert.False(game.InputManager.InputDefinitions["EVAInputDefinition"].Enabled);
        // The flight actions are captured before closing, so the checks below see the same action
        // objects re-enabled.
        Assert.All(flightActions, a => Assert.False(a.enabled));

        f.Run("key LeftAlt+P", "frames 1");
        Assert.Equal(UIStateViews.FlightView, game.UI.ViewController.CurrentView);
        Assert.Null(FlightScene.Camera.GetComponent<StreamingController>());
        Assert.True(game.InputManager.InputDefinitions["EVAInputDefinition"].Enabled);
        Assert.All(flightActions, a => Assert.True(a.enabled));
    }
}
