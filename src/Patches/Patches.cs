/*
 * Harmony patches for Build Everywhere and the native debug toggles. The two transpilers put a
 * load of the player and a call to CheckNoBuildZone after the call to
 * Location.IsInsideNoBuildLocation in Player.RemovePiece and Player.PlacePiece, so the check's
 * result is passed through that method before the game uses it. The removal patch leaves the
 * method unchanged and warns once if the check is not found exactly once, while the placement
 * patch throws. Two postfixes hand the results of the native fly and no-placement-cost toggles to
 * AdminActions.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
namespace ValheimAdminTool.Patches
{
    [HarmonyPatch(typeof(Player), "RemovePiece")]
    internal static class AdminBuildEverywhereRemovalPatch
    {
        /// <summary>
        /// Static, so the warning is logged once even if the patch is applied again.
        /// </summary>
        private static bool warned;

        /// <summary>
        /// Takes the check's result already on the stack plus the player loaded by ldarg.0.
        /// Example: blocked is true, the player is the owning local player and BuildEverywhere is
        /// on, so it returns false; an unblocked result stays false in every case.
        /// </summary>
        internal static bool CheckNoBuildZone(bool blocked, Player player)
            => blocked &&
               (player == null || player != Player.m_localPlayer || !player.IsOwner() || !AdminActions.BuildEverywhere);

        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo? check = typeof(Location).GetMethod(
                nameof(Location.IsInsideNoBuildLocation),
                BindingFlags.Static | BindingFlags.Public);
            MethodInfo? bypass = typeof(AdminBuildEverywhereRemovalPatch).GetMethod(
                nameof(CheckNoBuildZone),
                BindingFlags.Static | BindingFlags.NonPublic);
            List<CodeInstruction> code = instructions.ToList();
            // A null lookup counts as zero matches, which takes the skip path below.
            int count = check == null
                ? 0
                : code.Count(instruction => instruction.Calls(check));
            if (count != 1)
            {
                if (!warned)
                {
                    warned = true;
                    Plugin.Instance?.Log.LogWarning(
                        "VAT: Build everywhere hammer-removal support skipped: expected one no-build-zone check in "
                        + $"Player.RemovePiece; found {count}. The existing method is left unchanged. Another mod "
                        + "or a game update may have changed it.");
                }

                return code;
            }

            // The bypass call becomes the last of the three instructions, so an
            // end-of-exception-block marker on the original call is moved onto it and the inserted
            // instructions stay inside that block.
            int index = code.FindIndex(instruction => instruction.Calls(check));
            var call = new CodeInstruction(OpCodes.Call, bypass);
            call.blocks.AddRange(code[index].blocks
                .Where(block => block.blockType == ExceptionBlockType.EndExceptionBlock));
            code[index] = new CodeInstruction(code[index]);
            code[index].blocks.RemoveAll(block => block.blockType == ExceptionBlockType.EndExceptionBlock);
            code.InsertRange(index + 1, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                call
            });
            return code;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
    internal static class AdminBuildEverywherePlacementPatch
    {
        /// <summary>
        /// The placing side of Build Everywhere: this (ldarg.0) and a call to the removal patch's
        /// CheckNoBuildZone follow the one no-build check; another count throws.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo check = AccessTools.Method(typeof(Location), nameof(Location.IsInsideNoBuildLocation));
            MethodInfo bypass = AccessTools.Method(typeof(AdminBuildEverywhereRemovalPatch), nameof(AdminBuildEverywhereRemovalPatch.CheckNoBuildZone));
            int count = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                if (!instruction.Calls(check)) continue;
                count++;
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Call, bypass);
            }
            // Because this is an iterator, the throw happens only after every instruction has been
            // yielded, when the caller finishes enumerating.
            if (count != 1)
                throw new System.InvalidOperationException($"VAT: expected one no-build-zone check in Player.PlacePiece; found {count}.");
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ToggleDebugFly))]
    internal static class AdminDebugFlyPatch
    {
        /// <summary>
        /// __result is the value the native toggle returned.
        /// </summary>
        internal static void Postfix(Player __instance, bool __result)
        {
            AdminActions.TrackNativeDebugFly(__instance, __result);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ToggleNoPlacementCost))]
    internal static class AdminDebugBuildPatch
    {
        internal static void Postfix(Player __instance, bool __result)
        {
            AdminActions.TrackNativeDebugBuild(__instance, __result);
        }
    }
}
