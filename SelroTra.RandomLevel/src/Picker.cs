/*
 * Moves one button press from a drawn level to a confirmed change: Press enters a re-entrancy gate
 * and runs PressCore, which refuses, starts a cold start, or builds a Pending press and runs the
 * first Step of the sector handshake. A press that holds stays in the shared _pending field, and
 * PollConfirmation re-runs Step every frame until it reaches InvokeChange or InvokeIcon, which call ApplyNow,
 * or it gives up through Abandon. An applied preview selection outside a lobby moves into the
 * shared _hosting field, which PollHosting advances each frame through AdvanceHosting and
 * HostPolicy. At most one of these is in flight, since PressCore refuses while either field is set
 * or LevelApplier is busy. History is recorded only when a change is applied; a press that ends
 * without a change returns its level to the shared bag.
 */
using System;
using System.Collections.Generic;
using System.IO;

using CellMenu;

using RandomLevel.Core;

namespace SelroTra.RandomLevel;

/// <summary>
/// One frame's work for the live level picker.
///
/// The press path never throws: any failure degrades to "no change this frame",
/// recorded once. The whole press is wrapped by Gate so a re-entrant press cannot
/// overlap the previous one.
/// </summary>
internal static class Picker
{
    /// <summary>One sector budget per press.</summary>
    internal const float SectorBudgetSeconds = 6f;

    /// <summary>
    /// Length of the window that starts when the host button is pressed; it is stored as
    /// Hosting.LobbyDeadline, and HostPolicy is told whether the current time is still within it.
    /// </summary>
    internal const float LobbyNewDeadlineSeconds = 15f;
    /// <summary>
    /// How long the wait may last before the host button has been pressed; it becomes
    /// Hosting.WaitDeadline.
    /// </summary>
    internal const float HostReadySeconds = 8f;
    /// <summary>
    /// How long the rundown page may stay unreadable before HostingCancelled treats it as gone; it
    /// is passed to PageGracePolicy.Gone along with PageUnknownSince.
    /// </summary>
    internal const float PageGraceSeconds = 1f;

    /// <summary>
    /// Entered at the start of Press and left in its finally block, so a press that arrives while
    /// another is still running only gets the busy prompt.
    /// </summary>
    static readonly PressGate Gate = new PressGate();

    /// <summary>The no-repeat queue: every playable level is handed out once per run.</summary>
    static readonly ShuffleBag Bag = new ShuffleBag();

    /// <summary>
    /// The press carried across frames. It is set before the first Step so that the busy check and
    /// PollConfirmation can see it, and every terminal path sets it back to null.
    /// </summary>
    static Pending? _pending;
    /// <summary>
    /// The lobby-host wait. While it is set, PollConfirmation does nothing else and new presses are
    /// refused.
    /// </summary>
    static Hosting? _hosting;

    /// <summary>History is lazy so a malformed file at worst costs one read.</summary>
    static LevelHistory? _history;
    /// <summary>
    /// The first access calls LoadHistory. Record and OnConfigReloaded then share that same
    /// instance, and it is never loaded again.
    /// </summary>
    public static LevelHistory History => _history ?? (_history = LoadHistory());

    /// <summary>
    /// `feedback` is shown by the caller on its own handle; null means
    /// "no sensible prompt for this outcome".
    /// </summary>
    public static void Press(EntryPoint point, out string? feedback)
    {
        // Stays null on every path that does not assign a prompt.
        feedback = null;

        // Refused before any state is read, so an overlapping press changes nothing.
        if (!Gate.TryEnter())
        {
            Plugin.LogInfo("press ignored: the previous press is still being applied");
            feedback = "正在处理…";
            return;
        }

        try
        {
            // The prompt is whatever PressCore returns; null means there is nothing to show.
            feedback = PressCore(point);
        }
        catch (Exception e)
        {
            // An unexpected exception is logged under one key and turned into the failure prompt,
            // so Press itself never throws.
            Plugin.WarnOnce("press", e);
            feedback = "更改失败";
        }
        finally
        {
            // Exit sits in finally so that an exception in PressCore cannot leave the gate closed;
            // otherwise every later press would be ignored.
            Gate.Exit();
            // Repaint the buttons even when the press produced no change.
            Entries.Refresh();
        }
    }

