/*
 * Registers a craftable rune item that is cloned from a base prefab, binds the balance settings
 * for levels 1 to 4, and exposes static getters that turn those settings into drain, radius,
 * target count, eitr cost, cooldown and heal share. Awake binds config and adds localizations. It
 * hooks vanilla prefab availability and config synchronization, applies the Harmony patches
 * through their TryApply helpers, and attaches a RuneCaster component. When vanilla prefabs
 * arrive, the item is built, its visuals are swapped, and its recipe is rebuilt from the per-level
 * recipe strings. The recipe is rebuilt again on server sync, on each recipe setting change and
 * after items are registered. The getters fall back to fixed defaults while their entries are
 * null, and they wrap the MagiaBelt modifiers in try/catch, so a failing modifier is logged and
 * the base value is kept.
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
using Object = UnityEngine.Object;

namespace RuneOfNaudiz
{
    /// <summary>
    /// Jotunn is a hard dependency; clients must run this mod with a matching minor version, and
    /// admin-only entries are always enforced from the server.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class RuneOfNaudizPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also serves as the Harmony instance id in Awake, so every patch applied here
        /// shares that id.
        /// </summary>
        public const string PluginGUID = "telnoza.runeofnaudiz";
        public const string PluginName = "Rune of Naudiz";
        public const string PluginVersion = "0.42.218";
        /// <summary>
        /// ItemPrefabName names the cloned prefab and is also matched against the drop prefab name
        /// in IsRune.
        /// </summary>
        public const string ItemPrefabName = "RuneOfNaudiz";
        /// <summary>
        /// ItemToken is the shared item name; without its leading "$" it is the key registered in
        /// AddLocalizations.
        /// </summary>
        public const string ItemToken = "$item_runeofnaudiz";
        public const string BaseItemPrefab = "SurtlingCore";

        /// <summary>
        /// Instance is assigned in Awake, so it is null until the plugin has loaded.
        /// </summary>
        internal static RuneOfNaudizPlugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// Each per-level array has MaxLevel + 1 slots so the index equals the level; slot 0 is
        /// never bound and stays null.
        /// </summary>
        public const int MaxLevel = 4;

        // ----- 0.36.96: wielu celów i kara za wielu celów -----
        internal static ConfigEntry<float> EitrPerExtraTarget;
        // ----- poziomy per-poziom -----
        internal static ConfigEntry<float>[] DrainL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] MaxRadiusL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<int>[] MaxTargetsL = new ConfigEntry<int>[MaxLevel + 1];
        internal static ConfigEntry<string>[] RecipeL = new ConfigEntry<string>[MaxLevel + 1];
        // ----- rozszerzanie sfery -----
        internal static ConfigEntry<float> StartRadius;
        internal static ConfigEntry<float> GrowPerSec;
        internal static ConfigEntry<float> EitrBase;
        internal static ConfigEntry<float> EitrPerMeter;
        internal static ConfigEntry<float> FlowMul;
        internal static ConfigEntry<float> MinStartEitr;
        internal static ConfigEntry<float> Cooldown;

        // ----- Przepis (server sync) -----
        internal static ConfigEntry<string> RecipeStation;
        internal static ConfigEntry<int> RecipeStationLevel;

        // ----- UI / dźwięk -----
        internal static ConfigEntry<bool> SoundEnabled;
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<bool> UseGameSounds;
        internal static ConfigEntry<KeyCode> AltKey;
        internal static ConfigEntry<float> HandScale;
        internal static ConfigEntry<bool> ShowChargeBar;

        /// <summary>
        /// Stays null until RegisterItem runs, and ApplyRecipeFromConfig returns early while it is
        /// null.
        /// </summary>
        private CustomItem _customItem;
        private Harmony _harmony;

        /// <summary>
        /// Returns 1 when called before BindConfig has run.
        /// </summary>
        public static float FlowMulValue()
        {
            return FlowMul == null ? 1f : FlowMul.Value;
        }

        /// <summary>
        /// BindConfig must run first, because the sync handler and every getter read the entries it
        /// creates.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            BindConfig();
            // The pull settings bind into this same config file.
            RuneOfNaudiz.NaudizPullCfg.Bind(Config);
            // The handler unsubscribes itself on first call, so item registration happens only
            // once.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
            // After the server pushes its values, the recipe is rebuilt; before the item exists,
            // that call changes nothing.
            SynchronizationManager.OnConfigurationSynchronized += (s, e) =>
            {
                Log.LogInfo("Konfiguracja zsynchronizowana z serwerem – aktualizuję przepis.");
                ApplyRecipeFromConfig();
            };
            AddLocalizations();
            _harmony = new Harmony(PluginGUID);
            TooltipPatch.TryApply(_harmony);
            RuneOfNaudiz.ControlsPatch.TryApply(_harmony); // 0.39.1: sekcja Naudiz w opisie klawiszy.
            MagiaRuniczna.RequirementPatch.TryApply(_harmony);
            NaudizSync.TryApply(_harmony);
            NaudizWheelBlock.TryApply(_harmony);
            // RuneCaster lives on the plugin's own GameObject, so it exists for as long as the
            // plugin does.
            gameObject.AddComponent<RuneCaster>();
            Log.LogInfo(PluginName + " " + PluginVersion + " załadowany (kradzież życia, sfera rośnie z E, 15% zdrowia na koniec).");
        }

        // ---------------------------------------------------------------
        // config
        // ---------------------------------------------------------------
        private static ConfigDescription Admin(string desc, AcceptableValueBase range = null)
        {
            // Every balance and recipe entry goes through here and is flagged admin-only, with the
            // optional range attached for validation.
            return new ConfigDescription(desc, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        private void BindConfig()
        {
            // Slot 0 of each defaults array is a placeholder so that drainDef[i] lines up with
            // level i.
            float[] drainDef = new float[] { 0f, 4f, 6f, 9f, 12f };
            // The default handed to Bind comes from MrSpec.Level, which receives the key, the
            // level and the local default; the bound values are limited to 0.5–50.
            for (int i = 1; i <= MaxLevel; i++)
                DrainL[i] = Config.Bind("1 - Naudiz (kradzież życia)", "KradziezZyciaNaSekundeV2Poziom" + i,
                    MagiaRuniczna.Core.MrSpec.Level("naudiz.staly", i, drainDef[i]),
                    Admin("Ile zdrowia na sekundę traci każdy wróg w sferze (poziom " + i + ").",
                        new AcceptableValueRange<float>(0.5f, 50f)));
            float[] maxRadiusDef = new float[] { 0f, 4f, 6f, 8f, 10f };
            for (int i = 1; i <= MaxLevel; i++)
                MaxRadiusL[i] = Config.Bind("1 - Naudiz (kradzież życia)", "NajwiekszyPromienMetryV1Poziom" + i,
                    maxRadiusDef[i],
                    Admin("Największy promień sfery po rozszerzaniu klawiszem E (poziom " + i + ").", new AcceptableValueRange<float>(2f, 30f)));
            // The per-level target counts are limited to 1–20 at bind time, before any bonus added
            // in MaxTargetsFor.
            int[] maxTargetsDef = new int[] { 0, 4, 6, 8, 8 };
            for (int i = 1; i <= MaxLevel; i++)
                MaxTargetsL[i] = Config.Bind("1 - Naudiz (kradzież życia)", "NajwiecejCelowV1Poziom" + i,
                    maxTargetsDef[i],
                    Admin("0.36.96: ilu najbliższych wrogów sfera wysysa naraz (poziom " + i + ").", new AcceptableValueRange<int>(1, 20)));
            EitrPerExtraTarget = Config.Bind("1 - Naudiz (kradzież życia)", "EitrZaKazdyKolejnyCelNaSekundeV1", 0.3f,
                Admin("0.36.96: dodatkowy eitr na sekundę za każdego wysysanego wroga ponad pierwszego.", new AcceptableValueRange<float>(0f, 5f)));
            StartRadius = Config.Bind("1 - Naudiz (kradzież życia)", "PromienStartowyMetryV1", 2.5f,
                Admin("Promień sfery na początku zaklęcia.", new AcceptableValueRange<float>(1f, 10f)));
            GrowPerSec = Config.Bind("1 - Naudiz (kradzież życia)", "RozszerzanieMetryNaSekundeV1", 1.5f,
                Admin("O ile metrów na sekundę rośnie sfera, gdy trzymasz E. Sfera nigdy się nie zmniejsza.",
                    new AcceptableValueRange<float>(0.2f, 10f)));
            EitrBase = Config.Bind("1 - Naudiz (kradzież życia)", "EitrNaSekundeBazowyV1", 2f,
                Admin("Koszt eitru na sekundę przy promieniu startowym.", new AcceptableValueRange<float>(0f, 50f)));
            EitrPerMeter = Config.Bind("1 - Naudiz (kradzież życia)", "EitrNaSekundeZaMetrV1", 1f,
                Admin("Dodatkowy koszt eitru na sekundę za każdy metr promienia ponad startowy.", new AcceptableValueRange<float>(0f, 20f)));
            FlowMul = Config.Bind("1 - Naudiz (kradzież życia)", "ObciazeniePrzeplywuMnoznikV1", 1f,
                Admin("0.42.145: mnożnik obciążenia przepływu przez sferę Naudiz (1 = jak dawniej; obciążenie rośnie z czasem trzymania – 0.42.146).",
                    new AcceptableValueRange<float>(1f, 10f)));
            MinStartEitr = Config.Bind("1 - Naudiz (kradzież życia)", "MinimalnyEitrStartuV1", 5f,
                Admin("Ile eitru trzeba mieć, aby zacząć zaklęcie.", new AcceptableValueRange<float>(0f, 100f)));
            Cooldown = Config.Bind("1 - Naudiz (kradzież życia)", "OdnowienieSekundyV1", 1f,
                Admin("Odnowienie po zakończeniu zaklęcia (sekundy).", new AcceptableValueRange<float>(0f, 30f)));
            // The station is stored by name and is resolved to an internal name only when the
            // recipe is applied.
            RecipeStation = Config.Bind("2 - Przepis (synchronizowane z serwera)", "Stacja", "piece_workbench", Admin("Stacja craft."));
            RecipeStationLevel = Config.Bind("2 - Przepis (synchronizowane z serwera)", "PoziomStacjiBazowy", 1, Admin("Poziom stacji L1.", new AcceptableValueRange<int>(1, 10)));
            // Each default recipe uses "Item:amount" pairs separated by commas, and slot 0 is
            // empty because there is no level 0.
            string[] recipeDef = new string[] { "", "Resin:6,BoneFragments:6,GreydwarfEye:3", "Iron:3,Bloodbag:4,Guck:2", "Silver:3,WolfFang:4,Bloodbag:4", "BlackMetal:3,Eitr:3,Bloodbag:6" };
            for (int i = 1; i <= MaxLevel; i++)
            {
                RecipeL[i] = Config.Bind("2 - Przepis (synchronizowane z serwera)", "PrzepisV1Poziom" + i, recipeDef[i], Admin("Przepis L" + i + " (Item:ile)."));
                // Editing any level's recipe string rebuilds the whole recipe immediately.
                RecipeL[i].SettingChanged += (s, e) => ApplyRecipeFromConfig();
            }
            // The UI and sound entries use plain descriptions without the admin flag, so each
            // client keeps its own values.
            ShowChargeBar = Config.Bind("3 - UI / dźwięk (lokalne)", "PokazPierascienLadowania", true,
                "Pierścień przy celowniku (promień, eitr na sekundę).");
            SoundEnabled = Config.Bind("3 - UI / dźwięk (lokalne)", "Dzwieki", true, "Dźwięki zaklęcia.");
            SoundVolume = Config.Bind("3 - UI / dźwięk (lokalne)", "Glosnosc", 0.55f, new ConfigDescription("Głośność.", new AcceptableValueRange<float>(0f, 1.5f)));
            UseGameSounds = Config.Bind("3 - UI / dźwięk (lokalne)", "UzywajDzwiekowGry", true, "Preferuj vanilla clipy magiczne.");
            AltKey = Config.Bind("3 - UI / dźwięk (lokalne)", "KlawiszAlternatywny", KeyCode.None, "Dodatkowy klawisz zaklęcia (obok LPM).");
            HandScale = Config.Bind("3 - UI / dźwięk (lokalne)", "SkalaWDloni", 1f, new ConfigDescription("Skala modelu w dłoni.", new AcceptableValueRange<float>(0.05f, 3f)));
        }

        // ---------------------------------------------------------------
        // stat helpers
        // ---------------------------------------------------------------
        public static int ClampLevel(int q)
        {
            // The level is first forced into 1..MaxLevel (0 → 1, 7 → 4) and then handed to
            // MagiaEnergyLevel.Clamp, which determines the final value.
            return MagiaRuniczna.MagiaEnergyLevel.Clamp(q < 1 ? 1 : q > MaxLevel ? MaxLevel : q, MaxLevel); // 0.42.99
        }

        /// <summary>
        /// The scaling rule is looked up lazily on the first DrainTotal call and then reused.
        /// </summary>
        private static MagiaRuniczna.Core.MrScaleRule s_rule;

        /// <summary>
        /// Combines the shared rule, the clamped level, the per-level drain, the target's max
        /// health and the boss flag through MrDamage.Total.
        /// </summary>
        public static float DrainTotal(int level, float maxHp, bool boss)
        {
            return MagiaRuniczna.Core.MrDamage.Total(s_rule ?? (s_rule = MagiaRuniczna.Core.MrDamage.Rule("naudiz")),
                ClampLevel(level), DrainFor(level), maxHp, boss);
        }

        /// <summary>
        /// The configured drain is floored at 0.1, or defaults to 4 when unbound, and is then
        /// scaled by NaudizDrainMul. For example, level 2 at 6 with a multiplier of 1.5 gives 9. If
        /// the multiplier throws, the unscaled value is returned.
        /// </summary>
        public static float DrainFor(int level)
        {
            float baseDrain = DrainL[ClampLevel(level)] != null ? Mathf.Max(0.1f, DrainL[ClampLevel(level)].Value) : 4f;
            try { baseDrain *= MagiaRuniczna.MagiaBeltPas684.NaudizDrainMul(); } catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("Naudiz.DrainPas", ex); }
            return baseDrain;
        }

        // 0.36.96: ilu celów jednocześnie wysysa sfera Naudiz.
        public static int MaxTargetsFor(int level)
        {
            // The local def array repeats the bind defaults and is read only when the entry is
            // null.
            ConfigEntry<int> e = MaxTargetsL[ClampLevel(level)];
            int[] def = new int[] { 0, 4, 6, 8, 8 };
            // The value is floored at 1 and then raised by NaudizTargetsAdd, so the result can
            // exceed the bind range. For example, level 3 at 8 plus 2 gives 10.
            int result = e != null ? Mathf.Max(1, e.Value) : def[ClampLevel(level)];
            try { result += MagiaRuniczna.MagiaBeltNM.NaudizTargetsAdd(); } catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("Naudiz.TargetsPas", ex); }
            return result;
        }

        public static float EitrPerExtraTargetValue()
        {
            // Negative values are treated as 0; the default is 0.3 when unbound.
            return EitrPerExtraTarget == null ? 0.3f : Mathf.Max(0f, EitrPerExtraTarget.Value);
        }

        public static float StartRadiusValue()
        {
            // The start radius is never below 1 metre, and MaxRadiusFor and EitrPerSecFor both
            // build on it.
            return StartRadius == null ? 2.5f : Mathf.Max(1f, StartRadius.Value);
        }

        /// <summary>
        /// The level maximum is raised to at least the start radius, and the bonus is added
        /// afterwards. For example, a maximum of 4 with a start of 5 becomes 5, and a bonus of 1
        /// then gives 6.
        /// </summary>
        public static float MaxRadiusFor(int level)
        {
            float result = MaxRadiusL[ClampLevel(level)] != null ? MaxRadiusL[ClampLevel(level)].Value : 10f;
            result = Mathf.Max(StartRadiusValue(), result);
            try { result += MagiaRuniczna.MagiaBeltPas684.NaudizRadiusBonus(); } catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("Naudiz.RadiusPas", ex); }
            return result;
        }

        public static float GrowPerSecValue()
        {
            // The growth rate is floored at 0.1 m/s before the multiplier, so the sphere cannot
            // stall through config alone.
            float gps = GrowPerSec != null ? Mathf.Max(0.1f, GrowPerSec.Value) : 1.5f;
            try { gps *= MagiaRuniczna.MagiaBeltNM.NaudizGrowMul(); } catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("Naudiz.GrowPas", ex); }
            return gps;
        }

        /// <summary>
        /// Cost is the base plus the per-metre rate times the metres beyond the start radius. With
        /// defaults, a 6 m radius costs 2 + 1 × (6 − 2.5) = 5.5 per second; any radius at or below
        /// the start costs just the base.
        /// </summary>
        public static float EitrPerSecFor(float radius)
        {
            float b = EitrBase != null ? Mathf.Max(0f, EitrBase.Value) : 2f;
            float m = EitrPerMeter != null ? Mathf.Max(0f, EitrPerMeter.Value) : 1f;
            return b + m * Mathf.Max(0f, radius - StartRadiusValue());
        }

        public static float MinStartEitrValue()
        {
            // Negative values are treated as 0, so a start threshold of 0 lets casting begin with
            // no eitr.
            return MinStartEitr == null ? 5f : Mathf.Max(0f, MinStartEitr.Value);
        }

        public static float CooldownValue()
        {
            // Negative values are treated as 0; the default is 1 second when unbound.
            return Cooldown == null ? 1f : Mathf.Max(0f, Cooldown.Value);
        }

        public static float HealShare()
        {
            // The share starts at 0.15 and NaudizHealShareOf returns the adjusted value; if that
            // call throws, 0.15 is kept.
            float healShare = 0.15f;
            try { healShare = MagiaRuniczna.MagiaBeltPas684.NaudizHealShareOf(healShare); } catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("Naudiz.HealPas", ex); }
            return healShare;
        }

        public static float GlyphHeight() { return 2.15f; }

        // ---------------------------------------------------------------
        public static bool IsRune(ItemDrop.ItemData item)
        {
            // The book check runs before any null check on the item. After it, a match on the
            // exact token, a token substring or the drop prefab name counts, all compared
            // case-insensitively.
            if (MagiaRuniczna.MagiaBookAccess.IsBookActingAs(MagiaRuniczna.MagiaRuneId.Naudiz, item)) return true; // 0.42.73
            // An item without shared data is not a rune.
            if (item?.m_shared == null) return false;
            string n = item.m_shared.m_name ?? "";
            if (string.Equals(n, ItemToken, StringComparison.OrdinalIgnoreCase)) return true;
            // A substring match also accepts names that only contain the lowercase token text.
            if (n.IndexOf("runeofnaudiz", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            try
            {
                // Errors while reading the drop prefab are logged and count as no match.
                GameObject drop = item.m_dropPrefab;
                if (drop != null && string.Equals(drop.name, ItemPrefabName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("Plugin.IsRune#1", ex); }
            return false;
        }

        // ---------------------------------------------------------------
        private void OnVanillaPrefabsAvailable()
        {
            // Unsubscribing first keeps a repeated event from cloning the item a second time.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            // Each registration step is wrapped separately, so a failed item setup does not block
            // registration of the slow effect.
            try { RegisterItem(); }
            catch (Exception ex) { Log.LogError("Rejestracja Naudiz: " + ex); }
            try { SE_NaudizSlow.Register(); }          // 0.17.62 spowolnienie
            catch (Exception ex) { Log.LogError("Spowolnienie Naudiz: " + ex); }
        }

        private void RegisterItem()
        {
            // The station and level set here are replaced by ApplyRecipeFromConfig at the end of
            // this method.
            ItemConfig cfg = new ItemConfig
            {
                Name = ItemToken,
                Description = "$item_runeofnaudiz_desc",
                CraftingStation = CraftingStations.Workbench,
                MinStationLevel = 1,
                Amount = 1
            };
            _customItem = new CustomItem(ItemPrefabName, BaseItemPrefab, cfg);
            GameObject prefab = _customItem.ItemPrefab;
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = ItemToken;
            shared.m_description = "$item_runeofnaudiz_desc";
            // Maximum quality 4 matches MaxLevel; the item stacks to one and starts at full
            // durability.
            shared.m_maxQuality = 4; shared.m_maxStackSize = 1; shared.m_weight = 0.5f;
            shared.m_maxDurability = 100f; shared.m_useDurability = true;
            _customItem.ItemDrop.m_autoDestroy = false;
            _customItem.ItemDrop.m_itemData.m_durability = shared.m_maxDurability;
            shared.m_value = 0; shared.m_teleportable = true; shared.m_questItem = false;
            // The hardening is applied before registration, right after AddItem, and again once
            // items are registered.
            MagiaRuniczna.SharedRuneItemSetup.HardenAsPermanentTool(shared);
            Sprite icon = LoadIcon();
            // Four identical icons fill every variant slot. ApplyQualityIcons may then replace
            // them, and if it fails only a warning is logged.
            if (icon != null) { shared.m_icons = new Sprite[] { icon, icon, icon, icon }; shared.m_variants = 4; }
            try { MagiaRuniczna.SharedRuneItemSetup.ApplyQualityIcons(shared, RuneVisual.GlyphTexture(), RuneVisual.GlyphColor); }
            catch (Exception ex) { Log.LogWarning("Ikony jakości pominięte: " + ex.Message); }
            ItemManager.Instance.AddItem(_customItem);
            MagiaRuniczna.SharedRuneItemSetup.HardenAsPermanentTool(_customItem.ItemDrop.m_itemData.m_shared);
            // Once items are registered, the item's shared data is hardened again and the recipe
            // is rebuilt; the null-conditional chain tolerates a missing item.
            ItemManager.OnItemsRegistered += delegate
            {
                try { MagiaRuniczna.SharedRuneItemSetup.HardenAsPermanentTool(_customItem?.ItemDrop?.m_itemData?.m_shared); }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("Plugin.RegisterItem#1", ex); }
                ApplyRecipeFromConfig();
            };
            // The hand child must exist before ReplaceGroundVisual runs, because that method
            // spares only renderers under "attach".
            AddHandAttach(prefab);
            ReplaceGroundVisual(prefab);
            // _customItem is set by now, so this call actually writes the recipe.
            ApplyRecipeFromConfig();
            Log.LogInfo("Dodano przedmiot RuneOfNaudiz.");
        }

        private static void AddHandAttach(GameObject prefab)
        {
            // DestroyImmediate removes the cloned "attach" child at once, so the Find calls here
            // and in ReplaceGroundVisual see only the new one.
            Transform old = prefab.transform.Find("attach");
            if (old != null) Object.DestroyImmediate(old.gameObject);
            GameObject rune = new GameObject("attach");
            rune.transform.SetParent(prefab.transform, false);
            // The child starts inactive. Its scale is read from HandScale only at build time, so
            // later changes to HandScale do not touch the prefab.
            rune.SetActive(false);
            RuneVisual.BuildItem(rune.transform, 0.32f, "HandItem", 1);
            rune.transform.localScale = Vector3.one * Mathf.Clamp(HandScale.Value, 0.05f, 3f);
        }

        private static void ReplaceGroundVisual(GameObject prefab)
        {
            Transform attach = prefab.transform.Find("attach");
            // Inactive children are included. Every renderer, particle system and light outside
            // "attach" is turned off, and the new ground visual is added afterwards so it stays
            // visible.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                bool keep = attach != null && r.transform.IsChildOf(attach);
                if (!keep) r.enabled = false;
            }
            foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                bool keep = attach != null && ps.transform.IsChildOf(attach);
                if (!keep) ps.gameObject.SetActive(false);
            }
            foreach (Light l in prefab.GetComponentsInChildren<Light>(true))
            {
                bool keep = attach != null && l.transform.IsChildOf(attach);
                if (!keep) l.enabled = false;
            }
            RuneVisual.BuildItem(prefab.transform, 0.22f, "GroundItem", 1);
        }

        // ---------------------------------------------------------------
        // recipe
        // ---------------------------------------------------------------
        private Dictionary<string, int[]> BuildAmountTable()
        {
            // The table maps each ingredient name, compared case-insensitively, to a row indexed
            // by level.
            Dictionary<string, int[]> table = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            for (int level = 1; level <= MaxLevel; level++)
            {
                string raw = RecipeL[level].Value ?? "";
                // Parts are split on commas or semicolons. A part without a colon, or with a
                // non-numeric, zero or negative amount, is skipped, and a repeated item in one
                // level keeps the last amount. For example, level 2 "Iron:3,Bloodbag:4" sets
                // Iron[2] = 3 and Bloodbag[2] = 4.
                foreach (string part in raw.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] kv = part.Trim().Split(new char[] { ':' });
                    if (kv.Length < 2) continue;
                    string item = kv[0].Trim();
                    int amount;
                    if (!int.TryParse(kv[1].Trim(), out amount) || amount <= 0) continue;
                    int[] row;
                    if (!table.TryGetValue(item, out row)) { row = new int[MaxLevel + 1]; table[item] = row; }
                    row[level] = amount;
                }
            }
            return table;
        }

        /// <summary>
        /// Returns the first positive amount from level 2 upward, or 0 if there is none. With the
        /// default recipes, Bloodbag [0,0,4,4,6] gives 4 and Resin [0,6,0,0,0] gives 0.
        /// </summary>
        private static int FallbackPerLevel(int[] row)
        {
            for (int l = 2; l <= MaxLevel; l++) if (row[l] > 0) return row[l];
            return 0;
        }

        /// <summary>
        /// Replaces the requirement list wholesale on every call. The base amount is the level-1
        /// value, so an ingredient that first appears at a higher level gets a base of 0.
        /// Exceptions are logged as warnings.
        /// </summary>
        internal void ApplyRecipeFromConfig()
        {
            try
            {
                Recipe recipe = _customItem?.Recipe?.Recipe;
                if (recipe == null) return;
                List<Piece.Requirement> reqs = new List<Piece.Requirement>();
                foreach (KeyValuePair<string, int[]> kv in BuildAmountTable())
                {
                    // Names that do not resolve to an ItemDrop prefab are logged and left out of
                    // the recipe.
                    GameObject itemPrefab = PrefabManager.Cache.GetPrefab<GameObject>(kv.Key);
                    ItemDrop id = itemPrefab ? itemPrefab.GetComponent<ItemDrop>() : null;
                    if (id == null) { Log.LogWarning("Nieznany składnik przepisu: " + kv.Key); continue; }
                    if (kv.Value.All(x => x <= 0)) continue;
                    Piece.Requirement r = new Piece.Requirement { m_resItem = id, m_amount = kv.Value[1], m_amountPerLevel = FallbackPerLevel(kv.Value), m_recover = true };
                    reqs.Add(r);
                    // When RequirementPatch is active, the exact amount for every level is
                    // registered alongside the requirement.
                    if (MagiaRuniczna.RequirementPatch.Active) { int[] pl = new int[MaxLevel + 1]; for (int l = 1; l <= MaxLevel; l++) pl[l] = kv.Value[l]; MagiaRuniczna.RequirementPatch.Register(r, pl); }
                }
                recipe.m_resources = reqs.ToArray();
                // An empty internal name removes the station requirement entirely.
                string stationName = CraftingStations.GetInternalName(RecipeStation.Value);
                if (string.IsNullOrEmpty(stationName)) { recipe.m_craftingStation = null; }
                else
                {
                    GameObject stationPrefab = PrefabManager.Cache.GetPrefab<GameObject>(stationName);
                    CraftingStation station = stationPrefab ? stationPrefab.GetComponent<CraftingStation>() : null;
                    // An unknown station name leaves the previous station in place and logs a
                    // warning.
                    if (station != null) recipe.m_craftingStation = station; else Log.LogWarning("Nieznana stacja: " + RecipeStation.Value);
                }
                recipe.m_minStationLevel = RecipeStationLevel.Value;
            }
            catch (Exception ex) { Log.LogWarning("Przepis: " + ex.Message); }
        }

        // ---------------------------------------------------------------
        // assets
        // ---------------------------------------------------------------
        private static Sprite LoadIcon()
        {
            try
            {
                // If the embedded resource is missing, null is returned and RegisterItem keeps the
                // base prefab's icons.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("RuneOfNaudiz.icon.png"))
                {
                    if (s == null) return null;
                    // The buffer is sized to the stream length and filled with a single Read call.
                    byte[] bytes = new byte[s.Length];
                    s.Read(bytes, 0, bytes.Length);
                    // The 2×2 texture is a starting size that LoadImage replaces with the decoded
                    // image's dimensions; mipmaps are enabled.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    tex.filterMode = FilterMode.Bilinear;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.anisoLevel = 4;
                    // LoadImage is looked up by reflection. If it is missing, or decoding returns
                    // false, no icon is produced.
                    MethodInfo loadImage = typeof(ImageConversion).GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(Texture2D), typeof(byte[]) }, null);
                    if (loadImage == null || !(bool)loadImage.Invoke(null, new object[] { tex, bytes })) return null;
                    tex.name = "RoN_icon";
                    // The sprite spans the whole texture with a centred pivot.
                    return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
            }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site("Plugin.L385", ex);
                return null;
            }
        }

        private void AddLocalizations()
        {
            // The keys omit the "$" that the item's shared name and description carry.
            Dictionary<string, string> t = new Dictionary<string, string>
            {
                { "item_runeofnaudiz", "Runa Potrzeby (" + MagiaRuniczna.MagiaRuneId.Naudiz + ")" },
                { "item_runeofnaudiz_desc",
                  "Naudiz – cierpienie i potrzeba. Przytrzymaj lewy przycisk myszy: runa ᚾ unosi się tuż przed tobą, nieco nad głową (kółkiem myszy odsuniesz ją najdalej na 12 metrów), a jej krwawa sfera wysysa życie z wrogów, których runa widzi (najwyżej 8 naraz) — ściany i skały ich zasłaniają, a pancerz nieco osłabia wysysanie. Przytrzymaj E, aby poszerzyć sferę — kosztuje więcej eitru i nie da się jej zmniejszyć (puść lewy przycisk myszy, aby zacząć od nowa). Po zakończeniu odzyskujesz 15% wyssanego zdrowia. Więź z Tiwaz: wrogowie w sferze zwalniają." },
                { "se_runeofnaudiz_slow", "Spowolnienie Naudiz" },
                { "se_runeofnaudiz_slow_tooltip", "Spowolnienie z więzi Naudiz+Tiwaz." }
            };
            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
            string lang = "Polish";
            // English receives a copy of the same strings, so both languages show identical text.
            loc.AddTranslation(ref lang, t);
            lang = "English";
            loc.AddTranslation(ref lang, new Dictionary<string, string>(t));
        }
    }
}
