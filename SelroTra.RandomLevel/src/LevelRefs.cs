/*
 * Stores level settings in one static map keyed by identifier, which Remember fills, Get reads and
 * Clear empties.
 */
using System;
using System.Collections.Generic;
using GameData;

namespace SelroTra.RandomLevel;

internal static class LevelRefs
{
    /// <summary>
    /// Ordinal keys are case-sensitive, so "A1" and "a1" are separate entries.
    /// </summary>
    private static readonly Dictionary<string, ExpeditionInTierData> ById =
        new Dictionary<string, ExpeditionInTierData>(StringComparer.Ordinal);

    internal static void Clear() => ById.Clear();

    internal static void Remember(string id, ExpeditionInTierData data)
    {
        if (string.IsNullOrEmpty(id) || data == null)
            return;
        // A repeated id replaces the earlier settings.
        ById[id] = data;
    }

    internal static ExpeditionInTierData Get(string id)
    {
        if (string.IsNullOrEmpty(id))
            return null;
        return ById.TryGetValue(id, out var r) ? r : null;
    }
}
