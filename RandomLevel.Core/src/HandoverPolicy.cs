/*
 * Decides whether the button moves from one entry point's slot to the other after a detach was
 * seen. Four facts are checked in a fixed order, and the first one that blocks the move supplies
 * the reason. The move happens only when all four allow it.
 */
namespace RandomLevel.Core;

/// <summary>What is known about the two slots when one detach was observed.</summary>
public readonly struct HandoverFacts
{
    public readonly bool OwnerPlaced;
    public readonly bool OtherWanted;
    public readonly bool DifferentAnchor;
    public readonly bool OtherCanPlace;

    public HandoverFacts(bool ownerPlaced, bool otherWanted, bool differentAnchor, bool otherCanPlace)
    {
        OwnerPlaced = ownerPlaced;
        OtherWanted = otherWanted;
        DifferentAnchor = differentAnchor;
        OtherCanPlace = otherCanPlace;
    }
}

/// <summary>
/// Whether a detach of one entry point's widget should move the button to the
/// other entry point, and when it must not.
///
/// The button only moves when its owner did not place it, the other slot is wanted,
/// resolves to a different anchor and has a legal row of its own.
/// </summary>
public static class OwnerHandoverPolicy
{
    public const string ReasonOwnerPlaced = "the owner placed its entry";
    public const string ReasonOtherNotWanted = "the owner's switch is off or the other slot is not wanted";
    public const string ReasonSameAnchor = "both slots resolve to the same native row";
    public const string ReasonOtherBlocked = "the other slot has no legal row either";
    public const string ReasonHandOver = "the other slot has a legal row on a different anchor";

    /// <summary>
    /// Any single blocking fact refuses; the order only chooses which reason is reported. Example:
    /// the owner did not place, the other slot is wanted and sits on a different anchor, but it
    /// cannot place: the result is false with ReasonOtherBlocked.
    /// </summary>
    public static bool Decide(HandoverFacts facts, out string reason)
    {
        if (facts.OwnerPlaced)
        {
            reason = ReasonOwnerPlaced;
            return false;
        }
        if (!facts.OtherWanted)
        {
            reason = ReasonOtherNotWanted;
            return false;
        }
        if (!facts.DifferentAnchor)
        {
            reason = ReasonSameAnchor;
            return false;
        }
        if (!facts.OtherCanPlace)
        {
            reason = ReasonOtherBlocked;
            return false;
        }
        // Reached only when the owner did not place and the other slot is wanted, on a different
        // anchor, and able to place.
        reason = ReasonHandOver;
        return true;
    }
}
