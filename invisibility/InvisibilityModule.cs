// The optional invisibility module: while it is active the local player's character is withheld from the other peers'
// ZDO sync (they release it) and from the player list their maps show; turning it off, Dispose or a lost session
// sends it again.
using System.Collections.Generic;
using HarmonyLib;

namespace ValheimAdminTool
{
    internal sealed class InvisibilityModule : IAdminInvisibilityModule
    {
        private static InvisibilityModule current;
        private readonly Harmony harmony = new Harmony("com.dorbetro.valheimadmintool.invisibility");
        private bool active;
        private ZNet session;

        public int ContractVersion => 1;
        public bool Available => Player.m_localPlayer != null && ZNet.instance != null && AdminNetworkAccess.Allowed;
        public bool Active => active;
        public string Status => active ? "Invisible to other players." : Available ? "Visible to other players." : "Needs VAT access in a world.";

        public void Initialize()
        {
            harmony.PatchAll(typeof(Patches).Assembly);
            current = this;
        }

        public void Set(bool enabled)
        {
            active = enabled && Available;
            session = ZNet.instance;
        }

        // A lost session or access ends it.
        public void Update()
        {
            if (active && (!Available || ZNet.instance != session)) active = false;
        }

        public void Dispose()
        {
            active = false;
            if (current == this) current = null;
            harmony.UnpatchAll(harmony.Id);
        }

        private static bool Hides(ZDOID id) => current != null && current.active && Player.m_localPlayer != null && !id.IsNone() && id == Player.m_localPlayer.GetZDOID();

        [HarmonyPatch]
        private static class Patches
        {
            [HarmonyPostfix, HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.CreateSyncList))]
            private static void WithholdCharacter(List<ZDO> toSync) => toSync.RemoveAll(zdo => Hides(zdo.m_uid));

            [HarmonyPostfix, HarmonyPatch(typeof(ZNet), nameof(ZNet.GetPlayerList))]
            private static void LeaveMap(List<ZNet.PlayerInfo> __result) => __result.RemoveAll(info => Hides(info.m_characterID));
        }
    }
}
