/*
 * Runs the rune belt for the local player by patching `Player.Update`, `Player.GetTotalFoodValue`,
 * `Character.RPC_Damage` and `SEMan.ModifyFallDamage` through Harmony, then registering the belt
 * status effect and starting the helper belt modules. Each in-game frame with the belt equipped,
 * the update postfix drains the belt, sums all hook bonuses into the status effect, runs the
 * per-frame helpers and saves belt state every two seconds. Without the belt it removes the effect
 * and zeroes the cached sums. `ApplySe` stores its sums in static fields, and the food postfix
 * reads them, so food totals follow the last apply. Outgoing hits get a proc-paid percentage
 * bonus, hits from tamed attackers get the Ehwaz bonus, and an unpaid fall proc undoes the fall
 * cut and shuts the belt off.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // SE_MagiaPasBelt daje tylko zakres premii liniowych stworzonych bezpośrednio w SE_Stats:
    // wytrzymałość, regenerację staminy, bonusowy udźwig, prędkość, regenerację HP, punkty
    // do pasków, odporności i zmniejszenie samego upadku. Procentowe obrażenia z broni
    // pozostają celowanym hookiem na realnym stanie pasa.
    internal static class MagiaBeltFx
    {
        /// <summary>
        /// Set only when the whole patch block finishes without throwing; a later `Init` call
        /// returns at once.
        /// </summary>
        private static bool s_patched;
        /// <summary>
        /// Unscaled time of the next `MagiaBeltState.Flush`, pushed 2 s ahead at each flush.
        /// </summary>
        private static float s_flushAt;
        /// <summary>
        /// True only after the status effect template is registered; until then `ApplySe` returns
        /// without touching the player.
        /// </summary>
        private static bool s_seReady;
        /// <summary>
        /// `StatsRevision` that was last summed; `int.MinValue` is the "nothing applied" marker
        /// that `ClearSe` and the test reset write.
        /// </summary>
        private static int s_appliedRev = int.MinValue;
        /// <summary>
        /// Even when the revision is unchanged, the sums are recomputed once this time passes, at
        /// most every `ApplyMinInterval` (0.25 s).
        /// </summary>
        private static float s_nextApplyAt;
        private const float ApplyMinInterval = 0.25f;
        /// <summary>
        /// HP added to food totals; it is zero whenever no summed bonus is positive.
        /// </summary>
        private static float s_extraHp;
        /// <summary>
        /// Last summed totals, kept so the fast path can re-add a missing effect with the same
        /// values without summing again.
        /// </summary>
        private static float s_cHp, s_cStam, s_cCarry, s_cSpeed, s_cRegen, s_cResist, s_cDmg, s_cFall;

        internal static void Init(Harmony h)
        {
            // A null Harmony instance skips everything, including status effect registration and
            // helper init.
            if (s_patched || h == null) return;
            try
            {
                // Methods are found by name; a missing target is skipped and the remaining patches
                // still apply.
                var mUpdate = AccessTools.Method(typeof(Player), "Update");
                if (mUpdate != null)
                    h.Patch(mUpdate, postfix:
                        new HarmonyMethod(typeof(MagiaBeltFx).GetMethod(nameof(PlayerUpdatePost),
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)));

                var mFood = AccessTools.Method(typeof(Player), "GetTotalFoodValue");
                if (mFood != null)
                    h.Patch(mFood, postfix:
                        new HarmonyMethod(typeof(MagiaBeltFx).GetMethod(nameof(FoodPost),
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)));

                // Krytyczny punkt obrażeń RPC_Damage z możliwością zmiany finalnego HitData.
                var mDmg = AccessTools.Method(typeof(Character), "RPC_Damage");
                if (mDmg != null)
                    h.Patch(mDmg,
                        prefix: new HarmonyMethod(typeof(MagiaBeltFx).GetMethod(nameof(DamagePrefix),
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)));

                var mFall = AccessTools.Method(typeof(SEMan), "ModifyFallDamage");
                if (mFall != null)
                    h.Patch(mFall, postfix:
                        new HarmonyMethod(typeof(MagiaBeltFx).GetMethod(nameof(FallPost),
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)));

                // Reached only if no patch threw; an exception leaves this false but still lets
                // status effect registration and helper init run.
                s_patched = true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltFx.Init", e); }

            try
            {
                // Registers the template from `MakeTemplate` so `SEMan` can later add it by
                // `SE_PasBelt.Hash`.
                Jotunn.Managers.ItemManager.Instance.AddStatusEffect(
                    new Jotunn.Entities.CustomStatusEffect(SE_PasBelt.MakeTemplate(), false));
                s_seReady = true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltFx.SE", e); }

            // Called outside any try, so a throw here ends `Init` before the helper modules start.
            MagiaBeltHud.EnsureGui();
            // Each helper has its own try, so one failing `Init` is logged and the rest still run.
            try { MagiaBeltSowilo.Init(h); } catch (Exception e) { MagiaLog.Site("MagiaBeltSowilo.Init", e); }
            try { MagiaBeltPasFix.Init(h); } catch (Exception e) { MagiaLog.Site("MagiaBeltPasFix.Init", e); }
            try { MagiaBeltHA.Init(h); } catch (Exception e) { MagiaLog.Site("MagiaBeltHA.Init", e); }
            try { MagiaBeltDIO.Init(h); } catch (Exception e) { MagiaLog.Site("MagiaBeltDIO.Init", e); }
            try { MagiaBeltPE.Init(h); } catch (Exception e) { MagiaLog.Site("MagiaBeltPE.Init", e); }
            try { MagiaBeltNM.Init(h); } catch (Exception e) { MagiaLog.Site("MagiaBeltNM.Init", e); }
            try { MagiaBeltAW.Init(h); } catch (Exception e) { MagiaLog.Site("MagiaBeltAW.Init", e); }
            try { MagiaBeltFG.Init(h); } catch (Exception e) { MagiaLog.Site("MagiaBeltFG.Init", e); }
            try { MagiaBeltTT.Init(h); } catch (Exception e) { MagiaLog.Site("MagiaBeltTT.Init", e); }
            try { MagiaBeltIJ.Init(h); } catch (Exception e) { MagiaLog.Site("MagiaBeltIJ.Init", e); }
            try { MagiaBeltKLR.Init(h); } catch (Exception e) { MagiaLog.Site("MagiaBeltKLR.Init", e); }
            try { MagiaBeltUruzBerkano.Init(h); } catch (Exception e) { MagiaLog.Site("MagiaBeltUruzBerkano.Init", e); }
            try { MagiaBeltEihwaz.Init(h); } catch (Exception e) { MagiaLog.Site("MagiaBeltEihwaz.Init", e); }
        }

        private static void PlayerUpdatePost(Player __instance)
        {
            // Only the local player's update drives the belt; other players' updates return at
            // once.
            if (__instance == null || __instance != Player.m_localPlayer) return;
            if (!MagiaHudGate.InGame) return;
            try
            {
                MagiaBeltState.EnsureLoaded();
                // Unequipped means cleared every frame; because `ClearSe` resets the revision
                // marker, re-equipping recomputes on the first frame.
                if (!MagiaPasItem.IsEquipped(__instance))
                {
                    ClearSe(__instance);
                    return;
                }
                // Drain runs before `ApplySe`, so a revision change caused by draining shows up in
                // the same frame.
                MagiaBeltState.TickDrain(Time.deltaTime);
                ApplySe(__instance);
                MagiaBeltSowilo.Frame(__instance);
                MagiaBeltSowilo.TickImmune(__instance);
                MagiaBeltPasFix.Frame(__instance);
                MagiaBeltPas684.Frame(__instance);
                MagiaBeltBerkanoRescue.Frame(__instance);
                MagiaBeltHud.TickInput();
                // Unscaled time keeps the 2 s save cadence even when `Time.timeScale` is changed.
                if (Time.unscaledTime >= s_flushAt)
                {
                    s_flushAt = Time.unscaledTime + 2f;
                    MagiaBeltState.Flush();
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltFx.PlayerUpdatePost", e); }
        }

        /// <summary>
        /// Adds the cached belt HP and stamina to the food totals from the last `ApplySe`; for
        /// example, food HP 100 with `s_extraHp` 30 returns 130.
        /// </summary>
        private static void FoodPost(Player __instance, ref float hp, ref float stamina)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;
                if (s_extraHp > 0f) hp += s_extraHp;
                // Uses the raw stamina sum; it can be positive only when `ApplySe` also judged the
                // sums positive.
                if (s_cStam > 0f) stamina += s_cStam;
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltFx.FoodPost", e); }
        }

        private static void ClearSe(Player p)
        {
            try
            {
                s_extraHp = 0f;
                s_cHp = s_cStam = s_cCarry = s_cSpeed = s_cRegen = s_cResist = s_cDmg = s_cFall = 0f;
                // Forces the next `ApplySe` to sum again rather than take the throttled fast path.
                s_appliedRev = int.MinValue;
                var se = p != null ? p.GetSEMan() : null;
                if (se != null && se.HaveStatusEffect(SE_PasBelt.Hash))
                    se.RemoveStatusEffect(SE_PasBelt.Hash, true);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltFx.ClearSe", e); }
        }

        private static void ApplySe(Player p)
        {
            if (!s_seReady) return;
            var se = p.GetSEMan();
            if (se == null) return;
            float now = Time.unscaledTime;
            int rev = MagiaBeltState.StatsRevision;

            // Fast path: for example, with the revision unchanged and 0.1 s since the last sum,
            // nothing is recomputed, and the cached values only re-add the effect if it has gone
            // missing from `SEMan`.
            if (rev == s_appliedRev && now < s_nextApplyAt)
            {
                if (s_cHp > 0f || s_cStam > 0f || s_cCarry > 0f || s_cSpeed > 0f ||
                    s_cRegen > 0f || s_cResist > 0f || s_cDmg > 0f || s_cFall > 0f)
                {
                    if (se.GetStatusEffect(SE_PasBelt.Hash) == null)
                    {
                        se.AddStatusEffect(SE_PasBelt.Hash, true);
                        var scached = se.GetStatusEffect(SE_PasBelt.Hash) as SE_PasBelt;
                        if (scached != null)
                            scached.Configure(s_cHp, s_cStam, s_cCarry, s_cSpeed, s_cRegen, s_cResist, s_cDmg, s_cFall);
                    }
                }
                return;
            }

            // Marker and throttle are stored before summing, so a throw below still throttles the
            // next attempt.
            s_appliedRev = rev;
            s_nextApplyAt = now + ApplyMinInterval;

            MagiaBeltState.SumAllHooks(out float hp, out float stam, out float carry,
                out float speed, out float regen, out float resist,
                out float dmg, out float fall);
            // A negative total cannot keep the effect; for example, hp −5 with all others 0
            // removes it and sets `s_extraHp` to 0.
            bool positive = hp > 0f || stam > 0f || carry > 0f || speed > 0f ||
                            regen > 0f || resist > 0f || dmg > 0f || fall > 0f;
            s_cHp = hp;
            s_cStam = stam;
            s_cCarry = carry;
            s_cSpeed = speed;
            s_cRegen = regen;
            s_cResist = resist;
            s_cDmg = dmg;
            s_cFall = fall;
            // Food HP gets the belt HP only while at least one total is positive.
            s_extraHp = positive ? hp : 0f;
            var s = se.GetStatusEffect(SE_PasBelt.Hash) as SE_PasBelt;
            if (!positive)
            {
                if (s != null) se.RemoveStatusEffect(SE_PasBelt.Hash, true);
                return;
            }
            if (s == null)
            {
                se.AddStatusEffect(SE_PasBelt.Hash, true);
                // Re-reads after adding, because `Configure` must run on the instance `SEMan` now
                // holds.
                s = se.GetStatusEffect(SE_PasBelt.Hash) as SE_PasBelt;
            }
            if (s != null) s.Configure(hp, stam, carry, speed, regen, resist, dmg, fall);
        }

        /// <summary>
        /// Postfix on the game's fall damage, which the effect's negative `m_fallDamageModifier`
        /// has already cut; only the local player's `SEMan` with the belt equipped is handled.
        /// </summary>
        private static void FallPost(SEMan __instance, ref float damage)
        {
            try
            {
                if (damage <= 0f || __instance == null) return;
                var p = Player.m_localPlayer;
                if (p == null || p.GetSEMan() != __instance) return;
                if (!MagiaPasItem.IsEquipped(p)) return;
                float baseMod = MagiaBeltState.SumFallDamage();
                if (baseMod <= 0f) return;
                float cost = MagiaBeltState.FallProcCostActive();
                // A zero cost means the fall cut is free; otherwise a failed spend restores damage
                // and shuts the belt off.
                if (cost > 0f && !MagiaBeltState.TrySpendProc(cost))
                {
                    float f = Mathf.Clamp01(baseMod);
                    // Undoes the cut: with f 0.4, 60 damage becomes 60 / 0.6 = 100; f at 0.999 or
                    // above is left unchanged because dividing by nearly zero would blow up.
                    if (f > 0.0001f && f < 0.999f) damage /= (1f - f);
                    MagiaBeltState.ShutOffAll();
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltFx.FallPost", e); }
        }

        /// <summary>
        /// Prefix on `RPC_Damage` that scales the final `HitData` before the target applies it.
        /// </summary>
        private static void DamagePrefix(Character __instance, HitData hit)
        {
            try
            {
                var p = Player.m_localPlayer;
                if (p == null || hit == null || __instance == null) return;
                var attacker = hit.GetAttacker();
                bool outgoing = attacker == p;
                if (!outgoing)
                {
                    // Incoming path: only a tamed attacker with a positive Ehwaz bonus scales the
                    // hit; for example, bonus 0.25 multiplies it by 1.25.
                    float ehBonus = MagiaBeltPasFix.Ehwaz7Bonus(attacker);
                    if (ehBonus > 0f && attacker != null && attacker.IsTamed())
                        hit.ApplyModifier(1f + ehBonus);
                    return;
                }
                // No outgoing bonus against self, dead or tamed targets, or any player.
                if (__instance == p || __instance.IsDead() || __instance.IsTamed() || __instance is Player) return;
                if (!MagiaPasItem.IsEquipped(p)) return;

                bool undead = MagiaEnchant593.Undead(__instance);
                // A target counts as shadow if it is undead or if either its GameObject name or
                // its `Character` name passes the shadow filter.
                bool namedShadow = MagiaBeltFilters.IsShadowFoeName(__instance.gameObject != null ? __instance.gameObject.name : null);
                bool shadow = namedShadow || undead;
                if (!shadow) shadow = MagiaBeltFilters.IsShadowFoeName(__instance.name);
                bool wet = MagiaEnchant593.Wet(__instance);
                bool fire = hit.m_damage.m_fire > 0.0001f;

                // Filtered and Ehwaz bonuses add together, and their proc costs are summed so one
                // spend pays for both.
                float bonus = MagiaBeltState.FilteredDamageBonus(undead, shadow, wet, fire, out float procCost);
                bonus += MagiaBeltPasFix.ExtraDamageBonus(__instance, fire, out float ehExtraCost);
                procCost += ehExtraCost;
                if (bonus <= 0f) return;

                // If the combined cost cannot be paid, the hit gets no bonus at all; otherwise
                // bonus 0.3 multiplies it by 1.3.
                if (procCost > 0f && !MagiaBeltState.TrySpendProc(procCost)) return;
                hit.ApplyModifier(1f + bonus);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltFx.DamagePrefix", e); }
        }

        /// <summary>
        /// Restores every cache field to its start value without touching the player's `SEMan`.
        /// </summary>
        internal static void ResetApplyCacheForTests()
        {
            s_appliedRev = int.MinValue;
            s_nextApplyAt = 0f;
            s_extraHp = 0f;
            s_cHp = s_cStam = s_cCarry = s_cSpeed = s_cRegen = s_cResist = s_cDmg = s_cFall = 0f;
        }
    }
}
