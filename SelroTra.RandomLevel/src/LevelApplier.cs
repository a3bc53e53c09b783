/*
 * Applies a chosen expedition by pressing the game's own menu controls, and tracks at most one
 * unconfirmed change in a static pending record. TryApply checks the target and reads lobby and
 * host state from SNet. It then picks one of three routes: a preview through the expedition icon,
 * a CHANGE-button press, or a master selection against a local rundown block. Each press either
 * confirms at once or leaves a pending record with a ten-second deadline. Poll is called
 * repeatedly while Busy and turns that record into Applied, Refused or Pending, and it retires the
 * record early when the lobby it was issued in disappears. TryHost, the sector and page helpers
 * and the page probes supply the remaining menu steps and readings.
 */
using System;
using UnityEngine;
using SNetwork;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using GameData;
using CellMenu;
using RandomLevel.Core;

namespace SelroTra.RandomLevel;

/// <summary>
/// Applies a chosen level by driving the game's own menu pipeline: the expedition
/// window's CHANGE button, the native expedition icon, the window's host button,
/// or a master selection of a local rundown. Every invocation is confirmed within
/// a bounded time; a change that is not confirmed is not counted.
/// </summary>
internal static partial class LevelApplier
{
	/// <summary>
	/// Record of one invoked but unconfirmed change. Its values are copied from the target when the
	/// press is made, so later confirmation compares against what was actually pressed, whatever
	/// happens to the target object afterwards.
	/// </summary>
	private sealed class PendingChange
	{
		public string Id;
		public string RundownKey;
		public int Tier;
		public int Index;
		public uint Layout;
		public string Route;
		/// <summary>
		/// Native address of the expedition object that was bound when the change was invoked; it
		/// is kept for the confirmation check alongside tier, index and layout.
		/// </summary>
		public IntPtr DataPointer;
		public ulong RoomId;      // nonzero only after a Steam lobby identity was observed
		public bool IssuedInLobby; // a lobby was visible when the change was invoked
		/// <summary>
		/// Absolute time, on the Now() clock, after which Poll gives up. It is set to invoke time
		/// plus ConfirmTimeoutSeconds, so a press started at 42.0 gets a deadline of 52.0.
		/// </summary>
		public float Deadline;
	}

	/// <summary>
	/// Copy of the four window fields that the CHANGE and master-selection routes overwrite before
	/// pressing, so a failed attempt can put the window back to the selection it had.
	/// </summary>
	private struct FieldSnapshot
	{
		private ExpeditionInTierData _data;
		private eRundownTier _tier;
		private int _index;
		private string _key;

		internal static FieldSnapshot Take(CM_ExpeditionWindow window)
		{
			return new FieldSnapshot
			{
				_data = window.m_data,
				_tier = window.m_tier,
				_index = window.m_expIndex,
				_key = window.m_rundownKey,
			};
		}

		/// <summary>
		/// Writes the four fields back in the order Take read them and reports through detail
		/// rather than throwing. Every caller ignores the return value and only uses the detail
		/// text.
		/// </summary>
		internal bool Restore(CM_ExpeditionWindow window, string what, out string detail)
		{
			try
			{
				window.m_data = _data;
				window.m_tier = _tier;
				window.m_expIndex = _index;
				window.m_rundownKey = _key;
				detail = "the window selection was restored to the previous expedition (rollback done after: " + what + ")";
				return true;
			}
			catch (Exception ex)
			{
				detail = "the window selection could NOT be restored (" + ex.GetType().Name + ": " + ex.Message + "); the game window may still hold the attempted expedition";
				Plugin.WarnOnce("apply-rollback", ex);
				return false;
			}
		}
	}

	/// <summary>
	/// Seconds the game gets to confirm an invoked change before Poll refuses it. It is also
	/// printed with no decimals in the waiting and timeout messages.
	/// </summary>
	private const float ConfirmTimeoutSeconds = 10f;

	internal const string RouteChange = "CHANGE";
	internal const string RoutePreview = "PREVIEW";
	internal const string RouteSwitch = "SWITCH";
	internal const string RouteHost = "HOST";

	/// <summary>
	/// Enum values the game receives by number. LocalRundown is the rundown key given to
	/// MasterSelectActiveExpedition, and LoadoutPage is the page FinishSwitchPage opens and
	/// LoadoutShown compares against.
	/// </summary>
	private const eRundownKey LocalRundown = (eRundownKey)5;
	private const eCM_MenuPage LoadoutPage = (eCM_MenuPage)13;

	/// <summary>
	/// The single in-flight change; a non-null value makes Busy true and turns every new TryApply
	/// into Pending. Only Pending() sets it, and it is cleared on confirmation, on refusal in Poll,
	/// or by Cancel.
	/// </summary>
	private static PendingChange _pending;

	internal static bool Busy { get { return _pending != null; } }

	internal static string PendingId { get { return _pending != null ? _pending.Id : null; } }

	/// <summary>
	/// Route label of the latest attempt that applied or is waiting. It is reset to null at the
	/// start of TryApply and TryHost.
	/// </summary>
	internal static string LastRoute { get; private set; }

	/// <summary>
	/// Set on refusals where the window, the switch policy or the master selection ruled against
	/// the target, on a thrown host press, and on a timeout of the polled change. It stays false
	/// when a read failed or the room vanished.
	/// </summary>
	internal static bool LastRefusalIsFinal { get; private set; }

	/// <summary>
	/// Reason text from the local-rundown switch decision, or the fixed loaded-block-native-change
	/// label when the loaded block takes a plain CHANGE. It stays null when no switch decision was
	/// reached.
	/// </summary>
	internal static string LastSwitchReason { get; private set; }

