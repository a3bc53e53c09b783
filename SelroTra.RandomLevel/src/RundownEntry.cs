/*
 * Keeps at most one cloned menu button on the rundown page, owned by either the select slot or the
 * matchmake slot according to the config switches. Page events (Attach, OnPageActive, Relayout)
 * and config changes (Sync) all end in Maintain(). Maintain() sweeps stale clones, picks an owner
 * slot, maintains it, may hand the page to the other slot, and tears down whichever slot is not
 * the owner. Per slot, the anchor is the first drawn candidate row; the clone is rebuilt when the
 * anchor changes, and otherwise is re-placed when the slot's watch reports a change. Placement
 * collects obstacle boxes and asks UiPlacement for the nearest free row within the page bounds; if
 * there is none, the clone stays hidden and blocked. The shared static state (_page, _pageActive,
 * _owner and the slot entries) is reset as a whole by Detach().
 */
using System;
using CellMenu;
using RandomLevel.Core;
using UnityEngine;

namespace SelroTra.RandomLevel;

internal static partial class RundownEntry
{
    /// <summary>
    /// SweepStaleClones finds leftover clones by an exact ordinal match on these names, so nothing
    /// else under the page may carry them.
    /// </summary>
    internal const string SelectEntryName = "RandomLevel_RundownSelectEntry";
    internal const string MatchmakeEntryName = "RandomLevel_RundownMatchmakeEntry";

    /// <summary>
    /// Both limits go to TrySlotNear in Place and in CanPlace, and appear in the blocked warning.
    /// Together they allow up to three rows on each side of the anchor.
    /// </summary>
    private const int MaxRowsAbove = 3;
    private const int MaxRowsBelow = 3;

    // Both entries live in the rundown page, not in the expedition window.
    private static CM_PageRundown_New _page;
    /// <summary>
    /// Set only by OnPageActive. While it is true, PageReady skips the activeInHierarchy check.
    /// </summary>
    private static bool _pageActive;

    // One entry per page: the slot that currently carries the page's single entry.
    private static Slot _owner;

    /// <summary>
    /// Used only by the sweep to find clones by name.
    /// </summary>
    private static readonly string[] EntryNames = { SelectEntryName, MatchmakeEntryName };

    /// <summary>
    /// Each slot has its own watch. Detach, a rebuild and a page reactivation each call Forget on
    /// it.
    /// </summary>
    private static readonly Slot SelectSlot = new()
    {
        Point = EntryPoint.RundownSelect,
        EntryName = SelectEntryName,
        LogLabel = "rundown-select",
        Watch = new PlacementWatch(0.5f),
    };

    private static readonly Slot MatchmakeSlot = new()
    {
        Point = EntryPoint.RundownMatchmake,
        EntryName = MatchmakeEntryName,
        LogLabel = "rundown-matchmake",
        Watch = new PlacementWatch(0.5f),
    };

    /// <summary>
    /// Order matters: AddOtherSlotBox skips Slots[0], so only the matchmake slot treats the
    /// select clone as an obstacle. LiveSlot also prefers the select slot when both are alive.
    /// </summary>
    private static readonly Slot[] Slots = { SelectSlot, MatchmakeSlot };

    /// <summary>
    /// The order is the preference order, and AnchorOf takes the first candidate that exists and is
    /// visible. For example, if the select row is not drawn, the select slot falls back to
    /// m_matchmakeAllButton.
    /// </summary>
    private static readonly string[] SelectAnchorCandidates =
        { "m_selectRundownButton", "m_matchmakeAllButton", "m_tutorialButton" };

    private static readonly string[] MatchmakeAnchorCandidates =
        { "m_matchmakeAllButton", "m_selectRundownButton", "m_tutorialButton" };

    /// <summary>
    /// Mutable per-slot state. Entry is null whenever no clone exists, and Detach resets Entry,
    /// LastPlacement and Watch together.
    /// </summary>
    private sealed class Slot
    {
        internal EntryPoint Point;
        internal string EntryName;
        internal string LogLabel;
        internal NativeEntry Entry;
        internal PlacementWatch Watch;
        /// <summary>
        /// Only used to log a maintenance action when it differs from the previous one.
        /// </summary>
        internal PlacementAction LastAction;
        /// <summary>
        /// The last placement summary written by Report, used to log each distinct placement once.
        /// It is cleared on Detach so a rebuilt clone logs again.
        /// </summary>
        internal string LastPlacement;
    }

    /// <summary>
    /// Returns null for any point other than the two menu points, or when the slot has no clone.
    /// </summary>
    internal static NativeEntry Current(EntryPoint point) => SlotFor(point)?.Entry;

    private static Slot SlotFor(EntryPoint point) =>
        point == EntryPoint.RundownSelect ? SelectSlot
        : point == EntryPoint.RundownMatchmake ? MatchmakeSlot
        : null;

