/*
 * Turns one snapshot of a pending sector switch into the next action and a fixed reason string.
 * Decide checks the abandon conditions first, then the lobby and icon shortcuts, then whether the
 * page already shows the target. MayInvoke applies the time budget again right before any invoke
 * action is carried out. Every input is in the snapshot, so the same SectorProgress always yields
 * the same action. SameSector is the shared comparison, and it never matches an empty sector.
 */
using System;

namespace RandomLevel.Core;

// One reading of how far a pending shuffle's sector work has gotten, so every decision is
// reproducible from a snapshot alone.
public readonly struct SectorProgress
{
    // True while the player is in a lobby.
    public readonly bool InLobby;

    // The sector the selected layout belongs to. "" when no playable layout is selected at all.
    public readonly string TargetSector;

    // The sector the game's page currently shows. "" when unreadable.
    public readonly string PageSector;

    // The sector a switch was requested for. "" while none is running.
    public readonly string RequestedSector;

    // True once the layout's expedition icon is part of the page.
    public readonly bool TargetIconDrawn;

    // The sector the page showed the moment this press was issued.
    public readonly string StartedSector;

    /// <summary>
    /// Elapsed and Budget are compared with a strict greater-than everywhere, so an elapsed time
    /// exactly equal to the budget still counts as inside it.
    /// </summary>
    public readonly float Elapsed;
    public readonly float Budget;
    /// <summary>
    /// When StillAllowed is false or HostChanged is true, Decide abandons before it looks at any
    /// sector or icon state.
    /// </summary>
    public readonly bool StillAllowed;
    public readonly bool HostChanged;

    public SectorProgress(
        bool inLobby,
        string targetSector,
        string pageSector,
        string requestedSector,
        string startedSector,
        bool targetIconDrawn,
        float elapsed,
        float budget,
        bool stillAllowed,
        bool hostChanged)
    {
        InLobby = inLobby;
        TargetSector = targetSector;
        PageSector = pageSector;
        RequestedSector = requestedSector;
        StartedSector = startedSector;
        TargetIconDrawn = targetIconDrawn;
        Elapsed = elapsed;
        Budget = budget;
        StillAllowed = stillAllowed;
        HostChanged = hostChanged;
    }
}

// Decides the next move of a sector-specific shuffle.
public static class SectorFlowPolicy
{
    public const string ReasonNoTarget = "no target sector";
    public const string ReasonSwitchOff = "entry switched off or no longer allowed";
    public const string ReasonHostChanged = "the lobby host changed during the pending press";
    public const string ReasonManualSector = "the player selected another sector by hand; not overriding it";
    public const string ReasonSectorTimeout = "the game did not show the wanted sector in time";
    public const string ReasonIconTimeout = "the game did not draw the target's expedition icon in time";
    public const string ReasonBudget = "the pending press ran out of its time budget";
    public const string ReasonSwitchOnce = "one sector switch per press";
    public const string ReasonSameSector = "the page already shows the target sector";
    public const string ReasonWaitingSector = "waiting for the game to show the target sector";
    public const string ReasonWaitingIcon = "waiting for the target's expedition icon";
    public const string ReasonReadyChange = "hosted lobby: change the room in place";
    public const string ReasonReadyPreview = "no lobby: select the level through the game's own icon";
    public const string ReasonWaitingSelectionStage = "waiting for the page to draw the sector rings";
    public const string ReasonOpeningSelectionStage = "opening the page's own sector selection stage";

