// Stand-in for Unity's UI Toolkit core (UnityEngine.UIElements): element tree, classes, inline styles, events, focus,
// panels with picking, schedules and Painter2D recording; also UnityEngine.FontStyle and GUIUtility's clipboard. No layout engine: geometry comes from explicit style values.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    /// <summary>IMGUI's clipboard: holds what is copied.</summary>
    public static partial class GUIUtility
    {
        /// <summary>
        /// Unlike Unity, where this property reads and writes the system clipboard, this stub keeps
        /// the text only in this static property, so copies never leave the process and pasting
        /// from other programs has no effect.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }
}

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum WhiteSpace { Normal, NoWrap }
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum LineCap { Butt, Round }

    public partial struct Length
    {
        public float value;
        public LengthUnit unit;
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
    }

    /// <summary>Keyword Undefined means "a value is set"; Null means "not set inline", as in Unity.</summary>
    public partial struct StyleLength
    {
        public Length value;
        public StyleKeyword keyword;
        public StyleLength(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
    }

    public partial struct StyleFloat
    {
        public float value;
        public StyleKeyword keyword;
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { value = 0; keyword = k; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
    }

    public partial struct StyleColor
    {
        public Color value;
        public StyleKeyword keyword;
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
    }

    public partial struct StyleEnum<T> where T : struct
    {
        public T value;
        public StyleKeyword keyword;
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
    }

    /// <summary>The inline style (Unity's IStyle); every value starts "not set" (keyword Null).</summary>
    public partial class InlineStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; } = StyleKeyword.Null;
        public StyleEnum<Visibility> visibility { get; set; } = StyleKeyword.Null;
        public StyleEnum<Position> position { get; set; } = StyleKeyword.Null;
        public StyleLength left { get; set; } = StyleKeyword.Null;
        public StyleLength top { get; set; } = StyleKeyword.Null;
        public StyleLength width { get; set; } = StyleKeyword.Null;
        public StyleLength height { get; set; } = StyleKeyword.Null;
        public StyleLength marginTop { get; set; } = StyleKeyword.Null;
        public StyleLength marginBottom { get; set; } = StyleKeyword.Null;
        public StyleFloat opacity { get; set; } = StyleKeyword.Null;
        public StyleColor backgroundColor { get; set; } = StyleKeyword.Null;
        public StyleColor color { get; set; } = StyleKeyword.Null;
        public StyleEnum<FlexDirection> flexDirection { get; set; } = StyleKeyword.Null;
        public StyleEnum<WhiteSpace> whiteSpace { get; set; } = StyleKeyword.Null;
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; } = StyleKeyword.Null;
    }

    /// <summary>Unity's IResolvedStyle: the inline values, with defaults, and the computed geometry.</summary>
    public partial class ResolvedStyle
    {
        readonly VisualElement _e;
        internal ResolvedStyle(VisualElement e) { _e = e; }
        /// <summary>
        /// Only inline values count here: this stub has no style sheets, so a value Unity would
        /// take from USS always resolves to the default (Flex, Visible, opacity 1) unless it is set
        /// on the inline style.
        /// </summary>
        public DisplayStyle display => _e.style.display.keyword == StyleKeyword.Undefined ? _e.style.display.value : DisplayStyle.Flex;
        public Visibility visibility => _e.style.visibility.keyword == StyleKeyword.Undefined ? _e.style.visibility.value : Visibility.Visible;
        public float opacity => _e.style.opacity.keyword == StyleKeyword.Undefined ? _e.style.opacity.value : 1f;
        public float left => _e.layout.x;
        public float top => _e.layout.y;
        public float width => _e.layout.width;
        public float height => _e.layout.height;
    }

    // ---- events ----
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract partial class EventBase
    {
        public IEventHandler target { get; internal set; }
        public VisualElement currentTarget { get; internal set; }
    }

    public abstract partial class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>
        /// This stub builds a fresh event on every call instead of taking one from a pool as Unity
        /// does.
        /// </summary>
        public static T GetPooled() => new T();
    }

    public partial class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; internal set; }
        public T newValue { get; internal set; }
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue) => new ChangeEvent<T> { previousValue = previousValue, newValue = newValue };
    }

    public partial class ClickEvent : EventBase<ClickEvent> { }
    public partial class PointerEnterEvent : EventBase<PointerEnterEvent> { }
    public partial class PointerLeaveEvent : EventBase<PointerLeaveEvent> { }

    public partial interface IEventHandler { }

    public abstract partial class CallbackEventHandler : IEventHandler
    {
        readonly List<(Type Type, Delegate Callback)> _callbacks = new();

        /// <summary>
        /// This stub adds the callback again even when the same delegate is already registered for
        /// the event type, so it then runs once per registration, where Unity ignores a duplicate
        /// registration.
        /// </summary>
        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase<TEventType>, new()
            => _callbacks.Add((typeof(TEventType), callback));

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase<TEventType>, new()
        {
            int i = _callbacks.FindIndex(c => c.Type == typeof(TEventType) && Equals(c.Callback, callback));
            if (i >= 0) _callbacks.RemoveAt(i);
        }

        internal bool Handles(Type type) => _callbacks.Any(c => c.Type == type);

        internal void Invoke(EventBase evt)
        {
            foreach (var (type, callback) in _callbacks.ToArray())
                if (type == evt.GetType()) callback.DynamicInvoke(evt);
        }
    }

    public abstract partial class Focusable : CallbackEventHandler
    {
        public bool focusable { get; set; }
        public virtual void Focus() { }
        public virtual void Blur() { }
    }

    public partial class FocusController
    {
        public Focusable focusedElement { get; internal set; }
    }

    // ---- panels ----
    public partial interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        VisualElement Pick(Vector2 point);
    }

    /// <summary>One window's panel: its tree fills the screen; it is shown while <see cref="IsShown"/> says so.</summary>
    public partial class Panel : IPanel
    {
        public VisualElement visualTree { get; }
        public FocusController focusController { get; } = new FocusController();
        internal Func<bool> IsShown = () => true;
        internal bool Localized;

        public Panel(string name)
        {
            visualTree = new VisualElement { name = name };
            visualTree._panel = this;
        }

        /// <summary>The topmost pickable displayed element containing the point (panel coordinates), or null.</summary>
        public VisualElement Pick(Vector2 point) => IsShown() ? Pick(visualTree, point) : null;

        static VisualElement Pick(VisualElement e, Vector2 point)
        {
            if (!e.SelfDisplayed) return null;
            for (int i = e.childCount - 1; i >= 0; i--)
                if (Pick(e[i], point) is { } hit) return hit;
            return e.pickingMode == PickingMode.Position && e.worldBound.Contains(point) ? e : null;
        }
    }

    public static partial class RuntimePanelUtils
    {
        /// <summary>Screen pixels (top-left origin) to panel points; the panels here are unscaled.</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition;
    }

    // ---- schedule ----
    public partial class ScheduledItem
    {
        internal readonly VisualElement Element;
        internal readonly Action Action;
        internal long Due, Interval;
        public bool isActive { get; private set; }

        internal ScheduledItem(VisualElement element, Action action)
        {
            Element = element; Action = action;
            Resume();
        }

        public void ExecuteLater(long delayMs) { Resume(); Due = Stubs.Panels.NowMs + delayMs; }
        public ScheduledItem Every(long intervalMs) { Interval = intervalMs; return this; }
        public void Pause() { isActive = false; Stubs.Panels.Scheduled.Remove(this); }

        public void Resume()
        {
            if (isActive) return;
            isActive = true;
            Due = Stubs.Panels.NowMs;
            Stubs.Panels.Scheduled.Add(this);
        }
    }

    public partial class VisualElementScheduler
    {
        readonly VisualElement _e;
        internal VisualElementScheduler(VisualElement e) { _e = e; }
        public ScheduledItem Execute(Action timerUpdateEvent) => new ScheduledItem(_e, timerUpdateEvent);
    }

    // ---- manipulators and drawing ----
    public partial interface IManipulator
    {
        VisualElement target { get; set; }
    }

    public abstract partial class Manipulator : IManipulator
    {
        VisualElement _target;
        public VisualElement target
        {
            get => _target;
            set
            {
                if (_target != null) UnregisterCallbacksFromTarget();
                _target = value;
                if (_target != null) RegisterCallbacksOnTarget();
            }
        }
        protected abstract void RegisterCallbacksOnTarget();
        protected abstract void UnregisterCallbacksFromTarget();
    }

    /// <summary>Records what is drawn, one line per call (e.g. "MoveTo(10,20)", "Stroke(#FFFFFF99 1)").</summary>
    public partial class Painter2D
    {
        public readonly List<string> Calls = new();
        public Color fillColor { get; set; } = Color.white;
        public Color strokeColor { get; set; } = Color.black;
        public float lineWidth { get; set; } = 1f;
        public LineCap lineCap { get; set; }
        public void BeginPath() => Calls.Add("BeginPath");
        public void MoveTo(Vector2 p) => Calls.Add(FormattableString.Invariant($"MoveTo({p.x:0.##},{p.y:0.##})"));
        public void LineTo(Vector2 p) => Calls.Add(FormattableString.Invariant($"LineTo({p.x:0.##},{p.y:0.##})"));
        public void ClosePath() => Calls.Add("ClosePath");
        public void Fill() => Calls.Add("Fill(" + Stubs.Panels.Hex(fillColor, true) + ")");
        public void Stroke() => Calls.Add(FormattableString.Invariant($"Stroke({Stubs.Panels.Hex(strokeColor, true)} {lineWidth:0.##} {lineCap})"));
    }

    public partial class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement e) { visualElement = e; }
        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; } = new Painter2D();
    }

    // ---- the element ----
    public partial class VisualElement : Focusable
    {
        readonly List<VisualElement> _children = new();
        readonly List<string> _classes = new();
        internal readonly List<(string Property, Binding Binding)> Bindings = new();
        internal Panel _panel;
        internal bool Fill, Dirty = true;
        internal Rect PaintedRect;
        internal string TooltipKey;
        string _tooltip;
        VisualElementScheduler _schedule;
        ResolvedStyle _resolved;

        public string name { get; set; }
        public string tooltip { get => _tooltip; set { _tooltip = value; TooltipKey = null; } }
        public object dataSource { get; set; }
        public PickingMode pickingMode { get; set; }
        public InlineStyle style { get; } = new InlineStyle();
        public ResolvedStyle resolvedStyle => _resolved ??= new ResolvedStyle(this);
        public VisualElement parent { get; private set; }
        public IPanel panel { get { var e = this; while (e.parent != null) e = e.parent; return e._panel; } }
        public VisualElementScheduler schedule => _schedule ??= new VisualElementScheduler(this);
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);
        /// <summary>What the last repaint drew (filled by the UI step), for tests.</summary>
        public Painter2D LastPaint { get; internal set; }

        public event Action<MeshGenerationContext> generateVisualContent;
        internal bool Draws => generateVisualContent != null;
        internal void Paint(MeshGenerationContext context) => generateVisualContent?.Invoke(context);
        public void MarkDirtyRepaint() => Dirty = true;

        public void SetEnabled(bool value) => enabledSelf = value;
        public void SetBinding(string property, Binding binding)
        {
            Bindings.RemoveAll(b => b.Property == property);
            Bindings.Add((property, binding));
        }

        // hierarchy
        public int childCount => _children.Count;
        public VisualElement this[int index] => _children[index];
        public IEnumerable<VisualElement> Children() => _children;
        public int IndexOf(VisualElement element) => _children.IndexOf(element);
        public void Add(VisualElement child) => Insert(_children.Count, child);

        public void Insert(int index, VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            if (child.parent == this && _children.IndexOf(child) < index) index--;
            child.RemoveFromHierarchy();
            child.parent = this;
            _children.Insert(index, child);
        }

        public void Remove(VisualElement child)
        {
            if (child?.parent != this) throw new ArgumentException("Not a child of this element");
            child.RemoveFromHierarchy();
        }

        public void RemoveFromHierarchy()
        {
            if (parent == null) return;
            parent._children.Remove(this);
            parent = null;
        }

        public void Clear()
        {
            foreach (var c in _children) c.parent = null;
            _children.Clear();
        }

        public T GetFirstOfType<T>() where T : class
        {
            for (var e = this; e != null; e = e.parent) if (e is T t) return t;
            return null;
        }

        internal IEnumerable<VisualElement> SelfAndDescendants()
        {
            yield return this;
            foreach (var c in _children.ToArray())
                foreach (var d in c.SelfAndDescendants()) yield return d;
        }

        public T Q<T>(string name = null, string className = null) where T : VisualElement =>
            SelfAndDescendants().OfType<T>().FirstOrDefault(e => (name == null || e.name == name) && (className == null || e.ClassListContains(className)));

        public VisualElement Q(string name = null, string className = null) => Q<VisualElement>(name, className);

        // classes
        public IEnumerable<string> GetClasses() => _classes;
        public void AddToClassList(string className) { if (!_classes.Contains(className)) _classes.Add(className); }
        public void RemoveFromClassList(string className) => _classes.Remove(className);
        public void ClearClassList() => _classes.Clear();
        public bool ClassListContains(string className) => _classes.Contains(className);
        public void EnableInClassList(string className, bool enable) { if (enable) AddToClassList(className); else RemoveFromClassList(className); }

        public void AddManipulator(IManipulator manipulator) => manipulator.target = this;

        // geometry: explicit style values only; unset sizes are 0 except for elements that fill their parent
        public Rect layout
        {
            get
            {
                if (parent == null)
                    return _panel != null ? new Rect(0, 0, Screen.width, Screen.height) : new Rect(0, 0, Resolve(style.width, 0, 0), Resolve(style.height, 0, 0));
                Rect p = parent.layout;
                return new Rect(Resolve(style.left, p.width, 0), Resolve(style.top, p.height, 0),
                    Resolve(style.width, p.width, Fill ? p.width : 0), Resolve(style.height, p.height, Fill ? p.height : 0));
            }
        }

        public Rect worldBound
        {
            get
            {
                Rect r = layout;
                if (parent != null) { Rect p = parent.worldBound; r.x += p.x; r.y += p.y; }
                return r;
            }
        }

        /// <summary>
        /// Unity subtracts padding and border from the layout size here, but this stub always
        /// returns the full layout size at origin (0,0).
        /// </summary>
        public Rect contentRect { get { Rect r = layout; return new Rect(0, 0, r.width, r.height); } }

        static float Resolve(StyleLength s, float of, float unset) =>
            s.keyword != StyleKeyword.Undefined ? unset : s.value.unit == LengthUnit.Percent ? of * s.value.value / 100f : s.value.value;

        internal bool SelfDisplayed => resolvedStyle.display != DisplayStyle.None && resolvedStyle.visibility != Visibility.Hidden;

        /// <summary>Shown on screen: its panel is shown and neither it nor an ancestor is display:none or hidden.</summary>
        internal bool Displayed
        {
            get
            {
                for (var e = this; e != null; e = e.parent)
                {
                    if (!e.SelfDisplayed) return false;
                    if (e.parent == null) return e._panel != null && e._panel.IsShown();
                }
                return false;
            }
        }

        public override void Focus()
        {
            // Unlike Unity, no FocusEvent or BlurEvent is sent here. Only the controller's
            // focusedElement changes, and the previously focused element is overwritten without
            // being notified.
            if (focusable && enabledInHierarchy && panel is Panel p) p.focusController.focusedElement = this;
        }

        public override void Blur()
        {
            if (panel is Panel p && p.focusController.focusedElement == this) p.focusController.focusedElement = null;
        }

        /// <summary>Dispatches an event to this element, then bubbles it up through the ancestors.</summary>
        public void SendEvent(EventBase evt)
        {
            evt.target ??= this;
            // In this stub dispatch is synchronous and has no trickle-down phase. Every event,
            // PointerEnterEvent and PointerLeaveEvent included, reaches the element's own
            // callbacks and then each ancestor's in turn, even if the element is in no panel. In
            // Unity, enter and leave events do not bubble.
            for (var e = this; e != null; e = e.parent)
            {
                evt.currentTarget = e;
                e.Invoke(evt);
            }
        }

        /// <summary>Turns "#key" texts into their translation (again on a language change).</summary>
        internal virtual void Localize(bool again) => Stubs.Panels.Localize(ref _tooltip, ref TooltipKey, again);
    }
}
