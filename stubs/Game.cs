// Stand-in for the game's global managers: the network session and lobby (SNet), the game-state
// manager, the main menu layer with its pages, the rundown manager (keys, unlock data, the active
// expedition), and StandInGame, the stand-in-only handle a host uses to start and drive it.
using System;
using System.Collections.Generic;
using CellMenu;
using GameData;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SNetwork;
using UnityEngine;

namespace SNetwork
{
    public enum SNet_CoreType
    {
        None = 0,
        Steam = 1,
    }

    public class SNet_LobbyIdentifier : Il2CppObjectBase
    {
        public ulong ID;
    }

    public class SNet_Lobby : Il2CppObjectBase
    {
        public SNet_LobbyIdentifier Identifier;
    }

    public static class SNet
    {
        private static ulong _lastRoomId = 109775240000000000UL;

        public static SNet_Lobby Lobby { get; private set; }
        public static bool IsInLobby => Lobby != null;
        public static bool IsMaster { get; private set; }
        public static SNet_CoreType CoreType { get; private set; }
        public static bool IsOnline => CoreType != SNet_CoreType.None;
        public static bool IsReplicationSetup => CoreType != SNet_CoreType.None;

        /// <summary>Stand-in only: a lobby with a new room id, hosted here or joined as a member.</summary>
        public static void CreateLobby(bool asMaster)
        {
            Lobby = new SNet_Lobby { Identifier = new SNet_LobbyIdentifier { ID = ++_lastRoomId } };
            IsMaster = asMaster;
        }

        public static void LeaveLobby()
        {
            Lobby = null;
            IsMaster = false;
        }

        /// <summary>Stand-in only: the lobby's host changes to (or away from) this player.</summary>
        public static void SetMaster(bool master) => IsMaster = master && IsInLobby;

        internal static void Reset()
        {
            LeaveLobby();
            CoreType = SNet_CoreType.Steam;
        }
    }
}

namespace Globals
{
    public static class Global
    {
        /// <summary>The persistent id of the locally loaded rundown; 0 while none is loaded.</summary>
        public static uint RundownIdToLoad;
    }
}

public enum eGameStateName
{
    NoLobby,
    Offline,
    Lobby,
    Generating,
    ReadyToStopElevatorRide,
    StopElevatorRide,
    ReadyToStartLevel,
    InLevel,
    Slim,
    CaptureRecall,
    AfterLevel,
    ExpeditionSuccess,
    ExpeditionFail,
    ExpeditionAbort,
}

public enum eCM_MenuPage
{
    None = 0,
    Rundown = 8,
    Loadout = 13,
}

public enum GuiAnchor
{
    TopLeft,
    TopCenter,
    TopRight,
    MiddleLeft,
    MiddleCenter,
    MiddleRight,
    BottomLeft,
    BottomCenter,
    BottomRight,
}

public enum eRundownKey
{
    None = 0,
    Local = 5,
}

public class GameStateManager : Il2CppObjectBase
{
    public static GameStateManager Current { get; internal set; }

    public static Il2CppSystem.Action<eGameStateName, eGameStateName> OnGameStateChanged;

    public eGameStateName m_currentStateName;

    /// <summary>Moves the game to another state and tells the subscribers.</summary>
    public static void ChangeState(eGameStateName next)
    {
        eGameStateName previous = Current.m_currentStateName;
        Current.m_currentStateName = next;
        OnGameStateChanged?.Invoke(previous, next);
    }
}

public class MainMenuGuiLayer : Il2CppObjectBase
{
    internal readonly GameObject Root;

    internal MainMenuGuiLayer()
    {
        Root = new GameObject("MainMenuGuiLayer", true);
        ((RectTransform)Root.transform).sizeDelta = new Vector2(1920f, 1080f);
        PageRundownNew = Page<CM_PageRundown_New>("CM_PageRundown_New");
        PageLoadout = Page<CM_PageLoadout>("CM_PageLoadout");
    }

    public static MainMenuGuiLayer Current { get; internal set; }

    public CM_PageRundown_New PageRundownNew { get; }

    public CM_PageLoadout PageLoadout { get; }

    public eCM_MenuPage m_currentPageEnum;

    private T Page<T>(string name) where T : CM_PageBase
    {
        var page = new GameObject(name, true);
        page.transform.SetParent(Root.transform, false);
        ((RectTransform)page.transform).sizeDelta = new Vector2(1920f, 1080f);
        page.SetActive(false);
        return page.AddComponent<T>();
    }

