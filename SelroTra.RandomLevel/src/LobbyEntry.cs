/*
 * Keeps one cloned button on the lobby loadout page beside whichever of the game's deploy or ready
 * buttons the anchor policy picks. Maintain runs from Attach, page activation, page events and the
 * pump. It rebuilds the clone when none exists, the old one died, or the anchor or parent changed;
 * otherwise it re-places the clone only when PlacementWatch reports a change. Placement measures
 * the anchor in the clone's parent, copies the native gap and looks for a free slot to the right
 * within the page bounds. With no anchor or slot, the clone is marked Blocked and hidden until a
 * later pass finds room.
 */
using System;
using System.Collections.Generic;
using GameData;
using UnityEngine;
using RandomLevel.Core;


namespace SelroTra.RandomLevel
{
    /// <summary>
    /// Lobby entry: a clone of the game's deploy or ready button (whichever the anchor policy
    /// picks), placed in the next free slot right of it and kept following it.
    /// </summary>
    internal static class LobbyEntry
    {
        internal const string EntryName = "RandomLevel_LobbyEntry";

        /// <summary>
        /// The most occupied columns TrySlotRight may step past before it reports that no slot
        /// exists.
        /// </summary>
        private const int MaxSkippedColumns = 4;

        private static NativeEntry _entry;
        private static CellMenu.CM_PageLoadout _page;
        private static string _lastPlacement;
        /// <summary>
        /// Set by OnPageActive. While it is true, PageReady skips reading activeInHierarchy.
        /// </summary>
        private static bool _pageActive;

        // Movement tracking lives in Core.PlacementWatch.
        private static readonly PlacementWatch Watch = new PlacementWatch(0.5f);
        /// <summary>
        /// The last action that Maintain logged. A line is written only when the action changes,
        /// and a rebuild resets it to Place.
        /// </summary>
        private static PlacementAction _lastAction;

        internal static NativeEntry Current => _entry;

        internal static void Attach(CellMenu.CM_PageLoadout page)
        {
            if (page == null)
            {
                return;
            }

            // The page is kept even when the switch is off, so a later Sync can build on it
            // without another Attach.
            _page = page;
            if (!Plugin.Switches.Wants(EntryPoint.Lobby))
            {
                Detach();
                Plugin.LogInfoOnce("lobby-disabled", "lobby entry is switched off in the config");
                return;
            }

            Maintain();
        }

        /// <summary>Config flip: build or tear down the entry on the live page.</summary>
        internal static void Sync()
        {
            if (!Plugin.Switches.Wants(EntryPoint.Lobby))
            {
                if (_entry != null)
                {
                    Plugin.LogInfo("lobby entry removed: General/LobbyButtonEnabled is off");
                    Detach();
                }

                return;
            }

            // A live clone is relabelled before Maintain runs. A clone that Maintain rebuilds
            // takes the current label from Build.
            if (_entry != null && _entry.Alive())
            {
                _entry.SetLabel(Plugin.ButtonLabel.Value);
            }

            if (_page != null && !_page.WasCollected)
            {
                Maintain();
            }
        }

        internal static void Relabel()
        {
            if (_entry == null || !_entry.Alive())
            {
                return;
            }

            _entry.SetLabel(Plugin.ButtonLabel.Value);
        }

        internal static void TickFeedback()
        {
            if (_entry == null || !_entry.Alive())
            {
                return;
            }

            _entry.TickFeedback();
        }

        internal static void OnPageActive(bool active)
        {
            _pageActive = active;
            if (!active)
            {
                return;
            }

            // The watch is reset before Maintain, so measurements taken before the page went
            // inactive do not feed this pass.
            Watch.Forget();
            Maintain();
        }

