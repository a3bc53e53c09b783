/*
 * Pins the entry button's rules with xUnit cases. The tests cover where and when EntryPolicy shows
 * the button and lets it be pressed, how state names map to phases, and which points the switches
 * want. They also cover which anchor slot is picked, how feedback text takes over the label and
 * hands it back, when caption retries fall due, and how PressGate refuses a nested press. Each
 * test builds plain values and checks the results of calls, so no test depends on another or on
 * run order.
 */
using System;
using Xunit;

namespace RandomLevel.Core.Tests;

public class EntryTests
{
    /// <summary>
    /// Attribute arguments must be constants, so the three points get short const names for the
    /// data rows below.
    /// </summary>
    private const EntryPoint Select = EntryPoint.RundownSelect;
    private const EntryPoint Match = EntryPoint.RundownMatchmake;
    private const EntryPoint LobbyPoint = EntryPoint.Lobby;

    /// <summary>
    /// Columns are point, phase, in-lobby, master, session, then the expected visible and clickable
    /// flags. For example, in the Lobby phase a non-master sees the select-point button but cannot
    /// press it, while at the lobby point a non-master sees nothing. At the select point the button
    /// is hidden from DropTransition onward.
    /// </summary>
    [Theory]
    [InlineData(Select, GamePhase.Menu, false, false, true, true, true)]
    [InlineData(LobbyPoint, GamePhase.Menu, false, true, true, false, false)]
    [InlineData(Select, GamePhase.Menu, true, true, true, false, false)]
    [InlineData(Match, GamePhase.Offline, true, false, true, true, true)]
    [InlineData(Select, GamePhase.Offline, false, false, false, false, false)]
    [InlineData(LobbyPoint, GamePhase.Offline, false, true, true, false, false)]
    [InlineData(Select, GamePhase.Lobby, false, true, true, false, false)]
    [InlineData(Select, GamePhase.Lobby, true, false, true, true, false)]
    [InlineData(Match, GamePhase.Lobby, true, false, true, true, false)]
    [InlineData(LobbyPoint, GamePhase.Lobby, true, false, true, false, false)]
    [InlineData(LobbyPoint, GamePhase.Lobby, true, true, false, true, true)]
    [InlineData(Match, GamePhase.Lobby, true, true, true, true, true)]
    [InlineData(Select, GamePhase.DropTransition, true, true, true, false, false)]
    [InlineData(Select, GamePhase.InLevel, true, true, true, false, false)]
    [InlineData(Select, GamePhase.PostLevel, true, true, true, false, false)]
    [InlineData(Select, GamePhase.Other, false, false, true, false, false)]
    public void DecideShowsTheButtonOnlyWhereAndWhenItMayFire(EntryPoint point, GamePhase phase, bool inLobby,
        bool master, bool session, bool visible, bool clickable)
    {
        var state = new EntryState(phase, inLobby, master, session);
        EntryDecision decision = EntryPolicy.Decide(point, state);
        Assert.Equal((visible, clickable), (decision.Visible, decision.Clickable));
        Assert.False(string.IsNullOrEmpty(decision.Reason));
        // MayPress must agree with Decide: it is true exactly when the button is both visible and
        // clickable, and it hands back the same reason, which Decide must never leave empty.
        Assert.Equal(visible && clickable, EntryPolicy.MayPress(point, state, out string reason));
        Assert.Equal(decision.Reason, reason);
    }

    [Fact]
    public void ANonHostIsToldOnlyTheHostMayChangeTheExpedition()
    {
        // Uses the three-argument EntryState, in the lobby without master; the refusal text has to
        // mention the host.
        Assert.False(EntryPolicy.MayPress(Select, new EntryState(GamePhase.Lobby, true, false), out string reason));
        Assert.Contains("only the host", reason);
    }

    /// <summary>
    /// Matching is case-sensitive: "lobby" falls to Other just as null does.
    /// </summary>
    [Theory]
    [InlineData("NoLobby", GamePhase.Menu)]
    [InlineData("Offline", GamePhase.Offline)]
    [InlineData("Lobby", GamePhase.Lobby)]
    [InlineData("StopElevatorRide", GamePhase.DropTransition)]
    [InlineData("CaptureRecall", GamePhase.InLevel)]
    [InlineData("ExpeditionAbort", GamePhase.PostLevel)]
    [InlineData("lobby", GamePhase.Other)]
    [InlineData(null, GamePhase.Other)]
    public void PhaseOfMatchesStateNamesExactly(string? name, GamePhase phase)
    {
        Assert.Equal(phase, EntryPolicy.PhaseOf(name));
    }

    [Fact]
    public void SwitchesWantAPointOnlyWithTheMasterSwitchAndItsOwnSwitchOn()
    {
        var onlySelect = new EntrySwitches(true, true, false, false);
        var onlyMatch = new EntrySwitches(true, false, true, false);
        var onlyLobby = new EntrySwitches(true, false, false, true);
        var masterOff = new EntrySwitches(false, true, true, true);
        var all = new EntrySwitches(true, true, true, true);

        // ConvertAll yields one Wants result per entry of EntrySwitches.All. The expected arrays
        // need All to list the select, matchmake and lobby points in that order.
        Assert.Equal(new[] { true, false, false }, Array.ConvertAll(EntrySwitches.All, onlySelect.Wants));
        Assert.Equal(new[] { false, true, false }, Array.ConvertAll(EntrySwitches.All, onlyMatch.Wants));
        Assert.Equal(new[] { false, false, true }, Array.ConvertAll(EntrySwitches.All, onlyLobby.Wants));
        Assert.Equal(new[] { false, false, false }, Array.ConvertAll(EntrySwitches.All, masterOff.Wants));
        // An undefined point value is never wanted, even with every switch on.
        Assert.False(all.Wants((EntryPoint)42));
    }

