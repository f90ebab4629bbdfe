/*
 * Holds the catalogue and rules for a set of custom building pieces. Each Entry in All ties a key,
 * Polish and English names, a model resource, a crafting station, a tab category, donor piece
 * names and a cost list. Its Kind and Set then select collider boxes or prisms, snap points, light
 * range and light colour through the switch methods below. Buffs lists four timed effects whose
 * core items match the four shrine costs. Clones lists game pieces to rebuild in Jotun wood, and
 * JotunCosts converts their recipes. SelfTest walks these tables and returns every broken rule in
 * one comma-joined message; static fields initialise top to bottom, so the donor arrays must stay
 * above All.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>
    /// Holds only static tables and pure functions. Nothing in the class writes to an Entry after
    /// All is built, apart from Off, which sets Entry.Off while All is being initialised.
    /// </summary>
    internal static class MagiaBudowle972Rules
    {
        internal const string LogPrefix = "Budowle 972: ";
        /// <summary>
        /// ResPrefix is joined to Entry.File plus ".glb" to form the model resource name.
        /// PrefabPrefix and ClonePrefix are put in front of Entry.Key and Clone.Vanilla to form
        /// prefab names, so changing any of them renames every piece built from these tables.
        /// </summary>
        internal const string ResPrefix = "MagiaRuniczna.Budowle972.";
        internal const string PrefabPrefix = "MagiaRuniczna_Budowle972_";
        internal const string ClonePrefix = "MagiaRuniczna_Jotun972_";

        /// <summary>
        /// These are the only two station names that StationValid accepts. SelfTest also requires
        /// that the CatGrafit entries, and only those, use StationStone.
        /// </summary>
        internal const string StationStone = "piece_stonecutter";
        internal const string StationWood = "piece_workbench";
        internal const string CatGrafit = "Runiczny grafit";
        internal const string CatFiolet = "Runiczny fiolet";
        internal const string CatJotun = "Jotunowe drewno";

        /// <summary>
        /// JotunCosts, Count and SelfTest compare these item names with plain string equality, so
        /// their spelling and case must match the item definitions exactly.
        /// </summary>
        internal const string JotunWood = "MagiaRuniczna_TeczoweDrewno";
        internal const string BlackMetal = "BlackMetal";

        internal const string StoneStatsDonor = "stone_wall_2x1";
        internal const float GrafitKamienV2 = 0.62f;
        internal const float FloorTileM = 1.5f;
        internal const float FloorDimV3 = 0.85f;
        internal const string RuneTex = "MagiaRuniczna.Palisada971.rune_band.png";
        internal const float CullScreen = 0.012f;
        internal const float IconFov = 0.5f;
        internal const float IconDist = 1.1f;
        private const float A26 = 26.565f;
        private const float A45 = 45f;
        private const float A67 = 63.435f;

        /// <summary>
        /// Set chooses the lantern collider variant in Boxes and the colour in LightColor. SelfTest
        /// holds every Jotun entry to CatJotun, at least one Jotun wood and exactly one BlackMetal.
        /// </summary>
        internal enum Set { Grafit, Fiolet, Jotun }

        /// <summary>
        /// Pairs an item name with a count. JotunCosts skips a Cost whose name is empty or whose
        /// amount is zero or less. SelfTest's empty-cost check only looks at the array length, so
        /// such a Cost still counts as present there.
        /// </summary>
        internal struct Cost
        {
            internal string Item;
            internal int Amount;
            internal Cost(string i, int a) { Item = i; Amount = a; }
        }

        /// <summary>
        /// One buildable piece. Entries are built through E and, for some lights, Off; its derived
        /// properties turn Key and File into prefab, token and resource names.
        /// </summary>
        internal sealed class Entry
        {
            internal string Key;
            internal string Pl;
            internal string En;
            internal string File;
            internal Kind Kind;
            internal Set Set;
            internal string Station;
            internal string Category;
            internal string DescKey;
            /// <summary>
            /// This is the same params array that was passed to E; it is not copied.
            /// </summary>
            internal Cost[] Costs;
            internal string[] Donors;
            internal bool Stone;
            /// <summary>
            /// For example, Key "JotunSciana67" gives "MagiaRuniczna_Budowle972_JotunSciana67".
            /// </summary>
            internal string Prefab { get { return PrefabPrefix + Key; } }
            /// <summary>
            /// Lowercases with the invariant culture, so "JotunSciana67" gives
            /// "piece_mr972_jotunsciana67" on any system locale.
            /// </summary>
            internal string TokenKey { get { return "piece_mr972_" + Key.ToLowerInvariant(); } }
            /// <summary>
            /// For example, File "jotun_wall_67" gives
            /// "MagiaRuniczna.Budowle972.jotun_wall_67.glb".
            /// </summary>
            internal string Resource { get { return ResPrefix + File + ".glb"; } }
            /// <summary>
            /// True for exactly the three lit kinds. Range returns a non-zero radius only for these
            /// kinds, and SelfTest requires each lit entry to cost at least one Crystal.
            /// </summary>
            internal bool IsLight
            {
                get { return Kind == Kind.Lantern || Kind == Kind.Sconce || Kind == Kind.Chandelier; }
            }

            /// <summary>
            /// Maps Fire to 0, Water to 1, Air to 2, Earth to 3 and every other kind to -1. The
            /// same order runs through the Buffs array, whose Core items are the cores that the
            /// four shrine entries cost.
            /// </summary>
            internal int Element
            {
                get
                {
                    if (Kind == Kind.ShrineFire) return 0;
                    if (Kind == Kind.ShrineWater) return 1;
                    if (Kind == Kind.ShrineAir) return 2;
                    if (Kind == Kind.ShrineEarth) return 3;
                    return -1;
                }
            }

            /// <summary>
            /// Stays a zero vector unless Off replaces it. In All, only the sconce and chandelier
            /// entries set it, and each of them sets a negative Y.
            /// </summary>
            internal float[] Off = new float[3];
        }

        /// <summary>
        /// A timed effect offered at a shrine. Ttl is 300 for the two effects described as lasting
        /// 5 min and 240 for the two described as lasting 4 min.
        /// </summary>
        internal sealed class Buff
        {
            internal string Se;
            internal string Pl;
            internal string En;
            internal string Core;
            internal string CorePl;
            internal string CoreEn;
            internal string TooltipPl;
            internal string TooltipEn;
            internal float Ttl;
            /// <summary>
            /// Se already begins with "MR972_", so "MR972_OgnistaOslona" gives
            /// "se_mr972_mr972_ognistaoslona". TokenTip adds "_tip" to that name.
            /// </summary>
            internal string TokenName { get { return "se_mr972_" + Se.ToLowerInvariant(); } }
            internal string TokenTip { get { return "se_mr972_" + Se.ToLowerInvariant() + "_tip"; } }
        }

        /// <summary>
        /// Holds a centre (Cx, Cy, Cz), a size along each axis (Sx, Sy, Sz) and rotations about
        /// each axis (Rx, Ry, Rz) that default to zero. SelfTest rejects any box with a size of
        /// zero or less.
        /// </summary>
        internal struct Box
        {
            internal float Cx;
            internal float Cy;
            internal float Cz;
            internal float Sx;
            internal float Sy;
            internal float Sz;
            internal float Rx;
            internal float Ry;
            internal float Rz;
            internal Box(float cx, float cy, float cz, float sx, float sy, float sz, float rx = 0f, float ry = 0f, float rz = 0f)
            {
                Cx = cx; Cy = cy; Cz = cz; Sx = sx; Sy = sy; Sz = sz; Rx = rx; Ry = ry; Rz = rz;
            }
        }

        /// <summary>
        /// Three X and three Y coordinates outline a triangle, and Thick gives its depth. Prisms is
        /// the only source of these, and it fills them only for the two sloped walls.
        /// </summary>
        internal struct Prism
        {
            internal float[] X;
            internal float[] Y;
            internal float Thick;
        }

        internal sealed class Clone
        {
            internal string Vanilla;
            internal string Pl;
            internal string En;
            /// <summary>
            /// For example, "ashwood_wall_2x2" gives "MagiaRuniczna_Jotun972_ashwood_wall_2x2".
            /// </summary>
            internal string Prefab { get { return ClonePrefix + Vanilla; } }
            /// <summary>
            /// Dots are replaced so the token has only underscores. "ashwood_wall_2x2" gives
            /// "piece_mr972_j_ashwood_wall_2x2".
            /// </summary>
            internal string TokenKey { get { return "piece_mr972_j_" + Vanilla.ToLowerInvariant().Replace('.', '_'); } }
        }

        /// <summary>
        /// Each Kind selects its colliders in Boxes or Prisms, its snap points in SnapPoints and
        /// its light range in Range. StoneEye has a collider case, but no entry in All uses it.
        /// </summary>
        internal enum Kind
        {
            Wall67, Wall67i, WallWindow, WallArch, Roof67, Ridge67,
            Cross26, Cross45, Cross67, Beam67, Ledge,
            Lantern, Sconce, Chandelier,
            StoneWay, StoneSerpent, StoneEye, StoneMenhir, StoneThree, StoneGate,
            ShrineFire, ShrineWater, ShrineAir, ShrineEarth,
            Bridge, Ramp, Pier, PierStep,
            Wall4, Wall4Cren, Crenels, Corner, Tower, GateTower
        }

        internal static readonly string[] StoneFloorSrc = { "stone_floor", "stone_floor_2x2", "stone_floor_1x1" };
        internal static readonly string[] StoneWallSrc = { "stone_wall_2x1", "stone_wall_1x1", "stone_floor" };
        internal static readonly string[] WoodWallSrc = { "woodwall", "wood_floor", "wood_floor_1x1" };
        internal static readonly string[] DarkWoodSrc = { "darkwood_beam", "darkwood_beam4x4", "darkwood_roof" };

        /// <summary>
        /// These donor arrays are handed to E by reference, and several entries share one instance;
        /// DStone, for example, is shared by every stone and shrine. Changing an element of a
        /// shared array changes it for all of those entries.
        /// </summary>
        private static readonly string[] DWall67 = { "wood_wall_roof_67_a", "wood_wall_roof_45" };
        private static readonly string[] DWall67i = { "wood_wall_roof_67_upsidedown", "wood_wall_roof_45" };
        private static readonly string[] DWall = { "woodwall" };
        private static readonly string[] DRoof = { "darkwood_roof_45", "wood_roof_45" };
        private static readonly string[] DRidge = { "darkwood_roof_top_45", "wood_roof_top_45" };
        private static readonly string[] DCross26 = { "wood_wall_roof_top", "wood_wall_roof_top_45" };
        private static readonly string[] DCross45 = { "wood_wall_roof_top_45", "wood_wall_roof_top" };
        private static readonly string[] DCross67 = { "wood_wall_roof_top_67", "wood_wall_roof_top_45" };
        private static readonly string[] DBeam67 = { "wood_beam_67", "darkwood_beam_67", "wood_beam_45" };
        private static readonly string[] DBeam = { "wood_beam_45", "wood_beam" };
        private static readonly string[] DLedge = { "wood_ledge", "wood_beam" };
        private static readonly string[] DStoneLight = { "stone_wall_1x1", "wood_pole" };
        private static readonly string[] DWoodLight = { "wood_pole", "wood_pole2" };
        private static readonly string[] DStone = { "stone_wall_2x1", "stone_wall_1x1" };
        private static readonly string[] DFloor = { "wood_floor", "wood_floor_1x1" };
        private static readonly string[] DWall4 = { "stone_wall_4x2", "stone_wall_2x1" };
        private static readonly string[] DGate = { "wood_gate" };

        /// <summary>
        /// Static initialisers run in textual order, so every donor array used here must be
        /// declared above this field; otherwise the entries would capture null Donors. Jotun
        /// entries pay JD(n) Jotun wood plus BM, which is one BlackMetal.
        /// </summary>
        internal static readonly Entry[] All = new Entry[]
        {
            E("JotunSciana67", Kind.Wall67, Set.Jotun, "Jotunowa ściana 67°", "Jotun wall 67°", "jotun_wall_67", StationWood, CatJotun, "jotun", DWall67, false, JD(2), BM),
            E("JotunSciana67Odwr", Kind.Wall67i, Set.Jotun, "Jotunowa ściana 67° odwrócona", "Jotun wall 67° inverted", "jotun_wall_67i", StationWood, CatJotun, "jotun", DWall67i, false, JD(2), BM),
            E("JotunScianaOkno", Kind.WallWindow, Set.Jotun, "Jotunowa ściana z oknem", "Jotun window wall", "jotun_wall_window", StationWood, CatJotun, "jotun", DWall, false, JD(4), BM),
            E("JotunScianaLuk", Kind.WallArch, Set.Jotun, "Jotunowa ściana z łukiem", "Jotun arch wall", "jotun_wall_arch", StationWood, CatJotun, "jotun", DWall, false, JD(4), BM),
            E("JotunDach67", Kind.Roof67, Set.Jotun, "Jotunowy dach gontowy 67°", "Jotun shingle roof 67°", "jotun_roof_67", StationWood, CatJotun, "jotun", DRoof, false, JD(4), BM),
            E("JotunKalenica67", Kind.Ridge67, Set.Jotun, "Jotunowa kalenica 67°", "Jotun ridge 67°", "jotun_ridge_67", StationWood, CatJotun, "jotun", DRidge, false, JD(4), BM),
            E("JotunKrzyz26", Kind.Cross26, Set.Jotun, "Jotunowy krzyż szczytu 26°", "Jotun roof cross 26°", "jotun_cross_26", StationWood, CatJotun, "jotun", DCross26, false, JD(4), BM),
            E("JotunKrzyz45", Kind.Cross45, Set.Jotun, "Jotunowy krzyż szczytu 45°", "Jotun roof cross 45°", "jotun_cross_45", StationWood, CatJotun, "jotun", DCross45, false, JD(4), BM),
            E("JotunKrzyz67", Kind.Cross67, Set.Jotun, "Jotunowy krzyż szczytu 67°", "Jotun roof cross 67°", "jotun_cross_67", StationWood, CatJotun, "jotun", DCross67, false, JD(4), BM),
            E("JotunBelka67", Kind.Beam67, Set.Jotun, "Jotunowa belka 67°", "Jotun beam 67°", "jotun_beam_67", StationWood, CatJotun, "jotun", DBeam67, false, JD(2), BM),
            E("JotunGzyms", Kind.Ledge, Set.Jotun, "Jotunowy gzyms", "Jotun ledge", "jotun_ledge", StationWood, CatJotun, "jotun", DLedge, false, JD(2), BM),

            E("GrafitLatarnia", Kind.Lantern, Set.Grafit, "Grafitowa latarnia runiczna", "Graphite rune lantern", "light_grafit_lantern", StationStone, CatGrafit, "lantern", DStoneLight, true, C("Stone", 8), C("Coal", 2), C("Crystal", 1)),
            Off(E("GrafitKinkiet", Kind.Sconce, Set.Grafit, "Grafitowy kinkiet runiczny", "Graphite rune sconce", "light_grafit_sconce", StationStone, CatGrafit, "sconce", DStoneLight, true, C("Stone", 4), C("Coal", 1), C("Iron", 2), C("Crystal", 1)), 0f, -1.49f, -0.1f),
            Off(E("GrafitZyrandol", Kind.Chandelier, Set.Grafit, "Grafitowy żyrandol runiczny", "Graphite rune chandelier", "light_grafit_chandelier", StationStone, CatGrafit, "chandelier", DStoneLight, true, C("Stone", 4), C("Coal", 1), C("Iron", 4), C("Crystal", 2)), 0f, -2.89f, 0f),
            E("FioletLatarnia", Kind.Lantern, Set.Fiolet, "Fioletowa latarnia runiczna", "Violet rune lantern", "light_fiolet_lantern", StationWood, CatFiolet, "lantern", DWoodLight, false, C("Wood", 8), C("Blueberries", 2), C("Iron", 2), C("Crystal", 1)),
            Off(E("FioletKinkiet", Kind.Sconce, Set.Fiolet, "Fioletowy kinkiet runiczny", "Violet rune sconce", "light_fiolet_sconce", StationWood, CatFiolet, "sconce", DWoodLight, false, C("Wood", 4), C("Blueberries", 1), C("Iron", 2), C("Crystal", 1)), 0f, -1.49f, -0.22f),
            Off(E("FioletZyrandol", Kind.Chandelier, Set.Fiolet, "Fioletowy żyrandol runiczny", "Violet rune chandelier", "light_fiolet_chandelier", StationWood, CatFiolet, "chandelier", DWoodLight, false, C("Wood", 8), C("Blueberries", 2), C("Iron", 4), C("Crystal", 2)), 0f, -2.89f, 0f),
            E("JotunLatarnia", Kind.Lantern, Set.Jotun, "Jotunowa latarnia runiczna", "Jotun rune lantern", "light_jotun_lantern", StationWood, CatJotun, "lantern", DWoodLight, false, JD(8), BM, C("Crystal", 1)),
            Off(E("JotunKinkiet", Kind.Sconce, Set.Jotun, "Jotunowy kinkiet runiczny", "Jotun rune sconce", "light_jotun_sconce", StationWood, CatJotun, "sconce", DWoodLight, false, JD(4), BM, C("Crystal", 1)), 0f, -1.49f, -0.22f),
            Off(E("JotunZyrandol", Kind.Chandelier, Set.Jotun, "Jotunowy żyrandol runiczny", "Jotun rune chandelier", "light_jotun_chandelier", StationWood, CatJotun, "chandelier", DWoodLight, false, JD(8), BM, C("Crystal", 2)), 0f, -2.89f, 0f),

            E("KamienDrogowy", Kind.StoneWay, Set.Grafit, "Kamień drogowy", "Waystone", "kamien_kamien_drogowy", StationStone, CatGrafit, "stone", DStone, true, C("Stone", 6), C("Coal", 2)),
            E("KamienRuniczny", Kind.StoneSerpent, Set.Grafit, "Kamień runiczny z wężem", "Serpent runestone", "kamien_kamien_runiczny", StationStone, CatGrafit, "stone", DStone, true, C("Stone", 24), C("Coal", 6)),
            E("MenhirWysoki", Kind.StoneMenhir, Set.Grafit, "Wysoki menhir", "Tall menhir", "kamien_menhir_wysoki", StationStone, CatGrafit, "stone", DStone, true, C("Stone", 30), C("Coal", 8)),
            E("Trojkamien", Kind.StoneThree, Set.Grafit, "Trójkamień", "Three stones", "kamien_trojkamien", StationStone, CatGrafit, "stone", DStone, true, C("Stone", 18), C("Coal", 5)),
            E("KamiennaBrama", Kind.StoneGate, Set.Grafit, "Kamienna brama (trylit)", "Stone gate (trilithon)", "kamien_brama_kamienna", StationStone, CatGrafit, "stone", DStone, true, C("Stone", 40), C("Coal", 10)),
            E("KapliczkaOgnia", Kind.ShrineFire, Set.Grafit, "Kapliczka Ognia", "Fire Shrine", "kapliczka_fire", StationStone, CatGrafit, "shrine_fire", DStone, true, C("Stone", 20), C("Coal", 5), C("Iron", 4), C("MagiaRuniczna_ZarzacyRdzen", 1)),
            E("KapliczkaWody", Kind.ShrineWater, Set.Grafit, "Kapliczka Wody", "Water Shrine", "kapliczka_water", StationStone, CatGrafit, "shrine_water", DStone, true, C("Stone", 20), C("Coal", 5), C("MagiaRuniczna_LodoweSerce", 1)),
            E("KapliczkaPowietrza", Kind.ShrineAir, Set.Grafit, "Kapliczka Powietrza", "Air Shrine", "kapliczka_air", StationStone, CatGrafit, "shrine_air", DStone, true, C("Stone", 24), C("Coal", 6), C("MagiaRuniczna_IskraBurzy", 1)),
            E("KapliczkaZiemi", Kind.ShrineEarth, Set.Grafit, "Kapliczka Ziemi", "Earth Shrine", "kapliczka_earth", StationStone, CatGrafit, "shrine_earth", DStone, true, C("Stone", 24), C("Coal", 6), C("MagiaRuniczna_RdzenZiemi", 1)),

            E("JotunMost4m", Kind.Bridge, Set.Jotun, "Jotunowy most 4 m", "Jotun bridge segment 4 m", "most_segment_4m", StationWood, CatJotun, "bridge", DFloor, false, JD(20), BM),
            E("JotunMostRampa", Kind.Ramp, Set.Jotun, "Jotunowa rampa mostu", "Jotun bridge ramp", "most_rampa", StationWood, CatJotun, "ramp", DFloor, false, JD(12), BM),
            E("JotunPomost4m", Kind.Pier, Set.Jotun, "Jotunowy pomost 4 m", "Jotun pier segment 4 m", "pomost_segment_4m", StationWood, CatJotun, "pier", DFloor, false, JD(16), BM),
            E("JotunPomostZejscie", Kind.PierStep, Set.Jotun, "Jotunowe zejście pomostu 2 m", "Jotun pier step 2 m", "pomost_zejscie_2m", StationWood, CatJotun, "pier", DFloor, false, JD(8), BM),

            E("GrafitMur", Kind.Wall4, Set.Grafit, "Grafitowy mur z pasem run", "Graphite wall", "mur_4m", StationStone, CatGrafit, "wall", DWall4, true, C("Stone", 16), C("Coal", 4)),
            E("GrafitMurBlanki", Kind.Wall4Cren, Set.Grafit, "Grafitowy mur z blankami", "Crenellated wall", "mur_4m_blanki", StationStone, CatGrafit, "wall", DWall4, true, C("Stone", 20), C("Coal", 5)),
            E("GrafitBlanki", Kind.Crenels, Set.Grafit, "Grafitowe blanki", "Crenellations", "mur_blanki_2m", StationStone, CatGrafit, "crenels", DStone, true, C("Stone", 6), C("Coal", 2)),
            E("GrafitNaroznik", Kind.Corner, Set.Grafit, "Grafitowy narożnik muru", "Wall corner", "mur_naroznik", StationStone, CatGrafit, "corner", DWall4, true, C("Stone", 12), C("Coal", 3)),
            E("GrafitBaszta", Kind.Tower, Set.Grafit, "Grafitowa baszta okrągła", "Round tower", "baszta_okragla", StationStone, CatGrafit, "tower", DWall4, true, C("Stone", 80), C("Coal", 20)),
            E("GrafitWiezaBramna", Kind.GateTower, Set.Grafit, "Grafitowa wieża bramna", "Gate tower", "wieza_bramna", StationStone, CatGrafit, "gate", DGate, true, C("Stone", 100), C("Coal", 25), C("Iron", 20))
        };

        /// <summary>
        /// Each row holds a key, Polish text and English text. E builds each entry's DescKey as
        /// "piece_mr972_desc_" plus its short name, and that key must equal a row key here; nothing
        /// in this file checks that it does.
        /// </summary>
        internal static readonly string[,] Descs = new string[,]
        {
            { "piece_mr972_desc_jotun", "Element z Jotunowego drewna. Słoje migoczą tęczą jak reszta zestawu.", "A Jotun wood piece. The grain shimmers with the rainbow like the rest of the set." },

            { "piece_mr972_desc_lantern", "Stojąca latarnia z kryształem. Świeci bez paliwa na ok. 8 m – w dzień delikatnie, w nocy pełnym blaskiem.", "A standing lantern with a crystal. Lights about 8 m without fuel – softly by day, fully at night." },
            { "piece_mr972_desc_sconce", "Kinkiet na ścianę. Świeci bez paliwa na ok. 5 m – w dzień delikatnie, w nocy pełnym blaskiem.", "A wall sconce. Lights about 5 m without fuel – softly by day, fully at night." },
            { "piece_mr972_desc_chandelier", "Koło na łańcuchach, wiesza się pod stropem. Świeci bez paliwa na ok. 10 m – w dzień delikatnie, w nocy pełnym blaskiem.", "A wheel on chains that hangs from a ceiling. Lights about 10 m without fuel – softly by day, fully at night." },

            { "piece_mr972_desc_stone", "Grafitowy kamień z runami. Runy świecą słabo w dzień, a mocno o zmierzchu i w nocy.", "A graphite stone with runes. The runes glow faintly by day and brightly at dusk and night." },
            { "piece_mr972_desc_shrine_fire", "Złóż Żarzący Rdzeń: Ognista Osłona na 5 min (−50% obrażeń od ognia, brak podpalenia). Kapliczka grzeje jak ognisko.", "Offer a Glowing Core: Fire Ward for 5 min (−50% fire damage, no burning). The shrine warms like a campfire." },
            { "piece_mr972_desc_shrine_water", "Złóż Lodowe Serce: Lodowa Krew na 5 min (−50% obrażeń od mrozu, brak Zimna i Mrozu).", "Offer an Ice Heart: Ice Blood for 5 min (−50% frost damage, no Cold or Freezing)." },
            { "piece_mr972_desc_shrine_air", "Złóż Iskrę Burzy: Oddech Burzy na 4 min (+25% regeneracji kondycji, −20% kosztu biegu i skoku, −50% obrażeń od błyskawic).", "Offer a Storm Spark: Storm Breath for 4 min (+25% stamina regen, −20% run and jump cost, −50% lightning damage)." },
            { "piece_mr972_desc_shrine_earth", "Złóż Rdzeń Ziemi: Kamienna Skóra na 4 min (+12 pancerza, −50% odepchnięcia).", "Offer an Earth Core: Stone Skin for 4 min (+12 armour, −50% knockback)." },

            { "piece_mr972_desc_bridge", "Odcinek mostu 4 m, pokład 2,4 m, jarzmo z palami i balustrady z tęczowym połyskiem.", "A 4 m bridge segment with a 2.4 m deck, a pile trestle and rainbow-sheened railings." },
            { "piece_mr972_desc_ramp", "Rampa mostu 2,4 m – z poziomu 0,6 m na brzeg.", "A 2.4 m bridge ramp – from 0.6 m down to the shore." },
            { "piece_mr972_desc_pier", "Pomost na palach w wodzie, z polerami i liną.", "A pier on piles in the water, with bollards and rope." },

            { "piece_mr972_desc_wall", "Grafitowy mur 2×4 m, grubość 1 m. Pas run świeci grafitowym błękitem.", "A 2×4 m graphite wall, 1 m thick. The rune band glows graphite blue." },
            { "piece_mr972_desc_crenels", "Blanki 2 m do postawienia na murze.", "2 m crenellations to place on top of a wall." },
            { "piece_mr972_desc_corner", "Narożnik muru 1,2×1,2×4 m z ciosami i blankami.", "A 1.2×1.2×4 m wall corner with ashlar quoins and merlons." },
            { "piece_mr972_desc_tower", "Okrągła baszta Ø 4,4 m, wysokość 7 m, ze strzelnicami i pasem run.", "A round tower, Ø 4.4 m, 7 m tall, with arrow slits and a rune band." },
            { "piece_mr972_desc_gate", "Wieża bramna 6×3×7 m z łukiem 3 m. Krata podnosi się i opuszcza jak brama.", "A 6×3×7 m gate tower with a 3 m arch. The portcullis rises and falls like a gate." },

            { "piece_mr972_desc_jclone", "Jotunowa wersja elementu z gry: ten sam kształt, Jotunowe drewno z tęczowymi nitkami.", "A Jotun version of a game piece: the same shape in Jotun wood with rainbow threads." },

            { "mr972_offer", "Złóż", "Offer" },
            { "mr972_nocore", "Brak: ", "Missing: " }
        };

        /// <summary>
        /// This box is kept outside Boxes, so it belongs to no kind's collider list and SelfTest
        /// does not check its size.
        /// </summary>
        internal static readonly Box GrateBox = new Box(0f, 2.32f, -0.95f, 2.9f, 2.46f, 0.12f);

        /// <summary>
        /// The order must follow Entry.Element, fire, water, air and earth, and SelfTest requires
        /// exactly four records. Each Core is the item that the matching shrine entry costs.
        /// </summary>
        internal static readonly Buff[] Buffs = new Buff[]
        {
            new Buff { Se = "MR972_OgnistaOslona", Pl = "Ognista Osłona", En = "Fire Ward", Core = "MagiaRuniczna_ZarzacyRdzen", CorePl = "Żarzący Rdzeń", CoreEn = "Glowing Core", Ttl = 300f, TooltipPl = "−50% obrażeń od ognia, brak podpalenia.", TooltipEn = "−50% fire damage, no burning." },
            new Buff { Se = "MR972_LodowaKrew", Pl = "Lodowa Krew", En = "Ice Blood", Core = "MagiaRuniczna_LodoweSerce", CorePl = "Lodowe Serce", CoreEn = "Ice Heart", Ttl = 300f, TooltipPl = "−50% obrażeń od mrozu, brak Zimna i Mrozu.", TooltipEn = "−50% frost damage, no Cold or Freezing." },
            new Buff { Se = "MR972_OddechBurzy", Pl = "Oddech Burzy", En = "Storm Breath", Core = "MagiaRuniczna_IskraBurzy", CorePl = "Iskra Burzy", CoreEn = "Storm Spark", Ttl = 240f, TooltipPl = "+25% regeneracji kondycji, −20% kosztu biegu i skoku, −50% obrażeń od błyskawic.", TooltipEn = "+25% stamina regen, −20% run and jump cost, −50% lightning damage." },
            new Buff { Se = "MR972_KamiennaSkora", Pl = "Kamienna Skóra", En = "Stone Skin", Core = "MagiaRuniczna_RdzenZiemi", CorePl = "Rdzeń Ziemi", CoreEn = "Earth Core", Ttl = 240f, TooltipPl = "+12 pancerza, −50% odepchnięcia.", TooltipEn = "+12 armour, −50% knockback." }
        };

        /// <summary>
        /// SelfTest requires exactly 49 clones with unique Vanilla names. Each name must start with
        /// "ashwood_" or "stave_", and each clone's Polish name must start with "Jotunow" and its
        /// English name with "Jotun ".
        /// </summary>
        internal static readonly Clone[] Clones = new Clone[]
        {
            J("ashwood_quarterwall_1x1", "Jotunowa ściana popielna 1×1", "Jotun ashwood wall 1x1"),
            J("ashwood_halfwall_1x2", "Jotunowa ściana popielna 2×1", "Jotun ashwood half wall"),
            J("ashwood_wall_2x2", "Jotunowa ściana popielna 2×2", "Jotun ashwood wall 2x2"),
            J("ashwood_wall_arch", "Jotunowa ściana popielna z łukiem", "Jotun ashwood arched wall"),
            J("ashwood_decowall_2x2", "Jotunowa ściana popielna zdobiona", "Jotun ashwood decorative wall"),
            J("ashwood_decowall_divider", "Jotunowa przegroda popielna", "Jotun ashwood divider"),
            J("ashwood_decowall_tree", "Jotunowe okno popielne zdobione", "Jotun ashwood decorative window"),
            J("ashwood_wall_roof_26", "Jotunowa ściana popielna 26°", "Jotun ashwood wall 26"),
            J("ashwood_wall_roof_26_upsidedown", "Jotunowa ściana popielna 26° (odwrócona)", "Jotun ashwood wall 26 (inverted)"),
            J("ashwood_wall_roof_45", "Jotunowa ściana popielna 45°", "Jotun ashwood wall 45"),
            J("ashwood_wall_roof_45_upsidedown", "Jotunowa ściana popielna 45° (odwrócona)", "Jotun ashwood wall 45 (inverted)"),
            J("ashwood_wall_roof_67_a", "Jotunowa ściana popielna 67°", "Jotun ashwood wall 67"),
            J("ashwood_wall_roof_67_upsidedown", "Jotunowa ściana popielna 67° (odwrócona)", "Jotun ashwood wall 67 (inverted)"),
            J("ashwood_floor_1x1", "Jotunowa podłoga popielna 1×1", "Jotun ashwood floor 1x1"),
            J("ashwood_floor_2x2", "Jotunowa podłoga popielna 2×2", "Jotun ashwood floor 2x2"),
            J("ashwood_deco_floor", "Jotunowa podłoga popielna zdobiona", "Jotun ashwood decorative floor"),
            J("ashwood_arch_big", "Jotunowy łuk popielny", "Jotun ashwood arch"),
            J("ashwood_arch_bottom", "Jotunowy łuk popielny dolny", "Jotun ashwood bottom arch"),
            J("ashwood_arch_top", "Jotunowy łuk popielny górny", "Jotun ashwood top arch"),
            J("ashwood_pole_1m", "Jotunowy słup popielny 1 m", "Jotun ashwood pole 1m"),
            J("ashwood_pole_2m", "Jotunowy słup popielny 2 m", "Jotun ashwood pole 2m"),
            J("ashwood_beam_1m", "Jotunowa belka popielna 1 m", "Jotun ashwood beam 1m"),
            J("ashwood_beam_2m", "Jotunowa belka popielna 2 m", "Jotun ashwood beam 2m"),
            J("ashwood_wall_beam_26", "Jotunowa belka popielna 26°", "Jotun ashwood beam 26"),
            J("ashwood_wall_beam_45", "Jotunowa belka popielna 45°", "Jotun ashwood beam 45"),
            J("ashwood_wall_beam_67", "Jotunowa belka popielna 67°", "Jotun ashwood beam 67"),
            J("ashwood_wall_cross_26", "Jotunowy krzyż popielny 26°", "Jotun ashwood roof cross 26"),
            J("ashwood_wall_cross_45", "Jotunowy krzyż popielny 45°", "Jotun ashwood roof cross 45"),
            J("ashwood_wall_cross_67", "Jotunowy krzyż popielny 67°", "Jotun ashwood roof cross 67"),
            J("ashwood_door", "Jotunowe drzwi popielne", "Jotun ashwood door"),
            J("ashwood_stair", "Jotunowe schody popielne", "Jotun ashwood stairs"),
            J("stave_wall_2x2", "Jotunowa ściana ciesielska", "Jotun timber wall"),
            J("stave_deco_wall_2x2", "Jotunowa ściana toczona", "Jotun lathed timber wall"),
            J("stave_pole_2m", "Jotunowy słup ciesielski 2 m", "Jotun timber pole 2m"),
            J("stave_pole_4m", "Jotunowy słup ciesielski 4 m", "Jotun timber pole 4m"),
            J("stave_deco_pole_2m", "Jotunowy słup zdobiony 2 m", "Jotun decorated timber pole 2m"),
            J("stave_beam_2m", "Jotunowa belka ciesielska 2 m", "Jotun timber beam 2m"),
            J("stave_beam_4m", "Jotunowa belka ciesielska 4 m", "Jotun timber beam 4m"),
            J("stave_beam_26", "Jotunowa belka ciesielska 26°", "Jotun timber beam 26"),
            J("stave_beam_45", "Jotunowa belka ciesielska 45°", "Jotun timber beam 45"),
            J("stave_beam_67", "Jotunowa belka ciesielska 67°", "Jotun timber beam 67"),
            J("stave_deco_beam_2m", "Jotunowa belka zdobiona 2 m", "Jotun decorated timber beam 2m"),
            J("stave_deco_beam_26", "Jotunowa belka zdobiona 26°", "Jotun decorated timber beam 26"),
            J("stave_deco_beam_45", "Jotunowa belka zdobiona 45°", "Jotun decorated timber beam 45"),
            J("stave_deco_beam_67", "Jotunowa belka zdobiona 67°", "Jotun decorated timber beam 67"),
            J("stave_wall_cross_26", "Jotunowy krzyż ciesielski 26°", "Jotun timber roof cross 26"),
            J("stave_wall_cross_45", "Jotunowy krzyż ciesielski 45°", "Jotun timber roof cross 45"),
            J("stave_wall_cross_67", "Jotunowy krzyż ciesielski 67°", "Jotun timber roof cross 67"),
            J("stave_gate", "Jotunowa brama ciesielska", "Jotun timber gate")
        };

        /// <summary>
        /// IsWood looks up this list. JotunCosts doubles the amount of each item found here when it
        /// converts a recipe to Jotun wood.
        /// </summary>
        internal static readonly string[] WoodItems = { "Wood", "FineWood", "RoundLog", "ElderBark", "Blackwood", "YggdrasilWood" };

        private static Cost C(string i, int a) { return new Cost(i, a); }
        private static Cost[] Cs(params Cost[] c) { return c; }

        /// <summary>
        /// Stores the costs array as given and puts the desc short name behind "piece_mr972_desc_";
        /// Off keeps its default zero vector.
        /// </summary>
        private static Entry E(string key, Kind k, Set s, string pl, string en, string file, string station, string cat, string desc, string[] donors, bool stone, params Cost[] costs)
        {
            return new Entry { Key = key, Kind = k, Set = s, Pl = pl, En = en, File = file, Station = station, Category = cat, DescKey = "piece_mr972_desc_" + desc, Donors = donors, Stone = stone, Costs = costs };
        }

        /// <summary>
        /// Replaces the offset with a new array and returns the same instance, so a call can wrap E
        /// directly inside the All initialiser.
        /// </summary>
        private static Entry Off(Entry e, float x, float y, float z)
        {
            e.Off = new[] { x, y, z };
            return e;
        }

        /// <summary>
        /// JD(n) is n Jotun wood. BM returns a new single BlackMetal cost on every read.
        /// </summary>
        private static Cost JD(int n) { return C(JotunWood, n); }
        private static Cost BM { get { return C(BlackMetal, 1); } }

        private static Clone J(string v, string pl, string en) { return new Clone { Vanilla = v, Pl = pl, En = en }; }

        /// <summary>
        /// Returns a new array on each call. Wall67 and Wall67i fall through to the empty default
        /// because their shape comes from Prisms; SelfTest reports any entry that has neither boxes
        /// nor prisms.
        /// </summary>
        internal static Box[] Boxes(Kind k, Set s)
        {
            switch (k)
            {
                case Kind.WallWindow:
                    return new[] { new Box(0f, 1f, 0f, 2f, 2f, 0.16f) };
                case Kind.WallArch:
                    return new[] { new Box(-0.81f, 1f, 0f, 0.38f, 2f, 0.16f), new Box(0.81f, 1f, 0f, 0.38f, 2f, 0.16f), new Box(-0.46f, 1.75f, 0f, 0.32f, 0.5f, 0.16f), new Box(0.46f, 1.75f, 0f, 0.32f, 0.5f, 0.16f), new Box(0f, 1.95f, 0f, 0.6f, 0.1f, 0.16f) };
                case Kind.Roof67:
                    // This is a slope that covers 1 horizontally and 2 vertically. Its length is
                    // √(1²+2²) = 2.236, it is tilted by 63.435°, the angle whose tangent is 2, and
                    // it is centred at y 1, z 0.5, halfway between its lower and upper snap
                    // points.
                    return new[] { new Box(0f, 1f, 0.5f, 2f, 0.1f, 2.236f, -63.435f) };
                case Kind.Ridge67:
                    return new[] { new Box(0f, -0.2f, 0f, 2f, 0.4f, 0.6f) };
                case Kind.Cross26:
                    return CrossBoxes(26.565f, 2.4f);
                case Kind.Cross45:
                    return CrossBoxes(45f, 2.1f);
                case Kind.Cross67:
                    return CrossBoxes(63.435f, 2f);
                case Kind.Beam67:
                    // The beam spans the snap points (-0.5, 0) and (0.5, 2). That gives the same
                    // √5 = 2.236 length, and the beam leans 26.565° from vertical, the angle whose
                    // tangent is 1/2.
                    return new[] { new Box(0f, 1.1f, 0f, 0.2f, 2.236f, 0.2f, 0f, 0f, -26.565f) };
                case Kind.Ledge:
                    return new[] { new Box(0f, -0.18f, 0f, 2f, 0.44f, 0.34f) };
                case Kind.Lantern:
                    // Only lanterns change shape by set. Fiolet adds an offset arm box at x 0.32,
                    // Jotun has a shorter post with a cubic head, and Grafit falls through to the
                    // last return.
                    if (s == Set.Fiolet)
                    {
                        return new[] { new Box(0f, 0.1f, 0f, 0.5f, 0.2f, 0.5f), new Box(0f, 1f, 0f, 0.24f, 2f, 0.24f), new Box(0.32f, 1.62f, 0f, 0.7f, 0.86f, 0.24f) };
                    }
                    if (s == Set.Jotun)
                    {
                        return new[] { new Box(0f, 0.12f, 0f, 0.6f, 0.24f, 0.6f), new Box(0f, 0.9f, 0f, 0.26f, 1.8f, 0.26f), new Box(0f, 1.72f, 0f, 0.5f, 0.5f, 0.5f) };
                    }
                    return new[] { new Box(0f, 0.14f, 0f, 0.6f, 0.28f, 0.6f), new Box(0f, 1f, 0f, 0.26f, 2f, 0.26f), new Box(0f, 1.85f, 0f, 0.54f, 0.75f, 0.54f) };
                case Kind.Sconce:
                    return new[] { new Box(0f, 0f, -0.22f, 0.34f, 0.52f, 0.48f) };
                case Kind.Chandelier:
                    return new[] { new Box(0f, -0.3f, 0f, 0.12f, 0.65f, 0.12f), new Box(0f, -1f, 0f, 0.92f, 0.62f, 0.92f) };
                case Kind.StoneWay:
                    return new[] { new Box(0f, 0.47f, 0.01f, 1f, 0.94f, 0.48f) };
                case Kind.StoneSerpent:
                    return new[] { new Box(0f, 0.97f, 0f, 0.62f, 1.94f, 1f) };
                case Kind.StoneEye:
                    return new[] { new Box(0f, 0.82f, 0f, 1.2f, 1.64f, 0.48f) };
                case Kind.StoneMenhir:
                    return new[] { new Box(0f, 1.5f, 0f, 0.5f, 3f, 0.75f) };
                case Kind.StoneThree:
                    return new[] { new Box(0f, 0.7f, 0f, 1.9f, 1.4f, 1f) };
                case Kind.StoneGate:
                    // All three parts share the same 38.9 rotation about Y. The two posts sit at
                    // mirrored X and Z offsets, and a lintel lies across their tops.
                    return new[] { new Box(0.65f, 1.3f, -0.53f, 0.45f, 2.6f, 0.6f, 0f, 38.9f, 0f), new Box(-0.65f, 1.3f, 0.53f, 0.45f, 2.6f, 0.6f, 0f, 38.9f, 0f), new Box(0f, 2.45f, 0f, 2.3f, 0.42f, 0.6f, 0f, 38.9f, 0f) };
                case Kind.ShrineFire:
                    return new[] { new Box(0f, 0.3f, 0f, 2.8f, 0.7f, 2.8f), new Box(0f, 1.1f, 0f, 0.5f, 0.9f, 0.5f), new Box(0f, 1.66f, 0f, 1.12f, 0.48f, 1.12f) };
                case Kind.ShrineWater:
                    return new[] { new Box(0f, 0.06f, 0f, 3.5f, 0.32f, 3.5f), new Box(0f, 0.54f, 0f, 2.6f, 0.64f, 2.6f), new Box(0f, 1f, 0f, 2.26f, 0.3f, 2.26f), new Box(0f, 1.75f, 0f, 0.35f, 1.4f, 0.35f) };
                case Kind.ShrineAir:
                    return new[] { new Box(0f, 0.09f, 0f, 3.8f, 0.38f, 3.8f), new Box(-1.15f, 1.6f, 0f, 0.35f, 2.6f, 0.4f), new Box(1.15f, 1.6f, 0f, 0.35f, 2.6f, 0.4f), new Box(0f, 2.75f, 0f, 2f, 0.4f, 0.4f) };
                case Kind.ShrineEarth:
                    return new[] { new Box(0f, 0.05f, 0f, 3.4f, 0.9f, 3.4f), new Box(0f, 1.05f, 0f, 1.3f, 1.1f, 1.3f), new Box(0f, 1.95f, 0f, 0.45f, 0.75f, 0.45f) };
                case Kind.Bridge:
                    return new[] { new Box(0f, -0.12f, 0f, 2.5f, 0.24f, 4f), new Box(-1.25f, 0.56f, 0f, 0.1f, 1.1f, 4f), new Box(1.25f, 0.56f, 0f, 0.1f, 1.1f, 4f), new Box(-1f, -1.08f, 0f, 0.26f, 1.68f, 0.26f), new Box(1f, -1.08f, 0f, 0.26f, 1.68f, 0.26f) };
                case Kind.Ramp:
                    // The ramp rises 0.62 over 2.4, matching its snap points. That gives a length
                    // of √(2.4² + 0.62²) ≈ 2.48 and a tilt of about 14.48°, the angle whose
                    // tangent is 0.62/2.4.
                    return new[] { new Box(0f, 0.21f, 1.2f, 2.5f, 0.2f, 2.48f, -14.48f) };
                case Kind.Pier:
                    return new[] { new Box(0f, -0.12f, 0f, 2.5f, 0.24f, 4f), new Box(-1.2f, -1.07f, -1.85f, 0.28f, 2.3f, 0.28f), new Box(1.2f, -1.07f, -1.85f, 0.28f, 2.3f, 0.28f), new Box(-1.2f, -1.07f, 0f, 0.28f, 2.3f, 0.28f), new Box(1.2f, -1.07f, 0f, 0.28f, 2.3f, 0.28f), new Box(-1.2f, -1.07f, 1.85f, 0.28f, 2.3f, 0.28f), new Box(1.2f, -1.07f, 1.85f, 0.28f, 2.3f, 0.28f) };
                case Kind.PierStep:
                    return new[] { new Box(0f, -0.12f, 0f, 2.5f, 0.24f, 2f), new Box(-1.2f, -0.52f, -0.85f, 0.28f, 1.2f, 0.28f), new Box(1.2f, -0.52f, -0.85f, 0.28f, 1.2f, 0.28f), new Box(-1.2f, -0.52f, 0.85f, 0.28f, 1.2f, 0.28f), new Box(1.2f, -0.52f, 0.85f, 0.28f, 1.2f, 0.28f) };
                case Kind.Wall4:
                    return new[] { new Box(0f, 2f, 0f, 2f, 4f, 1f) };
                case Kind.Wall4Cren:
                    // The wall body is 4.16 tall instead of Wall4's 4. The two merlons are the
                    // Crenels boxes raised by 4: 0.685 + 4 = 4.685.
                    return new[] { new Box(0f, 2.08f, 0f, 2f, 4.16f, 1f), new Box(-0.7f, 4.685f, -0.3f, 0.58f, 1.05f, 0.4f), new Box(0.3f, 4.685f, -0.3f, 0.58f, 1.05f, 0.4f) };
                case Kind.Crenels:
                    return new[] { new Box(0f, 0.08f, 0f, 2f, 0.16f, 1.1f), new Box(-0.7f, 0.685f, -0.3f, 0.58f, 1.05f, 0.4f), new Box(0.3f, 0.685f, -0.3f, 0.58f, 1.05f, 0.4f) };
                case Kind.Corner:
                    return new[] { new Box(0f, 2.1f, 0f, 1.2f, 4.2f, 1.2f) };
                case Kind.Tower:
                    // The tower's colliders come from MagiaWyglad981Rules.
                    return MagiaWyglad981Rules.TowerRing();
                case Kind.GateTower:
                    // The side piers sit at x ±2.25 and are 1.5 wide. Their outer faces land at
                    // ±3, matching the snap points, and their inner faces at ±1.5 leave a 3 m
                    // opening.
                    return new[] { new Box(-2.25f, 3.5f, 0f, 1.5f, 7f, 3f), new Box(2.25f, 3.5f, 0f, 1.5f, 7f, 3f), new Box(0f, 5.3f, 0f, 3f, 3.4f, 3f), new Box(-1.25f, 3.27f, 0f, 0.5f, 0.67f, 3f), new Box(1.25f, 3.27f, 0f, 0.5f, 0.67f, 3f), new Box(0f, 7.55f, -1.35f, 6f, 1.1f, 0.3f) };
                default:
                    return new Box[0];
            }
        }

        /// <summary>
        /// Builds an X from two bars of equal length through the origin, rotated by +a and -a about
        /// Z.
        /// </summary>
        private static Box[] CrossBoxes(float a, float len)
        {
            return new[] { new Box(0f, 0f, 0f, len, 0.14f, 0.2f, 0f, 0f, a), new Box(0f, 0f, 0f, len, 0.14f, 0.2f, 0f, 0f, -a) };
        }

        /// <summary>
        /// Wall67 has its right angle at the bottom right: (-0.55,0), (0.55,0), (0.55,2). Wall67i
        /// swaps the Y values to put it at the top right. Every other kind returns an empty array.
        /// </summary>
        internal static Prism[] Prisms(Kind k)
        {
            if (k == Kind.Wall67)
                return new[] { new Prism { X = new[] { -0.55f, 0.55f, 0.55f }, Y = new[] { 0f, 0f, 2f }, Thick = 0.16f } };
            if (k == Kind.Wall67i)
                return new[] { new Prism { X = new[] { -0.55f, 0.55f, 0.55f }, Y = new[] { 2f, 2f, 0f }, Thick = 0.16f } };
            return new Prism[0];
        }

        /// <summary>
        /// A state of 0 gives the closed height, and any other value gives the open height. These
        /// are the same numbers as GrateClosedY and GrateOpenY.
        /// </summary>
        internal static float GrateTarget(int doorState) { return doorState == 0 ? -1.09f : 1.9f; }
        internal const float GrateClosedY = -1.09f;
        internal const float GrateOpenY = 1.9f;
        internal const float GrateSpeed = 1.5f;
        internal const string GrateMaterial = "IronDark";

        /// <summary>
        /// Moves cur toward target by at most step and never overshoots. With target 1.9 and step
        /// 0.5, cur 0 becomes 0.5, and cur 1.7 snaps to 1.9 because 0.2 ≤ 0.5. A step of zero or
        /// less leaves cur unchanged unless it already equals the target.
        /// </summary>
        internal static float Approach(float cur, float target, float step)
        {
            return Math.Abs(target - cur) <= step ? target : cur + Math.Sign(target - cur) * step;
        }

        /// <summary>
        /// Each inner array is an x, y, z point. The points sit on the shape's extents; the window
        /// wall, for example, has corners at x ±1 and y 0 and 2, matching its 2×2 box. Kinds
        /// without a case get an empty array.
        /// </summary>
        internal static float[][] SnapPoints(Kind k)
        {
            switch (k)
            {
                case Kind.Wall67:
                    return P(-0.55f, 0, 0, 0.55f, 0, 0, 0.55f, 2, 0);
                case Kind.Wall67i:
                    return P(-0.55f, 2, 0, 0.55f, 2, 0, 0.55f, 0, 0);
                case Kind.WallWindow:
                case Kind.WallArch:
                    return P(-1f, 0, 0, 1f, 0, 0, -1f, 2, 0, 1f, 2, 0);
                case Kind.Roof67:
                    return P(-1f, 0, 0, 1f, 0, 0, -1f, 2, 1, 1f, 2, 1);
                case Kind.Ridge67:
                case Kind.Ledge:
                case Kind.Crenels:
                    return P(-1f, 0, 0, 1f, 0, 0);
                case Kind.Cross26:
                case Kind.Cross45:
                case Kind.Cross67:
                case Kind.Lantern:
                case Kind.Sconce:
                case Kind.Chandelier:
                    return P(0, 0, 0);
                case Kind.Beam67:
                    return P(-0.5f, 0, 0, 0.5f, 2, 0);
                case Kind.Bridge:
                case Kind.Pier:
                    return P(-1.2f, 0, -2, 1.2f, 0, -2, -1.2f, 0, 2, 1.2f, 0, 2);
                case Kind.PierStep:
                    return P(-1.2f, 0, -1f, 1.2f, 0, -1f, -1.2f, 0, 1f, 1.2f, 0, 1f);
                case Kind.Ramp:
                    // The far pair sits at height 0.62 and depth 2.4, and the near pair sits at
                    // the origin. This is the same slope that the Ramp collider uses.
                    return P(-1.2f, 0.62f, 2.4f, 1.2f, 0.62f, 2.4f, -1.2f, 0, 0, 1.2f, 0, 0);
                case Kind.Wall4:
                case Kind.Wall4Cren:
                    return P(-1f, 0, 0, 1f, 0, 0, -1f, 4, 0, 1f, 4, 0);
                case Kind.Corner:
                    // Eight points: the four side midpoints of the 1.2 × 1.2 footprint, repeated
                    // at height 4.
                    return P(-0.6f, 0, 0, 0.6f, 0, 0, 0, 0, -0.6f, 0, 0, 0.6f, -0.6f, 4, 0, 0.6f, 4, 0, 0, 4, -0.6f, 0, 4, 0.6f);
                case Kind.Tower:
                    // Side midpoints of a 4.4 diameter footprint, at the base and at height 4.
                    return P(-2.2f, 0, 0, 2.2f, 0, 0, 0, 0, -2.2f, 0, 0, 2.2f, -2.2f, 4, 0, 2.2f, 4, 0, 0, 4, -2.2f, 0, 4, 2.2f);
                case Kind.GateTower:
                    return P(-3f, 0, 0, 3f, 0, 0, -3f, 4, 0, 3f, 4, 0);
                default:
                    return new float[0][];
            }
        }

        /// <summary>
        /// Groups flat values into triples, so P(0, 0, 0) gives one point. Integer division drops
        /// one or two trailing values that do not form a full triple.
        /// </summary>
        private static float[][] P(params float[] v)
        {
            float[][] r = new float[v.Length / 3][];
            for (int i = 0; i < r.Length; i++) r[i] = new[] { v[i * 3], v[i * 3 + 1], v[i * 3 + 2] };
            return r;
        }

        /// <summary>
        /// Uses the same numbers as RangeLantern, RangeSconce and RangeChandelier and as the 8, 5
        /// and 10 m in the descriptions. Every non-light kind gives 0.
        /// </summary>
        internal static float Range(Kind k)
        {
            if (k == Kind.Chandelier) return 10f;
            if (k == Kind.Sconce) return 5f;
            if (k == Kind.Lantern) return 8f;
            return 0f;
        }

        /// <summary>
        /// Returns a new RGB array with components from 0 to 1 on each call, so a caller may change
        /// it. Jotun, and any other set, gets white.
        /// </summary>
        internal static float[] LightColor(Set s)
        {
            if (s == Set.Fiolet) return new[] { 0.66f, 0.38f, 1f };
            if (s == Set.Grafit) return new[] { 0.72f, 0.86f, 1f };
            return new[] { 1f, 1f, 1f };
        }

        internal const float RangeLantern = 8f;
        internal const float RangeSconce = 5f;
        internal const float RangeChandelier = 10f;
        /// <summary>
        /// Each Day/Night pair is meant to be passed to DayNight, which returns the second value at
        /// night and the first otherwise.
        /// </summary>
        internal const float LightDay = 0.45f;
        internal const float LightNight = 1.5f;
        internal const float GlowDay = 0.35f;
        internal const float GlowNight = 1.6f;
        internal const float RuneDay = 0.3f;
        internal const float RuneNight = 1.2f;
        /// <summary>
        /// Hue divides by the same 120 as a literal, so changing this constant alone does not
        /// change the cycle.
        /// </summary>
        internal const float HueCycleSec = 120f;
        internal const float LightCullDist = 70f;
        internal const float UpdateHz = 8f;

        /// <summary>
        /// These values match the buff tooltips: 0.5 for −50% resistance and knockback, 1.25 for
        /// +25% stamina regeneration, −0.2 for run and jump cost, and +12 armour.
        /// </summary>
        internal const float ResistMul = 0.5f;
        internal const float StaminaRegenMul = 1.25f;
        internal const float RunJumpMod = -0.2f;
        internal const float ArmorAdd = 12f;
        internal const float PushMul = 0.5f;

        /// <summary>
        /// Returns the fractional part of t/120 + offset, a value from 0 up to but not including 1.
        /// For example, t = 180 and offset 0.1 give 1.5 + 0.1 = 1.6, so the result is 0.6. Negative
        /// inputs also wrap into that range because Math.Floor rounds down.
        /// </summary>
        internal static float Hue(double t, float offset)
        {
            double v = t / 120.0 + offset;
            return (float)(v - Math.Floor(v));
        }

        internal static float DayNight(bool night, float day, float full) { return night ? full : day; }

        internal const int CoresPerOffer = 1;

        /// <summary>
        /// With CoresPerOffer at 1, zero cores gives false, and one or more gives true.
        /// </summary>
        internal static bool CanOffer(int coresInInventory) { return coresInInventory >= CoresPerOffer; }

        internal const float HeatRadius = 3.5f;

        /// <summary>
        /// True for exactly six kinds: both sloped walls, the three crosses and Beam67.
        /// </summary>
        internal static bool VanillaShape(Kind k)
        {
            return k == Kind.Wall67 || k == Kind.Wall67i || k == Kind.Cross26 || k == Kind.Cross45 || k == Kind.Cross67 || k == Kind.Beam67;
        }

        /// <summary>
        /// Array.IndexOf uses ordinary string equality here, so the match is case-sensitive. Jotun
        /// wood is not in the list, so JotunCosts checks it separately.
        /// </summary>
        internal static bool IsWood(string item) { return Array.IndexOf(WoodItems, item) >= 0; }

        /// <summary>
        /// Turns a recipe into its Jotun version. All wood is merged into one Jotun wood line
        /// placed first, other items keep their order, and exactly one BlackMetal line is added at
        /// the end when none was present. Null or empty input yields Jotun wood 2 and BlackMetal 1.
        /// </summary>
        internal static List<Cost> JotunCosts(IList<Cost> vanilla)
        {
            List<Cost> wood = new List<Cost>();
            int amount = 0;
            bool blackMetal = false;
            if (vanilla != null)
            {
                foreach (Cost c in vanilla)
                {
                    // Lines with no item name or a non-positive amount are dropped from the result
                    // entirely.
                    if (string.IsNullOrEmpty(c.Item) || c.Amount <= 0) continue;
                    if (IsWood(c.Item) || c.Item == JotunWood)
                    {
                        // Jotun wood counts at face value and every other wood counts double. With
                        // Blackwood 4 and FineWood 2, the total is 8 + 4 = 12.
                        amount += c.Item == JotunWood ? c.Amount : c.Amount * 2;
                    }
                    else if (c.Item == BlackMetal)
                    {
                        blackMetal = true;
                        // Existing BlackMetal lines stay in their original position. If there are
                        // several, each one is kept, and the flag only stops the extra line from
                        // being appended.
                        wood.Add(new Cost(c.Item, Math.Max(1, c.Amount)));
                    }
                    else wood.Add(c);
                }
            }

            // A recipe that had no wood still gets 2 Jotun wood.
            if (amount <= 0) amount = 2;
            // Inserting at index 0 after the loop puts Jotun wood ahead of the other items it
            // collected.
            wood.Insert(0, new Cost(JotunWood, amount));
            if (!blackMetal) wood.Add(new Cost(BlackMetal, 1));
            return wood;
        }

        internal static bool StationValid(string s) { return s == StationStone || s == StationWood; }

        /// <summary>
        /// Checks every rule the tables rely on and collects all failures, rather than stopping at
        /// the first one. why is "ok" on success and otherwise holds the Polish labels joined with
        /// ", ".
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            List<string> bad = new List<string>();
            HashSet<string> keys = new HashSet<string>();
            HashSet<string> files = new HashSet<string>();
            foreach (Entry e in All)
            {
                // HashSet.Add returns false for a repeat, so both a duplicate key and a duplicate
                // file name are reported.
                if (!keys.Add(e.Key)) bad.Add("klucz " + e.Key);
                if (!files.Add(e.File)) bad.Add("plik " + e.File);
                if (!StationValid(e.Station)) bad.Add("stół " + e.Key);
                if (e.Costs == null || e.Costs.Length == 0) bad.Add("koszt " + e.Key);
                if (e.Donors == null || e.Donors.Length == 0) bad.Add("dawca " + e.Key);
                // CatGrafit and StationStone must be true or false together: Grafit pieces use the
                // stonecutter, and Fiolet and Jotun pieces use the workbench.
                if ((e.Category == CatGrafit) != (e.Station == StationStone)) bad.Add("zakładka/stół " + e.Key);
                if (e.Set == Set.Jotun)
                {
                    // Count walks e.Costs, so this check relies on Costs being non-null.
                    if (e.Category != CatJotun || Count(e, JotunWood) <= 0 || Count(e, BlackMetal) != 1) bad.Add("Jotun " + e.Key);
                }
                if (e.IsLight && Count(e, "Crystal") <= 0) bad.Add("kryształ " + e.Key);
                // Boxes is called twice per entry, so each call builds its array again.
                if (Boxes(e.Kind, e.Set).Length == 0 && Prisms(e.Kind).Length == 0) bad.Add("zderzacz " + e.Key);
                foreach (var b in Boxes(e.Kind, e.Set))
                {
                    if (b.Sx <= 0f || b.Sy <= 0f || b.Sz <= 0f) bad.Add("rozmiar " + e.Key);
                }
            }

            if (Clones.Length != 49) bad.Add("klony " + Clones.Length);
            HashSet<string> names = new HashSet<string>();
            foreach (Clone c in Clones)
            {
                if (!names.Add(c.Vanilla)) bad.Add("klon x2 " + c.Vanilla);
                if (!c.Vanilla.StartsWith("ashwood_", StringComparison.Ordinal) && !c.Vanilla.StartsWith("stave_", StringComparison.Ordinal)) bad.Add("rodzina " + c.Vanilla);
                // IndexOf(...) != 0 requires the text at the very start of the name, not just
                // somewhere in it.
                if (c.Pl.IndexOf("Jotunow", StringComparison.Ordinal) != 0 || c.En.IndexOf("Jotun ", StringComparison.Ordinal) != 0) bad.Add("nazwa " + c.Vanilla);
            }

            // This input must give Jotun wood 12 (8 for Blackwood and 4 for FineWood), then Iron,
            // then one appended BlackMetal, for exactly three lines.
            List<Cost> probe = JotunCosts(new[] { C("Blackwood", 4), C("FineWood", 2), C("Iron", 1) });
            if (probe.Count != 3 || probe[0].Item != JotunWood || probe[0].Amount != 12 || probe[1].Item != "Iron" || probe[2].Item != BlackMetal || probe[2].Amount != 1) bad.Add("koszt klonu");
            // Hue(0, 0.1) and Hue(120, 0.1) must both come out at 0.1, which proves that the cycle
            // repeats after 120 units.
            if (Math.Abs(Hue(0, .1f) - Hue(120, .1f)) > .0001f) bad.Add("cykl barwy");
            if (Buffs.Length != 4) bad.Add("wzmocnienia");
            why = bad.Count == 0 ? "ok" : string.Join(", ", bad.ToArray());
            return bad.Count == 0;
        }

        /// <summary>
        /// Adds up the amounts of every line naming the item, so two Crystal lines of 1 count as 2.
        /// An item that is not present gives 0.
        /// </summary>
        internal static int Count(Entry e, string item)
        {
            int n = 0;
            foreach (Cost c in e.Costs) if (c.Item == item) n += c.Amount;
            return n;
        }
    }
}
