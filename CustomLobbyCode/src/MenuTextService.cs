/*
 * Keeps menu buttons in step with the configuration, once per frame, and rolls them back when menu
 * text is off or the service is disposed. Each tick may re-read settings, prompted either by the
 * watcher's signal or by an interval. It may then rescan the menu when settings were reloaded, the
 * page changed or the scan policy asks. After that it syncs the label and hint channels of every
 * tracked button and releases bindings that no longer carry overridden text. The binding set, the
 * tracked list and the last settings are shared across ticks, and Dispose replays the sync with
 * disabled settings so every binding returns to its native text.
 */
using BepInEx.Logging;
using CellMenu;
using CustomLobbyCode.Core;

namespace CustomLobbyCode;

/// <summary>
/// Owns the per-button binding lifecycle, the reconcile loop and rollback. Labels and hints
/// are independent channels. <see cref="RestoreAll"/>, reached from <see cref="Dispose"/>,
/// returns every tracked button to its native text. Configuration changes arrive through
/// the file watcher; a periodic re-read is the fallback.
/// </summary>
internal sealed class MenuTextService
{
    /// <summary>
    /// Used when no watcher runs; the other interval is five times longer because the watcher's
    /// signal normally prompts reloads.
    /// </summary>
    private const long FallbackReadIntervalTicks = 10_000_000;
    private const long RecheckIntervalTicks = 50_000_000;

    /// <summary>
    /// Shared placeholder; it is never added to, because removals only happen when the list has
    /// entries and Refresh replaces the list outright.
    /// </summary>
    private static readonly List<LiveButton> Empty = new();

    private readonly MenuTextBindingSet _bindings = new();
    private readonly LobbyCodeSettingsStore _store;
    private readonly ManualLogSource? _log;
    private readonly PasteHostReader _pasteHost = new();
    private readonly ConfigFileWatcher? _watcher;

    private MenuTextSettings? _settings;
    private List<LiveButton> _live = Empty;
    private string? _lastState;
    private long _lastReadTicks;
    private long _lastScanTicks;
    // The menu layer and page seen on the previous tick.
    private (long Layer, int Page) _lastPage;
    /// <summary>
    /// Budget of watcher re-arms after transient read failures; ReloadSettings restores it to 3 on
    /// any non-transient result.
    /// </summary>
    private int _retriesLeft = MenuTextRetryPolicy.MaxAttempts;
    private bool _disposed;

    public MenuTextService(LobbyCodeSettingsStore store, ManualLogSource? log)
    {
        _store = store;
        _log = log;

        try
        {
            // A null path or a watcher that cannot start leaves _watcher null, which makes
            // IsWatching false and switches Pump to the shorter fallback interval.
            _watcher = new ConfigFileWatcher(store?.ConfigPath);
        }
        catch (Exception ex)
        {
            _log?.LogWarning(
                $"Configuration watch unavailable ({ex.GetType().Name}); the menu checks the file once per second.");
            _watcher = null;
        }
    }

    public bool IsWatching => _watcher != null && _watcher.IsWatching;

    /// <summary>The last watcher problem, for the diagnostics log.</summary>
    public string? WatchError => _watcher?.LastError;

    public void Dispose()
    {
        // Guards against a second call, because Plugin may reach Dispose both from a failed Load
        // and from Unload.
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        try
        {
            // Runs before the watcher closes and the bindings clear, because restoring needs the
            // bindings' recorded native texts.
            RestoreAll();
        }
        catch (Exception)
        {
            // Teardown is best-effort; a collected scene cannot be restored anyway.
        }

        try
        {
            _watcher?.Dispose();
        }
        catch (Exception)
        {
            // A closing watcher is not a menu-teardown outcome.
        }

        _bindings.Clear();
        _live = Empty;
        _settings = null;
    }

    /// <summary>
    /// Returns every tracked button to its native text; called from <see cref="Dispose"/>.
    /// </summary>
    private void RestoreAll()
    {
        if (_live.Count == 0)
        {
            return;
        }

        // Disabled settings turn every overridden channel into a rollback in Apply, whether or not
        // the button is still located.
        Apply(_live, new MenuTextSettings { Enabled = false });
    }

