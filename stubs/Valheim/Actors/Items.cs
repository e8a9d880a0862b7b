// Stand-in for the game's items: Inventory, ItemDrop (+ItemData/SharedData), Container, TombStone and Piece.
using System;
using System.Collections.Generic;
using UnityEngine;

// A grid of item stacks; AddItem fills matching stacks first, then the first free slot.
public class Inventory
{
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    /// <summary>
    /// The name is not kept in this stub, unlike the game's Inventory, which stores it and returns
    /// it from GetName.
    /// </summary>
    public Inventory(string name, int w, int h) { m_width = w; m_height = h; }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetSize(int width, int height) { m_width = width; m_height = height; Changed(); }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int GetEmptySlots() => Math.Max(0, m_width * m_height - m_inventory.Count);
    public int CountItems(string name)
    {
        int n = 0;
        foreach (var i in m_inventory) if (i.m_shared.m_name == name) n += i.m_stack;
        return n;
    }

    public bool FindEmptySlot(out Vector2i slot)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { slot = new Vector2i(x, y); return true; }
        slot = new Vector2i(-1, -1);
        return false;
    }

    int FreeStackSpace(ItemDrop.ItemData item)
    {
        int free = 0;
        foreach (var i in m_inventory)
            if (Stacks(i, item)) free += i.m_shared.m_maxStackSize - i.m_stack;
        return free;
    }

    static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel && a.m_stack < a.m_shared.m_maxStackSize;

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int perSlot = Math.Max(1, item.m_shared.m_maxStackSize);
        return FreeStackSpace(item) + GetEmptySlots() * perSlot >= stack;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (var i in m_inventory)
        {
            if (left <= 0) break;
            if (i == item || !Stacks(i, item)) continue;
            int move = Math.Min(left, i.m_shared.m_maxStackSize - i.m_stack);
            i.m_stack += move;
            left -= move;
        }
        while (left > 0 && FindEmptySlot(out Vector2i slot))
        {
            var part = left == item.m_stack && !m_inventory.Contains(item) ? item : item.Clone();
            part.m_stack = Math.Min(left, Math.Max(1, item.m_shared.m_maxStackSize));
            part.m_gridPos = slot;
            m_inventory.Add(part);
            left -= part.m_stack;
        }
        Changed();
        return left <= 0;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        if (removed) Changed();
        return removed;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (var i in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (i.m_shared.m_name != name) continue;
            int take = Math.Min(amount, i.m_stack);
            i.m_stack -= take;
            amount -= take;
            if (i.m_stack <= 0) m_inventory.Remove(i);
        }
        Changed();
    }

    public void RemoveAll() { m_inventory.Clear(); Changed(); }

    // Moves every item of another inventory into this one (what fits).
    public void MoveAll(Inventory from)
    {
        foreach (var item in from.GetAllItems().ToArray())
            if (AddItem(item.Clone())) from.m_inventory.Remove(item);
        from.Changed();
    }

    public void Changed() => m_onChanged?.Invoke();
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_useDurability;
            public float m_maxDurability = 100f, m_durabilityPerLevel = 50f;
            public float m_useDurabilityDrain = 1f, m_durabilityDrain;
            public float m_upgradeChance = 1f;
            public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime;
            public bool m_teleportable = true;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Math.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
    }

    static readonly int s_stack = "stack".GetStableHashCode(), s_quality = "quality".GetStableHashCode(),
        s_durability = "durability".GetStableHashCode(), s_worldLevel = "worldLevel".GetStableHashCode();

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public ZNetView m_nview;

    // Each instance owns a copy of the prefab's item data; a ZDO that already holds item state is read back.
    public void Awake()
    {
        m_itemData = m_itemData != null ? m_itemData.Clone() : new ItemData();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(GetPrefabName(gameObject.name));
        m_nview = GetComponent<ZNetView>();
        Load();
    }

    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }

    public string GetHoverName()
    {
        string name = Localization.instance.Localize(m_itemData.m_shared.m_name);
        return m_itemData.m_stack > 1 ? name + " x" + m_itemData.m_stack : name;
    }

    public bool IsPiece() => GetComponent<Piece>() != null;
    public void SetQuality(int quality) => m_itemData.m_quality = Math.Max(1, quality);
    public void SetStack(int stack) => m_itemData.m_stack = Mathf.Clamp(stack, 1, Math.Max(1, m_itemData.m_shared.m_maxStackSize));

    /// <summary>
    /// Only stack, quality, durability and world level are written here; the game's item drop also
    /// saves other item fields, such as the variant and the crafter.
    /// </summary>
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(s_stack, m_itemData.m_stack);
        zdo.Set(s_quality, m_itemData.m_quality);
        zdo.Set(s_durability, m_itemData.m_durability);
        zdo.Set(s_worldLevel, m_itemData.m_worldLevel);
    }

    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        int stack = zdo.GetInt(s_stack, 0);
        if (stack <= 0) return;
        m_itemData.m_stack = stack;
        m_itemData.m_quality = zdo.GetInt(s_quality, 1);
        m_itemData.m_durability = zdo.GetFloat(s_durability, m_itemData.m_durability);
        m_itemData.m_worldLevel = zdo.GetInt(s_worldLevel, 0);
    }

    // Spawns a world drop of the item (its drop prefab) holding the given amount.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = item.m_dropPrefab;
        if (prefab == null) return null;
        ItemDrop drop = UnityEngine.Object.Instantiate(prefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount > 0 ? Math.Min(amount, item.m_stack) : item.m_stack;
        drop.Save();
        return drop;
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3, m_height = 2;
    public Inventory m_inventory;

    public void Awake() => m_inventory = new Inventory(m_name, m_width, m_height);
}

// A grave holding a dead player's items.
public class TombStone : MonoBehaviour
{
    public static TombStone Create(Player player)
    {
        var go = new GameObject("Player_tombstone");
        go.transform.position = player.transform.position;
        go.AddComponent<ZNetView>();
        var container = go.AddComponent<Container>();
        Inventory inv = player.GetInventory();
        container.m_inventory = new Inventory("Grave", inv.GetWidth(), inv.GetHeight());
        container.m_inventory.MoveAll(inv);
        var stone = go.AddComponent<TombStone>();
        return stone;
    }
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];

    // The builder is kept in the piece's object data, where everyone reads it.
    public void SetCreator(long uid) => GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_creator, uid);
}
