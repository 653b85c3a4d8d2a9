// Stand-in for Unity's particles (UnityEngine.ParticleSystem with its main module, ParticleSystemRenderer and their enums): settings, play state and simulated time are kept; no particles are drawn.
using System;

namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    [Flags] public enum ParticleSystemBakeMeshOptions { Default = 0, BakeRotationAndScale = 1, BakePosition = 2 }

    public partial class ParticleSystem : Component
    {
        // Plain fields, so Object.Instantiate's copy gets its own settings.
        float _duration = 5f;
        bool _loop = true;
        ParticleSystemSimulationSpace _space;

        public MainModule main => new MainModule(this);
        public float time { get; set; }
        public bool isPlaying { get; private set; }

        /// <summary>Moves the systems' time on by <paramref name="t"/> seconds (from zero when restarting) and leaves them paused.</summary>
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true)
        {
            foreach (var s in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
            {
                float at = (restart ? 0f : s.time) + t;
                s.time = s._loop && s._duration > 0f ? at % s._duration : Math.Min(at, s._duration);
                s.isPlaying = false;
            }
        }

        public partial struct MainModule
        {
            readonly ParticleSystem _s;
            internal MainModule(ParticleSystem system) => _s = system;

            public float duration { get => _s._duration; set => _s._duration = value; }
            public bool loop { get => _s._loop; set => _s._loop = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _s._space; set => _s._space = value; }
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;

        /// <summary>The particles as a mesh: nothing is simulated here, so the mesh comes back empty.</summary>
        public void BakeMesh(Mesh mesh, Camera camera, ParticleSystemBakeMeshOptions options) => mesh.Clear();
    }
}
