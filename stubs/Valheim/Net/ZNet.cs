// Stand-in for the game's ZNet/ZNetPeer/World/WorldGenerator/Game: loopback TCP sessions, hello, net time, admin and ban lists.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    public bool m_server;

    public ZNetPeer(ISocket socket, bool server) { m_socket = socket; m_rpc = new ZRpc(socket); m_server = server; }
    public bool IsReady() => m_uid != 0;
    public Vector3 GetRefPos() => m_refPos;
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public Vector3 m_position;
    }

    public static ZNet instance;
    public static World World;

    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public List<string> m_adminList = new List<string>();
    public List<string> m_bannedList = new List<string>();
    public Vector3 m_refPos;
    private bool m_isServer, m_dedicated;
    private TcpListener m_listener;
    private string m_saveFolder;
    private double m_netTime;
    private float m_timeSyncTimer, m_listTimer, m_refPosTimer, m_listFileTimer;
    private DateTime m_listFilesTime;
    private List<PlayerInfo> m_playerList = new List<PlayerInfo>();
    private ZDOID m_sentCharacterID = ZDOID.None;

    public void Awake()
    {
        instance = this;
        new ZDOMan();
    }

    public void OnDestroy()
    {
        Shutdown();
        if (instance == this) { instance = null; World = null; WorldGenerator.Deinitialize(); ZRoutedRpc.instance = null; ZDOMan.instance = null; }
    }

    // Host-facing: start listening (port 0 picks a free port, see GetListenPort). A listen-server's local player is no peer.
    public void StartServer(int port, bool dedicated, string worldName, long worldUid, string saveFolder, string seedName = null)
    {
        m_isServer = true; m_dedicated = dedicated; m_saveFolder = saveFolder;
        World = new World(worldName, seedName ?? worldName, worldUid);
        WorldGenerator.Initialize(World);
        new ZRoutedRpc(true);
        Directory.CreateDirectory(saveFolder);
        LoadLists();
        // Binds to the loopback address only, so only processes on this machine can connect,
        // unlike the game's server, which takes players from other machines.
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        Debug.Log("ZNet: server listening on port " + GetListenPort() + (dedicated ? " (dedicated)" : ""));
    }

    public int GetListenPort() => m_listener != null ? ((IPEndPoint)m_listener.LocalEndpoint).Port : 0;

    // Host-facing: connect as a client, exchange the hello and wait (up to timeoutSeconds) until the peer is ready.
    public bool Connect(string host, int port, string playerName, float timeoutSeconds = 5f)
    {
        m_isServer = false; m_dedicated = false;
        new ZRoutedRpc(false);
        ZNetPeer peer;
        try { peer = new ZNetPeer(ZSocket.Connect(host, port), true); }
        catch (SocketException e) { Debug.LogWarning("ZNet: connect failed: " + e.Message); return false; }
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", (rpc, pkg) => RPC_ServerInfo(peer, pkg));
        peer.m_rpc.Register<string>("Disconnect", (rpc, reason) => Debug.LogWarning("ZNet: disconnected by server: " + reason));
        peer.m_rpc.Register<double>("NetTime", (rpc, time) => m_netTime = time);
        peer.m_rpc.Register<ZPackage>("PlayerList", RPC_PlayerList);
        var hello = new ZPackage();
        hello.Write(ZDOMan.GetSessionID()); hello.Write(playerName);
        peer.m_rpc.Invoke("PeerInfo", hello);
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (!peer.IsReady() && peer.m_socket.IsConnected() && DateTime.UtcNow < deadline) { peer.m_rpc.Update(); Thread.Sleep(5); }
        peer.m_rpc.Update();
        if (!peer.IsReady()) { Debug.LogWarning("ZNet: no hello from server"); Disconnect(peer); }
        return peer.IsReady();
    }

    // Host-facing test helper: a bare peer connection that sent its hello; call rpc.Update() to receive.
    public static ZRpc ConnectRaw(string host, int port, string playerName, long uid)
    {
        var rpc = new ZRpc(ZSocket.Connect(host, port));
        var hello = new ZPackage();
        hello.Write(uid); hello.Write(playerName);
        rpc.Invoke("PeerInfo", hello);
        return rpc;
    }

    public void Shutdown()
    {
        foreach (var peer in m_peers.ToList()) Disconnect(peer);
        m_listener?.Stop();
        m_listener = null;
    }

    public void Update()
    {
        float dt = Time.deltaTime;
        if (m_listener != null)
            while (m_listener.Pending()) AcceptPeer(new ZNetPeer(new ZSocket(m_listener.AcceptTcpClient()), false));
        foreach (var peer in m_peers.ToList())
        {
            bool connected = peer.m_socket.IsConnected();
            peer.m_rpc.Update();
            if (!connected) Disconnect(peer);
        }
        UpdateNetTime(dt);
        if (m_isServer) UpdateServer(dt); else UpdateClient(dt);
    }

    public void LateUpdate() => ZDOMan.instance?.Update(Time.deltaTime);

    private void UpdateServer(float dt)
    {
        if ((m_timeSyncTimer += dt) >= 2f) { m_timeSyncTimer = 0f; SendNetTime(); }
        if ((m_listTimer += dt) >= 1f) { m_listTimer = 0f; SendPlayerList(); }
        if ((m_listFileTimer += dt) >= 1f) { m_listFileTimer = 0f; if (ListFilesTime() != m_listFilesTime) LoadLists(); }
    }

    private void UpdateClient(float dt)
    {
        var server = GetServerPeer();
        if (server == null) return;
        var player = Player.m_localPlayer;
        var id = player != null ? player.GetZDOID() : ZDOID.None;
        if (id != m_sentCharacterID) { m_sentCharacterID = id; server.m_rpc.Invoke("CharacterID", id); }
        if ((m_refPosTimer += dt) >= 0.5f) { m_refPosTimer = 0f; server.m_rpc.Invoke("RefPos", GetReferencePosition()); }
    }

    private void AcceptPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", (rpc, pkg) => RPC_PeerInfo(peer, pkg));
    }

    // Server side of the hello: a banned or duplicate name is refused; otherwise the peer becomes ready and gets the world.
    private void RPC_PeerInfo(ZNetPeer peer, ZPackage pkg)
    {
        if (peer.IsReady()) return;
        long uid = pkg.ReadLong(); string name = pkg.ReadString();
        // The announced player name becomes the peer's host name, so kicks, bans and the admin
        // list match player names in this stub, unlike the game, which keys these lists to the
        // connecting account's id.
        if (peer.m_socket is ZSocket socket) socket.m_hostName = name;
        // A hello is refused only for a zero uid, a banned name or a duplicate; unlike the game's
        // handshake, no version or password is checked.
        string refuse = uid == 0 ? "bad hello" : IsBanned(name) ? "banned"
            : GetPeers().Any(p => p.IsReady() && (p.m_uid == uid || p.m_playerName == name)) ? "already connected" : null;
        if (refuse != null) { Debug.Log("ZNet: refused " + name + ": " + refuse); peer.m_rpc.Invoke("Disconnect", refuse); Disconnect(peer); return; }
        peer.m_uid = uid; peer.m_playerName = name;
        peer.m_rpc.Register<ZDOID>("CharacterID", (rpc, id) => peer.m_characterID = id);
        peer.m_rpc.Register<Vector3>("RefPos", (rpc, pos) => peer.m_refPos = pos);
        var reply = new ZPackage();
        reply.Write(ZDOMan.GetSessionID()); reply.Write(World.m_name); reply.Write(World.m_seedName); reply.Write(World.m_uid); reply.Write(m_netTime);
        peer.m_rpc.Invoke("PeerInfo", reply);
        ZDOMan.instance.AddPeer(peer);
        ZRoutedRpc.instance.AddPeer(peer);
        SendPlayerList();
        Debug.Log("ZNet: peer connected: " + name);
    }

    // Client side of the hello.
    private void RPC_ServerInfo(ZNetPeer peer, ZPackage pkg)
    {
        if (peer.IsReady()) return;
        long uid = pkg.ReadLong();
        World = new World(pkg.ReadString(), pkg.ReadString(), pkg.ReadLong());
        m_netTime = pkg.ReadDouble();
        WorldGenerator.Initialize(World);
        peer.m_playerName = "Server";
        peer.m_uid = uid;
        ZDOMan.instance.AddPeer(peer);
        ZRoutedRpc.instance.AddPeer(peer);
        Debug.Log("ZNet: connected to world " + World.m_name);
    }

    private void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        peer.m_socket.Close();
        ZDOMan.instance?.RemovePeer(peer);
        if (peer.IsReady()) Debug.Log("ZNet: peer disconnected: " + peer.m_playerName);
        if (m_isServer) SendPlayerList();
        else m_playerList.Clear();
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_dedicated;
    public World GetWorld() => World;
    public long GetWorldUID() => World?.m_uid ?? 0L;
    /// <summary>
    /// Always false here, since this stub has no password step, unlike the game, where a
    /// password-protected server shows the password dialog while connecting.
    /// </summary>
    public bool InPasswordDialog() => false;
    public bool InConnectingScreen() => !m_isServer && GetServerPeer() == null && m_peers.Count > 0;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeerByPlayerName(string name) => m_peers.FirstOrDefault(p => p.IsReady() && p.m_playerName == name);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault(p => p.m_server && p.IsReady());
    public ZRpc GetServerRPC() => GetServerPeer()?.m_rpc;
    public Vector3 GetReferencePosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : m_refPos;

    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) => m_netTime = time;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateNetTime(float dt) => m_netTime += dt;
    public void SendNetTime()
    {
        foreach (var peer in m_peers.Where(p => p.IsReady())) peer.m_rpc.Invoke("NetTime", m_netTime);
    }

    // Server: ready peers (position from their character ZDO, else their reference position) plus a host's own player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<PlayerInfo> GetPlayerList()
    {
        if (!m_isServer) return m_playerList;
        var list = new List<PlayerInfo>();
        var local = Player.m_localPlayer;
        if (!m_dedicated && local != null)
            list.Add(new PlayerInfo { m_name = local.GetPlayerName(), m_host = local.GetPlayerName(), m_characterID = local.GetZDOID(), m_position = local.transform.position });
        foreach (var peer in m_peers.Where(p => p.IsReady()))
        {
            var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            list.Add(new PlayerInfo { m_name = peer.m_playerName, m_host = peer.m_socket.GetHostName(), m_characterID = peer.m_characterID,
                m_position = zdo != null ? zdo.GetPosition() : peer.m_refPos });
        }
        return list;
    }

    private void SendPlayerList()
    {
        var list = GetPlayerList();
        var pkg = new ZPackage();
        pkg.Write(list.Count);
        foreach (var info in list) { pkg.Write(info.m_name); pkg.Write(info.m_host); pkg.Write(info.m_characterID); pkg.Write(info.m_position); }
        foreach (var peer in m_peers.Where(p => p.IsReady())) peer.m_rpc.Invoke("PlayerList", pkg);
    }

    private void RPC_PlayerList(ZRpc rpc, ZPackage pkg)
    {
        var list = new List<PlayerInfo>();
        for (int n = pkg.ReadInt(); n > 0; n--)
            list.Add(new PlayerInfo { m_name = pkg.ReadString(), m_host = pkg.ReadString(), m_characterID = pkg.ReadZDOID(), m_position = pkg.ReadVector3() });
        m_playerList = list;
    }

    // Admin and ban lists: adminlist.txt / bannedlist.txt in the save folder, one host name a line; reread when changed.
    private string ListPath(string file) => Path.Combine(m_saveFolder, file);
    private DateTime ListFilesTime() => m_saveFolder == null ? default
        : new[] { File.GetLastWriteTimeUtc(ListPath("adminlist.txt")), File.GetLastWriteTimeUtc(ListPath("bannedlist.txt")) }.Max();

    private void LoadLists()
    {
        List<string> Read(string file) => File.Exists(ListPath(file))
            ? File.ReadAllLines(ListPath(file)).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("//")).ToList() : new List<string>();
        m_adminList = Read("adminlist.txt");
        m_bannedList = Read("bannedlist.txt");
        m_listFilesTime = ListFilesTime();
    }

    private void SaveLists()
    {
        if (m_saveFolder == null) return;
        File.WriteAllLines(ListPath("adminlist.txt"), m_adminList);
        File.WriteAllLines(ListPath("bannedlist.txt"), m_bannedList);
        m_listFilesTime = ListFilesTime();
    }

    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName, StringComparer.OrdinalIgnoreCase);
    public bool IsBanned(string hostName) => m_bannedList.Contains(hostName, StringComparer.OrdinalIgnoreCase);

    // Host-facing: adds a host name to the admin list file.
    public void AddAdmin(string hostName)
    {
        if (!IsAdmin(hostName)) { m_adminList.Add(hostName); SaveLists(); }
    }

    public void Kick(string user)
    {
        if (!m_isServer) return;
        var peer = m_peers.FirstOrDefault(p => p.IsReady() && (p.m_playerName == user || p.m_socket.GetHostName() == user));
        if (peer == null) return;
        Debug.Log("ZNet: kicking " + peer.m_playerName);
        peer.m_rpc.Invoke("Disconnect", "kicked");
        Disconnect(peer);
    }

    public void Ban(string user)
    {
        if (!m_isServer) return;
        var host = GetPeerByPlayerName(user)?.m_socket.GetHostName() ?? user;
        if (!IsBanned(host)) { m_bannedList.Add(host); SaveLists(); }
        Kick(user);
    }
}

public class World
{
    public string m_name;
    public string m_seedName;
    public long m_uid;
    public object m_biomeData; // generator settings, here the seed name

    public World(string name, string seedName, long uid)
    {
        m_name = name; m_seedName = seedName; m_uid = uid; m_biomeData = seedName;
    }
}

// The world's generator: terrain height and biome (the shapes themselves live in Heightmap's base terrain).
public class WorldGenerator
{
    public static WorldGenerator instance { get; private set; }
    public readonly World m_world;
    public WorldGenerator(World world) { m_world = world; }
    public static void Initialize(World world) => instance = new WorldGenerator(world);
    public static void Deinitialize() => instance = null;
    public float GetHeight(float wx, float wz) => Heightmap.GetBaseHeight(wx, wz);
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public void Awake() => instance = this;
}
