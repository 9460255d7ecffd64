/*
 * Decides what follows a button press: whether the formatted lobby code should replace the
 * clipboard. CopyButtonGate identifies the game's two copy buttons by exact pointer equality, and
 * PressPolicy.Decide turns a LobbyFormatResult and the current clipboard into a CopyAttempt. Only
 * a Ready result whose text differs from the clipboard asks for a write. Every other case leaves
 * the clipboard as it is.
 */
namespace CustomLobbyCode.Core;

/// <summary>
/// What a button press should do: may the formatted code replace whatever is about to be copied?
/// </summary>
public enum CopyAttemptKind
{
    /// <summary>The button that was pressed is neither game copy button. Not our concern; do nothing.</summary>
    NotCopyButton,

    /// <summary>
    /// Formatting produced nothing to copy (no result or no template). Leave the game's code on the clipboard.
    /// </summary>
    NoTemplate,

    /// <summary>
    /// The game exposes no lobby id. Leave the game's code on the clipboard.
    /// </summary>
    NoLobbyId,

    /// <summary>
    /// The clipboard already holds exactly this formatted text. Do not write again.
    /// </summary>
    IdenticalClipboard,

    /// <summary>Write the formatted code.</summary>
    Wrote,

    /// <summary>The clipboard write threw; the press is left to the game.</summary>
    Failed,
}

/// <summary>
/// One decision: what follows a Copy button press.
/// </summary>
public sealed class CopyAttempt
{
    /// <summary>
    /// A null text is stored as an empty string, so Text.Length is always safe to read.
    /// </summary>
    public CopyAttempt(CopyAttemptKind kind, string text)
    {
        Kind = kind;
        Text = text ?? string.Empty;
    }

    public CopyAttemptKind Kind { get; }

    /// <summary>The formatted text. Empty when nothing is to be copied.</summary>
    public string Text { get; }

    /// <summary>True when the formatted text is on the clipboard after this attempt.</summary>
    public bool Consumed => Kind == CopyAttemptKind.Wrote || Kind == CopyAttemptKind.IdenticalClipboard;

    /// <summary>
    /// Only Wrote asks for a write. IdenticalClipboard counts as consumed but needs no write.
    /// </summary>
    public bool ShouldWrite => Kind == CopyAttemptKind.Wrote;

    /// <summary>
    /// Reports only the text's length, for example "Wrote (12 chars)", so the code itself does not
    /// appear in logs.
    /// </summary>
    public override string ToString() => Kind + (Text.Length == 0 ? string.Empty : " (" + Text.Length + " chars)");
}

/// <summary>
/// The copy-button decision. Pure, so every button producer makes the same decision.
/// </summary>
public static class PressPolicy
{
    /// <summary>
    /// The checks run in order: the button first, then the presence of a result, then the outcome.
    /// </summary>
    public static CopyAttempt Decide(bool isCopyButton, LobbyFormatResult? formatted, string? currentClipboard)
    {
        if (!isCopyButton)
        {
            return new CopyAttempt(CopyAttemptKind.NotCopyButton, string.Empty);
        }

        // A missing format result is reported as NoTemplate.
        if (formatted == null)
        {
            return new CopyAttempt(CopyAttemptKind.NoTemplate, string.Empty);
        }

        switch (formatted.Outcome)
        {
            case CopyOutcome.Ready:
                // The comparison is ordinal. Text is never null, so a null clipboard always leads
                // to Wrote.
                return string.Equals(currentClipboard, formatted.Text, StringComparison.Ordinal)
                    ? new CopyAttempt(CopyAttemptKind.IdenticalClipboard, formatted.Text)
                    : new CopyAttempt(CopyAttemptKind.Wrote, formatted.Text);

            // No lobby id: the game's own code is the only valid paste.
            case CopyOutcome.NoLobbyId:
                return new CopyAttempt(CopyAttemptKind.NoLobbyId, string.Empty);

            default:    // NoTemplate, and anything unexpected: the game's code is the only safe answer.
                // Every outcome other than Ready and NoLobbyId maps to NoTemplate, with no text.
                return new CopyAttempt(CopyAttemptKind.NoTemplate, string.Empty);
        }
    }
}

/// <summary>
/// Which buttons are the game's copy buttons.
/// </summary>
public static class CopyButtonGate
{
    /// <summary>
    /// True only for a pressed object that is EXACTLY one of the two copy buttons the game resolved.
    /// A zero pointer never counts.
    /// </summary>
    public static bool IsCopyButton(long pressed, long loadoutCopyButton, long settingsCopyButton)
        => pressed != 0 && (pressed == loadoutCopyButton || pressed == settingsCopyButton);

    /// <summary>
    /// Overload with the button's enabled state: a button known to be disabled never authorises a rewrite;
    /// an unknown state does not block one.
    /// </summary>
    public static bool IsCopyButton(long pressed, long loadoutCopyButton, long settingsCopyButton, bool? buttonEnabled)
        => buttonEnabled != false && IsCopyButton(pressed, loadoutCopyButton, settingsCopyButton);
}
