/*
 * Turns a lobby template into the text to copy. Format rejects a blank template or a missing lobby
 * id. Otherwise it builds a case-insensitive token-to-value map from the snapshot, with rich-text
 * tags stripped from the expedition display fields and the rundown attribution feeding %Rundown%.
 * It then replaces each %Name% in the template from that map. A token with no value stays in the
 * output as literal text and is listed as unresolved, while the result is still Ready.
 */
using System.Text.RegularExpressions;

namespace CustomLobbyCode.Core;

/// <summary>
/// The result of formatting a lobby code.
/// </summary>
public sealed class LobbyFormatResult
{
    /// <summary>
    /// Null text and reason become empty strings, and a null token list becomes an empty array.
    /// </summary>
    public LobbyFormatResult(
        CopyOutcome outcome,
        string text,
        string reason,
        IReadOnlyList<string> unresolvedTokens)
    {
        Outcome = outcome;
        Text = text ?? string.Empty;
        Reason = reason ?? string.Empty;
        UnresolvedTokens = unresolvedTokens ?? Array.Empty<string>();
    }

    public CopyOutcome Outcome { get; }

    /// <summary>
    /// The text to put on the clipboard. Meaningful only when <see cref="Outcome"/> is
    /// <see cref="CopyOutcome.Ready"/>.
    /// </summary>
    public string Text { get; }

    /// <summary>Why this outcome, for logs and tests.</summary>
    public string Reason { get; }

    /// <summary>Tokens the template used that could not be resolved. Empty on success.</summary>
    public IReadOnlyList<string> UnresolvedTokens { get; }

    /// <summary>
    /// True only for Ready, whatever the unresolved-token list contains.
    /// </summary>
    public bool ShouldCopy => Outcome == CopyOutcome.Ready;
}

