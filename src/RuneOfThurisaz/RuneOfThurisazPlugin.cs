/*
 * Adds a craftable rune item to the game, binds its server-synchronized tunables and provides the
 * per-level values that other code reads. Awake binds the config first, then subscribes to prefab
 * availability and config sync, adds text, applies Harmony patches and attaches RuneCaster. The
 * item, the wall prefab and the effects are created in a one-shot handler once vanilla prefabs
 * exist. The recipe is rebuilt from the config strings when a recipe entry changes, when config
 * syncs, when items are registered and right after the item is added. Most static getters clamp
 * the level into 1..MaxLevel, and several fall back to hardcoded defaults while an entry is still
 * null.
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
using MagiaRuniczna.Core;
using UnityEngine;

namespace RuneOfThurisaz
{
    /// <summary>
    /// Clients need the mod with a matching minor version to connect, and admin-only entries are
    /// pushed from the server under AdminOnlyStrictness.Always.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class RuneOfThurisazPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also serves as the Harmony instance id, so every patch applied in Awake shares
        /// it.
        /// </summary>
        public const string PluginGUID = "telnoza.runeofthurisaz";
        public const string PluginName = "Rune of Thurisaz";
        public const string PluginVersion = "0.42.218";

        /// <summary>
        /// IsRune compares the drop prefab name against ItemPrefabName, while ItemToken is both the
        /// shared item name and the localization key (with a leading $).
        /// </summary>
        public const string ItemPrefabName = "RuneOfThurisaz";
        public const string ItemToken = "$item_runeofthurisaz";
        /// <summary>
        /// CustomItem clones this vanilla prefab as the base for the rune, and ReplaceGroundVisual
        /// later hides its visuals.
        /// </summary>
        public const string BaseItemPrefab = "SurtlingCore";
        public const string ZonePrefabName = "RuneOfThurisaz_Wall";

        /// <summary>
        /// Assigned at the start of Awake, before anything that could read it.
        /// </summary>
        internal static RuneOfThurisazPlugin Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// Stays null until PressureWall.CreatePrefab succeeds inside the vanilla-prefab handler; a
        /// failure there is only logged.
        /// </summary>
        internal static GameObject ZonePrefab;

        /// <summary>
        /// Matches shared.m_maxQuality set in RegisterItem. The per-level arrays hold MaxLevel + 1
        /// slots so a level can be used directly as the index; slot 0 is never bound.
        /// </summary>
        public const int MaxLevel = 4;

        internal static ConfigEntry<float> BleedDps;
        internal static ConfigEntry<float> BleedDuration;
        internal static ConfigEntry<float> BleedChargeThresh;
        internal static ConfigEntry<float> WallTickEitr;
        internal static ConfigEntry<float> WallPushMul;
        internal static ConfigEntry<bool> TreeDamageOn;
        internal static ConfigEntry<float> AimRangeMeters;
        internal static ConfigEntry<float> AimCharacterMeters;
        internal static ConfigEntry<float> AimFallbackMeters;
        internal static ConfigEntry<float> BoltFlightSeconds;

        /// <summary>
        /// Built lazily on first use in VolleyTotal and WallDamageFor, then reused for every later
        /// call.
        /// </summary>
        private static MrScaleRule s_volleyRule, s_wallRule;
        /// <summary>
        /// Marks an entry IsAdminOnly, so only admins can change it and the server's value replaces
        /// the client's under the sync mode above.
        /// </summary>
        private static ConfigDescription Admin(string desc, AcceptableValueBase range = null) =>
            new ConfigDescription(desc, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        /// <summary>
        /// Indices 1..MaxLevel are bound in BindConfig, and readers index them through ClampLevel.
        /// </summary>
        internal static ConfigEntry<float>[] MaxWidthL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] StopSecL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] KnockForceL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] DamageL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] CooldownL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] WallDpsL = new ConfigEntry<float>[5];

        internal static ConfigEntry<int> MaxWalls;
        internal static ConfigEntry<float> StartWidth;
        internal static ConfigEntry<float> WaveRadius;
        internal static ConfigEntry<float> ChargeTime;
        internal static ConfigEntry<float> WaveBaseCost, WaveChargeCost;
        internal static ConfigEntry<float> WallPlaceCost, WallExpandCostPerMeter;
        internal static ConfigEntry<float> StartPool;
        internal static ConfigEntry<float> StopEitrBase;
        internal static ConfigEntry<float> KnockEitrBase;
        internal static ConfigEntry<float> ImmunitySec;
        internal static ConfigEntry<float> ReleaseStripDepth;
        internal static ConfigEntry<float> ReleaseBaseCost;
        internal static ConfigEntry<float> ReleaseChargeCost;
        internal static ConfigEntry<float> GlyphHeight;
        internal static ConfigEntry<float> WallThickness;
        internal static ConfigEntry<float> WallHeight;

        /// <summary>
        /// Each string lists "Item:amount" pairs separated by commas or semicolons;
        /// BuildAmountTable merges all levels into one table per ingredient.
        /// </summary>
        internal static ConfigEntry<string>[] RecipeL = new ConfigEntry<string>[5];
        internal static ConfigEntry<string> RecipeStation;
        internal static ConfigEntry<int> RecipeStationLevel;

        internal static ConfigEntry<bool> SoundEnabled;
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<bool> UseGameSounds;
        internal static ConfigEntry<KeyCode> AltKey;
        internal static ConfigEntry<float> HandScale;
        internal static ConfigEntry<bool> ShowChargeBar;
        internal static ConfigEntry<bool> DispelEnabled;
        internal static ConfigEntry<bool> DispelOwnOnly;
        internal static ConfigEntry<float> PourRate;

        /// <summary>
        /// Null until RegisterItem runs; ApplyRecipeFromConfig returns early while there is no
        /// recipe to edit.
        /// </summary>
        private CustomItem _customItem;
        private Harmony _harmony;

        /// <summary>Binds every tunable.</summary>
        private void BindConfig()
        {
            // The default tables are indexed by level, with a placeholder 0 in slot 0 to match the
            // unused index.
            float[] legacyDamage = { 0f, 60f, 70f, 84f, 100f };
            float[] legacyWallDps = { 0f, 6f, 9f, 13f, 18f };

            // Each level gets its own key, so level 3 of the width table reads
            // MaxSzerokoscMetryPoziom3 with a default of 8 m inside the 2–20 range.
            for (int l = 1; l <= MaxLevel; l++)
            {
                float[] legacyWidth = { 0f, 4f, 6f, 8f, 10f };
                MaxWidthL[l] = Config.Bind("1 - Thurisaz (presja / granica)", $"MaxSzerokoscMetryPoziom{l}", legacyWidth[l],
                    Admin($"Maks. szerokość ściany L{l} (m). Start zawsze 2 m.", new AcceptableValueRange<float>(2f, 20f)));
                float[] legacyStop = { 0f, 2.0f, 2.8f, 3.5f, 4.2f };
                StopSecL[l] = Config.Bind("1 - Thurisaz (presja / granica)", $"CzasZatrzymaniaV2Poziom{l}", legacyStop[l],
                    Admin($"Czas zatrzymania ruchu L{l} (s). Klucz V2 — stare CzasZatrzymania* ignorowane.", new AcceptableValueRange<float>(0.3f, 8f)));
                float[] legacyKnock = { 0f, 0f, 0f, 40f, 58f };
                // Levels 1 and 2 default to 0 knock, so at those levels a hit only stops the
                // target.
                KnockForceL[l] = Config.Bind("1 - Thurisaz (presja / granica)", $"SilaOdrzutuV2Poziom{l}", legacyKnock[l],
                    Admin($"Siła odrzutu L{l} (0 = tylko stop). L1–L2 = 0. Klucz V2.", new AcceptableValueRange<float>(0f, 80f)));
                // The default is whatever MrSpec.Level returns for this key and level, with the
                // table value passed in as its third argument.
                DamageL[l] = Config.Bind("1 - Thurisaz (presja / granica)", $"ObrazeniaSalwyV6Poziom{l}", MrSpec.Level("thurisaz_salwa.staly", l, legacyDamage[l]),
                    Admin($"0.36.96: łączne obrażenia pełnej salwy (5 kolców, pełny ładunek), poziom {l}. Każdy kolec to jedna piąta; skala ładunku od 0,5 do 1; dzielone przez masę do potęgi 0,35. Stare ObrazeniaSalwyV3* nie są czytane.", new AcceptableValueRange<float>(0f, 120f)));
                float[] legacyCooldown = { 0f, 3f, 2.5f, 2f, 1.5f };
                CooldownL[l] = Config.Bind("1 - Thurisaz (presja / granica)", $"OdnowieniePoziom{l}", legacyCooldown[l],
                    Admin($"Odnowienie rzutu L{l} (s).", new AcceptableValueRange<float>(0f, 30f)));
                // Like the damage entry, this default comes from MrSpec.Level with the level's
                // table value passed in.
                WallDpsL[l] = Config.Bind("1 - Thurisaz (presja / granica)", $"ScianaObrazeniaNaTykV2Poziom{l}", MrSpec.Level("thurisaz_sciana.staly", l, legacyWallDps[l]),
                    Admin($"0.38.24: stała część obrażeń ściany co 1 s (do tego % zdrowia celu) L{l}.", new AcceptableValueRange<float>(0f, 60f)));
            }

            // A full-charge spine keeps bleeding after it hits.
            BleedDps = Config.Bind("1 - Thurisaz (presja / granica)", "KrwawienieDpsPelnyV1", 4f,
                Admin("Krwawienie HP/s przy pełnym ładunku kolca (nie bossy).", new AcceptableValueRange<float>(0f, 30f)));
            // The charge threshold below decides whether a spine applies this bleed at all. The
            // default of 0.92 means a volley charged below 92 percent never bleeds.
            BleedDuration = Config.Bind("1 - Thurisaz (presja / granica)", "KrwawienieCzasSekundyV1", 8f,
                Admin("Czas krwawienia po pełnym kolcu (s).", new AcceptableValueRange<float>(1f, 30f)));
            BleedChargeThresh = Config.Bind("1 - Thurisaz (presja / granica)", "KrwawienieProgLadowaniaV1", 0.92f,
                Admin("Próg ładunku (0–1) dla krwawienia kolca.", new AcceptableValueRange<float>(0.5f, 1f)));
            // Wall economy: per-tick drain from the wall's own pool + the weaker shared push.
            WallTickEitr = Config.Bind("1 - Thurisaz (presja / granica)", "ScianaKosztTykuEitrV1", 2.5f,
                Admin("0.34.96: eitr z puli ściany za każdy 1-sekundowy tyk na wroga (× masa^0.5). Wyczerpuje pulę.", new AcceptableValueRange<float>(0f, 30f)));
            // WallPushMulValue clamps this into 0..1 again, and since levels 1 and 2 have zero
            // knock the wall does not push at those levels.
            WallPushMul = Config.Bind("1 - Thurisaz (presja / granica)", "ScianaSilaPchnieciaMnoznikV1", 0.4f,
                Admin("0.34.96: pchnięcie ściany = odrzut kolca L × ten mnożnik (słabsze niż kolec). L1–L2 bez odrzutu.", new AcceptableValueRange<float>(0f, 1f)));
            // Salwa kolców rąbie drzewa jak topór.
            TreeDamageOn = Config.Bind("1 - Thurisaz (presja / granica)", "DrzewaObrazeniaWlaczone", true,
                Admin("0.35.59: kolce salwy rąbią najbliższe drzewo, pniak albo kłodę z siłą jak przeciw stworom. Poziom runy działa jak topór: 1 krzemienny, 2 brązowy, 3 żelazny, 4 z czarnego metalu.", null));
            // Dystanse celownika ×4.
            AimRangeMeters = Config.Bind("1 - Thurisaz (presja / granica)", "ZasiegCelownikaMetryV1", 160f,
                Admin("0.35.68: jak daleko celownik salwy sięga w ziemię (wcześniej 40). Cztery razy dalej.",
                    new AcceptableValueRange<float>(10f, 400f)));
            // These three ranges are separate entries: a ground hit, a creature hit and a distance
            // for when the aim hits nothing.
            AimCharacterMeters = Config.Bind("1 - Thurisaz (presja / granica)", "ZasiegPostaciMetryV1", 140f,
                Admin("0.35.68: jak daleko celownik salwy sięga w stwora (wcześniej 35). Cztery razy dalej.",
                    new AcceptableValueRange<float>(10f, 400f)));
            AimFallbackMeters = Config.Bind("1 - Thurisaz (presja / granica)", "ZasiegZapasowyMetryV1", 72f,
                Admin("0.35.68: dokąd leci salwa, gdy nic nie trafi celownik (wcześniej 18). Cztery razy dalej.",
                    new AcceptableValueRange<float>(8f, 300f)));
            // Czas lotu kolca ×4.
            BoltFlightSeconds = Config.Bind("1 - Thurisaz (presja / granica)", "CzasLotuKolcaSekundyV1", 7.2f,
                Admin("0.35.68: po ilu sekundach lotu kolec i tak trafia w cel (wcześniej 1,8). Cztery razy dłużej, żeby daleki strzał doleciał.",
                    new AcceptableValueRange<float>(0.4f, 30f)));
            // Szerokość, pula, koszty i czasy są synchronizowane z serwera.
            StartWidth = Config.Bind("1 - Thurisaz (presja / granica)", "StartSzerokoscMetry", 2f,
                Admin("Szerokość startowa ściany (m).", new AcceptableValueRange<float>(1f, 6f)));
            // Setting Value right after Bind overwrites whatever the config file held, so the
            // start width is pinned to 2 m. The same pattern pins the wave radius, start pool,
            // immunity and wall limit below.
            StartWidth.Value = 2f;
            WaveRadius = Config.Bind("1 - Thurisaz (presja / granica)", "FalaPromienMetry", 2.2f,
                Admin("Promień fali bezpośredniej (m).", new AcceptableValueRange<float>(1f, 8f)));
            WaveRadius.Value = 2.2f;
            ChargeTime = Config.Bind("1 - Thurisaz (presja / granica)", "CzasPelnegoLadowaniaSekundy", 1.4f,
                Admin("Czas pełnego ładowania LPM (s).", new AcceptableValueRange<float>(0.4f, 5f)));
            WaveBaseCost = Config.Bind("1 - Thurisaz (presja / granica)", "FalaKosztBazowyEitr", 12f,
                Admin("Koszt bazowy fali (eitr).", new AcceptableValueRange<float>(0f, 80f)));
            WaveChargeCost = Config.Bind("1 - Thurisaz (presja / granica)", "FalaKosztLadowaniaEitr", 18f,
                Admin("Dodatkowy koszt fali przy pełnym ładunku.", new AcceptableValueRange<float>(0f, 100f)));
            WallPlaceCost = Config.Bind("1 - Thurisaz (presja / granica)", "ScianaKosztPostawieniaEitr", 20f,
                Admin("Koszt osadzenia ściany 2 m.", new AcceptableValueRange<float>(0f, 100f)));
            WallExpandCostPerMeter = Config.Bind("1 - Thurisaz (presja / granica)", "ScianaKosztRozszerzeniaEitrNaMetr", 6f,
                Admin("Dodatkowy koszt za każdy metr ponad 2 m.", new AcceptableValueRange<float>(0f, 40f)));
            StartPool = Config.Bind("1 - Thurisaz (presja / granica)", "PulaStartowaEitr", 100f,
                Admin("Startowa pula eitru ściany (jak Kenaz/Tiwaz).", new AcceptableValueRange<float>(10f, 500f)));
            StartPool.Value = 100f;
            // ThurisazWallScale binds its own entries into the same section, passing this plugin's
            // ConfigFile.
            ThurisazWallScale.Bind(Config, "1 - Thurisaz (presja / granica)");
            StopEitrBase = Config.Bind("1 - Thurisaz (presja / granica)", "KosztZatrzymaniaEitr", 4f,
                Admin("Bazowy koszt eitru z puli przy zatrzymaniu (× masa).", new AcceptableValueRange<float>(0.5f, 40f)));
            KnockEitrBase = Config.Bind("1 - Thurisaz (presja / granica)", "KosztOdrzutuEitr", 6f,
                Admin("Bazowy koszt eitru z puli przy odrzucie (× masa).", new AcceptableValueRange<float>(0.5f, 40f)));
            ImmunitySec = Config.Bind("1 - Thurisaz (presja / granica)", "OdpornoscPoImpulsieSekundy", 0.85f,
                Admin("Wspólna odporność celu na Thurisaz po impulsie (s).", new AcceptableValueRange<float>(0.5f, 8f)));
            ImmunitySec.Value = 0.85f;
            MaxWalls = Config.Bind("1 - Thurisaz (presja / granica)", "MaksScianNaGracza", 4,
                Admin("Limit ścian gracza (najstarsza znika).", new AcceptableValueRange<int>(1, 8)));
            MaxWalls.Value = 4;
            ReleaseStripDepth = Config.Bind("1 - Thurisaz (presja / granica)", "UwolnieniePasGlebokoscMetry", 4f,
                Admin("Głębokość pasa L4 Uwolnienia przed ścianą (m).", new AcceptableValueRange<float>(2f, 12f)));
            ReleaseBaseCost = Config.Bind("1 - Thurisaz (presja / granica)", "UwolnienieKosztBazowyEitr", 25f,
                Admin("Koszt bazowy L4 Uwolnienia z puli ściany.", new AcceptableValueRange<float>(5f, 200f)));
            ReleaseChargeCost = Config.Bind("1 - Thurisaz (presja / granica)", "UwolnienieKosztLadowaniaEitr", 35f,
                Admin("Dodatkowy koszt L4 przy pełnym ładunku (× szerokość/10).", new AcceptableValueRange<float>(0f, 200f)));
            GlyphHeight = Config.Bind("1 - Thurisaz (presja / granica)", "WysokoscGlifuMetry", 1.15f,
                Admin("Wysokość glifu nad ziemią.", new AcceptableValueRange<float>(0.4f, 3f)));
            WallThickness = Config.Bind("1 - Thurisaz (presja / granica)", "GruboscScianyMetry", 0.55f,
                Admin("Grubość strefy kontaktu ściany (m).", new AcceptableValueRange<float>(0.2f, 2f)));
            WallHeight = Config.Bind("1 - Thurisaz (presja / granica)", "WysokoscScianyMetry", 2.6f,
                Admin("Wysokość wizualna ściany (m).", new AcceptableValueRange<float>(1f, 6f)));
            PourRate = Config.Bind("1 - Thurisaz (presja / granica)", "WlewEitrNaSekunde", 25f,
                Admin("Eitr/s przy hover+E do puli ściany.", new AcceptableValueRange<float>(5f, 80f)));

            // The stored name goes through CraftingStations.GetInternalName in
            // ApplyRecipeFromConfig. An empty result removes the station requirement.
            RecipeStation = Config.Bind("2 - Przepis (synchronizowane z serwera)", "Stacja", "piece_workbench",
                Admin("Stacja craft.", null));
            RecipeStationLevel = Config.Bind("2 - Przepis (synchronizowane z serwera)", "PoziomStacjiBazowy", 1, Admin("Poziom stacji L1.", new AcceptableValueRange<int>(1, 10)));
            // Slot 0 is an empty placeholder so the loop below can index by level.
            string[] legacyRecipe = { "", "Resin:10,BoneFragments:8,Flint:4", "Iron:5,TrophyFrostTroll:1,Resin:8",
                "Silver:4,Obsidian:6,WitheredBone:2", "BlackMetal:4,Eitr:2,TrophySurtling:1" };
            for (int r = 1; r <= MaxLevel; r++)
            {
                RecipeL[r] = Config.Bind("2 - Przepis (synchronizowane z serwera)", $"PrzepisV1Poziom{r}", legacyRecipe[r], Admin($"Przepis L{r}.", null));
                // Any single level's string changing rebuilds the whole recipe, because all levels
                // merge into shared requirements.
                RecipeL[r].SettingChanged += (s, e) => ApplyRecipeFromConfig();
            }

            // Local / UI block.
            ShowChargeBar = Config.Bind("3 - UI / dźwięk (lokalne)", "PokazPierascienLadowania", true, "Pierścień ładowania.");
            SoundEnabled = Config.Bind("3 - UI / dźwięk (lokalne)", "Dzwieki", true, "Dźwięki.");
            SoundVolume = Config.Bind("3 - UI / dźwięk (lokalne)", "Glosnosc", 0.55f, new ConfigDescription("Głośność.", new AcceptableValueRange<float>(0f, 1.5f)));
            UseGameSounds = Config.Bind("3 - UI / dźwięk (lokalne)", "UzywajDzwiekowGry", true, "Preferuj vanilla clipy.");
            AltKey = Config.Bind("3 - UI / dźwięk (lokalne)", "KlawiszAlternatywny", KeyCode.None, "Dodatkowy klawisz LPM.");
            HandScale = Config.Bind("3 - UI / dźwięk (lokalne)", "SkalaWDloni", 1f, new ConfigDescription("Skala w dłoni.", new AcceptableValueRange<float>(0.05f, 3f)));
            DispelEnabled = Config.Bind("3 - UI / dźwięk (lokalne)", "GaszeniePPM", true, "PPM gasi ścianę.");
            DispelOwnOnly = Config.Bind("3 - UI / dźwięk (lokalne)", "GaszenieTylkoWlasne", true, "Tylko własne ściany.");
        }

        private void Awake()
        {
            Instance = this;
            // Log has to be set before the sync handler or any registration step can log through
            // it.
            Log = Logger;
            // Binding comes before the subscriptions because the handlers and the patched code
            // read these entries.
            BindConfig();
            // OnVanillaPrefabsAvailable unsubscribes itself, so the item and wall prefab are built
            // only once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
            // Server sync can replace the recipe strings without raising SettingChanged on the
            // client, so the recipe is rebuilt here as well.
            SynchronizationManager.OnConfigurationSynchronized += (_, e) =>
            {
                Log.LogInfo("Konfiguracja zsynchronizowana – przepis Thurisaz.");
                ApplyRecipeFromConfig();
            };
            AddLocalizations();
            // Every TryApply call receives this one Harmony instance, and their failure handling
            // stays inside those classes.
            _harmony = new Harmony(PluginGUID);
            TooltipPatch.TryApply(_harmony);
            ControlsPatch.TryApply(_harmony);
            MagiaRuniczna.RequirementPatch.TryApply(_harmony);
            ThurisazWheelBlock.TryApply(_harmony);
            ThurisazPeerView.RegisterHandlers();
            // RuneCaster lives on the plugin's own GameObject, so it exists as long as the plugin
            // does.
            gameObject.AddComponent<RuneCaster>();
            Log.LogInfo($"{PluginName} {PluginVersion} załadowany (salwa kolców + granica: kółko=szerokość, orbita, DoT 1 s, więzi Kenaz/Tiwaz).");
        }

        public static int ClampLevel(int q)
        {
            // Out-of-range input is pulled into 1..MaxLevel first, so 0 becomes 1 and 7 becomes 4.
            // The result then goes through MagiaEnergyLevel.Clamp together with MaxLevel.
            return MagiaRuniczna.MagiaEnergyLevel.Clamp(q < 1 ? 1 : (q > MaxLevel ? MaxLevel : q), MaxLevel);
        }

        /// <summary>Largest wall width for the level, never below the start width, scaled by the belt.</summary>
        public static float MaxWidthFor(int level)
        {
            // The start width is the floor: a level entry of 6 m with a start of 2 m gives 6. The
            // belt multiplier then scales it, and if WallWidthMul throws, the error is logged and
            // the unscaled cap is returned.
            float cap = Mathf.Max(StartWidthMeters(), MaxWidthL[ClampLevel(level)].Value);
            try { cap *= MagiaRuniczna.MagiaBeltTT.WallWidthMul(); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("Thurisaz.WidthPas", ex); }
            return cap;
        }

        /// <summary>Start width of a wall (m).</summary>
        public static float StartWidthMeters() { return StartWidth == null ? 2f : StartWidth.Value; }

        /// <summary>Seconds the target stays stopped, per level.</summary>
        public static float StopSecondsFor(int level) { return StopSecL[ClampLevel(level)].Value; }

        /// <summary>Knock strength, per level.</summary>
        public static float KnockForceFor(int level) { return KnockForceL[ClampLevel(level)].Value; }

        /// <summary>Volley damage is two parts: flat/mass plus a max-health part.</summary>
        public static float VolleyTotal(int level, float maxHp, bool boss, float massDiv)
        {
            // The flat part is divided by massDiv, floored at 0.01 so a zero or negative divisor
            // cannot divide by zero. For example, with a level entry of 84 and massDiv 2 the flat
            // part is 42, and MrDamage adds the max-health part for the same clamped level.
            return DamageFor(level) / Mathf.Max(0.01f, massDiv)
                 + MrDamage.PctPart(s_volleyRule ?? (s_volleyRule = MrDamage.Rule("thurisaz_salwa")), ClampLevel(level), maxHp, boss);
        }

        /// <summary>Total volley damage, per level (flat part).</summary>
        public static float DamageFor(int level) { return DamageL[ClampLevel(level)] == null ? 33f : DamageL[ClampLevel(level)].Value; }

        /// <summary>Seconds between shots, per level.</summary>
        public static float CooldownFor(int level) { return MagiaRuniczna.MagiaBookItem.CapCooldown(CooldownL[ClampLevel(level)].Value); }

        /// <summary>HP/s while a spine sits in a target after a full-charge volley.</summary>
        public static float BleedDpsValue() { return BleedDps == null ? 4f : BleedDps.Value; }
        /// <summary>Seconds a full-charge spine keeps bleeding after it lands.</summary>
        public static float BleedDurationSec() { return BleedDuration == null ? 8f : BleedDuration.Value; }
        /// <summary>
        /// A full-charge spine bleeds only when its charge reaches this fraction; the fallback of
        /// 0.92 applies before binding.
        /// </summary>
        public static float BleedChargeThreshold() { return BleedChargeThresh == null ? 0.92f : BleedChargeThresh.Value; }

        /// <summary>Wall tick damage: flat part plus a max-health part.</summary>
        public static float WallDamageFor(int level, float maxHp, bool boss)
        {
            // The flat per-tick value from WallDpsFor is handed to MrDamage.Total together with
            // the cached wall rule, the target's max health and the boss flag.
            return MrDamage.Total(s_wallRule ?? (s_wallRule = MrDamage.Rule("thurisaz_sciana")), ClampLevel(level), WallDpsFor(level), maxHp, boss);
        }

        /// <summary>Wall tick damage, per level.</summary>
        public static float WallDpsFor(int level) { return WallDpsL[ClampLevel(level)] == null ? 3f : WallDpsL[ClampLevel(level)].Value; }

        /// <summary>Eitr spent from the wall pool per 1 s damage tick per victim.</summary>
        public static float WallTickEitrValue() { return WallTickEitr == null ? 2.5f : WallTickEitr.Value; }
        /// <summary>Wall push = knockback × this (clamped to 0..1).</summary>
        public static float WallPushMulValue() { return WallPushMul == null ? 0.4f : Mathf.Clamp01(WallPushMul.Value); }

        /// <summary>One wheel notch is 0.5 m.</summary>
        public static float WidthStepMeters() { return 0.5f; }
        /// <summary>Max player walls (oldest freed first).</summary>
        public static int MaxWallsFor() { return MaxWalls == null ? 4 : Mathf.Clamp(MaxWalls.Value, 1, 8); }
        /// <summary>Wave radius (m).</summary>
        public static float WaveRadiusMeters() { return WaveRadius == null ? 2.2f : WaveRadius.Value; }
        /// <summary>Shared impulse immunity.</summary>
        public static float ImmunitySeconds() { return ImmunitySec == null ? 0.85f : ImmunitySec.Value; }

        /// <summary>Eitr a volley costs: flat base plus a per-unit-charge part.</summary>
        public static float WaveCost(float charge)
        {
            // A negative charge counts as 0, but charges above 1 are not capped. With the
            // defaults, charge 0.5 costs 12 + 9 = 21 and charge 1.5 costs 12 + 27 = 39.
            return (WaveBaseCost?.Value ?? 12f) + Mathf.Max(0f, charge) * (WaveChargeCost?.Value ?? 18f);
        }

        /// <summary>Volley damage scale: 0.5 at no charge up to 1 at full charge; charges above 1 pass through.</summary>
        internal static float VolleyDamageScale(float charge)
        {
            // Charges from 0 to 1 map linearly from 0.5 to 1, so charge 0.5 gives 0.75 and a
            // negative charge gives 0.5. Above 1 the charge itself is returned, so 1.3 gives 1.3.
            return charge > 1f ? charge : Mathf.Lerp(0.5f, 1f, Mathf.Max(0f, charge));
        }

        /// <summary>Largest charge the given eitr can pay for.</summary>
        internal static float AffordableVolley(float eitrNominal)
        {
            float baseCost = WaveBaseCost?.Value ?? 12f;
            float perCharge = WaveChargeCost?.Value ?? 18f;
            // With no per-charge cost, any charge counts as affordable, whatever eitr is passed
            // in.
            if (perCharge <= 0f) return float.MaxValue;
            // This inverts WaveCost: with 30 eitr and the defaults, (30 − 12) / 18 = 1.0, and
            // anything at or below the 12 base gives 0.
            return Mathf.Max(0f, (eitrNominal - baseCost) / perCharge);
        }

        /// <summary>Eitr to place a wall of this width.</summary>
        public static float WallCost(float widthMeters)
        {
            float start = StartWidthMeters();
            float extra = Mathf.Max(0f, widthMeters - start);
            // Only width beyond the start width is charged extra. A 5 m wall costs 20 + 3 × 6 =
            // 38, and a width at or below 2 m costs just the 20 base.
            return (WallPlaceCost?.Value ?? 20f) + extra * (WallExpandCostPerMeter?.Value ?? 6f);
        }

        /// <summary>Eitr the L4 Release of a wall of this width and charge takes from its pool.</summary>
        public static float ReleaseCost(float widthMeters, float charge)
        {
            // The cost scales with width / 10, floored at 0.5, so narrow walls still pay half. An
            // 8 m wall at full charge costs (25 + 35) × 0.8 = 48, and a 3 m wall at charge 0.5
            // costs (25 + 17.5) × 0.5 = 21.25.
            float shape = Mathf.Max(0.5f, widthMeters / 10f);
            float baseCost = ReleaseBaseCost?.Value ?? 25f;
            float perCharge = ReleaseChargeCost?.Value ?? 35f;
            return (baseCost + Mathf.Clamp01(charge) * perCharge) * shape;
        }

        /// <summary>True for this mod's rune, also when a Magia book acts as it.</summary>
        public static bool IsRune(ItemDrop.ItemData item)
        {
            // The book check runs before the null check, so whether a null item is accepted is
            // decided by MagiaBookAccess.
            if (MagiaRuniczna.MagiaBookAccess.IsBookActingAs(MagiaRuniczna.MagiaRuneId.Thurisaz, item)) return true;
            if (item?.m_shared == null) return false;
            string name = item.m_shared.m_name ?? "";
            // The name tests are case-insensitive: first an exact match on the token, then any
            // name that contains "runeofthurisaz".
            if (string.Equals(name, ItemToken, StringComparison.OrdinalIgnoreCase)) return true;
            if (name.IndexOf("runeofthurisaz", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // The drop prefab is a last resort, matching items whose name was changed but whose
            // prefab is still this rune. Any exception there is logged and the item is treated as
            // not a rune.
            try
            {
                GameObject dropPrefab = item.m_dropPrefab;
                if (dropPrefab != null && string.Equals(dropPrefab.name, ItemPrefabName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("Plugin.IsRune#1", ex); }
            return false;
        }

        private void OnVanillaPrefabsAvailable()
        {
            // Unsubscribing first makes this a one-shot handler.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            // Each step has its own try, so a failed item registration still lets the wall prefab
            // and the status effects be created.
            try { RegisterItem(); } catch (Exception ex) { Log.LogError("Rejestracja Thurisaz: " + ex); }
            try { ZonePrefab = PressureWall.CreatePrefab(); } catch (Exception ex) { Log.LogError("Prefab ściany: " + ex); }
            try { ThurisazEffects.Register(); } catch (Exception ex) { Log.LogError("SE Thurisaz: " + ex); }
        }

        private void RegisterItem()
        {
            // This config only seeds the item with a workbench at level 1. The real ingredients,
            // station and level are written by ApplyRecipeFromConfig.
            var itemConfig = new ItemConfig
            {
                Name = ItemToken,
                Description = "$item_runeofthurisaz_desc",
                CraftingStation = CraftingStations.Workbench,
                MinStationLevel = 1,
                Amount = 1,
            };
            _customItem = new CustomItem(ItemPrefabName, BaseItemPrefab, itemConfig);
            GameObject prefab = _customItem.ItemPrefab;
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = ItemToken;
            shared.m_description = "$item_runeofthurisaz_desc";
            // Four qualities correspond to rune levels 1 to 4, and a stack size of 1 keeps each
            // rune a separate item.
            shared.m_maxQuality = 4;
            shared.m_maxStackSize = 1;
            shared.m_weight = 0.5f;
            shared.m_maxDurability = 100f;
            shared.m_useDurability = true;
            _customItem.ItemDrop.m_autoDestroy = false;
            // Durability is set on both the shared data and this instance, so a freshly spawned
            // rune starts full.
            _customItem.ItemDrop.m_itemData.m_durability = shared.m_maxDurability;
            shared.m_value = 0;
            shared.m_teleportable = true;
            shared.m_questItem = false;
            // HardenAsPermanentTool runs on the shared data before AddItem, again after it, and a
            // third time when items are registered, so its settings are reapplied at each stage.
            MagiaRuniczna.SharedRuneItemSetup.HardenAsPermanentTool(shared);
            Sprite icon = LoadIcon();
            // The same embedded icon fills all four quality slots. When the resource is missing,
            // the base prefab's icons remain.
            if (icon != null) { shared.m_icons = new[] { icon, icon, icon, icon }; shared.m_variants = 4; }
            try
            {
                // Quality icons are built from the glyph texture and color; if this throws, it is
                // logged as a warning and the icons set above stay in place.
                MagiaRuniczna.SharedRuneItemSetup.ApplyQualityIcons(
                    shared,
                    RuneVisual.GlyphTexture(),
                    RuneVisual.GlyphColor);
            }
            catch (Exception ex) { Log.LogWarning("Ikony jakości: " + ex.Message); }
            ItemManager.Instance.AddItem(_customItem);
            MagiaRuniczna.SharedRuneItemSetup.HardenAsPermanentTool(_customItem.ItemDrop.m_itemData.m_shared);
            // When Jötunn reports items registered, the recipe is rebuilt again, so ingredient
            // prefabs the cache could not resolve during the earlier call are looked up once more.
            ItemManager.OnItemsRegistered += () =>
            {
                try { MagiaRuniczna.SharedRuneItemSetup.HardenAsPermanentTool(_customItem?.ItemDrop?.m_itemData?.m_shared); }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("Plugin.RegisterItem#1", ex); }
                ApplyRecipeFromConfig();
            };

            // The hand attachment must exist before ReplaceGroundVisual, because that method skips
            // everything under "attach".
            AddHandAttach(prefab);
            ReplaceGroundVisual(prefab);
            // Applying right away covers the case where the ingredient prefabs are already cached.
            ApplyRecipeFromConfig();
            Log.LogInfo("Dodano przedmiot RuneOfThurisaz.");
        }

        private static void AddHandAttach(GameObject prefab)
        {
            // An existing "attach" child from the base prefab is removed first, so only the rune's
            // own hand model remains.
            Transform old = prefab.transform.Find("attach");
            if (old != null) UnityEngine.Object.DestroyImmediate(old.gameObject);
            GameObject attach = new GameObject("attach");
            attach.transform.SetParent(prefab.transform, false);
            // The attachment is created inactive, and its scale uses the same 0.05–3 range as the
            // config entry.
            attach.SetActive(false);
            RuneVisual.BuildItem(attach.transform, 0.32f, "HandItem");
            attach.transform.localScale = Vector3.one * Mathf.Clamp(HandScale.Value, 0.05f, 3f);
        }

        private static void ReplaceGroundVisual(GameObject prefab)
        {
            Transform attach = prefab.transform.Find("attach");
            // Every renderer, particle system and light from the base prefab is switched off,
            // except those under the hand attachment.
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in renderers)
            {
                if (attach != null && r.transform.IsChildOf(attach)) continue;
                r.enabled = false;
            }
            ParticleSystem[] systems = prefab.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem ps in systems)
            {
                if (attach != null && ps.transform.IsChildOf(attach)) continue;
                ps.gameObject.SetActive(false);
            }
            Light[] lights = prefab.GetComponentsInChildren<Light>(true);
            foreach (Light l in lights)
            {
                if (attach != null && l.transform.IsChildOf(attach)) continue;
                l.enabled = false;
            }
            // The ground model is built after the disabling loops, so its own renderers stay
            // enabled.
            RuneVisual.BuildItem(prefab.transform, 0.22f, "GroundItem");
        }

        private Dictionary<string, int[]> BuildAmountTable()
        {
            // Keys are case-insensitive, so "resin" on one level and "Resin" on another merge into
            // one row.
            var map = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            for (int lvl = 1; lvl <= MaxLevel; lvl++)
            {
                // Commas and semicolons both separate pairs, and a null string counts as empty.
                string[] parts = (RecipeL[lvl].Value ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string part in parts)
                {
                    string[] kv = part.Trim().Split(':');
                    // A pair without a colon is skipped, as is any amount that does not parse or
                    // is not positive.
                    if (kv.Length < 2) continue;
                    string key = kv[0].Trim();
                    if (!int.TryParse(kv[1].Trim(), out int amt) || amt <= 0) continue;
                    // Each row holds one amount per level. For example, L1 "Resin:10" and L2
                    // "Iron:5,Resin:8" give Resin [0,10,8,0,0] and Iron [0,0,5,0,0]. A repeated
                    // item within one level keeps the last amount.
                    if (!map.TryGetValue(key, out int[] arr)) { arr = new int[MaxLevel + 1]; map[key] = arr; }
                    arr[lvl] = amt;
                }
            }
            return map;
        }

        private static int FallbackPerLevel(int[] a)
        {
            // Returns the first positive amount from level 2 upward. Resin [0,10,8,0,0] gives 8,
            // Iron [0,0,5,0,0] gives 5, and a row used only at level 1 gives 0.
            for (int i = 2; i <= MaxLevel; i++) if (a[i] > 0) return a[i];
            return 0;
        }

        internal void ApplyRecipeFromConfig()
        {
            try
            {
                Recipe recipe = _customItem?.Recipe?.Recipe;
                // The method quietly does nothing before RegisterItem has created the item and its
                // recipe.
                if (recipe == null) return;
                var reqs = new List<Piece.Requirement>();
                foreach (KeyValuePair<string, int[]> kv in BuildAmountTable())
                {
                    // Ingredients are resolved by prefab name from Jotunn's cache. A name without
                    // an ItemDrop is logged and left out of the recipe.
                    GameObject reqPrefab = PrefabManager.Cache.GetPrefab<GameObject>(kv.Key);
                    ItemDrop itemDrop = reqPrefab ? reqPrefab.GetComponent<ItemDrop>() : null;
                    if (itemDrop == null) { Log.LogWarning("Nieznany składnik: " + kv.Key); continue; }
                    int[] a = kv.Value;
                    if (a.All(x => x <= 0)) continue;
                    // The base amount is the level-1 value, which is 0 for items needed only for
                    // upgrades, such as Iron in the example above. A single per-level amount
                    // cannot express differing upgrade costs.
                    var req = new Piece.Requirement
                    {
                        m_resItem = itemDrop,
                        m_amount = a[1],
                        m_amountPerLevel = FallbackPerLevel(a),
                        m_recover = true
                    };
                    reqs.Add(req);
                    // When RequirementPatch is active, the exact per-level table is registered for
                    // this requirement, copied into a fresh array so later edits to the row do not
                    // reach it.
                    if (MagiaRuniczna.RequirementPatch.Active)
                    {
                        int[] exact = new int[MaxLevel + 1];
                        for (int i = 1; i <= MaxLevel; i++) exact[i] = a[i];
                        MagiaRuniczna.RequirementPatch.Register(req, exact);
                    }
                }
                // The whole resource list is replaced, so an ingredient removed from the config
                // disappears from the recipe.
                recipe.m_resources = reqs.ToArray();
                string stationName = CraftingStations.GetInternalName(RecipeStation.Value);
                // An empty station name clears the station. A name whose prefab has no
                // CraftingStation leaves the previous station in place.
                if (string.IsNullOrEmpty(stationName)) { recipe.m_craftingStation = null; }
                else
                {
                    GameObject stationPrefab = PrefabManager.Cache.GetPrefab<GameObject>(stationName);
                    CraftingStation station = stationPrefab ? stationPrefab.GetComponent<CraftingStation>() : null;
                    if (station != null) recipe.m_craftingStation = station;
                }
                // On an exception the warning is logged. Steps already done, such as the new
                // resource list, stay applied.
                recipe.m_minStationLevel = RecipeStationLevel.Value;
            }
            catch (Exception ex) { Log.LogWarning("Przepis: " + ex.Message); }
        }

        private static Sprite LoadIcon()
        {
            try
            {
                // The icon is read from an embedded resource by its full name. If it is missing,
                // null is returned and the item keeps its other icons.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("RuneOfThurisaz.icon.png"))
                {
                    if (s == null) return null;
                    byte[] data = new byte[s.Length];
                    s.Read(data, 0, data.Length);
                    // The 2×2 size is only a starting size; LoadImage resizes the texture to the
                    // decoded image.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                    {
                        filterMode = FilterMode.Trilinear,
                        wrapMode = TextureWrapMode.Clamp,
                        anisoLevel = 4
                    };
                    // LoadImage is found by reflection on ImageConversion with the exact
                    // (Texture2D, byte[]) signature. If the method is absent or decoding fails, no
                    // icon is produced.
                    MethodInfo mload = typeof(ImageConversion).GetMethod("LoadImage",
                        BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Texture2D), typeof(byte[]) }, null);
                    if (mload == null || !(bool)mload.Invoke(null, new object[] { tex, data })) return null;
                    tex.name = "RoT_icon";
                    // The sprite covers the whole texture with a centered pivot.
                    return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
            }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site("Plugin.L480", ex);
                return null;
            }
        }

        private void AddLocalizations()
        {
            // The keys have no leading $, unlike ItemToken, which references them with one.
            var pl = new Dictionary<string, string>
            {
                { "item_runeofthurisaz", "Runa Presji (Thurisaz)" },
                { "item_runeofthurisaz_desc",
                  "Thurisaz – cierń i granica. Przytrzymaj lewy przycisk myszy: wokół Ciebie rośnie chmura kolców (od 1 do 5); puść, a kolce lecą skupioną salwą w cel (obrażenia rosną z ładunkiem). Salwa zatrzymuje i odrzuca wroga. Kolce rąbią też drzewa (jak topór z czarnego metalu). Lewy przycisk myszy razem z E: łukowa, półprzezroczysta granica wokół Ciebie – mysz obraca ją po okręgu (zawsze wypukłą stroną na zewnątrz), kółko myszy zmienia szerokość. Ty, sojusznicy i oswojone zwierzęta przechodzicie przez nią, wrogowie nie. Ściana zadaje 18 obrażeń co sekundę, zużywa swój eitr i lekko odpycha. Celownik na granicy: E dolewa eitru, E z kółkiem myszy zmienia szerokość. Więzi: krąg Kenaz daje podpalenie, krąg Tiwaz spowolnienie (2 eitru na sekundę z kręgu). Uwolnienie: celownik na granicy i lewy przycisk myszy." },
                { "se_runeofthurisaz_hold", "Presja Thurisaz" },
                { "se_runeofthurisaz_hold_tooltip", "Zatrzymanie ruchu przez Thurisaz." },
                { "se_runeofthurisaz_bleed", "Krwawienie Thurisaz" },
                { "se_runeofthurisaz_bleed_tooltip", "Krwawienie z więzi Thurisaz+Tiwaz." },
                { "se_runeofthurisaz_slow", "Spowolnienie Thurisaz" },
                { "se_runeofthurisaz_slow_tooltip", "Spowolnienie z więzi Thurisaz+Tiwaz." },
            };
            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
            loc.AddTranslation("Polish", pl);
            // English gets a copy of the Polish dictionary, so both languages show the same text.
            loc.AddTranslation("English", new Dictionary<string, string>(pl));
        }
    }
}
