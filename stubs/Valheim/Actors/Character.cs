// Stand-in for the game's Character/Humanoid, hits and creature parts (plain movement, health, liquids, no animation).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IWaterInteractable
{
    void SetLiquidLevel(float level, LiquidType type, Component liquidObj);
    int Increment(LiquidType type);
    int Decrement(LiquidType type);
}

public enum LiquidType { Water, Tar, All = 10 }

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public HitType m_hitType;
    public Vector3 m_point, m_dir;
    public float m_pushForce;
    public ZDOID m_attacker = ZDOID.None;

    public HitData Clone() => (HitData)MemberwiseClone();
    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }
}

public class BaseAI : MonoBehaviour
{
    public Character m_character;
    public virtual void Awake() => m_character = GetComponent<Character>();
}

public class Character : MonoBehaviour, IWaterInteractable
{
    static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "Character";
    public float m_health = 10f;
    public float m_speed = 4f, m_runSpeed = 7f, m_swimSpeed = 2f, m_flySpeed = 20f;
    public float m_jumpForce = 8f;
    public float m_swimDepth = 1.5f;
    public bool m_tamed;
    public ZNetView m_nview;
    public BaseAI m_baseAI;
    public Rigidbody m_body;
    public int m_level = 1;
    public float m_currentHealth, m_maxHealthValue;
    public bool m_dead;
    public Vector3 m_velocity, m_moveDir;
    Vector3 m_pushForce; // the push of a hit, added to the motion and fading out
    public bool m_run, m_flyUp, m_flyDown;
    public bool m_groundContact;
    public Vector3 m_lastGroundNormal = Vector3.up;
    public float m_maxAirAltitude = float.MinValue;
    public int[] m_liquids = new int[2];
    public float[] m_liquidLevels = { -10000f, -10000f };
    public float m_cashedInLiquidDepth;

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_body = GetComponent<Rigidbody>();
        m_liquids = new int[2];
        m_liquidLevels = new[] { -10000f, -10000f };
        m_maxHealthValue = m_health * m_level;
        m_currentHealth = m_maxHealthValue;
        if (!s_characters.Contains(this)) s_characters.Add(this);
    }

    public virtual void OnDestroy() => s_characters.Remove(this);

    public virtual void FixedUpdate()
    {
        if (!IsOwner()) return;
        UpdateMotion(Time.fixedDeltaTime);
    }

    // Plain kinematic motion: walk/run/swim/fly from m_moveDir, gravity, ground from the world height, fall damage.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMotion(float dt)
    {
        if (IsDead()) return;
        Vector3 pos = transform.position;
        // Ground is only the world height from ZoneSystem, or 0 without one, so pieces and objects
        // never hold the character up. In the game, ground contact comes from physics collisions.
        float ground = GroundHeight(pos);
        if (m_body != null) m_velocity = m_body.velocity;
        if (IsDebugFlying())
        {
            m_velocity = m_moveDir * (m_run ? m_flySpeed * 2f : m_flySpeed) + Vector3.up * ((m_flyUp ? m_flySpeed : 0f) - (m_flyDown ? m_flySpeed : 0f));
            m_groundContact = false;
            m_maxAirAltitude = float.MinValue;
        }
        else if (InLiquidSwimDepth())
        {
            m_velocity = m_moveDir * m_swimSpeed;
            pos.y = Mathf.Max(ground, Mathf.Max(m_liquidLevels[0], m_liquidLevels[1]) - m_swimDepth);
            m_groundContact = false;
            m_maxAirAltitude = float.MinValue;
        }
        else
        {
            float speed = m_run && HaveStamina() ? m_runSpeed : m_speed;
            m_velocity = new Vector3(m_moveDir.x * speed, m_velocity.y, m_moveDir.z * speed);
            if (m_body == null || m_body.useGravity) m_velocity += Physics.gravity * dt;
        }
        pos += (m_velocity + m_pushForce) * dt;
        m_pushForce *= 1f - Mathf.Clamp01(5f * dt);
        if (!IsDebugFlying() && pos.y <= ground)
        {
            if (!m_groundContact && m_maxAirAltitude > float.MinValue) OnLanded(m_maxAirAltitude - ground);
            pos.y = ground;
            m_velocity.y = Mathf.Max(0f, m_velocity.y);
            m_groundContact = true;
            m_lastGroundNormal = Vector3.up;
            m_maxAirAltitude = float.MinValue;
        }
        else if (!IsDebugFlying())
        {
            m_groundContact = pos.y <= ground + 0.05f;
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, pos.y);
        }
        transform.position = pos;
        if (m_body != null) m_body.velocity = m_velocity;
    }

    void OnLanded(float fallHeight)
    {
        if (fallHeight <= 4f) return;
        var hit = new HitData { m_hitType = HitData.HitType.Fall, m_point = transform.position, m_dir = Vector3.down };
        hit.m_damage.m_damage = Mathf.Clamp01((fallHeight - 4f) / 16f) * 100f;
        Damage(hit);
    }

    static float GroundHeight(Vector3 pos)
    {
        return ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) : 0f;
    }

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetVelocity(Vector3 velocity)
    {
        m_velocity = velocity;
        if (m_body != null) m_body.velocity = velocity;
    }
    public void SetRun(bool run) => m_run = run;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool force = false)
    {
        if (IsDead() || IsAttached() || IsDebugFlying() || InLiquidSwimDepth()) return;
        if (!force && !IsOnGround()) return;
        if (!force && !HaveStamina(10f)) return;
        float jumpForce = m_jumpForce;
        Vector3 normal = m_lastGroundNormal;
        Vector3 dir = (normal + Vector3.up).normalized;
        SetVelocity(new Vector3(m_velocity.x, 0f, m_velocity.z) + dir * jumpForce);
        m_groundContact = false;
        transform.position = transform.position + Vector3.up * 0.06f;
        UseStamina(10f);
    }

    public bool IsOnGround() => m_groundContact;
    public virtual bool IsDebugFlying() => false;
    public virtual bool TakeInput() => true;
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }
    public virtual bool IsPlayer() => false;
    public virtual bool InIntro() => false;
    public virtual bool IsAttached() => false;
    public virtual bool IsTeleporting() => false;
    public virtual bool InGodMode() => false;
    public virtual string GetHoverName() => Localization.instance.Localize(m_name);

    public BaseAI GetBaseAI() => m_baseAI;
    public bool IsTamed() => m_tamed;
    public bool IsDead() => m_dead;
    public bool IsOwner() => m_nview == null || (m_nview.IsValid() && m_nview.IsOwner());
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * (GetHeight() * 0.9f);

    // The body's own collider size, not scaled with the transform (as the game reads it).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetHeight() => 1.8f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRadius() => 0.5f;

    public int GetLevel() => m_level;
    public void SetLevel(int level)
    {
        m_level = Math.Max(1, level);
        SetMaxHealth(m_health * m_level);
        SetHealth(GetMaxHealth());
    }

    public float GetHealth() => m_currentHealth;
    public float GetMaxHealth() => m_maxHealthValue;
    public void SetMaxHealth(float health)
    {
        m_maxHealthValue = health;
        m_currentHealth = Mathf.Min(m_currentHealth, health);
    }
    public void SetHealth(float health)
    {
        m_currentHealth = Mathf.Clamp(health, 0f, GetMaxHealth());
        if (m_currentHealth <= 0f && !m_dead) OnDeath();
    }

    public SEMan m_seman;
    public SEMan GetSEMan() => m_seman ??= new SEMan(this);

    // Local hits go straight to the owner's handler.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || IsDead()) return;
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || IsDead() || InGodMode()) return;
        // The total damage is subtracted as it is, with no resistances, blocking or stagger. The
        // game applies the character's damage modifiers first.
        float damage = hit.m_damage.GetTotalDamage();
        if (hit.m_pushForce > 0f)
        {
            m_pushForce += new Vector3(hit.m_dir.x, 0f, hit.m_dir.z).normalized * (hit.m_pushForce / 10f);
            m_velocity += Vector3.up * (hit.m_pushForce / 40f);
        }
        if (damage <= 0f) return;
        m_currentHealth -= damage;
        if (m_currentHealth <= 0f) { m_currentHealth = 0f; OnDeath(); }
    }

    public virtual void OnDeath()
    {
        // Death only marks the character and removes its object here. There are no death effects
        // and no drops, as the game would produce.
        m_dead = true;
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
        else UnityEngine.Object.Destroy(gameObject);
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (IsPlayer() && this == Player.m_localPlayer && MessageHud.instance != null)
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // Liquids: each liquid volume reports its surface level; the deepest one counts.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLiquidLevel(float level, LiquidType type, Component liquidObj)
    {
        m_liquidLevels[type == LiquidType.Tar ? 1 : 0] = level;
        m_cashedInLiquidDepth = Mathf.Max(0f, Mathf.Max(m_liquidLevels[0], m_liquidLevels[1]) - transform.position.y);
    }
    public int Increment(LiquidType type) => ++m_liquids[type == LiquidType.Tar ? 1 : 0];
    public int Decrement(LiquidType type)
    {
        int i = type == LiquidType.Tar ? 1 : 0;
        m_liquids[i] = Math.Max(0, m_liquids[i] - 1);
        if (m_liquids[i] == 0) SetLiquidLevel(-10000f, type, null);
        return m_liquids[i];
    }
    public float GetLiquidLevel() => Mathf.Max(m_liquidLevels[0], m_liquidLevels[1]);
    public bool InLiquidSwimDepth() => m_cashedInLiquidDepth > m_swimDepth;
}

