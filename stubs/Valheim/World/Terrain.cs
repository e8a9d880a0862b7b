// Stand-in for the game's terrain and area types: Heightmap, TerrainComp, TerrainModifier, Location, LocationProxy, EffectArea.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512,
        All = Meadows | Swamp | Mountain | BlackForest | Plains | AshLands | DeepNorth | Ocean | Mistlands
    }

    public static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public int m_width = 64;
    public float m_scale = 1f;
    public bool m_isDistantLod;
    public bool IsDistantLod => m_isDistantLod;

    // Only enabled heightmaps are terrain (the zone prefab's is disabled; ZoneSystem enables its copies).
    void OnEnable() { if (!s_heightmaps.Contains(this)) s_heightmaps.Add(this); }
    void OnDisable() { s_heightmaps.Remove(this); }

    public bool IsPointInside(Vector3 p)
    {
        var c = transform.position; float half = m_width * m_scale / 2f;
        return Mathf.Abs(p.x - c.x) <= half && Mathf.Abs(p.z - c.z) <= half;
    }

    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.FirstOrDefault(h => h != null && !h.m_isDistantLod && h.IsPointInside(point));

    public static bool GetHeight(Vector3 point, out float height)
    {
        var hm = FindHeightmap(point);
        height = 0f;
        return hm != null && hm.GetWorldHeight(point, out height);
    }

    // Generated height plus the terrain edits (TerrainComp) and the level modifiers on top of it.
    public bool GetWorldHeight(Vector3 p, out float height)
    {
        height = GetBaseHeight(p.x, p.z);
        if (!IsPointInside(p)) return false;
        var comp = TerrainComp.FindTerrainCompiler(p);
        if (comp != null) height += comp.GetHeightDelta(p);
        foreach (var m in TerrainModifier.s_instances)
            if (m != null && m.m_level && m.IsInside(p, m.m_levelRadius)) height = m.transform.position.y + m.m_levelOffset;
        return true;
    }

    // Rings around the world centre: meadows, then black forest/swamp, mountain/plains, mistlands, then ocean with ashlands south and deep north north.
    public static Biome FindBiome(Vector3 p)
    {
        // Biome here depends only on the distance from the world centre and the signs of x and z,
        // so every world gets the same map, unlike the game, whose biome layout changes with the
        // world seed.
        float d = new Vector2(p.x, p.z).magnitude;
        if (d > 10000f) return Biome.Ocean;
        if (d < 1000f) return Biome.Meadows;
        if (d < 2500f) return p.x >= 0f ? Biome.BlackForest : Biome.Swamp;
        if (d < 4000f) return p.z >= 0f ? Biome.Mountain : Biome.Plains;
        if (d < 6000f) return Biome.Mistlands;
        return p.z < -6000f ? Biome.AshLands : p.z > 6000f ? Biome.DeepNorth : Biome.Ocean;
    }

    // Gentle hills a few metres above the 30 m water level; ocean is below it and mountains are high.
    public static float GetBaseHeight(float x, float z)
    {
        // Height here is a fixed sine pattern plus a per-biome base, with no use of the world
        // seed, unlike the game, whose generated terrain differs from seed to seed.
        var biome = FindBiome(new Vector3(x, 0f, z));
        float hills = 3f * Mathf.Sin(x * 0.05f) * Mathf.Cos(z * 0.05f);
        return biome == Biome.Ocean ? 10f + hills : biome == Biome.Mountain ? 90f + hills * 4f : biome == Biome.Swamp ? 31f + hills * 0.3f : 34f + hills;
    }
}

// One zone's terrain edits (height and paint per sample), stored in its ZDO as the game's TCData blob.
public class TerrainComp : MonoBehaviour
{
    public static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    public int m_width = 64;
    public float m_scale = 1f;
    public int m_modifyCount;
    public Vector3 m_lastOpPoint;
    public float m_lastOpRadius;
    public bool[] m_modifiedHeight, m_modifiedPaint;
    public float[] m_levelDelta, m_smoothDelta;
    public Color[] m_paintMask;
    ZNetView m_nview;
    uint m_loadedRevision = uint.MaxValue;

    void Awake() { m_nview = GetComponent<ZNetView>(); Allocate(); s_instances.Add(this); }
    void OnDestroy() { s_instances.Remove(this); }
    void Update() { var zdo = m_nview != null ? m_nview.GetZDO() : null; if (zdo != null && zdo.DataRevision != m_loadedRevision) Load(); }

