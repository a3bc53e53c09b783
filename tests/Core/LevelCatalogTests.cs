/*
 * Checks LevelCatalog.Build, which turns raw rows into sorted PlayableLevel entries and writes one
 * note per dropped row to a CatalogReport. Also covers DisplayName and the LevelHistory recent-id
 * list. Row makes a row that passes with default options, so each test only breaks the fields it
 * studies.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace RandomLevel.Core.Tests;

public class LevelCatalogTests
{
    private static RawLevel Row(string id, int tier = 1, int index = 0) => new RawLevel
    {
        Id = id, RundownKey = "R", Tier = tier, Index = index, LevelLayoutData = 7, Unlocked = true,
    };

    private static List<string> Notes(LevelCatalog.Options options, params RawLevel[] rows)
    {
        var report = new CatalogReport();
        LevelCatalog.Build(rows, options, report);
        return report.Notes;
    }

    [Theory]
    [InlineData("disabled", "drop Disabled: x")]
    [InlineData("nolayout", "drop NoLayout: x")]
    [InlineData("hidden", "drop Hidden: x")]
    [InlineData("hiddenIncluded", "drop Hidden: x")]
    [InlineData("locked", "drop Locked: x")]
    [InlineData("single", "drop SinglePlayer: x")]
    [InlineData("unconfirmed", "drop IndexMismatch: x")]
    [InlineData("tier6", "drop TierFiltered: x")]
    [InlineData("tierC", "drop TierFiltered: x")]
    public void EachGateDropsItsRowWithItsReason(string gate, string note)
    {
        // Each case breaks its gate and also a later one, so the single note shows which is
        // checked first: Disabled, NoLayout, Hidden, Locked, SinglePlayer, IndexMismatch,
        // TierFiltered. IncludeLocked does not rescue a hidden locked row. Tier 6 is filtered with
        // an empty tier string, and tier 3 with abd.
        RawLevel row = Row("x", tier: gate == "tier6" ? 6 : 3);
        var options = new LevelCatalog.Options { InLobby = true, Tiers = gate == "tierC" ? "abd" : "" };
        switch (gate)
        {
            case "disabled": row.Enabled = false; row.LevelLayoutData = 0; break;
            case "nolayout": row.LevelLayoutData = 0; row.Unlocked = false; break;
            case "hidden": row.HideOnLocked = true; row.Unlocked = false; break;
            case "hiddenIncluded":
                row.HideOnLocked = true; row.Unlocked = false; options.IncludeLocked = true; break;
            case "locked": row.Unlocked = false; row.IsSinglePlayer = true; break;
            case "single": row.IsSinglePlayer = true; row.NativeIndexConfirmed = false; break;
            case "unconfirmed": row.NativeIndexConfirmed = false; row.Tier = 9; break;
        }
        Assert.Equal(new[] { note }, Notes(options, row));
    }

    [Fact]
    public void OptionalRowsPassWhenTheirSwitchAllowsThem()
    {
        RawLevel locked = Row("l");
        locked.Unlocked = false;
        RawLevel single = Row("s", index: 1);
        single.IsSinglePlayer = true;
        RawLevel hiddenButUnlocked = Row("h", index: 2);
        hiddenButUnlocked.HideOnLocked = true;
        var rows = new[] { locked, single, hiddenButUnlocked };

        Assert.Empty(Notes(new LevelCatalog.Options { IncludeLocked = true, InLobby = true, IncludeSinglePlayer = true }, rows));
        // Outside a lobby the single-player filter does not apply.
        Assert.Equal(new[] { "drop Locked: l" }, Notes(new LevelCatalog.Options(), rows));
        // With tier string a and no lobby, these tier-1 rows all pass.
        Assert.Empty(Notes(new LevelCatalog.Options { IncludeLocked = true, Tiers = "a" }, rows));
    }

    [Fact]
    public void DuplicatesDropLaterRowsButANegativeIndexNeverClaimsAnId()
    {
        RawLevel negative = Row("x", index: -1);
        RawLevel disabled = Row("y");
        disabled.Enabled = false;
        var report = new CatalogReport();
        List<PlayableLevel> levels = LevelCatalog.Build(
            new[] { negative, Row("x", 1, 4), Row("x", 1, 5), disabled, Row("y"), null, Row("Y") },
            null, report);

        // Y (index 0) sorts before x (index 4), and Y and y are distinct ids. The index -1 row
        // does not claim x, so the index-4 row keeps it. The disabled y does claim its id, so the
        // enabled y after it is dropped as a duplicate.
        Assert.Equal(new[] { "Y", "x" }, levels.Select(l => l.Id));
        Assert.Equal(4, levels[1].Index);
        Assert.Equal(new[] { "drop InvalidIndex: x", "drop Duplicate: x", "drop Disabled: y", "drop Duplicate: y" }, report.Notes);
        // The null entry is not counted: seven entries give Raw 6.
        Assert.Equal(6, report.Raw);
        Assert.Equal(4, report.Dropped);
    }

    [Fact]
    public void SurvivorsGetComposedIdsAndAreSortedByTierIndexThenId()
    {
        RawLevel keyless = Row(null, 2, 0);
        keyless.RundownKey = null;
        RawLevel composed = Row(null, 1, 3);
        List<PlayableLevel> levels = LevelCatalog.Build(
            new[] { keyless, Row("b", 1, 3), composed, Row("z", 1, 0) }, new LevelCatalog.Options(), null);

        // An id-less row gets key|tier|index, with ? for a missing key. R|1|3 and b tie on tier
        // and index and sort with uppercase first. Null rows, options and report are accepted.
        Assert.Equal(new[] { "z", "R|1|3", "b", "?|2|0" }, levels.Select(l => l.Id));
        Assert.Empty(LevelCatalog.Build(null, null, null));
    }

    [Theory]
    [InlineData("A", false, "Name", "A1 Name")]
    [InlineData("A", true, "Name", "A Name")]
    [InlineData(" ", true, "Name", "Name")]
    [InlineData(" B ", false, " Name ", "B 1  Name ")]
    [InlineData(null, false, null, "1")]
    public void DisplayNameJoinsTrimmedPrefixAndNumberWithPublicName(string? prefix, bool skip, string? name, string expected)
    {
        var row = new RawLevel { Prefix = prefix, SkipNumberInName = skip, PublicName = name, Index = 0 };
        // The number is Index + 1 and is joined to the prefix without a space (A1). That part is
        // trimmed, then the name is added after one space and left untrimmed, giving B 1  Name
        // with its trailing space. A null name adds nothing.
        Assert.Equal(expected, LevelCatalog.DisplayName(row));
        Assert.Equal(expected, LevelCatalog.Build(new[] { Row("x") }.Select(r =>
        {
            r.Prefix = prefix; r.SkipNumberInName = skip; r.PublicName = name; return r;
        }), null, null)[0].DisplayName);
    }

    [Fact]
    public void HistoryRecordMovesToFrontAndTrimsTheOldest()
    {
        var history = new LevelHistory(3);
        foreach (string id in new[] { "c", "a", "b", "a", "", null, "d" })
        {
            history.Record(id);
        }
        // Traced: c; a c; b a c; a b c (a moves to the front); empty and null are ignored; d
        // pushes out c.
        Assert.Equal(new[] { "d", "a", "b" }, history.Entries);
        Assert.False(history.Contains("c"));

        // A capacity of 0 still keeps the newest entry.
        history.SetCapacity(0);
        Assert.Equal(new[] { "d" }, history.Entries);
        history.Record("A");
        Assert.Equal(new[] { "A" }, history.Entries);
    }

    [Fact]
    public void HistoryTextRoundTripsAndParsingCollapsesDuplicatesAndDropsOldest()
    {
        var history = new LevelHistory(5);
        history.Record("old");
        history.Record("R|1|0");
        history.Record("new");
        LevelHistory back = LevelHistory.FromText(history.ToText(), 5);
        Assert.Equal(history.Entries, back.Entries);

        string text = "# header\r\n  n1  \r\n\r\n#c\rn2\nn1\nn3\nn4\n";
        // Lines split on \r\n, \r or \n, are trimmed, and blank or #-prefixed lines are skipped;
        // the repeated n1 collapses. The first lines are kept, so capacity 2 yields n1 and n2.
        Assert.Equal(new[] { "n1", "n2" }, LevelHistory.FromText(text, 2).Entries);
        Assert.Equal(new[] { "n1", "n2", "n3", "n4" }, LevelHistory.FromText(text, 9).Entries);
        Assert.Equal(0, LevelHistory.FromText(null, 3).Count);
    }
}
