using BepInEx.Logging;
using HarmonyLib;

namespace ValheimAdminTool.Patches
{
    // This intentionally records the standard message box stream after the
    // game has published it locally, allowing bounded local diagnostics.
    [HarmonyPatch(typeof(MessageHud), "ShowMessage")]
    internal static class AdminPlayerMessageLogPatch
    {
        private static void Postfix(MessageHud.MessageType type, string text, int amount)
        {
            // Falls back to the raw text when no localization instance exists. A count is appended
            // only when positive.
            string body = Localization.instance != null ? Localization.instance.Localize(text) : text;
            if (amount > 0) body += $" x{amount}";

            // Nothing is logged when the plugin instance is null.
            Plugin.Instance?.MessageLog.Add(
                $"Player ({type})",
                LogLevel.Message,
                body
            );
        }
    }
}