/// <summary>
/// Produces formatted custom lobby code text from a template, a lobby snapshot, and a rundown attribution.
///
/// The formatter is pure: no game, no clipboard. It can therefore be exercised from a plain .NET test
/// project.
///
/// Tokens:
///   <list type="bullet">
///     <item><description>%LobbyID%, %OpenSlots%, %MaxPlayerSlots%, %PlayerCount%</description></item>
///     <item><description>%ExpeditionName%, %ExpeditionTier%, %ExpeditionPrefix%, %ExpeditionNumber%</description></item>
///     <item><description>%ExpeditionWithNumber%, %Expedition%, %Level%</description></item>
///     <item><description>%Rundown% (the attribution when the override is on, otherwise the block name), %RundownBlock% (literal)</description></item>
///   </list>
/// </summary>
public static class LobbyFormatter
{
    /// <summary>
    /// Rich-text tags stripped from expedition display text. A run of line-break or spacing tags becomes a
    /// single space; every other recognised tag is removed.
    /// </summary>
    private static readonly Regex ExpeditionStyle = new(
        "(?<separator>(?<![ \\t])(?:[ \\t]*</?(?:br|cr|space)(?=[\\s=/>])"
            + TagTail
            + "[ \\t]*)+)" +
        "|</?(?:a|align|allcaps|alpha|b|color|cspace|font|font-weight|gradient|i|indent|line-height" +
            "|line-indent|link|lowercase|margin|margin-left|margin-right|mark|material|mspace|nobr" +
            "|noparse|page|pos|quad|rotate|s|size|smallcaps|sprite|strikethrough|style|sub|sup|u|uppercase" +
            "|voffset|width)(?=[\\s=/>])" + TagTail +
        "|<#(?:[0-9a-f]{3,4}|[0-9a-f]{6}|[0-9a-f]{8})>",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Returns null for null or empty input. Separator tags become one space, other tags are
    /// removed, and the result is trimmed. For example, "&lt;b&gt;Alpha&lt;/b&gt;&lt;br&gt;Beta"
    /// becomes "Alpha Beta" and "A &lt;br&gt; B" becomes "A B".
    /// </summary>
    private static string? PlainExpeditionText(string? value)
        => string.IsNullOrEmpty(value)
            ? null
            : ExpeditionStyle.Replace(value, tag => tag.Groups["separator"].Success ? " " : string.Empty).Trim();

    /// <summary>
    /// This matches the rest of a tag up to '&gt;' and allows quoted attribute values that contain
    /// '&gt;'. As a const it is fixed at compile time, so ExpeditionStyle can use it even though it
    /// is declared later.
    /// </summary>
    private const string TagTail = "(?:[^<>\"']|\"[^\"<]*\"|'[^'<]*')*>";

    public static LobbyFormatResult Format(
        string? template,
        LobbySnapshot? snapshot,
        RundownAttribution? attribution,
        bool overrideRundownToken)
    {
        // A blank template and a missing lobby id both return an empty text, and PressPolicy then
        // leaves the game's code in place.
        if (string.IsNullOrWhiteSpace(template))
        {
            return new LobbyFormatResult(CopyOutcome.NoTemplate, string.Empty, "template is empty", Array.Empty<string>());
        }

        if (snapshot == null || !snapshot.HasLobbyId)
        {
            return new LobbyFormatResult(CopyOutcome.NoLobbyId, string.Empty, "the game exposes no lobby id", Array.Empty<string>());
        }

        // Keys are case-insensitive, so "%lobbyid%" in a template resolves like "%LobbyID%".
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Null and empty values are skipped, so their tokens stay literal and are reported as
        // unresolved.
        void Add(string token, string? value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                values[token] = value!;
            }
        }

        Add("%LobbyID%", snapshot.LobbyId);

        if (snapshot.MaxPlayerSlots.HasValue && snapshot.PlayerCount.HasValue)
        {
            // The value is clamped at zero. For example, a maximum of 4 with 5 players gives "0".
            Add("%OpenSlots%", Math.Max(0, snapshot.MaxPlayerSlots.Value - snapshot.PlayerCount.Value).ToString());
        }

        if (snapshot.MaxPlayerSlots.HasValue)
        {
            Add("%MaxPlayerSlots%", snapshot.MaxPlayerSlots.Value.ToString());
        }

        if (snapshot.PlayerCount.HasValue)
        {
            Add("%PlayerCount%", snapshot.PlayerCount.Value.ToString());
        }

        string? expeditionName = PlainExpeditionText(snapshot.ExpeditionName);
        string? expeditionPrefix = PlainExpeditionText(snapshot.ExpeditionPrefix);
        string? expeditionNumber = snapshot.ExpeditionNumber.HasValue
            ? snapshot.ExpeditionNumber.Value.ToString()
            : null;
        Add("%ExpeditionName%", expeditionName);
        // %RundownBlock% is the game's raw block name, with no tag stripping and no attribution
        // applied.
        Add("%RundownBlock%", snapshot.BlockName);
        // %ExpeditionTier% and %ExpeditionPrefix% always carry the same stripped prefix.
        Add("%ExpeditionTier%", expeditionPrefix);
        Add("%ExpeditionPrefix%", expeditionPrefix);
        Add("%ExpeditionNumber%", expeditionNumber);

        // The combined expedition tokens exist only when there is a prefix, so with no prefix they
        // stay unresolved.
        if (!string.IsNullOrEmpty(expeditionPrefix))
        {
            // Prefix plus number, or the prefix alone when the expedition skips its number.
            string withNumber = expeditionPrefix + expeditionNumber;
            // For example, prefix "C" and number 2 give "C2", and with SkipExpeditionNumber set
            // %Expedition% gives "C" while %ExpeditionWithNumber% stays "C2". Without a number
            // both are just "C".
            string expedition = snapshot.SkipExpeditionNumber.GetValueOrDefault() ? expeditionPrefix : withNumber;
            Add("%ExpeditionWithNumber%", withNumber);
            Add("%Expedition%", expedition);
            Add("%Level%", expedition);
        }

        // %Rundown% is the resolved attribution only when the override is on; otherwise the game's block name.
        string? rundown = null;
        // An unresolved attribution falls through to the block name even when the override is on.
        // A Vanilla attribution substitutes its fixed label.
        if (overrideRundownToken && attribution != null && attribution.IsResolved)
        {
            rundown = attribution.Display;
        }
        else if (!string.IsNullOrWhiteSpace(snapshot.BlockName))
        {
            rundown = snapshot.BlockName;
        }
        Add("%Rundown%", rundown);

        var unresolved = new List<string>();
        // For example, template "%LobbyID% %Foo%" with id 123 gives "123 %Foo%" and an unresolved
        // list of ["%Foo%"].
        string resolved = TokenPattern.Replace(
            template,
            match =>
            {
                string token = match.Value;
                if (values.TryGetValue(token, out string? value))
                {
                    return value;
                }

                // Each unresolved token is listed once, in first-seen order, with its original
                // spelling.
                if (!unresolved.Contains(token))
                {
                    unresolved.Add(token);
                }

                // Leave the literal token in the output. An unmapped token should be visible, not silently
                // turned into an empty string that changes the lobby code.
                return token;
            });

        // The whole result is trimmed, so leading or trailing template spaces are not copied.
        return new LobbyFormatResult(CopyOutcome.Ready, resolved.Trim(), "formatted", unresolved);
    }

    /// <summary>
    /// The shape of every token this formatter understands. The name is kept to letters, digits and
    /// underscores so that literal prose ("Heap %") is not taken for a token.
    /// </summary>
    private static readonly Regex TokenPattern = new(
        @"%[A-Za-z][A-Za-z0-9_]*%",
        RegexOptions.CultureInvariant);
}
