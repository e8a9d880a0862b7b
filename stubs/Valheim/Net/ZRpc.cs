// Stand-in for the game's ISocket/ZRpc/ZRoutedRpc: TCP sockets, named RPCs with typed arguments, routed RPCs via the server.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();
    string GetHostName();
    void Close();
}

// Length-prefixed frames over a TcpClient; a background thread reads frames into a queue that the main thread drains.
public class ZSocket : ISocket
{
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly ConcurrentQueue<byte[]> m_received = new ConcurrentQueue<byte[]>();
    private volatile bool m_connected = true;
    public string m_hostName;

    public ZSocket(TcpClient client)
    {
        m_client = client; client.NoDelay = true;
        m_stream = client.GetStream();
        m_hostName = client.Client.RemoteEndPoint?.ToString() ?? "";
        new Thread(ReadLoop) { IsBackground = true, Name = "ZSocket reader" }.Start();
    }

    public static ZSocket Connect(string host, int port) => new ZSocket(new TcpClient(host, port));

    private void ReadLoop()
    {
        try
        {
            var reader = new BinaryReader(m_stream);
            for (;;)
            {
                int length = reader.ReadInt32();
                if (length < 0 || length > 64 << 20) break;
                m_received.Enqueue(reader.ReadBytes(length));
            }
        }
        catch (Exception) { }
        m_connected = false;
        m_client.Close();
    }

    public bool IsConnected() => m_connected;
    public string GetHostName() => m_hostName;
    public ZPackage Recv() => m_received.TryDequeue(out var data) ? new ZPackage(data) : null;

    public void Send(ZPackage pkg)
    {
        if (!m_connected) return;
        var data = pkg.GetArray();
        try { lock (m_stream) { m_stream.Write(BitConverter.GetBytes(data.Length)); m_stream.Write(data); } }
        catch (Exception) { m_connected = false; }
    }

    // Sends FIN after pending data; the reader closes the socket once the other side has closed too.
    public void Close()
    {
        m_connected = false;
        try { m_client.Client.Shutdown(SocketShutdown.Send); } catch (Exception) { }
    }
}

public class ZRpc
{
    private readonly ISocket m_socket;
    private readonly Dictionary<int, Action<ZPackage>> m_functions = new Dictionary<int, Action<ZPackage>>();

    public ZRpc(ISocket socket) { m_socket = socket; }

    public bool IsConnected() => m_socket.IsConnected();

    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = p => f(this, p.Read<T>());
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) =>
        m_functions[name.GetStableHashCode()] = p => f(this, p.Read<T>(), p.Read<U>());
    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) =>
        m_functions[name.GetStableHashCode()] = p => f(this, p.Read<T>(), p.Read<U>(), p.Read<V>());
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected()) return;
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        foreach (var p in parameters) pkg.WriteObject(p);
        m_socket.Send(pkg);
    }

    // Runs the handlers of every message received so far (main thread). Unknown names are dropped.
    public void Update()
    {
        // The game's ZRpc.Update takes a time step, sends pings and drops a silent connection.
        // This one does none of that, so a peer stays connected until its socket closes.
        for (var pkg = m_socket.Recv(); pkg != null; pkg = m_socket.Recv())
        {
            try { if (m_functions.TryGetValue(pkg.ReadInt(), out var f)) f(pkg); }
            catch (Exception e) { Debug.LogWarning("RPC error: " + e); }
        }
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly bool m_server;
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    public ZRoutedRpc(bool server) { m_server = server; instance = this; }


    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s, p.Read<T>());

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    // Message layout: sender, target peer, target ZDO, method hash, argument package.
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var args = new ZPackage();
        foreach (var p in parameters) args.WriteObject(p);
        var msg = new ZPackage();
        msg.Write(ZDOMan.GetSessionID()); msg.Write(targetPeerID); msg.Write(targetZDO); msg.Write(methodName.GetStableHashCode()); msg.Write(args);
        Route(msg, null);
    }

    internal void AddPeer(ZNetPeer peer) => peer.m_rpc.Register<ZPackage>("RoutedRPC", (rpc, msg) => Route(msg, peer));

    // Delivers locally when addressed here or to everybody; the server forwards to the target peer or to all others,
    // a client sends everything not for itself to the server.
    private void Route(ZPackage msg, ZNetPeer from)
    {
        msg.SetPos(0);
        long sender = msg.ReadLong(), target = msg.ReadLong();
        var zdo = msg.ReadZDOID(); int method = msg.ReadInt(); var args = msg.ReadPackage();
        msg.SetPos(0);
        long self = ZDOMan.GetSessionID();
        var peers = ZNet.instance != null ? ZNet.instance.GetPeers().Where(p => p.IsReady() && p != from).ToList() : new List<ZNetPeer>();
        if (target != self)
            foreach (var peer in peers)
                if (!m_server || target == Everybody || peer.m_uid == target) peer.m_rpc.Invoke("RoutedRPC", msg);
        if (target == self || target == Everybody) Handle(sender, zdo, method, args);
    }

    private void Handle(long sender, ZDOID zdo, int method, ZPackage args)
    {
        try
        {
            if (zdo.IsNone()) { if (m_functions.TryGetValue(method, out var f)) f(sender, args); return; }
            var go = ZNetScene.instance?.FindInstance(zdo);
            var view = go != null ? go.GetComponent<ZNetView>() : null;
            if (view != null) view.HandleRoutedRPC(sender, method, args);
        }
        catch (Exception e) { Debug.LogWarning("Routed RPC error: " + e); }
    }
}
