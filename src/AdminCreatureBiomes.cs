/*
 * Supplies the fixed starting data for creature biome tagging, plus the entry type and biome enum
 * the catalog produces. Memberships maps a prefab name to an OR of Heightmap.Biome flags.
 * GetCreatures copies this map and ORs in masks found at runtime, so creatures that no live
 * spawner lists still get a biome here. Each AdminCreatureInfo is one creature in one biome, and
 * AdminCreatureBiome is the biome choice the creature filter uses.
 */
using System.Collections.Generic;

namespace ValheimAdminTool;

internal static class AdminCreatureBiomes
{
    /// <summary>
    /// Keys are matched against prefab names with the default ordinal, case-sensitive comparer, so
    /// "gd_king" must stay lowercase to match. A multi-flag value such as Fish12's Mistlands|Ocean
    /// makes GetCreatures emit one entry for each flag that has a same-named AdminCreatureBiome
    /// value. The field is readonly but the dictionary itself can still be changed, which is why
    /// the catalog reads it through a copy. Runtime spawn data can only add biomes to these entries
    /// and never removes any.
    /// </summary>
    internal static readonly Dictionary<string, Heightmap.Biome> Memberships = new Dictionary<string, Heightmap.Biome>
    {
        ["Abomination"] = Heightmap.Biome.Swamp,
        ["AshCrow"] = Heightmap.Biome.AshLands,
        ["Asksvin"] = Heightmap.Biome.AshLands,
        ["Asksvin_hatchling"] = Heightmap.Biome.AshLands,
        ["Barka"] = Heightmap.Biome.DeepNorth,
        ["Bat"] = Heightmap.Biome.Mountain,
        ["Bjorn"] = Heightmap.Biome.BlackForest,
        ["Bjorn_sleeping"] = Heightmap.Biome.BlackForest,
        ["Blob"] = Heightmap.Biome.Swamp,
        ["BlobElite"] = Heightmap.Biome.Swamp,
        ["BlobLava"] = Heightmap.Biome.AshLands,
        ["BlobMork"] = Heightmap.Biome.DeepNorth,
        ["BlobTar"] = Heightmap.Biome.Plains,
        ["Boar"] = Heightmap.Biome.Meadows,
        ["Boar_piggy"] = Heightmap.Biome.Meadows,
        ["BogWitchKvastur"] = Heightmap.Biome.Swamp,
        ["Bonemass"] = Heightmap.Biome.Swamp,
        ["BonemawSerpent"] = Heightmap.Biome.AshLands,
        ["Charred_Archer"] = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.AshLands,
        ["Charred_Melee"] = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.AshLands,
        ["Charred_Mage"] = Heightmap.Biome.AshLands,
        ["Charred_Melee_Dyrnwyn"] = Heightmap.Biome.AshLands,
        ["Charred_Twitcher"] = Heightmap.Biome.AshLands,
        ["Crow"] = Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest,
        ["Deathsquito"] = Heightmap.Biome.Plains,
        ["Deer"] = Heightmap.Biome.BlackForest | Heightmap.Biome.Meadows,
        ["Dragon"] = Heightmap.Biome.Mountain,
        ["Draugr"] = Heightmap.Biome.Mountain | Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.Meadows,
        ["Draugr_Elite"] = Heightmap.Biome.Swamp | Heightmap.Biome.Meadows,
        ["Draugr_Ranged"] = Heightmap.Biome.Swamp | Heightmap.Biome.Meadows,
        ["Dverger"] = Heightmap.Biome.Mistlands,
        ["DvergerAshlands"] = Heightmap.Biome.AshLands,
        ["DvergerDeepNorth"] = Heightmap.Biome.DeepNorth,
        ["DvergerMage"] = Heightmap.Biome.Mistlands,
        ["Eikthyr"] = Heightmap.Biome.Meadows,
        ["Elaking"] = Heightmap.Biome.DeepNorth,
        ["ElakingLantern"] = Heightmap.Biome.DeepNorth,
        ["ElakingMole"] = Heightmap.Biome.DeepNorth,
        ["Fader"] = Heightmap.Biome.AshLands,
        ["FallenValkyrie"] = Heightmap.Biome.AshLands,
        ["FallenWarrior"] = Heightmap.Biome.DeepNorth,
        ["Fenring"] = Heightmap.Biome.Mountain,
        ["Fenring_Cultist"] = Heightmap.Biome.Mountain,
        ["Fenring_Cultist_Hildir"] = Heightmap.Biome.Mountain,
        ["Fish1"] = Heightmap.Biome.BlackForest | Heightmap.Biome.Meadows | Heightmap.Biome.Plains,
        ["Fish10"] = Heightmap.Biome.DeepNorth,
        ["Fish11"] = Heightmap.Biome.AshLands,
        ["Fish12"] = Heightmap.Biome.Mistlands | Heightmap.Biome.Ocean,
        ["Fish2"] = Heightmap.Biome.BlackForest | Heightmap.Biome.Meadows | Heightmap.Biome.Plains,
        ["Fish3"] = Heightmap.Biome.Ocean,
        ["Fish4_cave"] = Heightmap.Biome.Mountain,
        ["Fish5"] = Heightmap.Biome.BlackForest,
        ["Fish6"] = Heightmap.Biome.Swamp,
        ["Fish7"] = Heightmap.Biome.Plains,
        ["Fish8"] = Heightmap.Biome.Ocean,
        ["Fish9"] = Heightmap.Biome.Mistlands,
        ["FrozenKing"] = Heightmap.Biome.DeepNorth,
        ["Ghost"] = Heightmap.Biome.BlackForest,
        ["Gjall"] = Heightmap.Biome.Mistlands,
        ["Goblin"] = Heightmap.Biome.Plains | Heightmap.Biome.BlackForest | Heightmap.Biome.Mountain | Heightmap.Biome.Meadows,
        ["GoblinArcher"] = Heightmap.Biome.Plains,
        ["GoblinBrute"] = Heightmap.Biome.Plains,
        ["GoblinBruteBros"] = Heightmap.Biome.Plains,
        ["GoblinDeepNorth"] = Heightmap.Biome.DeepNorth,
        ["GoblinKing"] = Heightmap.Biome.Plains,
        ["GoblinShaman"] = Heightmap.Biome.Plains,
        ["Greydwarf"] = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest,
        ["Greydwarf_Elite"] = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest,
        ["Greydwarf_Frozen"] = Heightmap.Biome.DeepNorth,
        ["Greydwarf_Shaman"] = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest,
        ["Greydwarf_Shaman_Frozen"] = Heightmap.Biome.DeepNorth,
        ["Greyling"] = Heightmap.Biome.Meadows,
        ["Hare"] = Heightmap.Biome.Mistlands,
        ["Hatchling"] = Heightmap.Biome.Mountain,
        ["JotunWarrior"] = Heightmap.Biome.DeepNorth,
        ["JotunWarriorDualWield"] = Heightmap.Biome.DeepNorth,
        ["JotunWitch"] = Heightmap.Biome.DeepNorth,
        ["Leech"] = Heightmap.Biome.Swamp,
        ["Leviathan"] = Heightmap.Biome.Ocean,
        ["LeviathanLava"] = Heightmap.Biome.AshLands,
        ["Lox"] = Heightmap.Biome.Plains,
        ["Lox_Calf"] = Heightmap.Biome.Plains,
        ["Moose"] = Heightmap.Biome.DeepNorth,
        ["Moose_calf"] = Heightmap.Biome.DeepNorth,
        ["Morgen"] = Heightmap.Biome.AshLands,
        ["Morgen_NonSleeping"] = Heightmap.Biome.AshLands,
        ["Neck"] = Heightmap.Biome.Meadows,
        ["Seagal"] = Heightmap.Biome.Ocean | Heightmap.Biome.Meadows | Heightmap.Biome.Plains | Heightmap.Biome.BlackForest,
        ["Seal"] = Heightmap.Biome.DeepNorth,
        ["Seal_Pup"] = Heightmap.Biome.DeepNorth,
        ["Seeker"] = Heightmap.Biome.Mistlands | Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains,
        ["SeekerBrood"] = Heightmap.Biome.Mistlands,
        ["SeekerBrute"] = Heightmap.Biome.Mistlands,
        ["SeekerQueen"] = Heightmap.Biome.Mistlands,
        ["Serpent"] = Heightmap.Biome.Ocean,
        ["ShadowPerson"] = Heightmap.Biome.DeepNorth,
        ["Skeleton"] = Heightmap.Biome.Mountain | Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.Meadows,
        ["Skeleton_DeepNorth"] = Heightmap.Biome.DeepNorth,
        ["Skeleton_Hildir"] = Heightmap.Biome.BlackForest,
        ["Skeleton_Meadows_noarcher"] = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest,
        ["Skeleton_Mountains"] = Heightmap.Biome.Mountain,
        ["Skeleton_Poison"] = Heightmap.Biome.BlackForest,
        ["Skeleton_Swamps"] = Heightmap.Biome.Swamp,
        ["StoneGolem"] = Heightmap.Biome.Mountain,
        ["Surtling"] = Heightmap.Biome.Swamp,
        ["Tick"] = Heightmap.Biome.Mistlands,
        ["Troll"] = Heightmap.Biome.BlackForest,
        ["TrollFrost"] = Heightmap.Biome.DeepNorth,
        ["Ulv"] = Heightmap.Biome.Mountain,
        ["Unbjorn"] = Heightmap.Biome.Plains,
        ["Volture"] = Heightmap.Biome.AshLands,
        ["Wolf"] = Heightmap.Biome.Mountain,
        ["Wolf_cub"] = Heightmap.Biome.Mountain,
        ["Wraith"] = Heightmap.Biome.Swamp,
        ["Writhan"] = Heightmap.Biome.Swamp,
        ["gd_king"] = Heightmap.Biome.BlackForest,
    };
}

