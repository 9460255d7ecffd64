/*
 * Pulls the host name out of a button caption by matching it against a sentence template with one
 * "{0}" slot. TrySplit cuts the template's fixed prefix and suffix off the caption and returns
 * whatever lies between them. IsName rejects empty, blank or still-slotted results, and TryCarve
 * combines both steps with an early rejection of an unfilled caption. Every comparison is ordinal,
 * so case and culture never loosen a match.
 */
namespace CustomLobbyCode.Core;

/// <summary>
/// Recovers the host name from a button caption that was formatted from a sentence template with a single
/// <c>"{0}"</c> slot: everything before and after the slot is fixed, so what remains in the middle is the host.
/// </summary>
public static class PasteHostToken
{
    /// <summary>The canonical public token, named for what it substitutes rather than how it is spelled.</summary>
    public const string Token = "%Host%";

    /// <summary>The slot a sentence template carries for the host.</summary>
    public const string Slot = "{0}";

    /// <summary>Does a configured template ask for the host at all.</summary>
    public static bool Uses(string? configured)
        => configured != null && (configured.IndexOf(Token, StringComparison.Ordinal) >= 0 || configured.IndexOf(Slot, StringComparison.Ordinal) >= 0);

    /// <summary>
    /// Split a sentence template at its single "{0}" and cut the matching prefix and suffix off a native
    /// caption, returning what is left in the middle.
    /// </summary>
    public static bool TrySplit(string? sentenceTemplate, string? nativeCaption, out string carved)
    {
        // carved is null whenever the method returns false.
        carved = null!;

        if (string.IsNullOrEmpty(sentenceTemplate) || string.IsNullOrEmpty(nativeCaption))
        {
            return false;
        }

        // A template without a slot cannot locate the host, so it fails.
        int slot = sentenceTemplate.IndexOf(Slot, StringComparison.Ordinal);
        if (slot < 0)
        {
            return false;
        }
        // The search for a second slot starts just past the first, so "{0}{0}" is caught and
        // "{0}0}" is not.
        if (sentenceTemplate.IndexOf(Slot, slot + Slot.Length, StringComparison.Ordinal) >= 0)
        {
            // Two slots is not a shape this can split.
            return false;
        }

        string prefix = sentenceTemplate.Substring(0, slot);
        string suffix = sentenceTemplate.Substring(slot + Slot.Length);

        // This length check prevents the prefix and suffix from overlapping in a short caption.
        // For example, template "ab{0}ba" and caption "aba" pass both the prefix and suffix
        // checks, but 3 is less than 4, so the split fails.
        if (nativeCaption.Length < prefix.Length + suffix.Length)
        {
            return false;
        }
        if (!nativeCaption.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }
        if (!nativeCaption.EndsWith(suffix, StringComparison.Ordinal))
        {
            return false;
        }

        // The middle span can be empty. For example, template "Host: {0}!" and caption "Host:
        // PlayerOne!" have a prefix of 6 and a suffix of 1, which leaves "PlayerOne".
        carved = nativeCaption.Substring(prefix.Length, nativeCaption.Length - prefix.Length - suffix.Length);
        return true;
    }

    /// <summary>
    /// A carved span is a name only when there is one: empty is "nobody hosts this lobby", and a span that
    /// is still a slot means the split matched nothing real.
    /// </summary>
    public static bool IsName(string? carved)
        => !string.IsNullOrWhiteSpace(carved) && !string.Equals(carved, Slot, StringComparison.Ordinal);

    /// <summary>
    /// Split a sentence at its single "{0}" and carve it out of a native caption.
    /// </summary>
    /// <remarks>
    /// False — and never a guess — when the caption is not the sentence with that one slot filled. Names the
    /// no-name case too: an empty or whitespace carve is "nobody hosts this lobby", not a host worth
    /// reporting.
    /// </remarks>
    public static bool TryCarve(string? sentenceTemplate, string? nativeCaption, out string? host)
    {
        // host stays null on every false return.
        host = null;

        // The caption is the bare sentence. Nothing was filled in, so there is no host and no name.
        if (string.Equals(sentenceTemplate, nativeCaption, StringComparison.Ordinal))
        {
            // Without this check a caption equal to the template would carve the literal "{0}".
            // IsName would also reject that, so this is an early exit for the same outcome.
            return false;
        }

        string carved;
        if (!TrySplit(sentenceTemplate, nativeCaption, out carved))
        {
            return false;
        }
        // An empty or whitespace span means the game filled the slot with nothing.
        if (!IsName(carved))
        {
            return false;
        }

        host = carved;
        return true;
    }
}
