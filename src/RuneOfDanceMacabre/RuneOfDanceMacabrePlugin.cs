/*
 * Registers the Dance Macabre rune item and its server-synchronized settings, and provides static
 * getters that turn a rune level and a charge fraction (0..1) into cooldown, range, summon limit,
 * eitr cost, lifetime, health, damage cap and star odds. Awake binds the config, defers item
 * creation until vanilla prefabs exist, applies the Harmony patches and adds the casting,
 * reserve-bar and sync components. After the item exists, ApplyRecipeFromConfig rebuilds its
 * recipe from the per-level ingredient strings whenever a recipe setting changes locally, a server
 * sync arrives or items are registered. The spell getters read the per-level arrays only through
 * ClampLevel.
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

namespace RuneOfDanceMacabre
{
    /// <summary>
    /// Dance Macabre (Hagalaz): przywołania nieumarłych. Kółko myszy wybiera rodzaj, LPM ładuje i przywołuje;
    /// każde żywe przywołanie zajmuje rezerwę eitru. Ulv: jeden wilk za 120 eitru, bez rezerwy.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class RuneOfDanceMacabrePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also names the Harmony instance created in Awake.
        /// </summary>
        public const string PluginGUID = "telnoza.danceofmacabre";
        public const string PluginName = "Dance Macabre";
        public const string PluginVersion = "0.42.218";

        public const string ItemPrefabName = "RuneOfDanceMacabre";
        /// <summary>
        /// The localization key used as the item's Name and matched by IsRune. AddLocalizations
        /// registers it without the leading '$'.
        /// </summary>
        public const string ItemToken = "$item_runeofdancemacabre";
        /// <summary>
        /// Jotunn clones this prefab in CreateItem, which then overrides its type, stats and
        /// visuals.
        /// </summary>
        public const string BaseItemPrefab = "SurtlingCore";
        /// <summary>
        /// Sets the length of every per-level array (MaxLevel + 1, with index 0 unused) and the
        /// item's maximum quality.
        /// </summary>
        public const int MaxLevel = 4;

        internal static RuneOfDanceMacabrePlugin Instance;
        internal static ManualLogSource Log;

        internal static ConfigEntry<float> ChargeTime;
        internal static ConfigEntry<bool> DisableLoot;
        internal static ConfigEntry<float> OrderReachMeters;
        // Rezerwa = eitr zajęty przez żywe przywołanie danego rodzaju.
        internal static ConfigEntry<float> ReserveSkeleton;
        internal static ConfigEntry<float> ReserveArcher;
        internal static ConfigEntry<float> ReserveDraugr;
        internal static ConfigEntry<float> ReserveWraith;
        internal static ConfigEntry<float> ReserveGhost;
        internal static ConfigEntry<string> PrefabSkeleton;
        internal static ConfigEntry<string> PrefabArcher;
        internal static ConfigEntry<string> PrefabDraugr;
        internal static ConfigEntry<string> PrefabWraith;
        internal static ConfigEntry<string> PrefabGhost;
        /// <summary>
        /// RecipeL[1] holds the crafting cost and RecipeL[l] the cost of upgrading to level l.
        /// BuildAmountTable parses these strings.
        /// </summary>
        internal static ConfigEntry<string>[] RecipeL = new ConfigEntry<string>[MaxLevel + 1];

        /// <summary>
        /// The entries from here on are bound without the Admin description, so they stay local
        /// settings.
        /// </summary>
        internal static ConfigEntry<bool> ShowChargeBar;
        internal static ConfigEntry<bool> ShowAimMarker;
        internal static ConfigEntry<bool> ShowRadiusCircle;
        internal static ConfigEntry<bool> ShowSummonHud;
        internal static ConfigEntry<bool> ShowEitrReserveBar;
        internal static ConfigEntry<KeyCode> AltKey;
        internal static ConfigEntry<float> GlyphHeight;
        internal static ConfigEntry<float> BoundaryAlpha;
        internal static ConfigEntry<float> BoundaryWidth;
        internal static ConfigEntry<bool> SoundEnabled;
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<bool> UseGameSounds;

        // Wartości per poziom i per rodzaj, czytane tylko przez getery poniżej.
        private static readonly ConfigEntry<float>[] DurationL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] CooldownL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] RangeL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<int>[] MaxSummonsL = new ConfigEntry<int>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] EitrBaseL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] EitrChargeL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] StarMinL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] StarMaxL = new ConfigEntry<float>[MaxLevel + 1];
        /// <summary>
        /// The lifetime at zero charge. DurationForCharge bounds it to 1..level lifetime before
        /// interpolating.
        /// </summary>
        private static ConfigEntry<float> DurationTapSeconds;
        private static ConfigEntry<float> DoubleStarShareMin, DoubleStarShareMax;
        private static ConfigEntry<float> HpSkeleton, HpArcher, HpDraugr, HpWraith, HpGhost;
        private static ConfigEntry<float> HpPerStarMult, HpCapMax, ChargeHpMultMax;
        private static ConfigEntry<float> DmgSkeleton, DmgArcher, DmgDraugr, DmgWraith, DmgGhost;
        private static ConfigEntry<float> DmgPerStarBonus, DmgCapMax;
        private static ConfigEntry<string> RecipeStation;
        private static ConfigEntry<int> RecipeStationLevel;
        private static ConfigEntry<float> HandScale;

        /// <summary>
        /// Set in CreateItem. Until then, ApplyRecipeFromConfig finds no recipe and returns at
        /// once.
        /// </summary>
        private CustomItem _customItem;
        private Harmony _harmony;

        /// <summary>
        /// Marks the entry IsAdminOnly for the configuration manager. Every spell, health, damage,
        /// reserve and recipe value is bound through this.
        /// </summary>
        private static ConfigDescription Admin(string desc, AcceptableValueBase range = null)
            => new ConfigDescription(desc, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        private void BindConfig()
        {
            // Section names are shared by all the entries bound below and form the headings in the
            // config file.
            const string S = "1 - Czar (synchronizowane z serwera)";
            // Index 0 of each defaults array is a placeholder; levels run from 1.
            float[] durD = { 0f, 60f, 90f, 120f, 150f };
            float[] cdD = { 0f, 8f, 7f, 6f, 5f };
            float[] rngD = { 0f, 25f, 30f, 35f, 40f };
            int[] maxD = { 0, 2, 3, 4, 5 };
            float[] eitrBaseD = { 0f, 30f, 45f, 60f, 80f };
            float[] eitrChargeD = { 0f, 40f, 55f, 70f, 90f };
            float[] starMinD = { 0f, 0.05f, 0.08f, 0.12f, 0.15f };
            float[] starMaxD = { 0f, 0.25f, 0.35f, 0.45f, 0.55f };
            // One entry is bound per level, with the level number appended to the key. For
            // example, "OdnowieniePoziom3" defaults to cdD[3] = 6 s.
            for (int l = 1; l <= MaxLevel; l++)
            {
                DurationL[l] = Config.Bind(S, "CzasPrzyzwaniaPoziom" + l, durD[l], Admin($"Czas życia przywołania przy pełnym ładunku (s) – poziom {l}.", new AcceptableValueRange<float>(5f, 7200f)));
                CooldownL[l] = Config.Bind(S, "OdnowieniePoziom" + l, cdD[l], Admin($"Czas odnowienia (s) – poziom {l}.", new AcceptableValueRange<float>(0f, 600f)));
                RangeL[l] = Config.Bind(S, "ZasiegCelowaniaPoziom" + l, rngD[l], Admin($"Zasięg celowania przywołania (m) – poziom {l}.", new AcceptableValueRange<float>(0f, 200f)));
                // The accepted range already starts at 1, and MaxSummonsFor applies Max(1) again.
                MaxSummonsL[l] = Config.Bind(S, "MaksPrzyzwanPoziom" + l, maxD[l], Admin($"Najwięcej jednocześnie żywych przywołań – poziom {l}.", new AcceptableValueRange<int>(1, 20)));
                EitrBaseL[l] = Config.Bind(S, "EitrBazowyPoziom" + l, eitrBaseD[l], Admin($"Koszt eitru bez ładowania – poziom {l}.", new AcceptableValueRange<float>(0f, 1000f)));
                // This value is also the full extra energy that UlvFlowLife and UlvFlowHp scale
                // by.
                EitrChargeL[l] = Config.Bind(S, "EitrZaLadowaniePoziom" + l, eitrChargeD[l], Admin($"Dodatkowy eitr przy pełnym ładunku – poziom {l}. Przy Ulvie: energia ponad 120, która wydłuża życie i dodaje zdrowia.", new AcceptableValueRange<float>(0f, 1000f)));
                StarMinL[l] = Config.Bind(S, "SzansaGwiazdkiTapPoziom" + l, starMinD[l], Admin($"Szansa na gwiazdkę (★ lub ★★) przy szybkim kliknięciu – poziom {l}.", new AcceptableValueRange<float>(0f, 1f)));
                StarMaxL[l] = Config.Bind(S, "SzansaGwiazdkiPelnyPoziom" + l, starMaxD[l], Admin($"Szansa na gwiazdkę (★ lub ★★) przy pełnym ładunku – poziom {l}. Liniowo między kliknięciem a pełnym.", new AcceptableValueRange<float>(0f, 1f)));
            }
            // StarOdds interpolates between these two shares by charge to decide how much of the
            // star chance goes to ★★.
            DoubleStarShareMin = Config.Bind(S, "UdzialDwochGwiazdekTap", 0.10f, Admin("Jaka część wylosowanych gwiazdek to ★★ przy ładunku 0.", new AcceptableValueRange<float>(0f, 1f)));
            DoubleStarShareMax = Config.Bind(S, "UdzialDwochGwiazdekPelny", 0.30f, Admin("Jaka część wylosowanych gwiazdek to ★★ przy pełnym ładunku.", new AcceptableValueRange<float>(0f, 1f)));
            DurationTapSeconds = Config.Bind(S, "CzasZyciaBazowySekundy", 45f, Admin("Czas życia przywołania przy szybkim kliknięciu; ładunek wydłuża go do czasu poziomu.", new AcceptableValueRange<float>(5f, 600f)));
            ChargeTime = Config.Bind(S, "CzasPelnegoLadowaniaSekundy", 3.0f, Admin("Ile sekund trzymać LPM do pełnego naładowania.", new AcceptableValueRange<float>(0.1f, 10f)));
            DisableLoot = Config.Bind(S, "WylaczLupyPrzyzwan", true, Admin("Usuń łupy z przywołań (bez CharacterDrop)."));

            const string H = "1c - HP przywolan (synchronizowane)";
            HpSkeleton = Config.Bind(H, "HpSzkielet", 60f, Admin("Maks. zdrowie Szkieletu.", new AcceptableValueRange<float>(5f, 800f)));
            HpArcher = Config.Bind(H, "HpLucznik", 50f, Admin("Maks. zdrowie Łucznika.", new AcceptableValueRange<float>(5f, 800f)));
            HpDraugr = Config.Bind(H, "HpDraugr", 110f, Admin("Maks. zdrowie Draugra.", new AcceptableValueRange<float>(5f, 1200f)));
            HpWraith = Config.Bind(H, "HpUpior", 160f, Admin("Maks. zdrowie Upiora.", new AcceptableValueRange<float>(5f, 1200f)));
            HpGhost = Config.Bind(H, "HpDuch", 90f, Admin("Maks. zdrowie Ducha.", new AcceptableValueRange<float>(5f, 1200f)));
            // HpForCharge multiplies base health by star level and by this value, so with 1.0 a ★
            // summon (level 2) has twice the base health.
            HpPerStarMult = Config.Bind(H, "HpMnoznikZaPoziomGwiazdek", 1.0f, Admin("Mnożnik × poziom postaci (1 = baza, 2 = ★, 3 = ★★).", new AcceptableValueRange<float>(0.25f, 3f)));
            HpCapMax = Config.Bind(H, "HpMaksimumCap", 400f, Admin("Twardy strop zdrowia przywołań po skalowaniu.", new AcceptableValueRange<float>(50f, 3000f)));
            // HpForCharge floors this at 0.9, so more charge never lowers health.
            ChargeHpMultMax = Config.Bind(H, "LadowanieHpMnoznikMax", 1.5f, Admin("Przy pełnym ładunku zdrowie × Lerp(0.9, ten mnożnik, ładunek).", new AcceptableValueRange<float>(1f, 3f)));

            const string D = "1d - Obrazenia przywolan (synchronizowane)";
            DmgSkeleton = Config.Bind(D, "ObrazeniaSzkielet", 35f, Admin("Strop obrażeń na cios Szkieletu (0★).", new AcceptableValueRange<float>(5f, 200f)));
            DmgArcher = Config.Bind(D, "ObrazeniaLucznik", 40f, Admin("Strop obrażeń na strzał Łucznika (0★).", new AcceptableValueRange<float>(5f, 200f)));
            DmgDraugr = Config.Bind(D, "ObrazeniaDraugr", 50f, Admin("Strop obrażeń na cios Draugra (0★).", new AcceptableValueRange<float>(5f, 200f)));
            DmgWraith = Config.Bind(D, "ObrazeniaUpior", 60f, Admin("Strop obrażeń na cios Upiora (0★).", new AcceptableValueRange<float>(5f, 250f)));
            DmgGhost = Config.Bind(D, "ObrazeniaDuch", 45f, Admin("Strop obrażeń na cios Ducha (0★).", new AcceptableValueRange<float>(5f, 250f)));
            // Added once for each character level above 1 in DamageCapFor.
            DmgPerStarBonus = Config.Bind(D, "ObrazeniaBonusZaGwiazdke", 5f, Admin("Dodatkowe obrażenia za każdy poziom gwiazdek powyżej 1.", new AcceptableValueRange<float>(0f, 40f)));
            DmgCapMax = Config.Bind(D, "ObrazeniaMaksimum", 70f, Admin("Twardy strop obrażeń na cios dla wszystkich przywołań (bez Ulva).", new AcceptableValueRange<float>(20f, 300f)));
            OrderReachMeters = Config.Bind(D, "RozkazZasiegMetry", 80f, Admin("Jak daleko przywołanie goni cel po rozkazie Do ataku.", new AcceptableValueRange<float>(20f, 200f)));

            const string R = "1b - Rezerwa Eitru (synchronizowane)";
            ReserveSkeleton = Config.Bind(R, "RezerwaSzkielet", 60f, Admin("Eitr zajęty przez żywego Szkieleta.", new AcceptableValueRange<float>(0f, 500f)));
            ReserveArcher = Config.Bind(R, "RezerwaLucznik", 100f, Admin("Eitr zajęty przez żywego Łucznika.", new AcceptableValueRange<float>(0f, 500f)));
            ReserveDraugr = Config.Bind(R, "RezerwaDraugr", 150f, Admin("Eitr zajęty przez żywego Draugra.", new AcceptableValueRange<float>(0f, 600f)));
            ReserveWraith = Config.Bind(R, "RezerwaUpior", 220f, Admin("Eitr zajęty przez żywego Upiora (L4).", new AcceptableValueRange<float>(0f, 800f)));
            ReserveGhost = Config.Bind(R, "RezerwaDuch", 180f, Admin("Eitr zajęty przez żywego Ducha (L4).", new AcceptableValueRange<float>(0f, 800f)));
            PrefabSkeleton = Config.Bind(R, "PrefabSzkielet", "Skeleton", Admin("Nazwa prefabu z gry."));
            PrefabArcher = Config.Bind(R, "PrefabLucznik", "Draugr_Ranged", Admin("Nazwa prefabu z gry (łucznik)."));
            PrefabDraugr = Config.Bind(R, "PrefabDraugr", "Draugr", Admin("Nazwa prefabu z gry."));
            PrefabWraith = Config.Bind(R, "PrefabUpior", "Wraith", Admin("Nazwa prefabu z gry."));
            PrefabGhost = Config.Bind(R, "PrefabDuch", "Ghost", Admin("Nazwa prefabu z gry."));

            const string P = "2 - Przepis (synchronizowane z serwera)";
            RecipeStation = Config.Bind(P, "Stacja", "piece_workbench", Admin("Prefab stacji rzemieślniczej."));
            RecipeStationLevel = Config.Bind(P, "PoziomStacjiBazowy", 1, Admin("Poziom stacji do wytworzenia.", new AcceptableValueRange<int>(1, 10)));
            // Index 0 is an empty placeholder so that defRecipe[l] lines up with level l.
            string[] defRecipe = { "", "Resin:6,BoneFragments:10,TrophySkeleton:1", "Resin:8,BoneFragments:15,WitheredBone:2",
                                   "Resin:10,WitheredBone:5,TrophyDraugr:1", "Resin:12,WitheredBone:8,Silver:2" };
            for (int l = 1; l <= MaxLevel; l++)
            {
                // Level 1 is stored under "KosztWytworzenia" and the upgrades under
                // "KosztPoziom2".."KosztPoziom4".
                string key = l == 1 ? "KosztWytworzenia" : "KosztPoziom" + l;
                RecipeL[l] = Config.Bind(P, key, defRecipe[l], Admin(l == 1
                    ? "Składniki do wytworzenia runy (poziom 1). Format: Prefab:ilość."
                    : $"Składniki ulepszenia do poziomu {l}. Format: Prefab:ilość."));
                // Any local edit to an ingredient string rebuilds the live recipe at once. The
                // sender and arguments are discarded.
                RecipeL[l].SettingChanged += (_, _) => ApplyRecipeFromConfig();
            }
            // Changes to the station or its level take effect the same way as ingredient changes.
            RecipeStation.SettingChanged += (_, _) => ApplyRecipeFromConfig();
            RecipeStationLevel.SettingChanged += (_, _) => ApplyRecipeFromConfig();

            const string U = "4 - Sterowanie (lokalne)";
            // With KeyCode.None there is no extra charge key.
            AltKey = Config.Bind(U, "KlawiszAlternatywny", KeyCode.None, "Opcjonalny dodatkowy klawisz ładowania. None = wyłączony.");
            ShowChargeBar = Config.Bind(U, "PokazWskaznikLadowania", true, "Okrągły wskaźnik ładowania wokół celownika.");
            ShowAimMarker = Config.Bind(U, "PokazZnacznikCelu", true, "Podczas ładowania pokazuj znacznik miejsca przywołania.");
            ShowRadiusCircle = Config.Bind(U, "PokazPromienNaPowierzchni", false, "Opcjonalny okrąg przy znaczniku (zwykle zbędny).");
            ShowSummonHud = Config.Bind(U, "PokazWyborTypu", true, "Pasek z wybranym rodzajem przywołania (kółko myszy) i lista rodzajów.");
            ShowEitrReserveBar = Config.Bind(U, "PokazPasekRezerwyEitru", false, "Opcjonalny cienki pasek rezerwy pod eitrem (domyślnie wyłączony).");
            const string V = "5 - Wyglad (lokalne)";
            GlyphHeight = Config.Bind(V, "WysokoscZnacznikaMetry", 0.15f, new ConfigDescription("Wysokość znacznika nad powierzchnią.", new AcceptableValueRange<float>(0f, 4f)));
            HandScale = Config.Bind(V, "RozmiarRunyWDloni", 0.4f, new ConfigDescription("Skala modelu runy w dłoni.", new AcceptableValueRange<float>(0.05f, 3f)));
            BoundaryAlpha = Config.Bind(V, "GranicaPrzezroczystosc", 0.35f, new ConfigDescription("Krycie okręgu (jeśli włączony).", new AcceptableValueRange<float>(0.05f, 1f)));
            BoundaryWidth = Config.Bind(V, "GranicaGrubosc", 0.05f, new ConfigDescription("Grubość linii.", new AcceptableValueRange<float>(0.01f, 0.3f)));
            const string W = "6 - Dzwieki (lokalne)";
            SoundEnabled = Config.Bind(W, "DzwiekiWlaczone", true, "Dźwięki ładowania i przywołania.");
            SoundVolume = Config.Bind(W, "GlosnoscDzwiekow", 0.65f, new ConfigDescription("Głośność dźwięków runy.", new AcceptableValueRange<float>(0f, 1f)));
            UseGameSounds = Config.Bind(W, "DzwiekiZGry", true, "Najpierw szukaj dźwięków w grze; brak = synteza.");
        }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            BindConfig();

            // CreateItem waits for this event because both the base prefab and the ingredient
            // prefabs come from the game.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
            // A server sync changes recipe values without a local SettingChanged.
            SynchronizationManager.OnConfigurationSynchronized += (_, _) => ApplyRecipeFromConfig();
            AddLocalizations();
            // This instance is passed to every TryApply and Register call below.
            _harmony = new Harmony(PluginGUID);
            TooltipPatch.TryApply(_harmony);
            ControlsPatch.TryApply(_harmony);
            CameraZoomBlock.TryApply(_harmony);
            MagiaRuniczna.RequirementPatch.TryApply(_harmony);
            // Wspólne łatki przywołań: właściciel, rezerwa eitru; Berkano nie leczy nieumarłych.
            MagiaSummonPatches.Register(_harmony, new MagiaSummonPatches.Kind(
                PluginName, Log,
                c =>
                {
                    // A character counts as one of this rune's summons only if it has a
                    // DanceMinion component. Its OwnerPid is returned; anything else yields null.
                    DanceMinion m = c != null ? c.GetComponent<DanceMinion>() : null;
                    return m != null ? (long?)m.OwnerPid : null;
                },
                pid => DanceMinion.ReservedFor(pid),
                () => true));
            // These patches are applied after the shared summon patches have been registered.
            MinionSync.TryApply(_harmony);
            MinionDamagePatch.TryApply(_harmony);
            MinionPackAI.TryApply(_harmony);
            MinionHudPatch.TryApply(_harmony);

            // The components live on the plugin's own GameObject, so they exist as long as the
            // plugin does.
            gameObject.AddComponent<RuneCaster>();
            gameObject.AddComponent<EitrReserveBar>();
            gameObject.AddComponent<MinionSyncDriver>();
            Log.LogInfo(PluginName + " " + PluginVersion + " załadowany.");
        }

        /// <summary>
        /// The level is first bounded to 1..MaxLevel, so 0 becomes 1 and 7 becomes 4. It is then
        /// passed with MaxLevel to MagiaEnergyLevel.Clamp, and the result indexes the per-level
        /// arrays.
        /// </summary>
        internal static int ClampLevel(int level) => MagiaEnergyLevel.Clamp(Mathf.Clamp(level, 1, MaxLevel), MaxLevel);

        internal static float CooldownFor(int level)
        {
            // The configured cooldown is first capped by MagiaBookItem.CapCooldown and then scaled
            // by the belt multiplier. If the belt call throws, the error is logged and the capped
            // value is returned unscaled.
            float cd = MagiaBookItem.CapCooldown(CooldownL[ClampLevel(level)].Value);
            try { cd *= MagiaBeltPas684.DanceOrderCdMul(); } catch (Exception e) { MagiaLog.Site("Dance.CdPas", e); }
            return cd;
        }
        internal static float RangeFor(int level) => RangeL[ClampLevel(level)].Value;
        /// <summary>
        /// The Max(1) ensures at least one live summon is allowed.
        /// </summary>
        internal static int MaxSummonsFor(int level) => Mathf.Max(1, MaxSummonsL[ClampLevel(level)].Value);
        internal static float EitrBaseFor(int level) => Mathf.Max(0f, EitrBaseL[ClampLevel(level)].Value);
        internal static float EitrChargeFor(int level) => Mathf.Max(0f, EitrChargeL[ClampLevel(level)].Value);
        /// <summary>
        /// Charge is clamped, so overcharge never costs more than base + full charge. Example at
        /// level 2 with defaults and half charge: 45 + 55 × 0.5 = 72.5 eitr.
        /// </summary>
        internal static float EitrCostFor(int level, float charge) => EitrBaseFor(level) + EitrChargeFor(level) * Mathf.Clamp01(charge);

        /// <summary>
        /// From the tap lifetime to the level lifetime, linear in charge, plus the belt bonus.
        /// </summary>
        internal static float DurationForCharge(int level, float charge)
        {
            // At least 1 s, so the tap clamp below always has a valid range.
            float levelMax = Mathf.Max(1f, DurationL[ClampLevel(level)].Value);
            float tap = DurationTapSeconds != null ? DurationTapSeconds.Value : 45f;
            // Example at level 1 with defaults: tap 45, levelMax 60, charge 0.5 gives 52.5 s. If
            // the level lifetime were 30, the tap value is clamped to 30 and every charge gives
            // 30.
            float dur = Mathf.Lerp(Mathf.Clamp(tap, 1f, levelMax), levelMax, Mathf.Clamp01(charge));
            // The belt bonus is added after interpolation. If the call throws, the error is logged
            // and the interpolated lifetime is kept.
            try { dur += MagiaBeltPas684.DanceTtlBonus(false); } catch (Exception e) { MagiaLog.Site("Dance.TtlPas", e); }
            return dur;
        }

        /// <summary>
        /// Ulv fed by the held flow: energy above the 120 base raises life and health in proportion
        /// (full extra = EitrChargeFor of the level).
        /// </summary>
        internal static float UlvFlowLife(int level, float charge)
        {
            // UlvRules.Life and UlvRules.Cost are the base figures, and this level's charge eitr
            // is the full extra. The belt bonus is then requested with true, unlike the false in
            // DurationForCharge.
            float life = MagiaHagalazChargeRules.UlvScaled(UlvRules.Life, UlvRules.Cost, EitrChargeFor(level), charge);
            try { life += MagiaBeltPas684.DanceTtlBonus(true); } catch (Exception e) { MagiaLog.Site("Dance.UlvTtlPas", e); }
            return life;
        }
        internal static float UlvFlowHp(int level, float charge)
            => MagiaHagalazChargeRules.UlvScaled(UlvRules.Hp, UlvRules.Cost, EitrChargeFor(level), charge);

        private static float HpFor(SummonKind kind)
        {
            // The literal numbers are used before BindConfig has run (null entries) and for any
            // kind not listed here.
            float raw = kind switch
            {
                SummonKind.Skeleton => HpSkeleton != null ? HpSkeleton.Value : 60f,
                SummonKind.Archer => HpArcher != null ? HpArcher.Value : 50f,
                SummonKind.Draugr => HpDraugr != null ? HpDraugr.Value : 110f,
                SummonKind.Wraith => HpWraith != null ? HpWraith.Value : 160f,
                SummonKind.Ghost => HpGhost != null ? HpGhost.Value : 90f,
                _ => 60f
            };
            // At least 1 health, whatever the config holds.
            return Mathf.Max(1f, raw);
        }

        /// <summary>
        /// Health scaled by star level and charge, capped. Ulv keeps its fixed 80 (the flow version
        /// is UlvFlowHp).
        /// </summary>
        internal static float HpForCharge(SummonKind kind, int starLevel, float charge)
        {
            // Ulv skips stars, charge, the belt multiplier and the cap entirely.
            if (UlvRules.Is(kind)) return UlvRules.Hp;
            // With the floors on these two values, health never grows less than 0.25 per star
            // level and never falls with more charge.
            float perStar = HpPerStarMult != null ? Mathf.Max(0.25f, HpPerStarMult.Value) : 1f;
            float chargeMax = ChargeHpMultMax != null ? Mathf.Max(0.9f, ChargeHpMultMax.Value) : 1.5f;
            // Max(1, starLevel) treats level 0 as 1. Example for a Draugr with defaults at star
            // level 2: full charge gives 110 × 2 × 1 × 1.5 = 330, and zero charge gives 110 × 2 ×
            // 0.9 = 198.
            float hp = HpFor(kind) * Mathf.Max(1, starLevel) * perStar * Mathf.Lerp(0.9f, chargeMax, Mathf.Clamp01(charge));
            // The belt multiplier is applied before the cap, so it cannot lift health past the
            // cap. If the call throws, the error is logged and the multiplier is skipped.
            try { hp *= MagiaBeltPas684.DanceMinionHpMul(); } catch (Exception e) { MagiaLog.Site("Dance.HpPas", e); }
            float cap = HpCapMax != null ? Mathf.Max(1f, HpCapMax.Value) : 400f;
            // Example: a Draugr at star level 3 with full charge reaches 110 × 3 × 1.5 = 495,
            // which is capped to 400 by default.
            return Mathf.Min(Mathf.Max(1f, hp), cap);
        }

        /// <summary>
        /// Damage cap per hit. Ulv bites by the rune level (20/25/30/36); the others depend on kind
        /// and stars only, never on the cast level.
        /// </summary>
        internal static float DamageCapFor(SummonKind kind, int characterLevel, int castLevel)
        {
            // Only for Ulv does the cast level matter; every other kind ignores castLevel.
            if (UlvRules.Is(kind)) return UlvRules.Bite(castLevel);
            float raw = kind switch
            {
                SummonKind.Skeleton => DmgSkeleton != null ? DmgSkeleton.Value : 35f,
                SummonKind.Archer => DmgArcher != null ? DmgArcher.Value : 40f,
                SummonKind.Draugr => DmgDraugr != null ? DmgDraugr.Value : 50f,
                SummonKind.Wraith => DmgWraith != null ? DmgWraith.Value : 60f,
                SummonKind.Ghost => DmgGhost != null ? DmgGhost.Value : 45f,
                _ => 35f
            };
            float bonus = DmgPerStarBonus != null ? DmgPerStarBonus.Value : 5f;
            float max = DmgCapMax != null ? DmgCapMax.Value : 70f;
            // The bonus counts character levels above 1. The result stays between 10 and the cap,
            // and the cap is never below 10, so the clamp range is always valid. Example for a
            // Wraith: level 3 gives 60 + 2 × 5 = 70; level 4 gives 75, clamped to 70.
            return Mathf.Clamp(raw + Mathf.Max(0, characterLevel - 1) * bonus, 10f, Mathf.Max(10f, max));
        }

        /// <summary>
        /// One roll splits into ★★ (two) and ★ (one); together they make the star chance of the
        /// level at this charge.
        /// </summary>
        internal static void StarOdds(int level, float charge, out float oneStar, out float twoStar)
        {
            // The same clamped level indexes both star arrays.
            int l = ClampLevel(level);
            float c = Mathf.Clamp01(charge);
            float min = StarMinL[l] != null ? StarMinL[l].Value : 0.05f;
            float max = StarMaxL[l] != null ? StarMaxL[l].Value : 0.25f;
            // Interpolating toward Max(min, max) means a full-charge value set below the tap value
            // cannot lower the chance as charge rises. The total is kept in 0..1.
            float total = Mathf.Clamp01(Mathf.Lerp(min, Mathf.Max(min, max), c));
            float shareMin = DoubleStarShareMin != null ? DoubleStarShareMin.Value : 0.10f;
            float shareMax = DoubleStarShareMax != null ? DoubleStarShareMax.Value : 0.30f;
            // The ★★ share is carved out of the total, so oneStar + twoStar always equals total.
            // Example at level 1 with defaults: full charge gives total 0.25, share 0.30, so ★★
            // 0.075 and ★ 0.175. Zero charge gives 0.05 × 0.10, so ★★ 0.005 and ★ 0.045.
            twoStar = total * Mathf.Clamp01(Mathf.Lerp(shareMin, shareMax, c));
            oneStar = total - twoStar;
        }

        internal static bool IsRune(ItemDrop.ItemData item)
        {
            // A book acting as this rune is accepted before the item's own data is checked.
            if (MagiaBookAccess.IsBookActingAs(MagiaRuneId.Dance, item)) return true;
            if (item?.m_shared == null) return false;
            string n = item.m_shared.m_name ?? "";
            // Three tests in turn: an exact case-insensitive token match, a substring of the
            // shared name, then the drop prefab's name.
            if (string.Equals(n, ItemToken, StringComparison.OrdinalIgnoreCase)) return true;
            if (n.IndexOf("runeofdancemacabre", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // An exception while reading the prefab is logged through MagiaLog.Site, and the check
            // falls through to false.
            try { GameObject d = item.m_dropPrefab; if (d != null && string.Equals(d.name, ItemPrefabName, StringComparison.OrdinalIgnoreCase)) return true; }
            catch (Exception ex) { MagiaLog.Site("Dance.IsRune#1", ex); }
            return false;
        }

        private void OnVanillaPrefabsAvailable()
        {
            // Unsubscribing first means a later raise of this event does not create a second item.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            // On failure the error is logged and the plugin keeps running without the item.
            try { CreateItem(); } catch (Exception e) { Log.LogError("Nie udało się utworzyć przedmiotu: " + e); }
        }

        private void AddLocalizations()
        {
            // Keys are given without the '$' that ItemToken and the item description carry.
            var pl = new Dictionary<string, string>
            {
                ["item_runeofdancemacabre"] = "Runa Dance Macabre — Hagalaz",
                ["item_runeofdancemacabre_desc"] = "Hagalaz – taniec umarłych. Kółko myszy wybiera rodzaj przywołania (Szkielet, Łucznik, Draugr, Upiór, Duch albo Ulv). Przytrzymaj lewy przycisk myszy i puść: przywołujesz jednego; każde żywe przywołanie zajmuje część eitru jako rezerwę. Celownik na wrogu: E = Do ataku! Celownik na swoim przywołańcu: prawy przycisk myszy trzymany 1,5 sekundy go odsyła. Krótkie kliknięcie = rzut kością."
            };
            var loc = LocalizationManager.Instance.GetLocalization();
            loc.AddTranslation("Polish", pl);
            // English receives its own copy of the Polish texts, not the same dictionary object.
            loc.AddTranslation("English", new Dictionary<string, string>(pl));
        }

        private static Sprite LoadIcon()
        {
            try
            {
                using Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("RuneOfDanceMacabre.icon.png");
                if (s == null) return null;
                byte[] data = new byte[s.Length];
                int off = 0;
                // Stream.Read may return fewer bytes than requested, so the loop keeps reading
                // until the buffer is full or a read returns 0.
                while (off < data.Length) { int read = s.Read(data, off, data.Length - off); if (read <= 0) break; off += read; }
                // A 2×2 placeholder texture. LoadImage replaces its size and pixels with those of
                // the decoded PNG.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                tex.filterMode = FilterMode.Trilinear; tex.wrapMode = TextureWrapMode.Clamp; tex.anisoLevel = 4;
                // LoadImage is looked up by reflection. If the method is not found or decoding
                // fails, the result is null.
                MethodInfo load = typeof(ImageConversion).GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Texture2D), typeof(byte[]) }, null);
                if (load == null || !(bool)load.Invoke(null, new object[] { tex, data })) return null;
                tex.name = "RuneOfDanceMacabre_icon";
                // The sprite covers the whole texture, with its pivot at the centre and 100 pixels
                // per unit.
                return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception e) { Log.LogWarning("Nie udało się wczytać ikony: " + e.Message); return null; }
        }

        /// <summary>Tabela składników: prefab → ilości [0, L1, L2, L3, L4].</summary>
        private static Dictionary<string, int[]> BuildAmountTable()
        {
            // Keys ignore case, so "resin" and "Resin" share one row. Amounts for the same prefab
            // within a level are added together: "Resin:6,resin:2" at level 1 gives arr[1] = 8.
            var table = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            for (int l = 1; l <= MaxLevel; l++)
                foreach (string part in (RecipeL[l].Value ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] kv = part.Trim().Split(':');
                    // A part is skipped with a warning if it has no colon, a blank name, or an
                    // amount that is not an integer above 0. Only the first two colon-separated
                    // pieces are used.
                    if (kv.Length < 2 || string.IsNullOrWhiteSpace(kv[0]) || !int.TryParse(kv[1].Trim(), out int amt) || amt <= 0)
                    { Log.LogWarning($"Pomijam niepoprawny składnik: '{part}'"); continue; }
                    if (!table.TryGetValue(kv[0].Trim(), out int[] arr)) table[kv[0].Trim()] = arr = new int[MaxLevel + 1];
                    arr[l] += amt;
                }
            return table;
        }

        /// <summary>Pierwsza niezerowa ilość od poziomu 2; dokładną tabelę niesie RequirementPatch.</summary>
        private static int FallbackPerLevel(int[] v)
        {
            // The default rows give: Resin [0,6,8,10,12] → 8, WitheredBone [0,0,2,5,8] → 2,
            // BoneFragments [0,10,15,0,0] → 15, TrophySkeleton [0,1,0,0,0] → 0.
            for (int p = 2; p <= MaxLevel; p++) if (v[p] > 0) return v[p];
            return 0;
        }

        private void CreateItem()
        {
            // Each requirement gets the level-1 amount, the fallback per-level amount and recovery
            // on. Later changes go through ApplyRecipeFromConfig instead.
            var cfg = new ItemConfig
            {
                Name = ItemToken,
                Description = "$item_runeofdancemacabre_desc",
                CraftingStation = RecipeStation.Value,
                MinStationLevel = RecipeStationLevel.Value,
                Requirements = BuildAmountTable().Where(kv => kv.Value[1] > 0 || FallbackPerLevel(kv.Value) > 0)
                    .Select(kv => new RequirementConfig(kv.Key, kv.Value[1], FallbackPerLevel(kv.Value), true)).ToArray(),
                Amount = 1, Weight = 0.4f, StackSize = 1
            };
            Sprite icon = LoadIcon();
            if (icon != null) cfg.Icon = icon;

            // Jotunn builds the item as a clone of BaseItemPrefab. The edits below change that
            // clone's shared data.
            _customItem = new CustomItem(ItemPrefabName, BaseItemPrefab, cfg);
            var sh = _customItem.ItemDrop.m_itemData.m_shared;
            // The item becomes a one-handed tool. Its attacks cost no stamina or eitr and do not
            // consume the item.
            sh.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            sh.m_attachOverride = ItemDrop.ItemData.ItemType.None;
            sh.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
            sh.m_buildPieces = null;
            sh.m_equipStatusEffect = null;
            sh.m_setStatusEffect = null;
            if (sh.m_attack != null) { sh.m_attack.m_attackStamina = 0f; sh.m_attack.m_attackEitr = 0f; sh.m_attack.m_consumeItem = false; }
            if (sh.m_secondaryAttack != null) { sh.m_secondaryAttack.m_attackStamina = 0f; sh.m_secondaryAttack.m_attackEitr = 0f; sh.m_secondaryAttack.m_consumeItem = false; }

            // Visual steps are wrapped separately, so a failure only logs a warning and leaves the
            // base model in place.
            try { AddHandAttach(_customItem.ItemPrefab); } catch (Exception e) { Log.LogWarning("Model w dłoni pominięty: " + e.Message); }
            // This must run after AddHandAttach, because it keeps every renderer under the
            // "attach" child and hides the rest.
            try { ReplaceGroundVisual(_customItem.ItemPrefab); } catch (Exception e) { Log.LogWarning("Model na ziemi pominięty: " + e.Message); }

            // Maximum quality equals MaxLevel, so the item can be upgraded up to level 4. The
            // stack size is kept at 1.
            sh.m_maxQuality = MaxLevel;
            sh.m_maxStackSize = 1;
            // Durability is switched off but still set to full, so the item shows no wear and
            // cannot be repaired.
            sh.m_useDurability = false;
            sh.m_destroyBroken = false;
            sh.m_maxDurability = 100f;
            sh.m_canBeReparied = false;
            _customItem.ItemDrop.m_autoDestroy = false;
            _customItem.ItemDrop.m_itemData.m_durability = sh.m_maxDurability;
            sh.m_value = 0;
            sh.m_teleportable = true;
            // HardenAsPermanentTool runs three times: before AddItem, right after it, and again
            // once items are registered.
            SharedRuneItemSetup.HardenAsPermanentTool(sh);
            try { SharedRuneItemSetup.ApplyQualityIcons(sh, RuneVisual.GlyphTexture(), RuneVisual.GlyphColor); }
            catch (Exception e) { Log.LogWarning($"Ikony jakości pominięte: {e.Message}"); }

            ItemManager.Instance.AddItem(_customItem);
            SharedRuneItemSetup.HardenAsPermanentTool(_customItem.ItemDrop.m_itemData.m_shared);
            // After the game registers items, the rune's data is hardened again and the recipe is
            // rebuilt from the current config.
            ItemManager.OnItemsRegistered += () =>
            {
                try { SharedRuneItemSetup.HardenAsPermanentTool(_customItem?.ItemDrop?.m_itemData?.m_shared); } catch (Exception e) { MagiaLog.Site("Dance.CreateItem#1", e); }
                ApplyRecipeFromConfig();
            };
            // An immediate attempt. It does nothing if Jotunn has not built the Recipe yet.
            ApplyRecipeFromConfig();
            Log.LogInfo("Dodano przedmiot " + ItemPrefabName + ".");
        }

        private static void AddHandAttach(GameObject prefab)
        {
            // Any "attach" child inherited from the base prefab is destroyed at once, so Find
            // cannot return the old one later.
            Transform old = prefab.transform.Find("attach");
            if (old != null) UnityEngine.Object.DestroyImmediate(old.gameObject);
            GameObject attach = new GameObject("attach");
            attach.transform.SetParent(prefab.transform, false);
            // Created inactive. It is still found by name in ReplaceGroundVisual.
            attach.SetActive(false);
            RuneVisual.BuildItem(attach.transform, 0.32f, "HandItem", 1);
            // The hand scale is clamped again to the range of its config entry.
            attach.transform.localScale = Vector3.one * Mathf.Clamp(HandScale.Value, 0.05f, 3f);
        }

        private static void ReplaceGroundVisual(GameObject prefab)
        {
            Transform keep = prefab.transform.Find("attach");
            // Renderers, particle systems and lights of the base model are hidden unless they sit
            // under "attach". If there is no "attach" child, all of them are hidden.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                if (keep == null || !r.transform.IsChildOf(keep)) r.enabled = false;
            foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
                if (keep == null || !ps.transform.IsChildOf(keep)) ps.gameObject.SetActive(false);
            foreach (Light l in prefab.GetComponentsInChildren<Light>(true))
                if (keep == null || !l.transform.IsChildOf(keep)) l.enabled = false;
            // The rune model for the ground is built on the prefab root, after the base visuals
            // have been hidden.
            RuneVisual.BuildItem(prefab.transform, 0.22f, "GroundItem", 1);
        }

        internal void ApplyRecipeFromConfig()
        {
            try
            {
                // Before CreateItem, or while Jotunn has no built Recipe, the method returns
                // without changes.
                Recipe recipe = _customItem?.Recipe?.Recipe;
                if (recipe == null) return;
                var reqs = new List<Piece.Requirement>();
                foreach (var kv in BuildAmountTable())
                {
                    // Ingredients are resolved through Jotunn's prefab cache. Unknown names or
                    // prefabs without an ItemDrop are warned about and skipped.
                    GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(kv.Key);
                    var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop == null) { Log.LogWarning($"Nieznany składnik przepisu: {kv.Key}"); continue; }
                    int[] v = kv.Value;
                    if (v.All(x => x <= 0)) continue;
                    // The game fields get the level-1 amount and one per-level fallback. The full
                    // per-level array is registered with RequirementPatch alongside the
                    // requirement.
                    var req = new Piece.Requirement { m_resItem = drop, m_amount = v[1], m_amountPerLevel = FallbackPerLevel(v), m_recover = true };
                    MagiaRuniczna.RequirementPatch.Register(req, v);
                    reqs.Add(req);
                }
                // An empty result keeps the previous resources, so the recipe never becomes free.
                if (reqs.Count == 0) { Log.LogWarning("Przepis pusty – pozostawiam poprzedni."); return; }
                recipe.m_resources = reqs.ToArray();
                // The station level is at least 1, whatever the config holds.
                recipe.m_minStationLevel = Mathf.Max(1, RecipeStationLevel.Value);
                // An empty internal name leaves the recipe with no crafting station.
                string internalName = CraftingStations.GetInternalName(RecipeStation.Value);
                if (string.IsNullOrEmpty(internalName)) recipe.m_craftingStation = null;
                else
                {
                    GameObject st = PrefabManager.Cache.GetPrefab<GameObject>(internalName);
                    var station = st ? st.GetComponent<CraftingStation>() : null;
                    // If the station prefab cannot be found, a warning is logged and the recipe
                    // keeps its previous station.
                    if (station != null) recipe.m_craftingStation = station;
                    else Log.LogWarning("Nieznana stacja: " + RecipeStation.Value);
                }
            }
            catch (Exception e) { Log.LogWarning("Błąd aktualizacji przepisu: " + e.Message); }
        }
    }
}
