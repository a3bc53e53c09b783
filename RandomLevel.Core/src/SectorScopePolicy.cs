/*
 * Decides which sector's levels make up the random pool, then filters the level list to match.
 * Resolve reads a list of SectorCandidate snapshots plus an explicit and a last-trusted sector
 * key. It returns a SectorResolution naming the mode, the key, a reason string and whether
 * anything is playable. Apply takes that resolution and the full level list and returns the pool,
 * and Describe renders both for the log. ShouldMaterialize is a separate weighted coin flip.
 */
using System;
using System.Collections.Generic;

namespace RandomLevel.Core;

// One snapshot of what the pool sees for a sector. A null key represents the merged pool and is
// never treated as proof that any single sector holds levels.
public sealed class SectorCandidate
{
    public string Key;
    /// <summary>
    /// Playable is the count that decides usability; Raw is only carried into the log beside it, as
    /// Playable/Raw.
    /// </summary>
    public int Playable;
    public int Raw;
    public string Source;

    public SectorCandidate(string key, int playable, int raw, string source)
    {
        Key = key;
        Playable = playable;
        Raw = raw;
        Source = source ?? string.Empty;
    }

    // The only datum that can prove a sector worth scoping to.
    public bool Usable => !string.IsNullOrEmpty(Key) && Playable > 0;
}

// The one answer to "which levels are in the pool right now", made from plain data.
public readonly struct SectorResolution
{
    public readonly PoolScope Mode;
    public readonly string Key;
    public readonly string Reason;
    /// <summary>
    /// Usable is false whenever the resolved scope has no playable level, including an explicit
    /// sector that was chosen but is empty.
    /// </summary>
    public readonly bool Usable;

    public SectorResolution(PoolScope mode, string key, string reason, bool usable)
    {
        Mode = mode;
        Key = key;
        Reason = reason ?? string.Empty;
        Usable = usable;
    }

    public override string ToString()
        => "mode=" + Mode
           + " sector=" + (string.IsNullOrEmpty(Key) ? "<merged>" : Key)
           + " reason=" + Reason
           + " usable=" + Usable;
}

public static class SectorScopePolicy
{
    // Fixed strings so the log alone says exactly which branch decided the pool.
    public const string ReasonCurrent = "current-sector";
    public const string ReasonCurrentEmpty = "current-sector-selected-but-no-playable-level";
    public const string ReasonLastTrusted = "last-trusted-sector";
    public const string ReasonColdStart = "cold-start-first-playable-sector";
    public const string ReasonAll = "all-sectors-with-a-playable-level";
    public const string ReasonNone = "no-sector-has-a-playable-level";

    // Whether a re-press offers a fresh expedition is a probability. It scales with how large the
    // unread set is against what is already known to be playable.
    public static bool ShouldMaterialize(int unreadRings, int knownPlayable, float roll)
    {
        if (unreadRings <= 0)
        {
            return false;
        }

        // Example: 2 unread and 6 known gives 2/8 = 0.25, so rolls below 0.25 materialize. A
        // negative known count is treated as zero, which gives a chance of 1.
        float chance = (float)unreadRings / (unreadRings + Math.Max(0, knownPlayable));
        return roll < chance;
    }

