/*
 * Holds the pure rules and text formats for a cauldron protocol that reserves a batch, checks a
 * mortar manifest before payment, records paid UIDs and plans refunds. OwnerReserve answers a
 * reservation, and OwnerVerify then checks a Manifest in a fixed order, using SameItems to compare
 * its items with the recipe. Paid UIDs are kept as a compact range string built by AddRange and
 * queried by InRanges. OwnerStatus answers a later status query, and refunds are built with
 * RefundEssence and RefundPlan, then kept by Add and stored through Encode and Decode. The class
 * keeps no state of its own beyond constants, so every method works only on its arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MagiaRuniczna
{
    // Kocioł 0.40.955: każda harmonogramowa partia ma sekwencję i UID. Gracz-spawner
    // dostaje rezerwację, a gracz z moździerzem tworzy trwały manifest, płaci raz
    // i bezpiecznie przekazuje go spawnerowi. Zaległe lub cudze zużycie składników
    // kończy się odmową albo zwrotem.
    internal static class MagiaKociolek955Rules
    {
        /// <summary>
        /// Result of OwnerReserve: accepted, a repeat of the reservation already held under the
        /// same nonce, or refused.
        /// </summary>
        internal enum Answer { Przyjeta, Powtorka, Odmowa }
        /// <summary>
        /// OwnerVerify returns the first check that fails, in the order it tests them, or Ok when
        /// none fails.
        /// </summary>
        internal enum Check { Ok, Powtorka, ZlyKociolek, ZlaPartia, ZlyGracz, ZlyNadawca, Wygasla, ZlyPrzepis, ZleSkladniki, ZlaEsencja, ZlyPrzeplyw, Daleko }

        internal const string ZUid = "mr_koc955_uid";
        internal const string ZSeq = "mr_koc955_seq";
        internal const string ZPaidRanges = "mr_koc955_oplacone";
        internal const string ZNonce = "mr_koc955_nonce";
        internal const string ZSender = "mr_koc955_nadawca";
        internal const string ZProgress = "mr_koc955_postep";
        internal const string ZTick = "mr_koc955_takt";
        internal const string ZBonus = "mr_koc955_premia";
        internal const string ZPay = "mr_koc955_zaplata";
        /// <summary>
        /// RPC names come in request and answer pairs: Reserve with Reserved, Paid with PaidAck,
        /// Status with StatusAns, and Fuel with FuelAck.
        /// </summary>
        internal const string RpcReserve = "MR_Koc955Rez";
        internal const string RpcReserved = "MR_Koc955RezOk";
        internal const string RpcPaid = "MR_Koc955Zaplacone";
        internal const string RpcPaidAck = "MR_Koc955ZaplaconeOk";
        internal const string RpcStatus = "MR_Koc955Stan";
        internal const string RpcStatusAns = "MR_Koc955StanOdp";
        internal const string RpcFuel = "MR_Koc955Paliwo";
        internal const string RpcFuelAck = "MR_Koc955PaliwoOk";
        internal const string PRefund = "mr_koc955_zwrot";
        /// <summary>
        /// RefundMax caps the list kept by Add, which drops the oldest entries first. RangesMax
        /// caps the merged ranges kept by AddRange.
        /// </summary>
        internal const int RefundMax = 64;
        internal const int RangesMax = 256;
        internal const float VisEverySec = 0.25f;
        internal const string EssPrefab = "MagiaRuniczna_Esencja";
        internal const float ExtRangeDefault = 5f;
        /// <summary>
        /// With no circle, this default makes Speed return 1/0.85, about 1.176. MortarBonus with a
        /// chance of 0.2 gives a bonus only for rolls below 0.2.
        /// </summary>
        internal const float RackCutDefault = 0.15f;
        internal const float MortarChanceDefault = 0.2f;
        internal const string KExtRange = "KociolekRozszerzeniaZasiegV1";
        internal const string KRackCut = "KociolekStojakCzasV1";
        internal const string KShelfLevel = "KociolekRegalPoziomV1";
        internal const string KMortar = "KociolekMozdzierzSzansaV1";
        internal static readonly string[] ExtensionPrefabs =
            { "MagiaRuniczna_Polka944", "MagiaRuniczna_Mozdzierz944" };

        /// <summary>
        /// Uid must equal the verifying cauldron's UID, and Pid must equal the player holding the
        /// reservation. OwnerVerify accepts Pay only as 1 (Essence must match the recipe) or 2
        /// (Flow must cover the cost, with no Essence). Items are prefab and count pairs.
        /// </summary>
        internal sealed class Manifest
        {
            public long Uid, Batch, Pid; public int Pick, Pay, Essence; public float Flow;
            public List<KeyValuePair<string, int>> Items = new List<KeyValuePair<string, int>>();
        }
        /// <summary>
        /// A refund record is identified by its Uid and Batch pair, so Add replaces any record with
        /// the same pair. Ess is the paid Essence to return on top of Items.
        /// </summary>
        internal sealed class Zwrot
        {
            public long Uid, Batch; public int Ess;
            public List<KeyValuePair<string, int>> Items = new List<KeyValuePair<string, int>>();
        }

        /// <summary>
        /// Clearing the sign bit keeps the value non-negative, and mapping 0 to 1 keeps 0 free to
        /// mean "none". The result always lies in 1..long.MaxValue.
        /// </summary>
        internal static long NewUid(Random r)
        {
            byte[] b = new byte[8]; r.NextBytes(b);
            long u = BitConverter.ToInt64(b, 0) & long.MaxValue; return u == 0 ? 1 : u;
        }
        /// <summary>
        /// A negative sequence counts as unset and restarts at 1, and 0 also gives 1. For example,
        /// 5 gives 6.
        /// </summary>
        internal static long NextSeq(long seq) { return seq >= 0 ? seq + 1 : 1; }
        /// <summary>
        /// Inclusive range of positive ids, from A to B.
        /// </summary>
        internal struct Range { public long A, B; }
        /// <summary>
        /// Parses a comma-separated list of "a-b" or "a" parts. Non-numeric, non-positive or
        /// reversed parts are skipped silently. The result is sorted by A but not merged. For
        /// example, "8-10,3,x,5-4" gives [3-3],[8-10].
        /// </summary>
        internal static List<Range> ParseRanges(string s)
        {
            var l = new List<Range>();
            if (string.IsNullOrEmpty(s)) return l;
            foreach (string part in s.Split(','))
            {
                // Requiring d > 0 means a leading '-' is not read as a separator. Such a part
                // falls through to the single-number parse, which yields a negative number and is
                // rejected by a > 0.
                int d = part.IndexOf('-');
                long a, b;
                if (d > 0)
                {
                    if (!long.TryParse(part.Substring(0, d), NumberStyles.Integer, CultureInfo.InvariantCulture, out a)
                        || !long.TryParse(part.Substring(d + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out b)
                        || a <= 0 || b < a) continue;
                }
                else if (long.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out a) && a > 0) b = a;
                else continue;
                l.Add(new Range { A = a, B = b });
            }
            l.Sort(delegate (Range x, Range y) { return x.A.CompareTo(y.A); });
            return l;
        }
        /// <summary>
        /// Writes a single-id range as "a" and any other range as "a-b", so the output reads back
        /// through ParseRanges. An empty list gives an empty string.
        /// </summary>
        internal static string FormatRanges(List<Range> l)
        {
            var sb = new StringBuilder();
            foreach (Range r in l)
            {
                if (sb.Length > 0) sb.Append(',');
                sb.Append(r.A.ToString(CultureInfo.InvariantCulture));
                if (r.B != r.A) sb.Append('-').Append(r.B.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }
        /// <summary>
        /// Parses the whole string on every call and scans it linearly. An id of 0 or below never
        /// matches, because parsed ranges start at 1.
        /// </summary>
        internal static bool InRanges(string s, long id)
        {
            if (id <= 0) return false;
            foreach (Range r in ParseRanges(s)) if (id >= r.A && id <= r.B) return true;
            return false;
        }

        // Dodaje UID do zakresów. Starych zakresów nie skraca — opłacony składnik
        // musi pozostać rozpoznawalny. Gdy zakresów jest więcej niż limit,
        // dwa najstarsze są łączone w jeden.
        internal static string AddRange(string s, long id)
        {
            // A non-positive id adds nothing, but the existing string still comes back sorted and
            // reformatted.
            List<Range> l = ParseRanges(s);
            if (id <= 0) return FormatRanges(l);
            l.Add(new Range { A = id, B = id });
            l.Sort(delegate (Range x, Range y) { return x.A.CompareTo(y.A); });
            var m = new List<Range>();
            foreach (Range r in l)
            {
                // A range that overlaps the previous one or directly follows it (A equal to B+1)
                // is folded into it. For example, "1-3,5-6" plus 4 becomes "1-6".
                if (m.Count > 0 && r.A <= m[m.Count - 1].B + 1)
                { Range last = m[m.Count - 1]; if (r.B > last.B) last.B = r.B; m[m.Count - 1] = last; }
                else m.Add(r);
            }
            // Merging the first two ranges also covers the gap between them. InRanges then starts
            // returning true for some ids never added, but never stops returning true for added
            // ones. For example, merging 1-1 with 3-3 gives 1-3, which now includes 2.
            while (m.Count > RangesMax)
            {
                Range a = m[0], b = m[1];
                m.RemoveAt(0);
                m[0] = new Range { A = a.A, B = b.B };
            }
            return FormatRanges(m);
        }

        /// <summary>
        /// Checks run in a fixed order. A zero nonce or known being false refuses first. A repeat
        /// of the same nonce in state 3 within 5 units after resUntil is answered as Powtorka
        /// before the level and fire checks, so it still succeeds after the fire goes out.
        /// </summary>
        internal static Answer OwnerReserve(int stan, long curNonce, double resUntil, double now, bool fire,
            bool known, int levelNeed, int level, long nonce)
        {
            if (nonce == 0 || !known) return Answer.Odmowa;
            if (stan == 3 && curNonce == nonce && now <= resUntil + 5) return Answer.Powtorka;
            if (level < levelNeed) return Answer.Odmowa;
            // A new reservation is accepted only from state 0, or from state 3 once its hold has
            // run past resUntil+5, and only with fire. For example, with resUntil 100 and a
            // different nonce, now 106 is accepted and now 104 is refused.
            if ((stan != 0 && !(stan == 3 && now > resUntil + 5)) || !fire) return Answer.Odmowa;
            return Answer.Przyjeta;
        }

        // Pełna weryfikacja właściciela: manifest, partia, tożsamość spawnera,
        // bieżący stan, rzeczywiste składniki przepisu, zasięg i jednokrotna zapłata.
        internal static Check OwnerVerify(Manifest m, long myUid, int stan, long curBatch, long curBy,
            long curSender, double resUntil, double now, int curPick, bool paidAlready, long sender,
            MagiaKociolek944Recipe rec, bool recOk, float flowCost, float distM)
        {
            // A paid manifest reports Powtorka even if the batch has since changed, because
            // paidAlready is tested before the batch.
            if (m == null || m.Uid != myUid) return Check.ZlyKociolek;
            if (paidAlready) return Check.Powtorka;
            if (m.Batch == 0 || m.Batch != curBatch) return Check.ZlaPartia;
            // States 1, 2 and 4 count as a repeat, and any state other than 3 is treated as the
            // wrong batch.
            if (stan == 1 || stan == 2 || stan == 4) return Check.Powtorka;
            if (stan != 3) return Check.ZlaPartia;
            if (m.Pid != curBy) return Check.ZlyGracz;
            // A curSender of 0 turns off the sender check.
            if (curSender != 0 && sender != curSender) return Check.ZlyNadawca;
            // Uses the same 5-unit grace after resUntil as OwnerReserve and OwnerStatus.
            if (now > resUntil + 5) return Check.Wygasla;
            // Short-circuiting means rec is read only when recOk is true.
            if (!recOk || m.Pick != curPick || rec.Id != m.Pick) return Check.ZlyPrzepis;
            if (!SameItems(m.Items, rec)) return Check.ZleSkladniki;
            int essence = MagiaKociolek944Rules.EssenceOf(m.Pick);
            if (m.Pay == 1 && m.Essence != essence) return Check.ZlaEsencja;
            // Flow payment needs a recipe that costs Essence and a manifest that paid none. Flow
            // may fall short of flowCost by up to 0.01. For example, Flow 1.995 passes a cost of
            // 2.
            if (m.Pay == 2
                && (essence <= 0 || m.Essence != 0 || m.Flow + 0.01f < flowCost)) return Check.ZlyPrzeplyw;
            if (m.Pay != 1 && m.Pay != 2) return Check.ZlaEsencja;
            // A negative distance skips the range check. Anything beyond 16 is refused, as with 40
            // in SelfTest.
            if (distM >= 0f && distM > 16f) return Check.Daleko;
            return Check.Ok;
        }

        // Rzeczywiste składniki moździerza muszą dokładnie równać się ilościom
        // przepisu. Esencja jest rozliczana płatnością, więc gdy przepis jej nie
        // wymaga, jej obecność albo brak nie decyduje o wyniku.
        internal static bool SameItems(List<KeyValuePair<string, int>> items, MagiaKociolek944Recipe rec)
        {
            // Recipe entries are summed per prefab, so a prefab listed twice counts once with the
            // total. The loop stops at the shorter of the two arrays.
            if (rec.IngPrefabs == null || items == null) return false;
            var exp = new Dictionary<string, int>();
            for (int i = 0; i < rec.IngPrefabs.Length && i < rec.IngCounts.Length; i++)
            { int c; exp.TryGetValue(rec.IngPrefabs[i], out c); exp[rec.IngPrefabs[i]] = c + rec.IngCounts[i]; }
            var got = new Dictionary<string, int>();
            bool essenceExpected = exp.ContainsKey(EssPrefab);
            foreach (KeyValuePair<string, int> kv in items)
            {
                // Any non-positive count fails the whole list, not just that entry.
                if (kv.Value <= 0) return false;
                if (kv.Key == EssPrefab && !essenceExpected) continue;
                int c; got.TryGetValue(kv.Key, out c); got[kv.Key] = c + kv.Value;
            }
            // Equal key counts plus an exact match for each expected key means an extra prefab or
            // a wrong amount fails. For example, with a recipe of A×2 and B×1, the items A1, A1,
            // B1 and Essence 3 give {A:2, B:1} and match when the recipe lists no Essence. Empty
            // items against an empty recipe return true.
            if (exp.Count != got.Count) return false;
            foreach (KeyValuePair<string, int> kv in exp) { int c; if (!got.TryGetValue(kv.Key, out c) || c != kv.Value) return false; }
            return true;
        }

        // Właściciel potwierdza istniejący manifest poprzez UID, partię i nadawcę.
        // Brak lub nieważny manifest po stronie właściciela kończy się zwrotem.
        internal static MagiaKociolek953Rules.Status OwnerStatus(long myUid, long uid, int stan, long curBatch, double resUntil, double now, bool paid, long batch)
        {
            // A foreign UID or a non-positive batch always means a refund, even when paid is true.
            if (uid != myUid || batch <= 0) return MagiaKociolek953Rules.Status.Zwrot;
            // Paid is reported regardless of state or time.
            if (paid) return MagiaKociolek953Rules.Status.Oplacona;
            // Waiting is answered only for the current batch in state 3 within the grace. For
            // example, resUntil 100 with now 200 gives a refund, as SelfTest checks.
            if (curBatch == batch && stan == 3 && now <= resUntil + 5) return MagiaKociolek953Rules.Status.Czekaj;
            return MagiaKociolek953Rules.Status.Zwrot;
        }

        // Plan zwrotu: Esencja z listy składników jest pomniejszana o zapłaconą
        // Esencję, aby nie wróciła podwójnie; zapłacona Esencja jest dopisywana na końcu.
        internal static List<KeyValuePair<string, int>> RefundPlan(List<KeyValuePair<string, int>> items, int ess)
        {
            // Entries with an empty key or a non-positive count are dropped. A negative ess counts
            // as zero.
            var l = new List<KeyValuePair<string, int>>();
            int remaining = Math.Max(0, ess);
            if (items != null)
                foreach (KeyValuePair<string, int> kv in items)
                {
                    if (string.IsNullOrEmpty(kv.Key) || kv.Value <= 0) continue;
                    int count = kv.Value;
                    // Listed Essence is reduced by the paid amount, and the paid amount is then
                    // appended at the end. The plan's total Essence is therefore the larger of the
                    // listed and the paid Essence. For example, listed 1 with paid 1 gives 1,
                    // listed 1 with paid 2 gives 2, and listed 0 with paid 0 gives 0.
                    if (kv.Key == EssPrefab && remaining > 0)
                    {
                        int used = Math.Min(remaining, count);
                        count -= used; remaining -= used;
                    }
                    if (count > 0) l.Add(new KeyValuePair<string, int>(kv.Key, count));
                }
            if (ess > 0) l.Add(new KeyValuePair<string, int>(EssPrefab, ess));
            return l;
        }
        internal static int CountOf(List<KeyValuePair<string, int>> l, string key)
        {
            // Sums every entry with the key, so duplicates add up. A null list gives 0.
            int c = 0; if (l != null) foreach (KeyValuePair<string, int> kv in l) if (kv.Key == key) c += kv.Value;
            return c;
        }
        internal static int RefundEssence(MagiaKociolek953Rules.Pay pay, int paidEssence)
        {
            // Only an Essence payment returns Essence, and a negative amount becomes 0. A flow
            // payment returns none.
            return pay == MagiaKociolek953Rules.Pay.Esencja ? Math.Max(0, paidEssence) : 0;
        }
        /// <summary>
        /// Writes records separated by '|', each as uid;batch;ess;items, with items as
        /// comma-separated "key:count" pairs. Records that are null, have a batch of 0 or below, or
        /// have a Uid of 0 are left out. Item keys must not contain '|', ';' or ',', because Decode
        /// splits on them.
        /// </summary>
        internal static string Encode(List<Zwrot> l)
        {
            var sb = new StringBuilder();
            foreach (Zwrot z in l)
            {
                if (z == null || z.Batch <= 0 || z.Uid == 0) continue;
                if (sb.Length > 0) sb.Append('|');
                sb.Append(z.Uid.ToString(CultureInfo.InvariantCulture)).Append(';')
                  .Append(z.Batch.ToString(CultureInfo.InvariantCulture)).Append(';')
                  .Append(z.Ess.ToString(CultureInfo.InvariantCulture)).Append(';');
                for (int i = 0; i < z.Items.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(z.Items[i].Key).Append(':')
                      .Append(z.Items[i].Value.ToString(CultureInfo.InvariantCulture));
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Skips any record with fewer than four fields, an unparsable Uid, or a batch of 0 or
        /// below. Fields after the fourth are ignored.
        /// </summary>
        internal static List<Zwrot> Decode(string s)
        {
            var l = new List<Zwrot>();
            if (string.IsNullOrEmpty(s)) return l;
            foreach (string rec in s.Split('|'))
            {
                string[] p = rec.Split(';');
                if (p.Length < 4) continue;
                var z = new Zwrot();
                if (!long.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out z.Uid)) continue;
                if (!long.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out z.Batch) || z.Batch <= 0) continue;
                // A failed parse leaves Ess at 0, since TryParse writes 0 on failure.
                int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out z.Ess);
                if (p[3].Length > 0)
                    foreach (string it in p[3].Split(','))
                    {
                        // LastIndexOf lets a key contain ':'. Requiring x > 0 rejects an empty
                        // key, and bad or non-positive counts drop only that item.
                        int x = it.LastIndexOf(':'); int c;
                        if (x > 0 && int.TryParse(it.Substring(x + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out c) && c > 0)
                            z.Items.Add(new KeyValuePair<string, int>(it.Substring(0, x), c));
                    }
                l.Add(z);
            }
            return l;
        }
        /// <summary>
        /// Replaces any record with the same Uid and Batch, appends the new one last, and trims
        /// from the front so the newest RefundMax stay. SelfTest adds 70 records and expects 64
        /// left, with Batch 7 first.
        /// </summary>
        internal static void Add(List<Zwrot> l, Zwrot r)
        {
            l.RemoveAll(delegate (Zwrot x) { return x.Uid == r.Uid && x.Batch == r.Batch; });
            l.Add(r);
            while (l.Count > RefundMax) l.RemoveAt(0);
        }

        /// <summary>
        /// Progress moves only while dt is positive and the fire burns, and a speed of 0 or below
        /// counts as 1. For example, 0 advanced by 1, then paused for 30 without fire, then
        /// advanced by 100 gives 101.
        /// </summary>
        internal static double Advance(double progress, double dt, bool fire, double speed)
        { return dt > 0 && fire ? progress + dt * (speed > 0 ? speed : 1) : progress; }
        /// <summary>
        /// A duration of 0 or below is never done.
        /// </summary>
        internal static bool Done(double progress, float duration) { return duration > 0f && progress >= duration; }

        /// <summary>
        /// A circle divides brew time by 0.7, a speed of about 1.4286. The rack cut is clamped to
        /// 0..0.6 before dividing by 1-cut, so the divisor never reaches zero and the rack factor
        /// tops out at 2.5. For example, a circle with a 0.15 rack gives about 1.681.
        /// </summary>
        internal static double Speed(bool circle, bool rack, float rackCut)
        {
            double s = circle ? 1f / 0.7f : 1.0;
            if (rack)
            {
                float cut = rackCut < 0f ? 0f : (rackCut > 0.6f ? 0.6f : rackCut);
                s /= 1.0 - cut;
            }
            return s;
        }
        /// <summary>
        /// The level is 2 only when the shelf exists and is on, and 1 otherwise.
        /// </summary>
        internal static int Level(bool shelf, bool shelfOn) { return 1 + (shelf && shelfOn ? 1 : 0); }
        /// <summary>
        /// The roll is compared with a strict less-than, so a roll equal to chance gives no bonus.
        /// </summary>
        internal static int MortarBonus(bool mortar, bool essenceRecipe, float chance, double roll)
        { return mortar && essenceRecipe && roll < chance ? 1 : 0; }

        /// <summary>
        /// Recipe Id 200 is left out on the first pass and considered only if nothing else
        /// qualifies. A candidate needs ingredients, MinLevel at or below level, and have returning
        /// true. Returns 0 when nothing qualifies.
        /// </summary>
        internal static int Pick(IList<MagiaKociolek944Recipe> all, Func<MagiaKociolek944Recipe, bool> have, int level)
        {
            int inner(bool allowSapling)
            {
                // The initial bk of 9 is higher than any kind, so the first candidate with a
                // matching count always wins a tie.
                int best = 0, bc = -1, bk = 9;
                foreach (MagiaKociolek944Recipe r in all)
                {
                    if (r.IngPrefabs == null || r.MinLevel > level || !have(r)) continue;
                    if (!allowSapling && r.Id == 200) continue;
                    int n = r.IngPrefabs.Length;
                    int kind = MagiaKociolek944Rules.IsRunic(r.Id) ? 0
                        : (MagiaKociolek944Rules.IsEssenceRecipe(r.Id) ? 1 : 2);
                    // More ingredient entries win, counting array length rather than amounts. Ties
                    // prefer runic (0), then Essence (1), then other (2). Because the comparison
                    // is strict, a full tie keeps the earlier recipe.
                    if (n > bc || (n == bc && kind < bk)) { best = r.Id; bc = n; bk = kind; }
                }
                return best;
            }
            int b = inner(false);
            return b != 0 ? b : inner(true);
        }

        /// <summary>
        /// Runs fixed checks and records each failing name. It returns true, with detail "ok", only
        /// when every check passed, and it relies on catalog recipe 100 existing.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            var sb = new StringBuilder(); bool ok = true;
            Action<bool, string> T = delegate (bool c, string name)
            { if (!c) { ok = false; sb.Append("BŁĄD " + name + "; "); } };

            string rg = "";
            // Ids 1 to 10 without 4 and 7 must merge into three ranges, which shows adjacency
            // merging.
            for (long i = 1; i <= 10; i++) if (i != 4 && i != 7) rg = AddRange(rg, i);
            T(rg == "1-3,5-6,8-10", "zakresy: " + rg);
            T(InRanges(rg, 9) && !InRanges(rg, 4) && !InRanges(rg, 0), "zakresy: odczyt");
            string many = "";
            // The 266 odd ids are never adjacent, so they exceed RangesMax and force oldest-pair
            // merging. The test then checks that the first and last ids are still found.
            for (long i = 1; i <= 532; i += 2) many = AddRange(many, i);
            T(ParseRanges(many).Count <= RangesMax && InRanges(many, 1) && InRanges(many, 531),
              "zakresy: limit bez utraty opłaconych");

            var rnd = new Random(5);
            long u1 = NewUid(rnd), u2 = NewUid(rnd);
            T(u1 > 0 && u2 > 0 && u1 != u2, "UID");
            T(OwnerStatus(u1, u1, 1, 5, 0, 0, true, 5) ==
                MagiaKociolek953Rules.Status.Oplacona, "status: opłacona");
            T(OwnerStatus(u1, u1, 3, 5, 100, 50, false, 5) ==
                MagiaKociolek953Rules.Status.Czekaj, "status: czekaj");
            T(OwnerStatus(u1, u1, 3, 5, 100, 200, false, 5) ==
                MagiaKociolek953Rules.Status.Zwrot, "status: wygasła → zwrot");
            T(OwnerStatus(u2, u1, 0, 0, 0, 0, false, 5) ==
                MagiaKociolek953Rules.Status.Zwrot, "status: obcy UID");
            T(RefundEssence(MagiaKociolek953Rules.Pay.Przeplyw, 0) == 0 &&
                RefundEssence(MagiaKociolek953Rules.Pay.Esencja, 2) == 2,
                "zwrot przepływu nie jako Esencja");
            var refunds = new List<Zwrot>();
            for (int i = 1; i <= RefundMax + 6; i++) Add(refunds, new Zwrot { Uid = 1, Batch = i });
            T(refunds.Count == RefundMax && refunds[0].Batch == 7, "limit zwrotów 64");
            var zrec = new Zwrot { Uid = 9, Batch = 3, Ess = 1 };
            zrec.Items.Add(new KeyValuePair<string, int>("Thistle", 1));
            List<Zwrot> zback = Decode(Encode(new List<Zwrot> { zrec }));
            T(zback.Count == 1 && zback[0].Uid == 9 && zback[0].Items[0].Key == "Thistle", "zapis zwrotu");

            MagiaKociolek944Recipe ess;
            T(MagiaKociolek944Catalog.TryGet(100, out ess) && ess.OutCount == 1 && ess.BrewSec == 60f, "przepis Esencji");
            var mm = new Manifest { Uid = u1, Batch = 5, Pid = 7, Pick = ess.Id, Pay = 1, Essence = 0 };
            foreach (string p in ess.IngPrefabs) mm.Items.Add(new KeyValuePair<string, int>(p, 1));
            // The arguments are state 3, batch 5, reservation holder 7 (equal to Pid), expected
            // sender 11, resUntil 100, now 50, sender 11, flow cost 0 and distance 2. Each
            // following case changes one of these.
            T(OwnerVerify(mm, u1, 3, 5, 7, 11, 100, 50, ess.Id, false, 11, ess, true, 0, 2) == Check.Ok,
              "manifest ok");
            T(OwnerVerify(mm, u1, 3, 5, 7, 11, 100, 50, ess.Id, false, 12, ess, true, 0, 2) == Check.ZlyNadawca,
              "manifest: nadawca");
            T(OwnerVerify(mm, u1, 3, 5, 7, 11, 100, 50, ess.Id, false, 11, ess, true, 0, 40) == Check.Daleko,
              "manifest: zasięg");
            // Doubling one amount must fail the items check. The later repeat case still passes,
            // because paidAlready is tested first.
            mm.Items[0] = new KeyValuePair<string, int>(mm.Items[0].Key, 2);
            T(OwnerVerify(mm, u1, 3, 5, 7, 11, 100, 50, ess.Id, false, 11, ess, true, 0, 2) == Check.ZleSkladniki,
              "manifest: składniki");
            T(OwnerVerify(mm, u1, 3, 5, 7, 11, 100, 50, ess.Id, true, 11, ess, true, 0, 2) == Check.Powtorka,
              "manifest: powtórka");
            T(Math.Abs(Advance(Advance(Advance(0, 1, true, 1), 30, false, 1), 100, true, 1) - 101) < 1e-6,
              "pauza bez ognia");
            T(Math.Abs(Speed(false, true, RackCutDefault) - (1.0 / 0.85)) < 1e-6, "stojak −15%");
            T(Level(true, true) == 2 && Level(false, true) == 1 && Level(true, false) == 1, "poziom z regałem");
            T(MortarBonus(true, true, MortarChanceDefault, 0.10) == 1
                && MortarBonus(true, false, MortarChanceDefault, 0.10) == 0
                && MortarBonus(true, true, MortarChanceDefault, 0.50) == 0, "moździerz");
            T(MagiaKociolek944Rules.IsMead(30) && !MagiaKociolek944Rules.IsMead(100)
                && MagiaKociolek944Rules.Known(100), "id Esencji poza miodami");
            // With levelNeed 2, level 1 is refused and level 2 is accepted under otherwise equal
            // input.
            T(OwnerReserve(0, 0, 0, 10, true, true, 2, 1, 5) == Answer.Odmowa
                && OwnerReserve(0, 0, 0, 10, true, true, 2, 2, 5) == Answer.Przyjeta, "poziom przepisu");
            detail = ok ? "ok" : sb.ToString();
            return ok;
        }

        // Zwrot właściciela nie mnoży Esencji używanej jako składnik.
        internal static bool SelfTestK1(out string detail, out int checks)
        {
            var sb = new StringBuilder(); bool ok = true;
            int n = 0;
            Action<bool, string> T = delegate (bool c, string name)
            { n++; if (!c) { ok = false; sb.Append("BŁĄD " + name + "; "); } };
            MagiaKociolek944Recipe rune;
            bool found = MagiaKociolek944Catalog.TryGet(1, out rune);
            int essenceCost = MagiaKociolek944Rules.EssenceOf(1);
            T(found && essenceCost == 1 && rune.IngPrefabs != null && rune.IngPrefabs.Length > 0,
                "przepis runiczny Berkano (1 Esencja)");
            if (!found) { detail = sb.ToString(); checks = n; return false; }
            long uid = NewUid(new Random(956));
            var m = new Manifest { Uid = uid, Batch = 5, Pid = 7, Pick = rune.Id,
                Pay = 1, Essence = essenceCost };
            // The manifest is built from the recipe's own pairs, so SameItems must match exactly.
            for (int i = 0; i < rune.IngPrefabs.Length && i < rune.IngCounts.Length; i++)
                m.Items.Add(new KeyValuePair<string, int>(rune.IngPrefabs[i], rune.IngCounts[i]));
            var itemsOnly = new List<KeyValuePair<string, int>>(m.Items);
            T(SameItems(itemsOnly, rune), "SameItems bez Esencji == true");
            // Putting the paid Essence into the item list as well must still pass SameItems and
            // OwnerVerify, because Essence is ignored when the recipe does not list it.
            m.Items.Add(new KeyValuePair<string, int>(EssPrefab, essenceCost));
            T(SameItems(m.Items, rune), "SameItems z Esencją w manifeście == true");
            T(OwnerVerify(m, uid, 3, 5, 7, 11, 100, 50, rune.Id, false, 11, rune, true, 0f, 2f) == Check.Ok,
                "OwnerVerify: runiczna za Esencję == Ok");
            T(!SameItems(new List<KeyValuePair<string, int>>(itemsOnly)
                { new KeyValuePair<string, int>("Wood", 1) }, rune),
                "SameItems: obcy składnik nadal odrzucony");
            int ess = RefundEssence(MagiaKociolek953Rules.Pay.Esencja, essenceCost);
            List<KeyValuePair<string, int>> fixedPlan = RefundPlan(itemsOnly, ess);
            T(CountOf(fixedPlan, EssPrefab) == 1, "zwrot (nowy zapis): dokładnie 1× Esencja, jest "
                                                  + CountOf(fixedPlan, EssPrefab));
            // Items that already hold the paid Essence must still refund it once, because
            // RefundPlan subtracts the paid amount from the listed Essence.
            List<KeyValuePair<string, int>> oldPlan = RefundPlan(m.Items, ess);
            T(CountOf(oldPlan, EssPrefab) == 1, "zwrot (zapis 0.40.955): dokładnie 1× Esencja, nie 2× (jest "
                                               + CountOf(oldPlan, EssPrefab) + ")");
            bool itemsOk = true;
            for (int i = 0; i < rune.IngPrefabs.Length && i < rune.IngCounts.Length; i++)
                itemsOk &= CountOf(oldPlan, rune.IngPrefabs[i]) == rune.IngCounts[i]
                           && CountOf(fixedPlan, rune.IngPrefabs[i]) == rune.IngCounts[i];
            // Checks that every non-Essence ingredient comes back in its recipe amount in both
            // plans.
            T(itemsOk, "");
            var zr = new Zwrot { Uid = uid, Batch = 5, Ess = ess };
            zr.Items.AddRange(m.Items);
            // The same single-Essence refund must survive an Encode and Decode round trip.
            List<Zwrot> back = Decode(Encode(new List<Zwrot> { zr }));
            T(back.Count == 1 && CountOf(RefundPlan(back[0].Items, back[0].Ess), EssPrefab) == 1,
                "zwrot po zapisie w postaci: 1× Esencja");
            T(CountOf(RefundPlan(itemsOnly, RefundEssence(MagiaKociolek953Rules.Pay.Przeplyw, 0)), EssPrefab) == 0,
                "zapłata przepływem: Esencja nie wraca");
            // With 1 listed and 2 paid the plan gives 2, and with null items it gives just the
            // paid 2.
            T(CountOf(RefundPlan(m.Items, 2), EssPrefab) == 2
                && CountOf(RefundPlan(null, 2), EssPrefab) == 2,
                "zwrot 2 Esencji (Algiz/Mannaz) bez podwojenia");
            detail = ok ? "ok" : sb.ToString(); checks = n; return ok;
        }
    }
}
