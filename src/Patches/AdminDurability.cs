/*
 * Rewrites the single durability store in each of three game methods into a call that gets the
 * item, the new value and the owning character, so the write can be filtered. Transpile finds each
 * stfld of ItemData.m_durability and turns it into a load of the patched method's `this`, then,
 * for Attack only, a load of its character field, then the call, which consumes the same item and
 * value the store did. Each patch class passes the write count it expects, and any other count
 * throws instead of returning a partial rewrite.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace ValheimAdminTool.Patches
{
    // Durability is a synchronized inventory property. Every matched
    // ItemData durability write is routed through WriteDurability, which
    // drops a lowering write for the local player while durability loss is
    // disabled and otherwise stores the value unchanged.
    internal static class AdminDurability
    {
        /// <summary>
        /// Called with the stack the original store left, item then value, plus the owner pushed by
        /// the rewrite. Example: at durability 100, a write of 99.5 for the local player is dropped
        /// while the option is on, but a write of 120 is stored, and so is any write for another
        /// character.
        /// </summary>
        internal static void WriteDurability(
            ItemDrop.ItemData item,
            float value,
            Humanoid owner)
        {
            if (
                owner != null &&
                owner == Player.m_localPlayer &&
                AdminActions.DisableDurabilityLoss &&
                value < item.m_durability)
                return;
            item.m_durability = value;
        }

        internal static IEnumerable<CodeInstruction> Transpile(
            IEnumerable<CodeInstruction> instructions,
            bool attack = false,
            int expectedWrites = 1)
        {
            var durability = typeof(ItemDrop.ItemData).GetField(
                "m_durability",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? throw new MissingFieldException("ItemDrop.ItemData", "m_durability");
            var character = attack
                ? typeof(Attack).GetField(
                    "m_character",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?? throw new MissingFieldException("Attack", "m_character")
                : null;
            var write = typeof(AdminDurability).GetMethod(
                nameof(WriteDurability),
                BindingFlags.Static | BindingFlags.NonPublic)!;
            var code = instructions.ToList();
            int writes = 0;

            for (int i = 0; i < code.Count; ++i)
            {
                // Only stores whose field operand is exactly ItemData.m_durability match; other
                // stfld instructions pass through untouched.
                if (code[i].opcode != OpCodes.Stfld ||
                    !object.Equals(code[i].operand, durability))
                    continue;

                // Preserve any labels attached to the original assignment and
                // let the following instructions continue to supply `this`.
                var call = new CodeInstruction(OpCodes.Call, write);
                call.blocks.AddRange(code[i].blocks.Where(block =>
                    block.blockType == ExceptionBlockType.EndExceptionBlock));
                // The copy keeps the store's labels, so branches that targeted the assignment now
                // land on the ldarg_0 that starts the replacement. The end-of-exception-block
                // marker is moved to the call so a protected region still closes after the whole
                // sequence.
                code[i] = new CodeInstruction(code[i])
                {
                    opcode = OpCodes.Ldarg_0,
                    operand = null,
                };
                code[i].blocks.RemoveAll(block =>
                    block.blockType == ExceptionBlockType.EndExceptionBlock);

                // In Attack, `this` is the Attack, so its character field is loaded to give
                // WriteDurability a Humanoid owner; the other two patched methods pass `this`
                // itself as the owner.
                if (attack)
                    code.Insert(++i, new CodeInstruction(OpCodes.Ldfld, character));
                // Pre-incrementing leaves i on the inserted call, so the loop's own increment
                // resumes after the rewritten sequence.
                code.Insert(++i, call);
                writes++;
            }

            if (writes != expectedWrites)
                throw new InvalidOperationException(
                    $"VAT: expected {expectedWrites} durability assignments; found {writes}.");
            return code;
        }
    }

    // The three places that lower an item's durability, each with its one write.
    [HarmonyPatch(typeof(Humanoid), "DrainEquippedItems")]
    internal static class AdminEquipmentDurabilityPatch
    {
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            AdminDurability.Transpile(instructions, expectedWrites: 1);
    }

    [HarmonyPatch(typeof(Attack), "WearWeapon")]
    internal static class AdminWeaponDurabilityPatch
    {
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            AdminDurability.Transpile(instructions, attack: true, expectedWrites: 1);
    }

    [HarmonyPatch(typeof(Player), "WearBuildTool")]
    internal static class AdminBuildToolDurabilityPatch
    {
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            AdminDurability.Transpile(instructions, expectedWrites: 1);
    }
}