	/// <summary>
	/// Applies the decided level. `detail` is disposable text only.
	/// </summary>
	public static ApplyOutcome TryApply(PlayableLevel target, out string detail)
	{
		// The per-call outputs are cleared first, so every return below, including the early
		// refusals, reports only this attempt.
		detail = string.Empty;
		LastRoute = null;
		LastRefusalIsFinal = false;
		LastSwitchReason = null;
		if (target == null)
		{
			detail = "no target";
			return ApplyOutcome.Refused;
		}

		// Tier is accepted only in the range 1 to 5 and Index must be non-negative.
		// TrySwitchRundown repeats this check before casting Tier straight to eRundownTier.
		if (target.Tier < 1 || target.Tier > 5 || target.Index < 0)
		{
			detail = "invalid target tier/index";
			return ApplyOutcome.Refused;
		}

		// Only one change may wait for confirmation. A second call returns Pending with the old
		// change's id instead of pressing again, so the first change must be resolved by Poll or
		// dropped by Cancel.
		if (_pending != null)
		{
			detail = "a previous change (" + _pending.Id + " via " + _pending.Route + ") is still being confirmed; not re-triggering";
			return ApplyOutcome.Pending;
		}

		// The route is never inferred from visibility. SNet + the game's own state only.
		bool inLobby;
		// An unreadable SNet refuses instead of guessing a route. A lobby without local mastership
		// is refused, so only a locally hosted room is ever changed.
		try { inLobby = SNet.IsInLobby; } catch (Exception ex) { detail = "SNet.IsInLobby unreadable: " + ex.GetType().Name; return ApplyOutcome.Refused; }
		if (inLobby)
		{
			bool isMaster;
			try { isMaster = SNet.IsMaster; } catch (Exception ex) { detail = "SNet.IsMaster unreadable: " + ex.GetType().Name; return ApplyOutcome.Refused; }
			if (!isMaster)
			{
				detail = "lobby is not hosted locally: the room is left untouched";
				return ApplyOutcome.Refused;
			}
		}

		// Every route needs the rundown page and its expedition window. A lookup failure is logged
		// once per key and becomes a plain refusal.
		CM_PageRundown_New page = null;
		try
		{
			MainMenuGuiLayer layer = MainMenuGuiLayer.Current;
			page = layer == null ? null : layer.PageRundownNew;
		}
		catch (Exception ex) { Plugin.WarnOnce("apply-page", ex); }

		if (page == null)
		{
			detail = "rundown page unavailable";
			return ApplyOutcome.Refused;
		}

		CM_ExpeditionWindow window = null;
		try { window = page.m_expeditionWindow; } catch (Exception ex) { Plugin.WarnOnce("apply-window", ex); }
		if (window == null)
		{
			detail = "expedition window unavailable";
			return ApplyOutcome.Refused;
		}

		// Find the expedition by identity: the player-data object of THIS target.
		ExpeditionInTierData data = LevelRefs.Get(target.Id);
		if (data == null)
		{
			detail = "native expedition object for " + target.Id + " is not available";
			return ApplyOutcome.Refused;
		}

		// The layout read and the check below stop a stale registry entry from binding the wrong
		// row. For example, an object layout of 0 refuses, and so does object 1234 against a
		// wanted 1235.
		uint objLayout;
		try { objLayout = data.LevelLayoutData; }
		catch (Exception ex) { detail = "native expedition object unreadable: " + ex.GetType().Name; return ApplyOutcome.Refused; }

		// layout binds the object below the transient tier index. 0 => refused.
		if (objLayout == 0 || objLayout != target.LevelLayoutData)
		{
			detail = "native object/layout mismatch: object=" + objLayout + " wanted=" + target.LevelLayoutData;
			return ApplyOutcome.Refused;
		}

		// The route depends only on the lobby flag. Anything other than ApplyRoute.Change goes to
		// the icon preview below.
		ApplyRoute route = ApplyRoutePolicy.For(inLobby);

		// Both probes run before any press, so the policy can report success with nothing invoked.
		// For the Change route the active expedition decides; otherwise the window selection
		// decides, as the two detail texts show.
		bool alreadyActive = AlreadyActive(target, data, out string activeDetail);
		bool windowShows = WindowShows(window, data, target, out string windowDetail);

		if (ApplyRoutePolicy.EarlySuccess(route, new RouteProbe(alreadyActive, windowShows)))
		{
			// The route label is still set on early success, so the caller can see which check
			// accepted the target.
			LastRoute = route == ApplyRoute.Change ? RouteChange : RoutePreview;
			detail = route == ApplyRoute.Change
				? "already the authoritative active expedition: nothing invoked (" + activeDetail + ")"
				: "the window already selects this expedition: nothing invoked (" + windowDetail + ")";
			return ApplyOutcome.Applied;
		}

		if (route != ApplyRoute.Change)
		{
			return TryPreview(target, data, window, page, out detail);
		}

		// The plain CHANGE press is used when the facts say the native change argument already
		// matches and the loaded rundown key equals the target's key exactly; no master selection
		// happens in that case.
		LocalRundownFacts facts = ReadLocalRundownFacts(target, data);
		if (facts.NativeChangeArgumentMatches &&
		    string.Equals(LevelSource.LoadedRundownKey(out string loadedDetail), target.RundownKey, StringComparison.Ordinal))
		{
			LastSwitchReason = LocalRundownSwitchPolicy.ReasonSameRundown;
			return TryChange(target, data, window, page, out detail);
		}

		// Otherwise the switch policy chooses between refusing, a native change and a master
		// selection of the local block. A refusal here is final, and the window has not been
		// written yet.
		SwitchRoute switchRoute = LocalRundownSwitchPolicy.Decide(facts, out string switchReason);
		LastSwitchReason = switchReason;
		if (switchRoute == SwitchRoute.Refuse)
		{
			LastRefusalIsFinal = true;
			detail = "hosted switch refused (" + switchReason + "): target=" + target.Id +
			         " wanted layout=" + facts.WantedLayout +
			         " loaded block=" + facts.LoadedBlockId +
			         " target block=" + facts.TargetBlockId +
			         "; nothing was written and nothing was invoked";
			return ApplyOutcome.Refused;
		}

		if (switchRoute == SwitchRoute.SameRundownChange)
		{
			return TryChange(target, data, window, page, out detail);
		}

		// A master selection is tied to the room it was issued in, so an id of 0 refuses before
		// the window is touched.
		ulong roomId = RoomId(out string roomDetail);
		if (roomId == 0UL)
		{
			detail = "hosted switch refused: the Steam lobby identity is unreadable (" + roomDetail + "): target=" + target.Id +
			         " block=" + facts.TargetBlockId + "; nothing was written and nothing was invoked";
			return ApplyOutcome.Refused;
		}

		return TrySwitchRundown(target, data, window, facts, roomId, switchReason, out detail);
	}

	/// <summary>
	/// Returns the current lobby id or 0. The value 0 covers no lobby, a null lobby or identifier,
	/// and any read failure; why names which case applied.
	/// </summary>
	internal static ulong RoomId(out string why)
	{
		bool inLobby;
		try
		{
			inLobby = SNet.IsInLobby;
		}
		catch (Exception ex)
		{
			Plugin.WarnOnce("switch-room-id", ex);
			why = "SNet.Lobby unreadable: " + ex.GetType().Name;
			return 0UL;
		}

		TryReadRoomId(inLobby, out ulong id, out why);
		return id;
	}

	/// <summary>
	/// The bool tells whether the state could be read, not whether an id exists. Being outside a
	/// lobby is a successful read with id 0, while a null lobby, a null identifier or an exception
	/// returns false, also with id 0.
	/// </summary>
	internal static bool TryReadRoomId(bool inLobby, out ulong id, out string why)
	{
		id = 0UL;
		if (!inLobby)
		{
			why = "SNet reports no lobby";
			return true;
		}

		try
		{
			SNet_Lobby lobby = SNet.Lobby;
			if (lobby == null)
			{
				why = "SNet.Lobby is null";
				return false;
			}

			SNet_LobbyIdentifier identifier = lobby.Identifier;
			if (identifier == null)
			{
				why = "SNet.Lobby.Identifier is null";
				return false;
			}

			id = identifier.ID;
			why = "SNet.Lobby.Identifier.ID=" + id;
			return true;
		}
		catch (Exception ex)
		{
			Plugin.WarnOnce("switch-room-id", ex);
			why = "SNet.Lobby unreadable: " + ex.GetType().Name;
			return false;
		}
	}

	/// <summary>
	/// A read failure counts as no lobby. A pending change created while SNet is unreadable
	/// therefore has IssuedInLobby false and is never retired by RoomVanished.
	/// </summary>
	private static bool InLobbyNow()
	{
		try { return SNet.IsInLobby; }
		catch (Exception) { return false; }
	}

	/// <summary>
	/// Only changes issued inside a lobby can lose their room, and leaving the lobby or losing
	/// mastership retires them. A changed lobby id also counts, but only when both the recorded and
	/// the current id are nonzero, so an unreadable id is never taken as a new room. An SNet read
	/// failure answers false and leaves the decision to the deadline.
	/// </summary>
	private static bool RoomVanished(PendingChange pending, out string detail)
	{
		detail = string.Empty;
		if (pending == null || !pending.IssuedInLobby)
		{
			return false;
		}

		bool inLobby;
		bool isMaster;
		try
		{
			inLobby = SNet.IsInLobby;
			isMaster = SNet.IsMaster;
		}
		catch (Exception ex)
		{
			detail = "SNet unreadable: " + ex.GetType().Name;
			return false;
		}

		if (!inLobby)
		{
			detail = "this player is no longer in a lobby, so the room the change was issued in is gone";
			return true;
		}

		if (!isMaster)
		{
			detail = "this player is no longer the host of the room the change was issued in";
			return true;
		}

		if (pending.RoomId == 0UL)
		{
			return false;
		}

		ulong currentRoomId = RoomId(out string why);
		if (currentRoomId != 0UL && currentRoomId != pending.RoomId)
		{
			detail = "the room changed (issued in " + pending.RoomId + ", now " + currentRoomId + "; " + why + ")";
			return true;
		}

		return false;
	}

	/// <summary>
	/// Stricter than RoomVanished: it needs a lobby, local mastership and two equal nonzero ids.
	/// Any unreadable value, or a recorded id of 0, answers false.
	/// </summary>
	private static bool SameRoomAsIssued(PendingChange pending, out string detail)
	{
		detail = string.Empty;
		try
		{
			if (!SNet.IsInLobby)
			{
				detail = "SNet reports no lobby";
				return false;
			}

			if (!SNet.IsMaster)
			{
				detail = "this player is no longer the host";
				return false;
			}
		}
		catch (Exception ex)
		{
			detail = "SNet unreadable: " + ex.GetType().Name;
			return false;
		}

		ulong currentRoomId = RoomId(out string why);
		if (currentRoomId == 0UL || pending.RoomId == 0UL || currentRoomId != pending.RoomId)
		{
			detail = "room mismatch (issued in " + pending.RoomId + ", now " + currentRoomId + " - " + why + ")";
			return false;
		}

		detail = "same room (" + why + ")";
		return true;
	}