    /// <summary>Hides the shown page and shows another, setting it up on its first showing.</summary>
    public void ChangePage(eCM_MenuPage page, bool doAnimations)
    {
        if (page == m_currentPageEnum) return;
        if (m_currentPageEnum == eCM_MenuPage.Rundown) PageRundownNew.SetPageActive(false);
        if (m_currentPageEnum == eCM_MenuPage.Loadout) PageLoadout.SetPageActive(false);
        m_currentPageEnum = page;
        if (page == eCM_MenuPage.Rundown)
        {
            if (!PageRundownNew.IsSetup) PageRundownNew.Setup(this);
            PageRundownNew.SetPageActive(true);
        }
        if (page == eCM_MenuPage.Loadout)
        {
            if (!PageLoadout.IsSetup) PageLoadout.Setup(this);
            PageLoadout.SetPageActive(true);
        }
    }

    /// <summary>Clones a GameObject with its children and components under a parent, placed at
    /// the given anchor and position.</summary>
    public RectTransformComp AddRectComp(GameObject source, GuiAnchor anchor, Vector2 position, Transform parent)
    {
        GameObject copy = source.CloneUnder(parent);
        var rect = (RectTransform)copy.transform;
        var point = new Vector2((int)anchor % 3 * 0.5f, 1f - (int)anchor / 3 * 0.5f);
        rect.anchorMin = point;
        rect.anchorMax = point;
        rect.localPosition = new Vector3(position.x, position.y, 0f);
        return copy.GetComponent<RectTransformComp>();
    }
}

public class pRundownKey : Il2CppObjectBase
{
    public string data;
}

public struct pActiveExpedition
{
    public eRundownTier tier;
    public int expeditionIndex;
    public pRundownKey rundownKey;
}

public class ExpeditionUnlockData : Il2CppObjectBase
{
    public ExpeditionInTierData data;
    public bool isUnlocked;
    public int expIndex;
    public eRundownTier tier;
}

/// <summary>The player's progression; the game reads it when the first rundown is loaded.</summary>
public class RundownProgression : Il2CppObjectBase
{
}

public class RundownManager : Il2CppObjectBase
{
    private static ExpeditionInTierData _active;
    private static eRundownTier _activeTier;
    private static int _activeIndex;
    private static string _activeKey;

    public struct RundownProgData
    {
        public uint rundownId;
    }

    public static RundownManager Current { get; internal set; }

    public Il2CppSystem.Collections.Generic.Dictionary<uint, RundownDataBlock> m_parsedRundownDatas =
        new Il2CppSystem.Collections.Generic.Dictionary<uint, RundownDataBlock>();

    /// <summary>The key of the locally loaded rundown.</summary>
    public static string ActiveRundownKey { get; private set; }

    public static ExpeditionInTierData ActiveExpedition => _active;

    public static string ActiveExpeditionUniqueKey =>
        _active == null ? null : _activeKey + "_" + _activeTier + "_" + _activeIndex;

    public static RundownProgression RundownProgression { get; private set; }

    internal static void Reset()
    {
        Current = new RundownManager();
        foreach (var block in RundownDataBlock.Blocks) Current.m_parsedRundownDatas[block.persistentID] = block;
        ActiveRundownKey = null;
        RundownProgression = null;
        Globals.Global.RundownIdToLoad = 0;
        _active = null;
        _activeTier = 0;
        _activeIndex = 0;
        _activeKey = null;
    }

    /// <summary>Loads a rundown locally, and with it the player's progression.</summary>
    internal static void LoadRundown(RundownDataBlock block)
    {
        Globals.Global.RundownIdToLoad = block.persistentID;
        ActiveRundownKey = GetLocalRundownKey(block.persistentID);
        RundownProgression = RundownProgression ?? new RundownProgression();
    }

    internal static void SetActive(string key, eRundownTier tier, int index, ExpeditionInTierData data)
    {
        _activeKey = key;
        _activeTier = tier;
        _activeIndex = index;
        _active = data;
    }

    public static pActiveExpedition GetActiveExpeditionData() => new pActiveExpedition
    {
        tier = _activeTier,
        expeditionIndex = _activeIndex,
        rundownKey = new pRundownKey { data = _activeKey },
    };

    public static string GetLocalRundownKey(uint id) => "Local_" + id;

    public static string GetLocalRundownKey(RundownDataBlock block) => block == null ? null : GetLocalRundownKey(block.persistentID);

