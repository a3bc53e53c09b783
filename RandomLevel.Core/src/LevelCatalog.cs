/*
 * Filters the game's raw level rows into a sorted list of playable levels, and keeps a bounded,
 * most-recent-first history of level ids that round-trips through plain text. Build passes each
 * row through an ordered series of gates, records each rejection in a CatalogReport, builds
 * display names, and sorts survivors by tier, index and id. LevelHistory stands apart from the
 * catalog: Record moves an id to the front and trims to capacity, and ToText and FromText write
 * and read the same line format.
 */
using System.Collections.Generic;
using System.Text;

namespace RandomLevel.Core;

/// <summary>
/// Builds the playable list from the game's own catalog rows, applying the availability
/// and filter rules.
/// </summary>
public static class LevelCatalog
{
    /// <summary>
    /// Builds the playable list. Every dropped row is reported with a reason, so a
    /// list that comes up short of the game's pool is never silent.
    /// </summary>
    public static List<PlayableLevel> Build(IEnumerable<RawLevel> raw, Options options,
                                            CatalogReport report)
    {
        // Null options or a null report fall back to fresh defaults. A report created here is
        // thrown away on return, so drop reasons reach the caller only through a report it passed
        // in.
        options = options ?? new Options();
        report = report ?? new CatalogReport();

        var result = new List<PlayableLevel>();
        // Ordinal comparison, so ids that differ only in case are separate rows.
        var seen = new HashSet<string>(System.StringComparer.Ordinal);
        // A null source returns an empty list without touching the report.
        if (raw == null)
        {
            return result;
        }

        foreach (RawLevel level in raw)
        {
            if (level == null)
            {
                continue;
            }
            // Raw counts every non-null row, including rows dropped later; null rows are skipped
            // and not counted.
            report.Raw++;
            // A row without its own id gets a composed one. Example: key R1, tier 2, index 0 gives
            // "R1|2|0".
            string id = level.Id ?? ComposeId(level.RundownKey, level.Tier, level.Index);

            // A negative index is dropped before the duplicate check, so it never claims its id.
            if (level.Index < 0)
            {
                report.Drop(DropReason.InvalidIndex, id);
                continue;
            }
            // One row per id: later rows with the same id are dropped.
            if (!seen.Add(id))
            {
                report.Drop(DropReason.Duplicate, id);
                continue;
            }
            if (!level.Enabled)
            {
                report.Drop(DropReason.Disabled, id);
                continue;
            }
            // Rows with a layout of 0 are never offered, whatever their lock state.
            if (level.LevelLayoutData == 0)
            {
                report.Drop(DropReason.NoLayout, id);
                continue;
            }
            // HideOnLocked implies locked, so it is judged before the Locked switch.
            if (level.HideOnLocked && !level.Unlocked)
            {
                report.Drop(DropReason.Hidden, id);
                continue;
            }
            // Locked rows that are not hidden are kept only when IncludeLocked is set.
            if (!level.Unlocked && !options.IncludeLocked)
            {
                report.Drop(DropReason.Locked, id);
                continue;
            }
            // The single-player filter applies only in a lobby; outside one, single-player rows
            // pass.
            if (options.InLobby && level.IsSinglePlayer && !options.IncludeSinglePlayer)
            {
                report.Drop(DropReason.SinglePlayer, id);
                continue;
            }
            // A row whose native index was not confirmed is dropped even when every other gate
            // passed.
            if (!level.NativeIndexConfirmed)
            {
                report.Drop(DropReason.IndexMismatch, id);
                continue;
            }
            // The tier filter runs last. A tier outside 1 to 5 is always dropped here, even with
            // an empty filter.
            if (!TierAllowed(options.Tiers, level.Tier))
            {
                report.Drop(DropReason.TierFiltered, id);
                continue;
            }

            result.Add(new PlayableLevel
            {
                Id = id,
                RundownKey = level.RundownKey,
                Tier = level.Tier,
                Index = level.Index,
                LevelLayoutData = level.LevelLayoutData,
                DisplayName = DisplayName(level),
            });
        }

        // Survivors are sorted here, so the returned list never keeps the source order.
        result.Sort(Compare);
        return result;
    }

    public static void Sort(List<PlayableLevel> levels)
    {
        if (levels != null)
        {
            levels.Sort(Compare);
        }
    }

