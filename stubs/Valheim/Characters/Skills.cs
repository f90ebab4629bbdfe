// The game's stand-in: Skills (a character's skill levels: each skill's level and progress, raised by use,
// lowered on death, saved and loaded).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// GetSkill creates a Skill, and a default SkillDef if none is listed, on first lookup, so even
/// reading an unseen level adds an entry. A raise adds m_increseStep times factor to the
/// accumulator and gains a level once it reaches floor(level+1)^1.5*0.5+0.5, e.g. 1.0 at level 0.
/// Save writes 2, the count, then type, level and accumulator per skill, the order Load reads.
/// </summary>
public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Run = 102, Swim = 103, Farming = 106, Crafting = 107, All = 999 }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;
        public Skill(SkillDef info) { m_info = info; }
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            float next = GetNextLevelRequirement();
            if (m_accumulator < next) return false;
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }
        private float GetNextLevelRequirement() => Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public float m_DeathLowerFactor = 0.25f;
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    internal Player m_player;

    protected virtual void Awake() { m_player = GetComponent<Player>(); }

    public SkillDef GetSkillDef(SkillType type)
    {
        foreach (var d in m_skills) if (d.m_skill == type) return d;
        return null;
    }
    private Skill GetSkill(SkillType type)
    {
        if (m_skillData.TryGetValue(type, out var s)) return s;
        var def = GetSkillDef(type);
        if (def == null) { def = new SkillDef { m_skill = type }; m_skills.Add(def); }
        s = new Skill(def);
        m_skillData[type] = s;
        return s;
    }
    public bool IsSkillValid(SkillType type) => Enum.IsDefined(typeof(SkillType), type) && type != SkillType.None && type != SkillType.All;
    public float GetSkillLevel(SkillType type) => type == SkillType.None ? 0f : GetSkill(type).m_level;
    public float GetSkillFactor(SkillType skillType) => skillType == SkillType.None ? 0f : Mathf.Clamp01(GetSkillLevel(skillType) / 100f);
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None || !IsSkillValid(skillType)) return;
        var skill = GetSkill(skillType);
        float before = skill.m_level;
        if (skill.Raise(factor) && m_player != null) m_player.OnSkillLevelup(skillType, skill.m_level);
    }
    public List<Skill> GetSkillList() { var l = new List<Skill>(); foreach (var s in m_skillData.Values) l.Add(s); return l; }
    public void OnDeath() { LowerAllSkills(m_DeathLowerFactor); }
    public void LowerAllSkills(float factor) { foreach (var s in m_skillData.Values) { s.m_level -= s.m_level * factor; s.m_accumulator = 0f; } }
    public void Clear() { m_skillData.Clear(); }

    public void Save(ZPackage pkg)
    {
        pkg.Write(2);
        pkg.Write(m_skillData.Count);
        foreach (var kv in m_skillData) { pkg.Write((int)kv.Key); pkg.Write(kv.Value.m_level); pkg.Write(kv.Value.m_accumulator); }
    }
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        int n = pkg.ReadInt();
        m_skillData.Clear();
        for (int i = 0; i < n; i++)
        {
            var t = (SkillType)pkg.ReadInt(); float level = pkg.ReadSingle(); float acc = pkg.ReadSingle();
            var s = GetSkill(t); s.m_level = level; s.m_accumulator = acc;
        }
    }
}
