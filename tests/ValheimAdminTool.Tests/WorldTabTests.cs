/*
 * Tests the Time, Weather, Tools, Workbenches, Inventory, Items, Creatures and ESP tabs for a
 * hosting local player, which is also the server. Most tests start with `TestGame.Open` and a tab
 * name. They click controls by text or name, advance simulated time with `Frames` or `Seconds`,
 * then check engine state: EnvMan, the ZNet clock, ZDOs in ZDOMan, terrain, the inventory,
 * characters and drawn GUI labels, along with HUD output. The dungeon and ESP tests visit the
 * nearest crypt first, because its location is placed only when its zone is visited. ZDOs above y
 * = 1000 are treated as dungeon interiors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValheimAdminTool.Tests;

// The Time, Weather, Tools, Workbenches, Inventory, Items, Creatures and ESP tabs on a hosting player (J45-J51, J58-J68).
public class WorldTabTests
{
    /// <summary>
    /// Matches a whole control line exactly, unlike the substring checks on `Output`.
    /// </summary>
    private static bool Shows(string text) => ScreenText.Controls().Any(c => c.Line == text);
    private static Player Me => Player.m_localPlayer;

    /// <summary>
    /// Instantiates the item prefab at a world position and returns its ItemDrop, giving a loose
    /// stack on the ground.
    /// </summary>
    private static ItemDrop Drop(string prefab, Vector3 at) =>
        UnityEngine.Object.Instantiate(ObjectDB.instance.GetItemPrefab(prefab), at, Quaternion.identity).GetComponent<ItemDrop>();

    [Fact]
    public void ApplyLocallySetsTheLocalDayFractionUntilReset()
    {
        using var game = TestGame.Open("Time");
        EnvMan env = EnvMan.instance;
        game.Click("Sunrise");
        game.Click("Freeze time (when applied)");
        game.Click("Apply locally");
        game.Seconds(1f);
        // EnvMan sees 06:00 during its FixedUpdate only; the debug fields are restored afterwards.
        Assert.Equal(0.25f, env.m_smoothDayFraction, 3);
        // The override leaves EnvMan's debug flag off outside its own step.
        Assert.False(env.m_debugTimeOfDay);
        Assert.True(Shows("Local time is frozen."));
        game.Click("Reset time");
        game.Frames(3);
        // After Reset, the smoothed fraction follows the world's day fraction again.
        Assert.Equal(env.GetDayFraction(), env.m_smoothDayFraction, 3);
        Assert.True(Shows("Following world time."));
        game.AssertNoErrors();
    }

    [Fact]
    public void ApplyGloballySetsAndFreezesTheServerClock()
    {
        using var game = TestGame.Open("Time");
        game.Click("Noon");
        game.Click("Freeze time (when applied)");
        game.Click("Apply globally");
        double frozen = ZNet.instance.GetTimeSeconds(), day = EnvMan.instance.m_dayLengthSec;
        // Noon is half a day, so the frozen time modulo the day length is 0.5 × day, to one
        // decimal place.
        Assert.Equal(0.5 * day, frozen % day, 1);
        game.Seconds(1f);
        // The frozen server clock does not move at all over one second.
        Assert.Equal(frozen, ZNet.instance.GetTimeSeconds());
        Assert.True(Shows("Global world time is frozen."));
        game.Click("Resume global time");
        game.Seconds(1f);
        // Resuming lets the server clock advance again.
        Assert.True(ZNet.instance.GetTimeSeconds() > frozen);
        Assert.Contains("Global time resumed.", game.Output.ToString());
        game.AssertNoErrors();
    }

    [Fact]
    public void WeatherTabForcesTheLocalEnvironmentUntilReset()
    {
        using var game = TestGame.Open("Weather");
        EnvMan env = EnvMan.instance;
        // Takes the first weather name that differs from the current one, so the change can be
        // seen.
        string natural = env.GetCurrentEnvironmentName(), preset = AdminEnvironment.WeatherNames.First(n => n != natural);
        game.Set("WeatherPreset", preset);
        game.Click("Apply locally");
        game.Seconds(0.5f);
        Assert.Equal(preset, env.GetCurrentEnvironmentName());
        // The weather is forced without leaving `m_debugEnv` set.
        Assert.Equal("", env.m_debugEnv);
        Assert.True(Shows($"Local weather: {preset} (frozen)."));
        game.Click("Reset weather");
        game.Seconds(0.5f);
        Assert.NotEqual(preset, env.GetCurrentEnvironmentName());
        game.AssertNoErrors();
    }

    [Fact]
    public void ResetDungeonsReplacesAVisitedCrypt()
    {
        using var game = new TestGame();
        // Locations are placed when a player first visits their zone.
        var (zone, crypt) = TestGame.NearestCrypt;
        Vector3 home = Me.transform.position;
        Me.transform.position = crypt.m_position;
        game.Frames(3);
        // Interior objects are placed high above the surface; any ZDO above 1000 m counts as one.
        List<ZDO> inside = ZDOMan.instance.GetAllZDOs().Where(z => z.GetPosition().y > 1000f).ToList();
        Assert.NotEmpty(inside);
        Me.transform.position = home;
        // The player is back home for 5 s before the reset. The test later expects the crypt's
        // zone to be unloaded.
        game.Seconds(5f);
        game.Press(KeyCode.F7);
        game.Click("Tools");
        game.Click("Reset dungeons");
        game.Seconds(3f);
        Assert.Contains("Dungeon reset complete. Reset 1 dungeon location(s).", game.Output.ToString());
        // The old spawner, mushroom and spawned greyling are gone; the location's spawner and mushroom are placed anew.
        Assert.All(inside, z => Assert.False(z.IsValid()));
        // Sorting by name makes the check independent of order: exactly one mushroom and one
        // greyling spawner exist inside after the reset.
        Assert.Equal(new[] { "Pickable_Mushroom", "Spawner_Greyling" }, ZDOMan.instance.GetAllZDOs().Where(z => z.GetPosition().y > 1000f)
            .Select(z => ZNetScene.instance.GetPrefab(z.GetPrefab()).name).OrderBy(n => n));
        // The location stays marked as placed, and the reset does not load its zone.
        Assert.True(ZoneSystem.instance.m_locationInstances[zone].m_placed);
        Assert.False(ZoneSystem.instance.IsZoneLoaded(zone));
        game.AssertNoErrors();
    }

    [Fact]
    public void ResetDungeonsKeepsTheZoneControllerAndTerrainOfACryptNearTheZoneCentre()
    {
        using var game = new TestGame();
        var (zone, crypt) = TestGame.NearestCrypt;
        // This crypt stands 5 m from its zone's centre, where the zone controller and the terrain compiler are.
        Vector3 centre = ZoneSystem.GetZonePos(zone);
        // Moves the crypt 5 m east of its zone centre at ground height and stores it back in
        // `m_locationInstances`, so the reset finds it there.
        crypt.m_position = new Vector3(centre.x + 5f, Heightmap.GetBaseHeight(centre.x + 5f, centre.z), centre.z);
        ZoneSystem.instance.m_locationInstances[zone] = crypt;
        Vector3 home = Me.transform.position;
        Me.transform.position = crypt.m_position;
        game.Frames(3);
        Vector3 dug = crypt.m_position + new Vector3(-25f, 0f, -20f);
        // A terrain edit near the crypt makes a terrain compiler exist at the zone centre.
        TerrainComp.FindOrCreate(dug).RaiseTerrain(dug, 2f, 1.5f);
        List<ZDO> zoneObjects = ZDOMan.instance.GetAllZDOs().Where(z => z.GetPosition() == centre).ToList();
        // Exactly two ZDOs sit at the centre: the zone controller and the terrain compiler.
        Assert.Equal(2, zoneObjects.Count);
        Me.transform.position = home;
        game.Seconds(5f);
        game.Press(KeyCode.F7);
        game.Click("Tools", "Reset dungeons");
        game.Seconds(3f);
        Assert.Contains("Dungeon reset complete. Reset 1 dungeon location(s).", game.Output.ToString());
        // Both survive even though the crypt stands only 5 m away.
        Assert.All(zoneObjects, z => Assert.True(z.IsValid()));
        game.AssertNoErrors();
    }

    [Fact]
    public void RegenerateNatureLeavesTheInsideOfAVisitedCrypt()
    {
        using var game = new TestGame();
        Vector3 crypt = TestGame.NearestCrypt.Crypt.m_position;
        Vector3 home = Me.transform.position;
        Me.transform.position = crypt;
        game.Frames(3);
        List<ZDO> inside = ZDOMan.instance.GetAllZDOs().Where(z => z.GetPosition().y > 1000f).ToList();
        // Prefabs are compared by the stable hash of their name.
        Assert.Contains(inside, z => z.GetPrefab() == "Pickable_Mushroom".GetStableHashCode());
        Me.transform.position = home;
        game.Seconds(5f);
        game.Press(KeyCode.F7);
        game.Click("Tools", "Regenerate nature");
        game.Seconds(4f);
        Assert.Contains("nature reset complete", game.Output.ToString());
        // Regenerating nature leaves every interior object in place.
        Assert.All(inside, z => Assert.True(z.IsValid()));
        game.AssertNoErrors();
    }

    /// <summary>
    /// Resetting resources replaces stone rocks and keeps beech trees. Regenerating nature replaces
    /// beeches and keeps a dropped iron sword.
    /// </summary>
    [Theory]
    [InlineData("Reset resources", "MineRock_Stone", "Beech1", "resources reset complete")]
    [InlineData("Regenerate nature", "Beech1", "SwordIron", "nature reset complete")]
    public void ResetResourcesAndNatureRespawnTheirObjects(string button, string replaced, string kept, string done)
    {
        using var game = TestGame.Open("Tools");
        // The sword 20 m ahead gives the second row a kept object to check.
        Drop("SwordIron", Me.transform.position + Vector3.forward * 20f);
        game.Frames();
        List<ZDO> old = TestGame.Zdos(replaced), other = TestGame.Zdos(kept);
        Assert.NotEmpty(old);
        game.Click(button);
        game.Seconds(2f);
        Assert.Contains(done, game.Output.ToString());
        Assert.All(old, z => Assert.False(z.IsValid()));
        // Every removed object is replaced, so the count is unchanged even though none of the old
        // ZDOs survive.
        Assert.Equal(old.Count, TestGame.Zdos(replaced).Count);
        Assert.All(other, z => Assert.True(z.IsValid()));
        game.AssertNoErrors();
    }

    [Fact]
    public void ResetResourcesKeepsTheRocksOfAVisitedLocation()
    {
        using var game = TestGame.Open("Tools");
        Vector3 at = TestGame.NearestCrypt.Crypt.m_position;
        Vector3 home = Me.transform.position;
        Me.transform.position = at;
        game.Frames(3);
        // The crypt's own copper stands inside its clear area, where no vegetation is placed again.
        List<ZDO> own = TestGame.Zdos("MineRock_Copper").Where(z => z.GetPosition().y < 1000f && (new Vector2(z.GetPosition().x - at.x, z.GetPosition().z - at.z)).magnitude < 10f).ToList();
        Assert.NotEmpty(own);
        Me.transform.position = home;
        game.Seconds(5f);
        game.Click("Reset resources");
        game.Seconds(4f);
        Assert.Contains("reset complete", game.Output.ToString());
        // Rocks inside a visited location's clear area survive the reset.
        Assert.All(own, z => Assert.True(z.IsValid()));
        game.AssertNoErrors();
    }

    [Fact]
    public void ResetResourcesCountsOnlyTheNodesItRemoves()
    {
        using var game = TestGame.Open("Tools");
        // Lists every resource node before the reset starts.
        List<ZDO> nodes = new[] { "MineRock_Stone", "MineRock_Copper", "rock4_copper", "mudpile" }.SelectMany(TestGame.Zdos).ToList();
        game.Click("Reset resources");
        // A player mines a node in the zone the reset reaches last.
        List<Vector2s> order = ZoneSystem.instance.m_generatedZones.ToList();
        // Takes the zone order from `m_generatedZones` and removes the node in the last zone after
        // the reset has begun, so the reset finds that node already gone.
        ZDOMan.instance.DestroyZDO(nodes.OrderBy(z => order.IndexOf(ZoneSystem.GetZone(z.GetPosition()))).Last());
        game.Seconds(2f);
        // The node removed by hand is also invalid but is not counted. If 12 nodes end up invalid,
        // the message must say "removed 11".
        Assert.Contains("removed " + (nodes.Count(z => !z.IsValid()) - 1) + " object(s)", game.Output.ToString());
        game.AssertNoErrors();
    }

    [Fact]
    public void ResetResourcesKeepsTheZonesAroundAPlayersBase()
    {
        using var game = TestGame.Open("Tools");
        ZDO rock = TestGame.Zdos("MineRock_Stone").First();
        // A forge 3 m from a stone rock marks that zone as part of a player's base.
        Me.PlacePiece(ZNetScene.instance.GetPrefab("forge").GetComponent<Piece>(), rock.GetPosition() + Vector3.right * 3f, Quaternion.identity);
        game.Frames();
        game.Click("Reset resources");
        game.Seconds(2f);
        // The rock near the base survives, and the message reports the skipped zones.
        Assert.True(rock.IsValid());
        Assert.Contains("zone(s) near player bases.", game.Output.ToString());
        game.AssertNoErrors();
    }

    [Fact]
    public void RemoveDropsTakesDropsWithin50Metres()
    {
        using var game = TestGame.Open("Tools");
        // One stack is 10 m away and one is 60 m away, either side of the 50 m limit.
        ItemDrop near = Drop("Resin", Me.transform.position + Vector3.forward * 10f), far = Drop("Resin", Me.transform.position + Vector3.forward * 60f);
        game.Frames();
        game.Click("Remove Drops");
        game.Frames(2);
        // Unity's overloaded `==` makes a destroyed object equal null.
        Assert.True(near == null);
        Assert.True(far != null);
        Assert.Contains("Removed 1 loaded item stack(s) within 50 m.", game.Output.ToString());
        game.AssertNoErrors();
    }

    [Fact]
    public void ResetTerrainRestoresAnEditNearThePlayer()
    {
        using var game = TestGame.Open("Tools");
        Vector3 at = Me.transform.position + new Vector3(4f, 0f, 0f);
        TerrainComp comp = TerrainComp.FindOrCreate(at);
        comp.RaiseTerrain(at, 2f, 1.5f);
        game.Frames();
        Assert.True(comp.IsModified(at));
        // A building piece stands 4 m on the other side; the terrain reset still goes ahead.
        Assert.NotNull(Me.PlacePiece(ZNetScene.instance.GetPrefab("forge_ext1").GetComponent<Piece>(), Me.transform.position + new Vector3(-4f, 0f, 0f), Quaternion.identity));
        game.Set("Radius", "60");
        // Asking for 60 m shows 50 m.
        Assert.True(Shows("50 m"));
        // An 8 m radius covers the edit 4 m away, and the message reports one tile.
        game.Set("Radius", "8");
        game.Click("Reset terrain");
        game.Seconds(2f);
        Assert.False(comp.IsModified(at));
        Assert.Contains("Terrain reset (8 m): 1 tiles", game.Output.ToString());
        game.AssertNoErrors();
    }

    [Fact]
    public void HoldingTheRadiusSliderShowsThePreviewRing()
    {
        using var game = TestGame.Open("Tools");
        var slider = (Slider)ScreenText.Find("Radius").Component;
        float radius = slider.value;
        // Pressing without dragging must show the ring and leave the value unchanged.
        Host.PointerDown(slider.gameObject, ScreenText.At(slider));
        game.Frames(2);
        GameObject ring = Host.Objects.FirstOrDefault(go => go.name == "VAT Terrain Radius Preview");
        Assert.True(ring != null && ring.activeSelf);
        Assert.Equal(radius, slider.value);
        Host.PointerUp(slider.gameObject, ScreenText.At(slider));
        game.Frames(2);
        // Releasing the pointer hides the ring, which stays in the scene but inactive.
        Assert.False(ring.activeSelf);
        game.AssertNoErrors();
    }

    [Fact]
    public void PickupRadiusWidensAutoPickup()
    {
        using var game = TestGame.Open("Tools");
        // Sets a pickup radius of 8 m, so resin 6 m away is picked up within 2 s.
        game.Set("SkillSlider", "8");
        Assert.True(Shows("8 m"));
        Drop("Resin", Me.transform.position + Vector3.forward * 6f);
        game.Seconds(2f);
        Assert.Equal(1, Me.GetInventory().CountItems("$item_resin"));
        game.Click("Reset");
        Assert.True(Shows("Default"));
        Drop("Resin", Me.transform.position + Vector3.forward * 6f);
        game.Seconds(2f);
        // Back at the default radius, the second stack 6 m away stays on the ground, so the count
        // is still 1.
        Assert.Equal(1, Me.GetInventory().CountItems("$item_resin"));
        game.AssertNoErrors();
    }

    [Fact]
    public void ShowSpawnProtectionBuildsTheOverlay()
    {
        using var game = TestGame.Open("Tools");
        game.Click("Show spawn protection");
        Assert.True(Shows("[x] Show spawn protection"));
        // The scan of 100 x 100 cells is time-sliced (2 ms a frame); the stand-in's ray casts are slow.
        GameObject overlay = null;
        // Polls for up to 900 frames, because the overlay appears only after the scan finishes.
        for (int i = 0; i < 900 && overlay == null; i++) { game.Frames(); overlay = Host.Objects.FirstOrDefault(go => go.name == "VAT Spawn Coverage (local)"); }
        Assert.True(overlay != null && overlay.activeInHierarchy);
        game.Click("Show spawn protection");
        game.Frames(2);
        // Turning the option off destroys or hides the overlay.
        Assert.True(overlay == null || !overlay.activeInHierarchy);
        game.AssertNoErrors();
    }

    [Fact]
    public void OpenWorkbenchShowsTheCraftingTabUntilTheInventoryCloses()
    {
        using var game = TestGame.Open("Workbenches");
        game.Set("VirtualWorkbenchType", "Workbench");
        game.Click("Open workbench");
        CraftingStation station = Me.GetCurrentCraftingStation();
        // The station is a created object with the real workbench's `m_name`, so recipes treat it
        // as a workbench.
        Assert.Equal("VAT Virtual Workbench", station.name);
        Assert.Equal("$piece_workbench", station.m_name);
        Assert.True(InventoryGui.IsVisible());
        Assert.Equal(3, InventoryGui.instance.m_activeGroup);
        // Tab closes the inventory. The virtual station is then cleared from the player and
        // destroyed.
        game.Press(KeyCode.Tab);
        game.Frames();
        Assert.False(InventoryGui.IsVisible());
        Assert.Null(Me.GetCurrentCraftingStation());
        Assert.True(station == null);
        game.AssertNoErrors();
    }

    [Fact]
    public void InventoryRowsResizeAndRefuseToDropItems()
    {
        using var game = TestGame.Open("Inventory");
        game.Set("InventoryRows", "6");
        game.Click("Apply size");
        Assert.Equal(6, Me.GetInventory().GetHeight());
        // Six rows of 8 make 48 ordinary slots.
        Assert.True(Shows("Current: 6 base rows / 48 ordinary slots"));
        ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab("Resin").GetComponent<ItemDrop>().m_itemData.Clone();
        // Grid row index 5 is the sixth row, outside the first four, so shrinking is refused and
        // nothing changes.
        item.m_gridPos = new Vector2i(0, 5);
        Me.GetInventory().m_inventory.Add(item);
        game.Click("Reset to 4 rows");
        Assert.Equal(6, Me.GetInventory().GetHeight());
        Assert.True(Shows("Move ordinary items inside the first 4 row(s) before resizing. No items were changed."));
        // With that row empty, the same click shrinks the inventory to 4 rows.
        Me.GetInventory().RemoveItem(item);
        game.Click("Reset to 4 rows");
        Assert.Equal(4, Me.GetInventory().GetHeight());
        game.AssertNoErrors();
    }

    [Fact]
    public void CarryWeightFieldAcceptsOneTo99999()
    {
        using var game = TestGame.Open("Inventory");
        // A comma decimal is accepted and read as 450.5.
        game.Set("MaximumCarryWeight", "450,5");
        game.Click("Apply");
        Assert.True(Shows("Current limit: 450.5"));
        Assert.Equal(450.5f, AdminCarryWeight.GetCustom(Me));
        // Non-numeric text and 0 are rejected, and the previous limit stays in force.
        foreach (string wrong in new[] { "abc", "0" })
        {
            game.Set("MaximumCarryWeight", wrong);
            game.Click("Apply");
            Assert.True(Shows("Enter a weight from 1 to 99999, for example 450 or 450.5."), wrong);
            Assert.Equal(450.5f, AdminCarryWeight.GetCustom(Me));
        }
        game.Click("Reset");
        // Reset removes the custom limit entirely rather than setting a number.
        Assert.Null(AdminCarryWeight.GetCustom(Me));
        game.AssertNoErrors();
    }

    [Fact]
    public void SpawnInWorldDropsTheChosenItemAmountAndQuality()
    {
        using var game = TestGame.Open("Items");
        game.Click("WeaponsFilter");
        game.Click("SwordIron");
        game.Set("ItemAmount", "3");
        game.Set("ItemQualityDropdown", "2");
        game.Click("Spawn in world");
        var swords = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.name.StartsWith("SwordIron")).ToList();
        // Three separate world stacks are spawned, each with quality 2.
        Assert.Equal(3, swords.Count);
        Assert.All(swords, d => Assert.Equal(2, d.m_itemData.m_quality));
        Assert.Contains("Spawned 3 x Iron sword (quality 2).", game.Output.ToString());
        game.AssertNoErrors();
    }

    [Fact]
    public void SpawnInWorldAndInInventoryGiveTheWorldLevel()
    {
        using var game = TestGame.Open("Items");
        // Sets the world level for the whole game; `finally` restores 0 for later tests.
        Game.m_worldLevel = 2;
        try
        {
            game.Set("ItemSearch", "resin");
            game.Click("Resin");
            game.Click("Spawn in world");
            game.Click("Spawn in inventory");
            // Only one world drop exists, so "Spawn in inventory" placed its resin in the
            // inventory.
            ItemDrop drop = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Single(d => d.name.StartsWith("Resin"));
            Assert.Equal(2, drop.m_itemData.m_worldLevel);
            Assert.True(Me.Pickup(drop));
            // The picked-up resin merges into the inventory stack, so both spawns carried the same
            // world level.
            Assert.Single(Me.GetInventory().GetAllItems());
        }
        finally { Game.m_worldLevel = 0; }
        game.AssertNoErrors();
    }

    [Fact]
    public void SpawnInInventoryAddsFoundItems()
    {
        using var game = TestGame.Open("Items");
        game.Set("ItemSearch", "resin");
        game.Click("Resin");
        game.Set("ItemAmount", "100");
        game.Click("Spawn in inventory");
        // `CountItems` sums every resin stack in the inventory.
        Assert.Equal(100, Me.GetInventory().CountItems("$item_resin"));
        Assert.Contains("Added 100 x Resin (quality 1).", game.Output.ToString());
        game.AssertNoErrors();
    }

    [Fact]
    public void SpawnCreatureUsesBiomeStarsAndTamed()
    {
        using var game = TestGame.Open("Creatures");
        game.Click("BF");
        // After clicking BF, Boar is no longer listed.
        Assert.Null(ScreenText.Find("Boar"));
        game.Click("Troll");
        game.Click("2");
        game.Click("Spawn creature");
        // Two stars give a level of 3.
        Assert.Equal(3, Character.GetAllCharacters().Single(c => c.name.StartsWith("Troll")).GetLevel());
        game.Set("CreatureSearch", "boar");
        game.Click("Boar");
        game.Click("Tamed");
        game.Click("Spawn creature");
        Character boar = Character.GetAllCharacters().Single(c => c.name.StartsWith("Boar"));
        Assert.True(boar.IsTamed());
        // The creature spawns within 4 m of the player.
        Assert.True(Vector3.Distance(boar.transform.position, Me.transform.position) < 4f);
        game.AssertNoErrors();
    }

    [Fact]
    public void EspLabelsEachCategoryInRangeThatMatchesTheSearch()
    {
        using var game = new TestGame();
        // Beside the nearest crypt (its proxy is placed when the zone is first visited), with one target of each other kind.
        Vector3 at = TestGame.NearestCrypt.Crypt.m_position;
        // The player stands 10 m east of the crypt, so the dungeon label reads 10m.
        Me.transform.position = at += new Vector3(10f, 0f, 0f);
        Player.Create("Other", at + new Vector3(0f, 0f, 12f), false, 77L);
        // The boar at (0, 20) is 20 m away. The copper and mushroom at (±4, 20) are √416 ≈ 20.4 m
        // away and are labelled 20m.
        foreach (var (prefab, x) in new[] { ("Boar", 0f), ("MineRock_Copper", 4f), ("Pickable_Mushroom", -4f) })
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at + new Vector3(x, 0f, 20f), Quaternion.identity);
        Drop("Resin", at + new Vector3(0f, 0f, 5f));
        game.Frames(3);
        game.Press(KeyCode.F7);
        game.Click("ESP");
        foreach (var (toggle, label) in new[] { ("Players", "Other [12m]"), ("Creatures", "Boar [20m]"), ("Dropped Items", "Resin [5m]"),
            ("Resources", "Copper deposit [20m]"), ("Pickables", "Mushroom [20m]"), ("Dungeons", "Crypt [10m]") })
        {
            // Each category is switched on in turn; 1.6 s lets the labels refresh.
            game.Click("[ ] " + toggle);
            game.Seconds(1.6f);
            Assert.Contains(Host.GuiDrawn, l => l.EndsWith(label));
        }
        game.Set("Max distance", "8");
        game.Seconds(1.6f);
        // An 8 m limit keeps the resin at 5 m and drops the boar at 20 m.
        Assert.Contains(Host.GuiDrawn, l => l.EndsWith("Resin [5m]"));
        Assert.DoesNotContain(Host.GuiDrawn, l => l.EndsWith("Boar [20m]"));
        game.Set("Max distance", "abc");
        // Non-numeric text is not kept; the field shows "300".
        Assert.True(Shows("Max distance: \"300\""));
        game.Set("EspSearch", "boar");
        game.Seconds(1.6f);
        Assert.Contains(Host.GuiDrawn, l => l.EndsWith("Boar [20m]"));
        // The search filters labels by name, so only the boar remains.
        Assert.DoesNotContain(Host.GuiDrawn, l => l.Contains("Resin"));
        game.AssertNoErrors();
    }

    [Fact]
    public void ErrorPathsAreReported()
    {
        using var game = TestGame.Open("Items");
        game.Click("Spawn in world");
        Assert.Contains("Select an item first.", game.Output.ToString());
        game.Set("ItemSearch", "sword");
        game.Click("SwordIron");
        game.Set("ItemAmount", "");
        // An empty amount is shown as "1".
        Assert.True(Shows("Amount: \"1\""));
        // Forty swords leave no room for another item.
        for (int i = 0; i < 40; i++) Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>().m_itemData.Clone());
        game.Click("Spawn in inventory");
        Assert.Contains("Not enough inventory space.", game.Output.ToString());
        game.Click("Creatures");
        game.Click("Spawn creature");
        Assert.Contains("Select a creature first.", game.Output.ToString());
        // Nobody resets dungeons or terrain while a player is at dungeon height.
        game.Click("Tools");
        // 5000 m up is far above the 1000 m dungeon threshold, so both resets refuse to run.
        Me.transform.position += Vector3.up * 5000f;
        game.Click("Reset dungeons");
        game.Seconds(1f);
        Assert.Contains("Dungeon reset cancelled: Player appears to be inside a dungeon.", game.Output.ToString());
        game.Click("Reset terrain");
        Assert.Contains("Terrain reset cancelled: Leave the dungeon before resetting terrain.", game.Output.ToString());
    }
}
