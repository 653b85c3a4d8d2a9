using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MunShot.Posing;

// What grabbed when the user presses on the handles.
public readonly struct HandleHit
{
    public HandleMode Kind { get; }   // Move or Rotate
    public int Axis { get; }          // 0 = X, 1 = Y, 2 = Z
    public HandleHit(HandleMode kind, int axis) { Kind = kind; Axis = axis; }
}

// The handles the user grabs to move or rotate whatever is selected. Two
// implementations: DrawnHandles (plain geometry) and VabHandles (the game's
// own arrows and rings, copied out of the VAB).
public abstract class ManipulationHandles : IDisposable
{
    public abstract void SetMode(HandleMode mode);
    public abstract void SetVisible(bool visible);

    /// <summary>Puts the handles at a world position with a local orientation,
    /// sized to be easy to grab at the kerbal's distance.</summary>
    public abstract void Follow(Vector3 position, Quaternion rotation, Camera camera);

    /// <summary>What the ray points at, if anything.</summary>
    public abstract bool TryPick(Ray ray, out HandleHit hit);

    /// <summary>The handles' root transform.</summary>
    public abstract Transform Root { get; }
    public abstract void Dispose();

    /// <summary>Screen-constant size: the farther the camera, the larger in
    /// metres the handle must be to keep its on-screen size.</summary>
    protected static float ScreenSizeScale(Vector3 position, Camera camera, float multiplier)
        => camera != null ? (camera.transform.position - position).magnitude * multiplier : 1f;

    /// <summary>The VAB's own handles where they can be copied, the drawn ones
    /// otherwise. <paramref name="done"/> is always called.</summary>
    public static void Create(int layer, Action<string> logInfo, Action<string> logError,
        Action<ManipulationHandles> done)
    {
        // done is called exactly once, after the template is known or has failed.
        VabHandleTemplate.Ensure(logInfo, logError, template => done(template == null
            ? new DrawnHandles(layer)
            : template.Instantiate(layer)));
    }
}

// The VAB's handles, copied once out of the game's prefab: meshes and
// materials are copied rather than shared, so the source asset can be
// released. Scripts and animators are removed. Which arrows and rings are
// which comes from the widget's own fields, with each handle's axis taken
// from its name, falling back to its shape.
sealed class VabHandleTemplate
{
    // The asset address of the VAB prefab holding the widget.
    public const string VabAddress = "OAB.prefab";
    private const float DefaultSizeOnScreen = 0.06f;   // the widget's own default

    static VabHandleTemplate _instance;
    static bool _failed, _loading;

    public string MoveGroupPath { get; }
    public string RotateGroupPath { get; }
    public IReadOnlyList<(string Path, int Axis)> Arrows { get; }   // path from the template's root
    public IReadOnlyList<(string Path, int Axis)> Rings { get; }
    public float SizeOnScreen { get; }
    readonly GameObject _root;

    // Callers waiting for the copy to finish.
    static event Action<VabHandleTemplate> Ready;

    VabHandleTemplate(GameObject root, string moveGroupPath, string rotateGroupPath,
        List<(string, int)> arrows, List<(string, int)> rings, float sizeOnScreen)
    {
        _root = root;
        MoveGroupPath = moveGroupPath;
        RotateGroupPath = rotateGroupPath;
        Arrows = arrows;
        Rings = rings;
        SizeOnScreen = sizeOnScreen;
    }

    public VabHandles Instantiate(int layer)
    {
        var go = UnityEngine.Object.Instantiate(_root);
        go.name = "MunShot handles";
        go.SetLayerRecursive(layer);
        return new VabHandles(go, this);
    }

