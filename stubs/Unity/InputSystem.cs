// Stand-in for Unity's Input System (UnityEngine.InputSystem): the mouse device and input actions, read from Stubs.InputState.
using System;
using System.Collections.Generic;
using System.Linq;
using Stubs;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public partial class ButtonControl
    {
        readonly int _button;
        internal ButtonControl(int button) { _button = button; }
        public bool isPressed => InputState.ButtonHeld(_button);
        public bool wasPressedThisFrame => InputState.ButtonDown(_button);
        public bool wasReleasedThisFrame => InputState.ButtonUp(_button);
        public float ReadValue() => isPressed ? 1f : 0f;
    }

    public partial class Vector2Control
    {
        readonly Func<Vector2> _read;
        internal Vector2Control(Func<Vector2> read) { _read = read; }
        public Vector2 ReadValue() => _read();
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>The mouse: position in pixels from the bottom-left, delta this frame (+y up), scroll ±120 per notch (+y away) as on Windows.</summary>
    public partial class Mouse
    {
        /// <summary>
        /// In this stub Mouse.current is always the same non-null mouse, while in Unity it is null
        /// when no mouse is present.
        /// </summary>
        public static Mouse current { get; } = new Mouse();
        public Vector2Control position { get; } = new Vector2Control(() => InputState.MousePosition);
        public Vector2Control delta { get; } = new Vector2Control(() => InputState.MouseDelta);
        public Vector2Control scroll { get; } = new Vector2Control(() => new Vector2(0f, InputState.Scroll * 120f));
        public ButtonControl leftButton { get; } = new ButtonControl(0);
        public ButtonControl rightButton { get; } = new ButtonControl(1);
        public ButtonControl middleButton { get; } = new ButtonControl(2);
    }

    public partial struct InputBinding
    {
        [Flags]
        public enum DisplayStringOptions { DontUseShortDisplayNames = 1, DontOmitDevice = 2, DontIncludeInteractions = 4, IgnoreBindingOverrides = 8 }

        public InputBinding(string path) { this.path = path; }
        public string path { get; set; }
    }

    /// <summary>
    /// An action with bindings such as "&lt;Keyboard&gt;/f1" or "&lt;Mouse&gt;/rightButton". While enabled it fires by itself
    /// (started+performed when its key or button goes down, canceled when it goes up) in the UI step; Trigger() fires it
    /// at once, enabled or not.
    /// </summary>
    public partial class InputAction
    {
        static readonly List<WeakReference<InputAction>> All = new();
        readonly List<InputBinding> _bindings = new();

        public InputAction(string name = null, string binding = null)
        {
            this.name = name;
            if (binding != null) AddBinding(binding);
            lock (All) All.Add(new WeakReference<InputAction>(this));
        }

        public string name { get; }
        public bool enabled { get; private set; }
        public IReadOnlyList<InputBinding> bindings => _bindings;
        public event Action<CallbackContext> started, performed, canceled;

        public void AddBinding(string path) => _bindings.Add(new InputBinding(path));
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;

        /// <summary>Fires started then performed now.</summary>
        public void Trigger()
        {
            started?.Invoke(new CallbackContext(this));
            performed?.Invoke(new CallbackContext(this));
        }

        /// <summary>"F1", "Left Alt", "Right Button"...; several bindings are joined with " | ".</summary>
        public string GetBindingDisplayString(InputBinding.DisplayStringOptions options = 0) =>
            string.Join(" | ", _bindings.Select(b => Display(Control(b.path))).Where(s => s.Length > 0));

        /// <summary>
        /// Display strings here come only from the last segment of the binding path, and the
        /// options argument is ignored; Unity takes each control's display name from its device
        /// layout and applies the options.
        /// </summary>
        static string Control(string path) => path == null ? "" : path.Substring(path.LastIndexOf('/') + 1);

        static string Display(string control) =>
            string.Concat(control.Select((c, i) => i == 0 ? char.ToUpperInvariant(c).ToString() : char.IsUpper(c) ? " " + c : c.ToString()));

        static readonly Dictionary<string, KeyCode> Names = new(StringComparer.OrdinalIgnoreCase)
        {
            ["enter"] = KeyCode.Return, ["numpadEnter"] = KeyCode.KeypadEnter, ["leftCtrl"] = KeyCode.LeftControl,
            ["rightCtrl"] = KeyCode.RightControl, ["ctrl"] = KeyCode.LeftControl, ["alt"] = KeyCode.LeftAlt,
            ["shift"] = KeyCode.LeftShift, ["backquote"] = KeyCode.BackQuote, ["printScreen"] = KeyCode.Print,
        };

        /// <summary>Whether the binding's key or mouse button is held, went down or went up this frame.</summary>
        static (bool Down, bool Up) Edges(string path)
        {
            string control = Control(path);
            if (path.StartsWith("<Mouse>", StringComparison.OrdinalIgnoreCase))
            {
                // Only the left, right and middle buttons are recognised here, so any other mouse
                // binding never fires, unlike in Unity, where controls such as the side buttons
                // do.
                int button = control switch { "leftButton" => 0, "rightButton" => 1, "middleButton" => 2, _ => -1 };
                return button < 0 ? default : (InputState.ButtonDown(button), InputState.ButtonUp(button));
            }
            KeyCode key;
            if (Names.TryGetValue(control, out KeyCode named)) key = named;
            else if (control.StartsWith("digit", StringComparison.OrdinalIgnoreCase)) Enum.TryParse("Alpha" + control.Substring(5), true, out key);
            else if (control.StartsWith("numpad", StringComparison.OrdinalIgnoreCase)) Enum.TryParse("Keypad" + control.Substring(6), true, out key);
            else if (!Enum.TryParse(control, true, out key)) return default;
            return key == KeyCode.None ? default : (InputState.WentDown(key), InputState.WentUp(key));
        }

        /// <summary>A new game: the last one's actions fire no more.</summary>
        internal static void ForgetAll()
        {
            lock (All) All.Clear();
        }

        /// <summary>The input system's update: fires the enabled actions whose bindings changed this frame.</summary>
        internal static void UpdateAll()
        {
            InputAction[] live;
            lock (All)
            {
                All.RemoveAll(w => !w.TryGetTarget(out _));
                live = All.Select(w => w.TryGetTarget(out var a) ? a : null).Where(a => a != null && a.enabled).ToArray();
            }
            foreach (InputAction action in live)
            {
                bool down = false, up = false;
                foreach (InputBinding b in action._bindings)
                {
                    var (d, u) = Edges(b.path ?? "");
                    down |= d; up |= u;
                }
                if (down) action.Trigger();
                if (up) action.canceled?.Invoke(new CallbackContext(action));
            }
        }

        public partial struct CallbackContext
        {
            internal CallbackContext(InputAction action) { this.action = action; }
            public InputAction action { get; }
        }
    }

    public partial class InputActionMap
    {
        readonly List<InputAction> _actions = new();
        public InputActionMap(string name = null) { this.name = name; }
        public string name { get; }
        public IReadOnlyList<InputAction> actions => _actions;

        public InputAction AddAction(string name, string binding = null)
        {
            var action = new InputAction(name, binding);
            _actions.Add(action);
            return action;
        }

        public void Enable() { foreach (var a in _actions) a.Enable(); }
        public void Disable() { foreach (var a in _actions) a.Disable(); }
    }
}
