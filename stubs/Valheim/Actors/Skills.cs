// Stand-in for the game's Skills (levels that rise with use) and SEMan/StatusEffect (timed effects by name hash).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump = 100, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Ride = 110, All = 999 }

    public class SkillDef
    {
        public SkillType m_skill;
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level, m_accumulator;
        public Skill(SkillDef info) => m_info = info;
        public float GetNextLevelRequirement() => Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            if (m_accumulator < GetNextLevelRequirement()) return false;
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    public bool m_useSkillCap;
    public float m_totalSkillCap = 1000f;
    public float m_DeathLowerFactor = 0.05f;
    public Player m_player;

    public void Awake()
    {
        m_skillData = new Dictionary<SkillType, Skill>();
        // When no definitions are set, this stub makes one with step 1 for every SkillType except
        // None and All. The game takes its skill definitions from the component's configured list.
        if (m_skills == null || m_skills.Count == 0)
        {
            m_skills = new List<SkillDef>();
            foreach (SkillType t in Enum.GetValues(typeof(SkillType)))
                if (t != SkillType.None && t != SkillType.All) m_skills.Add(new SkillDef { m_skill = t });
        }
    }

    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill skill)) return skill;
        SkillDef def = m_skills.Find(d => d.m_skill == skillType);
        if (def == null) return null;
        return m_skillData[skillType] = new Skill(def);
    }

    public float GetSkillLevel(SkillType skillType) => GetSkill(skillType)?.m_level ?? 0f;
    public List<Skill> GetSkillList() => new List<Skill>(m_skillData.Values);

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        Skill skill = GetSkill(skillType);
        if (skill == null || !skill.Raise(factor)) return;
        if (m_useSkillCap) RebalanceSkills(skillType);
        m_player?.Message(MessageHud.MessageType.TopLeft, "Skill improved " + skillType + " (" + (int)skill.m_level + ")");
    }

    // With the cap on, the other skills give up levels until the total fits the cap again.
    public void RebalanceSkills(SkillType skillType)
    {
        float total = 0f, others = 0f;
        foreach (var s in m_skillData.Values) { total += s.m_level; if (s.m_info.m_skill != skillType) others += s.m_level; }
        if (total <= m_totalSkillCap || others <= 0f) return;
        float factor = Mathf.Max(0f, others - (total - m_totalSkillCap)) / others;
        foreach (var s in m_skillData.Values) if (s.m_info.m_skill != skillType) s.m_level *= factor;
    }

    public void OnDeath()
    {
        foreach (var s in m_skillData.Values)
        {
            s.m_level -= s.m_level * m_DeathLowerFactor;
            s.m_accumulator = 0f;
        }
    }
}

// A timed effect; m_ttl <= 0 lasts until removed.
public class StatusEffect
{
    public string m_name = "";
    public float m_ttl;
    public float m_time;
    public Character m_character;

    public int NameHash() => m_name.GetStableHashCode();
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
    public virtual void Setup(Character character) => m_character = character;
    /// <summary>
    /// Only the clock advances here. The game's status effects also do their own per-frame work as
    /// they tick.
    /// </summary>
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public bool IsDone() => m_ttl > 0f && m_time >= m_ttl;
    public void ResetTime() => m_time = 0f;
}

// Rested lasts longer the higher the player's comfort level.
public class SE_Rested : StatusEffect
{
    public float m_baseTTL = 300f, m_TTLPerComfortLevel = 60f;
    public override void Setup(Character character)
    {
        base.Setup(character);
        int comfort = character is Player p ? p.m_comfortLevel : 1;
        m_ttl = m_baseTTL + Math.Max(0, comfort - 1) * m_TTLPerComfortLevel;
    }
}

public class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();

    public Character m_character;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) => m_character = character;

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null)
        {
            if (resetTime) { existing.ResetTime(); existing.Setup(m_character); }
            return existing;
        }
        // itemLevel and skillLevel are ignored in this stub. The game passes them on to the new
        // effect when it adds it.
        StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return template != null ? AddStatusEffect(template) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect template)
    {
        StatusEffect se = template.Clone();
        se.m_time = 0f;
        se.Setup(m_character);
        m_statusEffects.Add(se);
        return se;
    }

    public void RemoveAllStatusEffects() => m_statusEffects.Clear();
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) se.UpdateStatusEffect(dt);
        m_statusEffects.RemoveAll(se => se.IsDone());
    }
}
