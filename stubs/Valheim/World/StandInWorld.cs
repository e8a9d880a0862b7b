// Host-facing builder of the stand-in world: creates the game's objects the way the game does when a player enters a world.
using System;
using System.Collections.Generic;
using System.IO;
using SoftReferenceableAssets;
using UnityEngine;

public static class StandInWorld
{
    public static GameObject Root, Prefabs;

    // Starts the network (a server when connectHost is null, else a client of connectHost:port), then builds the scene,
    // the object and zone databases, environment, map and HUD, and finally the local player (unless dedicated).
    // Returns the started ZNet, or null when the client could not connect (the world is then torn down again).
    public static ZNet Create(string playerName = "Player", bool dedicated = false, string connectHost = null, int port = 0,
        string saveFolder = null, string worldName = "StandInWorld", string seedName = "StandInSeed", long worldUid = 4242L)
    {
        Destroy();
        Root = new GameObject("_GameMain");
        UnityEngine.Object.DontDestroyOnLoad(Root);
        Prefabs = new GameObject("_Prefabs");
        Prefabs.SetActive(false);
        Prefabs.transform.SetParent(Root.transform, false);

        var net = Child("_ZNet").AddComponent<ZNet>();
        if (connectHost == null) net.StartServer(port, dedicated, worldName, worldUid, saveFolder ?? Path.Combine(Path.GetTempPath(), "standin-world-" + worldUid), seedName);
        else if (!net.Connect(connectHost, port, playerName)) { Destroy(); return null; }
        Child("_Game").AddComponent<Game>();

        var scene = Child("_ZNetScene").AddComponent<ZNetScene>();
        var db = Child("_ObjectDB").AddComponent<ObjectDB>();
        var creatures = BuildItemsAndCreatures(db);
        var zones = Child("_ZoneSystem").AddComponent<ZoneSystem>();
        BuildWorldContent(scene, db, zones, creatures);

        var env = Child("_EnvMan").AddComponent<EnvMan>();
        env.m_environments.AddRange(new[] { new EnvSetup("Clear", 0.1f, 0.5f), new EnvSetup("Rain", 0.3f, 0.7f), new EnvSetup("Misty", 0f, 0.3f), new EnvSetup("ThunderStorm", 0.7f, 1f) });

        if (!dedicated)
        {
            var hud = Child("_GUI");
            var map = hud.AddComponent<Minimap>();
            foreach (var name in new[] { "Vendor_BlackForest", "Eikthyrnir", "Crypt2" }) map.m_locationIcons.Add(new Minimap.LocationSpriteData { m_name = name });
            hud.AddComponent<Hud>();
            hud.AddComponent<MessageHud>();
            hud.AddComponent<InventoryGui>();
            Child("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
            var cam = Child("Main Camera");
            cam.tag = "MainCamera";
            cam.AddComponent<Camera>();
            cam.AddComponent<GameCamera>();
            var spawn = new Vector3(0f, Heightmap.GetBaseHeight(0f, 0f), 0f);
            cam.transform.position = spawn + new Vector3(0f, 4f, -6f);
            Player.Create(playerName, spawn, true);
        }
        return net;
    }

    // Tears the world down again (every object made by Create and the singletons it set).
    public static void Destroy()
    {
        if (Player.m_localPlayer != null) UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
        if (ZNetScene.instance != null) foreach (var view in ZNetScene.instance.m_instances.Values) if (view != null) UnityEngine.Object.Destroy(view.gameObject);
        if (Root != null) UnityEngine.Object.Destroy(Root);
        Root = Prefabs = null;
    }

    static GameObject Child(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(Root.transform, false);
        return go;
    }

    // An inactive-parented template: its components wait (no Awake) until an instance is made.
    static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(Prefabs.transform, false);
        return go;
    }

    static GameObject NetPrefab(ZNetScene scene, string name)
    {
        var go = Prefab(name);
        go.AddComponent<ZNetView>();
        scene.AddPrefab(go);
        return go;
    }