    /// <summary>
    /// One pump tick, called from <see cref="MenuTextPump"/>'s <c>LateUpdate</c> on the main thread.
    /// </summary>
    public void Pump()
    {
        if (_disposed)
        {
            return;
        }

        var now = ConfigFileWatcher.NowTicks();
        // TryTake consumes the signal only once its time has come, so a signal armed for later is
        // reported as pending rather than taken.
        var changed = _watcher?.Signal.TryTake(now) ?? false;
        var recheckInterval = IsWatching ? RecheckIntervalTicks : FallbackReadIntervalTicks;
        // Parsed as null settings, or a signal, or (interval elapsed and no signal pending); a
        // pending signal delays the periodic read. With watching on, a last read at 100,000,000
        // and now at 160,000,000, the gap of 60,000,000 reaches 50,000,000 and triggers a read. A
        // clock that moves backwards also triggers one.
        var recheck = _settings == null || changed ||
            (now < _lastReadTicks || now - _lastReadTicks >= recheckInterval) &&
            _watcher?.Signal.IsPending != true;
        if (recheck)
        {
            _lastReadTicks = now;
            ReloadSettings();
        }

        // Never null here, because ReloadSettings runs while _settings is null and always assigns
        // a value.
        var settings = _settings!;
        var wants = settings.Enabled && !settings.IsEmpty;
        (long Layer, int Page) identity = default;
        // With menu text off or empty, the layer is never touched and identity stays default, so
        // turning it back on differs from a real page identity and forces a scan.
        var layer = wants ? MenuTextLocator.CurrentPage(out identity) : null;
        var scan = wants &&
            (recheck ||
            identity != _lastPage ||
            MenuTextScanPolicy.ShouldRescan(now, _lastScanTicks));

        if (scan)
        {
            _lastScanTicks = now;
            Refresh(layer, settings);
        }

        _lastPage = identity;

        // Nothing tracked and nothing new: skips the per-button work on quiet ticks.
        if (_live.Count == 0 && !scan && !recheck)
        {
            return;
        }

        // The state log is only considered on ticks that reloaded or rescanned, not every frame.
        Apply(_live, settings, report: scan || recheck);

        if (!scan && !recheck)
        {
            return;
        }

        // A clean binding is released once it is no longer located or menu text is off.
        for (var i = _live.Count - 1; i >= 0; i--)
        {
            var live = _live[i];
            if (live.Binding.IsClean && (!wants || !live.IsLocated))
            {
                _bindings.Release(live.Slot.Key, live.Pointer);
                _live.RemoveAt(i);
            }
        }
    }

    private void Apply(IReadOnlyList<LiveButton> live, MenuTextSettings settings, bool report = false)
    {
        var failed = 0;
        for (var i = 0; i < live.Count; i++)
        {
            var button = live[i];
            // A pointer mismatch means the stored item was collected or its pointer changed, so
            // nothing is written through it.
            if (MenuTextLocator.Pointer(button.Item) != button.Pointer)
            {
                // The item behind this button changed: forget the binding and force a rescan
                // instead of writing to an object that is no longer the live one.
                button.Binding.Reset();
                if (button.IsLocated)
                {
                    button.IsLocated = false;
                    // Clearing the last scan time hands the next rescan decision back to the scan
                    // policy instead of waiting out the previous scan.
                    _lastScanTicks = 0;
                }
                continue;
            }

            try
            {
                var key = button.Slot.Key;
                // A superseded entry counts as having no rules, so it can only roll back toward
                // native text and never compete with the entry that took over its slot.
                var labelRule = !button.IsSuperseded && settings.HasRules(key, MenuTextChannel.Label);
                var hintRule = !button.IsSuperseded && settings.HasRules(key, MenuTextChannel.Hint);
                // Sync runs when the channel carries our text or a rule applies. An unlocated
                // button is written only to roll back, when menu text is off or the rule is gone.
                // Example: enabled, rule present, button unlocated gives false in the second
                // clause, so nothing is written.
                if ((button.Binding.Label.IsOverridden || (settings.Enabled && labelRule)) &&
                    (button.IsLocated || !settings.Enabled || !labelRule))
                {
                    SyncLabel(button, settings);
                }

                if ((button.Binding.Hint.IsOverridden || (settings.Enabled && hintRule)) &&
                    (button.IsLocated || !settings.Enabled || !hintRule))
                {
                    SyncHint(button, settings);
                }
            }
            catch (Exception)
            {
                // One throwing button is counted and skipped so the rest still sync; the count
                // shows up in the state log.
                failed++;
            }
        }

        if (report)
        {
            LogState(settings, live.Count, failed);
        }
    }

