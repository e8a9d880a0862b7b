using HarmonyLib;
using UnityEngine;

namespace ValheimAdminTool.Patches
{
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class AdminMenuCursorPatch
    {
        private static void Postfix()
        {
            // Runs after vanilla capture each frame, so the unlocked, visible cursor wins while
            // the menu blocks input.
            if (!AdminGui.InputBlocked) return;
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
    }

    // GameCamera's free-fly branch is selected after its controller has taken
    // the wheel. Skipping only that camera update keeps editing and normal
    // third-person movement separate.
    [HarmonyPatch(typeof(GameCamera), "UpdateFreeFly")]
    internal static class AdminMenuFreeCameraPatch
    {
        private static bool Prefix()
        {
            // Returning false skips only the free-fly camera update while blocked.
            return !AdminGui.InputBlocked;
        }
    }

    // This is deliberately limited to the player controller's input gate and
    // the TextInput state. Preserve the individual frame's result when not
    // blocking.
    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class AdminMenuPlayerInputPatch
    {
        private static void Postfix(ref bool __result)
        {
            // Only forces false. When not blocking, the game's own result for this frame is kept.
            if (AdminGui.InputBlocked) __result = false;
        }
    }

    // Standard hotkeys deliberately use this same text-input path. Do not apply
    // this to global key reads, which would make such hotkeys stop working.
    [HarmonyPatch(typeof(TextInput), "IsVisible")]
    internal static class AdminMenuTextInputPatch
    {
        private static void Postfix(ref bool __result)
        {
            // Reporting visible text input makes the game treat keystrokes as typing while the
            // menu is open.
            if (AdminGui.InputBlocked) __result = true;
        }
    }

    // Standard mouse-wheel hotbar changes are independent of TakeInput and
    // modal text. Keep suppression limited to this menu's local player input.
    [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
    internal static class AdminMenuGameplayScrollPatch
    {
        private static void Postfix(ref float __result)
        {
            // A zero wheel value keeps scrolling from changing gameplay state while the menu is
            // open.
            if (AdminGui.InputBlocked) __result = 0f;
        }
    }
}
