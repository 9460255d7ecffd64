/*
 * Decides whether a pressed menu item is one of the copy lobby ID buttons by comparing native
 * pointers. The pressed item's pointer is checked against the loadout page's button and the
 * settings page's button, both read fresh on every call. CopyButtonGate makes the final decision,
 * and it also receives whether the item's collider is enabled. The settings page captured by
 * RememberSettingsPage serves as a fallback until Reset clears it.
 */
namespace CustomLobbyCode;

using System;
using CellMenu;
using CustomLobbyCode.Core;

/// <summary>
/// Locates the two copy buttons the gate must tell apart: the in-lobby page's
/// button, and the copy button on the settings page, which is wired to the
/// same OnBtnPress.
///
/// <para>Either may be missing. The settings page is remembered at setup so
/// its button can still be found when the main menu layer no longer reports
/// the page.</para>
/// </summary>
internal static class CopyButtonLocator
{
    /// <summary>
    /// Fallback settings page; it is null until setup has run, or after Reset.
    /// </summary>
    private static CM_PageSettings? _settingsPage;

    public static void RememberSettingsPage(CM_PageSettings page)
    {
        if (page != null)
            _settingsPage = page;
    }

    public static bool IsCopyButton(CM_Item? pressed)
    {
        long id = Pointer(pressed);

        // Zero means no usable item (null, collected or unreadable), so the page lookups below are
        // skipped and the press is not treated as a copy.
        if (id == 0)
            return false;

        long loadoutButton = 0;

        // Each candidate is read in its own try, so one failing page still lets the other be
        // compared; an unreadable button stays 0.
        try
        {
            CM_PageLoadout? loadout = CM_PageLoadout.Current;
            if (loadout != null)
                loadoutButton = Pointer(loadout.m_copyLobbyIdButton);
        }
        catch (Exception)
        {
        }

        long settingsButton = 0;

        try
        {
            CM_PageSettings? settingsPage = LiveSettingsPage();
            if (settingsPage != null)
                settingsButton = Pointer(settingsPage.m_copyLobbyIdButton);
        }
        catch (Exception)
        {
        }

        return CopyButtonGate.IsCopyButton(id, loadoutButton, settingsButton, Clickable(pressed));
    }

    /// <summary>
    /// Null when the collider is missing or cannot be read, so the gate gets an unknown rather than
    /// false.
    /// </summary>
    private static bool? Clickable(CM_Item item)
    {
        try
        {
            var collider = item.m_collider;
            return collider == null ? null : collider.enabled;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The main menu layer's settings page, or the instance captured at setup
    /// when the layer does not report one.
    /// </summary>
    private static CM_PageSettings? LiveSettingsPage()
    {
        try
        {
            var layer = MainMenuGuiLayer.Current;

            if (layer is not null && layer.PageSettings != null)
                return layer.PageSettings;
        }
        catch (Exception)
        {
        }

        return _settingsPage;
    }

    public static void Reset() => _settingsPage = null;

    private static long Pointer(CM_Item? item)
    {
        if (item == null)
            return 0;

        try
        {
            // A collected wrapper yields 0 instead of a stale pointer.
            if (item.WasCollected)
                return 0;

            return item.Pointer.ToInt64();
        }
        catch (Exception)
        {
            return 0;
        }
    }
}
