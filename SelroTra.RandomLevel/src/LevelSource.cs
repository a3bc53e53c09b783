/*
 * Builds the random-level pool from the rundown data blocks the game has loaded, and reports which
 * rundown the player has committed to. LoadedBlocks gathers blocks from the manager's parsed
 * table, from the Expedition page, and from the keys its rings and icons name. It records only
 * key-to-block pairings that are proven and rebuilds the shared _keyedBlocks index that
 * KnowsSector and TryGetKeyedBlock read. EnumerateSectors then gives each block a key and
 * calibrates an index bias, and Collect turns every tier row into a RawLevel with its unlock state
 * before LevelCatalog filters each block's rows into a per-rundown pool. CurrentSector checks keys
 * against that index, so an enumeration must run first or no key is reported as committed.
 */
using System.Collections.Generic;
using System.Text;
using CellMenu;
using GameData;
using RandomLevel.Core;
using Il2CppInterop.Runtime;
using SNetwork;
using UnityEngine;

namespace SelroTra.RandomLevel;

/// <summary>
/// Reads the loaded rundowns and their unlock state into Core records. Which rundown a
/// block belongs to is decided from native evidence only: the page rings and icons, the
/// active rundown when one of its expeditions holds the active expedition, and the
/// native local rundown key of the block.
/// </summary>
internal static class LevelSource
{
    /// <summary>The playable levels of one rundown key, together with the number of raw
    /// rows they were built from.</summary>
    public sealed class SectorPool
    {
        /// <summary>
        /// Native rundown key the block resolved to; SectorOf and Candidates report pools by this
        /// value, and two blocks resolving to one key give two pools with the same Key.
        /// </summary>
        public string Key;
        /// <summary>
        /// Free text naming the evidence that produced Key, such as "page icon" or "page ring key
        /// (trusted pairing)"; Candidates passes it on unchanged.
        /// </summary>
        public string Source;
        /// <summary>
        /// Raw rows collected from all five tiers before LevelCatalog.Build ran; the sector log
        /// prints it next to the playable count as playable/rows.
        /// </summary>
        public int Rows;
        /// <summary>
        /// The list LevelCatalog.Build returned for this block's rows; the same objects are also
        /// added to the flattened pool.
        /// </summary>
        public List<PlayableLevel> Levels = new List<PlayableLevel>();
        /// <summary>
        /// Summary of the CatalogReport that was filled during this block's own Build call.
        /// </summary>
        public string Detail = string.Empty;
    }

    /// <summary>
    /// Runs the full sector pass and discards the per-rundown pools, so it still clears LevelRefs
    /// and rebuilds the key index as side effects.
    /// </summary>
    public static List<PlayableLevel> Enumerate(LevelCatalog.Options options, out string detail) =>
        EnumerateSectors(options, out _, out detail);

    /// <summary>
    /// Enumerate the loaded rundowns into the flattened playable pool and, at the same
    /// time, one pool per resolved rundown key. Blocks without a key or without a
    /// calibrated index bias are skipped.
    /// </summary>
    public static List<PlayableLevel> EnumerateSectors(LevelCatalog.Options options, out List<SectorPool> sectors, out string detail)
    {
        sectors = new List<SectorPool>();
        var all = new List<PlayableLevel>();
        // LevelRefs is cleared before Collect remembers each row's id again in this pass, so the
        // remembered rows match this snapshot.
        LevelRefs.Clear();
        // Besides returning the blocks, LoadedBlocks fills trustedKeys with block pointer to proven
        // key and rebuilds _keyedBlocks, so KnowsSector reflects this snapshot from here on.
        var blocks = LoadedBlocks(out var note, out var trustedKeys);
        // With no blocks the detail carries only LoadedBlocks' note, and both the flat list and
        // sectors come back empty.
        if (blocks.Count == 0)
        {
            detail = "no loaded rundown block (" + note + ")";
            return all;
        }
        // sectorCounts collects "key=playable/rows" per accepted block, keySources collects "key(source)", and
        // the tally counts across all blocks of the pass.
        var sectorCounts = new StringBuilder();
        var keySources = new StringBuilder();
        var tally = new Tally();
        foreach (var block in blocks)
        {
            // A key paired while loading the blocks wins; otherwise the key is resolved
            // from the block itself.
            string rundownKey, src;
            if (trustedKeys.TryGetValue(block.Pointer, out var trusted) && !string.IsNullOrEmpty(trusted))
            {
                rundownKey = trusted;
                src = "page ring key (trusted pairing)";
            }
            else
            {
                // No proven pairing exists for this block, so the key comes from page icons, then
                // the active rundown, then the block's local key; src names which one answered.
                rundownKey = ResolveBlockKey(block, out src);
            }
            // A keyless block is warned about once per label and contributes no rows, though it
            // still counts in the "rundowns=" total because blocks.Count includes it.
            if (string.IsNullOrEmpty(rundownKey))
            {
                tally.SkippedNoKey++;
                Plugin.WarnOnce("rundown-key-" + BlockLabel(block), new System.InvalidOperationException(
                    "rundown block " + BlockLabel(block) + " has no native rundown key (no page icon, not the active rundown, no local rundown key); its expeditions are skipped"));
                continue;
            }
            // The bias is required for the per-row native index check in Collect; without it the
            // whole block is skipped and only counted under skippedNoIndex.
            int? bias = CalibrateBias(block, rundownKey);
            if (!bias.HasValue)
            {
                tally.SkippedNoIndex++;
                continue;
            }
            // keySources lists only blocks that passed both the key and the bias checks, in load order.
            if (keySources.Length > 0) keySources.Append(',');
            keySources.Append(rundownKey).Append('(').Append(src).Append(')');
            tally.Blocks++;
            var raw = new List<RawLevel>();
            // Tiers are collected in order A to E into one raw list, so rows follow tier first and
            // tier-list index second, and every call adds to the same tally.
            Collect(block, block.TierA, eRundownTier.TierA, rundownKey, raw, tally, bias.Value);
            Collect(block, block.TierB, eRundownTier.TierB, rundownKey, raw, tally, bias.Value);
            Collect(block, block.TierC, eRundownTier.TierC, rundownKey, raw, tally, bias.Value);
            Collect(block, block.TierD, eRundownTier.TierD, rundownKey, raw, tally, bias.Value);
            Collect(block, block.TierE, eRundownTier.TierE, rundownKey, raw, tally, bias.Value);
            // Each block gets its own CatalogReport and Build call, so filtering and its summary
            // stay per rundown.
            var report = new CatalogReport();
            var levels = LevelCatalog.Build(raw, options, report);
            sectors.Add(new SectorPool { Key = rundownKey, Source = src, Rows = raw.Count, Levels = levels, Detail = report.Summary() });
            // The flat list is a plain concatenation; a level that appears in two sectors appears
            // twice here.
            all.AddRange(levels);
            if (sectorCounts.Length > 0) sectorCounts.Append(' ');
            sectorCounts.Append(rundownKey).Append('=').Append(levels.Count).Append('/').Append(raw.Count);
        }
        // Sorting happens once over the flattened list; each SectorPool keeps the order Build
        // returned.
        LevelCatalog.Sort(all);
        // Example: two accepted blocks with keys K1 and K2 that keep 12 of 15 and 8 of 8 rows give
        // "sectors[K1=12/15 K2=8/8] playable=20".
        detail = "rundowns=" + blocks.Count + " [" + keySources + "] active=" + ActiveKeyForLog() + " " + tally
                 + " sectors[" + sectorCounts + "] playable=" + all.Count;
        return all;
    }