    static string? PressCore(EntryPoint point)
    {
        // Queued main-thread work runs before anything is read for this press.
        MainThreadQueue.Drain();

        // Config changes are picked up on the next press.
        Plugin.ReloadConfig();

        // Switched off in the live config? Answer with a prompt and never touch the page.
        if (!Plugin.Switches.Wants(point))
        {
            // The refusal log names the config path and the live switch set, so the reason can be
            // checked against the file.
            Plugin.LogInfo($"press refused ({point}): switched off in {Plugin.ConfigPath} [{Plugin.Switches}]");
            return "已关闭";
        }

        // A press that is still being confirmed (or a lobby still being created) starts
        // no second hand-over.
        if (_pending is not null || LevelApplier.Busy || _hosting is not null)
        {
            // The log names the hosting label first, then the id the applier is working on, then
            // the pending target's id. A cold start has no target, so that id can be empty.
            var busyWith = _hosting is { } hosting
                ? $"the room for '{hosting.Label}' is still being created"
                : (LevelApplier.PendingId ?? _pending?.Target?.Id) + " is still being confirmed by the game";
            Plugin.LogInfo($"press refused ({point}): {busyWith}");
            // The prompt follows the same priority as the log: a hosting wait outranks a pending
            // confirmation.
            return _hosting is not null ? "正在创建大厅…" : "正在确认…";
        }

        // One snapshot of lobby and master state is used for the whole entry decision.
        var state = GameStateProbe.Read();
        // EntryPolicy's refusal text only goes into the log; the player sees one of two fixed
        // prompts.
        if (!EntryPolicy.MayPress(point, state, out var refusal))
        {
            Plugin.LogInfo($"press refused ({point}): {refusal} [{state}]");

            // A lobby member who is not the host gets told that only the host may change it.
            return state.InLobby && !state.IsMaster ? "仅房主可更改行动" : "现在无法更改";
        }

        // The filters come from config plus the lobby flag. They are stored in Pending so that a
        // cold start's later draw filters the same way.
        var options = new LevelCatalog.Options
        {
            Tiers               = Plugin.Tiers.Value,
            IncludeLocked       = Plugin.IncludeLocked.Value,
            IncludeSinglePlayer = Plugin.IncludeSinglePlayer.Value,
            InLobby             = state.InLobby,
        };

        // Returns the playable levels and also, through out parameters, the per-sector pools and a
        // description of where they were read from.
        var playable    = LevelSource.EnumerateSectors(options, out var sectors, out var source);
        var rings       = LevelSource.Candidates(sectors);
        // Trust is called before Resolve, so a sector the game reports is already
        // SectorMemory.Trusted when the scope is resolved.
        var currentKey  = LevelSource.CurrentSector(out var currentSource);

        // A sector the game itself reports as current is remembered.
        if (!string.IsNullOrEmpty(currentKey))
            SectorMemory.Trust(currentKey!,
                $"reported by the game ({currentSource})",
                LevelSource.KnowsSector(currentKey));

        // The scope is resolved from the configured mode, the current sector, the trusted sector
        // and the candidate rings. Describe turns it into the text that appears in every log line.
        var scope = SectorScopePolicy.Resolve(
            Plugin.ScopeMode, currentKey, SectorMemory.Trusted, rings);
        var scopeText = SectorScopePolicy.Describe(scope, rings);
        if (!string.IsNullOrEmpty(currentKey)) scopeText += $" current={currentKey} ({currentSource})";

        // Cold start is reachable only outside a lobby; a lobby with nothing playable is refused
        // below.
        if (playable.Count == 0 && !state.InLobby)
        {
            // On the map stage a missing level list is refused outright instead of starting a cold
            // start.
            if (LevelSource.PageStage() == "map")
            {
                Plugin.LogInfo($"press refused ({point}): the map of '{currentKey ?? "<none>"}' has no playable level and a map is not switched [{source}] {scopeText}");
                return "无可用行动数据";
            }

            // No playable level yet, but drawn sector rings: start cold.
            var drawnRings = LevelSource.Rings(out var ringDetail);
            if (drawnRings.Count == 0)
            {
                Plugin.LogInfo($"press refused ({point}): no playable level and no drawn sector ring [{source}] [{ringDetail}] {scopeText}");
                return "无可用行动数据";
            }
            // Every drawn ring is passed on; StartColdStart chooses among them.
            return StartColdStart(point, state, options, drawnRings, ringDetail, source, scopeText);
        }
        if (playable.Count == 0)
        {
            Plugin.LogInfo($"press refused ({point}): no playable level [{source}] {scopeText}");
            return "无可用行动数据";
        }

        // A scope that is not usable refuses the press before any drawing.
        if (!scope.Usable)
        {
            Plugin.LogInfo($"press refused ({point}): the selected sector has no playable level [{source}] {scopeText}");
            return "无可用行动数据";
        }
        // The pool is the playable list narrowed to the resolved scope.
        var pool = SectorScopePolicy.Apply(playable, scope);

        // Scope All also reaches for drawn sectors the catalog does not know yet. Outside a
        // lobby a roll may choose to navigate to one of them instead of drawing from the
        // known pool.
        if (Plugin.ScopeMode == PoolScope.All)
        {
            // A drawn ring counts as unknown when no catalog ring has the same key under an
            // ordinal, case-sensitive comparison; null catalog entries are skipped by the pattern.
            var drawnRings = LevelSource.Rings(out var ringDetail);
            var unknown    = new List<string>();
            for (var i = 0; i < drawnRings.Count; i++)
            {
                var drawn    = drawnRings[i];
                var known    = false;
                for (var k = 0; k < rings.Count; k++)
                    if (rings[k] is { } ring && string.Equals(ring.Key, drawn, StringComparison.Ordinal))
                    { known = true; break; }
                if (!known) unknown.Add(drawn);
            }

            if (unknown.Count > 0)
            {
                float roll;
                // A Unity exception sets the roll to 1, the top of Random.value's range.
                try { roll = UnityEngine.Random.value; }
                catch (Exception) { roll = 1f; }

                string? picked      = null;
                int     pickedIndex = -1;
                // Sectors are materialised only outside a lobby; ShouldMaterialize weighs the
                // unknown count against the known pool size using the roll.
                if (!state.InLobby && SectorScopePolicy.ShouldMaterialize(unknown.Count, pool.Count, roll))
                {
                    // Range with int arguments excludes its upper bound, so valid indexes run from
                    // 0 to Count-1. The clamp below also covers the exception fallback.
                    try { pickedIndex = UnityEngine.Random.Range(0, unknown.Count); }
                    catch (Exception) { pickedIndex = 0; }
                    if (pickedIndex < 0 || pickedIndex >= unknown.Count) pickedIndex = 0;
                    picked = unknown[pickedIndex];
                }

                Plugin.LogInfo($"press scope (All): merged {pool.Count} playable level(s) from the sectors the catalog already holds [{scopeText}]; drawn but not in the catalog yet: [{string.Join(",", unknown)}] (ringDetail={ringDetail}) roll={roll:0.###} -> {(picked is null ? "draw from the known pool now" : $"materialise '{picked}' (pick {pickedIndex} of {unknown.Count})")}");

                if (picked is not null)
                {
                    // A one-entry ring list means that every selection rule in StartColdStart
                    // lands on this sector.
                    return StartColdStart(point, state, options, new List<string> { picked }, ringDetail, source, scopeText);
                }
            }
        }

        // Reached when the scope leaves nothing, or when the All branch above decided to draw from
        // the known pool but the pool is empty.
        if (pool.Count == 0)
        {
            Plugin.LogInfo($"press refused ({point}): the sector scope left nothing playable [{source}] {scopeText}");
            return "无可用行动数据";
        }

        var ids = new List<string>(pool.Count);
        for (var i = 0; i < pool.Count; i++) ids.Add(pool[i].Id);

        // The bag is given the pool ids in pool order, the history entries and the AvoidRecent
        // setting.
        var drawnId = Bag.Next(ids, History.Entries, Plugin.AvoidRecent.Value, true);

        // The drawn id is mapped back to its level. An id missing from the pool refuses the press
        // instead of applying an unknown level.
        var target = pool.Find(candidate => candidate.Id == drawnId);
        if (target is null)
        {
            // Refuse rather than silently hosting a level the player did not see.
            Plugin.LogInfo($"press refused ({point}): bag handed out an id that is not in the pool: {drawnId}");
            return "抽取失败";
        }

        // The sector comes from the per-sector pools first; the level's own RundownKey is only the
        // fallback.
        var targetSector = LevelSource.SectorOf(sectors, target.Id) ?? target.RundownKey;
        var detail = $" pool={pool.Count} remaining={Bag.Remaining} source=[{source}] {scopeText} targetSector={(string.IsNullOrEmpty(targetSector) ? "<none>" : targetSector)}";

        // The page's sector at the start becomes StartedSector, and Step compares later readings
        // against it to spot a manual choice.
        var pageSector = LevelSource.PageSector(out var pageEvidence);
        detail += $" pageAtStart={Describe(pageSector, pageEvidence)}";

        var pending = new Pending
        {
            Target               = target,
            TargetSector         = targetSector,
            Point                = point,
            PoolCount            = pool.Count,
            Source               = source + " " + scopeText,
            Started              = Now(),
            StartedInLobby       = state.InLobby,
            StartedAsMaster      = state.IsMaster,
            StartedSector        = pageSector,
            Options              = options,
        };
        // Must be set before Step runs: Step itself does not read _pending, but each abandon
        // branch below clears it again.
        _pending = pending;

        SectorAction action;
        try
        {
            // The first handshake step runs on the pressing frame, so a press whose sector already
            // matches can be applied immediately.
            action = Step(pending, out var why);
            if (action == SectorAction.Abandon)
            {
                // History is untouched and the level goes back to the pool.
                _pending = null;
                // Abandoning before the game is touched puts the level back in the bag and leaves
                // history as it was.
                Bag.Requeue(target.Id);
                Plugin.LogInfo($"press abandoned ({point}): {why} (game untouched, level requeued){detail}");
                return "分区未就绪";
            }
            // InvokeChange or InvokeIcon means the level can be handed over on this frame.
            if (action is SectorAction.InvokeChange or SectorAction.InvokeIcon)
            {
                // Re-verify against the sector budget before the game is touched.
                if (!SectorFlowPolicy.MayInvoke(action, Now() - pending.Started, SectorBudgetSeconds, out var budgetRefusal))
                {
                    _pending = null;
                    Bag.Requeue(target.Id);
                    Plugin.LogInfo($"press abandoned ({point}): {budgetRefusal} (game untouched, level requeued){detail}");
                    return "分区未就绪";
                }

                Plugin.LogInfo($"press step ({point}): {why}");
                // ApplyNow decides whether _pending stays set, depending on the outcome of the
                // hand-over.
                return ApplyNow(pending, detail);
            }
        }
        catch (Exception e)
        {
            // An exception anywhere in the step clears the press and requeues its level, exactly
            // like an abandon.
            _pending = null;
            Bag.Requeue(target.Id);
            Plugin.WarnOnce("press-open", e);
            return "更改失败";
        }

        // Any other action leaves _pending in place for PollConfirmation. The caption is stored on
        // the press as well as returned.
        pending.WaitingCaption = action == SectorAction.InvokeSector ? "正在切换分区…" : "正在准备关卡…";
        return pending.WaitingCaption;
    }

