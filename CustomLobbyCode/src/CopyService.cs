/*
 * Performs the two copies a button press can trigger and owns the state they share. Execute runs
 * the formatted path: settings resolution, the cached rundown index, one snapshot of the game,
 * attribution, formatting and then the clipboard write. ExecuteRawLobbyId copies the normalised id
 * alone. Both paths read the current clipboard first and write only when the attempt asks for it.
 * A write that throws returns a Failed attempt, which leaves the press to the game.
 */
namespace CustomLobbyCode;

using System;
using BepInEx;
using BepInEx.Logging;
using CustomLobbyCode.Core;

/// <summary>
/// The wiring from a resolved template plus the live lobby state to the
/// clipboard: resolve the template, read the lobby and rundown state once,
/// attribute the rundown against the scanned rundown index, format the
/// template, and write the result to the clipboard when the press policy
/// asks for it.
/// </summary>
internal sealed class CopyService
{
    private readonly LobbyCodeSettingsStore _store;
    private readonly RundownIndexCache _index;
    private readonly ManualLogSource? _log;
    /// <summary>
    /// Set by the first non-empty warning list, so index warnings reach the log once per service
    /// instance, even across rescans.
    /// </summary>
    private bool _indexWarned;
    /// <summary>
    /// Key of the last logged outcome, shared by both copy paths. An identical key suppresses the
    /// log line, so repeated presses with the same result log once. The raw path prefixes its key
    /// with raw| so it never equals a key from the formatted path.
    /// </summary>
    private string _lastState = string.Empty;

    public CopyService(string configPath, ManualLogSource? log)
    {
        _store = new LobbyCodeSettingsStore(configPath);
        _log = log;
        // The index scans the BepInEx plugin folder. The 60-second age is only a starting value,
        // because Execute overwrites MaxAge from settings on every call.
        _index = new RundownIndexCache(() => RundownIndex.Scan(new[] { Paths.PluginPath }), TimeSpan.FromSeconds(60));
    }

    public LobbyCodeSettingsStore Store => _store;

    public CopyAttempt Execute()
    {
        LobbyCodeResolution resolution = _store.Resolve();
        // Clamped to at least one second: a configured 0 or -5 becomes 1 s, while 90 stays 90 s.
        _index.MaxAge = TimeSpan.FromSeconds(Math.Max(1, resolution.Settings.RundownIndexCacheSeconds));
        RundownIndex index = _index.Get();

        if (!_indexWarned && index.Warnings.Count > 0)
        {
            _indexWarned = true;
            _log?.LogWarning("Rundown index warnings: " + string.Join(" | ", index.Warnings));
        }

        LobbySnapshot snapshot = GameProbe.ReadSnapshot();
        RundownAttribution attribution = RundownAttributionPolicy.Attribute(snapshot, index.Declarations);

        LobbyFormatResult formatted = LobbyFormatter.Format(
            resolution.Template,
            snapshot,
            attribution,
            resolution.Settings.ResolveRundownToken);

        // A failed clipboard read leaves currentBuffer null, and PressPolicy receives that null as
        // it is.
        string? currentBuffer = null;

        try
        {
            currentBuffer = UnityEngine.GUIUtility.systemCopyBuffer;
        }
        catch (Exception)
        {
        }

        // PressPolicy gets the formatted result and what the clipboard already holds; the attempt
        // it returns decides whether to write.
        CopyAttempt attempt = PressPolicy.Decide(true, formatted, currentBuffer);

        if (attempt.ShouldWrite)
        {
            try
            {
                UnityEngine.GUIUtility.systemCopyBuffer = attempt.Text;
            }
            catch (Exception exception)
            {
                _log?.LogWarning("Clipboard write failed (" + exception.GetType().Name +
                    "); the game's own copy is left untouched.");
                // A failed write returns Failed with empty text and skips LogOutcome, so the
                // game's handler runs.
                return new CopyAttempt(CopyAttemptKind.Failed, string.Empty);
            }
        }

        LogOutcome(attempt, attribution, resolution, formatted);
        return attempt;
    }

