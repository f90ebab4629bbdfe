/*
 * Holds the rules for the decorations of region 4177, using only System types. It has a seeded
 * value-noise field that warps the region's boundary and a probe that measures how far the region
 * lies along the east–west axis. It eases and clamps the glow level between its day and night
 * values. It also keeps a fixed table of 96 decoration definitions, with helpers that map prefab
 * names back to entries. Edge calls Noise, which builds on the private Lattice and Hash functions,
 * while region membership is delegated to MagiaKraina4178BiomRules.IsKraina. SelfTest checks the
 * table and these helpers together and reports the first broken rule in its out string.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    // Czysta logika ozdób krainy 4177.
    internal static class MagiaKraina4177Rules
    {
        internal const string LogPrefix = "[Kraina 4177] ";
        /// <summary>
        /// Prefab names are this prefix followed by the Prop Id, e.g. MR4177_Kraina_41; Find and
        /// NoSpawn match it ordinally and exactly, so any change here renames every prefab the
        /// lookups expect.
        /// </summary>
        internal const string PrefabPrefix = "MR4177_Kraina_";
        /// <summary>
        /// Resource names are this prefix, the Id, an underscore and the slug, then either an
        /// optional _LODn suffix and .glb, or _normal.png for normal maps.
        /// </summary>
        internal const string ResPrefix = "MagiaRuniczna.Kraina4177.";
        internal const string CmdName = "mr_kraina";

        // Kraina zaczyna się 6300 m od środka (z wahaniem ±600 m).
        internal const double BandStart = 6300.0;
        internal const double BandWarp = 600.0;
        /// <summary>
        /// Radius of the world disc: Distance stops once its probe lies farther than this from the
        /// origin, and SelfTest expects no region at 9950 m.
        /// </summary>
        internal const double WorldEdge = 9900.0;

        internal const int HostBiomes = 539;
        internal const int Biome = 1024;

        /// <summary>
        /// Glow levels: these are the day and night targets used with Ease. Clamp caps any level at
        /// EmitNight, and SelfTest requires day &lt; night ≤ NoShadowBelow.
        /// </summary>
        internal const float EmitDay = 0.15f;
        internal const float EmitNight = 0.45f;
        /// <summary>
        /// Seconds a full glow transition takes in Ease; TickSeconds is the update step, and
        /// SelfTest accepts it only if it is at least 1 s and easing lasts at least 5 s.
        /// </summary>
        internal const float EaseSeconds = 8f;
        internal const float TickSeconds = 1f;
        internal const float NoShadowBelow = 0.6f;

        /// <summary>
        /// Size limits for Drobna: a decoration counts as small when its height is below SmallH and
        /// its larger horizontal extent is below SmallW.
        /// </summary>
        internal const float SmallH = 1.5f;
        internal const float SmallW = 3f;

        // ---- RNG ----
        private static uint Hash(int seed, int ix, int iz)
        {
            // unchecked lets the int multiplications wrap instead of throwing when the project is
            // built with overflow checking.
            unchecked
            {
                // Mixes the seed and the integer cell coordinates into one 32-bit value: each
                // input is multiplied by its own constant and folded in with XOR and rotations.
                // Equal inputs always give equal outputs, which is what makes the noise, and so
                // the boundary, deterministic for a given seed.
                uint h = (uint)(seed * (int)0x9E3779B1);
                h ^= (uint)(ix * unchecked((int)0x85EBCA77));
                h = (h << 13) | (h >> 19);
                h ^= (uint)(iz * unchecked((int)0xC2B2AE3D));
                h = (h << 17) | (h >> 15);
                // Finaliser of alternating right shifts and multiplications, so that high input
                // bits also affect low output bits and the reverse.
                h ^= h >> 16; h *= 0x7FEB352Du; h ^= h >> 15; h *= 0x846CA68Bu; h ^= h >> 16;
                return h;
            }
        }

        /// <summary>
        /// Value noise on a square grid with cells of size cell metres. The four corner hashes
        /// around (x, z) are scaled to 0..1 and blended bilinearly with smoothstep weights. The
        /// result is therefore continuous, lies in 0..1, and equals the corner value exactly on
        /// grid points.
        /// </summary>
        private static double Lattice(int seed, double x, double z, double cell)
        {
            double gx = x / cell, gz = z / cell;
            // Math.Floor rather than a cast, so negative coordinates fall into the cell below: x =
            // -100 with cell 2000 gives gx = -0.05, ix = -1 and tx = 0.95.
            int ix = (int)Math.Floor(gx), iz = (int)Math.Floor(gz);
            double tx = gx - ix, tz = gz - iz;
            // Smoothstep 3t² − 2t³ flattens the slope at cell borders so neighbouring cells join
            // without a kink; for t = 0.25 it gives 0.15625.
            tx = tx * tx * (3 - 2 * tx); tz = tz * tz * (3 - 2 * tz);
            // Dividing by uint.MaxValue maps each hash onto 0..1 inclusive.
            double a = Hash(seed, ix, iz) / 4294967295.0, b = Hash(seed, ix + 1, iz) / 4294967295.0;
            double c = Hash(seed, ix, iz + 1) / 4294967295.0, d = Hash(seed, ix + 1, iz + 1) / 4294967295.0;
            // Interpolates along x on the two cell rows first, then along z between those two
            // results.
            double ab = a + (b - a) * tx, cd = c + (d - c) * tx;
            return ab + (cd - ab) * tz;
        }

        internal static double Noise(int seed, double x, double z)
        {
            // Two octaves: a broad 2000 m pattern weighted 0.7 plus a finer 700 m pattern weighted
            // 0.3 under a different seed. The weights sum to 1, so the result stays in 0..1.
            return Lattice(seed, x, z, 2000.0) * 0.7 + Lattice(seed ^ 0x5BD1E995, x, z, 700.0) * 0.3;
        }

        internal static double Edge(int seed, double x, double z)
        {
            // Start distance of the region near (x, z). Noise n in 0..1 becomes 2n − 1 in −1..1,
            // giving 5700..6900 m; n = 0.5 yields exactly 6300 m and n = 1 yields 6900 m. Points
            // with negative x use seed + 7919, so the western boundary follows a different noise
            // pattern than the eastern one.
            return BandStart + BandWarp * (2.0 * Noise(seed + (x >= 0 ? 0 : 7919), x, z) - 1.0);
        }

        internal static bool InRegion(int seed, double x, double z)
        {
            // Membership is decided wholly by MagiaKraina4178BiomRules.IsKraina. SelfTest checks
            // that it rejects a NaN x and that it gives the same answer twice.
            return MagiaKraina4178BiomRules.IsKraina(seed, x, z);
        }

        // Odległość (m) od punktu do krainy wzdłuż kierunku dir (-1 zachód, +1 wschód).
        internal static double Distance(int seed, double x, double z, int dir, double step = 25.0)
        {
            // Marches from (x, z) along x only in fixed steps, keeping z unchanged. A result of 0
            // means the start is already inside, and a positive value is the first probed offset
            // that is inside. -1 means the probe left the world disc or passed 2·WorldEdge without
            // a hit. When the boundary is crossed once between probes, the result overshoots it by
            // less than one step.
            if (InRegion(seed, x, z)) return 0;
            // The 2·WorldEdge bound limits the loop for starts near the far side of the disc. From
            // the origin heading east, the disc test ends the march at the 397th probe (t = 9925
            // m) if nothing was hit.
            for (double t = step; t <= 2.0 * WorldEdge; t += step)
            {
                double px = x + dir * t;
                // Tested before InRegion, so no point outside the world disc is ever reported as a
                // hit.
                if (px * px + z * z > WorldEdge * WorldEdge) return -1;
                if (InRegion(seed, px, z)) return t;
            }
            return -1;
        }

        // Łagodne przejście poświaty: nowy poziom osiąga po EaseSeconds sekundach.
        internal static float Ease(float from, float to, float seconds)
        {
            // Zero, negative or NaN elapsed time leaves the level unchanged, which also makes the
            // zero-second end exact.
            if (float.IsNaN(seconds) || seconds <= 0f) return from;
            // Progress is capped at 1 once EaseSeconds have passed, so the result never overshoots
            // the target.
            float t = seconds >= EaseSeconds ? 1f : seconds / EaseSeconds;
            // Smoothstep again. At 4 s, t = 0.5 stays 0.5, so easing from 0.15 to 0.45 gives 0.30.
            // At 2 s, t = 0.25 becomes 0.15625 and the level is about 0.197.
            t = t * t * (3f - 2f * t);
            return from + (to - from) * t;
        }

        internal static float Clamp(float e)
        {
            // NaN and negatives become 0 and anything above EmitNight becomes 0.45, so the result
            // always lies in 0..EmitNight; Clamp(5) returns 0.45.
            if (float.IsNaN(e) || e < 0f) return 0f;
            return e > EmitNight ? EmitNight : e;
        }

        /// <summary>
        /// Builds a density-placed entry. max is the per-zone spawn chance: SelfTest requires it
        /// below 1, and allows 0 only for RuleOnly ids. gmin..gmax is the group size, grad fills
        /// GroupRadius and tilt fills MaxTilt. min comes last in the parameter list, and Lods keeps
        /// its field default of 3.
        /// </summary>
        private static Prop P(string id, string slug, string pl, string en, Col c, bool glow, float max, int gmin = 1, int gmax = 1, float grad = 0f, float tilt = 30f, bool two = false, float min = 0f)
        {
            return new Prop { Id = id, Slug = slug, Pl = pl, En = en, Collider = c, Glow = glow, Min = min, Max = max, GroupMin = gmin, GroupMax = gmax, GroupRadius = grad, MaxTilt = tilt, TwoSided = two };
        }

        private static Prop M(string id, string slug, string pl, string en, Col c, bool two = false)
        {
            // Builds an entry for the single-LOD models: no chance (Max 0), one LOD, MaxTilt 15
            // and the default group size of 1..1. These entries pass SelfTest only because
            // IsModel185 makes their ids RuleOnly.
            return new Prop { Id = id, Slug = slug, Pl = pl, En = en, Collider = c, Glow = false, Min = 0f, Max = 0f, MaxTilt = 15f, Lods = 1, TwoSided = two };
        }

        internal static bool IsModel185(string id)
        {
            int n;
            // True only for purely numeric ids of at least two characters that start with a digit
            // and have a value of 65 or more. "65" and "100" pass; "64", "5", null and "T:Oak1" do
            // not. SelfTest's Lods check ties this test to exactly the entries built by M.
            return id != null && id.Length >= 2 && char.IsDigit(id[0]) && int.TryParse(id, out n) && n >= 65;
        }

        /// <summary>
        /// Same answer as NoSpawn, so it accepts either a bare id or a prefab name.
        /// </summary>
        internal static bool Removed(string idOrPrefab) { return NoSpawn(idOrPrefab); }

        /// <summary>
        /// The decoration table: 56 entries built by P and 40 built by M, 96 in total, the count
        /// SelfTest requires. Ids are compared as strings, so "01" and "1" differ. Each id and slug
        /// also forms the prefab and resource names, so changing either renames the assets that are
        /// looked up.
        /// </summary>
        internal static readonly Prop[] Props = new Prop[]
        {
            P("01","giant_mushroom",       "Grzyb olbrzymi",                          "Giant mushroom",              Col.Mesh,    true,  0.35f, 1, 1,  0f, 20f),
            P("02","mushroom_cluster",     "Kępa grzybów",                            "Mushroom cluster",            Col.None,    false, 0.60f, 1, 3,  4f),
            P("03","shelf_fungus_stump",   "Huba na pniu",                            "Shelf fungus stump",          Col.Box,     true,  0.40f),
            P("04","glowing_puffball",     "Świecąca purchawka",                      "Glowing puffball",            Col.None,    true,  0.30f, 1, 2,  3f),
            P("05","thorn_bush",           "Cierniokrzew",                            "Thorn bush",                  Col.None,    false, 0.50f, 1, 2,  4f, 30f, true),
            P("06","bramble_arch",         "Łuk cierniowy",                           "Bramble arch",                Col.None,    true,  0.15f, 1, 1,  0f, 15f),
            P("07","spiky_pillar",         "Kolczak filarowy",                        "Spiky pillar",                Col.Box,     true,  0.25f, 1, 1,  0f, 20f),
            P("08","carnivorous_pod",      "Mięsożerny strąk",                        "Carnivorous pod",             Col.None,    true,  0.30f),
            P("09","crystal_thorn_shrub",  "Kryształowy cierniak",                    "Crystal thorn shrub",         Col.None,    true,  0.25f),
            P("10","hanging_lantern_plant","Zwisająca latarnia zarodnikowa",          "Drooping spore lantern",      Col.None,    true,  0.25f, 1, 1,  0f, 30f, true),
            P("11","spiky_fern",           "Kolczasta paproć",                        "Spiky fern",                  Col.None,    true,  0.50f, 1, 3,  5f, 30f, true),
            P("12","mossy_fungus_rock",    "Skała z grzybami i mchem",                "Mossy fungus rock",           Col.Box,     true,  0.50f, 1, 1,  0f, 35f),
            P("13","spore_reeds",          "Trzciny zarodnikowe",                     "Spore reeds",                 Col.None,    true,  0.40f, 1, 2,  3f, 30f, true),
            P("14","parasol_mushroom",     "Grzyb parasolowy",                        "Parasol mushroom",            Col.Mesh,    true,  0.50f, 1, 2,  6f, 25f, true),
            P("15","tall_mushroom_cluster","Wysoka kępa grzybów",                     "Tall mushroom cluster",       Col.Mesh,    true,  0.50f, 1, 2,  6f, 25f, true),
            P("16","flat_cap_giant",       "Płaskokapeluszowy gigant",                "Flat-cap giant",              Col.Mesh,    true,  0.30f, 1, 1,  0f, 15f, true),
            P("17","bracket_fungus_rock",  "Skała z hubami",                          "Bracket fungus rock",         Col.Box,     true,  0.40f, 1, 1,  0f, 35f),
            P("18","glow_carpet_patch",    "Świecący dywan grzybowy",                 "Glowing fungus carpet",       Col.None,    true,  0.30f, 1, 1,  0f, 25f),
            P("19","twisted_tree_mushroom","Skręcone drzewo-grzyb",                   "Twisted tree mushroom",       Col.Mesh,    true,  0.25f, 1, 1,  0f, 15f, true),
            P("20","spire_mushroom",       "Grzyb iglicowy",                          "Spire mushroom",              Col.Mesh,    false, 0.40f, 1, 2,  5f, 25f),
            P("21","bell_mushrooms",       "Grzyby-dzwonki",                          "Bell mushrooms",              Col.Mesh,    true,  0.50f, 1, 2,  4f, 25f),
            P("22","big_thorn_thicket",    "Wielki cierniowiec",                      "Great thorn thicket",         Col.None,    true,  0.25f),
            P("23","fungal_bush",          "Grzybowe zarośla",                        "Fungal bush",                 Col.None,    true,  0.50f, 1, 2,  5f),
            P("24","thorn_hedge",          "Kolczasty żywopłot",                      "Thorn hedge",                 Col.None,    true,  0.15f, 1, 1,  0f, 20f),
            P("25","weeping_lantern_bush", "Płacząca latarniowa wierzba",             "Weeping lantern willow",      Col.None,    true,  0.30f),
            P("26","great_boulder",        "Wielki głaz",                             "Great boulder",               Col.Box,     true,  0.20f, 1, 1,  0f, 35f),
            P("27","crystal_rock",         "Skała kryształowa",                       "Crystal rock",                Col.Box,     true,  0.20f, 1, 1,  0f, 35f),
            P("28","rock_spire",           "Iglica skalna",                           "Rock spire",                  Col.Box,     true,  0.15f, 1, 1,  0f, 25f),
            P("29","fungus_boulder",       "Głaz porośnięty grzybami",                "Fungus-grown boulder",        Col.Box,     true,  0.40f, 1, 1,  0f, 35f),
            P("31","cliff_wall",           "Ściana klifu",                            "Cliff wall",                  Col.Box,     false, 0.10f, 1, 1,  0f, 20f),
            P("32","rock_gate",            "Skalna brama",                            "Rock gate",                   Col.Mesh,    true,  0.08f, 1, 1,  0f, 15f),
            P("33","mycelium_bridge_4m",   "Most grzybni 4 m",                        "Mycelium bridge 4 m",         Col.Mesh,    false, 0f,    1, 1,  0f, 10f),
            P("34","mycelium_bridge_7m",   "Most grzybni 7 m",                        "Mycelium bridge 7 m",         Col.Mesh,    true,  0f,    1, 1,  0f, 10f),
            P("35","mycelium_bridge_11m",  "Most grzybni 11 m",                       "Mycelium bridge 11 m",        Col.Mesh,    true,  0f,    1, 1,  0f, 10f),
            P("39","ruin_wall_cracked",    "Pęknięta ściana ruin",                    "Cracked ruin wall",           Col.Mesh,    true,  0.04f, 1, 1,  0f, 15f),
            P("40","ruin_arch_broken",     "Złamany łuk ruin",                        "Broken ruin arch",            Col.Mesh,    false, 0.04f, 1, 1,  0f, 15f),
            P("41","ruin_purple_wood_frame", "Rama z fioletowego drewna",             "Purple wood frame",           Col.Mesh,    false, 0.04f, 1, 1,  0f, 15f),
            P("42","gas_bubble_cluster",   "Kępa bąbli gazu",                         "Gas bubble cluster",          Col.None,    false, 0.15f),
            P("43","gas_pod_thorn",        "Cierniowiec z pęcherzami gazu",           "Gas pod thorn",               Col.None,    true,  0.15f),
            P("44","fungal_nest_eggs",     "Gniazdo z jajami",                        "Nest with eggs",              Col.None,    false, 0.10f, 1, 1,  0f, 20f),
            P("46","nest_mound_large",     "Duży kopiec-gniazdo",                     "Large nest mound",            Col.Box,     true,  0.08f, 1, 1,  0f, 20f),
            P("50","wall_fragment",        "Fragment muru",                           "Wall fragment",               Col.Box,     false, 0.30f, 1, 1,  0f, 15f),
            P("51","broken_pillar",        "Złamany filar",                           "Broken pillar",               Col.Capsule, false, 0.20f, 1, 1,  0f, 15f),
            P("52","rubble_pile",          "Gruz",                                    "Rubble",                      Col.None,    false, 0.45f, 1, 2,  6f, 25f),
            P("53","small_stones",         "Drobne kamienie",                         "Small stones",                Col.None,    false, 0.80f, 2, 4, 10f),
            P("54","bones",                "Kości",                                   "Bones",                       Col.None,    false, 0.15f, 1, 1,  0f, 20f),
            P("55","fungus_cluster_small", "Mała kępka grzybków",                     "Small fungus cluster",        Col.None,    true,  0.70f, 1, 3,  8f),
            P("56","sunken_block",         "Zapadnięty blok",                         "Sunken block",                Col.Box,     false, 0.35f, 1, 1,  0f, 25f),
            P("57","sunken_runestone",     "Zapadnięty runiczny kamień",              "Sunken rune stone",           Col.Box,     true,  0.12f, 1, 1,  0f, 20f),
            P("58","sunken_urn",           "Zapadnięta urna",                         "Sunken urn",                  Col.None,    false, 0.20f, 1, 2,  4f, 25f),
            P("59","shield_rim",           "Zapadnięta tarcza",                       "Sunken shield",               Col.None,    false, 0.12f, 1, 1,  0f, 20f),
            P("60","sandstone_arch",       "Łuk z czerwonego piaskowca",              "Red sandstone arch",          Col.Mesh,    false, 0f, 1, 1,  0f, 10f, true),
            P("61","sandstone_mesa",       "Ostaniec z piaskowca",                    "Sandstone butte",             Col.Mesh,    false, 0f, 1, 1,  0f,  8f, true),
            P("62","sandstone_hoodoo",     "Grzyb skalny z piaskowca",                "Sandstone hoodoo",            Col.Mesh,    false, 0f, 1, 1,  0f, 10f, true),
            P("63","sandstone_fallen_slabs","Obalone płyty piaskowca",                "Fallen sandstone slabs",      Col.Box,     false, 0f, 1, 1,  0f, 25f, true),
            P("64","dead_spruce_snag",     "Martwy świerk",                           "Dead spruce snag",            Col.Capsule, false, 0f, 1, 1,  0f, 12f),
            M("65","juniper_s_bend",       "Jałowiec wygięty",                         "Bent juniper",               Col.Capsule,  false),
            M("66","juniper_looped_trunks","Jałowiec o splecionych pniach",            "Looped-trunk juniper",       Col.Capsule,  false),
            M("67","juniper_windswept",    "Jałowiec smagany wiatrem",                 "Windswept juniper",          Col.Capsule,  false),
            M("68","juniper_bonsai_cloud", "Jałowiec chmurka",                         "Cloud juniper",              Col.Capsule,  false),
            M("69","dead_spiral_twigs",    "Martwe skręcone drzewo",                   "Dead twisted tree",          Col.Capsule,  false),
            M("70","dead_forked_snag",     "Martwe rozwidlone drzewo",                  "Dead forked tree",           Col.Capsule,  false),
            M("71","red_crown_tree",       "Drzewo o czerwonej koronie",               "Red-crown tree",             Col.Capsule,  false),
            M("72","rock_leaning_gate",    "Pochylona skalna brama",                   "Leaning rock gate",          Col.Mesh,     false),
            M("73","rock_pillar_hole",     "Granitowy filar z dziurą",                  "Holed granite pillar",       Col.Mesh,     false),
            M("74","rock_rubble_blocks",   "Granitowe bloki",                          "Granite blocks",             Col.Mesh,     false),
            M("75","rock_slab_ridge_arch", "Granitowa płyta",                          "Granite slab",               Col.Mesh,     false),
            M("76","rock_twin_spires",     "Granitowe iglice",                         "Granite spires",             Col.Mesh,     false),
            M("85","water_tree_olive_green","Drzewo wodne zielone",                   "Green water tree",           Col.Capsule,  false),
            M("86","water_tree_olive_yellow","Drzewo wodne żółte",                     "Yellow water tree",          Col.Capsule,  false),
            M("87","water_tree_red",       "Drzewo wodne czerwone",                    "Red water tree",             Col.Capsule,  false),
            M("88","water_tree_rust",      "Drzewo wodne rdzawe",                      "Rust water tree",            Col.Capsule,  false),
            M("89","plant_pink_cone_club", "Różowy szyszkowiec",                       "Pink cone plant",            Col.None,     false),
            M("90","plant_pink_cone_clump","Kępa różowych szyszek",                     "Pink cone clump",            Col.None,     false),
            M("91","plant_pink_cone_dwarf","Niski różowy szyszkowiec",                 "Dwarf pink cone plant",      Col.None,     false),
            M("92","plant_pink_cone_spikes","Kolczasty różowy szyszkowiec",            "Spiky pink cone plant",      Col.None,     false),
            M("93","fungus_slime_cluster", "Kępa śluzowców",                           "Slime fungus cluster",       Col.None,     false),
            M("94","fungus_slime_ground",  "Śluzowiec przy ziemi",                     "Ground slime fungus",        Col.None,     false),
            M("95","fungus_slime_leaning", "Pochylony śluzowiec",                      "Leaning slime fungus",       Col.None,     false),
            M("96","fungus_slime_single",  "Pojedynczy śluzowiec",                     "Single slime fungus",        Col.None,     false),
            M("97","carpet_magenta_tamarisk","Purpurowy tamaryszek",                   "Magenta tamarisk",           Col.None,     false),
            M("98","carpet_red_samphire",  "Czerwony soliród",                         "Red samphire",               Col.None,     false),
            M("99","tree_poplar_gold",     "Złota topola",                             "Golden poplar",              Col.Capsule,  false),
            M("100","tree_poplar_orange",  "Pomarańczowa topola",                      "Orange poplar",              Col.Capsule,  false),
            M("101","tree_poplar_rust",    "Rdzawa topola",                            "Rust poplar",                Col.Capsule,  false),
            M("102","wall_bracket_fungi",  "Huby na ścianie",                          "Wall bracket fungi",         Col.Mesh,     true),
            M("103","wall_mycelium_veins", "Żyłki grzybni",                            "Mycelium veins",             Col.None,     true),
            M("104","vine_curtain",        "Pnącza",                                   "Hanging vines",              Col.None,     true),
            M("105","liana_drape",         "Liany",                                    "Lianas",                     Col.None,     true),
            M("106","granite_arch_short",  "Granitowy łuk skalny",                    "Granite rock arch",          Col.Mesh,     false),
            M("107","granite_arch_mid",    "Wielki granitowy łuk skalny",              "Great granite rock arch",    Col.Mesh,     false),
            M("108","granite_arch_long",   "Olbrzymi granitowy łuk skalny",            "Giant granite rock arch",    Col.Mesh,     false),
            M("109","moss_carpet",         "Kobierzec mchu",                           "Moss carpet",                Col.None,     true),
            M("110","moss_mound",          "Poduszka mchu z grzybkami",                "Moss mound with mushrooms",  Col.None,     true),
            M("111","hanging_moss",        "Zwisający mech",                           "Hanging moss",               Col.None,     true),
            M("112","hanging_roots",       "Zwisające korzenie",                       "Hanging roots",              Col.None,     true),
        };

        /// <summary>
        /// Ids whose entries have a normal-map texture (Prop.Normal). SelfTest requires each such
        /// entry to have a collider other than None. It also requires the number of table entries
        /// found here to equal this array's length, so an id listed here but missing from Props, or
        /// a duplicate, fails.
        /// </summary>
        internal static readonly string[] NormalIds = new string[] { "12", "17", "26", "27", "28", "29", "31", "32", "39", "40", "60", "61", "62", "63", "64" };

        // Wycięte ID (nie mogą wystąpić w tabeli).
        internal static readonly string[] Excluded = new string[] { "30", "36", "37", "38", "45", "47", "48", "49" };

        // ID, które nie spawnią się wcale.
        internal static readonly string[] NoSpawnIds = new string[] { "41" };

        /// <summary>
        /// Three descending values, one per level of the three-LOD entries built by P; entries
        /// built by M have a single level.
        /// </summary>
        internal static readonly float[] LodScreen = new float[] { 0.12f, 0.04f, 0.012f };

        /// <summary>
        /// Lists the prefab names to drop for each no-spawn id: the plain prefab name, plus the
        /// same name behind clonePrefix when one is given. With "MR_Mlotek_" this yields
        /// MR4177_Kraina_41 and MR_Mlotek_MR4177_Kraina_41; with null or an empty prefix it yields
        /// only the first.
        /// </summary>
        internal static string[] RemovedPrefabs(string clonePrefix)
        {
            var outList = new List<string>();
            foreach (string id in NoSpawnIds)
            {
                outList.Add(PrefabPrefix + id);
                if (!string.IsNullOrEmpty(clonePrefix)) outList.Add(clonePrefix + PrefabPrefix + id);
            }
            return outList.ToArray();
        }

        internal static bool NoSpawn(string idOrPrefab)
        {
            // Null or empty input is never treated as no-spawn.
            if (string.IsNullOrEmpty(idOrPrefab)) return false;
            string id = idOrPrefab;
            // Prefab names, with or without a (Clone) suffix, are resolved to their table id
            // through Find; an unknown prefab such as MR4177_Kraina_999 returns false.
            if (id.StartsWith(PrefabPrefix, StringComparison.Ordinal))
            {
                var prop = Find(id);
                if (prop == null) return false;
                id = prop.Id;
            }
            // Other input is compared as a bare id, so "41" is no-spawn while "40" and "T:Oak1"
            // are not. Entry 41 stays in Props so that Find can still resolve its prefab names.
            return Array.IndexOf(NoSpawnIds, id) >= 0;
        }

        /// <summary>
        /// The three mycelium bridges, all declared with a chance of 0.
        /// </summary>
        internal static bool IsBridge(string id) { return id == "33" || id == "34" || id == "35"; }

        internal static bool RuleOnly(string id)
        {
            // Ids allowed a zero chance in SelfTest: the bridges, the sandstone pieces 60–63, the
            // snag 64 and every IsModel185 model. All of them are declared with Max 0.
            return IsBridge(id) || id == "60" || id == "61" || id == "62" || id == "63" || id == "64" || IsModel185(id);
        }

        internal static double ExpectedPerZone()
        {
            // Sums each entry's chance times its mean group size. For 53 that is 0.80 × (2 + 4) /
            // 2 = 2.4; for 02 it is 0.60 × (1 + 3) / 2 = 1.2. Zero-chance entries add nothing. The
            // (Min + Max) / 2 branch is taken only when Max is 1 or more. SelfTest requires the
            // sum to lie within 8..40.
            double s = 0.0;
            foreach (Prop p in Props) s += (p.Max < 1f ? p.Max : (p.Min + p.Max) * 0.5) * (p.GroupMin + p.GroupMax) * 0.5;
            return s;
        }

        /// <summary>
        /// Height sy must be below 1.5 and the larger of sx and sz below 3. (2.8, 1.33, 1.5) is
        /// small; (2.6, 1.6, 2.4) fails on its height, and (4, 0.5, 4) fails on its width.
        /// </summary>
        internal static bool Drobna(float sx, float sy, float sz) { return sy < SmallH && Math.Max(sx, sz) < SmallW; }

        internal static Prop Find(string prefabName)
        {
            // Requires the exact prefix, so foreign names such as Bush01 give null straight away.
            if (string.IsNullOrEmpty(prefabName) || !prefabName.StartsWith(PrefabPrefix, StringComparison.Ordinal)) return null;
            string id = prefabName.Substring(PrefabPrefix.Length);
            // Cuts everything from the first '(' so an instance name like MR4177_Kraina_41(Clone)
            // resolves to id 41; the table is then searched linearly and null is returned for
            // unknown ids.
            int p = id.IndexOf('(');
            if (p >= 0) id = id.Substring(0, p);
            foreach (Prop pr in Props)
                if (pr.Id == id) return pr;
            return null;
        }

        // ---- Samotest ----
        internal static bool SelfTest(out string why)
        {
            // Checks run in order; the first failure returns false with a short reason in why, and
            // on success why stays empty.
            why = "";
            // Collects the ids seen so far so that a duplicate is caught the moment it appears.
            var ids = new HashSet<string>();
            foreach (Prop p in Props)
            {
                if (!ids.Add(p.Id)) { why = "powtórzone id " + p.Id; return false; }
                if (Array.IndexOf(Excluded, p.Id) >= 0) { why = "wykluczona ozdoba w tabeli " + p.Id; return false; }
                // The chance must be strictly below 1; zero or negative is allowed only for
                // RuleOnly ids.
                if ((p.Max <= 0f && !RuleOnly(p.Id)) || p.Max >= 1f) { why = "gęstość tylko jako szansa < 1: " + p.Id; return false; }
                if (string.IsNullOrEmpty(p.Pl) || string.IsNullOrEmpty(p.En)) { why = "brak nazwy " + p.Id; return false; }
                // Find must map both the prefab name and its (Clone) form back to this same entry
                // object.
                if (Find(p.Prefab) != p || Find(p.Prefab + "(Clone)") != p) { why = "Find " + p.Id; return false; }
                // The level-1 resource must end in _LOD1.glb and the base resource must not
                // contain LOD anywhere, including in the slug.
                if (!p.Res(1).EndsWith("_LOD1.glb", StringComparison.Ordinal) || p.Res(0).IndexOf("LOD", StringComparison.Ordinal) >= 0)
                { why = "nazwy zasobów " + p.Id; return false; }
                // Single-LOD entries must be exactly the IsModel185 ids, and no entry may have a
                // LOD count other than 1 or 3.
                if ((p.Lods == 1) != IsModel185(p.Id) || (p.Lods != 1 && p.Lods != 3)) { why = "poziomy szczegółu " + p.Id; return false; }
            }
            // Fixed samples pin the Drobna thresholds; the first passes SmallH as sz, which is
            // compared only against SmallW.
            if (!Drobna(2.8f, 1.33f, MagiaKraina4177Rules.SmallH) || !Drobna(1f, 0.4f, 1.4f) || Drobna(7f, 3.1f, 5f) || Drobna(2.6f, 1.6f, 2.4f) || Drobna(4f, 0.5f, 4f)) { why = "drobne ozdoby (0.42.210)"; return false; }
            // The table size is fixed at 96, so adding or removing an entry means updating this
            // count and its reason text.
            if (Props.Length != 96) { why = "ozdób " + Props.Length + " zamiast 96 (56 + 29 modeli 0.42.185 + 4 ściany klifów 0.42.186 + 3 łuki 0.42.187 + 4 mech i zwisy 0.42.189)"; return false; }
            // Spot checks that the M entries kept their collider kinds: 101 is Capsule, 75 is Mesh
            // and 93 is None.
            if (Find("MR4177_Kraina_101") == null || Find("MR4177_Kraina_101").Collider != Col.Capsule || Find("MR4177_Kraina_75").Collider != Col.Mesh || Find("MR4177_Kraina_93").Collider != Col.None) { why = "modele 0.42.185"; return false; }
            if (IsModel185("64") || !IsModel185("65") || IsModel185("T:Oak1") || IsModel185(null)) { why = "IsModel185"; return false; }
            // Counts entries with a normal map; each must have a NormalRes ending in _normal.png
            // and a collider other than None.
            int normalCount = 0;
            foreach (Prop p in Props)
                if (p.Normal && (!p.NormalRes.EndsWith("_normal.png", StringComparison.Ordinal) || p.Collider == Col.None)) { why = "mapa normalnych " + p.Id; return false; }
                else if (p.Normal) normalCount++;
            if (normalCount != NormalIds.Length) { why = "mapy normalnych " + normalCount; return false; }
            // The average decorations per zone must lie between 8 and 40.
            double exp = ExpectedPerZone();
            if (exp < 8.0 || exp > 40.0) { why = "średnio ozdób w strefie " + exp.ToString("0.0"); return false; }
            if (Find("Bush01") != null || Find(PrefabPrefix + "999") != null) { why = "Find obcy prefab"; return false; }
            // Pins the no-spawn handling of entry 41 under every name form, and the negative
            // answers for 39, 40, null, foreign and unknown names. It also pins the exact output
            // of RemovedPrefabs with and without a clone prefix.
            if (!NoSpawn("41") || !NoSpawn(PrefabPrefix + "41") || !NoSpawn(PrefabPrefix + "41(Clone)") || NoSpawn("39") || NoSpawn("40") || NoSpawn(PrefabPrefix + "39") || NoSpawn(null) || NoSpawn("T:Oak1") || NoSpawn(PrefabPrefix + "999")
                || Find(PrefabPrefix + "41") == null || !Removed("41") || Removed("40")
                || RemovedPrefabs("MR_Mlotek_").Length != 2 || RemovedPrefabs("MR_Mlotek_")[0] != PrefabPrefix + "41" || RemovedPrefabs("MR_Mlotek_")[1] != "MR_Mlotek_" + PrefabPrefix + "41"
                || RemovedPrefabs(null).Length != 1)
            { why = "rama 41 usunięta (0.42.214: bez prefabu i młotka, plan bez zmian)"; return false; }
            // For seeds -3..3, plus each seed scaled by 1000003 at the origin, the region must be
            // absent near the centre and at 4500 m on both sides. It must be present at 9100 m
            // east and west, and absent on the north axis at 9500 m and beyond the world edge at
            // 9950 m. The same query must also give the same answer twice.
            for (int s = -3; s <= 3; s++)
            {
                if (InRegion(s * 1000003, 0, 0) || InRegion(s, 4500.0, 0) || InRegion(s, -4500.0, 300)) { why = "kraina za blisko środka"; return false; }
                if (!InRegion(s, 9100.0, 0) || !InRegion(s, -9100.0, -500)) { why = "kraina nie sięga skraju"; return false; }
                if (InRegion(s, 0, 9500.0) || InRegion(s, 9950.0, 0)) { why = "kraina poza światem albo na osi północ-południe"; return false; }
                if (InRegion(s, 6500.5, 123.25) != InRegion(s, 6500.5, 123.25)) { why = "niedeterministycznie"; return false; }
            }
            // A NaN x must not count as inside the region.
            if (InRegion(1, double.NaN, 0)) { why = "NaN"; return false; }
            // Samples Edge at x = 7000 along z from -3000 to 3000 in 250 m steps, 25 neighbouring
            // pairs. At least 5 pairs must differ, so the boundary is not flat.
            int wobble = 0;
            for (int z = -3000; z <= 3000; z += 250)
                if (Math.Abs(Edge(11, 7000, z) - Edge(11, 7000, z + 250)) > 1e-6) wobble++;
            if (wobble < 5) { why = "granica nie faluje"; return false; }
            // From the origin the region must lie at least 6610 m to the east and be reachable to
            // the west, and the point 9100 m east must already be inside.
            if (Distance(7, 0, 0, 1) < 6610 || Distance(7, 0, 0, -1) <= 0 || Distance(7, 9100.0, 0, 1) != 0) { why = "Distance"; return false; }
            // Local copies of the constants, compared against each other below.
            float day = EmitDay, night = EmitNight, seg = EaseSeconds, tick = TickSeconds;
            if (!(day < night) || night > NoShadowBelow || Math.Abs(day - EmitDay) > 1e-6f) { why = "poziomy poświaty"; return false; }
            // Ease must return EmitDay at 0 s and EmitNight at 8 s, within 1e-6.
            if (Ease(EmitDay, EmitNight, 0f) != EmitDay || Math.Abs(Ease(EmitDay, EmitNight, 8f) - EmitNight) > 1e-6f) { why = "ease końce"; return false; }
            float prev = EmitDay;
            // Sixteen half-second steps cover 0.5..8 s, and the eased value must never decrease
            // between them.
            for (int i = 1; i <= 16; i++)
            {
                float v = Ease(EmitDay, EmitNight, i * 0.5f);
                if (v < prev - 1e-6f) { why = "ease nie rośnie"; return false; }
                prev = v;
            }
            // Clamp must cap 5 at EmitNight and turn NaN into 0.
            if (Clamp(5f) != EmitNight || Clamp(float.NaN) != 0f) { why = "Clamp"; return false; }
            // Glow updates must be at least one second apart, and a full transition must last at
            // least five seconds.
            if (tick < 1f || seg < 5f) { why = "za częsta zmiana poświaty"; return false; }
            return true;
        }

        /// <summary>
        /// One decoration definition. P and M fill most fields; GroupMin, GroupMax and Lods fall
        /// back to 1, 1 and 3 when not given. ScaleMin and ScaleMax keep their 0.85..1.15 defaults
        /// for every table entry.
        /// </summary>
        internal sealed class Prop
        {
            /// <summary>
            /// Table id as a string; it forms Prefab, Token and every resource name.
            /// </summary>
            internal string Id;
            internal string Slug;
            internal string Pl;
            internal string En;
            internal Col Collider;
            internal bool Glow;
            internal float Min;
            /// <summary>
            /// Per-zone spawn chance in 0..1. Min is read only by ExpectedPerZone, and only when
            /// Max is 1 or more.
            /// </summary>
            internal float Max;
            internal float GroupRadius;
            internal bool TwoSided;
            /// <summary>
            /// Group size range, read by ExpectedPerZone as the mean (GroupMin + GroupMax) / 2.
            /// </summary>
            internal int GroupMin = 1;
            internal int GroupMax = 1;
            internal float MaxTilt = 30f;
            internal float ScaleMin = 0.85f;
            internal float ScaleMax = 1.15f;
            /// <summary>
            /// Number of LOD meshes: 3 for P entries and 1 for M entries. SelfTest checks the Res
            /// naming for every entry whatever this value is.
            /// </summary>
            internal int Lods = 3;

            /// <summary>
            /// E.g. MR4177_Kraina_07, the form Find maps back to this entry.
            /// </summary>
            internal string Prefab { get { return PrefabPrefix + Id; } }

            internal string Token { get { return "mr4177_" + Id; } }

            /// <summary>
            /// Level 0 has no suffix; other levels add _LODn. For entry 01, Res(0) is
            /// MagiaRuniczna.Kraina4177.01_giant_mushroom.glb and Res(1) ends in
            /// 01_giant_mushroom_LOD1.glb.
            /// </summary>
            internal string Res(int lod)
            {
                return ResPrefix + Id + "_" + Slug + (lod == 0 ? "" : "_LOD" + lod) + ".glb";
            }

            /// <summary>
            /// Recomputed on every read by a linear search of NormalIds.
            /// </summary>
            internal bool Normal { get { return Array.IndexOf(NormalIds, Id) >= 0; } }

            internal string NormalRes { get { return ResPrefix + Id + "_" + Slug + "_normal.png"; } }
        }

        /// <summary>
        /// Collider kind per entry; SelfTest forbids None on entries that have a normal map.
        /// </summary>
        internal enum Col
        {
            None = 0,
            Capsule = 1,
            Box = 2,
            Mesh = 3,
        }
    }
}
