// Stand-in for the game's Player and PlayerController (modes, stats, food, pickup, building, death, keyboard input).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public class Food
    {
        public string m_name;
        public float m_time, m_health, m_stamina, m_eitr;
    }

    public static Player m_localPlayer;
    public static bool m_debugMode;
    static readonly List<Player> s_players = new List<Player>();

    public string m_playerName = "Stranger";
    public long m_playerID;
    public float m_baseHP = 25f, m_baseStamina = 50f, m_baseEitr;
    public float m_stamina = 50f, m_eitr, m_maxStamina = 50f, m_maxEitr;
    public float m_staminaRegen = 6f, m_eitrRegen = 2f, m_runStaminaDrain = 10f, m_staminaRegenDelay = 1f;
    public float m_staminaRegenTimer, m_eitrRegenTimer;
    public float m_maxCarryWeight = 300f;
    public float m_autoPickupRange = 2f;
    public bool m_enableAutoPickup = true;
    public int m_comfortLevel;
    public List<Food> m_foods = new List<Food>();
    public float m_foodUpdateTimer;
    public bool m_godMode, m_ghostMode, m_debugFly, m_noPlacementCost;
    public bool m_teleporting;
    public float m_teleportTimer;
    public bool m_attached, m_attachedToShip, m_sleeping, m_inCutscene, m_intro;
    public Transform m_attachPoint;
    public IDoodadController m_doodadController;
    public CraftingStation m_currentStation;
    public Piece m_hoveringPiece;
    public float m_maxPlaceDistance = 8f;
    public Skills m_skills;

    public static List<Player> GetAllPlayers() => s_players;

    // Host-facing: builds the local (or a stand-alone) player at a position; local=true makes it m_localPlayer.
    public static Player Create(string name, Vector3 position, bool local = true, long playerID = 0)
    {
        var go = new GameObject("Player");
        go.transform.position = position;
        Player player = AddComponents(go);
        player.m_playerName = name;
        if (playerID != 0) player.m_playerID = playerID;
        player.SetPlayerID(player.m_playerID);
        if (local)
        {
            go.AddComponent<PlayerController>();
            m_localPlayer = player;
        }
        return player;
    }

    // The player's component set (also used for the "Player" prefab that shows remote players).
    public static Player AddComponents(GameObject go)
    {
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<CapsuleCollider>();
        go.AddComponent<Skills>();
        return go.AddComponent<Player>();
    }

    public override void Awake()
    {
        m_name = "Human";
        m_health = m_baseHP;
        base.Awake();
        m_foods = new List<Food>();
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        m_skills.m_player = this;
        m_seman = new SEMan(this);
        m_stamina = m_maxStamina = m_baseStamina;
        m_eitr = m_maxEitr = m_baseEitr;
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            m_playerID = m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L);
            m_playerName = m_nview.GetZDO().GetString(ZDOVars.s_playerName, m_playerName);
        }
        else SetPlayerID(m_playerID != 0 ? m_playerID : new System.Random().NextInt64(1, long.MaxValue));
        if (!s_players.Contains(this)) s_players.Add(this);
        if (m_nview != null && m_nview.IsValid())
            m_nview.Register<Vector3, Quaternion, bool>("RPC_TeleportTo", RPC_TeleportTo);
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    // Owner side: the id and name go into the player's ZDO so other peers (and the server) can read them.
    public void SetPlayerID(long id)
    {
        m_playerID = id;
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_playerID, id);
        m_nview.GetZDO().Set(ZDOVars.s_playerName, m_playerName);
    }

    // One game frame for an owned player: debug keys, teleport, pickup, food, stats, status effects.
    public void Update()
    {
        if (!IsOwner()) return;
        float dt = Time.deltaTime;
        if (this == m_localPlayer && m_debugMode && Terminal.m_cheat && TakeInput())
        {
            if (Input.GetKeyDown(KeyCode.Z)) ToggleDebugFly();
            if (Input.GetKeyDown(KeyCode.B)) ToggleNoPlacementCost();
        }
        if (m_teleporting && (m_teleportTimer += dt) >= 0.5f) m_teleporting = false;
        if (IsDead()) return;
        AutoPickup(dt);
        UpdateFood(dt, false);
        DrainEquippedItems(dt);
        UpdateStats(dt);
        GetSEMan().Update(dt);
    }

    void UpdateStats(float dt)
    {
        if (m_run && m_moveDir != Vector3.zero && IsOnGround()) UseStamina(m_runStaminaDrain * dt);
        if ((m_staminaRegenTimer += dt) >= m_staminaRegenDelay) m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
        if ((m_eitrRegenTimer += dt) >= m_staminaRegenDelay) m_eitr = Mathf.Min(m_maxEitr, m_eitr + m_eitrRegen * dt);
    }

    public void SetControls(Vector3 moveDir, bool jump, bool jumpHold, bool run, bool crouch)
    {
        // A rider steers the saddled creature instead of walking.
        if (m_doodadController is Sadle saddle && saddle != null && saddle.m_character != null) { saddle.m_character.SetMoveDir(moveDir); saddle.m_character.SetRun(run); return; }
        if (IsAttached() && moveDir != Vector3.zero) AttachStop();
        m_moveDir = moveDir;
        m_run = run;
        m_flyUp = jumpHold;
        m_flyDown = crouch;
        if (jump && !IsDebugFlying()) Jump(false);
    }

    // Modes.
    public void SetGodMode(bool godMode) => m_godMode = godMode;
    public override bool InGodMode() => m_godMode;
    public void SetGhostMode(bool ghostmode) => m_ghostMode = ghostmode;
    public bool InGhostMode() => m_ghostMode;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ToggleDebugFly()
    {
        m_debugFly = !m_debugFly;
        SetVelocity(Vector3.zero);
        Message(MessageHud.MessageType.TopLeft, "Debugfly:" + m_debugFly);
        return m_debugFly;
    }
    public bool InDebugFlyMode() => m_debugFly;
    public override bool IsDebugFlying() => m_debugFly;
    public void SetNoPlacementCost(bool value) => m_noPlacementCost = value;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ToggleNoPlacementCost()
    {
        m_noPlacementCost = !m_noPlacementCost;
        return m_noPlacementCost;
    }
    public bool NoCostCheat() => m_noPlacementCost;

    public override bool IsPlayer() => true;
    public override bool InIntro() => m_intro;
    public bool InCutscene() => m_inCutscene;
    public override bool IsTeleporting() => m_teleporting;
    public override string GetHoverName() => m_playerName;
    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public Skills GetSkills() => m_skills;
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    public override bool TakeInput()
    {
        return !IsDead() && !InCutscene() && !Console.IsVisible() && !Menu.IsVisible() && !TextInput.IsVisible()
            && !InventoryGui.IsVisible() && !StoreGui.IsVisible() && !GameCamera.InFreeFly()
            && !(Chat.instance != null && Chat.instance.HasFocus()) && !Minimap.IsOpen();
    }

    // Stamina and eitr.
    public float GetStamina() => m_stamina;
    public override bool HaveStamina(float amount = 0f) => m_stamina > amount || m_maxStamina <= 0f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UseStamina(float v)
    {
        if (v <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = 0f;
    }
    public float GetEitr() => m_eitr;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseEitr(float v)
    {
        if (v <= 0f) return;
        m_eitr = Mathf.Max(0f, m_eitr - v);
        m_eitrRegenTimer = 0f;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInventorySize(int rows) { m_inventory.SetSize(m_inventory.GetWidth(), rows); DropInvalidItems(); }

    // Food: each eaten food lasts m_time seconds and adds to max health, stamina and eitr.
    public bool EatFood(ItemDrop.ItemData item)
    {
        var shared = item.m_shared;
        if (shared.m_food <= 0f && shared.m_foodStamina <= 0f && shared.m_foodEitr <= 0f) return false;
        Food food = m_foods.Find(f => f.m_name == shared.m_name);
        if (food != null && food.m_time > shared.m_foodBurnTime / 2f) return false;
        if (food == null)
        {
            if (m_foods.Count >= 3) return false;
            m_foods.Add(food = new Food { m_name = shared.m_name });
        }
        food.m_time = shared.m_foodBurnTime;
        food.m_health = shared.m_food;
        food.m_stamina = shared.m_foodStamina;
        food.m_eitr = shared.m_foodEitr;
        UpdateFood(0f, true);
        return true;
    }

    public List<Food> GetFoods() => m_foods;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFood(float dt, bool forceUpdate)
    {
        m_foodUpdateTimer += dt;
        if (m_foodUpdateTimer < 1f && !forceUpdate) return;
        float elapsed = m_foodUpdateTimer;
        m_foodUpdateTimer = 0f;
        foreach (Food food in m_foods.ToArray())
        {
            food.m_time -= elapsed;
            if (food.m_time <= 0f) m_foods.Remove(food);
        }
        float hp = m_baseHP, stamina = m_baseStamina, eitr = m_baseEitr;
        // Each food adds its full health, stamina and eitr until its time runs out. In the game, a
        // food's health and stamina shrink as its remaining time runs down.
        foreach (Food f in m_foods) { hp += f.m_health; stamina += f.m_stamina; eitr += f.m_eitr; }
        SetMaxHealth(hp);
        m_maxStamina = stamina;
        m_stamina = Mathf.Min(m_stamina, stamina);
        m_maxEitr = eitr;
        m_eitr = Mathf.Min(m_eitr, eitr);
    }

    // Items within range are pulled in and picked up into the inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoPickup(float dt)
    {
        if (IsTeleporting() || !m_enableAutoPickup || m_inventory == null) return;
        Vector3 center = transform.position + Vector3.up;
        float reach = m_autoPickupRange + 1f;
        foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            if (drop == null || !drop.m_autoPickup || drop.m_itemData == null || drop.IsPiece()) continue;
            Vector3 p = drop.transform.position;
            if (Mathf.Abs(p.x - center.x) > reach || Mathf.Abs(p.z - center.z) > reach || Mathf.Abs(p.y - center.y) > reach) continue;
            float distance = Vector3.Distance(p, center);
            if (distance > m_autoPickupRange) continue;
            if (!m_inventory.CanAddItem(drop.m_itemData)) continue;
            if (distance < 0.3f) Pickup(drop);
            else drop.transform.position = p + (center - p).normalized * Mathf.Min(distance, 15f * dt);
        }
    }

    public bool Pickup(ItemDrop drop)
    {
        if (drop == null || !m_inventory.AddItem(drop.m_itemData)) return false;
        ZNetView view = drop.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) { view.ClaimOwnership(); view.Destroy(); }
        else UnityEngine.Object.Destroy(drop.gameObject);
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + drop.m_itemData.m_shared.m_name, drop.m_itemData.m_stack);
        return true;
    }

    // Building.
    public bool HaveRequirements(Piece.Requirement[] resources, int qualityLevel)
    {
        if (m_noPlacementCost || resources == null) return true;
        foreach (var req in resources)
            if (req.m_resItem != null && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(qualityLevel)) return false;
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] resources, int qualityLevel)
    {
        if (resources == null) return;
        foreach (var req in resources)
            if (req.m_resItem != null) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(qualityLevel));
    }

    // Places a piece unless it stands in a no-build location; the equipped building tool wears with each piece.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Piece PlacePiece(Piece piece, Vector3 position, Quaternion rotation)
    {
        if (Location.IsInsideNoBuildLocation(position)) { Message(MessageHud.MessageType.Center, "$msg_nobuildzone"); return null; }
        if (piece == null || !HaveRequirements(piece.m_resources, 1)) { Message(MessageHud.MessageType.Center, "$msg_missingrequirement"); return null; }
        GameObject go = UnityEngine.Object.Instantiate(piece.gameObject, position, rotation);
        Piece placed = go.GetComponent<Piece>();
        placed.SetCreator(GetPlayerID());
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 1);
        WearBuildTool();
        return placed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WearBuildTool()
    {
        ItemDrop.ItemData tool = GetEquipped(ItemDrop.ItemData.ItemType.Tool);
        if (tool != null && tool.m_shared.m_useDurability) tool.m_durability = Mathf.Max(0f, tool.m_durability - tool.m_shared.m_useDurabilityDrain);
    }

    // Portals refuse a player who carries an item that may not be teleported.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTeleportable() => m_inventory.GetAllItems().TrueForAll(item => item.m_shared.m_teleportable);

    // Removes the hovered piece (or the nearest one in reach) unless it stands in a no-build location.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        Piece piece = m_hoveringPiece;
        // With nothing hovered, this stub takes the nearest piece within m_maxPlaceDistance of the
        // player's position. The game only removes the piece under the crosshair.
        if (piece == null)
        {
            float best = m_maxPlaceDistance;
            foreach (Piece candidate in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
            {
                float d = Vector3.Distance(candidate.transform.position, transform.position);
                if (d <= best) { best = d; piece = candidate; }
            }
        }
        if (piece == null) return false;
        if (Location.IsInsideNoBuildLocation(piece.transform.position))
        {
            Message(MessageHud.MessageType.Center, "$msg_nobuildzone");
            return false;
        }
        if (!PrivateArea.CheckAccess(piece.transform.position)) return false;
        // Removing a piece here gives no materials back, unlike the game, which drops the piece's
        // resources when it is removed.
        ZNetView view = piece.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) { view.ClaimOwnership(); view.Destroy(); }
        else UnityEngine.Object.Destroy(piece.gameObject);
        m_hoveringPiece = null;
        return true;
    }

    // Crafting station and attachment.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public IDoodadController GetDoodadController() => m_doodadController;
    public void StartDoodadControl(IDoodadController controller) => m_doodadController = controller;
    public bool IsRiding() => m_doodadController is Sadle s && s != null;
    public override bool IsAttached() => m_attached;
    public bool IsAttachedToShip() => m_attached && m_attachedToShip;
    public bool InBed() => m_attached && m_sleeping;
    public Transform GetAttachPoint() => m_attachPoint;
    public void AttachStart(Transform attachPoint, bool isBed, bool onShip)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        m_sleeping = isBed;
        m_attachedToShip = onShip;
        if (attachPoint != null) transform.position = attachPoint.position;
    }
    public void AttachStop()
    {
        m_attached = m_sleeping = m_attachedToShip = false;
        m_attachPoint = null;
        m_doodadController = null;
    }

    // Teleport: the player moves at once and counts as teleporting for half a second.
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // distantTeleport is ignored here, and the move happens at once. The game instead fades
        // out and waits for the far area to load before placing the player.
        if (IsTeleporting() || IsDead()) return false;
        if (IsAttached()) AttachStop();
        transform.position = pos;
        transform.rotation = rot;
        SetVelocity(Vector3.zero);
        m_maxAirAltitude = float.MinValue;
        m_teleporting = true;
        m_teleportTimer = 0f;
        return true;
    }

    public void RPC_TeleportTo(long sender, Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsOwner()) TeleportTo(pos, rot, distantTeleport);
    }

    // Death: the inventory goes into a tombstone, foods and status effects are lost and skills drop.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        m_currentHealth = 0f;
        if (m_inventory.NrOfItems() > 0) TombStone.Create(this);
        m_foods.Clear();
        m_skills.OnDeath();
        GetSEMan().RemoveAllStatusEffects();
        AttachStop();
        UpdateFood(0f, true);
        Message(MessageHud.MessageType.Center, "$msg_youdied");
    }

    // Host-facing: brings a dead player back with full health at the given point.
    public void Respawn(Vector3 position)
    {
        m_dead = false;
        transform.position = position;
        SetVelocity(Vector3.zero);
        m_maxAirAltitude = float.MinValue;
        m_currentHealth = GetMaxHealth();
        m_stamina = m_maxStamina;
    }
}

// Reads the keyboard for the local player: WASD move, Space jump/fly up, LeftControl fly down, LeftShift run.
public class PlayerController : MonoBehaviour
{
    public Player m_character;

    public void Awake() => m_character = GetComponent<Player>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        return m_character != null && m_character == Player.m_localPlayer && m_character.TakeInput();
    }

    public void Update()
    {
        if (m_character == null || !m_character.IsOwner()) return;
        if (!TakeInput())
        {
            m_character.SetControls(Vector3.zero, false, false, false, false);
            return;
        }
        float x = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
        float z = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
        // Movement follows only the body's current facing. The game's PlayerController also turns
        // the view with the mouse, which nothing here does.
        Vector3 forward = transform.forward;
        forward.y = 0f;
        forward = forward.sqrMagnitude > 0f ? forward.normalized : Vector3.forward;
        Vector3 right = new Vector3(forward.z, 0f, -forward.x);
        Vector3 move = forward * z + right * x;
        if (move.sqrMagnitude > 1f) move = move.normalized;
        m_character.SetControls(move, Input.GetKeyDown(KeyCode.Space), Input.GetKey(KeyCode.Space),
            Input.GetKey(KeyCode.LeftShift), Input.GetKey(KeyCode.LeftControl));
    }
}
