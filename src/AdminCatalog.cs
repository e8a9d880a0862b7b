/*
 * Builds the lists the admin UI shows: localized names, skill types, and creature prefabs tagged
 * by biome, along with their search filters. GetCreatures starts from the fixed membership table.
 * It ORs in biome masks found on live spawn systems, on the zone control prefab's spawn systems
 * and on enabled alternate biomes. It then scans each non-player prefab in ZNetScene that carries
 * a creature, fish, bird or leviathan component, emitting one entry per matching biome or a single
 * Other entry. The two filter methods ignore the category or biome whenever a query is typed, and
 * keep one entry per prefab name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace ValheimAdminTool;

internal static class AdminCatalog
{
    public static string DisplayName(string token, string fallback)
    {
        string value = Localization.instance != null ? Localization.instance.Localize(token) : token;
        // Localize hands back a blank string or the unresolved "$token" when it has no text for
        // the token, so either of those falls back to the given name.
        return string.IsNullOrWhiteSpace(value) || value.StartsWith("$") ? fallback : value;
    }

    public static List<Skills.SkillType> GetSkills()
    {
        Skills playerSkills = Player.m_localPlayer?.GetSkills();
        // The live player's skill list is used when a character exists; otherwise every enum value
        // is listed. The None and All pseudo-values are dropped in both cases.
        return (playerSkills != null
            ? playerSkills.m_skills.Select(def => def.m_skill)
            : Enum.GetValues(typeof(Skills.SkillType)).Cast<Skills.SkillType>())
            .Where(type => type != Skills.SkillType.None && type != Skills.SkillType.All)
            .Distinct().ToList();
    }

    public static string SkillName(Skills.SkillType type)
    {
        // For SkillType "WoodCutting" this tries "$skill_woodcutting" and falls back to "Wood
        // Cutting", made by splitting at each lower-to-upper case change.
        return DisplayName("$skill_" + type.ToString().ToLowerInvariant(), Regex.Replace(type.ToString(), "([a-z])([A-Z])", "$1 $2"));
    }

    public static List<AdminCreatureInfo> GetCreatures()
    {
        if (ZNetScene.instance == null)
            return new List<AdminCreatureInfo>();

        // Copied so the runtime masks merged below never change the shared static table.
        Dictionary<string, Heightmap.Biome> memberships = new Dictionary<string, Heightmap.Biome>(AdminCreatureBiomes.Memberships);
        IEnumerable<SpawnSystem> systems = UnityEngine.Object.FindObjectsByType<SpawnSystem>(FindObjectsSortMode.None);
        if (ZoneSystem.instance != null && ZoneSystem.instance.m_zoneCtrlPrefab != null)
            systems = systems.Concat(ZoneSystem.instance.m_zoneCtrlPrefab.GetComponents<SpawnSystem>());

        // Distinct stops a spawn list that is shared by several spawn systems from being walked
        // twice.
        foreach (SpawnSystemList list in systems.SelectMany(system => system.m_spawnLists).Distinct())
            foreach (SpawnSystem.SpawnData spawn in list.m_spawners)
                AddSpawn(spawn, spawn.m_biome, memberships);

        foreach (AltBiome alternate in AltBiomeList.m_altBiomes.Where(alt => alt.m_enabled))
            foreach (SpawnSystem.SpawnData spawn in alternate.m_spawn)
                AddSpawn(spawn, spawn.m_biome & alternate.m_biome, memberships);

        List<AdminCreatureInfo> result = new List<AdminCreatureInfo>();
        foreach (GameObject prefab in ZNetScene.instance.GetPrefabNames()
            .Select(name => ZNetScene.instance.GetPrefab(name))
            .Where(item => item != null && item.GetComponent<Player>() == null)
            .Distinct())
        {
            Character creature = prefab.GetComponent<Character>();
            Fish fish = prefab.GetComponent<Fish>();
            // Prefabs without any of these four components are not creatures for this list.
            if (creature == null && fish == null && prefab.GetComponent<RandomFlyingBird>() == null && prefab.GetComponent<Leviathan>() == null)
                continue;
            string display = DisplayName(creature != null ? creature.m_name : fish != null ? fish.m_name : "", prefab.name);
            bool canSpawnTamed = prefab.GetComponent<Tameable>() != null;
            memberships.TryGetValue(prefab.name, out Heightmap.Biome biomes);
            bool added = false;
            // Each enum name is parsed case-insensitively against Heightmap.Biome, so Ashlands
            // matches AshLands. A Deer mask of BlackForest|Meadows gives two entries, one per
            // biome.
            foreach (AdminCreatureBiome biome in Enum.GetValues(typeof(AdminCreatureBiome)))
                if (Enum.TryParse(biome.ToString(), true, out Heightmap.Biome mask) && biome != AdminCreatureBiome.All && (biomes & mask) != 0)
                {
                    result.Add(new AdminCreatureInfo(prefab.name, display, biome, canSpawnTamed));
                    added = true;
                }
            if (!added)
                result.Add(new AdminCreatureInfo(prefab.name, display, AdminCreatureBiome.Other, canSpawnTamed));
        }
        // Sorting by prefab name second keeps creatures that share a display name in a stable
        // order.
        return result.OrderBy(creature => creature.DisplayName).ThenBy(creature => creature.PrefabName).ToList();
    }

    private static void AddSpawn(SpawnSystem.SpawnData spawn, Heightmap.Biome mask, Dictionary<string, Heightmap.Biome> memberships)
    {
        // Spawns whose mask covers every biome (All, or all bits set as -1) are skipped, because
        // they would tag the creature with every biome.
        if (!spawn.m_enabled || spawn.m_devDisabled || spawn.m_prefab == null || mask == Heightmap.Biome.All || (int)mask == -1) return;
        // Each top-level spawn gets a fresh visited set, so a prefab reached through separate
        // spawns still picks up each spawn's mask.
        AddSpawnPrefab(spawn.m_prefab, mask, memberships, new HashSet<GameObject>());
    }
    private static void AddSpawnPrefab(GameObject prefab, Heightmap.Biome mask, Dictionary<string, Heightmap.Biome> memberships, HashSet<GameObject> visited)
    {
        // The visited set stops prefabs that nest spawners pointing back at each other from
        // recursing without end.
        if (prefab == null || !visited.Add(prefab)) return;
        memberships.TryGetValue(prefab.name, out Heightmap.Biome existing);
        memberships[prefab.name] = existing | mask;
        // A spawner prefab passes its mask on to the creatures its child CreatureSpawner and
        // SpawnArea components produce. Area entries with zero weight never spawn and are skipped.
        foreach (CreatureSpawner spawner in prefab.GetComponentsInChildren<CreatureSpawner>(true))
            AddSpawnPrefab(spawner.m_creaturePrefab, mask, memberships, visited);
        foreach (SpawnArea area in prefab.GetComponentsInChildren<SpawnArea>(true))
            foreach (SpawnArea.SpawnData entry in area.m_prefabs.Where(entry => entry.m_weight > 0f))
                AddSpawnPrefab(entry.m_prefab, mask, memberships, visited);
    }

    public static List<AdminItemInfo> FilterItems(IEnumerable<AdminItemInfo> items, AdminItemCategory category, string query)
    {
        string search = query.Trim();
        // With a query, matching runs across every category. Grouping by prefab name keeps the
        // first item per prefab.
        return items.Where(item => search.Length == 0 ? item.Category == category : Matches(item.DisplayName, item.PrefabName, search))
            .GroupBy(item => item.PrefabName).Select(group => group.First()).ToList();
    }

    public static List<AdminCreatureInfo> FilterCreatures(IEnumerable<AdminCreatureInfo> creatures, AdminCreatureBiome biome, string query)
    {
        string search = query.Trim();
        // Creatures appear once per biome, so without grouping a search or the All biome would
        // list a creature like Deer twice.
        return creatures
            .Where(creature => search.Length == 0
                ? biome == AdminCreatureBiome.All || creature.Biome == biome
                : Matches(creature.DisplayName, creature.PrefabName, search))
            .GroupBy(creature => creature.PrefabName).Select(group => group.First()).ToList();
    }

    private static bool Matches(string displayName, string prefabName, string search)
    {
        // Case-insensitive substring match on either name, so "troll" finds both "Troll" and
        // "TrollFrost".
        return displayName.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
            || prefabName.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
