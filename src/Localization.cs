using System;
using System.Globalization;
using I2.Loc;

namespace MunShot
{
    /// <summary>
    /// The translation keys of the texts photo mode shows, and lookups through I2's
    /// LocalizationManager; a key without a translation is shown as-is.
    /// </summary>
    public static class Localization
    {
        /// <summary>
        /// A new comparer on every read. It ignores case and uses I2's current culture, or the
        /// thread's culture when I2 has none.
        /// </summary>
        public static StringComparer NameOrder =>
            StringComparer.Create(LocalizationManager.CurrentCulture ?? CultureInfo.CurrentCulture, true);
        
        
        public const string Title = "MunShot/UI/Title";
        public const string PauseMenuButton = "MunShotPhotoMode";

        /// Photo mode
        /// the window
        public const string InThisScene = "MunShot/UI/InThisScene";
        public const string Elsewhere = "MunShot/UI/Elsewhere";

        /// Status
        public const string NoKerbals = "MunShot/UI/NoKerbals";
        public const string EveryoneIsIn = "MunShot/UI/EveryoneIsIn";
        public const string NobodyIn = "MunShot/UI/NobodyIn";
        public const string NoPose = "MunShot/UI/NoPose";

        /// Control hints.
        public const string HintFly = "MunShot/UI/HintFly";
        public const string HintLook = "MunShot/UI/HintLook";
        public const string HintUpDown = "MunShot/UI/HintUpDown";
        public const string HintCircle  = "MunShot/UI/HintCircle";
        public const string HintCloser = "MunShot/UI/HintCloser";
        public const string HintRoll = "MunShot/UI/HintRoll";
        public const string HintLevel = "MunShot/UI/HintLevel";

        /// hint key name
        public const string KeyRightMouse = "MunShot/UI/KeyRightMouse";
        public const string KeyWheel = "MunShot/UI/KeyWheel";
        public const string KeyDrag = "MunShot/UI/KeyDrag";
        public const string KeyShift = "MunShot/UI/KeyShift";
        public const string KeyCtrl = "MunShot/UI/KeyCtrl";
        public const string KeyAlt = "MunShot/UI/KeyAlt";
        public const string KeySpace = "MunShot/UI/KeySpace";
        public const string KeyEnter = "MunShot/UI/KeyEnter";
        public const string KeyEsc = "MunShot/UI/KeyEsc";
        public const string KeyNumpad = "MunShot/UI/KeyNumpad";
        public const string HintTurn = "MunShot/UI/HintTurn";
        public const string HintLean = "MunShot/UI/HintLean";
        public const string HintTip = "MunShot/UI/HintTip";
        public const string HintSelectSeveral = "MunShot/UI/HintSelectSeveral";
        public const string HintRemove = "MunShot/UI/HintRemove";
        public const string HintHideUi = "MunShot/UI/HintHideUi";
        public const string HintTakePhoto = "MunShot/UI/HintTakePhoto";
        public const string HintExit = "MunShot/UI/HintExit";



        /// <summary>The translation of a key, or the key itself when there is none.</summary>
        public static string Translate(string key) => TranslateOr(key, key);

        /// <param name="key">A translation key.</param>
        /// <param name="fallback">The text if the key is empty or its translation is missing or empty.</param>
        public static string TranslateOr(string key, string fallback)
        {
            // A null or empty key gives the fallback without a lookup.
            if (string.IsNullOrEmpty(key))
                return fallback;
            
            // A missing or empty translation also gives the fallback. So Translate on an
            // untranslated key shows the key itself.
            return LocalizationManager.GetTranslation(key)
                is { Length: > 0 } text ? text : fallback;
        }

        /// <param name="key">A translation key; the arguments are filled in with the current culture.</param>
        public static string Format(string key, params object[] args) =>
                string.Format(CultureInfo.CurrentCulture, Translate(key), args);
    }
}
