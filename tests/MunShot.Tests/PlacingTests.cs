/*
 * Tests PlaceableManipulator as PhotoMode wires it: the photo session for doubles, and the light
 * and effect sets as IPlaceableSets. The pointer is given in screen pixels, with one button or
 * modifier flag per frame. Frame runs one photo-mode tick in PhotoMode's order, and Drag and Click
 * build gestures from single frames. The tests cover adding and numbering lights and clamping
 * their settings, marker visibility, click, shift-click and box selection, hover outlines and
 * sound, and moving with the VAB's arrows and rings or the drawn fallback. They also cover
 * dragging and turning doubles, picking through a fisheye lens, hiding everything, and resets that
 * discard handles still being built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using KSP.Animation;
using KSP.Assets;
using KSP.Audio;
using MunShot.Cameras;
using MunShot.Effects;
using MunShot.Lighting;
using MunShot.Posing;
using Stubs;
using UnityEngine;
using Xunit;

namespace MunShot.Tests;

/// <summary>
/// Picking, selecting, moving and turning doubles and lights with the pointer, through PlaceableManipulator joined to
/// the session and the sets as PhotoMode joins them, the pointer given in screen pixels.
/// </summary>
public sealed class PlacingTests
{
    /// <summary>
    /// Message sinks given to every component, passed as method groups.
    /// </summary>
    readonly List<string> _info = new(), _errors = new();
    readonly PhotoSession _session;
    readonly PhotoLook _look;
    readonly PhotoLights _lights;
    readonly PhotoEffects _effects;
    readonly PlaceableManipulator _manipulator;
    /// <summary>
    /// Every IPlaceable reported by the manipulator's Selected event, in order.
    /// </summary>
    readonly List<IPlaceable> _clicked = new();
    readonly Camera _camera;

    public PlacingTests()
    {
        FlightScene.Build();
        Flight.ForgetTheLastGame();
        // As MunShotPlugin.OnInitialized and PhotoMode's constructor join them.
        _session = new PhotoSession(new PhotoDoubleFactory(_errors.Add),
            () => new PosePlayer(_errors.Add, _info.Add, _ => AnimationManager.GetAnimSpeedForTimeWarpRate(1f)), _info.Add, _errors.Add);
        _look = new PhotoLook(_info.Add, _info.Add);
        // Lights read the session's kerbal layer through a lambda, so they get its value each time
        // it is called, not the value at construction.
        _lights = new PhotoLights(() => _session.KerbalLayer, _info.Add, _info.Add);
        _effects = new PhotoEffects(_info.Add, _info.Add);
        _manipulator = new PlaceableManipulator(_session, new IPlaceableSet[] { _lights, _effects }, _look, _info.Add, _errors.Add);
        _manipulator.Selected += _clicked.Add;
        // 3 m up and 3 m behind the lander's side, looking 45 degrees down.
        _camera = new GameObject("Test camera").AddComponent<Camera>();
        // The camera is pitched 45 degrees down with no yaw, so screen right is world +x.
        _camera.transform.SetPositionAndRotation(new Vector3(-4, 3, -6), Quaternion.Euler(45, 0, 0));
    }

    /// <summary>One frame as PhotoMode.Tick runs it, then the engine's frame.</summary>
    void Frame(Vector2 mouse, bool pressed = false, bool held = false, bool released = false, bool adding = false,
        bool fine = false, bool turn = false, bool tilt = false, bool tip = false)
    {
        _session.Tick();
        _look.Tick(_camera);
        // The seventh flag is always false in these tests.
        _manipulator.Tick(_camera, mouse, pressed, held, released, false, adding, fine, turn, tilt, tip);
        _effects.Tick();
        Engine.RunFrame();
    }

    /// <summary>
    /// Idle frames with the pointer near the screen's lower-left corner and no buttons.
    /// </summary>
    void Frames(int n) { for (int i = 0; i < n; i++) Frame(new Vector2(5, 5)); }

    /// <summary>Press at one point, hold while the pointer goes to the other (the first held frame still at the start), release.</summary>
    void Drag(Vector2 from, Vector2 to, bool adding = false, bool fine = false, bool turn = false, bool tilt = false, bool tip = false)
    {
        Frame(from, pressed: true, held: true, adding: adding);
        // A held frame still at the start point, so the press is taken at the start point before
        // the pointer moves.
        Frame(from, held: true, adding: adding, fine: fine, turn: turn, tilt: tilt, tip: tip);
        Frame(to, held: true, adding: adding, fine: fine, turn: turn, tilt: tilt, tip: tip);
        Frame(to, released: true);
    }

    void Click(Vector2 at, bool adding = false)
    {
        Frame(at, pressed: true, held: true, adding: adding);
        Frame(at, released: true, adding: adding);
    }

    Vector2 OnScreen(Vector3 world)
    {
        // WorldToScreenPoint returns pixels plus a depth in z, which is dropped here.
        Vector3 p = _camera.WorldToScreenPoint(world);
        return new Vector2(p.x, p.y);
    }

    PhotoLight AddLight()
    {
        // Added as the manipulator's selection, as the user's add would leave it. The light starts
        // 2 m in front of the camera.
        PhotoLight light = _lights.Add(_camera, FlightScene.PhysicsSpace.transform);
        _manipulator.Select(light);
        return light;
    }

    PhotoSession.Entry BringDouble()
    {
        _session.Bring(KerbalCandidate.InTheScene(FlightScene.EvaKerbal), _camera, null);
        Frames(8);
        // Let go of, so that a press on its middle takes the body rather than the handles drawn there.
        _manipulator.Select(null);
        // Single with a predicate also fails if a second ready entry appears.
        return Assert.Single(_session.Entries, e => e.IsReady);
    }

    Transform Handles(string name = "MunShot handles") =>
        UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None).SingleOrDefault(t => t.name == name);

    /// <summary>Our outlines: the game's part hover may outline a part of the lander under a pointer left by another test.</summary>
    static List<GameObject> Outlined => FlightScene.Game.UI.OutlineManager.Outlined.Where(o => o.name.StartsWith("MunShot")).ToList();

    static void Near(Vector3 expected, Vector3 actual, float within = 0.005f) =>
        Assert.True((expected - actual).magnitude < within, $"expected {expected}, got {actual}");

    [Fact]
    public void LightsAreAddedNumberedUpToFourTwoMetresInFrontOfTheCameraAndTheFreedNumberComesBack()
    {
        Transform space = FlightScene.PhysicsSpace.transform;
        // Five adds against a limit of four: the fifth returns null, and the last successful add
        // is selected.
        PhotoLight[] added = Enumerable.Range(0, 5).Select(_ => _lights.Add(_camera, space)).ToArray();

        Assert.Null(added[4]);
        Assert.False(_lights.CanAdd);
        Assert.Equal(new[] { 1, 2, 3, 4 }, _lights.All.Select(l => l.Number));
        Assert.Same(added[3], _lights.Selected);
        Near(_camera.transform.position + _camera.transform.forward * 2f, added[0].Root.position);
        Assert.True(Quaternion.Angle(_camera.transform.rotation, added[0].Root.rotation) < 0.01f);
        Assert.Same(space, added[0].Root.parent);
        _lights.Remove(added[1]);
        // One frame lets Unity destroy light 2's lamp before the remaining names are read.
        Engine.RunFrame();
        string[] lamps = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsInactive.Include, FindObjectsSortMode.None).Select(l => l.name).ToArray();
        Assert.Equal(new[] { "MunShot light 1", "MunShot light 3", "MunShot light 4" }, lamps.Where(n => n.StartsWith("MunShot")).Order());
        Assert.Contains("Photo mode: light 2 removed.", _info);
        Assert.Same(added[3], _lights.Selected);
        // The lowest freed number, 2, is reused before any higher one.
        Assert.Equal(2, _lights.Add(_camera, space).Number);
    }

    [Fact]
    public void ALightTakesItsKindColourBrightnessRangeAngleAndLayersClampedToTheirStops()
    {
        PhotoLight light = AddLight();
        Light lamp = light.Root.GetComponent<Light>();
        // A new light is a point lamp lighting every layer but 8.
        Assert.Equal((LightType.Point, ~(1 << 8)), (lamp.type, lamp.cullingMask));

        light.Kind = PhotoLightKind.Spot;
        light.Color = new Color(1f, 0.5f, 0.25f, 0.2f);
        light.Brightness = 20f;
        light.Range = 0.2f;
        light.SpotAngle = 60f;
        light.KerbalsOnly = true;

        Assert.Equal(LightType.Spot, lamp.type);
        Assert.Equal(new Color(1f, 0.5f, 0.25f, 1f), lamp.color);
        // Alpha is forced to 1. Brightness 20 comes back as 8 and range 0.2 as 1, and the inner
        // angle is three fifths of the 60-degree spot.
        Assert.Equal((8f, 1f, 60f, 36f), (lamp.intensity, lamp.range, lamp.spotAngle, lamp.innerSpotAngle));
        // KerbalsOnly narrows the culling mask to the session's kerbal layer alone.
        Assert.Equal(1 << _session.KerbalLayer, lamp.cullingMask);
        Assert.True(light.CanTurn);
    }

    [Fact]
    public void HiddenMarkersCannotBePickedAndALightAddedMeanwhileStaysHidden()
    {
        PhotoLight first = AddLight();
        first.Kind = PhotoLightKind.Spot;
        Vector2 at = OnScreen(first.Root.position);
        _lights.ShowMarkers(false);
        PhotoLight second = _lights.Add(_camera, null);
        // The second light is moved half a metre right so it does not sit under the first light's
        // screen point.
        second.Root.position += _camera.transform.right * 0.5f;
        Frames(2);
        _manipulator.Select(null);

        Click(at);

        // While markers are hidden, a click at the first light picks nothing.
        Assert.Empty(_manipulator.Moving);
        Assert.All(new[] { first, second }, l => Assert.DoesNotContain(l.Root.GetComponentsInChildren<MeshRenderer>(), r => r.gameObject.activeInHierarchy));
        _lights.ShowMarkers(true);
        // Showing the markers brings back both of the spot light's mesh renderers. Only then does
        // the same click pick it.
        Assert.Equal(2, first.Root.GetComponentsInChildren<MeshRenderer>().Count(r => r.gameObject.activeInHierarchy));
        Click(at);
        Assert.Equal(new IPlaceable[] { first }, _manipulator.Moving);
    }

    [Fact]
    public void ClickSelectsShiftClickAddsAndTakesAwayAndAClickOnNothingClears()
    {
        PhotoLight left = AddLight(), right = AddLight();
        left.Root.position -= _camera.transform.right * 0.5f;
        Frames(2);

        Click(OnScreen(left.Root.position));
        Assert.Equal(new IPlaceable[] { left }, _manipulator.Moving);
        Assert.Same(left, _lights.Selected);
        // Clicking the already-selected left light still fires Selected once for it.
        Assert.Equal(new IPlaceable[] { left }, _clicked);

        Click(OnScreen(right.Root.position), adding: true);
        Assert.Equal(new IPlaceable[] { left, right }, _manipulator.Moving);
        Click(OnScreen(left.Root.position), adding: true);
        // Shift-clicking a light that is already selected takes it out again.
        Assert.Equal(new IPlaceable[] { right }, _manipulator.Moving);
        // A plain click where nothing lies clears the selection.
        Click(new Vector2(100, 100));
        Assert.Empty(_manipulator.Moving);
    }

    [Fact]
    public void ABoxDraggedOverEmptySpaceSelectsWhatIsInsideAndShiftKeepsTheSelection()
    {
        PhotoLight left = AddLight(), right = AddLight(), far = AddLight();
        left.Root.position -= _camera.transform.right * 0.5f;
        far.Root.position += _camera.transform.right * 1.5f;
        Frames(2);
        Vector2 l = OnScreen(left.Root.position), r = OnScreen(right.Root.position);

        Frame(l + new Vector2(-30, 40), pressed: true, held: true);
        Frame(r + new Vector2(30, -40), held: true);
        // Both lights sit at the same screen height. The box runs from 30 px left of and 40 px
        // above the left light to 30 px right of and 40 px below the right one; y grows upward in
        // screen pixels.
        Assert.Equal(Rect.MinMaxRect(l.x - 30, r.y - 40, r.x + 30, l.y + 40), _manipulator.SelectionBox);
        // During the drag, what the box covers is outlined, but it joins the selection only on
        // release.
        Assert.Equal(new[] { left.Root.gameObject, right.Root.gameObject }, Outlined);
        Frame(r + new Vector2(30, -40), released: true);
        Assert.Equal(new IPlaceable[] { left, right }, _manipulator.Moving);

        Vector2 f = OnScreen(far.Root.position);
        Frame(f + new Vector2(-20, 20), pressed: true, held: true, adding: true);
        Frame(f + new Vector2(20, -20), held: true, adding: true);
        // With shift held, the second box adds the far light instead of replacing the selection.
        Frame(f + new Vector2(20, -20), released: true, adding: true);
        Assert.Equal(new IPlaceable[] { left, right, far }, _manipulator.Moving);
    }

    [Fact]
    public void HoveringOutlinesWhatIsUnderThePointerWithTheSelectionAndPlaysTheHoverSoundOnce()
    {
        PhotoLight selected = AddLight(), other = AddLight();
        _manipulator.Select(selected);
        other.Root.position += _camera.transform.right * 0.5f;
        int sounds = KSPAudioEventManager.PartHighlightSounds;

        Frame(OnScreen(other.Root.position));
        Frame(OnScreen(other.Root.position));

        // Hovering over the same light for two frames plays the part-highlight sound only once.
        Assert.Equal(sounds + 1, KSPAudioEventManager.PartHighlightSounds);
        Assert.Equal(new[] { selected.Root.gameObject, other.Root.gameObject }.ToHashSet(), Outlined.ToHashSet());
        Frame(new Vector2(100, 100));
        // When the pointer leaves, only the selected light stays outlined.
        Assert.Equal(new[] { selected.Root.gameObject }, Outlined);
    }

    /// <summary>Where a point of the handles (in their own frame) is on the screen.</summary>
    Vector2 OnHandles(Vector3 local, string name = "MunShot handles") => OnScreen(Handles(name).TransformPoint(local));

    [Fact]
    public void DraggingAVabArrowMovesTheWholeSelectionAlongIt()
    {
        PhotoLight light = AddLight();
        Frames(3);
        PhotoEffect effect = AddEffect(PhotoEffectKind.Fire);
        effect.Root.position = light.Root.position + _camera.transform.right * 0.5f;
        // Shift-click adds the light to the selection, which already holds the new effect.
        Click(OnScreen(light.Root.position), adding: true);
        Assert.Equal(2, _manipulator.Moving.Count);
        Frames(1);
        Transform handles = Handles();
        // The move expected from a 2-unit drag along the handles' local x, converted to world
        // space including the handles' scale.
        Vector3 lightAt = light.Root.position, effectAt = effect.Root.position, by = handles.TransformVector(new Vector3(2, 0, 0));

        Drag(OnHandles(new Vector3(0.7f, 0, 0)), OnHandles(new Vector3(2.7f, 0, 0)));

        Near(lightAt + by, light.Root.position);
        Near(effectAt + by, effect.Root.position);
    }

    [Theory]
    [InlineData(true, false, 45f)]
    [InlineData(true, true, 50f)]
    [InlineData(false, false, 52f)]
    public void DraggingAVabRingTurnsTheSelectionInAngleSnapSteps(bool snap, bool fine, float expected)
    {
        PhotoLight light = AddLight();
        light.Kind = PhotoLightKind.Spot;
        light.Root.rotation = Quaternion.identity;
        _manipulator.SetMode(HandleMode.Rotate);
        _manipulator.AngleSnap = snap;
        Frames(3);
        Vector3 at = light.Root.position;
        // A point on a 0.6-unit ring in the handles' local xz plane. A positive angle goes toward
        // local -z.
        Vector3 OnRing(float degrees) => new Vector3(0.6f * Mathf.Cos(degrees * Mathf.Deg2Rad), 0, -0.6f * Mathf.Sin(degrees * Mathf.Deg2Rad));

        // A 52-degree sweep from 20 to 72 degrees. It ends at 45 with angle snap, at 50 with snap
        // and fine, and at 52 without snap.
        Drag(OnHandles(OnRing(20)), OnHandles(OnRing(72)), fine: fine);

        Near(at, light.Root.position);
        Assert.True(Quaternion.Angle(Quaternion.AngleAxis(expected, Vector3.up), light.Root.rotation) < 0.1f,
            $"turned {light.Root.rotation.eulerAngles}");
    }

    [Fact]
    public void WithoutTheVabPrefabTheDrawnHandlesMoveTheSelection()
    {
        // A bare OAB prefab lacks the builder, so the VAB handles fail and the separately named
        // drawn handles are used.
        AssetProvider.RegisterBuilder("OAB.prefab", () => new GameObject("OAB"));
        try
        {
            PhotoLight light = AddLight();
            Frames(3);
            Assert.Contains(_errors, e => e.Contains("no ObjectAssemblyBuilder"));
            Assert.Null(Handles());
            Transform handles = Handles("MunShot handles (drawn)");
            Vector3 from = light.Root.position, by = handles.TransformVector(new Vector3(0, 0.5f, 0));

            // Dragged 0.5 along the drawn handles' local y, from 0.8 to 1.3.
            Drag(OnHandles(new Vector3(0, 0.8f, 0), handles.name), OnHandles(new Vector3(0, 1.3f, 0), handles.name));

            Near(from + by, light.Root.position);
        }
        finally { AssetProvider.RegisterBuilder("OAB.prefab", GamePrefabs.Oab); }
    }

    [Fact]
    public void DraggingADoublesBodyMovesItWithThePointer()
    {
        PhotoSession.Entry entry = BringDouble();
        Vector3 from = entry.Root.position;
        Vector2 grab = OnScreen(entry.Centre);
        // The surface point under the pointer when the drag starts.
        _session.PickDouble(_camera.ScreenPointToRay(grab), out Vector3 grabbed);

        Drag(grab, grab + new Vector2(80, -20));

        Assert.Equal(new IPlaceable[] { entry }, _manipulator.Moving);
        Vector3 by = entry.Root.position - from;
        // The grabbed point follows the pointer to within half a pixel of the target.
        Assert.True((OnScreen(grabbed + by) - (grab + new Vector2(80, -20))).magnitude < 0.5f);
        // The move lies in the plane facing the camera, so the depth along the view does not
        // change.
        Assert.Equal(0f, Vector3.Dot(by, _camera.transform.forward), 4);
    }

    [Theory]
    [InlineData("turn", 30f, 0f)]
    [InlineData("lean", 30f, 0f)]
    [InlineData("tip", 0f, 30f)]
    public void DraggingADoublesBodyWithAModifierTurnsLeansOrTipsItAboutTheCameraAxes(string how, float right, float up)
    {
        PhotoSession.Entry entry = BringDouble();
        Quaternion before = entry.Root.rotation;
        Vector3 centre = entry.Centre, root = entry.Root.position;
        Vector2 grab = OnScreen(centre);

        // Two pixels of pointer travel per degree. Lean and tip both set tilt; tip also sets tip.
        Drag(grab, grab + new Vector2(right * 2, up * 2), turn: how == "turn", tilt: how != "turn", tip: how == "tip");

        Transform view = _camera.transform;
        Quaternion spin = how == "turn" ? Quaternion.AngleAxis(-30, view.up)
            : how == "lean" ? Quaternion.AngleAxis(-30, view.forward) : Quaternion.AngleAxis(30, view.right);
        Assert.True(Quaternion.Angle(spin * before, entry.Root.rotation) < 0.1f, $"got {entry.Root.rotation.eulerAngles}");
        // The turn is about the body's centre, so the root swings around it.
        Near(centre + spin * (root - centre), entry.Root.position);
    }

    [Fact]
    public void ThroughAFisheyeTheLightIsPickedWhereTheLensShowsItAndTheHandlesAreDrawnThere()
    {
        _look.Engage();
        _look.Fisheye = 1f;
        PhotoLight light = AddLight();
        light.Root.position += _camera.transform.right * 0.8f + _camera.transform.up * 0.5f;
        _manipulator.Select(null);
        Frames(3);
        // The same light's plain projection and its position as the lens draws it must be more
        // than 50 px apart.
        Vector2 plain = OnScreen(light.Root.position), seen = _look.ToScreen(plain);
        Assert.True((plain - seen).magnitude > 50f);

        // A click at the plain projection finds nothing; a click where the lens shows the light
        // selects it.
        Click(plain);
        Assert.Empty(_manipulator.Moving);
        Click(seen);
        Assert.Equal(new IPlaceable[] { light }, _manipulator.Moving);
        Frames(1);
        Assert.True((OnScreen(Handles().position) - seen).magnitude < 1f);
        // The handles are placed at the lens position, and no outline of ours appears while the
        // fisheye is on.
        Assert.Empty(Outlined);
    }

    [Fact]
    public void HideAllHidesTheHandlesAndOutlinesAndEndsTheDrag()
    {
        PhotoLight light = AddLight();
        Frames(3);
        Vector2 at = OnScreen(light.Root.position);
        _manipulator.Select(null);
        // A press on the light with nothing selected starts a body drag.
        Frame(at, pressed: true, held: true);
        Assert.True(_manipulator.IsDraggingBody);

        _manipulator.HideAll();

        Assert.False(_manipulator.IsDragging);
        Assert.False(Handles().gameObject.activeSelf);
        Assert.Equal(new IPlaceable[] { light }, _manipulator.Moving);
        Assert.Empty(Outlined);
        Frame(at + new Vector2(50, 0), held: true);
        // After HideAll, moving with the button held no longer moves the light, which stays 2 m in
        // front of the camera.
        Near(_camera.transform.position + _camera.transform.forward * 2f, light.Root.position);
    }

    [Fact]
    public void ResetDropsTheSelectionHandlesAndHandlesCameraAndAHandleBuildStillOnItsWay()
    {
        AddLight();
        // Photo mode closes while the VAB's handles are still being copied: the late handles are thrown away.
        _manipulator.Tick(_camera, Vector2.zero, false, false, false, false, false, false, false, false, false);
        _manipulator.Reset();
        _lights.Clear();
        Frames(3);
        Assert.Null(Handles());

        PhotoLight light = AddLight();
        Frames(2);
        Assert.True(Handles().gameObject.activeInHierarchy);
        Assert.Contains(Camera.allCameras, c => c.name == "MunShot handles camera");
        _manipulator.Reset();
        // One engine frame lets Unity destroy the handles and their camera.
        Engine.RunFrame();

        Assert.Empty(_manipulator.Moving);
        Assert.Null(Handles());
        Assert.DoesNotContain(Camera.allCameras, c => c.name == "MunShot handles camera");
    }

    PhotoEffect AddEffect(PhotoEffectKind kind)
    {
        PhotoEffect added = null;
        // Effects arrive through a callback once their assets load; two frames are run before the
        // test checks that the effect arrived.
        _effects.Add(kind, _camera, FlightScene.PhysicsSpace.transform, e => added = e);
        Frames(2);
        Assert.NotNull(added);
        _manipulator.Select(added);
        return added;
    }
}
