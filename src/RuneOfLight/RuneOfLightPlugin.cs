/*
 * Registers a craftable light rune as a one-handed tool item, binds its per-level and local
 * settings, and keeps its crafting recipe in step with those settings. Awake binds the config
 * first, hooks recipe refreshes to setting changes and server sync, applies the Harmony patches
 * and adds the RuneCaster component. Once vanilla prefabs exist, the item, the light prefab and
 * the comfort effect are built. Per-level values live in arrays indexed 1 to MaxLevel and are read
 * through static getters that clamp the level before indexing. The recipe strings of all levels
 * are merged into one table of amounts per ingredient, which feeds both the item's first
 * requirements and ApplyRecipeFromConfig.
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

namespace RuneOfLight
{
    /// <summary>
    /// Sowilo (światło): pocisk światła oślepia wroga albo zostawia małe światło; nasycana kula, niesione
    /// światło, odstraszanie słabych stworów, krąg światła (E w trakcie ładowania) i komfort przy L3/L4.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class RuneOfLightPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also names the Harmony instance created in Awake.
        /// </summary>
        public const string PluginGUID = "telnoza.runeoflight";
        public const string PluginName = "Rune of Light";
        public const string PluginVersion = "0.42.218";

        /// <summary>
        /// Name given to the CustomItem; IsRune also compares it, case-insensitively, with an
        /// item's drop prefab name.
        /// </summary>
        public const string ItemPrefabName = "RuneOfLight";
        /// <summary>
        /// Display name token of the item; IsRune treats an exact case-insensitive match as the
        /// rune.
        /// </summary>
        public const string ItemToken = "$item_runeoflight";
        /// <summary>
        /// CustomItem clones this prefab; ReplaceGroundVisual then switches off its renderers,
        /// particle systems and lights.
        /// </summary>
        public const string BaseItemPrefab = "SurtlingCore";
        /// <summary>
        /// Sets the length of every per-level array (MaxLevel + 1, index 0 unused), the item's
        /// maximum quality and the upper bound used by ClampLevel.
        /// </summary>
        public const int MaxLevel = 4;

        internal static RuneOfLightPlugin Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// Stays null until OnVanillaPrefabsAvailable builds it; if RuneLight.CreatePrefab throws,
        /// the error is logged and the field stays null.
        /// </summary>
        internal static GameObject LightPrefab;

        /// <summary>
        /// One recipe string per level, index 0 never bound; each string is a list of Prefab:amount
        /// pairs split by commas or semicolons.
        /// </summary>
        internal static ConfigEntry<string>[] RecipeL = new ConfigEntry<string>[MaxLevel + 1];
        internal static ConfigEntry<int> MaxLightsPerPlayer;
        internal static ConfigEntry<float> ChargeTime;
        internal static ConfigEntry<float> FadeOutSeconds;
        internal static ConfigEntry<bool> ComfortEnabled;
        internal static ConfigEntry<int> ComfortL3;
        internal static ConfigEntry<int> ComfortL4;
        internal static ConfigEntry<float> ComfortLinger;
        internal static ConfigEntry<bool> DeterrentEnabled;
        internal static ConfigEntry<int> DeterrentMinLevel;
        internal static ConfigEntry<float> DeterrentMargin;
        internal static ConfigEntry<string> DeterrentCreatures;
        internal static ConfigEntry<bool> PickupEnabled;
        internal static ConfigEntry<bool> PickupOwnOnly;
        internal static ConfigEntry<bool> DispelEnabled;
        internal static ConfigEntry<bool> DispelOwnOnly;

        internal static ConfigEntry<KeyCode> AltKey;
        internal static ConfigEntry<KeyCode> PickupKey;
        internal static ConfigEntry<float> LightHeight;
        internal static ConfigEntry<float> CarryHeight;
        internal static ConfigEntry<bool> ShowChargeBar;
        internal static ConfigEntry<bool> ShowAimMarker;
        internal static ConfigEntry<bool> ShowRadiusCircle;
        internal static ConfigEntry<bool> ShowBoundaryOnHover;
        internal static ConfigEntry<float> BoundaryAlpha;
        internal static ConfigEntry<float> BoundaryWidth;
        internal static ConfigEntry<float> BoundaryHoverExtra;
        internal static ConfigEntry<Color> LightColor;
        internal static ConfigEntry<float> IntensityMultiplier;
        internal static ConfigEntry<float> LightRangeMultiplier;
        internal static ConfigEntry<bool> LightShadows;
        internal static ConfigEntry<float> FillIntensity;
        internal static ConfigEntry<bool> ShowOrb;
        internal static ConfigEntry<bool> ShowLayeredOrb;
        internal static ConfigEntry<bool> ShowGroundGlow;
        internal static ConfigEntry<float> GroundGlowAlpha;
        internal static ConfigEntry<bool> GroundGlowFlatOnShip;
        internal static ConfigEntry<bool> ShowMotes;
        internal static ConfigEntry<bool> AdaptToConditions;
        internal static ConfigEntry<float> MultDay;
        internal static ConfigEntry<float> MultDusk;
        internal static ConfigEntry<float> MultNight;
        internal static ConfigEntry<float> WeatherBonus;
        internal static ConfigEntry<bool> SoundEnabled;
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<bool> UseGameSounds;

        // Wartości per poziom, czytane tylko przez getery poniżej.
        private static readonly ConfigEntry<float>[] CooldownL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] DurationL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] RadiusBaseL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] RadiusMaxL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] RangeL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] EitrBaseL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] EitrChargeL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] ShotBaseL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] ShotChargeL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] IntensityL = new ConfigEntry<float>[MaxLevel + 1];
        /// <summary>
        /// Read only through CarriedRadiusFor, which falls back to 0.6 while this entry is still
        /// unbound.
        /// </summary>
        private static ConfigEntry<float> CarriedRadiusShare;
        /// <summary>
        /// Flag stored in the config file so that the deterrent list migration in BindConfig runs
        /// only once.
        /// </summary>
        private static ConfigEntry<bool> DeterrentMigrated;
        private static ConfigEntry<string> RecipeStation;
        private static ConfigEntry<int> RecipeStationLevel;
        private static ConfigEntry<float> HandScale;

        /// <summary>
        /// Null until CreateItem runs; ApplyRecipeFromConfig returns early while there is no item
        /// or recipe.
        /// </summary>
        private CustomItem _customItem;
        private Harmony _harmony;

        /// <summary>
        /// Entries built with this helper carry IsAdminOnly, which Jotunn's configuration sync uses
        /// to take values from the server. The local UI and appearance entries further down are
        /// bound without it.
        /// </summary>
        private static ConfigDescription Admin(string desc, AcceptableValueBase range = null)
            => new ConfigDescription(desc, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        private void BindConfig()
        {
            const string S = "1 - Czar (synchronizowane z serwera)";
            // Index 0 of each default table is a placeholder; levels run from 1.
            float[] cd0 = { 0f, 3f, 3f, 2f, 2f };
            float[] dur0 = { 0f, 480f, 480f, 480f, 480f };
            float[] rBase0 = { 0f, 3f, 4f, 5f, 6f };
            float[] rMax0 = { 0f, 5f, 7f, 8f, 10f };
            float[] range0 = { 0f, 25f, 30f, 35f, 40f };
            float[] eitrBase0 = { 0f, 20f, 25f, 30f, 35f };
            float[] eitrChg0 = { 0f, 25f, 30f, 40f, 50f };
            float[] shotBase0 = { 0f, 15f, 15f, 15f, 15f };
            float[] shotChg0 = { 0f, 15f, 15f, 15f, 15f };
            float[] intensity0 = { 0f, 1.2f, 1.5f, 1.8f, 2.2f };

            // The key, default and range of this limit are decided inside
            // MagiaObjectLimits.BindSingle, not by a direct Config.Bind here.
            MaxLightsPerPlayer = MagiaObjectLimits.BindSingle(Config, S, "MaksSwiatelV3", MagiaRuneId.Light,
                "kręgów światła Sowilo (przy przekroczeniu najstarszy gaśnie)", null,
                new ConfigurationManagerAttributes { IsAdminOnly = true });
            // Binds ten entries per level, with keys that end in the level number. For example,
            // OdnowieniePoziom3 gets cd0[3] = 2 s, and its range then limits accepted values to 0
            // to 120.
            for (int q = 1; q <= MaxLevel; q++)
            {
                CooldownL[q] = Config.Bind(S, "OdnowieniePoziom" + q, cd0[q], Admin($"Cooldown (s) L{q}.", new AcceptableValueRange<float>(0f, 120f)));
                DurationL[q] = Config.Bind(S, "CzasKreguSekundyPoziom" + q, dur0[q], Admin($"Jak długo świeci krąg światła (s) L{q}.", new AcceptableValueRange<float>(10f, 3600f)));
                RadiusBaseL[q] = Config.Bind(S, "PromienBazowyPoziom" + q, rBase0[q], Admin($"Promień światła bez ładowania (m) L{q}.", new AcceptableValueRange<float>(1f, 30f)));
                RadiusMaxL[q] = Config.Bind(S, "PromienMaxPoziom" + q, rMax0[q], Admin($"Promień światła przy pełnym LPM (m) L{q}.", new AcceptableValueRange<float>(1f, 30f)));
                RangeL[q] = Config.Bind(S, "ZasiegCelowaniaPoziom" + q, range0[q], Admin($"Zasięg celowania (m) L{q}.", new AcceptableValueRange<float>(5f, 150f)));
                EitrBaseL[q] = Config.Bind(S, "EitrBazowyPoziom" + q, eitrBase0[q], Admin($"Koszt kręgu światła (baza) L{q}.", new AcceptableValueRange<float>(0f, 500f)));
                EitrChargeL[q] = Config.Bind(S, "EitrZaLadowaniePoziom" + q, eitrChg0[q], Admin($"Dodatkowy eitr kręgu przy pełnym LPM L{q}.", new AcceptableValueRange<float>(0f, 500f)));
                ShotBaseL[q] = Config.Bind(S, "EitrPociskuBazowyPoziom" + q, shotBase0[q], Admin("Eitr pocisku światła bez ładowania. 3 eitru to 1 sekunda światła.", new AcceptableValueRange<float>(0f, 200f)));
                ShotChargeL[q] = Config.Bind(S, "EitrPociskuLadowaniePoziom" + q, shotChg0[q], Admin("Dodatkowy eitr pocisku przy pełnym trzymaniu.", new AcceptableValueRange<float>(0f, 200f)));
                IntensityL[q] = Config.Bind(S, "JasnoscPoziom" + q, intensity0[q], Admin($"Jasność światła L{q}.", new AcceptableValueRange<float>(0.1f, 8f)));
            }
            // Time for a full charge; the getters take the charge as a 0 to 1 share of it.
            ChargeTime = Config.Bind(S, "CzasPelnegoLadowaniaSekundy", 2.5f, Admin("Czas pełnego LPM.", new AcceptableValueRange<float>(0.1f, 10f)));
            CarriedRadiusShare = Config.Bind(S, "NiesioneSwiatloCzescPromienia", 0.6f, Admin("Niesione światło świeci na taką część pełnego promienia.", new AcceptableValueRange<float>(0.1f, 1f)));
            FadeOutSeconds = Config.Bind(S, "WygaszanieSekundy", 2f, Admin("Jak długo światło gaśnie na końcu (s).", new AcceptableValueRange<float>(0f, 30f)));
            ComfortEnabled = Config.Bind(S, "KomfortWlaczony", true, Admin("Światło L3/L4 daje premię komfortu stojącym w nim."));
            ComfortL3 = Config.Bind(S, "KomfortL3", 1, Admin("Premia komfortu przy świetle L3.", new AcceptableValueRange<int>(0, 10)));
            ComfortL4 = Config.Bind(S, "KomfortL4", 2, Admin("Premia komfortu przy świetle L4.", new AcceptableValueRange<int>(0, 10)));
            ComfortLinger = Config.Bind(S, "KomfortPoWyjsciuSekundy", 10f, Admin("Jak długo komfort zostaje po wyjściu ze światła (s).", new AcceptableValueRange<float>(1f, 120f)));
            DeterrentEnabled = Config.Bind(S, "OdstraszanieWlaczone", true, Admin("Słabe stwory uciekają ze światła (Q w trakcie ładowania albo przy niesionym świetle)."));
            DeterrentMinLevel = Config.Bind(S, "OdstraszanieOdPoziomu", 1, Admin("Od którego poziomu światło odstrasza.", new AcceptableValueRange<int>(1, 4)));
            DeterrentMargin = Config.Bind(S, "OdstraszanieMarginesMetry", 2f, Admin("Stwory trzymają się tyle metrów za granicą światła.", new AcceptableValueRange<float>(0f, 20f)));
            DeterrentCreatures = Config.Bind(S, "OdstraszaneStwory", DeterrentListRules.Default, Admin("Prefaby stworów, które uciekają ze światła (po przecinku)."));
            DeterrentMigrated = Config.Bind(S, DeterrentListRules.MigrateKey, false, new ConfigDescription("0.40.505: znacznik techniczny – prawda = jednorazowa zamiana dawnej domyślnej listy odstraszanych stworów (Greyling, Greydwarf, Boar, Neck, Deathsquito) na nową (z Leech, Tick i Bat) została już wykonana. Nie zmieniaj.", null));
            // The flag is set to true even when Migrate returns the list unchanged, so later edits
            // to the list are never rewritten by this block.
            if (!DeterrentMigrated.Value)
            {
                // The old default list becomes the new one once; a custom list stays as it is.
                string migrated = DeterrentListRules.Migrate(DeterrentCreatures.Value);
                if (migrated != DeterrentCreatures.Value) DeterrentCreatures.Value = migrated;
                DeterrentMigrated.Value = true;
            }
            PickupEnabled = Config.Bind(S, "PodnoszenieWlaczone", true, Admin("Światło kręgu można podnieść i nieść."));
            PickupOwnOnly = Config.Bind(S, "PodnoszenieTylkoWlasne", true, Admin("Podnosić można tylko własne światła."));

            // Recipe settings are admin-only as well, so a server sync can change them without a
            // local SettingChanged.
            const string P = "2 - Przepis (synchronizowane z serwera)";
            RecipeStation = Config.Bind(P, "Stacja", "piece_workbench", Admin("Stacja."));
            RecipeStationLevel = Config.Bind(P, "PoziomStacjiBazowy", 1, Admin("Poziom stacji L1.", new AcceptableValueRange<int>(1, 10)));
            string[] defRecipe = { "", "Resin:10,Wood:5,Stone:4", "Resin:8,Coal:5,SurtlingCore:1",
                                   "Resin:10,SurtlingCore:1,Crystal:1", "Resin:12,SurtlingCore:2,Crystal:2" };
            for (int q = 1; q <= MaxLevel; q++)
            {
                // Level 1 uses the key KosztWytworzenia and higher levels use KosztPoziom2 to
                // KosztPoziom4.
                string key = q == 1 ? "KosztWytworzenia" : "KosztPoziom" + q;
                RecipeL[q] = Config.Bind(P, key, defRecipe[q], Admin(q == 1 ? "Craft L1." : $"Ulepszenie L{q}."));
                // Each change re-runs ApplyRecipeFromConfig; before CreateItem has run, the call
                // returns at once because no recipe exists yet.
                RecipeL[q].SettingChanged += (s, e) => ApplyRecipeFromConfig();
            }
            RecipeStation.SettingChanged += (s, e) => ApplyRecipeFromConfig();
            RecipeStationLevel.SettingChanged += (s, e) => ApplyRecipeFromConfig();

            const string G = "3 - Gaszenie";
            DispelEnabled = Config.Bind(G, "GaszenieWlaczone", true, Admin("PPM gasi światło."));
            DispelOwnOnly = Config.Bind(G, "TylkoWlasne", true, Admin("Tylko własne światła."));

            // Sections 4 and 5 use plain descriptions without the Admin helper, so each client
            // keeps its own values.
            const string U = "4 - UI / dźwięk (lokalne)";
            ShowChargeBar = Config.Bind(U, "PokazPierascienLadowania", true, "Pierścień LPM.");
            ShowAimMarker = Config.Bind(U, "PokazCelownik", true, "Znacznik celu.");
            ShowRadiusCircle = Config.Bind(U, "PokazPromienNaPowierzchni", true, "Okrąg przy ładowaniu.");
            ShowBoundaryOnHover = Config.Bind(U, "PokazGraniceNaNajechanie", true, "Granica światła przy najechaniu.");
            BoundaryAlpha = Config.Bind(U, "GranicaPrzezroczystosc", 0.55f, new ConfigDescription("Alpha granicy.", new AcceptableValueRange<float>(0.05f, 1f)));
            BoundaryWidth = Config.Bind(U, "GranicaGrubosc", 0.08f, new ConfigDescription("Grubość granicy.", new AcceptableValueRange<float>(0.01f, 0.3f)));
            BoundaryHoverExtra = Config.Bind(U, "GranicaZasiegNajechaniaMetry", 12f, new ConfigDescription("Dodatkowy zasięg najechania (m).", new AcceptableValueRange<float>(0f, 40f)));
            LightHeight = Config.Bind(U, "WysokoscSwiatlaMetry", 0.6f, new ConfigDescription("Wysokość stawianej kulki nad podłożem (kółko przy stawianiu ją zmienia).", new AcceptableValueRange<float>(0.1f, 4f)));
            CarryHeight = Config.Bind(U, "WysokoscNiesionegoMetry", 0.9f, new ConfigDescription("Wysokość niesionego światła nad głową.", new AcceptableValueRange<float>(0.2f, 2f)));
            PickupKey = Config.Bind(U, "KlawiszPodnoszenia", KeyCode.None, "Klawisz podnoszenia światła. None = E.");
            AltKey = Config.Bind(U, "KlawiszAlternatywny", KeyCode.None, "Alt LPM.");
            HandScale = Config.Bind(U, "SkalaWDloni", 1f, new ConfigDescription("Skala w dłoni.", new AcceptableValueRange<float>(0.05f, 3f)));
            SoundEnabled = Config.Bind(U, "Dzwieki", true, "Dźwięki.");
            SoundVolume = Config.Bind(U, "Glosnosc", 0.55f, new ConfigDescription("Głośność.", new AcceptableValueRange<float>(0f, 1.5f)));
            UseGameSounds = Config.Bind(U, "UzywajDzwiekowGry", true, "Vanilla clipy.");

            const string V = "5 - Wyglad swiatla (lokalne)";
            LightColor = Config.Bind(V, "KolorSwiatla", new Color(1f, 0.8f, 0.55f, 1f), "Kolor światła.");
            IntensityMultiplier = Config.Bind(V, "MnoznikJasnosci", 1f, new ConfigDescription("Mnożnik jasności światła.", new AcceptableValueRange<float>(0f, 4f)));
            LightRangeMultiplier = Config.Bind(V, "MnoznikZasieguSwiatla", 1.2f, new ConfigDescription("Mnożnik zasięgu światła względem promienia (najmniej 1).", new AcceptableValueRange<float>(1f, 4f)));
            LightShadows = Config.Bind(V, "CienieSwiatla", false, "Miękkie cienie nisko zawieszonego światła (kosztowne).");
            FillIntensity = Config.Bind(V, "JasnoscWypelnienia", 0.35f, new ConfigDescription("Jasność miękkiego wypełnienia wokół światła.", new AcceptableValueRange<float>(0f, 2f)));
            ShowOrb = Config.Bind(V, "PokazKuleIskier", true, "Kula iskier w świetle.");
            ShowLayeredOrb = Config.Bind(V, "PokazKuleWarstw", true, "Kula z warstw materii.");
            ShowGroundGlow = Config.Bind(V, "PokazPoswiatePodloza", true, "Poświata na podłożu.");
            GroundGlowAlpha = Config.Bind(V, "PoswiataPodlozaPrzezroczystosc", 0.6f, new ConfigDescription("Krycie poświaty na podłożu.", new AcceptableValueRange<float>(0f, 1f)));
            GroundGlowFlatOnShip = Config.Bind(V, "PoswiataPlaskoNaStatku", true, "Na statku poświata leży płasko na pokładzie.");
            ShowMotes = Config.Bind(V, "PokazDrobinki", true, "Unoszące się drobinki światła.");
            AdaptToConditions = Config.Bind(V, "DostosujDoWarunkow", true, "Jasność zależy od pory dnia i pogody.");
            MultDay = Config.Bind(V, "MnoznikDzien", 0.6f, new ConfigDescription("Mnożnik jasności w dzień.", new AcceptableValueRange<float>(0f, 3f)));
            MultDusk = Config.Bind(V, "MnoznikZmierzch", 0.85f, new ConfigDescription("Mnożnik jasności o świcie i zmierzchu.", new AcceptableValueRange<float>(0f, 3f)));
            MultNight = Config.Bind(V, "MnoznikNoc", 1f, new ConfigDescription("Mnożnik jasności w nocy.", new AcceptableValueRange<float>(0f, 3f)));
            WeatherBonus = Config.Bind(V, "PremiaZlaPogoda", 0.15f, new ConfigDescription("Dodatek do jasności przy deszczu i mgle.", new AcceptableValueRange<float>(0f, 2f)));
        }

        /// <summary>
        /// BindConfig must come first, because the event handlers, patches and RuneCaster read the
        /// static config entries.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            BindConfig();

            // Item and prefab creation is deferred to this event, since CreateItem clones a
            // vanilla prefab.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
            // A server sync changes recipe values without a local SettingChanged.
            SynchronizationManager.OnConfigurationSynchronized += (s, e) => ApplyRecipeFromConfig();
            AddLocalizations();
            // One Harmony instance is shared by every TryApply call below.
            _harmony = new Harmony(PluginGUID);
            TooltipPatch.TryApply(_harmony);
            ControlsPatch.TryApply(_harmony);
            RequirementPatch.TryApply(_harmony);
            DeterrentPatch.TryApply(_harmony);    // słabe stwory uciekają ze światła, oślepienie (RPC)
            CarryPatches.TryApply(_harmony);      // niesione światło gaśnie przy wylogowaniu, łóżku, rozłączeniu
            ComfortBuff.TryApply(_harmony);       // komfort przy L3/L4
            CameraZoomBlock.TryApply(_harmony);   // kółko przy runie nie przybliża kamery
            // RuneCaster lives on the plugin's own GameObject, so it exists for as long as the
            // plugin object does.
            gameObject.AddComponent<RuneCaster>();
            Log.LogInfo(PluginName + " " + PluginVersion + " załadowany.");
        }

        /// <summary>
        /// The level is first forced into 1..MaxLevel locally (0 or negative gives 1, 7 gives 4)
        /// and then passed to MagiaEnergyLevel.Clamp. Every per-level getter indexes its array with
        /// the result.
        /// </summary>
        public static int ClampLevel(int q) => MagiaEnergyLevel.Clamp(q < 1 ? 1 : (q > MaxLevel ? MaxLevel : q), MaxLevel);
        public static float EitrBaseFor(int l) => EitrBaseL[ClampLevel(l)].Value;
        public static float EitrChargeFor(int l) => EitrChargeL[ClampLevel(l)].Value;
        /// <summary>
        /// Charge is clamped to 0..1 here. With defaults at level 2 and charge 0.5, the cost is 25
        /// + 30 × 0.5 = 40 eitr.
        /// </summary>
        public static float EitrCostFor(int l, float charge) => EitrBaseFor(l) + EitrChargeFor(l) * Mathf.Clamp01(charge);
        /// <summary>A null entry (config not bound yet) reads as the level 1 default; negatives as 0.</summary>
        public static float ShotBaseFor(int l) { var e = ShotBaseL[ClampLevel(l)]; return e == null ? 15f : Mathf.Max(0f, e.Value); }
        /// <summary>
        /// Same null and negative handling as ShotBaseFor, applied to the charge part of the shot
        /// cost.
        /// </summary>
        public static float ShotChargeFor(int l) { var e = ShotChargeL[ClampLevel(l)]; return e == null ? 15f : Mathf.Max(0f, e.Value); }
        /// <summary>Short release 15, full hold 30 with defaults (3 eitr = 1 s of light).</summary>
        public static float ShotCostFor(int l, float charge) => ShotBaseFor(l) + ShotChargeFor(l) * Mathf.Max(0f, charge);
        /// <summary>
        /// These getters read the bound entries directly, with no null fallback, so they need
        /// BindConfig to have run.
        /// </summary>
        public static float CooldownFor(int l) => CooldownL[ClampLevel(l)].Value;
        public static float DurationFor(int l) => DurationL[ClampLevel(l)].Value;
        public static float RangeFor(int l) => RangeL[ClampLevel(l)].Value;
        public static float IntensityFor(int l) => IntensityL[ClampLevel(l)].Value;
        public static float RadiusBaseFor(int l) => RadiusBaseL[ClampLevel(l)].Value;
        /// <summary>The pillar table decides the largest light; it never falls below the base.</summary>
        public static float RadiusMaxFor(int l) => Mathf.Max(RadiusBaseFor(l), MagiaHandLimits.PillarR(MagiaRuneId.Light, l, RadiusMaxL[ClampLevel(l)].Value));
        /// <summary>
        /// Linear between the base and the maximum radius. For example, if RadiusMaxFor returns 5
        /// at level 1, charge 0.5 gives Lerp(3, 5, 0.5) = 4 m.
        /// </summary>
        public static float RadiusFor(int level, float charge) => Mathf.Lerp(RadiusBaseFor(level), RadiusMaxFor(level), Mathf.Clamp01(charge));
        /// <summary>
        /// A negative radius counts as 0, and the share is clamped to 0.1..1. A full radius of 10 m
        /// with the default share of 0.6 gives a carried radius of 6 m.
        /// </summary>
        public static float CarriedRadiusFor(float fullRadius)
            => Mathf.Max(0f, fullRadius) * (CarriedRadiusShare != null ? Mathf.Clamp(CarriedRadiusShare.Value, 0.1f, 1f) : 0.6f);

        public static bool IsRune(ItemDrop.ItemData item)
        {
            // Runs before the null check, so a book acting as the light rune counts even when its
            // own item data matches none of the names below.
            if (MagiaBookAccess.IsBookActingAs(MagiaRuneId.Light, item)) return true;
            // A null item or one without shared data is never a rune.
            if (item?.m_shared == null) return false;
            string n = item.m_shared.m_name ?? "";
            if (string.Equals(n, ItemToken, StringComparison.OrdinalIgnoreCase)) return true;
            // Any name containing runeoflight in any case also counts, so this accepts more than
            // the exact token.
            if (n.IndexOf("runeoflight", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // Reading the drop prefab is guarded; an exception is logged through MagiaLog.Site and
            // treated as no match.
            try { GameObject d = item.m_dropPrefab; if (d != null && string.Equals(d.name, ItemPrefabName, StringComparison.OrdinalIgnoreCase)) return true; }
            catch (Exception ex) { MagiaLog.Site("Sowilo.IsRune#1", ex); }
            return false;
        }

        /// <summary>
        /// Unsubscribes first so the handler runs once. Each step has its own try, so a failed item
        /// does not stop the light prefab or the comfort effect from being built.
        /// </summary>
        private void OnVanillaPrefabsAvailable()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            try { CreateItem(); } catch (Exception ex) { Log.LogError("Przedmiot: " + ex); }
            try { LightPrefab = RuneLight.CreatePrefab(); } catch (Exception ex) { Log.LogError("Prefab światła: " + ex); }
            // Register gets a freshly loaded icon, which is null if the resource is missing or
            // fails to decode.
            try { ComfortBuff.Register(LoadIcon()); } catch (Exception ex) { Log.LogError("SE komfortu: " + ex); }
        }

        private void AddLocalizations()
        {
            // The description text tells the player the controls and the 3 eitr per second of
            // light rate used by the shot cost defaults.
            var pl = new Dictionary<string, string>
            {
                ["item_runeoflight"] = "Runa Światła (Sowilo)",
                ["item_runeoflight_desc"] = "Sowilo – ciepłe światło. Przytrzymaj lewy przycisk myszy i puść: pocisk światła w celownik oślepia wroga, a na podłodze zostawia małe światło (3 eitru na sekundę świecenia). Naciśnij E w trakcie ładowania, aby postawić krąg światła; kółko myszy ustawia wysokość kulki. Przy kuli: E podnosi, prawy przycisk myszy trzymany 1,5 sekundy gasi. Światło L3/L4 daje komfort, słabe stwory uciekają z jego blasku.",
                ["se_runeoflight_comfort"] = "Ciepło Sowilo",
                ["se_runeoflight_comfort_tooltip"] = "Światło runy dodaje komfortu."
            };
            var loc = LocalizationManager.Instance.GetLocalization();
            loc.AddTranslation("Polish", pl);
            // English gets a copy of the same dictionary, so both languages show these same
            // strings.
            loc.AddTranslation("English", new Dictionary<string, string>(pl));
        }

        /// <summary>
        /// Returns null on a missing resource, a failed decode or any exception. Each call builds a
        /// new texture, and it is called once in CreateItem and once for the comfort effect.
        /// </summary>
        private static Sprite LoadIcon()
        {
            try
            {
                using Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("RuneOfLight.icon.png");
                if (s == null) return null;
                byte[] data = new byte[s.Length];
                int off = 0;
                // Loops because Stream.Read may return fewer bytes than asked for. It stops on 0,
                // so a stream that ends early leaves trailing zero bytes.
                while (off < data.Length) { int read = s.Read(data, off, data.Length - off); if (read <= 0) break; off += read; }
                // The 2×2 size is only a starting size; LoadImage resizes the texture to the
                // decoded image. Mipmaps are enabled for trilinear filtering.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                tex.filterMode = FilterMode.Trilinear; tex.wrapMode = TextureWrapMode.Clamp; tex.anisoLevel = 4;
                // LoadImage is found by reflection with the exact (Texture2D, byte[]) signature;
                // if it is not found or returns false, there is no icon.
                MethodInfo load = typeof(ImageConversion).GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Texture2D), typeof(byte[]) }, null);
                if (load == null || !(bool)load.Invoke(null, new object[] { tex, data })) return null;
                tex.name = "RuneOfLight_icon";
                // The sprite covers the whole texture, with the pivot in the centre and 100 pixels
                // per unit.
                return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception e) { Log.LogWarning("Nie udało się wczytać ikony: " + e.Message); return null; }
        }

        /// <summary>Tabela składników: prefab → ilości [0, L1, L2, L3, L4].</summary>
        private static Dictionary<string, int[]> BuildAmountTable()
        {
            // Keys are compared case-insensitively, so resin and Resin end up in one row.
            var table = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            // With the default recipes, Resin becomes [0,10,8,10,12], Wood [0,5,0,0,0], Coal
            // [0,0,5,0,0], SurtlingCore [0,0,1,1,2] and Crystal [0,0,0,1,2].
            for (int l = 1; l <= MaxLevel; l++)
                foreach (string part in (RecipeL[l].Value ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Parts are trimmed before and after splitting, so " Resin : 10 " parses. In
                    // Resin:10:x only the second field is read.
                    string[] kv = part.Trim().Split(':');
                    // A part is skipped with a warning when it has no colon, a blank name, a
                    // non-numeric amount, or an amount of zero or less.
                    if (kv.Length < 2 || string.IsNullOrWhiteSpace(kv[0]) || !int.TryParse(kv[1].Trim(), out int amt) || amt <= 0)
                    { Log.LogWarning($"Pomijam niepoprawny składnik: '{part}'"); continue; }
                    if (!table.TryGetValue(kv[0].Trim(), out int[] arr)) table[kv[0].Trim()] = arr = new int[MaxLevel + 1];
                    // Repeated names within one level add up: Resin:5,Resin:3 at level 1 gives 8.
                    arr[l] += amt;
                }
            return table;
        }

        /// <summary>Pierwsza niezerowa ilość od poziomu 2; dokładną tabelę niesie RequirementPatch.</summary>
        private static int FallbackPerLevel(int[] v)
        {
            // With the table above, Resin gives 8, Wood 0 and Crystal 1. A level 2 amount of zero
            // lets level 3 or 4 supply the value.
            for (int p = 2; p <= MaxLevel; p++) if (v[p] > 0) return v[p];
            return 0;
        }

        private void CreateItem()
        {
            // A row is kept when its level 1 amount is positive or any higher level has a positive
            // amount. With defaults, Crystal enters with 0 at level 1 and 1 per level.
            // ApplyRecipeFromConfig later registers the exact per-level table.
            var cfg = new ItemConfig
            {
                Name = ItemToken,
                Description = "$item_runeoflight_desc",
                CraftingStation = RecipeStation.Value,
                MinStationLevel = RecipeStationLevel.Value,
                Requirements = BuildAmountTable().Where(kv => kv.Value[1] > 0 || FallbackPerLevel(kv.Value) > 0)
                    .Select(kv => new RequirementConfig(kv.Key, kv.Value[1], FallbackPerLevel(kv.Value), true)).ToArray(),
                Amount = 1, Weight = 0.4f, StackSize = 1
            };
            // Without an icon the item keeps whatever icon the cloned base prefab provides.
            Sprite icon = LoadIcon();
            if (icon != null) cfg.Icon = icon;

            _customItem = new CustomItem(ItemPrefabName, BaseItemPrefab, cfg);
            var sh = _customItem.ItemDrop.m_itemData.m_shared;
            // Turns the clone into a one-handed tool without build pieces or equip or set status
            // effects.
            sh.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            sh.m_attachOverride = ItemDrop.ItemData.ItemType.None;
            sh.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
            sh.m_buildPieces = null;
            sh.m_equipStatusEffect = null;
            sh.m_setStatusEffect = null;
            // The attacks inherited from the base prefab cost no stamina or eitr and use up
            // nothing. They are null-checked because the base may lack them.
            if (sh.m_attack != null) { sh.m_attack.m_attackStamina = 0f; sh.m_attack.m_attackEitr = 0f; sh.m_attack.m_consumeItem = false; }
            if (sh.m_secondaryAttack != null) { sh.m_secondaryAttack.m_attackStamina = 0f; sh.m_secondaryAttack.m_attackEitr = 0f; sh.m_secondaryAttack.m_consumeItem = false; }

            // Each visual step is guarded on its own, so a failed model only costs that model and
            // not the item.
            try { AddHandAttach(_customItem.ItemPrefab); } catch (Exception e) { Log.LogWarning("Model w dłoni pominięty: " + e.Message); }
            // ReplaceGroundVisual spares everything under the attach child, so it must run after
            // AddHandAttach or the hand model would be hidden too.
            try { ReplaceGroundVisual(_customItem.ItemPrefab); } catch (Exception e) { Log.LogWarning("Model na ziemi pominięty: " + e.Message); }

            // Quality doubles as the rune level (1 to MaxLevel). The item does not stack and does
            // not use durability, but durability is still filled to 100.
            sh.m_maxQuality = MaxLevel;
            sh.m_maxStackSize = 1;
            sh.m_useDurability = false;
            sh.m_destroyBroken = false;
            sh.m_maxDurability = 100f;
            sh.m_canBeReparied = false;
            _customItem.ItemDrop.m_autoDestroy = false;
            _customItem.ItemDrop.m_itemData.m_durability = sh.m_maxDurability;
            sh.m_value = 0;
            sh.m_teleportable = true;
            // The shared data is hardened before registration, again right after AddItem, and
            // again each time ItemManager raises OnItemsRegistered.
            SharedRuneItemSetup.HardenAsPermanentTool(sh);
            try { SharedRuneItemSetup.ApplyQualityIcons(sh, RuneVisual.GlyphTexture(), RuneVisual.GlyphColor); }
            catch (Exception e) { Log.LogWarning($"Ikony jakości pominięte: {e.Message}"); }

            ItemManager.Instance.AddItem(_customItem);
            SharedRuneItemSetup.HardenAsPermanentTool(_customItem.ItemDrop.m_itemData.m_shared);
            // The handler stays subscribed, so every OnItemsRegistered re-applies both the
            // hardening and the recipe values.
            ItemManager.OnItemsRegistered += () =>
            {
                try { SharedRuneItemSetup.HardenAsPermanentTool(_customItem?.ItemDrop?.m_itemData?.m_shared); } catch (Exception e) { MagiaLog.Site("Sowilo.CreateItem#1", e); }
                ApplyRecipeFromConfig();
            };
            // Applies the config to the recipe now if Jotunn has already built it; otherwise the
            // call returns with nothing changed.
            ApplyRecipeFromConfig();
            Log.LogInfo("Dodano przedmiot " + ItemPrefabName + ".");
        }

        /// <summary>
        /// Builds the hand model under a fresh child named attach, which is kept inactive on the
        /// prefab.
        /// </summary>
        private static void AddHandAttach(GameObject prefab)
        {
            Transform old = prefab.transform.Find("attach");
            // DestroyImmediate removes the old child at once, so the Find in ReplaceGroundVisual
            // sees only the new one; a deferred Destroy would still leave it findable.
            if (old != null) UnityEngine.Object.DestroyImmediate(old.gameObject);
            GameObject attach = new GameObject("attach");
            attach.transform.SetParent(prefab.transform, false);
            attach.SetActive(false);
            RuneVisual.BuildItem(attach.transform, 0.32f, "HandItem", 1);
            // The scale is clamped again and read only once, at item creation, so later HandScale
            // changes do not reach the prefab.
            attach.transform.localScale = Vector3.one * Mathf.Clamp(HandScale.Value, 0.05f, 3f);
        }

        /// <summary>
        /// Hides every renderer, particle system and light of the base prefab outside attach, then
        /// adds the rune's own ground model. If attach is missing, everything is hidden.
        /// </summary>
        private static void ReplaceGroundVisual(GameObject prefab)
        {
            Transform keep = prefab.transform.Find("attach");
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                if (keep == null || !r.transform.IsChildOf(keep)) r.enabled = false;
            foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
                if (keep == null || !ps.transform.IsChildOf(keep)) ps.gameObject.SetActive(false);
            foreach (Light l in prefab.GetComponentsInChildren<Light>(true))
                if (keep == null || !l.transform.IsChildOf(keep)) l.enabled = false;
            RuneVisual.BuildItem(prefab.transform, 0.22f, "GroundItem", 1);
        }

        internal void ApplyRecipeFromConfig()
        {
            try
            {
                // Returns quietly while the item or its recipe does not exist yet, which covers
                // setting changes and syncs that arrive before CreateItem.
                Recipe recipe = _customItem?.Recipe?.Recipe;
                if (recipe == null) return;
                var reqs = new List<Piece.Requirement>();
                foreach (var kv in BuildAmountTable())
                {
                    GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(kv.Key);
                    var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                    // An ingredient name with no item prefab in the cache is skipped with a
                    // warning, and the rest of the recipe still applies.
                    if (drop == null) { Log.LogWarning($"Nieznany składnik przepisu: {kv.Key}"); continue; }
                    int[] v = kv.Value;
                    if (v.All(x => x <= 0)) continue;
                    // m_amount is the level 1 amount and m_amountPerLevel the fallback. Register
                    // receives the whole per-level array, so RequirementPatch can supply exact
                    // amounts for each level.
                    var req = new Piece.Requirement { m_resItem = drop, m_amount = v[1], m_amountPerLevel = FallbackPerLevel(v), m_recover = true };
                    MagiaRuniczna.RequirementPatch.Register(req, v);
                    reqs.Add(req);
                }
                // An empty result keeps the previous resources, so the recipe never becomes free.
                if (reqs.Count == 0) { Log.LogWarning("Przepis pusty – pozostawiam poprzedni."); return; }
                recipe.m_resources = reqs.ToArray();
                // The station level never falls below 1, even if the config holds a lower value.
                recipe.m_minStationLevel = Mathf.Max(1, RecipeStationLevel.Value);
                // An empty internal name clears the station; an unknown station keeps the previous
                // one and logs a warning.
                string internalName = CraftingStations.GetInternalName(RecipeStation.Value);
                if (string.IsNullOrEmpty(internalName)) recipe.m_craftingStation = null;
                else
                {
                    GameObject st = PrefabManager.Cache.GetPrefab<GameObject>(internalName);
                    var station = st ? st.GetComponent<CraftingStation>() : null;
                    if (station != null) recipe.m_craftingStation = station;
                    else Log.LogWarning("Nieznana stacja: " + RecipeStation.Value);
                }
            }
            catch (Exception e) { Log.LogWarning("Błąd aktualizacji przepisu: " + e.Message); }
        }
    }
}
