/*
 * Checks the Cheats, Skills and Speeds tabs by clicking or setting each control by its on-screen
 * label. Each test then reads the game state, the panel text or the centre messages collected in
 * game.Output. Toggles are checked both ways, sliders through the percentage they store. The last
 * test covers inputs that are refused, clamped or reported, and the loss of access. A hit from
 * PlayerHit always pushes along +z, so knockback can be measured on that axis alone.
 */
using System;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace ValheimAdminTool.Tests;

// Cheats, Skills and Speeds tabs (J5, J6, J9-J13, J15, J18, J21-J29, J36-J44).
public class CheatTabTests
{
    private static Player Me => Player.m_localPlayer;

    /// <summary>
    /// Clones the prefab's item data with the given stack size and adds it to no inventory. Tests
    /// that need the item carried add it themselves; others pass it only to GetRecipe to look up
    /// its recipe.
    /// </summary>
    private static ItemDrop.ItemData Item(string prefab, int stack = 1)
    {
        var item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        return item;
    }

    /// <summary>
    /// Spawns a Boar two units in front of the player, on the +z side, which is the direction
    /// PlayerHit pushes it.
    /// </summary>
    private static Character Boar() =>
        UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), Me.transform.position + Vector3.forward * 2f, Quaternion.identity).GetComponent<Character>();

    private static HitData PlayerHit(Character target)
    {
        // The push of 50 along +z is what the knockback tests measure. The hit also carries a
        // single point of slash damage, with the local player set as attacker.
        var hit = new HitData { m_pushForce = 50f, m_dir = Vector3.forward, m_point = target.transform.position };
        hit.m_damage.m_slash = 1f;
        hit.SetAttacker(Me);
        return hit;
    }

    [Theory]
    [InlineData("God Mode")]
    [InlineData("Debug Mode")]
    [InlineData("Fly Mode")]
    [InlineData("FreeCam Mode")]
    [InlineData("Ghost Mode")]
    [InlineData("No Build Cost")]
    public void ToggleSwitchesTheGameMode(string label)
    {
        using var game = TestGame.Open();
        // Each label maps to the game flag that proves its mode is on. Debug Mode must set both
        // the player's debug flag and the terminal's cheat flag. FreeCam uses GameCamera.InFreeFly
        // directly as the delegate.
        Func<bool> on = label switch
        {
            "God Mode" => () => Me.InGodMode(),
            "Debug Mode" => () => Player.m_debugMode && Terminal.m_cheat,
            "Fly Mode" => () => Me.IsDebugFlying(),
            "FreeCam Mode" => GameCamera.InFreeFly,
            "Ghost Mode" => () => Me.InGhostMode(),
            _ => () => Me.NoCostCheat(),
        };
        Assert.False(on());
        game.Click(label);
        Assert.True(on());
        // While a mode is on, its panel line is prefixed with [x].
        Assert.Equal("[x] " + label, ScreenText.Find(label).Line);
        game.Click(label);
        Assert.False(on());
    }

    [Fact]
    public void DebugModeAdoptsTheGamesFlyAndNoCostKeysSoLosingAccessEndsThem()
    {
        using var game = TestGame.Open();
        game.Click("Debug Mode");
        game.Press(KeyCode.Escape);
        // With the panel closed, the game's own Z and B keys turn on flying and no-cost once Debug
        // Mode is on.
        game.Press(KeyCode.Z);
        game.Press(KeyCode.B);
        Assert.True(Me.IsDebugFlying() && Me.NoCostCheat());
        // Destroying the ZNet object removes access. After two frames, the modes started through
        // the game's keys must be off, along with both debug flags.
        UnityEngine.Object.Destroy(ZNet.instance.gameObject);
        game.Frames(2);
        Assert.False(Me.IsDebugFlying() || Me.NoCostCheat() || Player.m_debugMode || Terminal.m_cheat);
    }

    [Fact]
    public void InfiniteJumpsJumpAgainInTheAir()
    {
        using var game = TestGame.Open();
        game.Click("Infinite Jumps");
        game.Press(KeyCode.Escape);
        game.Press(KeyCode.Space);
        // After one second the player is off the ground and falling (vertical velocity below 0),
        // so the next Space is an air jump. An upward speed above 7 shows that it happened.
        game.Seconds(1);
        Assert.False(Me.IsOnGround());
        Assert.True(Me.m_velocity.y < 0f);
        game.Press(KeyCode.Space);
        Assert.True(Me.m_velocity.y > 7f);
    }

    [Fact]
    public void NoClipTurnsCollidersOffKeepsThePlayerOutOfWaterAndRestoresThem()
    {
        using var game = TestGame.Open();
        var water = new GameObject("Lake").AddComponent<WaterVolume>();
        // The water volume is raised 3 units above the player so that the player starts inside it,
        // as the first assert confirms.
        water.transform.position = Me.transform.position + Vector3.up * 3f;
        game.Frames(2);
        Assert.Contains(Me, water.m_inWater);
        Collider body = Me.GetComponent<Collider>();
        game.Click("NoClip Mode");
        // A repeated enable must not record the colliders as off.
        AdminActions.OnNoClipModeToggled(true);
        game.Frames(2);
        Assert.False(body.enabled);
        Assert.True(Me.IsDebugFlying());
        Assert.DoesNotContain(Me, water.m_inWater);
        // While NoClip is on, the player is dropped from the water volume's list and the reported
        // liquid level is -10000.
        Assert.Equal(-10000f, Me.GetLiquidLevel());
        game.Click("NoClip Mode");
        // A single click off restores the collider even after the repeated enable.
        Assert.True(body.enabled);
        Assert.False(Me.IsDebugFlying());
    }

    [Fact]
    public void DisableFoodDegradationStopsTheFoodTimer()
    {
        using var game = TestGame.Open();
        Me.EatFood(Item("Raspberry"));
        Player.Food food = Me.GetFoods()[0];
        // The remaining time is read before the toggle. With it on, three seconds pass with no
        // change; with it off, the same three seconds take more than 2 off.
        float left = food.m_time;
        game.Click("Disable Food Degradation");
        game.Seconds(3);
        Assert.Equal(left, food.m_time);
        game.Click("Disable Food Degradation");
        game.Seconds(3);
        Assert.True(food.m_time < left - 2f);
    }

    [Fact]
    public void InstantCraftingFinishesOnTheNextFrame()
    {
        using var game = TestGame.Open();
        game.Click("Instant Crafting");
        // The six Wood supply the Club recipe. With Instant Crafting on, the club is in the
        // inventory after two frames.
        Me.GetInventory().AddItem(Item("Wood", 6));
        InventoryGui.instance.Show(null);
        InventoryGui.instance.OnCraftPressed(ObjectDB.instance.GetRecipe(Item("Club")));
        game.Frames(2);
        Assert.Equal(1, Me.GetInventory().CountItems("$item_club"));
    }

    [Fact]
    public void ForgeAlwaysSucceedMakesUpgradesAtAnUpgraderSucceed()
    {
        using var game = TestGame.Open();
        // Click takes several labels and clicks them in order, so No Build Cost is turned on as
        // well.
        game.Click("Forge: Always Succeed", "No Build Cost");
        var forge = new GameObject("forge").AddComponent<CraftingStation>();
        forge.m_name = "$piece_forge";
        // The forge station is marked as an upgrader and given one extension before the player
        // uses it.
        forge.m_upgrader = true;
        new GameObject("forge_ext1").AddComponent<StationExtension>().m_craftingStation = forge;
        Me.SetCraftingStation(forge);
        ItemDrop.ItemData axe = Item("AxeBronze");
        // An upgrade chance of 0 leaves the success of the upgrade to the cheat, so quality 2
        // after three seconds shows the cheat at work.
        axe.m_shared.m_upgradeChance = 0f;
        Me.GetInventory().AddItem(axe);
        InventoryGui.instance.Show(null);
        InventoryGui.instance.OnCraftPressed(ObjectDB.instance.GetRecipe(axe), axe);
        game.Seconds(3);
        Assert.Equal(2, axe.m_quality);
    }

    [Fact]
    public void MapTeleportMovesThePlayerToTheShiftClickedPoint()
    {
        using var game = TestGame.Open();
        game.Click("Map Teleport");
        game.Press(KeyCode.Escape);
        Minimap map = Minimap.instance;
        map.SetMapMode(Minimap.MapMode.Large);
        // The mouse is placed at the screen point of world position (300, -200) on the large map.
        // Shift with the left button then sends the teleport request.
        Input.mousePosition = map.WorldToScreenPoint(new Vector3(300f, 0f, -200f));
        game.Press(KeyCode.LeftShift, KeyCode.Mouse0);
        // The position is compared to one decimal place, and the map must be back in small mode
        // afterwards.
        Assert.Equal(300f, Me.transform.position.x, 1);
        Assert.Equal(-200f, Me.transform.position.z, 1);
        Assert.Equal(Minimap.MapMode.Small, map.m_mode);
        Assert.Contains("[Center] Map teleport: 300, -200.", game.Output.ToString());
    }

    [Fact]
    public void QuickHealRestoresFullHealth()
    {
        using var game = TestGame.Open();
        Me.SetHealth(5f);
        game.Click("Quick Heal");
        Assert.Equal(Me.GetMaxHealth(), Me.GetHealth());
    }

    [Fact]
    public void GiveOneHourRestedAddsALongRestedEffectAndKeepsTheComfortLevel()
    {
        using var game = TestGame.Open();
        Me.m_comfortLevel = 2;
        game.Click("Give 1H Rested");
        StatusEffect rested = Me.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested);
        // The rested effect must last 300 + 52 × 60 = 3420 seconds, and the comfort level set
        // beforehand must stay at 2.
        Assert.Equal(300f + 52 * 60f, rested.m_ttl);
        Assert.Equal(2, Me.m_comfortLevel);
    }

    [Fact]
    public void ExploreMapClearsTheFogEverywhere()
    {
        using var game = TestGame.Open();
        game.Click("Explore Map");
        // Every entry of the explored array must be set.
        Assert.Equal(Minimap.instance.m_explored.Length, Minimap.instance.ExploredCount());
    }

    [Fact]
    public void RevealPoiPinsTheBossAndTraderAndHidePoiRemovesThem()
    {
        using var game = TestGame.Open();
        game.Click("Reveal POI");
        string[] pins = Minimap.instance.m_pins.Select(pin => pin.m_name).ToArray();
        Assert.Contains("$enemy_eikthyr (boss)", pins);
        // The trader pin's name continues after Haldor, so only its start is checked.
        Assert.Contains(pins, name => name.StartsWith("Haldor ("));
        Assert.Contains("[Center] Revealed 2 POI.", game.Output.ToString());
        // Bosses are coloured red by the pin update patch.
        Assert.Equal(new Color(1f, 0.4f, 0.35f), Minimap.instance.m_pins.First(pin => pin.m_type == Minimap.PinType.Boss).m_iconElement.color);
        game.Click("Hide POI");
        // Hide POI leaves the pin list empty.
        Assert.Empty(Minimap.instance.m_pins);
        Assert.Contains("[Center] POI markers hidden.", game.Output.ToString());
    }

    [Fact]
    public void ShowWorldSeedShowsTheSeed()
    {
        using var game = TestGame.Open();
        game.Click("Show World Seed");
        Assert.Contains("[Center] World seed: StandInSeed", game.Output.ToString());
    }

    [Fact]
    public void ResetMapForgetsTheExploredMapAndThePoiPins()
    {
        using var game = TestGame.Open();
        game.Click("Explore Map", "Reveal POI", "Reset Map");
        Assert.True(Minimap.instance.ExploredCount() < 100);
        Assert.Empty(Minimap.instance.m_pins);
    }

    [Fact]
    public void MoonGravitySlowsTheFallAndSparesFallDamage()
    {
        using var game = TestGame.Open();
        game.Click("Moon Gravity");
        game.Press(KeyCode.Escape);
        // The expected start height is recorded before the player is lifted 30 units. After one
        // second the drop must be only 0.5 to 2 units; eight seconds later the player must have
        // landed at full health, so the fall did no damage.
        float start = Me.transform.position.y + 30f;
        Me.transform.position += Vector3.up * 30f;
        game.Seconds(1);
        Assert.InRange(start - Me.transform.position.y, 0.5f, 2f);
        game.Seconds(8);
        Assert.True(Me.IsOnGround());
        Assert.Equal(Me.GetMaxHealth(), Me.GetHealth());
    }

    [Fact]
    public void SuperKnockbackPushesStruckCreaturesFar()
    {
        using var game = TestGame.Open();
        Character boar = Boar();
        game.Frames();
        float Thrown()
        {
            Vector3 from = boar.transform.position;
            boar.Damage(PlayerHit(boar));
            game.Seconds(2f);
            return boar.transform.position.z - from.z;
        }
        // The first throw, without the cheat, sets the baseline. With Super Knockback the same hit
        // must push the boar more than ten times as far along z.
        float plain = Thrown();
        game.Click("Super Knockback");
        Assert.True(plain > 0.5f && Thrown() > plain * 10f);
    }

    [Fact]
    public void BouncyModeJumpsAgainOnLanding()
    {
        using var game = TestGame.Open();
        game.Click("Bouncy Mode");
        game.Press(KeyCode.Escape);
        float ground = Me.transform.position.y;
        game.Press(KeyCode.Space);
        // One jump lasts about 1.6 s; at 2.5 s the player is high in the second, automatic one.
        game.Seconds(2.5f);
        Assert.True(Me.transform.position.y > ground + 2f);
    }

    [Fact]
    public void PartyHitsBurstConfettiAtTheHitAndClearItWhenOff()
    {
        using var game = TestGame.Open();
        game.Click("Party Hits");
        Character boar = Boar();
        game.Frames();
        boar.Damage(PlayerHit(boar));
        // Exactly one burst object must exist, placed at the hit point, which PlayerHit sets to
        // the boar's position.
        GameObject burst = Host.Objects.Single(go => go.name == "VAT Party Hit");
        Assert.Equal(boar.transform.position, burst.transform.position);
        game.Click("Party Hits");
        // Once the toggle is off, the burst object may remain, but none may be active.
        Assert.DoesNotContain(Host.Objects, go => go.name == "VAT Party Hit" && go.activeInHierarchy);
    }

    [Fact]
    public void SuperJumpSliderScalesTheJumpAndResetRestoresIt()
    {
        using var game = TestGame.Open();
        game.Set("Super Jump", "200");
        // The line after the slider's own line shows its value as a percentage.
        Assert.Equal("200%", ScreenText.Controls().Select(c => c.Line).SkipWhile(l => l != "Super Jump: <200>").ElementAt(1));
        game.Press(KeyCode.Escape);
        game.Press(KeyCode.Space);
        // At 200%, the upward speed on take-off exceeds 15.
        Assert.True(Me.m_velocity.y > 15f);
        game.Press(KeyCode.F7);
        game.Click("Reset");
        // Reset restores the slider's stored value to 100%.
        Assert.Equal(100, AdminFun.GetPercent(AdminFunSlider.SuperJump));
    }

    [Fact]
    public void GiantTinySliderScalesThePlayerAndItsBody()
    {
        using var game = TestGame.Open();
        game.Set("Giant / Tiny", "150");
        Assert.Equal(1.5f, Me.transform.localScale.y, 3);
        // The body height of 1.8 at normal size scales with the player: 1.8 × 1.5 = 2.7.
        Assert.Equal(1.8f * 1.5f, Me.GetHeight(), 3);
        // Reset#2 is the reset for this slider and brings the scale back to 1.
        game.Click("Reset#2");
        Assert.Equal(1f, Me.transform.localScale.y, 3);
    }

    [Fact]
    public void BossPowerButtonsGrantEachForsakenPower()
    {
        using var game = TestGame.Open();
        // Each button must leave the player with the status effect whose name GetStableHashCode
        // hashes to the checked ID; the effect name doubles as the assert message.
        foreach (var (button, effect) in new[] { ("Eikthyr", "GP_Eikthyr"), ("The Elder", "GP_TheElder"), ("Bonemass", "GP_Bonemass"),
            ("Moder", "GP_Moder"), ("Yagluth", "GP_Yagluth"), ("The Queen", "GP_Queen"), ("Fader", "GP_Fader") })
        {
            game.Click(button);
            Assert.True(Me.GetSEMan().HaveStatusEffect(effect.GetStableHashCode()), effect);
        }
        Assert.Contains("[Center] Boss power activated.", game.Output.ToString());
    }

    [Fact]
    public void SkillSliderSetsTheSkillLevel()
    {
        using var game = TestGame.Open("Skills");
        game.Set("Swords", "55");
        Assert.Equal(55f, Me.GetSkills().GetSkillLevel(Skills.SkillType.Swords));
    }

    [Fact]
    public void SpeedSlidersStoreThePercentagesAndResetButtonsRestoreThem()
    {
        using var game = TestGame.Open("Speeds");
        game.Set("Walking", "150");
        game.Set("Flying", "250");
        Assert.Equal(150, AdminSpeeds.GetPercent(AdminSpeedKind.Walking));
        Assert.Equal(250, AdminSpeeds.GetPercent(AdminSpeedKind.Flying));
        // Reset#4 resets only Flying, so Walking keeps 150, while Reset all to 100% brings Flying
        // back to 100 as well.
        game.Click("Reset#4");
        Assert.Equal(150, AdminSpeeds.GetPercent(AdminSpeedKind.Walking));
        Assert.Equal(100, AdminSpeeds.GetPercent(AdminSpeedKind.Flying));
        game.Set("Flying", "250");
        game.Click("Reset all to 100%");
        Assert.Equal(100, AdminSpeeds.GetPercent(AdminSpeedKind.Flying));
    }

    [Fact]
    public void MistakesAreRefusedClampedOrReported()
    {
        using var game = TestGame.Open();
        // Sliders past their range are clamped.
        game.Set("Super Jump", "900");
        // 900 is clamped to the top of the range, 500.
        Assert.Equal(500, AdminFun.GetPercent(AdminFunSlider.SuperJump));
        // A second map click while the first teleport is still running is refused.
        game.Click("Map Teleport");
        game.Press(KeyCode.Escape);
        Minimap.instance.SetMapMode(Minimap.MapMode.Large);
        // The second Shift-click comes with no wait, so the first teleport is still running. The
        // map is put back into large mode between the clicks because a teleport returns it to
        // small.
        game.Press(KeyCode.LeftShift, KeyCode.Mouse0);
        Minimap.instance.SetMapMode(Minimap.MapMode.Large);
        game.Press(KeyCode.LeftShift, KeyCode.Mouse0);
        Assert.Contains("[Center] A teleport is already in progress.", game.Output.ToString());
        // Show World Seed without a world says so.
        game.Press(KeyCode.Escape);
        game.Seconds(1);
        game.Press(KeyCode.F7);
        World world = ZNet.World;
        ZNet.World = null;
        game.Click("Show World Seed");
        // The world is restored straight after the click so that later checks still have one; the
        // message has already been written.
        ZNet.World = world;
        Assert.Contains("[Center] World seed is not available. Enter a world first.", game.Output.ToString());
        // Reveal POI on a host before the world's locations are generated says so.
        ZoneSystem.instance.m_locationsGenerated = false;
        game.Click("Reveal POI");
        Assert.Contains("[Center] World locations are still being prepared. Try Reveal POI again shortly.", game.Output.ToString());
        // The refused reveal must add no pins.
        Assert.Empty(Minimap.instance.m_pins);
        // Without access a toggle turned on stays off and a button does nothing.
        Me.SetHealth(5f);
        // DestroyImmediate removes access without waiting for a frame. The controls are still
        // found and clicked, but they change nothing.
        UnityEngine.Object.DestroyImmediate(ZNet.instance.gameObject);
        Assert.True(ScreenText.Click("God Mode") && ScreenText.Click("Quick Heal"));
        Assert.False(Me.InGodMode());
        Assert.Equal(5f, Me.GetHealth());
    }
}