    /// <summary>
    /// A null page is ignored. A non-null page replaces the stored one before maintenance runs
    /// against it.
    /// </summary>
    internal static void Attach(CM_PageRundown_New page)
    {
        if (page == null) return;
        _page = page;
        Maintain();
    }

    internal static void OnPageActive(bool active)
    {
        // When the page goes inactive, only the flag changes and the clones are left in place.
        _pageActive = active;
        // When the page comes back it is a new tree: forget what the watches last saw so the
        // entries are rebuilt against it in the same frame.
        if (!active) return;
        for (var i = 0; i < Slots.Length; i++) Slots[i].Watch.Forget();
        Maintain();
    }

    internal static void Relayout(CM_PageRundown_New page)
    {
        // Layout events from any page other than the attached instance are ignored.
        if (page == null || _page == null || page.Pointer != _page.Pointer) return;
        Maintain();
    }

    internal static void Sync()
    {
        for (var i = 0; i < Slots.Length; i++)
        {
            var slot = Slots[i];
            // A switched-off slot loses its clone here. A switched-on slot with a live clone only
            // gets its label refreshed, and building is left to Maintain.
            if (!Plugin.Switches.Wants(slot.Point))
            {
                if (slot.Entry != null)
                {
                    Plugin.LogInfo($"rundown entry removed: {slot.Point} is switched off in the config");
                    Detach(slot);
                }
            }
            else if (slot.Entry is { } entry && entry.Alive())
            {
                entry.SetLabel(Plugin.ButtonLabel.Value);
            }
        }
        // Maintain runs only while the attached page is still present; Maintain itself detaches
        // both slots when both switches are off.
        if (_page != null && !_page.WasCollected) Maintain();
    }

    internal static void Relabel()
    {
        for (var i = 0; i < Slots.Length; i++)
        {
            // Touches only live clones and never builds one.
            if (Slots[i].Entry is { } entry && entry.Alive()) entry.SetLabel(Plugin.ButtonLabel.Value);
        }
    }

    internal static void TickFeedback()
    {
        for (var i = 0; i < Slots.Length; i++)
        {
            // Forwards the per-frame feedback tick to each live clone.
            if (Slots[i].Entry is { } entry && entry.Alive()) entry.TickFeedback();
        }
    }

    // One entry per page. The owner is the slot whose switch is on; the other slot is torn
    // down whenever both carry an entry.
    internal static void Maintain()
    {
        var selectOn = Plugin.Switches.Wants(EntryPoint.RundownSelect);
        var matchmakeOn = Plugin.Switches.Wants(EntryPoint.RundownMatchmake);
        // With both switches off, both clones are torn down even when the page is not ready.
        if (!selectOn && !matchmakeOn)
        {
            Detach(SelectSlot);
            Detach(MatchmakeSlot);
            _owner = null;
            return;
        }
        // Page not ready: existing clones are left exactly as they are until a later call.
        if (!PageReady()) return;

        SweepStaleClones();
        // The select slot is preferred when both switches are on. wanted is always switched on,
        // because the case where both are off has already returned.
        var wanted = selectOn ? SelectSlot : MatchmakeSlot;
        // Precedence is remembered owner, then a live slot, then the preferred slot. For example,
        // with both switches on and matchmake already owning the page, matchmake keeps it, so the
        // button does not jump rows.
        var owner = _owner ?? LiveSlot() ?? wanted;
        // If the owner's switch is off, its clone is destroyed and ownership falls to wanted.
        if (!Wanted(owner))
        {
            Detach(owner);
            owner = wanted;
        }
        var other = Other(owner);

        // True only when the owner's clone is alive and not blocked after this pass.
        var ownerPlaced = MaintainSlot(owner);

        // The other slot is only probed while the owner has no placed entry and both do not
        // share an anchor.
        var handOverWanted = Wanted(other);
        // handOverDifferentAnchor needs the other slot switched on and SameAnchorAs reporting that
        // the two slots do not share an anchor.
        var handOverDifferentAnchor = handOverWanted && !SameAnchorAs(owner, other);
        var handOverLegal = false;
        if (handOverDifferentAnchor && !ownerPlaced)
        {
            // CanPlace only measures, so probing the other slot does not disturb the owner's
            // clone.
            handOverLegal = CanPlace(other, out var probeWhy);
            if (!handOverLegal)
                Plugin.LogInfoOnce($"rundown-handover-probe-{other.Point}-{Stage()}",
                    $"rundown entry hand-over probe: {other.Point} cannot take the page ({probeWhy}); {owner.Point} keeps it and its clone is left alone");
        }

        // When OwnerHandoverPolicy agrees, the owner's clone is destroyed first and the other slot
        // is built. owner switches only if that build ends placed; otherwise the old owner keeps
        // ownership with no clone.
        if (OwnerHandoverPolicy.Decide(new HandoverFacts(ownerPlaced, handOverWanted, handOverDifferentAnchor, handOverLegal), out var handoverReason))
        {
            Detach(owner);
            owner = MaintainSlot(other) ? other : owner;
        }

        // The runner is whichever slot is not the owner. If both carry clones, the runner's clone
        // is destroyed so the page shows exactly one.
        var runner = Other(owner);
        if (runner.Entry != null && owner.Entry != null)
        {
            Plugin.LogInfo($"rundown entry removed: {runner.Point} stands down - the page carries one entry only " +
                     $"({owner.Point} owns it in stage '{Stage()}')");
            Detach(runner);
        }

        var previous = _owner;
        _owner = owner;
        // Logged only when ownership actually changes; the handover text comes from the policy
        // decision.
        if (!ReferenceEquals(previous, owner))
        {
            var ownerLive = owner.Entry != null && owner.Entry.Alive() && !owner.Entry.Blocked;
            Plugin.LogInfo($"rundown entry owner: {previous?.Point.ToString() ?? "<none>"} -> {owner.Point} " +
                     $"(stage '{Stage()}', {handoverReason}){(ownerLive ? string.Empty : ", no legal slot yet")}");
        }
    }

