// MagiaRuniczna — nagroda za sen w runicznym łożu: przy kładzeniu się
// (postfiks Player.SetSleeping) szukamy w promieniu 3 m zbudowanego łoża 4156;
// po przebudzeniu daje to bonus +1 Y/s przez 300 s.
using System;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Nagroda 4156: +1 Y/s przez 5 minut po śnie w runicznym łożu.</summary>
    [HarmonyPatch(typeof(Player), "SetSleeping")]
    internal static class MagiaLozko4156Sen
    {
        internal const float BonusYs = 1f;
        internal const float BonusSec = 300f;

        /// <summary>
        /// Starting at -1 means no bonus is active until the first rested wake-up.
        /// </summary>
        private static float s_until = -1f;
        private static bool s_inRune;

        /// <summary>Czysta zasada (do samotestu): aktywne, gdy now &lt; until.</summary>
        internal static float BonusRule(float now, float until)
            => now < until ? BonusYs : 0f;

        /// <summary>Aktywny bonus (1f) albo brak (0f).</summary>
        internal static float Bonus() => BonusRule(Time.time, s_until);

        private static void Postfix(Player __instance, bool sleep)
        {
            try
            {
                // Only the local player is handled, since the timer and flag are shared static
                // state.
                if (__instance == null || __instance != Player.m_localPlayer)
                {
                    return;
                }
                if (sleep)
                {
                    // kładę się: szukaj runicznego łoża w promieniu 3 m
                    s_inRune = false;
                    foreach (var col in Physics.OverlapSphere(__instance.transform.position, 3f))
                    {
                        if (col == null)
                        {
                            continue;
                        }
                        // Colliders usually sit on child objects, so the Bed component is looked
                        // up through the parents.
                        var bed = col.GetComponentInParent<Bed>();
                        // The prefab name is normalised through Orig before comparing, so the
                        // plain prefab name is what matches.
                        if (bed != null && MagiaMlotek4209Rules.Orig(Utils.GetPrefabName(bed.gameObject)) == MagiaLozko4156Rules.Prefab)
                        {
                            s_inRune = true;
                            break;
                        }
                    }
                    return;
                }
                // Waking up pays the bonus only if the lie-down found a runic bed.
                if (!s_inRune)
                {
                    return;
                }
                // Clearing the flag keeps a second wake call from granting the bonus again.
                s_inRune = false;
                // Waking again restarts the 300 s window rather than adding to it.
                s_until = Time.time + BonusSec;
                __instance.Message(MessageHud.MessageType.Center, MagiaLang.L(
                    "Wypoczęty w runicznym łożu: +1 Y/s przez 5 minut",
                    "Rested in the runic bed: +1 Y/s for 5 minutes"));
                MagiaRunicznaPlugin.Log?.LogInfo("[Łoże 4156] nagroda za sen: +1 Y/s przez 300 s");
            }
            catch (Exception e)
            {
                MagiaLog.Site("Lozko4156.Sen", e);
            }
        }
    }
}
