/*
 * Tests that photo mode's look settings reach the rendered game. Each test opens a flight, sets
 * values through photo mode, runs one frame and then checks the game camera, the "MunShot photo
 * look" volume's profile components, the mod's registered camera render hooks and the passes of
 * the last frame. The helpers find that volume by name, read internal hook types by reflection and
 * compare floats within a tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MunShot.Cameras;
using Redux.Rendering;
using Redux.Rendering.PostProcessing;
using Stubs;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;
using Object = UnityEngine.Object;

namespace MunShot.Tests;

/// <summary>The photo look as the window sets it through photo mode, read off the game camera, the photo look's
/// volume, the registered render hooks and the passes of the last rendered frame.</summary>
public sealed class PhotoLookTests
{
    static T Volume<T>() where T : VolumeComponent
    {
        // Inactive objects are searched too, and Single throws unless exactly one volume has that
        // name, so a leftover or duplicate look volume fails every caller.
        Volume volume = Object.FindObjectsByType<Volume>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Single(v => v.gameObject.name == "MunShot photo look");
        Assert.True(volume.sharedProfile.TryGet(out T component));
        return component;
    }

    /// <summary>
    /// Absolute tolerance, 0.001 by default; callers widen it for derived values such as the lens
    /// scale or the focal length.
    /// </summary>
    static void Near(float expected, float actual, float within = 0.001f) =>
        Assert.True(Math.Abs(expected - actual) <= within, $"expected {expected}, got {actual}");

    /// <summary>
    /// Reads only the passes recorded for the last rendered frame, so callers must run a frame
    /// after changing a setting.
    /// </summary>
    static bool Passed(string pass) => Stubs.Rendering.LastPasses.Any(p => p.Name == pass);

    // The mod's hooks of a type (internal to the mod), read through their public properties.
    static List<object> Hooks(string type) =>
        CameraRenderHooks.Hooks.Where(h => h.GetType().Name == type).Cast<object>().ToList();

    /// <summary>
    /// GetProperty returns null for a missing name, so a renamed property fails here with a null
    /// dereference rather than a clear assertion.
    /// </summary>
    static T Get<T>(object hook, string property) => (T)hook.GetType().GetProperty(property)!.GetValue(hook);

    [Fact]
    public void FieldOfViewFisheyeAndVignetteReachTheCameraAndVolume()
    {
        using var f = Flight.Open();
        f.PhotoMode.Camera.FieldOfView = 30f;
        f.PhotoMode.SetFisheye(1f);
        f.PhotoMode.SetVignette(0.5f);
        f.Run("frames 1");

        Assert.Equal(30f, FlightScene.Camera.fieldOfView);
        var lens = Volume<LensDistortion>();
        Assert.True(lens.intensity.overrideState);
        Near(1f, lens.intensity.value);
        // The scale is not set directly, yet a fisheye of 1 is expected to bring it to about 1.37
        // alongside the intensity.
        Near(1.37f, lens.scale.value, 0.01f);
        // Picking undoes the bend: a corner point seen through the lens comes back where it was.
        Vector2 corner = new(100f, 80f);
        // The point must move under the lens, or the round trip below would pass trivially.
        Assert.NotEqual(corner, f.PhotoMode.Look.ToScene(corner));
        Assert.True((f.PhotoMode.Look.ToScreen(f.PhotoMode.Look.ToScene(corner)) - corner).magnitude < 0.5f);
        // A vignette setting of 0.5 is expected to show up as 0.35 on the volume, not passed
        // through one to one.
        Near(0.35f, Volume<Vignette>().intensity.value);
    }

    [Fact]
    public void DepthOfFieldFocusAndApertureReachTheVolume()
    {
        using var f = Flight.Open();
        var dof = Volume<ReduxDepthOfField>();
        // Depth of field stays off, with no override at all, until a focus distance is set.
        Assert.False(dof.Enabled.overrideState);

        f.PhotoMode.SetFocusDistance(12f);
        f.PhotoMode.SetAperture(4f);
        f.Run("frames 1");
        Assert.True(dof.Enabled.value);
        Near(12f, dof.FocusDistance.value);
        Near(4f, dof.Aperture.value);
        // 12 mm over tan(half the vertical field of view).
        Near(12f / Mathf.Tan(FlightScene.Camera.fieldOfView * 0.5f * Mathf.Deg2Rad), dof.FocalLength.value, 0.01f);

        f.PhotoMode.SetFocusDistance(float.PositiveInfinity);
        f.Run("frames 1");
        // Infinity is not written to the volume; it is expected as 1e7, within 1.
        Near(1e7f, dof.FocusDistance.value, 1f);

        f.PhotoMode.SetDepthOfField(false);
        f.Run("frames 1");
        // Turning it off clears the override rather than writing false.
        Assert.False(dof.Enabled.overrideState);
    }

    [Fact]
    public void ColourSettingsReachTheVolumeAndResetTakesThemOff()
    {
        using var f = Flight.Open();
        f.PhotoMode.SetExposure(5f);
        f.PhotoMode.SetContrast(20f);
        f.PhotoMode.SetSaturation(-40f);
        f.PhotoMode.SetWarmth(30f);
        f.Run("frames 1");
        var colour = Volume<ColorAdjustments>();
        // An exposure of 5 arrives as 3, while contrast, saturation and warmth go through
        // unchanged.
        Near(3f, colour.postExposure.value);
        Near(20f, colour.contrast.value);
        Near(-40f, colour.saturation.value);
        Near(30f, Volume<WhiteBalance>().temperature.value);

        f.PhotoMode.ResetColor();
        f.Run("frames 1");
        Assert.False(f.PhotoMode.Look.ColorChanged);
        Assert.False(colour.postExposure.overrideState || colour.contrast.overrideState || colour.saturation.overrideState);
        Assert.False(Volume<WhiteBalance>().temperature.overrideState);
    }

    [Theory]
    [InlineData(PhotoFilter.None, null, false, 0f, 0f)]
    [InlineData(PhotoFilter.OldFilm, null, true, 0f, 0.5f)]
    [InlineData(PhotoFilter.SpaceAge, null, false, -30f, 0f)]
    [InlineData(PhotoFilter.CelShaded, "MunShot Cel Shading Flat", false, 0f, 0f)]
    [InlineData(PhotoFilter.Ink, "MunShot Ink", false, 0f, 0f)]
    public void EachFilterReachesTheVolumeAndTheRenderedPasses(PhotoFilter filter, string pass, bool sepia, float saturation, float vignette)
    {
        using var f = Flight.Open();
        f.PhotoMode.SetFilter(filter);
        f.Run("frames 1");

        Assert.Equal(sepia, Volume<ChannelMixer>().redOutRedIn.overrideState);
        // A setting that is not overridden is read as 0, so filters that leave saturation or the
        // vignette alone compare against 0.
        Near(saturation, Volume<ColorAdjustments>().saturation.overrideState ? Volume<ColorAdjustments>().saturation.value : 0f);
        Near(vignette, Volume<Vignette>().intensity.overrideState ? Volume<Vignette>().intensity.value : 0f);
        // Only cel shading turns on the ambient occlusion override.
        Assert.Equal(filter == PhotoFilter.CelShaded, Volume<ReduxAmbientOcclusion>().Enabled.overrideState);
        // Only the filters with a pass name draw any pass whose name starts with "MunShot".
        Assert.Equal(pass != null, Stubs.Rendering.LastPasses.Any(p => p.Name.StartsWith("MunShot")));
        if (pass != null) Assert.True(Passed(pass), pass);
    }

    [Fact]
    public void CelAndInkRegisterTheirHooksWhileOpenAndTheirSettingsReachThem()
    {
        using var f = Flight.Open();
        // The hooks are all registered as soon as photo mode opens, before any filter is chosen.
        Assert.Equal(9, CameraRenderHooks.Hooks.Count(h => h.GetType().Assembly == typeof(PhotoLook).Assembly));

        f.PhotoMode.SetFilter(PhotoFilter.Ink);
        f.PhotoMode.SetInkLook(InkLook.Blueprint);
        f.PhotoMode.SetLineDetail(0.3f);
        f.PhotoMode.SetShadeDarkness(0.8f);
        f.Run("frames 1");
        // Several InkLines hooks exist but exactly one is on for the chosen look.
        object ink = Hooks("InkLines").Single(h => Get<bool>(h, "IsOn"));
        (Color pen, Color paper) = PhotoLook.InkLookColors(InkLook.Blueprint);
        // Colours are compared in linear space, so the hook holds the look's colours after
        // conversion.
        Assert.Equal(pen.linear, Get<Color>(ink, "InkColor"));
        Assert.Equal(paper.linear, Get<Color>(ink, "PaperColor"));
        // The line detail goes to every InkLines hook, not only the one that is on.
        Assert.All(Hooks("InkLines"), h => Near(0.3f, Get<float>(h, "LineDetail")));
        Near(0.8f, Get<float>(Hooks("CelShading").Single(), "Shade"));

        f.PhotoMode.SetInkColor(Color.red);
        f.Run("frames 1");
        Assert.Equal(Color.red.linear, Get<Color>(ink, "InkColor"));

        // Alt+P closes photo mode, which must unregister every hook from the mod's assembly and
        // destroy the look volume.
        f.Run("key LeftAlt+P", "frames 1");
        Assert.DoesNotContain(CameraRenderHooks.Hooks, h => h.GetType().Assembly == typeof(PhotoLook).Assembly);
        Assert.DoesNotContain(Object.FindObjectsByType<Volume>(FindObjectsInactive.Include, FindObjectsSortMode.None),
            v => v.gameObject.name == "MunShot photo look");
    }
}