    /// <summary>
    /// Any slot that is not SelectSlot maps to SelectSlot.
    /// </summary>
    private static Slot Other(Slot slot) => ReferenceEquals(slot, SelectSlot) ? MatchmakeSlot : SelectSlot;

    // Whether the slot could come to rest on the page right now: its anchor exists and
    // measures, and a legal row near it is free. Nothing is moved or shown.
    private static bool CanPlace(Slot slot, out string why)
    {
        // why starts as the first failure reason and is overwritten at each later step.
        why = "no anchor";
        var anchor = AnchorOf(slot, out var which);
        if (anchor == null) return false;
        Transform space = null;
        try { space = anchor.transform.parent; }
        catch (Exception e) { Plugin.WarnOnce($"{slot.LogLabel}-probe-parent", e); }
        if (space == null)
        {
            why = "the anchor has no parent transform";
            return false;
        }
        // A null snapshot makes Measure capture fresh neighbours, the same inputs Place would use.
        if (!Measure(slot, anchor, space, null, out var anchorBox, out var obstacles, out var bounds, out _))
        {
            why = "the anchor has no measurable rectangle";
            return false;
        }
        // Uses the same row pitch and padding as Place, so the probe and a real placement give the
        // same answer.
        float above = UiPlacement.RowPitchAbove(anchorBox, obstacles, UiPlacement.NativeRowPitch);
        float below = UiPlacement.RowPitch(anchorBox, obstacles, UiPlacement.NativeRowPitch);
        // The target, skipped and row outputs are discarded; only whether the result is Placed
        // matters.
        var result = UiPlacement.TrySlotNear(
            anchorBox, above, below, UiPlacement.RowPadding, obstacles,
            MaxRowsAbove, MaxRowsBelow, bounds, out _, out _, out _);
        why = $"anchor '{which}': {result}";
        return result == SlotResult.Placed;
    }

    private static bool Wanted(Slot slot) => Plugin.Switches.Wants(slot.Point);

    // Whether both slots resolve to the same native row right now.
    private static bool SameAnchorAs(Slot a, Slot b)
    {
        var first = NativeEntry.SafeItemPointer(AnchorOf(a, out _));
        return first != IntPtr.Zero && first == NativeEntry.SafeItemPointer(AnchorOf(b, out _));
    }

    private static Slot LiveSlot()
    {
        for (var i = 0; i < Slots.Length; i++)
        {
            // The first live slot in Slots order wins, so select wins when both are alive.
            if (Slots[i].Entry is { } entry && entry.Alive()) return Slots[i];
        }
        return null;
    }

    // Returns whether the slot carries a button that is drawn and clickable after this pass.
    private static bool MaintainSlot(Slot slot)
    {
        // Runs the per-slot overload, then reports whether the clone is both alive and unblocked.
        Maintain(slot);
        return slot.Entry != null && slot.Entry.Alive() && !slot.Entry.Blocked;
    }

    // Removes clones under the page that carry our names but are not a slot's current clone.
    // Swept at most once per frame.
    private static int _sweptFrame = -1;

