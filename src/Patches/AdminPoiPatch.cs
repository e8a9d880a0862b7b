/*
 * Skips ZoneSystem's Awake, Start and OnDestroy for any instance AdminPoiPrediction.Private
 * reports as private, so such an instance never runs that lifecycle code. After each UpdatePins,
 * minimap pins are recolored through AdminPoi.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimAdminTool.Patches
{
    [HarmonyPatch(typeof(ZoneSystem), "Awake")] internal static class AdminPoiPrivateAwakePatch
    {
        private static bool Prefix(ZoneSystem __instance) { return !AdminPoiPrediction.Private(__instance); }
    }
    [HarmonyPatch(typeof(ZoneSystem), "Start")] internal static class AdminPoiPrivateStartPatch
    {
        private static bool Prefix(ZoneSystem __instance) { return !AdminPoiPrediction.Private(__instance); }
    }
    [HarmonyPatch(typeof(ZoneSystem), "OnDestroy")] internal static class AdminPoiPrivateDestroyPatch
    {
        private static bool Prefix(ZoneSystem __instance) { return !AdminPoiPrediction.Private(__instance); }
    }
    [HarmonyPatch(typeof(Minimap), "UpdatePins")] internal static class AdminPoiPinColorPatch
    {
        private static void Postfix(Minimap __instance) { AdminPoi.ColorPins(__instance); }
    }
}
