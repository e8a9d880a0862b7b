/*
 * Checks whether the local player's inventory height can be changed and applies the change through
 * Player.SetInventorySize. Row counts come from AdminEquipmentSlots when that adapter returns a
 * layout, otherwise straight from the inventory grid. TryResize refuses before changing anything
 * if the player isn't ready, the value is out of range, the inventory window is open, or an
 * ordinary item sits outside the new grid, so a resize never has to relocate items.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimAdminTool
{
    // Inventory sizing for the local player. Extra rows added by
    // EquipmentAndQuickSlots are taken into account; items are never moved.
    internal static class AdminInventory
    {
        /// <summary>
        /// The ordinary rows a resize may request; the adapter's extra rows come on top.
        /// </summary>
        internal const int MinimumRows = 1, MaximumRows = 9, DefaultRows = 4;

        // Count of configured ordinary rows.
        internal static int GetRows(Player player)
        {
            var adapter = AdminEquipmentSlots.Read(player);
            // Without the adapter, base rows and visible rows are both the inventory height.
            return adapter?.BaseRows ?? player.GetInventory().GetHeight();
        }

        // Total rows displayed.
        internal static int GetVisibleRows(Player player)
        {
            var adapter = AdminEquipmentSlots.Read(player);
            return adapter?.VisibleRows ?? player.GetInventory().GetHeight();
        }

        internal static bool Ready(Player player)
        {
            // Only the owned, living local character qualifies, outside teleports, intros and
            // cutscenes, and the inventory UI must exist.
            return AdminNetworkAccess.Allowed && player != null && player == Player.m_localPlayer && player.IsOwner()
                && !player.IsDead() && !player.IsTeleporting() && !player.InIntro() && !player.InCutscene()
                && InventoryGui.instance != null;
        }

        internal static bool TryResize(Player player, int rows, out string message)
        {
            if (!Ready(player)) { message = "Inventory size requires a ready local character and permission to use VAT."; return false; }
            if (rows < MinimumRows || rows > MaximumRows) { message = string.Format("Choose {0} to {1} rows.", MinimumRows, MaximumRows); return false; }
            if (InventoryGui.IsVisible()) { message = "Close your inventory or crafting window before resizing."; return false; }

            var inventory = player.GetInventory();
            AdminEquipmentSlots adapter;
            // Read can throw when the adapter's layout can't be read; that aborts with nothing
            // changed.
            try { adapter = AdminEquipmentSlots.Read(player); }
            catch (Exception) { message = "EquipmentAndQuickSlots layout is not ready or unsupported. No items were changed."; return false; }
            if (adapter != null && !adapter.CanResize()) { message = "EquipmentAndQuickSlots resize support is unavailable. No items were changed."; return false; }
            // Item positions are checked against base rows plus the adapter's extra rows; 5 rows
            // with 2 extra rows allows y from 0 to 6.
            int extra = adapter != null ? adapter.ExtraRows : 0, sizedRows = rows + extra, width = inventory.GetWidth();
            if (width <= 0) { message = "Your inventory is not ready yet."; return false; }
            foreach (var item in inventory.GetAllItems())
            {
                // Because && binds tighter than ||, adapter slot items are exempt only from the
                // row limit, not from the null and column checks.
                if (item == null || item.m_gridPos.x < 0 || item.m_gridPos.x >= width || item.m_gridPos.y < 0 || item.m_gridPos.y >= sizedRows && !(adapter != null && adapter.IsSlot(item)))
                { message = string.Format("Move ordinary items inside the first {0} row(s) before resizing. No items were changed.", sizedRows); return false; }
            }
            player.SetInventorySize(rows);
            // Reports the row counts read back after the resize, not the requested value.
            message = string.Format("Inventory set to {0} base rows ({1} ordinary slots). Saved with your character.", GetRows(player), inventory.GetWidth() * GetVisibleRows(player));
            return true;
        }
    }
}
