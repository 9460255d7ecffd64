/*
 * Recognises presses of the native copy-lobby-id button and swaps the game's copy for the
 * formatted description. A prefix on every menu item press asks CopyButtonLocator whether the
 * pressed item is one of the two pages' copy buttons. If it is, the prefix runs the plugin's
 * CopyService and lets the native press continue unless the attempt was consumed. A postfix on the
 * settings page's Setup stores that page, so the locator still has one when the main menu layer
 * cannot supply it. The stored page is static state shared by both patches and cleared by Reset on
 * unload.
 */
using System;
using CellMenu;
using CustomLobbyCode.Core;

namespace CustomLobbyCode.Previous
{
    /// <summary>
    /// Decides whether a pressed menu item is the native "Copy Lobby ID" button.
    ///
    /// The pressed item is compared by pointer with the instances the loadout page and the
    /// settings page keep in `m_copyLobbyIdButton`; the verdict itself, clickability
    /// included, belongs to the gate. A pressed item whose pointer cannot be read is never
    /// consumed.
    /// </summary>
    internal static class CopyButtonLocator
    {
        /// <summary>
        /// Fallback page set by the Setup postfix; it outlives individual presses and is dropped
        /// only by Reset.
        /// </summary>
        private static CM_PageSettings _settingsPage;

        /// <summary>Remembers the settings page as a fallback for when the main menu layer
        /// cannot supply it.</summary>
        public static void RememberSettingsPage(CM_PageSettings page)
        {
            if (page != null) _settingsPage = page;
        }

        /// <summary>
        /// A pointer of zero means unavailable throughout. A page that is missing or throws
        /// contributes 0, and the gate receives all three pointers plus the clickability, so it
        /// alone decides.
        /// </summary>
        public static bool IsCopyButton(CM_Item pressed)
        {
            long pressedPtr = Pointer(pressed);
            // An unreadable pressed item ends here, before either page is touched, so the press
            // stays native.
            if (pressedPtr == 0) return false;

            // The loadout page is taken from its current instance at press time.
            long loadoutPtr = 0;
            try
            {
                CM_PageLoadout loadout = CM_PageLoadout.Current;
                if (loadout != null) loadoutPtr = Pointer(loadout.m_copyLobbyIdButton);
            }
            catch (Exception) { }

            long settingsPtr = 0;
            try
            {
                // The live main menu page is preferred; the remembered one is used only when the
                // layer or its PageSettings is unavailable or throws.
                CM_PageSettings settings = LiveSettingsPage();
                if (settings != null) settingsPtr = Pointer(settings.m_copyLobbyIdButton);
            }
            catch (Exception) { }

            return CopyButtonGate.IsCopyButton(pressedPtr, loadoutPtr, settingsPtr, Clickable(pressed));
        }

        /// <summary>
        /// Has three states: true or false from the collider's enabled flag, or null when there is
        /// no collider or it cannot be read, which leaves clickability unknown to the gate.
        /// </summary>
        private static bool? Clickable(CM_Item item)
        {
            try
            {
                var collider = item.m_collider;
                if (collider == null) return null;
                return collider.enabled;
            }
            catch (Exception) { return null; }
        }

        private static CM_PageSettings LiveSettingsPage()
        {
            try
            {
                MainMenuGuiLayer mm = MainMenuGuiLayer.Current;
                if (mm != null && mm.PageSettings != null) return mm.PageSettings;
            }
            catch (Exception) { }
            return _settingsPage;
        }

        /// <summary>Cleared on plugin unload.</summary>
        public static void Reset()
        {
            _settingsPage = null;
        }

        private static long Pointer(CM_Item item)
        {
            if (item == null) return 0;
            try
            {
                // A wrapper whose native object was already collected yields 0 instead of a stale
                // address, so it cannot match a live button.
                if (item.WasCollected) return 0;
                return item.Pointer.ToInt64();
            }
            catch (Exception) { return 0; }
        }
    }

    /// <summary>
    /// The native copy button's new role: before the native press proceeds, the formatted
    /// lobby description is written to the clipboard instead of the raw lobby id. A press
    /// whose copy is consumed skips the game's own copy; everything else stays vanilla.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(CM_Item), "OnBtnPress")]
    internal static class CopyLobbyIdButtonPressPatch
    {
        /// <summary>
        /// High priority runs this prefix before normal-priority prefixes patched onto the same
        /// method.
        /// </summary>
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.High)]
        [HarmonyLib.HarmonyPrefix]
        private static bool Prefix(CM_Item __instance)
        {
            try
            {
                // Every menu item press passes through this prefix; the check runs before any
                // settings, snapshot or clipboard work.
                if (!CopyButtonLocator.IsCopyButton(__instance)) return true; // every other button stays vanilla
                CopyService service = Plugin.CopyService;
                // Null before load, after unload or after a failed hook setup; the press then
                // stays native.
                if (service == null) return true;
                CopyAttempt attempt = service.Execute();
                // Only a real copy consumes the native press; a write failure keeps the game's own copy.
                return attempt == null || !attempt.Consumed;
            }
            catch (Exception) { return true; }
        }
    }

    /// <summary>
    /// Remembers the settings page once its Setup has run.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(CM_PageSettings), "Setup")]
    internal static class SettingsPageSetupPatch
    {
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix(CM_PageSettings __instance)
        {
            // Exceptions are swallowed so that a failure here never breaks the game's own settings
            // page setup.
            try { CopyButtonLocator.RememberSettingsPage(__instance); }
            catch (Exception) { }
        }
    }
}