    /// <summary>
    /// Start a cold-start change: draw nothing from the pool yet. The sector is chosen
    /// first -- the last trusted sector, then the sector the page already shows, then a
    /// random eligible ring -- and later frames navigate there, draw a level from that
    /// sector's own list and continue as a normal press.
    /// </summary>
    static string? StartColdStart(EntryPoint point, EntryState state, LevelCatalog.Options options,
        List<string> rings, string ringDetail, string sourceDetail, string scopeText)
    {
        var pageSector = LevelSource.PageSector(out var pageEvidence);

        string? sector = null;
        var why  = "none";
        var rememberedSector = SectorMemory.Trusted;
        // The order is the last trusted sector, then the page's sector, then a random ring.
        // Contains compares strings ordinally, so a key has to match exactly.
        if (!string.IsNullOrEmpty(rememberedSector) && rings.Contains(rememberedSector!))
        {
            sector = rememberedSector;
            why    = "the last trusted sector";
        }
        if (sector is null && !string.IsNullOrEmpty(pageSector) && rings.Contains(pageSector!))
        {
            sector = pageSector;
            why    = "the sector the page already shows";
        }
        if (sector is null && rings.Count > 0)
        {
            int ringIndex;
            // Same bounded draw as in PressCore, with index 0 as the fallback.
            try { ringIndex = UnityEngine.Random.Range(0, rings.Count); }
            catch (Exception) { ringIndex = 0; }
            if (ringIndex < 0 || ringIndex >= rings.Count) ringIndex = 0;
            sector = rings[ringIndex];
            why    = $"a random eligible ring ({ringIndex} of {rings.Count})";
        }

        // Empty only when no rule picked a ring, or when the chosen ring is itself an empty
        // string.
        if (string.IsNullOrEmpty(sector))
        {
            Plugin.LogInfo($"press refused ({point}): cold start has no usable sector ring [{ringDetail}] {scopeText}");
            return "无可用行动数据";
        }

        // A cold-start press has no target and a pool of 0; DrawInSector fills both in once the
        // page stands on the sector.
        var pending = new Pending
        {
            Target          = null,
            TargetSector    = sector,
            ColdStart       = true,
            Point           = point,
            PoolCount       = 0,
            Source          = sourceDetail + " " + scopeText,
            Started         = Now(),
            StartedInLobby  = state.InLobby,
            StartedAsMaster = state.IsMaster,
            StartedSector   = pageSector,
            Options         = options,
        };

        var detail = $" cold-start=true sector='{sector}' ({why}) drawn=[{string.Join(",", rings)}] ({ringDetail}) pageAtStart={Describe(pageSector, pageEvidence)} source=[{sourceDetail}] {scopeText}";
        // Set before Step, like a normal press, so that PollConfirmation carries the handshake on
        // afterwards.
        _pending = pending;
        try
        {
            var action = Step(pending, out var stepWhy);
            if (action == SectorAction.Abandon)
            {
                _pending = null;
                // Nothing was drawn yet, so there is no level to requeue.
                Plugin.LogInfo($"press abandoned ({point}): {stepWhy} (game untouched, no level was drawn){detail}");
                return "分区未就绪";
            }
            Plugin.LogInfo($"press step ({point}): {stepWhy}{detail}");
        }
        catch (Exception e)
        {
            _pending = null;
            Plugin.WarnOnce("press-cold-start", e);
            return "更改失败";
        }

        pending.WaitingCaption = "正在切换分区…";
        return pending.WaitingCaption;
    }

    /// <summary>
    /// One logic step of the sector handshake, shared by the pressing frame and every frame
    /// polled afterwards. The decision is the game's own current sector versus the target's.
    /// </summary>
    static SectorAction Step(Pending pending, out string reason)
    {
        // Each branch below overwrites the reason.
        reason = string.Empty;

        EntryState state;
        // If the state cannot be read, the press is abandoned instead of guessing.
        try { state = GameStateProbe.Read(); }
        catch (Exception e) { Plugin.WarnOnce("press-state", e); reason = "state unreadable"; return SectorAction.Abandon; }

        // Whether the entry would still be allowed right now; SectorFlowPolicy uses it once the
        // sector has arrived.
        var allowedOnArrival = Plugin.Switches.Wants(pending.Point) &&
            EntryPolicy.MayPress(pending.Point, state, out _);
        // True when lobby membership flipped since the press, or when a press started as master is
        // no longer master.
        var lobbyChanged     = state.InLobby != pending.StartedInLobby
            || (pending.StartedAsMaster && !state.IsMaster);

        var pageSector = LevelSource.PageSector(out var pageEvidence);
        // LastSector is updated right after this check, so each frame compares the page against
        // the previous frame's reading as well as the start and the target.
        var manualChoice = SectorFlowPolicy.IsManualChoice(
            pageSector, pending.LastSector, pending.StartedSector, pending.TargetSector);
        pending.LastSector = pageSector;
        if (manualChoice)
        {
            reason = SectorFlowPolicy.ReasonManualSector;
            return SectorAction.Abandon;
        }

        // Cold start has no level yet, so its only question is which sector the page is
        // standing on. Once the page stands on the target's sector a level is drawn from it.
        if (pending.Target is null)
        {
            // A cold start passes false for alreadyDrawn because no level icon exists to check
            // yet.
            var coldProgress = new SectorProgress(
                state.InLobby, pending.TargetSector, pageSector,
                pending.RequestedSector, pending.StartedSector,
                false, Now() - pending.Started, SectorBudgetSeconds, allowedOnArrival, lobbyChanged);

            var coldAction = SectorFlowPolicy.Decide(coldProgress, out reason);
            // InvokeSector never comes back out of Step: it is turned into InvokeRing's WaitSector or Abandon.
            if (coldAction == SectorAction.InvokeSector) return InvokeRing(pending, coldProgress, pageSector, pageEvidence, out reason);
            // Once the page stands on the target sector, the rundown block must match as well,
            // because the level rows are read from that block.
            if (coldAction == SectorAction.WaitSector && SectorFlowPolicy.SameSector(pageSector, pending.TargetSector))
            {
                var block = LevelSource.PageBlockKey(out var blockEvidence);
                if (!SectorFlowPolicy.SameSector(block, pending.TargetSector))
                {
                    reason = $"waiting for the page to place the '{pending.TargetSector}' rundown block ({blockEvidence})";
                    return SectorAction.WaitSector;
                }
                // The block key, which matched the target sector, is the sector that the draw
                // searches.
                return DrawInSector(pending, block!, out reason);
            }
            return coldAction;
        }

        // Looked at only before the hand-over; an invoked press is confirmed through
        // LevelApplier.Poll instead.
        var alreadyDrawn = !pending.Invoked
            && LevelApplier.TargetIconDrawn(pending.Target, out _);

        var progress = new SectorProgress(
            state.InLobby, pending.TargetSector, pageSector,
            pending.RequestedSector, pending.StartedSector,
            alreadyDrawn, Now() - pending.Started, SectorBudgetSeconds, allowedOnArrival, lobbyChanged);

        var action = SectorFlowPolicy.Decide(progress, out reason);
        if (action == SectorAction.InvokeSector) return InvokeRing(pending, progress, pageSector, pageEvidence, out reason);
        return action;
    }

