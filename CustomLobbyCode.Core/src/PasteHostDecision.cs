/*
 * Decides what the %Host% token should expand to for one paste, using the caption a button shows.
 * PasteHostInputs gathers everything the decision needs. Decide walks a fixed sequence of guards,
 * and every path that fails to carve a real name falls back to the generic word, or to Missing
 * when there is none. The outcome value tells callers such as PasteHostCache whether the host was
 * carved, whether the caption failed to match the sentence, or whether a carve is stale because
 * the lobby id changed.
 */
namespace CustomLobbyCode.Core;

/// <summary>
/// The active lobby's host, as known for the page a button belongs to. Never a guess: not applicable,
/// missing, or a named host.
/// </summary>
public readonly struct PasteHost
{
    /// <summary>
    /// Blank text is stored as null, so Of("  ") and Missing are indistinguishable.
    /// </summary>
    private PasteHost(bool applies, string? text)
    {
        // Applies separates a page with no host concept (false) from a page whose host is simply
        // absent (true with null Text).
        Applies = applies;
        Text = string.IsNullOrWhiteSpace(text) ? null : text;
    }

    /// <summary>The page offers a host. False means this page has nothing to expand %Host% into.</summary>
    public bool Applies { get; }

    /// <summary>
    /// The host nickname, or null when nobody hosts the page. Meaningful only when <see cref="Applies"/>.
    /// </summary>
    public string? Text { get; }

    /// <summary>The page has no host concept.</summary>
    public static PasteHost NotApplicable => default;

    /// <summary>The page has a host slot that is empty: a real lobby with nobody hosting it.</summary>
    public static PasteHost Missing => new(applies: true, text: null);

    /// <summary>The page has a host slot carrying <paramref name="text"/> (null or blank reads as Missing).</summary>
    public static PasteHost Of(string? text) => new(applies: true, text);
}

/// <summary>Everything one host decision reads, taken from one page.</summary>
public readonly struct PasteHostInputs
{
    /// <summary>
    /// Only stores its arguments. Nothing is validated here, and Decide applies every rule.
    /// </summary>
    public PasteHostInputs(
        bool verified,
        ulong lobbyId,
        string? sentence,
        string? caption,
        string? genericWord,
        string? lastCarvedCaption,
        ulong lastCarvedId)
    {
        Verified = verified;
        LobbyId = lobbyId;
        Sentence = sentence;
        Caption = caption;
        GenericWord = genericWord;
        LastCarvedCaption = lastCarvedCaption;
        LastCarvedId = lastCarvedId;
    }

    /// <summary>The page the caption was read from was verified.</summary>
    public bool Verified { get; }

    /// <summary>
    /// LobbyId is compared only with LastCarvedId. An id of 0 in LastCarvedId turns the
    /// stale-caption check off.
    /// </summary>
    public ulong LobbyId { get; }

    /// <summary>The sentence template with its "{0}" slot.</summary>
    public string? Sentence { get; }

    /// <summary>The caption the button is showing.</summary>
    public string? Caption { get; }

    /// <summary>The word used in place of a host that cannot be carved.</summary>
    public string? GenericWord { get; }

    /// <summary>The caption of the most recent carve, for stale-caption detection.</summary>
    public string? LastCarvedCaption { get; }

    /// <summary>The lobby id of the most recent carve.</summary>
    public ulong LastCarvedId { get; }
}

/// <summary>
/// Decides the active lobby's host for ONE paste, by carving it out of the caption the button is showing.
/// </summary>
public static class PasteHostDecision
{
    /// <summary>Convenience for tests and the paste entry that has no cached generic word.</summary>
    public static PasteHost Decide(bool verified, string? sentence, string? caption, string? genericWord)
        => Decide(verified, sentence, caption, genericWord, out _);

    /// <summary>
    /// Convenience that also reports whether the host came from carving.
    /// </summary>
    public static PasteHost Decide(bool verified, string? sentence, string? caption, string? genericWord, out bool carved)
    {
        // Passes lobby id 0 and no previous carve, so this overload can never report a stale
        // caption.
        PasteHostOutcome outcome;
        PasteHost host = Decide(new PasteHostInputs(verified, 0, sentence, caption, genericWord, lastCarvedCaption: null, lastCarvedId: 0), out outcome);
        // True only when the returned host was actually carved from the caption, not the generic
        // word or Missing.
        carved = outcome == PasteHostOutcome.Carved;
        return host;
    }

    /// <summary>The decision over one complete input, with the outcome that explains the answer.</summary>
    public static PasteHost Decide(PasteHostInputs inputs, out PasteHostOutcome outcome)
    {
        // Paths that do not assign outcome below report NoName. These are an unverified page, an
        // empty caption, a missing sentence and a carve that is not a name.
        outcome = PasteHostOutcome.NoName;
        // A blank generic word counts as none.
        string? fallback = string.IsNullOrWhiteSpace(inputs.GenericWord) ? null : inputs.GenericWord;

        // The generic word on every path that did not carve a name, or Missing when there is none.
        PasteHost Generic()
        {
            // Every non-carved path except the empty caption uses this helper.
            return fallback != null ? PasteHost.Of(fallback) : PasteHost.Missing;
        }

        // An unverified page never supplies a host.
        if (!inputs.Verified)
        {
            // An unverified page still yields the generic word when one exists, rather than
            // Missing.
            return Generic();
        }

        // No caption: nobody hosts this lobby.
        if (string.IsNullOrEmpty(inputs.Caption))
        {
            // An empty caption returns Missing even when a generic word is available.
            return PasteHost.Missing;
        }

        if (inputs.Sentence == null)
        {
            // No sentence to split the caption against.
            return Generic();
        }

        // This is an ordinal comparison, so a caption that differs only in case goes on to
        // TrySplit.
        if (string.Equals(inputs.Sentence, inputs.Caption, StringComparison.Ordinal))
        {
            // The game wrote no host into the caption.
            outcome = PasteHostOutcome.NoName;
            return Generic();
        }

        string? carved;
        // TrySplit also fails when the sentence is empty or has two slots, so those cases report
        // SentenceMismatch as well.
        if (!PasteHostToken.TrySplit(inputs.Sentence, inputs.Caption, out carved))
        {
            // The caption is not the sentence with its slot filled.
            outcome = PasteHostOutcome.SentenceMismatch;
            return Generic();
        }

        if (!PasteHostToken.IsName(carved))
        {
            // Carving produced the slot or nothing, so there is no host to report.
            return Generic();
        }

        // The same caption as the last carve, now on a different lobby id, is stale: the host may have
        // changed, so the generic word stands in for the old host.
        if (inputs.LastCarvedCaption != null
            && string.Equals(inputs.LastCarvedCaption, inputs.Caption, StringComparison.Ordinal)
            && inputs.LastCarvedId != 0
            && inputs.LobbyId != inputs.LastCarvedId)
        {
            // For example, the last carve came from lobby 5 with caption "Host: A". Lobby 9 now
            // shows "Host: A", so the result is StaleCaption and the generic word is used.
            outcome = PasteHostOutcome.StaleCaption;
            return Generic();
        }

        // Only this path records Carved, and it is the only one that returns carved text.
        outcome = PasteHostOutcome.Carved;
        return PasteHost.Of(carved);
    }
}
