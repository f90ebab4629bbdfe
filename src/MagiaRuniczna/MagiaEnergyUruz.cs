/*
 * Charges Uruz's excess carried weight against the flow as a continuous burden under the key
 * "uruz:ciezar". On decides through UruzBurdenRules whether the charge applies, and YPerSec turns
 * the excess into a rate. The caller invokes Hold repeatedly while the excess lasts and Release
 * when it ends. s_state remembers the last outcome, so the log gets one line per change rather
 * than one per call.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
{
    // 0.40.316: Uruz poziomu 4 płaci za nadwyżkę ciężaru z PRZEPŁYWU jako obciążenie ciągłe: 1 Y/s za każde 50
    // jednostek nadwyżki. Działa od zakresu energii 5 i przy włączonym ObciazenieV1; poniżej jak dotąd.

    internal static class MagiaEnergyUruz
    {
        internal static ConfigEntry<bool> Cfg;

        /// <summary>
        /// Set only by Hold (to 1 or 2) and by Release (to 0). It is used purely to detect
        /// transitions.
        /// </summary>
        private static int s_state; // 0 nic, 1 utrzymuje, 2 rozpad

        internal static void Bind(ConfigFile cfg)
        {
            Cfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "UruzObciazenieV1", true,
                new ConfigDescription("0.40.316: Uruz poziomu 4 płaci za nadwyżkę ciężaru ponad udźwig z PRZEPŁYWU jako obciążenie ciągłe: dokładnie 1 Y/s na każde 50 jednostek nadwyżki (zamiast nadwyżka × 0,1 eitru na sekundę). Działa od EnergiaZakresV1 = 5 i przy włączonym ObciazenieV1; poniżej: jak dotąd. Mnożnik więzi z Eihwaz bez zmian. Domyślnie włączony.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            try { MagiaRunicznaPlugin.Log.LogInfo("0.40.316: Uruz obciążenie z przepływu: UruzObciazenieV1 = " + (Cfg != null && Cfg.Value) + " (działa od zakresu 5 i przy ObciazenieV1)"); } catch (Exception ex) { MagiaLog.Site("MagiaEnergyUruz.Bind#1", ex); }
        }

        internal static bool On
        {
            get
            {
                // Combines the switch, the current scope, the minimum scope 5 and the global
                // burden mode. A null entry before Bind counts as off.
                return UruzBurdenRules.Active(Cfg != null && Cfg.Value, MagiaEnergy.Scope, 5,
                    MagiaEnergy.BurdenOn);
            }
        }

        internal static float YPerSec(float excess, float mul)
        {
            return UruzBurdenRules.YPerSec(excess, mul);
        }

        // Utrzymuje obciążenie Uruz o stawce. Zwraca true, gdy obciążenie przekracza przepływ (łaska minęła).
        internal static bool Hold(float yPerSec, float excess)
        {
            MagiaGrowLoad.Uruz(yPerSec);
            // True once the held rate exceeds the flow and the grace period has run out. The same
            // value is what Hold returns.
            bool burden = MagiaEnergy.BurdenHold("uruz:ciezar", yPerSec);
            int want = burden ? 2 : 1;
            // Example: three Holds within grace log "utrzymuje" once. A later overloaded Hold
            // moves the state to 2 and logs the breakdown once.
            if (want != s_state)
            {
                s_state = want;
                Note(burden ? "rozpad (obciążenie ponad przepływ, łaska minęła): Uruz traci pokrycie ciężaru" : "utrzymuje", yPerSec, excess);
            }
            return burden;
        }

        internal static void Release()
        {
            MagiaEnergy.BurdenRelease("uruz:ciezar");
            // The burden is always released in MagiaEnergy, but the log line appears only if a
            // Hold happened since the last release.
            if (s_state != 0) { s_state = 0; Note("zwolnione", 0f, 0f); }
        }

        private static void Note(string what, float y, float excess)
        {
            try { MagiaRunicznaPlugin.Log.LogInfo("0.40.316: Uruz nadwyżka ciężaru z przepływu: " + what + " (nadwyżka " +
                excess.ToString("0.#", CultureInfo.InvariantCulture) + " = " + y.ToString("0.##", CultureInfo.InvariantCulture) + " Y/s, 1 Y/s na 50)"); } catch (Exception ex) { MagiaLog.Site("MagiaEnergyUruz.Note#1", ex); }
        }
    }
}
