/*
 * Keeps Cold, Freezing and Frost off the local player while the environment is cold or freezing
 * and the player stands inside an active, non-dispelling fire zone holding more than 0.05 poured
 * eitr. TryApply installs Harmony prefixes on two SEMan add methods that veto those three effects
 * for that player's SEMan only. Tick, called with a player, also removes any of them that already
 * apply, at most every 0.25 seconds. Tick and LocalPlayerCovered each check the same zone
 * conditions.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfKenaz
{
    internal static class KenazHeat
    {
        private static readonly HashSet<FireZone> s_covering
            = new HashSet<FireZone>();
        /// <summary>
        /// Time.time before which Tick will not strip again.
        /// </summary>
        private static float s_nextStrip;

        /// <summary>
        /// Each target is looked up by name and patched only if found; an exception during patching
        /// is logged as a warning and not rethrown.
        /// </summary>
        public static void TryApply(Harmony harmony)
        {
            try
            {
                var addHash = AccessTools.Method(typeof(SEMan), "Internal_AddStatusEffect");
                if (addHash != null)
                    harmony.Patch(addHash,
                        prefix: new HarmonyMethod(typeof(KenazHeat), nameof(BlockEnvHash)));
                var addSe = AccessTools.Method(typeof(SEMan), "AddStatusEffect",
                    new[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) });
                if (addSe != null)
                    harmony.Patch(addSe,
                        prefix: new HarmonyMethod(typeof(KenazHeat), nameof(BlockEnvSe)));
                RuneOfKenazPlugin.Log.LogInfo(
                    "Kenaz ciepło (blokada Cold/Freezing/Frost): aktywne");
            }
            catch (Exception exception)
            {
                RuneOfKenazPlugin.Log.LogWarning("KenazHeat: " + exception.Message);
            }
        }

        public static void NotifyZoneDestroyed(FireZone z)
        {
            s_covering.Remove(z);
        }

        /// <summary>
        /// Gracz wewnątrz aktywnego ognia Keny przy EnvMan Cold/Freezing: nie
        /// częściej niż co ~250 ms wymuszony strip Cold/Freezing/Frost
        /// (bezpośredni RemoveStatusEffect). Wymaga PouredEitr &gt; 0.05f.
        /// </summary>
        public static void Tick(Player p)
        {
            if (p == null) return;

            bool cold = false;
            try
            {
                // An exception here leaves cold false, so nothing is stripped on this call.
                cold = EnvMan.IsCold() || EnvMan.IsFreezing();
            }
            catch (Exception ex) { MagiaLog.Site("RuneOfKenaz/KenazHeat.Tick#1", ex); }

            bool covering = false;
            if (cold)
            {
                for (int i = 0; i < FireZone.s_all.Count; i++)
                {
                    var z = FireZone.s_all[i];
                    if (z == null) continue;
                    if (!z.IsActive || z.IsDispelling) continue;
                    if (z.PouredEitr <= 0.05f) continue;
                    if (!z.IsPlayerInside(p)) continue;
                    covering = true;
                    break;
                }
            }

            if (!covering) return;

            float now = Time.time;
            // The throttle is checked only after coverage is confirmed, so s_nextStrip moves only
            // when a strip actually runs.
            if (now < s_nextStrip) return;
            s_nextStrip = now + 0.25f;
            ForceStrip(p);
        }

        /// <summary>
        /// Runs the same zone test as Tick, but always for the local player, and reads an exception
        /// in the climate check as not covered. The patch prefixes call it for every cold effect
        /// being added.
        /// </summary>
        private static bool LocalPlayerCovered()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return false;

            bool cold = false;
            try
            {
                cold = EnvMan.IsCold() || EnvMan.IsFreezing();
            }
            catch (Exception ex) { MagiaLog.Site("KenazHeat.L71", ex); return false; }
            if (!cold) return false;

            for (int i = 0; i < FireZone.s_all.Count; i++)
            {
                var z = FireZone.s_all[i];
                if (z == null) continue;
                if (!z.IsActive || z.IsDispelling) continue;
                if (z.PouredEitr <= 0.05f) continue;
                if (!z.IsPlayerInside(p)) continue;
                return true;
            }
            return false;
        }

        private static void ForceStrip(Player p)
        {
            // Each effect is removed only if it is present.
            var sem = p.GetSEMan();
            if (sem == null) return;
            try
            {
                if (sem.HaveStatusEffect(SEMan.s_statusEffectCold))
                    sem.RemoveStatusEffect(SEMan.s_statusEffectCold, true);
                if (sem.HaveStatusEffect(SEMan.s_statusEffectFreezing))
                    sem.RemoveStatusEffect(SEMan.s_statusEffectFreezing, true);
                if (sem.HaveStatusEffect(SEMan.s_statusEffectFrost))
                    sem.RemoveStatusEffect(SEMan.s_statusEffectFrost, true);
            }
            catch (Exception ex) { MagiaLog.Site("KenazHeat.ForceStrip#1", ex); }
        }

        /// <summary>
        /// Matches the three cold-related status-effect hashes.
        /// </summary>
        private static bool IsColdAilment(int hash)
        {
            return hash == SEMan.s_statusEffectCold
                || hash == SEMan.s_statusEffectFreezing
                || hash == SEMan.s_statusEffectFrost;
        }

        /// <summary>SEMan, o którym mowa, jest LOKALNIE obsługiwanym graczem
        /// (a nie jakimś innym stworzeniem) i LOKALNY gracz stoi właśnie w ogniu
        /// Keny przy Cold/Freezing. Liczone od zera wprost: poza ogniem dolegliwość
        /// leci normalnie, a inne stworzenia nie są chronione wcale.</summary>
        private static bool LocalCoveredSeman(SEMan seman)
        {
            Player p = Player.m_localPlayer;
            // A dead local player gets no protection.
            if (p == null || p.IsDead()) return false;
            if (p.GetSEMan() != seman) return false;
            return LocalPlayerCovered();
        }

        /// <summary>
        /// Harmony prefix: returning false skips the original add. That happens only for a cold
        /// ailment on the covered local player; any other hash, another SEMan or an exception lets
        /// the add run.
        /// </summary>
        private static bool BlockEnvHash(SEMan __instance, int nameHash)
        {
            try
            {
                if (!IsColdAilment(nameHash)) return true;
                if (LocalCoveredSeman(__instance)) return false;
            }
            catch (Exception ex) { MagiaLog.Site("KenazHeat.BlockEnvHash#1", ex); }
            return true;
        }

        private static bool BlockEnvSe(SEMan __instance, StatusEffect statusEffect)
        {
            try
            {
                // A null effect is passed through untouched; otherwise the check uses the effect's
                // NameHash.
                if (statusEffect == null) return true;
                if (!IsColdAilment(statusEffect.NameHash())) return true;
                if (LocalCoveredSeman(__instance)) return false;
            }
            catch (Exception ex) { MagiaLog.Site("KenazHeat.BlockEnvSe#1", ex); }
            return true;
        }
    }
}
