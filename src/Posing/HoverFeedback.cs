using System.Collections.Generic;
using KSP.Game;
using UnityEngine;

namespace MunShot.Posing
{
    /// <summary>
    /// Outlines what is selected and what the pointer is over with the game's outline
    /// manager, and plays the game's part-hover sound when the pointer moves onto
    /// something new.
    /// </summary>
    public sealed class HoverFeedback
    {
        /// <summary>The outline manager's colour index the outlines are drawn in.</summary>
        private const int OutlineColorIndex = 0;

        private readonly HashSet<IPlaceable> _lit = new();
        private readonly HashSet<IPlaceable> _wanted = new();
        private IPlaceable _hovered;

        /// <summary>Light <paramref name="selected"/>'s and <paramref name="hovered"/>'s
        /// outlines and clear the rest. With <paramref name="outlined"/> unset nothing is
        /// outlined, though the hover sound still plays.</summary>
        public void Show(IReadOnlyCollection<IPlaceable> selected, IPlaceable hovered, Camera camera,
            bool outlined = true)
        {
            // The hover sound plays only when the hovered object changes, compared by reference.
            // Moving off onto nothing is silent.
            if (!ReferenceEquals(hovered, _hovered))
            {
                if (hovered?.Root != null)
                {
                    // With no camera, the sound is placed at the viewport origin.
                    var at = camera != null ? camera.WorldToViewportPoint(hovered.Root.position) : Vector3.zero;
                    KSP.Audio.KSPAudioEventManager.onVABPartHighlighted(null, at);
                }
            }
            _hovered = hovered;
            _wanted.Clear();
            if (outlined)
            {
                if (selected != null)
                {
                    foreach (var target in selected)
                    {
                        if (target?.Root != null) _wanted.Add(target);
                    }
                }
                if (hovered?.Root != null) _wanted.Add(hovered);
            }
            // If the set of wanted outlines is unchanged and the outlines are still in place,
            // nothing is redone.
            if (_wanted.SetEquals(_lit) && StillOutlined()) return;
            // While the mouse looks around, outlines are left as they are.
            if (_wanted.Count > 0 && CameraMouseLook.GetMouseLook(false)) return;
            var manager = GameManager.Instance?.Game?.UI?.OutlineManager;
            // The outlines are cleared and added again as a whole rather than one at a time.
            if (_lit.Count > 0) manager?.ClearOutlines();
            _lit.Clear();
            foreach (var target in _wanted)
            {
                manager?.AddOutlineToObject(target.Root.gameObject, OutlineColorIndex);
                _lit.Add(target);
            }
        }

        /// <summary>
        /// Clearing also forgets the hovered object without a sound. Unless the mouse is looking
        /// around, it removes every outline.
        /// </summary>
        public void Clear() => Show(null, null, null);

        private bool StillOutlined()
        {
            foreach (var target in _lit)
            {
                // A lit target with no Outline component left under its root has lost its outline,
                // so everything is redrawn.
                if (target.Root != null && target.Root.GetComponentInChildren<KSP.Outline>(true) == null)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
