/*
 * Entry point of the plugin. Awake binds the settings, builds the menu, hotkeys and saved cheats
 * from one set of cheat commands, and installs the patches; OnDestroy undoes this. Every frame
 * Update reads network access first, clears admin state when the access generation changes or
 * access is lost, and then drives the subsystems and, on a server, the automatic world resets.
 * LateUpdate decides which hotkeys may fire, and OnGUI draws the ESP overlay. Instance exposes the
 * running plugin to other code.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
namespace ValheimAdminTool
{
    [BepInPlugin("com.dorbetro.valheimadmintool", "Valheim Admin Tool", PluginVersion)]
    [BepInDependency("randyknapp.mods.auga", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("randyknapp.mods.equipmentandquickslots",
        BepInDependency.DependencyFlags.SoftDependency)]
    internal sealed class Plugin : BaseUnityPlugin
    {
        internal const string PluginVersion = "0.5.8";
        /// <summary>
        /// UnpatchSelf in OnDestroy removes only the patches made under this Harmony id.
        /// </summary>
        private readonly Harmony harmony = new Harmony("com.dorbetro.valheimadmintool");
        /// <summary>
        /// Set in Awake; null until then.
        /// </summary>
        internal static Plugin Instance { get; private set; } = null!;
        internal AdminLog MessageLog { get; } = new AdminLog();
        internal ManualLogSource Log => base.Logger;
        internal AdminHotkeys Hotkeys { get; private set; } = null!;
        internal AdminSavedCheats SavedCheats { get; private set; } = null!;
        private AdminMenu adminMenu = null!;
        private ConfigEntry<KeyboardShortcut> toggleShortcut = null!;
        private ConfigEntry<bool> autoResetDungeons = null!;
        private ConfigEntry<float> autoResetDungeonsIntervalHours = null!;
        private ConfigEntry<bool> autoResetResources = null!;
        private ConfigEntry<float> autoResetResourcesIntervalHours = null!;
        /// <summary>
        /// hadAccess and hadToolsAccess hold the previous frame's values so Update can detect
        /// access being lost.
        /// </summary>
        private bool hadAccess;
        private bool hadToolsAccess;
        /// <summary>
        /// Starts at -1 so the first Update treats the session as new unless Generation is also -1.
        /// </summary>
        private int accessGeneration = -1;
        /// <summary>
        /// Both timers count unscaled seconds and are zeroed on a new session, after a reset
        /// starts, or while their reset is disabled.
        /// </summary>
        private double dungeonResetTimerSeconds;
        private double resourceResetTimerSeconds;
        /// <summary>
        /// Saved cheats are restored only with access granted and a living, owned local player who
        /// is not in the intro, a cutscene or a teleport, with the HUD and camera present.
        /// </summary>
        internal static bool ReadyForSavedCheats => AdminNetworkAccess.Allowed
            && Player.m_localPlayer != null && Player.m_localPlayer.IsOwner() && !Player.m_localPlayer.IsDead() && !Player.m_localPlayer.InIntro() && !Player.m_localPlayer.InCutscene() && !Player.m_localPlayer.IsTeleporting()
            && Hud.instance != null && GameCamera.instance != null;

        private void Awake()
        {
            Instance = this;
            // As a BepInEx log listener, MessageLog receives messages from every log source until
            // OnDestroy removes and disposes it.
            BepInEx.Logging.Logger.Listeners.Add(MessageLog);
            toggleShortcut = Config.Bind(
                "General",
                "Toggle menu",
                new KeyboardShortcut(KeyCode.F7),
                "Keyboard shortcut used to open or close the admin menu.");

            autoResetDungeons = Config.Bind(
                "Automatic resets",
                "Reset dungeons automatically",
                false,
                "If enabled, the server will automatically reset dungeons on the configured interval.");

            // Accepted range is 0.25 to 8760 hours; UpdateAutomaticResetTimer applies the 0.25
            // lower bound again.
            autoResetDungeonsIntervalHours = Config.Bind(
                "Automatic resets",
                "Dungeon reset interval hours",
                24f,
                new ConfigDescription(
                    "How often dungeons should automatically reset, in hours. Examples: 1 = hourly, 24 = daily, 168 = weekly.",
                    new AcceptableValueRange<float>(0.25f, 8760f)));

            autoResetResources = Config.Bind(
                "Automatic resets",
                "Reset resources automatically",
                false,
                "If enabled, the server will automatically reset resources on the configured interval.");

            autoResetResourcesIntervalHours = Config.Bind(
                "Automatic resets",
                "Resource reset interval hours",
                24f,
                new ConfigDescription(
                    "How often resources should automatically reset, in hours. Examples: 1 = hourly, 24 = daily, 168 = weekly.",
                    new AcceptableValueRange<float>(0.25f, 8760f)));

            AdminInvisibilityModule.Initialize();
            adminMenu = new AdminMenu(this.Logger);
            // The same command set feeds both hotkeys and saved cheats.
            var cheatCommands = AdminActions.CreateCheatCommands();
            Hotkeys = new AdminHotkeys(Config, toggleShortcut, cheatCommands, adminMenu.Toggle, this.Logger);
            // ChangeExtension replaces the final extension, so a config path ending in ".cfg"
            // becomes the same name ending in ".cheats.cfg".
            SavedCheats = new AdminSavedCheats(Path.ChangeExtension(Config.ConfigFilePath, "cheats.cfg"), cheatCommands, this.Logger);
            AdminPatchInstaller.Install(harmony, message => this.Logger.LogWarning(message), message => this.Logger.LogError(message));
            // These are static events, so both handlers are removed again in OnDestroy.
            Localization.OnLanguageChange += AdminEsp.InvalidateTargets;
            Localization.OnLanguageChange += AdminPoi.InvalidateLabels;
            this.Logger.LogInfo("Valheim Admin Tool " + PluginVersion + " loaded.");
        }
        private void OnDestroy()
        {
            // Teardown clears feature state and network handlers before unpatching, and detaches
            // the message log last so messages logged during teardown are still captured.
            Localization.OnLanguageChange -= AdminEsp.InvalidateTargets;
            Localization.OnLanguageChange -= AdminPoi.InvalidateLabels;
            adminMenu?.Close();
            AdminVirtualWorkbenches.Reset(true);
            AdminActions.ResetActiveCheats();
            AdminEsp.Reset();
            AdminPickup.Reset();
            AdminTerrainPreview.Clear();
            AdminSpawnOverlay.Reset();
            AdminToolRpcs.Dispose();
            AdminPoiNetwork.Dispose();
            AdminEnvironmentNetwork.Dispose();
            AdminWardOverride.Reset();
            AdminInvisibilityModule.Dispose();
            AdminNetworkAccess.Dispose();
            AdminGui.Dispose();
            harmony.UnpatchSelf();
            BepInEx.Logging.Logger.Listeners.Remove(MessageLog);
            MessageLog.Dispose();
        }
        /// <summary>
        /// Returns a message for display; any failure is logged in full and reported with a short
        /// message instead of being thrown.
        /// </summary>
        internal string ReloadConfiguration()
        {
            try
            {
                Config.Reload();
                SavedCheats.Reload();
                // Runs after both reloads, so the bindings it works against are the reloaded ones.
                Hotkeys.SuppressHeld(AdminKeyInput.Instance);
                string result = "Configuration reloaded.\n" + Config.ConfigFilePath;
                this.Logger.LogInfo(result);
                return result;
            }
            catch (Exception exception)
            {
                this.Logger.LogError($"Could not reload configuration: {exception}");
                return "Could not reload configuration. Open the log for details.";
            }
        }
        private void Update()
        {
            AdminNetworkAccess.Update();
            AdminWardOverride.Update();
            AdminInvisibilityModule.Update();
            bool allowed = AdminNetworkAccess.Allowed;
            bool serverTools = AdminNetworkAccess.ServerTools;
            // Pickup and terrain preview depend on server tools, so they are cleared on a new
            // session or when server tools access drops; hadToolsAccess is then updated for the
            // next frame.
            if (accessGeneration != AdminNetworkAccess.Generation || (hadToolsAccess && !serverTools)) { AdminPickup.Reset(); AdminTerrainPreview.Clear(); }
            hadToolsAccess=serverTools;
            // Wider admin state is cleared on a new session or when admin access is lost.
            if (accessGeneration != AdminNetworkAccess.Generation || (hadAccess && !allowed))
            {
                AdminVirtualWorkbenches.Reset(true);
                AdminActions.ResetActiveCheats();
                AdminEsp.Reset();
                AdminSpawnOverlay.Reset();
                adminMenu?.ResetCheatStates();
            }
            // A new session, as in another world, counts the automatic reset intervals afresh.
            if (accessGeneration != AdminNetworkAccess.Generation) dungeonResetTimerSeconds = resourceResetTimerSeconds = 0;
            // Stored only after the checks above have compared against the previous value.
            accessGeneration = AdminNetworkAccess.Generation;
            hadAccess = allowed;
            AdminVirtualWorkbenches.Update();
            // UpdateSession gets the current generation and readiness; a true result makes the
            // menu refresh its restored cheats.
            if (SavedCheats != null && SavedCheats.UpdateSession(accessGeneration, ReadyForSavedCheats))
                adminMenu?.RefreshRestoredCheats();
            adminMenu?.UpdateSavedCheatsControls();
            adminMenu?.UpdateAccess();
            // Without a local player or HUD, for example outside a world, the menu is closed.
            if (Player.m_localPlayer == null || Hud.instance == null)
            {
                adminMenu?.Close();
            }

            AdminToolRpcs.UpdateRegistration();
            AdminPoiNetwork.Update();
            AdminPoi.Update();
            AdminEnvironmentNetwork.Update();
            AdminEnvironment.Update();
            UpdateAutomaticWorldResets();
            AdminEsp.Update();
            AdminFun.UpdateSize();
            AdminTerrainPreview.Update();
            AdminSpawnOverlay.Update();
        }

        /// <summary>
        /// Every early return still calls Poll with both flags false, so the hotkeys are polled
        /// each frame even when none may fire.
        /// </summary>
        private void LateUpdate()
        {
            if (adminMenu == null || Hotkeys == null)
            {
                return;
            }

            IAdminKeyInput input = AdminKeyInput.Instance;
            Player localPlayer = Player.m_localPlayer;
            if (!Application.isFocused || localPlayer == null || Hud.instance == null || !AdminNetworkAccess.Allowed)
            {
                adminMenu.CancelHotkeyRecording();
                Hotkeys.Poll(input, false, false);
                return;
            }
            adminMenu.RefreshCheatIndicators();
            adminMenu.RefreshEnvironmentControls();

            if (adminMenu.EditingHotkey)
            {
                adminMenu.UpdateHotkeyCapture();
                Hotkeys.Poll(input, false, false);
                return;
            }

            // Escape only closes the menu on that frame; no hotkey may fire with it.
            if (adminMenu.IsVisible && input.Down(KeyCode.Escape))
            {
                adminMenu.Close();
                Hotkeys.Poll(input, false, false);
                return;
            }

            bool typing = IsTyping();
            bool blockingUi = Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible()
                || StoreGui.IsVisible() || Minimap.IsOpen() || Hud.IsPieceSelectionVisible() || UnifiedPopup.IsVisible()
                || (TextViewer.instance != null && TextViewer.instance.IsVisible())
                || (ZNet.instance != null && (ZNet.instance.InPasswordDialog() || ZNet.instance.InConnectingScreen()));
            bool playerHotkeysAvailable = !typing && !blockingUi && !localPlayer.IsDead() && !localPlayer.InCutscene() && !localPlayer.IsTeleporting();
            // The first flag is true when the menu is open and nothing is being typed, or when
            // player hotkeys are available; the second only when the menu is closed and they are
            // available. Example: menu open, inventory open, not typing gives true and false.
            Hotkeys.Poll(input, (!typing && adminMenu.IsVisible) || playerHotkeysAvailable, !adminMenu.IsVisible && playerHotkeysAvailable);
        }

        private bool IsTyping()
        {
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (selected != null &&
                ((selected.GetComponent<InputField>()?.isFocused ?? false)
                    || (selected.GetComponent<TMP_InputField>()?.isFocused ?? false)))
            {
                return true;
            }

            // Chat and minimap pin creation are native text-input modes. They do not route through EventSystem.currentSelectedGameObject.
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Minimap.InTextInput()) return true;
            // The game's TextInput counts as typing only while the admin menu is hidden.
            return adminMenu?.IsVisible != true && TextInput.IsVisible();
        }
        private void OnGUI()
        {
            AdminEsp.Draw();
        }

        private void UpdateAutomaticWorldResets()
        {
            // Automatic resets run only on a server with the ZDO, zone and routed RPC systems
            // present.
            if (!IsAutomaticResetReady())
            {
                return;
            }

            // Dungeons are checked first and the method returns once a reset starts, so at most
            // one reset begins per frame and the resource timer skips that frame. If
            // TryStartWorldReset fails, the timer stays past the interval and it is tried again
            // next frame.
            if (UpdateAutomaticResetTimer(autoResetDungeons?.Value ?? false, autoResetDungeonsIntervalHours?.Value ?? 24f, ref dungeonResetTimerSeconds)
                && AdminToolRpcs.TryStartWorldReset(AdminToolRpcs.WorldResetKind.Dungeons, "Automatic dungeon reset", null))
            {
                dungeonResetTimerSeconds = 0f;
                return;
            }

            if (UpdateAutomaticResetTimer(autoResetResources?.Value ?? false, autoResetResourcesIntervalHours?.Value ?? 24f, ref resourceResetTimerSeconds)
                && AdminToolRpcs.TryStartWorldReset(AdminToolRpcs.WorldResetKind.Resources, "Automatic resource reset", null))
            {
                resourceResetTimerSeconds = 0f;
            }
        }

        private static bool IsAutomaticResetReady()
        {
            return ZNet.instance != null
                && ZNet.instance.IsServer()
                && ZDOMan.instance != null
                && ZoneSystem.instance != null
                && ZRoutedRpc.instance != null;
        }

        /// <summary>
        /// Adds this frame's time and reports whether the interval has been reached; the caller
        /// zeroes the timer only once a reset actually starts.
        /// </summary>
        private static bool UpdateAutomaticResetTimer(bool enabled, float intervalHours, ref double timerSeconds)
        {
            if (!enabled)
            {
                // Disabling zeroes the timer, so enabling again waits a full interval.
                timerSeconds = 0f;
                return false;
            }

            // Example: 24 hours gives 86400 seconds; 0.1 hours is raised to 0.25 and gives 900.
            float intervalSeconds = Mathf.Max(0.25f, intervalHours) * 60f * 60f;
            // Unscaled time keeps the interval independent of Time.timeScale.
            timerSeconds += Time.unscaledDeltaTime;
            return timerSeconds >= intervalSeconds;
        }
    }
}
