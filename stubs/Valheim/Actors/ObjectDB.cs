// Stand-in for the game's ObjectDB (item prefabs, recipes, status effects) with a small built-in content set.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    // Stations, pieces and creatures built with the content; the host registers them (and m_items) in ZNetScene.
    public List<GameObject> m_scenePrefabs = new List<GameObject>();
    Transform m_prefabRoot;

    public void Awake() => instance = this;

    // Hands every item and scene prefab to ZNetScene (if it exists yet), so spawned copies get ZDOs and remote ones appear.
    public void RegisterPrefabs()
    {
        if (ZNetScene.instance == null) return;
        foreach (GameObject prefab in m_items) ZNetScene.instance.AddPrefab(prefab);
        foreach (GameObject prefab in m_scenePrefabs) ZNetScene.instance.AddPrefab(prefab);
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Searches m_items live by name, so a prefab added at any time is found at once; the game
    /// looks the name up in a hash table that it fills from m_items when it registers them.
    /// </summary>
    public GameObject GetItemPrefab(string name) => m_items.Find(go => go != null && go.name == name);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se.NameHash() == nameHash);
    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.Find(r => r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);

    // Prefabs live under an inactive root, so they never run and are not found by FindObjectsByType; Instantiate copies are active.
    public GameObject NewPrefab(string name)
    {
        if (m_prefabRoot == null)
        {
            var root = new GameObject("ObjectDB prefabs");
            root.SetActive(false);
            root.transform.SetParent(transform, false);
            m_prefabRoot = root.transform;
        }
        var go = new GameObject(name);
        go.transform.SetParent(m_prefabRoot, false);
        return go;
    }

    public ItemDrop AddItem(string prefab, string token, ItemDrop.ItemData.ItemType type, int stack = 1, int maxQuality = 1, float weight = 1f)
    {
        GameObject go = NewPrefab(prefab);
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>();
        var drop = go.AddComponent<ItemDrop>();
        var shared = new ItemDrop.ItemData.SharedData { m_name = token, m_itemType = type, m_maxStackSize = stack, m_maxQuality = maxQuality, m_weight = weight };
        shared.m_useDurability = maxQuality > 1 || type == ItemDrop.ItemData.ItemType.Tool || type == ItemDrop.ItemData.ItemType.Torch;
        drop.m_itemData = new ItemDrop.ItemData { m_shared = shared, m_dropPrefab = go };
        m_items.Add(go);
        return drop;
    }

    public Recipe AddRecipe(ItemDrop item, CraftingStation station, int amount, params (ItemDrop item, int amount)[] resources)
    {
        var recipe = new Recipe { name = "Recipe_" + item.gameObject.name, m_item = item, m_amount = amount, m_craftingStation = station, m_repairStation = station };
        recipe.m_resources = Array.ConvertAll(resources, r => new Piece.Requirement { m_resItem = r.item, m_amount = r.amount, m_amountPerLevel = Math.Max(1, r.amount / 2) });
        m_recipes.Add(recipe);
        return recipe;
    }

    // A piece stands on a box collider of its size, resting on the ground.
    public T AddScenePrefab<T>(string name, string token, Vector3 size) where T : Component
    {
        GameObject go = NewPrefab(name);
        go.AddComponent<ZNetView>();
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = Vector3.up * (size.y / 2f);
        var piece = go.AddComponent<Piece>();
        piece.m_name = token;
        m_scenePrefabs.Add(go);
        return typeof(T) == typeof(Piece) ? piece as T : go.AddComponent<T>();
    }

    public Character AddCreature(string name, string token, float health, bool tameable = false)
    {
        GameObject go = NewPrefab(name);
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<CapsuleCollider>();
        go.AddComponent<BaseAI>();
        var character = go.AddComponent<Character>();
        character.m_name = token;
        character.m_health = health;
        if (tameable) go.AddComponent<Tameable>();
        m_scenePrefabs.Add(go);
        return character;
    }

    public void LoadDefaultContent()
    {
        ItemDrop wood = AddItem("Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material, 50, 1, 2f);
        ItemDrop stone = AddItem("Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, 50, 1, 2f);
        AddItem("Flint", "$item_flint", ItemDrop.ItemData.ItemType.Material, 50);
        ItemDrop copper = AddItem("Copper", "$item_copper", ItemDrop.ItemData.ItemType.Material, 30);
        ItemDrop leather = AddItem("LeatherScraps", "$item_leatherscraps", ItemDrop.ItemData.ItemType.Material, 50, 1, 0.5f);
        ItemDrop berries = AddItem("Raspberry", "$item_raspberries", ItemDrop.ItemData.ItemType.Consumable, 50, 1, 0.1f);
        berries.m_itemData.m_shared.m_food = 7f; berries.m_itemData.m_shared.m_foodStamina = 20f; berries.m_itemData.m_shared.m_foodBurnTime = 600f;
        ItemDrop meat = AddItem("CookedMeat", "$item_boar_meat_cooked", ItemDrop.ItemData.ItemType.Consumable, 20, 1, 0.5f);
        meat.m_itemData.m_shared.m_food = 30f; meat.m_itemData.m_shared.m_foodStamina = 10f; meat.m_itemData.m_shared.m_foodBurnTime = 1200f;
        ItemDrop club = AddItem("Club", "$item_club", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 4, 2f);
        ItemDrop axe = AddItem("AxeBronze", "$item_axe_bronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 4, 2f);
        axe.m_itemData.m_shared.m_maxDurability = 175f; axe.m_itemData.m_durability = 175f; axe.m_itemData.m_shared.m_upgradeChance = 0.5f;
        ItemDrop bow = AddItem("Bow", "$item_bow", ItemDrop.ItemData.ItemType.Bow, 1, 4, 1f);
        ItemDrop arrows = AddItem("ArrowWood", "$item_arrow_wood", ItemDrop.ItemData.ItemType.Ammo, 100, 1, 0.1f);
        ItemDrop helmet = AddItem("HelmetLeather", "$item_helmet_leather", ItemDrop.ItemData.ItemType.Helmet, 1, 4, 1f);
        ItemDrop hammer = AddItem("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool, 1, 1, 2f);
        AddItem("Torch", "$item_torch", ItemDrop.ItemData.ItemType.Torch, 1, 1, 1f);
        AddItem("TrophyBoar", "$item_trophy_boar", ItemDrop.ItemData.ItemType.Trophy, 20, 1, 2f);
        ItemDrop fish = AddItem("Fish1", "$animal_fish1", ItemDrop.ItemData.ItemType.Fish, 1, 1, 1f);
        fish.gameObject.AddComponent<Fish>().m_name = "$animal_fish1";

        CraftingStation workbench = AddScenePrefab<CraftingStation>("piece_workbench", "$piece_workbench", new Vector3(2f, 1f, 1f));
        workbench.m_name = "$piece_workbench"; workbench.m_hasCraftTab = true; workbench.m_showBasicRecipies = true;
        CraftingStation forge = AddScenePrefab<CraftingStation>("forge", "$piece_forge", new Vector3(2f, 2f, 2f));
        forge.m_name = "$piece_forge"; forge.m_upgrader = true; forge.m_craftingSkill = Skills.SkillType.Crafting;
        AddScenePrefab<StationExtension>("piece_workbench_ext1", "$piece_workbench_ext1", new Vector3(1f, 1f, 1f)).m_craftingStation = workbench;
        AddScenePrefab<StationExtension>("forge_ext1", "$piece_forge_ext1", new Vector3(1f, 1f, 1f)).m_craftingStation = forge;
        Piece wall = AddScenePrefab<Piece>("wood_wall", "$piece_woodwall", new Vector3(2f, 2f, 0.2f));
        wall.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 2 } };
        AddScenePrefab<Container>("piece_chest_wood", "$piece_chestwood", new Vector3(1.5f, 1f, 1f)).m_name = "$piece_chestwood";
        AddScenePrefab<PrivateArea>("guard_stone", "$piece_guardstone", new Vector3(1f, 2f, 1f));

        AddCreature("Boar", "$enemy_boar", 10f, tameable: true);
        AddCreature("Deer", "$enemy_deer", 10f);
        AddCreature("Greyling", "$enemy_greyling", 20f);
        AddCreature("Neck", "$enemy_neck", 15f);
        AddCreature("Lox", "$enemy_lox", 1000f, tameable: true).gameObject.AddComponent<Sadle>();
        m_scenePrefabs.Add(Player.AddComponents(NewPrefab("Player")).gameObject);
        GameObject crow = NewPrefab("Crow"); crow.AddComponent<ZNetView>(); crow.AddComponent<RandomFlyingBird>(); m_scenePrefabs.Add(crow);
        GameObject serpent = NewPrefab("Leviathan"); serpent.AddComponent<ZNetView>(); serpent.AddComponent<Leviathan>(); m_scenePrefabs.Add(serpent);

        AddRecipe(club, null, 1, (wood, 6));
        AddRecipe(hammer, null, 1, (wood, 3), (stone, 2));
        AddRecipe(bow, workbench, 1, (wood, 10), (leather, 8));
        AddRecipe(arrows, workbench, 20, (wood, 8));
        AddRecipe(helmet, workbench, 1, (leather, 6));
        AddRecipe(axe, forge, 1, (wood, 4), (copper, 8));

        AddStatusEffect(new SE_Rested { m_name = "Rested" });
        foreach (string gp in new[] { "GP_Eikthyr", "GP_TheElder", "GP_Bonemass", "GP_Moder", "GP_Yagluth", "GP_Queen", "GP_Fader" })
            AddStatusEffect(new StatusEffect { m_name = gp, m_ttl = 300f });
        AddStatusEffect(new StatusEffect { m_name = "Wet", m_ttl = 120f });
        RegisterPrefabs();
    }

    public void AddStatusEffect(StatusEffect se) => m_StatusEffects.Add(se);
}