    /// <summary>
    /// The frame check stops repeated Maintain calls within one frame from walking the tree more
    /// than once.
    /// </summary>
    private static void SweepStaleClones()
    {
        if (_page == null || _page.WasCollected) return;
        // frame stays -1 if reading the frame clock throws. Then the check below never matches, so
        // every call sweeps.
        int frame = -1;
        try { frame = Time.frameCount; }
        catch (Exception) { /* no frame clock: sweep on every call */ }
        if (frame >= 0 && frame == _sweptFrame) return;
        _sweptFrame = frame;
        try
        {
            var root = _page.transform;
            if (root == null) return;
            // Matches are collected first and retired afterwards, so the tree is not changed while
            // it is being walked.
            var stale = new System.Collections.Generic.List<Transform>();
            for (var i = 0; i < EntryNames.Length; i++) CollectByName(root, EntryNames[i], stale);
            for (var i = 0; i < stale.Count; i++)
            {
                var transform = stale[i];
                // The current clone of any live slot is kept; every other match is retired.
                if (transform == null || IsLiveClone(transform)) continue;
                var cloned = transform.GetComponent<CM_Item>();
                // IntPtr.Zero is passed when the stale clone carries no CM_Item.
                var pointer = cloned == null ? IntPtr.Zero : cloned.Pointer;
                Plugin.LogInfo($"rundown entry: removed a stale clone '{transform.name}' from '{SafeName(transform.parent)}' " +
                         "(the page had moved its rows)");
                NativeEntry.RetireClone(_page, transform, pointer);
            }
        }
        catch (Exception e)
        {
            Plugin.WarnOnce("rundown-sweep", e);
        }
    }

    /// <summary>
    /// Depth-first over every descendant. The children of a match are searched too, so nested
    /// copies are also found.
    /// </summary>
    private static void CollectByName(Transform root, string name, System.Collections.Generic.List<Transform> into)
    {
        if (root == null || into == null) return;
        for (var i = 0; i < root.childCount; i++)
        {
            var child = root.GetChild(i);
            if (child == null) continue;
            if (string.Equals(child.name, name, StringComparison.Ordinal)) into.Add(child);
            CollectByName(child, name, into);
        }
    }

    /// <summary>
    /// True only if the transform belongs to the Item of a live slot clone. A read that throws
    /// counts as no match.
    /// </summary>
    private static bool IsLiveClone(Transform transform)
    {
        for (var i = 0; i < Slots.Length; i++)
        {
            if (Slots[i].Entry is { } entry && entry.Alive())
            {
                try { if (entry.Item != null && entry.Item.transform == transform) return true; }
                catch (Exception) { /* ignore */ }
            }
        }
        return false;
    }

    /// <summary>
    /// Steps run in a fixed order: switch check, page readiness, anchor lookup, then either rebuild
    /// or re-place.
    /// </summary>
    private static void Maintain(Slot slot)
    {
        if (!Plugin.Switches.Wants(slot.Point))
        {
            Detach(slot);
            return;
        }
        if (!PageReady()) return;
        var anchor = AnchorOf(slot, out var which);
        // With no anchor, the clone is hidden but not destroyed. The log is keyed by stage, so it
        // appears once per page stage.
        if (anchor == null)
        {
            HideNow(slot);
            Plugin.LogInfoOnce($"{slot.LogLabel}-anchor-absent-{Stage()}",
                $"{slot.LogLabel} anchor '{which}' is not drawn in the page stage '{Stage()}' " +
                $"(field {AnchorField(slot)}, tutorial row {Describe(StateOf(TutorialAnchor()))}, " +
                $"matchmake row {Describe(StateOf(MatchmakeAnchor()))}): this slot stays hidden and is " +
                "placed again on the next page event or as soon as the page draws the row; no layout is changed");
            return;
        }
        // These facts go to EntryAnchor.NeedsRebuild. An anchor with a different instance or a
        // different parent can force a rebuild.
        var alive = slot.Entry != null && slot.Entry.Alive();
        var sameInstance = alive && slot.Entry.IsAnchor(anchor);
        var sameParent = alive && slot.Entry.IsSameParent(anchor.transform.parent);
        if (EntryAnchor.NeedsRebuild(slot.Entry != null, alive, sameInstance, sameParent))
        {
            if (slot.Entry != null && alive)
                Plugin.LogInfo($"{slot.LogLabel} anchor switched to '{SafeName(anchor)}' (same instance={sameInstance}, " +
                         $"same parent={sameParent}): clone rebuilt");
            // The old clone is destroyed and the watch cleared before building. If Build fails,
            // Entry stays null and the next call tries again.
            Detach(slot);
            slot.Watch.Forget();
            if (!Build(slot, anchor, which)) return;
            // Recorded so that a later Place action from the watch is not logged as a change.
            slot.LastAction = PlacementAction.Place;
            Entries.Apply(slot.Point);
            return;
        }
        // Re-place path: measure the anchor in the clone's parent space and ask the watch whether
        // the box, neighbour signature or blocked flag changed since it last looked.
        var space = slot.Entry.Parent;
        if (space == null) return;
        var anchorBox = NativeEntry.BoxIn(anchor.RectTrans, space);
        var snapshot = Capture(space);
        if (snapshot == null) return;
        var action = slot.Watch.Observe(anchorBox, snapshot.Signature(), slot.Entry.Blocked, Time.unscaledTime);
        // None means the watch saw no reason to move the clone this time.
        if (action == PlacementAction.None) return;
        if (action != slot.LastAction)
        {
            slot.LastAction = action;
            Plugin.LogInfo($"{slot.LogLabel} maintenance: {action} (anchor {anchorBox}, neighbours={snapshot.Count}, scope={snapshot.Scope}" +
                     $"{(slot.Entry.Blocked ? ", was blocked" : string.Empty)})");
        }
        // Checks the previous placement still holds before placing again, so drift caused by the
        // page is reported.
        VerifyPosition(slot);
        // The captured snapshot is passed on so Place does not capture the neighbours a second
        // time.
        Place(slot, slot.Entry, anchor, which, snapshot);
        Entries.Apply(slot.Point);
    }

