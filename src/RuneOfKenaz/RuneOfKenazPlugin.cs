/*
 * Registers a craftable rune tool with four quality levels, binds its spell, recipe and local UI
 * settings, and turns those settings into spell numbers through static accessors that other code
 * calls. Awake binds every config entry first, then hooks Jotunn events, applies the Harmony
 * patches and adds the RuneCaster component. The item and the zone prefab are built once vanilla
 * prefabs become available. The recipe is parsed from one cost string per level and re-applied on
 * each recipe edit, each server sync and each item-registration event. Per-level values sit in
 * five-slot arrays read at indices 1 to MaxLevel, and the accessors clamp the level before
 * indexing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using MagiaRuniczna;
using MagiaRuniczna.Core;
namespace RuneOfKenaz
{
    /// <summary>
    /// Jotunn refuses clients without this mod or whose version differs in the minor part. Entries
    /// marked admin-only are synchronized from the server.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class RuneOfKenazPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "telnoza.runeofkenaz";
        public const string PluginName = "Rune of Kenaz";
        public const string PluginVersion = "0.42.218";

        /// <summary>
        /// The prefab name, the localization token and the "runeofkenaz" substring are the three
        /// name checks IsRune uses to recognise the item.
        /// </summary>
        public const string ItemPrefabName = "RuneOfKenaz";
        public const string ItemToken = "$item_runeofkenaz";
        public const string ZonePrefabName = "RuneOfKenaz_Zone";
        public const string BaseItemPrefab = "SurtlingCore";
        /// <summary>
        /// Sets the item's m_maxQuality, the loop bound for every per-level config, and the upper
        /// end of ClampLevel.
        /// </summary>
        public const int MaxLevel = 4;

        /// <summary>
        /// Set in Awake before BindConfig, so config callbacks and other classes can reach the live
        /// plugin and its logger.
        /// </summary>
        internal static RuneOfKenazPlugin Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// Stays null until OnVanillaPrefabsAvailable runs, and stays null if FireZone.CreatePrefab
        /// throws there.
        /// </summary>
        internal static GameObject ZonePrefab;

        /// <summary>
        /// Each per-level array has MaxLevel + 1 slots. Only slots 1 to 4 are bound, and slot 0
        /// stays null. Callers should read through the *For accessors, which clamp the level first.
        /// </summary>
        internal static ConfigEntry<float>[] CooldownL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] RadiusMaxL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] PoolFullRadiusL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] EitrBaseL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] EitrChargeL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] ShotBaseL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] ShotChargeL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] FireDamageL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] ShotFireDamageL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] EitrPerDamageL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] SlowEdgeL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] KnockForceL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] KnockEitrL = new ConfigEntry<float>[5];
        internal static ConfigEntry<string>[] RecipeL = new ConfigEntry<string>[5];
        internal static ConfigEntry<float>[] RangeL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float> PatchRadiusMinV2;
        internal static ConfigEntry<float> PatchRadiusMaxV2;
        internal static ConfigEntry<float> ShotFireSecondsV2;
        internal static ConfigEntry<float> LightImpactBaseV1; // 0.40.510
        internal static ConfigEntry<float> LightImpactPerLevelV1; // 0.40.510
        internal static ConfigEntry<int> MaxZones;
        internal static ConfigEntry<float> RadiusMin;
        internal static ConfigEntry<float> ChargeTime;
        internal static ConfigEntry<bool> WheelSizesCircle;   // 0.35.87
        internal static ConfigEntry<float> WheelSizeStep;     // 0.35.87
        internal static ConfigEntry<float> SaturateEitrPerSec;
        internal static ConfigEntry<float> SaturateRange;
        internal static ConfigEntry<float> HeatEitrPerSecV2; // 0.36.118
        internal static ConfigEntry<float> HeatGroupMulMax;   // 0.36.118
        internal static ConfigEntry<bool> GroundSnow;                // 0.40.492
        internal static ConfigEntry<bool> CookMeat;                  // 0.40.176
        internal static ConfigEntry<float> CookMeatEitrPerSec;       // 0.40.177
        internal static ConfigEntry<bool> CookFx;                    // 0.40.177
        internal static ConfigEntry<bool> SaturationOn;   // 0.40.221
        internal static ConfigEntry<float> KnockbackCooldown;
        internal static ConfigEntry<float> TargetCacheInterval;
        internal static ConfigEntry<string> RecipeStation;
        internal static ConfigEntry<int> RecipeStationLevel;
        internal static ConfigEntry<bool> DispelEnabled;
        internal static ConfigEntry<bool> DispelOwnOnly;
        internal static ConfigEntry<float> DispelDistance;
        internal static ConfigEntry<float> DispelLookDistance;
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
        internal static ConfigEntry<float> BoundaryHoverExtra;
        internal static ConfigEntry<float> GlyphHeight;
        internal static ConfigEntry<bool> ShowChargeBar;

        private CustomItem _customItem;
        private Harmony _harmony;

        /// <summary>
        /// Wraps a description and an optional range with the admin-only attribute, which puts the
        /// entry under Jotunn server synchronization. Entries built with a plain string or a bare
        /// ConfigDescription stay local to each client.
        /// </summary>
        private static ConfigDescription Admin(string desc, AcceptableValueBase range = null)
            => new ConfigDescription(desc, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true });

        private void BindConfig()
        {
            // Default tables are indexed by level, and slot 0 is a placeholder the loop never
            // reads. For example, rMax0[3] = 7 m is the default maximum radius at level 3.
            float[] cd0        = { 0f, 5f, 5f, 5f, 5f };
            float[] rMax0      = { 0f, 5f, 6f, 7f, 8f };
            float[] fullPool0  = { 0f, 100f, 150f, 200f, 250f };
            float[] eitrBase0  = { 0f, 20f, 25f, 30f, 35f };
            float[] eitrChg0   = { 0f, 25f, 30f, 40f, 50f };
            float[] shotBase0   = { 0f, 6f, 9f, 12f, 15f };
            float[] shotChg0    = { 0f, 9f, 12f, 15f, 15f };
            float[] fire0      = { 0f, 10f, 16f, 24f, 34f };
            float[] eitrPer0   = { 0f, 1.5f, 1.2f, 0.9f, 0.6f };   // 0.30.1
            float[] slow0      = { 0f, 0.2f, 0.3f, 0.4f, 0.4f };
            float[] knockF0    = { 0f, 0f, 0f, 8f, 14f };
            float[] knockE0    = { 0f, 5f, 5f, 4f, 4f };
            float[] range0     = { 0f, 25f, 30f, 35f, 40f };

            // Binds the zone limit through the shared limits helper, not through Config.Bind
            // directly. The Drop call that follows removes the four older per-level limit keys
            // from the config file.
            MaxZones = MagiaObjectLimits.BindSingle(Config, "1 - Czar (synchronizowane z serwera)",
                "MaksKregowV3", MagiaRuneId.Kenaz,
                "kręgów ognia Kenaz (przy przekroczeniu najstarszy znika)",
                "MaksKregowPoziomV2",
                new ConfigurationManagerAttributes { IsAdminOnly = true });
            MagiaConfigCleanup.Drop(Config, new[] { "MaksKregowPoziom1", "MaksKregowPoziom2", "MaksKregowPoziom3", "MaksKregowPoziom4" },
                "dawne limity kręgów Kenaz sprzed V2 (MaksKregowPoziom1–4)");

            // Binds each level's entries under keys that end in the level number, for example
            // "OdnowieniePoziom2" for the level 2 cooldown. Ranges on each entry bound what the
            // config manager accepts.
            for (int q = 1; q <= MaxLevel; q++)
            {
                CooldownL[q]        = Config.Bind("1 - Czar (synchronizowane z serwera)", "OdnowieniePoziom" + q, cd0[q],        Admin($"Cooldown (s) L{q}.", new AcceptableValueRange<float>(0f, 120f)));
                RadiusMaxL[q]       = Config.Bind("1 - Czar (synchronizowane z serwera)", "PromienMaxPoziom" + q, rMax0[q],      Admin($"Maks. zasięg L{q} (LPM rośnie min→max; wlew nie zmienia).", new AcceptableValueRange<float>(2f, 20f)));
                PoolFullRadiusL[q]  = Config.Bind("1 - Czar (synchronizowane z serwera)", "PulaPelnegoZasieguPoziom" + q, fullPool0[q], Admin($"Pula eitru „pełna” (HUD/pilność) L{q} — nie zmienia zasięgu.", new AcceptableValueRange<float>(10f, 2000f)));
                EitrBaseL[q]        = Config.Bind("1 - Czar (synchronizowane z serwera)", "EitrBazowyPoziom" + q, eitrBase0[q],   Admin($"Koszt rzutu (baza, wchodzi w pulę) L{q}.", new AcceptableValueRange<float>(0f, 500f)));
                EitrChargeL[q]      = Config.Bind("1 - Czar (synchronizowane z serwera)", "EitrZaLadowaniePoziom" + q, eitrChg0[q],  Admin($"Dodatkowy eitr przy pełnym LPM L{q}.", new AcceptableValueRange<float>(0f, 500f)));
                // Fireball costs have their own base and charge pair, separate from the circle's
                // EitrBaseL and EitrChargeL. ShotCostFor reads these two, and EitrCostFor reads
                // the circle pair.
                ShotBaseL[q]        = Config.Bind("1 - Czar (synchronizowane z serwera)", "EitrPociskuBazowyV2Poziom" + q, shotBase0[q],   Admin("0.36.59: eitr kuli ognia bez ładowania. 3 eitru to 1 sekunda ogniska. Krąg zostaje przy starym koszcie.", new AcceptableValueRange<float>(0f, 200f)));
                ShotChargeL[q]      = Config.Bind("1 - Czar (synchronizowane z serwera)", "EitrPociskuLadowanieV2Poziom" + q, shotChg0[q], Admin("0.36.59: dodatkowy eitr kuli ognia przy pełnym trzymaniu.", new AcceptableValueRange<float>(0f, 200f)));
                FireDamageL[q]      = Config.Bind("1 - Czar (synchronizowane z serwera)", "ObrazeniaOgniaKraguV3Poziom" + q, MrSpec.Level("kenaz_krag.staly", q, fire0[q]), Admin($"0.38.20: stała część ognia kręgu na sekundę L{q} (do tego % zdrowia celu).", new AcceptableValueRange<float>(1f, 100f)));
                ShotFireDamageL[q]  = Config.Bind("1 - Czar (synchronizowane z serwera)", "ObrazeniaOgniaPociskuV3Poziom" + q, MrSpec.Level("kenaz_lpm.ogien", q, 2f + q), Admin("0.38.20: ogień pocisku na sekundę (krótkie puszczenie; pełne ładowanie ×2).", new AcceptableValueRange<float>(0.5f, 40f)));
                EitrPerDamageL[q]   = Config.Bind("1 - Czar (synchronizowane z serwera)", "EitrNaObrazenieV2Poziom" + q, eitrPer0[q],  Admin($"0.30.1: koszt eitru = dmg × to L{q} (domyślnie 1.5/1.2/0.9/0.6).", new AcceptableValueRange<float>(0.1f, 5f)));
                SlowEdgeL[q]        = Config.Bind("1 - Czar (synchronizowane z serwera)", "SpowolnienieKrawedzPoziom" + q, slow0[q],    Admin($"Spowolnienie na krawędzi (0.4 = 40%) L{q}.", new AcceptableValueRange<float>(0f, 0.9f)));
                KnockForceL[q]      = Config.Bind("1 - Czar (synchronizowane z serwera)", "OdepchniecieSilaPoziom" + q, knockF0[q],   Admin($"Siła odepchnięcia L{q} (0 = wyłączone).", new AcceptableValueRange<float>(0f, 40f)));
                KnockEitrL[q]       = Config.Bind("1 - Czar (synchronizowane z serwera)", "OdepchniecieEitrPoziom" + q, knockE0[q],   Admin($"Koszt eitru odepchnięcia L{q}.", new AcceptableValueRange<float>(0f, 50f)));
                RangeL[q]           = Config.Bind("1 - Czar (synchronizowane z serwera)", "ZasiegCelowaniaPoziom" + q, range0[q],      Admin($"Zasięg celowania (m) L{q}.", new AcceptableValueRange<float>(5f, 150f)));
            }

            // The single-value spell settings below are shared by all levels.
            ShotFireSecondsV2 = Config.Bind("1 - Czar (synchronizowane z serwera)", "CzasOgniaPociskuV2", 3.5f, Admin("0.36.71: jak długo pali ogień pocisku, w sekundach. Stare liczenie z eitru już nie wygrywa.", new AcceptableValueRange<float>(1f, 8f)));
            LightImpactBaseV1 = Config.Bind("1 - Czar (synchronizowane z serwera)", "KenazLekkiUderzenieBazaV1", 5f, Admin("0.40.510: lekki rzut z darmowego ładunku (ładunek 0) – stała część obrażeń uderzenia. Uderzenie = baza + na poziom × poziom (domyślnie L1 = 10, L4 = 25), niezależnie od Palenia. Rzut ładowany bez zmian.", new AcceptableValueRange<float>(0f, 200f)));
            LightImpactPerLevelV1 = Config.Bind("1 - Czar (synchronizowane z serwera)", "KenazLekkiUderzenieNaPoziomV1", 5f, Admin("0.40.510: lekki rzut z darmowego ładunku – przyrost obrażeń uderzenia na każdy poziom runy.", new AcceptableValueRange<float>(0f, 200f)));
            PatchRadiusMinV2 = Config.Bind("1 - Czar (synchronizowane z serwera)", "PromienOgniskaV2Min", 0.6f, Admin("0.36.62: ognisko po krótkim pocisku, w metrach.", new AcceptableValueRange<float>(0.3f, 2f)));
            PatchRadiusMaxV2 = Config.Bind("1 - Czar (synchronizowane z serwera)", "PromienOgniskaV2Max", 1.4f, Admin("0.36.62: ognisko po pełnym pocisku, w metrach.", new AcceptableValueRange<float>(0.4f, 2.5f)));
            RadiusMin = Config.Bind("1 - Czar (synchronizowane z serwera)", "PromienMinimalnyV2Metry", 1f,  Admin("0.34.37: start LPM (m), min 1 m; rośnie do Max z ładunkiem.", new AcceptableValueRange<float>(1f, 10f)));
            ChargeTime  = Config.Bind("1 - Czar (synchronizowane z serwera)", "CzasPelnegoLadowaniaSekundy", 2.5f, Admin("Czas pełnego LPM.", new AcceptableValueRange<float>(0.1f, 10f)));
            // WheelSizesCircle and WheelSizeStep sit in the synchronized section, but they are
            // bound without Admin, so they carry no admin-only attribute.
            WheelSizesCircle = Config.Bind("1 - Czar (synchronizowane z serwera)", "KolkoMyszyZmieniaWielkoscKregu", true, "0.35.87: podczas ładowania kółko myszy ustawia wielkość kręgu (w górę większy, w dół mniejszy) i krąg przestaje rosnąć sam. Koszt eitru zależy od wielkości.");
            WheelSizeStep = Config.Bind("1 - Czar (synchronizowane z serwera)", "KolkoMyszyKrokWielkosci", 0.1f, new ConfigDescription("0.35.87: o jaką część zakresu (od najmniejszego do największego kręgu) zmienia się wielkość przy jednym ząbku kółka.", new AcceptableValueRange<float>(0.02f, 0.5f)));
            SaturateEitrPerSec = Config.Bind("1 - Czar (synchronizowane z serwera)", "EitrWlewuNaSekunde", 25f, Admin("Eitr/s przy E przy glifie.", new AcceptableValueRange<float>(1f, 200f)));
            SaturateRange = Config.Bind("1 - Czar (synchronizowane z serwera)", "ZasiegWlewuMetry", 8f, Admin("Odległość wlewu E / interakcji z glifem (m).", new AcceptableValueRange<float>(0.5f, 40f)));
            // A stored value between 3.1 and 3.3, or between 95 and 105, is rewritten to 8 on
            // every load. Such a value therefore never survives a restart, while any other value
            // in range is kept.
            if (SaturateRange.Value >= 3.1f && SaturateRange.Value <= 3.3f) SaturateRange.Value = 8f;
            if (SaturateRange.Value >= 95f && SaturateRange.Value <= 105f) SaturateRange.Value = 8f;
            // HeatGroupMulMax is a flat multiplier for two or more players, per its description.
            // It does not scale with head count.
            HeatEitrPerSecV2 = Config.Bind("1 - Czar (synchronizowane z serwera)", "CieploEitrNaSekundeV2", 0.5f, Admin("0.36.118: eitr na sekundę za grzanie w mrozie (Frost/Freezing), tylko gdy ktoś stoi w kręgu. Liczy właściciel kręgu, raz. Chłód (Cold) = 0.", new AcceptableValueRange<float>(0f, 20f)));
            HeatGroupMulMax = Config.Bind("1 - Czar (synchronizowane z serwera)", "CieploMnoznikGrupyMaxV1", 1.25f, Admin("0.36.118: mnożnik kosztu ciepła przy 2 i więcej graczach w kręgu (1 gracz = 1, 2+ = ta wartość, nie rośnie dalej).", new AcceptableValueRange<float>(1f, 3f)));
            SaturationOn = Config.Bind("1 - Czar (synchronizowane z serwera)", "KenazNasycenieSilaV1", false, Admin("0.40.221 (próba, tylko Kenaz): siła ognia kręgu zależy od nasycenia na powierzchnię: mnożnik = (3 m ÷ promień) × pierwiastek z (eitr w kręgu ÷ 100), od ×0,5 do ×3 (3 m i 100 eitru = jak dotąd); eitr za obrażenie bez zmian, więc koszt na sekundę rośnie razem z siłą; powiększenie postawionego kręgu kółkiem kosztuje różnicę w cenie rzutu; ciepło i pieczenie rosną łagodnie z promieniem (pierwiastek z promienia ÷ 3 m). false = dokładnie jak dotąd."));
            GroundSnow = Config.Bind("1 - Czar (synchronizowane z serwera)", "TopieniePokrywySnieznejV1", true, Admin("0.40.492: aktywny krąg Kenaz stopniowo usuwa pokrywę śnieżną Północy mechanizmem łopaty gry. Pracuje właściciel kręgu będący jego twórcą; respektuje obszary chronione. Jedno usunięcie na sekundę kosztuje tyle, co sekunda pieczenia mięsa. Bez zmiany ziemi, łupów ani lodu."));
            CookMeat = Config.Bind("1 - Czar (synchronizowane z serwera)", "PieczenieMiesaV1", true, Admin("0.40.176: surowe mięso i ryby leżące na ziemi w aktywnym kręgu Kenaz pieką się jak na ruszcie (czas z tabeli piecyków gry). Zjawisko świata, bez Księgi i bez klawisza. Pieczenie robi właściciel przedmiotu."));
            CookMeatEitrPerSec = Config.Bind("1 - Czar (synchronizowane z serwera)", "PieczenieMiesaEitrNaSekV2", 3f, Admin("0.40.177: eitr z puli kręgu na sekundę pieczenia mięsa, liczony tylko gdy w kręgu coś się piecze (raz na krąg, nie na przedmiot). Pusta pula wstrzymuje pieczenie. 0 = bez kosztu.", new AcceptableValueRange<float>(0f, 20f)));
            // Bound in the local UI section and without Admin, so each player controls the cooking
            // effect separately from the synchronized cooking rules above.
            CookFx = Config.Bind("4 - UI / dźwięk (lokalne)", "PieczenieEfektV1", true, "0.40.177: lokalny efekt wizualny pieczenia mięsa w kręgu Kenaz (żar, iskry, poświata, błysk po upieczeniu; najwyżej 8 przedmiotów naraz). Nie jest synchronizowany: każdy gracz ustawia sam. false = bez efektu, samo pieczenie działa dalej.");
            KnockbackCooldown = Config.Bind("1 - Czar (synchronizowane z serwera)", "OdepchniecieCooldownSekundy", 2f, Admin("Cooldown odepchnięcia na cel.", new AcceptableValueRange<float>(0.5f, 10f)));
            TargetCacheInterval = Config.Bind("1 - Czar (synchronizowane z serwera)", "CacheCelowSekundy", 0.75f, Admin("Odświeżanie listy celów.", new AcceptableValueRange<float>(0.35f, 2f)));

            RecipeStation = Config.Bind("2 - Przepis (synchronizowane z serwera)", "Stacja", "piece_workbench", Admin("Stacja."));
            RecipeStationLevel = Config.Bind("2 - Przepis (synchronizowane z serwera)", "PoziomStacjiBazowy", 1, Admin("Poziom stacji L1.", new AcceptableValueRange<int>(1, 10)));
            // Default cost strings use "Name:amount" pairs separated by commas, and slot 0 is
            // unused. BuildAmountTable parses them into one amount array per ingredient.
            string[] defRecipe = { "", "Resin:10,Coal:5,Stone:4", "Resin:8,Coal:6,SurtlingCore:1",
                                       "Resin:10,SurtlingCore:1,Entrails:2", "Resin:12,SurtlingCore:2,Crystal:1" };
            for (int q = 1; q <= MaxLevel; q++)
            {
                // Level 1 uses a key without a number, and levels 2 to 4 use "KosztPoziom" plus
                // the level.
                string key = q == 1 ? "KosztWytworzenia" : "KosztPoziom" + q;
                RecipeL[q] = Config.Bind("2 - Przepis (synchronizowane z serwera)", key, defRecipe[q],
                    Admin(q == 1 ? "Craft L1." : $"Ulepszenie L{q}."));
                // Editing any level's cost string rebuilds the live recipe at once. Before the
                // item exists, ApplyRecipeFromConfig returns early because there is no recipe yet.
                RecipeL[q].SettingChanged += (s, e) => ApplyRecipeFromConfig();
            }

            DispelEnabled = Config.Bind("3 - Gaszenie", "GaszenieWlaczone", true, Admin("PPM gasi krąg."));
            DispelOwnOnly = Config.Bind("3 - Gaszenie", "TylkoWlasne", true, Admin("Tylko własne kręgi."));
            DispelDistance = Config.Bind("3 - Gaszenie", "DystansMetry", 4f, Admin("Dystans PPM (m).", new AcceptableValueRange<float>(0.5f, 40f)));
            DispelLookDistance = Config.Bind("3 - Gaszenie", "DystansWzrokuMetry", 12f, Admin("Dystans celowania PPM (m).", new AcceptableValueRange<float>(1f, 40f)));
            // Same band reset as for SaturateRange: a distance stored between 95 and 105 is
            // replaced by its default on load.
            if (DispelDistance.Value >= 95f && DispelDistance.Value <= 105f) DispelDistance.Value = 4f;
            if (DispelLookDistance.Value >= 95f && DispelLookDistance.Value <= 105f) DispelLookDistance.Value = 12f;

            ShowChargeBar = Config.Bind("4 - UI / dźwięk (lokalne)", "PokazPierascienLadowania", true, "Pierścień LPM.");
            ShowAimMarker = Config.Bind("4 - UI / dźwięk (lokalne)", "PokazCelownik", true, "Znacznik celu.");
            ShowRadiusCircle = Config.Bind("4 - UI / dźwięk (lokalne)", "PokazPromienNaPowierzchni", true, "Okrąg przy ładowaniu.");
            ShowBoundaryOnHover = Config.Bind("4 - UI / dźwięk (lokalne)", "PokazGraniceNaNajechanie", true, "Granica przy hover.");
            BoundaryAlpha = Config.Bind("4 - UI / dźwięk (lokalne)", "GranicaPrzezroczystosc", 0.55f, new ConfigDescription("Alpha granicy.", new AcceptableValueRange<float>(0.05f, 1f)));
            BoundaryWidth = Config.Bind("4 - UI / dźwięk (lokalne)", "GranicaGrubosc", 0.08f, new ConfigDescription("Grubość granicy.", new AcceptableValueRange<float>(0.01f, 0.3f)));
            BoundaryHoverExtra = Config.Bind("4 - UI / dźwięk (lokalne)", "GranicaZasiegNajechaniaMetry", 12f, new ConfigDescription("Extra hover range (m).", new AcceptableValueRange<float>(0f, 40f)));
            // The hover range gets the same 95 to 105 reset, to 12 m.
            if (BoundaryHoverExtra.Value >= 95f && BoundaryHoverExtra.Value <= 105f) BoundaryHoverExtra.Value = 12f;
            GlyphHeight = Config.Bind("4 - UI / dźwięk (lokalne)", "WysokoscGlifuMetry", 1.15f, new ConfigDescription("Wysokość glifu.", new AcceptableValueRange<float>(0.3f, 3f)));
            SoundEnabled = Config.Bind("4 - UI / dźwięk (lokalne)", "Dzwieki", true, "Dźwięki.");
            SoundVolume = Config.Bind("4 - UI / dźwięk (lokalne)", "Glosnosc", 0.55f, new ConfigDescription("Głośność.", new AcceptableValueRange<float>(0f, 1.5f)));
            UseGameSounds = Config.Bind("4 - UI / dźwięk (lokalne)", "UzywajDzwiekowGry", true, "Vanilla clipy.");
            // KeyCode.None by default, so no alternative cast key is bound until a player sets
            // one.
            AltKey = Config.Bind("4 - UI / dźwięk (lokalne)", "KlawiszAlternatywny", KeyCode.None, "Alt LPM.");
            // Read only once, when AddHandAttach builds the hand model. A later change takes
            // effect only when the item prefab is built again.
            HandScale = Config.Bind("4 - UI / dźwięk (lokalne)", "SkalaWDloni", 1f, new ConfigDescription("Skala w dłoni.", new AcceptableValueRange<float>(0.05f, 3f)));
        }

        private void Awake()
        {
            // Instance and Log are set before anything else, because BindConfig callbacks and the
            // patches below may log or call back into the plugin.
            Instance = this;
            Log = Logger;
            // Both bind calls must run before the event subscriptions, because
            // ApplyRecipeFromConfig and the accessors read the entries without null checks.
            BindConfig();
            BindStreamQ168();

            // The item and zone prefab can only be cloned once vanilla prefabs exist, so creation
            // is deferred to this event.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
            // After the server pushes its values, the recipe is rebuilt so clients use the
            // server's costs and station.
            SynchronizationManager.OnConfigurationSynchronized += (s, e) => ApplyRecipeFromConfig();
            AddLocalizations();
            _harmony = new Harmony(PluginGUID);
            // Each patch group is applied through its own TryApply. RuneCaster is added last,
            // after config and patches are in place.
            TooltipPatch.TryApply(_harmony);
            ControlsPatch.TryApply(_harmony);
            RequirementPatch.TryApply(_harmony);   // koszt surowca per poziom
            KenazHeat.TryApply(_harmony);
            KenazWheelBlock.TryApply(_harmony);    // 0.35.87
            KenazSmelterAir.TryApply(_harmony);
            KenazSlow.Register();
            gameObject.AddComponent<RuneCaster>();
            Log.LogInfo(PluginName + " " + PluginVersion + " załadowany.");
        }

        /// <summary>
        /// Out-of-range levels are forced to 1..MaxLevel before MagiaEnergyLevel.Clamp is applied,
        /// for example 0 becomes 1 and 7 becomes 4. Its result is the index every per-level
        /// accessor uses.
        /// </summary>
        public static int ClampLevel(int q) => MagiaEnergyLevel.Clamp(q < 1 ? 1 : (q > MaxLevel ? MaxLevel : q), MaxLevel);
        /// <summary>
        /// Like the other accessors without a null check, this needs BindConfig to have run, or
        /// indexing reads a null entry.
        /// </summary>
        public static float EitrBaseFor(int l) => EitrBaseL[ClampLevel(l)].Value;
        public static float EitrChargeFor(int l) => EitrChargeL[ClampLevel(l)].Value;
        /// <summary>
        /// Circle cast cost is base plus charge times the charge extra, with charge limited to
        /// 0..1, then scaled by the belt multiplier. At level 2 with defaults and charge 0.5, the
        /// cost is 25 + 30 × 0.5 = 40 before the multiplier. If the multiplier call throws, the
        /// error is logged and the unscaled cost is returned.
        /// </summary>
        public static float EitrCostFor(int l, float charge)
        {
            float cost = EitrBaseFor(l) + EitrChargeFor(l) * Mathf.Clamp01(charge);
            try { cost *= MagiaBeltPas684.KenazCostMul(); } catch (Exception ex) { MagiaLog.Site("Kenaz.CostPas", ex); }
            return cost;
        }
        /// <summary>
        /// When the entry is null these return 6 and 9, the level 1 defaults. Negative configured
        /// values are raised to 0.
        /// </summary>
        public static float ShotBaseFor(int l) { var e = ShotBaseL[ClampLevel(l)]; return e == null ? 6f : Mathf.Max(0f, e.Value); }
        public static float ShotChargeFor(int l) { var e = ShotChargeL[ClampLevel(l)]; return e == null ? 9f : Mathf.Max(0f, e.Value); }
        /// <summary>
        /// ShotCharge only floors charge at 0 and does not cap it at 1. At level 1 with defaults, a
        /// full charge of 1 costs 6 + 9 = 15.
        /// </summary>
        public static float ShotCostFor(int l, float charge) { return ShotBaseFor(l) + ShotChargeFor(l) * ShotCharge(charge); }
        /// <summary>
        /// Fire patch radius is a lerp between the min and max settings, each clamped so that max
        /// is never below min. With defaults 0.6 and 1.4, a charge of 0.5 gives 1.0 m, and charges
        /// outside 0..1 are clamped first.
        /// </summary>
        public static float PatchRadiusFor(float charge)
        {
            float min = PatchRadiusMinV2 != null ? PatchRadiusMinV2.Value : 0.6f;
            float max = PatchRadiusMaxV2 != null ? PatchRadiusMaxV2.Value : 1.4f;
            min = Mathf.Clamp(min, 0.3f, 2f);
            max = Mathf.Clamp(max, min, 2.5f);
            return Mathf.Lerp(min, max, Mathf.Clamp01(charge));
        }

        /// <summary>
        /// False both before binding and when the trial saturation setting is off.
        /// </summary>
        internal static bool SaturationEnabled { get { return SaturationOn != null && SaturationOn.Value; } }
        /// <summary>
        /// Charges nothing when saturation is off. Otherwise it passes the level's radius bounds,
        /// the hand radius limit and the circle cost pair to the shared saturation rules, which
        /// compute the cost of resizing from one radius to another.
        /// </summary>
        internal static float ResizeCostFor(int level, float from, float to)
        {
            if (!SaturationEnabled) return 0f;
            float rMax = RadiusMaxFor(level);
            float rHand = MagiaHandLimits.Radius(MagiaRuneId.Kenaz, level, rMax);
            return MagiaKenazSaturationRules.ResizeCost(true, from, to, RadiusMinFor(), rMax, rHand, EitrBaseFor(level), EitrChargeFor(level));
        }

        /// <summary>
        /// The load key and default are constants so the binding and StreamQLoadValue's fallback
        /// use the same values.
        /// </summary>
        internal const string StreamQLoadKey = "StrumienOgniaQObciazenieYnaSekundeV1";
        internal const float StreamQLoadDefault = 0.5f;
        internal static ConfigEntry<float>[] StreamQDpsL = new ConfigEntry<float>[5];
        internal static ConfigEntry<bool> StreamQOn;
        internal static ConfigEntry<float> StreamQRange;
        internal static ConfigEntry<float> StreamQAngle;
        internal static ConfigEntry<int> StreamQMaxTargets;
        internal static ConfigEntry<float> StreamQLoad186;
        /// <summary>
        /// Binds the held-Q fire stream settings: on/off, damage per second per level, range, cone
        /// half-angle, target cap, and the flow load per second.
        /// </summary>
        void BindStreamQ168()
        {
            // Per-level stream damage per second, with slot 0 unused.
            float[] dps0 = { 0f, 6f, 9f, 13f, 18f };
            StreamQOn = Config.Bind("1 - Czar (synchronizowane z serwera)", "StrumienOgniaQWlaczonyV1", true, Admin("0.42.168: przytrzymane Q (bez prawego przycisku myszy) przy aktywnej runie Kenaz i Księdze w ręce = ciągły strumień ognia przed tobą. Puszczenie Q, prawy przycisk myszy albo brak przepływu kończy strumień. Wyłączone = Q przy Kenaz nic nie robi (jak dotąd).", null));
            for (int q = 1; q <= MaxLevel; q++)
                StreamQDpsL[q] = Config.Bind("1 - Czar (synchronizowane z serwera)", "StrumienOgniaQObrazeniaNaSekundeV1Poziom" + q, dps0[q], Admin($"0.42.168: ogień strumienia na sekundę na każdy cel (poziom {q}); połowa od razu, połowa jako prawdziwe Palenie gry. Koszt na sekundę = to × EitrNaObrazenieV2 tego poziomu (przy przepływie po skali strumieni).", new AcceptableValueRange<float>(0f, 60f)));
            StreamQRange = Config.Bind("1 - Czar (synchronizowane z serwera)", "StrumienOgniaQZasiegMetryV2", 10f, Admin("0.42.174: zasięg strumienia ognia pod Q, w metrach (dawny klucz V1 = 7 m nie jest już używany).", new AcceptableValueRange<float>(2f, 15f)));
            StreamQAngle = Config.Bind("1 - Czar (synchronizowane z serwera)", "StrumienOgniaQKatStopnieV1", 20f, Admin("0.42.168: połowa kąta stożka strumienia (stopnie od osi celownika).", new AcceptableValueRange<float>(5f, 45f)));
            StreamQMaxTargets = Config.Bind("1 - Czar (synchronizowane z serwera)", "StrumienOgniaQNajwiecejCelowV1", 6, Admin("0.42.168: najwięcej celów strumienia naraz (najbliższe).", new AcceptableValueRange<int>(1, 16)));
            StreamQLoad186 = Config.Bind("1 - Czar (synchronizowane z serwera)", StreamQLoadKey, StreamQLoadDefault, Admin("0.42.186 (Telnoza): obciążenie przepływu w Y na sekundę, dopóki trwa strumień ognia pod Q (tryb przepływu z włączonymi obciążeniami). Puszczenie Q zwalnia je od razu. Bez przepływu strumień płaci eitrem jak dotąd.", new AcceptableValueRange<float>(0f, 10f)));
        }
        /// <summary>
        /// Unlike SaturationEnabled, this treats a missing entry as on, so the stream counts as
        /// enabled before binding.
        /// </summary>
        internal static bool StreamQEnabled { get { return StreamQOn == null || StreamQOn.Value; } }
        /// <summary>
        /// Each stream getter clamps to the same range as its config binding and falls back to that
        /// entry's default when the entry is null.
        /// </summary>
        internal static float StreamQDps(int l) { var e = StreamQDpsL[ClampLevel(l)]; return e == null ? 6f : Mathf.Max(0f, e.Value); }
        internal static float StreamQRangeValue() { return StreamQRange == null ? 10f : Mathf.Clamp(StreamQRange.Value, 2f, 15f); }
        internal static float StreamQAngleValue() { return StreamQAngle == null ? 20f : Mathf.Clamp(StreamQAngle.Value, 5f, 45f); }
        internal static int StreamQMaxTargetsValue() { return StreamQMaxTargets == null ? 6 : Mathf.Clamp(StreamQMaxTargets.Value, 1, 16); }
        /// <summary>
        /// Eitr per second is stream damage times the level's eitr per damage. At level 2 with
        /// defaults that is 9 × 1.2 = 10.8.
        /// </summary>
        internal static float StreamQCostPerSec(int l) { return StreamQDps(l) * EitrPerDamageFor(l); }
        internal static float StreamQLoadValue() { return StreamQLoad186 == null ? StreamQLoadDefault : Mathf.Clamp(StreamQLoad186.Value, 0f, 10f); }

        /// <summary>
        /// Clamped to 1..8 s, with 3.5 s as the fallback before binding.
        /// </summary>
        internal static float ShotFireSeconds() { return ShotFireSecondsV2 != null ? Mathf.Clamp(ShotFireSecondsV2.Value, 1f, 8f) : 3.5f; }
        internal static float ShotCharge(float charge) { return Mathf.Max(0f, charge); }
        /// <summary>
        /// Total damage of a fireball is its impact plus fire damage per second times a burn time.
        /// The burn time is the literal 3.5 + 2.5 × charge, not ShotFireSeconds(). At charge 0 the
        /// impact term is 0 and the result is 3.5 × ShotFireDamage. At charge 1 it is the impact
        /// plus ShotFireDamage × 2 × 6.
        /// </summary>
        internal static float WorldDamage(int level, float charge)
        {
            return ChargedImpact(level, charge) + ShotFireDamage(level) * (1f + ShotCharge(charge)) * (3.5f + 2.5f * ShotCharge(charge));
        }
        // 0.40.510: stała część obrażeń lekkiego rzutu (ładunek 0), niezależna od Palenia. L1 = 10, L4 = 25 = 5 + 5 × poziom.
        internal static float LightImpact(int level)
        {
            // Passes the clamped level and the two light-impact settings, or 5 and 5 when unbound,
            // to the shared light-throw rules.
            return LightThrowRules.KenazLightImpact(ClampLevel(level), LightImpactBaseV1 != null ? LightImpactBaseV1.Value : 5f, LightImpactPerLevelV1 != null ? LightImpactPerLevelV1.Value : 5f);
        }
        // 0.40.513: lekki rzut ma własny górny limit – 8 punktów na poziom (L1 = 8, L2 = 16, L3 = 24, L4 = 32).
        internal static float LightWorldDamage(int level, float charge)
        {
            // At level 2 the light throw's total damage is capped at 16, whatever WorldDamage
            // returns.
            return Mathf.Min(WorldDamage(level, charge), 8f * ClampLevel(level));
        }
        // 0.38.20: bez ładowania ogień na sekundę to ShotFireDamage, przy pełnym ładowaniu pali dwa razy silniej.
        internal static float ChargedFireDps(int level, float charge)
        {
            // At level 3 with the default of 5 per second, a full charge burns at 10 per second.
            // Since ShotCharge has no upper cap, a charge above 1 raises the rate further.
            return ShotFireDamage(level) * (1f + ShotCharge(charge));
        }
        internal static float ChargedFireSeconds(float charge)
        {
            // Unlike the damage formulas, this clamps charge to 0..1. With the default 3.5 s, a
            // full charge burns for 6 s.
            return ShotFireSeconds() + 2.5f * Mathf.Clamp01(charge);
        }
        internal static float ChargedImpact(int level, float charge)
        {
            // Impact scales linearly with charge, so an uncharged shot has no impact damage. The
            // level value comes from MrSpec.Level, with 5 + 10 × level passed as its default.
            return MrSpec.Level("kenaz_lpm.uderzenie", ClampLevel(level), 5f + 10f * ClampLevel(level)) * ShotCharge(charge);
        }
        internal static float ShotFireDamage(int level)
        {
            // A bound entry is clamped to its config range of 0.5..40. Only when the entry is null
            // is the value taken from MrSpec.Level with a default of 2 + level.
            int l = ClampLevel(level); var e = ShotFireDamageL[l];
            return e != null ? Mathf.Clamp(e.Value, 0.5f, 40f) : MrSpec.Level("kenaz_lpm.ogien", l, 2f + l);
        }
        public static float EitrPerDamageFor(int l) => EitrPerDamageL[ClampLevel(l)].Value;
        public static float SlowEdgeFor(int l) => SlowEdgeL[ClampLevel(l)].Value;
        public static float KnockbackForceFor(int l) => KnockForceL[ClampLevel(l)].Value;
        public static float KnockbackEitrFor(int l) => KnockEitrL[ClampLevel(l)].Value;
        /// <summary>
        /// The level argument is ignored, so every level shares one zone limit. A null entry passes
        /// 0 to the clamp along with the rune's default limit.
        /// </summary>
        public static int MaxZonesFor(int l) => MagiaObjectLimits.Clamp(MaxZones != null ? MaxZones.Value : 0, MagiaObjectLimits.Default(MagiaRuneId.Kenaz));

        /// <summary>
        /// The configured cooldown passes through the book's global cooldown cap before use.
        /// </summary>
        public static float CooldownFor(int l) => MagiaBookItem.CapCooldown(CooldownL[ClampLevel(l)].Value);
        public static float RangeFor(int l) => RangeL[ClampLevel(l)].Value;
        public static float RadiusMinFor()
        {
            // The configured start radius is passed through the shared minimum-start-radius rule,
            // and this value is the lower bound for every charge-based radius.
            return MagiaDesignConstants.MinStartRadius(RadiusMin.Value);
        }
        public static float RadiusMaxFor(int l)
        {
            // The hand limits helper adjusts the configured maximum, and the result is raised to
            // at least RadiusMinFor so min never exceeds max.
            float r = MagiaHandLimits.PillarR(MagiaRuneId.Kenaz, l, RadiusMaxL[ClampLevel(l)].Value);
            return Mathf.Max(RadiusMinFor(), r);
        }
        /// <summary>
        /// Never below 1, so callers can divide by the full-pool value.
        /// </summary>
        public static float PoolForFullRadius(int l) => Mathf.Max(1f, PoolFullRadiusL[ClampLevel(l)].Value);
        /// <summary>
        /// The base radius equals the maximum radius. RadiusFor ignores the poured amount, so
        /// pouring eitr never changes the radius.
        /// </summary>
        public static float RadiusBaseFor(int l) => RadiusMaxFor(l);
        public static float RadiusFor(int level, float poured) => RadiusBaseFor(level);
        /// <summary>
        /// Charge maps linearly from the minimum to the maximum radius. For example, with bounds of
        /// 1 m and 5 m a charge of 0.5 gives 3 m, and charges outside 0..1 are clamped.
        /// </summary>
        public static float RadiusForCharge(int level, float charge) => Mathf.Lerp(RadiusMinFor(), RadiusMaxFor(level), Mathf.Clamp01(charge));

        public static float FireDamageFor(int l) => FireDamageL[ClampLevel(l)].Value;

        /// <summary>
        /// Checks run from cheapest to costliest. A book acting as this rune counts first, then an
        /// exact match on the localized token, then any name containing the lowercase rune id, and
        /// last the drop prefab name. A null item or null shared data returns false, unless the
        /// book check already matched.
        /// </summary>
        public static bool IsRune(ItemDrop.ItemData item)
        {
            if (MagiaBookAccess.IsBookActingAs(MagiaRuneId.Kenaz, item)) return true;
            if (item?.m_shared == null) return false;
            string n = item.m_shared.m_name ?? "";
            if (string.Equals(n, ItemToken, StringComparison.OrdinalIgnoreCase)) return true;
            if (n.IndexOf("runeofkenaz", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // Reading the drop prefab is wrapped in try/catch, and a failure is logged and counts
            // as no match.
            try { GameObject d = item.m_dropPrefab; if (d != null && string.Equals(d.name, ItemPrefabName, StringComparison.OrdinalIgnoreCase)) return true; }
            catch (Exception ex) { MagiaLog.Site("Plugin.IsRune#1", ex); }
            return false;
        }

        private void OnVanillaPrefabsAvailable()
        {
            // Unsubscribes first so the item is created once even if the event fires again. Each
            // step has its own try, so a failed item still lets the zone prefab be built.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            try { CreateItem(); } catch (Exception ex) { Log.LogError("Przedmiot: " + ex); }
            try { ZonePrefab = FireZone.CreatePrefab(); } catch (Exception ex) { Log.LogError("Prefab strefy: " + ex); }
        }

        private void CreateItem()
        {
            // Each ingredient becomes one requirement: its level 1 amount, plus an upgrade amount
            // taken from the first positive amount at level 2 or above. With the defaults, Resin
            // gives 10 and 8, Stone gives 4 and 0, and SurtlingCore gives 0 and 1.
            var table = BuildAmountTable();
            var reqs = table.Where(kv => kv.Value[1] > 0 || FallbackPerLevel(kv.Value) > 0)
                .Select(kv => new RequirementConfig(kv.Key, kv.Value[1], FallbackPerLevel(kv.Value), true)).ToArray();
            var cfg = new ItemConfig
            {
                Name = ItemToken,
                Description = "$item_runeofkenaz_desc",
                CraftingStation = RecipeStation.Value,
                MinStationLevel = RecipeStationLevel.Value,
                Requirements = reqs,
                Amount = 1, Weight = 0.4f, StackSize = 1
            };
            Sprite icon = LoadIcon();
            if (icon != null) cfg.Icon = icon;

            // Clones the base item prefab and then overrides its shared data. It becomes a
            // one-handed tool with no build pieces and no status effects, and its attacks cost no
            // stamina or eitr and consume nothing.
            _customItem = new CustomItem(ItemPrefabName, BaseItemPrefab, cfg);
            var sh = _customItem.ItemDrop.m_itemData.m_shared;
            sh.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            sh.m_attachOverride = ItemDrop.ItemData.ItemType.None;
            sh.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
            sh.m_buildPieces = null;
            sh.m_equipStatusEffect = null;
            sh.m_setStatusEffect = null;
            if (sh.m_attack != null) { sh.m_attack.m_attackStamina = 0f; sh.m_attack.m_attackEitr = 0f; sh.m_attack.m_consumeItem = false; }
            if (sh.m_secondaryAttack != null) { sh.m_secondaryAttack.m_attackStamina = 0f; sh.m_secondaryAttack.m_attackEitr = 0f; sh.m_secondaryAttack.m_consumeItem = false; }

            // AddHandAttach must run before ReplaceGroundVisual. The ground step disables every
            // renderer outside the "attach" child, and without that child it would disable all of
            // them.
            try { AddHandAttach(_customItem.ItemPrefab); } catch (Exception ex) { Log.LogWarning("Dłoń: " + ex.Message); }
            try { ReplaceGroundVisual(_customItem.ItemPrefab); } catch (Exception ex) { Log.LogWarning("Ziemia: " + ex.Message); }

            // Four quality levels, no stacking and no wear. Durability is set to the 100-point
            // maximum even though durability is not used, and the item has no trade value.
            sh.m_maxQuality = 4;
            sh.m_maxStackSize = 1;
            sh.m_useDurability = false;
            sh.m_destroyBroken = false;
            sh.m_maxDurability = 100f;
            sh.m_canBeReparied = false;
            _customItem.ItemDrop.m_autoDestroy = false;
            _customItem.ItemDrop.m_itemData.m_durability = sh.m_maxDurability;
            sh.m_value = 0;
            sh.m_teleportable = true;

            // The permanent-tool setup is applied before registration, again right after AddItem,
            // and again in each OnItemsRegistered callback.
            SharedRuneItemSetup.HardenAsPermanentTool(sh);
            try { SharedRuneItemSetup.ApplyQualityIcons(sh, RuneVisual.GlyphTexture(), RuneVisual.GlyphColor); }
            catch (Exception ex) { MagiaLog.Site("Plugin.CreateItem#1", ex); }
            ItemManager.Instance.AddItem(_customItem);
            SharedRuneItemSetup.HardenAsPermanentTool(_customItem.ItemDrop.m_itemData.m_shared);
            // This handler is never removed, so it reapplies the setup and the recipe every time
            // Jotunn raises the event.
            ItemManager.OnItemsRegistered += () =>
            {
                try { SharedRuneItemSetup.HardenAsPermanentTool(_customItem?.ItemDrop?.m_itemData?.m_shared); } catch (Exception ex) { MagiaLog.Site("Plugin.CreateItem#2", ex); }
                ApplyRecipeFromConfig();
            };
            // Applies the config recipe right away as well, because the ItemConfig requirements
            // above hold only the level 1 and single upgrade amounts.
            ApplyRecipeFromConfig();
            Log.LogInfo("Dodano " + ItemPrefabName);
        }

        private static void AddHandAttach(GameObject prefab)
        {
            // Any existing "attach" child from the base prefab is destroyed immediately, so the
            // lookup in ReplaceGroundVisual finds only the new one.
            var old = prefab.transform.Find("attach");
            if (old != null) UnityEngine.Object.DestroyImmediate(old.gameObject);
            var go = new GameObject("attach");
            go.transform.SetParent(prefab.transform, false);
            // The hand model is built on an inactive child, scaled by HandScale clamped to
            // 0.05..3.
            go.SetActive(false);
            RuneVisual.BuildItem(go.transform, 0.32f, "HandItem", 1);
            go.transform.localScale = Vector3.one * Mathf.Clamp(HandScale.Value, 0.05f, 3f);
        }

        private static void ReplaceGroundVisual(GameObject prefab)
        {
            var attach = prefab.transform.Find("attach");
            // Passing true includes inactive children, so renderers under the inactive attach
            // child are found and spared explicitly.
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
                if (attach == null || !r.transform.IsChildOf(attach)) r.enabled = false;
            RuneVisual.BuildItem(prefab.transform, 0.22f, "GroundItem", 1);
        }

        /// <summary>
        /// Turns the per-level cost strings into a case-insensitive map from ingredient name to an
        /// amount array indexed by level. "Resin:10;Coal:5" at level 1 gives Resin[1] = 10 and
        /// Coal[1] = 5. Entries without a colon, with a non-integer amount or with an amount of
        /// zero or less are skipped. A name repeated within one level keeps its last amount.
        /// </summary>
        private Dictionary<string, int[]> BuildAmountTable()
        {
            var dict = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            for (int q = 1; q <= MaxLevel; q++)
            {
                var raw = RecipeL[q].Value ?? "";
                foreach (var part in raw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = part.Trim().Split(':');
                    if (kv.Length < 2) continue;
                    int amt;
                    if (!int.TryParse(kv[1].Trim(), out amt) || amt <= 0) continue;
                    string name = kv[0].Trim();
                    int[] arr;
                    if (!dict.TryGetValue(name, out arr)) { arr = new int[MaxLevel + 1]; dict[name] = arr; }
                    arr[q] = amt;
                }
            }
            return dict;
        }

        private static int FallbackPerLevel(int[] a)
        {
            // Returns the first positive amount from level 2 upward, or 0. For Coal with amounts
            // 5, 6, 0, 0 the result is 6.
            for (int i = 2; i <= MaxLevel; i++) if (a[i] > 0) return a[i];
            return 0;
        }

        internal void ApplyRecipeFromConfig()
        {
            try
            {
                // Returns quietly until CreateItem has produced a recipe. This matters because
                // recipe edits and sync events can fire before prefabs exist.
                var recipe = _customItem?.Recipe?.Recipe;
                if (recipe == null) return;
                var reqs = new List<Piece.Requirement>();
                foreach (var kv in BuildAmountTable())
                {
                    // Ingredients whose prefab is missing or has no ItemDrop are logged and left
                    // out, and the rest of the recipe is still built.
                    var prefab = PrefabManager.Cache.GetPrefab<GameObject>(kv.Key);
                    var id = prefab ? prefab.GetComponent<ItemDrop>() : null;
                    if (id == null) { Log.LogWarning("Składnik: " + kv.Key); continue; }
                    var per = kv.Value;
                    if (per.All(x => x <= 0)) continue;
                    var entry = new Piece.Requirement
                    {
                        m_resItem = id,
                        m_amount = per[1],
                        m_amountPerLevel = FallbackPerLevel(per),
                        m_recover = true
                    };
                    reqs.Add(entry);
                    // When RequirementPatch is active, the full per-level table is registered
                    // against this requirement object. Requirements built here therefore carry
                    // both the plain amounts and the registered table.
                    if (RequirementPatch.Active)
                    {
                        var table = new int[MaxLevel + 1];
                        for (int q = 1; q <= MaxLevel; q++) table[q] = per[q];
                        RequirementPatch.Register(entry, table);
                    }
                }
                // Replaces the whole resource list, so ingredients removed from the config
                // disappear from the recipe.
                recipe.m_resources = reqs.ToArray();

                // If the station name resolves to nothing, the recipe needs no station. If the
                // prefab is missing or has no CraftingStation, the station is also null.
                string stationName = CraftingStations.GetInternalName(RecipeStation.Value);
                if (string.IsNullOrEmpty(stationName)) recipe.m_craftingStation = null;
                else { var stPrefab = PrefabManager.Cache.GetPrefab<GameObject>(stationName); recipe.m_craftingStation = stPrefab ? stPrefab.GetComponent<CraftingStation>() : null; }
                recipe.m_minStationLevel = RecipeStationLevel.Value;
            }
            catch (Exception ex) { Log.LogWarning("Przepis: " + ex.Message); }
        }

        /// <summary>
        /// Reads the embedded PNG and loads it through ImageConversion.LoadImage, found by
        /// reflection. Returns null when the resource is missing, when the method is not found,
        /// when loading fails or when anything throws, and CreateItem then keeps the base prefab's
        /// icon.
        /// </summary>
        private static Sprite LoadIcon()
        {
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("RuneOfKenaz.icon.png"))
                {
                    if (s == null) return null;
                    byte[] b = new byte[s.Length]; s.Read(b, 0, b.Length);
                    // The 2×2 size is a placeholder, because LoadImage resizes the texture to the
                    // image. The sprite covers the whole texture with its pivot at the center.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    tex.filterMode = FilterMode.Trilinear; tex.wrapMode = TextureWrapMode.Clamp; tex.anisoLevel = 4;
                    var mi = typeof(ImageConversion).GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Texture2D), typeof(byte[]) }, null);
                    if (mi == null || !(bool)mi.Invoke(null, new object[] { tex, b })) return null;
                    return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
            }
            catch (Exception ex) { MagiaLog.Site("Plugin.L450", ex); return null; }
        }

        private void AddLocalizations()
        {
            // Keys omit the "$" that ItemToken carries, which matches how the localization manager
            // stores tokens.
            var pl = new Dictionary<string, string>
            {
                ["item_runeofkenaz"] = "Runa Strażnika Ognia (Kenaz)",
                ["item_runeofkenaz_desc"] = "Kenaz – strażnik ognia. Lewy przycisk myszy ładuj i puść: kula ognia w celownik (podpala; pocisk rani też drzewa, skały, budowle bez twórcy i gniazda, nigdy budowli graczy). Naciśnij E w trakcie ładowania, aby postawić krąg (najwyżej 4 kręgi). Patrząc na glif: E wlewa eitr do puli, prawy przycisk myszy łamie krąg. W kręgu ogień rani i widocznie podpala wrogów, rani gniazda, krawędź spowalnia, a w zimnie krąg grzeje. Każdy punkt obrażeń kosztuje z puli 0,6 eitru.",
                ["se_runeofkenaz_slow"] = "Żar Kenaz",
                ["se_runeofkenaz_slow_tooltip"] = "Spowolnienie na granicy kręgu ognia."
            };
            var loc = LocalizationManager.Instance.GetLocalization();
            loc.AddTranslation("Polish", pl);
            // English gets a copy of the Polish texts, so both languages show the same strings.
            loc.AddTranslation("English", new Dictionary<string, string>(pl));
        }

    }
}
