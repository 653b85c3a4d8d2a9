/*
 * Turns each frame's pointer input into selection changes and pose edits for placeable objects
 * taken from a photo session and a list of placeable sets. Tick is the per-frame entry point. It
 * keeps the handles object requested, drops members that stopped being placeable or left the shot,
 * and follows the session's selection. It then places the handles and routes press, hold and
 * release to BeginDrag, ContinueDrag and EndDrag. A press on a handle starts an arrow or ring
 * drag, a press on an object starts a body drag, and a press on empty space starts a box
 * selection. Each drag rebuilds poses from those captured by RememberStart, so frames apply a
 * total offset or turn rather than adding up steps.
 */
using System;
using System.Collections.Generic;
using MunShot.Cameras;
using UnityEngine;

namespace MunShot.Posing
{
    public sealed class PlaceableManipulator
    {
        private readonly PhotoSession _session;
        private readonly IReadOnlyList<IPlaceableSet> _sets;
        private readonly IScreenLens _lens;
        private readonly Action<string> _logInfo;
        private readonly Action<string> _logError;
        /// <summary>
        /// Created asynchronously by EnsureHandles and null until its callback runs;
        /// _handlesRequested stops a second request in the meantime.
        /// </summary>
        private ManipulationHandles _handles;
        private bool _handlesRequested;
        private readonly HandlesCamera _handlesCamera;
        private readonly HoverFeedback _hover = new HoverFeedback();
        /// <summary>
        /// Bumped by Reset, so a handles callback requested before the reset disposes what it
        /// receives instead of installing it.
        /// </summary>
        private int _generation;
        /// <summary>
        /// The member of _moving the handles follow for rotation outside Move mode; when it leaves
        /// _moving, the last remaining member takes its place.
        /// </summary>
        private IPlaceable _primary;
        private Quaternion _handleRotation = Quaternion.identity;

        /// <summary>
        /// The current selection; every drag acts on all of these objects together.
        /// </summary>
        private readonly List<IPlaceable> _moving = new List<IPlaceable>();
        /// <summary>
        /// Last session selection seen by Tick, so a selection made elsewhere replaces the local
        /// one only once, on the frame it changes.
        /// </summary>
        private PhotoSession.Entry _lastSelected;

        /// <summary>
        /// An object chosen while not yet placeable; Tick selects it on the first frame its
        /// IsPlaceable turns true.
        /// </summary>
        private IPlaceable _waitingFor;

        public HandleMode Mode { get; private set; }
        public bool AngleSnap { get; set; } = true;

        private enum Drag { None, Body, Arrow, Ring, Box }
        private enum BodyAction { Move, Turn, Lean, Tip }
        /// <summary>
        /// In Move mode the handle frame is the camera's rotation composed with this tilt, so arrow
        /// axes are camera-relative rather than following the object.
        /// </summary>
        private static readonly Quaternion ArrowTilt = Quaternion.Euler(15f, -20f, 0f);
        private Drag _drag = Drag.None;
        private Plane _dragPlane;
        private Vector3 _arrowAxis;
        private Vector3 _handlesAt;

        private Vector3 _dragStartPoint;
        /// <summary>
        /// Pose of every moving object when the current drag or body action began; MoveAll and
        /// TurnAll rebuild poses from these each frame, so rounding does not compound across
        /// frames.
        /// </summary>
        private readonly List<(IPlaceable placeable, Vector3 position, Quaternion rotation)> _dragStart
            = new List<(IPlaceable, Vector3, Quaternion)>();

        private Vector3 _ringCentre;
        private Vector3 _ringPivot;
        private Vector3 _ringLast;
        /// <summary>
        /// Accumulated signed angle between successive pointer vectors around the pivot, so a ring
        /// drag keeps counting past 180 degrees.
        /// </summary>
        private float _ringAngle;
        private bool _fine;

        private BodyAction _bodyAction;
        private Vector2 _spinStartMouse;
        private Vector3 _spinCentre;
        private Vector3 _turnAxis;
        private Vector3 _tipAxis;
        private Vector3 _leanAxis;