    // Target-first. The only states that may invoke something are the ones marked Ready: inside a
    // lobby, or outside it once the target's icon is drawn.
    public static SectorAction Decide(SectorProgress progress, out string reason)
    {
        if (string.IsNullOrEmpty(progress.TargetSector))
        {
            reason = ReasonNoTarget;
            return SectorAction.Abandon;
        }

        if (!progress.StillAllowed)
        {
            reason = ReasonSwitchOff;
            return SectorAction.Abandon;
        }

        if (progress.HostChanged)
        {
            reason = ReasonHostChanged;
            return SectorAction.Abandon;
        }

        // The target's own icon is the live page proof.
        if (!progress.InLobby && progress.TargetIconDrawn)
        {
            reason = ReasonReadyPreview;
            return SectorAction.InvokeIcon;
        }

        // In a lobby the room is changed in place whatever the page or icon show, so none of the
        // waiting or budget branches below apply to lobbies.
        if (progress.InLobby)
        {
            reason = ReasonReadyChange;
            return SectorAction.InvokeChange;
        }

        // An empty PageSector never counts as on target, so an unreadable page falls into the
        // switching branch.
        bool pageOnTarget = !string.IsNullOrEmpty(progress.PageSector)
            && string.Equals(progress.PageSector, progress.TargetSector, StringComparison.Ordinal);
        bool asked = !string.IsNullOrEmpty(progress.RequestedSector);

        if (!pageOnTarget)
        {
            // A sector change away from the started sector while ours is pending is the player's own doing.
            if (asked
                && !string.IsNullOrEmpty(progress.PageSector)
                && !SameSector(progress.PageSector, progress.StartedSector))
            {
                // Example: the press started on A, the target is C, C was requested and the page
                // now reads B, so the press is abandoned. If the page still reads A, it falls
                // through to the budget check. An empty StartedSector never matches, so any
                // readable page that is off the target counts as manual.
                reason = ReasonManualSector;
                return SectorAction.Abandon;
            }

            if (!asked)
            {
                // Nothing of ours is in flight yet: ask exactly once, then only watch the page.
                reason = ReasonSwitchOnce;
                // The request is issued without a budget check here; MayInvoke applies the budget
                // at the moment of invoking.
                return SectorAction.InvokeSector;
            }

            // Example: with budget 8, elapsed 8 keeps waiting and elapsed 8.1 abandons.
            if (progress.Elapsed > progress.Budget)
            {
                reason = ReasonBudget;
                return SectorAction.Abandon;
            }

            reason = ReasonWaitingSector;
            return SectorAction.WaitSector;
        }

        // The page shows the target sector: wait for its icon.
        if (!progress.TargetIconDrawn)
        {
            // Both waits share the one budget counted from the press, not a separate window for
            // each stage.
            if (progress.Elapsed > progress.Budget)
            {
                reason = ReasonBudget;
                return SectorAction.Abandon;
            }

            reason = ReasonWaitingIcon;
            return SectorAction.WaitSector;
        }

        reason = ReasonReadyPreview;
        return SectorAction.InvokeIcon;
    }

    // The gate evaluated at the invoke itself. Refuses with the budget reason once the pending
    // press has run past its window.
    public static bool MayInvoke(SectorAction action, float elapsed, float budget, out string reason)
    {
        // Any action other than the three invoke kinds is refused with an empty reason, so a
        // caller can tell a non-invoke from a budget refusal by the reason.
        reason = string.Empty;
        if (action != SectorAction.InvokeIcon
            && action != SectorAction.InvokeChange
            && action != SectorAction.InvokeSector)
        {
            return false;
        }

        if (elapsed > budget)
        {
            reason = ReasonBudget;
            return false;
        }

        return true;
    }

    // A switch is manual when the page drifted away from the previous sector and from the sector
    // the press started on, and is not the target either.
    public static bool IsManualChoice(
        string pageSector,
        string previousSector,
        string startedSector,
        string targetSector)
    {
        // Without a readable page or a previous reading there is nothing to compare, so no manual
        // choice is reported.
        if (string.IsNullOrEmpty(pageSector) || string.IsNullOrEmpty(previousSector))
        {
            return false;
        }

        if (SameSector(pageSector, previousSector))
        {
            return false;
        }

        if (SameSector(pageSector, startedSector))
        {
            return false;
        }

        // Example: with previous A, started A and target C, page B is manual and page C or A is
        // not. An empty started or target sector never matches, so it exempts nothing.
        if (SameSector(pageSector, targetSector))
        {
            return false;
        }

        return true;
    }

    // True while the decision is still waiting on the sector.
    public static bool IsWaiting(SectorAction action)
        => action == SectorAction.WaitSector || action == SectorAction.InvokeSector;

    /// <summary>
    /// This is an ordinal comparison in which an empty or null side never matches, even against
    /// another empty value, so a missing reading can never look like agreement.
    /// </summary>
    public static bool SameSector(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
        {
            return false;
        }

        return string.Equals(a, b, StringComparison.Ordinal);
    }
}
