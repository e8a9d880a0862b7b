/*
 * Exercises the plug-in's server-side RPCs from bare client peers, and its client side against a
 * separately started server. Peer registers handlers that record every reply by RPC name. Pump and
 * Until advance frames while the peers or the server process catch up, and Server or ServerProcess
 * builds the other side. Each test sends hello, tool, terrain, POI or time requests as an admin
 * and as a non-admin, then compares the replies, messages and resulting world state. Every hello
 * and request carries protocol version 1 and the peer's nonce, which the replies echo back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Example;
using UnityEngine;
using Xunit;

namespace ValheimAdminTool.Tests;

// Jobs between a server and its clients (J3, J46, J48-J56, J79-J83). The plug-in runs either on an in-process dedicated
// server with bare client peers from the test, or on an in-process client of the example started as a server process.
public class NetworkTests
{
    /// <summary>A bare client peer (the test acting as the other side): what it receives, by RPC name.</summary>
    private sealed class Peer
    {
        internal readonly ZRpc Rpc;
        /// <summary>
        /// 32 hex characters from the GUID's "N" format, the length the server accepts in hellos
        /// and echoes in its policy replies.
        /// </summary>
        internal readonly string Nonce = Guid.NewGuid().ToString("N");
        internal readonly List<string> Messages = new();
        /// <summary>
        /// Holds the last reply per RPC name as its decoded arguments; a later reply with the same
        /// name overwrites the earlier one, so Got.Count counts distinct reply kinds.
        /// </summary>
        internal readonly Dictionary<string, object[]> Got = new();
        /// <summary>
        /// Raw routed RPC packages, read field by field in the teleport test.
        /// </summary>
        internal readonly List<ZPackage> Routed = new();

        internal Peer(string name, long uid, int port)
        {
            Rpc = ZNet.ConnectRaw("127.0.0.1", port, name, uid);
            Rpc.Register<string>("VAT_Message_v1", (_, m) => Messages.Add(m));
            foreach (string reply in new[] { "VAT_ToolsPolicy_v1", "VAT_GuardPolicy_v1", "VAT_TerrainPolicy_v1" })
                Rpc.Register<int, string, bool>(reply, (_, v, t, a) => Got[reply] = new object[] { v, t, a });
            foreach (string reply in new[] { "VAT_Time_State_v1", "VAT_POI_Response_v1" })
                Rpc.Register<int, string, ZPackage>(reply, (_, v, t, p) => Got[reply] = new object[] { v, t, p });
            Rpc.Register<ZPackage>("RoutedRPC", (_, p) => Routed.Add(p));
        }

        /// <summary>
        /// Sends a tool request as the action's integer value plus an optional player name; the
        /// server answers through Messages.
        /// </summary>
        internal void Tool(ServerToolAction action, string target = "") => Rpc.Invoke("VAT_ToolAction_v1", (int)action, target);
        internal bool Said(string start) => Messages.Any(m => m.StartsWith(start));
    }

    /// <summary>Runs frames, a few milliseconds apart so the peers' messages arrive, until done (at most 5 s).</summary>
    private static void Pump(TestGame game, Func<bool> done, params Peer[] peers)
    {
        var clock = Stopwatch.StartNew();
        // The body runs at least once, so even an already true condition advances one frame; the
        // short sleep lets socket data arrive before each peer's Update reads it.
        do { game.Frames(); Thread.Sleep(2); foreach (Peer peer in peers) peer.Rpc.Update(); }
        while (!done() && clock.Elapsed.TotalSeconds < 5);
    }

    /// <summary>
    /// Counts loop passes instead of testing a state: Pump(game, 30) runs 30 frames, or fewer only
    /// if the 5 s limit comes first.
    /// </summary>
    private static void Pump(TestGame game, int frames, params Peer[] peers) { int n = 0; Pump(game, () => ++n >= frames, peers); }

    /// <summary>A dedicated server with the plug-in (and the guard stand-in if asked), Alice on its admin list, and
    /// Alice and Bob connected as bare peers.</summary>
    private static TestGame Server(out Peer alice, out Peer bob, bool guard = false)
    {
        var game = new TestGame("Server", dedicated: true, plugins: guard ? new[] { typeof(ServerGuard.GuardPlugin) } : Type.EmptyTypes);
        ZNet.instance.AddAdmin("Alice");
        int port = ZNet.instance.GetListenPort();
        alice = new Peer("Alice", 11, port);
        bob = new Peer("Bob", 12, port);
        // Waits until both peers have finished their handshake, then runs three extra frames
        // before the test starts.
        Pump(game, () => ZNet.instance.GetPeers().Count(p => p.IsReady()) == 2);
        Pump(game, 3);
        return game;
    }

    /// <summary>
    /// Live ZDOs that match the filter; the reset tests keep such lists and later check each
    /// entry's IsValid.
    /// </summary>
    private static List<ZDO> Zdos(Func<ZDO, bool> match) => ZDOMan.instance.GetAllZDOs().Where(match).ToList();

    [Fact]
    public void ServerAnswersToolsAndGuardHellosFromItsAdminList()
    {
        using var game = Server(out Peer alice, out Peer bob, guard: true);
        foreach (Peer peer in new[] { alice, bob })
        {
            peer.Rpc.Invoke("VAT_ToolsHello_v1", 1, peer.Nonce);
            peer.Rpc.Invoke("VAT_GuardHello_v1", 1, peer.Nonce);
        }
        // Each peer waits for two distinct replies, one policy per hello.
        Pump(game, () => alice.Got.Count == 2 && bob.Got.Count == 2, alice, bob);
        Assert.Equal(new object[] { 1, alice.Nonce, true }, alice.Got["VAT_ToolsPolicy_v1"]);
        Assert.Equal(new object[] { 1, alice.Nonce, true }, alice.Got["VAT_GuardPolicy_v1"]);
        Assert.Equal(new object[] { 1, bob.Nonce, false }, bob.Got["VAT_ToolsPolicy_v1"]);
        Assert.Equal(new object[] { 1, bob.Nonce, false }, bob.Got["VAT_GuardPolicy_v1"]);
        // A nonce that is not 32 characters gets no reply; another protocol version is never admin.
        alice.Got.Clear();
        alice.Rpc.Invoke("VAT_ToolsHello_v1", 1, "short");
        Pump(game, 30, alice);
        Assert.Empty(alice.Got);
        string other = Guid.NewGuid().ToString("N");
        // A version 2 hello gets a reply still stamped with version 1 and the fresh nonce, and
        // Alice is refused although she is on the admin list.
        alice.Rpc.Invoke("VAT_ToolsHello_v1", 2, other);
        Pump(game, () => alice.Got.Count > 0, alice);
        Assert.Equal(new object[] { 1, other, false }, alice.Got["VAT_ToolsPolicy_v1"]);
        game.AssertNoErrors();
    }

    [Fact]
    public void AdminClientResetsTheServersWorldAndANonAdminIsRefused()
    {
        using var game = Server(out Peer alice, out Peer bob);
        // Alice walks to the nearest crypt, so the server places it, and back.
        Vector3 crypt = TestGame.NearestCrypt.Crypt.m_position;
        alice.Rpc.Invoke("RefPos", crypt);
        // ZDOs above height 1000 are taken as the crypt's interior; waiting for one shows the
        // server has placed it for Alice's position.
        Pump(game, () => Zdos(z => z.GetPosition().y > 1000f).Count > 0, alice);
        alice.Rpc.Invoke("RefPos", Vector3.zero);
        Pump(game, 30, alice);
        List<ZDO> inside = Zdos(z => z.GetPosition().y > 1000f), rocks = TestGame.Zdos("MineRock_Stone"), trees = TestGame.Zdos("Beech1");
        Assert.NotEmpty(rocks);
        Assert.NotEmpty(trees);
        // Bob is not on the admin list, so his reset is refused and the interior ZDOs must still
        // be valid afterwards.
        bob.Tool(ServerToolAction.ResetDungeons);
        Pump(game, () => bob.Messages.Count > 0, bob);
        Assert.Equal(new[] { "Server tools require admin permission." }, bob.Messages);
        Assert.All(inside, z => Assert.True(z.IsValid()));

        alice.Tool(ServerToolAction.ResetDungeons);
        Pump(game, () => alice.Said("Dungeon reset complete"), alice);
        // Extra frames separate consecutive tool requests from the same peer.
        Pump(game, 31, alice);
        Assert.Contains("Dungeon reset complete. Reset 1 dungeon location(s).", alice.Messages);
        // The old interior objects are gone while new ones above height 1000 exist, so the dungeon
        // was placed again and not only removed.
        Assert.All(inside, z => Assert.False(z.IsValid()));
        Assert.NotEmpty(Zdos(z => z.GetPosition().y > 1000f));
        alice.Tool(ServerToolAction.ResetResources);
        Pump(game, () => alice.Said("resources reset complete"), alice);
        Pump(game, 31, alice);
        alice.Tool(ServerToolAction.RegenerateNature);
        Pump(game, () => alice.Said("nature reset complete"), alice);
        Assert.Contains(alice.Messages, m => Regex.IsMatch(m, @"^resources reset complete\. Processed [1-9]\d* zone\(s\), removed [1-9]"));
        Assert.Contains(alice.Messages, m => Regex.IsMatch(m, @"^nature reset complete\. Processed [1-9]\d* zone\(s\), removed [1-9]"));
        // Every recorded rock and tree was replaced: none of the old ZDOs is valid, yet the number
        // of Beech1 objects is the same as before.
        Assert.All(rocks.Concat(trees), z => Assert.False(z.IsValid()));
        Assert.Equal(trees.Count, TestGame.Zdos("Beech1").Count);
        // Completion messages go only to the requesting admin.
        Assert.DoesNotContain(bob.Messages, m => m.Contains("complete"));
        game.AssertNoErrors();
    }

    [Fact]
    public void AResetStoppedWhileLoadingAZoneNeverUnloadsItUnderAPlayerLater()
    {
        using var game = TestGame.Open("Tools");
        // The host visits zones six zones east, so they are generated, and comes back.
        Vector3 home = Player.m_localPlayer.transform.position;
        // One zone is 64 m wide, so the host stands 384 m east for three frames and then spends
        // five seconds back home.
        Player.m_localPlayer.transform.position = home + new Vector3(64f * 6, 0f, 0f);
        game.Frames(3);
        Player.m_localPlayer.transform.position = home;
        game.Seconds(5f);
        ZNet.instance.AddAdmin("Alice");
        var alice = new Peer("Alice", 11, ZNet.instance.GetListenPort());
        Pump(game, () => ZNet.instance.GetPeers().Any(p => p.IsReady()), alice);
        // Alice leaves while her resource reset is loading a zone far from everybody.
        alice.Tool(ServerToolAction.ResetResources);
        // Waits until the reset is loading a zone; Single requires exactly one zone to be loading
        // at that moment.
        Pump(game, () => ZoneSystem.instance.m_pokedZones.Count > 0, alice);
        Vector2s zone = ZoneSystem.instance.m_pokedZones.Single();
        ZNet.instance.Kick("Alice");
        // Kicking Alice must stop her reset, which shows up as a line in the game output.
        Pump(game, () => game.Output.ToString().Contains("World reset stopped"));
        // Later the host stands in that zone and resets resources: the zone and the host stay.
        Player.m_localPlayer.transform.position = ZoneSystem.GetZonePos(zone) + Vector3.up * home.y;
        game.Seconds(1f);
        game.Click("Reset resources");
        Pump(game, () => game.Output.ToString().Contains("resources reset complete"));
        // The host's player still existing shows the zone was not unloaded under him.
        Assert.True(Player.m_localPlayer != null);
        game.AssertNoErrors();
    }

    [Fact]
    public void TheChosenPlayerStaysChosenWhenTheToolsTabIsDrawnAgain()
    {
        using var game = TestGame.Open("Tools");
        var bob = new Peer("Bob", 12, ZNet.instance.GetListenPort());
        var carl = new Peer("Carl", 13, ZNet.instance.GetListenPort());
        // Three players: the host, listed as Player, plus Bob and Carl.
        Pump(game, () => ZNet.instance.GetPlayerList().Count == 3, bob, carl);
        game.Click("Cheats", "Tools");
        Assert.True(ScreenText.Set("OnlinePlayersDropdown", "Carl"));
        // Showing spawn protection changes the status the Tools tab shows, so the tab is drawn again.
        game.Click("Show spawn protection");
        // The kick must still go to Carl after the redraw, which leaves Bob and the host.
        game.Click("Kick player");
        Pump(game, () => ZNet.instance.GetPlayerList().Count == 2, bob, carl);
        Assert.Equal(new[] { "Bob", "Player" }, ZNet.instance.GetPlayerList().Select(p => p.m_name).OrderBy(n => n));
    }

    [Fact]
    public void AdminClientTeleportsKicksAndBansOtherPlayers()
    {
        using var game = Server(out Peer alice, out Peer bob);
        var carl = new Peer("Carl", 13, ZNet.instance.GetListenPort());
        Pump(game, () => ZNet.instance.GetPeerByPlayerName("Carl") != null, carl);
        // Bob's character stands at (100, 40, 50); Alice's reference position is (-20, 35, 10).
        ZDO bobs = ZDOMan.instance.CreateNewZDO(new Vector3(100f, 40f, 50f), "Player".GetStableHashCode());
        bobs.SetOwner(12);
        bob.Rpc.Invoke("CharacterID", bobs.m_uid);
        // Alice's character is the ID (11, 1) with no ZDO behind it; her teleport is checked
        // through the routed package she receives.
        alice.Rpc.Invoke("CharacterID", new ZDOID(11, 1));
        alice.Rpc.Invoke("RefPos", new Vector3(-20f, 35f, 10f));
        Pump(game, 40, alice, bob);

        alice.Tool(ServerToolAction.TeleportToPlayer, "Bob");
        Pump(game, () => alice.Routed.Count > 0, alice);
        Pump(game, 31, alice);
        alice.Tool(ServerToolAction.TeleportPlayerHere, "Bob");
        Pump(game, () => bob.Routed.Count > 0, bob);
        // The routed RPC_TeleportTo reaches each character: sender, target, ZDO, method, then the position.
        foreach (var (peer, zdo, to) in new[] { (alice, new ZDOID(11, 1), bobs.GetPosition()), (bob, bobs.m_uid, new Vector3(-20f, 35f, 10f)) })
        {
            // The first long is skipped; the second is the receiving peer's uid, 11 for Alice and
            // 12 for Bob.
            ZPackage msg = peer.Routed.Single();
            msg.ReadLong();
            Assert.Equal(peer == alice ? 11L : 12L, msg.ReadLong());
            Assert.Equal(zdo, msg.ReadZDOID());
            Assert.Equal("RPC_TeleportTo".GetStableHashCode(), msg.ReadInt());
            Assert.Equal(to, msg.ReadPackage().ReadVector3());
        }

        Pump(game, 31, alice);
        alice.Tool(ServerToolAction.KickPlayer, "Bob");
        Pump(game, () => ZNet.instance.GetPlayerList().Count == 2, alice, bob);
        Pump(game, 31, alice);
        alice.Tool(ServerToolAction.BanPlayer, "Carl");
        Pump(game, () => ZNet.instance.GetPlayerList().Count == 1, alice, carl);
        Assert.Equal(new[] { "Alice" }, ZNet.instance.GetPlayerList().Select(p => p.m_name));
        // A ban writes the name to the world's ban list, while the earlier kick of Bob left no
        // entry.
        Assert.Contains("Carl", File.ReadAllLines(Path.Combine(game.ConfigDir, "world", "bannedlist.txt")));
        Assert.DoesNotContain("Bob", File.ReadAllLines(Path.Combine(game.ConfigDir, "world", "bannedlist.txt")));
        Pump(game, 31, alice);
        // A blank name and a player who was kicked get the two refusal messages, in that order.
        alice.Tool(ServerToolAction.KickPlayer, " ");
        Pump(game, () => alice.Messages.Count > 0, alice);
        Pump(game, 31, alice);
        alice.Tool(ServerToolAction.TeleportToPlayer, "Bob");
        Pump(game, () => alice.Messages.Count > 1, alice);
        Assert.Equal(new[] { "Select an online player first.", "That player is no longer online." }, alice.Messages);
        game.AssertNoErrors();
    }

    [Fact]
    public void ClientTerrainResetRestoresTheEditAroundItsCharacter()
    {
        using var game = Server(out Peer alice, out Peer bob, guard: true);
        // Alice's character stands on the base terrain height at (10, 10), with player ID 77 and
        // owned by her uid.
        Vector3 at = new(10f, Heightmap.GetBaseHeight(10f, 10f), 10f);
        ZDO me = ZDOMan.instance.CreateNewZDO(at, "Player".GetStableHashCode());
        me.Set(ZDOVars.s_playerID, 77L);
        me.SetOwner(11);
        alice.Rpc.Invoke("CharacterID", me.m_uid);
        alice.Rpc.Invoke("RefPos", at);
        Pump(game, 40, alice);
        TerrainComp comp = TerrainComp.FindOrCreate(at);
        // An edit 3 m east of the character, inside the 8 m radius used by the reset below.
        comp.RaiseTerrain(at + new Vector3(3f, 0f, 0f), 2f, 1.5f);
        foreach (Peer peer in new[] { alice, bob }) peer.Rpc.Invoke("VAT_TerrainHello_v1", 1, peer.Nonce);
        Pump(game, () => alice.Got.Count > 0 && bob.Got.Count > 0, alice, bob);
        // With the guard loaded, only admins may reset terrain.
        Assert.Equal(new object[] { 1, alice.Nonce, true }, alice.Got["VAT_TerrainPolicy_v1"]);
        Assert.Equal(new object[] { 1, bob.Nonce, false }, bob.Got["VAT_TerrainPolicy_v1"]);
        bob.Rpc.Invoke("VAT_TerrainReset_v1", 1, bob.Nonce, 8);
        alice.Rpc.Invoke("VAT_TerrainReset_v1", 1, alice.Nonce, 8);
        // Waits for Alice's result line and for any message to Bob.
        Pump(game, () => alice.Said("Terrain reset (") && bob.Messages.Count > 0, alice, bob);
        Assert.Equal(new[] { "Terrain reset denied: server permission or session is no longer valid." }, bob.Messages);
        Assert.Contains(alice.Messages, m => m.StartsWith("Terrain reset (8 m): 1 tiles"));
        Pump(game, 5);
        Assert.False(comp.IsModified(at + new Vector3(3f, 0f, 0f)));
        game.AssertNoErrors();
    }

    [Fact]
    public void ServerAnswersPoiLookupsAndGuardDeniesNonAdmins()
    {
        using var game = Server(out Peer alice, out Peer bob, guard: true);
        foreach (Peer peer in new[] { alice, bob }) peer.Rpc.Invoke("VAT_POI_Request_v1", 1, peer.Nonce);
        Pump(game, () => alice.Got.Count > 0 && bob.Got.Count > 0, alice, bob);
        // The response is read as two flags, the world UID and a count, then per entry a name, a
        // position and a flag; only the names are kept.
        var data = (ZPackage)alice.Got["VAT_POI_Response_v1"][2];
        Assert.True(data.ReadBool() && data.ReadBool());
        Assert.Equal(ZNet.instance.GetWorldUID(), data.ReadLong());
        var names = Enumerable.Range(0, data.ReadInt()).Select(_ => { string n = data.ReadString(); data.ReadVector3(); data.ReadBool(); return n; }).ToList();
        Assert.Contains("Eikthyrnir", names);
        Assert.Contains("Vendor_BlackForest", names);
        // Bob's response starts with a false flag, and the test reads nothing past it.
        Assert.False(((ZPackage)bob.Got["VAT_POI_Response_v1"][2]).ReadBool());
        game.AssertNoErrors();
    }

    [Fact]
    public void AdminClientSetsAndFreezesTheServerClockAndANonAdminCannot()
    {
        using var game = Server(out Peer alice, out Peer bob);
        // Builds a time command package: a sequence number, a false flag, a minute of the day and
        // a true flag.
        static ZPackage Command(int seq, int minute)
        {
            var p = new ZPackage();
            p.Write(seq); p.Write(false); p.Write(minute); p.Write(true);
            return p;
        }
        foreach (Peer peer in new[] { alice, bob }) peer.Rpc.Invoke("VAT_Time_Hello_v1", 1, peer.Nonce);
        Pump(game, () => alice.Got.Count > 0 && bob.Got.Count > 0, alice, bob);
        // Bob's state starts with the world UID, then a flag that is false before anything is
        // frozen.
        var state = (ZPackage)bob.Got["VAT_Time_State_v1"][2];
        Assert.Equal(ZNet.instance.GetWorldUID(), state.ReadLong());
        Assert.False(state.ReadBool());
        double day = EnvMan.instance.m_dayLengthSec, before = ZNet.instance.GetTimeSeconds();
        bob.Rpc.Invoke("VAT_Time_Command_v1", 1, bob.Nonce, Command(1, 720));
        Pump(game, 30, bob);
        Assert.True(ZNet.instance.GetTimeSeconds() > before);
        // Bob's noon command is ignored: time keeps moving and its place in the day is not noon,
        // compared to one decimal place.
        Assert.NotEqual(0.5 * day, ZNet.instance.GetTimeSeconds() % day, 1);

        alice.Rpc.Invoke("VAT_Time_Command_v1", 1, alice.Nonce, Command(1, 720));
        Pump(game, () => alice.Messages.Count > 0, alice);
        // Minute 720 is 12:00, half a day, so the clock modulo the day length must equal 0.5 day
        // to one decimal place.
        Assert.Equal(new[] { "Global time set to 12:00 (frozen)." }, alice.Messages);
        double frozen = ZNet.instance.GetTimeSeconds();
        Assert.Equal(0.5 * day, frozen % day, 1);
        Pump(game, 60, alice, bob);
        // Sixty frames later the server time has not moved at all.
        Assert.Equal(frozen, ZNet.instance.GetTimeSeconds());
        state = (ZPackage)bob.Got["VAT_Time_State_v1"][2];
        state.ReadLong();
        // In the fresh state after the freeze, the first flag is still false and the second is
        // true.
        Assert.True(!state.ReadBool() && state.ReadBool());
        game.AssertNoErrors();
    }

    /// <summary>The example started as a dedicated server (other options as given) in a temporary folder.</summary>
    private sealed class ServerProcess : IDisposable
    {
        private readonly Process process;
        /// <summary>
        /// A unique temporary folder for each server, used as its working and config directory and
        /// deleted on disposal.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "vat-server-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Standard output lines, filled by the process's output event on another thread and read
        /// with timeouts.
        /// </summary>
        internal readonly BlockingCollection<string> Output = new();
        internal readonly int Port;

        internal ServerProcess(params string[] options)
        {
            Directory.CreateDirectory(dir);
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = dir };
            // Port 0 leaves the listening port to the operating system; the real port is read back
            // from the output.
            foreach (string arg in new[] { "exec", Path.Combine(AppContext.BaseDirectory, "host", "example.dll"), "--server", "--port", "0", "--config", dir }.Concat(options))
                start.ArgumentList.Add(arg);
            process = Process.Start(start);
            process.OutputDataReceived += (_, e) => { if (e.Data != null) Output.Add(e.Data); };
            process.BeginOutputReadLine();
            string line;
            // Discards lines until the listening line, waiting up to 20 s for each one; the port
            // is the text after the prefix.
            while (Output.TryTake(out line, 20000) && !line.StartsWith("Listening on 127.0.0.1:")) { }
            Port = int.Parse(line["Listening on 127.0.0.1:".Length..]);
        }

        public void Dispose()
        {
            // Kills the whole process tree and waits for it before deleting the folder; an
            // IOException while deleting is ignored.
            process.Kill(true);
            process.WaitForExit();
            process.Dispose();
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }

    /// <summary>Runs client frames at about real time until done (at most 10 s).</summary>
    private static bool Until(TestGame game, Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        // About 16 ms per frame, so the client runs near real time against the external server;
        // the condition is tested once more for the result.
        while (!done() && clock.Elapsed.TotalSeconds < 10) { game.Frames(); Thread.Sleep(16); }
        return done();
    }


    [Fact]
    public void AdminClientOfAGuardedServerGetsToolsAndWardOverrideAndOthersAreRestricted()
    {
        using var server = new ServerProcess("--admin", "Alice", "--guard");
        using (var game = new TestGame("Bob", connectPort: server.Port))
        {
            // Bob is not an admin on a guarded server: access is denied and pressing F7 shows no
            // controls.
            Assert.True(Until(game, () => AdminNetworkAccess.Status == "This server restricts Valheim Admin Tool to admins."));
            Assert.False(AdminNetworkAccess.Allowed);
            game.Press(KeyCode.F7);
            Assert.Empty(ScreenText.Controls());
        }
        using (var game = new TestGame("Alice", connectPort: server.Port))
        {
            Assert.True(Until(game, () => AdminNetworkAccess.ServerTools));
            Assert.Equal("Server tools available (admin / host).", AdminNetworkAccess.Status);
            // Another player's ward around Alice keeps her out until the override is on.
            new GameObject("Ward").AddComponent<PrivateArea>().m_creator = 999L;
            Vector3 at = Player.m_localPlayer.transform.position;
            Assert.False(PrivateArea.CheckAccess(at));
            game.Press(KeyCode.F7);
            game.Click("Tools");
            game.Click("Ward override");
            // The override grants access while ownership stays as it was, which the status line
            // states.
            Assert.True(AdminWardOverride.Active && PrivateArea.CheckAccess(at));
            Assert.Contains(ScreenText.Controls(), c => c.Line == "Ward override active. Ward ownership is unchanged.");
            game.AssertNoErrors();
        }
    }

    [Fact]
    public void AdminClientTeleportsToAPlayerRevealsServerPoiAndFreezesGlobalTime()
    {
        using var server = new ServerProcess("--admin", "Alice");
        var bob = new Peer("Bob", 12, server.Port);
        // Bob's reference position is the teleport target Alice must reach within 1 m.
        bob.Rpc.Invoke("RefPos", new Vector3(100f, 40f, 50f));
        using var game = new TestGame("Alice", connectPort: server.Port);
        Assert.True(Until(game, () => AdminNetworkAccess.ServerTools && ZNet.instance.GetPlayerList().Count == 2));
        game.Press(KeyCode.F7);
        game.Click("Tools");
        Assert.True(ScreenText.Set("OnlinePlayersDropdown", "Bob"));
        game.Click("Teleport to player");
        Assert.True(Until(game, () => Vector3.Distance(Player.m_localPlayer.transform.position, new Vector3(100f, 40f, 50f)) < 1f));

        game.Click("Cheats");
        game.Click("Reveal POI");
        Assert.True(Until(game, () => game.Output.ToString().Contains("Revealed")));
        // The boss pin must be shown, and no pin may be labelled as a seed estimate.
        Assert.Contains("$enemy_eikthyr (boss)", Minimap.instance.m_pins.Select(p => p.m_name));
        Assert.DoesNotContain(Minimap.instance.m_pins, p => p.m_name.Contains("seed estimate"));

        game.Click("Time");
        // Waits until the time protocol reports that this client may change time.
        Assert.True(Until(game, () => AdminEnvironmentNetwork.CanChange));
        game.Click("Noon");
        game.Click("Freeze time (when applied)");
        game.Click("Apply globally");
        Assert.True(Until(game, () => game.Output.ToString().Contains("[Center] Global time set to 12:00 (frozen).")));
        Assert.True(AdminEnvironmentNetwork.TimeFrozen);
        double day = EnvMan.instance.m_dayLengthSec;
        // Within one second of noon, the point at 0.5 of the day length.
        Assert.InRange(ZNet.instance.GetTimeSeconds() % day, 0.5 * day - 1, 0.5 * day + 1);
        game.AssertNoErrors();
    }
}
