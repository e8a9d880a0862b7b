/*
 * Builds a name-sorted list of the crafting stations the game knows about, taking stations found
 * on prefabs (inactive children included) and the crafting and repair stations named by enabled
 * recipes. Stations are grouped by their m_name with ordinal comparison, so variants collapse into
 * one entry built from the first station in each group. Each entry's level is the larger of one
 * plus the number of distinct extensions attached to that name and the highest station level any
 * recipe using it asks for. An empty list is returned until both ZNetScene and ObjectDB exist.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace ValheimAdminTool {
    /// Collapses prefab and recipe variants by workbench name. Recipe levels use the best craftable result quality.
    internal static class AdminWorkbenchCatalog {
        internal static List<AdminWorkbenchInfo> GetStations() {
            if (ZNetScene.instance == null || ObjectDB.instance == null) return new List<AdminWorkbenchInfo>();
            // Distinct removes a prefab returned for more than one name, so its components are
            // scanned once.
            GameObject[] prefabs = ZNetScene.instance.GetPrefabNames().Select(ZNetScene.instance.GetPrefab).Where(prefab => prefab != null).Distinct().ToArray();
            Recipe[] recipes = ObjectDB.instance.m_recipes.Where(recipe => recipe != null && recipe.m_enabled).ToArray();
            // Recipe stations can be null; OfType below drops null references and the Where also
            // rejects destroyed Unity objects.
            IEnumerable<CraftingStation> stations = prefabs.SelectMany(prefab => prefab.GetComponentsInChildren<CraftingStation>(true))
                .Concat(recipes.SelectMany(recipe => new[] { recipe.m_craftingStation, recipe.m_repairStation }));
            StationExtension[] extensions = prefabs.SelectMany(prefab => prefab.GetComponentsInChildren<StationExtension>(true)).ToArray();
            return stations.OfType<CraftingStation>().Where(station => station != null && !string.IsNullOrWhiteSpace(station.m_name)).GroupBy(station => station.m_name, StringComparer.Ordinal)
                .Select(group => {
                    CraftingStation station = group.First();
                    // Extensions are matched by station name and counted by piece name, falling
                    // back to the object name, so two extension prefabs sharing a piece name add
                    // only one level; two distinct names give a base level of 3.
                    int attached = extensions.Where(extension => extension.m_craftingStation != null && extension.m_craftingStation.m_name == station.m_name)
                        .Select(extension => extension.GetComponent<Piece>()?.m_name ?? extension.name).Distinct(StringComparer.Ordinal).Count();
                    // The quality passed is the item's max quality clamped to 1..100, so a max of
                    // 0 asks at quality 1; with no matching recipe DefaultIfEmpty makes the level
                    // 1.
                    int recipeLevel = recipes.Where(recipe => recipe.m_item != null && ((recipe.m_craftingStation != null && recipe.m_craftingStation.m_name == station.m_name)
                        || (recipe.m_repairStation != null && recipe.m_repairStation.m_name == station.m_name)))
                        .Select(recipe => recipe.GetRequiredStationLevel(Math.Max(1, Math.Min(100, recipe.m_item.m_itemData.m_shared.m_maxQuality)))).DefaultIfEmpty(1).Max();
                    // Example: two attached extensions and a highest recipe level of 5 give max(3,
                    // 5) = 5.
                    return new AdminWorkbenchInfo(station, Math.Max(1 + attached, recipeLevel));
                })
                .OrderBy(info => info.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
    }
}
