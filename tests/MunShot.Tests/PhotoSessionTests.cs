/*
 * Tests PhotoSession on the stub flight scene: kerbals are brought in as photo doubles, and frames
 * are stepped until their asynchronous builds finish. Then it checks selection, ray picking,
 * removal, closing, helmet accessories, surface placement, bounds and the failure paths. The
 * constructor rebuilds the scene and wires the session the way the plugin does, so every test
 * starts from a fresh scene and session. Info and error messages from the session, factory and
 * pose player go into two lists that the assertions read. Frames reproduces photo mode's order:
 * the session ticks first, then the engine runs its frame.
 */
using System.Collections.Generic;
using System.Linq;
using KSP.Animation;
using KSP.Assets;
using KSP.Game;
using MunShot.Posing;
using Stubs;
using UnityEngine;
using Xunit;

namespace MunShot.Tests;

/// <summary>Kerbals brought in as photo doubles on the shared flight scene, through PhotoSession as the plugin builds it.</summary>
public sealed class PhotoSessionTests
{
    /// <summary>
    /// Message sinks shared by the session, the factory and every pose player made here. Tests
    /// assert on their text, and one asserts that the error list stays empty.
    /// </summary>
    readonly List<string> _info = new(), _errors = new();
    readonly PhotoSession _session;
    readonly Camera _camera;

    public PhotoSessionTests()
    {
        // xUnit creates a new instance for each test, so this rebuild gives each test its own
        // scene.
        FlightScene.Build();
        // As MunShotPlugin.OnInitialized and NewPosePlayer build them.
        _session = new PhotoSession(new PhotoDoubleFactory(m => _errors.Add(m)), NewPosePlayer, m => _info.Add(m), m => _errors.Add(m));
        // A camera 1.2 m up, 5 m behind and left of the lander, looking ahead and 10 degrees down at the ground.
        _camera = new GameObject("Test camera").AddComponent<Camera>();
        // Euler(10, 0, 0) pitches the camera's forward down by 10 degrees about x with no yaw, so
        // the horizontal part of its forward is +z.
        _camera.transform.SetPositionAndRotation(new Vector3(-4, 1.2f, -4), Quaternion.Euler(10, 0, 0));
    }

    /// <summary>
    /// The speed delegate reads the current time-warp rate on each call. The null-conditional chain
    /// falls back to rate 1 when the game, view controller or time warp is absent.
    /// </summary>
    PosePlayer NewPosePlayer() =>
        new(m => _errors.Add(m), m => _info.Add(m),
            _ => AnimationManager.GetAnimSpeedForTimeWarpRate(FlightScene.Game?.ViewController?.TimeWarp?.CurrentRate ?? 1f));

    /// <summary>One frame as photo mode runs it: the plugin (PhotoMode.Tick → Session.Tick) first, then the rest.</summary>
    void Frames(int n)
    {
        // The session ticks before the engine frame, so anything it starts or schedules in a tick
        // is advanced by the engine in that same frame.
        for (int i = 0; i < n; i++)
        {
            _session.Tick();
            Engine.RunFrame();
        }
    }

    /// <summary>
    /// The EVA kerbal already standing in the scene. It is the only candidate with an original that
    /// can be hidden.
    /// </summary>
    static KerbalCandidate Valentina => KerbalCandidate.InTheScene(FlightScene.EvaKerbal);

    /// <summary>
    /// Single throws unless exactly one roster kerbal has that full name, so a wrong first name
    /// fails the test rather than picking someone else.
    /// </summary>
    static KerbalCandidate FromRoster(string first) =>
        KerbalCandidate.Elsewhere(FlightScene.Game.SessionManager.KerbalRosterManager.GetAllKerbals().Single(k => k.Attributes.GetFullName() == first + " Kerman"));