    /// <summary>
    /// Ask the game to switch to the target's sector, within the sector budget. If the
    /// sector cannot be selected directly, the page's own sector selection stage is opened
    /// once and then waited for.
    /// </summary>
    static SectorAction InvokeRing(Pending pending, SectorProgress progress,
        string? pageSector, string pageEvidence, out string reason)
    {
        // The label used in log lines is the level's short label, or the sector key during a cold
        // start.
        var targetLabel = pending.Target is { } drawn ? drawn.ShortLabel
            : string.IsNullOrEmpty(pending.TargetSector) ? "<none>" : pending.TargetSector;

        // The budget is checked before every attempt to select a sector, so a slow page ends in an
        // abandon rather than a late switch.
        if (!SectorFlowPolicy.MayInvoke(SectorAction.InvokeSector, progress.Elapsed, progress.Budget, out var refusal))
        {
            reason = refusal;
            return SectorAction.Abandon;
        }

        // A direct selection records RequestedSector, which the next SectorProgress receives; the
        // press then waits for the page to show the sector.
        if (LevelApplier.TrySelectSector(pending.TargetSector, out var route))
        {
            pending.RequestedSector = pending.TargetSector;
            Plugin.LogInfo($"press step ({pending.Point}): {route} [target={targetLabel} page={Describe(pageSector, pageEvidence)}]");
            reason = SectorFlowPolicy.ReasonWaitingSector;
            return SectorAction.WaitSector;
        }

        // Open the page's own sector selection stage once; afterwards wait inside the same budget.
        if (!pending.OpenedSelection && LevelApplier.TryOpenSelectionPage(out var opened))
        {
            pending.OpenedSelection = true;
            Plugin.LogInfo($"press step ({pending.Point}): {route}; {opened} [target={targetLabel} page={Describe(pageSector, pageEvidence)}]");
            reason = SectorFlowPolicy.ReasonOpeningSelectionStage;
            return SectorAction.WaitSector;
        }

        // After the stage has been opened, the press keeps holding only while the budget lasts.
        if (pending.OpenedSelection)
        {
            if (!SectorFlowPolicy.MayInvoke(SectorAction.InvokeSector, progress.Elapsed, progress.Budget, out var budgetRefusal))
            {
                reason = budgetRefusal;
                return SectorAction.Abandon;
            }
            reason = SectorFlowPolicy.ReasonWaitingSelectionStage;
            return SectorAction.WaitSector;
        }

        // Neither a direct selection nor the selection stage worked, so the route text becomes the
        // abandon reason.
        Plugin.LogInfo($"press abandoned ({pending.Point}): could not switch sector: {route} [target={targetLabel} page={Describe(pageSector, pageEvidence)}]");
        reason = route;
        return SectorAction.Abandon;
    }

    /// <summary>
    /// Cold-start completion: the page is standing on the target's sector, so its rundown
    /// block is drawn and its list can finally be read. A level is drawn from that list and
    /// the ordinary confirm/invoke path continues from there.
    /// </summary>
    static SectorAction DrawInSector(Pending pending, string sector, out string reason)
    {
        reason = string.Empty;

        var options = pending.Options;
        // Only a Pending built without options reaches this branch; both builders in this class
        // set Options.
        if (options is null)
        {
            reason = "no catalog options for the cold-start draw";
            return SectorAction.Abandon;
        }

        // Re-read the catalog now that the page shows the sector.
        var fresh = LevelSource.EnumerateSectors(options, out var freshSectors, out var freshSource);

        // The per-sector pools are searched for the sector by ordinal key. Rows must be positive
        // before the draw can go ahead.
        var sectorKnown = false;
        var poolRows    = 0;
        for (var i = 0; i < freshSectors.Count; i++)
        {
            if (freshSectors[i] is { } pool && string.Equals(pool.Key, sector, StringComparison.Ordinal))
            {
                sectorKnown = true;
                poolRows    = pool.Rows;
                break;
            }
        }
        // Holding rather than abandoning lets the next frame's Step try again, since the rows can
        // arrive after the block.
        if (!sectorKnown || poolRows <= 0)
        {
            // The rows can arrive a moment after the block itself; check again next frame.
            reason = $"the '{sector}' rundown block is on the page but its rows are not readable yet [{freshSource}]";
            return SectorAction.WaitSector;
        }

        var freshRings = LevelSource.Candidates(freshSectors);
        // The draw is always narrowed to the navigated sector, even when the configured mode is
        // All; the scope text records that narrowing.
        var scope      = SectorScopePolicy.Resolve(PoolScope.Single, sector, SectorMemory.Trusted, freshRings);
        var freshPool  = SectorScopePolicy.Apply(fresh, scope);
        var scopeText  = SectorScopePolicy.Describe(scope, freshRings)
            + (Plugin.ScopeMode == PoolScope.All ? " configured=All narrowed=Single (navigated)" : string.Empty);

        if (freshPool.Count == 0)
        {
            reason = $"the sector the press switched to ('{sector}') has no playable level [{freshSource}] {scopeText} (scope={Plugin.ScopeMode})";
            return SectorAction.Abandon;
        }

        // The sector is trusted because the press itself moved the page onto it.
        SectorMemory.Trust(sector, "the cold-start press switched the page onto it", true);

        var ids = new List<string>(freshPool.Count);
        for (var i = 0; i < freshPool.Count; i++) ids.Add(freshPool[i].Id);

        // The draw works the same way as a normal press, against the shared bag and history.
        var picked = Bag.Next(ids, History.Entries, Plugin.AvoidRecent.Value, true);

        var target = freshPool.Find(candidate => candidate.Id == picked);
        if (target is null)
        {
            reason = $"the bag handed out an id that is not in the cold-start pool: {picked}";
            return SectorAction.Abandon;
        }

        // The cold start becomes a normal press. StartedSector and LastSector restart at this
        // sector so manual-choice detection begins fresh, and RequestedSector is cleared.
        pending.Target       = target;
        pending.TargetSector = LevelSource.SectorOf(freshSectors, target.Id) ?? target.RundownKey;
        pending.PoolCount    = freshPool.Count;
        pending.Source       = freshSource + " " + scopeText;
        pending.ColdStart    = false;
        pending.StartedSector = sector;
        pending.LastSector    = sector;
        pending.RequestedSector = null;

        Plugin.LogInfo($"press step ({pending.Point}): cold start drew {target.ShortLabel} [{target.Id}] inside sector '{sector}' (pool={freshPool.Count} remaining={Bag.Remaining}) [{freshSource}] {scopeText}");

        // The next frame's Step takes the normal path and checks whether the target's icon is
        // drawn.
        reason = SectorFlowPolicy.ReasonWaitingIcon;
        return SectorAction.WaitSector;
    }

