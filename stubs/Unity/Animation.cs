// Stand-in for Unity's animation (UnityEngine.Animator, RuntimeAnimatorController, AnimationClip, Avatar, UnityEngine.Playables, UnityEngine.Animations, UnityEngine.Experimental.Animations): clips carry no curves; graphs, playables and parameters hold their settings.
// An enabled animator with a controller writes the bones under it back to the rig's rest pose in each frame's animation step (before LateUpdate), as a clip holding the rest pose would.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public partial class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; } = AnimatorControllerParameterType.Float;
        public float defaultFloat { get; set; }
    }

    public partial class Avatar : Object { }

    /// <summary>A controller as built by the game's prefabs: its clips and parameters.</summary>
    public partial class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
    }

    public partial class AnimationClip : Object
    {
        public float length { get; set; }
        public float frameRate { get; set; } = 60f;
        public bool isLooping { get; set; }
        internal float SampledTime;

        /// <summary>A clip here has no curves: sampling only records the time.</summary>
        public void SampleAnimation(GameObject go, float time) => SampledTime = time;
    }

    public partial class Animator : Behaviour
    {
        RuntimeAnimatorController _controller;
        Dictionary<string, float> _floats = new Dictionary<string, float>();
        int _floatsOwner;

        public Avatar avatar { get; set; }
        public float speed { get; set; } = 1f;

        // The rig's rest pose: the bones under the animator (not its own transform) and their local pose when it was
        // first given a controller. Instantiate's copy keeps it, the bones remapped to the copy's.
        Transform[] _restBones;
        Vector3[] _restPositions;
        Quaternion[] _restRotations;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _controller;
            set
            {
                _controller = value;
                if (value != null && _restBones == null)
                {
                    _restBones = GetComponentsInChildren<Transform>(true).Where(t => t != transform).ToArray();
                    _restPositions = _restBones.Select(t => t.localPosition).ToArray();
                    _restRotations = _restBones.Select(t => t.localRotation).ToArray();
                }
                _floats = new Dictionary<string, float>();
                _floatsOwner = GetInstanceID();
                if (value != null)
                    foreach (var p in value.parameters)
                        if (p.type == AnimatorControllerParameterType.Float) _floats[p.name] = p.defaultFloat;
            }
        }

        public AnimatorControllerParameter[] parameters =>
            _controller != null ? (AnimatorControllerParameter[])_controller.parameters.Clone() : new AnimatorControllerParameter[0];

        /// <summary>Sets a float parameter of the controller; unknown names are ignored (Unity only warns).</summary>
        public void SetFloat(string name, float value)
        {
            if (_floatsOwner != GetInstanceID()) { _floats = new Dictionary<string, float>(_floats); _floatsOwner = GetInstanceID(); }
            if (_floats.ContainsKey(name)) _floats[name] = value;
        }
        public float GetFloat(string name) => _floats.TryGetValue(name, out float v) ? v : 0f;

        /// <summary>Writes the bones back to the rest pose, then advances and evaluates the playable graphs that play into this animator.</summary>
        public void Update(float deltaTime)
        {
            WriteRest();
            foreach (var graph in GraphData.Live.ToArray())
                if (graph.Outputs.Exists(o => o.Target == this)) graph.Evaluate(deltaTime * speed);
        }

        void WriteRest()
        {
            if (_controller == null || _restBones == null) return;
            for (int i = 0; i < _restBones.Length; i++)
                if (_restBones[i] != null) { _restBones[i].localPosition = _restPositions[i]; _restBones[i].localRotation = _restRotations[i]; }
        }

        /// <summary>The frame's animation step, between Update and LateUpdate: each enabled animator writes its bones.</summary>
        internal static void AnimationStep()
        {
            foreach (var animator in FindObjectsByType<Animator>(FindObjectsSortMode.None))
                if (animator.isActiveAndEnabled) animator.WriteRest();
        }
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }
    public enum PlayState { Paused, Playing }

    internal sealed class GraphData
    {
        public static readonly List<GraphData> Live = new List<GraphData>();
        public string Name;
        public bool Playing, Destroyed;
        public DirectorUpdateMode Mode = DirectorUpdateMode.GameTime;
        public readonly List<PlayableData> Playables = new List<PlayableData>();
        public readonly List<OutputData> Outputs = new List<OutputData>();

        public void Evaluate(float deltaTime)
        {
            foreach (var p in Playables)
                if (!p.Destroyed && p.State == PlayState.Playing) p.Time += deltaTime * p.Speed;
            foreach (var o in Outputs)
                if (o.Target != null && o.Source != null && !o.Source.Destroyed && o.Source.Clip != null)
                    o.Source.Clip.SampleAnimation(o.Target.gameObject, (float)o.Source.Time);
        }
    }

    internal sealed class PlayableData
    {
        public GraphData Graph;
        public double Time, Speed = 1d;
        public PlayState State = PlayState.Playing;
        public bool Destroyed, FootIK = true;
        public AnimationClip Clip;
        public bool Valid => !Destroyed && !Graph.Destroyed;
    }

    internal sealed class OutputData
    {
        public GraphData Graph;
        public string Name;
        public Animator Target;
        public PlayableData Source;
        public ushort SortingOrder;
    }

    public partial struct PlayableHandle { internal PlayableData Data; }
    public partial struct PlayableOutputHandle { internal OutputData Data; }
    public interface IPlayable { PlayableHandle GetHandle(); }
    public interface IPlayableOutput { PlayableOutputHandle GetHandle(); }

    public partial struct PlayableOutput : IPlayableOutput
    {
        internal OutputData Data;
        public PlayableOutputHandle GetHandle() => new PlayableOutputHandle { Data = Data };
    }

    public partial struct PlayableGraph
    {
        internal GraphData Data;

        public static PlayableGraph Create(string name)
        {
            var data = new GraphData { Name = name };
            GraphData.Live.Add(data);
            return new PlayableGraph { Data = data };
        }

        public bool IsValid() => Data != null && !Data.Destroyed;
        /// <summary>
        /// Play only sets the Playing flag, and GraphData.Evaluate never checks it, whereas Unity
        /// then advances a playing graph on its own each frame.
        /// </summary>
        public void Play() { if (IsValid()) Data.Playing = true; }
        /// <summary>
        /// The mode is only stored and GraphData.Evaluate never reads it, whereas in Unity it picks
        /// the clock that drives a playing graph.
        /// </summary>
        public void SetTimeUpdateMode(DirectorUpdateMode value) { if (IsValid()) Data.Mode = value; }
        public void Evaluate(float deltaTime = 0f) { if (IsValid()) Data.Evaluate(deltaTime); }
        public PlayableOutput GetOutput(int index) =>
            IsValid() && index >= 0 && index < Data.Outputs.Count ? new PlayableOutput { Data = Data.Outputs[index] } : default;
        public void Destroy()
        {
            if (!IsValid()) return;
            Data.Destroyed = true;
            foreach (var p in Data.Playables) p.Destroyed = true;
            GraphData.Live.Remove(Data);
        }
    }

    public static partial class PlayableExtensions
    {
        static PlayableData Of<U>(U playable) where U : struct, IPlayable
        {
            var data = playable.GetHandle().Data;
            return data != null && data.Valid ? data : null;
        }
        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => Of(playable) != null;
        public static void Destroy<U>(this U playable) where U : struct, IPlayable { var d = Of(playable); if (d != null) d.Destroyed = true; }
        public static void Pause<U>(this U playable) where U : struct, IPlayable { var d = Of(playable); if (d != null) d.State = PlayState.Paused; }
        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable { var d = Of(playable); if (d != null) d.Speed = value; }
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable { var d = Of(playable); if (d != null) d.Time = value; }
        public static double GetTime<U>(this U playable) where U : struct, IPlayable => Of(playable)?.Time ?? 0d;
    }

    public static partial class PlayableOutputExtensions
    {
        public static void SetSourcePlayable<U, V>(this U output, V value) where U : struct, IPlayableOutput where V : struct, IPlayable
        {
            var o = output.GetHandle().Data;
            if (o != null && !o.Graph.Destroyed) o.Source = value.GetHandle().Data;
        }
    }
}

