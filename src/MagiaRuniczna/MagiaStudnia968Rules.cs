/*
 * Holds pure helpers for the well event: timing curves for the light column, rejection sampling of
 * spawn points in a ring with land or water tests, compass text for messages, and the fate roll.
 * FatePool filters the shared MagiaStudnia963Rules.Events table into candidate indices. RollFate
 * then picks one by weight, multiplying by PullMul the weight of events whose Kind matches what
 * TrophyPull returns for the offered trophy. Host maps an event kind to prefab names with counts.
 * Nothing is kept between calls.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    // 0.40.968: Studnia Odyna – słup światła, pierścień miejsc dla stworów (ląd / woda),
    // kierunek w komunikacie, Rzut Losu (pula i ciąg trofeum), składy wydarzeń.
    internal static class MagiaStudnia968Rules
    {
        // ===== Słup ==========================================================
        internal const float BeamBright = 8.5f, BeamFade = 1.5f;
        /// <summary>
        /// BeamSink is how far under the well the column starts, and BeamRise is how long it takes
        /// to reach BeamHeight.
        /// </summary>
        internal const float BeamHeight = 60f, BeamRise = 1.2f, BeamSink = 3f;

        internal static float BeamAlpha(float age)
        {
            // A negative or NaN age gives 0, so a beam not yet started is invisible.
            if (float.IsNaN(age) || age < 0f) return 0f;
            if (age <= BeamBright) return 1f;
            float t = (age - BeamBright) / BeamFade;
            // After 8.5 s alpha falls linearly over 1.5 s: age 9.25 gives 0.5, and age 10 or more
            // gives 0.
            return t >= 1f ? 0f : 1f - t;
        }

        internal static float BeamTop(float age)
        {
            if (float.IsNaN(age) || age <= 0f) return 0f;
            // The top climbs linearly for 1.2 s, so age 0.6 gives 30 m; after that it stays at 60
            // m.
            return age >= BeamRise ? BeamHeight : BeamHeight * age / BeamRise;
        }

        /// <summary>Wiek słupa z czasu świata: koniec rozjaśnienia minus czas trwania.</summary>
        internal static float BeamAge(double now, long until, double flareSec)
        {
            // until − now is the time still left, so with flareSec 10 and 3 s left the age is 7.
            return (float)(flareSec - (until - now));
        }

        // ===== Miejsca ======================================================
        internal const float SpawnMinR = 40f, LandSpawnMaxR = 180f, SeaMaxR = 600f;
        /// <summary>
        /// LandMaxSlope is a height change of metres per metre, and WaterMinDepth is the depth in
        /// metres.
        /// </summary>
        internal const float LandMinAbove = 0.5f, LandMaxSlope = 0.7f, WaterMinDepth = 3f;

        /// <summary>Punkt równomiernie w pierścieniu minR..maxR, pierwszy, który przechodzi ok.</summary>
        internal static bool PickRing(float cx, float cz, float minR, float maxR, Func<double> rnd,
            Func<float, float, bool> ok, int tries, out float x, out float z)
        {
            // The outputs default to the centre, which is what a caller gets on failure.
            x = cx; z = cz;
            // A null random source or an inverted ring returns false without sampling.
            if (rnd == null || maxR < minR) return false;
            double a2 = minR * (double)minR, b2 = maxR * (double)maxR;
            for (int i = 0; i < tries; i++)
            {
                double ang = rnd() * 2.0 * Math.PI;
                // Taking the square root of a uniform value between the squared radii spreads
                // points evenly by area. With radii 40 and 180, rnd 0.5 gives sqrt(1600 +
                // 30800·0.5) ≈ 130 m, not the 110 m midpoint.
                double r = Math.Sqrt(a2 + (b2 - a2) * rnd());
                float px = cx + (float)(Math.Cos(ang) * r), pz = cz + (float)(Math.Sin(ang) * r);
                // A null predicate accepts the first sample. Each rejected sample uses up one try,
                // and tries ≤ 0 returns false at once.
                if (ok != null && !ok(px, pz)) continue;
                x = px; z = pz;
                return true;
            }
            return false;
        }

        /// <summary>Ląd: nad wodą i nie stromo (różnice ±2 m).</summary>
        internal static bool LandOk(float x, float z, float water, Func<float, float, float> h)
        {
            if (h == null) return false;
            float c = h(x, z);
            // The point must lie at least 0.5 m above the water level, and a NaN height rejects
            // it.
            if (float.IsNaN(c) || c < water + LandMinAbove) return false;
            // Central differences over 4 m give the gradient: heights 12 and 10 at x±2 give gx
            // 0.5, and with gz 0 the magnitude 0.5 passes the 0.7 limit. A NaN neighbour makes the
            // magnitude NaN, which fails the comparison.
            float gx = (h(x + 2f, z) - h(x - 2f, z)) / 4f, gz = (h(x, z + 2f) - h(x, z - 2f)) / 4f;
            return Math.Sqrt(gx * gx + gz * gz) <= LandMaxSlope;
        }

        /// <summary>Woda: co najmniej 3 m głębokości.</summary>
        internal static bool WaterOk(float x, float z, float water, Func<float, float, float> h)
        {
            if (h == null) return false;
            float c = h(x, z);
            // Depth is water minus ground, so ground at 25 under water at 30 is 5 m deep and
            // passes.
            return !float.IsNaN(c) && water - c >= WaterMinDepth;
        }

        /// <summary>
        /// Index k stands for the angle k·45° from +x toward +z, so +z reads as north; both arrays
        /// must keep this order.
        /// </summary>
        private static readonly string[] DirPl = { "na wschód", "na północny wschód", "na północ", "na północny zachód", "na zachód", "na południowy zachód", "na południe", "na południowy wschód" };
        private static readonly string[] DirEn = { "east", "north-east", "north", "north-west", "west", "south-west", "south", "south-east" };

        internal static string Bearing(float dx, float dz, bool en)
        {
            double a = Math.Atan2(dz, dx);
            // This rounds to the nearest 45° sector; Atan2 returns −π..π, so k lies in −4..4.
            int k = (int)Math.Round(a / (Math.PI / 4));
            // Negative k is folded into 0..7: dx 0 and dz −5 give k −2, which becomes 6, south.
            // Both 4 and −4 land on west.
            k = ((k % 8) + 8) % 8;
            return en ? DirEn[k] : DirPl[k];
        }

        internal static string WhereText(string name, float dx, float dz, bool en)
        {
            // The distance is rounded to tens of metres: dx 30 and dz 40 give 50, and 34 m becomes
            // 30. Math.Round sends halves to the even number, so 25 m reads 20.
            int d = (int)(Math.Round(Math.Sqrt(dx * dx + dz * dz) / 10.0) * 10.0);
            return en ? name + ": " + d + " m " + Bearing(dx, dz, true) + " of the Well."
                      : name + ": " + d + " m " + Bearing(dx, dz, false) + " od Studni.";
        }

        // ===== Rzut Losu ====================================================
        /// <summary>
        /// Indeksy zdarzeń, które los może teraz wybrać: bez samego Rzutu, odblokowane, po
        /// odnowieniu, nocne tylko nocą, z miejscem.
        /// </summary>
        internal static List<int> FatePool(Func<int, bool> unlocked, Func<int, bool> ready, bool night, Func<int, bool> place)
        {
            var l = new List<int>();
            var E = MagiaStudnia963Rules.Events;
            for (int i = 0; i < E.Length; i++)
            {
                // The fate event itself and any event without a positive weight are never
                // candidates.
                if (E[i].Kind == MagiaStudnia963Rules.Kind.Fate || E[i].Weight <= 0) continue;
                if (E[i].NightOnly && !night) continue;
                // Each null predicate lets every event through that test.
                if (unlocked != null && !unlocked(i)) continue;
                if (ready != null && !ready(i)) continue;
                if (place != null && !place(i)) continue;
                l.Add(i);
            }
            // The indices keep the order of the Events table, and RollFate walks them in that
            // order.
            return l;
        }

        // Trofeum ciągnie los ku swojemu zdarzeniu (waga ×4).
        internal const int PullMul = 4;

        internal static int RollFate(List<int> pool, string trophy, double roll)
        {
            // −1 tells the caller that nothing could be chosen.
            if (pool == null || pool.Count == 0) return -1;
            int pull = TrophyPull(trophy);
            var E = MagiaStudnia963Rules.Events;
            double sum = 0;
            foreach (int i in pool) sum += W(E[i], pull);
            // When every weight is 0, the first candidate wins.
            if (sum <= 0) return pool[0];
            if (double.IsNaN(roll) || roll < 0) roll = 0;
            // A NaN or negative roll acts as 0, and the roll is clamped just below 1 so at stays
            // under sum.
            double at = Math.Min(roll, 0.999999999) * sum;
            foreach (int i in pool)
            {
                // This walks the cumulative weights. With a wolf event of weight 2 (×4 with a wolf
                // trophy, so 8) and another of weight 3, sum is 11: roll 0.5 gives at 5.5 and
                // picks the first, and roll 0.8 gives 8.8 and picks the second.
                at -= W(E[i], pull);
                if (at < 0) return i;
            }
            // This line is reached only when float rounding leaves at at exactly zero after the
            // last subtraction.
            return pool[pool.Count - 1];
        }

        private static double W(MagiaStudnia963Rules.EventSpec e, int pull)
        {
            double w = Math.Max(0, e.Weight);
            // A negative weight counts as 0, and the pull is compared with the event's Kind as an
            // int.
            return pull >= 0 && (int)e.Kind == pull ? w * PullMul : w;
        }

        /// <summary>Rodzaj zdarzenia (Kind), ku któremu ciągnie trofeum; -1 bez ciągu.</summary>
        internal static int TrophyPull(string trophy)
        {
            // Names must match exactly, case included; any name not listed gives no pull.
            if (string.IsNullOrEmpty(trophy)) return -1;
            switch (trophy)
            {
                case "TrophyWolf": case "TrophyFenring": case "TrophyUlv": return (int)MagiaStudnia963Rules.Kind.Wolf;
                case "TrophySerpent": return (int)MagiaStudnia963Rules.Kind.Sea;
                case "TrophySkeleton": case "TrophyDraugr": case "TrophyDraugrElite": case "TrophySkeletonPoison": return (int)MagiaStudnia963Rules.Kind.Bones;
                case "TrophyDeer": case "TrophyBoar": case "TrophyNeck": return (int)MagiaStudnia963Rules.Kind.Eikthyr;
                case "TrophyGreydwarf": case "TrophyGreydwarfBrute": case "TrophyGreydwarfShaman": return (int)MagiaStudnia963Rules.Kind.Forest;
                case "TrophyFrostTroll": return (int)MagiaStudnia963Rules.Kind.Tremor;
                case "TrophyBlob": case "TrophyLeech": case "TrophyAbomination": return (int)MagiaStudnia963Rules.Kind.Niflhel;
                case "TrophyHatchling": return (int)MagiaStudnia963Rules.Kind.Drakes;
                case "TrophyGoblin": case "TrophyGoblinBrute": case "TrophyGoblinShaman": return (int)MagiaStudnia963Rules.Kind.Yagluth;
                case "TrophySeeker": case "TrophySeekerBrute": case "TrophyTick": return (int)MagiaStudnia963Rules.Kind.Seekers;
                case "TrophyCharredMelee": case "TrophyCharredArcher": return (int)MagiaStudnia963Rules.Kind.Ashen;
                default: return -1;
            }
        }

        // ===== Składy ========================================================
        private static KeyValuePair<string, int> P(string prefab, int n) { return new KeyValuePair<string, int>(prefab, n); }

        internal static KeyValuePair<string, int>[] Host(MagiaStudnia963Rules.Kind k)
        {
            // The array pairs a prefab name with a count; a kind without a case gets an empty
            // array, never null.
            switch (k)
            {
                case MagiaStudnia963Rules.Kind.Eikthyr: return new[] { P("Boar", 4), P("Neck", 4) };
                case MagiaStudnia963Rules.Kind.Forest: return new[] { P("Greydwarf", 4), P("Greydwarf_Elite", 1), P("Greydwarf_Shaman", 2) };
                case MagiaStudnia963Rules.Kind.Tremor: return new[] { P("Troll", 2) };
                case MagiaStudnia963Rules.Kind.Bones: return new[] { P("Draugr", 3), P("Draugr_Elite", 1), P("Skeleton", 3) };
                case MagiaStudnia963Rules.Kind.Niflhel: return new[] { P("Blob", 4), P("BlobElite", 2) };
                case MagiaStudnia963Rules.Kind.Drakes: return new[] { P("Hatchling", 3) };
                case MagiaStudnia963Rules.Kind.Yagluth: return new[] { P("Goblin", 4), P("GoblinShaman", 1), P("GoblinBrute", 1) };
                case MagiaStudnia963Rules.Kind.Seekers: return new[] { P("Seeker", 3), P("SeekerBrute", 1), P("Tick", 3) };
                case MagiaStudnia963Rules.Kind.Ashen: return new[] { P("Charred_Melee", 3), P("Charred_Archer", 2) };
                default: return new KeyValuePair<string, int>[0];
            }
        }
    }
}