        private const float SnapStep = 15f;
        private const float FineSnapStep = 5f;
        /// <summary>
        /// For example, 30 pixels of pointer travel gives 15 degrees, one coarse snap step.
        /// </summary>
        private const float SpinDegreesPerPixel = 0.5f;
        private Vector2 _boxStart;
        private Vector2 _boxEnd;
        private bool _boxAdds;
        /// <summary>
        /// Pointer travel in pixels below which a box drag counts as a click on empty space.
        /// </summary>
        private const float BoxThreshold = 6f;
        /// <summary>
        /// Reused buffer returned by InBox; its contents change on the next call.
        /// </summary>
        private readonly List<IPlaceable> _inBox = new List<IPlaceable>();
        /// <summary>
        /// Mode last pushed to the handles; null forces the next ShowMode to push again.
        /// </summary>
        private HandleMode? _shownMode;
        public event Action<IPlaceable> Selected;
        public IReadOnlyList<IPlaceable> Moving => _moving;
        public bool IsDragging => _drag != Drag.None;
        public bool IsDraggingBody => _drag == Drag.Body;

        /// <summary>
        /// Normalised regardless of drag direction: start (100,50) and end (40,80) give min (40,50)
        /// and max (100,80).
        /// </summary>
        public Rect? SelectionBox =>
            _drag == Drag.Box && ((_boxEnd - _boxStart).magnitude >= BoxThreshold)
                ? Rect.MinMaxRect(Mathf.Min(_boxStart.x, _boxEnd.x), Mathf.Min(_boxStart.y, _boxEnd.y),
                    Mathf.Max(_boxStart.x, _boxEnd.x), Mathf.Max(_boxStart.y, _boxEnd.y))
                : null;

        public PlaceableManipulator(PhotoSession session, IReadOnlyList<IPlaceableSet> sets, IScreenLens lens,
                                    Action<string> logInfo, Action<string> logError)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _sets = sets ?? throw new ArgumentNullException(nameof(sets));
            _lens = lens ?? throw new ArgumentNullException(nameof(lens));
            _logInfo = logInfo ?? throw new ArgumentNullException(nameof(logInfo));
            _logError = logError ?? throw new ArgumentNullException(nameof(logError));
            _handlesCamera = new HandlesCamera(logInfo);
        }

        /// <summary>
        /// Re-selects the session's current entry, which drops any multi-selection.
        /// </summary>
        public void ShowHandles() { SelectOnly(_session.Selected); }
        public void Select(IPlaceable placeable) { SelectOnly(placeable); }

        public void SetMode(HandleMode mode)
        {
            Mode = mode;
            ShowMode();
        }

        public void Tick(Camera camera, Vector2 mouse, bool pressed, bool held, bool released,
                         bool overUi, bool adding, bool fine, bool turn, bool tilt, bool tip)
        {
            _fine = fine;
            EnsureHandles();
            PruneMoving();

            // A selection changed elsewhere replaces the local one; a change to null leaves the
            // local selection alone.
            var selected = _session.Selected;
            if (!ReferenceEquals(selected, _lastSelected))
            {
                _lastSelected = selected;
                if (selected != null) SelectOnly(selected);
            }
            if (_waitingFor != null && _waitingFor.IsPlaceable)
            {
                SelectOnly(_waitingFor);
            }

            ShowMode();
            // With no camera or no primary object the handles are hidden and not moved.
            var havePrimary = camera != null && _primary != null;
            _handles?.SetVisible(havePrimary);
            if (havePrimary)
            {
                // Rotate handles take the primary object's rotation so rings line up with its own
                // axes.
                _handleRotation = ShownMode() == HandleMode.Move
                    ? camera.transform.rotation * ArrowTilt
                    : _primary.Root.rotation;
                _handlesAt = ShownAt(Centre(), camera);
                _handles?.Follow(_handlesAt, _handleRotation, camera);
            }

            _handlesCamera.Follow(camera);

            if (camera == null) return;
            
            var ray = camera.ScreenPointToRay(_lens.ToScene(mouse));   // The scene: pick, move, spin.
            var plain = camera.ScreenPointToRay(mouse);                // The pointer: the handles.
            
            // A press over UI starts nothing. While held, turn wins over tilt, and tilt with tip
            // gives Tip instead of Lean.
            if (pressed && !overUi) BeginDrag(ray, plain, mouse, camera, adding);
            else if (held && _drag != Drag.None)
                ContinueDrag(ray, plain, mouse, camera, turn ? BodyAction.Turn : tilt ? (tip ? BodyAction.Tip : BodyAction.Lean) : BodyAction.Move);
            // EndDrag also runs on every frame the button is not held, which resets drag state on
            // idle frames.
            if (released || !held) EndDrag(camera);

            // Hover picking is skipped during any drag and over UI; while a box is big enough,
            // hover shows the box contents instead of the selection.
            var at = _drag == Drag.None && !overUi ? Pick(ray, out _) : null;
            var box = SelectionBox;
            _hover.Show(box.HasValue ? InBox(box.Value, camera, _boxAdds) : _moving, at, camera, !_lens.Bends);
        }

