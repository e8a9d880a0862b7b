/*
 * Synchronizes a global "set world time / freeze time" command between clients and the server over
 * Valheim RPCs. On a client, Update registers the state handler on the server connection and sends
 * a hello carrying a random per-connection nonce every 3 seconds; the server's answer carries the
 * world id, whether that peer counts as admin, and whether time is frozen, and the client trusts
 * it for 10 seconds. On the server, Update keeps a Session for each ready peer, registers hello
 * and command handlers on it, and re-sends state every 2 seconds once a hello arrived. Request
 * either applies directly on a non-dedicated host or sends a sequence-numbered command that the
 * server checks against the session before Apply moves net time and broadcasts. A freeze lasts
 * only while its requester's session stays current and admin; otherwise Update clears it.
 */
using BepInEx;
using HarmonyLib;
using ValheimAdminTool.Protocol;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValheimAdminTool;

internal static class AdminEnvironmentNetwork
{
    private const string Hello = "VAT_Time_Hello_v1";
    private const string State = "VAT_Time_State_v1";
    private const string Command = "VAT_Time_Command_v1";
    private const int Version = 1;
    /// <summary>
    /// Seconds a received state (client) or hello (server) stays valid, used by Fresh and
    /// SessionCurrent alike.
    /// </summary>
    private const float Lease = 10f;
    /// <summary>
    /// Looked up once by reflection; if the lookup yields null, Apply refuses to do anything.
    /// </summary>
    private static readonly MethodInfo SendTime =
        AccessTools.Method(typeof(ZNet), "SendNetTime");
    private static ZNet network;
    private static ZRpc server;
    /// <summary>
    /// Peer whose command froze time; null both when nothing is frozen and when the host froze it
    /// locally.
    /// </summary>
    private static ZRpc freezeOwner;
    private static string nonce = string.Empty;
    /// <summary>
    /// Nonce of the freezing session, so a reconnect with a new nonce ends that peer's ownership of
    /// the freeze.
    /// </summary>
    private static string ownerNonce = string.Empty;
    private static int sequence;
    /// <summary>
    /// Negative infinity makes Fresh false until the first valid state arrives.
    /// </summary>
    private static float receivedAt = float.NegativeInfinity;
    private static float nextHello;
    private static bool serverAdmin;
    private static bool frozen;
    private static bool freezeOnServer;
    /// <summary>
    /// Used only on the server, keyed by each peer's connection.
    /// </summary>
    private static readonly Dictionary<ZRpc, Session> Peers = new();

    private static bool Current => network && network == ZNet.instance;
    /// <summary>
    /// Rejects a stamp from the future as well as a stale one; received at 100, the state is fresh
    /// from 100 through 110.
    /// </summary>
    private static bool Fresh => Current && server != null && server == network.GetServerRPC()
        && server.IsConnected() && Time.unscaledTime >= receivedAt &&
        Time.unscaledTime - receivedAt <= Lease;
    /// <summary>
    /// A listen server whose local player is the host, which may change time without any RPC round
    /// trip.
    /// </summary>
    private static bool Host => Current && network.IsServer() && !network.IsDedicated() &&
        AdminNetworkAccess.ServerTools;
    internal static bool CanChange => AdminNetworkAccess.Allowed &&
        (Host || (Fresh && serverAdmin && AdminNetworkAccess.ServerTools));
    /// <summary>
    /// The server reads its own flag and requires the freeze owner to still be valid; a client
    /// reports the last fresh state from the server.
    /// </summary>
    internal static bool TimeFrozen => Current && (network.IsServer()
        ? freezeOnServer && OwnerValid() : Fresh && frozen);
    internal static string Status => !CanChange
        ? "Global controls require admin rights and VAT 0.4.4+ on the server."
        : TimeFrozen ? "Global world time is frozen."
        : "Global world time is running.";

    internal static void Update()
    {
        // Only clients look up a server connection; on the server this stays null.
        ZRpc foundServer = ZNet.instance != null && !ZNet.instance.IsServer()
            ? ZNet.instance.GetServerRPC() : null;
        // A new world or a reconnect discards everything and creates a new nonce, so the server
        // starts a new session whose sequence restarts from zero.
        if (network != ZNet.instance || server != foundServer)
        {
            Dispose();
            network = ZNet.instance;
            server = foundServer;
            nonce = System.Guid.NewGuid().ToString("N");
            server?.Register<int, string, ZPackage>(State, ReceiveState);
        }
        if (!Current) return;
        if (!network.IsServer())
        {
            // Hellos repeat every 3 seconds so the server's reply keeps arriving within the 10
            // second lease.
            if (server != null && server.IsConnected() && Time.unscaledTime >= nextHello)
            {
                nextHello = Time.unscaledTime + 3f;
                server.Invoke(Hello, Version, nonce);
            }
            return;
        }
        // Only peers that are ready and still connected get a session.
        var currentPeers = new HashSet<ZRpc>(network.GetPeers()
            .Where(p => p.IsReady() && p.m_rpc.IsConnected()).Select(p => p.m_rpc));
        // Keys are copied first because Unregister removes entries from Peers.
        foreach (var peer in Peers.Keys.Where(p => !currentPeers.Contains(p)).ToArray())
            Unregister(peer);
        foreach (var peer in currentPeers)
        {
            if (!Peers.TryGetValue(peer, out var session))
            {
                Peers[peer] = session = new Session();
                peer.Register<int, string>(Hello, ReceiveHello);
                peer.Register<int, string, ZPackage>(Command, ReceiveCommand);
            }
            // A peer is only sent state after its hello set a nonce; until then nothing is pushed
            // to it.
            if (session.Nonce.Length > 0 && Time.unscaledTime >= session.NextReply)
                Reply(peer, session);
        }
        // Drops a freeze whose owner disconnected, lost admin, or let its session lapse, and tells
        // every peer.
        if (freezeOnServer && !OwnerValid())
        {
            ClearFreeze();
            Broadcast();
        }
    }

