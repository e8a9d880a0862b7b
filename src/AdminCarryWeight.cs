/*
 * Keeps a custom carry-weight limit for the local character and works out which limit applies.
 * TrySet checks and stores the value together with the character's player ID and the current
 * access generation. GetCustom returns the value only while that same owned local character and
 * that same generation still hold. Resolve puts the no-limit toggle ahead of the custom value and
 * otherwise falls back to the game's normal limit. Reset clears all three fields.
 */
namespace ValheimAdminTool;

internal static class AdminCarryWeight
{
    private static float? maximum;
    private static long character;
    private static int generation;

    internal static float? GetCustom(Player player)
    {
        // A stored limit is not cleared when the character or access generation changes. It simply
        // stops being returned, so the game's normal limit applies again.
        return !AdminNetworkAccess.Allowed || player == null || player != Player.m_localPlayer || !player.IsOwner() || character == 0 || player.GetPlayerID() != character || generation != AdminNetworkAccess.Generation ? null : maximum;
    }

    internal static bool TrySet(Player player, string text, out string message)
    {
        if (!AdminInventory.Ready(player) || player.GetPlayerID() == 0)
        {
            message = "Carry weight requires a ready local character and permission to use VAT.";
            return false;
        }
        // A comma is turned into a point first, so "450,5" parses as 450.5. Only a decimal point
        // is allowed, so signs, thousands separators and exponents fail to parse.
        if (!float.TryParse((text ?? "").Trim().Replace(',', '.'), System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out float value) || float.IsNaN(value) || float.IsInfinity(value) || value < 1f || value > 99999f)
        {
            message = "Enter a weight from 1 to 99999, for example 450 or 450.5.";
            return false;
        }
        maximum = value;
        character = player.GetPlayerID();
        generation = AdminNetworkAccess.Generation;
        message = "Custom carry limit applied. Use Save cheats to restore it next session.";
        return true;
    }

    internal static float Resolve(Player player, float normalLimit)
    {
        if (!AdminNetworkAccess.Allowed || player == null || player != Player.m_localPlayer || !player.IsOwner()) return normalLimit;
        // The no-limit toggle wins over any custom value, and returns the same 99999 ceiling that
        // TrySet accepts.
        if (AdminActions.NoCarryLimit) return 99999f;
        return GetCustom(player) ?? normalLimit;
    }

    internal static void Reset()
    {
        maximum = null;
        character = 0;
        generation = -1;
    }
}
