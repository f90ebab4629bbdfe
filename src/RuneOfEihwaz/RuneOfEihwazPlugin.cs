/*
 * Registers the Eihwaz rune as a craftable, upgradable tool item and keeps its crafting recipe in
 * step with admin-synced config. Awake binds every setting, subscribes to the vanilla-prefab and
 * config-sync events, applies the Harmony patches and adds the RuneCaster component. Once vanilla
 * prefabs exist, the rune is cloned from a base prefab and reshaped into a permanent one-handed
 * tool with custom hand and ground models. The per-level getters turn a rune quality (1..4) and a
 * charge fraction (0..1) into durations, costs and bonuses. The recipe strings are parsed into one
 * ingredient table that feeds both the Jotunn item config and the live recipe.
 */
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

namespace RuneOfEihwaz
{
    /// <summary>
    /// The server syncs config to clients through the attributes here: a client must run the mod
    /// with a matching minor version, and admin-only settings are always enforced.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class RuneOfEihwazPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the BepInEx plugin id and as the Harmony instance id in Awake.
        /// </summary>
        public const string PluginGUID = "telnoza.runeofeihwaz";
        public const string PluginName = "Rune of Eihwaz";
        public const string PluginVersion = "0.42.218";

        /// <summary>
        /// The prefab name of the created item; IsRune also matches a dropped item whose prefab has
        /// this name, ignoring case.
        /// </summary>
        public const string ItemPrefabName = "RuneOfEihwaz";
        public const string ItemToken = "$item_runeofeihwaz";
        /// <summary>
        /// The vanilla prefab that CreateItem clones; its own renderers, particles and lights are
        /// switched off in ReplaceGroundVisual.
        /// </summary>
        public const string BaseItemPrefab = "SurtlingCore";

        /// <summary>
        /// Both are set at the start of Awake, so static code that logs through Log must run after
        /// Awake.
        /// </summary>
        internal static RuneOfEihwazPlugin Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// Stays null until CreateItem succeeds; ApplyRecipeFromConfig returns early while it (or
        /// its recipe) is missing.
        /// </summary>
        private CustomItem _customItem;
        private Harmony _harmony;

