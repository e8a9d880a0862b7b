/*
 * Checks how the admin panel adapts when optional plug-ins are loaded beside it. One test compares
 * the panel drawn without and with the decorating plug-in. The other two load the add-on held in
 * Eaqs and drive AdminInventory resizing, both through the panel and directly, including the cases
 * where the add-on's hook or grid layout is missing.
 */
using System;
using System.Linq;
using Example;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValheimAdminTool.Tests;

public class OptionalPluginTests
{
    private static readonly Type Eaqs = typeof(EquipmentAndQuickSlots.EquipmentAndQuickSlotsPlugin);

    /// <summary>
    /// Only an active panel counts, so this is null while the panel is closed.
    /// </summary>
    private static GameObject Panel() => Host.Objects.FirstOrDefault(go => go.name == "AdminPanel" && go.activeInHierarchy);
    private static bool Shows(string text) => ScreenText.Controls().Any(c => c.Label.Contains(text));

    [Fact]
    public void AugaDecoratesThePanelOnlyWhenLoaded()
    {
        // The God Mode toggle colour from an undecorated game, compared later with the decorated
        // one.
        Color plainToggle;
        using (var plain = new TestGame())
        {
            plain.Press(KeyCode.F7);
            Assert.Null(Panel().transform.Find("Auga decoration"));
            Assert.True(Panel().GetComponent<Outline>().enabled);
            Assert.Null(ScreenText.Find("Cheats").Component.transform.Find("Auga button decoration"));
            plainToggle = ScreenText.Find("God Mode").Component.GetComponent<Image>().color;
        }
        using var game = new TestGame(plugins: new[] { typeof(Auga.AugaPlugin) });
        game.Press(KeyCode.F7);
        GameObject panel = Panel();
        Assert.Equal("Auga decoration", panel.transform.GetChild(0).name);
        Assert.Equal(Color.clear, panel.GetComponent<Image>().color);
        Assert.False(panel.GetComponent<Outline>().enabled);
        var cheats = (Button)ScreenText.Find("Cheats").Component;
        // The decoration is the button's first child, a disabled Button whose pressed colour
        // matches the real button's.
        var decoration = cheats.transform.GetChild(0).GetComponent<Button>();
        Assert.Equal("Auga button decoration", decoration.name);
        Assert.False(decoration.enabled);
        Assert.Equal(decoration.colors.pressedColor, cheats.colors.pressedColor);
        Assert.Equal(OptionalAuga.AugaTheme.Body, cheats.GetComponentInChildren<Text>().color);
        Assert.NotEqual(plainToggle, ScreenText.Find("God Mode").Component.GetComponent<Image>().color);
        // The decoration takes no clicks: the controls under it still work.
        Assert.True(ScreenText.Click("Cheats") && ScreenText.Click("God Mode"));
        game.Frames();
        Assert.True(Player.m_localPlayer.InGodMode());
        game.AssertNoErrors();
    }

    [Fact]
    public void ResizeWithEquipmentAndQuickSlotsCountsBaseRowsAndKeepsItsSlots()
    {
        using var game = new TestGame(plugins: new[] { Eaqs });
        Inventory inventory = Player.m_localPlayer.GetInventory();
        // Four base rows, one extra row and three more rows, eight rows in all.
        Assert.Equal(4 + 1 + 3, inventory.GetHeight());
        ItemDrop.ItemData Put(string prefab, int x, int y)
        {
            var item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_gridPos = new Vector2i(x, y);
            inventory.m_inventory.Add(item);
            return item;
        }
        var resin = Put("Resin", 0, 4);
        var chest = Put("ArmorBronzeChest", 1, 5);
        var mushroom = Put("Mushroom", 2, 7);
        game.Press(KeyCode.F7);
        ScreenText.Click("Inventory");
        // The width is 8 here: 4 base rows plus the extra row give 5 × 8 = 40 ordinary slots, and
        // 3 base rows give 4 × 8 = 32.
        Assert.True(Shows("Current: 4 base rows / 40 ordinary slots"));
        // The extra row counts as ordinary: the resin in it blocks shrinking to 3 base rows.
        Assert.True(ScreenText.Set("InventoryRows", "3 base row(s) / 32 ordinary slots"));
        ScreenText.Click("Apply size");
        // Shrinking to 3 base rows keeps 4 ordinary rows, y 0 to 3; the resin at y 4 lies outside
        // them, so nothing changes and the height stays 8.
        Assert.True(Shows("Move ordinary items inside the first 4 row(s) before resizing."));
        Assert.Equal(8, inventory.GetHeight());
        // Moving the resin to y 3 lets the same request succeed.
        resin.m_gridPos = new Vector2i(0, 3);
        ScreenText.Click("Apply size");
        Assert.True(Shows("Current: 3 base rows / 32 ordinary slots"));
        Assert.Equal(3 + 1 + 3, inventory.GetHeight());
        Assert.Equal(new[] { resin, chest, mushroom }, inventory.GetAllItems());
        // The rows below the ordinary ones move up by one with the grid, the chest from y 5 to 4
        // and the mushroom from 7 to 6, and the items keep their order.
        Assert.Equal((4, 6), (chest.m_gridPos.y, mushroom.m_gridPos.y));
        game.AssertNoErrors();
    }

    [Fact]
    public void EquipmentAndQuickSlotsWithoutItsHooksOrLayoutBlocksResizing()
    {
        using var game = new TestGame(plugins: new[] { Eaqs });
        Player player = Player.m_localPlayer;
        // Removes the add-on's prefix on Humanoid.DropInvalidItems, so its resize hook is missing.
        new Harmony("test").Unpatch(AccessTools.Method(typeof(Humanoid), "DropInvalidItems"), HarmonyPatchType.Prefix, "randyknapp.mods.equipmentandquickslots");
        Assert.False(AdminInventory.TryResize(player, 5, out string message));
        Assert.StartsWith("EquipmentAndQuickSlots resize support is unavailable.", message);
        // A grid the add-on did not lay out (here one row short) is refused and shown as unsupported.
        player.GetInventory().SetSize(8, 7);
        // The layout message is expected here even though the prefix is still removed.
        Assert.False(AdminInventory.TryResize(player, 5, out message));
        Assert.StartsWith("EquipmentAndQuickSlots layout is not ready or unsupported.", message);
        game.Press(KeyCode.F7);
        ScreenText.Click("Inventory");
        Assert.True(Shows("EquipmentAndQuickSlots layout is not ready or unsupported."));
        // The refusal leaves the grid at its seven rows.
        Assert.Equal(7, player.GetInventory().GetHeight());
    }
}
