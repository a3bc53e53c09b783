/*
 * Decides from one read of the game state whether each random-mission button is shown, and checks
 * that decision again on every press. Game phase changes and page events mark a dirty flag that
 * the per-frame pump clears through RefreshIfDirty, while config flips call Refresh directly. A
 * pass that is already running turns nested requests into a deferred one through _refreshing. Each
 * pass walks EntrySwitches.All, finds the live clone for each point and applies the policy's
 * visibility, with a switched-off point or a blocked placement forcing it hidden. OnPress checks
 * the clone's identity, liveness and visibility before it asks the policy and hands the press to
 * Picker.
 */
using System;
using GameData;
using UnityEngine;
using RandomLevel.Core;


namespace SelroTra.RandomLevel
{
    /// <summary>
    /// The single reconciliation point for the entries. Everything that can change what an
    /// entry is allowed to do funnels through <see cref="Refresh"/>, which recomputes the whole
    /// policy from scratch; presses additionally ask the policy again at press time.
    /// </summary>
    internal static class Entries
    {
        /// <summary>
        /// The names the clones use. LobbyEntry hands this list to neighbour capture, and the lobby
        /// name is taken from LobbyEntry.EntryName so the two always agree.
        /// </summary>
        internal static readonly string[] OwnNames =
        {
            "RandomLevel_RundownSelectEntry",
            "RandomLevel_RundownMatchmakeEntry",
            LobbyEntry.EntryName,
        };

        // A refresh requested while one is already running is not run recursively: the request
        // is remembered and the pump runs the next pass.
        private static bool _refreshing;
        /// <summary>
        /// _dirty and _dirtyReason form one pending request, which keeps only the first reason
        /// given since the last pass.
        /// </summary>
        private static bool _dirty;
        private static string _dirtyReason;

        /// <summary>
        /// Counts Refresh calls that arrived while a pass was running. DetachAll resets it to zero.
        /// </summary>
        internal static int Coalesced { get; private set; }
        /// <summary>
        /// _last is the state described by the last log line. When _hasLast is false, the next pass
        /// logs even if the state has not changed. SyncSwitches and DetachAll clear it.
        /// </summary>
        private static EntryState _last;
        private static bool _hasLast;

        /// <summary>
        /// Returns the live clone for a point, or null when none is built or the point is not one
        /// of the three.
        /// </summary>
        internal static NativeEntry Current(EntryPoint point)
        {
            switch (point)
            {
                case EntryPoint.RundownSelect: return RundownEntry.Current(EntryPoint.RundownSelect);
                case EntryPoint.RundownMatchmake: return RundownEntry.Current(EntryPoint.RundownMatchmake);
                case EntryPoint.Lobby: return LobbyEntry.Current;
                default: return null;
            }
        }

        /// <summary>
        /// Asks for a refresh without running it now; the pump runs the pass at the next frame.
        /// </summary>
        internal static void RequestRefresh(string reason)
        {
            // The first reason wins: requesting A and then B before the next frame logs "deferred
            // refresh (A)".
            if (!_dirty)
            {
                _dirtyReason = reason;
            }

            _dirty = true;
        }

        /// <summary>Called by the pump once per frame; no-op unless something asked.</summary>
        internal static void RefreshIfDirty()
        {
            if (!_dirty)
            {
                return;
            }

            string why = _dirtyReason ?? "page event";
            // The flags are cleared before Refresh runs, so a request made during this pass sets
            // _dirty again and runs on a later frame instead of being lost.
            _dirty = false;
            _dirtyReason = null;
            Plugin.LogInfo("deferred refresh (" + why + ")");
            Refresh();
        }

        internal static void Refresh()
        {
            if (_refreshing)
            {
                // Re-entered: remember the request and let the pump run it.
                Coalesced++;
                RequestRefresh("re-entered while a pass was running");
                Plugin.LogInfoOnce(
                    "refresh-reentry",
                    "a refresh was requested from inside a running refresh (a game notification re-entered us); it is deferred to the next frame instead of being run recursively");
                return;
            }

            _refreshing = true;
            try
            {
                EntryState state;
                try
                {
                    state = GameStateProbe.Read();
                }
                catch (Exception ex)
                {
                    Plugin.WarnOnce("entries-state", ex);
                    // If the state cannot be read, a fallback with phase Other is used, so every
                    // entry still gets a fresh decision instead of keeping its old visibility.
                    state = new EntryState(GamePhase.Other, false, false, true);
                }

                for (int i = 0; i < EntrySwitches.All.Length; i++)
                {
                    Apply(state, EntrySwitches.All[i]);
                }

                // Logs only when the phase, lobby membership or master flag differs from the last
                // logged state, so passes with no change add nothing to the log.
                if (!_hasLast || _last.Phase != state.Phase || _last.InLobby != state.InLobby || _last.IsMaster != state.IsMaster)
                {
                    _hasLast = true;
                    _last = state;
                    Plugin.LogInfo("state " + state + " -> " + Describe(state));
                }
            }
            finally
            {
                // The guard is cleared in finally, so an exception thrown from Apply cannot leave
                // it set; otherwise every later Refresh would only be deferred.
                _refreshing = false;
            }
        }