    [Theory]
    [InlineData("E", "EV", "S")]
    [InlineData("V", "EV", "S")]
    [InlineData("EV", "", "P")]
    [InlineData("I", "V", "N")]
    [InlineData("EV", "EVI", "S")]
    [InlineData("EVI", "EV", "P")]
    [InlineData("EV", "EV", "P")]
    public void PickPrefersTheOnlyShownThenTheOnlyLiveSlotElsePrimary(string primary, string secondary, string slot)
    {
        // "P" and "S" stand for Primary and Secondary; any other code expects None.
        AnchorSlot expected = slot == "P" ? AnchorSlot.Primary : slot == "S" ? AnchorSlot.Secondary : AnchorSlot.None;
        Assert.Equal(expected, EntryAnchor.Pick(Candidate(primary), Candidate(secondary)));
    }

    private static AnchorCandidate Candidate(string flags) =>
        new AnchorCandidate(flags.Contains('E'), flags.Contains('V'), flags.Contains('I'));

    [Fact]
    public void FeedbackOwnsTheLabelUntilItExpiresThenTheCaptionReturns()
    {
        // Empty text starts no feedback, and a null message resolves straight to the caption.
        Assert.False(EntryFeedback.Start("", 10f).Active);
        Assert.Equal("cap", EntryFeedback.Resolve(EntryFeedback.Start(null, 10f), 10f, "cap"));

        // Even a requested 0.1 s lasts until 10.5, half a second after the start at 10. The
        // default length gives 13, three seconds after the start.
        FeedbackState state = EntryFeedback.Start("fail", 10f, 0.1f);
        Assert.Equal(10.5f, state.Until);
        Assert.Equal(13f, EntryFeedback.Start("fail", 10f).Until);
        Assert.Equal("fail", EntryFeedback.Resolve(state, 10.4f, "cap"));
        Assert.False(EntryFeedback.Expired(state, 10.4f));
        // At exactly Until the feedback counts as expired, so the boundary instant already shows
        // the caption again.
        Assert.Equal("cap", EntryFeedback.Resolve(state, 10.5f, "cap"));
        Assert.True(EntryFeedback.Expired(state, 10.5f));
        // With the feedback expired and a null caption, Resolve gives an empty string rather than
        // null.
        Assert.Equal(string.Empty, EntryFeedback.Resolve(state, 11f, null));
        // A default state never expires, whatever the time.
        Assert.False(EntryFeedback.Expired(default, 99f));
    }

    /// <summary>
    /// A null applied value counts as nothing written, so only a non-empty wanted value needs a
    /// write. Otherwise the comparison is ordinal, so "x" against "X" needs one, and so does "x"
    /// against an empty string.
    /// </summary>
    [Theory]
    [InlineData(null, "", false)]
    [InlineData(null, null, false)]
    [InlineData(null, "x", true)]
    [InlineData("", null, false)]
    [InlineData("x", "x", false)]
    [InlineData("x", "X", true)]
    [InlineData("x", "", true)]
    public void NeedsWriteComparesOrdinallyAndTreatsNullAppliedAsNothingWritten(string? applied, string? wanted, bool needs)
    {
        Assert.Equal(needs, EntryFeedback.NeedsWrite(applied, wanted));
    }

    [Fact]
    public void AppliedTextAdvancesOnlyOnAVerifiedWrite()
    {
        // The applied text moves to the wanted text only when the write was verified; a null
        // wanted value is stored as an empty string.
        Assert.Equal("old", EntryFeedback.AdvanceApplied("old", "new", false));
        Assert.Equal("new", EntryFeedback.AdvanceApplied("old", "new", true));
        Assert.Equal(string.Empty, EntryFeedback.AdvanceApplied("old", null, true));
    }

    /// <summary>
    /// The added wait doubles from 0.25 s at one attempt to 1 s at four. From five attempts on it
    /// stays at 2 s, and zero or negative counts retry at once.
    /// </summary>
    [Theory]
    [InlineData(-1, 0f)]
    [InlineData(0, 0f)]
    [InlineData(1, 0.25f)]
    [InlineData(4, 1f)]
    [InlineData(5, 2f)]
    [InlineData(50, 2f)]
    public void CaptionRetriesBackOffThenSettleOnTheIdleInterval(int attempts, float wait)
    {
        Assert.Equal(100f + wait, EntryFeedback.CaptionRetryAt(attempts, 100f));
    }

    [Fact]
    public void PressGateRefusesReentryAndAlwaysReleases()
    {
        var gate = new PressGate();
        bool innerReentered = false;
        bool inner = true;
        // The inner Run inside the outer one must be refused with reentered set, while the outer
        // Run returns its action's true result.
        Assert.True(gate.Run(() => { inner = gate.Run(() => true, out innerReentered); return true; }, out bool reentered));
        Assert.False(reentered);
        Assert.False(inner);
        Assert.True(innerReentered);
        Assert.False(gate.Busy);

        Assert.False(gate.Run(() => false, out reentered));
        Assert.False(reentered);
        // A throwing action's exception reaches the caller. The successful TryEnter that follows
        // shows the gate was released on that path too.
        Assert.Throws<InvalidOperationException>(() => gate.Run(() => throw new InvalidOperationException(), out _));
        Assert.True(gate.TryEnter());
        // While held, a second TryEnter fails until Exit releases the gate.
        Assert.False(gate.TryEnter());
        gate.Exit();
        Assert.False(gate.Busy);
    }
}