        private static bool PageReady()
        {
            if (_page == null || _page.WasCollected)
            {
                return false;
            }

            // The activation flag is trusted first. Otherwise the GameObject's activeInHierarchy
            // decides, and a read failure counts as not ready.
            if (_pageActive)
            {
                return true;
            }

            try
            {
                return _page.gameObject.activeInHierarchy;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static void Maintain()
        {
            if (!Plugin.Switches.Wants(EntryPoint.Lobby))
            {
                Detach();
                return;
            }

            if (!PageReady())
            {
                return;
            }

            AnchorSlot slot = PickAnchor(_page, out CellMenu.CM_Item anchor);
            // With no usable anchor, the clone is hidden and blocked but not destroyed, so it can
            // come back when a button is shown again.
            if (slot == AnchorSlot.None || anchor == null)
            {
                HideNow("lobby-no-anchor");
                return;
            }

            // Exists AND alive: an entry whose clone the game already destroyed must be rebuilt,
            // not moved.
            bool attached = _entry != null;
            bool alive = attached && _entry.Alive();
            bool sameAnchor = alive && _entry.IsAnchor(anchor);
            bool sameParent = alive && _entry.IsSameParent(ParentOf(_page));
            // These checks short-circuit: with no clone, alive, sameAnchor and sameParent are all
            // false, and with a dead clone, sameAnchor and sameParent are false.
            if (EntryAnchor.NeedsRebuild(attached, alive, sameAnchor, sameParent))
            {
                // Logged only when a live clone is replaced, not on a first build or after the
                // game destroyed the old clone.
                if (_entry != null && _entry.Alive())
                {
                    Plugin.LogInfo("lobby anchor switched to '" + SafeName(anchor) + "' (same instance=" + sameAnchor + ", same parent=" + sameParent + "): clone rebuilt");
                }

                Detach();
                // The watch is reset together with the clone, so the new clone is not judged
                // against the old clone's measurements.
                Watch.Forget();
                if (!Build(_page, anchor))
                {
                    return;
                }

                // A fresh build counts as Place, so the next maintenance line is logged only when
                // the watch reports a different action.
                _lastAction = PlacementAction.Place;
                // Build left the clone hidden; this applies the policy so the clone appears if the
                // state allows it.
                Entries.Apply(EntryPoint.Lobby);
                return;
            }

            Transform space = _entry.Parent;
            if (space == null)
            {
                return;
            }

            // Anchor and neighbour boxes are measured in the clone's parent, so all boxes share
            // one coordinate space.
            Box anchorBox = NativeEntry.BoxIn(anchor.RectTrans, space);
            NeighbourSnapshot snapshot = Capture(space);
            if (snapshot == null)
            {
                return;
            }

            // The watch gets the anchor box, a neighbour signature, the Blocked flag and unscaled
            // time. None means nothing needs doing, and most frames end here.
            PlacementAction action = Watch.Observe(anchorBox, snapshot.Signature(), _entry.Blocked, UnityEngine.Time.unscaledTime);
            if (action == PlacementAction.None)
            {
                return;
            }

            if (action != _lastAction)
            {
                _lastAction = action;
                Plugin.LogInfo("lobby maintenance: " + action + " (anchor " + anchorBox + ", neighbours=" + snapshot.Count + ", scope=" + snapshot.Scope + (_entry.Blocked ? ", was blocked" : string.Empty) + ")");
            }

            // Drift is checked before re-placing, so the warning reports where the page moved the
            // clone since its last placement.
            VerifyPosition();
            // The snapshot already captured is reused, so placement sees the same neighbours that
            // the watch judged.
            Place(_entry, anchor, snapshot);
            Entries.Apply(EntryPoint.Lobby);
        }

        /// <summary>
        /// The parent of the anchor picked right now, or null when none is picked or the read
        /// fails. Maintain compares it with the clone's parent.
        /// </summary>
        private static Transform ParentOf(CellMenu.CM_PageLoadout page)
        {
            try
            {
                CellMenu.CM_Item anchor = AnchorOf(page);
                return anchor != null ? anchor.transform.parent : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Neighbour discovery in the given space (the anchor's parent).
        /// </summary>
        private static NeighbourSnapshot Capture(Transform space)
        {
            return space == null ? null : NativeEntry.Capture(_entry, space, space, null, Entries.OwnNames);
        }

        private static AnchorSlot PickAnchor(CellMenu.CM_PageLoadout page, out CellMenu.CM_Item anchor)
        {
            anchor = null;
            if (page == null)
            {
                return AnchorSlot.None;
            }

            CellMenu.CM_Item deploy = ReadButton(page, deploy: true);
            CellMenu.CM_Item ready = ReadButton(page, deploy: false);

            // Both buttons are reduced to AnchorCandidate values and EntryAnchor.Pick chooses
            // between them. If the chosen slot's button is null, None is returned instead.
            AnchorSlot slot = EntryAnchor.Pick(StateOf(deploy), StateOf(ready));
            if (slot == AnchorSlot.Primary)
            {
                anchor = deploy;
            }
            else if (slot == AnchorSlot.Secondary)
            {
                anchor = ready;
            }

            return anchor == null ? AnchorSlot.None : slot;
        }

        private static CellMenu.CM_Item AnchorOf(CellMenu.CM_PageLoadout page)
        {
            return PickAnchor(page, out CellMenu.CM_Item anchor) == AnchorSlot.None ? null : anchor;
        }

        private static CellMenu.CM_Item ReadButton(CellMenu.CM_PageLoadout page, bool deploy)
        {
            try
            {
                // Either field read may throw. A failure warns under a key for that button and is
                // treated as a missing button.
                return deploy ? page.m_dropButton : page.m_readyButton;
            }
            catch (Exception ex)
            {
                Plugin.WarnOnce(deploy ? "lobby-drop-button" : "lobby-ready-button", ex);
                return null;
            }
        }

        /// <summary>
        /// Projects the game's real button into the pure selection policy: only a live control
        /// that is active and visible counts, with its collider enabled (or absent); any read
        /// failure collapses to Missing.
        /// </summary>
        private static AnchorCandidate StateOf(CellMenu.CM_Item item)
        {
            if (item == null)
            {
                return AnchorCandidate.Missing;
            }

            try
            {
                if (item.WasCollected)
                {
                    return AnchorCandidate.Missing;
                }

                bool visible = item.gameObject.activeInHierarchy && item.IsVisible;
                BoxCollider2D collider = item.m_collider;
                bool colliderEnabled = collider == null || collider.enabled;
                return new AnchorCandidate(true, visible, colliderEnabled, false);
            }
            catch (Exception)
            {
                return AnchorCandidate.Missing;
            }
        }

        private static RectTransform PageRect()
        {
            try
            {
                // The page rectangle, later used as the placement bounds. It is null when the page
                // is gone or cannot be read.
                return _page != null && !_page.WasCollected ? _page.GetComponent<RectTransform>() : null;
            }
            catch (Exception ex)
            {
                Plugin.WarnOnce("lobby-page-rect", ex);
                return null;
            }
        }

        private static bool Build(CellMenu.CM_PageLoadout page, CellMenu.CM_Item anchor)
        {
            string label = Plugin.ButtonLabel.Value;
            // Maintain has already detached the old clone. A null result leaves _entry null, so
            // the next Maintain finds no clone and tries to build again.
            _entry = NativeEntry.Build(page, EntryPoint.Lobby, anchor, EntryName, label);
            if (_entry == null)
            {
                // No buildable button yet: retried later.
                Plugin.LogInfoOnce("lobby-anchor-missing", "the lobby row has no buildable deploy/ready button yet; the entry is retried on the next page event or pump tick");
                return false;
            }

            // The clone is placed and then hidden, so it is already in position when Entries.Apply
            // decides whether to show it.
            Place(_entry, anchor);
            _entry.ApplyVisibility(false);
            Plugin.LogInfo("lobby entry injected right of '" + SafeName(anchor) + "': id=" + _entry.Item.ID + " at " + _entry.LocalBox() + " (label='" + label + "')");
            return true;
        }

        private static void Place(NativeEntry entry, CellMenu.CM_Item anchor, NeighbourSnapshot snapshot = null)
        {
            // Everything here is read or set on the entry itself; the page and the game's own
            // buttons are never moved or resized.
            Transform space = entry.Parent;
            if (space == null)
            {
                entry.Blocked = true;
                entry.ApplyVisibility(false);
                Plugin.WarnOnce("lobby-space", new InvalidOperationException("the clone has no parent transform"));
                return;
            }

            Box anchorBox = NativeEntry.BoxIn(anchor.RectTrans, space);
            if (!anchorBox.IsUsable)
            {
                entry.Blocked = true;
                entry.ApplyVisibility(false);
                Plugin.LogInfoOnce("lobby-not-yet", "the deploy button has no measurable rectangle yet; the entry is hidden and placed on the next page event or pump tick");
                return;
            }

            // The clone takes the anchor's width, so it matches the button it was cloned from.
            float width = anchorBox.Width;
            NeighbourSnapshot snap = snapshot ?? Capture(space);
            List<Box> obstacles = new List<Box>();
            if (snap != null) obstacles.AddRange(snap.Boxes);
            // The neighbour boxes plus the anchor make up the occupied set, which is why Report is
            // given the count minus one as the neighbour count.
            obstacles.Add(anchorBox);
            // The anchor's measured gap to its neighbours, so the native spacing is copied.
            float gap = UiPlacement.NativeGutter(anchorBox, obstacles, UiPlacement.Gap);
            Box bounds = NativeEntry.BoxIn(PageRect(), space);
            // TrySlotRight writes target and skipped. For example, if the first slot right of the
            // anchor is taken by another button, it moves past that button and counts one skipped
            // column, giving up after MaxSkippedColumns.
            SlotResult result = UiPlacement.TrySlotRight(
                anchorBox, width, gap, UiPlacement.RowPadding, obstacles,
                MaxSkippedColumns, bounds, out Box target, out int skipped);

            if (result == SlotResult.Placed)
            {
                entry.Blocked = false;
                Adopt(entry, anchor, anchorBox, target);
                Report(anchorBox, gap, target, bounds, obstacles.Count - 1, skipped, false, result);
            }
            else
            {
                // No legal slot next to the anchor: hidden and unclickable. Neighbours are never
                // moved; the maintenance loop re-tries on the next page event / layout change.
                entry.Blocked = true;
                Report(anchorBox, gap, default(Box), bounds, obstacles.Count - 1, skipped, true, result);
                entry.ApplyVisibility(false);
                // Entries.Apply runs here as well, so the block takes effect in the policy pass at
                // once and not only at the next refresh.
                Entries.Apply(EntryPoint.Lobby);
            }
        }

        /// <summary>
        /// Moves the clone by the offset between the anchor's box and the target slot; if the
        /// anchor's transform cannot be read, the entry is hidden and blocked instead.
        /// </summary>
        private static void Adopt(NativeEntry entry, CellMenu.CM_Item anchor, Box anchorBox, Box target)
        {
            // For example, an anchor box with Left 100 and Top 40 and a target with Left 260 and
            // Top 40 give the offset (160, 0), which is passed to entry.Adopt together with the
            // anchor.
            Vector3 offset = new Vector3(target.Left - anchorBox.Left, target.Top - anchorBox.Top, 0f);
            if (entry.Adopt(anchor, offset, target))
            {
                return;
            }

            entry.Blocked = true;
            entry.ApplyVisibility(false);
            Plugin.WarnOnce("lobby-adopt", new InvalidOperationException("the deploy/ready button's own transform could not be read; the entry is hidden instead of keeping the clone's own geometry"));
        }

        private static void Report(Box anchorBox, float gap, Box placed, Box bounds, int neighbours, int skipped, bool blocked, SlotResult result)
        {
            string line = "lobby slot: anchor " + anchorBox
                        + " gap=" + gap.ToString("0.##")
                        + " placed " + placed + " result=" + result + " neighbours=" + neighbours + " skipped=" + skipped
                        + " pageBounds=" + bounds
                        + " parent='" + SafeName(_entry?.Parent) + "'";
            // Each line is compared with the previous one, so a placement repeated on every
            // re-place is logged once. A blocked line is logged as a placement warning.
            if (_lastPlacement != line)
            {
                _lastPlacement = line;
                if (blocked)
                {
                    Plugin.LogWarning("[placement] " + line);
                }
                else
                {
                    Plugin.LogInfo(line);
                }
            }

            // A successful placement that had to skip columns still warns, under a key separate
            // from the blocked warning.
            if (skipped > 0 && result == SlotResult.Placed)
            {
                Plugin.WarnOnce("lobby-slot-skipped", new InvalidOperationException("the slot right of the deploy button is owned by another button; the entry moved past it: " + line));
            }

            if (blocked)
            {
                Plugin.WarnOnce("lobby-blocked", new InvalidOperationException("no legal slot right of the deploy button: the entry stays hidden and unclickable and is retried on the next page event/layout change: " + line));
            }
        }

        /// <summary>Asked-vs-actual position check (via NativeEntry.StillWhereAsked).</summary>
        private static void VerifyPosition()
        {
            if (_entry == null || !_entry.Alive())
            {
                return;
            }

            // A mismatch only warns; Maintain re-places the clone right after this check.
            if (_entry.StillWhereAsked(out Box actual))
            {
                return;
            }

            Plugin.WarnOnce("lobby-drift", new InvalidOperationException("the page moved the entry after it was placed: asked " + _entry.Asked + " but it is at " + actual + " (parent='" + SafeName(_entry.Parent) + "')"));
        }

        private static void HideNow(string warnKey)
        {
            if (_entry == null || !_entry.Alive())
            {
                return;
            }

            // No clickable entry while there is no anchor: hidden and blocked, re-checked on
            // page events.
            if (_entry.Blocked && !_entry.Visible)
            {
                return;
            }

            _entry.Blocked = true;
            _entry.ApplyVisibility(false);
            Entries.Apply(EntryPoint.Lobby);
            Plugin.WarnOnce(warnKey, new InvalidOperationException("neither the deploy nor the ready button is displayed on the lobby row: the entry is hidden and unclickable until one of them is shown again"));
        }

        private static string SafeName(CellMenu.CM_Item item)
        {
            try
            {
                string name = item.Name;
                return string.IsNullOrEmpty(name) ? item.gameObject.name : name;
            }
            catch (Exception)
            {
                return "deploy";
            }
        }

        private static string SafeName(Transform transform)
        {
            try
            {
                return transform != null ? transform.name : "<none>";
            }
            catch (Exception)
            {
                return "<unreadable>";
            }
        }

        internal static void Detach()
        {
            if (_entry == null)
            {
                return;
            }

            // Clearing the last placement line makes the first placement of a new clone always
            // log. _page stays set, so a later Maintain can build again.
            _entry.Destroy();
            _entry = null;
            _lastPlacement = null;
        }

        internal static void Relayout(CellMenu.CM_PageLoadout page)
        {
            // Only our page.
            if (page == null || page != _page)
            {
                return;
            }

            // Every page event asks the maintenance loop the same question a pump tick asks:
            // follow wherever the anchor is now, hide only when there is no anchor.
            Maintain();
        }
    }
}