    /// <summary>One SectorCandidate per carved pool: its key, playable count, row count
    /// and key source.</summary>
    public static List<SectorCandidate> Candidates(List<SectorPool> sectors)
    {
        var list = new List<SectorCandidate>();
        // A null list gives an empty result, and null pools are skipped.
        if (sectors == null) return list;
        for (var i = 0; i < sectors.Count; i++)
        {
            var pool = sectors[i];
            if (pool == null) continue;
            // Each candidate carries the pool's playable count next to its raw row count and key
            // source, so a caller can compare how much filtering removed.
            list.Add(new SectorCandidate(pool.Key, pool.Levels.Count, pool.Rows, pool.Source));
        }
        return list;
    }

    /// <summary>The rundown key of the first carved sector whose pool contains the level,
    /// or null when no sector contains it.</summary>
    public static string SectorOf(List<SectorPool> sectors, string levelId)
    {
        // Ids are compared ordinally and case-sensitively over every level of every pool, so the
        // first pool in enumeration order wins when an id appears in two.
        if (sectors == null || string.IsNullOrEmpty(levelId)) return null;
        for (var i = 0; i < sectors.Count; i++)
        {
            var pool = sectors[i];
            if (pool == null) continue;
            for (var j = 0; j < pool.Levels.Count; j++)
            {
                var lvl = pool.Levels[j];
                if (lvl != null && string.Equals(lvl.Id, levelId, System.StringComparison.Ordinal))
                {
                    return pool.Key;
                }
            }
        }
        return null;
    }

    /// <summary>The rundown the player has committed right now: the active rundown key in
    /// the lobby, then the placed page block's key while the page shows the map, then the
    /// locally loaded rundown. A key the catalog does not know is never returned.
    /// <paramref name="evidence"/> says which source answered.</summary>
    public static string CurrentSector(out string evidence)
    {
        evidence = "none";
        bool inLobby;
        // Any exception from reading SNet.IsInLobby is treated as not being in the lobby, which
        // moves the search on to the page checks.
        try { inLobby = SNet.IsInLobby; }
        catch (System.Exception) { inLobby = false; }
        if (inLobby)
        {
            // ActiveRundownKey prefers the active-expedition packet's key and falls back to the
            // locally loaded key.
            var activeKey = ActiveRundownKey(out var activeWhy);
            if (!string.IsNullOrEmpty(activeKey))
            {
                // In the lobby a key missing from the catalog ends the search with null; it does
                // not fall through to the page, so a rundown that was never enumerated is never
                // reported.
                if (!KnowsSector(activeKey))
                {
                    evidence = "active rundown '" + activeKey + "' (" + activeWhy + ") is not in the catalog: not committed";
                    return null;
                }
                evidence = "active rundown (lobby authoritative)";
                return activeKey;
            }
        }
        // Outside the lobby a sector is only readable while the page shows the map.
        string stage = PageStage();
        if (!string.Equals(stage, "map", System.StringComparison.Ordinal))
        {
            evidence = "page stage '" + stage + "': no committed sector";
            return null;
        }
        // PageBlockKey returns null for a page whose game object is not active in the hierarchy,
        // so a recorded block on a hidden page does not answer.
        var pageKey = PageBlockKey(out var pageWhy);
        if (!string.IsNullOrEmpty(pageKey))
        {
            // A drawn block whose key is missing from the catalog stops the search just as in the
            // lobby branch.
            if (!KnowsSector(pageKey))
            {
                evidence = "page block '" + pageKey + "' (" + pageWhy + ") is not in the catalog: not committed";
                return null;
            }
            evidence = "page block (" + pageWhy + ")";
            return pageKey;
        }
        // Last, the locally loaded rundown, but only when the catalog knows it.
        // An uncatalogued local key gets no "not committed" message of its own; the search ends
        // with the generic evidence below.
        var localKey = LoadedRundownKey(out var localWhy);
        if (!string.IsNullOrEmpty(localKey) && KnowsSector(localKey))
        {
            evidence = "locally loaded rundown (" + localWhy + ")";
            return localKey;
        }
        evidence = "no committed sector (page stage 'map', no known block drawn)";
        return null;
    }

    /// <summary>True when a loaded block was paired with this native key.</summary>
    internal static bool KnowsSector(string key) =>
        !string.IsNullOrEmpty(key) && _keyedBlocks.ContainsKey(key);

    /// <summary>The loaded rundown data block paired with a native key.</summary>
    internal static bool TryGetKeyedBlock(string key, out RundownDataBlock block)
    {
        block = null;
        // False for an empty key, for a key absent from the last LoadedBlocks snapshot, and for a
        // stored null entry.
        return !string.IsNullOrEmpty(key) && _keyedBlocks.TryGetValue(key, out block) && block != null;
    }

    /// <summary>The rundown key carried by the active-expedition packet, read via
    /// RundownManager.GetActiveExpeditionData().</summary>
    internal static string ActivePacketKey(out string why)
    {
        why = "none";
        try
        {
            // The packet's rundownKey is a wrapper whose data field holds the string; a null
            // wrapper or an empty string counts as no key.
            var data = RundownManager.GetActiveExpeditionData();
            string key = data.rundownKey == null ? null : data.rundownKey.data;
            if (!string.IsNullOrEmpty(key)) { why = "packet key '" + key + "'"; return key; }
            why = "the active-expedition packet carries no rundown key";
        }
        catch (System.Exception e)
        {
            // Failures are reported through WarnOnce under a fixed id, and the exception type is
            // kept in why so the caller's evidence text can show it.
            Plugin.WarnOnce("active-packet-key", e);
            why = "packet key unreadable: " + e.GetType().Name;
        }
        return null;
    }

