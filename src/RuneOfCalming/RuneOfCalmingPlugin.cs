/*
 * Adds a craftable, upgradable rune item and supplies per-level tuning for its calming spell.
 * Awake binds the configuration first. It then hooks vanilla prefab availability and server config
 * sync, registers localizations, applies Harmony patches and attaches RuneCaster. Once vanilla
 * prefabs exist, the item is cloned from a base prefab, turned into a one-handed tool without
 * durability, given custom hand and ground models, and its recipe is built from the recipe config
 * strings. Later edits to those strings or to the station settings, a server sync, or an item
 * registration rebuild the recipe. The static *For helpers read the level-indexed config arrays
 * through ClampLevel and apply multipliers from the shared rune code; if a multiplier throws, the
 * error is logged and the unscaled value is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using System.Reflection;
using HarmonyLib;

namespace RuneOfCalming
{
    /// <summary>
    /// Clients must run this mod with a version matching up to the minor number, and entries marked
    /// admin-only are always taken from the server.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class RuneOfCalmingPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also names the Harmony instance created in Awake and identifies this plugin's
        /// BepInEx config file.
        /// </summary>
        public const string PluginGUID = "telnoza.runeofcalming";
        public const string PluginName = "Rune of Calming";
        public const string PluginVersion = "0.42.218";
        public const string ItemPrefabName = "RuneOfCalming";
        /// <summary>
        /// Stored as the item's m_name; IsRune compares item names against this exact string.
        /// </summary>
        public const string ItemToken = "$item_runeofcalming";
        public const string CirclePrefabName = "RuneOfCalming_Circle";
        /// <summary>
        /// CustomItem clones this prefab; ReplaceGroundVisual later hides its own renderers,
        /// particles and lights.
        /// </summary>
        public const string BaseItemPrefab = "SurtlingCore";       // prefab bazowy przedmiotu
        /// <summary>
        /// Assigned first thing in Awake.
        /// </summary>
        internal static RuneOfCalmingPlugin Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// Levels run 1..MaxLevel; ClampLevel bounds every array index to this range, and
        /// CreateItem sets m_maxQuality to the same value 4.
        /// </summary>
        public const int MaxLevel = 4;                                  // poziomy runy 1..4

        // -------- 1 - Czar (synchronizowane) --------
        internal static ConfigEntry<float>[] DurationL = new ConfigEntry<float>[MaxLevel + 1];
        /// <summary>
        /// Each per-level array has MaxLevel + 1 slots so a level number indexes it directly; slot
        /// 0 is never bound and stays null, which is why readers go through ClampLevel.
        /// </summary>
        internal static ConfigEntry<float>[] CooldownL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] RadiusMaxL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] RangeL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] AttractRangeL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<int>[] MaxAnimalsL = new ConfigEntry<int>[MaxLevel + 1];
        internal static ConfigEntry<float>[] EitrBaseL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] EitrChargeL = new ConfigEntry<float>[MaxLevel + 1];
        /// <summary>
        /// Read only through RadiusBaseFor, which passes it to MinStartRadius; its bound range
        /// starts at 1 m.
        /// </summary>
        internal static ConfigEntry<float> RadiusMin;
        /// <summary>
        /// One value for all levels rather than a per-level array.
        /// </summary>
        internal static ConfigEntry<float> ChargeTime;                  // czas pełnego ładowania (na wszystkie poziomy)
        /// <summary>
        /// The default comes from MagiaObjectLimits for the Wunjo rune id.
        /// </summary>
        internal static ConfigEntry<int> MaxCirclesPerPlayer;
        /// <summary>
        /// Changing either station entry re-runs ApplyRecipeFromConfig; the handlers are attached
        /// at the end of BindConfig.
        /// </summary>
        internal static ConfigEntry<string> RecipeStation;
        internal static ConfigEntry<int> RecipeStationLevel;
        internal static ConfigEntry<float> GraceSeconds;
        /// <summary>
        /// Comma-separated prefab names.
        /// </summary>
        internal static ConfigEntry<string> AttractCreatures;
        internal static ConfigEntry<string> UltimateCreatures;          // STUB ultimate (L4)
        internal static ConfigEntry<bool> UltimateExtraTypes;
        internal static ConfigEntry<bool> DispelEnabled;
        internal static ConfigEntry<bool> DispelOwnOnly;

        // -------- Przepis per poziom (synchronizowane) --------
        internal static ConfigEntry<string>[] RecipeL = new ConfigEntry<string>[MaxLevel + 1];

        // -------- 4 - Sterowanie --------
        internal static ConfigEntry<bool> SoundEnabled;
        /// <summary>
        /// The entries from here down are mostly bound without Admin, so each client keeps its own
        /// values.
        /// </summary>
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<bool> UseGameSounds;
        internal static ConfigEntry<bool> ShowAimMarker;
        internal static ConfigEntry<bool> ShowRadiusCircle;
        internal static ConfigEntry<bool> ShowChargeBar;
        internal static ConfigEntry<bool> WheelSizesCircle;             // 0.35.30: kółko myszy = wielkość kręgu
        internal static ConfigEntry<float> WheelSizeStep;               // krok kółka (ułamek [minSize;maxSize])
        /// <summary>
        /// KeyCode.None disables the extra charge key.
        /// </summary>
        internal static ConfigEntry<KeyCode> AltKey;
        /// <summary>
        /// Bound through Admin, so unlike its neighbours in this group it is admin-only.
        /// </summary>
        internal static ConfigEntry<float> ExtendEitrPerSec;            // ile eitr/s przy trzymaniu E (pełne odnowienie = 60%)

        // -------- Wygląd i dźwięki (lokalne) --------
        internal static ConfigEntry<float> GlyphHeight;
        /// <summary>
        /// In this file it is read only by AddHandAttach, so it affects the hand model when the
        /// item is created.
        /// </summary>
        internal static ConfigEntry<float> HandScale;
        internal static ConfigEntry<bool> ShowBoundaryOnHover;
        internal static ConfigEntry<float> BoundaryAlpha;
        internal static ConfigEntry<float> BoundaryWidth;

        // Prefab kręgu – tworzony w CalmCircle.CreatePrefab.
        internal static GameObject CirclePrefab;

        /// <summary>
        /// Null until CreateItem succeeds; ApplyRecipeFromConfig returns early while it is null.
        /// </summary>
        private CustomItem _customItem;
        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // BindConfig runs before anything else so every static ConfigEntry exists before any
            // handler registered below can fire.
            BindConfig();

            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
            // A sync can arrive before or after the item exists; ApplyRecipeFromConfig's null
            // guard covers the earlier case.
            SynchronizationManager.OnConfigurationSynchronized += (_, __) =>
            {
                Log.LogInfo("Konfiguracja zsynchronizowana z serwerem – aktualizuję przepis.");
                ApplyRecipeFromConfig();
            };

            AddLocalizations();
            // One Harmony instance, named by the GUID, is shared by all the patch classes below.
            _harmony = new Harmony(PluginGUID);
            TooltipPatch.TryApply(_harmony);
            ControlsPatch.TryApply(_harmony);
            MagiaRuniczna.RequirementPatch.TryApply(_harmony);
            CalmPatch.TryApply(_harmony);
            CalmingWheelBlock.TryApply(_harmony);
            // RuneCaster lives on the plugin's own GameObject, so it exists as long as the plugin
            // does.
            gameObject.AddComponent<RuneCaster>();
            Log.LogInfo(PluginName + " " + PluginVersion + " załadowany.");
        }

        /// <summary>
        /// Marks an entry IsAdminOnly for the configuration manager, which together with the
        /// plugin's SynchronizationMode makes it server-synchronized.
        /// </summary>
        private static ConfigDescription Admin(string desc, AcceptableValueBase range = null) =>
            new ConfigDescription(desc, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        private void BindConfig()
        {
            // Section names and key strings form the saved config identity; renaming a key makes
            // BepInEx treat it as a new entry with its default value.
            const string gmSync = "1 - Czar (synchronizowane z serwera)";
            const string gmRecipeSync = "2 - Przepis (synchronizowane z serwera)";
            const string gmDispel = "3 - Zlamanie czaru (synchronizowane z serwera)";

            // Poziomy 1–4: 40→90 / 60→130 / 80→175 / 100→220 eitru.
            float[] baseDur   = { 0f, 60f, 90f, 135f, 200f };
            // The default tables are indexed by level, like the config arrays; slot 0 is a
            // placeholder that the loop starting at 1 never reads.
            float[] baseCd    = { 0f, 12f, 10f, 8f, 6f };
            float[] baseRad   = { 0f, 8f, 12f, 16f, 20f };
            float[] baseRange = { 0f, 30f, 40f, 50f, 60f };
            float[] baseAtr   = { 0f, 100f, 125f, 150f, 180f };
            int[]   baseMax   = { 0, 3, 4, 5, 6 };
            // Eitr liczony od startu (0 ładowania) do pełnego (charge 1).
            float[] baseEitrBase = { 0f, 40f, 60f, 80f, 100f };
            // Summing base and charge gives the totals in the comment above, e.g. level 1: 40 + 50
            // = 90, level 4: 100 + 120 = 220.
            float[] baseEitrCharge = { 0f, 50f, 70f, 95f, 120f };

            // Keys get the level number appended, so level 3 cooldown is stored under
            // "OdnowieniePoziom3".
            for (int lv = 1; lv <= MaxLevel; lv++)
            {
                DurationL[lv] = Config.Bind(gmSync, "CzasOswajaniaPoziom" + lv.ToString(), baseDur[lv],
                    Admin("Jak długo działa oswajanie (s) – poziom " + lv.ToString() + " (główna progresja razem z zasięgiem przyciągania).", new AcceptableValueRange<float>(5f, 7200f)));
                CooldownL[lv] = Config.Bind(gmSync, "OdnowieniePoziom" + lv.ToString(), baseCd[lv],
                    Admin("Czas odnowienia (s) – poziom " + lv.ToString() + ".", new AcceptableValueRange<float>(0f, 600f)));
                RadiusMaxL[lv] = Config.Bind(gmSync, "PromienKreguSpokojuPoziom" + lv.ToString(), baseRad[lv],
                    Admin("Promień kręgu spokoju (m) przy pełnym naładowaniu – tu zwierzęta zostają/pasą się – poziom " + lv.ToString() + ".", new AcceptableValueRange<float>(0.5f, 60f)));
                AttractRangeL[lv] = Config.Bind(gmSync, "ZasiegPrzyciaganiaPoziom" + lv.ToString(), baseAtr[lv],
                    Admin("Zasięg przyciągania / zbierania (m) od środka – skąd wzywa jelenie i dziki – poziom " + lv.ToString() + ".", new AcceptableValueRange<float>(5f, 400f)));
                MaxAnimalsL[lv] = Config.Bind(gmSync, "MaksZwierzatPoziom" + lv.ToString(), baseMax[lv],
                    Admin("Maks. liczba zwierząt jednocześnie oswajanych przez jeden krąg – poziom " + lv.ToString() + ".", new AcceptableValueRange<int>(1, 20)));
                EitrBaseL[lv] = Config.Bind(gmSync, "EitrBazowy011Poziom" + lv.ToString(), baseEitrBase[lv],
                    Admin("Koszt Eitru bez ładowania – poziom " + lv.ToString() + " (0.1.1).", new AcceptableValueRange<float>(0f, 1000f)));
                EitrChargeL[lv] = Config.Bind(gmSync, "EitrZaLadowanie011Poziom" + lv.ToString(), baseEitrCharge[lv],
                    Admin("Dodatkowy koszt Eitru przy pełnym naładowaniu – poziom " + lv.ToString() + " (0.1.1; łącznie baza→pełne: 40→90 / 60→130 / 80→175 / 100→220).", new AcceptableValueRange<float>(0f, 1000f)));
                RangeL[lv] = Config.Bind(gmSync, "ZasiegCelowaniaPoziom" + lv.ToString(), baseRange[lv],
                    Admin("Zasięg celowania rzutu (m) – poziom " + lv.ToString() + ".", new AcceptableValueRange<float>(0f, 200f)));
            }

            RadiusMin = Config.Bind(gmSync, "PromienKreguSpokojuMinimalnyV2Metry", 1f,
                Admin("0.34.37: promień startu (m), min 1 m (design lock).", new AcceptableValueRange<float>(1f, 60f)));
            ChargeTime = Config.Bind(gmSync, "CzasPelnegoLadowaniaSekundy", 3f,
                Admin("Ile sekund trzymać klawisz do pełnego naładowania.", new AcceptableValueRange<float>(0.1f, 10f)));
            // The valid range is 1..10 even though the default comes from the shared limits.
            MaxCirclesPerPlayer = Config.Bind(gmSync, "MaksKregowNaGracza", MagiaRuniczna.MagiaObjectLimits.Default(MagiaRuniczna.MagiaRuneId.Wunjo),
                Admin("Ile jednoczesnych kręgów oswajania może mieć jeden gracz (najstarszy znika).", new AcceptableValueRange<int>(1, 10)));
            GraceSeconds = Config.Bind(gmSync, "CzasLaskiGdyGraczWKreguSekundy", 10f,
                Admin("0.34.69: gdy gracz stoi w kręgu — łącznie tyle sekund do pęknięcia (domyślnie 10: pierwsze 50% spokój, potem płynny ease-in trzęsienia aż do break).", new AcceptableValueRange<float>(0f, 120f)));
            AttractCreatures = Config.Bind(gmSync, "OswajaneStwory", "Deer,Boar",
                Admin("Lista prefabów przyciąganych (oddzielone przecinkami). Domyślnie: Deer,Boar.", null));
            UltimateExtraTypes = Config.Bind(gmSync, "UltimateDodatkoweTypyPoziom4", false,
                Admin("STUB ultimate L4: gdy true, poziom 4 dodatkowo oswaja prefaby z UltimateStwory.", null));
            UltimateCreatures = Config.Bind(gmSync, "UltimateStwory", "",
                Admin("STUB ultimate L4: dodatkowe prefaby. Puste = tylko OswajaneStwory (Deer,Boar).", null));

            // Stacja + poziomowy koszt (synchronizowane).
            RecipeStation = Config.Bind(gmRecipeSync, "Stacja", "piece_workbench",
                Admin("Prefab stacji rzemieślniczej (np. piece_workbench).", null));
            RecipeStationLevel = Config.Bind(gmRecipeSync, "PoziomStacjiBazowy", 1,
                Admin("Poziom stacji do wytworzenia (poziom 1 runy).", new AcceptableValueRange<int>(1, 10)));
            // Slot 0 is an unused placeholder; level 1 holds the crafting cost and levels 2..4 the
            // upgrade costs, in the "Prefab:amount" form that ParseList reads.
            string[] defL = { "", "Resin:4,Wood:6,GreydwarfEye:1", "Resin:4,GreydwarfEye:2,BoneFragments:4", "Resin:5,GreydwarfEye:2,DeerHide:2", "Resin:6,DeerHide:3,TrophyDeer:1" };
            for (int lv = 1; lv <= MaxLevel; lv++)
            {
                // Level 1 keeps a distinct key name; levels 2..4 share the "KosztPoziom" prefix.
                string nm = (lv == 1 ? "KosztWytworzenia" : "KosztPoziom" + lv.ToString());
                string d = (lv == 1 ? "Składniki do wytworzenia runy (poziom 1). Format: Prefab:ilość."
                                    : "Składniki ulepszenia do poziomu " + lv.ToString() + ". Format: Prefab:ilość.");
                RecipeL[lv] = Config.Bind(gmRecipeSync, nm, defL[lv], Admin(d, null));
                // Any edit to any level's cost rebuilds the whole recipe, because the amount table
                // is built from all four strings at once.
                RecipeL[lv].SettingChanged += (s, e) => ApplyRecipeFromConfig();
            }

            DispelEnabled = Config.Bind(gmDispel, "GaszenieWlaczone", true,
                Admin("PPM w pobliżu glifu Wunjo – złamanie czaru (bez zwrotu Eitru).", null));
            DispelOwnOnly = Config.Bind(gmDispel, "GaszenieTylkoWlasnych", false,
                Admin("true = tylko własne kręgi; false = każdy może złamać (co-op).", null));

            // -------- 4 - Sterowanie / 5 - Wygląd / 6 - Dźwięki (lokalne). --------
            const string gmInput = "4 - Sterowanie (lokalne)";
            const string gmVisual = "5 - Wyglad (lokalne)";
            const string gmSound = "6 - Dzwieki (lokalne)";

            // Input, visual and sound entries use a plain description, so they are not admin-only
            // and stay per client.
            AltKey = Config.Bind(gmInput, "KlawiszAlternatywny", KeyCode.None,
                "Opcjonalny dodatkowy klawisz ładowania. None = wyłączony.");
            ShowChargeBar = Config.Bind(gmInput, "PokazWskaznikLadowania", true,
                "Pokazuj okrągły wskaźnik ładowania wokół celownika.");
            ShowAimMarker = Config.Bind(gmInput, "PokazZnacznikCelu", true,
                "Podczas ładowania pokazuj złoty znacznik miejsca kręgu.");
            ShowRadiusCircle = Config.Bind(gmInput, "PokazPromienNaPowierzchni", true,
                "Podczas ładowania pokazuj delikatny okrąg o promieniu kręgu.");
            WheelSizesCircle = Config.Bind(gmInput, "KolkoMyszyZmieniaWielkoscKregu", true,
                "0.35.30: podczas ładowania kółko myszy ustawia wielkość kręgu (w górę większy, w dół mniejszy) i krąg przestaje rosnąć sam. Koszt eitru zależy od wielkości. false = jak dawniej (wielkość tylko z czasu ładowania).");
            // A fraction of the span from smallest to largest circle; 0.1 means ten wheel notches
            // cross the whole span.
            WheelSizeStep = Config.Bind(gmInput, "KolkoMyszyKrokWielkosci", 0.1f,
                new ConfigDescription("0.35.30: o jaką część zakresu (od najmniejszego do największego kręgu) zmienia się wielkość przy jednym ząbku kółka.", new AcceptableValueRange<float>(0.02f, 0.5f)));
            // Eitr na sekundę przy trzymaniu E (pełne odnowienie = 60% kosztu bazowego).
            ExtendEitrPerSec = Config.Bind(gmInput, "EitrOdnowieniaNaSekunde", 20f,
                Admin("0.30.1: eitr/s przy trzymaniu E (pełne odnowienie = 60% kosztu bazowego).", new AcceptableValueRange<float>(1f, 200f)));

            GlyphHeight = Config.Bind(gmVisual, "WysokoscGlifuMetry", 1.15f,
                new ConfigDescription("Wysokość unoszącego się glifu Wunjo nad powierzchnią.", new AcceptableValueRange<float>(0.3f, 4f)));
            HandScale = Config.Bind(gmVisual, "RozmiarRunyWDloni", 0.4f,
                new ConfigDescription("Skala modelu runy w dłoni.", new AcceptableValueRange<float>(0.05f, 3f)));
            ShowBoundaryOnHover = Config.Bind(gmVisual, "PokazGraniceNaNajechanie", true,
                "Najechanie na glif pokazuje granicę kręgu.");
            BoundaryAlpha = Config.Bind(gmVisual, "GranicaPrzezroczystosc", 0.42f,
                new ConfigDescription("Krycie okręgu granicy.", new AcceptableValueRange<float>(0.05f, 1f)));
            BoundaryWidth = Config.Bind(gmVisual, "GranicaGrubosc", 0.05f,
                new ConfigDescription("Grubość linii granicy (m).", new AcceptableValueRange<float>(0.01f, 0.3f)));

            SoundEnabled = Config.Bind(gmSound, "DzwiekiWlaczone", true,
                "Miękki szum ładowania, dzwonek rzutu, cichy szum przy glifie, pęknięcie.");
            SoundVolume = Config.Bind(gmSound, "GlosnoscDzwiekow", 0.65f,
                new ConfigDescription("Głośność dźwięków runy.", new AcceptableValueRange<float>(0f, 1f)));
            UseGameSounds = Config.Bind(gmSound, "DzwiekiZGry", true,
                "Najpierw szukaj dźwięków w grze; brak = synteza.");

            // Attached after all binds so that loading saved values during binding does not
            // trigger recipe rebuilds.
            RecipeStation.SettingChanged += (s, e) => ApplyRecipeFromConfig();
            RecipeStationLevel.SettingChanged += (s, e) => ApplyRecipeFromConfig();
        }

        private void AddLocalizations()
        {
            // Keys carry no leading "$"; ItemConfig refers to them with one.
            var texts = new Dictionary<string, string>
            {
                { "item_runeofcalming", "Runa Oswajania" },
                { "item_runeofcalming_desc", "Wunjo – oswajanie. Przytrzymaj lewy przycisk myszy i puść: wycie spokoju – wrogowie w pobliżu porzucają pościg, słabsi uciekają. Naciśnij E w trakcie ładowania, aby postawić krąg (kółko myszy zmienia jego wielkość); zwierzęta wchodzą i się uspokajają. Patrząc na glif: E odnawia czas, prawy przycisk myszy łamie krąg. Zużywa eitr." }
            };
            // AddTranslation takes the language by ref, so a local variable is needed.
            var cul = Jotunn.Managers.LocalizationManager.Instance.GetLocalization();
            string last = "Polish";
            cul.AddTranslation(ref last, texts);
            last = "English";
            // English receives a copy of the same Polish texts.
            cul.AddTranslation(ref last, new Dictionary<string, string>(texts));
        }

        private void OnVanillaPrefabsAvailable()
        {
            // Unsubscribes immediately so the item and circle prefab are created only once.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            // Separate try blocks let the circle prefab be built even when item creation throws.
            try { CreateItem(); }
            catch (Exception ex) { Log.LogError("Nie udało się utworzyć przedmiotu: " + ex); }
            // Stays null if creation throws.
            try { CirclePrefab = CalmCircle.CreatePrefab(); }
            catch (Exception ex) { Log.LogError("Nie udało się utworzyć prefabu kręgu: " + ex); }
        }

        private static Sprite LoadIcon()
        {
            // Returns null when the resource is missing, decoding fails or anything throws; the
            // caller then keeps the base prefab's icon.
            try
            {
                using (var stream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("RuneOfCalming.icon.png"))
                {
                    if (stream == null) return null;
                    byte[] bytes = new byte[stream.Length];
                    int read = 0;
                    // Stream.Read may return fewer bytes than asked for, so reading loops until
                    // the buffer is full or a read returns 0.
                    while (read < bytes.Length)
                    {
                        int n = stream.Read(bytes, read, bytes.Length - read);
                        if (n <= 0) break;
                        read += n;
                    }
                    // The 2x2 size is a placeholder that LoadImage replaces with the image size;
                    // mipmaps are enabled to go with trilinear filtering.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                    {
                        filterMode = FilterMode.Trilinear,
                        wrapMode = TextureWrapMode.Clamp,
                        anisoLevel = 4,
                    };
                    // LoadImage(Texture2D, byte[]) is looked up by reflection; if it is not found
                    // or returns false, no icon is set.
                    var m = typeof(ImageConversion).GetMethod("LoadImage",
                        BindingFlags.Public | BindingFlags.Static,
                        null, new[] { typeof(Texture2D), typeof(byte[]) }, null);
                    if (m == null || !(bool)m.Invoke(null, new object[] { tex, bytes })) return null;
                    tex.name = "RuneOfCalming_icon";
                    // The sprite covers the whole texture with a centred pivot at 100 pixels per
                    // unit.
                    return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height),
                        new Vector2(0.5f, 0.5f), 100f);
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("Nie udało się wczytać ikony: " + ex.Message);
                return null;
            }
        }

        // "Prefab:ilość,Prefab:ilość" -> list of pairs.
        internal static List<KeyValuePair<string, int>> ParseList(string text)
        {
            // Returns an empty list for null or blank text, never null, so callers can iterate
            // without checks.
            var list = new List<KeyValuePair<string, int>>();
            if (string.IsNullOrWhiteSpace(text)) return list;
            // Both ',' and ';' separate entries, and empty pieces are dropped, so
            // "Resin:4,,Wood:6;" yields two entries.
            var entries = text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var e in entries)
            {
                var kv = e.Trim().Split(':');
                // An entry needs a non-blank name and a positive integer after the first colon;
                // any further colon parts are ignored. "Resin:4" becomes (Resin, 4), while
                // "Wood:0", "Wood" or "Wood:x" are logged and skipped.
                if (kv.Length >= 2 && !string.IsNullOrWhiteSpace(kv[0]) &&
                    int.TryParse(kv[1].Trim(), out int a) && a > 0)
                    list.Add(new KeyValuePair<string, int>(kv[0].Trim(), a));
                else
                    Log.LogWarning("Pomijam niepoprawny składnik: '" + e + "'");
            }
            return list;
        }

        // Tabela prefab -> ilości per poziom (indeks 1..4) z czterech configów.
        internal static Dictionary<string, int[]> BuildAmountTable()
        {
            // Result maps each prefab to an int[5] of per-level amounts. With the defaults, Resin
            // becomes [0,4,4,5,6], Wood [0,6,0,0,0], DeerHide [0,0,0,2,3] and TrophyDeer
            // [0,0,0,0,1].
            var t = new Dictionary<string, int[]>();
            for (int lv = 1; lv <= MaxLevel; lv++)
            {
                foreach (var kv in ParseList(RecipeL[lv].Value))
                {
                    if (!t.TryGetValue(kv.Key, out var amounts))
                        t[kv.Key] = amounts = new int[MaxLevel + 1];
                    // Repeats of one prefab within a level add up, e.g. "Resin:2,Resin:3" at level
                    // 2 gives amounts[2] = 5.
                    amounts[lv] += kv.Value; // sumuj wpisy tego samego prefabu w obrębie poziomu
                }
            }
            return t;
        }

        // Ilość na poziom dla formatu gry: pierwsza niezerowa ilość z poziomów 2..4.
        private static int FallbackPerLevel(int[] a)
        {
            // Only levels 2..4 are checked. GreydwarfEye [0,1,2,2,0] gives 2, DeerHide [0,0,0,2,3]
            // gives 2, and Wood [0,6,0,0,0] gives 0, so Wood is needed only for crafting.
            for (int lv = 2; lv <= MaxLevel; lv++) if (a[lv] > 0) return a[lv];
            return 0;
        }

        private void CreateItem()
        {
            // The requirement filter keeps any prefab with a positive amount at some level from 1
            // to 4; ApplyRecipeFromConfig later replaces these requirements with resolved
            // ItemDrops.
            var cfg = new ItemConfig
            {
                Name = ItemToken,
                Description = "$item_runeofcalming_desc",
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

            Sprite icon = LoadIcon();
            // Without a loaded icon, the icon of the cloned base prefab is kept.
            if (icon != null) cfg.Icon = icon;

            _customItem = new CustomItem(ItemPrefabName, BaseItemPrefab, cfg);

            // Narzędzie trzymane w jednej ręce.
            var shared = _customItem.ItemDrop.m_itemData.m_shared;
            // Makes the clone a tool held in one hand instead of keeping the base prefab's item
            // type and animation.
            shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            shared.m_attachOverride = ItemDrop.ItemData.ItemType.None;
            shared.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;

            // Clears build pieces and status effects that the clone would otherwise carry over
            // from the base prefab.
            shared.m_buildPieces = null;
            shared.m_equipStatusEffect = null;
            shared.m_setStatusEffect = null;

            // Atak nie zużywa staminy ani eitru.
            if (shared.m_attack != null) { shared.m_attack.m_attackStamina = 0f; shared.m_attack.m_attackEitr = 0f; }
            // Each attack is null-checked because the base prefab may define neither; casting then
            // costs no stamina or eitr through the attack itself.
            if (shared.m_secondaryAttack != null) { shared.m_secondaryAttack.m_attackStamina = 0f; shared.m_secondaryAttack.m_attackEitr = 0f; }

            // Model w prawej dłoni + model na ziemi.
            try { AddHandAttach(_customItem.ItemPrefab); }
            catch (Exception ex) { Log.LogWarning("Model w dłoni pominięty: " + ex.Message); }
            // Must run after AddHandAttach, because it finds the "attach" child to leave it
            // visible.
            try { ReplaceGroundVisual(_customItem.ItemPrefab); }
            catch (Exception ex) { Log.LogWarning("Model na ziemi pominięty: " + ex.Message); }

            // Allows upgrades up to quality 4, one per rune level, matching the per-level recipe
            // amounts.
            shared.m_maxQuality = 4;
            shared.m_maxStackSize = 1;
            // Durability is switched off, and current durability is set to the maximum so the item
            // never shows as worn.
            shared.m_useDurability = false;
            shared.m_destroyBroken = false;
            shared.m_durabilityDrain = 0f;
            shared.m_useDurabilityDrain = 0f;
            shared.m_durabilityPerLevel = 0f;
            shared.m_maxDurability = 100f;
            shared.m_canBeReparied = false;
            _customItem.ItemDrop.m_autoDestroy = false;
            _customItem.ItemDrop.m_itemData.m_durability = shared.m_maxDurability;
            shared.m_value = 0;
            shared.m_teleportable = true;
            shared.m_questItem = false;
            MagiaRuniczna.SharedRuneItemSetup.HardenAsPermanentTool(shared);
            // Failure only logs a warning; the item is still registered.
            try { MagiaRuniczna.SharedRuneItemSetup.ApplyQualityIcons(shared, RuneVisual.GlyphTexture(), RuneVisual.GlyphColor); }
            catch (Exception ex) { Log.LogWarning("Ikony jakości pominięte: " + ex.Message); }

            // Once registered, HardenAsPermanentTool runs again on the m_shared read anew from the
            // registered ItemDrop.
            ItemManager.Instance.AddItem(_customItem);
            MagiaRuniczna.SharedRuneItemSetup.HardenAsPermanentTool(_customItem.ItemDrop.m_itemData.m_shared);
            // Applies the recipe now and again each time ItemManager raises OnItemsRegistered.
            ApplyRecipeFromConfig();
            ItemManager.OnItemsRegistered += ApplyRecipeFromConfig;
            Log.LogInfo("Dodano przedmiot RuneOfCalming.");
        }

        private static void AddHandAttach(GameObject prefab)
        {
            // Removes any existing "attach" child so the prefab ends up with exactly one.
            Transform old = prefab.transform.Find("attach");
            if (old != null) UnityEngine.Object.DestroyImmediate(old.gameObject);

            var attach = new GameObject("attach");
            attach.transform.SetParent(prefab.transform, false);
            attach.SetActive(false);
            RuneVisual.BuildItem(attach.transform, 0.32f, "HandItem", 1);
            // Clamped to the same range as the config entry.
            attach.transform.localScale = Vector3.one * Mathf.Clamp(HandScale.Value, 0.05f, 3f);
            Log.LogInfo("Model runy w dłoni: graphite + kula (L1 miedź / L2 srebro / L3 złoto / L4 czerwień) z glifem.");
        }

        private static void ReplaceGroundVisual(GameObject prefab)
        {
            // Hides base renderers, deactivates base particle systems and disables base lights
            // outside "attach"; without "attach", all of them are hidden. They are gathered before
            // BuildItem runs, so the new ground model stays visible.
            Transform attach = prefab.transform.Find("attach");
            int hidden = 0;
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (attach == null || !r.transform.IsChildOf(attach))
                {
                    r.enabled = false;
                    hidden++;
                }
            }
            foreach (var ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (attach == null || !ps.transform.IsChildOf(attach))
                    ps.gameObject.SetActive(false);
            }
            foreach (var light in prefab.GetComponentsInChildren<Light>(true))
            {
                if (attach == null || !light.transform.IsChildOf(attach))
                    light.enabled = false;
            }
            RuneVisual.BuildItem(prefab.transform, 0.22f, "GroundItem", 1);
            Log.LogInfo("Model runy na ziemi: graphite + kula wg poziomu (ukryto " + hidden.ToString() + " elementów bazy).");
        }

        internal void ApplyRecipeFromConfig()
        {
            try
            {
                // Returns without change until CreateItem has produced a recipe.
                Recipe recipe = _customItem?.Recipe?.Recipe;
                if (recipe == null) return;

                var reqs = new List<Piece.Requirement>();
                foreach (var kv in BuildAmountTable())
                {
                    // Ingredients resolve by prefab name; a name without an ItemDrop is logged and
                    // left out.
                    GameObject go = PrefabManager.Cache.GetPrefab<GameObject>(kv.Key);
                    ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
                    if (drop == null)
                    {
                        Log.LogWarning("Nieznany składnik przepisu: " + kv.Key);
                        continue;
                    }
                    int[] amounts = kv.Value;
                    // Guards against an entry with no positive amount at any level.
                    if (amounts.All(x => x <= 0)) continue;
                    // The game format holds a crafting amount and one amount per level, which
                    // FallbackPerLevel supplies; the full per-level array is passed separately to
                    // RequirementPatch.Register.
                    var req = new Piece.Requirement
                    {
                        m_resItem = drop,
                        m_amount = amounts[1],
                        m_amountPerLevel = FallbackPerLevel(amounts),
                        m_recover = true
                    };
                    MagiaRuniczna.RequirementPatch.Register(req, amounts);
                    reqs.Add(req);
                }
                // An empty result, for example when every name is unknown, leaves the previous
                // resources, station and level untouched.
                if (reqs.Count == 0)
                {
                    Log.LogWarning("Przepis pusty – pozostawiam poprzedni.");
                    return;
                }
                recipe.m_resources = reqs.ToArray();
                // A minimum station level below 1 is raised to 1.
                recipe.m_minStationLevel = Mathf.Max(1, RecipeStationLevel.Value);

                // An empty internal name clears the station; an unknown one is logged and the
                // previous station is kept.
                string station = CraftingStations.GetInternalName(RecipeStation.Value);
                if (string.IsNullOrEmpty(station))
                {
                    recipe.m_craftingStation = null;
                }
                else
                {
                    GameObject stationGo = PrefabManager.Cache.GetPrefab<GameObject>(station);
                    CraftingStation cs = stationGo ? stationGo.GetComponent<CraftingStation>() : null;
                    if (cs != null) recipe.m_craftingStation = cs;
                    else Log.LogWarning("Nieznana stacja: " + RecipeStation.Value);
                }
                Log.LogInfo("Przepis Runy Oswajania zastosowany (" + reqs.Count.ToString() + " składników).");
            }
            catch (Exception ex)
            {
                // An exception after m_resources is assigned leaves the new ingredients in place
                // with the station unchanged.
                Log.LogWarning("Błąd aktualizacji przepisu: " + ex.Message);
            }
        }

        internal static int ClampLevel(int level)
        {
            // Clamps to 1..MaxLevel first, then passes the result through MagiaEnergyLevel.Clamp.
            return MagiaRuniczna.MagiaEnergyLevel.Clamp(Mathf.Clamp(level, 1, MaxLevel), MaxLevel);
        }

        internal static float RadiusBaseFor(int level)
        {
            // The level argument does not enter the result; the base radius comes from RadiusMin
            // alone.
            return MagiaRuniczna.MagiaDesignConstants.MinStartRadius(RadiusMin.Value);
        }

        internal static float RadiusMaxFor(int level)
        {
            // Taking the larger value keeps the maximum at or above the base, so RadiusFor never
            // shrinks as charge grows.
            return Mathf.Max(RadiusBaseFor(level), MagiaRuniczna.MagiaHandLimits.PillarR(MagiaRuniczna.MagiaRuneId.Wunjo, level, RadiusMaxL[ClampLevel(level)].Value));
        }

        internal static float RadiusFor(int level, float charge)
        {
            // Charge is clamped to 0..1 before interpolation; with a base of 1 m and a maximum of
            // 8 m, charge 0.5 gives 4.5 m before the belt multiplier.
            float r = Mathf.Lerp(RadiusBaseFor(level), RadiusMaxFor(level), Mathf.Clamp01(charge));
            try { r *= MagiaRuniczna.MagiaBeltPas684.WunjoRangeMul(); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("Wunjo.RangePas", ex); }
            return r;
        }

        internal static float DurationFor(int level)
        {
            // Level-scaled duration multiplied by WunjoDurationMul; if that call throws, the
            // unscaled value is returned.
            float d = DurationL[ClampLevel(level)].Value;
            try { d *= MagiaRuniczna.MagiaBeltPas684.WunjoDurationMul(); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("Wunjo.DurPas", ex); }
            return d;
        }

        internal static float CooldownFor(int level)
        {
            // The configured cooldown passes through CapCooldown before use.
            return MagiaRuniczna.MagiaBookItem.CapCooldown(CooldownL[ClampLevel(level)].Value);
        }

        internal static float RangeFor(int level)
        {
            // Returned without any multiplier, unlike the other range values.
            return RangeL[ClampLevel(level)].Value;
        }

        internal static float AttractRangeFor(int level)
        {
            float r = AttractRangeL[ClampLevel(level)].Value;
            // If the multiplier throws, the configured attract range is returned unscaled.
            try { r *= MagiaRuniczna.MagiaBeltPas684.WunjoAttractMul(); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("Wunjo.AttractPas", ex); }
            return r;
        }

        internal static int MaxAnimalsFor(int level)
        {
            // Never below 1, so a circle can always hold at least one animal.
            return Mathf.Max(1, MaxAnimalsL[ClampLevel(level)].Value);
        }

        internal static float EitrBaseFor(int level)
        {
            // Negative config values are read as zero cost.
            return Mathf.Max(0f, EitrBaseL[ClampLevel(level)].Value);
        }

        internal static float EitrChargeFor(int level)
        {
            return Mathf.Max(0f, EitrChargeL[ClampLevel(level)].Value);
        }

        internal static float EitrCostFor(int level, float charge)
        {
            // Cost grows linearly with charge: level 1 defaults at charge 0.5 give 40 + 50 × 0.5 =
            // 65 before the multiplier.
            float cost = EitrBaseFor(level) + EitrChargeFor(level) * Mathf.Clamp01(charge);
            try { cost *= MagiaRuniczna.MagiaBeltPas684.WunjoHowlCostMul(); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("Wunjo.HowlPas", ex); }
            return cost;
        }

        internal static bool IsRune(ItemDrop.ItemData item)
        {
            // A null item or null shared data is not a rune; otherwise the item matches by its
            // name token, or by IsBookActingAs for the Wunjo id.
            if (item?.m_shared == null) return false;
            if (item.m_shared.m_name == ItemToken) return true;
            return MagiaRuniczna.MagiaBookAccess.IsBookActingAs(MagiaRuniczna.MagiaRuneId.Wunjo, item);
        }
    }
}
