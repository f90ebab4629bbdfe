/*
 * Registers a BepInEx/Jotunn plugin that adds a rune tool item, binds its per-level and global
 * settings, and exposes static lookups that turn a level and a charge fraction into eitr costs,
 * radii, durations, cooldowns and limits. Awake binds all config first, then subscribes to the
 * vanilla-prefab and config-sync events, adds localization, applies the Harmony patches and
 * attaches the caster and VFX components to the plugin object. The static lookups read the arrays
 * that BindConfig fills, so they depend on Awake having run. Recipes are kept as per-level
 * "Item:amount" strings, parsed into one amount table per ingredient and written into the Jotunn
 * recipe when the item is created, when items are registered, when a recipe entry changes and when
 * server config sync arrives. Item creation clones a vanilla prefab, swaps its hand and ground
 * visuals, and strips durability and vanilla attack costs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using MagiaRuniczna;
using HarmonyLib;
namespace RuneOfTiwaz
{
    /// <summary>
    /// RuneOfTiwaz – Pieczęć Tiwaza [Area].
    /// LPM (hold=charge) rzut w celownik (ciężar); naciśnij E w trakcie ładowania,
    /// aby postawić krąg pieczęci (najwyżej 4).
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class RuneOfTiwazPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID is also the Harmony instance id created in Awake.
        /// </summary>
        public const string PluginGUID = "telnoza.runeoftiwaz";
        public const string PluginName = "Rune of Tiwaz";
        public const string PluginVersion = "0.42.218";
        /// <summary>
        /// ItemPrefabName is the custom prefab name and is also matched against an item's drop
        /// prefab in IsRune; ItemToken is the localization key used as the item name.
        /// </summary>
        public const string ItemPrefabName = "RuneOfTiwaz";
        public const string ItemToken = "$item_runeoftiwaz";
        public const string ZonePrefabName = "RuneOfTiwaz_Zone";
        /// <summary>
        /// Vanilla prefab that CustomItem clones to build this item.
        /// </summary>
        public const string BaseItemPrefab = "SurtlingCore";

        /// <summary>
        /// Set in OnVanillaPrefabsAvailable from SealZone.CreatePrefab; stays null if that call
        /// throws, because the exception is only logged.
        /// </summary>
        internal static GameObject ZonePrefab;
        /// <summary>
        /// Assigned at the start of Awake.
        /// </summary>
        internal static RuneOfTiwazPlugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Per-level arrays below are sized MaxLevel + 1 so that the array index equals the level;
        /// slot 0 is never bound and stays null.
        /// </summary>
        public const int MaxLevel = 4;

        /// <summary>
        /// Indexed 1..MaxLevel only; reads go through ClampLevel so a level of 0 or above MaxLevel
        /// never hits the null slot 0 or runs past the end.
        /// </summary>
        internal static ConfigEntry<float>[] DurationMaxL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] CooldownL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] EitrBaseL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] EitrChargeL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] ShotBaseL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] ShotChargeL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] RangeL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] RadiusMaxL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] PoolFullRadiusL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] SlowMaxL = new ConfigEntry<float>[MaxLevel + 1];
        /// <summary>
        /// Read-only wrapper exposing .Value in the same way ConfigEntry does, for numbers that are
        /// not bound to the config file and so cannot be edited or synced.
        /// </summary>
        internal sealed class FixedValue
        {
            internal readonly float Value;
            internal FixedValue(float v) { Value = v; }
        }

        /// <summary>
        /// Filled in BindConfig from MrSpec.Level rather than Config.Bind, so it holds a fixed
        /// value per level.
        /// </summary>
        internal static FixedValue[] BleedDpsL = new FixedValue[MaxLevel + 1];
        /// <summary>
        /// Fixed constants with no config entry behind them.
        /// </summary>
        internal static readonly FixedValue BleedDuration = new FixedValue(12f);
        internal static readonly FixedValue BleedChargeThreshold = new FixedValue(0.95f);
        internal static readonly FixedValue PourBleedPerEitr = new FixedValue(0.18f);
        internal static readonly FixedValue PourBleedCap = new FixedValue(12f);
        internal static ConfigEntry<float>[] SealApplyEitrL = new ConfigEntry<float>[MaxLevel + 1];
        /// <summary>
        /// Bounds for PatchRadiusFor; that method clamps them again and falls back to its own
        /// literals while these are null.
        /// </summary>
        internal static ConfigEntry<float> PatchRadiusMinV2;
        internal static ConfigEntry<float> PatchRadiusMaxV2;
        /// <summary>
        /// Bound through MagiaObjectLimits.BindSingle and clamped again in MaxZonesFor.
        /// </summary>
        internal static ConfigEntry<int> MaxZones;

        /// <summary>
        /// Start radius for charging; RadiusMinFor passes it through
        /// MagiaDesignConstants.MinStartRadius before use.
        /// </summary>
        internal static ConfigEntry<float> RadiusMin;
        internal static ConfigEntry<float> ChargeTime;
        internal static ConfigEntry<bool> WheelSizesCircle;
        internal static ConfigEntry<float> WheelSizeStep;
        internal static ConfigEntry<float> MaxStackDuration;
        internal static ConfigEntry<float> SealRefreshSec;
        internal static ConfigEntry<float> TargetCacheInterval;
        internal static ConfigEntry<float> SaturateEitrPerSec;
        internal static ConfigEntry<float> PourEitrPerSec;

        /// <summary>
        /// One recipe string per level in "Item:amount" form, separated by commas or semicolons;
        /// parsed by BuildAmountTable.
        /// </summary>
        internal static ConfigEntry<string>[] RecipeL = new ConfigEntry<string>[MaxLevel + 1];
        internal static ConfigEntry<string> RecipeStation;
        internal static ConfigEntry<int> RecipeStationLevel;

        internal static ConfigEntry<bool> DispelEnabled;
        internal static ConfigEntry<bool> DispelOwnOnly;
        internal static ConfigEntry<bool> SoundEnabled;
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<bool> UseGameSounds;
        internal static ConfigEntry<KeyCode> AltKey;
        internal static ConfigEntry<float> HandScale;
        internal static ConfigEntry<bool> ShowChargeBar;
        internal static ConfigEntry<bool> ShowAimMarker;
        internal static ConfigEntry<bool> ShowRadiusCircle;
        internal static ConfigEntry<bool> ShowBoundaryOnHover;
        internal static ConfigEntry<float> BoundaryAlpha;
        internal static ConfigEntry<float> BoundaryWidth;
        internal static ConfigEntry<float> GlyphHeight;

        /// <summary>
        /// Null until CreateItem runs; ApplyRecipeFromConfig returns early while it, or its recipe,
        /// is null.
        /// </summary>
        private CustomItem _customItem;
        private Harmony _harmony;

        /// <summary>
        /// Builds a description with an optional value range and the IsAdminOnly flag, which Jotunn
        /// uses to synchronize the entry from the server and lock it for non-admin players.
        /// </summary>
        private static ConfigDescription Admin(string desc, AcceptableValueBase range = null) =>
            new ConfigDescription(desc, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        /// <summary>
        /// Binds every config entry. Per-level defaults come from the local tables, whose slot 0 is
        /// padding so that tw_x[q] is the default for level q.
        /// </summary>
        private void BindConfig()
        {
            float[]
            tw_dur_max = { 0f, 8f, 10f, 12f, 14f }, tw_cd = { 0f, 8f, 7f, 6f, 5f },
            tw_e_base = { 0f, 12f, 16f, 20f, 25f }, tw_e_lpm = { 0f, 28f, 34f, 42f, 50f },
            tw_shot_base = { 0f, 6f, 9f, 12f, 15f }, tw_shot_lpm = { 0f, 9f, 12f, 15f, 15f }, tw_range = { 0f, 25f, 30f, 35f, 40f },
            tw_rmax = { 0f, 5f, 6f, 7f, 8f }, tw_pool_full = { 0f, 80f, 110f, 150f, 200f },
            tw_slowfrac = { 0f, 0.25f, 0.35f, 0.45f, 0.5f }, tw_bleed = { 0f, 1f, 2f, 4f, 6f }, tw_seal_eitr = { 0f, 4f, 3.5f, 3f, 2.5f };
            {
                // Zone limit entry; its binding, key and range handling are left to
                // MagiaObjectLimits.
                MaxZones = MagiaObjectLimits.BindSingle(Config, "1 - Czar AREA (0.34.50)", "MaksKregowV3", MagiaRuniczna.MagiaRuneId.Tiwaz,
                    "kręgów pieczęci Tiwaz (przy przekroczeniu najstarszy znika)", "LimitKregowPoziomV2", new ConfigurationManagerAttributes { IsAdminOnly = true });
                // Binds one entry per level with the level appended to the key, e.g. q = 3 binds
                // "PieczecCzasPoziom3" with default tw_dur_max[3] = 12.
                for (int q = 1; q <= MaxLevel; q++)
                {
                    DurationMaxL[q] = Config.Bind("1 - Czar AREA (0.34.50)", "PieczecCzasPoziom" + q, tw_dur_max[q],
                        Admin($"Czas pieczęci po wejściu (s) – L{q}.", new AcceptableValueRange<float>(2f, 120f)));
                    CooldownL[q] = Config.Bind("1 - Czar AREA (0.34.50)", "OdnowieniePoziom" + q, tw_cd[q],
                        Admin($"Cooldown (s) – L{q}.", new AcceptableValueRange<float>(0f, 120f)));
                    EitrBaseL[q] = Config.Bind("1 - Czar AREA (0.34.50)", "EitrBazowyPoziom" + q, tw_e_base[q],
                        Admin($"Koszt rzutu (baza → pula) – L{q}.", new AcceptableValueRange<float>(0f, 500f)));
                    EitrChargeL[q] = Config.Bind("1 - Czar AREA (0.34.50)", "EitrZaLadowaniePoziom" + q, tw_e_lpm[q],
                        Admin($"Dodatkowy Eitr przy pełnym LPM (większy krąg) – L{q}.", new AcceptableValueRange<float>(0f, 500f)));
                    ShotBaseL[q] = Config.Bind("1 - Czar AREA (0.34.50)", "EitrPociskuBazowyV2Poziom" + q, tw_shot_base[q],
                        Admin("0.36.59: eitr pocisku ciężaru bez ładowania. 3 eitru to 1 sekunda ciężaru. Krąg zostaje przy starym koszcie.", new AcceptableValueRange<float>(0f, 200f)));
                    ShotChargeL[q] = Config.Bind("1 - Czar AREA (0.34.50)", "EitrPociskuLadowanieV2Poziom" + q, tw_shot_lpm[q],
                        Admin("0.36.59: dodatkowy eitr pocisku ciężaru przy pełnym trzymaniu.", new AcceptableValueRange<float>(0f, 200f)));
                    RangeL[q] = Config.Bind("1 - Czar AREA (0.34.50)", "ZasiegCelowaniaPoziom" + q, tw_range[q], Admin($"Zasięg celowania (m) – L{q}.", new AcceptableValueRange<float>(5f, 80f)));
                    RadiusMaxL[q] = Config.Bind("1 - Czar AREA (0.34.50)", "PromienMaxPoziom" + q, tw_rmax[q], Admin($"Maks. promień kręgu L{q} (LPM min→max).", new AcceptableValueRange<float>(2f, 20f)));
                    PoolFullRadiusL[q] = Config.Bind("1 - Czar AREA (0.34.50)", "PulaPelnegoZasieguPoziom" + q, tw_pool_full[q], Admin($"Pula eitru „pełna” (HUD) L{q}.", new AcceptableValueRange<float>(10f, 2000f)));
                    SlowMaxL[q] = Config.Bind("1 - Czar AREA (0.34.50)", "CiezarPoziom" + q, tw_slowfrac[q], Admin($"Spowolnienie ruchu w pieczęci (0.5 = −50%) – L{q}.", new AcceptableValueRange<float>(0f, 0.9f)));
                    // Not a config entry: the per-level bleed value comes from MrSpec.Level with
                    // tw_bleed[q] passed as the default, and is frozen in a FixedValue.
                    BleedDpsL[q] = new FixedValue(MagiaRuniczna.Core.MrSpec.Level("tiwaz_krwawienie.staly", q, tw_bleed[q]));
                    SealApplyEitrL[q] = Config.Bind("1 - Czar AREA (0.34.50)", "EitrNaPieczecPoziom" + q, tw_seal_eitr[q], Admin($"Koszt eitru z puli za nałożenie/odświeżenie pieczęci – L{q}.", new AcceptableValueRange<float>(0f, 50f)));
                }
                PatchRadiusMinV2 = Config.Bind("1 - Czar AREA (0.34.50)", "PromienPietnaV2Min", 0.6f, Admin("0.36.64: pieczęć na ziemi po krótkim pocisku, w metrach.", new AcceptableValueRange<float>(0.3f, 2f)));
                PatchRadiusMaxV2 = Config.Bind("1 - Czar AREA (0.34.50)", "PromienPietnaV2Max", 1.4f, Admin("0.36.64: pieczęć na ziemi po pełnym pocisku, w metrach.", new AcceptableValueRange<float>(0.4f, 2.5f)));
                RadiusMin = Config.Bind("1 - Czar AREA (0.34.50)", "PromienMinimalnyMetry", 1f, Admin("Start LPM (m); rośnie do Max z ładunkiem.", new AcceptableValueRange<float>(1f, 10f)));
                ChargeTime = Config.Bind("1 - Czar AREA (0.34.50)", "CzasPelnegoLadowaniaSekundy", 2.5f, Admin("Ile sekund trzymać LPM do pełnego naładowania (max promień).", new AcceptableValueRange<float>(0.1f, 10f)));
                // Unlike the surrounding entries, these two wheel settings are bound without
                // Admin, so they are not marked admin-only.
                WheelSizesCircle = Config.Bind("1 - Czar AREA (0.34.50)", "KolkoMyszyZmieniaWielkoscKregu", true, "0.35.87: podczas ładowania kółko myszy ustawia wielkość kręgu (w górę większy, w dół mniejszy) i krąg przestaje rosnąć sam. Koszt eitru zależy od wielkości.");
                WheelSizeStep = Config.Bind("1 - Czar AREA (0.34.50)", "KolkoMyszyKrokWielkosci", 0.1f, new ConfigDescription("0.35.87: o jaką część zakresu (od najmniejszego do największego kręgu) zmienia się wielkość przy jednym ząbku kółka.", new AcceptableValueRange<float>(0.02f, 0.5f)));
                MaxStackDuration = Config.Bind("1 - Czar AREA (0.34.50)", "TiwazMaxCzasStackV1", 40f, Admin("Maks. łączny czas pieczęci (s).", new AcceptableValueRange<float>(8f, 120f)));
                SealRefreshSec = Config.Bind("1 - Czar AREA (0.34.50)", "OdswiezPieczecSekundy", 4f, Admin("Jak często odświeżać pieczęć wrogowi stojącemu w kręgu (s).", new AcceptableValueRange<float>(1f, 20f)));
                TargetCacheInterval = Config.Bind("1 - Czar AREA (0.34.50)", "CacheCelowSekundy", 0.45f, Admin("Skan wejścia do kręgu (s).", new AcceptableValueRange<float>(0.2f, 2f)));
                SaturateEitrPerSec = Config.Bind("1 - Czar AREA (0.34.50)", "EitrWlewuNaGlyphNaSekunde", 20f, Admin("Eitr/s przy E na glifie kręgu (pula).", new AcceptableValueRange<float>(1f, 200f)));
                PourEitrPerSec = Config.Bind("1 - Czar AREA (0.34.50)", "TiwazWlewEitrNaSekundeV1", 5f, Admin("Tempo wlewu E w pieczęć na wrogu (eitr/s). Od 0.40.589 wlew w pieczęć na wrogu jest wyłączony – wartość czeka na ewentualny nowy efekt.", new AcceptableValueRange<float>(1f, 30f)));

                RecipeStation = Config.Bind("2 - Przepis (synchronizowane z serwera)", "Stacja", "piece_workbench", Admin("Stacja (domyślnie warsztat — brąz L1)."));
                RecipeStationLevel = Config.Bind("2 - Przepis (synchronizowane z serwera)", "PoziomStacjiBazowy", 1, Admin("Poziom stacji do wytworzenia (L1).", new AcceptableValueRange<int>(1, 10)));
                // Slot 0 is an empty padding entry so that tiwazDefault[q] matches level q.
                string[] tiwazDefault = { "", "Bronze:3,Wood:8,LeatherScraps:4", "Iron:4,LeatherScraps:6", "Silver:4,WolfFang:4", "BlackMetal:5,Needle:4" };
                for (int q = 1; q <= MaxLevel; q++)
                {
                    RecipeL[q] = Config.Bind("2 - Przepis (synchronizowane z serwera)", "PrzepisV2Poziom" + q, tiwazDefault[q],
                        Admin($"Przepis L{q} (Item:ile). L1: workbench (brąz)."));
                    // Any edit to a recipe string re-parses all levels and rewrites the whole
                    // recipe, not just the changed level.
                    RecipeL[q].SettingChanged += (s, e) => ApplyRecipeFromConfig();
                }
                // Dispel settings are admin-only like the spell tuning above.
                DispelEnabled = Config.Bind("3 - Gaszenie", "GaszenieWlaczone", true, Admin("PPM gasi krąg."));
                DispelOwnOnly = Config.Bind("3 - Gaszenie", "TylkoWlasne", true, Admin("Tylko własne kręgi."));
                // The UI and sound entries are bound without Admin, so they remain local to each
                // client.
                ShowChargeBar = Config.Bind("4 - UI / dźwięk (lokalne)", "PokazPierascienLadowania", true, "Pierścień ładowania przy celowniku.");
                ShowAimMarker = Config.Bind("4 - UI / dźwięk (lokalne)", "PokazCelownik", true, "Znacznik celu na ziemi.");
                ShowRadiusCircle = Config.Bind("4 - UI / dźwięk (lokalne)", "PokazPromienNaPowierzchni", true, "Okrąg przy ładowaniu.");
                ShowBoundaryOnHover = Config.Bind("4 - UI / dźwięk (lokalne)", "PokazGraniceNaNajechanie", true, "Granica przy hover.");
                BoundaryAlpha = Config.Bind("4 - UI / dźwięk (lokalne)", "GranicaPrzezroczystosc", 0.55f, new ConfigDescription("Alpha granicy.", new AcceptableValueRange<float>(0.05f, 1f)));
                BoundaryWidth = Config.Bind("4 - UI / dźwięk (lokalne)", "GranicaGrubosc", 0.08f, new ConfigDescription("Grubość granicy.", new AcceptableValueRange<float>(0.01f, 0.3f)));
                GlyphHeight = Config.Bind("4 - UI / dźwięk (lokalne)", "WysokoscGlifuMetry", 1.15f, new ConfigDescription("Wysokość glifu.", new AcceptableValueRange<float>(0.3f, 3f)));
                SoundEnabled = Config.Bind("4 - UI / dźwięk (lokalne)", "Dzwieki", true, "Dźwięki rzutu.");
                SoundVolume = Config.Bind("4 - UI / dźwięk (lokalne)", "Glosnosc", 0.55f, new ConfigDescription("Głośność dźwięków.", new AcceptableValueRange<float>(0f, 1.5f)));
                UseGameSounds = Config.Bind("4 - UI / dźwięk (lokalne)", "UzywajDzwiekowGry", true, "Preferuj vanilla clipy magiczne.");
                AltKey = Config.Bind("4 - UI / dźwięk (lokalne)", "KlawiszAlternatywny", KeyCode.None, "Dodatkowy klawisz ładowania (obok LPM).");
                HandScale = Config.Bind("4 - UI / dźwięk (lokalne)", "SkalaWDloni", 1f, new ConfigDescription("Skala modelu w dłoni.", new AcceptableValueRange<float>(0.05f, 3f)));
            }

        }

        /// <summary>
        /// Binds config before anything that reads the static entries, then wires events,
        /// localization, patches and components.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            BindConfig();
            // Item and zone creation wait for this event because they need vanilla prefabs to
            // clone and look up.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
            // After a server sync the admin-only recipe values may have changed, so the recipe is
            // rebuilt from them.
            SynchronizationManager.OnConfigurationSynchronized += (s, e) =>
            {
                Log.LogInfo("Konfiguracja zsynchronizowana z serwerem – aktualizuję przepis.");
                ApplyRecipeFromConfig();
            };
            AddLocalizations();
            // Each patch helper receives the same Harmony instance and applies itself; their
            // failure handling is inside those helpers.
            _harmony = new Harmony(PluginGUID);
            TooltipPatch.TryApply(_harmony);
            ControlsPatch.TryApply(_harmony);
            SealDamagePatch.TryApply(_harmony);
            TiwazStripPatch.TryApply(_harmony);
            MagiaRuniczna.RequirementPatch.TryApply(_harmony);
            TiwazWheelBlock.TryApply(_harmony);
            // The caster and VFX behaviours live on the plugin's own GameObject.
            gameObject.AddComponent<RuneCaster>();
            gameObject.AddComponent<TiwazSealVfx>();
            Log.LogInfo($"Rune of Tiwaz {PluginVersion} załadowany.");
        }

        /// <summary>
        /// Clamps to 1..MaxLevel first (0 becomes 1, 7 becomes 4), then passes the result through
        /// MagiaEnergyLevel.Clamp with MaxLevel as the cap; the result is used directly as an array
        /// index.
        /// </summary>
        public static int ClampLevel(int q) => MagiaRuniczna.MagiaEnergyLevel.Clamp(q < 1 ? 1 : (q > MaxLevel ? MaxLevel : q), MaxLevel);
        public static float DurationMaxFor(int level) => DurationMaxL[ClampLevel(level)].Value;
        /// <summary>
        /// Starts from the per-level maximum and scales it by the belt multiplier; e.g. level 3
        /// with the default 12 s and a multiplier of 1.5 gives 18 s. If the multiplier call throws,
        /// the error is logged and the unscaled value is returned.
        /// </summary>
        public static float DurationFor(int level, float charge)
        {
            float v = DurationMaxFor(level);
            try { v *= MagiaRuniczna.MagiaBeltPas684.TiwazSealTtlMul(); }
            catch (Exception exception) { MagiaRuniczna.MagiaLog.Site("Tiwaz.SealPas", exception); }
            return v;
        }
        public static float SlowMaxFor(int level) => SlowMaxL[ClampLevel(level)].Value;
        public static float SlowFor(int level, float charge) => SlowMaxFor(level);
        /// <summary>
        /// Base cost plus the charge part scaled by charge clamped to 0..1; with level 2 defaults
        /// and charge 0.5 this is 16 + 34 × 0.5 = 33, and any charge above 1 costs 16 + 34 = 50.
        /// </summary>
        public static float EitrCostFor(int level, float charge)
        {
            int l = ClampLevel(level);
            return EitrBaseL[l].Value + EitrChargeL[l].Value * Mathf.Clamp01(charge);
        }
        public static float EitrBaseFor(int level) => EitrBaseL[ClampLevel(level)].Value;
        public static float EitrChargeFor(int level) => EitrChargeL[ClampLevel(level)].Value;

        /// <summary>
        /// Falls back to 6 when the entry was never bound and floors negative values at 0;
        /// ShotChargeFor does the same with a fallback of 9.
        /// </summary>
        public static float ShotBaseFor(int level) => ShotBaseL[ClampLevel(level)] == null ? 6f : Mathf.Max(0f, ShotBaseL[ClampLevel(level)].Value);
        public static float ShotChargeFor(int level) => ShotChargeL[ClampLevel(level)] == null ? 9f : Mathf.Max(0f, ShotChargeL[ClampLevel(level)].Value);
        /// <summary>
        /// Charge is floored at 0 but not capped at 1 here; with level 1 defaults, charge 0 costs 6
        /// and charge 1 costs 6 + 9 = 15.
        /// </summary>
        public static float ShotCostFor(int level, float charge)
            => ShotBaseFor(level) + ShotChargeFor(level) * Mathf.Max(0f, charge);

        /// <summary>
        /// Lerps between the configured min and max patch radius by charge, then applies the belt
        /// multiplier; with defaults and charge 0.5, lerp(0.6, 1.4, 0.5) = 1.0 m before the
        /// multiplier.
        /// </summary>
        public static float PatchRadiusFor(float charge)
        {
            float min = PatchRadiusMinV2 != null ? PatchRadiusMinV2.Value : 0.6f;
            float max = PatchRadiusMaxV2 != null ? PatchRadiusMaxV2.Value : 1.4f;
            min = Mathf.Clamp(min, 0.3f, 2f);
            // Max is clamped to at least min, so the lerp never runs backwards even if the config
            // sets max below min.
            max = Mathf.Clamp(max, min, 2.5f);
            float r = Mathf.Lerp(min, max, Mathf.Clamp01(charge));
            // If the multiplier throws, the error is logged and the unscaled radius is kept.
            try { r *= MagiaRuniczna.MagiaBeltTT.PatchMul(); }
            catch (Exception exception) { MagiaRuniczna.MagiaLog.Site("Tiwaz.PatchPas", exception); }
            return r;
        }
        /// <summary>
        /// The configured cooldown is passed through MagiaBookItem.CapCooldown before it is
        /// returned.
        /// </summary>
        public static float CooldownFor(int level) => MagiaRuniczna.MagiaBookItem.CapCooldown(CooldownL[ClampLevel(level)].Value);
        public static float RangeFor(int level) => RangeL[ClampLevel(level)].Value;

        /// <summary>
        /// Literal table indexed by level clamped to 1..MaxLevel, so slot 0 is never read; level 9
        /// reads the level 4 value of 20.
        /// </summary>
        internal static float WorldDamage(int level) => new[] { 0f, 8f, 12f, 16f, 20f }[Mathf.Clamp(level, 1, MaxLevel)];
        /// <summary>
        /// Non-shot hits keep a multiplier of 1; shots add the charge, e.g. charge 0.8 gives 1.8,
        /// and a negative charge is treated as 0.
        /// </summary>
        internal static float ShotBleedMul(bool shot, float charge)
        {
            if (!shot) return 1f;
            return 1f + Mathf.Max(0f, charge);
        }
        public static float BleedDpsFor(int level) => BleedDpsL[ClampLevel(level)].Value;
        /// <summary>
        /// Builds the bleed rule on the first call and caches it in s_bleedRule, then hands level,
        /// per-level bleed value, max HP and the boss flag to MrDamage.Total.
        /// </summary>
        public static float BleedTotal(int level, float maxHp, bool boss)
            => MagiaRuniczna.Core.MrDamage.Total(s_bleedRule ?? (s_bleedRule = MagiaRuniczna.Core.MrDamage.Rule("tiwaz_krwawienie")), ClampLevel(level), BleedDpsFor(level), maxHp, boss);
        /// <summary>
        /// Null until the first BleedTotal call fills it.
        /// </summary>
        private static MagiaRuniczna.Core.MrScaleRule s_bleedRule;
        internal static float BleedTotalFor(int level, Character ch, bool boss) => 0f;
        public static float SealApplyEitrFor(int level) => SealApplyEitrL[ClampLevel(level)].Value;
        /// <summary>
        /// A null MaxZones entry becomes 0 before MagiaObjectLimits.Clamp combines it with the
        /// rune's default limit.
        /// </summary>
        public static int MaxZonesFor(int level) => MagiaObjectLimits.Clamp(MaxZones != null ? MaxZones.Value : 0, MagiaObjectLimits.Default(MagiaRuneId.Tiwaz));
        /// <summary>
        /// Returns the same limit as MaxZonesFor.
        /// </summary>
        public static int MaxSealsFor(int level) => MaxZonesFor(level);
        public static float RadiusMinFor() => MagiaDesignConstants.MinStartRadius(RadiusMin.Value);
        /// <summary>
        /// The per-level max radius goes through MagiaHandLimits.PillarR and is then raised to at
        /// least RadiusMinFor, so RadiusForCharge never lerps from a larger value down to a smaller
        /// one.
        /// </summary>
        public static float RadiusMaxFor(int l) => Mathf.Max(RadiusMinFor(), MagiaHandLimits.PillarR(MagiaRuneId.Tiwaz, l, RadiusMaxL[ClampLevel(l)].Value));
        /// <summary>
        /// Floored at 1 so the full-pool value is never zero or negative.
        /// </summary>
        public static float PoolForFullRadius(int l) => Mathf.Max(1f, PoolFullRadiusL[ClampLevel(l)].Value);
        /// <summary>
        /// Linear in charge clamped to 0..1; with a min of 1 m and a max of 5 m, charge 0.5 gives 3
        /// m.
        /// </summary>
        public static float RadiusForCharge(int level, float charge) => Mathf.Lerp(RadiusMinFor(), RadiusMaxFor(level), Mathf.Clamp01(charge));

        /// <summary>
        /// Checks, in order: a book acting as this rune, the exact item token, any name containing
        /// the rune id, and finally the drop prefab name; the first match returns true.
        /// </summary>
        public static bool IsRune(ItemDrop.ItemData item)
        {
            // The book check runs before the null check, so it also sees a null item.
            if (MagiaRuniczna.MagiaBookAccess.IsBookActingAs(MagiaRuniczna.MagiaRuneId.Tiwaz, item)) return true;
            if (item?.m_shared == null) return false;
            // A null name is treated as empty so the comparisons below cannot throw.
            string n = item.m_shared.m_name ?? "";
            if (string.Equals(n, ItemToken, StringComparison.OrdinalIgnoreCase)) return true;
            // Case-insensitive substring match, so names with other prefixes or suffixes around
            // the rune id also count.
            if (n.IndexOf("runeoftiwaz", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // Reading the drop prefab is wrapped so that an exception is logged and the item is
            // treated as not matching.
            try
            {
                GameObject dp = item.m_dropPrefab;
                if (dp != null && string.Equals(dp.name, ItemPrefabName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch (Exception exception) { MagiaRuniczna.MagiaLog.Site("Plugin.IsRune#1", exception); }
            return false;
        }
        /// <summary>
        /// Unsubscribes first so the setup runs only once; each step has its own try so a failure
        /// in one still lets the others run.
        /// </summary>
        private void OnVanillaPrefabsAvailable()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            try { CreateItem(); }
            catch (Exception e) { Log.LogError("Nie udało się utworzyć przedmiotu: " + e); }
            try { ZonePrefab = SealZone.CreatePrefab(); }
            catch (Exception e) { Log.LogError("Prefab strefy Tiwaz: " + e); }
            try { LoadIcon(); TiwazSeal.Register(); }
            catch (Exception e) { Log.LogError("SE Tiwaz: " + e); }
        }

        /// <summary>
        /// Builds the item config from the recipe table, clones the base prefab, reshapes its
        /// shared data and visuals, registers it and then applies the recipe.
        /// </summary>
        private void CreateItem()
        {
            // An ingredient is kept if it has a level 1 amount or a per-level amount. For example,
            // Bronze listed only at level 1 with 3 gives amount 3 and per-level 0, while Iron
            // listed only at level 2 with 4 gives amount 0 and per-level 4.
            ItemConfig cfg = new ItemConfig
            {
                Name = ItemToken,
                Description = "$item_runeoftiwaz_desc",
                CraftingStation = RecipeStation.Value,
                MinStationLevel = RecipeStationLevel.Value,
                Requirements = BuildAmountTable().Where(kv => kv.Value[1] > 0 || FallbackPerLevel(kv.Value) > 0)
                    .Select(kv => new RequirementConfig(kv.Key, kv.Value[1], FallbackPerLevel(kv.Value), true)).ToArray(),
                Amount = 1,
                Weight = 0.4f,
                StackSize = 1
            };
            Sprite sp = LoadIcon();
            if (sp != null) cfg.Icon = sp;
            // The custom item is a clone of BaseItemPrefab configured with cfg; its shared data is
            // edited in place below.
            _customItem = new CustomItem(ItemPrefabName, BaseItemPrefab, cfg);

            ItemDrop.ItemData.SharedData sh = _customItem.ItemDrop.m_itemData.m_shared;
            // 0.33.3: w dłoni (attach child, FULL VFX); 0.33.4: na ziemi tylko Rune mesh (pole+świece hidden).
            // 0.33.27: brak wbudowanego buildu — w dolnym pasku tylko magiczny build; brak durability/reparacji (stała jak runy pieczęci).
            sh.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            // With attach override None, the held model does not inherit the base prefab's attach
            // type.
            sh.m_attachOverride = ItemDrop.ItemData.ItemType.None;
            sh.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
            // Clearing build pieces removes any build menu the base item brought along.
            sh.m_buildPieces = null;
            sh.m_equipStatusEffect = null;
            sh.m_setStatusEffect = null;
            // Celownik bez vanilla attack stamina/eitr i bez consume item.
            if (sh.m_attack != null) { sh.m_attack.m_attackStamina = 0f; sh.m_attack.m_attackEitr = 0f; sh.m_attack.m_consumeItem = false; }
            if (sh.m_secondaryAttack != null) { sh.m_secondaryAttack.m_attackStamina = 0f; sh.m_secondaryAttack.m_attackEitr = 0f; sh.m_secondaryAttack.m_consumeItem = false; }

            // AddHandAttach must run before ReplaceGroundVisual: the ground step finds the new
            // "attach" child and leaves everything under it enabled.
            try { AddHandAttach(_customItem.ItemPrefab); }
            catch (Exception e) { Log.LogWarning("Model w dłoni pominięty: " + e.Message); }
            try { ReplaceGroundVisual(_customItem.ItemPrefab); }
            catch (Exception e) { Log.LogWarning("Model na ziemi pominięty: " + e.Message); }

            // 0.33.27: bez „Build” w dolnym pasku, tylko magiczny L1–L4; bez durability/repair (stała).
            sh.m_maxQuality = MaxLevel; sh.m_maxStackSize = 1;
            // Durability is turned off and the current durability is set to the maximum below, so
            // the item never wears or breaks.
            sh.m_useDurability = false; sh.m_destroyBroken = false;
            sh.m_durabilityDrain = 0f; sh.m_useDurabilityDrain = 0f; sh.m_durabilityPerLevel = 0f;
            sh.m_maxDurability = 100f; sh.m_canBeReparied = false;
            _customItem.ItemDrop.m_autoDestroy = false;
            _customItem.ItemDrop.m_itemData.m_durability = sh.m_maxDurability;
            sh.m_value = 0; sh.m_teleportable = true; sh.m_questItem = false;
            // Applied here, again right after AddItem, and again on each OnItemsRegistered event,
            // so the same hardening is reapplied at each of those stages.
            MagiaRuniczna.SharedRuneItemSetup.HardenAsPermanentTool(sh);
            try
            {
                // 0.34.77: sam glif (tło ramki wycięte) + niebiesko-granatowa ramka → niebieski glif w każdej jakości.
                MagiaRuniczna.SharedRuneItemSetup.ApplyQualityIcons(sh, RuneVisual.GlyphTexture(), RuneVisual.InventoryGlyphTint);
                // Icon count is read only for the log line.
                int nIcons = sh.m_icons == null ? 0 : sh.m_icons.Length;
                Log.LogInfo($"Tiwaz ikony L1–L4: m_icons={nIcons} (InventoryGlyphTint, tip↑)");
            }
            catch (Exception e) { Log.LogWarning("Ikony jakości pominięte: " + e.Message); }

            // Hands the configured item to Jotunn's ItemManager.
            ItemManager.Instance.AddItem(_customItem);
            MagiaRuniczna.SharedRuneItemSetup.HardenAsPermanentTool(_customItem.ItemDrop.m_itemData.m_shared);
            // A failure while hardening is logged and does not stop the recipe from being
            // reapplied in the same handler.
            ItemManager.OnItemsRegistered += () => { try { MagiaRuniczna.SharedRuneItemSetup.HardenAsPermanentTool(this._customItem?.ItemDrop?.m_itemData?.m_shared); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("Plugin.CreateItem#1", e); } ApplyRecipeFromConfig(); };
            // If Jotunn has not yet created the Recipe, this call returns early and the
            // OnItemsRegistered handler applies the recipe later.
            ApplyRecipeFromConfig();
            Log.LogInfo("Dodano przedmiot RuneOfTiwaz.");
        }

        /// <summary>
        /// Replaces any existing "attach" child with a new, inactive one that holds the built rune
        /// model scaled by HandScale.
        /// </summary>
        private static void AddHandAttach(GameObject prefab)
        {
            Transform old = prefab.transform.Find("attach");
            if (old != null) UnityEngine.Object.DestroyImmediate(old.gameObject);
            GameObject att = new GameObject("attach");
            att.transform.SetParent(prefab.transform, false);
            att.SetActive(false);
            RuneVisual.BuildItem(att.transform, 0.32f, "HandItem", 1);
            // HandScale is clamped to the same 0.05–3 range its config entry declares.
            att.transform.localScale = Vector3.one * Mathf.Clamp(HandScale.Value, 0.05f, 3f);
        }

        /// <summary>
        /// Hides every renderer, particle system and light on the prefab except those under
        /// "attach", then builds the ground model on the root.
        /// </summary>
        private static void ReplaceGroundVisual(GameObject prefab)
        {
            Transform att = prefab.transform.Find("attach");
            foreach (Renderer mr in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (att != null && mr.transform.IsChildOf(att)) continue;
                mr.enabled = false;
            }
            foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (att != null && ps.transform.IsChildOf(att)) continue;
                ps.gameObject.SetActive(false);
            }
            foreach (Light l in prefab.GetComponentsInChildren<Light>(true))
            {
                if (att != null && l.transform.IsChildOf(att)) continue;
                l.enabled = false;
            }
            // Built after the loops, so this model's renderers are not disabled by them.
            RuneVisual.BuildItem(prefab.transform, 0.22f, "GroundItem", 1);
        }

        /// <summary>
        /// Parses every level's recipe string into item name → amounts by level. For example,
        /// "Bronze:3,Wood:8" at level 1 gives Bronze[1] = 3 and Wood[1] = 8. Keys ignore case, so
        /// "iron" and "Iron" merge; a repeated item within one level keeps the last amount.
        /// </summary>
        private Dictionary<string, int[]> BuildAmountTable()
        {
            Dictionary<string, int[]> t = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            for (int q = 1; q <= MaxLevel; q++)
            {
                // A null recipe string is treated as empty, and empty pieces between separators
                // are dropped.
                foreach (string pair in (RecipeL[q].Value ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] kv = pair.Trim().Split(':');
                    // Pieces without a colon are skipped, and anything after a second colon is
                    // ignored.
                    if (kv.Length < 2) continue;
                    string item = kv[0].Trim();
                    // Non-numeric, zero and negative amounts are skipped, so a level that lists an
                    // item with 0 leaves that slot at 0.
                    if (!int.TryParse(kv[1].Trim(), out int a) || a <= 0) continue;
                    if (!t.TryGetValue(item, out int[] arr)) { arr = new int[MaxLevel + 1]; t[item] = arr; }
                    arr[q] = a;
                }
            }
            return t;
        }

        /// <summary>0.33.7: Jotunn m_amountPerLevel — używaj pierwszego niezerowego od L2, nie ostatniego poziomu.</summary>
        private static int FallbackPerLevel(int[] a) { for (int q = 2; q <= MaxLevel; q++) if (a[q] > 0) return a[q]; return 0; }

        /// <summary>
        /// Rebuilds the live recipe's resources and station from config. Unknown items are logged
        /// and skipped, and any exception is logged as a warning so that a bad config does not stop
        /// the caller.
        /// </summary>
        internal void ApplyRecipeFromConfig()
        {
            try
            {
                Recipe recipe = _customItem?.Recipe?.Recipe;
                if (recipe == null) return;
                List<Piece.Requirement> reqs = new List<Piece.Requirement>();
                foreach (KeyValuePair<string, int[]> kv in BuildAmountTable())
                {
                    // Ingredients are resolved by prefab name through Jotunn's prefab cache and
                    // must carry an ItemDrop.
                    GameObject go = PrefabManager.Cache.GetPrefab<GameObject>(kv.Key);
                    ItemDrop id = go ? go.GetComponent<ItemDrop>() : null;
                    if (id == null) { Log.LogWarning("Nieznany składnik przepisu: " + kv.Key); continue; }
                    int[] amounts = kv.Value;
                    if (amounts.All(x => x <= 0)) continue;
                    // Jotunn's single per-level amount cannot hold a separate amount for each
                    // level, so it takes the first non-zero amount from level 2 up, while the base
                    // amount is the level 1 value.
                    Piece.Requirement req = new Piece.Requirement { m_resItem = id, m_amount = amounts[1], m_amountPerLevel = FallbackPerLevel(amounts), m_recover = true };
                    reqs.Add(req);
                    // When the requirement patch is active, the full amount table for each level
                    // is registered against this requirement.
                    if (MagiaRuniczna.RequirementPatch.Active)
                    {
                        int[] per = new int[MaxLevel + 1];
                        for (int q = 1; q <= MaxLevel; q++) per[q] = amounts[q];
                        MagiaRuniczna.RequirementPatch.Register(req, per);
                    }
                }
                // Replaces the whole resource array, so ingredients removed from the config
                // disappear from the recipe.
                recipe.m_resources = reqs.ToArray();
                // An empty internal name clears the station requirement; an unknown station keeps
                // the current one and only logs a warning.
                string stationInternal = CraftingStations.GetInternalName(RecipeStation.Value);
                if (string.IsNullOrEmpty(stationInternal)) recipe.m_craftingStation = null;
                else
                {
                    GameObject sp = PrefabManager.Cache.GetPrefab<GameObject>(stationInternal);
                    CraftingStation cs = sp ? sp.GetComponent<CraftingStation>() : null;
                    if (cs != null) recipe.m_craftingStation = cs; else Log.LogWarning("Nieznana stacja: " + RecipeStation.Value);
                }
                recipe.m_minStationLevel = RecipeStationLevel.Value;
            }
            catch (Exception e) { Log.LogWarning("Przepis: " + e.Message); }
        }

        /// <summary>
        /// Loads the embedded PNG and returns a sprite covering the whole texture with a centered
        /// pivot, or null if the resource is missing, LoadImage cannot be found or decoding fails.
        /// </summary>
        private static Sprite LoadIcon()
        {
            try
            {
                using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream("RuneOfTiwaz.icon.png"))
                {
                    if (st == null) return null;
                    byte[] data = new byte[st.Length]; st.Read(data, 0, data.Length);
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { filterMode = FilterMode.Trilinear, wrapMode = TextureWrapMode.Clamp, anisoLevel = 4 };
                    // ImageConversion.LoadImage(Texture2D, byte[]) is looked up by reflection and
                    // invoked; its bool result decides whether a sprite is made.
                    MethodInfo m = typeof(ImageConversion).GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Texture2D), typeof(byte[]) }, null);
                    if (m == null || !(bool)m.Invoke(null, new object[] { tex, data })) return null;
                    tex.name = "RoE_icon";
                    return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
            }
            catch (Exception exception) { MagiaRuniczna.MagiaLog.Site("Plugin.L484", exception); return null; }
        }

        /// <summary>
        /// Registers the same texts under both Polish and English, so English players see the
        /// Polish strings.
        /// </summary>
        private void AddLocalizations()
        {
            Dictionary<string, string> tokens = new Dictionary<string, string>
            {
                { "item_runeoftiwaz", "Runa Wojny (Tiwaz)" },
                { "item_runeoftiwaz_desc", "Tiwaz – wojna. Lewy przycisk myszy ładuj i puść: pocisk ciężaru w celownik (spowalnia; rani też drzewa, skały, budowle bez twórcy i gniazda, nigdy budowli graczy). Naciśnij E w trakcie ładowania, aby postawić krąg pieczęci (najwyżej 4 kręgi): wróg wchodzący w krąg dostaje pieczęć: ciężar, zdarty pancerz (obrażenia fizyczne +15%) i odporności o stopień niżej. E na glifie wlewa eitr do puli. Prawy przycisk myszy na glifie gasi krąg." },
                { "se_runeoftiwaz", "Pieczęć Tiwaz" },
                { "se_runeoftiwaz_tooltip", "Spowolnienie ruchu (ciężar runy wojny)." },
            };
            // Holds Jotunn's localization instance; both languages are added through it.
            var pl = LocalizationManager.Instance.GetLocalization();
            string plLang = "Polish";
            pl.AddTranslation(ref plLang, tokens);
            string enLang = "English";
            // English receives its own copy of the dictionary rather than the same instance.
            pl.AddTranslation(ref enLang, new Dictionary<string, string>(tokens));
        }
    }
}
