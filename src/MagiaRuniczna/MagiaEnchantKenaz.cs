/*
 * Adds fire to the Kenaz enchant in two ways: a weapon flame and an amulet flame. Register creates
 * both status effects through Jotunn's ItemManager and hooks a weapon-hit callback that may attach
 * the weapon flame when a non-immune target is struck. IgniteAttacker lights a chosen character
 * with the amulet flame by damaging it with a HitData that carries only the status hash, with a
 * cooldown for each target. NearTick runs on each tick and adds up how long each hostile
 * non-player stays near the wearer, then ignites it. Helper queries report whether a character
 * burns from any of three flame hashes and who lit it.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

// Ogień Kenaz jako enchant: podpalanie celu przy uderzeniu bronią
// oraz podpalanie wrogów przebywających w pobliżu noszącego amulet.
namespace MagiaRuniczna
{
    internal static class MagiaEnchantKenaz
    {
        // (a) Broń
        internal const float WeaponChance = 0.25f;     // szansa per uderzenie
        internal const float WeaponSeconds = 5f;       // czas ognia
        internal const float WeaponPerSec = 6f;
        internal const string WeaponSE = "MR_OgienKenaz";
        // (b) Amulet
        internal const float AmuletSeconds = 3f;
        internal const float AmuletPerSec = 4f;
        internal const float AmuletCooldown = 5f;      // cooldown per-target
        internal const string AmuletSE = "MR_ZarKenaz";
        // (c) Bliskość
        internal const float NearRadius = 8f;
        internal const float NearSeconds = 2f;         // "stoi w pobliżu przez pewien czas"

        /// <summary>
        /// These hashes are how SEMan lookups find the effects, so they must be derived from the
        /// same names that AddFlame gives the effects.
        /// </summary>
        internal static readonly int WeaponHash = StringExtensionMethods.GetStableHashCode(WeaponSE);
        internal static readonly int AmuletHash = StringExtensionMethods.GetStableHashCode(AmuletSE);

        // Łączna ilość ognia w całym efekcie.
        internal static float Total(float seconds, float perSec)
        {
            // Negative inputs clamp to zero. The weapon flame gives 5 × 6 = 30 and the amulet
            // flame gives 3 × 4 = 12.
            return Mathf.Max(0f, seconds) * Mathf.Max(0f, perSec);
        }

        internal static void AddFlame(string name, float seconds, float perSec)
        {
            MrKenazFlame se = ScriptableObject.CreateInstance<MrKenazFlame>();
            se.name = name;
            se.m_name = "Ogień Kenaz";
            se.m_tooltip = "Płonie.";
            se.m_ttl = seconds;
            // A damage interval of 1 s means the total is spread over roughly one tick per second
            // of the lifetime.
            se.m_damageInterval = 1f;
            se.m_totalFire = Total(seconds, perSec);
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
        }

        // (b) Cooldown podpalenia per cel (klucz InstanceID celu).
        private static readonly MagiaEnchantEffects.PerTarget s_amuletCd
            = new MagiaEnchantEffects.PerTarget(AmuletCooldown);

        // Pomijamy cele odporne na ogień lub go ignorujące.
        internal static bool Immune(Character c)
        {
            // A null target counts as immune, so callers skip it with no separate null check.
            if (c == null)
            {
                return true;
            }
            // Only Immune and Ignore block ignition. Resistant or weak targets can still be set
            // alight.
            HitData.DamageModifier m = c.GetDamageModifiers().m_fire;
            return m == HitData.DamageModifier.Immune || m == HitData.DamageModifier.Ignore;
        }

        // Palił się przez którykolwiek ogień Kenaz lub Pożogę.
        internal static bool Burning(SEMan s)
        {
            // The Pozoga hash from MagiaBindrune also counts, so fire from that bindrune is
            // treated the same as Kenaz fire.
            return s != null && (s.HaveStatusEffect(WeaponHash)
                || s.HaveStatusEffect(AmuletHash)
                || s.HaveStatusEffect(MagiaBindrune.PozogaHash));
        }

        // Ogień podpalony dokładnie przez zabójcę.
        internal static bool SameBurner(MrKenazFlame f, Character killer)
        {
            // This uses reference identity, not equality. Both sides must be non-null, so an
            // unknown killer never matches.
            return f != null && killer != null && ReferenceEquals(f.m_by, killer);
        }

        internal static bool BurningByKiller(Character ch)
        {
            SEMan s = ch != null ? ch.GetSEMan() : null;
            if (s == null)
            {
                return false;
            }
            // The killer is taken to be the last attacker recorded by MagiaEnchantEffects. Each of
            // the three flame effects is tested against that attacker.
            Character k = MagiaEnchantEffects.LastAttacker(ch);
            return SameBurner(s.GetStatusEffect(WeaponHash) as MrKenazFlame, k)
                || SameBurner(s.GetStatusEffect(AmuletHash) as MrKenazFlame, k)
                || SameBurner(s.GetStatusEffect(MagiaBindrune.PozogaHash) as MrKenazFlame, k);
        }

        // Kto podpalił cel, który aktualnie płonie.
        internal static Character Burner(Character ch)
        {
            SEMan s = ch != null ? ch.GetSEMan() : null;
            if (s == null)
            {
                return null;
            }
            // The first flame found wins, in the order weapon, amulet, Pozoga. If several flames
            // from different sources are active, only the first one's igniter is returned.
            MrKenazFlame f = (s.GetStatusEffect(WeaponHash) as MrKenazFlame)
                ?? (s.GetStatusEffect(AmuletHash) as MrKenazFlame)
                ?? (s.GetStatusEffect(MagiaBindrune.PozogaHash) as MrKenazFlame);
            return f != null ? f.m_by : null;
        }

        internal static void Register()
        {
            try
            {
                // A failure while creating the effects is logged, and the weapon hook below is
                // still registered.
                AddFlame(WeaponSE, WeaponSeconds, WeaponPerSec);
                AddFlame(AmuletSE, AmuletSeconds, AmuletPerSec);
            }
            catch (System.Exception ex)
            {
                MagiaLog.Site("MagiaEnchantKenaz.Register", ex);
            }

            // (a) Broń: szansa na podpalenie przy każdym uderzeniu.
            MagiaEnchantEffects.RegisterWeapon(MagiaRuneId.Kenaz, delegate(Player a, Character t, HitData h)
            {
                // Because of short-circuiting, no chance roll is made for immune targets.
                // Otherwise the 25% roll result is passed to MarkStatus with the weapon flame
                // hash.
                return !Immune(t)
                    && MagiaEnchantEffects.MarkStatus(h, WeaponHash, MagiaEnchantEffects.Roll(WeaponChance));
            });
        }

        // (b) Amulet: podpalenie wskazanego celu z cooldownem per cel.
        internal static bool IgniteAttacker(Character wearer, Character att, float now)
        {
            // The cooldown check comes last in the condition, so it is only consulted after the
            // null and immunity checks pass.
            if (wearer == null || att == null || Immune(att) || !s_amuletCd.Take(att.GetInstanceID(), now))
            {
                return false;
            }
            HitData h = new HitData();
            h.m_point = att.GetCenterPoint();
            // The hit direction points from the wearer toward the target.
            h.m_dir = (att.transform.position - wearer.transform.position).normalized;
            h.m_statusEffectHash = AmuletHash;
            h.SetAttacker(wearer);
            // The HitData sets no damage amounts. It delivers the amulet flame through
            // m_statusEffectHash, with the wearer as attacker.
            att.Damage(h);
            return true;
        }

        // ----- Bliskość-w-pobliżu -----
        internal static float NearStep(float acc, bool near, float dt)
        {
            // Leaving range resets the timer to zero, and negative deltas are ignored. For
            // example, acc 1.5 plus dt 0.6 gives 2.1, which reaches NearSeconds.
            return near ? acc + Mathf.Max(0f, dt) : 0f;
        }

        /// <summary>
        /// s_near maps instance ID to seconds spent in range. s_gone and s_seen are reused scratch
        /// collections so that each tick avoids new allocations.
        /// </summary>
        private static readonly Dictionary<int, float> s_near = new Dictionary<int, float>();
        private static readonly List<int> s_gone = new List<int>();
        private static readonly HashSet<int> s_seen = new HashSet<int>();

        internal static void NearTick(Player wearer, float dt, float now)
        {
            if (wearer == null)
            {
                // Without a wearer, every accumulated timer is dropped.
                s_near.Clear();
                return;
            }
            s_seen.Clear();
            Vector3 w = wearer.transform.position;
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                // 64 is 8 squared, which compares squared distance against NearRadius without a
                // square root. Players, tamed, dead and non-hostile characters are excluded.
                if (c == null || ReferenceEquals(c, wearer) || c is Player || c.IsDead()
                    || c.IsTamed() || !BaseAI.IsEnemy(wearer, c)
                    || (c.transform.position - w).sqrMagnitude > 64f) // ~8 m
                {
                    continue;
                }
                int id = c.GetInstanceID();
                s_seen.Add(id);
                float acc;
                s_near.TryGetValue(id, out acc);
                acc = NearStep(acc, true, dt);
                // If ignition is refused, for example during the cooldown, acc keeps growing, and
                // ignition is retried every tick until it succeeds.
                if (acc >= NearSeconds && IgniteAttacker(wearer, c, now))
                {
                    acc = 0f; // po podpaleniu „bycie w pobliżu“ liczy się od nowa
                }
                s_near[id] = acc;
            }
            // Entries are gathered first and removed afterwards, because a Dictionary cannot be
            // modified while it is being enumerated.
            s_gone.Clear(); // wyszli z zasięgu/zginęli => reset
            foreach (KeyValuePair<int, float> kv in s_near)
            {
                if (!s_seen.Contains(kv.Key))
                {
                    s_gone.Add(kv.Key);
                }
            }
            for (int i = 0; i < s_gone.Count; i++)
            {
                s_near.Remove(s_gone[i]);
            }
        }
    }
}
