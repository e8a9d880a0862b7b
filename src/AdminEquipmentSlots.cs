/*
 * Reads the inventory layout of the EquipmentAndQuickSlots plugin through reflection on its static
 * Slots type. Read returns null when the plugin is not loaded and throws when the API is missing
 * or the layout has an unexpected shape: 1 to 9 base rows, 0 to 5 extra rows, visible rows equal
 * to base plus extra, and a full height of visible plus 3 that must match the player's inventory.
 * The resulting object tells whether an item occupies one of the plugin's slots and whether the
 * plugin has prefixed both inventory resize methods.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System.Linq;
using System.Reflection;

namespace ValheimAdminTool;

internal sealed class AdminEquipmentSlots
{
    private const string Guid = "randyknapp.mods.equipmentandquickslots";
    private readonly System.Type slots;
    internal readonly int BaseRows;
    internal readonly int ExtraRows;
    internal readonly int VisibleRows;

    private AdminEquipmentSlots(System.Type slots, int rows, int extra, int visible)
    { this.slots = slots; BaseRows = rows; ExtraRows = extra; VisibleRows = visible; }

    internal static AdminEquipmentSlots Read(Player player)
    {
        if (!Chainloader.PluginInfos.TryGetValue(Guid, out _)) return null;
        // Single throws if no assembly, or more than one, carries this name.
        var assembly = System.AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == "EquipmentAndQuickSlots");
        var type = assembly.GetType("EquipmentAndQuickSlots.Slots", true);
        // Throws rather than returning null, so a missing or null property aborts Read.
        object Value(string name) => type.GetProperty(name, BindingFlags.Public | BindingFlags.Static)?.GetValue(null) ?? throw
            new System.InvalidOperationException($"EquipmentAndQuickSlots API missing: {name}");
        var rows = (int)Value("BaseRows"); var extra = (int)Value("ExtraRows"); var visible = (int)Value("VisibleRows"); var full = (int)Value("FullHeight");
        // For example 4 base rows and 1 extra row give 5 visible rows and require a full height of
        // 8.
        if (Value("PlayerInventory") != player.GetInventory() ||
            rows < 1 || rows > 9 || extra < 0 || extra > 5 || visible != rows + extra || full != visible + 3 || player.GetInventory().GetHeight() != full)
            throw new System.InvalidOperationException("EquipmentAndQuickSlots inventory layout is not ready or unsupported.");
        return new(type, rows, extra, visible);
    }

    /// <summary>
    /// An item counts as a slot item when the plugin's GetItemSlot returns a non-null result for
    /// it.
    /// </summary>
    internal bool IsSlot(ItemDrop.ItemData item) => item != null && slots.GetMethod(
        "GetItemSlot", new[] { typeof(ItemDrop.ItemData) }).Invoke(null, new object[] { item }) != null;
    internal bool CanResize() => HasHook(typeof(Player), "SetInventorySize") &&
        HasHook(typeof(Humanoid), "DropInvalidItems");
    private bool HasHook(System.Type owner, string name)
    {
        var info = Harmony.GetPatchInfo(AccessTools.Method(owner, name));
        // Only prefixes defined in the plugin's own assembly count.
        return info != null && info.Prefixes.Any(p => p.PatchMethod.DeclaringType?.Assembly == slots.Assembly);
    }
}
