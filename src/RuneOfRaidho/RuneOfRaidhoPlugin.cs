/*
 * Registers the rune plugin with the mod loader and binds every setting it uses. Once the game's
 * prefabs exist, it creates the craftable rune item and the anchor prefab. It rebuilds the item's
 * recipe whenever a recipe setting changes, configuration is synchronised or items finish
 * registering. Awake runs first: it binds config, hooks the prefab and sync events, adds
 * translations and applies the Harmony patches, while item creation waits for
 * OnVanillaPrefabsAvailable. The static ConfigEntry fields are shared state read across the mod,
 * mostly through getters that fall back to defaults while an entry is still null. Static helpers
 * turn a rune level into focus time, eitr cost, cooldown and anchor limit, and Update re-checks
 * world and RPC setup every two seconds.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using MagiaRuniczna;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RuneOfRaidho
{
    /// <summary>
    /// Clients must have the mod installed, with versions compared down to the minor number, and
    /// settings marked admin-only always follow the server's synchronised values.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class RuneOfRaidhoPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also names the Harmony instance created in Awake, so every patch applied there
        /// shares this one owner id.
        /// </summary>
        public const string PluginGUID = "telnoza.runeofraidho";
        public const string PluginName = "Rune of Raidho";
        public const string PluginVersion = "0.42.218";

        /// <summary>
        /// ItemPrefabName is the new prefab cloned from BaseItemPrefab. ItemToken is the
        /// localisation token written into the item's shared data, and IsRune compares against it.
        /// </summary>
        public const string ItemPrefabName = "RuneOfRaidho";
        public const string ItemToken = "$item_runeofraidho";
        public const string AnchorPrefabName = "RaidhoAnchor";
        public const string BaseItemPrefab = "SurtlingCore";

        /// <summary>
        /// Rune levels run 1..4, so the per-level arrays below have five slots and leave index 0
        /// unused, letting a level index them directly.
        /// </summary>
        public const int MaxLevel = 4;

        /// <summary>
        /// Set in Awake and null before it, so static code reading it must run after the plugin has
        /// loaded.
        /// </summary>
        internal static RuneOfRaidhoPlugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// Stays null if RaidhoAnchor.CreatePrefab throws, because OnVanillaPrefabsAvailable only
        /// logs that error.
        /// </summary>
        internal static GameObject AnchorPrefab;
        internal static ConfigEntry<int> MaxAnchors;

        /// <summary>
        /// Only slots 1..4 are bound in BindConfig; ClampLevel keeps every lookup inside that range
        /// before FocusFor, EitrFor and CooldownFor index these arrays.
        /// </summary>
        internal static ConfigEntry<float>[] FocusSecondsL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] EitrCostL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] CooldownL = new ConfigEntry<float>[5];

        internal static ConfigEntry<float> CombatBlockRange;
        internal static ConfigEntry<float> OrbitBaseRadPerSec; // 0.34.9 orbita skupienia
        internal static ConfigEntry<float> OrbitFullRadPerSec;
        internal static ConfigEntry<float> OrbitBobHz;
        internal static ConfigEntry<float> AnchorBobHz;          // 0.34.9
        internal static ConfigEntry<float> InterruptRefundFrac;
        internal static ConfigEntry<float> ShelterFocusBonus;
        internal static ConfigEntry<bool> ShelterFocusBonusOn;
        internal static ConfigEntry<bool> RespectNoPortals;
        internal static ConfigEntry<float> GlyphHeight;
        internal static ConfigEntry<float> PortalRadius;   // 0.36.126
        internal static ConfigEntry<float> PortalHoldE;
        internal static ConfigEntry<float> BlinkRange;     // 0.36.126
        internal static ConfigEntry<float> BlinkEitr;
        internal static ConfigEntry<float> BlinkChargeSec;
        internal static ConfigEntry<float> GhostSeconds;
        internal static ConfigEntry<float> LureRadius;
        internal static ConfigEntry<float> HandScale;
        // 0.40.481: przelot Raidho.
        internal static ConfigEntry<bool> FlightEnabled;
        // 0.40.489: trasa, mikro-uniesienie, kapsuła całej trasy
        internal static ConfigEntry<bool> FlightRoute;
        /// <summary>
        /// Reads as true while FlightRoute is still unbound (null), so code that runs before
        /// BindConfig gets the route mode, which is also the bound default.
        /// </summary>
        internal static bool RouteOn { get { return FlightRoute == null || FlightRoute.Value; } }
        internal static ConfigEntry<float> FlightLift;
        /// <summary>
        /// The fallback 3 used while the entry is null equals the bound default, and the last two
        /// arguments repeat the bound range 0–6; the getters below follow the same value, default,
        /// low, high pattern.
        /// </summary>
        internal static float FlightLiftMeters { get { return RaidhoFlightRules.Setting(FlightLift != null ? FlightLift.Value : 3f, 3f, 0f, 6f); } }
        // 0.40.483: 45 m maksymalnego przelotu, 20 m/s; krótki skok z jednego ładunku na 15 m (V2).
        internal static ConfigEntry<float> FlightRange;
        internal static ConfigEntry<float> FlightSpeed;
        internal static ConfigEntry<float> QuickRange;
        /// <summary>
        /// QuickMeters, FlightMax and FlightMetersPerSecond each pass the range they were bound
        /// with, for example 15 m inside 1–40 for the quick jump and 45 m inside 15–100 for the
        /// longest flight.
        /// </summary>
        internal static float QuickMeters { get { return RaidhoFlightRules.Setting(QuickRange != null ? QuickRange.Value : 15f, 15f, 1f, 40f); } }
        internal static float FlightMax { get { return RaidhoFlightRules.Setting(FlightRange != null ? FlightRange.Value : 45f, 45f, 15f, 100f); } }
        internal static float FlightMetersPerSecond { get { return RaidhoFlightRules.Setting(FlightSpeed != null ? FlightSpeed.Value : 20f, 20f, 5f, 40f); } }
        // Koszt przelotu.
        internal static ConfigEntry<float> FlightCost;
        /// <summary>
        /// FlightBudget is the energy for the longest flight; its fallback 3 matches the bound
        /// default of RaidhoPrzelotKosztMaksYV2.
        /// </summary>
        internal static float FlightBudget { get { return RaidhoFlightRules.Setting(FlightCost != null ? FlightCost.Value : 3f, 3f, 0f, 100f); } }
        internal static ConfigEntry<float> FlightHold;
        internal static float FlightHoldSeconds { get { return RaidhoFlightRules.Setting(FlightHold != null ? FlightHold.Value : 0.2f, 0.2f, 0.1f, 1f); } }
        // 0.40.907: przytrzymany LPM stawia chmurę (zawis, lot tylko WSAD).
        internal static ConfigEntry<bool> CloudEnabled;
        /// <summary>
        /// Unlike RouteOn, a null entry means off here, and the cloud also needs
        /// RaidhoBlink.FlightOn, so disabling flight disables the cloud too.
        /// </summary>
        internal static bool CloudOn { get { return CloudEnabled != null && CloudEnabled.Value && RaidhoBlink.FlightOn; } }
        internal static ConfigEntry<float> CloudSpeedCfg;     // stara nazwa V1, już nieczytana
        internal static ConfigEntry<float> CloudShiftMulCfg;  // stara nazwa V1, już nieczytana
        // 0.40.933: prędkość chmury i mnożnik Shift (V2).
        internal static ConfigEntry<float> CloudSpeed933Cfg;      // 13 m/s domyślnie
        internal static ConfigEntry<float> CloudShiftMul933Cfg;   // ×1.8 domyślnie
        // 0.40.935: kucanie z Shiftem na chmurze.
        internal const string CloudShiftCrouchKey = "RaidhoChmuraShiftKucanieV1";
        internal static ConfigEntry<bool> CloudShiftCrouchCfg;
        // 0.40.981: wysokość lotu chmury tylko z klawiszy, nie ze spojrzenia.
        internal const string CloudFlatLookKey = "RaidhoChmuraWysokoscTylkoKlawiszeV1";
        internal static ConfigEntry<bool> CloudFlatLookCfg;
        internal static ConfigEntry<float> CloudHoverCfg;
        internal static ConfigEntry<float> CloudLoadPerMinCfg;
        internal static ConfigEntry<float> CloudShiftLoadPerMinCfg;
        // 0.40.926: stałe obciążenie przepływu za każdy krok lotu na chmurze.
        internal static ConfigEntry<float> CloudTimeStepSecCfg;
        internal static ConfigEntry<float> CloudTimeStepYpsCfg;
        // 0.40.929: czas zejścia dodatku obciążenia (V2).
        internal static ConfigEntry<float> CloudTimeLifeSecCfg;
        // Kary prędkości chmury za ciężar.
        internal static ConfigEntry<float> CloudPer100UnderCfg;
        internal static ConfigEntry<float> CloudUnderCapCfg;
        internal static ConfigEntry<float> CloudPer100OverCfg;
        internal static ConfigEntry<float> CloudMinFracCfg;
        internal static ConfigEntry<float> CloudHoldCfg;
        internal static ConfigEntry<float> CloudSizeCfg;
        /// <summary>
        /// These three getters go through MagiaRaidho926Rules.Clean with the same bounds as their
        /// bindings, for example a 15 s step inside 1–3600 s.
        /// </summary>
        internal static float CloudTimeStepSec { get { return MagiaRaidho926Rules.Clean(CloudTimeStepSecCfg != null ? CloudTimeStepSecCfg.Value : 15f, 15f, 1f, 3600f); } }
        internal static float CloudTimeStepYps { get { return MagiaRaidho926Rules.Clean(CloudTimeStepYpsCfg != null ? CloudTimeStepYpsCfg.Value : 1f, 1f, 0f, 50f); } }
        internal static float CloudTimeLifeSec { get { return MagiaRaidho926Rules.Clean(CloudTimeLifeSecCfg != null ? CloudTimeLifeSecCfg.Value : 180f, 180f, 1f, 86400f); } }
        internal static float CloudSpeed
        {
            // Only the V2 entry is read here. With the defaults, the base speed is 13 m/s, and
            // holding Shift multiplies it by 1.8 to reach 23.4 m/s, as the bound description
            // states.
            get { return RaidhoCloudRules.Setting(CloudSpeed933Cfg != null ? CloudSpeed933Cfg.Value : 13f, 13f, 5f, 40f); }
        }
        internal static float CloudShiftMul
        {
            get { return RaidhoCloudRules.Setting(CloudShiftMul933Cfg != null ? CloudShiftMul933Cfg.Value : 1.8f, 1.8f, 1f, 3f); }
        }
        // 0.40.935: kucanie z Shiftem na chmurze i wstawanie po puszczeniu; domyślnie włączone.
        internal static bool CloudShiftCrouch { get { return CloudShiftCrouchCfg == null || CloudShiftCrouchCfg.Value; } }
        /// <summary>
        /// A null entry counts as enabled, the same as the bound default, so flat movement is in
        /// effect even before BindConfig.
        /// </summary>
        internal static bool CloudFlatLook { get { return CloudFlatLookCfg == null || CloudFlatLookCfg.Value; } }
        internal static float CloudHoverYps { get { return RaidhoCloudRules.Setting(CloudHoverCfg != null ? CloudHoverCfg.Value : 1f, 1f, 0f, 20f); } }
        internal static float CloudLoadPerMin { get { return RaidhoCloudRules.Setting(CloudLoadPerMinCfg != null ? CloudLoadPerMinCfg.Value : 1f, 1f, 0f, 20f); } }
        internal static float CloudShiftLoadPerMin { get { return RaidhoCloudRules.Setting(CloudShiftLoadPerMinCfg != null ? CloudShiftLoadPerMinCfg.Value : 1.5f, 1.5f, 0f, 20f); } }
        // 0.40.965: V2, stare V1 to 30 m.
        internal static ConfigEntry<float> CloudHeightCfg;
        /// <summary>
        /// Height ceiling for the cloud above ground; 45 m by default, held inside 8–80 m.
        /// </summary>
        internal static float CloudHeight { get { return RaidhoCloudRules.Setting(CloudHeightCfg != null ? CloudHeightCfg.Value : 45f, 45f, 8f, 80f); } }
        internal static ConfigEntry<float> CloudRiseCfg;
        internal static float CloudRise { get { return RaidhoCloudRules.Setting(CloudRiseCfg != null ? CloudRiseCfg.Value : 4f, 4f, 0f, 20f); } }
        internal static float CloudSize
        {
            // CloudSize is the only cloud getter that does not pass explicit bounds here; it hands
            // the raw multiplier, or 1 while unbound, to RaidhoCloudRules.SizeScale.
            get { return RaidhoCloudRules.SizeScale(CloudSizeCfg != null ? CloudSizeCfg.Value : 1f); }
        }
        /// <summary>
        /// The bound descriptions define the weight penalties. Below the carry limit, each 100
        /// weight costs 0.05 of speed, up to 0.25. Above the limit, each 100 excess costs 0.2, so
        /// 300 over gives 0.6. CloudMinFrac keeps at least 0.2 of base speed.
        /// </summary>
        internal static float CloudPer100Under { get { return RaidhoCloudRules.Setting(CloudPer100UnderCfg != null ? CloudPer100UnderCfg.Value : 0.05f, 0.05f, 0f, 0.25f); } }
        internal static float CloudUnderCap { get { return RaidhoCloudRules.Setting(CloudUnderCapCfg != null ? CloudUnderCapCfg.Value : 0.25f, 0.25f, 0f, 0.9f); } }
        internal static float CloudPer100Over { get { return RaidhoCloudRules.Setting(CloudPer100OverCfg != null ? CloudPer100OverCfg.Value : 0.2f, 0.2f, 0f, 1f); } }
        internal static float CloudMinFrac { get { return RaidhoCloudRules.Setting(CloudMinFracCfg != null ? CloudMinFracCfg.Value : 0.2f, 0.2f, 0.05f, 1f); } }
        internal static float CloudHoldSeconds
        {
            get { return RaidhoCloudRules.Setting(CloudHoldCfg != null ? CloudHoldCfg.Value : 0.2f, 0.2f, 0.1f, 1f); }
        }
        internal static ConfigEntry<float> DispelDistance;
        internal static ConfigEntry<float> DispelLookDistance;
        internal static ConfigEntry<float> NearDestExcludeMeters; // 0.34.90 bliska kotwica
        internal static ConfigEntry<bool> L4SharedRecall;        // 0.34.90 L4 wspólny
        internal static ConfigEntry<bool> ShowChargeBar;
        /// <summary>
        /// Local key, Delete by default, that removes all of the player's own anchors while Raidho
        /// is in hand.
        /// </summary>
        internal static ConfigEntry<KeyCode> ResetAnchorsKey;
        internal static ConfigEntry<string> RecipeStation;
        internal static ConfigEntry<int> RecipeStationLevel;
        internal static ConfigEntry<bool> SoundEnabled;
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<bool> UseGameSounds;
        /// <summary>
        /// Recipe strings per level, slots 1..4 only; BuildAmountTable reads them all each time it
        /// runs.
        /// </summary>
        internal static ConfigEntry<string>[] RecipeL = new ConfigEntry<string>[5];

        /// <summary>
        /// Null until CreateItem runs, which is why ApplyRecipeFromConfig begins with a
        /// null-conditional chain and returns when there is no recipe yet.
        /// </summary>
        private Jotunn.Entities.CustomItem _customItem;
        private Harmony _harmony;
        /// <summary>
        /// Time at which Update may next do work. It starts at 0, so the first frame runs the
        /// checks.
        /// </summary>
        private float _rpcCheck;

        /// <summary>
        /// Runs each Ensure/Tick call on every pass, so they must tolerate being called many times.
        /// Each sits in its own try, so one that throws is logged without stopping the ones after
        /// it.
        /// </summary>
        private void Update()
        {
            // Sprawdzenia co ~2 s, nie per klatkę.
            if (UnityEngine.Time.time < _rpcCheck) return;
            // The next check time is set before any work, so a pass that throws still waits two
            // seconds instead of retrying every frame.
            _rpcCheck = UnityEngine.Time.time + 2f;

            try { RaidhoTeleportWatch.Tick(); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfRaidho/Plugin.Update#tp", e); }

            RaidhoServerList.Init();
            try { RaidhoBlink.EnsureRpc(); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfRaidho/Plugin.Update#1", e); }
            try { RaidhoCloudFx.EnsureRpc(); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfRaidho/Plugin.Update#chmura", e); }
            try { RaidhoAnchorDest.EnsureWorld(); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfRaidho/Plugin.Update#2", e); }
        }

        /// <summary>
        /// BindConfig must come before everything else here, because the event handlers,
        /// localisation and patches read the static config entries.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            BindConfig();

            // Item and anchor creation wait for this event, since the base SurtlingCore prefab and
            // recipe ingredients must already exist to be cloned or resolved.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
            // When the server pushes its admin settings, the recipe is rebuilt from the new
            // values; if this fires before the item exists, ApplyRecipeFromConfig simply returns.
            SynchronizationManager.OnConfigurationSynchronized += (s, e) =>
            {
                Log.LogInfo("Konfiguracja zsynchronizowana – aktualizuję przepis Raidho.");
                ApplyRecipeFromConfig();
            };

            AddLocalizations();

            // All patches below share this instance, whose id is the plugin GUID.
            _harmony = new Harmony(PluginGUID);
            TooltipPatch.TryApply(_harmony);
            ControlsPatch.TryApply(_harmony);
            RaidhoFlight.Apply(_harmony);
            RaidhoCloudFlight.Apply(_harmony);
            RaidhoWave.Apply(_harmony);
            MagiaRuniczna.RequirementPatch.TryApply(_harmony);
            RaidhoWheelBlock.TryApply(_harmony);
            RaidhoFocusOrbit.RegisterPeer();
            RaidhoFocusGate.Apply(_harmony);

            Log.LogInfo($"Rune of Raidho {PluginVersion} załadowany.");
        }

        // ---------------- Config -------------------------------------------

        private static ConfigDescription Admin(string desc,
            AcceptableValueBase range = null)
        {
            // Every admin-section entry is created through this helper. It tags the entry
            // IsAdminOnly, so Jotunn synchronises it from the server and only admins may change
            // it, and the optional range bounds accepted values.
            return new ConfigDescription(desc, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        /// <summary>
        /// Sections whose names end in "(admin)" are bound through Admin and follow the server. The
        /// local sections use plain descriptions, so each client keeps its own values for controls,
        /// appearance and sound.
        /// </summary>
        private void BindConfig()
        {
            // The default tables are indexed by level with a placeholder 0 in slot 0. For example,
            // level 3 gets 8 s focus, 110 eitr and a 360 s cooldown.
            float[] focusD = { 0, 12f, 10f, 8f, 6f };   // 0.34.11: L2/L3/L4 szybciej (10/8/6s)
            float[] eitrD  = { 0, 150f, 130f, 110f, 90f };
            float[] cdD    = { 0, 600f, 480f, 360f, 240f };
            // The anchor limit is bound through the shared MagiaObjectLimits helper rather than
            // Config.Bind, keyed to the Raidho rune id and marked admin-only.
            MaxAnchors = MagiaObjectLimits.BindSingle(Config, "1 - Czar (admin)", "LimitKotwicV3", MagiaRuneId.Raidho, "kotwic Raidho (przy limicie odmowa, stare zostają)", "LimitKotwicPoziomV2", new ConfigurationManagerAttributes { IsAdminOnly = true });
            // Binds three entries per level, with the level number in the key, such as
            // SkupienieSekundyPoziom3, so each level can be tuned on its own.
            for (int l = 1; l <= 4; l++)
            {
                FocusSecondsL[l] = Config.Bind("1 - Czar (admin)", $"SkupienieSekundyPoziom{l}", focusD[l],
                    Admin($"Czas skupienia przed powrotem (s) L{l}.", new AcceptableValueRange<float>(2f, 60f)));
                EitrCostL[l] = Config.Bind("1 - Czar (admin)", $"EitrKosztV2Poziom{l}", eitrD[l],
                    Admin($"0.30.1: koszt eitru przejścia przez portal Raidho L{l} (domyślnie 150/130/110/90). Płaci podróżny.", new AcceptableValueRange<float>(10f, 400f)));
                CooldownL[l] = Config.Bind("1 - Czar (admin)", $"OdnowieniePoziom{l}", cdD[l],
                    Admin($"Odnowienie po udanym powrocie (s) L{l}.", new AcceptableValueRange<float>(30f, 3600f)));
            }
            CombatBlockRange = Config.Bind("1 - Czar (admin)", "BlokadaWalkiMetry", 20f,
                Admin("Odmowa gdy wróg z celem=gracz w tym zasięgu.", new AcceptableValueRange<float>(5f, 50f)));
            InterruptRefundFrac = Config.Bind("1 - Czar (admin)", "ZwrotEitrPoPrzerwaniu", 0.5f,
                Admin("Ułamek eitru zwracany przy przerwaniu skupienia.", new AcceptableValueRange<float>(0f, 1f)));
            ShelterFocusBonusOn = Config.Bind("1 - Czar (admin)", "WieziOthalaWlaczone", true,
                Admin("Kotwica w bańce Schronienia skraca skupienie.", null));
            ShelterFocusBonus = Config.Bind("1 - Czar (admin)", "WieziOthalaSkupienieMinusSekundy", 2f,
                Admin("O ile sekund krótsze skupienie gdy kotwica w Othali.", new AcceptableValueRange<float>(0f, 6f)));
            RespectNoPortals = Config.Bind("1 - Czar (admin)", "SzanujNoPortals", true,
                Admin("Gdy świat ma GlobalKeys.NoPortals – odmów Raidho (jak portale).", null));
            ResetAnchorsKey = Config.Bind("2 - Sterowanie (lokalne)", "KlawiszResetKotwicV2", KeyCode.Delete,
                "0.36.116: Reset — zdejmuje WSZYSTKIE Twoje kotwice Raidho, gdy Raidho jest w ręce. Domyślnie Delete (nie koliduje z grą ani z Extra Slots). Ten sam reset jest przyciskiem w Grimuarze.");
            ShowChargeBar = Config.Bind("2 - Sterowanie (lokalne)", "PokazWskaznikSkupienia", true,
                "Pierścień ładowania przy celowniku.");
            DispelDistance = Config.Bind("2 - Sterowanie (lokalne)", "DystansPPMMetry", 4f, new ConfigDescription("PPM zdejmuje kotwicę w tym zasięgu.", new AcceptableValueRange<float>(1f, 12f)));
            DispelLookDistance = Config.Bind("2 - Sterowanie (lokalne)", "DystansWzrokuPPM", 12f, new ConfigDescription("Celowanie PPM na kotwicę.", new AcceptableValueRange<float>(2f, 30f)));
            // 0.34.90: lista celów (L1–L3 lokalne; L4 wspólne portale).
            NearDestExcludeMeters = Config.Bind("2 - Sterowanie (lokalne)", "BliskaDestWylaczMetryV1", 30f, new ConfigDescription("0.34.90: kotwice w tym promieniu (m) od gracza NIE są celem powrotu / listą kółka (bliska pod nogami). Dom. 30.", new AcceptableValueRange<float>(10f, 100f)));
            L4SharedRecall = Config.Bind("2 - Sterowanie (lokalne)", "L4WspolnyPowrotV1", true, "0.34.90: Raidho L4 — powrót także do kotwic innych graczy (wspólne portale). L1–L3 tylko własne. PPM/Reset nadal tylko własne.");
            PortalRadius = Config.Bind("1 - Czar (admin)", "PortalPromienV1", 2f, Admin("0.36.126: promień kręgu portalu (m). Krótkie E w kręgu otwiera listę celów.", new AcceptableValueRange<float>(1f, 5f)));
            PortalHoldE = Config.Bind("1 - Czar (admin)", "PortalPrzytrzymajESekundyV3", 0.6f, Admin("0.40.79: jak długo trzymać E, by postawić portal (s) – wspólny próg E wszystkich run (było 0,8 w V1).", new AcceptableValueRange<float>(0.3f, 3f)));
            // 0.40.481 przelot; 0.40.489 trasa + uniesienie; 0.40.483: 45 m / 20 m/s.
            FlightRoute = Config.Bind("1 - Czar (admin)", "RaidhoPrzelotTrasaV1", true, Admin("0.40.489: przelot łagodnie unosi się nad małymi przeszkodami, ze sprawdzeniem całej drogi kapsułą postaci. Miejsce końcowe jest pokazane kręgiem. Wyłączone = prostoliniowy przelot z 0.40.485.", null));
            FlightLift = Config.Bind("1 - Czar (admin)", "RaidhoPrzelotUniesienieMaxV1", 3f, Admin("0.40.489: maksymalne dodatkowe uniesienie nad prostą do celu (metry). Najpierw sprawdzana jest najniższa droga, bez zmiany kosztu ani zasięgu.", new AcceptableValueRange<float>(0f, 6f)));
            FlightEnabled = Config.Bind("1 - Czar (admin)", "RaidhoPrzelotV1", true, Admin("0.40.481: przy przepływie przytrzymanie nasyca przelot zamiast natychmiastowego mignięcia. Krótkie kliknięcie wykonuje skok z ładunku (od 0.40.482). Wyłączone = dawne mignięcie.", null));
            FlightRange = Config.Bind("1 - Czar (admin)", "RaidhoPrzelotZasiegV1", 45f,
                Admin("Najdalszy przelot (m). Zasięg rośnie z zebraną energią, do kosztu RaidhoPrzelotKosztMaksYV2.",
                new AcceptableValueRange<float>(15f, 100f)));
            FlightSpeed = Config.Bind("1 - Czar (admin)", "RaidhoPrzelotPredkoscV1", 20f,
                Admin("Prędkość przelotu (m/s). Przeszkoda zatrzymuje ruch. Kierunek celownika, także w powietrze; po zakończeniu zwykłe opadanie.",
                new AcceptableValueRange<float>(5f, 40f)));
            QuickRange = Config.Bind("1 - Czar (admin)", "RaidhoKrotkiSkokZasiegV2", 15f,
                Admin("0.40.483: zasięg krótkiego skoku z jednego ładunku (m). Przywrócone domyślne 15 m; nowy klucz nie dziedziczy 6 m z V1.",
                new AcceptableValueRange<float>(1f, 40f)));
            FlightCost = Config.Bind("1 - Czar (admin)", "RaidhoPrzelotKosztMaksYV2", 3f, Admin("0.40.483: energia dla NAJDALSZEGO przelotu (Y, przed mnożnikiem świata). Można puścić wcześniej: każda zebrana porcja zwiększa zasięg ponad krótki skok. Bez progu 10 ani 30 Y.", new AcceptableValueRange<float>(0f, 100f)));
            FlightHold = Config.Bind("1 - Czar (admin)", "RaidhoPrzelotPrzytrzymajV1", 0.2f, Admin("0.40.483: po ilu sekundach LPM zaczyna nasycać przelot. Krótszy klik = sus z ładunku.", new AcceptableValueRange<float>(0.1f, 1f)));
            // 0.40.907: chmura zamiast nasyconego przelotu.
            CloudEnabled = Config.Bind("1 - Czar (admin)", "RaidhoChmuraV1", true, Admin("0.40.907: przytrzymany LPM stawia zwartą chmurę pod stopami (zawis; lot tylko WSAD, zamiast przelotu do krążka celu). Krótki klik nadal jest susem z ładunku. Wyłączone = dawny nasycony przelot.", null));
            CloudSpeedCfg = Config.Bind("1 - Czar (admin)", "RaidhoChmuraPredkoscV1", 20f, Admin("Prędkość lotu na chmurze (m/s), przed karą ciężaru i Shiftem. Od 0.40.933 nieczytana – patrz RaidhoChmuraPredkoscV2.", new AcceptableValueRange<float>(5f, 40f)));
            CloudShiftMulCfg = Config.Bind("1 - Czar (admin)", "RaidhoChmuraShiftMnozV1", 1.6f, Admin("Mnożnik prędkości przy trzymanym Shift (tylko w ruchu WSAD). Od 0.40.933 nieczytany – patrz RaidhoChmuraShiftMnozV2.", new AcceptableValueRange<float>(1f, 3f)));
            // CloudSpeed and CloudShiftMul read these two entries; the getters' fallbacks, 13 and
            // 1.8, equal the defaults bound here.
            CloudSpeed933Cfg = Config.Bind("1 - Czar (admin)", "RaidhoChmuraPredkoscV2", 13f, Admin("0.40.933: prędkość lotu na chmurze (m/s) przy samym WSAD, przed karą ciężaru i Shiftem. Domyślnie 13 (było 20 w V1, które nie jest już czytane).", new AcceptableValueRange<float>(5f, 40f)));
            CloudShiftMul933Cfg = Config.Bind("1 - Czar (admin)", "RaidhoChmuraShiftMnozV2", 1.8f, Admin("0.40.933: mnożnik prędkości przy trzymanym Shift w ruchu (domyślnie 1,8 → 23,4 m/s). Shift czytany też bezpośrednio z klawiatury.", new AcceptableValueRange<float>(1f, 3f)));
            // Bound with the shared key constants, so the getters CloudShiftCrouch and
            // CloudFlatLook read the same entries by their fields.
            CloudShiftCrouchCfg = Config.Bind("1 - Czar (admin)", CloudShiftCrouchKey, true, Admin("0.40.935: na chmurze postać kuca, gdy trzymasz Shift w ruchu (przyspieszenie), i wstaje po puszczeniu. Kucanie ze startu nie przechodzi na lot. Widać to u innych graczy; nie włącza skradania ani jego kosztu wytrzymałości.", null));
            CloudFlatLookCfg = Config.Bind("1 - Czar (admin)", CloudFlatLookKey, true, Admin("0.40.981 (Telnoza: „kursor już nie ma wskazywać wysokości lotu, przeszkadza gdy patrzę w dół i wciskam spację”): W/S/A/D na chmurze leci tylko w poziomie, wysokość wyłącznie Spacja (w górę) i Ctrl / C (w dół). Wyłączone = dawne zachowanie (W wzdłuż spojrzenia).", null));
            CloudHoverCfg = Config.Bind("1 - Czar (admin)", "RaidhoChmuraWiszenieYnaSekundeV1", 1f, Admin("0.40.907: obciążenie przepływu przy wiszeniu na chmurze bez WSAD (Y/s, nigdy eitr). Domyślnie 1.", new AcceptableValueRange<float>(0f, 20f)));
            CloudLoadPerMinCfg = Config.Bind("1 - Czar (admin)", "RaidhoChmuraObciazenieNaMinuteV1", 1f, Admin("0.40.907: w ruchu obciążenie startuje od 0 i rośnie o tyle Y/s na minutę (jak przemiana Ansuz). Dawne klucze RaidhoChmuraKosztYnaSekundeV1 / ShiftKoszt... nie są już czytane.", new AcceptableValueRange<float>(0f, 20f)));
            CloudShiftLoadPerMinCfg = Config.Bind("1 - Czar (admin)", "RaidhoChmuraShiftObciazenieNaMinuteV1", 1.5f, Admin("0.40.907: jak RaidhoChmuraObciazenieNaMinuteV1, ale przy Shifcie w ruchu (domyślnie 1,5 Y/s na minutę). Shift sam nic nie kosztuje – przyspiesza wzrost i lot.", new AcceptableValueRange<float>(0f, 20f)));
            CloudTimeStepSecCfg = Config.Bind("1 - Czar (admin)", "RaidhoChmuraLotKrokSekundV1", 15f, Admin("0.40.926: co tyle sekund lotu na chmurze dochodzi stałe obciążenie przepływu (sumuje się). Domyślnie 15.", new AcceptableValueRange<float>(1f, 3600f)));
            CloudTimeStepYpsCfg = Config.Bind("1 - Czar (admin)", "RaidhoChmuraLotKrokYnaSekundeV1", 1f, Admin("0.40.926: ile Y/s obciążenia przepływu dokłada każdy pełny krok lotu (nigdy eitr). Domyślnie 1, 0 = wyłączone.", new AcceptableValueRange<float>(0f, 50f)));
            CloudTimeLifeSecCfg = Config.Bind("1 - Czar (admin)", "RaidhoChmuraLotZdjecieSekundV2", 180f, Admin("0.40.929: po ilu sekundach od dodania schodzi każdy dodatek obciążenia za lot. Domyślnie 180 (3 min). Zastępuje RaidhoChmuraLotZdjecieSekundV1 (0.40.926, 5 min), który nie jest już czytany.", new AcceptableValueRange<float>(1f, 86400f)));
            // 0.40.965: V2, stare V1 to 30 m.
            CloudHeightCfg = Config.Bind("1 - Czar (admin)", "RaidhoChmuraWysokoscMaxV2", 45f, Admin("0.40.965: największa wysokość chmury nad gruntem (m). Domyślnie 45. Zastępuje RaidhoChmuraWysokoscMaxV1 (30 m), który nie jest już czytany.", new AcceptableValueRange<float>(8f, 80f)));
            CloudRiseCfg = Config.Bind("1 - Czar (admin)", "RaidhoChmuraWznoszenieV1", 4f, Admin("0.40.912: wznoszenie chmury przy trzymaniu Spacji (m/s). Sufit to RaidhoChmuraWysokoscMaxV2 (domyślnie 45 m).", new AcceptableValueRange<float>(0f, 20f)));
            CloudPer100UnderCfg = Config.Bind("1 - Czar (admin)", "RaidhoChmuraKaranieDoLimituNa100V1", 0.05f, Admin("Poniżej własnego limitu udźwigu (amulet/Uruz/pas wliczone): ułamek kary prędkości na 100 niesionego ciężaru (0,05 = -5%).", new AcceptableValueRange<float>(0f, 0.25f)));
            CloudUnderCapCfg = Config.Bind("1 - Czar (admin)", "RaidhoChmuraKaranieDoLimituMaxV1", 0.25f, Admin("Największa kara prędkości poniżej limitu (0,25 = -25%).", new AcceptableValueRange<float>(0f, 0.9f)));
            CloudPer100OverCfg = Config.Bind("1 - Czar (admin)", "RaidhoChmuraKaranieNadLimitNa100V1", 0.2f, Admin("Powyżej limitu: ułamek kary na 100 nadwyżki (0,20 = -20%; 300 nad = -60%). Lot działa także przy przeciążeniu.", new AcceptableValueRange<float>(0f, 1f)));
            CloudMinFracCfg = Config.Bind("1 - Czar (admin)", "RaidhoChmuraPredkoscMinUlamkaV1", 0.2f, Admin("Najmniejszy ułamek prędkości bazowej po wszystkich karach (0,20 = 20%).", new AcceptableValueRange<float>(0.05f, 1f)));
            CloudHoldCfg = Config.Bind("1 - Czar (admin)", "RaidhoChmuraPrzytrzymajV1", 0.2f, Admin("Po ilu sekundach trzymania LPM startuje chmura (zawis). Krótszy klik = sus z ładunku. Lot tylko WSAD.", new AcceptableValueRange<float>(0.1f, 1f)));
            CloudSizeCfg = Config.Bind("1 - Czar (admin)", "RaidhoChmuraRozmiarV1", 1f, Admin("0.40.907: mnożnik rozmiaru chmury (1,0 = zwarty obrys ok. 2,3 m szerokości i 0,6 m grubości pod stopami; smugi do 3 m).", new AcceptableValueRange<float>(0.5f, 2.5f)));
            // 0.36.126: Mignięcie.
            BlinkRange = Config.Bind("1 - Czar (admin)", "MigniecieZasiegV1", 15f, Admin("0.36.126: zasięg Mignięcia (m).", new AcceptableValueRange<float>(3f, 40f)));
            BlinkEitr = Config.Bind("1 - Czar (admin)", "MigniecieKosztEitrV1", 10f, Admin("0.36.126: koszt eitru jednego przemieszczenia Mignięcia (cień jest darmowy).", new AcceptableValueRange<float>(0f, 100f)));
            BlinkChargeSec = Config.Bind("1 - Czar (admin)", "MigniecieLadowanieSekundyV3", 0.8f, Admin("0.36.138: ile trzymać lewy przycisk myszy do przemieszczenia (s). Domyślnie 0,8 (było 1,2).", new AcceptableValueRange<float>(0.2f, 3f)));
            GhostSeconds = Config.Bind("1 - Czar (admin)", "MigniecieCienSekundyV1", 1f, Admin("0.36.126: jak długo stoi cień gracza i wabi potwory (s).", new AcceptableValueRange<float>(0.3f, 5f)));
            LureRadius = Config.Bind("1 - Czar (admin)", "MigniecieWabienieMetryV3", 6f, Admin("0.36.128: w jakim promieniu cień zwraca uwagę potworów (m), mniej niż zasięg Mignięcia.", new AcceptableValueRange<float>(0f, 50f)));
            GlyphHeight = Config.Bind("3 - Wyglad (lokalne)", "WysokoscGlifuMetryV2", 1.15f,
                new ConfigDescription("Wysokość glifu kotwicy.", new AcceptableValueRange<float>(0.3f, 3f)));
            // Rozmiar runy w dłoni
            HandScale = Config.Bind("3 - Wyglad (lokalne)", "RozmiarRunyWDloni", 0.4f, new ConfigDescription("Skala w dłoni.", new AcceptableValueRange<float>(0.05f, 2f)));

            // 0.34.9: orbita skupienia i lekkie bujanie kotwicy
            OrbitBaseRadPerSec = Config.Bind("3 - Wyglad (lokalne)", "OrbitaSkupieniaBazaRadNaSek", 0.15f, new ConfigDescription("0.34.9: baza orbity glifów przy starcie skupienia (rad/s).", new AcceptableValueRange<float>(0.05f, 1.0f)));
            OrbitFullRadPerSec = Config.Bind("3 - Wyglad (lokalne)", "OrbitaSkupieniaPelnaRadNaSek", 0.35f, new ConfigDescription("0.34.9: orbita przy pełnym naładowaniu (rad/s).", new AcceptableValueRange<float>(0.1f, 2.0f)));
            OrbitBobHz = Config.Bind("3 - Wyglad (lokalne)", "OrbitaSkupieniaBobHz", 0.35f, new ConfigDescription("0.34.9: częstość bujania orbit (Hz).", new AcceptableValueRange<float>(0.1f, 2f)));
            AnchorBobHz = Config.Bind("3 - Wyglad (lokalne)", "KotwicaBobHz", 0.55f, new ConfigDescription("0.34.9: bujanie glifu kotwicy (Hz).", new AcceptableValueRange<float>(0.1f, 3f)));
            // The station is stored as a name such as "forge"; ApplyRecipeFromConfig turns it into
            // a CraftingStation through CraftingStations.GetInternalName.
            RecipeStation = Config.Bind("4 - Receptury (admin)", "Stacja", "forge",
                Admin("0.30.1: stacja (domyślnie kuźnia / forge — epoka żelaza).", null));
            RecipeStationLevel = Config.Bind("4 - Receptury (admin)", "PoziomStacjiBazowy", 2,
                Admin("0.30.1: poziom kuźni L1 (2+ = epoka żelaza).", new AcceptableValueRange<int>(1, 10)));
            // 0.30.2: przepisy per poziom L1..L4.
            string[] recipeD = { "",
                "Iron:6,FineWood:12,AncientSeed:2",
                "FineWood:14,Silver:4,Crystal:2",
                "FineWood:16,BlackMetal:4,Crystal:3",
                "FineWood:20,BlackMetal:6,DragonTear:2" };
            // Each level's entry is bound, then subscribed so that editing any recipe string
            // rebuilds the whole recipe from all four levels.
            for (int l = 1; l <= 4; l++)
            {
                RecipeL[l] = Config.Bind("4 - Receptury (admin)", $"PrzepisV2Poziom{l}", recipeD[l],
                    Admin($"0.30.1: przepis L{l} (Item:ile). L1 wymaga żelaza → mid-game.", null));
                RecipeL[l].SettingChanged += (s, e) => ApplyRecipeFromConfig();
            }
            // Changing the station or its level also rebuilds the recipe, because both are written
            // onto the recipe in ApplyRecipeFromConfig.
            RecipeStation.SettingChanged += (s, e) => ApplyRecipeFromConfig();
            RecipeStationLevel.SettingChanged += (s, e) => ApplyRecipeFromConfig();

            SoundEnabled = Config.Bind("5 - Dzwieki (lokalne)", "DzwiekiWlaczone", true, "Dźwięki Raidho.");
            SoundVolume = Config.Bind("5 - Dzwieki (lokalne)", "Glosnosc", 0.6f, new ConfigDescription("Głośność.", new AcceptableValueRange<float>(0f, 1f)));
            UseGameSounds = Config.Bind("5 - Dzwieki (lokalne)", "DzwiekiZGry", true, "Najpierw dźwięki gry.");
        }

        /// <summary>
        /// Keys are registered without the leading '$' that ItemToken carries. The English table is
        /// built as a copy of the Polish one, so both languages receive the same strings.
        /// </summary>
        private void AddLocalizations()
        {
            var locPl = new Dictionary<string, string>
            {
                ["item_runeofraidho"] = "Runa Drogi (Raidho)",
                ["item_runeofraidho_desc"] = "Raidho – droga (środek gry: kuźnia i żelazo). Przytrzymaj E: portal z nazwą; krótko E w kręgu portalu: lista celów. Lewy przycisk myszy krótko: sus z ładunku; przytrzymaj: chmura z przepływu (lot tylko WSAD, bez klawiszy — zawis 1 Y/s; w ruchu obciążenie rośnie jak Ansuz, Shift przyspiesza). Z Raidho w dłoni chodzisz po głębokiej wodzie (1 eitru na sekundę; kucnij, aby zejść do wody), a podwójny skok (druga Spacja w powietrzu po skoku) unosi Cię o 4 m na 6 s i łagodnie opuszcza bez obrażeń od upadku (10 eitru, odnowienie 8 s).",
                ["se_runeofraidho_cd"] = "Raidho – odnowienie",
                ["se_runeofraidho_cd_tooltip"] = "Czas odnowienia po powrocie Raidho."
            };
            var locEn = new Dictionary<string, string>(locPl);

            // Both tables are added to Jotunn's localisation, which resolves the $-prefixed tokens
            // set on the item.
            var loc = LocalizationManager.Instance.GetLocalization();
            loc.AddTranslation("Polish", locPl);
            loc.AddTranslation("English", locEn);
        }

        /// <summary>
        /// Unsubscribes first, so creation happens only once even if the event fires again. The
        /// three steps each have their own try, so a failed item still lets the anchor prefab and
        /// cooldown effect register.
        /// </summary>
        private void OnVanillaPrefabsAvailable()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;

            try { CreateItem(); }
            catch (Exception e) { Log.LogError("Przedmiot Raidho: " + e); }

            try { AnchorPrefab = RaidhoAnchor.CreatePrefab(); }
            catch (Exception e) { Log.LogError("Prefab kotwicy: " + e); }

            try { RaidhoCooldown.Register(); }
            catch (Exception e) { Log.LogError("SE Raidho: " + e); }
        }

        // ---------------- Przedmiot ----------------------------------------

        private static Sprite LoadIcon()
        {
            // Ikona z zasobu osadzonego; ImageConversion.LoadImage wołane przez refleksję.
            try
            {
                // Reads the embedded PNG by its manifest name; a missing resource returns null,
                // and the item keeps the icons it has without one.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RuneOfRaidho.icon.png"))
                {
                    if (stream == null) return null;
                    // The whole stream is read into one buffer sized from the stream's length.
                    var bytes = new byte[stream.Length];
                    stream.Read(bytes, 0, bytes.Length);
                    // The 2×2 size is only a placeholder; a successful LoadImage replaces the
                    // texture's contents and size with the decoded image, and mipmaps are enabled
                    // for trilinear filtering.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                    {
                        filterMode = FilterMode.Trilinear,
                        wrapMode = TextureWrapMode.Clamp,
                        anisoLevel = 4
                    };
                    // The method is looked up by exact signature (Texture2D, byte[]); if it is not
                    // found, or the decode reports failure, no sprite is made.
                    MethodInfo loadImage = typeof(ImageConversion).GetMethod("LoadImage",
                        BindingFlags.Static | BindingFlags.Public, null,
                        new[] { typeof(Texture2D), typeof(byte[]) }, null);
                    if (loadImage == null || !(bool)loadImage.Invoke(null, new object[] { tex, bytes }))
                        return null;
                    // The sprite covers the whole decoded texture with a centred pivot.
                    return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("Plugin.L274", e); return null; }
        }

        /// <summary>
        /// Builds the item by cloning SurtlingCore, rewriting its shared data into a one-handed
        /// permanent tool, swapping the hand model, and registering it. It then creates a
        /// persistent host object for the caster components. The recipe is applied both now and
        /// after item registration.
        /// </summary>
        private void CreateItem()
        {
            // With the default strings, FineWood's table [0,12,14,16,20] becomes amount 12 with 14
            // per level. Silver [0,0,4,0,0] becomes 0 with 4 per level, and Iron [0,6,0,0,0]
            // becomes 6 with 0 per level.
            var cfg = new ItemConfig
            {
                Name = ItemToken,
                Description = "$item_runeofraidho_desc",
                CraftingStation = RecipeStation.Value,
                MinStationLevel = RecipeStationLevel.Value,
                Amount = 1,
                // RequirementConfig = {resource, amount(Level1), amountPerLevel}, with Recover.
                Requirements = BuildAmountTable()
                    .Where(kv => kv.Value[1] > 0 || FallbackPerLevel(kv.Value) > 0)
                    .Select(kv => new RequirementConfig(kv.Key, kv.Value[1], FallbackPerLevel(kv.Value),
                        recover: true))
                    .ToArray()
            };

            {
                Sprite icon = LoadIcon();
                // The icon is set only when LoadIcon succeeds; otherwise no Icons value is given
                // to the config.
                if (icon != null) cfg.Icons = new[] { icon };
            }

            // CustomItem clones the BaseItemPrefab under the new name, applying the config's
            // recipe and icon settings.
            _customItem = new CustomItem(ItemPrefabName, BaseItemPrefab, cfg);
            var itemDrop = _customItem.ItemDrop;

            // m_shared holds data common to every instance of this item, so these writes change
            // every Raidho rune at once.
            var shared = itemDrop.m_itemData.m_shared;
            shared.m_name = ItemToken;
            shared.m_description = "$item_runeofraidho_desc";
            // Quality levels serve as rune levels, so capping quality at MaxLevel keeps upgrades
            // within the four configured recipes and per-level settings.
            shared.m_maxQuality = MaxLevel;
            shared.m_maxStackSize = 1;
            shared.m_weight = 0.5f;
            shared.m_teleportable = true;
            // Tool avoids the Surtling-core weapon pose; it is one-handed and
            // never replaces the shield.
            shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            // Clearing attach override, build pieces and status effects removes what the cloned
            // base item would otherwise bring when equipped.
            shared.m_attachOverride = ItemDrop.ItemData.ItemType.None;
            shared.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
            shared.m_buildPieces = null;
            shared.m_equipStatusEffect = null;
            shared.m_setStatusEffect = null;
            // The base item's attacks may be null, so each is checked before its stamina and eitr
            // costs are zeroed and item consumption is turned off.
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
            shared.m_useDurability = false;
            shared.m_destroyBroken = false;
            shared.m_canBeReparied = false;
            // Runa to trwałe narzędzie: bez durability i naprawy.
            SharedRuneItemSetup.HardenAsPermanentTool(shared);
            // Ikony jakości z glifu runy.
            try { SharedRuneItemSetup.ApplyQualityIcons(shared, RuneVisual.GlyphTexture(), RuneVisual.GlyphColor); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("Plugin.CreateItem#1", e); }
            // Zaczep dłoni
            try
            {
                // Existing children under "attach" are destroyed in reverse order. Because
                // DestroyImmediate removes them at once, counting down keeps the remaining indices
                // valid.
                var attach = itemDrop.transform.Find("attach");
                if (attach != null)
                {
                    for (int i = attach.childCount - 1; i >= 0; i--)
                        UnityEngine.Object.DestroyImmediate(attach.GetChild(i).gameObject);
                    // The scale is clamped to the same 0.05–2 range the setting was bound with
                    // before RuneVisual builds the hand model.
                    float scale = Mathf.Clamp(HandScale.Value, 0.05f, 2f);
                    RuneVisual.BuildItem(attach, scale, "RaidhoItem", 1);
                }
            }
            catch (Exception e) { Log.LogWarning("Model dłoni: " + e.Message); }

            // Hardening runs before registration, right after it, and again when ItemManager
            // reports items registered. The handler uses a null-conditional chain, so a missing
            // item at that point only hands null to HardenAsPermanentTool.
            ItemManager.Instance.AddItem(_customItem);
            SharedRuneItemSetup.HardenAsPermanentTool(_customItem.ItemDrop.m_itemData.m_shared);
            // Once all items are registered, ingredient prefabs from other mods can also be found,
            // so the recipe is rebuilt there as well.
            ItemManager.OnItemsRegistered += () =>
            {
                try { SharedRuneItemSetup.HardenAsPermanentTool(_customItem?.ItemDrop?.m_itemData?.m_shared); }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("Plugin.CreateItem#2", e); }
                ApplyRecipeFromConfig();
            };
            ApplyRecipeFromConfig();

            // The host survives scene loads through DontDestroyOnLoad and carries the RuneCaster
            // and RaidhoWave components; it is made once because CreateItem runs from a one-shot
            // handler.
            var host = new GameObject("RuneOfRaidho_CasterHost");
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<RuneCaster>();
            host.AddComponent<RaidhoWave>();
        }

        /// <summary>
        /// Splits on ',' or ';' into "name:count" pairs. Names are trimmed and compared
        /// case-insensitively, and counts that do not parse or are not positive are dropped. A
        /// later duplicate overwrites the value but keeps the first spelling, so "Iron:6;iron:2"
        /// gives Iron = 2.
        /// </summary>
        private static Dictionary<string, int> ParseList(string raw)
        {
            var d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(raw)) return d;
            foreach (var piece in raw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = piece.Split(':');
                if (kv.Length >= 2 && int.TryParse(kv[1].Trim(), out int v) && v > 0)
                    d[kv[0].Trim()] = v;
            }
            return d;
        }

        // 0.30.2: [prefab] = { L0, L1, L2, L3, L4 }. Level itself selects the amount.
        private Dictionary<string, int[]> BuildAmountTable()
        {
            // Builds one array per prefab name, with a slot for each level, by parsing every
            // level's recipe string. A name missing from a level stays 0 there, a null string
            // counts as empty, and a repeated name within one level keeps its last count.
            var d = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            for (int l = 1; l <= MaxLevel; l++)
            {
                foreach (var piece in (RecipeL[l].Value ?? "").Split(new[] { ',', ';' },
                             StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = piece.Trim().Split(':');
                    if (kv.Length >= 2 && int.TryParse(kv[1].Trim(), out int v) && v > 0)
                    {
                        string k = kv[0].Trim();
                        if (!d.TryGetValue(k, out int[] arr))
                        {
                            arr = new int[MaxLevel + 1];
                            d[k] = arr;
                        }
                        arr[l] = v;
                    }
                }
            }
            return d;
        }

        /// <summary>
        /// Jotunn's requirement takes a single per-level amount, so the first positive count from
        /// level 2 onward stands in for it. For example, Crystal [0,0,2,3,0] gives 2, and an item
        /// used only at level 1 gives 0.
        /// </summary>
        private static int FallbackPerLevel(int[] a)
        {
            // amountPerLevel = first level after Level1 that has an amount.
            for (int l = 2; l <= MaxLevel; l++) if (a[l] > 0) return a[l];
            return 0;
        }

        /// <summary>
        /// Rebuilds the recipe in place from current settings. It resolves each ingredient by
        /// prefab name, skipping and logging unknown ones, replaces the whole resource array, then
        /// sets the station and its level. Any exception is logged as a warning and leaves the
        /// recipe partly updated.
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
                    GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(kv.Key);
                    var itemDrop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                    if (itemDrop == null)
                    {
                        Log.LogWarning($"Raidho składnik: {kv.Key}");
                        continue;
                    }
                    var a = kv.Value;   // [0], L1..L4; pomijamy prefaby bez żadnego poziomu
                    if (a.All(x => x <= 0)) continue;
                    var req = new Piece.Requirement
                    {
                        m_resItem = itemDrop,
                        m_amount = a[1],
                        m_amountPerLevel = FallbackPerLevel(a),
                        m_recover = true
                    };
                    reqs.Add(req);
                    // When the shared RequirementPatch is active, it also receives the exact level
                    // 1..4 counts in a fresh array, separate from the table's own array.
                    if (MagiaRuniczna.RequirementPatch.Active)
                    {
                        var t = new int[MaxLevel + 1];
                        for (int l = 1; l <= MaxLevel; l++) t[l] = a[l];
                        MagiaRuniczna.RequirementPatch.Register(req, t);
                    }
                }
                recipe.m_resources = reqs.ToArray();

                // An empty internal name leaves the recipe without a station. A name that resolves
                // to no prefab also sets the station to null, because of the conditional.
                var internalName = CraftingStations.GetInternalName(RecipeStation.Value);
                if (string.IsNullOrEmpty(internalName))
                    recipe.m_craftingStation = null;
                else
                {
                    GameObject stationPrefab =
                        PrefabManager.Cache.GetPrefab<GameObject>(internalName);
                    recipe.m_craftingStation = stationPrefab
                        ? stationPrefab.GetComponent<CraftingStation>() : null;
                }
                recipe.m_minStationLevel = RecipeStationLevel.Value;
            }
            catch (Exception e) { Log.LogWarning("Przepis Raidho: " + e.Message); }
        }

        /// <summary>
        /// Mathf.Clamp first brings any quality into 1..4, so 0 becomes 1 and 7 becomes 4. The
        /// result then goes through MagiaEnergyLevel.Clamp with the same maximum and is used to
        /// index the per-level arrays.
        /// </summary>
        public static int ClampLevel(int q) { return MagiaEnergyLevel.Clamp(Mathf.Clamp(q, 1, MaxLevel), MaxLevel); }

        /// <summary>
        /// A book acting as Raidho counts first. Otherwise the item's shared name must equal the
        /// token, with or without its leading '$'; null items or shared data give false.
        /// </summary>
        public static bool IsRune(ItemDrop.ItemData item)
        {
            // Księga działająca jako Raidho lub sama runa.
            if (MagiaBookAccess.IsBookActingAs(MagiaRuneId.Raidho, item)) return true;
            if (item?.m_shared == null) return false;
            string n = item.m_shared.m_name;
            return n == ItemToken || n == "item_runeofraidho";
        }
        // Pas modyfikuje czasy mnożnikowo.
        public static float FocusFor(int l)
        {
            // The level's focus seconds are multiplied by the belt's Raidho charge multiplier; if
            // that call throws, the unmodified value is returned. For example, a multiplier of
            // 0.75 would turn level 3's default 8 s into 6 s.
            float value = FocusSecondsL[ClampLevel(l)].Value;
            try { value *= MagiaRuniczna.MagiaBeltPas684.RaidhoChargeMul(); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("Raidho.FocusFor", e); }
            return value;
        }
        /// <summary>
        /// Returns the level's configured eitr cost with no multipliers, for example 90 at level 4
        /// by default.
        /// </summary>
        public static float EitrFor(int l) { return EitrCostL[ClampLevel(l)].Value; }

        public static float CooldownFor(int l)
        {
            // The cap from MagiaBookItem.CapCooldown is applied before the belt multiplier, so the
            // multiplier scales the capped value; if the belt call throws, the capped value is
            // kept.
            float value = MagiaRuniczna.MagiaBookItem.CapCooldown(CooldownL[ClampLevel(l)].Value);
            try { value *= MagiaRuniczna.MagiaBeltPas684.RaidhoCdMul(); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("Raidho.CdPas", e); }
            return value;
        }
        /// <summary>
        /// Reads the single MaxAnchors entry, or 0 while it is unbound, and passes it with Raidho's
        /// default limit to MagiaObjectLimits.Clamp.
        /// </summary>
        public static int MaxAnchorsFor(int l) { return MagiaRuniczna.MagiaObjectLimits.Clamp(MaxAnchors != null ? MaxAnchors.Value : 0, MagiaRuniczna.MagiaObjectLimits.Default(MagiaRuneId.Raidho)); }
    }
}