    private void SyncLabel(LiveButton live, MenuTextSettings settings)
    {
        CM_Item item = live.Item;
        var current = MenuTextLocator.ReadLabel(item);
        if (current == null)
        {
            return;
        }

        // Observe runs before the override lookup, because the lookup is keyed on the binding's
        // recorded native text.
        live.Binding.Label.Observe(current);

        var labelOverride = live.Binding.Label.Native == null
            ? null
            : settings.OverrideFor(live.Slot.Key, MenuTextChannel.Label, live.Binding.Label.Native);
        // The host reader is consulted only when menu text is enabled, the slot accepts a host
        // token and the override actually uses one; otherwise the plan gets the not-applicable
        // value.
        var host = settings.Enabled && live.Slot.SupportsHostToken && PasteHostToken.Uses(labelOverride)
            ? _pasteHost.Read(live.Pointer, live.Binding.Label.Native!)
            : PasteHost.NotApplicable;

        var plan = live.Binding.Label.Plan(settings.Enabled, labelOverride, host);
        if (!plan.Write)
        {
            return;
        }

        SetCaption(live, plan.Text);
        // Commit follows the write, so a throwing SetCaption leaves the binding without a record
        // of text that never reached the button.
        live.Binding.Label.Commit(plan.Text);
    }

    private void SyncHint(LiveButton live, MenuTextSettings settings)
    {
        var timed = MenuTextLocator.AsTimed(live.Slot, live.Item);
        if (timed != null)
        {
            // On timed buttons the hint is the text under the hold-to-confirm bar.
            var mesh = timed.m_holdPressInfoText;
            if (mesh == null)
            {
                return;
            }

            var current = mesh.text;
            if (current == null)
            {
                return;
            }

            live.Binding.Hint.Observe(current);
            var hintOverride = live.Binding.Hint.Native == null
                ? null
                : settings.OverrideFor(live.Slot.Key, MenuTextChannel.Hint, live.Binding.Hint.Native);
            // Hints never take a host token, so the plan receives the default host value.
            var hintPlan = live.Binding.Hint.Plan(settings.Enabled, hintOverride, default);
            if (!hintPlan.Write)
            {
                return;
            }

            mesh.text = hintPlan.Text;
            live.Binding.Hint.Commit(hintPlan.Text);
            return;
        }

        TooltipInfo? info = live.Item.TooltipInfo;
        if (info == null)
        {
            return;
        }

        var nativeHoverText = info.TooltipText;
        if (nativeHoverText == null)
        {
            return;
        }

        live.Binding.Hint.Observe(nativeHoverText);
        var overrideText = live.Binding.Hint.Native == null
            ? null
            : settings.OverrideFor(live.Slot.Key, MenuTextChannel.Hint, live.Binding.Hint.Native);
        var plan = live.Binding.Hint.Plan(settings.Enabled, overrideText, default);
        if (!plan.Write)
        {
            return;
        }

        info.TooltipText = plan.Text;
        // The edited info is assigned back to the item before the commit is recorded.
        live.Item.TooltipInfo = info;
        live.Binding.Hint.Commit(plan.Text);
    }

    private static void SetCaption(LiveButton live, string text)
    {
        // Timed buttons get the caption through their own SetText; every other item uses the base
        // item's.
        var timed = MenuTextLocator.AsTimed(live.Slot, live.Item);
        if (timed != null)
        {
            timed.SetText(text);
            return;
        }

        live.Item.SetText(text);
    }

