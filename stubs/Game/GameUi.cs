// Stand-in for the game's UI (KSP.Game.UIManager with its part hover pass, KSP.UI views and the escape menu, outlines, UI sounds, unit symbols, global helpers).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using KSP.Api.CoreTypes;
using KSP.Messages;
using KSP.Sim.impl;
using KSP.UI;
using KSP.UI.Binding.Core;
using KSP.Utilities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace KSP.Game
{
    public partial class UIManager
    {
        readonly GameInstance _game;
        internal UIManager(GameInstance game) { _game = game; EscapeMenu = new EscapeMenu(game); }

        public ObjectOutlinesManager OutlineManager { get; } = new();
        public EscapeMenu EscapeMenu { get; }
        public UIViewController ViewController { get; } = new();
        /// <summary>How many times the mouse-over pass ran, and the vessel part it outlined last.</summary>
        public int MouseOverUpdates { get; private set; }
        public PartBehavior HoveredPart { get; private set; }

        /// <summary>Runs the game's UI pass (<see cref="LateUpdateMouseOverLogic"/>) each frame after LateUpdate.</summary>
        public static void Install() { Stubs.Engine.GameUiStep -= Step; Stubs.Engine.GameUiStep += Step; }
        static void Step() => GameManager.Instance?.Game?.UI.LateUpdateMouseOverLogic();

        /// <summary>Part hover: the vessel part under the mouse is outlined, and a change of part clears every outline first.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdateMouseOverLogic()
        {
            MouseOverUpdates++;
            var camera = _game.GraphicsManager.GetCurrentUnityCamera();
            PartBehavior part = null;
            if (camera != null && Physics.Raycast(camera.ScreenPointToRay(Stubs.InputState.MousePosition), out var hit, 10000f))
                part = hit.collider.GetComponentInParent<PartBehavior>();
            if (part == HoveredPart) return;
            OutlineManager.ClearOutlines();
            HoveredPart = part;
            if (part != null) OutlineManager.AddOutlineToObject(part.gameObject, 1);
        }
    }
}

namespace KSP
{
    /// <summary>The outline drawn around an object (by the outline manager).</summary>
    public partial class Outline : MonoBehaviour
    {
        public int ColorIndex;
    }

    public static partial class Units
    {
        public const string SymbolMeters = "m";
        public const string SymbolDegree = "°";
        public const string SymbolSeconds = "s";
    }
}

namespace KSP.Utilities
{
    public partial class ObjectOutlinesManager
    {
        readonly List<Outline> _outlines = new();

        /// <summary>The objects outlined now.</summary>
        public List<GameObject> Outlined { get { _outlines.RemoveAll(o => o == null); return _outlines.ConvertAll(o => o.gameObject); } }

        public void AddOutlineToObject(GameObject target, int colorIndex)
        {
            if (target == null) return;
            var outline = target.GetComponent<Outline>() ?? target.AddComponent<Outline>();
            outline.ColorIndex = colorIndex;
            if (!_outlines.Contains(outline)) _outlines.Add(outline);
        }

        public void ClearOutlines()
        {
            foreach (var outline in _outlines) if (outline != null) Object.DestroyImmediate(outline);
            _outlines.Clear();
        }
    }
}

namespace KSP.Audio
{
    public static partial class KSPAudioEventManager
    {
        /// <summary>How many part-highlight sounds played, and where on the screen (viewport) the last one was.</summary>
        public static int PartHighlightSounds;
        public static Vector3 LastHighlightPosition;

        public static void onVABPartHighlighted(KSP.OAB.IObjectAssemblyPart part, Vector3 viewportPosition)
        {
            PartHighlightSounds++;
            LastHighlightPosition = viewportPosition;
        }
    }
}

namespace KSP.Api.CoreTypes
{
    /// <summary>An action a UI control runs: the delegate bound to it.</summary>
    public partial class DelegateAction
    {
        Action _delegate;
        public void BindDelegate(Action action) => _delegate = action;
        public void Invoke() => _delegate?.Invoke();
    }
}

namespace KSP.UI.Binding
{
    /// <summary>A UI control bound to a game action.</summary>
    public abstract partial class UIAction : MonoBehaviour
    {
        public string ActionKey { get; set; }
    }
}

namespace KSP.UI.Binding.Core
{
    public partial class UIAction_Void_Button : KSP.UI.Binding.UIAction
    {
        DelegateAction _action;
        public void BindAction(DelegateAction action) => _action = action;
        /// <summary>The player clicks the button.</summary>
        public void Press() => _action?.Invoke();
    }
}

namespace KSP.UI
{
    public partial class UIView
    {
        public readonly string Name;
        public UIView(string name) => Name = name;
        public override string ToString() => Name;
    }

    public static partial class UIStateViews
    {
        public static readonly UIView FlightView = new("FlightView");
        public static readonly UIView PhotoModeView = new("PhotoModeView");
        public static readonly UIView UIHiddenView = new("UIHiddenView");
    }

    /// <summary>Which of the game's UI views (its HUD sets) is up.</summary>
    public partial class UIViewController
    {
        public UIView CurrentView { get; private set; } = UIStateViews.FlightView;
        public event Action<UIView> CurrentViewChanged;

        public void PushView(UIView view)
        {
            if (view == null || view == CurrentView) return;
            CurrentView = view;
            CurrentViewChanged?.Invoke(view);
        }
    }