	/// <summary>
	/// Gathers the facts the switch policy needs without throwing. Each read is wrapped, and a
	/// failed read leaves its default of false or 0, so the policy sees missing data instead of an
	/// exception. The block is looked up in the mod's catalogue first and through RundownManager
	/// second.
	/// </summary>
	private static LocalRundownFacts ReadLocalRundownFacts(PlayableLevel target, ExpeditionInTierData data)
	{
		bool ownKeyIsLocal = false;
		bool keyRoundTrips = false;
		bool blockHoldsRow = false;
		uint targetBlockId = 0;
		RundownDataBlock block = null;
		bool found = LevelSource.TryGetKeyedBlock(target.RundownKey, out block);
		if (!found)
		{
			try { found = RundownManager.TryGetRundownDataBlock(target.RundownKey, out block) && block != null; }
			catch (Exception ex) { Plugin.WarnOnce("switch-block-" + (target.RundownKey ?? "?"), ex); }
		}

		if (found && block != null)
		{
			try { targetBlockId = block.persistentID; }
			catch (Exception ex) { Plugin.WarnOnce("switch-block-id", ex); }

			string ownKey = null;
			try { ownKey = RundownManager.GetLocalRundownKey(block); }
			catch (Exception ex) { Plugin.WarnOnce("switch-own-key", ex); }

			// The key the game derives from the block is preferred. Only when that key is empty
			// does the target's own key decide whether the rundown counts as local.
			ownKeyIsLocal = !string.IsNullOrEmpty(ownKey)
				? ownKey.StartsWith("Local", StringComparison.Ordinal)
				: !string.IsNullOrEmpty(target.RundownKey) && target.RundownKey.StartsWith("Local", StringComparison.Ordinal);

			// Round-trip check: the target key must parse back to the id of the block it named. A
			// key that parses to block 30 while the block's persistentID is 31 leaves
			// keyRoundTrips false. A null ownKey lets the target key stand in for it in this
			// comparison.
			if (ownKeyIsLocal && string.Equals(ownKey ?? target.RundownKey, target.RundownKey, StringComparison.Ordinal))
			{
				uint parsedId = 0;
				try { keyRoundTrips = RundownManager.TryGetIdFromLocalRundownKey(target.RundownKey, out parsedId) && parsedId == targetBlockId; }
				catch (Exception ex) { Plugin.WarnOnce("switch-round-trip", ex); }
			}

			// Records whether LevelSource finds this exact expedition row inside the located
			// block.
			try { blockHoldsRow = LevelSource.HoldsExpedition(block, data); }
			catch (Exception ex) { Plugin.WarnOnce("switch-row", ex); }
		}

		uint loadedBlockId = 0;
		// The block the game currently has set to load, which the policy compares with
		// targetBlockId.
		try { loadedBlockId = Globals.Global.RundownIdToLoad; }
		catch (Exception ex) { Plugin.WarnOnce("switch-loaded-block", ex); }

		uint wantedLayout = 0;
		try { wantedLayout = data == null ? 0u : data.LevelLayoutData; }
		catch (Exception) { wantedLayout = 0; }

		return new LocalRundownFacts(ownKeyIsLocal, keyRoundTrips, blockHoldsRow, wantedLayout, loadedBlockId, targetBlockId);
	}

	/// <summary>
	/// Rechecks its inputs because it is reached only after several earlier reads, and every
	/// refusal in this method is final. The window is pointed at the target before the master
	/// selection, and the snapshot puts it back if the call throws and the switch is not confirmed.
	/// </summary>
	private static ApplyOutcome TrySwitchRundown(PlayableLevel target, ExpeditionInTierData data, CM_ExpeditionWindow window, LocalRundownFacts facts, ulong roomId, string why, out string detail)
	{
		detail = string.Empty;
		if (target.Tier < 1 || target.Tier > 5 || target.Index < 0)
		{
			LastRefusalIsFinal = true;
			detail = "invalid target tier/index for the native switch: " + target.Id;
			return ApplyOutcome.Refused;
		}

		if (data == null)
		{
			LastRefusalIsFinal = true;
			detail = "native expedition object for " + target.Id + " is not available: nothing invoked";
			return ApplyOutcome.Refused;
		}

		if (window == null)
		{
			LastRefusalIsFinal = true;
			detail = "expedition window unavailable: the target could not be shown before the switch";
			return ApplyOutcome.Refused;
		}

		FieldSnapshot snapshot;
		try { snapshot = FieldSnapshot.Take(window); }
		catch (Exception ex)
		{
			LastRefusalIsFinal = true;
			detail = "window selection unreadable: " + ex.GetType().Name;
			return ApplyOutcome.Refused;
		}

		// started is taken before the window writes, so the deadline counts from the first change
		// made to game state.
		float started = Now();
		try
		{
			window.m_data = data;
			window.m_tier = (eRundownTier)target.Tier;
			window.m_expIndex = target.Index;
			window.m_rundownKey = target.RundownKey;
		}
		catch (Exception ex)
		{
			detail = "could not attach the expedition to the window: " + ex.GetType().Name + ": " + ex.Message;
			snapshot.Restore(window, detail, out detail);
			return ApplyOutcome.Refused;
		}

		try
		{
			// Passes the local rundown key, the target's tier and index, an empty string, and the
			// target block id found by ReadLocalRundownFacts.
			RundownManager.MasterSelectActiveExpedition(LocalRundown, (eRundownTier)target.Tier, target.Index, string.Empty, facts.TargetBlockId);
		}
		catch (Exception ex)
		{
			string threw = "MasterSelectActiveExpedition threw " + ex.GetType().Name + ": " + ex.Message;
			// A throw does not prove the selection failed. If the game already reports the target
			// as active in the same room, the attempt counts as applied, the window keeps the
			// target, and the page moves on.
			if (ConfirmedSwitch(target, data, roomId, out string confirmDetail))
			{
				LastRoute = RouteSwitch;
				FinishSwitchPage();
				detail = threw + "; the game already reports the target as the active expedition in the same room (" + confirmDetail + "): selection kept, not rolled back, level not requeued";
				return ApplyOutcome.Applied;
			}

			LastRefusalIsFinal = true;
			snapshot.Restore(window, threw, out string restoreDetail);
			detail = threw + " (target=" + target.Id + " block=" + facts.TargetBlockId + ", room " + roomId + "): " + restoreDetail;
			return ApplyOutcome.Refused;
		}

		Plugin.LogInfo("hosted switch: " + why + " -> MasterSelectActiveExpedition(Local, tier" + target.Tier + ", index" + target.Index +
		               ", \"\", block " + facts.TargetBlockId + ") for " + target.Id +
		               " (loaded block " + facts.LoadedBlockId + ", Steam lobby " + roomId + ", layout " + facts.WantedLayout + ")");
		// The known room id is passed in so Pending does not read it again; the route string also
		// serves as the log label.
		return Pending(target, data.Pointer, RouteSwitch, started, RouteSwitch, out detail, roomId);
	}

	/// <summary>
	/// Builds a throwaway pending record with no deadline, so the active-expedition match used
	/// while polling can judge a switch that threw.
	/// </summary>
	private static bool ConfirmedSwitch(PlayableLevel target, ExpeditionInTierData data, ulong roomId, out string detail)
	{
		return MatchesActive(new PendingChange
		{
			Id = target.Id,
			RundownKey = target.RundownKey,
			Tier = target.Tier,
			Index = target.Index,
			Layout = target.LevelLayoutData,
			Route = RouteSwitch,
			DataPointer = data == null ? IntPtr.Zero : data.Pointer,
			RoomId = roomId,
			Deadline = 0f,
		}, out detail);
	}

