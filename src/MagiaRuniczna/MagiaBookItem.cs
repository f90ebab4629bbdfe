/*
 * Defines the rune book as a single Jotunn custom item. Bind registers the book's config entries,
 * and Register must run after it. Register hooks Jotunn's vanilla-prefabs event so that Create
 * runs once those prefabs exist. Create turns the recipe string into requirements and builds the
 * item from the SurtlingCore prefab. It then edits the shared data, attaches either the 3D book or
 * an orb visual plus icons, and registers the item with Polish and English names. Three arrays,
 * s_ownIds, s_ownDefaults and s_own, are joined by index, and OwnRecipe and OwnRecipeDefault look
 * runes up in them. CapCooldown shortens cooldowns only while test mode is on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.33.0: Księga Run — jeden item zamiast osobnych run.
    /// W trybie testowym cooldown ograniczony (domyślnie do 2 s); poza testem
    /// bez ograniczenia. Receptura, stacja i odblokowania run są konfigurowalne.
    /// </summary>
    public static class MagiaBookItem
    {
        /// <summary>
        /// Master switch, read through IsEnabled. While it is still null (before Bind), the book
        /// counts as disabled.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Counts only while Enabled is also true; see IsTestMode.
        /// </summary>
        internal static ConfigEntry<bool> TestMode;
        /// <summary>
        /// Upper bound in seconds for cooldowns in test mode. The config allows 0.5–30 and defaults
        /// to 2.
        /// </summary>
        internal static ConfigEntry<float> TestMaxCooldownV2;
        /// <summary>
        /// Crafting cost as "Prefab:count,Prefab:count". Create parses it with
        /// MagiaBookCosts.Parse.
        /// </summary>
        internal static ConfigEntry<string> Recipe;
        /// <summary>
        /// Crafting station prefab name passed to the ItemConfig in Create.
        /// </summary>
        internal static ConfigEntry<string> Station;
        /// <summary>
        /// Minimum station level, limited to 1–10 by the config range.
        /// </summary>
        internal static ConfigEntry<int> StationLevel;
        // 0.36.145: 3D model książki (hold + ground) z runą na obu stronach
        internal static ConfigEntry<bool> Model3D;
        // Odblokowania run — składniki z konfiguracji, sekcja "0 - Ksiega Run".
        private static readonly ConfigEntry<string>[] s_own = new ConfigEntry<string>[24];
        /// <summary>
        /// Set once by Create. Create returns early while it is non-null, so a second run never
        /// builds a second item.
        /// </summary>
        private static CustomItem _item;
        /// <summary>
        /// Becomes true only at the very end of Create. If Create throws before then, it stays
        /// false.
        /// </summary>
        private static bool s_reg;

        /// <summary>0.36.45: Księga Run domyślnie ON.</summary>
        public static bool IsEnabled
        {
            // The null check lets callers ask before Bind without a NullReferenceException.
            get { return Enabled != null && Enabled.Value; }
        }

        /// <summary>0.36.57: tryb testowy = Enabled && TestMode (widoczne w Options).</summary>
        public static bool IsTestMode
        {
            // With Enabled false, TestMode set to true has no effect.
            get { return IsEnabled && TestMode != null && TestMode.Value; }
        }

        /// <summary>
        /// Outside test mode the input passes through, except that negatives become 0. In test mode
        /// the result is capped at max(0.5, configured cap). Example with cap 2: 12 s → 2, 1 s → 1,
        /// −3 s → 0.
        /// </summary>
        public static float CapCooldown(float seconds)
        {
            // Negative input is clamped to 0 in both modes.
            float s = Mathf.Max(0f, seconds);
            if (!IsTestMode) return s;
            // domyślnie 2s, zmienne w Options
            float max = TestMaxCooldownV2 != null ? TestMaxCooldownV2.Value : 2f;
            // The inner Max keeps the cap at 0.5 s or more even if the stored config value is
            // smaller.
            return Mathf.Min(s, Mathf.Max(0.5f, max));
        }

        /// <summary>
        /// Linear search over s_ownIds; the matching index is read from s_own. Returns null for a
        /// rune not in the list. Also returns null before Bind has filled s_own.
        /// </summary>
        internal static ConfigEntry<string> OwnRecipe(MagiaRuneId id)
        {
            for (int i = 0; i < s_ownIds.Length; i++)
                if (s_ownIds[i] == id) return s_own[i];
            return null;
        }

        /// <summary>
        /// Same lookup, but returns the built-in default cost string. Does not depend on Bind.
        /// </summary>
        internal static string OwnRecipeDefault(MagiaRuneId id)
        {
            for (int i = 0; i < s_ownIds.Length; i++)
                if (s_ownIds[i] == id) return s_ownDefaults[i];
            return null;
        }

        /// <summary>
        /// Twenty-four runes. Position i here pairs with position i in s_ownDefaults and s_own.
        /// Config keys use the rune name, not the index, so they do not depend on order. The
        /// default each key receives, however, does depend on order.
        /// </summary>
        private static readonly MagiaRuneId[] s_ownIds = new[]
        {
            MagiaRuneId.Fehu, MagiaRuneId.Uruz, MagiaRuneId.Kenaz, MagiaRuneId.Berkano,
            MagiaRuneId.Wunjo, MagiaRuneId.Light, MagiaRuneId.Jeran, MagiaRuneId.Dance,
            MagiaRuneId.Thurisaz, MagiaRuneId.Algiz, MagiaRuneId.Shelter, MagiaRuneId.Ingwaz,
            MagiaRuneId.Isaz, MagiaRuneId.Mannaz, MagiaRuneId.Tiwaz, MagiaRuneId.Ehwaz,
            MagiaRuneId.Naudiz, MagiaRuneId.Eihwaz, MagiaRuneId.Raidho, MagiaRuneId.Laguz,
            MagiaRuneId.Gebo, MagiaRuneId.Ansuz, MagiaRuneId.Dagaz, MagiaRuneId.Pertho,
        };

        /// <summary>
        /// Default unlock costs, one per rune at the same index as s_ownIds, in the same
        /// "Prefab:count" format as the recipe. It must keep the same length as s_ownIds, because
        /// Bind indexes it with that array's count.
        /// </summary>
        private static readonly string[] s_ownDefaults = new[]
        {
            "DeerHide:4,Resin:6,Flint:4",
            "TrophyDeer:1,HardAntler:1,Resin:4",
            "Resin:8,Wood:10,Flint:4",
            "Resin:4,Honey:2,Dandelion:2",
            "Resin:4,Raspberry:10,Dandelion:4",
            "Resin:6,Flint:3,Dandelion:2",
            "AncientSeed:1,Wood:10,Resin:4",
            "BoneFragments:12,TrophySkeleton:1,Resin:4",
            "Thistle:6,BoneFragments:6,Bronze:1",
            "TrollHide:2,HardAntler:1,Bronze:1",
            "RoundLog:10,Stone:10,Copper:2",
            "AncientSeed:2,RoundLog:10,Stone:10",
            "Resin:4,Stone:8,Coal:2",
            "DeerHide:4,Copper:2,Resin:6",
            "Bronze:2,Flint:6,Resin:6",
            "LeatherScraps:10,DeerHide:4,Bronze:1",
            "Ooze:4,Iron:2,Resin:6",
            "ElderBark:6,WitheredBone:2,Guck:2",
            "Iron:4,ElderBark:4,SurtlingCore:1",
            "SerpentScale:4,Resin:10",
            "Coins:200,Amber:2",
            "Feathers:10,Crystal:2,Silver:1",
            "Crystal:2,RoyalJelly:3",
            "BlackCore:1,MagiaRuniczna_Esencja:2",
        };

        /// <summary>
        /// All entries go into one section, and every one except Model3D is marked admin-only. Must
        /// run before Register and Create, which read Enabled, Recipe, Station, StationLevel and
        /// Model3D.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // Defaults to true; false makes Register skip the book completely.
            Enabled = cfg.Bind(
                "0 - Ksiega Run (synchronizowane)", "KsiegaWlaczoneV3", true,
                new ConfigDescription(
                    "0.33.0: Księga Run ON (jedna księga zamiast 13 run + Grimuar w księdze). Kill switch: false = tryb 0.31.2 osobne runy.",
                    null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // migracja flagi testowej V1→V2: jeśli V1 był w pliku, jego wartość przechodzi do V2
            bool hadV1 = false;
            // Checks the raw file text for the old test key before that key is bound, since
            // binding can write the key with its default into the file. A read failure is logged
            // and leaves hadV1 false.
            try
            {
                if (File.Exists(cfg.ConfigFilePath))
                    hadV1 = File.ReadAllText(cfg.ConfigFilePath)
                        .IndexOf("KsiegaTrybTestowyV1 =", StringComparison.Ordinal) >= 0;
            }
            catch (Exception e) { MagiaLog.Site("BookItem.TestV1", e); }
            // The old entry is bound only so its stored value can seed the new key's default.
            ConfigEntry<bool> oldTest = cfg.Bind(
                "0 - Ksiega Run (synchronizowane)", "KsiegaTrybTestowyV1", false,
                new ConfigDescription(
                    "0.33.1–0.42.217: dawny klucz trybu testowego (nieużywany od 0.42.218, zastąpiony przez KsiegaTrybTestowyV2; zostaje tylko do przeniesienia wartości).",
                    null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // MagiaTestGraRules.TestInitial only chooses the default. Once KsiegaTrybTestowyV2
            // exists in the file, BepInEx uses the stored value instead.
            TestMode = cfg.Bind(
                "0 - Ksiega Run (synchronizowane)", "KsiegaTrybTestowyV2", MagiaTestGraRules.TestInitial(hadV1, oldTest.Value),
                new ConfigDescription(
                    "0.42.218: TRYB TESTOWY, domyślnie wyłączony. true = wszystkie 24 runy od razu odblokowane (tylko w pamięci, bez zapisu do postaci), bez kosztów materiałów, księga auto na spawn. false = normalna progresja (odblokowania materiałami). Przy pierwszym uruchomieniu bierze wartość dawnego KsiegaTrybTestowyV1, jeśli był w pliku.",
                    null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // The range keeps the cap between 0.5 and 30 seconds.
            TestMaxCooldownV2 = cfg.Bind(
                "0 - Ksiega Run (synchronizowane)", "TrybTestowyMaxOdnowienieV2", 2f,
                new ConfigDescription(
                    "0.36.57: w trybie testowym odnowienie rzutu trwa najwyżej tyle sekund.",
                    new AcceptableValueRange<float>(0.5f, 30f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // This default string is repeated in Create as the fallback when Recipe is null.
            Recipe = cfg.Bind(
                "0 - Ksiega Run (synchronizowane)", "KsiegaKosztWytworzeniaV2", "Wood:5,LeatherScraps:2,Resin:2",
                new ConfigDescription(
                    "Składniki Księgi Run. Format Prefab:ilość.",
                    null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // The default is the vanilla workbench prefab. Create falls back to it when Station is
            // null.
            Station = cfg.Bind(
                "0 - Ksiega Run (synchronizowane)", "KsiegaStacjaV2", "piece_workbench",
                new ConfigDescription(
                    "Stacja craftu Księgi.",
                    null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Create uses level 1 when StationLevel is null.
            StationLevel = cfg.Bind(
                "0 - Ksiega Run (synchronizowane)", "KsiegaPoziomStacjiV2", 1,
                new ConfigDescription(
                    "Poziom stacji.",
                    new AcceptableValueRange<int>(1, 10),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));

            // Odblokowania run — po jednym wpisie na runę.
            for (int i = 0; i < s_ownIds.Length; i++)
            {
                // One entry per rune, keyed "Odblokowanie" + rune name + "V3". The default comes
                // from s_ownDefaults at the same index.
                s_own[i] = cfg.Bind(
                    "0 - Ksiega Run (synchronizowane)",
                    "Odblokowanie" + s_ownIds[i] + "V3",
                    s_ownDefaults[i],
                    new ConfigDescription(
                        "0.40.948: składniki odblokowania runy " + s_ownIds[i] + " w Księdze. Format Prefab:ilość.",
                        null,
                        new ConfigurationManagerAttributes { IsAdminOnly = true }));
            }

            // Bound with a plain description and no admin attribute. It only changes how the book
            // looks.
            Model3D = cfg.Bind(
                "0 - Ksiega Run (synchronizowane)", "KsiegaModel3DV1", true,
                "0.36.145: Księga w ręce i na ziemi jako model 3D z runą na obu stronach. false = dawna kula (wygląd, bez wpływu na grę).");
        }

        /// <summary>
        /// Must run after Bind. When the book is disabled, it logs and returns, so no book item is
        /// ever created. Otherwise Create waits for Jotunn's vanilla-prefabs event, because the
        /// base prefab and the station must exist by then.
        /// </summary>
        public static void Register()
        {
            if (!IsEnabled)
            {
                MagiaRunicznaPlugin.Log.LogInfo("Księga Run WYŁĄCZONA (KsiegaWlaczoneV3=false) — osobne runy jak 0.31.2.");
                return;
            }
            // Once Create has finished, further calls do nothing.
            if (s_reg) return;
            PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
        }

        private static void OnVanilla()
        {
            // Unsubscribes first, so a repeated event does not run Create again through this
            // handler.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            // Any exception from Create is logged and not passed back into Jotunn's event.
            try { Create(); }
            catch (Exception ex) { MagiaRunicznaPlugin.Log.LogError("Księga Run create: " + ex); }
        }

        private static void Create()
        {
            // Guard against building and adding the item twice.
            if (_item != null) return;
            // Each parsed pair becomes a requirement with amount per level 0 and recover true.
            // Upgrades therefore cost no extra material per level.
            var reqs = new List<RequirementConfig>();
            foreach (KeyValuePair<string, int> kv in
                MagiaBookCosts.Parse(Recipe?.Value ?? "Wood:5,LeatherScraps:2,Resin:2"))
                reqs.Add(new RequirementConfig(kv.Key, kv.Value, 0, true));

            // Stack size 1 and weight 1. The Name and Description tokens are translated by AddLoc.
            var ic = new ItemConfig
            {
                Name = "$item_magiaruniczna_ksiegarun",
                Description = "$item_magiaruniczna_ksiegarun_desc",
                CraftingStation = Station?.Value ?? "piece_workbench",
                MinStationLevel = StationLevel != null ? StationLevel.Value : 1,
                Requirements = reqs.ToArray(),
                Amount = 1,
                Weight = 1f,
                StackSize = 1,
            };
            try
            {
                // If Jotunn's cache has no "RuneOfLight" prefab, it is requested from
                // PrefabManager. Any failure is only logged and does not stop Create.
                if (PrefabManager.Cache.GetPrefab<GameObject>("RuneOfLight") == null)
                    PrefabManager.Instance.GetPrefab("RuneOfLight");
            }
            catch (Exception e) { MagiaLog.Site("MagiaBookItem.Create#1", e); }

            // The book is built from the SurtlingCore prefab under the name that ObjectDB lookups
            // and MagiaBookLoadGuard use.
            _item = new CustomItem("MagiaRuniczna_KsiegaRun", "SurtlingCore", ic);
            // Edits the ItemData shared data of the new prefab directly.
            ItemDrop.ItemData.SharedData shared = _item.ItemDrop.m_itemData.m_shared;
            // The name, description, quality, weight and equip time set below come after this
            // call, so they keep the values given here.
            SharedRuneItemSetup.HardenAsPermanentTool(shared);
            shared.m_name = "$item_magiaruniczna_ksiegarun";
            shared.m_description = "$item_magiaruniczna_ksiegarun_desc";
            // The book has four quality levels.
            shared.m_maxQuality = 4;
            shared.m_weight = 1f;
            // The vanilla equip time is kept for the log line and passed to BookEquip.
            float vanillaEquip = shared.m_equipDuration;
            // 0.36.56: czas zakładania Księgi wg MagiaBeltUKeyRules.BookEquip.
            shared.m_equipDuration = MagiaBeltUKeyRules.BookEquip(vanillaEquip);
            MagiaRunicznaPlugin.Log?.LogInfo(
                "Księga: czas zakładania " + vanillaEquip.ToString("0.00") + " → "
                + shared.m_equipDuration.ToString("0.00") + " s");
            // Visual setup is isolated. If it fails, a warning is logged and the item is still
            // added with the base visuals.
            try
            {
                // A null Model3D counts as wanting the 3D model.
                bool wants3d = Model3D == null || Model3D.Value;
                var root = _item.ItemPrefab.transform;
                // Vanilla meshes are hidden only when MagiaBookModel.Build returns true. If 3D is
                // off or the build fails, a gold orb visual is attached instead.
                if (wants3d && MagiaBookModel.Build(root))
                    MagiaBookModel.HideVanilla(root);
                else
                    SharedRuneItemVisual.Build(_item.ItemPrefab.transform, 0.35f, null,
                        new Color(0.85f, 0.75f, 0.45f, 1f), "KsiegaOrb", 1);

                // ApplyDiscIcons runs afterwards and, when the disc sprite exists, replaces
                // m_icons. The quality icons survive only if there is no disc.
                SharedRuneItemSetup.ApplyQualityIcons(shared, Texture2D.whiteTexture,
                    new Color(0.95f, 0.82f, 0.35f, 1f));
                ApplyDiscIcons(shared);
            }
            catch (Exception e) { MagiaRunicznaPlugin.Log.LogWarning("Księga visual: " + e.Message); }

            // Order: add the item, add translations, then mark it registered.
            ItemManager.Instance.AddItem(_item);
            AddLoc();
            s_reg = true;
            MagiaRunicznaPlugin.Log.LogInfo("Dodano Księgę Run (MagiaRuniczna_KsiegaRun).");
        }

        /// <summary>
        /// Replaces every icon variant with the disc sprite of IconRune, keeping the current icon
        /// count (at least 1). Example: three icons give three copies of the disc and m_variants 3;
        /// null m_icons gives one. Nothing changes if shared or the sprite is null.
        /// </summary>
        internal static void ApplyDiscIcons(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null) return;
            Sprite disc = MagiaBookIcon.For(IconRune, false);
            if (disc == null) return;
            // A zero-length icon array still produces one variant, because of Mathf.Max.
            int variants = Mathf.Max(1, shared.m_icons != null ? shared.m_icons.Length : 1);
            var icons = new Sprite[variants];
            for (int i = 0; i < variants; i++) icons[i] = disc;
            shared.m_icons = icons;
            shared.m_variants = variants;
        }

        /// <summary>
        /// The same Polish text is registered under both Polish and English. Failure is only
        /// logged.
        /// </summary>
        private static void AddLoc()
        {
            try
            {
                var loc = LocalizationManager.Instance.GetLocalization();
                var dict = new Dictionary<string, string>
                {
                    { "item_magiaruniczna_ksiegarun", "Księga Run" },
                    { "item_magiaruniczna_ksiegarun_desc",
                      "Księga Run — jedna księga zamiast wszystkich run. Odblokuj runy materiałami z ekwipunku i ze skrzyń do 10 metrów. Otwórz klawiszem (`), wybierz runę i rzucaj lewym przyciskiem myszy oraz klawiszem E. Lewy Alt i kółko myszy zmieniają aktywną runę." },
                };
                string lang = "Polish";
                loc.AddTranslation(ref lang, dict);
                lang = "English";
                // English gets its own copy of the dictionary rather than the same instance.
                loc.AddTranslation(ref lang, new Dictionary<string, string>(dict));
            }
            catch (Exception e) { MagiaLog.Site("MagiaBookItem.AddLoc#1", e); }
        }
        // Runa, której dysk (MagiaBookIcon) służy za ikonę Księgi.
        internal static readonly MagiaRuneId IconRune = MagiaRuneId.Light;

    }
}
