/*
 * Drives the whole plugin through a scripted game harness: `Flight.Start` boots a flight,
 * optionally with settings-file text, and `Run` plays commands such as "key", "click", "state",
 * "mouse" and "frames" in order. Each test then checks the plugin's state, the log lines, the tray
 * button, the Harmony patch table and a text dump of the UI panels. Every `Flight` is disposed
 * through `using`, so one test's scene never leaks into the next.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using KSP.Game;
using SpaceWarp2.API.Loading;
using SpaceWarp2.UI.API.Appbar;
using Stubs;
using Xunit;

namespace MunShot.Tests;

/// <summary>The plugin as the loader and the player drive it: loading, opening and closing by shortcut, tray and pause
/// menu, leaving flight, hiding the interface, removing, and the pose lab on the EVA kerbal.</summary>
public sealed class PluginTests
{
    /// <summary>
    /// Id of the appbar button; tests click it by this id and read its `Pressed` state and `Icon`
    /// through `Appbar.Buttons`.
    /// </summary>
    const string Tray = "BTN-MunShot-PhotoMode";

    /// <summary>
    /// Opening only shows after a frame, so the given command is followed by "frames 1" before
    /// asserting. The caller owns the returned flight and must dispose it.
    /// </summary>
    static Flight Open(string how = "key LeftAlt+P")
    {
        var f = Flight.Start().Run(how, "frames 1");
        Assert.True(f.PhotoMode.IsOpen);
        return f;
    }

    /// <summary>
    /// One panel description per line, so a test can search for "Type#name" or quoted label text by
    /// substring.
    /// </summary>
    static string Screen => string.Join("\n", Panels.Describe());

    [Fact]
    public void LoadingReadsTheSettingsFileLoadsTheAssetsAndRegistersTrayConvertersAndPatch()
    {
        // The settings text rebinds the hide-interface key to J; the later checks show that H then
        // no longer hides.
        using var f = Flight.Start("[Photo Mode]\nHide Photo Mode UI = J\n");
        PhotoMode photoMode = f.PhotoMode;
        Assert.DoesNotContain(f.Log, l => l.StartsWith("[Error]") || l.StartsWith("[Warning]"));
        Assert.NotNull(photoMode.Look.CelShader);
        Assert.NotNull(Appbar.Buttons[Tray].Icon);
        // Finds the patches on `UIManager.LateUpdateMouseOverLogic` and expects a prefix whose
        // Harmony owner id is "MunShot".
        var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(UIManager), nameof(UIManager.LateUpdateMouseOverLogic)));
        Assert.Contains(patches.Prefixes, p => p.owner == "MunShot");

        // The asset step runs on every campaign load and finishes at once after the first.
        var steps = new System.Collections.Generic.List<string>();
        // Collects the names of the steps added to the campaign loading phase; exactly one step
        // from this plugin is expected.
        SaveLoad.RunCampaignPhase(CampaignPhase.Loading, steps.Add);
        Assert.Equal(new[] { "MunShot: Loading photo mode" }, steps);

        // The window opens from the loaded UXML, its converters bound without a problem; J (from the file) hides it, H doesn't.
        f.Run($"click {Tray}", "frames 1", "key H");
        Assert.True(photoMode.IsOpen);
        Assert.Contains("VisualElement#chrome", Screen);
        Assert.DoesNotContain("VisualElement#ink-options", Screen);
        Assert.Empty(Panels.Problems);
        f.Run("key J");
        Assert.True(photoMode.UiHidden);
        Assert.DoesNotContain("VisualElement#chrome", Screen);
    }

    [Fact]
    public void TheShortcutWorksInFlightOnlyAndTheTrayOutsideSaysWhyAndPopsOut()
    {
        // Outside flight, the shortcut is ignored without a log line. A tray click is refused with
        // a logged reason, and the button does not stay pressed.
        using var f = Flight.Start().Run("state KSC", "key LeftAlt+P");
        Assert.False(f.PhotoMode.IsOpen);
        f.Run($"click {Tray}");
        Assert.False(f.PhotoMode.IsOpen);
        Assert.False(Appbar.Buttons[Tray].Pressed);
        Assert.Contains("[Info] Photo mode: not opened; the game is in KSC, not flight.", f.Log);

        // Once back in flight, the shortcut and the tray both toggle photo mode, and the button's
        // pressed state follows it both ways.
        f.Run("state FlightView", "key LeftAlt+P");
        Assert.True(f.PhotoMode.IsOpen);
        Assert.True(Appbar.Buttons[Tray].Pressed);
        f.Run("key LeftAlt+P");
        Assert.False(f.PhotoMode.IsOpen);
        Assert.False(Appbar.Buttons[Tray].Pressed);

        f.Run($"click {Tray}");
        Assert.True(f.PhotoMode.IsOpen);
        f.Run($"click {Tray}");
        Assert.False(f.PhotoMode.IsOpen);
    }

    [Fact]
    public void ThePauseMenuEntryOpensPhotoModeAndOpeningTheMenuClosesIt()
    {
        using var f = Flight.Start().Run("key Escape");
        var menu = FlightScene.Game.UI.EscapeMenu;
        var shown = menu.ShownEntries().Select(e => e.DisplayText).ToList();
        // The pause menu lists "Photo Mode" directly before "Game Statistics".
        Assert.Equal(shown.IndexOf("Game Statistics") - 1, shown.IndexOf("Photo Mode"));

        // Choosing the entry closes the pause menu while it opens photo mode.
        f.Run("click 21MunShotPhotoMode");
        Assert.True(f.PhotoMode.IsOpen);
        Assert.False(menu.IsOpen);

        // Escape inside photo mode closes it and brings the pause menu back within two frames,
        // with the game paused and the entry still listed. Resume then unpauses.
        f.Run("key Escape", "frames 2");
        Assert.False(f.PhotoMode.IsOpen);
        Assert.True(menu.IsOpen);
        Assert.Contains("Photo Mode", menu.ShownEntries().Select(e => e.DisplayText));
        Assert.True(FlightScene.Game.ViewController.IsPaused);
        f.Run("click 10Resume");
        Assert.False(FlightScene.Game.ViewController.IsPaused);
    }

    [Fact]
    public void LeavingFlightClosesPhotoModeAndGivesTheGameBack()
    {
        using var f = Open();
        // Leaving flight closes photo mode, unpauses, and hands the camera back, which the log
        // records. Coming back to flight does not reopen it.
        f.Run("state KSC");
        Assert.False(f.PhotoMode.IsOpen);
        Assert.False(FlightScene.Game.ViewController.IsPaused);
        Assert.Contains("[Info] Photo camera: gave the flight camera back.", f.Log);
        f.Run("state FlightView", "frames 2");
        Assert.False(f.PhotoMode.IsOpen);
    }

    [Fact]
    public void HHidesAndShowsTheInterface()
    {
        using var f = Open();
        f.Run("key H");
        Assert.True(f.PhotoMode.UiHidden);
        Assert.DoesNotContain("VisualElement#chrome", Screen);
        f.Run("key H");
        Assert.False(f.PhotoMode.UiHidden);
        Assert.Contains("VisualElement#chrome", Screen);
    }

    [Fact]
    public void DeleteWithNothingSelectedRemovesNothingAndBackspaceRemovesTheClickedDouble()
    {
        // Thirty frames give the brought-in double time to appear, so the session holds exactly
        // one entry.
        using var f = Open().Run("click bring-in", "menu Jebediah Kerman", "frames 30");
        Assert.Single(f.PhotoMode.Session.Entries);

        // Delete with no selection removes nothing and logs no removal.
        f.Run("mouse 1500 1000", "down left", "up left", "key Delete");   // a click on the sky lets go of the double
        Assert.Single(f.PhotoMode.Session.Entries);
        Assert.DoesNotContain(f.Log, l => l.Contains("removed"));

        // A click at the screen centre selects the double; Backspace removes it, logs the removal
        // and shows a toast.
        f.Run("mouse 960 540", "down left", "up left", "key Backspace", "frames 1");
        Assert.Empty(f.PhotoMode.Session.Entries);
        Assert.Contains("[Info] Photo mode: Jebediah Kerman's double removed.", f.Log);
        Assert.Contains("Label#toast \"Jebediah Kerman is back where they were.\"", Screen);
    }

    [Fact]
    public void ThePoseLabStaysShutUntilEnabledAndPosesTheActiveEvaKerbal()
    {
        // Without the developer setting, Alt+L shows no pose lab. The first flight is disposed
        // before the second one starts.
        using (Flight.Start().Run("key LeftAlt+L"))
            Assert.DoesNotContain("[MunShot_PoseLab]", Screen);

        // With the lab enabled but a vessel active, the lab explains that it has no EVA kerbal to
        // pose.
        using var f = Flight.Start("[Developer]\nEnable Pose Lab = true\n").Run("key LeftAlt+L");
        Assert.Contains("Label \"The active vessel 'Kerbal X' is not a kerbal on EVA.\"", Screen);
        // The player switches to the kerbal on EVA.
        f.Run("key RightBracket", "click MunShot_PoseLab Refresh");
        Assert.Contains("Label \"Posing: Valentina Kerman (the active EVA kerbal)\"", Screen);
    }
}