        // Indeksy poziomów 1..4 (0 nieużywane — ClampLevel gwarantuje 1..4).
        public const int MaxLevel = 4;
        /// <summary>
        /// Each per-level array has length MaxLevel + 1 and is filled only at indexes 1..4 by
        /// BindConfig; index 0 stays null, so reads must go through ClampLevel.
        /// </summary>
        internal static ConfigEntry<float>[] DurationClickL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] DurationMaxL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] CooldownL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] EitrBaseL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] EitrChargeL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] StaminaCostMulL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] StaminaRegenBonusL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] SprintSpeedBonusL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] SwimSpeedBonusL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] JumpHeightBonusL = new ConfigEntry<float>[5];
        // Bonus skoku zależny od ładowania: min przy 0%, max przy 100%.
        internal static ConfigEntry<float>[] JumpMinL = new ConfigEntry<float>[5];
        /// <summary>
        /// JumpMinL and JumpMaxL are the charge-scaled jump bonus ends, read by JumpBonusFor.
        /// </summary>
        internal static ConfigEntry<float>[] JumpMaxL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] FallDamageReduceL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] FatigueSecondsL = new ConfigEntry<float>[5];
        /// <summary>
        /// Ingredient strings per level in the form "Prefab:amount,...", where index 1 is the base
        /// craft and 2..4 are the upgrades, parsed by BuildAmountTable.
        /// </summary>
        internal static ConfigEntry<string>[] RecipeL = new ConfigEntry<string>[5];
        internal static ConfigEntry<float> ChargeTime;
        internal static ConfigEntry<string> RecipeStation;
        internal static ConfigEntry<int> RecipeStationLevel;
        internal static ConfigEntry<bool> SoundEnabled;
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<bool> UseGameSounds;
        /// <summary>
        /// Defaults to KeyCode.None, which means no extra charge key is set.
        /// </summary>
        internal static ConfigEntry<KeyCode> AltKey;
        /// <summary>
        /// Read when AddHandAttach builds the hand model, and clamped there to the same 0.05..3
        /// range.
        /// </summary>
        internal static ConfigEntry<float> HandScale;
        internal static ConfigEntry<bool> ShowChargeBar;

        /// <summary>
        /// BindConfig runs first, because the sync handler, the patches and the getters all read
        /// the config arrays.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            BindConfig();

            // The handler removes itself when it runs, so the item is created once even if the
            // event fires again.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
            // After a server sync the admin-only recipe values may have changed, so the live
            // recipe is rebuilt from them.
            SynchronizationManager.OnConfigurationSynchronized += (s, e) =>
            {
                Log.LogInfo("Konfiguracja zsynchronizowana z serwerem – aktualizuję przepis.");
                ApplyRecipeFromConfig();
            };
            AddLocalizations();
            // The patches are applied through this one Harmony instance, keyed by the plugin GUID.
            _harmony = new Harmony(PluginGUID);
            TooltipPatch.TryApply(_harmony);
            ControlsPatch.TryApply(_harmony);
            RequirementPatch.TryApply(_harmony);
            EnduranceEffects.RegisterPeer();
            // RuneCaster lives on the plugin's own GameObject, so it exists as long as the plugin
            // does.
            gameObject.AddComponent<RuneCaster>();
            Log.LogInfo(PluginName + " " + PluginVersion + " załadowany.");
        }

        /// <summary>Opis ustawienia synchronizowanego, zmienianego tylko przez admina.</summary>
        private static ConfigDescription Admin(string desc, AcceptableValueBase range = null)
        {
            // Every setting built with this helper is flagged admin-only for Jotunn's config sync.
            // Settings bound without it, such as the UI and sound ones, stay local.
            return new ConfigDescription(desc, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        private void BindConfig()
        {
            // The default tables are indexed by level: slot 0 is a dummy so that click[lvl] lines
            // up with DurationClickL[lvl].
            float[] click = { 0f, 5f, 5f, 5f, 5f };
            float[] max = { 0f, 20f, 35f, 50f, 150f };
            float[] cooldown = { 0f, 5f, 5f, 5f, 5f };
            float[] eitrBase = { 0f, 15f, 20f, 25f, 30f };
            float[] eitrCharge = { 0f, 25f, 35f, 45f, 55f };
            float[] staminaCost = { 0f, 0.7f, 0.55f, 0.4f, 0.25f };
            float[] staminaRegen = { 0f, 0.25f, 0.50f, 0.75f, 1f };
            float[] sprintSpeed = { 0f, 0.1f, 0.15f, 0.22f, 0.3f };
            float[] swimSpeed = { 0f, 0.1f, 0.15f, 0.22f, 0.3f };
            float[] jump = { 0f, 0.1f, 0.2f, 0.3f, 0.4f };
            float[] jumpMinOnly = { 0f, 0.1f, 0.15f, 0.2f, 0.25f };
            float[] jumpMaxAny = { 0f, 0.3f, 0.45f, 0.6f, 0.8f };
            float[] fallDmg = { 0f, 0.25f, 0.5f, 0.75f, 1f };
            float[] fatigue = { 0f, 10f, 8f, 6f, 5f };
            int lvl;
            // Each pass binds one full set of spell settings for one level, with keys such as
            // "CzasKlikPoziom" + lvl, so level 2 reads "CzasKlikPoziom2".
            for (lvl = 1; lvl <= 4; lvl++)
            {
                DurationClickL[lvl] = Config.Bind("1 - Czar (synchronizowane z serwera)", "CzasKlikPoziom" + lvl,
                    click[lvl], Admin("Czas buffa (s) przy krótkim kliknięciu – L" + lvl + ".", new AcceptableValueRange<float>(1f, 120f)));
                // Level 4 binds under the key "CzasMaxV4Poziom4" rather than "CzasMaxPoziom4", so
                // its maximum duration is stored under a separate key from the other levels.
                DurationMaxL[lvl] = Config.Bind("1 - Czar (synchronizowane z serwera)", (lvl == 4 ? "CzasMaxV4Poziom" : "CzasMaxPoziom") + lvl,
                    max[lvl], Admin("Czas buffa (s) przy pełnym ładowaniu – L" + lvl + ".", new AcceptableValueRange<float>(5f, 300f)));
                CooldownL[lvl] = Config.Bind("1 - Czar (synchronizowane z serwera)", "OdnowieniePoziom" + lvl,
                    cooldown[lvl], Admin("Cooldown (s) – L" + lvl + ".", new AcceptableValueRange<float>(0f, 120f)));
                EitrBaseL[lvl] = Config.Bind("1 - Czar (synchronizowane z serwera)", "EitrBazowyPoziom" + lvl,
                    eitrBase[lvl], Admin("Koszt Eitru bez ładowania – L" + lvl + ".", new AcceptableValueRange<float>(0f, 500f)));
                EitrChargeL[lvl] = Config.Bind("1 - Czar (synchronizowane z serwera)", "EitrZaLadowaniePoziom" + lvl,
                    eitrCharge[lvl], Admin("Dodatkowy Eitr przy pełnym ładowaniu – L" + lvl + ".", new AcceptableValueRange<float>(0f, 500f)));
                StaminaCostMulL[lvl] = Config.Bind("1 - Czar (synchronizowane z serwera)", "ZuzycieKondycjiMnoznikPoziom" + lvl,
                    staminaCost[lvl], Admin("Mnożnik zużycia kondycji (sprint/skok/pływanie) – L" + lvl + ".", new AcceptableValueRange<float>(0.05f, 1f)));
                StaminaRegenBonusL[lvl] = Config.Bind("1 - Czar (synchronizowane z serwera)", "RegenKondycjiBonusPoziom" + lvl,
                    staminaRegen[lvl], Admin("Bonus regeneracji kondycji (0.25 = +25%) – L" + lvl + ".", new AcceptableValueRange<float>(0f, 2f)));
                SprintSpeedBonusL[lvl] = Config.Bind("1 - Czar (synchronizowane z serwera)", "SprintPredkoscBonusPoziom" + lvl,
                    sprintSpeed[lvl], Admin("Bonus prędkości sprintu (tylko bieg) – L" + lvl + ".", new AcceptableValueRange<float>(0f, 1f)));
                SwimSpeedBonusL[lvl] = Config.Bind("1 - Czar (synchronizowane z serwera)", "PlywaniePredkoscBonusPoziom" + lvl,
                    swimSpeed[lvl], Admin("Bonus prędkości pływania – L" + lvl + ".", new AcceptableValueRange<float>(0f, 1f)));
                JumpHeightBonusL[lvl] = Config.Bind("1 - Czar (synchronizowane z serwera)", "SkokWysokoscBonusPoziom" + lvl,
                    jump[lvl], Admin("Bonus wysokości skoku – L" + lvl + ".", new AcceptableValueRange<float>(0f, 1f)));
                JumpMinL[lvl] = Config.Bind("1 - Czar (synchronizowane z serwera)", "SkokBonusBezLadowaniaV2Poziom" + lvl,
                    jumpMinOnly[lvl], Admin("0.37.43: bonus skoku przy 0% ładowania – L" + lvl + ".", new AcceptableValueRange<float>(0f, 2f)));
                JumpMaxL[lvl] = Config.Bind("1 - Czar (synchronizowane z serwera)", "SkokBonusPelneLadowanieV2Poziom" + lvl,
                    jumpMaxAny[lvl], Admin("0.37.43: bonus skoku przy 100% ładowania (liniowo pomiędzy) – L" + lvl + ".", new AcceptableValueRange<float>(0f, 2f)));
                FallDamageReduceL[lvl] = Config.Bind("1 - Czar (synchronizowane z serwera)", "UpadekRedukcjaPoziom" + lvl,
                    fallDmg[lvl], Admin("Redukcja obrażeń od upadku (1 = −100%) – L" + lvl + ".", new AcceptableValueRange<float>(0f, 1f)));
                FatigueSecondsL[lvl] = Config.Bind("1 - Czar (synchronizowane z serwera)", "ZmęczenieSekundyPoziom" + lvl,
                    fatigue[lvl], Admin("Czas zmęczenia po buffie (regen −50%) – L" + lvl + ".", new AcceptableValueRange<float>(0f, 60f)));
            }
            // ChargeTime is one value for every level, not a per-level array.
            ChargeTime = Config.Bind("1 - Czar (synchronizowane z serwera)", "CzasPelnegoLadowaniaSekundy",
                2.5f, Admin("Ile sekund trzymać LPM do pełnego naładowania.", new AcceptableValueRange<float>(0.1f, 10f)));

            // ---- Przepis (sync) ----
            RecipeStation = Config.Bind("2 - Przepis (synchronizowane z serwera)", "Stacja", "piece_workbench", Admin("Prefab stacji rzemieślniczej.", null));
            // The station level applies to the whole recipe, not to each level.
            RecipeStationLevel = Config.Bind("2 - Przepis (synchronizowane z serwera)", "PoziomStacjiBazowy", 1, Admin("Poziom stacji do wytworzenia (L1).", new AcceptableValueRange<int>(1, 10)));
            var recipe = new string[]
            {   // L1 runa bazowa, L2–L4 ulepszenia
                "",
                "Resin:8,DeerHide:4,Honey:2",
                "Resin:6,Honey:2,Entrails:2",
                "Resin:8,WolfFang:2,Honey:3",
                "Resin:10,WolfFang:2,Crystal:1,Honey:4"
            };
            // Level 1 uses the key "KosztWytworzenia", and levels 2..4 use
            // "KosztPoziom2".."KosztPoziom4".
            for (lvl = 1; lvl <= 4; lvl++)
            {
                string key = lvl == 1 ? "KosztWytworzenia" : "KosztPoziom" + lvl;
                string desc = lvl == 1 ? "Składniki do wytworzenia runy (L1). Format: Prefab:ilość,..." : "Składniki ulepszenia do L" + lvl + ". Format: Prefab:ilość,...";
                RecipeL[lvl] = Config.Bind("2 - Przepis (synchronizowane z serwera)", key, recipe[lvl], Admin(desc, null));
                // Any edit to a recipe string rebuilds the live recipe at once; before the item
                // exists the call returns early.
                RecipeL[lvl].SettingChanged += (s, e) => ApplyRecipeFromConfig();
            }

            MagiaConfigCleanup.Drop(Config, EihwazLightStepRules.OldKeys, "udźwig Eihwaz");
            // ---- UI / dźwięk (lokalne) ----
            ShowChargeBar = Config.Bind("3 - UI / dźwięk (lokalne)", "PokazPierascienLadowania", true, "Pierścień ładowania przy celowniku.");
            SoundEnabled = Config.Bind("3 - UI / dźwięk (lokalne)", "Dzwieki", true, "Dźwięki rzutu.");
            SoundVolume = Config.Bind("3 - UI / dźwięk (lokalne)", "Glosnosc", 0.55f, new ConfigDescription("Głośność dźwięków.", new AcceptableValueRange<float>(0f, 1.5f)));
            UseGameSounds = Config.Bind("3 - UI / dźwięk (lokalne)", "UzywajDzwiekowGry", true, "Preferuj vanilla clipy magiczne.");
            AltKey = Config.Bind("3 - UI / dźwięk (lokalne)", "KlawiszAlternatywny", KeyCode.None, "Dodatkowy klawisz ładowania (obok LPM).");
            HandScale = Config.Bind("3 - UI / dźwięk (lokalne)", "SkalaWDloni", 1f, new ConfigDescription("Skala modelu w dłoni.", new AcceptableValueRange<float>(0.05f, 3f)));
        }

        // ---- gettery poziomowe ----
        public static int ClampLevel(int q) { return MagiaEnergyLevel.Clamp(q < 1 ? 1 : (q > MaxLevel ? MaxLevel : q), MaxLevel); }

        // Czas buffa proporcjonalny do poziomu ładowania.
        // charge 0.0 → DurationClickL[level]; charge 1.0 → DurationMaxL[level]; liniowa interpolacja.
        public static float DurationFor(int level, float charge)
        {
            // charge is clamped to 0..1 before the lerp. Example at level 4 with charge 0.5:
            // Lerp(5, 150, 0.5) = 77.5 seconds; a charge of 1.7 counts as 1 and gives 150.
            int lvl = ClampLevel(level);
            float click = DurationClickL[lvl].Value;
            float max = DurationMaxL[lvl].Value;
            return Mathf.Lerp(click, max, Mathf.Clamp01(charge));
        }

        /// <summary>
        /// The cost is base plus charge-scaled extra, then multiplied by the belt factor. Example
        /// at level 2 with charge 0.5: 20 + 35 × 0.5 = 37.5 before that factor.
        /// </summary>
        public static float EitrCostFor(int level, float charge)
        {
            int lvl = ClampLevel(level);
            float cost = EitrBaseL[lvl].Value + EitrChargeL[lvl].Value * Mathf.Clamp01(charge);
            // If the multiplier call throws, the failure is logged and the unmultiplied cost is
            // returned, so casting still has a price.
            try { cost *= MagiaBeltPas684.EihwazCostMul(); }
            catch (System.Exception ex) { MagiaLog.Site("Eihwaz.CostPas", ex); }
            return cost;
        }
        /// <summary>
        /// These getters clamp the level first, so a quality of 0 or 9 reads level 1 or level 4
        /// instead of indexing outside the arrays.
        /// </summary>
        public static float DurationMaxFor(int level) { return DurationMaxL[ClampLevel(level)].Value; }
        public static float DurationClickFor(int level) { return DurationClickL[ClampLevel(level)].Value; }
        public static float EitrBaseFor(int level) { return EitrBaseL[ClampLevel(level)].Value; }
        public static float EitrChargeFor(int level) { return EitrChargeL[ClampLevel(level)].Value; }
        /// <summary>
        /// The configured cooldown is passed through MagiaBookItem.CapCooldown instead of being
        /// returned as is.
        /// </summary>
        public static float CooldownFor(int level) { return MagiaBookItem.CapCooldown(CooldownL[ClampLevel(level)].Value); }
        public static float StaminaCostMulFor(int level) { return StaminaCostMulL[ClampLevel(level)].Value; }
        public static float StaminaRegenBonusFor(int level) { return StaminaRegenBonusL[ClampLevel(level)].Value; }
        public static float SprintSpeedBonusFor(int level) { return SprintSpeedBonusL[ClampLevel(level)].Value; }
        public static float SwimSpeedBonusFor(int level) { return SwimSpeedBonusL[ClampLevel(level)].Value; }
        public static float JumpHeightBonusFor(int level) { return JumpHeightBonusL[ClampLevel(level)].Value; }

        // Skok = min przy 0 %, max przy 100 % ładowania, liniowo pomiędzy (bez wpisów — stały JumpHeightBonusL).
        public static float JumpBonusFor(int level, float charge)
        {
            int lvl = ClampLevel(level);
            if (JumpMinL[lvl] == null || JumpMaxL[lvl] == null)
            {
                return JumpHeightBonusFor(lvl);
            }
            // JumpLerp clamps charge itself. Level 3 at half charge gives Lerp(0.2, 0.6, 0.5) =
            // 0.4.
            return JumpLerp(JumpMinL[lvl].Value, JumpMaxL[lvl].Value, charge);
        }

        // Liniowa interpolacja min→max wg ładowania. charge wejściowe clampowane 0..1.
        public static float JumpLerp(float min, float max, float charge) { return Mathf.Lerp(min, max, Mathf.Clamp01(charge)); }
        public static float FallDamageReduceFor(int level) { return FallDamageReduceL[ClampLevel(level)].Value; }
        public static float FatigueSecondsFor(int level) { return FatigueSecondsL[ClampLevel(level)].Value; }

        // Rozpoznawanie runy zarówno prefabem, jak i nazwą sharedData.
        public static bool IsRune(ItemDrop.ItemData item)
        {
            // The book check runs before the null check, so a book acting as Eihwaz counts as the
            // rune no matter what its shared data holds.
            if (MagiaBookAccess.IsBookActingAs(MagiaRuneId.Eihwaz, item)) return true;
            // Past this line, a null item or an item with no shared data is never a rune.
            if (item?.m_shared == null) return false;
            // A null name becomes "", which fails both name tests below.
            string n = item.m_shared.m_name ?? "";
            if (string.Equals(n, ItemToken, System.StringComparison.OrdinalIgnoreCase)) return true;
            // A substring match, ignoring case, so any item whose name contains "runeofeihwaz"
            // counts, including the description token.
            if (n.IndexOf("runeofeihwaz", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            try
            {
                // Falls back to the drop prefab's name for items whose shared name no longer
                // matches; any exception here is logged and treated as "not a rune".
                var p = item.m_dropPrefab;
                if (p != null && string.Equals(p.name, ItemPrefabName, System.StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch (System.Exception ex) { MagiaLog.Site("Plugin.IsRune#1", ex); }
            return false;
        }

        private void OnVanillaPrefabsAvailable()
        {
            // Unsubscribing first keeps a second firing of the event from cloning the item again.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            // Item creation and status-effect registration sit in separate try blocks, so a
            // failure in one does not skip the other.
            try { CreateItem(); }
            catch (System.Exception e) { Log.LogError("Nie udało się utworzyć przedmiotu: " + e); }
            try { EnduranceEffects.Register(LoadIcon()); }
            catch (System.Exception e) { Log.LogError("SE Eihwaz: " + e); }
        }

        /// <summary>
        /// The order matters here: the item is built from config, reshaped, given its models,
        /// registered with ItemManager, and only then handed its live recipe.
        /// </summary>
        private void CreateItem()
        {
            // Requirements keep an ingredient that is needed at level 1 or in any upgrade. With
            // the default recipes, Resin becomes (8, per-level 6), DeerHide (4, 0) and Crystal (0,
            // 1).
            var itemConfig = new ItemConfig
            {
                Name = ItemToken,
                Description = "$item_runeofeihwaz_desc",
                CraftingStation = RecipeStation.Value,
                MinStationLevel = RecipeStationLevel.Value,
                Requirements = BuildAmountTable()
                    .Where(kv => kv.Value[1] > 0 || FallbackPerLevel(kv.Value) > 0)
                    .Select(kv => new RequirementConfig(kv.Key, kv.Value[1], FallbackPerLevel(kv.Value), true))
                    .ToArray(),
                Amount = 1,
                Weight = 0.4f,
                StackSize = 1
            };

            // A missing or unreadable icon returns null, and the item then keeps the base prefab's
            // icon.
            Sprite icon = LoadIcon();
            if (icon != null) itemConfig.Icon = icon;

            // The item is a clone of BaseItemPrefab, so every field reset below overrides what the
            // clone inherited.
            _customItem = new CustomItem(ItemPrefabName, BaseItemPrefab, itemConfig);

            // The shared data is changed before AddItem, so the registered prefab already carries
            // these values.
            var shared = _customItem.ItemDrop.m_itemData.m_shared;
            // As a one-handed tool with no build pieces and no equip or set effects, the item
            // takes none of the base prefab's own behaviour.
            shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            shared.m_attachOverride = ItemDrop.ItemData.ItemType.None;
            shared.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
            shared.m_buildPieces = null;
            shared.m_equipStatusEffect = null;
            shared.m_setStatusEffect = null;
            // The attack blocks may be absent on the clone, so they are reset only when present;
            // zero costs and no item consumption leave the spending to the rune's own casting
            // code.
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

            // Wizualny model: w dłoni i na ziemi.
            try { AddHandAttach(_customItem.ItemPrefab); }
            catch (System.Exception ex) { Log.LogWarning("Model w dłoni pominięty: " + ex.Message); }
            // ReplaceGroundVisual must run after AddHandAttach, because it skips everything under
            // the new "attach" child while hiding the rest.
            try { ReplaceGroundVisual(_customItem.ItemPrefab); }
            catch (System.Exception ex) { Log.LogWarning("Model na ziemi pominięty: " + ex.Message); }
            // Quality 4 matches MaxLevel, so item qualities 1..4 map onto config levels 1..4.
            shared.m_maxQuality = 4;
            shared.m_maxStackSize = 1;
            shared.m_useDurability = false;
            shared.m_destroyBroken = false;
            // Trwałość nie maleje.
            shared.m_durabilityDrain = 0f;
            shared.m_useDurabilityDrain = 0f;
            shared.m_durabilityPerLevel = 0f;
            shared.m_maxDurability = 100f;
            shared.m_canBeReparied = false;
            _customItem.ItemDrop.m_autoDestroy = false;
            // Starts at full durability, and since drain and per-level durability are zero it
            // stays at 100.
            _customItem.ItemDrop.m_itemData.m_durability = shared.m_maxDurability;
            shared.m_value = 0;
            shared.m_teleportable = true;
            shared.m_questItem = false;

            // Called again after AddItem and on OnItemsRegistered, so the permanent-tool settings
            // are applied to the shared data at each of those points too.
            SharedRuneItemSetup.HardenAsPermanentTool(shared);

            try { SharedRuneItemSetup.ApplyQualityIcons(shared, RuneVisual.GlyphTexture(), RuneVisual.GlyphColor); }
            catch (System.Exception ex) { Log.LogWarning("Ikony jakości pominięte: " + ex.Message); }

            // After this call Jotunn owns the custom item and its recipe, which
            // ApplyRecipeFromConfig then rewrites.
            ItemManager.Instance.AddItem(_customItem);

            // Nadpisz shared po zarejestrowaniu prefabu.
            SharedRuneItemSetup.HardenAsPermanentTool(_customItem.ItemDrop.m_itemData.m_shared);

            // On every item registration pass the tool settings are reapplied and the recipe is
            // rebuilt; the null-conditional chain keeps this from throwing if the item is gone.
            ItemManager.OnItemsRegistered += () =>
            {
                try { SharedRuneItemSetup.HardenAsPermanentTool(_customItem?.ItemDrop?.m_itemData?.m_shared); }
                catch (System.Exception ex) { MagiaLog.Site("Plugin.CreateItem#1", ex); }
                ApplyRecipeFromConfig();
            };
            // Applies the recipe at once as well, in case the recipe object already exists at this
            // point.
            ApplyRecipeFromConfig();
            Log.LogInfo("Dodano przedmiot " + ItemPrefabName + ".");
        }

        /// <summary>
        /// Builds the held model under a child named "attach" and leaves it inactive, so it shows
        /// only when the game activates it on equip.
        /// </summary>
        private static void AddHandAttach(GameObject prefab)
        {
            // Any "attach" left over from the base prefab is destroyed first, so there is never
            // more than one.
            Transform ex = prefab.transform.Find("attach");
            if (ex != null) UnityEngine.Object.DestroyImmediate(ex.gameObject);
            var go = new GameObject("attach");
            go.transform.SetParent(prefab.transform, false);
            go.SetActive(false);
            RuneVisual.BuildItem(go.transform, 0.32f, "HandItem", 1);
            // Scale is clamped to 0.05..3, the same range the config allows, so a hand-edited
            // value outside that range cannot produce a tiny or huge model.
            go.transform.localScale = Vector3.one * Mathf.Clamp(HandScale.Value, 0.05f, 3f);
        }

        /// <summary>
        /// Hides everything the base prefab draws on the ground, then adds a smaller rune model
        /// (0.22 against 0.32 in the hand) directly on the prefab root.
        /// </summary>
        private static void ReplaceGroundVisual(GameObject prefab)
        {
            // Ukryj oryginalne wizualia prefabu bazowego poza "attach".
            Transform att = prefab.transform.Find("attach");
            // The loops include inactive children, so hidden parts of the base prefab are also
            // switched off and cannot show up later.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (att != null && r.transform.IsChildOf(att)) continue;
                r.enabled = false;
            }
            foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (att != null && ps.transform.IsChildOf(att)) continue;
                ps.gameObject.SetActive(false);
            }
            foreach (Light lt in prefab.GetComponentsInChildren<Light>(true))
            {
                if (att != null && lt.transform.IsChildOf(att)) continue;
                lt.enabled = false;
            }
            // Added after the hiding loops, so the new ground model's renderers stay enabled.
            RuneVisual.BuildItem(prefab.transform, 0.22f, "GroundItem", 1);
        }

        // ---- przepis ----
        private Dictionary<string, int[]> BuildAmountTable()
        {
            // Maps each ingredient name to its amount per level (index 1..4); the comparer ignores
            // case, so "resin" and "Resin" land in one entry.
            var t = new Dictionary<string, int[]>(System.StringComparer.OrdinalIgnoreCase);
            for (int lvl = 1; lvl <= MaxLevel; lvl++)
            {
                string s = RecipeL[lvl].Value ?? "";
                // Entries may be split by commas or semicolons, and empty pieces are dropped, so
                // "Resin:8,,Honey:2;" gives two entries.
                foreach (string entry in s.Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries))
                {
                    // An entry without a colon, such as "Resin", gives one part and is skipped.
                    string[] a = entry.Trim().Split(':');
                    if (a.Length < 2) continue;
                    string key = a[0].Trim();
                    int amt;
                    // Only positive whole amounts are stored; "Resin:x", "Resin:0" and "Resin:-3"
                    // are ignored.
                    if (!int.TryParse(a[1].Trim(), out amt) || amt <= 0) continue;
                    int[] arr;
                    // Every array starts at zero, so a level that never names an ingredient leaves
                    // 0 in that slot.
                    if (!t.TryGetValue(key, out arr)) { arr = new int[MaxLevel + 1]; t[key] = arr; }
                    // If one level lists the same ingredient twice, the later amount replaces the
                    // earlier.
                    arr[lvl] = amt;
                }
            }
            return t;
        }

        /// <summary>
        /// Ilość na poziom dla Jotunn: pierwsza niezerowa ilość z poziomów ulepszeń L2–L4.
        /// </summary>
        private static int FallbackPerLevel(int[] a)
        {
            // Takes the first upgrade level that needs the ingredient. For Resin [0,8,6,8,10] this
            // is 6; for WolfFang [0,0,0,2,2] it is 2; for DeerHide [0,4,0,0,0] it is 0.
            for (int lvl = 2; lvl <= MaxLevel; lvl++)
                if (a[lvl] > 0) return a[lvl];
            return 0;
        }

        /// <summary>
        /// Rebuilds the live recipe's resources, station and station level from config. It is
        /// reached from recipe edits, server sync, item registration and the end of CreateItem.
        /// </summary>
        internal void ApplyRecipeFromConfig()
        {
            try
            {
                // Returns quietly before CreateItem has run or before Jotunn has built the recipe,
                // so early callers are harmless.
                var recipe = _customItem?.Recipe?.Recipe;
                if (recipe == null) return;
                var list = new System.Collections.Generic.List<Piece.Requirement>();
                foreach (var kv in BuildAmountTable())
                {
                    // Ingredients resolve through the prefab cache; a name that is not an item
                    // prefab is logged and left out, and the other ingredients still apply.
                    GameObject p = PrefabManager.Cache.GetPrefab<GameObject>(kv.Key);
                    ItemDrop d = p != null ? p.GetComponent<ItemDrop>() : null;
                    // A prefab without an ItemDrop is treated the same as an unknown name.
                    if (d == null)
                    {
                        Log.LogWarning("Nieznany składnik przepisu: " + kv.Key);
                        continue;
                    }
                    int[] arr = kv.Value;
                    if (arr.All(x => x <= 0)) continue;
                    var req = new Piece.Requirement
                    {
                        m_resItem = d,
                        m_amount = arr[1],
                        m_amountPerLevel = FallbackPerLevel(arr),
                        m_recover = true
                    };
                    list.Add(req);
                    // When the requirement patch is active, the exact per-level amounts are
                    // registered next to the Requirement, since the Requirement alone holds just
                    // the level 1 amount and one per-level figure.
                    if (MagiaRuniczna.RequirementPatch.Active)
                    {
                        int[] byLv = new int[MaxLevel + 1];
                        for (int lv = 1; lv <= MaxLevel; lv++) byLv[lv] = arr[lv];
                        MagiaRuniczna.RequirementPatch.Register(req, byLv);
                    }
                }
                // The resource list is replaced whole, so ingredients removed from config drop out
                // of the recipe.
                recipe.m_resources = list.ToArray();
                // The config holds a station name that Jotunn maps to an internal prefab name; an
                // empty result clears the station on the recipe.
                string stationInternal = Jotunn.Configs.CraftingStations.GetInternalName(RecipeStation.Value);
                if (string.IsNullOrEmpty(stationInternal))
                {
                    recipe.m_craftingStation = null;
                }
                else
                {
                    GameObject stPrefab = PrefabManager.Cache.GetPrefab<GameObject>(stationInternal);
                    CraftingStation st = stPrefab != null ? stPrefab.GetComponent<CraftingStation>() : null;
                    // An unknown station keeps whatever station the recipe already had and only
                    // logs a warning.
                    if (st != null) recipe.m_craftingStation = st;
                    else Log.LogWarning("Nieznana stacja: " + RecipeStation.Value);
                }
                // Any exception in the rebuild is logged as a warning; resources assigned before
                // the failure stay as they are.
                recipe.m_minStationLevel = RecipeStationLevel.Value;
            }
            catch (System.Exception e) { Log.LogWarning("Przepis: " + e.Message); }
        }

        /// <summary>
        /// Reads the icon embedded as "&lt;namespace&gt;.icon.png". Each call creates a new texture
        /// and sprite, and the method is called once for the item and once for the status effects.
        /// </summary>
        private static Sprite LoadIcon()
        {
            // Sprite.Create z icon.png.
            try
            {
                // A null stream means the resource is not embedded, and the method then returns
                // null.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(typeof(RuneOfEihwazPlugin).Namespace + ".icon.png"))
                {
                    if (s == null) return null;
                    byte[] bytes = new byte[s.Length];
                    s.Read(bytes, 0, bytes.Length);
                    // The 2×2 size is only a starting size, since a successful LoadImage resizes
                    // the texture to the image.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    tex.filterMode = FilterMode.Trilinear;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.anisoLevel = 4;
                    // LoadImage is looked up by reflection using the (Texture2D, byte[]) overload;
                    // if it is missing, or the bytes do not decode, the method returns null.
                    System.Reflection.MethodInfo loadImage = typeof(ImageConversion).GetMethod("LoadImage",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                        null, new System.Type[] { typeof(Texture2D), typeof(byte[]) }, null);
                    if (loadImage == null || !(bool)loadImage.Invoke(null, new object[] { tex, bytes })) return null;
                    tex.name = "RoE_icon";
                    // The sprite covers the whole decoded texture with its pivot at the centre.
                    return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
            }
            catch (System.Exception ex) { MagiaLog.Site("Plugin.L404", ex); return null; }
        }

        private void AddLocalizations()
        {
            // The keys leave out the leading "$" that the item config tokens, such as ItemToken,
            // carry.
            var pl = new Dictionary<string, string>
            {
                { "item_runeofeihwaz", "Runa Wytrwałości (Eihwaz)" },
                { "item_runeofeihwaz_desc", "Eihwaz – wytrwałość. Przytrzymaj lewy przycisk myszy i puść: wzmocnienie na siebie (krótkie kliknięcie około 5 sekund, pełne ładowanie do 150 sekund). Kondycja, sprint, pływanie, skok, odporność na upadek. Krótkie kliknięcie: zryw 7 m (12 eitru). Przytrzymane E: Zwinny krok – 60–150 s (ładuj dłużej) skoki, hak i sprint bez kondycji (30 eitru i 1 ładunek). Prawy przycisk myszy kończy działające wzmocnienie. Po końcu przychodzi krótkie zmęczenie." },
                { "se_runeofeihwaz", "Eihwaz" },
                { "se_runeofeihwaz_tooltip", "Wytrwałość cisowego drzewa. Kondycja trwa dłużej; sprint (nie chód) i pływanie są szybsze." },
                { "se_runeofeihwaz_fatigue", "Zmęczenie Eihwaz" },
                { "se_runeofeihwaz_fatigue_tooltip", "Po wygaśnięciu runy: regeneracja kondycji −50%." }
            };
            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
            string lang = "Polish"; loc.AddTranslation(ref lang, pl);
            // English gets its own copy of the same dictionary, so both languages show identical
            // text.
            lang = "English"; loc.AddTranslation(ref lang, new Dictionary<string, string>(pl));
        }
    }
}
