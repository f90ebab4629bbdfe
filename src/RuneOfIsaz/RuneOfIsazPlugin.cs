/*
 * Adds a rune tool item to the game through BepInEx and Jotunn, binds its server-synced and local
 * settings, and gives other code static getters for beam, dig and terrain-shaping numbers per
 * level. Awake binds the config first, then hooks prefab availability and config sync, adds
 * translations, applies Harmony patches and attaches a RuneCaster component. Once vanilla prefabs
 * exist, the item is cloned from a base prefab, stripped of attack costs and durability, given new
 * visuals and registered. Its recipe is rebuilt from the recipe strings when those settings
 * change, when a server sync arrives and when items are registered. Per-level getters pass the
 * level through ClampLevel before indexing arrays whose index equals the level.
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

namespace RuneOfIsaz
{
    /// <summary>
    /// Isaz (dezintegracja): wiązka kruszy skałę i rudę, z E silniejsza koncentracja, która kopie też grunt;
    /// tryby rzeźbienia, wygładzania i dokładania terenu (zwykły teren gry albo Voxheim).
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class RuneOfIsazPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the BepInEx plugin id and as the Harmony instance id in Awake.
        /// </summary>
        public const string PluginGUID = "telnoza.runeofisaz";
        public const string PluginName = "Rune of Isaz";
        public const string PluginVersion = "0.42.218";

        public const string ItemPrefabName = "RuneOfIsaz";
        public const string ItemToken = "$item_runeofisaz";
        public const string BaseItemPrefab = "SurtlingCore";
        /// <summary>
        /// Sets the size of every per-level array as MaxLevel + 1, so an array index equals the
        /// level. Index 0 is never bound.
        /// </summary>
        public const int MaxLevel = 4;

        /// <summary>Teren: Voxheim, gdy jest w grze, albo zawsze zwykły teren gry.</summary>
        public enum VoxheimMode { Automatycznie, ZawszeWanilia }

        internal static RuneOfIsazPlugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// Indexed by level 1..MaxLevel. Each value is a list of "Prefab:amount" parts separated by
        /// commas or semicolons, which BuildAmountTable parses.
        /// </summary>
        internal static ConfigEntry<string>[] RecipeL = new ConfigEntry<string>[MaxLevel + 1];
        internal static ConfigEntry<float> ConcentrateWidth;
        internal static ConfigEntry<float> ConcentrateDamageMul;
        internal static ConfigEntry<float> ConcentrateEitrMul;
        internal static ConfigEntry<float> DiffCopperTin;
        internal static ConfigEntry<float> DiffSilver;
        internal static ConfigEntry<float> DiffObsidian;
        internal static ConfigEntry<float> DiffFlametal;
        internal static ConfigEntry<float> DiffIronScrap;
        internal static ConfigEntry<float> DiffDefault;
        internal static ConfigEntry<VoxheimMode> UseVoxheim;

        internal static ConfigEntry<KeyCode> AltKey;
        internal static ConfigEntry<KeyCode> ConcentrateKey;
        internal static ConfigEntry<bool> RaiseHand;
        internal static ConfigEntry<string> RaiseHandAnim;
        internal static ConfigEntry<bool> ShowChargeBar;
        internal static ConfigEntry<bool> ShowAimMarker;
        internal static ConfigEntry<bool> ShowRadiusCircle;
        internal static ConfigEntry<bool> ShowBeam;
        internal static ConfigEntry<float> GlyphHeight;
        internal static ConfigEntry<float> BoundaryAlpha;
        internal static ConfigEntry<float> BoundaryWidth;
        internal static ConfigEntry<bool> SoundEnabled;
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<bool> UseGameSounds;
        internal static ConfigEntry<float> MineSoundVolume;

        /// <summary>
        /// Each of these reads as true while its entry is still unbound, so a call made before
        /// BindConfig treats the material as enabled.
        /// </summary>
        internal static bool AncientMetalOn => AncientMetalCfg == null || AncientMetalCfg.Value;
        internal static bool IceOn => IceCfg == null || IceCfg.Value;
        internal static bool GiantOn => GiantCfg == null || GiantCfg.Value;

        // Wartości per poziom, czytane tylko przez getery poniżej.
        private static readonly ConfigEntry<float>[] MineDpsL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] RockDpsL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] EnemyDpsL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] EitrPerSecL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] WidthMaxL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] PenetrationL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] DigRadiusL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] DigDepthL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] DigEitrL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] ShapeMaxL = new ConfigEntry<float>[MaxLevel + 1];
        private static readonly ConfigEntry<float>[] ShapeEitrL = new ConfigEntry<float>[MaxLevel + 1];
        /// <summary>
        /// The getters below null-check these single entries and fall back to literals equal to
        /// their bound defaults. The per-level arrays have no such fallback, so reading them
        /// requires BindConfig to have run.
        /// </summary>
        private static ConfigEntry<float> Range, Tick, WidthStart, WidthStep, WidthMin, WidthExtraEitr;
        private static ConfigEntry<bool> DigOn;
        private static ConfigEntry<float> DigTick, ShapeMin, ShapeStep, ShapeTick, SmoothTick, SmoothThick, SmoothStrength;
        private static ConfigEntry<bool> AncientMetalCfg, IceCfg, GiantCfg;
        private static ConfigEntry<string> RecipeStation;
        private static ConfigEntry<int> RecipeStationLevel;
        private static ConfigEntry<float> HandScale;

        /// <summary>Szerokość wiązki ustawiona kółkiem; ujemna = jeszcze nie wybrana (start).</summary>
        private static float s_width = -1f;

        private CustomItem _customItem;
        private Harmony _harmony;

        /// <summary>
        /// Marks an entry with Jotunn's IsAdminOnly flag. The section names label these admin-only
        /// entries as the ones synchronized from the server.
        /// </summary>
        private static ConfigDescription Admin(string desc, AcceptableValueBase range = null)
            => new ConfigDescription(desc, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        private void BindConfig()
        {
            // Section name shared by all spell settings. Renaming it moves the entries to a new
            // config section and drops saved values.
            const string S = "1 - Czar (synchronizowane z serwera)";
            // Index 0 of each default table is a placeholder; levels run from 1.
            float[] mine0 = { 0f, 12f, 18f, 24f, 32f };
            float[] rock0 = { 0f, 8f, 12f, 16f, 22f };
            float[] enemy0 = { 0f, 12f, 20f, 30f, 44f };
            float[] eps0 = { 0f, 6f, 7f, 8f, 10f };
            float[] wMax0 = { 0f, 1.5f, 2f, 2.5f, 3f };
            float[] pen0 = { 0f, 1f, 1.5f, 2f, 3f };
            float[] digR0 = { 0f, 1f, 1.25f, 1.5f, 2f };
            float[] digD0 = { 0f, 0.5f, 0.75f, 1f, 1.25f };
            float[] digE0 = { 0f, 2f, 2f, 2.5f, 3f };
            float[] shapeMax0 = { 0f, 2f, 3f, 4f, 5f };
            float[] shapeE0 = { 0f, 1.5f, 1.5f, 1.25f, 1f };
            // Binds one entry per level under a key that ends in the level number, so each level
            // is a separate, separately saved setting.
            for (int q = 1; q <= MaxLevel; q++)
            {
                MineDpsL[q] = Config.Bind(S, "ObrazeniaZlozaNaSekundePoziom" + q, mine0[q], Admin($"Obrażenia kilofa na sekundę w złoże metalu L{q}.", new AcceptableValueRange<float>(0f, 500f)));
                RockDpsL[q] = Config.Bind(S, "ObrazeniaSkalyNaSekundePoziom" + q, rock0[q], Admin($"Obrażenia kilofa na sekundę w zwykłą skałę L{q} (0 = wiązka nie kruszy skały).", new AcceptableValueRange<float>(0f, 500f)));
                // The default for this entry comes from MrSpec.Level for this key and level, with
                // enemy0[q] passed along. As with any Bind, a value already saved in the config
                // file wins over the default.
                EnemyDpsL[q] = Config.Bind(S, "ObrazeniaWrogowNaSekundePoziom" + q, MagiaRuniczna.Core.MrSpec.Level("isaz_wiazka.staly", q, enemy0[q]), Admin($"Stała część obrażeń wrogów na sekundę L{q} (mróz i obuch po połowie; do tego % zdrowia celu). 0 = wiązka nie rani wrogów.", new AcceptableValueRange<float>(0f, 200f)));
                EitrPerSecL[q] = Config.Bind(S, "EitrNaSekundePoziom" + q, eps0[q], Admin($"Eitr na sekundę wiązki L{q}.", new AcceptableValueRange<float>(0f, 100f)));
                WidthMaxL[q] = Config.Bind(S, "SzerokoscMaxPoziom" + q, wMax0[q], Admin($"Najszersza wiązka (m) L{q}.", new AcceptableValueRange<float>(0.2f, 6f)));
                PenetrationL[q] = Config.Bind(S, "PrzebicieGruntuMetryPoziom" + q, pen0[q], Admin($"Koncentracja: jak głęboko pod gruntem wiązka szuka metalu (m) L{q}.", new AcceptableValueRange<float>(0f, 10f)));
                DigRadiusL[q] = Config.Bind(S, "KopaniePromienPoziom" + q, digR0[q], Admin($"Promień dołu przy kopaniu (m) L{q}.", new AcceptableValueRange<float>(0.4f, 5f)));
                DigDepthL[q] = Config.Bind(S, "KopanieGlebokoscPoziom" + q, digD0[q], Admin($"Głębokość jednego kopnięcia (m) L{q}.", new AcceptableValueRange<float>(0.1f, 4f)));
                DigEitrL[q] = Config.Bind(S, "KopanieEitrNaTikPoziom" + q, digE0[q], Admin($"Eitr za jedno kopnięcie przy bazowym promieniu L{q} (szerszy dół kosztuje proporcjonalnie więcej).", new AcceptableValueRange<float>(0f, 50f)));
                ShapeMaxL[q] = Config.Bind(S, "KulaMaxMetryPoziom" + q, shapeMax0[q], Admin($"Największa kula rzeźbienia, wygładzania i dokładania (m) L{q}.", new AcceptableValueRange<float>(0.5f, 8f)));
                ShapeEitrL[q] = Config.Bind(S, "KulaEitrNaMetrPoziom" + q, shapeE0[q], Admin($"Eitr za metr promienia kuli na jeden krok terenu L{q}.", new AcceptableValueRange<float>(0f, 20f)));
            }
            Range = Config.Bind(S, "ZasiegWiazkiMetry", 26f, Admin("Zasięg wiązki (m).", new AcceptableValueRange<float>(6f, 60f)));
            Tick = Config.Bind(S, "TikWiazkiSekundy", 0.2f, Admin("Co ile sekund wiązka zadaje obrażenia.", new AcceptableValueRange<float>(0.05f, 2f)));
            WidthStart = Config.Bind(S, "SzerokoscStartMetry", 0.5f, Admin("Szerokość wiązki na starcie (m).", new AcceptableValueRange<float>(0.2f, 3f)));
            WidthMin = Config.Bind(S, "SzerokoscMinMetry", 0.3f, Admin("Najwęższa wiązka (m).", new AcceptableValueRange<float>(0.1f, 3f)));
            WidthStep = Config.Bind(S, "SzerokoscKrokKolkaMetry", 0.25f, Admin("O ile zmienia szerokość jeden ząbek kółka (m).", new AcceptableValueRange<float>(0.05f, 1f)));
            WidthExtraEitr = Config.Bind(S, "SzerokoscEitrZaMetr", 1f, Admin("Eitr na sekundę więcej za każdy metr szerokości ponad start.", new AcceptableValueRange<float>(0f, 20f)));
            ConcentrateWidth = Config.Bind(S, "KoncentracjaSzerokoscMetry", 0.35f, Admin("Koncentracja (E): wiązka najwyżej tak szeroka (m).", new AcceptableValueRange<float>(0.1f, 3f)));
            ConcentrateDamageMul = Config.Bind(S, "KoncentracjaMnoznikObrazen", 2f, Admin("Koncentracja (E): mnożnik obrażeń.", new AcceptableValueRange<float>(1f, 10f)));
            ConcentrateEitrMul = Config.Bind(S, "KoncentracjaMnoznikEitru", 2f, Admin("Koncentracja (E): mnożnik eitru.", new AcceptableValueRange<float>(1f, 10f)));
            // Read through DigEnabledFor, which also treats an unbound entry as enabled.
            DigOn = Config.Bind(S, "KopanieGruntuWlaczone", true, Admin("Koncentracja (E) kopie grunt, gdy w celowniku nie ma złoża."));
            DigTick = Config.Bind(S, "KopanieTikSekundy", 0.5f, Admin("Co ile sekund jedno kopnięcie.", new AcceptableValueRange<float>(0.1f, 5f)));
            ShapeMin = Config.Bind(S, "KulaMinMetry", 0.5f, Admin("Najmniejsza kula terenu (m).", new AcceptableValueRange<float>(0.25f, 4f)));
            ShapeStep = Config.Bind(S, "KulaKrokKolkaMetry", 0.5f, Admin("O ile zmienia kulę jeden ząbek kółka (m).", new AcceptableValueRange<float>(0.05f, 2f)));
            ShapeTick = Config.Bind(S, "KulaTikSekundy", 0.25f, Admin("Co ile sekund krok rzeźbienia i dokładania.", new AcceptableValueRange<float>(0.05f, 2f)));
            SmoothTick = Config.Bind(S, "WygladzanieTikSekundy", 0.35f, Admin("Co ile sekund krok wygładzania.", new AcceptableValueRange<float>(0.05f, 2f)));
            SmoothThick = Config.Bind(S, "WygladzanieMnoznikPromienia", 2f, Admin("Wygładzanie bierze promień kuli × ten mnożnik (najwyżej 8 m).", new AcceptableValueRange<float>(1f, 4f)));
            SmoothStrength = Config.Bind(S, "WygladzanieSila", 0.5f, Admin("Siła wygładzania (0–1).", new AcceptableValueRange<float>(0.05f, 1f)));
            AncientMetalCfg = Config.Bind(S, "StaroMetalWlaczony", true, Admin("Wiązka kruszy też stare złoża metalu (pancerze, zbroje w ziemi)."));
            IceCfg = Config.Bind(S, "LodWlaczony", true, Admin("Wiązka kruszy lód jak skałę."));
            GiantCfg = Config.Bind(S, "SzczatkiOlbrzymowWlaczone", true, Admin("Wiązka kruszy szczątki olbrzymów jak skałę."));
            // Bound without Admin, so unlike its neighbours this entry is not flagged admin-only.
            UseVoxheim = Config.Bind(S, "UzywajVoxheim", VoxheimMode.Automatycznie, "Automatycznie = przy Voxheim kopanie i rzeźbienie idą przez jego woksele (po jednej porażce do końca sesji zwykły teren). ZawszeWanilia = zawsze zwykły teren gry.");

            const string D = "1b - Trudnosc zloz (synchronizowane z serwera)";
            // Difficulty multipliers are public fields read directly by other code; the range
            // keeps each between 0.25 and 10.
            DiffCopperTin = Config.Bind(D, "TrudnoscMiedzCyna", 1f, Admin("Mnożnik trudności złóż miedzi i cyny (więcej = wolniej).", new AcceptableValueRange<float>(0.25f, 10f)));
            DiffIronScrap = Config.Bind(D, "TrudnoscZelazoZlom", 1.25f, Admin("Mnożnik trudności złomu żelaza.", new AcceptableValueRange<float>(0.25f, 10f)));
            DiffSilver = Config.Bind(D, "TrudnoscSrebro", 1.5f, Admin("Mnożnik trudności srebra.", new AcceptableValueRange<float>(0.25f, 10f)));
            DiffObsidian = Config.Bind(D, "TrudnoscObsydian", 1.5f, Admin("Mnożnik trudności obsydianu.", new AcceptableValueRange<float>(0.25f, 10f)));
            DiffFlametal = Config.Bind(D, "TrudnoscCzarnyMetalPlomienny", 2.5f, Admin("Mnożnik trudności czarnego metalu, metalu płomiennego i meteorytów.", new AcceptableValueRange<float>(0.25f, 10f)));
            DiffDefault = Config.Bind(D, "TrudnoscInne", 1f, Admin("Mnożnik trudności pozostałych złóż.", new AcceptableValueRange<float>(0.25f, 10f)));

            const string P = "2 - Przepis (synchronizowane z serwera)";
            RecipeStation = Config.Bind(P, "Stacja", "piece_workbench", Admin("Stacja."));
            RecipeStationLevel = Config.Bind(P, "PoziomStacjiBazowy", 1, Admin("Poziom stacji L1.", new AcceptableValueRange<int>(1, 10)));
            // The empty string at index 0 keeps the defaults aligned with level numbers.
            string[] defRecipe = { "", "Resin:10,Flint:6,Stone:10", "Resin:8,Copper:4,Stone:10",
                                   "Resin:10,Iron:4,FreezeGland:2", "Resin:12,Silver:4,Crystal:2" };
            for (int q = 1; q <= MaxLevel; q++)
            {
                // Level 1 is the craft cost and gets its own key; upgrade levels use
                // KosztPoziom2..4.
                string key = q == 1 ? "KosztWytworzenia" : "KosztPoziom" + q;
                RecipeL[q] = Config.Bind(P, key, defRecipe[q], Admin(q == 1 ? "Craft L1." : $"Ulepszenie L{q}."));
                // Any local edit of a recipe string rebuilds the live recipe at once. The lambda
                // captures this plugin instance.
                RecipeL[q].SettingChanged += (s, e) => ApplyRecipeFromConfig();
            }
            // Station changes rebuild the recipe the same way as ingredient changes.
            RecipeStation.SettingChanged += (s, e) => ApplyRecipeFromConfig();
            RecipeStationLevel.SettingChanged += (s, e) => ApplyRecipeFromConfig();

            // Local section: plain descriptions without the admin flag.
            const string U = "4 - UI / dźwięk (lokalne)";
            ShowChargeBar = Config.Bind(U, "PokazPierascienLadowania", true, "Pierścień kanału wiązki.");
            ShowAimMarker = Config.Bind(U, "PokazCelownik", true, "Znacznik celu.");
            ShowRadiusCircle = Config.Bind(U, "PokazPromienNaPowierzchni", true, "Okrąg przy znaczniku.");
            ShowBeam = Config.Bind(U, "PokazWiazke", true, "Widoczna wiązka.");
            BoundaryAlpha = Config.Bind(U, "GranicaPrzezroczystosc", 0.55f, new ConfigDescription("Alpha granicy.", new AcceptableValueRange<float>(0.05f, 1f)));
            BoundaryWidth = Config.Bind(U, "GranicaGrubosc", 0.08f, new ConfigDescription("Grubość granicy.", new AcceptableValueRange<float>(0.01f, 0.3f)));
            GlyphHeight = Config.Bind(U, "WysokoscZnacznikaMetry", 0.15f, new ConfigDescription("Wysokość znacznika nad powierzchnią.", new AcceptableValueRange<float>(0f, 4f)));
            SoundEnabled = Config.Bind(U, "Dzwieki", true, "Dźwięki.");
            SoundVolume = Config.Bind(U, "Glosnosc", 0.55f, new ConfigDescription("Głośność.", new AcceptableValueRange<float>(0f, 1.5f)));
            MineSoundVolume = Config.Bind(U, "GlosnoscKruszenia", 0.5f, new ConfigDescription("Głośność mroźnego trzasku przy kruszeniu i kopaniu.", new AcceptableValueRange<float>(0f, 1f)));
            UseGameSounds = Config.Bind(U, "UzywajDzwiekowGry", true, "Vanilla clipy.");
            AltKey = Config.Bind(U, "KlawiszAlternatywny", KeyCode.None, "Alt LPM.");
            ConcentrateKey = Config.Bind(U, "KlawiszKoncentracji", KeyCode.E, "Koncentracja przy trzymanej wiązce. E albo None = klawisz Użyj z gry.");
            RaiseHand = Config.Bind(U, "PodniesReke", true, "Ręka zostaje uniesiona, dopóki trzymasz wiązkę.");
            RaiseHandAnim = Config.Bind(U, "AnimacjaReki", "staff_rapidfire", "Wyzwalacz animacji uniesionej ręki.");
            // Read once, when the hand model is built in AddHandAttach, so a later change affects
            // only a newly built item.
            HandScale = Config.Bind(U, "SkalaWDloni", 1f, new ConfigDescription("Skala w dłoni.", new AcceptableValueRange<float>(0.05f, 3f)));
        }

        private void Awake()
        {
            // Instance and Log are set before anything else so that code run later in Awake can
            // use them.
            Instance = this;
            Log = Logger;
            // Must run before the patches and the RuneCaster below, since getters read these
            // entries.
            BindConfig();

            // Item creation waits for vanilla prefabs because the item is cloned from one.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
            // A server sync changes recipe values without a local SettingChanged.
            SynchronizationManager.OnConfigurationSynchronized += (s, e) => ApplyRecipeFromConfig();
            AddLocalizations();
            _harmony = new Harmony(PluginGUID);
            // Each patch class is handed the same Harmony instance.
            TooltipPatch.TryApply(_harmony);
            ControlsPatch.TryApply(_harmony);
            RequirementPatch.TryApply(_harmony);
            MagiaScrollLatch.Ensure(_harmony);     // kółko przy wiązce nie przybliża kamery
            IsazPeerView.RegisterHandlers();       // wiązka widoczna u innych graczy
            // RuneCaster lives on the plugin's own GameObject for the life of the plugin.
            gameObject.AddComponent<RuneCaster>();
            Log.LogInfo(PluginName + " " + PluginVersion + " załadowany.");
        }

        /// <summary>
        /// Maps any level into 1..MaxLevel before MagiaEnergyLevel.Clamp sees it. For example, 0
        /// becomes 1 and 7 becomes 4.
        /// </summary>
        public static int ClampLevel(int q) => MagiaEnergyLevel.Clamp(q < 1 ? 1 : (q > MaxLevel ? MaxLevel : q), MaxLevel);
        /// <summary>
        /// Base range, 26 m if unbound, times MagiaBeltPas684.IsazRangeMul(). If that call throws,
        /// the error is logged and the unscaled range is returned; for example, 26 with a
        /// multiplier of 1.5 gives 39.
        /// </summary>
        public static float RangeFor(int l)
        {
            float r = Range != null ? Range.Value : 26f;
            try { r *= MagiaBeltPas684.IsazRangeMul(); } catch (Exception ex) { MagiaLog.Site("Isaz.RangePas", ex); }
            return r;
        }
        /// <summary>
        /// Floors the tick at 0.05 s so a damage loop never runs with a zero or negative interval.
        /// </summary>
        public static float TickFor() => Tick != null ? Mathf.Max(0.05f, Tick.Value) : 0.2f;
        /// <summary>
        /// Mining damage scaled by MagiaBeltPas684.IsazMineMul(); on an exception the unscaled
        /// value is kept. For example, L2 with defaults gives 18, or 27 with a multiplier of 1.5.
        /// </summary>
        public static float DamagePerSecFor(int l)
        {
            float d = MineDpsL[ClampLevel(l)].Value;
            try { d *= MagiaBeltPas684.IsazMineMul(); } catch (Exception ex) { MagiaLog.Site("Isaz.MinePas", ex); }
            return d;
        }
        /// <summary>
        /// Negative values are floored to 0, and 0 means the beam does not break rock.
        /// </summary>
        public static float RockDpsFor(int l) => Mathf.Max(0f, RockDpsL[ClampLevel(l)].Value);
        /// <summary>Plain rock needs the level as tool tier; metal deposits ignore it.</summary>
        public static int RockTierFor(int l) => ClampLevel(l);
        public static float EnemyDpsFor(int l) => Mathf.Max(0f, EnemyDpsL[ClampLevel(l)].Value);

        /// <summary>
        /// Enemy damage per second: the flat part plus a share of the target's max health, capped
        /// (bosses a third of both). Numbers come from the spec rule "isaz_wiazka" when the spec has
        /// it, else from the same defaults: 0.5% of max health, cap 12 (boss 4).
        /// </summary>
        public static float EnemyDamageFor(int level, float maxHp, bool boss)
            => MagiaRuniczna.Core.MrDamage.Total(EnemyRule(), ClampLevel(level), EnemyDpsFor(level), maxHp, boss);
        /// <summary>
        /// Built on the first call and then reused for the rest of the session. A spec rule that
        /// appears only later is not picked up.
        /// </summary>
        private static MagiaRuniczna.Core.MrScaleRule s_enemyRule;
        private static MagiaRuniczna.Core.MrScaleRule EnemyRule()
        {
            if (s_enemyRule != null) return s_enemyRule;
            // If the spec has the percentage key, the whole rule comes from the spec.
            if (MagiaRuniczna.Core.MrSpec.Has("isaz_wiazka.pct")) return s_enemyRule = MagiaRuniczna.Core.MrDamage.Rule("isaz_wiazka");
            // Fallback rule with 0.5% of max health at all four levels, a cap of 12, a third for
            // bosses and a boss cap of 4.
            return s_enemyRule = new MagiaRuniczna.Core.MrScaleRule
            { Id = "isaz_wiazka", Pct = new[] { 0.005f, 0.005f, 0.005f, 0.005f }, Cap = 12f, BossFactor = 1f / 3f, BossCap = 4f };
        }

        /// <summary>
        /// Floored at 0 before MagiaBeltPas684.IsazEitrPerSecMul() scales it; on an exception the
        /// floored base is returned.
        /// </summary>
        public static float EitrPerSecFor(int l)
        {
            float e = Mathf.Max(0f, EitrPerSecL[ClampLevel(l)].Value);
            try { e *= MagiaBeltPas684.IsazEitrPerSecMul(); } catch (Exception ex) { MagiaLog.Site("Isaz.EitrPas", ex); }
            return e;
        }

        /// <summary>
        /// Start width, and also the point above which BeamExtraEitrPerSec charges extra.
        /// </summary>
        public static float DefaultWidthFor() => WidthStart != null ? WidthStart.Value : 0.5f;
        /// <summary>
        /// Never above the start width. With WidthMin 0.8 and a start of 0.5, the minimum becomes
        /// 0.5.
        /// </summary>
        private static float WidthMinFor() => Mathf.Min(WidthMin != null ? WidthMin.Value : 0.3f, DefaultWidthFor());
        /// <summary>
        /// Never below the start width, so the start width always lies inside the range.
        /// </summary>
        private static float WidthMaxFor(int l) => Mathf.Max(DefaultWidthFor(), WidthMaxL[ClampLevel(l)].Value);
        /// <summary>The width chosen with the wheel, kept within this level's range.</summary>
        public static float BeamWidthNow(int level)
        {
            if (s_width < 0f) s_width = DefaultWidthFor();
            // The clamped value is written back, so a level change shrinks the stored width for
            // good. A width of 2.5 chosen at L4 becomes 1.5 when read at L1.
            s_width = Mathf.Clamp(s_width, WidthMinFor(), WidthMaxFor(level));
            return s_width;
        }
        /// <summary>One wheel notch; false when the width was already at its limit.</summary>
        public static bool NudgeBeamWidth(int delta, int level)
        {
            if (delta == 0) return false;
            // Reading through BeamWidthNow first applies the sentinel and the current clamp.
            float before = BeamWidthNow(level);
            float step = WidthStep != null ? WidthStep.Value : 0.25f;
            s_width = before + (delta > 0 ? step : -step);
            // Compares after clamping: at L1 with width 1.5, a +1 notch gives 1.75, which is
            // clamped back to 1.5, so the call returns false.
            return Mathf.Abs(BeamWidthNow(level) - before) > 0.001f;
        }
        /// <summary>Each metre above the start width costs this much more eitr per second.</summary>
        public static float BeamExtraEitrPerSec(float width)
            => Mathf.Max(0f, width - DefaultWidthFor()) * (WidthExtraEitr != null ? Mathf.Max(0f, WidthExtraEitr.Value) : 1f);

        public static float PenetrationDepthFor(int l) => Mathf.Max(0f, PenetrationL[ClampLevel(l)].Value);
        /// <summary>
        /// Treated as enabled while unbound.
        /// </summary>
        public static bool DigEnabledFor() => DigOn == null || DigOn.Value;
        public static float DigTickFor()
        {
            float t = DigTick != null ? DigTick.Value : 0.5f;
            try { t *= MagiaBeltPas684.IsazDigTickMul(); } catch (Exception ex) { MagiaLog.Site("Isaz.DigPas", ex); }
            // Floored after scaling, so a very small MagiaBeltPas684.IsazDigTickMul() result
            // cannot push the interval below 0.05 s.
            return Mathf.Max(0.05f, t);
        }
        /// <summary>
        /// Radius and depth are returned as bound, relying on the config ranges (0.4–5 m and 0.1–4
        /// m) for their limits.
        /// </summary>
        public static float DigRadiusFor(int l) => DigRadiusL[ClampLevel(l)].Value;
        public static float DigDepthFor(int l) => DigDepthL[ClampLevel(l)].Value;
        public static float DigEitrPerTickFor(int l) => Mathf.Max(0f, DigEitrL[ClampLevel(l)].Value);

        public static float ShapeMinFor() => ShapeMin != null ? ShapeMin.Value : 0.5f;
        public static float ShapeMaxFor(int l) => ShapeMaxL[ClampLevel(l)].Value;
        public static float ShapeStepFor() => ShapeStep != null ? ShapeStep.Value : 0.5f;
        /// <summary>
        /// Eitr per metre of radius per step. For example, a 3 m ball at L2 with the default 1.5
        /// costs 4.5 per step.
        /// </summary>
        public static float ShapeEitrFor(int l) => Mathf.Max(0f, ShapeEitrL[ClampLevel(l)].Value);
        public static float ShapeTickFor() => ShapeTick != null ? Mathf.Max(0.05f, ShapeTick.Value) : 0.25f;
        public static float SmoothTickFor() => SmoothTick != null ? Mathf.Max(0.05f, SmoothTick.Value) : 0.35f;
        /// <summary>
        /// Returned unclamped here; the bound range keeps it between 1 and 4.
        /// </summary>
        public static float SmoothThickFor() => SmoothThick != null ? SmoothThick.Value : 2f;
        /// <summary>
        /// Clamped to 0..1 on read, even though the config range already limits it.
        /// </summary>
        public static float SmoothStrengthFor() => SmoothStrength != null ? Mathf.Clamp01(SmoothStrength.Value) : 0.5f;

        /// <summary>
        /// Checks in order, and the first match wins: a book acting as the Isaz rune, an exact
        /// shared-name token, a name containing "runeofisaz", and finally the drop prefab name.
        /// </summary>
        public static bool IsRune(ItemDrop.ItemData item)
        {
            if (MagiaBookAccess.IsBookActingAs(MagiaRuneId.Isaz, item)) return true;
            if (item?.m_shared == null) return false;
            // A null name becomes empty so that the comparisons below cannot throw.
            string n = item.m_shared.m_name ?? "";
            if (string.Equals(n, ItemToken, StringComparison.OrdinalIgnoreCase)) return true;
            if (n.IndexOf("runeofisaz", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // A failure reading the drop prefab is logged and treated as no match.
            try { GameObject d = item.m_dropPrefab; if (d != null && string.Equals(d.name, ItemPrefabName, StringComparison.OrdinalIgnoreCase)) return true; }
            catch (Exception ex) { MagiaLog.Site("Isaz.IsRune#1", ex); }
            return false;
        }

        private void OnVanillaPrefabsAvailable()
        {
            // Unsubscribes first, so the item is created only once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            try { CreateItem(); } catch (Exception ex) { Log.LogError("Przedmiot: " + ex); }
            // The dig TerrainOps MagiaIsazDig_L1–L4; TerrainDig also builds them late if this fails.
            try { TerrainDig.RegisterPrefabs(); } catch (Exception ex) { Log.LogError("Prefaby kopania: " + ex); }
        }

        private void AddLocalizations()
        {
            // Keys have no leading "$"; the item refers to them as "$item_runeofisaz" and
            // "$item_runeofisaz_desc".
            var pl = new Dictionary<string, string>
            {
                ["item_runeofisaz"] = "Runa Dezintegracji (Isaz)",
                ["item_runeofisaz_desc"] = "Isaz – lód, który kruszy kamień. Lewy przycisk myszy: wiązka kruszy skałę i rudę (do 26 metrów); kółko myszy w trakcie ją rozszerza. Z E koncentracja: węższa, mocniejsza i droższa, kopie też grunt. Bez trzymania kółko myszy zmienia tryb: wiązka, rzeźbienie, wygładzanie, dokładanie. Prawy przycisk myszy przerywa."
            };
            var loc = LocalizationManager.Instance.GetLocalization();
            loc.AddTranslation("Polish", pl);
            // English gets a copy of the same Polish strings, so both languages show the Polish
            // text.
            loc.AddTranslation("English", new Dictionary<string, string>(pl));
        }

        private static Sprite LoadIcon()
        {
            try
            {
                using Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("RuneOfIsaz.icon.png");
                if (s == null) return null;
                byte[] data = new byte[s.Length];
                int off = 0;
                // Stream.Read may return fewer bytes than asked, so it loops until the buffer is
                // full or the stream ends.
                while (off < data.Length) { int read = s.Read(data, off, data.Length - off); if (read <= 0) break; off += read; }
                // The 2×2 size is only a starting size, since LoadImage resizes the texture to the
                // decoded image. Mipmaps are on to match trilinear filtering.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                tex.filterMode = FilterMode.Trilinear; tex.wrapMode = TextureWrapMode.Clamp; tex.anisoLevel = 4;
                // ImageConversion.LoadImage(Texture2D, byte[]) is looked up by reflection. A
                // missing method or failed decode returns null.
                MethodInfo load = typeof(ImageConversion).GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Texture2D), typeof(byte[]) }, null);
                if (load == null || !(bool)load.Invoke(null, new object[] { tex, data })) return null;
                tex.name = "RuneOfIsaz_icon";
                // Centre pivot at 100 pixels per unit.
                return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception e) { Log.LogWarning("Nie udało się wczytać ikony: " + e.Message); return null; }
        }

        /// <summary>Tabela składników: prefab → ilości [0, L1, L2, L3, L4].</summary>
        private static Dictionary<string, int[]> BuildAmountTable()
        {
            // Case-insensitive keys, so "resin" and "Resin" merge into one ingredient.
            var table = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            for (int l = 1; l <= MaxLevel; l++)
                foreach (string part in (RecipeL[l].Value ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] kv = part.Trim().Split(':');
                    // Skips a part with no colon, a blank name, a non-integer amount or an amount
                    // of 0 or less. "Resin:0" is skipped, while "Resin:5:x" is accepted as 5
                    // because only the first two fields are read.
                    if (kv.Length < 2 || string.IsNullOrWhiteSpace(kv[0]) || !int.TryParse(kv[1].Trim(), out int amt) || amt <= 0)
                    { Log.LogWarning($"Pomijam niepoprawny składnik: '{part}'"); continue; }
                    // A new array is created the first time a prefab is seen, so each prefab keeps
                    // one array across all levels.
                    if (!table.TryGetValue(kv[0].Trim(), out int[] arr)) table[kv[0].Trim()] = arr = new int[MaxLevel + 1];
                    // Adds instead of assigning, so duplicates sum: "Stone:10,Stone:5" at L1 gives
                    // 15.
                    arr[l] += amt;
                }
            return table;
        }

        /// <summary>Pierwsza niezerowa ilość od poziomu 2; dokładną tabelę niesie RequirementPatch.</summary>
        private static int FallbackPerLevel(int[] v)
        {
            // For Copper [0,0,4,0,0] it returns 4; for Resin [0,10,8,10,12] it returns 8, the
            // level 2 amount.
            for (int p = 2; p <= MaxLevel; p++) if (v[p] > 0) return v[p];
            return 0;
        }

        private void CreateItem()
        {
            var cfg = new ItemConfig
            {
                Name = ItemToken,
                Description = "$item_runeofisaz_desc",
                CraftingStation = RecipeStation.Value,
                MinStationLevel = RecipeStationLevel.Value,
                Requirements = BuildAmountTable().Where(kv => kv.Value[1] > 0 || FallbackPerLevel(kv.Value) > 0)
                    .Select(kv => new RequirementConfig(kv.Key, kv.Value[1], FallbackPerLevel(kv.Value), true)).ToArray(),
                Amount = 1, Weight = 0.4f, StackSize = 1
            };
            Sprite icon = LoadIcon();
            if (icon != null) cfg.Icon = icon;

            // Clones the base prefab under the new name, so its components and visuals are
            // inherited and changed below.
            _customItem = new CustomItem(ItemPrefabName, BaseItemPrefab, cfg);
            var sh = _customItem.ItemDrop.m_itemData.m_shared;
            // A one-handed tool with no attach override and no build pieces. Both attacks cost no
            // stamina or eitr and consume nothing.
            sh.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            sh.m_attachOverride = ItemDrop.ItemData.ItemType.None;
            sh.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
            sh.m_buildPieces = null;
            sh.m_equipStatusEffect = null;
            sh.m_setStatusEffect = null;
            if (sh.m_attack != null) { sh.m_attack.m_attackStamina = 0f; sh.m_attack.m_attackEitr = 0f; sh.m_attack.m_consumeItem = false; }
            if (sh.m_secondaryAttack != null) { sh.m_secondaryAttack.m_attackStamina = 0f; sh.m_secondaryAttack.m_attackEitr = 0f; sh.m_secondaryAttack.m_consumeItem = false; }

            // Each visual step is caught on its own, so a visual failure still leaves the item
            // registered. The hand model must come first, because ReplaceGroundVisual keeps
            // everything under "attach".
            try { AddHandAttach(_customItem.ItemPrefab); } catch (Exception e) { Log.LogWarning("Model w dłoni pominięty: " + e.Message); }
            try { ReplaceGroundVisual(_customItem.ItemPrefab); } catch (Exception e) { Log.LogWarning("Model na ziemi pominięty: " + e.Message); }

            // Quality levels match the recipe levels 1..MaxLevel.
            sh.m_maxQuality = MaxLevel;
            sh.m_maxStackSize = 1;
            // Durability is off, but max and current durability are both set to 100 so the value
            // stays consistent.
            sh.m_useDurability = false;
            sh.m_destroyBroken = false;
            sh.m_maxDurability = 100f;
            sh.m_canBeReparied = false;
            _customItem.ItemDrop.m_autoDestroy = false;
            _customItem.ItemDrop.m_itemData.m_durability = sh.m_maxDurability;
            sh.m_value = 0;
            sh.m_teleportable = true;
            // Applied before AddItem, again right after it, and again when items are registered,
            // so its settings are present on the shared data at each of these stages.
            SharedRuneItemSetup.HardenAsPermanentTool(sh);
            try { SharedRuneItemSetup.ApplyQualityIcons(sh, RuneVisual.GlyphTexture(), RuneVisual.GlyphColor); }
            catch (Exception e) { Log.LogWarning($"Ikony jakości pominięte: {e.Message}"); }

            ItemManager.Instance.AddItem(_customItem);
            SharedRuneItemSetup.HardenAsPermanentTool(_customItem.ItemDrop.m_itemData.m_shared);
            // The handler reapplies the setup and rebuilds the recipe once Jotunn has registered
            // the items.
            ItemManager.OnItemsRegistered += () =>
            {
                try { SharedRuneItemSetup.HardenAsPermanentTool(_customItem?.ItemDrop?.m_itemData?.m_shared); } catch (Exception e) { MagiaLog.Site("Isaz.CreateItem#1", e); }
                ApplyRecipeFromConfig();
            };
            // Also called now; it returns without change if the recipe object does not exist yet.
            ApplyRecipeFromConfig();
            Log.LogInfo("Dodano przedmiot " + ItemPrefabName + ".");
        }

        private static void AddHandAttach(GameObject prefab)
        {
            Transform old = prefab.transform.Find("attach");
            // DestroyImmediate removes the old child at once, so a later Find("attach") sees only
            // the new one; a deferred Destroy would leave it until the end of the frame.
            if (old != null) UnityEngine.Object.DestroyImmediate(old.gameObject);
            GameObject attach = new GameObject("attach");
            attach.transform.SetParent(prefab.transform, false);
            // Built inactive under the name "attach".
            attach.SetActive(false);
            RuneVisual.BuildItem(attach.transform, 0.32f, "HandItem", 1);
            // Clamped to the same 0.05–3 range as the config entry.
            attach.transform.localScale = Vector3.one * Mathf.Clamp(HandScale.Value, 0.05f, 3f);
        }

        private static void ReplaceGroundVisual(GameObject prefab)
        {
            Transform keep = prefab.transform.Find("attach");
            // Hides the base prefab's renderers, particles and lights, except those under the new
            // "attach" child. If "attach" is missing, everything is hidden.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                if (keep == null || !r.transform.IsChildOf(keep)) r.enabled = false;
            foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
                if (keep == null || !ps.transform.IsChildOf(keep)) ps.gameObject.SetActive(false);
            foreach (Light l in prefab.GetComponentsInChildren<Light>(true))
                if (keep == null || !l.transform.IsChildOf(keep)) l.enabled = false;
            // The rune ground model is added after hiding, so its own renderers stay on.
            RuneVisual.BuildItem(prefab.transform, 0.22f, "GroundItem", 1);
        }

        internal void ApplyRecipeFromConfig()
        {
            try
            {
                // Null until Jotunn has built the recipe; early calls from settings or sync events
                // do nothing.
                Recipe recipe = _customItem?.Recipe?.Recipe;
                if (recipe == null) return;
                var reqs = new List<Piece.Requirement>();
                foreach (var kv in BuildAmountTable())
                {
                    // Ingredients are looked up by prefab name. An unknown name or a prefab
                    // without ItemDrop is skipped with a warning.
                    GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(kv.Key);
                    var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop == null) { Log.LogWarning($"Nieznany składnik przepisu: {kv.Key}"); continue; }
                    int[] v = kv.Value;
                    if (v.All(x => x <= 0)) continue;
                    var req = new Piece.Requirement { m_resItem = drop, m_amount = v[1], m_amountPerLevel = FallbackPerLevel(v), m_recover = true };
                    // Hands the full per-level amount table to RequirementPatch, since
                    // m_amountPerLevel can hold only one number per level.
                    MagiaRuniczna.RequirementPatch.Register(req, v);
                    reqs.Add(req);
                }
                // An empty result keeps the previous resources, so the recipe never becomes free.
                if (reqs.Count == 0) { Log.LogWarning("Przepis pusty – pozostawiam poprzedni."); return; }
                recipe.m_resources = reqs.ToArray();
                // The minimum station level is never below 1.
                recipe.m_minStationLevel = Mathf.Max(1, RecipeStationLevel.Value);
                string internalName = CraftingStations.GetInternalName(RecipeStation.Value);
                // An empty internal name clears the station requirement.
                if (string.IsNullOrEmpty(internalName)) recipe.m_craftingStation = null;
                else
                {
                    GameObject st = PrefabManager.Cache.GetPrefab<GameObject>(internalName);
                    var station = st ? st.GetComponent<CraftingStation>() : null;
                    // An unknown station keeps whatever station the recipe already had.
                    if (station != null) recipe.m_craftingStation = station;
                    else Log.LogWarning("Nieznana stacja: " + RecipeStation.Value);
                }
            }
            catch (Exception e) { Log.LogWarning("Błąd aktualizacji przepisu: " + e.Message); }
        }
    }
}
