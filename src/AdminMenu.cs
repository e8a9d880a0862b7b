/*
 * Builds and runs the admin menu: a wooden panel with a scrolling column of tab buttons on the
 * left, a masked scrolling content area on the right, and the Hotkeys and Save cheats controls.
 * Every tab switch or state change goes through RenderCurrentTab, which destroys the content
 * children and rebuilds the chosen tab from fields such as the item search text, the selected
 * creature or the hotkey draft. Those fields, not the widgets, carry the menu's state between
 * rebuilds. Only Toggle sets the menu visible, and it creates the panel when none exists. The
 * internal Refresh and Update methods let outside code push live state into whichever tab is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using HarmonyLib;

namespace ValheimAdminTool
{
    /// <summary>
    /// Holds at most one panel; Create replaces it, and everything inside the content area is
    /// rebuilt on demand rather than kept.
    /// </summary>
    internal sealed class AdminMenu
    {
        /// <summary>
        /// Panel size passed to CreateWoodpanel. The content viewport starts at x 200 and is 566
        /// wide, ending at 766, where the content scrollbar is placed.
        /// </summary>
        private const float MenuWidth = 800f;
        private const float MenuHeight = 600f;
        private const float NavigationWidth = 200f;
        private const float Padding = 20f;
        /// <summary>
        /// Top-left corners and sizes of the Cheats tab group boxes, in content coordinates where
        /// downward is negative. GetCheatsContentHeight adds each group's -Y to its height to find
        /// its lowest edge, so moving or resizing a group here also changes the page's scroll
        /// height.
        /// </summary>
        private const float CheatsToggleGroupX = 20f;
        private const float CheatsToggleGroupY = -18f;
        private const float CheatsToggleGroupWidth = 330f;
        private const float CheatsToggleGroupHeight = 722f;
        private const float CheatsButtonGroupX = 370f;
        private const float CheatsButtonGroupY = -18f;
        private const float CheatsButtonGroupWidth = 180f;
        private const float CheatsButtonGroupHeight = 318f;
        private const float CheatsDeathGroupX = 370f;
        private const float CheatsDeathGroupY = -356f;
        private const float CheatsDeathGroupWidth = 180f;
        private const float CheatsDeathGroupHeight = 200f;
        private const float CheatsShipGroupX = 370f;
        private const float CheatsShipGroupY = -576f;
        private const float CheatsShipGroupWidth = 180f;
        private const float CheatsShipGroupHeight = 130f;
        /// <summary>
        /// The Fun group reuses the boss group's X and width; its bottom at 750 + 388 = 1138 lies
        /// above the boss group's top at 1158.
        /// </summary>
        private const float CheatsFunGroupY = -750f;
        private const float CheatsFunGroupHeight = 388f;
        private const float CheatsBossGroupX = 20f;
        private const float CheatsBossGroupY = -1158f;
        private const float CheatsBossGroupWidth = 530f;
        private const float CheatsBossGroupHeight = 230f;
        /// <summary>
        /// Extra space left below the lowest group on the Cheats page.
        /// </summary>
        private const float CheatsContentBottomPadding = 26f;
        /// <summary>
        /// Skills rows start at y -38 and step 42 down; GetSkillsContentHeight uses the same two
        /// values, so changing one without the other misjudges the page height.
        /// </summary>
        private const float SkillsSliderStartY = -38f;
        private const float SkillsSliderRowHeight = 42f;
        private const float SkillsSliderHandleWidth = 24f;
        private const float SkillsContentBottomPadding = 40f;
        /// <summary>
        /// Width of both the content and the navigation scrollbars.
        /// </summary>
        private const float ContentScrollbarWidth = 14f;
        private const float ToolsButtonWidth = 240f;
        private const float ToolsButtonHeight = 38f;
        private const float ItemSearchWidth = 520f;
        /// <summary>
        /// Shared by the Items and Creatures tabs: the filter row sits at y -76 and the grid's top
        /// edge at y -142. Because the grid root is placed at ItemContentX, tooltip positions add
        /// ItemContentX and ItemGridY to a cell's grid-local position.
        /// </summary>
        private const float ItemCategoriesY = -76f;
        private const float ItemGridY = -142f;
        /// <summary>
        /// Eight cells of 58 fill the 520-wide search width with a gap of (520 - 8 * 58) / 7 = 8
        /// between columns.
        /// </summary>
        private const int ItemGridColumns = 8;
        private const float ItemCategoryButtonSize = 42f;
        private const float ItemCellSize = 58f;
        private const float ItemIconSize = 48f;
        private const float ItemContentX = 20f;
        private const float ItemSearchY = -32f;
        private const float CreatureBiomeButtonWidth = 44f;
        private const float CreatureBiomeButtonHeight = 42f;
        private const float CreatureCellWidth = 165f;
        private const float CreatureCellHeight = 40f;
        private const float CreatureRowHeight = 46f;
        /// <summary>
        /// Three creature cells of 165 fill the same 520 width with a gap of (520 - 3 * 165) / 2 =
        /// 12.5.
        /// </summary>
        private const int CreatureGridColumns = 3;
        private const float EspSearchY = -32f;
        private const float EspDistanceY = -86f;
        /// <summary>
        /// ESP toggles start at y -148 and step down 42 per row, three rows per column.
        /// </summary>
        private const float EspToggleStartY = -148f;
        private const float EspToggleRowHeight = 42f;
        /// <summary>
        /// Number of log entries on one page of the log view.
        /// </summary>
        private const int LogPageSize = 40;
        /// <summary>
        /// Toggles now on the Cheats page, keyed by their label text. RefreshCheatIndicators looks
        /// each label up as a hotkey command name. RenderCurrentTab clears the map, because every
        /// rebuild destroys the toggles it points to.
        /// </summary>
        private readonly Dictionary<string, Toggle> visibleCheatToggles = new Dictionary<string, Toggle>(StringComparer.Ordinal);
        private readonly ManualLogSource logger;
        private GameObject panel;
        private GameObject contentRoot;
        private ScrollRect contentScrollRect;
        /// <summary>
        /// Skill list used both for the Skills rows and for that page's height; RenderCurrentTab
        /// refills it before either is computed.
        /// </summary>
        private List<Skills.SkillType> skillTypes = new List<Skills.SkillType>();
        /// <summary>
        /// Cached catalogs, null until first read through ItemCatalog or CreatureCatalog. Toggle
        /// sets both to null when the menu opens, so they are queried again once per opening.
        /// </summary>
        private List<AdminItemInfo> itemCatalog;
        private List<AdminCreatureInfo> creatureCatalog;
        private string itemSearchText = string.Empty;
        /// <summary>
        /// Spawn amount kept between rebuilds and clamped to 1–100 whenever the amount field
        /// finishes editing.
        /// </summary>
        private int itemSpawnAmount = 1;
        /// <summary>
        /// One-based quality level. The quality dropdown shows it at index itemSpawnQuality - 1,
        /// and every grid refresh clamps it again to the selected item's range.
        /// </summary>
        private int itemSpawnQuality = 1;
        private AdminItemCategory selectedItemCategory;
        private AdminItemInfo selectedItem;
        private GameObject itemGridRoot;
        private GameObject itemControlsRoot;
        private Text selectedItemText;
        /// <summary>
        /// The single tooltip object over the content; ShowTooltip replaces it and HideTooltip
        /// destroys it.
        /// </summary>
        private GameObject itemTooltip;
        private string creatureSearchText = string.Empty;
        private int creatureLevel = 1;
        private AdminCreatureBiome selectedCreatureBiome;
        private AdminCreatureInfo selectedCreature;
        private bool spawnCreatureTamed;
        private GameObject creatureGridRoot;
        private GameObject creatureControlsRoot;
        private Text selectedCreatureText;
        /// <summary>
        /// Last combined access status text. UpdateAccess compares against it so the Tools tab is
        /// rebuilt only when the text actually changes.
        /// </summary>
        private string accessStatus = string.Empty;
        private AdminTab currentTab = AdminTab.Cheats;
        private bool isVisible;
        /// <summary>
        /// Chosen time of day in minutes since midnight, 0–1439; 720 is noon, the same value as the
        /// Noon preset.
        /// </summary>
        private int selectedTime = 720;
        private bool freezeWeather = true;
        private string selectedWeather = "Clear";
        private bool freezeTime;
        private Text localEnvironmentStatus;
        private Text globalTimeStatus;
        private Button applyGlobalTime;
        private Button resumeGlobalTime;
        /// <summary>
        /// While true, the hotkey list or editor replaces whatever tab is selected, until Back, a
        /// tab button or the Hotkeys button turns it off.
        /// </summary>
        private bool showingHotkeys;
        /// <summary>
        /// Binding being edited; while set, the hotkey view shows the editor instead of the list.
        /// </summary>
        private AdminHotkeyBinding editedHotkey;
        private readonly AdminHotkeyCapture hotkeyCapture = new AdminHotkeyCapture();
        /// <summary>
        /// Unsaved combination shown in the editor; only the Save button hands it to TrySave.
        /// </summary>
        private KeyboardShortcut draftHotkey;
        private Text hotkeyRecordingText;
        private string hotkeyMessage = string.Empty;
        private Text hotkeyMessageText;
        /// <summary>
        /// Normalized vertical scroll of the hotkey list, 1 being the top. It is saved before
        /// opening the editor or clearing a binding so the list can come back to the same place.
        /// </summary>
        private float hotkeyListScroll = 1f;
        private Text poiButtonLabel;
        /// <summary>
        /// Cached result of AdminHotkeyRules.SupportedKeys, filled on first use through HotkeyKeys.
        /// </summary>
        private KeyCode[] hotkeyKeys;
        private Button saveCheatsButton;
        private Text saveCheatsMessage;
        private int terrainRadius = 10;
        private string selectedPlayer = string.Empty;
        private string selectedWorkbench = string.Empty;
        private int workbenchLevel = 1;
        private bool showingLog;
        private int logPage;
        /// <summary>
        /// Copy of the log taken when the log view opens or Refresh is pressed. Paging reads this
        /// copy, so newer messages appear only after Refresh.
        /// </summary>
        private AdminLogEntry[] logSnapshot = Array.Empty<AdminLogEntry>();
        private Text logCopyStatus;
        private string aboutMessage = string.Empty;

        /// <summary>
        /// Reading the property fills the cache on first use after Toggle cleared it.
        /// </summary>
        private List<AdminItemInfo> ItemCatalog => itemCatalog ?? (itemCatalog = AdminActions.GetSpawnableItems());

        private List<AdminCreatureInfo> CreatureCatalog => creatureCatalog ?? (creatureCatalog = AdminActions.GetSpawnableCreatures());

        public AdminMenu(ManualLogSource logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Builds a fresh panel on the GUI canvas, or logs a warning and leaves panel as it was
        /// when no canvas can be made. Any earlier panel is hidden and destroyed first, so only one
        /// exists. The new panel takes the current isVisible state, so re-creating it while the
        /// menu is open keeps the menu open.
        /// </summary>
        public void Create()
        {
            // With no canvas the call ends here; Toggle then finds panel still null and returns
            // too.
            if (!AdminGui.EnsureCanvas())
            {
                logger.LogWarning("Admin menu GUI is not available yet.");
                return;
            }

            // Destroy only completes after the current Update loop, so the old panel is
            // deactivated first to take it out of layout and input right away.
            if (panel != null)
            {
                panel.SetActive(false);
                UnityEngine.Object.Destroy(panel);
            }

            // Centered on the front GUI layer at 800 x 600.
            panel = AdminGui.Instance.CreateWoodpanel(
                AdminGui.CustomGUIFront.transform,
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                MenuWidth,
                MenuHeight,
                true
            );
            // BuildLayout ends with RenderCurrentTab, so the current tab's content is already
            // there when the panel is shown.
            BuildLayout(panel.transform);
            panel.SetActive(isVisible);
        }

        /// <summary>
        /// Returns menu-held cheat state to defaults: the terrain radius goes back to 10 m, stored
        /// toggle references are dropped and the menu is closed.
        /// </summary>
        internal void ResetCheatStates()
        {
            terrainRadius = 10;
            visibleCheatToggles.Clear();
            Close();
        }

        /// <summary>
        /// Closes the menu as soon as access is lost, then rebuilds the combined status from the
        /// access, terrain, ward, spawn overlay and, when loaded, invisibility status.
        /// </summary>
        internal void UpdateAccess()
        {
            if (!AdminNetworkAccess.Allowed)
            {
                Close();
            }

            // The spawn protection part joins two booleans as Available/Active, for example
            // "True/False".
            string next = AdminNetworkAccess.Status + "\n" + AdminNetworkAccess.TerrainStatus + "\n" +
                AdminWardOverride.Status + "\nSpawn protection: " + AdminSpawnOverlay.Available + "/" +
                AdminSpawnOverlay.Active + (AdminInvisibilityModule.Loaded ? "\n" + AdminInvisibilityModule.Status : "");
            // An unchanged text ends the call, so frequent polling does not rebuild the Tools tab
            // each time.
            if (accessStatus == next) return;
            accessStatus = next;
            // Only the Tools tab shows this status, and not while the hotkey view replaces it.
            if (isVisible && currentTab == AdminTab.Tools && !showingHotkeys) RenderCurrentTab();
        }

        /// <summary>
        /// Opens or closes the menu. Without access it only shows the status message and leaves
        /// isVisible unchanged. The panel is created on first use, and if that fails nothing
        /// changes. Opening clears both catalogs and renders the current tab; closing cancels
        /// hotkey editing. Input blocking follows the new state in both directions.
        /// </summary>
        public void Toggle()
        {
            if (!AdminNetworkAccess.Allowed)
            {
                AdminNetworkAccess.ShowMessage(AdminNetworkAccess.Status);
                return;
            }

            if (panel == null)
            {
                Create();
            }
            // Create can return without a panel while the GUI canvas is not ready.
            if (panel == null)
            {
                return;
            }
            isVisible = !isVisible;
            // A half-finished hotkey recording must not keep capturing keys once the menu is
            // hidden.
            if (!isVisible) CancelHotkeyEditing();
            if (isVisible)
            {
                // Dropping the cached catalogs makes ItemCatalog and CreatureCatalog query the
                // spawnable lists again, so entries registered since the last opening appear.
                itemCatalog = null;
                creatureCatalog = null;
            }
            if (panel != null)
            {
                panel.SetActive(isVisible);
                if (isVisible)
                {
                    RenderCurrentTab();
                }
            }

            // BlockInput follows isVisible, so opening blocks game input and closing releases it.
            AdminGui.BlockInput(isVisible);

            logger.LogInfo(isVisible ? "Admin menu opened." : "Admin menu closed.");
        }

        /// <summary>
        /// Unlike Toggle, this closes regardless of access and works before any panel exists;
        /// UpdateAccess and ResetCheatStates go through it.
        /// </summary>
        public void Close()
        {
            isVisible = false;
            CancelHotkeyEditing();
            if (panel != null)
            {
                panel.SetActive(false);
            }

            AdminGui.BlockInput(false);
        }

        /// <summary>
        /// Adds the title, the Hotkeys and Save cheats controls, then the navigation and content
        /// areas. BuildContent must run before RenderCurrentTab, because it creates contentRoot,
        /// which RenderCurrentTab and every tab builder draw into.
        /// </summary>
        private void BuildLayout(Transform parent)
        {
            // The title moves 52 units right when OptionalAuga.AugaTheme.Enabled is false.
            AdminGui.Instance.CreateText(
                "Valheim Admin Tool",
                parent,
                new Vector2(0f, 1f),
                new Vector2(0f, 1f),
                new Vector2(400f + (OptionalAuga.AugaTheme.Enabled ? 0f : 52f), -36f),
                AdminGui.Instance.AveriaSerifBold,
                26,
                AdminGui.Instance.ValheimOrange,
                true,
                Color.black,
                360f,
                40f,
                false
            );
            CreateHotkeySettingsButton(parent);
            CreateSaveCheatsControls(parent);

            BuildNavigation(parent);
            BuildContent(parent);
            RenderCurrentTab();
        }

        /// <summary>
        /// Creates one button per AdminTab value, in declaration order, inside a vertically
        /// scrolling list clipped to a 400-high viewport. With the twelve AdminTab values the list
        /// is 12 * (44 + 5) - 5 = 583 high, so it scrolls; with fewer tabs Math.Max keeps it at
        /// least 400.
        /// </summary>
        private void BuildNavigation(Transform parent)
        {
            AdminTab[] tabs = (AdminTab[])Enum.GetValues(typeof(AdminTab));
            const float buttonWidth = 160f;
            const float buttonHeight = 44f;
            const float navigationHeight = 400f;
            const float viewportY = -68f;
            const float spacing = 5f;

            // The outer object carries the ScrollRect and scrollbar. The inner NavigationViewport
            // clips the buttons with RectMask2D, and its transparent Image stays a raycast target,
            // so drags and wheel input over gaps between buttons still reach the ScrollRect.
            GameObject viewportObject = new GameObject(
                "Navigation",
                typeof(RectTransform),
                typeof(ScrollRect)
            );
            viewportObject.transform.SetParent(parent, false);
            RectTransform viewportRect = viewportObject.GetComponent<RectTransform>();
            viewportRect.anchorMin = new Vector2(0f, 1f);
            viewportRect.anchorMax = new Vector2(0f, 1f);
            viewportRect.pivot = new Vector2(0f, 1f);
            viewportRect.anchoredPosition = new Vector2(Padding, viewportY);
            // Width 200 - 20 - 4 = 176 fits the 160-wide buttons plus the 14-wide scrollbar placed
            // at x 162.
            viewportRect.sizeDelta = new Vector2(NavigationWidth - Padding - 4f, navigationHeight);

            GameObject container = new GameObject("NavigationViewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
            container.transform.SetParent(viewportObject.transform, false);
            RectTransform containerRect = container.GetComponent<RectTransform>();
            containerRect.anchorMin = new Vector2(0f, 1f);
            containerRect.anchorMax = new Vector2(0f, 1f);
            containerRect.pivot = new Vector2(0f, 1f);
            containerRect.anchoredPosition = Vector2.zero;
            containerRect.sizeDelta = new Vector2(buttonWidth, navigationHeight);
            container.GetComponent<Image>().color = Color.clear;
            GameObject listObject = new GameObject("NavigationContent", typeof(RectTransform));
            listObject.transform.SetParent(container.transform, false);
            RectTransform listRect = listObject.GetComponent<RectTransform>();
            listRect.anchorMin = new Vector2(0f, 1f);
            listRect.anchorMax = new Vector2(0f, 1f);
            listRect.pivot = new Vector2(0f, 1f);
            listRect.anchoredPosition = Vector2.zero;
            listRect.sizeDelta = new Vector2(
                buttonWidth,
                Math.Max(navigationHeight, tabs.Length * (buttonHeight + spacing) - spacing)
            );
            ScrollRect navigationScrollRect = viewportObject.GetComponent<ScrollRect>();
            navigationScrollRect.viewport = containerRect;
            navigationScrollRect.content = listRect;
            navigationScrollRect.horizontal = false;
            navigationScrollRect.vertical = true;
            navigationScrollRect.movementType = ScrollRect.MovementType.Clamped;
            navigationScrollRect.inertia = false;
            // Sensitivity works out to 536; with inertia off and clamped movement the list stops
            // exactly at its ends.
            navigationScrollRect.scrollSensitivity = 134f / 0.25f;
            navigationScrollRect.verticalScrollbar = CreateVerticalScrollbar(
                "NavigationScrollbar",
                viewportObject.transform,
                new Vector2(buttonWidth + 2f, 0f),
                new Vector2(ContentScrollbarWidth, navigationHeight)
            );
            // AutoHide hides the bar whenever the list fits in the viewport.
            navigationScrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            for (int i = 0; i < tabs.Length; i++)
            {
                AdminTab tab = tabs[i];
                // Buttons are centered at x 80, half their width; the first sits 22 below the top
                // and each next one 49 lower, so the sixth tab (index 5) is at -22 - 5 * 49 =
                // -267.
                float y = -22f - i * (buttonHeight + spacing);
                GameObject buttonObject = AdminGui.Instance.CreateButton(
                    tab.ToString(),
                    listObject.transform,
                    new Vector2(0f, 1f),
                    new Vector2(0f, 1f),
                    new Vector2(buttonWidth / 2f, y),
                    buttonWidth,
                    buttonHeight
                );
                Button button = buttonObject.GetComponent<Button>();
                AdminTab capturedTab = tab;
                // A tab click leaves the log and hotkey views and stops any hotkey recording
                // before the new tab is drawn; the held keys are passed to SuppressHeld first.
                button.onClick.AddListener(() =>
                {
                    currentTab = capturedTab;
                    showingLog = false;
                    showingHotkeys = false;
                    CancelHotkeyEditing();
                    Plugin.Instance.Hotkeys.SuppressHeld(AdminKeyInput.Instance);
                    RenderCurrentTab();
                });
            }
        }

        /// <summary>
        /// Creates the 566 x 505 masked viewport right of the navigation and the content root that
        /// every tab draws into. The content's anchors and pivot are at its top-left, so
        /// anchoredPosition zero means scrolled to the top and SetContentHeight grows the page
        /// downward.
        /// </summary>
        private void BuildContent(Transform parent)
        {
            const float contentY = -70f;
            GameObject viewportObject = new GameObject(
                "ContentViewport",
                typeof(RectTransform),
                typeof(Image),
                typeof(Mask)
            );
            viewportObject.transform.SetParent(parent, false);

            RectTransform viewportRect = viewportObject.GetComponent<RectTransform>();
            viewportRect.anchorMin = new Vector2(0f, 1f);
            viewportRect.anchorMax = new Vector2(0f, 1f);
            viewportRect.pivot = new Vector2(0f, 1f);
            viewportRect.anchoredPosition = new Vector2(NavigationWidth, contentY);
            viewportRect.sizeDelta = new Vector2(566f, 505f);

            Image viewportImage = viewportObject.GetComponent<Image>();
            // With showMaskGraphic set, the 18% black backing stays visible while children are
            // clipped to it.
            viewportImage.color = new Color(0f, 0f, 0f, 0.18f);

            Mask mask = viewportObject.GetComponent<Mask>();
            mask.showMaskGraphic = true;

            contentRoot = new GameObject("Content", typeof(RectTransform));
            contentRoot.transform.SetParent(viewportObject.transform, false);

            RectTransform contentRect = contentRoot.GetComponent<RectTransform>();
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = new Vector2(0f, 1f);
            contentRect.pivot = new Vector2(0f, 1f);
            contentRect.anchoredPosition = Vector2.zero;
            // Starting size only; each tab sets its own height through SetContentHeight, which
            // also fixes the width at 566.
            contentRect.sizeDelta = new Vector2(580f, 900f);

            // Kept in contentScrollRect so ResetContentScroll and the hotkey scroll save and
            // restore can reach it.
            ScrollRect scrollRect = contentScrollRect = viewportObject.AddComponent<ScrollRect>();
            scrollRect.content = contentRect;
            scrollRect.viewport = viewportRect;
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            // Works out to 1340, larger than the navigation's 536, for the taller content pages.
            scrollRect.scrollSensitivity = 134f / 0.1f;
            scrollRect.verticalScrollbar = CreateContentScrollbar(parent);
            // Permanent keeps the scrollbar at x 766 visible even when the page fits.
            scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
        }

        /// <summary>
        /// Central rebuild: clears the content, scrolls to the top, forgets references into the old
        /// widgets, then draws either the hotkey view or the tab in currentTab. Nothing happens
        /// until BuildContent has created contentRoot. The hotkey view takes precedence over every
        /// tab.
        /// </summary>
        private void RenderCurrentTab()
        {
            if (contentRoot == null)
            {
                return;
            }

            // Destroy only completes after the current Update loop, so the child list does not
            // change during this loop; deactivating takes each old widget out of layout and input
            // at once.
            foreach (Transform child in contentRoot.transform)
            {
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }

            // Because this scrolls to the top, callers that want to keep their place, like the
            // hotkey list, must restore the position after this call.
            ResetContentScroll();
            // These fields point into widgets just destroyed. Clearing them keeps
            // RefreshCheatIndicators and RefreshEnvironmentControls from touching dead objects
            // until the new tab sets them again.
            visibleCheatToggles.Clear();
            poiButtonLabel = null;
            localEnvironmentStatus = globalTimeStatus = null;
            applyGlobalTime = resumeGlobalTime = null;
            if (showingHotkeys)
            {
                CreateHotkeysContent();
            }
            else if (currentTab == AdminTab.Cheats)
            {
                SetContentHeight(GetCheatsContentHeight());
                CreateCheatsContent();
            }
            else if (currentTab == AdminTab.Skills)
            {
                // Reloaded before GetSkillsContentHeight, which multiplies this list's count by
                // the row height.
                skillTypes = AdminCatalog.GetSkills();
                SetContentHeight(GetSkillsContentHeight());
                CreateSkillsContent();
            }
            else if (currentTab == AdminTab.Speeds)
            {
                CreateSpeedsContent();
            }
            else if (currentTab == AdminTab.Time)
            {
                CreateTimeContent();
            }
            else if (currentTab == AdminTab.Weather)
            {
                CreateWeatherContent();
            }
            else if (currentTab == AdminTab.Tools)
            {
                // Tools groups end at y -1086 (spawn protection at -906, 180 high) and the status
                // text, centered at -1150 and 80 high, ends at -1190, inside this height.
                SetContentHeight(1208f);
                CreateToolsContent();
            }
            else if (currentTab == AdminTab.Workbenches)
            {
                CreateWorkbenchesContent();
            }
            else if (currentTab == AdminTab.Inventory)
            {
                CreateInventoryContent();
            }
            else if (currentTab == AdminTab.Items)
            {
                // A first height is set here; RefreshItemsGrid and RefreshCreaturesGrid set it
                // again from the filtered count, so typing in the search box resizes the page
                // without a full rebuild.
                SetContentHeight(GetItemsContentHeight());
                CreateItemsContent();
            }
            else if (currentTab == AdminTab.Creatures)
            {
                SetContentHeight(GetCreaturesContentHeight());
                CreateCreaturesContent();
            }
            else if (currentTab == AdminTab.ESP)
            {
                // ESP toggles occupy two columns of three rows, the lowest at y -148 - 2 * 42 =
                // -232, inside this height.
                SetContentHeight(420f);
                CreateEspContent();
            }
            else
            {
                // About is the only AdminTab value not matched above; any unmatched value lands
                // here.
                CreateAboutContent();
            }
        }

        /// <summary>
        /// Writes the tab's enum name as a heading; only the About page calls it.
        /// </summary>
        private void CreateCurrentTabTitle()
        {
            AdminGui.Instance.CreateText(
                currentTab.ToString(),
                contentRoot.transform,
                new Vector2(0f, 1f),
                new Vector2(0f, 1f),
                new Vector2(130f, -30f),
                AdminGui.Instance.AveriaSerifBold,
                24,
                AdminGui.Instance.ValheimOrange,
                true,
                Color.black,
                ToolsButtonWidth,
                40f,
                false
            );
        }

        /// <summary>
        /// Lays out the Cheats page: a column of 19 toggles, the Other buttons, the Death and Ship
        /// toggles, then Fun and Boss powers below. Each toggle's index is its row within its
        /// group. Its starting state comes from the hotkey command with the same label, so a label
        /// must match the command name for the toggle to show the right state.
        /// </summary>
        private void CreateCheatsContent()
        {
            if (contentRoot == null)
            {
                return;
            }

            Transform toggleGroup = CreateGroupBox("Cheats", CheatsToggleGroupX, CheatsToggleGroupY, CheatsToggleGroupWidth, CheatsToggleGroupHeight);
            CreateCheatToggle(
                toggleGroup,
                0,
                "God Mode",
                AdminActions.OnGodModeToggled
            );
            CreateCheatToggle(
                toggleGroup,
                1,
                "Debug Mode",
                AdminActions.OnDebugModeToggled
            );
            CreateCheatToggle(
                toggleGroup,
                2,
                "Unlimited Stamina",
                AdminActions.OnUnlimitedStaminaToggled
            );
            CreateCheatToggle(
                toggleGroup,
                3,
                "Unlimited Eitr",
                AdminActions.OnUnlimitedEitrToggled
            );
            CreateCheatToggle(
                toggleGroup,
                4,
                "Fly Mode",
                AdminActions.OnFlyModeToggled,
                190f,
                250f,
                17
            );
            CreateCheatToggle(
                toggleGroup,
                5,
                "Infinite Jumps",
                AdminActions.OnInfiniteJumpsToggled,
                190f,
                250f,
                17
            );
            CreateCheatToggle(
                toggleGroup,
                6,
                "NoClip Mode",
                AdminActions.OnNoClipModeToggled,
                190f,
                250f,
                17
            );
            CreateCheatToggle(
                toggleGroup,
                7,
                "FreeCam Mode",
                AdminActions.OnFreeCamModeToggled,
                190f,
                250f,
                17
            );
            CreateCheatToggle(
                toggleGroup,
                8,
                "Ghost Mode",
                AdminActions.OnGhostModeToggled,
                190f,
                250f,
                17
            );
            CreateCheatToggle(
                toggleGroup,
                9,
                "No Carry Limit",
                AdminActions.OnNoCarryLimitToggled,
                190f,
                250f,
                17
            );
            CreateCheatToggle(
                toggleGroup,
                10,
                "No Build Cost",
                AdminActions.OnNoBuildCostToggled,
                190f,
                250f,
                17
            );
            CreateCheatToggle(
                toggleGroup,
                11,
                "Build Everywhere",
                AdminActions.OnBuildEverywhereToggled,
                190f,
                250f,
                17
            );
            CreateCheatToggle(
                toggleGroup,
                12,
                "No Structural Damage",
                AdminActions.OnNoStructuralDamageToggled,
                190f,
                250f,
                17
            );
            CreateCheatToggle(
                toggleGroup,
                13,
                "Disable Food Degradation",
                AdminActions.OnDisableFoodDegradationToggled,
                190f,
                250f,
                17
            );
            CreateCheatToggle(
                toggleGroup,
                14,
                "Disable Durability Loss",
                AdminActions.OnDisableDurabilityLossToggled,
                190f,
                250f,
                17
            );
            CreateCheatToggle(
                toggleGroup,
                15,
                "Unrestricted Portals",
                AdminActions.OnUnrestrictedPortalsToggled,
                190f,
                250f,
                17
            );
            CreateCheatToggle(
                toggleGroup,
                16,
                "Instant Crafting",
                AdminActions.OnInstantCraftingToggled,
                190f,
                250f,
                17
            );
            CreateCheatToggle(
                toggleGroup,
                17,
                "Forge: Always Succeed",
                AdminActions.OnForgeAlwaysSucceedToggled,
                190f,
                250f,
                17
            );
            CreateCheatToggle(toggleGroup, 18, "Map Teleport", AdminActions.OnMapTeleportToggled, 190f, 250f, 17);
            // The hint sits under the last toggle: index 18 puts that row at -52 - 18 * 34 = -664,
            // and the hint is centered at -694, inside the 722-high group.
            CreatePlainText("Shift + left-click on the large map", toggleGroup, new Vector2(174f, -694f), 288f, 24f, 13, TextAnchor.MiddleLeft);

            Transform buttonGroup = CreateGroupBox("Other", CheatsButtonGroupX, CheatsButtonGroupY, CheatsButtonGroupWidth, CheatsButtonGroupHeight);
            CreateCheatButton(buttonGroup, 0, "Quick Heal", AdminActions.OnQuickHealClicked);
            CreateCheatButton(buttonGroup, 1, "Give 1H Rested", AdminActions.OnGiveOneHourRestedClicked);
            CreateCheatButton(buttonGroup, 2, "Explore Map", AdminActions.OnExploreMapClicked);
            // The label Text is kept so RefreshCheatIndicators can update it from
            // AdminPoi.ButtonLabel without a rebuild.
            poiButtonLabel = CreateCheatButton(buttonGroup, 3, AdminPoi.ButtonLabel, AdminActions.OnRevealPoiClicked);
            CreateCheatButton(buttonGroup, 4, "Show World Seed", AdminActions.OnShowWorldSeedClicked);
            CreateCheatButton(buttonGroup, 5, "Reset Map", AdminActions.OnResetMapClicked);

            Transform deathGroup = CreateGroupBox("Death", CheatsDeathGroupX, CheatsDeathGroupY, CheatsDeathGroupWidth, CheatsDeathGroupHeight);
            // Death and Ship boxes are 180 wide, so their labels use a nearer X, a narrower width
            // and 14-point text.
            CreateCheatToggle(
                deathGroup,
                0,
                "Disable Item Loss",
                AdminActions.OnDisableItemLossToggled,
                124f,
                138f,
                14
            );
            CreateCheatToggle(
                deathGroup,
                1,
                "Disable Food Loss",
                AdminActions.OnDisableFoodLossToggled,
                124f,
                138f,
                14
            );
            CreateCheatToggle(
                deathGroup,
                2,
                "Disable Status Loss",
                AdminActions.OnDisableStatusLossToggled,
                124f,
                138f,
                14
            );
            CreateCheatToggle(
                deathGroup,
                3,
                "Disable Skill Loss",
                AdminActions.OnDisableSkillLossToggled,
                124f,
                138f,
                14
            );

            Transform shipGroup = CreateGroupBox("Ship", CheatsShipGroupX, CheatsShipGroupY, CheatsShipGroupWidth, CheatsShipGroupHeight);
            CreateCheatToggle(
                shipGroup,
                0,
                "Wind in back",
                AdminActions.OnEnableWindInBackToggled,
                118f,
                126f,
                14
            );
            CreateCheatToggle(
                shipGroup,
                1,
                "Speed hack",
                AdminActions.OnEnableShipSpeedHackToggled,
                118f,
                126f,
                14
            );

            // Draws the Fun group between the upper groups and Boss powers.
            CreateFunContent();

            Transform bossGroup = CreateGroupBox("Boss powers", CheatsBossGroupX, CheatsBossGroupY, CheatsBossGroupWidth, CheatsBossGroupHeight);
            // Each button passes its status effect name as a string to OnBossPowerClicked; seven
            // buttons fill two columns of four rows.
            CreateBossPowerButton(bossGroup, 0, "Eikthyr", "GP_Eikthyr");
            CreateBossPowerButton(bossGroup, 1, "The Elder", "GP_TheElder");
            CreateBossPowerButton(bossGroup, 2, "Bonemass", "GP_Bonemass");
            CreateBossPowerButton(bossGroup, 3, "Moder", "GP_Moder");
            CreateBossPowerButton(bossGroup, 4, "Yagluth", "GP_Yagluth");
            CreateBossPowerButton(bossGroup, 5, "The Queen", "GP_Queen");
            CreateBossPowerButton(bossGroup, 6, "Fader", "GP_Fader");
        }

        /// <summary>
        /// Adds one slider row per entry in skillTypes, which RenderCurrentTab has just reloaded.
        /// skillType is declared inside the loop, so each row's callback keeps its own skill.
        /// </summary>
        private void CreateSkillsContent()
        {
            if (contentRoot == null)
            {
                return;
            }

            for (int index = 0; index < skillTypes.Count; index++)
            {
                Skills.SkillType skillType = skillTypes[index];
                CreateSkillSlider(
                    index,
                    AdminCatalog.SkillName(skillType),
                    skillType,
                    value => AdminActions.SetSkill(skillType, value));
            }
        }

        /// <summary>
        /// Builds the World, Players and Admin functions groups, then terrain, pickup radius and
        /// spawn protection, with the access status at the bottom. Controls are enabled from
        /// AdminNetworkAccess flags read while drawing; UpdateAccess rebuilds this tab when the
        /// status text changes, which reads the flags again.
        /// </summary>
        private void CreateToolsContent()
        {
            if (contentRoot == null)
            {
                return;
            }
            Transform worldGroup = CreateGroupBox("World", CheatsToggleGroupX, -18f, 260f, 266f);
            CreateToolButton(worldGroup, 0, "Reset dungeons", AdminActions.OnResetDungeonsClicked).interactable = AdminNetworkAccess.ServerTools;
            // With LocalResets set, the labels say the reset works nearby; both resource buttons
            // depend on ResourceResets rather than ServerTools.
            CreateToolButton(worldGroup, 1, AdminNetworkAccess.LocalResets ? "Reset resources (nearby)" : "Reset resources", AdminActions.OnResetResourcesClicked).interactable = AdminNetworkAccess.ResourceResets;
            CreateToolButton(worldGroup, 2, AdminNetworkAccess.LocalResets ? "Nature (nearby)" : "Regenerate nature", AdminActions.OnRegenerateNatureClicked).interactable = AdminNetworkAccess.ResourceResets;
            // Remove Drops needs only general access, matching its hint text.
            CreateToolButton(worldGroup, 3, "Remove Drops", AdminToolRpcs.RequestRemoveDrops).interactable = AdminNetworkAccess.Allowed;
            CreatePlainText("Loaded drops within 50 m.\nNo admin required.", worldGroup, new Vector2(130f, -237f), 244f, ToolsButtonHeight, 13, TextAnchor.MiddleCenter);

            Transform playerGroup = CreateGroupBox("Players", 310f, -18f, 260f, 310f);
            Dropdown playerDropdown = CreatePlayerDropdown(playerGroup);
            playerDropdown.interactable = AdminNetworkAccess.ServerTools;
            // Each action reads the dropdown at click time through GetSelectedPlayerName, so the
            // placeholder entry becomes an empty name.
            CreateToolButton(playerGroup, 0, "Teleport to player", () => AdminActions.OnTeleportToPlayerClicked(GetSelectedPlayerName(playerDropdown)), -112f).interactable = AdminNetworkAccess.ServerTools;
            CreateToolButton(playerGroup, 1, "Teleport player to me", () => AdminActions.OnTeleportPlayerToMeClicked(GetSelectedPlayerName(playerDropdown)), -112f).interactable = AdminNetworkAccess.ServerTools;
            CreateToolButton(playerGroup, 2, "Kick player", () => AdminActions.OnKickPlayerClicked(GetSelectedPlayerName(playerDropdown)), -112f).interactable = AdminNetworkAccess.ServerTools;
            CreateToolButton(playerGroup, 3, "Ban player", () => AdminActions.OnBanPlayerClicked(GetSelectedPlayerName(playerDropdown)), -112f).interactable = AdminNetworkAccess.ServerTools;
            // Ward override fills the left half of this group; invisibility controls are added at
            // x 290 only when that module is loaded.
            Transform functionGroup = CreateGroupBox("Admin functions", CheatsToggleGroupX, -348f, 550f, 134f);
            CreateWardOverrideControls(functionGroup);
            if (AdminInvisibilityModule.Loaded) CreateInvisibilityControls(functionGroup, 290f);
            CreateTerrainAndPickupContent();
            CreateSpawnOverlayContent();
            // Shows AdminNetworkAccess.Status on its own; the longer combined text in accessStatus
            // is only used to detect changes.
            CreatePlainText(AdminNetworkAccess.Status, contentRoot.transform, new Vector2(295f, -1150f), 550f, 80f, 15, TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// Adds the search field, an empty grid root at (20, -142) and a controls root, then fills
        /// them. RefreshItemsGrid sizes the grid, sets the page height and moves the controls below
        /// the last row; the category buttons are drawn afterwards.
        /// </summary>
        private void CreateItemsContent()
        {
            if (contentRoot == null)
            {
                return;
            }

            CreateSearchInput();
            itemGridRoot = new GameObject("ItemGrid", typeof(RectTransform));
            itemGridRoot.transform.SetParent(contentRoot.transform, false);
            RectTransform gridRect = itemGridRoot.GetComponent<RectTransform>();
            gridRect.anchorMin = new Vector2(0f, 1f);
            gridRect.anchorMax = new Vector2(0f, 1f);
            gridRect.pivot = new Vector2(0f, 1f);
            gridRect.anchoredPosition = new Vector2(ItemContentX, ItemGridY);
            gridRect.sizeDelta = new Vector2(ItemSearchWidth, 320f);

            itemControlsRoot = new GameObject("ItemSpawnControls", typeof(RectTransform));
            itemControlsRoot.transform.SetParent(contentRoot.transform, false);
            RectTransform controlsRect = itemControlsRoot.GetComponent<RectTransform>();
            controlsRect.anchorMin = new Vector2(0f, 1f);
            controlsRect.anchorMax = new Vector2(0f, 1f);
            controlsRect.pivot = new Vector2(0f, 1f);
            // Only the size is set here; CreateItemSpawnControls moves the root below the grid
            // each time the row count changes.
            controlsRect.sizeDelta = new Vector2(560f, 150f);

            RefreshItemsGrid();
            CreateItemCategoryButtons();
        }

        /// <summary>
        /// Same structure as the Items tab with a biome row instead of categories. The grid and
        /// controls roots are kept in fields, so typing and selection can refresh them without a
        /// full rebuild.
        /// </summary>
        private void CreateCreaturesContent()
        {
            if (contentRoot == null)
            {
                return;
            }
            CreateCreatureSearchInput();
            CreateCreatureBiomeButtons();
            creatureGridRoot = new GameObject("CreatureGrid", typeof(RectTransform));
            creatureGridRoot.transform.SetParent(contentRoot.transform, false);
            RectTransform gridRect = creatureGridRoot.GetComponent<RectTransform>();
            gridRect.anchorMin = new Vector2(0f, 1f);
            gridRect.anchorMax = new Vector2(0f, 1f);
            gridRect.pivot = new Vector2(0f, 1f);
            gridRect.anchoredPosition = new Vector2(ItemContentX, ItemGridY);
            gridRect.sizeDelta = new Vector2(ItemSearchWidth, 320f);
            creatureControlsRoot = new GameObject("CreatureSpawnControls", typeof(RectTransform));
            creatureControlsRoot.transform.SetParent(contentRoot.transform, false);
            RectTransform controlsRect = creatureControlsRoot.GetComponent<RectTransform>();
            controlsRect.anchorMin = new Vector2(0f, 1f);
            controlsRect.anchorMax = new Vector2(0f, 1f);
            controlsRect.pivot = new Vector2(0f, 1f);
            controlsRect.sizeDelta = new Vector2(560f, 130f);
            RefreshCreaturesGrid();
        }

        /// <summary>
        /// Binds the search box and distance field straight to AdminEsp and adds one toggle per
        /// category. The search box writes on each keystroke without rebuilding; clear empties the
        /// setting and rebuilds so the field is recreated empty.
        /// </summary>
        private void CreateEspContent()
        {
            if (contentRoot == null) return;
            var search = CreateTextInput("EspSearch", contentRoot.transform, new Vector2(280f, EspSearchY),
                ItemSearchWidth, ToolsButtonHeight, AdminEsp.SearchText, "Search names or prefab IDs...");
            search.onValueChanged.AddListener(value => AdminEsp.SearchText = value);
            var clear = AdminGui.Instance.CreateButton("X", contentRoot.transform, new Vector2(0f,1f), new Vector2(0f,1f),
                new Vector2(521f, EspSearchY), 30f, 30f).GetComponent<Button>();
            clear.onClick.AddListener(() => { AdminEsp.SearchText = string.Empty; RenderCurrentTab(); });
            CreatePlainText("Max distance", contentRoot.transform, new Vector2(82f, EspDistanceY), 130f, 30f, 16, TextAnchor.MiddleLeft);
            // Filled from the current setting, with 300 as the placeholder.
            var distance = CreateTextInput("EspMaxDistance", contentRoot.transform, new Vector2(185f, EspDistanceY),
                80f, 34f, AdminEsp.MaxDistance.ToString(), "300");
            distance.contentType = InputField.ContentType.IntegerNumber;
            // Text that does not parse becomes 300, then the value is clamped to 1–300, so 0
            // becomes 1 and 1000 becomes 300. The field is rewritten without notify to show the
            // stored value.
            distance.onEndEdit.AddListener(value =>
            {
                if (!int.TryParse(value, out int parsed)) parsed = 300;
                AdminEsp.MaxDistance = Mathf.Clamp(parsed, 1, 300);
                distance.SetTextWithoutNotify(AdminEsp.MaxDistance.ToString());
            });
            CreatePlainText("meters", contentRoot.transform, new Vector2(284f, EspDistanceY), 90f, 30f, 16, TextAnchor.MiddleLeft);
            // Indices 0–2 fill the left column and 3–5 the right; see CreateEspToggle.
            CreateEspToggle(0, AdminEspCategory.Players, "Players");
            CreateEspToggle(1, AdminEspCategory.Creatures, "Creatures");
            CreateEspToggle(2, AdminEspCategory.DroppedItems, "Dropped Items");
            CreateEspToggle(3, AdminEspCategory.Resources, "Resources");
            CreateEspToggle(4, AdminEspCategory.Pickables, "Pickables");
            CreateEspToggle(5, AdminEspCategory.Dungeons, "Dungeons");
        }

        /// <summary>
        /// Each keystroke stores the text and refreshes only the grid and controls, then scrolls to
        /// the top; the search box is not recreated, so it keeps focus while typing.
        /// </summary>
        private void CreateCreatureSearchInput()
        {
            InputField searchInput = CreateTextInput(
                "CreatureSearch",
                contentRoot.transform,
                new Vector2(280f, ItemSearchY),
                ItemSearchWidth,
                ToolsButtonHeight,
                creatureSearchText,
                "Search all categories...");
            searchInput.onValueChanged.AddListener(value =>
            {
                creatureSearchText = value;
                RefreshCreaturesGrid();
                ResetContentScroll();
            });

            Button clearButton = AdminGui.Instance.CreateButton(
                "X",
                contentRoot.transform,
                new Vector2(0f, 1f),
                new Vector2(0f, 1f),
                new Vector2(521f, ItemSearchY),
                30f,
                30f).GetComponent<Button>();
            // Clear does a full rebuild because the field itself has to be recreated to show the
            // empty text.
            clearButton.onClick.AddListener(() =>
            {
                creatureSearchText = string.Empty;
                RenderCurrentTab();
            });
        }

        /// <summary>
        /// Draws the biome filter row in a fixed order, All first and Other last; the order only
        /// sets placement.
        /// </summary>
        private void CreateCreatureBiomeButtons()
        {
            AdminCreatureBiome[] biomes =
            {
                AdminCreatureBiome.All,
                AdminCreatureBiome.Meadows,
                AdminCreatureBiome.BlackForest,
                AdminCreatureBiome.Ocean,
                AdminCreatureBiome.Swamp,
                AdminCreatureBiome.Mountain,
                AdminCreatureBiome.Plains,
                AdminCreatureBiome.Mistlands,
                AdminCreatureBiome.Ashlands,
                AdminCreatureBiome.DeepNorth,
                AdminCreatureBiome.Other
            };
            // Gap = (520 - 11 * 44) / 10 = 3.6, so button i starts at x 20 + i * 47.6 and the last
            // ends at 20 + 476 + 44 = 540, the search field's right edge.
            float gap = (ItemSearchWidth - biomes.Length * CreatureBiomeButtonWidth) / (biomes.Length - 1f);
            for (int index = 0; index < biomes.Length; index++)
            {
                AdminCreatureBiome biome = biomes[index];
                CreateCreatureBiomeButton(biome, new Vector2(ItemContentX + index * (CreatureBiomeButtonWidth + gap), ItemCategoriesY));
            }
        }

        /// <summary>
        /// Builds a filter button from raw components, tinted orange for the selected biome.
        /// Choosing a biome clears the search text and the selected creature, then rebuilds the
        /// whole tab so highlight, grid and controls change together.
        /// </summary>
        private void CreateCreatureBiomeButton(AdminCreatureBiome biome, Vector2 position)
        {
            GameObject buttonObject = new GameObject(
                biome + "Filter",
                typeof(RectTransform),
                typeof(Image),
                typeof(Button),
                typeof(Outline));
            buttonObject.transform.SetParent(contentRoot.transform, false);

            RectTransform rect = buttonObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(CreatureBiomeButtonWidth, CreatureBiomeButtonHeight);

            Image image = buttonObject.GetComponent<Image>();
            image.color = selectedCreatureBiome == biome ? AdminGui.Instance.ValheimOrange : new Color(0f, 0f, 0f, 0.55f);
            image.raycastTarget = true;

            Outline outline = buttonObject.GetComponent<Outline>();
            outline.effectColor = new Color(0.95f, 0.48f, 0f, 0.95f);
            outline.effectDistance = new Vector2(1f, -1f);

            CreatePlainText(GetBiomeShortLabel(biome), buttonObject.transform, new Vector2(CreatureBiomeButtonWidth / 2f, -CreatureBiomeButtonHeight / 2f), CreatureBiomeButtonWidth, CreatureBiomeButtonHeight, 16, TextAnchor.MiddleCenter);
            Button button = buttonObject.GetComponent<Button>();
            button.onClick.AddListener(() =>
            {
                selectedCreatureBiome = biome;
                creatureSearchText = string.Empty;
                selectedCreature = null;
                RenderCurrentTab();
            });
            // The tooltip goes under the button, centered on it within GetTooltipPosition's clamp
            // range.
            AttachTooltip(buttonObject, GetBiomeDisplayName(biome), GetBiomeTooltip(biome), GetTooltipPosition(position, CreatureBiomeButtonHeight));
        }

        /// <summary>
        /// Redraws the creature cells and spawn controls for the current biome and search text
        /// without touching the search box. At least one row is counted, so an empty result still
        /// reserves space for the notice. For example, 7 matches give ceil(7 / 3) = 3 rows, a
        /// 138-high grid and a page height of 142 + 138 + 150 = 430.
        /// </summary>
        private void RefreshCreaturesGrid()
        {
            if (creatureGridRoot == null)
            {
                return;
            }
            foreach (Transform child in creatureGridRoot.transform)
            {
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
            List<AdminCreatureInfo> creatures = GetFilteredCreatures();
            int rows = Mathf.Max(1, Mathf.CeilToInt(creatures.Count / (float)CreatureGridColumns));
            creatureGridRoot.GetComponent<RectTransform>().sizeDelta = new Vector2(ItemSearchWidth, rows * CreatureRowHeight);
            SetContentHeight(GetCreaturesContentHeight(creatures.Count));
            // Controls are still drawn for an empty result; a search does not clear
            // selectedCreature, so an earlier selection can still be spawned.
            if (creatures.Count == 0)
            {
                CreatePlainText("No matching creatures", creatureGridRoot.transform, new Vector2(250f, -22f), 300f, 32f, 18, TextAnchor.MiddleCenter);
                CreateCreatureSpawnControls(creatures.Count);
                return;
            }
            for (int index = 0; index < creatures.Count; index++)
            {
                int row = index / CreatureGridColumns;
                int column = index % CreatureGridColumns;
                // Cells fill rows left to right: index 4 is row 1, column 1, at x 177.5 and y -46.
                CreateCreatureButton(creatures[index], new Vector2(GetCreatureColumnX(column), -row * CreatureRowHeight));
            }
            CreateCreatureSpawnControls(creatures.Count);
        }

        /// <summary>
        /// AdminCatalog filters the cached catalog by the chosen biome and the search text.
        /// </summary>
        private List<AdminCreatureInfo> GetFilteredCreatures()
        {
            return AdminCatalog.FilterCreatures(CreatureCatalog, selectedCreatureBiome, creatureSearchText);
        }

        /// <summary>
        /// Draws one creature cell, orange when its prefab name equals the selection's. Comparing
        /// names rather than objects keeps the highlight after the catalog is rebuilt on reopening.
        /// </summary>
        private void CreateCreatureButton(AdminCreatureInfo creature, Vector2 position)
        {
            GameObject buttonObject = new GameObject(
                creature.PrefabName,
                typeof(RectTransform),
                typeof(Image),
                typeof(Button),
                typeof(Outline));
            buttonObject.transform.SetParent(creatureGridRoot.transform, false);
            RectTransform rect = buttonObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(CreatureCellWidth, CreatureCellHeight);
            Image image = buttonObject.GetComponent<Image>();
            image.color = selectedCreature?.PrefabName == creature.PrefabName ? AdminGui.Instance.ValheimOrange : new Color(0f, 0f, 0f, 0.35f);
            image.raycastTarget = true;
            Outline outline = buttonObject.GetComponent<Outline>();
            outline.effectColor = new Color(0.95f, 0.48f, 0f, 0.55f);
            outline.effectDistance = new Vector2(1f, -1f);
            CreatePlainText(creature.DisplayName, buttonObject.transform, new Vector2(82.5f, -20f), 155f, CreatureCellHeight, 15, TextAnchor.MiddleCenter);
            Button button = buttonObject.GetComponent<Button>();
            // Choosing a creature that cannot be tamed switches the tamed choice off so it is not
            // carried over; the refresh then redraws the highlight and controls.
            button.onClick.AddListener(() =>
            {
                selectedCreature = creature;
                if (!creature.CanSpawnTamed)
                {
                    spawnCreatureTamed = false;
                }
                RefreshCreaturesGrid();
            });
            string description = creature.PrefabName + "\n" + (creature.CanSpawnTamed
                ? "Can be spawned tamed."
                : "Cannot be spawned tamed.");
            // The cell position is grid-local, so the grid offset (20, -142) is added to place the
            // tooltip in content coordinates.
            AttachTooltip(
                buttonObject,
                creature.DisplayName,
                description,
                GetTooltipPosition(new Vector2(ItemContentX + position.x, ItemGridY + position.y), CreatureCellHeight));
        }

        /// <summary>
        /// Rebuilds the controls below the grid: selected name, tamed toggle, star buttons and the
        /// spawn button. The root moves to y -142 - rows * 46 - 36; with 3 rows that is -316.
        /// </summary>
        private void CreateCreatureSpawnControls(int creatureCount)
        {
            if (creatureControlsRoot == null)
            {
                return;
            }
            foreach (Transform child in creatureControlsRoot.transform)
            {
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
            int rows = Mathf.Max(1, Mathf.CeilToInt(creatureCount / (float)CreatureGridColumns));
            creatureControlsRoot.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, ItemGridY - rows * CreatureRowHeight - 36f);
            Transform parent = creatureControlsRoot.transform;
            selectedCreatureText = CreatePlainText(string.Empty, parent, new Vector2(155f, 0f), 280f, 30f, 16, TextAnchor.MiddleLeft);
            UpdateSelectedCreatureText();
            Toggle tamedToggle = AdminGui.Instance.CreateToggle(parent, 32f, 32f).GetComponent<Toggle>();
            RectTransform toggleRect = tamedToggle.GetComponent<RectTransform>();
            toggleRect.anchorMin = new Vector2(0f, 1f);
            toggleRect.anchorMax = new Vector2(0f, 1f);
            toggleRect.pivot = new Vector2(0f, 1f);
            toggleRect.anchoredPosition = new Vector2(318f, 15f);
            // The tamed toggle is usable only when the selected creature allows taming and shows
            // on only when that and the stored choice both hold; with no selection it is disabled
            // and off.
            tamedToggle.interactable = selectedCreature?.CanSpawnTamed == true;
            tamedToggle.SetIsOnWithoutNotify(spawnCreatureTamed && tamedToggle.interactable);
            tamedToggle.onValueChanged.AddListener(value => spawnCreatureTamed = value);
            CreateToggleLabel("Tamed", parent, new Vector2(415f, -1f), 110f, 32f, 16);
            CreatePlainText("Stars", parent, new Vector2(75f, -48f), 100f, 30f, 16, TextAnchor.MiddleLeft);
            // creatureLevel runs 1–3 while the buttons read 0–2, one less than the level. Buttons
            // sit at x 142, 192 and 242, and the one equal to creatureLevel is tinted orange.
            for (int level = 1; level <= 3; level++)
            {
                int starLevel = level;
                string label = starLevel == 1 ? "0" : (starLevel - 1).ToString();
                GameObject starButton = AdminGui.Instance.CreateButton(
                    label,
                    parent,
                    new Vector2(0f, 1f),
                    new Vector2(0f, 1f),
                    new Vector2(142f + (level - 1) * 50f, -48f),
                    42f,
                    34f);
                Image image = starButton.GetComponent<Image>();
                if (image != null && creatureLevel == starLevel)
                {
                    image.color = AdminGui.Instance.ValheimOrange;
                }
                starButton.GetComponent<Button>().onClick.AddListener(() =>
                {
                    creatureLevel = starLevel;
                    RefreshCreaturesGrid();
                });
            }
            GameObject spawnButton = AdminGui.Instance.CreateButton(
                "Spawn creature",
                parent,
                new Vector2(0f, 1f),
                new Vector2(0f, 1f),
                new Vector2(395f, -48f),
                220f,
                ToolsButtonHeight);
            // Passes the stored selection as it is, null included when nothing has been chosen.
            spawnButton.GetComponent<Button>().onClick.AddListener(() => AdminActions.SpawnCreature(selectedCreature, creatureLevel, spawnCreatureTamed));
        }

        /// <summary>
        /// Item search follows the creature search pattern: keystrokes refresh only the grid and
        /// controls, and clear rebuilds the tab.
        /// </summary>
        private void CreateSearchInput()
        {
            InputField searchInput = CreateTextInput(
                "ItemSearch",
                contentRoot.transform,
                new Vector2(280f, ItemSearchY),
                ItemSearchWidth,
                ToolsButtonHeight,
                itemSearchText,
                "Search all categories...");
            searchInput.onValueChanged.AddListener(value =>
            {
                itemSearchText = value;
                RefreshItemsGrid();
                ResetContentScroll();
            });

            Button clearButton = AdminGui.Instance.CreateButton(
                "X",
                contentRoot.transform,
                new Vector2(0f, 1f),
                new Vector2(0f, 1f),
                new Vector2(521f, ItemSearchY),
                30f,
                30f).GetComponent<Button>();
            clearButton.onClick.AddListener(() =>
            {
                itemSearchText = string.Empty;
                RenderCurrentTab();
            });
        }

        /// <summary>
        /// Draws the eleven category filters, each showing the icon of the first catalog item in
        /// that category that has one. Gap = (520 - 11 * 42) / 10 = 5.8, so button i starts at x 20
        /// + i * 47.8 and the last ends at 540.
        /// </summary>
        private void CreateItemCategoryButtons()
        {
            var items = ItemCatalog;
            AdminItemCategory[] categories =
            {
                AdminItemCategory.Ammo,
                AdminItemCategory.Weapons,
                AdminItemCategory.Bows,
                AdminItemCategory.Armor,
                AdminItemCategory.Shields,
                AdminItemCategory.Tools,
                AdminItemCategory.Food,
                AdminItemCategory.Materials,
                AdminItemCategory.Trophies,
                AdminItemCategory.Accessories,
                AdminItemCategory.Other
            };

            float gap = (ItemSearchWidth - categories.Length * ItemCategoryButtonSize) / (categories.Length - 1f);
            for (int index = 0; index < categories.Length; index++)
            {
                AdminItemCategory category = categories[index];
                // When no item of the category has an icon, FirstOrDefault gives null and the icon
                // stays null, so the button shows a letter instead.
                Sprite icon = items
                    .FirstOrDefault(item => item.Category == category && item.Icon != null)
                    ?.Icon;
                CreateItemCategoryButton(category, icon, new Vector2(ItemContentX + index * (ItemCategoryButtonSize + gap), ItemCategoriesY));
            }
        }

        /// <summary>
        /// Builds one category filter. Choosing it clears the search, the selected item and the
        /// quality, then rebuilds so highlight, grid and controls agree.
        /// </summary>
        private void CreateItemCategoryButton(AdminItemCategory category, Sprite icon, Vector2 position)
        {
            GameObject buttonObject = new GameObject(
                category + "Filter",
                typeof(RectTransform),
                typeof(Image),
                typeof(Button),
                typeof(Outline));
            buttonObject.transform.SetParent(contentRoot.transform, false);

            RectTransform rect = buttonObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(ItemCategoryButtonSize, ItemCategoryButtonSize);

            Image image = buttonObject.GetComponent<Image>();
            image.color = selectedItemCategory == category ? AdminGui.Instance.ValheimOrange : new Color(0f, 0f, 0f, 0.55f);
            image.raycastTarget = true;

            Outline outline = buttonObject.GetComponent<Outline>();
            outline.effectColor = new Color(0.95f, 0.48f, 0f, 0.95f);
            outline.effectDistance = new Vector2(1f, -1f);

            if (icon != null)
            {
                Image iconImage = CreateChildImage("Icon", buttonObject.transform, icon, 32f, 32f);
                iconImage.color = Color.white;
            }
            else
            {
                // The first letter of the enum name; Ammo and Armor both show "A".
                CreatePlainText(
                    category.ToString().Substring(0, 1),
                    buttonObject.transform,
                    new Vector2(21f, -21f),
                    42f,
                    42f,
                    18,
                    TextAnchor.MiddleCenter);
            }

            Button button = buttonObject.GetComponent<Button>();
            button.onClick.AddListener(() =>
            {
                selectedItemCategory = category;
                itemSearchText = string.Empty;
                selectedItem = null;
                itemSpawnQuality = 1;
                RenderCurrentTab();
            });
            AttachTooltip(buttonObject, category.ToString(), GetCategoryTooltip(category), GetTooltipPosition(position, ItemCategoryButtonSize));
        }

        /// <summary>
        /// Redraws the item cells and spawn controls for the current filter. The selection is
        /// looked up again in ItemCatalog by prefab name, since the catalog is rebuilt on
        /// reopening; with no match it becomes null. Rows count at least one: 20 matches give
        /// ceil(20 / 8) = 3 rows, a 174-high grid and a page height of 142 + 174 + 175 = 491.
        /// </summary>
        private void RefreshItemsGrid()
        {
            if (itemGridRoot == null)
            {
                return;
            }
            foreach (Transform child in itemGridRoot.transform)
            {
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }

            List<AdminItemInfo> items = GetFilteredItems();
            // The lookup uses the full catalog, not the filtered list, so a selected item stays
            // selected while the search hides it.
            selectedItem = selectedItem == null
                ? null
                : ItemCatalog.FirstOrDefault(item => item.PrefabName == selectedItem.PrefabName);
            // ClampQuality keeps the stored level within the item's range; with no selection
            // quality goes back to 1.
            itemSpawnQuality = selectedItem?.ClampQuality(itemSpawnQuality) ?? 1;
            int rows = Mathf.Max(1, Mathf.CeilToInt(items.Count / (float)ItemGridColumns));
            itemGridRoot.GetComponent<RectTransform>().sizeDelta = new Vector2(ItemSearchWidth, rows * ItemCellSize);
            SetContentHeight(GetItemsContentHeight(items.Count));
            if (items.Count == 0)
            {
                CreatePlainText("No matching items", itemGridRoot.transform, new Vector2(190f, -25f), 300f, 32f, 18, TextAnchor.MiddleCenter);
                CreateItemSpawnControls(items.Count);
                return;
            }
            for (int index = 0; index < items.Count; index++)
            {
                int row = index / ItemGridColumns;
                int column = index % ItemGridColumns;
                // Index 9 lands in row 1, column 1, at x 66 and y -58.
                CreateItemIconButton(items[index], new Vector2(GetItemColumnX(column), -row * ItemCellSize));
            }
            CreateItemSpawnControls(items.Count);
        }

        private List<AdminItemInfo> GetFilteredItems()
        {
            return AdminCatalog.FilterItems(ItemCatalog, selectedItemCategory, itemSearchText);
        }

        /// <summary>
        /// Draws a 58-unit cell with the item's icon, or a blue square with "V" when it has none,
        /// highlighted when it is the selection.
        /// </summary>
        private void CreateItemIconButton(AdminItemInfo item, Vector2 position)
        {
            GameObject buttonObject = new GameObject(
                item.PrefabName,
                typeof(RectTransform),
                typeof(Image),
                typeof(Button));
            buttonObject.transform.SetParent(itemGridRoot.transform, false);

            RectTransform rect = buttonObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(ItemCellSize, ItemCellSize);

            Image image = buttonObject.GetComponent<Image>();
            image.color = selectedItem?.PrefabName == item.PrefabName ? AdminGui.Instance.ValheimOrange : new Color(0f, 0f, 0f, 0.08f);
            image.raycastTarget = true;

            if (item.Icon != null)
            {
                CreateChildImage("Icon", buttonObject.transform, item.Icon, ItemIconSize, ItemIconSize);
            }
            else
            {
                Image missingIcon = CreateChildImage("MissingIcon", buttonObject.transform, null, ItemIconSize, ItemIconSize);
                missingIcon.color = new Color(0.23f, 0.36f, 0.48f, 1f);
                CreatePlainText(
                    "V",
                    missingIcon.transform,
                    new Vector2(ItemIconSize / 2f, -ItemIconSize / 2f),
                    ItemIconSize,
                    ItemIconSize,
                    30,
                    TextAnchor.MiddleCenter);
            }

            Button button = buttonObject.GetComponent<Button>();
            button.onClick.AddListener(() =>
            {
                // Quality resets to 1 only when a different item is chosen; clicking the selected
                // item again keeps its quality.
                if (selectedItem?.PrefabName != item.PrefabName)
                {
                    itemSpawnQuality = 1;
                }
                selectedItem = item;
                RefreshItemsGrid();
            });
            // The description is the prefab name, with a note added when the icon is missing.
            string tooltipDescription = item.PrefabName + (item.Icon == null ? "\nNo standard icon available." : "");
            AttachTooltip(
                buttonObject,
                item.DisplayName,
                tooltipDescription,
                GetTooltipPosition(new Vector2(ItemContentX + position.x, ItemGridY + position.y), ItemCellSize));
        }

        /// <summary>
        /// Rebuilds the amount, quality and spawn controls below the grid at y -142 - rows * 58 -
        /// 34; with 3 rows that is -350. The spawn buttons read itemSpawnAmount and
        /// itemSpawnQuality at click time, so later edits take effect without a rebuild.
        /// </summary>
        private void CreateItemSpawnControls(int itemCount)
        {
            if (itemControlsRoot == null)
            {
                return;
            }
            foreach (Transform child in itemControlsRoot.transform)
            {
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
            int rows = Mathf.Max(1, Mathf.CeilToInt(itemCount / (float)ItemGridColumns));
            itemControlsRoot.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, ItemGridY - rows * ItemCellSize - 34f);

            Transform parent = itemControlsRoot.transform;
            selectedItemText = CreatePlainText(string.Empty, parent, new Vector2(150f, 0f), 260f, 30f, 16, TextAnchor.MiddleLeft);
            UpdateSelectedItemText();

            CreatePlainText("Amount", parent, new Vector2(345f, 0f), 100f, 30f, 16, TextAnchor.MiddleLeft);
            InputField amountInput = CreateTextInput("ItemAmount", parent, new Vector2(435f, 0f), 70f, 34f, itemSpawnAmount.ToString(), "1");
            amountInput.contentType = InputField.ContentType.IntegerNumber;
            // Unparsable text becomes 1 and numbers are clamped to 1–100, so 250 shows as 100; the
            // field is rewritten without notify.
            amountInput.onEndEdit.AddListener(value =>
            {
                if (!int.TryParse(value, out itemSpawnAmount))
                {
                    itemSpawnAmount = 1;
                }
                itemSpawnAmount = Mathf.Clamp(itemSpawnAmount, 1, 100);
                amountInput.SetTextWithoutNotify(itemSpawnAmount.ToString());
            });

            CreatePlainText("Quality", parent, new Vector2(80f, -50f), 120f, 34f, 16, TextAnchor.MiddleLeft);
            // With no selection the dropdown holds one "Select an item" entry at index 0, matching
            // quality 1. An item with maximum 3 gets entries 1, 2 and 3, and the index is quality
            // - 1.
            int maximumQuality = selectedItem?.MaxQuality ?? 1;
            var qualityOptions = selectedItem == null
                ? new List<Dropdown.OptionData> { new Dropdown.OptionData("Select an item") }
                : Enumerable.Range(1, maximumQuality).Select(level => new Dropdown.OptionData(level.ToString())).ToList();
            Dropdown qualityDropdown = CreateDropdown("ItemQualityDropdown", parent, new Vector2(215f, -50f), 140f,
                qualityOptions, itemSpawnQuality - 1);
            // Disabled when nothing is selected or the item has only one quality level.
            qualityDropdown.interactable = selectedItem != null && maximumQuality > 1;
            // Index 0 means quality 1; ClampQuality keeps the result within the item's range.
            qualityDropdown.onValueChanged.AddListener(index => itemSpawnQuality = selectedItem?.ClampQuality(index + 1) ?? 1);
            CreatePlainText(selectedItem == null ? string.Empty : maximumQuality > 1 ? $"Maximum: {maximumQuality}" : "Not upgradeable",
                parent, new Vector2(402f, -50f), 190f, 34f, 16, TextAnchor.MiddleLeft);

            GameObject spawnInWorld = AdminGui.Instance.CreateButton("Spawn in world", parent, new Vector2(0f, 1f),
                new Vector2(0f, 1f), new Vector2(150f, -104f), 220f, ToolsButtonHeight);
            spawnInWorld.GetComponent<Button>().onClick.AddListener(() => AdminActions.SpawnItemInWorld(selectedItem, itemSpawnAmount, itemSpawnQuality));

            GameObject spawnInInventory = AdminGui.Instance.CreateButton("Spawn in inventory", parent, new Vector2(0f, 1f),
                new Vector2(0f, 1f), new Vector2(390f, -104f), 220f, ToolsButtonHeight);
            spawnInInventory.GetComponent<Button>().onClick.AddListener(() => AdminActions.SpawnItemInInventory(selectedItem, itemSpawnAmount, itemSpawnQuality));
        }

        /// <summary>
        /// Left edge of a column within the grid: with a gap of 8, column c starts at c * 66, so
        /// column 7 starts at 462 and ends at 520.
        /// </summary>
        private static float GetItemColumnX(int column)
        {
            float gap = (ItemSearchWidth - ItemGridColumns * ItemCellSize) / (ItemGridColumns - 1f);
            return column * (ItemCellSize + gap);
        }
        /// <summary>
        /// Same rule for three columns: with a gap of 12.5 they start at 0, 177.5 and 355, the last
        /// ending at 520.
        /// </summary>
        private static float GetCreatureColumnX(int column)
        {
            float gap = (ItemSearchWidth - CreatureGridColumns * CreatureCellWidth) / (CreatureGridColumns - 1f);
            return column * (CreatureCellWidth + gap);
        }

        /// <summary>
        /// Places a tooltip's top-center under its target: x is the target's center clamped to
        /// 120–420, y is 8 below its bottom. An item cell at content (482, -142) gives x 511,
        /// clamped to 420, and y -142 - 58 - 8 = -208.
        /// </summary>
        private static Vector2 GetTooltipPosition(Vector2 targetTopLeft, float targetSize)
        {
            return new Vector2(
                Mathf.Clamp(targetTopLeft.x + targetSize / 2f, 120f, 420f),
                targetTopLeft.y - targetSize - 8f
            );
        }

        /// <summary>
        /// Adds a hover component whose Show and Hide callbacks build and remove the shared
        /// tooltip; title, description and position are fixed when the target is built.
        /// </summary>
        private void AttachTooltip(GameObject target, string title, string description, Vector2 position)
        {
            AdminTooltipHover hover = target.AddComponent<AdminTooltipHover>();
            hover.Show = () => ShowTooltip(title, description, position);
            hover.Hide = HideTooltip;
        }

        /// <summary>
        /// Replaces any visible tooltip with one parented to the content root, so its position is
        /// in content coordinates and it scrolls with the page. With a description it is 300 x 74;
        /// without one it is 34 high and title.Length * 13 + 34 wide, clamped to 120–300, so a
        /// 10-letter title gives 164.
        /// </summary>
        private void ShowTooltip(string title, string description, Vector2 position)
        {
            if (contentRoot == null)
            {
                return;
            }
            HideTooltip();
            bool hasDescription = !string.IsNullOrWhiteSpace(description);
            float tooltipWidth = hasDescription ? 300f : Mathf.Clamp(title.Length * 13 + 34f, 120f, 300f);
            float tooltipHeight = hasDescription ? 74f : 34f;
            itemTooltip = new GameObject("ItemTooltip", typeof(RectTransform), typeof(Image), typeof(Outline));
            itemTooltip.transform.SetParent(contentRoot.transform, false);
            RectTransform rect = itemTooltip.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(tooltipWidth, tooltipHeight);
            Image image = itemTooltip.GetComponent<Image>();
            image.color = new Color(0f, 0f, 0f, 0.88f);
            // Not a raycast target, so the pointer over the tooltip still reaches the controls
            // beneath it.
            image.raycastTarget = false;
            Outline outline = itemTooltip.GetComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.95f);
            outline.effectDistance = new Vector2(1f, -1f);
            CreateTooltipText(title, itemTooltip.transform, new Vector2(0f, -18f), tooltipWidth - 20, 26f, 18, TextAnchor.MiddleCenter).color = AdminGui.Instance.ValheimOrange;
            if (hasDescription)
            {
                CreateTooltipText(description, itemTooltip.transform, new Vector2(0f, -50f), tooltipWidth - 22, 38f, 15, TextAnchor.MiddleCenter);
            }
            // Moved to the last sibling so it draws above the grid and buttons added before it.
            itemTooltip.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Destroys the current tooltip and clears the reference; does nothing when none exists.
        /// </summary>
        private void HideTooltip()
        {
            if (itemTooltip != null)
            {
                UnityEngine.Object.Destroy(itemTooltip);
                itemTooltip = null;
            }
        }

        /// <summary>
        /// Description for each category filter; any other value gets an empty string, which
        /// ShowTooltip treats as no description.
        /// </summary>
        private static string GetCategoryTooltip(AdminItemCategory category)
        {
            switch (category)
            {
                case AdminItemCategory.Ammo: return "Show all ammunition.";
                case AdminItemCategory.Weapons: return "Show all melee weapons.";
                case AdminItemCategory.Bows: return "Show all bows and crossbows.";
                case AdminItemCategory.Armor: return "Show all armor pieces.";
                case AdminItemCategory.Shields: return "Show all shields.";
                case AdminItemCategory.Tools: return "Show all tools.";
                case AdminItemCategory.Food: return "Show all food and consumables.";
                case AdminItemCategory.Materials: return "Show all crafting materials.";
                case AdminItemCategory.Trophies: return "Show all trophies.";
                case AdminItemCategory.Accessories: return "Show utility equipment and trinkets.";
                case AdminItemCategory.Other: return "Show miscellaneous, customization and unclassified items.";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Short label drawn inside the 44-wide biome button; "?" for any value not listed.
        /// </summary>
        private static string GetBiomeShortLabel(AdminCreatureBiome biome)
        {
            switch (biome)
            {
                case AdminCreatureBiome.Meadows: return "ME";
                case AdminCreatureBiome.BlackForest: return "BF";
                case AdminCreatureBiome.Ocean: return "OC";
                case AdminCreatureBiome.Swamp: return "SW";
                case AdminCreatureBiome.Mountain: return "MT";
                case AdminCreatureBiome.Plains: return "PL";
                case AdminCreatureBiome.Mistlands: return "MI";
                case AdminCreatureBiome.Ashlands: return "AS";
                case AdminCreatureBiome.DeepNorth: return "DN";
                case AdminCreatureBiome.All: return "ALL";
                case AdminCreatureBiome.Other: return "OTH";
                default: return "?";
            }
        }
        /// <summary>
        /// Adds the space for the two multi-word biome names; every other value uses its enum name.
        /// </summary>
        private static string GetBiomeDisplayName(AdminCreatureBiome biome)
        {
            switch (biome)
            {
                case AdminCreatureBiome.BlackForest: return "Black Forest";
                case AdminCreatureBiome.DeepNorth: return "Deep North";
                default: return biome.ToString();
            }
        }
        /// <summary>
        /// All and Other get their own text; every other biome gets a sentence built from its
        /// display name.
        /// </summary>
        private static string GetBiomeTooltip(AdminCreatureBiome biome)
        {
            if (biome == AdminCreatureBiome.Other)
                return "Creatures without a known biome, including special and summoned variants.";
            if (biome == AdminCreatureBiome.All)
                return "Show every registered creature.";
            return "Show " + GetBiomeDisplayName(biome) + " creatures, including locations, dungeons and progression-dependent spawns.";
        }

        /// <summary>
        /// Adds a titled, outlined box to the content root with its top-left at (x, y) and returns
        /// its transform. Callers anchor children at the box's top-left, so their coordinates are
        /// offsets from that corner. The object name is the title with spaces removed.
        /// </summary>
        private Transform CreateGroupBox(
            string title,
            float x,
            float y,
            float width,
            float height
        )
        {
            GameObject groupObject = new GameObject(title.Replace(" ", ""), typeof(RectTransform), typeof(Image), typeof(Outline));
            groupObject.transform.SetParent(contentRoot.transform, false);

            RectTransform groupRect = groupObject.GetComponent<RectTransform>();
            groupRect.anchorMin = new Vector2(0f, 1f);
            groupRect.anchorMax = new Vector2(0f, 1f);
            groupRect.pivot = new Vector2(0f, 1f);
            groupRect.anchoredPosition = new Vector2(x, y);
            groupRect.sizeDelta = new Vector2(width, height);

            Image groupImage = groupObject.GetComponent<Image>();
            // Uses the theme's surface color when OptionalAuga.AugaTheme is enabled, otherwise a
            // 22% black fill.
            groupImage.color = OptionalAuga.AugaTheme.Enabled ? OptionalAuga.AugaTheme.Surface : new Color(0f, 0f, 0f, 0.22f);
            Outline groupOutline = groupObject.GetComponent<Outline>();
            groupOutline.effectColor = new Color(0f, 0f, 0f, 0.85f);
            groupOutline.effectDistance = new Vector2(1f, -1f);

            AdminGui.Instance.CreateText(
                title,
                groupObject.transform,
                new Vector2(0f, 1f),
                new Vector2(0f, 1f),
                new Vector2(width / 2f, -20f),
                AdminGui.Instance.AveriaSerifBold,
                18,
                AdminGui.Instance.ValheimOrange,
                true,
                Color.black,
                width - 20f,
                28f,
                false
            );

            return groupObject.transform;
        }

        /// <summary>
        /// Adds a toggle and its label at a row of a group, the row's y being -52 - index * 34, so
        /// row 3 is at -154. The toggle is registered under its label, so two toggles with the same
        /// label leave only the later one in visibleCheatToggles.
        /// </summary>
        private void CreateCheatToggle(
            Transform parent,
            int index,
            string label,
            System.Action<bool> onChanged,
            float labelX = 190f,
            float labelWidth = 250f,
            int fontSize = 17
        )
        {
            float y = -52f - index * 34f;

            GameObject toggleObject = AdminGui.Instance.CreateToggle(parent, 32f, 32f);
            RectTransform toggleRect = toggleObject.GetComponent<RectTransform>();
            toggleRect.anchorMin = new Vector2(0f, 1f);
            toggleRect.anchorMax = new Vector2(0f, 1f);
            toggleRect.pivot = new Vector2(0f, 1f);
            toggleRect.anchoredPosition = new Vector2(22f, y + 14f);

            Toggle toggle = toggleObject.GetComponent<Toggle>();
            visibleCheatToggles[label] = toggle;
            // Set without notify so drawing the page does not run onChanged; a label with no
            // matching command shows off.
            toggle.SetIsOnWithoutNotify(Plugin.Instance.Hotkeys.FindCommand(label)?.Enabled == true);
            // onChanged runs for user clicks only, since RefreshCheatIndicators also syncs without
            // notify.
            toggle.onValueChanged.AddListener(enabled => onChanged(enabled));

            GameObject labelObject = AdminGui.Instance.CreateText(
                label,
                parent,
                new Vector2(0f, 1f),
                new Vector2(0f, 1f),
                new Vector2(labelX, y + 6f),
                AdminGui.Instance.AveriaSerif,
                fontSize,
                Color.white,
                true,
                Color.black,
                labelWidth,
                28f,
                false
            );
            labelObject.name = "ToggleLabel";
            labelObject.GetComponent<Text>().alignment = TextAnchor.MiddleLeft;
        }

        /// <summary>
        /// Places category toggles in two columns of three: index / 3 picks x 24 or 292 and index %
        /// 3 the row, so index 4 is at x 292, y -190. The toggle reads and writes the category's
        /// state in AdminEsp directly.
        /// </summary>
        private void CreateEspToggle(int index, AdminEspCategory category, string label)
        {
            if (contentRoot == null) return;
            int column = index / 3;
            int row = index % 3;
            float x = column == 0 ? 24f : 292f;
            float y = EspToggleStartY - row * EspToggleRowHeight;
            GameObject toggleObject = AdminGui.Instance.CreateToggle(contentRoot.transform, 32f, 32f);
            RectTransform toggleRect = toggleObject.GetComponent<RectTransform>();
            toggleRect.anchorMin = new Vector2(0f, 1f);
            toggleRect.anchorMax = new Vector2(0f, 1f);
            toggleRect.pivot = new Vector2(0f, 1f);
            toggleRect.anchoredPosition = new Vector2(x, y + 16f);
            Toggle toggle = toggleObject.GetComponent<Toggle>();
            toggle.SetIsOnWithoutNotify(AdminEsp.GetCategoryEnabled(category));
            toggle.onValueChanged.AddListener(enabled => AdminEsp.SetCategoryEnabled(category, enabled));
            CreateToggleLabel(label, contentRoot.transform, new Vector2(x + 145f, y), 190f, 30f, 17);
        }

        /// <summary>
        /// Adds a 150 x 36 button centered at x 90 of a group, rows 44 apart from y -58, and
        /// returns its label Text for later updates.
        /// </summary>
        private Text CreateCheatButton(
            Transform parent,
            int index,
            string label,
            UnityAction onClicked
        )
        {
            float y = -58f - index * 44f;
            GameObject buttonObject = AdminGui.Instance.CreateButton(
                label,
                parent,
                new Vector2(0f, 1f),
                new Vector2(0f, 1f),
                new Vector2(90f, y),
                150f,
                36f
            );

            Button button = buttonObject.GetComponent<Button>();
            button.onClick.AddListener(onClicked);
            return buttonObject.GetComponentInChildren<Text>();
        }

        /// <summary>
        /// Lays out boss buttons four per column: index / 4 picks x 140 or 390 and index % 4 the
        /// row, so index 5 is at (390, -102).
        /// </summary>
        private static void CreateBossPowerButton(
            Transform parent,
            int index,
            string label,
            string statusEffectName
        )
        {
            int column = index / 4;
            int row = index % 4;
            float x = column == 0 ? 140f : 390f;
            float y = -58f - row * 44f;
            GameObject buttonObject = AdminGui.Instance.CreateButton(
                label,
                parent,
                new Vector2(0f, 1f),
                new Vector2(0f, 1f),
                new Vector2(x, y),
                220f,
                36f
            );

            Button button = buttonObject.GetComponent<Button>();
            button.onClick.AddListener(() => AdminActions.OnBossPowerClicked(statusEffectName));
        }

        /// <summary>
        /// Adds a 240 x 38 button centered at x 130, rows 46 apart from startY; the Players group
        /// passes -112 to leave room for its dropdown. Returns the Button so callers can set
        /// interactable.
        /// </summary>
        private static Button CreateToolButton(Transform parent, int index, string label, UnityAction onClicked, float startY = -58f)
        {
            GameObject buttonObject = AdminGui.Instance.CreateButton(label, parent, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(130f, startY - index * 46f), ToolsButtonWidth, ToolsButtonHeight);
            buttonObject.GetComponent<Button>().onClick.AddListener(onClicked);
            return buttonObject.GetComponent<Button>();
        }

        private Dropdown CreatePlayerDropdown(Transform parent)
        {
            // The chosen name is kept when the tab is drawn again; a player who left falls back to
            // the first entry.
            List<Dropdown.OptionData> options = CreatePlayerOptions();
            Dropdown dropdown = CreateDropdown("OnlinePlayersDropdown", parent, new Vector2(130f, -62f), ToolsButtonWidth, options, Math.Max(0, options.FindIndex(option => option.text == selectedPlayer)));
            // selectedPlayer changes only when the user picks an entry; the player actions read
            // the dropdown itself.
            dropdown.onValueChanged.AddListener(index => selectedPlayer = options[index].text);
            return dropdown;
        }

        /// <summary>
        /// Assembles a legacy Dropdown from scratch: a dark root, a caption, an arrow glyph and a
        /// hidden template list. The value is set before any caller adds a listener, so the
        /// starting choice runs no caller code; RefreshShownValue then writes the caption.
        /// </summary>
        private static Dropdown CreateDropdown(string name, Transform parent, Vector2 position, float width, List<Dropdown.OptionData> options, int selectedIndex)
        {
            var root = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Dropdown));
            root.transform.SetParent(parent, false);
            var rootRect = root.GetComponent<RectTransform>();
            rootRect.anchorMin = new Vector2(0f, 1f);
            rootRect.anchorMax = new Vector2(0f, 1f);
            rootRect.pivot = new Vector2(0.5f, 0.5f);
            rootRect.anchoredPosition = position;
            rootRect.sizeDelta = new Vector2(width, ToolsButtonHeight);
            var rootImage = root.GetComponent<Image>();
            rootImage.color = new Color(0.08f, 0.06f, 0.04f, 1f);
            rootImage.raycastTarget = true;

            var label = CreateDropdownText("Label", root.transform, string.Empty, TextAnchor.MiddleCenter);
            var labelRect = label.rectTransform;
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = new Vector2(10f, 0f);
            // The right inset of 26 keeps the caption clear of the arrow drawn 16 from the right
            // edge.
            labelRect.offsetMax = new Vector2(-26f, 0f);
            CreatePlainText("▼", root.transform, new Vector2(width - 16f, -ToolsButtonHeight / 2f), 24f, 24f, 12, TextAnchor.MiddleCenter);

            var template = CreateDropdownTemplate(root.transform, out Text itemLabel);
            var dropdown = root.GetComponent<Dropdown>();
            dropdown.template = template;
            dropdown.captionText = label;
            dropdown.itemText = itemLabel;
            dropdown.options = options;
            dropdown.value = selectedIndex;
            dropdown.RefreshShownValue();
            return dropdown;
        }

        /// <summary>
        /// Builds the list Dropdown copies when opened: anchored to the root's bottom edge with its
        /// pivot at the top, so it opens downward, 5 * 34 + 20 = 190 high. The item carries the
        /// Toggle that Dropdown uses per option, and itemLabel is the text it fills.
        /// </summary>
        private static RectTransform CreateDropdownTemplate(Transform parent, out Text itemLabel)
        {
            const float itemHeight = 34f;
            const float visibleItems = 5f;
            var templateObject = new GameObject("Template", typeof(RectTransform), typeof(Image), typeof(ScrollRect));
            templateObject.transform.SetParent(parent, false);
            // Kept inactive so the template itself never shows; Dropdown builds the open list from
            // it.
            templateObject.SetActive(false);
            var templateRect = templateObject.GetComponent<RectTransform>();
            templateRect.anchorMin = new Vector2(0f, 0f);
            templateRect.anchorMax = new Vector2(1f, 0f);
            templateRect.pivot = new Vector2(0.5f, 1f);
            templateRect.anchoredPosition = new Vector2(0f, -2f);
            templateRect.sizeDelta = new Vector2(0f, itemHeight * visibleItems + 20f);
            var templateImage = templateObject.GetComponent<Image>();
            templateImage.color = new Color(0.08f, 0.06f, 0.04f, 1f);
            templateImage.raycastTarget = true;

            var viewport = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(Mask));
            viewport.transform.SetParent(templateObject.transform, false);
            var viewportRect = viewport.GetComponent<RectTransform>();
            viewportRect.anchorMin = Vector2.zero;
            viewportRect.anchorMax = Vector2.one;
            viewportRect.offsetMin = Vector2.zero;
            viewportRect.offsetMax = Vector2.zero;
            viewport.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.2f);
            viewport.GetComponent<Mask>().showMaskGraphic = false;

            var content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(viewport.transform, false);
            var contentRect = content.GetComponent<RectTransform>();
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = new Vector2(1f, 1f);
            contentRect.pivot = new Vector2(0.5f, 1f);
            contentRect.anchoredPosition = Vector2.zero;
            contentRect.sizeDelta = new Vector2(0f, ToolsButtonHeight);

            var itemObject = new GameObject("Item", typeof(RectTransform), typeof(Toggle), typeof(Image));
            itemObject.transform.SetParent(content.transform, false);
            var itemRect = itemObject.GetComponent<RectTransform>();
            itemRect.anchorMin = new Vector2(0f, 1f);
            itemRect.anchorMax = new Vector2(1f, 1f);
            itemRect.pivot = new Vector2(0.5f, 1f);
            itemRect.anchoredPosition = Vector2.zero;
            itemRect.sizeDelta = new Vector2(0f, itemHeight);
            var itemImage = itemObject.GetComponent<Image>();
            itemImage.color = new Color(0.12f, 0.09f, 0.06f, 1f);
            itemImage.raycastTarget = true;
            itemObject.GetComponent<Toggle>().targetGraphic = itemImage;
            itemLabel = CreateDropdownText("Item Label", itemObject.transform, "Player", TextAnchor.MiddleLeft);
            var itemLabelRect = itemLabel.rectTransform;
            itemLabelRect.anchorMin = Vector2.zero;
            itemLabelRect.anchorMax = Vector2.one;
            itemLabelRect.offsetMin = new Vector2(10f, 0f);
            itemLabelRect.offsetMax = new Vector2(-10f, 0f);

            var scrollRect = templateObject.GetComponent<ScrollRect>();
            scrollRect.content = contentRect;
            scrollRect.viewport = viewportRect;
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.scrollSensitivity = 134f / 0.25f;
            return templateRect;
        }

        /// <summary>
        /// Lists online player names in the order given, or one "No players online" entry so the
        /// list is never empty; GetSelectedPlayerName turns that entry back into an empty name.
        /// </summary>
        private static List<Dropdown.OptionData> CreatePlayerOptions()
        {
            var options = new List<Dropdown.OptionData>();
            List<string> names = AdminActions.GetOnlinePlayerNames();
            if (names.Count == 0)
            {
                options.Add(new Dropdown.OptionData("No players online"));
                return options;
            }
            foreach (string name in names)
            {
                options.Add(new Dropdown.OptionData(name));
            }
            return options;
        }

        /// <summary>
        /// Bold white 16-point text with a black outline for dropdown captions and items; its
        /// position is left to the caller.
        /// </summary>
        private static Text CreateDropdownText(string name, Transform parent, string text, TextAnchor alignment)
        {
            var textObject = new GameObject(name, typeof(RectTransform), typeof(Text), typeof(Outline));
            textObject.transform.SetParent(parent, false);
            var legacyText = textObject.GetComponent<Text>();
            legacyText.text = text;
            legacyText.font = AdminGui.Instance.AveriaSerifBold;
            legacyText.fontSize = 16;
            legacyText.color = Color.white;
            legacyText.alignment = alignment;
            OptionalAuga.AugaTheme.LegacyText(legacyText);
            var outline = textObject.GetComponent<Outline>();
            outline.effectColor = Color.black;
            outline.effectDistance = new Vector2(1f, -1f);
            return legacyText;
        }
        /// <summary>
        /// Common label helper: a center-pivot Text anchored to the parent's top-left, so position
        /// is the label's center measured from that corner. It ignores raycasts, so labels placed
        /// over buttons do not take their clicks.
        /// </summary>
        private static Text CreatePlainText(string text, Transform parent, Vector2 position, float width, float height, int fontSize, TextAnchor alignment)
        {
            GameObject textObject = new GameObject("Text", typeof(RectTransform), typeof(Text), typeof(Outline));
            textObject.transform.SetParent(parent, false);
            RectTransform rect = textObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            Text legacyText = textObject.GetComponent<Text>();
            legacyText.text = text;
            legacyText.font = AdminGui.Instance.AveriaSerifBold;
            legacyText.fontSize = fontSize;
            legacyText.color = Color.white;
            legacyText.alignment = alignment;
            OptionalAuga.AugaTheme.LegacyText(legacyText);
            legacyText.raycastTarget = false;
            Outline outline = textObject.GetComponent<Outline>();
            outline.effectColor = Color.black;
            outline.effectDistance = new Vector2(1f, -1f);
            return legacyText;
        }

        /// <summary>
        /// Labels are raised 6 units to line up with the toggle box beside them.
        /// </summary>
        private static Text CreateToggleLabel(string text, Transform parent, Vector2 position, float width, float height, int fontSize)
        {
            Text label = CreatePlainText(text, parent, position + Vector2.up * 6f, width, height, fontSize, TextAnchor.MiddleLeft);
            label.gameObject.name = "ToggleLabel";
            label.alignment = TextAnchor.MiddleLeft;
            return label;
        }

        /// <summary>
        /// Like CreatePlainText but anchored at the top-center, so x 0 is the tooltip's middle.
        /// </summary>
        private static Text CreateTooltipText(string text, Transform parent, Vector2 position, float width, float height, int fontSize, TextAnchor alignment)
        {
            GameObject textObject = new GameObject("TooltipText", typeof(RectTransform), typeof(Text), typeof(Outline));
            textObject.transform.SetParent(parent, false);
            RectTransform rect = textObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            Text label = textObject.GetComponent<Text>();
            label.text = text;
            label.font = AdminGui.Instance.AveriaSerifBold;
            label.fontSize = fontSize;
            label.color = Color.white;
            label.alignment = alignment;
            OptionalAuga.AugaTheme.LegacyText(label);
            label.raycastTarget = false;
            Outline outline = textObject.GetComponent<Outline>();
            outline.effectColor = Color.black;
            outline.effectDistance = new Vector2(1f, -1f);
            return label;
        }

        /// <summary>
        /// Centered, aspect-preserving image inside a cell; a null sprite leaves a plain colored
        /// square, as used for missing item icons.
        /// </summary>
        private static Image CreateChildImage(string name, Transform parent, Sprite sprite, float width, float height)
        {
            GameObject imageObject = new GameObject(name, typeof(RectTransform), typeof(Image));
            imageObject.transform.SetParent(parent, false);
            RectTransform rect = imageObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(width, height);
            Image image = imageObject.GetComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Builds an InputField with its own text and italic placeholder children. The starting
        /// text is assigned before callers add listeners, so it runs none of their handlers.
        /// </summary>
        private static InputField CreateTextInput(string name, Transform parent, Vector2 position, float width, float height, string text, string placeholderText)
        {
            GameObject inputObject = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(InputField), typeof(Outline));
            inputObject.transform.SetParent(parent, false);
            RectTransform rect = inputObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            Image image = inputObject.GetComponent<Image>();
            image.color = OptionalAuga.AugaTheme.Enabled ? OptionalAuga.AugaTheme.Input : new Color(0f, 0f, 0f, 0.55f);
            image.raycastTarget = true;
            Outline outline = inputObject.GetComponent<Outline>();
            outline.effectColor = new Color(0.9f, 0.45f, 0f, 0.85f);
            outline.effectDistance = new Vector2(1f, -1f);
            Text textComponent = CreateInputText("Text", inputObject.transform, text, Color.white, FontStyle.Normal);
            Text placeholder = CreateInputText("Placeholder", inputObject.transform, placeholderText, new Color(1f, 1f, 1f, 0.45f), FontStyle.Italic);
            InputField input = inputObject.GetComponent<InputField>();
            input.textComponent = textComponent;
            input.placeholder = placeholder;
            input.text = text;
            input.caretColor = Color.white;
            input.selectionColor = new Color(1f, 0.55f, 0.12f, 0.45f);
            return input;
        }

        private static Text CreateInputText(string name, Transform parent, string text, Color color, FontStyle fontStyle)
        {
            GameObject textObject = new GameObject(name, typeof(RectTransform), typeof(Text));
            textObject.transform.SetParent(parent, false);
            RectTransform rect = textObject.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // Insets of 12 at the sides and 3 at top and bottom keep the text off the outline.
            rect.offsetMin = new Vector2(12f, 3f);
            rect.offsetMax = new Vector2(-12f, -3f);
            Text legacyText = textObject.GetComponent<Text>();
            legacyText.text = text;
            legacyText.font = AdminGui.Instance.AveriaSerifBold;
            legacyText.fontSize = 18;
            legacyText.fontStyle = fontStyle;
            legacyText.color = color;
            legacyText.alignment = TextAnchor.MiddleLeft;
            OptionalAuga.AugaTheme.LegacyText(legacyText);
            return legacyText;
        }

        /// <summary>
        /// Writes the selection name into the label made by CreateItemSpawnControls; does nothing
        /// before that label exists.
        /// </summary>
        private void UpdateSelectedItemText()
        {
            if (selectedItemText != null)
            {
                selectedItemText.text = selectedItem != null ? selectedItem.DisplayName : "No item selected";
            }
        }

        private void UpdateSelectedCreatureText()
        {
            if (selectedCreatureText != null)
            {
                selectedCreatureText.text = selectedCreature != null
                    ? selectedCreature.DisplayName
                    : "No creature selected";
            }
        }

        /// <summary>
        /// Reads the chosen entry at click time; an empty list, an index out of range or the "No
        /// players online" entry all give an empty string, which the player actions receive as the
        /// name.
        /// </summary>
        private static string GetSelectedPlayerName(Dropdown dropdown)
        {
            if (dropdown.options.Count == 0 || dropdown.value < 0 || dropdown.value >= dropdown.options.Count)
            {
                return string.Empty;
            }
            string selected = dropdown.options[dropdown.value].text;
            return selected == "No players online" ? string.Empty : selected;
        }

        /// <summary>
        /// Adds one skill row: name at x 75, a 0–100 slider in the middle and the value at x 520.
        /// The starting level comes from TryGetSkillLevel, or 0 when that fails. Each change is
        /// rounded to a whole level, shown, and passed to onChanged.
        /// </summary>
        private void CreateSkillSlider(
            int index,
            string label,
            Skills.SkillType skillType,
            Action<int> onChanged
        )
        {
            // Row i sits at -38 - i * 42, so row 5 is at -248.
            float y = SkillsSliderStartY - index * SkillsSliderRowHeight;
            int level = AdminActions.TryGetSkillLevel(skillType, out int currentLevel) ? currentLevel : 0;
            AdminGui.Instance.CreateText(
                label,
                contentRoot.transform,
                new Vector2(0f, 1f),
                new Vector2(0f, 1f),
                new Vector2(75f, y),
                AdminGui.Instance.AveriaSerif,
                17,
                Color.white,
                true,
                Color.black,
                130f,
                28f,
                false
            );

            GameObject valueObject = AdminGui.Instance.CreateText(
                level.ToString(),
                contentRoot.transform,
                new Vector2(0f, 1f),
                new Vector2(0f, 1f),
                new Vector2(520f, y),
                AdminGui.Instance.AveriaSerif,
                17,
                Color.white,
                true,
                Color.black,
                45f,
                28f,
                false
            );
            Text valueText = valueObject.GetComponent<Text>();

            Slider slider = CreateStyledSlider(contentRoot.transform, new Vector2(315f, y), 340f, 32f);
            slider.minValue = 0f;
            slider.maxValue = 100f;
            slider.wholeNumbers = true;
            // Set without notify so drawing the page does not write the skill back.
            slider.SetValueWithoutNotify(level);
            slider.onValueChanged.AddListener(value =>
            {
                int roundedValue = Mathf.RoundToInt(value);
                valueText.text = roundedValue.ToString();
                onChanged(roundedValue);
            });
        }

        /// <summary>
        /// Builds a horizontal slider: a dark track, a slide area inset 12 on each side and a
        /// 24-wide white handle. The component is an AdminSkillSlider fetched as Slider; the
        /// terrain tab casts it back to AdminSkillSlider.
        /// </summary>
        private static Slider CreateStyledSlider(Transform parent, Vector2 position, float width, float height)
        {
            GameObject sliderObject = new GameObject(
                "SkillSlider",
                typeof(RectTransform),
                typeof(Image),
                typeof(AdminSkillSlider)
            );
            sliderObject.transform.SetParent(parent, false);

            RectTransform sliderRect = sliderObject.GetComponent<RectTransform>();
            sliderRect.anchorMin = new Vector2(0f, 1f);
            sliderRect.anchorMax = new Vector2(0f, 1f);
            sliderRect.pivot = new Vector2(0.5f, 0.5f);
            sliderRect.anchoredPosition = position;
            sliderRect.sizeDelta = new Vector2(width, height);

            Image sliderImage = sliderObject.GetComponent<Image>();
            sliderImage.color = new Color(0f, 0f, 0f, 0.55f);
            sliderImage.raycastTarget = true;

            GameObject slideArea = CreateSliderRect("Handle Slide Area", sliderObject.transform);

            RectTransform slideAreaRect = slideArea.GetComponent<RectTransform>();
            slideAreaRect.anchorMin = new Vector2(0f, 0f);
            slideAreaRect.anchorMax = new Vector2(1f, 1f);
            // The 12-unit inset is half the handle width, so the handle's edges stay on the track
            // at minimum and maximum.
            slideAreaRect.offsetMin = new Vector2(12f, 0f);
            slideAreaRect.offsetMax = new Vector2(-12f, 0f);

            Image handleImage = CreateSliderImage("Handle", slideArea.transform);
            RectTransform handleRect = handleImage.rectTransform;
            handleRect.anchorMin = new Vector2(0f, 0.5f);
            handleRect.anchorMax = new Vector2(0f, 0.5f);
            handleRect.pivot = new Vector2(0.5f, 0.5f);
            handleRect.anchoredPosition = Vector2.zero;
            handleRect.sizeDelta = new Vector2(SkillsSliderHandleWidth, 0f);
            handleImage.color = Color.white;
            handleImage.raycastTarget = false;

            Slider slider = sliderObject.GetComponent<Slider>();
            slider.direction = Slider.Direction.LeftToRight;
            slider.targetGraphic = handleImage;
            // No fill image, so only the handle shows the value.
            slider.fillRect = null;
            slider.handleRect = handleRect;
            OptionalAuga.AugaTheme.Slider(slider);
            return slider;
        }

        /// <summary>
        /// Empty RectTransform centered on its parent with zero size; callers set anchors and
        /// offsets afterwards.
        /// </summary>
        private static GameObject CreateSliderRect(string name, Transform parent)
        {
            GameObject rectObject = new GameObject(name, typeof(RectTransform));
            rectObject.transform.SetParent(parent, false);
            RectTransform rect = rectObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = Vector2.zero;
            return rectObject;
        }

        private static Image CreateSliderImage(string name, Transform parent)
        {
            GameObject imageObject = CreateSliderRect(name, parent);
            return imageObject.AddComponent<Image>();
        }

        /// <summary>
        /// Sets the scrollable page height; the width is fixed at 566, the viewport width.
        /// </summary>
        private void SetContentHeight(float height)
        {
            RectTransform contentRect = contentRoot.GetComponent<RectTransform>();
            contentRect.sizeDelta = new Vector2(566f, height);
        }

        /// <summary>
        /// Placed right of the viewport (200 + 566 = 766), at the same top y -70 and the same 505
        /// height.
        /// </summary>
        private static Scrollbar CreateContentScrollbar(Transform parent)
        {
            return CreateVerticalScrollbar(
                "ContentScrollbar",
                parent,
                new Vector2(766f, -70f),
                new Vector2(ContentScrollbarWidth, 505f));
        }

        /// <summary>
        /// Builds a Scrollbar with a 2-unit inset sliding area and an orange handle, or a fixed
        /// orange when AdminGui.Instance is null. BottomToTop makes value 1 the top, matching
        /// ScrollRect's verticalNormalizedPosition.
        /// </summary>
        private static Scrollbar CreateVerticalScrollbar(
            string name,
            Transform parent,
            Vector2 position,
            Vector2 size)
        {
            GameObject scrollbarObject = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            scrollbarObject.transform.SetParent(parent, false);

            RectTransform scrollbarRect = scrollbarObject.GetComponent<RectTransform>();
            scrollbarRect.anchorMin = new Vector2(0f, 1f);
            scrollbarRect.anchorMax = new Vector2(0f, 1f);
            scrollbarRect.pivot = new Vector2(0f, 1f);
            scrollbarRect.anchoredPosition = position;
            scrollbarRect.sizeDelta = size;

            Image scrollbarImage = scrollbarObject.GetComponent<Image>();
            scrollbarImage.color = new Color(0f, 0f, 0f, 0.45f);
            scrollbarImage.raycastTarget = true;

            GameObject slidingArea = CreateSliderRect("Sliding Area", scrollbarObject.transform);
            RectTransform slidingAreaRect = slidingArea.GetComponent<RectTransform>();
            slidingAreaRect.anchorMin = Vector2.zero;
            slidingAreaRect.anchorMax = Vector2.one;
            slidingAreaRect.offsetMin = new Vector2(2f, 2f);
            slidingAreaRect.offsetMax = new Vector2(-2f, -2f);

            Image handleImage = CreateSliderImage("Handle", slidingArea.transform);
            RectTransform handleRect = handleImage.rectTransform;
            handleRect.anchorMin = new Vector2(0f, 0f);
            handleRect.anchorMax = new Vector2(1f, 1f);
            handleRect.offsetMin = Vector2.zero;
            handleRect.offsetMax = Vector2.zero;
            handleImage.color = AdminGui.Instance != null
                ? AdminGui.Instance.ValheimOrange
                : new Color(1f, 0.55f, 0.12f, 1f);
            handleImage.raycastTarget = true;

            Scrollbar scrollbar = scrollbarObject.GetComponent<Scrollbar>();
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.targetGraphic = handleImage;
            scrollbar.handleRect = handleRect;
            return scrollbar;
        }

        /// <summary>
        /// Lowest group edge plus padding: the bottoms are 740 for the toggles, 336 Other, 556
        /// Death, 706 Ship and 1388 Boss powers, so the height is 1388 + 26 = 1414. The Fun group,
        /// ending at 1138, lies above Boss powers and is not listed.
        /// </summary>
        private static float GetCheatsContentHeight()
        {
            float toggleBottom = -CheatsToggleGroupY + CheatsToggleGroupHeight;
            float buttonBottom = -CheatsButtonGroupY + CheatsButtonGroupHeight;
            float deathBottom = -CheatsDeathGroupY + CheatsDeathGroupHeight;
            float shipBottom = -CheatsShipGroupY + CheatsShipGroupHeight;
            float bossBottom = -CheatsBossGroupY + CheatsBossGroupHeight;
            return Mathf.Max(toggleBottom, buttonBottom, deathBottom, shipBottom, bossBottom) + CheatsContentBottomPadding;
        }

        /// <summary>
        /// 38 + count * 42 + 40; with 15 skills that is 38 + 630 + 40 = 708.
        /// </summary>
        private float GetSkillsContentHeight()
        {
            return -SkillsSliderStartY + skillTypes.Count * SkillsSliderRowHeight + SkillsContentBottomPadding;
        }

        /// <summary>
        /// Runs the filter just to get the count; RefreshItemsGrid sets the height again right
        /// after.
        /// </summary>
        private float GetItemsContentHeight()
        {
            return GetItemsContentHeight(GetFilteredItems().Count);
        }

        /// <summary>
        /// Grid top 142, plus rows * 58, plus 175 for the spawn controls; zero matches still count
        /// one row, giving 142 + 58 + 175 = 375.
        /// </summary>
        private static float GetItemsContentHeight(int itemCount)
        {
            int rows = Mathf.Max(1, Mathf.CeilToInt(itemCount / (float)ItemGridColumns));
            return Mathf.Abs(ItemGridY) + rows * ItemCellSize + 175f;
        }
        private float GetCreaturesContentHeight()
        {
            return GetCreaturesContentHeight(GetFilteredCreatures().Count);
        }

        /// <summary>
        /// Same rule with 46-high rows and 150 for the controls; zero matches give 142 + 46 + 150 =
        /// 338.
        /// </summary>
        private static float GetCreaturesContentHeight(int creatureCount)
        {
            int rows = Mathf.Max(1, Mathf.CeilToInt(creatureCount / (float)CreatureGridColumns));
            return Mathf.Abs(ItemGridY) + rows * CreatureRowHeight + 150f;
        }

        /// <summary>
        /// Stops any scroll motion and puts the content's top back at the viewport's top. The
        /// tooltip is only hidden, so the next ShowTooltip or HideTooltip destroys it.
        /// </summary>
        private void ResetContentScroll()
        {
            if (contentScrollRect == null)
            {
                return;
            }
            contentScrollRect.StopMovement();
            contentScrollRect.content.anchoredPosition = Vector2.zero;
            if (itemTooltip != null)
            {
                itemTooltip.SetActive(false);
            }
        }

        /// <summary>
        /// Time tab: a minute slider, four presets, the freeze option, and local and global
        /// actions. The minute and freeze flag are menu fields that survive rebuilds; the status
        /// texts and global buttons are stored for RefreshEnvironmentControls.
        /// </summary>
        private void CreateTimeContent()
        {
            SetContentHeight(700f);
            Transform daytime = CreateGroupBox("Time of day", 20f, -18f, 550f, 244f);
            Text valueText = CreatePlainText(AdminEnvironment.FormatMinute(selectedTime), daytime, new Vector2(275f, -62f), 160f, 34f, 24, TextAnchor.MiddleCenter);
            Slider slider = CreateStyledSlider(daytime, new Vector2(275f, -106f), 490f, 32f);
            // 0–1439 covers each minute of a day; FormatMinute turns the number into the shown
            // text.
            slider.minValue = 0f; slider.maxValue = 1439f; slider.wholeNumbers = true; slider.SetValueWithoutNotify(selectedTime);
            slider.onValueChanged.AddListener(v => { selectedTime = Mathf.RoundToInt(v); valueText.text = AdminEnvironment.FormatMinute(selectedTime); });
            int[] presets = { 0, 360, 720, 1080 };
            string[] labels = { "Midnight", "Sunrise", "Noon", "Sunset" };
            // Presets assign slider.value, which runs the slider's listener, so selectedTime and
            // the text update as when dragging; Sunset sets 1080. Button x is 77 + i * 132.
            for (int i = 0; i < presets.Length; i++) { int minute = presets[i]; EnvironmentButton(daytime, labels[i], 77f + i * 132f, -157f, 120f, () => slider.value = minute); }
            EnvironmentToggle(daytime, "Freeze time (when applied)", -211f, freezeTime, v => freezeTime = v);
            Transform local = CreateGroupBox("Only me", 20f, -282f, 550f, 168f);
            EnvironmentButton(local, "Apply locally", 150f, -66f, 230f, () => { AdminEnvironment.SetLocalTime(selectedTime, freezeTime); RefreshEnvironmentControls(); });
            EnvironmentButton(local, "Reset time", 400f, -66f, 230f, () => { AdminEnvironment.ResetTime(); RefreshEnvironmentControls(); });
            localEnvironmentStatus = CreatePlainText(AdminEnvironment.TimeStatus, local, new Vector2(275f, -115f), 510f, 30f, 15, TextAnchor.MiddleCenter);
            CreatePlainText("Reset follows the world clock again.", local, new Vector2(275f, -143f), 510f, 24f, 14, TextAnchor.MiddleCenter);
            Transform global = CreateGroupBox("Everyone (server admin)", 20f, -470f, 550f, 210f);
            // Apply sends false with the chosen minute and freeze flag; Resume sends true and
            // never asks to freeze.
            applyGlobalTime = EnvironmentButton(global, "Apply globally", 150f, -66f, 230f, () => AdminEnvironmentNetwork.Request(false, selectedTime, freezeTime));
            resumeGlobalTime = EnvironmentButton(global, "Resume global time", 400f, -66f, 230f, () => AdminEnvironmentNetwork.Request(true, selectedTime, false));
            globalTimeStatus = CreatePlainText(AdminEnvironmentNetwork.Status, global, new Vector2(275f, -119f), 510f, 48f, 14, TextAnchor.MiddleCenter);
            CreatePlainText("Changes the world's clock, including time-based world processes.\nYour local override takes priority until you press Reset time.", global, new Vector2(275f, -173f), 510f, 48f, 14, TextAnchor.MiddleCenter);
            // Sets the global buttons and status at once instead of waiting for the next outside
            // refresh.
            RefreshEnvironmentControls();
        }

        /// <summary>
        /// Local weather tab: a preset dropdown, the freeze option and apply or reset buttons. A
        /// stored preset missing from WeatherNames becomes the first name, or empty when there are
        /// none, in which case the dropdown and Apply are disabled.
        /// </summary>
        private void CreateWeatherContent()
        {
            SetContentHeight(480f);
            Transform local = CreateGroupBox("Local weather", 20f, -18f, 550f, 440f);
            string[] names = AdminEnvironment.WeatherNames;
            if (!names.Contains(selectedWeather)) selectedWeather = names.FirstOrDefault() ?? string.Empty;
            CreatePlainText("Choose a weather preset", local, new Vector2(275f, -64f), 500f, 30f, 17, TextAnchor.MiddleCenter);
            Dropdown dropdown = CreateDropdown("WeatherPreset", local, new Vector2(275f, -108f), 480f,
                names.Select(n => new Dropdown.OptionData(n)).ToList(), Math.Max(0, Array.IndexOf(names, selectedWeather)));
            dropdown.interactable = names.Length > 0;
            // Checks the index against the names array read when the tab was drawn.
            dropdown.onValueChanged.AddListener(i => { if (i >= 0 && i < names.Length) selectedWeather = names[i]; });
            EnvironmentToggle(local, "Freeze weather (when applied)", -165f, freezeWeather, v => freezeWeather = v);
            EnvironmentButton(local, "Apply locally", 150f, -222f, 230f, () => { AdminEnvironment.SetLocalWeather(selectedWeather, freezeWeather); RefreshEnvironmentControls(); }).interactable = names.Length > 0;
            EnvironmentButton(local, "Reset weather", 400f, -222f, 230f, () => { AdminEnvironment.ResetWeather(); RefreshEnvironmentControls(); });
            localEnvironmentStatus = CreatePlainText(AdminEnvironment.WeatherStatus, local, new Vector2(275f, -278f), 510f, 50f, 15, TextAnchor.MiddleCenter);
            CreatePlainText("Frozen: keep the preset until you reset it.\nUnfrozen: keep it for one normal weather period.\nReset returns to the world's normal weather at your location.\nOther players' weather stays unchanged.", local, new Vector2(275f, -372f), 510f, 102f, 15, TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// Button for Time and Weather whose action runs only while AdminNetworkAccess.Allowed
        /// holds at click time; otherwise the click does nothing.
        /// </summary>
        private Button EnvironmentButton(Transform parent, string name, float x, float y, float width, UnityAction action)
        {
            Button button = AdminGui.Instance.CreateButton(name, parent, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(x, y), width, ToolsButtonHeight).GetComponent<Button>();
            button.onClick.AddListener(() => { if (AdminNetworkAccess.Allowed) action(); });
            return button;
        }

        /// <summary>
        /// The change is stored only while access is allowed; without it the toggle still flips on
        /// screen while the field keeps its old value until the next rebuild.
        /// </summary>
        private void EnvironmentToggle(Transform parent, string name, float y, bool enabled, Action<bool> change)
        {
            Toggle toggle = AdminGui.Instance.CreateToggle(parent, 30f, 30f).GetComponent<Toggle>();
            RectTransform rect = toggle.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f); rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(48f, y);
            toggle.SetIsOnWithoutNotify(enabled);
            toggle.onValueChanged.AddListener(v => { if (AdminNetworkAccess.Allowed) change(v); });
            CreateToggleLabel(name, parent, new Vector2(303f, y), 456f, 32f, 17);
        }

        /// <summary>
        /// Brings status texts and global buttons up to date without a rebuild. Returns unless the
        /// menu is open on Time or Weather with the hotkey view off. Both tabs share
        /// localEnvironmentStatus, so its source is chosen by tab; the global parts exist only on
        /// Time.
        /// </summary>
        internal void RefreshEnvironmentControls()
        {
            if (!isVisible || showingHotkeys || (currentTab != AdminTab.Time && currentTab != AdminTab.Weather)) return;
            if (localEnvironmentStatus != null)
            {
                string status = currentTab == AdminTab.Time ? AdminEnvironment.TimeStatus : AdminEnvironment.WeatherStatus;
                // Written only when it differs, so repeated calls leave unchanged labels alone.
                if (localEnvironmentStatus.text != status) localEnvironmentStatus.text = status;
            }
            if (currentTab != AdminTab.Time) return;
            if (globalTimeStatus != null && globalTimeStatus.text != AdminEnvironmentNetwork.Status)
                globalTimeStatus.text = AdminEnvironmentNetwork.Status;
            if (applyGlobalTime != null) applyGlobalTime.interactable = AdminEnvironmentNetwork.CanChange;
            if (resumeGlobalTime != null) resumeGlobalTime.interactable = AdminEnvironmentNetwork.CanChange;
        }

        /// <summary>
        /// Fun group on the Cheats page: four toggles that use the same label lookup as the other
        /// cheats, then two percent sliders at y -214 and -282.
        /// </summary>
        private void CreateFunContent()
        {
            Transform funGroup = CreateGroupBox("Fun", CheatsBossGroupX, CheatsFunGroupY, CheatsBossGroupWidth, CheatsFunGroupHeight);
            CreateCheatToggle(funGroup, 0, "Moon Gravity", AdminActions.OnMoonGravityToggled);
            CreateCheatToggle(funGroup, 1, "Super Knockback", AdminActions.OnSuperKnockbackToggled);
            CreateCheatToggle(funGroup, 2, "Bouncy Mode", AdminActions.OnBouncyModeToggled);
            CreateCheatToggle(funGroup, 3, "Party Hits", AdminActions.OnPartyHitsToggled);
            CreateFunSlider(funGroup, AdminFunSlider.SuperJump, "Super Jump", -214f);
            CreateFunSlider(funGroup, AdminFunSlider.Size, "Giant / Tiny", -282f);
            CreatePlainText("100% = normal jump power / size\nStamina applies. No fall damage with Moon Gravity.\nKnockback and confetti affect creature hits only.", funGroup, new Vector2(265f, -350f), 500f, 64f, 13, TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// The slider's upper bound comes from AdminFun per kind. After each change the stored
        /// percent is read back and shown, so the slider displays whatever AdminFun kept; Reset
        /// sets 100, normal.
        /// </summary>
        private void CreateFunSlider(Transform group, AdminFunSlider kind, string label, float y)
        {
            CreatePlainText(label, group, new Vector2(92f, y), 160f, 30f, 17, TextAnchor.MiddleCenter);
            Slider slider = CreateStyledSlider(group, new Vector2(284f, y), 214f, 32f);
            slider.minValue = AdminFun.MinimumPercent; slider.maxValue = AdminFun.MaximumPercent(kind); slider.wholeNumbers = true;
            slider.SetValueWithoutNotify(AdminFun.GetPercent(kind));
            Text valueText = CreatePlainText(AdminFun.GetPercent(kind) + "%", group, new Vector2(421f, y), 54f, 28f, 16, TextAnchor.MiddleCenter);
            slider.onValueChanged.AddListener(value => { AdminFun.SetPercent(kind, Mathf.RoundToInt(value)); slider.SetValueWithoutNotify(AdminFun.GetPercent(kind)); valueText.text = AdminFun.GetPercent(kind) + "%"; });
            AdminGui.Instance.CreateButton("Reset", group, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(484f, y), 64f, 32f).GetComponent<Button>().onClick.AddListener(() => { AdminFun.SetPercent(kind, 100); slider.SetValueWithoutNotify(AdminFun.GetPercent(kind)); valueText.text = AdminFun.GetPercent(kind) + "%"; });
        }

        internal bool IsVisible => isVisible;
        /// <summary>
        /// True only while the open menu shows the hotkey editor; UpdateHotkeyCapture does nothing
        /// otherwise.
        /// </summary>
        internal bool EditingHotkey => isVisible && showingHotkeys && editedHotkey != null;

        /// <summary>
        /// Filled on first use and kept for the menu's lifetime.
        /// </summary>
        private KeyCode[] HotkeyKeys => hotkeyKeys ?? (hotkeyKeys = AdminHotkeyRules.SupportedKeys());

        /// <summary>
        /// Adds the Hotkeys button at the top right with a gear graphic at its left; the title is
        /// shifted 12 right and narrowed to 94 to make room. Clicking switches between the hotkey
        /// view and the current tab, stops any editing and starts the list at the top.
        /// </summary>
        private void CreateHotkeySettingsButton(Transform parent)
        {
            GameObject gear = AdminGui.Instance.CreateButton("Hotkeys", parent, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(715f, -32f), 126f, 40f);
            Text title = gear.GetComponentInChildren<Text>();
            title.rectTransform.anchoredPosition = new Vector2(12f, 0f);
            title.rectTransform.sizeDelta = new Vector2(94f, 40f);
            GameObject glyph = new GameObject("SettingsGear", typeof(RectTransform), typeof(AdminSettingsIcon));
            glyph.transform.SetParent(gear.transform, false);
            RectTransform rect = glyph.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
            rect.anchoredPosition = new Vector2(18f, 0f);
            rect.sizeDelta = new Vector2(22f, 22f);
            Graphic icon = glyph.GetComponent<AdminSettingsIcon>();
            icon.color = AdminGui.Instance.ValheimOrange;
            icon.raycastTarget = false;
            gear.GetComponent<Button>().onClick.AddListener(() =>
            {
                CancelHotkeyEditing();
                showingHotkeys = !showingHotkeys;
                hotkeyListScroll = 1f;
                Plugin.Instance.Hotkeys.SuppressHeld(AdminKeyInput.Instance);
                RenderCurrentTab();
            });
        }

        /// <summary>
        /// Stops key capture and drops the edited binding, so the hotkey view falls back to the
        /// list; draft and message are left unchanged.
        /// </summary>
        private void CancelHotkeyEditing()
        {
            hotkeyCapture.Cancel();
            editedHotkey = null;
        }

        /// <summary>
        /// Cancels only an active recording and keeps the editor open; the rebuild is skipped when
        /// the editor is not shown.
        /// </summary>
        internal void CancelHotkeyRecording()
        {
            if (!hotkeyCapture.Recording) return;
            hotkeyCapture.Cancel();
            hotkeyMessage = "Recording cancelled.";
            if (EditingHotkey) RenderCurrentTab();
        }

        /// <summary>
        /// Polled from outside while the editor is open. Escape cancels an active recording, or
        /// leaves the editor when none runs. A finished capture becomes the draft and the editor is
        /// rebuilt; while waiting, only the hint text changes, so the page is not rebuilt on every
        /// poll.
        /// </summary>
        internal void UpdateHotkeyCapture()
        {
            if (!EditingHotkey) return;
            IAdminKeyInput input = AdminKeyInput.Instance;
            // Escape returns before Poll runs, so a press of Escape is not recorded as the
            // shortcut.
            if (input.Down(KeyCode.Escape))
            {
                if (hotkeyCapture.Recording)
                {
                    hotkeyCapture.Cancel();
                    hotkeyMessage = "Recording cancelled.";
                    RenderCurrentTab();
                }
                else ReturnToHotkeyList();
                return;
            }
            if (hotkeyCapture.Poll(input, HotkeyKeys, out KeyboardShortcut shortcut))
            {
                draftHotkey = shortcut;
                hotkeyMessage = "Recorded. Review the combination, then Save.";
                RenderCurrentTab();
            }
            else if (hotkeyCapture.Recording && hotkeyRecordingText != null)
                hotkeyRecordingText.text = hotkeyCapture.Armed ? "Press a key, optionally with modifiers. Escape cancels." : "Release the recording button/key first...";
        }

        /// <summary>
        /// Shows the editor while a binding is being edited, otherwise the list grouped by Group in
        /// the order the bindings come. Rows step 62 down, 40 more when a conflict line is shown;
        /// each group header takes 44 and each group ends with 14 more. The final y sets the page
        /// height.
        /// </summary>
        private void CreateHotkeysContent()
        {
            if (editedHotkey != null) { CreateHotkeyEditor(); return; }

            AboutButton("Back", 80f, -28f, 120f, () => { showingHotkeys = false; RenderCurrentTab(); });
            CreatePlainText("Hotkeys", contentRoot.transform, new Vector2(340f, -28f), 380, 40, 25, TextAnchor.MiddleLeft);
            CreatePlainText("Cheat shortcuts start unassigned. Use one key or a combination.\nThey run during gameplay with menus closed, and never bypass server permissions.\nVAT does not replace Valheim's own key bindings.", contentRoot.transform, new Vector2(282f, -100f), 524, 100, 15, TextAnchor.UpperLeft);
            hotkeyMessageText = CreatePlainText(hotkeyMessage, contentRoot.transform, new Vector2(282f, -178f), 524, 52, 15, TextAnchor.MiddleLeft);
            float y = -232f;
            foreach (IGrouping<string, AdminHotkeyBinding> group in Plugin.Instance.Hotkeys.Bindings.GroupBy(binding => binding.Group))
            {
                CreatePlainText(group.Key, contentRoot.transform, new Vector2(280f, y), ItemSearchWidth, 32, 19, TextAnchor.MiddleLeft).color = AdminGui.Instance.ValheimOrange;
                y -= 44f;
                foreach (AdminHotkeyBinding binding in group)
                {
                    CreatePlainText(binding.Name, contentRoot.transform, new Vector2(139f, y), 236, 48, 16, TextAnchor.MiddleLeft);
                    // Saves the list's scroll before opening the editor, since RenderCurrentTab
                    // returns to the top.
                    AboutButton(AdminHotkeyRules.Format(binding.Shortcut), 373f, y, 196f, () =>
                    {
                        hotkeyListScroll = contentScrollRect?.verticalNormalizedPosition ?? 1f;
                        editedHotkey = binding; draftHotkey = binding.Shortcut; hotkeyMessage = string.Empty;
                        Plugin.Instance.Hotkeys.SuppressHeld(AdminKeyInput.Instance); RenderCurrentTab();
                    });
                    // Menu bindings get no Clear button, and Clear is disabled when nothing is
                    // assigned.
                    if (!binding.IsMenu)
                    {
                        Button clear = AboutButton("Clear", 515f, y, 70f, () =>
                        {
                            hotkeyListScroll = contentScrollRect?.verticalNormalizedPosition ?? 1f;
                            // Saving an empty shortcut removes the assignment and fills the
                            // message; the scroll is restored after the rebuild that reset it.
                            Plugin.Instance.Hotkeys.TrySave(binding, KeyboardShortcut.Empty, out hotkeyMessage);
                            Plugin.Instance.Hotkeys.SuppressHeld(AdminKeyInput.Instance); RenderCurrentTab();
                            RestoreHotkeyScroll();
                        });
                        clear.interactable = binding.Shortcut.MainKey != KeyCode.None;
                    }
                    // An empty string means the binding clashes with nothing.
                    string conflict = Plugin.Instance.Hotkeys.Conflict(binding, binding.Shortcut);
                    if (conflict.Length > 0)
                    {
                        CreatePlainText(conflict, contentRoot.transform, new Vector2(280f, y - 40f), ItemSearchWidth, 36, 13, TextAnchor.MiddleLeft).color = new Color(1f, 0.65f, 0.3f);
                        y -= 40f;
                    }
                    y -= 62f;
                }
                y -= 14f;
            }
            // One group of two conflict-free bindings ends at -232 - 44 - 62 - 62 - 14 = -414,
            // giving a height of 439.
            SetContentHeight(-y + 25f);
        }
        /// <summary>
        /// Applies the saved position; it has to run after RenderCurrentTab, which scrolls to the
        /// top.
        /// </summary>
        private void RestoreHotkeyScroll()
        {
            if (contentScrollRect != null) contentScrollRect.verticalNormalizedPosition = hotkeyListScroll;
        }

        /// <summary>
        /// Leaves the editor for the list: stop capture, pass held keys to SuppressHeld, redraw,
        /// then restore the scroll the redraw reset.
        /// </summary>
        private void ReturnToHotkeyList()
        {
            CancelHotkeyEditing(); Plugin.Instance.Hotkeys.SuppressHeld(AdminKeyInput.Instance); RenderCurrentTab(); RestoreHotkeyScroll();
        }

        /// <summary>
        /// Edits draftHotkey through a main key dropdown, modifier toggles, Record and Clear; Save
        /// hands the draft to TrySave. While recording, the dropdown, modifiers, Clear and Save are
        /// disabled, so only the capture polled in UpdateHotkeyCapture can change the draft.
        /// </summary>
        private void CreateHotkeyEditor()
        {
            AdminHotkeyBinding binding = editedHotkey;
            SetContentHeight(560f);
            AboutButton("Cancel", 80f, -28f, 120f, ReturnToHotkeyList);
            CreatePlainText(binding.Name, contentRoot.transform, new Vector2(355f, -28f), 390f, 48f, 22, TextAnchor.MiddleLeft);
            CreatePlainText("Current: " + AdminHotkeyRules.Format(binding.Shortcut), contentRoot.transform, new Vector2(280f, -70f), ItemSearchWidth, 44f, 16, TextAnchor.MiddleLeft);
            CreatePlainText("Main key", contentRoot.transform, new Vector2(85f, -115f), 130f, ToolsButtonHeight, 17, TextAnchor.MiddleLeft);
            Text preview = null;
            List<ValueTuple<KeyCode, Toggle>> modifierControls = new List<ValueTuple<KeyCode, Toggle>>();
            // Updates the preview line and modifier toggles in place after a change. It captures
            // preview as a variable, so it sees the Text assigned further down.
            void RefreshPreview()
            {
                if (preview != null) preview.text = "New: " + AdminHotkeyRules.Format(draftHotkey);
                if (hotkeyMessageText != null) hotkeyMessageText.text = string.Empty;
                foreach (ValueTuple<KeyCode, Toggle> control in modifierControls)
                {
                    control.Item2.SetIsOnWithoutNotify(draftHotkey.Modifiers.Contains(control.Item1));
                    // No modifier without a main key, and the main key cannot also be its own
                    // modifier.
                    control.Item2.interactable = !hotkeyCapture.Recording && draftHotkey.MainKey != KeyCode.None && draftHotkey.MainKey != control.Item1;
                }
            }
            // None comes first so index 0 means no key; a draft key outside the supported list is
            // appended so IndexOf still finds it.
            List<KeyCode> keys = new[] { KeyCode.None }.Concat(HotkeyKeys).ToList();
            if (!keys.Contains(draftHotkey.MainKey)) keys.Add(draftHotkey.MainKey);
            Dropdown dropdown = CreateDropdown("HotkeyMainKey", contentRoot.transform, new Vector2(350f, -115f), 350f,
                keys.Select(k => new Dropdown.OptionData(AdminHotkeyRules.KeyName(k))).ToList(), keys.IndexOf(draftHotkey.MainKey));
            dropdown.interactable = !hotkeyCapture.Recording;
            dropdown.onValueChanged.AddListener(index =>
            {
                // Choosing None empties the whole shortcut, modifiers included; any other key
                // keeps the current modifiers and the result is normalized.
                draftHotkey = AdminHotkeyRules.Normalize(keys[index] == KeyCode.None ? KeyboardShortcut.Empty :
                    new KeyboardShortcut(keys[index], draftHotkey.Modifiers.ToArray()));
                hotkeyMessage = string.Empty;
                RefreshPreview();
            });
            for (int i = 0; i < AdminHotkeyRules.ModifierKeys.Length; i++)
            {
                KeyCode modifier = AdminHotkeyRules.ModifierKeys[i];
                // Modifiers fill two columns: even indexes at x 28, odd at 302, each pair 40
                // lower, so index 3 is at x 302, y -207.
                float x = i % 2 == 0 ? Padding + 8f : 302f;
                float y = -167f - i / 2 * 40f;
                GameObject toggleObject = AdminGui.Instance.CreateToggle(contentRoot.transform, 32f, 32f);
                RectTransform rect = toggleObject.GetComponent<RectTransform>();
                rect.anchorMin = new Vector2(0f, 1f);
                rect.anchorMax = new Vector2(0f, 1f);
                rect.anchoredPosition = new Vector2(x + 16f, y);
                Toggle toggle = toggleObject.GetComponent<Toggle>();
                modifierControls.Add((modifier, toggle));
                toggle.SetIsOnWithoutNotify(draftHotkey.Modifiers.Contains(modifier));
                toggle.interactable = !hotkeyCapture.Recording && draftHotkey.MainKey != KeyCode.None && draftHotkey.MainKey != modifier;
                toggle.onValueChanged.AddListener(on =>
                {
                    // The modifier is removed first, so switching it on cannot add it twice.
                    IEnumerable<KeyCode> modifiers = draftHotkey.Modifiers.Where(k => k != modifier);
                    if (on) modifiers = modifiers.Concat(new[] { modifier });
                    draftHotkey = AdminHotkeyRules.Normalize(new KeyboardShortcut(draftHotkey.MainKey, modifiers.ToArray()));
                    hotkeyMessage = string.Empty;
                    RefreshPreview();
                });
                CreateToggleLabel(AdminHotkeyRules.KeyName(modifier), contentRoot.transform, new Vector2(x + 150f, y), 210f, ToolsButtonHeight, 17);
            }
            AboutButton(hotkeyCapture.Recording ? "Stop recording" : "Record keys", 150f, -252f, 250f, () =>
            {
                if (hotkeyCapture.Recording) hotkeyCapture.Cancel(); else hotkeyCapture.Begin();
                hotkeyMessage = string.Empty;
                // Clearing the UI selection keeps the Record button from staying selected while
                // keys are captured.
                if (UnityEngine.EventSystems.EventSystem.current != null) UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
                RenderCurrentTab();
            });
            // Empties the draft and puts the dropdown on None without running its listener;
            // nothing is saved until Save.
            Button clear = AboutButton("Clear", 414f, -252f, 250f, () => { draftHotkey = KeyboardShortcut.Empty; dropdown.SetValueWithoutNotify(0); RefreshPreview(); });
            clear.interactable = !binding.IsMenu && !hotkeyCapture.Recording;
            hotkeyRecordingText = CreatePlainText(hotkeyCapture.Recording ? "Release the recording button/key first..." : "Or choose the key and modifiers above using only your mouse.\nMouse 1/2 and a modifier on its own can be selected from the key list.", contentRoot.transform, new Vector2(282f, -309f), 524, 70, 15, TextAnchor.UpperLeft);
            preview = CreatePlainText("New: " + AdminHotkeyRules.Format(draftHotkey), contentRoot.transform, new Vector2(282f, -368f), 524, 48, 18, TextAnchor.MiddleLeft);
            Button save = AboutButton("Save", 282f, -421f, 250f, () =>
            {
                bool saved = Plugin.Instance.Hotkeys.TrySave(binding, draftHotkey, out hotkeyMessage);
                Plugin.Instance.Hotkeys.SuppressHeld(AdminKeyInput.Instance);
                // On success the list returns at its saved scroll; on failure the editor is
                // redrawn to show TrySave's message.
                if (saved) ReturnToHotkeyList();
                else RenderCurrentTab();
            });
            save.interactable = !hotkeyCapture.Recording;
            hotkeyMessageText = CreatePlainText(hotkeyMessage, contentRoot.transform, new Vector2(282f, -490f), 524, 80, 15, TextAnchor.UpperLeft);
        }

        /// <summary>
        /// Keeps the Cheats page in step with command states changed elsewhere, such as by hotkeys,
        /// without a rebuild; toggles are set without notify so syncing runs no cheat callbacks.
        /// </summary>
        internal void RefreshCheatIndicators()
        {
            if (!isVisible || showingHotkeys || currentTab != AdminTab.Cheats) return;
            if (poiButtonLabel != null && poiButtonLabel.text != AdminPoi.ButtonLabel) poiButtonLabel.text = AdminPoi.ButtonLabel;
            foreach (KeyValuePair<string, Toggle> pair in visibleCheatToggles)
                if (pair.Value != null)
                    pair.Value.SetIsOnWithoutNotify(Plugin.Instance.Hotkeys.FindCommand(pair.Key)?.Enabled == true);
        }

        /// <summary>
        /// Inventory tab: a row count dropdown with apply and reset, then the carry weight group.
        /// Without a ready local player only a notice is shown. If reading the extra rows throws, a
        /// warning is logged and only the carry weight group follows.
        /// </summary>
        private void CreateInventoryContent()
        {
            SetContentHeight(852f);
            Transform group = CreateGroupBox("Inventory size", 20f, -18f, 550f, 466f);
            Player player = Player.m_localPlayer;
            if (!AdminInventory.Ready(player))
            {
                CreatePlainText("Inventory controls require a ready local character.", group, new Vector2(275f, -90f), 500f, 64f, 17, TextAnchor.MiddleCenter);
                return;
            }
            Inventory inventory = player.GetInventory();
            int extraRows;
            // A null result counts as zero extra rows.
            try { extraRows = AdminEquipmentSlots.Read(player)?.ExtraRows ?? 0; }
            catch (Exception e)
            {
                logger.LogWarning("Inventory compatibility unavailable: " + e.Message);
                CreatePlainText("EquipmentAndQuickSlots layout is not ready or unsupported.", group, new Vector2(275f, -90f), 500f, 64f, 17, TextAnchor.MiddleCenter);
                CreateCarryWeightContent(player);
                return;
            }
            Text current = CreatePlainText(Label(), group, new Vector2(275f, -65f), 500f, 32f, 19, TextAnchor.MiddleCenter);
            CreatePlainText("Choose the number of rows", group, new Vector2(275f, -112f), 500f, 28f, 17, TextAnchor.MiddleLeft);
            // The current row count, clamped to the allowed range, is the starting choice.
            int selected = Mathf.Clamp(AdminInventory.GetRows(player), AdminInventory.MinimumRows, AdminInventory.MaximumRows);
            // Options run from 1 to 9 rows, each showing (rows + extraRows) * width slots; with
            // width 8 and no extra rows, 4 rows reads 32. The index is rows - 1.
            Dropdown dropdown = CreateDropdown("InventoryRows", group, new Vector2(275f, -154f), 480f,
                Enumerable.Range(1, 9).Select(rows => new Dropdown.OptionData($"{rows} base row(s) / {(rows + extraRows) * inventory.GetWidth()} ordinary slots" + (rows == AdminInventory.DefaultRows ? " (default)" : ""))).ToList(),
                selected - 1);
            // The choice is only stored; Apply size performs the resize.
            dropdown.onValueChanged.AddListener(index => selected = index + 1);
            Text status = CreatePlainText("", group, new Vector2(275f, -288f), 500f, 78f, 16, TextAnchor.MiddleCenter);
            // Resizes and, on success, syncs the stored choice, the dropdown and the current line;
            // the result is shown either way, and an exception is logged with a short notice
            // shown.
            void Apply(int rows)
            {
                try
                {
                    if (AdminInventory.TryResize(player, rows, out string result))
                    {
                        selected = rows;
                        dropdown.SetValueWithoutNotify(rows - 1);
                        current.text = Label();
                        logger.LogInfo(result);
                    }
                    status.text = result;
                }
                catch (Exception e)
                {
                    logger.LogError($"Inventory resize failed: {e}");
                    status.text = "Could not resize inventory. See Open log messages for details.";
                }
            }
            AdminGui.Instance.CreateButton("Apply size", group, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(145f, -218f), 230f, 40f).GetComponent<Button>().onClick.AddListener(() => Apply(selected));
            AdminGui.Instance.CreateButton("Reset to 4 rows", group, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(405f, -218f), 230f, 40f).GetComponent<Button>().onClick.AddListener(() => Apply(AdminInventory.DefaultRows));
            CreatePlainText("Only changes your own inventory. No server admin required.\n1–9 base rows; normal size is 4. Carry weight stays the same.\nEquipmentAndQuickSlots adds its own rows and keeps its slots.\nEmpty ordinary rows before shrinking. Size saves with this character.\nSave cheats includes your base rows and carry limit.", group, new Vector2(275f, -392f), 500f, 120f, 15, TextAnchor.MiddleLeft);
            // Local functions can be called before their declaration, which is why Label is
            // already used above.
            string Label() => $"Current: {AdminInventory.GetRows(player)} base rows / {inventory.GetWidth() * AdminInventory.GetVisibleRows(player)} ordinary slots";
            CreateCarryWeightContent(player);
        }

        /// <summary>
        /// Carry weight group. The field starts with the custom limit if one is set, else the
        /// game's current maximum, written with InvariantCulture and up to two decimals, so 450.5
        /// stays "450.5" and 300.0 shows "300".
        /// </summary>
        private void CreateCarryWeightContent(Player player)
        {
            Transform group = CreateGroupBox("Maximum carry weight", 20f, -504f, 550f, 328f);
            InputField input = CreateTextInput("MaximumCarryWeight", group, new Vector2(165f, -76f), 260f, 40f, (AdminCarryWeight.GetCustom(player) ?? player.GetMaxCarryWeight()).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), "Example: 450");
            // Caps the field at 12 characters.
            input.characterLimit = 12;
            Text status = CreatePlainText("", group, new Vector2(275f, -175f), 500f, 68f, 16, TextAnchor.MiddleCenter);
            string Label() => $"Current limit: {player.GetMaxCarryWeight():0.##}" + (AdminActions.NoCarryLimit ? "\nNo Carry Limit is active and takes priority." : "");
            status.text = Label();
            AdminGui.Instance.CreateButton("Apply", group, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(365f, -76f), 104f, 40f).GetComponent<Button>().onClick.AddListener(() =>
            {
                // TrySet parses and stores the value or gives the message to show; on success the
                // field is rewritten from the stored value.
                if (AdminCarryWeight.TrySet(player, input.text, out string message))
                {
                    input.SetTextWithoutNotify(AdminCarryWeight.GetCustom(player).Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
                    status.text = Label(); logger.LogInfo($"Custom maximum carry weight set to {input.text}.");
                }
                else status.text = message;
            });
            AdminGui.Instance.CreateButton("Reset", group, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(477f, -76f), 92f, 40f).GetComponent<Button>().onClick.AddListener(() =>
            {
                // Reset does nothing once the character is no longer ready.
                if (!AdminInventory.Ready(player)) return;
                AdminCarryWeight.Reset(); input.SetTextWithoutNotify(player.GetMaxCarryWeight().ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
                status.text = Label(); logger.LogInfo("Custom carry limit reset to normal game behavior.");
            });
            CreatePlainText("Enter 1–99999. A decimal point or comma is accepted.\nSets the exact limit, overriding equipment and world bonuses.\nReset restores the game's normal calculation.\nUse Save cheats to restore your settings next session.", group, new Vector2(275f, -266f), 500f, 96f, 15, TextAnchor.MiddleLeft);
        }

        /// <summary>
        /// Save cheats button and help text at the lower left of the panel, under the navigation. A
        /// click does nothing unless Plugin.ReadyForSavedCheats holds; otherwise TrySave's result
        /// replaces the help text.
        /// </summary>
        private void CreateSaveCheatsControls(Transform parent)
        {
            GameObject saveButton = AdminGui.Instance.CreateButton("Save cheats", parent, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(100f, -506f), 160f, 36f);
            saveCheatsButton = saveButton.GetComponent<Button>();
            saveCheatsMessage = CreatePlainText("Saves Cheats + jump + size\n+ inventory.\nRestored next session.", parent, new Vector2(100f, -553f), 172f, 62f, 13, TextAnchor.MiddleCenter);
            saveCheatsButton.onClick.AddListener(() =>
            {
                if (!Plugin.ReadyForSavedCheats) return;
                Plugin.Instance.SavedCheats.TrySave(out string result);
                if (saveCheatsMessage != null) saveCheatsMessage.text = result;
            });
        }

        /// <summary>
        /// Enables the button only while saving is possible.
        /// </summary>
        internal void UpdateSavedCheatsControls()
        {
            if (saveCheatsButton != null)
                saveCheatsButton.interactable = Plugin.ReadyForSavedCheats;
        }

        /// <summary>
        /// Rebuilds after saved cheats are restored, but only when the menu shows Cheats or
        /// Inventory, the tabs that display restored values.
        /// </summary>
        internal void RefreshRestoredCheats()
        {
            if (isVisible && (currentTab == AdminTab.Cheats || currentTab == AdminTab.Inventory) && !showingHotkeys)
                RenderCurrentTab();
        }

        /// <summary>
        /// Spawn protection group on the Tools tab. After each change the toggle is reset from
        /// AdminSpawnOverlay.Active, so it shows the actual state when Set does not take effect.
        /// </summary>
        private void CreateSpawnOverlayContent()
        {
            Transform group = CreateGroupBox("Spawn protection", CheatsToggleGroupX, -906f, 550f, 180f);
            GameObject toggleObject = AdminGui.Instance.CreateToggle(group, 28f, 28f);
            RectTransform toggleRect = toggleObject.GetComponent<RectTransform>();
            toggleRect.pivot = toggleRect.anchorMin = toggleRect.anchorMax = new Vector2(0f, 1f);
            toggleRect.anchoredPosition = new Vector2(18f, -42f);
            Toggle toggle = toggleObject.GetComponent<Toggle>();
            toggle.interactable = AdminSpawnOverlay.Available;
            toggle.SetIsOnWithoutNotify(AdminSpawnOverlay.Active);
            toggle.onValueChanged.AddListener(value =>
            {
                AdminSpawnOverlay.Set(value);
                toggle.SetIsOnWithoutNotify(AdminSpawnOverlay.Active);
            });
            CreateToggleLabel("Show spawn protection", group, new Vector2(285f, -56f), 470f, 32f, 17);
            CreatePlainText("Green: protected by a player base or structure.\nRed: no such protection; spawning conditions still apply.\nGeometric base coverage; loaded terrain within 50 m.\nExcludes physical spawners and temporary player proximity.", group, new Vector2(275f, -123f), ItemSearchWidth, 92f, 14, TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// One slider row per AdminSpeedKind value; Reset all acts only with access and then
        /// rebuilds to show the new values.
        /// </summary>
        private void CreateSpeedsContent()
        {
            SetContentHeight(505f);
            CreatePlainText("100% = normal speed\nAdjust from 10% to 300%", contentRoot.transform, new Vector2(283f, -29f), CheatsBossGroupWidth, 44f, 15, TextAnchor.MiddleCenter);
            foreach (AdminSpeedKind kind in Enum.GetValues(typeof(AdminSpeedKind))) CreateSpeedSlider(kind);
            CreatePlainText("Walking includes normal movement, walking and sneaking.\nFlying applies while Fly Mode is active.\nMounted applies to the animal you are riding.", contentRoot.transform, new Vector2(283f, -405f), CheatsBossGroupWidth, 70f, 14, TextAnchor.MiddleLeft);
            AdminGui.Instance.CreateButton("Reset all to 100%", contentRoot.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(283f, -470f), 220f, 36f).GetComponent<Button>().onClick.AddListener(() => { if (AdminNetworkAccess.Allowed) { AdminSpeeds.Reset(); RenderCurrentTab(); } });
        }

        /// <summary>
        /// Row y = -84 - kind * 62 uses the enum's numeric value, so a kind with value 2 sits at
        /// -208. The shown percent is read back after SetPercent.
        /// </summary>
        private void CreateSpeedSlider(AdminSpeedKind kind)
        {
            float y = -84f - (float)kind * 62f;
            CreatePlainText(kind.ToString(), contentRoot.transform, new Vector2(75f, y), 130f, 28f, 17, TextAnchor.MiddleCenter);
            Text valueText = CreatePlainText(AdminSpeeds.GetPercent(kind) + "%", contentRoot.transform, new Vector2(457f, y), 72f, 28f, 17, TextAnchor.MiddleCenter);
            Slider slider = CreateStyledSlider(contentRoot.transform, new Vector2(284f, y), 268f, 32f);
            slider.minValue = AdminSpeeds.MinimumPercent; slider.maxValue = AdminSpeeds.MaximumPercent; slider.wholeNumbers = true; slider.SetValueWithoutNotify(AdminSpeeds.GetPercent(kind));
            slider.onValueChanged.AddListener(value => { AdminSpeeds.SetPercent(kind, Mathf.RoundToInt(value)); int percent = AdminSpeeds.GetPercent(kind); slider.SetValueWithoutNotify(percent); valueText.text = percent + "%"; });
            AdminGui.Instance.CreateButton("Reset", contentRoot.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(525f, y), 68f, 32f).GetComponent<Button>().onClick.AddListener(() => { AdminSpeeds.SetPercent(kind, AdminSpeeds.DefaultPercent); slider.SetValueWithoutNotify(AdminSpeeds.GetPercent(kind)); valueText.text = AdminSpeeds.GetPercent(kind) + "%"; });
        }

        /// <summary>
        /// Toggle wired straight to AdminInvisibilityModule.Set without a read-back, usable only
        /// when the module reports it is available; x shifts the whole block right within the
        /// group.
        /// </summary>
        private void CreateInvisibilityControls(Transform parent, float x = 0f)
        {
            GameObject toggleObject = AdminGui.Instance.CreateToggle(parent, 28f, 28f);
            RectTransform toggleRect = toggleObject.GetComponent<RectTransform>();
            toggleRect.pivot = toggleRect.anchorMin = toggleRect.anchorMax = new Vector2(0f, 1f);
            toggleRect.anchoredPosition = new Vector2(x + 18f, -42f);
            Toggle toggle = toggleObject.GetComponent<Toggle>();
            toggle.interactable = AdminInvisibilityModule.Available;
            toggle.SetIsOnWithoutNotify(AdminInvisibilityModule.Active);
            toggle.onValueChanged.AddListener(AdminInvisibilityModule.Set);
            CreateToggleLabel("Invisible to players", parent, new Vector2(x + 152f, -56f), 198f, 32f, 15);
            CreatePlainText(AdminInvisibilityModule.Status, parent, new Vector2(x + 130f, -101f), 236f, 54f, 12, TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// Ward override toggle wired straight to AdminWardOverride.Set, usable only when Available
        /// is true, with its status text below.
        /// </summary>
        private void CreateWardOverrideControls(Transform parent)
        {
            GameObject toggleObject = AdminGui.Instance.CreateToggle(parent, 28f, 28f);
            RectTransform toggleRect = toggleObject.GetComponent<RectTransform>();
            toggleRect.pivot = toggleRect.anchorMin = toggleRect.anchorMax = new Vector2(0f, 1f);
            toggleRect.anchoredPosition = new Vector2(18f, -42f);
            Toggle toggle = toggleObject.GetComponent<Toggle>();
            toggle.interactable = AdminWardOverride.Available;
            toggle.SetIsOnWithoutNotify(AdminWardOverride.Active);
            toggle.onValueChanged.AddListener(AdminWardOverride.Set);
            CreateToggleLabel("Ward override", parent, new Vector2(152f, -56f), 198f, 32f, 15);
            CreatePlainText(AdminWardOverride.Status, parent, new Vector2(130f, -101f), 236f, 54f, 12, TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// Terrain reset and pickup radius groups on the Tools tab. The radius is a menu field, 10
        /// after ResetCheatStates, clamped to 1..MaximumRadius; the slider is handed to
        /// AdminTerrainPreview. The pickup slider runs 1–10 and sits at 2 when no radius is chosen.
        /// </summary>
        private void CreateTerrainAndPickupContent()
        {
            Transform terrainGroup = CreateGroupBox("Reset terrain", 20f, -502f, 550f, 204f);
            CreatePlainText("Radius", terrainGroup, new Vector2(65f, -62f), 100f, 30f, 17, TextAnchor.MiddleCenter);
            Slider radius = CreateStyledSlider(terrainGroup, new Vector2(286f, -62f), 300f, 32f);
            radius.minValue = 1f; radius.maxValue = AdminTerrainData.MaximumRadius; radius.wholeNumbers = true; radius.SetValueWithoutNotify(terrainRadius);
            radius.interactable = AdminNetworkAccess.TerrainAvailable;
            AdminTerrainPreview.Slider = (AdminSkillSlider)radius;
            Text radiusText = CreatePlainText(terrainRadius + " m", terrainGroup, new Vector2(490f, -62f), 80f, 30f, 17, TextAnchor.MiddleCenter);
            // Changes are ignored while terrain tools are unavailable.
            radius.onValueChanged.AddListener(value => { if (!AdminNetworkAccess.TerrainAvailable) return; terrainRadius = Mathf.Clamp(Mathf.RoundToInt(value), 1, AdminTerrainData.MaximumRadius); radiusText.text = terrainRadius + " m"; });
            Button reset = AdminGui.Instance.CreateButton("Reset terrain", terrainGroup, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(275f, -116f), 230f, ToolsButtonHeight).GetComponent<Button>();
            reset.interactable = AdminNetworkAccess.TerrainAvailable; reset.onClick.AddListener(() => AdminToolRpcs.RequestTerrainReset(terrainRadius));
            CreatePlainText("Hold the radius slider to preview the area in yellow.\n" + AdminNetworkAccess.TerrainStatus, terrainGroup, new Vector2(275f, -168f), ItemSearchWidth, 48f, 14, TextAnchor.MiddleCenter);
            Transform pickupGroup = CreateGroupBox("Pickup Radius", 20f, -726f, 550f, 160f);
            Slider range = CreateStyledSlider(pickupGroup, new Vector2(207f, -64f), 350f, 32f);
            range.minValue = 1f; range.maxValue = 10f; range.wholeNumbers = true; range.SetValueWithoutNotify(AdminPickup.SelectedRadius ?? 2);
            range.interactable = AdminNetworkAccess.ServerTools;
            Text rangeText = CreatePlainText(PickupLabel(), pickupGroup, new Vector2(424f, -64f), 76f, 36f, 15, TextAnchor.MiddleCenter);
            // After SetRadius the slider takes the stored value, or 2 when none is stored, and the
            // label reads "Default" or the radius in metres.
            range.onValueChanged.AddListener(value => { AdminPickup.SetRadius(Mathf.RoundToInt(value)); range.SetValueWithoutNotify(AdminPickup.SelectedRadius ?? 2); rangeText.text = PickupLabel(); });
            Button resetPickup = AdminGui.Instance.CreateButton("Reset", pickupGroup, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(501f, -64f), 72f, 32f).GetComponent<Button>();
            resetPickup.interactable = AdminNetworkAccess.ServerTools;
            // SetRadius(null) clears the choice, so the label reads "Default" again.
            resetPickup.onClick.AddListener(() => { AdminPickup.SetRadius(null); range.SetValueWithoutNotify(AdminPickup.SelectedRadius ?? 2); rangeText.text = PickupLabel(); });
            CreatePlainText("Automatic pickup must be enabled. Normal inventory rules apply.\nTools settings last for this session only.", pickupGroup, new Vector2(275f, -119f), ItemSearchWidth, 44f, 14, TextAnchor.MiddleCenter);
        }
        private static string PickupLabel() => AdminPickup.SelectedRadius == null ? "Default" : AdminPickup.SelectedRadius + " m";

        /// <summary>
        /// Picks a crafting station and level to open without a building. The stored choice is the
        /// template's m_name; when it is not found the first station is used. Switching station
        /// resets the level to 1 and rebuilds, because the level list depends on that station's
        /// maximum.
        /// </summary>
        private void CreateWorkbenchesContent()
        {
            SetContentHeight(505f);
            var stations = AdminWorkbenchCatalog.GetStations();
            CreatePlainText("Virtual Workbenches", contentRoot.transform, new Vector2(283f, -38f), CheatsBossGroupWidth, 40f, 24, TextAnchor.MiddleCenter);
            if (stations.Count == 0)
            {
                CreatePlainText("No crafting stations available yet.", contentRoot.transform, new Vector2(283f, -104f), CheatsBossGroupWidth, 44f, 17, TextAnchor.MiddleCenter);
                return;
            }
            int selected = stations.FindIndex(a => a.Template.m_name == selectedWorkbench);
            if (selected < 0) selected = 0;
            AdminWorkbenchInfo info = stations[selected]; selectedWorkbench = info.Template.m_name;
            workbenchLevel = info.ClampLevel(workbenchLevel);
            CreatePlainText("Workbench", contentRoot.transform, new Vector2(283f, -92f), 500f, 28f, 18, TextAnchor.MiddleLeft);
            CreateDropdown("VirtualWorkbenchType", contentRoot.transform, new Vector2(283f, -132f), 500f, stations.Select(entry => new Dropdown.OptionData(entry.Name)).ToList(), selected).onValueChanged.AddListener(index =>
            {
                selectedWorkbench = stations[index].Template.m_name; workbenchLevel = 1; RenderCurrentTab();
            });
            CreatePlainText("Station level", contentRoot.transform, new Vector2(283f, -194f), 500f, 28f, 18, TextAnchor.MiddleLeft);
            // Entries read "Level n (n - 1 upgrades)", for example "Level 3 (2 upgrades)"; the
            // index is level - 1.
            Dropdown levels = CreateDropdown("VirtualWorkbenchLevel", contentRoot.transform, new Vector2(283f, -234f), 500f,
                Enumerable.Range(1, info.MaximumLevel).Select(value => new Dropdown.OptionData(string.Format("Level {0} ({1} upgrades)", value, value - 1))).ToList(), workbenchLevel - 1);
            levels.interactable = info.MaximumLevel > 1;
            levels.onValueChanged.AddListener(index => workbenchLevel = info.ClampLevel(index + 1));
            GameObject open = AdminGui.Instance.CreateButton("Open workbench", contentRoot.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(283f, -310f), 300f, 44f);
            open.GetComponent<Button>().interactable = AdminVirtualWorkbenches.Ready;
            // Runs only with access at click time; Close is passed to Open as a callback.
            open.GetComponent<Button>().onClick.AddListener(() => { if (AdminNetworkAccess.Allowed) AdminVirtualWorkbenches.Open(info, workbenchLevel, Close); });
            CreatePlainText("Opens the normal crafting menu without placing a building.\nNo nearby station, roof or fire needed.\nNormal material costs apply unless a separate cheat is active.\nClose the crafting menu to dismiss the virtual workbench.", contentRoot.transform, new Vector2(283f, -405f), 510f, 120f, 15, TextAnchor.MiddleLeft);
        }

        /// <summary>
        /// About page with buttons for version, the log view and reloading configuration, and the
        /// last message below; showingLog replaces the page with the log view.
        /// </summary>
        private void CreateAboutContent()
        {
            if (showingLog) { CreateLogContent(); return; }
            SetContentHeight(480f);
            CreateCurrentTabTitle();
            AboutButton("Show version", 280f, -90f, 440f, () => { aboutMessage = "Valheim Admin Tool " + Plugin.PluginVersion + "\nmade by dorbetro"; logger.LogInfo(aboutMessage); RenderCurrentTab(); });
            AboutButton("Open log messages", 280f, -142f, 440f, () => { showingLog = true; RefreshLog(); });
            AboutButton("Reload configuration", 280f, -194f, 440f, () => { aboutMessage = Plugin.Instance.ReloadConfiguration(); RenderCurrentTab(); });
            Text messageText = CreatePlainText(aboutMessage, contentRoot.transform, new Vector2(280f, -316f), 500f, 170f, 18, TextAnchor.UpperLeft);
            // Rich text is off so the message appears exactly as written, tags included.
            messageText.supportRichText = false;
        }

        /// <summary>
        /// Takes a new snapshot, goes back to the first page and redraws.
        /// </summary>
        private void RefreshLog()
        {
            logSnapshot = Plugin.Instance.MessageLog.Snapshot();
            logPage = 0;
            RenderCurrentTab();
        }

        /// <summary>
        /// Pages through the snapshot 40 entries at a time. pageCount is ceil(length / 40), at
        /// least one: 95 entries give 3 pages, and page 3 shows entries 80 to 94. logPage is
        /// clamped to the last page.
        /// </summary>
        private void CreateLogContent()
        {
            int pageCount = Math.Max(1, (logSnapshot.Length + LogPageSize - 1) / LogPageSize);
            logPage = Math.Min(logPage, pageCount - 1);
            AboutButton("Back", 80f, -28f, 120f, () => { showingLog = false; RenderCurrentTab(); });
            AboutButton("Refresh", 215f, -28f, 120f, RefreshLog);
            Button newer = AboutButton("Newer", 350f, -28f, 120f, () => { logPage--; RenderCurrentTab(); }); newer.interactable = logPage > 0;
            Button older = AboutButton("Older", 485f, -28f, 120f, () => { logPage++; RenderCurrentTab(); }); older.interactable = logPage < pageCount - 1;
            // Copy to clipboard takes a fresh snapshot, so it includes messages newer than the
            // pages shown.
            AboutButton("Copy to clipboard", 135f, -80f, 230f, () => CopyLogMessages(Plugin.Instance.MessageLog.Snapshot()));
            logCopyStatus = CreatePlainText("Copies all captured messages.", contentRoot.transform, new Vector2(405f, -80f), 270f, 44f, 14, TextAnchor.MiddleLeft);
            CreatePlainText($"Player & BepInEx messages since mod startup\nLatest {AdminLog.Capacity} messages · Page {logPage + 1}/{pageCount}", contentRoot.transform, new Vector2(280f, -132f), ItemSearchWidth, 48f, 15, TextAnchor.MiddleLeft);
            float y = -170f;
            int start = logPage * LogPageSize, end = Math.Min(logSnapshot.Length, start + LogPageSize);
            for (int i = start; i < end; i++)
            {
                AdminLogEntry entry = logSnapshot[i];
                Text row = CreatePlainText(entry.ToString(), contentRoot.transform, Vector2.zero, ItemSearchWidth, 20, 14, TextAnchor.UpperLeft);
                row.supportRichText = false; row.fontStyle = FontStyle.Normal; row.verticalOverflow = VerticalWrapMode.Overflow;
                // Level is a flags value: any error or fatal bit tints the row red, otherwise a
                // warning bit tints it orange.
                if ((entry.Level & (LogLevel.Fatal | LogLevel.Error)) != LogLevel.None) row.color = new Color(1f, 0.45f, 0.4f);
                else if ((entry.Level & LogLevel.Warning) != LogLevel.None) row.color = new Color(1f, 0.75f, 0.3f);
                RectTransform rect = row.rectTransform; rect.pivot = new Vector2(0f, 1f); rect.anchoredPosition = new Vector2(20f, y);
                // Row height fits the wrapped text, at least 36; the Copy button sits 20 below the
                // row and the next row starts height + 56 lower.
                float height = Mathf.Max(36f, row.preferredHeight + 8f); rect.sizeDelta = new Vector2(ItemSearchWidth, height);
                // Declared before the lambda so the click handler can pass its own button to
                // CopyLogMessages, which relabels it.
                Button copyButton = null;
                copyButton = AboutButton("Copy", 492f, y - height - 20f, 96f, () => CopyLogMessages(new[] { entry }, copyButton));
                y -= height + 56f;
            }
            if (logSnapshot.Length == 0) CreatePlainText("No messages recorded yet.", contentRoot.transform, new Vector2(280f, -200f), ItemSearchWidth, 36f, 18, TextAnchor.MiddleLeft);
            // At least 480, otherwise the end of the last row plus 30.
            SetContentHeight(Mathf.Max(480f, -y + 30f));
        }

        /// <summary>
        /// Puts the formatted entries on the system clipboard and reports in logCopyStatus; a
        /// per-row button also reads "Copied!" or "Failed". An empty array copies nothing, and an
        /// exception is logged as a warning.
        /// </summary>
        private void CopyLogMessages(AdminLogEntry[] entries, Button sourceButton = null)
        {
            string status;
            bool copied = false;
            if (entries.Length == 0) status = "No messages to copy.";
            else try
            {
                GUIUtility.systemCopyBuffer = AdminLog.FormatForClipboard(entries);
                copied = true;
                status = entries.Length == 1 ? "Message copied." : $"Copied {entries.Length} messages.";
            }
            catch (Exception e) { logger.LogWarning($"Could not copy log messages to the clipboard: {e}"); status = "Could not copy to clipboard. Try again."; }
            if (logCopyStatus != null) logCopyStatus.text = status;
            if (sourceButton != null) sourceButton.GetComponentInChildren<Text>().text = copied ? "Copied!" : "Failed";
        }

        /// <summary>
        /// 40-high button centered at (x, y) on the content root, used by the About, log and hotkey
        /// pages; the Action is wrapped for onClick.
        /// </summary>
        private Button AboutButton(string label, float x, float y, float width, Action action)
        {
            Button button = AdminGui.Instance.CreateButton(label, contentRoot.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, y), width, 40f).GetComponent<Button>();
            button.onClick.AddListener(() => action());
            return button;
        }
    }

    /// <summary>
    /// Declaration order sets the navigation order and each button's text; RenderCurrentTab handles
    /// every value except About by name and sends the rest to the About page.
    /// </summary>
    internal enum AdminTab { Cheats, Skills, Speeds, Time, Weather, Tools, Workbenches, Inventory, Items, Creatures, ESP, About }
}