public class Humanoid : Character
{
    public int m_inventoryWidth = 8, m_inventoryHeight = 4;
    public Inventory m_inventory;

    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", m_inventoryWidth, m_inventoryHeight);
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetEquipped(ItemDrop.ItemData.ItemType type) => m_inventory.GetAllItems().Find(i => i.m_equipped && i.m_shared.m_itemType == type);

    // Equipped items that wear with time (a burning torch) lose durability.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrainEquippedItems(float dt)
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            if (item.m_equipped && item.m_shared.m_useDurability && item.m_shared.m_durabilityDrain > 0f)
                item.m_durability = Mathf.Max(0f, item.m_durability - item.m_shared.m_durabilityDrain * dt);
    }

    // Items left outside the grid (after a resize) are dropped at the character's feet.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropInvalidItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
        {
            if (item.m_gridPos.x < m_inventory.GetWidth() && item.m_gridPos.y < m_inventory.GetHeight()) continue;
            m_inventory.RemoveItem(item);
            ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up, Quaternion.identity);
        }
    }
}

public class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;

    // Each swing wears the weapon.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WearWeapon()
    {
        if (m_weapon != null && m_weapon.m_shared.m_useDurability) m_weapon.m_durability = Mathf.Max(0f, m_weapon.m_durability - m_weapon.m_shared.m_useDurabilityDrain);
    }
}