    /// <summary>
    /// Eight frames is enough for a build to finish here: the first test sees the double not ready
    /// after two frames and ready after eight. New entries are appended, so the last entry is the
    /// one just brought.
    /// </summary>
    PhotoSession.Entry Bring(KerbalCandidate kerbal, Camera camera = null)
    {
        int before = _session.Entries.Count;
        _session.Bring(kerbal, camera ?? _camera, null);
        Frames(8);
        Assert.Equal(before + 1, _session.Entries.Count);
        return _session.Entries[^1];
    }

    /// <summary>
    /// The check includes inactive renderers. All returns true on an empty set, so a kerbal with no
    /// renderers counts as hidden.
    /// </summary>
    static bool Hidden(Component kerbal) => kerbal.GetComponentsInChildren<Renderer>(true).All(r => r.forceRenderingOff);

    /// <summary>
    /// The lowest world height among the skeleton's bones, used to check that the feet rest on y =
    /// 0.
    /// </summary>
    static float LowestBone(PhotoSession.Entry entry) => SurfaceSnap.FindBones(entry.Root).Min(b => b.position.y);

    [Fact]
    public void BringFromTheSceneStandsADoubleOnTheGroundFacingTheCameraAndHidesTheOriginalOnceReady()
    {
        // The entry and its selection exist from the first frames, but the original stays visible
        // until the double reports ready.
        _session.Bring(Valentina, _camera, null);
        Frames(2);
        var entry = Assert.Single(_session.Entries);
        Assert.Same(entry, _session.Selected);
        Assert.False(entry.IsReady);
        Assert.False(Hidden(FlightScene.EvaKerbal));

        Frames(6);

        Assert.True(entry.IsReady);
        Assert.True(entry.Double.Model.CharacterExists);
        Assert.True(Hidden(FlightScene.EvaKerbal));
        Assert.False(Hidden(entry.Double.Model));
        // Precision 3 means within 0.0005 m of the ground plane.
        Assert.Equal(0f, entry.Root.position.y, 3);
        Vector3 ahead = entry.Root.position - _camera.transform.position;
        // The distance along the camera's view direction must fall between 1.5 and 3.5 m.
        Assert.InRange(Vector3.Dot(ahead, _camera.transform.forward), 1.5f, 3.5f);
        // The double faces the camera: its forward lies within a degree of the horizontal
        // direction back toward the camera.
        Assert.True(Vector3.Angle(entry.Root.forward, Vector3.ProjectOnPlane(-ahead, Vector3.up)) < 1f);
        Assert.Same(FlightScene.PhysicsSpace.transform, entry.Root.parent);
    }

    [Fact]
    public void BringFromElsewhereBuildsFromTheRosterUnderTheActiveVesselsSpace()
    {
        var entry = Bring(FromRoster("Jebediah"));

        Assert.True(entry.IsReady);
        // A roster kerbal has no scene object, so no hider is made and the EVA kerbal stays
        // visible.
        Assert.Null(entry.Hider);
        Assert.Same(FlightScene.PhysicsSpace.transform, entry.Root.parent);
        Assert.Equal("Jebediah Kerman", entry.Double.Model.ThisKerbalInfo.Attributes.GetFullName());
        Assert.False(Hidden(FlightScene.EvaKerbal));
    }

    [Fact]
    public void ADoubleTheGameNeverBuildsFailsAfterTwentySecondsAndTheOriginalStays()
    {
        _session.Bring(Valentina, _camera, null);
        Frames(1);
        var entry = Assert.Single(_session.Entries);
        Assert.False(entry.Double.Model.CharacterExists);
        // Unregistering the model's update keeps the game from ever building the character, which
        // forces the timeout path.
        FlightScene.Game.UnregisterUpdate(entry.Double.Model);

        // At 60 frames a second, 1202 frames is twenty seconds plus two frames of slack for the
        // failure to be handled.
        Frames(60 * 20 + 2);

        Assert.Empty(_session.Entries);
        Assert.Equal(PhotoDouble.BuildState.Failed, entry.Double.State);
        Assert.Contains(_errors, e => e.Contains("didn't finish building it within 20 seconds"));
        Assert.False(Hidden(FlightScene.EvaKerbal));
    }

