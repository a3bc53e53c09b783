using System.IO;
using System.Linq;
using SNetwork;
using Xunit;
using static RandomLevel.Plugin.Tests.PluginHost;

namespace RandomLevel.Plugin.Tests;

/// <summary>The refusals, timeouts, cancellations and rebuilds the jobs rest on.</summary>
[Collection("plugin")]
public sealed class ErrorPathTests
{
    [Fact]
    public void RefusedPressesFlashTheirReasonThenTheLabelReturns()
    {
        // The test expects a Tiers = D pool on Local_1 to leave nothing to draw, so the press is
        // refused and its caption shows the reason.
        using var host = new PluginHost("[Pool]", "Tiers = D");
        Click("Ring_Local_1");
        Click(Select);
        Assert.Equal("无可用行动数据", Caption(Select));
        // After 31 frames the flashed reason has given way to the button's label again.
        host.Frames(31);
        Assert.Equal("随机关卡", Caption(Select));

        // Joining a lobby as a non-master member gives a second refusal with a different reason.
        StandInGame.JoinLobby();
        host.Frames(2);
        Click(Select);
        Assert.Equal("仅房主可更改行动", Caption(Select));
        // Neither refused press set an expedition.
        Assert.Null(RundownManager.ActiveExpedition);
    }

    [Fact]
    public void APressWhileOneIsPendingIsBusyAndASwitchedOffPressIsRefused()
    {
        using var host = new PluginHost();
        Click(Select);
        Assert.Equal("正在切换分区…", Caption(Select));
        // A second press while the first job is still pending shows a different caption and does
        // not start another job.
        Click(Select);
        Assert.Equal("正在确认…", Caption(Select));

        // Turning Enabled off in the saved .cfg shows up only in the log: the next press is
        // refused as switched off.
        File.WriteAllLines(host.ConfigPath, File.ReadAllLines(host.ConfigPath).Select(line => line == "Enabled = true" ? "Enabled = false" : line));
        Click(Select);
        Assert.Contains("press refused (RundownSelect): switched off", host.Log.ToString());
    }

    [Fact]
    public void AChangeTheGameNeverConfirmsTimesOutWithoutTouchingHistory()
    {
        using var host = new PluginHost("[Pool]", "Tiers = B");
        host.HostOn("Ring_Local_1", "Icon_A1");
        // A no-op callback stands in for the game's change handler, so the change is never
        // confirmed.
        RundownPage.m_expeditionWindow.m_changeExpeditionButton.SetOnBtnPressCallback(new Il2CppSystem.Action<int>(_ => { }));
        Click(Lobby);
        Assert.Equal("已发送…", Caption(Lobby));
        // After 105 frames the wait has timed out; the level is requeued, no history file exists
        // and A1 stays active.
        host.Frames(105);
        Assert.Equal("未生效，请重试", Caption(Lobby));
        Assert.Contains("level requeued, history untouched", host.Log.ToString());
        Assert.False(File.Exists(host.HistoryPath));
        Assert.Equal("Local_1 A1", Active());
    }

    [Fact]
    public void AWindowShowingAnotherLevelCancelsTheHostWait()
    {
        using var host = new PluginHost("[Pool]", "Tiers = B");
        Click("Ring_Local_1");
        // Disabling the host button keeps the plug-in waiting to create the lobby.
        RundownPage.m_expeditionWindow.m_hostButton.enabled = false;
        Click(Select);
        Assert.Equal("正在创建大厅…", Caption(Select));
        // Opening the window on another level cancels that wait, and one frame later no lobby
        // exists.
        Click("Icon_A1");
        host.Frames(1);
        Assert.Equal("已选择；未创建大厅", Caption(Select));
        Assert.False(SNet.IsInLobby);
    }

    [Fact]
    public void ADestroyedCloneIsRebuiltOnTheNextPageEvent()
    {
        using var host = new PluginHost();
        // Destroy takes effect only at the end of a frame, so one frame must pass before the
        // button is gone.
        UnityEngine.Object.Destroy(Button(Select).gameObject);
        host.Frames(1);
        Assert.Null(Button(Select));
        // A page event such as a resolution change rebuilds the missing entry.
        RundownPage.OnResolutionChange();
        Assert.Equal("随机关卡", Caption(Select));
        Assert.NotNull(Button(Select));
    }
}
