/*
 * Server-side rules for Odin's Well and rainbow trees. A well request is checked against a fixed
 * sequence of conditions, and the first failure picks a message in English or Polish. Zone markers
 * pack two int coordinates into one long and are stored as a count-prefixed byte array. A seeded
 * integer hash drives zone rolls, the reserve shuffle, tree variants and hue jitter, so the same
 * seed and coordinates always give the same result. Cauldron recipe names are built from a numeric
 * id and parsed back to it.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    // 0.40.966: decyzja Studni Odyna, warianty tęczowych drzew, znaczniki stref (pakowanie),
    // losowanie i rezerwa drzew, przepisy kociołka po numerze.
    internal static class MagiaRules966
    {
        // Słup światła nad studnią po zgodzie (s).
        internal const double FlareSec = 10.0;

        // ===== Studnia ======================================================
        internal enum WellDecision { Ok = 0, Granted = 0, NoWell, BadIndex, Locked, Cooldown, Busy, Night }

        /// <summary>
        /// Server decision for a well request, checked in this order: the well's ZDO, the entry
        /// number, the boss lock, the entry's cooldown (until, world seconds), a running event
        /// (busyUntil with busyEv ≥ 0), night-only.
        /// </summary>
        internal static WellDecision Decide(bool hasWell, int index, int count, bool unlocked,
            long cdUntil, long busyUntil, int busyEv, double now, bool nightOnly, bool isNight)
        {
            // The first failing check wins: index 3 with count 3 returns BadIndex even when the
            // well is also locked and cooling down.
            if (!hasWell) return WellDecision.NoWell;
            if (index < 0 || index >= count) return WellDecision.BadIndex;
            if (!unlocked) return WellDecision.Locked;
            // A cdUntil of 0 or less means no cooldown, and a negative busyEv means no running
            // event whatever busyUntil holds.
            if (cdUntil > 0L && now < cdUntil) return WellDecision.Cooldown;
            if (busyEv >= 0 && busyUntil > 0L && now < busyUntil) return WellDecision.Busy;
            if (nightOnly && !isNight) return WellDecision.Night;
            return WellDecision.Ok;
        }

        internal static string DecisionText(WellDecision d, bool en)
        {
            // Ok and Granted share the value 0 and fall through to default, which returns an empty
            // string.
            switch (d)
            {
                case WellDecision.NoWell: return en ? "The well does not answer (not loaded)." : "Studnia nie odpowiada (niewczytana).";
                case WellDecision.BadIndex: return en ? "Unknown entry." : "Nieznana pozycja.";
                case WellDecision.Locked: return en ? "Locked – defeat the required boss first." : "Zablokowane – najpierw pokonaj wymaganego bossa.";
                case WellDecision.Cooldown: return en ? "Still on cooldown." : "Jeszcze trwa odnowienie.";
                case WellDecision.Busy: return en ? "Another event from this well is still under way." : "Trwa jeszcze inne wydarzenie z tej studni.";
                case WellDecision.Night: return en ? "This event happens only at night." : "To wydarzenie zdarza się tylko nocą.";
                default: return "";
            }
        }

        // ===== Znaczniki stref ==============================================
        internal static long Pack(int x, int z) { return ((long)x << 32) | (uint)z; }

        /// <summary>
        /// The arithmetic shift restores x's sign, and casting the low 32 bits back to int restores
        /// z's; Pack(−1, −2) unpacks to −1 and −2.
        /// </summary>
        internal static void Unpack(long k, out int x, out int z) { x = (int)(k >> 32); z = (int)(k & 0xFFFFFFFFL); }

        /// <summary>Liczba znaczników (4 bajty) i po 8 bajtów każdy.</summary>
        internal static byte[] Encode(ICollection<long> set)
        {
            int n = set != null ? set.Count : 0;
            // Three markers take 4 + 24 = 28 bytes; a null set writes only a count of 0.
            var b = new byte[4 + 8 * n];
            BitConverter.GetBytes(n).CopyTo(b, 0);
            int o = 4;
            if (set != null) foreach (long v in set) { BitConverter.GetBytes(v).CopyTo(b, o); o += 8; }
            return b;
        }

        internal static HashSet<long> Decode(byte[] b)
        {
            var s = new HashSet<long>();
            if (b == null || b.Length < 4) return s;
            // A negative count reads nothing. With n = 5 and 20 bytes, only the entries at offsets
            // 4 and 12 fit, so two are read; repeated values collapse in the set.
            int n = BitConverter.ToInt32(b, 0);
            // Ucięty zapis: czytane tylko pełne wpisy.
            for (int i = 0; i < n && 4 + 8 * i + 8 <= b.Length; i++) s.Add(BitConverter.ToInt64(b, 4 + 8 * i));
            return s;
        }

        // ===== Losowanie i rezerwa ==========================================
        private static uint Mix(int seed, int x, int z, uint salt)
        {
            unchecked
            {
                // Unchecked arithmetic lets the products wrap; each input gets its own odd
                // multiplier before the XOR.
                uint h = (uint)seed * 0x9E3779B1u ^ (uint)x * 0x85EBCA77u ^ (uint)z * 0xC2B2AE3Du ^ salt * 0x27D4EB2Fu;
                h ^= h >> 15; h *= 0x2C1B3C6Du; h ^= h >> 12; h *= 0x297A2D39u; h ^= h >> 15;
                return h;
            }
        }

        /// <summary>
        /// Dividing by 2³² maps the hash into [0, 1), never reaching 1.
        /// </summary>
        private static double U(int seed, int x, int z, uint salt) { return Mix(seed, x, z, salt) / 4294967296.0; }

        /// <summary>
        /// Salt 966 separates this roll from the other draws on the same coordinates; chance 0
        /// never passes and chance 1 always does.
        /// </summary>
        internal static bool Roll(int seed, int zx, int zz, float chance) { return U(seed, zx, zz, 966u) < chance; }

        // Najmniej 3 drzewa na świat, raz (minDone po osiągnięciu).
        internal const int MinTrees = 3;

        internal static int TopUpNeeded(int placed, bool minDone, int reserve)
        {
            if (minDone) return 0;
            // With placed 1 and reserve 5, 2 are needed; with reserve 1, only 1. A negative placed
            // counts as 0.
            int need = Math.Max(0, MinTrees - Math.Max(0, placed));
            return Math.Max(0, Math.Min(need, reserve));
        }

        internal static List<long> ShuffleReserve(IList<long> cand, int seed)
        {
            var l = cand != null ? new List<long>(cand) : new List<long>();
            // Sorting the copy makes the result depend only on the candidate values and the seed,
            // not on the caller's order.
            l.Sort();
            for (int i = l.Count - 1; i > 0; i--)
            {
                // Fisher–Yates from the end: U is below 1, so j falls in 0..i; the index and the
                // list length take the place of coordinates.
                int j = (int)(U(seed, i, l.Count, 9661u) * (i + 1));
                long t = l[i]; l[i] = l[j]; l[j] = t;
            }
            return l;
        }

        internal static bool FarEnough(float x, float z, IList<float> xs, IList<float> zs, float min)
        {
            if (xs == null || zs == null) return true;
            for (int i = 0; i < xs.Count && i < zs.Count; i++)
            {
                float dx = xs[i] - x, dz = zs[i] - z;
                // A distance exactly equal to min still passes; only pairs up to the shorter list
                // are compared, and empty lists pass.
                if (dx * dx + dz * dz < min * min) return false;
            }
            return true;
        }

        // ===== Warianty tęczowych drzew ======================================
        internal sealed class Variant
        {
            internal float LeanX, LeanZ, Twist, WidthMul, CrownMul, CrownYMul, HuePhase;
            internal bool MirrorX;
        }

        /// <summary>
        /// Entry 0 is the neutral shape; the entry count sets the modulo in VariantOf and the valid
        /// stored range in VariantFrom.
        /// </summary>
        internal static readonly Variant[] Variants =
        {
            new Variant { LeanX = 0f, LeanZ = 0f, Twist = 0f, WidthMul = 1f, CrownMul = 1f, CrownYMul = 1f, HuePhase = 0f, MirrorX = false },
            new Variant { LeanX = 2.5f, LeanZ = -1.5f, Twist = 70f, WidthMul = 0.95f, CrownMul = 1.06f, CrownYMul = 0.96f, HuePhase = 0.25f, MirrorX = true },
            new Variant { LeanX = -2f, LeanZ = 3f, Twist = 155f, WidthMul = 1.05f, CrownMul = 0.94f, CrownYMul = 0.98f, HuePhase = 0.5f, MirrorX = false },
            new Variant { LeanX = 1f, LeanZ = 2.5f, Twist = 240f, WidthMul = 1.02f, CrownMul = 1.08f, CrownYMul = 0.93f, HuePhase = 0.75f, MirrorX = true },
        };

        internal static int VariantOf(float x, float z)
        {
            // Flooring to whole units gives every point in one unit square the same variant; seed
            // 0 keeps it the same in every world.
            int ix = (int)Math.Floor(x), iz = (int)Math.Floor(z);
            return (int)(Mix(0, ix, iz, 9660u) % (uint)Variants.Length);
        }

        /// <summary>Wariant zapisany w ZDO (1..4) ma pierwszeństwo; 0 albo zły = z pozycji.</summary>
        internal static int VariantFrom(int stored, float x, float z)
        {
            // Stored values are 1-based, so 0 means none: stored 2 gives index 1, while stored 7
            // falls back to the position.
            if (stored >= 1 && stored <= Variants.Length) return stored - 1;
            return VariantOf(x, z);
        }

        internal static float HuePhaseOf(int v, float x, float z)
        {
            if (v < 0 || v >= Variants.Length) v = 0;
            // Adds jitter in [0, 0.1) per whole-unit position under its own salt; variant 3's 0.75
            // plus 0.08 gives 0.83.
            double j = U(0, (int)Math.Floor(x), (int)Math.Floor(z), 9662u) * 0.1;
            double h = Variants[v].HuePhase + j;
            h -= Math.Floor(h);
            return h >= 1.0 ? 0f : (float)h;
        }

        // ===== Przepisy kociołka ============================================
        internal const string RecipePrefix = "Recipe_MR964_";

        internal static string RecipeName(int id) { return RecipePrefix + id; }

        internal static bool TryParseRecipeId(string name, out int id)
        {
            id = 0;
            if (string.IsNullOrEmpty(name) || !name.StartsWith(RecipePrefix, StringComparison.Ordinal)) return false;
            string s = name.Substring(RecipePrefix.Length);
            // Cuts the instance suffix, so "Recipe_MR964_12(Clone)" parses to 12.
            int c = s.IndexOf("(Clone)", StringComparison.Ordinal);
            if (c >= 0) s = s.Substring(0, c);
            // Ids of 0 or less return false, yet id may still hold the parsed value.
            return int.TryParse(s.Trim(), out id) && id > 0;
        }

        internal static string FixMeadBase(string prefab)
        {
            // Only this exact name is rewritten; every other prefab passes through unchanged.
            return prefab == "MeadBaseLightfoot" ? "MeadBaseLightFoot" : prefab;
        }

        /// <summary>Esencja jest twardym wymogiem przepisu tylko bez przepływu (z przepływem płaci się z puli).</summary>
        internal static bool EssenceAsRequirement(int cost, bool flowOn) { return cost > 0 && !flowOn; }
    }

    // 0.40.987: przywołania Odyna przy studni.
    internal static class MagiaOdyn987
    {
        // Stwory przywołane na lądzie pojawiają się do tylu metrów od studni.
        internal const float SummonRadius = 180f;
    }
}