        // One line per state change, so the log shows what each entry was decided to be.
        private static string Describe(EntryState state)
        {
            // Asks the policy again for every point, whether or not a clone exists, giving a line
            // such as "rundownSelect[True: reason] lobby[False/locked: reason]".
            string text = string.Empty;
            for (int i = 0; i < EntrySwitches.All.Length; i++)
            {
                EntryPoint point = EntrySwitches.All[i];
                EntryDecision decision = EntryPolicy.Decide(point, state);
                if (text.Length > 0) text += " ";
                text += Short(point) + "[" + decision.Visible + (decision.Clickable ? ": " : "/locked: ") + decision.Reason + "]";
            }

            return text;
        }

        private static string Short(EntryPoint point)
        {
            switch (point)
            {
                case EntryPoint.RundownSelect: return "rundownSelect";
                case EntryPoint.RundownMatchmake: return "rundownMatchmake";
                case EntryPoint.Lobby: return "lobby";
                default: return point.ToString();
            }
        }

        /// <summary>
        /// Single-point form that LobbyEntry calls after it builds, places or blocks its clone. It
        /// reads fresh state with the same Other fallback that Refresh uses.
        /// </summary>
        internal static void Apply(EntryPoint point)
        {
            EntryState state;
            try
            {
                state = GameStateProbe.Read();
            }
            catch (Exception ex)
            {
                Plugin.WarnOnce("entries-state", ex);
                state = new EntryState(GamePhase.Other, false, false, true);
            }

            Apply(state, point);
        }

        private static void Apply(EntryState state, EntryPoint point)
        {
            NativeEntry entry = Current(point);
            if (entry == null)
            {
                return;
            }

            if (!entry.Alive())
            {
                // The game destroyed one of our clones; it is rebuilt on the next page event.
                Plugin.LogInfo("entry " + point + " was destroyed by the game; it is rebuilt on the next page event");
                return;
            }

            // The config switch overrides the policy: a switched-off point is hidden whatever the
            // state is.
            if (!Plugin.Switches.Wants(point))
            {
                Plugin.LogInfoOnce("entries-off-" + point, "entry " + point + " stays hidden: switched off (" + Plugin.Switches + ") in " + Plugin.ConfigPath);
                entry.ApplyVisibility(false);
                return;
            }

            EntryDecision decision = EntryPolicy.Decide(point, state);
            // Blocked only matters when the policy would show the entry; a hidden decision is
            // applied as it is below.
            if (decision.Visible && entry.Blocked)
            {
                // No legal slot next to the anchor: hidden and unclickable, re-tried on the
                // next page event / anchor change.
                Plugin.LogInfoOnce("blocked-" + point, "entry " + point + " stays hidden and unclickable: no legal slot next to its anchor (see the placement warning); it is retried on the next page event or anchor/layout change");
                entry.ApplyVisibility(false);
                return;
            }

            entry.ApplyVisibility(decision.Visible);
        }

        /// <summary>
        /// The only gate between a native selection event and a pick. Everything that could be
        /// wrong at press time (stale, hidden or destroyed clone, state that changed since the
        /// last refresh) refuses here and the click becomes a no-op.
        /// </summary>
        internal static void OnPress(EntryPoint point, NativeEntry expected)
        {
            NativeEntry entry = Current(point);
            // The callback carries the clone it was made for. If that clone has since been
            // replaced, Current returns a different object and the press is dropped, so an old
            // listener cannot act for a new button.
            if (entry == null || entry != expected)
            {
                Plugin.LogInfo("press ignored (" + point + "): the callback belongs to an entry that is no longer live");
                return;
            }

            if (!entry.Alive())
            {
                Plugin.LogInfo("press ignored (" + point + "): the entry was destroyed");
                return;
            }

            // Both the entry's own Visible flag and the GameObject's activeSelf must hold; a read
            // failure in SafeActive counts as inactive.
            if (!entry.Visible || !SafeActive(entry))
            {
                Plugin.LogInfo("press ignored (" + point + "): the entry is hidden in the current state");
                return;
            }

            // An unreadable state gets the same fallback as Refresh, so the press is refused with
            // a hint instead of failing.
            EntryState state;
            try
            {
                state = GameStateProbe.Read();
            }
            catch (Exception ex)
            {
                Plugin.WarnOnce("entries-state", ex);
                state = new EntryState(GamePhase.Other, false, false, true);
            }

            string reason;
            // On refusal the clone flashes a hint chosen from the state, and a full Refresh runs
            // at once so the shown buttons catch up with the policy.
            if (!EntryPolicy.MayPress(point, state, out reason))
            {
                Plugin.LogInfo("press ignored (" + point + "): " + reason + " [" + state + "]");
                entry.Flash(HintFor(state, reason), EntryFeedback.DefaultSeconds);
                Refresh();
                return;
            }

            string hint;
            // Picker may hand back a hint; a null or empty hint flashes nothing.
            Picker.Press(point, out hint);
            if (!string.IsNullOrEmpty(hint))
            {
                entry.Flash(hint, EntryFeedback.DefaultSeconds);
            }
        }

