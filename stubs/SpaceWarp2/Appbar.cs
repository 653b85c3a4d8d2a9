// Stand-in for the loader's app tray (SpaceWarp2.UI.API.Appbar, Redux.UI.AppBar): toggle buttons by id, and Unity's Sprite for their icons.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SpaceWarp2.UI.API.Appbar
{
    public static partial class Appbar
    {
        /// <summary>A tray button: pressed or not, and what it calls when the player toggles it.</summary>
        public sealed class Button
        {
            public string ModId, NameKey, Id;
            public Sprite Icon;
            public bool Pressed;
            public Action<bool> OnToggled;
        }

        public static readonly Dictionary<string, Button> Buttons = new Dictionary<string, Button>(StringComparer.Ordinal);

        public static void RegisterAppButton(string modId, string nameKey, string id, Sprite icon, Action<bool> onToggled) =>
            Buttons[id] = new Button { ModId = modId, NameKey = nameKey, Id = id, Icon = icon, OnToggled = onToggled };

        public static Sprite GetAppBarIconFromTexture(Texture2D texture, int width, int height) =>
            texture == null ? null : new Sprite(texture);

        /// <summary>The player clicks the button: it flips and tells the mod. False when there is no such button.</summary>
        public static bool Click(string id)
        {
            if (!Buttons.TryGetValue(id, out Button button)) return false;
            button.Pressed = !button.Pressed;
            button.OnToggled?.Invoke(button.Pressed);
            return true;
        }
    }
}

namespace Redux.UI.AppBar
{
    public static partial class AppBar
    {
        public static void SetAppBarButtonIndicator(string id, bool pressed)
        {
            if (SpaceWarp2.UI.API.Appbar.Appbar.Buttons.TryGetValue(id, out var button))
                button.Pressed = pressed;
        }
    }
}

namespace UnityEngine
{
    /// <summary>Stand-in for Unity's Sprite: the texture it shows.</summary>
    public partial class Sprite : Object
    {
        public Sprite(Texture2D texture) => this.texture = texture;
        public Texture2D texture { get; }
    }
}
