using System;
using HarmonyLib;

namespace ValheimAdminTool.Patches
{
    // UpdateRecipe waits for an exact quantized timer transition. Any
    // displayable authored timer is cleared on the next frame; only the vanilla
    // -1 instant-crafting sentinel remains untouched.
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe", new Type[] { typeof(Player), typeof(float) })]
    internal static class AdminInstantCraftingPatch
    {
        internal static void Prefix(Player player, ref float dt, float ___m_craftTimer)
        {
            if (
                player == null ||
                player != Player.m_localPlayer ||
                !player.IsOwner() ||
                !AdminActions.InstantCrafting ||
                ___m_craftTimer < 0f
            ) return;

            // A maximal step pushes the timer past any positive craft duration within one update.
            // A negative timer was returned above and left untouched.
            dt = float.MaxValue;
        }
    }
}
