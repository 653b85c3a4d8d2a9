using Redux.UI.AppBar;
using SpaceWarp2.UI.API.Appbar;

namespace MunShot.UI;

/// <summary>
/// Registers the photo-mode appbar button & shows whether it's pressed.
/// </summary>
internal static class AppBarButton
{
    /// <summary>
    /// This one Id both registers the button and sets its indicator, so the two must match.
    /// </summary>
    private const string Id = "BTN-MunShot-PhotoMode";

    public static void Register(string modId, UnityEngine.Texture2D icon, System.Action<bool> onToggled)
        => Appbar.RegisterAppButton(modId, "MunShot/UI/Title", Id,
                                    Appbar.GetAppBarIconFromTexture(icon, 0, 0), onToggled);

    /// <summary>Whether the button's held down (photo mode's open).</summary>
    public static void SetPressed(bool pressed)
        => AppBar.SetAppBarButtonIndicator(Id, pressed);
}
