/*
 * Registers three switches, all off by default, for extra effects of a saturated Kenaz bolt:
 * pierce, shockwave and look. It also filters the bolt's excess energy through them, so callers
 * get zero whenever a switch is off, not yet bound, or the excess is not positive. ShockU and
 * LookU hand the excess back unchanged, and PierceLeft turns it into a count of extra targets
 * through MagiaSatFxRules.PierceExtra. Bind must run before the gates can return anything but
 * zero.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaSatFx
    {
        /// <summary>
        /// These stay null until Bind runs, and every gate below treats a null entry as switched
        /// off.
        /// </summary>
        internal static ConfigEntry<bool> PierceCfg;
        internal static ConfigEntry<bool> ShockCfg;
        internal static ConfigEntry<bool> LookCfg;

        internal static void Bind(ConfigFile cfg)
        {
            // The two gameplay switches are marked IsAdminOnly for the configuration manager; the
            // purely visual one below is not.
            PierceCfg = cfg.Bind(
                "11 - Eitr z run (synchronizowane z serwera)", "NasycanieKulaPrzebicieV1", false,
                new ConfigDescription(
                    "0.40.268: przebicie nasyconej kuli Kenaz: po trafieniu kula leci dalej przez " +
                    "1 dodatkowy cel na każde +1,0 nadwyżki energii ponad E_ref (E_ref 30: 60 Y = +1 cel, " +
                    "90 Y = +2), razem najwyżej 3 cele; obrażenia i palenie każdego kolejnego celu −25% " +
                    "(0,75 narastająco). Działa tylko dla kuli z przepływu (EnergiaZakresV1 = 3 i " +
                    "NasycanieKenazV1). Domyślnie wyłączone: kula znika na pierwszym celu jak dotąd.",
                    null, new object[] { new ConfigurationManagerAttributes { IsAdminOnly = true } }));

            ShockCfg = cfg.Bind(
                "11 - Eitr z run (synchronizowane z serwera)", "NasycanieKulaFalaV1", false,
                new ConfigDescription(
                    "0.40.269: fala uderzeniowa nasyconej kuli Kenaz: przy trafieniu stwora lub ziemi " +
                    "odpycha pobliskie stwory (lekko, słabiej z odległością, bez bossów i ciężkich) i na " +
                    "chwilę je zatacza (zwykłe zachwianie gry). Promień 3 m + do 3 m z pierwiastka nadwyżki " +
                    "energii ponad E_ref (E_ref 30: 120 Y = 6 m, najwyżej 6 m), siła odepchnięcia 8–16 " +
                    "(dzielona przez masę), najwyżej 8 celów, bez obrażeń. Działa tylko dla kuli z " +
                    "przepływu (EnergiaZakresV1 = 3 i NasycanieKenazV1). Domyślnie wyłączone: bez fali " +
                    "jak dotąd.", null, new object[] { new ConfigurationManagerAttributes { IsAdminOnly = true } }));

            LookCfg = cfg.Bind(
                "8 - Mapa kregow (lokalne)", "NasycanieKulaWygladV1", false,
                new ConfigDescription(
                    "0.40.272: wygląd nasyconej kuli Kenaz (tylko dla ciebie, lokalnie, nic w sieci): przy " +
                    "nadwyżce energii ponad E_ref (pełny wygląd przy u 2, czyli E 90 przy E_ref 30) " +
                    "rdzeń do ×1,6 i jaśniejszy (żółto-biały), druga powłoka żaru ×2 średnicy obracająca się " +
                    "wolniej, ślad do 15 punktów (×1,5, twardo ≤ 24), iskry do 120 cząstek z jednego " +
                    "emitera, światło do 14 m i jaśniejsze. Domyślnie wyłączone: wygląd jak dotąd. " +
                    "Nie zmienia liczb.", null,
                    new object[] { new ConfigurationManagerAttributes { IsAdminOnly = false } }));
        }

        internal static float ShockU(float over)
        {
            // The negated comparison also rejects NaN, because NaN > 0 is false. With the switch
            // on, an excess of 1.5 passes through as 1.5.
            if (ShockCfg == null || !ShockCfg.Value || !(over > 0f)) return 0f;
            return over;
        }

        internal static float LookU(float over)
        {
            if (LookCfg == null || !LookCfg.Value || !(over > 0f)) return 0f;
            return over;
        }

        internal static int PierceLeft(float over)
        {
            // Unlike the other two gates, this one does not check over itself; PierceExtra turns
            // NaN or anything below 1 into 0.
            if (PierceCfg == null || !PierceCfg.Value) return 0;
            return MagiaSatFxRules.PierceExtra(over);
        }
    }
}