    private static bool PageReady()
    {
        // Ready when the flag is set, or else when the page object is active in the hierarchy; any
        // exception reads as not ready.
        if (_page == null || _page.WasCollected) return false;
        if (_pageActive) return true;
        try { return _page.gameObject.activeInHierarchy; }
        catch (Exception) { return false; }
    }

    private static RectTransform PageRect()
    {
        try { return _page != null && !_page.WasCollected ? _page.GetComponent<RectTransform>() : null; }
        catch (Exception e) { Plugin.WarnOnce("rundown-page-rect", e); return null; }
    }

    private static NeighbourSnapshot Capture(Transform space)
    {
        if (space == null) return null;
        // Passes the clone already under this parent, if any, together with the names listed in
        // Entries.OwnNames.
        return NativeEntry.Capture(SlotEntryFor(space), space, space, null, Entries.OwnNames);
    }

    private static NativeEntry SlotEntryFor(Transform space)
    {
        for (var i = 0; i < Slots.Length; i++)
        {
            var entry = Slots[i].Entry;
            if (entry != null && entry.Alive() && entry.IsSameParent(space)) return entry;
        }
        return null;
    }

    // The page's own button row this slot injects against, and its name for the report:
    // the first candidate that exists and is drawn.
    private static CM_Item AnchorOf(Slot slot, out string which)
    {
        which = "none";
        if (_page == null || _page.WasCollected) return null;
        // Any point other than RundownSelect uses the matchmake candidate order.
        var candidates = slot.Point == EntryPoint.RundownSelect ? SelectAnchorCandidates : MatchmakeAnchorCandidates;
        // Accumulates one "name=state" pair per candidate tried, for example
        // "m_selectRundownButton=missing, m_matchmakeAllButton=drawn[...]".
        var seen = string.Empty;
        for (var i = 0; i < candidates.Length; i++)
        {
            AnchorCandidate state;
            CM_Item item = null;
            try { item = Field(candidates[i]); state = StateOf(item); }
            catch (Exception e) { Plugin.WarnOnce($"{slot.LogLabel}-anchor-{candidates[i]}", e); state = AnchorCandidate.Missing; }
            if (seen.Length > 0) seen += ", ";
            seen += $"{candidates[i]}={Describe(state)}";
            // A candidate must exist and be visible. Measurability is not required here, and Place
            // checks it separately.
            if (!state.Exists || !state.Visible) continue;
            which = candidates[i];
            // Using a fallback row is logged once per page stage.
            if (i > 0)
                Plugin.LogInfoOnce($"{slot.LogLabel}-anchor-fallback-{Stage()}",
                    $"{slot.LogLabel}: the nominal row '{candidates[0]}' is not drawn in the page stage '{Stage()}'; " +
                    $"this slot uses the page's own '{candidates[i]}' row instead ({seen})");
            return item;
        }
        // When nothing qualifies, which carries the full list of candidates tried, for the
        // absent-anchor log.
        which = $"none ({seen})";
        return null;
    }

    /// <summary>
    /// An unknown name returns null, which StateOf reads as Missing.
    /// </summary>
    private static CM_Item Field(string name) => name switch
    {
        "m_selectRundownButton" => _page.m_selectRundownButton,
        "m_matchmakeAllButton" => _page.m_matchmakeAllButton,
        "m_tutorialButton" => _page.m_tutorialButton,
        _ => null,
    };

    // What the page itself believes about its own row.
    private static AnchorCandidate StateOf(CM_Item item)
    {
        // Every read is separately guarded, so a single failing getter only affects its own flag.
        if (item == null) return AnchorCandidate.Missing;
        try
        {
            if (item.WasCollected) return AnchorCandidate.Missing;
            bool active;
            try { active = item.gameObject.activeInHierarchy; }
            catch (Exception) { active = false; }
            // Size is only checked for a row that is active in the hierarchy.
            bool measurable = active && Measurable(item);
            // A disabled collider only means the row's click is gone; it is reported, not judged.
            bool interactable = true;
            try { var collider = item.m_collider; interactable = collider == null || collider.enabled; }
            catch (Exception e) { Plugin.WarnOnce("rundown-anchor-collider", e); interactable = true; }
            bool visible;
            // Visibility is the component's own IsVisible; an exception reads as not visible.
            try { visible = item.IsVisible; }
            catch (Exception) { visible = false; }
            return new AnchorCandidate(true, measurable, interactable, visible);
        }
        catch (Exception) { return AnchorCandidate.Missing; }
    }