    private static bool PeerCurrent(ZRpc rpc) => Current && network.IsServer() &&
        rpc.IsConnected() && network.GetPeers().Any(p => p.m_rpc == rpc && p.IsReady());
    /// <summary>
    /// A session counts only if the token matches its last hello, the version matched, and that
    /// hello is under 10 seconds old.
    /// </summary>
    private static bool SessionCurrent(ZRpc rpc, string token) => PeerCurrent(rpc) &&
        Peers.TryGetValue(rpc, out var s) && s.Compatible && s.Nonce == token &&
        Time.unscaledTime >= s.Seen && Time.unscaledTime - s.Seen <= Lease;
    /// <summary>
    /// A host-made freeze (null owner) holds for as long as Host stays true.
    /// </summary>
    private static bool OwnerValid() => freezeOwner != null
        ? SessionCurrent(freezeOwner, ownerNonce) && ServerPolicyEndpoint.IsAdmin(freezeOwner)
        : Host;

    private static void ReceiveHello(ZRpc rpc, int version, string token)
    {
        // The token must be a 32-digit GUID in "N" format, the same form the client creates.
        if (!PeerCurrent(rpc) || !Peers.TryGetValue(rpc, out var session)
            || token == null || token.Length != 32 ||
            !System.Guid.TryParseExact(token, "N", out _)) return;
        // A repeated hello with the same token within half a second is ignored, so hellos cannot
        // drive replies faster than that.
        if (session.Nonce == token && Time.unscaledTime - session.Seen < 0.5f)
            return;
        // A new token means a new client session whose sequence starts again at 1, so the last
        // accepted number is reset.
        if (session.Nonce != token) session.Sequence = 0;
        session.Nonce = token;
        // A version mismatch still gets a reply, but Reply then reports the peer as non-admin.
        session.Compatible = version == Version;
        session.Seen = Time.unscaledTime;
        Reply(rpc, session);
    }

    private static void Reply(ZRpc rpc, Session session)
    {
        // The next timed reply is scheduled before the checks, so a failed attempt also waits 2
        // seconds.
        session.NextReply = Time.unscaledTime + 2f;
        if (!PeerCurrent(rpc) || ZNet.World == null) return;
        var data = new ZPackage();
        data.Write(ZNet.World.m_uid);
        // The admin flag is true only for a compatible, current session whose connection passes
        // the server's admin check.
        data.Write(session.Compatible && SessionCurrent(rpc, session.Nonce) &&
            ServerPolicyEndpoint.IsAdmin(rpc));
        data.Write(TimeFrozen);
        rpc.Invoke(State, Version, session.Nonce, data);
    }

    private static void ReceiveState(ZRpc rpc, int version, string token, ZPackage data)
    {
        // The size cap of 64 bytes easily fits the long world id and two bools; anything not from
        // the current server connection or echoing another nonce is dropped.
        if (!Current || network.IsServer() || rpc != server || rpc != network.GetServerRPC() ||
            !rpc.IsConnected() || version != Version || token != nonce ||
            data == null || data.Size() > 64 || ZNet.World == null) return;
        try
        {
            // State that names a different world is ignored.
            if (data.ReadLong() != ZNet.World.m_uid) return;
            var admin = data.ReadBool();
            var freeze = data.ReadBool();
            // Fields change only after both reads succeed, so a short package leaves the previous
            // state in place.
            serverAdmin = admin;
            frozen = freeze;
            receivedAt = Time.unscaledTime;
        }
        catch (System.Exception e)
        {
            Plugin.Instance.Log.LogWarning($"Invalid time state: {e.Message}");
        }
    }

