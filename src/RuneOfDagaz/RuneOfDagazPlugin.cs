/*
 * Registers the Dagaz rune mod with BepInEx and Jotunn. On Awake it binds every config entry, adds
 * item text, applies Harmony patches and attaches the caster component, then waits for vanilla
 * prefabs before building the item and zone prefab. The static helpers turn config values, clamped
 * by level, into radius, clearing strength, pool cap and sound gain. They pass those values
 * through the shared MagiaRuniczna limit and belt multipliers, so other classes read tuned numbers
 * instead of raw entries.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RuneOfDagaz
{
    /// <summary>
    /// Jotunn rejects clients without the mod or with a different minor version, and config sync
    /// always applies admin-only rules.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class RuneOfDagazPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "telnoza.runeofdagaz";
        public const string PluginName = "Rune of Dagaz";
        public const string PluginVersion = "0.42.218";

        public const string ItemPrefabName = "RuneOfDagaz";
        public const string ItemToken = "$item_runeofdagaz";
        public const string ZonePrefabName = "RuneOfDagaz_Zone";
        public const string BaseItemPrefab = "SurtlingCore";

        /// <summary>
        /// Set in Awake and read as shared static state by other classes. ZonePrefab stays null
        /// until OnVanilla succeeds.
        /// </summary>
        internal static RuneOfDagazPlugin Instance;
        internal static ManualLogSource Log;
        internal static GameObject ZonePrefab;

        // ---- Config ----
        internal static ConfigEntry<float>[] RadiusMax = new ConfigEntry<float>[5];
        /// <summary>
        /// RadiusMin is the old minimum entry and is kept bound; MinRadius prefers RadiusMinV2.
        /// </summary>
        internal static ConfigEntry<float> RadiusMin, RadiusMinV2, WheelStep;
        internal static ConfigEntry<float> PlaceEitr, PourPerSec, MaxPool, CalmPerSec, ThickAirPerSec, SmokePerSec, CloudPerSec;
        internal static ConfigEntry<int> MaxZones;
        internal static ConfigEntry<float> PocketSeconds, PocketRadius;
        internal static ConfigEntry<float>[] ClearStrength = new ConfigEntry<float>[5];
        internal static ConfigEntry<bool> SoundOn;
        internal static ConfigEntry<float> SoundVolume;

        private CustomItem _item;
        private Harmony _harmony;

        /// <summary>
        /// Bind runs first so the config entries exist before any patch or component reads them.
        /// Item creation is deferred to OnVanilla because the SurtlingCore base prefab is not
        /// available yet.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            Bind();
            PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;

            // A single dictionary supplies both tokens.
            var loc = LocalizationManager.Instance.GetLocalization();
            var t = new Dictionary<string, string>
            {
                { "item_runeofdagaz", "Runa Świtu (Dagaz)" },
                { "item_runeofdagaz_desc",
                    "Dagaz – świt. Lewy przycisk myszy ładuj i puść: pocisk oczyszczenia zdejmuje złe skutki z ciebie i trafionego sojusznika. Krótkie E na innym graczu (do 3 m) oczyszcza go z tych samych złych skutków. Naciśnij E w trakcie ładowania, aby postawić krąg przejrzystości: rozsuwa mgłę i dym oraz osłabia trujące obłoki. Spokojne miejsce zużywa mało eitru, gęste powietrze więcej. E dolewa i raz odpycha to, co wisi w środku. Kółko myszy ustawia wielkość. Prawy przycisk myszy na znaku przez 1,5 sekundy zdejmuje go." }
            };
            string lang = "Polish";
            // Registers the same text under Polish and English, so English clients also see the
            // Polish strings.
            loc.AddTranslation(ref lang, t);
            lang = "English";
            // Passes a copy so the two languages do not share one dictionary instance.
            loc.AddTranslation(ref lang, new Dictionary<string, string>(t));

            // The Harmony id is the plugin GUID.
            _harmony = new Harmony(PluginGUID);
            DagazWheelBlock.TryApply(_harmony);
            DagazCleanseNet.Apply(_harmony);
            // The caster lives on the plugin's own GameObject, so it exists for as long as the
            // plugin does.
            gameObject.AddComponent<DagazCaster>();
            Log.LogInfo(PluginName + " " + PluginVersion + " załadowany.");
        }

        private void Bind()
        {
            // Indexed by rune level. The loop starts at 1, so only entries 1–4 are bound and slot
            // 0 of RadiusMax and ClearStrength stays null.
            float[] defR = { 0f, 6f, 10f, 14f, 18f };
            float[] defC = { 0f, 0.45f, 0.65f, 0.85f, 1f };
            for (int i = 1; i <= 4; i++)
            {
                RadiusMax[i] = Config.Bind("1 - Dagaz (świt)", "PromienMetryV1Poziom" + i, defR[i], new ConfigDescription("Największy zasięg Dagaz na poziomie " + i + ".", new AcceptableValueRange<float>(4f, 40f)));
                ClearStrength[i] = Config.Bind("1 - Dagaz (świt)", "SilaCzyszczeniaV1Poziom" + i, defC[i], new ConfigDescription("Jak mocno poziom " + i + " rozrzedza dym i obłoki. 1 znaczy pełna dziura.", new AcceptableValueRange<float>(0.1f, 1f)));
            }
            RadiusMin = Config.Bind("1 - Dagaz (świt)", "PromienMinimalnyMetryV1", 4f,
                new ConfigDescription("Stary najmniejszy zasięg. Od 0.36.32 czytany jest PromienMinimalnyMetryV2.", new AcceptableValueRange<float>(2f, 12f)));
            RadiusMinV2 = Config.Bind("1 - Dagaz (świt)", "PromienMinimalnyMetryV2", 2f,
                new ConfigDescription("Najmniejszy zasięg z kółka. Nowy krąg zaczyna od tego.", new AcceptableValueRange<float>(1f, 8f)));
            WheelStep = Config.Bind("1 - Dagaz (świt)", "KrokKolkaMetryV1", 1f,
                new ConfigDescription("O ile metrów kółko zmienia zasięg.", new AcceptableValueRange<float>(0.5f, 4f)));
            PlaceEitr = Config.Bind("1 - Dagaz (świt)", "KosztPostawieniaEitrV1", 40f,
                new ConfigDescription("Eitr zabierany przy postawieniu. Wchodzi do znaku.", new AcceptableValueRange<float>(0f, 200f)));
            PourPerSec = Config.Bind("1 - Dagaz (świt)", "WlewEitrNaSekundeV1", 20f,
                new ConfigDescription("Ile eitru na sekundę przelewa E do znaku.", new AcceptableValueRange<float>(1f, 80f)));
            // Still bound because PoolCap passes its value to PillarPool.
            MaxPool = Config.Bind("1 - Dagaz (świt)", "PulaMaksEitrV1", 240f,
                new ConfigDescription("Ile eitru mieści znak (od 0.40.467 NIEUŻYWANE: limit puli Dagaz 200 Y to SlupPulaV2Dagaz i KragZRekiPulaV2Dagaz w sekcji Księgi Run; to tylko zapasowa wartość).", new AcceptableValueRange<float>(40f, 800f)));
            CalmPerSec = Config.Bind("1 - Dagaz (świt)", "KosztSpokojnyEitrNaSekundeV1", 0.2f,
                new ConfigDescription("Zużycie puli na sekundę, gdy powietrze jest czyste.", new AcceptableValueRange<float>(0f, 5f)));
            ThickAirPerSec = Config.Bind("1 - Dagaz (świt)", "KosztGestejMgłyEitrNaSekundeV1", 0.6f,
                new ConfigDescription("Dodatek, gdy wokół jest mgła, zamieć albo popiół.", new AcceptableValueRange<float>(0f, 8f)));
            SmokePerSec = Config.Bind("1 - Dagaz (świt)", "KosztDymuEitrNaSekundeV1", 0.35f,
                new ConfigDescription("Dodatek za każde źródło dymu w kręgu.", new AcceptableValueRange<float>(0f, 5f)));
            CloudPerSec = Config.Bind("1 - Dagaz (świt)", "KosztOblokuEitrNaSekundeV1", 0.7f,
                new ConfigDescription("Dodatek za każdy trujący obłok w kręgu.", new AcceptableValueRange<float>(0f, 8f)));
            // The default comes from the shared object-limit table, while the accepted range caps
            // it at 1–6.
            MaxZones = Config.Bind("1 - Dagaz (świt)", "MaksZnakowV1", MagiaRuniczna.MagiaObjectLimits.Default(MagiaRuniczna.MagiaRuneId.Dagaz),
                new ConfigDescription("Ile własnych znaków Dagaz może stać naraz.", new AcceptableValueRange<int>(1, 6)));
            PocketSeconds = Config.Bind("1 - Dagaz (świt)", "KlabSekundyV1", 8f,
                new ConfigDescription("Poziom 4: ile sekund czyste powietrze idzie za wychodzącym.", new AcceptableValueRange<float>(2f, 20f)));
            PocketRadius = Config.Bind("1 - Dagaz (świt)", "KlabMetryV1", 4f,
                new ConfigDescription("Poziom 4: jak szeroki jest kłąb niesiony po wyjściu.", new AcceptableValueRange<float>(2f, 10f)));
            SoundOn = Config.Bind("1 - Dagaz (świt)", "DzwiekiV1", true,
                "Jasny ton świtu przy ładowaniu, postawieniu, staniu i zdjęciu.");
            SoundVolume = Config.Bind("1 - Dagaz (świt)", "GlosnoscV1", 0.5f,
                new ConfigDescription("Jak głośno gra Dagaz.", new AcceptableValueRange<float>(0f, 1f)));
        }

        /// <summary>
        /// Clamps level into 1..4, so 0 reads level 1 and 7 reads level 4. It passes the configured
        /// maximum, or 6 m if the entry is unbound, to PillarR, then scales by the belt multiplier.
        /// If the multiplier throws, the error is logged and the unscaled radius is returned.
        /// </summary>
        internal static float RadiusFor(int level)
        {
            int lv = Mathf.Clamp(level, 1, 4);
            float r = MagiaRuniczna.MagiaHandLimits.PillarR(MagiaRuniczna.MagiaRuneId.Dagaz, lv, RadiusMax[lv] != null ? RadiusMax[lv].Value : 6f);
            try { r *= MagiaRuniczna.MagiaBeltPas684.DagazRadiusMul(); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("Dagaz.RadiusPas", ex); }
            return r;
        }

        /// <summary>
        /// A level of 9 clamps to 4, which has a default of 1, meaning a full hole. An unbound
        /// entry gives 0.45, the level-1 default. Clamp01 keeps any value inside 0..1.
        /// </summary>
        internal static float StrengthFor(int level)
        {
            int lv = Mathf.Clamp(level, 1, 4);
            return ClearStrength[lv] == null ? 0.45f : Mathf.Clamp01(ClearStrength[lv].Value);
        }

        /// <summary>
        /// Reads V2 first, then the old entry, then 2 m, and multiplies by the belt factor. With
        /// the V2 default of 2 and a factor of 1.5, the result is 3 m. A throwing multiplier leaves
        /// the value unscaled.
        /// </summary>
        internal static float MinRadius()
        {
            float v = RadiusMinV2 != null ? RadiusMinV2.Value : (RadiusMin != null ? RadiusMin.Value : 2f);
            try { v *= MagiaRuniczna.MagiaBeltPas684.DagazMinRadiusMul(); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("Dagaz.MinRPas", ex); }
            return v;
        }

        /// <summary>
        /// PillarPool receives MaxPool, or 240 if unbound, and returns the cap actually used.
        /// </summary>
        internal static float PoolCap()
        {
            return MagiaRuniczna.MagiaHandLimits.PillarPool(MagiaRuniczna.MagiaRuneId.Dagaz, MaxPool != null ? MaxPool.Value : 240f);
        }

        /// <summary>
        /// Disabled sound returns 0 whatever the volume. Otherwise the volume is clamped to 0..1,
        /// and missing entries fall back to 0.5.
        /// </summary>
        internal static float SoundGain()
        {
            if (SoundOn != null && !SoundOn.Value) return 0f;
            return SoundVolume == null ? 0.5f : Mathf.Clamp01(SoundVolume.Value);
        }

        /// <summary>
        /// Unsubscribes first so the item and zone are built only once. Each step has its own try,
        /// so a failed item still lets the zone prefab be created, and the other way round.
        /// </summary>
        private void OnVanilla()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            try { CreateItem(); } catch (Exception ex) { Log.LogError("Przedmiot Dagaz: " + ex); }
            try { ZonePrefab = DagazZone.CreatePrefab(); } catch (Exception ex) { Log.LogError("Znak Dagaz: " + ex); }
        }

        private void CreateItem()
        {
            var cfg = new ItemConfig();
            cfg.Name = ItemToken;
            cfg.Description = "$item_runeofdagaz_desc";
            cfg.CraftingStation = "piece_workbench";
            cfg.MinStationLevel = 1;
            // In Jotunn's RequirementConfig the arguments are amount, amount per upgrade level and
            // recover. Crafting costs 8 Resin and 4 Dandelion, and each upgrade costs 4 Resin and
            // 2 Dandelion.
            cfg.Requirements = new[]
            {
                new RequirementConfig("Resin", 8, 4, true),
                new RequirementConfig("Dandelion", 4, 2, true)
            };
            cfg.Amount = 1;
            cfg.Weight = 0.4f;
            cfg.StackSize = 1;

            _item = new CustomItem(ItemPrefabName, BaseItemPrefab, cfg);
            // shared is a reference, so the edits below change the item's shared data directly.
            var shared = _item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            // Four quality levels match the four config levels that RadiusFor and StrengthFor
            // clamp to.
            shared.m_maxQuality = 4;
            shared.m_maxStackSize = 1;
            shared.m_useDurability = false;
            shared.m_teleportable = true;
            // Same surtling-core base as Odyn:
            // harden it so Runa Swietu never reaches vanilla attack/armor logic.
            MagiaRuniczna.SharedRuneItemSetup.HardenAsPermanentTool(shared);

            ItemManager.Instance.AddItem(_item);
            // Hardening is applied again after AddItem, on the shared data reached through the
            // registered item.
            MagiaRuniczna.SharedRuneItemSetup.HardenAsPermanentTool(_item.ItemDrop.m_itemData.m_shared);
            Log.LogInfo("Dodano przedmiot " + ItemPrefabName + ".");
        }
    }
}
