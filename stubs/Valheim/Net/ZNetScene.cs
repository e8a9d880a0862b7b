// Stand-in for the game's ZNetScene/ZNetView: prefabs by name hash, one GameObject instance per ZDO, transform sync, object RPCs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public static int s_activeArea = 2; // zones around the reference zone that count as active
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs.ToList()) AddPrefab(prefab);
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    // Host-facing: registers a networked prefab under its name (a prefab keeps no ZDO of its own).
    public void AddPrefab(GameObject prefab)
    {
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        var view = prefab.GetComponent<ZNetView>();
        if (view != null && view.m_zdo != null)
        {
            m_instances.Remove(view.m_zdo);
            ZDOMan.instance?.DestroyZDO(view.m_zdo);
            view.m_zdo = null;
        }
    }

    public bool IsPrefab(GameObject go) => m_namedPrefabs.TryGetValue(go.name.GetStableHashCode(), out var p) && ReferenceEquals(p, go);
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public List<string> GetPrefabNames() => m_namedPrefabs.Values.Where(p => p != null).Select(p => p.name).ToList();

    public GameObject FindInstance(ZDOID id)
    {
        var zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out var view) && view != null ? view.gameObject : null;
    }

    // Destroys the object and its ZDO (for every peer). A view detached with ResetZDO keeps its ZDO.
    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        var zdo = view != null ? view.m_zdo : null;
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            view.m_zdo = null;
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    public bool IsAreaReady(Vector3 point) => ZoneSystem.instance == null || ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(point));
    public bool OutsideActiveArea(Vector3 point) =>
        OutsideActiveArea(point, ZoneSystem.GetZone(ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero));
    public static bool OutsideActiveArea(Vector3 point, Vector2s zone)
    {
        var z = ZoneSystem.GetZone(point);
        return Math.Abs(z.x - zone.x) > s_activeArea || Math.Abs(z.y - zone.y) > s_activeArea;
    }

    // Drops instances whose ZDO is gone, and creates instances for ZDOs of known prefabs that are players or lie in
    // loaded zones (remote objects appear, destroyed ones disappear).
    public void Update()
    {
        var man = ZDOMan.instance;
        if (man == null) return;
        foreach (var kv in m_instances.Where(kv => !kv.Key.IsValid() || kv.Value == null).ToList())
        {
            m_instances.Remove(kv.Key);
            if (kv.Value != null) { kv.Value.m_zdo = null; UnityEngine.Object.Destroy(kv.Value.gameObject); }
        }
        var zones = ZoneSystem.instance;
        foreach (var zdo in man.m_objectsByID.Values.Where(z => !m_instances.ContainsKey(z) && m_namedPrefabs.ContainsKey(z.GetPrefab())).ToList())
            if (zones == null || zdo.GetLong(ZDOVars.s_playerID) != 0 || zones.IsZoneLoaded(ZoneSystem.GetZone(zdo.GetPosition())))
                CreateObject(zdo);
    }

    private void CreateObject(ZDO zdo)
    {
        ZNetView.m_initZDO = zdo;
        try
        {
            var go = Instantiate(m_namedPrefabs[zdo.GetPrefab()], zdo.GetPosition(), zdo.GetRotation());
            if (!go.activeInHierarchy) go.SetActive(true);
            var view = go.GetComponent<ZNetView>();
            if (view == null) { UnityEngine.Object.Destroy(go); return; }
            if (view.m_zdo != zdo) view.Attach(zdo);
        }
        finally { ZNetView.m_initZDO = null; }
    }

    // The owner writes its transform into the ZDO; everyone else follows the ZDO.
    public void LateUpdate()
    {
        // Here every instance's transform is copied to or from its ZDO each frame; in the game
        // that is done by the ZSyncTransform component, only on objects that carry one.
        foreach (var (zdo, view) in m_instances)
        {
            if (view == null || !zdo.IsValid()) continue;
            var t = view.transform;
            if (zdo.IsOwner()) { zdo.SetPosition(t.position); zdo.SetRotation(t.rotation); }
            else { t.position = zdo.GetPosition(); t.rotation = zdo.GetRotation(); }
        }
    }
}

public class ZNetView : MonoBehaviour
{
    public static bool m_ghostInit; // while set, new views create no ZDO (ghost placement)
    internal static ZDO m_initZDO;
    // Handlers live outside the component so a copied (instantiated) view never shares them.
    private static readonly ConditionalWeakTable<ZNetView, Dictionary<int, Action<long, ZPackage>>> s_functions =
        new ConditionalWeakTable<ZNetView, Dictionary<int, Action<long, ZPackage>>>();
    public ZDO m_zdo;
    public bool m_persistent = true;
    public bool m_syncInitialScale;

    public void Awake()
    {
        m_zdo = null;
        var init = m_initZDO;
        m_initZDO = null;
        if (init != null) { Attach(init); return; }
        if (m_ghostInit || ZDOMan.instance == null || ZNetScene.instance == null || ZNetScene.instance.IsPrefab(gameObject)) return;
        var zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
        zdo.m_persistent = m_persistent;
        zdo.SetRotation(transform.rotation);
        if (m_syncInitialScale) zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
        Attach(zdo);
    }

    internal void Attach(ZDO zdo)
    {
        m_zdo = zdo;
        if (ZNetScene.instance != null) ZNetScene.instance.m_instances[zdo] = this;
        if (m_syncInitialScale && zdo.m_data.ContainsKey(ZDOVars.s_scaleHash)) transform.localScale = zdo.GetVec3(ZDOVars.s_scaleHash, transform.localScale);
    }

    public void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null && ZNetScene.instance.m_instances.TryGetValue(m_zdo, out var v) && ReferenceEquals(v, this))
            ZNetScene.instance.m_instances.Remove(m_zdo);
    }

    public string GetPrefabName() => gameObject.name.Replace("(Clone)", "").Trim();
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void ResetZDO() => m_zdo = null;
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    // Routed RPCs addressed to this object's ZDO; handlers get the sender's peer id first.
    private Dictionary<int, Action<long, ZPackage>> Functions => s_functions.GetOrCreateValue(this);
    /// <summary>
    /// Only the three-argument form is imitated; the game's ZNetView also registers handlers that
    /// take fewer arguments.
    /// </summary>
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
        Functions[name.GetStableHashCode()] = (s, p) => f(s, p.Read<T>(), p.Read<U>(), p.Read<V>());

    internal void HandleRoutedRPC(long sender, int method, ZPackage args)
    {
        if (Functions.TryGetValue(method, out var f)) f(sender, args);
    }
}
