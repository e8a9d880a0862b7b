/*
 * Gathers the character movement and body patches that forward to AdminFun, plus the air-jump and
 * fall-damage rules. Two separate transpilers rewrite Character.Jump(bool) at different
 * instructions: one passes the jump force read through AdminFun.JumpForce, the other replaces the
 * ground check and the ground-normal read so the local player can jump in midair. Postfixes hand
 * the results of UpdateMotion, GetHeight and GetRadius to AdminFun, a Damage prefix lets AdminFun
 * adjust the hit, and a death prefix resets size and bounce for the local player. Fall damage to
 * the local player is skipped while moon gravity is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace ValheimAdminTool.Patches
{
    [HarmonyPatch(typeof(Character), "Jump", new Type[] { typeof(bool) })]
    internal static class AdminSuperJumpPatch
    {
        internal static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions
        )
        {
            var jumpForce = typeof(Character).GetField(
                "m_jumpForce",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
            ) ?? throw new MissingFieldException("Character", "m_jumpForce");
            var effectiveForce = typeof(AdminFun).GetMethod(
                "JumpForce",
                BindingFlags.Static | BindingFlags.NonPublic
            )!;
            var code = instructions.ToList();
            int reads = 0;

            for (int i = 0; i < code.Count; ++i)
            {
                if (code[i].opcode != OpCodes.Ldfld ||
                    !Equals(code[i].operand, jumpForce))
                    continue;

                // The call takes the force already on the stack plus the character pushed by
                // ldarg_0, and leaves the force to use. The end-of-exception-block marker moves
                // from the original load to this call, so any protected region closes after the
                // inserted pair.
                var replacement = new CodeInstruction(OpCodes.Call, effectiveForce);
                replacement.blocks.AddRange(
                    code[i].blocks.Where(block =>
                        block.blockType == ExceptionBlockType.EndExceptionBlock)
                );
                code[i] = new CodeInstruction(code[i]);
                code[i].blocks.RemoveAll(block =>
                    block.blockType == ExceptionBlockType.EndExceptionBlock);

                code.InsertRange(
                    i + 1,
                    new[]
                    {
                        new CodeInstruction(OpCodes.Ldarg_0),
                        replacement,
                    }
                );
                // Skips the two inserted instructions; exactly one read is accepted below.
                i += 2;
                reads++;
            }
            if (reads != 1)
                throw new InvalidOperationException(
                    $"VAT: expected one jump force read; found {reads}."
                );
            return code;
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateMotion", new Type[] { typeof(float) })]
    internal static class AdminFunMotionPatch
    {
        internal static void Postfix(Character __instance)
        {
            AdminFun.AfterMotion(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "Damage", new Type[] { typeof(HitData) })]
    internal static class AdminFunHitPatch
    {
        // Runs before Damage with the hit passed by reference, so AdminFun can change or replace
        // it before the game applies it.
        internal static void Prefix(Character __instance, ref HitData hit)
        {
            AdminFun.PrepareCreatureHit(__instance, ref hit);
        }
    }

    [HarmonyPatch(typeof(Character), "GetHeight", new Type[] { })]
    internal static class AdminFunHeightPatch
    {
        internal static void Postfix(Character __instance, ref float __result)
        {
            // The game's computed height goes through BodyDimension with the character, and the
            // radius postfix below does the same, so the value callers see is derived after the
            // original calculation.
            __result = AdminFun.BodyDimension(__result, __instance);
        }
    }

    [HarmonyPatch(typeof(Character), "GetRadius", new Type[] { })]
    internal static class AdminFunRadiusPatch
    {
        internal static void Postfix(Character __instance, ref float __result)
        {
            __result = AdminFun.BodyDimension(__result, __instance);
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath", new Type[] { })]
    internal static class AdminFunDeathPatch
    {
        internal static void Prefix(Player __instance)
        {
            // Only the local player's death resets size and bounce; deaths of other players leave
            // that state alone.
            if (__instance != Player.m_localPlayer) return;

            AdminFun.RestoreSize();
            AdminFun.ResetBounce();
        }
    }

    [HarmonyPatch(typeof(Character), "Jump", new Type[] { typeof(bool) })]
    internal static class AdminInfiniteJumpsPatch
    {
        // Air jumping is allowed only for the local, owning player with the option on, and not
        // while attached, debug flying, at swim depth or while a grappler is active.
        private static bool CanAirJump(Character character)
        {
            return character != null &&
                character == Player.m_localPlayer &&
                AdminActions.InfiniteJumps &&
                character.IsOwner() &&
                !character.IsAttached() &&
                !character.IsDebugFlying() &&
                !InSwimDepth(character) &&
                GrapplingPoint.m_localGrappler == null;
        }

        // Replaces Jump's IsOnGround call, and the static call consumes the same character the
        // instance call did. A grounded character short-circuits, so CanAirJump runs only in the
        // air.
        internal static bool HasJumpSupport(Character character)
        {
            return character.IsOnGround() || CanAirJump(character);
        }

        internal static UnityEngine.Vector3 JumpNormal(
            UnityEngine.Vector3 normal,
            Character character
        )
        {
            // On the ground, or when air jumping is not allowed, the stored ground normal is kept;
            // in the air the jump is aimed straight up instead of along the last ground normal.
            if (!CanAirJump(character) || character.IsOnGround()) return normal;
            return UnityEngine.Vector3.up;
        }

        internal static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions
        )
        {
            var isOnGround = typeof(Character).GetMethod(
                nameof(Character.IsOnGround),
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                Type.EmptyTypes,
                null
            ) ?? throw new MissingMethodException("Character", "IsOnGround");
            var lastGroundNormal = typeof(Character).GetField(
                "m_lastGroundNormal",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
            ) ?? throw new MissingFieldException("Character", "m_lastGroundNormal");
            var hasJumpSupport = typeof(AdminInfiniteJumpsPatch).GetMethod(
                nameof(HasJumpSupport),
                BindingFlags.Static | BindingFlags.NonPublic
            )!;
            var jumpNormal = typeof(AdminInfiniteJumpsPatch).GetMethod(
                nameof(JumpNormal),
                BindingFlags.Static | BindingFlags.NonPublic
            )!;
            var code = instructions.ToList();
            int groundChecks = 0;
            int normalReads = 0;

            for (int i = 0; i < code.Count; ++i)
            {
                if ((
                    code[i].opcode == OpCodes.Call ||
                    code[i].opcode == OpCodes.Callvirt
                ) && Equals(code[i].operand, isOnGround))
                {
                    // Call is used for the static replacement even where the original was
                    // callvirt, and the copy keeps the original labels.
                    code[i] = new CodeInstruction(code[i])
                    {
                        opcode = OpCodes.Call,
                        operand = hasJumpSupport,
                    };
                    groundChecks++;
                    continue;
                }
                if (code[i].opcode != OpCodes.Ldfld ||
                    !Equals(code[i].operand, lastGroundNormal))
                    continue;

                // Same pattern as the jump force rewrite: the normal stays on the stack, ldarg_0
                // pushes the character, and JumpNormal returns the direction to use.
                var replacement = new CodeInstruction(OpCodes.Call, jumpNormal);
                replacement.blocks.AddRange(
                    code[i].blocks.Where(block =>
                        block.blockType == ExceptionBlockType.EndExceptionBlock)
                );
                code[i] = new CodeInstruction(code[i]);
                code[i].blocks.RemoveAll(block =>
                    block.blockType == ExceptionBlockType.EndExceptionBlock);

                code.InsertRange(
                    i + 1,
                    new[]
                    {
                        new CodeInstruction(OpCodes.Ldarg_0),
                        replacement,
                    }
                );
                normalReads++;
                i += 2;
            }
            // Both counts must be exactly one, so a changed Jump body throws instead of being half
            // patched.
            if (groundChecks != 1 || normalReads != 1)
                throw new InvalidOperationException(
                    $"VAT: expected one jump ground check and normal read; found {groundChecks} and {normalReads}."
                );
            return code;
        }

        // InLiquidSwimDepth is not public, so it is bound once by reflection.
        private static readonly Func<Character, bool> InSwimDepth =
            (Func<Character, bool>)(typeof(Character)
                .GetMethod(
                    "InLiquidSwimDepth",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    Type.EmptyTypes,
                    null
                ) ?? throw new MissingMethodException("Character", "InLiquidSwimDepth"))
                .CreateDelegate(typeof(Func<Character, bool>));
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage", new Type[] { typeof(long), typeof(HitData) })]
    internal static class AdminMoonGravityFallDamagePatch
    {
        // Returning false skips RPC_Damage only when all of these hold: moon gravity is on, the
        // hit is a non-null fall hit, and the target is the local, owning player. Example: a fall
        // hit on another player, or any non-fall hit on the local player, runs the original.
        internal static bool Prefix(Character __instance, HitData hit)
        {
            return !AdminActions.MoonGravity ||
                hit == null ||
                hit.m_hitType != HitData.HitType.Fall ||
                __instance == null ||
                __instance != Player.m_localPlayer ||
                !__instance.IsOwner();
        }
    }
}
