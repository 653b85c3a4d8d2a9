using System;
using System.Collections.Generic;
using KSP.Game;
using UnityEngine;

namespace MunShot.Posing
{
    /// <summary>One kerbal the posing screen could copy from or write over: one in the
    /// scene, or one that is only on the roster.</summary>
    public sealed class KerbalCandidate
    {
        /// <summary>The kerbal's model in the scene (when <see cref="InScene"/>), otherwise
        /// null.</summary>
        public Kerbal3DModel Model { get; }

        /// <summary>Whether <see cref="Model"/> is a kerbal in the scene, rather than this
        /// being a roster entry alone.</summary>
        public bool InScene { get; }

        /// <summary>The kerbal's roster entry.</summary>
        public KerbalInfo Info { get; }

        /// <summary>The roster's full name of that kerbal.</summary>
        public string Name { get; }

        private KerbalCandidate(Kerbal3DModel model, bool inScene, KerbalInfo info)
        {
            Model = model;
            InScene = inScene;
            Info = info;
            // The name is read once here, so a later change on the roster isn't reflected.
            Name = info.Attributes.GetFullName();
        }

        /// <summary>A kerbal that is one in the scene.</summary>
        public static KerbalCandidate InTheScene(Kerbal3DModel model)
            => new(model, true, model.ThisKerbalInfo);

        /// <summary>A kerbal that is only on the roster.</summary>
        public static KerbalCandidate Elsewhere(KerbalInfo info) => new(null, false, info);

        public override string ToString() => Name;
    }

    /// <summary>
    /// Which kerbals are there to copy from or write over: every built kerbal in the scene
    /// that is aboard a part, plus every roster kerbal that isn't one of those.
    /// </summary>
    public static class KerbalCandidates
    {
        /// <summary>The kerbals in the scene are sorted by their distance from
        /// <paramref name="from"/>, the roster's by name.</summary>
        public static Listing FindAll(Vector3 from, Action<string> logInfo, Action<string> logWarning)
        {
            var listing = new Listing();
            var inScene = new HashSet<KerbalInfo>();
            // Distances are worked out once per model so the sort doesn't measure them again on
            // every comparison.
            var distances = new Dictionary<KerbalCandidate, float>();
            var withoutInfo = 0;
            var notAboardAnything = 0;
            // Inactive models are never candidates.
            var models = UnityEngine.Object.FindObjectsByType<Kerbal3DModel>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            foreach (var model in models)
            {
                if (!model.CharacterExists || model.ThisKerbalInfo == null)
                {
                    // The model exists, the kerbal isn't built yet.
                    withoutInfo++;
                    continue;
                }
                // Models not aboard any part, e.g. photo doubles, are left out.
                if (model.partOwner == null) { notAboardAnything++; continue; }
                // When several models carry one roster entry, the first found is kept.
                if (!inScene.Add(model.ThisKerbalInfo)) continue; // one kerbal, one candidate
                var candidate = KerbalCandidate.InTheScene(model);
                distances[candidate] = Vector3.Distance(from, model.transform.position);
                listing.InScene.Add(candidate);
            }
            // The sort looks up the stored distances by candidate reference.
            listing.InScene.Sort((a, b) => distances[a].CompareTo(distances[b]));
            var roster = GameManager.Instance?.Game?.SessionManager?.KerbalRosterManager;
            if (roster == null)
            {
                // Without a roster, Elsewhere stays empty and the scene's kerbals are still
                // returned.
                logWarning?.Invoke("Photo mode: the game's kerbal roster isn't available; only kerbals in the scene can be brought in.");
            }
            else
            {
                foreach (var info in roster.GetAllKerbals())
                {
                    // Roster entries already listed from the scene are left out, so no kerbal
                    // appears twice.
                    if (info != null && !inScene.Contains(info))
                    {
                        listing.Elsewhere.Add(KerbalCandidate.Elsewhere(info));
                    }
                }
                var byName = Localization.NameOrder;
                listing.Elsewhere.Sort((a, b) => byName.Compare(a.Name, b.Name));
            }
            logInfo?.Invoke($"Photo mode: {listing.InScene.Count} kerbal(s) in the scene and {listing.Elsewhere.Count} elsewhere can be brought in " +
                $"({models.Length} kerbal models in the scene: {withoutInfo} not built yet, {notAboardAnything} not aboard anything, e.g. photo doubles).");
            return listing;
        }

        /// <summary>The kerbals found: <see cref="InScene"/> nearest to the camera first,
        /// then <see cref="Elsewhere"/>, by name.</summary>
        public sealed class Listing
        {
            public List<KerbalCandidate> InScene { get; } = new();
            public List<KerbalCandidate> Elsewhere { get; } = new();
            /// <summary>
            /// This counts both lists together, scene kerbals and roster kerbals.
            /// </summary>
            public int Count => InScene.Count + Elsewhere.Count;
        }
    }
}