    [Fact]
    public void BringingAKerbalAlreadyInSelectsThemInsteadOfASecondDouble()
    {
        var valentina = Bring(Valentina);
        Bring(FromRoster("Bill"));
        string said = null;

        // No camera is passed. Valentina is already in, so the request only reselects her and
        // reports through the status callback.
        _session.Bring(Valentina, null, m => said = m);
        Frames(4);

        // Bill's double was brought last and selected. Asking for Valentina again adds no third
        // entry and moves the selection back to her.
        Assert.Equal(2, _session.Entries.Count);
        Assert.Same(valentina, _session.Selected);
        Assert.Equal(Localization.Format("MunShot/Status/AlreadyInSelected", "Valentina Kerman"), said);
    }

    [Fact]
    public void SelectPointsAtAnEntryClearsWithNullAndRefusesAStranger()
    {
        var first = Bring(Valentina);
        Bring(FromRoster("Bob"));
        // A second session that owns no entries; selecting another session's entry must throw
        // ArgumentException.
        var other = new PhotoSession(new PhotoDoubleFactory(_ => { }), NewPosePlayer, _ => { }, _ => { });

        _session.Select(first);
        Assert.Same(first, _session.Selected);
        _session.Select(null);
        Assert.Null(_session.Selected);
        Assert.Throws<System.ArgumentException>(() => other.Select(first));
    }

    [Fact]
    public void PickDoubleFindsTheNearestBodyOnTheRay()
    {
        var near = Bring(Valentina);
        // Bob stands 2 m further along the same line of sight.
        var farCamera = new GameObject("Far camera").AddComponent<Camera>();
        // A camera 2 m further back along the same view, so Bob is placed further along the same
        // line before being moved exactly.
        farCamera.transform.SetPositionAndRotation(_camera.transform.position - _camera.transform.forward * 2f, _camera.transform.rotation);
        var far = Bring(FromRoster("Bob"), farCamera);
        // Bob now stands 2 m beyond Valentina, horizontally along the view. The view's horizontal
        // direction is +z because the camera has no yaw.
        far.Root.position = near.Root.position + Vector3.ProjectOnPlane(_camera.transform.forward, Vector3.up).normalized * 2f;
        Vector3 chest = near.Root.position + Vector3.up * 0.7f;
        // An eye 6 m behind Valentina's chest on the z axis, so a +z ray passes through her first
        // and then through Bob.
        var eye = new Vector3(chest.x, chest.y, chest.z - 6f);

        var hit = _session.PickDouble(new Ray(eye, Vector3.forward), out Vector3 point);
        // Shifted 2 m to the right, the ray passes beside both doubles and must return null.
        var miss = _session.PickDouble(new Ray(eye + Vector3.right * 2f, Vector3.forward), out _);

        Assert.Same(near, hit);
        // The hit lies on the near surface of the chest, between half a metre in front of its
        // centre and the centre itself.
        Assert.InRange(point.z, chest.z - 0.5f, chest.z);
        Assert.Null(miss);
    }

    [Fact]
    public void RemoveDestroysTheDoubleShowsTheOriginalAndSelectsTheLastOneLeft()
    {
        var valentina = Bring(Valentina);
        var bill = Bring(FromRoster("Bill"));
        var bob = Bring(FromRoster("Bob"));
        var model = valentina.Double.Model;

        _session.Select(valentina);
        _session.Remove(valentina);
        // Unity destroys objects at the end of a frame, so a frame must run before the destroyed
        // model compares equal to null.
        Frames(1);

        Assert.Equal(new[] { bill, bob }, _session.Entries);
        // Removing the selected entry keeps the others in order and selects the last one left.
        Assert.Same(bob, _session.Selected);
        Assert.True(model == null);
        Assert.False(Hidden(FlightScene.EvaKerbal));
    }

