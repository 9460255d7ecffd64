/*
 * Turns a user template into lobby text by replacing %Name% tokens with values from a snapshot and
 * an attribution. Format first checks the template and the lobby id. It then builds a
 * case-insensitive token table that leaves out every missing or empty value, and runs one regex
 * replace over the template. Tokens without a value stay as written and are listed in the result,
 * and expedition names and prefixes pass through PlainExpeditionText, which strips rich-text tags
 * first.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CustomLobbyCode.Core.Previous;

/// <summary>
/// Результат подстановки данных лобби в шаблон.
/// </summary>
public sealed class LobbyFormatResult
{
    public LobbyFormatResult(CopyOutcome outcome, string text,
        string reason, IReadOnlyList<string> unresolvedTokens)
    {
        Outcome = outcome;
        Text = text ?? string.Empty;
        Reason = reason ?? string.Empty;
        UnresolvedTokens = unresolvedTokens ?? Array.Empty<string>();
    }

    public CopyOutcome Outcome { get; }

    /// <summary>Готовый текст для копирования.</summary>
    public string Text { get; }

    public string Reason { get; }

    /// <summary>
    /// Токены шаблона без значения; они остаются в тексте как есть.
    /// </summary>
    public IReadOnlyList<string> UnresolvedTokens { get; }

    /// <summary>
    /// Only Ready results are copied; NoTemplate and NoLobbyId results carry empty text.
    /// </summary>
    public bool ShouldCopy => Outcome == CopyOutcome.Ready;
}

/// <summary>
/// Подставляет данные лобби в токены шаблона вида %Name%.
/// </summary>
public static class LobbyFormatter
{
    /// <summary>
    /// Matches the rest of a tag up to its closing '&gt;'; quoted attribute values may contain
    /// '&gt;' but not '&lt;'.
    /// </summary>
    private const string TagTail = @"(?:[^<>""']|""[^""<]*""|'[^'<]*')*>";

    /// <summary>
    /// A token must start with a letter, so "%1%" or "%a b%" is left alone and not reported.
    /// </summary>
    private static readonly Regex TokenPattern =
        new("%[A-Za-z][A-Za-z0-9_]*%", RegexOptions.CultureInvariant);

    // Теги разметки в названиях экспедиций; теги переноса и пробела заменяются одним пробелом.
    private static readonly Regex ExpeditionStyle = new(
        @"(?<separator>(?<![ \t])(?:[ \t]*</?(?:br|cr|space)(?=[\s=/>])"
        + TagTail + @"[ \t]*)+)"
        + @"|</?(?:a|align|allcaps|alpha|b|color|cspace|font|font-weight|gradient|i|indent|"
        + "line-height" + @"|line-indent|link|lowercase|margin|margin-left|margin-right|mark|"
        + "material" + @"|mspace|nobr|noparse|page|pos|quad|rotate|s|size|smallcaps|sprite|"
        + "strikethrough" + @"|style|sub|sup|u|uppercase|voffset|width)(?=[\s=/>])"
        + TagTail + @"|<#(?:[0-9a-f]{3,4}|[0-9a-f]{6}|[0-9a-f]{8})>",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// <c>%Rundown%</c> берет приписанный источник при overrideRundownToken, если он распознан,
    /// иначе имя блока из игры.
    /// </summary>
    public static LobbyFormatResult Format(string template, LobbySnapshot snapshot,
        RundownAttribution attribution, bool overrideRundownToken)
    {
        // Checked before the lobby id, so a blank template reports NoTemplate even outside a
        // lobby.
        if (string.IsNullOrWhiteSpace(template))
        {
            return new LobbyFormatResult(CopyOutcome.NoTemplate, string.Empty, "template is empty",
                Array.Empty<string>());
        }

        if (snapshot is null || !snapshot.HasLobbyId)
        {
            return new LobbyFormatResult(CopyOutcome.NoLobbyId, string.Empty, "the game exposes no lobby id",
                Array.Empty<string>());
        }

        // Case-insensitive keys let "%lobbyid%" match "%LobbyID%".
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Put(values, "%LobbyID%", snapshot.LobbyId);
        // Open slots need both numbers and are clamped at zero, as in LobbySlotMath.OpenSlots: 4
        // slots with 6 players gives "0".
        if (snapshot.MaxPlayerSlots is not null && snapshot.PlayerCount is not null)
        {
            Put(values, "%OpenSlots%",
                Math.Max(0, snapshot.MaxPlayerSlots.Value - snapshot.PlayerCount.Value).ToString());
        }

        if (snapshot.MaxPlayerSlots is not null)
        {
            Put(values, "%MaxPlayerSlots%", snapshot.MaxPlayerSlots.Value.ToString());
        }

        if (snapshot.PlayerCount is not null)
        {
            Put(values, "%PlayerCount%", snapshot.PlayerCount.Value.ToString());
        }

        Put(values, "%ExpeditionName%", PlainExpeditionText(snapshot.ExpeditionName));
        Put(values, "%RundownBlock%", snapshot.BlockName);
        string? expeditionPrefix = PlainExpeditionText(snapshot.ExpeditionPrefix);
        string? expeditionNumber = snapshot.ExpeditionNumber?.ToString();
        Put(values, "%ExpeditionTier%", expeditionPrefix);
        Put(values, "%ExpeditionPrefix%", expeditionPrefix);
        Put(values, "%ExpeditionNumber%", expeditionNumber);
        // The combined tokens exist only when there is a prefix. Prefix "A" with number 3 gives
        // "A3". With SkipExpeditionNumber true, %Expedition% and %Level% give "A" while
        // %ExpeditionWithNumber% stays "A3", and a null number leaves just "A".
        if (!string.IsNullOrEmpty(expeditionPrefix))
        {
            string withNumber = expeditionPrefix + expeditionNumber;
            string expedition = snapshot.SkipExpeditionNumber == true
                ? expeditionPrefix
                : withNumber;
            Put(values, "%ExpeditionWithNumber%", withNumber);
            Put(values, "%Expedition%", expedition);
            Put(values, "%Level%", expedition);
        }

        string? rundown = null;
        // The attribution is used only when the override is on and it is resolved. Otherwise a
        // non-blank game block name is used, and with neither, %Rundown% stays in the text.
        if (overrideRundownToken && attribution is not null && attribution.IsResolved)
        {
            rundown = attribution.Display;
        }
        else if (!string.IsNullOrWhiteSpace(snapshot.BlockName))
        {
            rundown = snapshot.BlockName;
        }
        Put(values, "%Rundown%", rundown);

        var result = new List<string>();
        // Replacement makes a single pass over the template, so a value that itself contains a
        // token is not expanded again.
        string text = TokenPattern.Replace(template, match =>
        {
            if (values.TryGetValue(match.Value, out string? value))
            {
                return value;
            }

            // Each unresolved token is listed once under its exact spelling, so "%Foo%" and
            // "%FOO%" both appear.
            if (!result.Contains(match.Value))
            {
                result.Add(match.Value);
            }

            return match.Value;
        });
        // The finished text is trimmed at both ends before it is returned.
        text = text.Trim();
        return new LobbyFormatResult(CopyOutcome.Ready, text, "formatted", result);
    }

    private static string? PlainExpeditionText(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        // Runs of br, cr or space tags, together with the spaces and tabs around them, become one
        // space, while the other listed style tags and colour tags such as "<#fff>" are removed.
        // "A <br> B" gives "A B" and "<b>A</b>" gives "A". A tag name must be followed by
        // whitespace, '=', '/' or '>', so "<bold>" is not taken as "<b>". The result can be empty,
        // which Put then skips.
        return ExpeditionStyle.Replace(value,
            tag => tag.Groups["separator"].Success ? " " : string.Empty).Trim();
    }

    private static void Put(Dictionary<string, string> values, string token, string? value)
    {
        // Null or empty values are skipped, so their tokens stay unresolved; Format adds each
        // token at most once per call.
        if (!string.IsNullOrEmpty(value))
        {
            values.Add(token, value);
        }
    }
}
