// Stand-in for the game's ZDO / ZDOMan: networked object records (typed key/value data by hash) and their per-peer sync.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid;
    public bool m_persistent = true;
    public int m_prefab;
    public long m_owner;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public int m_sector = -1;
    public bool m_valid = true;
    public readonly Dictionary<int, object> m_data = new Dictionary<int, object>();
    public uint DataRevision { get; set; }
    public ushort OwnerRevision { get; set; }

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner != 0 && m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) { if (m_owner != uid) { m_owner = uid; OwnerRevision++; } }
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos)
    {
        if (m_position == pos) return;
        m_position = pos; DataRevision++;
        ZDOMan.instance?.UpdateSector(this);
    }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { if (!m_rotation.Equals(rot)) { m_rotation = rot; DataRevision++; } }

    private T Get<T>(int hash, T def) => m_data.TryGetValue(hash, out var v) && v is T t ? t : def;
    private void SetValue(int hash, object value)
    {
        if (m_data.TryGetValue(hash, out var old) && Equals(old, value)) return;
        m_data[hash] = value; DataRevision++;
    }
    public void Set(int hash, float v) => SetValue(hash, v);
    public void Set(int hash, int v) => SetValue(hash, v);
    public void Set(int hash, long v) => SetValue(hash, v);
    public void Set(int hash, bool v) => SetValue(hash, v);
    public void Set(int hash, string v) => SetValue(hash, v ?? "");
    public void Set(int hash, Vector3 v) => SetValue(hash, v);
    public void Set(int hash, byte[] v) { m_data[hash] = v; DataRevision++; }
    public float GetFloat(int hash, float def = 0f) => Get(hash, def);
    public int GetInt(int hash, int def = 0) => Get(hash, def);
    public long GetLong(int hash, long def = 0L) => Get(hash, def);
    public bool GetBool(int hash, bool def = false) => Get(hash, def);
    public string GetString(int hash, string def = "") => Get(hash, def);
    public Vector3 GetVec3(int hash, Vector3 def) => Get(hash, def);
    public ZDOID GetZDOID(int hash) => Get(hash, ZDOID.None);
    public byte[] GetByteArray(int hash, byte[] def = null) => Get(hash, def);

    // Connections (e.g. a spawner and what it spawned) are kept as ZDOID fields under a per-type key.
    private static int ConnectionKey(ZDOExtraData.ConnectionType type) => ("connection_" + (int)type).GetStableHashCode();
    /// <summary>
    /// In this stub, connections sit in m_data beside ordinary values, so they are serialized,
    /// counted and revised like any other field, unlike the game, which keeps ZDO connections in a
    /// separate table of their own.
    /// </summary>
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => GetZDOID(ConnectionKey(type));

    internal void Serialize(ZPackage pkg)
    {
        pkg.Write(m_uid); pkg.Write((int)OwnerRevision); pkg.Write(DataRevision); pkg.Write(m_owner); pkg.Write(m_prefab);
        pkg.Write(m_persistent); pkg.Write(m_position); pkg.Write(m_rotation);
        pkg.Write(m_data.Count);
        foreach (var kv in m_data)
        {
            pkg.Write(kv.Key);
            pkg.Write((byte)Array.IndexOf(ZPackage.s_types, kv.Value.GetType()));
            pkg.WriteObject(kv.Value);
        }
    }

    // Reads the fields written by Serialize after the id, the revisions and the owner.
    internal void Deserialize(ZPackage pkg)
    {
        m_prefab = pkg.ReadInt(); m_persistent = pkg.ReadBool();
        var pos = pkg.ReadVector3(); m_rotation = pkg.ReadQuaternion();
        m_data.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            int key = pkg.ReadInt();
            m_data[key] = pkg.ReadObject(ZPackage.s_types[pkg.ReadByte()]);
        }
        m_position = pos;
        ZDOMan.instance?.UpdateSector(this);
    }

    public override string ToString() => "ZDO " + m_uid;
}

