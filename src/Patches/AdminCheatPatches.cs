/*
 * Harmony patches that apply the AdminActions switches and AdminCarryWeight to the game. Prefixes
 * that return false skip the original method, and postfixes rewrite its result. The stamina, eitr,
 * carry-weight source and portal changes depend on the player instance, while the damage prefix
 * takes no instance and skips WearNTear.Damage for every piece whenever NoStructuralDamage is set.
 */
using HarmonyLib;

namespace ValheimAdminTool.Patches
{
    [HarmonyPatch(typeof(Player), "UseStamina")]
    internal static class AdminUnlimitedStaminaPatch
    {
        // Returning false skips the drain for the local player only.
        internal static bool Prefix(Player __instance) =>
            __instance != Player.m_localPlayer || !AdminActions.UnlimitedStamina;
    }

    [HarmonyPatch(typeof(Player), "UseEitr")]
    internal static class AdminUnlimitedEitrPatch
    {
        internal static bool Prefix(Player __instance) =>
            __instance != Player.m_localPlayer || !AdminActions.UnlimitedEitr;
    }

    [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
    internal static class AdminCarryWeightPatch
    {
        internal static void Postfix(Player __instance, ref float __result)
        {
            // AdminCarryWeight.Resolve receives the weight the game computed and returns the value
            // the game then uses.
            __result = AdminCarryWeight.Resolve(__instance, __result);
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Damage")]
    internal static class AdminNoStructuralDamagePatch
    {
        internal static bool Prefix() => !AdminActions.NoStructuralDamage;
    }

    [HarmonyPatch(typeof(Player), "IsTeleportable")]
    internal static class AdminUnrestrictedPortalsPatch
    {
        internal static void Postfix(Player __instance, ref bool __result)
        {
            if (__instance == Player.m_localPlayer && AdminActions.UnrestrictedPortals) __result = true;
        }
    }
}
