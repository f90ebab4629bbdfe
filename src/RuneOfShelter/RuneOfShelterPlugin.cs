/*
 * Registers a four-level, one-handed tool item for the shelter rune and exposes the per-level
 * numbers the casting, bubble and shell code read. Awake binds every config entry first, then
 * hooks prefab and sync events, applies the Harmony patches and attaches the RuneCaster component.
 * Once vanilla prefabs exist, a single handler builds the item, the bubble prefab and the status
 * effect. The static getters clamp any level into 1..MaxLevel before indexing the per-level config
 * arrays, so callers may pass raw item quality. The crafting recipe is rebuilt from
 * comma-separated config strings whenever a recipe entry changes, a server sync lands or items are
 * registered.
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

namespace RuneOfShelter
{
    /// <summary>
    /// Othala (schronienie): trzymany LPM = osłona na graczu; E w trakcie ładowania = bańka (sucho, ciepło,
    /// komfort, odnawianie sił, ciosy wrogów zatrzymują się na niej). Patrząc na glif: E odnawia czas, PPM łamie.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class RuneOfShelterPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "telnoza.runeofshelter";
        public const string PluginName = "Rune of Shelter";
        public const string PluginVersion = "0.42.218";

        public const string ItemPrefabName = "RuneOfShelter";
        public const string ItemToken = "$item_runeofshelter";
        public const string BaseItemPrefab = "SurtlingCore";
        /// <summary>
        /// Every per-level array below has MaxLevel + 1 slots, and slot 0 is left empty. The
        /// default tables in BindConfig hold exactly five entries, so raising MaxLevel also means
        /// lengthening each of them; otherwise the binding loops index past their end.
        /// </summary>
        public const int MaxLevel = 4;

        internal static RuneOfShelterPlugin Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// Stays null until OnVanillaPrefabsAvailable runs, and also stays null if
        /// ShelterZone.CreatePrefab throws there.
        /// </summary>
        internal static GameObject ZonePrefab;

        /// <summary>
        /// Only indices 1..MaxLevel are bound. BuildAmountTable reads each of them, and each one
        /// has a SettingChanged hook that rebuilds the recipe.
        /// </summary>
        internal static ConfigEntry<string>[] RecipeL = new ConfigEntry<string>[MaxLevel + 1];
        internal static ConfigEntry<int> MaxZonesPerPlayer;
        internal static ConfigEntry<float> ChargeTime;
        internal static ConfigEntry<bool> WheelSizesCircle;
        internal static ConfigEntry<float> WheelSizeStep;
        internal static ConfigEntry<float> ExtendEitrPerSec;
        internal static ConfigEntry<float> ExtendCostMulV3;
        internal static ConfigEntry<bool> DryEnabled;
        internal static ConfigEntry<bool> ComfortEnabled;
        internal static ConfigEntry<float> ComfortLinger;
        internal static ConfigEntry<bool> RegenEnabled;
        internal static ConfigEntry<bool> AllyEffects;
        internal static ConfigEntry<bool> BlockAttackInside;
        internal static ConfigEntry<bool> BlockSummonsInside;
        internal static ConfigEntry<bool> BuildOnlyAtLevel4;
        internal static ConfigEntry<bool> DispelEnabled;
        internal static ConfigEntry<bool> DispelOwnOnly;
        // SE_ShelterDaze (dawna kara po wyjściu) czyta je z zabezpieczeniem na null; nic tego efektu
        // dziś nie tworzy, więc nie są wiązane z konfiguracją.
        internal static ConfigEntry<float> ExitDazeStaminaRegenBonus;
        internal static ConfigEntry<float> ExitDazeSprintStaminaMul;
        internal static ConfigEntry<float> ExitDazeSpeedBonus;

        internal static ConfigEntry<bool> ShowChargeBar;
        internal static ConfigEntry<bool> ShowAimMarker;
        internal static ConfigEntry<bool> ShowRadiusCircle;
        internal static ConfigEntry<bool> ShowBoundaryOnHover;
        internal static ConfigEntry<bool> ShowDome;
        internal static ConfigEntry<float> BoundaryAlpha;
        internal static ConfigEntry<float> BoundaryWidth;
        internal static ConfigEntry<float> GlyphHeight;
        internal static ConfigEntry<KeyCode> AltKey;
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
        private static readonly ConfigEntry<int>[] ComfortL = new ConfigEntry<int>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] RegenHealthL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] RegenStaminaL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] RegenEitrL = new ConfigEntry<float>[MaxLevel + 1];
        private static ConfigEntry<float> ShellEitrPerSecCfg;
        private static ConfigEntry<float> ShellRadiusCfg;
        private static ConfigEntry<string> RecipeStation;
        private static ConfigEntry<int> RecipeStationLevel;
        private static ConfigEntry<float> HandScale;

        private CustomItem _customItem;
        private Harmony _harmony;

        /// <summary>
        /// Wraps a description with the admin-only attribute, so the entry follows the server's
        /// value under the plugin's SynchronizationMode.
        /// </summary>
        private static ConfigDescription Admin(string desc, AcceptableValueBase range = null)
            => new ConfigDescription(desc, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        /// <summary>
        /// Must run before anything reads the static getters, because they dereference these arrays
        /// and fields without null checks.
        /// </summary>
        private void BindConfig()
        {
            const string S = "1 - Czar (synchronizowane z serwera)";
            // Index 0 of each default table is a placeholder; levels run from 1.
            float[] cd0 = { 0f, 10f, 9f, 8f, 6f };
            float[] dur0 = { 0f, 60f, 80f, 100f, 120f };
            float[] rBase0 = { 0f, 2.5f, 3f, 3f, 3.5f };
            float[] rMax0 = { 0f, 3f, 3f, 4f, 4f };
            float[] range0 = { 0f, 20f, 25f, 30f, 35f };
            float[] eitrBase0 = { 0f, 40f, 60f, 80f, 100f };
            float[] eitrChg0 = { 0f, 20f, 30f, 40f, 50f };
            int[] comfort0 = { 0, 1, 1, 2, 2 };
            float[] regH0 = { 0f, 1f, 1.5f, 2f, 3f };
            float[] regS0 = { 0f, 3f, 4f, 5f, 6f };
            float[] regE0 = { 0f, 0f, 0.25f, 0.5f, 1f };

            // The limit is bound through a shared helper, so its key and description format come
            // from there rather than from this file.
            MaxZonesPerPlayer = MagiaObjectLimits.BindSingle(Config, S, "MaksBaniekV3", MagiaRuneId.Shelter,
                "baniek Othala (przy przekroczeniu najstarsza znika)", null,
                new ConfigurationManagerAttributes { IsAdminOnly = true });
            // Binds one entry per level for each numeric table. For example, q = 3 creates
            // "OdnowieniePoziom3" with a default of 8 s, limited to 0..300.
            for (int q = 1; q <= MaxLevel; q++)
            {
                CooldownL[q] = Config.Bind(S, "OdnowieniePoziom" + q, cd0[q], Admin($"Cooldown (s) L{q}.", new AcceptableValueRange<float>(0f, 300f)));
                DurationL[q] = Config.Bind(S, "CzasTrwaniaPoziom" + q, dur0[q], Admin($"Czas trwania bańki (s) L{q}; E przy glifie odnawia go (najpóźniej do twardego limitu kręgów).", new AcceptableValueRange<float>(10f, 3600f)));
                RadiusBaseL[q] = Config.Bind(S, "PromienBazowyPoziom" + q, rBase0[q], Admin($"Promień bańki bez ładowania (m) L{q}.", new AcceptableValueRange<float>(1f, 20f)));
                RadiusMaxL[q] = Config.Bind(S, "PromienMaxPoziom" + q, rMax0[q], Admin($"Promień bańki przy pełnym LPM (m) L{q}.", new AcceptableValueRange<float>(1f, 20f)));
                RangeL[q] = Config.Bind(S, "ZasiegCelowaniaPoziom" + q, range0[q], Admin($"Zasięg celowania (m) L{q}.", new AcceptableValueRange<float>(5f, 150f)));
                EitrBaseL[q] = Config.Bind(S, "EitrBazowyPoziom" + q, eitrBase0[q], Admin($"Koszt postawienia bańki (baza) L{q}.", new AcceptableValueRange<float>(0f, 500f)));
                EitrChargeL[q] = Config.Bind(S, "EitrZaLadowaniePoziom" + q, eitrChg0[q], Admin($"Dodatkowy eitr przy pełnym LPM L{q}.", new AcceptableValueRange<float>(0f, 500f)));
                ComfortL[q] = Config.Bind(S, "KomfortPoziom" + q, comfort0[q], Admin($"Premia komfortu w bańce L{q}.", new AcceptableValueRange<int>(0, 10)));
                RegenHealthL[q] = Config.Bind(S, "OdnawianieZdrowiaPoziom" + q, regH0[q], Admin($"Zdrowie na sekundę w bańce L{q}.", new AcceptableValueRange<float>(0f, 50f)));
                RegenStaminaL[q] = Config.Bind(S, "OdnawianieKondycjiPoziom" + q, regS0[q], Admin($"Kondycja na sekundę w bańce L{q}.", new AcceptableValueRange<float>(0f, 50f)));
                RegenEitrL[q] = Config.Bind(S, "OdnawianieEitruPoziom" + q, regE0[q], Admin($"Eitr na sekundę w bańce L{q}.", new AcceptableValueRange<float>(0f, 20f)));
            }
            ShellEitrPerSecCfg = Config.Bind(S, "OslonaEitrNaSekunde", 4f, Admin("Trzymany LPM: eitr na sekundę za osłonę na graczu (każdy zatrzymany cios kosztuje osobno).", new AcceptableValueRange<float>(0f, 50f)));
            ShellRadiusCfg = Config.Bind(S, "OslonaPromienMetry", 1.5f, Admin("Promień osłony na graczu (m).", new AcceptableValueRange<float>(0.8f, 4f)));
            ChargeTime = Config.Bind(S, "CzasPelnegoLadowaniaSekundy", 2.5f, Admin("Czas pełnego LPM.", new AcceptableValueRange<float>(0.1f, 10f)));
            // Unlike most entries in this section, this one and the next are bound without the
            // admin-only attribute, so each client keeps its own value.
            WheelSizesCircle = Config.Bind(S, "KolkoMyszyZmieniaWielkoscBanki", true, "Podczas ładowania kółko myszy ustawia wielkość bańki (w górę większa, w dół mniejsza) i bańka przestaje rosnąć sama. Koszt eitru zależy od wielkości.");
            WheelSizeStep = Config.Bind(S, "KolkoMyszyKrokWielkosci", 0.1f, new ConfigDescription("O jaką część zakresu (od najmniejszej do największej bańki) zmienia się wielkość przy jednym ząbku kółka.", new AcceptableValueRange<float>(0.02f, 0.5f)));
            ExtendEitrPerSec = Config.Bind(S, "OdnowienieEitrNaSekunde", 25f, Admin("E przy glifie: eitr na sekundę wlewany w odnowienie czasu bańki.", new AcceptableValueRange<float>(1f, 200f)));
            // The value is read through UnitsLeft, which also floors it at 0.5 when it is used.
            ExtendCostMulV3 = Config.Bind(S, "OdnowienieMnoznikKosztuV3", 2f, Admin("Pełne odnowienie czasu kosztuje 60% kosztu bazowego bańki × ten mnożnik (domyślnie 2 = około 120% ceny bańki).", new AcceptableValueRange<float>(0.5f, 10f)));
            DryEnabled = Config.Bind(S, "SuchoWBance", true, Admin("W bańce jak pod dachem: bez mokrości, ochrona przed chłodem i mrozem."));
            ComfortEnabled = Config.Bind(S, "KomfortWBance", true, Admin("Premia komfortu w bańce."));
            ComfortLinger = Config.Bind(S, "KomfortPoWyjsciuSekundy", 5f, Admin("Jak długo komfort zostaje po wyjściu z bańki (s).", new AcceptableValueRange<float>(1f, 120f)));
            RegenEnabled = Config.Bind(S, "OdnawianieWBance", true, Admin("Szybsze odnawianie zdrowia, kondycji i eitru w bańce."));
            AllyEffects = Config.Bind(S, "EfektyDlaSojusznikow", true, Admin("Sojusznicy w bańce (także ze słupa) dostają te same efekty."));
            BlockAttackInside = Config.Bind(S, "BlokujAtakZeSrodka", false, Admin("true = z wnętrza bańki nie można atakować. Domyślnie można strzelać i atakować na zewnątrz."));
            BlockSummonsInside = Config.Bind(S, "BlokujPrzywolaniaWBance", true, Admin("W bańce nikt nie przywoła chowańca Algiz ani sługi Hagalaz."));
            BuildOnlyAtLevel4 = Config.Bind(S, "BudowanieTylkoL4", false, Admin("true = w bańce można budować tylko przy bańce L4. Domyślnie budowanie jest wolne."));

            const string P = "2 - Przepis (synchronizowane z serwera)";
            RecipeStation = Config.Bind(P, "Stacja", "piece_workbench", Admin("Stacja."));
            RecipeStationLevel = Config.Bind(P, "PoziomStacjiBazowy", 1, Admin("Poziom stacji L1.", new AcceptableValueRange<int>(1, 10)));
            // Default ingredient strings for each level, using the Prefab:amount format that
            // BuildAmountTable parses; slot 0 is an unused placeholder.
            string[] defRecipe = { "", "Resin:10,Wood:10,LeatherScraps:4", "Resin:8,FineWood:8,DeerHide:4",
                                   "Resin:10,Bronze:2,TrollHide:2", "Resin:12,Iron:2,Crystal:1" };
            for (int q = 1; q <= MaxLevel; q++)
            {
                // Level 1 uses its own key name. The key is what is stored in the config file, so
                // renaming it resets any saved value to the default.
                string key = q == 1 ? "KosztWytworzenia" : "KosztPoziom" + q;
                RecipeL[q] = Config.Bind(P, key, defRecipe[q], Admin(q == 1 ? "Craft L1." : $"Ulepszenie L{q}."));
                // Editing any level's string rebuilds the whole requirement list, because
                // per-level amounts are combined per ingredient.
                RecipeL[q].SettingChanged += (s, e) => ApplyRecipeFromConfig();
            }
            RecipeStation.SettingChanged += (s, e) => ApplyRecipeFromConfig();
            RecipeStationLevel.SettingChanged += (s, e) => ApplyRecipeFromConfig();

            const string G = "3 - Gaszenie";
            DispelEnabled = Config.Bind(G, "GaszenieWlaczone", true, Admin("PPM łamie bańkę."));
            DispelOwnOnly = Config.Bind(G, "TylkoWlasne", true, Admin("Tylko własne bańki."));

            // Entries from here on have no admin attribute and stay local to each client.
            const string U = "4 - UI / dźwięk (lokalne)";
            ShowChargeBar = Config.Bind(U, "PokazPierascienLadowania", true, "Pierścień LPM.");
            ShowAimMarker = Config.Bind(U, "PokazCelownik", true, "Znacznik celu.");
            ShowRadiusCircle = Config.Bind(U, "PokazPromienNaPowierzchni", true, "Okrąg przy ładowaniu.");
            ShowBoundaryOnHover = Config.Bind(U, "PokazGraniceNaNajechanie", true, "Granica bańki przy najechaniu.");
            ShowDome = Config.Bind(U, "PokazKopule", true, "Przejrzysta kopuła bańki.");
            BoundaryAlpha = Config.Bind(U, "GranicaPrzezroczystosc", 0.55f, new ConfigDescription("Alpha granicy.", new AcceptableValueRange<float>(0.05f, 1f)));
            BoundaryWidth = Config.Bind(U, "GranicaGrubosc", 0.08f, new ConfigDescription("Grubość granicy.", new AcceptableValueRange<float>(0.01f, 0.3f)));
            GlyphHeight = Config.Bind(U, "WysokoscGlifuMetry", 1.15f, new ConfigDescription("Wysokość glifu.", new AcceptableValueRange<float>(0.3f, 3f)));
            SoundEnabled = Config.Bind(U, "Dzwieki", true, "Dźwięki.");
            SoundVolume = Config.Bind(U, "Glosnosc", 0.55f, new ConfigDescription("Głośność.", new AcceptableValueRange<float>(0f, 1.5f)));
            UseGameSounds = Config.Bind(U, "UzywajDzwiekowGry", true, "Vanilla clipy.");
            AltKey = Config.Bind(U, "KlawiszAlternatywny", KeyCode.None, "Alt LPM.");
            // AddHandAttach reads this value only once, when the item is built, so later changes
            // do not rescale an item that is already registered.
            HandScale = Config.Bind(U, "SkalaWDloni", 1f, new ConfigDescription("Skala w dłoni.", new AcceptableValueRange<float>(0.05f, 3f)));
        }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            BindConfig();

            // The handler removes itself when it first runs, so the item and prefabs are built
            // only once.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
            // A server sync changes recipe values without a local SettingChanged.
            SynchronizationManager.OnConfigurationSynchronized += (s, e) => ApplyRecipeFromConfig();
            // Translations are added here, before any prefab exists, so the item and status-effect
            // tokens resolve once they are created.
            AddLocalizations();
            _harmony = new Harmony(PluginGUID);
            // Each patch is applied through its own TryApply call on one shared Harmony instance.
            TooltipPatch.TryApply(_harmony);
            ControlsPatch.TryApply(_harmony);
            RequirementPatch.TryApply(_harmony);
            AttackBlockPatch.TryApply(_harmony);    // atak z wnętrza (gdy włączone)
            BuildBlockPatch.TryApply(_harmony);     // budowanie tylko L4 (gdy włączone)
            AggroPatch.TryApply(_harmony);
            ShelterHitPatch.TryApply(_harmony);     // bańka zatrzymuje ciosy i skraca się
            OthalaShell.TryApply(_harmony);         // osłona na graczu
            ShelterEffects.TryApply(_harmony);      // komfort, sucho, ciepło, odnawianie
            ShelterWheelBlock.TryApply(_harmony);
            // The caster component lives on the plugin's own GameObject and shares its lifetime.
            gameObject.AddComponent<RuneCaster>();
            Log.LogInfo(PluginName + " " + PluginVersion + " załadowany.");
        }

        /// <summary>
        /// Out-of-range levels are pulled to the nearest end first (0 becomes 1, 7 becomes 4), and
        /// the result then goes through the shared MagiaEnergyLevel.Clamp with MaxLevel as the cap.
        /// </summary>
        public static int ClampLevel(int q) => MagiaEnergyLevel.Clamp(q < 1 ? 1 : (q > MaxLevel ? MaxLevel : q), MaxLevel);
        public static float EitrBaseFor(int l) => EitrBaseL[ClampLevel(l)].Value;
        public static float EitrChargeFor(int l) => EitrChargeL[ClampLevel(l)].Value;
        /// <summary>
        /// The charge is clamped to 0..1 before it scales the extra cost. With the defaults, level
        /// 4 at charge 0.5 costs 100 + 50 × 0.5 = 125, and charge 1.5 costs the same as charge 1,
        /// which is 150.
        /// </summary>
        public static float EitrCostFor(int l, float charge) => EitrBaseFor(l) + EitrChargeFor(l) * Mathf.Clamp01(charge);
        public static float CooldownFor(int l) => MagiaBookItem.CapCooldown(CooldownL[ClampLevel(l)].Value);
        public static float DurationFor(int l) => DurationL[ClampLevel(l)].Value;
        public static float RangeFor(int l) => RangeL[ClampLevel(l)].Value;
        public static float RadiusBaseFor(int l) => RadiusBaseL[ClampLevel(l)].Value;
        /// <summary>
        /// The pillar table decides the largest bubble (times the belt bonus); it never falls below
        /// the base radius.
        /// </summary>
        public static float RadiusMaxFor(int l)
        {
            // The configured maximum for the level goes in as the fallback, and PillarR gives the
            // radius before the belt bonus.
            float r = MagiaHandLimits.PillarR(MagiaRuneId.Shelter, l, RadiusMaxL[ClampLevel(l)].Value);
            // If the belt lookup throws, the error is logged and the pillar radius is used
            // unscaled.
            try { r *= MagiaBeltPas684.ShelterRadiusMul(); } catch (Exception ex) { MagiaLog.Site("Othala.RadiusPas", ex); }
            // The floor keeps Lerp in RadiusFor from shrinking the bubble as charge grows, even
            // when the pillar or belt value falls below the base radius.
            return Mathf.Max(RadiusBaseFor(l), r);
        }
        /// <summary>
        /// Linear between the base and maximum radius. For example, at L1 with a base of 2.5 m and
        /// a maximum of 3 m, charge 0.5 gives 2.75 m.
        /// </summary>
        public static float RadiusFor(int level, float charge) => Mathf.Lerp(RadiusBaseFor(level), RadiusMaxFor(level), Mathf.Clamp01(charge));
        /// <summary>
        /// Negative values are raised to zero here and in the three regen getters below, so the
        /// effect code never applies a negative bonus.
        /// </summary>
        public static int ComfortFor(int l) => Mathf.Max(0, ComfortL[ClampLevel(l)].Value);
        public static float RegenHealthFor(int l) => Mathf.Max(0f, RegenHealthL[ClampLevel(l)].Value);
        public static float RegenStaminaFor(int l) => Mathf.Max(0f, RegenStaminaL[ClampLevel(l)].Value);
        public static float RegenEitrFor(int l) => Mathf.Max(0f, RegenEitrL[ClampLevel(l)].Value);
        public static float ShellEitrPerSec()
        {
            // If called before BindConfig, this falls back to 4, the same as the bound default.
            float pay = ShellEitrPerSecCfg != null ? Mathf.Max(0f, ShellEitrPerSecCfg.Value) : 4f;
            // The belt multiplier is applied after the floor at zero; if it throws, the unscaled
            // rate is returned.
            try { pay *= MagiaBeltPas684.ShelterShellMul(); } catch (Exception ex) { MagiaLog.Site("Othala.ShellPas", ex); }
            return pay;
        }
        /// <summary>
        /// The clamp repeats the config range of 0.8..4 m, and 1.5 m matches the bound default.
        /// </summary>
        public static float ShellRadius() => ShellRadiusCfg != null ? Mathf.Clamp(ShellRadiusCfg.Value, 0.8f, 4f) : 1.5f;

        /// <summary>
        /// Remaining time as pool units: the whole duration is worth one full refresh
        /// (60% of the level's base cost × ExtendCostMulV3), so with defaults L4 gives 120 s = 120.
        /// </summary>
        public static float UnitsLeft(float remaining, float duration, int level)
        {
            // A near-zero duration returns 0 instead of dividing by it.
            if (duration <= 0.01f) return 0f;
            // Before binding the multiplier defaults to 2, the bound default; after binding it is
            // floored at 0.5.
            float mul = ExtendCostMulV3 != null ? Mathf.Max(0.5f, ExtendCostMulV3.Value) : 2f;
            float full = RuneCircleCore.FullRefreshCost(EitrBaseFor(level)) * mul;
            // The remaining fraction is clamped to 0..1 before scaling. For example, 60 s left of
            // 120 s gives half of the full refresh value, and a negative remaining time gives 0.
            return Mathf.Clamp01(remaining / duration) * full;
        }

        /// <summary>
        /// Checks from broadest to narrowest: a book acting as this rune, then the name token, then
        /// any name containing the item's text, then the drop prefab's name. Any single match
        /// returns true.
        /// </summary>
        public static bool IsRune(ItemDrop.ItemData item)
        {
            // This test runs before the null check, so the book access call sees the raw item,
            // including null.
            if (MagiaBookAccess.IsBookActingAs(MagiaRuneId.Shelter, item)) return true;
            if (item?.m_shared == null) return false;
            string n = item.m_shared.m_name ?? "";
            if (string.Equals(n, ItemToken, StringComparison.OrdinalIgnoreCase)) return true;
            // Substring matching also accepts items whose name only contains the text, such as a
            // token with a prefix or suffix.
            if (n.IndexOf("runeofshelter", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // Reading the drop prefab is guarded, and a failure is logged before the method
            // returns false.
            try { GameObject d = item.m_dropPrefab; if (d != null && string.Equals(d.name, ItemPrefabName, StringComparison.OrdinalIgnoreCase)) return true; }
            catch (Exception ex) { MagiaLog.Site("Othala.IsRune#1", ex); }
            return false;
        }

        private void OnVanillaPrefabsAvailable()
        {
            // Unsubscribes before doing the work, so a second raise of the event cannot register
            // the item twice.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            // Each step has its own try, so a failure in the item build does not stop the bubble
            // prefab or the status effect from being created.
            try { CreateItem(); } catch (Exception ex) { Log.LogError("Przedmiot: " + ex); }
            try { ZonePrefab = ShelterZone.CreatePrefab(); } catch (Exception ex) { Log.LogError("Prefab bańki: " + ex); }
            // LoadIcon may return null, and the status effect is then registered without an icon.
            try { ShelterEffects.Register(LoadIcon()); } catch (Exception ex) { Log.LogError("SE schronienia: " + ex); }
        }

        private void AddLocalizations()
        {
            var pl = new Dictionary<string, string>
            {
                ["item_runeofshelter"] = "Runa Schronienia (Othala)",
                ["item_runeofshelter_desc"] = "Othala – dom na obcej ziemi. Trzymaj lewy przycisk myszy: osłona na tobie zatrzymuje ciosy i pociski (każdy zatrzymany kosztuje eitr). Naciśnij E w trakcie, aby postawić bańkę; kółko myszy ustawia wielkość. W bańce sucho, ciepło, komfort i szybsze odnawianie sił, a ciosy wrogów w graczy w środku zatrzymują się na niej. Patrząc na glif: E odnawia czas, prawy przycisk myszy trzymany 1,5 sekundy łamie bańkę.",
                ["se_runeofshelter"] = "Schronienie Othala",
                ["se_runeofshelter_tooltip"] = "Sucho i ciepło, komfort, szybsze odnawianie sił."
            };
            // English receives a copy of the same Polish strings, so both languages show identical
            // text and the two dictionaries are separate objects.
            var loc = LocalizationManager.Instance.GetLocalization();
            loc.AddTranslation("Polish", pl);
            loc.AddTranslation("English", new Dictionary<string, string>(pl));
        }

        private static Sprite LoadIcon()
        {
            try
            {
                using Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("RuneOfShelter.icon.png");
                // With no embedded resource, this returns null and callers keep the default icon.
                if (s == null) return null;
                byte[] data = new byte[s.Length];
                int off = 0;
                // Stream.Read may return fewer bytes than asked for, so reading loops until the
                // buffer is full or the stream ends.
                while (off < data.Length) { int read = s.Read(data, off, data.Length - off); if (read <= 0) break; off += read; }
                // The 2×2 size is only a starting size; a successful LoadImage resizes the texture
                // to the image.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                tex.filterMode = FilterMode.Trilinear; tex.wrapMode = TextureWrapMode.Clamp; tex.anisoLevel = 4;
                // LoadImage is looked up by reflection with the exact (Texture2D, byte[])
                // signature. If that overload is missing or decoding fails, the method returns
                // null rather than a blank sprite.
                MethodInfo load = typeof(ImageConversion).GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Texture2D), typeof(byte[]) }, null);
                if (load == null || !(bool)load.Invoke(null, new object[] { tex, data })) return null;
                tex.name = "RuneOfShelter_icon";
                // The sprite covers the whole texture, with a centred pivot and 100 pixels per
                // unit.
                return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception e) { Log.LogWarning("Nie udało się wczytać ikony: " + e.Message); return null; }
        }

        /// <summary>Tabela składników: prefab → ilości [0, L1, L2, L3, L4].</summary>
        private static Dictionary<string, int[]> BuildAmountTable()
        {
            // Ingredient names are compared case-insensitively, so "resin" and "Resin" add up in
            // the same row.
            var table = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            // Both ',' and ';' separate entries, and empty pieces are dropped. A null string is
            // treated as empty.
            for (int l = 1; l <= MaxLevel; l++)
                foreach (string part in (RecipeL[l].Value ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] kv = part.Trim().Split(':');
                    // An entry is skipped with a warning when it has no colon, an empty name, a
                    // non-integer amount or an amount of zero or less. Anything after a second
                    // colon is ignored.
                    if (kv.Length < 2 || string.IsNullOrWhiteSpace(kv[0]) || !int.TryParse(kv[1].Trim(), out int amt) || amt <= 0)
                    { Log.LogWarning($"Pomijam niepoprawny składnik: '{part}'"); continue; }
                    // A row is created on first sight, with zeros for all levels.
                    if (!table.TryGetValue(kv[0].Trim(), out int[] arr)) table[kv[0].Trim()] = arr = new int[MaxLevel + 1];
                    // Repeats within one level are added together. For example, "Resin:5,resin:3"
                    // gives 8 at that level.
                    arr[l] += amt;
                }
            return table;
        }

        /// <summary>Pierwsza niezerowa ilość od poziomu 2; dokładną tabelę niesie RequirementPatch.</summary>
        private static int FallbackPerLevel(int[] v)
        {
            // This is the per-level amount the game sees. With the defaults, Resin [0,10,8,10,12]
            // yields 8, Iron [0,0,0,0,2] yields 2, and a row used only at L1 yields 0.
            for (int p = 2; p <= MaxLevel; p++) if (v[p] > 0) return v[p];
            return 0;
        }

        private void CreateItem()
        {
            // The initial requirements keep any row with an L1 amount or a later-level amount, so
            // Iron enters with 0 at L1 and 2 per level.
            var cfg = new ItemConfig
            {
                Name = ItemToken,
                Description = "$item_runeofshelter_desc",
                CraftingStation = RecipeStation.Value,
                MinStationLevel = RecipeStationLevel.Value,
                Requirements = BuildAmountTable().Where(kv => kv.Value[1] > 0 || FallbackPerLevel(kv.Value) > 0)
                    .Select(kv => new RequirementConfig(kv.Key, kv.Value[1], FallbackPerLevel(kv.Value), true)).ToArray(),
                Amount = 1, Weight = 0.4f, StackSize = 1
            };
            Sprite icon = LoadIcon();
            if (icon != null) cfg.Icon = icon;

            // The item is cloned from the base prefab, and the fields below then turn it into a
            // tool.
            _customItem = new CustomItem(ItemPrefabName, BaseItemPrefab, cfg);
            var sh = _customItem.ItemDrop.m_itemData.m_shared;
            // Setting the tool type and clearing build pieces and equip or set effects removes the
            // behaviour inherited from the base item.
            sh.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            sh.m_attachOverride = ItemDrop.ItemData.ItemType.None;
            sh.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
            sh.m_buildPieces = null;
            sh.m_equipStatusEffect = null;
            sh.m_setStatusEffect = null;
            // Zeroing stamina, eitr and consumption on both attacks means the vanilla attacks cost
            // nothing and never use up the rune.
            if (sh.m_attack != null) { sh.m_attack.m_attackStamina = 0f; sh.m_attack.m_attackEitr = 0f; sh.m_attack.m_consumeItem = false; }
            if (sh.m_secondaryAttack != null) { sh.m_secondaryAttack.m_attackStamina = 0f; sh.m_secondaryAttack.m_attackEitr = 0f; sh.m_secondaryAttack.m_consumeItem = false; }

            // The hand model must be built before the ground visual is replaced, because
            // ReplaceGroundVisual keeps only renderers under the "attach" child.
            try { AddHandAttach(_customItem.ItemPrefab); } catch (Exception e) { Log.LogWarning("Model w dłoni pominięty: " + e.Message); }
            try { ReplaceGroundVisual(_customItem.ItemPrefab); } catch (Exception e) { Log.LogWarning("Model na ziemi pominięty: " + e.Message); }

            // Quality is the rune level, so the item is limited to MaxLevel upgrades.
            sh.m_maxQuality = MaxLevel;
            sh.m_maxStackSize = 1;
            sh.m_useDurability = false;
            sh.m_destroyBroken = false;
            // Durability is switched off, yet the maximum and current durability are both set to
            // 100, so the item never shows up as broken.
            sh.m_maxDurability = 100f;
            sh.m_canBeReparied = false;
            _customItem.ItemDrop.m_autoDestroy = false;
            _customItem.ItemDrop.m_itemData.m_durability = sh.m_maxDurability;
            sh.m_value = 0;
            sh.m_teleportable = true;
            // The item is hardened before registration, again right after AddItem, and once more
            // on OnItemsRegistered, so the settings are reapplied at each stage.
            SharedRuneItemSetup.HardenAsPermanentTool(sh);
            try { SharedRuneItemSetup.ApplyQualityIcons(sh, RuneVisual.GlyphTexture(), RuneVisual.GlyphColor); }
            catch (Exception e) { Log.LogWarning($"Ikony jakości pominięte: {e.Message}"); }

            ItemManager.Instance.AddItem(_customItem);
            SharedRuneItemSetup.HardenAsPermanentTool(_customItem.ItemDrop.m_itemData.m_shared);
            // This handler also rebuilds the recipe, which by then points at registered prefabs.
            ItemManager.OnItemsRegistered += () =>
            {
                try { SharedRuneItemSetup.HardenAsPermanentTool(_customItem?.ItemDrop?.m_itemData?.m_shared); } catch (Exception e) { MagiaLog.Site("Othala.CreateItem#1", e); }
                ApplyRecipeFromConfig();
            };
            // If the recipe object does not exist yet, this call returns early and the handler
            // above does the work later.
            ApplyRecipeFromConfig();
            Log.LogInfo("Dodano przedmiot " + ItemPrefabName + ".");
        }

        private static void AddHandAttach(GameObject prefab)
        {
            // DestroyImmediate is used instead of Destroy because Destroy waits until the end of
            // the frame, and the Find in ReplaceGroundVisual would still return the old child.
            Transform old = prefab.transform.Find("attach");
            if (old != null) UnityEngine.Object.DestroyImmediate(old.gameObject);
            GameObject attach = new GameObject("attach");
            attach.transform.SetParent(prefab.transform, false);
            // The attach object starts inactive; only its model is used by the holding character.
            attach.SetActive(false);
            // The hand model is built at 0.32, then the whole attach is scaled by HandScale,
            // limited to 0.05..3.
            RuneVisual.BuildItem(attach.transform, 0.32f, "HandItem", 1);
            attach.transform.localScale = Vector3.one * Mathf.Clamp(HandScale.Value, 0.05f, 3f);
        }

        private static void ReplaceGroundVisual(GameObject prefab)
        {
            // If no "attach" child exists, keep is null and every renderer, particle system and
            // light is switched off.
            Transform keep = prefab.transform.Find("attach");
            // Inactive children are included, so parts the base prefab only enables later are
            // hidden too.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                if (keep == null || !r.transform.IsChildOf(keep)) r.enabled = false;
            foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
                if (keep == null || !ps.transform.IsChildOf(keep)) ps.gameObject.SetActive(false);
            foreach (Light l in prefab.GetComponentsInChildren<Light>(true))
                if (keep == null || !l.transform.IsChildOf(keep)) l.enabled = false;
            // The ground model is added after the hiding passes, so those passes cannot disable
            // it.
            RuneVisual.BuildItem(prefab.transform, 0.22f, "GroundItem", 1);
        }

        /// <summary>
        /// Called from config changes, server sync and item registration. Exceptions are logged as
        /// warnings, and the recipe keeps whatever was applied last.
        /// </summary>
        internal void ApplyRecipeFromConfig()
        {
            try
            {
                Recipe recipe = _customItem?.Recipe?.Recipe;
                // Before the item is created, or when it has no recipe, there is nothing to
                // update.
                if (recipe == null) return;
                var reqs = new List<Piece.Requirement>();
                foreach (var kv in BuildAmountTable())
                {
                    // Ingredients are resolved through the prefab cache, and names that do not
                    // resolve to an item are skipped with a warning.
                    GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(kv.Key);
                    var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop == null) { Log.LogWarning($"Nieznany składnik przepisu: {kv.Key}"); continue; }
                    int[] v = kv.Value;
                    // A row with no positive amount at any level adds no requirement.
                    if (v.All(x => x <= 0)) continue;
                    var req = new Piece.Requirement { m_resItem = drop, m_amount = v[1], m_amountPerLevel = FallbackPerLevel(v), m_recover = true };
                    // The full per-level table goes to RequirementPatch, and
                    // m_amount/m_amountPerLevel here hold only L1 and the fallback.
                    MagiaRuniczna.RequirementPatch.Register(req, v);
                    reqs.Add(req);
                }
                // An empty result keeps the previous resources, so the recipe never becomes free.
                if (reqs.Count == 0) { Log.LogWarning("Przepis pusty – pozostawiam poprzedni."); return; }
                // The whole resource array is replaced, so ingredients dropped from the config
                // also disappear from the recipe.
                recipe.m_resources = reqs.ToArray();
                // The station level is raised to at least 1 even if the synced value is lower.
                recipe.m_minStationLevel = Mathf.Max(1, RecipeStationLevel.Value);
                string internalName = CraftingStations.GetInternalName(RecipeStation.Value);
                // A name that maps to no internal station clears the station, so the recipe no
                // longer requires one.
                if (string.IsNullOrEmpty(internalName)) recipe.m_craftingStation = null;
                else
                {
                    GameObject st = PrefabManager.Cache.GetPrefab<GameObject>(internalName);
                    var station = st ? st.GetComponent<CraftingStation>() : null;
                    // A station name that resolves but has no CraftingStation component leaves the
                    // previous station in place and logs a warning.
                    if (station != null) recipe.m_craftingStation = station;
                    else Log.LogWarning("Nieznana stacja: " + RecipeStation.Value);
                }
            }
            catch (Exception e) { Log.LogWarning("Błąd aktualizacji przepisu: " + e.Message); }
        }
    }
}
