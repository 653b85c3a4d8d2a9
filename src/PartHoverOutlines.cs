using HarmonyLib;
using KSP.Game;

namespace MunShot
{
    /// <summary>
    /// Keeps the game's part hover quiet while photo mode is open: hovering a vessel part would
    /// outline it and clear the outlines photo mode draws around the kerbals. The patch skips the
    /// game's mouse-over pass of <see cref="UIManager"/> while <see cref="Suppressed"/> is on; off,
    /// the game runs it as ever.
    /// </summary>
    [HarmonyPatch(typeof(UIManager), "LateUpdateMouseOverLogic")]
    public static class PartHoverOutlines
    {
        /// <summary>On while photo mode is open.</summary>
        public static bool Suppressed { get; set; }

        /// <summary>Harmony's prefix: returning false skips the game's own pass.</summary>
        static bool Prefix() => !Suppressed;
    }
}