    void Allocate()
    {
        int n = (m_width + 1) * (m_width + 1);
        m_modifiedHeight = new bool[n]; m_modifiedPaint = new bool[n];
        m_levelDelta = new float[n]; m_smoothDelta = new float[n]; m_paintMask = new Color[n];
    }

    public static TerrainComp FindTerrainCompiler(Vector3 p) => s_instances.FirstOrDefault(c => c != null && ZoneSystem.GetZone(c.transform.position) == ZoneSystem.GetZone(p));

    // The zone's compiler, created as a networked "_TerrainCompiler" object at the zone centre when missing.
    public static TerrainComp FindOrCreate(Vector3 p)
    {
        var comp = FindTerrainCompiler(p);
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("_TerrainCompiler") : null;
        if (comp == null && prefab != null) comp = Instantiate(prefab, ZoneSystem.GetZonePos(ZoneSystem.GetZone(p)), Quaternion.identity).GetComponent<TerrainComp>();
        return comp;
    }

    int Index(Vector3 p)
    {
        var c = transform.position;
        int x = Mathf.RoundToInt((p.x - c.x) / m_scale) + m_width / 2, z = Mathf.RoundToInt((p.z - c.z) / m_scale) + m_width / 2;
        return x < 0 || z < 0 || x > m_width || z > m_width ? -1 : z * (m_width + 1) + x;
    }

    Vector3 SamplePos(int i) => transform.position + new Vector3((i % (m_width + 1) - m_width / 2) * m_scale, 0f, (i / (m_width + 1) - m_width / 2) * m_scale);

    public float GetHeightDelta(Vector3 p) { int i = Index(p); return i >= 0 && m_modifiedHeight[i] ? m_levelDelta[i] + m_smoothDelta[i] : 0f; }

    public bool IsModified(Vector3 p) { int i = Index(p); return i >= 0 && (m_modifiedHeight[i] || m_modifiedPaint[i]); }

    // Raises (or lowers) every sample within radius, then saves.
    public void RaiseTerrain(Vector3 p, float radius, float delta)
    {
        for (int i = 0; i < m_levelDelta.Length; i++)
            if (Near(i, p, radius)) { m_modifiedHeight[i] = true; m_levelDelta[i] += delta; }
        Operation(p, radius);
    }

    bool Near(int i, Vector3 p, float r) { var s = SamplePos(i); return (s.x - p.x) * (s.x - p.x) + (s.z - p.z) * (s.z - p.z) <= r * r; }
    void Operation(Vector3 p, float r) { m_modifyCount++; m_lastOpPoint = p; m_lastOpRadius = r; Save(); }

    public void Save()
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        zdo.Set(ZDOVars.s_TCData, Utils.Compress(Serialize()));
        m_loadedRevision = zdo.DataRevision;
    }

    public void Load()
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        m_loadedRevision = zdo.DataRevision;
        var data = zdo.GetByteArray(ZDOVars.s_TCData);
        if (data == null) { Allocate(); return; }
        Deserialize(Utils.Decompress(data));
    }

    // Layout: version 1, modify count, last operation x/y/z/radius, then height samples (flag + level + smooth)
    // and paint samples (flag + r g b a), each list prefixed by its count.
    public byte[] Serialize()
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write(1); w.Write(m_modifyCount);
        w.Write(m_lastOpPoint.x); w.Write(m_lastOpPoint.y); w.Write(m_lastOpPoint.z); w.Write(m_lastOpRadius);
        w.Write(m_levelDelta.Length);
        for (int i = 0; i < m_levelDelta.Length; i++) { w.Write(m_modifiedHeight[i]); if (m_modifiedHeight[i]) { w.Write(m_levelDelta[i]); w.Write(m_smoothDelta[i]); } }
        w.Write(m_paintMask.Length);
        for (int i = 0; i < m_paintMask.Length; i++) { w.Write(m_modifiedPaint[i]); if (m_modifiedPaint[i]) { var c = m_paintMask[i]; w.Write(c.r); w.Write(c.g); w.Write(c.b); w.Write(c.a); } }
        w.Flush();
        return ms.ToArray();
    }

    public void Deserialize(byte[] data)
    {
        using var r = new BinaryReader(new MemoryStream(data));
        if (r.ReadInt32() != 1) return;
        m_modifyCount = r.ReadInt32();
        m_lastOpPoint = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); m_lastOpRadius = r.ReadSingle();
        int n = r.ReadInt32();
        m_width = (int)Math.Sqrt(n) - 1; Allocate();
        for (int i = 0; i < n; i++) if (m_modifiedHeight[i] = r.ReadBoolean()) { m_levelDelta[i] = r.ReadSingle(); m_smoothDelta[i] = r.ReadSingle(); }
        int paint = r.ReadInt32();
        for (int i = 0; i < paint && i < n; i++) if (m_modifiedPaint[i] = r.ReadBoolean()) m_paintMask[i] = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    }
}