    static string Describe(string? sector, string evidence)
        => $"{(string.IsNullOrEmpty(sector) ? "<none>" : sector)}"
            + (string.IsNullOrEmpty(evidence) ? string.Empty : $" ({evidence})");

    /// <summary>
    /// Hand the level to the game. A preview selection made outside a lobby continues with
    /// the lobby-host wait; every other outcome ends in a prompt that says what happened.
    /// </summary>
    static string ApplyNow(Pending pending, string detail)
    {
        var target = pending.Target;
        if (target is null)
        {
            // A cold start that has not drawn a level yet touches nothing and only returns the
            // preparing caption.
            return "正在准备关卡…";
        }

        // TryApply reports Applied, Pending or a refusal. LastRoute and LastRefusalIsFinal are
        // read from LevelApplier afterwards.
        var outcome = LevelApplier.TryApply(target, out var applyDetail);

        if (outcome == ApplyOutcome.Applied)
        {
            _pending = null;

            // A preview selection made while not in a lobby moves on to the hosting wait;
            // StartHosting records the history itself.
            if (LevelApplier.LastRoute == LevelApplier.RoutePreview && !InLobbyNow())
            {
                return StartHosting(pending.Point, target, applyDetail, detail);
            }

            // History is recorded only here, in StartHosting, and in the confirmed branch of
            // PollConfirmation.
            Record(target.Id);
            Plugin.LogInfo($"press applied ({pending.Point}): {target.ShortLabel} [{target.Id}] {applyDetail}{detail}");
            return LevelApplier.LastRoute == LevelApplier.RoutePreview ? "已选择（未创建大厅）" : "已更换";
        }

        if (outcome == ApplyOutcome.Pending)
        {
            // The invocation is out; the game settles it over frames and PollConfirmation polls it.
            pending.Invoked = true;
            // Started is reset to the moment of the hand-over.
            pending.Started = Now();
            // Assigned again because ApplyNow is also called from PollConfirmation with the same
            // object, which has to stay current while the game settles the change.
            _pending        = pending;
            Plugin.LogInfo($"press pending ({pending.Point}): {target.ShortLabel} [{target.Id}] {applyDetail}{detail}");
            return "已发送…";
        }

        // Any outcome other than Applied or Pending ends the press.
        _pending = null;
        // A final refusal defers the level behind the rest of the pool; otherwise it simply
        // returns to the pool.
        if (LevelApplier.LastRefusalIsFinal) Bag.RequeueDeferred(target.Id); else Bag.Requeue(target.Id);
        // Route adds the last switch reason to this log line when there is one.
        Plugin.LogInfo($"press failed ({pending.Point}): {target.ShortLabel} [{target.Id}] {applyDetail}{Route(pending)} (level requeued, history unchanged){detail}");
        return "未生效，请重试";
    }

    /// <summary>
    /// Called every frame: advances a lobby-host wait, confirms an invoked change, or
    /// re-runs the sector handshake of a press that is still waiting.
    /// </summary>
    public static void PollConfirmation()
    {
        // While hosting is in progress, any pending press is left untouched.
        if (_hosting is not null)
        {
            PollHosting();
            return;
        }

        var pending = _pending;
        if (pending is null) return;

        if (pending.Invoked)
        {
            // Once the applier is no longer busy, the press is dropped without a record, a requeue
            // or a prompt.
            if (!LevelApplier.Busy)
            {
                _pending = null;
                return;
            }

            try
            {
                // While Poll reports Pending, _pending stays set and the same call repeats next
                // frame.
                var outcome = LevelApplier.Poll(pending.Target.Id, out var detail);
                if (outcome == ApplyOutcome.Pending) return;

                _pending = null;
                var tail = $" pool={pending.PoolCount} remaining={Bag.Remaining} source=[{pending.Source}]";
                if (outcome == ApplyOutcome.Applied)
                {
                    // A confirmed change makes its sector the trusted one.
                    SectorMemory.Trust(pending.TargetSector,
                        "a confirmed change landed on it",
                        LevelSource.KnowsSector(pending.TargetSector));

                    if (LevelApplier.LastRoute == LevelApplier.RoutePreview && !InLobbyNow())
                    {
                        // The hosting wait's first caption is shown on the pressed button, because
                        // no Press call is waiting for it.
                        Flash(pending.Point, StartHosting(pending.Point, pending.Target, detail, tail));
                        return;
                    }

                    Record(pending.Target.Id);
                    Plugin.LogInfo($"press applied ({pending.Point}): {pending.Target.ShortLabel} [{pending.Target.Id}] {detail}{tail}");
                    Flash(pending.Point, LevelApplier.LastRoute == LevelApplier.RoutePreview ? "已选择（未创建大厅）" : "已更换");
                }
                else
                {
                    // A final refusal defers the level behind the rest of the bag; otherwise it
                    // simply goes back in.
                    if (LevelApplier.LastRefusalIsFinal) Bag.RequeueDeferred(pending.Target.Id); else Bag.Requeue(pending.Target.Id);
                    Plugin.LogInfo($"press failed ({pending.Point}): {pending.Target.ShortLabel} [{pending.Target.Id}] {detail} (level requeued, history untouched)" + tail);
                    Flash(pending.Point, "未生效，请重试");
                }
            }
            catch (Exception e)
            {
                // If Poll throws before _pending is cleared, the press stays in place and is
                // polled again next frame.
                Plugin.WarnOnce("press-confirm", e);
            }
            return;
        }

        // A cold start, or a sector navigation that was still settling: re-run the sector
        // handshake.
        try
        {
            // Holding presses, cold starts included, go through the same Step as the pressing
            // frame.
            var action = Step(pending, out var reason);
            var tail = $" pool={pending.PoolCount} remaining={Bag.Remaining} source=[{pending.Source}]";

            if (action == SectorAction.WaitSector) return;
            if (action is SectorAction.InvokeChange or SectorAction.InvokeIcon)
            {
                // As in PressCore, the budget is checked once more right before the game is
                // touched.
                if (!SectorFlowPolicy.MayInvoke(action, Now() - pending.Started, SectorBudgetSeconds, out var refusal))
                {
                    Abandon(pending, refusal, tail);
                    return;
                }
                Plugin.LogInfo($"press step ({pending.Point}): {reason} [{(pending.Target is null ? pending.TargetSector ?? "<cold start>" : pending.Target.ShortLabel)}]");
                Flash(pending.Point, ApplyNow(pending, tail));
                return;
            }

            // Every other action ends the press without touching the game.
            Abandon(pending, reason, tail);
        }
        catch (Exception e)
        {
            // An exception leaves _pending set, so the step runs again next frame.
            Plugin.WarnOnce("press-step", e);
        }
    }

