// Stand-in for UitkForKsp2's controls (UitkForKsp2.Controls): Selector, ColorPicker, AppShell, Tooltip.
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace UitkForKsp2.Controls
{
    /// <summary>Picks one of its choices; the value is the choice's index.</summary>
    public partial class Selector : BaseField<int>
    {
        string[] _choices = Array.Empty<string>();
        public Selector() : base(null) { }
        public string Label { get => label; set => label = value; }
        public bool ShowLimiterButtons { get; set; } = true;
        public UnityEngine.UIElements.Label ValueLabel { get; } = new UnityEngine.UIElements.Label();
        internal string[] Choices => _choices;

        public void SetChoices(string[] choices)
        {
            _choices = choices ?? Array.Empty<string>();
            SetValueWithoutNotify(value);
        }

        public override void SetValueWithoutNotify(int newValue)
        {
            base.SetValueWithoutNotify(newValue);
            if (value >= 0 && value < _choices.Length) ValueLabel.text = _choices[value];
        }

        protected override int Coerce(int v) => _choices.Length == 0 ? v : Math.Clamp(v, 0, _choices.Length - 1);
    }

    public partial class ColorPicker : BaseField<Color>
    {
        public ColorPicker() : base(null) { SetValueWithoutNotify(Color.white); }
    }

    /// <summary>A window frame: a title label and a close button ("×", named "close") come before the content.</summary>
    public partial class AppShell : VisualElement
    {
        readonly UnityEngine.UIElements.Label _title = new UnityEngine.UIElements.Label { name = "title" };

        public AppShell()
        {
            _title.AddToClassList("app-shell__title");
            Add(_title);
            var close = new Button(() => CloseClicked?.Invoke()) { name = "close", text = "×" };
            close.AddToClassList("app-shell__close");
            Add(close);
        }

        public string Title { get => _title.text; set => _title.text = value; }
        public event Action CloseClicked;
    }

    /// <summary>Shows the hovered element's tooltip (see TooltipManipulator); hidden until then.</summary>
    public partial class Tooltip : UnityEngine.UIElements.Label
    {
        public Tooltip() { style.display = DisplayStyle.None; pickingMode = PickingMode.Ignore; }
    }
}
