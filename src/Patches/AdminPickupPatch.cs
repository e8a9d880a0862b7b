/*
 * Routes both reads of Player.m_autoPickupRange in AutoPickup through AdminPickup.Range, giving it
 * the game's range and the player. After each matching load it inserts ldarg_0 and a call, so the
 * call consumes the original range plus the player and leaves the range to use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace ValheimAdminTool.Patches
{
    [HarmonyPatch(typeof(Player), "AutoPickup", new Type[] { typeof(float) })]
    internal static class AdminPickupPatch
    {
        internal static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions
        )
        {
            var range = typeof(Player).GetField(
                "m_autoPickupRange",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
            ) ?? throw new MissingFieldException("Player", "m_autoPickupRange");
            var effectiveRange = typeof(AdminPickup).GetMethod(
                nameof(AdminPickup.Range),
                BindingFlags.Static | BindingFlags.NonPublic
            )!;
            var code = instructions.ToList();
            int reads = 0;

            for (int i = 0; i < code.Count; ++i)
            {
                if (code[i].opcode != OpCodes.Ldfld ||
                    !Equals(code[i].operand, range))
                    continue;

                // The end-of-exception-block marker moves from the field load to the call so any
                // protected region still closes after the inserted pair, while labels stay on the
                // load.
                var replacement = new CodeInstruction(OpCodes.Call, effectiveRange);
                replacement.blocks.AddRange(code[i].blocks.Where(block =>
                    block.blockType == ExceptionBlockType.EndExceptionBlock));
                code[i] = new CodeInstruction(code[i]);
                code[i].blocks.RemoveAll(block =>
                    block.blockType == ExceptionBlockType.EndExceptionBlock);
                code.InsertRange(i + 1, new[] {
                    new CodeInstruction(OpCodes.Ldarg_0), replacement,
                });
                reads++;
                // Skips the two inserted instructions so the loop resumes after them.
                i += 2;
            }
            // Exactly two reads are expected; any other count throws.
            if (reads != 2)
                throw new InvalidOperationException(
                    $"VAT: expected two auto-pickup range reads; found {reads}.");
            return code;
        }
    }
}
