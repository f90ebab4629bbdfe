/*
 * Adds a rune tool item with four quality levels. It binds that item's per-level admin settings
 * and local UI settings, and exposes static accessors that other components call to get effective
 * values. Awake binds config, hooks prefab availability and config sync, installs Harmony patches
 * and attaches the RuneCaster and FehuTempoDriver components. When vanilla prefabs become
 * available, the item is cloned from SurtlingCore, the zone prefab is built and an RPC is
 * registered. Recipe strings per level are parsed into one component-to-amount table, which is
 * reapplied whenever recipe settings change, sync from the server, or items register.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RuneOfFehu
{
    /// <summary>
    /// Jotunn's NetworkCompatibility requires clients to have the mod, with versions compared at
    /// minor-level strictness; SynchronizationMode makes admin-only entries follow the server.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    // Konfiguracja serwera tylko dla administratora.
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class RuneOfFehuPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "telnoza.runeoffehu";
        public const string PluginName = "Rune of Fehu";
        public const string PluginVersion = "0.42.218";

        public const string ItemPrefabName = "RuneOfFehu";
        public const string ItemToken = "$item_runeoffehu";
        public const string ZonePrefabName = "RuneOfFehu_Zone";
        public const string BaseItemPrefab = "SurtlingCore";

        /// <summary>
        /// Per-level config arrays are sized MaxLevel + 1 so a level 1..4 indexes them directly;
        /// slot 0 is never bound and stays null.
        /// </summary>
        public const int MaxLevel = 4;

        /// <summary>
        /// Instance and Log are assigned in Awake and are static so other classes can reach the
        /// plugin and its logger.
        /// </summary>
        internal static RuneOfFehuPlugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Null until OnVanillaPrefabsAvailable runs, and stays null if WorkZone.CreatePrefab
        /// throws.
        /// </summary>
        internal static GameObject ZonePrefab;

        // ---- Config: limity / dodatki wspólne ----
        // 0.34.13: minimalny promień przy wyzwoleniu LPM = Max × ten ułamek
        internal static ConfigEntry<float> RadiusMinFrac;
        /// <summary>
        /// One shared value for all levels, bound through MagiaObjectLimits.BindSingle rather than
        /// per level.
        /// </summary>
        internal static ConfigEntry<int> MaxZones;
        /// <summary>
        /// For example, CooldownL[3] holds the level-3 entry bound under the key
        /// "OdnowieniePoziom3".
        /// </summary>
        internal static ConfigEntry<float>[] CooldownL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] RadiusL = new ConfigEntry<float>[MaxLevel + 1];   // maks zasięg kręgu
        internal static ConfigEntry<float>[] EitrBaseL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] EitrChargeL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] EitrPerCoalL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] KilnBonusChanceL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] RangeL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] HoeRadiusL = new ConfigEntry<float>[MaxLevel + 1];
        /// <summary>
        /// Read only through HoeEitrPerSec, which floors negative values at 0.
        /// </summary>
        internal static ConfigEntry<float> HoeEitrPerSecV3;
        // 0.36.83: tempo urządzenia przez strumień LPM
        internal static ConfigEntry<float> TempoEitrPerSecV4;
        /// <summary>
        /// Read through TempoMultiplier, which clamps it to 1..4 before the belt adjustment.
        /// </summary>
        internal static ConfigEntry<float> TempoMultiplierV4;
        // 0.34.16: koszt zależy od aktualnej wielkości kręgu, a krąg zacina się na ustawionej wielkości
        internal static ConfigEntry<float> ChargeTime;
        internal static ConfigEntry<bool> WheelSizesCircle;
        internal static ConfigEntry<float> WheelSizeStep;
        internal static ConfigEntry<float> SaturateEitrPerSec;
        internal static ConfigEntry<float> SaturateRange;
        internal static ConfigEntry<float> LowPoolFlicker;

        // ---- Przepis ----
        internal static ConfigEntry<string> RecipeStation;
        internal static ConfigEntry<int> RecipeStationLevel;
        internal static ConfigEntry<string>[] RecipeL = new ConfigEntry<string>[MaxLevel + 1];

        // ---- Gaszenie PPM ----
        internal static ConfigEntry<bool> DispelEnabled;
        internal static ConfigEntry<bool> DispelOwnOnly;
        internal static ConfigEntry<float> DispelDistance;
        internal static ConfigEntry<float> DispelLookDistance;

        // ---- UI / dźwięk ----
        internal static ConfigEntry<bool> SoundEnabled;
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<bool> UseGameSounds;
        internal static ConfigEntry<bool> ShowAimMarker;
        internal static ConfigEntry<bool> ShowRadiusCircle;
        internal static ConfigEntry<KeyCode> AltKey;
        internal static ConfigEntry<float> HandScale;

        // ---- Granice / glif ----
        internal static ConfigEntry<bool> ShowBoundaryOnHover;
        internal static ConfigEntry<float> BoundaryAlpha;
        internal static ConfigEntry<float> BoundaryWidth;
        internal static ConfigEntry<float> BoundaryHoverExtra;
        internal static ConfigEntry<float> GlyphHeight;
        internal static ConfigEntry<bool> ShowChargeBar;
        internal static ConfigEntry<bool> ShowMachineGlow;

        /// <summary>
        /// Stays null until CreateItem succeeds; ApplyRecipeFromConfig returns early while it or
        /// its recipe is null, so config-change handlers that fire earlier do nothing.
        /// </summary>
        private CustomItem _customItem;
        private Harmony _harmony;

        /// <summary>
        /// BindConfig must run before anything that reads config entries, including the patches and
        /// components added below, or they would see null entries.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            BindConfig();
            FehuOverdriveCfg.Bind(Config);

            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
            // After the server pushes admin-only values, the recipe is rebuilt so the synced
            // station, level and costs take effect on this client.
            SynchronizationManager.OnConfigurationSynchronized += (_, __) => { ApplyRecipeFromConfig(); };
            AddLocalizations();

            _harmony = new Harmony(PluginGUID);
            // Patches are installed once here against this plugin's Harmony id.
            TooltipPatch.TryApply(_harmony);
            ControlsPatch.TryApply(_harmony);
            MagiaRuniczna.RequirementPatch.TryApply(_harmony);
            FehuWheelBlock.TryApply(_harmony);
            FehuSmelterPatch.Apply(_harmony);

            // Both components sit on the plugin's own GameObject, so they share its lifetime.
            gameObject.AddComponent<RuneCaster>();
            gameObject.AddComponent<FehuTempoDriver>();
            Log.LogInfo($"{PluginName} {PluginVersion} załadowany.");
        }

        /// <summary>
        /// Wraps a description with IsAdminOnly set; a null range means the entry has no
        /// acceptable-value constraint.
        /// </summary>
        private static BepInEx.Configuration.ConfigDescription Admin(string desc,
            BepInEx.Configuration.AcceptableValueBase range = null) =>
            new BepInEx.Configuration.ConfigDescription(desc, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        /// <summary>
        /// Default tables are indexed by level, so index 0 is a placeholder and level l reads
        /// cdDef[l], radDef[l] and so on.
        /// </summary>
        private void BindConfig()
        {
            // Defaulty per poziom (indeks = poziom 1..4; 0 niewykorzystany)
            float[] cdDef = { 0f, 8f, 7f, 6f, 5f };
            float[] radDef = { 0f, 4f, 5f, 6f, 7f };
            float[] bsDef = { 0f, 30f, 35f, 40f, 45f };
            float[] chDef = { 0f, 40f, 50f, 60f, 70f };
            float[] ppcDef = { 0f, 3f, 2.5f, 2f, 1.5f };
            float[] kilnDef = { 0f, 0.10f, 0.15f, 0.20f, 0.30f };
            float[] rngDef = { 0f, 20f, 25f, 30f, 35f };
            float[] hoeRadDef = { 0f, 1.2f, 1.5f, 1.8f, 2f };

            MaxZones = MagiaRuniczna.MagiaObjectLimits.BindSingle(Config, "1 - Czar (admin)", "MaksKregowV3",
                MagiaRuniczna.MagiaRuneId.Fehu, "kręgów pracy Fehu", "MaksKregowPoziom",
                new ConfigurationManagerAttributes { IsAdminOnly = true });
            // Each iteration binds eight entries for one level; the level number is part of each
            // key, so every level persists separately.
            for (int l = 1; l <= MaxLevel; l++)
            {
                // Cooldown in seconds per level, bound within 0..120 and later passed through
                // MagiaBookItem.CapCooldown in CooldownFor.
                CooldownL[l] = Config.Bind("1 - Czar (admin)", $"OdnowieniePoziom{l}", cdDef[l],
                    Admin($"Cooldown (s) L{l}.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 120f)));
                // This is the maximum radius; the left-button charge grows the circle from
                // RadiusMinFor up to this value.
                RadiusL[l] = Config.Bind("1 - Czar (admin)", $"PromienPoziom{l}", radDef[l],
                    Admin($"Maks. zasięg kręgu (m) L{l} (LPM ładuje od min→max).", new BepInEx.Configuration.AcceptableValueRange<float>(1f, 20f)));
                EitrBaseL[l] = Config.Bind("1 - Czar (admin)", $"EitrBazowyPoziom{l}", bsDef[l],
                    Admin($"Koszt rzutu (baza → pula) L{l}.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 500f)));
                EitrChargeL[l] = Config.Bind("1 - Czar (admin)", $"EitrZaLadowaniePoziom{l}", chDef[l],
                    Admin($"Dodatkowy eitr przy pełnym LPM L{l}.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 500f)));
                // Eitr that stands in for one unit of coal in smelter-type machines; bound within
                // 0.1..20 so it is never zero.
                EitrPerCoalL[l] = Config.Bind("1 - Czar (admin)", $"EitrZaWegielPoziom{l}", ppcDef[l],
                    Admin($"Eitr za 1 wirtualny węgiel (smelter/blast) L{l}.", new BepInEx.Configuration.AcceptableValueRange<float>(0.1f, 20f)));
                KilnBonusChanceL[l] = Config.Bind("1 - Czar (admin)", $"SzansaExtraWegielKilnPoziom{l}", kilnDef[l],
                    Admin($"Szansa dodatkowego węgla z wypalarki L{l} (0.3=30%).", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 1f)));
                // Bound within 0.5..2 m, and HoeRadiusFor clamps to the same range again.
                HoeRadiusL[l] = Config.Bind("1 - Czar (admin)", $"PromienMotykiV3Poziom{l}", hoeRadDef[l],
                    Admin("0.36.63: promień równania ziemi pod postacią, w metrach. Najwyżej 2. Stary PromienMotykiV2 nie jest czytany.", new BepInEx.Configuration.AcceptableValueRange<float>(0.5f, 2f)));
                RangeL[l] = Config.Bind("1 - Czar (admin)", $"ZasiegCelowaniaPoziom{l}", rngDef[l],
                    Admin($"Zasięg celowania (m) L{l}.", new BepInEx.Configuration.AcceptableValueRange<float>(5f, 150f)));
            }

            // With the default 0.40 and a level-1 maximum of 4 m, the circle starts at 4 × 0.40 =
            // 1.6 m before MagiaDesignConstants.MinStartRadius is applied.
            RadiusMinFrac = Config.Bind("1 - Czar (admin)", "PromienMinUlamkiemMaxV1", 0.40f,
                Admin("0.34.13: przy starcie LPM zasięg = Max×to; rośnie z ładunkiem do Max.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0.15f, 0.95f)));

            ChargeTime = Config.Bind("1 - Czar (admin)", "CzasPelnegoLadowaniaSekundy", 2.5f,
                Admin("Czas pełnego LPM.", new BepInEx.Configuration.AcceptableValueRange<float>(0.1f, 10f)));
            WheelSizesCircle = Config.Bind("1 - Czar (admin)", "KolkoMyszyZmieniaWielkoscKregu", true,
                "0.35.87: podczas ładowania kółko myszy ustawia wielkość kręgu (w górę większy, w dół mniejszy) i krąg przestaje rosnąć sam. Koszt eitru zależy od wielkości.");
            // This is a fraction of the min-to-max span per wheel notch; at 0.1, ten notches cover
            // the whole span.
            WheelSizeStep = Config.Bind("1 - Czar (admin)", "KolkoMyszyKrokWielkosci", 0.1f,
                new BepInEx.Configuration.ConfigDescription("0.35.87: o jaką część zakresu (od najmniejszego do największego kręgu) zmienia się wielkość przy jednym ząbku kółka.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0.02f, 0.5f)));
            HoeEitrPerSecV3 = Config.Bind("1 - Czar (admin)", "EitrMotykiNaSekundeV3", 4f,
                Admin("0.36.73: eitr na sekundę, póki lewy przycisk równa ziemię. Stare 8 już nie wygrywa. Od 0.36.83 lewy przycisk już nie równa ziemi i ten klucz nie jest używany.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, 40f)));
            TempoEitrPerSecV4 = Config.Bind("1 - Czar (admin)", "EitrTempaNaSekundeV4", 4f,
                Admin("0.36.83: eitr na sekundę, póki strumień skraca czas jednego urządzenia. Stary klucz motyki nie jest czytany.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, 40f)));
            TempoMultiplierV4 = Config.Bind("1 - Czar (admin)", "TempoPrzetwarzaniaV4", 2f,
                Admin("0.36.83: ile razy szybciej kończy się wsad, póki strumień w niego trafia. 2 = dwa razy szybciej.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(1f, 4f)));
            SaturateEitrPerSec = Config.Bind("1 - Czar (admin)", "EitrWlewuNaSekunde", 25f,
                Admin("Eitr/s przy E przy glifie.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(1f, 200f)));
            // On each load, the two checks below rewrite a stored value near 3.2 or near 100 back
            // to 8 m.
            SaturateRange = Config.Bind("1 - Czar (admin)", "ZasiegWlewuMetry", 8f,
                Admin("Odległość wlewu E / interakcji z glifem (m).",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0.5f, 40f)));
            // Jednorazowa migracja: wartość około 3.2 wraca do domyślnych 8 m.
            if (SaturateRange.Value >= 3.1f && SaturateRange.Value <= 3.3f)
                SaturateRange.Value = 8f;

            // Stara wartość około 100 m również wraca do domyślnych 8 m.
            if (SaturateRange.Value >= 95f && SaturateRange.Value <= 105f)
                SaturateRange.Value = 8f;
            // While the glyph's pool is below this amount, the glyph flickers.
            LowPoolFlicker = Config.Bind("1 - Czar (admin)", "MigotanieNiskaPulaEitr", 15f,
                Admin("Poniżej tej puli glif migocze.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(1f, 100f)));

            // The station name is later mapped through CraftingStations.GetInternalName; if that
            // yields an empty name, the recipe needs no station.
            RecipeStation = Config.Bind("2 - Przepis (admin)", "Stacja", "piece_workbench", Admin("Stacja.", null));
            RecipeStationLevel = Config.Bind("2 - Przepis (admin)", "PoziomStacjiBazowy", 1,
                Admin("Poziom stacji L1.", new BepInEx.Configuration.AcceptableValueRange<int>(1, 10)));
            // Format is "Prefab:amount" pairs separated by commas or semicolons, one string per
            // level; index 0 is an unused placeholder.
            string[] recipeDef = {
                "",
                "Stone:10,Resin:8,Coal:6",
                "Stone:12,Bronze:3,Coal:8,Resin:8",
                "Stone:14,Iron:3,Coal:10,Resin:10",
                "Stone:16,Silver:3,Coal:12,SurtlingCore:1",
            };
            for (int l = 1; l <= MaxLevel; l++)
            {
                // Level 1 uses a different key from the upgrade levels, so L1 is
                // "KosztWytworzenia" and L3 is "KosztPoziom3".
                string key = l == 1 ? "KosztWytworzenia" : $"KosztPoziom{l}";
                RecipeL[l] = Config.Bind("2 - Przepis (admin)", key, recipeDef[l],
                    Admin(l == 1 ? "Craft L1." : $"Ulepszenie L{l}.", null));
                // Any edit to a level's cost string rebuilds the whole requirement list, because
                // amounts for all levels come from one shared table.
                RecipeL[l].SettingChanged += (_, __) => ApplyRecipeFromConfig();
            }
            RecipeStation.SettingChanged += (_, __) => ApplyRecipeFromConfig();
            RecipeStationLevel.SettingChanged += (_, __) => ApplyRecipeFromConfig();

            DispelEnabled = Config.Bind("3 - Gaszenie", "GaszenieWlaczone", true, Admin("PPM gasi krąg.", null));
            DispelOwnOnly = Config.Bind("3 - Gaszenie", "TylkoWlasne", true, Admin("Tylko własne kręgi.", null));
            DispelDistance = Config.Bind("3 - Gaszenie", "DystansMetry", 4f,
                Admin("Dystans PPM (m).", new BepInEx.Configuration.AcceptableValueRange<float>(0.5f, 40f)));
            DispelLookDistance = Config.Bind("3 - Gaszenie", "DystansWzrokuMetry", 12f,
                Admin("Dystans celowania PPM (m).", new BepInEx.Configuration.AcceptableValueRange<float>(1f, 40f)));
            // As with the glyph range, a stored dispel distance near 100 m is reset to its default
            // on every load.
            if (DispelDistance.Value >= 95f && DispelDistance.Value <= 105f)
                DispelDistance.Value = 4f;
            if (DispelLookDistance.Value >= 95f && DispelLookDistance.Value <= 105f)
                DispelLookDistance.Value = 12f;

            // Entries from here on use plain descriptions without the Admin wrapper, so they are
            // not marked admin-only.
            ShowChargeBar = Config.Bind("4 - UI / dźwięk (lokalne)", "PokazPierascienLadowania", true, "Pierścień LPM.");
            ShowAimMarker = Config.Bind("4 - UI / dźwięk (lokalne)", "PokazCelownik", true, "Znacznik celu.");
            ShowRadiusCircle = Config.Bind("4 - UI / dźwięk (lokalne)", "PokazPromienNaPowierzchni", true, "Okrąg przy ładowaniu.");
            ShowBoundaryOnHover = Config.Bind("4 - UI / dźwięk (lokalne)", "PokazGraniceNaNajechanie", true, "Granica przy hover.");
            BoundaryAlpha = Config.Bind("4 - UI / dźwięk (lokalne)", "GranicaPrzezroczystosc", 0.55f,
                new BepInEx.Configuration.ConfigDescription("Alpha granicy.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0.05f, 1.0f)));
            BoundaryWidth = Config.Bind("4 - UI / dźwięk (lokalne)", "GranicaGrubosc", 0.08f,
                new BepInEx.Configuration.ConfigDescription("Grubość granicy.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0.01f, 0.30f)));
            BoundaryHoverExtra = Config.Bind("4 - UI / dźwięk (lokalne)", "GranicaZasiegNajechaniaMetry", 12f,
                new BepInEx.Configuration.ConfigDescription("Extra hover range (m).",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, 40f)));
            if (BoundaryHoverExtra.Value >= 95f && BoundaryHoverExtra.Value <= 105f)
                BoundaryHoverExtra.Value = 12f;
            GlyphHeight = Config.Bind("4 - UI / dźwięk (lokalne)", "WysokoscGlifuMetry", 1.15f,
                new BepInEx.Configuration.ConfigDescription("Wysokość glifu.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0.3f, 3.0f)));
            ShowMachineGlow = Config.Bind("4 - UI / dźwięk (lokalne)", "ZiarNadMaszynami", true,
                "Delikatny żar nad maszynami w kręgu.");
            SoundEnabled = Config.Bind("4 - UI / dźwięk (lokalne)", "Dzwieki", true, "Dźwięki.");
            SoundVolume = Config.Bind("4 - UI / dźwięk (lokalne)", "Glosnosc", 0.55f,
                new BepInEx.Configuration.ConfigDescription("Głośność.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, 1.5f)));
            UseGameSounds = Config.Bind("4 - UI / dźwięk (lokalne)", "UzywajDzwiekowGry", true, "Vanilla clipy.");
            // KeyCode.None by default, which means no alternate key is assigned.
            AltKey = Config.Bind("4 - UI / dźwięk (lokalne)", "KlawiszAlternatywny", KeyCode.None, "Alt LPM.");
            // Bound within 0.05..3, but CreateItem clamps the applied scale to at most 2.
            HandScale = Config.Bind("4 - UI / dźwięk (lokalne)", "SkalaWDloni", 0.40f,
                new BepInEx.Configuration.ConfigDescription("Skala w dłoni.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0.05f, 3f)));
        }

        /// <summary>
        /// Keys carry no leading '$', unlike ItemToken. The same texts are registered for both
        /// Polish and English, with the English call given a copy of the dictionary.
        /// </summary>
        private void AddLocalizations()
        {
            var en = new Dictionary<string, string>
            {
                {"item_runeoffehu", "Runa Pracy (Fehu)"},
                {"item_runeoffehu_desc",
                    "Fehu – praca. Lewy przycisk skraca czas jednego urządzenia pod celownikiem. Bez urządzenia jest tylko napis, bez strumienia i bez kosztu. Strumień idzie w celownik. Działa na: piec, piec hutniczy, wypalarka, wiatrak, kołowrotek, kadź albo zbieracz soku. Krąg dalej karmi piece eitrem zamiast węgla, a wypalarka ma szansę na dodatkowy węgiel. E w trakcie trzymania stawia krąg. Patrząc na glif: E wlewa eitr, prawy przycisk myszy łamie krąg."},
            };
            // AddTranslation takes the language name by ref, so local variables are needed here.
            var loc = LocalizationManager.Instance.GetLocalization();
            string ol = "Polish";
            loc.AddTranslation(ref ol, en);
            string on = "English";
            loc.AddTranslation(ref on, new Dictionary<string, string>(en));
        }

        /// <summary>
        /// Unsubscribes first so the setup runs only once. Item and zone creation each have their
        /// own try, so a failure in one still lets the other and the RPC registration run.
        /// </summary>
        private void OnVanillaPrefabsAvailable()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            try { CreateItem(); }
            catch (Exception e) { Log.LogError($"Przedmiot Fehu: {e}"); }
            try { ZonePrefab = WorkZone.CreatePrefab(); }
            catch (Exception e) { Log.LogError($"Prefab strefy Fehu: {e}"); }
            FehuTempo.EnsureRpc();
        }

        /// <summary>
        /// Reads the embedded PNG and decodes it with ImageConversion.LoadImage, which is found by
        /// reflection at runtime. Returns null if the resource is missing, the method cannot be
        /// found, decoding fails or anything throws; the caller then leaves the item's icons unset.
        /// </summary>
        private static Sprite LoadIcon()
        {
            try
            {
                using (Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("RuneOfFehu.icon.png"))
                {
                    if (s == null) return null;
                    byte[] data = new byte[s.Length]; s.Read(data, 0, data.Length);
                    // The 2×2 size is only a starting size; a successful LoadImage resizes the
                    // texture to the image's own dimensions.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                    { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, anisoLevel = 4 };
                    var m = typeof(UnityEngine.ImageConversion).GetMethod("LoadImage",
                        BindingFlags.Public | BindingFlags.Static, null,
                        new Type[] { typeof(Texture2D), typeof(byte[]) }, null);
                    if (m == null || !(bool)m.Invoke(null, new object[] { tex, data })) return null;
                    return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
            }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site("Plugin.L231", ex);
                return null;
            }
        }

        /// <summary>
        /// Builds the item from the base prefab and its ItemConfig, reshapes it into a one-handed
        /// permanent tool, rebuilds the hand model and registers it. It also arranges for the tool
        /// settings and recipe to be reapplied after item registration.
        /// </summary>
        private void CreateItem()
        {
            // Requirements come from the shared table: the crafting amount is the level-1 amount
            // and the per-level amount comes from FallbackPerLevel. With the defaults, Coal
            // becomes 6 then 8 per level, and Bronze becomes 0 then 3. Rows that are zero in both
            // are dropped.
            var cfg = new ItemConfig
            {
                Name = ItemToken,
                Description = "$item_runeoffehu_desc",
                CraftingStation = RecipeStation.Value,
                MinStationLevel = RecipeStationLevel.Value,
                Amount = 1,
                // 0.36.1: ilości z tej samej tabeli dla wytwarzania i ulepszeń.
                Requirements = BuildAmountTable()
                    .Where(kv => kv.Value[1] > 0 || FallbackPerLevel(kv.Value) > 0)
                    .Select(kv => new RequirementConfig(kv.Key, kv.Value[1], FallbackPerLevel(kv.Value), true))
                    .ToArray(),
            };
            Sprite icon = LoadIcon();
            if (icon != null) cfg.Icons = new[] { icon };

            // Every shared field set below overwrites what was cloned from the base prefab.
            _customItem = new CustomItem(ItemPrefabName, BaseItemPrefab, cfg);
            var itemDrop = _customItem.ItemDrop;
            var shared = itemDrop.m_itemData.m_shared;
            shared.m_name = ItemToken;
            shared.m_description = "$item_runeoffehu_desc";
            // Max quality equals MaxLevel, so the item can be upgraded through levels 1..4.
            shared.m_maxQuality = MaxLevel;
            shared.m_maxStackSize = 1;
            shared.m_weight = 0.5f;
            shared.m_teleportable = true;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            shared.m_attachOverride = ItemDrop.ItemData.ItemType.None;
            shared.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
            shared.m_buildPieces = null;
            shared.m_equipStatusEffect = null;
            shared.m_setStatusEffect = null;
            // Both attacks, when present, are set to cost no stamina or eitr and to consume
            // nothing.
            if (shared.m_attack != null)
            { shared.m_attack.m_attackStamina = 0f; shared.m_attack.m_attackEitr = 0f; shared.m_attack.m_consumeItem = false; }
            if (shared.m_secondaryAttack != null)
            { shared.m_secondaryAttack.m_attackStamina = 0f; shared.m_secondaryAttack.m_attackEitr = 0f; shared.m_secondaryAttack.m_consumeItem = false; }
            shared.m_useDurability = false;
            shared.m_destroyBroken = false;
            shared.m_canBeReparied = false;
            // Applied here, again after AddItem, and once more when items register, so the tool
            // settings are repeated at each of these points.
            MagiaRuniczna.SharedRuneItemSetup.HardenAsPermanentTool(shared);

            try { MagiaRuniczna.SharedRuneItemSetup.ApplyQualityIcons(shared, RuneVisual.GlyphTexture(), RuneVisual.GlyphColor); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("Plugin.CreateItem#1", e); }

            // Model w dłoni budowany od nowa w punkcie "attach".
            try
            {
                // Clears the cloned children under "attach" and builds the rune model in their
                // place at a scale clamped to 0.05..2.
                Transform attach = itemDrop.transform.Find("attach");
                if (attach != null)
                {
                    // Iterates from the last child down, so each DestroyImmediate removes the
                    // current last child and leaves lower indices unchanged.
                    for (int i = attach.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(attach.GetChild(i).gameObject);
                    float s = Mathf.Clamp(HandScale.Value, 0.05f, 2f);
                    RuneVisual.BuildItem(attach, s, "FehuItem", 1);
                }
            }
            catch (Exception e) { Log.LogWarning($"Model dłoni: {e.Message}"); }

            // After registration, the shared data is re-read through _customItem.ItemDrop rather
            // than the earlier local reference.
            ItemManager.Instance.AddItem(_customItem);
            MagiaRuniczna.SharedRuneItemSetup.HardenAsPermanentTool(_customItem.ItemDrop.m_itemData.m_shared);
            // 0.33.42: ustawienia narzędzia ponawiane po rejestracji przedmiotów
            ItemManager.OnItemsRegistered += () =>
            {
                try { MagiaRuniczna.SharedRuneItemSetup.HardenAsPermanentTool(_customItem?.ItemDrop?.m_itemData?.m_shared); }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("Plugin.CreateItem#2", e); }
                ApplyRecipeFromConfig();
            };
            // Applies the recipe immediately as well; if the recipe object does not exist yet, the
            // call returns without changes.
            ApplyRecipeFromConfig();
        }

        // ---- WSPÓLNE: tabela komponent -> ilość per poziom (0.36.1) ----
        // Klucz poziomu (np. "KosztPoziom3") dołącza składnik tylko do swojego poziomu.
        private Dictionary<string, int[]> BuildAmountTable()
        {
            // Case-insensitive keys merge "coal" and "Coal" from different levels into one row.
            var t = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            for (int l = 1; l <= MaxLevel; l++)
            {
                // A null string counts as empty. Entries without ':', with a non-integer amount or
                // with an amount of 0 or less are skipped. For example, "Stone:10,Resin:8,Coal:6"
                // at level 1 sets Stone[1]=10, Resin[1]=8 and Coal[1]=6.
                foreach (string part in (RecipeL[l].Value ?? "").Split(new[] { ',', ';' },
                    StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] kv = part.Trim().Split(':');
                    if (kv.Length < 2 || !int.TryParse(kv[1].Trim(), out int n) || n <= 0) continue;
                    string item = kv[0].Trim();
                    // A new row has MaxLevel + 1 zero slots; a component named only at some levels
                    // keeps 0 at the others.
                    if (!t.TryGetValue(item, out int[] arr)) { arr = new int[MaxLevel + 1]; t[item] = arr; }
                    arr[l] = n;   // kolidujące klucze: ostatni wygrywa
                }
            }
            return t;
        }

        // Ilość na poziom = pierwsza niezerowa ilość od L2.
        private static int FallbackPerLevel(int[] amt)
        {
            for (int l = 2; l <= MaxLevel; l++) if (amt[l] > 0) return amt[l];
            return 0;
        }

        /// <summary>
        /// Replaces the recipe's requirements, station and minimum station level with values read
        /// from current config. Any exception is logged as a warning, and the recipe then keeps
        /// whatever was already assigned to it.
        /// </summary>
        internal void ApplyRecipeFromConfig()
        {
            try
            {
                var recipe = _customItem?.Recipe?.Recipe;
                if (recipe == null) return;

                var reqs = new List<Piece.Requirement>();
                foreach (var kv in BuildAmountTable())
                {
                    // Components whose prefab is not in the cache, or that have no ItemDrop, are
                    // logged and left out of the recipe.
                    var go = PrefabManager.Cache.GetPrefab<GameObject>(kv.Key);
                    var item = go != null ? go.GetComponent<ItemDrop>() : null;
                    if (item == null)
                    {
                        Log.LogWarning($"Fehu składnik: {kv.Key}");
                        continue;
                    }
                    int[] amt = kv.Value;
                    if (amt.All(x => x <= 0)) continue;
                    // The base/per-level pair holds only one per-level number; with defaults, Coal
                    // is 6 base and 8 per level.
                    var req = new Piece.Requirement
                    {
                        m_resItem = item,
                        m_amount = amt[1],
                        m_amountPerLevel = FallbackPerLevel(amt),
                        m_recover = true,
                    };
                    reqs.Add(req);
                    // When the requirement patch is active, the exact amount for every level is
                    // registered as well, so levels that differ from the fallback (Coal 10 at L3,
                    // 12 at L4) can be looked up.
                    if (MagiaRuniczna.RequirementPatch.Active)
                    {
                        var per = new int[MaxLevel + 1];
                        for (int l = 1; l <= MaxLevel; l++) per[l] = amt[l];
                        MagiaRuniczna.RequirementPatch.Register(req, per);
                    }
                }
                // The previous requirement array is discarded entirely, so components removed from
                // the config disappear from the recipe.
                recipe.m_resources = reqs.ToArray();

                string stationRaw = RecipeStation.Value;
                var stationInternal = Jotunn.Configs.CraftingStations.GetInternalName(stationRaw);
                // An empty internal name removes the station requirement; a name with no cached
                // prefab or no CraftingStation also ends up null.
                if (string.IsNullOrEmpty(stationInternal))
                {
                    recipe.m_craftingStation = null;
                }
                else
                {
                    var srcGo = PrefabManager.Cache.GetPrefab<GameObject>(stationInternal);
                    recipe.m_craftingStation = srcGo != null ? srcGo.GetComponent<CraftingStation>() : null;
                }
                recipe.m_minStationLevel = RecipeStationLevel.Value;
            }
            catch (Exception e) { Log.LogWarning($"Przepis Fehu: {e.Message}"); }
        }

        /// <summary>
        /// Clamps first to 1..MaxLevel and then passes the result through MagiaEnergyLevel.Clamp.
        /// The result indexes the per-level arrays, for example q=0 becomes 1 and q=7 becomes 4
        /// before the second clamp.
        /// </summary>
        public static int ClampLevel(int q) => MagiaRuniczna.MagiaEnergyLevel.Clamp(Mathf.Clamp(q, 1, MaxLevel), MaxLevel);

        /// <summary>
        /// The book check runs before the null check. Otherwise the item matches by shared name,
        /// with or without the leading '$'.
        /// </summary>
        public static bool IsRune(ItemDrop.ItemData item)
        {
            if (MagiaRuniczna.MagiaBookAccess.IsBookActingAs(MagiaRuniczna.MagiaRuneId.Fehu, item)) return true;
            if (item?.m_shared == null) return false;
            string n = item.m_shared.m_name;
            return n == ItemToken || n == "item_runeoffehu";
        }

        public static float CooldownFor(int l) => MagiaRuniczna.MagiaBookItem.CapCooldown(CooldownL[ClampLevel(l)].Value);
        /// <summary>
        /// Takes the configured maximum radius through MagiaHandLimits.PillarR and floors it at 1
        /// m, then multiplies by the belt factor. If the factor throws, the error is logged and the
        /// unmultiplied radius is returned.
        /// </summary>
        public static float RadiusFor(int l)
        {
            // Mnożnik pasa poszerza krąg.
            float r = Mathf.Max(1f, MagiaRuniczna.MagiaHandLimits.PillarR(MagiaRuniczna.MagiaRuneId.Fehu, l, RadiusL[ClampLevel(l)].Value));
            try { r *= MagiaRuniczna.MagiaBeltPas684.FehuRadiusMul(); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("Fehu.RadiusPas", e); }
            return r;
        }
        public static float EitrBaseFor(int l) => EitrBaseL[ClampLevel(l)].Value;
        public static float EitrChargeFor(int l)
        {
            // The charge portion is scaled by its own belt factor here, and EitrCostFor applies a
            // cost factor on top of it.
            float e = EitrChargeL[ClampLevel(l)].Value;
            try { e *= MagiaRuniczna.MagiaBeltPas684.FehuChargeMul(); }
            catch (Exception x) { MagiaRuniczna.MagiaLog.Site("Fehu.ChargePas", x); }
            return e;
        }
        /// <summary>
        /// Cost is base plus charge share times charge, where charge is clamped to 0..1. With
        /// level-1 defaults and factors of 1, charge 0.5 gives 30 + 40 × 0.5 = 50, and charge 1.7
        /// counts as 1, giving 70.
        /// </summary>
        public static float EitrCostFor(int l, float charge)
        {
            // Mnożnik pasa zmienia koszt.
            float c = EitrBaseFor(l) + EitrChargeFor(l) * Mathf.Clamp01(charge);
            try { c *= MagiaRuniczna.MagiaBeltPas684.FehuCostMul(); }
            catch (Exception x) { MagiaRuniczna.MagiaLog.Site("Fehu.CostPas", x); }
            return c;
        }
        /// <summary>
        /// Scales the level's eitr-per-coal value by the belt coal factor; if the factor throws,
        /// the configured value is used unchanged.
        /// </summary>
        public static float EitrPerCoalFor(int l)
        {
            float c = EitrPerCoalL[ClampLevel(l)].Value;
            try { c *= MagiaRuniczna.MagiaBeltPas684.FehuCoalMul(); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("Fehu.CoalPas", e); }
            return c;
        }
        /// <summary>
        /// Returns the raw configured chance for the clamped level; defaults run from 0.10 at L1 to
        /// 0.30 at L4.
        /// </summary>
        public static float KilnBonusFor(int l) => KilnBonusChanceL[ClampLevel(l)].Value;
        /// <summary>
        /// Ignores the level. A missing entry passes 0 to MagiaObjectLimits.Clamp along with the
        /// rune's default.
        /// </summary>
        public static int MaxZonesFor(int l) => MagiaRuniczna.MagiaObjectLimits.Clamp(MaxZones != null ? MaxZones.Value : 0,
            MagiaRuniczna.MagiaObjectLimits.Default(MagiaRuniczna.MagiaRuneId.Fehu));
        public static float RangeFor(int l) => RangeL[ClampLevel(l)].Value;

        /// <summary>
        /// Takes RadiusFor (belt factor included) times the fraction clamped to 0.15..0.95, or 0.4
        /// if the entry is missing, and passes the product to MinStartRadius.
        /// </summary>
        public static float RadiusMinFor(int l)
        {
            float mn = RadiusFor(l);
            float frac = RadiusMinFrac != null ? Mathf.Clamp(RadiusMinFrac.Value, 0.15f, 0.95f) : 0.4f;
            return MagiaRuniczna.MagiaDesignConstants.MinStartRadius(mn * frac);
        }

        /// <summary>
        /// Interpolates linearly from minimum to maximum by clamped charge. If the minimum comes
        /// back as 1.6 and the maximum is 4, charge 0.5 gives 2.8 m.
        /// </summary>
        public static float RadiusForCharge(int l, float charge) =>
            Mathf.Lerp(RadiusMinFor(l), RadiusFor(l), Mathf.Clamp01(charge));

        internal static float HoeRadiusFor(int level)
        {
            int l = ClampLevel(level);
            var cfg = RuneOfFehuPlugin.HoeRadiusL[l];
            // Fallback when the entry is missing: 1.2 at L1, 1.47 at L2, 1.74 at L3 and 2.0 at L4;
            // a configured value is clamped to 0.5..2.
            if (cfg == null) return l < 4 ? 1.2f + (l - 1) * 0.27f : 2.0f;
            return Mathf.Clamp(cfg.Value, 0.5f, 2.0f);
        }
        internal static float HoeEitrPerSec() => HoeEitrPerSecV3 == null ? 4f : Mathf.Max(0f, HoeEitrPerSecV3.Value);
        /// <summary>
        /// Returns 4 if the entry is missing; otherwise the value is clamped to 0..40 eitr per
        /// second.
        /// </summary>
        internal static float TempoEitrPerSec() =>
            TempoEitrPerSecV4 == null ? 4f : Mathf.Clamp(TempoEitrPerSecV4.Value, 0f, 40f);
        internal static float TempoMultiplier()
        {
            // Clamped to 1..4, defaulting to 2, then passed to MagiaBeltFG.TempoMul. If that
            // throws, the clamped value is returned.
            float mul = TempoMultiplierV4 != null ? Mathf.Clamp(TempoMultiplierV4.Value, 1f, 4f) : 2f;
            try { mul = MagiaRuniczna.MagiaBeltFG.TempoMul(mul); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("Fehu.TempoPas", e); }
            return mul;
        }
    }
}
