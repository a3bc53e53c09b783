/*
 * Decides whether the random-level button is shown and pressable at each entry point for the
 * current game state. PhaseOf reduces the game's state name to a coarse phase. Decide turns an
 * entry point plus that state into visibility, clickability and a reason. MayPress reduces that
 * decision to a yes or no for a press. The user's switches live separately in EntrySwitches, which
 * Decide does not read.
 */
namespace RandomLevel.Core;

/// <summary>Where the game is in its gameplay lifecycle.</summary>
public readonly struct EntryState
{
    public readonly GamePhase Phase;
    public readonly bool InLobby;
    public readonly bool IsMaster;
    /// <summary>
    /// Only the offline branch of Decide reads SessionUsable; it defaults to true.
    /// </summary>
    public readonly bool SessionUsable;

    public EntryState(GamePhase phase, bool inLobby, bool isMaster, bool sessionUsable = true)
    {
        Phase = phase;
        InLobby = inLobby;
        IsMaster = isMaster;
        SessionUsable = sessionUsable;
    }

    public override string ToString() =>
        "phase=" + Phase + " inLobby=" + InLobby + " isMaster=" + IsMaster +
        " session=" + SessionUsable;
}

/// <summary>The pure, individually testable contract of the button.</summary>
public readonly struct EntryDecision
{
    public readonly bool Visible;
    public readonly bool Clickable;
    public readonly string Reason;

    public EntryDecision(bool visible, bool clickable, string reason)
    {
        Visible = visible;
        Clickable = clickable;
        Reason = reason;
    }

    public static EntryDecision Hidden(string reason) => new EntryDecision(false, false, reason);

    public static EntryDecision Shown(string reason) => new EntryDecision(true, true, reason);

    /// <summary>
    /// In the shown policy this is used only for a non-host in a lobby at a rundown entry point.
    /// </summary>
    public static EntryDecision VisibleButLocked(string reason)
        => new EntryDecision(true, false, reason);
}

/// <summary>
/// Where the button belongs and when it may fire.
///
/// The rundown entry points are offered in the menu and in an offline session; a lobby
/// may be changed in place by its host, and a non-host sees the rundown entry points
/// locked.
/// </summary>
public static class EntryPolicy
{
    /// <summary>
    /// Exact, case-sensitive match on the state name. Any unknown or null name maps to Other, which
    /// Decide always hides.
    /// </summary>
    public static GamePhase PhaseOf(string stateName)
    {
        switch (stateName)
        {
            case "NoLobby": return GamePhase.Menu;
            case "Offline": return GamePhase.Offline;
            case "Lobby": return GamePhase.Lobby;
            case "Generating":
            case "ReadyToStopElevatorRide":
            case "StopElevatorRide":
            case "ReadyToStartLevel": return GamePhase.DropTransition;
            case "InLevel":
            case "Slim":
            case "CaptureRecall": return GamePhase.InLevel;
            case "AfterLevel":
            case "ExpeditionSuccess":
            case "ExpeditionFail":
            case "ExpeditionAbort": return GamePhase.PostLevel;
            default: return GamePhase.Other;
        }
    }

    public static EntryDecision Decide(EntryPoint point, EntryState state)
    {
        // Only the two rundown points count as hostable. The Lobby point is therefore shown only
        // in a lobby the local player hosts, and is hidden everywhere else.
        bool hostable = point == EntryPoint.RundownSelect ||
                        point == EntryPoint.RundownMatchmake;

        // The menu counts only without a lobby. A menu phase while in a lobby falls through to the
        // final switch, where Menu takes the default hidden case.
        if (state.Phase == GamePhase.Menu && !state.InLobby)
        {
            if (!hostable)
            {
                return EntryDecision.Hidden("menu without a lobby: no room to change");
            }
            return EntryDecision.Shown(
                "menu, no lobby: select locally, then start it with the game's host button");
        }

        // The offline branch ignores InLobby. An unusable session hides every point before the
        // hostable check runs.
        if (state.Phase == GamePhase.Offline)
        {
            if (!state.SessionUsable)
            {
                return EntryDecision.Hidden("offline without a usable native session");
            }
            if (!hostable)
            {
                return EntryDecision.Hidden("offline: no room to change");
            }
            return EntryDecision.Shown(
                "offline session: select locally, then start it with the game's own button");
        }

        // The lobby phase alone is not trusted: the session must also report a lobby.
        if (state.Phase == GamePhase.Lobby)
        {
            if (!state.InLobby)
            {
                return EntryDecision.Hidden("lobby phase but SNet reports no lobby");
            }
            // A non-host sees the rundown points visible but locked, with the host-only reason,
            // while the Lobby point is hidden.
            if (!state.IsMaster)
            {
                if (hostable)
                {
                    return EntryDecision.VisibleButLocked(
                        "lobby is not hosted by the local player: only the host may change the expedition");
                }
                return EntryDecision.Hidden("lobby is not hosted by the local player");
            }
            // The host gets every entry point, including Lobby, shown and clickable.
            return EntryDecision.Shown("hosted lobby: the room can be changed in place");
        }

        // Every remaining phase hides the button; only the reason text differs.
        switch (state.Phase)
        {
            case GamePhase.DropTransition:
                return EntryDecision.Hidden("elevator drop in progress");
            case GamePhase.InLevel:
                return EntryDecision.Hidden("inside the level");
            case GamePhase.PostLevel:
                return EntryDecision.Hidden("results / leaving the level");
            default:
                return EntryDecision.Hidden("no hostable menu and no hosted lobby");
        }
    }

    /// <summary>True when a press may apply; otherwise <paramref name="reason"/> says why.</summary>
    public static bool MayPress(EntryPoint point, EntryState state, out string reason)
    {
        // Example: a non-host lobby at RundownSelect is decided visible but locked, so MayPress
        // returns false and passes out the host-only reason.
        EntryDecision decision = Decide(point, state);
        reason = decision.Reason;
        return decision.Visible && decision.Clickable;
    }
}

/// <summary>
/// The user's per-entry-point switches; the master switch turns every entry point off.
/// </summary>
public readonly struct EntrySwitches
{
    public readonly bool Master;
    public readonly bool RundownSelect;
    public readonly bool RundownMatchmake;
    public readonly bool Lobby;

    public EntrySwitches(bool master, bool rundownSelect, bool rundownMatchmake, bool lobby)
    {
        Master = master;
        RundownSelect = rundownSelect;
        RundownMatchmake = rundownMatchmake;
        Lobby = lobby;
    }

    public bool Wants(EntryPoint point)
    {
        // With the master switch off every point is unwanted, whatever its own switch says.
        if (!Master)
        {
            return false;
        }
        switch (point)
        {
            case EntryPoint.RundownSelect: return RundownSelect;
            case EntryPoint.RundownMatchmake: return RundownMatchmake;
            case EntryPoint.Lobby: return Lobby;
            // Any entry point other than the three listed is never wanted.
            default: return false;
        }
    }

    public override string ToString() =>
        "enabled=" + Master + " rundownSelect=" + RundownSelect +
        " rundownMatchmake=" + RundownMatchmake + " lobby=" + Lobby;

    /// <summary>
    /// The three points Wants recognises, in the order callers iterate them.
    /// </summary>
    public static readonly EntryPoint[] All =
        { EntryPoint.RundownSelect, EntryPoint.RundownMatchmake, EntryPoint.Lobby };
}
