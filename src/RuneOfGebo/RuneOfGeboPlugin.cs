/*
 * Registers a BepInEx plugin that binds the config for a placeable eitr store rune, adds the rune
 * as a tool item once vanilla prefabs exist, and offers static helpers that other rune code reads
 * for radius, pool size, pour rate and sound. Awake runs first: it sets the singleton and logger,
 * binds config, installs the Gebo feed callback on the shared circle lifetime hook, queues item
 * and zone creation for the vanilla-prefab event, adds translations, applies two Harmony patch
 * sets and attaches the caster component. The helpers read the static config entries and fall back
 * to fixed numbers when an entry is still null.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using ItemDataSharedData = ItemDrop.ItemData.SharedData;
using ItemDataType = ItemDrop.ItemData.ItemType;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfGebo
{
    /// <summary>
    /// Jotunn requires clients to have this mod with a matching major and minor version, and
    /// admin-only config entries are synced from the server.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class RuneOfGeboPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "telnoza.runeofgebo";
        public const string PluginName = "Rune of Gebo";
        public const string PluginVersion = "0.42.218";

        internal static RuneOfGeboPlugin Instance;
        internal static ManualLogSource Log;

        public const string ItemPrefabName = "RuneOfGebo";
        public const string ItemToken = "$item_runeofgebo";
        public const string ZonePrefabName = "RuneOfGebo_Zone";
        public const string BaseItemPrefab = "SurtlingCore";

        internal static GameObject ZonePrefab;
        /// <summary>
        /// Five slots so the rune level can index them directly; slot 0 is never bound, and every
        /// helper clamps the level to 1–4 first.
        /// </summary>
        internal static ConfigEntry<float>[] RadiusMax = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] PoolCapL = new ConfigEntry<float>[5];
        /// <summary>
        /// CapFor reads this array before PoolCapL4V2 and PoolCapL.
        /// </summary>
        internal static ConfigEntry<float>[] PoolCapV3 = new ConfigEntry<float>[5];
        internal static ConfigEntry<float> PoolCapL4V2;
        internal static ConfigEntry<float> FeedBelowV2;
        internal static ConfigEntry<float> RadiusMin;    // stary suwak V1 (4 m), tylko do odczytu
        internal static ConfigEntry<float> RadiusMinV2;  // 0.36.34: nowy najmniejszy zasięg (1.5 m)
        internal static ConfigEntry<float> WheelStep;
        internal static ConfigEntry<float> PlaceEitr;
        internal static ConfigEntry<float> PourPerSec;
        /// <summary>
        /// The default comes from the shared limit table for Gebo, and the value is held within
        /// 1–4.
        /// </summary>
        internal static ConfigEntry<int> MaxZones;
        internal static ConfigEntry<float> FeedBelow;
        internal static ConfigEntry<float> FeedPerSec;
        // 0.40.273: dawca Gebo doładowuje też czas Othali (Schronienia). Domyślnie włączone; wyłącznik niżej.
        internal static ConfigEntry<bool> FeedShelterV1;
        internal static ConfigEntry<float> AbsorbPart;
        internal static ConfigEntry<float> AbsorbEitrPerDamage;
        internal static ConfigEntry<float> AbsorbEitrPerSec;
        internal static ConfigEntry<bool> SoundOn;
        internal static ConfigEntry<float> SoundVolume;

        private Harmony _harmony;
        private CustomItem _item;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            Bind();
            // A static delegate slot that takes a position and a float and returns a float. It is
            // set in Awake so the shared circle code can reach GeboFeed.Rescue before any Gebo
            // zone exists.
            MagiaRuniczna.CircleLifetime.KeepAlive = new System.Func<Vector3, float, float>(GeboFeed.Rescue);
            // OnVanilla unsubscribes itself, so item and zone creation run once even if the event
            // fires again.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
            // Keys have no leading $, while ItemToken and the item description use the $-prefixed
            // form that the localization lookup resolves.
            LocalizationManager.Instance.GetLocalization().AddTranslation("Polish", new System.Collections.Generic.Dictionary<string, string>
            {
                { "item_runeofgebo", "Runa Daru (Gebo)" },
                { "item_runeofgebo_desc", "Gebo – dar. Przytrzymaj lewy przycisk i puść, aby postawić magazyn eitru. Kółko myszy zawsze ustawia wielkość. Krótkie E przełącza Biorcę i Dawcę, pula zostaje. Przytrzymane E przelewa: Biorca zabiera od ciebie, Dawca oddaje tobie. Prawy przycisk przez 1,5 sekundy łamie znak i oddaje zapas, ile zmieści się w tobie." }
            });
            LocalizationManager.Instance.GetLocalization().AddTranslation("English", new System.Collections.Generic.Dictionary<string, string>
            {
                { "item_runeofgebo", "Gift Rune (Gebo)" },
                { "item_runeofgebo_desc", "Gebo, the gift. Hold the left button and release to place an eitr store. The mouse wheel always sets the size. A short E swaps Taker and Giver while the pool stays. Holding E pours: the Taker draws from you, the Giver gives to you. Right-click holds 1.5 seconds to break a sign, returning what it holds that fits." }
            });
            // The plugin GUID is used as the Harmony id, so patches from this plugin are grouped
            // under one owner.
            _harmony = new Harmony(PluginGUID);
            GeboWheelBlock.TryApply(_harmony);
            GeboGuard.TryApply(_harmony);
            // Adding the caster to the plugin's own GameObject ties its lifetime to the plugin.
            gameObject.AddComponent<GeboCaster>();
            Log.LogInfo("Rune of Gebo " + PluginVersion + " załadowany.");
        }

        private void Bind()
        {
            // Index 0 is padding so the arrays line up with levels 1–4. For example, level 3 gets
            // a 14 m radius and an 80/140/200/280 pool.
            float[] radiusDef = { 0, 6f, 10f, 14f, 18f };
            float[] poolDef = { 0, 80f, 140f, 200f, 280f };
            for (int i = 1; i <= 4; i++)
            {
                // The level number is appended to the key, so each level has its own entry.
                // AcceptableValueRange keeps values within 4–40 m.
                RadiusMax[i] = Config.Bind("1 - Gebo (dar)", "PromienMetryV1Poziom" + i,
                    radiusDef[i], new ConfigDescription("Największy zasięg Gebo na poziomie " + i + ".",
                        new AcceptableValueRange<float>(4f, 40f)));
                PoolCapL[i] = Config.Bind("1 - Gebo (dar)", "PulaMaksEitrV1Poziom" + i,
                    poolDef[i], new ConfigDescription("Ile eitru mieści Gebo na poziomie " + i + ".",
                        new AcceptableValueRange<float>(20f, 800f)));
            }
            // Stays bound, but CapFor reads it only when the V3 level-4 entry is null, which Bind
            // never leaves that way.
            PoolCapL4V2 = Config.Bind("1 - Gebo (dar)", "PulaMaksEitrV2Poziom4",
                1200f, new ConfigDescription("Stary magazyn poziomu 4. Od 0.36.42 czytany jest PulaMaksEitrV3.",
                    new AcceptableValueRange<float>(20f, 2000f)));
            // These defaults feed the pool sizes that CapFor uses: 100, 300, 600 and 1000 eitr for
            // levels 1 to 4.
            float[] poolV3Def = { 0, 100f, 300f, 600f, 1000f };
            for (int i = 1; i <= 4; i++)
            {
                PoolCapV3[i] = Config.Bind("1 - Gebo (dar)", "PulaMaksEitrV3Poziom" + i,
                    poolV3Def[i], new ConfigDescription("Ile eitru mieści Gebo na poziomie " + i + ".",
                        new AcceptableValueRange<float>(20f, 2000f)));
            }
            FeedBelowV2 = Config.Bind("1 - Gebo (dar)", "ZasilaniePonizejEitrV2",
                40f, new ConfigDescription("Poziom 4, dawca: podbija własny znak w zasięgu, aż pula wróci do tej liczby.",
                    new AcceptableValueRange<float>(2f, 200f)));
            // Bound but read only as MinRadius's fallback when RadiusMinV2 is null.
            RadiusMin = Config.Bind("1 - Gebo (dar)", "PromienMinimalnyMetryV1",
                4f, new ConfigDescription("Stary najmniejszy zasięg. Od 0.36.34 czytany jest PromienMinimalnyMetryV2.",
                    new AcceptableValueRange<float>(2f, 12f)));
            RadiusMinV2 = Config.Bind("1 - Gebo (dar)", "PromienMinimalnyMetryV2",
                1.5f, new ConfigDescription("Najmniejszy zasięg. Nowy znak zaczyna od tego.",
                    new AcceptableValueRange<float>(1f, 8f)));
            WheelStep = Config.Bind("1 - Gebo (dar)", "KrokKolkaMetryV1",
                1f, new ConfigDescription("O ile metrów kółko zmienia zasięg.",
                    new AcceptableValueRange<float>(0.5f, 4f)));
            PlaceEitr = Config.Bind("1 - Gebo (dar)", "KosztPostawieniaEitrV1",
                15f, new ConfigDescription("Eitr za postawienie znaku. Nie wchodzi do magazynu.",
                    new AcceptableValueRange<float>(0f, 80f)));
            PourPerSec = Config.Bind("1 - Gebo (dar)", "PrzelewEitrNaSekundeV1",
                20f, new ConfigDescription("Ile eitru na sekundę przelewa przytrzymane E.",
                    new AcceptableValueRange<float>(1f, 80f)));
            MaxZones = Config.Bind("1 - Gebo (dar)", "MaksZnakowV1",
                MagiaObjectLimits.Default(MagiaRuneId.Gebo),
                new ConfigDescription("Ile własnych znaków Gebo może stać naraz.",
                    new AcceptableValueRange<int>(1, 4)));
            FeedBelow = Config.Bind("1 - Gebo (dar)", "ZasilaniePonizejEitrV1",
                10f, new ConfigDescription("Poziom 4, dawca: dorzuca eitr własnemu znakowi, gdy jego pula spadnie poniżej tej liczby.",
                    new AcceptableValueRange<float>(2f, 40f)));
            FeedPerSec = Config.Bind("1 - Gebo (dar)", "ZasilanieEitrNaSekundeV1",
                2f, new ConfigDescription("Poziom 4, dawca: ile eitru na sekundę dostaje najbardziej pusty znak.",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            // A bool entry, so no value range is attached.
            FeedShelterV1 = Config.Bind("1 - Gebo (dar)", "ZasilanieOthalaV1",
                true, new ConfigDescription("0.40.273: dawca (z ręki i w słupie) doładowuje też czas Othali (Schronienia) w zasięgu, jak pule innych kręgów; wyłączone = jak dawniej."));
            AbsorbPart = Config.Bind("1 - Gebo (dar)", "PochlanianieCzescV1",
                0.25f, new ConfigDescription("Poziom 4, biorca: jaka część ciosu znika, gdy cel stoi w zasięgu.",
                    new AcceptableValueRange<float>(0.05f, 0.6f)));
            AbsorbEitrPerDamage = Config.Bind("1 - Gebo (dar)", "PochlanianieEitrZaObrazeniaV1",
                8f, new ConfigDescription("Poziom 4, biorca: ile pochłoniętych obrażeń daje 1 eitr.",
                    new AcceptableValueRange<float>(2f, 40f)));
            AbsorbEitrPerSec = Config.Bind("1 - Gebo (dar)", "PochlanianieEitrNaSekundeV1",
                8f, new ConfigDescription("Poziom 4, biorca: najwyżej ile eitru na sekundę wpada z ciosów.",
                    new AcceptableValueRange<float>(1f, 40f)));
            SoundOn = Config.Bind("1 - Gebo (dar)", "DzwiekiV1",
                true, new ConfigDescription("Dwa tony daru przy stawianiu, przelewie, staniu i złamaniu."));
            SoundVolume = Config.Bind("1 - Gebo (dar)", "GlosnoscV1",
                0.5f, new ConfigDescription("Jak głośno gra Gebo.",
                    new AcceptableValueRange<float>(0f, 1f)));
        }

        /// <summary>
        /// Clamps the level (0 becomes 1, 7 becomes 4) and passes the configured maximum, or 6 m if
        /// unbound, through MagiaHandLimits.PillarR. It then scales by the belt multiplier. If
        /// PillarR returned 10 and the multiplier were 1.2, the result would be 12. If the
        /// multiplier throws, the error is logged and the unscaled radius is returned.
        /// </summary>
        internal static float RadiusFor(int level)
        {
            int lvl = Mathf.Clamp(level, 1, 4);
            float baseR = MagiaHandLimits.PillarR(MagiaRuneId.Gebo, lvl,
                RadiusMax[lvl] != null ? RadiusMax[lvl].Value : 6f);
            try { return baseR * MagiaBeltPas684.GeboRadiusMul(); }
            catch (System.Exception ex) { MagiaLog.Site("Gebo.RadiusPas", ex); }
            return baseR;
        }

        /// <summary>
        /// The config rate, or 20/s if unbound, times the belt pour multiplier. For example, 20 ×
        /// 1.5 gives 30 eitr per second. If the multiplier throws, the error is logged and the
        /// unscaled rate is returned.
        /// </summary>
        internal static float PourRateFor()
        {
            float r = PourPerSec != null ? PourPerSec.Value : 20f;
            try { r *= MagiaBeltPas684.GeboPourMul(); }
            catch (System.Exception e) { MagiaLog.Site("Gebo.PourPas", e); }
            return r;
        }

        /// <summary>
        /// Order of preference is the V3 entry for the level, then the old level-4 entry, then the
        /// oldest per-level entry, then 80. With defaults, level 0 clamps to 1 and reads 100, then
        /// the belt multiplier applies; if that multiplier throws, 100 is returned.
        /// </summary>
        internal static float CapFor(int level)
        {
            int lvl = Mathf.Clamp(level, 1, 4);
            float baseCap;
            if (PoolCapV3[lvl] != null) baseCap = PoolCapV3[lvl].Value;
            else if (lvl == 4 && PoolCapL4V2 != null) baseCap = PoolCapL4V2.Value;
            else baseCap = PoolCapL[lvl] != null ? PoolCapL[lvl].Value : 80f;
            try { baseCap *= MagiaBeltPas684.GeboCapMul(); }
            catch (System.Exception e) { MagiaLog.Site("Gebo.CapPas", e); }
            return baseCap;
        }

        /// <summary>
        /// Prefers the V2 entry, falls back to the V1 entry, and uses 1.5 m only when neither is
        /// bound.
        /// </summary>
        internal static float MinRadius()
        {
            return RadiusMinV2 != null
                ? RadiusMinV2.Value
                : (RadiusMin != null ? RadiusMin.Value : 1.5f);
        }

        /// <summary>
        /// Returns 0 when sounds are turned off. Otherwise returns the volume clamped to 0–1, or
        /// 0.5 if the volume entry is unbound; an unbound on/off entry counts as on.
        /// </summary>
        internal static float SoundGain()
        {
            if (SoundOn != null && !SoundOn.Value) return 0f;
            return SoundVolume != null ? Mathf.Clamp01(SoundVolume.Value) : 0.5f;
        }

        /// <summary>
        /// Each step has its own try, so a failed item still lets the zone prefab be built. A
        /// failed zone leaves ZonePrefab null.
        /// </summary>
        private void OnVanilla()
        {
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            try { CreateItem(); } catch (System.Exception e) { Log.LogError("Przedmiot Gebo: " + e); }
            try { ZonePrefab = GeboZone.CreatePrefab(); } catch (System.Exception e) { Log.LogError("Znak Gebo: " + e); }
        }

        private void CreateItem()
        {
            // Crafted at a level-1 workbench. In Jotunn's RequirementConfig the arguments are
            // item, amount, amount per upgrade level and recover, so each upgrade costs 2 resin
            // and 2 coins.
            var cfg = new ItemConfig
            {
                Name = ItemToken,
                Description = "$item_runeofgebo_desc",
                CraftingStation = "piece_workbench",
                MinStationLevel = 1,
                Requirements = new[]
                {
                    new RequirementConfig("Resin", 6, 2, true),
                    new RequirementConfig("Coins", 5, 2, true)
                },
                Amount = 1,
                Weight = 0.3f,
                StackSize = 1
            };
            // Clones the SurtlingCore prefab under the rune's name, then overrides its shared item
            // data below.
            _item = new CustomItem(ItemPrefabName, BaseItemPrefab, cfg);
            ItemDataSharedData shared = _item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDataType.Tool;
            // Quality 1–4 matches the level range that RadiusFor and CapFor clamp to.
            shared.m_maxQuality = 4;
            shared.m_maxStackSize = 1;
            shared.m_useDurability = false;
            shared.m_teleportable = true;
            MagiaRuniczna.SharedRuneItemSetup.HardenAsPermanentTool(shared);
            ItemManager.Instance.AddItem(_item);
            MagiaRuniczna.SharedRuneItemSetup.HardenAsPermanentTool(_item.ItemDrop.m_itemData.m_shared);
            Log.LogInfo("Dodano przedmiot " + ItemPrefabName + ".");
        }
    }
}
