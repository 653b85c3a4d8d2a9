// Stand-in for the UI Toolkit runtime of the game: the UI step (input actions, pointer hover and focus, schedules,
// bindings, localization, repaint) and the host's helpers to click, set, choose from a menu and print the screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using I2.Loc;
using UitkForKsp2.API;
using UitkForKsp2.Controls;
using UitkForKsp2.MVVM.Converters;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Stubs
{
    public static class Panels
    {
        static readonly List<PanelRenderer> Renderers = new();
        static readonly List<string> Reported = new();
        internal static readonly List<ScheduledItem> Scheduled = new();
        static VisualElement _hovered;

        /// <summary>The scheduler's clock in milliseconds: the unscaled time of the UI steps run so far.</summary>
        public static long NowMs { get; private set; }
        /// <summary>The drop-down menu last opened and not yet closed (by a choice, a click or its owner hiding).</summary>
        public static GenericDropdownMenu OpenMenu { get; internal set; }
        /// <summary>Binding problems seen so far (each also logged once as a warning).</summary>
        public static IReadOnlyList<string> Problems => Reported;

        /// <summary>Forgets all windows and runs <see cref="Step"/> in every frame's UI step.</summary>
        public static void Install()
        {
            Renderers.Clear(); Scheduled.Clear(); Reported.Clear();
            OpenMenu = null; _hovered = null; NowMs = 0;
            ConverterGroupRegistry.EnsureBuiltIns();
            Engine.UiStep -= Step;
            Engine.UiStep += Step;
            LocalizationManager.OnLocalizeEvent -= OnLanguageChanged;
            LocalizationManager.OnLocalizeEvent += OnLanguageChanged;
        }

        internal static void Add(PanelRenderer renderer) => Renderers.Add(renderer);

        public static void Step()
        {
            NowMs += (long)Math.Round(Time.unscaledDeltaTime * 1000.0);
            InputAction.UpdateAll();
            Pointer();
            foreach (ScheduledItem item in Scheduled.ToArray())
            {
                if (!item.isActive || item.Due > NowMs || item.Element.panel == null) continue;
                if (item.Interval > 0) item.Due = NowMs + item.Interval;
                else item.Pause();
                item.Action();
            }
            Sync(false);
            foreach (PanelRenderer r in Shown())
                foreach (var (e, _) in Visible(r.Panel.visualTree, 0))
                {
                    if (!e.Draws) continue;
                    Rect rect = e.worldBound;
                    if (!e.Dirty && rect.Equals(e.PaintedRect)) continue;
                    var context = new MeshGenerationContext(e);
                    e.Paint(context);
                    e.LastPaint = context.painter2D;
                    e.Dirty = false;
                    e.PaintedRect = rect;
                }
            if (OpenMenu?.Target != null && !OpenMenu.Target.Displayed) OpenMenu = null;
        }

        /// <summary>Why the last Click, Set or ChooseMenu returned false.</summary>
        public static string LastError { get; private set; }

        /// <summary>Clicks the displayed element named <paramref name="name"/>, or the one showing <paramref name="text"/> inside it.</summary>
        public static bool Click(string name, string text = null) => Try(() => DoClick(name, text));

        /// <summary>
        /// Sets a control as the player would: slider/field number, toggle (true/false/on/off), text field, selector
        /// (choice text or index), colour picker (#RRGGBB), list (item text or index). Found by name, else by its own
        /// label, else as the control after a label with that text ("Nod"), or the N-th one after it ("Nod#2").
        /// </summary>
        public static bool Set(string name, string value) => Try(() => DoSet(name, value));

        /// <summary>Chooses an enabled item of the open drop-down menu.</summary>
        public static bool ChooseMenu(string text) => Try(() => DoChooseMenu(text));

        static bool Try(Action action)
        {
            LastError = null;
            try { action(); return true; }
            catch (InvalidOperationException e) { LastError = e.Message; return false; }
        }

        static void DoClick(string name, string text)
        {
            Sync(false);
            VisualElement scope = Named(name) ?? throw new InvalidOperationException($"No element named '{name}' is shown.");
            VisualElement target = text == null ? scope
                : Visible(scope, 0).Select(v => v.E).FirstOrDefault(e => TextOf(e) == text)
                  ?? Visible(scope, 0).Select(v => v.E).FirstOrDefault(e => string.Equals(TextOf(e), text, StringComparison.OrdinalIgnoreCase))
                  ?? throw new InvalidOperationException($"Nothing showing '{text}' in '{name}'.");
            if (!target.enabledInHierarchy) throw new InvalidOperationException($"'{text ?? name}' is disabled.");
            if (target.focusable) target.Focus();
            else Blur(target.panel);
            ListView list = target.parent?.GetFirstOfType<ListView>();
            if (list != null)
            {
                VisualElement row = target;
                while (row.parent != list) row = row.parent;
                list.selectedIndex = list.IndexOf(row);
            }
            else if (target is Button button) button.Click();
            else if (target is Toggle toggle) toggle.value = !toggle.value;
            else if (target.Handles(typeof(ClickEvent))) target.SendEvent(new ClickEvent());
            else throw new InvalidOperationException($"'{text ?? name}' can't be clicked.");
            Sync(false);
        }

        static void DoSet(string name, string value)
        {
            Sync(false);
            VisualElement e = Named(name)
                ?? Shown().SelectMany(r => Visible(r.Panel.visualTree, 0)).Select(v => v.E).FirstOrDefault(x => Settable(x) && LabelOf(x) == name)
                ?? NextTo(name)
                ?? throw new InvalidOperationException($"No control named '{name}' is shown.");
            if (!e.enabledInHierarchy) throw new InvalidOperationException($"'{name}' is disabled.");
            var inv = CultureInfo.InvariantCulture;
            switch (e)
            {
                case Selector s:
                    int index = int.TryParse(value, NumberStyles.Integer, inv, out int i) ? i
                        : Array.FindIndex(s.Choices, c => string.Equals(c, value, StringComparison.OrdinalIgnoreCase));
                    if (index < 0 || index >= s.Choices.Length) throw new InvalidOperationException($"'{name}' has no choice '{value}'.");
                    s.value = index;
                    break;
                case ColorPicker c: c.value = VisualTreeAsset.ParseColor(value); break;
                case Slider s: s.value = float.Parse(value, inv); break;
                case FloatField f: f.value = float.Parse(value, inv); break;
                case Toggle t:
                    t.value = value.ToLowerInvariant() switch
                    {
                        "true" or "on" or "1" or "yes" => true,
                        "false" or "off" or "0" or "no" => false,
                        _ => throw new InvalidOperationException($"'{value}' is not on or off."),
                    };
                    break;
                case TextField t:
                    t.Focus();
                    t.value = value;
                    t.Blur();
                    break;
                case ListView l:
                    var rows = l.Children().ToList();
                    int row = int.TryParse(value, NumberStyles.Integer, inv, out int n) ? n
                        : rows.FindIndex(r => Visible(r, 0).Any(v => string.Equals(TextOf(v.E), value, StringComparison.OrdinalIgnoreCase)));
                    if (row < 0 || row >= rows.Count) throw new InvalidOperationException($"'{name}' has no item '{value}'.");
                    l.selectedIndex = row;
                    break;
                default: throw new InvalidOperationException($"'{name}' ({e.GetType().Name}) can't be set.");
            }
            Sync(false);
        }

        static void DoChooseMenu(string text)
        {
            GenericDropdownMenu menu = OpenMenu ?? throw new InvalidOperationException("No menu is open.");
            var items = menu.Items.Where(i => !i.Separator).ToList();
            var item = items.FirstOrDefault(i => i.Text == text)
                       ?? items.FirstOrDefault(i => string.Equals(i.Text, text, StringComparison.OrdinalIgnoreCase))
                       ?? throw new InvalidOperationException($"The menu has no item '{text}'.");
            if (!item.Enabled) throw new InvalidOperationException($"'{text}' is disabled.");
            OpenMenu = null;
            item.Action?.Invoke();
            Sync(false);
        }

        /// <summary>
        /// One line per displayed element of each shown window (unnamed containers and empty labels left out):
        /// Type#name "text" 'label' = value (disabled) [classes], indented by depth; then the open menu.
        /// </summary>
        public static List<string> Describe()
        {
            Sync(false);
            var lines = new List<string>();
            foreach (PanelRenderer r in Renderers.Where(r => r != null && r.Panel.IsShown()))
            {
                lines.Add("[" + r.Options.WindowId + "]");
                foreach (var (e, depth) in Visible(r.Content, 0))
                    if (Line(e) is { } line) lines.Add(new string(' ', 2 * depth) + line);
            }
            if (OpenMenu != null)
            {
                lines.Add("[menu]");
                lines.AddRange(OpenMenu.Describe());
            }
            return lines;
        }

        /// <summary>The element of a window under a panel point; the window's full-screen roots let the pointer through.</summary>
        static VisualElement Hit(PanelRenderer r, Vector2 point) =>
            r.Panel.Pick(point) is { } hit && hit != r.Panel.visualTree && hit != r.WindowRoot && !(hit == r.Content && hit is TemplateContainer) ? hit : null;

        /// <summary>The first element with that name in any window, shown or not.</summary>
        public static VisualElement Find(string name) =>
            Renderers.Where(r => r != null).Select(r => r.Panel.visualTree.Q<VisualElement>(name)).FirstOrDefault(e => e != null);

        // ---- internals ----

        static IEnumerable<PanelRenderer> Shown()
        {
            Renderers.RemoveAll(r => r == null);
            for (int i = Renderers.Count - 1; i >= 0; i--)
                if (Renderers[i].Panel.IsShown()) yield return Renderers[i];
        }

        static VisualElement Named(string name) =>
            Shown().SelectMany(r => Visible(r.Panel.visualTree, 0)).Select(v => v.E).FirstOrDefault(e => e.name == name);

        static bool Settable(VisualElement e) => e is BaseField<float> or BaseField<bool> or BaseField<string> or BaseField<int> or BaseField<Color> or ListView;

        /// <summary>"TEXT" or "TEXT#N": the first (N-th) shown control after a label showing TEXT, in the same row.</summary>
        static VisualElement NextTo(string spec)
        {
            int n = 1, hash = spec.LastIndexOf('#');
            string text = hash > 0 && int.TryParse(spec.Substring(hash + 1), out n) ? spec.Substring(0, hash) : spec;
            if (hash <= 0 || n < 1) n = 1;
            foreach (VisualElement label in Shown().SelectMany(r => Visible(r.Panel.visualTree, 0)).Select(v => v.E)
                         .Where(x => x is Label l && string.Equals(l.text, text, StringComparison.OrdinalIgnoreCase) && x.parent != null))
            {
                var after = label.parent.Children().SkipWhile(c => c != label).Skip(1).Where(c => c.SelfDisplayed && Settable(c)).ToList();
                if (after.Count >= n) return after[n - 1];
            }
            return null;
        }

        static IEnumerable<(VisualElement E, int Depth)> Visible(VisualElement e, int depth)
        {
            if (!e.SelfDisplayed) yield break;
            yield return (e, depth);
            foreach (VisualElement c in e.Children().ToArray())
                foreach (var x in Visible(c, depth + 1)) yield return x;
        }

        static string TextOf(VisualElement e) => e switch
        {
            TextElement t => t.text,
            Toggle t => string.IsNullOrEmpty(t.label) ? t.text : t.label,
            _ => LabelOf(e),
        };

        static string LabelOf(VisualElement e) => e switch
        {
            BaseField<float> f => f.label, BaseField<bool> f => f.label, BaseField<string> f => f.label,
            BaseField<int> f => f.label, BaseField<Color> f => f.label, _ => null,
        };

        static string ValueOf(VisualElement e) => e switch
        {
            Selector s => s.value >= 0 && s.value < s.Choices.Length ? $"\"{s.Choices[s.value]}\"" : s.value.ToString(CultureInfo.InvariantCulture),
            ColorPicker c => Hex(c.value, false),
            BaseField<float> f => f.value.ToString("0.###", CultureInfo.InvariantCulture),
            BaseField<bool> f => f.value ? "on" : "off",
            BaseField<string> f => "\"" + f.value + "\"",
            ListView l => l.selectedIndex < 0 ? "none" : "item " + l.selectedIndex,
            _ => null,
        };

        static string Line(VisualElement e)
        {
            string text = e is TextElement t ? t.text : e is Toggle g ? g.text : null;
            string label = LabelOf(e), value = ValueOf(e);
            bool plain = e.GetType() == typeof(VisualElement) || e is TemplateContainer || e is ScrollView;
            if (e.name == null && (plain || e is Label && string.IsNullOrEmpty(text))) return null;
            string line = e.GetType().Name + (e.name != null ? "#" + e.name : "");
            if (!string.IsNullOrEmpty(text)) line += " \"" + text + "\"";
            if (!string.IsNullOrEmpty(label)) line += " '" + label + "'";
            if (value != null) line += " = " + value;
            if (!e.enabledInHierarchy) line += " (disabled)";
            if (e.GetClasses().Any()) line += " [" + string.Join(" ", e.GetClasses()) + "]";
            return line;
        }

        /// <summary>Hover (PointerEnter/LeaveEvent), and on a button press: close the menu, move the focus.</summary>
        static void Pointer()
        {
            Vector2 mouse = InputState.MousePosition;
            var point = new Vector2(mouse.x, Screen.height - mouse.y);
            VisualElement hit = null;
            foreach (PanelRenderer r in Shown())
                if ((hit = Hit(r, point)) != null) break;
            if (hit != _hovered)
            {
                var before = Chain(_hovered);
                var after = Chain(hit);
                foreach (VisualElement e in before.Except(after)) e.Invoke(new PointerLeaveEvent { target = e, currentTarget = e });
                foreach (VisualElement e in after.Except(before)) e.Invoke(new PointerEnterEvent { target = e, currentTarget = e });
                _hovered = hit;
            }
            if (!InputState.ButtonDown(0) && !InputState.ButtonDown(1)) return;
            // Any left or right press closes the open menu, even a press over the menu, and no
            // item gets chosen; an item is chosen only through ChooseMenu, whereas Unity's
            // GenericDropdownMenu picks the item under the pointer.
            OpenMenu = null;
            foreach (PanelRenderer r in Renderers.Where(r => r != null && r.Panel != hit?.panel)) Blur(r.Panel);
            VisualElement focus = hit;
            while (focus != null && !(focus.focusable && focus.enabledInHierarchy)) focus = focus.parent;
            if (focus != null) focus.Focus();
            else Blur(hit?.panel);
        }

        static List<VisualElement> Chain(VisualElement e)
        {
            var chain = new List<VisualElement>();
            for (; e != null; e = e.parent) chain.Add(e);
            return chain;
        }

        static void Blur(IPanel panel) { if (panel != null) ((Panel)panel).focusController.focusedElement = null; }

        /// <summary>Updates every window's bindings and '#' texts; focus leaves elements no longer shown.</summary>
        static void Sync(bool relocalize)
        {
            Renderers.RemoveAll(r => r == null);
            foreach (PanelRenderer r in Renderers.ToArray())
            {
                foreach (VisualElement e in r.Panel.visualTree.SelfAndDescendants())
                {
                    if (e.Bindings.Count > 0)
                    {
                        object source = null;
                        for (VisualElement a = e; a != null && source == null; a = a.parent) source = a.dataSource;
                        foreach (var (property, binding) in e.Bindings.ToArray()) binding.Update(e, property, source, relocalize);
                    }
                    if (r.Panel.Localized) e.Localize(relocalize);
                }
                if (r.Panel.focusController.focusedElement is VisualElement f && !f.Displayed) Blur(r.Panel);
            }
        }

        internal static void Localize(Panel panel, bool again)
        {
            foreach (VisualElement e in panel.visualTree.SelfAndDescendants()) e.Localize(again);
        }

        static void OnLanguageChanged() => Sync(true);

        /// <summary>"#key" becomes the key's translation (the key itself when it has none); with again, a kept key is re-read.</summary>
        internal static void Localize(ref string value, ref string key, bool again)
        {
            if (value is { Length: > 1 } && value[0] == '#') key = value.Substring(1);
            else if (!again || key == null) return;
            value = LocalizationManager.GetTranslation(key) ?? key;
        }

        internal static void Problem(string message)
        {
            if (Reported.Contains(message)) return;
            Reported.Add(message);
            Debug.LogWarning("UI: " + message);
        }

        internal static string Hex(Color c, bool alpha)
        {
            int B(float v) => (int)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
            return "#" + B(c.r).ToString("X2") + B(c.g).ToString("X2") + B(c.b).ToString("X2") + (alpha ? B(c.a).ToString("X2") : "");
        }
    }
}
