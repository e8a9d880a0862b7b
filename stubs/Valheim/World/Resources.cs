// Stand-in for the game's world resources: Pickable, PickableItem, MineRock, MineRock5, Destructible, DropTable, HoverText.
using System.Collections.Generic;
using UnityEngine;

public class DropTable
{
    public struct DropData { public GameObject m_item; public int m_stackMin; }
    public List<DropData> m_drops = new List<DropData>();

    // Every drop once, with its minimum stack (at least 1).
    public List<KeyValuePair<GameObject, int>> GetDropListItems()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        foreach (var d in m_drops) if (d.m_item != null) list.Add(new KeyValuePair<GameObject, int>(d.m_item, Mathf.Max(1, d.m_stackMin)));
        return list;
    }

    // Spawns the drops as item objects around a point.
    public void SpawnDrops(Vector3 p)
    {
        foreach (var drop in GetDropListItems())
        {
            var go = Object.Instantiate(drop.Key, p + Vector3.up * 0.5f, Quaternion.identity);
            var item = go.GetComponent<ItemDrop>();
            if (item != null) item.SetStack(drop.Value);
        }
    }
}

public class HoverText : MonoBehaviour
{
    public string m_text = "";
}

// Shared health/destroy behaviour of the breakable world objects; the state is kept in the object's ZDO.
public abstract class WorldDamageable : MonoBehaviour
{
    public static readonly int s_healthHash = "health".GetStableHashCode();
    public string m_name = "";
    public float m_health = 50f;
    public bool m_destroyed;
    public DropTable m_dropItems = new DropTable();
    protected ZNetView m_nview;

    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); }

    public float GetHealth() { var zdo = m_nview != null ? m_nview.GetZDO() : null; return zdo != null ? zdo.GetFloat(s_healthHash, m_health) : m_health; }

    // Lowers the health; at zero the drops spawn and the object is destroyed (through the network scene when networked).
    public bool ApplyDamage(float damage)
    {
        if (m_destroyed || damage <= 0f) return false;
        float health = GetHealth() - damage;
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null) zdo.Set(s_healthHash, health); else m_health = health;
        if (health > 0f) return false;
        m_destroyed = true;
        m_dropItems?.SpawnDrops(transform.position);
        if (ZNetScene.instance != null && m_nview != null && m_nview.GetZDO() != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
        return true;
    }

    public virtual string GetHoverName() => m_name;
}

public class MineRock : WorldDamageable { }
public class MineRock5 : WorldDamageable { }
public class Destructible : WorldDamageable { }

public class Pickable : MonoBehaviour
{
    public static readonly int s_pickedHash = "picked".GetStableHashCode(), s_pickedTimeHash = "picked_time".GetStableHashCode();
    public GameObject m_itemPrefab, m_hideWhenPicked;
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;
    public bool m_picked;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null) m_picked = zdo.GetBool(s_pickedHash, false);
    }

    // The owner makes it pickable again once the respawn time has passed.
    void Update()
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        m_picked = zdo.GetBool(s_pickedHash, false);
        if (m_picked && m_respawnTimeMinutes > 0f && m_nview.IsOwner() && ZNet.instance != null &&
            ZNet.instance.GetTimeSeconds() - zdo.GetLong(s_pickedTimeHash, 0L) / 1000.0 >= m_respawnTimeMinutes * 60f) SetPicked(false);
    }

    public string GetHoverName()
    {
        if (m_overrideName.Length > 0) return m_overrideName;
        var item = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return item != null ? item.m_itemData.m_shared.m_name : name;
    }

    public void SetPicked(bool picked)
    {
        m_picked = picked;
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null)
        {
            zdo.Set(s_pickedHash, picked);
            if (picked && ZNet.instance != null) zdo.Set(s_pickedTimeHash, (long)(ZNet.instance.GetTimeSeconds() * 1000.0));
        }
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(!picked);
    }
}

// A loose item lying in the world (mushroom, flint...); picking it moves the stack into the inventory and removes it.
public class PickableItem : MonoBehaviour
{
    public ItemDrop m_itemPrefab;
    public int m_stack = 1;

    public string GetHoverName()
    {
        string item = m_itemPrefab != null ? m_itemPrefab.m_itemData.m_shared.m_name : name;
        return m_stack > 1 ? item + " x" + m_stack : item;
    }
}