    public static bool TryGetIdFromLocalRundownKey(string key, out uint id)
    {
        id = 0;
        return key != null && key.StartsWith("Local_", StringComparison.Ordinal) && uint.TryParse(key.Substring(6), out id);
    }

    public static bool TryGetRundownDataBlock(string key, out RundownDataBlock block)
    {
        block = TryGetIdFromLocalRundownKey(key, out uint id) ? RundownDataBlock.Find(id) : null;
        return block != null;
    }

    /// <summary>The lobby's master selects an expedition of a local rundown block; the locally
    /// loaded rundown stays as it was.</summary>
    public static void MasterSelectActiveExpedition(eRundownKey rundownKey, eRundownTier tier, int expIndex, string uniqueKey, uint rundownId)
    {
        if (!SNet.IsInLobby || !SNet.IsMaster || rundownKey != eRundownKey.Local) return;
        ExpeditionInTierData data = RundownDataBlock.Find(rundownId)?.GetExpeditionData(tier, expIndex);
        if (data != null) SetActive(GetLocalRundownKey(rundownId), tier, expIndex, data);
    }

    /// <summary>The unlock state of a tier's rows; null while no progression is loaded.</summary>
    public static Il2CppSystem.Collections.Generic.List<ExpeditionUnlockData> CreateUnlockDatas(
        Il2CppSystem.Collections.Generic.List<ExpeditionInTierData> rows, eRundownTier tier)
    {
        if (RundownProgression == null || rows == null) return null;
        var entries = new Il2CppSystem.Collections.Generic.List<ExpeditionUnlockData>();
        for (int i = 0; i < rows.Count; i++)
        {
            entries.Add(new ExpeditionUnlockData { data = rows[i], isUnlocked = !rows[i].Locked, expIndex = i, tier = tier });
        }
        return entries;
    }

    public static bool TryGetAggregatedProgressionDataForCurrentRundown(ref RundownProgData data) =>
        TryGetAggregatedProgressionDataForRundown(Globals.Global.RundownIdToLoad, RundownProgression, ref data);

    public static bool TryGetAggregatedProgressionDataForRundown(uint rundownId, RundownProgression progression, ref RundownProgData data)
    {
        if (progression == null || RundownDataBlock.Find(rundownId) == null) return false;
        data = new RundownProgData { rundownId = rundownId };
        return true;
    }

    public static bool CheckExpeditionUnlocked(ExpeditionInTierData expedition, eRundownTier tier, RundownProgData data) =>
        expedition != null && data.rundownId != 0 && !expedition.Locked;
}

/// <summary>
/// Stand-in only: the handle a host (the example program, the tests) uses to start the stand-in
/// game from a data file and to act in it as a player would.
/// </summary>
public static class StandInGame
{
    /// <summary>A fresh game: the data file's rundowns, no lobby, state NoLobby, no page shown.</summary>
    public static void Boot(string dataFile)
    {
        EngineLoop.Reset();
        RundownDataBlock.LoadFile(dataFile);
        SNet.Reset();
        RundownManager.Reset();
        GameStateManager.Current = new GameStateManager();
        GameStateManager.OnGameStateChanged = null;
        MainMenuGuiLayer.Current = new MainMenuGuiLayer();
    }

    public static void ShowPage(eCM_MenuPage page) => MainMenuGuiLayer.Current.ChangePage(page, true);

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++) EngineLoop.RunFrame();
    }

    /// <summary>The drawn buttons of the menu, in tree order.</summary>
    public static CM_Item[] Buttons() => MainMenuGuiLayer.Current.Root.GetComponentsInChildren<CM_Item>(false);

    /// <summary>Clicks the drawn button whose GameObject has this name; false when none took the click.</summary>
    public static bool Click(string name)
    {
        foreach (CM_Item item in Buttons())
        {
            if (item.gameObject.name == name) return item.Click();
        }
        return false;
    }

    /// <summary>Joins another player's lobby as a member.</summary>
    public static void JoinLobby()
    {
        SNet.CreateLobby(false);
        GameStateManager.ChangeState(eGameStateName.Lobby);
    }

    /// <summary>Leaves the lobby for the rundown page.</summary>
    public static void LeaveLobby()
    {
        SNet.LeaveLobby();
        GameStateManager.ChangeState(eGameStateName.NoLobby);
        ShowPage(eCM_MenuPage.Rundown);
    }
}
