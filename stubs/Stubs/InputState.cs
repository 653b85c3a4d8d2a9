// Stand-in for the player's keyboard and mouse: the host sets them each frame, Unity's and the loader's input read them.
using System.Collections.Generic;
using UnityEngine;

namespace Stubs
{
    public static class InputState
    {
        static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Pending = new HashSet<KeyCode>(),
                                         Before = new HashSet<KeyCode>();
        static readonly bool[] Buttons = new bool[3], ButtonsBefore = new bool[3], ButtonsNow = new bool[3];
        static Vector2 _mouse, _mouseBefore;
        static float _scrollPending;

        /// <summary>The pointer in screen pixels, bottom-left origin.</summary>
        public static Vector2 MousePosition { get => _mouse; set => _mouse = value; }
        public static Vector2 MouseDelta { get; private set; }
        public static float Scroll { get; private set; }

        public static void Press(KeyCode key) => Pending.Add(key);
        public static void Release(KeyCode key) => Pending.Remove(key);
        public static void SetButton(int button, bool down) => Buttons[button] = down;
        public static void AddScroll(float notches) => _scrollPending += notches;

        /// <summary>Takes this frame's state: what went down or up since the last frame.</summary>
        public static void BeginFrame()
        {
            Before.Clear();
            Before.UnionWith(Held);
            Held.Clear();
            Held.UnionWith(Pending);
            for (int i = 0; i < Buttons.Length; i++)
            {
                ButtonsBefore[i] = ButtonsNow[i];
                ButtonsNow[i] = Buttons[i];
            }
            MouseDelta = _mouse - _mouseBefore;
            _mouseBefore = _mouse;
            Scroll = _scrollPending;
            _scrollPending = 0;
        }

        /// <summary>Lets go of every key and button, for a fresh start.</summary>
        public static void Reset()
        {
            Held.Clear(); Pending.Clear(); Before.Clear();
            System.Array.Clear(Buttons); System.Array.Clear(ButtonsBefore); System.Array.Clear(ButtonsNow);
            _scrollPending = 0; Scroll = 0; MouseDelta = Vector2.zero;
        }

        public static bool IsHeld(KeyCode key) => Held.Contains(key);
        public static bool WentDown(KeyCode key) => Held.Contains(key) && !Before.Contains(key);
        public static bool WentUp(KeyCode key) => !Held.Contains(key) && Before.Contains(key);
        public static bool ButtonHeld(int button) => ButtonsNow[button];
        public static bool ButtonDown(int button) => ButtonsNow[button] && !ButtonsBefore[button];
        public static bool ButtonUp(int button) => !ButtonsNow[button] && ButtonsBefore[button];
    }
}
