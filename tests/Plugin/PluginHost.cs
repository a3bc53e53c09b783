using System;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using CellMenu;
using UnityEngine;
using Xunit;

namespace RandomLevel.Plugin.Tests;

/// <summary>The plug-in's state is static, so its tests run one at a time.</summary>
[CollectionDefinition("plugin", DisableParallelization = true)]
public sealed class PluginCollection
{
}

/// <summary>
/// Loads the plug-in into a fresh stand-in game the way the example host does: a config folder in
/// a temporary directory (optionally with a .cfg written first), `new Plugin().Load()`, the
/// rundown page shown and a few frames run. Dispose unloads it.
/// </summary>
public sealed class PluginHost : IDisposable
{
    public const string Select = "RandomLevel_RundownSelectEntry";
    public const string Matchmake = "RandomLevel_RundownMatchmakeEntry";
    public const string Lobby = "RandomLevel_LobbyEntry";

    public readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "rl-" + Guid.NewGuid().ToString("N"));
    public readonly StringWriter Log = new StringWriter();
    public readonly SelroTra.RandomLevel.Plugin Plugin;
    private readonly TextWriter _console = Console.Out;

    public PluginHost(params string[] settings)
    {
        StandInGame.Boot(Path.Combine(AppContext.BaseDirectory, "rundowns.json"));
        Directory.CreateDirectory(ConfigFolder);
        Paths.ConfigPath = ConfigFolder;
        if (settings.Length > 0) File.WriteAllLines(ConfigPath, settings);
        Console.SetOut(Log);
        Plugin = new SelroTra.RandomLevel.Plugin();
        Plugin.Load();
        StandInGame.ShowPage(eCM_MenuPage.Rundown);
        Frames(3);
    }

    public string ConfigPath => Path.Combine(ConfigFolder, "SelroTra.RandomLevel.cfg");

    public string HistoryPath => Path.Combine(ConfigFolder, "SelroTra.RandomLevel.history.txt");

    public static CM_PageRundown_New RundownPage => MainMenuGuiLayer.Current.PageRundownNew;

    public void Frames(int count) => StandInGame.Frames(count);

    /// <summary>The drawn button with this GameObject name, or null.</summary>
    public static CM_Item Button(string name) => StandInGame.Buttons().FirstOrDefault(item => item.gameObject.name == name);

    /// <summary>The caption of the button with this name, drawn or not, on any page.</summary>
    public static string Caption(string name) => MainMenuGuiLayer.Current.PageRundownNew.transform.parent.gameObject
        .GetComponentsInChildren<CM_Item>(true).FirstOrDefault(item => item.gameObject.name == name)?.GetTexts()[0].text;

    /// <summary>The button's box in world space: left, bottom, right, top.</summary>
    public static float[] BoxOf(CM_Item item)
    {
        var rect = item.RectTrans.rect;
        Vector3 min = item.transform.TransformPoint(new Vector3(rect.xMin, rect.yMin, 0f));
        Vector3 max = item.transform.TransformPoint(new Vector3(rect.xMax, rect.yMax, 0f));
        return new[] { min.x, min.y, max.x, max.y };
    }

    public static bool Overlap(float[] a, float[] b) => a[0] < b[2] && b[0] < a[2] && a[1] < b[3] && b[1] < a[3];

    public static void Click(string name) => Assert.True(StandInGame.Click(name), "no drawn button " + name);

    /// <summary>Selects a rundown ring and hosts one of its levels through the game's own buttons.</summary>
    public void HostOn(string ring, string icon)
    {
        Click(ring);
        Click(icon);
        Click("HostButton");
        Frames(3);
    }

    /// <summary>Rewrites one setting in the saved .cfg and runs frames until the plug-in applied it.</summary>
    public void Save(string key, string value, Func<bool> applied)
    {
        Thread.Sleep(300);
        string[] lines = File.ReadAllLines(ConfigPath);
        File.WriteAllLines(ConfigPath, lines.Select(line => line.StartsWith(key + " =") ? key + " = " + value : line));
        for (int i = 0; i < 100 && !applied(); i++)
        {
            Thread.Sleep(20);
            Frames(1);
        }
    }

    /// <summary>The active expedition's packet key, tier letter and index, as "Local_1 B1".</summary>
    public static string Active()
    {
        var active = RundownManager.GetActiveExpeditionData();
        return RundownManager.ActiveExpedition == null ? null
            : active.rundownKey.data + " " + "ABCDE"[(int)active.tier - 1] + (active.expeditionIndex + 1);
    }

    public void Dispose()
    {
        Plugin.Unload();
        Frames(1);
        Console.SetOut(_console);
        Directory.Delete(ConfigFolder, true);
    }
}
