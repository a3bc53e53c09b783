using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CellMenu;
using HarmonyLib;
using SNetwork;
using Xunit;
using static RandomLevel.Plugin.Tests.PluginHost;

namespace RandomLevel.Plugin.Tests;

/// <summary>One test a job, each through the plug-in loaded into the stand-in game.</summary>
[Collection("plugin")]
public sealed class JobTests
{
    [Fact]
    public void LoadWritesTheConfigAndInstallsHooksThatUnloadRemoves()
    {
        // The Setup method is looked up before loading, so its patches can be checked both after
        // Load and after Unload.
        var setup = typeof(CM_PageRundown_New).GetMethod(nameof(CM_PageRundown_New.Setup));
        using var host = new PluginHost();
        string config = File.ReadAllText(host.ConfigPath);
        Assert.Contains("ButtonLabel = 随机关卡", config);
        Assert.Contains("Scope = Single", config);
        Assert.Contains("HistoryCapacity = 32", config);
        Assert.Contains("## 所有入口共用的按钮文字。修改后立即生效。", config);
        Assert.Contains(Harmony.GetPatchInfo(setup).Postfixes, patch => patch.owner == "SelroTra.RandomLevel");
        Assert.NotNull(GameStateManager.OnGameStateChanged);
        Assert.Contains("Random Level 1.0.4 loaded", host.Log.ToString());

        // Unload is followed by one frame so that destroyed buttons are gone; once Harmony has
        // removed the patches, the patch info may be null, hence the empty fallback.
        host.Plugin.Unload();
        host.Frames(1);
        Assert.Empty(Harmony.GetPatchInfo(setup)?.Postfixes ?? Enumerable.Empty<Patch>());
        Assert.Null(GameStateManager.OnGameStateChanged);
        Assert.Null(Button(Select));
    }

    [Fact]
    public void TheRundownEntryTakesAFreeRowAboveTheSelectRowInTheMenuOnly()
    {
        using var host = new PluginHost();
        CM_Item entry = Button(Select);
        Assert.Equal("随机关卡", Caption(Select));
        // Boxes are read as left, bottom, right, top: the entry shares SelectRundownButton's left
        // edge, and its bottom is at or above that button's top.
        float[] box = BoxOf(entry), select = BoxOf(Button("SelectRundownButton"));
        Assert.Equal(select[0], box[0]);
        Assert.True(box[1] >= select[3]);
        // No other drawn button may overlap the entry's box.
        Assert.DoesNotContain(StandInGame.Buttons(), other => other != entry && Overlap(BoxOf(other), box));
        // The entry is registered in the page's item list, which is matched by native Pointer
        // rather than by wrapper identity.
        Assert.Contains(Enumerable.Range(0, RundownPage.m_allItems.Length), i => RundownPage.m_allItems[i].Pointer == entry.Pointer);
        // With the default settings only the select entry is drawn; the matchmake slot stays
        // empty.
        Assert.Null(Button(Matchmake));

        // Entering a level removes the entry within one frame.
        GameStateManager.ChangeState(eGameStateName.InLevel);
        host.Frames(1);
        Assert.Null(Button(Select));
    }

    [Fact]
    public void TheMatchmakeSlotTakesThePageWhenOnlyItIsSwitchedOn()
    {
        // With the select entry switched off, the matchmake entry is drawn on MatchmakeAllButton's
        // left edge and overlaps nothing.
        using var host = new PluginHost("[General]", "RundownSelectButtonEnabled = false");
        Assert.Null(Button(Select));
        float[] box = BoxOf(Button(Matchmake)), matchmake = BoxOf(Button("MatchmakeAllButton"));
        Assert.Equal(matchmake[0], box[0]);
        Assert.DoesNotContain(StandInGame.Buttons(), other => other.gameObject.name != Matchmake && Overlap(BoxOf(other), box));
    }

    [Fact]
    public void TheLobbyEntryStandsRightOfTheDeployButtonForTheHost()
    {
        using var host = new PluginHost();
        host.HostOn("Ring_Local_1", "Icon_A1");
        // The lobby entry starts at or right of the deploy button's right edge and shares its
        // bottom edge.
        float[] box = BoxOf(Button(Lobby)), drop = BoxOf(Button("DropButton"));
        Assert.True(box[0] >= drop[2]);
        Assert.Equal(drop[1], box[1]);
        Assert.Equal("随机关卡", Caption(Lobby));
    }

    [Fact]
    public void AMenuPressHostsALobbyOnTheDrawnLevel()
    {
        using var host = new PluginHost("[Pool]", "Tiers = B");
        Click("Ring_Local_1");
        Click(Select);
        // Ten frames give the lobby time to be created; the drawn level must be B1 or B2 of
        // Local_1, and the menu then shows Loadout.
        host.Frames(10);
        Assert.True(SNet.IsInLobby && SNet.IsMaster);
        Assert.Matches("^Local_1 B[12]$", Active());
        Assert.Equal(eCM_MenuPage.Loadout, MainMenuGuiLayer.Current.m_currentPageEnum);
        Assert.Equal("已创建大厅", Caption(Select));
    }

    [Fact]
    public void WithoutAutoCreateLobbyAMenuPressOnlySelectsTheLevel()
    {
        using var host = new PluginHost("[General]", "AutoCreateLobby = false", "[Pool]", "Tiers = B");
        Click("Ring_Local_1");
        Click(Select);
        host.Frames(2);
        Assert.False(SNet.IsInLobby);
        // With AutoCreateLobby off, the press only sets the window to tier B and no lobby is
        // created.
        Assert.Equal(GameData.eRundownTier.TierB, RundownPage.m_expeditionWindow.m_tier);
        Assert.Equal("已选择（未创建大厅）", Caption(Select));
    }

