using System;
using KSP.Assets;
using KSP.Game;
using UnityEngine;

namespace MunShot.Posing;

/// <summary>
/// Instantiates kerbal photo doubles: a copy of the booth prefab's <c>Kerbal3DModel</c> per kerbal,
/// set up as an EVA kerbal with the EVA prefab's animator controller and layer.
/// </summary>
public sealed class PhotoDoubleFactory
{
    /// <summary>The booth prefab, holding the <c>Kerbal3DModel</c> used as the template.</summary>
    public const string BoothAddress = "KerbalPhotoBooth.prefab";
    public const string BoothModelPath = "Kerbal3DModel";

    /// <summary>The EVA kerbal - source of the layer and the animator's controller.</summary>
    public const string EvaKerbalAddress = "eva_kerbal.prefab";

    /// <summary>The game's EVA attribute rules name.</summary>
    private const string AttributeRules = "KERBALATTRIBUTES_EVA";

    private readonly Action<string> _logError;

    private Kerbal3DModel? _template;
    private RuntimeAnimatorController? _evaController;
    /// <summary>
    /// Kept only when the EVA prefab has no animator.
    /// </summary>
    private int _evaLayer = 17;

    private bool _loading;

    /// <summary>
    /// Raised once loading has been attempted: <c>true</c> if both parts arrived, <c>false</c> if they
    /// didn't (the failures message themselves through the log receiver).
    /// </summary>
    private event Action<bool>? Loaded;

    public bool IsReady => _template != null && _evaController != null;

    /// <summary>The game's kerbal layer, borrowed off the EVA prefab; meaningful only when <see cref="IsReady"/>.</summary>
    public int KerbalLayer => _evaLayer;

    /// <param name="logError">Receives the single diagnostic line a missing prefab or component produces.</param>
    public PhotoDoubleFactory(Action<string> logError)
    {
        _logError = logError ?? throw new ArgumentNullException(nameof(logError));
    }

    /// <summary>
    /// Asynchronously loads the booth and EVA prefabs (once) and invokes <paramref name="done"/> with
    /// whether doubles can be made. Every request may ask; concurrent requests share one load, and a
    /// request made after loading succeeded is answered immediately.
    /// </summary>
    public void EnsureLoaded(Action<bool> done)
    {
        // Answered synchronously, before EnsureLoaded returns.
        if (IsReady)
        {
            done(true);
            return;
        }
        // Subscribed before the _loading check, so a request made during a load is answered by the
        // same Finish.
        Loaded += done;
        if (_loading)
        {
            return;
        }
        _loading = true;
        var assets = GameManager.Instance?.Assets;
        if (assets == null)
        {
            // done is already subscribed, so it's answered false here; _loading is reset, so a
            // later call tries again.
            Finish("the game's asset provider isn't available");
            return;
        }
        // One outstanding completion per prefab; whichever answers second completes the load.
        var pending = 2;
        assets.Load<GameObject>(BoothAddress, booth =>
        {
            var model = booth != null ? booth.transform.Find(BoothModelPath) : null;
            _template = model != null ? model.GetComponent<Kerbal3DModel>() : null;
            if (_template == null)
            {
                _logError($"Photo doubles: '{BoothAddress}' " +
                    (booth == null ? "did not load" : $"has no Kerbal3DModel at '{BoothModelPath}'") + ".");
            }
            if (--pending == 0)
            {
                Finish(null);
            }
        }, true);
        assets.Load<GameObject>(EvaKerbalAddress, eva =>
        {
            var animator = eva != null ? eva.GetComponentInChildren<Animator>(true) : null;
            _evaController = animator != null ? animator.runtimeAnimatorController : null;
            // The layer is taken even when the controller is missing.
            if (animator != null)
            {
                _evaLayer = animator.gameObject.layer;
            }
            if (_evaController == null)
            {
                _logError($"Photo doubles: '{EvaKerbalAddress}' " +
                    (eva == null ? "did not load" : "has no Animator controller") + ".");
            }
            if (--pending == 0)
            {
                Finish(null);
            }
        }, true);
    }

    /// <summary>
    /// Instantiates a photo double. <see cref="IsReady"/> must be true. The attribute rules, EVA flag
    /// and kerbal info are set on the copy before it is returned.
    /// </summary>
    public PhotoDouble Create(KerbalCandidate source, Vector3 position, Quaternion rotation, Transform parent)
    {
        if (!IsReady)
        {
            throw new InvalidOperationException("Photo double templates aren't loaded yet; call EnsureLoaded first.");
        }
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }
        // Instantiating a component copies its whole GameObject and returns the copy's component.
        var model = UnityEngine.Object.Instantiate(_template, position, rotation, parent);
        model.name = "MunShot double of " + source.Name; // instead of the default '(Clone)' name
        model.AttributesRulesSetName = AttributeRules;
        model.IsEVAKerbal = true;
        model.IsInExternalSeat = false;
        model.ThisKerbalInfo = source.Info;
        // Recursive, so every child object shares the layer.
        model.gameObject.SetLayerRecursive(_evaLayer);
        var animator = model.GetComponent<Animator>();
        animator.runtimeAnimatorController = _evaController;
        return new PhotoDouble(source, model, animator);
    }

    /// <summary>Ends the load, logs <paramref name="failure"/> if any, and answers every waiting requester.</summary>
    private void Finish(string? failure)
    {
        _loading = false;
        if (failure != null)
        {
            _logError("Photo doubles: " + failure + ".");
        }
        // Cleared before invoking, so a handler that calls EnsureLoaded again joins a fresh list
        // instead of being dropped or answered twice.
        var waiters = Loaded;
        Loaded = null;
        // IsReady decides the answer: one missing prefab answers false even though failure is null
        // here.
        waiters?.Invoke(IsReady);
    }
}
