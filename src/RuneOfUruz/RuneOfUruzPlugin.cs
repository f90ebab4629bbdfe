/*
 * Builds a Valheim rune item on top of Jotunn and BepInEx, with its server-synchronised
 * configuration, crafting recipe, visuals and translations. Awake binds every config entry first,
 * then subscribes to prefab, sync and recipe-change events and applies the Harmony patches. The
 * item itself is created only once vanilla prefabs exist, by cloning a base prefab.
 * ApplyRecipeFromConfig is the one place that rebuilds the recipe from the per-level recipe
 * strings, and several events call it again later. The static getters return the bound value or a
 * built-in default when binding has not run, so other classes can call them at any time.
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
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfUruz
{
    /// <summary>
    /// The GUID and version in these attributes repeat PluginGUID and PluginVersion below and must
    /// be kept equal to them. ClientMustHaveMod with Minor strictness makes client and server
    /// compare the minor version.
    /// </summary>
    [BepInPlugin("telnoza.runeofuruz", "Rune of Uruz", "0.42.218")]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class RuneOfUruzPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake, so patches from this plugin can be told
        /// apart by id.
        /// </summary>
        public const string PluginGUID = "telnoza.runeofuruz";
        public const string PluginName = "Rune of Uruz";
        public const string PluginVersion = "0.42.218";

        /// <summary>
        /// The custom item is cloned from BaseItemPrefab under ItemPrefabName, and IsRune
        /// recognises a held item by either name or by ItemToken.
        /// </summary>
        public const string ItemPrefabName = "RuneOfUruz";
        public const string ItemToken = "$item_runeofuruz";
        public const string BaseItemPrefab = "SurtlingCore";

        /// <summary>
        /// Set in Awake; code that runs before Awake sees null here and null Log.
        /// </summary>
        internal static RuneOfUruzPlugin Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// The per-level config arrays below have five slots so that slots 1 to 4 match quality
        /// levels directly; slot 0 is never bound.
        /// </summary>
        public const int MaxLevel = 4;

        /// <summary>
        /// Filled by BindConfig for indices 1..MaxLevel; read through ClampLevel so an out-of-range
        /// level still lands on a bound slot.
        /// </summary>
        internal static ConfigEntry<float>[] PourRateL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] ResistCapL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] CooldownL = new ConfigEntry<float>[5];
        internal static ConfigEntry<string>[] RecipeL = new ConfigEntry<string>[5];

        internal static ConfigEntry<float> BlockedPerPct;
        internal static ConfigEntry<float> PourHoldDelay;

        internal static ConfigEntry<bool> PushOnCfg;
        internal static ConfigEntry<float> PushCostMinCfg, PushCostMaxCfg;
        internal static ConfigEntry<float> PushDmgMinCfg, PushDmgMaxCfg;
        internal static ConfigEntry<float> PushRangeMinCfg, PushRangeMaxCfg;
        internal static ConfigEntry<float> PushCdCfg;
        internal static ConfigEntry<float> SatCarryCfg, SatCarryFromCfg;
        internal static ConfigEntry<float> FrenzyMinDmgCfg, FrenzyMaxDmgCfg;
        internal static ConfigEntry<float> FrenzyMinHpCfg, FrenzyMaxHpCfg;
        internal static ConfigEntry<float> FrenzySecCfg;
        internal static ConfigEntry<float> ChargeTime;
        internal static ConfigEntry<float> CastEitr;
        internal static ConfigEntry<float> ExcessDrainPerUnit;
        internal static ConfigEntry<float> EihwazDrainMul;
        internal static ConfigEntry<float> LinkRangeMeters;
        internal static ConfigEntry<int> LinkMaxAllies;
        internal static ConfigEntry<string> RecipeStation;
        internal static ConfigEntry<int> RecipeStationLevel;
        internal static ConfigEntry<bool> SoundEnabled;
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<bool> UseGameSounds;
        internal static ConfigEntry<KeyCode> AltKey;
        internal static ConfigEntry<float> HandScale;
        internal static ConfigEntry<bool> ShowChargeBar;

        /// <summary>
        /// Set by RegisterItem; stays null until vanilla prefabs are available, and
        /// ApplyRecipeFromConfig returns without work while it is null.
        /// </summary>
        private CustomItem _customItem;
        private Harmony _harmony;

        // ------------------------------------------------------------
        private void Awake()
        {
            // Instance and Log are assigned before anything else because the handlers and patches
            // set up below may log through Log.
            Instance = this;
            Log = Logger;

            // Binding must come before the patches and event handlers, since they read the config
            // entries through the static getters.
            BindConfig();

            // The handler unsubscribes itself on first run, so item registration happens once per
            // session.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
            // After the server pushes admin-only values, the recipe is rebuilt so station, level
            // and ingredients match the server.
            SynchronizationManager.OnConfigurationSynchronized += (_, e) =>
            {
                Log.LogInfo("Konfiguracja zsynchronizowana z serwerem – aktualizuję przepis.");
                ApplyRecipeFromConfig();
            };
            AddLocalizations();

            // Each TryApply receives the same Harmony instance, so all patches share the
            // PluginGUID id.
            _harmony = new Harmony(PluginGUID);
            TooltipPatch.TryApply(_harmony);
            ControlsPatch.TryApply(_harmony);
            UruzMightPatch.TryApply(_harmony);
            RequirementPatch.TryApply(_harmony);
            UruzSync.TryApply(_harmony);
            UruzAura.RegisterPeer();
            // RuneCaster is added to the plugin's own GameObject, so it lives as long as the
            // plugin.
            gameObject.AddComponent<RuneCaster>();

            Log.LogInfo($"Rune of Uruz {PluginVersion} załadowany (podtrzymanie ciężaru).");
        }

        /// <summary>
        /// Every gameplay entry goes through this helper, which flags it IsAdminOnly; Jotunn
        /// synchronises such entries from the server. A null range means the entry accepts any
        /// value.
        /// </summary>
        private static ConfigDescription Admin(string desc, AcceptableValueBase range = null)
        {
            return new ConfigDescription(desc, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        /// <summary>
        /// Section 1 holds gameplay values, section 2 the recipe (both admin-only), and section 3
        /// local UI and sound settings that are not marked admin-only.
        /// </summary>
        private void BindConfig()
        {
            // Index 0 of each default array is a placeholder so defPour[l] lines up with level l.
            float[] defPour = { 0f, 15f, 20f, 25f, 30f };
            float[] defCd = { 0f, 2f, 2f, 2f, 2f };
            // Level keys are built as base name plus the level number, e.g. level 3 binds the key
            // ending in "Poziom3".
            for (int l = 1; l <= MaxLevel; l++)
            {
                PourRateL[l] = Config.Bind("1 - Uruz (podtrzymanie ciężaru)", "WlewanieOdpornosciEitrNaSekundeV2Poziom" + l,
                    defPour[l], Admin($"0.40.602: NIEUŻYWANE – E Uruz to teraz Szał, wlew w odporność wyłączony (klucz zostaje do decyzji Artura). 0.34.97: ile eitru na sekundę wlewa przytrzymane E w odporność (L{l}). 30 eitru = 1% odporności.", new AcceptableValueRange<float>(1f, 200f)));
                CooldownL[l] = Config.Bind("1 - Uruz (podtrzymanie ciężaru)", "OdnowieniePoziom" + l,
                    defCd[l], Admin($"Odnowienie (s) L{l}.", new AcceptableValueRange<float>(0f, 60f)));
            }
            FrenzyMinDmgCfg = Config.Bind("1 - Uruz (podtrzymanie ciężaru)", "LPMSzalObrazeniaMinProcentV1", 5f,
                Admin("0.40.595: Szał (od 0.40.602 przytrzymane E Uruz, wcześniej LPM) – premia do obrażeń bronią (%) przy najmniejszym ładowaniu (sam koszt rzutu). Bez łuków, kusz i magii; dodaje się do innych premii.", new AcceptableValueRange<float>(0f, 100f)));
            FrenzyMaxDmgCfg = Config.Bind("1 - Uruz (podtrzymanie ciężaru)", "LPMSzalObrazeniaMaksProcentV1", 20f,
                Admin("0.40.595: Szał – premia do obrażeń bronią (%) przy pełnym nasyceniu (3× koszt rzutu z przepływu albo 3× czas pełnego ładowania na eitrze).", new AcceptableValueRange<float>(0f, 100f)));
            FrenzyMinHpCfg = Config.Bind("1 - Uruz (podtrzymanie ciężaru)", "LPMSzalZdrowieMinProcentNa2sV1", 0.5f,
                Admin("0.40.595: Szał – ile procent maksymalnego zdrowia ucieka co 2 s przy najmniejszym ładowaniu. Zdrowie nigdy nie spada poniżej 5 (Szał nie zabija).", new AcceptableValueRange<float>(0f, 20f)));
            FrenzyMaxHpCfg = Config.Bind("1 - Uruz (podtrzymanie ciężaru)", "LPMSzalZdrowieMaksProcentNa2sV1", 2f,
                Admin("0.40.595: Szał – ile procent maksymalnego zdrowia ucieka co 2 s przy pełnym nasyceniu. Zdrowie nigdy nie spada poniżej 5.", new AcceptableValueRange<float>(0f, 20f)));
            FrenzySecCfg = Config.Bind("1 - Uruz (podtrzymanie ciężaru)", "LPMSzalCzasSekundyV1", 60f,
                Admin("0.40.595: Szał – czas (s). Ponowne E nadpisuje siłę i odnawia czas. W zakresie obciążeń Szał obciąża przepływ 1–2 Y/s (z nasyceniem); brak przepływu kończy Szał.", new AcceptableValueRange<float>(5f, 600f)));
            // Runs between binds; it only touches entries still in the orphan list, which are keys
            // present in the file that no Bind call has claimed.
            MigrateStamina();
            PushOnCfg = Config.Bind("1 - Uruz (podtrzymanie ciężaru)", "LPMPchniecieV1", true,
                Admin("0.40.603: LPM Uruz (przytrzymaj i puść) – pchnięcie grawitacyjne: wąski stożek ±25° do przodu odrzuca wrogów i luźne przedmioty, krótkie zachwianie, obrażenia obuchowe. Fałsz = LPM bez działania."));
            PushCostMinCfg = Config.Bind("1 - Uruz (podtrzymanie ciężaru)", "LPMPchniecieKosztMinV1", 8f,
                Admin("0.40.603: pchnięcie – koszt przy najkrótszym ładowaniu (Y z wolnego przepływu; poza zakresem przepływu – eitr).", new AcceptableValueRange<float>(0f, 200f)));
            PushCostMaxCfg = Config.Bind("1 - Uruz (podtrzymanie ciężaru)", "LPMPchniecieKosztMaksV1", 25f,
                Admin("0.40.603: pchnięcie – koszt przy pełnym ładowaniu (1,2 s trzymania).", new AcceptableValueRange<float>(0f, 400f)));
            PushDmgMinCfg = Config.Bind("1 - Uruz (podtrzymanie ciężaru)", "LPMPchniecieObrazeniaMinV1", 10f,
                Admin("0.40.603: pchnięcie – obrażenia obuchowe przy najkrótszym ładowaniu.", new AcceptableValueRange<float>(0f, 500f)));
            PushDmgMaxCfg = Config.Bind("1 - Uruz (podtrzymanie ciężaru)", "LPMPchniecieObrazeniaMaksV1", 40f,
                Admin("0.40.603: pchnięcie – obrażenia obuchowe przy pełnym ładowaniu.", new AcceptableValueRange<float>(0f, 1000f)));
            PushRangeMinCfg = Config.Bind("1 - Uruz (podtrzymanie ciężaru)", "LPMPchniecieZasiegMinV1", 6f,
                Admin("0.40.603: pchnięcie – zasięg (m) przy najkrótszym ładowaniu.", new AcceptableValueRange<float>(1f, 30f)));
            PushRangeMaxCfg = Config.Bind("1 - Uruz (podtrzymanie ciężaru)", "LPMPchniecieZasiegMaksV1", 8f,
                Admin("0.40.603: pchnięcie – zasięg (m) przy pełnym ładowaniu.", new AcceptableValueRange<float>(1f, 40f)));
            PushCdCfg = Config.Bind("1 - Uruz (podtrzymanie ciężaru)", "LPMPchniecieOdnowienieSekundyV1", 4f,
                Admin("0.40.603: pchnięcie – odnowienie (s).", new AcceptableValueRange<float>(0f, 60f)));
            SatCarryCfg = Config.Bind("1 - Uruz (podtrzymanie ciężaru)", "SzalUdzwigPelnegoNasyceniaV1", 100f,
                Admin("0.40.603: udźwig z nasycenia Uruz – tyle udźwigu daje trwający Szał naładowany do pełnego nasycenia (osobno od udźwigu zbroi Uruz: +100 za każdą część). 0 = wyłączone.", new AcceptableValueRange<float>(0f, 1000f)));
            SatCarryFromCfg = Config.Bind("1 - Uruz (podtrzymanie ciężaru)", "SzalUdzwigOdSilyV1", 1f,
                Admin("0.40.603: od jakiej siły Szału (0–1; 1 = pełne nasycenie: 30 Y z przepływu albo 3,6 s trzymania na eitrze) działa udźwig z nasycenia.", new AcceptableValueRange<float>(0f, 1f)));
            ChargeTime = Config.Bind("1 - Uruz (podtrzymanie ciężaru)", "CzasPelnegoLadowaniaSekundy", 1.2f,
                Admin("Ile sekund trzymać E (Szał, od 0.40.602; wcześniej LPM) do pełnego ładowania w trybie eitru (UX).", new AcceptableValueRange<float>(0.3f, 5f)));
            CastEitr = Config.Bind("1 - Uruz (podtrzymanie ciężaru)", "LPMKosztV2", 10f,
                Admin("0.40.594: koszt Szału Uruz (od 0.40.602 przytrzymane E; Y z przepływu; poniżej zakresu przepływu – eitr). Domyślnie 10. Zmiana działa (dawny klucz EitrStart był nadpisywany przy starcie).", new AcceptableValueRange<float>(0f, 100f)));
            ExcessDrainPerUnit = Config.Bind("1 - Uruz (podtrzymanie ciężaru)", "ZuzycieNaJednostkeNadwyzki", 0.10f,
                Admin("Eitr/s na jednostkę nadwyżki ciężaru.", new AcceptableValueRange<float>(0.01f, 2f)));
            // Setting Value straight after Bind replaces whatever the file held with 0.10 on every
            // start; the same pattern follows for the Eihwaz multiplier, link range and ally
            // count. A later server sync can still change them.
            ExcessDrainPerUnit.Value = 0.10f;
            EihwazDrainMul = Config.Bind("1 - Uruz (podtrzymanie ciężaru)", "EihwazWiezMnoznik", 0.7f,
                Admin("Mnożnik drainu gdy aktywny Eihwaz (0.70 = −30%).", new AcceptableValueRange<float>(0.1f, 1f)));
            EihwazDrainMul.Value = 0.7f;
            LinkRangeMeters = Config.Bind("1 - Uruz (podtrzymanie ciężaru)", "WspolnyCiezarZasiegMetry", 10f,
                Admin("Zasięg Wspólnego ciężaru L4 (m).", new AcceptableValueRange<float>(3f, 30f)));
            LinkRangeMeters.Value = 10f;
            LinkMaxAllies = Config.Bind("1 - Uruz (podtrzymanie ciężaru)", "WspolnyCiezarMaxSojusznikow", 2,
                Admin("Maks. sojuszników w Wspólnym ciężarze.", new AcceptableValueRange<int>(1, 4)));
            LinkMaxAllies.Value = 2;

            // One percent of poured resistance is worn down by this many blocked damage points;
            // with 30 the level caps 5/10/15/20 % equal 150/300/450/600 damage.
            BlockedPerPct = Config.Bind("1 - Uruz (podtrzymanie ciężaru)", "ZablokowaneObrazeniaNaProcentOdpornosciV2", 30f,
                Admin("0.36.96: ile zablokowanych obrażeń „zużywa” 1% wlanej odporności (30 → pełne 5/10/15/20% = 150/300/450/600 obrażeń). Stary klucz V1 (15) nie jest czytany. Siła Uruz (+5%) się nie zużywa.", new AcceptableValueRange<float>(1f, 200f)));
            PourHoldDelay = Config.Bind("1 - Uruz (podtrzymanie ciężaru)", "OpoznienieWlewaniaSekundyV3", 0.6f,
                Admin("0.40.602: NIEUŻYWANE – E Uruz to teraz Szał, wlew w odporność wyłączony (klucz zostaje do decyzji Artura). 0.35.8: ile sekund trzeba trzymać E, zanim Uruz zacznie wlewać eitr w odporność. Krótkie naciśnięcie E niczego nie wlewa.", new AcceptableValueRange<float>(0.3f, 5f)));

            // Default resistance caps per level, the same values ResistCapFor falls back to.
            float[] defCond = { 0f, 5f, 10f, 15f, 20f };
            for (int l = 1; l <= MaxLevel; l++)
                ResistCapL[l] = Config.Bind("1 - Uruz (podtrzymanie ciężaru)", "LimitWlanejOdpornosciProcentV1Poziom" + l,
                    defCond[l], Admin($"0.40.602: NIEUŻYWANE – E Uruz to teraz Szał, wlew w odporność wyłączony (klucz zostaje do decyzji Artura). 0.35.3: najwyższa wlana odporność (%) na poziomie {l} (domyślnie 5/10/15/20). Siła Uruz (+5% na poziomie 4) jest ponad ten limit.", new AcceptableValueRange<float>(1f, 50f)));

            // The station is a name resolved through CraftingStations.GetInternalName when the
            // recipe is applied, not a prefab reference.
            RecipeStation = Config.Bind("2 - Przepis (synchronizowane z serwera)", "Stacja", "piece_workbench", Admin("Stacja craft."));
            RecipeStationLevel = Config.Bind("2 - Przepis (synchronizowane z serwera)", "PoziomStacjiBazowy", 1, Admin("Poziom stacji L1.", new AcceptableValueRange<int>(1, 10)));
            string[] defRecipe = { "",
                "Resin:8,DeerHide:4,BoneFragments:6",
                "Iron:4,DeerHide:6,Honey:2",
                "Silver:3,WolfPelt:2,Entrails:4",
                "BlackMetal:3,Eitr:2,WolfPelt:3" };
            for (int l = 1; l <= MaxLevel; l++)
            {
                RecipeL[l] = Config.Bind("2 - Przepis (synchronizowane z serwera)",
                    "PrzepisV1Poziom" + l, defRecipe[l], Admin($"Przepis L{l} (Item:ile)."));
                // Editing any of the four recipe strings rebuilds the whole recipe at once, not
                // only that level. The station and station-level entries have no such handler
                // here.
                RecipeL[l].SettingChanged += (s, e) => ApplyRecipeFromConfig();
            }

            // These entries use plain descriptions instead of Admin, so each player keeps their
            // own values.
            ShowChargeBar = Config.Bind("3 - UI / dźwięk (lokalne)", "PokazPierascienLadowania", true, "Pierścień ładowania przy celowniku.");
            SoundEnabled = Config.Bind("3 - UI / dźwięk (lokalne)", "Dzwieki", true, "Dźwięki rzutu.");
            SoundVolume = Config.Bind("3 - UI / dźwięk (lokalne)", "Glosnosc", 0.55f,
                new ConfigDescription("Głośność.", new AcceptableValueRange<float>(0f, 1.5f)));
            UseGameSounds = Config.Bind("3 - UI / dźwięk (lokalne)", "UzywajDzwiekowGry", true, "Preferuj vanilla clipy magiczne.");
            AltKey = Config.Bind("3 - UI / dźwięk (lokalne)", "KlawiszAlternatywny", KeyCode.None, "Dodatkowy klawisz ładowania Szału (obok E; od 0.40.602).");
            HandScale = Config.Bind("3 - UI / dźwięk (lokalne)", "SkalaWDloni", 1f,
                new ConfigDescription("Skala modelu w dłoni.", new AcceptableValueRange<float>(0.05f, 3f)));
        }

        /// <summary>
        /// First forces q into 1..MaxLevel (0 or negative becomes 1, 7 becomes 4), then passes that
        /// to MagiaEnergyLevel.Clamp with MaxLevel.
        /// </summary>
        public static int ClampLevel(int q) => MagiaEnergyLevel.Clamp(q < 1 ? 1 : (q > MaxLevel ? MaxLevel : q), MaxLevel);

        /// <summary>
        /// Falls back to 0.6 before binding and otherwise clamps to the same 0.3–5 s range the
        /// entry declares.
        /// </summary>
        public static float PourHoldDelayValue()
        {
            if (PourHoldDelay == null) return 0.6f;
            return Mathf.Clamp(PourHoldDelay.Value, 0.3f, 5f);
        }
        public static float BlockedPerPctValue()
        {
            if (BlockedPerPct == null) return 30f;
            return Mathf.Max(1f, BlockedPerPct.Value);
        }
        /// <summary>
        /// Level is clamped first, so a level of 0 reads the level-1 cap and 9 reads the level-4
        /// cap.
        /// </summary>
        public static float ResistCapFor(int level)
        {
            int q = ClampLevel(level);
            // Default caps before binding: 5, 10, 15 or 20 % for levels 1–4.
            float def = (q == 3) ? 15f : (q == 2) ? 10f : (q == 1) ? 5f : 20f;
            if (ResistCapL[q] == null) return def;
            return Mathf.Clamp(ResistCapL[q].Value, 1f, 50f);
        }
        /// <summary>
        /// Converts the percent cap into eitr at 30 eitr per percent, e.g. level 2 gives 10 % × 30
        /// = 300 eitr.
        /// </summary>
        public static float ResistCapEitrFor(int level) => ResistCapFor(level) * 30f;
        public static float PourRateFor(int level)
        {
            // Falls back to 30 when unbound; a bound value below 1 is raised to 1.
            if (PourRateL[ClampLevel(level)] == null) return 30f;
            return Mathf.Max(1f, PourRateL[ClampLevel(level)].Value);
        }
        /// <summary>
        /// An unbound entry counts as enabled.
        /// </summary>
        public static bool PushOn() => PushOnCfg == null || PushOnCfg.Value;
        /// <summary>
        /// The base cost is scaled by a belt multiplier; if that call throws, the error is logged
        /// and the unscaled cost is returned. Only the minimum cost is scaled here.
        /// </summary>
        public static float PushCostMin()
        {
            float c = PushCostMinCfg != null ? PushCostMinCfg.Value : 8f;
            try { c *= MagiaBeltPas684.UruzTeleCostMul(); } catch (Exception ex) { MagiaLog.Site("Uruz.TelePas", ex); }
            return c;
        }
        public static float PushCostMax() { return PushCostMaxCfg == null ? 25f : PushCostMaxCfg.Value; }
        public static float PushDmgMin() { return PushDmgMinCfg == null ? 10f : PushDmgMinCfg.Value; }
        public static float PushDmgMax() { return PushDmgMaxCfg == null ? 40f : PushDmgMaxCfg.Value; }
        public static float PushRangeMin() { return PushRangeMinCfg == null ? 6f : PushRangeMinCfg.Value; }
        public static float PushRangeMax() { return PushRangeMaxCfg == null ? 8f : PushRangeMaxCfg.Value; }
        public static float PushCooldown() { return PushCdCfg == null ? 4f : PushCdCfg.Value; }
        public static float SatCarry() { return SatCarryCfg == null ? 100f : SatCarryCfg.Value; }
        public static float SatCarryFrom() { return SatCarryFromCfg == null ? 1f : SatCarryFromCfg.Value; }
        public static float FrenzyMinDmg() { return FrenzyMinDmgCfg == null ? 5f : FrenzyMinDmgCfg.Value; }
        public static float FrenzyMaxDmg() { return FrenzyMaxDmgCfg == null ? 20f : FrenzyMaxDmgCfg.Value; }
        public static float FrenzyMinHp() { return FrenzyMinHpCfg == null ? 0.5f : FrenzyMinHpCfg.Value; }
        public static float FrenzyMaxHp() { return FrenzyMaxHpCfg == null ? 2f : FrenzyMaxHpCfg.Value; }
        /// <summary>
        /// When the entry is unbound, NaN is passed on and UruzFrenzyRules.Seconds decides the
        /// duration.
        /// </summary>
        public static float FrenzySeconds() { return UruzFrenzyRules.Seconds(FrenzySecCfg != null ? FrenzySecCfg.Value : float.NaN); }

        /// <summary>0.40.595: usuwa stare wpisy wytrzymałości LPM (LPM = Szał Uruz) i dawny EitrStart.</summary>
        private void MigrateStamina()
        {
            // Reflection is used to read ConfigFile.OrphanedEntries, the loaded keys no Bind has
            // claimed; if the property cannot be found or read as this dictionary type, nothing is
            // done.
            try
            {
                var pi = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");
                var orphans = pi != null ? pi.GetValue(Config, null) as System.Collections.Generic.Dictionary<ConfigDefinition, string> : null;
                if (orphans == null) return;
                bool any = false;
                for (int l = 1; l <= 4; l++)
                {
                    any |= orphans.Remove(new ConfigDefinition("1 - Uruz (podtrzymanie ciężaru)", "LPMWytrzymaloscNatychmiastPoziom" + l));
                    any |= orphans.Remove(new ConfigDefinition("1 - Uruz (podtrzymanie ciężaru)", "LPMRegeneracjaWytrzymalosciProcentPoziom" + l));
                }
                // Old keys listed by UruzFrenzyRules are removed and each removal is logged by
                // name.
                foreach (string old in UruzFrenzyRules.OldKeys)
                    if (orphans.Remove(new ConfigDefinition("1 - Uruz (podtrzymanie ciężaru)", old)))
                    {
                        any = true;
                        Log.LogInfo("0.40.595: Uruz LPM – usunięto dawny klucz premii wytrzymałości " + old + " (LPM to teraz Szał)");
                    }
                any |= orphans.Remove(new ConfigDefinition("1 - Uruz (podtrzymanie ciężaru)", "EitrStart"));
                // The file is rewritten only when at least one key was removed, so a clean config
                // is not saved needlessly. Any exception is logged and swallowed so binding
                // continues.
                if (any) Config.Save();
            }
            catch (Exception ex) { MagiaLog.Site("RuneOfUruz.MigrateStamina", ex); }
        }
        /// <summary>
        /// Unbound falls back to 10, the bound default.
        /// </summary>
        public static float CastEitrCost() { return CastEitr == null ? 10f : CastEitr.Value; }
        /// <summary>
        /// Reads the level's bound cooldown and passes it through MagiaBookItem.CapCooldown; the
        /// level is clamped first.
        /// </summary>
        public static float CooldownFor(int level) { return MagiaBookItem.CapCooldown(CooldownL[ClampLevel(level)].Value); }
        /// <summary>
        /// Base drain per unit of excess weight, scaled by a belt multiplier; a throwing multiplier
        /// leaves the base value. With 0.10 and 50 units over the limit the base drain is 5 eitr
        /// per second.
        /// </summary>
        public static float DrainPerExcess()
        {
            float d = (ExcessDrainPerUnit != null ? ExcessDrainPerUnit.Value : 0.10f);
            try { d *= MagiaBeltPas684.UruzDrainMul(); } catch (Exception ex) { MagiaLog.Site("Uruz.DrainPas", ex); }
            return d;
        }
        public static float EihwazMul() { return EihwazDrainMul == null ? 0.7f : EihwazDrainMul.Value; }
        public static float LinkRange() { return LinkRangeMeters == null ? 10f : LinkRangeMeters.Value; }
        public static int LinkMax() { return LinkMaxAllies == null ? 2 : LinkMaxAllies.Value; }
        /// <summary>
        /// Matches by four tests in order, any of which is enough: a book acting as Uruz, the exact
        /// name token, a name containing "runeofuruz" in any case, and the drop prefab name.
        /// </summary>
        public static bool IsRune(ItemDrop.ItemData item)
        {
            // This check runs before the null test, so a null item is handed to
            // MagiaBookAccess.IsBookActingAs as well.
            if (MagiaBookAccess.IsBookActingAs(MagiaRuneId.Uruz, item)) return true;
            if (item?.m_shared == null) return false;
            string n = item.m_shared.m_name ?? "";
            if (string.Equals(n, ItemToken, StringComparison.OrdinalIgnoreCase)) return true;
            // The substring test also accepts names such as "$item_runeofuruz_desc" or other
            // tokens that embed the same text.
            if (n.IndexOf("runeofuruz", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            try
            {
                // A failure while reading the drop prefab is logged and treated as no match.
                var p = item.m_dropPrefab;
                if (p != null && string.Equals(p.name, ItemPrefabName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch (Exception ex) { MagiaLog.Site("Plugin.IsRune#1", ex); }
            return false;
        }

        // =====================================================================
        private void OnVanillaPrefabsAvailable()
        {
            // Removing the handler before doing work keeps a second event from registering the
            // item twice.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            // Item and status effect registration are wrapped separately, so a failure in one does
            // not stop the other.
            try { RegisterItem(); } catch (Exception ex) { Log.LogError("Rejestracja Uruz: " + ex); }
            try { UruzEffects.Register(LoadIcon()); } catch (Exception ex) { Log.LogError("SE Uruz: " + ex); }
        }

        /// <summary>
        /// Creates the item from the base prefab, rewrites its shared data, builds the hand and
        /// ground visuals, and applies the configured recipe; the ItemConfig station and level are
        /// replaced once ApplyRecipeFromConfig finds the recipe.
        /// </summary>
        private void RegisterItem()
        {
            var config = new ItemConfig
            {
                Name = ItemToken,
                Description = "$item_runeofuruz_desc",
                CraftingStation = CraftingStations.Workbench,
                MinStationLevel = 1,
                Amount = 1,
            };
            // The clone must exist before the shared data below is edited, since those edits go to
            // the prefab's own ItemDrop.
            _customItem = new CustomItem(ItemPrefabName, BaseItemPrefab, config);
            var prefab = _customItem.ItemPrefab;

            var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = ItemToken;
            shared.m_description = "$item_runeofuruz_desc";
            // Quality levels 1–4 are the rune levels; stack size 1 keeps each rune a separate item
            // with its own quality.
            shared.m_maxQuality = MaxLevel;
            shared.m_maxStackSize = 1;
            shared.m_weight = 0.5f;
            shared.m_maxDurability = 100f;
            shared.m_useDurability = true;
            _customItem.ItemDrop.m_autoDestroy = false;
            // The dropped instance starts at full durability, equal to m_maxDurability set just
            // above.
            _customItem.ItemDrop.m_itemData.m_durability = shared.m_maxDurability;
            shared.m_value = 0;
            shared.m_teleportable = true;
            shared.m_questItem = false;
            // Hardening is applied before AddItem, again right after it, and once more in the
            // OnItemsRegistered handler, each time on the item's shared data.
            MagiaRuniczna.SharedRuneItemSetup.HardenAsPermanentTool(shared);
            Sprite icon = LoadIcon();
            // One sprite is reused for all four variants; if the icon fails to load the base
            // prefab's icons stay. Quality icons are then attempted and a failure only logs a
            // warning.
            if (icon != null) { shared.m_icons = new Sprite[] { icon, icon, icon, icon }; shared.m_variants = 4; }
            try { MagiaRuniczna.SharedRuneItemSetup.ApplyQualityIcons(shared, RuneVisual.GlyphTexture(), RuneVisual.GlyphColor); }
            catch (Exception ex) { Log.LogWarning("Ikony jakości pominięte: " + ex.Message); }
            ItemManager.Instance.AddItem(_customItem);
            MagiaRuniczna.SharedRuneItemSetup.HardenAsPermanentTool(_customItem.ItemDrop.m_itemData.m_shared);
            // Each time Jotunn reports items registered, hardening and the recipe are applied
            // again; the null-conditional chain makes the hardening call receive null rather than
            // throw if the item is missing.
            ItemManager.OnItemsRegistered += () =>
            {
                try { MagiaRuniczna.SharedRuneItemSetup.HardenAsPermanentTool(_customItem?.ItemDrop?.m_itemData?.m_shared); } catch (Exception ex) { MagiaLog.Site("Plugin.RegisterItem#1", ex); }
                ApplyRecipeFromConfig();
            };

            // Order matters: ReplaceGroundVisual finds the "attach" child made here to keep its
            // renderers enabled, and builds its own ground model only after disabling the others,
            // so the new model stays visible.
            AddHandAttach(prefab);
            ReplaceGroundVisual(prefab);
            ApplyRecipeFromConfig();
            Log.LogInfo("Dodano przedmiot RuneOfUruz.");
        }

        /// <summary>
        /// Any "attach" child inherited from the base prefab is destroyed first, so only the rune
        /// model is shown in hand.
        /// </summary>
        private static void AddHandAttach(GameObject prefab)
        {
            Transform existing = prefab.transform.Find("attach");
            if (existing != null) UnityEngine.Object.DestroyImmediate(existing.gameObject);
            // The holder is created inactive; it is parented without keeping world position so its
            // local transform stays at the origin of the prefab.
            var att = new GameObject("attach"); att.transform.SetParent(prefab.transform, false); att.SetActive(false);
            RuneVisual.BuildItem(att.transform, 0.32f, "HandItem");
            // Scale comes from the local HandScale setting, clamped to its declared 0.05–3 range;
            // it is read once at registration.
            att.transform.localScale = Vector3.one * Mathf.Clamp(HandScale.Value, 0.05f, 3f);
        }

        /// <summary>
        /// Disables every renderer, particle system and light of the base prefab except those under
        /// "attach", then adds the rune model for the ground. If "attach" is missing, everything
        /// from the base prefab is disabled.
        /// </summary>
        private static void ReplaceGroundVisual(GameObject prefab)
        {
            Transform att = prefab.transform.Find("attach");
            foreach (var rend in prefab.GetComponentsInChildren<Renderer>(true))
                if (att == null || !rend.transform.IsChildOf(att)) rend.enabled = false;
            foreach (var ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
                if (att == null || !ps.transform.IsChildOf(att)) ps.gameObject.SetActive(false);
            foreach (var l in prefab.GetComponentsInChildren<Light>(true))
                if (att == null || !l.transform.IsChildOf(att)) l.enabled = false;
            // Built after the disabling loops, so its renderers are not caught by them.
            RuneVisual.BuildItem(prefab.transform, 0.22f, "GroundItem");
        }

        /// <summary>
        /// Turns the four recipe strings into a table from item name to per-level amounts (index
        /// 1–4). Parts are split on comma or semicolon, then on colon. With the defaults, DeerHide
        /// becomes [0,4,6,0,0] and Iron becomes [0,0,4,0,0].
        /// </summary>
        private Dictionary<string, int[]> BuildAmountTable()
        {
            var amts = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            for (int l = 1; l <= 4; l++)
                foreach (string part in (RecipeL[l].Value ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Extra colon fields are ignored; "Resin:8:x" still reads 8.
                    string[] kv = part.Trim().Split(':');
                    if (kv.Length < 2) continue;
                    string item = kv[0].Trim();
                    int amt;
                    // Entries with a non-number, zero or negative amount are skipped, so that
                    // level stays 0 for the item.
                    if (!int.TryParse(kv[1].Trim(), out amt) || amt <= 0) continue;
                    int[] arr;
                    // Keys are case-insensitive, so "resin" and "Resin" share one row; a repeated
                    // item within one level keeps the last amount.
                    if (!amts.TryGetValue(item, out arr)) { arr = new int[5]; amts[item] = arr; }
                    arr[l] = amt;
                }
            return amts;
        }
        /// <summary>
        /// Returns the first positive amount among levels 2–4, or 0; for DeerHide [0,4,6,0,0] this
        /// gives 6.
        /// </summary>
        private static int FallbackPerLevel(int[] a)
        {
            for (int l = 2; l <= 4; l++) if (a[l] > 0) return a[l]; return 0;
        }

        /// <summary>
        /// Rebuilds the recipe's resources, station and minimum station level from config. It is
        /// called at registration, after items are registered, after a server sync and on any
        /// recipe string change, so it must give the same result when run repeatedly.
        /// </summary>
        internal void ApplyRecipeFromConfig()
        {
            try
            {
                // Before RegisterItem has run there is no recipe, and the call does nothing; later
                // triggers apply it.
                var recipe = _customItem?.Recipe?.Recipe;
                if (recipe == null) return;

                var reqs = new List<Piece.Requirement>();
                // Unknown item names are logged and left out, so one bad name does not block the
                // others.
                foreach (var kv in BuildAmountTable())
                {
                    var prefab = PrefabManager.Cache.GetPrefab<GameObject>(kv.Key);
                    var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop == null) { Log.LogWarning("Nieznany składnik przepisu: " + kv.Key); continue; }
                    var a = kv.Value;
                    // Skips items with no positive amount on any level.
                    if (a.All(x => x <= 0)) continue;
                    // The base game's requirement only holds a base amount plus one per-level
                    // step, so level 1 goes to m_amount and the first later level's amount to
                    // m_amountPerLevel; e.g. Iron gives amount 0 and 4 per level.
                    var r = new Piece.Requirement
                    {
                        m_resItem = drop,
                        m_amount = a[1],
                        m_amountPerLevel = FallbackPerLevel(a),
                        m_recover = true,
                    };
                    reqs.Add(r);
                    // When RequirementPatch is active, the exact per-level amounts are registered
                    // for this requirement in a fresh array, separate from the table row.
                    if (RequirementPatch.Active)
                    {
                        var d = new int[5];
                        for (int l = 1; l <= 4; l++) d[l] = a[l];
                        RequirementPatch.Register(r, d);
                    }
                }
                // The resource list is replaced as a whole, so items removed from the config
                // disappear from the recipe.
                recipe.m_resources = reqs.ToArray();

                // An empty internal name means no station is set; an unknown name keeps the
                // previous station and logs a warning.
                string station = CraftingStations.GetInternalName(RecipeStation.Value);
                if (string.IsNullOrEmpty(station)) { recipe.m_craftingStation = null; }
                else
                {
                    var sp = PrefabManager.Cache.GetPrefab<GameObject>(station);
                    var csc = sp ? sp.GetComponent<CraftingStation>() : null;
                    if (csc != null) recipe.m_craftingStation = csc;
                    else Log.LogWarning("Nieznana stacja: " + RecipeStation.Value);
                }
                // The minimum station level is written even if the station lookup failed.
                recipe.m_minStationLevel = RecipeStationLevel.Value;
            }
            catch (Exception ex) { Log.LogWarning("Przepis: " + ex.Message); }
        }

        /// <summary>
        /// Reads the embedded PNG and turns it into a centred sprite; returns null if the resource
        /// is missing, LoadImage cannot be found or decoding fails, and callers handle null.
        /// </summary>
        private static Sprite LoadIcon()
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                using (Stream s = asm.GetManifestResourceStream("RuneOfUruz.icon.png"))
                {
                    if (s == null) return null;
                    byte[] b = new byte[s.Length]; s.Read(b, 0, b.Length);
                    // The 2×2 size is a placeholder: LoadImage resizes the texture to the image.
                    // Mipmaps are on for trilinear filtering.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    tex.filterMode = FilterMode.Trilinear; tex.wrapMode = TextureWrapMode.Clamp; tex.anisoLevel = 4;
                    // LoadImage is looked up by reflection with the exact (Texture2D, byte[])
                    // signature and invoked with null as target because it is static.
                    var mi = typeof(ImageConversion).GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static,
                        null, new Type[] { typeof(Texture2D), typeof(byte[]) }, null);
                    if (mi == null || !(bool)mi.Invoke(null, new object[] { tex, b })) return null;
                    tex.name = "RoU_icon";
                    // Each call builds a new texture and sprite; RegisterItem and
                    // OnVanillaPrefabsAvailable each call it.
                    return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
            }
            catch (Exception ex) { MagiaLog.Site("Plugin.L391", ex); return null; }
        }

        /// <summary>
        /// Keys are given without the leading "$" that the item tokens use.
        /// </summary>
        private void AddLocalizations()
        {
            var d = new Dictionary<string, string>
            {
                { "item_runeofuruz", "Runa Siły (Uruz)" },
                { "item_runeofuruz_desc",
                  "Uruz – siła i wytrzymałość. Przytrzymaj E i puść (10 eitru) – Szał na 60 sekund (więcej obrażeń bronią, zdrowie powoli ucieka, nigdy poniżej 5); Uruz działa bez limitu czasu. Szał na pełnym nasyceniu daje też +100 udźwigu. Lewy przycisk myszy (przytrzymaj i puść) – pchnięcie grawitacyjne: odrzuca wrogów i luźne przedmioty w wąskim stożku przed tobą (±25°, 6–8 m, 10–40 obrażeń, 8–25 Y, odnowienie 4 s). Długie LPM na przedmiocie lub małej istocie – telekineza do 30 s: cel idzie za celownikiem, kółko myszy – dalej / bliżej, puść – upuść; przytrzymaj PPM – nasycenie rzutu, puść – rzuć; PPM w Szale – koniec Szału. Przytrzymaj prawy przycisk myszy przez 1,5 sekundy, aby zdjąć Uruz (tylko gdy Uruz jest wybrane). Moc ostateczna: noszenie ciężaru ponad udźwig za eitr (nadwyżka × 0,1 eitru na sekundę), Wspólny ciężar dla sojuszników i Siła Uruz (+5% zadawanych obrażeń, +5% odporności)." },
                { "se_runeofuruz", "Uruz" },
                { "se_runeofuruz_tooltip", "Siła Uruz trwa, dopóki jej nie zdejmiesz (przytrzymaj prawy przycisk przez 1,5 sekundy, gdy Uruz jest wybrane)." },
            };
            var loc = LocalizationManager.Instance.GetLocalization();
            // Both languages get the same texts; English receives its own copy of the dictionary.
            string lang1 = "Polish"; loc.AddTranslation(ref lang1, d);
            string lang2 = "English"; loc.AddTranslation(ref lang2, new Dictionary<string, string>(d));
        }
    }
}
