// Stand-in for Unity's player loop: runs frames (input, Update, the animators, LateUpdate, the UI/render steps, deferred Destroy).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Stubs
{
    public static class Engine
    {
        /// <summary>
        /// Every frame advances time by exactly this amount, unlike Unity, where deltaTime is the
        /// measured length of the previous frame.
        /// </summary>
        public const float FrameSeconds = 1f / 60f;

        public static int FrameCount { get; private set; }
        /// <summary>The game's UI update (UIManager), after LateUpdate.</summary>
        public static event Action GameUiStep;
        /// <summary>Cameras and render hooks.</summary>
        public static event Action RenderStep;
        /// <summary>UI panels: bindings and scheduled callbacks.</summary>
        public static event Action UiStep;

        internal static readonly List<GameObject> Objects = new();
        internal static readonly List<Object> PendingDestroy = new();
        static readonly List<MonoBehaviour> Behaviours = new();
        static long s_seq;

        internal static void Register(MonoBehaviour mb) { mb._seq = ++s_seq; Behaviours.Add(mb); }

        /// <summary>One frame: input edges, time, Start/Update, the animators, LateUpdate, the three steps, then pending Destroy()s.</summary>
        public static void RunFrame()
        {
            InputState.BeginFrame();
            FrameCount++;
            Time.unscaledDeltaTime = FrameSeconds;
            Time.deltaTime = FrameSeconds * Time.timeScale;
            Time.unscaledTime += FrameSeconds;
            Time.time += Time.deltaTime;

            Behaviours.RemoveAll(b => b._destroyed);
            var order = Behaviours.OrderBy(OrderOf).ThenBy(b => b._seq).ToArray();
            foreach (var b in order)
                if (!b._started && b.isActiveAndEnabled) { b._started = true; Call(b, "Start"); }
            // No FixedUpdate step runs here, unlike Unity's player loop.
            foreach (var b in order) if (b._started && b.isActiveAndEnabled) Call(b, "Update");
            Animator.AnimationStep();
            foreach (var b in order) if (b._started && b.isActiveAndEnabled) Call(b, "LateUpdate");

            Raise(GameUiStep);
            Raise(RenderStep);
            Raise(UiStep);
            // Pending destroys run after the render steps here, whereas Unity carries them out
            // after the Update loop and before rendering.
            FlushDestroys();
        }

        /// <summary>Runs the pending Destroy() calls now (the end of a frame).</summary>
        public static void FlushDestroys()
        {
            while (PendingDestroy.Count > 0)
            {
                var o = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                Object.DestroyImmediate(o);
            }
        }

        /// <summary>Destroys every object and clears frames, time, listeners and the steps.</summary>
        public static void Reset()
        {
            foreach (var go in Objects.Where(g => g.transform.parent == null).ToArray()) Object.DestroyImmediate(go);
            Objects.Clear();
            Behaviours.Clear();
            PendingDestroy.Clear();
            GameUiStep = RenderStep = UiStep = null;
            FrameCount = 0;
            Time.deltaTime = Time.unscaledDeltaTime = Time.time = Time.unscaledTime = 0f;
            Time.timeScale = 1f;
            Physics.queriesHitTriggers = true;
            InputState.Reset();
            UnityEngine.InputSystem.InputAction.ForgetAll();
            Application.ClearListeners();
        }

        static void Raise(Action step)
        {
            if (step == null) return;
            foreach (Action a in step.GetInvocationList())
                try { a(); }
                catch (Exception e) { Debug.LogException(e); }
        }

        static readonly Dictionary<Type, int> s_order = new();
        static int OrderOf(MonoBehaviour b)
        {
            var type = b.GetType();
            if (s_order.TryGetValue(type, out var o)) return o;
            // Unity orders scripts only by DefaultExecutionOrder and its script order settings;
            // here any type with a base class named KerbalMod runs before all others.
            for (var t = type; t != null; t = t.BaseType) if (t.Name == "KerbalMod") return s_order[type] = int.MinValue;
            return s_order[type] = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
        }

        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new();

        /// <summary>Calls a Unity message (any access level, no parameters) if the object's type declares it; exceptions are logged.</summary>
        internal static void Call(object target, string message)
        {
            var type = target.GetType();
            if (!s_messages.TryGetValue((type, message), out var m))
            {
                for (var t = type; t != null && m == null && t != typeof(Object); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[(type, message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }
}
