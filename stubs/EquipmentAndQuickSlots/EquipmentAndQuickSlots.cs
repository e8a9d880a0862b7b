// Stand-in for the EquipmentAndQuickSlots plug-in: extra ordinary rows plus three rows of equipment and quick slots
// under them in the local player's inventory, its Slots layout API and the Harmony prefixes that keep the layout
// through Player.SetInventorySize.
using BepInEx;
using HarmonyLib;

namespace EquipmentAndQuickSlots
{
    [BepInPlugin("randyknapp.mods.equipmentandquickslots", "EquipmentAndQuickSlots", "1.0.0")]
    public class EquipmentAndQuickSlotsPlugin : BaseUnityPlugin
    {
        private Harmony harmony;

        private void Awake()
        {
            Slots.ExtraRows = Config.Bind("General", "ExtraRows", 1, "Ordinary inventory rows added under the base rows (0-5).").Value;
            harmony = new Harmony(Info.Metadata.GUID);
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.SetInventorySize)), new HarmonyMethod(typeof(Slots), nameof(Slots.SetInventorySize)));
            harmony.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.DropInvalidItems)), new HarmonyMethod(typeof(Slots), nameof(Slots.DropInvalidItems)));
        }

        // The local player's inventory is taken over (grown by the extra and slot rows) once it exists.
        private void Update()
        {
            Inventory inventory = Player.m_localPlayer ? Player.m_localPlayer.GetInventory() : null;
            if (inventory != null && inventory != Slots.PlayerInventory) Slots.Extend(inventory);
        }

        private void OnDestroy() => harmony.UnpatchSelf();
    }

    public static class Slots
    {
        private const int SlotRows = 3;
        // The first row of the slot area as the items currently sit.
        private static int slotRow;
        public static int BaseRows { get; private set; }
        public static int ExtraRows { get; internal set; }
        public static int VisibleRows => BaseRows + ExtraRows;
        public static int FullHeight => VisibleRows + SlotRows;
        public static Inventory PlayerInventory { get; private set; }

        internal static void Extend(Inventory inventory)
        {
            PlayerInventory = inventory;
            BaseRows = inventory.GetHeight();
            slotRow = VisibleRows;
            inventory.SetSize(inventory.GetWidth(), FullHeight);
        }

        // Items under the ordinary rows sit in equipment slots (first two rows) or quick slots (last row).
        public static string GetItemSlot(ItemDrop.ItemData item)
        {
            if (PlayerInventory == null || !PlayerInventory.GetAllItems().Contains(item) || item.m_gridPos.y < VisibleRows) return null;
            int row = item.m_gridPos.y - VisibleRows;
            return row == SlotRows - 1 ? $"Quick{item.m_gridPos.x + 1}" : $"Equipment{row * PlayerInventory.GetWidth() + item.m_gridPos.x + 1}";
        }

        // Prefix: the requested rows become the base rows; the grid keeps the extra and slot rows under them.
        internal static void SetInventorySize(Player __instance, ref int rows)
        {
            if (__instance.GetInventory() != PlayerInventory) return;
            slotRow = VisibleRows;
            BaseRows = rows;
            rows = FullHeight;
        }

        // Prefix: before items outside the grid are dropped, the slot rows move to follow the ordinary rows.
        internal static void DropInvalidItems(Humanoid __instance)
        {
            if (__instance.GetInventory() != PlayerInventory) return;
            foreach (ItemDrop.ItemData item in PlayerInventory.GetAllItems())
                if (item.m_gridPos.y >= slotRow) item.m_gridPos.y += VisibleRows - slotRow;
            slotRow = VisibleRows;
        }
    }
}