    private void Refresh(MainMenuGuiLayer? layer, MenuTextSettings settings)
    {
        var found = MenuTextLocator.Refresh(layer, _bindings, settings);

        // Two lookups are built from this scan: the bindings found, and the slot keys that now
        // have a live item.
        var foundBindings = new HashSet<MenuTextBinding>();
        var supersededKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var button in found)
        {
            foundBindings.Add(button.Binding);
            supersededKeys.Add(button.Slot.Key);
        }

        foreach (var old in _live)
        {
            // Its binding was located again, so the entry from this scan already tracks it.
            if (foundBindings.Contains(old.Binding))
            {
                continue;
            }

            // A binding that still holds our text on the same item stays tracked, unlocated,
            // so it keeps rolling back toward the native original until it is undone.
            if (!old.Binding.IsClean && MenuTextLocator.Pointer(old.Item) == old.Pointer)
            {
                old.IsLocated = false;
                // If the same slot key was found on another item, this old entry is marked
                // superseded and may only roll back from now on.
                old.IsSuperseded |= supersededKeys.Contains(old.Slot.Key);
                found.Add(old);
                continue;
            }

            // Clean, or its item is gone: the binding is dropped from the set and is no longer
            // tracked.
            _bindings.Release(old.Slot.Key, old.Pointer);
        }

        _live = found;
    }

    private void ReloadSettings()
    {
        var status = TemplateStatus.BuiltInDefault;
        MenuTextSettings? settings = null;
        try
        {
            var resolved = _store?.Resolve();
            if (resolved != null)
            {
                status = resolved.Status;
                settings = resolved.Settings?.MenuText;
            }
        }
        catch (Exception)
        {
            // Unreadable configuration keeps the native menu; it must not tear the service
            // down on every tick.
            settings = null;
        }

        // A failed or empty read keeps the previous settings; only the very first failure falls
        // back to defaults, which enable nothing.
        _settings = settings ?? _settings ?? new MenuTextSettings();

        if (MenuTextRetryPolicy.IsTransient(status))
        {
            // A transient read failure re-arms the watcher while retries remain; any other
            // result restores the retry budget.
            if (_retriesLeft > 0)
            {
                _retriesLeft--;
                try
                {
                    // Re-arms the watcher signal 1,500,000 ticks ahead; after three transient
                    // failures in a row the budget is used up and only the interval re-read
                    // remains.
                    _watcher?.Signal.Arm(ConfigFileWatcher.NowTicks() + MenuTextRetryPolicy.RetryDelayTicks);
                }
                catch (Exception)
                {
                    // No arm: the periodic re-check still reloads the file.
                }
            }
        }
        else
        {
            _retriesLeft = MenuTextRetryPolicy.MaxAttempts;
        }
    }

    private void LogState(MenuTextSettings settings, int liveCount, int failed)
    {
        if (_log == null)
        {
            return;
        }

        // The key covers every logged value, so an unchanged state on later ticks writes nothing
        // to the log.
        var state =
            settings.Enabled + "|" + settings.Labels.Count + "|" + settings.Hints.Count + "|" +
            liveCount + "|" + failed + "|" + IsWatching + "|" + _retriesLeft;
        if (string.Equals(state, _lastState, StringComparison.Ordinal))
        {
            return;
        }

        _lastState = state;
        _log.LogInfo(
            $"Menu text: enabled={settings.Enabled}, labels={settings.Labels.Count}, " +
            $"hints={settings.Hints.Count}, tracked buttons={liveCount}" +
            (failed == 0 ? string.Empty : $", unreadable={failed}") +
            $", file watch={(IsWatching ? "on" : "off")}" +
            (WatchError == null ? string.Empty : $" ({WatchError})") +
            (_retriesLeft == MenuTextRetryPolicy.MaxAttempts
                ? string.Empty
                : $", retries left={_retriesLeft}"));
    }
}
