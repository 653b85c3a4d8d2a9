// Stand-in for Unity's UI Toolkit controls (UnityEngine.UIElements): Label, Button, fields, sliders, lists,
// GenericDropdownMenu. Values notify ChangeEvent callbacks as Unity does once an element is in a panel.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum DropdownMenuSizeMode { Auto, Content, Fixed }
    public enum SelectionType { None, Single, Multiple }

    public partial interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static partial class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler handler) return false;
            handler.RegisterCallback(callback);
            return true;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler handler) return false;
            handler.UnregisterCallback(callback);
            return true;
        }
    }

    public partial class TemplateContainer : VisualElement { }
    public partial class ScrollView : VisualElement { }

    public partial class TextElement : VisualElement
    {
        internal string _text = "", TextKey;
        public string text { get => _text; set { _text = value ?? ""; TextKey = null; } }
        internal override void Localize(bool again)
        {
            base.Localize(again);
            Stubs.Panels.Localize(ref _text, ref TextKey, again);
        }
    }

    public partial class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public partial class Button : TextElement
    {
        public Button() { focusable = true; }
        public Button(Action clickEvent) : this() { clicked += clickEvent; }
        public event Action clicked;
        /// <summary>What a click does: ClickEvent to the callbacks, then <see cref="clicked"/>.</summary>
        internal void Click()
        {
            SendEvent(new ClickEvent());
            clicked?.Invoke();
        }
    }

    /// <summary>A labelled control holding a value; setting <see cref="value"/> sends ChangeEvent once in a panel.</summary>
    public abstract partial class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        TValueType _value;
        internal string _label, LabelKey;

        protected BaseField(string label) { focusable = true; _label = label; }

        public string label { get => _label; set { _label = value; LabelKey = null; } }

        public virtual TValueType value
        {
            get => _value;
            set
            {
                TValueType previous = _value;
                SetValueWithoutNotify(value);
                if (EqualityComparer<TValueType>.Default.Equals(previous, _value) || panel == null) return;
                SendEvent(ChangeEvent<TValueType>.GetPooled(previous, _value));
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => _value = Coerce(newValue);
        protected virtual TValueType Coerce(TValueType v) => v;

        internal override void Localize(bool again)
        {
            base.Localize(again);
            Stubs.Panels.Localize(ref _label, ref LabelKey, again);
        }
    }

    public partial class Toggle : BaseField<bool>
    {
        public Toggle() : this(null) { }
        public Toggle(string label) : base(label) { }
        public string text { get; set; }
    }

    public partial class TextField : BaseField<string>
    {
        public TextField() : this(null) { }
        public TextField(string label) : base(label) { SetValueWithoutNotify(""); }
        public bool isDelayed { get; set; }
    }

    public partial class FloatField : BaseField<float>
    {
        public FloatField() : this(null) { }
        public FloatField(string label) : base(label) { }
    }

    public abstract partial class BaseSlider<T> : BaseField<T> where T : IComparable<T>
    {
        T _low, _high;
        protected BaseSlider(string label, T start, T end) : base(label) { _low = start; _high = end; SetValueWithoutNotify(value); }
        public T lowValue { get => _low; set { _low = value; SetValueWithoutNotify(this.value); } }
        public T highValue { get => _high; set { _high = value; SetValueWithoutNotify(this.value); } }
        public bool showInputField { get; set; }

        protected override T Coerce(T v)
        {
            T min = _low.CompareTo(_high) <= 0 ? _low : _high, max = _low.CompareTo(_high) <= 0 ? _high : _low;
            return v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v;
        }
    }

    public partial class Slider : BaseSlider<float>
    {
        public Slider() : this(null) { }
        public Slider(float start, float end) : this(null, start, end) { }
        public Slider(string label, float start = 0f, float end = 10f) : base(label, start, end) { }
    }

    /// <summary>Makes one row per item of <see cref="itemsSource"/> with makeItem/bindItem; selection by index.</summary>
    public partial class ListView : VisualElement
    {
        IList _items;
        int _selected = -1;
        public ListView() { focusable = true; }
        public IList itemsSource { get => _items; set { _items = value; RefreshItems(); } }
        public Func<VisualElement> makeItem { get; set; }
        public Action<VisualElement, int> bindItem { get; set; }
        public float fixedItemHeight { get; set; } = 22f;
        public SelectionType selectionType { get; set; } = SelectionType.Single;
        public event Action<IEnumerable<object>> selectionChanged;

        public int selectedIndex
        {
            get => _selected;
            set
            {
                int index = _items == null || value < 0 || value >= _items.Count || selectionType == SelectionType.None ? -1 : value;
                if (index == _selected) return;
                _selected = index;
                selectionChanged?.Invoke(index < 0 ? Array.Empty<object>() : new[] { _items[index] });
            }
        }

        public void RefreshItems()
        {
            Clear();
            if (_items == null || makeItem == null) return;
            // Unlike Unity's ListView, which adds rows to an inner scroll container and creates
            // only as many as are visible, recycling them as the list scrolls, this stub builds
            // and binds one row per item as a direct child of the list. That happens on each
            // refresh, after every earlier row has been removed.
            for (int i = 0; i < _items.Count; i++)
            {
                VisualElement row = makeItem();
                bindItem?.Invoke(row, i);
                Add(row);
            }
            if (_selected >= _items.Count) selectedIndex = -1;
        }
    }

    /// <summary>A pop-up menu; DropDown makes it the open menu (Stubs.Panels.OpenMenu) for the host to choose from.</summary>
    public partial class GenericDropdownMenu
    {
        public partial class Item
        {
            public string Text { get; internal set; }
            public bool Checked { get; internal set; }
            public bool Enabled { get; internal set; }
            public bool Separator { get; internal set; }
            internal Action Action;
        }

        public readonly List<Item> Items = new();
        public Rect Position { get; private set; }
        public VisualElement Target { get; private set; }

        public void AddItem(string itemName, bool isChecked, Action action) =>
            Items.Add(new Item { Text = itemName, Checked = isChecked, Enabled = true, Action = action });

        public void AddDisabledItem(string itemName, bool isChecked) =>
            Items.Add(new Item { Text = itemName, Checked = isChecked });

        public void AddSeparator(string path) => Items.Add(new Item { Text = path, Separator = true });

        public void DropDown(Rect position, VisualElement targetElement, DropdownMenuSizeMode dropdownMenuSizeMode = DropdownMenuSizeMode.Auto)
        {
            Position = position;
            Target = targetElement;
            Stubs.Panels.OpenMenu = this;
        }

        internal IEnumerable<string> Describe() => Items.Select(i =>
            i.Separator ? "  ----" : "  " + (i.Checked ? "[x] " : "") + i.Text + (i.Enabled ? "" : " (disabled)"));
    }
}
