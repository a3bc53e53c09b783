/*
 * Checks several flow policies: SectorFlowPolicy.Decide and MayInvoke, HostPolicy.Decide, and
 * SectorScopePolicy.Resolve and Apply. Each theory builds a facts record from a flag string or
 * plain arguments, calls the policy once, and compares both the verdict and the out reason. A
 * change in check order therefore shows up as a different reason even when the verdict stays the
 * same. The sector rows share a budget of 8, and the scope rows share one candidate array.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace RandomLevel.Core.Tests;

public class FlowPolicyTests
{
    // Flags: L in lobby, I target icon drawn, X no longer allowed, H host changed. Budget is 8.
    [Theory]
    [InlineData("X", "", "C", "C", "C", 0f, SectorAction.Abandon, SectorFlowPolicy.ReasonNoTarget)]
    [InlineData("XH", "C", "C", "", "C", 0f, SectorAction.Abandon, SectorFlowPolicy.ReasonSwitchOff)]
    [InlineData("HLI", "C", "C", "", "C", 0f, SectorAction.Abandon, SectorFlowPolicy.ReasonHostChanged)]
    [InlineData("I", "C", "B", "C", "A", 99f, SectorAction.InvokeIcon, SectorFlowPolicy.ReasonReadyPreview)]
    [InlineData("LI", "C", "B", "C", "A", 99f, SectorAction.InvokeChange, SectorFlowPolicy.ReasonReadyChange)]
    [InlineData("", "C", "B", "C", "A", 1f, SectorAction.Abandon, SectorFlowPolicy.ReasonManualSector)]
    [InlineData("", "C", "B", "C", "", 1f, SectorAction.Abandon, SectorFlowPolicy.ReasonManualSector)]
    [InlineData("", "C", "A", "C", "A", 8f, SectorAction.WaitSector, SectorFlowPolicy.ReasonWaitingSector)]
    [InlineData("", "C", "A", "C", "A", 8.1f, SectorAction.Abandon, SectorFlowPolicy.ReasonBudget)]
    [InlineData("", "C", "", "C", "A", 1f, SectorAction.WaitSector, SectorFlowPolicy.ReasonWaitingSector)]
    [InlineData("", "C", "B", "", "A", 99f, SectorAction.InvokeSector, SectorFlowPolicy.ReasonSwitchOnce)]
    [InlineData("", "C", "C", "C", "A", 8f, SectorAction.WaitSector, SectorFlowPolicy.ReasonWaitingIcon)]
    [InlineData("", "C", "C", "", "A", 9f, SectorAction.Abandon, SectorFlowPolicy.ReasonBudget)]
    public void SectorDecideAbandonsFirstThenTakesShortcutsThenWaitsWithinBudget(string flags, string target,
        string page, string requested, string started, float elapsed, SectorAction action, string reason)
    {
        // Flags are found by letter, so their order in the string does not matter; X is inverted
        // into the allowed argument. The rows trace the check order: an empty target is reported
        // before the switch being off, and the switch before a host change, even when the lobby
        // and icon flags are set.
        var progress = new SectorProgress(flags.Contains('L'), target, page, requested, started,
            flags.Contains('I'), elapsed, 8f, !flags.Contains('X'), flags.Contains('H'));
        // Shortcut rows with elapsed 99 still invoke, so Decide does not hold InvokeIcon,
        // InvokeChange or a first InvokeSector to the budget. Waiting holds at exactly 8 and
        // abandons at 8.1, so the bound is inclusive. A page that differs from both the target and
        // the started page while a request exists abandons as a manual sector change, even at
        // elapsed 1.
        Assert.Equal(action, SectorFlowPolicy.Decide(progress, out string why));
        Assert.Equal(reason, why);
    }

    [Theory]
    [InlineData(SectorAction.WaitSector, 0f, false, "")]
    [InlineData(SectorAction.Abandon, 0f, false, "")]
    [InlineData(SectorAction.InvokeIcon, 8f, true, "")]
    [InlineData(SectorAction.InvokeSector, 1f, true, "")]
    [InlineData(SectorAction.InvokeChange, 8.1f, false, SectorFlowPolicy.ReasonBudget)]
    public void MayInvokeAllowsOnlyInvokeActionsInsideTheBudget(SectorAction action, float elapsed, bool may, string reason)
    {
        // WaitSector and Abandon return false with an empty reason. Invoke actions pass at 8
        // against a budget of 8 and are refused at 8.1 with ReasonBudget.
        Assert.Equal(may, SectorFlowPolicy.MayInvoke(action, elapsed, 8f, out string why));
        Assert.Equal(reason, why);
    }

    // Flags: L in lobby, M master, T target active, O loadout shown, W within deadline, C host
    // confirmed, s host state unreadable, r current room id unreadable.
    [Theory]
    [InlineData("LMTOW", 5, 5, HostVerdict.Created, HostPolicy.ReasonCreated)]
    [InlineData("LMTW", 5, 5, HostVerdict.WaitForRoom, HostPolicy.ReasonWaiting)]
    [InlineData("LMTOW", 5, 0, HostVerdict.WaitForRoom, HostPolicy.ReasonWaiting)]
    [InlineData("LMTOWr", 5, 6, HostVerdict.WaitForRoom, HostPolicy.ReasonWaiting)]
    [InlineData("LTOWCs", 5, 5, HostVerdict.WaitForRoom, HostPolicy.ReasonWaiting)]
    [InlineData("MTOWC", 5, 6, HostVerdict.RoomGone, HostPolicy.ReasonOtherRoom)]
    [InlineData("MTOWC", 5, 5, HostVerdict.RoomGone, HostPolicy.ReasonLeftRoom)]
    [InlineData("LTOWC", 5, 5, HostVerdict.NotHost, HostPolicy.ReasonLostHost)]
    [InlineData("LMTO", 0, 0, HostVerdict.LateNoRoomId, HostPolicy.ReasonNoRoomId)]
    [InlineData("LMTO", 5, 0, HostVerdict.LateNoRoomId, HostPolicy.ReasonIdentityUnreadable)]
    [InlineData("LMTOr", 5, 5, HostVerdict.LateNoRoomId, HostPolicy.ReasonIdentityUnreadable)]
    [InlineData("LMTOs", 5, 5, HostVerdict.LateUnreadable, HostPolicy.ReasonStateUnreadable)]
    [InlineData("LTO", 5, 5, HostVerdict.LateNeverHosted, HostPolicy.ReasonNotTheHost)]
    [InlineData("TO", 5, 5, HostVerdict.LateNeverHosted, HostPolicy.ReasonNeverHosted)]
    [InlineData("LMTO", 5, 5, HostVerdict.LateAfterDeadline, HostPolicy.ReasonAfterDeadline)]
    [InlineData("LM", 5, 5, HostVerdict.LateTargetMismatch, HostPolicy.ReasonTargetNotActive)]
    [InlineData("LMT", 5, 5, HostVerdict.LateLoadoutMissing, HostPolicy.ReasonNoLoadout)]
    public void HostDecideWaitsInsideTheDeadlineAndNamesTheFirstMissingFactAfterIt(string flags, int roomId,
        int roomIdNow, HostVerdict verdict, string reason)
    {
        // The first argument is true in every row; s and r are inverted into readable flags.
        // Inside the deadline, any gap gives WaitForRoom: a missing loadout, a current room id of
        // 0, an unreadable room id even when 5 and 6 differ, or a confirmed non-master whose state
        // cannot be read.
        var facts = new HostFacts(true, flags.Contains('L'), flags.Contains('M'), flags.Contains('T'),
            flags.Contains('O'), (ulong)roomId, (ulong)roomIdNow, flags.Contains('W'), flags.Contains('C'),
            !flags.Contains('s'), !flags.Contains('r'));
        // Past the deadline each verdict names one missing fact. With both target and loadout
        // missing (LM), the target is reported. With every fact present, the verdict is
        // LateAfterDeadline. Leaving the lobby after confirmation gives RoomGone, split by whether
        // the room id changed.
        Assert.Equal(verdict, HostPolicy.Decide(facts, out string why));
        Assert.Equal(reason, why);
    }

    /// <summary>
    /// Take(candidateCount) exposes only a prefix, so a count of 2 leaves just the keyless merged
    /// entry and B.
    /// </summary>
    private static readonly SectorCandidate[] Candidates =
    {
        new SectorCandidate(null, 5, 5, "merged"), new SectorCandidate("B", 0, 4, null),
        new SectorCandidate("C", 3, 5, null), new SectorCandidate("D", 2, 2, null),
    };

    [Theory]
    [InlineData(PoolScope.All, "C", "C", 4, null, SectorScopePolicy.ReasonAll, true)]
    [InlineData(PoolScope.All, null, null, 2, null, SectorScopePolicy.ReasonNone, false)]
    [InlineData(PoolScope.Single, "D", "C", 4, "D", SectorScopePolicy.ReasonCurrent, true)]
    [InlineData(PoolScope.Single, "B", "C", 4, "B", SectorScopePolicy.ReasonCurrentEmpty, false)]
    [InlineData(PoolScope.Single, null, "B", 2, null, SectorScopePolicy.ReasonNone, false)]
    [InlineData(PoolScope.Single, "", "D", 4, "D", SectorScopePolicy.ReasonLastTrusted, true)]
    [InlineData(PoolScope.Single, null, "B", 4, "C", SectorScopePolicy.ReasonColdStart, true)]
    public void ResolvePrefersExplicitThenLastTrustedThenFirstUsableSector(PoolScope mode, string? explicitKey,
        string? lastTrusted, int candidateCount, string? key, string reason, bool usable)
    {
        // An explicit key wins and is kept even when its sector is empty: B gives
        // ReasonCurrentEmpty and is unusable, with no fallback. An empty explicit string counts as
        // absent, so the last trusted D is used. A last trusted B is passed over on cold start in
        // favour of C. All mode returns no key.
        SectorResolution scope = SectorScopePolicy.Resolve(mode, explicitKey, lastTrusted, Candidates.Take(candidateCount).ToList());
        Assert.Equal((mode, key, reason, usable), (scope.Mode, scope.Key, scope.Reason, scope.Usable));
    }

    [Fact]
    public void ApplyKeepsOrderFiltersByKeyAndKeepsTheFirstOfEachId()
    {
        PlayableLevel L(string id, string key) => new PlayableLevel { Id = id, RundownKey = key };
        var levels = new List<PlayableLevel> { L("1", "C"), L("2", "D"), null, L("3", "C"), L("1", "D"), L("2", "C"), L("4", "c") };

        // Keys compare case-sensitively, so 4c is excluded. Duplicates are removed only among rows
        // that pass the key filter, which is why 2C survives although 2D came earlier.
        List<PlayableLevel> single = SectorScopePolicy.Apply(levels, new SectorResolution(PoolScope.Single, "C", "", true));
        Assert.Equal(new[] { "1C", "3C", "2C" }, single.Select(l => l.Id + l.RundownKey));
        // All mode keeps the first row of each id, so the later 1D and 2C are dropped.
        List<PlayableLevel> all = SectorScopePolicy.Apply(levels, new SectorResolution(PoolScope.All, null, "", true));
        Assert.Equal(new[] { "1C", "2D", "3C", "4c" }, all.Select(l => l.Id + l.RundownKey));
        Assert.Empty(SectorScopePolicy.Apply(null, new SectorResolution(PoolScope.All, null, "", true)));
    }
}
