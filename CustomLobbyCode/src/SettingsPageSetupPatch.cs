/*
 * After the settings page's Setup has run, hands the page to CopyButtonLocator so its copy button
 * stays recognisable later.
 */
namespace CustomLobbyCode;

using System;
using CellMenu;
using HarmonyLib;

/// <summary>
/// Companion to CopyLobbyIdButtonPressPatch.
///
/// <para>Remembers the settings page when it is set up, so the copy button it
/// holds can still be recognised when the main menu layer no longer reports
/// the page.</para>
/// </summary>
[HarmonyPatch(typeof(CM_PageSettings), nameof(CM_PageSettings.Setup), new Type[] { typeof(MainMenuGuiLayer) })]
internal static class SettingsPageSetupPatch
{
    [HarmonyPostfix]
    private static void Postfix(CM_PageSettings __instance)
    {
        // Exceptions are swallowed so a failure here never disturbs the game's own setup.
        try
        {
            CopyButtonLocator.RememberSettingsPage(__instance);
        }
        catch (Exception)
        {
        }
    }
}
