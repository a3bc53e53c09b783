// The host's part: loads the plug-in the way the loader does, into the stand-in game, then reads
// typed commands, one a line, that act in the game as a player would (see the README).
using System;
using System.IO;
using BepInEx;
using CellMenu;
using SelroTra.RandomLevel;
using SNetwork;
using UnityEngine;

string dataFile = args.Length > 0 ? args[0] : Path.Combine("example", "rundowns.json");
string configPath = args.Length > 1 ? args[1] : Path.Combine(".", "BepInEx", "config");

StandInGame.Boot(dataFile);
Directory.CreateDirectory(configPath);
Paths.ConfigPath = configPath;
var plugin = new Plugin();
plugin.Load();
StandInGame.ShowPage(eCM_MenuPage.Rundown);

string line;
while ((line = Console.ReadLine()) != null)
{
    // Splitting into at most two parts keeps a multi-word argument whole, so "click Play now"
    // gives command "click" and argument "Play now".
    string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    string argument = words.Length > 1 ? words[1].Trim() : string.Empty;
    // A blank line yields no words and maps to the empty case, which does nothing.
    switch (words.Length == 0 ? string.Empty : words[0])
    {
        case "":
            break;
        case "page":
            // Only the argument "lobby" opens the loadout page; any other argument, including
            // none, opens the rundown page.
            StandInGame.ShowPage(argument == "lobby" ? eCM_MenuPage.Loadout : eCM_MenuPage.Rundown);
            break;
        case "click":
            Console.WriteLine(StandInGame.Click(argument) ? "> clicked " + argument : "> no drawn, enabled button named " + argument);
            break;
        case "frames":
            StandInGame.Frames(int.Parse(argument));
            break;
        case "state":
            // The argument must be an eGameStateName member name, since Enum.Parse matches it by
            // name.
            GameStateManager.ChangeState(Enum.Parse<eGameStateName>(argument));
            break;
        case "join":
            StandInGame.JoinLobby();
            break;
        case "leave":
            StandInGame.LeaveLobby();
            break;
        case "promote":
            SNet.SetMaster(true);
            break;
        case "show":
            Show();
            break;
        case "quit":
            plugin.Unload();
            return;
        default:
            Console.WriteLine("> unknown command: " + words[0]);
            break;
    }
}
plugin.Unload();

static void Show()
{
    var layer = MainMenuGuiLayer.Current;
    Console.WriteLine("> page " + layer.m_currentPageEnum + " (" + (int)layer.m_currentPageEnum + ")");
    foreach (CM_Item item in StandInGame.Buttons())
    {
        var rect = item.RectTrans.rect;
        // The rect's corners are in the item's local space, so TransformPoint turns them into
        // world positions for the printed box.
        Vector3 min = item.transform.TransformPoint(new Vector3(rect.xMin, rect.yMin, 0f));
        Vector3 max = item.transform.TransformPoint(new Vector3(rect.xMax, rect.yMax, 0f));
        var texts = item.GetTexts();
        Console.WriteLine("> button " + item.gameObject.name + " '" + (texts.Length > 0 ? texts[0].text : string.Empty) + "' enabled="
            + item.ButtonEnabled + " box=(" + min.x + ", " + min.y + ", " + max.x + ", " + max.y + ")");
    }
    var window = layer.PageRundownNew.m_expeditionWindow;
    // The window prints "<empty>" when either the window or its data is null.
    Console.WriteLine("> window " + (window?.m_data == null ? "<empty>" : window.m_rundownKey + " " + window.m_tier + " #" + window.m_expIndex + " '" + window.m_data.Descriptive.PublicName + "'"));
    var active = RundownManager.GetActiveExpeditionData();
    Console.WriteLine("> active " + (RundownManager.ActiveExpedition == null ? "<none>" : active.rundownKey.data + " " + active.tier + " #" + active.expeditionIndex + " '" + RundownManager.ActiveExpedition.Descriptive.PublicName + "'")
        + " loaded=" + (RundownManager.ActiveRundownKey ?? "<none>"));
    Console.WriteLine("> lobby in=" + SNet.IsInLobby + " master=" + SNet.IsMaster + " room=" + (SNet.Lobby?.Identifier.ID.ToString() ?? "<none>")
        + " state=" + GameStateManager.Current.m_currentStateName);
}
