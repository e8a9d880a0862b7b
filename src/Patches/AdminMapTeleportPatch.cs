/*
 * Lets AdminMapTeleport claim minimap left clicks and double clicks: when its handler returns true
 * the prefix returns false, so the game's own click handling is skipped.
 */
using HarmonyLib;

namespace ValheimAdminTool.Patches
{
    [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
    internal static class MinimapMapTeleportClickPatch
    {
        private static bool Prefix(Minimap __instance)
        {
            return !AdminMapTeleport.HandleClick(__instance);
        }
    }

    [HarmonyPatch(typeof(Minimap), "OnMapDblClick")]
    internal static class MinimapMapTeleportDoubleClickPatch
    {
        private static bool Prefix(Minimap __instance)
        {
            return !AdminMapTeleport.SuppressDoubleClick(__instance);
        }
    }
}
