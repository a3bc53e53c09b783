// Stand-in for the game's cell menu: the rundown page (select, matchmake and tutorial rows, sector
// rings, expedition icons and the expedition window) and the loadout page (deploy and ready
// buttons), built with plain fixed geometry in their own Setup, whose buttons do what the game does.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameData;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SNetwork;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace CellMenu
{
    /// <summary>The cursor-item interface as the interop layer sees it: a wrapper over an item.</summary>
    public sealed class iCellMenuCursorItem : Il2CppObjectBase
    {
        static iCellMenuCursorItem()
        {
            RegisterCast(typeof(iCellMenuCursorItem), item => item is CM_Item ? new iCellMenuCursorItem(item.Pointer) : null);
        }

        public iCellMenuCursorItem(IntPtr pointer) : base(pointer) { }
    }

    public class RectTransformComp : MonoBehaviour
    {
        public RectTransform RectTrans => transform as RectTransform;

        public bool IsVisible => gameObject.activeInHierarchy;
    }

    public class CM_Item : RectTransformComp
    {
        public int ID;
        public string Name;
        public UnityEvent m_onBtnPress;
        public Il2CppSystem.Action<int> OnBtnPressCallback;
        public Il2CppSystem.Action<bool> OnBtnHoverChanged;
        public GameObject m_showOnHover;
        public bool m_alphaSpriteOnHover;
        public bool m_alphaTextOnHover;
        public bool m_clickBlink;
        public BoxCollider2D m_collider;
        public bool m_hasTextMeshRoot;
        public Transform m_textMeshRoot;
        private bool m_buttonEnabled = true;

        public bool ButtonEnabled => m_buttonEnabled;

        public void SetOnBtnPressCallback(Il2CppSystem.Action<int> callback) => OnBtnPressCallback = callback;

        public void SetButtonEnabled(bool enabled) => m_buttonEnabled = enabled;

        /// <summary>Writes the caption: the text root's text, or the first text without a root.</summary>
        public void SetText(string text)
        {
            TextMeshPro caption = m_hasTextMeshRoot && m_textMeshRoot != null ? m_textMeshRoot.GetComponent<TextMeshPro>() : null;
            if (caption == null)
            {
                var texts = GetTexts();
                caption = texts.Length == 0 ? null : texts[0];
            }
            if (caption != null) caption.text = text;
        }

        public void SetText(string text, int index)
        {
            var texts = GetTexts();
            if (index >= 0 && index < texts.Length && texts[index] != null) texts[index].text = text;
        }

        public Il2CppReferenceArray<TextMeshPro> GetTexts() => new Il2CppReferenceArray<TextMeshPro>(GetComponentsInChildren<TextMeshPro>(true));

        /// <summary>Stand-in only: a mouse click, which reaches a drawn, enabled button with a live
        /// collider and calls its press callback with its ID.</summary>
        public bool Click()
        {
            if (!gameObject.activeInHierarchy || !m_buttonEnabled || (m_collider != null && !m_collider.enabled)) return false;
            OnBtnPressCallback?.Invoke(ID);
            return true;
        }
    }

    public class CM_TimedButton : CM_Item
    {
    }

    public class CM_RundownSelection : CM_Item
    {
        public string RundownKey;
        public bool m_isUsed;
    }

    public class CM_ExpeditionIcon_New : CM_Item
    {
        public ExpeditionInTierData DataBlock;
        public eRundownTier Tier;
        public int ExpIndex;
        public string RundownKey;
    }

    public class CM_ExpeditionWindow : RectTransformComp
    {
        public ExpeditionInTierData m_data { get; set; }
        public eRundownTier m_tier { get; set; }
        public int m_expIndex { get; set; }
        public string m_rundownKey { get; set; }
        public CM_Item m_changeExpeditionButton;
        public CM_TimedButton m_hostButton;
        public Component m_hostButtonAlign;

        internal void Show(CM_ExpeditionIcon_New icon)
        {
            m_data = icon.DataBlock;
            m_tier = icon.Tier;
            m_expIndex = icon.ExpIndex;
            m_rundownKey = icon.RundownKey;
        }

        /// <summary>The host button: a lobby with this player as master, the shown expedition active.</summary>
        internal void Host()
        {
            if (SNet.IsInLobby || m_data == null) return;
            SNet.CreateLobby(true);
            RundownManager.SetActive(m_rundownKey, m_tier, m_expIndex, m_data);
            GameStateManager.ChangeState(eGameStateName.Lobby);
            MainMenuGuiLayer.Current.ChangePage(eCM_MenuPage.Loadout, true);
        }

        /// <summary>The CHANGE button: the lobby's master makes the window's expedition the active one.</summary>
        internal void Change()
        {
            if (!SNet.IsInLobby || !SNet.IsMaster || m_data == null) return;
            RundownManager.SetActive(m_rundownKey, m_tier, m_expIndex, m_data);
        }
    }

    public class CM_PageBase : MonoBehaviour
    {
        private static int _lastItemId;

        public MainMenuGuiLayer m_guiLayer;
        public Il2CppReferenceArray<iCellMenuCursorItem> m_allItems = new Il2CppReferenceArray<iCellMenuCursorItem>(0);

        /// <summary>The cursor table the page navigates, rebuilt from m_allItems.</summary>
        internal iCellMenuCursorItem[] CursorTable = new iCellMenuCursorItem[0];
        internal bool IsSetup;

        /// <summary>The page's per-frame work; the stand-in pages have none of their own.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
        }

        public void UpdateCellMenuCursorItems()
        {
            var table = new List<iCellMenuCursorItem>();
            for (int i = 0; i < m_allItems.Length; i++)
            {
                if (m_allItems[i] != null) table.Add(m_allItems[i]);
            }
            CursorTable = table.ToArray();
        }

        public static int NextCellItemID() => ++_lastItemId;

        internal static Transform Holder(string name, Transform parent, float x, float y)
        {
            var holder = new GameObject(name, true);
            holder.transform.SetParent(parent, false);
            holder.transform.localPosition = new Vector3(x, y, 0f);
            return holder.transform;
        }

        internal static T Button<T>(string name, string caption, Transform parent, float x, float y, float width, float height,
            Action press) where T : CM_Item
        {
            var row = new GameObject(name, true);
            row.transform.SetParent(parent, false);
            row.transform.localPosition = new Vector3(x, y, 0f);
            ((RectTransform)row.transform).sizeDelta = new Vector2(width, height);
            var item = row.AddComponent<T>();
            item.ID = NextCellItemID();
            item.m_collider = row.AddComponent<BoxCollider2D>();
            item.m_collider.size = new Vector2(width, height);
            var label = new GameObject("Text", true);
            label.transform.SetParent(row.transform, false);
            ((RectTransform)label.transform).sizeDelta = new Vector2(width, height);
            label.AddComponent<TextMeshPro>().text = caption;
            item.m_hasTextMeshRoot = true;
            item.m_textMeshRoot = label.transform;
            if (press != null) item.SetOnBtnPressCallback(new Il2CppSystem.Action<int>(_ => press()));
            return item;
        }

        /// <summary>Lists the page's own buttons as cursor items and builds the cursor table.</summary>
        internal void RegisterItems()
        {
            CM_Item[] items = GetComponentsInChildren<CM_Item>(true);
            m_allItems = new Il2CppReferenceArray<iCellMenuCursorItem>(items.Length);
            for (int i = 0; i < items.Length; i++) m_allItems[i] = items[i].TryCast<iCellMenuCursorItem>();
            UpdateCellMenuCursorItems();
        }
    }

    public class CM_PageRundown_New : CM_PageBase
    {
        public CM_Item m_selectRundownButton;
        public CM_Item m_matchmakeAllButton;
        public CM_Item m_tutorialButton;
        public CM_ExpeditionWindow m_expeditionWindow;
        public bool m_rundownIsRevealed;
        public bool m_selectionIsRevealed;
        public Il2CppSystem.Collections.Generic.List<CM_RundownSelection> m_rundownSelections = new Il2CppSystem.Collections.Generic.List<CM_RundownSelection>();
        public Il2CppSystem.Collections.Generic.List<CM_ExpeditionIcon_New> m_expIconsAll = new Il2CppSystem.Collections.Generic.List<CM_ExpeditionIcon_New>();
        public RundownDataBlock m_currentRundownData;
        private Transform _rings;
        private Transform _icons;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup(MainMenuGuiLayer guiLayer)
        {
            m_guiLayer = guiLayer;
            IsSetup = true;
            Transform column = Holder("ButtonColumn", transform, -650f, -250f);
            m_selectRundownButton = Button<CM_Item>("SelectRundownButton", "选择行动", column, 0f, 0f, 400f, 60f, OpenSelection);
            m_matchmakeAllButton = Button<CM_Item>("MatchmakeAllButton", "MATCHMAKE DISABLED", column, 0f, -80f, 400f, 60f, null);
            m_tutorialButton = Button<CM_Item>("TutorialButton", "教程", column, 0f, -160f, 400f, 60f, null);

            var window = new GameObject("ExpeditionWindow", true);
            window.transform.SetParent(transform, false);
            window.transform.localPosition = new Vector3(550f, -100f, 0f);
            ((RectTransform)window.transform).sizeDelta = new Vector2(600f, 700f);
            m_expeditionWindow = window.AddComponent<CM_ExpeditionWindow>();
            m_expeditionWindow.m_changeExpeditionButton = Button<CM_Item>("ChangeButton", "CHANGE", window.transform, 0f, -200f, 300f, 60f, m_expeditionWindow.Change);
            Transform align = Holder("HostButtonAlign", window.transform, 0f, -300f);
            ((RectTransform)align).sizeDelta = new Vector2(320f, 80f);
            m_expeditionWindow.m_hostButtonAlign = align;
            m_expeditionWindow.m_hostButton = Button<CM_TimedButton>("HostButton", "创建大厅", align, 0f, 0f, 300f, 70f, m_expeditionWindow.Host);

            _rings = Holder("Rings", transform, 0f, 250f);
            var blocks = RundownDataBlock.Blocks;
            for (int i = 0; i < blocks.Count; i++)
            {
                RundownDataBlock block = blocks[i];
                string key = RundownManager.GetLocalRundownKey(block.persistentID);
                CM_RundownSelection ring = null;
                ring = Button<CM_RundownSelection>("Ring_" + key, block.name, _rings, i * 260f - (blocks.Count - 1) * 130f, 0f, 220f, 220f,
                    () => PlaceRundown(block, ring));
                ring.RundownKey = key;
                m_rundownSelections.Add(ring);
            }
            _icons = Holder("Icons", transform, -150f, 150f);
            OpenSelection();
            RegisterItems();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPageActive(bool active) => gameObject.SetActive(active);

        /// <summary>The stand-in screen keeps one resolution, so the page has nothing to lay out again.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnResolutionChange()
        {
        }

        /// <summary>The sector selection stage: the rings are drawn, the map is not.</summary>
        private void OpenSelection()
        {
            m_selectionIsRevealed = true;
            m_rundownIsRevealed = false;
            _rings.gameObject.SetActive(true);
            _icons.gameObject.SetActive(false);
        }

        /// <summary>A ring press: that rundown is loaded, its block placed and its icons drawn on the map.</summary>
        private void PlaceRundown(RundownDataBlock block, CM_RundownSelection ring)
        {
            m_currentRundownData = block;
            for (int i = 0; i < m_rundownSelections.Count; i++) m_rundownSelections[i].m_isUsed = m_rundownSelections[i] == ring;
            RundownManager.LoadRundown(block);
            for (int i = 0; i < m_expIconsAll.Count; i++)
            {
                m_expIconsAll[i].gameObject.SetActive(false);
                UnityEngine.Object.Destroy(m_expIconsAll[i].gameObject);
            }
            m_expIconsAll.Clear();
            for (int t = 1; t <= 5; t++)
            {
                var rows = block.Tier((eRundownTier)t);
                for (int i = 0; i < rows.Count; i++)
                {
                    ExpeditionInTierData row = rows[i];
                    CM_ExpeditionIcon_New icon = null;
                    icon = Button<CM_ExpeditionIcon_New>("Icon_" + "ABCDE"[t - 1] + (i + 1), row.Descriptive?.PublicName, _icons,
                        t * 130f, -i * 110f, 110f, 100f, () => m_expeditionWindow.Show(icon));
                    icon.DataBlock = row;
                    icon.Tier = (eRundownTier)t;
                    icon.ExpIndex = i;
                    icon.RundownKey = ring.RundownKey;
                    icon.gameObject.SetActive(row.Enabled && !(row.Locked && row.HideOnLocked));
                    m_expIconsAll.Add(icon);
                }
            }
            m_rundownIsRevealed = true;
            m_selectionIsRevealed = false;
            _rings.gameObject.SetActive(false);
            _icons.gameObject.SetActive(true);
        }
    }

    public class CM_PageLoadout : CM_PageBase
    {
        public CM_Item m_dropButton;
        public CM_Item m_readyButton;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup(MainMenuGuiLayer guiLayer)
        {
            m_guiLayer = guiLayer;
            IsSetup = true;
            Transform row = Holder("DeployRow", transform, -200f, -420f);
            m_readyButton = Button<CM_Item>("ReadyButton", "准备", row, -440f, 0f, 400f, 70f, null);
            m_dropButton = Button<CM_Item>("DropButton", "准备好笼梯投放", row, 0f, 0f, 400f, 70f, null);
            RegisterItems();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPageActive(bool active) => gameObject.SetActive(active);

        /// <summary>The stand-in screen keeps one resolution, so the page has nothing to lay out again.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnResolutionChange()
        {
        }
    }
}
