// Stand-in for the game's UI and input layer: terminals, menus, HUD messages, localization, camera, cursor and input helpers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public static bool m_cheat;
    public bool m_focused;
    public bool m_visible;
    public virtual bool HasFocus() => m_focused;
}

public class Chat : Terminal
{
    public static Chat instance;
    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }
}

public class Console : Terminal
{
    public static Console instance;
    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;
    public void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public bool m_visible;
    public void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;
    public void Awake() => instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool m_visible;
    public void Awake() => instance = this;
    public bool IsVisible() => m_visible;
}

public class UnifiedPopup : MonoBehaviour
{
    public static UnifiedPopup instance;
    public bool m_visible;
    public void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public static class CheatUtils
{
    public static bool IsCheated(ZDO zdo) => zdo != null && zdo.GetBool(ZDOVars.s_cheated, false);
}

public static class ZInput
{
    public static Vector3 pointerPosition => Input.mousePosition;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

public static class ZCursor
{
    /// <summary>
    /// These only store values, and nothing here touches Unity's Cursor.lockState or
    /// Cursor.visible. The game's ZCursor applies them to Unity's cursor.
    /// </summary>
    public static CursorLockMode LockState { get; set; } = CursorLockMode.None;
    public static bool Visible { get; set; } = true;
    public static void Show() => Visible = true;
    public static void Hide() => Visible = false;
}

// $tokens are replaced from a small table; unknown tokens are kept as written.
public class Localization
{
    static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    /// <summary>
    /// Nothing in this stub ever raises OnLanguageChange, because the language never changes. The
    /// game raises it when a language is set.
    /// </summary>
    public static event Action OnLanguageChange;

    /// <summary>
    /// A single fixed English table with a few dozen entries. The game loads a full table for the
    /// chosen language.
    /// </summary>
    public Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        ["item_wood"] = "Wood", ["item_stone"] = "Stone", ["item_flint"] = "Flint", ["item_copper"] = "Copper",
        ["item_leatherscraps"] = "Leather scraps", ["item_raspberries"] = "Raspberries", ["item_boar_meat_cooked"] = "Cooked boar meat",
        ["item_club"] = "Club", ["item_axe_bronze"] = "Bronze axe", ["item_bow"] = "Crude bow", ["item_arrow_wood"] = "Wood arrow",
        ["item_helmet_leather"] = "Leather helmet", ["item_hammer"] = "Hammer", ["item_torch"] = "Torch", ["item_trophy_boar"] = "Boar trophy",
        ["animal_fish1"] = "Perch", ["piece_workbench"] = "Workbench", ["piece_forge"] = "Forge", ["piece_workbench_ext1"] = "Chopping block",
        ["piece_forge_ext1"] = "Forge bellows", ["piece_woodwall"] = "Wood wall", ["piece_chestwood"] = "Chest", ["piece_guardstone"] = "Ward",
        ["enemy_boar"] = "Boar", ["enemy_deer"] = "Deer", ["enemy_greyling"] = "Greyling", ["enemy_neck"] = "Neck", ["enemy_lox"] = "Lox",
        ["msg_nobuildzone"] = "A mystical force stops you", ["msg_privatezone"] = "This area is protected", ["msg_youdied"] = "You died",
        ["msg_missingrequirement"] = "Missing requirements", ["msg_added"] = "Added", ["msg_crafted"] = "Crafted", ["msg_upgradefailed"] = "Upgrade failed",
        ["se_rested_name"] = "Rested", ["enemy_troll"] = "Troll", ["item_beltstrength"] = "Megingjord", ["item_chest_bronze"] = "Bronze plate cuirass",
        ["item_copperore"] = "Copper ore", ["item_mushroomcommon"] = "Mushroom", ["item_pickaxe_antler"] = "Antler pickaxe", ["item_resin"] = "Resin",
        ["item_shield_wood"] = "Wood shield", ["item_sword_iron"] = "Iron sword", ["piece_deposit_copper"] = "Copper deposit", ["piece_mudpile"] = "Muddy scrap pile",
        ["piece_rock"] = "Rock", ["prop_beech"] = "Beech", ["prop_bush"] = "Bush",
    };

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_pieceSelectionVisible;
    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionVisible;
}

// Records every message and prints it as "[HUD] text" (top left) or "[Center] text".
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center }

    public static MessageHud instance;
    public List<string> m_messages = new List<string>();

    public void Awake() { instance = this; m_messages = new List<string>(); }
    public void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool forceShow = false)
    {
        // icon and forceShow are ignored here. The game draws the icon beside the message on
        // screen.
        string line = Localization.instance.Localize(text) + (amount > 0 ? " x" + amount : "");
        line = (type == MessageType.Center ? "[Center] " : "[HUD] ") + line;
        m_messages.Add(line);
        System.Console.Out.WriteLine(line);
    }
}

// Follows the local player; free-fly moves it with WASD/Space/LeftControl; the wheel zooms.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public bool m_freeFly;
    public float m_distance = 4f, m_minDistance = 1f, m_maxDistance = 8f, m_freeFlySpeed = 20f;

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }

    public static bool InFreeFly() => instance != null && instance.m_freeFly;
    public void ToggleFreeFly() => m_freeFly = !m_freeFly;

    public void LateUpdate()
    {
        float dt = Time.deltaTime;
        UpdateMouseCapture();
        if (m_freeFly) { UpdateFreeFly(dt); return; }
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (player.TakeInput()) m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel(), m_minDistance, m_maxDistance);
        // The camera sits straight behind the eye point along the body's facing and copies its
        // rotation. Unlike the game, there is no mouse orbit and no check against walls.
        transform.position = player.GetEyePoint() - player.transform.forward * m_distance;
        transform.rotation = player.transform.rotation;
    }

    // The cursor is free while a window wants it, otherwise locked to the game.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        bool free = InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible() || TextInput.IsVisible()
            || StoreGui.IsVisible() || Minimap.IsOpen() || (Chat.instance != null && Chat.instance.HasFocus()) || Player.m_localPlayer == null;
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        if (free) ZCursor.Show(); else ZCursor.Hide();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFreeFly(float dt)
    {
        float x = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
        float z = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
        float y = (Input.GetKey(KeyCode.Space) ? 1f : 0f) - (Input.GetKey(KeyCode.LeftControl) ? 1f : 0f);
        Vector3 forward = transform.forward;
        Vector3 right = new Vector3(forward.z, 0f, -forward.x).normalized;
        transform.position = transform.position + (forward * z + right * x + Vector3.up * y) * (m_freeFlySpeed * dt);
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel(), m_minDistance, m_maxDistance);
    }
}
