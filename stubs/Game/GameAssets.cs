// Stand-in for the game's asset loading (KSP.Assets.AssetProvider, UnityEngine.AddressableAssets, ResourceManagement async handles): assets by address, built in code, delivered on the next frame.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;
using Object = UnityEngine.Object;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    /// <summary>One load: done on the frame after it was asked for.</summary>
    internal sealed partial class LoadOperation
    {
        public string Address;
        public Object Result;
        public AsyncOperationStatus Status;
        public Exception Exception;
        public bool IsDone, Released;
        public event Action Done;
        public void Complete(Object result, Exception failure)
        {
            Result = result;
            Exception = failure;
            Status = failure == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
            IsDone = true;
            var done = Done;
            Done = null;
            done?.Invoke();
        }
    }

    public partial struct AsyncOperationHandle
    {
        internal LoadOperation Op;
        public bool IsValid() => Op != null && !Op.Released;
        public bool IsDone => IsValid() && Op.IsDone;
        public AsyncOperationStatus Status => IsValid() ? Op.Status : AsyncOperationStatus.None;
        public Exception OperationException => IsValid() ? Op.Exception : null;
    }

    public partial struct AsyncOperationHandle<TObject>
    {
        internal LoadOperation Op;
        public bool IsValid() => Op != null && !Op.Released;
        public bool IsDone => IsValid() && Op.IsDone;
        public AsyncOperationStatus Status => IsValid() ? Op.Status : AsyncOperationStatus.None;
        public TObject Result => IsValid() && Op.Result is TObject t ? t : default;
        public Exception OperationException => IsValid() ? Op.Exception : null;

        /// <summary>Called when the load is done; at once if it already is.</summary>
        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add
            {
                if (Op == null || value == null) return;
                var self = this;
                if (Op.IsDone) value(self);
                else Op.Done += () => value(self);
            }
            remove { }
        }

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> handle) => new() { Op = handle.Op };
    }
}

namespace UnityEngine.AddressableAssets
{
    public static partial class Addressables
    {
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) => KSP.Assets.AssetProvider.Release(handle.Op);
        public static void Release(AsyncOperationHandle handle) => KSP.Assets.AssetProvider.Release(handle.Op);
    }
}

namespace KSP.Assets
{
    /// <summary>
    /// The game's addressable assets. Each address has a builder that makes the asset in code (prefabs under a hidden
    /// holder, so they are not in the scene); loads finish on the next frame. Releasing the last raw handle of an
    /// asset unloads it (its object, meshes and materials are destroyed).
    /// </summary>
    public partial class AssetProvider
    {
        static readonly Dictionary<string, Func<Object>> s_builders = new(StringComparer.Ordinal);
        static readonly Dictionary<string, (Object Asset, int RawHandles, bool Kept)> s_loaded = new(StringComparer.Ordinal);
        static GameObject s_holder;
        readonly List<(LoadOperation Op, int Frame, Type Type)> _pending = new();

        static AssetProvider() => Stubs.GamePrefabs.RegisterAll();

        /// <summary>Adds (or replaces) the builder of a prefab address.</summary>
        public static void RegisterBuilder(string address, Func<GameObject> build) => s_builders[address] = build;
        internal static void RegisterAsset(string address, Func<Object> build) => s_builders[address] = build;

        /// <summary>The hidden (inactive) parent of built prefabs: they can be found and copied but don't run.</summary>
        public static Transform PrefabHolder
        {
            get
            {
                if (s_holder == null)
                {
                    s_holder = new GameObject("Game assets (not in the scene)");
                    s_holder.SetActive(false);
                    Object.DontDestroyOnLoad(s_holder);
                }
                return s_holder.transform;
            }
        }

        /// <summary>Loads the asset and calls back with it (null if the address is unknown or of another type).</summary>
        public void Load<T>(string key, Action<T> resultCallback, bool logMissingKey = true) where T : Object
        {
            var op = Start<T>(key, kept: true);
            op.Done += () =>
            {
                if (op.Exception != null && logMissingKey) Debug.LogWarning("AssetProvider: " + op.Exception.Message);
                resultCallback?.Invoke(op.Result as T);
            };
        }

        /// <summary>Loads the asset and hands back the handle; release it with Addressables.Release.</summary>
        public AsyncOperationHandle<T> LoadRaw<T>(string key) where T : Object => new() { Op = Start<T>(key, kept: false) };

        LoadOperation Start<T>(string key, bool kept)
        {
            var op = new LoadOperation { Address = key };
            _pending.Add((op, Stubs.Engine.FrameCount, typeof(T)));
            op.Done += () => { if (op.Exception == null && !op.Released) Count(key, kept ? 0 : 1, kept); };
            return op;
        }

