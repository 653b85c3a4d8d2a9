/*
 * Drives the photo mode window as a player would: scripted clicks, keys, slider settings and menu
 * picks go through the flight stub, then results are read back from photo mode's state and from a
 * text description of the screen. The Ui helpers wrap common steps such as bringing a kerbal in,
 * reading an element's text, collecting controls, and building a window from a layout with one
 * element removed. The first tests cover each command of the window; the last group covers the
 * rules the commands keep, such as refusals with a toast, limits on lights and effects, and a
 * window that still works when its layout lacks an element.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MunShot.Cameras;
using MunShot.Capture;
using MunShot.Lighting;
using MunShot.Posing;
using MunShot.UI;
using SpaceWarp2.API.Logging;
using Stubs;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace MunShot.Tests;

/// <summary>The player's ways into the windows: photo mode opened, kerbals brought in, what the screen shows.</summary>
internal static class Ui
{
    /// <summary>Brings a kerbal in from the bring-in menu and waits until the double is built.</summary>
    public static PhotoSession.Entry BringIn(Flight f, string name = "Valentina Kerman")
    {
        // Twenty frames give the double time to be built; the IsReady check below fails if that
        // was not enough.
        f.Run("click tab-kerbals", "click bring-in", "menu " + name, "frames 20");
        // A new entry is appended, so the last one is the kerbal just brought in.
        PhotoSession.Entry entry = f.PhotoMode.Session.Entries.Last();
        Assert.True(entry.IsReady);
        return entry;
    }

    /// <summary>
    /// One line per described element, joined so tests can search the whole screen at once.
    /// </summary>
    public static string Screen() => string.Join("\n", Panels.Describe());

    /// <summary>The text the named element shows now (the bindings brought up to date first).</summary>
    public static string Text(string name)
    {
        Panels.Describe();
        return ((TextElement)Panels.Find(name)).text;
    }

    /// <summary>The controls of that type inside the named element, in order.</summary>
    public static System.Collections.Generic.List<T> All<T>(string name) where T : VisualElement
    {
        var found = new System.Collections.Generic.List<T>();
        // Depth-first, parent before children, so the list follows the layout order; the named
        // element itself is not included.
        void Walk(VisualElement e) { foreach (VisualElement c in e.Children()) { if (c is T t) found.Add(t); Walk(c); } }
        Walk(Panels.Find(name));
        return found;
    }

    public static bool Enabled(string name) => Panels.Find(name).enabledInHierarchy;

    /// <summary>
    /// Layouts are read from the Assets folder beside the plugin assembly, as the plugin loads
    /// them.
    /// </summary>
    public static string Uxml(string file) =>
        File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(MunShotPlugin).Assembly.Location)!, "Assets", file));

    /// <summary>The layout with the element of that name (and what it holds) taken out.</summary>
    public static string Without(string uxml, string name)
    {
        var doc = System.Xml.Linq.XDocument.Parse(uxml);
        // Single throws unless exactly one element has that name; Remove takes its children with
        // it.
        doc.Descendants().Single(e => (string)e.Attribute("name") == name).Remove();
        return doc.ToString();
    }

    /// <summary>A photo mode window built as the plugin builds it, from the given layouts.</summary>
    public static PhotoModeWindow WindowFrom(Flight f, string overlay = null, string poseControls = null) =>
        new(f.PhotoMode, VisualTreeAsset.FromUxml(overlay ?? Uxml("PhotoModeWindow.uxml")),
            VisualTreeAsset.FromUxml(poseControls ?? Uxml("PoseControlsWindow.uxml")), new SinkLogger());
}

/// <summary>Every command of the photo mode window, reached from its control, read back off photo mode and the screen.</summary>
public sealed class PhotoModeWindowTests
{
    [Fact]
    public void HKeyHidesAndShowsTheInterface()
    {
        using var f = Flight.Open();
        f.Run("key H");
        Assert.True(f.PhotoMode.UiHidden);
        // Hiding takes away the chrome but keeps the frame guides drawn.
        Assert.DoesNotContain("#chrome", Ui.Screen());
        Assert.Contains("#frame-guides", Ui.Screen());

        f.Run("key H");
        Assert.False(f.PhotoMode.UiHidden);
        Assert.Contains("Button#tab-kerbals", Ui.Screen());
    }

    [Fact]
    public void TabsShowTheirPageAndTitle()
    {
        using var f = Flight.Open();
        string[] tabs = { "kerbals", "pose", "camera", "color", "filters", "light", "fx" };
        string[] titles = { "Kerbals", "Pose", "Camera", "Color", "Filters", "Light", "Effects" };
        // Clicks run from the last tab to the first; each step checks that exactly the clicked
        // tab's page is on screen and that its button is the active one.
        for (int i = tabs.Length - 1; i >= 0; i--)
        {
            f.Run("click tab-" + tabs[i]);
            string screen = Ui.Screen();
            Assert.Equal(titles[i], Ui.Text("page-title"));
            // Compares two sequences of flags, one per tab: true only at the clicked index against
            // whether the screen contains that page.
            Assert.Equal(tabs.Select((t, n) => n == i), tabs.Select(t => screen.Contains("#page-" + t)));
            Assert.Contains($"Button#tab-{tabs[i]} \"{titles[i]}\" [active selected]", screen);
        }
        // The panel toggle hides the side panel as a whole, whatever page is open.
        f.Run("set panel-toggle off");
        Assert.DoesNotContain("#side-panel", Ui.Screen());
    }

    [Fact]
    public void BringInMenuBringsADoubleAndNoLongerOffersThem()
    {
        using var f = Flight.Open();
        PhotoSession.Entry entry = Ui.BringIn(f);
        Assert.Equal("Valentina Kerman", entry.Double.Source.Name);
        Assert.Contains("Button \"Valentina Kerman\" [pm-item selected]", Ui.Screen());
        Assert.Equal("VALENTINA KERMAN", Ui.Text("selected-name"));

        f.Run("click bring-in");
        // The text after the "[menu]" marker is the open menu; items there are indented by two
        // spaces, which keeps the name in the kerbal list from matching.
        Assert.DoesNotContain("  Valentina Kerman", Ui.Screen().Split("[menu]")[1]);
        Assert.Contains("  Bill Kerman", Ui.Screen().Split("[menu]")[1]);

        // Bringing in a kerbal already in the shot by another way is refused with a toast and adds
        // no second entry.
        f.PhotoMode.Bring(KerbalCandidate.InTheScene(FlightScene.EvaKerbal));
        Assert.Equal("Valentina Kerman is already in the shot.", Ui.Text("toast"));
        Assert.Single(f.PhotoMode.Session.Entries);
    }

    [Fact]
    public void KerbalListSelectsAndRemovesDoubles()
    {
        using var f = Flight.Open();
        PhotoSession.Entry valentina = Ui.BringIn(f);
        PhotoSession.Entry bill = Ui.BringIn(f, "Bill Kerman");
        // The kerbal brought in last becomes the selected one.
        Assert.Same(bill, f.PhotoMode.Session.Selected);

        f.Run("click kerbal-list Valentina Kerman");
        Assert.Same(valentina, f.PhotoMode.Session.Selected);
        Assert.Equal("VALENTINA KERMAN", Ui.Text("selected-name"));

        // The × in the list removes the selected kerbal, here Valentina, and puts the original
        // back.
        f.Run("click kerbal-list ×");
        Assert.Equal(new[] { bill }, f.PhotoMode.Session.Entries);
        Assert.Equal("Valentina Kerman is back where they were.", Ui.Text("toast"));

        // The Delete key does the same for the selected kerbal; with none left the empty-list note
        // shows.
        f.Run("click kerbal-list Bill Kerman", "key Delete");
        Assert.Empty(f.PhotoMode.Session.Entries);
        Assert.Contains("Label#no-kerbals-note", Ui.Screen());
    }

    [Fact]
    public void DraggingOverTheSceneShowsTheSelectionBox()
    {
        using var f = Flight.Open();
        f.Run("mouse 800 700", "down left", "mouse 1100 400", "frames 1");
        VisualElement box = Panels.Find("selection-box");
        Assert.Contains("VisualElement#selection-box", Ui.Screen());
        // The mouse's y counts up from the bottom of the 1080-high screen and the panel's down
        // from the top, so the drag from y 700 to y 400 becomes a box from 380 to 680: 300 by 300
        // at x 800.
        Assert.Equal(new Rect(800, 380, 300, 300), box.worldBound);

        f.Run("up left", "frames 1");
        Assert.DoesNotContain("#selection-box", Ui.Screen());
    }

    [Fact]
    public void PoseListHoldsAPresetAndTheJetpackToggleDeploysIt()
    {
        using var f = Flight.Open();
        PhotoSession.Entry entry = Ui.BringIn(f);
        f.Run("click tab-pose", "click pose-list Wave");
        Assert.Equal("Wave", entry.Preset.DisplayName);
        Assert.Contains("Button \"Wave\" [pm-item selected]", Ui.Screen());

        // Deploying the jetpack keeps the chosen pose.
        f.Run("set jetpack on");
        Assert.True(entry.Jetpack);
        Assert.Equal("Wave", entry.Preset.DisplayName);

        f.Run("click pose-list No pose");
        Assert.Null(entry.Preset);
        Assert.Contains("Button \"No pose\" [pm-item selected]", Ui.Screen());
    }

    [Fact]
    public void HelmetVisorAndLightTogglesDressTheDouble()
    {
        using var f = Flight.Open();
        PhotoSession.Entry entry = Ui.BringIn(f);
        f.Run("set helmet-lights on", "set visor off");
        Assert.True(entry.Double.LightsOn);
        Assert.False(entry.Double.VisorOn);

        f.Run("set helmet off");
        Assert.False(entry.Double.HelmetOn);
        // With the helmet off, the visor and helmet-light toggles are disabled in the hierarchy.
        Assert.False(Ui.Enabled("visor"));
        Assert.False(Ui.Enabled("helmet-lights"));
    }

    [Fact]
    public void ToolButtonsAndAngleSnapSetTheManipulator()
    {
        using var f = Flight.Open();
        Ui.BringIn(f);
        f.Run("click tool-rotate", "set angle-snap off");
        Assert.Equal(HandleMode.Rotate, f.PhotoMode.Manipulator.Mode);
        Assert.False(f.PhotoMode.Manipulator.AngleSnap);
        Assert.Contains("Button#tool-rotate \"Rotate\" [active selected]", Ui.Screen());

        f.Run("click tool-move");
        Assert.Equal(HandleMode.Move, f.PhotoMode.Manipulator.Mode);
    }

    [Fact]
    public void SnapToSurfaceAndStandUprightPlaceTheDouble()
    {
        using var f = Flight.Open();
        PhotoSession.Entry entry = Ui.BringIn(f);
        // Start tilted on two axes so standing upright has real work to do.
        entry.Root.rotation = Quaternion.Euler(40, 0, 30);

        f.Run("click stand-upright");
        // The game's camera looks down at a slant; the double stands on the ground's up all the same.
        Assert.True(Vector3.Angle(FlightScene.Camera.transform.up, Vector3.up) > 5f);
        Assert.True(Vector3.Angle(entry.Root.up, Vector3.up) < 0.1f, entry.Root.up.ToString());
        Quaternion upright = entry.Root.rotation;
        // A second click must leave an upright double unchanged.
        f.Run("click stand-upright");
        Assert.True(Quaternion.Angle(upright, entry.Root.rotation) < 0.1f);
        // Half a metre up: close enough to the ground to snap down to it.
        entry.Root.position += Vector3.up * (0.5f - SurfaceSnap.FindBones(entry.Root).Min(b => b.position.y));
        f.Run("click snap-to-surface");
        // The lowest bone ends at ground level, y 0, to three decimal places.
        Assert.Equal(0f, SurfaceSnap.FindBones(entry.Root).Min(b => b.position.y), 3);
        Assert.Equal(Localization.Format("MunShot/Status/OnSurface", "Valentina Kerman"), Ui.Text("toast"));
    }

    [Fact]
    public void CameraButtonsSwitchModeAndTheOrbitListPicksTheTarget()
    {
        using var f = Flight.Open();
        Ui.BringIn(f);
        f.Run("click tab-camera", "click camera-orbit");
        Assert.Equal(PhotoCameraMode.Orbit, f.PhotoMode.Camera.Mode);
        Assert.Contains("Circle around", Ui.Screen());
        // The orbit list offers the brought-in kerbal, unselected until clicked.
        Assert.Contains("Button \"Valentina Kerman\" [pm-item]", Ui.Screen());

        f.Run("click orbit-list Valentina Kerman");
        Assert.Equal("Valentina Kerman", f.PhotoMode.Camera.Target.Name);
        Assert.Contains("Button \"Valentina Kerman\" [pm-item selected]", Ui.Screen());

        f.Run("click camera-free");
        Assert.Equal(PhotoCameraMode.Free, f.PhotoMode.Camera.Mode);
        // Free mode drops the orbit list and shows the fly hint instead.
        Assert.DoesNotContain("#orbit-list", Ui.Screen());
        Assert.Contains("\"Fly\" [pm-action]", Ui.Screen());
    }

    [Fact]
    public void LensSlidersSetTheCameraAndShowTheirValues()
    {
        using var f = Flight.Open();
        f.Run("click tab-camera", "set field-of-view 35", "set fisheye 0.5", "set vignette 0.25");
        Assert.Equal(35f, f.PhotoMode.Camera.FieldOfView, 3);
        Assert.Equal(35f, FlightScene.Camera.fieldOfView, 3);
        Assert.Equal(0.5f, f.PhotoMode.Look.Fisheye);
        Assert.Equal(0.25f, f.PhotoMode.Look.Vignette);
        Assert.Equal("35°", Ui.Text("field-of-view-value"));
        // Non-digits are stripped, so the check holds the numbers 50 and 25 for settings 0.5 and
        // 0.25 whatever unit text surrounds them.
        Assert.Equal(new[] { "50", "25" }, new[] { "fisheye-value", "vignette-value" }.Select(n => Regex.Replace(Ui.Text(n), @"\D", "")));
    }

    [Fact]
    public void DepthOfFieldControlsSetFocusAndAperture()
    {
        using var f = Flight.Open();
        PhotoSession.Entry entry = Ui.BringIn(f);
        // A focus slider at 1 means infinity and a blur slider at 0 means f/22; setting either one
        // turns depth of field on.
        f.Run("click tab-camera", "set focus-distance 1", "set blur 0");
        Assert.True(f.PhotoMode.Look.DepthOfField);
        Assert.True(float.IsPositiveInfinity(f.PhotoMode.Look.FocusDistance));
        Assert.Equal("∞", Ui.Text("focus-distance-value"));
        Assert.Equal("f/22", Ui.Text("blur-value"));

        f.Run("set focus-distance 0.5");
        // The slider is not linear: halfway gives about 38.7 m, shown rounded to "39 m".
        Assert.Equal(38.7f, f.PhotoMode.Look.FocusDistance, 0.1f);
        Assert.Equal("39 m", Ui.Text("focus-distance-value"));

        f.Run("click focus-on-selected");
        Assert.Equal("Focused on Valentina Kerman.", Ui.Text("toast"));
        PhotoSession.BoundsOf(entry, out Bounds bounds);
        Transform cam = FlightScene.Camera.transform;
        // The focus is the depth of the kerbal's bounds centre along the camera's view direction,
        // not its straight-line distance.
        Assert.Equal(Vector3.Dot(bounds.center - cam.position, cam.forward), f.PhotoMode.Look.FocusDistance, 0.01f);

        f.Run("set depth-of-field off");
        Assert.False(f.PhotoMode.Look.DepthOfField);
    }

    [Fact]
    public void FrameSelectorsSetTheCropAndDrawTheGuides()
    {
        using var f = Flight.Open();
        f.Run("click tab-camera", "set frame-shape 1:1", "set frame-grid 1", "frames 1");
        Assert.Equal(FrameShape.Square, f.PhotoMode.Capture.Crop);
        Assert.Equal("1:1", ((UitkForKsp2.Controls.Selector)Panels.Find("frame-shape")).ValueLabel.text);
        Assert.Equal("Thirds", ((UitkForKsp2.Controls.Selector)Panels.Find("frame-grid")).ValueLabel.text);
        // A square in 1920×1080 is 420..1500 across; its thirds sit at 780 and 1140.
        var calls = Panels.Find("frame-guides").LastPaint.Calls;
        Assert.Contains("MoveTo(780,0)", calls);
        Assert.Contains("MoveTo(1140,0)", calls);
    }

    [Fact]
    public void ColourSlidersAndResetColour()
    {
        using var f = Flight.Open();
        f.Run("click tab-color");
        // Reset stays disabled until some colour value differs from its default.
        Assert.False(Ui.Enabled("reset-color"));

        f.Run("set exposure 1.5", "set contrast -20", "set saturation 30", "set warmth 10");
        Assert.Equal((1.5f, -20f, 30f, 10f), (f.PhotoMode.Look.Exposure, f.PhotoMode.Look.Contrast, f.PhotoMode.Look.Saturation, f.PhotoMode.Look.Warmth));
        // Values are shown with a sign, except zero.
        Assert.Equal(new[] { "+1.5", "-20", "+30", "+10" }, new[] { "exposure", "contrast", "saturation", "warmth" }.Select(n => Ui.Text(n + "-value")));
        Assert.True(Ui.Enabled("reset-color"));

        f.Run("click reset-color");
        Assert.Equal(0f, f.PhotoMode.Look.Exposure);
        Assert.Equal("0", Ui.Text("contrast-value"));
        Assert.False(Ui.Enabled("reset-color"));
    }

    [Fact]
    public void FilterMenuInkPresetsColoursAndSliders()
    {
        using var f = Flight.Open();
        f.Run("click tab-filters", "click choose-filter", "menu Ink");
        Assert.Equal(PhotoFilter.Ink, f.PhotoMode.Look.Filter);
        Assert.Equal("Ink", Ui.Text("choose-filter"));
        Assert.Contains("#ink-options", Ui.Screen());

        f.Run("click ink-blueprint");
        // A preset sets both the ink and the paper colour.
        Assert.Equal(PhotoLook.InkLookColors(InkLook.Blueprint), (f.PhotoMode.Look.InkColor, f.PhotoMode.Look.PaperColor));
        Assert.Contains("Button#ink-blueprint \"Blueprint\" [active selected]", Ui.Screen());

        f.Run("set ink-color #FF0000", "set line-detail 0.3");
        Assert.Equal(Color.red, f.PhotoMode.Look.InkColor);
        // The text between "#ink-options" and "#line-options" is the ink section; once a custom
        // colour is set, no preset there stays highlighted.
        Assert.DoesNotContain("[active selected]", Ui.Screen().Split("#ink-options")[1].Split("#line-options")[0]);
        Assert.Equal(0.3f, f.PhotoMode.Look.LineDetail, 3);
        Assert.Equal("30", Regex.Replace(Ui.Text("line-detail-value"), @"\D", ""));

        f.Run("click choose-filter", "menu Cel shaded", "set shade 0.8");
        Assert.Equal(0.8f, f.PhotoMode.Look.ShadeDarkness, 3);
        // The ink options show only while the Ink filter is chosen.
        Assert.DoesNotContain("#ink-options", Ui.Screen());
    }

    [Fact]
    public void LightsAreAddedChangedAndRemovedFromTheLightPage()
    {
        using var f = Flight.Open();
        f.Run("click tab-light", "click add-light");
        PhotoLight light = Assert.Single(f.PhotoMode.Lights.All);
        Assert.Equal("Light 1 added.", Ui.Text("toast"));
        Assert.Equal("LIGHT 1", Ui.Text("selected-light-name"));
        Assert.DoesNotContain("#spot-options", Ui.Screen());

        // Each setting goes through the slider's own mapping: range 0.5 becomes about 14.14 m and
        // brightness 1 becomes 8.
        f.Run("click light-spot", "set spot-angle 60", "set light-range 0.5", "set light-brightness 1", "set light-color #00FF00", "set light-kerbals-only on");
        Assert.Equal(PhotoLightKind.Spot, light.Kind);
        Assert.Equal((60f, 8f, Color.green, true), (light.SpotAngle, light.Brightness, light.Color, light.KerbalsOnly));
        Assert.Equal(14.14f, light.Range, 0.01f);
        Assert.Equal(("14 m", "60°", "8.0"), (Ui.Text("light-range-value"), Ui.Text("spot-angle-value"), Ui.Text("light-brightness-value")));
        Light unity = light.Root.GetComponentInChildren<Light>();
        // The Unity light under the photo light follows its kind and spot angle.
        Assert.Equal((LightType.Spot, 60f), (unity.type, unity.spotAngle));

        f.Run("click light-list ×");
        Assert.Empty(f.PhotoMode.Lights.All);
        Assert.Contains("Label#no-lights-note", Ui.Screen());
    }

    [Fact]
    public void EffectsAreAddedFromTheGroupedMenuChangedAndRemoved()
    {
        using var f = Flight.Open();
        f.Run("click tab-fx", "click add-effect");
        string menu = Ui.Screen().Split("[menu]")[1];
        // Group headers appear in the menu as disabled items.
        Assert.Contains("Smoke and fire (disabled)", menu);
        // The ordinal, case-sensitive search for "Fire" at a line end finds the item, not the word
        // inside the header, so the header must come first.
        Assert.True(menu.IndexOf("Smoke and fire") < menu.IndexOf("Fire\n", StringComparison.Ordinal));

        f.Run("menu Fire", "frames 10");
        var effect = Assert.Single(f.PhotoMode.Effects.All);
        Assert.Equal("Fire 1 added.", Ui.Text("toast"));
        f.Run("set effect-moment 1", "set effect-size 0");
        // A size slider at 0 gives the smallest size, 0.1, not zero.
        Assert.Equal((1f, 0.1f), (effect.Moment, effect.Size));
        Assert.Equal("×0.10", Ui.Text("effect-size-value"));
        Assert.Equal("1.00 s", Ui.Text("effect-moment-value"));

        f.Run("click effect-list ×");
        Assert.Empty(f.PhotoMode.Effects.All);
        Assert.Contains("Label#no-effects-note", Ui.Screen());
    }

    [Fact]
    public void ShutterHidesTheWindowSavesTheCroppedPhotoAndSaysWhere()
    {
        using var f = Flight.Open();
        f.Run("click tab-camera", "set frame-shape 4:3", "click shutter");
        Assert.True(f.PhotoMode.Capture.IsCapturing);
        // While capturing, the whole photo mode window is off the screen so it stays out of the
        // picture.
        Assert.DoesNotContain("[MunShot_PhotoMode]", Ui.Screen());

        // The photo is written and the window comes back within two frames.
        f.Run("frames 2");
        string photo = Assert.Single(Directory.GetFiles(Path.Combine(f.DataFolder, PhotoCapture.Folder)));
        Assert.Equal("Photo saved: " + photo, Ui.Text("toast"));
        Assert.Contains("[MunShot_PhotoMode]", Ui.Screen());
        var png = new Texture2D(1, 1);
        png.LoadImage(File.ReadAllBytes(photo));
        // A 4:3 crop of the 1080-high screen is 1440 wide, so the saved PNG is 1440 by 1080.
        Assert.Equal((1440, 1080), (png.width, png.height));
    }

    [Fact]
    public void TheToastGoesAfterThreeAndAHalfSecondsUnlessANewerOneCame()
    {
        using var f = Flight.Open();
        f.Run("click tab-camera", "click focus-on-selected", "frames 120");
        f.PhotoMode.SetCameraMode(PhotoCameraMode.Orbit);
        string newer = Ui.Text("toast");
        // The first toast would be well past its time here, but the newer one is still shown, so
        // each toast restarts the timer.
        f.Run("frames 100");
        Assert.Contains("Label#toast \"" + newer, Ui.Screen());
        f.Run("frames 120");
        // At 220 frames the newer toast is gone too.
        Assert.DoesNotContain("#toast", Ui.Screen());
    }

    [Fact]
    public void ALanguageChangeRetranslatesTheWindow()
    {
        using var f = Flight.Open();
        Ui.BringIn(f);
        // The French terms are added for this test only; any key without a term shows as the key
        // itself.
        I2.Loc.LocalizationManager.AddTerm("Français", "MunShot/UI/Kerbals", "Kerbonautes");
        I2.Loc.LocalizationManager.AddTerm("Français", "MunShot/UI/HintFly", "Voler");
        I2.Loc.LocalizationManager.AddTerm("Français", "MunShot/UI/NoPose", "Aucune pose");
        I2.Loc.LocalizationManager.AddTerm("Français", "MunShot/UI/GridNone", "Aucune");
        try
        {
            f.Run("language Français");
            Assert.Equal("Kerbonautes", Ui.Text("tab-kerbals"));
            Assert.Equal("Kerbonautes", Ui.Text("page-title"));
            Assert.Contains("\"Voler\" [pm-action]", Ui.Screen());
            Assert.Equal("Aucune", ((UitkForKsp2.Controls.Selector)Panels.Find("frame-grid")).ValueLabel.text);
            f.Run("click tab-pose", "click pose-list Aucune pose");
            // The pose list's translated "No pose" item still clears the preset.
            Assert.Null(f.PhotoMode.Session.Selected.Preset);
            // A term the language lacks shows its key.
            Assert.Equal("MunShot/UI/Pose", Ui.Text("page-title"));
        }
        finally { f.Run("language English"); }
        Assert.Equal("Kerbals", Ui.Text("tab-kerbals"));
    }

    // ---- the rules the jobs rest on ----

    [Theory]
    [InlineData(false, "Bring a kerbal in first.")]
    [InlineData(true, "That kerbal is still on the way.")]
    public void KerbalCommandsWithoutAReadyDoubleSayWhy(bool building, string status)
    {
        using var f = Flight.Open();
        // Without "frames", the double is still being built when the command runs.
        if (building) f.Run("click bring-in", "menu Valentina Kerman");
        f.Run("click tab-camera", "click focus-on-selected");
        Assert.Equal(status, Ui.Text("toast"));
        // A refused command leaves depth of field off.
        Assert.False(f.PhotoMode.Look.DepthOfField);
    }

    [Fact]
    public void PhotoModeOutsideFlightRefusesWithAStatus()
    {
        using var f = Flight.Start().Run("state KSC");
        string said = null;
        // The refusal is reported through the Status event; Open itself only returns false.
        f.PhotoMode.Status += s => said = s;
        Assert.False(f.PhotoMode.Open());
        Assert.Equal("Photo mode only works in flight.", said);
    }

    [Fact]
    public void AddLightAndAddEffectTurnOffWhenFullAndRefuseWithAStatus()
    {
        using var f = Flight.Open();
        f.Run("click tab-light", "click add-light", "click add-light", "click add-light", "click add-light");
        Assert.Equal(4, f.PhotoMode.Lights.All.Count);
        // At four lights the button is disabled; a direct call is refused with the toast below.
        Assert.False(Ui.Enabled("add-light"));
        f.PhotoMode.AddLight();
        Assert.Equal("There can be no more than 4 lights.", Ui.Text("toast"));

        f.Run("click tab-fx");
        // Three frames after each add give the effect time to appear before the next click.
        for (int i = 0; i < 8; i++) f.Run("click add-effect", "menu Sparks", "frames 3");
        Assert.Equal(8, f.PhotoMode.Effects.All.Count);
        Assert.False(Ui.Enabled("add-effect"));
        f.PhotoMode.AddEffect(Effects.PhotoEffectKind.Steam);
        Assert.Equal("There can be no more than 8 effects.", Ui.Text("toast"));

        f.Run("click effect-list ×");
        // Removing one effect brings the count under the limit and turns the button back on.
        Assert.True(Ui.Enabled("add-effect"));
    }

    [Fact]
    public void BringInTurnsOffOnceEveryoneIsIn()
    {
        using var f = Flight.Open();
        foreach (string name in new[] { "Valentina Kerman", "Bill Kerman", "Bob Kerman", "Jebediah Kerman" })
            Ui.BringIn(f, name);
        // With every candidate in the shot, the bring-in button is disabled.
        Assert.False(Ui.Enabled("bring-in"));

        f.Run("click kerbal-list ×");
        Assert.True(Ui.Enabled("bring-in"));
    }

    [Theory]
    [InlineData("blur")]
    [InlineData("chrome")]
    public void AnOverlayWithoutAnElementLogsItAndTheRestWorks(string missing)
    {
        // Start, not Open: photo mode opens only after the test has built its own window from the
        // cut-down layout.
        using var f = Flight.Start();
        var window = Ui.WindowFrom(f, overlay: Ui.Without(Ui.Uxml("PhotoModeWindow.uxml"), missing));
        try
        {
            // The missing element is reported in an error naming it, while building the window
            // goes on.
            Assert.Contains(f.Log, l => l.StartsWith("[Error]") && l.Contains($"named '{missing}'"));
            Assert.True(f.PhotoMode.Open());
            f.Run("frames 1");
            Assert.Contains("[MunShot_PhotoMode]", Ui.Screen());
            // Without the chrome, the test checks only that the window shows; the tab and slider
            // step runs only when the blur element is the missing one.
            if (missing == "chrome") return;
            f.Run("click tab-camera", "set field-of-view 40");
            Assert.Equal(40f, f.PhotoMode.Camera.FieldOfView, 3);
        }
        finally { window.Dispose(); }
    }
}
