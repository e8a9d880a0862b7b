using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimAdminTool.Patches
{
    [HarmonyPatch(typeof(EnvMan), "SetTargetWind")]
    internal static class EnvManSetTargetWindPatch
    {
        private const float SpeedHackFactor = 3f;

        /// <summary>
        /// Each raised ship's own sail force, kept for the restore.
        /// </summary>
        private static readonly Dictionary<Ship, float> SavedSailForces = new();

        /// <summary>
        /// With Wind in back the wind blows along the local ship's heading. With Speed hack the
        /// local ship's sail force is raised once.
        /// </summary>
        internal static void Prefix(ref Vector3 dir)
        {
            Ship ship = Ship.GetLocalShip();
            if (ship == null) return;
            if (AdminActions.EnableWindInBack) dir = ship.transform.forward;
            if (AdminActions.EnableShipSpeedHack && !SavedSailForces.ContainsKey(ship))
            {
                SavedSailForces[ship] = ship.m_sailForceFactor;
                ship.m_sailForceFactor *= SpeedHackFactor;
            }
        }

        internal static void RestoreAllShipForces()
        {
            // Ships destroyed meanwhile compare equal to null and are only forgotten.
            foreach (KeyValuePair<Ship, float> saved in SavedSailForces)
                if (saved.Key != null) saved.Key.m_sailForceFactor = saved.Value;
            SavedSailForces.Clear();
        }
    }
}
