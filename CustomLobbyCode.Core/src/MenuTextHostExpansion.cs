/*
 * Expands a member's configured menu text by substituting the game's own text for %Native% and the
 * host name for %Host% or {0}. Resolve returns null instead of partial text whenever expansion is
 * disabled, the template is blank, or a token it uses has no value. A template without tokens
 * comes back unchanged.
 */
namespace CustomLobbyCode.Core;

/// <summary>Deterministic member-controlled display expansion for dynamic menu text slots.</summary>
public static class MenuTextHostExpansion
{
    /// <summary>
    /// Expand the configured menu text.
    ///
    /// Supported affordances:
    ///
    /// <list type="bullet">
    ///   <item><description><c>%Native%</c> — substitute the game's own text.</description></item>
    ///   <item><description><c>%Host%</c> / <c>{0}</c> — substitute the carved host name.</description></item>
    /// </list>
    /// </summary>
    public static string? Resolve(
        bool enabled,
        string? configured,
        string? nativeText,
        string? hostText)
    {
        if (!enabled)
        {
            return null;
        }

        // The check for null or empty comes before Trim so that Trim is never called on null.
        if (string.IsNullOrEmpty(configured))
        {
            return null;
        }

        if (configured.Trim().Length == 0)
        {
            return null;
        }

        // Uses counts both %Host% and {0}, so either one requires hostText.
        bool usesHost = PasteHostToken.Uses(configured);
        bool usesNative = MenuTextPolicy.UsesNativeToken(configured);
        if (!usesHost && !usesNative)
        {
            // A template without tokens is used as written.
            return configured;
        }

        // Only null blocks the expansion. An empty nativeText or hostText is accepted and simply
        // substitutes nothing.
        if (usesNative && nativeText == null)
        {
            return null;
        }

        if (usesHost && hostText == null)
        {
            return null;
        }

        var stringBuilder = new System.Text.StringBuilder(configured.Length + 32);
        int index = 0;
        // A single left-to-right scan matches at most one token at each position. Substituted text
        // is appended and never rescanned, so a host name containing "%Native%" stays literal.
        while (index < configured.Length)
        {
            if (At(configured, index, MenuTextCatalog.NativeToken))
            {
                stringBuilder.Append(nativeText);
                index += MenuTextCatalog.NativeToken.Length;
            }
            else if (At(configured, index, PasteHostToken.Token))
            {
                stringBuilder.Append(hostText);
                index += PasteHostToken.Token.Length;
            }
            else if (At(configured, index, PasteHostToken.Slot))
            {
                stringBuilder.Append(hostText);
                index += PasteHostToken.Slot.Length;
            }
            else
            {
                // Any character that does not begin a token, including a lone '%', is copied
                // through unchanged.
                stringBuilder.Append(configured[index]);
                index++;
            }
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// The length check comes first so that the comparison never reads past the end of the text.
    /// </summary>
    private static bool At(string text, int index, string token)
        => index + token.Length <= text.Length
            && string.CompareOrdinal(text, index, token, 0, token.Length) == 0;
}