    /// <summary>
    /// The raw lobby-id fast path: Shift + Copy Lobby ID copies the bare,
    /// normalized lobby identifier and bypasses the template entirely.
    /// </summary>
    public CopyAttempt ExecuteRawLobbyId()
    {
        string? raw = null;

        try
        {
            raw = GameProbe.ReadLobbyIdText();
        }
        catch (Exception)
        {
            raw = null;
        }

        if (!RawLobbyIdCopy.TryNormalize(raw, out string normalized))
            return new CopyAttempt(CopyAttemptKind.NoLobbyId, string.Empty);

        string? currentBuffer = null;

        try
        {
            currentBuffer = UnityEngine.GUIUtility.systemCopyBuffer;
        }
        catch (Exception)
        {
        }

        // Ordinal comparison. An id already on the clipboard gives IdenticalClipboard; anything
        // else, including an unreadable clipboard (null), gives Wrote.
        CopyAttempt verdict = string.Equals(currentBuffer, normalized, StringComparison.Ordinal)
            ? new CopyAttempt(CopyAttemptKind.IdenticalClipboard, normalized)
            : new CopyAttempt(CopyAttemptKind.Wrote, normalized);

        if (verdict.ShouldWrite)
        {
            try
            {
                UnityEngine.GUIUtility.systemCopyBuffer = normalized;
            }
            catch (Exception exception)
            {
                _log?.LogWarning("Clipboard write failed (" + exception.GetType().Name +
                    "); the game's own copy is left untouched.");
                return new CopyAttempt(CopyAttemptKind.Failed, string.Empty);
            }
        }

        LogRawOutcome(verdict);
        return verdict;
    }

    private void LogOutcome(
        CopyAttempt attempt,
        RundownAttribution attribution,
        LobbyCodeResolution resolution,
        LobbyFormatResult formatted)
    {
        if (_log is null)
            return;

        if (!resolution.Settings.LogCopyResult)
            return;

        // A consumed outcome is keyed on kind, length, attribution, template status and source,
        // unresolved count, detail and the native-paste check, so a change in any of these logs
        // again.
        if (attempt.Consumed)
        {
            // Records whether NativePasteCheck accepts the copied text as a bare lobby id.
            bool nativePasteRecognized = NativePasteCheck.Recognises(attempt.Text);

            string state = attempt.Kind + "|" + attempt.Text.Length + "|" + attribution.Kind + "|"
                + resolution.Status + "|" + (resolution.IsOwnConfig ? "own cfg" : "built-in default") + "|"
                + formatted.UnresolvedTokens.Count + "|" + resolution.Detail + "|" + nativePasteRecognized;

            if (string.Equals(state, _lastState, StringComparison.Ordinal))
                return;

            _lastState = state;

            _log.LogInfo("Copy button consumed: " + attempt.Kind + ", " + attempt.Text.Length + " chars, rundown=" +
                attribution.Kind + ", template=" + resolution.Status + ", source=" + (resolution.IsOwnConfig ? "own cfg" : "built-in default") +
                ", unresolved=" + formatted.UnresolvedTokens.Count + ", nativePaste=" + (nativePasteRecognized ? "recognised" : "not a bare lobby id") +
                ", detail=" + resolution.Detail);
        }
        else
        {
            // A non-consumed outcome is keyed on its kind alone, so a change in detail alone does
            // not log again.
            string state = attempt.Kind.ToString();

            if (string.Equals(state, _lastState, StringComparison.Ordinal))
                return;

            _lastState = state;
            _log.LogInfo("Copy button not consumed (" + attempt.Kind + "); the game's own copy runs unchanged." +
                (resolution.Detail.Length == 0 ? string.Empty : " detail=" + resolution.Detail));
        }
    }

    /// <summary>
    /// This is not gated by LogCopyResult; only a missing log source or a repeated key suppresses
    /// it.
    /// </summary>
    private void LogRawOutcome(CopyAttempt attempt)
    {
        if (_log is null)
            return;

        bool nativePasteRecognized = NativePasteCheck.Recognises(attempt.Text);

        string state = "raw|" + attempt.Kind + "|" + attempt.Text.Length + "|" + nativePasteRecognized;

        if (string.Equals(state, _lastState, StringComparison.Ordinal))
            return;

        _lastState = state;

        _log.LogInfo("Copy button consumed (bare lobby id): " + attempt.Kind + ", " + attempt.Text.Length +
            " chars, nativePaste=" + (nativePasteRecognized ? "recognised" : "not a bare lobby id"));
    }
}
