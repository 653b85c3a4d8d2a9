/*
 * Checks how Localization falls back when I2 has no translation. Translate returns the I2 term, or
 * the key itself when the term is missing or empty. TranslateOr returns the given fallback in
 * those cases, and Format fills its arguments into the term or, failing that, into the key.
 * LocalizationManager's terms are static and shared, so each test clears them before it starts and
 * again after it ends.
 */
using I2.Loc;
using Xunit;

namespace MunShot.Tests;

/// <summary>Translations through I2, with the key (or the given fallback) when there is none.</summary>
public sealed class LocalizationTests
{
    /// <summary>
    /// An empty term counts as missing, just like no term at all, and a null key comes back from
    /// Translate as null.
    /// </summary>
    [Theory]
    [InlineData("MunShot/UI/Title", "MunShot", "MunShot", "MunShot")]
    [InlineData("MunShot/UI/Title", null, "MunShot/UI/Title", "fallback")]
    [InlineData("MunShot/UI/Title", "", "MunShot/UI/Title", "fallback")]
    [InlineData("", "text", "", "fallback")]
    [InlineData(null, "text", null, "fallback")]
    public void AMissingTranslationGivesTheKeyOrTheFallback(string key, string term, string translated, string orFallback)
    {
        LocalizationManager.ClearTerms();
        LocalizationManager.CurrentLanguage = "English";
        // The term is stored under "" when the key is null, because AddTerm is given key ?? "".
        if (term != null)
            LocalizationManager.AddTerm(key ?? "", term);

        Assert.Equal(translated, Localization.Translate(key));
        Assert.Equal(orFallback, Localization.TranslateOr(key, "fallback"));
        LocalizationManager.ClearTerms();
    }

    [Fact]
    public void FormatFillsInTheTranslationOrTheKey()
    {
        LocalizationManager.ClearTerms();
        LocalizationManager.CurrentLanguage = "English";
        // With no term registered, Format returns the bare key, and the argument has nowhere to
        // go.
        Assert.Equal("MunShot/UI/Orbit", Localization.Format("MunShot/UI/Orbit", "Jeb"));

        LocalizationManager.AddTerm("MunShot/UI/Orbit", "Orbiting {0}");
        Assert.Equal("Orbiting Jeb", Localization.Format("MunShot/UI/Orbit", "Jeb"));
        LocalizationManager.ClearTerms();
    }
}
