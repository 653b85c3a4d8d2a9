/*
 * Builds two UI Toolkit converters that turn a bool into a display style, one showing the element
 * on true and the other on false, and registers both with the converter registry in a single call.
 * Each DisplayGroup only carries an id, name and description and hands its builder one
 * DisplayConverter with the same inverted flag, which does the actual mapping.
 */
using UitkForKsp2.MVVM.Converters;
using UnityEngine.UIElements;

namespace MunShot.UI;

/// <summary>
/// MunShot-side converters for <c>DataBindings.xml</c>, registered with
/// <c>ConverterGroupRegistry.Register</c>.
/// </summary>
internal static class MunShotConverters
{
    /// <summary>bool → <c>Display.Flex</c> when true, <c>Display.None</c> when false.</summary>
    public const string BoolToDisplay = "MunShotBoolToDisplay";

    /// <summary>bool → <c>Display.None</c> when true, <c>Display.Flex</c> when false.</summary>
    public const string InvertedBoolToDisplay = "MunShotInvertedBoolToDisplay";

    public static void Register()
    {
        ConverterGroupRegistry.Register(
            new DisplayGroup(BoolToDisplay, "Bool to display",
                             "True shows the element.", inverted: false),
            new DisplayGroup(InvertedBoolToDisplay, "Inverted bool to display",
                             "True hides the element.", inverted: true));
    }

    private sealed class DisplayGroup : IConverterGroup
    {
        private readonly bool _inverted;

        public DisplayGroup(string id, string displayName, string description, bool inverted)
        {
            Id = id;
            DisplayName = displayName;
            Description = description;
            _inverted = inverted;
        }

        public string Id { get; }

        public string DisplayName { get; }

        public string Description { get; }

        /// <summary>
        /// The result depends only on the bool, never on text, so a language change has nothing to
        /// redo.
        /// </summary>
        public bool RefreshOnLocalizationChange => false;

        public void RegisterConverters(ConverterGroupBuilder builder)
        {
            builder.Add<bool, StyleEnum<DisplayStyle>>(new DisplayConverter(_inverted));
        }
    }

    private sealed class DisplayConverter : IConverter<bool, StyleEnum<DisplayStyle>>
    {
        private readonly bool _inverted;

        public DisplayConverter(bool inverted)
        {
            _inverted = inverted;
        }

        public StyleEnum<DisplayStyle> Convert(bool shown)
        {
            // True when the input differs from the flag: shown true & not inverted gives Flex,
            // true & inverted gives None, false & inverted gives Flex.
            var visible = shown != _inverted;
            return new StyleEnum<DisplayStyle>(visible ? DisplayStyle.Flex : DisplayStyle.None);
        }
    }
}