    internal static void Request(bool resume, int minute, bool freeze)
    {
        // Without rights the user gets the status text instead of a silent no-op.
        if (!CanChange) { AdminNetworkAccess.ShowMessage(Status); return; }
        if (!AdminEnvironment.ValidMinute(minute)) return;
        if (Host) { Apply(null, string.Empty, resume, minute, freeze); return; }
        var data = new ZPackage();
        // The counter wraps unchecked; the server accepts only numbers above the last accepted
        // one.
        data.Write(sequence = unchecked(sequence + 1));
        data.Write(resume);
        data.Write(minute);
        data.Write(freeze);
        server.Invoke(Command, Version, nonce, data);
    }

    private static void ReceiveCommand(ZRpc rpc, int version, string token, ZPackage data)
    {
        if (version != Version || !SessionCurrent(rpc, token) ||
            !ServerPolicyEndpoint.IsAdmin(rpc) ||
            data == null || data.Size() > 64) return;
        var session = Peers[rpc];
        // Commands arriving within 0.25 s of the last accepted one are dropped; LastCommand moves
        // only when a command is accepted.
        if (Time.unscaledTime - session.LastCommand < 0.25f) return;
        try
        {
            var seq = data.ReadInt();
            var resume = data.ReadBool();
            var minute = data.ReadInt();
            var freeze = data.ReadBool();
            // Replays and older commands fail the sequence check; every field is read before this
            // check, so a short package throws into the catch.
            if (seq <= session.Sequence || !AdminEnvironment.ValidMinute(minute)) return;
            session.Sequence = seq;
            session.LastCommand = Time.unscaledTime;
            Apply(rpc, token, resume, minute, freeze);
        }
        catch (System.Exception e)
        {
            Plugin.Instance.Log.LogWarning($"Invalid time request: {e.Message}");
        }
    }

    private static void Apply(ZRpc requester, string token, bool resume, int minute, bool freeze)
    {
        // Permissions are checked again here because both the host path and the RPC path reach
        // Apply.
        if (!Current || !network.IsServer() || EnvMan.instance == null ||
            SendTime == null || (requester == null
                ? !Host : !SessionCurrent(requester, token) ||
                    !ServerPolicyEndpoint.IsAdmin(requester))) return;
        string label;
        if (resume)
        {
            ClearFreeze();
        }
        else
        {
            double day = EnvMan.instance.m_dayLengthSec;
            var now = network.GetTimeSeconds();
            if (day <= 0 || double.IsNaN(now) || double.IsInfinity(now) || now < 0) return;
            // Keeps the elapsed day count and replaces only the time within it; with a 1800 s day
            // and net time 4000 s, base_time is floor(2.22) × 1800 = 3600 and the requested minute
            // is added on top.
            var base_time = System.Math.Floor(now / day) * day;
            var raw = AdminEnvironment.ToRaw(minute / 1440f) * day;
            network.SetNetTime(base_time + raw);
            freezeOnServer = freeze;
            // A host freeze stores no owner, so OwnerValid falls back to Host.
            freezeOwner = freeze ? requester : null;
            ownerNonce = freeze ? token : string.Empty;
        }
        // Pushes the new net time to clients first, then sends each peer the new frozen state.
        SendTime.Invoke(network, System.Array.Empty<object>());
        Broadcast();
        label = resume ? "Global time resumed." : $"Global time set to {AdminEnvironment.FormatMinute(minute)}{(freeze ? " (frozen)." : ".")}";
        // The host sees the message locally; a remote requester is told over the message RPC.
        if (requester == null) AdminNetworkAccess.ShowMessage(label);
        else requester.Invoke("VAT_Message_v1", label);
    }

    private static void Broadcast()
    {
        // Peers that never sent a hello have no nonce and are skipped.
        foreach (var peer in Peers)
            if (peer.Value.Nonce.Length > 0) Reply(peer.Key, peer.Value);
    }

    private static void ClearFreeze()
    {
        freezeOnServer = false;
        freezeOwner = null;
        ownerNonce = string.Empty;
    }
    private static void Unregister(ZRpc rpc)
    {
        rpc.Unregister(Hello);
        rpc.Unregister(Command);
        Peers.Remove(rpc);
    }
    internal static void Dispose()
    {
        // Keys are copied because Unregister edits Peers; after this, all client-side values
        // return to their starting state.
        foreach (var peer in Peers.Keys.ToArray()) Unregister(peer);
        server?.Unregister(State);
        ClearFreeze();
        server = null;
        network = null;
        nonce = string.Empty;
        serverAdmin = false;
        frozen = false;
        receivedAt = float.NegativeInfinity;
        nextHello = 0f;
        sequence = 0;
    }

    /// <summary>
    /// Server-side record of one peer, created in Update and filled by its hellos and commands.
    /// </summary>
    private sealed class Session
    {
        internal string Nonce = string.Empty;
        /// <summary>
        /// Time of the last accepted hello; the 10 second lease counts from here.
        /// </summary>
        internal float Seen;
        internal float NextReply;
        internal float LastCommand = float.NegativeInfinity;
        /// <summary>
        /// Highest command number accepted for the current nonce.
        /// </summary>
        internal int Sequence;
        internal bool Compatible;
    }
}