    /// <summary>Which rundown is active right now: the active-expedition packet's key,
    /// falling back to the locally loaded rundown key.</summary>
    private static string ActiveRundownKey(out string why)
    {
        string packet = ActivePacketKey(out var packetWhy);
        if (!string.IsNullOrEmpty(packet)) { why = "authoritative active-expedition packet (" + packetWhy + ")"; return packet; }
        var loaded = LoadedRundownKey(out var loadedWhy);
        // why is "none" when neither source has a key; otherwise it names the loaded key and
        // records why the packet key was unusable.
        why = loaded == null ? "none" : loadedWhy + " (the packet key is not usable: " + packetWhy + ")";
        return loaded;
    }

    /// <summary>The rundown key the client has loaded (RundownManager.ActiveRundownKey),
    /// or null when none is set.</summary>
    internal static string LoadedRundownKey(out string why)
    {
        // why stays "not published" when the property reads empty without throwing.
        why = "not published";
        try
        {
            var loaded = RundownManager.ActiveRundownKey;
            if (!string.IsNullOrEmpty(loaded)) { why = "the locally loaded rundown block ('" + loaded + "')"; return loaded; }
        }
        catch (System.Exception e)
        {
            Plugin.WarnOnce("sector-current-active", e);
            why = "RundownManager.ActiveRundownKey unreadable: " + e.GetType().Name;
        }
        return null;
    }

    /// <summary>The Expedition page's reveal stage as reported by LevelApplier.StageOf;
    /// "no-page" when it cannot be read.</summary>
    public static string PageStage()
    {
        try
        {
            // Any exception, including one from StageOf, maps to "no-page", which CurrentSector
            // treats as not being on the map.
            var layer = MainMenuGuiLayer.Current;
            return LevelApplier.StageOf(layer == null ? null : layer.PageRundownNew);
        }
        catch (System.Exception) { return "no-page"; }
    }

    /// <summary>The rundown key of the block the placed Expedition page has recorded, but
    /// only while the page's game object is active; a block on an inactive page is
    /// treated as stale.</summary>
    public static string PageBlockKey(out string evidence)
    {
        evidence = "no block";
        try
        {
            var layer = MainMenuGuiLayer.Current;
            var page = layer == null ? null : layer.PageRundownNew;
            // A missing or collected page returns null with the evidence still set to "no block".
            if (page == null || page.WasCollected) return null;
            // A page not active in the hierarchy gives null even when it still records a block,
            // and the evidence marks that block as stale.
            if (page.gameObject == null || !page.gameObject.activeInHierarchy)
            {
                evidence = "page not drawn (stale block ignored)";
                return null;
            }
            var block = page.m_currentRundownData;
            if (block == null || block.WasCollected) return null;
            // The key is resolved from the block itself and is not checked against the catalog
            // here; CurrentSector does that check.
            var key = ResolveBlockKey(block, out var src);
            if (string.IsNullOrEmpty(key)) return null;
            evidence = "placed block (" + src + ")";
            return key;
        }
        catch (System.Exception e)
        {
            Plugin.WarnOnce("sector-page-block-key", e);
            evidence = "block unreadable";
            return null;
        }
    }

    /// <summary>The rundown the Expedition page is showing: the key of the page's
    /// recorded block, then the single used ring.</summary>
    public static string PageSector(out string evidence)
    {
        evidence = "no page";
        CM_PageRundown_New page = null;
        try
        {
            var layer = MainMenuGuiLayer.Current;
            page = layer == null ? null : layer.PageRundownNew;
        }
        catch (System.Exception e) { Plugin.WarnOnce("sector-page", e); evidence = "page unreadable"; return null; }
        if (page == null) { evidence = "no page"; return null; }

        string stage;
        // The stage is worked out from the page flags in this order: collected, then "map" when
        // the rundown is revealed, "selection" when only the selection is revealed, otherwise
        // "revealing". It appears only in evidence text.
        try { stage = page.WasCollected ? "collected" : page.m_rundownIsRevealed ? "map" : page.m_selectionIsRevealed ? "selection" : "revealing"; }
        catch (System.Exception) { stage = "unknown"; }

        // The collected check comes after the stage read so the stage text exists, but a collected
        // page never answers.
        if (page.WasCollected) { evidence = "page collected"; return null; }

        // 1) the page's recorded block
        try
        {
            // Step 1 wins whenever the recorded block resolves to a key, at any stage and whether
            // or not the page is drawn.
            var block = page.m_currentRundownData;
            if (block != null && !block.WasCollected)
            {
                var key = ResolveBlockKey(block, out var src);
                if (!string.IsNullOrEmpty(key))
                {
                    evidence = "page block (" + src + ", stage=" + stage + ")";
                    return key;
                }
            }
        }
        catch (System.Exception e) { Plugin.WarnOnce("sector-page-block", e); }

        // 2) the page's used ring
        try
        {
            var sels = page.m_rundownSelections;
            if (sels != null)
            {
                // used counts rings flagged m_isUsed, and key keeps the last one's key; for
                // example, rings [unused, used K, unused] give K.
                int n = sels.Count, used = 0; string key = null;
                for (int i = 0; i < n; i++)
                {
                    var sel = sels[i];
                    if (sel == null || sel.WasCollected) continue;
                    if (sel.m_isUsed) { used++; key = sel.RundownKey; }
                }
                if (used == 1 && !string.IsNullOrEmpty(key)) { evidence = "used ring (" + key + ", stage=" + stage + ")"; return key; }
                // Two or more used rings give null rather than a pick; with no used ring, or one
                // used ring without a key, the generic evidence below applies.
                if (used > 1) { evidence = "used rings are ambiguous (" + used + ", stage=" + stage + ")"; return null; }
            }
        }
        catch (System.Exception e) { Plugin.WarnOnce("sector-page-ring", e); }

        evidence = "no sector on the page (stage=" + stage + ")";
        return null;
    }

