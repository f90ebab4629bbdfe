/*
 * Applies level-dependent enchant effects for the local player. Register adds a level-3 root
 * effect. Apply installs Harmony postfixes on run stamina drain, carry weight, run speed and max
 * carry weight, and each postfix except CarryCap first checks for the local player. Weapon hits
 * and kills are dispatched by rule Id: the Uruz bull strike escalates a stagger chance for each
 * target, and kill effects grant coins, animal loot or a window of free running. ArmourFrame,
 * called per frame, updates the movement timers read by RunStam and charges enchanted items
 * through PayArmour while their effect is in use.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaEnchantLevelFx
    {
        internal const string Dash1SE = "MR_Zryw1";
        internal const string Dash3SE = "MR_Zryw3";
        internal const string Root3SE = "MR_Korzen3";
        internal static readonly int Dash1Hash = StringExtensionMethods.GetStableHashCode(Dash1SE);
        internal static readonly int Dash3Hash = StringExtensionMethods.GetStableHashCode(Dash3SE);
        internal static readonly int Root3Hash = StringExtensionMethods.GetStableHashCode(Root3SE);
        /// <summary>
        /// Starting at -100 keeps Time.time &lt; s_victorUntil false until a kill sets the window.
        /// </summary>
        private static float s_victorUntil = -100f;
        /// <summary>
        /// s_moveT holds seconds of continuous movement, and RunStam checks whether it has reached
        /// 30. s_stillT holds seconds standing still since the last movement.
        /// </summary>
        private static float s_moveT;
        private static float s_stillT;
        /// <summary>
        /// Maps target instance ID to the stored bull-strike chance state. It is cleared all at
        /// once when it holds more than 128 entries.
        /// </summary>
        private static readonly Dictionary<int, float> s_bull = new Dictionary<int, float>();
        internal const float BullStagger = 50f;
        private static float s_handPend;

        private static void AddDash(string name, float speed)
        {
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = name;
            se.m_name = "Zryw";
            // A speed of 0.15 shows as "15%" in the tooltip. The effect lasts 4 s.
            se.m_tooltip = "Biegniesz o " + Mathf.RoundToInt(speed * 100f) + "% szybciej.";
            se.m_ttl = 4f;
            se.m_speedModifier = speed;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));
        }

        internal static void Register()
        {
            try
            {
                // The root strength comes from the eihwaz root rule's Val2 at level 3. Failure is
                // only logged.
                MagiaEnchantWeapons.AddRoot(Root3SE, "Korzeń",
                    MagiaEnchantFxRules.Find("eihwaz.bron.korzen").Val2(3));
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaEnchantLevelFx.Register", ex);
            }
        }

        internal static int DashHash(int level)
        {
            // Level 1 or below gives Dash1, level 2 reuses the Raidho effect, and level 3 or above
            // gives Dash3.
            return level <= 1 ? Dash1Hash : level < 3 ? MagiaEnchantWeapons.RaidhoHash : Dash3Hash;
        }
        internal static int RootHash(int level, bool boss)
        {
            // Bosses always get the boss Eihwaz effect whatever the level. Other targets get the
            // base effect below level 3 and Root3 from level 3.
            return !boss
                ? level < 3 ? MagiaEnchantWeapons.EihwazHash : Root3Hash
                : MagiaEnchantWeapons.EihwazBossHash;
        }
        internal static float RootChance(int level)
        {
            MagiaEnchantFxRules.Def d = MagiaEnchantFxRules.Find("eihwaz.bron.korzen");
            // A missing rule falls back to 0.28, and level 0 or below is read as level 2.
            return d == null ? 0.28f : d.Val(level <= 0 ? 2 : level);
        }

        /// <summary>
        /// Returns 0 for a null target or for any target not yet struck.
        /// </summary>
        internal static float BullChance(Character t)
        {
            float r = 0f;
            if (t != null)
            {
                s_bull.TryGetValue(t.GetInstanceID(), out r);
            }
            return r;
        }

        internal static bool WeaponHit(Player a, Character t, HitData hit, MagiaEnchantFxRules.Def d, int lvl)
        {
            if (a == null || t == null || hit == null || d == null)
            {
                return false;
            }
            // Only the bull strike is handled here. The return value means the rule was handled,
            // not that the stagger landed.
            if (d.Id == "uruz.bron.byczy_cios")
            {
                int id = t.GetInstanceID();
                float r;
                s_bull.TryGetValue(id, out r);
                // The stored value feeds Next, Roll adjusts the chance for bosses, and After
                // computes the new stored state from the chance and the outcome.
                float chance = UruzStaggerRules.Next(r);
                bool hits = MagiaEnchantEffects.Roll(UruzStaggerRules.Roll(chance, t.IsBoss()));
                // The size cap is checked before inserting, so the map never grows much past 129
                // entries.
                if (s_bull.Count > 128)
                {
                    s_bull.Clear();
                }
                s_bull[id] = UruzStaggerRules.After(chance, hits);
                if (hits)
                {
                    // The multiplier is raised to at least 1 and then multiplied by 50. For
                    // example, 0.5 becomes 50 and 2 becomes 100.
                    hit.m_staggerMultiplier = Mathf.Max(hit.m_staggerMultiplier, 1f) * BullStagger;
                }
                return true;
            }
            return false;
        }

        internal static bool KillFx(string id)
        {
            return id == "raidho.bron.oddech_zwyciezcy" || id == "fehu.bron.bogactwo"
                || id == "jeran.bron.lowy";
        }

        internal static bool Kill(Player a, ItemDrop.ItemData w, Character victim)
        {
            // The result is true only if a kill effect actually fired. For the loot effects it
            // passes on the result of the loot call.
            MagiaEnchantFxRules.Def d = MagiaEnchantLevels.DefOf(w);
            if (a == null || d == null)
            {
                return false;
            }
            if (d.Id == "fehu.bron.bogactwo")
            {
                return MagiaEnchantLoot.FoeCoins(a, victim);
            }
            if (d.Id == "jeran.bron.lowy")
            {
                return MagiaEnchantLoot.JeraAnimalLoot(a, victim);
            }
            if (d.Id != "raidho.bron.oddech_zwyciezcy")
            {
                return false;
            }
            // The window length in seconds is the rule value at the weapon's level. RunStam sets
            // drain to zero until it ends.
            s_victorUntil = Time.time + d.Val(MagiaEnchantLevels.LevelOf(w));
            return true;
        }

        /// <summary>
        /// Set in Apply. If the field lookup failed it stays null, Owner returns null, and the
        /// SEMan patches do nothing.
        /// </summary>
        private static HarmonyLib.AccessTools.FieldRef<SEMan, Character> s_semChar;

        internal static bool Moving(Player p)
        {
            // A squared speed above 1 means moving faster than 1 unit per second.
            return p != null && p.GetVelocity().sqrMagnitude > 1f;
        }

        internal static bool ArmourNeed(Player p, string id)
        {
            // The swimmer armour is charged while swimming, or while running and actually moving.
            // && binds tighter than ||.
            return id == "eihwaz.zbroja.plywak" && (p.IsSwimming() || Moving(p) && p.IsRunning());
        }
        internal static bool SwingPays(string id)
        {
            return id == "isaz.narzedzie.lodowy_kilof" || id == "ingwaz.narzedzie.zyla";
        }

        internal static void ArmourFrame(Player lp, float dt, List<ItemDrop.ItemData> parts)
        {
            if (lp == null)
            {
                return;
            }
            bool moving = Moving(lp);
            if (moving)
            {
                s_moveT += dt;
                s_stillT = 0f;
            }
            else
            {
                s_stillT += dt;
                // Pauses of up to 1 s keep the continuous-movement timer. Longer stops reset it.
                if (s_stillT > 1f)
                {
                    s_moveT = 0f;
                }
            }
            // Each worn part whose rule is currently in use is charged for this frame's dt.
            for (int i = 0; i < parts.Count; i++)
            {
                MagiaEnchantFxRules.Def a = MagiaEnchantLevels.DefOf(parts[i]);
                if (a != null && ArmourNeed(lp, a.Id))
                {
                    MagiaEnchantEffects.PayArmour(parts[i], dt);
                }
            }
            ItemDrop.ItemData h = MagiaEnchantLevels.HandWeapon(lp);
            MagiaEnchantFxRules.Def d = h == null ? null : MagiaEnchantLevels.DefOf(h);
            // Legacy rules skip the hand-weapon charge.
            if (d == null || d.Legacy)
            {
                return;
            }
            // Charged while sprinting with the running-weapon enchant, or while attacking with the
            // ice pick or vein tool enchant.
            if (d.Id == "raidho.bron.bieg_z_orezem" && moving && lp.IsRunning()
                || SwingPays(d.Id) && lp.InAttack())
            {
                MagiaEnchantEffects.PayArmour(h, dt);
            }
        }

        internal static bool WeaponBlocks(Player p)
        {
            ItemDrop.ItemData l = p.LeftItem;
            // True whenever the left hand holds no shield, including when it is empty.
            return l == null || l.m_shared == null || l.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield;
        }

        private static bool Local(Character c)
        {
            return c != null && ReferenceEquals(c, Player.m_localPlayer);
        }
        private static Character Owner(SEMan sem)
        {
            HarmonyLib.AccessTools.FieldRef<SEMan, Character> f = s_semChar;
            return sem == null || f == null ? null : f(sem);
        }

        internal static void Apply(Harmony h)
        {
            try
            {
                // If this fails, s_semChar stays null, and RunStam and Carry then leave their
                // values unchanged.
                s_semChar = AccessTools.FieldRefAccess<SEMan, Character>("m_character");
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaEnchantLevelFx.semChar", ex);
            }
            // Each patch is attempted on its own. A missing method logs a single warning and the
            // other patches still go ahead.
            P(h, typeof(SEMan), "ModifyRunStaminaDrain", "RunStam");
            P(h, typeof(SEMan), "ModifyMaxCarryWeight", "Carry");
            P(h, typeof(Player), "GetRunSpeedFactor", "RunSpeed");
            try
            {
                MethodInfo gm = AccessTools.Method(typeof(Player), "GetMaxCarryWeight");
                if (gm != null)
                {
                    // Priority.Last makes the carry cap run after other postfixes, so it bounds
                    // their combined result.
                    h.Patch(gm,
                        postfix: new HarmonyMethod(typeof(MagiaEnchantLevelFx), "CarryCap") { priority = Priority.Last });
                }
                else
                {
                    MagiaLog.Once("ench-cap", "Zaklinanie: brak Player.GetMaxCarryWeight – bez limitu udźwigu", LogLevel.Warning);
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaEnchantLevelFx.CarryCap", ex);
            }
        }

        private static void P(Harmony h, Type t, string name, string post, Type[] args = null)
        {
            try
            {
                MethodInfo m = args == null ? AccessTools.Method(t, name) : AccessTools.Method(t, name, args);
                if (m == null)
                {
                    MagiaLog.Once("ench-lvl-" + name, "Zaklinanie 0.40.513: brak " + t.Name + "." + name, LogLevel.Warning);
                    return;
                }
                h.Patch(m, postfix: new HarmonyMethod(typeof(MagiaEnchantLevelFx), post));
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaEnchantLevelFx.Apply " + name, ex);
            }
        }

        // Czy postfix limitu udźwigu jest podpięty z priorytetem Last.
        internal static bool CapAttached()
        {
            // Checks whether any postfix declared by this class sits on GetMaxCarryWeight with
            // Last priority.
            MethodInfo gm = AccessTools.Method(typeof(Player), "GetMaxCarryWeight");
            Patches pi = gm == null ? null : Harmony.GetPatchInfo(gm);
            if (pi == null)
            {
                return false;
            }
            foreach (Patch q in pi.Postfixes)
            {
                if (q.PatchMethod.DeclaringType == typeof(MagiaEnchantLevelFx) && q.priority == Priority.Last)
                {
                    return true;
                }
            }
            return false;
        }

        private static float HandVal(string id)
        {
            ItemDrop.ItemData h = MagiaEnchantLevels.HandWeapon(Player.m_localPlayer);
            MagiaEnchantFxRules.Def d = h == null ? null : MagiaEnchantLevels.DefOf(h);
            // Returns 0 unless the hand weapon's rule Id is exactly the one requested, and uses
            // that weapon's level otherwise.
            return d != null && d.Id == id ? d.Val(MagiaEnchantLevels.LevelOf(h)) : 0f;
        }
        private static float ArmourVal(string id)
        {
            return MagiaEnchantLevels.Val(id);
        }
        private static void RunStam(SEMan __instance, ref float drain)
        {
            try
            {
                // Only positive drain on the local player's SEMan is changed.
                if (!Local(Owner(__instance)) || drain <= 0f)
                {
                    return;
                }
                if (Time.time < s_victorUntil)
                {
                    drain = 0f; // Oddech Zwycięzcy: bieg bez zużycia wytrzymałości
                    return;
                }
                // The wear reduction counts only after 30 s of continuous movement.
                float wearDrain = s_moveT >= 30f ? ArmourVal("raidho.bizuteria.droga_bez_konca") : 0f;
                // The drain is scaled by the CostMul result, built from the hand enchant value and
                // the wear value.
                drain = drain * MagiaEnchantFxRules.CostMul(0f, HandVal("raidho.bron.bieg_z_orezem"), wearDrain);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaEnchantLevelFx.RunStam", ex);
            }
        }
        /// <summary>
        /// Counts the frames in which RunSpeed applied a sprint multiplier above 1.
        /// </summary>
        internal static int SprintFrames;

        private static void Carry(SEMan __instance, ref float limit)
        {
            try
            {
                Character owner = Owner(__instance);
                if (!Local(owner))
                {
                    return;
                }
                // The enchant bonus and the Uruz carry bonus are added to whatever limit earlier
                // code produced.
                limit = limit + MagiaEnchantLevels.EnchantCarry()
                    + RuneOfUruz.UruzEffects.SatCarry(owner as Player);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaEnchantLevelFx.Carry", ex);
            }
        }

        private static void CarryCap(Player __instance, ref float __result)
        {
            // Unlike the other postfixes, this one checks no owner and applies to every Player.
            float f = MagiaEnchantLevels.TotalCarryCap;
            __result = MagiaEnchantFxRules.TotalCarry(__result, f);
        }

        private static void RunSpeed(Player __instance, ref float __result)
        {
            try
            {
                if (!Local(__instance))
                {
                    return;
                }
                // The sprint boost needs the swimmer armour at level 1 or higher and the player to
                // be running.
                if (MagiaEnchantLevels.Lvl("eihwaz.zbroja.plywak") <= 0 || !__instance.IsRunning())
                {
                    return;
                }
                int ambLvl = MagiaAmuletPassive.EffLvl(MagiaAmuletPassive.Fx.Traveler);
                MagiaEnchantFxRules.Def ambD = MagiaEnchantFxRules.Find("raidho.bizuteria.podroznik");
                // The traveler amulet only adds its boost while the player is calm.
                float ambBoost = ambLvl > 0 && ambD != null && MagiaAmuletPassive.Calm(__instance)
                    ? ambD.Val(ambLvl) : 0f;
                float mul = MagiaRules592.SprintMul(true, true, ambBoost);
                // The multiplier is applied only above 1, so this patch never slows the player.
                if (mul > 1f)
                {
                    __result = __result * mul;
                    SprintFrames++;
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaEnchantLevelFx.RunSpeed", ex);
            }
        }

    }
}
