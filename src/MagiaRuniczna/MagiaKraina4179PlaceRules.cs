/*
 * Builds the list of decorative objects for one 64 m zone of the world from nothing but the world
 * seed and the zone indices, so calling it again for the same zone gives the same list. Place is
 * the entry point: it clears the output, returns empty outside the region, lays at most one
 * bridge, and then runs the generators in a fixed order. Each generator creates its own Rng from
 * seed, zone and a salt, reads terrain through MagiaKraina4178BiomRules, and keeps clear of the
 * shared bridges list. Later steps read the growing output list for spacing and removal, so the
 * order of calls matters. The remaining static helpers (Seat, Rest, Columns, LedgeY, BridgeFit,
 * WallFit) compute resting heights against a sampled vertex grid, and SelfTest checks determinism
 * and counts over blocks of zones.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>
    /// Rozstawianie ozdób krainy w strefach po 64 m. Wynik zależy wyłącznie od
    /// ziarna świata i numeru strefy, więc liczy się go od nowa przy każdym wczytaniu.
    /// </summary>
    internal static class MagiaKraina4179PlaceRules
    {
        /// <summary>
        /// Zone edge in metres. Zone (zx, zz) is centred at (zx*64, zz*64), and every generator
        /// samples within about ±32 m of that centre.
        /// </summary>
        internal const double Zone       = 64.0;
        /// <summary>
        /// Cap on spots from the main generators. Most loops stop when outList.Count reaches it,
        /// and Place trims to it before Walls and Fill run. Those later steps and the other rule
        /// classes add on top, so a finished zone can hold more; MaxPerZoneAll is the bound
        /// SelfTest accepts.
        /// </summary>
        internal const int    MaxPerZone = 220;

        /// <summary>
        /// Chances are compared with one Rng.U() draw in [0,1). TryBridge returns when its first
        /// draw exceeds 0.9, so about nine zones in ten search for a bridge. Woods gates the same
        /// way with WoodChance.
        /// </summary>
        internal const double BridgeChance     = 0.9;
        internal const double WoodChance       = 0.9;
        /// <summary>
        /// RockField attempts its elongated field only when its first draw is below 0.16.
        /// </summary>
        internal const double FieldChance      = 0.16;
        /// <summary>
        /// Limit on tree and undergrowth spots Woods adds in one zone, counted across all its
        /// groves. The ring of id "11" pieces around each grove does not count toward it.
        /// </summary>
        internal const int    MaxWood          = 90;
        /// <summary>
        /// Features183 searches for an overhang slab only when a draw is below 0.22, and places at
        /// most one slab.
        /// </summary>
        internal const double LedgeChance      = 0.22;
        internal const double FloodPlantChance = 0.85;
        /// <summary>
        /// Negative cluster ids tag the spots of each fixed generator. Template clusters from
        /// Cluster get positive ids counting up from 1, so the sign tells them apart, and SelfTest
        /// picks spots out by these values.
        /// </summary>
        internal const int    OasisCluster     = -16;
        internal const int    SpireCluster     = -17;
        internal const int    LedgeCluster     = -15;
        internal const int    FloodCluster     = -18;
        internal const double GraniteShare     = 0.15;
        /// <summary>
        /// Id of the rarest rim tree in Models185, chosen only when that pick draw is 0.9 or more.
        /// </summary>
        internal const string RedCrown         = "71";
        internal const int    RimTreeCluster   = -19;
        internal const int    WetCluster       = -20;
        internal const double RimTreeChance    = 0.75;
        internal const double WetChance        = 0.7;
        internal const double WaterTreeChance  = 0.25;
        internal const double ColumnGap        = 0.35;
        /// <summary>
        /// Named object for Life's waterside logs; TreePrefix is added where it is used.
        /// </summary>
        internal const string WaterLog         = "FirTree_oldLog";
        internal const string Scree            = "Pickable_Stone";
        internal const double RuinChance       = 0.05;
        internal const double CampChance       = 0.12;
        internal const double WreckChance      = 0.08;
        internal const double LogChance        = 0.5;
        internal const double ScreeChance      = 0.45;
        /// <summary>
        /// Standing stump id placed by Flora. TreeNear treats it like a tree, and SinkOf gives it
        /// its own case.
        /// </summary>
        internal const string Snag             = "64";
        internal const double CircleChance     = 0.08;
        internal const double ArchChance       = 0.35;
        internal const int    MaxFlora         = 48;
        /// <summary>
        /// Ids with this prefix name an object directly instead of a numeric prop id. IsTree tests
        /// for the prefix, TreeName strips it, and Sid adds it to any id that does not start with a
        /// digit.
        /// </summary>
        internal const string TreePrefix       = "T:";
        /// <summary>
        /// Cluster tags for wall dressing, ledge piles on low ground near walls, rim trees above
        /// drops, and Fill pieces. Walls186 and SelfTest select spots by these values.
        /// </summary>
        internal const int    WallCluster      = -30;
        internal const int    WallLedgeCluster = -31;
        internal const int    WallRimCluster   = -32;
        internal const int    FillCluster      = -33;
        /// <summary>
        /// Per-zone caps inside Walls and Fill: steep-face pieces, ledge pieces, rim trees and fill
        /// pieces, each counted separately.
        /// </summary>
        internal const int    WallMax          = 190;
        internal const int    LedgeMax         = 24;
        internal const int    RimMax           = 10;
        internal const int    FillMax          = 70;
        /// <summary>
        /// Largest total count in one zone that SelfTest accepts, covering walls, fill and the
        /// spots added by the other rule classes.
        /// </summary>
        internal const int    MaxPerZoneAll    = 563;
        /// <summary>
        /// Spacing of Walls' 29 by 29 sample grid. 29*2.2 = 63.8 m, so the grid spans the zone.
        /// </summary>
        internal const double WallStep         = 2.2;
        /// <summary>
        /// Walls dresses a cell only when WallDeg gives a steepness from 45° to 85° inclusive.
        /// </summary>
        internal const double WallMinDeg       = 45.0;
        internal const double WallMaxDeg       = 85.0;
        /// <summary>
        /// Minimum horizontal distance between any two spots added by Walls in this zone. Spots
        /// from earlier generators are not checked.
        /// </summary>
        internal const double WallSpacing      = 1.8;
        /// <summary>
        /// Vines need at least 55°, steeper than the 45° that other wall pieces accept.
        /// </summary>
        internal const double VineMinDeg       = 55.0;
        internal const double Touch            = 0.35;
        internal const string WallFungi        = "102";
        internal const string WallVeins        = "103";
        internal const string VineCurtain      = "104";
        internal const string Liana            = "105";

        internal const double RalLakePad  = 4.0;
        internal const double RalRiverPad = 3.0;

        /// <summary>
        /// One placed object: id, horizontal position, yaw in degrees, scale, sink and alignment.
        /// Bridge marks a deck, which Seat fits with BridgeFit and DropNearRalWater never removes.
        /// Wall is nonzero only for Walls pieces, which also carry the outward normal Nx/Nz, Lean
        /// and Len that WallFit reads.
        /// </summary>
        internal sealed class Spot
        {
            internal string Id;
            internal double X, Z;
            /// <summary>
            /// Scale defaults to 1. Sink is subtracted from the seat height, multiplied by Scale in
            /// Seat except for bridges. Align multiplies the ground gradient into tilt, and 0 keeps
            /// the object upright.
            /// </summary>
            internal float  Yaw, Scale = 1f, Sink, Align;
            internal bool   Bridge;
            internal int    Cluster;
            internal float  Tilt;              // stała przechyłka w stopniach
            internal int    Wall;              // 1 skała 2 drzewko 3 huba lub żyła 4 pnącze
            internal float  Nx, Nz;            // poziomy kierunek od ściany
            internal float  Lean;              // odchylenie ozdoby od pionu
            internal float  Len;               // długość pnącza
        }

        /// <summary>
        /// Cluster template: three id pools for core, middle and small pieces, an inclusive
        /// piece-count range and a radius range in metres.
        /// </summary>
        sealed class Tpl
        {
            internal string[] Core, Mid, Small;
            internal int Min, Max;
            internal double RMin, RMax;
        }

        /// <summary>
        /// Terrain class Place chooses from mask and slope. It selects the template and the height
        /// tolerance in Cluster.
        /// </summary>
        internal enum Kind { Floor = 0, Ledge = 1, Top = 2 }

        /// <summary>
        /// Xorshift32 generator seeded from seed, zone and a salt. The same four inputs always give
        /// the same sequence, and Place's determinism rests on this.
        /// </summary>
        sealed class Rng
        {
            /// <summary>
            /// State is never zero after construction, and xorshift never turns a nonzero state
            /// into zero.
            /// </summary>
            uint s;

            internal Rng(int seed, int zx, int zz, int salt)
            {
                // Each input is multiplied by its own odd 32-bit constant and the products are
                // XORed; unchecked lets them wrap. Negative zone indices cast to uint as two's
                // complement, so zone -1 and zone 1 mix differently.
                s = unchecked((uint)seed * 2654435761u ^ (uint)zx * 2246822519u ^
                    (uint)zz * 3266489917u ^ (uint)salt * 668265263u);
                // Zero is a fixed point of xorshift: a zero state would return zero forever, so it
                // becomes 1.
                if (s == 0u)
                {
                    s = 1u;
                }

                // Two outputs are thrown away so the first U() value is not taken straight from
                // the mixed seed.
                Next();
                Next();
            }

            internal uint Next()
            {
                // Shift triple 13, 17, 5 of the standard 32-bit xorshift.
                s ^= s << 13;
                s ^= s >> 17;
                s ^= s << 5;
                return s;
            }

            internal double U()
            {
                // Keeps the low 24 bits and divides by 2^24, giving a value in [0,1) with
                // 1/16777216 resolution. 0xFFFFFF gives 0.99999994, never 1.
                return (Next() & 0xFFFFFFu) / 16777216.0;
            }

            internal int I(int n)
            {
                // Integer in [0, n) for n of 1 or more. Because U() < 1, U()*n already stays below
                // n. With n = 0 the Max(1, n) guard makes the result 0 % 1 = 0. Example: n = 3 and
                // U = 0.7 gives (int)2.1 = 2.
                return (int)(U() * n) % Math.Max(1, n);
            }

            internal string Pick(string[] a)
            {
                // Uniform element of a non-empty array. Each call uses one draw, and repeated
                // entries weight the choice.
                return a[I(a.Length)];
            }
        }

        /// <summary>
        /// Arguments are core, mid and small id lists, then min and max piece count, then min and
        /// max radius. Grove gives 12 to 20 pieces within 6 to 11 m; LedgeTpl stays small at 4 to 8
        /// pieces within 2.5 to 4.5 m.
        /// </summary>
        static readonly Tpl Grove    = T("01,16,19,14,15,20", "02,21,23,03,14,15", "55,04,18,11,02",    12, 20, 6, 11);
        static readonly Tpl Ruins    = T("39,40,41,32", "50,51,56,57,26,58", "52,53,54,58,59,55", 12, 18, 6, 10);
        static readonly Tpl Thicket  = T("22,24,25,06", "05,23,43,13,11", "11,53,55,13", 9, 15, 5, 9);
        static readonly Tpl Glow     = T("27,09,08,07,46", "04,10,42,44,09", "18,55,13,04",  8, 14, 4, 8);
        static readonly Tpl Rocks    = T("26,28,29,12,17,31", "56,12,17,29", "53,52,55",     6, 11, 4, 8);
        static readonly Tpl LedgeTpl = T("12,17,21,03,09", "02,55,04,11", "53,55,18",        4, 8, 2.5, 4.5);

        /// <summary>
        /// Repeated entries weight the pick. Oak1 fills 7 of 12 slots, so about 58% of wood trees
        /// are oaks.
        /// </summary>
        internal static readonly string[] WoodTrees = new string[] {
            "Oak1", "Oak1", "Oak1", "Oak1", "Beech1", "Oak1", "Birch1", "Oak1", "Birch2", "Birch1_aut", "Oak1", "FirTree"
        };
        internal static readonly string[] Under = new string[] {
            "Bush01", "Bush02_en", "shrub_2", "Beech_small1", "Beech_small2", "FirTree_small",
            "RaspberryBush", "Bush01", "BlueberryBush"
        };
        /// <summary>
        /// Entries are bare names; callers add TreePrefix or pass them through Sid.
        /// </summary>
        internal static readonly string[] Boulders = new string[] {
            "Rock_3", "Rock_4", "Rock_7", "Rock_7_meadows", "Rock_4_plains",
            "rock4_forest", "rock4_coast", "rock2_heath", "rock4_heath",
            "rock1_mistlands", "rock_mistlands2", "rock_mistlands1", "Rock_destructible", "rock4_forest",
            "Rock_4_plains", "rock2_heath", "Rock_7_meadows"
        };
        internal static readonly string[] Blocks = new string[] {
            "RockDolmen_1", "RockDolmen_2", "RockDolmen_3", "Rock_7", "Rock_3",
            "rock4_coast", "rock4_heath", "Rock_7_meadows", "rock_mistlands1", "Rock_4_plains"
        };
        internal static readonly string[] RimRocks = new string[] {
            "Rock_4_plains", "rock4_coast", "Rock_3", "rock2_heath", "Rock_7_meadows",
            "rock_mistlands1", "Rock_7", "rock4_heath", "rock4_forest"
        };
        /// <summary>
        /// Mixes names with the numeric id "75", which fills 3 of 8 slots. Picks go through Sid, so
        /// names gain the prefix and "75" stays as it is.
        /// </summary>
        internal static readonly string[] LedgeRocks = new string[] {
            "RockDolmen_2", "cliff_mistlands1", "cliff_mistlands2", "75",
            "RockDolmen_3", "RockDolmen_1", "75", "75"
        };
        /// <summary>
        /// Numeric ids; Sid leaves them unchanged. FloodShrubs is weighted toward "98", which fills
        /// 3 of 5 slots.
        /// </summary>
        internal static readonly string[] FloodTrees = new string[] {
            "99", "100", "101", "85", "86", "87", "88", "99", "100"
        };
        internal static readonly string[] FloodShrubs = new string[] {
            "97", "98", "97", "98", "98"
        };
        internal static readonly string[] OasisTrees = new string[] { "Oak1", "Beech1", "Oak1" };
        internal static readonly string[] GraniteRocks = new string[] { "74", "72", "74", "73", "76", "74" };
        internal static readonly string[] Junipers = new string[] { "65", "66", "67", "68" };
        internal static readonly string[] Snags185 = new string[] { "69", "70" };
        internal static readonly string[] Cones = new string[] { "89", "90", "91", "92" };
        internal static readonly string[] Slime = new string[] { "93", "94", "95", "96" };
        internal static readonly string[] WaterTrees = new string[] { "85", "86", "87", "88" };

        internal static readonly string[] RuinWalls = new string[] {
            "stone_wall_ruin", "stone_wall_ruin_2", "stone_wall_2x1_ruin", "stone_wall_1x1_ruin"
        };
        internal static readonly string[] CampProps = new string[] {
            "piece_logbench01", "prop_wood_stack", "barrell"
        };
        internal static readonly string[] BridgeWreck = new string[] {
            "wood_pole_log_4_worn", "wood_beam", "wood_pole_log_4_worn", "wood_beam"
        };

        internal static readonly string[] Riparian = new string[] {
            "Beech_small1", "Beech_small2", "Birch2", "Bush01", "Bush02_en",
            "RaspberryBush", "BlueberryBush", "Pickable_Dandelion"
        };
        internal static readonly string[] Moist = new string[] {
            "Bush01", "Bush02_en", "BlueberryBush", "Beech_small1", "Beech_small2"
        };
        internal static readonly string[] OpenFloor = new string[] {
            "Bush01", "Oak1", "shrub_2", "Beech_small1", "Bush02_en", "Oak1",
            "FirTree_small", "RaspberryBush", "Birch2"
        };
        internal static readonly string[] Dry = new string[] {
            "shrub_2", "Bush01_heath", "Pickable_Thistle"
        };
        /// <summary>
        /// Flora indexes this by (int)(pick*15) % 6 with pick below 0.4, not with Rng.I.
        /// </summary>
        internal static readonly string[] DryRocks = new string[] {
            "12", "17", "29", "02", "21", "26"
        };
        internal static readonly string[] RimFlora = new string[] {
            "FirTree", "FirTree_small", "Pinetree_01", "FirTree_small",
            "shrub_2", "Bush02_en", "CloudberryBush"
        };
        internal static readonly string[] Dead = new string[] {
            "FirTree_small_dead", "SwampTree1", "stubbe", "Pinetree_01_Stub", "FirTree_oldLog"
        };
        internal static readonly string[] Menhirs = new string[] {
            "highstone", "highstone_2", "highstone_2", "RockDolmen_2",
            "highstone", "highstone", "RockDolmen_1", "RockDolmen_2", "RockDolmen_3"
        };
        internal static readonly string[] Arches = new string[] { "60" };
        /// <summary>
        /// Split once when the class loads. Repeated entries ("55", "11", "02") weight Edges'
        /// choice.
        /// </summary>
        static readonly string[] EdgeIds =
            "02,11,13,23,05,55,53,12,17,29,03,21,18,04,55,11,02,52,63".Split(',');

        /// <summary>
        /// Valleys draws an index in [0, 6) and clamps it to the last slot, so YggaShoot_small1
        /// gets 3 chances in 6 and each other entry 1 in 6.
        /// </summary>
        internal static readonly string[] Trees = new string[] {
            "YggaShoot1", "YggaShoot2", "YggaShoot3", "YggaShoot_small1"
        };
        static readonly string[] ValleyRocks = new string[] {
            "26", "29", "12", "17", "28", "02", "21"
        };
        /// <summary>
        /// Seven ground samples per bridge end for BridgeFit. AnchorA is the inset from the deck
        /// end along its axis (0.15, 0.55, 0.95 m); AnchorW is the offset across it: three samples
        /// at -0.85, three at +0.85 and one on the centre line.
        /// </summary>
        static readonly double[] AnchorA = new double[] { 0.15, 0.55, 0.95, 0.15, 0.55, 0.95, 0.55 };
        static readonly double[] AnchorW = new double[] { -0.85, -0.85, -0.85, 0.85, 0.85, 0.85, 0 };
        /// <summary>
        /// Nine footprint samples for Seat, as fractions of the object size: the centre, four at
        /// ±0.46 on the axes and four diagonals at ±0.33.
        /// </summary>
        static readonly double[] FootU = new double[] { 0, 0.46, -0.46, 0, 0, 0.33, 0.33, -0.33, -0.33 };
        static readonly double[] FootV = new double[] { 0, 0, 0, 0.46, -0.46, 0.33, -0.33, 0.33, -0.33 };

        internal static readonly string[] WallRocks = new string[] {
            "Rock_3", "Rock_4", "Rock_7", "rock4_forest", "rock4_coast", "rock2_heath",
            "rock4_heath", "rock1_mistlands", "rock_mistlands2", "Rock_7_meadows", "74", "72", "76", "73"
        };
        /// <summary>
        /// Small wall trees. "65" and "67" appear twice, so they are drawn twice as often.
        /// </summary>
        internal static readonly string[] WallTrees = new string[] { "65", "66", "67", "68", "65", "67", "69", "70", "71" };
        internal static readonly string[] LedgePlants = new string[] { "89", "90", "91", "92", "93", "94", "95", "96", "02", "21" };
        internal static readonly string[] FillShrooms = new string[] {
            "02", "14", "15", "21", "23", "11", "13", "20", "02", "21"
        };
        /// <summary>
        /// Mixes numeric ids with "T:" names. Fill uses IsTree to choose scale, sink and alignment
        /// for each.
        /// </summary>
        internal static readonly string[] FillTrees = new string[] {
            "65", "67", "68", "T:Oak1", "T:Beech_small1", "T:FirTree_small", "T:Bush01", "T:shrub_2"
        };
        /// <summary>
        /// Extra inset distances WallFit tries in order, pushing a piece deeper into the face until
        /// FitAt succeeds.
        /// </summary>
        static readonly double[] WallInsets = new double[] { 0, 0.25, 0.50, 0.80 };

        /// <summary>
        /// Cache for NearRalWater, holding one seed's water plan at a time and guarded by
        /// s_ralLock. The int.MinValue start value and the null test together force a build on the
        /// first call.
        /// </summary>
        static readonly object s_ralLock = new object();
        static int s_ralSeed = int.MinValue;
        static MagiaKraina4184WodyRules.Plan s_ral;

        /// <summary>Miękkie ozdoby wtapiają się w teren.</summary>
        internal static float SinkOf(string id)
        {
            // Sink per id, in the units of the seat height, which Seat multiplies by Scale. Ids
            // without a case get 0.2. The Snag constant serves as a case label.
            switch (id)
            {
                case "39": case "40": case "31": return 0.7f;
                case "51": case "32": case "56": return 0.55f;
                case "41": return 0.35f;
                case "50": case "57": return 0.4f;
                case "29": case "12": case "26": case "46": case "27": case "17": case "28": return 0.45f;
                case "58": return 0.25f;
                case "59": case "44": return 0.12f;
                case "52": case "18": case "54": case "53": case "55": return 0.06f;
                case "34": case "33": case "35": return 0.12f;
                case "61": return 3.0f;
                case "60": return 1.4f;
                case "62": return 0.9f;
                case "63": return 0.6f;
                case Snag: return 0.35f;
                default: return 0.2f;
            }
        }

        /// <summary>Na ile ozdoba układa się wzdłuż pochyłego gruntu. 0 = stoi pionowo.</summary>
        internal static float AlignOf(string id)
        {
            // Seat multiplies the local ground gradient by this value to get tilt. 0.8 follows the
            // slope closely, and 0 (the default) keeps the object upright.
            switch (id)
            {
                case "52": case "53": case "54": case "55": case "18": case "59": case "44":
                    return 0.8f;
                case "12": case "17": case "26": case "29": case "56": case "57": case "58":
                    return 0.5f;
                case "39": case "40": case "41": case "50": case "51": case "46":
                    return 0.2f;
                case "63":
                    return 0.5f;
                default:
                    return 0f;
            }
        }

        /// <summary>Największy dopuszczalny uskok pod postawą, w metrach.</summary>
        internal static float MaxStepOf(string id)
        {
            // Seat rejects a spot when the ground spread under its footprint exceeds this value
            // plus a quarter of its scaled size. Example: "60" with size 4 at scale 1 tolerates 3
            // + 1 = 4 m.
            switch (id)
            {
                case "39": case "40": case "41": case "31": case "32":
                    return 0.9f;
                case "50": case "51": case "56": case "57":
                    return 0.7f;
                case "59": case "52": case "53": case "54": case "55": case "18":
                    return 0.5f;
                case "61":
                    return 9.0f;
                case "60":
                    return 3.0f;
                case "62":
                    return 1.8f;
                default:
                    return 1.3f;
            }
        }

        /// <summary>
        /// Builds a template from comma-separated id lists, as in the static template fields above.
        /// </summary>
        static Tpl T(string core, string mid, string small, int mn, int mx, double r0, double r1)
        {
            return new Tpl {
                Core = core.Split(','), Mid = mid.Split(','), Small = small.Split(','),
                Min = mn, Max = mx, RMin = r0, RMax = r1
            };
        }

        /// <summary>
        /// Terrain height at a world point, plus through mask a second value from the same sampler.
        /// Generators compare mask with thresholds; Place treats above 0.7 as Floor and 0.15 or
        /// less as Top.
        /// </summary>
        static double H(int seed, double x, double z, out double mask)
        {
            return MagiaKraina4178BiomRules.Sample(seed, x, z, out mask);
        }

        /// <summary>
        /// Central differences with a 1 m step on each axis. The result is rise over run: 0.35 is
        /// about 19°, and 0.25 is about 14°.
        /// </summary>
        static double Slope(int seed, double x, double z)
        {
            double east = MagiaKraina4178BiomRules.Height(seed, x + 1.0, z);
            double west = MagiaKraina4178BiomRules.Height(seed, x - 1.0, z);
            double north = MagiaKraina4178BiomRules.Height(seed, x, z + 1.0);
            double south = MagiaKraina4178BiomRules.Height(seed, x, z - 1.0);
            double gx = (east - west) * 0.5, gz = (north - south) * 0.5;
            return Math.Sqrt(gx * gx + gz * gz);
        }

        /// <summary>
        /// Turns a tilt limit in degrees into the gradient Slope returns. TanDeg(22) ≈ 0.404.
        /// </summary>
        static double TanDeg(double d)
        {
            return Math.Tan(d * Math.PI / 180.0);
        }

        /// <summary>
        /// Order matters. The bridge goes first because every generator tests against it.
        /// Features183 removes earlier spots inside cenote and spire circles, so it runs after the
        /// generators it clears. The trim runs before Walls and Fill, and baseCount marks the
        /// trimmed base that Fill counts for crowding.
        /// </summary>
        internal static void Place(int seed, int zx, int zz, List<Spot> outList)
        {
            // Callers reuse the same list (SelfTest does), so it is cleared first, and a zone
            // outside the region comes back empty.
            outList.Clear();
            double cx = zx * Zone, cz = zz * Zone;
            // Only the zone centre is tested. A zone whose centre lies outside yields nothing even
            // if part of it is inside; inside the region, each generator also checks Weight at its
            // own points.
            if (!MagiaKraina4178BiomRules.IsKraina(seed, cx, cz))
            {
                return;
            }

            // TryBridge adds at most one deck, so two slots are enough.
            var bridges = new List<Spot>(2);
            TryBridge(seed, zx, zz, cx, cz, bridges);
            outList.AddRange(bridges);
            var rng = new Rng(seed, zx, zz, 1);
            var centres = new List<double>(16);
            int clusterId = 0;
            // 6 by 6 grid of cluster candidates 10.67 m apart, starting 26.7 m from the centre,
            // each jittered ±3.5 m. Column 0 lands at cx-26.7±3.5 and column 5 at cx+26.65±3.5.
            for (int j = 0; j < 6; j++)
            {
                for (int i = 0; i < 6; i++)
                {
                    if (outList.Count >= MaxPerZone)
                    {
                        return;
                    }

                    double x = cx - 26.7 + i * 10.67 + (rng.U() - 0.5) * 7.0;
                    double z = cz - 26.7 + j * 10.67 + (rng.U() - 0.5) * 7.0;
                    // Three draws per cell happen before any test, so a cell rejected by terrain
                    // consumes as many draws as an accepted one, until the pick draw.
                    double roll = rng.U();
                    double mask;
                    double h = H(seed, x, z, out mask);
                    // Skips cells below height 30.5 and cells where region weight is under 0.9.
                    if (h < 30.5 || MagiaKraina4178BiomRules.Weight(seed, x, z) < 0.9)
                    {
                        continue;
                    }

                    double slope = Slope(seed, x, z);
                    Kind kind;
                    double chance;
                    // Example: mask 0.8 and slope 0.2 give Floor with chance 0.8. Mask 0.5 and
                    // slope 0.1 give Ledge with 0.55. Mask 0.1 and slope 0.25 give Top with 0.2.
                    // Mask 0.5 and slope 0.3 match no branch and are skipped.
                    if (mask > 0.7 && slope < 0.35)
                    {
                        kind = Kind.Floor;
                        chance = 0.8;
                    }
                    else if (mask > 0.15 && slope < 0.22)
                    {
                        kind = Kind.Ledge;
                        chance = 0.55;
                    }
                    else if (mask <= 0.15 && slope < 0.3)
                    {
                        kind = Kind.Top;
                        chance = 0.2;
                    }
                    else
                    {
                        continue;
                    }

                    // Roll was drawn earlier, so a failed chance does not shift later cells'
                    // draws.
                    if (roll > chance)
                    {
                        continue;
                    }

                    // Accepted cluster centres must be at least 10 m apart (100 is the squared
                    // distance). centres stores x and z as consecutive pairs.
                    bool near = false;
                    for (int k = 0; k < centres.Count; k += 2)
                    {
                        double dx = centres[k] - x, dz = centres[k + 1] - z;
                        if (dx * dx + dz * dz < 100.0)
                        {
                            near = true;
                            break;
                        }
                    }

                    if (near)
                    {
                        continue;
                    }

                    // The centre is recorded before Cluster runs, even if Cluster ends up placing
                    // no pieces.
                    centres.Add(x);
                    centres.Add(z);
                    double pick = rng.U();
                    Tpl tpl;
                    if (kind == Kind.Floor)
                    {
                        // Floor templates by cumulative pick: Grove 34%, Ruins 24%, Thicket 20%,
                        // Glow 14%, Rocks 8%.
                        tpl = pick < 0.34 ? Grove : pick < 0.58 ? Ruins : pick < 0.78 ? Thicket : pick < 0.92 ? Glow : Rocks;
                    }
                    else if (kind == Kind.Ledge)
                    {
                        tpl = pick < 0.6 ? LedgeTpl : Glow;
                    }
                    else
                    {
                        tpl = pick < 0.6 ? Rocks : Thicket;
                    }

                    // On Ledge a Glow pick is swapped for LedgeTpl, so Ledge always ends with
                    // LedgeTpl, while the pick draw is still consumed.
                    if (kind == Kind.Ledge && tpl == Glow)
                    {
                        tpl = LedgeTpl;
                    }

                    // Pre-increment gives template clusters ids 1, 2, 3, and so on, all positive.
                    Cluster(seed, rng, tpl, kind, x, z, h, ++clusterId, bridges, outList);
                }
            }

            // Each generator seeds its own Rng, so the list it gets from earlier steps affects
            // only its spacing and caps, not its draws.
            Valleys(seed, zx, zz, cx, cz, bridges, outList);
            Flora(seed, zx, zz, cx, cz, bridges, outList);
            Stones(seed, zx, zz, cx, cz, bridges, outList);
            Edges(seed, zx, zz, cx, cz, bridges, outList);
            Life(seed, zx, zz, cx, cz, bridges, outList);
            Woods(seed, zx, zz, cx, cz, bridges, outList);
            WaterPlants(seed, zx, zz, cx, cz, bridges, outList);
            RockField(seed, zx, zz, cx, cz, bridges, outList);
            Features183(seed, zx, zz, cx, cz, bridges, outList);
            Models185(seed, zx, zz, cx, cz, bridges, outList);
            // Caps the base before wall dressing, so walls and fill have room beyond MaxPerZone.
            if (outList.Count > MaxPerZone)
            {
                outList.RemoveRange(MaxPerZone, outList.Count - MaxPerZone);
            }

            // Fill counts crowding only against these first baseCount spots, not against wall
            // pieces.
            int baseCount = outList.Count;
            Walls(seed, zx, zz, cx, cz, bridges, outList);
            Fill(seed, zx, zz, cx, cz, bridges, outList, baseCount);
            MagiaKraina4198OlbrzymieRules.Place(seed, zx, zz, outList);
            MagiaKraina4187Rules.CheckTrees(seed, outList);
            MagiaKraina4189Rules.Moss(seed, zx, zz, outList);
            // Runs after the other rule classes have added their spots, so theirs are filtered
            // too. Arch runs after it and is not filtered.
            DropNearRalWater(seed, outList);
            MagiaKraina4187Rules.Arch(seed, zx, zz, outList);
        }

        /// <summary>
        /// Two to four groves, each a disk of trees and denser undergrowth around a flat open
        /// centre, plus a ring of "11" pieces just outside. Candidate centres are capped at 10
        /// tries, and placement respects MaxWood and MaxPerZone.
        /// </summary>
        static void Woods(int seed, int zx, int zz, double cx, double cz, List<Spot> bridges, List<Spot> outList)
        {
            var rng = new Rng(seed, zx, zz, 13);
            // One draw decides whether this zone gets woods at all.
            if (rng.U() > WoodChance)
            {
                return;
            }

            // Seeded with every tree already placed, so new trees keep their gap from Flora and
            // Valleys trees as well as from each other.
            var taken = new List<double>(64);
            foreach (Spot s in outList)
            {
                if (IsTree(s.Id))
                {
                    taken.Add(s.X);
                    taken.Add(s.Z);
                }
            }

            // 2 + I(3) gives 2 to 4 groves.
            int groves = 2 + rng.I(3);
            int placed = 0;
            // g counts accepted centres and advances only at the g++ below; tries counts every
            // candidate.
            for (int g = 0, tries = 0; g < groves && tries < 10 && placed < MaxWood; tries++)
            {
                double gx = cx + (rng.U() - 0.5) * 52.0;
                double gz = cz + (rng.U() - 0.5) * 52.0;
                if (MagiaKraina4178BiomRules.Weight(seed, gx, gz) < 0.9 || NearBridge(bridges, gx, gz))
                {
                    continue;
                }

                double mask;
                double h = H(seed, gx, gz, out mask);
                // A centre needs height 30.6 or more, mask 0.5 or more, slope at most 0.25 and
                // open surroundings.
                if (h < 30.6 || mask < 0.5 || Slope(seed, gx, gz) > 0.25 || !Open(seed, gx, gz, h))
                {
                    continue;
                }

                g++;
                // Radius 9 to 18 m, 5 to 11 trees, then 7 to 15 undergrowth pieces. The first
                // `trees` iterations are trees.
                double radius = 9.0 + 9.0 * rng.U();
                int trees = 5 + rng.I(7);
                int under = 7 + rng.I(9);
                for (int q = 0; q < trees + under && outList.Count < MaxPerZone && placed < MaxWood; q++)
                {
                    bool tree = q < trees;
                    double ang = rng.U() * Math.PI * 2.0;
                    // The square root spreads points evenly over the disk's area instead of
                    // bunching them at the centre. Trees fall at 0.15 to 1.0 of the radius and
                    // undergrowth at 0.3 to 1.25. Example: U = 0.25 gives sqrt 0.5, so a tree
                    // lands at 0.575 × radius.
                    double dist = (tree ? 0.15 + 0.85 * Math.Sqrt(rng.U()) : 0.3 + 0.95 * Math.Sqrt(rng.U())) * radius;
                    double x = gx + Math.Cos(ang) * dist;
                    double z = gz + Math.Sin(ang) * dist;
                    double m2;
                    double th = H(seed, x, z, out m2);
                    // Every piece stays within 3 m of the centre's height.
                    if (th < 30.4 || Math.Abs(th - h) > 3.0)
                    {
                        continue;
                    }

                    if (Slope(seed, x, z) > (tree ? 0.35 : 0.5) || NearBridge(bridges, x, z))
                    {
                        continue;
                    }

                    // Name and gap are chosen before the remaining checks, so rejected points
                    // still consume their draws.
                    string name = tree ? WoodTrees[rng.I(WoodTrees.Length)] : Under[rng.I(Under.Length)];
                    // Undergrowth is checked against the same taken list, so it also keeps 2.5 m
                    // from trees.
                    double gap = tree ? 6.0 : 2.5;
                    if (tree && !Open(seed, x, z, th))
                    {
                        continue;
                    }

                    bool near = false;
                    for (int k = 0; k < taken.Count; k += 2)
                    {
                        double dx = taken[k] - x, dz = taken[k + 1] - z;
                        if (dx * dx + dz * dz < gap * gap)
                        {
                            near = true;
                            break;
                        }
                    }

                    if (near)
                    {
                        continue;
                    }

                    taken.Add(x);
                    taken.Add(z);
                    placed++;
                    outList.Add(new Spot {
                        Id = TreePrefix + name, X = x, Z = z, Yaw = (float)(rng.U() * 360.0), Scale = 1f,
                        Sink = tree ? 0.3f : 0.1f, Align = 0f, Cluster = -11
                    });
                }

                // 3 to 7 "11" pieces at 0.8 to 1.3 of the radius. They are not checked against
                // taken and do not count toward MaxWood.
                int shrooms = 3 + rng.I(5);
                for (int k = 0; k < shrooms && outList.Count < MaxPerZone; k++)
                {
                    double ang = rng.U() * Math.PI * 2.0;
                    double dist = radius * (0.8 + 0.5 * rng.U());
                    double x = gx + Math.Cos(ang) * dist;
                    double z = gz + Math.Sin(ang) * dist;
                    double m2;
                    double sh = H(seed, x, z, out m2);
                    // Ring pieces stay within 2.5 m of the grove centre's height and tolerate
                    // slope up to 0.6.
                    if (sh < 30.3 || Math.Abs(sh - h) > 2.5 || Slope(seed, x, z) > 0.6 || NearBridge(bridges, x, z))
                    {
                        continue;
                    }

                    outList.Add(new Spot {
                        Id = "11", X = x, Z = z, Yaw = (float)(rng.U() * 360.0), Scale = (float)(0.8 + 0.5 * rng.U()),
                        Sink = SinkOf("11"), Align = AlignOf("11"), Cluster = -11
                    });
                }
            }
        }

        /// <summary>
        /// Dresses terrain features reported by the biome rules in four parts, in order: cenote
        /// clearing and dressing, spire clearing and rings, at most one overhang slab, and
        /// flood-plant groups. Clearing removes earlier spots, so this runs late in Place.
        /// </summary>
        static void Features183(int seed, int zx, int zz, double cx, double cz, List<Spot> bridges, List<Spot> outList)
        {
            var rng = new Rng(seed, zx, zz, 23);
            double ccx, ccz, cr, poolX, poolZ, poolR;
            // Search radius 60 lets a feature whose centre lies in a neighbouring zone still clear
            // spots in this one.
            if (MagiaKraina4178BiomRules.CenoteAt(seed, cx, cz, 60.0, out ccx, out ccz, out cr, out poolX, out poolZ, out poolR))
            {
                double clear = cr * 1.15 + 3.0;
                // Removes every spot already in the list within cr × 1.15 + 3 of the cenote
                // centre.
                outList.RemoveAll(o => (o.X - ccx) * (o.X - ccx) + (o.Z - ccz) * (o.Z - ccz) < clear * clear);
                // Only the zone containing the cenote centre adds rocks, the tree and plants, so
                // each cenote is dressed once even though several zones clear around it.
                if (Math.Abs(ccx - cx) <= 32.0 && Math.Abs(ccz - cz) <= 32.0)
                {
                    int rocks = 4 + rng.I(5);
                    for (int k = 0; k < rocks; k++)
                    {
                        double ang = rng.U() * Math.PI * 2.0;
                        // Rocks start just past the cleared circle, 3.5 to 9.5 m beyond cr × 1.15.
                        // Granite is pushed a further 2 m out.
                        double dist = cr * 1.15 + 3.5 + 6.0 * rng.U();
                        if (rng.U() < GraniteShare)
                        {
                            outList.Add(Granite(rng, ccx + Math.Cos(ang) * (dist + 2.0), ccz + Math.Sin(ang) * (dist + 2.0), SpireCluster));
                        }
                        else
                        {
                            outList.Add(new Spot {
                                Id = TreePrefix + RimRocks[rng.I(RimRocks.Length)],
                                X = ccx + Math.Cos(ang) * dist, Z = ccz + Math.Sin(ang) * dist,
                                Yaw = (float)(rng.U() * 360.0), Scale = (float)(0.55 + 0.75 * rng.U()), Sink = 0.3f,
                                Tilt = (float)((rng.U() - 0.5) * 10.0), Cluster = SpireCluster
                            });
                        }
                    }

                    // Points the tree from the pool toward the cenote centre and places it 0.3 ×
                    // cr out. The 0.1 floor on len avoids dividing by zero when the pool sits on
                    // the centre.
                    double dx = ccx - poolX, dz = ccz - poolZ;
                    double len = Math.Max(0.1, Math.Sqrt(dx * dx + dz * dz));
                    outList.Add(new Spot {
                        Id = TreePrefix + OasisTrees[rng.I(OasisTrees.Length)],
                        X = ccx + dx / len * cr * 0.3, Z = ccz + dz / len * cr * 0.3,
                        Yaw = (float)(rng.U() * 360.0), Scale = 1f, Sink = 0.3f, Cluster = OasisCluster
                    });
                    // 7 to 12 plants. Integer division sends the first plants/2 to the pool rim
                    // (for 7, that is 3), and the rest become undergrowth at 0.45 to 0.85 of cr.
                    int plants = 7 + rng.I(6);
                    for (int n = 0; n < plants; n++)
                    {
                        double ang = rng.U() * Math.PI * 2.0;
                        double dist = poolR + 0.6 + 2.5 * rng.U();
                        bool atWater = n < plants / 2;
                        double x = atWater ? poolX + Math.Cos(ang) * dist : ccx + Math.Cos(ang) * cr * (0.45 + 0.4 * rng.U());
                        double z = atWater ? poolZ + Math.Sin(ang) * dist : ccz + Math.Sin(ang) * cr * (0.45 + 0.4 * rng.U());
                        if (MagiaKraina4178BiomRules.Height(seed, x, z) < 30.1)
                        {
                            continue;
                        }

                        if (atWater)
                        {
                            outList.Add(new Spot {
                                Id = rng.U() < 0.7 ? "13" : "11", X = x, Z = z, Yaw = (float)(rng.U() * 360.0),
                                Scale = (float)(0.8 + 0.5 * rng.U()), Sink = SinkOf("13"), Cluster = OasisCluster
                            });
                        }
                        else
                        {
                            outList.Add(new Spot {
                                Id = TreePrefix + Under[rng.I(Under.Length)], X = x, Z = z, Yaw = (float)(rng.U() * 360.0),
                                Scale = 1f, Sink = 0.1f, Cluster = OasisCluster
                            });
                        }
                    }
                }
            }

            double s1x, s1z, s1r, s1h, s2x, s2z, s2r, s2h;
            if (MagiaKraina4178BiomRules.SpireAt(seed, cx, cz, 60.0, out s1x, out s1z, out s1r, out s1h, out s2x, out s2z, out s2r, out s2h))
            {
                // Clears within 2.2 × radius of both spires.
                outList.RemoveAll(o =>
                    (o.X - s1x) * (o.X - s1x) + (o.Z - s1z) * (o.Z - s1z) < s1r * 2.2 * (s1r * 2.2) ||
                    (o.X - s2x) * (o.X - s2x) + (o.Z - s2z) * (o.Z - s2z) < s2r * 2.2 * (s2r * 2.2));
                for (int v = 0; v < 2; v++)
                {
                    double sx = v == 0 ? s1x : s2x;
                    double sz = v == 0 ? s1z : s2z;
                    double sr = v == 0 ? s1r : s2r;
                    // As with the cenote, only the zone containing a spire adds its ring.
                    if (Math.Abs(sx - cx) > 32.0 || Math.Abs(sz - cz) > 32.0)
                    {
                        continue;
                    }

                    int n = 3 + rng.I(4);
                    for (int k = 0; k < n; k++)
                    {
                        double ang = rng.U() * Math.PI * 2.0;
                        // Ring rocks start at 2.3 × radius + 1, just outside the cleared 2.2 ×
                        // radius circle.
                        double dist = sr * 2.3 + 1.0 + 6.0 * rng.U();
                        double pick = rng.U();
                        if (pick < GraniteShare)
                        {
                            outList.Add(Granite(rng, sx + Math.Cos(ang) * dist, sz + Math.Sin(ang) * dist, SpireCluster));
                        }
                        else
                        {
                            outList.Add(new Spot {
                                Id = TreePrefix + (pick < 0.405 ? Blocks[rng.I(Blocks.Length)] : Boulders[rng.I(Boulders.Length)]),
                                X = sx + Math.Cos(ang) * dist, Z = sz + Math.Sin(ang) * dist,
                                Yaw = (float)(rng.U() * 360.0), Scale = (float)(0.5 + 0.7 * rng.U()), Sink = 0.3f,
                                Tilt = (float)((rng.U() - 0.5) * 10.0), Cluster = SpireCluster
                            });
                        }
                    }
                }
            }

            // Up to 14 candidate points on high ground, where height is 38 or more and mask at
            // most 0.45.
            if (rng.U() < LedgeChance)
            {
                for (int t = 0; t < 14; t++)
                {
                    double x = cx + (rng.U() - 0.5) * 56.0;
                    double z = cz + (rng.U() - 0.5) * 56.0;
                    if (MagiaKraina4178BiomRules.Weight(seed, x, z) < 0.95 || NearBridge(bridges, x, z))
                    {
                        continue;
                    }

                    double mask;
                    double h = H(seed, x, z, out mask);
                    if (h < 38.0 || mask > 0.45)
                    {
                        continue;
                    }

                    // Eight directions 45° apart, starting from a random angle. The first that
                    // passes gets the slab, and the outer loop then stops.
                    double baseAng = rng.U() * Math.PI * 2.0;
                    bool placed = false;
                    for (int k = 0; k < 8 && !placed; k++)
                    {
                        double ang = baseAng + k * Math.PI / 4.0;
                        double ux = Math.Cos(ang), uz = Math.Sin(ang);
                        // Accepts a direction when the ground behind is level (within 1.2 m at 5 m
                        // back and 0.8 m at 2 m back) and drops ahead, at least 4 m at 4 m and 6 m
                        // at 8 m.
                        if (Math.Abs(MagiaKraina4178BiomRules.Height(seed, x - ux * 5.0, z - uz * 5.0) - h) > 1.2 ||
                            Math.Abs(MagiaKraina4178BiomRules.Height(seed, x - ux * 2.0, z - uz * 2.0) - h) > 0.8 ||
                            MagiaKraina4178BiomRules.Height(seed, x + ux * 4.0, z + uz * 4.0) > h - 4.0 ||
                            MagiaKraina4178BiomRules.Height(seed, x + ux * 8.0, z + uz * 8.0) > h - 6.0)
                        {
                            continue;
                        }

                        // Yaw is set to the accepted direction, so the slab faces the drop.
                        string id = LedgeRocks[rng.I(LedgeRocks.Length)];
                        // Scale depends on the id: "75" 0.55 to 0.85, cliff names 0.3 to 0.5,
                        // other rocks 0.9 to 1.4.
                        float scale = id == "75" ? (float)(0.55 + 0.3 * rng.U())
                            : id.StartsWith("cliff", StringComparison.Ordinal) ? (float)(0.3 + 0.2 * rng.U())
                            : (float)(0.9 + 0.5 * rng.U());
                        outList.Add(new Spot {
                            Id = Sid(id), X = x, Z = z, Yaw = (float)(ang * 180.0 / Math.PI), Scale = scale,
                            Sink = 0f, Cluster = LedgeCluster
                        });
                        placed = true;
                    }

                    if (placed)
                    {
                        break;
                    }
                }
            }

            // The draw comes first, so it is consumed whether or not the zone centre is flooded.
            if (rng.U() < FloodPlantChance && MagiaKraina4178BiomRules.Flooded(seed, cx, cz))
            {
                // 1 to 3 groups with up to 12 tries. Each centre must be flooded and at height
                // 30.2 to 33.5.
                int groups = 1 + rng.I(3);
                for (int g = 0, tries = 0; g < groups && tries < 12 && outList.Count < MaxPerZone; tries++)
                {
                    double gx = cx + (rng.U() - 0.5) * 56.0;
                    double gz = cz + (rng.U() - 0.5) * 56.0;
                    double gh = MagiaKraina4178BiomRules.Height(seed, gx, gz);
                    // The group centre needs the same Flooded test as the zone centre.
                    if (gh < 30.2 || gh > 33.5 || !MagiaKraina4178BiomRules.Flooded(seed, gx, gz))
                    {
                        continue;
                    }

                    g++;
                    int n = 3 + rng.I(5);
                    for (int k = 0; k < n && outList.Count < MaxPerZone; k++)
                    {
                        double ang = rng.U() * Math.PI * 2.0;
                        // Piece 0 sits on the centre, piece 1 is 5 to 7 m out, and the rest are
                        // 1.5 to 5.5 m out. The first two are trees.
                        double dist = k == 0 ? 0.0 : k == 1 ? 5.0 + 2.0 * rng.U() : 1.5 + 4.0 * Math.Sqrt(rng.U());
                        double x = gx + Math.Cos(ang) * dist;
                        double z = gz + Math.Sin(ang) * dist;
                        if (MagiaKraina4178BiomRules.Height(seed, x, z) < 30.12)
                        {
                            continue;
                        }

                        // Shrubs get Align 0.6 and follow the ground; trees stay upright.
                        bool tree = k < 2;
                        outList.Add(new Spot {
                            Id = Sid(tree ? FloodTrees[rng.I(FloodTrees.Length)] : FloodShrubs[rng.I(FloodShrubs.Length)]),
                            X = x, Z = z, Yaw = (float)(rng.U() * 360.0),
                            Scale = tree ? (float)(0.8 + 0.3 * rng.U()) : (float)(0.7 + 0.5 * rng.U()),
                            Sink = tree ? 0.3f : 0.1f, Align = tree ? 0f : 0.6f, Cluster = FloodCluster
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Examples: Sid("Oak1") gives "T:Oak1", Sid("75") gives "75", and null or empty gives the
        /// prefix alone.
        /// </summary>
        internal static string Sid(string s)
        {
            if (string.IsNullOrEmpty(s) || !char.IsDigit(s[0]))
            {
                return TreePrefix + s;
            }

            return s;
        }

        /// <summary>
        /// Granite piece. Id "74" scales 0.45 to 0.8, the others 0.4 to 0.7, with tilt within ±3°.
        /// </summary>
        static Spot Granite(Rng rng, double x, double z, int cluster)
        {
            string id = GraniteRocks[rng.I(GraniteRocks.Length)];
            // The id is drawn first, so the scale draw follows it.
            float scale = id == "74" ? (float)(0.45 + 0.35 * rng.U()) : (float)(0.4 + 0.3 * rng.U());
            return new Spot {
                Id = id, X = x, Z = z, Yaw = (float)(rng.U() * 360.0), Scale = scale, Sink = 0.35f, Align = 0f,
                Tilt = (float)((rng.U() - 0.5) * 6.0), Cluster = cluster
            };
        }

        /// <summary>
        /// True when a point lies inside a cenote circle (cr × 1.2 + 3) or a spire circle (2.2 ×
        /// radius). Fill and Models185 use it to stay off features.
        /// </summary>
        static bool InFeature(int seed, double x, double z)
        {
            double ccx, ccz, cr;
            // Search radius 0 here, unlike the 60 m used by Features183.
            if (MagiaKraina4178BiomRules.CenoteAt(seed, x, z, 0.0, out ccx, out ccz, out cr, out _, out _, out _) &&
                (x - ccx) * (x - ccx) + (z - ccz) * (z - ccz) < (cr * 1.2 + 3.0) * (cr * 1.2 + 3.0))
            {
                return true;
            }

            double s1x, s1z, s1r, s2x, s2z, s2r;
            if (MagiaKraina4178BiomRules.SpireAt(seed, x, z, 0.0, out s1x, out s1z, out s1r, out _, out s2x, out s2z, out s2r, out _))
            {
                if ((x - s1x) * (x - s1x) + (z - s1z) * (z - s1z) < s1r * 2.2 * (s1r * 2.2) ||
                    (x - s2x) * (x - s2x) + (z - s2z) * (z - s2z) < s2r * 2.2 * (s2r * 2.2))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Linear scan for named trees, snags or IsModel185 models within minD. Other props do not
        /// count.
        /// </summary>
        static bool TreeNear(List<Spot> outList, double x, double z, double minD)
        {
            foreach (Spot s in outList)
            {
                if (IsTree(s.Id) || s.Id == Snag || MagiaKraina4177Rules.IsModel185(s.Id))
                {
                    double dx = s.X - x, dz = s.Z - z;
                    if (dx * dx + dz * dz < minD * minD)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Three parts, in order: rim trees on high edges, wet groups on low damp ground, and wet
        /// groups inside a cenote in this zone. All share one Rng, so each part's draws shift the
        /// parts after it.
        /// </summary>
        static void Models185(int seed, int zx, int zz, double cx, double cz, List<Spot> bridges, List<Spot> outList)
        {
            var rng = new Rng(seed, zx, zz, 29);
            // One to three rim trees with up to 14 tries.
            if (rng.U() < RimTreeChance)
            {
                int count = 1 + rng.I(3);
                for (int placed = 0, tries = 0; placed < count && tries < 14 && outList.Count < MaxPerZone; tries++)
                {
                    double x = cx + (rng.U() - 0.5) * 58.0;
                    double z = cz + (rng.U() - 0.5) * 58.0;
                    double pick = rng.U();
                    double mask;
                    // A rim tree needs full region weight, no bridge or feature nearby, height 38
                    // or more, mask at most 0.35, slope at most 0.35 and no tree within 8 m.
                    if (MagiaKraina4178BiomRules.Weight(seed, x, z) < 0.95 || NearBridge(bridges, x, z) ||
                        InFeature(seed, x, z) || H(seed, x, z, out mask) < 38.0 || mask > 0.35 ||
                        Slope(seed, x, z) > 0.35 || TreeNear(outList, x, z, 8.0))
                    {
                        continue;
                    }

                    placed++;
                    // 68% Junipers, 22% Snags185, 10% RedCrown. The pick draw was taken before the
                    // tests.
                    string id = pick < 0.68 ? Junipers[rng.I(Junipers.Length)]
                        : pick < 0.9 ? Snags185[rng.I(Snags185.Length)] : RedCrown;
                    outList.Add(new Spot {
                        Id = id, X = x, Z = z, Yaw = (float)(rng.U() * 360.0), Scale = (float)(0.8 + 0.35 * rng.U()),
                        Sink = 0.35f, Align = 0f, Cluster = RimTreeCluster
                    });
                }
            }

            // One or two wet groups on low, damp but unflooded ground.
            if (rng.U() < WetChance)
            {
                int count = 1 + rng.I(2);
                for (int placed = 0, tries = 0; placed < count && tries < 14 && outList.Count < MaxPerZone; tries++)
                {
                    double x = cx + (rng.U() - 0.5) * 58.0;
                    double z = cz + (rng.U() - 0.5) * 58.0;
                    if (MagiaKraina4178BiomRules.Weight(seed, x, z) < 0.9 || NearBridge(bridges, x, z) || InFeature(seed, x, z))
                    {
                        continue;
                    }

                    double mask;
                    double h = H(seed, x, z, out mask);
                    // Height 30.3 to 34, mask 0.6 or more, slope at most 0.4, not flooded.
                    if (h < 30.3 || h > 34.0 || mask < 0.6 || Slope(seed, x, z) > 0.4 ||
                        MagiaKraina4178BiomRules.Flooded(seed, x, z))
                    {
                        continue;
                    }

                    placed++;
                    WetGroup(seed, rng, x, z, outList);
                    // A 25% chance of one tree 6 m away, if that spot is in the same height band
                    // and has no tree within 6 m.
                    if (rng.U() < WaterTreeChance && outList.Count < MaxPerZone)
                    {
                        double ang = rng.U() * Math.PI * 2.0;
                        double tx = x + Math.Cos(ang) * 6.0;
                        double tz = z + Math.Sin(ang) * 6.0;
                        double th = MagiaKraina4178BiomRules.Height(seed, tx, tz);
                        if (th >= 30.3 && th <= 34.0 && !TreeNear(outList, tx, tz, 6.0))
                        {
                            outList.Add(new Spot {
                                Id = WaterTrees[rng.I(WaterTrees.Length)], X = tx, Z = tz, Yaw = (float)(rng.U() * 360.0),
                                Scale = (float)(0.75 + 0.3 * rng.U()), Sink = 0.3f, Cluster = WetCluster
                            });
                        }
                    }
                }
            }

            // Cenote wet groups are added only by the zone that contains the cenote centre.
            double ccx, ccz, cr, poolX, poolZ, poolR;
            if (MagiaKraina4178BiomRules.CenoteAt(seed, cx, cz, 60.0, out ccx, out ccz, out cr, out poolX, out poolZ, out poolR) &&
                Math.Abs(ccx - cx) <= 32.0 && Math.Abs(ccz - cz) <= 32.0)
            {
                // Two or three groups at 0.35 to 0.75 of cr from the centre.
                int count = 2 + rng.I(2);
                for (int placed = 0, tries = 0; placed < count && tries < 10 && outList.Count < MaxPerZone; tries++)
                {
                    double ang = rng.U() * Math.PI * 2.0;
                    double dist = cr * (0.35 + 0.4 * rng.U());
                    double x = ccx + Math.Cos(ang) * dist;
                    double z = ccz + Math.Sin(ang) * dist;
                    // Keeps groups at least 0.8 m outside the pool.
                    if ((x - poolX) * (x - poolX) + (z - poolZ) * (z - poolZ) < (poolR + 0.8) * (poolR + 0.8) ||
                        MagiaKraina4178BiomRules.Height(seed, x, z) < 30.1)
                    {
                        continue;
                    }

                    placed++;
                    WetGroup(seed, rng, x, z, outList);
                }
            }
        }

        /// <summary>
        /// A small group of either cones or slime around (x, z). The first piece sits on the
        /// centre, and points below 30.1 are dropped.
        /// </summary>
        static void WetGroup(int seed, Rng rng, double x, double z, List<Spot> outList)
        {
            // 55% cones: 2 to 4 pieces 1 to 3.5 m apart. Otherwise slime: 3 to 6 pieces within 0.4
            // to 2 m.
            bool cones = rng.U() < 0.55;
            int n = cones ? 2 + rng.I(3) : 3 + rng.I(4);
            for (int k = 0; k < n && outList.Count < MaxPerZone; k++)
            {
                double ang = rng.U() * Math.PI * 2.0;
                double dist = k == 0 ? 0.0 : cones ? 1.0 + 2.5 * rng.U() : 0.4 + 1.6 * rng.U();
                double px = x + Math.Cos(ang) * dist;
                double pz = z + Math.Sin(ang) * dist;
                if (MagiaKraina4178BiomRules.Height(seed, px, pz) < 30.1)
                {
                    continue;
                }

                string id = cones ? Cones[rng.I(Cones.Length)] : Slime[rng.I(Slime.Length)];
                outList.Add(new Spot {
                    Id = id, X = px, Z = pz, Yaw = (float)(rng.U() * 360.0),
                    Scale = cones ? (float)(0.8 + 0.5 * rng.U()) : (float)(0.8 + 0.6 * rng.U()),
                    Sink = cones ? 0.06f : 0.02f, Align = 0.6f, Cluster = WetCluster
                });
            }
        }

        /// <summary>
        /// Height for an object set on an edge. It samples ground behind the point, from the point
        /// back to half its length, and accepts only a nearly level shelf above a drop. It returns
        /// false, leaving y at 0, when either test fails.
        /// </summary>
        internal static bool LedgeY(Func<int, int, double> vertex, double x, double z, double yawDeg,
            double len, double height, double bottom, out double y)
        {
            y = 0;
            double ux = Math.Cos(yawDeg * Math.PI / 180.0), uz = Math.Sin(yawDeg * Math.PI / 180.0);
            // Half length is at least 1 m. For len 6: half 3, step 0.5, so seven samples.
            double half = Math.Max(1.0, len * 0.5);
            double lo = 1e9, hi = -1e9;
            // The small tolerance keeps the end sample t = half despite rounding as t accumulates.
            for (double t = 0; t <= half + 1e-6; t += Math.Max(0.5, half / 6.0))
            {
                double g = Ground(vertex, x - ux * t, z - uz * t);
                if (g < lo)
                {
                    lo = g;
                }

                if (g > hi)
                {
                    hi = g;
                }
            }

            // Ground behind the point may vary by at most 1.8 m.
            if (hi - lo > 1.8)
            {
                return false;
            }

            // The ground half a length ahead must be at least 3 m below the highest ground behind,
            // or this is no edge.
            if (Ground(vertex, x + ux * half, z + uz * half) > hi - 3.0)
            {
                return false;
            }

            // The object's base sits at the highest sample with 35% of its height hanging below,
            // less its bottom offset.
            y = hi - bottom - 0.35 * height;
            return true;
        }

        /// <summary>
        /// Up to four clumps of water plants on wet, flat, low ground. The search visits 8 by 8
        /// cells in a scattered order.
        /// </summary>
        static void WaterPlants(int seed, int zx, int zz, double cx, double cz, List<Spot> bridges, List<Spot> outList)
        {
            var rng = new Rng(seed, zx, zz, 17);
            // Start cell is random. The stride of 23 is coprime with 64, so without skips the 64
            // steps would visit every cell exactly once.
            int start = rng.I(64);
            for (int found = 0, step = 0; step < 64 && found < 4 && outList.Count < MaxPerZone; step++)
            {
                // Example: start 10 visits cells 10, 33, 56, 15 (79 mod 64), and so on.
                int cell = (start + step * 23) % 64;
                double x = cx - 28.0 + cell % 8 * 8.0 + (rng.U() - 0.5) * 6.0;
                double z = cz - 28.0 + cell / 8 * 8.0 + (rng.U() - 0.5) * 6.0;
                double mask;
                double h = H(seed, x, z, out mask);
                if (h < 30.1 || h > 32.0 || mask < 0.4 || Slope(seed, x, z) > 0.45 ||
                    !MagiaKraina4178BiomRules.Wet(seed, x, z) || NearBridge(bridges, x, z))
                {
                    continue;
                }

                found++;
                // After a hit, the extra 6 plus the loop increment skip six cells in visiting
                // order. A hit at step 1 with start 10 jumps to step 8, cell (10 + 184) % 64 = 2.
                step += 6;
                int n = 4 + rng.I(6);
                for (int k = 0; k < n && outList.Count < MaxPerZone; k++)
                {
                    double ang = rng.U() * Math.PI * 2.0;
                    double dist = 0.5 + 3.5 * Math.Sqrt(rng.U());
                    double px = x + Math.Cos(ang) * dist;
                    double pz = z + Math.Sin(ang) * dist;
                    double ph = MagiaKraina4178BiomRules.Height(seed, px, pz);
                    // Plants stay within 1.2 m of the clump centre's height.
                    if (ph < 30.05 || Math.Abs(ph - h) > 1.2)
                    {
                        continue;
                    }

                    double pick = rng.U();
                    // 55% "13", 25% "11", 20% named: Bush01 up to 0.9, Beech_small1 up to 0.95,
                    // Birch2 above.
                    if (pick < 0.55)
                    {
                        outList.Add(new Spot {
                            Id = "13", X = px, Z = pz, Yaw = (float)(rng.U() * 360.0), Scale = (float)(0.8 + 0.6 * rng.U()),
                            Sink = SinkOf("13"), Align = AlignOf("13"), Cluster = -12
                        });
                    }
                    else if (pick < 0.8)
                    {
                        outList.Add(new Spot {
                            Id = "11", X = px, Z = pz, Yaw = (float)(rng.U() * 360.0), Scale = (float)(0.7 + 0.5 * rng.U()),
                            Sink = SinkOf("11"), Align = AlignOf("11"), Cluster = -12
                        });
                    }
                    else
                    {
                        outList.Add(new Spot {
                            Id = TreePrefix + (pick < 0.9 ? "Bush01" : pick < 0.95 ? "Beech_small1" : "Birch2"),
                            X = px, Z = pz, Yaw = (float)(rng.U() * 360.0), Scale = 1f, Sink = 0.1f, Align = 0f, Cluster = -12
                        });
                    }
                }
            }
        }

        /// <summary>
        /// An optional elongated rock field, then up to two standalone boulders. Both share one
        /// Rng, so the field's draws shift the boulders.
        /// </summary>
        static void RockField(int seed, int zx, int zz, double cx, double cz, List<Spot> bridges, List<Spot> outList)
        {
            var rng = new Rng(seed, zx, zz, 19);
            // The whole first part runs only when its draw is below 0.16.
            if (rng.U() < FieldChance)
            {
                for (int t = 0; t < 8; t++)
                {
                    double x = cx + (rng.U() - 0.5) * 44.0;
                    double z = cz + (rng.U() - 0.5) * 44.0;
                    if (MagiaKraina4178BiomRules.Weight(seed, x, z) < 0.95 || NearBridge(bridges, x, z))
                    {
                        continue;
                    }

                    double mask;
                    double h = H(seed, x, z, out mask);
                    // A field centre needs height 30.6 or more, slope at most 0.22 and open
                    // surroundings.
                    if (h < 30.6 || Slope(seed, x, z) > 0.22 || !Open(seed, x, z, h))
                    {
                        continue;
                    }

                    double ang = rng.U() * Math.PI * 2.0;
                    double length = 14.0 + 14.0 * rng.U();
                    double width = 6.0 + 8.0 * rng.U();
                    int n = 7 + rng.I(8);
                    for (int k = 0; k < n && outList.Count < MaxPerZone; k++)
                    {
                        // Along runs from -0.3 to +0.7 of the length, so the field reaches mostly
                        // forward along ang. Across covers the width times a random narrowing
                        // factor of 0.4 to 1.
                        double along = (rng.U() - 0.3) * length;
                        double across = (rng.U() - 0.5) * width * (0.4 + 0.6 * rng.U());
                        double px = x + Math.Cos(ang) * along - Math.Sin(ang) * across;
                        double pz = z + Math.Sin(ang) * along + Math.Cos(ang) * across;
                        double ph = MagiaKraina4178BiomRules.Height(seed, px, pz);
                        if (ph < 30.4 || Math.Abs(ph - h) > 2.0 || NearBridge(bridges, px, pz))
                        {
                            continue;
                        }

                        double pick = rng.U();
                        // pick below 0.6 gives a rock, granite 15% of the time, else Blocks when
                        // pick < 0.3 and Boulders otherwise. Above 0.6: "56" up to 0.75, "63" up
                        // to 0.88, "50" up to 0.95, else "52".
                        if (pick < 0.6)
                        {
                            if (rng.U() < GraniteShare)
                            {
                                outList.Add(Granite(rng, px, pz, -13));
                            }
                            else
                            {
                                string name = pick < 0.3 ? Blocks[rng.I(Blocks.Length)] : Boulders[rng.I(Boulders.Length)];
                                outList.Add(new Spot {
                                    Id = TreePrefix + name, X = px, Z = pz, Yaw = (float)(rng.U() * 360.0),
                                    Scale = (float)(0.55 + 0.75 * rng.U()), Sink = 0.25f, Align = 0f,
                                    Tilt = (float)((rng.U() - 0.5) * 16.0), Cluster = -13
                                });
                            }
                        }
                        else
                        {
                            string id = pick < 0.75 ? "56" : pick < 0.88 ? "63" : pick < 0.95 ? "50" : "52";
                            outList.Add(new Spot {
                                Id = id, X = px, Z = pz, Yaw = (float)(rng.U() * 360.0), Scale = (float)(0.6 + 0.8 * rng.U()),
                                Sink = SinkOf(id), Align = AlignOf(id), Cluster = -13
                            });
                        }
                    }

                    // Breaks the try loop after the first centre that passes, so a zone gets at
                    // most one field.
                    break;
                }
            }

            // 0 to 2 boulders with up to 6 tries.
            int boulders = rng.I(3);
            for (int placed = 0, tries = 0; placed < boulders && tries < 6 && outList.Count < MaxPerZone; tries++)
            {
                double x = cx + (rng.U() - 0.5) * 56.0;
                double z = cz + (rng.U() - 0.5) * 56.0;
                double mask;
                if (MagiaKraina4178BiomRules.Weight(seed, x, z) < 0.9 || NearBridge(bridges, x, z) ||
                    H(seed, x, z, out mask) < 30.5 || Slope(seed, x, z) > 0.3)
                {
                    continue;
                }

                placed++;
                outList.Add(new Spot {
                    Id = TreePrefix + Boulders[rng.I(Boulders.Length)], X = x, Z = z, Yaw = (float)(rng.U() * 360.0),
                    Scale = (float)(0.6 + 0.9 * rng.U()), Sink = 0.3f, Align = 0f,
                    Tilt = (float)((rng.U() - 0.5) * 12.0), Cluster = -13
                });
            }
        }

        /// <summary>
        /// Height for an object whose underside is given by n sample points (rx, ry, rz) relative
        /// to its pivot. Only points within 0.6 of the lowest ry count as contacts. It returns
        /// false, leaving y at 0, on empty input, uneven ground, or a failed column or lean test.
        /// </summary>
        internal static bool Rest(Func<int, int, double> vertex, double px, double pz, double[] rx, double[] ry, double[] rz,
            int n, double sink, bool leaning, out double y, bool columns = false)
        {
            y = 0;
            if (n <= 0 || rx == null || ry == null || rz == null)
            {
                return false;
            }

            // First pass finds the vertical extent of the sample points.
            double minY = double.MaxValue, maxY = double.MinValue;
            for (int i = 0; i < n; i++)
            {
                if (ry[i] < minY)
                {
                    minY = ry[i];
                }

                if (ry[i] > maxY)
                {
                    maxY = ry[i];
                }
            }

            double lo = double.MaxValue, hi = double.MinValue;
            for (int i = 0; i < n; i++)
            {
                // Points more than 0.6 above the lowest point are not contacts and are skipped.
                if (ry[i] - minY > 0.6)
                {
                    continue;
                }

                // Lift is how far the pivot must sit above a contact point to put that point on
                // the ground.
                double lift = Ground(vertex, px + rx[i], pz + rz[i]) - ry[i];
                if (lift < lo)
                {
                    lo = lift;
                }

                if (lift > hi)
                {
                    hi = lift;
                }
            }

            // Contacts may disagree by at most sink + 0.15. hi < lo would mean no contact was
            // measured.
            if (hi < lo || hi - lo > sink + 0.15)
            {
                return false;
            }

            // Example: sink 0.2 and lifts 1.0 and 1.3 (spread 0.3, within 0.35) give y = 1.1. The
            // 1.3 contact is buried 0.2 and the 1.0 contact floats 0.1, never more than 0.15.
            y = hi - sink;
            // With columns set, each vertical column's lowest point may float at most 0.6 when
            // leaning, or 0.35 otherwise.
            if (columns && !Columns(vertex, px, pz, rx, ry, rz, n, y, leaning ? 0.6 : 0.35))
            {
                return false;
            }

            // For leaning objects more than 1 m tall, points within 0.3 of the top must not hang
            // more than 0.6 above the ground below them.
            if (leaning && maxY - minY > 1.0)
            {
                for (int i = 0; i < n; i++)
                {
                    if (maxY - ry[i] < 0.3 && y + ry[i] - Ground(vertex, px + rx[i], pz + rz[i]) > 0.6)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// For each point that has no lower point within 0.5 m horizontally (0.25 is the squared
        /// distance), its height above ground at pivot y must not exceed gap. Cost grows with n
        /// squared.
        /// </summary>
        internal static bool Columns(Func<int, int, double> vertex, double px, double pz, double[] rx, double[] ry, double[] rz,
            int n, double y, double gap)
        {
            for (int i = 0; i < n; i++)
            {
                double lowest = ry[i];
                for (int j = 0; j < n; j++)
                {
                    double dx = rx[j] - rx[i], dz = rz[j] - rz[i];
                    // lowest tracks the lowest point in the same column. Exact equality afterward
                    // means this point is that lowest one.
                    if (dx * dx + dz * dz < 0.25 && ry[j] < lowest)
                    {
                        lowest = ry[j];
                    }
                }

                // Ground is read at the point's own horizontal position, so each column is
                // measured where it stands.
                if (lowest == ry[i] && y + ry[i] - Ground(vertex, px + rx[i], pz + rz[i]) > gap)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Up to five optional features: ruin, camp, bridge wreck, waterside logs, talus pile.
        /// </summary>
        static void Life(int seed, int zx, int zz, double cx, double cz, List<Spot> bridges, List<Spot> outList)
        {
            var rng = new Rng(seed, zx, zz, 11);
            // All five rolls are drawn before anything is placed, so each feature's chance does
            // not depend on the draws the others use.
            double ruinRoll = rng.U();
            double campRoll = rng.U();
            double wreckRoll = rng.U();
            double logRoll = rng.U();
            double talusRoll = rng.U();
            if (ruinRoll < RuinChance)
            {
                for (int t = 0; t < 6; t++)
                {
                    if (Ruin(seed, rng, cx + (rng.U() - 0.5) * 44.0, cz + (rng.U() - 0.5) * 44.0, bridges, outList))
                    {
                        break;
                    }
                }
            }

            if (campRoll < CampChance)
            {
                for (int t = 0; t < 16; t++)
                {
                    if (Camp(seed, rng, cx + (rng.U() - 0.5) * 50.0, cz + (rng.U() - 0.5) * 50.0, bridges, outList))
                    {
                        break;
                    }
                }
            }

            // Wrecks are attempted only in zones without a bridge.
            if (wreckRoll < WreckChance && bridges.Count == 0)
            {
                for (int t = 0; t < 10; t++)
                {
                    if (Wreck(seed, rng, cx + (rng.U() - 0.5) * 50.0, cz + (rng.U() - 0.5) * 50.0, outList))
                    {
                        break;
                    }
                }
            }

            // Up to two logs, visiting a 10 by 10 grid of 6.4 m cells in a scattered order.
            if (logRoll < LogChance)
            {
                // A stride of 37 is coprime with 100, so without skips the loop would reach every
                // cell once.
                int start = rng.I(100);
                for (int placed = 0, k = 0; k < 100 && placed < 2 && outList.Count < MaxPerZone; k++)
                {
                    int cell = (start + k * 37) % 100;
                    // cell % 10 is the column and cell / 10 the row. Jitter is ±2 m.
                    double x = cx - 28.8 + cell % 10 * 6.4 + (rng.U() - 0.5) * 4.0;
                    double z = cz - 28.8 + cell / 10 * 6.4 + (rng.U() - 0.5) * 4.0;
                    double mask;
                    double h = H(seed, x, z, out mask);
                    if (h < 29.6 || h > 33.5 || mask < 0.4 || Slope(seed, x, z) > 0.5 ||
                        !MagiaKraina4178BiomRules.Wet(seed, x, z) || NearBridge(bridges, x, z))
                    {
                        continue;
                    }

                    outList.Add(new Spot {
                        Id = TreePrefix + WaterLog, X = x, Z = z, Yaw = (float)(rng.U() * 360.0),
                        Scale = (float)(0.8 + 0.3 * rng.U()), Sink = 0.15f, Align = 0.5f, Cluster = -10
                    });
                    placed++;
                    // After a log, 30 visiting steps are skipped so the second log lands on a
                    // distant cell.
                    k += 30;
                }
            }

            // The pile goes only where Talus finds ground next to a wall.
            if (talusRoll < ScreeChance)
            {
                Talus(seed, rng, cx, cz, bridges, outList);
            }
        }

        /// <summary>
        /// A roofless square ruin on high, flat, open, low-mask ground. It returns true once the
        /// site passes, even if every wall or rubble piece is later dropped for height.
        /// </summary>
        static bool Ruin(int seed, Rng rng, double x, double z, List<Spot> bridges, List<Spot> outList)
        {
            if (MagiaKraina4178BiomRules.Weight(seed, x, z) < 0.95 || NearBridge(bridges, x, z))
            {
                return false;
            }

            double mask;
            double h = H(seed, x, z, out mask);
            // Needs mask at most 0.5, height 33 or more, slope at most 0.12 and open surroundings.
            if (mask > 0.5 || h < 33.0 || Slope(seed, x, z) > 0.12 || !Open(seed, x, z, h))
            {
                return false;
            }

            // Square side 4 to 6 m, turned 0 to 90°. 2 to 4 consecutive sides get walls, starting
            // from a random side.
            double size = 4.0 + 2.0 * rng.U();
            double yaw = rng.U() * 90.0;
            double rad = yaw * Math.PI / 180.0;
            int walls = 2 + rng.I(3);
            int first = rng.I(4);
            for (int w = 0; w < walls && outList.Count < MaxPerZone; w++)
            {
                // Wraps side indices, so a start at 3 with three walls uses sides 3, 0, 1.
                int side = (first + w) % 4;
                double ang = rad + side * Math.PI / 2.0;
                double px = x + Math.Cos(ang) * size * 0.5;
                double pz = z + Math.Sin(ang) * size * 0.5;
                if (Math.Abs(MagiaKraina4178BiomRules.Height(seed, px, pz) - h) > 0.8)
                {
                    continue;
                }

                string name = RuinWalls[rng.I(RuinWalls.Length)];
                // Yaw adds 90° to the side's direction so each wall runs along its side of the
                // square.
                outList.Add(new Spot {
                    Id = TreePrefix + name, X = px, Z = pz, Yaw = (float)(yaw + side * 90.0 + 90.0), Scale = 1f,
                    Sink = 0.3f, Align = 0f, Cluster = -6
                });
            }

            // Four rubble pieces alternating "52" and "54", within 0.3 to 0.9 of the side length.
            for (int k = 0; k < 4 && outList.Count < MaxPerZone; k++)
            {
                string id = k % 2 == 0 ? "52" : "54";
                double ang = rng.U() * Math.PI * 2.0;
                double dist = size * (0.3 + 0.6 * rng.U());
                double px = x + Math.Cos(ang) * dist;
                double pz = z + Math.Sin(ang) * dist;
                if (Math.Abs(MagiaKraina4178BiomRules.Height(seed, px, pz) - h) > 1.0)
                {
                    continue;
                }

                outList.Add(new Spot {
                    Id = id, X = px, Z = pz, Yaw = (float)(rng.U() * 360.0), Scale = (float)(0.7 + 0.5 * rng.U()),
                    Sink = SinkOf(id), Align = AlignOf(id), Cluster = -6
                });
            }

            return true;
        }

        /// <summary>
        /// A fire ring with props on flat, open, enclosed ground with wet ground 6 m away in at
        /// least one axis direction.
        /// </summary>
        static bool Camp(int seed, Rng rng, double x, double z, List<Spot> bridges, List<Spot> outList)
        {
            if (MagiaKraina4178BiomRules.Weight(seed, x, z) < 0.95 || NearBridge(bridges, x, z))
            {
                return false;
            }

            double mask;
            double h = H(seed, x, z, out mask);
            if (mask < 0.6 || h < 31.0 || h > 39.0 || Slope(seed, x, z) > 0.12 || !Open(seed, x, z, h))
            {
                return false;
            }

            // Rejects the site only if all four points 6 m out are dry.
            if (!MagiaKraina4178BiomRules.Wet(seed, x + 6.0, z) && !MagiaKraina4178BiomRules.Wet(seed, x - 6.0, z) &&
                !MagiaKraina4178BiomRules.Wet(seed, x, z + 6.0) && !MagiaKraina4178BiomRules.Wet(seed, x, z - 6.0))
            {
                return false;
            }

            // Seven "53" stones on a 0.75 m circle, 360/7 ≈ 51.4° apart.
            for (int k = 0; k < 7 && outList.Count < MaxPerZone; k++)
            {
                double ang = k * Math.PI * 2.0 / 7.0;
                outList.Add(new Spot {
                    Id = "53", X = x + Math.Cos(ang) * 0.75, Z = z + Math.Sin(ang) * 0.75,
                    Yaw = (float)(rng.U() * 360.0), Scale = 0.55f, Sink = SinkOf("53"), Align = AlignOf("53"), Cluster = -7
                });
            }

            double baseAng = rng.U() * Math.PI * 2.0;
            // 1 to 3 props taken from CampProps in order: the first slot is always used, the
            // second only when props is 2 or more.
            int props = 1 + rng.I(3);
            for (int k = 0; k < props && outList.Count < MaxPerZone; k++)
            {
                // Props are spaced 2.1 rad (about 120°) around the ring. Yaw adds 90° so they face
                // around the circle.
                double ang = baseAng + k * 2.1;
                double dist = k == 0 ? 2.3 : 2.8 + rng.U();
                double px = x + Math.Cos(ang) * dist;
                double pz = z + Math.Sin(ang) * dist;
                if (Math.Abs(MagiaKraina4178BiomRules.Height(seed, px, pz) - h) > 0.5)
                {
                    continue;
                }

                outList.Add(new Spot {
                    Id = TreePrefix + CampProps[k], X = px, Z = pz, Yaw = (float)(ang * 180.0 / Math.PI + 90.0),
                    Scale = 1f, Sink = 0.05f, Align = 0f, Cluster = -7
                });
            }

            return true;
        }

        /// <summary>
        /// A pile of bridge timbers in a narrow gap. Mask must be 0.75 or more, and Narrow must
        /// find walls on both sides.
        /// </summary>
        static bool Wreck(int seed, Rng rng, double x, double z, List<Spot> outList)
        {
            if (MagiaKraina4178BiomRules.Weight(seed, x, z) < 0.95)
            {
                return false;
            }

            double mask;
            double h = H(seed, x, z, out mask);
            // Same test TryBridge uses to find a gap worth spanning.
            if (mask < 0.75 || h < 30.6 || Slope(seed, x, z) > 0.3 || !Narrow(seed, x, z, h))
            {
                return false;
            }

            int n = 3 + rng.I(3);
            for (int k = 0; k < n && outList.Count < MaxPerZone; k++)
            {
                double ang = rng.U() * Math.PI * 2.0;
                double dist = k == 0 ? 0.0 : 0.8 + 2.2 * rng.U();
                double px = x + Math.Cos(ang) * dist;
                double pz = z + Math.Sin(ang) * dist;
                if (Math.Abs(MagiaKraina4178BiomRules.Height(seed, px, pz) - h) > 1.0)
                {
                    continue;
                }

                string name = BridgeWreck[rng.I(BridgeWreck.Length)];
                // Poles tilt 38° as the first piece, or 78 to 88° otherwise, lying nearly flat.
                // Beams tilt 0 to 14°.
                float tilt = name.StartsWith("wood_pole", StringComparison.Ordinal)
                    ? (k == 0 ? 38f : (float)(78.0 + 10.0 * rng.U()))
                    : (float)(rng.U() * 14.0);
                outList.Add(new Spot {
                    Id = TreePrefix + name, X = px, Z = pz, Yaw = (float)(rng.U() * 360.0), Scale = 1f,
                    Sink = 0.08f, Align = 0f, Tilt = tilt, Cluster = -8
                });
            }

            return true;
        }

        /// <summary>
        /// The first candidate at the foot of a wall gets a pile of 5 to 9 pieces, then the method
        /// returns.
        /// </summary>
        static void Talus(int seed, Rng rng, double cx, double cz, List<Spot> bridges, List<Spot> outList)
        {
            for (int t = 0; t < 12; t++)
            {
                double x = cx + (rng.U() - 0.5) * 56.0;
                double z = cz + (rng.U() - 0.5) * 56.0;
                double mask;
                double h = H(seed, x, z, out mask);
                if (mask < 0.45 || h < 30.5 || Slope(seed, x, z) > 0.45 || !WallNear(seed, x, z, h) ||
                    NearBridge(bridges, x, z))
                {
                    continue;
                }

                int n = 5 + rng.I(5);
                for (int k = 0; k < n && outList.Count < MaxPerZone; k++)
                {
                    double ang = rng.U() * Math.PI * 2.0;
                    // A product of two uniforms biases distance toward the centre: its mean is
                    // 0.25, so the average distance is about 1.4 m.
                    double dist = 0.6 + 3.2 * rng.U() * rng.U();
                    double px = x + Math.Cos(ang) * dist;
                    double pz = z + Math.Sin(ang) * dist;
                    double ph = MagiaKraina4178BiomRules.Height(seed, px, pz);
                    if (ph < 30.3 || Math.Abs(ph - h) > 1.5)
                    {
                        continue;
                    }

                    // 25% loose Scree; otherwise "53" (pick up to 0.75) or "52".
                    double pick = rng.U();
                    if (pick < 0.25)
                    {
                        outList.Add(new Spot {
                            Id = TreePrefix + Scree, X = px, Z = pz, Yaw = (float)(rng.U() * 360.0), Scale = 1f,
                            Sink = 0.02f, Align = 0f, Cluster = -9
                        });
                    }
                    else
                    {
                        string id = pick < 0.75 ? "53" : "52";
                        outList.Add(new Spot {
                            Id = id, X = px, Z = pz, Yaw = (float)(rng.U() * 360.0), Scale = (float)(0.5 + 0.6 * rng.U()),
                            Sink = SinkOf(id), Align = AlignOf(id), Cluster = -9
                        });
                    }
                }

                return;
            }
        }

        /// <summary>
        /// Names treated as large trees in Flora. Beech names are added by prefix at the call site.
        /// </summary>
        static bool BigTree(string n)
        {
            return n == "FirTree" || n == "Pinetree_01" || n == "Oak1" || n == "Birch2" ||
                n == "SwampTree1" || n == "FirTree_small_dead";
        }

        /// <summary>
        /// One attempt at either a stone circle or an arch-type feature, with up to six candidate
        /// sites.
        /// </summary>
        static void Stones(int seed, int zx, int zz, double cx, double cz, List<Spot> bridges, List<Spot> outList)
        {
            var rng = new Rng(seed, zx, zz, 9);
            double roll = rng.U();
            double kind = rng.U();
            // Chance is doubled, giving 0.16 for circles (kind < 0.5) and 0.70 for the other type.
            if (roll > (kind < 0.5 ? CircleChance : ArchChance) * 2.0)
            {
                return;
            }

            for (int t = 0; t < 6; t++)
            {
                double x = cx + (rng.U() - 0.5) * 40.0;
                double z = cz + (rng.U() - 0.5) * 40.0;
                if (StoneAt(seed, rng, kind < 0.5, x, z, bridges, outList))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Places a stone arrangement when the site passes. A true return stops Stones' retries.
        /// </summary>
        static bool StoneAt(int seed, Rng rng, bool circle, double x, double z, List<Spot> bridges, List<Spot> outList)
        {
            // Yaw is drawn before any test, so rejected sites still consume it. It is used only by
            // the centre stone or the single "60"/"61" piece.
            double yaw = rng.U() * 360.0;
            if (MagiaKraina4178BiomRules.Weight(seed, x, z) < 0.95 || NearBridge(bridges, x, z))
            {
                return false;
            }

            double mask;
            double h = H(seed, x, z, out mask);
            if (h < 30.6)
            {
                return false;
            }

            if (circle)
            {
                // Circle radius 6 to 10 m. The centre and the points ±radius along x must all be
                // open.
                double radius = 6.0 + 4.0 * rng.U();
                if (Slope(seed, x, z) > 0.2 || !Open(seed, x, z, h) || !Open(seed, x + radius, z, h) ||
                    !Open(seed, x - radius, z, h))
                {
                    return false;
                }

                int n = 5 + rng.I(6);
                // Shape 0 is a ring with gaps, 1 a row, 2 an arc and 3 a scattered disk.
                int shape = rng.I(4);
                double baseAng = rng.U() * Math.PI * 2.0;
                for (int k = 0; k < n && outList.Count < MaxPerZone; k++)
                {
                    double sx, sz;
                    if (shape == 0)
                    {
                        // Each ring stone is skipped with 20% chance, leaving gaps.
                        if (rng.U() < 0.2)
                        {
                            continue;
                        }

                        double ang = (k + 0.35 * (rng.U() - 0.5)) * Math.PI * 2.0 / n;
                        double dist = radius * (0.75 + 0.5 * rng.U());
                        sx = x + Math.Cos(ang) * dist;
                        sz = z + Math.Sin(ang) * dist;
                    }
                    else if (shape == 1)
                    {
                        // Centres the row. For n = 5, the offsets for k = 0 to 4 are -2, -1, 0, 1,
                        // 2 times a spacing of 2.2 to 3.8 m.
                        double along = (k - (n - 1) * 0.5) * (2.2 + 1.6 * rng.U());
                        double across = (rng.U() - 0.5) * 1.6;
                        sx = x + Math.Cos(baseAng) * along - Math.Sin(baseAng) * across;
                        sz = z + Math.Sin(baseAng) * along + Math.Cos(baseAng) * across;
                    }
                    else if (shape == 2)
                    {
                        // Spreads stones over 1.3π (234°) centred on baseAng.
                        double ang = baseAng + ((double)k / Math.Max(1, n - 1) - 0.5) * Math.PI * 1.3;
                        double dist = radius * (0.85 + 0.3 * rng.U());
                        sx = x + Math.Cos(ang) * dist;
                        sz = z + Math.Sin(ang) * dist;
                    }
                    else
                    {
                        double ang = rng.U() * Math.PI * 2.0;
                        double dist = radius * Math.Sqrt(rng.U());
                        sx = x + Math.Cos(ang) * dist;
                        sz = z + Math.Sin(ang) * dist;
                    }

                    if (Math.Abs(MagiaKraina4178BiomRules.Height(seed, sx, sz) - h) > 1.2)
                    {
                        continue;
                    }

                    string name = Menhirs[rng.I(Menhirs.Length)];
                    outList.Add(new Spot {
                        Id = TreePrefix + name, X = sx, Z = sz, Yaw = (float)(rng.U() * 360.0),
                        Scale = (float)(0.6 + 0.8 * rng.U()), Sink = 0.6f, Align = 0f,
                        Tilt = (float)((rng.U() - 0.5) * 12.0), Cluster = -4
                    });
                }

                // 40% chance of one more stone on the centre, with no height check.
                if (rng.U() < 0.4)
                {
                    outList.Add(new Spot {
                        Id = TreePrefix + Menhirs[rng.I(Menhirs.Length)], X = x, Z = z, Yaw = (float)yaw,
                        Scale = (float)(0.9 + 0.5 * rng.U()), Sink = 0.6f, Align = 0f, Cluster = -4
                    });
                }

                return true;
            }

            // Arch-type sites with mask below 0.2 count as dry.
            bool dry = mask < 0.2;
            // The && binds first: a non-dry site needs mask 0.45 or more. Every site needs slope
            // at most 0.25 and open ground.
            if (!dry && mask < 0.45 || Slope(seed, x, z) > 0.25 || !Open(seed, x, z, h))
            {
                return false;
            }

            // Non-dry sites also need open ground 8 m toward +x or +z.
            if (!dry && !Open(seed, x + 8.0, z, h) && !Open(seed, x, z + 8.0, h))
            {
                return false;
            }

            double pick = rng.U();
            double scale = 0.75 + 0.35 * rng.U();
            // "60" and "61" (pick below 0.58) need open ground 10 m out in all four axis
            // directions.
            if (pick < 0.58)
            {
                if (!Open(seed, x + 10.0, z, h) || !Open(seed, x - 10.0, z, h) ||
                    !Open(seed, x, z + 10.0, h) || !Open(seed, x, z - 10.0, h))
                {
                    // Otherwise pick is remapped into [0.58, 0.824). Example: 0.3 becomes 0.706,
                    // which lands in the group branch and, being below 0.85, uses "62" for every
                    // piece.
                    pick = 0.58 + 0.42 * pick;
                }
            }

            // Without remapping: 38% "60", 20% "61", 42% a group.
            if (pick < 0.38)
            {
                outList.Add(new Spot {
                    Id = "60", X = x, Z = z, Yaw = (float)yaw, Scale = (float)scale, Sink = SinkOf("60"),
                    Align = 0f, Cluster = -5
                });
            }
            else if (pick < 0.58)
            {
                outList.Add(new Spot {
                    Id = "61", X = x, Z = z, Yaw = (float)yaw, Scale = (float)(0.55 + 0.35 * rng.U()),
                    Sink = SinkOf("61"), Align = 0f, Cluster = -5
                });
            }
            else
            {
                int n = 2 + rng.I(4);
                for (int k = 0; k < n && outList.Count < MaxPerZone; k++)
                {
                    double ang = rng.U() * Math.PI * 2.0;
                    double dist = k == 0 ? 0.0 : 5.0 + 7.0 * rng.U();
                    double px = x + Math.Cos(ang) * dist;
                    double pz = z + Math.Sin(ang) * dist;
                    if (Math.Abs(MagiaKraina4178BiomRules.Height(seed, px, pz) - h) > 2.5)
                    {
                        continue;
                    }

                    // Only the centre piece (k = 0) with pick 0.85 or more is "63"; the rest are
                    // "62".
                    string id = pick < 0.85 || k > 0 ? "62" : "63";
                    outList.Add(new Spot {
                        Id = id, X = px, Z = pz, Yaw = (float)(rng.U() * 360.0), Scale = (float)(0.6 + 0.6 * rng.U()),
                        Sink = SinkOf(id), Align = AlignOf(id), Cluster = -5
                    });
                }

                // One extra "63" 9 m out, placed without a height check.
                if (outList.Count < MaxPerZone)
                {
                    double ang = rng.U() * Math.PI * 2.0;
                    outList.Add(new Spot {
                        Id = "63", X = x + Math.Cos(ang) * 9.0, Z = z + Math.Sin(ang) * 9.0,
                        Yaw = (float)(rng.U() * 360.0), Scale = (float)(0.8 + 0.4 * rng.U()),
                        Sink = SinkOf("63"), Align = AlignOf("63"), Cluster = -5
                    });
                }
            }

            return true;
        }

        /// <summary>
        /// Counts how many of eight points 6 m away lie less than 2 m above h. Open needs 6 of 8,
        /// so at most two directions may rise 2 m or more.
        /// </summary>
        static bool Open(int seed, double x, double z, double h)
        {
            int low = 0;
            for (int k = 0; k < 8; k++)
            {
                double ang = k * Math.PI / 4.0;
                // A point lower than h also counts as low.
                if (MagiaKraina4178BiomRules.Height(seed, x + Math.Cos(ang) * 6.0, z + Math.Sin(ang) * 6.0) - h < 2.0)
                {
                    low++;
                }
            }

            return low >= 6;
        }

        /// <summary>
        /// True when any of eight points 7 m away is 6 m or more below h, i.e. the point sits on
        /// the brink of a drop.
        /// </summary>
        static bool RimEdge(int seed, double x, double z, double h)
        {
            for (int k = 0; k < 8; k++)
            {
                double ang = k * Math.PI / 4.0;
                if (h - MagiaKraina4178BiomRules.Height(seed, x + Math.Cos(ang) * 7.0, z + Math.Sin(ang) * 7.0) >= 6.0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A clumping multiplier of 0.15 plus 1.75 times SStep of fbm noise at a 40 m scale. If
        /// SStep returns 0 to 1, the factor spans 0.15 to 1.9, thinning flora in some patches and
        /// raising it in others.
        /// </summary>
        internal static double Patch(int seed, double x, double z)
        {
            return 0.15 + 1.75 * MagiaKraina4178BiomRules.SStep(0.38, 0.62,
                MagiaKraina4178BiomRules.Fbm(seed, x / 40.0, z / 40.0, 311, 2));
        }

        /// <summary>
        /// Scattered flora on a 10 by 10 grid of 6.4 m cells, capped at MaxFlora spots. The set of
        /// names depends on mask, wetness and which way the slope faces.
        /// </summary>
        static void Flora(int seed, int zx, int zz, double cx, double cz, List<Spot> bridges, List<Spot> outList)
        {
            var rng = new Rng(seed, zx, zz, 7);
            var taken = new List<double>(96);
            int count = 0;
            for (int row = 0; row < 10; row++)
            {
                for (int col = 0; col < 10; col++)
                {
                    // Checked at the top of every cell, so flora stops at 48 even if later cells
                    // would qualify.
                    if (outList.Count >= MaxPerZone || count >= MaxFlora)
                    {
                        return;
                    }

                    double x = cx - 28.8 + col * 6.4 + (rng.U() - 0.5) * 5.0;
                    double z = cz - 28.8 + row * 6.4 + (rng.U() - 0.5) * 5.0;
                    // Four draws per cell come before any test, so every cell consumes the same
                    // draws whether or not it is rejected.
                    double roll = rng.U();
                    double pick = rng.U();
                    double yaw = rng.U() * 360.0;
                    double size = rng.U();
                    // Cells in valleys (Valley > 0.5) are left to Valleys.
                    if (MagiaKraina4178BiomRules.Weight(seed, x, z) < 0.9 || MagiaKraina4178BiomRules.Valley(seed, x, z) > 0.5)
                    {
                        continue;
                    }

                    double mask;
                    double h = H(seed, x, z, out mask);
                    if (h < 30.35)
                    {
                        continue;
                    }

                    double gx = MagiaKraina4178BiomRules.Height(seed, x + 1.0, z) - MagiaKraina4178BiomRules.Height(seed, x - 1.0, z);
                    double gz = MagiaKraina4178BiomRules.Height(seed, x, z + 1.0) - MagiaKraina4178BiomRules.Height(seed, x, z - 1.0);
                    // Differences span 2 m, so halving gives the same rise over run as Slope.
                    double slope = Math.Sqrt(gx * gx + gz * gz) * 0.5;
                    if (slope > 0.75)
                    {
                        continue;
                    }

                    // +1 when ground rises toward +z, -1 when it falls, 0 below a slope of 0.12.
                    double facing = slope > 0.12 ? (gz > 0.0 ? 1.0 : -1.0) : 0.0;
                    string[] set;
                    double chance;
                    // Order of choice: wet ground with mask above 0.55 gives Riparian; mask above
                    // 0.72 gives OpenFloor or Moist by facing; mask above 0.2 gives Moist or Dry;
                    // anything lower gives RimFlora, with a higher chance on a drop edge.
                    if (mask > 0.55 && MagiaKraina4178BiomRules.Wet(seed, x, z))
                    {
                        set = Riparian;
                        chance = 0.6;
                    }
                    else if (mask > 0.72)
                    {
                        if (facing > 0.0)
                        {
                            set = OpenFloor;
                            chance = 0.3;
                        }
                        else
                        {
                            set = Moist;
                            chance = facing < 0.0 ? 0.35 : 0.25;
                        }
                    }
                    else if (mask > 0.2)
                    {
                        if (facing < 0.0)
                        {
                            set = Moist;
                            chance = 0.3;
                        }
                        else
                        {
                            set = Dry;
                            chance = 0.12;
                        }
                    }
                    else
                    {
                        set = RimFlora;
                        chance = RimEdge(seed, x, z, h) ? 0.45 : 0.22;
                    }

                    // Example: Riparian 0.6 × 1.9 = 1.14, so the cell is always placed; 0.6 × 0.15
                    // = 0.09.
                    chance *= Patch(seed, x, z);
                    if (roll > chance || NearBridge(bridges, x, z))
                    {
                        continue;
                    }

                    // 40% of Dry cells become a rock instead, with no spacing check.
                    if (set == Dry && pick < 0.4)
                    {
                        // Example: pick 0.35 gives (int)5.25 = 5, so "26".
                        string rock = DryRocks[(int)(pick * 15.0) % DryRocks.Length];
                        outList.Add(new Spot {
                            Id = rock, X = x, Z = z, Yaw = (float)yaw, Scale = (float)(0.8 + 0.5 * size),
                            Sink = SinkOf(rock), Align = AlignOf(rock), Cluster = -3
                        });
                        count++;
                        continue;
                    }

                    // Math.Min keeps the index in range; pick < 1 already keeps it below
                    // set.Length.
                    string name = set[Math.Min(set.Length - 1, (int)(pick * set.Length))];
                    // Small Dry plants (size < 0.45) and the smallest RimFlora (size < 0.1) turn
                    // dead. Those with size below 0.2 become Snag, kept 5 m (25 squared) from
                    // taken points; the rest take a Dead name by (int)(size × 97) % 5.
                    if (set == Dry && size < 0.45 || set == RimFlora && size < 0.1)
                    {
                        if (size < 0.2 && !NearBridge(bridges, x, z))
                        {
                            bool nearSnag = false;
                            for (int k = 0; k < taken.Count; k += 2)
                            {
                                double dx = taken[k] - x, dz = taken[k + 1] - z;
                                if (dx * dx + dz * dz < 25.0)
                                {
                                    nearSnag = true;
                                    break;
                                }
                            }

                            if (nearSnag)
                            {
                                continue;
                            }

                            taken.Add(x);
                            taken.Add(z);
                            count++;
                            outList.Add(new Spot {
                                Id = Snag, X = x, Z = z, Yaw = (float)yaw, Scale = (float)(0.8 + size * 2.0),
                                Sink = SinkOf(Snag), Align = 0f, Cluster = -3
                            });
                            continue;
                        }

                        // Example: size 0.3 gives (int)29.1 = 29, and 29 % 5 = 4, so
                        // FirTree_oldLog.
                        name = Dead[(int)(size * 97.0) % Dead.Length];
                    }

                    // The largest RimFlora picks (size above 0.8) become Oak1.
                    if (set == RimFlora && size > 0.8)
                    {
                        name = "Oak1";
                    }

                    // A big tree in an enclosed spot (mask above 0.55 and not Open) is swapped for
                    // a shrub of the same set.
                    bool big = BigTree(name) || name.StartsWith("Beech", StringComparison.Ordinal);
                    if (big && mask > 0.55 && !Open(seed, x, z, h))
                    {
                        name = set == Riparian ? "Bush01" : set == RimFlora ? "shrub_2" : "Bush02_en";
                        big = false;
                    }

                    // Big trees keep 6 m from every taken point, others 3 m.
                    double gap = big ? 6.0 : 3.0;
                    bool near = false;
                    for (int k = 0; k < taken.Count; k += 2)
                    {
                        double dx = taken[k] - x, dz = taken[k + 1] - z;
                        if (dx * dx + dz * dz < gap * gap)
                        {
                            near = true;
                            break;
                        }
                    }

                    if (near)
                    {
                        continue;
                    }

                    taken.Add(x);
                    taken.Add(z);
                    count++;
                    outList.Add(new Spot {
                        Id = TreePrefix + name, X = x, Z = z, Yaw = (float)yaw, Scale = 1f,
                        Sink = big ? 0.3f : 0.1f, Align = 0f, Cluster = -3
                    });
                }
            }
        }

        /// <summary>
        /// True when any of eight points 3.5 m away is at least 2.5 m higher than h.
        /// </summary>
        static bool WallNear(int seed, double x, double z, double h)
        {
            for (int k = 0; k < 8; k++)
            {
                double ang = k * Math.PI / 4.0;
                if (MagiaKraina4178BiomRules.Height(seed, x + Math.Cos(ang) * 3.5, z + Math.Sin(ang) * 3.5) - h >= 2.5)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Small pieces along the foot of walls on a 12 by 12 grid of 5.33 m cells, 55% of
        /// qualifying cells.
        /// </summary>
        static void Edges(int seed, int zx, int zz, double cx, double cz, List<Spot> bridges, List<Spot> outList)
        {
            var rng = new Rng(seed, zx, zz, 3);
            for (int row = 0; row < 12; row++)
            {
                for (int col = 0; col < 12; col++)
                {
                    if (outList.Count >= MaxPerZone)
                    {
                        return;
                    }

                    double x = cx - 29.3 + col * 5.33 + (rng.U() - 0.5) * 4.0;
                    double z = cz - 29.3 + row * 5.33 + (rng.U() - 0.5) * 4.0;
                    double roll = rng.U();
                    // Id and roll are drawn before the tests, so each cell consumes the same
                    // draws.
                    string id = rng.Pick(EdgeIds);
                    if (roll > 0.55)
                    {
                        continue;
                    }

                    double mask;
                    double h = H(seed, x, z, out mask);
                    if (mask < 0.6 || h < 30.4)
                    {
                        continue;
                    }

                    MagiaKraina4177Rules.Prop prop = FindId(id);
                    // Unknown ids are skipped. The slope limit is the prop's MaxTilt, but never
                    // below 22°.
                    if (prop == null || Slope(seed, x, z) > TanDeg(Math.Max(prop.MaxTilt, 22f)) ||
                        !WallNear(seed, x, z, h) || NearBridge(bridges, x, z))
                    {
                        continue;
                    }

                    outList.Add(new Spot {
                        Id = id, X = x, Z = z, Yaw = (float)(rng.U() * 360.0), Scale = (float)(0.75 + 0.55 * rng.U()),
                        Sink = SinkOf(id), Align = AlignOf(id), Cluster = -1
                    });
                }
            }
        }

        /// <summary>
        /// Null-safe prefix test. Any id starting "T:" counts, rocks included.
        /// </summary>
        internal static bool IsTree(string id)
        {
            return id != null && id.StartsWith(TreePrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Assumes the prefix is present; it simply drops the first TreePrefix.Length characters.
        /// </summary>
        internal static string TreeName(string id)
        {
            return id.Substring(TreePrefix.Length);
        }

        /// <summary>
        /// Valley trees on a 4 by 4 grid of 16 m cells, each with 2 to 4 rocks around it. At most
        /// four trees, kept 14 m apart (196 squared).
        /// </summary>
        static void Valleys(int seed, int zx, int zz, double cx, double cz, List<Spot> bridges, List<Spot> outList)
        {
            var rng = new Rng(seed, zx, zz, 5);
            var taken = new List<double>(8);
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    // taken holds x,z pairs, so 8 entries means four trees.
                    if (outList.Count >= MaxPerZone || taken.Count >= 8)
                    {
                        return;
                    }

                    double x = cx - 24.0 + col * 16.0 + (rng.U() - 0.5) * 10.0;
                    double z = cz - 24.0 + row * 16.0 + (rng.U() - 0.5) * 10.0;
                    double roll = rng.U();
                    // Index in [0, 6); Math.Min below folds 3 to 5 onto the last tree name.
                    int pick = rng.I(Trees.Length + 2);
                    if (roll > 0.4 || MagiaKraina4178BiomRules.Valley(seed, x, z) < 0.85)
                    {
                        continue;
                    }

                    double mask;
                    double h = H(seed, x, z, out mask);
                    if (mask < 0.5 || h < 30.6 || Slope(seed, x, z) > 0.3 || NearBridge(bridges, x, z))
                    {
                        continue;
                    }

                    bool near = false;
                    for (int k = 0; k < taken.Count; k += 2)
                    {
                        double dx = taken[k] - x, dz = taken[k + 1] - z;
                        // 196 is 14 squared.
                        if (dx * dx + dz * dz < 196.0)
                        {
                            near = true;
                            break;
                        }
                    }

                    if (near)
                    {
                        continue;
                    }

                    taken.Add(x);
                    taken.Add(z);
                    string name = Trees[Math.Min(pick, Trees.Length - 1)];
                    outList.Add(new Spot {
                        Id = TreePrefix + name, X = x, Z = z, Yaw = (float)(rng.U() * 360.0), Scale = 1f,
                        Sink = 0.3f, Align = 0f, Cluster = -2
                    });
                    // Rocks lie 4.5 to 8.5 m from the tree, within 3 m of its height, on slope up
                    // to 0.6.
                    int rocks = 2 + rng.I(3);
                    for (int k = 0; k < rocks && outList.Count < MaxPerZone; k++)
                    {
                        string id = ValleyRocks[rng.I(ValleyRocks.Length)];
                        double ang = rng.U() * Math.PI * 2.0;
                        double dist = 4.5 + 4.0 * rng.U();
                        double px = x + Math.Cos(ang) * dist;
                        double pz = z + Math.Sin(ang) * dist;
                        double m2;
                        double ph = H(seed, px, pz, out m2);
                        if (ph < 30.4 || Math.Abs(ph - h) > 3.0 || Slope(seed, px, pz) > 0.6)
                        {
                            continue;
                        }

                        outList.Add(new Spot {
                            Id = id, X = px, Z = pz, Yaw = (float)(rng.U() * 360.0), Scale = (float)(0.85 + 0.4 * rng.U()),
                            Sink = SinkOf(id), Align = AlignOf(id), Cluster = -2
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Fills one template cluster around (x, z) with core, middle and small pieces. Each piece
        /// must sit on ground within a height tolerance of hc and within its prop's tilt limit.
        /// Pieces with unknown ids or no valid spot are dropped.
        /// </summary>
        static void Cluster(int seed, Rng rng, Tpl t, Kind k, double x, double z, double hc, int id,
            List<Spot> bridges, List<Spot> outList)
        {
            // Inclusive range: Grove draws 12 + I(9), giving 12 to 20.
            int count = t.Min + rng.I(t.Max - t.Min + 1);
            double radius = t.RMin + (t.RMax - t.RMin) * rng.U();
            // Floor clusters get 1 or 2 cores, the others exactly 1.
            int cores = k == Kind.Floor ? 1 + rng.I(2) : 1;
            // 40% of the rest become middles and the remainder small. Example: count 15 with 2
            // cores gives Round(5.2) = 5 middles and 8 small; count 8 with 1 core gives Round(2.8)
            // = 3.
            int mids = (int)Math.Round((count - cores) * 0.4);
            double baseYaw = rng.U() * 360.0;
            for (int f = 0; f < count && outList.Count < MaxPerZone; f++)
            {
                string pid;
                double dist, smin, smax;
                if (f < cores)
                {
                    pid = rng.Pick(t.Core);
                    // The first core sits within 0.15 of the radius. A second core sits 0.45 to
                    // 0.65 out, and its first try uses baseYaw + 180°.
                    dist = f == 0 ? rng.U() * 0.15 * radius : 0.45 * radius + rng.U() * 0.2 * radius;
                    smin = 0.85;
                    smax = 1.2;
                }
                else if (f < cores + mids)
                {
                    pid = rng.Pick(t.Mid);
                    dist = (0.3 + 0.55 * Math.Sqrt(rng.U())) * radius;
                    smin = 0.8;
                    smax = 1.2;
                }
                else
                {
                    pid = rng.Pick(t.Small);
                    dist = (0.2 + 0.85 * Math.Sqrt(rng.U())) * radius;
                    smin = 0.7;
                    smax = 1.35;
                }

                MagiaKraina4177Rules.Prop prop = FindId(pid);
                if (prop == null)
                {
                    continue;
                }

                double px = 0, pz = 0;
                bool ok = false;
                // Cores get six tries, other pieces two. Retries scale the distance by 0.5 to 1.5
                // and pick a new random angle.
                for (int tries = 0; tries < (f < cores ? 6 : 2) && !ok; tries++)
                {
                    // Retries draw extra numbers, so pieces after a retried one use shifted draws.
                    double d = tries == 0 ? dist : dist * (0.5 + rng.U());
                    double ang = (f < cores && f == 1 && tries == 0 ? baseYaw + 180.0 : rng.U() * 360.0) * Math.PI / 180.0;
                    px = x + Math.Cos(ang) * d;
                    pz = z + Math.Sin(ang) * d;
                    double mask;
                    double ph = H(seed, px, pz, out mask);
                    if (ph < 30.3)
                    {
                        continue;
                    }

                    // Ledge clusters allow 1.2 m of height difference from the centre, the others
                    // 3.5 m.
                    if (k == Kind.Ledge && Math.Abs(ph - hc) > 1.2)
                    {
                        continue;
                    }

                    if (k != Kind.Ledge && Math.Abs(ph - hc) > 3.5)
                    {
                        continue;
                    }

                    // Same tilt limit as Edges: the prop's MaxTilt, but at least 22°.
                    if (Slope(seed, px, pz) > TanDeg(Math.Max(prop.MaxTilt, 22f)) || NearBridge(bridges, px, pz))
                    {
                        continue;
                    }

                    ok = true;
                }

                if (ok)
                {
                    outList.Add(new Spot {
                        Id = pid, X = px, Z = pz, Yaw = (float)(rng.U() * 360.0),
                        Scale = (float)(smin + (smax - smin) * rng.U()),
                        Sink = SinkOf(pid), Align = AlignOf(pid), Cluster = id
                    });
                }
            }
        }

        /// <summary>
        /// Linear search of the prop table by exact id. Returns null for unknown ids, which
        /// Cluster, Edges and SelfTest treat as invalid.
        /// </summary>
        internal static MagiaKraina4177Rules.Prop FindId(string id)
        {
            foreach (MagiaKraina4177Rules.Prop p in MagiaKraina4177Rules.Props)
            {
                if (p.Id == id)
                {
                    return p;
                }
            }

            return null;
        }

        /// <summary>
        /// Projects the point onto each bridge's axis. It is near when within half the deck length
        /// + 1.5 m along the axis and 2.5 m across. Example: for "34", |along| &lt; 5.8 and
        /// |across| &lt; 2.5.
        /// </summary>
        static bool NearBridge(List<Spot> bridges, double x, double z)
        {
            foreach (Spot b in bridges)
            {
                double half = BridgeHalf(b.Id) + 1.5;
                double x2 = Math.Cos(b.Yaw * Math.PI / 180.0), z2 = Math.Sin(b.Yaw * Math.PI / 180.0);
                double dx = x - b.X, dz = z - b.Z;
                // along and across are the offset expressed in the bridge's rotated frame.
                double along = dx * x2 + dz * z2, across = -dx * z2 + dz * x2;
                if (Math.Abs(along) < half && Math.Abs(across) < 2.5)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Half-length per deck id: "33" is 2.85, "34" is 4.3, any other id 6.35.
        /// </summary>
        internal static double BridgeHalf(string id)
        {
            return id == "33" ? 2.85 : id == "34" ? 4.3 : 6.35;
        }

        /// <summary>
        /// Searches a 6 by 6 grid of 9.6 m cells for a narrow gap with matching rims. It places the
        /// smallest deck that fits, then returns, so a zone holds at most one bridge.
        /// </summary>
        static void TryBridge(int seed, int zx, int zz, double cx, double cz, List<Spot> outList)
        {
            var rng = new Rng(seed, zx, zz, 7);
            if (rng.U() > BridgeChance)
            {
                return;
            }

            // t % 6 is the column and t / 6 the row. Jitter is ±3 m.
            for (int t = 0; t < 36; t++)
            {
                double x = cx - 24.0 + (t % 6) * 9.6 + (rng.U() - 0.5) * 6.0;
                double z = cz - 24.0 + (t / 6) * 9.6 + (rng.U() - 0.5) * 6.0;
                double h, mask;
                h = H(seed, x, z, out mask);
                // The floor point must have mask 0.5 or more, height 30.5 or more, and walls on
                // both sides.
                if (mask < 0.50 || h < 30.5 || !Narrow(seed, x, z, h))
                {
                    continue;
                }

                double bestSpan = 1e9, bestAng = 0, bestT1 = 0, bestT2 = 0, bestH1 = 0, bestH2 = 0;
                // Eight axes 22.5° apart over 180°; the opposite direction is covered by -u, so
                // all 16 directions are tried.
                for (int k = 0; k < 8; k++)
                {
                    double ang = k * Math.PI / 8.0;
                    double ux = Math.Cos(ang), uz = Math.Sin(ang);
                    double t1, h1, t2, h2;
                    if (!Rim(seed, x, z, ux, uz, h, out t1, out h1) ||
                        !Rim(seed, x, z, -ux, -uz, h, out t2, out h2))
                    {
                        continue;
                    }

                    double span = t1 + t2;
                    // Rims on both sides must be within 1 m of each other in height, and the total
                    // span at most 10.6 m. Only the shortest such span is kept.
                    if (Math.Abs(h1 - h2) > 1.0 || span > 10.6 || span >= bestSpan)
                    {
                        continue;
                    }

                    bestSpan = span;
                    bestAng = ang; bestT1 = t1; bestT2 = t2; bestH1 = h1; bestH2 = h2;
                }

                // bestSpan stays 1e9 when no axis qualified. Both rims must also stand at least 3
                // m above the floor.
                if (bestSpan > 10.6 || Math.Min(bestH1, bestH2) - h < 3.0)
                {
                    continue;
                }

                double ux2 = Math.Cos(bestAng), uz2 = Math.Sin(bestAng);
                // Point x lies t1 before one rim and t2 before the other, so the gap's midpoint is
                // (t1 - t2)/2 along u. Example: t1 = 4 and t2 = 2 give +1 m.
                double midX = x + ux2 * (bestT1 - bestT2) * 0.5;
                double midZ = z + uz2 * (bestT1 - bestT2) * 0.5;
                string chosen = null;
                double chosenX = 0, chosenZ = 0;
                // Starts at the smallest deck that covers the span (3.6 m or less: "33"; 6.4 m or
                // less: "34"; else "35") and tries longer decks when it fails.
                for (int ci = bestSpan <= 3.6 ? 0 : bestSpan <= 6.4 ? 1 : 2; ci < 3 && chosen == null; ci++)
                {
                    string ci2 = ci == 0 ? "33" : ci == 1 ? "34" : "35";
                    for (int dr = 0; dr < 5 && chosen == null; dr++)
                    {
                        // dr 0 to 4 gives offsets 0, +0.6, -0.6, +1.2 and -1.2 m along the axis.
                        double d = dr == 0 ? 0 : ((dr % 2) == 1 ? 1 : -1) * (dr < 3 ? 0.6 : 1.2);
                        double cxi = midX + ux2 * d, czi = midZ + uz2 * d;
                        double sy;
                        // Checks the fit against the continuous terrain height here; Seat checks
                        // it again later against the sampled vertex grid. The deck must not sit
                        // more than 0.8 below the lower rim.
                        if (!BridgeFit(
                                (px, pz) => MagiaKraina4178BiomRules.Height(seed, px, pz),
                                ci2, cxi, czi, ux2, uz2, out sy) ||
                            sy < Math.Min(bestH1, bestH2) - 0.8)
                        {
                            continue;
                        }

                        chosen = ci2;
                        chosenX = cxi; chosenZ = czi;
                    }
                }
                if (chosen == null)
                {
                    continue;
                }

                outList.Add(new Spot {
                    Id = chosen, X = chosenX, Z = chosenZ,
                    Yaw = (float)(bestAng * 180.0 / Math.PI), Scale = 1f,
                    Sink = SinkOf(chosen), Align = 0f, Bridge = true
                });
                // One bridge per zone.
                return;
            }
        }

        /// <summary>
        /// True when, along one of four axes (0°, 45°, 90°, 135°), the ground rises at least 3 m
        /// within 1 to 6 m on both sides.
        /// </summary>
        static bool Narrow(int seed, double x, double z, double hc)
        {
            for (int k = 0; k < 4; k++)
            {
                double ang = k * Math.PI / 4.0;
                double dx = Math.Cos(ang), dz = Math.Sin(ang);
                bool a = false, b = false;
                for (int t = 1; t <= 6 && !(a && b); t++)
                {
                    if (!a && MagiaKraina4178BiomRules.Height(seed, x + dx * t, z + dz * t) - hc >= 3)
                    {
                        a = true;
                    }

                    if (!b && MagiaKraina4178BiomRules.Height(seed, x - dx * t, z - dz * t) - hc >= 3)
                    {
                        b = true;
                    }
                }

                if (a && b)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Walks outward 0.5 to 9 m in 0.5 m steps. It returns the first point at least 3 m above
        /// hc where the rise from the previous step is under 0.15, i.e. where the wall levels off
        /// at its top. t is that distance and h its height.
        /// </summary>
        static bool Rim(int seed, double x, double z, double ux, double uz, double hc,
            out double t, out double h)
        {
            t = 0;
            h = hc;
            double last = hc;
            for (double s = 0.5; s <= 9.0; s += 0.5)
            {
                double v = MagiaKraina4178BiomRules.Height(seed, x + ux * s, z + uz * s);
                // last starts at hc, so the first step must already be both high and level to
                // count.
                if (v - hc >= 3.0 && v - last < 0.15)
                {
                    t = s;
                    h = v;
                    return true;
                }

                last = v;
            }

            return false;
        }

        /// <summary>
        /// Bilinear interpolation of heights given on integer vertices, one metre apart. Example: x
        /// = 2.25, z = 5.5 uses vertices 2 and 3 by 5 and 6 with u = 0.25 and v = 0.5.
        /// </summary>
        internal static double Ground(Func<int, int, double> vertex, double x, double z)
        {
            int vx = (int)Math.Floor(x), vz = (int)Math.Floor(z);
            double u = x - vx, v = z - vz;
            double a = vertex(vx, vz), b = vertex(vx + 1, vz);
            double c = vertex(vx, vz + 1), d = vertex(vx + 1, vz + 1);
            // Mixes along x on both rows, then along z.
            return (a * (1 - u) + b * u) * (1 - v) + (c * (1 - u) + d * u) * v;
        }

        /// <summary>Most leży na dwóch brzegach i nie zwisa; zwraca jego wysokość.</summary>
        internal static bool BridgeFit(Func<double, double, double> ground, string id,
            double mx, double mz, double ux, double uz, out double y)
        {
            // Each end is sampled at seven anchors. The spread at either end may be at most 0.7,
            // and the two ends' minima must be within 0.8 of each other. The deck sits at the
            // lower minimum. Example: ends at 35.2 to 35.6 and 35.5 to 35.8 give y = 35.2.
            y = 0;
            double half = BridgeHalf(id);
            double lowest = 1e9, same = 0;
            for (int side = 0; side < 2; side++)
            {
                double s = side == 0 ? 1.0 : -1.0;
                double mn = 1e9, mx2 = -1e9;
                for (int i = 0; i < AnchorA.Length; i++)
                {
                    // a runs 0.15, 0.55 and 0.95 m in from the deck end along the axis; s flips it
                    // to the other end.
                    double a = s * (half - AnchorA[i]);
                    double w = AnchorW[i];
                    // The across offset uses (-uz, ux), the axis turned 90°.
                    double h = ground(mx + ux * a - uz * w, mz + uz * a + ux * w);
                    if (h < mn)
                    {
                        mn = h;
                    }

                    if (h > mx2)
                    {
                        mx2 = h;
                    }
                }

                // A bumpy end is rejected before its minimum is compared.
                if (mx2 - mn > 0.7)
                {
                    return false;
                }

                // The first end's minimum is kept to compare with the second.
                if (side == 0)
                {
                    same = mn;
                }
                else if (Math.Abs(mn - same) > 0.8)
                {
                    return false;
                }

                if (mn < lowest)
                {
                    lowest = mn;
                }
            }

            // Seating on the lower end keeps the deck from resting above either bank.
            y = lowest;
            return true;
        }

        /// <summary>
        /// Resting height and ground-following tilt for a spot against the sampled vertex grid.
        /// Bridges use BridgeFit. Other spots sample nine footprint points scaled by size and Scale
        /// and rotated by yaw, are rejected when the ground is too uneven, and sit on the lowest
        /// sample.
        /// </summary>
        internal static bool Seat(Func<int, int, double> vertex, Spot s, double sizeX, double sizeZ,
            double offX, double offZ, double bottom, out double y, out double gx, out double gz)
        {
            y = 0;
            gx = 0;
            gz = 0;
            double c = Math.Cos(s.Yaw * Math.PI / 180.0), sn = Math.Sin(s.Yaw * Math.PI / 180.0);
            double scale = s.Scale;
            // A deck's sink is applied unscaled.
            if (s.Bridge)
            {
                double by;
                if (!BridgeFit((px, pz) => Ground(vertex, px, pz), s.Id, s.X, s.Z, c, sn, out by))
                {
                    return false;
                }

                y = by - s.Sink;
                return true;
            }

            double lo = 1e9, hi = -1e9;
            for (int i = 0; i < FootU.Length; i++)
            {
                // Footprint offsets are scaled by the spot's Scale, as is the size test below.
                double u = (offX + FootU[i] * sizeX) * scale;
                double v = (offZ + FootV[i] * sizeZ) * scale;
                double wx = s.X + u * c - v * sn;
                double wz = s.Z + u * sn + v * c;
                double g = Ground(vertex, wx, wz);
                if (g < lo)
                {
                    lo = g;
                }

                if (g > hi)
                {
                    hi = g;
                }
            }

            double size = Math.Max(sizeX, sizeZ) * scale;
            // Example: size 2 at scale 1 with MaxStepOf 1.3 allows a spread of 1.8 m.
            if (hi - lo > MaxStepOf(s.Id) + 0.25 * size)
            {
                return false;
            }

            // The gradient is measured over at least 0.6 m, or 0.35 of the scaled size, so large
            // objects follow broader ground shapes.
            double step = Math.Max(0.6, 0.35 * size);
            double slopeX = (Ground(vertex, s.X + step, s.Z) - Ground(vertex, s.X - step, s.Z)) / (2.0 * step);
            double slopeZ = (Ground(vertex, s.X, s.Z + step) - Ground(vertex, s.X, s.Z - step)) / (2.0 * step);
            gx = -slopeX * s.Align;
            gz = -slopeZ * s.Align;
            // Sitting on the lowest footprint point keeps every edge from floating. Negative
            // bottom offsets are ignored, and bottom and sink are scaled.
            y = lo - Math.Max(0.0, bottom) * scale - s.Sink * scale;
            return true;
        }

        /// <summary>
        /// Steepness in degrees from a 1.5 m central difference. nx/nz is the unit downhill
        /// direction, which points away from a wall face. Flat ground returns 0 with a default
        /// normal of (1, 0). Example: gradient magnitude 1 gives 45°.
        /// </summary>
        internal static double WallDeg(int seed, double x, double z, out double nx, out double nz)
        {
            double gx = (MagiaKraina4178BiomRules.Height(seed, x + 0.75, z) - MagiaKraina4178BiomRules.Height(seed, x - 0.75, z)) / 1.5;
            double gz = (MagiaKraina4178BiomRules.Height(seed, x, z + 0.75) - MagiaKraina4178BiomRules.Height(seed, x, z - 0.75)) / 1.5;
            double len = Math.Sqrt(gx * gx + gz * gz);
            if (len < 1e-6)
            {
                nx = 1.0;
                nz = 0.0;
                return 0.0;
            }

            // The negative gradient points downhill, away from the face.
            nx = -gx / len;
            nz = -gz / len;
            return Math.Atan(len) * 180.0 / Math.PI;
        }

        /// <summary>
        /// Walks uphill from (x, z) against the normal, up to 8 m, until steepness falls below 35°.
        /// The rim is set half a step back, at the last steep sample. It then walks down along the
        /// normal until slope is below 30° or 30 m is reached, and reports the drop as wallH and
        /// the horizontal distance as run.
        /// </summary>
        static bool RimAbove(int seed, double x, double z, double nx, double nz,
            out double rx, out double rz, out double wallH, out double run)
        {
            rx = x;
            rz = z;
            wallH = 0;
            run = 0;
            // Returns false when the wall is still steep 8 m above the point.
            for (double s = 0.5; s <= 8.0; s += 0.5)
            {
                double px = x - nx * s, pz = z - nz * s;
                if (WallDeg(seed, px, pz, out _, out _) >= 35.0)
                {
                    continue;
                }

                // At s = 0.5 the rim is the starting point itself.
                rx = x - nx * (s - 0.5);
                rz = z - nz * (s - 0.5);
                double top = MagiaKraina4178BiomRules.Height(seed, rx, rz);
                double low = top;
                // run ends at the first gentle sample, or at 30 m if none is found.
                for (double d = 0.5; d <= 30.0; d += 0.5)
                {
                    double qx = rx + nx * d, qz = rz + nz * d;
                    double qh = MagiaKraina4178BiomRules.Height(seed, qx, qz);
                    low = Math.Min(low, qh);
                    run = d;
                    if (WallDeg(seed, qx, qz, out _, out _) < 30.0)
                    {
                        break;
                    }
                }

                // Height from the rim to the lowest point passed on the way down.
                wallH = top - low;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Spacing for vines only: other Walls pieces (Wall != 4) from index `from` on are ignored.
        /// </summary>
        static bool VineSpaced(List<Spot> list, int from, double x, double z, double d)
        {
            for (int i = from; i < list.Count; i++)
            {
                if (list[i].Wall != 4)
                {
                    continue;
                }

                double dx = list[i].X - x, dz = list[i].Z - z;
                if (dx * dx + dz * dz < d * d)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks only spots from index `from` on, i.e. those Walls has added in this zone.
        /// </summary>
        static bool Spaced(List<Spot> list, int from, double x, double z, double d)
        {
            for (int i = from; i < list.Count; i++)
            {
                double dx = list[i].X - x, dz = list[i].Z - z;
                if (dx * dx + dz * dz < d * d)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Dresses a 29 by 29 grid of 2.2 m cells. Steep cells (45° to 85°) get vines, rocks,
        /// fungi, veins or small trees up to WallMax. Gentle cells below 24° that are not flooded
        /// get rim trees above a drop or ledge piles near a wall.
        /// </summary>
        static void Walls(int seed, int zx, int zz, double cx, double cz, List<Spot> bridges, List<Spot> outList)
        {
            var rng = new Rng(seed, zx, zz, 186);
            int start = outList.Count;
            int walls = 0, ledges = 0, rims = 0;
            // Cell centres start 32 m from the zone centre at half-step offsets, jittered ±1 m.
            const int grid = 29;
            for (int row = 0; row < grid; row++)
            {
                for (int col = 0; col < grid; col++)
                {
                    double x = cx - 32.0 + (col + 0.5) * WallStep + (rng.U() - 0.5) * 2.0;
                    double z = cz - 32.0 + (row + 0.5) * WallStep + (rng.U() - 0.5) * 2.0;
                    // roll, pick and lean are drawn for every cell before any test. Only some
                    // branches draw more.
                    double roll = rng.U();
                    double pick = rng.U();
                    double lean = rng.U();
                    // Cells with low region weight or near the bridge are skipped.
                    if (MagiaKraina4178BiomRules.Weight(seed, x, z) < 0.9 || NearBridge(bridges, x, z))
                    {
                        continue;
                    }

                    double h = MagiaKraina4178BiomRules.Height(seed, x, z);
                    if (h < 31.0)
                    {
                        continue;
                    }

                    double nx, nz;
                    double deg = WallDeg(seed, x, z, out nx, out nz);
                    // The normal from WallDeg becomes each piece's facing.
                    if (deg >= WallMinDeg && deg <= WallMaxDeg)
                    {
                        // Once the cap is reached, steep cells still consume their three draws but
                        // add nothing.
                        if (walls >= WallMax || !Spaced(outList, start, x, z, WallSpacing))
                        {
                            continue;
                        }

                        // Yaw points along the outward normal.
                        float yaw = (float)(Math.Atan2(nz, nx) * 180.0 / Math.PI);
                        double rx, rz, wallH, run;
                        // A vine needs roll below 0.42, at least 55°, a rim found above, a wall at
                        // least 4 m tall, and 3.2 m from other vines. It is placed at the rim, not
                        // at the cell.
                        if (roll < 0.42 && deg >= VineMinDeg &&
                            RimAbove(seed, x, z, nx, nz, out rx, out rz, out wallH, out run) &&
                            wallH >= 4.0 && VineSpaced(outList, start, rx, rz, 3.2))
                        {
                            // A long liana needs a wall of 8 m or more and pick below 0.45.
                            bool longVine = wallH >= 8.0 && pick < 0.45;
                            string id = longVine ? Liana : VineCurtain;
                            double len = longVine ? 9.4 : 6.0;
                            // Scale fits the vine to the wall: wallH 6 with len 6 gives 5.5/6 ≈
                            // 0.92, clamped to 0.6 to 1.3.
                            double scale = Math.Max(0.6, Math.Min(1.3, (wallH - 0.5) / len));
                            // Lean is 90° minus the wall's overall angle: a near-vertical wall
                            // (tiny run) gives almost 0, while wallH 4 over run 4 gives 45°.
                            double slopeDeg = Math.Atan2(wallH, Math.Max(0.1, run)) * 180.0 / Math.PI;
                            outList.Add(new Spot {
                                Id = id, X = rx, Z = rz, Yaw = yaw, Scale = (float)scale, Wall = 4,
                                Nx = (float)nx, Nz = (float)nz, Len = (float)len,
                                Lean = (float)Math.Max(0.0, 90.0 - slopeDeg), Cluster = WallCluster
                            });
                            walls++;
                            continue;
                        }

                        Spot w;
                        // When the vine test fails, roll below 0.52 still gives a rock (including
                        // roll < 0.42), up to 0.72 fungi, up to 0.85 veins, and the rest a small
                        // tree leaning 22° to 45°.
                        if (roll < 0.52)
                        {
                            w = new Spot { Id = Sid(WallRocks[rng.I(WallRocks.Length)]), Scale = (float)(0.35 + 0.4 * pick), Wall = 1 };
                        }
                        else if (roll < 0.72)
                        {
                            w = new Spot { Id = WallFungi, Scale = (float)(0.8 + 0.8 * pick), Wall = 3 };
                        }
                        else if (roll < 0.85)
                        {
                            w = new Spot { Id = WallVeins, Scale = (float)(1.4 + 1.2 * pick), Wall = 3 };
                        }
                        else
                        {
                            w = new Spot {
                                Id = WallTrees[rng.I(WallTrees.Length)], Scale = (float)(0.3 + 0.22 * pick), Wall = 2,
                                Lean = (float)(22.0 + 23.0 * lean)
                            };
                        }

                        // These four ids, the same as the GraniteRocks entries, are scaled down
                        // further to 45%.
                        if (w.Id == "74" || w.Id == "72" || w.Id == "76" || w.Id == "73")
                        {
                            w.Scale *= 0.45f;
                        }

                        if (w.Wall == 3)
                        {
                            // Fungi and veins lean by the wall's deviation from vertical: a 60°
                            // wall gives 30°.
                            w.Lean = (float)(90.0 - deg);
                        }

                        w.X = x;
                        w.Z = z;
                        w.Yaw = yaw;
                        w.Nx = (float)nx;
                        w.Nz = (float)nz;
                        w.Cluster = WallCluster;
                        outList.Add(w);
                        walls++;
                    }
                    else if (deg < 24.0 && !MagiaKraina4178BiomRules.Flooded(seed, x, z))
                    {
                        // Finds the steepest drop among eight points 4 m away and its direction.
                        double drop = 0, dx = 0, dz = 0;
                        for (int k = 0; k < 8; k++)
                        {
                            double ang = k * Math.PI / 4.0;
                            double d = h - MagiaKraina4178BiomRules.Height(seed, x + Math.Cos(ang) * 4.0, z + Math.Sin(ang) * 4.0);
                            if (d > drop)
                            {
                                drop = d;
                                dx = Math.Cos(ang);
                                dz = Math.Sin(ang);
                            }
                        }

                        // A drop of 4 m or more counts as a rim; smaller drops fall to the ledge
                        // branch only if they have a wall nearby.
                        if (drop >= 4.0)
                        {
                            if (rims < RimMax && pick < 0.5 && Spaced(outList, start, x, z, 6.0) && !TreeNear(outList, x, z, 5.0))
                            {
                                // The lean draw is reused as the pick: below 0.62 gives a juniper,
                                // otherwise "T:Oak1". The tree is set 1.2 m back from the edge.
                                string id = lean < 0.62 ? Junipers[rng.I(Junipers.Length)] : "T:Oak1";
                                outList.Add(new Spot {
                                    Id = id, X = x - dx * 1.2, Z = z - dz * 1.2, Yaw = (float)(rng.U() * 360.0),
                                    Scale = (float)(id == "T:Oak1" ? 0.8 + 0.3 * roll : 0.5 + 0.35 * roll),
                                    Sink = 0.35f, Cluster = WallRimCluster
                                });
                                rims++;
                            }
                        }
                        else if (ledges < LedgeMax && pick < 0.55 && WallNear(seed, x, z, h) && Spaced(outList, start, x, z, 2.5))
                        {
                            // 2 to 4 pieces within 0.6 to 2 m, each within 0.8 m of the cell's
                            // height.
                            int n = 2 + rng.I(3);
                            for (int k = 0; k < n && ledges < LedgeMax; k++)
                            {
                                double ang = rng.U() * Math.PI * 2.0;
                                double dist = 0.6 + 1.4 * rng.U();
                                double px = x + Math.Cos(ang) * dist;
                                double pz = z + Math.Sin(ang) * dist;
                                if (Math.Abs(MagiaKraina4178BiomRules.Height(seed, px, pz) - h) > 0.8)
                                {
                                    continue;
                                }

                                // The first piece is always a boulder; later ones are boulders 40%
                                // of the time, else LedgePlants.
                                string id = k == 0 || rng.U() < 0.4 ? Sid(Boulders[rng.I(Boulders.Length)]) : LedgePlants[rng.I(LedgePlants.Length)];
                                // Boulders carry the "T:" prefix from Sid, so they take the tree
                                // branch: scale 0.35 to 0.7, sink 0.3, Align 0.6.
                                bool tree = IsTree(id);
                                outList.Add(new Spot {
                                    Id = id, X = px, Z = pz, Yaw = (float)(rng.U() * 360.0),
                                    Scale = (float)(tree ? 0.35 + 0.35 * rng.U() : 0.7 + 0.5 * rng.U()),
                                    Sink = tree ? 0.3f : SinkOf(id), Align = tree ? 0.6f : AlignOf(id),
                                    Cluster = WallLedgeCluster
                                });
                                ledges++;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds small plants and trees to sheltered pockets: narrow gaps, wall feet, or enclosed
        /// low ground. It works on an 8 by 8 grid of 8 m cells and stops at FillMax.
        /// </summary>
        static void Fill(int seed, int zx, int zz, double cx, double cz,
            List<Spot> bridges, List<Spot> outList, int baseCount)
        {
            var rng = new Rng(seed, zx, zz, 187);
            int n = 0;
            for (int j = 0; j < 8; j++)
            {
                for (int i = 0; i < 8; i++)
                {
                    // n counts only Fill's own pieces.
                    if (n >= FillMax)
                    {
                        return;
                    }

                    double x = cx - 28.0 + i * 8.0 + (rng.U() - 0.5) * 3.0;
                    double z = cz - 28.0 + j * 8.0 + (rng.U() - 0.5) * 3.0;
                    double r = rng.U();

                    // Full region weight, clear of the bridge, not flooded, not inside a cenote or
                    // spire circle.
                    if (MagiaKraina4178BiomRules.Weight(seed, x, z) < 0.95 ||
                        NearBridge(bridges, x, z) ||
                        MagiaKraina4178BiomRules.Flooded(seed, x, z) ||
                        InFeature(seed, x, z))
                    {
                        continue;
                    }

                    double h, mask;
                    h = H(seed, x, z, out mask);
                    if (h < 30.4 || Slope(seed, x, z) > 0.45)
                    {
                        continue;
                    }

                    // A narrow gap counts only where mask is above 0.6. An enclosed pocket needs
                    // mask above 0.75 and ground that fails Open.
                    bool narrow = mask > 0.60 && Narrow(seed, x, z, h);
                    bool wallPocket = WallNear(seed, x, z, h);
                    bool treePocket = mask > 0.75 && !Open(seed, x, z, h);
                    if (!narrow && !wallPocket && !treePocket)
                    {
                        continue;
                    }

                    // Keep chance is 0.95 in narrow gaps, 0.8 at wall feet, 0.6 in enclosed
                    // pockets. The first matching kind decides.
                    double keep = narrow ? 0.95 : wallPocket ? 0.8 : 0.6;
                    if (r > keep)
                    {
                        continue;
                    }

                    int nearid = 0;
                    // Crowding counts only the base spots before Walls. Three or more within 4 m
                    // (16 squared) skip the cell.
                    for (int o = 0; o < baseCount && o < outList.Count; o++)
                    {
                        double ex = outList[o].X - x, ez = outList[o].Z - z;
                        if (ex * ex + ez * ez < 16.0)
                        {
                            nearid++;
                        }
                    }

                    if (nearid >= 3)
                    {
                        continue;
                    }

                    // Narrow gaps get 2 to 5 pieces, others 2 to 4.
                    int m = 2 + rng.I(narrow ? 4 : 3);
                    for (int k = 0; k < m && n < FillMax; k++)
                    {
                        double a = rng.U() * Math.PI * 2.0;
                        double reach = 0.8 + 2.6 * rng.U();
                        double x2 = x + Math.Cos(a) * reach;
                        double z2 = z + Math.Sin(a) * reach;
                        if (Math.Abs(MagiaKraina4178BiomRules.Height(seed, x2, z2) - h) > 0.8 || Slope(seed, x2, z2) > 0.5)
                        {
                            continue;
                        }

                        // Only the last piece of a cell may be a tree, with 60% chance, and it
                        // needs no tree within 4 m.
                        bool tree = k == m - 1 && rng.U() < 0.6;
                        string id = tree ? FillTrees[rng.I(FillTrees.Length)] : FillShrooms[rng.I(FillShrooms.Length)];
                        if (tree && TreeNear(outList, x2, z2, 4.0))
                        {
                            continue;
                        }

                        float scale = (float)(tree
                            ? (IsTree(id) ? 0.7 + 0.4 * rng.U() : 0.45 + 0.3 * rng.U())
                            : 0.75 + 0.5 * rng.U());
                        // Named ids get sink 0.2, ids flagged by IsModel185 get 0.35, the rest
                        // take SinkOf. Only the rest follow the slope.
                        bool model = MagiaKraina4177Rules.IsModel185(id);
                        outList.Add(new Spot {
                            Id = id, X = x2, Z = z2, Yaw = (float)(rng.U() * 360.0), Scale = scale,
                            Sink = IsTree(id) ? 0.2f : model ? 0.35f : SinkOf(id),
                            Align = IsTree(id) || model ? 0f : AlignOf(id),
                            Cluster = FillCluster
                        });
                        n++;
                    }
                }
            }
        }

        // Odległość do jezior i rzek krainy; rzeka sprawdzana po odcinkach, nie po wierzchołkach.
        internal static bool NearRalWater(int seed, double x, double z)
        {
            // The lock guards the cached plan. It is rebuilt only when a different seed is asked
            // for, so calls alternating between two seeds rebuild every time.
            MagiaKraina4184WodyRules.Plan plan;
            lock (s_ralLock)
            {
                if (s_ralSeed != seed || s_ral == null)
                {
                    s_ral = MagiaKraina4184WodyRules.Build(seed);
                    s_ralSeed = seed;
                }

                // Read into a local so the checks below use one plan even if another thread
                // replaces the cache.
                plan = s_ral;
            }

            if (plan == null)
            {
                return false;
            }

            foreach (MagiaKraina4184WodyRules.Lake lake in plan.Lakes)
            {
                // Every lake uses the same 20.2 m radius around its point.
                double r = 20.2;
                double dx = x - lake.X, dz = z - lake.Z;
                if (dx * dx + dz * dz < r * r)
                {
                    return true;
                }
            }

            // Rivers are polylines checked segment by segment, with a 5.5 m band on each side.
            double pad = 5.5;
            foreach (MagiaKraina4184WodyRules.River river in plan.Rivers)
            {
                for (int k = 0; k + 1 < river.X.Count; k++)
                {
                    double ax = river.X[k], az = river.Z[k];
                    double bx = river.X[k + 1], bz = river.Z[k + 1];
                    // A cheap bounding-box rejection before the exact segment distance.
                    if (x < Math.Min(ax, bx) - pad || x > Math.Max(ax, bx) + pad ||
                        z < Math.Min(az, bz) - pad || z > Math.Max(az, bz) + pad)
                    {
                        continue;
                    }

                    double vx = bx - ax, vz = bz - az;
                    double len2 = vx * vx + vz * vz;
                    // Projects the point onto the segment and clamps to its ends. A zero-length
                    // segment measures to its start. Example: segment (0,0) to (10,0) and point
                    // (4,3) give u = 0.4, closest point (4,0), distance 3, which is within 5.5.
                    double u = len2 > 1e-9 ? ((x - ax) * vx + (z - az) * vz) / len2 : 0.0;
                    u = Math.Max(0.0, Math.Min(1.0, u));
                    double dx = ax + vx * u - x, dz = az + vz * u - z;
                    if (dx * dx + dz * dz < pad * pad)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Ozdoby zbyt blisko wody krainy wypadają; mosty zostają.
        /// </summary>
        static void DropNearRalWater(int seed, List<Spot> outList)
        {
            // An empty list returns before the water plan is looked up.
            if (outList.Count == 0)
            {
                return;
            }
            // Walking backward lets RemoveAt shift only entries already checked. Each remaining
            // spot costs one NearRalWater call.
            for (int i = outList.Count - 1; i >= 0; i--)
            {
                if (!outList[i].Bridge && NearRalWater(seed, outList[i].X, outList[i].Z))
                {
                    outList.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Marches along the normal from 3 m inside to 6 m outside in 0.1 m steps and returns the
        /// first offset where the ground falls below height y, the face's position at that height.
        /// Returns 99 when none is found.
        /// </summary>
        internal static double SurfD(Func<int, int, double> vertex, double px, double pz, double nx, double nz, double y)
        {
            for (double d = -3.0; d <= 6.0; d += 0.1)
            {
                if (Ground(vertex, px + nx * d, pz + nz * d) < y)
                {
                    return d;
                }
            }

            return 99.0;
        }

        /// <summary>
        /// Fits a Walls piece against the sampled vertex grid. The model's sample points are (rx,
        /// ry, rz), and (ax, ay, az) is the direction WallFit follows along the piece. The pivot is
        /// returned through px, py and pz. Vines are traced down the face; other pieces try inset
        /// depths through FitAt.
        /// </summary>
        internal static bool WallFit(Func<int, int, double> vertex, Spot s,
            double[] rx, double[] ry, double[] rz, int n,
            double ax, double ay, double az,
            out double px, out double py, out double pz)
        {
            double nx = s.Nx, nz = s.Nz;
            px = s.X; pz = s.Z;
            py = 0;
            if (n <= 0 || rx == null)
            {
                return false;
            }

            // Uses the scale as it was on entry, even after the vine shortening below.
            double scale = s.Scale;
            // A point passes when the ground under it reaches its height (within 0.02) or the
            // ground 0.35 m into the face does.
            Func<double, double, double, bool> clear = (x, yy, z) =>
                Ground(vertex, x, z) >= yy - 0.02 ||
                Ground(vertex, x - nx * 0.35, z - nz * 0.35) >= yy;

            // Vines hang from the ground at the rim, 0.1 plus the sink below it.
            if (s.Wall == 4)
            {
                double baseG = Ground(vertex, px, pz);
                py = baseG - 0.1 - s.Sink;
                double len = s.Len * scale;
                // outward and down split the direction (ax, ay, az) into its part away from the
                // face and its vertical part, so the vine's path is traced by t.
                double outward = -(ax * nx + az * nz);
                double down = ay;
                int reached = 0;
                for (int j = 1; j <= 5; j++)
                {
                    double t = len * j / 5.0;
                    double yy = py - down * t;
                    double off = outward * t;
                    // At each fifth of the length, the vine's distance from the face must stay
                    // between -1.1 and +1.2 m. The first miss stops the trace.
                    double gap = SurfD(vertex, px, pz, nx, nz, yy) - off;
                    if (gap > 1.2 || gap < -1.1)
                    {
                        break;
                    }

                    reached = j;
                }

                // Fewer than three of five segments on the face rejects the vine.
                if (reached < 3)
                {
                    return false;
                }

                // With 3 or 4 segments reached, the spot's own Scale shrinks to that fraction; the
                // caller sees the shortened vine.
                if (reached < 5)
                {
                    s.Scale = (float)(s.Scale * reached / 5.0);
                }

                // Points near the top (above -0.3 × scale) and lying less than 0.2 m outward must
                // be backed by ground.
                for (int i = 0; i < n; i++)
                {
                    if (ry[i] > -0.3 * scale && !clear(px + rx[i], py + ry[i], pz + rz[i]) &&
                        rx[i] * nx + rz[i] * nz < 0.2)
                    {
                        return false;
                    }
                }

                return true;
            }

            // Inset into the face: trees 0.45 m, veins 0.04, other Wall 3 pieces 0.1, rocks 0.
            // Trees try once; the others go deeper through WallInsets until one fits.
            double inset = s.Wall == 2 ? 0.45 : s.Wall == 3 ? (s.Id == WallVeins ? 0.04 : 0.1) : 0.0;
            if (s.Wall == 2)
            {
                return FitAt(vertex, s, rx, ry, rz, n, ax, ay, az, inset, out px, out py, out pz);
            }

            // The first depth that fits wins, so pieces sit as close to the surface as they can.
            foreach (double t in WallInsets)
            {
                if (FitAt(vertex, s, rx, ry, rz, n, ax, ay, az, inset + t, out px, out py, out pz))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// One fitting attempt at inset ins. The pivot moves ins into the face, and its height
        /// starts from the ground at the spot's own position.
        /// </summary>
        static bool FitAt(Func<int, int, double> vertex, Spot s,
            double[] rx, double[] ry, double[] rz, int n,
            double ax, double ay, double az, double ins,
            out double px, out double py, out double pz)
        {
            double nx = s.Nx, nz = s.Nz;
            double scale = s.Scale;
            px = s.X; pz = s.Z;

            Func<double, double, double, bool> clear = (x, yy, z) =>
                Ground(vertex, x, z) >= yy - 0.02 ||
                Ground(vertex, x - nx * 0.35, z - nz * 0.35) >= yy;

            // Ground is read before the inset, at the spot's position.
            double baseG = Ground(vertex, px, pz);
            px -= nx * ins; pz -= nz * ins;
            // Trees start 0.35 below the surface.
            py = baseG - (s.Wall == 2 ? 0.35 : 0.0);

            // A tree must be rooted, with ground at the inset point at least 0.15 above its base,
            // and its tip 1.2 along the axis must be clear of the ground.
            if (s.Wall == 2)
            {
                if (Ground(vertex, px, pz) < py + 0.15)
                {
                    return false;
                }
                // The tip is taken 1.2 along (ax, ay, az).
                double tx = px + ax * 1.2, ty = py + ay * 1.2, tz = pz + az * 1.2;
                return Ground(vertex, tx, tz) < ty;
            }

            double mnx = 0, mnz = 0;
            // Rocks are centred on the mean of their sample points horizontally, and lowered so
            // 35% of their height sits below the pivot level.
            if (s.Wall == 1)
            {
                double mnY = double.MaxValue, mxY = double.MinValue;
                for (int i = 0; i < n; i++)
                {
                    mnx += rx[i]; mnz += rz[i];
                    mnY = Math.Min(mnY, ry[i]); mxY = Math.Max(mxY, ry[i]);
                }
                mnx /= n; mnz /= n;
                px -= mnx; pz -= mnz;
                // Example: points from -0.5 to 1.5 give py -= -0.5 + 0.7, lowering the pivot by
                // 0.2.
                py -= mnY + 0.35 * (mxY - mnY);
            }

            // hits counts the points that were actually tested. A fit with none is rejected.
            int hits = 0;
            for (int i = 0; i < n; i++)
            {
                double z = rx[i] * nx + rz[i] * nz;
                double cz = s.Wall == 1 ? z - (mnx * nx + mnz * nz) : z;
                // Fungi and veins ignore points more than 0.15 × scale outward from the face.
                if (cz > 0.15 * scale && s.Wall == 3)
                {
                    continue;
                }
                // Rocks ignore the outward half, measured from their centroid.
                if (s.Wall == 1 && cz > 0)
                {
                    continue;
                }
                hits++;
                if (!clear(px + rx[i], py + ry[i], pz + rz[i]))
                {
                    return false;
                }
            }
            // Every tested point was backed, and at least one was tested.
            return hits > 0;
        }

        /// <summary>
        /// Self-check for wall dressing, run from SelfTest. why gets a message on failure. It
        /// checks the id pools, the wall model flags and WallFit on synthetic faces, then scans
        /// zones with a fixed seed and judges how many wall pieces, kinds and fill pieces appear.
        /// </summary>
        static bool Walls186(out string why)
        {
            why = "";
            // No pool may contain ids starting with "RockFinger" or equal to "RockThumb".
            foreach (string[] set in new string[][] {
                Blocks, RimRocks, LedgeRocks, Menhirs, WallRocks
            })
            {
                foreach (string id in set)
                {
                    if (id.StartsWith("RockFinger", StringComparison.Ordinal) || id == "RockThumb")
                    {
                        why = "cienka płetwa skalna " + id; return false;
                    }
                }
            }

            // "wood_beam_26" may not appear in BridgeWreck.
            if (Array.IndexOf(BridgeWreck, "wood_beam_26") >= 0)
            {
                why = "skośna belka"; return false;
            }

            // Each wall model must be a known prop with one LOD and two-sided rendering.
            foreach (string id in new string[] { WallFungi, WallVeins, VineCurtain, Liana })
            {
                MagiaKraina4177Rules.Prop p = FindId(id);
                if (p == null || p.Lods != 1 || !p.TwoSided)
                {
                    why = "model ściany " + id; return false;
                }
            }

            // A 20 m vertical step: height 20 for x at or below 0, 0 beyond, so the face has
            // normal +x.
            Func<int, int, double> wallVertex = (x, z) => x <= 0 ? 20.0 : 0.0;
            var test = new Spot {
                Id = WallFungi, X = 0.3, Z = 0, Nx = 1, Nz = 0, Scale = 1, Wall = 3
            };
            double[] dx2 = { 0, 0, 0, 0, 0.38, 0.38, 0.38, 0.38 };
            double[] dz2 = { 0, 0, 1.7, 1.7, 0, 0, 1.7, 1.7 };
            double[] dy2 = { -1, 1, -1, 1, -1, 1, -1, 1 };
            // Height -5.67x for x < 0 and 0 beyond. tan 80° ≈ 5.67, so this is an 80° face.
            Func<int, int, double> slope = (x, z) => Math.Max(0.0, -x * 5.67);
            test.X = -1.0;
            double fx, fy, fz;
            // A fungus at x = -1 on the 80° face must fit.
            if (!WallFit(slope, test, dx2, dz2, dy2, 8, 0, 1, 0, out fx, out fy, out fz))
            {
                why = "huba na ścianie 80° nie przylega"; return false;
            }

            // The same points moved 2 m outward must fail.
            double[] dxo = { 0, 0, 0, 0, 0.38, 0.38, 0.38, 0.38 };
            for (int i = 0; i < 8; i++)
            {
                dxo[i] += 2.0;
            }

            // A passing fit here would mean the test accepts pieces standing off the face.
            if (WallFit(slope, test, dxo, dz2, dy2, 8, 0, 1, 0, out fx, out fy, out fz))
            {
                why = "huba odsunięta od ściany przeszła"; return false;
            }

            // A 6 m vine at the top of the vertical step must fit.
            var liana = new Spot {
                Id = VineCurtain, X = -0.2, Z = 0, Nx = 1, Nz = 0, Scale = 1,
                Wall = 4, Len = 6f
            };
            double[] dx4 = { -0.9, -0.9, 1.3, 1.3, -0.9, -0.9, 1.3, 1.3 };
            double[] dy4 = { 0.1, 0.1, 0.1, 0.1, -6.0, -6.0, -6.0, -6.0 };
            double[] dz4 = { -1.6, 1.6, -1.6, 1.6, -1.6, 1.6, -1.6, 1.6 };
            // Must succeed on the vertical step.
            if (!WallFit(wallVertex, liana, dx4, dy4, dz4, 8, 0, 1, 0, out fx, out fy, out fz))
            {
                why = "pnącza na pionowej ścianie"; return false;
            }

            // With flat ground (height 0 everywhere) the same vine must fail.
            if (WallFit((x, z) => 0.0, liana, dx4, dy4, dz4, 8, 0, 1, 0, out fx, out fy, out fz))
            {
                why = "pnącza bez ściany przeszły"; return false;
            }

            // A small wall tree, with its axis tilted 30° from vertical (0.5, 0.866), must fit the
            // vertical step.
            var tree = new Spot {
                Id = "65", X = 0, Z = 0, Nx = 1, Nz = 0, Scale = 0.4f,
                Wall = 2, Lean = 30f
            };
            if (!WallFit(wallVertex, tree, dx2, dz2, dy2, 8, 0.5, 0.866, 0, out fx, out fy, out fz))
            {
                why = "drzewko w ścianie"; return false;
            }

            var a = new List<Spot>();
            int wallZones = 0, wallSpots = 0;
            int fillCount = 0, fillOpen = 0;
            var wallKinds = new HashSet<int>();
            // zx 126 to 143 and zz -6 to 5: 18 × 12 = 216 zones.
            for (int zx = 126; zx < 144; zx++)
            {
                for (int zz = -6; zz < 6; zz++)
                {
                    Place(20261127, zx, zz, a);
                    int n = 0;
                    foreach (Spot d in a)
                    {
                        if (d.Cluster == WallCluster)
                        {
                            n++;
                            wallKinds.Add(d.Wall);
                        }

                        if (d.Cluster == FillCluster)
                        {
                            fillCount++;
                            double mask;
                            double h = H(20261127, d.X, d.Z, out mask);
                            if (mask < 0.30 && !WallNear(20261127, d.X, d.Z, h))
                            {
                                fillOpen++;
                            }
                        }
                    }

                    if (n > 0)
                    {
                        wallZones++;
                        wallSpots += n;
                    }
                }
            }

            int kinds = wallKinds.Count;
            // Needs at least 10 zones with walls and an average of 8 wall pieces in those zones.
            if (wallZones < 10 || wallSpots < wallZones * 8)
            {
                why = "ściany za puste (" + wallSpots + " w " + wallZones + " strefach)";
                return false;
            }

            // All four Wall kinds (rock, tree, fungus or vein, vine) must appear.
            if (kinds < 4)
            {
                why = "na ścianach tylko " + kinds + " rodzaje";
                return false;
            }

            if (fillCount == 0)
            {
                why = "brak wypełnienia osłoniętych miejsc"; return false;
            }

            // More than one in five fill pieces on open ground (mask below 0.3 and no wall nearby)
            // fails.
            if (fillOpen * 5 > fillCount)
            {
                why = "wypełnienie na otwartych miejscach " + fillOpen + "/" + fillCount; return false;
            }

            return true;
        }

        /// <summary>
        /// Checks that Place is deterministic, leaves zone (0,0) empty, produces counts in range
        /// over a block of zones, places a bridge somewhere, and uses only known props with the
        /// expected flags. It then runs Walls186 and the other rule classes' self-tests. Any
        /// exception is caught and reported in why.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            why = "";
            // Runs every check in one try so an exception in any rule class comes back as a
            // message instead of propagating.
            try
            {
                var a = new List<Spot>();
                var b = new List<Spot>();
                // Two separate lists for the same zone. Positions are compared exactly, since
                // generation must be bit-for-bit repeatable.
                Place(20261127, 135, 3, a);
                Place(20261127, 135, 3, b);
                // A count mismatch alone already shows nondeterminism.
                if (a.Count != b.Count)
                {
                    why = "niedeterministycznie"; return false;
                }

                for (int i = 0; i < a.Count; i++)
                {
                    if (a[i].Id != b[i].Id || a[i].X != b[i].X || a[i].Z != b[i].Z)
                    {
                        why = "niedeterministycznie"; return false;
                    }
                }

                // Reuses a; Place clears it. Zone (0,0) must lie outside the region.
                Place(20261127, 0, 0, a);
                if (a.Count != 0)
                {
                    why = "ozdoby poza krainą"; return false;
                }

                long sum = 0;
                int zones = 0, most = 0, bridges = 0, trees = 0, ledge = 0;
                // Same 216-zone block as Walls186. Zones whose centre lies outside the region are
                // not counted.
                for (int zx = 126; zx < 144; zx++)
                {
                    for (int zz = -6; zz < 6; zz++)
                    {
                        Place(20261127, zx, zz, a);
                        // Place runs first, so the list is refreshed even for skipped zones.
                        if (!MagiaKraina4178BiomRules.IsKraina(20261127, zx * Zone, zz * Zone))
                        {
                            continue;
                        }

                        zones++;

                        // ozdoby ścian i wypełnienia liczą się osobno
                        int buchty = 0;
                        foreach (Spot d in a)
                        {
                            // Counts every spot except clusters -30 to -33 (walls and fill) and
                            // cluster -40.
                            if ((d.Cluster <= -34 || d.Cluster >= -29) && d.Cluster != -40)
                            {
                                buchty++;
                            }
                        }

                        sum += buchty;
                        // The maximum uses the full count, walls and fill included, to compare
                        // with MaxPerZoneAll.
                        if (a.Count > most)
                        {
                            most = a.Count;
                        }

                        foreach (Spot d in a)
                        {
                            // Clusters -6 to -10 are the ruin, camp, wreck, talus and log pieces
                            // from Life.
                            if (d.Cluster <= -6 && d.Cluster >= -10)
                            {
                                ledge++;
                            }

                            if (d.Bridge)
                            {
                                bridges++;
                            }

                            // Named ids pass; every other id must exist in the prop table.
                            if (IsTree(d.Id))
                            {
                                trees++;
                            }
                            else if (FindId(d.Id) == null)
                            {
                                why = "nieznana ozdoba " + d.Id; return false;
                            }
                        }
                    }
                }

                // At least 50 of the 216 zones must be region zones.
                if (zones < 50)
                {
                    why = "za mało stref krainy w próbie"; return false;
                }

                // The heaviest zone must stay within MaxPerZoneAll.
                if (most > MaxPerZoneAll)
                {
                    why = "za dużo w strefie"; return false;
                }

                // The mean excludes walls and fill and must lie between 20 and 110.
                double mean = (double)sum / zones;
                if (mean < 20 || mean > 110)
                {
                    why = "średnio w strefie " + mean.ToString("0"); return false;
                }

                // most stoi w losowej strefie, więc w próbie trzeba go szukać szerzej
                for (int zx = 120; zx < 150 && bridges == 0; zx++)
                {
                    // Runs only if the first block found no bridge. It scans up to 30 × 80 zones
                    // and stops at the first bridge.
                    for (int zz = -40; zz < 40 && bridges == 0; zz++)
                    {
                        Place(20261127, zx, zz, a);
                        foreach (Spot d in a)
                        {
                            if (d.Bridge)
                            {
                                bridges++;
                            }
                        }
                    }
                }

                if (bridges == 0)
                {
                    why = "brak mostów"; return false;
                }

                if (trees == 0)
                {
                    why = "brak roślin gry (piętra, doliny)"; return false;
                }

                if (ledge == 0)
                {
                    why = "brak śladów ludzi i gruzu (0.42.181)"; return false;
                }

                // "01" has no case of its own, so this checks that the default sink is positive.
                if (SinkOf("39") < 0.3f || SinkOf("01") <= 0f)
                {
                    why = "zagłębienia"; return false;
                }

                // Each model id must be a known prop with one LOD and flagged by IsModel185.
                foreach (string[] set in new string[][] {
                    FloodTrees, FloodShrubs, GraniteRocks, Junipers,
                    Snags185, Cones, Slime, WaterTrees, new string[] { RedCrown, "75" }
                })
                {
                    foreach (string id in set)
                    {
                        MagiaKraina4177Rules.Prop p = FindId(id);
                        if (p == null || p.Lods != 1 || !MagiaKraina4177Rules.IsModel185(id))
                        {
                            why = "model 0.42.185 " + id; return false;
                        }

                        // Cones, slime and flood shrubs must have no collider; every other listed
                        // model must have one.
                        bool solid = Array.IndexOf(Cones, id) < 0 &&
                            Array.IndexOf(Slime, id) < 0 &&
                            Array.IndexOf(FloodShrubs, id) < 0;
                        if (solid != ((int)p.Collider != 0))
                        {
                            why = "zderzacz modelu " + id; return false;
                        }
                    }
                }

                // Sid must prefix names and leave numeric ids alone, and the overhang pool must
                // still contain "75".
                if (Sid("Oak1") != "T:Oak1" || Sid("75") != "75" || Array.IndexOf(LedgeRocks, "75") < 0)
                {
                    why = "Sid / płyta nawisu"; return false;
                }

                // Narrower block: zx 128 to 141 and zz -12 to 3.
                int rim = 0, wet = 0, gran = 0, oaks = 0;
                for (int zx = 128; zx < 142; zx++)
                {
                    for (int zz = -12; zz < 4; zz++)
                    {
                        Place(20261127, zx, zz, a);
                        foreach (Spot d in a)
                        {
                            if (d.Cluster == RimTreeCluster)
                            {
                                rim++;
                            }

                            if (d.Cluster == WetCluster)
                            {
                                wet++;
                            }

                            if (Array.IndexOf(GraniteRocks, d.Id) >= 0)
                            {
                                gran++;
                            }

                            if (d.Id == "T:Oak1")
                            {
                                oaks++;
                            }
                        }
                    }
                }

                // Rim trees, wet groups and granite must each appear at least once.
                if (rim == 0 || wet == 0 || gran == 0)
                {
                    why = "brak modeli 0.42.185 (krawędzie " + rim + ", wilgoć " + wet + ", granit " + gran + ")";
                    return false;
                }

                // Only the exact id "T:Oak1" counts as an oak; there must be more of them than
                // rim-cluster spots.
                if (oaks <= rim)
                {
                    why = "dęby nie przeważają (" + oaks + " dębów, " + rim + " jałowców i martwych)";
                    return false;
                }

                // Walls186 fills why itself, so it is passed through unchanged.
                if (!Walls186(out why))
                {
                    return false;
                }

                // Each other class's message gets a prefix naming its source.
                if (!MagiaKraina4187Rules.SelfTest(out why))
                {
                    why = "0.42.187: " + why; return false;
                }

                if (!MagiaKraina4188Rules.SelfTest(out why))
                {
                    why = "0.42.188: " + why; return false;
                }

                if (!MagiaKraina4189Rules.SelfTest(out why))
                {
                    why = "0.42.189: " + why; return false;
                }

                return true;
            }
            catch (Exception e)
            {
                // Only the exception message is kept.
                why = "wyjątek " + e.Message;
                return false;
            }
        }
    }
}
