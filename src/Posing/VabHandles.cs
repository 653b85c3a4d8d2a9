/*
 * Wraps an instantiated gizmo prefab as manipulation handles. The constructor resolves the move
 * and rotate groups and each arrow's and ring's collider from the template's paths, pairing each
 * collider with its axis index. SetMode and SetVisible switch which group is active. Follow places
 * the root at the pose and rescales it every frame. TryPick raycasts only the current mode's
 * colliders and reports the closest one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MunShot.Posing;

/// <summary>
/// The game's own "orient" gizmo, instantiated from its 3D prefab (see <c>VabHandleTemplate</c> for
/// the asset's shape).
/// </summary>
/// <remarks>
/// Its handles are picked by raycasting their own colliders, those of the arrows in move mode and those
/// of the rings in rotate mode. The prefab is resized from its authored scale to a constant size on
/// screen. Destroyed and rebuilt per pose, like <see cref="DrawnHandles"/>.
/// </remarks>
internal sealed class VabHandles : ManipulationHandles
{
    private readonly GameObject? _root;
    private readonly GameObject? _moveGroup;
    private readonly GameObject? _rotateGroup;
    /// <summary>
    /// Follow always multiplies this authored scale, so the size never compounds; e.g. authored 0.5
    /// with a screen factor of 2 gives 1 on every frame.
    /// </summary>
    private readonly Vector3 _originalScale;
    private readonly float _sizeOnScreen;
    private HandleMode _mode;

    public override Transform? Root => _root != null ? _root.transform : null;

    internal VabHandles(GameObject root, VabHandleTemplate template)
    {
        _root = root;
        _moveGroup = root.transform.Find(template.MoveGroupPath)?.gameObject;
        _rotateGroup = root.transform.Find(template.RotateGroupPath)?.gameObject;
        // Add reads _root, so _root has to be assigned above before these loops run.
        foreach (var (path, axis) in template.Arrows)
        {
            Add(path, axis, _arrows);
        }
        foreach (var (path, axis) in template.Rings)
        {
            Add(path, axis, _rings);
        }
        _originalScale = root.transform.localScale;
        _sizeOnScreen = template.SizeOnScreen;
    }

    private readonly List<(Collider collider, int axis)> _arrows = new();
    private readonly List<(Collider collider, int axis)> _rings = new();

    public override void SetMode(HandleMode mode)
    {
        _mode = mode;
        if (_moveGroup != null)
        {
            _moveGroup.SetActive(mode == HandleMode.Move);
        }
        if (_rotateGroup != null)
        {
            _rotateGroup.SetActive(mode == HandleMode.Rotate);
        }
    }

    public override void SetVisible(bool visible)
    {
        if (_root == null)
        {
            return;
        }
        _root.SetActive(visible);
        if (visible)
        {
            // Showing the root leaves the children's own active flags untouched, so the stored
            // mode is reapplied to keep the groups in line with it.
            SetMode(_mode);
        }
    }

    public override void Follow(Vector3 position, Quaternion rotation, Camera camera)
    {
        if (_root == null)
        {
            return;
        }
        _root.transform.SetPositionAndRotation(position, rotation);
        _root.transform.localScale = _originalScale * ScreenSizeScale(position, camera, _sizeOnScreen);
    }

    private const float PickDistance = 10000f;

    public override bool TryPick(Ray ray, out HandleHit hit)
    {
        hit = default;
        if (_root == null || !_root.activeInHierarchy)
        {
            return false;
        }
        var nearest = float.MaxValue;
        // Any mode other than Move tests the rings.
        var colliders = _mode == HandleMode.Move ? _arrows : _rings;
        foreach (var (collider, axis) in colliders)
        {
            // Destroyed or hidden colliders can't be hit, so they are skipped.
            if (collider == null || !collider.gameObject.activeInHierarchy)
            {
                continue;
            }
            // Where colliders overlap along the ray, the nearest one wins.
            if (collider.Raycast(ray, out var found, PickDistance) && found.distance < nearest)
            {
                nearest = found.distance;
                hit = new HandleHit(_mode, axis);
            }
        }
        // nearest stays at MaxValue only when nothing was hit.
        return nearest < float.MaxValue;
    }

    public override void Dispose()
    {
        if (_root != null)
        {
            // No materials are created here, so the root is all there is to destroy.
            Object.Destroy(_root);
        }
    }

    private void Add(string path, int axis, List<(Collider, int)> into)
    {
        // Takes the first collider in the path's subtree, inactive ones included; a missing path
        // or one without a collider adds nothing.
        var collider = _root!.transform.Find(path)?.GetComponentInChildren<Collider>(true);
        if (collider != null)
        {
            into.Add((collider, axis));
        }
    }
}