namespace UnityEngine.Animations
{
    public partial struct AnimationClipPlayable : IPlayable
    {
        internal PlayableData Data;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            if (!graph.IsValid()) return default;
            var data = new PlayableData { Graph = graph.Data, Clip = clip };
            graph.Data.Playables.Add(data);
            return new AnimationClipPlayable { Data = data };
        }

        public PlayableHandle GetHandle() => new PlayableHandle { Data = Data };
        /// <summary>
        /// Foot IK is only stored and nothing here reads FootIK, whereas Unity applies foot IK when
        /// it evaluates a humanoid clip.
        /// </summary>
        public void SetApplyFootIK(bool value) { if (Data != null) Data.FootIK = value; }
    }

    public partial struct AnimationPlayableOutput : IPlayableOutput
    {
        internal OutputData Data;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            if (!graph.IsValid()) return default;
            var data = new OutputData { Graph = graph.Data, Name = name, Target = target };
            graph.Data.Outputs.Add(data);
            return new AnimationPlayableOutput { Data = data };
        }

        public PlayableOutputHandle GetHandle() => new PlayableOutputHandle { Data = Data };
    }
}

namespace UnityEngine.Experimental.Animations
{
    public static partial class AnimationPlayableOutputExtensions
    {
        /// <summary>
        /// The order is only stored, since GraphData.Evaluate samples outputs in the order they
        /// were created, whereas Unity uses the sorting order to decide which outputs are processed
        /// first.
        /// </summary>
        public static void SetSortingOrder(this AnimationPlayableOutput output, ushort order) { if (output.Data != null) output.Data.SortingOrder = order; }
    }
}
