/*
 * Holds the beast's pure rules as static functions with no Unity object state: ZDO and config
 * keys, ranges and multipliers, spawn-spot search, server validation, tier scaling, loot, and the
 * lose, handoff and retain decisions that MagiaNiedzwiedzBeast calls. World queries such as
 * terrain height, forest factor, buildings and client trees come in as delegates. Because of that,
 * SelfTest and HeirSelfTest can run the same code against fixed lambdas. Each self-test returns
 * false with a short label at the first failing check, and a summary string on success.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace MagiaRuniczna
{
    // 0.40.581: Niedźwiedź ludożerca – czysta logika: wybór prefabu (Bjorn, zastępczo Unbjorn,
    // Wolf), miejsce pojawienia 45–70 m za plecami gracza na suchym gruncie w gęstym lesie,
    // weryfikacja serwera (30–90 m), zdrowie, cios i łupy wg poziomu, odejście po 300 m / 60 s
    // oraz oddawanie własności dziedzicowi (0.40.585).
    internal static class MagiaNiedzwiedzRules
    {
        internal const string OnKey = "NiedzwiedzLudozercaV1";
        internal const string DayChanceKey = "NiedzwiedzLudozercaSzansaNaDzienV1";
        /// <summary>
        /// ZTier and ZPrey hold the same strings that the beast's Awake reads as literals.
        /// </summary>
        internal const string KeyDay = "mr_niedz_d";
        internal const string KeyLast = "mr_niedz_last";
        internal const string ZMark = "mr_niedz";
        internal const string ZTier = "mr_niedz_tier";
        internal const string ZPrey = "mr_niedz_prey";
        internal const string ZPreyName = "mr_niedz_preyn";
        internal const string Name = "Niedźwiedź ludożerca";
        internal const string Notice = "Poluje na Ciebie bestia.";
        internal const float Scale = 1.3f;
        internal const float HealthMul = 4f;          // ×4 × (1 + 0,5 × poziom)
        internal const float DamageMul = 1.5f;        // ×1,5 × (1 + 0,2 × poziom)
        internal const float SpawnMin = 45f, SpawnMax = 70f;      // za plecami
        internal const float ValidMin = 30f, ValidMax = 90f;      // weryfikacja serwera
        /// <summary>
        /// Forest factor at or below this value counts as dense forest.
        /// </summary>
        internal const float ForestMax = 1f;                      // gęsty las
        internal const int TreesMin = 4;
        internal const float TreeRadius = 25f;
        internal const float BaseClear = 40f;
        /// <summary>
        /// Ground must be at least this many metres above the water level.
        /// </summary>
        internal const float AboveWater = 1f;
        internal const float Life = 20f * 60f;
        /// <summary>
        /// The beast gives up when the prey stays beyond 300 m, or absent, for at least 60 s.
        /// </summary>
        internal const float LoseRange = 300f, LoseSec = 60f;
        internal const float TrackEvery = 1f, TrackRange = 150f;
        internal const float WorldGap = 600f, PlayerGap = 1800f;
        internal const float R = 0.62f, G = 0.07f, B = 0.06f;     // czerwony odcień
        internal const string ZLeft = "mr_niedz_left";            // ms chwili oddania (0.40.585)
        internal const float RetainSec = 60f;                     // po oddaniu, potem znika
        /// <summary>
        /// Shared radius for choosing an heir and for keeping the beast alive after a handoff.
        /// </summary>
        internal const float HeirRange = 64f;

        // Kolejność prefabów: pierwszy istniejący wygrywa.
        internal static readonly string[] Prefabs = { "Bjorn", "Unbjorn", "Wolf" };
        /// <summary>
        /// Rejects NaN and both infinities, so unknown distances fail explicitly instead of
        /// slipping through comparisons.
        /// </summary>
        internal static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        /// <summary>
        /// Limits tiers to 0..7 for every scaling formula.
        /// </summary>
        internal static int ClampTier(int g) { return g < 0 ? 0 : (g > 7 ? 7 : g); }

        /// <summary>
        /// Returns the first name in Prefabs order that exists, and null when the delegate is null
        /// or nothing matches.
        /// </summary>
        internal static string PickPrefab(Func<string, bool> exists)
        {
            if (exists == null) return null;
            foreach (var n in Prefabs) if (exists(n)) return n;
            return null;
        }

        /// <summary>
        /// Null is not a fallback; any name other than the first prefab is.
        /// </summary>
        internal static bool IsFallback(string prefab) { return prefab != null && prefab != Prefabs[0]; }

        /// <summary>
        /// Lower factors mean denser forest: 0.8 passes, 1.1 and NaN fail.
        /// </summary>
        internal static bool Forest(float factor) { return Finite(factor) && factor <= ForestMax; }

        /// <summary>
        /// With water at 30, ground at 32 passes and 30.5 fails.
        /// </summary>
        internal static bool Land(float ground, float water)
        {
            return Finite(ground) && ground >= water + AboveWater;
        }

        // Miejsce 45-70 m za plecami gracza, suchy grunt w gęstym lesie, nie w budowli
        // ani bez drzew u klienta. Pętla deterministyczna (cel testu).
        internal static bool Pick(float px, float pz, float fx, float fz, float water,
            Func<float, float, float> height, Func<float, float, float> forest,
            Func<float, float, bool> built, Func<float, float, bool> clientTrees,
            double r0, out float sx, out float sz)
        {
            // Outputs stay zero whenever no spot is found.
            sx = sz = 0f;
            if (height == null || forest == null) return false;
            // back is the facing angle. NaN facing input falls back to 0 rad.
            double back = Math.Atan2(fz, fx);
            if (double.IsNaN(back)) back = 0;
            for (int i = 0; i < 24; i++)
            {
                // Adds π to point behind the player, then offsets by the fractional part of
                // (i·0.618… + r0) minus 0.5. That offset is scaled by 2π/3 for the first 12 tries
                // (±60°) and by a full circle for the last 12. Example: i = 0, r0 = 0.3 gives an
                // offset of −0.2 × 2.094 ≈ −0.42 rad.
                double a = back + Math.PI + ((i * 0.6180339887 + r0) % 1 - 0.5) * (i < 12 ? 2.0943951 : 6.2831853);
                // Distance is 45 + fraction × 25 m; for i = 0, r0 = 0.3 that is 52.5 m, which puts
                // a player at the origin facing +x at about (−48, 21).
                float d = SpawnMin + (float)((i * 0.37 + r0) % 1 * (SpawnMax - SpawnMin));
                float x = px + (float)Math.Cos(a) * d;
                float z = pz + (float)Math.Sin(a) * d;
                // Checks run in this order: dry land, dense forest, no building, then client trees
                // present. Null building or tree delegates skip their check.
                if (!Land(height(x, z), water)) continue;
                if (!Forest(forest(x, z))) continue;
                if (built != null && built(x, z)) continue;
                if (clientTrees != null && !clientTrees(x, z)) continue;
                sx = x; sz = z;
                return true;
            }
            return false;
        }

        // Weryfikacja serwera: miejsce 30-90 m od gracza, suchy grunt, las.
        internal static string Validate(bool havePlayer, float px, float pz, float sx, float sz,
            float water, Func<float, float, float> height, Func<float, float, float> forest, bool force)
        {
            // Returns null on success, otherwise a short reason string.
            if (!havePlayer) return "brak pozycji gracza na serwerze";
            if (!Finite(sx) || !Finite(sz)) return "złe miejsce";
            float dx = sx - px, dz = sz - pz;
            // Straight 2D distance: a spot 50 m away passes, 150 m fails.
            float dist = (float)Math.Sqrt(dx * dx + dz * dz);
            if (dist < ValidMin || dist > ValidMax)
                return "miejsce " + dist.ToString("0") + " m od gracza (30–90 m)";
            if (height != null && !Land(height(sx, sz), water)) return "woda";
            if (forest != null && !Forest(forest(sx, sz))) return "nie w lesie";
            // force skips only the check that the player stands in forest; the spot itself must
            // still be forest.
            if (!force && forest != null && !Forest(forest(px, pz))) return "gracz nie w lesie";
            return null;
        }

        // Zdrowie i cios wg poziomu (0–7).
        internal static float TierFactor(int g) { g = ClampTier(g); return 1f + 0.5f * g; }
        /// <summary>
        /// 4 × (1 + 0.5g): 4 at tier 0, 18 at tier 7.
        /// </summary>
        internal static float Health(int g) { return HealthMul * TierFactor(g); }
        /// <summary>
        /// 1.5 × (1 + 0.2g): 1.5 at tier 0, 3.6 at tier 7.
        /// </summary>
        internal static float Damage(int g) { return DamageMul * (1f + 0.2f * ClampTier(g)); }

        // Łupy wg poziomu: bursztyny do 1 poziomu, perły bursztynowe od 2, rubiny od 3,
        // srebrny naszyjnik od 5. Z listy nazw brany jest pierwszy istniejący przedmiot.
        internal static List<KeyValuePair<string, int>> Loot(int g, double r, Func<string, bool> exists)
        {
            // The state travels by ref into AddFirst so every call appends to one list. A null
            // exists delegate yields an empty list.
            LootState s;
            s.exists = exists;
            g = ClampTier(g);
            // NaN becomes 0.5, then r is clamped to [0, 0.999] so the coin bonus r × 20 stays
            // between 0 and 19.
            if (double.IsNaN(r)) r = 0.5;
            r = Math.Max(0, Math.Min(0.999, r));
            s.l = new List<KeyValuePair<string, int>>();
            AddFirst(new[] { "TrophyBjorn", "TrophyWolf", "TrophyDeer" }, 1, ref s);
            // Integer division: tier 5 gives 3 + 2 = 5 hides.
            AddFirst(new[] { "BjornHide", "WolfPelt", "DeerHide" }, 3 + g / 2, ref s);
            AddFirst(new[] { "BjornMeat", "WolfMeat", "RawMeat" }, 4 + g / 2, ref s);
            AddFirst(new[] { "BjornPaw" }, 1 + g / 3, ref s);
            // Tier 2 with r = 0.5 gives 40 + 80 + 10 = 130 coins.
            AddFirst(new[] { "Coins" }, 40 + 40 * g + (int)(r * 20), ref s);
            // Tier 5 yields no Amber, 3 AmberPearl, 2 Ruby and 1 SilverNecklace.
            if (g <= 1) AddFirst(new[] { "Amber" }, 2 + g, ref s);
            if (g >= 2) AddFirst(new[] { "AmberPearl" }, 1 + g / 2, ref s);
            if (g >= 3) AddFirst(new[] { "Ruby" }, 1 + (g - 3) / 2, ref s);
            if (g >= 5) AddFirst(new[] { "SilverNecklace" }, 1, ref s);
            return s.l;
        }

        private struct LootState
        {
            public Func<string, bool> exists;
            public List<KeyValuePair<string, int>> l;
        }
        /// <summary>
        /// Adds only the first existing name with count n; nothing is added when n ≤ 0 or no name
        /// exists.
        /// </summary>
        private static void AddFirst(string[] names, int n, ref LootState a)
        {
            if (n <= 0 || a.exists == null) return;
            foreach (var nm in names)
            {
                if (a.exists(nm)) { a.l.Add(new KeyValuePair<string, int>(nm, n)); return; }
            }
        }

        /// <summary>
        /// Both conditions must hold: a prey within 300 m is never lost whatever the timer says.
        /// (true, 400, 61) is lost, (true, 400, 10) is not.
        /// </summary>
        internal static bool Lost(bool havePrey, float dist, float lostFor)
        {
            return (!havePrey || !Finite(dist) || dist > LoseRange) && lostFor >= LoseSec;
        }

        // Dziedzic (0.40.585): najbliższy gracz w zasięgu 64 m, z pominięciem odchodzącego i właściciela 0.
        internal static long PickHeir(long gone, IList<KeyValuePair<long, float>> cands)
        {
            // Skips owner 0, the departing owner, and non-finite or >64 m distances. The strict <
            // keeps the earlier entry on ties, and 0 means no heir.
            long best = 0; float bd = float.MaxValue;
            if (cands == null) return 0;
            foreach (var c in cands)
            {
                if (c.Key == 0 || c.Key == gone) continue;
                if (!Finite(c.Value) || c.Value > HeirRange) continue;
                if (c.Value < bd) { bd = c.Value; best = c.Key; }
            }
            return best;
        }

        // Koniec czasu trwania: wcześniejszy koniec w ciągu 60 s zostaje, inaczej teraz + 60 s.
        internal static double RetainEnd(double now, double oldEnd)
        {
            // With now = 100, an old end of 130 stays, while 1300 or 0 becomes 160.
            return oldEnd > 0 && oldEnd < now + RetainSec ? oldEnd : now + RetainSec;
        }

        // Warunek oddania (0.40.585): ofiara nieobecna, nie żyje, jest w portalu
        // albo dalej niż 300 m przez 60 s.
        internal static bool NeedHeir(bool havePrey, bool preyDead, bool teleporting, float dist, float lostFor)
        {
            // Absence is covered by havePrey, so Lost is asked with havePrey true: a NaN distance
            // then needs lostFor ≥ 60.
            return !havePrey || preyDead || teleporting || Lost(true, dist, lostFor);
        }

        // Po oddaniu bestia znika po 60 s albo gdy najbliższy gracz jest dalej niż 64 m
        // (lub nikogo nie ma).
        internal static bool RetainOver(double leftSec, double now, float nearest)
        {
            // With the handoff at 0: now = 60 ends it, now = 59 with the nearest player at 5 m
            // does not, and a nearest distance of 100 m or NaN ends it at once.
            return now - leftSec >= RetainSec || !Finite(nearest) || nearest > HeirRange;
        }

        internal static bool HeirSelfTest(out string detail)
        {
            detail = "";
            // Dziedzic: najbliższy INNY gracz (pomija gone, owner 0 = nikt, odległość > 64 m)
            var cands = new List<KeyValuePair<long, float>>
                { new KeyValuePair<long, float>(7, 10f), new KeyValuePair<long, float>(8, 30f),
                  new KeyValuePair<long, float>(9, 5f), new KeyValuePair<long, float>(10, 80f) };
            // Excluding 9, who is nearest at 5 m, leaves 7 at 10 m. 10 is out at 80 m.
            if (PickHeir(9, cands) != 7) { detail = "dziedzic"; return false; }
            if (PickHeir(1, cands) != 9) { detail = "dziedzic"; return false; }
            if (PickHeir(7, new List<KeyValuePair<long, float>>
                    { new KeyValuePair<long, float>(7, 1f), new KeyValuePair<long, float>(10, 80f) }) != 0) { detail = "dziedzic"; return false; }
            // A null list and a NaN distance must both yield no heir.
            if (PickHeir(1, null) != 0 || PickHeir(1, new List<KeyValuePair<long, float>>
                    { new KeyValuePair<long, float>(3, float.NaN) }) != 0) { detail = "dziedzic"; return false; }

            // Czas trwania: 60 s od przejęcia, wcześniejszy koniec zostaje.
            if (RetainEnd(100, 1300) != 160 || RetainEnd(100, 130) != 130 || RetainEnd(100, 0) != 160)
            { detail = "koniec 60 s"; return false; }

            // Kiedy oddać: ofiara w portalu / zginęła / nieobecna / dalej niż 300 m przez 60 s
            if (!NeedHeir(true, true, false, 5, 0) || !NeedHeir(true, false, true, 5, 0)
                || !NeedHeir(false, false, false, float.NaN, 0)
                || !NeedHeir(true, false, false, 400, 61) || NeedHeir(true, false, false, 400, 10)
                || NeedHeir(true, false, false, 20, 99))
            { detail = "kiedy oddać"; return false; }

            // Koniec po oddaniu
            if (!RetainOver(0, 60, 5) || RetainOver(0, 59, 5) || !RetainOver(0, 5, 100) || !RetainOver(0, 5, float.NaN))
            { detail = "koniec po oddaniu"; return false; }

            detail = "najbliższy inny gracz ≤ " + HeirRange.ToString() + " m, " + RetainSec.ToString("0")
                + " s, potem znika; nikt w pobliżu = znika od razu";
            return true;
        }

        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (PickPrefab(n => n == "Bjorn" || n == "Wolf") != "Bjorn") { detail = "prefab"; return false; }
            if (PickPrefab(n => n == "Wolf") != "Wolf") { detail = "prefab"; return false; }
            if (PickPrefab(n => false) != null) { detail = "prefab"; return false; }
            if (IsFallback("Bjorn") || !IsFallback("Wolf")) { detail = "prefab"; return false; }
            if (!Forest(0.8f) || Forest(1.1f) || Forest(float.NaN) || !Land(32f, 30f) || Land(30.5f, 30f))
            { detail = "las/ląd"; return false; }

            // Miejsce pojawienia i weryfikacja serwera
            float sx, sz;
            var hill = new Func<float, float, float>((x, z) => 50f);
            var grove = new Func<float, float, float>((x, z) => 0.7f);
            var plainR = new Func<float, float, float>((x, z) => ForestMax + 0.4f);
            // The water level passed is ValidMin (30), so ground at 50 counts as dry and ground at
            // 10 counts as water.
            if (!Pick(0, 0, 1, 0, ValidMin, hill, grove, null, null, 0.3, out sx, out sz)) { detail = "brak miejsca w lesie"; return false; }
            float d1 = (float)Math.Sqrt(sx * sx + sz * sz);
            // The spot must lie 45–70 m away and behind a player facing +x, so sx must not be
            // positive.
            if (d1 < SpawnMin - 0.01f || d1 > SpawnMax + 0.01f || sx > 0f) { detail = "miejsce " + sx.ToString() + "," + sz.ToString(); return false; }
            if (Pick(0, 0, 1, 0, ValidMin, hill, plainR, null, null, 0.3, out sx, out sz)) { detail = "łąka bez lasu"; return false; }
            if (Pick(0, 0, 1, 0, ValidMin, new Func<float, float, float>((x, z) => 10f), grove, null, null, 0.3, out sx, out sz)) { detail = "woda"; return false; }
            if (Pick(0, 0, 1, 0, ValidMin, hill, grove, new Func<float, float, bool>((x, z) => true), null, 0.3, out sx, out sz)) { detail = "budowle"; return false; }
            if (Pick(0, 0, 1, 0, ValidMin, hill, grove, null, new Func<float, float, bool>((x, z) => false), 0.3, out sx, out sz)) { detail = "drzewa u klienta"; return false; }
            // Forest is dense only where x < −10, so a spot at −50 with the player at 0 passes
            // only when force is true.
            if (Validate(true, 0, 0, -50, 0, ValidMin, hill, grove, false) != null || Validate(true, 0, 0, -150, 0, ValidMin, hill, grove, false) == null ||
                Validate(false, 0, 0, -50, 0, ValidMin, hill, grove, false) == null ||
                Validate(true, 0, 0, -50, 0, ValidMin, hill, plainR, true) == null ||
                Validate(true, 0, 0, -50, 0, ValidMin, hill, new Func<float, float, float>((x, z) => x < -10 ? 0.7f : 1.4f), false) == null ||
                Validate(true, 0, 0, -50, 0, ValidMin, hill, new Func<float, float, float>((x, z) => x < -10 ? 0.7f : 1.4f), true) != null)
            { detail = "serwer"; return false; }

            // Zdrowie, cios, łupy wg poziomu
            if (Health(0) != 4f || !(Health(7) > Health(3))) { detail = "siła"; return false; }
            if (Damage(0) != DamageMul || !(Damage(7) > Damage(0))) { detail = "siła"; return false; }
            for (int g = 0; g <= 7; g++)
            {
                // When every item exists, the Bjorn variants must win at every tier and coins must
                // reach at least 40 + 40g.
                var l = Loot(g, 0.5, n => true);
                int coins = 0; bool trophy = false, hide = false, meat = false;
                foreach (var kv in l)
                {
                    if (kv.Key == "Coins") coins = kv.Value;
                    if (kv.Key == "TrophyBjorn") trophy = true;
                    if (kv.Key == "BjornHide") hide = true;
                    if (kv.Key == "BjornMeat") meat = true;
                }
                if (!trophy || !hide || !meat || coins < 40 + 40 * g) { detail = "łupy poziom " + g.ToString(); return false; }
            }
            // With only wolf items, raw meat and coins available, BjornPaw and Amber drop out,
            // leaving four entries led by TrophyWolf.
            var fb = Loot(0, 0.5, n => n == "TrophyWolf" || n == "WolfPelt" || n == "RawMeat" || n == "Coins");
            if (fb.Count != 4 || fb[0].Key != "TrophyWolf") { detail = "łupy zastępcze"; return false; }
            // Odejście: 300 m lub znikanie przez 60 s
            if (!Lost(false, 0, 61) || Lost(true, 100, 999) || !Lost(true, 400, 61) || Lost(true, 400, 10)) { detail = "odejście"; return false; }
            // On success, detail summarises the constants and the tier ranges for logging.
            detail = "prefab " + Prefabs[0] + " (zastępczo " + Prefabs[1] + ", " + Prefabs[2] + "), gęsty las ≤ " + ForestMax.ToString()
                + ", wyjście " + SpawnMin.ToString() + "–" + SpawnMax.ToString() + " m za plecami, serwer "
                + ValidMin.ToString() + "–" + ValidMax.ToString() + " m, zdrowie ×" + Health(0).ToString() + "…×" + Health(7).ToString()
                + ", ciosy ×" + Damage(0).ToString() + "…×" + Damage(7).ToString("0.0") + ", skala ×" + Scale.ToString()
                + ", łupy wg poziomu";
            return true;
        }
    }
}
