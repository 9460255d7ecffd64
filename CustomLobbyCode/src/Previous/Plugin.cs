/*
 * Builds the CopyService over a settings file in the BepInEx config folder, makes sure the file
 * exists, installs the two Harmony patches and logs the resulting template source. The patches
 * reach the service through the static Instance, so Instance is set first on load and cleared last
 * on unload. If hooking fails, the patches are rolled back and the service is dropped, which
 * leaves the button vanilla.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using CustomLobbyCode.Core;
using HarmonyLib;

namespace CustomLobbyCode.Previous
{
    /// <summary>
    /// Copies a formatted lobby description to the system clipboard when the native
    /// "Copy Lobby ID" button is pressed.
    /// </summary>
    [BepInPlugin(Guid, "Custom Lobby Code", Version)]
    public sealed class Plugin : BasePlugin
    {
        public const string Guid = "SelroTra.CustomLobbyCode";
        public const string Version = "0.2.0";

        private CopyService _copyService;
        private Harmony _harmony;

        public static Plugin Instance { get; private set; }
        /// <summary>
        /// Null before Load, after Unload or after a failed hook; the press prefix then lets the
        /// native copy run.
        /// </summary>
        internal static CopyService CopyService { get { return Instance == null ? null : Instance._copyService; } }

        public override void Load()
        {
            Instance = this;

            string configPath = Path.Combine(Paths.ConfigPath, "SelroTra.CustomLobbyCode.cfg");
            _copyService = new CopyService(configPath, Log);
            LobbyCodeSettingsStore store = _copyService.Store;

            // Three outcomes are told apart: the file was created now, creation failed (non-empty
            // LastCreateError), or neither, which is logged as an existing file.
            if (store.EnsureCreated())
            {
                Log.LogInfo("Created default configuration at " + configPath
                    + " (edit it while the game runs; every press re-reads the file).");
            }
            else if (!string.IsNullOrEmpty(store.LastCreateError))
            {
                Log.LogWarning("Configuration could not be created at " + configPath
                    + " (" + store.LastCreateError + "); the built-in default template is used until the file can be written.");
            }
            else
            {
                Log.LogInfo("Configuration: " + configPath
                    + " (hot-reloaded on every press; unknown keys such as the 0.1.x \"CopyHotkey\" are ignored and the file is never rewritten).");
            }

            try
            {
                _harmony = new Harmony(Guid);
                // Each patch class is applied separately; if either throws, the catch below
                // removes whatever this Harmony id had already patched.
                _harmony.PatchAll(typeof(CopyLobbyIdButtonPressPatch));
                _harmony.PatchAll(typeof(SettingsPageSetupPatch));
                Log.LogInfo("Hooked the native copy-lobby-id button: CM_Item.OnBtnPress (prefix) on the loadout and settings pages.");
            }
            catch (Exception ex)
            {
                try { _harmony?.UnpatchSelf(); }
                catch (Exception) { }
                _harmony = null;
                // Dropping the service makes Plugin.CopyService null, so any prefix still reached
                // leaves the press native.
                _copyService = null;
                Log.LogError("Could not hook the native copy-lobby-id button (" + ex.GetType().Name + ": " + ex.Message
                    + "); the partial hook was rolled back and the game's own copy stays untouched.");
            }

            try
            {
                // Resolved once more here only for the log line; each press resolves the settings
                // again for itself.
                LobbyCodeResolution current = store.Resolve();
                Log.LogInfo("Loaded. Template source status=" + current.Status
                    + ", kind=" + (current.IsOwnConfig ? "own cfg" : "built-in default")
                    + ", detail=" + current.Detail);
            }
            catch (Exception ex)
            {
                Log.LogWarning("Configuration status unavailable: " + ex.GetType().Name + " " + ex.Message);
            }
        }

        public override bool Unload()
        {
            // Patches are removed before the service and Instance are cleared, so no press reaches
            // a half-torn-down plugin.
            try { _harmony?.UnpatchSelf(); }
            catch (Exception) { }
            _harmony = null;
            _copyService = null;
            // Clears the remembered settings page, so no game object is held after the patches are
            // gone.
            CopyButtonLocator.Reset();
            Instance = null;
            return true;
        }
    }
}