/// <summary>
/// Immutable entry that pairs a prefab with one biome. A prefab spawning in several biomes yields
/// several instances with the same PrefabName, which the filters collapse by grouping.
/// </summary>
internal sealed class AdminCreatureInfo
{
    public AdminCreatureInfo(string prefabName, string displayName, AdminCreatureBiome biome, bool canSpawnTamed) { PrefabName = prefabName; DisplayName = displayName; Biome = biome; CanSpawnTamed = canSpawnTamed; }
    /// <summary>
    /// The exact prefab name from ZNetScene, and the key used for lookups and for deduplication.
    /// </summary>
    public string PrefabName { get; }
    /// <summary>
    /// The localized creature name, or the prefab name when no localized text exists.
    /// </summary>
    public string DisplayName { get; }
    /// <summary>
    /// The single biome this entry is listed under; it is Other when no mapped biome matched.
    /// </summary>
    public AdminCreatureBiome Biome { get; }
    /// <summary>
    /// True when the prefab has a Tameable component.
    /// </summary>
    public bool CanSpawnTamed { get; }
}

/// <summary>
/// GetCreatures parses each name here against Heightmap.Biome, ignoring case. A new value only ever
/// gets creatures if its name matches a Heightmap.Biome member. All is the filter's show-everything
/// choice and is never assigned to a creature. Other is the fallback for creatures with no matched
/// biome.
/// </summary>
internal enum AdminCreatureBiome { All, Meadows, BlackForest, Ocean, Swamp, Mountain, Plains, Mistlands, Ashlands, DeepNorth, Other }
