using System.Collections.Generic;
using UnityEngine;

namespace MunShot.Posing;

// Hides the posed kerbal: renderers via forceRenderingOff and lights via
// enabled=false. Reversible: the previous state is recorded and put back.
public sealed class KerbalHider
{
    readonly Dictionary<Renderer, bool> _renderers = new();
    readonly Dictionary<Light, bool> _lights = new();

    public GameObject Target { get; }

    public KerbalHider(GameObject target) { Target = target; }

    public void Hide()
    {
        if (Target == null) return;
        foreach (var r in Target.GetComponentsInChildren<Renderer>(true))
        {
            // Only the first state seen is recorded, so calling Hide twice doesn't save the hidden
            // state as the one to restore.
            if (!_renderers.ContainsKey(r)) _renderers[r] = r.forceRenderingOff;
            r.forceRenderingOff = true;
        }
        foreach (var l in Target.GetComponentsInChildren<Light>(true))
        {
            if (!_lights.ContainsKey(l)) _lights[l] = l.enabled;
            l.enabled = false;
        }
    }

    // Restores recorded state. Safe on a dying target: destroyed renderers
    // and lights are skipped.
    public void Restore()
    {
        foreach (var kv in _renderers)
            if (kv.Key != null) kv.Key.forceRenderingOff = kv.Value;
        foreach (var kv in _lights)
            if (kv.Key != null) kv.Key.enabled = kv.Value;
        // Clearing lets a later Hide record fresh state instead of reusing this round's.
        _renderers.Clear();
        _lights.Clear();
    }
}
