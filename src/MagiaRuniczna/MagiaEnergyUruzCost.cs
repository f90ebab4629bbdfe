/*
 * Routes Uruz costs to the flow at scope 5 and above. Each activity (cast, push, the Kenaz gate,
 * pouring into resistance) asks MagiaEnergy.FlowGrant under its own key, and the matching release
 * frees that key when the activity stops. Requests of zero or less return 0 without touching the
 * flow. A bank field is kept for a bleed price: BankTick empties it and TakeHit checks it against
 * a price. Note limits log output to one line every 3 seconds of unscaled time.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
{
    // 0.40.362: Uruz płaci z przepływu, nie z eitru (klucz UruzZPrzeplywuV1, domyślnie wł.): rzut, pchnięcie,
    // wrota Kenaz i wlew E w odporność pobierają Y z przepływu. Działa od zakresu 5; poniżej jak dotąd na eitrze.
    internal static class MagiaEnergyUruzCost
    {
        internal static ConfigEntry<bool> Cfg;
        /// <summary>
        /// Set to 0 by BankTick and after a paid TakeHit. Nothing in this class adds to it.
        /// </summary>
        private static float s_bank; // bufor ceny krwawienia; od 0.40.590 Uruz nie krwawi, bufor zostaje pusty
        /// <summary>
        /// Starts far in the past so the first Note always logs.
        /// </summary>
        private static float s_noteAt = -100f;

        internal static void Bind(ConfigFile cfg)
        {
            Cfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "UruzZPrzeplywuV1", true,
                new ConfigDescription("0.40.362: Uruz płaci z PRZEPŁYWU, nie z eitru: rzut (10 Y ładowane z przepływu przy przytrzymaniu lewego przycisku, Uruz włącza się przy puszczeniu na 100%), (do 0.40.589 także krwawienie – od 0.40.590 czar Uruz nie krwawi) i wlew E w odporność (stawka na poziom w Y na sekundę). Liczby bez zmian. Działa od EnergiaZakresV1 = 5; poniżej: jak dotąd na eitrze. Domyślnie włączony.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            try { MagiaRunicznaPlugin.Log.LogInfo("0.40.362: Uruz z przepływu (rzut, krwawienie, wlew): UruzZPrzeplywuV1 = " + (Cfg != null && Cfg.Value) + " (działa od zakresu 5)"); } catch (Exception ex) { MagiaLog.Site("MagiaEnergyUruzCost.Bind#1", ex); }
        }

        internal static bool On
        {
            get { return UruzCostRules.Active(Cfg != null && Cfg.Value, MagiaEnergy.Scope, 5); }
        }

        internal static float CastGrant(float want)
        {
            // Returns what the flow grants under the cast key. The caller pairs it with
            // CastRelease to free that key.
            return want > 0f ? MagiaEnergy.FlowGrant("nasyc:Uruz", want) : 0f;
        }

        internal static void CastRelease()
        {
            MagiaEnergy.FlowRelease("nasyc:Uruz");
        }

        internal static float PushGrant(float want)
        {
            return want > 0f ? MagiaEnergy.FlowGrant("pchn:Uruz", want) : 0f;
        }

        internal static void PushRelease()
        {
            MagiaEnergy.FlowRelease("pchn:Uruz");
        }

        // v0.40.368: wrota wody Kenaz na przepływie.
        internal static float TkGrant(float want)
        {
            return want > 0f ? MagiaEnergy.FlowGrant("tk:Uruz", want) : 0f;
        }

        internal static void TkRelease()
        {
            MagiaEnergy.FlowRelease("tk:Uruz");
        }

        internal static float PourGrant(float want)
        {
            // This class has no release method for the "wlew:Uruz" key.
            return want > 0f ? MagiaEnergy.FlowGrant("wlew:Uruz", want) : 0f;
        }

        // Od 0.40.590 krwawienia nie ma: bufor jest tylko zerowany.
        internal static void BankTick(float price)
        {
            _ = On;
            // The bank is set to 0 on every call, whatever the price.
            s_bank = 0f;
        }

        // True = cena krwawienia opłacona z bufora przepływu.
        internal static bool TakeHit(float price)
        {
            // UruzCostRules.Complete decides whether the banked amount covers the price. A paid
            // hit empties the bank, so the next price starts from nothing.
            bool paid = UruzCostRules.Complete(s_bank, price);
            if (paid) s_bank = 0f;
            Note(paid ? "krwawienie opłacone z przepływu (" + price.ToString("0.##", CultureInfo.InvariantCulture) + " Y)" : "cios bez krwawienia: bufor ceny z przepływu niepełny (" + s_bank.ToString("0.##", CultureInfo.InvariantCulture) + " z " + price.ToString("0.##", CultureInfo.InvariantCulture) + " Y)");
            return paid;
        }

        internal static void Note(string what)
        {
            try
            {
                float now = UnityEngine.Time.unscaledTime;
                // Unscaled time keeps the throttle running while the game is paused or slowed.
                // Example: notes at 10.0 s and 12.5 s log only the first.
                if (now - s_noteAt < 3f) return;
                s_noteAt = now;
                MagiaRunicznaPlugin.Log.LogInfo("0.40.362: Uruz z przepływu: " + what);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaEnergyUruzCost.Note#1", ex);
            }
        }
    }
}
