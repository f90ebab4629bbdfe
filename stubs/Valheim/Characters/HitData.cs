// The game's stand-in: HitData (one hit: its damage by type, point, direction, attacker, skill) and its
// damage types, modifiers and hit types.
using System;
using System.Collections.Generic;
using UnityEngine;

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, Impact = 11, Tree = 13, Self = 14, Turret = 16 }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    [Flags] public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512, Damage = 1024, Physical = 31, Elemental = 224 }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public float GetTotalStaggerDamage() => m_blunt + m_slash + m_pierce + m_lightning;
        public float GetTotalElementalDamage() => m_fire + m_frost + m_lightning;
        public DamageTypes Clone() => this;
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
            m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier; m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier; m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier; m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }
        public void ApplyArmor(float ac)
        {
            if (ac <= 0f) return;
            float total = GetTotalPhysicalDamage() + GetTotalElementalDamage();
            if (total <= 0f) return;
            float after = total < ac / 2f ? total * total / (ac * 2f) : total - ac;
            Modify(after / total);
        }
        public void ApplyResistance(DamageModifiers mods)
        {
            m_blunt *= Factor(mods.m_blunt); m_slash *= Factor(mods.m_slash); m_pierce *= Factor(mods.m_pierce); m_chop *= Factor(mods.m_chop);
            m_pickaxe *= Factor(mods.m_pickaxe); m_fire *= Factor(mods.m_fire); m_frost *= Factor(mods.m_frost); m_lightning *= Factor(mods.m_lightning);
            m_poison *= Factor(mods.m_poison); m_spirit *= Factor(mods.m_spirit);
        }
        internal static float Factor(DamageModifier m)
        {
            switch (m)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.SlightlyWeak: return 1.25f;
                case DamageModifier.Immune: case DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }
    }

    [Serializable]
    public struct DamageModPair { public DamageType m_type; public DamageModifier m_modifier; }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public DamageModifiers Clone() => this;
        public void Apply(List<DamageModPair> modifiers) { foreach (var m in modifiers) Apply(m.m_type, m.m_modifier); }
        private void Apply(DamageType type, DamageModifier mod)
        {
            if (mod == DamageModifier.Ignore) return;
            switch (type)
            {
                case DamageType.Blunt: m_blunt = mod; break; case DamageType.Slash: m_slash = mod; break; case DamageType.Pierce: m_pierce = mod; break;
                case DamageType.Chop: m_chop = mod; break; case DamageType.Pickaxe: m_pickaxe = mod; break; case DamageType.Fire: m_fire = mod; break;
                case DamageType.Frost: m_frost = mod; break; case DamageType.Lightning: m_lightning = mod; break; case DamageType.Poison: m_poison = mod; break;
                case DamageType.Spirit: m_spirit = mod; break;
            }
        }
        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt; case DamageType.Slash: return m_slash; case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop; case DamageType.Pickaxe: return m_pickaxe; case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost; case DamageType.Lightning: return m_lightning; case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit; default: return DamageModifier.Normal;
            }
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable, m_blockable, m_ranged, m_ignorePVP;
    public short m_toolTier;
    public float m_pushForce, m_backstabBonus = 1f, m_staggerMultiplier = 1f;
    public Vector3 m_point, m_dir;
    public string m_statusEffect = "";
    public int m_statusEffectHash;
    public float m_skillLevel;
    public short m_itemLevel;
    public int m_itemWorldLevel;
    public HitType m_hitType;
    public float m_radius;
    public int m_variant;
    public Skills.SkillType m_skill;
    public float m_skillRaiseAmount = 1f;
    public Collider m_hitCollider;
    public ZDOID m_attacker = ZDOID.None;

    public HitData() { }
    public HitData(float damage) { m_damage.m_damage = damage; }
    public HitData Clone() { var h = (HitData)MemberwiseClone(); return h; }
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public float GetTotalBlockableDamage() => m_damage.m_blunt + m_damage.m_slash + m_damage.m_pierce + m_damage.m_fire + m_damage.m_frost + m_damage.m_lightning + m_damage.m_poison + m_damage.m_spirit;
    public void ApplyModifier(float multiplier) { m_damage.Modify(multiplier); }
    public void ApplyArmor(float ac) { m_damage.ApplyArmor(ac); }
    /// <summary>
    /// In this stub significantModifier is always Normal, whatever the modifiers did to the damage;
    /// in the game it reports the modifier that most affected the hit.
    /// </summary>
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        m_damage.ApplyResistance(modifiers);
        significantModifier = DamageModifier.Normal;
    }
    public void SetAttacker(Character attacker) { m_attacker = attacker != null && attacker.m_nview != null && attacker.m_nview.GetZDO() != null ? attacker.GetZDOID() : ZDOID.None; }
    public bool HaveAttacker() => !m_attacker.IsNone();
    public Character GetAttacker() => Character.FindByZDOID(m_attacker);
}