public static class ZDOExtraData
{
    public enum ConnectionType : byte { None, Portal, SyncTransform, Target, Spawned }
}

public static class ZDOVars
{
    public static readonly int s_TCData = "TCData".GetStableHashCode();
    public static readonly int s_cheated = "cheated".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_piece = "piece".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_scaleScalarHash = "scaleScalar".GetStableHashCode();
}

public class ZDOMan
{
    public static ZDOMan instance { get; internal set; }
    public readonly long m_sessionID;
    private uint m_nextUid;
    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public List<ZDO>[] m_objectsBySector = new List<ZDO>[ZoneSystem.c_SectorWidth * ZoneSystem.c_SectorWidth];
    private readonly HashSet<ZDOID> m_deadZDOs = new HashSet<ZDOID>();
    private readonly List<ZDOID> m_destroySendList = new List<ZDOID>();
    // Per peer: the (owner revision, data revision) last sent to or received from it for each ZDO.
    private readonly Dictionary<ZNetPeer, Dictionary<ZDOID, (ushort, uint)>> m_peerSent = new Dictionary<ZNetPeer, Dictionary<ZDOID, (ushort, uint)>>();
    private float m_sendTimer;

    public ZDOMan()
    {
        instance = this;
        var rnd = new System.Random();
        m_sessionID = rnd.NextInt64(1, long.MaxValue);
    }

