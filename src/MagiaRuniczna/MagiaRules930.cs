/*
 * Pure rule helpers: a sleep planner that chooses which flow loads a wake removes, per-player
 * build limits, a parser for build costs from config, and the menhir's fuel pool, two healing
 * modes and target choice. Methods read only their arguments and constants, so callers pass live
 * state (pools, HP, distances, timestamps) and apply the returned decision. Menhir methods run
 * MenhirRates through Sane and modes through CleanMode first, so bad stored values fall back to
 * defaults. Texts are Polish, or English when en is true; two self-tests check worked cases.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MagiaRuniczna
{
    // 930
    // Sen zdejmuje do 2 Y/s obciążenia przepływu (raz na przebudzenie,
    // chmury przed bindrunami, najdłuższe pozostałe pierwsze); kamień i
    // menhir mają osobny limit na gracza; koniec sesji tylko po sessionId.
    internal static class MagiaRules930
    {
        internal const string SleepCfgKey = "SenZdejmujeObciazenieYnaSekundeV1";
        /// <summary>
        /// Used when the configured budget is NaN or infinite.
        /// </summary>
        internal const float SleepDefaultYps = 2f;
        /// <summary>
        /// Upper clamp for the budget; because it equals the default, an unusable config value
        /// yields the largest budget.
        /// </summary>
        internal const float SleepMaxYps = 2f;
        /// <summary>
        /// Only KindCloud and KindBind pass PlanSleep's filter; the sort puts clouds first by an
        /// explicit check, not by comparing these numbers.
        /// </summary>
        internal const int KindCloud = 1;
        internal const int KindBind = 2;
        // 933 · jedno przebudzenie na jedno spanie; lastHandled równe -1e9
        // sprawia, że pierwsze przebudzenie liczy się normalnie.
        internal const double SleepMinGapSec = 30.0;

        /// <summary>
        /// One removable flow load: Yps is what removing it frees from the budget, and Remaining
        /// ranks entries (larger first) and must be positive for the entry to count.
        /// </summary>
        internal struct LoadEntry
        {
            public int Kind;
            public int Key;
            public float Yps;
            public float Remaining;
        }

        internal static float SleepBudget(float cfg)
        {
            // NaN or infinite config gives 2 Y/s; finite values clamp to 0..2, so 5 gives 2, -1
            // gives 0 and 1.5 stays 1.5. Zero turns the planner off.
            if (float.IsNaN(cfg) || float.IsInfinity(cfg)) return SleepDefaultYps;
            return Math.Max(0f, Math.Min(SleepMaxYps, cfg));
        }

        internal static bool NewWake(double wake, double lastHandled)
        {
            // A wake counts only if it comes at least 30 s after the last handled one, and a NaN
            // wake never counts: with lastHandled -1e9 a wake at 1000 counts, 1010 after 1000 does
            // not, 2000 after 1000 does.
            return !double.IsNaN(wake)
                && wake - lastHandled >= SleepMinGapSec;
        }

        internal static List<int> PlanSleep(
            IList<LoadEntry> loads, float budget, out float taken)
        {
            // Outputs are set before any check, so every early return leaves taken at 0 and an
            // empty list.
            taken = 0f;
            var picked = new List<int>();
            // The budget is sanitised again here, so a raw config value can be passed in.
            budget = SleepBudget(budget);
            // A null list or a zero budget yields an empty plan.
            if (loads == null || budget <= 0f) return picked;
            var cand = new List<int>();
            for (int i = 0; i < loads.Count; i++)
            {
                LoadEntry e = loads[i];
                if (e.Kind != KindCloud && e.Kind != KindBind) continue;
                // Loads that free nothing or have an unusable rate are never picked.
                if (float.IsNaN(e.Yps) || float.IsInfinity(e.Yps) || e.Yps <= 0f) continue;
                // Expired (zero or negative) and NaN entries are dropped; an infinite Remaining is
                // kept and sorts first among its kind.
                if (float.IsNaN(e.Remaining) || e.Remaining <= 0f) continue;
                cand.Add(i);
            }
            // chmura najpierw, potem najdłuższe należenie, potem kolejność
            cand.Sort(delegate(int a, int b)
            {
                // cand holds indices, so the comparator reads the entries back from loads.
                LoadEntry ea = loads[a];
                LoadEntry eb = loads[b];
                if (ea.Kind != eb.Kind) return ea.Kind == KindCloud ? -1 : 1;
                int c = eb.Remaining.CompareTo(ea.Remaining);
                if (c != 0) return c;
                // Equal entries fall back to list position, which keeps the result fixed because
                // List.Sort is not stable.
                return a.CompareTo(b);
            });
            // Greedy fill in sorted order; only whole entries are taken, never part of one.
            float left = budget;
            foreach (int i in cand)
            {
                float y = loads[i].Yps;
                // An entry larger than what is left is skipped, but later smaller ones are still
                // tried; the 0.0001 slack lets rounding fit an exact match. Example: cloud 1 Y/s
                // then bindrune 2 Y/s on budget 2 picks the cloud, leaves 1, and skips the
                // bindrune.
                if (y <= left + 0.0001f)
                {
                    picked.Add(i);
                    left -= y;
                    taken += y;
                }
                // Stops as soon as the budget is used up.
                if (left <= 0.0001f) break;
            }
            // Indices point into loads and are in pick order.
            return picked;
        }

        internal static string Num(float v, bool en)
        {
            // At most two decimals with a dot, then the dot becomes a comma for Polish: 0.8 gives
            // "0,8", 2 gives "2", 1.234 gives "1.23".
            string s = v.ToString("0.##", CultureInfo.InvariantCulture);
            return en ? s : s.Replace('.', ',');
        }

        internal static string SleepMessage(bool en, float taken, int clouds, int binds)
        {
            // Counts of zero are left out; with both zero the message has no bracketed tail.
            var parts = new List<string>();
            if (clouds > 0) parts.Add((en ? "cloud ×" : "chmura ×") + clouds);
            if (binds > 0) parts.Add((en ? "bindrune ×" : "bindruna ×") + binds);
            string tail = parts.Count > 0 ? " (" + string.Join(", ", parts.ToArray()) + ")" : "";
            return en
                ? "Sleep: removed " + Num(taken, true) + " Y/s of flow load" + tail
                : "Sen: zdjęto " + Num(taken, false) + " Y/s obciążenia przepływu" + tail;
        }

        // 930 · limit na gracza (652 v5.3): 5 kamieni, 2 menhiry.
        internal static int LimitFor(bool menhir)
        {
            // Menhirs allow 2 per player, rune stones 5.
            return menhir ? 2 : 5;
        }

        internal static bool LimitReached(int count)
        {
            // Compares with LimitPerPlayer (2): count 2 is reached, 1 is not.
            return count >= LimitPerPlayer;
        }

        internal static bool LimitReached(int count, bool menhir)
        {
            // Reached once count equals the limit: 4 stones pass, 5 do not, 2 menhirs do not.
            return count >= LimitFor(menhir);
        }

        internal static string LimitMessage(bool en, bool menhir, int count)
        {
            // Shows the limit for the chosen type together with the player's current count.
            return en
                ? (menhir ? "Rune menhir" : "Rune stone") + ": limit " + LimitFor(menhir) + " per player (you have " + count + ")."
                : (menhir ? "Menhir runiczny" : "Kamień runiczny") + ": najwyżej " + LimitFor(menhir) + " na gracza (masz " + count + ").";
        }

        // 931-12 · Sieć Odyna: budowla przechodzi tylko ze zbudowanym markerem.
        internal static bool LoreAllowsPiece(bool isPiece, bool builtMarker)
        {
            // Anything that is not a piece always passes; a piece passes only with a built marker.
            return !isPiece || builtMarker;
        }

        // 931-14 · Mannaz pomija budowany marker.
        internal static bool MannazSkips(bool builtMarker)
        {
            return builtMarker;
        }

        // 930 · koszt "Surowiec:ile,Surowiec:ile" z configu; Trim, LastIndexOf i
        // int.TryParse InvariantCulture; x<=0 lub x>999 albo zły wpis -> brak.
        internal static bool ParseReqs(string s, List<KeyValuePair<string, int>> outList)
        {
            // Cleared first, and cleared again on any failure, so the caller never sees a partial
            // list.
            outList.Clear();
            if (string.IsNullOrWhiteSpace(s)) return false;
            string[] parts = s.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i].Trim();
                // Empty segments, as from a trailing or doubled comma, are skipped rather than
                // rejected.
                if (p.Length == 0) continue;
                // The last colon splits, so a name may itself contain colons: "A:B:3" gives name
                // "A:B" and 3.
                int colon = p.LastIndexOf(':');
                // No colon, a colon at the start (no name) or at the end (no amount) rejects the
                // whole string.
                if (colon <= 0 || colon == p.Length - 1) { outList.Clear(); return false; }
                string name = p.Substring(0, colon).Trim();
                int amt;
                bool ok = int.TryParse(p.Substring(colon + 1).Trim(),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out amt);
                // One bad entry voids all of them; amounts must be 1..999, so "Stone:0" and
                // "Stone:x" fail.
                if (!ok || amt < 1 || amt > 999 || name.Length == 0) { outList.Clear(); return false; }
                outList.Add(new KeyValuePair<string, int>(name, amt));
            }
            // A string of only commas and spaces parses to nothing and returns false.
            return outList.Count > 0;
        }

        // 930 · tryb menhiru (933: health zdrowie, stamina kondycja):
        // 0/poza zakresem = zdrowie.
        internal const int ModeHealth = 0;
        internal const int ModeStamina = 1;

        // Każdy tryb ma własne tempo i koszt (MenhirRates); nieznany tryb = zdrowie.
        internal static int CleanMode(int m)
        {
            // Only exactly 1 means stamina; -1, 7 or any other value maps to health.
            return m == ModeStamina ? ModeStamina : ModeHealth;
        }

        // Krótkie naciśnięcie E przełącza tryb: zdrowie <-> kondycja.
        internal static int NextMode(int m)
        {
            // Toggles between the two modes; an unknown value counts as health, so it switches to
            // stamina.
            return CleanMode(m) == ModeHealth ? ModeStamina : ModeHealth;
        }

        private static float Range(float v, float lo, float hi, float def)
        {
            // Non-finite input takes the given default instead of being clamped.
            if (float.IsNaN(v) || float.IsInfinity(v)) return def;
            return Math.Max(lo, Math.Min(hi, v));
        }

        // Krótkie naciśnięcie: puszczone przed progiem i bez rozpoczętego długiego.
        internal static bool IsShortTap(float pressAt, float releaseAt, bool longStarted, float threshold)
        {
            // A long press already started, a negative press time or a NaN time never counts as a
            // short tap.
            if (longStarted || pressAt < 0f
                || float.IsNaN(pressAt) || float.IsNaN(releaseAt)) return false;
            float d = releaseAt - pressAt;
            // Counts only a release at or after the press and before the threshold: press 10,
            // release 10.3, threshold 0.6 is a tap; release 10.7 or 9 is not.
            return d >= 0f && d < threshold;
        }

        // Menhir leczy tylko, gdy w danym trybie czegoś brakuje.
        internal static bool Needs(int mode, float hp, float hpMax, float st, float stMax)
        {
            // A stat counts as missing only if it is more than CostMin (0.01) below its maximum,
            // so 99.995 of 100 is full; a NaN or infinite current value is read as 0 and therefore
            // needs healing.
            if (CleanMode(mode) != ModeStamina) return Clean(hp) < Clean(hpMax) - CostMin;
            return Clean(st) < Clean(stMax) - CostMin;
        }

        internal static string ModeName(bool en, int mode)
        {
            if (CleanMode(mode) != ModeStamina)
                return en ? "health" : "zdrowie";
            return en ? "stamina" : "kondycja";
        }

        internal static string ModeLine(bool en, int mode, MenhirRates r)
        {
            // Sanitised first so the text shows the rates the heal logic actually uses; Num makes
            // the decimal separator follow the language, e.g. 0,8 in Polish and 0.8 in English.
            r = r.Sane();
            if (CleanMode(mode) == ModeStamina)
                return (en ? "Mode: stamina · 8 m: +" : "Tryb: kondycja · 8 m: +")
                    + Num(r.StPerSec, en)
                    + (en ? " stamina/s · " : " kondycji/s · ")
                    + Num(r.StCost, en)
                    + (en ? " Y/s per player" : " Y/s za gracza");
            return (en ? "Mode: health · 8 m: +" : "Tryb: zdrowie · 8 m: +")
                + Num(r.HpPerSec, en) + " HP/s · " + Num(r.HpCost, en)
                + (en ? " Y/s per player" : " Y/s za gracza");
        }

        internal static string ToggleMessage(bool en, int mode)
        {
            if (CleanMode(mode) != ModeStamina) return en ? "Menhir: health mode" : "Menhir: tryb zdrowia";
            return en ? "Menhir: stamina mode" : "Menhir: tryb kondycji";
        }

        internal static float Clean(float v)
        {
            // Only NaN and infinities become 0; finite values, negatives included, pass through
            // unchanged.
            if (float.IsNaN(v) || float.IsInfinity(v)) return 0f;
            return v;
        }

        // Nieznane/skrajne wartości nie mogą wyzerować pojemności (Math.Max(NaN) = NaN).
        internal static float PoolAdd(float pool, float add)
        {
            // Negative additions count as 0 and the sum is capped at 300: 290 + 50 gives 300, a
            // NaN pool plus 10 gives 10.
            return Math.Max(0f, Math.Min(MenhirCap, Clean(pool) + Math.Max(0f, Clean(add))));
        }

        internal static float PoolDrain(float pool, float drain)
        {
            // Negative drains count as 0 and the result never drops below 0: 0.1 drained by 0.2
            // gives 0.
            return Math.Max(0f, Math.Min(MenhirCap, Clean(pool) - Math.Max(0f, Clean(drain))));
        }

        internal static float PourRoom(float pool, float pending)
        {
            // Free space left after the pool and any pending pour: pool 290 with 5 pending leaves
            // 5, a full pool leaves 0.
            return Math.Max(0f, MenhirCap - Clean(pool) - Math.Max(0f, Clean(pending)));
        }

        // Zwraca leczenie HP albo kondycji oraz drenaż puli.
        internal static bool TickHeal(int mode, MenhirRates r, float pool, float hp, float hpMax, float st, float stMax, bool dead, out float heal, out float stamina, out float drain)
        {
            // All outputs start at 0, so any false return reports no heal and no drain.
            heal = 0f; stamina = 0f; drain = 0f;
            r = r.Sane();
            mode = CleanMode(mode);
            float cost = r.Cost(mode);
            // A dead player, a pool below the mode's cost or a player who lacks nothing gets
            // nothing; the 0.0001 slack lets a pool of exactly 0.8 pay a 0.8 cost.
            if (dead || Clean(pool) + 0.0001f < cost || !Needs(mode, hp, hpMax, st, stMax)) return false;
            if (mode == ModeStamina)
            {
                // A rate of 0, which Sane allows, switches the mode off without charging.
                if (r.StPerSec <= 0f) return false;
                stamina = r.StPerSec;
            }
            else
            {
                if (r.HpPerSec <= 0f) return false;
                heal = r.HpPerSec;
            }
            // The pool itself is not changed here; the cost only comes back as drain, unlike
            // MenhirClaim, which deducts it.
            drain = cost;
            return true;
        }

        // Pobiera koszt z puli przed skutkiem; bez paliwa nic nie leczy.
        internal static bool MenhirClaim(
            float pool, int mode, MenhirRates r, out float newPool, out float heal, out float stamina)
        {
            // Unlike TickHeal this checks neither death nor need, only fuel and a positive rate.
            heal = 0f;
            stamina = 0f;
            r = r.Sane();
            mode = CleanMode(mode);
            // Set before the checks, so a failed claim returns the cleaned pool untouched (NaN
            // becomes 0).
            newPool = Clean(pool);
            float cost = r.Cost(mode);
            if (newPool + 0.0001f < cost) return false;
            if (mode == ModeStamina)
            {
                if (r.StPerSec <= 0f) return false;
                stamina = r.StPerSec;
            }
            else
            {
                if (r.HpPerSec <= 0f) return false;
                heal = r.HpPerSec;
            }
            // Deducts the cost inside the 0..300 bounds: a pool of 0.8 paying 0.8 ends at 0.
            newPool = PoolDrain(newPool, cost);
            return true;
        }

        internal static bool ClaimSelfTest(out string why)
        {
            why = "";
            // Legacy932 heals 3 HP for 0.8 Y and gives 1 stamina for 0.1 Y.
            MenhirRates r = MenhirRates.Legacy932;
            float pool = MenhirDrain2;
            float hp, st, d;
            // Each claim's newPool feeds the next, so two players draw in turn from one pool; d is
            // only scratch for the unused output.
            bool a = MenhirClaim(pool, ModeHealth, r, out pool, out hp, out d);
            bool b = MenhirClaim(pool, ModeHealth, r, out pool, out d, out st);
            // With 0.8 Y only the first claim succeeds; the second must fail, heal nothing and
            // leave the pool at 0.
            if (!a || hp != MenhirHealHp2 || b || d != 0f || pool > 0.0001f)
            {
                why = "0,8 Y: leczy jeden gracz, drugi nic (" + a + "/" + b + ", pula " + pool + ")";
                return false;
            }
            pool = MenhirDrain2 * 2f;
            a = MenhirClaim(pool, ModeHealth, r, out pool, out hp, out d);
            b = MenhirClaim(pool, ModeHealth, r, out pool, out d, out st);
            if (!a || !b || pool > 0.001f)
            {
                why = "1,6 Y: dwóch graczy";
                return false;
            }
            // A 0.1 Y pool covers exactly one stamina claim and ends empty.
            if (!MenhirClaim(MenhirStaminaDrain, ModeStamina, r, out pool, out d, out st) || st != MenhirStamina || pool > 0.0001f)
            {
                why = "kondycja 0,1 Y";
                return false;
            }
            // A NaN pool is read as empty, so the claim fails.
            if (MenhirClaim(float.NaN, ModeHealth, r, out pool, out hp, out d) || hp != 0f)
            {
                why = "NaN pula";
                return false;
            }
            return true;
        }

        internal static int PickMenhir(IList<float> dist, IList<float> pools, IList<int> modes, MenhirRates r, float hp, float hpMax, float st, float stMax)
        {
            // -1 means no menhir qualifies.
            int best = -1; float bd = float.MaxValue;
            if (dist == null || pools == null || modes == null) return -1;
            r = r.Sane();
            // The loop runs to the shortest of the three lists, so extra entries in longer lists
            // are ignored.
            for (int i = 0; i < dist.Count && i < pools.Count && i < modes.Count; i++)
            {
                float d = dist[i];
                // Skips NaN distances, menhirs beyond 8 m (8 m itself counts), pools below the
                // cost of that menhir's own mode, and modes whose stat the player does not lack;
                // ties keep the lower index. Example: distances 2 and 4, modes health and stamina,
                // full HP and half stamina gives index 1.
                if (float.IsNaN(d) || d > MenhirRadius || Clean(pools[i]) + 0.0001f < r.Cost(modes[i])
                    || !Needs(modes[i], hp, hpMax, st, stMax) || d >= bd) continue;
                bd = d; best = i;
            }
            return best;
        }

        // Kompatybilny shim: stare 932 używa MenhirDrain jako kosztu.
        internal static int PickMenhir(IList<float> dist, IList<float> pools)
        {
            int best = -1; float bd = float.MaxValue;
            if (dist == null || pools == null) return -1;
            for (int i = 0; i < dist.Count && i < pools.Count; i++)
            {
                float d = dist[i];
                // Fixed 0.2 Y cost with no mode or need check: distances 9, 3, 5 with pools 100,
                // 0, 10 give index 2 (9 m is out of range, the 3 m pool is empty).
                if (float.IsNaN(d) || d > MenhirRadius || Clean(pools[i]) + 0.0001f < MenhirDrain || d >= bd) continue;
                bd = d; best = i;
            }
            return best;
        }

        // Poświata: pula 0..300 Y -> alpha 0,1..0,45 (liniowo), pusta = 0.
        internal static float GlowAlpha(float pool)
        {
            // Fill ratio of the pool against 300, clamped to 0..1.
            float k = Math.Max(0f, Math.Min(1f, Clean(pool) / MenhirCap));
            // An empty pool gives no glow instead of the 0.1 base.
            if (k <= 0f) return 0f;
            // Linear from 0.1 upwards: 150 Y gives 0.275, 300 Y gives 0.45.
            return MenhirStaminaDrain + 0.35f * k;
        }

        internal static string PoolLine(bool en, float pool)
        {
            // Rounds down to whole Y, so 123.9 prints as 123; the 0.001 keeps a value just under a
            // whole number, such as 299.9995, from losing a unit.
            string n = ((int)Math.Floor(Clean(pool) + 0.001f)).ToString(CultureInfo.InvariantCulture);
            return (en ? "pool " : "pula ") + n + "/" + ((int)MenhirCap).ToString(CultureInfo.InvariantCulture) + " Y";
        }

        // Koniec sesji tylko po sessionId (0 = nieznany).
        internal static bool EndForLimitOk(long engineSessionId, long localSessionId, bool end)
        {
            // Requires end; a zero id on either side is accepted, otherwise both must match: 5/5
            // passes, 5/7 fails, 0/7 passes.
            return end && (engineSessionId == 0 || localSessionId == 0
                || engineSessionId == localSessionId);
        }

        // 931b · koniec wyprawy po zniknięciu kamienia
        internal static bool MedStoneGone(bool hadStone, bool stoneAlive)
        {
            // True only when a stone was present and is no longer alive.
            return hadStone && !stoneAlive;
        }

        // Lokacje kamieni runicznych
        internal static readonly string[] MeshLocations = {
            "Runestone_Meadows", "Runestone_BlackForest", "Runestone_Boars",
            "Runestone_Greydwarfs", "Runestone_Swamps", "Runestone_Mountains",
            "Runestone_Plains" };

        /// <summary>
        /// Checks each rule with worked cases and stops at the first failure, whose label goes to
        /// why; why is "ok" on success.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            why = null;
            if (!EndForLimitOk(5, 5, true) || EndForLimitOk(5, 7, true)
                || EndForLimitOk(5, 5, false) || !EndForLimitOk(0, 7, true))
            { why = "931: koniec sesji tylko dla bieżącego sessionId"; return false; }
            if (!MedStoneGone(true, false) || MedStoneGone(true, true) || MedStoneGone(false, false))
            { why = "931: zniknięty kamień sesji"; return false; }
            // 933
            if (SleepBudget(float.NaN) != SleepDefaultYps || SleepBudget(5f) != SleepMaxYps
                || SleepBudget(-1f) != 0f || SleepBudget(1.5f) != 1.5f)
            { why = "budżet snu 0..2"; return false; }
            // Sorted order is clouds 170, 100 and 30, then the bindrune, so budget 2 picks indices
            // 2 and 3 and then stops.
            var loads = new List<LoadEntry> {
                new LoadEntry { Kind = KindBind, Key = 27, Yps = SleepMaxYps, Remaining = 250f },
                new LoadEntry { Kind = KindCloud, Key = 0, Yps = 1f, Remaining = MenhirPourPerSec },
                new LoadEntry { Kind = KindCloud, Key = 1, Yps = 1f, Remaining = 170f },
                new LoadEntry { Kind = KindCloud, Key = 2, Yps = 1f, Remaining = 100f } };
            float gained;
            var p = PlanSleep(loads, 2f, out gained);
            if (p.Count != 2 || p[0] != 2 || p[1] != 3 || Math.Abs(gained - 2f) > 0.0001f)
            { why = "chmura najpierw, najdłuższe, razem 2"; return false; }
            // The cloud takes 1 Y/s; the 2 Y/s bindrune no longer fits and is not split.
            p = PlanSleep(new List<LoadEntry> {
                new LoadEntry { Kind = KindCloud, Key = 0, Yps = 1f, Remaining = MenhirPourPerSec },
                new LoadEntry { Kind = KindBind, Key = 27, Yps = SleepMaxYps, Remaining = 250f } }, 2f, out gained);
            if (p.Count != 1 || p[0] != 0 || Math.Abs(gained - 1f) > 0.0001f)
            { why = "1 chmura + bindruna 2: bindruna się nie mieści, bez częściowego"; return false; }
            // dwie bindruny po 2 Y/s: mieści się jedna, najdłuższa
            var dup = new List<LoadEntry> {
                new LoadEntry { Kind = KindBind, Key = 27, Yps = SleepMaxYps, Remaining = 50f },
                new LoadEntry { Kind = KindBind, Key = 26, Yps = SleepMaxYps, Remaining = 200f } };
            // Both bindrunes cost 2 Y/s; only the one with Remaining 200 (index 1) fits.
            p = PlanSleep(dup, 2f, out gained);
            if (p.Count != 1 || p[0] != 1 || gained != 2f)
            { why = "jedna bindruna (najdłuższa), nie dwie"; return false; }
            // Budget 1.5 fits neither, so nothing is taken.
            p = PlanSleep(dup, 1.5f, out gained);
            if (p.Count != 0 || gained != 0f)
            { why = "budżet 1,5: bindruna 2 zostaje"; return false; }
            p = PlanSleep(loads, 0f, out gained);
            if (p.Count != 0)
            { why = "0 = wyłączone"; return false; }
            // Kind 9 fails the kind filter and Remaining 0 counts as expired.
            p = PlanSleep(new List<LoadEntry> {
                new LoadEntry { Kind = 9, Key = 0, Yps = 1f, Remaining = 10f },
                new LoadEntry { Kind = KindCloud, Key = 0, Yps = 1f, Remaining = 0f } }, 2f, out gained);
            if (p.Count != 0)
            { why = "obce i wygasłe wpisy pominięte"; return false; }
            if (!NewWake(1000.0, -1e9) || NewWake(1010.0, 1000.0) || !NewWake(2000.0, 1000.0))
            { why = "raz na sen"; return false; }
            if (SleepMessage(false, 2f, 2, 0) != "Sen: zdjęto 2 Y/s obciążenia przepływu (chmura ×2)")
            { why = "komunikat PL: " + SleepMessage(false, 2f, 2, 0); return false; }
            if (SleepMessage(true, 2f, 0, 1) != "Sleep: removed 2 Y/s of flow load (bindrune ×1)")
            { why = "komunikat EN"; return false; }
            // 930 · limit na gracza: kamień 5, menhir 2
            if (!LimitReached(2) || LimitReached(1))
            { why = "limit 2"; return false; }
            if (LimitReached(4, false) || !LimitReached(5, false) || !LimitReached(2, true))
            { why = "kamień 5, menhir 2"; return false; }
            // 931-12 · Sieć Odyna
            if (!LoreAllowsPiece(false, false) || LoreAllowsPiece(true, false) || !LoreAllowsPiece(true, true))
            { why = "Sieć Odyna: budowla tylko z markerem"; return false; }
            // 931-14 · Mannaz
            if (!MannazSkips(true) || MannazSkips(false))
            { why = "Mannaz pomija budowane"; return false; }
            // 930 · parser kosztu z configu
            var reqs = new List<KeyValuePair<string, int>>();
            // The default stone cost parses as Stone 30 and MagiaRuniczna_Esencja 5.
            if (!ParseReqs(StoneReqsDefault, reqs) || reqs.Count != 2
                || reqs[0].Key != "Stone" || reqs[0].Value != 30
                || reqs[1].Value != 5) { why = "koszt kamienia"; return false; }
            if (!ParseReqs(MenhirReqsDefault, reqs) || reqs[1].Value != 10)
            { why = "koszt menhiru"; return false; }
            if (ParseReqs("Stone:0", reqs) || ParseReqs("Stone", reqs) || ParseReqs("", reqs) || ParseReqs("Stone:x", reqs))
            { why = "zły koszt odrzucony"; return false; }
            // 930 · menhir: granice puli
            if (PoolAdd(MenhirCap - 10f, 50f) != MenhirCap || PoolAdd(0f, -5f) != 0f
                || PoolAdd(float.NaN, RateMax) != RateMax)
            { why = "pula 0..300"; return false; }
            if (PoolDrain(MenhirStaminaDrain, MenhirDrain) != 0f || Math.Abs(PoolDrain(100f, MenhirDrain) - (100f - MenhirDrain)) > 0.0001f)
            { why = "drenaż"; return false; }
            if (PourRoom(MenhirCap - 10f, 5f) != 5f || PourRoom(MenhirCap, 0f) != 0f)
            { why = "miejsce na wlew"; return false; }
            // 933 · menhir leczy zdrowie albo kondycję, bez krzyża
            MenhirRates rates = MenhirRates.Legacy932;
            float hp, st, drain;
            // Half HP in health mode: +3 HP, 0.8 Y drain, no stamina.
            if (!TickHeal(ModeHealth, rates, 100f, 50f, 100f, 80f, 100f, false, out hp, out st, out drain) || hp != MenhirHealHp2 || st != 0f || drain != MenhirDrain2)
            { why = "zdrowie: +3 HP/s, −0,8 Y, bez kondycji"; return false; }
            if (!TickHeal(ModeStamina, rates, 100f, 50f, 100f, 80f, 100f, false, out hp, out st, out drain) || hp != 0f || st != MenhirStamina || drain != MenhirStaminaDrain)
            { why = "kondycja: +1/s, −0,1 Y, bez zdrowia"; return false; }
            if (TickHeal(ModeHealth, rates, 100f, 100f, 100f, 80f, 100f, false, out hp, out st, out drain) || drain != 0f)
            { why = "zdrowie przy pełnym HP nie drenuje"; return false; }
            if (TickHeal(ModeStamina, rates, 100f, 50f, 100f, 100f, 100f, false, out hp, out st, out drain) || drain != 0f)
            { why = "kondycja przy pełnej kondycji nie drenuje"; return false; }
            // A 0.1 Y pool cannot pay the 0.8 health cost, yet the next case pays the 0.1 stamina
            // cost.
            if (TickHeal(ModeHealth, rates, MenhirStaminaDrain, 10f, 100f, 10f, 100f, false, out hp, out st, out drain))
            { why = "pusta pula nie leczy"; return false; }
            if (!TickHeal(ModeStamina, rates, MenhirStaminaDrain, 10f, 100f, 10f, 100f, false, out hp, out st, out drain) || drain != MenhirStaminaDrain)
            { why = "kondycja starcza 0,1 Y"; return false; }
            if (TickHeal(ModeHealth, rates, 100f, 10f, 100f, 10f, 100f, true, out hp, out st, out drain))
            { why = "martwy nie"; return false; }
            if (!TickHeal(7, rates, 100f, 50f, 100f, 50f, 100f, false, out hp, out st, out drain) || hp != MenhirHealHp2 || st != 0f)
            { why = "nieznany tryb = zdrowie"; return false; }
            // Sane gives NaN HpPerSec the default 3, -3 cost the minimum 0.01 and 99 stamina the
            // cap 10, and keeps 0.5.
            var dirty = new MenhirRates { HpPerSec = float.NaN, HpCost = -3f, StPerSec = 99f, StCost = 0.5f };
            var safe = dirty.Sane();
            if (safe.HpPerSec != MenhirHealHp2 || safe.HpCost != CostMin || safe.StPerSec != RateMax || safe.StCost != 0.5f)
            { why = "klucze konfiguracji oczyszczone"; return false; }
            if (NextMode(ModeHealth) != ModeStamina || NextMode(ModeStamina) != ModeHealth
                || NextMode(5) != ModeStamina || CleanMode(-1) != ModeHealth)
            { why = "przełączanie trybu"; return false; }
            // RateMax (10) is used as the press time: releases at 10.3 and 10.2 last 0.3 and 0.2
            // s, 10.7 lasts 0.7 s, 9 is before the press.
            if (!IsShortTap(RateMax, 10.3f, false, 0.6f)
                || IsShortTap(RateMax, 10.7f, false, 0.6f)
                || IsShortTap(RateMax, 10.2f, true, 0.6f)
                || IsShortTap(-1f, RateMax, false, 0.6f)
                || IsShortTap(RateMax, 9f, false, 0.6f))
            { why = "krótkie vs długie E"; return false; }
            // 933 · wybór: najbliższy menhir z potrzebnym trybem
            var ds = new float[] { 2f, 4f };
            var pls = new float[] { 100f, 100f };
            var md = new int[] { ModeHealth, ModeStamina };
            // Full HP skips the nearer health menhir and picks the stamina one at 4 m.
            if (PickMenhir(ds, pls, md, rates, 100f, 100f, 50f, 100f) != 1)
            { why = "pełne HP: bliższy menhir zdrowia pominięty, działa kondycja"; return false; }
            if (PickMenhir(ds, pls, md, rates, 50f, 100f, 50f, 100f) != 0)
            { why = "obu brakuje: najbliższy"; return false; }
            if (PickMenhir(new float[] { 2f }, new float[] { 100f }, new int[] { 0 }, rates, 100f, 100f, 100f, 100f) != -1)
            { why = "pełny gracz: żaden"; return false; }
            if (ModeLine(false, ModeHealth, rates) != "Tryb: zdrowie · 8 m: +3 HP/s · 0,8 Y/s za gracza" || ModeLine(true, ModeStamina, rates) != "Mode: stamina · 8 m: +1 stamina/s · 0.1 Y/s per player")
            { why = "napis trybu: " + ModeLine(false, ModeHealth, rates); return false; }
            // 3 graczy × 100 s × 0,2 Y = 60 Y
            float shared = MenhirCap;
            for (int i = 0; i < 100; i++)
                for (int p3 = 0; p3 < 3; p3++)
                    shared = PoolDrain(shared, MenhirDrain);
            // CostMin absorbs rounding from 300 float subtractions; the expected result is 300 −
            // 60 = 240.
            if (Math.Abs(shared - 240f) > CostMin)
            { why = "3 graczy × 100 s = 60 Y (" + shared + ")"; return false; }
            if (PickMenhir(new float[] { 9f, 3f, 5f }, new float[] { 100f, 0f, RateMax }) != 2)
            { why = "najbliższy z pulą w 8 m"; return false; }
            if (PickMenhir(new float[] { 8.5f }, new float[] { 100f }) != -1)
            { why = "poza 8 m"; return false; }
            // Empty gives 0, full gives 0.45, half gives less than full.
            if (GlowAlpha(0f) != 0f || Math.Abs(GlowAlpha(MenhirCap) - MenhirStaminaDrain2) > 0.0001f || GlowAlpha(150f) >= GlowAlpha(MenhirCap))
            { why = "poświata od puli"; return false; }
            if (PoolLine(false, 123.9f) != "pula 123/300 Y" || PoolLine(true, MenhirCap) != "pool 300/300 Y")
            { why = "napis puli"; return false; }
            if (!MenhirPourId.StartsWith("wlew:", StringComparison.Ordinal))
            { why = "wlew przez wlew:dlugi"; return false; }
            why = "ok"; return true;
        }

        // 933 · menhir: dwa tryby, dwa koszty.
        internal struct MenhirRates
        {
            public float HpPerSec, HpCost, StPerSec, StCost;
            /// <summary>
            /// Fallback values for Sane: 3 HP/s for 0.8 Y/s and 5 stamina/s for 0.45 Y/s.
            /// </summary>
            internal static MenhirRates Default => new MenhirRates {
                HpPerSec = MenhirHealHp2, HpCost = MenhirDrain2,
                StPerSec = MenhirStamina2, StCost = MenhirStaminaDrain2 };
            /// <summary>
            /// Same health values as Default, but stamina 1/s for 0.1 Y/s.
            /// </summary>
            internal static MenhirRates Legacy932 => new MenhirRates {
                HpPerSec = MenhirHealHp2, HpCost = MenhirDrain2,
                StPerSec = MenhirStamina, StCost = MenhirStaminaDrain };
            /// <summary>
            /// Returns a cleaned copy; the struct it is called on is unchanged.
            /// </summary>
            internal MenhirRates Sane()
            {
                var d = Default;
                return new MenhirRates {
                    HpPerSec = Range(HpPerSec, 0f, RateMax, d.HpPerSec),
                    HpCost = Range(HpCost, CostMin, 5f, d.HpCost),
                    StPerSec = Range(StPerSec, 0f, RateMax, d.StPerSec),
                    StCost = Range(StCost, CostMin, 5f, d.StCost) };
            }
            internal float Cost(int mode)
            {
                // Unknown modes are priced as health.
                return CleanMode(mode) == ModeStamina ? StCost : HpCost;
            }
        }

        // 930 · menhir (653 v5.4.1-r4): leczy tylko potrzebującego w 8 m.
        internal const string StoneCfgKey = "KamienRunicznyKosztV1";
        internal const string MenhirCfgKey = "MenhirRunicznyKosztV1";
        internal const float StoneScale = 1.25f;
        internal const float MenhirScale = 1f;
        internal const string StonePrefab = "MagiaRuniczna_KamienRuniczny";
        internal const string MenhirPrefab = "MagiaRuniczna_MenhirRuniczny";
        /// <summary>
        /// Limit read by the single-argument LimitReached.
        /// </summary>
        internal const int LimitPerPlayer = 2;
        internal const int StoneLimitPerPlayer = 5;
        // 930 · koszt z configu; zepsuty klucz na starcie = ta domyślna para
        internal const string StoneReqsDefault = "Stone:30" + ",MagiaRuniczna_Esencja:5";
        internal const string MenhirReqsDefault = "Stone:30" + ",MagiaRuniczna_Esencja:10";
        /// <summary>
        /// Upper bound for every pool operation, the divisor for GlowAlpha and the total shown by
        /// PoolLine.
        /// </summary>
        internal const float MenhirCap = 300f;
        /// <summary>
        /// Inclusive range for both PickMenhir overloads.
        /// </summary>
        internal const float MenhirRadius = 8f;
        internal const float MenhirHealHp = 0.5f;
        internal const float MenhirStamina = 1f;
        /// <summary>
        /// Fixed per-claim cost in the two-argument PickMenhir.
        /// </summary>
        internal const float MenhirDrain = 0.2f;
        /// <summary>
        /// Legacy932 stamina cost, and also the 0.1 base of GlowAlpha.
        /// </summary>
        internal const float MenhirStaminaDrain = 0.1f;
        internal const float MenhirTickSec = 1f;
        internal const string MenhirZPool = "mr_menhir930_pula";
        internal const string MenhirZMode = "mr_menhir930_tryb";
        // Konfiguracja 933: klucze parametrów, wartości domyślne niżej.
        internal const string HpRateKey = "MenhirZdrowieHPnaSekundeV2";
        internal const string HpCostKey = "MenhirZdrowieKosztYnaSekundeV2";
        internal const string StRateKey = "MenhirKondycjaNaSekundeV2";
        internal const string StCostKey = "MenhirKondycjaKosztYnaSekundeV2";
        /// <summary>
        /// Highest rate Sane allows.
        /// </summary>
        internal const float RateMax = 10f;
        /// <summary>
        /// Lowest cost Sane allows, and also the margin Needs uses to treat a stat as full.
        /// </summary>
        internal const float CostMin = 0.01f;
        internal const float CostMax = 5f;
        /// <summary>
        /// Values behind Default and the health half of Legacy932.
        /// </summary>
        internal const float MenhirHealHp2 = 3f;
        internal const float MenhirDrain2 = 0.8f;
        internal const float MenhirStamina2 = 5f;
        internal const float MenhirStaminaDrain2 = 0.45f;
        internal const float MenhirPourPerSec = 30f;
        internal const string MenhirPourId = "wlew:Menhir";
    }
}
