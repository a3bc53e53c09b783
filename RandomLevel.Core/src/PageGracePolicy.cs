/*
 * Decides whether the page that owns a transient marker counts as gone, from how the page was last
 * sighted. Elsewhere removes the marker at once and Here keeps it. Any other sighting is treated
 * as unreadable and removes the marker only once the unreadable stretch reaches the grace.
 */
namespace RandomLevel.Core;

/// <summary>
/// When the native page owning a transient marker may be torn down.
///
/// On a page the game positively says is gone the marker is removed at once; an
/// unreadable page carries a grace window instead, so a dead object is still torn down
/// once the grace runs out.
/// </summary>
public static class PageGracePolicy
{
    public const string ReasonLeftPage = "the menu is on another page now";
    public const string ReasonUnreadable = "the rundown page could not be read for longer than the grace";

    /// <summary>
    /// <paramref name="unreadableSince"/> is when the current unreadable stretch began
    /// (0 while readable).
    /// </summary>
    public static bool Gone(PageSighting sighting, float unreadableSince, float now,
                            float grace, out string reason)
    {
        if (sighting == PageSighting.Elsewhere)
        {
            reason = ReasonLeftPage;
            return true;
        }

        if (sighting == PageSighting.Here)
        {
            reason = string.Empty;
            return false;
        }

        // An unreadableSince of 0 never expires, so the stretch start must be set when reads begin
        // failing. Example: since 10 and grace 2 keep the marker at 11.9 and remove it at 12.
        if (unreadableSince > 0f && now - unreadableSince >= grace)
        {
            reason = ReasonUnreadable;
            return true;
        }

        // Still within the grace, or with no start recorded: the marker is not gone, yet the
        // unreadable reason is still returned.
        reason = ReasonUnreadable;
        return false;
    }
}
