using KSP.Animation;
using KSP.Game;
using KSP.Sim.impl;
using UnityEngine;

namespace MunShot.Posing
{
  /// <summary>
  /// Finds the Animator that drives the active vessel's kerbal on EVA: the kerbal's behaviour, if it is
  /// loaded, and the Animator its EVA animation manager holds. Returns false with a reason when the
  /// active vessel is not a loaded kerbal with an Animator.
  /// </summary>
  public static class EvaKerbalLocator
  {
    /// <summary>The active vessel's name and its kerbal's Animator.</summary>
    public readonly struct Result
    {
      public string KerbalName { get; }
      public Animator Animator { get; }
      public Result(string kerbalName, Animator animator) { KerbalName = kerbalName; Animator = animator; }
    }

    public static bool TryFind(GameInstance game, out Result result, out string reason)
    {
      // Every failure leaves result at default and gives a reason. Success leaves reason null.
      result = default;
      var view = game?.ViewController;
      if (view == null) { reason = "No game view is loaded (not in flight)."; return false; }

      var vessel = view.GetActiveSimVessel(true);
      if (vessel == null) { reason = "There is no active vessel."; return false; }

      if (!vessel.IsKerbalEVA)
      { reason = "The active vessel '" + vessel.Name + "' is not a kerbal on EVA."; return false; }

      var kerbal = vessel.SimulationObject?.Kerbal;
      if (kerbal == null)
      { reason = "The EVA vessel '" + vessel.Name + "' has no kerbal component."; return false; }

      var behavior = view.GetBehaviorIfLoaded(kerbal);
      if (behavior == null)
      { reason = "The kerbal '" + vessel.Name + "' is not loaded."; return false; }

      // The kerbal can be loaded before its EVA animation manager or Animator exists, so this can
      // fail for a while after loading.
      var animator = behavior.EVAAnimationManager != null ? behavior.EVAAnimationManager.Animator : null;
      if (animator == null)
      { reason = "The kerbal '" + vessel.Name + "' has no EVA animation manager or Animator yet."; return false; }

      result = new Result(vessel.Name, animator);
      reason = null;
      return true;
    }
  }
}
