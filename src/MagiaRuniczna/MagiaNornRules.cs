/*
 * Game rules for a table that takes poured flow, stores essence and builds heat, written as pure
 * calculations over plain values. Most calculations run Settings through Sane first, so raw
 * configuration values can be passed in directly. State, Request and Price are value types: each
 * method works on a copy and returns the changed copy, which the caller must store. A cast goes
 * through Quote, which calls EssenceCost and ValidChoice, and then Pay applies the quoted price.
 * Pouring goes through PourRoom and ApplyPour, with Recap when the pylon count changes the
 * preparation threshold, and the remaining helpers build the contributor text, pick biome-specific
 * prefabs and weather, and map status and heat to colours and ring motion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MagiaRuniczna
{
    /// <summary>
    /// Reguły stołu Norn jako czyste funkcje bez zależności od Unity i BepInEx (bezpośrednio
    /// testowalne). Liczby są czyszczone z NaN i nieskończoności.
    /// Konwencja: E = efekty, K = klucze konfiguracji, Z = klucze danych stołu.
    /// </summary>
    internal static class MagiaNornRules
    {
        // ---------- nazwy i klucze danych stołu ----------
        internal const string TablePrefab = "MagiaRuniczna_StolNorn";
        internal const string PylonPrefab = "MagiaRuniczna_PylonNorn";
        internal const string ZonePrefab = "MagiaRuniczna_StrefaNorn";
        internal const string PourId = "wlew:StolNorn";
        internal const string LogPrefix = "Stół Norn: ";

        /// <summary>
        /// Each string is the lookup key for one stored table or zone value, so changing a key
        /// changes which stored value is read.
        /// </summary>
        internal const string ZPrep = "mr_norn937_przyg";
        internal const string ZReady = "mr_norn937_gotowy";
        internal const string ZHeat = "mr_norn937_zar";
        internal const string ZHot = "mr_norn937_przegrz";
        internal const string ZEss = "mr_norn937_esencja";
        internal const string ZWho = "mr_norn937_kto";
        internal const string ZQuietWho = "mr_norn937_ktocisza";
        internal const string ZCap = "mr_norn937_prog";
        internal const string ZPylons = "mr_norn937_pylony";
        internal const string ZLast = "mr_norn937_ostatni";
        internal const string ZCdPrefix = "mr_norn937_odn";
        internal const string ZReq = "mr_norn937_prosba";
        internal const string ZZoneKind = "mr_norn937_rodzaj";
        internal const string ZZoneR = "mr_norn937_promien";
        internal const string ZZoneEnd = "mr_norn937_koniec";
        internal const string ZZoneEnv = "mr_norn937_pogoda";
        internal const string ZZoneGroup = "mr_norn937_grupa";
        internal const string ZHuntEnd = "mr_norn937_lowy";
        /// <summary>
        /// Zone kind codes use their own numbering, separate from the effect ids below: ERepel is 3
        /// but ZoneRepel is 2.
        /// </summary>
        internal const int ZoneWeather = 1, ZoneRepel = 2, ZoneCalm = 3;

        // ---------- klucze konfiguracji ----------
        internal const string Sec = "14 - Stół Norn (synchronizowane)";
        /// <summary>
        /// Configuration key names; the Settings struct holds the same options, with defaults in
        /// Settings.Default and allowed ranges in Settings.Sane.
        /// </summary>
        internal const string KOn = "StolNornWlaczonyV1", KTableReqs = "StolNornKosztV1",
                              KPylonReqs = "PylonNornKosztV1", KLimit = "StolNornLimitNaGraczaV1",
                              KBase = "StolNornZasiegBazowyV1", KPerPylon = "StolNornZasiegNaPylonV1",
                              KMax = "StolNornZasiegMaksV1", KPylonDist = "StolNornPylonOdlegloscV1",
                              KPrepBase = "StolNornPrzygotowanieYV1", KPrepPylon = "StolNornPrzygotowanieNaPylonYV1",
                              KQuiet = "StolNornWyciszanieYZaPunktV1", KEssCap = "StolNornPulaEsencjiV1",
                              KCostMul = "StolNornMnoznikKosztuV1", KCdMul = "StolNornMnoznikOdnowieniaV1",
                              KHeatMul = "StolNornMnoznikZaruV1", KBoulder = "StolNornGlazPrefabV1",
                              KOverPct = "StolNornPrzegrzanieEsencjaProcentV1", KOverBlock = "StolNornPrzegrzanieBlokujV1";

        /// <summary>
        /// Default costs are comma-separated prefab:amount pairs, and the boulder default is a
        /// comma-separated list of prefab names.
        /// </summary>
        internal const string TableReqsDefault = "Stone:40,MagiaRuniczna_Esencja:30,MagiaRuniczna_RuniczneSerce:1";
        internal const string PylonReqsDefault = "Stone:15,MagiaRuniczna_Esencja:10,MagiaRuniczna_RuniczneSerce:1";
        internal const string BoulderDefault = "HeathRockPillar,rock4_heath,rock3_mountain,Rock_7";

        // ---------- wyważone wartości ----------
        internal const float HeatMax = 100f;   // żar
        /// <summary>
        /// HeatMax is the overheat threshold used by Quote and OverheatMul, while HeatCap is the
        /// hard ceiling heat is clamped to. A cast can push heat up to 200, but every point above
        /// 100 counts as overheating.
        /// </summary>
        internal const float HeatCap = 200f;   // bezpiecznik
        internal const float PourPerSec = 30f; // wlew efektu trwającego: Y żaru na sekundę
        internal const float EssenceDropRadius = 3f;
        internal const float PanelRadius = 8f;

        // stan wytworzenia
        internal const int StDormant = 0, StPreparing = 1, StReady = 2, StHotWarn = 3, StOverheated = 4;
        /// <summary>
        /// Maximum number of entries AddWho keeps in the contributor list, counting the combined
        /// "inni" entry.
        /// </summary>
        internal const int WhoMax = 8;

        // efekty (indeksy stałe, katalog niżej w tej samej kolejności)
        internal const int EWeather = 0, EAnimals = 1, EHunt = 2, ERepel = 3, EPurge = 4,
                           ERegrow = 5, ETerrain = 6, EBoulder = 7, ECalm = 8;
        /// <summary>
        /// Matches the length of Effects; the E constants are positions in that array because Get
        /// indexes it directly.
        /// </summary>
        internal const int EffectCount = 9;

        /// <summary>
        /// Index values for NornNames and NornColors, and the values stored in Effect.Norn.
        /// </summary>
        internal const int NornUrd = 0, NornVerdandi = 1, NornSkuld = 2;

        // krainy
        internal const int BMeadows = 1, BSwamp = 2, BMountain = 4, BForest = 8, BPlains = 16,
                           BAsh = 32, BNorth = 64, BOcean = 256, BMist = 512;

        // rodzaje pogody
        internal const int WClear = 0, WRain = 1, WStorm = 2, WFog = 3, WSnow = 4;

        /// <summary>
        /// Lifetime in seconds of a hunt group, the ten minutes named in the hunt description.
        /// </summary>
        internal const int HuntLifeSec = 600;
        internal const int RegrowMax = 40;

        internal const string OverheatWarn = "UWAGA: ten efekt przegrzeje stół – kosztuje więcej esencji (dopłata za każdy punkt żaru ponad 100), przygotowanie przepadnie, trzeba będzie wyciszyć i przygotować od nowa.";

        internal static readonly string[] NornNames = { "Urd – pogoda", "Verdandi – życie", "Skuld – ziemia" };
        /// <summary>
        /// WeatherNames is indexed by the weather kind codes WClear to WSnow, and AnimalNames by
        /// the animal kind that AnimalPrefab takes.
        /// </summary>
        internal static readonly string[] WeatherNames = { "Czyste niebo", "Deszcz", "Burza", "Mgła", "Śnieg" };
        internal static readonly string[] AnimalNames = { "Dziki", "Jelenie", "Loxy" };
        /// <summary>
        /// The index is the size passed to HuntGroup and the same multiplier step that EssenceCost
        /// uses for hunts.
        /// </summary>
        internal static readonly string[] HuntSizeNames = { "Mała grupa", "Średnia grupa", "Duża grupa" };
        /// <summary>
        /// Regrowth option 1 doubles the EssenceCost of the effect.
        /// </summary>
        internal static readonly string[] RegrowNames = { "Sadzonki", "Dorosłe drzewa" };

        /// <summary>
        /// Effect catalog; each entry's Id must equal its array position because Get looks effects
        /// up by index. Radii holding only 0 means the request must carry radius 0, a null Minutes
        /// means the duration must be 0, and a null Options means the option must be 0; ValidChoice
        /// enforces all three.
        /// </summary>
        internal static readonly Effect[] Effects =
        {
            new Effect { Id = EWeather, Norn = 0, Name = "Pogoda",
                Desc = "Wymusza pogodę w kole na wybrany czas (tylko pasującą do krainy).",
                Heat = 25f, CooldownSec = 600, Radii = new[]{50,100,150}, Minutes = new[]{10,20,30}, Options = WeatherNames },
            new Effect { Id = EAnimals, Norn = 1, Name = "Wezwanie zwierzyny",
                Desc = "W punkcie pojawia się stado zwierząt pasujących do krainy.",
                Heat = 10f, CooldownSec = 600, Radii = new[]{0}, Options = AnimalNames },
            new Effect { Id = EHunt, Norn = 1, Name = "Łowy",
                Desc = "W punkcie pojawia się grupa stworów krainy i rusza na graczy. Budowli nie atakuje, po 10 minutach znika.",
                Heat = 30f, CooldownSec = 900, Radii = new[]{0}, Options = HuntSizeNames },
            new Effect { Id = ERepel, Norn = 1, Name = "Odpędzenie",
                Desc = "Wybrany rodzaj stworów ucieka z koła i nie pojawia się w nim przez wybrany czas.",
                Heat = 20f, CooldownSec = 600, Radii = new[]{30,60,100}, Minutes = new[]{10,20,30}, NeedsGroup = true },
            new Effect { Id = EPurge, Norn = 1, Name = "Oczyszczenie",
                Desc = "Zabija wszystkie stwory wybranego rodzaju w kole. Nigdy władców i oswojonych.",
                Heat = 25f, CooldownSec = 300, Radii = new[]{20,40,60}, NeedsGroup = true },
            new Effect { Id = ERegrow, Norn = 2, Name = "Odrost lasu",
                Desc = "Pniaki ściętych drzew w kole wypuszczają sadzonki albo od razu dorosłe drzewa.",
                Heat = 15f, CooldownSec = 900, Radii = new[]{15,30,50}, Options = RegrowNames },
            new Effect { Id = ETerrain, Norn = 2, Name = "Przywrócenie ziemi",
                Desc = "Ziemia w kole wraca do pierwotnej wysokości świata (cofa kopanie i wyrównywanie). Pod budowlami nic się nie zmienia.",
                Heat = 30f, CooldownSec = 600, Radii = new[]{5,10,15,20} },
            new Effect { Id = EBoulder, Norn = 2, Name = "Wzniesienie głazu",
                Desc = "Z ziemi wyrasta ogromny głaz jak na Równinach (z drżeniem ziemi).",
                Heat = 45f, CooldownSec = 1800, Radii = new[]{0} },
            new Effect { Id = ECalm, Norn = 0, Name = "Spokojna woda",
                Desc = "Wiatr w kole cichnie, a morze się uspokaja (prawie bez fal) na wybrany czas. Żagle też prawie stają.",
                Heat = 20f, CooldownSec = 600, Radii = new[]{50,100,150}, Minutes = new[]{10,20,30} }
        };

        /// <summary>
        /// Raw configuration values, which may be out of range or non-finite until Sane is applied.
        /// </summary>
        internal struct Settings
        {
            public bool On;
            public int LimitPerPlayer;
            public float BaseRange, PerPylon, MaxRange, PylonDist, PrepBase, PrepPerPylon, QuietYPerHeat;
            public int EssCap;
            public float CostMul, CdMul, HeatMul, OverPct;
            public bool OverBlock;

            internal static Settings Default
            {
                get
                {
                    // Sane falls back to these same numbers when a float field is NaN or infinite.
                    return new Settings
                    {
                        On = true, LimitPerPlayer = 1, BaseRange = 100f, PerPylon = 50f, MaxRange = 300f,
                        PylonDist = 25f, PrepBase = 300f, PrepPerPylon = 100f, QuietYPerHeat = 10f, EssCap = 200,
                        CostMul = 1f, CdMul = 1f, HeatMul = 1f, OverPct = 2f, OverBlock = false
                    };
                }
            }

            /// <summary>
            /// Returns a corrected copy: non-finite floats fall back to their defaults, then every
            /// numeric field is clamped. MaxRange is raised to BaseRange when lower, so MaxPylons
            /// never sees a negative span. CostMul stays at least 0.1, while CdMul and HeatMul may
            /// reach 0, which gives instant cooldowns and heat-free casts. On and OverBlock pass
            /// through unchanged.
            /// </summary>
            internal Settings Sane()
            {
                Settings s = this;
                s.LimitPerPlayer = Clamp(s.LimitPerPlayer, 0, 20);
                s.BaseRange = Clamp(Fin(s.BaseRange, 100f), 10f, 2000f);
                s.PerPylon = Clamp(Fin(s.PerPylon, 50f), 0f, 1000f);
                s.MaxRange = Math.Max(s.BaseRange, Clamp(Fin(s.MaxRange, 300f), 10f, 3000f));
                s.PylonDist = Clamp(Fin(s.PylonDist, 25f), 4f, 100f);
                s.PrepBase = Clamp(Fin(s.PrepBase, 300f), 1f, 100000f);
                s.PrepPerPylon = Clamp(Fin(s.PrepPerPylon, 100f), 0f, 100000f);
                s.QuietYPerHeat = Clamp(Fin(s.QuietYPerHeat, 10f), 0.1f, 1000f);
                s.OverPct = Clamp(Fin(s.OverPct, 2f), 0f, 100f);
                s.EssCap = Clamp(s.EssCap, 1, 100000);
                s.CostMul = Clamp(Fin(s.CostMul, 1f), 0.1f, 20f);
                s.CdMul = Clamp(Fin(s.CdMul, 1f), 0f, 20f);
                s.HeatMul = Clamp(Fin(s.HeatMul, 1f), 0f, 20f);
                return s;
            }
        }

        /// <summary>
        /// Prep is the poured preparation toward Cap, Heat the current heat, and Ess the essence
        /// pool. Ready and Hot do not coexist through these rules: ApplyPour and Recap prepare only
        /// when not Hot, and Pay clears Ready whenever it sets Hot.
        /// </summary>
        internal struct State
        {
            public float Prep, Heat, Cap;
            public bool Ready, Hot;
            public int Ess;
        }

        /// <summary>
        /// A player's cast choice. Effect indexes Effects, Option indexes that effect's Options,
        /// Group indexes Groups, Biome is one of the B flag values, and Dx/Dz are the target offset
        /// checked against the table range.
        /// </summary>
        internal struct Request
        {
            public int Effect, Option, Group, Radius, Minutes, Biome;
            public float Dx, Dz;
        }

        /// <summary>
        /// Heat is the base heat before HeatMul, and CooldownSec is the base cooldown before CdMul.
        /// </summary>
        internal sealed class Effect
        {
            public int Id, Norn;
            public string Name, Desc;
            public float Heat;
            public int CooldownSec;
            public int[] Radii, Minutes;      // Minutes null → bez czasu (0)
            public string[] Options;          // null → bez wyboru
            public bool NeedsGroup;
        }

        /// <summary>
        /// Rodzaje stworów grupowanych nazwą (Oczyszczenie, Odpędzenie).
        /// </summary>
        internal sealed class Group
        {
            public string Key, Name;
            public string[] Prefabs;
        }

        /// <summary>
        /// Request.Group and InGroup use positions in this array, so its order defines the group
        /// numbers; GroupIndex maps a Key string back to its position.
        /// </summary>
        internal static readonly Group[] Groups =
        {
            new Group { Key = "trolle", Name = "Trolle", Prefabs = new[]{"Troll"} },
            new Group { Key = "komary", Name = "Komary (krwiopijce)", Prefabs = new[]{"Deathsquito"} },
            new Group { Key = "pijawki", Name = "Pijawki", Prefabs = new[]{"Leech"} },
            new Group { Key = "szarly", Name = "Szarły", Prefabs = new[]{"Greydwarf", "Greydwarf_Elite", "Greydwarf_Shaman", "Greyling"} },
            new Group { Key = "dziki", Name = "Dziki", Prefabs = new[]{"Boar"} },
            new Group { Key = "jelenie", Name = "Jelenie", Prefabs = new[]{"Deer"} },
            new Group { Key = "wilki", Name = "Wilki", Prefabs = new[]{"Wolf"} },
            new Group { Key = "gobliny", Name = "Gobliny", Prefabs = new[]{"Goblin", "GoblinArcher", "GoblinShaman", "GoblinBrute"} },
            new Group { Key = "draugry", Name = "Draugry", Prefabs = new[]{"Draugr", "Draugr_Elite", "Draugr_Ranged"} },
            new Group { Key = "szkielety", Name = "Szkielety", Prefabs = new[]{"Skeleton", "Skeleton_Poison", "Skeleton_NoArcher"} },
            new Group { Key = "szlamy", Name = "Szlamy", Prefabs = new[]{"Blob", "BlobElite", "BlobTar"} },
            new Group { Key = "nietoperze", Name = "Nietoperze", Prefabs = new[]{"Bat"} },
            new Group { Key = "nekki", Name = "Nekki", Prefabs = new[]{"Neck"} },
            new Group { Key = "kleszcze", Name = "Kleszcze", Prefabs = new[]{"Tick"} },
            new Group { Key = "szperacze", Name = "Szperacze", Prefabs = new[]{"Seeker", "SeekerBrute", "SeekerBrood"} },
            new Group { Key = "upiory", Name = "Upiory", Prefabs = new[]{"Wraith"} },
            new Group { Key = "fenringi", Name = "Fenringi", Prefabs = new[]{"Fenring", "Fenring_Cultist", "Ulv"} },
            new Group { Key = "surtlingi", Name = "Surtlingi", Prefabs = new[]{"Surtling"} },
            new Group { Key = "zweglone", Name = "Zwęglone", Prefabs = new[]{"Charred_Melee", "Charred_Archer", "Charred_Mage", "Charred_Twitcher"} },
        };

        /// <summary>
        /// Fin replaces NaN or infinity with the supplied default; Clean does the same with 0.
        /// </summary>
        internal static float Fin(float v, float d) { return float.IsNaN(v) || float.IsInfinity(v) ? d : v; }
        internal static float Clean(float v) { return float.IsNaN(v) || float.IsInfinity(v) ? 0f : v; }
        /// <summary>
        /// Returns a when v is below a and b when v is above b, assuming a is not greater than b.
        /// </summary>
        internal static float Clamp(float v, float a, float b) { return v < a ? a : (v > b ? b : v); }
        internal static int Clamp(int v, int a, int b) { return v < a ? a : (v > b ? b : v); }
        /// <summary>
        /// Rounds to a whole number for display using Math.Round's default round-half-to-even rule,
        /// so 2.5 shows as 2 and 3.5 as 4. The text carries no culture-specific separators.
        /// </summary>
        internal static string Num(float v)
        {
            return Math.Round(v).ToString(CultureInfo.InvariantCulture);
        }

        // ---------- zasięg i ładowanie ----------
        internal static int MaxPylons(Settings s)
        {
            // Number of pylons needed to close the gap from BaseRange to MaxRange, rounded up so
            // the last pylon may be only partly used. With defaults, (300 - 100) / 50 = 4; with
            // PerPylon 60, 200 / 60 = 3.33 gives 4, and Range then stops at 300. The 0.0001 keeps
            // a quotient of 4.0000001 from becoming 5.
            s = s.Sane();
            if (s.PerPylon <= 0f) return 0;               // PerPylon = 0 → 0 użytecznych
            return (int)Math.Ceiling((s.MaxRange - s.BaseRange) / s.PerPylon - 0.0001);
        }

        /// <summary>Pyloni wnoszący realny zysk, <c>MaxPylons</c> to maksimum użytecznych (a nie
        /// maksimum liczby fizycznych pylonów).</summary>
        internal static int UsefulPylons(int pylons, Settings s)
        {
            // Negative counts become 0 and counts above MaxPylons are cut down. Both range and
            // preparation threshold use this clamped count, so extra pylons add no preparation
            // cost.
            return Clamp(pylons, 0, MaxPylons(s));
        }

        /// <summary>Zasięg rośnie z użytecznymi pylonami, najwyżej do MaxRange.</summary>
        internal static float Range(int pylons, Settings s)
        {
            s = s.Sane();
            // Example with defaults: 2 pylons give 100 + 2 × 50 = 200 m, while 9 pylons are
            // clamped to 4 and give 300 m.
            return Math.Min(s.MaxRange, s.BaseRange + UsefulPylons(pylons, s) * s.PerPylon);
        }

        /// <summary>Porównanie kwadratu odległości z małą tolerancją na granicy.</summary>
        internal static bool InRange(float dx, float dz, float range)
        {
            // The 0.001 slack on the squared distance lets a target lying exactly on the edge pass
            // despite float rounding; InZone has no such slack.
            return (dx * dx + dz * dz) <= (range * range + 0.001f);
        }

        internal static float PrepCap(int pylons, Settings s)
        {
            s = s.Sane();
            // Flow needed before the table is ready; with defaults and 2 pylons, 300 + 2 × 100 =
            // 500 Y. Recap later raises any cap below 1 to 1.
            return s.PrepBase + UsefulPylons(pylons, s) * s.PrepPerPylon;
        }

        // ---------- stan wytworzenia ----------
        internal static int Status(State st)
        {
            // Overheating wins over readiness, and a ready table at heat 70 or more reports
            // StHotWarn. A table that is not ready counts as preparing once Prep exceeds 0.01;
            // otherwise it is dormant.
            if (st.Hot) return StOverheated;
            if (st.Ready) return st.Heat >= 70f ? StHotWarn : StReady;
            return st.Prep > 0.01f ? StPreparing : StDormant;
        }

        /// <summary>
        /// Unknown status codes fall through to the dormant label.
        /// </summary>
        internal static string StatusName(int s)
        {
            switch (s)
            {
                case StPreparing: return "przygotowanie";
                case StReady: return "przygotowany";
                case StHotWarn: return "przygotowany, gorący";
                case StOverheated: return "PRZEGRZANY – wycisz";
                default: return "uśpiony";
            }
        }

        /// <summary>
        /// Ile Y przepływu stół jeszcze przyjmie: wyciszenie całego żaru oraz, gdy nie jest gotowy,
        /// brakujące przygotowanie do progu.
        /// </summary>
        internal static float PourRoom(State st, Settings s)
        {
            s = s.Sane();
            float heat = Math.Max(0f, Clean(st.Heat));
            // Heat converts to flow at QuietYPerHeat per heat point. With the default of 10, heat
            // 20 needs 200 Y; a table that is not ready, with Cap 500 and Prep 100, adds 400 for
            // 600 Y in total. A ready table takes flow only for quieting.
            float room = heat * s.QuietYPerHeat;
            // Prep above Cap yields no negative room.
            if (!st.Ready) room += Math.Max(0f, st.Cap - Math.Max(0f, Clean(st.Prep)));
            return room;
        }

        /// <summary>Wlew: najpierw wycisza żar, nadmiar przygotowuje do progu. Zwraca ile poszło
        /// na wyciszenie i ile na przygotowanie.</summary>
        internal static State ApplyPour(State st, float y, Settings s,
            out float toQuiet, out float toPrep, out bool becameReady, out bool cooled)
        {
            // All outputs are reset first, so early returns report no flow used. Heat and Prep are
            // cleaned and clamped before use, and a pour that is zero, negative or non-finite
            // returns the cleaned state unchanged.
            s = s.Sane();
            toQuiet = 0f; toPrep = 0f; becameReady = false; cooled = false;
            y = Math.Max(0f, Clean(y));
            st.Heat = Clamp(Clean(st.Heat), 0f, HeatCap);
            st.Prep = Math.Max(0f, Clean(st.Prep));
            if (y <= 0f) return st;
            // Quieting has priority, with flow removing heat at QuietYPerHeat Y per point.
            // Example: heat 20 and a pour of 250 at the default 10 spends 200 Y to bring heat to
            // 0, leaving 50 Y for preparation.
            if (st.Heat > 0f)
            {
                float quietRoom = st.Heat * s.QuietYPerHeat;
                toQuiet = Math.Min(y, quietRoom);
                st.Heat = Math.Max(0f, st.Heat - toQuiet / s.QuietYPerHeat);
                // Residue below 0.001 is snapped to 0 so the Hot flag can clear in the check that
                // follows.
                if (st.Heat < 0.001f) st.Heat = 0f;
                y -= toQuiet;
                // An overheated table stops being Hot only when heat reaches zero, which sets
                // cooled. Because Hot is then false, the rest of this same pour can already start
                // preparing again.
                if (st.Heat <= 0f && st.Hot) { st.Hot = false; cooled = true; }
            }
            // Preparation is added only while the table is neither ready nor Hot.
            if (y > 0f && !st.Ready && !st.Hot)
            {
                float room = Math.Max(0f, st.Cap - st.Prep);
                toPrep = Math.Min(y, room);
                st.Prep += toPrep;
                // Prep within 0.001 of Cap counts as full and is snapped to Cap; becameReady is
                // reported only on this transition.
                if (st.Prep >= st.Cap - 0.001f) { st.Prep = st.Cap; st.Ready = true; becameReady = true; }
            }
            return st;
        }

        /// <summary>Zmiana pylonów przelicza próg: gotowy zostaje gotowy, a próg przygotowania
        /// jest zawsze co najmniej 1.</summary>
        internal static State Recap(State st, float cap)
        {
            // Cap never drops below 1, and a non-finite cap becomes 1. Lowering the cap below the
            // current Prep makes the table ready at once, so Prep 450 with a new cap of 400
            // becomes Prep 400 and Ready. Raising the cap does not revoke Ready, even if Prep is
            // now below it.
            st.Cap = Math.Max(1f, Clean(cap));
            if (!st.Ready && !st.Hot && st.Prep >= st.Cap - 0.001f)
            {
                st.Prep = st.Cap; st.Ready = true;
            }
            return st;
        }

        // ---------- kto wlał ile (lista "imię=Y" oddzielona ";") ----------
        /// <summary>Nazwa bez ';', '=' i końców linii, najwyżej 24 znaki; pusta = "?".</summary>
        internal static string CleanName(string n)
        {
            // Removes the characters that delimit the "name=Y;..." list so a name cannot break its
            // format, then trims the result and cuts it to 24 characters.
            if (string.IsNullOrEmpty(n)) return "?";
            var sb = new StringBuilder();
            foreach (char c in n)
            {
                if (c == ';' || c == '=' || c == '\n' || c == '\r') continue;
                sb.Append(c);
            }
            string clean = sb.ToString().Trim();
            if (clean.Length > 24) clean = clean.Substring(0, 24);
            // A name made only of removed characters or spaces becomes "?".
            return clean.Length == 0 ? "?" : clean;
        }

        /// <summary>
        /// Reads "name=value" pairs split on ';', using the last '=' to separate name and value.
        /// Entries with no name, an unparsable value, or a value at or below zero are skipped, and
        /// duplicate names are kept as separate entries. Parsing uses the invariant culture to
        /// match the text AddWho writes.
        /// </summary>
        internal static List<KeyValuePair<string, float>> ParseWho(string s)
        {
            var list = new List<KeyValuePair<string, float>>();
            if (string.IsNullOrEmpty(s)) return list;
            foreach (string part in s.Split(';'))
            {
                int eq = part.LastIndexOf('=');
                if (eq <= 0) continue;
                float v;
                if (!float.TryParse(part.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) continue;
                v = Clean(v);
                if (v <= 0f) continue;
                list.Add(new KeyValuePair<string, float>(part.Substring(0, eq), v));
            }
            return list;
        }

        /// <summary>Dodaje wkład gracza: największe wkłady z przodu, ponad WhoMax reszta trafia do "inni".</summary>
        internal static string AddWho(string s, string name, float y)
        {
            // Merges y into the entry with the same cleaned name, or appends a new entry. A zero,
            // negative or non-finite y adds nothing, but the list is still sorted, trimmed and
            // rewritten.
            var list = ParseWho(s);
            name = CleanName(name);
            y = Math.Max(0f, Clean(y));
            if (y > 0f)
            {
                int i = list.FindIndex(kv => kv.Key == name);
                if (i >= 0) list[i] = new KeyValuePair<string, float>(name, list[i].Value + y);
                else list.Add(new KeyValuePair<string, float>(name, y));
            }
            // Sorts by value in descending order; List.Sort is unstable, so ties have no
            // guaranteed order.
            list.Sort((a, b) => b.Value.CompareTo(a.Value));
            // Over the limit, the first WhoMax - 1 entries stay and all others are summed into one
            // "inni" entry, giving exactly WhoMax entries. Example: with 10 contributors, the top
            // 7 stay and the 3 smallest are combined.
            if (list.Count > WhoMax)
            {
                float rest = 0f;
                for (int i = WhoMax - 1; i < list.Count; i++) rest += list[i].Value;
                list.RemoveRange(WhoMax - 1, list.Count - (WhoMax - 1));
                list.Add(new KeyValuePair<string, float>("inni", rest));
            }
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, float> kv in list)
            {
                if (sb.Length > 0) sb.Append(';');
                // Values are written with at most two decimals, so 12.345 is stored as 12.35. An
                // amount below 0.005 is written as 0, and ParseWho then drops it.
                sb.Append(kv.Key).Append('=').Append(kv.Value.ToString("0.##", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sums the parsed contributions, so the total reflects the two-decimal rounding of the
        /// stored text.
        /// </summary>
        internal static float WhoTotal(string s)
        {
            float t = 0f;
            foreach (KeyValuePair<string, float> kv in ParseWho(s)) t += kv.Value;
            return t;
        }

        internal static string WhoLine(string s)
        {
            var list = ParseWho(s);
            // Each amount is rounded by Num; an empty or fully unparsable list gives the
            // placeholder text.
            if (list.Count == 0) return "nikt jeszcze";
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, float> kv in list)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(kv.Key).Append(' ').Append(Num(kv.Value)).Append(" Y");
            }
            return sb.ToString();
        }

        // ---------- esencja w stole ----------
        internal static int EssRoom(int ess, Settings s) { return Math.Max(0, s.Sane().EssCap - Math.Max(0, ess)); }

        /// <summary>
        /// Accepts no more than the room left under EssCap, and never less than 0. Example: 180
        /// stored, cap 200 and 50 offered gives 20; a negative stored amount counts as 0 in
        /// EssRoom.
        /// </summary>
        internal static int AcceptEssence(int ess, int offered, Settings s) { return Clamp(offered, 0, EssRoom(ess, s)); }

        // ---------- efekty i kontrola ----------
        internal static Effect Get(int id) { return id >= 0 && id < Effects.Length ? Effects[id] : null; }

        /// <summary>
        /// Linear search by Key with exact string comparison; -1 for an unknown key, which fails
        /// ValidChoice's range check for effects that need a group.
        /// </summary>
        internal static int GroupIndex(string key)
        {
            for (int i = 0; i < Groups.Length; i++) if (Groups[i].Key == key) return i;
            return -1;
        }

        /// <summary>
        /// An out-of-range group or an empty prefab name gives false.
        /// </summary>
        internal static bool InGroup(int group, string prefab)
        {
            if (group < 0 || group >= Groups.Length || string.IsNullOrEmpty(prefab)) return false;
            // An instance name with a "(Clone)" suffix is cut back to the prefab name, so
            // "Greyling(Clone)" becomes "Greyling". A name that starts with "(Clone)" is left as
            // is because the index must be above 0. Matching is exact and case-sensitive.
            int c = prefab.IndexOf("(Clone)", StringComparison.Ordinal);
            if (c > 0) prefab = prefab.Substring(0, c).TrimEnd();
            foreach (string p in Groups[group].Prefabs)
                if (string.Equals(p, prefab, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>Oczyszczenie/Odpędzenie nigdy nie dotyka graczy, bossów, władców krain
        /// i oswojonych.</summary>
        internal static bool MayTouch(bool isPlayer, bool isBoss, bool isTamed)
        {
            return !isPlayer && !isBoss && !isTamed;
        }

        /// <summary>Poziom krainy: 1 Łąki, 2 Czarny Las, 3 Bagna, 4 Góry, 5 Równiny, 6 Mgliste Ziemie,
        /// 7 Popieliska i Głęboka Północ. Inne krainy = 0.</summary>
        internal static int Tier(int biome)
        {
            // Maps the single-flag biome values (see the B constants) to the tier used by hunt
            // pricing. Combined flags and Ocean give 0, which EssenceCost raises to 1.
            switch (biome)
            {
                case 1: return 1;
                case 8: return 2;
                case 2: return 3;
                case 4: return 4;
                case 16: return 5;
                case 512: return 6;
                case 32: return 7;
                case 64: return 7;
                default: return 0;
            }
        }

        /// <summary>
        /// Display name for the same flag values; Ocean has a name here but tier 0.
        /// </summary>
        internal static string BiomeName(int biome)
        {
            switch (biome)
            {
                case 1: return "Łąki";
                case 8: return "Czarny Las";
                case 2: return "Bagna";
                case 4: return "Góry";
                case 16: return "Równiny";
                case 512: return "Mgliste Ziemie";
                case 32: return "Popieliska";
                case 64: return "Głęboka Północ";
                case 256: return "Ocean";
                default: return "nieznana kraina";
            }
        }

        // kind: 0 clear, 1 rain, 2 storm, 3 mist, 4 snow.
        internal static string[] WeatherEnvs(int biome, int kind)
        {
            // Returns the environment names for a weather kind in a biome, or null when that kind
            // is not allowed there, which ValidChoice treats as an invalid choice. Snow is offered
            // only for the Mountain and North flags, Ash allows only storm and mist, and Ocean and
            // unknown biomes allow nothing.
            switch (biome)
            {
                case 4: case 64:
                    if (kind == 0) return new[]{"Clear"};
                    if (kind == 4) return new[]{"Snow"};
                    if (kind == 2) return new[]{"SnowStorm"};
                    if (kind == 3) return new[]{"Misty"};
                    return null;
                case 256: return null;
                case 32:
                    if (kind == 2) return new[]{"Ashlands_storm", "Ashrain"};
                    if (kind == 3) return new[]{"Ashlands_misty", "Ashlands_ashrain"};
                    return null;
                case 512:
                    if (kind == 0) return new[]{"Mistlands_clear"};
                    if (kind == 1) return new[]{"Mistlands_rain"};
                    if (kind == 2) return new[]{"Mistlands_thunder"};
                    if (kind == 3) return new[]{"Mistlands_clear", "Misty"};
                    return null;
                case 2:
                    if (kind == 0) return new[]{"Clear"};
                    if (kind == 1) return new[]{"SwampRain", "Rain"};
                    if (kind == 2) return new[]{"ThunderStorm"};
                    if (kind == 3) return new[]{"Misty"};
                    return null;
                case 16:
                    if (kind == 0) return new[]{"Heath clear", "Clear"};
                    if (kind == 1) return new[]{"LightRain", "Rain"};
                    if (kind == 2) return new[]{"ThunderStorm"};
                    if (kind == 3) return new[]{"Misty"};
                    return null;
                case 8:
                    if (kind == 0) return new[]{"Clear"};
                    if (kind == 1) return new[]{"Rain", "LightRain"};
                    if (kind == 2) return new[]{"ThunderStorm"};
                    if (kind == 3) return new[]{"DeepForest Mist", "Misty"};
                    return null;
                case 1:
                    if (kind == 0) return new[]{"Clear"};
                    if (kind == 1) return new[]{"Rain", "LightRain"};
                    if (kind == 2) return new[]{"ThunderStorm"};
                    if (kind == 3) return new[]{"Misty"};
                    return null;
                default: return null;
            }
        }

        /// <summary>
        /// Kind indexes AnimalNames. Returns the prefab with the herd size in count, or null with
        /// count 0 when that animal is not offered in the biome. Example: kind 1 in Swamp gives
        /// Deer × 4, and kind 2 works only in Plains, where it gives Lox × 2.
        /// </summary>
        internal static string AnimalPrefab(int biome, int kind, out int count)
        {
            count = 0;
            if (kind == 0 && (biome == 1 || biome == 8)) { count = 4; return "Boar"; }
            if (kind == 1 && (biome == 1 || biome == 8 || biome == 2)) { count = 4; return "Deer"; }
            if (kind == 2 && biome == BPlains) { count = 2; return "Lox"; }
            return null;
        }

        /// <summary>
        /// Grupa łowów: rozmiar 0 mała (bazowa), 1 średnia (×1,5, zaokr. w górę), 2 duża (×2).
        /// Każdy prefab co najmniej 1.
        /// </summary>
        internal struct Spawn { public string Prefab; public int Count; }

        /// <summary>
        /// Builds the base group for the biome; Ocean and unknown values give an empty list, which
        /// ValidChoice rejects.
        /// </summary>
        internal static List<Spawn> HuntGroup(int biome, int size)
        {
            var list = new List<Spawn>();
            switch (biome)
            {
                case 1:
                    list.Add(new Spawn { Prefab = "Greyling", Count = 4 });
                    break;
                case 8:
                    list.Add(new Spawn { Prefab = "Greydwarf", Count = 3 });
                    list.Add(new Spawn { Prefab = "Greydwarf_Elite", Count = 1 });
                    list.Add(new Spawn { Prefab = "Greydwarf_Shaman", Count = 1 });
                    break;
                case 2:
                    list.Add(new Spawn { Prefab = "Draugr", Count = 3 });
                    list.Add(new Spawn { Prefab = "Draugr_Elite", Count = 1 });
                    break;
                case 4:
                    list.Add(new Spawn { Prefab = "Wolf", Count = 3 });
                    list.Add(new Spawn { Prefab = "Fenring", Count = 1 });
                    break;
                case 16:
                    list.Add(new Spawn { Prefab = "Goblin", Count = 3 });
                    list.Add(new Spawn { Prefab = "GoblinArcher", Count = 1 });
                    list.Add(new Spawn { Prefab = "GoblinShaman", Count = 1 });
                    break;
                case 512:
                    list.Add(new Spawn { Prefab = "Seeker", Count = 3 });
                    break;
                case 32:
                    list.Add(new Spawn { Prefab = "Charred_Melee", Count = 2 });
                    list.Add(new Spawn { Prefab = "Charred_Archer", Count = 1 });
                    break;
                case 64:
                    list.Add(new Spawn { Prefab = "Wolf", Count = 4 });
                    break;
                default: return list;
            }
            // Size 0 or below is small, 1 is medium and anything above 1 is large. Example in
            // Forest at size 1: Greydwarf 3 × 1.5 = 4.5 becomes 5 and Elite 1 × 1.5 becomes 2. The
            // 0.0001 guards exact products against rounding up through float error.
            float mul = size <= 0 ? 1f : (size == 1 ? 1.5f : 2f);
            for (int i = 0; i < list.Count; i++)
            {
                list[i] = new Spawn { Prefab = list[i].Prefab,
                    Count = Math.Max(1, (int)Math.Ceiling(list[i].Count * mul - 0.0001)) };
            }
            return list;
        }

        /// <summary>Prefab sadzonki z prefabu pniaka; brak znanego gatunku oznacza brak skutku.</summary>
        internal static string SaplingFor(string stub)
        {
            // Works on the lowercased name and requires "stub" in it; any other name gives null.
            if (string.IsNullOrEmpty(stub)) return null;
            string s = stub.ToLowerInvariant();
            if (!s.Contains("stub")) return null;
            // Species are tested in this order, so a name containing both "pine" and "fir" maps to
            // the pine sapling. A swamp stub with no known species gives null, and any other stub
            // falls back to the beech sapling.
            if (s.Contains("birch")) return "Birch_Sapling";
            if (s.Contains("oak")) return "Oak_Sapling";
            if (s.Contains("pine")) return "PineTree_Sapling";
            if (s.Contains("fir")) return "FirTree_Sapling";
            if (s.Contains("beech")) return "Beech_Sapling";
            if (s.Contains("swamp")) return null;
            return "Beech_Sapling";
        }

        /// <summary>
        /// Koszt w esencji: 0 dla nieznanego efektu, inaczej co najmniej 1 (po mnożniku kosztu).
        /// Łowy drożeją z poziomem krainy.
        /// </summary>
        internal static int EssenceCost(Request r, Settings s)
        {
            // Worked examples before CostMul: weather at radius 100 for 20 minutes costs 10 + 10 +
            // 4 = 24; a medium hunt in Swamp (tier 3) costs 6 × 3 × 1.5 = 27; terrain at radius 20
            // costs 10 + 30 = 40; grown-tree regrowth at radius 30 costs (8 + 6) × 2 = 28.
            s = s.Sane();
            Effect e = Get(r.Effect);
            if (e == null) return 0;
            float c;
            // Tier is at least 1, so hunts in biomes without a tier still have a price.
            int tier = Math.Max(1, Tier(r.Biome));
            switch (r.Effect)
            {
                case EWeather: c = 10f + r.Minutes / 2f + r.Radius / 25f; break;
                case EAnimals: c = r.Option == 2 ? 16f : 8f; break;
                case EHunt: c = 6f * tier * (r.Option <= 0 ? 1f : (r.Option == 1 ? 1.5f : 2f)); break;
                case ERepel: c = 8f + r.Minutes / 2f + r.Radius / 20f; break;
                case EPurge: c = 10f + r.Radius / 4f; break;
                case ERegrow: c = (8f + r.Radius / 5f) * (r.Option == 1 ? 2f : 1f); break;
                case ETerrain: c = 10f + r.Radius * 1.5f; break;
                case EBoulder: c = 40f; break;
                case ECalm: c = 10f + r.Minutes / 2f + r.Radius / 25f; break;
                default: c = 0f; break;
            }
            // The cost is multiplied by CostMul, rounded up with a small guard against float
            // noise, and never set below 1. With CostMul 0.1, a cost of 5 becomes 1 rather than
            // 0.5.
            return Math.Max(1, (int)Math.Ceiling(c * s.CostMul - 0.0001));
        }

        /// <summary>Sprawdza wybór gracza; komunikat tłumaczy sens przycisku.</summary>
        internal static bool ValidChoice(Request r, out string why)
        {
            // Checks run in order and the first failure sets why. Radius, duration and option must
            // be values the effect lists, not merely in range. Because the option check comes
            // before the weather and animal checks, WeatherNames and AnimalNames are indexed only
            // with a validated option.
            why = null;
            Effect e = Get(r.Effect);
            if (e == null) { why = "nieznany efekt"; return false; }
            if (Array.IndexOf(e.Radii, r.Radius) < 0) { why = "zły promień"; return false; }
            // With Minutes null, the request must carry Minutes 0, so Purge with Minutes 10 fails
            // as a wrong duration.
            if (e.Minutes != null ? Array.IndexOf(e.Minutes, r.Minutes) < 0 : r.Minutes != 0) { why = "zły czas"; return false; }
            if (e.Options != null ? (r.Option < 0 || r.Option >= e.Options.Length) : r.Option != 0)
            { why = "zły wariant"; return false; }
            if (e.NeedsGroup && (r.Group < 0 || r.Group >= Groups.Length))
            { why = "wybierz rodzaj stworów"; return false; }
            // The weather option doubles as the kind passed to WeatherEnvs.
            if (r.Effect == EWeather && WeatherEnvs(r.Biome, r.Option) == null)
            { why = WeatherNames[r.Option] + " nie pasuje do krainy: " + BiomeName(r.Biome); return false; }
            int c;
            if (r.Effect == EAnimals && AnimalPrefab(r.Biome, r.Option, out c) == null)
            { why = AnimalNames[r.Option] + " nie żyją w krainie: " + BiomeName(r.Biome); return false; }
            if (r.Effect == EHunt && HuntGroup(r.Biome, r.Option).Count == 0)
            { why = "w tej krainie nie ma łowów (" + BiomeName(r.Biome) + ")"; return false; }
            return true;
        }

        /// <summary>
        /// Result of Quote. The cost fields are filled even when Ok is false and Why explains the
        /// refusal; they stay at zero only when the table is disabled or the effect is unknown.
        /// </summary>
        internal struct Price
        {
            public bool Ok;
            public string Why;
            public int Essence, EssenceBase, EssenceExtra;
            public float Heat, HeatAfter, OverMul;
            public bool Overheat;
            public int CooldownSec;
        }

        /// <summary>
        /// Pełna wycena skutku: koszt esencji (z dopłatą za każdy punkt żaru ponad 100), żar,
        /// odnowienie oraz sprawdzenie wyboru, zasięgu, stanu stołu, odnowienia, blokady
        /// przegrzania (gdy włączona) i esencji w puli. <c>nowSec</c> i <c>cdEndSec</c> to sekundy.
        /// </summary>
        internal static Price Quote(State st, Request r, int pylons, long nowSec, long cdEndSec, Settings s)
        {
            s = s.Sane();
            var p = new Price();
            if (!s.On) { p.Why = "Stół Norn jest wyłączony w ustawieniach"; return p; }
            Effect e = Get(r.Effect);
            if (e == null) { p.Why = "nieznany efekt"; return p; }
            // Costs are computed before validation, so PriceLine can show a price even for a
            // request that is then refused.
            p.EssenceBase = EssenceCost(r, s);
            p.Heat = e.Heat * s.HeatMul;
            // Current heat is cleaned and clamped before the effect's heat is added, and the sum
            // stops at HeatCap.
            p.HeatAfter = Math.Min(HeatCap, Clamp(Clean(st.Heat), 0f, HeatCap) + p.Heat);
            // Example: heat 80 plus weather's 25 gives 105, which is over 100, so OverMul = 1 +
            // 0.02 × 5 = 1.1 with the default OverPct of 2. A base cost of 24 becomes ceil(26.4) =
            // 27, an extra 3.
            p.Overheat = p.HeatAfter > HeatMax + 0.001f;
            p.OverMul = OverheatMul(p.HeatAfter, s);
            // Math.Max keeps the overheated price from ever falling below the base price.
            p.Essence = p.Overheat ? Math.Max(p.EssenceBase, (int)Math.Ceiling(p.EssenceBase * p.OverMul - 0.0001))
                                   : p.EssenceBase;
            p.EssenceExtra = p.Essence - p.EssenceBase;
            // The cooldown is rounded to whole seconds, and CdMul 0 gives no cooldown.
            p.CooldownSec = (int)Math.Round(e.CooldownSec * s.CdMul);

            string why;
            // Refusals are checked in a fixed order and only the first reason is reported: choice,
            // range, overheated, not ready, cooldown, overheat block, then essence.
            if (!ValidChoice(r, out why)) { p.Why = why; return p; }
            float range = Range(pylons, s);
            if (!InRange(r.Dx, r.Dz, range)) { p.Why = "cel poza zasięgiem stołu (" + Num(range) + " m)"; return p; }
            if (st.Hot) { p.Why = "stół jest przegrzany – najpierw go wycisz (przytrzymaj E)"; return p; }
            if (!st.Ready) { p.Why = "stół nie jest przygotowany – wlejcie przepływ (" + Num(st.Prep) + "/" + Num(st.Cap) + " Y)"; return p; }
            // The cooldown is active while its end is strictly later than now; the remaining
            // seconds are shown through Clock.
            if (cdEndSec > nowSec) { p.Why = "odnowienie: jeszcze " + Clock((int)(cdEndSec - nowSec)); return p; }
            if (p.Overheat && s.OverBlock)
            { p.Why = "ten efekt przegrzałby stół (żar po: " + Num(p.HeatAfter) + "/100) – najpierw go wycisz (przytrzymaj E)"; return p; }
            if (st.Ess < p.Essence) { p.Why = "za mało esencji w stole (" + st.Ess + "/" + p.Essence + ")"; return p; }
            p.Ok = true;
            return p;
        }

        /// <summary>Zastosowanie skutku: koszt esencji, żar i ewentualne przegrzanie.</summary>
        internal static State Pay(State st, Price p)
        {
            // Only an accepted price changes the state. Heat is set to the quoted HeatAfter rather
            // than added again, so Pay must receive a Price quoted from this same state.
            if (!p.Ok) return st;
            st.Ess = Math.Max(0, st.Ess - p.Essence);
            st.Heat = Clamp(Clean(p.HeatAfter), 0f, HeatCap);
            // Overheating discards preparation: the table becomes Hot and not Ready with Prep 0,
            // and must be quieted by pouring before it can be prepared again.
            if (p.Overheat) { st.Hot = true; st.Ready = false; st.Prep = 0f; }
            return st;
        }

        /// <summary>
        /// Each heat point above HeatMax adds OverPct percent, and at or below 100 the multiplier
        /// is exactly 1. Example: heat 150 with OverPct 2 gives 1 + 0.02 × 50 = 2.
        /// </summary>
        internal static float OverheatMul(float heatAfter, Settings s)
        {
            s = s.Sane();
            float over = Math.Max(0f, Clean(heatAfter) - HeatMax);
            return 1f + (s.OverPct / 100f) * over;
        }

        /// <summary>
        /// Negative input shows as 0 s. Example: 45 gives "45 s" and 125 gives "2 min 05 s";
        /// seconds are zero-padded only when minutes are shown.
        /// </summary>
        internal static string Clock(int sec)
        {
            if (sec < 0) sec = 0;
            int m = sec / 60, ss = sec % 60;
            return m <= 0 ? ss + " s" : m + " min " + ss.ToString("00") + " s";
        }

        /// <summary>Zrozumiała wycena pasująca do linii na przycisku czaru.</summary>
        internal static string PriceLine(Price p, float flowPrep)
        {
            // The overheat breakdown appears only when EssenceExtra is positive, and the flow note
            // only for a positive flowPrep.
            var sb = new StringBuilder();
            sb.Append("Koszt: ").Append(p.Essence).Append(" esencji z puli stołu");
            if (p.EssenceExtra > 0)
            {
                sb.Append(" (").Append(p.EssenceBase).Append(" + ").Append(p.EssenceExtra)
                  .Append(" za przegrzanie, ×").Append(p.OverMul.ToString("0.##", CultureInfo.InvariantCulture)).Append(')');
            }
            sb.Append(" · żar +").Append(Num(p.Heat)).Append(" (po: ").Append(Num(p.HeatAfter)).Append("/100)");
            sb.Append(" · odnowienie ").Append(Clock(p.CooldownSec));
            if (flowPrep > 0f) sb.Append(" · przygotowanie stołu: ").Append(Num(flowPrep)).Append(" Y przepływu (już wlane)");
            return sb.ToString();
        }

        // ---------- strefy trwające ----------
        internal static bool ZoneActive(long endSec, long nowSec) { return endSec > nowSec; }

        /// <summary>
        /// An inclusive squared-distance test with no tolerance, unlike InRange, so a radius of 0
        /// matches only the exact centre. ZoneActive treats the end second itself as already
        /// expired.
        /// </summary>
        internal static bool InZone(float dx, float dz, float r) { return dx * dx + dz * dz <= r * r; }

        /// <summary>Jednostkowy kierunek ucieczki od środka (przy zerowej odległości: (1, 0)).</summary>
        internal static void FleeDir(float dx, float dz, out float fx, out float fz)
        {
            // Normalises the offset; below a length of 0.001 the direction would be unstable, so a
            // fixed unit vector is used instead.
            float len = (float)Math.Sqrt(dx * dx + dz * dz);
            if (len < 0.001f) { fx = 1f; fz = 0f; return; }
            fx = dx / len; fz = dz / len;
        }

        internal const float PieceMargin = 1.5f;

        internal const float BoulderClearance = 6f;

        /// <summary>
        /// True when the point lies inside the axis-aligned box widened by margin on every side,
        /// edges included. Example: a box from 0 to 10 with margin 1.5 covers x from -1.5 to 11.5.
        /// </summary>
        internal static bool Protected(float x, float z, float minX, float minZ,
                                       float maxX, float maxZ, float margin)
        {
            return x >= minX - margin && x <= maxX + margin
                && z >= minZ - margin && z <= maxZ + margin;
        }

        // ---------- kolory ----------
        internal static readonly float[][] NornColors =
        {
            new[]{0.45f, 0.75f, 1f},     // Urd, płynąca woda
            new[]{0.45f, 1f, 0.55f},     // Verdandi, zieleń
            new[]{1f, 0.72f, 0.3f}       // Skuld, złoto gleby
        };

        /// <summary>Żar → kolor: chłodnoniebieski (0) przez złoto (50) do czerwieni (100). Powyżej 100 jak przy 100.</summary>
        internal static void HeatColor(float heat, out float r, out float g, out float b)
        {
            // Heat is scaled to 0..1 over HeatMax, so 100 and above give full red and non-finite
            // heat gives the cold colour. The two halves meet at h = 0.5 with (1, 0.8, 0.25).
            // Example: heat 25 gives t = 0.5 and the colour (0.675, 0.775, 0.625).
            float h = Clamp(Clean(heat) / HeatMax, 0f, 1f);
            if (h < 0.5f)
            {
                float t = h / 0.5f;
                r = 0.35f + 0.65f * t;
                g = 0.75f + 0.05f * t;
                b = 1f - 0.75f * t;
            }
            else
            {
                float t = (h - 0.5f) / 0.5f;
                r = 1f;
                g = 0.8f - 0.65f * t;
                b = 0.25f - 0.17f * t;
            }
        }

        /// <summary>Prędkość pierścieni runicznych (stopnie na sekundę); pierścień 1 kręci się w przeciwną stronę.
        /// Przegrzany kręci się najszybciej, uśpiony najwolniej.</summary>
        internal static float RingSpeed(int status, int ring)
        {
            // Ready and hot-warning states share the default speed of 22. Ring 2 turns at 0.8
            // times that speed, and any ring other than 1 or 2 at the base speed. Example: ring 1
            // of an overheated table turns at 60 × -1.3 = -78 degrees per second.
            float baseSpeed;
            switch (status)
            {
                case StOverheated: baseSpeed = 60f; break;
                case StPreparing: baseSpeed = 10f; break;
                case StDormant: baseSpeed = 4f; break;
                default: baseSpeed = 22f; break;
            }
            float ringMul;
            switch (ring)
            {
                case 2: ringMul = 0.8f; break;
                case 1: ringMul = -1.3f; break;
                default: ringMul = 1f; break;
            }
            return baseSpeed * ringMul;
        }

        /// <summary>Jasność glifów runicznych: uśpiony ledwo tli, przygotowanie nabiera blasku razem z postępem,
        /// a przegrzanie daje pełen blask.</summary>
        internal static float RingGlow(int status, float prepFrac)
        {
            // Example: halfway through preparation, with prepFrac 0.5, glow is 0.15 + 0.3 = 0.45.
            // A prepFrac outside 0..1 is clamped, and the ready and hot-warning states use 0.9.
            switch (status)
            {
                case StDormant: return 0.15f;
                case StPreparing: return 0.15f + 0.6f * Clamp(prepFrac, 0f, 1f);
                case StOverheated: return 1f;
                default: return 0.9f;
            }
        }
    }
}
