/*
 * Works out, for each game session, whether the local player may use admin tools, by asking the
 * server over RPC and caching its replies. Each call to Update compares the current ZNet and
 * server RPC with the remembered pair. On any change it resets everything, makes a new nonce,
 * starts discovery in State and registers reply handlers. While connected it resends hellos on a
 * timer. Replies count only if they come from the remembered, still-current server RPC. The public
 * properties combine that check with State or Terrain, and Generation counts resets.
 */
namespace ValheimAdminTool {
  using System;
  using Protocol;
  using UnityEngine;

  // Checks the server's authoritative policy. The token is a nonce, not a
  // secret visible to the client.
  internal static class AdminNetworkAccess {
    /// <summary>
    /// Discovery results for the current session, shared by every permission property and reset by
    /// ResetClient.
    /// </summary>
    private static readonly AdminAccessState State = new();
    private static readonly AdminTerrainCapability Terrain = new();
    private static readonly ServerPolicyEndpoint Server = new(false);
    /// <summary>
    /// The session that State belongs to; Update compares these against ZNet on every call to
    /// detect a new world or connection.
    /// </summary>
    private static ZNet? network;
    private static ZRpc? serverRpc;
    /// <summary>
    /// A fresh value for each session, sent with every hello; terrain replies must echo it here. It
    /// is empty between sessions.
    /// </summary>
    private static string nonce = string.Empty;
    /// <summary>
    /// Unscaled time at which the next hello may go out; zero after a reset, so the first hello of
    /// a session is sent at once.
    /// </summary>
    private static float nextHello;
    /// <summary>
    /// Incremented by each ResetClient, so a stored value that no longer matches means the session
    /// changed.
    /// </summary>
    internal static int Generation { get; private set; }

    /// <summary>
    /// State.Now is refreshed before each read, so State judges against the current unscaled time.
    /// </summary>
    internal static bool Allowed {
      get {
        State.Now = Time.unscaledTime;
        return SessionCurrent && State.Allowed;
      }
    }

    internal static bool ServerTools {
      get {
        State.Now = Time.unscaledTime;
        return SessionCurrent && State.ServerTools;
      }
    }

    internal static bool LocalResets {
      get {
        State.Now = Time.unscaledTime;
        return SessionCurrent && State.LocalResets;
      }
    }

    /// <summary>
    /// A listen host needs a ZNet that is a server but not dedicated. A client needs the remembered
    /// RPC to still be connected and still be ZNet's server RPC. On a dedicated server process
    /// neither holds, so this is false.
    /// </summary>
    private static bool SessionCurrent {
      get {
        return network != null && network == ZNet.instance && (State.Host
          ? network.IsServer() && !network.IsDedicated()
          : serverRpc is not null && serverRpc.IsConnected() && ReferenceEquals(serverRpc, network.GetServerRPC()));
      }
    }

    internal static bool ResourceResets => ServerTools || LocalResets;

    // A server without tool support keeps local-only terrain behavior. Once
    // server tools or Server Guard advertise, terrain needs a current server
    // reply; silently falling back would bypass the server admin list.
    internal static bool LocalTerrain =>
      Allowed && !State.Host && !State.ToolsPresent && !Terrain.Seen;

    /// <summary>
    /// Hosts never need a terrain reply; remote clients need either a fresh Terrain reply or the
    /// local-only fallback.
    /// </summary>
    internal static bool TerrainAvailable =>
      Allowed && (State.Host || Terrain.Fresh(Time.unscaledTime) || LocalTerrain);

    internal static string TerrainStatus {
      get {
        if (!Allowed) return Status;
        if (!State.Host && !LocalTerrain) return Terrain.Fresh(Time.unscaledTime)
          ? "Terrain reset available. Building ownership is checked before resetting."
          : "Terrain reset needs a current reply from VAT 0.3.23 or newer on the server.";
        return LocalTerrain ? "Local terrain only. Other builders require verified admin permission."
          : "Terrain reset available (host).";
      }
    }

    /// <summary>
    /// Only a remote client with a fresh terrain reply and a live RPC sends a request. The host,
    /// local-only and unavailable cases just display the status text.
    /// </summary>
    internal static void SendTerrainRequest (int radius) {
      if (!TerrainAvailable || State.Host || LocalTerrain || serverRpc is null) ShowMessage(TerrainStatus);
      else serverRpc.Invoke(AdminTerrainCapability.Request, AdminTerrainCapability.Version, nonce, radius);
    }

    /// <summary>
    /// Checks run in order, so a missing session or running discovery hides any stale permission
    /// answer.
    /// </summary>
    internal static string Status {
      get {
        if (!SessionCurrent) return "Enter a world to use the Admin Tool.";
        if (State.Discovering) return "Checking server permissions...";
        if (!State.Connected) return "Enter a world to use the Admin Tool.";
        if (Allowed) return ServerTools ? "Server tools available (admin / host)."
          : State.ToolsPresent ? "Server tools require current admin permission."
          : "No server support: resource/nature resets affect loaded zones near you only.";
        return "This server restricts Valheim Admin Tool to admins.";
      }
    }

