/*
 * Registers the essence converter's settings with BepInEx and exposes them as static properties.
 * Before Bind runs, each property falls back to a built-in default, and every read passes the
 * value through a clamp helper from the points, recipe, process or light rule classes. Bind must
 * run once with the plugin's ConfigFile. It binds the admin-only converter entries, then replaces
 * an unedited old whole-unit table in the V2 table setting with the tenths default. Finally it
 * logs which table is active and hooks the change events. The table text is picked from the V3 and
 * V2 settings, parsed into a name-to-points dictionary and cached in s_table, which a table change
 * or that upgrade clears.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Przetwornik esencji: konfiguracja (obszar 12, synchronizowana; światło lokalnie).
    ///   - tabela PrzetwornikTabelaPunktowV3: nazwa=punkty w dziesiątych (Iron=100 → 10 w UI).
    ///   - stara tabela PrzetwornikTabelaPunktowV2, wybór rozstrzyga MagiaConverterPoints.UseTableV3.
    ///   - brak w tabeli → PrzetwornikDomyslnePunktyV3=5 (0,5 w UI).
    /// </summary>
    internal static class MagiaConverterConfig
    {
        /// <summary>
        /// These entries stay null until Bind assigns them. Each property below checks for null and
        /// substitutes the same literal default the entry is bound with, so reads made before Bind
        /// still return usable values.
        /// </summary>
        internal static ConfigEntry<int> PerEssenceCfg;
        internal static ConfigEntry<int> GearCfg;
        internal static ConfigEntry<int> DefaultPointsCfg;
        /// <summary>
        /// Holds the current table text in tenths of a point, bound with DefTableTenths as its
        /// default. TableV2Cfg holds the older table that TableText may choose instead.
        /// </summary>
        internal static ConfigEntry<string> TableCfg;
        // Stara tabela V2; jej dokładnie stare domyślne wartości w jednostkach są zastępowane domyślną V2 w dziesiątych.
        internal static ConfigEntry<string> TableV2Cfg;
        /// <summary>
        /// FoodCfg and RecipeOnlyCfg are read through Food and RecipeOnly, which count an unbound
        /// entry as true.
        /// </summary>
        internal static ConfigEntry<bool> FoodCfg;
        internal static ConfigEntry<bool> RecipeOnlyCfg;
        /// <summary>
        /// Bound with a 0 to 3 range. Per the setting's description, 0 turns recipe-based value
        /// off.
        /// </summary>
        internal static ConfigEntry<float> RecipeMultCfg;
        /// <summary>
        /// GapCfg is in seconds between two converter uses, and RangeCfg is in metres between
        /// player and converter. Both are read through the process rule clamps.
        /// </summary>
        internal static ConfigEntry<float> GapCfg;
        internal static ConfigEntry<float> RangeCfg;
        internal static ConfigEntry<int> ModeCfg;         // 0.40.298: 1 = po losowej zwłoce (domyślnie), 0 = prawie natychmiast
        /// <summary>
        /// DelayMinCfg and DelayMaxCfg are never read alone. DelayMin and DelayMax always pass both
        /// raw values to one clamp call.
        /// </summary>
        internal static ConfigEntry<float> DelayMinCfg;
        internal static ConfigEntry<float> DelayMaxCfg;
        internal static ConfigEntry<bool> LightCfg;       // 0.40.298: małe światło kostki (bez cieni), tylko w czasie przetwarzania

        /// <summary>
        /// Re-reads and re-clamps the entry on every access, so a changed setting applies at once
        /// without a cache. With the defaults, PerEssence is 1000 tenths (100 in the UI) and Iron
        /// is 100 tenths, so ten Iron add up to exactly one essence's worth.
        /// </summary>
        internal static int PerEssence => MagiaConverterPoints.ClampPerEssence(PerEssenceCfg != null ? PerEssenceCfg.Value : 1000);
        /// <summary>
        /// Points in tenths per quality level of gear. With the default 100, quality 1 to 4 gives
        /// 100, 200, 300 and 400 tenths, shown as 10, 20, 30 and 40.
        /// </summary>
        internal static int GearPerQuality => MagiaConverterPoints.ClampGear(GearCfg != null ? GearCfg.Value : 100);
        /// <summary>
        /// Points for items missing from the table. The default 5 tenths shows as 0.5, and per the
        /// setting's description 0 means the item is refused.
        /// </summary>
        internal static int DefaultPoints => MagiaConverterPoints.ClampDefaultPoints(DefaultPointsCfg != null ? DefaultPointsCfg.Value : 5);
        /// <summary>
        /// Falls back to 1 before Bind, so recipe-derived values are unscaled until the setting is
        /// read.
        /// </summary>
        internal static float RecipeMult => MagiaConverterRecipeValue.ClampMult(RecipeMultCfg != null ? RecipeMultCfg.Value : 1f);
        /// <summary>
        /// Uses a short-circuit OR, so an unbound entry counts as true. That matches the true
        /// default Bind gives the setting.
        /// </summary>
        internal static bool Food => FoodCfg == null || FoodCfg.Value;
        internal static bool RecipeOnly => RecipeOnlyCfg == null || RecipeOnlyCfg.Value;
        /// <summary>
        /// Falls back to 3 seconds before Bind, the same as the bound default.
        /// </summary>
        internal static float Gap => MagiaConverterProcessRules.ClampGap(GapCfg != null ? GapCfg.Value : 3f);
        /// <summary>
        /// Falls back to 8 metres before Bind, the same as the bound default.
        /// </summary>
        internal static float Range => MagiaConverterProcessRules.ClampRange(RangeCfg != null ? RangeCfg.Value : 8f);
        /// <summary>
        /// Falls back to 1, the delayed mode described on ModeCfg, and passes through the light
        /// rules' clamp.
        /// </summary>
        internal static int Mode => MagiaConverterLightRules.ClampMode(ModeCfg != null ? ModeCfg.Value : 1);
        /// <summary>
        /// Takes the lower output of the shared ClampDelay call. Clamping both bounds together
        /// keeps DelayMin and DelayMax consistent with each other even when the raw minimum is set
        /// above the raw maximum.
        /// </summary>
        internal static float DelayMin
        {
            get
            {
                float minSafe, maxSafe;
                // Unbound entries fall back to 5 and 7 seconds. DelayMax repeats this exact call,
                // so both properties derive from the same pair of raw values.
                MagiaConverterLightRules.ClampDelay(DelayMinCfg != null ? DelayMinCfg.Value : 5f, DelayMaxCfg != null ? DelayMaxCfg.Value : 7f, out minSafe, out maxSafe);
                return minSafe;
            }
        }
        /// <summary>
        /// Takes the upper output of the same ClampDelay call DelayMin uses. The value is
        /// recomputed on every read rather than stored.
        /// </summary>
        internal static float DelayMax
        {
            get
            {
                float minSafe, maxSafe;
                MagiaConverterLightRules.ClampDelay(DelayMinCfg != null ? DelayMinCfg.Value : 5f, DelayMaxCfg != null ? DelayMaxCfg.Value : 7f, out minSafe, out maxSafe);
                return maxSafe;
            }
        }
        /// <summary>
        /// Uses a short-circuit AND, so an unbound entry counts as false. That matches the false
        /// default the local setting is bound with.
        /// </summary>
        internal static bool Light => LightCfg != null && LightCfg.Value;

        /// <summary>
        /// Cache for the parsed table. Null means it must be rebuilt from TableText on the next
        /// Table read. The two SettingChanged handlers and TryUpgradeTableCfg reset it.
        /// </summary>
        private static Dictionary<string, int> s_table;
        /// <summary>
        /// Parses lazily on first access and returns the same dictionary afterwards. ParseTable
        /// runs only once per cache reset, not on every lookup.
        /// </summary>
        internal static Dictionary<string, int> Table => s_table ?? (s_table = MagiaConverterPoints.ParseTable(TableText));

        // 0.40.931: wybór między V3 a V2 rozstrzyga MagiaConverterPoints.UseTableV3.
        internal static string TableText
        {
            get
            {
                // Before Bind, the V3 text falls back to DefTableTenths and the V2 text to an
                // empty string. Both strings go to UseTableV3, and its answer alone decides which
                // one is parsed.
                var v3 = TableCfg != null ? TableCfg.Value : DefTableTenths;
                var v2 = TableV2Cfg != null ? TableV2Cfg.Value : string.Empty;
                // Returns the chosen raw text unchanged. Parsing happens in Table, so callers that
                // only compare the text, such as the log in Bind, avoid the parse.
                return MagiaConverterPoints.UseTableV3(v3, v2) ? v3 : v2;
            }
        }

        /// <summary>
        /// Order matters here. The V2 table is bound before the V3 table, and both are bound before
        /// TryUpgradeTableCfg, which reads and may rewrite the V2 entry. The log comes after every
        /// entry is bound, so it reports bound values. The change handlers are attached last.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            // The AcceptableValueRange limits this to 10 to 100000 through BepInEx.
            // ClampPerEssence is applied again on each read through PerEssence.
            PerEssenceCfg = cfg.Bind("12 - Przetwornik esencji (synchronizowane)", "PrzetwornikPunktyNaEsencjeV2", 1000,
                new ConfigDescription("0.40.723: ile punktów (tenths) to jedna Esencja (domyślnie 1000 = 100 w UI). Stary klucz V1=100 migruje do 1000. Reszta zostaje w przetworniku.",
                    new AcceptableValueRange<int>(10, 100000), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // No value range is set because the value is free-form name:points text. The
            // IsAdminOnly attribute marks it for admins in the configuration manager, like the
            // other converter entries.
            TableV2Cfg = cfg.Bind("12 - Przetwornik esencji (synchronizowane)", "PrzetwornikTabelaPunktowV2", DefTableV2,
                new ConfigDescription("0.40.931: STARA tabela (zastąpiona przez PrzetwornikTabelaPunktowV3). Używana tylko, gdy jest tu własna tabela, a V3 ma wartość domyślną.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Defaults to DefTableTenths. The upgrade step never modifies this entry; it only
            // touches the V2 entry.
            TableCfg = cfg.Bind("12 - Przetwornik esencji (synchronizowane)", "PrzetwornikTabelaPunktowV3", DefTableTenths,
                new ConfigDescription("0.40.931: + miód (Honey:20), malina i borówka 10, moroszka 20. 0.40.723: tabela w dziesiątych (Iron=100 tenths=10 UI). Auto-upgrade ze starej 55- i 670-pozycyjnej. UI pokazuje /10.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Must run after TableV2Cfg is bound, because it returns immediately when that entry
            // is null.
            TryUpgradeTableCfg();
            // Bound with a 0 to 10000 range, so a value of 0 is accepted and reaches
            // ClampDefaultPoints.
            DefaultPointsCfg = cfg.Bind("12 - Przetwornik esencji (synchronizowane)", "PrzetwornikDomyslnePunktyV3", 5,
                new ConfigDescription("0.40.931: nowy klucz V3 (stary V2 zostaje bez znaczenia). 0.40.723: domyślne punkty (tenths) spoza tabeli. 0 = odmowa. Domyślnie 5 (=0.5 w UI).",
                    new AcceptableValueRange<int>(0, 10000), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Bound with a 0 to 10000 range. The stored number is tenths per quality level, read
            // through GearPerQuality.
            GearCfg = cfg.Bind("12 - Przetwornik esencji (synchronizowane)", "PrzetwornikBronPunktyZaJakoscV2", 100,
                new ConfigDescription("0.40.723: punkty (tenths) za ekwipunek × jakość. Domyślnie 100 (=10 w UI) → 10/20/30/40 display.",
                    new AcceptableValueRange<int>(0, 10000), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Defaults to true, so food and drink are accepted unless an admin turns this off.
            FoodCfg = cfg.Bind("12 - Przetwornik esencji (synchronizowane)", "PrzetwornikJedzenieV2", true,
                new ConfigDescription("0.40.931: nowy klucz V2, domyślnie PRAWDA (stary V1 bez znaczenia). 0.40.297: PRAWDA: przetwornik przyjmuje też jedzenie i napoje (2 punkty za sztukę). Domyślnie fałsz.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Float range 0 to 3 with a default of 1. RecipeMult clamps the value again on each
            // read.
            RecipeMultCfg = cfg.Bind("12 - Przetwornik esencji (synchronizowane)", "PrzetwornikWartoscPrzepisuMnoznikV1", 1f,
                new ConfigDescription("0.40.932: przedmioty z przepisem (broń, zbroja, biżuteria, zaklęte) warte są sumę swoich składników (z kosztami ulepszeń do bieżącej jakości) × ten mnożnik; zaklęte +25%. Liczy się wyższa z: stara wartość / przepis. Esencja w przepisie nigdy nie wraca w większej ilości. 0 = wyłączone (tylko stara wartość). Domyślnie 1.",
                    new AcceptableValueRange<float>(0f, 3f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Defaults to true. Per its description, true values recipe items only by their
            // ingredients, and false keeps the higher of the two values.
            RecipeOnlyCfg = cfg.Bind("12 - Przetwornik esencji (synchronizowane)", "PrzetwornikWartoscTylkoZPrzepisuV1", true,
                new ConfigDescription("0.40.937: PRAWDA: przedmiot z przepisem (broń, narzędzia, pochodnie, strzały, biżuteria moda) wart jest tylko tyle, ile jego składniki za jedną wytworzoną sztukę (× jakość z kosztami ulepszeń, × mnożnik, zaklęte +25%) – bez stałego progu „10 pkt × jakość” ani domyślnych 0,5 pkt. Surowce, jedzenie i trofea bez przepisu – wartość z tabeli jak dotąd. FAŁSZ: wyższa z dwóch (jak w 0.40.932). Domyślnie prawda.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Seconds between two uses, limited by BepInEx to 0 to 60.
            GapCfg = cfg.Bind("12 - Przetwornik esencji (synchronizowane)", "PrzetwornikOdstepSekundV1", 3f,
                new ConfigDescription("0.40.297: najkrótszy odstęp w sekundach między dwoma użyciami przetwornika (domyślnie 3).",
                    new AcceptableValueRange<float>(0f, 60f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Metres, limited to 1 to 50. The lower bound of 1 keeps the request range from being
            // set to zero.
            RangeCfg = cfg.Bind("12 - Przetwornik esencji (synchronizowane)", "PrzetwornikZasiegProsbyV1", 8f,
                new ConfigDescription("0.40.297: największa odległość w metrach gracza od przetwornika, z której właściciel danych przyjmuje prośbę o uruchomienie (domyślnie 8).",
                    new AcceptableValueRange<float>(1f, 50f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Integer mode limited to 0 or 1. Mode clamps it again through the light rules.
            ModeCfg = cfg.Bind("12 - Przetwornik esencji (synchronizowane)", "PrzetwornikTrybV1", 1,
                new ConfigDescription("0.40.298: sposób przetwarzania: 1 = błyskawica po 5–7 sekundach (okno zablokowane na czas czekania), 0 = prawie natychmiast (pauza 0,5 s).",
                    new AcceptableValueRange<int>(0, 1), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Both delay entries share a 1 to 30 second range. Each entry is limited on its own
            // here, so the joint ordering is left to ClampDelay.
            DelayMinCfg = cfg.Bind("12 - Przetwornik esencji (synchronizowane)", "PrzetwornikOpoznienieMinSekV1", 5f,
                new ConfigDescription("0.40.298: najkrótsze czekanie na błyskawicę w sekundach (domyślnie 5). Czas losuje właściciel danych obiektu między tą a największą wartością.",
                    new AcceptableValueRange<float>(1f, 30f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            DelayMaxCfg = cfg.Bind("12 - Przetwornik esencji (synchronizowane)", "PrzetwornikOpoznienieMaxSekV1", 7f,
                new ConfigDescription("0.40.298: najdłuższe czekanie na błyskawicę w sekundach (domyślnie 7).",
                    new AcceptableValueRange<float>(1f, 30f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Bound in a different section with no ConfigurationManagerAttributes and no value
            // range. It carries no admin-only flag, unlike every converter entry above.
            LightCfg = cfg.Bind("1 - Grimuar", "PrzetwornikSwiatloV1", false,
                new ConfigDescription("0.40.298: PRAWDA: jedno małe światło kostki przetwornika, tylko w czasie przetwarzania i tuż po, tylko gdy jesteś bliżej niż 25 m (moc najwyżej 0,5). Domyślnie fałsz. Ustawienie lokalne."));
            // Logging is wrapped so that a failure while building the message is only reported
            // through MagiaLog.Site and cannot stop Bind before the change handlers are attached.
            try
            {
                // Reports V3 whenever TableText equals the V3 entry's value, and the custom V2
                // label otherwise. Reading TableText here does not fill s_table, so the table is
                // still parsed lazily.
                MagiaRunicznaPlugin.Log?.LogInfo($"931 przetwornik: tabela {(TableText == TableCfg.Value ? "V3" : "V2 (własna)")}, jedzenie={Food}, domyślne punkty={DefaultPoints} (tenths)");
            }
            catch (Exception ex) { MagiaLog.Site("MagiaConverterConfig.Log931", ex); }
            // Clearing the cache on either table's change makes the next Table read re-run
            // TableText and ParseTable. This covers both an edit to one table and a change that
            // flips UseTableV3's choice.
            TableCfg.SettingChanged += (s, e) => { s_table = null; };
            TableV2Cfg.SettingChanged += (s, e) => { s_table = null; };
        }

        // 0.40.931: dodano miód (Honey:20), maliny (Raspberry) i borówki (Blueberries) — po 10 punktów.
        private const string DefTableTenths = "Acorn:1,Amber:65,AmberPearl:130,AncientCoin:220,AncientGemstoneBlack:208,AncientGemstoneGreen:208,AncientGemstoneOrange:208,AncientGemstonePurple:208,AncientSeed:30,AskBladder:200,AskHide:220,AsksvinCarrionNeck:180,AsksvinCarrionPelvic:180,AsksvinCarrionRibcage:180,AsksvinCarrionSkull:180,AsksvinEgg:240,AsksvinMeat:200,AxeHead1:80,AxeHead2:100,BakedPoteitrUncooked:120,BarberKit:20,BarkaBranch:160,Barley:15,BarleyFlour:20,BarleyWineBase:20,BarrelRings:30,BeechSeeds:1,Bell:280,BellFragment:240,Bilebag:100,BirchSeeds:1,BjornHide:220,BjornMeat:200,BjornPaw:220,BlackCore:150,BlackMarble:60,BlackMetal:160,BlackMetalScrap:60,Blackwood:3,BlobVial:60,Bloodbag:25,Blueberries:10,BombSiege:200,BoneFragments:1,BoneMawSerpentMeat:220,BonemawSerpentTooth:240,BreadDough:20,Bronze:30,BronzeNails:15,BronzeScrap:15,CandleWick:30,Carapace:100,Carrot:5,CarrotSeeds:10,Catapult_ammo:180,Catapult_Ammo_BloodGold:280,CelestialFeather:260,CeramicPlate:220,Chain:30,CharcoalResin:180,CharredBone:180,CharredCogwheel:200,Charredskull:180,ChickenEgg:20,ChickenMeat:20,Chitin:25,Cloudberry:20,Coal:2,Copper:20,CopperOre:10,CopperScrap:15,CryptKey:80,Crystal:120,CuredSquirrelHamstring:140,Dandelion:1,DeerHide:1,DeerMeat:20,Demister:80,DragonEgg:200,DragonTear:220,DvergrKeyFragment:220,DvergrNeedle:100,Ectoplasm:100,Eitr:180,ElakingHairBundle:180,ElderBark:4,Entrails:20,FaderEmber:300,FeastAshlands_Material:200,FeastBlackforest_Material:40,FeastDeepNorth_Material:240,FeastMeadows_Material:20,FeastMistlands_Material:140,FeastMountains_Material:80,FeastOceans_Material:60,FeastPlains_Material:100,FeastSwamps_Material:60,Feathers:2,FineWood:4,FirCone:1,FirConeFrost:140,FireworksRocket_Blue:20,FireworksRocket_Cyan:20,FireworksRocket_Green:20,FireworksRocket_Purple:20,FireworksRocket_Red:20,FireworksRocket_White:20,Fish1:20,Fish10:20,Fish11:20,Fish12:20,Fish2:20,Fish3:20,Fish4_cave:20,Fish5:20,Fish6:20,Fish7:20,Fish8:20,Fish9:20,FishAndBreadUncooked:40,Flametal:280,FlametalNew:220,FlametalOre:90,FlametalOreNew:220,Flax:15,Flint:1,FragrantBundle:40,FreezeGland:40,FreshSeaweed:30,FrostCore:280,Frostwood:8,FrozenFuel:220,GemstoneBlue:182,GemstoneGreen:182,GemstoneRed:182,GiantBloodSack:100,GoblinTotem:100,Gold:300,GoldOre:220,Grausten:180,GreydwarfEye:1,Guck:20,HardAntler:10,HareMeat:20,Honey:20,HoneyGlazedChickenUncooked:40,Hook:30,Ice:140,Iron:100,IronNails:25,IronOre:30,Ironpit:60,IronScrap:30,JotunPuffs:15,JuteBlue:80,JuteRed:40,KaleChipsUncooked:20,KaleSeeds:20,Lantern:80,LeatherScraps:1,Leatherstraps:20,LinenThread:30,LoxMeat:20,LoxPelt:50,LoxPieUncooked:40,Magecap:8,MagicallyStuffedShroomUncooked:80,Mandible:100,MeadBaseBugRepellent:30,MeadBaseBzerker:120,MeadBaseEitrLingering:100,MeadBaseEitrMinor:80,MeadBaseFrostResist:30,MeadBaseHasty:40,MeadBaseHealthLingering:40,MeadBaseHealthMajor:40,MeadBaseHealthMedium:30,MeadBaseHealthMinor:20,MeadBaseLightFoot:30,MeadBasePoisonResist:30,MeadBaseStaminaLingering:40,MeadBaseStaminaMedium:30,MeadBaseStaminaMinor:20,MeadBaseStrength:40,MeadBaseSwimmer:30,MeadBaseTamer:30,MeadBaseTasty:20,MeatPlatterUncooked:40,MechanicalSpring:120,MemorialCoal:160,MisthareSupremeUncooked:80,MoleClaws:160,MoltenCore:300,MooseHide:200,MooseMeat:200,MooseSinew:180,MorgenHeart:280,MorgenSinew:240,Mushroom:1,MushroomBlue:5,MushroomYellow:3,NeckTail:20,Needle:60,NornThread:240,OatSeeds:20,Obsidian:30,Onion:5,OnionSeeds:10,Ooze:20,OrbFrostFire:300,OrbThunderBlood:300,OvenPancakeUncooked:30,PineCone:1,PiquantPieUncooked:100,Pot_Shard_Green:180,PoteitrSeeds:120,PowderedDragonEgg:120,ProustitePowder:220,PungentPebbles:40,QueenBee:20,Raspberry:10,RawMeat:20,RefinedEitr:220,Resin:2,RoastedCrustPieUncooked:100,Root:1,RoundLog:1,RoyalJelly:70,Ruby:260,SaddleAsksvin:220,SaddleLox:60,SaddleMoose:200,Sap:60,ScaleHide:80,ScrapIron:40,ScytheHandle:40,SealBlubber:160,SealHide:180,SerpentMeat:20,SerpentScale:50,SharpeningStone:30,ShieldCore:260,Silver:130,SilverNecklace:390,SilverOre:50,SmokePuff:12,Softtissue:100,SpiceAshlands:180,SpiceDeepNorth:220,SpiceMistlands:120,SpiceMountains:80,SpiceOceans:60,SpicePlains:100,Stone:2,StoneGolemCrystal:120,StoneRock:1,SulfurStone:200,SurtlingCore:150,Tankard:1,Tankard_dvergr:60,Tar:25,Thistle:1,Thunderstone:60,Tin:20,TinOre:10,TrollHide:25,Turnip:20,TurnipSeeds:10,UndeadBjornRibcage:240,Upgrader0Armor:20,Upgrader0Weapon:20,Upgrader1Armor:40,Upgrader1Weapon:40,Upgrader2Armor:80,Upgrader2Weapon:80,Upgrader3Armor:100,Upgrader3Weapon:100,Upgrader4Armor:120,Upgrader4Weapon:120,Upgrader5Armor:140,Upgrader5Weapon:140,Upgrader6Armor:280,Upgrader6Weapon:280,Upgrader7Armor:320,Upgrader7Weapon:320,VikingCupcakeUncooked:40,VineberrySeeds:100,VineGreenSeeds:80,VoltureEgg:200,VoltureMeat:200,Wishbone:80,Wisp:70,WitheredBone:40,WolfClaw:60,WolfFang:35,WolfHairBundle:50,WolfMeat:20,WolfPelt:30,Wood:2,YggdrasilWood:10";
        // Stara V2 w dziesiątych: bez miodu, malina i borówka po 1.
        private const string DefTableV2 = "Acorn:1,Amber:65,AmberPearl:130,AncientCoin:220,AncientGemstoneBlack:208,AncientGemstoneGreen:208,AncientGemstoneOrange:208,AncientGemstonePurple:208,AncientSeed:30,AskBladder:200,AskHide:220,AsksvinCarrionNeck:180,AsksvinCarrionPelvic:180,AsksvinCarrionRibcage:180,AsksvinCarrionSkull:180,AsksvinEgg:240,AsksvinMeat:200,AxeHead1:80,AxeHead2:100,BakedPoteitrUncooked:120,BarberKit:20,BarkaBranch:160,Barley:15,BarleyFlour:20,BarleyWineBase:20,BarrelRings:30,BeechSeeds:1,Bell:280,BellFragment:240,Bilebag:100,BirchSeeds:1,BjornHide:220,BjornMeat:200,BjornPaw:220,BlackCore:150,BlackMarble:60,BlackMetal:160,BlackMetalScrap:60,Blackwood:3,BlobVial:60,Bloodbag:25,Blueberries:1,BombSiege:200,BoneFragments:1,BoneMawSerpentMeat:220,BonemawSerpentTooth:240,BreadDough:20,Bronze:30,BronzeNails:15,BronzeScrap:15,CandleWick:30,Carapace:100,Carrot:5,CarrotSeeds:10,Catapult_ammo:180,Catapult_Ammo_BloodGold:280,CelestialFeather:260,CeramicPlate:220,Chain:30,CharcoalResin:180,CharredBone:180,CharredCogwheel:200,Charredskull:180,ChickenEgg:20,ChickenMeat:20,Chitin:25,Cloudberry:20,Coal:2,Copper:20,CopperOre:10,CopperScrap:15,CryptKey:80,Crystal:120,CuredSquirrelHamstring:140,Dandelion:1,DeerHide:1,DeerMeat:20,Demister:80,DragonEgg:200,DragonTear:220,DvergrKeyFragment:220,DvergrNeedle:100,Ectoplasm:100,Eitr:180,ElakingHairBundle:180,ElderBark:4,Entrails:20,FaderEmber:300,FeastAshlands_Material:200,FeastBlackforest_Material:40,FeastDeepNorth_Material:240,FeastMeadows_Material:20,FeastMistlands_Material:140,FeastMountains_Material:80,FeastOceans_Material:60,FeastPlains_Material:100,FeastSwamps_Material:60,Feathers:2,FineWood:4,FirCone:1,FirConeFrost:140,FireworksRocket_Blue:20,FireworksRocket_Cyan:20,FireworksRocket_Green:20,FireworksRocket_Purple:20,FireworksRocket_Red:20,FireworksRocket_White:20,Fish1:20,Fish10:20,Fish11:20,Fish12:20,Fish2:20,Fish3:20,Fish4_cave:20,Fish5:20,Fish6:20,Fish7:20,Fish8:20,Fish9:20,FishAndBreadUncooked:40,Flametal:280,FlametalNew:220,FlametalOre:90,FlametalOreNew:220,Flax:15,Flint:1,FragrantBundle:40,FreezeGland:40,FreshSeaweed:30,FrostCore:280,Frostwood:8,FrozenFuel:220,GemstoneBlue:182,GemstoneGreen:182,GemstoneRed:182,GiantBloodSack:100,GoblinTotem:100,Gold:300,GoldOre:220,Grausten:180,GreydwarfEye:1,Guck:20,HardAntler:10,HareMeat:20,HoneyGlazedChickenUncooked:40,Hook:30,Ice:140,Iron:100,IronNails:25,IronOre:30,Ironpit:60,IronScrap:30,JotunPuffs:15,JuteBlue:80,JuteRed:40,KaleChipsUncooked:20,KaleSeeds:20,Lantern:80,LeatherScraps:1,Leatherstraps:20,LinenThread:30,LoxMeat:20,LoxPelt:50,LoxPieUncooked:40,Magecap:8,MagicallyStuffedShroomUncooked:80,Mandible:100,MeadBaseBugRepellent:30,MeadBaseBzerker:120,MeadBaseEitrLingering:100,MeadBaseEitrMinor:80,MeadBaseFrostResist:30,MeadBaseHasty:40,MeadBaseHealthLingering:40,MeadBaseHealthMajor:40,MeadBaseHealthMedium:30,MeadBaseHealthMinor:20,MeadBaseLightFoot:30,MeadBasePoisonResist:30,MeadBaseStaminaLingering:40,MeadBaseStaminaMedium:30,MeadBaseStaminaMinor:20,MeadBaseStrength:40,MeadBaseSwimmer:30,MeadBaseTamer:30,MeadBaseTasty:20,MeatPlatterUncooked:40,MechanicalSpring:120,MemorialCoal:160,MisthareSupremeUncooked:80,MoleClaws:160,MoltenCore:300,MooseHide:200,MooseMeat:200,MooseSinew:180,MorgenHeart:280,MorgenSinew:240,Mushroom:1,MushroomBlue:5,MushroomYellow:3,NeckTail:20,Needle:60,NornThread:240,OatSeeds:20,Obsidian:30,Onion:5,OnionSeeds:10,Ooze:20,OrbFrostFire:300,OrbThunderBlood:300,OvenPancakeUncooked:30,PineCone:1,PiquantPieUncooked:100,Pot_Shard_Green:180,PoteitrSeeds:120,PowderedDragonEgg:120,ProustitePowder:220,PungentPebbles:40,QueenBee:20,Raspberry:1,RawMeat:20,RefinedEitr:220,Resin:2,RoastedCrustPieUncooked:100,Root:1,RoundLog:1,RoyalJelly:70,Ruby:260,SaddleAsksvin:220,SaddleLox:60,SaddleMoose:200,Sap:60,ScaleHide:80,ScrapIron:40,ScytheHandle:40,SealBlubber:160,SealHide:180,SerpentMeat:20,SerpentScale:50,SharpeningStone:30,ShieldCore:260,Silver:130,SilverNecklace:390,SilverOre:50,SmokePuff:12,Softtissue:100,SpiceAshlands:180,SpiceDeepNorth:220,SpiceMistlands:120,SpiceMountains:80,SpiceOceans:60,SpicePlains:100,Stone:2,StoneGolemCrystal:120,StoneRock:1,SulfurStone:200,SurtlingCore:150,Tankard:1,Tankard_dvergr:60,Tar:25,Thistle:1,Thunderstone:60,Tin:20,TinOre:10,TrollHide:25,Turnip:20,TurnipSeeds:10,UndeadBjornRibcage:240,Upgrader0Armor:20,Upgrader0Weapon:20,Upgrader1Armor:40,Upgrader1Weapon:40,Upgrader2Armor:80,Upgrader2Weapon:80,Upgrader3Armor:100,Upgrader3Weapon:100,Upgrader4Armor:120,Upgrader4Weapon:120,Upgrader5Armor:140,Upgrader5Weapon:140,Upgrader6Armor:280,Upgrader6Weapon:280,Upgrader7Armor:320,Upgrader7Weapon:320,VikingCupcakeUncooked:40,VineberrySeeds:100,VineGreenSeeds:80,VoltureEgg:200,VoltureMeat:200,Wishbone:80,Wisp:70,WitheredBone:40,WolfClaw:60,WolfFang:35,WolfHairBundle:50,WolfMeat:20,WolfPelt:30,Wood:2,YggdrasilWood:10";

        /// <summary>
        /// Replaces the V2 table only when its text exactly equals one of two old built-in tables
        /// written in whole units. Any edit, even reordering or extra spaces, leaves the string
        /// unmatched, so the user's own table is kept.
        /// </summary>
        private static void TryUpgradeTableCfg()
        {
            // Nothing to upgrade before the V2 entry is bound.
            if (TableV2Cfg == null) return;
            // A null value is treated as empty text, which matches neither old table, so the
            // method then returns without changes.
            string currentV2 = TableV2Cfg.Value ?? string.Empty;
            // 0.40.723: jeżeli PrzetwornikTabelaPunktowV2 to dokładnie stara domyślna tabela w jednostkach
            // (55 pozycji), zastępujemy ją domyślną tabelą V2 w dziesiątych.
            bool looksLikePre40723DefaultV2 = currentV2 == "Stone:1,Wood:1,FineWood:1,RoundLog:1,ElderBark:1,YggdrasilWood:1,Blackwood:1,Flint:1,Coal:1,Resin:1,Root:1,Feathers:1,LeatherScraps:1,BoneFragments:1,DeerHide:1,CopperOre:4,Copper:4,TinOre:4,Tin:4,Bronze:4,IronScrap:4,Chitin:4,Ooze:4,Guck:4,TrollHide:4,WolfPelt:4,Iron:20,Silver:20,BlackMetal:20,Crystal:20,SurtlingCore:20,Amber:10,AmberPearl:20,Ruby:40,SilverNecklace:60,RawMeat:2,DeerMeat:2,NeckTail:2,WolfMeat:2,LoxMeat:2,HareMeat:2,ChickenMeat:2,SerpentMeat:2,Fish1:2,Fish2:2,Fish3:2,Fish4_cave:2,Fish5:2,Fish6:2,Fish7:2,Fish8:2,Fish9:2,Fish10:2,Fish11:2,Fish12:2";
            // Druga stara domyślna tabela w jednostkach (pełna lista przedmiotów).
            bool looksLikePre40723DefaultV1 = currentV2 == "Acorn:1,Amber:10,AmberPearl:20,AncientCoin:22,AncientGemstoneBlack:32,AncientGemstoneGreen:32,AncientGemstoneOrange:32,AncientGemstonePurple:32,AncientSeed:3,AskBladder:20,AskHide:22,AsksvinCarrionNeck:18,AsksvinCarrionPelvic:18,AsksvinCarrionRibcage:18,AsksvinCarrionSkull:18,AsksvinEgg:24,AsksvinMeat:20,AxeHead1:8,AxeHead2:10,BakedPoteitrUncooked:12,BarberKit:2,BarkaBranch:16,Barley:2,BarleyFlour:2,BarleyWineBase:2,BarrelRings:3,BeechSeeds:1,Bell:28,BellFragment:24,Bilebag:10,BirchSeeds:1,BjornHide:22,BjornMeat:20,BjornPaw:22,BlackCore:15,BlackMarble:6,BlackMetal:20,BlackMetalScrap:10,Blackwood:1,BlobVial:6,Bloodbag:4,Blueberries:1,BombSiege:20,BoneFragments:1,BoneMawSerpentMeat:22,BonemawSerpentTooth:24,BreadDough:2,Bronze:4,BronzeNails:3,BronzeScrap:3,CandleWick:3,Carapace:12,CarrotSeeds:1,Catapult_ammo:18,Catapult_Ammo_BloodGold:28,CelestialFeather:26,CeramicPlate:22,Chain:4,CharcoalResin:18,CharredBone:18,CharredCogwheel:20,Charredskull:18,ChickenEgg:2,ChickenMeat:2,Chitin:4,Cloudberry:2,Coal:1,Copper:4,CopperOre:4,CopperScrap:3,CryptKey:10,Crystal:20,CuredSquirrelHamstring:14,Dandelion:1,DeerHide:1,DeerMeat:2,Demister:10,DragonEgg:15,DragonTear:20,DvergrKeyFragment:22,DvergrNeedle:10,Ectoplasm:10,Eitr:18,ElakingHairBundle:18,ElderBark:1,Entrails:4,FaderEmber:30,FeastAshlands_Material:20,FeastBlackforest_Material:4,FeastDeepNorth_Material:24,FeastMeadows_Material:2,FeastMistlands_Material:14,FeastMountains_Material:8,FeastOceans_Material:6,FeastPlains_Material:10,FeastSwamps_Material:6,Feathers:1,FineWood:1,FirCone:1,FirConeFrost:14,FireworksRocket_Blue:2,FireworksRocket_Cyan:2,FireworksRocket_Green:2,FireworksRocket_Purple:2,FireworksRocket_Red:2,FireworksRocket_White:2,Fish1:2,Fish10:2,Fish11:2,Fish12:2,Fish2:2,Fish3:2,Fish4_cave:2,Fish5:2,Fish6:2,Fish7:2,Fish8:2,Fish9:2,FishAndBreadUncooked:4,Flametal:28,FlametalNew:32,FlametalOre:26,FlametalOreNew:28,Flax:2,Flint:1,FragrantBundle:4,FreezeGland:5,FreshSeaweed:3,FrostCore:28,Frostwood:16,FrozenFuel:22,GemstoneBlue:28,GemstoneGreen:28,GemstoneRed:28,GiantBloodSack:10,GoblinTotem:12,Gold:30,GoldOre:26,Grausten:18,GreydwarfEye:1,Guck:4,HardAntler:1,HareMeat:2,HoneyGlazedChickenUncooked:4,Hook:3,Ice:14,Iron:20,IronNails:4,IronOre:8,Ironpit:6,IronScrap:4,JuteBlue:8,JuteRed:4,KaleChipsUncooked:2,KaleSeeds:2,Lantern:8,LeatherScraps:1,Leatherstraps:2,LinenThread:3,LoxMeat:2,LoxPelt:6,LoxPieUncooked:4,MagicallyStuffedShroomUncooked:8,Mandible:10,MeadBaseBugRepellent:3,MeadBaseBzerker:12,MeadBaseEitrLingering:10,MeadBaseEitrMinor:8,MeadBaseFrostResist:3,MeadBaseHasty:4,MeadBaseHealthLingering:4,MeadBaseHealthMajor:4,MeadBaseHealthMedium:3,MeadBaseHealthMinor:2,MeadBaseLightFoot:3,MeadBasePoisonResist:3,MeadBaseStaminaLingering:4,MeadBaseStaminaMedium:3,MeadBaseStaminaMinor:2,MeadBaseStrength:4,MeadBaseSwimmer:3,MeadBaseTamer:3,MeadBaseTasty:2,MeatPlatterUncooked:4,MechanicalSpring:12,MemorialCoal:16,MisthareSupremeUncooked:8,MoleClaws:16,MoltenCore:30,MooseHide:20,MooseMeat:20,MooseSinew:18,MorgenHeart:28,MorgenSinew:24,Mushroom:1,NeckTail:2,Needle:8,NornThread:24,OatSeeds:2,Obsidian:4,OnionSeeds:1,Ooze:4,OrbFrostFire:30,OrbThunderBlood:30,OvenPancakeUncooked:3,PineCone:1,PiquantPieUncooked:10,Pot_Shard_Green:18,PoteitrSeeds:12,PowderedDragonEgg:12,ProustitePowder:22,PungentPebbles:4,QueenBee:2,Raspberry:1,RawMeat:2,Resin:1,RoastedCrustPieUncooked:10,Root:1,RoundLog:1,RoyalJelly:8,Ruby:40,SaddleAsksvin:22,SaddleLox:6,SaddleMoose:20,Sap:8,ScaleHide:8,ScytheHandle:4,SealBlubber:16,SealHide:18,SerpentMeat:2,SerpentScale:8,SharpeningStone:4,ShieldCore:26,Silver:20,SilverNecklace:60,SilverOre:10,Softtissue:12,SpiceAshlands:18,SpiceDeepNorth:22,SpiceMistlands:12,SpiceMountains:8,SpiceOceans:6,SpicePlains:10,Stone:1,StoneRock:1,SulfurStone:20,SurtlingCore:20,Tankard:1,Tankard_dvergr:6,Tar:4,Thistle:1,Thunderstone:8,Tin:4,TinOre:4,TrollHide:4,Turnip:2,TurnipSeeds:1,UndeadBjornRibcage:24,Upgrader0Armor:2,Upgrader0Weapon:2,Upgrader1Armor:4,Upgrader1Weapon:4,Upgrader2Armor:8,Upgrader2Weapon:8,Upgrader3Armor:10,Upgrader3Weapon:10,Upgrader4Armor:12,Upgrader4Weapon:12,Upgrader5Armor:14,Upgrader5Weapon:14,Upgrader6Armor:28,Upgrader6Weapon:28,Upgrader7Armor:32,Upgrader7Weapon:32,VikingCupcakeUncooked:4,VineberrySeeds:10,VineGreenSeeds:8,VoltureEgg:20,VoltureMeat:20,Wishbone:10,Wisp:8,WitheredBone:4,WolfClaw:6,WolfFang:5,WolfHairBundle:5,WolfMeat:2,WolfPelt:4,Wood:1,YggdrasilWood:1";
            // Neither old default matched, so the stored V2 table is custom and stays as it is.
            if (!looksLikePre40723DefaultV2 && !looksLikePre40723DefaultV1) return;
            // Writes the tenths V2 default. For example, an old short table entry such as Iron:20
            // becomes Iron:100 here, which the UI shows as 10.
            TableV2Cfg.Value = DefTableV2;
            // The SettingChanged handlers are attached only at the end of Bind, so the write above
            // does not clear the cache. This explicit reset drops any table parsed from the old
            // text.
            s_table = null;
            // The message counts entries in DefTableTenths, and like the Bind log it is guarded so
            // a logging failure goes to MagiaLog.Site instead of escaping.
            try { MagiaRunicznaPlugin.Log?.LogInfo($"Przetwornik: auto-upgrade tabeli → 0.40.723 tenths ({MagiaConverterPoints.ParseTable(DefTableTenths).Count} pozycji, Iron=10 display)."); }
            catch (Exception ex) { MagiaLog.Site("MagiaConverterConfig.TryUpgradeTableCfg", ex); }
        }
    }
}
