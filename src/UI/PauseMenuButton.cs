/*
 * Adds a Photo Mode entry to the game's pause menu by copying one of its existing buttons, then
 * shows or hides it each time the menu opens. OnPauseMenuOpened creates the copy the first time
 * the mod is enabled while the game is in the pause-menu state, sets it active to match, and
 * renumbers the menu's entries. Create finds the menu controller, copies the template into it,
 * relabels the copy and rebinds its action to OnPressed, which resumes the game and calls the
 * open-photo-mode callback. If anything it needs is missing it logs an error and returns null, so
 * the next opening tries again.
 */
using KSP.Api.CoreTypes;
using KSP.Game;
using KSP.UI;
using KSP.UI.Binding.Core;
using UnityEngine;
using ILogger = SpaceWarp2.API.Logging.ILogger;

namespace MunShot.UI;

/// <summary>
/// A Photo Mode entry in the pause menu, copied from its "Game Statistics" button
/// & placed above it, so photo mode can be started without the appbar button or
/// the keybinding.
/// </summary>
internal sealed class PauseMenuButton
{
    private const string TemplateName = "22GameStatistics";

    private readonly System.Action _openPhotoMode;
    private readonly System.Func<bool> _modEnabled;
    private readonly ILogger _logger;
    private GameObject _button;
    /// <summary>
    /// Set on any failed Create, so the error is logged once even though creation is retried on
    /// every later opening.
    /// </summary>
    private bool _reportedMissing;

    public PauseMenuButton(System.Action openPhotoMode, System.Func<bool> modEnabled, ILogger logger)
    {
        _openPhotoMode = openPhotoMode ?? throw new System.ArgumentNullException(nameof(openPhotoMode));
        _modEnabled = modEnabled ?? throw new System.ArgumentNullException(nameof(modEnabled));
        _logger = logger ?? throw new System.ArgumentNullException(nameof(logger));
    }

    public void OnPauseMenuOpened()
    {
        // Both must hold, otherwise an existing button is hidden.
        var show = _modEnabled() && GameManager.Instance?.Game?.GlobalGameState?.GetState() == GameState.PauseMenu;

        // Only created when it is to be shown; a failed Create leaves this null, so each later
        // opening retries.
        if (_button == null && show)
        {
            _button = Create();
        }

        if (_button == null)
        {
            return; // none made
        }

        _button.SetActive(show);
        // Runs after the show or hide so that the IDs follow which entries are active right now.
        Renumber(_button.transform.parent);
    }

    /// <summary>Gives each active menu entry its place among the menu's entries as its ID.</summary>
    private static void Renumber(Transform menu)
    {
        if (menu == null)
        {
            return;
        }

        var elements = menu.GetComponentsInChildren<ESCMenuActionElements>();

        // The index counts every entry found, active or not, so a hidden one leaves a gap: with A
        // hidden, then B and C, B gets "1" and C gets "2".
        for (var i = 0; i < elements.Length; i++)
        {
            if (elements[i].gameObject.activeInHierarchy)
            {
                elements[i].SetID(i.ToString());
            }
        }
    }

    private GameObject Create()
    {
        // Inactive objects are included, so the controller is found even while its menu is hidden.
        var controller = Object.FindAnyObjectByType<ESCMenuActionElementsController>(FindObjectsInactive.Include);
        var template = controller != null ? controller.transform.Find(TemplateName) : null;

        if (template == null)
        {
            if (!_reportedMissing)
            {
                _logger.LogError(controller == null
                    ? "Photo mode: no Photo Mode button in the pause menu; the pause menu (ESCMenuActionElementsController) wasn't found."
                    : $"Photo mode: no Photo Mode button in the pause menu; its '{TemplateName}' button to copy wasn't found. Use the app tray or the keyboard shortcut.");
            }

            _reportedMissing = true;
            return null;
        }

        var button = Object.Instantiate(template.gameObject, controller.transform);
        button.name = ButtonName;
        // Taking the template's index pushes the template down by one, so the copy sits directly
        // above it.
        button.transform.SetSiblingIndex(template.GetSiblingIndex());

        var entry = button.GetComponent<ESCMenuActionElements>();
        var action = button.GetComponentInChildren<UIAction_Void_Button>();

        // Both are needed to label and wire the copy; without them it is destroyed so no half-made
        // entry stays in the menu.
        if (entry == null || action == null)
        {
            if (!_reportedMissing)
                _logger.LogError($"Photo mode: the pause menu's '{TemplateName}' button no longer has {(entry == null ? nameof(ESCMenuActionElements) : nameof(UIAction_Void_Button))}; no Photo Mode button.");
            Object.Destroy(button);
            _reportedMissing = true;
            return null;
        }

        entry.NameText = "MunShotPhotoMode";
        entry.SetLocalizedNameText("MunShotPhotoMode");

        var delegateAction = new DelegateAction();
        // OnPressed is wrapped in a DelegateAction and bound to the copied button's action,
        // replacing whatever the template ran.
        delegateAction.BindDelegate(OnPressed);
        action.BindAction(delegateAction);
        action.ActionKey = ActionKey;

        _logger.LogInfo("Photo mode: added a Photo Mode button to the pause menu.");
        return button;
    }

    private void OnPressed()
    {
        GameManager.Instance?.Game?.UI?.EscapeMenu?.ResumeGame();
        _openPhotoMode();
    }

    /// <summary>
    /// Differs from TemplateName, so a later lookup of the template by name still finds the
    /// original and not this copy.
    /// </summary>
    private const string ButtonName = "21MunShotPhotoMode";

    /// <summary>
    /// The action key the copied button is given.
    /// </summary>
    private const string ActionKey = "munShotPhotoMode";
}
