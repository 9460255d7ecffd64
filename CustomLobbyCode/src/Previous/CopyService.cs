/*
 * Runs one copy for one button press, synchronously on the caller's thread. Execute resolves
 * settings through the store and refreshes the rundown index through a time-limited cache whose
 * age limit comes from those settings. It then takes a lobby snapshot, attributes the rundown,
 * formats the template and lets PressPolicy decide whether to write the clipboard. A failed write
 * returns Failed at once, without reaching LogOutcome. The warning flag and the last logged
 * state persist across presses for the lifetime of the service.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using CustomLobbyCode.Core;
using UnityEngine;

namespace CustomLobbyCode.Previous
{
    /// <summary>One press: settings read, lobby read, rundown attribution, format, clipboard
    /// write. Press-triggered only - no frame loop.</summary>
    sealed class CopyService
    {
        private readonly LobbyCodeSettingsStore _store;
        private readonly RundownIndexCache _index;
        private readonly ManualLogSource _log;
        /// <summary>
        /// Set once the first index warnings are logged; this service never logs index warnings
        /// again after that.
        /// </summary>
        private bool _indexWarned;
        // Log only the outcome, and only when it changes, so repeated presses do not
        // spam the log.
        private string _lastState = string.Empty;

        public CopyService(string configPath, ManualLogSource log)
        {
            _store = new LobbyCodeSettingsStore(configPath);
            _log = log;
            // Scans the BepInEx plugin folder; the 60 s age given here is replaced on every
            // Execute by the configured value.
            _index = new RundownIndexCache(
                () => RundownIndex.Scan(new[] { Paths.PluginPath }),
                TimeSpan.FromSeconds(60));
        }

        public LobbyCodeSettingsStore Store { get { return _store; } }

        /// <summary>One press of the game's "Copy Lobby ID" button.</summary>
        public CopyAttempt Execute()
        {
            // Resolved on every press, so edits to the settings file take effect on the next press
            // without a restart.
            LobbyCodeResolution resolution = _store.Resolve();
            // The configured seconds are floored at 1: a setting of 0 or -5 gives a 1 s age, while
            // 30 gives 30 s.
            _index.MaxAge = TimeSpan.FromSeconds(Math.Max(1d, resolution.Settings.RundownIndexCacheSeconds));
            RundownIndex index = _index.Get();
            WarnOnIndexFindings(index);
            LobbySnapshot snapshot = GameProbe.ReadSnapshot();
            RundownAttribution attribution = RundownAttributionPolicy.Attribute(snapshot, index.Declarations);

            LobbyFormatResult formatted = LobbyFormatter.Format(
                resolution.Template, snapshot, attribution, resolution.Settings.ResolveRundownToken);

            string current = null;
            // The current clipboard text goes into the decision; a clipboard that cannot be read
            // is passed as null.
            try { current = GUIUtility.systemCopyBuffer; }
            catch (Exception) { }

            // The first argument is always true here; whether to write and what to write are left
            // to PressPolicy.
            CopyAttempt result = PressPolicy.Decide(true, formatted, current);
            if (result.ShouldWrite)
            {
                try
                {
                    GUIUtility.systemCopyBuffer = result.Text;
                }
                catch (Exception ex)
                {
                    // Returning before LogOutcome leaves _lastState unchanged, so the next logged
                    // outcome is compared with the one before the failure.
                    _log?.LogWarning("Clipboard write failed (" + ex.GetType().Name + "); the game's own copy is left untouched.");
                    return new CopyAttempt(CopyAttemptKind.Failed, string.Empty);
                }
            }

            LogOutcome(result, attribution, resolution, formatted);
            return result;
        }

        private void WarnOnIndexFindings(RundownIndex index)
        {
            // Warnings are reported at most once, even if the cache later rebuilds the index with
            // different ones.
            if (_indexWarned || index.Warnings.Count <= 0) return;
            _indexWarned = true;
            _log?.LogWarning("Rundown index warnings: " + string.Join(" | ", index.Warnings));
        }

        private void LogOutcome(
            CopyAttempt attempt, RundownAttribution attribution, LobbyCodeResolution resolution,
            LobbyFormatResult formatted)
        {
            if (_log == null) return;
            if (!resolution.Settings.LogCopyResult) return;
            string source = resolution.IsOwnConfig ? "own cfg" : "built-in default";
            if (attempt.Consumed)
            {
                // Every value shown in the message goes into the fingerprint, so a change to any
                // of them logs again while an identical press stays silent.
                string fingerprint = attempt.Kind + "|" + attempt.Text.Length + "|" + attribution.Kind
                    + "|" + resolution.Status + "|" + source + "|" + formatted.UnresolvedTokens.Count
                    + "|" + resolution.Detail;
                if (string.Equals(fingerprint, _lastState, StringComparison.Ordinal)) return;
                _lastState = fingerprint;
                _log.LogInfo("Copy button consumed: " + attempt.Kind + ", " + attempt.Text.Length
                    + " chars, rundown=" + attribution.Kind + ", template=" + resolution.Status
                    + ", source=" + source
                    + ", unresolved=" + formatted.UnresolvedTokens.Count
                    + ", detail=" + resolution.Detail);
                return;
            }
            // Outcomes that were not consumed are compared by kind only; the same kind with a
            // different detail is not logged again.
            string state = attempt.Kind.ToString();
            if (string.Equals(state, _lastState, StringComparison.Ordinal)) return;
            // Both branches share one state, so alternating between consumed and non-consumed
            // presses logs every press.
            _lastState = state;
            _log.LogInfo("Copy button not consumed (" + attempt.Kind
                + "); the game's own copy runs unchanged."
                + (resolution.Detail.Length == 0 ? string.Empty : " detail=" + resolution.Detail));
        }
    }
}
