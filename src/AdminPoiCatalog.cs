/*
 * Decides which location prefabs count as points of interest, and filters and merges raw location
 * lists. Names maps each supported boss and trader prefab to a display key or label. Read pulls
 * matching entries with finite positions from a zone system. Reconcile overlays the exact icon
 * positions the game has loaded onto such a list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAdminTool
{
    /// <summary>
    /// Immutable record of one location: prefab name, world position, and whether the game has
    /// placed it.
    /// </summary>
    internal sealed class AdminPoiLocation
    {
        internal readonly string Prefab;
        internal readonly Vector3 Position;
        internal readonly bool Placed;

        internal AdminPoiLocation(string prefab, Vector3 position, bool placed)
        {
            Prefab = prefab;
            Position = position;
            Placed = placed;
        }
    }

    internal static class AdminPoiCatalog
    {
        private static readonly Dictionary<string, string> Names = new(StringComparer.Ordinal)
        {
            ["Eikthyrnir"] = "$enemy_eikthyr",
            ["GDKing"] = "$enemy_gdking",
            ["Bonemass"] = "$enemy_bonemass",
            ["Dragonqueen"] = "$enemy_dragon",
            ["GoblinKing"] = "$enemy_goblinking",
            ["Mistlands_DvergrBossEntrance1"] = "$enemy_seekerqueen",
            ["FaderLocation"] = "$enemy_fader",
            ["DN_Bossroom"] = "Deep North boss",
            ["Vendor_BlackForest"] = "Haldor",
            ["Hildir_camp"] = "Hildir",
            ["BogWitch_Camp"] = "Bog Witch"
        };

        /// <summary>
        /// Ordinal lookup, so prefab names must match case exactly; null is rejected.
        /// </summary>
        internal static bool Recognized(string name) => name != null && Names.ContainsKey(name);

        /// <summary>
        /// Exactly three trader prefabs; every other recognized name is treated as a boss.
        /// </summary>
        internal static bool Trader(string name) => name == "Vendor_BlackForest" || name == "Hildir_camp" || name == "BogWitch_Camp";

        /// <summary>
        /// An unknown prefab falls back to its own name.
        /// </summary>
        internal static string Name(string prefab) => Names.TryGetValue(prefab, out var name) ? name : prefab;

        /// <summary>
        /// Rejects NaN and infinite coordinates, whether they come from the game or from data read
        /// over the network.
        /// </summary>
        internal static bool Finite(Vector3 p) => !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z) &&
            !float.IsInfinity(p.x) && !float.IsInfinity(p.y) && !float.IsInfinity(p.z);

        internal static List<AdminPoiLocation> Read(ZoneSystem zones) => zones.GetLocationList()
            .Where(location => location.m_location != null && Recognized(location.m_location.m_prefabName) && Finite(location.m_position))
            .Select(location => new AdminPoiLocation(location.m_location.m_prefabName, location.m_position, location.m_placed))
            .ToList();

        /// <summary>
        /// Icon results replace list entries. For a trader, every listed entry of that prefab is
        /// removed before its icons are added, so only icon positions remain. For a boss, only
        /// entries within squared distance 1 of an icon are replaced. Example: a boss listed at
        /// (100,0,200) with an icon at (100.5,0,200) gives squared distance 0.25, leaving one
        /// placed entry at the icon position.
        /// </summary>
        internal static List<AdminPoiLocation> Reconcile(IEnumerable<AdminPoiLocation> locations, IDictionary<Vector3, string> known)
        {
            var final = locations.Where(p => Recognized(p.Prefab) && Finite(p.Position)).ToList();
            // Prefer exact icon loader results. If a trader placed two camps,
            // keep both instead of discarding one by name.
            foreach (var group in known.Where(p => Recognized(p.Value) && Finite(p.Key))
                .GroupBy(p => p.Value))
            {
                if (Trader(group.Key))
                    final.RemoveAll(p => p.Prefab == group.Key);
                foreach (var icon in group)
                {
                    final.RemoveAll(p => p.Prefab == icon.Value && (p.Position - icon.Key).sqrMagnitude < 1f);
                    final.Add(new AdminPoiLocation(icon.Value, icon.Key, true));
                }
            }
            // Prefabs of traders with at least one placed entry. The final grouping by prefab and
            // exact position then drops exact duplicates.
            var selected = new HashSet<string>(final.Where(p => Trader(p.Prefab) && p.Placed).Select(p => p.Prefab));
            // A seed-only trader is just a possible spawn. Once a placed
            // instance of that exact trader exists, hide the unplaced estimate
            // while retaining duplicate camps and unrelated placed outliers.
            return final.Where(p => !selected.Contains(p.Prefab) || p.Placed)
                .GroupBy(p => (p.Prefab, p.Position))
                .Select(g => g.First())
                .ToList();
        }
    }
}
