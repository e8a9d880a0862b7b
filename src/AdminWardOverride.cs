/*
 * Makes PrivateArea.HaveLocalAccess report true for the local player while a confirmed-admin
 * override is active. Set captures the current ZNet, player ZDOID and permission generation.
 * Active requires all of these to still match, and Update clears the stored state once a
 * reconnect, new player ZDOID or permission change breaks that.
 */
namespace ValheimAdminTool;

using HarmonyLib;
using UnityEngine;

internal static class AdminWardOverride
{
    private static bool requested;
    private static ZNet network;
    private static ZDOID character;
    private static int generation;

    internal static bool Available => ZNet.instance != null && !ZNet.instance.IsServer() &&
        AdminNetworkAccess.ServerTools && Player.m_localPlayer != null &&
        Player.m_localPlayer.IsOwner() && !Player.m_localPlayer.IsDead() &&
        !Player.m_localPlayer.GetZDOID().IsNone();

    internal static bool Active => requested && Available && network == ZNet.instance &&
        generation == AdminNetworkAccess.Generation && Player.m_localPlayer.GetZDOID() == character;

    internal static string Status => !Active
        ? (Available ? "Ward override available for this confirmed admin." :
            "Requires current, confirmed admin permission from a VAT server.")
        : "Ward override active. Ward ownership is unchanged.";

    internal static void Set(bool enabled)
    {
        if (!enabled)
        {
            Reset();
            return;
        }
        if (!Available)
        {
            Reset();
            if (Plugin.Instance != null)
                AdminNetworkAccess.ShowMessage(Status);
            return;
        }
        requested = true;
        network = ZNet.instance;
        character = Player.m_localPlayer.GetZDOID();
        generation = AdminNetworkAccess.Generation;
    }

    internal static void Update()
    {
        if (requested && !Active)
            Reset();
    }

    internal static void Reset()
    {
        requested = false;
        network = null;
        character = ZDOID.None;
        generation = -1;
    }

    [HarmonyPatch(typeof(PrivateArea), nameof(PrivateArea.HaveLocalAccess))]
    private static class AccessPatch
    {
        /// <summary>
        /// Returning false skips the game's check and uses the forced result; returning true runs
        /// the normal check.
        /// </summary>
        private static bool Prefix(ref bool __result)
        {
            if (!Active)
                return true;
            __result = true;
            return false;
        }
    }
}
