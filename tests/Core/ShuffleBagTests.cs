/*
 * Checks ShuffleBag, which deals a pool of ids in shuffled rounds. It can avoid the previous pick
 * and recent ids, can requeue ids, and rebuilds when the pool changes. Cases loop over fixed seeds
 * so each assertion holds for many shuffles.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace RandomLevel.Core.Tests;

public class ShuffleBagTests
{
    private static readonly string[] Pool = { "a", "b", "c", "d", "e" };

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void EveryRoundOffersEachIdOnceAndRoundsDoNotJoinOnARepeat(bool avoidRepeats)
    {
        for (int seed = 0; seed < 40; seed++)
        {
            var bag = new ShuffleBag(seed);
            var picks = new List<string>();
            for (int i = 0; i < Pool.Length * 3; i++)
            {
                picks.Add(bag.Next(Pool, null, 0, avoidRepeats));
            }
            for (int round = 0; round < 3; round++)
            {
                // Each block of five picks is a full permutation of the pool. With avoidRepeats no
                // two neighbours match, even across rounds.
                Assert.Equal(Pool, picks.Skip(round * Pool.Length).Take(Pool.Length).OrderBy(p => p, System.StringComparer.Ordinal));
            }
            if (avoidRepeats)
            {
                Assert.All(Enumerable.Range(1, picks.Count - 1), i => Assert.NotEqual(picks[i - 1], picks[i]));
            }
        }
    }

    [Theory]
    [InlineData(2, new[] { "a", "b" })]
    [InlineData(9, new[] { "a", "b", "c" })]
    public void RecentIdsInsideTheCappedWindowAreAvoided(int window, string[] avoided)
    {
        var recent = new[] { "a", "b", "c", "d" };
        var seen = new HashSet<string>();
        for (int seed = 0; seed < 40; seed++)
        {
            string pick = new ShuffleBag(seed).Next(Pool, recent, window, true);
            // Window 2 excludes a and b; window 9 excludes only a, b and c, leaving d. The seen
            // count shows every other id is drawn for some seed.
            Assert.DoesNotContain(pick, avoided);
            seen.Add(pick);
            Assert.NotEqual("a", new ShuffleBag(seed).Next(new[] { "a", "b" }, recent, window, true));
        }
        Assert.Equal(Pool.Length - avoided.Length, seen.Count);

        var unguarded = new HashSet<string>();
        for (int seed = 0; seed < 40; seed++)
        {
            unguarded.Add(new ShuffleBag(seed).Next(Pool, recent, window, false));
        }
        // Without the guard, a recent id can be chosen.
        Assert.Contains("a", unguarded);
    }

    [Fact]
    public void WhenEveryQueuedIdIsAvoidedTheFrontIsTakenAnyway()
    {
        var pool = new[] { "a", "b", "c" };
        var bag = new ShuffleBag(3);
        var drawn = new[] { bag.Next(pool, null, 0, true), bag.Next(pool, null, 0, true) };
        string left = pool.Except(drawn).Single();

        // The one id left is also the recent one; it is returned anyway and the bag empties.
        Assert.Equal(left, bag.Next(pool, new[] { left }, 1, true));
        Assert.Equal(0, bag.Remaining);
    }

    [Fact]
    public void RequeuePutsTheIdBackAtTheFrontAndClearsTheRepeatGuard()
    {
        var bag = new ShuffleBag(5);
        string first = bag.Next(Pool, null, 0, true);
        bag.Requeue(first);
        bag.Requeue(first);
        // A second Requeue adds no extra copy, and Last is cleared so the same id can follow at
        // once.
        Assert.Equal(Pool.Length, bag.Remaining);
        Assert.Null(bag.Last);
        Assert.Equal(first, bag.Next(Pool, null, 0, true));
    }

    [Fact]
    public void RequeueDeferredSendsTheIdToTheEndOfTheRound()
    {
        var bag = new ShuffleBag(7);
        string first = bag.Next(Pool, null, 0, true);
        string second = bag.Next(Pool, null, 0, true);
        bag.RequeueDeferred(first);
        bag.RequeueDeferred(second);
        Assert.Equal(Pool.Length, bag.Remaining);

        var rest = Enumerable.Range(0, Pool.Length).Select(_ => bag.Next(Pool, null, 0, true)).ToList();
        // Deferred ids come last, in requeue order, without repeats.
        Assert.Equal(new[] { first, second }, rest.Skip(Pool.Length - 2));
        Assert.Equal(Pool.Length, rest.Distinct().Count());
    }

    [Fact]
    public void AChangedPoolOrderRebuildsTheBag()
    {
        var bag = new ShuffleBag(1);
        Assert.False(bag.Matches(Pool));
        bag.Next(Pool, null, 0, true);
        bag.Next(Pool, null, 0, true);
        Assert.True(bag.Matches(Pool));

        string[] reordered = Pool.Reverse().ToArray();
        Assert.False(bag.Matches(reordered));
        bag.Next(reordered, null, 0, true);
        // A reordered pool fails Matches, so a fresh round of five starts and leaves four; an
        // empty pool gives null.
        Assert.Equal(Pool.Length - 1, bag.Remaining);
        Assert.Null(bag.Next(new string[0], null, 0, true));
    }
}
