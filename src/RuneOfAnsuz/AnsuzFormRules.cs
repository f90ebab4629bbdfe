/*
 * Holds lookup tables and small rules for form codes 0–7, plus the admin configuration for the
 * extra forms. A code indexes both Names and Prefabs. Codes 0–3 are Kruk, Wilk, Wąż morski and
 * Smok, while 4–7 are the extra forms with config-bound entry costs and burdens.
 * AnsuzFormsConfig.Bind must run before the Entry and Burden arrays, the cost entries or
 * SealPrefab are read, since they stay null until then; On reports false until binding.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace RuneOfAnsuz
{
    internal static class AnsuzFormRules
    {
        /// <summary>
        /// Count bounds Valid and Extra and matches the length of both tables.
        /// </summary>
        internal const int Count = 8;
        internal const float RavenDeep = 1.2f;
        internal static readonly string[] Names = { "Kruk", "Wilk", "Wąż morski", "Smok", "Poszukiwacz", "Troll", "Foka", "Bonemaw" };
        /// <summary>
        /// Form 0 has an empty prefab name, and form 6's entry is overridden by config in
        /// AnsuzFormsConfig.Prefab.
        /// </summary>
        internal static readonly string[] Prefabs = { "", "Wolf", "Serpent", "Hatchling", "Seeker", "Troll", "Seal", "BonemawSerpent" };

        internal static bool Valid(int form) { return form >= 0 && form < Count; }
        internal static bool Extra(int form) { return form >= 4 && form < Count; }
        internal static string Name(int form) { return Valid(form) ? Names[form] : "Nieznana postać"; }
        /// <summary>
        /// The sea forms are serpent (2), seal (6) and Bonemaw (7).
        /// </summary>
        internal static bool Sea(int form) { return form == 2 || form == 6 || form == 7; }

        internal static float LandSpeed(int form)
        {
            switch (form)
            {
                // The troll walks at 3 and sea forms at 2.2; every other form walks at 7.
                case 5: return 3f;
                default: return Sea(form) ? 2.2f : 7f;
            }
        }

        internal static float WaterSpeed(int form)
        {
            switch (form)
            {
                // Only Bonemaw and the seal have fast swim speeds; every other form swims at 4.
                case 7: return 18f;
                case 6: return 16f;
                default: return 4f;
            }
        }

        /// <summary>
        /// For forms 4–7 these values are only the defaults of the Burden config entries. The
        /// Burden config array is what holds the live values.
        /// </summary>
        internal static float Burden(int form)
        {
            switch (form)
            {
                case 6: return 1f;
                case 5: return 2f;
                case 4: return 1f;
                default: return 3f;
            }
        }

        internal static bool BlocksHotWater(int form, bool ashlands, bool water)
        {
            // True only for serpent or seal, and only when both the Ashlands and water flags are
            // set.
            return (form == 2 || form == 6) && ashlands && water;
        }
        internal static float DragonSpeed(bool ashlands, bool burning)
        {
            // The drake's speed multiplier is halved in the Ashlands or while burning.
            return ashlands || burning ? 0.5f : 1f;
        }
        internal static float RavenSpeed(bool sea, bool harsh)
        {
            // The result depends only on harsh: 0.65 when harsh, otherwise 1.
            return harsh ? 0.65f : 1f;
        }

        internal static bool RavenEnvHarsh(bool sea, bool harsh)
        {
            return harsh;
        }

        /// <summary>
        /// Distance covered per footstep; 0 means the form plays no step sounds.
        /// </summary>
        internal static float StepStride(int form)
        {
            switch (form)
            {
                case 1: return 1.4f;
                case 5: return 2.4f;
                case 6: return 1.1f;
                default: return 0f;
            }
        }

        internal static float StepInterval(int form, float speed)
        {
            float stride = StepStride(form);
            // Examples for the wolf (stride 1.4): speed 4 gives 0.35 s, speed 1 gives 1.4 clamped
            // to 0.9, and speed 10 gives 0.14 clamped to 0.2. Below speed 0.6, or with stride 0,
            // the result is 0, meaning no steps.
            if (stride <= 0f || speed < 0.6f) return 0f;
            float dt = stride / speed;
            return dt < 0.2f ? 0.2f : (dt > 0.9f ? 0.9f : dt);
        }

        internal static string StepKey(int form, float speed, bool water)
        {
            switch (form)
            {
                // The wolf switches to the running sound key only above speed 7.
                case 1: return speed > 7f ? "wilk.bieg" : "wilk.krok";
                case 5: return water ? "troll.krok.woda" : "troll.krok";
                case 6: return "foka.krok";
                default: return null;
            }
        }

        internal static bool RavenTooDeep(float feetY, float liquidY)
        {
            // A liquid height at or below -1000 counts as no liquid. Otherwise the raven is too
            // deep once the surface is at least 1.2 above its feet.
            return liquidY > -1000f && liquidY - feetY >= RavenDeep;
        }

        internal static int PackSlots(int living)
        {
            // Returns two slots minus the living count, never below zero: 0 living gives 2, 1
            // gives 1, and 3 gives 0. A negative count is treated as 0.
            return Math.Max(0, 2 - Math.Max(0, living));
        }

        internal static bool WaterLife(bool local, bool serpent, bool extra, int form)
        {
            // Applies only to the local player, and only with the serpent flag or an extra sea
            // form. Form 2 is not Extra, so it counts only through the serpent flag.
            return local && (serpent || (extra && Sea(form)));
        }

        internal static float GlideVertical(float velocity)
        {
            // Caps downward speed at -2; upward speed passes through unchanged.
            return Math.Max(-2f, velocity);
        }
    }

    internal static class AnsuzFormsConfig
    {
        private static ConfigEntry<bool> _enabled;
        internal static ConfigEntry<string> SealPrefab;
        internal static ConfigEntry<float> SealScale;
        internal static readonly ConfigEntry<float>[] Entry = new ConfigEntry<float>[8];
        internal static readonly ConfigEntry<float>[] Burden = new ConfigEntry<float>[8];
        internal static ConfigEntry<float> LeapRange, LeapCost, PackCost, CamouflageCost, IceCost, StormCost, RockCost, CryCost, GustCost;

        internal static bool On { get { return _enabled != null && _enabled.Value; } }

        internal static void Bind(ConfigFile cfg)
        {
            MagiaRuniczna.MagiaUiRevision.Bind(cfg);
            ConfigurationManagerAttributes admin = new ConfigurationManagerAttributes { IsAdminOnly = true };
            _enabled = cfg.Bind("1d - Formy Ansuz (admin)", "RozbudowaneFormyV1", true, new ConfigDescription(
                "Nowe formy i zachowania Ansuz zgodne z opisem Artura. Bez nowych działań LPM w ludzkiej postaci.", null, admin));
            SealPrefab = cfg.Bind("1d - Formy Ansuz (admin)", "FokaPrefabV1", "Seal",
                new ConfigDescription("Nazwa prawdziwego modelu foki z gry. Brak modelu oznacza niedostępną formę, bez zastępowania innym zwierzęciem.", null, admin));
            var seg = cfg.Bind("1d - Formy Ansuz (admin)", "FokaSkalaV2", 0.75f, new ConfigDescription("Skala modelu foki; 0.40.491: mniejsza na prośbę Artura (wcześniej 1,2).", new AcceptableValueRange<float>(0.30f, 1.20f), admin));
            SealScale = seg;
            // Only indices 4–7 are bound, so entries 0–3 of Entry and Burden stay null. The
            // default entry cost is 35 for form 7, 40 for form 5, and 20 for forms 4 and 6.
            for (int form = 4; form < AnsuzFormRules.Count; form++)
            {
                Entry[form] = cfg.Bind("1d - Formy Ansuz (admin)", "Wejscie" + form + "YV1",
                    form == 7 ? 35f : (form == 5 ? 40f : 20f),
                    new ConfigDescription("Koszt przemiany: " + AnsuzFormRules.Name(form) + ". Zbierany z wolnego przepływu przed przemianą.",
                    new AcceptableValueRange<float>(1f, 200f), admin));
                // The defaults come from AnsuzFormRules.Burden: 1, 2, 1 and 3 for forms 4 to 7.
                Burden[form] = cfg.Bind("1d - Formy Ansuz (admin)", "Utrzymanie" + form + "YsV1", AnsuzFormRules.Burden(form),
                    new ConfigDescription("Obciążenie przepływu formy " + AnsuzFormRules.Name(form) + ".", new AcceptableValueRange<float>(0.1f, 20f), admin));
            }
            LeapRange = cfg.Bind("1d - Formy Ansuz (admin)", "SkokPoszukiwaczaZasiegV2", 32f, new ConfigDescription("Zasięg kontrolowanego skoku Poszukiwacza (m). Dłuższy skok ma odpowiednio dłuższy tor; koszt podstawowy pozostaje 4 Y.", new AcceptableValueRange<float>(12f, 60f), admin));
            LeapCost = Cost(cfg, "1d - Formy Ansuz (admin)", "SkokPoszukiwaczaYV1", 4f, "Kontrolowany skok: przytrzymaj LPM, zbierz energię i puść nad poprawnym miejscem lądowania.");
            PackCost = Cost(cfg, "1d - Formy Ansuz (admin)", "SforaYV1", 30f, "Przywołanie do dwóch wilków na 60 sekund; każdy obciąża przepływ zgodnie z Algiz.");
            CamouflageCost = Cost(cfg, "1d - Formy Ansuz (admin)", "KamuflazYV1", 12f, "Kamuflaż Poszukiwacza na 12 sekund; atak przerywa ukrycie.");
            IceCost = Cost(cfg, "1d - Formy Ansuz (admin)", "KraYV1", 12f, "Kra foki na 30 sekund. Jedna na gracza.");
            StormCost = Cost(cfg, "1d - Formy Ansuz (admin)", "SztormYV1", 30f, "Wzburzenie morza przez węża na 30 sekund; tylko na wodzie.");
            RockCost = Cost(cfg, "1d - Formy Ansuz (admin)", "GlazYV1", 10f, "Rzut głazem trolla.");
            CryCost = Cost(cfg, "1d - Formy Ansuz (admin)", "KrzykYV1", 4f, "Krzyk kruka: ogłuszenie na jedną sekundę.");
            GustCost = Cost(cfg, "1d - Formy Ansuz (admin)", "PodmuchYV1", 6f, "Podmuch kruka: odepchnięcie pobliskich wrogów.");
        }

        private static ConfigEntry<float> Cost(ConfigFile cfg, string section, string key, float cost, string text)
        {
            // Every action cost is admin-only and limited to the range 1–200.
            return cfg.Bind(section, key, cost, new ConfigDescription(text, new AcceptableValueRange<float>(1f, 200f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        internal static float EntryCost(int form, int level)
        {
            // Extra forms read their config entry; forms 0–3 use the level-based plugin cost. Both
            // results then pass through the same form-cost scaling.
            float raw = AnsuzFormRules.Extra(form) ? Entry[form].Value : RuneOfAnsuzPlugin.EnterCost(level);
            return MagiaRuniczna.AnsuzFlowFormRules.ScaleFormCost(form, raw);
        }

        internal static string Prefab(int form)
        {
            // The seal's prefab name comes from config. Other codes must be valid, since they
            // index the table directly.
            if (form == 6) return SealPrefab.Value;
            return AnsuzFormRules.Prefabs[form];
        }
    }
}
