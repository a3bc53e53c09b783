/*
 * Turns a snapshot of facts about the host room, taken after the host press, into a verdict and a
 * reason. Decide checks in a fixed order. First comes a change of room id. Next, once hosting was
 * confirmed, comes losing the lobby or host rights. Then comes full success within the deadline,
 * then plain waiting. Only after the deadline does it give a late verdict naming the first missing
 * or unreadable fact.
 */
namespace RandomLevel.Core;

/// <summary>The facts about this session, read together at one moment.</summary>
/// <remarks>
/// <para>
/// <see cref="HostConfirmed"/> is the session's own evidence that this player hosted
/// the room, captured while the room was still being created.
/// </para>
/// <para>
/// <see cref="HostStateKnown"/>/<see cref="RoomIdNowKnown"/> separate "could not be
/// read" from a true negative.
/// </para>
/// </remarks>
public readonly struct HostFacts
{
    public readonly bool Pressed;
    public readonly bool InLobby;
    public readonly bool Master;
    public readonly bool TargetActive;
    public readonly bool LoadoutShown;
    /// <summary>
    /// Room ids use 0 for "none read". RoomId comes from the pre-press snapshot and RoomIdNow from
    /// the current read.
    /// </summary>
    public readonly ulong RoomId;
    public readonly ulong RoomIdNow;
    public readonly bool WithinDeadline;
    public readonly bool HostConfirmed;
    public readonly bool HostStateKnown;
    public readonly bool RoomIdNowKnown;

    /// <summary>
    /// The defaults treat the host state and the current room id as readable, and host confirmation
    /// as absent.
    /// </summary>
    public HostFacts(bool pressed, bool inLobby, bool master, bool targetActive,
                     bool loadoutShown, ulong roomId, ulong roomIdNow, bool withinDeadline,
                     bool hostConfirmed = false, bool hostStateKnown = true,
                     bool roomIdNowKnown = true)
    {
        Pressed = pressed;
        InLobby = inLobby;
        Master = master;
        TargetActive = targetActive;
        LoadoutShown = loadoutShown;
        RoomId = roomId;
        RoomIdNow = roomIdNow;
        WithinDeadline = withinDeadline;
        HostConfirmed = hostConfirmed;
        HostStateKnown = hostStateKnown;
        RoomIdNowKnown = roomIdNowKnown;
    }
}

/// <summary>
/// When a host room counts as created.
///
/// Everything is judged against the room observed on the pre-press snapshot. A different
/// nonzero room id means the lobby the host pressed from is gone. Within the deadline the
/// host stops waiting as soon as the room, the target level and the loadout page agree;
/// after it, a late verdict names what was missing.
/// </summary>
public static class HostPolicy
{
    public const string ReasonWaiting = "waiting inside the room deadline";
    public const string ReasonCreated = "room, level and the native loadout page all reported";
    public const string ReasonLeftRoom = "the room this press produced is gone (no lobby)";
    public const string ReasonOtherRoom = "another room is up now";
    public const string ReasonLostHost = "this player is no longer the host of the room";
    public const string ReasonNotTheHost = "a room exists but this player is not its host";
    public const string ReasonNeverHosted = "this player was never confirmed as the host of the room it saw";
    public const string ReasonNoRoomId = "no room identity was readable";
    public const string ReasonIdentityUnreadable = "the room identity seen earlier could not be read again";
    public const string ReasonStateUnreadable = "the lobby/host state could not be read";
    public const string ReasonTargetNotActive = "the room exists but its active expedition is not this level";
    public const string ReasonNoLoadout = "the room and the level were confirmed but the native loadout page was not reached";
    public const string ReasonAfterDeadline =
        "the room, this level and the loadout page were first read together after the budget";

    public static HostVerdict Decide(HostFacts facts, out string reason)
    {
        // A different nonzero room id means the room the press came from is gone.
        if (facts.RoomIdNowKnown && facts.RoomId != 0 && facts.RoomIdNow != 0
            && facts.RoomIdNow != facts.RoomId)
        {
            reason = ReasonOtherRoom;
            return HostVerdict.RoomGone;
        }

        // Once the session confirmed this player as host, losing the lobby or the host
        // rights ends the wait.
        if (facts.HostConfirmed && facts.HostStateKnown)
        {
            if (!facts.InLobby)
            {
                reason = ReasonLeftRoom;
                return HostVerdict.RoomGone;
            }
            if (!facts.Master)
            {
                reason = ReasonLostHost;
                return HostVerdict.NotHost;
            }
        }

        // Success needs every fact at once, including a nonzero, unchanged room id. One missing
        // fact inside the deadline just keeps waiting.
        if (facts.WithinDeadline
            && facts.HostStateKnown && facts.InLobby && facts.Master
            && facts.RoomIdNowKnown && facts.RoomId != 0 && facts.RoomIdNow == facts.RoomId
            && facts.TargetActive
            && facts.LoadoutShown)
        {
            reason = ReasonCreated;
            return HostVerdict.Created;
        }

        if (facts.WithinDeadline)
        {
            reason = ReasonWaiting;
            return HostVerdict.WaitForRoom;
        }

        // Late verdicts, derived solely from the captured pre-press snapshot.
        if (facts.RoomId == 0)
        {
            reason = ReasonNoRoomId;
            return HostVerdict.LateNoRoomId;
        }

        // A current id of 0 is treated the same as one that could not be read.
        if (!facts.RoomIdNowKnown || facts.RoomIdNow == 0)
        {
            reason = ReasonIdentityUnreadable;
            return HostVerdict.LateNoRoomId;
        }

        if (!facts.HostStateKnown)
        {
            reason = ReasonStateUnreadable;
            return HostVerdict.LateUnreadable;
        }

        // State is readable here, and a confirmed host with readable state that lost its rights
        // already returned earlier. So this is a non-host that was never confirmed, split by
        // whether a lobby exists.
        if (!facts.HostConfirmed && !facts.Master)
        {
            reason = facts.InLobby ? ReasonNotTheHost : ReasonNeverHosted;
            return HostVerdict.LateNeverHosted;
        }

        // Both ids are nonzero and equal by now, because a differing pair returned at the top. So
        // this is full success that only missed the deadline.
        if (facts.InLobby && facts.Master && facts.TargetActive && facts.LoadoutShown)
        {
            reason = ReasonAfterDeadline;
            return HostVerdict.LateAfterDeadline;
        }

        // A wrong active level is reported before a missing loadout page.
        if (!facts.TargetActive)
        {
            reason = ReasonTargetNotActive;
            return HostVerdict.LateTargetMismatch;
        }

        reason = ReasonNoLoadout;
        return HostVerdict.LateLoadoutMissing;
    }
}
