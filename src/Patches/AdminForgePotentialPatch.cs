/*
 * Makes the Forge of Potential upgrade chance read in InventoryGui.DoCrafting pass through
 * UpgradeChance, which reports a certain success only for the local, owning player at an upgrader
 * station while the option is on.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;

namespace ValheimAdminTool.Patches
{
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class AdminForgePotentialPatch
    {
        /// <summary>
        /// Each instruction is yielded unchanged; right after the m_upgradeChance load, the
        /// method's first declared argument is pushed as the player, and UpgradeChance replaces the
        /// chance on the stack. Because this is an iterator, the single-match check throws only
        /// after every instruction has been enumerated.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            var chance = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_upgradeChance");
            int count = 0;
            foreach (var instruction in instructions)
            {
                yield return instruction;
                if (instruction.opcode != OpCodes.Ldfld || !Equals(instruction.operand, chance)) continue;
                count++;
                yield return new CodeInstruction(OpCodes.Ldarg_1);
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(AdminForgePotentialPatch), nameof(UpgradeChance)));
            }
            if (count != 1) throw new InvalidOperationException($"VAT: expected one Forge of Potential upgrade chance read; found {count}.");
        }

        /// <summary>
        /// A null crafting station makes the comparison with true succeed, so the original chance
        /// is returned.
        /// </summary>
        internal static float UpgradeChance(float original, Player player)
        {
            if (player == null ||
                player != Player.m_localPlayer ||
                !player.IsOwner() ||
                !AdminActions.ForgeAlwaysSucceed ||
                player.GetCurrentCraftingStation()?.m_upgrader != true)
                return original;

            return 1f;
        }
    }
}
