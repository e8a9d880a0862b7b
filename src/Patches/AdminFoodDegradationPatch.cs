/*
 * Makes the food decay step in Player.UpdateFood subtract an elapsed value routed through
 * FoodElapsed, which returns zero for the local player while food degradation is disabled. The
 * transpiler looks for the exact sequence load m_time, load a local, subtract, store m_time, and
 * splices in a call so the stored value becomes m_time minus the filtered elapsed time. Exactly
 * one match is required, otherwise it throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace ValheimAdminTool.Patches
{
    // Food is tick-compressed in the parallel Food.m_time list. Suppressing the
    // decay assignment avoids both discarding the accumulator and catching up
    // when the option is disabled.
    [HarmonyPatch(typeof(Player), "UpdateFood", new Type[] { typeof(float), typeof(bool) })]
    internal static class AdminFoodDegradationPatch
    {
        // Receives the elapsed value and then the Player pushed after it. Example: with m_time 600
        // and elapsed 1, the store writes 599 normally, but 600 while the option is on for the
        // local player.
        internal static float FoodElapsed(float elapsed, Player player)
        {
            if (
                player != null &&
                player == Player.m_localPlayer &&
                AdminActions.DisableFoodDegradation
            ) return 0f;
            return elapsed;
        }

        internal static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var foodTime = typeof(Player.Food).GetField(
                nameof(Player.Food.m_time),
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? throw new MissingFieldException(
                    "Player.Food", nameof(Player.Food.m_time));
            MethodInfo foodElapsed = typeof(AdminFoodDegradationPatch).GetMethod(
                nameof(FoodElapsed),
                BindingFlags.Static | BindingFlags.NonPublic)!;
            int matches = 0;

            // The bound keeps all four pattern slots, i through i + 3, inside the list.
            for (int i = 0; i + 3 < code.Count; i++)
            {
                if (code[i].opcode != OpCodes.Ldfld ||
                    !object.Equals(code[i].operand, foodTime) ||
                    !LoadsLocal(code[i + 1].opcode) ||
                    code[i + 2].opcode != OpCodes.Sub ||
                    code[i + 3].opcode != OpCodes.Stfld ||
                    !object.Equals(code[i + 3].operand, foodTime)
                )
                    continue;

                // Keep the original labels and exception block with the first
                // pushed operand, but advance the pattern so this clamp can
                // never be inserted into its own output.
                code[i + 2] = new CodeInstruction(code[i + 2])
                {
                    opcode = OpCodes.Ldarg_0,
                };
                // After the insert the sequence reads ldfld, local load, ldarg_0, call, sub,
                // stfld: the call consumes the local and the Player, and the re-added sub
                // subtracts its result from m_time.
                code.InsertRange(i + 3, new[]
                {
                    new CodeInstruction(OpCodes.Call, foodElapsed),
                    new CodeInstruction(OpCodes.Sub),
                });
                matches++;
                // Moves i onto the rewritten stfld so the loop's increment continues past all six
                // instructions.
                i += 5;
            }

            if (matches != 1)
                throw new InvalidOperationException(
                    "VAT: expected one food decay instruction in " +
                    $"Player.UpdateFood; found {matches}.");
            return code;
        }

        // Only the ldloc forms listed here match; an elapsed value loaded any other way leaves the
        // pattern unmatched, and the count check throws.
        private static bool LoadsLocal(OpCode opcode)
        {
            return opcode == OpCodes.Ldloc || opcode == OpCodes.Ldloc_S ||
                opcode == OpCodes.Ldloc_0 || opcode == OpCodes.Ldloc_1 ||
                opcode == OpCodes.Ldloc_2 || opcode == OpCodes.Ldloc_3;
        }
    }
}