    static void Abandon(Pending pending, string reason, string tail)
    {
        _pending = null;
        // Only a press that has drawn a level has something to put back in the bag.
        if (pending.Target is not null) Bag.Requeue(pending.Target.Id);
        Plugin.LogInfo($"press abandoned ({pending.Point}): {reason} (game untouched{(pending.Target is null ? string.Empty : ", level requeued")}, history untouched){tail}");
        Flash(pending.Point, "分区未就绪");
    }

    /// <summary>
    /// Show a press's outcome on the button the player pressed; a button that is no longer
    /// alive is skipped.
    /// </summary>
    static void Flash(EntryPoint point, string? text)
    {
        // Null or empty text is skipped, matching the meaning of a null prompt in Press.
        if (string.IsNullOrEmpty(text)) return;
        var entry = Entries.Current(point);
        // A button that is missing or no longer alive is skipped; otherwise the text shows for 3
        // seconds.
        if (entry is null || !entry.Alive()) return;
        entry.Flash(text!, EntryFeedback.DefaultSeconds);
    }

    /// <summary>The last switch reason, for the not-applied log line; empty when there is none.</summary>
    static string Route(Pending pending)
    {
        var reason = LevelApplier.LastSwitchReason;
        return string.IsNullOrEmpty(reason) ? string.Empty : " route=" + reason;
    }

    /// <summary>
    /// Whether the game itself currently reports being in a lobby; false when the game is
    /// not inspectable at all.
    /// </summary>
    static bool InLobbyNow()
    {
        // If the network state cannot be read, the result is false, which lets ApplyNow start the
        // hosting path.
        try { return SNetwork.SNet.IsInLobby; }
        catch (Exception) { return false; }
    }