    /// <summary>Every rundown key the page's drawn rings point at, ordered and
    /// de-duplicated, plus a free-text view of the counts. Read-only.</summary>
    public static List<string> Rings(out string detail)
    {
        var keys = new List<string>();
        detail = "no page";
        CM_PageRundown_New page = null;
        try
        {
            var layer = MainMenuGuiLayer.Current;
            page = layer == null ? null : layer.PageRundownNew;
        }
        catch (System.Exception e) { Plugin.WarnOnce("sector-rings-page", e); detail = "page unreadable"; return keys; }
        // Missing and collected pages both give an empty list with detail "no page".
        if (page == null || page.WasCollected) { detail = "no page"; return keys; }
        var stage = LevelApplier.StageOf(page);
        try
        {
            var sels = page.m_rundownSelections;
            if (sels == null) { detail = "the page lists no rings (stage=" + stage + ")"; return keys; }
            // listed counts every live ring, drawn is the subset active in the hierarchy, and
            // keyless is the subset of drawn rings without a key. Example: five live rings, four
            // drawn, one drawn keyless and three drawn pointing at K1, K1, K2 give listed=5
            // drawn=4 keyless=1 usable=[K1,K2].
            int n = sels.Count, listed = 0, keyless = 0, drawn = 0;
            for (int i = 0; i < n; i++)
            {
                var sel = sels[i];
                if (sel == null || sel.WasCollected) continue;
                listed++;
                // Only rings whose game object is active in the hierarchy count as drawn.
                bool isDrawn;
                // If reading the ring's game object throws, the ring is treated as not drawn and
                // is left out of every count except listed.
                try { isDrawn = sel.gameObject != null && sel.gameObject.activeInHierarchy; }
                catch (System.Exception) { isDrawn = false; }
                if (!isDrawn) continue;
                drawn++;
                var k = sel.RundownKey;
                if (string.IsNullOrEmpty(k)) { keyless++; continue; }
                // deduped (several rings can point at one rundown), in iteration order
                if (!keys.Contains(k)) keys.Add(k);
            }
            detail = "rings listed=" + listed + " drawn=" + drawn + " keyless=" + keyless
                + " usable=[" + string.Join(",", keys.ToArray()) + "] stage=" + stage;
        }
        catch (System.Exception e) { Plugin.WarnOnce("sector-rings", e); detail = "rings unreadable: " + e.GetType().Name; }
        // An exception partway through the loop still returns the keys gathered before it, with
        // detail naming the exception type.
        return keys;
    }

    /// <summary>Every rundown key the page's rings have registered, whether or not the
    /// ring is currently drawn.</summary>
    public static List<string> SelectionKeys(out string detail)
    {
        var keys = new List<string>();
        detail = "no page";
        try
        {
            var layer = MainMenuGuiLayer.Current;
            var page = layer == null ? null : layer.PageRundownNew;
            // A missing or collected page returns an empty list, and detail stays "no page".
            if (page == null || page.WasCollected) return keys;
            var sels = page.m_rundownSelections;
            if (sels == null) { detail = "the page registers no rings"; return keys; }
            int n = sels.Count, registered = 0, keyless = 0;
            for (int i = 0; i < n; i++)
            {
                var sel = sels[i];
                if (sel == null || sel.WasCollected) continue;
                registered++;
                var k = sel.RundownKey;
                if (string.IsNullOrEmpty(k)) { keyless++; continue; }
                // Duplicates are removed with List.Contains, which is linear per key; the order is
                // that of first appearance.
                if (!keys.Contains(k)) keys.Add(k);
            }
            detail = "registered rings=" + registered + " keys=" + keys.Count + " keyless=" + keyless
                + " [" + string.Join(",", keys.ToArray()) + "]";
        }
        catch (System.Exception e) { Plugin.WarnOnce("sector-selection-keys", e); detail = "rings unreadable: " + e.GetType().Name; }
        return keys;
    }

    /// <summary>Add every loaded rundown data block whose native local key is one of the
    /// page's registered ring keys and whose key round-trips to the same block. Returns
    /// how many new blocks were added.</summary>
    private static int AddRegisteredBlocks(List<RundownDataBlock> blocks, HashSet<nint> seen,
        Dictionary<nint, string> trustedKeys, out string detail)
    {
        detail = "registered=none";
        // SelectionKeys includes rings that are not drawn, so blocks registered on the page but
        // not currently shown can still join the snapshot.
        var keys = SelectionKeys(out var why);
        if (keys.Count == 0) { detail = "registered=skipped (no selectable rundown is registered: " + why + ")"; return 0; }
        int added = 0, total = 0, unlisted = 0, noRoundTrip = 0;
        try
        {
            // The whole RundownDataBlock table is scanned, not just the blocks already gathered,
            // so this pass can add blocks no earlier source reached.
            var all = GameDataBlockBase<RundownDataBlock>.GetAllBlocks();
            if (all == null) { detail = "registered=unavailable (the data-block table returned null)"; return 0; }
            total = all.Length;
            for (int i = 0; i < total; i++)
            {
                RundownDataBlock block = null;
                try { block = all[i]; } catch (System.Exception) { block = null; }
                if (block == null || block.WasCollected) continue;
                string nativeKey = null;
                // A key proven earlier in this snapshot is reused first; otherwise the block's
                // local key is looked up by the block object and then by its persistentID.
                if (trustedKeys.TryGetValue(block.Pointer, out var trusted) && !string.IsNullOrEmpty(trusted)) nativeKey = trusted;
                if (nativeKey == null) { try { nativeKey = RundownManager.GetLocalRundownKey(block); } catch (System.Exception) { nativeKey = null; } }
                if (string.IsNullOrEmpty(nativeKey)) { try { nativeKey = RundownManager.GetLocalRundownKey(block.persistentID); } catch (System.Exception) { nativeKey = null; } }
                // unlisted counts blocks whose key could not be found or is not among the page's
                // ring keys.
                if (string.IsNullOrEmpty(nativeKey) || !keys.Contains(nativeKey)) { unlisted++; continue; }
                // A key that fails RoundTrips is neither paired nor added, and it is counted under
                // noRoundTrip.
                if (!RoundTrips(nativeKey, block)) { noRoundTrip++; continue; }
                // An existing pairing is never overwritten, so the first proven key for a pointer
                // stays.
                if (!trustedKeys.ContainsKey(block.Pointer)) trustedKeys[block.Pointer] = nativeKey;
                // A block that is already present still gets paired above but is not counted as
                // added, because seen rejects its pointer.
                if (seen.Add(block.Pointer)) { blocks.Add(block); added++; }
            }
            detail = "registered=" + total + " selectable=" + keys.Count + " added=" + added
                   + " unlisted=" + unlisted + " noRoundTrip=" + noRoundTrip + " (" + why + ")";
        }
        catch (System.Exception e)
        {
            detail = "registered=unavailable (" + e.GetType().Name + ")";
            Plugin.WarnOnce("rundown-registered", e);
        }
        return added;
    }

