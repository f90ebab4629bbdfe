/*
 * Registers a craftable, upgradable rune tool item and turns its configuration into summon
 * numbers. BindConfig fills the static entries and per-level arrays: admin-only ones, synced from
 * the server, and local ones for controls, looks and sound. Awake then applies the Harmony patches
 * and adds the runtime components. CreateItem runs once vanilla prefabs exist and clones a base
 * prefab into the rune. ApplyRecipeFromConfig rebuilds its recipe whenever recipe entries, station
 * settings, server sync or item registration fire. The static helpers at the end map a rune level
 * and a 0–1 charge to duration, cooldown, HP, damage cap, star odds and Eitr cost, so BindConfig
 * must have run first.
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

namespace RuneOfAlgiz
{
    /// <summary>
    /// Clients must run the mod with a matching major.minor version, and admin-only entries are
    /// always enforced from the server, so the values the helpers read come from the server in
    /// multiplayer.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class RuneOfAlgizPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony instance id in Awake, so every patch applied there is grouped
        /// under this identifier.
        /// </summary>
        public const string PluginGUID = "telnoza.runeofalgiz";
        public const string PluginName = "Algiz";
        public const string PluginVersion = "0.42.218";

        /// <summary>
        /// Name of the cloned prefab; CreateItem builds it from BaseItemPrefab, whose renderers,
        /// particles and lights ReplaceGroundVisual then hides.
        /// </summary>
        public const string ItemPrefabName = "RuneOfAlgiz";
        /// <summary>
        /// Localization token used as the item's display name; IsRune also compares the shared item
        /// name against it to recognise the rune.
        /// </summary>
        public const string ItemToken = "$item_runeofalgiz";
        public const string BaseItemPrefab = "SurtlingCore";

        internal static RuneOfAlgizPlugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// Highest rune quality; becomes m_maxQuality of the item, and each per-level array is
        /// sized MaxLevel + 1 so that levels 1..4 index it directly while slot 0 stays unbound.
        /// </summary>
        public const int MaxLevel = 4;

        /// <summary>
        /// Seconds of holding the cast button needed to reach full charge; the charge-based helpers
        /// below expect the 0–1 fraction derived from it.
        /// </summary>
        internal static ConfigEntry<float> ChargeTime;
        /// <summary>
        /// Crafting station setting; ApplyRecipeFromConfig resolves it through Jotunn's internal
        /// station names, and a change raises a recipe rebuild.
        /// </summary>
        internal static ConfigEntry<string> RecipeStation;
        internal static ConfigEntry<int> RecipeStationLevel;

        // v0.16: mieszane stada. Rezerwa = ciężar żywego chowańca.
        internal static ConfigEntry<float> ReserveNeck;
        /// <summary>
        /// Eitr held back while one minion of this kind is alive; together with the other Reserve
        /// entries this forms the mixed-pack pricing section of the config.
        /// </summary>
        internal static ConfigEntry<float> ReserveBoar;
        internal static ConfigEntry<float> ReserveWolf;
        internal static ConfigEntry<float> ReserveHatchling;
        internal static ConfigEntry<float> ReserveGolem;
        /// <summary>
        /// Vanilla prefab spawned for this summon kind; the default is the game's own prefab name.
        /// </summary>
        internal static ConfigEntry<string> PrefabNeck;   // v0.19
        internal static ConfigEntry<string> PrefabBoar;
        internal static ConfigEntry<string> PrefabWolf;
        internal static ConfigEntry<string> PrefabHatchling;
        internal static ConfigEntry<string> PrefabGolem;
        internal static ConfigEntry<bool> DisableLoot;
        /// <summary>
        /// Admin toggle for the bat swarm's Eitr cost; its description states how the world Eitr
        /// rate is applied.
        /// </summary>
        internal static ConfigEntry<bool> SingleRateV1;   // rój – jedno mnożenie Eitr
        internal static ConfigEntry<bool> SoundEnabled;
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<bool> UseGameSounds;    // 0.22.5: dźwięki z gry (Seidr/fale) + fallback
        internal static ConfigEntry<bool> ShowAimMarker;
        internal static ConfigEntry<bool> ShowRadiusCircle;
        /// <summary>
        /// Optional extra charge key; KeyCode.None leaves it off.
        /// </summary>
        internal static ConfigEntry<KeyCode> AltKey;
        internal static ConfigEntry<float> HandScale;
        /// <summary>
        /// Assigned in BindConfig, which Awake calls before anything can read it.
        /// </summary>
        internal static ConfigEntry<float> GlyphHeight = null!;

        internal static ConfigEntry<float> BoundaryAlpha = null!;
        internal static ConfigEntry<float> BoundaryWidth = null!;

        /// <summary>
        /// Local HUD toggles, bound with plain string descriptions, so each player keeps their own
        /// value and the server does not overwrite it.
        /// </summary>
        internal static ConfigEntry<bool> ShowChargeBar;      // 0.22.25: okrągły wskaźnik ładowania
        internal static ConfigEntry<bool> ShowSummonHud;      // 0.22.41: pasek typu przywołania (kółko myszy) + lista typów
        internal static ConfigEntry<bool> ShowEitrReserveBar; // 0.39.415: opcjonalny pasek rezerwy (OnGui); domyślnie off — Mushoku/vanilla Eitr ±

        // 0.16: HP chowańców.
        internal static ConfigEntry<float> HpNeck;
        /// <summary>
        /// Base HP per kind, read through HpFor before the star, multiplier, charge and cap scaling
        /// in HpForCharge.
        /// </summary>
        internal static ConfigEntry<float> HpBoar;
        internal static ConfigEntry<float> HpWolf;
        internal static ConfigEntry<float> HpHatchling;
        internal static ConfigEntry<float> HpGolem;

        // 0.40.12: HP skalowane poziomem gwiazdek, ładunkiem i stropem z configu.
        internal static ConfigEntry<float> HpPerStarMult;
        /// <summary>
        /// Hard ceiling applied last in HpForCharge after every multiplier.
        /// </summary>
        internal static ConfigEntry<float> HpCapMax;
        /// <summary>
        /// Upper end of the charge HP factor, which runs from 0.9 at a tap to this value at full
        /// charge.
        /// </summary>
        internal static ConfigEntry<float> ChargeHpMultMax;

        // Udział ★★ oraz bazowy czas życia przywołań.
        internal static ConfigEntry<float> DoubleStarShareMin;
        /// <summary>
        /// Share of star rolls that become double stars at full charge; DoubleStarShare
        /// interpolates from the Min entry towards this one.
        /// </summary>
        internal static ConfigEntry<float> DoubleStarShareMax;
        internal static ConfigEntry<float> DurationTapSecondsV2;

        // 0.40.146: opcjonalna blokada leczenia chowańców.
        internal static ConfigEntry<bool> BlockMinionHealing;

        // v0.22: obrażenia chowańców (bonus za gwiazdki + strop).
        internal static ConfigEntry<float> DmgNeck;
        /// <summary>
        /// Per-hit damage target at zero stars, which DamageCapFor raises by DmgPerStarBonus for
        /// each star level above 1.
        /// </summary>
        internal static ConfigEntry<float> DmgBoar;
        internal static ConfigEntry<float> DmgWolf;
        internal static ConfigEntry<float> DmgHatchling;
        internal static ConfigEntry<float> DmgGolem;
        /// <summary>
        /// Flat damage added for each character level above 1, before the DmgCapMax clamp.
        /// </summary>
        internal static ConfigEntry<float> DmgPerStarBonus;
        internal static ConfigEntry<float> DmgCapMax;

        // 0.18: priorytet celu rozkazu – twarde ograniczenie zasięgu.
        internal static ConfigEntry<float> OrderReachMeters = null!;

        // v0.29: maksymalna liczba chowańców Algiz.
        internal static ConfigEntry<int>[] MaxSummons = new ConfigEntry<int>[MaxLevel + 1];
        /// <summary>
        /// Per-level arrays read only through the helpers below, which first clamp the level to
        /// 1..MaxLevel via ClampLevel so that slot 0 is never indexed by them.
        /// </summary>
        internal static ConfigEntry<float>[] DurationL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] CooldownL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] RangeL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] StarChanceL = new ConfigEntry<float>[MaxLevel + 1];
        /// <summary>
        /// Raw ingredient strings per level, merged by BuildAmountTable into one table of amounts
        /// for each prefab.
        /// </summary>
        internal static ConfigEntry<string>[] RecipeL = new ConfigEntry<string>[MaxLevel + 1];
        internal static ConfigEntry<float>[] EitrBaseL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] EitrChargeL = new ConfigEntry<float>[MaxLevel + 1];
        /// <summary>
        /// Star chance at charge 0 and at full charge per level; StarChanceForCharge interpolates
        /// linearly between StarMinL and StarMaxL.
        /// </summary>
        internal static ConfigEntry<float>[] StarMinL = new ConfigEntry<float>[MaxLevel + 1];
        internal static ConfigEntry<float>[] StarMaxL = new ConfigEntry<float>[MaxLevel + 1];

        /// <summary>
        /// Set only by CreateItem; ApplyRecipeFromConfig does nothing while it is still null.
        /// </summary>
        private CustomItem _customItem;
        private Harmony _harmony;

        /// <summary>
        /// Tags an entry as admin-only through ConfigurationManagerAttributes, which is what makes
        /// Jotunn take its value from the server; entries bound without this wrapper stay local.
        /// </summary>
        private static ConfigDescription Admin(string desc, AcceptableValueBase range = null)
            => new ConfigDescription(desc, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        /// <summary>
        /// Binds every config entry, admin-synced first and local after, and wires recipe-related
        /// entries to ApplyRecipeFromConfig. Per-level entries are built in loops from default
        /// arrays whose slot 0 is a placeholder.
        /// </summary>
        private void BindConfig()
        {
            // Shared modules bind their own entries into the same config file before this plugin's
            // entries.
            MagiaRuniczna.MagiaUiRevision.Bind(Config);
            AlgizFlowCosts.Bind(Config);
            // Defaults indexed by level; for example level 3 starts with 135 s lifetime, 6 s
            // cooldown, 35 m range, 4 summons, a star chance of 0.07 and Eitr 80 base plus 100 at
            // full charge.
            float[] durD = { 0f, 60f, 90f, 135f, 200f };
            float[] cdD = { 0f, 10f, 8f, 6f, 5f };
            float[] rngD = { 0f, 25f, 30f, 35f, 40f };
            int[] maxD = { 0, 2, 3, 4, 5 };
            float[] starD = { 0f, 0.02f, 0.04f, 0.07f, 0.10f };
            float[] eitrBaseD = { 0f, 40f, 60f, 80f, 100f };
            float[] eitrChargeD = { 0f, 60f, 80f, 100f, 120f };

            // Builds keys by appending the level number, so each level gets its own entry, such as
            // the cooldown key ending in 3 for level 3.
            for (int l = 1; l <= MaxLevel; l++)
            {
                DurationL[l] = Config.Bind("1 - Czar (synchronizowane z serwera)", "CzasPrzyzwaniaPoziom" + l,
                    durD[l], Admin($"Czas życia przywołań (s) – poziom {l}.", new AcceptableValueRange<float>(5f, 7200f)));
                // Cooldown may be 0 for a level, and CooldownFor still passes it through the cap
                // and multiplier.
                CooldownL[l] = Config.Bind("1 - Czar (synchronizowane z serwera)", "OdnowieniePoziom" + l,
                    cdD[l], Admin($"Czas odnowienia (s) – poziom {l}.", new AcceptableValueRange<float>(0f, 600f)));
                RangeL[l] = Config.Bind("1 - Czar (synchronizowane z serwera)", "ZasiegCelowaniaPoziom" + l,
                    rngD[l], Admin($"Zasięg celowania rzutu (m) – poziom {l}.", new AcceptableValueRange<float>(0f, 200f)));
                // The range floor of 1 combines with the Max(1, …) in MaxSummonsFor, so a level
                // always allows at least one live summon.
                MaxSummons[l] = Config.Bind("1 - Czar (synchronizowane z serwera)", "MaksPrzyzwanPoziom" + l,
                    maxD[l], Admin($"Maks. jednocześnie żywych przywołań – poziom {l}.", new AcceptableValueRange<int>(1, 20)));
                StarChanceL[l] = Config.Bind("1 - Czar (synchronizowane z serwera)", "SzansaGwiazdekNiskaPoziom" + l,
                    starD[l], Admin($"Szansa na ★ (potem rzadkie ★★) przy spawnie (0–1) – poziom {l}. 0.20.0: znacznie obniżone.", new AcceptableValueRange<float>(0f, 1f)));
                EitrBaseL[l] = Config.Bind("1 - Czar (synchronizowane z serwera)", "EitrBazowyPoziom" + l,
                    eitrBaseD[l], Admin($"Koszt Eitru bez ładowania – poziom {l}.", new AcceptableValueRange<float>(0f, 1000f)));
                EitrChargeL[l] = Config.Bind("1 - Czar (synchronizowane z serwera)", "EitrZaLadowaniePoziom" + l,
                    eitrChargeD[l], Admin($"Dodatkowy koszt Eitru przy pełnym naładowaniu – poziom {l}.", new AcceptableValueRange<float>(0f, 1000f)));
            }

            // 0.22.6 / 0.22.11: ★ (i ★★ z udziału wewnątrz StarChance) — tap → pełny ładunek.
            float[] starMinD = { 0f, 0.05f, 0.08f, 0.12f, 0.15f };
            // Star chance at full charge per level; if a server sets it below the tap value,
            // StarChanceForCharge keeps the chance flat at the tap value.
            float[] starMaxD = { 0f, 0.25f, 0.35f, 0.45f, 0.55f };
            // A second loop binds the charge-based star chances after the flat per-level entries.
            for (int l = 1; l <= MaxLevel; l++)
            {
                StarMinL[l] = Config.Bind("1 - Czar (synchronizowane z serwera)", "SzansaGwiazdkiTapV5Poziom" + l,
                    starMinD[l], Admin($"0.22.6: szansa na gwiazdkę (★ lub ★★) przy szybkim kliknięciu (ładunek 0) – poziom {l}.", new AcceptableValueRange<float>(0f, 1f)));
                StarMaxL[l] = Config.Bind("1 - Czar (synchronizowane z serwera)", "SzansaGwiazdkiPelnyV5Poziom" + l,
                    starMaxD[l], Admin($"0.22.6: szansa na gwiazdkę (★ lub ★★) przy pełnym ładunku – poziom {l}. Liniowo między tap a pełnym.", new AcceptableValueRange<float>(0f, 1f)));
            }
            // Fraction of star rolls that become double stars at charge 0; StarOdds splits the
            // total star chance with it.
            DoubleStarShareMin = Config.Bind("1 - Czar (synchronizowane z serwera)", "UdzialDwochGwiazdekTapV5",
                0.10f, Admin("0.22.6: jaka część wylosowanych gwiazdek to ★★ przy ładunku 0.", new AcceptableValueRange<float>(0f, 1f)));
            DoubleStarShareMax = Config.Bind("1 - Czar (synchronizowane z serwera)", "UdzialDwochGwiazdekPelnyV5",
                0.30f, Admin("0.22.6: jaka część wylosowanych gwiazdek to ★★ przy pełnym ładunku.", new AcceptableValueRange<float>(0f, 1f)));

            // 0.40.27: jedno pole – czas za PEŁNY koszt (ładunek + poziom). Sekundy przy 100% zebranego.
            DurationTapSecondsV2 = Config.Bind("1 - Czar (synchronizowane z serwera)", "CzasZyciaBazowySekundyV3",
                60f, Admin("0.40.489: podstawowy czas przywołania po zebraniu pełnego kosztu: 60 s. Dopiero energia ponad koszt podstawowy wydłuża czas i zwiększa zdrowie.", new AcceptableValueRange<float>(5f, 600f)));

            // Range from 0.1 to 10 s, so the full-charge time is never zero.
            ChargeTime = Config.Bind("1 - Czar (synchronizowane z serwera)", "CzasPelnegoLadowaniaSekundy",
                3.0f, Admin("Ile sekund trzymać LPM do pełnego naładowania.", new AcceptableValueRange<float>(0.1f, 10f)));

            // Admin toggle for dropping loot from summons.
            DisableLoot = Config.Bind("1 - Czar (synchronizowane z serwera)", "WylaczLupyPrzyzwan",
                true, Admin("Usuń CharacterDrop z przywołań (brak lootów).", null));

            // ----------------------------------------------------- 1c: HP chowańców
            HpNeck = Config.Bind("1c - HP chowancow (synchronizowane)", "HpNyks",
                35f, Admin("Max HP Nyksa (Neck).", new AcceptableValueRange<float>(5f, 800f)));
            // HP entries share the 5 floor, but their ceilings differ by kind: 800 for the small
            // kinds, 1200 for Hatchling and 2000 for Golem.
            HpBoar = Config.Bind("1c - HP chowancow (synchronizowane)", "HpDzik",
                55f, Admin("Max HP Dzika (Boar).", new AcceptableValueRange<float>(5f, 800f)));
            HpWolf = Config.Bind("1c - HP chowancow (synchronizowane)", "HpWilk",
                80f, Admin("Max HP Wilka.", new AcceptableValueRange<float>(5f, 800f)));
            HpHatchling = Config.Bind("1c - HP chowancow (synchronizowane)", "HpWyvern",
                140f, Admin("Max HP małego wyverna (Hatchling).", new AcceptableValueRange<float>(5f, 1200f)));
            HpGolem = Config.Bind("1c - HP chowancow (synchronizowane)", "HpGolem",
                280f, Admin("Max HP Golema (StoneGolem, L4).", new AcceptableValueRange<float>(5f, 2000f)));

            // 0.40.12: HP = baza × poziom × mnożnik × chargeMult; strop z configu.
            HpPerStarMult = Config.Bind("1c - HP chowancow (synchronizowane)", "HpMnoznikZaPoziomGwiazdek",
                1.0f, Admin("Mnożnik × poziom postaci (1 = baza, 2 = ★, 3 = ★★).", new AcceptableValueRange<float>(0.25f, 3f)));
            // Applied after the star and charge factors, so a high star count cannot push HP past
            // this value.
            HpCapMax = Config.Bind("1c - HP chowancow (synchronizowane)", "HpMaksimumCap",
                600f, Admin("Twardy strop HP chowańców po skalowaniu.", new AcceptableValueRange<float>(50f, 3000f)));
            // With the default 1.75, a full charge gives 1.75× HP and a tap gives 0.9×.
            ChargeHpMultMax = Config.Bind("1c - HP chowancow (synchronizowane)", "LadowanieHpMnoznikMax",
                1.75f, Admin("Przy pełnym ładunku HP × Lerp(0.9, ten mnożnik, charge).", new AcceptableValueRange<float>(1f, 3f)));

            // Awake passes a delegate that reads this value on every check, so a server change
            // takes effect without a restart.
            BlockMinionHealing = Config.Bind("1c - HP chowancow (synchronizowane)", "BlokujLeczenieChowancow",
                false, Admin("false = chowańce Algiz mogą być leczone (żywe sojuszniki).",
                null));

            // ----------------------------------------------------- 1d: OBRAŻENIA chowańców (0.22)
            DmgNeck = Config.Bind("1d - Obrazenia chowancow (synchronizowane)", "ObrazeniaNyks",
                28f, Admin("Cel obrażeń/hit Nyksa (0★).", new AcceptableValueRange<float>(5f, 200f)));
            // Damage ceilings widen by kind (200, 250 and 300), while DmgCapMax still limits the
            // final value for all kinds.
            DmgBoar = Config.Bind("1d - Obrazenia chowancow (synchronizowane)", "ObrazeniaDzik",
                38f, Admin("Cel obrażeń/hit Dzika (0★).", new AcceptableValueRange<float>(5f, 200f)));
            DmgWolf = Config.Bind("1d - Obrazenia chowancow (synchronizowane)", "ObrazeniaWilk",
                48f, Admin("Cel obrażeń/hit Wilka (0★).", new AcceptableValueRange<float>(5f, 200f)));
            DmgHatchling = Config.Bind("1d - Obrazenia chowancow (synchronizowane)", "ObrazeniaWyvern",
                62f, Admin("Cel obrażeń/hit Wyverna (0★).", new AcceptableValueRange<float>(5f, 250f)));
            DmgGolem = Config.Bind("1d - Obrazenia chowancow (synchronizowane)", "ObrazeniaGolem",
                85f, Admin("Cel obrażeń/hit Golema (0★).", new AcceptableValueRange<float>(5f, 300f)));
            // Default 8 per star level above 1; a three-star-level wolf goes from 48 to 64.
            DmgPerStarBonus = Config.Bind("1d - Obrazenia chowancow (synchronizowane)", "ObrazeniaBonusZaGwiazdke",
                8f, Admin("Dodatkowe obrażenia za każdy poziom gwiazdek powyżej 1.", new AcceptableValueRange<float>(0f, 40f)));
            // Floor of 20 here; DamageCapFor also enforces its own minimum of 10.
            DmgCapMax = Config.Bind("1d - Obrazenia chowancow (synchronizowane)", "ObrazeniaMaksimum",
                120f, Admin("Twardy strop obrażeń/hit dla wszystkich chowańców.", new AcceptableValueRange<float>(20f, 300f)));

            // Admin limit on how far a minion chases a target after an attack order.
            OrderReachMeters = Config.Bind("1d - Obrazenia chowancow (synchronizowane)", "RozkazZasiegMetryV1",
                80f, Admin("Jak daleko chowaniec goni cel po rozkazie Do ataku. Bez tego jeleń dalej niż jego własny wzrok jest ignorowany.", new AcceptableValueRange<float>(20f, 200f)));

            // ----------------------------------------------------- 1b: mieszane stada
            // Ceny = ciężar żywego chowańca.
            ReserveNeck = Config.Bind("1b - Rezerwa Eitru (synchronizowane)", "RezerwaNyks",
                45f, Admin("Eitr zajęty przez żywego Nyksa (Neck).", new AcceptableValueRange<float>(0f, 500f)));
            // Reserve ceilings are 500 for the small kinds, 600 for Hatchling and 800 for Golem.
            ReserveBoar = Config.Bind("1b - Rezerwa Eitru (synchronizowane)", "RezerwaDzik",
                70f, Admin("Eitr zajęty przez żywego Dzika.", new AcceptableValueRange<float>(0f, 500f)));
            ReserveWolf = Config.Bind("1b - Rezerwa Eitru (synchronizowane)", "RezerwaWilk",
                130f, Admin("Eitr zajęty przez żywego Wilka.", new AcceptableValueRange<float>(0f, 500f)));
            ReserveHatchling = Config.Bind("1b - Rezerwa Eitru (synchronizowane)", "RezerwaWyvern",
                220f, Admin("Eitr zajęty przez Wyverna (Hatchling).", new AcceptableValueRange<float>(0f, 600f)));
            ReserveGolem = Config.Bind("1b - Rezerwa Eitru (synchronizowane)", "RezerwaGolem",
                350f, Admin("Eitr zajęty przez Golema (L4).", new AcceptableValueRange<float>(0f, 800f)));

            // 0.19: nazwy prefabów (vanilla) konfigurowalne.
            PrefabNeck = Config.Bind("1b - Rezerwa Eitru (synchronizowane)", "PrefabNyks",
                "Neck", Admin("Nazwa prefabu vanilla.", null));
            // Prefab names are free strings with no range check; a wrong name is not validated
            // here.
            PrefabBoar = Config.Bind("1b - Rezerwa Eitru (synchronizowane)", "PrefabDzik",
                "Boar", Admin("Nazwa prefabu vanilla.", null));
            PrefabWolf = Config.Bind("1b - Rezerwa Eitru (synchronizowane)", "PrefabWilk",
                "Wolf", Admin("Nazwa prefabu vanilla.", null));
            PrefabHatchling = Config.Bind("1b - Rezerwa Eitru (synchronizowane)", "PrefabWyvern",
                "Hatchling", Admin("Nazwa prefabu vanilla (mały wyvern / Drake hatchling).", null));
            PrefabGolem = Config.Bind("1b - Rezerwa Eitru (synchronizowane)", "PrefabGolem",
                "StoneGolem", Admin("Nazwa prefabu vanilla (StoneGolem).", null));

            // Default is the workbench prefab; ApplyRecipeFromConfig warns and keeps the current
            // station if the name does not resolve.
            RecipeStation = Config.Bind("2 - Przepis (synchronizowane z serwera)", "Stacja", "piece_workbench",
                Admin("Prefab stacji rzemieślniczej.", null));
            // ApplyRecipeFromConfig also applies Max(1, …), so the minimum station level is at
            // least 1.
            RecipeStationLevel = Config.Bind("2 - Przepis (synchronizowane z serwera)", "PoziomStacjiBazowy", 1,
                Admin("Poziom stacji do wytworzenia.", new AcceptableValueRange<int>(1, 10)));

            // Slot 0 is an empty placeholder; each string lists Prefab:amount pairs separated by
            // commas, which ParseList splits.
            string[] defaultRecipes =
            {
                "",
                "Resin:6,LeatherScraps:4,TrophyBoar:1",                 // → poziom 1
                "Resin:8,WolfFang:2,LeatherScraps:4",                   // → poziom 2
                "Resin:10,WolfFang:3,Crystal:1",                        // → poziom 3
                "Resin:12,TrophyWolf:1,Silver:2"                        // → poziom 4
            };
            for (int l = 1; l <= MaxLevel; l++)
            {
                // Level 1 uses a different key because its list is the crafting cost, while levels
                // 2–4 are upgrade costs.
                string key = l == 1 ? "KosztWytworzenia" : "KosztPoziom" + l;
                string desc = l == 1
                    ? "Składniki do wytworzenia runy (poziom 1). Format: Prefab:ilość."
                    : $"Składniki ulepszenia do poziomu {l}. Format: Prefab:ilość.";
                // Empty description range: any string is accepted, and bad pairs are dropped later
                // by ParseList with a warning.
                RecipeL[l] = Config.Bind("2 - Przepis (synchronizowane z serwera)", key, defaultRecipes[l],
                    Admin(desc, null));
                // Rewrites any stored value containing BoarTusk to use TrophyBoar; the
                // SettingChanged handler is not attached yet, so this write does not start a
                // recipe rebuild.
                if (RecipeL[l].Value != null && RecipeL[l].Value.Contains("BoarTusk"))
                {
                    RecipeL[l].Value = RecipeL[l].Value.Replace("BoarTusk", "TrophyBoar");
                }
                // Any level's change rebuilds the whole recipe, because every level feeds the same
                // aggregated table.
                RecipeL[l].SettingChanged += (_, _) => ApplyRecipeFromConfig();
            }

            // Local
            AltKey = Config.Bind("4 - Sterowanie (lokalne)", "KlawiszAlternatywny", KeyCode.None,
                "Opcjonalny dodatkowy klawisz ładowania. None = wyłączony.");
            // Local entries pass a plain string description, so no admin tag is set.
            ShowChargeBar = Config.Bind("4 - Sterowanie (lokalne)", "PokazWskaznikLadowania", true,
                "Pokazuj okrągły wskaźnik ładowania wokół celownika.");
            ShowAimMarker = Config.Bind("4 - Sterowanie (lokalne)", "PokazZnacznikCelu", true,
                "Podczas ładowania pokazuj znacznik miejsca przywołania.");
            ShowRadiusCircle = Config.Bind("4 - Sterowanie (lokalne)", "PokazPromienNaPowierzchni", false,
                "Opcjonalny okrąg przy znaczniku (zwykle zbędny).");
            ShowSummonHud = Config.Bind("4 - Sterowanie (lokalne)", "PokazWyborTypu", true,
                "Pasek HUD z wybranym typem przywołania (kółko myszy) + lista typów.");
            ShowEitrReserveBar = Config.Bind("4 - Sterowanie (lokalne)", "PokazPasekRezerwyEitru", false,
                "Opcjonalny cienki pasek IMGUI pod Eitrem (domyślnie wyłączony — używaj shared vanilla/Mushoku Eitr).");
            // Local visual tuning with plain ConfigDescription, so there is no admin flag.
            GlyphHeight = Config.Bind("5 - Wyglad (lokalne)", "WysokoscZnacznikaMetry",
                0.15f, new ConfigDescription("Offset znacznika nad powierzchnią.", new AcceptableValueRange<float>(0f, 4f)));
            // AddHandAttach reads this when the item prefab is built and clamps it to the same
            // 0.05–3 range.
            HandScale = Config.Bind("5 - Wyglad (lokalne)", "RozmiarRunyWDloni",
                0.4f, new ConfigDescription("Skala modelu runy w dłoni.", new AcceptableValueRange<float>(0.05f, 3f)));
            // Opacity of the optional radius circle.
            BoundaryAlpha = Config.Bind("5 - Wyglad (lokalne)", "GranicaPrzezroczystosc",
                0.35f, new ConfigDescription("Krycie okręgu (jeśli włączony).", new AcceptableValueRange<float>(0.05f, 1f)));
            BoundaryWidth = Config.Bind("5 - Wyglad (lokalne)", "GranicaGrubosc",
                0.05f, new ConfigDescription("Grubość linii.", new AcceptableValueRange<float>(0.01f, 0.3f)));
            // Sound entries are local, so each player controls their own audio.
            SoundEnabled = Config.Bind("6 - Dzwieki (lokalne)", "DzwiekiWlaczone", true,
                "Dźwięki ładowania i rzutu.");
            SoundVolume = Config.Bind("6 - Dzwieki (lokalne)", "GlosnoscDzwiekow", 0.65f,
                new ConfigDescription("Głośność dźwięków runy.", new AcceptableValueRange<float>(0f, 1f)));
            // 0.22.5: natywne dźwięki gry (Seidr/fale). Bez znalezienia = synteza.
            UseGameSounds = Config.Bind("6 - Dzwieki (lokalne)", "DzwiekiZGry", true,
                "Najpierw szukaj dźwięków w grze; brak = synteza.");

            // Bound after the local entries but placed in the synced section and marked
            // admin-only.
            SingleRateV1 = Config.Bind("1 - Czar (synchronizowane z serwera)", "RojJednoMnozenieV1", true,
                Admin("0.40.208: rój nietoperzy: koszt eitru mnożony przez mnożnik świata (Game.m_eitrRate) RAZ (dotąd dwa razy: koszt × mnożnik, a potem jeszcze raz przy pobraniu). Przy mnożniku 1 bez różnicy. Wyłączone = dawne podwójne mnożenie.",
                null));

            // Station name and level feed the recipe too, so they share the rebuild handler.
            RecipeStation.SettingChanged += (_, _) => ApplyRecipeFromConfig();
            // Same handler for the station level.
            RecipeStationLevel.SettingChanged += (_, _) => ApplyRecipeFromConfig();
        }

        /// <summary>
        /// Sets the statics, binds config, hooks prefab and sync events, applies patches, then adds
        /// the runtime components. Log must be set before BindConfig, because ParseList can log
        /// during binding.
        /// </summary>
        private void Awake()
        {
            // Static access point for code that needs the plugin instance.
            Instance = this;
            Log = Logger;
            // Must come before the patch registration below, whose healing delegate reads
            // BlockMinionHealing.
            BindConfig();

            // The item can only be cloned once vanilla prefabs exist; the handler unsubscribes
            // itself.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
            // Admin values may change after server sync; the rebuild is a no-op until CreateItem
            // has produced the recipe.
            SynchronizationManager.OnConfigurationSynchronized += (_, _) =>
            {
                // Logged on each sync before the rebuild.
                Log.LogInfo("Konfiguracja zsynchronizowana z serwerem – aktualizuję przepis.");
                ApplyRecipeFromConfig();
            };

            // Adds the name and description strings for the item token.
            AddLocalizations();
            // One Harmony instance handles every patch applied below.
            _harmony = new Harmony(PluginGUID);
            // Each TryApply gets the same Harmony instance.
            TooltipPatch.TryApply(_harmony);
            ControlsPatch.TryApply(_harmony);
            CameraZoomBlock.TryApply(_harmony);
            // Lets upgrade costs follow the per-level tables that ApplyRecipeFromConfig registers.
            MagiaRuniczna.RequirementPatch.TryApply(_harmony);
            // Wspólne patche przywołań: właściciel chowańca, rezerwa Eitru, blokada leczenia.
            MagiaRuniczna.MagiaSummonPatches.Register(_harmony, new MagiaRuniczna.MagiaSummonPatches.Kind(
                PluginName, Log,
                c =>
                {
                    // Maps a character to its Algiz owner id; a null character or one without
                    // AlgizFamiliar yields null, so shared patches ignore it.
                    AlgizFamiliar algiz = c != null ? c.GetComponent<AlgizFamiliar>() : null;
                    // Cast to long? so that both branches of the conditional share the nullable
                    // type.
                    return algiz != null ? (long?)algiz.OwnerPid : null;
                },
                pid => AlgizFamiliar.ReservedFor(pid),
                () => BlockMinionHealing != null && BlockMinionHealing.Value));
            // Further patches applied with the same instance.
            MinionSync.TryApply(_harmony);
            MinionDamagePatch.TryApply(_harmony);
            MinionPackAI.TryApply(_harmony);
            MinionHudPatch.TryApply(_harmony);

            // Adds the runtime components to the plugin's own GameObject, so they live as long as
            // the plugin.
            gameObject.AddComponent<RuneCaster>();
            gameObject.AddComponent<EitrReserveBar>();
            gameObject.AddComponent<MinionSyncDriver>();
            // Logs name and version once setup is done.
            Log.LogInfo(PluginName + " " + PluginVersion + " załadowany (MP minion sync).");
        }

        /// <summary>
        /// Registers one string table under two languages.
        /// </summary>
        private void AddLocalizations()
        {
            // Both keys are used without the $ prefix; the item token and description refer to
            // them as $item_runeofalgiz and $item_runeofalgiz_desc.
            var translations = new Dictionary<string, string>
            {
                { "item_runeofalgiz", "Runa Algiz — Chowańce" },
                { "item_runeofalgiz_desc", "Algiz – chowańce natury. Kółko myszy wybiera rodzaj (Dzik, Nyks, Wilk, Wyvern albo Golem). Przytrzymaj lewy przycisk myszy i puść: przywołujesz jednego. Celownik na wrogu: E = Do ataku! Celownik na swoim chowańcu: prawy przycisk myszy go odsyła. Więź z Jeranem: w kręgu wzrostu chowańce dostają więcej życia i prędkości." }
            };
            // Gets Jotunn's shared localization object.
            var loc = LocalizationManager.Instance.GetLocalization();
            // AddTranslation takes the language by ref, so a local variable is needed.
            string lang = "Polish";
            // The null-forgiving operator only silences nullable warnings.
            loc.AddTranslation(ref lang, translations!);
            // English reuses the same text.
            lang = "English";
            // A new dictionary copy is passed so the two languages do not share one dictionary
            // instance.
            loc.AddTranslation(ref lang, new Dictionary<string, string>(translations!));
        }

        /// <summary>
        /// Returns true for the rune itself or for a book currently acting as the Algiz rune; a
        /// null item or missing shared data returns false.
        /// </summary>
        internal static bool IsRune(ItemDrop.ItemData item)
        {
            // Guards both a null item and null shared data before the name check.
            if (item?.m_shared == null) return false;
            // Exact match against the localization token, not the prefab name.
            if (item.m_shared.m_name == ItemToken) return true;
            // Defers to the book module for items that stand in for this rune.
            return MagiaRuniczna.MagiaBookAccess.IsBookActingAs(MagiaRuniczna.MagiaRuneId.Algiz, item);
        }

        /// <summary>
        /// Runs once: it unsubscribes first, then builds the item, logging any exception instead of
        /// letting it escape the event.
        /// </summary>
        private void OnVanillaPrefabsAvailable()
        {
            // Removing the handler before CreateItem keeps a repeated event from registering the
            // item twice.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            // A failure leaves _customItem null, so later recipe rebuilds simply return.
            try { CreateItem(); }
            catch (Exception e) { Log.LogError("Nie udało się utworzyć przedmiotu: " + e); }
        }

        /// <summary>
        /// Reads the embedded PNG and turns it into a sprite; a missing resource, missing decoder
        /// or failed decode returns null, and the item keeps the base icon.
        /// </summary>
        private static Sprite LoadIcon()
        {
            // All errors here are turned into a warning and a null result.
            try
            {
                using Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("RuneOfAlgiz.icon.png");
                // No embedded resource means no custom icon.
                if (s == null) return null;
                // Buffer sized from Stream.Length, so this expects a seekable resource stream.
                byte[] data = new byte[s.Length];
                int off = 0;
                // Stream.Read may return fewer bytes than asked for, so reading loops until the
                // buffer is full.
                while (off < data.Length)
                {
                    // Requests only the bytes still missing.
                    int read = s.Read(data, off, data.Length - off);
                    // A zero return means end of stream; breaking here stops an endless loop on a
                    // short stream.
                    if (read <= 0) break;
                    // Advances the offset by the bytes actually read.
                    off += read;
                }
                // A 2×2 start size is enough, because LoadImage resizes the texture to the decoded
                // image; the true flag requests mipmaps for trilinear filtering.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                tex.filterMode = FilterMode.Trilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                // Anisotropic level 4 for sharper icon sampling at angles.
                tex.anisoLevel = 4;
                // Looks up the static LoadImage(Texture2D, byte[]) overload by reflection and
                // invokes it; a null lookup is handled on the next line.
                MethodInfo load = typeof(ImageConversion).GetMethod("LoadImage",
                    BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(Texture2D), typeof(byte[]) }, null);
                // A false decode result also yields null rather than a blank texture.
                if (load == null || !(bool)load.Invoke(null, new object[] { tex, data })) return null;
                // A texture name makes the icon easier to identify.
                tex.name = "RuneOfAlgiz_icon";
                // Sprite covers the whole texture, pivot at the centre, 100 pixels per unit.
                return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception e)
            {
                // Only the message is logged, not the stack trace.
                Log.LogWarning("Nie udało się wczytać ikony: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Splits on commas or semicolons into Name:amount pairs, trimming spaces; bad pairs are
        /// skipped with a warning. For example "Resin:6; Crystal:x, :2" yields only Resin 6. Null
        /// or blank text yields an empty list.
        /// </summary>
        internal static List<KeyValuePair<string, int>> ParseList(string text)
        {
            // Duplicates are kept; BuildAmountTable later adds them together.
            var list = new List<KeyValuePair<string, int>>();
            // Null or whitespace text returns the empty list without any warning.
            if (string.IsNullOrWhiteSpace(text)) return list;
            // RemoveEmptyEntries drops empty pieces left by doubled or trailing separators.
            foreach (string raw in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Splits on every colon; "A:1:2" still parses as A with amount 1, because only the
                // second piece is read.
                string[] kv = raw.Trim().Split(':');
                // Rejects a missing amount, a blank name, a non-number, or an amount of zero or
                // less.
                if (kv.Length < 2 || string.IsNullOrWhiteSpace(kv[0]) ||
                    !int.TryParse(kv[1].Trim(), out int amount) || amount <= 0)
                {
                    // Logs the whole raw piece that was rejected.
                    Log.LogWarning($"Pomijam niepoprawny składnik: '{raw}'");
                    continue;
                }
                // Name trimmed; casing is kept as written.
                list.Add(new KeyValuePair<string, int>(kv[0].Trim(), amount));
            }
            return list;
        }

        /// <summary>Zagregowana tabela składników: kluczowany prefabem, wartości [0,p1,p2,p3,p4].</summary>
        internal static Dictionary<string, int[]> BuildAmountTable()
        {
            // Sums each prefab per level into an array with slot 0 always 0; with the defaults
            // Resin becomes [0,6,8,10,12], LeatherScraps [0,4,4,0,0] and Silver [0,0,0,0,2]. A
            // name repeated within one level is summed there.
            var table = new Dictionary<string, int[]>();
            for (int l = 1; l <= MaxLevel; l++)
            {
                // Reads RecipeL directly, so this requires BindConfig to have run.
                foreach (var kv in ParseList(RecipeL[l].Value))
                {
                    // Creates a zeroed array on a prefab's first appearance, reusing the local for
                    // the addition below.
                    if (!table.TryGetValue(kv.Key, out int[] arr)) table[kv.Key] = arr = new int[MaxLevel + 1];
                    // Adds rather than assigns, which is how duplicates within a level are merged.
                    arr[l] += kv.Value;
                }
            }
            // Dictionary order follows insertion: the order in which prefabs first appear, level
            // by level.
            return table;
        }

        /// <summary>Pierwsza niezerowa wartość p2..p4; „+x per lvl” wizualizuje przyszłe poziomy.</summary>
        private static int FallbackPerLevel(int[] v)
        {
            // Returns the first non-zero upgrade amount from levels 2–4: Resin [0,6,8,10,12] gives
            // 8, WolfFang [0,0,2,3,0] gives 2 and TrophyBoar [0,1,0,0,0] gives 0. The exact
            // per-level costs come from RequirementPatch.
            for (int p = 2; p <= MaxLevel; p++) if (v[p] > 0) return v[p];
            // 0 means the prefab is needed only at level 1 or not at all.
            return 0;
        }

        /// <summary>
        /// Builds the item config from the recipe table, clones the base prefab, rewrites its
        /// shared data into a permanent one-handed tool, swaps in the rune models, registers it and
        /// applies the recipe.
        /// </summary>
        private void CreateItem()
        {
            // Keeps prefabs with a level 1 amount or any upgrade amount; Silver [0,0,0,0,2]
            // becomes amount 0 with 2 per level. ApplyRecipeFromConfig replaces this list once the
            // item is registered.
            var itemConfig = new ItemConfig
            {
                Name = ItemToken,
                Description = "$item_runeofalgiz_desc",
                CraftingStation = RecipeStation.Value,
                MinStationLevel = RecipeStationLevel.Value,
                Requirements = BuildAmountTable()
                    .Where(kv => kv.Value[1] > 0 || FallbackPerLevel(kv.Value) > 0)
                    .Select(kv => new RequirementConfig(kv.Key, kv.Value[1], FallbackPerLevel(kv.Value), true))
                    .ToArray(),
                Amount = 1, Weight = 0.4f, StackSize = 1
            };

            // Null leaves the icon of the cloned base prefab.
            Sprite icon = LoadIcon();
            if (icon != null) itemConfig.Icon = icon;

            // Clones BaseItemPrefab under ItemPrefabName with the config above.
            _customItem = new CustomItem(ItemPrefabName, BaseItemPrefab, itemConfig);

            // Changes to the clone's shared data affect every instance of the rune.
            var shared = _customItem.ItemDrop.m_itemData.m_shared;
            // Tool type, no attach override and a one-handed pose; build pieces and status effects
            // are cleared.
            shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            shared.m_attachOverride = ItemDrop.ItemData.ItemType.None;
            shared.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
            shared.m_buildPieces = null;
            shared.m_equipStatusEffect = null;
            shared.m_setStatusEffect = null;
            // Attack costs are zeroed, so the base item's attacks use no stamina or Eitr; both
            // attacks are null-checked.
            if (shared.m_attack != null) { shared.m_attack.m_attackStamina = 0f; shared.m_attack.m_attackEitr = 0f; }
            // Same zeroing for the secondary attack.
            if (shared.m_secondaryAttack != null) { shared.m_secondaryAttack.m_attackStamina = 0f; shared.m_secondaryAttack.m_attackEitr = 0f; }

            // Model speców: w dłoni = stały + kula (kolor = poziom), na ziemi = cały model / poziom.
            try { AddHandAttach(_customItem.ItemPrefab); }
            catch (Exception e) { Log.LogWarning("Model w dłoni pominięty: " + e.Message); }
            // Must run after AddHandAttach, because it skips renderers under the "attach" child.
            try { ReplaceGroundVisual(_customItem.ItemPrefab); }
            catch (Exception e) { Log.LogWarning("Model na ziemi pominięty: " + e.Message); }

            // Quality levels match MaxLevel, so the rune can be upgraded to level 4.
            shared.m_maxQuality = MaxLevel;
            // Stack size 1, the same as StackSize in the config.
            shared.m_maxStackSize = 1;
            // 0.25.55–57: permanent “tool” durability (runes never wear out).
            shared.m_useDurability = false;
            // Durability settings keep the rune from wearing out: no drain, nothing destroyed on
            // break, no repair.
            shared.m_destroyBroken = false;
            shared.m_durabilityDrain = 0f;
            shared.m_useDurabilityDrain = 0f;
            shared.m_durabilityPerLevel = 0f;
            // Maximum set to 100 and the prefab's current durability set to match it two lines
            // below.
            shared.m_maxDurability = 100f;
            shared.m_canBeReparied = false;
            // Dropped runes are not auto-destroyed.
            _customItem.ItemDrop.m_autoDestroy = false;
            // Current durability set to the maximum.
            _customItem.ItemDrop.m_itemData.m_durability = shared.m_maxDurability;
            // No trade value, teleportable, not a quest item.
            shared.m_value = 0;
            shared.m_teleportable = true;
            shared.m_questItem = false;
            MagiaRuniczna.SharedRuneItemSetup.HardenAsPermanentTool(shared);

            // Ikony jakości z glifem runy.
            try { MagiaRuniczna.SharedRuneItemSetup.ApplyQualityIcons(shared, RuneVisual.GlyphTexture(), RuneVisual.GlyphColor); }
            catch (Exception e) { Log.LogWarning($"Ikony jakości pominięte: {e.Message}"); }

            // Registers the item with Jotunn's item manager.
            ItemManager.Instance.AddItem(_customItem);
            // Second hardening pass on the same shared data, after registration.
            MagiaRuniczna.SharedRuneItemSetup.HardenAsPermanentTool(_customItem.ItemDrop.m_itemData.m_shared);
            // Applies the config-driven recipe now, and again on each OnItemsRegistered event.
            ApplyRecipeFromConfig();
            // Later item registrations re-run the rebuild, so the recipe keeps the configured
            // values.
            ItemManager.OnItemsRegistered += ApplyRecipeFromConfig;
            // Logged once the item is added.
            Log.LogInfo("Dodano przedmiot Algiz RuneOfAlgiz.");
        }

        /// <summary>
        /// Replaces any existing "attach" child with a new inactive one holding the rune model, and
        /// scales it from HandScale clamped to 0.05–3.
        /// </summary>
        private static void AddHandAttach(GameObject prefab)
        {
            // An existing "attach" child is destroyed, so the rebuilt one is the only child with
            // that name.
            Transform old = prefab.transform.Find("attach");
            // DestroyImmediate removes the old child right away, before the new one with the same
            // name is created.
            if (old != null) UnityEngine.Object.DestroyImmediate(old.gameObject);
            // Starts inactive; the hand model is built inside it.
            GameObject attach = new GameObject("attach");
            // worldPositionStays false keeps local zero offsets relative to the prefab root.
            attach.transform.SetParent(prefab.transform, false);
            attach.SetActive(false);
            // Builds at base size 0.32; the hand scale is applied afterwards on the parent.
            RuneVisual.BuildItem(attach.transform, 0.32f, "HandItem", 1);
            // Scale is read once, at prefab build time.
            attach.transform.localScale = Vector3.one * Mathf.Clamp(HandScale.Value, 0.05f, 3f);   // v0.17.9: runtime
            // Logs the model setup.
            Log.LogInfo("Model runy w dłoni: graphite + kula (L1 miedź / L2 srebro / L3 złoto / L4 czerwień) z glifem.");
        }

        /// <summary>
        /// Hides the base prefab's renderers, particles and lights except those under "attach",
        /// then builds the ground model on the root, so the new model is added after the hiding and
        /// stays visible.
        /// </summary>
        private static void ReplaceGroundVisual(GameObject prefab)
        {
            // Without an "attach" child, every renderer is hidden.
            Transform keep = prefab.transform.Find("attach");
            int hidden = 0;
            // The true flag includes inactive children, such as the inactive attach subtree.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Skips the hand model so it stays visible when the item is held.
                if (keep != null && r.transform.IsChildOf(keep)) continue;
                // Counts hidden renderers for the log line.
                r.enabled = false; hidden++;
            }
            // Particle objects are deactivated, not merely disabled.
            foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
                if (keep == null || !ps.transform.IsChildOf(keep)) ps.gameObject.SetActive(false);
            // Lights outside "attach" are switched off.
            foreach (Light l in prefab.GetComponentsInChildren<Light>(true))
                if (keep == null || !l.transform.IsChildOf(keep)) l.enabled = false;
            // Ground model at base size 0.22.
            RuneVisual.BuildItem(prefab.transform, 0.22f, "GroundItem", 1);
            // Logs how many base renderers were hidden.
            Log.LogInfo($"Model runy na ziemi: graphite + kula wg poziomu (ukryto {hidden} elementów bazy).");
        }

        /// <summary>
        /// Rebuilds the recipe's resources, minimum station level and station from config. It
        /// quietly returns until CreateItem has run, keeps the previous resources if nothing valid
        /// remains, and catches every error, because config events call it directly.
        /// </summary>
        internal void ApplyRecipeFromConfig()
        {
            try
            {
                // Null until CreateItem succeeds; events before that do nothing.
                Recipe recipe = _customItem?.Recipe?.Recipe;
                // Early return with no log.
                if (recipe == null) return;

                // Collects the requirements before assigning, so a failure leaves the recipe as it
                // was.
                var reqs = new List<Piece.Requirement>();
                foreach (var kv in BuildAmountTable())
                {
                    // Prefab names are resolved through Jotunn's cache; a prefab without ItemDrop
                    // is treated as unknown.
                    GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(kv.Key);
                    var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                    // Unknown names are skipped individually, and the rest of the recipe still
                    // applies.
                    if (drop == null) { Log.LogWarning($"Nieznany składnik przepisu: {kv.Key}"); continue; }
                    int[] v = kv.Value;
                    // Skips prefabs whose every level is zero.
                    if (v.All(x => x <= 0)) continue;
                    // m_amount is the level 1 amount and m_amountPerLevel the first non-zero
                    // upgrade amount from FallbackPerLevel.
                    var req = new Piece.Requirement
                    {
                        m_resItem = drop,
                        m_amount = v[1],
                        m_amountPerLevel = FallbackPerLevel(v),
                        m_recover = true
                    };
                    // v0.17.9: tabela per-poziom – cena zależy od AKTUALNEGO poziomu.
                    MagiaRuniczna.RequirementPatch.Register(req, v);
                    // Registered with its per-level table so RequirementPatch can read exact costs
                    // per level.
                    reqs.Add(req);
                }
                // An empty result keeps the existing resources rather than making the rune free.
                if (reqs.Count == 0) { Log.LogWarning("Przepis pusty – pozostawiam poprzedni."); return; }

                // Replaces the whole resource array at once.
                recipe.m_resources = reqs.ToArray();
                // A station level below 1 is raised to 1.
                recipe.m_minStationLevel = Mathf.Max(1, RecipeStationLevel.Value);

                // Converts the configured name into Jotunn's internal station name.
                string internalName = Jotunn.Configs.CraftingStations.GetInternalName(RecipeStation.Value);
                // An empty internal name clears the station from the recipe.
                if (string.IsNullOrEmpty(internalName)) { recipe.m_craftingStation = null; }
                else
                {
                    // An unresolved station keeps the current one and logs a warning.
                    GameObject stationPrefab = PrefabManager.Cache.GetPrefab<GameObject>(internalName);
                    var station = stationPrefab ? stationPrefab.GetComponent<CraftingStation>() : null;
                    // Assigned only when the prefab has a CraftingStation component.
                    if (station != null) recipe.m_craftingStation = station;
                    else Log.LogWarning("Nieznana stacja: " + RecipeStation.Value);
                }
                // Logs the ingredient count on success.
                Log.LogInfo("Przepis Algiz (chowańce) zastosowany (" + reqs.Count + " składników).");
            }
            catch (Exception e) { Log.LogWarning("Błąd aktualizacji przepisu: " + e.Message); }
        }

        /// <summary>
        /// Base HP for a kind; any kind not listed gets 40, and the result is never below 1.
        /// </summary>
        internal static float HpFor(SummonKind kind)
        {
            float raw = kind switch
            {
                SummonKind.Neck => HpNeck.Value,
                SummonKind.Boar => HpBoar.Value,
                SummonKind.Wolf => HpWolf.Value,
                SummonKind.Hatchling => HpHatchling.Value,
                SummonKind.Golem => HpGolem.Value,
                _ => 40f
            };
            return Mathf.Max(1f, raw);
        }

        /// <summary>
        /// Per-hit damage ceiling: base for the kind plus a bonus per character level above 1,
        /// clamped to [10, max(10, DmgCapMax)]. A wolf at level 3 gets 48 + 2×8 = 64. Fallbacks
        /// apply if an entry is unbound.
        /// </summary>
        internal static float DamageCapFor(SummonKind kind, int characterLevel)
        {
            float rawCap = kind switch
            {
                SummonKind.Neck => DmgNeck != null ? DmgNeck.Value : 28f,
                SummonKind.Boar => DmgBoar != null ? DmgBoar.Value : 38f,
                SummonKind.Wolf => DmgWolf != null ? DmgWolf.Value : 48f,
                SummonKind.Hatchling => DmgHatchling != null ? DmgHatchling.Value : 62f,
                SummonKind.Golem => DmgGolem != null ? DmgGolem.Value : 85f,
                _ => 35f
            };
            // Level 1 or lower earns no bonus.
            int perStar = Mathf.Max(0, characterLevel - 1);
            // Fallback bonus of 7 if the entry is unbound.
            float bonus = DmgPerStarBonus != null ? DmgPerStarBonus.Value : 7f;
            // Fallback cap of 60 if the entry is unbound.
            float dmgMax = DmgCapMax != null ? DmgCapMax.Value : 60f;
            // The inner Max keeps the upper bound from ever falling below the lower bound of 10.
            return Mathf.Clamp(rawCap + perStar * bonus, 10f, Mathf.Max(10f, dmgMax));
        }

        /// <summary>
        /// Clamps to 1..MaxLevel, then passes the value through MagiaEnergyLevel.Clamp with
        /// MaxLevel.
        /// </summary>
        internal static int ClampLevel(int level)
            => MagiaRuniczna.MagiaEnergyLevel.Clamp(Mathf.Clamp(level, 1, MaxLevel), MaxLevel);

        /// <summary>
        /// Plain per-level lookup with no multiplier.
        /// </summary>
        internal static float DurationFor(int level) => DurationL[ClampLevel(level)].Value;
        /// <summary>
        /// Cooldown for a level after CapCooldown, then multiplied by the belt factor; if the
        /// multiplier throws, the error is logged and the capped value is returned unmultiplied.
        /// </summary>
        internal static float CooldownFor(int level)
        {
            // The cap is applied before the belt multiplier.
            float cd = MagiaRuniczna.MagiaBookItem.CapCooldown(CooldownL[ClampLevel(level)].Value);
            try { cd *= MagiaRuniczna.MagiaBeltPas684.AlgizOrderCdMul(); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("Algiz.CdPas", e); }
            // Returns the capped, and if possible multiplied, cooldown.
            return cd;
        }
        /// <summary>
        /// Aim range for a level.
        /// </summary>
        internal static float RangeFor(int level) => RangeL[ClampLevel(level)].Value;
        /// <summary>
        /// At least 1 even if the synced value were lower.
        /// </summary>
        internal static int MaxSummonsFor(int level) => Mathf.Max(1, MaxSummons[ClampLevel(level)].Value);

        /// <summary>
        /// Flat per-level star chance, clamped to 0–1.
        /// </summary>
        internal static float StarChanceFor(int level) => Mathf.Clamp01(StarChanceL[ClampLevel(level)].Value);
        // 0.22.25: szansa na gwiazdkę liniowo od ładunku (0 szybki klik → pełny).
        internal static float StarChanceForCharge(int level, float charge)
        {
            // With level 2 defaults (tap 0.08, full 0.35) and charge 0.5, the chance is 0.08 +
            // 0.27×0.5 = 0.215; Max(min, max) keeps it flat when full is set below tap.
            int l = ClampLevel(level);
            float min = StarMinL[l] != null ? StarMinL[l].Value : 0.05f;
            float max = StarMaxL[l] != null ? StarMaxL[l].Value : 0.25f;
            // The charge is clamped first, so values outside 0–1 act as tap or full.
            return Mathf.Clamp01(Mathf.Lerp(min, Mathf.Max(min, max), Mathf.Clamp01(charge)));
        }
        internal static float DoubleStarShare(float charge)
        {
            // At charge 0.5 with the defaults, the share is 0.10 + 0.20×0.5 = 0.20; fallbacks
            // apply if the entries are unbound.
            float min = DoubleStarShareMin != null ? DoubleStarShareMin.Value : 0.10f;
            float max = DoubleStarShareMax != null ? DoubleStarShareMax.Value : 0.30f;
            // Clamped so the split is always a valid fraction.
            return Mathf.Clamp01(Mathf.Lerp(min, max, Mathf.Clamp01(charge)));
        }

        // 0.22.6: draw 0–1 → StarChance; then share splits that bucket into ★ vs ★★.
        internal static void StarOdds(int level, float charge, out float one, out float two)
        {
            // Level 2 at charge 0.5: total 0.215 and share 0.20 give two = 0.043 and one = 0.172,
            // so the two always add up to the total.
            float total = StarChanceForCharge(level, charge);
            float share = DoubleStarShare(charge);
            // The double-star share is carved out of the total.
            two = total * share;
            one = total - two;
        }

        // Czas życia: od bazy z configu do czasu poziomu, liniowo wg ładunku.
        internal static float DurationForCharge(int level, float charge)
        {
            // Interpolates lifetime from the base seconds at charge 0 to the level's duration at
            // full charge, then applies the belt multiplier. Level 3 at charge 0.5 gives 60 + (135
            // − 60)×0.5 = 97.5 s. At level 1 both ends are 60, so charge makes no difference.
            float levelMax = Mathf.Max(1f, DurationFor(level));
            // Falls back to 60 s if the base entry is unbound.
            float cap = DurationTapSecondsV2 != null ? DurationTapSecondsV2.Value : 60f;
            // 0.42.8: Algiz Energy — co najmniej baza + MinimumLifeBonus.
            if (MagiaRuniczna.MagiaCastFlow.AlgizEnergyOn)
                levelMax = Mathf.Max(levelMax, cap + AlgizFlowCosts.MinimumLifeBonus);
            // The base is clamped to [1, levelMax]; when the base exceeds the level duration, both
            // ends become levelMax and charge has no effect.
            float dur = Mathf.Lerp(Mathf.Clamp(cap, 1f, levelMax), levelMax, Mathf.Clamp01(charge));
            // A belt multiplier error is logged and the unmultiplied duration kept.
            try { dur *= MagiaRuniczna.MagiaBeltPas684.AlgizDurationMul(); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("Algiz.DurPas", e); }
            // Returns the lifetime in seconds.
            return dur;
        }

        // 0.16: HP skalowane gwiazdkami; liniowo od ŁADUNKU (0.18: bat=20).
        internal static float HpForCharge(SummonKind kind, int starLevel, float charge)
        {
            // Bat returns a fixed 20, skipping every multiplier and the cap.
            if (kind == SummonKind.Bat) return 20f;
            // Base from HpFor, which is at least 1.
            float baseHp = HpFor(kind);
            // Star levels below 1 are treated as 1.
            int lvl = Mathf.Max(1, starLevel);
            // The multiplier is floored at 0.25.
            float perStar = Mathf.Max(0.25f, HpPerStarMult.Value); // v0.17.9: runtime
            // Lerp from 0.9 to the configured maximum, never below 0.9.
            float chargeMod = Mathf.Lerp(0.9f, Mathf.Max(0.9f, ChargeHpMultMax.Value), Mathf.Clamp01(charge));
            // A two-star-level wolf at full charge gives 80×2×1×1.75 = 280; at charge 0 it gives
            // 80×2×0.9 = 144.
            float rawHp = Mathf.Max(1f, baseHp * lvl * perStar * chargeMod);
            // v0.22.44: twardy cap (runtime config), żeby gwiazdki nie rozwalały balansu.
            float capHp = Mathf.Max(1f, HpCapMax.Value);
            // The lower of the scaled HP and the cap.
            return Mathf.Min(rawHp, capHp);
        }

        internal static float EitrBaseFor(int level)
        {
            // Negative config values become 0 before the belt multiplier.
            float baseVal = Mathf.Max(0f, EitrBaseL[ClampLevel(level)].Value);
            // Only the base cost is multiplied; EitrChargeFor is not.
            try { baseVal *= MagiaRuniczna.MagiaBeltPas684.AlgizSummonCostMul(); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("Algiz.CostPas", e); }
            // Returns the base cost.
            return baseVal;
        }
        /// <summary>
        /// Extra cost at full charge, floored at 0.
        /// </summary>
        internal static float EitrChargeFor(int level) => Mathf.Max(0f, EitrChargeL[ClampLevel(level)].Value);
        /// <summary>
        /// Total cost is base plus the charge share: at level 2 with defaults and charge 0.5 it is
        /// 60 + 80×0.5 = 100, before any belt multiplier on the base.
        /// </summary>
        internal static float EitrCostFor(int level, float charge)
            => EitrBaseFor(level) + EitrChargeFor(level) * Mathf.Clamp01(charge);
    }
}