        /// <summary>
        /// Hides handles and ends any drag but keeps the selection and the handles object.
        /// </summary>
        public void HideAll()
        {
            _handles?.SetVisible(false);
            _hover.Clear();
            _drag = Drag.None;
            _bodyAction = BodyAction.Move;
        }

        /// <summary>
        /// Drops all state; the next Tick's EnsureHandles requests new handles, and the generation
        /// bump discards any request still pending.
        /// </summary>
        public void Reset()
        {
            _generation++;
            _hover.Clear();
            _handles?.Dispose();
            _handles = null;
            _handlesRequested = false;
            _handlesCamera.Dispose();
            _drag = Drag.None;
            _bodyAction = BodyAction.Move;
            _moving.Clear();
            _primary = _waitingFor = null;
            _lastSelected = null;
        }

        /// <summary>
        /// Replaces the selection with one object. Null or an object outside the shot leaves it
        /// empty, and a not-yet-placeable object is held in _waitingFor instead.
        /// </summary>
        private void SelectOnly(IPlaceable placeable)
        {
            _moving.Clear();
            _primary = null;
            _waitingFor = null;
            if (placeable == null || !IsInShot(placeable)) return;
            if (placeable.IsPlaceable)
            {
                _moving.Add(placeable);
                _primary = placeable;
            }
            else _waitingFor = placeable;
        }

        /// <summary>
        /// Used for additive clicks: removes the object if selected, otherwise adds it as the new
        /// primary. Removing the primary promotes the last remaining member.
        /// </summary>
        private void Toggle(IPlaceable placeable)
        {
            if (_moving.Remove(placeable))
            {
                if (ReferenceEquals(_primary, placeable))
                    _primary = _moving.Count > 0 ? _moving[_moving.Count - 1] : null;
                return;
            }
            _moving.Add(placeable);
            _primary = placeable;
        }

        private void PruneMoving()
        {
            _moving.RemoveAll(p => p == null || !p.IsPlaceable || !IsInShot(p));
            if (_waitingFor != null && !IsInShot(_waitingFor)) _waitingFor = null;
            if (_primary != null && !_moving.Contains(_primary))
                _primary = _moving.Count > 0 ? _moving[_moving.Count - 1] : null;
        }

        /// <summary>
        /// Session entries count as in the shot only while the session's entry list holds that same
        /// instance by reference.
        /// </summary>
        private bool IsInShot(IPlaceable placeable)
        {
            if (placeable is PhotoSession.Entry entry) return Contains(_session.Entries, entry);
            foreach (var set in _sets)
                if (set.Holds(placeable)) return true;
            return false;
        }
        /// <summary>
        /// Returns the nearest hit, by squared distance from the ray origin, among session doubles
        /// and every set. The comparison is strict, so on equal distance the earlier source,
        /// session first, keeps the pick.
        /// </summary>
        private IPlaceable Pick(Ray ray, out Vector3 point)
        {
            IPlaceable best = _session.PickDouble(ray, out point);
            var bestDistance = best != null ? (point - ray.origin).sqrMagnitude : float.MaxValue;
            foreach (var set in _sets)
            {
                var candidate = set.PickPlaceable(ray, out var at);
                var distance = (at - ray.origin).sqrMagnitude;
                if (candidate == null || distance >= bestDistance) continue;
                best = candidate;
                bestDistance = distance;
                point = at;
            }
            return best;
        }

