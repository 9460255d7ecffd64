/*
 * Checks and normalizes lobby-id text. Recognises accepts whatever ulong.TryParse accepts with its
 * default integer style and current culture, except zero. TryNormalize trims the text, parses it
 * with the invariant culture, rejects zero, and writes the value back as plain decimal digits.
 */
using System.Globalization;

namespace CustomLobbyCode.Core;

/// <summary>
/// Whether a clipboard value is a lobby code the native paste path recognises: a bare, non-zero 64-bit
/// integer.
/// </summary>
public static class NativePasteCheck
{
    /// <summary>
    /// Literal parse, not a normalising one: no <c>NumberStyles.AllowThousands</c>, so a value with a
    /// separator is not recognised.
    /// </summary>
    public static bool Recognises(string? clipboard)
        => ulong.TryParse(clipboard, out ulong code) && code != 0;
}

/// <summary>
/// Normalizes a lobby id to its bare, invariant decimal text.
/// </summary>
public static class RawLobbyIdCopy
{
    /// <summary>
    /// bare is null on every false return.
    /// </summary>
    public static bool TryNormalize(string? lobbyIdText, out string? bare)
    {
        bare = null;
        if (string.IsNullOrWhiteSpace(lobbyIdText))
        {
            return false;
        }

        // NumberStyles.Integer allows a leading sign and surrounding whitespace. For example, "
        // +00042 " becomes "42", while "1,000" and "0" are rejected.
        if (!ulong.TryParse(lobbyIdText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong value)
            || value == 0)
        {
            return false;
        }

        bare = value.ToString(CultureInfo.InvariantCulture);
        return true;
    }
}
