/*
 * Turns a killed enemy's strength, biome and stars into a number of essence shards. It also holds
 * the arithmetic for merging shards into essence and for shaping the shard mesh and its collider.
 * TierOf picks a tier from base health, ParseSpec and ParseBiomes read configuration strings into
 * a drop rule and a biome multiplier table, and Eligible filters which kills count. Roll combines
 * all of these with two random numbers into a shard count, while Merge and ShardPointsTenths split
 * shards into essence and price a single shard. ShardWidth and ShardVertex map unit-space vertices
 * onto the tapered, tilted shard, and SelfTest checks everything without the game engine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MagiaRuniczna
{
    /// <summary>
    /// Esencja w formie odłamka kryształu z każdego zabitego wroga,
    /// zależnie od jego bazowego zdrowia (im mocniejszy – tym lepszy udział), akumulowana na stosie,
    /// z możliwością scalenia N odłamków w Esencję. Czyste reguły (testowane) + wpisy prefabu.
    /// </summary>
    internal static class MagiaOdlamek955Rules
    {
        internal const string PrefabName = "MagiaRuniczna_OdlamekEsencji";
        internal const string Token      = "$item_mr_odlamek955";
        internal const string ResIcon    = "MagiaRuniczna.Odlamek.icon.png";

        internal const string Section    = "0 - Esencja (synchronizowane)";
        internal const string KOn        = "OdlamkiZWrogowV1";
        internal const string KWeak      = "OdlamkiSlabyV1";
        internal const string KMid       = "OdlamkiSredniV1";
        internal const string KStrong    = "OdlamkiMocnyV1";
        internal const string KBoss      = "OdlamkiBossV1";
        internal const string KBiomes    = "OdlamkiBiomyV1";
        internal const string KStars     = "OdlamkiGwiazdkaV1";
        internal const string KStack     = "OdlamekStosV1";
        internal const string KMerge     = "ScalanieOdlamkowV1";

        /// <summary>
        /// Drop specs use the chance:min-max form that TryParseSpec reads, so 0.25:1-2 means a 25%
        /// chance of dropping 1 to 2 shards.
        /// </summary>
        internal const string WeakDefault    = "0.25:1-2";
        internal const string MidDefault     = "0.60:1-3";
        internal const string StrongDefault  = "1:3-8";
        internal const string BossDefault    = "1:30-60";
        /// <summary>
        /// Comma-separated name:multiplier pairs. ParseBiomes always loads this list first, so any
        /// biome missing from a user string keeps the multiplier it has here.
        /// </summary>
        internal const string BiomesDefault  =
            "Meadows:1,BlackForest:1.25,Swamp:1.5,Mountain:1.75,Plains:2,Mistlands:2.5,AshLands:3,DeepNorth:3,Ocean:1.25";
        /// <summary>
        /// Passed to Roll as starK, a value of 0.5 adds half of the base count for each star.
        /// </summary>
        internal const float  StarDefault    = 0.5f;
        internal const int    StackDefault   = 200;
        /// <summary>
        /// Used as Merge's per value, 100 turns 257 shards into 2 essence with 57 left over.
        /// </summary>
        internal const int    MergeDefault   = 100;

        /// <summary>
        /// Base-health thresholds for TierOf: below 100 is weak, below 500 is mid, and anything
        /// else is strong.
        /// </summary>
        internal const float WeakBelow  = 100f;
        internal const float MidBelow   = 500f;
        /// <summary>
        /// SelfTest multiplies twice a shard's half-length by this factor to check its size when
        /// lying on the ground.
        /// </summary>
        internal const float GroundScale = 3f;
        /// <summary>
        /// ColliderSize pads the mesh by ColliderPad on each side and never goes below ColliderMin.
        /// </summary>
        internal const float ColliderMin = 0.06f;
        internal const float ColliderPad = 0.01f;
        /// <summary>
        /// Shape constants for ShardVertex and ShardWidth: overall scale, length along x, narrowing
        /// of y and z, width at the base (ShardBack) and at the tip (ShardTip), and the exponent of
        /// the taper curve.
        /// </summary>
        internal const float ShardScale  = 0.6f;
        internal const float ShardLen    = 0.85f;
        internal const float ShardNarrowY = 0.52f;
        internal const float ShardNarrowZ = 0.50f;
        internal const float ShardBack    = 0.62f;
        internal const float ShardTip     = 0.20f;
        internal const float ShardTaperPow = 1.8f;

        internal enum Tier { Slaby, Sredni, Mocny, Boss }

        /// <summary>
        /// The boss flag overrides health, so a 50-health boss is still Tier.Boss. Both thresholds
        /// are exclusive, so exactly 100 is Sredni and exactly 500 is Mocny.
        /// </summary>
        internal static Tier TierOf(float baseHealth, bool boss)
        {
            if (boss) return Tier.Boss;
            if (baseHealth < WeakBelow) return Tier.Slaby;
            if (baseHealth < MidBelow) return Tier.Sredni;
            return Tier.Mocny;
        }

        /// <summary>
        /// A drop rule: Chance is compared with Roll's first random number, and Min..Max is an
        /// inclusive count range, all already clamped by TryParseSpec.
        /// </summary>
        internal struct Spec { public float Chance; public int Min; public int Max; }

        /// <summary>
        /// Falls back to the second string when the first does not parse. The fallback's result is
        /// returned even if it fails too, so callers pass a known-good default, as SelfTest does
        /// with xx and MidDefault.
        /// </summary>
        internal static Spec ParseSpec(string s, string fallback)
        {
            Spec res;
            if (TryParseSpec(s, out res)) return res;
            TryParseSpec(fallback, out res);
            return res;
        }
        /// <summary>
        /// Accepts chance:min or chance:min-max, with the chance read in the invariant culture and
        /// a comma allowed as decimal separator. Out-of-range values are clamped rather than
        /// rejected: 2:5-3 yields chance 1, Min 5, Max 5.
        /// </summary>
        static bool TryParseSpec(string s, out Spec r)
        {
            r = new Spec();
            if (string.IsNullOrEmpty(s)) return false;
            string[] colon = s.Split(':');
            // A string with no colon, or with more than one, is rejected.
            if (colon.Length != 2) return false;
            string[] dash = colon[1].Split('-');
            if (dash.Length < 1 || dash.Length > 2) return false;
            if (!float.TryParse(colon[0].Replace(',', '.'), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out r.Chance)) return false;
            if (!int.TryParse(dash[0], out r.Min)) return false;
            // A single number means a fixed count: Max starts equal to Min and is overwritten only
            // when a range is given.
            r.Max = r.Min;
            if (dash.Length == 2 && !int.TryParse(dash[1], out r.Max)) return false;
            if (r.Chance < 0f) r.Chance = 0f;
            if (r.Chance > 1f) r.Chance = 1f;
            if (r.Min < 0) r.Min = 0;
            if (r.Max < r.Min) r.Max = r.Min;
            if (r.Max > 1000) r.Max = 1000;
            return true;
        }

        /// <summary>
        /// Builds the table in two passes, defaults first and then the user string, so user entries
        /// overwrite defaults of the same name. Lookups ignore case. Entries with no name before
        /// the colon, an unparsable value, or a multiplier outside 0..20 are skipped. Null input
        /// yields only the defaults.
        /// </summary>
        internal static Dictionary<string, float> ParseBiomes(string s)
        {
            var d = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            foreach (var src in new[] { BiomesDefault, s ?? "" })
            {
                foreach (var part in src.Split(','))
                {
                    int c = part.IndexOf(':');
                    if (c <= 0) continue;
                    float k;
                    if (!float.TryParse(part.Substring(c + 1).Replace(',', '.'),
                            NumberStyles.Float, CultureInfo.InvariantCulture, out k)) continue;
                    if (k < 0f || k > 20f) continue;
                    d[part.Substring(0, c).Trim()] = k;
                }
            }
            return d;
        }

        /// <summary>
        /// Returns 1 for a missing table, a null biome or an unknown name, so unlisted biomes leave
        /// the roll unscaled.
        /// </summary>
        internal static float BiomeMul(Dictionary<string, float> d, string biome)
        {
            float k;
            if (d == null || biome == null || !d.TryGetValue(biome, out k)) return 1f;
            return k;
        }

        /// <summary>
        /// A kill counts only when the feature is on and the victim is not a player, not tamed, not
        /// of the player faction and not summoned.
        /// </summary>
        internal static bool Eligible(bool on, bool isPlayer, bool tamed, bool playerFaction, bool summon)
        {
            return on && !isPlayer && !tamed && !playerFaction && !summon;
        }

        /// <summary>
        /// u01 decides whether anything drops and u01b picks the count; both are expected in [0,1).
        /// The count is then scaled by the biome multiplier and by 1 + stars × starK, rounded up,
        /// and capped at 5000.
        /// </summary>
        internal static int Roll(Spec s, float biomeMul, int stars, float starK, double u01, double u01b)
        {
            // Because the test is u01 >= Chance, a chance of 0 never drops and a chance of 1 drops
            // for any u01 below 1.
            if (u01 >= s.Chance || s.Max <= 0) return 0;
            // Uniform pick over Min..Max inclusive. For 30-60, u01b of 0.9999 gives 30 +
            // floor(0.9999 × 31) = 60.
            int n = s.Min + (int)Math.Floor(u01b * (s.Max - s.Min + 1));
            // Guards against u01b of exactly 1, which would otherwise land one past Max.
            if (n > s.Max) n = s.Max;
            // Negative stars or starK count as zero, so they never shrink the count. For example,
            // StrongDefault with u01b 0 gives 3; biome 2 and two stars at 0.5 then give 3 × 2 × 2
            // = 12.
            double rii = biomeMul * (1.0 + Math.Max(0, stars) * Math.Max(0f, starK));
            // The tiny subtraction stops whole-number products that carry float error, such as
            // 12.0000001, from rounding up to 13.
            int outv = (int)Math.Ceiling(n * rii - 1e-9);
            return Math.Max(0, Math.Min(5000, outv));
        }

        /// <summary>
        /// Integer division: 257 shards at 100 each give 2 essence and 57 left over. A per below 1
        /// is treated as 1 and negative shards as 0, so the division never fails.
        /// </summary>
        internal static void Merge(int shards, int per, out int essence, out int left)
        {
            if (per < 1) per = 1;
            if (shards < 0) shards = 0;
            essence = shards / per;
            left = shards - essence * per;
        }

        /// <summary>956.1: punkty (w dziesiątych) jednego odłamka z punktów Esencji i liczby odłamków do scalenia.</summary>
        internal static int ShardPointsTenths(int perEssenceTenths, int mergePer)
        {
            // Works in tenths of a point. 1000 tenths per essence over 100 shards gives 10 each,
            // so 100 shards add back to exactly 1000. Both inputs are raised to at least 1 and the
            // result never drops below 1, so 10 tenths over 1000 shards still gives 1.
            if (mergePer < 1) mergePer = 1;
            if (perEssenceTenths < 1) perEssenceTenths = 1;
            return Math.Max(1, perEssenceTenths / mergePer);
        }

        /// <summary>956.2: zderzacz = rozmiar bryły + margines z obu stron, nie mniejszy niż minimum.</summary>
        internal static float ColliderSize(float meshSize)
        {
            // Negative mesh sizes count as zero. A 0.02 mesh gives max(0.06, 0.04) = 0.06; any
            // mesh from 0.04 up just gets the 0.01 pad on each side.
            float m = Math.Max(0f, meshSize);
            return Math.Max(ColliderMin, m + ColliderPad * 2f);
        }

        /// <summary>
        /// Half of the collider's extra size, which is the gap under the mesh when both are
        /// centred: 0.02 for a 0.02 mesh, and ColliderPad for meshes of 0.04 or more.
        /// </summary>
        internal static float BottomGap(float meshSize)
        {
            return (ColliderSize(meshSize) - Math.Max(0f, meshSize)) * 0.5f;
        }

        /// <summary>956.4: t in 0 (szeroka nasada) … 1 (ostry czubek).</summary>
        internal static float ShardWidth(float t)
        {
            // Clamps t, then widens linearly from 0.62 at the base to 1.0 at t 0.3. From there it
            // tapers along a power curve down to ShardTip at t 1; at t 0.85 the width is about
            // 0.48.
            t = Math.Max(0f, Math.Min(1f, t));
            if (t < 0.3f)
                return ShardBack + 0.38f * (t / 0.3f);
            return 1f
                - (1f - ShardTip) * (float)Math.Pow((t - 0.3f) / (1f - 0.3f), ShardTaperPow);
        }

        /// <summary>
        /// Stretches x by ShardLen and narrows y and z by their factors times ShardWidth(t). It
        /// then shifts z back in proportion to x and scales everything by ShardScale; x 0.07 ends
        /// at 0.07 × 0.85 × 0.6 ≈ 0.036.
        /// </summary>
        internal static void ShardVertex(float x, float y, float z, float t,
            out float ox, out float oy, out float oz)
        {
            float width = ShardWidth(t);
            float lx = x * ShardLen;
            float ly = y * ShardNarrowY * width;
            float lz = z * ShardNarrowZ * width;
            // 956.4: grot lekko ku górze.
            ox = lx * ShardScale;
            oy = (ly + x * 0.12f) * ShardScale;
            oz = (lz - x * 0.08f) * ShardScale;
        }

        // ----- self-testy (bez silnika) -----
        internal static bool SelfTest(out string detail)
        {
            var sb = new System.Text.StringBuilder();
            bool ok = true;
            // T records each failed check by name instead of stopping, so a single run reports
            // every failing rule.
            Action<bool, string> T = (cond, name) =>
            {
                if (!cond) { ok = false; sb.Append("BŁĄD " + name + "; "); }
            };
            T(TierOf(40f, false) == Tier.Slaby && TierOf(150f, false) == Tier.Sredni &&
              TierOf(600f, false) == Tier.Mocny && TierOf(5000f, true) == Tier.Boss, "siła wroga");

            var w = ParseSpec(MagiaOdlamek955Rules.WeakDefault, MagiaOdlamek955Rules.WeakDefault);
            T(Math.Abs(w.Chance - 0.25f) < 1e-6 && w.Min == 1 && w.Max == 2, "słaby 25% 1–2");

            // 956.4: odłamek – mniejszy, wąski, grubszy u góry (za grotem).
            float xr, yr, zr, xt, yt, zt;
            // Places the same vertex at the widest point and at the tip. y comes out at about
            // 0.0125 and 0.0025, a ratio of 0.2, which lies inside the 0.15–0.30 window checked
            // below.
            ShardVertex(0f, 0.04f, 0.030f, 0.3f, out xr, out yr, out zr);
            ShardVertex(0f, 0.04f, 0.030f, 1f, out xt, out yt, out zt);
            ShardVertex(0.07f, 0f, 0f, 1f, out var xm, out var ym, out var zm);
            T(yr < 0.016f && zr < 0.012f &&
              yt < yr * 0.30f && yt > yr * 0.15f &&
              ShardWidth(ShardLen) > 0.42f && ShardWidth(ShardLen) < 0.56f &&
              xm < 0.042000003f,
              "odłamek: mniejszy, wąski, ostry, grubszy u góry");

            // xx has no colon, so MidDefault's range of 1-3 is used instead.
            var bad = ParseSpec("xx", MidDefault);
            T(bad.Min == 1 && bad.Max == 3, "zły klucz → domyślny");

            var bossS = ParseSpec(BossDefault, BossDefault);
            T(Roll(bossS, 1f, 0, 0.5f, 0.0, 0.0) == 30 && Roll(bossS, 1f, 0, 0.5f, 0.0, 0.9999) == 60, "boss 30–60");

            T(Roll(w, 1f, 0, 0.5f, 0.30, 0) == 0 && Roll(w, 1f, 0, 0.5f, 0.10, 0) == 1, "szansa słabego");

            // Plains:3 overrides the default of 2, the fragment without a colon is skipped, and
            // Swamp keeps its default of 1.5.
            var b = ParseBiomes("Plains:3,śmieci");
            T(BiomeMul(b, "Plains") == 3f && BiomeMul(b, "Swamp") == 1.5f &&
              BiomeMul(b, "Nieznany") == 1f, "biomy");

            var st = ParseSpec(StrongDefault, StrongDefault);
            T(Roll(st, 2f, 2, 0.5f, 0, 0) == 12, "mocny × biom × gwiazdki");

            T(!Eligible(true, false, true, false, false) && !Eligible(true, true, false, false, false) &&
              !Eligible(true, false, false, false, true) && Eligible(true, false, false, false, false) &&
              !Eligible(false, false, false, false, false), "wykluczenia");

            int e, l;
            Merge(257, 100, out e, out l);
            T(e == 2 && l == 57, "scalanie 257 → 2 + 57");
            // 956.1: 100 odłamków = 1 Esencja, 12 odłamków = 12 pkt, scalanie bez strat.
            T(ShardPointsTenths(1000, 100) == 10 && ShardPointsTenths(1000, 100) * 12 == 120
              && ShardPointsTenths(1000, 100) * 100 == 1000, "956: 12 odłamków = 12 pkt, 100 = 1 Esencja");
            T(ShardPointsTenths(1000, 0) == 1000 && ShardPointsTenths(10, 1000) == 1, "956: punkty odłamka – granice");

            // 0.0357 × 2 × 3 ≈ 0.214, the on-ground length checked here.
            float mult = xm * 2f * GroundScale;
            T(mult > 0.17f && mult < 0.26f, "956: odłamek na ziemi ×3 (ok. 0,21 m)");

            T(BottomGap(0.02f) >= ColliderPad && BottomGap(ShardTip) >= 0.009999f &&
              ColliderSize(ColliderPad) >= ColliderMin,
              "956: dół bryły nad dołem zderzacza");

            detail = ok ? "ok" : sb.ToString();
            return ok;
        }
    }
}
