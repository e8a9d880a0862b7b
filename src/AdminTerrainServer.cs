/*
 * Server-side handshake and gate for terrain reset requests. Each Update call follows the current
 * ZNet, drops sessions for disconnected peers, and registers Hello and Request handlers on newly
 * ready peers. A Hello carries a protocol version and a 32-hex nonce; the server stores it and
 * answers with a Policy RPC, repeated every 2 seconds while a nonce is held. Request proceeds to
 * AdminToolRpcs.StartCheckedTerrainReset only when the version matches and Allows holds for that
 * nonce, which requires a Hello within the last 10 seconds.
 */
using BepInEx.Bootstrap;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAdminTool;

internal static class AdminTerrainServer
{
    private sealed class Session
    {
        internal bool Compatible;
        internal float Seen;
        internal float NextReply;
        internal string Nonce = string.Empty;
        /// <summary>
        /// Negative infinity means the first request is never throttled.
        /// </summary>
        internal float LastRequest = float.NegativeInfinity;
    }
    /// <summary>
    /// Sessions exist exactly for the RPCs whose handlers Update registered; Unregister removes
    /// both together.
    /// </summary>
    private static readonly Dictionary<ZRpc, Session> Sessions = new();
    private static ZNet network;

    /// <summary>
    /// Demands IsAdmin only when a plugin with that GUID is loaded; otherwise every peer passes
    /// this check.
    /// </summary>
    internal static bool GuardAllows(ZRpc rpc) =>
        !Chainloader.PluginInfos.ContainsKey("com.dorbetro.antivalheimadmintool") ||
        Protocol.ServerPolicyEndpoint.IsAdmin(rpc);
    /// <summary>
    /// Returns null unless the cached ZNet is still the current server instance and the RPC belongs
    /// to a connected, ready peer.
    /// </summary>
    private static ZNetPeer Peer(ZRpc rpc) =>
        network != null && network == ZNet.instance && network.IsServer() && rpc.IsConnected()
            ? network.GetPeers().FirstOrDefault(p => p.m_rpc == rpc && p.IsReady())
            : null;
    /// <summary>
    /// Seen is set only by Hello, so the client must keep re-sending Hello to stay within the
    /// 10-second window.
    /// </summary>
    internal static bool Allows(ZRpc rpc, string nonce) =>
        Peer(rpc) != null && Sessions.TryGetValue(rpc, out var session) &&
        session.Compatible && session.Nonce == nonce &&
        Time.unscaledTime >= session.Seen && Time.unscaledTime - session.Seen <= 10f &&
        GuardAllows(rpc);
    internal static void Update()
    {
        if (network != ZNet.instance)
        {
            // A new or missing ZNet discards all sessions and handlers tied to the old instance.
            Dispose();
            network = ZNet.instance;
        }
        if (network == null || !network.IsServer())
            return;
        var connected = new HashSet<ZRpc>(network.GetPeers()
            .Where(p => p.IsReady() && p.m_rpc.IsConnected()).Select(p => p.m_rpc));
        // ToArray is needed because Unregister removes entries from Sessions during the loop.
        foreach (var rpc in Sessions.Keys.Where(rpc => !connected.Contains(rpc)).ToArray())
            Unregister(rpc);
        foreach (var rpc in connected)
        {
            if (!Sessions.TryGetValue(rpc, out var session))
            {
                Sessions.Add(rpc, session = new Session());
                rpc.Register<int, string>(AdminTerrainCapability.Hello, Hello);
                rpc.Register<int, string, int>(AdminTerrainCapability.Request, Request);
            }
            // Repeats the policy every 2 seconds after a Hello, so the reply reflects current
            // permission.
            if (session.Nonce.Length > 0 && Time.unscaledTime >= session.NextReply)
                Reply(rpc, session);
        }
    }
    private static void Hello(ZRpc rpc, int version, string nonce)
    {
        // Malformed nonces are ignored without a reply; a valid one is a GUID in "N" form, 32 hex
        // digits with no hyphens.
        if (Peer(rpc) == null || !Sessions.TryGetValue(rpc, out var session) ||
            nonce == null || nonce.Length != 32 || !Guid.TryParseExact(nonce, "N", out _))
            return;
        // A repeated Hello with the same nonce within 0.5 seconds is dropped without refreshing
        // Seen.
        if (session.Nonce == nonce && Time.unscaledTime - session.Seen < 0.5f)
            return;
        session.Nonce = nonce;
        // A version mismatch is still recorded and answered, but Allows then reports false.
        session.Compatible = version == AdminTerrainCapability.Version;
        session.Seen = Time.unscaledTime;
        Reply(rpc, session);
    }
    private static void Reply(ZRpc rpc, Session session)
    {
        session.NextReply = Time.unscaledTime + 2f;
        rpc.Invoke(AdminTerrainCapability.Policy, AdminTerrainCapability.Version, session.Nonce, Allows(rpc, session.Nonce));
    }
    private static void Request(ZRpc rpc, int version, string nonce, int radius)
    {
        if (version != AdminTerrainCapability.Version || !Allows(rpc, nonce))
        {
            rpc.Invoke("VAT_Message_v1", "Terrain reset denied: server permission or session is no longer valid.");
            return;
        }
        var session = Sessions[rpc];
        // Requests closer than 0.5 seconds apart are dropped silently.
        if (Time.unscaledTime - session.LastRequest < 0.5f)
            return;
        session.LastRequest = Time.unscaledTime;
        AdminToolRpcs.StartCheckedTerrainReset(rpc, nonce, radius);
    }
    private static void Unregister(ZRpc rpc)
    {
        rpc.Unregister(AdminTerrainCapability.Hello);
        rpc.Unregister(AdminTerrainCapability.Request);
        Sessions.Remove(rpc);
    }
    internal static void Dispose()
    {
        foreach (var rpc in Sessions.Keys.ToArray())
            Unregister(rpc);
        network = null;
    }
}
