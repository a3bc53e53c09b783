/*
 * Checks UiPlacement's slot search around an anchor box and PlacementWatch's choice of when to
 * place again. TrySlotNear alternates rows above and below the anchor. TrySlotBelow and
 * TrySlotRight step in one direction and may clamp into bounds. Each search reports a SlotResult,
 * the placed box and the count of skipped slots. PlacementWatch.Observe compares each anchor and
 * neighbour signature with the last accepted one and spaces out retries.
 */
using System.Collections.Generic;
using Xunit;

namespace RandomLevel.Core.Tests;

public class PlacementTests
{
    // Anchor rows: 100..140. With pitch 50 up and 60 down, slot k above is (100+50k)..(140+50k)
    // and slot k below is (100-60k)..(140-60k).
    private static readonly Box Anchor = new Box(0, 100, 100, 140);
    private static readonly Box Up1 = new Box(0, 150, 100, 190);
    private static readonly Box Down1 = new Box(0, 40, 100, 80);
    private static readonly Box Up2 = new Box(0, 200, 100, 240);

    private static (SlotResult, Box, int, int) Near(int up, int down, Box bounds, params Box[] obstacles) =>
        Near(Anchor, 50, up, down, bounds, 0f, obstacles);

    private static (SlotResult, Box, int, int) Near(Box anchor, float pitchAbove, int up, int down, Box bounds,
        float padding, params Box[] obstacles)
    {
        SlotResult result = UiPlacement.TrySlotNear(anchor, pitchAbove, 60, padding, obstacles, up, down, bounds,
            out Box placed, out int skipped, out int rowsUp);
        return (result, placed, skipped, rowsUp);
    }

    [Fact]
    public void NearChecksEachRowUpThenDownBeforeMovingOneRowFurther()
    {
        Box none = default;
        // A default Box means no bounds. Blocking only the row above gives the row below with one
        // skip; blocking both first rows reaches Up2 after two skips.
        Assert.Equal((SlotResult.Placed, Up1, 0, 1), Near(2, 2, none));
        Assert.Equal((SlotResult.Placed, Down1, 1, 0), Near(2, 2, none, new Box(0, 160, 100, 170)));
        Assert.Equal((SlotResult.Placed, Up2, 2, 2), Near(2, 2, none, Up1, Down1));
        // Up 2, down 1: above 1, below 1, above 2; the free slot below 2 is never checked.
        Assert.Equal((SlotResult.Blocked, none, 3, 0), Near(2, 1, none, Up1, Down1, Up2));
        // Up -1 acts like 0, and 0 each way checks nothing. Padding 4 grows Up1 to 194, over the
        // obstacle from 192. A zero pitch above still gives 180..220, and a zero-width anchor
        // gives NotYet.
        Assert.Equal((SlotResult.Placed, Down1, 0, 0), Near(-1, 1, none));
        Assert.Equal((SlotResult.Blocked, none, 0, 0), Near(0, 0, none));
        Assert.Equal((SlotResult.Placed, Down1, 1, 0), Near(Anchor, 50, 1, 1, none, 4f, new Box(0, 192, 100, 200)));
        Assert.Equal((SlotResult.Placed, new Box(0, 180, 100, 220), 0, 1), Near(Anchor, 0, 1, 1, none, 0f));
        Assert.Equal((SlotResult.NotYet, none, 0, 0), Near(new Box(0, 100, 0, 140), 50, 1, 1, none, 0f));
    }

    [Fact]
    public void NearKeepsSlotsInsideBoundsOnlyWhenTheBoundsHoldTheAnchor()
    {
        // The top may overshoot by 0.4 (190 against 189.6) but not by 1. Bounds from 60 also
        // refuse Down1. Bounds 121..180 do not hold the anchor and are ignored.
        Assert.Equal((SlotResult.Placed, Up1, 0, 1), Near(1, 1, new Box(0, 0, 200, 189.6f)));
        Assert.Equal((SlotResult.Placed, Down1, 1, 0), Near(1, 1, new Box(0, 0, 200, 189f)));
        Assert.Equal((SlotResult.Blocked, default(Box), 2, 0), Near(1, 1, new Box(0, 60, 200, 189f)));
        Assert.Equal((SlotResult.Placed, Up1, 0, 1), Near(1, 1, new Box(0, 121, 200, 180)));
    }

    [Fact]
    public void BelowRefusesASlotThatTheBoundsClampBackOverTheAnchor()
    {
        // Anchor 100..140, pitch 60: the first slot is 40..80, the next -20..20.
        Box Below(Box bounds, out int skipped)
        {
            UiPlacement.TrySlotBelow(Anchor, 60, 0f, null, 2, bounds, out Box placed, out skipped);
            return placed;
        }

        // 40..80 clamps up to 60..100, which only touches the anchor bottom at 100 and is
        // accepted.
        Assert.Equal(new Box(0, 60, 100, 100), Below(new Box(0, 60, 200, 300), out int skipped));
        Assert.Equal(0, skipped);
        // Bounds from 90 up clamp every slot to 90..130, over most of the anchor.
        Assert.Equal(default(Box), Below(new Box(0, 90, 200, 300), out skipped));
        Assert.Equal(2, skipped);
    }

