/*
 * Loads the helmet lights' prefab and glow texture through the game's asset provider and hands
 * both to each caller of Get, holding the Addressables handles until Release. Calls made while a
 * load runs are queued and answered together once both loads have completed; calls after that are
 * answered at once from the finished handles. Release bumps a generation counter so loads still in
 * flight release their own handles on completion instead of answering anyone, and queued callers
 * are dropped without being called.
 */
using System;
using System.Collections.Generic;
using KSP.Assets;
using KSP.Game;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace MunShot.Posing
{
    /// <summary>
    /// Redux's helmet lights, loaded through KSP 2's own asset provider: the lights'
    /// prefab and their glow texture. The handles are held until <see cref="Release"/>,
    /// so the loaded assets stay valid while they're in use.
    /// </summary>
    public sealed class HelmetLightAssets
    {
        /// <summary>The helmet lights' prefab.</summary>
        private const string RigAddress = "ReduxAssets/Kerbal/helmet_lights.prefab";

        /// <summary>The helmet lights' glow texture.</summary>
        private const string GlowAddress = "ReduxAssets/Kerbal/kerbal_spacesuit_01_e.png";

        private readonly Action<string> _logWarning;
        private AsyncOperationHandle<GameObject> _rig;
        private AsyncOperationHandle<Texture2D> _glow;
        /// <summary>
        /// Set from the start of a load until both loads complete or Release runs; while set, Get
        /// only queues its caller.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Bumped by Release; each load captures it, so completions from before a Release are
        /// recognised as stale.
        /// </summary>
        private int _generation;
        private readonly List<Action<GameObject, Texture2D>> _waiting = new();

        public HelmetLightAssets(Action<string> logWarning)
        {
            _logWarning = logWarning ?? throw new ArgumentNullException(nameof(logWarning));
        }

        /// <summary>Hand the prefab and its glow to <paramref name="done"/>: the prefab,
        /// and/or the texture, becomes null when it couldn't be had.</summary>
        public void Get(Action<GameObject, Texture2D> done)
        {
            if (_rig.IsValid() && _glow.IsValid() && _rig.IsDone && _glow.IsDone)
            {
                done(Result(_rig), Result(_glow));
                return;
            }
            _waiting.Add(done);
            if (_loading) return;
            var provider = GameManager.Instance?.Assets;
            if (provider == null)
            {
                _logWarning("Photo mode: the game's asset provider isn't available, so " +
                    "helmet lights can't be loaded.");
                // Every queued caller, this one included, gets two nulls; _loading stays unset and
                // the handles invalid, so a later Get tries again.
                Finish(null, null);
                return;
            }
            _loading = true;
            var generation = _generation;
            _rig = provider.LoadRaw<GameObject>(RigAddress);
            _glow = provider.LoadRaw<Texture2D>(GlowAddress);
            // Counts the completions still to come: the first brings it to 1 and returns, the
            // second to 0 and finishes.
            var left = 2;
            void One()
            {
                if (generation != _generation || --left > 0) return;
                _loading = false;
                var rig = Result(_rig);
                var glow = Result(_glow);
                if (rig == null) _logWarning($"Photo mode: Redux's helmet lights '{RigAddress}' didn't load: {_rig.OperationException?.Message ?? "no prefab"}.");
                if (glow == null) _logWarning($"Photo mode: Redux's helmet glow '{GlowAddress}' didn't load: {_glow.OperationException?.Message ?? "no texture"}.");
                Finish(rig, glow);
            }
            _rig.Completed += op =>
            {
                // A stale load has no one waiting for it, so its handle is released here; Release
                // skipped it because it wasn't done then.
                if (generation != _generation) { ReleaseIfValid(op); return; }
                One();
            };
            _glow.Completed += op =>
            {
                if (generation != _generation) { ReleaseIfValid(op); return; }
                One();
            };
        }

        public void Release()
        {
            _generation++;
            _waiting.Clear();
            // Handles still loading are left to their Completed handlers, which see the changed
            // generation.
            if (_rig.IsValid() && _rig.IsDone) Addressables.Release(_rig);
            if (_glow.IsValid() && _glow.IsDone) Addressables.Release(_glow);
            _loading = false;
            _rig = default;
            _glow = default;
        }

        private void Finish(GameObject rig, Texture2D glow)
        {
            // Copied first so that a callback calling Get or Release doesn't change the list being
            // walked.
            var waiting = new List<Action<GameObject, Texture2D>>(_waiting);
            _waiting.Clear();
            foreach (var callback in waiting) callback(rig, glow);
        }

        private static T Result<T>(AsyncOperationHandle<T> handle) where T : class
            => handle.IsValid() && handle.Status == AsyncOperationStatus.Succeeded ? handle.Result : null;

        private static void ReleaseIfValid(AsyncOperationHandle handle)
        {
            if (handle.IsValid()) Addressables.Release(handle);
        }
    }
}