public interface IDoodadController
{
    Component GetControlledComponent();
}

public class Tameable : MonoBehaviour
{
    public Character m_character;
    public void Awake() => m_character = GetComponent<Character>();
    public void Tame()
    {
        if (m_character == null || m_character.IsDead() || m_character.IsTamed()) return;
        // Taming only sets the flag here. The game also stores the tamed state on the network
        // object and plays taming effects.
        m_character.m_tamed = true;
    }
}

// A saddle on a tamed creature; the rider steers the creature.
public class Sadle : MonoBehaviour, IDoodadController
{
    public Character m_character;
    public Transform m_attachPoint;
    public long m_userID;
    public void Awake()
    {
        m_character = GetComponentInParent<Character>();
        if (m_attachPoint == null) m_attachPoint = transform;
    }
    public Component GetControlledComponent() => m_character;
    public bool IsLocalUser() => Player.m_localPlayer != null && m_userID != 0 && m_userID == Player.m_localPlayer.GetPlayerID();
    public bool Interact(Player player)
    {
        if (m_character == null || !m_character.IsTamed() || (m_userID != 0 && !IsLocalUser())) return false;
        m_userID = player.GetPlayerID();
        player.StartDoodadControl(this);
        player.AttachStart(m_attachPoint, false, false);
        return true;
    }
}

public class Chair : MonoBehaviour
{
    public Transform m_attachPoint;
    public bool m_inShip;
    public void Awake() { if (m_attachPoint == null) m_attachPoint = transform; }
    public bool Interact(Player player)
    {
        if (player.IsAttached()) return false;
        player.AttachStart(m_attachPoint, false, m_inShip);
        return true;
    }
}

public class Fish : MonoBehaviour
{
    public string m_name = "$animal_fish";
    public bool IsOutOfWater() => transform.position.y > (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f);
}

public class Leviathan : MonoBehaviour { }

public class RandomFlyingBird : MonoBehaviour { }

public class GrapplingPoint : MonoBehaviour
{
    public static object m_localGrappler;
}