    [Fact]
    public void CloseRemovesEveryDoubleAndABuildStillLoadingNeverArrives()
    {
        Bring(Valentina);
        Bring(FromRoster("Bill"));
        _session.Close();
        Frames(1);
        Assert.Empty(_session.Entries);
        Assert.Null(_session.Selected);
        Assert.False(Hidden(FlightScene.EvaKerbal));
        // The search includes inactive objects, so no model with the double's name prefix may
        // survive, even hidden.
        Assert.DoesNotContain(Object.FindObjectsByType<Kerbal3DModel>(FindObjectsInactive.Include, FindObjectsSortMode.None), m => m.name.StartsWith("MunShot double"));

        // A new factory still has to load; the session closes before the prefabs arrive.
        var fresh = new PhotoSession(new PhotoDoubleFactory(m => _errors.Add(m)), NewPosePlayer, m => _info.Add(m), m => _errors.Add(m));
        fresh.Bring(Valentina, _camera, null);
        // Close comes right after Bring, while the new factory is still loading its prefabs. The
        // two engine frames let the loads complete, and nothing may be built from them.
        fresh.Close();
        Engine.RunFrame();
        Engine.RunFrame();

        Assert.Empty(fresh.Entries);
        Assert.Contains(_info, l => l.Contains("closed before Valentina Kerman's double could be built"));
    }

    [Fact]
    public void HelmetVisorAndLampsSwitchOnTheDouble()
    {
        var entry = Bring(Valentina);
        var photoDouble = entry.Double;
        // The helmet is found by its instantiated clone name. Single fails if the helmet is
        // missing or appears twice.
        var helmet = entry.Root.GetComponentsInChildren<Transform>(true).Single(t => t.name == "helm_spacesuit_01(Clone)");
        var visor = entry.Root.GetComponentsInChildren<Renderer>(true).Single(r => r.name.Contains("visor"));

        photoDouble.SetVisor(false);
        Assert.True(visor.forceRenderingOff);
        photoDouble.SetVisor(true);
        Assert.False(visor.forceRenderingOff);

        // Lamps are created asynchronously, so two frames pass before they are looked for.
        photoDouble.SetLights(true, new HelmetLightAssets(m => _errors.Add(m)), m => _errors.Add(m));
        Frames(2);
        var lamps = helmet.GetComponentsInChildren<Light>(true);
        Assert.Equal(2, lamps.Length);
        Assert.All(lamps, l => Assert.True(l.enabled));
        // Both lamps leave bit 8 out of their culling masks.
        Assert.All(lamps, l => Assert.Equal(0, l.cullingMask & (1 << 8)));

        photoDouble.SetHelmet(false);
        Assert.False(helmet.gameObject.activeSelf);
        // Hiding the helmet switches its lamps off, and showing it again switches them back on.
        Assert.All(lamps, l => Assert.False(l.enabled));
        photoDouble.SetHelmet(true);
        Assert.True(helmet.gameObject.activeSelf);
        Assert.All(lamps, l => Assert.True(l.enabled));
        Assert.Empty(_errors);
    }

    [Fact]
    public void DropToSurfaceRestsTheLowestBoneOnTheGround()
    {
        var entry = Bring(Valentina);
        entry.Root.position += Vector3.up * 0.6f;

        // Lifted 0.6 m, the body is still within the one-metre search below it, so it drops until
        // its lowest bone touches y = 0.
        Assert.True(_session.DropToSurface(entry, out string message));

        Assert.Equal(0f, LowestBone(entry), 3);
        Assert.Equal(Localization.Format("MunShot/Status/OnSurface", "Valentina Kerman"), message);
    }

    [Fact]
    public void DropToSurfaceWithNothingWithinAMetreBelowLeavesTheDoubleWhereItIs()
    {
        var entry = Bring(Valentina);
        // At 3 m up nothing lies within the one-metre search. The drop fails, the position stays
        // the same, and the message carries that 1 m reach.
        entry.Root.position += Vector3.up * 3f;
        Vector3 before = entry.Root.position;

        Assert.False(_session.DropToSurface(entry, out string message));

        Assert.Equal(before, entry.Root.position);
        Assert.Equal(Localization.Format("MunShot/Status/NothingBelow", 1f, "Valentina Kerman"), message);
    }

