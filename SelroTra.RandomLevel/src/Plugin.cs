/*
 * Binds every setting, installs Harmony postfixes on the rundown and loadout pages, and passes
 * their setup, activation and resolution events to RundownEntry, LobbyEntry and Entries.
 * GameStateProbe reads game and network state for the entry checks. Load works in a fixed order:
 * bind config, patch, install the pump, subscribe to game-state changes, then watch the config
 * file. Unload undoes those steps, each inside its own guard. A config edit reaches the game when
 * the watcher queues ApplyConfigFromDisk on MainThreadQueue, which the setup and activation
 * postfixes drain before touching entries. All logging goes through static helpers on Instance,
 * and the once-only helpers share the Reported set.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using RandomLevel.Core;
using Il2CppInterop.Runtime;
using SNetwork;
using UnityEngine;

namespace SelroTra.RandomLevel
{
    /// <summary>
    /// BepInEx entry. Registers the config, hooks the page entries (at most once), and subscribes to
    /// <c>GameStateManager.OnGameStateChanged</c> so entries appear/disappear across state
    /// transitions. Fully reversible via <see cref="Unload"/>.
    ///
    /// Hot reload: the plugin watches its own config file for external saves and applies
    /// them on the first main-thread frame 250 ms after the save.
    /// </summary>
    [BepInPlugin(PluginInfo.Guid, PluginInfo.Name, PluginInfo.Version)]
    public sealed class Plugin : BasePlugin
    {
        /// <summary>
        /// Null means no patches are installed. ApplyPatches checks it so patching happens at most
        /// once per load, and Unload clears it whether or not unpatching succeeded.
        /// </summary>
        private static Harmony _harmony;
        /// <summary>
        /// Holds the converted Il2Cpp delegate so UnsubscribeStateChanged can remove the very
        /// instance that was added. It is null when subscribing failed or after unsubscribing.
        /// </summary>
        private Il2CppSystem.Action<eGameStateName, eGameStateName> _stateHandler;
        /// <summary>
        /// Null while no watcher runs: the directory was absent, creating it threw, or
        /// StopConfigWatcher ran.
        /// </summary>
        private FileSystemWatcher _watcher;
        /// <summary>
        /// UTC ticks of the last accepted reload, read and written through Interlocked. It starts
        /// at zero, so the first ApplyConfigFromDisk call always passes the 250 ms check.
        /// </summary>
        private static long _lastReloadTicks;

        /// <summary>
        /// Set first thing in Load and cleared at the end of Unload. While it is null, LogInfo,
        /// LogWarning, WarnOnce and ReloadConfig do nothing, and ConfigPath falls back to its
        /// relative path.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// These entries stay null until Load binds them. Readers use .Value at the moment of use,
        /// so a Config.Reload changes what every later read sees without rebinding.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> ButtonLabel;
        /// <summary>
        /// Deprecated (kept only so old config files still load): the settings-page entry was
        /// removed in 1.0.3, so this switch no longer produces anything.
        /// </summary>
        internal static ConfigEntry<bool> SettingsButtonEnabled;
        internal static ConfigEntry<bool> RundownSelectButtonEnabled;
        internal static ConfigEntry<bool> RundownMatchmakeButtonEnabled;
        internal static ConfigEntry<bool> LobbyButtonEnabled;
        internal static ConfigEntry<bool> AutoCreateLobby;
        internal static ConfigEntry<string> Tiers;
        internal static ConfigEntry<string> Scope;
        internal static ConfigEntry<bool> IncludeLocked;
        internal static ConfigEntry<bool> IncludeSinglePlayer;
        internal static ConfigEntry<int> AvoidRecent;
        internal static ConfigEntry<bool> PersistHistory;
        internal static ConfigEntry<int> HistoryCapacity;

        /// <summary>
        /// Builds a new EntrySwitches from the current values on every read, so callers always see
        /// the latest reload. It dereferences four entries and must only be read after Load has
        /// bound them.
        /// </summary>
        internal static EntrySwitches Switches
        {
            get
            {
                return new EntrySwitches(
                    Enabled.Value,
                    RundownSelectButtonEnabled.Value,
                    RundownMatchmakeButtonEnabled.Value,
                    LobbyButtonEnabled.Value);
            }
        }
        /// <summary>
        /// Only the text "all" gives PoolScope.All, after trimming and ignoring case. A null entry,
        /// an empty value, "Single" or any other text gives Single. For example, " ALL " gives All,
        /// and "Al" gives Single.
        /// </summary>
        internal static PoolScope ScopeMode
        {
            get
            {
                string raw = Scope == null ? null : Scope.Value;
                return !string.IsNullOrEmpty(raw)
                    && string.Equals(raw.Trim(), "all", StringComparison.OrdinalIgnoreCase)
                    ? PoolScope.All
                    : PoolScope.Single;
            }
        }
        /// <summary>
        /// With Instance set, this is Paths.ConfigPath joined with the file name. Before Load or
        /// after Unload it is a fixed relative path. StartConfigWatcher spells the same file name
        /// separately, so a rename must change both places.
        /// </summary>
        internal static string ConfigPath
        {
            get
            {
                return Instance != null
                    ? Path.Combine(Paths.ConfigPath, "SelroTra.RandomLevel.cfg")
                    : "BepInEx/config/SelroTra.RandomLevel.cfg";
            }
        }
        /// <summary>
        /// Unlike ConfigPath, this does not check Instance and always builds the path under
        /// Paths.ConfigPath.
        /// </summary>
        internal static string HistoryPath
        {
            get
            {
                return Path.Combine(Paths.ConfigPath, "SelroTra.RandomLevel.history.txt");
            }
        }

        /// <summary>
        /// Config must be bound before ApplyPatches runs, because the postfixes, Switches and the
        /// log line below all read the entries.
        /// </summary>
        public override void Load()
        {
            Instance = this;

            // Bind returns the entry with the value from the file when the key exists. Otherwise
            // it uses the default given here, and the description is written alongside it.
            Enabled = Config.Bind(
                "General", "Enabled", true,
                "总开关。关闭后所有入口都隐藏且不可点，游戏与原版一致。"
                + "修改后立即生效（自动热重载），无需重启；重新打开时各入口自己的开关保持原样。");
            ButtonLabel = Config.Bind(
                "General", "ButtonLabel", "随机关卡",
                "所有入口共用的按钮文字。修改后立即生效。");
            // Besides its existing note, this value is only read in this file to echo it in the
            // load and reload log lines.
            SettingsButtonEnabled = Config.Bind(
                "General", "SettingsButtonEnabled", true,
                "已废弃：1.0.3 起删除设置页入口，此键仅为了兼容旧配置文件而保留，任何取值都不会再生成按钮。");
            RundownSelectButtonEnabled = Config.Bind(
                "General", "RundownSelectButtonEnabled", true,
                "是否注入“选择行动”页面（行动页）“选择行动”按钮正上方一行的入口。修改后立即生效。");
            RundownMatchmakeButtonEnabled = Config.Bind(
                "General", "RundownMatchmakeButtonEnabled", true,
                "是否注入“选择行动”界面里匹配行（MATCHMAKE DISABLED）正上方一行的入口。修改后立即生效。");
            LobbyButtonEnabled = Config.Bind(
                "General", "LobbyButtonEnabled", true,
                "是否注入大厅页（“准备好笼梯投放”右侧）的入口。修改后立即生效。");
            AutoCreateLobby = Config.Bind(
                "General", "AutoCreateLobby", true,
                "地图页按下入口后，选中关卡就调用游戏自己的建房按钮（“创建大厅”），不必再手动点一次。"
                + "关闭后只选中关卡，回执“已选择（未创建大厅）”，建房仍由玩家自己按游戏按钮。"
                + "修改后立即生效。");
            Tiers = Config.Bind(
                "Pool", "Tiers", "ABCDE",
                "允许抽到的层级，字母 A-E 的任意组合；留空等同 ABCDE。");
            // AcceptableValueList limits the stored value to Single or All. ScopeMode still
            // compares case-insensitively and trims, so odd stored text falls back to Single.
            Scope = Config.Bind(
                "Pool", "Scope", "Single",
                new ConfigDescription(
                    "抽取范围。Single=只在当前分区内随机（地图/大厅只认当前分区；"
                    + "选择分区页尚未选定时用上次可信分区，冷启动则先挑一个有合法候选的可用分区，再在其中抽关）。"
                    + "All=合并全部可用分区的池子。修改后立即生效。",
                    new AcceptableValueList<string>(
                        "Single", "All")));
            IncludeLocked = Config.Bind(
                "Pool", "IncludeLocked", false,
                "是否把尚未解锁的关卡也放进抽取池。默认关闭（只抽可玩关卡）。"
                + "标记为 HideOnLocked 的关卡永远不抽。");
            IncludeSinglePlayer = Config.Bind(
                "Pool", "IncludeSinglePlayer", false,
                "大厅内是否把单人专用关卡放进抽取池。默认关闭。");
            AvoidRecent = Config.Bind(
                "Bag", "AvoidRecent", 8,
                "洗牌袋换新一圈时，避开最近已生效的 N 个关卡，避免刚打完又抽到同一关。"
                + "0 表示只保证一圈内不重复。");
            PersistHistory = Config.Bind(
                "Bag", "PersistHistory", true,
                "把已生效的关卡历史写到 BepInEx/config/SelroTra.RandomLevel.history.txt，"
                + "重启游戏后仍然不会马上重复。");
            HistoryCapacity = Config.Bind(
                "Bag", "HistoryCapacity", 32,
                "历史记录上限（条）。修改后立即生效。");

            // Patches go in before Pump.Install because the page-update postfix calls Pump.Tick.
            // The state subscription and watcher come last, since both can call into Entries and
            // Picker straight away.
            ApplyPatches();
            Pump.Install();
            SubscribeStateChanged();
            StartConfigWatcher();
            // The last part of the message is the ConfigPath text; the watcher itself is set up in
            // StartConfigWatcher.
            Log.LogInfo(PluginInfo.Name + " " + PluginInfo.Version + " loaded; config="
                + ConfigPath + " history=" + HistoryPath
                + " label='" + ButtonLabel.Value + "' switches[" + Switches + "]"
                + " (legacy SettingsButtonEnabled=" + SettingsButtonEnabled.Value
                + " ignored: the settings page entry was removed in 1.0.3)"
                + " tiers=" + Tiers.Value + " scope=" + ScopeMode
                + " includeLocked=" + IncludeLocked.Value
                + " includeSinglePlayer=" + IncludeSinglePlayer.Value
                + " avoidRecent=" + AvoidRecent.Value
                + " persistHistory=" + PersistHistory.Value
                + " historyCapacity=" + HistoryCapacity.Value
                + "; hot reload: watching " + ConfigPath);
        }

        /// <summary>
        /// Each teardown step sits in its own try, so one failure cannot skip the later ones. The
        /// watcher stops first so no new reload is queued. State callbacks, the pump and the
        /// patches go next, so nothing calls back in while entries are detached and pending picks
        /// are cancelled. It always returns true.
        /// </summary>
        public override bool Unload()
        {
            try
            {
                StopConfigWatcher();
            }
            catch (Exception)
            {
            }
            try
            {
                UnsubscribeStateChanged();
            }
            catch (Exception)
            {
            }
            try
            {
                Pump.Uninstall();
            }
            catch (Exception)
            {
            }
            try
            {
                _harmony?.UnpatchSelf();
            }
            catch (Exception)
            {
            }
            // Cleared even if UnpatchSelf threw, so a later Load's ApplyPatches builds a new
            // Harmony instance instead of returning early.
            _harmony = null;
            try
            {
                Entries.DetachAll();
            }
            catch (Exception)
            {
            }
            try
            {
                Picker.CancelPending();
            }
            catch (Exception)
            {
            }
            // Emptying the set lets a later Load log every once-only key again.
            Reported.Clear();
            Instance = null;
            return true;
        }

        /// <summary>
        /// Keys are stored as "i:" plus the key for LogInfoOnce and "w:" plus the key for WarnOnce,
        /// so the same key used by both does not clash. The set lives for the whole load and is
        /// only cleared in Unload.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> Reported =
            new System.Collections.Generic.HashSet<string>();

        // The pump is the primary ticker; this hook is a fallback that only ticks while the pump
        // is not running independently, so pages are never ticked twice.
        [HarmonyPatch(typeof(CellMenu.CM_PageBase), nameof(CellMenu.CM_PageBase.Update))]
        private static class PageUpdateFallbackPatch
        {
            /// <summary>
            /// This runs after Update on every page instance derived from CM_PageBase. It calls
            /// Pump.Tick only while Pump.Independent is false.
            /// </summary>
            private static void Postfix()
            {
                if (Pump.Independent)
                {
                    return;
                }
                Pump.Tick();
            }
        }

        /// <summary>Rundown page built: attach its entries.</summary>
        [HarmonyPatch(typeof(CellMenu.CM_PageRundown_New), nameof(CellMenu.CM_PageRundown_New.Setup))]
        private static class RundownSetupPatch
        {
            /// <summary>
            /// The queue is drained first, so a pending config reload is applied before the entry
            /// attaches and Refresh checks the switches. Any exception is caught and logged once
            /// under "rundown-setup", so the game's own Setup result is never disturbed.
            /// </summary>
            private static void Postfix(CellMenu.CM_PageRundown_New __instance)
            {
                try
                {
                    MainThreadQueue.Drain();
                    RundownEntry.Attach(__instance);
                    Entries.Refresh();
                }
                catch (Exception error)
                {
                    WarnOnce("rundown-setup", error);
                }
            }
        }

        [HarmonyPatch(typeof(CellMenu.CM_PageRundown_New), nameof(CellMenu.CM_PageRundown_New.SetPageActive))]
        private static class RundownPageActivePatch
        {
            /// <summary>
            /// OnPageActive receives both activation and deactivation. Attach runs only when the
            /// page becomes active, and Refresh runs either way so visibility follows the new page
            /// state.
            /// </summary>
            private static void Postfix(CellMenu.CM_PageRundown_New __instance, bool active)
            {
                try
                {
                    MainThreadQueue.Drain();
                    RundownEntry.OnPageActive(active);
                    if (active)
                    {
                        RundownEntry.Attach(__instance);
                    }
                    Entries.Refresh();
                }
                catch (Exception error)
                {
                    WarnOnce("rundown-page-active", error);
                }
            }
        }

        [HarmonyPatch(typeof(CellMenu.CM_PageRundown_New), nameof(CellMenu.CM_PageRundown_New.OnResolutionChange))]
        private static class RundownResolutionPatch
        {
            /// <summary>
            /// Unlike the setup and activation hooks, this one does not drain the queue. It only
            /// repositions the entry for the new resolution and then refreshes.
            /// </summary>
            private static void Postfix(CellMenu.CM_PageRundown_New __instance)
            {
                try
                {
                    RundownEntry.Relayout(__instance);
                    Entries.Refresh();
                }
                catch (Exception error)
                {
                    WarnOnce("rundown-resolution", error);
                }
            }
        }

        [HarmonyPatch(typeof(CellMenu.CM_PageLoadout), nameof(CellMenu.CM_PageLoadout.Setup))]
        private static class LobbySetupPatch
        {
            /// <summary>
            /// Mirrors the rundown setup hook for the lobby page: drain the queue, attach, then
            /// refresh, logging once under "lobby-setup" on failure.
            /// </summary>
            private static void Postfix(CellMenu.CM_PageLoadout __instance)
            {
                try
                {
                    MainThreadQueue.Drain();
                    LobbyEntry.Attach(__instance);
                    Entries.Refresh();
                }
                catch (Exception error)
                {
                    WarnOnce("lobby-setup", error);
                }
            }
        }

        [HarmonyPatch(typeof(CellMenu.CM_PageLoadout), nameof(CellMenu.CM_PageLoadout.SetPageActive))]
        private static class LobbyPageActivePatch
        {
            /// <summary>
            /// Same order as the rundown activation hook: tell the entry the new state, attach only
            /// on activation, then refresh.
            /// </summary>
            private static void Postfix(CellMenu.CM_PageLoadout __instance, bool active)
            {
                try
                {
                    MainThreadQueue.Drain();
                    LobbyEntry.OnPageActive(active);
                    if (active)
                    {
                        LobbyEntry.Attach(__instance);
                    }
                    Entries.Refresh();
                }
                catch (Exception error)
                {
                    WarnOnce("lobby-page-active", error);
                }
            }
        }

        [HarmonyPatch(typeof(CellMenu.CM_PageLoadout), nameof(CellMenu.CM_PageLoadout.OnResolutionChange))]
        private static class LobbyResolutionPatch
        {
            /// <summary>
            /// Repositions the lobby entry for the new resolution and refreshes, without draining
            /// the queue.
            /// </summary>
            private static void Postfix(CellMenu.CM_PageLoadout __instance)
            {
                try
                {
                    LobbyEntry.Relayout(__instance);
                    Entries.Refresh();
                }
                catch (Exception error)
                {
                    WarnOnce("lobby-resolution", error);
                }
            }
        }

        // No hook on the loadout page's master-changed callback: host migration is detected by the
        // main-thread pump's state monitor instead.

        private void ApplyPatches()
        {
            // Only Load calls this, so the guard matters only if Load runs again without Unload
            // clearing the field.
            if (_harmony != null)
            {
                return; // already patched
            }
            try
            {
                _harmony = new Harmony(PluginInfo.Guid);
                // PatchAll finds the nested classes marked with HarmonyPatch in this assembly,
                // which are the seven page hooks above.
                _harmony.PatchAll(typeof(Plugin).Assembly);
                Log.LogInfo("patched: CM_PageRundown_New.Setup/SetPageActive/OnResolutionChange,"
                    + " CM_PageLoadout.Setup/SetPageActive/OnResolutionChange;"
                    + " CM_PageBase.Update is a fallback tick only (the pump is primary);"
                    + " no settings-page hook is installed (that entry is gone)");
                Log.LogInfo("no Harmony patch is installed on the loadout page's master-changed"
                    + " callback: host migration is detected by the main-thread pump instead (state monitor, rate limited)");
            }
            catch (Exception error)
            {
                try
                {
                    // PatchAll may have applied some patches before throwing, so whatever went in
                    // is removed. The session then runs either fully patched or not patched at
                    // all.
                    _harmony?.UnpatchSelf();
                }
                catch (Exception)
                {
                    // could not patch; nothing left to undo, so stop quietly
                }
                // Left null so the guard at the top does not treat a failed attempt as patched.
                _harmony = null;
                Log.LogError("could not install the page hooks (" + error.GetType().Name + ": " + error.Message
                    + "); no entry is injected in this session.");
            }
        }

        private void SubscribeStateChanged()
        {
            try
            {
                // The native event needs an Il2Cpp delegate type, so the managed lambda is wrapped
                // with ConvertDelegate. The lambda forwards both the previous and the new state to
                // Entries.OnGameStateChanged.
                _stateHandler = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<eGameStateName, eGameStateName>>(
                    new Action<eGameStateName, eGameStateName>((from, to) => Entries.OnGameStateChanged(from, to)));
                GameStateManager.OnGameStateChanged += _stateHandler;
                Log.LogInfo("subscribed to GameStateManager.OnGameStateChanged (hide/restore on state transitions)");
            }
            catch (Exception error)
            {
                // Cleared so UnsubscribeStateChanged does nothing when the subscription never took
                // hold.
                _stateHandler = null;
                Log.LogWarning("could not subscribe to the game state event (" + error.GetType().Name + ": "
                    + error.Message + "); entries are then only re-evaluated on page events and presses.");
            }
        }

        private void UnsubscribeStateChanged()
        {
            // Returns early when no handler was ever added, so Unload does not remove a delegate
            // that is not there.
            if (_stateHandler == null)
            {
                return;
            }
            GameStateManager.OnGameStateChanged -= _stateHandler;
            _stateHandler = null;
        }

        // -------------------------------------------------------------------
        // Hot reload: config changes take effect without restarting.
        //
        // A FileSystemWatcher on the plugin's own config file reports saves, renames and deletes.
        // Its callback runs on a worker thread, so it only queues the reload onto the main thread.
        // -------------------------------------------------------------------

        private void StartConfigWatcher()
        {
            try
            {
                // The directory is watched with a filter on the exact file name, so events for
                // other config files are ignored.
                string directory = Paths.ConfigPath; // BepInEx/config
                string fileName = "SelroTra.RandomLevel.cfg";
                if (!Directory.Exists(directory))
                {
                    Log.LogWarning("config directory does not exist yet: " + directory + "; hot reload is off");
                    return;
                }
                // FileName reports creates, renames and deletes. Size and LastWrite report saves
                // in place, and CreationTime reports a replaced file. Events start as soon as
                // EnableRaisingEvents is set in this initializer.
                _watcher = new FileSystemWatcher(directory, fileName)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                    IncludeSubdirectories = false,
                    EnableRaisingEvents = true
                };
                _watcher.Changed += OnConfigFileTouched;
                _watcher.Created += OnConfigFileTouched;
                _watcher.Renamed += OnConfigFileTouched;
                _watcher.Deleted += OnConfigFileTouched;
                Log.LogInfo("config watcher started on " + Path.Combine(directory, fileName));
            }
            catch (Exception error)
            {
                Log.LogWarning("could not watch the config file (" + error.GetType().Name + ": " + error.Message
                    + "); config changes then apply on the next press or page event.");
            }
        }

        private void StopConfigWatcher()
        {
            if (_watcher == null)
            {
                return;
            }
            try
            {
                // Events are switched off before the handlers are detached and the watcher is
                // disposed, so no callback starts partway through teardown.
                _watcher.EnableRaisingEvents = false;
                _watcher.Changed -= OnConfigFileTouched;
                _watcher.Created -= OnConfigFileTouched;
                _watcher.Renamed -= OnConfigFileTouched;
                _watcher.Deleted -= OnConfigFileTouched;
                _watcher.Dispose();
            }
            catch (Exception error)
            {
                WarnOnce("watcher-stop", error);
            }
            // Cleared even when disposal threw, so a second stop returns early.
            _watcher = null;
        }

        /// <summary>
        /// Every change type, including Deleted, leads to the same reload, queued 250 ms after the
        /// event. The 250 ms window in ApplyConfigFromDisk merges the burst that one save produces:
        /// a call it drops comes from an event older than the reload that passed, which already
        /// read that event's write.
        /// </summary>
        private void OnConfigFileTouched(object sender, FileSystemEventArgs args)
        {
            // FileSystemWatcher callback runs on a worker thread: queue only, never touch Unity.
            System.Threading.Tasks.Task.Delay(250).ContinueWith(_ => RunOnMainThread(() => ApplyConfigFromDisk("file watcher: " + args.ChangeType)));
        }

        /// <summary>Queue an action for the main thread (safe from any thread).</summary>
        internal static void RunOnMainThread(Action action)
        {
            // Only enqueues the action. It runs later, when MainThreadQueue.Drain is called, for
            // example by the page postfixes above.
            MainThreadQueue.Enqueue(action);
        }

        /// <summary>
        /// Reload the config file and re-apply everything that depends on it: the switches,
        /// every button's label and the picker, then log the result. Calls arriving within
        /// 250 ms of the previous one are dropped.
        /// </summary>
        internal static void ApplyConfigFromDisk(string why)
        {
            // The window is 250 × 10,000 = 2,500,000 ticks. If accepted calls happen at t and
            // t+100 ms, the second is dropped. A call at t+300 ms passes, and the window restarts
            // from that time.
            long now = DateTime.UtcNow.Ticks;
            long previous = System.Threading.Interlocked.Read(ref _lastReloadTicks);
            if (now - previous < 250 * TimeSpan.TicksPerMillisecond)
            {
                // A save fires several watcher events; coalesce.
                return;
            }
            // The timestamp is stored before reloading, so a reload that throws still opens a new
            // window.
            System.Threading.Interlocked.Exchange(ref _lastReloadTicks, now);
            try
            {
                // ReloadConfig catches and logs its own failure under "config-reload-file". The
                // steps below then run on whatever values the entries hold.
                ReloadConfig();
            }
            catch (Exception error)
            {
                WarnOnce("config-reload", error);
                return;
            }
            try
            {
                // The switches are synced first, then every label, then the picker, so each step
                // already sees the reloaded values. One exception skips the remaining steps and is
                // logged once under "config-apply".
                Entries.SyncSwitches();
                Entries.Relabel();
                Picker.OnConfigReloaded();
                LogInfo("config applied (" + why + "): switches[" + Switches + "]"
                    + " label='" + ButtonLabel.Value + "'"
                    + " (legacy SettingsButtonEnabled=" + SettingsButtonEnabled.Value + " ignored)"
                    + " tiers=" + Tiers.Value + " scope=" + ScopeMode
                    + " includeLocked=" + IncludeLocked.Value
                    + " includeSinglePlayer=" + IncludeSinglePlayer.Value
                    + " avoidRecent=" + AvoidRecent.Value
                    + " persistHistory=" + PersistHistory.Value
                    + " historyCapacity=" + HistoryCapacity.Value);
            }
            catch (Exception error)
            {
                WarnOnce("config-apply", error);
            }
        }

        /// <summary>
        /// Config.Reload reads the file again into the already bound entries. Nothing happens while
        /// Instance is null.
        /// </summary>
        internal static void ReloadConfig()
        {
            try
            {
                Instance?.Config.Reload();
            }
            catch (Exception error)
            {
                WarnOnce("config-reload-file", error);
            }
        }

        /// <summary>
        /// Log helpers. Fault paths are logged with a distinct key through
        /// <see cref="WarnOnce"/> so the BepInEx log names the failed step instead of swallowing it.
        /// </summary>
        internal static void LogInfo(string message)
        {
            // A failure inside the logger is swallowed, so calling a log helper never throws back
            // into game code.
            try
            {
                Instance?.Log.LogInfo(message);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same rule as LogInfo, at warning level.
        /// </summary>
        internal static void LogWarning(string message)
        {
            try
            {
                Instance?.Log.LogWarning(message);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Log a line at most once per key per session.</summary>
        internal static void LogInfoOnce(string key, string message)
        {
            // Set.Add returns false for a key already seen, so only the first message per key is
            // written until Unload clears the set.
            if (!Reported.Add("i:" + key))
            {
                return;
            }
            LogInfo(message);
        }

        /// <summary>
        /// A null error returns before the key is recorded, so a later real error under the same
        /// key is still logged. The line carries only the exception type and message, with no stack
        /// trace.
        /// </summary>
        internal static void WarnOnce(string key, Exception error)
        {
            if (error == null)
            {
                return;
            }
            if (!Reported.Add("w:" + key))
            {
                return; // log a given path at most once per session
            }
            try
            {
                Instance?.Log.LogWarning("[" + key + "] " + error.GetType().Name + ": " + error.Message);
            }
            catch (Exception)
            {
                // logging must never be the thing that crashes
            }
        }

        /// <summary>Persist the pool history (a no-op when disabled).</summary>
        internal static void SaveHistory(LevelHistory history)
        {
            // A null history is ignored. The PersistHistory check sits inside the try, so reading
            // it cannot throw out of here.
            if (history == null)
            {
                return;
            }
            try
            {
                if (!PersistHistory.Value)
                {
                    return;
                }
                // Each save rewrites the whole file with ToText. After the first failure is logged
                // under "history-save", later failures stay silent.
                File.WriteAllText(HistoryPath, history.ToText());
            }
            catch (Exception error)
            {
                WarnOnce("history-save", error);
            }
        }
    }

    /// <summary>
    /// Reads the live values the entry switches answer to, straight from the game: the
    /// current game state, whether the local player is in a lobby, whether it is the host, and
    /// whether the network session is actually up.
    /// </summary>
    internal static class GameStateProbe
    {
        /// <summary>One consistent snapshot of what the entries need to judge the situation.</summary>
        public static EntryState Read()
        {
            // Defaults hold for any value whose read fails: phase InLevel, and not in a lobby, not
            // host, session not usable. Each read has its own guard, so one failure leaves the
            // others intact.
            GamePhase phase = GamePhase.InLevel;
            bool inLobby = false;
            bool isMaster = false;
            bool sessionUsable = false;
            try
            {
                // If GameStateManager.Current is null or already collected, the enum's default
                // value is what gets mapped by PhaseOf.
                eGameStateName current = default(eGameStateName);
                GameStateManager manager = GameStateManager.Current;
                if (manager != null && !manager.WasCollected)
                {
                    current = manager.m_currentStateName;
                }
                phase = PhaseOf(current);
            }
            catch (Exception error)
            {
                Plugin.WarnOnce("state-read", error);
                phase = GamePhase.InLevel; // cannot read the state
            }
            try
            {
                // Stays false if the read throws, and the failure is logged once under
                // "lobby-read".
                inLobby = SNet.IsInLobby;
            }
            catch (Exception error)
            {
                Plugin.WarnOnce("lobby-read", error);
            }
            try
            {
                // Stays false on failure, so the entries treat the local player as not the host.
                isMaster = SNet.IsMaster;
            }
            catch (Exception error)
            {
                Plugin.WarnOnce("master-read", error);
            }
            sessionUsable = SessionUsable();
            // Only the Offline phase triggers the snapshot, and LogInfoOnce writes it at most once
            // until Unload.
            if (phase == GamePhase.Offline)
            {
                // Log the native session snapshot once per session so a wrong read shows the raw fields.
                Plugin.LogInfoOnce("offline-probe",
                    "the game reports Offline; native session probe: " + SessionFacts());
            }
            return new EntryState(phase, inLobby, isMaster, sessionUsable);
        }

        /// <summary>
        /// Whether the native network session is actually up: CoreType holds its default value
        /// while no session is set up.
        /// </summary>
        private static bool SessionUsable()
        {
            try
            {
                // Returns false both when CoreType equals its default and when reading it throws.
                return SNet.CoreType != default(SNet_CoreType);
            }
            catch (Exception error)
            {
                Plugin.WarnOnce("session-probe", error);
                return false;
            }
        }

        /// <summary>The raw native session snapshot, for the diagnostics log line.</summary>
        private static string SessionFacts()
        {
            // Each field keeps "?" when its read throws, so the log line always contains all three
            // keys.
            string coreType = "?";
            string online = "?";
            string replicationSetup = "?";
            try
            {
                coreType = SNet.CoreType.ToString();
            }
            catch (Exception)
            {
            }
            try
            {
                online = SNet.IsOnline.ToString();
            }
            catch (Exception)
            {
            }
            try
            {
                replicationSetup = SNet.IsReplicationSetup.ToString();
            }
            catch (Exception)
            {
            }
            return "coreType=" + coreType + " isOnline=" + online
                + " replicationSetup=" + replicationSetup;
        }

        /// <summary>Map a game state name to its entry phase (unreadable -> InLevel).</summary>
        public static GamePhase PhaseOf(eGameStateName name)
        {
            try
            {
                // The enum name, not its number, is passed to EntryPolicy.PhaseOf. Any exception
                // there, or in ToString, maps to InLevel and is logged once under "phase-read".
                return EntryPolicy.PhaseOf(name.ToString());
            }
            catch (Exception error)
            {
                Plugin.WarnOnce("phase-read", error);
                return GamePhase.InLevel;
            }
        }
    }
}
