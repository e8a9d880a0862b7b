/*
 * Checks the optional invisibility module from both sides. One test runs the plug-in in-process
 * with a raw network peer. From the bytes the peer receives and the player list it parses, it
 * proves the local character is withheld while the module is active, by toggle or by hotkey, and
 * shown again when it is turned off or the plug-in is unloaded. The other test starts the host
 * program as a separate process with a refused module DLL, and checks from its output and saved
 * config that the feature is absent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Example;
using UnityEngine;
using Xunit;

namespace ValheimAdminTool.Tests;

// Invisible to players: the optional VAT.Invisibility module and its loader (J57).
public class InvisibilityTests
{
    [Fact]
    public void InvisibleToPlayersWithholdsTheCharacterFromOtherPeers()
    {
        using var game = new TestGame(beforeLoad: dir => File.WriteAllText(Path.Combine(dir, "com.dorbetro.valheimadmintool.cfg"), "[Hotkeys]\nAdminInvisibility = I\n"));
        // A second client connects straight to the listen port; its handlers only record what the
        // server sends it.
        ZRpc peer = ZNet.ConnectRaw("127.0.0.1", ZNet.instance.GetListenPort(), "Other", 42);
        var zdoData = new List<byte[]>();
        var names = new List<string>();
        peer.Register<ZPackage>("ZDOData", (rpc, pkg) => zdoData.Add(pkg.GetArray()));
        peer.Register<ZPackage>("PlayerList", (rpc, pkg) =>
        {
            names.Clear();
            // PlayerList holds a count followed, for each player, by a name, then a string, a
            // ZDOID and a Vector3. The last three are read only to reach the next entry.
            for (int n = pkg.ReadInt(); n > 0; n--) { names.Add(pkg.ReadString()); pkg.ReadString(); pkg.ReadZDOID(); pkg.ReadVector3(); }
        });
        void Run(float seconds)
        {
            // Runs 60 game frames per simulated second, sleeping one millisecond each frame so the
            // network has real time to deliver, and lets the peer process whatever arrived.
            for (int frame = 0; frame < seconds * 60; frame++) { game.Frames(); Thread.Sleep(1); peer.Update(); }
        }
        // The peer gets the walking character's data and finds the player in the list its map shows.
        bool PeerSeesPlayer()
        {
            Run(0.5f);
            zdoData.Clear();
            // The player is moved one unit so that its character data changes before the peer is
            // checked for updates over the next 1.2 seconds.
            Player.m_localPlayer.transform.position += Vector3.right;
            Run(1.2f);
            ZDOID id = Player.m_localPlayer.GetZDOID();
            // The ZDOID becomes the bytes of its UserID followed by those of its ID. Any received
            // package that contains this sequence counts as data about the player.
            byte[] key = BitConverter.GetBytes(id.UserID).Concat(BitConverter.GetBytes(id.ID)).ToArray();
            bool data = zdoData.Any(d => d.AsSpan().IndexOf(key) >= 0);
            // The parsed player list must agree with the data: either both show the player or
            // neither does.
            Assert.Equal(data, names.Contains("Player"));
            return data;
        }

        Assert.True(PeerSeesPlayer());
        game.Press(KeyCode.F7);
        Assert.True(ScreenText.Click("Tools"));
        game.Frames();
        Assert.True(ScreenText.Click("Invisible to players"));
        game.Frames();
        Assert.True(AdminInvisibilityModule.Active);
        // The toggle's line must be followed by its status text.
        Assert.Contains("[x] Invisible to players\nInvisible to other players.", string.Join("\n", ScreenText.Controls().Select(c => c.Line)));
        Assert.False(PeerSeesPlayer());
        Assert.True(ScreenText.Click("Invisible to players"));
        Assert.True(PeerSeesPlayer());

        // The hotkey turns it on with the menu closed; unloading the plug-in makes the player visible again.
        game.Press(KeyCode.F7);
        game.Press(KeyCode.I);
        Assert.False(PeerSeesPlayer());
        // Destroying BepInEx's manager object unloads the plug-in, which must leave the player
        // visible again and log no errors.
        UnityEngine.Object.Destroy(BepInEx.Bootstrap.Chainloader.ManagerObject);
        Assert.True(PeerSeesPlayer());
        game.AssertNoErrors();
    }

    [Fact]
    public void LoaderRefusesAStaleModuleAndAnotherContract()
    {
        foreach (var (build, error) in new[] { ("stale", "Install the VAT.Invisibility DLL matching this VAT version."),
                     ("contract", "Unsupported invisibility module contract.") })
        {
            // The example program with the refused module beside the plug-in: the toggle and the hotkey are absent.
            string dir = Path.Combine(Path.GetTempPath(), "vat-invisibility-" + Guid.NewGuid().ToString("N"));
            // Each run copies the whole host folder into a fresh temporary directory, so the
            // swapped DLL stays out of the folder the other tests use.
            string example = Path.Combine(AppContext.BaseDirectory, "host");
            foreach (string file in Directory.GetFiles(example, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(dir, Path.GetRelativePath(example, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            // The refused build overwrites the module in the copy's plugins folder.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "refused", build, "VAT.Invisibility.dll"), Path.Combine(dir, "plugins", "VAT.Invisibility.dll"), true);
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = dir };
            // Port 0 lets the system pick a free port, and the config directory inside the copy is
            // where the saved config is read afterwards.
            foreach (string arg in new[] { "exec", Path.Combine(dir, "example.dll"), "--port", "0", "--config", Path.Combine(dir, "config") })
                start.ArgumentList.Add(arg);
            using Process process = Process.Start(start);
            // The script opens the panel, waits, opens Tools, prints the screen and quits; closing
            // input ends the script.
            process.StandardInput.Write("key F7\nwait 0.2\nclick Tools\nscreen\nquit\n");
            process.StandardInput.Close();
            // All output is read before waiting for exit so a full output pipe can't stall the
            // child process; the wait is capped at 60 seconds.
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000));
            Assert.Contains("Optional invisibility module could not load; feature remains unavailable: System.InvalidOperationException: " + error, output);
            // The presence of Reset terrain proves the Tools tab was shown, so the missing toggle
            // is not merely an unshown page.
            Assert.Contains("Reset terrain", output);
            Assert.DoesNotContain("Invisible to players", output);
            // The hotkey was never bound, so the saved config has no AdminInvisibility entry.
            Assert.DoesNotContain("AdminInvisibility", File.ReadAllText(Path.Combine(dir, "config", "com.dorbetro.valheimadmintool.cfg")));
            Directory.Delete(dir, true);
        }
    }
}
