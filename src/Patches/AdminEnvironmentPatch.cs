using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValheimAdminTool.Patches
{
    // The menu is a local editor.  EnvMan keeps its private overrides while
    // inactive, and the host's clock advances independently during the short
    // render frame; expose the selected values only for this frame.
    [HarmonyPatch(typeof(EnvMan), "FixedUpdate")]
    internal static class AdminEnvironmentViewPatch
    {
        private struct Previous
        {
            internal bool TimeEnabled;
            internal float Time;
            internal string Weather;
        }

        /// <summary>
        /// The debug fields are snapshotted before any override, so the finalizer can put back
        /// exactly what EnvMan had. A zero-length weather leaves m_debugEnv as it was.
        /// </summary>
        private static void Prefix(EnvMan __instance, out Previous __state)
        {
            __state = new Previous
            {
                TimeEnabled = __instance.m_debugTimeOfDay,
                Time = __instance.m_debugTime,
                Weather = __instance.m_debugEnv,
            };
            if (AdminEnvironment.LocalTimeActive)
            {
                __instance.m_debugTimeOfDay = true;
                __instance.m_debugTime = AdminEnvironment.LocalDayFraction;
            }
            string weather = AdminEnvironment.EffectiveWeather;
            if (weather.Length != 0) __instance.m_debugEnv = weather;
        }

        /// <summary>
        /// A finalizer runs even when FixedUpdate throws, so the overrides never outlive this
        /// frame.
        /// </summary>
        private static void Finalizer(EnvMan __instance, Previous __state)
        {
            __instance.m_debugTimeOfDay = __state.TimeEnabled;
            __instance.m_debugTime = __state.Time;
            __instance.m_debugEnv = __state.Weather;
        }
    }

    // While the clock is frozen, its advance is stopped and sleep's time skip
    // is not run.
    [HarmonyPatch(typeof(ZNet), "UpdateNetTime")]
    internal static class AdminEnvironmentClockPatch
    {
        private static void Prefix(ref float dt)
        {
            // A zero step stops the clock for this update only. The stored time is not touched.
            if (AdminEnvironmentNetwork.TimeFrozen) dt = 0f;
        }
    }

    [HarmonyPatch(typeof(EnvMan), "UpdateTimeSkip")]
    internal static class AdminEnvironmentSleepPatch
    {
        private static bool Prefix()
        {
            // Returning false skips UpdateTimeSkip entirely while frozen.
            return !AdminEnvironmentNetwork.TimeFrozen;
        }
    }
}