    [Fact]
    public void ALobbyHostPressChangesTheExpeditionInPlace()
    {
        // Under Scope = All, the assertions expect the C draw to land in Local_2, reported as a
        // SWITCH, while the active rundown key stays Local_1.
        using var host = new PluginHost("[Pool]", "Tiers = C", "Scope = All");
        host.HostOn("Ring_Local_1", "Icon_A1");
        Click(Lobby);
        Assert.Matches("^Local_2 C[12]$", Active());
        Assert.Equal("Local_1", RundownManager.ActiveRundownKey);
        Assert.Contains("SWITCH confirmed", host.Log.ToString());
        Assert.Equal("已更换", Caption(Lobby));

        // Save waits until the log shows the new tiers; the second press then stays in Local_1 and
        // is logged as a CHANGE.
        host.Save("Tiers", "B", () => host.Log.ToString().Contains("tiers=B scope"));
        Click(Lobby);
        Assert.Matches("^Local_1 B[12]$", Active());
        Assert.Contains("CHANGE confirmed", host.Log.ToString());
    }

    [Fact]
    public void APressForAnotherSectorOpensTheSelectionStagePressesItsRingAndApplies()
    {
        using var host = new PluginHost("[General]", "AutoCreateLobby = false", "[Pool]", "Tiers = C", "Scope = All");
        Click("Ring_Local_1");
        Click(Select);
        // Five frames let the plug-in open the selection stage, press rundown 2's ring and apply
        // the level.
        host.Frames(5);
        Assert.Equal(2u, RundownPage.m_currentRundownData.persistentID);
        Assert.Equal("Local_2", RundownPage.m_expeditionWindow.m_rundownKey);
        Assert.Equal("已选择（未创建大厅）", Caption(Select));
    }

    [Fact]
    public void AColdStartPressesASectorRingFirstThenDrawsInsideIt()
    {
        using var host = new PluginHost("[General]", "AutoCreateLobby = false");
        Click(Select);
        // A cold start picks a sector ring during the click itself; the draw inside that ring
        // follows within three frames.
        Assert.NotNull(RundownPage.m_currentRundownData);
        host.Frames(3);
        Assert.Equal("Local_" + RundownPage.m_currentRundownData.persistentID, RundownPage.m_expeditionWindow.m_rundownKey);
        Assert.Contains("cold start drew", host.Log.ToString());
        Assert.Equal("已选择（未创建大厅）", Caption(Select));
    }

    [Fact]
    public void ASavedConfigRelabelsAndSwitchesAnEntryOffWithoutARestart()
    {
        using var host = new PluginHost();
        host.Save("ButtonLabel", "换一关", () => Caption(Select) == "换一关");
        Assert.Equal("换一关", Caption(Select));
        // Switching the select entry off brings up the matchmake entry, which already carries the
        // new label.
        host.Save("RundownSelectButtonEnabled", "false", () => Button(Select) == null);
        Assert.Null(Button(Select));
        Assert.Equal("换一关", Caption(Matchmake));
    }

    [Fact]
    public void AppliedLevelsAreWrittenToTheHistoryAndAvoidedAfterARestart()
    {
        // This test uses its own folder rather than a PluginHost, because each run is a separate
        // process reading the same .cfg and history file.
        string folder = Path.Combine(Path.GetTempPath(), "rl-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.WriteAllLines(Path.Combine(folder, "SelroTra.RandomLevel.cfg"), new[] { "[General]", "AutoCreateLobby = false", "[Pool]", "Tiers = B" });
        string history = Path.Combine(folder, "SelroTra.RandomLevel.history.txt");
        RunExample(folder);
        string[] first = File.ReadAllLines(history).Where(line => !line.StartsWith("#")).ToArray();
        RunExample(folder);
        string[] second = File.ReadAllLines(history).Where(line => !line.StartsWith("#")).ToArray();
        Directory.Delete(folder, true);

        // Lines in the history file are key|tier|index, where tier B is 2 and the index is 0 or 1,
        // for example "Local_1|2|0".
        Assert.Matches("^Local_1\\|2\\|[01]$", Assert.Single(first));
        Assert.Equal(2, second.Length);
        // The second run's level is written first and differs from the first run's, for example
        // ["Local_1|2|1", "Local_1|2|0"].
        Assert.Equal(first[0], second[1]);
        Assert.NotEqual(second[0], second[1]);
    }

    /// <summary>
    /// Runs Example.dll on rundowns.json with the config folder, feeds it a short script on stdin,
    /// and expects "press applied" in its output.
    /// </summary>
    private static void RunExample(string configFolder)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "rundowns.json"));
        start.ArgumentList.Add(configFolder);
        using var example = Process.Start(start);
        example.StandardInput.Write("click Ring_Local_1\nclick " + Select + "\nframes 2\nquit\n");
        // Closing stdin ends the script input, and the output is read in full before WaitForExit
        // so that a full pipe cannot block the child process.
        example.StandardInput.Close();
        string output = example.StandardOutput.ReadToEnd();
        Assert.True(example.WaitForExit(60000));
        Assert.Contains("press applied", output);
    }

    [Fact]
    public void EntriesFollowStateAndHostChanges()
    {
        using var host = new PluginHost();
        // A non-master lobby member gets no lobby entry; once the player becomes master, the entry
        // appears within six frames, and entering a level removes it.
        StandInGame.JoinLobby();
        StandInGame.ShowPage(eCM_MenuPage.Loadout);
        host.Frames(2);
        Assert.Null(Button(Lobby));
        SNet.SetMaster(true);
        host.Frames(6);
        Assert.NotNull(Button(Lobby));
        GameStateManager.ChangeState(eGameStateName.InLevel);
        host.Frames(1);
        Assert.Null(Button(Lobby));
    }
}