    public static long GetSessionID() => instance != null ? instance.m_sessionID : 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, ++m_nextUid), position) { m_prefab = prefabHash, m_owner = m_sessionID };
        m_objectsByID[zdo.m_uid] = zdo;
        UpdateSector(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid()) return;
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
        RemoveFromSector(zdo);
        m_deadZDOs.Add(zdo.m_uid);
        m_destroySendList.Add(zdo.m_uid);
    }

    // Forgets what each peer has seen of this ZDO, so the next sync sends it again.
    public void ForceSendZDO(ZDOID id) { foreach (var sent in m_peerSent.Values) sent.Remove(id); }

    public List<ZDO> GetAllZDOs() => m_objectsByID.Values.ToList();

    internal void UpdateSector(ZDO zdo)
    {
        int sector = (int)ZoneSystem.SectorToIndex(ZoneSystem.GetZone(zdo.m_position)).Sector;
        if (sector < 0 || sector >= m_objectsBySector.Length) sector = -1;
        if (sector == zdo.m_sector && zdo.m_valid) return;
        RemoveFromSector(zdo);
        if (!zdo.m_valid || sector < 0 || !m_objectsByID.ContainsKey(zdo.m_uid)) return;
        (m_objectsBySector[sector] ??= new List<ZDO>()).Add(zdo);
        zdo.m_sector = sector;
    }

    private void RemoveFromSector(ZDO zdo)
    {
        if (zdo.m_sector >= 0) m_objectsBySector[zdo.m_sector]?.Remove(zdo);
        zdo.m_sector = -1;
    }

    internal void AddPeer(ZNetPeer peer)
    {
        m_peerSent[peer] = new Dictionary<ZDOID, (ushort, uint)>();
        peer.m_rpc.Register<ZPackage>("ZDOData", (rpc, pkg) => RPC_ZDOData(peer, pkg));
    }

    // The server destroys the character and other non-persistent ZDOs of a leaving peer and takes over the rest.
    internal void RemovePeer(ZNetPeer peer)
    {
        m_peerSent.Remove(peer);
        if (ZNet.instance == null) return;
        if (!ZNet.instance.IsServer())
        {
            // A client that lost its server drops everything it does not own.
            foreach (var zdo in m_objectsByID.Values.Where(z => !z.IsOwner()).ToList()) DestroyZDO(zdo);
            m_destroySendList.Clear(); m_deadZDOs.Clear();
            return;
        }
        foreach (var zdo in m_objectsByID.Values.Where(z => z.m_owner == peer.m_uid).ToList())
            if (!zdo.m_persistent || zdo.m_uid == peer.m_characterID) DestroyZDO(zdo);
            else zdo.SetOwner(m_sessionID);
    }

    // Called every frame by ZNet: a few times a second sends changed ZDOs (the server: all; a client: the ones it owns)
    // and destroyed ids to every ready peer.
    internal void Update(float dt)
    {
        m_sendTimer += dt;
        if (m_sendTimer < 0.05f) return;
        m_sendTimer = 0f;
        bool server = ZNet.instance.IsServer();
        foreach (var (peer, sent) in m_peerSent)
        {
            if (!peer.IsReady() || !peer.m_rpc.IsConnected()) continue;
            var pkg = new ZPackage();
            pkg.Write(m_destroySendList.Count);
            foreach (var id in m_destroySendList) { pkg.Write(id); sent.Remove(id); }
            var toSync = new List<ZDO>();
            CreateSyncList(peer, toSync);
            var changed = toSync.Where(z => !sent.TryGetValue(z.m_uid, out var rev) || rev != (z.OwnerRevision, z.DataRevision)).ToList();
            pkg.Write(changed.Count);
            foreach (var zdo in changed) { zdo.Serialize(pkg); sent[zdo.m_uid] = (zdo.OwnerRevision, zdo.DataRevision); }
            // What the peer has from us but is no longer to have is released: it forgets it (not dead) until sent again.
            var keep = toSync.Select(z => z.m_uid).ToHashSet();
            var released = sent.Keys.Where(id => !keep.Contains(id) && (server || GetZDO(id)?.IsOwner() == true)).ToList();
            pkg.Write(released.Count);
            foreach (var id in released) { pkg.Write(id); sent.Remove(id); }
            if (m_destroySendList.Count > 0 || changed.Count > 0 || released.Count > 0) peer.m_rpc.Invoke("ZDOData", pkg);
        }
        m_destroySendList.Clear();
    }

    // The ZDOs a peer is to have: the server's are all of them, a client's the ones it owns.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateSyncList(ZNetPeer peer, List<ZDO> toSync) =>
        toSync.AddRange(m_objectsByID.Values.Where(z => ZNet.instance.IsServer() || z.IsOwner()));

    private void RPC_ZDOData(ZNetPeer peer, ZPackage pkg)
    {
        if (!m_peerSent.TryGetValue(peer, out var sent)) return;
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            var id = pkg.ReadZDOID();
            DestroyZDO(GetZDO(id));
            m_deadZDOs.Add(id);
        }
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            var id = pkg.ReadZDOID();
            ushort ownerRev = (ushort)pkg.ReadInt();
            uint dataRev = pkg.ReadUInt();
            long owner = pkg.ReadLong();
            var zdo = GetZDO(id);
            // Newer revisions win; the owner's own data always does, and an owner ignores others' edits of its data.
            bool fromOwner = owner == peer.m_uid;
            bool apply = !m_deadZDOs.Contains(id) && (zdo == null || ownerRev > zdo.OwnerRevision || ownerRev == zdo.OwnerRevision &&
                (fromOwner ? dataRev != zdo.DataRevision : dataRev > zdo.DataRevision && !zdo.IsOwner()));
            var target = apply ? zdo ?? new ZDO(id, Vector3.zero) : new ZDO(id, Vector3.zero) { m_valid = false };
            target.OwnerRevision = ownerRev; target.DataRevision = dataRev; target.m_owner = owner;
            if (apply && zdo == null) m_objectsByID[id] = target;
            target.Deserialize(pkg);
            if (apply) sent[id] = (ownerRev, dataRev);
        }
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            var zdo = GetZDO(pkg.ReadZDOID());
            if (zdo == null) continue;
            sent.Remove(zdo.m_uid); m_objectsByID.Remove(zdo.m_uid); RemoveFromSector(zdo); zdo.m_valid = false;
        }
    }
}