    // A cold start picks the first usable single sector and exposes its key.
    public static SectorResolution Resolve(
        PoolScope mode,
        string explicitKey,
        string lastTrustedKey,
        IReadOnlyList<SectorCandidate> candidates)
    {
        // Whether any keyed candidate is usable decides the All-mode verdict and whether the
        // fallbacks below can succeed.
        bool anyUsable = false;
        if (candidates != null)
        {
            for (int i = 0; i < candidates.Count; i++)
            {
                if (candidates[i] != null && candidates[i].Usable)
                {
                    anyUsable = true;
                    break;
                }
            }
        }

        // All mode ignores both keys and resolves to the merged pool with a null key.
        if (mode == PoolScope.All)
        {
            return new SectorResolution(
                PoolScope.All,
                null,
                anyUsable ? ReasonAll : ReasonNone,
                anyUsable);
        }

        if (!string.IsNullOrEmpty(explicitKey))
        {
            // Trust the verdict on the explicit sector, never the last good sector, or an empty
            // current sector would silently resurrect the previous one.
            if (!IsUsable(candidates, explicitKey))
            {
                return new SectorResolution(
                    PoolScope.Single,
                    explicitKey,
                    ReasonCurrentEmpty,
                    false);
            }

            return new SectorResolution(PoolScope.Single, explicitKey, ReasonCurrent, true);
        }

        // Without an explicit key and with no usable candidate, the last-trusted key is not
        // consulted at all.
        if (!anyUsable)
        {
            return new SectorResolution(PoolScope.Single, null, ReasonNone, false);
        }

        if (IsUsable(candidates, lastTrustedKey))
        {
            return new SectorResolution(
                PoolScope.Single,
                lastTrustedKey,
                ReasonLastTrusted,
                true);
        }

        // The loop keeps scanning, but only the first usable key is kept. Example: candidates are
        // a keyless one with 5, B with 0, C with 3 and D with 2, and last-trusted is B. B is not
        // usable, so C is picked.
        string first = null;
        for (int i = 0; i < candidates.Count; i++)
        {
            SectorCandidate candidate = candidates[i];
            if (candidate != null && candidate.Usable && first == null)
            {
                first = candidate.Key;
            }
        }

        return new SectorResolution(PoolScope.Single, first, ReasonColdStart, first != null);
    }

    public static bool IsUsable(IReadOnlyList<SectorCandidate> candidates, string key)
    {
        if (string.IsNullOrEmpty(key) || candidates == null)
        {
            return false;
        }

        for (int i = 0; i < candidates.Count; i++)
        {
            SectorCandidate candidate = candidates[i];
            // A duplicated key counts as usable if any one of its entries has playable levels.
            if (candidate != null
                && candidate.Usable
                && string.Equals(candidate.Key, key, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    // The one filter the pool goes through. Order is preserved and duplicates dropped, so the
    // shuffle stays deterministic for a given pool.
    public static List<PlayableLevel> Apply(List<PlayableLevel> levels, SectorResolution scope)
    {
        var result = new List<PlayableLevel>();
        if (levels == null)
        {
            return result;
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < levels.Count; i++)
        {
            PlayableLevel level = levels[i];
            if (level == null)
            {
                continue;
            }

            // In Single mode only levels whose RundownKey equals the scope key ordinally pass; All
            // mode keeps every non-null level.
            if (scope.Mode == PoolScope.Single
                && !string.Equals(level.RundownKey, scope.Key, StringComparison.Ordinal))
            {
                continue;
            }

            // The first level with a given Id wins; later ones with the same Id are dropped even
            // if they differ otherwise.
            if (!seen.Add(level.Id))
            {
                continue;
            }

            result.Add(level);
        }

        return result;
    }

    // Aggregate-count form for the summary log, listed in candidate order.
    public static string Describe(SectorResolution scope, IReadOnlyList<SectorCandidate> candidates)
    {
        string sectors = string.Empty;
        if (candidates != null)
        {
            for (int i = 0; i < candidates.Count; i++)
            {
                SectorCandidate candidate = candidates[i];
                if (candidate == null)
                {
                    continue;
                }

                if (sectors.Length > 0) sectors += ", ";
                // An example entry is C=3/5, for sector C with 3 playable out of 5 raw. Keyless
                // candidates print as <no-key>, and null entries are skipped.
                sectors += (string.IsNullOrEmpty(candidate.Key) ? "<no-key>" : candidate.Key)
                           + "=" + candidate.Playable + "/" + candidate.Raw;
            }
        }

        return scope.ToString() + " sectors=[" + sectors + "]";
    }
}
