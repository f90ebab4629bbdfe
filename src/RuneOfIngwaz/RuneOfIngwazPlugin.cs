/*
 * Sets up the Ingwaz rune plugin. Awake binds its settings, registers one set of item texts under
 * both Polish and English, applies the Harmony patches and attaches the caster and decay
 * components. Building the item and the zone prefab waits for Jotunn's vanilla-prefabs event, and
 * the handler unsubscribes itself on first run. The static config entries and the helpers
 * RadiusFor, PoolCap and SoundGain expose the tuned values to other code, and each helper falls
 * back to a fixed default while an entry is still null. A one-off migration copies an orphaned old
 * idle-cost key into its new key, but only while the new key is still zero.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfIngwaz
{
    /// <summary>
    /// Jotunn refuses clients that lack the mod or differ in version up to the minor part, and
    /// synchronizes admin-only config entries under every condition.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class RuneOfIngwazPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "telnoza.runeofingwaz", PluginName = "Rune of Ingwaz", PluginVersion = "0.42.218";
        public const string ItemPrefabName = "RuneOfIngwaz", ItemToken = "$item_runeofingwaz";
        public const string ZonePrefabName = "RuneOfIngwaz_Zone", BaseItemPrefab = "SurtlingCore";
        /// <summary>
        /// Both are set in Awake and are static so the other rune classes can reach the plugin and
        /// its logger without a reference.
        /// </summary>
        internal static RuneOfIngwazPlugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Stays null until OnVanilla runs, and stays null if IngwazZone.CreatePrefab throws.
        /// </summary>
        internal static GameObject ZonePrefab;
        internal static ConfigEntry<float> PlaceEitr, PourPerSec, MaxPool, IdlePerSec, RepairEitr, RepairHealth, WheelStep,
            RadiusMin;
        /// <summary>
        /// Five slots, but Bind fills only indices 1 to 4; index 0 stays null, and RadiusFor never
        /// reads it because it clamps the level to 1..4.
        /// </summary>
        internal static ConfigEntry<float>[] RadiusL = new ConfigEntry<float>[5];
        internal static ConfigEntry<bool> SoundOn;
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<int> MaxZones;
        CustomItem _item;
        Harmony _harmony;

        void Awake()
        {
            Instance = this;
            Log = Logger;
            // Bind runs first so the static entries are non-null from here on; the helpers still
            // fall back to defaults if they are called before this.
            Bind();
            // OnVanilla removes itself from this event, so the item and the zone prefab are built
            // at most once.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
            var loc = LocalizationManager.Instance.GetLocalization();
            var t = new System.Collections.Generic.Dictionary<string, string>
            {
                {
                    "item_runeofingwaz", "Runa Domu (Ingwaz)"
                },
                {
                    "item_runeofingwaz_desc",
                    "Ingwaz – dom. Przytrzymaj lewy przycisk myszy i puść, aby postawić znak na dowolnej powierzchni. W zasięgu działa jak warsztat, samo łata budowlę, dom nie spada bez belek, ciosy w konstrukcję są o połowę słabsze, a kawałki ze zwykłego drewna albo kamienia nic nie kosztują (płaci pula, bez zwrotu przy rozbiórce, powoli niszczeją). Każda funkcja płaci z puli; gdy jej brakuje, na końcu gaśnie podtrzymanie. E dolewa eitr. Kółko myszy ustawia wielkość. Prawy przycisk myszy na znaku przez 1,5 sekundy zdejmuje go, także przy innej runie."
                }
            };
            loc.AddTranslation("Polish", t);
            // English gets a new dictionary copied from t, so the two registrations do not share
            // one instance.
            loc.AddTranslation("English", new System.Collections.Generic.Dictionary<string, string>(t));
            _harmony = new Harmony(PluginGUID);
            IngwazBuild.TryApply(_harmony);
            IngwazWheelBlock.TryApply(_harmony);
            // The components live on the plugin's own GameObject and share its lifetime.
            gameObject.AddComponent<IngwazCaster>();
            gameObject.AddComponent<IngwazDecay>();
            Log.LogInfo($"Rune of Ingwaz {PluginVersion} załadowany.");
        }

        void Bind()
        {
            // def[0] is unused because the loop starts at level 1; levels 1 to 4 default to 8, 14,
            // 20 and 28 m, each limited to 4–48 m.
            float[] def = { 0f, 8f, 14f, 20f, 28f };
            for (int l = 1; l <= 4; l++)
                RadiusL[l] = Config.Bind("1 - Ingwaz (dom)", "PromienMetryV1Poziom" + l, def[l],
                    new ConfigDescription($"Największy zasięg Ingwaz na poziomie {l}.", new AcceptableValueRange<float>(4f, 48f)));
            PlaceEitr = Config.Bind("1 - Ingwaz (dom)", "KosztPostawieniaEitrV1", 40f,
                new ConfigDescription("Eitr zabierany przy postawieniu. Wchodzi do znaku.", new AcceptableValueRange<float>(0f, 200f)));
            PourPerSec = Config.Bind("1 - Ingwaz (dom)", "WlewEitrNaSekundeV1", 20f,
                new ConfigDescription("Ile eitru na sekundę przelewa E do znaku.", new AcceptableValueRange<float>(1f, 80f)));
            MaxPool = Config.Bind("1 - Ingwaz (dom)", "PulaMaksEitrV1", 300f,
                new ConfigDescription("Ile eitru mieści znak.", new AcceptableValueRange<float>(40f, 800f)));
            IdlePerSec = Config.Bind("1 - Ingwaz (dom)", "ZuzycieSpoczynkuEitrNaSekundeV2", 0f,
                new ConfigDescription("0.40.603: ile eitru/Y na sekundę znak bierze za komfort, gdy gracz stoi w zasięgu (domyślnie 0 – komfort bez opłaty; do 0.40.602 klucz V1 = 0,35).", new AcceptableValueRange<float>(0f, 5f)));
            // This must follow the IdlePerSec bind, because the migration reads its Definition and
            // Value and returns early while the entry is null.
            MigrateIdle603();
            RepairEitr = Config.Bind("1 - Ingwaz (dom)", "NaprawaEitrZaKawałekV1", 1f,
                new ConfigDescription("Eitr za pełny krok łatania (NaprawaZdrowiaNaSekundeV1 wytrzymałości); od 0.40.603 płacone proporcjonalnie do naprawionej wytrzymałości.", new AcceptableValueRange<float>(0f, 20f)));
            RepairHealth = Config.Bind("1 - Ingwaz (dom)", "NaprawaZdrowiaNaSekundeV1", 25f,
                new ConfigDescription("Ile wytrzymałości kawałka wraca na sekundę łatania.", new AcceptableValueRange<float>(1f, 200f)));
            WheelStep = Config.Bind("1 - Ingwaz (dom)", "KrokKolkaMetryV1", 2f,
                new ConfigDescription("O ile metrów kółko zmienia zasięg.", new AcceptableValueRange<float>(0.5f, 6f)));
            SoundOn = Config.Bind("1 - Ingwaz (dom)", "DzwiekiV1", true,
                new ConfigDescription("0.36.29: ciepły stuk drewna przy ładowaniu, postawieniu, staniu i zdjęciu znaku."));
            SoundVolume = Config.Bind("1 - Ingwaz (dom)", "GlosnoscV1", 0.5f,
                new ConfigDescription("Jak głośno gra Ingwaz.", new AcceptableValueRange<float>(0f, 1f)));
            RadiusMin = Config.Bind("1 - Ingwaz (dom)", "PromienMinimalnyMetryV1", 6f,
                new ConfigDescription("Najmniejszy zasięg z kółka.", new AcceptableValueRange<float>(3f, 16f)));
            // The default comes from MagiaObjectLimits for the Ingwaz rune, and the accepted range
            // is 1 to 6 signs.
            MaxZones = Config.Bind("1 - Ingwaz (dom)", "MaksZnakowV1", MagiaObjectLimits.Default(MagiaRuneId.Ingwaz),
                new ConfigDescription("Ile własnych znaków Ingwaz może stać naraz.", new AcceptableValueRange<int>(1, 6)));
        }

        /// <summary>
        /// Returns 0 when sound is switched off. Otherwise it returns the volume clamped to 0..1,
        /// or 0.5 while the volume entry is unbound.
        /// </summary>
        internal static float SoundGain()
        {
            if (SoundOn != null && !SoundOn.Value)
                return 0f;
            return SoundVolume != null ? UnityEngine.Mathf.Clamp01(SoundVolume.Value) : 0.5f;
        }

        /// <summary>
        /// Clamps the level first, so level 0 reads slot 1 and level 7 reads slot 4. The configured
        /// radius (8 if unbound) passes through MagiaHandLimits.PillarR and is then scaled by the
        /// belt multiplier.
        /// </summary>
        internal static float RadiusFor(int level)
        {
            int l = UnityEngine.Mathf.Clamp(level, 1, 4);
            float r = MagiaHandLimits.PillarR(MagiaRuneId.Ingwaz, l,
                RadiusL[l] != null ? RadiusL[l].Value : 8f);
            try
            {
                r *= MagiaBeltPas684.IngwazRadiusMul();
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Ingwaz.RadiusPas", ex);
            }

            return r;
        }

        // 0.40.603: stara wartość 0,35 zostaje w osieroconym V1, gdy nie było jeszcze wpisanego V2.
        void MigrateIdle603()
        {
            // BepInEx keeps keys found in the file but never bound in OrphanedEntries, which is
            // not public, so it is read by reflection; if it is missing, the migration does
            // nothing.
            try
            {
                var prop = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");
                var dict = prop != null
                    ? prop.GetValue(Config, null) as System.Collections.Generic.Dictionary<ConfigDefinition, string>
                    : null;
                if (dict == null || IdlePerSec == null)
                    return;
                var oldDef = new ConfigDefinition(IdlePerSec.Definition.Section, "ZuzycieSpoczynkuEitrNaSekundeV1");
                // Returns without saving when the old key is absent, so once the key is removed
                // and saved, later starts do nothing here.
                if (!dict.TryGetValue(oldDef, out var raw))
                    return;
                // The old key is removed even if its text fails to parse, so a bad value does not
                // block the migration on every start.
                dict.Remove(oldDef);
                // Parsing uses the invariant culture so a dot decimal separator is read the same
                // on any locale. The new value is replaced only while it is still about zero, so a
                // value the user set under the new key wins.
                if (float.TryParse(raw, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float old) &&
                    UnityEngine.Mathf.Approximately(IdlePerSec.Value, 0f))
                    IdlePerSec.Value = IngwazFlowRules.IdleMigrate(old);
                // Writes the file so the removed old key and any migrated value persist.
                Config.Save();
                Log.LogInfo($"0.40.603: Ingwaz – ZuzycieSpoczynkuEitrNaSekundeV1 = {raw} → ZuzycieSpoczynkuEitrNaSekundeV2 = {IdlePerSec.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}");
            }
            catch (Exception ex)
            {
                MagiaLog.Site("RuneOfIngwaz.MigrateIdle603", ex);
            }
        }

        /// <summary>
        /// MaxPool (300 if unbound) passes through MagiaHandLimits.PillarPool and is then scaled by
        /// the belt pool multiplier; if that multiplier throws, the cap is returned unscaled.
        /// </summary>
        internal static float PoolCap()
        {
            float cap = MagiaHandLimits.PillarPool(MagiaRuneId.Ingwaz, MaxPool != null ? MaxPool.Value : 300f);
            try
            {
                cap *= MagiaBeltPas684.IngwazPoolMul();
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Ingwaz.PoolPas", ex);
            }

            return cap;
        }

        void OnVanilla()
        {
            // Unsubscribing first keeps a repeated event from registering the item twice.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            try
            {
                CreateItem();
            }
            catch (Exception e)
            {
                Log.LogError("Przedmiot Ingwaz: " + e);
            }

            // Each step has its own try, so a failed item registration does not stop the zone
            // prefab from being built, or the other way round.
            try
            {
                ZonePrefab = IngwazZone.CreatePrefab();
            }
            catch (Exception e)
            {
                Log.LogError("Znak Ingwaz: " + e);
            }
        }

        void CreateItem()
        {
            var cfg = new ItemConfig
            {
                Name = ItemToken,
                Description = "$item_runeofingwaz_desc",
                CraftingStation = "piece_workbench",
                MinStationLevel = 1,
                Requirements = new[]
                {
                    new RequirementConfig("Wood", 10, 4, true),
                    new RequirementConfig("GreydwarfEye", 2, 1, true)
                },
                Amount = 1,
                Weight = 0.4f,
                StackSize = 1
            };
            // The item is cloned from the SurtlingCore prefab, and the shared data below overrides
            // its type, stacking, durability and teleport rules.
            _item = new CustomItem(ItemPrefabName, BaseItemPrefab, cfg);
            var sh = _item.ItemDrop.m_itemData.m_shared;
            sh.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            // Four quality levels, the same range RadiusFor clamps levels to.
            sh.m_maxQuality = 4;
            sh.m_maxStackSize = 1;
            sh.m_useDurability = false;
            sh.m_teleportable = true;
            SharedRuneItemSetup.HardenAsPermanentTool(sh);
            ItemManager.Instance.AddItem(_item);
            SharedRuneItemSetup.HardenAsPermanentTool(_item.ItemDrop.m_itemData.m_shared);
            Log.LogInfo("Dodano przedmiot RuneOfIngwaz.");
        }
    }
}
