/*
 * Checks five small policies, each a function of a facts record that returns a verdict and an out
 * reason: window identity, local rundown switch route, confirmation, owner handover, and page
 * grace. Rows follow each policy's check order, one row per first failing check.
 */
using Xunit;

namespace RandomLevel.Core.Tests;

public class SmallPolicyTests
{
    [Theory]
    [InlineData("R", "R", false, true, true, WindowIdentity.Mismatch, WindowIdentityPolicy.ReasonPlace)]
    [InlineData("R", "S", true, true, true, WindowIdentity.Mismatch, WindowIdentityPolicy.ReasonKeyConflict)]
    [InlineData("R", "R", true, true, false, WindowIdentity.Match, WindowIdentityPolicy.ReasonMatchKey)]
    [InlineData("R", "R", true, false, true, WindowIdentity.Match, WindowIdentityPolicy.ReasonMatchKey)]
    [InlineData("R", "R", true, false, false, WindowIdentity.Undecided, WindowIdentityPolicy.ReasonUndecided)]
    [InlineData("", "R", true, false, true, WindowIdentity.Match, WindowIdentityPolicy.ReasonMatchObject)]
    [InlineData(null, "R", true, true, false, WindowIdentity.Undecided, WindowIdentityPolicy.ReasonUndecided)]
    [InlineData("R", null, true, false, false, WindowIdentity.Mismatch, WindowIdentityPolicy.ReasonOtherLevel)]
    public void WindowIdentityChecksPlaceThenKeysThenObjectOrLayout(string? windowKey, string? targetKey, bool place,
        bool layout, bool sameObject, WindowIdentity verdict, string reason)
    {
        // A place mismatch wins, and different keys conflict. Equal keys match only with layout or
        // the same object; otherwise the result is Undecided. An empty window key matches on the
        // same object. A null key with only layout stays Undecided. A null target key with neither
        // gives OtherLevel.
        var facts = new WindowFacts(windowKey, targetKey, place, layout, sameObject);
        Assert.Equal(verdict, WindowIdentityPolicy.Decide(facts, out string why));
        Assert.Equal(reason, why);
    }

    [Theory]
    [InlineData(false, false, false, 0, 0, 0, SwitchRoute.Refuse, LocalRundownSwitchPolicy.ReasonNotLocal)]
    [InlineData(true, false, false, 0, 7, 7, SwitchRoute.Refuse, LocalRundownSwitchPolicy.ReasonEmptyLayout)]
    [InlineData(true, false, false, 1, 7, 7, SwitchRoute.Refuse, LocalRundownSwitchPolicy.ReasonNoRoundTrip)]
    [InlineData(true, true, false, 1, 7, 7, SwitchRoute.Refuse, LocalRundownSwitchPolicy.ReasonRowMismatch)]
    [InlineData(true, true, true, 1, 0, 0, SwitchRoute.Refuse, LocalRundownSwitchPolicy.ReasonNoTargetBlock)]
    [InlineData(true, true, true, 1, 12, 12, SwitchRoute.SameRundownChange, LocalRundownSwitchPolicy.ReasonSameRundown)]
    [InlineData(true, true, true, 1, 0, 12, SwitchRoute.ExplicitTargetBlock, LocalRundownSwitchPolicy.ReasonNoLoadedBlock)]
    [InlineData(true, true, true, 1, 7, 12, SwitchRoute.ExplicitTargetBlock, LocalRundownSwitchPolicy.ReasonExplicitTargetBlock)]
    public void LocalRundownSwitchRefusesOnTheFirstStructuralFailureThenPicksTheRoute(bool local, bool roundTrips,
        bool rowMatches, int layout, int loaded, int target, SwitchRoute route, string reason)
    {
        // Refusals come in order: not local, layout 0, no round trip, row mismatch, target block
        // 0. So 0 against 0 is refused. Equal nonzero blocks take the same-rundown route, and
        // anything else, including a loaded block of 0, takes the explicit route.
        var facts = new LocalRundownFacts(local, roundTrips, rowMatches, (uint)layout, (uint)loaded, (uint)target);
        Assert.Equal(route, LocalRundownSwitchPolicy.Decide(facts, out string why));
        Assert.Equal(reason, why);
    }

    [Theory]
    [InlineData(false, true, false, true, false, false, ConfirmationPolicy.ReasonPlace)]
    [InlineData(true, true, false, true, false, false, ConfirmationPolicy.ReasonBlock)]
    [InlineData(true, false, true, true, false, false, ConfirmationPolicy.ReasonRoom)]
    [InlineData(true, true, true, false, false, true, ConfirmationPolicy.ReasonConfirmed)]
    [InlineData(true, false, true, true, true, true, ConfirmationPolicy.ReasonConfirmedKeyLags)]
    public void ConfirmationNeedsPlaceBlockAndOnTheSwitchRouteTheSameRoom(bool place, bool key, bool block,
        bool switchRoute, bool sameRoom, bool confirms, string reason)
    {
        // A key without the block does not confirm, and the room is checked only on the switch
        // route. With place and block present, a false key still confirms with the key-lags
        // reason.
        Assert.Equal(confirms, ConfirmationPolicy.Confirms(new ConfirmFacts(place, key, block, switchRoute, sameRoom), out string why));
        Assert.Equal(reason, why);
    }

    [Theory]
    [InlineData(true, true, true, true, false, OwnerHandoverPolicy.ReasonOwnerPlaced)]
    [InlineData(false, false, false, false, false, OwnerHandoverPolicy.ReasonOtherNotWanted)]
    [InlineData(false, true, false, false, false, OwnerHandoverPolicy.ReasonSameAnchor)]
    [InlineData(false, true, true, false, false, OwnerHandoverPolicy.ReasonOtherBlocked)]
    [InlineData(false, true, true, true, true, OwnerHandoverPolicy.ReasonHandOver)]
    public void HandoverHappensOnlyWhenEveryFactAllowsIt(bool ownerPlaced, bool otherWanted, bool differentAnchor,
        bool otherCanPlace, bool moves, string reason)
    {
        var facts = new HandoverFacts(ownerPlaced, otherWanted, differentAnchor, otherCanPlace);
        // Checks run in this order: owner already placed, other not wanted, same anchor, other
        // blocked. Ownership moves only when none of these applies.
        Assert.Equal(moves, OwnerHandoverPolicy.Decide(facts, out string why));
        Assert.Equal(reason, why);
    }

    [Theory]
    [InlineData(PageSighting.Elsewhere, 0f, 0f, true, PageGracePolicy.ReasonLeftPage)]
    [InlineData(PageSighting.Here, 10f, 99f, false, "")]
    [InlineData(PageSighting.Unreadable, 10f, 11.9f, false, PageGracePolicy.ReasonUnreadable)]
    [InlineData(PageSighting.Unreadable, 10f, 12f, true, PageGracePolicy.ReasonUnreadable)]
    [InlineData(PageSighting.Unreadable, 0f, 99f, false, PageGracePolicy.ReasonUnreadable)]
    [InlineData((PageSighting)9, 10f, 12f, true, PageGracePolicy.ReasonUnreadable)]
    public void PageIsGoneAtOnceElsewhereAndAfterTheGraceWhenUnreadable(PageSighting sighting, float since,
        float now, bool gone, string reason)
    {
        // Elsewhere is gone at once, and Here never is. Unreadable is gone once 2 has passed since
        // since: 11.9 stays and 12 is gone. A since of 0 never expires, and an undefined enum
        // value acts as Unreadable.
        Assert.Equal(gone, PageGracePolicy.Gone(sighting, since, now, 2f, out string why));
        Assert.Equal(reason, why);
    }
}