	/// <summary>
	/// Reads the CHANGE button, its native callback and its id before touching the window, so a
	/// missing handler refuses with the window unchanged. The target is then written into the
	/// window fields, and the handler is invoked with the button id.
	/// </summary>
	private static ApplyOutcome TryChange(PlayableLevel target, ExpeditionInTierData data, CM_ExpeditionWindow window, CM_PageRundown_New page, out string detail)
	{
		detail = string.Empty;
		CM_Item changeButton;
		try { changeButton = window.m_changeExpeditionButton; }
		catch (Exception ex) { detail = "CHANGE button unreadable: " + ex.GetType().Name; return ApplyOutcome.Refused; }
		if (changeButton == null)
		{
			detail = "CHANGE button unavailable";
			return ApplyOutcome.Refused;
		}

		Il2CppSystem.Action<int> handler;
		try { handler = changeButton.OnBtnPressCallback; }
		catch (Exception ex) { detail = "native handler unreadable: " + ex.GetType().Name; return ApplyOutcome.Refused; }
		if (handler == null)
		{
			detail = "CHANGE button has no native handler";
			return ApplyOutcome.Refused;
		}

		int id = 0;
		// An unreadable button id falls back to 0 instead of blocking the press.
		try { id = changeButton.ID; } catch { id = 0; }

		FieldSnapshot snapshot;
		try { snapshot = FieldSnapshot.Take(window); }
		catch (Exception ex) { detail = "window selection unreadable: " + ex.GetType().Name; return ApplyOutcome.Refused; }

		float started = Now();
		try
		{
			window.m_data = data;
			window.m_tier = (eRundownTier)target.Tier;
			window.m_expIndex = target.Index;
			window.m_rundownKey = target.RundownKey;
		}
		catch (Exception ex)
		{
			detail = "could not attach the expedition to the window: " + ex.GetType().Name + ": " + ex.Message;
			snapshot.Restore(window, detail, out detail);
			return ApplyOutcome.Refused;
		}

		try
		{
			handler.Invoke(id);
		}
		catch (Exception ex)
		{
			string threw = "CHANGE handler threw " + ex.GetType().Name + ": " + ex.Message;
			// After a throw the active-expedition check decides. If the target is already active,
			// the change counts and the window keeps the target; otherwise the snapshot is
			// restored.
			if (AlreadyActive(target, data, out string activeDetail))
			{
				LastRoute = RouteChange;
				detail = threw + "; the game already reports the target as active (" + activeDetail + "): selection kept, not rolled back, level not requeued";
				return ApplyOutcome.Applied;
			}

			snapshot.Restore(window, threw, out string restoreDetail);
			detail = threw + "; " + restoreDetail;
			return ApplyOutcome.Refused;
		}

		return Pending(target, data.Pointer, RouteChange, started, RouteChange, out detail, 0UL);
	}

	/// <summary>
	/// The preview route writes nothing into the window. It presses the page icon that represents
	/// the target, so a throwing handler leaves nothing to roll back.
	/// </summary>
	private static ApplyOutcome TryPreview(PlayableLevel target, ExpeditionInTierData data, CM_ExpeditionWindow window, CM_PageRundown_New page, out string detail)
	{
		detail = string.Empty;
		if (!TryFindIcon(page, data, target, out CM_ExpeditionIcon_New icon, out string iconDetail))
		{
			detail = "no native expedition icon for " + target.Id + " (" + iconDetail + "): the level is not selected";
			return ApplyOutcome.Refused;
		}

		Il2CppSystem.Action<int> handler;
		try { handler = icon.OnBtnPressCallback; }
		catch (Exception ex) { detail = "icon handler unreadable: " + ex.GetType().Name; return ApplyOutcome.Refused; }
		if (handler == null)
		{
			detail = "the native expedition icon has no handler";
			return ApplyOutcome.Refused;
		}

		int id = 0;
		try { id = icon.ID; } catch { id = 0; }

		float started = Now();
		try
		{
			handler.Invoke(id);
		}
		catch (Exception ex)
		{
			detail = "icon handler threw " + ex.GetType().Name + ": " + ex.Message + "; no window field was written by the mod";
			return ApplyOutcome.Refused;
		}

		// The change is recorded under RoutePreview, which Matches sends to the preview check
		// rather than the active-expedition check.
		return Pending(target, data.Pointer, RoutePreview, started, RoutePreview, out detail, 0UL);
	}

