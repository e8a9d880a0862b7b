/*
 * A Harmony transpiler rewrites Character.UpdateMotion so that every ldfld of m_speed, m_runSpeed,
 * m_swimSpeed or m_flySpeed is followed by a call to AdminSpeeds.Scale. All other instructions
 * pass through unchanged.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace ValheimAdminTool.Patches
{
    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    internal static class AdminSpeedsPatch
    {
        // After each read of a movement speed field, `this` and the field's kind are pushed and
        // AdminSpeeds.Scale is called, so the motion uses the scaled speed.
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var kinds = new Dictionary<FieldInfo, AdminSpeedKind>
            {
                [AccessTools.Field(typeof(Character), "m_speed")] = AdminSpeedKind.Walking,
                [AccessTools.Field(typeof(Character), "m_runSpeed")] = AdminSpeedKind.Running,
                [AccessTools.Field(typeof(Character), "m_swimSpeed")] = AdminSpeedKind.Swimming,
                [AccessTools.Field(typeof(Character), "m_flySpeed")] = AdminSpeedKind.Flying,
            };
            MethodInfo scale = AccessTools.Method(typeof(AdminSpeeds), nameof(AdminSpeeds.Scale));
            foreach (CodeInstruction instruction in instructions)
            {
                // The original ldfld is yielded first and keeps any labels, so jumps into it still
                // land before the inserted code. Its value is left on the stack as Scale's first
                // argument.
                yield return instruction;
                if (instruction.opcode != OpCodes.Ldfld || instruction.operand is not FieldInfo field || !kinds.TryGetValue(field, out AdminSpeedKind kind))
                    continue;
                // The stack then holds the speed, the character and the kind as an int, so Scale
                // must take its parameters in that order and return the float that replaces the
                // speed.
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Ldc_I4, (int)kind);
                yield return new CodeInstruction(OpCodes.Call, scale);
            }
        }
    }
}
