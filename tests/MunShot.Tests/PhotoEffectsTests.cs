/*
 * Covers the game's particle effects placed into a photo, first by driving PhotoEffects directly
 * and then end to end through the effects menu. Each test gets a fresh FlightScene and a camera at
 * a fixed pose, and both log callbacks write into the same list. Add requests effects, whose
 * answers arrive through a callback only after the asset loads on a later frame. Frames calls Tick
 * and then Engine.RunFrame, so changes to an effect show up a frame later. An answer of null means
 * the request was refused or cancelled.
 */
using System.Collections.Generic;
using System.Linq;
using MunShot.Effects;
using MunShot.Posing;
using Stubs;
using UnityEngine;
using Xunit;

namespace MunShot.Tests;

/// <summary>The game's particle effects brought into the shot: PhotoEffects as PhotoMode uses it, and the whole way
/// from the effects menu through the plugin.</summary>
public sealed class PhotoEffectsTests
{
    readonly List<string> _log = new();
    readonly PhotoEffects _effects;
    readonly Camera _camera;

    public PhotoEffectsTests()
    {
        FlightScene.Build();
        _effects = new PhotoEffects(_log.Add, _log.Add);
        _camera = new GameObject("Test camera").AddComponent<Camera>();
        // The camera is pitched 30 degrees and yawed 20 degrees, so a level effect must differ
        // from the camera's own orientation, which gives the standing-up check something to prove.
        _camera.transform.SetPositionAndRotation(new Vector3(-4, 3, -6), Quaternion.Euler(30, 20, 0));
    }

    /// <summary>Asks for an effect; the answer comes once the game's asset has loaded, on a later frame.</summary>
    List<PhotoEffect> Add(params PhotoEffectKind[] kinds)
    {
        var answers = new List<PhotoEffect>();
        foreach (PhotoEffectKind kind in kinds)
            _effects.Add(kind, _camera, FlightScene.PhysicsSpace.transform, answers.Add);
        return answers;
    }

    void Frames(int n)
    {
        for (int i = 0; i < n; i++)
        {
            // Tick runs before each engine frame, so values set between frames are applied on the
            // next call.
            _effects.Tick();
            Engine.RunFrame();
        }
    }

