/*
 * Drives each cheat through the admin panel by clicking its label, then calls the game's own
 * methods and reads the result back from the game. The results checked are stamina, eitr, carry
 * weight, placement, piece health, durability, portal use, death losses, ship speed, movement and
 * crafting. Every test opens its own TestGame in a using declaration, so the game is disposed at
 * the end and no toggle state carries into the next test. Most tests click a toggle twice, so the
 * second half checks that the game's normal behaviour comes back.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace ValheimAdminTool.Tests;

/// <summary>The cheats whose patches reach the game: each toggled through the panel, its effect read from the game.</summary>
public class CheatPatchTests
{
    /// <summary>
    /// Clones the prefab's item data so the test changes only its own copy, then adds it to the
    /// local player's inventory. The test fails at once if the inventory refuses the item. The
    /// tests later read durability and quality from the object returned here.
    /// </summary>
    private static ItemDrop.ItemData Give(string prefab)
    {
        var item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        Assert.True(Player.m_localPlayer.GetInventory().AddItem(item));
        return item;
    }

    [Fact]
    public void UnlimitedStaminaStopsTheDrain()
    {
        using var game = TestGame.Open();
        var player = Player.m_localPlayer;
        // Starting stamina here is 50. With the toggle on, using 20 leaves it at 50; with it off,
        // the same use gives 50 − 20 = 30.
        game.Click("Unlimited Stamina");
        player.UseStamina(20f);
        Assert.Equal(50f, player.GetStamina());
        game.Click("Unlimited Stamina");
        player.UseStamina(20f);
        Assert.Equal(30f, player.GetStamina());
    }

    [Fact]
    public void UnlimitedEitrStopsTheDrain()
    {
        using var game = TestGame.Open();
        var player = Player.m_localPlayer;
        // Both current and maximum eitr are set to 40 so the drain can be measured; with the
        // toggle off, 40 − 10 = 30.
        player.m_eitr = player.m_maxEitr = 40f;
        game.Click("Unlimited Eitr");
        player.UseEitr(10f);
        Assert.Equal(40f, player.GetEitr());
        game.Click("Unlimited Eitr");
        player.UseEitr(10f);
        Assert.Equal(30f, player.GetEitr());
    }

    [Fact]
    public void NoCarryLimitAndCustomWeightSetTheMaximumAndTheToggleWins()
    {
        using var game = TestGame.Open();
        var player = Player.m_localPlayer;
        game.Click("No Carry Limit");
        Assert.Equal(99999f, player.GetMaxCarryWeight());
        game.Click("Inventory");
        // The custom weight is typed with a comma as the decimal separator and must be read as
        // 450.5.
        Assert.True(ScreenText.Set("MaximumCarryWeight", "450,5"));
        game.Click("Apply");
        // While No Carry Limit is on, the maximum stays at 99999 whatever custom weight is
        // applied; the custom value takes effect only once the toggle is turned off.
        Assert.Equal(99999f, player.GetMaxCarryWeight());
        // The toggle is on the Cheats tab, so the panel is switched back to that tab before
        // clicking it.
        game.Click("Cheats");
        game.Click("No Carry Limit");
        Assert.Equal(450.5f, player.GetMaxCarryWeight());
        game.Click("Inventory");
        // Reset on the Inventory tab drops the custom weight, which gives 300.
        game.Click("Reset");
        Assert.Equal(300f, player.GetMaxCarryWeight());
    }

    [Fact]
    public void BuildEverywherePlacesPiecesInANoBuildLocation()
    {
        using var game = TestGame.Open();
        var player = Player.m_localPlayer;
        // A Location component at the player's position makes placement nearby fail, and the
        // centre message is captured in game.Output.
        new GameObject("Location").AddComponent<Location>().transform.position = player.transform.position;
        var wall = ZNetScene.instance.GetPrefab("wood_wall").GetComponent<Piece>();
        // No placement cost removes material requirements, so only the location rule decides
        // whether the piece is placed.
        player.SetNoPlacementCost(true);
        Vector3 at = player.transform.position + Vector3.forward * 3f;
        Assert.Null(player.PlacePiece(wall, at, Quaternion.identity));
        Assert.Contains("[Center] A mystical force stops you", game.Output.ToString());
        game.Click("Build Everywhere");
        Assert.NotNull(player.PlacePiece(wall, at, Quaternion.identity));
        // Turning the cheat off must bring back the refusal at the same spot.
        game.Click("Build Everywhere");
        Assert.Null(player.PlacePiece(wall, at, Quaternion.identity));
    }

    [Fact]
    public void NoStructuralDamageKeepsPieceHealth()
    {
        using var game = TestGame.Open();
        var piece = new GameObject("wood_wall").AddComponent<WearNTear>();
        var hit = new HitData();
        // A bare wood_wall with WearNTear starts at 50 health. A blunt hit of 10 leaves 50 with
        // the cheat on and 50 − 10 = 40 with it off.
        hit.m_damage.m_blunt = 10f;
        game.Click("No Structural Damage");
        piece.Damage(hit);
        Assert.Equal(50f, piece.GetHealth());
        game.Click("No Structural Damage");
        piece.Damage(hit);
        Assert.Equal(40f, piece.GetHealth());
    }

    [Fact]
    public void DisableDurabilityLossKeepsEquipmentWeaponAndToolDurability()
    {
        using var game = TestGame.Open();
        var player = Player.m_localPlayer;
        var torch = Give("Torch");
        var club = Give("Club");
        var hammer = Give("Hammer");
        // The torch and hammer are marked as equipped. A drain of 1 on the torch lets one second
        // of game time wear it visibly.
        torch.m_equipped = hammer.m_equipped = true;
        torch.m_shared.m_durabilityDrain = 1f;
        var wall = ZNetScene.instance.GetPrefab("wood_wall").GetComponent<Piece>();
        player.SetNoPlacementCost(true);
        // Wear applies each kind of wear once: one second of time for the equipped torch, one
        // weapon use for the club, and one placed piece for the hammer.
        void Wear()
        {
            game.Seconds(1f);
            new Attack { m_character = player, m_weapon = club }.WearWeapon();
            Assert.NotNull(player.PlacePiece(wall, player.transform.position + Vector3.forward * 3f, Quaternion.identity));
        }
        game.Click("Disable Durability Loss");
        Wear();
        Assert.Equal(new[] { 100f, 100f, 100f }, new[] { torch.m_durability, club.m_durability, hammer.m_durability });
        game.Click("Disable Durability Loss");
        Wear();
        // With the cheat off, a weapon use and a placement each cost one point (100 → 99), while
        // the torch loses durability to its timed drain.
        Assert.True(torch.m_durability < 100f && club.m_durability == 99f && hammer.m_durability == 99f);
    }

    [Fact]
    public void UnrestrictedPortalsLetsRestrictedItemsThrough()
    {
        using var game = TestGame.Open();
        var player = Player.m_localPlayer;
        // Marking the carried ore as non-teleportable makes the portal refuse the player unless
        // the cheat is on.
        Give("CopperOre").m_shared.m_teleportable = false;
        var portal = new GameObject("portal_wood").AddComponent<TeleportWorld>();
        portal.m_target = new GameObject("portal_wood").AddComponent<TeleportWorld>();
        // The target is placed far from the player, so the distance check proves that the player
        // actually moved.
        portal.m_target.transform.position = new Vector3(100f, 40f, 100f);
        Assert.False(portal.Teleport(player));
        game.Click("Unrestricted Portals");
        Assert.True(portal.Teleport(player));
        Assert.True(Vector3.Distance(player.transform.position, portal.m_target.transform.position) < 2f);
        game.Click("Unrestricted Portals");
        game.Seconds(1f);
        Assert.False(portal.Teleport(player));
    }

    [Fact]
    public void DeathTogglesKeepItemsFoodStatusAndSkills()
    {
        using var game = TestGame.Open();
        var player = Player.m_localPlayer;
        void Die(params string[] toggles)
        {
            // Respawning first lets Die run again after an earlier death. Each run refills the
            // state that the toggles protect: one Wood, a Raspberry meal, the rested effect and
            // Swords at 50.
            player.Respawn(player.transform.position);
            Give("Wood");
            player.EatFood(ObjectDB.instance.GetItemPrefab("Raspberry").GetComponent<ItemDrop>().m_itemData);
            player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested);
            player.GetSkills().GetSkill(Skills.SkillType.Swords).m_level = 50f;
            // Each click flips a toggle. So the second call turns item and skill protection off
            // again while turning food and status protection on.
            foreach (string toggle in toggles) game.Click(toggle);
            player.SetHealth(0f);
            Assert.True(player.IsDead());
        }
        Die("Disable Item Loss", "Disable Skill Loss");
        // With item and skill protection on, the Wood stays in the inventory, no tombstone appears
        // and the skill keeps 50. Food and rested were not protected and are gone.
        Assert.Equal(1, player.GetInventory().NrOfItems());
        Assert.Empty(Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None));
        Assert.Equal(50f, player.GetSkills().GetSkillLevel(Skills.SkillType.Swords));
        Assert.Empty(player.GetFoods());
        Assert.False(player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectRested));
        Die("Disable Item Loss", "Disable Skill Loss", "Disable Food Loss", "Disable Status Loss");
        // Now the items go to a single tombstone and Swords drops below 50, while the meal and the
        // rested effect survive.
        Assert.Equal(0, player.GetInventory().NrOfItems());
        Assert.Single(Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None));
        Assert.True(player.GetSkills().GetSkillLevel(Skills.SkillType.Swords) < 50f);
        Assert.Single(player.GetFoods());
        Assert.True(player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectRested));
        Assert.Equal(32f, player.GetMaxHealth());
    }

    [Fact]
    public void WindInBackAndSpeedHackDriveTheLocalShip()
    {
        using var game = TestGame.Open();
        var player = Player.m_localPlayer;
        var ship = new GameObject("Karve").AddComponent<Ship>();
        // The ship starts facing straight into the wind. After Wind in back, its forward axis must
        // point along the wind (dot product above 0.99) and the ship must move.
        ship.transform.rotation = Quaternion.LookRotation(-EnvMan.instance.GetWindDir());
        var helm = new GameObject("helm");
        helm.transform.SetParent(ship.transform, false);
        var chair = helm.AddComponent<Chair>();
        chair.m_inShip = true;
        // Sitting in a chair marked as in-ship puts the player at the helm. Two frames after each
        // change let the ship update.
        Assert.True(chair.Interact(player));
        game.Frames(2);
        Assert.Equal(0f, ship.m_speed);
        game.Click("Wind in back");
        game.Frames(2);
        float sailing = ship.m_speed;
        Assert.True(sailing > 0f && Vector3.Dot(EnvMan.instance.GetWindDir(), ship.transform.forward) > 0.99f);
        game.Click("Speed hack");
        game.Frames(2);
        // Speed hack triples the speed reached with the wind cheat, checked to three decimal
        // places, and turning it off returns to that speed.
        Assert.Equal(sailing * 3f, ship.m_speed, 3);
        game.Click("Speed hack");
        game.Frames(2);
        Assert.Equal(sailing, ship.m_speed, 3);
        game.Click("Wind in back");
        game.Frames(2);
        Assert.Equal(0f, ship.m_speed);
    }

    [Fact]
    public void SpeedHackOffRestoresAShipLeftBeforehand()
    {
        using var game = TestGame.Open();
        var ship = new GameObject("Karve").AddComponent<Ship>();
        var chair = new GameObject("helm").AddComponent<Chair>();
        chair.transform.SetParent(ship.transform, false);
        chair.m_inShip = true;
        // The sail force factor is read before the hack, and it must be tripled while the player
        // is at the helm.
        float force = ship.m_sailForceFactor;
        Assert.True(chair.Interact(Player.m_localPlayer));
        game.Click("Speed hack");
        game.Frames(2);
        Assert.Equal(force * 3f, ship.m_sailForceFactor);
        // The player leaves the ship before the hack is switched off. The factor must still return
        // exactly to the value read at the start.
        Player.m_localPlayer.AttachStop();
        game.Click("Speed hack");
        Assert.Equal(force, ship.m_sailForceFactor);
    }

    [Fact]
    public void SpeedSlidersScaleWalkingAndTheRiddenMount()
    {
        using var game = TestGame.Open("Speeds");
        var player = Player.m_localPlayer;
        // A Lox is spawned three units to the player's right and tamed before its saddle is used.
        var lox = Object.Instantiate(ZNetScene.instance.GetPrefab("Lox"), player.transform.position + Vector3.right * 3f, Quaternion.identity).GetComponent<Character>();
        lox.GetComponent<Tameable>().Tame();
        // Holds W for one second of game time, then waits two frames, and returns the horizontal
        // distance covered, ignoring any change in height.
        float Walk(Character walker)
        {
            Vector3 start = walker.transform.position;
            Input.SetKey(KeyCode.W, true);
            game.Seconds(1f);
            Input.SetKey(KeyCode.W, false);
            game.Frames(2);
            return Vector3.Distance(new Vector3(start.x, 0f, start.z), new Vector3(walker.transform.position.x, 0f, walker.transform.position.z));
        }
        Assert.True(ScreenText.Set("Walking", "200"));
        Assert.True(ScreenText.Set("Mounted", "200"));
        // Escape closes the panel so that the W key reaches the game.
        game.Press(KeyCode.Escape);
        // At 200%, one second of walking covers about 8 units. The ridden Lox also covers about 8
        // at 200% Mounted, and about 4 after Reset all to 100%.
        Assert.InRange(Walk(player), 7.5f, 8.5f);
        Assert.True(lox.GetComponent<Sadle>().Interact(player));
        Assert.InRange(Walk(lox), 7.5f, 8.5f);
        // F7 reopens the panel so that the reset can be clicked.
        game.Press(KeyCode.F7);
        game.Click("Reset all to 100%");
        game.Press(KeyCode.Escape);
        Assert.InRange(Walk(lox), 3.5f, 4.5f);
    }

    [Fact]
    public void VirtualWorkbenchReportsItsLevelCountsAsCheatedAndLapses()
    {
        using var game = TestGame.Open("Workbenches");
        var player = Player.m_localPlayer;
        player.SetNoPlacementCost(true);
        var bow = Give("Bow");
        var recipe = ObjectDB.instance.GetRecipe(bow);
        Assert.True(ScreenText.Set("VirtualWorkbenchType", "Workbench"));
        game.Frames();
        Assert.True(ScreenText.Set("VirtualWorkbenchLevel", "Level 2 (1 upgrades)"));
        game.Click("Open workbench");
        // Opening the workbench gives the player a generated station named VAT Virtual Workbench
        // at the chosen level 2, and that station reports itself as cheated.
        var station = player.GetCurrentCraftingStation();
        Assert.Equal("VAT Virtual Workbench", station.name);
        Assert.Equal(2, station.GetLevel());
        Assert.True(station.IsCheated());
        // Crafting an existing bow here is an upgrade. After three seconds its quality is 2, and
        // because the station is cheated the Crafting skill gains nothing: level plus accumulator
        // stays 0.
        InventoryGui.instance.OnCraftPressed(recipe, bow);
        game.Seconds(3f);
        Assert.Equal(2, bow.m_quality);
        Assert.Equal(0f, player.GetSkills().GetSkillLevel(Skills.SkillType.Crafting) + player.GetSkills().GetSkill(Skills.SkillType.Crafting).m_accumulator);
        // Another station replaces the virtual one.
        var real = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench")).GetComponent<CraftingStation>();
        player.SetCraftingStation(real);
        game.Frames();
        // Unity's overloaded equality makes a destroyed object compare equal to null, so this
        // proves the virtual station was removed when a real one took its place.
        Assert.True(station == null);
        Assert.False(real.IsCheated());
        // A craft after the station lapsed (the player is teleporting) is refused.
        InventoryGui.instance.Hide();
        game.Press(KeyCode.F7);
        game.Click("Open workbench");
        InventoryGui.instance.OnCraftPressed(recipe, bow);
        // The craft is queued, then a teleport starts before DoCrafting runs it. The bow must
        // therefore stay at quality 2, and the player must end up with no station.
        player.TeleportTo(player.transform.position, Quaternion.identity, distantTeleport: false);
        InventoryGui.instance.DoCrafting(player);
        Assert.Equal(2, bow.m_quality);
        Assert.Null(player.GetCurrentCraftingStation());
    }
}