    private static (SlotResult, Box, int) Right(int maxSlots, Box bounds, params Box[] obstacles)
    {
        // Anchor 0..100 wide; slots are 50 wide one gap of 10 apart: 110..160, 170..220, ...
        SlotResult result = UiPlacement.TrySlotRight(new Box(0, 0, 100, 40), 50, -10, 0f, obstacles, maxSlots,
            bounds, out Box placed, out int skipped);
        return (result, placed, skipped);
    }

    [Fact]
    public void RightStepsByWidthPlusGapAndClampsIntoTheBounds()
    {
        Box none = default;
        // The first slot is hit, so the second, 170..220, is used. A max of 0 still checks one
        // slot, as the skip count of 1 shows. Bounds ending at 150 slide 110..160 left to
        // 100..150.
        Assert.Equal((SlotResult.Placed, new Box(110, 0, 160, 40), 0), Right(3, none));
        Assert.Equal((SlotResult.Placed, new Box(170, 0, 220, 40), 1), Right(3, none, new Box(120, 10, 130, 20)));
        Assert.Equal((SlotResult.Blocked, none, 1), Right(0, none, new Box(120, 10, 130, 20)));
        Assert.Equal((SlotResult.Placed, new Box(100, 0, 150, 40), 0), Right(3, new Box(0, -100, 150, 100)));
        // A clamped slot that lands on an obstacle is refused, and every later slot clamps back onto it.
        Assert.Equal((SlotResult.Blocked, none, 3), Right(3, new Box(0, -100, 150, 100), new Box(95, 0, 105, 40)));
        // Bounds only 40 wide, narrower than a 50-wide slot, give Blocked with no skips.
        Assert.Equal((SlotResult.Blocked, none, 0), Right(3, new Box(0, -100, 40, 100)));

        SlotResult unusable = UiPlacement.TrySlotRight(new Box(0, 0, 0, 40), 50, 10, 0f, null, 3, none, out _, out _);
        Assert.Equal(SlotResult.NotYet, unusable);
    }

    [Fact]
    public void WatchReportsTheFirstChangeAgainstTheLastAcceptedObservation()
    {
        var watch = new PlacementWatch(0.5f);
        Box anchor = new Box(0, 0, 100, 40);
        // A zero-width anchor gives None, so the first valid anchor is the one placed.
        Assert.Equal(PlacementAction.None, watch.Observe(new Box(0, 0, 0, 40), "n", true, 0f));
        Assert.Equal(PlacementAction.Place, watch.Observe(anchor, "n", false, 1f));
        Assert.Equal(PlacementAction.None, watch.Observe(anchor, "n", false, 1.1f));
        // The tolerance is 0.75 + 0.0025 * width = 1; drift adds up against the stored anchor.
        Assert.Equal(PlacementAction.None, watch.Observe(UiPlacement.Shifted(anchor, 0.9f, 0), "n", false, 1.2f));
        Assert.Equal(PlacementAction.AnchorMoved, watch.Observe(UiPlacement.Shifted(anchor, 1.8f, 0), "m", true, 1.3f));
        // An empty signature counts as a change from m, but null does not. A NaN box is ignored,
        // and Forget clears the stored state.
        Assert.Equal(PlacementAction.NeighboursChanged, watch.Observe(UiPlacement.Shifted(anchor, 1.8f, 0), "", true, 1.4f));
        Assert.Equal(PlacementAction.None, watch.Observe(UiPlacement.Shifted(anchor, 1.8f, 0), null, false, 1.5f));
        Assert.Equal(PlacementAction.None, watch.Observe(new Box(float.NaN, 0, 5, 5), "x", true, 9f));

        watch.Forget();
        Assert.Equal(PlacementAction.Place, watch.Observe(anchor, "n", false, 2f));
    }

    [Theory]
    [InlineData(0.5f)]
    [InlineData(0f)]
    public void BlockedPlacementRetriesOnlyAfterTheIntervalSinceTheLastAction(float interval)
    {
        var watch = new PlacementWatch(interval);
        Box anchor = new Box(0, 0, 100, 40);
        var actions = new List<PlacementAction>();
        foreach (var (neighbours, now) in new[] { ("n", 3f), ("n", 3.2f), ("n", 3.5f), ("n", 3.9f), ("m", 4f), ("m", 4.4f), ("m", 4.5f) })
        {
            // Place at 3 allows a retry at 3.5 but not 3.9. NeighboursChanged at 4 restarts the
            // wait until 4.5. An interval of 0 gives the same sequence.
            actions.Add(watch.Observe(anchor, neighbours, true, now));
        }
        Assert.Equal(new[]
        {
            PlacementAction.Place, PlacementAction.None, PlacementAction.RetryBlocked, PlacementAction.None,
            PlacementAction.NeighboursChanged, PlacementAction.None, PlacementAction.RetryBlocked,
        }, actions);
    }
}
