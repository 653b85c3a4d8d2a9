// Stand-in for SpaceWarp2's key settings (SpaceWarp2.API.Input), read from Stubs.InputState.
using System;
using System.Linq;
using Stubs;
using UnityEngine;

namespace SpaceWarp2.API.Input
{
    /// <summary>One key.</summary>
    public partial class KeyBind
    {
        public KeyBind(KeyCode code) => Code = code;
        public KeyCode Code { get; }
        /// <summary>Pressed this frame.</summary>
        public bool Down => InputState.WentDown(Code);
        public bool Held => InputState.IsHeld(Code);
        public override string ToString() => Code.ToString();
        public static KeyBind Parse(string text) => new KeyBind(Enum.Parse<KeyCode>(text.Trim(), true));
    }

    /// <summary>A main key with modifiers held.</summary>
    public partial class KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode main, params KeyCode[] modifiers)
        {
            Main = main;
            Modifiers = modifiers;
        }

        public KeyCode Main { get; }
        public KeyCode[] Modifiers { get; }
        bool ModifiersHeld => (Modifiers ?? Array.Empty<KeyCode>()).All(InputState.IsHeld);
        /// <summary>The main key pressed this frame while the modifiers are held.</summary>
        public bool Down => InputState.WentDown(Main) && ModifiersHeld;
        public bool Held => InputState.IsHeld(Main) && ModifiersHeld;
        public override string ToString() => string.Join(" + ", (Modifiers ?? Array.Empty<KeyCode>()).Append(Main));

        public static KeyboardShortcut Parse(string text)
        {
            KeyCode[] keys = text.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[^1], keys[..^1]);
        }
    }
}
