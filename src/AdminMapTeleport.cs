/*
 * Teleports the local player to the large-map point under the pointer while Shift is held and the
 * MapTeleport option is on. HandleClick returns false, doing nothing, when a precondition fails;
 * otherwise it returns true and records the map and frame. SuppressDoubleClick compares against
 * that record, and ResetClick clears it. The destination comes from Minimap's private
 * ScreenToWorldPoint through reflection. Its height comes from the loaded heightmap, or else from
 * the world generator, and is then raised above water. Failures are shown in game, and exceptions
 * are also logged.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAdminTool;

/// <summary>
/// Shift + left-click on the large map teleports the local player using the
/// exact world point under the cursor.
/// </summary>
internal static class AdminMapTeleport
{
    /// <summary>
    /// Resolved once by name and parameter type, then invoked through reflection for each click.
    /// </summary>
    private static readonly MethodInfo ScreenToWorldPointMethod = AccessTools.Method(
        typeof(Minimap),
        "ScreenToWorldPoint",
        new[] { typeof(Vector3) });
    /// <summary>
    /// Reads the map's private mode so that only clicks on the large map are handled.
    /// </summary>
    private static readonly AccessTools.FieldRef<Minimap, Minimap.MapMode> MapModeRef =
        AccessTools.FieldRefAccess<Minimap, Minimap.MapMode>("m_mode");
    private static Minimap handledMap;
    private static int handledFrame = -1;

    internal static bool HandleClick(Minimap map)
    {
        Player player = Player.m_localPlayer;
        if (!AdminActions.MapTeleport ||
            AdminGui.InputBlocked ||
            map == null ||
            map != Minimap.instance ||
            MapModeRef.Invoke(map) != Minimap.MapMode.Large ||
            player == null ||
            player.IsDead() ||
            (!Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift)))
        {
            return false;
        }

        // Recorded before any early return below, so every handled click in this frame is visible
        // to SuppressDoubleClick, even one that fails.
        handledMap = map;
        handledFrame = Time.frameCount;

        if (player.IsTeleporting())
        {
            AdminNetworkAccess.ShowMessage("A teleport is already in progress.");
            return true;
        }

        try
        {
            object destinationValue = ScreenToWorldPointMethod.Invoke(map, new object[] { ZInput.pointerPosition });
            // A null or non-Vector3 result is reported rather than unboxed.
            if (!(destinationValue is Vector3 destination))
            {
                AdminNetworkAccess.ShowMessage("Could not determine the map destination.");
                return true;
            }

            if (!IsFinite(destination.x) || !IsFinite(destination.z))
            {
                AdminNetworkAccess.ShowMessage("Could not determine the map destination.");
                return true;
            }

            // Where the heightmap gives no height at this point, the world generator's height for
            // x and z is used instead.
            if (!Heightmap.GetHeight(destination, out float groundHeight))
            {
                if (WorldGenerator.instance == null)
                {
                    AdminNetworkAccess.ShowMessage("The world is not ready for map teleport yet.");
                    return true;
                }

                groundHeight = WorldGenerator.instance.GetHeight(destination.x, destination.z);
            }

            if (!IsFinite(groundHeight))
            {
                AdminNetworkAccess.ShowMessage("Could not determine the destination height.");
                return true;
            }

            float waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // Ground at 12 with water at 30 puts the player at 31, and ground at 50 gives 51. The
            // water level falls back to 30 when ZoneSystem is absent.
            destination.y = Mathf.Max(groundHeight, waterLevel) + 1f;

            // Rechecked after the lookups; if the option has been turned off, the click still
            // counts as handled but no teleport happens.
            if (!AdminActions.MapTeleport)
            {
                return true;
            }

            // A false result leaves the map open and shows a retry message instead.
            if (player.TeleportTo(destination, player.transform.rotation, distantTeleport: true))
            {
                map.SetMapMode(Minimap.MapMode.Small);
                AdminNetworkAccess.ShowMessage($"Map teleport: {destination.x:0}, {destination.z:0}.");
            }
            else
            {
                AdminNetworkAccess.ShowMessage("Teleport is not ready yet. Try again in a moment.");
            }
        }
        catch (Exception exception)
        {
            // Any exception, including one raised inside the reflected method, is logged in full,
            // and the click still counts as handled.
            Plugin.Instance.Log.LogError($"Map teleport failed: {exception}");
            AdminNetworkAccess.ShowMessage("Map teleport failed. Open log messages for details.");
        }

        return true;
    }

    /// <summary>
    /// True only for the same map and the same frame as the last handled click.
    /// </summary>
    internal static bool SuppressDoubleClick(Minimap map)
        => handledMap == map && handledFrame == Time.frameCount;

    internal static void ResetClick()
    {
        handledMap = null;
        handledFrame = -1;
    }

    /// <summary>
    /// Rejects NaN and both infinities.
    /// </summary>
    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