    /// <summary>The pause menu's list of entries.</summary>
    public partial class ESCMenuActionElementsController : MonoBehaviour { }

    public partial class ESCMenuActionElements : MonoBehaviour
    {
        public string ID { get; private set; }
        public string NameText { get; set; }
        public string LocalizedNameKey { get; private set; }
        /// <summary>What the entry shows: its translated term, else its plain text.</summary>
        public string DisplayText => LocalizedNameKey != null && I2.Loc.LocalizationManager.GetTranslation(LocalizedNameKey) is { Length: > 0 } t ? t : NameText;

        public void SetID(string id) => ID = id;
        public void SetLocalizedNameText(string key) => LocalizedNameKey = key;
    }

    /// <summary>The pause (escape) menu: opening it pauses the game and puts it in the PauseMenu state.</summary>
    public partial class EscapeMenu
    {
        static readonly (string Name, string Text)[] Entries =
        {
            ("10Resume", "Resume"), ("20SaveGame", "Save Game"), ("21LoadGame", "Load Game"),
            ("22GameStatistics", "Game Statistics"), ("30Settings", "Settings"), ("40ExitToMainMenu", "Exit to Main Menu"),
        };

        readonly KSP.Game.GameInstance _game;
        GameObject _root;
        KSP.Game.GameState _before;

        internal EscapeMenu(KSP.Game.GameInstance game) => _game = game;

        public bool IsOpen => _root != null && _root.activeSelf;
        /// <summary>The keys of the entries chosen so far (other than Resume).</summary>
        public List<string> Chosen { get; } = new();

        /// <summary>The menu's objects (built hidden): a controller with one entry per action, each with its button.</summary>
        internal void Build()
        {
            if (_root != null) return;
            _root = new GameObject("EscapeMenu");
            _root.SetActive(false);
            var list = new GameObject("ActionElements");
            list.transform.SetParent(_root.transform, false);
            list.AddComponent<ESCMenuActionElementsController>();
            foreach (var (name, text) in Entries)
            {
                var entry = new GameObject(name);
                entry.transform.SetParent(list.transform, false);
                var element = entry.AddComponent<ESCMenuActionElements>();
                element.NameText = text;
                var button = new GameObject("Button");
                button.transform.SetParent(entry.transform, false);
                var action = new DelegateAction();
                var key = name.Substring(2);
                action.BindDelegate(key == "Resume" ? ResumeGame : () => Chosen.Add(key));
                var ui = button.AddComponent<UIAction_Void_Button>();
                ui.BindAction(action);
                ui.ActionKey = char.ToLowerInvariant(key[0]) + key.Substring(1);
            }
            for (int i = 0; i < Entries.Length; i++) list.transform.GetChild(i).GetComponent<ESCMenuActionElements>().SetID(i.ToString());
        }

        /// <summary>Opens the menu: pauses, enters PauseMenu (not yet announced) and publishes EscapeMenuOpenedMessage.</summary>
        internal void Open()
        {
            if (IsOpen) return;
            Build();
            _before = _game.GlobalGameState.GetState();
            _root.SetActive(true);
            _game.ViewController.SetPause(true);
            _game.GlobalGameState.SetState(KSP.Game.GameState.PauseMenu, false);
            _game.Messages.Publish(new EscapeMenuOpenedMessage());
        }

        /// <summary>Closes the menu, resumes the game and goes back to the state it was opened from.</summary>
        public void ResumeGame()
        {
            if (!IsOpen) return;
            _root.SetActive(false);
            _game.ViewController.SetPause(false);
            _game.GlobalGameState.SetState(_before, true);
        }

        /// <summary>The entries shown, in order.</summary>
        public List<ESCMenuActionElements> ShownEntries()
        {
            var shown = new List<ESCMenuActionElements>();
            if (IsOpen)
                foreach (var e in _root.GetComponentsInChildren<ESCMenuActionElements>()) shown.Add(e);
            return shown;
        }

        /// <summary>The player clicks the shown entry with that object name or text; false if there is none.</summary>
        public bool Press(string nameOrText)
        {
            foreach (var e in ShownEntries())
                if (e.name == nameOrText || e.NameText == nameOrText || e.DisplayText == nameOrText)
                {
                    var button = e.GetComponentInChildren<UIAction_Void_Button>();
                    if (button == null) return false;
                    button.Press();
                    return true;
                }
            return false;
        }
    }
}

/// <summary>The game's mouse look (turning the flight camera with the right mouse button held).</summary>
public static partial class CameraMouseLook
{
    public static bool GetMouseLook(bool includeKeyboard = false) =>
        Stubs.InputState.ButtonHeld(1) && (KSP.Game.GameManager.Instance?.Game?.CameraManager?.InputEnabled ?? false);
}

public static partial class GameObjectExtension
{
    /// <summary>Puts the object and all its children on <paramref name="layer"/>, except those on <paramref name="ignoreLayer"/>.</summary>
    public static void SetLayerRecursive(this GameObject gameObject, int layer, int ignoreLayer = -1)
    {
        foreach (var t in gameObject.GetComponentsInChildren<Transform>(true))
            if (ignoreLayer < 0 || t.gameObject.layer != ignoreLayer) t.gameObject.layer = layer;
    }
}
