/*
 * Carries POI location lists from server to client over two named RPCs. Update rebinds whenever
 * the ZNet instance or server connection changes. A client registers the response handler on its
 * server RPC; a server registers the request handler on each ready, connected peer and unregisters
 * peers that left. Request starts a fresh nonce. The server answers with allowed and ready flags,
 * the world uid and the locations. Receive accepts only a reply with the current nonce, world and
 * version, and publishes it through Result or Denied.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAdminTool
{
    internal static class AdminPoiNetwork
    {
        private const string RequestName = "VAT_POI_Request_v1";
        private const string ResponseName = "VAT_POI_Response_v1";
        private const int Version = 1;
        /// <summary>
        /// Upper bound on entries, checked both when sending and when receiving.
        /// </summary>
        private const int MaximumLocations = 2048;
        /// <summary>
        /// Time of the last answered request per peer; negative infinity lets the first request
        /// through at once.
        /// </summary>
        private static readonly Dictionary<ZRpc, float> Peers = new();
        private static ZNet network;
        private static ZRpc server;
        /// <summary>
        /// Nonce of the outstanding request; while it is empty, Receive ignores every reply.
        /// </summary>
        private static string nonce = string.Empty;

        internal static List<AdminPoiLocation> Result { get; private set; }

        internal static bool Denied { get; private set; }

        internal static void Update()
        {
            // Only a client has a server RPC; on a server this is null.
            var current = ZNet.instance && !ZNet.instance.IsServer() ? ZNet.instance.GetServerRPC() : null;
            if (network != ZNet.instance || server != current)
            {
                // Dispose unregisters the handlers tied to the previous network or server before
                // new ones are registered.
                Dispose();
                network = ZNet.instance;
                server = current;
                server?.Register<int, string, ZPackage>(ResponseName, Receive);
            }
            if (!network || !network.IsServer()) return;

            var connected = new HashSet<ZRpc>(network.GetPeers().Where(p => p.IsReady() && p.m_rpc.IsConnected()).Select(p => p.m_rpc));
            foreach (var rpc in Peers.Keys.Where(p => !connected.Contains(p)).ToArray())
            {
                rpc.Unregister(RequestName);
                Peers.Remove(rpc);
            }
            foreach (var rpc in connected)
            {
                if (Peers.ContainsKey(rpc)) continue;
                Peers[rpc] = float.NegativeInfinity;
                rpc.Register<int, string>(RequestName, ReceiveRequest);
            }
        }

        internal static void Request()
        {
            // Clearing Result and Denied means AdminPoi sees only the answer to this request, and
            // the new nonce makes an earlier reply's token fail to match.
            Result = null;
            Denied = false;
            nonce = Guid.NewGuid().ToString("N");
            // A server has no server connection of its own and never sends
            // this request; clients retain their local prediction.
            if (AdminNetworkAccess.Allowed && server != null && server.IsConnected())
                server.Invoke(RequestName, Version, nonce);
        }

        private static void ReceiveRequest(ZRpc rpc, int version, string token)
        {
            // A request gets no reply if the peer is not a ready connection, asks within two
            // seconds of its last answered request, uses another version, or sends a token that is
            // not a 32-digit hexadecimal Guid.
            if (!network || network != ZNet.instance || !network.IsServer() || !rpc.IsConnected() ||
                !network.GetPeers().Any(p => p.m_rpc == rpc && p.IsReady()) ||
                !Peers.TryGetValue(rpc, out var last) || Time.unscaledTime - last < 2f ||
                version != Version || token == null || token.Length != 32 || !Guid.TryParseExact(token, "N", out _))
                return;
            // The timestamp is updated before the response is built, so a refused or not-ready
            // reply also counts toward the two-second limit.
            Peers[rpc] = Time.unscaledTime;
            var response = new ZPackage();
            var allowed = AdminTerrainServer.GuardAllows(rpc);
            // Wire layout: allowed bool, ready bool, long world uid, int count, then a string,
            // Vector3 and bool for each entry, in the order Receive reads them.
            response.Write(allowed);
            if (allowed)
            {
                var zones = ZoneSystem.instance;
                var ready = zones && zones.LocationsGenerated && ZNet.World != null;
                response.Write(ready);
                if (ready)
                {
                    var locations = AdminPoiCatalog.Read(zones);
                    // A list above the maximum gets no reply at all.
                    if (locations.Count > MaximumLocations) return;
                    response.Write(ZNet.World.m_uid);
                    response.Write(locations.Count);
                    foreach (var location in locations)
                    {
                        response.Write(location.Prefab);
                        response.Write(location.Position);
                        response.Write(location.Placed);
                    }
                }
            }
            // A denial is sent as it is; a reply carrying locations goes out only if the guard
            // still allows the peer after the list was built.
            if (network == ZNet.instance && rpc.IsConnected() &&
                (!allowed || AdminTerrainServer.GuardAllows(rpc)))
                rpc.Invoke(ResponseName, Version, token, response);
        }

        private static void Receive(ZRpc rpc, int version, string token, ZPackage data)
        {
            // Accepted only on a client, from the current server RPC, with the matching nonce and
            // version, and at most 262144 bytes (256 KiB).
            if (!AdminNetworkAccess.Allowed || !network || network != ZNet.instance || network.IsServer() || !ReferenceEquals(rpc, server) || !ReferenceEquals(rpc, network.GetServerRPC()) ||
                !rpc.IsConnected() || nonce.Length == 0 || token != nonce || version != Version || data == null || data.Size() > 262144) return;
            try
            {
                if (!data.ReadBool())
                {
                    Denied = true;
                    Result = null;
                    return;
                }
                // A not-ready reply or a uid from another world leaves Result null, so AdminPoi
                // keeps waiting or predicting.
                if (!data.ReadBool() || ZNet.World == null || data.ReadLong() != ZNet.World.m_uid) return;
                var count = data.ReadInt();
                if (count < 0 || count > MaximumLocations) return;
                var locations = new List<AdminPoiLocation>(count);
                for (var i = 0; i < count; i++)
                {
                    var prefab = data.ReadString();
                    var position = data.ReadVector3();
                    var placed = data.ReadBool();
                    // One bad entry discards the whole reply.
                    if (!AdminPoiCatalog.Recognized(prefab) || !AdminPoiCatalog.Finite(position)) return;
                    locations.Add(new AdminPoiLocation(prefab, position, placed));
                }
                Result = locations;
            }
            catch (Exception error) { Plugin.Instance.Log.LogWarning("Invalid POI response: " + error.Message); }
        }

        /// <summary>
        /// Unregisters every handler and clears the request state; Update calls it before
        /// rebinding.
        /// </summary>
        internal static void Dispose()
        {
            foreach (var rpc in Peers.Keys) rpc.Unregister(RequestName);
            Peers.Clear();
            server?.Unregister(ResponseName);
            server = null; network = null;
            nonce = string.Empty; Result = null; Denied = false;
        }
    }
}