    [Fact]
    public void WithNoGroundUnderTheAimPointTheDoubleFloatsBelowIt()
    {
        // Level and 20 m up, the camera's aim finds no ground. For this camera the expected root
        // is (-4, 19.45, -1): 3 m ahead and 0.55 m down.
        _camera.transform.SetPositionAndRotation(new Vector3(-4, 20f, -4), Quaternion.identity);

        var entry = Bring(Valentina);

        Vector3 expected = _camera.transform.position + Vector3.forward * 3f - Vector3.up * 0.55f;
        Assert.True(Vector3.Distance(expected, entry.Root.position) < 0.01f, entry.Root.position.ToString());
        Assert.Contains(_info, l => l.Contains("floating where the camera looks"));
    }

    [Fact]
    public void StandUprightTurnsAboutTheBodysCentreKeepingItsHeading()
    {
        var entry = Bring(Valentina);
        Vector3 heading = entry.Root.forward;
        // Tilt the double 40 degrees about its own right axis before measuring its bounds.
        entry.Root.rotation = Quaternion.AngleAxis(40f, entry.Root.right) * entry.Root.rotation;
        PhotoSession.BoundsOf(entry, out Bounds tilted);

        Assert.True(_session.StandUpright(entry, Vector3.up, out _));

        PhotoSession.BoundsOf(entry, out Bounds upright);
        Assert.True(Vector3.Angle(Vector3.up, entry.Root.up) < 0.01f);
        Assert.True(Vector3.Angle(heading, entry.Root.forward) < 0.01f);
        // The bounds centre moves less than 0.3 m, so the double turns about its body centre
        // rather than about its root at the feet.
        Assert.True(Vector3.Distance(tilted.center, upright.center) < 0.3f);
    }

    [Fact]
    public void BoundsCoverTheDoublesShownRenderersOnly()
    {
        var entry = Bring(Valentina);

        Assert.True(PhotoSession.BoundsOf(entry, out Bounds bounds));
        Assert.True(bounds.Contains(entry.Root.position + Vector3.up * 0.6f));
        // Only a standing kerbal's height fits between 1 and 1.4 m.
        Assert.InRange(bounds.size.y, 1f, 1.4f);

        foreach (var renderer in entry.Root.GetComponentsInChildren<Renderer>()) renderer.enabled = false;
        // With every renderer disabled, BoundsOf has nothing to cover and returns false; a null
        // entry also returns false.
        Assert.False(PhotoSession.BoundsOf(entry, out _));
        Assert.False(PhotoSession.BoundsOf(null, out _));
    }

    [Theory]
    [InlineData(PhotoDoubleFactory.BoothAddress, "has no Kerbal3DModel at 'Kerbal3DModel'")]
    [InlineData(PhotoDoubleFactory.EvaKerbalAddress, "has no Animator controller")]
    public void AMissingPrefabPartMeansNoDoubleAndSaysWhy(string address, string why)
    {
        // RegisterBuilder is a static registration, so it changes the builder for every later
        // test. The finally block below restores both real prefabs.
        AssetProvider.RegisterBuilder(address, () => new GameObject("broken"));
        try
        {
            string said = null;
            _session.Bring(Valentina, _camera, m => said = m);
            Frames(3);

            Assert.Empty(_session.Entries);
            Assert.Equal(Localization.Translate("MunShot/Status/DoublesNotLoaded"), said);
            // The error names the address and says which part of the prefab was missing.
            Assert.Contains(_errors, e => e.Contains($"'{address}' {why}"));
        }
        finally
        {
            AssetProvider.RegisterBuilder(PhotoDoubleFactory.BoothAddress, GamePrefabs.PhotoBooth);
            AssetProvider.RegisterBuilder(PhotoDoubleFactory.EvaKerbalAddress, GamePrefabs.EvaKerbal);
        }
    }
}
