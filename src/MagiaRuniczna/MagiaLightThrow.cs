/*
 * Admin toggle plus helpers that switch projectile runes between light-throw behaviour and the
 * older per-shot rules. On requires the config to be enabled and passes the energy scope and the
 * threshold 5 to LightThrowRules.Active. Power, Charge and VolleyCharge each branch on On, and
 * Kind asks LightThrowRules.Decide which throw applies.
 */
using BepInEx.Configuration;
using UnityEngine;
namespace MagiaRuniczna
{
    internal static class MagiaLightThrow
    {
        internal static ConfigEntry<bool> Cfg;
        internal static void Bind(ConfigFile cfg)
        {
            Cfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "LekkiRzutZLadunkuV1", true,
                new ConfigDescription(
                    "0.40.307: ładunki pocisków (Kenaz, Tiwaz, Sowilo, Laguz, Thurisaz) tylko na szybki klik. " +
                    "Puszczenie poniżej bazy (szybki klik albo krótkie trzymanie) = lekki rzut za 1 ładunek, bez przepływu; " +
                    "trzymanie do bazy i więcej = rzut ładowany z przepływu, który NIE zużywa ładunku. " +
                    "Działa tylko od EnergiaZakresV1 = 5 i dla run ładowanych z przepływu; wyłączony = dawne zachowanie " +
                    "(każdy strzał zużywa ładunek).",
                    null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }
        internal static bool On
        {
            // A config entry that is not bound counts as off.
            get { return LightThrowRules.Active(Cfg != null && Cfg.Value, MagiaEnergy.Scope, 5); }
        }
        internal static float Power(float basic, float extra)
        {
            return On ? LightThrowRules.SaturationPower(basic, extra) : extra;
        }
        internal static float Charge(LightKind kind, float charge)
        {
            // When on, the charge passes through unchanged. When off, LightThrowRules.ShotCharge
            // adjusts it by kind.
            return On ? charge : LightThrowRules.ShotCharge(kind, charge);
        }
        internal static float VolleyCharge(LightKind kind, float charge)
        {
            // When on, the volley charge is floored at 0.12, for example 0.05 → 0.12.
            return On ? Mathf.Max(0.12f, charge) : LightThrowRules.ThurisazCharge(kind, charge);
        }
        internal static string Payment(float energy)
        {
            // A positive energy value is shown to one decimal, for example 2.46 → "nasycenie 2.5
            // Y". Zero or negative shows the free-charge text instead.
            return energy > 0f ? "nasycenie " + energy.ToString("0.#") + " Y" : "darmowy ładunek";
        }
        internal static LightKind Kind(bool sat, bool canFire, string rune)
        {
            LightKind kind = LightThrowRules.Decide(On, sat, canFire);
            // Only throws other than Old are logged.
            if (kind != LightKind.Old)
            {
                try { MagiaRunicznaPlugin.Log?.LogInfo("Lekki rzut: " + rune + ": " + LightThrowRules.Name(kind)); }
                catch (System.Exception e) { MagiaLog.Site("MagiaLightThrow.Kind#1", e); }
            }
            return kind;
        }
    }
}