    // Items and a creature beyond ObjectDB's built-in content, then the built-in content itself (which registers all in ZNetScene).
    static Dictionary<string, GameObject> BuildItemsAndCreatures(ObjectDB db)
    {
        db.AddItem("SwordIron", "$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 4, 1.5f);
        db.AddItem("ArmorBronzeChest", "$item_chest_bronze", ItemDrop.ItemData.ItemType.Chest, 1, 4, 10f);
        db.AddItem("ShieldWood", "$item_shield_wood", ItemDrop.ItemData.ItemType.Shield, 1, 4, 4f);
        db.AddItem("PickaxeAntler", "$item_pickaxe_antler", ItemDrop.ItemData.ItemType.Tool, 1, 1, 2f);
        db.AddItem("Resin", "$item_resin", ItemDrop.ItemData.ItemType.Material, 50, 1, 0.3f);
        db.AddItem("CopperOre", "$item_copperore", ItemDrop.ItemData.ItemType.Material, 30, 1, 10f);
        db.AddItem("Mushroom", "$item_mushroomcommon", ItemDrop.ItemData.ItemType.Consumable, 50, 1, 0.1f);
        db.AddItem("BeltStrength", "$item_beltstrength", ItemDrop.ItemData.ItemType.Utility, 1, 1, 1f);
        GameObject troll = db.AddCreature("Troll", "$enemy_troll", 600f).gameObject;
        db.LoadDefaultContent();
        return new Dictionary<string, GameObject>
        {
            ["Boar"] = ZNetScene.instance.GetPrefab("Boar"), ["Greyling"] = ZNetScene.instance.GetPrefab("Greyling"), ["Troll"] = troll,
        };
    }

    static DropTable Drops(ObjectDB db, string item, int min) =>
        new DropTable { m_drops = { new DropTable.DropData { m_item = db.GetItemPrefab(item), m_stackMin = min } } };

    static T Breakable<T>(ZNetScene scene, ObjectDB db, string name, string display, float health, string drop, int amount) where T : WorldDamageable
    {
        var go = NetPrefab(scene, name);
        go.AddComponent<BoxCollider>();
        var b = go.AddComponent<T>();
        b.m_name = display; b.m_health = health; b.m_dropItems = Drops(db, drop, amount);
        if (typeof(T) == typeof(Destructible)) go.AddComponent<HoverText>().m_text = display;
        return b;
    }

    // Pickables, mine rocks, trees, spawners, the zone controller, the terrain compiler, the location proxy,
    // the vegetation list and the dungeon, boss and trader locations.
    static void BuildWorldContent(ZNetScene scene, ObjectDB db, ZoneSystem zones, Dictionary<string, GameObject> creatures)
    {
        var mushroom = NetPrefab(scene, "Pickable_Mushroom").AddComponent<Pickable>();
        mushroom.m_itemPrefab = db.GetItemPrefab("Mushroom"); mushroom.m_respawnTimeMinutes = 240f;
        var branch = NetPrefab(scene, "Pickable_Branch").AddComponent<PickableItem>();
        branch.m_itemPrefab = db.GetItemPrefab("Wood").GetComponent<ItemDrop>();
        Breakable<MineRock>(scene, db, "MineRock_Copper", "$piece_deposit_copper", 80f, "CopperOre", 3);
        Breakable<MineRock5>(scene, db, "rock4_copper", "$piece_deposit_copper", 120f, "CopperOre", 5);
        Breakable<MineRock>(scene, db, "MineRock_Stone", "$piece_rock", 50f, "Stone", 3);
        Breakable<Destructible>(scene, db, "Beech1", "$prop_beech", 40f, "Wood", 4);
        Breakable<Destructible>(scene, db, "Bush01", "$prop_bush", 5f, "Wood", 1);
        Breakable<Destructible>(scene, db, "mudpile", "$piece_mudpile", 30f, "Stone", 2);

        NetPrefab(scene, "Spawner_Greyling").AddComponent<CreatureSpawner>().m_creaturePrefab = creatures["Greyling"];
        var nest = NetPrefab(scene, "Spawner_GreylingNest").AddComponent<SpawnArea>();
        nest.m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = creatures["Greyling"], m_weight = 1f });
        NetPrefab(scene, "_TerrainCompiler").AddComponent<TerrainComp>();
        NetPrefab(scene, "LocationProxy").AddComponent<LocationProxy>();

        var lists = Prefab("_SpawnLists").AddComponent<SpawnSystemList>();
        lists.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = creatures["Boar"], m_biome = Heightmap.Biome.Meadows, m_maxSpawned = 2 });
        lists.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = creatures["Greyling"], m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest });
        lists.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = creatures["Troll"], m_biome = Heightmap.Biome.BlackForest, m_spawnChance = 10f });
        var ctrl = NetPrefab(scene, "_ZoneCtrl");
        ctrl.AddComponent<SpawnSystem>().m_spawnLists.Add(lists);
        zones.m_zoneCtrlPrefab = ctrl;
        // The zone template stays active (the game reads its heightmap's grid size); its heightmap is disabled, so it is no terrain.
        var zone = Child("_Zone");
        zone.AddComponent<Heightmap>().enabled = false;
        zones.m_zonePrefab = zone;

        void Veg(string name, Heightmap.Biome biome, float min, float max) =>
            zones.m_vegetation.Add(new ZoneSystem.ZoneVegetation { m_prefab = scene.GetPrefab(name), m_biome = biome, m_min = min, m_max = max });
        Veg("Beech1", Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, 2f, 4f);
        Veg("Bush01", Heightmap.Biome.Meadows, 1f, 3f);
        Veg("Pickable_Mushroom", Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, 0f, 2f);
        Veg("MineRock_Stone", Heightmap.Biome.All, 0f, 1f);
        Veg("MineRock_Copper", Heightmap.Biome.BlackForest, 0f, 1f);
        Veg("rock4_copper", Heightmap.Biome.BlackForest, 0f, 1f);
        Veg("mudpile", Heightmap.Biome.Swamp, 0f, 1f);

        ZoneSystem.ZoneLocation Loc(string name, Heightmap.Biome biome, int quantity, float min, float max, float radius, bool prioritized, bool icon, params (string child, Vector3 at)[] children)
        {
            var go = Prefab(name);
            var l = go.AddComponent<Location>();
            l.m_exteriorRadius = radius;
            foreach (var (child, at) in children) { var c = new GameObject(child); c.transform.SetParent(go.transform, false); c.transform.localPosition = at; }
            var zl = new ZoneSystem.ZoneLocation { m_prefabName = name, m_prefab = new SoftReference<GameObject>(go), m_biome = biome, m_quantity = quantity,
                m_minDistance = min, m_maxDistance = max, m_exteriorRadius = radius, m_prioritized = prioritized, m_iconPlaced = icon };
            zones.m_locations.Add(zl);
            return zl;
        }
        Loc("Eikthyrnir", Heightmap.Biome.Meadows, 1, 150f, 600f, 15f, true, true, ("Pickable_Mushroom", new Vector3(4f, 0f, 4f)));
        Loc("Vendor_BlackForest", Heightmap.Biome.BlackForest, 1, 1100f, 2000f, 12f, true, true);
        Loc("Crypt2", Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, 3, 100f, 1500f, 12f, false, false,
            ("Spawner_Greyling", new Vector3(0f, 5000f, 0f)), ("Pickable_Mushroom", new Vector3(3f, 5000f, 3f)), ("MineRock_Copper", new Vector3(8f, 0f, 0f)));
    }
}
