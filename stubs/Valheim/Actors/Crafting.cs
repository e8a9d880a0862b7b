// Stand-in for the game's crafting: Recipe, CraftingStation, StationExtension, InventoryGui (craft timer) and PrivateArea (wards).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public int GetRequiredStationLevel(int quality) => Math.Max(1, m_minStationLevel) + Math.Max(0, quality - 1);
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_discoverRange = 4f, m_rangeBuild = 10f;
    public bool m_craftRequireRoof = true, m_craftRequireFire = true;
    public bool m_showBasicRecipies, m_useAnimation = true, m_hasCraftTab, m_canRepair = true, m_upgrader;
    public Skills.SkillType m_craftingSkill = Skills.SkillType.Crafting;
    public float m_extensionRange = 5f;

    // Level 1 plus one per distinct extension of this station standing within range.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetLevel()
    {
        var names = new HashSet<string>();
        // This stub counts extensions by scanning the whole scene for StationExtension objects
        // that name a same-named station and stand within m_extensionRange; the game's station
        // instead keeps a list of the extensions attached to it and counts those.
        foreach (StationExtension ext in UnityEngine.Object.FindObjectsByType<StationExtension>(FindObjectsSortMode.None))
            if (ext.m_craftingStation != null && ext.m_craftingStation.m_name == m_name &&
                Vector3.Distance(ext.transform.position, transform.position) <= m_extensionRange)
                names.Add(ext.GetComponent<Piece>() != null ? ext.GetComponent<Piece>().m_name : ext.name);
        return 1 + names.Count;
    }

    // A station whose object data is marked cheated (built with cheats).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsCheated() => CheatUtils.IsCheated(GetComponent<ZNetView>()?.GetZDO());
}

public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
}

// The inventory/crafting window: Show/Hide (Tab or Escape closes it), a craft timer advanced by UpdateRecipe, DoCrafting at the end.
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public bool m_visible;
    public int m_activeGroup;
    public float m_craftTimer = -1f;
    public float m_craftDuration = 2f;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>
    /// The container argument is ignored in this stub, while the game's window also opens that
    /// container's inventory beside the player's.
    /// </summary>
    public void Show(Container container, int activeGroup = 1)
    {
        if (Player.m_localPlayer == null) return;
        m_visible = true;
        m_activeGroup = activeGroup;
        GameCamera.instance?.UpdateMouseCapture();
    }

    public void Hide()
    {
        m_visible = false;
        m_craftTimer = -1f;
        if (Player.m_localPlayer != null) Player.m_localPlayer.SetCraftingStation(null);
        GameCamera.instance?.UpdateMouseCapture();
    }

    // Host-facing: the craft button for a recipe (and the item to upgrade, if any).
    public void OnCraftPressed(Recipe recipe, ItemDrop.ItemData upgradeItem = null)
    {
        if (!m_visible || recipe == null) return;
        m_craftRecipe = recipe;
        m_craftUpgradeItem = upgradeItem;
        m_craftTimer = 0f;
    }

    public void Update()
    {
        if (!m_visible) return;
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || Input.GetKeyDown(KeyCode.Tab) || Input.GetKeyDown(KeyCode.Escape)) { Hide(); return; }
        UpdateRecipe(player, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipe(Player player, float dt)
    {
        if (m_craftTimer < 0f) return;
        m_craftTimer += dt;
        if (m_craftTimer < m_craftDuration) return;
        DoCrafting(player);
        m_craftTimer = -1f;
    }

    // Crafts the recipe or upgrades the item; an upgrade at an upgrader station succeeds with the item's m_upgradeChance.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        if (recipe == null || recipe.m_item == null || player == null) return;
        ItemDrop.ItemData upgrade = m_craftUpgradeItem;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        if (quality > recipe.m_item.m_itemData.m_shared.m_maxQuality) return;
        CraftingStation station = player.GetCurrentCraftingStation();
        if (recipe.m_craftingStation != null && (station == null || station.m_name != recipe.m_craftingStation.m_name || station.GetLevel() < recipe.GetRequiredStationLevel(quality))) return;
        if (!player.HaveRequirements(recipe.m_resources, quality))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        Inventory inventory = player.GetInventory();
        if (upgrade == null && !inventory.CanAddItem(recipe.m_item.m_itemData, recipe.m_amount)) return;
        if (!player.NoCostCheat()) player.ConsumeResources(recipe.m_resources, quality);
        if (upgrade != null && station != null && station.m_upgrader)
        {
            float chance = upgrade.m_shared.m_upgradeChance;
            if (UnityEngine.Random.value >= chance)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_upgradefailed");
                return;
            }
        }
        if (upgrade != null)
        {
            upgrade.m_quality = quality;
            upgrade.m_durability = upgrade.GetMaxDurability();
        }
        else
        {
            ItemDrop.ItemData item = recipe.m_item.m_itemData.Clone();
            item.m_stack = recipe.m_amount;
            item.m_quality = quality;
            item.m_durability = item.GetMaxDurability();
            item.m_dropPrefab = recipe.m_item.gameObject;
            inventory.AddItem(item);
        }
        // Crafting at a cheated station teaches nothing.
        if (station != null && !station.IsCheated()) player.RaiseSkill(station.m_craftingSkill, 1f);
        player.Message(MessageHud.MessageType.TopLeft, "$msg_crafted " + recipe.m_item.m_itemData.m_shared.m_name);
    }
}

// A ward: only its creator and permitted players have access inside its radius while it is enabled.
public class PrivateArea : MonoBehaviour
{
    static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;
    public bool m_enabled = true;
    public long m_creator;
    public List<long> m_permitted = new List<long>();

    public void Awake() { m_permitted = new List<long>(m_permitted ?? new List<long>()); s_allAreas.Add(this); }
    public void OnDestroy() => s_allAreas.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveLocalAccess()
    {
        if (!m_enabled || Player.m_localPlayer == null) return true;
        long id = Player.m_localPlayer.GetPlayerID();
        return m_creator == id || m_permitted.Contains(id);
    }

    public bool IsInside(Vector3 point, float radius) =>
        new Vector3(point.x - transform.position.x, 0f, point.z - transform.position.z).magnitude < m_radius + radius;

    /// <summary>
    /// The flash and wardCheck arguments are ignored in this stub; in the game, flash makes the
    /// wards that deny access flash their shield.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in s_allAreas)
            if (area != null && area.m_enabled && area.IsInside(point, radius) && !area.HaveLocalAccess())
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                return false;
            }
        return true;
    }
}
