using System;
using System.Collections.Generic;
using KSP.Assets;
using KSP.Game;
using UnityEngine;

namespace MunShot.Posing
{
  /// <summary>
  /// Gives a kerbal's eyelids the female kerbals' lid meshes, and puts the original meshes back when
  /// released.
  ///
  /// The female meshes are found in 'eyes_f_01.prefab', loaded once through the game's asset provider.
  /// A lid whose mesh is already a female one is left as it is.
  /// </summary>
  internal sealed class EyeLashes
  {
    /// <summary>The address of the female eyes prefab.</summary>
    public const string FemaleEyesAddress = "eyes_f_01.prefab";

    /// <summary>The four eyelids: their bone's name (after 'bone_kerbal_') and the suffix of the
    /// female mesh's name.</summary>
    private static readonly (string Bone, string Lid)[] Lids =
        { ("l_eye_lid_u", "_lu"), ("l_eye_lid_d", "_ld"), ("r_eye_lid_u", "_ru"), ("r_eye_lid_d", "_rd") };

    private readonly List<(MeshFilter Filter, Mesh Original)> _swapped = new List<(MeshFilter, Mesh)>();
    private bool _released;

    private static Dictionary<string, Mesh> _femaleLids;     // the female lid meshes, by lid suffix
    private static bool _loading, _failed;
    private static event Action<bool> Loaded;

    private EyeLashes() { }

    /// <summary>Loads the female meshes if that has not been done yet, and swaps them onto the
    /// kerbal's lids once they are loaded, unless released before then.</summary>
    public static EyeLashes Apply(Transform kerbal, Action<string> logInfo, Action<string> logError)
    {
      // The instance is returned at once. The swap may happen later, when the load finishes.
      var lashes = new EyeLashes();
      EnsureLoaded(loaded =>
      {
        // Release before the load finishes prevents the swap. A destroyed kerbal also counts as
        // null here.
        if (lashes._released || kerbal == null) return;
        if (loaded) lashes.Swap(kerbal, logInfo, logError);
        else logError("Eyelashes: the female eyes ('" + FemaleEyesAddress + "') couldn't be loaded; '" + kerbal.name + "' keeps its own lids.");
      }, logError);
      return lashes;
    }

    /// <summary>Ends the swap: puts the original meshes back.</summary>
    public void Release()
    {
      // This is set first, so a load finishing after Release swaps nothing.
      _released = true;
      foreach (var (filter, original) in _swapped)
        if (filter != null) filter.sharedMesh = original;
      _swapped.Clear();
    }

    private void Swap(Transform kerbal, Action<string> logInfo, Action<string> logError)
    {
      var given = new List<string>();
      foreach (var (bone, lid) in Lids)
      {
        var eye = Find(kerbal, "bone_kerbal_" + bone);
        var drawn = eye != null ? DrawnLid(eye) : null;
        if (drawn == null)
        {
          logError("Eyelashes: '" + kerbal.name + "' has no drawn eyelid under 'bone_kerbal_" + bone +
              "'; that lid is left as it is.");
          continue;
        }

        // A lid that already has a female mesh is left as it is and not recorded.
        var current = drawn.sharedMesh;
        // A lid that already has a female mesh isn't recorded, so Release leaves it alone.
        if (current != null && current.name.IndexOf("_f_", StringComparison.Ordinal) >= 0) continue;

        // The original is recorded before the swap, even when it is null, so Release puts back
        // exactly what was there.
        _swapped.Add((drawn, current));
        // Finish only stores a dictionary holding all four suffixes, so this key is always
        // present.
        drawn.sharedMesh = _femaleLids[lid];
        given.Add(bone);
      }

      if (given.Count > 0)
        logInfo("Eyelashes: gave '" + kerbal.name + "' the female lids on " + string.Join(", ", given) + ".");
    }

    /// <summary>The first enabled, active mesh under the bone whose object's name doesn't start with
    /// MunShot.</summary>
    private static MeshFilter DrawnLid(Transform bone)
    {
      foreach (var mesh in bone.GetComponentsInChildren<MeshRenderer>(true))
      {
        // Objects whose name starts with MunShot are never taken as the lid. If the first match
        // has no MeshFilter, the result is null and the lid counts as not drawn.
        if (mesh.enabled && mesh.gameObject.activeInHierarchy && !mesh.gameObject.name.StartsWith("MunShot", StringComparison.Ordinal))
          return mesh.GetComponent<MeshFilter>();
      }

      return null;
    }

    /// <summary>The transform with exactly this name under the given one, or nothing.</summary>
    private static Transform Find(Transform root, string name)
    {
      // The search includes the root and inactive objects, and returns the first match.
      foreach (var t in root.GetComponentsInChildren<Transform>(true))
        if (t.name == name) return t;
      return null;
    }

    /// <summary>Runs the handler once the female lid meshes are known: at once if the load has
    /// finished, otherwise when the one pending load finishes.</summary>
    private static void EnsureLoaded(Action<bool> done, Action<string> logError)
    {
      // A failure is remembered: later calls get false at once and the load is never retried.
      if (_femaleLids != null || _failed) { done(_femaleLids != null); return; }
      // The handler is subscribed before the pending-load check, so callers arriving during a load
      // are also called when it finishes.
      Loaded += done;
      if (_loading) return;
      _loading = true;

      var assets = GameManager.Instance?.Assets;
      if (assets == null) { Finish(null, "the game's asset provider isn't available", logError); return; }

      assets.Load<GameObject>(FemaleEyesAddress, eyes =>
      {
        if (eyes == null) { Finish(null, "'" + FemaleEyesAddress + "' did not load", logError); return; }

        var lids = new Dictionary<string, Mesh>(StringComparer.Ordinal);
        foreach (var mesh in eyes.GetComponentsInChildren<MeshFilter>(true))
        {
          var m = mesh.sharedMesh;
          if (m == null || m.name.IndexOf("eyelid_f", StringComparison.Ordinal) < 0) continue;
          foreach (var (_, lid) in Lids)
            if (m.name.IndexOf("eyelid_f" + lid, StringComparison.Ordinal) >= 0 && !lids.ContainsKey(lid))
              lids[lid] = m;
        }

        // Keys only come from Lids, so a count below 4 means some suffix had no mesh.
        if (lids.Count < Lids.Length)
          Finish(null, string.Format("'{0}' has {1} of the 4 eyelid meshes (names with 'eyelid_f_lu', '_ld', '_ru', '_rd')",
              FemaleEyesAddress, lids.Count), logError);
        else
          Finish(lids, null, logError);
      }, true);
    }

    private static void Finish(Dictionary<string, Mesh> lids, string failure, Action<string> logError)
    {
      _loading = false;
      _femaleLids = lids;
      _failed = lids == null;
      if (failure != null) logError("Eyelashes: " + failure + ".");

      // The handlers are taken and cleared before they run, so each one runs exactly once.
      var waiting = Loaded;
      Loaded = null;
      waiting?.Invoke(lids != null);
    }
  }
}