    /// <summary>The stable id for one native row.</summary>
    public static string ComposeId(string rundownKey, int tier, int index)
    {
        // A null key becomes "?", so rows without a key still get ids that differ by tier and
        // index.
        return (rundownKey ?? "?") + "|" + tier + "|" + index;
    }

    /// <summary>
    /// Prefix + (index+1) unless SkipNumberInName, trimmed, then joined with the public
    /// name.
    /// </summary>
    public static string DisplayName(RawLevel level)
    {
        if (level == null)
        {
            return string.Empty;
        }
        string prefix = level.Prefix ?? string.Empty;
        // Example: prefix "A", index 0 and public name "Name" give "A1 Name". With
        // SkipNumberInName the result is "A Name". A blank prefix with the number skipped leaves
        // only the public name.
        string number = level.SkipNumberInName ? string.Empty : (level.Index + 1).ToString();
        // Only the prefix-and-number part is trimmed; the public name is joined exactly as read.
        string composed = (prefix + number).Trim();
        string publicName = level.PublicName ?? string.Empty;
        if (composed.Length == 0)
        {
            return publicName;
        }
        if (publicName.Length == 0)
        {
            return composed;
        }
        return composed + " " + publicName;
    }

    /// <summary>
    /// Interprets a tier-filter string such as "ABCDE". An empty or null filter allows
    /// every tier.
    /// </summary>
    public static bool TierAllowed(string tiers, int tier)
    {
        if (tier < 1 || tier > 5)
        {
            return false;
        }
        if (string.IsNullOrEmpty(tiers))
        {
            return true;
        }
        // Tier 1 maps to 'A' and tier 5 to 'E'. Letters match case-insensitively and other
        // characters are ignored. Example: filter "bd" with tier 4 matches on 'd'.
        char wanted = (char)('A' + tier - 1);
        for (int i = 0; i < tiers.Length; i++)
        {
            if (char.ToUpperInvariant(tiers[i]) == wanted)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Tier, then index; the id breaks ties.</summary>
    private static int Compare(PlayableLevel x, PlayableLevel y)
    {
        int byTier = x.Tier.CompareTo(y.Tier);
        if (byTier != 0)
        {
            return byTier;
        }
        int byIndex = x.Index.CompareTo(y.Index);
        if (byIndex != 0)
        {
            return byIndex;
        }
        // The ordinal id comparison makes the order total for distinct ids, so the unstable
        // List.Sort gives the same result whatever the input order.
        return string.CompareOrdinal(x.Id, y.Id);
    }

    /// <summary>
    /// Defaults: locked and single-player rows are excluded, the lobby flag is off, and all five
    /// tiers are allowed.
    /// </summary>
    public sealed class Options
    {
        /// <summary>Include locked rows that are not hidden on locked.</summary>
        public bool IncludeLocked;
        public bool IncludeSinglePlayer;
        public bool InLobby;
        /// <summary>Tier filter such as "ABCDE"; empty/null allows every tier.</summary>
        public string Tiers = "ABCDE";
    }
}

/// <summary>
/// An ordered, bounded record of the levels this app produced (most recent first).
///
/// Re-recording an id moves it to the front; the oldest entries fall off past the
/// capacity.
/// </summary>
public sealed class LevelHistory
{
    /// <summary>
    /// Index 0 holds the newest id. Ids are unique under ordinal comparison, because Record removes
    /// any earlier copy.
    /// </summary>
    private readonly List<string> _entries = new List<string>();
    private int _capacity;

    public LevelHistory(int capacity)
    {
        // A capacity below 1 is raised to 1, so the newest id is always kept.
        _capacity = System.Math.Max(1, capacity);
    }

    public int Count => _entries.Count;

    public IReadOnlyList<string> Entries => _entries;

    public void SetCapacity(int capacity)
    {
        _capacity = System.Math.Max(1, capacity);
        // Shrinking drops the oldest entries, from the end of the list, straight away.
        while (_entries.Count > _capacity)
        {
            _entries.RemoveAt(_entries.Count - 1);
        }
    }

    public void Record(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return;
        }
        // Re-recording an id moves it to the front instead of duplicating it.
        _entries.RemoveAll(existing => string.Equals(existing, id, System.StringComparison.Ordinal));
        _entries.Insert(0, id);
        // Example: capacity 3 and entries [b,a,c]; Record(a) gives [a,b,c], and Record(d) then
        // gives [d,a,b].
        while (_entries.Count > _capacity)
        {
            _entries.RemoveAt(_entries.Count - 1);
        }
    }

    /// <summary>
    /// List.Contains on strings uses default equality, which is ordinal, matching Record.
    /// </summary>
    public bool Contains(string id) => _entries.Contains(id);

    public string MostRecent => _entries.Count == 0 ? null : _entries[0];

    /// <summary>Line-oriented text: one id per line, most recent first.</summary>
    public string ToText()
    {
        var builder = new StringBuilder();
        // The header starts with '#', so FromText skips it when reading the text back.
        builder.AppendLine("# RandomLevel history (most recent first). Written only after the game confirmed a change.");
        for (int i = 0; i < _entries.Count; i++)
        {
            builder.AppendLine(_entries[i]);
        }
        return builder.ToString();
    }

    /// <summary>Parses <see cref="ToText"/> output. Empty and comment lines are skipped.</summary>
    public static LevelHistory FromText(string text, int capacity)
    {
        var history = new LevelHistory(capacity);
        if (string.IsNullOrEmpty(text))
        {
            return history;
        }
        // Windows, old Mac and Unix line endings are all split the same way.
        string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var parsed = new List<string>();
        foreach (string raw in lines)
        {
            // Lines are trimmed, so surrounding spaces are lost, and a line starting with '#'
            // after trimming is a comment.
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }
            parsed.Add(line);
        }
        // Record oldest-first so the newest id ends up first.
        for (int i = parsed.Count - 1; i >= 0; i--)
        {
            // Going through Record collapses duplicates onto their newest position. If the file
            // holds more ids than the capacity, its oldest lines are the ones dropped.
            history.Record(parsed[i]);
        }
        return history;
    }
}

