/*
 * Exercises the pose controls window through the same scripted harness. Each test brings in a
 * double, turns on its customized pose and opens the controls. It then picks joints on the figure
 * and sets controls by label with "set", checking the stored values in `entry.Edits`, the slider
 * and text field values, and the panel dump from `Ui`. The tests cover rounding and clamping, both
 * resets, the order in which Escape closes things, hiding, localization, letting the pointer
 * through to the overlay, and refusing a layout that lacks an element.
 */
using System.Linq;
using MunShot.Posing;
using Stubs;
using UnityEngine.UIElements;
using Xunit;

namespace MunShot.Tests;

/// <summary>The pose controls window, opened from the Pose tab on a customized double, as the player uses it.</summary>
public sealed class PoseControlsWindowTests
{
    /// <summary>Photo mode open with Valentina in, her pose customized and the pose controls open.</summary>
    static (Flight F, PhotoSession.Entry Entry) OpenControls()
    {
        // The entry is returned alongside the flight so tests can read its edits directly; the
        // caller disposes the flight.
        var f = Flight.Open();
        PhotoSession.Entry entry = Ui.BringIn(f);
        f.Run("click tab-pose", "set customize-pose on", "click pose-controls");
        return (f, entry);
    }

    [Fact]
    public void AJointPickedOnTheFigureIsBentBySliderAndTypedNumber()
    {
        var (f, entry) = OpenControls();
        // The block disposes the flight even when an assertion inside it fails.
        using (f)
        {
            Assert.Contains("[MunShot_PoseControls]", Ui.Screen());
            // The hint asks for a joint until one is picked, then disappears from the panel.
            Assert.Contains("Pick a joint", Ui.Text("hint"));

            f.Run("click joint-head");
            Assert.Equal("Head", Ui.Text("joint-name"));
            Assert.DoesNotContain("Label#hint", Ui.Screen());

            // A drag lands on whole degrees; a typed number is clamped to the control's range and kept to a tenth.
            f.Run("set Nod 12.6");
            // Setting the Nod slider to 12.6 stores 13, a whole degree.
            Assert.Equal(13f, entry.Edits.Get("head.nod"));
            Assert.True(entry.Player.HasEdits);
            // The "#2" suffix addresses the second control with that label, the typed field: 12.34
            // is kept as 12.3.
            f.Run("set Turn#2 12.34");
            Assert.Equal(12.3f, entry.Edits.Get("head.turn"), 3);
            // A typed 123.456 is clamped to the tilt stop of 25, and the tilt slider (index 2)
            // moves to match.
            f.Run("set Tilt#2 123.456");
            Assert.Equal(25f, entry.Edits.Get("head.tilt"));
            Assert.Equal(25f, Ui.All<Slider>("controls")[2].value);
            // Text that is not a number leaves the stored 25 alone and puts "25" back into the
            // field.
            f.Run("set Tilt#2 abc");
            Assert.Equal(25f, entry.Edits.Get("head.tilt"));
            Assert.Equal("25", Ui.All<TextField>("controls")[2].value);
        }
    }

    [Fact]
    public void ResetJointAndResetAllClearTheEdits()
    {
        var (f, entry) = OpenControls();
        using (f)
        {
            // The neck and head are both edited, and the head is left selected before resetting.
            f.Run("click joint-neck", "set Nod 20", "click joint-head", "set Nod 10", "set Turn 30");

            // Reset joint clears only the selected head's controls: the neck keeps its 20, and the
            // first slider goes back to 0.
            f.Run("click reset-joint");
            Assert.Equal(0f, entry.Edits.Get("head.nod"));
            Assert.Equal(0f, entry.Edits.Get("head.turn"));
            Assert.Equal(20f, entry.Edits.Get("neck.nod"));
            Assert.Equal(0f, Ui.All<Slider>("controls")[0].value);

            // Reset all empties the edits and leaves the double's player with none.
            f.Run("click reset-all");
            Assert.True(entry.Edits.IsEmpty);
            Assert.False(entry.Player.HasEdits);
        }
    }

    [Fact]
    public void EscClosesThePoseControlsBeforePhotoMode()
    {
        var (f, _) = OpenControls();
        using (f)
        {
            // The first Escape closes only the pose controls; photo mode closes on the second.
            f.Run("key Escape");
            Assert.DoesNotContain("[MunShot_PoseControls]", Ui.Screen());
            Assert.True(f.PhotoMode.IsOpen);

            f.Run("key Escape");
            Assert.False(f.PhotoMode.IsOpen);
        }
    }