    // Rediscover every session. Never preserve approval after a change, including
    // a new rank/permission on the same dedicated server.
    internal static void Update () {
      Server.Update();
      var network = ZNet.instance;
      // Only a client has a server RPC; on a server this stays null.
      ZRpc? rpc = network != null && !network.IsServer() ? network.GetServerRPC() : null;
      bool host = network != null && network.IsServer() && !network.IsDedicated();
      // Besides a new ZNet or RPC, becoming a listen host while State still holds client results
      // also forces a restart.
      if (network != AdminNetworkAccess.network || !ReferenceEquals(rpc, serverRpc) || (host && !State.Host)) {
        ResetClient();
        AdminNetworkAccess.network = network;
        serverRpc = rpc;
        // A dedicated server has neither a host nor an RPC, so it stays in the reset state with no
        // nonce.
        if (host || rpc is not null) {
          nonce = Guid.NewGuid().ToString("N");
          State.Begin(nonce, host, Time.unscaledTime);
          if (rpc is not null) {
            // Handlers are bound to this RPC object and removed again in ResetClient before the
            // RPC is forgotten.
            rpc.Register<int, string, bool>("VAT_ToolsPolicy_v1", OnToolsPolicy);
            rpc.Register<int, string, bool>("VAT_GuardPolicy_v1", OnGuardPolicy);
            rpc.Register<string>("VAT_Message_v1", OnMessage);
            rpc.Register<int, string, bool>(AdminTerrainCapability.Policy, OnTerrainPolicy);
          }
        }
      }
      State.Now = Time.unscaledTime;
      // Retry every second while discovering and then periodically. Hello carries
      // only a public version and the nonce, no local/admin secret.
      if (serverRpc is not null && serverRpc.IsConnected() && Time.unscaledTime >= nextHello) {
        // The faster one-second retry lasts only while discovering. For example, a hello at t=10
        // allows the next at 11 during discovery and at 13 afterwards.
        nextHello = Time.unscaledTime + (State.Discovering ? 1f : 3f);
        serverRpc.Invoke("VAT_ToolsHello_v1", 1, nonce);
        serverRpc.Invoke("VAT_GuardHello_v1", 1, nonce);
        serverRpc.Invoke(AdminTerrainCapability.Hello, AdminTerrainCapability.Version, nonce);
      }
    }

    /// <summary>
    /// Rejects late replies from an RPC of an earlier session, or any call while this process is
    /// itself the server.
    /// </summary>
    private static bool IsCurrentServer (ZRpc rpc) => ReferenceEquals(rpc, serverRpc) &&
      ZNet.instance == network && ZNet.instance != null &&
      !ZNet.instance.IsServer() && ReferenceEquals(rpc, ZNet.instance.GetServerRPC());

    private static void OnToolsPolicy (ZRpc rpc, int version, string token, bool admin) {
      // The first argument tells State which responder replied: false for tools, true for guard.
      if (IsCurrentServer(rpc)) State.Receive(false, version, token, admin, Time.unscaledTime);
    }

    private static void OnGuardPolicy (ZRpc rpc, int version, string token, bool admin) {
      if (IsCurrentServer(rpc)) State.Receive(true, version, token, admin, Time.unscaledTime);
    }

    private static void OnMessage (ZRpc rpc, string message) {
      if (IsCurrentServer(rpc)) ShowMessage(message);
    }

    private static void OnTerrainPolicy (ZRpc rpc, int version, string token, bool allowed) {
      // Terrain replies also need the live connection and the session's nonce; tools and guard
      // tokens are passed on to State instead.
      if (IsCurrentServer(rpc) && rpc.IsConnected() && token == nonce)
        Terrain.Receive(version, allowed, Time.unscaledTime);
    }

    internal static void ShowMessage (string message) {
      Plugin.Instance.Log.LogInfo(message);
      if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message);
    }

    /// <summary>
    /// Resource resets and nature regeneration also accept local-only resets; every other action
    /// needs ServerTools. A refusal shows the status text.
    /// </summary>
    internal static bool RequireTool (ServerToolAction action) {
      bool ok = action is ServerToolAction.ResetResources or ServerToolAction.RegenerateNature
        ? ResourceResets : ServerTools;
      if (!ok) ShowMessage(Status);
      return ok;
    }

    /// <summary>
    /// Handlers are unregistered before serverRpc is cleared, because afterwards the old RPC can no
    /// longer be reached.
    /// </summary>
    private static void ResetClient () {
      if (serverRpc is not null) {
        serverRpc.Unregister("VAT_ToolsPolicy_v1");
        serverRpc.Unregister("VAT_GuardPolicy_v1");
        serverRpc.Unregister("VAT_Message_v1");
        serverRpc.Unregister(AdminTerrainCapability.Policy);
      }
      State.Reset();
      Terrain.Reset();
      serverRpc = null; nonce = string.Empty; nextHello = 0;
      ++Generation;
    }

    internal static void Dispose () {
      ResetClient(); Server.Dispose(); network = null;
    }
  }
}
