/*
 * Parses the command-line options and builds the world with StandInWorld.Create as a listening
 * host, a dedicated server, or a client of host:port. It then lets the Chainloader load plug-ins
 * and enters a frame loop paced at 60 frames a second. A background thread queues stdin lines, and
 * between frames Run hands them to Apply. Apply turns each line into key presses, pointer presses,
 * text edits, map clicks or a screen dump, and most of these run one or two extra frames so the
 * effect has happened before the next command. The static `held` carries a pointer press from a
 * "hold" command to the matching "release".
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace Example;

/// <summary>
/// The host's part: starts a stand-in world the way the game does, lets the Chainloader load the plug-in from
/// plugins/, then runs 60 frames a second and applies the commands read from stdin between frames.
/// </summary>
public static class Program
{
    private const float FrameTime = 1f / 60f;
    private static Component held;

    public static int Main(string[] args)
    {
        // With no options, this runs as host under the name "Player" on port 2456, reading config
        // from BepInEx/config under the current directory.
        string mode = "host", connect = null, name = "Player", config = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
        int port = 2456;
        var admins = new System.Collections.Generic.List<string>();
        var optional = new System.Collections.Generic.List<Type>();
        bool guard = false;
        // Options that take a value consume the next argument through ++i, so a trailing option
        // with no value throws. Any unknown option ends the program with exit code 2 before the
        // world is created.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--host": mode = "host"; break;
                case "--server": mode = "server"; break;
                case "--connect": mode = "client"; connect = args[++i]; break;
                case "--port": port = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--name": name = args[++i]; break;
                case "--admin": admins.Add(args[++i]); break;
                case "--config": config = Path.GetFullPath(args[++i]); break;
                // These plug-in types are only queued here; they are registered after
                // Chainloader.Initialize and before Chainloader.Start.
                case "--auga": optional.Add(typeof(Auga.AugaPlugin)); break;
                case "--eaqs": optional.Add(typeof(EquipmentAndQuickSlots.EquipmentAndQuickSlotsPlugin)); break;
                case "--guard": guard = true; break;
                default: System.Console.Error.WriteLine("Unknown option " + args[i]); return 2;
            }
        }
        BepInEx.Logging.Logger.Listeners.Add(new ConsoleLogListener());
        string host = null;
        if (connect != null)
        {
            // A port after the colon overrides --port; for example, "srv:2500" gives host "srv"
            // and port 2500. Without a colon, the --port value (or 2456) is kept.
            string[] parts = connect.Split(':');
            host = parts[0];
            if (parts.Length > 1) port = int.Parse(parts[1], CultureInfo.InvariantCulture);
        }
        // Only --server asks for a dedicated server. The host stays null unless --connect was
        // given, and a null result ends the program with exit code 1.
        ZNet net = StandInWorld.Create(name, mode == "server", host, port, Path.Combine(Environment.CurrentDirectory, "worlds"));
        if (net == null) { System.Console.Error.WriteLine($"Could not connect to {connect}."); return 1; }
        foreach (string admin in admins) net.AddAdmin(admin);
        if (mode != "client") System.Console.WriteLine($"Listening on 127.0.0.1:{net.GetListenPort()}");
        // The optional types are registered before Start. Start skips any plugins-folder type
        // whose GUID is already in PluginInfos, so the queued type wins over a copy with the same
        // GUID.
        Chainloader.Initialize(Path.Combine(AppContext.BaseDirectory, "plugins"), config);
        optional.ForEach(type => Chainloader.AddPlugin(type));
        Chainloader.Start();
        // The guard stand-in uses the plug-in's own policy endpoint, so it comes after the plug-in.
        if (guard) Chainloader.AddPlugin(typeof(ServerGuard.GuardPlugin));
        // Run returns on "quit", or once stdin has ended and every queued command and wait is
        // done.
        Run();
        StandInWorld.Destroy();
        if (Chainloader.ManagerObject != null) UnityEngine.Object.Destroy(Chainloader.ManagerObject);
        // One more frame is run after the destroy calls.
        Host.Frame(FrameTime);
        return 0;
    }

    private static void Run()
    {
        var commands = new BlockingCollection<string>();
        // The reader thread is a background thread, so a pending ReadLine does not keep the
        // process alive. CompleteAdding at end of input lets IsCompleted end the loop once the
        // queue is empty.
        new Thread(() => { string line; while ((line = System.Console.ReadLine()) != null) commands.Add(line); commands.CompleteAdding(); }) { IsBackground = true }.Start();
        var clock = Stopwatch.StartNew();
        // `next` is the scheduled time of the coming frame and advances by FrameTime rather than
        // from `now`, so a late frame is followed by frames without sleeping until the schedule is
        // met again. `waitUntil` holds back command processing.
        double next = 0, waitUntil = 0;
        while (true)
        {
            double now = clock.Elapsed.TotalSeconds;
            if (now < next) { Thread.Sleep(TimeSpan.FromSeconds(next - now)); continue; }
            next += FrameTime;
            Frame();
            // Every queued command is applied after the same frame unless a "wait" stops the
            // draining. For example, "wait 1.5" sets waitUntil to now + 1.5, and the following
            // commands stay queued while about 90 frames run.
            while (now >= waitUntil && commands.TryTake(out string line))
            {
                string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (words[0] == "quit") return;
                if (words[0] == "wait") { waitUntil = now + double.Parse(words[1], CultureInfo.InvariantCulture); break; }
                Apply(words);
            }
            // IsCompleted is true only when adding has finished and the queue is empty, so the
            // loop ends after the last command and any pending wait.
            if (commands.IsCompleted && now >= waitUntil) return;
        }
    }

    private static void Frame() => Host.Frame(FrameTime);

    private static void Apply(string[] words)
    {
        // Joining with single spaces collapses repeated spaces in a control name.
        string rest = string.Join(' ', words.Skip(1));
        switch (words[0])
        {
            case "key":
                // A combination such as "LeftControl+Z" is split on '+' and each part is parsed
                // case-insensitively; an unknown key name throws.
                KeyCode[] keys = words[1].Split('+').Select(k => Enum.Parse<KeyCode>(k, true)).ToArray();
                Press(keys);
                break;
            case "click":
                if (!ScreenText.Click(rest)) System.Console.WriteLine($"Nothing to click called \"{rest}\".");
                Frame();
                break;
            case "hold": // a pointer press on the control, released by "release"
                held = ScreenText.Find(rest)?.Component;
                if (held == null) System.Console.WriteLine($"Nothing to hold called \"{rest}\".");
                else Host.PointerDown(held.gameObject, ScreenText.At(held));
                Frame();
                break;
            case "release":
                if (held != null) Host.PointerUp(held.gameObject, ScreenText.At(held));
                held = null;
                Frame();
                break;
            case "set":
                // Control names may contain spaces, so the search tries prefixes ending at each
                // space, longest first, until ScreenText.Find knows one. For example, "Server name
                // My World" tries "Server name My", then matches "Server name", and the value is
                // "My World". If no prefix matches, the value is the last word; if there is no
                // space at all, split stays -1 and only the message is printed.
                int split = rest.LastIndexOf(' ');
                for (int at = split; at > 0; at = rest.LastIndexOf(' ', at - 1))
                    if (ScreenText.Find(rest[..at]) != null) { split = at; break; }
                string value = rest[(split + 1)..];
                // A value written as "" sets the control to the empty string.
                if (split < 0 || !ScreenText.Set(rest[..split], value == "\"\"" ? "" : value)) System.Console.WriteLine($"Nothing to set called \"{(split < 0 ? rest : rest[..split])}\".");
                Frame();
                break;
            case "mapclick":
                Minimap map = Minimap.instance;
                if (map == null) { System.Console.WriteLine("There is no map."); break; }
                // The map is switched to Large first, so the click position is converted in the
                // large map.
                if (map.m_mode != Minimap.MapMode.Large) map.SetMapMode(Minimap.MapMode.Large);
                // Words 1 and 2 are the world x and z; y is 0.
                Input.mousePosition = map.WorldToScreenPoint(new Vector3(float.Parse(words[1], CultureInfo.InvariantCulture), 0f, float.Parse(words[2], CultureInfo.InvariantCulture)));
                Press(words.Length > 3 && words[3] == "shift" ? new[] { KeyCode.LeftShift, KeyCode.Mouse0 } : new[] { KeyCode.Mouse0 });
                break;
            case "screen":
                System.Console.WriteLine("--- screen ---");
                // The dump lists the on-screen controls, the inventory state, every Renderer in
                // the scene, and then the lines recorded in Host.GuiDrawn.
                foreach (ScreenText.Control control in ScreenText.Controls()) System.Console.WriteLine(control.Line);
                if (InventoryGui.IsVisible()) System.Console.WriteLine($"(inventory open, tab {InventoryGui.instance.m_activeGroup}, station {Player.m_localPlayer?.GetCurrentCraftingStation()?.m_name ?? "none"})");
                foreach (Renderer shown in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None)) System.Console.WriteLine($"(in the world: {shown.gameObject.name})");
                System.Console.WriteLine("--- drawn ---");
                foreach (string line in Host.GuiDrawn) System.Console.WriteLine(line);
                System.Console.WriteLine("--- end ---");
                break;
            default:
                System.Console.WriteLine($"Unknown command \"{words[0]}\".");
                break;
        }
    }

    private static void Press(KeyCode[] keys)
    {
        // The keys are held for one frame and released in the next, so both the press and the
        // release are seen. A combination is pressed together, so modifiers are already down when
        // the main key goes down.
        foreach (KeyCode key in keys) Input.SetKey(key, true);
        Frame();
        foreach (KeyCode key in keys) Input.SetKey(key, false);
        Frame();
    }
}
