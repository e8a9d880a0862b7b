// Stand-in for the game's ZoneSystem: 64 m zones loaded around players, seeded location and vegetation placement.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using SoftReferenceableAssets;
using UnityEngine;

namespace SoftReferenceableAssets
{
    // Stand-in for the game's soft asset reference: a prefab with its name.
    public class SoftReference<T> where T : UnityEngine.Object
    {
        public T Asset;
        public SoftReference(T asset) { Asset = asset; }
        public string Name => Asset != null ? Asset.name : "";
    }
}

public class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;
    public const int c_SectorHalfWidth = 256, c_SectorWidth = c_SectorHalfWidth * 2; // zones per side of the sector grid (ZDOMan.SectorWidth)

    public enum SpawnMode { Full, Client, Ghost }
    public struct SectorIndex { public uint Sector; }
    public class ClearArea { public Vector3 m_center; public float m_radius; public ClearArea(Vector3 p, float r) { m_center = p; m_radius = r; } }
    public class ZoneData { public GameObject m_root; public float m_ttl; }
    public struct LocationInstance { public ZoneLocation m_location; public Vector3 m_position; public bool m_placed; }

    public class ZoneLocation
    {
        public bool m_enable = true, m_prioritized, m_clearArea = true, m_iconAlways, m_iconPlaced;
        public string m_prefabName = "";
        public SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.All;
        public int m_quantity = 1;
        public float m_exteriorRadius = 20f, m_minDistance, m_maxDistance = 4000f;
        public ZoneLocation Clone() => (ZoneLocation)MemberwiseClone();
    }

    public class ZoneVegetation
    {
        public GameObject m_prefab;
        public bool m_enable = true;
        public Heightmap.Biome m_biome = Heightmap.Biome.All;
        public float m_min = 1f, m_max = 3f;
        public ZoneVegetation Clone() => (ZoneVegetation)MemberwiseClone();
    }

    public static ZoneSystem instance;
    public float m_zoneSize = c_ZoneSize, m_waterLevel = 30f, m_timeSlicedGenerationTimeBudget = 0.01f;
    public int m_activeArea = 2;
    public float m_zoneTTL = 4f;
    public GameObject m_zonePrefab, m_zoneCtrlPrefab;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public Dictionary<Vector2s, ZoneData> m_zones = new Dictionary<Vector2s, ZoneData>();
    public HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    public HashSet<Vector2s> m_pokedZones = new HashSet<Vector2s>();
    public List<ClearArea> m_tempClearAreas = new List<ClearArea>();
    public List<GameObject> m_tempSpawnedObjects = new List<GameObject>();
    public Dictionary<Vector3, string> m_receivedLocationIcons = new Dictionary<Vector3, string>();
    public bool m_locationsGenerated;
    float m_iconsTimer;
    public bool LocationsGenerated => m_locationsGenerated;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        ZRoutedRpc.instance?.Register<ZPackage>("LocationIcons", RPC_LocationIcons);
        if (ZNet.instance != null && ZNet.instance.IsServer()) GenerateLocations();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        foreach (var zone in m_zones.Values) if (zone.m_root != null) Destroy(zone.m_root);
        m_zones.Clear();
        if (instance == this) instance = null;
    }

    // Loads zones within m_activeArea of every reference point (local player, peers) and the poked ones; a zone
    // nobody wants any more is unloaded after m_zoneTTL seconds.
    public void Update()
    {
        if (ZNet.instance != null && ZNet.instance.IsServer() && ZRoutedRpc.instance != null && (m_iconsTimer += Time.deltaTime) >= 5f)
        {
            m_iconsTimer = 0f;
            SendLocationIcons();
        }
        var wanted = new HashSet<Vector2s>(m_pokedZones);
        m_pokedZones.Clear();
        foreach (var point in ReferencePoints())
        {
            var c = GetZone(point);
            for (int y = -m_activeArea; y <= m_activeArea; y++)
                for (int x = -m_activeArea; x <= m_activeArea; x++) wanted.Add(new Vector2s(c.x + x, c.y + y));
        }
        foreach (var zone in wanted) { CreateLocalZone(zone); m_zones[zone].m_ttl = 0f; }
        foreach (var zone in m_zones.Keys.Where(z => !wanted.Contains(z)).ToList())
        {
            var data = m_zones[zone];
            if ((data.m_ttl += Time.deltaTime) < m_zoneTTL) continue;
            if (data.m_root != null) Destroy(data.m_root);
            m_zones.Remove(zone);
        }
    }

    List<Vector3> ReferencePoints()
    {
        var list = new List<Vector3>();
        if (Player.m_localPlayer != null) list.Add(Player.m_localPlayer.transform.position);
        if (ZNet.instance != null && ZNet.instance.IsServer())
            foreach (var peer in ZNet.instance.GetPeers()) if (peer.IsReady()) list.Add(peer.GetRefPos());
        return list;
    }

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * c_ZoneSize, 0f, zone.y * c_ZoneSize);

    // Row-major index of the zone in the sector grid (ZDOMan.m_objectsBySector); uint.MaxValue outside it.
    public static SectorIndex SectorToIndex(Vector2s zone)
    {
        int x = zone.x + c_SectorHalfWidth, y = zone.y + c_SectorHalfWidth;
        return new SectorIndex { Sector = x < 0 || y < 0 || x >= c_SectorWidth || y >= c_SectorWidth ? uint.MaxValue : (uint)(y * c_SectorWidth + x) };
    }

    public bool IsZoneLoaded(Vector2s zone) => m_zones.ContainsKey(zone);

    // Keeps the zone loaded (or loads it) on the next update.
    public void PokeLocalZone(Vector2s zone) { m_pokedZones.Add(zone); }

    bool CreateLocalZone(Vector2s zone)
    {
        if (m_zones.ContainsKey(zone)) return false;
        var pos = GetZonePos(zone);
        var root = m_zonePrefab != null ? Instantiate(m_zonePrefab, pos, Quaternion.identity) : new GameObject("Zone");
        root.name = "Zone " + zone.x + "," + zone.y;
        root.transform.position = pos;
        if (root.GetComponentInChildren<Heightmap>() == null) root.AddComponent<Heightmap>();
        foreach (var hm in root.GetComponentsInChildren<Heightmap>()) hm.enabled = true;
        m_zones[zone] = new ZoneData { m_root = root };
        if (ZNet.instance != null && ZNet.instance.IsServer() && !m_generatedZones.Contains(zone)) SpawnZone(zone, root);
        return true;
    }

    // First visit of a zone on the server: its location, vegetation and zone controller become networked objects.
    void SpawnZone(Vector2s zone, GameObject root)
    {
        m_generatedZones.Add(zone);
        var heightmap = root.GetComponentInChildren<Heightmap>();
        var clear = new List<ClearArea>();
        var spawned = new List<GameObject>();
        var pos = GetZonePos(zone);
        PlaceLocations(zone, pos, root.transform, heightmap, clear, SpawnMode.Full, spawned);
        PlaceVegetation(zone, pos, root.transform, heightmap, clear, SpawnMode.Full, spawned);
        if (m_zoneCtrlPrefab != null) Spawn(m_zoneCtrlPrefab, pos, Quaternion.identity, SpawnMode.Full, spawned);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceLocations(Vector2s zoneID, Vector3 zoneCenterPos, Transform parent, Heightmap hmap, List<ClearArea> clearAreas, SpawnMode mode, List<GameObject> spawnedObjects)
    {
        if (!m_locationInstances.TryGetValue(zoneID, out var li) || li.m_placed || li.m_location == null) return;
        var prefab = li.m_location.m_prefab?.Asset;
        if (prefab == null) return;
        var rot = Quaternion.Euler(0f, Seeded(zoneID.x, zoneID.y, 7).Next(0, 16) * 22.5f, 0f);
        var proxy = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("LocationProxy") : null;
        if (proxy != null)
        {
            var go = Spawn(proxy, li.m_position, rot, mode, spawnedObjects);
            var view = go != null ? go.GetComponent<ZNetView>() : null;
            if (view != null && view.GetZDO() != null) view.GetZDO().Set(LocationProxy.s_locationHash, li.m_location.m_prefabName.GetStableHashCode());
        }
        // Children named after networked prefabs become networked objects of the location (e.g. a dungeon's content at y+5000).
        foreach (Transform child in prefab.transform)
        {
            var net = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(child.name) : null;
            if (net != null) Spawn(net, li.m_position + rot * child.localPosition, rot, mode, spawnedObjects);
        }
        li.m_placed = true;
        m_locationInstances[zoneID] = li;
        if (li.m_location.m_clearArea) clearAreas.Add(new ClearArea(li.m_position, li.m_location.m_exteriorRadius));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceVegetation(Vector2s zoneID, Vector3 zoneCenterPos, Transform parent, Heightmap hmap, List<ClearArea> clearAreas, SpawnMode mode, List<GameObject> spawnedObjects)
    {
        for (int i = 0; i < m_vegetation.Count; i++)
        {
            var veg = m_vegetation[i];
            var rng = Seeded(zoneID.x, zoneID.y, i + 100);
            int count = (int)Math.Round(veg.m_min + rng.NextDouble() * (veg.m_max - veg.m_min));
            if (!veg.m_enable || veg.m_prefab == null) continue;
            for (int n = 0; n < count; n++)
            {
                var p = zoneCenterPos + new Vector3((float)(rng.NextDouble() - 0.5) * c_ZoneSize, 0f, (float)(rng.NextDouble() - 0.5) * c_ZoneSize);
                float yaw = (float)rng.NextDouble() * 360f;
                if ((Heightmap.FindBiome(p) & veg.m_biome) == 0 || clearAreas.Any(a => Dist2D(a.m_center, p) < a.m_radius)) continue;
                p.y = Heightmap.GetBaseHeight(p.x, p.z);
                if (p.y < m_waterLevel) continue;
                Spawn(veg.m_prefab, p, Quaternion.Euler(0f, yaw, 0f), mode, spawnedObjects);
            }
        }
    }

    // Both modes create the networked object (its ZDO); ghost mode also lists it in spawned as a temporary object that
    // the caller destroys, leaving the ZDO for the network scene to show when the zone is loaded.
    GameObject Spawn(GameObject prefab, Vector3 pos, Quaternion rot, SpawnMode mode, List<GameObject> spawned)
    {
        var go = Instantiate(prefab, pos, rot);
        if (!go.activeSelf) go.SetActive(true);
        if (mode == SpawnMode.Ghost) spawned?.Add(go);
        return go;
    }

    // Runs every enabled location through the generator at once (the server does this on Start).
    public void GenerateLocations()
    {
        var timer = Stopwatch.StartNew();
        foreach (var location in m_locations.Where(l => l.m_enable && l.m_quantity > 0).OrderByDescending(l => l.m_prioritized))
        {
            var it = GenerateLocationsTimeSliced(location, timer, new ZPackage());
            while (it.MoveNext()) timer.Restart();
        }
        m_locationsGenerated = true;
    }

    // Picks up to m_quantity free zones of the right biome and distance from a seed of the world and the location name.
    // Yields whenever the time budget of the stopwatch is spent.
    public IEnumerator GenerateLocationsTimeSliced(ZoneLocation location, Stopwatch timer, ZPackage iterationsPkg)
    {
        var rng = new System.Random(((ZNet.World?.m_seedName ?? "") + "/" + location.m_prefabName).GetStableHashCode());
        int placed = 0, attempts = 0;
        int range = Mathf.CeilToInt(location.m_maxDistance / c_ZoneSize);
        while (placed < location.m_quantity && attempts < 10000)
        {
            attempts++;
            if (timer.Elapsed.TotalSeconds > m_timeSlicedGenerationTimeBudget) yield return null;
            var zone = new Vector2s(rng.Next(-range, range + 1), rng.Next(-range, range + 1));
            var p = GetZonePos(zone) + new Vector3((float)(rng.NextDouble() - 0.5) * 32f, 0f, (float)(rng.NextDouble() - 0.5) * 32f);
            float d = new Vector2(p.x, p.z).magnitude;
            if (m_locationInstances.ContainsKey(zone) || d < location.m_minDistance || d > location.m_maxDistance ||
                (Heightmap.FindBiome(p) & location.m_biome) == 0) continue;
            p.y = Heightmap.GetBaseHeight(p.x, p.z);
            if (p.y < m_waterLevel) continue;
            m_locationInstances[zone] = new LocationInstance { m_location = location, m_position = p };
            placed++;
        }
        iterationsPkg?.Write(attempts);
    }

    public IEnumerable<LocationInstance> GetLocationList() => m_locationInstances.Values;

    // The server sends its map icons to everybody every 5 s; clients keep the last list.
    public void SendLocationIcons()
    {
        var icons = new Dictionary<Vector3, string>();
        GetLocationIcons(icons);
        var pkg = new ZPackage();
        pkg.Write(icons.Count);
        foreach (var kv in icons) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "LocationIcons", pkg);
    }

    void RPC_LocationIcons(long sender, ZPackage pkg)
    {
        if (ZNet.instance != null && ZNet.instance.IsServer()) return;
        m_receivedLocationIcons.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) m_receivedLocationIcons[pkg.ReadVector3()] = pkg.ReadString();
    }

    // Icons of the map: locations shown always, and placed ones that show once placed (on clients: as last received).
    public void GetLocationIcons(Dictionary<Vector3, string> icons)
    {
        if (ZNet.instance != null && !ZNet.instance.IsServer()) { foreach (var kv in m_receivedLocationIcons) icons[kv.Key] = kv.Value; return; }
        foreach (var li in m_locationInstances.Values)
            if (li.m_location != null && (li.m_location.m_iconAlways || (li.m_location.m_iconPlaced && li.m_placed))) icons[li.m_position] = li.m_location.m_prefabName;
    }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = 0f;
        var hm = Heightmap.FindHeightmap(p);
        return hm != null && hm.GetWorldHeight(p, out height);
    }

    public float GetGroundHeight(Vector3 p) => GetGroundHeight(p, out var h) ? h : Heightmap.GetBaseHeight(p.x, p.z);

    // Ground reached by a ray from above that hits something solid (not a trigger) counts as blocked.
    public bool IsBlocked(Vector3 p) =>
        Physics.Raycast(p + Vector3.up * 2000f, Vector3.down, out RaycastHit hit, 4000f, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece"));

    static float Dist2D(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
    System.Random Seeded(int x, int y, int salt) => new System.Random(((ZNet.World?.m_seedName ?? "") + "/" + x + "/" + y + "/" + salt).GetStableHashCode());
}
