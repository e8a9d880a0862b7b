using HarmonyLib;

namespace ValheimAdminTool.Patches
{
    // The virtual station reports the level chosen when it was opened.
    [HarmonyPatch(typeof(CraftingStation), "GetLevel")]
    internal static class AdminVirtualWorkbenchLevelPatch
    {
        internal static void Postfix(CraftingStation __instance, ref int __result)
        {
            if (AdminVirtualWorkbenches.IsVirtual(__instance)) __result = AdminVirtualWorkbenches.Level;
        }
    }

    // A craft at a virtual station that is no longer usable is refused.
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class AdminVirtualWorkbenchCraftPatch
    {
        internal static bool Prefix() => AdminVirtualWorkbenches.AllowCraftAction();
    }

    // Runs after the change, so switching to any other station closes the virtual one.
    [HarmonyPatch(typeof(Player), "SetCraftingStation")]
    internal static class AdminVirtualWorkbenchStationPatch
    {
        internal static void Postfix(Player __instance, CraftingStation station)
        {
            AdminVirtualWorkbenches.OnStationChanged(__instance, station);
        }
    }

    // IsCheatedStation repeats the game's own check, so it replaces the original.
    [HarmonyPatch(typeof(CraftingStation), "IsCheated")]
    internal static class AdminVirtualWorkbenchCheatedPatch
    {
        internal static bool Prefix(CraftingStation __instance, ref bool __result)
        {
            __result = AdminVirtualWorkbenches.IsCheatedStation(__instance);
            return false;
        }
    }
}