    // Both dimensions from one rect read; an unmeasurable row reads as not measurable.
    private static bool Measurable(CM_Item item)
    {
        try
        {
            var rectTransform = item.RectTrans;
            if (rectTransform == null) return false;
            var rect = rectTransform.rect;
            // Both sides must exceed one unit; for example, a 0-by-40 rect reads as not
            // measurable.
            return rect.width > 1f && rect.height > 1f;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// For example, a drawn row with its collider disabled reads
    /// "drawn[nativeVisible=...,interactable=False]".
    /// </summary>
    private static string Describe(AnchorCandidate state) => !state.Exists
        ? "missing"
        : (state.Visible ? "drawn" : "not-drawn")
          + $"[nativeVisible={(state.NativeVisible ? "True" : "False")},interactable={(state.Interactable ? "True" : "False")}]";

    private static bool Build(Slot slot, CM_Item anchor, string which)
    {
        // The label is read once, so the build and its log use the same text.
        var text = Plugin.ButtonLabel.Value;
        slot.Entry = NativeEntry.Build(_page, slot.Point, anchor, slot.EntryName, text);
        // A failed build leaves Entry null, so the next Maintain call treats the slot as needing a
        // rebuild.
        if (slot.Entry == null)
        {
            Plugin.LogInfoOnce($"{slot.LogLabel}-anchor-missing", $"{slot.LogLabel}: the page has no buildable '{which}' button yet; the entry is retried on the next page event or pump tick");
            return false;
        }
        Place(slot, slot.Entry, anchor, which);
        slot.Entry.ApplyVisibility(false);
        Plugin.LogInfo($"{slot.LogLabel} entry injected above '{SafeName(anchor)}' (anchor={which}): id={slot.Entry.Item.ID} " +
                 $"at {slot.Entry.LocalBox()} (label='{text}')");
        return true;
    }

    /// <summary>
    /// Any failure path marks the clone blocked and hidden, so it is never left clickable in an
    /// unplaced spot.
    /// </summary>
    private static void Place(Slot slot, NativeEntry entry, CM_Item anchor, string which,
        NeighbourSnapshot snapshot = null)
    {
        var space = entry.Parent;
        if (space == null)
        {
            entry.Blocked = true;
            entry.ApplyVisibility(false);
            Plugin.WarnOnce($"{slot.LogLabel}-space", new InvalidOperationException("the clone has no parent transform"));
            return;
        }
        var anchorBox = NativeEntry.BoxIn(anchor.RectTrans, space);
        if (!anchorBox.IsUsable)
        {
            entry.Blocked = true;
            entry.ApplyVisibility(false);
            Plugin.LogInfoOnce($"{slot.LogLabel}-not-yet", $"the '{which}' button has no measurable rectangle yet; the entry is hidden and placed on the next page event or pump tick");
            return;
        }
        snapshot ??= Capture(space);
        // Obstacles are the snapshot boxes, the anchor itself, the other slot's clone when it
        // applies, and the host button area.
        var neighbours = new System.Collections.Generic.List<Box>();
        if (snapshot != null) neighbours.AddRange(snapshot.Boxes);
        neighbours.Add(anchorBox);
        // otherSlotBoxes is either 0 or 1: the count of other-slot clone boxes added.
        int otherSlotBoxes = AddOtherSlotBox(slot, space, neighbours);
        AddHostAreaObstacle(space, neighbours);
        var pageRect = PageRect();
        var bounds = NativeEntry.BoxIn(pageRect, space);

        // The nearest free row around the anchor, within the page bounds; otherwise blocked.
        var above = UiPlacement.RowPitchAbove(anchorBox, neighbours, UiPlacement.NativeRowPitch);
        var below = UiPlacement.RowPitch(anchorBox, neighbours, UiPlacement.NativeRowPitch);
        var result = UiPlacement.TrySlotNear(
            anchorBox, above, below, UiPlacement.RowPadding, neighbours,
            MaxRowsAbove, MaxRowsBelow, bounds,
            out var target, out var skipped, out var rowsUp);
        // The reported count leaves out the anchor and the other clone. For example, 5 snapshot
        // boxes, the anchor, the other clone and the host area make 8, reported as 8 - 1 - 1 = 6.
        Report(slot, anchorBox, result, target, bounds, neighbours.Count - 1 - Math.Max(0, otherSlotBoxes), skipped,
            $"pitch={above:0.##}/{below:0.##}", rowsUp);
        // Only a Placed result unblocks the clone and moves it. Any other result hides it and
        // reapplies the entry state for that point.
        if (result == SlotResult.Placed)
        {
            entry.Blocked = false;
            Adopt(slot, entry, anchor, anchorBox, target);
        }
        else
        {
            entry.Blocked = true;
            entry.ApplyVisibility(false);
            Entries.Apply(slot.Point);
        }
    }

    // The measurement Place works from, with nothing parented, moved or shown.
    private static bool Measure(Slot slot, CM_Item anchor, Transform space,
        NeighbourSnapshot snapshot,
        out Box anchorBox, out System.Collections.Generic.List<Box> neighbours, out Box bounds, out int otherSlotBoxes)
    {
        // Every out value is set before the first return, so callers can read them even on
        // failure.
        neighbours = new System.Collections.Generic.List<Box>();
        bounds = default;
        otherSlotBoxes = 0;
        anchorBox = default;
        if (slot == null || anchor == null || space == null) return false;
        try { anchorBox = NativeEntry.BoxIn(anchor.RectTrans, space); }
        catch (Exception e) { Plugin.WarnOnce($"{slot.LogLabel}-measure", e); return false; }
        if (!anchorBox.IsUsable) return false;
        var captured = snapshot ?? Capture(space);
        if (captured != null) neighbours.AddRange(captured.Boxes);
        neighbours.Add(anchorBox);
        otherSlotBoxes = AddOtherSlotBox(slot, space, neighbours);
        AddHostAreaObstacle(space, neighbours);
        // Same obstacle set and bounds as Place, built in the same order.
        bounds = NativeEntry.BoxIn(PageRect(), space);
        return true;
    }

    private static void AddHostAreaObstacle(Transform space,
        System.Collections.Generic.List<Box> neighbours)
    {
        if (space == null || neighbours == null) return;
        try
        {
            // The host button area of the expedition window is added as an obstacle, so the clone
            // never lands over it.
            var window = _page == null || _page.WasCollected ? null : _page.m_expeditionWindow;
            if (window == null) return;
            var hostArea = window.m_hostButtonAlign;
            if (hostArea == null) return;
            // The host area may be a RectTransform itself, or else the RectTransform is fetched
            // from the same object.
            var rectTransform = hostArea as RectTransform
                                ?? hostArea.GetComponent<RectTransform>();
            if (rectTransform == null) return;
            var area = NativeEntry.BoxIn(rectTransform, space);
            if (area.IsUsable) neighbours.Add(area);
        }
        catch (Exception e)
        {
            Plugin.WarnOnce("rundown-host-area", e);
        }
    }

    // The other slot's own clone as an obstacle for every slot but the first; returns how
    // many boxes were added.
    private static int AddOtherSlotBox(Slot slot, Transform space,
        System.Collections.Generic.List<Box> neighbours)
    {
        // Slots[0] never treats the other clone as an obstacle, so only the later slot steps
        // around the earlier one.
        if (ReferenceEquals(slot, Slots[0])) return 0;
        for (var i = 0; i < Slots.Length; i++)
        {
            if (ReferenceEquals(Slots[i], slot)) continue;
            if (Slots[i].Entry is not { } other || !other.Alive() || !other.IsSameParent(space)) continue;
            var box = other.LocalBox();
            if (!box.IsUsable) continue;
            neighbours.Add(box);
            // At most one box is added, and the method returns on the first match.
            return 1;
        }
        return 0;
    }

    private static void Adopt(Slot slot, NativeEntry entry, CM_Item anchor,
        Box anchorBox, Box target)
    {
        // The offset from the anchor's top-left to the target's. For example, an anchor at left
        // 100, top 200 and a target at left 100, top 260 give a delta of (0, 60, 0).
        var delta = new Vector3(target.Left - anchorBox.Left, target.Top - anchorBox.Top, 0f);
        // If the clone cannot adopt the anchor's transform, it is hidden and blocked instead.
        if (entry.Adopt(anchor, delta, target)) return;
        entry.Blocked = true;
        entry.ApplyVisibility(false);
        Plugin.WarnOnce($"{slot.LogLabel}-adopt", new InvalidOperationException("the anchor's own transform could not be read; the entry is hidden instead of keeping the clone's own geometry"));
    }

    private static void Report(Slot slot, Box anchorBox, SlotResult result, Box placed, Box bounds,
        int neighbours, int skipped, string pitch, int rowsUp)
    {
        // rowsUp above zero means the row is above the anchor; otherwise skipped gives the row
        // below. For example, rowsUp 2 gives " (row +2 above the anchor)".
        var side = result == SlotResult.Placed
            ? (rowsUp > 0 ? $" (row +{rowsUp} above the anchor)" : $" (row {skipped} below the anchor)")
            : string.Empty;
        var summary = $"{slot.LogLabel} slot: anchor {anchorBox} {pitch} placed {placed} result={result}{side} " +
                      $"neighbours={neighbours} skipped={skipped} pageBounds={bounds} parent='{SafeName(slot.Entry?.Parent)}'";
        // Only a changed summary is logged; Blocked results are logged as warnings.
        if (slot.LastPlacement != summary)
        {
            slot.LastPlacement = summary;
            if (result == SlotResult.Blocked) Plugin.LogWarning($"[placement] {summary}");
            else Plugin.LogInfo(summary);
        }
        // Each of these warnings fires once per slot key, whatever the number of passes.
        if (skipped > 0 && result == SlotResult.Placed)
            Plugin.WarnOnce($"{slot.LogLabel}-slot-skipped", new InvalidOperationException(
                $"the nearest row(s) around the anchor are owned by another button; the entry moved to the first free row in the same area: {summary}"));
        if (result == SlotResult.Blocked)
            Plugin.WarnOnce($"{slot.LogLabel}-blocked", new InvalidOperationException(
                $"no legal row within {MaxRowsAbove} row(s) above / {MaxRowsBelow} row(s) below the anchor: the entry stays hidden and unclickable and is retried on the next page event/layout change: {summary}"));
    }

    // Reports when the page moved the clone after it was placed.
    private static void VerifyPosition(Slot slot)
    {
        // Nothing is reported unless a live clone sits away from the position it was last asked to
        // take.
        if (slot.Entry == null || !slot.Entry.Alive()) return;
        if (slot.Entry.StillWhereAsked(out var actual)) return;
        Plugin.WarnOnce($"{slot.LogLabel}-drift", new InvalidOperationException($"the page moved the entry after it was placed: asked {slot.Entry.Asked} but it is at {actual} (parent='{SafeName(slot.Entry.Parent)}')"));
    }

    private static void HideNow(Slot slot)
    {
        if (slot.Entry == null || !slot.Entry.Alive()) return;
        // A clone already blocked and not visible is left alone, so the hide and its warning are
        // not repeated.
        if (slot.Entry.Blocked && !slot.Entry.Visible) return;
        slot.Entry.Blocked = true;
        slot.Entry.ApplyVisibility(false);
        Entries.Apply(slot.Point);
        Plugin.WarnOnce($"{slot.LogLabel}-no-anchor", new InvalidOperationException(
            $"the page does not draw the '{slot.LogLabel}' anchor: this slot is hidden and unclickable " +
            "until it is shown again (the other slot is independent)"));
    }

    private static void Detach(Slot slot)
    {
        // Ownership is released even when the slot has no clone.
        if (ReferenceEquals(_owner, slot)) _owner = null;
        if (slot.Entry == null) return;
        slot.Entry.Destroy();
        slot.Entry = null;
        // Resetting LastPlacement and the watch makes the next build log its placement and be
        // observed from scratch.
        slot.LastPlacement = null;
        slot.Watch.Forget();
    }

    internal static void Detach()
    {
        // Full reset. Until Attach is called again, PageReady is false and Maintain does nothing
        // beyond the check that both switches are off.
        for (var i = 0; i < Slots.Length; i++) Detach(Slots[i]);
        _page = null;
        _pageActive = false;
        _owner = null;
        _sweptFrame = -1;
    }

    /// <summary>
    /// Gives the keys for the once-only logs. The map state is checked before the selection state,
    /// and a failed read gives "unknown".
    /// </summary>
    private static string Stage()
    {
        try
        {
            if (_page == null || _page.WasCollected) return "no-page";
            if (_page.m_rundownIsRevealed) return "map";
            if (_page.m_selectionIsRevealed) return "selection";
            return "revealing";
        }
        catch (Exception) { return "unknown"; }
    }

    // The page's own nominal anchor field for this slot, for the report only.
    private static string AnchorField(Slot slot)
    {
        // For the report only; it ignores any fallback row AnchorOf may have chosen.
        return slot.Point == EntryPoint.RundownSelect ? "m_selectRundownButton" : "m_matchmakeAllButton";
    }

    private static CM_Item TutorialAnchor()
    {
        // Guarded on its own, like MatchmakeAnchor, for the absent-anchor report.
        try { return _page == null || _page.WasCollected ? null : _page.m_tutorialButton; }
        catch (Exception) { return null; }
    }

    // Each field read through its own guard, so one throwing getter can't blank the whole state.
    private static CM_Item MatchmakeAnchor()
    {
        // Returns null rather than throwing when the page is gone.
        try { return _page == null || _page.WasCollected ? null : _page.m_matchmakeAllButton; }
        catch (Exception) { return null; }
    }

    private static string SafeName(CM_Item item)
    {
        try
        {
            // Prefers the item's Name and falls back to the object name. Any exception, including
            // from a null item, gives "rundown".
            var name = item.Name;
            return string.IsNullOrEmpty(name) ? item.gameObject.name : name;
        }
        catch (Exception) { return "rundown"; }
    }

    private static string SafeName(Transform transform)
    {
        try { return transform == null ? "<none>" : transform.name; }
        catch (Exception) { return "<unreadable>"; }
    }
}
