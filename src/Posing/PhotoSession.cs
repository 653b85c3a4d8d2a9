using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MunShot.Posing
{
    /// <summary>
    /// The bookkeeping half of photo mode: the kerbals currently brought in (each in-scene original paired with
    /// its photo double), which one the controls are pointed at, and their removal.
    ///
    /// Tick drives the async double builds and each entry's pose preview; Close puts everything back; Remove
    /// handles one entry being taken out (its double destroyed, its original restored).
    /// </summary>
    public sealed class PhotoSession
    {
        /// How far in front of the camera a brought-in double stands, on the terrain the camera is looking at,
        /// when that terrain is this close. On open ground the body is far off and this caps the distance.
        private const float DistanceInFront = 3f;

        /// Set back from the surface struck, along the camera's view: far enough that a kerbal's widest bones
        /// (elbows, shoulders, hands) aren't already poking into the ground when the pose is applied.
        private const float StandOffSurface = 0.5f;

        /// How far down a dropped kerbal's feet are still looked for. 1 m because that's the promise
        /// "NothingBelow" makes.
        private const float DropReach = 1f;

        /// How far above the stand-in point the downward ray for the ground below it starts.
        private const float SettleFromAbove = 0.25f;

        /// How far below the camera's aim point a double is stood when no ground is found under it.
        private const float HalfHeight = 0.55f;

        private readonly PhotoDoubleFactory _factory;
        private readonly Func<PosePlayer> _newPlayer;
        private readonly Action<string> _logInfo;
        private readonly Action<string> _logError;
        private UnityEngine.Transform _ignoredInSurfaceSearch;

        /// <summary>
        /// Bumped whenever the session closes, so a double still being built from an earlier session (dismissed
        /// while its async build was running) isn't revived once the build finishes.
        /// </summary>
        private int _generation;

        public IReadOnlyList<Entry> Entries
        {
            get { return _entries; }
        }

        /// <summary>The kerbal the poser is currently editing, or <c>null</c> when none is selected.</summary>
        public Entry Selected { get; private set; }

        /// <summary>
        /// Raised whenever an entry's state settles — its double finished building, or was taken out — so the
        /// window can refresh its status before the next visible change.
        /// </summary>
        public event Action<Entry> EntryChanged;

        private readonly List<Entry> _entries = new List<Entry>();

        /// <param name="factory">Builds each entry's photo double.</param>
        /// <param name="newPlayer">Creates the poser driving an entry's pose preview.</param>
        /// <param name="logInfo">Diagnostic log, for surfacing double-build/bring-in milestones.</param>
        /// <param name="logError">Error log, for surfacing double-build failures.</param>
        public PhotoSession(PhotoDoubleFactory factory, Func<PosePlayer> newPlayer, Action<string> logInfo, Action<string> logError)
        {
            if (factory == null) throw new ArgumentNullException("factory");
            if (newPlayer == null) throw new ArgumentNullException("newPlayer");
            if (logInfo == null) throw new ArgumentNullException("logInfo");
            if (logError == null) throw new ArgumentNullException("logError");

            _factory = factory;
            _newPlayer = newPlayer;
            _logInfo = logInfo;
            _logError = logError;
        }

        public bool Contains(KSP.Game.KerbalInfo kerbal)
        {
            return Find(kerbal) != null;
        }

        /// <summary>
        /// Brings a kerbal into the scene to be posed: ensures the doubles bundle is loaded, then builds a
        /// shot double for them, standing where the camera is looking.
        /// </summary>
        /// <param name="camera">The game camera; its position and facing place the new double.</param>
        /// <param name="result">Called with a status message once the operation resolves either way.</param>
        public void Bring(KerbalCandidate candidate, Camera camera, Action<string> result)
        {
            if (candidate == null) throw new ArgumentNullException("candidate");

            // The duplicate check comes before the camera check, so a kerbal already brought in is
            // selected even when no camera is given.
            Entry existing = Find(candidate.Info);
            if (existing != null)
            {
                // Already standing in the scene: point the controls at them rather than building a
                // second double of the same kerbal.
                Select(existing);
                if (result != null) result(Localization.Format("MunShot/Status/AlreadyInSelected", candidate.Name));
                return;
            }

            if (camera == null)
            {
                if (result != null) result(Localization.Translate("MunShot/Status/NoCamera"));
                return;
            }

            // The generation is captured before the load starts and compared inside the callback,
            // which may run frames later. A Close in between bumps _generation, and the stale
            // callback then returns without building anything.
            int generation = _generation;
            _factory.EnsureLoaded(loaded =>
            {
                if (generation != _generation)
                {
                    // Photo mode was dismissed while the bundle was loading or resolving. Building now would
                    // stand a kerbal in a scene nobody is editing any more.
                    _logInfo("Photo mode: closed before " + candidate + "'s double could be built; not bringing them in.");
                    return;
                }

                if (!loaded)
                {
                    if (result != null) result(Localization.Translate("MunShot/Status/DoublesNotLoaded"));
                    return;
                }

                // The kerbal may have left the scene since the roster was taken; build from what we have.
                bool inScene = candidate.InScene && candidate.Model != null;
                // InScene with no model means the kerbal was in the scene when the roster was
                // taken but isn't any more. They are built as if from the roster, with no original
                // to hide, and PhysicsSpaceFor falls back to the active vessel's physics space.
                if (candidate.InScene && !inScene)
                {
                    _logInfo("Photo mode: " + candidate + " has left the scene since photo mode opened; building their double from the roster.");
                }

                Transform physicsSpace = PhysicsSpaceFor(candidate);
                if (physicsSpace == null)
                {
                    // With no vessel to stand it by there is no frame to stand the double in, and nothing
                    // sensible to draw: say so, once, in the log.
                    _logError("Photo mode: can't bring in " + candidate + ": there's no active vessel in the scene to stand them by.");

                    if (result != null) result(Localization.Format("MunShot/Status/NoActiveVessel", candidate.Name));
                    return;
                }

                Transform cameraTransform = camera.transform;
                // Up is taken at the default stand point 3 m ahead, with the camera's up given
                // alongside. The same vector orients the new double and is kept on the entry for
                // later drops.
                Vector3 up = Planet.UpAt(cameraTransform.position + cameraTransform.forward * DistanceInFront, cameraTransform.up);
                Vector3 position;
                Quaternion rotation;
                string placement;
                Place(candidate, camera, up, physicsSpace, out position, out rotation, out placement);

                PhotoDouble photoDouble = _factory.Create(candidate, position, rotation, physicsSpace);

                // The double being posed carries the source's face, and the source may be standing in the
                // scene being photographed: hide the original so the two don't overlap in the shot and the
                // kerbal being posed is the one being looked at. Only when there is a real original to hide.
                KerbalHider hider = inScene ? new KerbalHider(candidate.Model.gameObject) : null;

                // The entry is added and selected as soon as the build is started, before the
                // double is ready. IsReady keeps picking, dropping and standing upright away from
                // it until Tick sees the build finish.
                Entry entry = new Entry(photoDouble, hider, _newPlayer(), up);
                _entries.Add(entry);
                Select(entry);

                _logInfo("Photo mode: building a double of " + candidate + ", " + placement + ".");

                if (result != null) result(Localization.Format("MunShot/Status/Bringing", candidate.Name));
            });
        }

        /// <summary>
        /// Null is allowed and clears the selection. An entry from outside this session throws
        /// rather than being selected.
        /// </summary>
        public void Select(Entry entry)
        {
            if (entry != null && !_entries.Contains(entry))
            {
                throw new ArgumentException("That kerbal isn't in this session.", "entry");
            }

            Selected = entry;
        }

        /// <summary>
        /// The double whose body the ray passes through nearest to its start, or <c>null</c> when the ray
        /// misses them all: <paramref name="point"/> is the entry point on that body. The pick behind
        /// clicking a kerbal in the scene to select them.
        /// </summary>
        public Entry PickDouble(Ray ray, out Vector3 point)
        {
            point = default(Vector3);
            Entry nearest = null;
            float nearestDistance = float.MaxValue;

            foreach (Entry entry in _entries)
            {
                // Doubles still building, or failed, have no skeleton to hit and are passed over.
                if (!entry.IsReady || entry.Root == null) continue;

                if (entry.HitShape == null)
                {
                    entry.HitShape = new KerbalHitShape(entry.Root);
                }

                // An empty shape is cached like any other. This error is therefore logged again on
                // every pick for as long as the double stays in the session.
                if (entry.HitShape.IsEmpty)
                {
                    _logError("Photo mode: " + entry.Double.Source.Name + "'s double has no kerbal skeleton to click on.");
                    continue;
                }

                float distance;
                // Strict less-than: when two bodies are hit at the same distance, the one earlier
                // in the list wins.
                if (entry.HitShape.Raycast(ray, out distance) && distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = entry;
                }
            }

            if (nearest != null)
            {
                point = ray.GetPoint(nearestDistance);
            }

            return nearest;
        }

        /// <summary>
        /// Settles a double with its feet on the ground and the rest of the body on the ground with it,
        /// searching along the outward normal stored on the entry when it was brought in.
        /// </summary>
        public bool DropToSurface(Entry entry, out string message)
        {
            if (entry == null || !entry.IsReady || entry.Root == null)
            {
                message = Localization.Translate("MunShot/Status/SnapNobody");
                return false;
            }

            // Walked once and cached on the entry; later drops reuse the same bones.
            if (entry.Bones == null)
            {
                entry.Bones = SurfaceSnap.FindBones(entry.Root);
            }

            string result;
            // The bodies Bring stood the kerbals on, plus whatever owns the frame the side being photographed
            // is in: without them the downward ray comes down on a neighbour instead of the ground.
            bool dropped = SurfaceSnap.TryDrop(entry.Root, entry.Bones, entry.Up, DropReach, IgnoredInSurfaceSearch(), out result);

            // Logged so the line says whether the ground was found and how.
            _logInfo("Photo mode: snapping " + entry.Double.Source.Name + " to the surface: " + result + ".");

            if (!dropped)
            {
                message = Localization.Format("MunShot/Status/NothingBelow", DropReach, entry.Double.Source.Name);
                return false;
            }

            message = Localization.Format("MunShot/Status/OnSurface", entry.Double.Source.Name);
            return true;
        }

        /// <summary>
        /// The double's world-space bounds over all its enabled renderers, particle systems left out.
        /// <c>false</c> while the double is building and there is nothing to measure yet.
        /// </summary>
        public static bool BoundsOf(Entry entry, out Bounds bounds)
        {
            // A default Bounds is a zero-size box at the world origin. The first renderer's bounds
            // replace it rather than being encapsulated into it; otherwise a double standing at
            // (500, 0, 0) would report bounds stretching back to the origin.
            bounds = new Bounds();
            bool any = false;

            if (entry?.Root == null)
            {
                return false;
            }

            // The renderer list is one static buffer shared by every call, so its contents only
            // mean something until the next call. GetComponentsInChildren without includeInactive
            // leaves out renderers on inactive objects.
            entry.Root.GetComponentsInChildren(_renderers);
            foreach (Renderer renderer in _renderers)
            {
                if (!renderer.enabled || renderer is ParticleSystemRenderer)
                {
                    continue;
                }

                if (!any)
                {
                    bounds = renderer.bounds;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }

                any = true;
            }

            return any;
        }

        /// <summary>
        /// Straightens one double upright along <paramref name="up"/>, keeping its facing on the horizon. The
        /// turn is taken about the centre of the double's bounds, so the body swings in place and everything
        /// parented to it comes round with it.
        /// </summary>
        public bool StandUpright(Entry entry, Vector3 up, out string message)
        {
            if (entry == null || !entry.IsReady || entry.Root == null)
            {
                message = Localization.Translate("MunShot/Status/UprightNobody");
                return false;
            }

            Transform root = entry.Root;

            // The direction the double is facing, flattened onto this spot's horizon. When the forward axis
            // points straight along up, fall back through up then right, so the result is always definite.
            Vector3 facing = Vector3.ProjectOnPlane(root.forward, up);
            if (facing.sqrMagnitude < 1e-4f)
            {
                facing = Vector3.ProjectOnPlane(root.up, up);
            }
            // For a rotation's three axes and any non-zero up, the squared lengths of the three
            // projections add up to 2. So at least one is 2/3 or more, far above the 1e-4
            // threshold (a length of 0.01), and this last fallback always leaves a usable
            // direction.
            if (facing.sqrMagnitude < 1e-4f)
            {
                facing = Vector3.ProjectOnPlane(root.right, up);
            }

            // World space for the whole operation: rotations are applied as world quaternions rather than
            // parent-relative Euler angles.
            Quaternion target = Quaternion.LookRotation(facing.normalized, up);

            Vector3 pivot;
            Bounds bounds;
            // With no enabled renderer to measure, the turn is taken about the root's own position
            // instead.
            pivot = BoundsOf(entry, out bounds) ? bounds.center : root.position;

            // The world rotation carrying the current orientation onto the target. Applying it to
            // the root's offset from the pivot swings the root round the bounds centre: a root 0.5
            // m from the centre stays 0.5 m from it in a new direction, while the centre itself
            // does not move.
            Quaternion turn = target * Quaternion.Inverse(root.rotation);
            root.SetPositionAndRotation(pivot + turn * (root.position - pivot), target);

            message = Localization.Format("MunShot/Status/Upright", entry.Double.Source.Name);
            return true;
        }

        /// <summary>
        /// The transform downward ground searches never hit into; <c>null</c> — the default — ignores nothing.
        /// Plain data set by the caller before each <c>Tick</c>.
        /// </summary>
        public void SetIgnoredInSurfaceSearch(UnityEngine.Transform ignored)
        {
            _ignoredInSurfaceSearch = ignored;
        }

        public void Tick()
        {
            // Walked backwards because Remove, called for a failed build, takes the current entry
            // out of the list; entries at lower indices keep their positions.
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                Entry entry = _entries[i];

                if (entry.Double.Tick())
                {
                    // Ready or failed: settled either way, so the status readout gets a fresh word.
                    if (entry.IsReady)
                    {
                        // The original is hidden only once the double is ready. It stays visible
                        // while the build runs, and it is never hidden if the build fails.
                        if (entry.Hider != null) entry.Hider.Hide();
                        Redux.Rendering.LegacyLightCullingMask.SyncHierarchy(entry.Root.gameObject);
                        _logInfo("Photo mode: " + entry.Double.Source.Name + "'s double is ready" + (entry.Hider != null ? "; the original is hidden." : " (built from the roster; they're not in the scene)."));

                        if (entry.Double.FaceWarning != null)
                        {
                            _logError(entry.Double.FaceWarning);
                        }
                    }
                    else
                    {
                        _logError(entry.Double.Failure);
                        Remove(entry);
                    }

                    // For a failed build this is raised after Remove, so handlers see an entry
                    // that is no longer in Entries and whose original has already been restored.
                    if (EntryChanged != null) EntryChanged(entry);
                }

                entry.Player.Tick();
            }
        }

        /// <summary>
        /// Removes every kerbal brought in, restoring each original, and leaves the session empty.
        /// </summary>
        public void Close()
        {
            // Bumped before anything is removed, so a bundle load still pending from this session
            // finds the generation changed and builds nothing.
            _generation++;

            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                Remove(_entries[i]);
            }

            Selected = null;
        }

        public void Remove(Entry entry)
        {
            // Unknown or already-removed entries are ignored. Removing the same entry twice, or
            // after Close, does nothing.
            if (entry == null || !_entries.Contains(entry))
            {
                return;
            }

            // Order matters: stop driving the doubled model's bones, then destroy the copy, then put the
            // original back. Were the original put back first, a bone write could still land on the doomed
            // double for a frame.
            entry.Player.Release();
            entry.Double.Destroy();
            if (entry.Hider != null) entry.Hider.Restore();
            _entries.Remove(entry);

            if (Selected == entry)
            {
                // Selection moves to the most recently brought-in kerbal still present, or to
                // nobody when the session is empty.
                Selected = _entries.Count > 0 ? _entries[_entries.Count - 1] : null;
            }
        }

        private Entry Find(KSP.Game.KerbalInfo kerbal)
        {
            foreach (Entry entry in _entries)
            {
                // The match is on the roster info compared with ==, so Bring gives one kerbal at
                // most one entry.
                if (entry.Double.Source.Info == kerbal) return entry;
            }

            return null;
        }

        /// <summary>
        /// Where the new double stands: on the surface the camera is looking at when it is close enough, or
        /// floating in front of the camera when no ground is found there.
        /// </summary>
        private void Place(KerbalCandidate candidate, Camera camera, Vector3 up, Transform parent, out Vector3 position, out Quaternion rotation, out string placement)
        {
            Transform cameraTransform = camera.transform;
            // A fresh list on every call, so adding this kerbal's own body below doesn't carry
            // over into later searches.
            List<Transform> ignored = IgnoredInSurfaceSearch();
            Transform body = BodyOf(candidate);
            if (body != null)
            {
                // A kerbal on EVA moves with their own body: leave it out of the search, so the new double
                // never stands on it.
                ignored.Add(body);
            }

            // The default when the forward ray hits nothing within DistanceInFront: exactly 3 m
            // ahead of the camera.
            Vector3 ahead = cameraTransform.position + cameraTransform.forward * DistanceInFront;
            float distance = DistanceInFront;

            // The distance to the surface along the camera's view, used as the stand-in point's range, so the
            // double lands on the terrain the camera is pointed at rather than behind it.
            RaycastHit aim;
            if (SurfaceSnap.TryFindSurface(cameraTransform.position, cameraTransform.forward, DistanceInFront, ignored, null, out aim))
            {
                // Stops StandOffSurface short of the struck surface, clamped at zero: a hit 2 m
                // away puts the point 1.5 m ahead, and a hit 0.3 m away puts it at the camera
                // itself.
                distance = Mathf.Max(0f, aim.distance - StandOffSurface);
                ahead = cameraTransform.position + cameraTransform.forward * distance;
            }

            // Then the terrain directly under that point, cast from just above it.
            RaycastHit surface;
            // Starts SettleFromAbove above the point and runs SettleFromAbove + DropReach, so
            // ground is still found up to 1 m below the point: 0.25 + 1 = 1.25 m of ray.
            bool hit = SurfaceSnap.TryFindSurface(
                ahead + up * SettleFromAbove,
                -up,
                SettleFromAbove + DropReach,
                ignored,
                null,
                out surface);

            // With nothing underneath, the double goes HalfHeight (0.55 m) below the point along
            // up rather than at the point itself.
            position = hit ? surface.point : ahead - up * HalfHeight;
            rotation = FacingCamera(position, cameraTransform, up);

            string where = hit ? "standing on a surface just below" : "floating";
            placement = where + " where the camera looks, " + string.Format("{0:0.#}m in front of it, under '{1}'", distance, parent != null ? parent.name : "<scene root>");
        }

        /// <summary>
        /// Faces the kerbal toward the camera horizontally: the direction from them to the camera with its
        /// climb removed, so it turns to greet rather than tilting back at the sky. Falls back to
        /// the direction the camera is pointing when the camera is directly overhead and there is no
        /// horizontal direction to face.
        /// </summary>
        private static Quaternion FacingCamera(Vector3 position, Transform camera, Vector3 up)
        {
            Vector3 toCamera = Vector3.ProjectOnPlane(camera.position - position, up);
            // A squared length below 1e-6, about 1 mm, counts as the camera being straight
            // overhead. The fallback takes the reverse of the camera's view, which still points
            // back toward the camera.
            if (toCamera.sqrMagnitude < 1e-6f)
            {
                toCamera = Vector3.ProjectOnPlane(-camera.forward, up);
            }

            return Quaternion.LookRotation(toCamera.normalized, up);
        }

        /// <summary>
        /// The transforms a ground search must never hit: the body of each EVA kerbal brought in (so a double
        /// isn't settled on top of another one), plus whatever <see cref="SetIgnoredInSurfaceSearch"/> named.
        /// </summary>
        private System.Collections.Generic.List<UnityEngine.Transform> IgnoredInSurfaceSearch()
        {
            System.Collections.Generic.List<UnityEngine.Transform> ignored = new System.Collections.Generic.List<UnityEngine.Transform>();

            foreach (Entry other in _entries)
            {
                Transform bodyOf = BodyOf(other.Double.Source);
                if (bodyOf != null) ignored.Add(bodyOf);
            }

            if (_ignoredInSurfaceSearch != null)
            {
                ignored.Add(_ignoredInSurfaceSearch);
            }

            return ignored;
        }

        /// <summary>
        /// The transform of the vessel an EVA kerbal belongs to, or <c>null</c> when they aren't on EVA, have
        /// no model, or have no <c>VesselBehavior</c> above them.
        /// </summary>
        private static UnityEngine.Transform BodyOf(KerbalCandidate candidate)
        {
            // Only EVA kerbals have a body of their own to leave out. Kerbals with no model, or
            // not on EVA, contribute nothing.
            if (candidate.Model == null || !candidate.Model.IsEVAKerbal) return null;

            KSP.Sim.impl.VesselBehavior behaviour = candidate.Model.GetComponentInParent<KSP.Sim.impl.VesselBehavior>();
            return behaviour != null ? behaviour.transform : null;
        }

        /// <summary>
        /// The physics space of the *active* vessel — the parent of its <c>VesselBehavior</c> — or <c>null</c>
        /// when the scene has no active vessel loaded.
        /// </summary>
        public static UnityEngine.Transform ActivePhysicsSpace()
        {
            // Any missing link (game manager, game, view controller, active vessel or loaded
            // behaviour) yields null instead of throwing.
            KSP.Game.GameInstance game = KSP.Game.GameManager.Instance?.Game;
            KSP.Sim.impl.VesselComponent active = game?.ViewController?.GetActiveSimVessel(true);
            KSP.Sim.impl.VesselBehavior behaviour = active != null ? game.ViewController.GetBehaviorIfLoaded(active) : null;
            return behaviour != null ? behaviour.transform.parent : null;
        }

        /// <summary>
        /// The physics space a brought-in kerbal's double is parented under: the parent of their own vessel's
        /// <c>VesselBehavior</c> when they are in the scene, else the active vessel's physics space.
        /// </summary>
        private static UnityEngine.Transform PhysicsSpaceFor(KerbalCandidate candidate)
        {
            KSP.Sim.impl.VesselBehavior behaviour = candidate.InScene && candidate.Model != null
                ? candidate.Model.GetComponentInParent<KSP.Sim.impl.VesselBehavior>()
                : null;

            // Roster-built kerbals and kerbals with no VesselBehavior above their model both fall
            // back to the active vessel's physics space, which can itself be null.
            if (behaviour == null)
            {
                return ActivePhysicsSpace();
            }

            // The vessel's own parent is its physics space.
            return behaviour.transform.parent;
        }

        /// <summary>The layer kerbal doubles are drawn on, for the editor's matching preview lights.</summary>
        public int KerbalLayer
        {
            get { return _factory.KerbalLayer; }
        }

        private static readonly List<Renderer> _renderers = new List<Renderer>();

        /// <summary>
        /// One kerbal brought in for posing: the original paired with its shot double, and the entry the
        /// controls and dropdown point at.
        /// </summary>
        public sealed class Entry : IPlaceable
        {
            /// <summary>The bone transforms of this double's skeleton, walked for lazily the first time a Snap
            /// to the Ground uses them; <c>null</c> until then.</summary>
            internal Transform[] Bones;

            /// <summary>The double's kerbal skeleton for the click pick; built lazily the first time that pick
            /// uses it.</summary>
            internal KerbalHitShape HitShape;

            public PhotoDouble Double { get; private set; }

            /// <summary>The outward normal at the point the double was brought in.</summary>
            public Vector3 Up { get; private set; }

            /// <summary>The original kerbal, hidden for as long as photo mode is open; <c>null</c> for a
            /// kerbal built from the roster (the game didn't have them loaded) — there is nothing to hide.</summary>
            public KerbalHider Hider { get; private set; }

            /// <summary>The poser driving this kerbal's pose preview.</summary>
            public PosePlayer Player { get; private set; }

            /// <summary>What's on this kerbal's pose tabs.</summary>
            public PoseEdits Edits { get; private set; }

            public bool IsReady
            {
                // Only the Ready state counts; a double still building or one that failed reads as
                // not ready.
                get { return Double.State == PhotoDouble.BuildState.Ready; }
            }

            /// <summary>Whether the double is built and has a model to place.</summary>
            public bool IsPlaceable
            {
                get { return IsReady && Root != null; }
            }

            /// <summary>The centre of the double's world-space bounds over its renderers; the root's position
            /// when there is nothing to measure.</summary>
            public Vector3 Centre
            {
                get
                {
                    Bounds bounds;
                    return PhotoSession.BoundsOf(this, out bounds) ? bounds.center : Root.position;
                }
            }

            /// <summary>A double can always be turned.</summary>
            public bool CanTurn
            {
                get { return true; }
            }

            /// <summary>The model's root in the space it was parented into; <c>null</c> until built.</summary>
            public Transform Root
            {
                get { return Double.Model == null ? null : Double.Model.transform; }
            }

            /// <summary>The pose most recently applied from this entry; <c>null</c> before the first one is chosen.</summary>
            public PosePreset Preset { get; internal set; }

            /// <summary>Whether applying the pose also put this kerbal's jetpack on.</summary>
            public bool Jetpack { get; internal set; }

            /// <summary>Whether the player has edited what an applied preset produced.</summary>
            public bool Customized { get; internal set; }

            internal Entry(PhotoDouble photoDouble, KerbalHider hider, PosePlayer player, Vector3 up)
            {
                Double = photoDouble;
                Hider = hider;
                Player = player;
                Up = up;
                Edits = new PoseEdits();
            }
        }
    }
}
