/*
 * Registers a craftable rune item with Jotunn and exposes the per-level tuning that the rest of
 * the rune code reads through static helpers. Awake binds the config, hooks the vanilla-prefabs
 * event and config synchronization, applies Harmony patches and adds a RuneCaster component. When
 * vanilla prefabs load, the item is cloned from a base prefab and given hand and ground visuals,
 * and its recipe is rebuilt from the per-level recipe strings. The recipe is rebuilt again after
 * items register, on server config sync and whenever a recipe entry changes; each rebuild replaces
 * the whole requirement list.
 */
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
using Jotunn;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfMannaz
{
    /// <summary>
    /// Clients must have the mod with a version matching up to the minor level, and admin-only
    /// entries are always synchronized.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class RuneOfMannazPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "telnoza.runeofmannaz";
        public const string PluginName = "Rune of Mannaz";
        public const string PluginVersion = "0.42.218";
        public const string ItemPrefabName = "RuneOfMannaz";
        public const string ItemToken = "$item_runeofmannaz";
        public const string BaseItemPrefab = "SurtlingCore";

        internal static RuneOfMannazPlugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// Per-level config arrays are sized MaxLevel + 1 so a level indexes them directly; slot 0
        /// is never bound. The default tables in BindConfig hold five entries, and its first loop
        /// stops at a literal 4, so raising this constant means extending both.
        /// </summary>
        public const int MaxLevel = 4;
        internal static ConfigEntry<float>[] DurationL   = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] CooldownL   = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] EitrCostL   = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<string>[] RecipeL    = new ConfigEntry<string>[MaxLevel + 1];
        internal static ConfigEntry<float> ChargeTime, MarkRadius;
        internal static ConfigEntry<string> RecipeStation;
        internal static ConfigEntry<int> RecipeStationLevel;
        internal static ConfigEntry<bool> SoundEnabled, UseGameSounds, ShowChargeBar;
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<KeyCode> AltKey;
        internal static ConfigEntry<float> HandScale;

        /// <summary>
        /// Stays null until RegisterItem runs; ApplyRecipeFromConfig returns early while this item
        /// or its recipe is null, so recipe edits or syncs that arrive earlier change nothing until
        /// the later reapply.
        /// </summary>
        private CustomItem _customItem;
        private Harmony _harmony;

        public static ConfigEntry<bool> PlacesV1;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Config is bound first because the sync handler and the recipe code read these
            // entries.
            BindConfig();

            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
            // After a server sync replaces the admin-only values, the recipe is rebuilt from them.
            SynchronizationManager.OnConfigurationSynchronized += (s, e) =>
            {
                Log.LogInfo("Konfiguracja zsynchronizowana z serwerem – aktualizuję przepis.");
                ApplyRecipeFromConfig();
            };

            AddLocalizations();
            // One Harmony instance, keyed by the plugin GUID, is shared by every patch class
            // below.
            _harmony = new Harmony(PluginGUID);
            TooltipPatch.TryApply(_harmony);
            ControlsPatch.TryApply(_harmony);
            MagiaRuniczna.RequirementPatch.TryApply(_harmony);
            MannazSync.TryApply(_harmony);
            MannazWheelBlock.TryApply(_harmony);
            // RuneCaster is added to the plugin's own GameObject, so it lives as long as the
            // plugin object does.
            gameObject.AddComponent<RuneCaster>();
            Log.LogInfo("Rune of Mannaz " + PluginVersion + " załadowany (radar Mannaz, MP sync 0.34.83).");
        }

        /// <summary>
        /// Wraps a description and optional range and marks the entry admin-only, which is what
        /// Jotunn uses to push the value from the server under the sync mode set on the class.
        /// </summary>
        private static ConfigDescription Admin(string desc, AcceptableValueBase range = null)
        {
            return new ConfigDescription(desc, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        private void BindConfig()
        {
            // Defaults are indexed by level with slot 0 unused; level 2, for example, gets a 120 s
            // duration, an 8 s cooldown and a cost of 25 Eitr.
            float[] defDur = { 0f, 120f, 120f, 120f, 120f };
            float[] defCd = { 0f, 10f, 8f, 6f, 5f };
            float[] defEitr = { 0f, 20f, 25f, 30f, 35f };
            for (int lvl = 1; lvl <= 4; lvl++)
            {
                DurationL[lvl] = Config.Bind("1 - Znak Mannaz (radar)", "CzasZnakuSekundyV2Poziom" + lvl,
                    defDur[lvl], Admin($"Ile sekund cele zostają oznaczone (poziom {lvl}). Najwyżej 120 sekund (2 minuty).", new AcceptableValueRange<float>(3f, 120f)));
                CooldownL[lvl] = Config.Bind("1 - Znak Mannaz (radar)", "OdnowieniePoziom" + lvl,
                    defCd[lvl], Admin($"Odnowienie (s) L{lvl}.", new AcceptableValueRange<float>(0f, 120f)));
                EitrCostL[lvl] = Config.Bind("1 - Znak Mannaz (radar)", "EitrKosztPoziom" + lvl,
                    defEitr[lvl], Admin($"Koszt Eitru rzutu L{lvl}.", new AcceptableValueRange<float>(0f, 200f)));
            }
            PlacesV1 = Config.Bind("1 - Znak Mannaz (radar)", "MannazMiejscaV1", true,
                Admin("0.40.552: skan lewym przyciskiem wykrywa do wyboru (kółko myszy, lista jak u Hagalaz): stwory, rudy, miejsca (krypty, jaskinie, wieże, ruiny, kupcy) albo kamienie runiczne (i Vegvisir). " +
                      "Nasycenie (ładowanie) zwęża mglistą strefę „?” schodkami – 0.40.582: 4 stopnie 45 / 22 / 9 m, „Dokładnie tutaj” tylko przy pełnym pierścieniu (także stwory). Znaczniki przy stworach mniejsze i wyżej. " +
                      "Wyłączone = skan tylko stworów jak przed 0.40.552. Kółko nie dotyczy wzroku: krótkie E pokazuje wszystkie rodzaje naraz."));
            ChargeTime = Config.Bind("1 - Znak Mannaz (radar)", "CzasPelnegoLadowaniaSekundy", 2f,
                Admin("Ile sekund trzymać LPM do rzutu (długie ładowanie).", new AcceptableValueRange<float>(0.5f, 8f)));
            MarkRadius = Config.Bind("1 - Znak Mannaz (radar)", "PromienMetryV2", 100f,
                Admin("Stały promień radaru (m) — NIE rośnie podczas ładowania.", new AcceptableValueRange<float>(20f, 200f)));
            MarkRadius.Value = 100f;
            for (int dl = 1; dl <= MaxLevel; dl++) DurationL[dl].Value = 120f;

            RecipeStation = Config.Bind("2 - Przepis (synchronizowane z serwera)", "Stacja",
                "piece_workbench", Admin("Stacja craft."));
            RecipeStationLevel = Config.Bind("2 - Przepis (synchronizowane z serwera)", "PoziomStacjiBazowy",
                1, Admin("Poziom stacji L1.", new AcceptableValueRange<int>(1, 10)));

            string[] defR = { "", "Resin:6,Wood:8,GreydwarfEye:2", "Iron:3,Feathers:6,DeerHide:4",
                "Silver:3,WolfFang:3,Crystal:2", "BlackMetal:4,Eitr:2,Feathers:8" };
            for (int rl = 1; rl <= MaxLevel; rl++)
            {
                RecipeL[rl] = Config.Bind("2 - Przepis (synchronizowane z serwera)", "PrzepisV1Poziom" + rl,
                    defR[rl], Admin($"Przepis L{rl} (Item:ile)."));
                // Editing any level's recipe string rebuilds the live recipe without a restart.
                RecipeL[rl].SettingChanged += (s, e) => ApplyRecipeFromConfig();
            }

            ShowChargeBar = Config.Bind("3 - UI / dźwięk (lokalne)", "PokazPierascienLadowania", true,
                "Pierścień ładowania przy celowniku.");
            SoundEnabled = Config.Bind("3 - UI / dźwięk (lokalne)", "Dzwieki", true, "Dźwięki rzutu.");
            SoundVolume = Config.Bind("3 - UI / dźwięk (lokalne)", "Glosnosc", 0.55f,
                new ConfigDescription("Głośność.", new AcceptableValueRange<float>(0f, 1.5f)));
            UseGameSounds = Config.Bind("3 - UI / dźwięk (lokalne)", "UzywajDzwiekowGry", true,
                "Preferuj vanilla clipy magiczne.");
            AltKey = Config.Bind("3 - UI / dźwięk (lokalne)", "KlawiszAlternatywny", KeyCode.None,
                "Dodatkowy klawisz ładowania (obok LPM).");
            HandScale = Config.Bind("3 - UI / dźwięk (lokalne)", "SkalaWDloni", 1.0f,
                new ConfigDescription("Skala modelu w dłoni.", new AcceptableValueRange<float>(0.05f, 3f)));
        }

        /// <summary>
        /// Out-of-range levels are pinned to 1..MaxLevel before MagiaEnergyLevel.Clamp sees them: 0
        /// becomes 1 and 7 becomes 4.
        /// </summary>
        public static int ClampLevel(int q) => MagiaEnergyLevel.Clamp(q < 1 ? 1 : (q > MaxLevel ? MaxLevel : q), MaxLevel);

        /// <summary>
        /// Treated as on while the entry has not been bound yet.
        /// </summary>
        public static bool PlacesOn => PlacesV1 == null || PlacesV1.Value;

        /// <summary>Czas oznaczenia — max 120 s dla każdego poziomu.</summary>
        public static float DurationFor(int level)
        {
            // Configured seconds are clamped to 1..120 first and the belt bonus is added after the
            // clamp, so the result can exceed 120 (120 plus a 10 s bonus gives 130). If the bonus
            // call throws, the error is logged and the clamped value is returned.
            float t = Mathf.Min(120f, Mathf.Max(1f, DurationL[ClampLevel(level)].Value));
            try { t += MagiaBeltPas684.MannazDurationBonus(); } catch (System.Exception ex) { MagiaLog.Site("Mannaz.DurPas", ex); }
            return t;
        }
        public static float EitrCostFor(int level)
        {
            // The result is the lowest cost across all bound levels, not the requested level's:
            // with defaults 20/25/30/35 every level returns 20. The level's own entry is read only
            // when no level is bound.
            float min = float.MaxValue;
            for (int lv = 1; lv <= MaxLevel; lv++)
                if (EitrCostL[lv] != null) min = Mathf.Min(min, EitrCostL[lv].Value);
            return min < float.MaxValue ? min : EitrCostL[ClampLevel(level)].Value;
        }
        /// <summary>
        /// The level's configured cooldown passes through MagiaBookItem.CapCooldown before use.
        /// </summary>
        public static float CooldownFor(int level) => MagiaBookItem.CapCooldown(CooldownL[ClampLevel(level)].Value);

        public static float RadiusMeters() => 100f;

        public static float MinRadiusMeters() => 50f;

        public static float RadiusForCharge(float charge01)
        {
            // charge01 is clamped to 0..1 and interpolates from 50 m to 100 m, so a half charge
            // gives 75 m and an overcharge of 1.7 gives 100 m. The belt multiplier then scales the
            // result; if that call throws, the unscaled radius is kept.
            float r = Mathf.Lerp(MinRadiusMeters(), RadiusMeters(), Mathf.Clamp01(charge01));
            try { r *= MagiaBeltPas684.MannazRadiusMul(); } catch (System.Exception ex) { MagiaLog.Site("Mannaz.RadiusPas", ex); }
            return r;
        }

        public static bool IsRune(ItemDrop.ItemData item)
        {
            // A book standing in for Mannaz is accepted before any item data is checked, so it
            // passes even though its name differs.
            if (MagiaBookAccess.IsBookActingAs(MagiaRuneId.Mannaz, item)) return true;
            if (item?.m_shared == null) return false;
            string name = item.m_shared.m_name ?? "";
            if (string.Equals(name, ItemToken, System.StringComparison.OrdinalIgnoreCase)) return true;
            // Any name merely containing "runeofmannaz", in any case, also matches.
            if (name.IndexOf("runeofmannaz", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            try
            {
                // The last fallback compares the drop prefab name; a failure while reading it is
                // logged and counts as no match.
                var drop = item.m_dropPrefab;
                if (drop != null && string.Equals(drop.name, ItemPrefabName, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch (System.Exception ex) { MagiaLog.Site("Plugin.IsRune#1", ex); }
            return false;
        }

        private void OnVanillaPrefabsAvailable()
        {
            // Unsubscribing first keeps registration to a single run even if the event fires
            // again; an error from registration is logged rather than thrown out of the event.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            try
            {
                RegisterItem();
            }
            catch (System.Exception e)
            {
                Log.LogError("Rejestracja Mannaz: " + e);
            }
        }

        private void RegisterItem()
        {
            // The workbench and level 1 here are only starting values, because
            // ApplyRecipeFromConfig later overwrites station, level and resources from config.
            var cfg = new ItemConfig
            {
                Name = ItemToken,
                Description = "$item_runeofmannaz_desc",
                CraftingStation = CraftingStations.Workbench,
                MinStationLevel = 1,
                Amount = 1,
            };
            _customItem = new CustomItem(ItemPrefabName, BaseItemPrefab, cfg);

            GameObject prefab = _customItem.ItemPrefab;
            // The shared data is edited in place on the clone so every instance inherits it: four
            // quality levels, no stacking and 100 durability.
            ItemDrop.ItemData.SharedData sd = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            sd.m_name = ItemToken;
            sd.m_description = "$item_runeofmannaz_desc";
            sd.m_maxQuality = 4;
            sd.m_maxStackSize = 1;
            sd.m_weight = 0.5f;
            sd.m_maxDurability = 100;
            sd.m_useDurability = true;
            _customItem.ItemDrop.m_autoDestroy = false;
            // The prefab's own item instance starts at full durability to match the new maximum.
            _customItem.ItemDrop.m_itemData.m_durability = sd.m_maxDurability;
            sd.m_value = 0;
            sd.m_teleportable = true;
            sd.m_questItem = false;
            // HardenAsPermanentTool is applied before AddItem, after it, and again once all items
            // are registered, so its settings are reasserted at each of those points.
            SharedRuneItemSetup.HardenAsPermanentTool(sd);

            Sprite icon = LoadIcon();
            // The same icon fills all four variant slots; when no icon loads, the base prefab's
            // icons stay.
            if (icon != null) { sd.m_icons = new[] { icon, icon, icon, icon }; sd.m_variants = 4; }
            // Per-quality icons built from the rune glyph may replace those; if that throws, only
            // a warning is logged and the plain icons remain.
            try { SharedRuneItemSetup.ApplyQualityIcons(sd, RuneVisual.GlyphTexture(), RuneVisual.GlyphColor); }
            catch (System.Exception e) { Log.LogWarning("Ikony jakości pominięte: " + e.Message); }

            ItemManager.Instance.AddItem(_customItem);
            SharedRuneItemSetup.HardenAsPermanentTool(_customItem.ItemDrop.m_itemData.m_shared);
            ItemManager.OnItemsRegistered += () =>
            {
                try { SharedRuneItemSetup.HardenAsPermanentTool(_customItem?.ItemDrop?.m_itemData?.m_shared); } catch (System.Exception ex) { MagiaLog.Site("Plugin.RegisterItem#1", ex); }
                ApplyRecipeFromConfig();
            };

            // AddHandAttach must run before ReplaceGroundVisual, which spares only the renderers
            // under the new attach child.
            AddHandAttach(prefab);
            ReplaceGroundVisual(prefab);
            ApplyRecipeFromConfig();
            Log.LogInfo("Dodano przedmiot " + ItemPrefabName + ".");
        }

        private static void AddHandAttach(GameObject prefab)
        {
            // Any attach child inherited from the base prefab is destroyed immediately, so the
            // Find in ReplaceGroundVisual resolves to the new one.
            Transform old = prefab.transform.Find("attach");
            if (old != null) Object.DestroyImmediate(old.gameObject);

            var attach = new GameObject("attach");
            attach.transform.SetParent(prefab.transform, false);
            attach.SetActive(false);
            RuneVisual.BuildItem(attach.transform, 0.32f, "HandItem");
            // HandScale is read only here, at registration, and clamped to the same 0.05..3 range
            // as its config entry.
            attach.transform.localScale = Vector3.one * Mathf.Clamp(HandScale.Value, 0.05f, 3f);
        }

        private static void ReplaceGroundVisual(GameObject prefab)
        {
            Transform attachIn = prefab.transform.Find("attach");
            // Renderers, particle systems and lights inherited from the base prefab are switched
            // off unless they sit under attach; with no attach child, all of them are switched
            // off.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                bool keep = attachIn != null && r.transform.IsChildOf(attachIn);
                if (!keep) r.enabled = false;
            }
            foreach (var ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                bool keep = attachIn != null && ps.transform.IsChildOf(attachIn);
                if (!keep) ps.gameObject.SetActive(false);
            }
            foreach (var l in prefab.GetComponentsInChildren<Light>(true))
            {
                bool keep = attachIn != null && l.transform.IsChildOf(attachIn);
                if (!keep) l.enabled = false;
            }
            // The ground visual is built after the loops, so the disabling above does not touch
            // it.
            RuneVisual.BuildItem(prefab.transform, 0.22f, "GroundItem");
        }

        /// <summary>
        /// Returns, for each ingredient prefab name, an array of amounts indexed by level. Names
        /// compare case-insensitively, so "resin" and "Resin" share one row. With L1
        /// "Resin:6,Wood:8" and L2 "Iron:3", Resin maps to [0,6,0,0,0] and Iron to [0,0,3,0,0].
        /// </summary>
        private System.Collections.Generic.Dictionary<string, int[]> BuildAmountTable()
        {
            var t = new System.Collections.Generic.Dictionary<string, int[]>(System.StringComparer.OrdinalIgnoreCase);
            for (int lvl = 1; lvl <= MaxLevel; lvl++)
            {
                // Commas and semicolons both separate entries, empty pieces from doubled
                // separators are dropped, and a null string counts as empty.
                foreach (string part in (RecipeL[lvl].Value ?? "").Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] kv = part.Trim().Split(':');
                    // Entries without a colon are skipped, and extra colons are ignored because
                    // only the first two fields are read.
                    if (kv.Length < 2) continue;
                    string prefab = kv[0].Trim();
                    // Non-numeric, zero and negative amounts are skipped, so a stored amount is
                    // always at least 1.
                    if (!int.TryParse(kv[1].Trim(), out int a) || a <= 0) continue;
                    // An ingredient repeated within one level keeps its last amount.
                    if (!t.TryGetValue(prefab, out int[] arr)) { arr = new int[MaxLevel + 1]; t[prefab] = arr; }
                    arr[lvl] = a;
                }
            }
            return t;
        }

        /// <summary>
        /// Takes the first positive amount among levels 2..MaxLevel: [0,0,3,5,0] gives 3, while an
        /// ingredient used only at level 1 gives 0.
        /// </summary>
        private static int FallbackPerLevel(int[] amjt)
        {
            for (int lvl = 2; lvl <= MaxLevel; lvl++) if (amjt[lvl] > 0) return amjt[lvl];
            return 0;
        }

        internal void ApplyRecipeFromConfig()
        {
            try
            {
                // Until the item and its Jotunn recipe exist there is nothing to edit.
                Recipe recipe = _customItem?.Recipe?.Recipe;
                if (recipe == null) return;
                var reqs = new System.Collections.Generic.List<Piece.Requirement>();
                // Each ingredient becomes one requirement; names that don't resolve to a prefab
                // with an ItemDrop are logged and left out.
                foreach (var kv in BuildAmountTable())
                {
                    GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(kv.Key);
                    ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop == null) { Log.LogWarning("Nieznany składnik przepisu: " + kv.Key); continue; }
                    int[] amjt = kv.Value;
                    if (amjt.All(x => x <= 0)) continue;
                    // The base amount is the level 1 value, which is 0 for an ingredient first
                    // used at a higher level; the per-level amount comes from FallbackPerLevel.
                    var req = new Piece.Requirement
                    {
                        m_resItem = drop,
                        m_amount = amjt[1],
                        m_amountPerLevel = FallbackPerLevel(amjt),
                        m_recover = true
                    };
                    reqs.Add(req);
                    // When RequirementPatch is active, the exact per-level amounts are registered
                    // against this requirement instance, so values that FallbackPerLevel reduces
                    // to one number are still passed on.
                    if (MagiaRuniczna.RequirementPatch.Active)
                    {
                        var perLevel = new int[MaxLevel + 1];
                        for (int lv = 1; lv <= MaxLevel; lv++) perLevel[lv] = amjt[lv];
                        MagiaRuniczna.RequirementPatch.Register(req, perLevel);
                    }
                }
                // The whole resource list is replaced, so ingredients removed from config
                // disappear from the recipe.
                recipe.m_resources = reqs.ToArray();

                string stationInternal = Jotunn.Configs.CraftingStations.GetInternalName(RecipeStation.Value);
                // A station name with no internal name leaves the recipe without a station; an
                // internal name with no CraftingStation prefab keeps the previous station and logs
                // a warning.
                if (string.IsNullOrEmpty(stationInternal)) recipe.m_craftingStation = null;
                else
                {
                    GameObject stPrefab = PrefabManager.Cache.GetPrefab<GameObject>(stationInternal);
                    CraftingStation st = stPrefab ? stPrefab.GetComponent<CraftingStation>() : null;
                    if (st != null) recipe.m_craftingStation = st;
                    else Log.LogWarning("Nieznana stacja: " + RecipeStation.Value);
                }
                // The minimum station level is applied in every case, with or without a station.
                recipe.m_minStationLevel = RecipeStationLevel.Value;
            }
            catch (System.Exception e) { Log.LogWarning("Przepis: " + e.Message); }
        }

        private static Sprite LoadIcon()
        {
            try
            {
                // The icon comes from an embedded resource; a missing resource yields null, and
                // RegisterItem then keeps the base icons.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("RuneOfMannaz.icon.png"))
                {
                    if (s == null) return null;
                    byte[] bytes = new byte[s.Length];
                    s.Read(bytes, 0, bytes.Length);
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                    { filterMode = FilterMode.Trilinear, wrapMode = TextureWrapMode.Clamp, anisoLevel = 4 };
                    MethodInfo load = typeof(ImageConversion).GetMethod("LoadImage",
                        BindingFlags.Public | BindingFlags.Static, null,
                        new[] { typeof(Texture2D), typeof(byte[]) }, null);
                    // LoadImage is looked up by reflection; if it isn't found or reports failure,
                    // no sprite is made.
                    if (load == null || !(bool)load.Invoke(null, new object[] { tex, bytes })) return null;
                    tex.name = "RoM_icon";
                    // The sprite covers the whole decoded texture with a centered pivot.
                    return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
            }
            catch (System.Exception e) { MagiaLog.Site("Plugin.L340", e); return null; }
        }

        private void AddLocalizations()
        {
            // Keys omit the leading "$" that the item token and description reference carry.
            var trs = new System.Collections.Generic.Dictionary<string, string>
            {
                ["item_runeofmannaz"] = "Runa Człowieka (Mannaz)",
                ["item_runeofmannaz_desc"] =
                    "Mannaz – wykrycie. Kółko myszy: Stwory (domyślnie) / Rudy / Miejsca / Kamienie runiczne. " +
                    "Przytrzymaj LPM i puść: oznacza cele w 50–100 m (pełne naładowanie ≈ 80–100 m) na 2 minuty, także na mapie. " +
                    "PPM zdejmuje oznaczenia.",
            };
            // The same Polish texts are registered for Polish and, through a copied dictionary,
            // for English.
            var loc = LocalizationManager.Instance.GetLocalization();
            string lang = "Polish";
            loc.AddTranslation(ref lang, trs);
            lang = "English";
            loc.AddTranslation(ref lang, new System.Collections.Generic.Dictionary<string, string>(trs));
        }
    }
}
