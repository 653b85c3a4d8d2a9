/*
 * Keeps a list of marked placeables of one kind, up to a limit, plus one selected item. It exposes
 * them through IPlaceableSet so the manipulator can pick, box-test and select them alongside
 * session entries. Subclasses add items through Added, which shows or hides the marker to match
 * the set and selects the new item. They also supply names for log messages and may use FreeNumber
 * for the lowest unused number.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MunShot.Posing
{
    public abstract class PlaceableSet<T> : IPlaceableSet where T : class, IMarkedPlaceable
    {
        /// <summary>
        /// Only CanAdd checks this limit; Added itself does not.
        /// </summary>
        private readonly int _max;
        private readonly List<T> _items = new List<T>();
        /// <summary>
        /// Applied to each newly added item, and reset to shown by Clear.
        /// </summary>
        private bool _markersShown = true;
        protected readonly System.Action<string> LogInfo;
        protected abstract string Describe(T item);
        protected abstract string PluralName { get; }

        public IReadOnlyList<T> All => _items;
        public T Selected { get; private set; }
        public bool CanAdd => _items.Count < _max;

        protected PlaceableSet(int max, System.Action<string> logInfo)
        {
            _max = max;
            LogInfo = logInfo ?? throw new System.ArgumentNullException(nameof(logInfo));
        }

        /// <summary>
        /// Removing the selected item passes the selection to the last remaining item, or null when
        /// none remain.
        /// </summary>
        public void Remove(T item)
        {
            if (item == null || !_items.Remove(item)) return;
            item.Destroy();
            if (ReferenceEquals(Selected, item)) Selected = _items.Count > 0 ? _items[_items.Count - 1] : null;
            LogInfo("Photo mode: " + Describe(item) + " removed.");
        }

        public void Select(T item)
        {
            // Items not in this set are ignored, leaving the selection unchanged.
            if (item != null && _items.Contains(item)) Selected = item;
        }

        /// <summary>
        /// Nearest hit by squared distance from the ray origin; the comparison is strict, so on
        /// equal distance the earlier item wins.
        /// </summary>
        public T Pick(Ray ray, out Vector3 point)
        {
            point = default;
            T best = null;
            var bestDistance = float.MaxValue;
            foreach (var item in _items)
            {
                if (!item.TryPick(ray, out var at)) continue;
                var distance = (at - ray.origin).sqrMagnitude;
                if (distance >= bestDistance) continue;
                best = item;
                bestDistance = distance;
                point = at;
            }
            return best;
        }

        public void ShowMarkers(bool shown)
        {
            // A repeated call with the same value touches no markers.
            if (shown == _markersShown) return;
            _markersShown = shown;
            foreach (var item in _items) item.ShowMarker(shown);
        }

        public virtual void Clear()
        {
            if (_items.Count > 0)
                LogInfo(string.Format("Photo mode: {0} {1} removed.", _items.Count, PluralName));
            foreach (var item in _items) item.Destroy();
            _items.Clear();
            Selected = null;
            _markersShown = true;
        }

        protected void Added(T item)
        {
            item.ShowMarker(_markersShown);
            _items.Add(item);
            Selected = item;
        }

        protected int FreeNumber(Func<T, bool> sameKind)
        {
            // Lowest number not used by an item of the same kind; with 1, 2 and 4 taken it returns
            // 3.
            var number = 1;
            while (_items.Exists(item => sameKind(item) && item.Number == number)) number++;
            return number;
        }

        IEnumerable<IPlaceable> IPlaceableSet.Placeables => _items;
        bool IPlaceableSet.Holds(IPlaceable placeable) => placeable is T own && _items.Contains(own);
        IPlaceable IPlaceableSet.PickPlaceable(Ray ray, out Vector3 point) => Pick(ray, out point);

        /// <summary>
        /// Returns true only when the selection actually changes, so the manipulator raises its
        /// Selected event once per change.
        /// </summary>
        bool IPlaceableSet.SelectPlaceable(IPlaceable placeable)
        {
            if (!(placeable is T own) || ReferenceEquals(own, Selected) || !_items.Contains(own))
                return false;
            Selected = own;
            return true;
        }
    }
}
