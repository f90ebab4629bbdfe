/*
 * Registers a craftable healing-rune tool item with four quality levels and binds the
 * configuration that the rest of the spell code reads through static getters. Awake binds config,
 * adds translations, applies the Harmony patches and attaches the RuneCaster component. The item,
 * circle prefab, link prefab and status effects are built later, once vanilla prefabs exist.
 * Per-level values sit in arrays indexed by level and are only read after the level is clamped.
 * The recipe is rebuilt from comma-separated config strings when a recipe setting changes locally,
 * when the server synchronizes config, and when items are registered; a rebuild that yields no
 * ingredients keeps the previous recipe.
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

namespace RuneOfHealing
{
    /// <summary>
    /// Berkano (leczenie): strumień leczenia z ręki (LPM) i krąg leczenia (E w trakcie ładowania) z pulą eitru;
    /// L3/L4 oczyszczają, L4 daje krótką osłonę przed negatywnymi efektami.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class RuneOfHealingPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also names the Harmony instance created in Awake.
        /// </summary>
        public const string PluginGUID = "telnoza.runeofhealing";
        public const string PluginName = "Rune of Healing";
        public const string PluginVersion = "0.42.218";

        /// <summary>
        /// IsRune compares ItemToken exactly against the item's name and ItemPrefabName against the
        /// drop prefab's name.
        /// </summary>
        public const string ItemPrefabName = "RuneOfHealing";
        public const string ItemToken = "$item_runeofhealing";
        /// <summary>
        /// Prefab cloned as the item's base; ReplaceGroundVisual later hides its own renderers,
        /// particles and lights.
        /// </summary>
        public const string BaseItemPrefab = "SurtlingCore";
        /// <summary>
        /// Every per-level array is sized MaxLevel + 1 so that the index equals the level; the
        /// item's maximum quality is also set from it.
        /// </summary>
        public const int MaxLevel = 4;

        /// <summary>
        /// Set in Awake; stays null until the plugin has woken.
        /// </summary>
        internal static RuneOfHealingPlugin Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// Both prefabs stay null if their creation throws in OnVanillaPrefabsAvailable.
        /// </summary>
        internal static GameObject ZonePrefab;
        internal static GameObject LinkPrefab;

        /// <summary>
        /// Index 0 is never bound; recipe strings for levels 1 to MaxLevel live at the matching
        /// index.
        /// </summary>
        internal static ConfigEntry<string>[] RecipeL = new ConfigEntry<string>[MaxLevel + 1];
        internal static ConfigEntry<float> ChargeTime;
        internal static ConfigEntry<bool> WheelSizesCircle;
        internal static ConfigEntry<float> WheelSizeStep;
        internal static ConfigEntry<float> SaturateEitrPerSec;
        internal static ConfigEntry<bool> SingleRateV1;
        internal static ConfigEntry<bool> OnePaysV1;
        internal static ConfigEntry<bool> CleanseEnabled;
        internal static ConfigEntry<float> L3CleanseChance;
        internal static ConfigEntry<float> L4CleanseChance;
        internal static ConfigEntry<float> L3CleanseInterval;
        internal static ConfigEntry<float> L4CleanseInterval;
        internal static ConfigEntry<float> L4WardSeconds;
        internal static ConfigEntry<float> SpitEitrPerMeatPerSec;
        internal static ConfigEntry<bool> DispelEnabled;
        internal static ConfigEntry<bool> DispelOwnOnly;
        internal static ConfigEntry<float> DispelDistance;

        internal static ConfigEntry<bool> ShowChargeBar;
        internal static ConfigEntry<bool> ShowAimMarker;
        internal static ConfigEntry<bool> ShowRadiusCircle;
        internal static ConfigEntry<bool> ShowBoundaryOnHover;
        internal static ConfigEntry<bool> ShowBeam;
        internal static ConfigEntry<float> BoundaryAlpha;
        internal static ConfigEntry<float> BoundaryWidth;
        internal static ConfigEntry<float> GlyphHeight;
        internal static ConfigEntry<KeyCode> AltKey;
        internal static ConfigEntry<bool> SoundEnabled;
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<bool> UseGameSounds;

        // Wartości per poziom, czytane tylko przez getery poniżej.
        private static readonly ConfigEntry<float>[] CooldownL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] RadiusMaxL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] PoolFullRadiusL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] EitrBaseL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] EitrChargeL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] HealPerSecL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] RangeL = new ConfigEntry<float>[MaxLevel + 1];
        /// <summary>
        /// Null before BindConfig runs; MaxZonesFor then passes 0 on to the clamp.
        /// </summary>
        private static ConfigEntry<int> MaxZones;
        private static ConfigEntry<float> RadiusMin;
        private static ConfigEntry<float> EitrPerHp;
        private static ConfigEntry<float> StaminaPerSecL4Cfg;
        private static ConfigEntry<float> ConcentrateHealMul;
        private static ConfigEntry<float> ConcentrateStamina;
        private static ConfigEntry<float> StreamRange;
        private static ConfigEntry<string> RecipeStation;
        private static ConfigEntry<int> RecipeStationLevel;
        private static ConfigEntry<float> HandScale;

        private CustomItem _customItem;
        private Harmony _harmony;

        /// <summary>
        /// Marks an entry admin-only through ConfigurationManagerAttributes; a null range leaves
        /// the value without an acceptable-value limit.
        /// </summary>
        private static ConfigDescription Admin(string desc, AcceptableValueBase range = null)
            => new ConfigDescription(desc, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        private void BindConfig()
        {
            // Most entries in this section go through Admin, but the two mouse-wheel entries below
            // are bound without it and stay local per client.
            const string S = "1 - Czar (synchronizowane z serwera)";
            // Index 0 of each default table is a placeholder; levels run from 1.
            float[] cd0 = { 0f, 5f, 5f, 4f, 4f };
            float[] rMax0 = { 0f, 3f, 4f, 5f, 6f };
            float[] fullPool0 = { 0f, 100f, 150f, 200f, 250f };
            float[] eitrBase0 = { 0f, 20f, 25f, 30f, 35f };
            float[] eitrChg0 = { 0f, 25f, 30f, 40f, 50f };
            float[] heal0 = { 0f, 3f, 4f, 6f, 8f };
            float[] range0 = { 0f, 25f, 30f, 35f, 40f };

            // Bound through the shared MagiaObjectLimits helper rather than Config.Bind, but with
            // the same admin-only attributes.
            MaxZones = MagiaObjectLimits.BindSingle(Config, S, "MaksKregowV3", MagiaRuneId.Berkano,
                "kręgów leczenia Berkano (przy przekroczeniu najstarszy znika)", null,
                new ConfigurationManagerAttributes { IsAdminOnly = true });
            // Binds seven entries per level, with the level number appended to each key; for
            // example "OdnowieniePoziom3" takes cd0[3] = 4 s as its default.
            for (int q = 1; q <= MaxLevel; q++)
            {
                CooldownL[q] = Config.Bind(S, "OdnowieniePoziom" + q, cd0[q], Admin($"Cooldown (s) L{q}.", new AcceptableValueRange<float>(0f, 120f)));
                RadiusMaxL[q] = Config.Bind(S, "PromienMaxPoziom" + q, rMax0[q], Admin($"Maks. promień kręgu L{q} (LPM rośnie min→max; wlew nie zmienia).", new AcceptableValueRange<float>(1f, 20f)));
                PoolFullRadiusL[q] = Config.Bind(S, "PulaPelnegoZasieguPoziom" + q, fullPool0[q], Admin($"Pula eitru „pełna” (HUD/pilność) L{q} — nie zmienia zasięgu.", new AcceptableValueRange<float>(10f, 2000f)));
                EitrBaseL[q] = Config.Bind(S, "EitrBazowyPoziom" + q, eitrBase0[q], Admin($"Koszt postawienia kręgu (baza, wchodzi w pulę) L{q}.", new AcceptableValueRange<float>(0f, 500f)));
                EitrChargeL[q] = Config.Bind(S, "EitrZaLadowaniePoziom" + q, eitrChg0[q], Admin($"Dodatkowy eitr przy pełnym LPM L{q}.", new AcceptableValueRange<float>(0f, 500f)));
                HealPerSecL[q] = Config.Bind(S, "LeczenieNaSekundePoziom" + q, heal0[q], Admin($"Zdrowie na sekundę w kręgu i ze strumienia L{q}.", new AcceptableValueRange<float>(0.5f, 100f)));
                RangeL[q] = Config.Bind(S, "ZasiegCelowaniaPoziom" + q, range0[q], Admin($"Zasięg celowania (m) L{q}.", new AcceptableValueRange<float>(5f, 150f)));
            }
            // The start radius may be set up to 10 m while a level's maximum may be as low as 1 m;
            // RadiusMaxFor keeps the larger of the two.
            RadiusMin = Config.Bind(S, "PromienMinimalnyMetry", 1f, Admin("Start LPM (m), min 1 m; rośnie do Max z ładunkiem.", new AcceptableValueRange<float>(1f, 10f)));
            ChargeTime = Config.Bind(S, "CzasPelnegoLadowaniaSekundy", 2.5f, Admin("Czas pełnego LPM.", new AcceptableValueRange<float>(0.1f, 10f)));
            // Neither wheel entry uses Admin, so each player sets them locally.
            WheelSizesCircle = Config.Bind(S, "KolkoMyszyZmieniaWielkoscKregu", true, "Podczas ładowania kółko myszy ustawia wielkość kręgu (w górę większy, w dół mniejszy) i krąg przestaje rosnąć sam. Koszt eitru zależy od wielkości.");
            WheelSizeStep = Config.Bind(S, "KolkoMyszyKrokWielkosci", 0.1f, new ConfigDescription("O jaką część zakresu (od najmniejszego do największego kręgu) zmienia się wielkość przy jednym ząbku kółka.", new AcceptableValueRange<float>(0.02f, 0.5f)));
            SaturateEitrPerSec = Config.Bind(S, "EitrWlewuNaSekunde", 25f, Admin("Eitr/s przy E przy glifie.", new AcceptableValueRange<float>(1f, 200f)));
            EitrPerHp = Config.Bind(S, "EitrNaPunktZdrowia", 2f, Admin("Koszt z puli kręgu za każdy przywrócony punkt zdrowia.", new AcceptableValueRange<float>(0.1f, 10f)));
            StaminaPerSecL4Cfg = Config.Bind(S, "KondycjaNaSekundeL4", 4f, Admin("Odnawianie kondycji na sekundę w kręgu i ze strumienia (tylko L4).", new AcceptableValueRange<float>(0f, 50f)));
            ConcentrateHealMul = Config.Bind(S, "KoncentracjaMnoznikLeczenia", 1.5f, Admin("Gdy dolewasz eitr (E przy glifie): mnożnik leczenia w kręgu. Koszt liczy się od leczenia bazowego.", new AcceptableValueRange<float>(1f, 5f)));
            ConcentrateStamina = Config.Bind(S, "KoncentracjaKondycjaNaSekunde", 6f, Admin("Gdy dolewasz eitr (E przy glifie): najmniej tyle kondycji na sekundę w kręgu.", new AcceptableValueRange<float>(0f, 50f)));
            StreamRange = Config.Bind(S, "ZasiegStrumieniaMetry", 60f, Admin("Zasięg strumienia leczenia z ręki (m).", new AcceptableValueRange<float>(5f, 100f)));
            // The key comes from MagiaHealFlowRules, so code that reads the flag looks it up under
            // the same key.
            SingleRateV1 = Config.Bind(S, MagiaHealFlowRules.SingleRateKey, true, Admin("0.40.208: leczenie z przepływu: koszt eitru mnożony przez mnożnik świata RAZ (dotąd dwa razy). Przy mnożniku 1 bez różnicy. Wyłączone = dawne podwójne mnożenie."));
            OnePaysV1 = Config.Bind(S, "JedenPlaciZaWszystkichV1", true, Admin("Gdy gracz stoi w kilku kręgach leczenia naraz, płaci tylko jeden (najsilniejszy) krąg. Wyłączone = każdy krąg leczy i płaci osobno."));
            // Both the default and the upper bound come from BerkanoSpitRules.
            SpitEitrPerMeatPerSec = Config.Bind(S, "RusztEitrNaSztukeNaSekunde", BerkanoSpitRules.DefaultEach, Admin("Eitr z puli kręgu na sekundę za każdą sztukę na ruszcie w kręgu (mięso się nie przypala).", new AcceptableValueRange<float>(0f, BerkanoSpitRules.MaxEach)));

            const string C = "1b - Oczyszczanie (synchronizowane z serwera)";
            CleanseEnabled = Config.Bind(C, "OczyszczanieWlaczone", true, Admin("L3/L4: krąg co jakiś czas zdejmuje negatywne efekty; L4 daje też osłonę."));
            L3CleanseChance = Config.Bind(C, "SzansaOczyszczeniaL3Procent", 35f, Admin("Szansa (%) na zdjęcie negatywnych efektów przy każdej próbie L3.", new AcceptableValueRange<float>(0f, 100f)));
            L4CleanseChance = Config.Bind(C, "SzansaOczyszczeniaL4Procent", 60f, Admin("Szansa (%) na zdjęcie negatywnych efektów przy każdej próbie L4.", new AcceptableValueRange<float>(0f, 100f)));
            L3CleanseInterval = Config.Bind(C, "OdstepOczyszczaniaL3Sekundy", 12f, Admin("Co ile sekund próba oczyszczenia L3.", new AcceptableValueRange<float>(0.5f, 120f)));
            L4CleanseInterval = Config.Bind(C, "OdstepOczyszczaniaL4Sekundy", 8f, Admin("Co ile sekund próba oczyszczenia L4.", new AcceptableValueRange<float>(0.5f, 120f)));
            L4WardSeconds = Config.Bind(C, "OslonaL4Sekundy", 6f, Admin("Jak długo po leczeniu L4 nie da się nałożyć nowych negatywnych efektów.", new AcceptableValueRange<float>(1f, 60f)));

            const string P = "2 - Przepis (synchronizowane z serwera)";
            RecipeStation = Config.Bind(P, "Stacja", "piece_workbench", Admin("Stacja."));
            RecipeStationLevel = Config.Bind(P, "PoziomStacjiBazowy", 1, Admin("Poziom stacji L1.", new AcceptableValueRange<int>(1, 10)));
            // Each entry is a list of "prefab:amount" pairs separated by commas or semicolons;
            // index 0 is an unused placeholder.
            string[] defRecipe = { "", "Resin:10,Raspberry:10,Dandelion:5", "Resin:8,Blueberries:10,Thistle:5",
                                   "Resin:10,Thistle:8,Crystal:1", "Resin:12,Cloudberry:10,Crystal:2" };
            for (int q = 1; q <= MaxLevel; q++)
            {
                // Level 1 is the craft cost and uses its own key; levels 2 to 4 are upgrade costs.
                string key = q == 1 ? "KosztWytworzenia" : "KosztPoziom" + q;
                RecipeL[q] = Config.Bind(P, key, defRecipe[q], Admin(q == 1 ? "Craft L1." : $"Ulepszenie L{q}."));
                // Any change to a recipe string rebuilds the recipe; before the item exists,
                // ApplyRecipeFromConfig returns without effect.
                RecipeL[q].SettingChanged += (s, e) => ApplyRecipeFromConfig();
            }
            RecipeStation.SettingChanged += (s, e) => ApplyRecipeFromConfig();
            RecipeStationLevel.SettingChanged += (s, e) => ApplyRecipeFromConfig();

            const string G = "3 - Gaszenie";
            DispelEnabled = Config.Bind(G, "GaszenieWlaczone", true, Admin("PPM łamie krąg."));
            DispelOwnOnly = Config.Bind(G, "TylkoWlasne", true, Admin("Tylko własne kręgi."));
            DispelDistance = Config.Bind(G, "DystansMetry", 4f, Admin("Dystans PPM (m).", new AcceptableValueRange<float>(0.5f, 40f)));

            // Entries in this section do not go through Admin and are not marked for server sync.
            const string U = "4 - UI / dźwięk (lokalne)";
            ShowChargeBar = Config.Bind(U, "PokazPierascienLadowania", true, "Pierścień LPM.");
            ShowAimMarker = Config.Bind(U, "PokazCelownik", true, "Znacznik celu.");
            ShowRadiusCircle = Config.Bind(U, "PokazPromienNaPowierzchni", true, "Okrąg przy ładowaniu.");
            ShowBoundaryOnHover = Config.Bind(U, "PokazGraniceNaNajechanie", true, "Granica kręgu przy najechaniu.");
            ShowBeam = Config.Bind(U, "PokazWiazkeLinku", true, "Wiązka łącząca przy linku leczenia.");
            BoundaryAlpha = Config.Bind(U, "GranicaPrzezroczystosc", 0.55f, new ConfigDescription("Alpha granicy.", new AcceptableValueRange<float>(0.05f, 1f)));
            BoundaryWidth = Config.Bind(U, "GranicaGrubosc", 0.08f, new ConfigDescription("Grubość granicy.", new AcceptableValueRange<float>(0.01f, 0.3f)));
            GlyphHeight = Config.Bind(U, "WysokoscGlifuMetry", 1.15f, new ConfigDescription("Wysokość glifu.", new AcceptableValueRange<float>(0.3f, 3f)));
            SoundEnabled = Config.Bind(U, "Dzwieki", true, "Dźwięki.");
            SoundVolume = Config.Bind(U, "Glosnosc", 0.55f, new ConfigDescription("Głośność.", new AcceptableValueRange<float>(0f, 1.5f)));
            UseGameSounds = Config.Bind(U, "UzywajDzwiekowGry", true, "Vanilla clipy.");
            AltKey = Config.Bind(U, "KlawiszAlternatywny", KeyCode.None, "Alt LPM.");
            // Read only in AddHandAttach, which runs once when the item is created, so a later
            // change does not rescale an existing item.
            HandScale = Config.Bind(U, "SkalaWDloni", 1f, new ConfigDescription("Skala w dłoni.", new AcceptableValueRange<float>(0.05f, 3f)));
        }

        private void Awake()
        {
            // Instance and Log are set first so that static getters, patches and handlers
            // registered below can reach them.
            Instance = this;
            Log = Logger;
            BindConfig();

            // The handler unsubscribes itself on its first call, so the item and prefabs are built
            // once.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
            // A server sync changes recipe values without a local SettingChanged.
            SynchronizationManager.OnConfigurationSynchronized += (s, e) => ApplyRecipeFromConfig();
            // Translations are registered before any item that uses their tokens is created.
            AddLocalizations();
            // A single Harmony instance, named by the GUID, is passed to every patch's TryApply.
            _harmony = new Harmony(PluginGUID);
            TooltipPatch.TryApply(_harmony);
            ControlsPatch.TryApply(_harmony);
            RequirementPatch.TryApply(_harmony);
            BerkanoWheelBlock.TryApply(_harmony);
            HealCleanse.TryApply(_harmony);       // osłona L4: blokada nowych negatywnych efektów
            BerkanoSpit.TryApply(_harmony);       // ruszt w kręgu: mięso się nie przypala
            // The caster component lives on the plugin's own GameObject.
            gameObject.AddComponent<RuneCaster>();
            Log.LogInfo(PluginName + " " + PluginVersion + " załadowany.");
        }

        /// <summary>
        /// First limits the level to 1..MaxLevel (0 becomes 1, 7 becomes 4), then passes it through
        /// MagiaEnergyLevel.Clamp; the result is used directly as an array index.
        /// </summary>
        public static int ClampLevel(int q) => MagiaEnergyLevel.Clamp(q < 1 ? 1 : (q > MaxLevel ? MaxLevel : q), MaxLevel);
        public static float EitrBaseFor(int l) => EitrBaseL[ClampLevel(l)].Value;
        public static float EitrChargeFor(int l) => EitrChargeL[ClampLevel(l)].Value;
        /// <summary>
        /// Base cost plus the charge cost scaled by charge clamped to 0..1; with defaults, level 2
        /// at charge 0.5 costs 25 + 30 × 0.5 = 40 eitr, and a charge of 1.3 counts as 1 and costs
        /// 55.
        /// </summary>
        public static float EitrCostFor(int l, float charge) => EitrBaseFor(l) + EitrChargeFor(l) * Mathf.Clamp01(charge);
        /// <summary>
        /// The configured cooldown is passed through MagiaBookItem.CapCooldown before use.
        /// </summary>
        public static float CooldownFor(int l) => MagiaBookItem.CapCooldown(CooldownL[ClampLevel(l)].Value);
        public static float RangeFor(int l) => RangeL[ClampLevel(l)].Value;
        /// <summary>The link breaks 3 m past its range, as HealLink's own fallback assumes.</summary>
        public static float BreakRangeFor(int l) => RangeFor(l) + 3f;
        /// <summary>
        /// The level is ignored; the range is 60 m until the config is bound.
        /// </summary>
        public static float StreamRangeFor(int l) => StreamRange != null ? StreamRange.Value : 60f;
        /// <summary>
        /// The configured count (0 while unbound) is clamped by MagiaObjectLimits together with the
        /// Berkano default.
        /// </summary>
        public static int MaxZonesFor(int l) => MagiaObjectLimits.Clamp(MaxZones != null ? MaxZones.Value : 0, MagiaObjectLimits.Default(MagiaRuneId.Berkano));
        /// <summary>
        /// The configured start radius goes through MagiaDesignConstants.MinStartRadius, which
        /// RadiusMaxFor also uses as its floor.
        /// </summary>
        public static float RadiusMinFor() => MagiaDesignConstants.MinStartRadius(RadiusMin.Value);
        /// <summary>
        /// The pillar table decides the largest circle; it never falls below the start radius.
        /// </summary>
        public static float RadiusMaxFor(int l) => Mathf.Max(RadiusMinFor(), MagiaHandLimits.PillarR(MagiaRuneId.Berkano, l, RadiusMaxL[ClampLevel(l)].Value));
        /// <summary>
        /// Linear between the start and maximum radius, with charge clamped to 0..1; with a start
        /// of 1 m and a maximum of 5 m, charge 0.25 gives 1 + 4 × 0.25 = 2 m.
        /// </summary>
        public static float RadiusForCharge(int level, float charge) => Mathf.Lerp(RadiusMinFor(), RadiusMaxFor(level), Mathf.Clamp01(charge));
        /// <summary>
        /// Never below 1.
        /// </summary>
        public static float PoolForFullRadius(int l) => Mathf.Max(1f, PoolFullRadiusL[ClampLevel(l)].Value);
        public static float HealPerSecFor(int l) => HealPerSecL[ClampLevel(l)].Value;
        /// <summary>
        /// Each of these getters falls back to its default before binding and clamps a configured
        /// value to its floor (0 for stamina, 1 for the heal multiplier).
        /// </summary>
        public static float StaminaPerSecL4() => StaminaPerSecL4Cfg != null ? Mathf.Max(0f, StaminaPerSecL4Cfg.Value) : 4f;
        public static float ConcentrateHealMulFor() => ConcentrateHealMul != null ? Mathf.Max(1f, ConcentrateHealMul.Value) : 1.5f;
        public static float ConcentrateStaminaFor() => ConcentrateStamina != null ? Mathf.Max(0f, ConcentrateStamina.Value) : 6f;
        /// <summary>
        /// Takes the configured cost per hit point (2 before binding, never negative) times the
        /// belt multiplier; for example 2 × 0.5 = 1 eitr per HP. If the multiplier call throws, the
        /// error is logged and the unmultiplied value is returned.
        /// </summary>
        public static float EitrPerHpFor()
        {
            float eph = EitrPerHp != null ? Mathf.Max(0f, EitrPerHp.Value) : 2f;
            try { eph *= MagiaBeltPas684.BerkanoEitrPerHpMul(); } catch (Exception ex) { MagiaLog.Site("Berkano.EphPas", ex); }
            return eph;
        }

        /// <summary>
        /// Tries, in order: a book currently acting as Berkano, an exact match on the name token,
        /// the name containing "runeofhealing" in any case, then the drop prefab's name. The first
        /// check runs before any null test; after it, a null item or null shared data gives false.
        /// </summary>
        public static bool IsRune(ItemDrop.ItemData item)
        {
            if (MagiaBookAccess.IsBookActingAs(MagiaRuneId.Berkano, item)) return true;
            if (item?.m_shared == null) return false;
            string n = item.m_shared.m_name ?? "";
            if (string.Equals(n, ItemToken, StringComparison.OrdinalIgnoreCase)) return true;
            if (n.IndexOf("runeofhealing", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            try { GameObject d = item.m_dropPrefab; if (d != null && string.Equals(d.name, ItemPrefabName, StringComparison.OrdinalIgnoreCase)) return true; }
            catch (Exception ex) { MagiaLog.Site("Berkano.IsRune#1", ex); }
            return false;
        }

        /// <summary>
        /// Each creation step has its own try block, so one failure is logged and the remaining
        /// steps still run.
        /// </summary>
        private void OnVanillaPrefabsAvailable()
        {
            // Unsubscribes at once so the item and prefabs are never built twice.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            try { CreateItem(); } catch (Exception ex) { Log.LogError("Przedmiot: " + ex); }
            try { ZonePrefab = HealZone.CreatePrefab(); } catch (Exception ex) { Log.LogError("Prefab kręgu: " + ex); }
            try { LinkPrefab = HealLink.CreatePrefab(); } catch (Exception ex) { Log.LogError("Prefab linku: " + ex); }
            // May be null; both status effects are then registered with a null icon.
            Sprite icon = LoadIcon();
            try { HealBlessing.Register(icon); } catch (Exception ex) { Log.LogError("SE Berkano: " + ex); }
            try { HealCleanse.Register(icon); } catch (Exception ex) { Log.LogError("SE osłony: " + ex); }
        }

        /// <summary>
        /// Both languages receive the same Polish strings; English gets its own copy of the
        /// dictionary rather than the same instance.
        /// </summary>
        private void AddLocalizations()
        {
            var pl = new Dictionary<string, string>
            {
                ["item_runeofhealing"] = "Runa Leczenia (Berkano)",
                ["item_runeofhealing_desc"] = "Berkano – uzdrowienie. Przytrzymaj lewy przycisk myszy: strumień leczenia z prawej ręki w celownik (do 60 metrów, 8 eitru na sekundę). Naciśnij E w trakcie ładowania, aby postawić krąg leczenia; kółko myszy ustawia wielkość. W kręgu sojusznicy odzyskują zdrowie z puli eitru, L3 i L4 oczyszczają z negatywnych efektów. Patrząc na glif: E dolewa eitru, prawy przycisk myszy trzymany 1,5 sekundy łamie krąg.",
                ["se_runeofberkano_bless"] = "Błogosławieństwo Berkano",
                ["se_runeofberkano_bless_tooltip"] = "Co sekundę przywraca zdrowie (na L4 także kondycję).",
                ["se_runeofhealing_ward"] = "Osłona Berkano",
                ["se_runeofhealing_ward_tooltip"] = "Nowe negatywne efekty nie mogą się nałożyć."
            };
            var loc = LocalizationManager.Instance.GetLocalization();
            loc.AddTranslation("Polish", pl);
            loc.AddTranslation("English", new Dictionary<string, string>(pl));
        }

        /// <summary>
        /// Reads the embedded PNG in full and decodes it into a trilinear, clamped texture with a
        /// centred pivot at 100 pixels per unit. A missing resource, a missing or failing decoder,
        /// or any exception yields null, with the exception logged as a warning.
        /// </summary>
        private static Sprite LoadIcon()
        {
            try
            {
                using Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("RuneOfHealing.icon.png");
                if (s == null) return null;
                byte[] data = new byte[s.Length];
                int off = 0;
                // Read may return fewer bytes than asked for, so it loops until the buffer is full
                // or the stream reports no more data.
                while (off < data.Length) { int read = s.Read(data, off, data.Length - off); if (read <= 0) break; off += read; }
                // The 2×2 size is only a starting size; LoadImage resizes the texture to the
                // image.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                tex.filterMode = FilterMode.Trilinear; tex.wrapMode = TextureWrapMode.Clamp; tex.anisoLevel = 4;
                // Looks up the static LoadImage(Texture2D, byte[]) by reflection and treats a
                // missing method like a failed decode.
                MethodInfo load = typeof(ImageConversion).GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Texture2D), typeof(byte[]) }, null);
                if (load == null || !(bool)load.Invoke(null, new object[] { tex, data })) return null;
                tex.name = "RuneOfHealing_icon";
                return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception e) { Log.LogWarning("Nie udało się wczytać ikony: " + e.Message); return null; }
        }

        /// <summary>Tabela składników: prefab → ilości [0, L1, L2, L3, L4].</summary>
        private static Dictionary<string, int[]> BuildAmountTable()
        {
            var table = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            for (int l = 1; l <= MaxLevel; l++)
                foreach (string part in (RecipeL[l].Value ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] kv = part.Trim().Split(':');
                    if (kv.Length < 2 || string.IsNullOrWhiteSpace(kv[0]) || !int.TryParse(kv[1].Trim(), out int amt) || amt <= 0)
                    { Log.LogWarning($"Pomijam niepoprawny składnik: '{part}'"); continue; }
                    // The row is created the first time an ingredient appears at any level, with
                    // zeros for the other levels.
                    if (!table.TryGetValue(kv[0].Trim(), out int[] arr)) table[kv[0].Trim()] = arr = new int[MaxLevel + 1];
                    // Adds rather than assigns, so "Resin:2;Resin:3" within one level gives 5.
                    arr[l] += amt;
                }
            return table;
        }

        /// <summary>Pierwsza niezerowa ilość od poziomu 2; dokładną tabelę niesie RequirementPatch.</summary>
        private static int FallbackPerLevel(int[] v)
        {
            for (int p = 2; p <= MaxLevel; p++) if (v[p] > 0) return v[p];
            return 0;
        }

        /// <summary>
        /// Requirements keep an ingredient if level 1 or some upgrade level needs it; an ingredient
        /// needed only from level 3 still enters with a level-1 amount of 0.
        /// </summary>
        private void CreateItem()
        {
            var cfg = new ItemConfig
            {
                Name = ItemToken,
                Description = "$item_runeofhealing_desc",
                CraftingStation = RecipeStation.Value,
                MinStationLevel = RecipeStationLevel.Value,
                Requirements = BuildAmountTable().Where(kv => kv.Value[1] > 0 || FallbackPerLevel(kv.Value) > 0)
                    .Select(kv => new RequirementConfig(kv.Key, kv.Value[1], FallbackPerLevel(kv.Value), true)).ToArray(),
                Amount = 1, Weight = 0.4f, StackSize = 1
            };
            // Optional; without an icon the config keeps its default.
            Sprite icon = LoadIcon();
            if (icon != null) cfg.Icon = icon;

            _customItem = new CustomItem(ItemPrefabName, BaseItemPrefab, cfg);
            // Turns the cloned base into a one-handed tool with no build pieces and no status
            // effects carried over from the base.
            var sh = _customItem.ItemDrop.m_itemData.m_shared;
            sh.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            sh.m_attachOverride = ItemDrop.ItemData.ItemType.None;
            sh.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
            sh.m_buildPieces = null;
            sh.m_equipStatusEffect = null;
            sh.m_setStatusEffect = null;
            // Both attacks, when present, cost no stamina or eitr and consume nothing.
            if (sh.m_attack != null) { sh.m_attack.m_attackStamina = 0f; sh.m_attack.m_attackEitr = 0f; sh.m_attack.m_consumeItem = false; }
            if (sh.m_secondaryAttack != null) { sh.m_secondaryAttack.m_attackStamina = 0f; sh.m_secondaryAttack.m_attackEitr = 0f; sh.m_secondaryAttack.m_consumeItem = false; }

            // A failed hand or ground model is only logged; the item is still registered.
            try { AddHandAttach(_customItem.ItemPrefab); } catch (Exception e) { Log.LogWarning("Model w dłoni pominięty: " + e.Message); }
            try { ReplaceGroundVisual(_customItem.ItemPrefab); } catch (Exception e) { Log.LogWarning("Model na ziemi pominięty: " + e.Message); }

            // Quality levels match the four rune levels.
            sh.m_maxQuality = MaxLevel;
            sh.m_maxStackSize = 1;
            sh.m_useDurability = false;
            sh.m_destroyBroken = false;
            sh.m_maxDurability = 100f;
            sh.m_canBeReparied = false;
            _customItem.ItemDrop.m_autoDestroy = false;
            // Durability is filled to its maximum even though it is not used.
            _customItem.ItemDrop.m_itemData.m_durability = sh.m_maxDurability;
            sh.m_value = 0;
            sh.m_teleportable = true;
            // Applied before AddItem, after AddItem, and again once items are registered, each
            // time to the item's shared data.
            SharedRuneItemSetup.HardenAsPermanentTool(sh);
            try { SharedRuneItemSetup.ApplyQualityIcons(sh, RuneVisual.GlyphTexture(), RuneVisual.GlyphColor); }
            catch (Exception e) { Log.LogWarning($"Ikony jakości pominięte: {e.Message}"); }

            ItemManager.Instance.AddItem(_customItem);
            SharedRuneItemSetup.HardenAsPermanentTool(_customItem.ItemDrop.m_itemData.m_shared);
            // Once items are registered, the recipe can be rebuilt against the item and station
            // prefabs; the null-conditional chain leaves a missing item untouched.
            ItemManager.OnItemsRegistered += () =>
            {
                try { SharedRuneItemSetup.HardenAsPermanentTool(_customItem?.ItemDrop?.m_itemData?.m_shared); } catch (Exception e) { MagiaLog.Site("Berkano.CreateItem#1", e); }
                ApplyRecipeFromConfig();
            };
            // Also applied at once; if no recipe is available yet, the call returns unchanged and
            // the handler above applies it later.
            ApplyRecipeFromConfig();
            Log.LogInfo("Dodano przedmiot " + ItemPrefabName + ".");
        }

        /// <summary>
        /// Removes any existing "attach" child and builds a fresh, inactive hand model under that
        /// name, scaled by HandScale clamped to the same range as the config.
        /// </summary>
        private static void AddHandAttach(GameObject prefab)
        {
            Transform old = prefab.transform.Find("attach");
            if (old != null) UnityEngine.Object.DestroyImmediate(old.gameObject);
            GameObject attach = new GameObject("attach");
            attach.transform.SetParent(prefab.transform, false);
            attach.SetActive(false);
            RuneVisual.BuildItem(attach.transform, 0.32f, "HandItem", 1);
            attach.transform.localScale = Vector3.one * Mathf.Clamp(HandScale.Value, 0.05f, 3f);
        }

        /// <summary>
        /// Must run after AddHandAttach: it hides every renderer, particle system and light of the
        /// base prefab except those under "attach", then adds a smaller ground model (0.22 versus
        /// 0.32 in hand).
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

        /// <summary>
        /// Rebuilds the item recipe from the amount table. Each ingredient must resolve to a cached
        /// prefab with an ItemDrop, otherwise it is skipped with a warning. Each requirement
        /// carries the level-1 amount, the fallback per-level amount, and its full per-level table,
        /// which is passed to RequirementPatch. Any exception is logged as a warning and leaves the
        /// recipe as it was.
        /// </summary>
        internal void ApplyRecipeFromConfig()
        {
            try
            {
                Recipe recipe = _customItem?.Recipe?.Recipe;
                if (recipe == null) return;
                var reqs = new List<Piece.Requirement>();
                foreach (var kv in BuildAmountTable())
                {
                    GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(kv.Key);
                    var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop == null) { Log.LogWarning($"Nieznany składnik przepisu: {kv.Key}"); continue; }
                    int[] v = kv.Value;
                    if (v.All(x => x <= 0)) continue;
                    var req = new Piece.Requirement { m_resItem = drop, m_amount = v[1], m_amountPerLevel = FallbackPerLevel(v), m_recover = true };
                    MagiaRuniczna.RequirementPatch.Register(req, v);
                    reqs.Add(req);
                }
                // An empty result keeps the previous resources, so the recipe never becomes free.
                if (reqs.Count == 0) { Log.LogWarning("Przepis pusty – pozostawiam poprzedni."); return; }
                recipe.m_resources = reqs.ToArray();
                // The station level is kept at 1 or above.
                recipe.m_minStationLevel = Mathf.Max(1, RecipeStationLevel.Value);
                // The configured station is mapped to its internal name; an empty name removes the
                // station requirement, while an unknown station keeps the current one and logs a
                // warning.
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