    [Fact]
    public void HiddenWhileTheInterfaceIsHiddenOrAPhotoIsTaken()
    {
        var (f, _) = OpenControls();
        using (f)
        {
            // The controls window hides and returns together with the interface.
            f.Run("key H");
            Assert.DoesNotContain("[MunShot_PoseControls]", Ui.Screen());
            f.Run("key H");
            Assert.Contains("[MunShot_PoseControls]", Ui.Screen());

            // While a photo is being taken the window is hidden; three frames later the capture
            // has ended and the window is back.
            f.PhotoMode.TakePhoto();
            Assert.DoesNotContain("[MunShot_PoseControls]", Ui.Screen());
            f.Run("frames 3");
            Assert.False(f.PhotoMode.Capture.IsCapturing);
            Assert.Contains("[MunShot_PoseControls]", Ui.Screen());
        }
    }

    [Fact]
    public void TurningCustomizeOffClosesTheWindow()
    {
        var (f, _) = OpenControls();
        using (f)
        {
            // Switching customize off closes the window, and switching it back on does not reopen
            // it; only the button to open it is shown.
            f.Run("set customize-pose off", "set customize-pose on");
            Assert.DoesNotContain("[MunShot_PoseControls]", Ui.Screen());
            Assert.Contains("Button#pose-controls \"Pose controls\"", Ui.Screen());
        }
    }

    [Fact]
    public void JointAndControlNamesFollowTheLanguage()
    {
        var (f, _) = OpenControls();
        using (f)
        {
            f.Run("click joint-head");
            // The French terms are added to the shared localization tables, and `finally` switches
            // back to English so that later tests see English labels.
            I2.Loc.LocalizationManager.AddTerm("Français", "MunShot/Joint/Head", "Tête");
            I2.Loc.LocalizationManager.AddTerm("Français", "MunShot/PoseControl/Nod", "Hocher");
            try
            {
                f.Run("language Français");
                Assert.Equal("Tête", Ui.Text("joint-name"));
                // Once the language is French, the control is found by its translated label and
                // still writes the head.nod edit.
                f.Run("set Hocher 5");
                Assert.Equal(5f, f.PhotoMode.Session.Selected.Edits.Get("head.nod"));
            }
            finally { f.Run("language English"); }
        }
    }

    /// <summary>
    /// The pose window's full-screen root lets the pointer through to the overlay beneath where none of its
    /// content is: the tab's tooltip still shows under the pointer.
    /// </summary>
    [Fact]
    public void ThePointerReachesTheOverlayBesideThePoseWindow()
    {
        var (f, _) = OpenControls();
        using (f)
        {
            // No layout engine here: the tab gets its place from explicit style values.
            VisualElement button = Panels.Find("tab-camera");
            (button.style.position, button.style.left, button.style.top, button.style.width, button.style.height) = (Position.Absolute, 0, 100, 64, 40);
            // The tab sits at 0,100 with size 64×40, so its centre is (32,120). The pointer's y is
            // counted from the bottom of the screen, hence `Screen.height` minus the panel's y.
            UnityEngine.Rect tab = button.worldBound;
            Assert.Equal(new UnityEngine.Rect(0, 100, 64, 40), tab);
            f.Run($"mouse {tab.center.x} {UnityEngine.Screen.height - tab.center.y}");
            // The tooltip appears, which shows that the full-screen pose window did not catch the
            // pointer.
            Assert.Equal("Camera", Ui.Text("tooltip"));
            Assert.Contains("Tooltip#tooltip", Ui.Screen());
        }
    }

    [Fact]
    public void APoseControlsLayoutWithoutAnElementIsRefusedByName()
    {
        using var f = Flight.Start();
        // The window is built from the shipped UXML with the reset-all element removed, and it is
        // disposed in `finally`.
        var window = Ui.WindowFrom(f, poseControls: Ui.Without(Ui.Uxml("PoseControlsWindow.uxml"), "reset-all"));
        try
        {
            f.PhotoMode.Open();
            Ui.BringIn(f);
            f.Run("click tab-pose", "set customize-pose on", "click pose-controls");
            // The missing element is reported in printed output, naming the file, the element type
            // and the name. Turning customize off afterwards still works.
            Assert.Contains("PoseControlsWindow.uxml has no Button named 'reset-all'.", f.Printed);
            f.Run("set customize-pose off");
            Assert.False(f.PhotoMode.Session.Selected.Customized);
        }
        finally { window.Dispose(); }
    }
}