/// <summary>One catalog row as read from the native accessors.</summary>
public sealed class RawLevel
{
    public string Id;
    public string RundownKey;
    public int Tier;
    public int Index;
    public uint LevelLayoutData;
    public string PublicName;
    public string Prefix;
    public bool SkipNumberInName;
    public bool Unlocked;
    public bool HideOnLocked;
    public bool IsSinglePlayer;
    public uint ExpeditionBlockId;
    /// <summary>
    /// Rows default to enabled and index-confirmed, so a reader that leaves these unset lets the
    /// row pass both gates.
    /// </summary>
    public bool Enabled = true;
    public bool NativeIndexConfirmed = true;
}

/// <summary>A level that passed every availability gate.</summary>
public sealed class PlayableLevel
{
    public string Id;
    public string RundownKey;
    public int Tier;
    public int Index;
    public uint LevelLayoutData;
    public string DisplayName;

    /// <summary>
    /// A tier outside 1 to 5 shows as "?".
    /// </summary>
    public string TierLetter => (Tier >= 1 && Tier <= 5) ? ((char)('A' + Tier - 1)).ToString() : "?";

    public string ShortLabel
    {
        get
        {
            // Example: tier 3, index 0 and display name "X" give "C1 · X". The number is formatted
            // with the invariant culture.
            string number = (Index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            string name = string.IsNullOrEmpty(DisplayName) ? string.Empty : " · " + DisplayName;
            return TierLetter + number + name;
        }
    }

    public override string ToString() => Id + " (" + ShortLabel + ")";
}

/// <summary>Raw rows, survivors, and why the rest were dropped.</summary>
public sealed class CatalogReport
{
    public readonly List<string> Notes = new List<string>();
    public int Raw;
    public int Dropped;

    public void Drop(DropReason reason, string id)
    {
        Dropped++;
        // Only the first 64 notes are kept, but Dropped counts every drop, so Summary can show
        // more drops than notes.
        if (Notes.Count < 64)
        {
            Notes.Add("drop " + reason + ": " + id);
        }
    }

    public string Summary()
    {
        if (Notes.Count == 0)
        {
            // With no notes, nothing was dropped, since every drop adds a note until 64 exist.
            return "raw=" + Raw + " dropped=0";
        }
        var builder = new StringBuilder("raw=" + Raw + " dropped=" + Dropped + " [");
        builder.Append(string.Join("; ", Notes));
        builder.Append(']');
        return builder.ToString();
    }
}
