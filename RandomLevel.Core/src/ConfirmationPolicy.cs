/*
 * Decides whether a pending registry change counts as confirmed, using five booleans the caller
 * has already read. The checks run in a fixed order (placement, then block, then room), so when
 * several facts fail, the earliest one is the reason reported. The key is looked at only after
 * every check has passed, and it only chooses between the two success texts.
 */
namespace RandomLevel.Core;

/// <summary>Everything a Change/Handover confirmation is allowed to consult.</summary>
public readonly struct ConfirmFacts
{
    public readonly bool PlaceMatches;
    public readonly bool KeyAgrees;
    public readonly bool ActiveRowInTargetBlock;
    public readonly bool SwitchRoute;
    public readonly bool SameRoom;

    public ConfirmFacts(bool placeMatches, bool keyAgrees, bool activeRowInTargetBlock,
                        bool switchRoute, bool sameRoom)
    {
        PlaceMatches = placeMatches;
        KeyAgrees = keyAgrees;
        ActiveRowInTargetBlock = activeRowInTargetBlock;
        SwitchRoute = switchRoute;
        SameRoom = sameRoom;
    }
}

/// <summary>
/// When the plugin may claim a registry change is confirmed.
///
/// Placement and the active row's block decide; the switch route must also be observed
/// in the room it was issued in. A key that disagrees never refuses a confirmation, it
/// only changes the reason reported.
/// </summary>
public static class ConfirmationPolicy
{
    public const string ReasonPlace = "the game does not report the target row (tier/index/layout)";
    public const string ReasonBlock = "the active row is not a row of the target's rundown block";
    public const string ReasonRoom = "the change is not observed in the room it was issued in";
    public const string ReasonNoKey = "the pending change names no rundown";
    public const string ReasonConfirmed = "confirmed";
    public const string ReasonConfirmedKeyLags =
        "confirmed (the locally loaded rundown block still reports another key, which a " +
        "cross-block selection never changes)";

    /// <summary>
    /// Example: place and block match and the switch route was used, but the change was seen in
    /// another room, and the key disagrees. The result is refused with ReasonRoom, because the room
    /// check returns before the key is read.
    /// </summary>
    public static bool Confirms(ConfirmFacts facts, out string reason)
    {
        if (!facts.PlaceMatches)
        {
            reason = ReasonPlace;
            return false;
        }
        if (!facts.ActiveRowInTargetBlock)
        {
            reason = ReasonBlock;
            return false;
        }
        // Only the switch route needs the same-room fact; on any other route SameRoom is not read.
        if (facts.SwitchRoute && !facts.SameRoom)
        {
            reason = ReasonRoom;
            return false;
        }

        // Both outcomes here return true. A lagging key only swaps the confirmed text for the
        // longer one that explains the mismatch.
        reason = facts.KeyAgrees ? ReasonConfirmed : ReasonConfirmedKeyLags;
        return true;
    }
}