// A placed terrain edit (hoe/pickaxe style): levels the ground within its radius while it exists.
public class TerrainModifier : MonoBehaviour
{
    public static readonly List<TerrainModifier> s_instances = new List<TerrainModifier>();
    public bool m_playerModifiction = true, m_square, m_level = true, m_smooth, m_paintCleared;
    public float m_levelRadius = 2f, m_smoothRadius = 3f, m_paintRadius = 2f, m_levelOffset;

    void Awake() { s_instances.Add(this); }
    void OnDestroy() { s_instances.Remove(this); }

    public float GetRadius() => Mathf.Max(m_level ? m_levelRadius : 0f, m_smooth ? m_smoothRadius : 0f, m_paintCleared ? m_paintRadius : 0f);

    public bool IsInside(Vector3 p, float r)
    {
        float dx = p.x - transform.position.x, dz = p.z - transform.position.z;
        return m_square ? Mathf.Abs(dx) <= r && Mathf.Abs(dz) <= r : dx * dx + dz * dz <= r * r;
    }
}

public class Location : MonoBehaviour
{
    public static readonly List<Location> s_allLocations = new List<Location>();
    public bool m_clearArea = true, m_noBuild = true;
    public float m_exteriorRadius = 20f, m_noBuildRadiusOverride;

    void Awake() { s_allLocations.Add(this); }
    void OnDestroy() { s_allLocations.Remove(this); }

    public float GetNoBuildRadius() => m_noBuildRadiusOverride > 0f ? m_noBuildRadiusOverride : m_exteriorRadius;

    public static bool IsInsideNoBuildLocation(Vector3 point) =>
        s_allLocations.Any(l => l != null && l.m_noBuild && new Vector2(point.x - l.transform.position.x, point.z - l.transform.position.z).magnitude <= l.GetNoBuildRadius());
}

// The networked marker of a placed location; it shows the location prefab (m_instance) named by its ZDO.
public class LocationProxy : MonoBehaviour
{
    public static readonly int s_locationHash = "location".GetStableHashCode();
    public GameObject m_instance;
    ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); }
    void Start() { SpawnLocation(); }

    public bool SpawnLocation()
    {
        if (m_instance != null) return true;
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null || ZoneSystem.instance == null) return false;
        int hash = zdo.GetInt(s_locationHash, 0);
        var location = ZoneSystem.instance.m_locations.FirstOrDefault(l => l.m_prefabName.GetStableHashCode() == hash);
        if (location?.m_prefab?.Asset == null) return false;
        m_instance = Instantiate(location.m_prefab.Asset, transform.position, transform.rotation);
        m_instance.name = location.m_prefabName;
        m_instance.transform.SetParent(transform, true);
        return true;
    }
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }

    static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type = Type.PlayerBase;

    void Awake() { s_allAreas.Add(this); }
    void OnDestroy() { s_allAreas.Remove(this); }

    public static List<EffectArea> GetAllAreas() => s_allAreas;

    // The first area of that type whose collider is within radius of the point.
    public static EffectArea IsPointInsideArea(Vector3 point, Type type, float radius = 0f)
    {
        foreach (var area in s_allAreas)
        {
            if (area == null || (area.m_type & type) == 0) continue;
            var collider = area.GetComponent<Collider>();
            if (collider is SphereCollider sphere)
            {
                var s = sphere.transform.lossyScale;
                if ((sphere.transform.TransformPoint(sphere.center) - point).magnitude <= sphere.radius * Mathf.Max(s.x, s.y, s.z) + radius) return area;
            }
            else if (collider != null && collider.bounds.SqrDistance(point) <= radius * radius) return area;
        }
        return null;
    }
}