    /// <summary>
    /// Inactive objects are included, so an effect that was only hidden still counts as present in
    /// the scene.
    /// </summary>
    static bool InScene(string name) =>
        Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None).Any(t => t.name == name);

    [Fact]
    public void AnEffectLoadsInFrontOfTheCameraStandingUpSelectedAndHeldAtItsMoment()
    {
        List<PhotoEffect> answers = Add(PhotoEffectKind.Fire);
        // Nothing has loaded yet, because the answer waits for the game's asset.
        Assert.Empty(answers);

        Frames(2);

        PhotoEffect fire = Assert.Single(answers);
        Assert.Same(fire, _effects.Selected);
        // The first Fire gets number 1, can run up to moment 5, and starts frozen at moment 2.
        Assert.Equal((1, 5f, 2f), (fire.Number, fire.MaxMoment, fire.Moment));
        Assert.Same(FlightScene.PhysicsSpace.transform, fire.Root.parent);
        // The effect is placed 5 m straight ahead of the camera, within 1 mm.
        Assert.True((_camera.transform.position + _camera.transform.forward * 5f - fire.Root.position).magnitude < 0.001f);
        // The ground here is level, the planet's up is the scene's.
        Assert.True(Vector3.Angle(Vector3.up, fire.Root.up) < 0.1f);
        // The effect faces along the camera's forward direction flattened onto the ground, so it
        // is turned toward the camera but stands upright.
        Assert.True(Vector3.Angle(Vector3.ProjectOnPlane(_camera.transform.forward, Vector3.up), fire.Root.forward) < 0.1f);
        ParticleSystem[] systems = fire.Root.GetComponentsInChildren<ParticleSystem>(true);
        Assert.Equal(2, systems.Length);
        // Both particle systems are stopped at time 2, which freezes the shot at that moment.
        Assert.All(systems, s => Assert.Equal((2f, false), (s.time, s.isPlaying)));
    }

    [Theory]
    [InlineData(1.2f, 2f, 1.2f, 2f)]
    [InlineData(99f, 0.01f, 5f, 0.1f)]
    [InlineData(-1f, 9f, 0f, 5f)]
    public void MomentAndSizeAreShownOnTheNextTickWithinTheirBounds(float moment, float size, float shownMoment, float shownSize)
    {
        List<PhotoEffect> answers = Add(PhotoEffectKind.Fire);
        Frames(2);
        PhotoEffect fire = answers[0];

        fire.Moment = moment;
        fire.Size = size;
        Frames(1);

        Assert.Equal((shownMoment, shownSize), (fire.Moment, fire.Size));
        Assert.All(fire.Root.GetComponentsInChildren<ParticleSystem>(true), s => Assert.Equal(shownMoment, s.time, 4));
        // Only the first particle system's local scale is read, and it must be uniform at the
        // clamped size.
        Assert.Equal(Vector3.one * shownSize, fire.Root.GetComponentInChildren<ParticleSystem>().transform.localScale);
    }

    [Fact]
    public void EffectsAreNumberedPerKindAndARemovedNumberIsGivenAgain()
    {
        List<PhotoEffect> answers = Add(PhotoEffectKind.Fire, PhotoEffectKind.Fire, PhotoEffectKind.Sparks);
        Frames(2);
        // Numbers count per kind, so two Fires get 1 and 2 while the first Sparks starts again at
        // 1.
        Assert.Equal(new[] { 1, 2, 1 }, answers.Select(e => e.Number));

        _effects.Remove(answers[0]);
        Frames(1);
        Assert.False(InScene("MunShot effect Fire 1"));
        // Removing the selected effect moves the selection to the last remaining one, Sparks 1.
        Assert.Same(answers[2], _effects.Selected);
        List<PhotoEffect> again = Add(PhotoEffectKind.Fire);
        Frames(2);

        // The freed Fire number 1 is given out again rather than 3.
        Assert.Equal(1, again[0].Number);
        Assert.Contains("Photo mode: Fire effect 1 removed.", _log);
    }

    [Fact]
    public void AtMostEightCountingThoseStillLoading()
    {
        List<PhotoEffect> answers = Add(Enumerable.Repeat(PhotoEffectKind.Sparks, 9).ToArray());

        // The limit of eight includes requests still loading, so the ninth is refused with null at
        // once, before any frame has run.
        PhotoEffect refused = Assert.Single(answers);
        Assert.Null(refused);
        Frames(2);
        Assert.Equal(8, _effects.All.Count);
        Assert.False(_effects.CanAdd);
        Assert.Equal(Enumerable.Range(1, 8), _effects.All.Select(e => e.Number));
    }

    [Fact]
    public void ALoadEndingAfterClearAddsNothingAndLeavesRoomForEight()
    {
        List<PhotoEffect> answers = Add(Enumerable.Repeat(PhotoEffectKind.Steam, 8).ToArray());
        // Clear runs while all eight requests are still loading, so each one must resolve to null
        // and free its slot.
        _effects.Clear();

        Frames(2);

        Assert.Equal(8, answers.Count);
        Assert.All(answers, Assert.Null);
        Assert.Empty(_effects.All);
        Assert.False(InScene("MunShot effect Steam 1"));
        answers = Add(Enumerable.Repeat(PhotoEffectKind.Steam, 8).ToArray());
        Frames(2);
        Assert.Equal(8, answers.Count(e => e != null));
    }

    [Fact]
    public void HiddenMarkersStayOffTheEffectsAndCannotBePicked()
    {
        List<PhotoEffect> answers = Add(PhotoEffectKind.Impact);
        Frames(2);
        PhotoEffect impact = answers[0];
        var ray = new Ray(_camera.transform.position, _camera.transform.forward);
        // The ray runs along the camera's forward direction and so hits the effect's marker 5 m
        // ahead while markers are shown.
        Assert.True(impact.TryPick(ray, out _));

        _effects.ShowMarkers(false);

        Assert.False(impact.TryPick(ray, out _));
        // Hidden markers have their renderers inactive, which is also why picking fails.
        Assert.DoesNotContain(impact.Root.GetComponentsInChildren<MeshRenderer>(), r => r.gameObject.activeInHierarchy);
    }

    [Fact]
    public void FromTheEffectsMenuAnEffectIsAddedDraggedWithThePointerAndRemovedWithDelete()
    {
        using Flight flight = Flight.Start();
        // The script opens photo mode, switches to the effects tab, adds Fire from the menu and
        // waits for it to load, and the new effect arrives already held by the manipulator.
        flight.Run("key LeftAlt+P", "frames 2", "click tab-fx", "click add-effect", "menu Fire", "frames 2");
        PhotoEffect fire = Assert.Single(flight.PhotoMode.Effects.All);
        Assert.Equal(new IPlaceable[] { fire }, flight.PhotoMode.Manipulator.Moving);
        Camera camera = KSP.Game.GameManager.Instance.Game.GraphicsManager.GetCurrentUnityCamera();
        Vector3 from = fire.Root.position, screen = camera.WorldToScreenPoint(from);
        // The effect is deselected first, so the drag below has to pick the effect up under the
        // pointer itself.
        flight.PhotoMode.Manipulator.Select(null);

        flight.Run($"mouse {screen.x} {screen.y}", "down left", $"mouse {screen.x + 100} {screen.y}", "up left");

        Vector3 moved = camera.WorldToScreenPoint(fire.Root.position);
        // The effect must follow the pointer 100 px across at the same screen height and the same
        // depth.
        Assert.Equal((screen.x + 100, screen.y, screen.z), (moved.x, moved.y, moved.z), new Near());
        flight.Run("key Delete", "frames 1");
        Assert.Empty(flight.PhotoMode.Effects.All);
        Assert.False(InScene("MunShot effect Fire 1"));
        Assert.Contains(flight.Log, l => l.Contains("Fire effect 1 removed"));
    }

    sealed class Near : IEqualityComparer<(float, float, float)>
    {
        /// <summary>
        /// Screen x and y may differ by half a pixel and depth by 0.01, and the hash is constant so
        /// that only Equals decides.
        /// </summary>
        public bool Equals((float, float, float) a, (float, float, float) b) =>
            Mathf.Abs(a.Item1 - b.Item1) < 0.5f && Mathf.Abs(a.Item2 - b.Item2) < 0.5f && Mathf.Abs(a.Item3 - b.Item3) < 0.01f;
        public int GetHashCode((float, float, float) v) => 0;
    }
}
