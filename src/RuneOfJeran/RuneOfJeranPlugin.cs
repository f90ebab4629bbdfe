/*
 * Registers a BepInEx plugin, built on Jotunn, that adds one rune item and binds its per-level and
 * global settings. It also exposes static helpers that turn a rune level, a charge fraction and an
 * amount of poured eitr into radius, cost, cooldown, growth and yield values. Awake binds the
 * configuration first, then hooks prefab availability, server config sync and the Harmony patches,
 * and finally attaches the RuneCaster component. Once vanilla prefabs exist, the item and the zone
 * prefab are built a single time. The crafting recipe is then rebuilt from the ingredient strings
 * whenever those settings change, the server syncs them, or Jotunn reports items registered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfJeran
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class RuneOfJeranPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "telnoza.runeofjeran";
        public const string PluginName = "Rune of Jeran";
        public const string PluginVersion = "0.42.218";

        public const string ItemPrefabName = "RuneOfJeran";
        public const string ItemToken = "$item_runeofjeran";
        public const string ZonePrefabName = "RuneOfJeran_Zone";
        public const string BaseItemPrefab = "SurtlingCore";

        /// <summary>
        /// Set first in Awake, before any patch or component is created, so that code reached later
        /// can find the plugin through this field.
        /// </summary>
        internal static RuneOfJeranPlugin Instance;
        internal static ManualLogSource Log;

        public const int MaxLevel = 4;
        /// <summary>
        /// Each per-level array has MaxLevel + 1 slots and is indexed by rune level 1..MaxLevel.
        /// Slot 0 is never bound and stays null, so every read goes through ClampLevel first.
        /// </summary>
        internal static ConfigEntry<float>[] DurationL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] CooldownL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] RadiusMaxL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] RangeL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] StreamRangeL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float> RadiusMin;
        internal static ConfigEntry<float> StreamBonusPercentV2;
        internal static ConfigEntry<float> YieldMulMin;
        internal static ConfigEntry<float> YieldMulMax;
        internal static ConfigEntry<float> EitrPerYieldExtra;
        internal static ConfigEntry<string>[] RecipeL = new ConfigEntry<string>[MaxLevel + 1];
        internal static ConfigEntry<float>[] EitrBaseL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] EitrChargeL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] TimeMulMinL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] EitrPerExtraMulL = new ConfigEntry<float>[MaxLevel + 1];

        internal static ConfigEntry<float> SaturateEitrPerSec;
        internal static ConfigEntry<float> SoftVisEitr;
        internal static ConfigEntry<float> DrainK;
        internal static ConfigEntry<float> TimeMulCap;
        internal static ConfigEntry<bool> RootCfg;
        internal static ConfigEntry<float> RootMulCfg;
        /// <summary>
        /// Falls back to enabled and a ×1.5 multiplier while the entries are still unbound, so
        /// callers that run before BindConfig get the default behaviour instead of a null
        /// dereference.
        /// </summary>
        internal static bool RootOn => RootCfg == null || RootCfg.Value;
        internal static float RootMulValue => RootMulCfg == null ? 1.5f : RootMulCfg.Value;
        internal static ConfigEntry<float> SaturateRange;

        internal static ConfigEntry<float> ChargeTime;
        internal static ConfigEntry<bool> WheelSizesCircle;
        internal static ConfigEntry<float> WheelSizeStep;
        internal static ConfigEntry<int> MaxZonesPerPlayer;

        internal static ConfigEntry<string> RecipeStation;
        internal static ConfigEntry<int> RecipeStationLevel;

        internal static ConfigEntry<bool> DispelEnabled;
        internal static ConfigEntry<bool> DispelOwnOnly;

        internal static ConfigEntry<bool> SoundEnabled;
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<bool> UseGameSounds;

        internal static ConfigEntry<bool> ShowAimMarker;
        internal static ConfigEntry<bool> ShowRadiusCircle;
        internal static ConfigEntry<KeyCode> AltKey;
        internal static ConfigEntry<float> HandScale;

        internal static ConfigEntry<bool> ShowBoundaryOnHover;
        internal static ConfigEntry<float> BoundaryAlpha;
        internal static ConfigEntry<float> BoundaryWidth;
        internal static ConfigEntry<float> GlyphHeight;
        internal static ConfigEntry<bool> ShowChargeBar;

        /// <summary>
        /// Stays null until OnVanillaPrefabsAvailable succeeds. It also stays null if
        /// GrowthZone.CreatePrefab throws, because that failure is only logged.
        /// </summary>
        internal static GameObject ZonePrefab;
        private CustomItem _customItem;
        private Harmony _harmony;

        /// <summary>
        /// Marks an entry admin-only for the configuration manager. Together with the
        /// SynchronizationMode attribute, this makes the server's value the one clients use.
        /// </summary>
        private static ConfigDescription Admin(string desc, AcceptableValueBase range = null) =>
            new ConfigDescription(desc, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        private void BindConfig()
        {
            // Default tables are indexed by level like the config arrays; the 0 at index 0 is
            // never bound. For example, the level 3 defaults are a 10 s cooldown, a 7 m maximum
            // radius and a 60 eitr base cost.
            float[] defDur = { 0f, 0f, 0f, 0f, 0f };
            float[] defCool = { 0f, 14f, 12f, 10f, 8f };
            float[] defR = { 0f, 4f, 5.5f, 7f, 9f };
            float[] defRange = { 0f, 18f, 22f, 26f, 30f };
            float[] defStreamR = { 0f, 50f, 54f, 58f, 60f };
            float[] defEitr = { 0f, 30f, 45f, 60f, 75f };
            float[] defCharge = { 0f, 40f, 55f, 70f, 90f };
            float[] defTimeMin = { 0f, 1.5f, 2.0f, 2.5f, 3.0f };
            float[] defExtraEitr = { 0f, 80f, 60f, 50f, 40f };

            // Binds the level-specific spell values. Keys are built as a fixed prefix plus the
            // level number, so renaming a prefix orphans the values users have already saved.
            for (int L = 1; L <= MaxLevel; L++)
            {
                DurationL[L] = Config.Bind("1 - Czar (synchronizowane z serwera)", "CzasWzrostuDoPPMPoziom" + L,
                    defDur[L], Admin($"Czas pola (s) – poziom {L}. 0 = aż do PPM. Wlany Eitr zużywa się przy przyspieszaniu roślin.",
                        new AcceptableValueRange<float>(0f, 7200f)));
                CooldownL[L] = Config.Bind("1 - Czar (synchronizowane z serwera)", "OdnowieniePoziom" + L,
                    defCool[L], Admin($"Czas odnowienia (s) – poziom {L}.", new AcceptableValueRange<float>(0f, 600f)));
                RadiusMaxL[L] = Config.Bind("1 - Czar (synchronizowane z serwera)", "PromienStrefyPoziom" + L,
                    defR[L], Admin($"Promień wpływu (m) przy pełnym naładowaniu LPM – poziom {L}.", new AcceptableValueRange<float>(0.5f, 40f)));
                EitrBaseL[L] = Config.Bind("1 - Czar (synchronizowane z serwera)", "EitrBazowyPoziom" + L,
                    defEitr[L], Admin($"Koszt Eitru przy rzucie bez ładowania (min. koło) – poziom {L}.", new AcceptableValueRange<float>(0f, 1000f)));
                EitrChargeL[L] = Config.Bind("1 - Czar (synchronizowane z serwera)", "EitrZaLadowaniePoziom" + L,
                    defCharge[L], Admin($"Dodatkowy koszt Eitru przy pełnym LPM (większe koło) – poziom {L}.", new AcceptableValueRange<float>(0f, 1000f)));
                RangeL[L] = Config.Bind("1 - Czar (synchronizowane z serwera)", "ZasiegCelowaniaPoziom" + L,
                    defRange[L], Admin($"Zasięg celowania rzutu (m) – poziom {L}.", new AcceptableValueRange<float>(0f, 200f)));
                StreamRangeL[L] = Config.Bind("1 - Czar (synchronizowane z serwera)", "ZasiegStrumieniaV2Poziom" + L,
                    defStreamR[L], Admin($"0.36.50: jak daleko sięga strumień wzrostu (m) – poziom {L}.", new AcceptableValueRange<float>(4f, 80f)));
            }
            // Capped at 5 by its range; StreamPower later rescales this percentage against the
            // belt cap.
            StreamBonusPercentV2 = Config.Bind("1 - Czar (synchronizowane z serwera)", "SilaStrumieniaProcentV2", 5f,
                Admin("0.36.56: o ile procent strumień podnosi siłę ciosu i odnawianie kondycji. Nie więcej niż pięć.",
                    new AcceptableValueRange<float>(0f, 5f)));
            // A second per-level loop for the growth-speed curve used by TimeMulFor: the base
            // multiplier and how much eitr buys one extra ×1.
            for (int L = 1; L <= MaxLevel; L++)
            {
                TimeMulMinL[L] = Config.Bind("1 - Czar (synchronizowane z serwera)", "MnoznikCzasuBazowyPoziom" + L,
                    defTimeMin[L], Admin($"Mnożnik czasu wzrostu zaraz po pierwszym wylaniu Eitru – poziom {L}.", new AcceptableValueRange<float>(1f, 30f)));
                EitrPerExtraMulL[L] = Config.Bind("1 - Czar (synchronizowane z serwera)", "EitrNaDodatkowyMnoznikPoziom" + L,
                    defExtraEitr[L], Admin($"Ile Eitru daje +1× do mnożnika czasu powyżej bazy (bez limitu) – poziom {L}.", new AcceptableValueRange<float>(1f, 2000f)));
            }
            RadiusMin = Config.Bind("1 - Czar (synchronizowane z serwera)", "PromienStrefyMinimalnyV2Metry", 1f,
                Admin("0.34.37: promień startu LPM (m), min 1 m.", new AcceptableValueRange<float>(1f, 30f)));
            ChargeTime = Config.Bind("1 - Czar (synchronizowane z serwera)", "CzasPelnegoLadowaniaSekundy", 2.5f,
                Admin("Ile sekund trzymać LPM do pełnego promienia.", new AcceptableValueRange<float>(0.1f, 10f)));
            WheelSizesCircle = Config.Bind("1 - Czar (synchronizowane z serwera)", "KolkoMyszyZmieniaWielkoscKregu", true,
                "0.35.87: podczas ładowania kółko myszy ustawia wielkość kręgu (w górę większy, w dół mniejszy) i krąg przestaje rosnąć sam. Koszt eitru zależy od wielkości.");
            WheelSizeStep = Config.Bind("1 - Czar (synchronizowane z serwera)", "KolkoMyszyKrokWielkosci", 0.10f,
                new ConfigDescription("0.35.87: o jaką część zakresu (od najmniejszego do największego kręgu) zmienia się wielkość przy jednym ząbku kółka.",
                    new AcceptableValueRange<float>(0.02f, 0.5f)));
            // The default limit comes from the shared MagiaObjectLimits table rather than a
            // literal here.
            MaxZonesPerPlayer = Config.Bind("1 - Czar (synchronizowane z serwera)", "MaksStrefNaGraczaLimit", MagiaObjectLimits.Default(MagiaRuneId.Jeran),
                Admin("Ile jednoczesnych pól Jeran może mieć jeden gracz (domyślnie 6). Przy limicie nowy rzut jest ODMOWIONY — stare kręgi NIE są usuwane.",
                    new AcceptableValueRange<int>(1, 12)));
            YieldMulMin = Config.Bind("1 - Czar (synchronizowane z serwera)", "MnoznikPlonuL4Min", 1.5f,
                Admin("L4: mnożnik plonu przy pierwszym wylaniu Eitru.", new AcceptableValueRange<float>(1f, 10f)));
            YieldMulMax = Config.Bind("1 - Czar (synchronizowane z serwera)", "MnoznikPlonuL4SoftMax", 3f,
                Admin("L4: miękki asymptotyczny strop plonu (nie limituje wylanego Eitru).", new AcceptableValueRange<float>(1f, 20f)));
            EitrPerYieldExtra = Config.Bind("1 - Czar (synchronizowane z serwera)", "EitrNaPlonL4", 200f,
                Admin("L4: skala Eitru dla miękkiego wzrostu plonu (wyższe = wolniej rośnie plon).", new AcceptableValueRange<float>(10f, 5000f)));
            SaturateEitrPerSec = Config.Bind("1 - Czar (synchronizowane z serwera)", "EitrNasyceniaNaSekunde", 25f,
                Admin("Eitr/s przy nieskończonym wlewaniu E przy glifie (bez limitu wylanego Eitru).", new AcceptableValueRange<float>(0f, 500f)));
            SoftVisEitr = Config.Bind("1 - Czar (synchronizowane z serwera)", "EitrMiekkejPoswiaty", 100f,
                Admin("Skala wizualna poświaty: 1-exp(-eitr/ta wartość). Nie limituje mocy.", new AcceptableValueRange<float>(10f, 2000f)));
            DrainK = Config.Bind("1 - Czar (synchronizowane z serwera)", "EitrZuzyciaNaPraceK", 0.005f,
                Admin("Zużycie puli: eitr/s = K × (mnożnik−1) × liczba rosnących roślin/pickable w kręgu. 0 = wyłączone.",
                    new AcceptableValueRange<float>(0f, 0.1f)));
            // TimeMulFor treats any value of 1.01 or below, including 0, as no cap.
            TimeMulCap = Config.Bind("1 - Czar (synchronizowane z serwera)", "MnoznikCzasuMaxV2", 18f,
                Admin("0.24.2: twardy strop mnożnika czasu wzrostu (domyślnie ×18). 0 = bez stropu (niezalecane).",
                    new AcceptableValueRange<float>(0f, 50f)));
            RootCfg = Config.Bind("1 - Czar (synchronizowane z serwera)", "JeranKorzeniePrzyspieszenieV1", true,
                Admin("0.40.303: korzenie Yggdrasila (ResourceRoot) w kręgu Jerana z wlanym Eitrem odnawiają się szybciej. Wyłączone = jak dawniej (Jeran nie rusza korzeni)."));
            RootMulCfg = Config.Bind("1 - Czar (synchronizowane z serwera)", "JeranKorzenieMnoznikV1", 1.5f,
                Admin("0.40.303: ile razy szybciej odnawia się korzeń Yggdrasila w kręgu Jerana (domyślnie 1,5; 1 = bez zmiany). Nie zależy od siły kręgu.",
                    new AcceptableValueRange<float>(1f, 3f)));
            SaturateRange = Config.Bind("1 - Czar (synchronizowane z serwera)", "ZasiegNasyceniaMetry", 8f,
                Admin("0.34.27: odległość wlewu E / interakcji z glifem (m) — jak Fehu.", new AcceptableValueRange<float>(0.5f, 40f)));
            // Runs on every load: a stored value inside 3.1–3.3 is overwritten with 8, so a value
            // in that band cannot be kept. Values outside the band are left alone.
            if (SaturateRange.Value >= 3.1f && SaturateRange.Value <= 3.3f)
            {
                SaturateRange.Value = 8f;
            }

            // Any later change to the station or its level triggers ApplyRecipeFromConfig through
            // the handlers subscribed at the end of BindConfig.
            RecipeStation = Config.Bind("2 - Przepis (synchronizowane z serwera)", "Stacja", "piece_workbench",
                Admin("Prefab stacji rzemieślniczej (np. piece_workbench)."));
            RecipeStationLevel = Config.Bind("2 - Przepis (synchronizowane z serwera)", "PoziomStacjiBazowy", 1,
                Admin("Poziom stacji do wytworzenia (poziom 1 runy).", new AcceptableValueRange<int>(1, 10)));
            // Ingredient strings use the Prefab:amount format, split on commas or semicolons by
            // ParseList. Level 1 is the crafting cost and levels 2–4 are upgrade costs.
            string[] defRecipes = { "", "Resin:4,Wood:6,ElderBark:1", "Resin:5,Wood:8,ElderBark:2", "Resin:6,AncientSeed:1,ElderBark:2", "Resin:8,AncientSeed:2,Crystal:1" };
            for (int L = 1; L <= MaxLevel; L++)
            {
                // Level 1 keeps a key without a number, unlike the upgrade levels.
                string key = L == 1 ? "KosztWytworzenia" : "KosztPoziom" + L;
                string desc = L == 1 ? "Składniki do wytworzenia runy (poziom 1). Format: Prefab:ilość." : $"Składniki ulepszenia do poziomu {L}. Format: Prefab:ilość.";
                RecipeL[L] = Config.Bind("2 - Przepis (synchronizowane z serwera)", key, defRecipes[L], Admin(desc));
                // Editing any level's ingredients rebuilds the whole recipe, because requirements
                // are merged across all levels in BuildAmountTable.
                RecipeL[L].SettingChanged += (s, e) => ApplyRecipeFromConfig();
            }

            DispelEnabled = Config.Bind("3 - Zlamanie czaru (synchronizowane z serwera)", "GaszenieWlaczone", true,
                Admin("PPM w pobliżu glifu Jeran – złamanie czaru (bez zwrotu Eitru)."));
            DispelOwnOnly = Config.Bind("3 - Zlamanie czaru (synchronizowane z serwera)", "GaszenieTylkoWlasnych", false,
                Admin("true = tylko własne strefy; false = każdy może złamać (co-op)."));

            AltKey = Config.Bind("4 - Sterowanie (lokalne)", "KlawiszAlternatywny", KeyCode.None,
                "Opcjonalny dodatkowy klawisz ładowania LPM. None = wyłączony.");
            ShowChargeBar = Config.Bind("4 - Sterowanie (lokalne)", "PokazWskaznikLadowania", true,
                "Pokazuj okrągły wskaźnik ładowania wokół celownika.");
            ShowAimMarker = Config.Bind("4 - Sterowanie (lokalne)", "PokazZnacznikCelu", true,
                "Podczas ładowania pokazuj znacznik miejsca glifu.");
            ShowRadiusCircle = Config.Bind("4 - Sterowanie (lokalne)", "PokazPromienNaPowierzchni", true,
                "Podczas ładowania pokazuj okrąg o promieniu wpływu.");

            GlyphHeight = Config.Bind("5 - Wyglad (lokalne)", "WysokoscGlifuMetry", 1.15f,
                new ConfigDescription("Wysokość unoszącego się glifu Jeran nad powierzchnią.", new AcceptableValueRange<float>(0.3f, 4f)));
            HandScale = Config.Bind("5 - Wyglad (lokalne)", "RozmiarRunyWDloni", 0.4f,
                new ConfigDescription("Skala modelu runy w dłoni.", new AcceptableValueRange<float>(0.05f, 3f)));
            ShowBoundaryOnHover = Config.Bind("5 - Wyglad (lokalne)", "PokazGraniceNaNajechanie", true,
                "Najechanie na glif pokazuje granicę strefy.");
            BoundaryAlpha = Config.Bind("5 - Wyglad (lokalne)", "GranicaPrzezroczystosc", 0.4f,
                new ConfigDescription("Krycie okręgu granicy.", new AcceptableValueRange<float>(0.05f, 1f)));
            BoundaryWidth = Config.Bind("5 - Wyglad (lokalne)", "GranicaGrubosc", 0.05f,
                new ConfigDescription("Grubość linii granicy (m).", new AcceptableValueRange<float>(0.01f, 0.3f)));

            SoundEnabled = Config.Bind("6 - Dzwieki (lokalne)", "DzwiekiWlaczone", true,
                "Szum ładowania, dzwonek rzutu, szum przy glifie, pęknięcie.");
            SoundVolume = Config.Bind("6 - Dzwieki (lokalne)", "GlosnoscDzwiekow", 0.65f,
                new ConfigDescription("Głośność dźwięków runy.", new AcceptableValueRange<float>(0f, 1f)));
            UseGameSounds = Config.Bind("6 - Dzwieki (lokalne)", "DzwiekiZGry", true,
                "Najpierw szukaj dźwięków w grze; brak = synteza.");

            // Subscribed after every RecipeL entry is bound, so a change can never reach
            // ApplyRecipeFromConfig while part of the table is still null.
            RecipeStation.SettingChanged += (s, e) => ApplyRecipeFromConfig();
            RecipeStationLevel.SettingChanged += (s, e) => ApplyRecipeFromConfig();
        }

        /// <summary>
        /// Order matters here. Config must be bound before the patches and RuneCaster run, because
        /// they read the static entries, and before prefab creation, which reads the recipe and
        /// hand-scale settings.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            BindConfig();

            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
            // Admin-only values can change when the server syncs, so the recipe is rebuilt from
            // the synced strings.
            SynchronizationManager.OnConfigurationSynchronized += (s, e) =>
            {
                Log.LogInfo("Konfiguracja zsynchronizowana z serwerem – aktualizuję przepis.");
                ApplyRecipeFromConfig();
            };
            AddLocalizations();

            // One Harmony instance keyed by the plugin GUID is shared by all patch classes; each
            // TryApply receives it.
            _harmony = new Harmony(PluginGUID);
            TooltipPatch.TryApply(_harmony);
            ControlsPatch.TryApply(_harmony);
            MagiaRuniczna.RequirementPatch.TryApply(_harmony);
            GrowthPatch.TryApply(_harmony);
            RootPatch.TryApply(_harmony);
            JeranWheelBlock.TryApply(_harmony);
            // A failure here is logged as a warning and loading continues, so the rune still works
            // without the stream bonus.
            try { JeranStream.Register(); } catch (Exception ex) { Log.LogWarning("Wzmocnienie wzrostu pominięte: " + ex.Message); }

            // RuneCaster lives on the plugin's own GameObject and so shares its lifetime.
            gameObject.AddComponent<RuneCaster>();
            Log.LogInfo($"{PluginName} {PluginVersion} załadowany.");
        }

        /// <summary>
        /// Mathf.Clamp first keeps the level in 1..MaxLevel, so index 0 of the per-level arrays is
        /// never read; MagiaEnergyLevel.Clamp then receives that value with MaxLevel.
        /// </summary>
        internal static int ClampLevel(int level) => MagiaEnergyLevel.Clamp(Mathf.Clamp(level, 1, MaxLevel), MaxLevel);
        /// <summary>
        /// The start radius does not depend on level; it comes from RadiusMin alone.
        /// </summary>
        internal static float RadiusBaseFor(int level) => MagiaDesignConstants.MinStartRadius(RadiusMin.Value);
        /// <summary>
        /// The maximum never drops below the start radius, so the Lerp in RadiusFor can only grow
        /// from base toward max.
        /// </summary>
        internal static float RadiusMaxFor(int level) => Mathf.Max(RadiusBaseFor(level), MagiaHandLimits.PillarR(MagiaRuneId.Jeran, level, RadiusMaxL[ClampLevel(level)].Value));
        /// <summary>
        /// Interpolates between the start and maximum radius by the charge, then applies the belt
        /// multiplier. With a base of 1 m, a max of 4 m and charge 0.5, r is 2.5 m before the
        /// multiplier; a charge above 1 behaves as full charge.
        /// </summary>
        internal static float RadiusFor(int level, float charge)
        {
            float r = Mathf.Lerp(RadiusBaseFor(level), RadiusMaxFor(level), Mathf.Clamp01(charge));
            // If the belt lookup throws, the error is logged and the unscaled radius is returned,
            // so the spell is never blocked by that call.
            try { r *= MagiaBeltPas684.JeranRangeMul(); } catch (Exception ex) { MagiaLog.Site("Jeran.RangePas", ex); }
            return r;
        }
        /// <summary>
        /// A configured 0 stays 0 after the multiplier, and negative settings are raised to 0
        /// before scaling.
        /// </summary>
        internal static float DurationFor(int level)
        {
            var v = Mathf.Max(0f, DurationL[ClampLevel(level)].Value);
            try { v *= MagiaBeltPas684.JeranDurationMul(); } catch (Exception ex) { MagiaLog.Site("Jeran.DurPas", ex); }
            return v;
        }
        /// <summary>
        /// The configured cooldown passes through the shared book cap before use.
        /// </summary>
        internal static float CooldownFor(int level) => MagiaBookItem.CapCooldown(CooldownL[ClampLevel(level)].Value);
        internal static float RangeFor(int level) => RangeL[ClampLevel(level)].Value;
        internal static float StreamRangeFor(int level)
        {
            int L = ClampLevel(level);
            // Clamped to the same 4–80 m as the config range; 60 m is used if the entry was never
            // bound.
            return StreamRangeL[L] == null ? 60f : Mathf.Clamp(StreamRangeL[L].Value, 4f, 80f);
        }
        /// <summary>
        /// Returns a fraction, not a percent. The setting is read as a share of 5: with pct 5 and a
        /// belt cap of 5 the result is 0.05; with pct 2.5 and a cap of 10 it is 5/100 = 0.05; pct 5
        /// with cap 10 gives 0.1.
        /// </summary>
        internal static float StreamPower()
        {
            float pct = StreamBonusPercentV2 != null ? StreamBonusPercentV2.Value : 5f;
            float cap = 5f;
            try { cap = MagiaBeltPas684.JeranStreamCapPct(); } catch (Exception ex) { MagiaLog.Site("Jeran.StreamCap", ex); }
            return Mathf.Clamp(pct * cap / 5f, 0f, cap) / 100f;
        }
        internal static float EitrBaseFor(int level) => Mathf.Max(0f, EitrBaseL[ClampLevel(level)].Value);
        internal static float EitrChargeFor(int level) => Mathf.Max(0f, EitrChargeL[ClampLevel(level)].Value);
        /// <summary>
        /// Cost grows linearly with charge: base plus charge share, times the belt multiplier. At
        /// level 1 with defaults and charge 0.5, the cost is 30 + 40 × 0.5 = 50 before the
        /// multiplier.
        /// </summary>
        internal static float EitrCostFor(int level, float charge)
        {
            float c = EitrBaseFor(level) + EitrChargeFor(level) * Mathf.Clamp01(charge);
            try { c *= MagiaBeltPas684.JeranCostMul(); } catch (Exception ex) { MagiaLog.Site("Jeran.CostPas", ex); }
            return c;
        }

        /// <summary>
        /// Growth speed rises linearly with poured eitr above the level's base multiplier, up to
        /// the hard cap, and then the belt multiplier is applied.
        /// </summary>
        internal static float TimeMulFor(int level, float pouredEitr)
        {
            int L = ClampLevel(level);
            float min = Mathf.Max(1f, TimeMulMinL[L].Value);
            float perMul = Mathf.Max(1f, EitrPerExtraMulL[L].Value);
            // Level 1 defaults: min 1.5 and 80 eitr per extra ×1. So 160 poured eitr gives 1.5 + 2
            // = 3.5, and 2000 gives 26.5, which the default cap of 18 then cuts to 18.
            float raw = min + Mathf.Max(0f, pouredEitr) / perMul;
            float cap = TimeMulCap != null ? TimeMulCap.Value : 18f;
            // The cap is applied before the belt multiplier, so the returned value can exceed
            // TimeMulCap.
            if (cap > 1.01f && raw > cap) raw = cap;
            float outMul = raw;
            try { outMul *= MagiaBeltPas684.JeranGrowMul(); } catch (Exception ex) { MagiaLog.Site("Jeran.GrowPas", ex); }
            return outMul;
        }

        /// <summary>
        /// The yield bonus applies only at level 4 and follows a saturating curve from YieldMulMin
        /// toward YieldMulMax.
        /// </summary>
        internal static float YieldMulFor(int level, float pouredEitr)
        {
            int L = ClampLevel(level);
            if (L < 4) return 1f;
            // Below 0.01 poured eitr there is no bonus at all; just above it the value jumps to
            // about the minimum multiplier.
            if (pouredEitr <= 0.01f) return 1f;
            float mn = Mathf.Max(1f, YieldMulMin.Value);
            float mx = Mathf.Max(mn, YieldMulMax.Value);
            float scale = Mathf.Max(1f, EitrPerYieldExtra.Value);
            // With the default scale of 200 and 200 poured eitr, t = 1 − e^−1 ≈ 0.632, so the
            // result is 1.5 + 1.5 × 0.632 ≈ 2.45. The value approaches the max but never reaches
            // it.
            float t = 1f - Mathf.Exp(-pouredEitr / scale);
            return Mathf.Lerp(mn, mx, t);
        }

        /// <summary>
        /// Returns a 0..1 glow strength: with the default scale of 100, 100 poured eitr gives about
        /// 0.632, and 0 or negative eitr gives 0.
        /// </summary>
        internal static float SoftVisFor(float pouredEitr)
        {
            float scale = Mathf.Max(1f, SoftVisEitr.Value);
            return 1f - Mathf.Exp(-Mathf.Max(0f, pouredEitr) / scale);
        }

        /// <summary>
        /// Keys are given without the leading $ that ItemToken and the description token use.
        /// </summary>
        private void AddLocalizations()
        {
            var pl = new Dictionary<string, string>
            {
                { "item_runeofjeran", "Runa Wzrostu (Jeran)" },
                { "item_runeofjeran_desc", "Jeran – wzrost. Trzymaj lewy przycisk myszy: strumień wzrostu na ciebie i oswojone stworzenia (6 eitru na sekundę). Naciśnij E w trakcie ładowania, aby postawić krąg wzrostu (najwyżej 15 minut). Patrząc na glif: E wlewa eitr, który przyspiesza wzrost roślin w kręgu; pula zużywa się tylko wtedy, gdy krąg naprawdę przyspiesza rośliny. Krąg daje też bogatszy plon. Prawy przycisk myszy łamie krąg." }
            };
            var loc = LocalizationManager.Instance.GetLocalization();
            string l = "Polish"; loc.AddTranslation(ref l, pl);
            // English receives a copy of the Polish strings, so both languages show the same text.
            l = "English"; loc.AddTranslation(ref l, new Dictionary<string, string>(pl));
        }

        /// <summary>
        /// Runs once: the handler removes itself first, so later prefab reloads do not create a
        /// second item or zone prefab. Each creation step fails on its own, with only a log entry.
        /// </summary>
        private void OnVanillaPrefabsAvailable()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            try { CreateItem(); } catch (Exception ex) { Log.LogError($"Nie udało się utworzyć przedmiotu: {ex}"); }
            try { ZonePrefab = GrowthZone.CreatePrefab(); } catch (Exception ex) { Log.LogError($"Nie udało się utworzyć prefabu strefy: {ex}"); }
        }

        /// <summary>
        /// Returns null if the embedded resource is missing, the image fails to decode, or anything
        /// throws. CreateItem then keeps the base item's icon.
        /// </summary>
        private static Sprite LoadIcon()
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                using (var stream = assembly.GetManifestResourceStream("RuneOfJeran.icon.png"))
                {
                    if (stream == null) return null;
                    byte[] data = new byte[stream.Length];
                    int total = 0;
                    // Read can return fewer bytes than requested, so the loop continues until the
                    // buffer is full or the stream ends.
                    while (total < data.Length)
                    {
                        int read = stream.Read(data, total, data.Length - total);
                        if (read <= 0) break;
                        total += read;
                    }
                    // The 2×2 size is only a placeholder; a successful LoadImage replaces the
                    // texture's size and contents.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    tex.filterMode = FilterMode.Trilinear;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.anisoLevel = 4;
                    // LoadImage is looked up by reflection with the exact (Texture2D, byte[])
                    // signature. If no such method is found, the icon is skipped.
                    var loadImage = typeof(ImageConversion).GetMethod("LoadImage",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                        null, new[] { typeof(Texture2D), typeof(byte[]) }, null);
                    if (loadImage == null || !(bool)loadImage.Invoke(null, new object[] { tex, data }))
                        return null;
                    tex.name = "RuneOfJeran_icon";
                    return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                        new Vector2(0.5f, 0.5f), 100f);
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("Nie udało się wczytać ikony: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Splits on commas and semicolons, then on a colon. For "Resin:4,Wood:6;Bad,X:0" the
        /// result is [(Resin,4),(Wood,6)], while "Bad" and "X:0" are logged and skipped. Text after
        /// a second colon is ignored, and null or blank input yields an empty list.
        /// </summary>
        internal static List<KeyValuePair<string, int>> ParseList(string text)
        {
            var list = new List<KeyValuePair<string, int>>();
            if (string.IsNullOrWhiteSpace(text)) return list;
            foreach (var raw in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = raw.Trim().Split(':');
                if (parts.Length < 2 || string.IsNullOrWhiteSpace(parts[0]) || !int.TryParse(parts[1].Trim(), out int amount) || amount <= 0)
                {
                    Log.LogWarning($"Pomijam niepoprawny składnik: '{raw}'");
                    continue;
                }
                list.Add(new KeyValuePair<string, int>(parts[0].Trim(), amount));
            }
            return list;
        }

        /// <summary>
        /// Merges all levels into one row per ingredient, amount per level. With the defaults:
        /// Resin [0,4,5,6,8], Wood [0,6,8,0,0] and AncientSeed [0,0,0,1,2]. Index 0 is always 0.
        /// </summary>
        internal static Dictionary<string, int[]> BuildAmountTable()
        {
            var table = new Dictionary<string, int[]>();
            for (int L = 1; L <= MaxLevel; L++)
            {
                foreach (var kv in ParseList(RecipeL[L].Value))
                {
                    // An ingredient listed twice for the same level has its amounts added
                    // together.
                    if (!table.TryGetValue(kv.Key, out int[] arr)) table[kv.Key] = arr = new int[MaxLevel + 1];
                    arr[L] += kv.Value;
                }
            }
            return table;
        }

        /// <summary>
        /// The per-level amount is the first positive upgrade amount from level 2 onward. For the
        /// default Resin row it is 5, and for AncientSeed it is 1, taken from level 3. A row with
        /// no upgrade cost gives 0.
        /// </summary>
        private static int FallbackPerLevel(int[] a)
        {
            for (int L = 2; L <= MaxLevel; L++) if (a[L] > 0) return a[L];
            return 0;
        }

        /// <summary>
        /// Builds the item on the SurtlingCore base. The recipe is taken from the merged table:
        /// level 1 amounts are the crafting cost and FallbackPerLevel supplies the per-level
        /// amount. The base item's prefab and data are then reshaped into a permanent one-handed
        /// tool.
        /// </summary>
        private void CreateItem()
        {
            // An ingredient is kept if it costs something at level 1 or at any upgrade level, so
            // upgrade-only items like AncientSeed appear with an amount of 0 for crafting.
            var itemConfig = new ItemConfig
            {
                Name = ItemToken,
                Description = "$item_runeofjeran_desc",
                CraftingStation = RecipeStation.Value,
                MinStationLevel = RecipeStationLevel.Value,
                Requirements = BuildAmountTable()
                    .Where(kv => kv.Value[1] > 0 || FallbackPerLevel(kv.Value) > 0)
                    .Select(kv => new RequirementConfig(kv.Key, kv.Value[1], FallbackPerLevel(kv.Value), recover: true))
                    .ToArray(),
                Amount = 1,
                Weight = 0.4f,
                StackSize = 1
            };
            // When loading fails, the icon is not set and the base item's icon remains.
            Sprite icon = LoadIcon();
            if (icon != null) itemConfig.Icon = icon;

            _customItem = new CustomItem(ItemPrefabName, BaseItemPrefab, itemConfig);

            // Every attack, durability and stack change below writes into this shared data object.
            var shared = _customItem.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            shared.m_attachOverride = ItemDrop.ItemData.ItemType.None;
            shared.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
            shared.m_buildPieces = null;
            shared.m_equipStatusEffect = null;
            shared.m_setStatusEffect = null;
            if (shared.m_attack != null)
            {
                shared.m_attack.m_attackStamina = 0f;
                shared.m_attack.m_attackEitr = 0f;
                shared.m_attack.m_consumeItem = false;
            }
            if (shared.m_secondaryAttack != null)
            {
                shared.m_secondaryAttack.m_attackStamina = 0f;
                shared.m_secondaryAttack.m_attackEitr = 0f;
                shared.m_secondaryAttack.m_consumeItem = false;
            }

            try { AddHandAttach(_customItem.ItemPrefab); }
            catch (Exception ex) { Log.LogWarning("Model w dłoni pominięty: " + ex.Message); }
            try { ReplaceGroundVisual(_customItem.ItemPrefab); }
            catch (Exception ex) { Log.LogWarning("Model na ziemi pominięty: " + ex.Message); }

            // The maximum quality matches MaxLevel, so each quality step is one rune level.
            shared.m_maxQuality = 4;
            shared.m_maxStackSize = 1;
            shared.m_useDurability = false;
            shared.m_destroyBroken = false;
            shared.m_durabilityDrain = 0f;
            shared.m_useDurabilityDrain = 0f;
            shared.m_durabilityPerLevel = 0f;
            shared.m_maxDurability = 100f;
            shared.m_canBeReparied = false;
            _customItem.ItemDrop.m_autoDestroy = false;
            _customItem.ItemDrop.m_itemData.m_durability = shared.m_maxDurability;
            shared.m_value = 0;
            shared.m_teleportable = true;
            shared.m_questItem = false;
            // HardenAsPermanentTool runs three times: before AddItem, after it, and again in the
            // OnItemsRegistered handler, each time on the registered item's shared data.
            MagiaRuniczna.SharedRuneItemSetup.HardenAsPermanentTool(shared);
            try { MagiaRuniczna.SharedRuneItemSetup.ApplyQualityIcons(shared, RuneVisual.GlyphTexture(), RuneVisual.GlyphColor); }
            catch (Exception ex) { Log.LogWarning("Ikony jakości pominięte: " + ex.Message); }
            // After registration, ApplyRecipeFromConfig can find the recipe through _customItem.
            ItemManager.Instance.AddItem(_customItem);
            MagiaRuniczna.SharedRuneItemSetup.HardenAsPermanentTool(_customItem.ItemDrop.m_itemData.m_shared);
            // This handler subscribes for each CreateItem call, and OnVanillaPrefabsAvailable only
            // allows one such call. It rebuilds the recipe whenever Jotunn reports items
            // registered.
            ItemManager.OnItemsRegistered += () =>
            {
                try { MagiaRuniczna.SharedRuneItemSetup.HardenAsPermanentTool(_customItem?.ItemDrop?.m_itemData?.m_shared); } catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("Plugin.CreateItem#1", ex); }
                ApplyRecipeFromConfig();
            };
            // Builds the full multi-level requirement list straight away, in place of the
            // two-column requirements passed through ItemConfig.
            ApplyRecipeFromConfig();
            Log.LogInfo("Dodano przedmiot RuneOfJeran.");
        }

        /// <summary>
        /// Rebuilds the "attach" child that holds the rune model. Any existing child with that name
        /// is destroyed first, so the prefab ends up with exactly one.
        /// </summary>
        private static void AddHandAttach(GameObject prefab)
        {
            var old = prefab.transform.Find("attach");
            if (old != null) UnityEngine.Object.DestroyImmediate(old.gameObject);
            var attach = new GameObject("attach");
            attach.transform.SetParent(prefab.transform, false);
            // The attach object is created inactive and keeps that state in the prefab.
            attach.SetActive(false);
            RuneVisual.BuildItem(attach.transform, 0.32f, "HandItem", 1);
            // Scale is clamped to the same 0.05–3 range as HandScale, and is applied once, when
            // the prefab is built.
            attach.transform.localScale = Vector3.one * Mathf.Clamp(HandScale.Value, 0.05f, 3f);
            Log.LogInfo("Model runy w dłoni: graphite + kula (Jeran).");
        }

        /// <summary>
        /// Must run after AddHandAttach. Renderers, particles and lights under "attach" are
        /// skipped, so the hand model stays visible while everything from the base item is hidden
        /// or switched off.
        /// </summary>
        private static void ReplaceGroundVisual(GameObject prefab)
        {
            Transform attach = prefab.transform.Find("attach");
            int hidden = 0;
            foreach (var rend in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (attach != null && rend.transform.IsChildOf(attach)) continue;
                rend.enabled = false;
                hidden++;
            }
            foreach (var ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (attach != null && ps.transform.IsChildOf(attach)) continue;
                ps.gameObject.SetActive(false);
            }
            foreach (var light in prefab.GetComponentsInChildren<Light>(true))
            {
                if (attach != null && light.transform.IsChildOf(attach)) continue;
                light.enabled = false;
            }
            // The ground model is added directly under the prefab root, not under "attach", so the
            // loops above have already run and do not hide it.
            RuneVisual.BuildItem(prefab.transform, 0.22f, "GroundItem", 1);
            Log.LogInfo($"Model runy na ziemi: graphite + kula (ukryto {hidden} elementów bazy).");
        }

        /// <summary>
        /// Does nothing until the item and its recipe exist, so the config-change handlers that
        /// fire earlier are harmless. Errors are logged and the previous recipe is kept.
        /// </summary>
        internal void ApplyRecipeFromConfig()
        {
            try
            {
                var recipe = _customItem?.Recipe?.Recipe;
                if (recipe == null) return;
                var resList = new List<Piece.Requirement>();
                foreach (var kv in BuildAmountTable())
                {
                    var prefab = PrefabManager.Cache.GetPrefab<GameObject>(kv.Key);
                    var itemDrop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                    if (itemDrop == null) { Log.LogWarning("Nieznany składnik przepisu: " + kv.Key); continue; }
                    var amounts = kv.Value;
                    // Skips ingredients whose amounts are zero at every level.
                    if (amounts.All(x => x <= 0)) continue;
                    var req = new Piece.Requirement
                    {
                        m_resItem = itemDrop,
                        m_amount = amounts[1],
                        m_amountPerLevel = FallbackPerLevel(amounts),
                        m_recover = true
                    };
                    // The full per-level array is passed to the shared RequirementPatch together
                    // with the requirement it belongs to.
                    MagiaRuniczna.RequirementPatch.Register(req, amounts);
                    resList.Add(req);
                }
                // If every ingredient was unknown or zero, the old requirements are kept instead
                // of the recipe becoming free.
                if (resList.Count == 0) { Log.LogWarning("Przepis pusty – pozostawiam poprzedni."); return; }
                recipe.m_resources = resList.ToArray();
                recipe.m_minStationLevel = Mathf.Max(1, RecipeStationLevel.Value);
                // The configured station name is mapped to an internal prefab name. An empty
                // result means the recipe needs no station.
                string stationInternal = Jotunn.Configs.CraftingStations.GetInternalName(RecipeStation.Value);
                if (string.IsNullOrEmpty(stationInternal)) recipe.m_craftingStation = null;
                else
                {
                    var stationPrefab = PrefabManager.Cache.GetPrefab<GameObject>(stationInternal);
                    var cs = stationPrefab ? stationPrefab.GetComponent<CraftingStation>() : null;
                    // An unknown station name leaves the recipe's current station unchanged and
                    // only logs a warning.
                    if (cs != null) recipe.m_craftingStation = cs;
                    else Log.LogWarning("Nieznana stacja: " + RecipeStation.Value);
                }
                Log.LogInfo("Przepis Runy Wzrostu (Jeran) zastosowany (" + resList.Count + " składników).");
            }
            catch (Exception ex)
            {
                Log.LogWarning("Błąd aktualizacji przepisu: " + ex.Message);
            }
        }

        /// <summary>
        /// Recognises either the rune item itself, matched by its name token, or a book item acting
        /// as the Jeran rune. Null items or items without shared data return false.
        /// </summary>
        internal static bool IsRune(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            if (item.m_shared.m_name == ItemToken) return true;
            return MagiaRuniczna.MagiaBookAccess.IsBookActingAs(MagiaRuniczna.MagiaRuneId.Jeran, item);
        }
    }
}
