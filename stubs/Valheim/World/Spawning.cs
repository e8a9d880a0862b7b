// Stand-in for the game's creature spawning data: SpawnSystem, SpawnSystemList, CreatureSpawner, SpawnArea, AltBiome(List); plus namespace Splatform.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Splatform
{
    // Stand-in for the game's platform layer: only the name of the running platform.
    public static class PlatformManager { public static string Name = "StandIn"; }
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

// The zone controller's spawner: lists of creatures per biome; while a player is in its zone, the owner keeps up to
// m_maxSpawned of each in the zone (checked every 10 s).
public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public bool m_enabled = true, m_devDisabled;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public int m_maxSpawned = 1;
        public float m_spawnChance = 100f, m_spawnDistance = 20f;
    }

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    public float m_lastSpawn;
    ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); }

    void Update()
    {
        if (m_nview == null || m_nview.GetZDO() == null || !m_nview.IsOwner() || Time.time - m_lastSpawn < 10f) return;
        m_lastSpawn = Time.time;
        var zone = ZoneSystem.GetZone(transform.position);
        if (!Player.GetAllPlayers().Any(p => p != null && ZoneSystem.GetZone(p.transform.position) == zone)) return;
        var biome = Heightmap.FindBiome(transform.position);
        foreach (var data in m_spawnLists.Where(l => l != null).SelectMany(l => l.m_spawners))
        {
            if (!data.m_enabled || data.m_devDisabled || data.m_prefab == null || (data.m_biome & biome) == 0) continue;
            int near = Character.GetAllCharacters().Count(c => c != null && c.gameObject.name.StartsWith(data.m_prefab.name) && ZoneSystem.GetZone(c.transform.position) == zone);
            if (near >= data.m_maxSpawned || Random.Range(0f, 100f) > data.m_spawnChance) continue;
            var p = transform.position + new Vector3(Random.Range(-1f, 1f), 0f, Random.Range(-1f, 1f)) * data.m_spawnDistance;
            p.y = Heightmap.GetBaseHeight(p.x, p.z);
            Instantiate(data.m_prefab, p, Quaternion.identity);
        }
    }
}

// Spawns its creature once; the ZDO remembers that it did.
public class CreatureSpawner : MonoBehaviour
{
    public static readonly int s_spawnedHash = "spawned".GetStableHashCode();
    public GameObject m_creaturePrefab;
    ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); }

    void Update()
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null || !m_nview.IsOwner() || zdo.GetBool(s_spawnedHash, false) || m_creaturePrefab == null) return;
        zdo.Set(s_spawnedHash, true);
        Spawn();
    }

    public GameObject Spawn() => m_creaturePrefab != null ? Instantiate(m_creaturePrefab, transform.position, transform.rotation) : null;
}

// A spawner nest (e.g. a greydwarf nest): weighted prefabs spawned around it.
public class SpawnArea : MonoBehaviour
{
    public class SpawnData { public GameObject m_prefab; public float m_weight = 1f; }
    public List<SpawnData> m_prefabs = new List<SpawnData>();
}

public class AltBiome
{
    public Heightmap.Biome m_biome;
    public bool m_enabled;
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
}

public static class AltBiomeList
{
    public static List<AltBiome> m_altBiomes = new List<AltBiome>();
}
