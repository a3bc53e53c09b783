/*
 * Lets a temporary failure message override the entry label until it expires, and spaces out
 * retries of the label write. Start arms a message with an end time. Resolve returns the message
 * or the configured caption for a given moment. NeedsWrite and AdvanceApplied track the last text
 * known to be written. CaptionRetryAt spaces the retries. Every time value is supplied by the
 * caller; nothing here reads a clock.
 */
namespace RandomLevel.Core;

/// <summary>The game's own failure strings, timestamped so they self-expire.</summary>
public readonly struct FeedbackState
{
    public readonly string Text;
    public readonly float Until;

    public FeedbackState(string text, float until)
    {
        Text = text;
        Until = until;
    }

    /// <summary>
    /// Null or empty text means no message, so a default FeedbackState is inactive and Resolve
    /// falls back to the caption.
    /// </summary>
    public bool Active => !string.IsNullOrEmpty(Text);

    public override string ToString() =>
        Active ? "'" + Text + "' until " + Until.ToString("0.##") : "<label>";
}

/// <summary>
/// The entry label's feedback lifetime: failure strings are written to the label and
/// expire back onto the configured caption.
/// </summary>
public static class EntryFeedback
{
    /// <summary>How long a native failure string may own the label.</summary>
    public const float DefaultSeconds = 3f;

    /// <summary>The smallest duration a message may be armed for.</summary>
    public const float MinimumSeconds = 0.5f;

    /// <summary>The attempt count up to which retries stay on the short cadence.</summary>
    public const int MaxCaptionAttempts = 4;

    /// <summary>Retry cadence after the cap.</summary>
    public const float IdleRetrySeconds = 2f;

    /// <summary>Starts an expiring message; null or empty text arms nothing.</summary>
    public static FeedbackState Start(string text, float now, float seconds = DefaultSeconds)
    {
        // The duration is raised to at least MinimumSeconds. Example: now 10 and seconds 0.1 give
        // Until 10.5.
        return string.IsNullOrEmpty(text)
            ? default
            : new FeedbackState(text, now + System.Math.Max(MinimumSeconds, seconds));
    }

    /// <summary>
    /// At exactly now == Until the state counts as expired, and Resolve already returns the
    /// caption, so the two agree at the boundary.
    /// </summary>
    public static bool Expired(FeedbackState state, float now) => state.Active && now >= state.Until;

    /// <summary>The text the label should carry at <paramref name="now"/>.</summary>
    public static string Resolve(FeedbackState state, float now, string configured)
    {
        // A null configured caption resolves to the empty string, never to null.
        return state.Active && now < state.Until ? state.Text : (configured ?? string.Empty);
    }

    /// <summary>
    /// Whether a write is needed. Ordinal comparison, deliberately, so no culture can
    /// treat two different texts as equal and stop writing.
    /// </summary>
    public static bool NeedsWrite(string applied, string wanted)
    {
        if (wanted == null)
        {
            wanted = string.Empty;
        }

        // A null applied text means nothing has been written yet, so only a non-empty wanted text
        // needs a write; an empty wanted text counts as already in place.
        return applied == null ? wanted.Length > 0 : !string.Equals(applied, wanted, System.StringComparison.Ordinal);
    }

    /// <summary>The applied text only advances once the write was verified.</summary>
    public static string AdvanceApplied(string applied, string wanted, bool verified)
    {
        // If the write was not verified, the old applied text is kept, so NeedsWrite keeps
        // reporting that a write is needed.
        return verified ? (wanted ?? string.Empty) : applied;
    }

    /// <summary>
    /// The repair's cadence: retries are spaced further apart with each attempt, and
    /// fall back to the idle interval after the cap.
    /// </summary>
    public static float CaptionRetryAt(int attempts, float now)
    {
        if (attempts <= 0)
        {
            return now;
        }

        // Example: attempt 1 waits 0.25 s, attempt 4 waits 1 s, and attempt 5 onward waits the
        // idle 2 s. Zero or negative attempts retry at once.
        return attempts <= MaxCaptionAttempts ? now + 0.25f * attempts : now + IdleRetrySeconds;
    }
}