        /// <summary>
        /// The checks run in order and the first match wins. For example, a lobby member who is not
        /// master gets the first hint even when the phase is Other.
        /// </summary>
        private static string HintFor(EntryState state, string reason)
        {
            if (state.InLobby && !state.IsMaster)
            {
                return "仅房主可更改行动";
            }

            if (state.Phase == GamePhase.InLevel && state.InLobby)
            {
                return "大厅状态异常，稍后再试";
            }

            if (state.Phase == GamePhase.Other)
            {
                return "当前状态不可用";
            }

            if (!string.IsNullOrEmpty(reason))
            {
                return "现在无法更改行动";
            }

            return "现在无法更改";
        }

        private static bool SafeActive(NativeEntry entry)
        {
            try
            {
                return entry.Item != null && entry.Item.gameObject.activeSelf;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // ===== reconciliation triggers =====

        // The game's own phase change: only recorded; the refresh reads fresh state afterwards.
        internal static void OnGameStateChanged(eGameStateName from, eGameStateName to)
        {
            try
            {
                Plugin.LogInfoOnce("state-event", "subscribed to GameStateManager.OnGameStateChanged");
                Plugin.LogInfo("game state " + from + " -> " + to + " (" + GameStateProbe.PhaseOf(to) + ")");
                // Only a request is made, so the game's notification returns before any entry is
                // touched; the pass runs on the next pump frame.
                RequestRefresh("game state " + from + " -> " + to);
            }
            catch (Exception ex)
            {
                Plugin.WarnOnce("state-event", ex);
            }
        }

        /// <summary>Config switch flips: rebuild and refresh.</summary>
        internal static void SyncSwitches()
        {
            // Each side is wrapped on its own, so a failure syncing the rundown entries does not
            // stop the lobby entry from syncing.
            try { RundownEntry.Sync(); }
            catch (Exception ex) { Plugin.WarnOnce("entries-sync-rundown", ex); }
            try { LobbyEntry.Sync(); }
            catch (Exception ex) { Plugin.WarnOnce("entries-sync-lobby", ex); }
            // Clearing _hasLast makes the following Refresh write its state line even when the
            // state is unchanged, so every switch flip shows up in the log.
            _hasLast = false;
            Refresh();
        }

        /// <summary>Label edits: re-text in place, no rebuild.</summary>
        internal static void Relabel()
        {
            try { RundownEntry.Relabel(); }
            catch (Exception ex) { Plugin.WarnOnce("entries-label-rundown", ex); }
            try { LobbyEntry.Relabel(); }
            catch (Exception ex) { Plugin.WarnOnce("entries-label-lobby", ex); }
        }

        /// <summary>Per-frame cheap work: feedback.</summary>
        internal static void TickFeedback()
        {
            try { RundownEntry.TickFeedback(); }
            catch (Exception ex) { Plugin.WarnOnce("entries-feedback-rundown", ex); }
            try { LobbyEntry.TickFeedback(); }
            catch (Exception ex) { Plugin.WarnOnce("entries-feedback-lobby", ex); }
        }

        /// <summary>
        /// Placement upkeep for both sides, each with its own catch so one side's failure does not
        /// skip the other.
        /// </summary>
        internal static void Maintain()
        {
            try { RundownEntry.Maintain(); }
            catch (Exception ex) { Plugin.WarnOnce("rundown-maintain", ex); }
            try { LobbyEntry.Maintain(); }
            catch (Exception ex) { Plugin.WarnOnce("lobby-maintain", ex); }
        }

        /// <summary>
        /// Destroys both sides' clones and resets the refresh bookkeeping, so the next pass starts
        /// with no pending request and logs its state line again.
        /// </summary>
        internal static void DetachAll()
        {
            RundownEntry.Detach();
            LobbyEntry.Detach();
            _hasLast = false;
            _dirty = false;
            _dirtyReason = null;
            Coalesced = 0;
        }
    }
}
