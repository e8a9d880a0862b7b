/*
 * Checks the About tab, configuration reloads, hotkeys, saved cheats, automatic resets and session
 * loss, all through the TestGame harness. Each test builds a game in a `using` block. It can pass
 * a `beforeLoad` callback that writes files into the config directory before the plugin reads
 * them. It then drives the game with key presses, clicks on controls by their text, and simulated
 * frames. Results are read from the visible control text, the captured log and HUD output, the
 * files in `ConfigDir`, and live player state. `Player.m_localPlayer`, `ScreenText`, the system
 * clipboard and `Time.timeScale` are shared statics, so the tests read them right after the step
 * that changes them.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace ValheimAdminTool.Tests;

// About tab, configuration, hotkeys, saved cheats, automatic resets and access changes (J3, J4, J69-J78).
public class SessionTests
{
    /// <summary>
    /// The main configuration file and the saved-cheat profile. Both live in the game's config
    /// directory, and the profile sits beside the configuration.
    /// </summary>
    private const string Cfg = "com.dorbetro.valheimadmintool.cfg", Cheats = "com.dorbetro.valheimadmintool.cheats.cfg";

    /// <summary>
    /// Returns a `beforeLoad` callback that overwrites the main configuration with `text`, so
    /// bindings such as `GodMode = G` are in force from the first frame.
    /// </summary>
    private static Action<string> Config(string text) => dir => File.WriteAllText(Path.Combine(dir, Cfg), text);
    /// <summary>
    /// Joins every visible control's line with "\n", so one assertion can match text spread over
    /// neighbouring controls, such as "God Mode\nCurrent: Unassigned".
    /// </summary>
    private static string Screen() => string.Join("\n", ScreenText.Controls().Select(c => c.Line));
    /// <summary>
    /// Reads the local player's god mode afresh on each use, so it reflects the latest toggle.
    /// </summary>
    private static bool God => Player.m_localPlayer.InGodMode();

    [Fact]
    public void ShowVersionShowsAndLogsIt()
    {
        using var game = new TestGame();
        // F7 is the default menu key; ReloadConfigurationAppliesTheEditedFile rewrites "Toggle
        // menu = F7" to move it.
        game.Press(KeyCode.F7);
        game.Click("About", "Show version");
        Assert.Contains("Valheim Admin Tool 0.5.8\nmade by dorbetro", Screen());
        // The version text is both shown on screen and written to the log as an Info line.
        Assert.Contains("[Info] Valheim Admin Tool 0.5.8\nmade by dorbetro", game.Log);
    }

    [Fact]
    public void LogViewPagesThroughCapturedHudMessages()
    {
        using var game = new TestGame(beforeLoad: Config("[Hotkeys]\nGodMode = G\n"));
        // Twenty-five toggles of god mode produce enough HUD messages to fill two log pages. Page
        // 1 holds the newest messages, so "Newer" is disabled there, and the startup "loaded"
        // message is on page 2.
        for (int i = 0; i < 25; i++) game.Press(KeyCode.G);
        game.Press(KeyCode.F7);
        game.Click("About", "Open log messages");
        Assert.Contains("Page 1/2", Screen());
        Assert.Contains("Player (Center)\nGod Mode: Off", Screen());
        Assert.Contains("[Newer] (disabled)", Screen());
        game.Click("Older");
        Assert.Contains("Page 2/2", Screen());
        Assert.Contains("Valheim Admin Tool 0.5.8 loaded.", Screen());
        // Newer returns to page 1 and Older goes back to page 2. Refresh then shows page 1 again,
        // so a refresh always restarts at the newest page.
        game.Click("Newer", "Older", "Refresh");
        Assert.Contains("Page 1/2", Screen());
        game.Click("Back");
        // Back returns to the About tab, whose "Show version" button is visible again.
        Assert.NotNull(ScreenText.Find("Show version"));
    }

    [Fact]
    public void CopyToClipboardHoldsTheFormattedLog()
    {
        using var game = new TestGame();
        game.Press(KeyCode.F7);
        game.Click("About", "Open log messages", "Copy to clipboard");
        // The copy goes to Unity's shared system clipboard, which is read straight after the
        // click.
        string copied = GUIUtility.systemCopyBuffer;
        // Copied text joins lines with `Environment.NewLine`, while the screen text uses "\n".
        Assert.StartsWith("Valheim Admin Tool " + Plugin.PluginVersion + Environment.NewLine + "made by dorbetro", copied);
        // Messages are copied oldest first: the startup message comes before the menu-opened
        // message.
        Assert.True(copied.IndexOf("Valheim Admin Tool 0.5.8 loaded.") < copied.IndexOf("Admin menu opened."));
        Assert.Matches(@"Copied \d+ messages\.", Screen());
    }

    [Fact]
    public void ReloadConfigurationAppliesTheEditedFile()
    {
        using var game = new TestGame();
        string path = Path.Combine(game.ConfigDir, Cfg);
        // Edits the generated file on disk while the game runs, changing the God Mode key to H and
        // the menu key to F8. Neither change takes effect before the reload.
        File.WriteAllText(path, File.ReadAllText(path).Replace("GodMode = None", "GodMode = H").Replace("Toggle menu = F7", "Toggle menu = F8"));
        game.Press(KeyCode.F7);
        // Before the reload, the old key F7 still opens the panel.
        Assert.True(TestGame.PanelOpen);
        game.Click("About", "Reload configuration");
        Assert.Contains("Configuration reloaded.\n" + path, Screen());
        // After the reload, F8 is the menu key, so pressing it closes the open panel.
        game.Press(KeyCode.F8);
        Assert.False(TestGame.PanelOpen);
        game.Press(KeyCode.H);
        Assert.True(God);
    }

    [Fact]
    public void BoundHotkeyRunsItsCommand()
    {
        // A binding is written as main key first, then modifier.
        using var game = new TestGame(beforeLoad: Config("[Hotkeys]\nGodMode = G + LeftControl\n"));
        game.Press(KeyCode.G);
        Assert.False(God);
        // RightControl satisfies a LeftControl modifier, so either Control key counts. G alone did
        // nothing.
        game.Press(KeyCode.RightControl, KeyCode.G);
        Assert.True(God);
        // HUD messages reach `Output` tagged with their screen position, here [Center].
        Assert.Contains("[Center] God Mode: On", game.Output.ToString());
        game.Press(KeyCode.LeftControl, KeyCode.G);
        Assert.False(God);
        game.AssertNoErrors();
    }

    [Fact]
    public void HotkeyEditorRebindsAndSavesToTheFile()
    {
        using var game = new TestGame();
        game.Press(KeyCode.F7);
        game.Click("Hotkeys");
        game.Click("Unassigned");
        Assert.Contains("God Mode\nCurrent: Unassigned", Screen());
        // `Set` returns true only when a field with that name exists on screen.
        Assert.True(ScreenText.Set("HotkeyMainKey", "K"));
        // Shift is turned on, Ctrl on, then Shift off again, which leaves "Ctrl + K".
        game.Click("Shift", "Ctrl", "Shift");
        Assert.Contains("New: Ctrl + K", Screen());
        game.Click("Record keys");
        // One frame lets recording start before the keys are pressed.
        game.Frames();
        game.Press(KeyCode.LeftAlt, KeyCode.J);
        Assert.Contains("New: Alt + J", Screen());
        game.Click("Save");
        // Saving writes the recorded keys in file order, main key then modifier ("J + LeftAlt"),
        // even though the screen shows "Alt + J".
        Assert.Contains("GodMode = J + LeftAlt", File.ReadAllText(Path.Combine(game.ConfigDir, Cfg)));
        Assert.Contains("[Alt + J]", Screen());
        game.Press(KeyCode.Escape);
        // The new binding works at once, without reloading the configuration.
        game.Press(KeyCode.LeftAlt, KeyCode.J);
        Assert.True(God);
    }

    [Fact]
    public void ClearUnbindsAHotkey()
    {
        using var game = new TestGame(beforeLoad: Config("[Hotkeys]\nGodMode = G\n"));
        game.Press(KeyCode.F7);
        game.Click("Hotkeys", "Clear");
        Assert.Contains("GodMode = None", File.ReadAllText(Path.Combine(game.ConfigDir, Cfg)));
        // No control is labelled "G" any more, because the list shows the binding as cleared.
        Assert.Null(ScreenText.Find("G"));
        game.Press(KeyCode.Escape);
        game.Press(KeyCode.G);
        Assert.False(God);
    }

    [Fact]
    public void ToolsStatusChangeLeavesTheHotkeyListWhereItWas()
    {
        using var game = TestGame.Open("Tools");
        game.Click("Hotkeys");
        // The hotkey list scrolls inside the ScrollRect on "ContentViewport". A position of 0 is
        // the bottom.
        var list = Host.Objects.First(go => go.name == "ContentViewport").GetComponent<UnityEngine.UI.ScrollRect>();
        list.verticalNormalizedPosition = 0f;
        // Dying changes the spawn protection status that the Tools tab shows.
        Player.m_localPlayer.SetHealth(0f);
        game.Frames();
        // Rebuilding the Tools status must not move the list back to its top.
        Assert.Equal(0f, list.verticalNormalizedPosition);
    }

    [Fact]
    public void HotkeyConflictRunsNeitherAndEscapeIsNeverAKey()
    {
        // God and Ghost Mode share G. Debug Mode has Escape as its main key, and Fly Mode has
        // Escape as a modifier.
        using var game = new TestGame(beforeLoad: Config("[Hotkeys]\nGodMode = G\nGhostMode = G\nDebugMode = Escape\nFlyMode = K + Escape\n"));
        game.Press(KeyCode.G);
        Assert.Contains("[Center] Hotkey conflict: God Mode, Ghost Mode. Change it in Hotkeys.", game.Output.ToString());
        // A shared key runs neither command; it only reports the conflict.
        Assert.False(God || Player.m_localPlayer.InGhostMode());
        // Escape stored as the main key counts as unbound; as a modifier it cannot be saved.
        game.Press(KeyCode.F7);
        game.Click("Hotkeys");
        Assert.Contains("Debug Mode\n[Unassigned]", Screen());
        // The screen shows Fly Mode's binding with the modifier first ("Escape + K"). Saving it
        // unchanged is refused.
        game.Click("Escape + K", "Save");
        Assert.Contains("Escape is reserved for cancelling. Choose another key.", Screen());
        game.Click("Record keys");
        // During recording, Escape cancels instead of being recorded as a key.
        game.Press(KeyCode.Escape);
        Assert.Contains("Recording cancelled.", Screen());
        // Neither the refused save nor the cancelled recording changed the file.
        Assert.Contains("FlyMode = K + Escape", File.ReadAllText(Path.Combine(game.ConfigDir, Cfg)));
    }

    [Fact]
    public void SaveCheatsWritesTheFileBesideTheConfig()
    {
        using var game = new TestGame(beforeLoad: Config("[Hotkeys]\nGodMode = G\n"));
        game.Press(KeyCode.G);
        game.Press(KeyCode.F7);
        game.Click("Inventory");
        // The inventory rows and carry weight are applied first, so the saved profile holds real
        // inventory values.
        ScreenText.Set("InventoryRows", "5");
        game.Click("Apply size");
        ScreenText.Set("MaximumCarryWeight", "450");
        game.Click("Apply", "Cheats");
        ScreenText.Set("Super Jump", "200");
        ScreenText.Set("Giant / Tiny", "150");
        game.Click("Save cheats");
        string[] saved = File.ReadAllLines(Path.Combine(game.ConfigDir, Cheats));
        // The profile records its format version, each cheat's state (god on from the G press,
        // ghost off), both fun sliders and the inventory values.
        foreach (string line in new[] { "FormatVersion = 2", "GodMode = true", "GhostMode = false", "SuperJump = 200", "Size = 150", "Rows = 5", "CarryWeight = 450" })
            Assert.Contains(line, saved);
        Assert.Contains("Cheats + jump + size\n+ inventory saved.", Screen());
    }

    [Fact]
    public void SavedCheatsAreRestoredOncePerSession()
    {
        using var game = new TestGame(beforeLoad: dir => File.WriteAllText(Path.Combine(dir, Cheats),
            "[Profile]\nFormatVersion = 2\n[Cheats]\nGodMode = true\n[Fun]\nSuperJump = 900\nSize = 150\n[Inventory]\nRows = 6\nCarryWeight = 450\n"));
        // Two frames give the restore time to run once the player exists.
        game.Frames(2);
        Player player = Player.m_localPlayer;
        Assert.True(God);
        // A Size of 150 becomes a local scale of 1.5.
        Assert.Equal(1.5f, player.transform.localScale.y, 3);
        // A SuperJump of 900 in the file reads back as 500 percent.
        Assert.Equal(500, AdminFun.GetPercent(AdminFunSlider.SuperJump));
        Assert.Equal(6, player.GetInventory().GetHeight());
        Assert.Equal(450f, AdminCarryWeight.GetCustom(player));
        // The restore runs once per session, so its log line appears exactly once.
        Assert.Single(game.Log, line => line.Contains("Saved cheat settings loaded for the current session."));
        game.Press(KeyCode.F7);
        game.Click("Cheats", "God Mode");
        game.Frames(10);
        // God mode turned off by hand stays off for ten frames, so the saved profile is not
        // applied again.
        Assert.False(God);
    }

    [Fact]
    public void ConfigurationAndSavedCheatFileErrors()
    {
        // A profile with FormatVersion 3 is rejected: the error is logged and no cheat is applied.
        using var game = new TestGame(beforeLoad: dir => File.WriteAllText(Path.Combine(dir, Cheats), "[Profile]\nFormatVersion = 3\n[Cheats]\nGodMode = true\n"));
        Assert.Contains(game.Log, line => line.StartsWith("[Error] Could not load saved cheats: System.IO.InvalidDataException: Unsupported saved-cheat format."));
        Assert.False(God);
        // A configuration file that cannot be read is reported, not thrown.
        string path = Path.Combine(game.ConfigDir, Cfg);
        File.Delete(path);
        // A directory with the file's name makes the reload's read fail.
        Directory.CreateDirectory(path);
        game.Press(KeyCode.F7);
        game.Click("About", "Reload configuration");
        // The screen shows a short notice; the exception details go to the log.
        Assert.Contains("Could not reload configuration. Open the log for details.", Screen());
        Assert.Contains(game.Log, line => line.StartsWith("[Error] Could not reload configuration:"));
    }

    [Fact]
    public void ServerResetsDungeonsAndResourcesOnItsSchedule()
    {
        // A hosting player is the server here, and has zones loaded around it.
        using var game = new TestGame(beforeLoad: Config("[Automatic resets]\nReset dungeons automatically = true\nDungeon reset interval hours = 0.25\n"
            + "Reset resources automatically = true\nResource reset interval hours = 0.25\n"));
        // An interval of 0.25 h is 900 s. After 85 frames of 10 s (850 s) no reset has started.
        game.Frames(85, 10f);
        Assert.DoesNotContain(game.Log, line => line.Contains("Automatic"));
        // Ten more frames bring the time to 950 s, past 900 s, and both resets start.
        game.Frames(10, 10f);
        Assert.Contains("[Info] Automatic dungeon reset: starting Dungeons reset.", game.Log);
        Assert.Contains("[Info] Automatic resource reset: starting Resources reset.", game.Log);
        game.Frames(300);
        // The completion line must report at least one processed zone.
        Assert.Contains(game.Log, line => System.Text.RegularExpressions.Regex.IsMatch(line, @"resources reset complete\. Processed [1-9]\d* zone"));
        game.AssertNoErrors();
    }

    [Fact]
    public void AnotherWorldCountsTheResetIntervalAfresh()
    {
        using var game = new TestGame(beforeLoad: Config("[Automatic resets]\nReset dungeons automatically = true\nDungeon reset interval hours = 0.25\n"));
        // 850 s pass in the first world, just short of the 900 s interval.
        game.Frames(85, 10f);
        StandInWorld.Destroy();
        game.Frames(2);
        // A second world is created in its own directory under `ConfigDir`.
        StandInWorld.Create("Player", false, null, 0, Path.Combine(game.ConfigDir, "world2"));
        game.Frames(10, 10f);
        // Only 100 s have passed in the new world, so its interval starts from zero rather than
        // carrying over the earlier 850 s.
        Assert.DoesNotContain(game.Log, line => line.Contains("Automatic"));
        // Ten plus eighty frames of 10 s make 900 s in the new world, which meets the interval.
        game.Frames(80, 10f);
        Assert.Contains("[Info] Automatic dungeon reset: starting Dungeons reset.", game.Log);
    }

    [Fact]
    public void WeeklyAutomaticResetStartsAfterAWeek()
    {
        using var game = new TestGame(beforeLoad: Config("[Automatic resets]\nReset dungeons automatically = true\nDungeon reset interval hours = 168\n"));
        // All but the last second of the week pass in one frame (the game clock paused), then frames of 1/60 s.
        Time.timeScale = 0f;
        game.Frames(1, 604799f);
        Time.timeScale = 1f;
        Assert.DoesNotContain(game.Log, line => line.Contains("Automatic"));
        // 604799 s plus 2 s passes the 604800 s in 168 hours. The paused frame still counted, so
        // the timer does not follow `Time.timeScale`.
        game.Seconds(2f);
        Assert.Contains("[Info] Automatic dungeon reset: starting Dungeons reset.", game.Log);
    }

    [Fact]
    public void LosingTheSessionDropsEveryCheatAndClosesThePanel()
    {
        using var game = new TestGame(beforeLoad: Config("[Hotkeys]\nGodMode = G\nGhostMode = H\n"));
        game.Press(KeyCode.G);
        game.Press(KeyCode.H);
        game.Press(KeyCode.F7);
        Assert.True(God && Player.m_localPlayer.InGhostMode() && TestGame.PanelOpen);
        // Destroying the ZNet object ends the network session while the player remains.
        UnityEngine.Object.Destroy(ZNet.instance.gameObject);
        game.Frames(2);
        Assert.False(God || Player.m_localPlayer.InGhostMode() || TestGame.PanelOpen);
        // Losing the session also withdraws admin network access.
        Assert.False(AdminNetworkAccess.Allowed);
        game.AssertNoErrors();
    }

    [Fact]
    public void HostIsGrantedAccessAtOnce()
    {
        using var game = new TestGame();
        // A host gets access and the server tools as soon as the game starts, without a later
        // grant.
        Assert.True(AdminNetworkAccess.Allowed && AdminNetworkAccess.ServerTools);
        game.Press(KeyCode.F7);
        game.Click("Tools");
        Assert.Contains("Server tools available (admin / host).", Screen());
    }
}
