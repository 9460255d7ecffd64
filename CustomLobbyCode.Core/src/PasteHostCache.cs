/*
 * Caches the %Host% result for one watched button so that refreshes do not re-read game text every
 * frame. Read asks the source whether the button's page is present. It compares the pointer,
 * verification, lobby id and caption against the previous read, and returns the cached host while
 * that fingerprint holds and nothing is pending. On a change it clears the cached sentence and
 * generic word and decides again through PasteHostDecision. A SentenceMismatch gets one immediate
 * second attempt, and a bounded number of probe reads follow before the mismatch settles. Repeated
 * misses and settled mismatches are retried every two seconds, measured by the injected clock.
 */
namespace CustomLobbyCode.Core;

/// <summary>
/// The member-facing host for the active lobby, cached so the token does not re-read the game every refresh.
/// </summary>
public sealed class PasteHostCache
{
    private readonly IPasteHostSource _source;
    private readonly Func<long> _clock;     // .NET ticks in production; injected for tests
    private string? _sentence;              // the sentence with "{0}", once read for the current page
    private string? _generic;               // the generic word, once read for the current page
    /// <summary>
    /// _hasLast and the four fields after it form the fingerprint of the previous read. sameRead
    /// compares against them.
    /// </summary>
    private bool _hasLast;
    private long _lastPointer;
    private string? _lastCaption;
    private bool _lastVerified;
    private ulong _lastId;
    // The caption and lobby id of the most recent carve. The same caption on a different lobby id is
    // stale: the host may have changed.
    private string? _carvedCaption;
    private ulong _carvedId;
    /// <summary>
    /// Up to two consecutive mismatches keep probing on the next read, and the third one settles
    /// into the two-second retry.
    /// </summary>
    private const int ProbeStreak = 2;
    /// <summary>
    /// Two seconds in ticks, which is 20,000,000, compared against values from _clock.
    /// </summary>
    private const long RetryTicks = 2 * TimeSpan.TicksPerSecond;
    private int _missStreak;
    private int _mismatchStreak;
    /// <summary>
    /// While _probe is true, a repeated identical read is decided again instead of served from the
    /// cache.
    /// </summary>
    private bool _probe;
    /// <summary>
    /// A value of 0 means no retry is scheduled.
    /// </summary>
    private long _retryAt;

    private PasteHost _last = PasteHost.Missing;

    public PasteHostCache(IPasteHostSource source, Func<long>? clock = null)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        // The default clock uses UTC ticks, so RetryTicks is measured on the same scale.
        _clock = clock ?? (() => DateTime.UtcNow.Ticks);
    }

    /// <summary>
    /// The active lobby's host. A reread only when the watched button page changes or a missing/mismatched
    /// read is due; otherwise the cached value is returned without another text read.
    /// </summary>
    public PasteHost Read(long buttonPointer, string nativeCaption)
    {
        // Losing the page resets the streaks and the fingerprint, so the next successful read
        // always decides again. The last-carve record is kept.
        if (!_source.TryReadPage(buttonPointer, out bool verified, out ulong lobbyId))
        {
            _hasLast = false;
            _probe = false;
            _missStreak = 0;
            _mismatchStreak = 0;

            // No page carries the caption at all.
            return _last = PasteHost.Missing;
        }

        long now = _clock();
        bool sameRead = _hasLast
            && buttonPointer == _lastPointer
            && verified == _lastVerified
            && lobbyId == _lastId
            && string.Equals(nativeCaption, _lastCaption, StringComparison.Ordinal);

        // While a retry is scheduled, an identical read returns the cached host even if a text
        // read failed.
        if (sameRead && now < _retryAt)
        {
            return _last;
        }

        // The cache is settled only when both texts were read, no retry is scheduled and no probe
        // is pending.
        if (sameRead && _retryAt == 0 && _sentence != null && _generic != null && !_probe)
        {
            // The same page with both texts read and no retry pending.
            return _last;
        }

        _hasLast = true;
        _lastPointer = buttonPointer;
        _lastCaption = nativeCaption;
        _lastVerified = verified;
        _lastId = lobbyId;
        _retryAt = 0;
        _probe = false;
        _sentence = null;
        // Clearing both texts forces Sentence and GenericWord to query the source again for this
        // decision.
        _generic = null;

        PasteHost result = Decide(verified, lobbyId, nativeCaption, out var outcome);

        if (outcome == PasteHostOutcome.SentenceMismatch)
        {
            // Reread the sentence and generic word once; a bounded number of further probes follow before
            // the mismatch settles.
            _sentence = null;
            _generic = null;
            _mismatchStreak++;
            // Trace: the first mismatch gives a streak of 1 and probing, the second gives 2 and
            // probing, and the third gives 3 with no probing, which sets a two-second retry below.
            _probe = _mismatchStreak <= ProbeStreak;
            // The second Decide re-reads both texts because the caches were cleared again just
            // above.
            result = Decide(verified, lobbyId, nativeCaption, out outcome);
            if (outcome != PasteHostOutcome.SentenceMismatch)
            {
                _mismatchStreak = 0;
            }
        }
        else
        {
            _mismatchStreak = 0;
        }

        // Recording the carve lets a later read spot the same caption on another lobby id.
        if (outcome == PasteHostOutcome.Carved)
        {
            _carvedCaption = nativeCaption;
            _carvedId = lobbyId;
        }

        // A text counts as failed when the source returned nothing, or returned a sentence without
        // "{0}".
        bool failed = _sentence == null || _generic == null;
        _missStreak = failed ? _missStreak + 1 : 0;
        if (failed)
        {
            // One immediate retry handles a transiently missing read. A repeated miss waits two seconds.
            if (_missStreak > 1)
            {
                // On the first miss _retryAt stays 0, and the null text fails the settled check,
                // so the next identical read decides again at once.
                _retryAt = now + RetryTicks;
            }
        }
        else if (outcome == PasteHostOutcome.SentenceMismatch && !_probe)
        {
            // A settled mismatch is re-attempted after two seconds.
            _retryAt = now + RetryTicks;
        }

        return _last = result;
    }

    /// <summary>
    /// Sentence is evaluated before GenericWord, and each one queries the source only when its
    /// cache is empty.
    /// </summary>
    private PasteHost Decide(bool verified, ulong lobbyId, string? caption, out PasteHostOutcome outcome)
        => PasteHostDecision.Decide(new PasteHostInputs(
            verified,
            lobbyId,
            Sentence(),
            caption,
            GenericWord(),
            _carvedCaption,
            _carvedId), out outcome);

    private string? Sentence()
    {
        if (_sentence != null)
        {
            return _sentence;
        }

        // A sentence without a slot is returned as null and not cached, so the next call asks the
        // source again.
        string? sentence = _source.ReadSentence();
        if (!string.IsNullOrEmpty(sentence) && sentence.IndexOf(PasteHostToken.Slot, StringComparison.Ordinal) >= 0)
        {
            // Cache only a real template. A missing sentence stays retryable.
            _sentence = sentence;
        }

        return _sentence;
    }

    private string? GenericWord()
    {
        if (_generic != null)
        {
            return _generic;
        }

        // An empty generic word is not cached and comes back null, which counts as a failed read
        // in Read.
        string? generic = _source.ReadGenericWord();
        if (!string.IsNullOrEmpty(generic))
        {
            _generic = generic;
        }

        return _generic;
    }
}
