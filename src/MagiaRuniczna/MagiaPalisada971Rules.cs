/*
 * Holds the fixed data and stateless helpers for nine palisade pieces, one for each pairing of
 * three material sets with three kinds (stakes, palisade, gate). Each Entry stores only set, kind,
 * names, costs and station. Its prefab, token, description key, mesh resource, donors and height
 * are all computed from set and kind through the static helpers, so the names stay in step. RoleOf
 * and FlatColor turn material names into roles and fallback colours, while Colliders, LeafAngles,
 * Approach and SnapPoints give geometry and gate motion. SelfTest checks the table for duplicates
 * and gaps.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MagiaRuniczna {
    internal static class MagiaPalisada971Rules {
        internal enum Set { Grafit, Fiolet, Jotun }
        internal enum Kind { Pale, Palisada, Brama }

        internal const string LogPrefix = "Palisady 971: ";
        internal const string StationStone = "piece_stonecutter";
        internal const string StationWood = "piece_workbench";

        internal const string JotunWood = "MagiaRuniczna_TeczoweDrewno";

        internal const string StoneStatsDonor = "stone_wall_2x1";
        internal const string WoodMatDonor = "woodwall";

        internal const string TexRune = "MagiaRuniczna.Palisada971.rune_band.png";
        internal const string TexFioletEnd = "MagiaRuniczna.Palisada971.fiolet_endgrain.png";
        internal const string TexJotunEnd = "MagiaRuniczna.Palisada971.jotun_endgrain.png";

        internal const float RuneEmit = 0.85f;

        /// <summary>
        /// One recipe line: an item name and how many of it.
        /// </summary>
        internal struct Cost {
            internal string Item;
            internal int Amount;
            internal Cost(string i, int a) { Item = i; Amount = a; }
        }

        /// <summary>
        /// One table row. Only the six fields are stored, and every other property is rebuilt from
        /// Set and Kind on each read. For example, Jotun with Brama gives prefab
        /// MagiaRuniczna_Palisada971_jotun_brama and token piece_mr971_jotun_brama.
        /// </summary>
        internal sealed class Entry {
            internal Set Set;
            internal Kind Kind;
            internal string Pl;
            internal string En;
            internal Cost[] Costs;
            internal string Station;

            /// <summary>
            /// Any value that is not matched falls to the last branch, so it reads as jotun here
            /// and as brama in KindKey.
            /// </summary>
            internal string SetKey { get { return Set == Set.Grafit ? "grafit" : (Set == Set.Fiolet ? "fiolet" : "jotun"); } }
            internal string KindKey { get { return Kind == Kind.Pale ? "pale" : (Kind == Kind.Palisada ? "palisada" : "brama"); } }
            internal string Prefab { get { return "MagiaRuniczna_Palisada971_" + SetKey + "_" + KindKey; } }
            internal string TokenKey { get { return "piece_mr971_" + SetKey + "_" + KindKey; } }
            /// <summary>
            /// Holds no set part, so the three sets of one kind share a single Descs row.
            /// </summary>
            internal string DescKey { get { return "piece_mr971_" + KindKey + "_desc"; } }
            internal string Resource { get { return "MagiaRuniczna.Palisada971." + SetKey + "_" + KindKey + ".glb"; } }
            internal string Category { get { return MagiaPalisada971Rules.CategoryOf(Set); } }
            /// <summary>
            /// Only Grafit counts as stone; Fiolet and Jotun both report Wood.
            /// </summary>
            internal bool Stone { get { return Set == Set.Grafit; } }
            internal string MaterialType { get { return Stone ? "Stone" : "Wood"; } }
            internal string[] Donors { get { return MagiaPalisada971Rules.DonorsOf(Kind); } }
            internal float Height { get { return MagiaPalisada971Rules.HeightOf(Kind); } }
        }

        // All "Rune World", so every set's stakes, gate and palisade end up together.
        internal static string CategoryOf(Set s) { return "Rune World"; }

        /// <summary>
        /// Short builders that keep the All table readable; params lets each row list any number of
        /// costs.
        /// </summary>
        private static Cost C(string i, int a) { return new Cost(i, a); }
        private static Entry E(Set s, Kind k, string pl, string en, string st, params Cost[] c) {
            return new Entry { Set = s, Kind = k, Pl = pl, En = en, Station = st, Costs = c };
        }

        /// <summary>
        /// Rows are grouped by set. Grafit uses the stonecutter and the other two sets use the
        /// workbench. Each row lists two or three costs, and SelfTest rejects fewer than two.
        /// </summary>
        internal static readonly Entry[] All = new Entry[] {
            E(Set.Grafit, Kind.Pale,     "Grafitowe pale",          "Graphite stakes",           StationStone, C("Stone", 6), C("Coal", 2)),
            E(Set.Grafit, Kind.Palisada, "Grafitowa palisada",      "Graphite palisade",         StationStone, C("Stone", 8), C("Coal", 2)),
            E(Set.Grafit, Kind.Brama,    "Grafitowa brama palisady","Graphite palisade gate",    StationStone, C("Stone", 12), C("Iron", 2), C("Coal", 4)),

            E(Set.Fiolet, Kind.Pale,     "Fioletowe pale",          "Violet wood stakes",        StationWood,  C("Wood", 6), C("Blueberries", 2)),
            E(Set.Fiolet, Kind.Palisada, "Fioletowa palisada",      "Violet wood palisade",      StationWood,  C("Wood", 8), C("Blueberries", 2)),
            E(Set.Fiolet, Kind.Brama,    "Fioletowa brama palisady","Violet palisade gate",      StationWood,  C("Wood", 12), C("BronzeNails", 4), C("Blueberries", 4)),

            E(Set.Jotun, Kind.Pale,      "Jotunowe pale",           "Jotun wood stakes",         StationWood,  C(JotunWood, 12), C("BlackMetal", 1)),
            E(Set.Jotun, Kind.Palisada,  "Jotunowa palisada",       "Jotun wood palisade",       StationWood,  C(JotunWood, 16), C("BlackMetal", 1)),
            E(Set.Jotun, Kind.Brama,     "Jotunowa brama palisady", "Jotun palisade gate",       StationWood,  C(JotunWood, 24), C("IronNails", 4), C("BlackMetal", 1)),
        };

        /// <summary>
        /// Linear scan that returns the first match, or null when the pair is absent, so callers
        /// must handle null.
        /// </summary>
        internal static Entry Find(Set s, Kind k) {
            foreach (Entry e in All) { if (e.Set == s && e.Kind == k) { return e; } }
            return null;
        }

        /// <summary>
        /// Builds a new array on each call. Brama, and any other value, takes the default gate and
        /// door donors.
        /// </summary>
        internal static string[] DonorsOf(Kind k) {
            switch (k) {
                case Kind.Pale:     return new string[] { "piece_sharpstakes", "piece_stakewall", WoodMatDonor };
                case Kind.Palisada: return new string[] { "piece_stakewall", WoodMatDonor };
                default:            return new string[] { "wood_gate", "wood_door" };
            }
        }

        /// <summary>
        /// Each row holds the description key, then the Polish text, then the English text. The
        /// keys match Entry.DescKey for the three kinds.
        /// </summary>
        internal static readonly string[,] Descs = new string[,] {
            { "piece_mr971_pale_desc",     "Rząd zaostrzonych pali, 2 metry szerokości. Rani wrogów, którzy na nie wbiegną, i sam się przy tym zużywa, jak pale z gry.",
                                           "A 2 metre row of sharpened stakes. Hurts enemies that run into them and wears down doing so, like the game's stakes." },
            { "piece_mr971_palisada_desc", "Ściana z zaostrzonych bali, 2 metry szerokości. Łączy się z kolejnymi odcinkami palisady i bramą.",
                                           "A wall of sharpened logs, 2 metres wide. Snaps to further palisade sections and the gate." },
            { "piece_mr971_brama_desc",    "Dwuskrzydłowa brama do palisady, 2 metry szerokości. Otwiera się i zamyka jak brama z gry.",
                                           "A double-leaf palisade gate, 2 metres wide. Opens and closes like the game's gate." },
        };

        // Source pieces whose existing sub-meshes carry these inner materials, reused rather than duplicated.
        internal static readonly string[] GrafitStoneSrc = new string[] { "MagiaRuniczna_Grafit_Piece_grausten_wall_2x2", "MagiaRuniczna_Grafit_stone_wall_2x1" };
        internal static readonly string[] GrafitVeinSrc = new string[] { "MagiaRuniczna_Grafit_blackmarble_1x1", "MagiaRuniczna_Grafit_stone_wall_2x1" };
        internal static readonly string[] FioletGrainSrc = new string[] { "MagiaRuniczna_Fiolet_woodwall" };
        internal static readonly string[] FioletBarkSrc = new string[] { "MagiaRuniczna_Fiolet_darkwood_beam4x4", "MagiaRuniczna_Fiolet_wood_pole", "MagiaRuniczna_Fiolet_woodwall" };

        internal enum Role { GrafitStone, GrafitVein, Rune, Carving, Iron, FioletGrain, FioletBark, FioletEnd, Rope, JotunWood, JotunEnd, Other }

        /// <summary>
        /// Trims the name and cuts it at the first dot, so "FioletGrain.001" maps to FioletGrain. A
        /// null name gives Other. A name starting with a dot is left uncut, because only dot &gt; 0
        /// triggers the cut.
        /// </summary>
        internal static Role RoleOf(string mat) {
            string k = (mat ?? "").Trim();
            int dot = k.IndexOf('.');
            if (dot > 0) { k = k.Substring(0, dot); }
            switch (k) {
                case "GrafitStone": return Role.GrafitStone;
                case "GrafitVein": return Role.GrafitVein;
                case "RuneSilver": return Role.Rune;
                case "CarvingShadow": return Role.Carving;
                case "Iron": return Role.Iron;
                case "FioletGrain": return Role.FioletGrain;
                case "FioletBark": return Role.FioletBark;
                case "FioletEnd": return Role.FioletEnd;
                // Both rope names share one role; FlatColor tells them apart by set instead.
                case "RopeFiolet": case "RopeJotun": return Role.Rope;
                case "JotunWood": return Role.JotunWood;
                case "JotunEnd": return Role.JotunEnd;
                default: return Role.Other;
            }
        }

        /// <summary>
        /// Returns a new three-value colour on each call. Only Carving, Iron and Rope have their
        /// own values, and every other role gets the same default. The set matters only for Rope:
        /// Fiolet gets one tint, while Grafit and Jotun share the other.
        /// </summary>
        internal static float[] FlatColor(Role r, Set s) {
            switch (r) {
                case Role.Carving: return new float[] { 0.06f, 0.065f, 0.075f };
                case Role.Iron: return new float[] { 0.2f, 0.2f, 0.22f };
                case Role.Rope: return s == Set.Fiolet ? new float[] { 0.3f, 0.22f, 0.32f } : new float[] { 0.42f, 0.36f, 0.27f };
                default: return new float[] { 0.35f, 0.33f, 0.36f };
            }
        }

        /// <summary>
        /// Each height equals the top of that kind's colliders: stakes 1.8 tall fit under 2,
        /// palisade 2.6, gate posts reach 2.7 under 2.8.
        /// </summary>
        internal static float HeightOf(Kind k) {
            switch (k) { case Kind.Palisada: return 2.6f; case Kind.Pale: return 2f; default: return 2.8f; }
        }

        /// <summary>
        /// Centre and full size on each axis; half the size lies on each side of the centre.
        /// </summary>
        internal struct Box {
            internal float Cx, Cy, Cz, Sx, Sy, Sz;
            internal Box(float cx, float cy, float cz, float sx, float sy, float sz) { Cx = cx; Cy = cy; Cz = cz; Sx = sx; Sy = sy; Sz = sz; }
        }

        /// <summary>
        /// The stakes box spans y 0 to 1.8 and the palisade box y 0 to 2.6. The gate uses two 0.26
        /// wide posts at x ±1.03 and a lintel 2.3 wide centred at y 2.55. The gap between the
        /// posts, from -0.9 to 0.9, has no box below the lintel.
        /// </summary>
        internal static Box[] Colliders(Kind k) {
            switch (k) {
                case Kind.Pale:     return new Box[] { new Box(0f, 0.9f, 0f, 2f, 1.8f, 0.34f) };
                case Kind.Palisada: return new Box[] { new Box(0f, 1.3f, 0f, 2f, 2.6f, 0.36f) };
                default: return new Box[] {
                    new Box(-1.03f, 1.35f, 0f, 0.26f, 2.7f, 0.32f),
                    new Box(1.03f, 1.35f, 0f, 0.26f, 2.7f, 0.32f),
                    new Box(0f, 2.55f, 0f, 2.3f, 0.3f, 0.3f)
                };
            }
        }

        /// <summary>
        /// Reaches wider (2.2 against 2) and much deeper (1.4 against 0.34) than the stakes
        /// collider.
        /// </summary>
        internal static readonly Box StakeAoe = new Box(0f, 0.8f, 0f, 2.2f, 1.6f, 1.4f);

        internal const float Width = 2f;
        internal const float HingeX = 0.88f;
        internal const float LeafLen = 0.8f;
        internal const float LeafH = 2.2f;
        internal const float LeafThick = 0.18f;
        /// <summary>
        /// Spans x 0.06 to 0.80 (0.43 ± 0.37), so the leaf lies to one side of its local origin,
        /// with about LeafLen of length.
        /// </summary>
        internal static readonly Box LeafBox = new Box(0.43f, 1.05f, 0f, 0.74f, 2.2f, 0.18f);
        internal const float OpenDeg = 90f;
        internal const float OpenSec = 1f;

        /// <summary>
        /// State 1 gives left -90 and right 270. State -1 gives left 90 and right 90. Any other
        /// state closes the gate at left 0 and right 180. Right always equals 180 minus left, so
        /// the two leaves mirror each other.
        /// </summary>
        internal static void LeafAngles(int state, out float left, out float right) {
            float a = state == 1 ? OpenDeg : (state == -1 ? -90f : 0f);
            left = -a;
            right = 180f + a;
        }

        /// <summary>
        /// Moves by at most maxStep and snaps exactly onto target once within reach. For example,
        /// with target 90 and step 30, a value of 0 gives 30 and a value of 80 gives 90.
        /// </summary>
        internal static float Approach(float cur, float target, float maxStep) {
            float d = target - cur;
            if (Math.Abs(d) <= maxStep) { return target; }
            return cur + Math.Sign(d) * maxStep;
        }

        /// <summary>
        /// Every kind gets the same four points: both ends at x ±1 (half of Width), at ground level
        /// and at height 2.
        /// </summary>
        internal static float[][] SnapPoints(Kind k) {
            float h = 2f;
            return new float[][] { new float[] { -1f, 0f, 0f }, new float[] { 1f, 0f, 0f }, new float[] { -1f, h, 0f }, new float[] { 1f, h, 0f } };
        }

        internal const float IconFov = 22f;
        internal const float IconDist = 1.15f;
        internal const float CullScreen = 0.012f;

        /// <summary>
        /// Flags duplicate prefab names, tokens or Polish names, fewer than two costs, a station
        /// that MagiaBudowle938Rules.StationValid refuses, and empty donor lists.
        /// </summary>
        internal static bool SelfTest(out string why) {
            List<string> bad = new List<string>();
            HashSet<string> prefabs = new HashSet<string>();
            HashSet<string> tokens = new HashSet<string>();
            HashSet<string> names = new HashSet<string>();
            foreach (Entry e in All) {
                if (!prefabs.Add(e.Prefab)) { bad.Add("prefab " + e.Prefab); }
                if (!tokens.Add(e.TokenKey)) { bad.Add("token " + e.TokenKey); }
                if (!names.Add(e.Pl)) { bad.Add("nazwa " + e.Pl); }
                if (e.Costs == null || e.Costs.Length < 2) { bad.Add("koszt " + e.Pl); }
                if (!MagiaBudowle938Rules.StationValid(e.Station)) { bad.Add("stół " + e.Station); }
                if (e.Donors.Length == 0) { bad.Add("dawca " + e.Pl); }
            }
            why = string.Join("; ", bad.ToArray());
            // A table that does not hold exactly nine rows also fails, but adds no text to why.
            return bad.Count == 0 && All.Length == 9;
        }
    }
}
