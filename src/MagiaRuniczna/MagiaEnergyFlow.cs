/*
 * Computes the player's flow Y per second and runs meditation. FlowY starts from a base made of
 * the progress mask, the base config and the parsed steps, plus the Odyn bonus. Meditation is then
 * applied: either the older ramp, peak and decay model, or from scope 5 with the double switch on,
 * a timed buff that adds flow. After that come the cancel boost and potion extras, and finally the
 * test-mode floor. FlowYMine scales the result, and the burden and grant code budget against that.
 * MedStep must be called every tick with the sitting and interrupted flags. The meditation getters
 * return zero when meditation is off, so HUD code needs no checks of its own.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static partial class MagiaEnergy
    {
        /// <summary>
        /// FlowStepsCfg is used below scope 5 and FlowStepsV2Cfg from scope 5 up; FlowSteps picks
        /// between them.
        /// </summary>
        internal static ConfigEntry<float> FlowBaseCfg;
        internal static ConfigEntry<string> FlowStepsCfg;
        internal static ConfigEntry<string> FlowStepsV2Cfg;
        internal static ConfigEntry<float> FlowTestCfg;
        /// <summary>
        /// Flipped at runtime by ApplyTestFlowOn, and read by TestFlowOn and FlowY.
        /// </summary>
        internal static ConfigEntry<bool> FlowTestOnCfg;
        internal static ConfigEntry<bool> MedOnCfg;
        internal static ConfigEntry<float> MedRampCfg;
        internal static ConfigEntry<float> MedDecayCfg;
        internal static ConfigEntry<float> MedPeakCfg;
        internal static ConfigEntry<bool> MedDoubleCfg;
        internal static ConfigEntry<float> MedStageSecCfg;
        internal static ConfigEntry<float> MedMaxAddCfg;
        internal static ConfigEntry<float> MedMaxMinCfg;
        internal static ConfigEntry<float> MedMultCfg;
        internal static ConfigEntry<float> MedDurationCfg;
        internal static ConfigEntry<float> MedActivateCfg;
        internal static ConfigEntry<float> MedBonusCfg;

        /// <summary>
        /// s_med holds the older ramp level. s_medT holds sit time, stage and the timed buff.
        /// </summary>
        private static readonly MeditationState s_med = new MeditationState();
        private static readonly MeditationTimerState s_medT = new MeditationTimerState();

        /// <summary>
        /// The binding order matters. The V2 default is computed from the value already bound for
        /// V1, and MigrateFlow504 needs both step entries bound before it runs.
        /// </summary>
        internal static void BindFlow(ConfigFile cfg)
        {
            FlowBaseCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "PrzeplywBazaV1", 1f,
                new ConfigDescription("0.40.225: przepływ Y na sekundę na początku (bez żadnego trofeum). Działa dopiero przy EnergiaZakresV1 = 2 albo więcej. Domyślnie 1.",
                    new AcceptableValueRange<float>(0f, 100f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            FlowStepsCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "PrzeplywKrokiV1", "2,2,3,3,3,3,0",
                new ConfigDescription("0.40.225: przyrost przepływu Y na sekundę za trofea na ofiarnych kamieniach: Eikthyr, Starszy, Bonemass, Moder, Yagluth, Królowa, Fader. Od 0.40.504 domyślnie 2,2,3,3,3,3,0: przed Eikthyrem 1, Eikthyr 3, Starszy 5, Bonemass 8, Moder 11, Yagluth 14, Królowa 17, Fader 17 (dawny wpis 1,0,0,0,0,0,0 jest raz podnoszony). Zły wpis = wartość domyślna z tego miejsca. Działa dopiero przy EnergiaZakresV1 = 2 albo więcej.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            FlowStepsV2Cfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "PrzeplywKrokiV2", MagiaFlowProgressRules.Initial(FlowStepsCfg.Value),
                new ConfigDescription("0.40.483: przyrost przepływu za trofea w zakresie 5 i 6 (ten klucz zastępuje tam PrzeplywKrokiV1). Od 0.40.504 domyślnie 2,2,3,3,3,3,0: baza 1, Eikthyr 3, Starszy 5, Bonemass 8, Moder 11, Yagluth 14, Królowa 17, Fader 17. Dawne domyślne wpisy (1,3,4,5,5,6,7 i 1,0,0,0,0,0,0) są raz podnoszone; własny wpis zostaje.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Runs at most once per config file, because a marker entry records that it is done.
            MigrateFlow504(cfg, "11 - Eitr z run (synchronizowane z serwera)");
            FlowTestCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "PrzeplywTestV1", 11f,
                new ConfigDescription("0.40.231: przepływ Y na sekundę w trybie testowym Księgi (KsiegaTrybTestowyV1). Działa dopiero przy EnergiaZakresV1 = 2 albo więcej; nigdy nie obniża zwykłego przepływu. Domyślnie 11.",
                    new AcceptableValueRange<float>(0f, 1000f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            FlowTestOnCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "PrzeplywTestWlaczonyV1", false,
                new ConfigDescription("0.41.63: czy podłoga PrzeplywTestV1 jest włączona przy KsiegaTrybTestowyV1. Wyłączona = FlowY jak bez trybu testowego (tylko baza + pokonani bossowie). Domyślnie wyłączona. Można włączyć w ustawieniach albo przyciskiem w Moc (administrator).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MedOnCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "MedytacjaV1", false,
                new ConfigDescription("0.40.230: medytacja. Gdy włączona (i EnergiaZakresV1 = 2 albo więcej), siedzenie z Księgą w ręce stopniowo podnosi przepływ Y do szczytu; wstanie, ruch, atak albo obrażenia przerywają. Domyślnie wyłączona.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MedRampCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "MedytacjaRozpedSekundyV1", 20f,
                new ConfigDescription("0.40.230: ile sekund siedzenia z Księgą rozpędza medytację do szczytu. Domyślnie 20.",
                    new AcceptableValueRange<float>(1f, 3600f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MedDecayCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "MedytacjaOpadanieSekundyV1", 30f,
                new ConfigDescription("0.40.230: ile sekund po wstaniu lub przerwaniu medytacja opada od szczytu do zera. Domyślnie 30.",
                    new AcceptableValueRange<float>(1f, 3600f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MedPeakCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "MedytacjaSzczytV1", 5f,
                new ConfigDescription("0.40.230: przepływ Y na sekundę na szczycie medytacji (nie niższy niż przepływ bazowy). Domyślnie 5. Od 0.40.466 w zakresie 5 przy włączonym MedytacjaDwukrotnoscV1 nie ma znaczenia.",
                    new AcceptableValueRange<float>(0f, 100f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MedDoubleCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "MedytacjaDwukrotnoscV1", true,
                new ConfigDescription("0.40.466: medytacja „dwukrotność” (działa tylko przy EnergiaZakresV1 = 5 albo więcej i włączonej Medytacji): po 20 s ciągłego siedzenia z Księgą przepływ jest 2 razy większy przez 5 minut, także po wstaniu; bez opadania i bez odnawiania w trakcie. Wyłączony = dawna medytacja (rozpęd, szczyt, opadanie). Domyślnie włączony.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MedMultCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "MedytacjaMnoznikV1", 2f,
                new ConfigDescription("0.40.466: ile razy medytacja zwiększa przepływ (bazowy: baza + przyrosty za bossów). Domyślnie 2.",
                    new AcceptableValueRange<float>(1f, 100f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MedDurationCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "MedytacjaCzasV1", 300f,
                new ConfigDescription("0.40.466: ile sekund trwa efekt medytacji po włączeniu. Domyślnie 300 (5 minut).",
                    new AcceptableValueRange<float>(1f, 86400f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MedActivateCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "MedytacjaAktywacjaSekundyV1", 20f,
                new ConfigDescription("0.40.466: ile sekund ciągłego siedzenia z Księgą włącza efekt medytacji (wstanie, atak albo obrażenia przed czasem zerują odliczanie). Domyślnie 20.",
                    new AcceptableValueRange<float>(1f, 3600f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MedBonusCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "MedytacjaDodatekCzasuV1", 0f,
                new ConfigDescription("0.40.466: dodatkowe sekundy do czasu efektu medytacji (punkt rozszerzenia pod przyszłe substancje, np. esencję). Domyślnie 0.",
                    new AcceptableValueRange<float>(0f, 86400f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MedStageSecCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "MedytacjaEtapSekundyV1", 40f,
                new ConfigDescription("0.40.685: co ile sekund ciągłej medytacji rośnie etap koloru (szary→…→magenta). Domyślnie 40.",
                    new AcceptableValueRange<float>(5f, 600f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MedMaxAddCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "MedytacjaBonusPrzeplywV1", 3f,
                new ConfigDescription("0.40.692: bonus przepływu Y/s na najwyższym etapie (magenta). Niższe proporcjonalnie. Domyślnie 3; twardy sufit kodu 3 Y/s.",
                    new AcceptableValueRange<float>(0f, 50f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MedMaxMinCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "MedytacjaBonusMinutyV1", 5f,
                new ConfigDescription("0.40.685: czas trwania buffa (minuty) na najwyższym etapie. Domyślnie 5.",
                    new AcceptableValueRange<float>(0f, 120f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Needs flow (scope 2 or higher) and the config switch. It reads as off while unbound.
        /// </summary>
        internal static bool MedOn
        {
            get { return FlowOn && MedOnCfg != null && MedOnCfg.Value; }
        }

        /// <summary>
        /// Also needs scope 5 or higher and the double switch, so the timed buff exists only from
        /// scope 5.
        /// </summary>
        internal static bool MedDoubleOn
        {
            get { return MedOn && s_scope >= 5 && MedDoubleCfg != null && MedDoubleCfg.Value; }
        }

        /// <summary>
        /// True only while the timed mode is on and its buff is running.
        /// </summary>
        internal static bool MedDoubleActive
        {
            get { return MedDoubleOn && s_medT.Active; }
        }

        internal static float MedRemaining
        {
            get
            {
                if (!MedDoubleOn)
                {
                    return 0f;
                }
                return s_medT.Remaining;
            }
        }

        internal static float MedSitSeconds
        {
            get
            {
                if (!MedOn)
                {
                    return 0f;
                }
                return s_medT.Sit;
            }
        }

        internal static int MedPeakStage
        {
            get
            {
                if (!MedOn)
                {
                    return 0;
                }
                return s_medT.PeakStage;
            }
        }

        /// <summary>
        /// While sitting before a buff runs, this shows the buff length the current sit time would
        /// earn. Otherwise it shows the time left. Stage length is divided by MedRampMul and
        /// minutes are multiplied by MedDurationMul, as in MedStep, so the preview matches what is
        /// granted. For example, a 40 s stage with a ramp multiplier of 2 gives a stage every 20 s.
        /// </summary>
        internal static float MedDisplaySeconds
        {
            get
            {
                if (!MedDoubleOn)
                {
                    return 0f;
                }
                if (s_medT.WasSitting && s_medT.Remaining <= 0f)
                {
                    float stageSec = (MedStageSecCfg != null ? MedStageSecCfg.Value : 40f) / MagiaDrzewka.MedRampMul;
                    float maxMin = (MedMaxMinCfg != null ? MedMaxMinCfg.Value : 5f) * MagiaDrzewka.MedDurationMul;
                    return MeditationStageRules.BuffSecondsF(MeditationStageRules.StageF(s_medT.Sit, stageSec), maxMin);
                }
                return s_medT.Remaining;
            }
        }

        /// <summary>
        /// Returns the clamped flow bonus only while the buff is active.
        /// </summary>
        internal static float MedAddYps
        {
            get
            {
                if (!MedDoubleOn || !s_medT.Active)
                {
                    return 0f;
                }
                return MeditationStageRules.ClampAddYps(s_medT.AddYps);
            }
        }

        internal static float MedTimeBonus()
        {
            return MeditationRules.Bonus(MedBonusCfg != null ? MedBonusCfg.Value : 0f);
        }

        /// <summary>
        /// Ignored unless the timed mode is on.
        /// </summary>
        internal static void MedExtend(float seconds)
        {
            if (MedDoubleOn)
            {
                s_medT.Extend(seconds);
            }
        }

        internal static float MedLevel
        {
            get
            {
                if (!MedOn)
                {
                    return 0f;
                }
                return s_med.Level;
            }
        }

        /// <summary>
        /// When meditation is off, both states are reset so that turning it on starts from zero.
        /// The older level is stepped whenever meditation is on. The timer state is reset whenever
        /// the timed mode is off.
        /// </summary>
        internal static void MedStep(float dt, bool sitting, bool interrupted)
        {
            if (!MedOn)
            {
                s_med.Reset();
                s_medT.Reset();
                return;
            }
            s_med.Step(dt, sitting, interrupted,
                MedRampCfg != null ? MedRampCfg.Value : 20f,
                MedDecayCfg != null ? MedDecayCfg.Value : 30f);
            // Without the timed mode, only the older level counts (see MedFlow).
            if (!MedDoubleOn)
            {
                s_medT.Reset();
                return;
            }
            // Captured before the step so that the end of a buff can be noticed and logged.
            bool wasActive = s_medT.Active;
            float stageSec = (MedStageSecCfg != null ? MedStageSecCfg.Value : 40f) / MagiaDrzewka.MedRampMul;
            float maxAdd = MedMaxAddCfg != null ? MedMaxAddCfg.Value : 3f;
            float maxMin = (MedMaxMinCfg != null ? MedMaxMinCfg.Value : 5f) * MagiaDrzewka.MedDurationMul;
            // A true result is logged as a new buff with its rate, duration and stage. The rate is
            // formatted in Polish culture, so it prints with a decimal comma.
            if (s_medT.Step(dt, sitting, interrupted, stageSec, maxAdd, maxMin))
            {
                MedLog("buff: +" + s_medT.AddYps.ToString("0.##", CultureInfo.GetCultureInfo("pl-PL"))
                    + " Y/s na " + s_medT.Remaining.ToString("0") + " s (etap " + s_medT.PeakStage.ToString() + ")");
            }
            else if (wasActive && !s_medT.Active)
            {
                MedLog("buff wygasł");
            }
            // The tree module's flag is refreshed on every tick, so it follows the buff's start
            // and end.
            MagiaDrzewka.MedBuffActive = s_medT.Active;
            if (sitting)
            {
                MagiaDrzewka.MedSittingTick();
            }
            // Heals heal-per-second times dt, but only during the buff, for a living local player
            // below full health.
            if (s_medT.Active)
            {
                float heal = MagiaDrzewka.MedHealPerSec;
                Player p = Player.m_localPlayer;
                if (heal > 0f && p != null && !p.IsDead() && p.GetHealth() < p.GetMaxHealth())
                {
                    p.Heal(heal * dt, false);
                }
            }
        }

        /// <summary>
        /// Exceptions from logging are caught and reported, for example when the plugin log is not
        /// yet set.
        /// </summary>
        private static void MedLog(string text)
        {
            try
            {
                MagiaRunicznaPlugin.Log.LogInfo("Medytacja: " + text);
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaEnergy.MedLog", e);
            }
        }

        /// <summary>
        /// Without the timed mode, the older level and peak shape the flow. With it, the clamped
        /// additive bonus applies only while the buff is active.
        /// </summary>
        private static float MedFlow(float baseFlow)
        {
            if (!MedDoubleOn)
            {
                return MagiaEnergyFlowRules.WithMeditation(baseFlow, MedLevel, MedPeakCfg != null ? MedPeakCfg.Value : 5f);
            }
            return MagiaEnergyFlowRules.WithMeditationAdditive(baseFlow, s_medT.Active, MeditationStageRules.ClampAddYps(s_medT.AddYps));
        }

        /// <summary>
        /// Returns 0 below scope 2. The order is: base plus Odyn bonus, then meditation, then
        /// cancel boost plus potion extras, then the test-mode floor. An unbound floor switch
        /// counts as on, matching TestFlowOn.
        /// </summary>
        internal static float FlowY
        {
            get
            {
                if (!FlowOn)
                {
                    return 0f;
                }
                float baseFlow = MagiaEnergyFlowRules.BaseFlow(MagiaEitrProgress.Mask,
                    FlowBaseCfg != null ? FlowBaseCfg.Value : 1f, FlowSteps()) + MagiaOdynRozwoj.FlowBonus;
                return MagiaEnergyFlowRules.WithTestMode(
                    MagiaEnergyFlowRules.WithBoost(MedFlow(baseFlow), BoostNow + PotionFlowBoost()),
                    MagiaBookItem.IsTestMode,
                    FlowTestCfg != null ? FlowTestCfg.Value : 11f,
                    FlowTestOnCfg == null || FlowTestOnCfg.Value);
            }
        }

        /// <summary>
        /// The player's own share of flow. The burden grace, victim choice, FlowFree and the
        /// per-frame ledger all budget against this value, not against FlowY.
        /// </summary>
        internal static float FlowYMine
        {
            get { return MagiaEnergyPower.Scale(FlowY); }
        }
    }
}
