/*
 * Wires the mod into the plugin loader. Load creates the copy service and its settings store,
 * creates or upgrades the configuration file, installs each Harmony hook class separately, and
 * then starts the menu-text service on a main-thread component. Failures in any of these steps are
 * logged and leave the others running. Unload undoes the hooks, detaches the menu component, which
 * disposes the service and restores native texts, and clears the static instance that hooks and
 * the pump use to reach the plugin.
 */
using System.IO;
using BepInEx;
using CustomLobbyCode.Core;
using HarmonyLib;
using BepInEx.Unity.IL2CPP;
using BepInEx.Logging;
using UnityEngine;

namespace CustomLobbyCode;

/// <summary>
/// Plugin entry point. Installs the copy-lobby-id button hook and the settings-page hook,
/// each through its own Harmony instance, and starts the main-thread component that applies
/// the configured menu labels and hints.
/// </summary>
[BepInPlugin(Guid, "Custom Lobby Code", Version)]
public sealed class Plugin : BasePlugin
{
    public const string Guid = "SelroTra.CustomLobbyCode";

    public const string Version = "0.3.8";

    private readonly List<Harmony> _harmony = new();
    private CopyService? _copyService;
    private MenuTextService? _menuText;
    private bool _copyHookInstalled;
    private MenuTextPump? _menuPump;
    /// <summary>
    /// Limits pump error logging to one warning per Load, since a failing pump would otherwise warn
    /// every frame.
    /// </summary>
    private bool _reportedMenuPumpError;

    public static Plugin? Instance { get; private set; }

    /// <summary>The single copy path.</summary>
    internal static CopyService? CopyService => Instance?._copyService;

    internal void ReportMenuPumpError(Exception error)
    {
        if (_reportedMenuPumpError)
        {
            return;
        }

        _reportedMenuPumpError = true;
        Log.LogWarning($"Menu text refresh failed ({error.GetType().Name}: {error.Message}).");
    }

