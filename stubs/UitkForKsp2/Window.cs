// Stand-in for UitkForKsp2's window API (UitkForKsp2.API): Window.Create makes a GameObject with a PanelRenderer that owns one panel.
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace UitkForKsp2.API
{
    public partial class MoveOptions
    {
        public bool IsMovingEnabled { get; set; } = true;
        public bool CheckScreenBounds { get; set; } = true;
    }

    public partial class WindowOptions
    {
        public string WindowId { get; set; }
        public Transform Parent { get; set; }
        public bool IsHidingEnabled { get; set; }
        public bool UseStockScale { get; set; }
        public bool DisableGameInputForTextFields { get; set; }
        public bool BringToFrontOnPointerDown { get; set; }
        public bool BlockGameInput { get; set; }
        public MoveOptions MoveOptions { get; set; } = new MoveOptions();
    }

    public static partial class Window
    {
        /// <summary>A window whose content is a fresh copy of the UXML document.</summary>
        public static PanelRenderer Create(WindowOptions options, VisualTreeAsset uxml) =>
            Create(options, (VisualElement)(uxml ?? throw new ArgumentNullException(nameof(uxml))).Instantiate());

        /// <summary>A window around the given element.</summary>
        public static PanelRenderer Create(WindowOptions options, VisualElement content)
        {
            if (content == null) throw new ArgumentNullException(nameof(content));
            var go = new GameObject(options?.WindowId ?? "Window");
            if (options?.Parent != null) go.transform.SetParent(options.Parent, false);
            var renderer = go.AddComponent<PanelRenderer>();
            renderer.Init(options ?? new WindowOptions(), content);
            return renderer;
        }
    }

    /// <summary>
    /// Shows one window: panel.visualTree (the screen) ⊃ window root (named after the window id, fills the screen)
    /// ⊃ content (the UXML's TemplateContainer, which fills the window, or the given element). Show/Hide (de)activate
    /// the GameObject; a hidden panel keeps its tree but is not displayed or picked.
    /// </summary>
    public partial class PanelRenderer : MonoBehaviour
    {
        public WindowOptions Options { get; private set; }
        public IPanel panel => Panel;
        public VisualElement WindowRoot { get; private set; }
        public VisualElement Content { get; private set; }
        public bool UiSounds { get; private set; }
        internal Panel Panel;

        internal void Init(WindowOptions options, VisualElement content)
        {
            Options = options;
            Panel = new Panel(options.WindowId + " panel") { IsShown = () => this != null && gameObject.activeInHierarchy };
            WindowRoot = new VisualElement { name = options.WindowId, Fill = true };
            Content = content;
            if (content is TemplateContainer) content.Fill = true;
            WindowRoot.Add(content);
            Panel.visualTree.Add(WindowRoot);
            Stubs.Panels.Add(this);
        }

        public void OnWindowRoot(Action<VisualElement> callback) => callback?.Invoke(WindowRoot);
        public void OnPanelRoot(Action<VisualElement> callback) => callback?.Invoke(Content);

        /// <summary>Texts, labels and tooltips starting with '#' show the translation of the rest, again on a language change.</summary>
        public void EnableLocalization()
        {
            Panel.Localized = true;
            Stubs.Panels.Localize(Panel, false);
        }

        public void EnableUiSounds() => UiSounds = true;
        public void Show() => gameObject.SetActive(true);
        public void Hide() => gameObject.SetActive(false);
    }

    public static partial class VisualElementExtensions
    {
        public static void Show(this VisualElement element) => element.style.display = DisplayStyle.Flex;
        public static void Hide(this VisualElement element) => element.style.display = DisplayStyle.None;
    }
}

namespace UitkForKsp2.API.Manipulator
{
    /// <summary>Shows the target's tooltip text in the given Tooltip while the pointer is over the target.</summary>
    public partial class TooltipManipulator : UnityEngine.UIElements.Manipulator
    {
        readonly Controls.Tooltip _tooltip;
        public TooltipManipulator(Controls.Tooltip tooltip) { _tooltip = tooltip; }
        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<PointerEnterEvent>(OnEnter);
            target.RegisterCallback<PointerLeaveEvent>(OnLeave);
        }
        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<PointerEnterEvent>(OnEnter);
            target.UnregisterCallback<PointerLeaveEvent>(OnLeave);
        }
        void OnEnter(PointerEnterEvent e)
        {
            _tooltip.text = target.tooltip;
            _tooltip.style.display = string.IsNullOrEmpty(target.tooltip) ? DisplayStyle.None : DisplayStyle.Flex;
        }
        void OnLeave(PointerLeaveEvent e) => _tooltip.style.display = DisplayStyle.None;
    }
}
