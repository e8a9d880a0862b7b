using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Example;
using UnityEngine;
using ValheimAdminTool;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimAdminTool.Tests;

/// <summary>Starts the stand-in world and the plug-in the way the example does, and drives frames and input.</summary>
internal sealed class TestGame : IDisposable, ILogListener
{
    internal readonly List<string> Log = new();
    // What the stand-ins print: HUD messages and exceptions thrown inside Unity messages.
    internal readonly StringWriter Output = new();
    private readonly TextWriter console = System.Console.Out;
    internal readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "vat-tests-" + Guid.NewGuid().ToString("N"));
    internal Plugin Plugin => Plugin.Instance;

    internal TestGame(string playerName = "Player", bool dedicated = false, Action<string> beforeLoad = null, int connectPort = 0, params Type[] plugins)
    {
        System.Console.SetOut(Output);
        Host.Reset();
        Chainloader.Reset();
        BepInEx.Logging.Logger.Listeners.Add(this);
        Directory.CreateDirectory(ConfigDir);
        beforeLoad?.Invoke(ConfigDir);
        // A client of a loopback server when connectPort is given; the world's admin and ban lists live under ConfigDir.
        Assert.NotNull(StandInWorld.Create(playerName, dedicated, connectPort == 0 ? null : "127.0.0.1", connectPort, Path.Combine(ConfigDir, "world")));
        // The plug-in assembly is already loaded by this test assembly; the Chainloader reuses it.
        _ = typeof(Plugin).Assembly;
        Chainloader.Initialize(Path.Combine(AppContext.BaseDirectory, "plugins"), ConfigDir);
        foreach (Type plugin in plugins) Chainloader.AddPlugin(plugin);
        Chainloader.Start();
        Frames(2);
    }

    /// <summary>A host with the panel opened by F7 on the given tab.</summary>
    internal static TestGame Open(string tab = "Cheats")
    {
        var game = new TestGame();
        game.Press(KeyCode.F7);
        game.Click(tab);
        return game;
    }

    /// <summary>Clicks each visible control by its label, a frame apart.</summary>
    internal void Click(params string[] labels)
    {
        foreach (string label in labels) { Assert.True(ScreenText.Click(label), label); Frames(); }
    }

    internal void Set(string label, string value)
    {
        Assert.True(ScreenText.Set(label, value), label);
        Frames();
    }

    internal static bool PanelOpen => Host.Objects.Any(go => go.name == "AdminPanel" && go.activeInHierarchy);

    internal static List<ZDO> Zdos(string prefab) => ZDOMan.instance.GetAllZDOs().Where(z => z.GetPrefab() == prefab.GetStableHashCode()).ToList();

    /// <summary>The crypt (Crypt2) nearest the world's origin: its zone and its location instance.</summary>
    internal static (Vector2s Zone, ZoneSystem.LocationInstance Crypt) NearestCrypt =>
        ZoneSystem.instance.m_locationInstances.Where(p => p.Value.m_location.m_prefabName == "Crypt2")
            .OrderBy(p => p.Value.m_position.magnitude).Select(p => (p.Key, p.Value)).First();

    internal void Frames(int count = 1, float deltaTime = 1f / 60f)
    {
        for (int i = 0; i < count; i++) Host.Frame(deltaTime);
    }

    internal void Seconds(float seconds) => Frames(Mathf.CeilToInt(seconds * 60f));

    /// <summary>Holds the keys for one frame, then releases them.</summary>
    internal void Press(params KeyCode[] keys)
    {
        foreach (KeyCode key in keys) Input.SetKey(key, true);
        Frames();
        foreach (KeyCode key in keys) Input.SetKey(key, false);
        Frames();
    }

    /// <summary>The log and the stand-ins' output hold no error and no exception.</summary>
    internal void AssertNoErrors()
    {
        Assert.DoesNotContain(Log, line => line.StartsWith("[Error") || line.StartsWith("[Fatal"));
        Assert.DoesNotContain("exception", Output.ToString());
    }

    public void LogEvent(object sender, LogEventArgs e) => Log.Add($"[{e.Level}] {e.Data}");

    public void Dispose()
    {
        StandInWorld.Destroy();
        if (Chainloader.ManagerObject != null) UnityEngine.Object.Destroy(Chainloader.ManagerObject);
        Frames();
        BepInEx.Logging.Logger.Listeners.Remove(this);
        Host.Reset();
        Chainloader.Reset();
        System.Console.SetOut(console);
        try { Directory.Delete(ConfigDir, true); } catch (IOException) { }
    }
}