        private void BeginDrag(Ray ray, Ray plain, Vector2 mouse, Camera camera, bool adding)
        {
            // Handles are tested with the unbent pointer ray before objects, so a handle wins over
            // anything behind it.
            if (_primary != null && _handles != null && _handles.TryPick(plain, out var arrow))
            {
                // Axis 0, 1 and 2 map to the x, y and z directions of the current handle frame.
                var direction = _handleRotation *
                    (arrow.Axis == 0 ? Vector3.right : arrow.Axis == 1 ? Vector3.up : Vector3.forward);
                RememberStart();
                if (arrow.Kind == HandleMode.Rotate)
                {
                    _drag = Drag.Ring;
                    // Ring drags work in the plane through the handles whose normal is the ring's
                    // axis.
                    _dragPlane = new Plane(direction, _handlesAt);
                    _ringCentre = Centre();
                    _ringPivot = _handlesAt;
                    _ringAngle = 0f;
                    // If the pointer ray misses the plane, the start vector is zero and the first
                    // angle update is skipped.
                    _ringLast = _dragPlane.Raycast(plain, out var entered)
                        ? plain.GetPoint(entered) - _ringPivot : Vector3.zero;
                }
                else
                {
                    _drag = Drag.Arrow;
                    _arrowAxis = direction;
                    // The start point is the point on the axis line nearest the pointer ray; later
                    // frames measure from it.
                    _dragStartPoint = ClosestOnAxis(plain, _handlesAt, direction);
                }
                return;
            }

            var picked = Pick(ray, out var point);
            if (picked == null)
            {
                _drag = Drag.Box;
                _boxStart = _boxEnd = mouse;
                _boxAdds = adding;
                return;
            }
            // An additive click toggles. Otherwise a click on an already selected object keeps the
            // group and only makes it primary, so the group can be dragged together.
            if (adding) Toggle(picked);
            else
            {
                if (!_moving.Contains(picked)) SelectOnly(picked); else _primary = picked;
                // Session entries are selected through the session, and the event fires only when
                // the selection changes. Other objects go through each set, which reports true
                // only when it changed its own selection.
                if (picked is PhotoSession.Entry entry)
                {
                    if (!ReferenceEquals(entry, _session.Selected))
                    {
                        _session.Select(entry);
                        _lastSelected = entry;
                        Selected?.Invoke(entry);
                    }
                }
                else
                {
                    foreach (var set in _sets)
                        if (set.SelectPlaceable(picked)) Selected?.Invoke(picked);
                }
            }
            // An object just toggled off is not moving, so no body drag starts.
            if (!_moving.Contains(picked)) return;

            _drag = Drag.Body;
            _bodyAction = BodyAction.Move;
            // The body drag plane faces the camera through the picked point, so plain moves keep
            // the object's depth along the view.
            _dragPlane = new Plane(-camera.transform.forward, point);
            _dragStartPoint = point;
            RememberStart();
        }

        private void ContinueDrag(Ray ray, Ray plain, Vector2 mouse, Camera camera, BodyAction bodyAction)
        {
            switch (_drag)
            {
                case Drag.Box:
                    _boxEnd = mouse;
                    break;
                case Drag.Body:
                    DragBody(ray, mouse, camera, bodyAction);
                    break;
                case Drag.Arrow:
                    // Each frame finds the nearest point on the axis line to the pointer and
                    // projects its offset from the start point onto the axis.
                    var along = ClosestOnAxis(plain, _dragStartPoint, _arrowAxis);
                    var by = Vector3.Project(along - _dragStartPoint, _arrowAxis);
                    MoveAll(by);
                    break;
                case Drag.Ring:
                    var normal = _dragPlane.normal;
                    if (_dragPlane.Raycast(plain, out var distance))
                    {
                        var here = plain.GetPoint(distance) - _ringPivot;
                        // Vectors this close to the pivot give no reliable angle, so they are
                        // skipped. With snapping, 22 degrees becomes 15 coarse (22/15 rounds to 1)
                        // or 20 fine (22/5 rounds to 4).
                        if (_ringLast.sqrMagnitude > 1e-8f && here.sqrMagnitude > 1e-8f)
                            _ringAngle += Vector3.SignedAngle(_ringLast, here, normal);
                        _ringLast = here;
                        var step = _fine ? FineSnapStep : SnapStep;
                        var snapped = AngleSnap ? Mathf.Round(_ringAngle / step) * step : _ringAngle;
                        TurnAll(_ringCentre, Quaternion.AngleAxis(snapped, normal));
                    }
                    break;
            }
        }

