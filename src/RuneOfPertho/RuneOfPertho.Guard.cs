using System;
using HarmonyLib;
using MagiaRuniczna;

namespace RuneOfPertho
{
    /// <summary>v0.22.168 — patche dla semantyki Pertho ⏸:
    ///   Player.GetMaxEitr  : postfix → odejmij PerthoState.Lock gdy rezerwa jest utrzymywana.
    ///   Character.Damage   : prefix → blokuj obrażenia w podróży do grobu albo osłabiaj, gdy rescue w toku.
    ///   Player.OnDeath     : prefix → próba rescue, inaczej przekierowanie odrodzenia do znaku Pertho.
    /// </summary>
    internal static class PerthoGuard
    {
        /// <summary>
        /// Each patch is applied only if its method is found; one exception stops the patches that
        /// come after it.
        /// </summary>
        internal static void TryApply(Harmony harmony)
        {
            try
            {
                var cDamage = AccessTools.Method(typeof(Character), "Damage");
                if (cDamage != null)
                    harmony.Patch(cDamage,
                        prefix: new HarmonyMethod(typeof(PerthoGuard), nameof(OnDamage)));

                var pDeath = AccessTools.Method(typeof(Player), "OnDeath");
                if (pDeath != null)
                    harmony.Patch(pDeath,
                        prefix: new HarmonyMethod(typeof(PerthoGuard), nameof(OnDeath)));

                // v0.22.187 — patch GetMaxEitr postfixem (odejmij Lock jeśli rezerwa utrzymywana)
                var mEitr = AccessTools.Method(typeof(Player), "GetMaxEitr");
                if (mEitr != null)
                    harmony.Patch(mEitr,
                        postfix: new HarmonyMethod(typeof(PerthoGuard), nameof(OnMaxEitr)));

                // Pertho – patche szczęścia i miejsca odrodzenia
                PerthoLuck.Apply(harmony);
                PerthoSpawn.Apply(harmony);
            }
            catch (Exception ex)
            {
                RuneOfPerthoPlugin.Log.LogWarning("Pertho patch: " + ex.Message);
            }
        }

        private static void OnDamage(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null || __instance == null) return;
                Player pl = __instance as Player;
                if (pl == null || pl != Player.m_localPlayer) return;
                // Pertho – Powrót do grobu (v0.42.202): na czas podróży do grobu obrażenia są zerowane.
                if (PerthoGrave.Guarded) { hit.ApplyModifier(0f); return; }
                if (!PerthoState.Rescuing) return;
                if (PerthoState.Immortal) { hit.ApplyModifier(0f); return; }
                // While a rescue is running, damage is scaled by the remaining resistance for the
                // current level.
                hit.ApplyModifier(PerthoState.ResistLeft(PerthoState.Level()));
            }
            catch (Exception ex) { MagiaLog.Site("PerthoGuard.OnDamage#1", ex); }
        }

        private static bool OnDeath(Player __instance)
        {
            try
            {
                // Only the local player is handled; for everyone else the original death runs
                // unchanged.
                if (__instance == null || __instance != Player.m_localPlayer) return true;
                PerthoSygnal.Dz("śmierć-ochrona", "Player.OnDeath: śmierć – dalej odrodzenie przy znaku Pertho albo zwykłe", true);
                // jeśli rescue się powiodło, blokuj śmierć
                if (PerthoState.TryRescue(__instance))
                    return false;
                // inaczej przekieruj odrodzenie do znaku Pertho
                PerthoSign.RedirectSpawn(__instance);
            }
            catch (Exception ex) { MagiaLog.Site("PerthoGuard.OnDeath#1", ex); }
            // Returning true lets the original OnDeath run; only a successful rescue skips it.
            return true;
        }

        // v0.22.187 — odejmij Lock od MaxEitr gdy rezerwa utrzymywana
        private static void OnMaxEitr(Player __instance, ref float __result)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            if (!PerthoState.HoldsReserve) return;
            // Subtract the reserved eitr from the maximum, but never go below zero.
            __result = UnityEngine.Mathf.Max(0f, __result - PerthoState.Lock);
        }
    }
}
