/*
 * Declares enums for entry points, drop reasons, host verdicts, page sightings, pool scope and
 * sector actions, with no logic of their own.
 */
namespace RandomLevel.Core
{
    public enum EntryPoint
    {
        RundownSelect,
        RundownMatchmake,
        Lobby
    }

    /// <summary>
    /// None is zero, so default(DropReason) is None; likewise WaitForRoom is the default
    /// HostVerdict.
    /// </summary>
    public enum DropReason
    {
        None = 0,
        Duplicate = 1,
        Disabled = 2,
        NoLayout = 3,
        Locked = 4,
        Hidden = 5,
        SinglePlayer = 6,
        IndexMismatch = 7,
        TierFiltered = 8,
        InvalidIndex = 9
    }

    public enum HostVerdict
    {
        WaitForRoom = 0,
        Created = 1,
        RoomGone = 2,
        NotHost = 3,
        LateNoRoomId = 4,
        LateTargetMismatch = 5,
        LateLoadoutMissing = 6,
        LateNeverHosted = 7,
        LateAfterDeadline = 8,
        LateUnreadable = 9
    }

    public enum PageSighting
    {
        Here = 0,
        Elsewhere = 1,
        Unreadable = 2
    }

    public enum PoolScope
    {
        Single = 0,
        All = 1
    }

    public enum SectorAction
    {
        None = 0,
        InvokeSector = 1,
        WaitSector = 2,
        InvokeIcon = 3,
        InvokeChange = 4,
        Abandon = 5
    }
}