    /// <summary>Copies the VAB's handles if they aren't there yet; either
    /// way <paramref name="done"/> is called (with null if the handles can't
    /// be had).</summary>
    public static void Ensure(Action<string> logInfo, Action<string> logError, Action<VabHandleTemplate> done)
    {
        // Success and failure are both cached, so a failed copy is never retried and later callers
        // are answered at once.
        if (_instance != null || _failed) { done(_instance); return; }
        // Subscribing before the _loading check means callers arriving mid-load are answered
        // together by Finish.
        Ready += done;
        if (_loading) return;
        _loading = true;

        var fromLoaded = KSP.Game.GameManager.Instance?.Game?.OAB?.Current
            ?.BuilderAssets?.GetManipulationWidgetReference();
        // When the VAB is already loaded, the copy is built synchronously and done runs before
        // Ensure returns.
        if (fromLoaded != null) { Finish(Build(fromLoaded, logInfo, logError, "the loaded VAB"), logError); return; }

        var assets = KSP.Game.GameManager.Instance?.Assets;
        if (assets == null) { logError("Handles: the game's asset provider isn't available, so the VAB's handles can't be copied; using simple drawn handles."); Finish(null, logError); return; }
        assets.LoadRaw<GameObject>(VabAddress).Completed += op =>
        {
            VabHandleTemplate template = null;
            var vab = op.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded
                ? op.Result : null;
            var builder = vab != null ? vab.GetComponentInChildren<KSP.OAB.ObjectAssemblyBuilder>(true) : null;
            var fromPrefab = builder?.BuilderAssets?.GetManipulationWidgetReference();
            if (fromPrefab == null)
                logError("Handles: couldn't get the VAB's handles from '" + VabAddress + "' ("
                    + (vab == null ? "it didn't load: " + op.OperationException?.Message
                        : builder == null ? "no ObjectAssemblyBuilder in it"
                        : "no manipulation widget in its assets") + "); using simple drawn handles.");
            else
                template = Build(fromPrefab, logInfo, logError, "'" + VabAddress + "', released after copying");
            // Released only after Build has made its own copies. Verify runs after this on
            // purpose, to check that the copies outlived the release.
            if (op.IsValid()) UnityEngine.AddressableAssets.Addressables.Release(op);
            // Verify destroys the template's root when it fails.
            if (template != null && !template.Verify(logError)) template = null;
            Finish(template, logError);
        };
    }

    static void Finish(VabHandleTemplate template, Action<string> logError)
    {
        _loading = false;
        _instance = template;
        _failed = template == null;
        // Ready is cleared before invoking, so no caller is answered twice. A handler that calls
        // Ensure again returns early because _instance or _failed is already set.
        var waiting = Ready;
        Ready = null;
        waiting?.Invoke(template);
    }

