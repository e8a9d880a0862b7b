/*
 * Lets the local player craft at a station remotely. It builds a hidden, inactive CraftingStation
 * that is never networked, copies fields from a template, and sets it as the player's current
 * station with the inventory open. The static fields hold the one active clone, its owner, the
 * clamped level, and the AdminNetworkAccess.Generation it was opened under. Update and
 * AllowCraftAction tear it down through Reset once permission, player, generation or the current
 * station changes. The resetting flag makes re-entrant Reset calls return early.
 */
namespace ValheimAdminTool;

using System;
using System.Reflection;
using UnityEngine;

internal static class AdminVirtualWorkbenches
{
    private static CraftingStation station;
    private static Player owner;
    private static int level = 1, generation = -1;
    private static bool resetting;

    /// <summary>
    /// Looks up a static IsCheated(ZDO) on a CheatUtils type; if absent, falls back to reading the
    /// s_cheated bool from the ZDO.
    /// </summary>
    private static Func<ZDO, bool> ResolveStationCheated()
    {
        var method = typeof(ZDO).Assembly.GetType("CheatUtils")?.GetMethod("IsCheated",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
            null, new[] { typeof(ZDO) }, null);
        return method != null
            ? (Func<ZDO, bool>)Delegate.CreateDelegate(typeof(Func<ZDO, bool>), method)
            : zdo => zdo.GetBool(ZDOVars.s_cheated, false);
    }

    private static readonly Func<ZDO, bool> ReadStationCheated = ResolveStationCheated();

    internal static bool Ready => AdminNetworkAccess.Allowed && Player.m_localPlayer != null &&
        Player.m_localPlayer.IsOwner() && !Player.m_localPlayer.IsDead() &&
        !Player.m_localPlayer.InIntro() && !Player.m_localPlayer.InCutscene() &&
        !Player.m_localPlayer.IsTeleporting() && InventoryGui.instance != null;

    internal static bool IsVirtual(CraftingStation candidate) =>
        station != null && ReferenceEquals(candidate, station);

    /// <summary>
    /// Also requires the owner and permission generation captured at Open to still match.
    /// </summary>
    internal static bool CanUse => !resetting && station != null && Ready &&
        owner == Player.m_localPlayer &&
        generation == AdminNetworkAccess.Generation;
    internal static int Level => CanUse ? level : 1;

    internal static bool Open(AdminWorkbenchInfo info, int requestedLevel, Action closeAdminMenu)
    {
        if (!Ready || info.Template == null)
            return false;
        // Clears any previous clone first, so at most one virtual station exists.
        Reset();
        if (InventoryGui.IsVisible())
            InventoryGui.instance.Hide();

        GameObject clone = null;
        try
        {
            // The clone is local state only and is intentionally never registered with ZNet.
            // This prevents it from becoming a world object, minimap source, or save entry.
            clone = new GameObject("VAT Virtual Workbench") { hideFlags = HideFlags.HideAndDontSave };
            // The object stays inactive and the component disabled, so the station's own Unity
            // lifecycle code does not run.
            clone.SetActive(false);
            station = clone.AddComponent<CraftingStation>();
            station.enabled = false;
            var template = info.Template;
            station.m_name = template.m_name;
            station.m_icon = template.m_icon;
            station.m_showBasicRecipies = template.m_showBasicRecipies;
            station.m_useAnimation = template.m_useAnimation;
            station.m_craftingSkill = template.m_craftingSkill;
            station.m_hasCraftTab = template.m_hasCraftTab;
            station.m_canRepair = template.m_canRepair;
            station.m_upgrader = template.m_upgrader;
            // No fire or roof requirement and zero build and discover ranges.
            station.m_craftRequireFire = station.m_craftRequireRoof = false;
            station.m_rangeBuild = station.m_discoverRange = 0f;
            level = info.ClampLevel(requestedLevel);
            owner = Player.m_localPlayer;
            generation = AdminNetworkAccess.Generation;
            PositionStation();
            // The admin menu is closed before the station is assigned and the inventory shown.
            closeAdminMenu();
            owner.SetCraftingStation(station);
            InventoryGui.instance.Show(null, 3);
            Plugin.Instance.Log.LogInfo($"Opened virtual {info.Name}, level {level}.");
            return true;
        }
        catch (Exception exception)
        {
            // Reset destroys the station's object if it was assigned; the explicit Destroy also
            // covers failures before AddComponent completed.
            Reset();
            if (clone != null)
                UnityEngine.Object.Destroy(clone);
            Plugin.Instance.Log.LogError("Could not open virtual workbench: " + exception);
            return false;
        }
    }

    private static void PositionStation()
    {
        if (station != null && owner != null)
            station.transform.position = owner.transform.position + owner.transform.forward * 1.5f;
    }

    internal static void Update()
    {
        if (station == null)
            return;
        // Losing permission or switching station triggers a full reset that hides the inventory.
        // Closing the inventory resets without hiding it again.
        if (!CanUse || owner.GetCurrentCraftingStation() != station)
        {
            Reset();
            return;
        }
        if (!InventoryGui.IsVisible())
            Reset(false);
        else
            PositionStation();
    }

    internal static bool AllowCraftAction()
    {
        // Returns true whenever the virtual station isn't the owner's current one. Returns false,
        // after tearing it down, when it is current but no longer permitted.
        if (station == null || owner == null || owner.GetCurrentCraftingStation() != station)
            return true;
        if (CanUse)
            return true;
        Reset();
        return false;
    }

    internal static void OnStationChanged(Player player, CraftingStation next)
    {
        if (!resetting && station != null && player == owner &&
            next != station)
            Reset();
    }

    internal static void Reset(bool hideInventory = true)
    {
        // Prevents re-entry while clearing the station; OnStationChanged also checks this flag.
        if (resetting)
            return;
        resetting = true;
        var current = station;
        try
        {
            if (current != null && owner != null && owner.GetCurrentCraftingStation() == current)
            {
                if (hideInventory && InventoryGui.instance != null)
                    InventoryGui.instance.Hide();
                owner.SetCraftingStation(null);
            }
        }
        finally
        {
            // Runs even if Hide or SetCraftingStation throws, so the static state cannot stay
            // pointing at a stale clone.
            station = null;
            owner = null;
            level = 1;
            generation = -1;
            if (current != null)
                UnityEngine.Object.Destroy(current.gameObject);
            resetting = false;
        }
    }

    /// <summary>
    /// The virtual clone always counts as cheated; real stations are judged by their ZDO.
    /// </summary>
    internal static bool IsCheatedStation(CraftingStation candidate) =>
        IsVirtual(candidate) || ReadStationCheated(candidate.GetComponent<ZNetView>().GetZDO());
}
