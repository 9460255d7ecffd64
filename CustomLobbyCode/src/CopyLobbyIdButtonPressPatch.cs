/*
 * Runs first among prefixes on every CM_Item.OnBtnPress and, for a copy button, performs the copy
 * itself; holding Shift picks the bare lobby id over the formatted code.
 */
namespace CustomLobbyCode;

using System;
using CellMenu;
using CustomLobbyCode.Core;
using HarmonyLib;

/// <summary>
/// Handles presses of a copy lobby ID button before the game does.
///
/// <para>When the pressed item is one of the copy buttons, the clipboard gets
/// the formatted lobby code, or the bare lobby id while Shift is held. The
/// game's own handler is skipped only when that copy was consumed; any other
/// item, or any failure, leaves the press to the game.</para>
/// </summary>
[HarmonyPatch(typeof(CM_Item), nameof(CM_Item.OnBtnPress), new Type[] { typeof(iCellMenuInputHandler) })]
internal static class CopyLobbyIdButtonPressPatch
{
    // Returning true lets the game's handler run; returning false skips it.
    [HarmonyPriority(Priority.First)]
    [HarmonyPrefix]
    private static bool Prefix(CM_Item __instance)
    {
        try
        {
            if (!CopyButtonLocator.IsCopyButton(__instance))
                return true;

            CopyService? service = Plugin.CopyService;

            if (service is null)
                return true;

            CopyAttempt attempt = ShiftCopyKey.IsHeld()
                ? service.ExecuteRawLobbyId()
                : service.Execute();

            // The game's copy is skipped only when a non-null attempt reports Consumed. A null
            // service or a null attempt leaves the press to the game.
            return attempt is null || !attempt.Consumed;
        }
        catch (Exception)
        {
            // Any exception falls back to the game's own copy.
            return true;
        }
    }
}