        /// <summary>Finishes the loads asked for on an earlier frame.</summary>
        internal void Tick()
        {
            foreach (var p in _pending.ToArray())
            {
                if (p.Frame >= Stubs.Engine.FrameCount) continue;
                _pending.Remove(p);
                Exception failure = null;
                Object asset = null;
                try { asset = Get(p.Op.Address); }
                catch (Exception e) { failure = e; }
                if (failure == null && asset == null) failure = new KeyNotFoundException($"no asset at '{p.Op.Address}'");
                else if (failure == null && !p.Type.IsInstanceOfType(asset)) failure = new InvalidCastException($"'{p.Op.Address}' is a {asset.GetType().Name}, not a {p.Type.Name}");
                p.Op.Complete(failure == null ? asset : null, failure);
            }
        }

        static Object Get(string address)
        {
            if (s_loaded.TryGetValue(address, out var entry) && entry.Asset != null) return entry.Asset;
            if (!s_builders.TryGetValue(address ?? "", out var build)) return null;
            var asset = build();
            if (asset is GameObject go) go.transform.SetParent(PrefabHolder, false);
            s_loaded[address] = (asset, 0, false);
            return asset;
        }

        static void Count(string address, int rawHandles, bool kept)
        {
            if (s_loaded.TryGetValue(address, out var e)) s_loaded[address] = (e.Asset, e.RawHandles + rawHandles, e.Kept || kept);
        }

        internal static void Release(LoadOperation op)
        {
            if (op == null || op.Released) return;
            op.Released = true;
            if (op.Status != AsyncOperationStatus.Succeeded || !s_loaded.TryGetValue(op.Address, out var e)) return;
            s_loaded[op.Address] = (e.Asset, e.RawHandles - 1, e.Kept);
            if (e.RawHandles - 1 > 0 || e.Kept) return;
            s_loaded.Remove(op.Address);
            Unload(e.Asset);
        }

        static void Unload(Object asset)
        {
            if (asset is GameObject go)
            {
                foreach (var f in go.GetComponentsInChildren<MeshFilter>(true)) Object.DestroyImmediate(f.sharedMesh);
                foreach (var c in go.GetComponentsInChildren<MeshCollider>(true)) Object.DestroyImmediate(c.sharedMesh);
                foreach (var r in go.GetComponentsInChildren<SkinnedMeshRenderer>(true)) Object.DestroyImmediate(r.sharedMesh);
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                    foreach (var m in r.sharedMaterials) Object.DestroyImmediate(m);
            }
            Object.DestroyImmediate(asset);
        }
    }
}

namespace KSP.OAB
{
    public partial interface IObjectAssemblyPart { }

    /// <summary>The VAB's move/rotate gizmo: its groups and handles are private fields, as in the game.</summary>
    public partial class ManipulationWidget : MonoBehaviour
    {
        [SerializeField] private GameObject translationGroup;
        [SerializeField] private GameObject rotationGroup;
        [SerializeField] private GameObject[] translationAxis;
        [SerializeField] private GameObject[] rotationAxis;
        [SerializeField] protected float _sizeOnScreenMultiplier = 0.06f;

        internal void Wire(GameObject move, GameObject rotate, GameObject[] arrows, GameObject[] rings, float sizeOnScreen)
        {
            translationGroup = move; rotationGroup = rotate; translationAxis = arrows; rotationAxis = rings; _sizeOnScreenMultiplier = sizeOnScreen;
        }
    }

    public partial class ObjectAssemblyAssets
    {
        readonly ManipulationWidget _widget;
        internal ObjectAssemblyAssets(ManipulationWidget widget) => _widget = widget;
        public ManipulationWidget GetManipulationWidgetReference() => _widget != null ? _widget : null;
    }

    public partial class ObjectAssemblyBuilder : MonoBehaviour
    {
        public ObjectAssemblyAssets BuilderAssets;
    }
}

namespace KSP.Animation
{
    public static partial class AnimationManager
    {
        /// <summary>Animations follow time warp up to 4× (physics warp) and play at normal speed on rails; paused: 0.</summary>
        public static float GetAnimSpeedForTimeWarpRate(float rate) => rate <= 0f ? 0f : rate <= 4f ? rate : 1f;
    }

    /// <summary>The EVA kerbal's animation manager.</summary>
    public partial class AnimationManager_EVA : MonoBehaviour
    {
        public Animator Animator;
    }
}