    public override void Load()
    {
        // Set first, so hooks and the pump can reach the plugin as soon as they run.
        Instance = this;

        // The player edits this file while the game runs; every press re-reads it.
        var configPath = Path.Combine(Paths.ConfigPath, $"{Guid}.cfg");
        _copyService = new CopyService(configPath, Log);
        // Cleared so a plugin that is loaded again reports its first pump error once more.
        _reportedMenuPumpError = false;

        var store = _copyService.Store;
        // True only when this call created the file; otherwise the store's last create error tells
        // a failed write from an existing file.
        if (store.EnsureCreated())
        {
            Log.LogInfo($"Created default configuration at {configPath} (edit it while the game runs; every press re-reads the file).");
        }
        else if (!string.IsNullOrEmpty(store.LastCreateError))
        {
            Log.LogWarning(
                $"Configuration could not be created at {configPath} ({store.LastCreateError}); the built-in default template is used until the file can be written.");
        }
        else
        {
            Log.LogInfo(
                $"Configuration: {configPath} (hot-reloaded on every press; unknown keys such as the 0.1.x \"CopyHotkey\" are ignored. " +
                "Existing lines are never rewritten: the only write this plugin makes is appending [Menu] keys a file is missing, once).");
        }

        // Before any Harmony work: a configuration missing [Menu] keys gets them appended.
        LogMenuSectionUpgrade(store);

        // Copy hook first; each hook class is installed independently.
        _copyHookInstalled = InstallHook(typeof(CopyLobbyIdButtonPressPatch));
        InstallHook(typeof(SettingsPageSetupPatch));

        if (_copyHookInstalled)
        {
            Log.LogInfo(
                "Hooked the native copy-lobby-id button: CM_Item.OnBtnPress (prefix) on " +
                "the loadout and settings pages.");
        }
        else
        {
            Log.LogError(
                "The native copy-lobby-id button could not be hooked; every press keeps the " +
                "game's own behaviour. Menu text refresh uses its own component.");
        }

        try
        {
            _menuText = new MenuTextService(store, Log);
            // The component is added to the plugin's own Unity object and receives the service
            // only after construction succeeds.
            _menuPump = AddComponent<MenuTextPump>();
            if (_menuPump == null)
            {
                throw new InvalidOperationException("Unity did not create the menu text component.");
            }

            _menuPump.Bind(_menuText);
            Log.LogInfo("Menu text uses an independent main-thread component for native labels and hints.");
        }
        catch (Exception ex)
        {
            // Undoes whatever part of the service and component was already set up before the
            // failure.
            DetachMenuText();
            Log.LogError(
                $"Menu text component could not start ({ex.GetType().Name}: {ex.Message}); the copy button hook is independent.");
        }

        try
        {
            var resolved = store.Resolve();
            Log.LogInfo(
                $"Loaded. Template source status={resolved.Status}, " +
                $"kind={(resolved.IsOwnConfig ? "own cfg" : "built-in default")}" +
                $", detail={resolved.Detail}");
            // A missing section is treated as default settings, which counts as empty in the
            // summary.
            var menuText = resolved.Settings.MenuText ?? new MenuTextSettings();
            Log.LogInfo(
                $"Menu text section: enabled={menuText.Enabled}, label overrides={menuText.Labels.Count}, " +
                $"hint overrides={menuText.Hints.Count}{(menuText.IsEmpty ? " (every button keeps the game's own text)" : string.Empty)}" +
                $", slots={MenuTextCatalog.All.Count}, copy hook={(_copyHookInstalled ? "on" : "off")}" +
                $", menu pump={(_menuPump == null ? "off" : "on")}" +
                $", file watch={(_menuText == null ? "not installed" : _menuText.IsWatching ? "on" : $"off ({_menuText.WatchError ?? "not available"})")}");
        }
        catch (Exception ex)
        {
            Log.LogWarning($"Configuration status unavailable: {ex.GetType().Name} {ex.Message}");
        }
    }

    /// <summary>
    /// Removes every hook class, detaches the menu text component and drops the copy service.
    /// </summary>
    public override bool Unload()
    {
        // Each instance holds a single hook class, so unpatching them one by one removes each
        // class even when another fails.
        for (var i = 0; i < _harmony.Count; i++)
        {
            try
            {
                _harmony[i].UnpatchSelf();
            }
            catch (Exception)
            {
                // One failing unpatch must not keep the other hook classes installed.
            }
        }

        _harmony.Clear();
        _copyService = null;
        DetachMenuText();
        // Resets the copy-button locator's state before the static instance is cleared.
        CopyButtonLocator.Reset();
        Instance = null;
        return true;
    }

    private void DetachMenuText()
    {
        var service = _menuText;
        // The field is cleared before teardown, so a failing Dispose cannot leave the plugin
        // holding a half-disposed service.
        _menuText = null;

        try
        {
            if (_menuPump != null)
            {
                // Unbinding first matters because Unity's Destroy only takes effect at the end of
                // the frame; until then LateUpdate may still run, and it must find no service.
                _menuPump.Bind(null);
                UnityEngine.Object.Destroy(_menuPump);
            }
        }
        catch (Exception ex)
        {
            Log.LogWarning($"Could not destroy menu text component: {ex.GetType().Name}");
        }

        _menuPump = null;

        try
        {
            // Dispose runs after the pump is unbound, so no tick can write text again after the
            // rollback.
            service?.Dispose();
        }
        catch (Exception)
        {
            // Dispose is intentionally idempotent; keep original Load failure dominant.
        }
    }

    /// <summary>
    /// One hook class per Harmony instance, so a class that fails to bind rolls back only itself.
    /// </summary>
    private bool InstallHook(Type patchClass)
    {
        // The instance id adds the class name to the plugin id, so each hook class patches and
        // unpatches apart from the others.
        var harmony = new Harmony(Guid + "." + patchClass.Name);
        try
        {
            harmony.PatchAll(patchClass);
            // Only instances that bound fully are recorded for Unload to remove.
            _harmony.Add(harmony);
            return true;
        }
        catch (Exception ex)
        {
            try
            {
                harmony.UnpatchSelf();
            }
            catch (Exception)
            {
                // Nothing to unpatch if binding never completed.
            }
            Log.LogError($"Hook {patchClass.Name} could not be bound ({ex.GetType().Name}: {ex.Message}); only this hook class was rolled back.");
            return false;
        }
    }

    private void LogMenuSectionUpgrade(LobbyCodeSettingsStore store)
    {
        ConfigUpgradeResult result;
        try
        {
            result = store.EnsureMenuSection();
        }
        catch (Exception ex)
        {
            // An upgrade failure must not stop the plugin from loading.
            Log.LogWarning($"Menu section upgrade skipped ({ex.GetType().Name}: {ex.Message}); the configuration file was left untouched.");
            return;
        }

        // Only the first two statuses mean the file was written; the rest leave it as it was.
        switch (result.Status)
        {
            case ConfigUpgradeStatus.Upgraded:
                Log.LogInfo(
                    $"Menu configuration upgraded at {store.ConfigPath} (added {result.AddedKeys.Count} missing key(s) and original-text comments).");
                break;
            case ConfigUpgradeStatus.LanguageCommented:
                Log.LogInfo($"Added the original Simplified Chinese menu text comments to {store.ConfigPath}.");
                break;
            case ConfigUpgradeStatus.Skipped:
            case ConfigUpgradeStatus.ExternallyChanged:
            case ConfigUpgradeStatus.Locked:
                // Nothing was written; the upgrade runs again on the next start.
                Log.LogWarning($"Menu section upgrade skipped, nothing was written ({result.Detail}).");
                break;
            case ConfigUpgradeStatus.Failed:
                Log.LogWarning($"Menu section upgrade failed ({result.Detail}).");
                break;
        }
    }
}