    /// <summary>True only when <paramref name="key"/>'s own native lookups point back at the
    /// same block, so a key is never paired with a block it does not name.</summary>
    private static bool RoundTrips(string key, RundownDataBlock block)
    {
        if (string.IsNullOrEmpty(key) || block == null) return false;
        var want = block.Pointer;
        try
        {
            // First proof: the manager's key lookup yields the same native object, compared by
            // pointer.
            if (RundownManager.TryGetRundownDataBlock(key, out var byKey) && byKey != null && byKey.Pointer == want) return true;
        }
        catch (System.Exception) { }
        try
        {
            // Second proof: the key parses to an id equal to the block's persistentID. Either
            // proof is enough, and an exception in one lookup just moves on to the next.
            if (RundownManager.TryGetIdFromLocalRundownKey(key, out var parsed) && parsed == block.persistentID) return true;
        }
        catch (System.Exception) { }
        return false;
    }

    /// <summary>
    /// Adds the block the manager maps this key to, de-duplicated by pointer, and pairs it with the
    /// key unless that pointer already has a pairing. It returns 1 only for a newly added block,
    /// and a lookup failure is warned once per key and returns 0. The pairing rests on
    /// TryGetRundownDataBlock alone.
    /// </summary>
    private static int AddByKey(List<RundownDataBlock> blocks, HashSet<nint> seen, string key, Dictionary<nint, string> trustedKeys)
    {
        if (string.IsNullOrEmpty(key)) return 0;
        try
        {
            if (!RundownManager.TryGetRundownDataBlock(key, out var block)) return 0;
            if (block == null) return 0;
            int added = 0;
            if (seen.Add(block.Pointer)) { blocks.Add(block); added = 1; }
            if (!trustedKeys.ContainsKey(block.Pointer)) trustedKeys[block.Pointer] = key;
            return added;
        }
        catch (System.Exception e)
        {
            Plugin.WarnOnce("rundown-keyed-" + key, e);
            return 0;
        }
    }

    /// <summary>The loaded rundown blocks, paired with the native keys proven to name
    /// them: the manager's parsed rundowns, the page's current block, the blocks named by
    /// the page's ring and icon keys, and the registered blocks.</summary>
    private static List<RundownDataBlock> LoadedBlocks(out string note, out Dictionary<nint, string> trustedKeys)
    {
        var blocks = new List<RundownDataBlock>();
        // seen holds native pointers, so one block reached through several sources is listed once.
        var seen = new HashSet<nint>();
        // Every native key proven to name a block in this snapshot.
        trustedKeys = new Dictionary<nint, string>();
        note = "parsed=0 page=-";
        try
        {
            var mgr = RundownManager.Current;
            if (mgr != null && !mgr.WasCollected)
            {
                var parsed = mgr.m_parsedRundownDatas;
                if (parsed != null)
                {
                    int n = 0;
                    // The native dictionary is walked by hand; only values are used, and n counts
                    // every entry, including ones with a null value.
                    var enumerator = parsed.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        var pair = enumerator.Current;
                        n++;
                        var block = pair.Value;
                        // Parsed blocks get no proven key here; one comes later from a ring or
                        // icon key or from the registered pass, or else EnumerateSectors resolves
                        // it from the block itself.
                        if (block != null && seen.Add(block.Pointer)) blocks.Add(block);
                    }
                    note = "parsed=" + n + " page=-";
                }
            }
        }
        catch (System.Exception e)
        {
            Plugin.WarnOnce("rundown-parsed", e);
            note = "parsed=error page=-";
        }
        try
        {
            var layer = MainMenuGuiLayer.Current;
            var page = layer == null ? null : layer.PageRundownNew;
            var block = page == null ? null : page.m_currentRundownData;
            // The page's current block is added without a proven key, for the same reason as the
            // parsed blocks.
            if (block != null && seen.Add(block.Pointer)) { blocks.Add(block); note += " page=+1"; }
            else if (block != null) { note += " page=dup"; }
        }
        catch (System.Exception e) { Plugin.WarnOnce("rundown-page", e); }

        // Pair each ring/icon key with its native block.
        try
        {
            var layer = MainMenuGuiLayer.Current;
            var page = layer == null ? null : layer.PageRundownNew;
            if (page != null)
            {
                int keyed = 0;
                var sels = page.m_rundownSelections;
                if (sels != null)
                    for (int i = 0, n = sels.Count; i < n; i++)
                    {
                        var sel = sels[i];
                        if (sel == null) continue;
                        // Every listed ring is tried, drawn or not; keyed counts only the blocks
                        // that were new, while already-present blocks still receive a pairing.
                        keyed += AddByKey(blocks, seen, sel.RundownKey, trustedKeys);
                    }
                var icons = page.m_expIconsAll;
                if (icons != null)
                    for (int i = 0, n = icons.Count; i < n; i++)
                    {
                        var icon = icons[i];
                        if (icon == null) continue;
                        // Icon keys are paired the same way after ring keys, so a ring key wins
                        // when both name one block.
                        keyed += AddByKey(blocks, seen, icon.RundownKey, trustedKeys);
                    }
                if (keyed > 0) note += " keyed=+" + keyed;
            }
        }
        catch (System.Exception e) { Plugin.WarnOnce("rundown-keyed", e); }

        // The registered pass runs last, so it can reuse keys already proven by rings and icons.
        AddRegisteredBlocks(blocks, seen, trustedKeys, out var registeredNote);
        note = note + " " + registeredNote;

        // Rebuild the key -> block index from the proven pairings only.
        _keyedBlocks.Clear();
        // A block without a proven pairing stays in the returned list but is left out of
        // _keyedBlocks, so KnowsSector is false for any key that block later resolves on its own.
        // When two blocks share one key, the later one in the list wins.
        for (int i = 0; i < blocks.Count; i++)
        {
            var b = blocks[i];
            if (b != null && trustedKeys.TryGetValue(b.Pointer, out var k) && !string.IsNullOrEmpty(k)) _keyedBlocks[k] = b;
        }

