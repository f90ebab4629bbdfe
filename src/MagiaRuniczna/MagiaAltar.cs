/*
 * Adds a hammer piece cloned from a vanilla building piece and an item cloned from SurtlingCore
 * through Jotunn, and uses Harmony to restrict where the piece may be placed and when it may be
 * removed. Bind runs first: it creates the config entries and hooks their change events. Register
 * then adds translations and defers all prefab work to OnVanilla, which builds the item and then
 * the piece once vanilla prefabs exist. Apply captures private Player fields and installs the
 * placement and removal patches that read them. The static properties read config live, with
 * literal fallbacks before Bind, and ApplyBuildRules keeps the piece's cost and station in step
 * with config, using s_buildSig to skip repeat work.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    // Ołtarz lotu: element budowalny stawiany tylko na statku (jeden na statek),
    // z cokołem na eitr i miejscem na Runiczne Serca; podnosi sufit lotu statku.
    public static class MagiaAltar
    {
        /// <summary>
        /// Used both as the name of the cloned piece prefab and as the name IsAltarName matches, so
        /// the placement and removal patches find the piece by it.
        /// </summary>
        public const string PiecePrefabName = "MagiaRuniczna_OltarzLotu";
        public const string PieceToken = "$piece_magiaruniczna_oltarz";
        /// <summary>
        /// Looked up by this name in ObjectDB by EnsureHeartKostkaOnPrefab and GiveHeart, so it
        /// must match the name passed to CustomItem in BuildHeart.
        /// </summary>
        public const string HeartPrefabName = "MagiaRuniczna_RuniczneSerce";
        public const string HeartToken = "$item_magiaruniczna_serce";

        private const string PieceDescToken = "$piece_magiaruniczna_oltarz_desc";
        private const string HeartDescToken = "$item_magiaruniczna_serce_desc";
        /// <summary>
        /// Written as Item:count pairs separated by commas. It is never used raw for the piece: it
        /// always goes through MagiaAltarRules.BuildRecipeEffective together with BuildNoSilver
        /// first.
        /// </summary>
        private const string BuildRecipeDefault = "Stone:20,FineWood:10,MagiaRuniczna_GwiezdnaStal:4,Silver:6";
        private const string HeartRecipeDefault = "SurtlingCore:1,BlackMetal:2,Crystal:2,Tar:6";
        /// <summary>
        /// Every entry bound under this section carries IsAdminOnly; only VisualCfg lives in a
        /// different section and has no attributes.
        /// </summary>
        private const string SyncedSection = "0 - Ksiega Run (synchronizowane)";
        private const string IconName = "OltarzIkona";

        /// <summary>
        /// All of these stay null until Bind runs, which is why every property below checks for
        /// null and falls back to a literal default.
        /// </summary>
        internal static ConfigEntry<float> CapCfg;
        internal static ConfigEntry<float> UpkeepCfg;
        internal static ConfigEntry<float> HeartMinutesCfg;
        internal static ConfigEntry<float> CeilingCfg;
        internal static ConfigEntry<int> HeartsMaxCfg;
        internal static ConfigEntry<bool> HeartFreeCfg;
        internal static ConfigEntry<bool> BuildNoSilverCfg;
        internal static ConfigEntry<bool> VisualCfg;
        internal static ConfigEntry<string> BuildRecipeCfg;
        internal static ConfigEntry<string> HeartRecipeCfg;
        internal static ConfigEntry<string> HeartStationCfg;

        /// <summary>
        /// Set only at the very end of BuildPiece, after the piece has been handed to PieceManager;
        /// HeartRegistered is set right after ItemManager.AddItem in BuildHeart. OnVanilla reads
        /// both to decide which warnings to log.
        /// </summary>
        internal static bool Registered;
        internal static bool HeartRegistered;

        /// <summary>
        /// Kept so that ApplyRecipes can reach the item's Jotunn recipe and
        /// EnsureHeartKostkaOnPrefab can swap its icon after registration.
        /// </summary>
        private static CustomItem s_heartItem;
        /// <summary>
        /// Null until BuildPiece succeeds. While it is null, ApplyBuildRules and BuildRulesCheck
        /// return at once without doing anything.
        /// </summary>
        private static GameObject s_piecePrefab;
        /// <summary>
        /// Delegates to the private Player fields m_placementGhost and m_placementStatus, created
        /// in Apply before any patch that calls them is installed.
        /// </summary>
        private static AccessTools.FieldRef<Player, GameObject> s_ghost;
        private static AccessTools.FieldRef<Player, Player.PlacementStatus> s_status;
        /// <summary>
        /// Time.time of the last rejection message from TryPlacePrefix; messages closer together
        /// than 2 seconds are not shown.
        /// </summary>
        private static float s_lastMsg;
        /// <summary>
        /// Signature of the last state ApplyBuildRules applied, built from noSilver, the recipe
        /// text and whether the station is null. An example is "True|Stone:20,...|True". A call
        /// without force does nothing when the freshly built signature equals this one.
        /// </summary>
        private static string s_buildSig;

        /// <summary>
        /// Set by AltarIconSprite. IconFromFile becomes true only when the sprite came from ResIcon
        /// rather than from the generated texture.
        /// </summary>
        internal static Sprite IconSprite;
        internal static bool IconFromFile;
        /// <summary>
        /// Name passed to MagiaRuneStation.LoadSprite when looking for the hammer icon.
        /// </summary>
        internal const string ResIcon = "MagiaRuniczna.Oltarz.icon.png";

        /// <summary>
        /// Makes the diagnostic log in EnsureHeartKostkaOnPrefab print only once per process,
        /// however often that method is called.
        /// </summary>
        private static bool s_serceLogged;

        internal static GameObject PiecePrefab
        {
            get { return s_piecePrefab; }
        }

        /// <summary>
        /// Falls back to 1200 before Bind, then is clamped by MagiaAltarRules.Clamp to 100..5000,
        /// the same range as the config entry.
        /// </summary>
        internal static float Cap
        {
            get { return MagiaAltarRules.Clamp(CapCfg != null ? CapCfg.Value : 1200f, 100f, 5000f); }
        }

        /// <summary>
        /// Callers get the result of MagiaShipFlightRules.CeilingFor with the fixed arguments true
        /// and 3, not the raw config value; before Bind the configured height is taken as 100.
        /// </summary>
        internal static float FlightCeiling
        {
            get { return MagiaShipFlightRules.CeilingFor(true, 3, CeilingCfg != null ? CeilingCfg.Value : 100f); }
        }

        /// <summary>
        /// Before Bind the configured rate is taken as 3; the value actually returned comes from
        /// MagiaAltarRules.UpkeepRate.
        /// </summary>
        internal static float Upkeep
        {
            get { return MagiaAltarRules.UpkeepRate(UpkeepCfg != null ? UpkeepCfg.Value : 3f); }
        }

        /// <summary>
        /// Configured in minutes (12 before Bind) and passed through MagiaAltarRules.HeartSeconds,
        /// so callers get seconds.
        /// </summary>
        internal static float HeartSeconds
        {
            get { return MagiaAltarRules.HeartSeconds(HeartMinutesCfg != null ? HeartMinutesCfg.Value : 12f); }
        }

        /// <summary>
        /// Before Bind the count is taken as 2; MagiaAltarRules.ClampHearts limits what is
        /// returned.
        /// </summary>
        internal static int HeartsMax
        {
            get { return MagiaAltarRules.ClampHearts(HeartsMaxCfg != null ? HeartsMaxCfg.Value : 2); }
        }

        /// <summary>
        /// False while the entry is unbound, so before Bind the piece keeps its full recipe and its
        /// crafting station.
        /// </summary>
        internal static bool BuildNoSilver
        {
            get { return BuildNoSilverCfg != null && BuildNoSilverCfg.Value; }
        }

        /// <summary>
        /// Unlike the other flags this defaults to true when the entry is null, so the richer
        /// visuals stay on before Bind.
        /// </summary>
        internal static bool VisualOn
        {
            get { return VisualCfg == null || VisualCfg.Value; }
        }

        /// <summary>
        /// False while unbound, so the Heart is never free until config says so.
        /// </summary>
        internal static bool HeartFree
        {
            get { return HeartFreeCfg != null && HeartFreeCfg.Value; }
        }

        /// <summary>
        /// Must run before ApplyRecipes can work, because ApplyRecipes reads BuildRecipeCfg.Value,
        /// HeartRecipeCfg.Value and HeartStationCfg.Value with no null checks; an exception there
        /// is only caught and logged.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // Bound with no attributes in a separate section, so each machine keeps its own value.
            VisualCfg = cfg.Bind("1 - Grimuar", "OltarzWyglad2V1", true, new ConfigDescription(
                "0.40.174: nowe efekty wyglądu Ołtarza lotu na tym komputerze (iskry i łuki energii między kolumnami, warstwy i pierścienie wokół kuli, wirujące cząstki). Domyślnie włączone. Wyłącz na słabym komputerze: ołtarz zostaje prosty jak w 0.40.173 (kula, pierścień, kolumny, światło) z teksturami cokołu. Ustawienie lokalne, nie zależy od serwera ani innych graczy.",
                null));
            // The range matches the clamp in Cap, so a value that passes validation is never cut
            // further there.
            CapCfg = cfg.Bind(SyncedSection, "OltarzPojemnoscEitruV2", 1200f, new ConfigDescription(
                "0.40.173: ile eitru mieści cokół Ołtarza lotu (dolewanie przytrzymaniem E, jak do słupa). Domyślnie 1200 (do 0.40.172 klucz OltarzPojemnoscEitruV1 = 1000, porzucony). Pula zapisana w ołtarzu zostaje; dolewanie do nowej pojemności.",
                new AcceptableValueRange<float>(100f, 5000f),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
            CeilingCfg = cfg.Bind(SyncedSection, "OltarzSufitLotuV1", 100f, new ConfigDescription(
                "0.40.173: najwyższy sufit lotu z Ołtarza lotu w metrach nad powierzchnią (morze, grunt albo kadłub, co najwyżej). Domyślnie 100. Twarda granica 250 m nad poziomem morza zostaje. Lot ze słupa Ansuz bez zmian (25 i 45 m).",
                new AcceptableValueRange<float>(10f, 250f),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
            UpkeepCfg = cfg.Bind(SyncedSection, "OltarzZuzycieEitruV1", 3f, new ConfigDescription(
                "0.40.162: eitr na sekundę w locie z ołtarza (Shift: razy StatekLotShiftKosztV1). Start lotu kosztuje 50 eitru jak dotąd.",
                new AcceptableValueRange<float>(0.5f, 20f),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
            HeartMinutesCfg = cfg.Bind(SyncedSection, "SerceMinutyLotuV1", 12f, new ConfigDescription(
                "0.40.162: ile minut lotu daje jedno Runiczne Serce (pali się tylko w locie; po wypaleniu znika, eitr w cokole zostaje).",
                new AcceptableValueRange<float>(0.5f, 120f),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
            HeartsMaxCfg = cfg.Bind(SyncedSection, "OltarzSercaMaxV1", 2, new ConfigDescription(
                "0.40.162: ile Runicznych Serc mieści ołtarz.",
                new AcceptableValueRange<int>(1, 10),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
            HeartFreeCfg = cfg.Bind(SyncedSection, "OltarzSerceBezKosztuV2", false, new ConfigDescription(
                "0.40.865: FAŁSZ (domyślnie): przycisk wymaga Runicznego Serca w ekwipunku (wytwarza się je w Kręgu run → Tworzenie) i je zabiera. PRAWDA (tryb testowy): przycisk „Dodaj Runiczne Serce” w panelu ołtarza wkłada Serce bez zabierania przedmiotu z ekwipunku (Serce nie jest produkowane, ale nic nie kosztuje). FAŁSZ: przycisk wymaga Runicznego Serca w ekwipunku i je zabiera.",
                null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
            BuildRecipeCfg = cfg.Bind(SyncedSection, "OltarzPrzepisV2", BuildRecipeDefault, new ConfigDescription(
                "0.40.162: koszt budowy ołtarza w młotku (stół rzemieślnika: warsztat), zapis Przedmiot:ile oddzielone przecinkami.",
                null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
            BuildNoSilverCfg = cfg.Bind(SyncedSection, "OltarzBudowaBezSrebraIWarsztatuV2", false, new ConfigDescription(
                "0.40.167: PRAWDA (domyślnie, na czas gry bez dostępu do srebra): budowa Ołtarza lotu kosztuje tylko kamień i szlachetne drewno (liczby z klucza OltarzPrzepisV1 bez srebra) i NIE wymaga stołu rzemieślnika w pobliżu, więc da się go postawić na pokładzie na morzu. FAŁSZ: koszt i stół jak w 0.40.166 (cały przepis z OltarzPrzepisV1 ze srebrem i stół rzemieślnika). Ołtarz nadal stawia się tylko na statku, jeden na statek. Każdy gracz stosuje klucz u siebie (gość dostaje wartość z serwera, gdy serwer ma moda).",
                null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
            HeartRecipeCfg = cfg.Bind(SyncedSection, "SercePrzepisV1", HeartRecipeDefault, new ConfigDescription(
                "0.40.162: przepis na Runiczne Serce (zwykła receptura gry), zapis Przedmiot:ile oddzielone przecinkami.",
                null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
            HeartStationCfg = cfg.Bind(SyncedSection, "SerceStacjaV1", "piece_artisanstation", new ConfigDescription(
                "0.40.162: stół, przy którym robi się Runiczne Serce (nazwa prefabu stacji; domyślnie stół rzemieślnika).",
                null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));

            // The free-Heart warning is logged once at bind time and again on every change of the
            // key, but only while the value is true.
            HeartFreeCfg.SettingChanged += (s, e) => WarnFreeHeart("zmiana klucza");
            WarnFreeHeart("start");
            // Any change to the four recipe or station keys re-runs ApplyRecipes. Cap, ceiling,
            // upkeep and Heart entries need no handler because their properties read the entry on
            // every access.
            BuildRecipeCfg.SettingChanged += (s, e) => ApplyRecipes();
            BuildNoSilverCfg.SettingChanged += (s, e) => ApplyRecipes();
            HeartRecipeCfg.SettingChanged += (s, e) => ApplyRecipes();
            HeartStationCfg.SettingChanged += (s, e) => ApplyRecipes();
        }

        /// <summary>
        /// Only adds translations and subscribes to the vanilla-prefab event; nothing is cloned
        /// here. If this throws, OnVanilla is never subscribed, and only the fallback warning is
        /// logged.
        /// </summary>
        public static void Register()
        {
            try
            {
                CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
                // Keys are written without the $ that the tokens above carry; the description
                // texts are empty.
                var texts = new Dictionary<string, string>
                {
                    { "piece_magiaruniczna_oltarz", "Ołtarz lotu" },
                    { "piece_magiaruniczna_oltarz_desc", "" },
                    { "item_magiaruniczna_serce", "Runiczne Serce" },
                    { "item_magiaruniczna_serce_desc", "" }
                };
                localization.AddTranslation("Polish", texts);
                // The English table is a separate copy of the Polish one, so both languages show
                // the same text.
                localization.AddTranslation("English", new Dictionary<string, string>(texts));
                PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
            }
            catch (Exception e)
            {
                MagiaRunicznaPlugin.Log?.LogWarning("Ołtarz lotu: rejestracja " + e.Message);
                FallbackWarn("wyjątek przy rejestracji tłumaczeń: " + e.Message);
            }
        }

        /// <summary>
        /// Unsubscribes first so the work runs only once even if the event fires again. The Heart
        /// and the piece are built in separate try blocks, so an exception in one does not stop the
        /// other; the flags then decide which warnings to log.
        /// </summary>
        private static void OnVanilla()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            try
            {
                BuildHeart();
            }
            catch (Exception e)
            {
                MagiaRunicznaPlugin.Log?.LogError("Runiczne Serce: " + e);
            }
            try
            {
                BuildPiece();
            }
            catch (Exception e)
            {
                MagiaRunicznaPlugin.Log?.LogError("Ołtarz lotu: " + e);
            }
            // Registered is false when BuildPiece returned early, for example when no base piece
            // or clone was found, or when it threw.
            if (!Registered)
            {
                FallbackWarn("element nie został dodany do młotka (szczegóły w błędzie powyżej)");
            }
            if (!HeartRegistered)
            {
                MagiaRunicznaPlugin.Log?.LogWarning("Runiczne Serce: NIE zarejestrowane (przedmiot niedostępny, szczegóły w błędzie powyżej).");
            }
        }

        /// <summary>
        /// Writes a warning and nothing more; it changes no setting.
        /// </summary>
        internal static void FallbackWarn(string why)
        {
            MagiaRunicznaPlugin.Log?.LogWarning("Ołtarz lotu: NIE zarejestrowany (" + why + "). Awaryjnie lot statkiem ze słupa z Ansuz L3/L4 działa jak przy LotZeSlupaAnsuzV1 = prawda.");
        }

        internal static void WarnFreeHeart(string when)
        {
            if (HeartFree)
            {
                MagiaRunicznaPlugin.Log?.LogWarning("Ołtarz lotu (" + when + "): OltarzSerceBezKosztuV2 = prawda – przycisk Dodaj Runiczne Serce wkłada Serce za darmo, bez zabierania przedmiotu z ekwipunku (i przy rozbiórce Serca nie wypadają). Ustaw fałsz, gdy Serce da się już wytworzyć.");
            }
        }

        /// <summary>
        /// Each name and count pair yielded by MagiaAltarRules.ParseRecipe becomes one Jotunn
        /// RequirementConfig with 0 per level and recover set to true.
        /// </summary>
        private static RequirementConfig[] Reqs(string text)
        {
            var list = new List<RequirementConfig>();
            foreach (KeyValuePair<string, int> entry in MagiaAltarRules.ParseRecipe(text))
            {
                list.Add(new RequirementConfig(entry.Key, entry.Value, 0, true));
            }
            return list.ToArray();
        }

        /// <summary>
        /// Uses the whole texture with a centered pivot and 100 pixels per unit.
        /// </summary>
        private static Sprite ToSprite(Texture2D texture)
        {
            return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// Tries the sprite from ResIcon first and otherwise generates a 128-pixel texture through
        /// MagiaAltarModel. Any failure returns null, so the piece is still registered, just
        /// without an icon.
        /// </summary>
        private static Sprite AltarIconSprite()
        {
            try
            {
                Sprite fromFile = null;
                // A separate try is needed so that an exception while loading the file still lets
                // the code reach the generated fallback below.
                try
                {
                    fromFile = MagiaRuneStation.LoadSprite(ResIcon);
                }
                catch (Exception e)
                {
                    MagiaLog.Site("MagiaAltar.IconFile", e);
                }
                if (fromFile != null)
                {
                    IconSprite = fromFile;
                    IconSprite.name = IconName;
                    IconFromFile = true;
                    // MagiaAltarModel.IconSource is set only on the file path; the generated path
                    // leaves it as it was.
                    MagiaAltarModel.IconSource = "plik";
                    MagiaRunicznaPlugin.Log?.LogInfo("Ołtarz lotu: ikona w młotku – plik");
                    return IconSprite;
                }
                Texture2D texture = MagiaAltarModel.IconTexture(128);
                if (texture == null)
                {
                    return null;
                }
                IconSprite = ToSprite(texture);
                IconSprite.name = IconName;
                return IconSprite;
            }
            catch (Exception e)
            {
                MagiaRunicznaPlugin.Log?.LogError("Ołtarz lotu: ikona w młotku nie powstała (ołtarz zostaje zarejestrowany): " + e);
                return null;
            }
        }

        /// <summary>
        /// Clones SurtlingCore and rewrites its shared data, replaces its model with the cube
        /// visual, and registers it with ItemManager. The ItemConfig has no requirements, and
        /// HeartRecipeCfg is only written to the log here.
        /// </summary>
        private static void BuildHeart()
        {
            var config = new ItemConfig
            {
                Name = HeartToken,
                Description = HeartDescToken,
                Amount = 1,
                Weight = 0.5f,
                StackSize = 5,
                Icons = new[] { HeartItemIcon() }
            };
            s_heartItem = new CustomItem(HeartPrefabName, "SurtlingCore", config);
            // Name, description and stack size are written again directly into the shared item
            // data, on top of what the ItemConfig already set.
            ItemDrop.ItemData.SharedData shared = s_heartItem.ItemDrop.m_itemData.m_shared;
            shared.m_name = HeartToken;
            shared.m_description = HeartDescToken;
            shared.m_maxStackSize = 5;
            shared.m_teleportable = true;
            try
            {
                // The visual is swapped before AddItem, so the registered prefab already carries
                // the cube. A failure here is logged, and the item is still added with whatever is
                // left on the clone.
                ApplyHeartKostkaVisual(s_heartItem.ItemPrefab);
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaAltar.HeartKostka", e);
            }
            ItemManager.Instance.AddItem(s_heartItem);
            // Set before EnsureHeartKostkaOnPrefab runs, so a failure in that step does not mark
            // the item as unregistered.
            HeartRegistered = true;
            try
            {
                // Returns without changes while ObjectDB.instance is null or the prefab is not yet
                // in it, which is why it is internal and safe to call again later.
                EnsureHeartKostkaOnPrefab();
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaAltar.HeartEnsure", e);
            }
            string recipe = HeartRecipeCfg != null ? HeartRecipeCfg.Value : HeartRecipeDefault;
            MagiaRunicznaPlugin.Log?.LogInfo("Runiczne Serce: dodane (klon SurtlingCore, Kostka v5, bez stołu – wytwarzanie w Kręgu Tworzenie, przepis " + recipe + ").");
        }

        /// <summary>
        /// Falls back to a generated 64-pixel texture when MagiaBifrostHeartKostka has no sprite.
        /// </summary>
        private static Sprite HeartItemIcon()
        {
            Sprite icon = MagiaBifrostHeartKostka.IconSprite();
            if (icon != null)
            {
                return icon;
            }
            return ToSprite(MagiaAltarModel.HeartTexture(true, 64));
        }

        /// <summary>
        /// Strips all child objects, every collider, the MeshFilter and the MeshRenderer from the
        /// root, attaches the cube model at scale 0.78, and adds a 0.18 m BoxCollider centered on
        /// the root so the item still has a collider. A missing atlas only triggers a warning; the
        /// rebuild still goes ahead.
        /// </summary>
        private static void ApplyHeartKostkaVisual(GameObject go)
        {
            if (go == null)
            {
                return;
            }
            if (!MagiaConverterCube.EnsureMaterials() || MagiaConverterCube.Atlas == null)
            {
                MagiaRunicznaPlugin.Log?.LogWarning("Runiczne Serce: atlas Kostki niedostępny – wygląd zapasowy.");
            }
            // Runs backwards because each DestroyImmediate removes a child at once and shifts the
            // indices of the later ones.
            for (int i = go.transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
            }
            foreach (Collider collider in go.GetComponents<Collider>())
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }
            MeshFilter filter = go.GetComponent<MeshFilter>();
            if (filter != null)
            {
                UnityEngine.Object.DestroyImmediate(filter);
            }
            MeshRenderer renderer = go.GetComponent<MeshRenderer>();
            if (renderer != null)
            {
                UnityEngine.Object.DestroyImmediate(renderer);
            }
            MagiaConverterCube.AttachSerceV5(go.transform, 0.78f, true);
            float size = 0.18f;
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = new Vector3(size, size, size);
            box.center = Vector3.zero;
        }

        internal static GameObject AttachHeartKostkaTo(Transform parent, float scale, bool drift)
        {
            return MagiaConverterCube.AttachSerceV5(parent, scale, drift);
        }

        internal static GameObject AttachConverterHeartTo(Transform parent, float scale)
        {
            return MagiaConverterCube.AttachConverterHeart(parent, scale);
        }

        /// <summary>
        /// Can be called repeatedly. The visual is rebuilt only when
        /// MagiaBifrostHeartKostka.LooksLikeV5 says the prefab does not already carry it, and the
        /// item's icon is replaced with HeartItemIcon.
        /// </summary>
        internal static void EnsureHeartKostkaOnPrefab()
        {
            try
            {
                MagiaConverterCube.EnsureMaterials();
                if (ObjectDB.instance == null)
                {
                    return;
                }
                GameObject prefab = ObjectDB.instance.GetItemPrefab(HeartPrefabName);
                if (prefab == null)
                {
                    return;
                }
                if (!MagiaBifrostHeartKostka.LooksLikeV5(prefab.transform))
                {
                    ApplyHeartKostkaVisual(prefab);
                }
                try
                {
                    if (s_heartItem != null && s_heartItem.ItemDrop != null)
                    {
                        Sprite icon = HeartItemIcon();
                        if (icon != null)
                        {
                            s_heartItem.ItemDrop.m_itemData.m_shared.m_icons = new[] { icon };
                        }
                    }
                }
                catch (Exception e)
                {
                    MagiaLog.Site("MagiaAltar.HeartIconRefresh", e);
                }
                // A one-time diagnostic: it reads the second shared material of the MeshRenderer
                // on the child named SerceKostka and whether its mesh name contains "Prosta". Any
                // missing link is logged as "null" or "-" rather than throwing.
                if (!s_serceLogged)
                {
                    s_serceLogged = true;
                    Transform cube = prefab.transform.Find("SerceKostka");
                    MeshRenderer renderer = cube != null ? cube.GetComponent<MeshRenderer>() : null;
                    Material material = renderer != null && renderer.sharedMaterials != null && renderer.sharedMaterials.Length > 1
                        ? renderer.sharedMaterials[1]
                        : null;
                    Texture texture = material != null ? material.mainTexture : null;
                    MeshFilter filter = renderer != null ? renderer.GetComponent<MeshFilter>() : null;
                    bool plainMesh = renderer != null && filter != null && filter.sharedMesh != null && filter.sharedMesh.name.Contains("Prosta");
                    MagiaRunicznaPlugin.Log?.LogInfo("[663-serce] mat=" + (material != null ? material.name : "null")
                        + " shader=" + (material != null && material.shader != null ? material.shader.name : "null")
                        + " tex=" + (texture != null ? texture.name : "null")
                        + " size=" + (texture != null ? texture.width + "x" + texture.height : "-")
                        + " atlasReady=" + (MagiaConverterCube.Atlas != null)
                        + " plainMesh=" + plainMesh);
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaAltar.EnsureHeartKostka", e);
            }
        }

        /// <summary>
        /// Gives one Heart and returns true whether it went into the inventory or was dropped on
        /// the ground. It returns false only when the player, ObjectDB, the prefab or its ItemDrop
        /// is missing, or when an exception occurs.
        /// </summary>
        internal static bool GiveHeart(Player player)
        {
            try
            {
                if (player == null || ObjectDB.instance == null)
                {
                    return false;
                }
                GameObject prefab = ObjectDB.instance.GetItemPrefab(HeartPrefabName);
                if (prefab == null)
                {
                    return false;
                }
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop == null)
                {
                    return false;
                }
                // The item is cloned so that setting the stack size and drop prefab does not
                // change the prefab's own ItemData.
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = 1;
                Inventory inventory = player.GetInventory();
                if (inventory != null && inventory.AddItem(item))
                {
                    return true;
                }
                // When the inventory refuses the item, it is dropped 0.8 m in front of the player
                // and 0.5 m up, and the player is told.
                Vector3 dropPos = player.transform.position + player.transform.forward * 0.8f + Vector3.up * 0.5f;
                ItemDrop.DropItem(item, 1, dropPos, Quaternion.identity);
                player.Message(MessageHud.MessageType.Center, MagiaLang.L("Plecak pełny – Runiczne Serce leży przed tobą", "Inventory full – the Runic Heart lies in front of you"));
                return true;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaAltar.GiveHeart", e);
                return false;
            }
        }

        /// <summary>
        /// Clones the first available vanilla piece, strips its visuals and colliders, builds the
        /// altar model on it, points WearNTear at that model, and registers it with the hammer
        /// through a PieceConfig. Any early return leaves Registered false, and OnVanilla then logs
        /// the fallback warning.
        /// </summary>
        private static void BuildPiece()
        {
            string baseName = null;
            // Candidates are tried in this order. The first one that PrefabManager returns and
            // that has a Piece component is used as the base.
            foreach (string candidate in new[] { "stone_pillar", "stone_wall_1x1", "wood_pole" })
            {
                GameObject probe = null;
                try
                {
                    probe = PrefabManager.Instance.GetPrefab(candidate);
                }
                catch (Exception e)
                {
                    MagiaLog.Site("MagiaAltar.BuildPiece#probe", e);
                }
                if (probe != null && probe.GetComponent<Piece>() != null)
                {
                    baseName = candidate;
                    break;
                }
            }
            if (baseName == null)
            {
                MagiaRunicznaPlugin.Log?.LogError("Ołtarz lotu: brak elementu z gry do skopiowania.");
                return;
            }

            // When MakeMaterials fails or throws, the piece is still built, but on the simple
            // model below.
            bool materialsReady = false;
            try
            {
                materialsReady = MagiaAltarModel.MakeMaterials();
            }
            catch (Exception e)
            {
                MagiaRunicznaPlugin.Log?.LogError("Ołtarz lotu: materiały modelu nie powstały, użyję prostego modelu: " + e);
            }
            if (!materialsReady)
            {
                MagiaRunicznaPlugin.Log?.LogError("Ołtarz lotu: " + MagiaAltarModel.ShaderUsed + " – materiały modelu niedostępne, użyję prostego modelu zapasowego (element i tak zostanie dodany).");
            }

            // The PieceConfig gets the cost and station already adjusted for BuildNoSilver;
            // ApplyBuildRules later corrects the live Piece if the key changes.
            string buildRecipe = BuildRecipeCfg != null ? BuildRecipeCfg.Value : BuildRecipeDefault;
            var config = new PieceConfig
            {
                Name = PieceToken,
                Description = PieceDescToken,
                PieceTable = "Hammer",
                Category = "Rune World",
                CraftingStation = MagiaAltarRules.BuildStationEffective(BuildNoSilver),
                Icon = AltarIconSprite(),
                Requirements = Reqs(MagiaAltarRules.BuildRecipeEffective(buildRecipe, BuildNoSilver))
            };

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PiecePrefabName, baseName);
            if (prefab == null)
            {
                MagiaRunicznaPlugin.Log?.LogError("Ołtarz lotu: kopia " + baseName + " się nie udała.");
                return;
            }
            // The LODGroup is removed along with the renderers it pointed at, so no stale
            // level-of-detail data stays on the clone.
            LODGroup lod = prefab.GetComponent<LODGroup>();
            if (lod != null)
            {
                UnityEngine.Object.DestroyImmediate(lod);
            }
            foreach (Collider collider in prefab.GetComponents<Collider>())
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }
            MeshRenderer renderer = prefab.GetComponent<MeshRenderer>();
            if (renderer != null)
            {
                UnityEngine.Object.DestroyImmediate(renderer);
            }
            MeshFilter filter = prefab.GetComponent<MeshFilter>();
            if (filter != null)
            {
                UnityEngine.Object.DestroyImmediate(filter);
            }
            for (int i = prefab.transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(prefab.transform.GetChild(i).gameObject);
            }

            // Falls back to the clone's own layer if no layer named "piece" exists.
            int layer = LayerMask.NameToLayer("piece");
            if (layer < 0)
            {
                layer = prefab.layer;
            }

            GameObject model = null;
            try
            {
                // Throwing sends the missing-materials case down the same catch path as a failed
                // full build, so there is only one fallback route.
                if (!materialsReady)
                {
                    throw new InvalidOperationException("brak materiałów modelu");
                }
                model = MagiaAltarModel.Build(prefab.transform, layer);
            }
            catch (Exception e)
            {
                MagiaRunicznaPlugin.Log?.LogError("Ołtarz lotu: model pełny się nie zbudował, użyję prostego modelu zapasowego: " + e);
                // Children left over from a partly built full model are cleared first, so the
                // simple model does not stack on top of them.
                for (int i = prefab.transform.childCount - 1; i >= 0; i--)
                {
                    UnityEngine.Object.DestroyImmediate(prefab.transform.GetChild(i).gameObject);
                }
                model = MagiaAltarModel.BuildSimple(prefab.transform, layer);
            }

            // All three damage states show the same model, so a worn or broken altar never
            // switches to an object that was removed above; the wet variant is cleared.
            WearNTear wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                wear.m_new = model;
                wear.m_worn = model;
                wear.m_broken = model;
                wear.m_wet = null;
                wear.m_noSupportWear = false;
            }
            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = PieceToken;
                piece.m_description = PieceDescToken;
            }
            MagiaPieceRules.PlaceAnywhere(piece, "Ołtarz lotu");
            prefab.AddComponent<MagiaAltarPiece>();
            // Every altar instance gets MagiaAltarPiece, which the removal patches and the
            // one-per-ship count look for, and MagiaShipPin with FullRot enabled.
            MagiaShipPin.Attach(prefab).FullRot = true;

            var customPiece = new CustomPiece(prefab, config);
            PieceManager.Instance.AddPiece(customPiece);
            s_piecePrefab = prefab;
            Registered = true;
            // Without force this only changes the live Piece when BuildNoSilver is true, since the
            // PieceConfig above already covers the other case.
            ApplyBuildRules(false);

            MagiaRunicznaPlugin.Log?.LogInfo("Ołtarz lotu: dodany do młotka (kopia " + baseName
                + ", shader " + MagiaAltarModel.ShaderUsed
                + ", koszt " + MagiaAltarRules.BuildRecipeEffective(buildRecipe, BuildNoSilver)
                + ", stół: " + (BuildNoSilver ? "brak (OltarzBudowaBezSrebraIWarsztatuV1 = prawda)" : "piece_workbench")
                + ").");
        }

        /// <summary>
        /// Re-runs the build rules with force, then empties and disables the Jotunn recipe of the
        /// Heart item if one exists, so the Heart cannot be crafted through that recipe object. The
        /// Heart recipe and station keys only appear in the log here.
        /// </summary>
        internal static void ApplyRecipes()
        {
            try
            {
                ApplyBuildRules(true);
                if (s_heartItem != null && s_heartItem.Recipe != null && s_heartItem.Recipe.Recipe != null)
                {
                    Recipe recipe = s_heartItem.Recipe.Recipe;
                    recipe.m_resources = Array.Empty<Piece.Requirement>();
                    recipe.m_craftingStation = null;
                    recipe.m_enabled = false;
                }
                MagiaRunicznaPlugin.Log?.LogInfo("Ołtarz lotu: przepisy z konfiguracji zastosowane (ołtarz "
                    + MagiaAltarRules.BuildRecipeEffective(BuildRecipeCfg.Value, BuildNoSilver)
                    + (BuildNoSilver ? ", bez stołu" : ", stół piece_workbench")
                    + "; Serce " + HeartRecipeCfg.Value + ", stacja " + HeartStationCfg.Value + ").");
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaAltar.ApplyRecipes", e);
            }
        }

        /// <summary>
        /// With force it always applies; without force it applies only when noSilver is true and
        /// the state signature has changed. Example: with noSilver true and the workbench still
        /// set, the signature ends in False and differs from the stored one, so the station is
        /// cleared. The stored signature then ends in True, and the next call without force skips
        /// everything.
        /// </summary>
        internal static void ApplyBuildRules(bool force)
        {
            try
            {
                if (s_piecePrefab == null)
                {
                    return;
                }
                Piece piece = s_piecePrefab.GetComponent<Piece>();
                if (piece == null)
                {
                    return;
                }
                bool noSilver = BuildNoSilver;
                // When noSilver is false and force is false, nothing is touched, even if the
                // station or the cost differs from config.
                if (!noSilver && !force)
                {
                    return;
                }
                string recipe = BuildRecipeCfg != null ? BuildRecipeCfg.Value : BuildRecipeDefault;
                string sig = noSilver + "|" + recipe + "|" + (piece.m_craftingStation == null);
                if (!force && sig == s_buildSig)
                {
                    return;
                }
                Piece.Requirement[] requirements = ReqList(MagiaAltarRules.BuildRecipeEffective(recipe, noSilver));
                // A recipe in which no name resolves keeps the old cost instead of wiping it,
                // except in no-silver mode, where even an empty list is applied.
                if (requirements.Length != 0 || noSilver)
                {
                    piece.m_resources = requirements;
                }
                if (noSilver)
                {
                    piece.m_craftingStation = null;
                }
                else if (piece.m_craftingStation == null)
                {
                    // When the station is restored, the workbench comes from the prefab cache. If
                    // it is not found, the piece stays without a station, and the signature below
                    // records that.
                    GameObject workbench = PrefabManager.Cache.GetPrefab<GameObject>("piece_workbench");
                    CraftingStation station = workbench != null ? workbench.GetComponent<CraftingStation>() : null;
                    if (station != null)
                    {
                        piece.m_craftingStation = station;
                    }
                }
                // The signature is rebuilt after the changes because the station may have just
                // changed, which keeps the next call without force from redoing the same work.
                s_buildSig = noSilver + "|" + recipe + "|" + (piece.m_craftingStation == null);
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaAltar.ApplyBuildRules", e);
            }
        }

        /// <summary>
        /// Returns an empty string when there is no piece prefab or when nothing disagrees with
        /// config. Checks are made only in no-silver mode: no Silver, no station, and both Stone
        /// and FineWood, matched by item prefab name. Each problem found adds its own text ending
        /// in "; ".
        /// </summary>
        internal static string BuildRulesCheck()
        {
            if (s_piecePrefab == null)
            {
                return "";
            }
            Piece piece = s_piecePrefab.GetComponent<Piece>();
            if (piece == null)
            {
                return "brak Piece";
            }
            bool hasSilver = false;
            bool hasStone = false;
            bool hasFineWood = false;
            if (piece.m_resources != null)
            {
                foreach (Piece.Requirement req in piece.m_resources)
                {
                    string name = req != null && req.m_resItem != null ? req.m_resItem.name : "";
                    if (name == "Silver")
                    {
                        hasSilver = true;
                    }
                    else if (name == "Stone")
                    {
                        hasStone = true;
                    }
                    else if (name == "FineWood")
                    {
                        hasFineWood = true;
                    }
                }
            }
            if (BuildNoSilver)
            {
                return (hasSilver ? "srebro w koszcie mimo klucza; " : "")
                    + (piece.m_craftingStation != null ? "stół wymagany mimo klucza; " : "")
                    + (hasStone && hasFineWood ? "" : "brak kamienia lub szlachetnego drewna w koszcie; ");
            }
            return "";
        }

        /// <summary>
        /// Installed as a prefix on Player.SetupPlacementGhost, so the build rules are reapplied
        /// whenever a placement ghost is created. The signature check keeps repeat calls down to a
        /// string comparison.
        /// </summary>
        private static void SetupGhostPrefix()
        {
            ApplyBuildRules(false);
        }

        /// <summary>
        /// Resolves each name through the prefab cache into a Piece.Requirement. Names with no
        /// ItemDrop are logged and skipped, so the array can be shorter than the recipe or even
        /// empty.
        /// </summary>
        private static Piece.Requirement[] ReqList(string text)
        {
            var list = new List<Piece.Requirement>();
            foreach (KeyValuePair<string, int> entry in MagiaAltarRules.ParseRecipe(text))
            {
                GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(entry.Key);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    MagiaRunicznaPlugin.Log?.LogWarning("Ołtarz lotu: nieznany składnik przepisu '" + entry.Key + "' (pominięty)");
                }
                else
                {
                    list.Add(new Piece.Requirement
                    {
                        m_resItem = drop,
                        m_amount = entry.Value,
                        m_amountPerLevel = 0,
                        m_recover = true
                    });
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// The field refs are created first. If creating them throws, the catch skips every patch,
        /// so no prefix ever runs with null refs. Each target method is looked up separately, so a
        /// missing one only skips its own patch, and a warning is logged if either removal gate is
        /// missing.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            try
            {
                s_ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
                s_status = AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");

                MethodInfo tryPlace = AccessTools.Method(typeof(Player), "TryPlacePiece", new[] { typeof(Piece) });
                if (tryPlace != null)
                {
                    harmony.Patch(tryPlace, prefix: new HarmonyMethod(typeof(MagiaAltar), "TryPlacePrefix"));
                }
                MethodInfo setupGhost = AccessTools.Method(typeof(Player), "SetupPlacementGhost");
                if (setupGhost != null)
                {
                    harmony.Patch(setupGhost, prefix: new HarmonyMethod(typeof(MagiaAltar), "SetupGhostPrefix"));
                }
                MethodInfo updateGhost = AccessTools.Method(typeof(Player), "UpdatePlacementGhost", new[] { typeof(bool) });
                if (updateGhost != null)
                {
                    harmony.Patch(updateGhost, postfix: new HarmonyMethod(typeof(MagiaAltar), "GhostPostfix"));
                }
                MethodInfo canBeRemoved = AccessTools.Method(typeof(Piece), "CanBeRemoved");
                if (canBeRemoved != null)
                {
                    harmony.Patch(canBeRemoved, postfix: new HarmonyMethod(typeof(MagiaAltar), "CanBeRemovedPostfix"));
                }
                MethodInfo rpcRemove = AccessTools.Method(typeof(WearNTear), "RPC_Remove");
                if (rpcRemove != null)
                {
                    harmony.Patch(rpcRemove, prefix: new HarmonyMethod(typeof(MagiaAltar), "RpcRemovePrefix"));
                }
                if (canBeRemoved == null || rpcRemove == null)
                {
                    MagiaRunicznaPlugin.Log?.LogWarning("Ołtarz lotu: blokada rozbiórki w locie niepełna (Piece.CanBeRemoved: "
                        + (canBeRemoved != null) + ", WearNTear.RPC_Remove: " + (rpcRemove != null) + ")");
                }
            }
            catch (Exception e)
            {
                MagiaRunicznaPlugin.Log?.LogWarning("Ołtarz lotu: łatki stawiania " + e.Message);
            }
        }

        /// <summary>
        /// The matching rule itself lives in MagiaPillarShipRules.IsPillarName.
        /// </summary>
        internal static bool IsAltarName(string name)
        {
            return MagiaPillarShipRules.IsPillarName(name, PiecePrefabName);
        }

        /// <summary>
        /// Returns true with a message when no ship is under the position, when the ship has no id,
        /// or when any altar is already counted on that ship. The count of 1 or more is what keeps
        /// it to one altar per ship.
        /// </summary>
        internal static bool BlockedAt(Vector3 pos, out string message)
        {
            message = null;
            Ship ship = MagiaPillarShip.ShipUnder(pos);
            if (ship == null)
            {
                message = "Ołtarz można postawić tylko na statku";
                return true;
            }
            long idUser, idNum;
            if (!MagiaPillarShip.TryShipId(ship, out idUser, out idNum))
            {
                message = "Ołtarz można postawić tylko na statku";
                return true;
            }
            if (MagiaAltarPiece.CountOnShip(idUser, idNum, null) >= 1)
            {
                message = "Na tym statku może stać tylko jeden ołtarz";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Acts only for the local player placing the altar. When BlockedAt refuses the spot it
        /// sets the result to false and returns false, so the original TryPlacePiece is skipped.
        /// Any exception lets the original run.
        /// </summary>
        private static bool TryPlacePrefix(Player __instance, Piece piece, ref bool __result)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || piece == null
                    || !IsAltarName(piece.name))
                {
                    return true;
                }
                // The ghost's position is checked because that is where the piece would be placed;
                // without a ghost, vanilla placement goes ahead unchanged.
                var ghost = s_ghost(__instance);
                string why;
                if (ghost == null || !BlockedAt(ghost.transform.position, out why))
                {
                    return true;
                }
                if (Time.time - s_lastMsg > 2f)
                {
                    s_lastMsg = Time.time;
                    __instance.Message(MessageHud.MessageType.Center, why);
                }
                __result = false;
                return false;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaAltar.TryPlacePrefix", e);
                return true;
            }
        }

        /// <summary>
        /// Only ever turns a true result into false, and only when the piece's MagiaAltarPiece
        /// reports RemovalLocked; it never allows a removal that vanilla refused. The log is
        /// throttled to once per 5 seconds.
        /// </summary>
        private static void CanBeRemovedPostfix(Piece __instance, ref bool __result)
        {
            try
            {
                if (!__result || __instance == null)
                {
                    return;
                }
                var ap = __instance.GetComponent<MagiaAltarPiece>();
                if (ap == null || !ap.RemovalLocked())
                {
                    return;
                }
                __result = false;
                MagiaLog.Throttled("oltarz.rozbiorka.klient", "Ołtarz lotu: rozbiórka zablokowana, statek leci", 5f, LogLevel.Info);
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaAltar.CanBeRemovedPostfix", e);
            }
        }

        /// <summary>
        /// A second gate inside the removal RPC itself, beside the CanBeRemoved check. Returning
        /// false skips RPC_Remove while the altar is locked, and an exception lets it run.
        /// </summary>
        private static bool RpcRemovePrefix(WearNTear __instance)
        {
            try
            {
                var ap = __instance != null ? __instance.GetComponent<MagiaAltarPiece>() : null;
                if (ap == null || !ap.RemovalLocked())
                {
                    return true;
                }
                MagiaLog.Throttled("oltarz.rozbiorka.wlasciciel", "Ołtarz lotu: prośba o rozbiórkę odrzucona przez właściciela ZDO, statek leci", 5f, LogLevel.Info);
                return false;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaAltar.RpcRemovePrefix", e);
                return true;
            }
        }

        /// <summary>
        /// Runs after each ghost update for the local player's active altar ghost. When BlockedAt
        /// refuses the spot, it overwrites the placement status with MoreSpace so the ghost is
        /// shown as not placeable; TryPlacePrefix still does the actual blocking.
        /// </summary>
        private static void GhostPostfix(Player __instance)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer)
                {
                    return;
                }
                var ghost = s_ghost(__instance);
                if (ghost == null || !ghost.activeInHierarchy || !IsAltarName(ghost.name))
                {
                    return;
                }
                string why;
                if (BlockedAt(ghost.transform.position, out why))
                {
                    s_status(__instance) = Player.PlacementStatus.MoreSpace;
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaAltar.GhostPostfix", e);
            }
        }
    }
}