        /// <summary>
        /// When the modifier keys change mid-drag, current poses are recaptured so the new action
        /// starts where the last one left off. Spin axes are frozen from the camera at that moment;
        /// switching back to Move re-projects the start point onto the drag plane.
        /// </summary>
        private void DragBody(Ray ray, Vector2 mouse, Camera camera, BodyAction action)
        {
            if (action != _bodyAction)
            {
                _bodyAction = action;
                RememberStart();
                if (action == BodyAction.Move)
                {
                    if (_dragPlane.Raycast(ray, out var entered))
                        _dragStartPoint = ray.GetPoint(entered);
                }
                else
                {
                    _spinStartMouse = mouse;
                    _spinCentre = Centre();
                    _turnAxis = camera.transform.up;
                    _tipAxis = camera.transform.right;
                    _leanAxis = camera.transform.forward;
                }
            }
            // Pixels since the spin began, halved; 40 pixels right gives 20 degrees, which coarse
            // snapping rounds to 15, applied as a turn of -15 degrees about the camera's up.
            var along = (mouse - _spinStartMouse) * SpinDegreesPerPixel;
            switch (_bodyAction)
            {
                case BodyAction.Turn:
                    SpinAll(Quaternion.AngleAxis(-Snap(along.x, _fine), _turnAxis));
                    return;
                case BodyAction.Lean:
                    SpinAll(Quaternion.AngleAxis(-Snap(along.x, _fine), _leanAxis));
                    return;
                case BodyAction.Tip:
                    SpinAll(Quaternion.AngleAxis(Snap(along.y, _fine), _tipAxis));
                    return;
            }
            // Outside Move mode a plain body drag changes nothing.
            if (Mode != HandleMode.Move)
            {
                return;
            }
            if (!_dragPlane.Raycast(ray, out var distance))
                return;
            MoveAll(ray.GetPoint(distance) - _dragStartPoint);
        }

        /// <summary>
        /// For example, 8 degrees snaps to 15 with the coarse step (8/15 rounds to 1) and to 10
        /// with the fine step.
        /// </summary>
        private float Snap(float degrees, bool fine)
        {
            if (!AngleSnap) return degrees;
            var jump = fine ? FineSnapStep : SnapStep;
            return Mathf.Round(degrees / jump) * jump;
        }

        private void SpinAll(Quaternion spin)
        {
            TurnAll(_spinCentre, spin);
        }

        /// <summary>
        /// Orbits each start position about the centre. Only objects that can turn also take the
        /// new rotation; the rest keep their start rotation. Objects whose Root is null are
        /// skipped.
        /// </summary>
        private void TurnAll(Vector3 centre, Quaternion turn)
        {
            foreach (var (placeable, position, rotation) in _dragStart)
            {
                if (placeable.Root == null) continue;
                placeable.Root.SetPositionAndRotation(centre + turn * (position - centre),
                    placeable.CanTurn ? turn * rotation : rotation);
            }
        }

        private void EndDrag(Camera camera)
        {
            // A box under the threshold acts as a click on empty space: it clears the selection
            // unless adding.
            if (_drag == Drag.Box)
            {
                var box = SelectionBox;
                if (box.HasValue)
                    SelectInBox(box.Value, camera);
                else if (!_boxAdds)
                    SelectOnly(null);
            }
            _drag = Drag.None;
            _bodyAction = BodyAction.Move;
            _dragStart.Clear();
        }

        /// <summary>
        /// With adding, InBox already starts from the previous selection, so the result is their
        /// union. The last object found becomes primary.
        /// </summary>
        private void SelectInBox(Rect box, Camera camera)
        {
            var hit = InBox(box, camera, _boxAdds);
            _moving.Clear();
            _moving.AddRange(hit);
            _primary = hit.Count > 0 ? hit[hit.Count - 1] : null;
            _waitingFor = null;
        }

        /// <summary>
        /// Order is previous selection when adding, then session entries, then each set's items;
        /// AddIfInBox skips duplicates and objects that are not placeable.
        /// </summary>
        private List<IPlaceable> InBox(Rect box, Camera camera, bool adding)
        {
            _inBox.Clear();
            if (adding) _inBox.AddRange(_moving);
            foreach (var entry in _session.Entries) AddIfInBox(entry, box, camera);
            foreach (var set in _sets)
                foreach (var item in set.Placeables) AddIfInBox(item, box, camera);
            return _inBox;
        }