        return blocks;
    }

    /// <summary>The rundown key of a block: the key of a page icon whose expedition is one
    /// of the block's rows, then the active rundown key when the block holds the active
    /// expedition, then RundownManager.GetLocalRundownKey(persistentID).</summary>
    private static string ResolveBlockKey(RundownDataBlock block, out string source)
    {
        source = "none";
        if (block == null) return null;
        // (1) a page icon whose expedition belongs to this block
        try
        {
            var layer = MainMenuGuiLayer.Current;
            var page = layer == null ? null : layer.PageRundownNew;
            var icons = page == null ? null : page.m_expIconsAll;
            if (icons != null)
                for (int i = 0, n = icons.Count; i < n; i++)
                {
                    var icon = icons[i];
                    if (icon == null) continue;
                    var key = icon.RundownKey;
                    if (string.IsNullOrEmpty(key)) continue;
                    var iconData = icon.DataBlock;
                    // Membership is tested by native pointer through ContainsExpedition, so the
                    // first icon in page order whose data is one of this block's rows decides the
                    // key.
                    if (iconData != null && ContainsExpedition(block, iconData)) { source = "page icon"; return key; }
                }
        }
        catch (System.Exception e) { Plugin.WarnOnce("rundown-key-icon", e); }
        // (2) the loaded rundown, but only when one of its expeditions provably holds
        // the active one (reference or layout identity)
        try
        {
            var loaded = RundownManager.ActiveRundownKey;
            if (!string.IsNullOrEmpty(loaded) && HoldsActiveExpedition(block))
            { source = "ActiveRundownKey"; return loaded; }
        }
        catch (System.Exception e) { Plugin.WarnOnce("rundown-key-active", e); }
        // (3) the block's own local rundown key
        try
        {
            // A persistentID of 0 is not looked up, so such a block can only get a key from steps
            // 1 and 2.
            var blockId = block.persistentID;
            if (blockId != 0u)
            {
                var local = RundownManager.GetLocalRundownKey(blockId);
                if (!string.IsNullOrEmpty(local)) { source = "GetLocalRundownKey(" + blockId + ")"; return local; }
            }
        }
        catch (System.Exception e) { Plugin.WarnOnce("rundown-key-local", e); }
        // When all three steps fail, source stays "none" and the caller skips the block.
        return null;
    }

    /// <summary>True when one of the block's tier rows is the same native object as
    /// <paramref name="data"/>.</summary>
    internal static bool HoldsExpedition(RundownDataBlock block, ExpeditionInTierData data) => ContainsExpedition(block, data);

    /// <summary>
    /// Scans all five tiers for a row whose native pointer equals data's. A null data, an
    /// unreadable pointer or a zero pointer never matches, and an exception on one row or tier only
    /// skips that row or tier, so the scan goes on.
    /// </summary>
    private static bool ContainsExpedition(RundownDataBlock block, ExpeditionInTierData data)
    {
        if (block == null || data == null) return false;
        nint want;
        try { want = data.Pointer; } catch (System.Exception) { return false; }
        if (want == System.IntPtr.Zero) return false;
        for (int t = 0; t < Tiers.Length; t++)
        {
            var rows = TierRows(block, Tiers[t]);
            if (rows == null) continue;
            int n;
            try { n = rows.Count; } catch (System.Exception) { continue; }
            for (int i = 0; i < n; i++)
            {
                try
                {
                    var row = rows[i];
                    if (row != null && row.Pointer == want) return true;
                }
                catch (System.Exception) { }
            }
        }
        return false;
    }

    /// <summary>
    /// Maps a tier value to the block's matching list; an unknown tier or an exception gives null,
    /// which every caller skips.
    /// </summary>
    private static Il2CppSystem.Collections.Generic.List<ExpeditionInTierData> TierRows(RundownDataBlock block, eRundownTier tier)
    {
        try
        {
            switch (tier)
            {
                case eRundownTier.TierA: return block.TierA;
                case eRundownTier.TierB: return block.TierB;
                case eRundownTier.TierC: return block.TierC;
                case eRundownTier.TierD: return block.TierD;
                case eRundownTier.TierE: return block.TierE;
                default: return null;
            }
        }
        catch (System.Exception) { return null; }
    }

    /// <summary>True only when the block's expedition at the active tier/index is the
    /// active expedition, by reference or by LevelLayoutData.</summary>
    internal static bool HoldsActiveExpedition(RundownDataBlock block)
    {
        try
        {
            // The packet names a tier and index; the block's own entry at that position must then
            // match the manager's active expedition.
            pActiveExpedition packet = RundownManager.GetActiveExpeditionData();
            var active = RundownManager.ActiveExpedition;
            if (active == null) return false;
            var named = Lookup(block, packet.tier, packet.expeditionIndex);
            if (named == null) return false;
            // Layout identity is enough as well, so a distinct native object with an equal
            // LevelLayoutData counts as holding the active expedition.
            return named.Pointer == active.Pointer || named.LevelLayoutData == active.LevelLayoutData;
        }
        catch (System.Exception e)
        {
            Plugin.WarnOnce("rundown-key-holds", e);
            return false;
        }
    }

    /// <summary>
    /// Chooses which progression query Collect uses. When both the active key and the given key are
    /// present, it is a plain ordinal comparison; only when either is empty does it fall back to
    /// HoldsActiveExpedition. Any exception counts as not current.
    /// </summary>
    private static bool IsCurrentRundown(RundownDataBlock block, string key)
    {
        try
        {
            var active = RundownManager.ActiveRundownKey;
            if (!string.IsNullOrEmpty(active) && !string.IsNullOrEmpty(key)) return string.Equals(active, key, System.StringComparison.Ordinal);
            return HoldsActiveExpedition(block);
        }
        catch (System.Exception) { return false; }
    }

    /// <summary>
    /// Label used in warnings and warn-once ids: the block's name, else its native pointer in hex.
    /// For example, a pointer of 0x1A2B gives "ptr:0x1A2B", and a null block gives "ptr:0x0".
    /// </summary>
    private static string BlockLabel(RundownDataBlock block)
    {
        try { var name = block == null ? null : block.name; if (!string.IsNullOrEmpty(name)) return name; } catch (System.Exception) { }
        try { return "ptr:0x" + (block == null ? 0L : block.Pointer.ToInt64()).ToString("X"); } catch (System.Exception) { return "block"; }
    }

    private static string ActiveKeyForLog()
    {
        try { var k = RundownManager.ActiveRundownKey; return string.IsNullOrEmpty(k) ? "<none>" : k; }
        catch (System.Exception) { return "<unreadable>"; }
    }

    /// <summary>
    /// Fixed tier order for the ContainsExpedition scan; EnumerateSectors and CalibrateBias spell
    /// out the same five tiers directly.
    /// </summary>
    private static readonly eRundownTier[] Tiers =
    {
        eRundownTier.TierA, eRundownTier.TierB, eRundownTier.TierC,
        eRundownTier.TierD, eRundownTier.TierE
    };

    /// <summary>Key string -> data block, rebuilt by LoadedBlocks from the proven
    /// (block, native key) pairings only.</summary>
    private static readonly System.Collections.Generic.Dictionary<string, GameData.RundownDataBlock> _keyedBlocks =
        new System.Collections.Generic.Dictionary<string, GameData.RundownDataBlock>(System.StringComparer.Ordinal);

    /// <summary>Per-pass counters, written into the enumeration detail so a catalog with
    /// zero levels can be diagnosed from the log.</summary>
    private sealed class Tally
    {
        /// <summary>
        /// Blocks counts accepted blocks, Tiers counts non-empty tier lists, Rows counts non-null
        /// rows, UnlockRows counts non-null unlock entries, and UnlockIndexUnverified counts
        /// entries whose claimed index failed the native lookup.
        /// </summary>
        public int Blocks, Tiers, Rows, UnlockRows, UnlockIndexUnverified;
        /// <summary>
        /// Merged counts rows that needed the progression fallback, and UnverifiedLocked is the
        /// part of those that stayed locked or had no progression data; NativeConfirmed and
        /// NativeRejected split all rows by the bias-shifted index check.
        /// </summary>
        public int UnverifiedLocked, Merged, NativeConfirmed, NativeRejected;
        public int SkippedNoKey, SkippedNoIndex;
        /// <summary>
        /// Merged is printed under the label mergedByIndex, so the log and the field names differ.
        /// </summary>
        public override string ToString() =>
            "blocks=" + Blocks + " tiers=" + Tiers + " rows=" + Rows
            + " unlockRows=" + UnlockRows + " mergedByIndex=" + Merged
            + " unlockIndexUnverified=" + UnlockIndexUnverified
            + " unverifiedLocked=" + UnverifiedLocked
            + " nativeConfirmed=" + NativeConfirmed + " nativeRejected=" + NativeRejected
            + " skippedNoKey=" + SkippedNoKey + " skippedNoIndex=" + SkippedNoIndex;
    }

    /// <summary>The offset between a row's position in its tier list and the index
    /// GetExpeditionData expects, chosen from 0, +1 and -1 by the most matching layouts;
    /// null when none matches.</summary>
    private static int? CalibrateBias(RundownDataBlock block, string key)
    {
        // Candidates are tried in the order 0, +1, -1, and only a strictly higher score replaces
        // the best, so ties go to the earlier candidate; for example, scores 3, 5, 5 pick +1.
        int[] candidates = { 0, 1, -1 };
        int bestBias = 0, best = 0;
        for (int c = 0; c < candidates.Length; c++)
        {
            int bias = candidates[c];
            // Only the first 8 rows of each tier are sampled, so a score is at most 40.
            int score = CountMatches(block, eRundownTier.TierA, block.TierA, bias, 8)
                      + CountMatches(block, eRundownTier.TierB, block.TierB, bias, 8)
                      + CountMatches(block, eRundownTier.TierC, block.TierC, bias, 8)
                      + CountMatches(block, eRundownTier.TierD, block.TierD, bias, 8)
                      + CountMatches(block, eRundownTier.TierE, block.TierE, bias, 8);
            if (score > best) { best = score; bestBias = bias; }
        }
        // With no match under any candidate the result is null, and EnumerateSectors skips the
        // block entirely.
        if (best <= 0)
        {
            Plugin.LogInfoOnce("index-bias-unknown-" + key,
                "rundown '" + key + "': native GetExpeditionData did not match any row with bias 0/+1/-1; the per-row index check is skipped for this block");
            return null;
        }
        // LogInfo is called on every enumeration pass, unlike the once-only message for a block
        // with no match.
        Plugin.LogInfo("rundown '" + key + "': native index bias=" + bestBias + " (" + best + " rows matched)");
        return bestBias;
    }

    /// <summary>How many of the first <paramref name="max"/> rows have a non-zero
    /// LevelLayoutData equal to that of the native lookup at row index + bias.</summary>
    private static int CountMatches(RundownDataBlock block, eRundownTier tier, Il2CppSystem.Collections.Generic.List<ExpeditionInTierData> rows, int bias, int max)
    {
        if (rows == null) return 0;
        int n;
        try { n = rows.Count; } catch (System.Exception) { return 0; }
        int hits = 0, limit = System.Math.Min(n, max);
        for (int i = 0; i < limit; i++)
        {
            ExpeditionInTierData row;
            try { row = rows[i]; } catch (System.Exception) { continue; }
            if (row == null) continue;
            // Lookup returns null for a negative index, so with bias -1 row 0 never scores; a
            // block with a single row per tier can score at most 0 under that candidate.
            var other = Lookup(block, tier, i + bias);
            if (other == null) continue;
            uint a, b;
            try { a = row.LevelLayoutData; b = other.LevelLayoutData; } catch (System.Exception) { continue; }
            // A LevelLayoutData of 0 is no identity evidence.
            if (a != 0u && a == b) hits++;
        }
        return hits;
    }

    /// <summary>
    /// Calls the block's GetExpeditionData. A null block or a negative index returns null without
    /// calling it, and an exception is warned once per tier and returns null.
    /// </summary>
    private static ExpeditionInTierData Lookup(RundownDataBlock block, eRundownTier tier, int index)
    {
        if (block == null || index < 0) return null;
        try
        {
            return block.GetExpeditionData(tier, index);
        }
        catch (System.Exception e)
        {
            Plugin.WarnOnce("expedition-lookup-" + tier, e);
            return null;
        }
    }

    /// <summary>
    /// Turns one tier's rows into RawLevel entries appended to raw in tier-list order. Unlock state
    /// comes from the manager's unlock entries matched by row pointer, then from entries whose
    /// index the native lookup confirms, then from the aggregated progression check. Each row is
    /// also checked against the native lookup at its index plus the bias and remembered in
    /// LevelRefs under its id.
    /// </summary>
    private static void Collect(RundownDataBlock block, Il2CppSystem.Collections.Generic.List<ExpeditionInTierData> tierData, eRundownTier tier, string rundownKey, List<RawLevel> raw, Tally tally, int bias)
    {
        if (tierData == null) return;
        int count;
        try { count = tierData.Count; }
        catch (System.Exception e) { Plugin.WarnOnce("tier-count", e); return; }
        // An empty tier returns before Tiers is counted, so tiers= counts only lists with rows.
        if (count <= 0) return;
        tally.Tiers++;
        // Unlock state from RundownManager.CreateUnlockDatas, keyed by the row's pointer
        // and, where the native lookup confirms the entry's index, by that index.
        var pointerUnlock = new Dictionary<nint, bool>();
        var indexUnlock = new Dictionary<int, bool>();
        int unlockRows = 0, unverifiedIndex = 0;
        try
        {
            var entries = RundownManager.CreateUnlockDatas(tierData, tier);
            if (entries != null)
                for (int i = 0; i < entries.Count; i++)
                {
                    var entry = entries[i];
                    if (entry == null) continue;
                    unlockRows++;
                    ExpeditionInTierData data = null;
                    try { data = entry.data; } catch (System.Exception) { }
                    // When two entries carry the same row pointer, the first entry's flag is kept.
                    if (data != null && !pointerUnlock.ContainsKey(data.Pointer))
                        pointerUnlock[data.Pointer] = entry.isUnlocked;
                    int entryIndex;
                    bool sameTier;
                    try
                    {
                        entryIndex = entry.expIndex;
                        sameTier = entry.tier == tier;
                    }
                    catch (System.Exception)
                    {
                        entryIndex = -1;
                        sameTier = false;
                    }
                    // An entry is keyed by index only when its tier matches, its index is
                    // non-negative, its data is readable and the native lookup agrees. A later
                    // verified entry with the same index overwrites an earlier one.
                    if (sameTier && entryIndex >= 0 && data != null)
                    {
                        var looked = Lookup(block, tier, entryIndex);
                        // Example: an entry claiming index 2 is kept only if Lookup at index 2
                        // returns the same object, or one with the same non-zero layout; otherwise
                        // it is counted as unverified and ignored.
                        bool matches = looked != null
                            && (looked.Pointer == data.Pointer
                                || data.LevelLayoutData != 0u && looked.LevelLayoutData == data.LevelLayoutData);
                        if (!matches) unverifiedIndex++;
                        else indexUnlock[entryIndex] = entry.isUnlocked;
                    }
                }
        }
        catch (System.Exception e)
        {
            Plugin.WarnOnce("unlock-datas-" + tier, e);
        }
        tally.UnlockRows += unlockRows;
        // Aggregated progression, used for CheckExpeditionUnlocked on rows the unlock data
        // did not cover.
        var prog = default(RundownManager.RundownProgData);
        bool haveProg = false;
        // The current rundown uses the current-rundown progression query, and any other block is
        // queried by its persistentID against RundownManager.RundownProgression.
        bool current = IsCurrentRundown(block, rundownKey);
        try
        {
            haveProg = current
                ? RundownManager.TryGetAggregatedProgressionDataForCurrentRundown(ref prog)
                : RundownManager.TryGetAggregatedProgressionDataForRundown(block.persistentID, RundownManager.RundownProgression, ref prog);
        }
        catch (System.Exception e)
        {
            Plugin.WarnOnce("progression-data", e);
        }
        int confirmed = 0, rejected = 0, merged = 0;
        for (int i = 0; i < count; i++)
        {
            ExpeditionInTierData row;
            try { row = tierData[i]; } catch (System.Exception e) { Plugin.WarnOnce("tier-row", e); continue; }
            if (row == null) continue;
            tally.Rows++;
            bool rowUnlocked;
            // Unlock precedence per row: the pointer match first, then the verified native index
            // (the row's index plus the bias), then progression, and locked when none applies.
            if (pointerUnlock.TryGetValue(row.Pointer, out var byPointer))
            {
                rowUnlocked = byPointer;
            }
            else if (indexUnlock.TryGetValue(i + bias, out var byIndex))
            {
                rowUnlocked = byIndex;
            }
            else
            {
                merged++;
                // Without progression data, or when the check throws, the row stays locked and is
                // counted under UnverifiedLocked.
                rowUnlocked = false;
                if (haveProg)
                {
                    try { rowUnlocked = RundownManager.CheckExpeditionUnlocked(row, tier, prog); }
                    catch (System.Exception e) { Plugin.WarnOnce("unlock-check", e); }
                }
                if (!haveProg || !rowUnlocked) tally.UnverifiedLocked++;
            }
            // The id is composed from the row's tier-list index i, not from the bias-shifted
            // native index.
            var level = Make(row, rundownKey, (int)tier, i, rowUnlocked);
            // The row's own tier-list index, shifted by the calibrated bias, must lead the
            // native lookup back to the same row (reference or layout identity).
            var nativeRow = Lookup(block, tier, i + bias);
            // A row whose LevelLayoutData is 0 is never confirmed, even when the lookup returns
            // the very same object. Example: with bias +1, row 3 is confirmed when Lookup at index
            // 4 is this row or shares its non-zero layout.
            bool nativeIndex = nativeRow != null
                && level.LevelLayoutData != 0u
                && (nativeRow.Pointer == row.Pointer
                    || nativeRow.LevelLayoutData == level.LevelLayoutData);
            // Rejected rows are still added to raw; the flag travels into LevelCatalog.Build,
            // which the warning below names as the place they are dropped as IndexMismatch.
            level.NativeIndexConfirmed = nativeIndex;
            if (nativeIndex) confirmed++; else rejected++;
            raw.Add(level);
            // LevelRefs maps the composed id back to this native row for the current pass.
            LevelRefs.Remember(level.Id, row);
        }
        tally.NativeConfirmed += confirmed;
        tally.NativeRejected += rejected;
        tally.Merged += merged;
        tally.UnlockIndexUnverified += unverifiedIndex;
        // The warning is issued once per tier and rundown key, with the rejected and total row
        // counts in its message.
        if (rejected > 0)
            Plugin.WarnOnce("index-check-" + tier + "-" + rundownKey, new System.InvalidOperationException(string.Concat(
                rundownKey, " ", tier.ToString(), ": ",
                rejected.ToString(),
                " of ", count.ToString(),
                " rows were dropped as DropReason.IndexMismatch - the native index lookup disagreed with the row's"
                + " own index; this is not the availability filter (Disabled / locked / single-player /"
                + " hidden / tier), which reports its own drop reason")));
    }

    /// <summary>
    /// Builds a RawLevel whose Id comes from LevelCatalog.ComposeId over key, tier and tier-list
    /// index. Identity fields are set before the native row is read, so a null row still yields a
    /// record that is Enabled and carries the given unlock flag. If reading the native fields
    /// throws partway, fields assigned before the failure keep their values and the rest keep their
    /// defaults.
    /// </summary>
    private static RawLevel Make(ExpeditionInTierData data, string rundownKey, int tier, int index, bool unlocked)
    {
        var level = new RawLevel
        {
            Id = LevelCatalog.ComposeId(rundownKey, tier, index),
            RundownKey = rundownKey,
            Tier = tier,
            Index = index,
            Enabled = true,
            Unlocked = unlocked
        };
        if (data == null) return level;
        try
        {
            level.LevelLayoutData = data.LevelLayoutData;
            level.Enabled = data.Enabled;
            level.HideOnLocked = data.HideOnLocked;
            level.IsSinglePlayer = data.IsSinglePlayer;
            var d = data.Descriptive;
            if (d != null)
            {
                level.PublicName = d.PublicName;
                level.Prefix = d.Prefix;
                level.SkipNumberInName = d.SkipExpNumberInName;
            }
        }
        catch (System.Exception e)
        {
            Plugin.WarnOnce("expedition-fields", e);
        }
        return level;
    }

}
