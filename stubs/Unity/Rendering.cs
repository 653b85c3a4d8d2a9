// Stand-in for Unity's render pipeline core (UnityEngine.Rendering: volumes, CoreUtils, ContextContainer; UnityEngine.Experimental.Rendering.GraphicsFormat): stores what it is given.
using System;
using System.Collections.Generic;

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0, R8_UNorm = 5, R8G8_UNorm = 13, R8G8B8A8_UNorm = 8, R16G16B16A16_SFloat = 48, R32_SFloat = 49,
        D16_UNorm = 90, D24_UNorm_S8_UInt = 92, D32_SFloat = 93,
    }
}

namespace UnityEngine.Rendering
{
    public enum DepthBits { None = 0, Depth8 = 8, Depth16 = 16, Depth24 = 24, Depth32 = 32 }
    public enum MSAASamples { None = 1, MSAA2x = 2, MSAA4x = 4, MSAA8x = 8 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    /// <summary>A volume: its profile's overrides apply to cameras that read its layer (global here: everywhere).</summary>
    public partial class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }
    }

    public partial class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>Adds a component of type T; Unity refuses a second one of the same type.</summary>
        public T Add<T>() where T : VolumeComponent
        {
            if (TryGet<T>(out _)) throw new InvalidOperationException("Component already exists in the volume");
            var component = CreateInstance<T>();
            components.Add(component);
            return component;
        }
        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components)
                if (c is T t && c != null) { component = t; return true; }
            component = null;
            return false;
        }
    }

    public partial class VolumeComponent : ScriptableObject { }

    public abstract partial class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public partial class VolumeParameter<T> : VolumeParameter
    {
        T _value;
        public VolumeParameter() { }
        public VolumeParameter(T value, bool overrideState = false) { _value = value; this.overrideState = overrideState; }
        public virtual T value { get => _value; set => _value = value; }
    }

    public partial class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { }
    }
    public partial class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }
    /// <summary>A float kept within [min, max], as Unity's.</summary>
    public partial class ClampedFloatParameter : VolumeParameter<float>
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => base.value; set => base.value = Mathf.Clamp(value, min, max); }
    }
    public partial class Vector2Parameter : VolumeParameter<Vector2>
    {
        public Vector2Parameter(Vector2 value, bool overrideState = false) : base(value, overrideState) { }
    }
    public partial class Vector4Parameter : VolumeParameter<Vector4>
    {
        public Vector4Parameter(Vector4 value, bool overrideState = false) : base(value, overrideState) { }
    }
    public partial class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
    }

    public static partial class CoreUtils
    {
        /// <summary>
        /// A null shader gives null with nothing logged here, where Unity's CoreUtils also logs an
        /// error.
        /// </summary>
        public static Material CreateEngineMaterial(Shader shader) =>
            shader == null ? null : new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        /// <summary>Destroys the object; null is allowed.</summary>
        public static void Destroy(Object obj)
        {
            // Always goes through Object.Destroy, whereas Unity's CoreUtils.Destroy uses
            // DestroyImmediate in the editor when not playing.
            if (obj != null) Object.Destroy(obj);
        }
    }

    /// <summary>Per-frame data shared by every pass of one camera's frame.</summary>
    public abstract partial class ContextItem
    {
        public abstract void Reset();
    }

    public partial class ContextContainer
    {
        readonly Dictionary<Type, ContextItem> _items = new Dictionary<Type, ContextItem>();

        public T Get<T>() where T : ContextItem, new() =>
            _items.TryGetValue(typeof(T), out var item) ? (T)item
                : throw new InvalidOperationException($"Type {typeof(T).FullName} has not been created yet.");
        public T Create<T>() where T : ContextItem, new()
        {
            if (_items.ContainsKey(typeof(T))) throw new InvalidOperationException($"Type {typeof(T).FullName} has already been created.");
            var item = new T();
            _items[typeof(T)] = item;
            return item;
        }
        public T GetOrCreate<T>() where T : ContextItem, new() => Contains<T>() ? Get<T>() : Create<T>();
        public bool Contains<T>() where T : ContextItem, new() => _items.ContainsKey(typeof(T));

        /// <summary>End of the frame: every item is reset and dropped.</summary>
        internal void Dispose()
        {
            foreach (var item in _items.Values) item.Reset();
            _items.Clear();
        }
    }
}