        private void AddIfInBox(IPlaceable placeable, Rect box, Camera camera)
        {
            if (!placeable.IsPlaceable || _inBox.Contains(placeable)) return;
            // A positive z excludes points behind the camera; the projected centre is passed
            // through the lens so the box tests where the object appears on screen.
            var onScreen = camera.WorldToScreenPoint(placeable.Centre);
            if (onScreen.z > 0f && box.Contains(_lens.ToScreen(new Vector2(onScreen.x, onScreen.y))))
                _inBox.Add(placeable);
        }

        private void RememberStart()
        {
            _dragStart.Clear();
            foreach (var placeable in _moving)
                _dragStart.Add((placeable, placeable.Root.position, placeable.Root.rotation));
        }

        private void MoveAll(Vector3 offset)
        {
            foreach (var (placeable, position, _) in _dragStart)
                if (placeable.Root != null) placeable.Root.position = position + offset;
        }

        /// <summary>
        /// Requests handles once, and only when some object is placeable. The callback discards
        /// handles from before a Reset or when handles already exist. It forces the mode to be
        /// pushed again and keeps the handles out of the session's surface search.
        /// </summary>
        private void EnsureHandles()
        {
            if (_handles != null || _handlesRequested) return;
            var any = false;
            foreach (var set in _sets)
                foreach (var item in set.Placeables) any |= item.IsPlaceable;
            foreach (var entry in _session.Entries) any |= entry.IsPlaceable;
            if (!any) return;
            _handlesRequested = true;
            var generation = _generation;
            ManipulationHandles.Create(HandlesCamera.Layer, _logInfo, _logError, handles =>
            {
                if (generation != _generation || _handles != null)
                {
                    handles.Dispose();
                    return;
                }
                _handles = handles;
                _shownMode = null;
                ShowMode();
                _session.SetIgnoredInSurfaceSearch(_handles.Root);
            });
        }

        private void ShowMode()
        {
            var mode = ShownMode();
            // Pushes to the handles only when the shown mode differs from the one last pushed.
            if (_handles == null || mode == _shownMode) return;
            _handles.SetMode(mode);
            _shownMode = mode;
        }

        /// <summary>
        /// The chosen mode shows only when the selection is empty or some member can turn;
        /// otherwise handles fall back to Move, as with two unturnable objects in Rotate mode.
        /// </summary>
        private HandleMode ShownMode()
        {
            var turnable = _moving.Count == 0;
            foreach (var placeable in _moving) turnable |= placeable.CanTurn;
            return turnable ? Mode : HandleMode.Move;
        }

        /// <summary>
        /// When the lens bends, places the handles where the point appears through the lens, at the
        /// same distance from the camera; points behind the camera stay put.
        /// </summary>
        private Vector3 ShownAt(Vector3 point, Camera camera)
        {
            if (!_lens.Bends) return point;
            var onScreen = camera.WorldToScreenPoint(point);
            if (onScreen.z <= 0f) return point;
            var seen = _lens.ToScreen(new Vector2(onScreen.x, onScreen.y));
            var ray = camera.ScreenPointToRay(seen);
            return ray.GetPoint((point - camera.transform.position).magnitude);
        }

        /// <summary>
        /// Mean of the members' centres; an empty selection gives the world origin.
        /// </summary>
        private Vector3 Centre()
        {
            if (_moving.Count == 1) return _moving[0].Centre;
            var sum = Vector3.zero;
            foreach (var placeable in _moving) sum += placeable.Centre;
            return _moving.Count > 0 ? sum / _moving.Count : Vector3.zero;
        }
        private static bool Contains<T>(IReadOnlyList<T> items, T item) where T : class
        {
            for (var i = 0; i < items.Count; i++)
                if (ReferenceEquals(items[i], item)) return true;
            return false;
        }

        /// <summary>
        /// Closest point on the line origin + axis·t to the ray's line, from the standard two-line
        /// formula; t is not restricted to the ray's forward side. When the lines are nearly
        /// parallel the determinant is tiny and origin is returned.
        /// </summary>
        private static Vector3 ClosestOnAxis(Ray ray, Vector3 origin, Vector3 axis)
        {
            var offset = origin - ray.origin;
            var a = Vector3.Dot(axis, axis);
            var b = Vector3.Dot(axis, ray.direction);
            var c = Vector3.Dot(ray.direction, ray.direction);
            var d = Vector3.Dot(axis, offset);
            var e = Vector3.Dot(ray.direction, offset);
            var det = a * c - b * b;
            var t = det > 1e-6f ? (b * e - c * d) / det : 0f;
            return origin + axis * t;
        }
    }
}