    /// <summary>Whether this client currently reports being in a lobby and its master.</summary>
    static bool InLobbyAsMasterNow()
    {
        try { return SNetwork.SNet.IsInLobby && SNetwork.SNet.IsMaster; }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Begin the lobby-host wait for a level that has just been selected outside a lobby.
    /// The selection is recorded now; the room is requested only when AutoCreateLobby is on,
    /// and the wait is polled by PollHosting.
    /// </summary>
    static string StartHosting(EntryPoint point, PlayableLevel target, string applied, string tail)
    {
        // The selection is recorded before any room is requested, so every ending of the hosting
        // wait leaves history already written.
        Record(target.Id);

        // With AutoCreateLobby off, no Hosting object is created and the press ends as a plain
        // selection.
        if (!Plugin.AutoCreateLobby.Value)
        {
            Plugin.LogInfo($"press applied ({point}): {target.ShortLabel} [{target.Id}] {applied} " +
                $"(AutoCreateLobby is off: only selected, no room requested){tail}");
            return "已选择（未创建大厅）";
        }

        // WaitDeadline bounds the time before the host button is pressed; LobbyDeadline is set
        // only when it is pressed.
        var hosting = new Hosting
        {
            Target        = target,
            TargetId      = target.Id,
            Label         = target.ShortLabel,
            Point         = point,
            Applied       = applied,
            Tail          = tail,
            WaitDeadline  = Now() + HostReadySeconds,
        };
        _hosting = hosting;

        // The first step runs at once. Storing its caption lets PollHosting flash only captions
        // that change.
        var caption = AdvanceHosting(hosting);
        hosting.LastCaption = caption;
        return caption;
    }

    /// <summary>
    /// One reading of the hosting state. Before the host button is pressed the wait may be
    /// cancelled or time out; the button is pressed at most once; afterwards the readings
    /// are handed to HostPolicy, which decides when the wait ends.
    /// </summary>
    static string AdvanceHosting(Hosting hosting)
    {
        // Before the press, the wait can be cancelled or time out. After it, only HostPolicy ends
        // it.
        if (!hosting.Pressed)
        {
            if (HostingCancelled(hosting, out var cancelled))
            {
                FinishHosting(hosting, cancelled);
                return "已选择；未创建大厅";
            }
            if (Now() > hosting.WaitDeadline)
            {
                FinishHosting(hosting,
                    $"the window's own host button was not pressable within {HostReadySeconds:0}s, so no room was requested");
                return "已选择；未创建大厅";
            }
        }

        // Pressed is set only at the TryHost branch below, so this branch runs on frames after the
        // button press.
        if (hosting.Pressed)
        {
            // A failed read is kept apart from a false reading: the unread flags go to HostPolicy
            // and into the log text.
            var lobbyRead = true;
            var inLobby   = false;
            try { inLobby = SNetwork.SNet.IsInLobby; }
            catch (Exception e) { lobbyRead = false; Plugin.WarnOnce("host-inlobby", e); }

            var masterRead = lobbyRead;
            var isMaster   = false;
            if (lobbyRead)
            {
                // Master is read only when the lobby flag was readable, and it counts only while
                // in a lobby.
                try { isMaster = inLobby && SNetwork.SNet.IsMaster; }
                catch (Exception e) { masterRead = false; Plugin.WarnOnce("host-ismaster", e); }
            }

            var   roomRead = false;
            ulong roomNow  = 0UL;
            var   roomWhy  = "the lobby flag could not be read";
            // The room id is read only when the lobby flag was readable; otherwise roomWhy keeps
            // its default text.
            if (lobbyRead) roomRead = LevelApplier.TryReadRoomId(inLobby, out roomNow, out roomWhy);

            // The first non-zero room id seen after the press is latched, and later readings are
            // compared with it.
            if (roomRead && roomNow != 0UL && hosting.RoomId == 0UL)
            {
                hosting.RoomId = roomNow;
                Plugin.LogInfo($"press hosting ({hosting.Point}): room identity {roomNow} ({roomWhy}){hosting.Tail}");
            }

            // HostConfirmed needs a single frame on which every read worked, the player is in the
            // lobby as master, and the room matches the latched id. Once set, it stays set.
            if (!hosting.HostConfirmed && lobbyRead && masterRead && inLobby && isMaster && roomRead
                && hosting.RoomId != 0UL && roomNow == hosting.RoomId)
            {
                hosting.HostConfirmed = true;
                Plugin.LogInfo($"press hosting ({hosting.Point}): this player is the lobby host of room {hosting.RoomId} (this frame read the lobby flag, isMaster and the room id){hosting.Tail}");
            }

            var active = LevelApplier.ActiveTargetConfirmed(hosting.Target, out var activeDetail);
            var shown  = LevelApplier.LoadoutShown(out var pageDetail);

            // The facts report that the button was pressed, whether the lobby deadline still
            // holds, and whether the state and room reads succeeded.
            var verdict = HostPolicy.Decide(new HostFacts(true, inLobby, isMaster, active, shown,
                hosting.RoomId, roomNow, Now() <= hosting.LobbyDeadline, hosting.HostConfirmed,
                lobbyRead && masterRead, roomRead), out var hostReason);

            var roomDesc = hosting.RoomId != 0UL ? hosting.RoomId.ToString() : "<no room id>";
            // For example, a frame with lobby flag true, master unread and no room gives
            // "inLobby=True, isMaster=unread, roomIdNow=none, hostConfirmed=False".
            var reads = "inLobby=" + (lobbyRead ? (inLobby ? "True" : "False") : "unread")
                + ", isMaster=" + (masterRead ? (isMaster ? "True" : "False") : "unread")
                + ", roomIdNow=" + (roomRead ? (roomNow != 0UL ? roomNow.ToString() : "none") : "unread")
                + ", hostConfirmed=" + (hosting.HostConfirmed ? "True" : "False");

            switch (verdict)
            {
                case HostVerdict.Created:
                    FinishHosting(hosting,
                        $"the game reports this player as the lobby host of room {roomDesc} and is on the loadout page ({activeDetail}; {pageDetail}; {reads})");
                    return "已创建大厅";

                case HostVerdict.RoomGone:
                    FinishHosting(hosting,
                        $"the room this press produced ({roomDesc}) is gone: {hostReason} ({roomWhy}; {reads}); no room is claimed");
                    return "已选择；未创建大厅";

                case HostVerdict.NotHost:
                    FinishHosting(hosting, $"no room of this press: {hostReason} (room {roomDesc}; {roomWhy}; {reads})");
                    return "已选择；未创建大厅";

                // Waiting is the only verdict that keeps the wait alive.
                case HostVerdict.WaitForRoom:
                    return "正在创建大厅…";

                // Every diagnostic verdict ends the wait. Its log text comes from HostTimeout, and
                // the prompt tells apart a room that was made, one that is unconfirmed, and one
                // that does not exist.
                default:
                    FinishHosting(hosting, HostTimeout(verdict,
                        hostReason, roomDesc, roomWhy, activeDetail, pageDetail, reads));
                    if (verdict == HostVerdict.LateLoadoutMissing) return "已建房；未进装备页";
                    if (verdict == HostVerdict.LateAfterDeadline) return "已建房（超时确认）";
                    if (verdict is HostVerdict.LateNoRoomId or HostVerdict.LateUnreadable)
                        return "已选择；未确认建房";
                    return "已选择；未创建大厅";
            }
        }

        // A room that already exists before the button is pressed is the player's own.
        var existingRoom = LevelApplier.RoomId(out var existingWhy);
        // Before the press, an existing lobby or room belongs to the player, so this press claims
        // no room and ends the wait.
        if (InLobbyNow() || existingRoom != 0UL)
        {
            FinishHosting(hosting,
                $"a room already existed before this press requested one ({(existingRoom != 0UL ? "room " + existingRoom : "the lobby flag is on")}; {existingWhy}): the room is the player's own, not this press's");
            return "已选择；未创建大厅";
        }

        var outcome = LevelApplier.TryHost(hosting.Target, out var hostDetail);
        if (outcome == ApplyOutcome.Pending)
        {
            // Pressed is set only on a Pending outcome, so the button is pressed at most once. The
            // lobby deadline starts from this moment.
            hosting.Pressed       = true;
            hosting.LobbyDeadline = Now() + LobbyNewDeadlineSeconds;
            Plugin.LogInfo($"press hosting ({hosting.Point}): {hosting.Label} [{hosting.TargetId}] {hosting.Applied}; {hostDetail} (up to {LobbyNewDeadlineSeconds:0}s){hosting.Tail}");
            return "正在创建大厅…";
        }

        // An answer of not yet, or a refusal that is not final, retries on later frames until
        // WaitDeadline runs out.
        if (outcome == ApplyOutcome.NotYet
            || (outcome == ApplyOutcome.Refused && !LevelApplier.LastRefusalIsFinal))
        {
            if (Now() <= hosting.WaitDeadline) return "正在创建大厅…";
            FinishHosting(hosting, $"the window never made its own host button pressable for this level ({hostDetail})");
            return "已选择；未创建大厅";
        }

        // A final refusal or any other outcome ends the wait at once.
        FinishHosting(hosting, "no room started: " + hostDetail);
        return "已选择；未创建大厅";
    }

    /// <summary>
    /// Whether the host wait must end before a room is requested: the entry or
    /// AutoCreateLobby was switched off, the rundown page is gone, or the window shows
    /// another level now.
    /// </summary>
    static bool HostingCancelled(Hosting hosting, out string detail)
    {
        detail = string.Empty;

        // Config switches are checked first, because a config change can arrive while the wait is
        // running.
        if (!Plugin.Switches.Wants(hosting.Point))
        {
            detail = "the entry was switched off in the config before a room was requested";
            return true;
        }
        if (!Plugin.AutoCreateLobby.Value)
        {
            detail = "AutoCreateLobby was turned off before a room was requested";
            return true;
        }

        var sighting = LevelApplier.RundownPage(out var pageWhy);
        // A page reported as shown but with no readable window is downgraded to Unknown.
        CM_ExpeditionWindow? window = sighting == PageSighting.Here ? LevelApplier.Window() : null;
        if (sighting == PageSighting.Here && window == null)
            sighting = PageSighting.Unreadable;

        // PageGracePolicy decides from the sighting and how long the page has been unknown; a page
        // is not declared gone on a single unknown frame.
        if (PageGracePolicy.Gone(sighting, hosting.PageUnknownSince, Now(), PageGraceSeconds, out var gone))
        {
            detail = $"{gone} ({pageWhy}): no room is started";
            return true;
        }

        if (sighting == PageSighting.Unreadable)
        {
            // The unknown timer starts only once, with 0 meaning it is not running. For example,
            // unknown frames at t=10 and t=10.5 both keep 10 as the start.
            if (hosting.PageUnknownSince <= 0f) hosting.PageUnknownSince = Now();
            return false;
        }
        // Any definite sighting clears the unknown timer.
        hosting.PageUnknownSince = 0f;

        var showsTarget = LevelApplier.WindowShowsTarget(window, hosting.Target, out var windowDetail, out var decisive);
        // Only a decisive reading of another level cancels the wait; an undecided reading keeps
        // waiting.
        if (!showsTarget && decisive)
        {
            detail = $"the window shows another level now ({windowDetail}), so no room is started";
            return true;
        }
        return false;
    }

    /// <summary>The log detail for a host wait that ended on a diagnostic verdict.</summary>
    static string HostTimeout(HostVerdict verdict, string reason, string room, string roomWhy,
        string active, string page, string reads)
    {
        // The budget appears as whole seconds, so 15 becomes "15".
        var budget = LobbyNewDeadlineSeconds.ToString("0");
        switch (verdict)
        {
            case HostVerdict.LateNoRoomId:
                return $"{reason} within {budget}s of the single host-button press ({roomWhy}; {reads}); no room is claimed";
            case HostVerdict.LateUnreadable:
                return $"the lobby/host state could not be read within {budget}s of the single host-button press ({roomWhy}; {reads}); no room is claimed and no leave is reported";
            case HostVerdict.LateNeverHosted:
                return $"room {room} was readable, but this player was never reported as its host within {budget}s of the single host-button press ({roomWhy}; {reads})";
            case HostVerdict.LateAfterDeadline:
                return $"room {room}, this level and the native loadout page were first read together on a frame after the {budget}s budget ({reads}; {active}; {page})";
            case HostVerdict.LateTargetMismatch:
                return $"room {room} exists, but its active expedition is not this level within {budget}s ({active}; {reads})";
            default:
                return $"room {room} and this level were confirmed, but the native loadout page was not reached within {budget}s ({active}; {page}; {reads})";
        }
    }

    static void FinishHosting(Hosting hosting, string detail)
    {
        // Ending a wait only clears the field and logs; nothing is undone, because the selection
        // was already recorded.
        _hosting = null;
        Plugin.LogInfo($"press hosted ({hosting.Point}): {hosting.Label} [{hosting.TargetId}] {detail}; the level stays selected and the selection was already recorded");
    }

    static void PollHosting()
    {
        var hosting = _hosting;
        if (hosting is null) return;

        var caption = AdvanceHosting(hosting);
        // Captions that repeat are not flashed again. For example, Waiting returns the same
        // caption every frame, but it is shown only once.
        if (string.IsNullOrEmpty(caption) || string.Equals(caption, hosting.LastCaption, StringComparison.Ordinal))
            return;

        hosting.LastCaption = caption;
        Flash(hosting.Point, caption);
    }

    static float Now()
    {
        // Unscaled time keeps budgets independent of the game's time scale. The fallback gives
        // seconds on a different clock.
        try { return UnityEngine.Time.unscaledTime; }
        catch (Exception) { return Environment.TickCount / 1000f; }
    }

    public static void CancelPending()
    {
        // Both in-flight fields are cleared without requeueing or recording anything, and the
        // applier is cancelled too.
        _pending = null;
        _hosting = null;
        LevelApplier.Cancel();
    }

    static void Record(string id)
    {
        var history = History;
        // The entry is added in memory first and then handed to Plugin.SaveHistory.
        history.Record(id);
        Plugin.SaveHistory(history);
    }

    static LevelHistory LoadHistory()
    {
        // Defaults to 32 if the config cannot be read; a configured value below 1 is raised to 1.
        var capacity = 32;
        try { capacity = Math.Max(1, Plugin.HistoryCapacity.Value); }
        catch (Exception) { }

        try
        {
            // The file is read only when persistence is on and the file exists; otherwise, and on
            // any read or parse error, an empty history of that capacity is used.
            if (Plugin.PersistHistory.Value && File.Exists(Plugin.HistoryPath))
                return LevelHistory.FromText(File.ReadAllText(Plugin.HistoryPath), capacity);
        }
        catch (Exception e)
        {
            Plugin.WarnOnce("history-load", e);
        }
        return new LevelHistory(capacity);
    }

    /// <summary>
    /// A config change cancels a press that has not invoked anything yet and applies the
    /// new history capacity.
    /// </summary>
    public static void OnConfigReloaded()
    {
        try
        {
            var pending = _pending;
            // Only a press that has not invoked anything is cancelled; an invoked press keeps
            // being confirmed.
            if (pending is not null && !pending.Invoked)
            {
                _pending = null;
                if (pending.Target is not null) Bag.Requeue(pending.Target.Id);
                Plugin.LogInfo($"press cancelled ({pending.Point}): the config changed while the press was waiting{(pending.Target is null ? " (cold start: no level drawn yet, nothing to requeue)" : " (level requeued)")}; nothing was invoked for it");
                Flash(pending.Point, "已取消");
            }
        }
        catch (Exception e)
        {
            Plugin.WarnOnce("press-reload", e);
        }

        try
        {
            var history  = History;
            // The capacity is applied to the live history with the same minimum of 1 used when
            // loading; accessing History here may load the file first.
            var capacity = Math.Max(1, Plugin.HistoryCapacity.Value);
            history.SetCapacity(capacity);
            if (!Plugin.PersistHistory.Value)
            {
                Plugin.LogInfo($"history persistence is off; {Plugin.HistoryPath} is not written");
                return;
            }
            Plugin.LogInfo($"history capacity={capacity} persist=true entries={history.Count}");
        }
        catch (Exception e)
        {
            Plugin.WarnOnce("history-reload", e);
        }
    }

    /// <summary>
    /// State of one lobby-host wait, owned by _hosting from StartHosting until FinishHosting or
    /// CancelPending.
    /// </summary>
    sealed class Hosting
    {
        public PlayableLevel Target = null!;
        public string TargetId = string.Empty;
        public string Label = string.Empty;
        public EntryPoint Point;
        public string Applied = string.Empty;
        public string Tail = string.Empty;
        /// <summary>
        /// Set once, when TryHost reports Pending; it splits AdvanceHosting into its before and
        /// after phases.
        /// </summary>
        public bool Pressed;
        public float WaitDeadline;
        public float LobbyDeadline;
        /// <summary>
        /// 0 means no room has been latched yet.
        /// </summary>
        public ulong RoomId;
        public bool HostConfirmed;
        /// <summary>
        /// The time the page first became unknown; 0 means it is not unknown.
        /// </summary>
        public float PageUnknownSince;
        public string? LastCaption;
    }

    /// <summary>
    /// State of one press between frames, owned by _pending; a cold start begins with Target null.
    /// </summary>
    sealed class Pending
    {
        public PlayableLevel? Target;
        public string? TargetSector;
        /// <summary>
        /// The sector a direct selection asked for, cleared when a cold start draws its level.
        /// </summary>
        public string? RequestedSector;
        /// <summary>
        /// The page's sector when the press started, or the navigated sector once a cold start has
        /// drawn.
        /// </summary>
        public string? StartedSector;
        public bool OpenedSelection;
        public LevelCatalog.Options? Options;
        /// <summary>
        /// The page sector seen on the previous step, used to detect a sector the player picked by
        /// hand.
        /// </summary>
        public string? LastSector;
        public bool ColdStart;
        /// <summary>
        /// Set once the level has been handed to the game; from then on only LevelApplier.Poll
        /// decides the outcome.
        /// </summary>
        public bool Invoked;
        public EntryPoint Point;
        public int PoolCount;
        public string Source = string.Empty;
        /// <summary>
        /// The reference time for the sector budget, reset at the hand-over.
        /// </summary>
        public float Started;
        public bool StartedInLobby;
        public bool StartedAsMaster;
        public string? WaitingCaption;
    }
}