    static VabHandleTemplate Build(KSP.OAB.ManipulationWidget prefab, Action<string> logInfo, Action<string> logError, string source)
    {
        // Built under an inactive parent, so the copy's scripts never wake.
        var staging = new GameObject("MunShot handles (building)");
        // Inactive before instantiating, so the copy's Awake and OnEnable never run.
        staging.SetActive(false);
        var root = UnityEngine.Object.Instantiate(prefab.gameObject, staging.transform);
        root.name = "MunShot handles template";
        try
        {
            var widget = root.GetComponent<KSP.OAB.ManipulationWidget>();
            // All four fields are required. Missing any of them means drawn handles.
            if (!TryRead(widget, "translationGroup", out GameObject moveGroup, logError)
                || !TryRead(widget, "rotationGroup", out GameObject rotateGroup, logError)
                || !TryRead(widget, "translationAxis", out GameObject[] moveAxis, logError)
                || !TryRead(widget, "rotationAxis", out GameObject[] rotateAxis, logError))
            { UnityEngine.Object.Destroy(root); return null; }
            // Optional. A null logger keeps a missing multiplier silent and falls back to the
            // default.
            float sizeOnScreen = TryRead(widget, "_sizeOnScreenMultiplier", out float multiplier, null)
                ? multiplier : DefaultSizeOnScreen;

            // No scripts or animations: only the geometry and colliders stay.
            foreach (var mb in root.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(mb);
            foreach (var animator in root.GetComponentsInChildren<Animator>(true)) UnityEngine.Object.DestroyImmediate(animator);

            // The prefab's meshes, materials and collider meshes belong to the
            // source asset; the template gets its own copies.
            int copied = CopyAssets(root);

            var report = new System.Text.StringBuilder(
                $"Handles: copied the VAB's handles from {source} ({copied} meshes and materials): ");
            var arrows = Describe(root.transform, moveAxis, rings: false, report);
            var rings = Describe(root.transform, rotateAxis, rings: true, report);
            if (arrows.Count == 0 || rings.Count == 0)
            { logError((report.Append("— missing arrows or rings; using simple drawn handles.")).ToString()); UnityEngine.Object.Destroy(root); return null; }

            // Detached before the finally block destroys staging, so the template isn't destroyed
            // along with it. It is deactivated because it no longer inherits the inactive parent.
            root.transform.SetParent(null, false);
            root.SetActive(false);
            // The template outlives scene changes and is reused for every later handle set.
            UnityEngine.Object.DontDestroyOnLoad(root);
            logInfo(report.ToString());
            // Paths rather than references, so they resolve inside each instantiated copy.
            return new VabHandleTemplate(root, TransformPath.From(root.transform, moveGroup.transform),
                TransformPath.From(root.transform, rotateGroup.transform), arrows, rings, sizeOnScreen);
        }
        finally { UnityEngine.Object.Destroy(staging); }
    }

    // Gives the template its own meshes and materials, so the VAB's asset
    // can be released without anything here losing a reference.
    // Returns how many copies were made.
    static int CopyAssets(GameObject root)
    {
        var meshCopies = new Dictionary<Mesh, Mesh>();
        var materialCopies = new Dictionary<Material, Material>();
        Mesh CopyMesh(Mesh mesh)
        {
            if (mesh == null) return null;
            // Keyed by source, so a mesh shared by several renderers, or by a renderer and a
            // collider, is copied once.
            if (!meshCopies.TryGetValue(mesh, out var copy))
                meshCopies[mesh] = copy = UnityEngine.Object.Instantiate(mesh);
            // Instantiate adds "(Clone)" to the name; the source name is kept instead.
            copy.name = mesh.name;
            return copy;
        }
        Material[] CopyMaterials(Material[] materials)
        {
            var copies = new Material[materials.Length];
            for (int i = 0; i < materials.Length; i++)
            {
                var m = materials[i];
                // Null material slots stay null in the copy.
                if (m == null) continue;
                if (!materialCopies.TryGetValue(m, out var copy))
                    materialCopies[m] = copy = new Material(m) { name = m.name };
                copies[i] = copy;
            }
            return copies;
        }
        foreach (var r in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            r.sharedMesh = CopyMesh(r.sharedMesh);
            r.sharedMaterials = CopyMaterials(r.sharedMaterials);
        }
        foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
            mf.sharedMesh = CopyMesh(mf.sharedMesh);
        foreach (var mr in root.GetComponentsInChildren<MeshRenderer>(true))
            mr.sharedMaterials = CopyMaterials(mr.sharedMaterials);
        foreach (var c in root.GetComponentsInChildren<MeshCollider>(true))
            c.sharedMesh = CopyMesh(c.sharedMesh);
        // Counts distinct copies, not renderers.
        return meshCopies.Count + materialCopies.Count;
    }

    // Checks that the copies survived the source asset's release; if not,
    // logs what broke and destroys the template.
    bool Verify(Action<string> logError)
    {
        var broken = new List<string>();
        foreach (var r in _root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            // Zero vertices or an unsupported shader means the copy still depended on the released
            // asset.
            if (r.sharedMesh == null || r.sharedMesh.vertexCount == 0) broken.Add("mesh on '" + r.name + "' is empty");
            foreach (var m in r.sharedMaterials)
                if (m == null || m.shader == null || !m.shader.isSupported)
                    broken.Add("material '" + (m != null ? m.name : "<none>") + "' on '" + r.name + "' lost its shader ('" + (m != null && m.shader != null ? m.shader.name : "<none>") + "')");
        }
        foreach (var c in _root.GetComponentsInChildren<MeshCollider>(true))
            if (c.sharedMesh == null || c.sharedMesh.vertexCount == 0) broken.Add("click collider '" + c.name + "' has no mesh");
        if (broken.Count == 0) return true;
        logError("Handles: the copied VAB handles broke when the VAB was released: "
            + string.Join("; ", broken) + ". Using simple drawn handles.");
        UnityEngine.Object.Destroy(_root);
        return false;
    }

    // For each widget-ordered handle with a collider, the local axis (0-2) it
    // controls: from the last letter of its name, otherwise from its shape —
    // an arrow's longest local direction is its axis, a ring is thinnest
    // along its own axis.
    static List<(string Path, int Axis)> Describe(Transform root, GameObject[] handles, bool rings, System.Text.StringBuilder report)
    {
        var result = new List<(string, int)>();
        report.Append(rings ? "rings " : "arrows ");
        foreach (var handle in handles)
        {
            // Handles without a collider can't be picked and are skipped, so result positions may
            // not match the widget's array indices.
            if (handle == null || handle.GetComponentInChildren<Collider>(true) == null) continue;
            int axis = AxisFromName(handle.name);
            string how = "name";
            if (axis < 0)
            {
                var size = LocalSize(root, handle);
                // A ring is thinnest along its normal; an arrow is longest along its axis.
                axis = rings ? Smallest(size) : Largest(size);
                how = $"shape {size}";
            }
            result.Add((TransformPath.From(root, handle.transform), axis));
            // Indexes "xyz" to print the axis letter, e.g. 1 → y.
            report.Append($"{handle.name}→{"xyz"[axis]} ({how}) ");
        }
        return result;
    }

    // The axis a handle's name ends in ("arrows_x"), or -1.
    static int AxisFromName(string name)
    {
        if (string.IsNullOrEmpty(name)) return -1;
        // Any name whose last letter is x, y or z counts, in either case. "arrows_X" gives 0.
        switch (char.ToLowerInvariant(name[name.Length - 1]))
        {
            case 'z': return 2;
            case 'y': return 1;
            case 'x': return 0;
            default: return -1;
        }
    }

    // The size of the handle's renderers in the given space's local frame.
    static Vector3 LocalSize(Transform space, GameObject handle)
    {
        bool any = false;
        Bounds bounds = default;
        foreach (var renderer in handle.GetComponentsInChildren<Renderer>(true))
        {
            var b = renderer.localBounds;
            // Bits 0, 1 and 2 of corner pick -/+ extents on x, y and z. For example, corner 5 is
            // (+, -, +).
            for (int corner = 0; corner < 8; corner++)
            {
                var local = b.center + Vector3.Scale(b.extents,
                    new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                var p = space.InverseTransformPoint(renderer.transform.TransformPoint(local));
                if (!any) bounds = new Bounds(p, Vector3.zero); else bounds.Encapsulate(p);
                any = true;
            }
        }
        // With no renderers, all sizes are equal, so both Largest and Smallest pick X.
        return any ? bounds.size : Vector3.one;
    }

    /// <summary>
    /// Ties go to the lower axis: X before Y before Z.
    /// </summary>
    static int Largest(Vector3 v) => v.x >= v.y && v.x >= v.z ? 0 : v.y >= v.z ? 1 : 2;
    static int Smallest(Vector3 v) => v.x <= v.y && v.x <= v.z ? 0 : v.y <= v.z ? 1 : 2;

    static bool TryRead<T>(KSP.OAB.ManipulationWidget widget, string field, out T value, Action<string> logError)
    {
        value = default;
        // Non-public fields are included because the widget's fields are read by name through
        // reflection.
        var info = typeof(KSP.OAB.ManipulationWidget).GetField(field,
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        // The field's type must be T or derive from it, or the cast below would throw.
        if (info == null || !typeof(T).IsAssignableFrom(info.FieldType))
        {
            logError?.Invoke("Handles: the VAB's ManipulationWidget has no field '" + field
                + "' of type " + typeof(T).Name + " (a game update may have renamed it); using simple drawn handles.");
            return false;
        }
        value = (T)info.GetValue(widget);
        // A null field is treated like a missing one. A float value can never be null.
        if (value == null)
        {
            logError?.Invoke("Handles: the VAB's ManipulationWidget field '" + field + "' is empty; using simple drawn handles.");
            return false;
        }
        return true;
    }
}