	/// <summary>
	/// Presses the game's own "host the selected expedition" button -- the one
	/// the expedition window draws. From the main menu the lobby is created
	/// only when this button is pressed.
	///
	/// Nothing is invoked and no lobby is created unless EVERY check below
	/// holds: not already in a lobby, the expedition window is alive, its own
	/// m_hostButton is bound, enabled and drawn, and the window shows exactly
	/// the confirmed target (tier, index and layout). This is never another
	/// expedition, and never "preview selected but not hosted" disguised as
	/// progress.
	/// </summary>
	public static ApplyOutcome TryHost(PlayableLevel target, out string detail)
	{
		detail = string.Empty;
		LastRoute = null;
		LastRefusalIsFinal = false;
		LastSwitchReason = null;

		bool inLobby;
		try
		{
			inLobby = SNet.IsInLobby;
		}
		catch (Exception ex)
		{
			detail = "SNet.IsInLobby unreadable: " + ex.GetType().Name;
			return ApplyOutcome.Refused;
		}
		// A lobby already exists, so this route refuses. The refusal is not final and
		// LastRefusalIsFinal stays false.
		if (inLobby)
		{
			detail = "already in a lobby: the host button is not needed";
			return ApplyOutcome.Refused;
		}

		CM_PageRundown_New page = null;
		try
		{
			MainMenuGuiLayer layer = MainMenuGuiLayer.Current;
			page = layer == null ? null : layer.PageRundownNew;
		}
		catch (Exception ex)
		{
			Plugin.WarnOnce("host-page", ex);
		}
		if (page == null)
		{
			detail = "rundown page unavailable";
			return ApplyOutcome.Refused;
		}

		// The target is checked after the page, so a missing page is reported first. A null target
		// is a final refusal.
		if (target == null)
		{
			// No target: the host button is never pressed.
			detail = "no target: the host button is only pressed for the level the window shows";
			LastRefusalIsFinal = true;
			return ApplyOutcome.Refused;
		}

		CM_ExpeditionWindow window = null;
		try { window = page.m_expeditionWindow; } catch (Exception ex) { Plugin.WarnOnce("host-window", ex); }
		if (window == null)
		{
			detail = "expedition window unavailable";
			// A missing window gives NotYet rather than Refused, so the caller may ask again on a
			// later frame.
			return ApplyOutcome.NotYet;
		}

		// Until the window shows exactly the target, pressing would host
		// SOME other expedition.
		if (!WindowShowsTarget(window, target, out string showDetail, out bool readable))
		{
			// readable is false when the identity policy answers Undecided or the read threw, and
			// that gives NotYet. A readable mismatch means the window holds another expedition,
			// and the refusal is final.
			if (!readable)
			{
				detail = "the window selection is not readable yet (" + showDetail + ")";
				return ApplyOutcome.NotYet;
			}
			detail = "the window no longer shows the confirmed target (" + showDetail + "): no room is started";
			LastRefusalIsFinal = true;
			return ApplyOutcome.Refused;
		}

		CM_TimedButton hostButton = null;
		try { hostButton = window.m_hostButton; } catch (Exception ex) { Plugin.WarnOnce("host-button", ex); }

		Il2CppSystem.Action<int> press = null;
		string controlDetail = "the window has no host button";
		bool pressable = false;
		// Each gate leaves its own reason in controlDetail, and only the innermost branch sets
		// pressable. Every failure ends in NotYet rather than Refused, so the press can be tried
		// again once the button is drawn, enabled, hit-testable and bound.
		try
		{
			if (hostButton != null && hostButton.gameObject != null)
			{
				if (!hostButton.gameObject.activeInHierarchy)
				{
					controlDetail = "the host button is not active in the hierarchy yet";
				}
				else if (!hostButton.enabled)
				{
					controlDetail = "the host button's behaviour is disabled";
				}
				else
				{
					// A disabled collider would make this press a no-op, so
					// wait and press on a later frame.
					BoxCollider2D collider = null;
					try { collider = hostButton.m_collider; } catch { collider = null; }
					if (collider != null && !collider.enabled)
					{
						controlDetail = "the host button's collider is disabled";
					}
					else
					{
						// The button's OWN press handler.
						press = hostButton.OnBtnPressCallback;
						if (press == null)
						{
							controlDetail = "the host button has no press callback bound yet";
						}
						else
						{
							pressable = true;
							controlDetail = "drawn, enabled, hit-testable and bound";
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			controlDetail = "the host button is unreadable: " + ex.GetType().Name;
		}
		if (!pressable)
		{
			detail = "the window's own host button is not pressable yet (" + controlDetail + ")";
			return ApplyOutcome.NotYet;
		}

		int id = 0;
		try { id = hostButton.ID; } catch { id = 0; }

		try
		{
			// No pending record is created for this route, so Busy stays false and Poll does not
			// watch this press. The caller must look for the lobby through SNet itself.
			press.Invoke(id);
		}
		catch (Exception ex)
		{
			LastRefusalIsFinal = true;
			detail = "host handler threw " + ex.GetType().Name + ": " + ex.Message + "; the level stays selected and no room was created";
			return ApplyOutcome.Refused;
		}

		LastRoute = RouteHost;
		detail = "the window's own host button invoked (CreateLobbyAndSelectExpedition); waiting for SNet to report the lobby";
		return ApplyOutcome.Pending;
	}

	/// <summary>
	/// Creates the single pending record and tests it once straight away. A press that has already
	/// taken effect when the handler returns clears the record and gives Applied without waiting.
	/// </summary>
	private static ApplyOutcome Pending(PlayableLevel target, IntPtr dataPointer, string route, float started, string label, out string detail, ulong roomId = 0UL)
	{
		bool issuedInLobby = InLobbyNow();
		_pending = new PendingChange
		{
			Id = target.Id,
			RundownKey = target.RundownKey,
			Tier = target.Tier,
			Index = target.Index,
			Layout = target.LevelLayoutData,
			Route = route,
			DataPointer = dataPointer,
			RoomId = roomId != 0UL ? roomId : issuedInLobby ? RoomId(out _) : 0UL,
			IssuedInLobby = issuedInLobby,
			Deadline = started + ConfirmTimeoutSeconds,
		};
		LastRoute = route;
		if (Matches(_pending, out string matchDetail))
		{
			_pending = null;
			// Only a confirmed master selection moves the menu to LoadoutPage; the other routes
			// leave the page as it is.
			if (route == RouteSwitch)
			{
				FinishSwitchPage();
			}
			detail = label + " confirmed on invoke: " + matchDetail;
			return ApplyOutcome.Applied;
		}

		detail = label + " invoked (id=" + InvocationId(route) + "); waiting up to " + ConfirmTimeoutSeconds.ToString("0") + "s for the game to confirm: " + matchDetail;
		return ApplyOutcome.Pending;
	}

	/// <summary>
	/// Short label for the waiting message. Every route other than CHANGE and SWITCH, including
	/// PREVIEW, is reported as icon.
	/// </summary>
	private static string InvocationId(string route)
	{
		if (route == RouteChange)
		{
			return "change";
		}

		if (route == RouteSwitch)
		{
			return "master-select";
		}

		return "icon";
	}

	/// <summary>
	/// Runs only after a switch is confirmed, so failures here are logged once and swallowed. The
	/// change stays counted even when the page does not move.
	/// </summary>
	private static void FinishSwitchPage()
	{
		try
		{
			MainMenuGuiLayer layer = MainMenuGuiLayer.Current;
			if (layer == null)
			{
				Plugin.WarnOnce("switch-page-finish-missing", new InvalidOperationException("the main menu layer is gone; the change is confirmed and only the page step is skipped"));
				return;
			}

			layer.ChangePage(LoadoutPage, false);
		}
		catch (Exception ex)
		{
			Plugin.WarnOnce("switch-page-finish", ex);
		}
	}

	/// <summary>
	/// Polled while Busy. 1) confirmed -> Applied; 2) the room is gone or the
	/// deadline passed -> Refused, the change is not counted; 3) otherwise ->
	/// Pending. `pendingId` is null when nothing else has been pressed.
	/// </summary>
	public static ApplyOutcome Poll(string pendingId, out string detail)
	{
		detail = string.Empty;
		// _pending is read once into a local, so the checks below act on one record even though
		// they clear the field.
		PendingChange pending = _pending;
		if (pending == null)
		{
			// With nothing pending the answer is Refused with an empty detail.
			return ApplyOutcome.Refused;
		}

		// Another level was asked about while this change is still waiting: it keeps
		// waiting until its room is gone or its deadline passes.
		if (pendingId != null && pending.Id != pendingId)
		{
			if (RoomVanished(pending, out string vanishedBy))
			{
				_pending = null;
				LastRefusalIsFinal = false;
				detail = pending.Route + " was retired without waiting: " + vanishedBy + "; the change is not counted and the level is not sent to the back of the bag";
				return ApplyOutcome.Refused;
			}

			// In this branch the change is never tested for a match, only for a lost room or the
			// deadline. A timeout here is not final, unlike the timeout in the main path below.
			if (Now() <= pending.Deadline)
			{
				return ApplyOutcome.Pending;
			}

			_pending = null;
			LastRefusalIsFinal = false;
			detail = pending.Route + " was not confirmed within " + ConfirmTimeoutSeconds.ToString("0") + "s (a different press asked about it: " + pendingId + "); the change is not counted";
			return ApplyOutcome.Refused;
		}

		// A match is checked before the room and the deadline, so a change that took effect just
		// as the lobby closed or the time ran out still counts as applied.
		if (Matches(pending, out string matchDetail))
		{
			_pending = null;
			if (pending.Route == RouteSwitch)
			{
				FinishSwitchPage();
			}
			detail = pending.Route + " confirmed: " + matchDetail;
			return ApplyOutcome.Applied;
		}

		if (RoomVanished(pending, out string retiredBy))
		{
			_pending = null;
			LastRefusalIsFinal = false; // nothing was decided: a new press may target another room
			detail = pending.Route + " was retired without waiting: " + retiredBy + "; the change is not counted and the level is not sent to the back of the bag";
			return ApplyOutcome.Refused;
		}

		// The comparison is strict: with a deadline of 52.0, Now() at 52.1 refuses, while Now() at
		// exactly 52.0 still returns Pending.
		if (Now() > pending.Deadline)
		{
			_pending = null;
			LastRefusalIsFinal = true;
			detail = pending.Route + " was not confirmed within " + ConfirmTimeoutSeconds.ToString("0") + "s (" + matchDetail + "); the change is not counted";
			return ApplyOutcome.Refused;
		}

		detail = matchDetail;
		return ApplyOutcome.Pending;
	}

	/// <summary>Drops a pending change without restoring.</summary>
	internal static void Cancel()
	{
		// The window fields and the Last* properties are left as they are, so anything written
		// before the press stays written.
		_pending = null;
	}

	/// <summary>
	/// Uses Unity's real-time clock, which time scale does not affect. If it cannot be read,
	/// Environment.TickCount converted to seconds is used.
	/// </summary>
	private static float Now()
	{
		try { return Time.realtimeSinceStartup; }
		catch (Exception) { return Environment.TickCount / 1000f; }
	}

	private static bool Matches(PendingChange pending, out string detail)
	{
		// PREVIEW goes to MatchesPreview; CHANGE and SWITCH go to MatchesActive.
		return pending.Route == RoutePreview ? MatchesPreview(pending, out detail) : MatchesActive(pending, out detail);
	}

	/// <summary>
	/// Whether the game's active expedition is the pending change, judged by ConfirmationPolicy:
	/// tier and index from the active-expedition packet, the same object or an equal nonzero
	/// layout, the active row in the pending rundown, and for a switch the room it was issued in.
	/// The deadline is not read here.
	/// </summary>
	private static bool MatchesActive(PendingChange pending, out string detail)
	{
		try
		{
			pActiveExpedition activeData = RundownManager.GetActiveExpeditionData();
			ExpeditionInTierData active = RundownManager.ActiveExpedition;
			if (active == null)
			{
				detail = "the game reports no active expedition";
				return false;
			}

			uint layout = active.LevelLayoutData;
			bool sameObject = pending.DataPointer != IntPtr.Zero && active.Pointer == pending.DataPointer;
			bool placeMatches = (int)activeData.tier == pending.Tier && activeData.expeditionIndex == pending.Index &&
			             (sameObject || (pending.Layout != 0 && layout == pending.Layout));

			string key = null;
			try { key = RundownManager.ActiveRundownKey; }
			catch (Exception ex) { Plugin.WarnOnce("confirm-active-key", ex); }

			bool inBlock = ActiveBelongsToBlock(pending.RundownKey, active, out string blockDetail);
			bool sameRoom = SameRoomAsIssued(pending, out string roomDetail);
			bool confirmed = ConfirmationPolicy.Confirms(
				new ConfirmFacts(placeMatches, string.Equals(key, pending.RundownKey, StringComparison.Ordinal), inBlock, pending.Route == RouteSwitch, sameRoom),
				out string reason);

			detail = reason + ": active tier" + (int)activeData.tier + "/exp" + activeData.expeditionIndex + "/layout" + layout +
			         " sameObject=" + sameObject + ", wanted tier" + pending.Tier + "/exp" + pending.Index + "/layout" + pending.Layout +
			         " rundown=" + (string.IsNullOrEmpty(key) ? "<not reported>" : key) + " (" + blockDetail + "; " + roomDetail + ") " +
			         NativeIdentity(active);
			return confirmed;
		}
		catch (Exception ex)
		{
			Plugin.WarnOnce("confirm-active", ex);
			detail = "active expedition unreadable: " + ex.GetType().Name;
			return false;
		}
	}

	/// <summary>
	/// Whether the expedition window now shows the pending change; WindowIdentityPolicy decides
	/// from the window's key, tier, index, layout and object against the record, and only Match
	/// counts.
	/// </summary>
	private static bool MatchesPreview(PendingChange pending, out string detail)
	{
		CM_ExpeditionWindow window = Window();
		if (window == null)
		{
			detail = "the expedition window is unavailable";
			return false;
		}

		try
		{
			ExpeditionInTierData windowData = window.m_data;
			uint windowLayout = windowData == null ? 0 : windowData.LevelLayoutData;
			bool sameObject = windowData != null && pending.DataPointer != IntPtr.Zero && windowData.Pointer == pending.DataPointer;
			bool sameLayout = pending.Layout != 0 && windowLayout == pending.Layout;
			bool samePlace = (int)window.m_tier == pending.Tier && window.m_expIndex == pending.Index;
			string windowKey = ReadWindowKey(window);
			WindowIdentity identity = WindowIdentityPolicy.Decide(
				new WindowFacts(windowKey, pending.RundownKey, samePlace, sameLayout, sameObject),
				out string identityReason);

			detail = "window shows tier" + (int)window.m_tier + "/exp" + window.m_expIndex + "/layout" + windowLayout +
			         " rundown=" + (string.IsNullOrEmpty(windowKey) ? "<not reported>" : windowKey) +
			         ", wanted tier" + pending.Tier + "/exp" + pending.Index + "/layout" + pending.Layout +
			         " rundown=" + pending.RundownKey + " -> " + identity + " (" + identityReason + ")";
			return identity == WindowIdentity.Match;
		}
		catch (Exception ex)
		{
			Plugin.WarnOnce("confirm-preview", ex);
			detail = "the window selection is unreadable: " + ex.GetType().Name;
			return false;
		}
	}

	/// <summary>
	/// Decides whether the active row belongs to the named rundown. A key in the active-expedition
	/// packet is used first and compared exactly, so a packet key A against a wanted key B answers
	/// false without any block lookup. Only when there is no packet key does it find the block,
	/// first in the catalogue and then through RundownManager, and ask whether the block holds the
	/// given row or the active expedition.
	/// </summary>
	internal static bool ActiveBelongsToBlock(string key, ExpeditionInTierData active, out string detail)
	{
		detail = "no row to identify";
		if (active == null)
		{
			detail = "no active expedition";
			return false;
		}

		if (string.IsNullOrEmpty(key))
		{
			detail = ConfirmationPolicy.ReasonNoKey;
			return false;
		}

		string packetKey = LevelSource.ActivePacketKey(out string packetDetail);
		if (!string.IsNullOrEmpty(packetKey))
		{
			bool same = string.Equals(packetKey, key, StringComparison.Ordinal);
			detail = same
				? "the active-expedition packet names '" + key + "' (" + packetDetail + ")"
				: "the active-expedition packet names '" + packetKey + "', not '" + key + "'";
			return same;
		}

		RundownDataBlock block = null;
		bool found = false;
		try { found = LevelSource.TryGetKeyedBlock(key, out block) && block != null; }
		catch (Exception ex) { Plugin.WarnOnce("confirm-block-catalog", ex); }

		if (!found)
		{
			try { found = RundownManager.TryGetRundownDataBlock(key, out block) && block != null; }
			catch (Exception ex) { Plugin.WarnOnce("confirm-block-native", ex); }
		}

		if (!found)
		{
			detail = "no local rundown block named '" + key + "' and no packet key (" + packetDetail + ")";
			return false;
		}

		bool holds;
		try { holds = LevelSource.HoldsExpedition(block, active) || LevelSource.HoldsActiveExpedition(block); }
		catch (Exception ex)
		{
			Plugin.WarnOnce("confirm-block-holds", ex);
			holds = false;
		}

		detail = (holds ? "the active row is in '" + key + "'" : "the active row is not in '" + key + "'") + " (no packet key: " + packetDetail + ")";
		return holds;
	}

	/// <summary>
	/// Tier and index come from the active-expedition packet. Identity then requires the same
	/// native object or, failing that, a nonzero layout equal to the target's, so a target with
	/// layout 0 can match only by object. The rundown check must also pass.
	/// </summary>
	internal static bool ActiveTargetConfirmed(PlayableLevel target, out string detail)
	{
		detail = "no target";
		if (target == null)
		{
			return false;
		}

		try
		{
			pActiveExpedition activeData = RundownManager.GetActiveExpeditionData();
			int tier = (int)activeData.tier;
			int index = activeData.expeditionIndex;
			ExpeditionInTierData active = RundownManager.ActiveExpedition;
			if (active == null)
			{
				detail = "ActiveExpedition is null";
				return false;
			}

			uint layout = active.LevelLayoutData;
			ExpeditionInTierData wanted = LevelRefs.Get(target.Id);
			// For example, active layout 500 and target layout 500 on a different object still
			// match; a target with layout 0 needs the exact object.
			bool sameObject = wanted != null && active.Pointer == wanted.Pointer;
			bool sameLevel = tier == target.Tier && index == target.Index &&
			                 (sameObject || (target.LevelLayoutData != 0 && layout == target.LevelLayoutData));
			bool inBlock = ActiveBelongsToBlock(target.RundownKey, active, out string blockDetail);

			detail = "tier" + tier + "/exp" + index + "/layout" + layout +
			         " sameObject=" + sameObject + " rundown: " + blockDetail;
			return sameLevel && inBlock;
		}
		catch (Exception ex)
		{
			detail = "active expedition unreadable: " + ex.GetType().Name;
			return false;
		}
	}

	/// <summary>
	/// Looser than ActiveTargetConfirmed in two ways: an equal layout is enough without the
	/// target's own object, and an empty target rundown key skips the block check. ActiveRundownKey
	/// is read only for the detail text.
	/// </summary>
	private static bool AlreadyActive(PlayableLevel target, ExpeditionInTierData data, out string detail)
	{
		detail = string.Empty;
		try
		{
			pActiveExpedition activeData = RundownManager.GetActiveExpeditionData();
			ExpeditionInTierData active = RundownManager.ActiveExpedition;
			if (active == null)
			{
				return false;
			}

			bool sameExpedition = active.Pointer == data.Pointer || active.LevelLayoutData == data.LevelLayoutData;

			string key = null;
			try { key = RundownManager.ActiveRundownKey; }
			catch (Exception ex) { Plugin.WarnOnce("apply-already-active-key", ex); }

			bool inBlock = string.IsNullOrEmpty(target.RundownKey) || ActiveBelongsToBlock(target.RundownKey, active, out _);

			detail = "tier" + (int)activeData.tier +
			         "/exp" + activeData.expeditionIndex +
			         "/layout" + active.LevelLayoutData +
			         " rundown=" + (string.IsNullOrEmpty(key) ? "<not reported>" : key) +
			         " expected=" + (string.IsNullOrEmpty(target.RundownKey) ? "<none>" : target.RundownKey) +
			         " activeRowInExpectedBlock=" + inBlock;

			return sameExpedition && inBlock &&
			       (int)activeData.tier == target.Tier &&
			       activeData.expeditionIndex == target.Index;
		}
		catch (Exception ex)
		{
			Plugin.WarnOnce("apply-already-active", ex);
			return false;
		}
	}

	/// <summary>
	/// Whether the already-open expedition window selects this expedition:
	/// exactly the identity the window itself records -- the rundown key, tier,
	/// index and the native data object.
	/// </summary>
	private static bool WindowShows(CM_ExpeditionWindow window, ExpeditionInTierData data, PlayableLevel target, out string detail)
	{
		// Compares the window against the data object passed in, not the registry entry, and takes
		// layout equality from the two objects. The final verdict belongs to WindowIdentityPolicy,
		// and only Match counts.
		detail = string.Empty;
		try
		{
			ExpeditionInTierData windowData = window.m_data;
			uint windowLayout = windowData == null ? 0 : windowData.LevelLayoutData;
			bool sameObject = windowData != null && data != null && windowData.Pointer == data.Pointer;
			bool sameLayout = windowData != null && data != null && windowData.LevelLayoutData == data.LevelLayoutData;
			bool samePlace = (int)window.m_tier == target.Tier && window.m_expIndex == target.Index;
			string windowKey = ReadWindowKey(window);
			WindowIdentity identity = WindowIdentityPolicy.Decide(
				new WindowFacts(windowKey, target.RundownKey, samePlace, sameLayout, sameObject),
				out string identityReason);

			detail = "tier" + (int)window.m_tier +
			         "/exp" + window.m_expIndex +
			         "/layout" + windowLayout +
			         " rundown=" + (string.IsNullOrEmpty(windowKey) ? "<not reported>" : windowKey) +
			         " expected=" + (string.IsNullOrEmpty(target.RundownKey) ? "<none>" : target.RundownKey) +
			         " sameObject=" + sameObject +
			         " -> " + identity + " (" + identityReason + ")";

			return identity == WindowIdentity.Match;
		}
		catch (Exception ex)
		{
			Plugin.WarnOnce("apply-window-state", ex);
			detail = "the window selection is unreadable: " + ex.GetType().Name;
			return false;
		}
	}

	/// <summary>
	/// Convenience overload that discards the readable flag.
	/// </summary>
	internal static bool WindowShowsTarget(CM_ExpeditionWindow window, PlayableLevel target, out string detail)
	{
		return WindowShowsTarget(window, target, out detail, out bool readable);
	}

	/// <summary>
	/// Same comparison as WindowShows, but against the object registered for target.Id and the
	/// target's own layout; a zero target layout never matches by layout. readable is false when
	/// the policy answers Undecided or a read throws.
	/// </summary>
	internal static bool WindowShowsTarget(CM_ExpeditionWindow window, PlayableLevel target, out string detail, out bool readable)
	{
		detail = "no target";
		readable = false;
		if (window == null || target == null)
		{
			detail = window == null ? "the expedition window is unavailable" : "no target";
			return false;
		}

		try
		{
			ExpeditionInTierData windowData = window.m_data;
			uint windowLayout = windowData == null ? 0 : windowData.LevelLayoutData;
			ExpeditionInTierData wanted = LevelRefs.Get(target.Id);
			bool sameObject = windowData != null && wanted != null && windowData.Pointer == wanted.Pointer;
			bool sameLayout = target.LevelLayoutData != 0 && windowLayout == target.LevelLayoutData;
			bool samePlace = (int)window.m_tier == target.Tier && window.m_expIndex == target.Index;
			string windowKey = ReadWindowKey(window);
			WindowIdentity identity = WindowIdentityPolicy.Decide(
				new WindowFacts(windowKey, target.RundownKey, samePlace, sameLayout, sameObject),
				out string identityReason);

			detail = "window shows tier" + (int)window.m_tier +
			         "/exp" + window.m_expIndex +
			         "/layout" + windowLayout +
			         " rundown=" + (string.IsNullOrEmpty(windowKey) ? "<not reported>" : windowKey) +
			         " expected=" + (string.IsNullOrEmpty(target.RundownKey) ? "<none>" : target.RundownKey) +
			         " sameObject=" + sameObject +
			         ", wanted tier" + target.Tier + "/exp" + target.Index + "/layout" + target.LevelLayoutData +
			         " -> " + identity + " (" + identityReason + ")";

			readable = identity != WindowIdentity.Undecided;
			return identity == WindowIdentity.Match;
		}
		catch (Exception ex)
		{
			Plugin.WarnOnce("apply-window-target", ex);
			detail = "the window selection is unreadable: " + ex.GetType().Name;
			readable = false;
			return false;
		}
	}

	/// <summary>
	/// A failed read gives null, which the identity policy receives as an unreported key.
	/// </summary>
	private static string ReadWindowKey(CM_ExpeditionWindow window)
	{
		try { return window == null ? null : window.m_rundownKey; }
		catch (Exception) { return null; }
	}

	/// <summary>
	/// Returns null for a missing or collected page and for any exception, so a null check is all a
	/// caller needs.
	/// </summary>
	internal static CM_ExpeditionWindow Window()
	{
		try
		{
			MainMenuGuiLayer layer = MainMenuGuiLayer.Current;
			CM_PageRundown_New page = layer == null ? null : layer.PageRundownNew;
			return page == null || page.WasCollected ? null : page.m_expeditionWindow;
		}
		catch (Exception ex)
		{
			Plugin.WarnOnce("apply-window-lookup", ex);
			return null;
		}
	}

	/// <summary>
	/// True only when the menu's current page equals LoadoutPage, the page FinishSwitchPage opens
	/// after a confirmed switch.
	/// </summary>
	internal static bool LoadoutShown(out string detail)
	{
		detail = "no menu layer";
		try
		{
			MainMenuGuiLayer layer = MainMenuGuiLayer.Current;
			if (layer == null)
			{
				detail = "the main menu layer is gone";
				return false;
			}

			eCM_MenuPage current = layer.m_currentPageEnum;
			detail = "menu page " + current + " (" + (int)current + ")";
			return current == LoadoutPage;
		}
		catch (Exception ex)
		{
			Plugin.WarnOnce("loadout-page", ex);
			detail = "the menu page is unreadable: " + ex.GetType().Name;
			return false;
		}
	}

	/// <summary>
	/// Maps the current menu page number to three answers. Only the listed numbers are reported as
	/// on or away from the rundown; every other value, and any read failure, is Unreadable, so an
	/// unrecognised page is never reported as a definite place.
	/// </summary>
	internal static PageSighting RundownPage(out string detail)
	{
		detail = "no menu layer";
		try
		{
			MainMenuGuiLayer layer = MainMenuGuiLayer.Current;
			if (layer == null)
			{
				detail = "the main menu layer is unreadable this frame";
				return PageSighting.Unreadable;
			}

			eCM_MenuPage current = layer.m_currentPageEnum;
			CM_PageRundown_New page = layer.PageRundownNew;
			bool alive = page != null && !page.WasCollected;
			detail = "menu page " + current + " (" + (int)current + "), rundown page " + (alive ? "alive" : "not built") + ", stage " + StageOf(page);

			switch ((int)current)
			{
				case 8:
				case 9:
				case 14:
					return PageSighting.Here;
				case 0:
				case 1:
					return PageSighting.Unreadable;
				case 7:
				case 10:
				case 11:
				case 12:
				case 13:
				case 15:
				case 17:
				case 18:
				case 19:
				case 20:
				case 21:
				case 22:
					return PageSighting.Elsewhere;
				default:
					return PageSighting.Unreadable;
			}
		}
		catch (Exception ex)
		{
			Plugin.WarnOnce("rundown-page", ex);
			detail = "the menu page is unreadable: " + ex.GetType().Name;
			return PageSighting.Unreadable;
		}
	}

	/// <summary>
	/// Unlike the lookups in TryApply and TryHost, this also rejects a collected page, and it
	/// always sets why, to "ok" on success.
	/// </summary>
	private static CM_PageRundown_New Page(out string why)
	{
		why = "unreadable";
		try
		{
			MainMenuGuiLayer layer = MainMenuGuiLayer.Current;
			CM_PageRundown_New page = layer == null ? null : layer.PageRundownNew;
			if (page == null)
			{
				why = "the menu layer does not expose the rundown page";
				return null;
			}

			if (page.WasCollected)
			{
				why = "the rundown page was collected";
				return null;
			}

			why = "ok";
			return page;
		}
		catch (Exception ex)
		{
			Plugin.WarnOnce("apply-page", ex);
			why = "page lookup threw " + ex.GetType().Name;
			return null;
		}
	}

	/// <summary>
	/// Presses the first rundown-selection button whose key equals the given key exactly; any later
	/// duplicates are ignored. The button must be drawn and bound. A true result means only that
	/// the handler returned, not that the page changed.
	/// </summary>
	internal static bool TrySelectSector(string key, out string detail)
	{
		detail = string.Empty;
		if (string.IsNullOrEmpty(key))
		{
			detail = "no sector key to select";
			return false;
		}

		CM_PageRundown_New page = Page(out string pageDetail);
		if (page == null)
		{
			detail = "rundown page unavailable (" + pageDetail + ")";
			return false;
		}

		try
		{
			Il2CppSystem.Collections.Generic.List<CM_RundownSelection> selections = page.m_rundownSelections;
			if (selections == null)
			{
				detail = "the page lists no rundown-selection buttons";
				return false;
			}

			int count = selections.Count;
			CM_RundownSelection found = null;
			int foundIndex = -1;
			for (int i = 0; i < count; i++)
			{
				CM_RundownSelection selection = selections[i];
				if (selection != null && !selection.WasCollected && string.Equals(selection.RundownKey, key, StringComparison.Ordinal))
				{
					found = selection;
					foundIndex = i;
					break;
				}
			}

			if (found == null)
			{
				detail = "the page has no rundown-selection button for '" + key + "' (it lists " + count + ")";
				return false;
			}

			if (!Drawn(found, out string drawnDetail))
			{
				detail = "the rundown-selection button for '" + key + "' is not drawn in this stage (" + drawnDetail + ", stage=" + StageOf(page) + ")";
				return false;
			}

			Il2CppSystem.Action<int> handler = found.OnBtnPressCallback;
			if (handler == null)
			{
				detail = "the rundown-selection button for '" + key + "' has no native handler";
				return false;
			}

			int id = 0;
			try { id = found.ID; } catch { id = 0; }

			handler.Invoke(id);
			detail = "own sector switch: invoked the game's rundown-selection button for '" + key + "' (index " + foundIndex + ", id=" + id + ", " + drawnDetail + "; the ring itself, not a synthetic click)";
			return true;
		}
		catch (Exception ex)
		{
			Plugin.WarnOnce("sector-select", ex);
			detail = "sector selection threw " + ex.GetType().Name + ": " + ex.Message;
			return false;
		}
	}

	/// <summary>
	/// Refuses when the page already reports its selection stage. Otherwise it presses the button
	/// held in m_selectRundownButton if that button is drawn and bound; success means only that the
	/// handler ran.
	/// </summary>
	internal static bool TryOpenSelectionPage(out string detail)
	{
		detail = string.Empty;
		CM_PageRundown_New page = Page(out string pageDetail);
		if (page == null)
		{
			detail = "rundown page unavailable (" + pageDetail + ")";
			return false;
		}

		string stage = StageOf(page);
		if (stage == "selection")
		{
			detail = "the page is already in its selection stage and does not draw the ring";
			return false;
		}

		CM_Item selectButton;
		try { selectButton = page.m_selectRundownButton; }
		catch (Exception ex)
		{
			detail = "the 选择行动 button is unreadable: " + ex.GetType().Name;
			return false;
		}

		if (selectButton == null)
		{
			detail = "the page has no 选择行动 button";
			return false;
		}

		if (!Drawn(selectButton, out string drawnDetail))
		{
			detail = "the 选择行动 button is not drawn (" + drawnDetail + ", stage=" + stage + ")";
			return false;
		}

		Il2CppSystem.Action<int> handler;
		try { handler = selectButton.OnBtnPressCallback; }
		catch (Exception ex)
		{
			detail = "the 选择行动 button's handler is unreadable: " + ex.GetType().Name;
			return false;
		}

		if (handler == null)
		{
			detail = "the 选择行动 button has no native handler";
			return false;
		}

		int id = 0;
		try { id = selectButton.ID; } catch { id = 0; }

		try
		{
			handler.Invoke(id);
		}
		catch (Exception ex)
		{
			Plugin.WarnOnce("sector-open", ex);
			detail = "the 选择行动 handler threw " + ex.GetType().Name + ": " + ex.Message;
			return false;
		}

		detail = "own page switch: invoked the game's 选择行动 button (id=" + id + ", stage=" + stage + ") to open the sector selection stage; the ring is pressed as soon as the page draws it";
		return true;
	}

	/// <summary>
	/// Drawn means present, not collected, and with a game object active in the hierarchy. Unlike
	/// the host-button gate, it does not check enabled or collider state.
	/// </summary>
	private static bool Drawn(CM_Item item, out string why)
	{
		why = "unreadable";
		try
		{
			if (item == null)
			{
				why = "missing";
				return false;
			}

			if (item.WasCollected)
			{
				why = "collected";
				return false;
			}

			if (item.gameObject == null)
			{
				why = "no game object";
				return false;
			}

			if (!item.gameObject.activeInHierarchy)
			{
				why = "not active in the hierarchy";
				return false;
			}

			why = "drawn";
			return true;
		}
		catch (Exception ex)
		{
			why = "threw " + ex.GetType().Name;
			return false;
		}
	}

	/// <summary>
	/// The rundown-revealed flag is checked first, so a page with both flags set reports map, and a
	/// page with neither reports revealing. A read failure gives unknown, which never equals
	/// selection in TryOpenSelectionPage.
	/// </summary>
	internal static string StageOf(CM_PageRundown_New page)
	{
		try
		{
			if (page == null || page.WasCollected)
			{
				return "no-page";
			}

			if (page.m_rundownIsRevealed)
			{
				return "map";
			}

			if (page.m_selectionIsRevealed)
			{
				return "selection";
			}

			return "revealing";
		}
		catch (Exception)
		{
			return "unknown";
		}
	}

	/// <summary>
	/// Read-only probe: finds the target's icon the same way TryPreview does, but never presses it.
	/// </summary>
	internal static bool TargetIconDrawn(PlayableLevel target, out string detail)
	{
		detail = "no target";
		if (target == null)
		{
			return false;
		}

		CM_PageRundown_New page = Page(out string pageDetail);
		if (page == null)
		{
			detail = "page unavailable (" + pageDetail + ")";
			return false;
		}

		ExpeditionInTierData data = LevelRefs.Get(target.Id);
		if (data == null)
		{
			detail = "no native expedition object for " + target.Id + " in this frame";
			return false;
		}

		bool drawn = TryFindIcon(page, data, target, out _, out string iconDetail);
		detail = drawn ? "icon drawn (" + iconDetail + ")" : iconDetail;
		return drawn;
	}

	/// <summary>
	/// Walks the page's icons and stops at the first one whose data is the same object, or has the
	/// target's nonzero layout, and whose tier and index equal the target's. If that icon is not
	/// active in the hierarchy, the search ends with false instead of trying a later duplicate.
	/// </summary>
	private static bool TryFindIcon(CM_PageRundown_New page, ExpeditionInTierData data, PlayableLevel target, out CM_ExpeditionIcon_New icon, out string why)
	{
		icon = null;
		why = "icons unreadable";
		try
		{
			Il2CppSystem.Collections.Generic.List<CM_ExpeditionIcon_New> icons = page.m_expIconsAll;
			if (icons == null)
			{
				why = "the page lists no expedition icons";
				return false;
			}

			IntPtr pointer = data.Pointer;
			int count = icons.Count;
			for (int i = 0; i < count; i++)
			{
				CM_ExpeditionIcon_New candidate = icons[i];
				if (candidate == null || candidate.WasCollected)
				{
					continue;
				}

				ExpeditionInTierData candidateData = candidate.DataBlock;
				if (candidateData == null)
				{
					continue;
				}

				bool sameExpedition = candidateData.Pointer == pointer ||
				                      (target.LevelLayoutData != 0 && candidateData.LevelLayoutData == target.LevelLayoutData);
				if (sameExpedition && (int)candidate.Tier == target.Tier && candidate.ExpIndex == target.Index)
				{
					if (!candidate.gameObject.activeInHierarchy)
					{
						why = "the icon for this expedition is not drawn";
						return false;
					}

					icon = candidate;
					why = "icon index " + i;
					return true;
				}
			}

			why = "no icon points at this expedition object";
			return false;
		}
		catch (Exception ex)
		{
			Plugin.WarnOnce("apply-icon", ex);
			why = "icon lookup threw " + ex.GetType().Name;
			return false;
		}
	}

	/// <summary>
	/// Builds a log string from the game's unique active key and the active row's public name. Each
	/// part falls back to "?" when it is null or its read fails.
	/// </summary>
	private static string NativeIdentity(ExpeditionInTierData active)
	{
		string uniqueKey = "?";
		try
		{
			object key = RundownManager.ActiveExpeditionUniqueKey;
			if (key != null)
			{
				uniqueKey = key.ToString();
			}
		}
		catch (Exception ex)
		{
			Plugin.WarnOnce("identity-unique", ex);
		}

		string name = "?";
		try
		{
			DescriptiveData descriptive = active == null ? null : active.Descriptive;
			if (descriptive != null)
			{
				name = descriptive.PublicName;
			}
		}
		catch (Exception ex)
		{
			Plugin.WarnOnce("identity-name", ex);
		}

		return "uniqueKey=" + uniqueKey + " name='" + name + "'";
	}
}
