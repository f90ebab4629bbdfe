/*
 * Pure decision rules for reserving, paying for and collecting a cauldron batch, used both by the
 * cauldron's owner and by clients. The owner-side methods take the current state (0 to 2, 3 for a
 * reservation, 4 for a pickup), the stored ids and times, and return an Answer, a Status or the
 * next state. They change nothing themselves, so the caller must write the results back. Paid,
 * voided and pickup ids are kept as comma-separated ledgers. Refunds travel as text that Encode
 * writes from Zwrot records and Decode reads back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

// v0.24.182 — Obłożenie kociołka (czyste reguły, bez Unity)

namespace MagiaRuniczna
{
    internal static class MagiaKociolek953Rules
    {
        internal const string ZBatch = "mr_koc953_partia";
        internal const string ZBy = "mr_koc953_gracz";
        internal const string ZResUntil = "mr_koc953_rez_do";
        internal const string ZPaid = "mr_koc953_zaplacona";
        internal const string ZTake = "mr_koc953_odbior";
        internal const string ZTakeBy = "mr_koc953_odbior_gracz";
        internal const string ZTakeUntil = "mr_koc953_odbior_do";

        /// <summary>
        /// States 3 and 4 extend the plain states 0, 1 and 2, which the rules below compare as bare
        /// numbers; VisualStan maps the two extra states back onto those plain ones.
        /// </summary>
        internal const int StanRezerwacja = 3;
        internal const int StanOdbior = 4;

        internal const string RpcReserve = "MR_Koc953Rez";
        internal const string RpcReserved = "MR_Koc953RezOk";
        internal const string RpcPaid = "MR_Koc953Zaplacone";
        internal const string RpcPaidAck = "MR_Koc953ZaplaconeOk";
        internal const string RpcCancel = "MR_Koc953Anuluj";
        internal const string RpcTake = "MR_Koc953Odbior";
        // v0.24.188 — ostatni odbiór jednym przemieszczeniem od serwera.
        internal const string RpcGive = "MR_Koc953Wydaj";
        internal const string RpcGiven = "MR_Koc953Wydane";
        internal const string RpcGiveFail = "MR_Koc953WydanieNie";

        /// <summary>
        /// All times are in seconds. The rules below use literal grace periods of 5 s and 15 s,
        /// which equal PaidGraceSec and GivenGraceSec.
        /// </summary>
        internal const double ReserveMinSec = 15.0;
        internal const double ReserveMaxSec = 180.0;
        internal const double PaidGraceSec = 5.0;
        internal const double TakeSec = 20.0;
        internal const float RetrySec = 1.5f;
        internal const int MaxRetries = 6;
        internal const float PayNearM = 12f;

        internal const string PRefund = "mr_koc953_zwrot";
        internal const string PGiven = "mr_koc953_wydane";
        internal const string ZPaidLog = "mr_koc953_oplacone";
        internal const string ZVoid = "mr_koc953_uniewaznione";
        internal const string ZTakeVoid = "mr_koc953_odbior_niewazne";
        internal const string ZTakeLast = "mr_koc953_odbior_ostatni";
        internal const string RpcStatus = "MR_Koc953Stan";
        internal const string RpcStatusAns = "MR_Koc953StanOdp";
        /// <summary>
        /// LedgerMax bounds each id ledger and RefundMax bounds the refund list. PosMatchM is the
        /// radius in metres within which SameCauldron matches a refund by position.
        /// </summary>
        internal const int LedgerMax = 32;
        internal const double GiveMarginSec = 2.0;
        internal const double GivenGraceSec = 15.0;
        internal const float StatusEverySec = 2.0f;
        internal const int RefundMax = 16;
        internal const float PosMatchM = 0.5f;

        internal enum Pay
        {
            Brak,
            Esencja,
            Przeplyw
        }

        /// <summary>
        /// Chooses how a batch is paid. If it needs 3 Essence and 5 are held, it pays in Essence;
        /// with 2 held it pays through the flow, or returns Brak if the flow is off.
        /// </summary>
        internal static Pay PlanPay(int needEssence, int haveEssence, bool flowOn)
        {
            if (needEssence <= 0)
            {
                return Pay.Esencja; // przepis bez Esencji = poprzednia ścieżka
            }

            if (haveEssence >= needEssence)
            {
                return Pay.Esencja;
            }

            return flowOn ? Pay.Przeplyw : Pay.Brak;
        }

        /// <summary>
        /// A non-positive rate falls back to 200 per Essence, so a need of 3 with a rate of 0 costs
        /// 600.
        /// </summary>
        internal static float FlowCost(int needEssence, float flowPerEssence)
        {
            return needEssence > 0
                ? needEssence * (flowPerEssence > 0f ? flowPerEssence : 200f)
                : 0f;
        }

        /// <summary>
        /// The 0.01 tolerance absorbs float drift: 599.995 collected against a cost of 600 counts
        /// as settled. A zero or negative cost is settled at once.
        /// </summary>
        internal static bool FlowSettled(float collected, float cost)
        {
            return cost <= 0f || collected + 0.01f >= cost;
        }

        // v0.24.183 — okno rezerwacji = czas warzenia ×1.5 + 10 s, zacisk 15–180 s.
        internal static double ReserveTtl(float etaSec)
        {
            // A NaN or negative ETA becomes 0, which gives 10 s and is raised to 15 s. An ETA of
            // 40 s gives 70 s, and 200 s gives 310 s, which is cut to 180 s.
            double eta = double.IsNaN(etaSec) || etaSec < 0f ? 0.0 : etaSec;
            double v = eta * 1.5 + 10.0;
            return Math.Max(15.0, Math.Min(180.0, v));
        }

        /// <summary>
        /// Mixes the player id and nonce into a batch id. In the default unchecked context the
        /// products wrap rather than throw. A result of 0 is turned into 1 because 0 means "no
        /// batch" in every rule below.
        /// </summary>
        internal static long NewId(long playerId, long nonce)
        {
            long v = (playerId * 1000003L) ^ (nonce * 7919L + 25214903917L);
            return v != 0L ? v : 1L;
        }

        /// <summary>
        /// Właściciel kociołka: rezerwacja partii.
        /// </summary>
        internal static Answer OwnerReserve(int stan, long curBatch, double resUntil, double now,
            bool fire, int pick, long batch)
        {
            // A zero batch id, or a pick that MagiaKociolek944Rules.Known rejects, is refused
            // before any state is looked at.
            if (batch == 0L || !MagiaKociolek944Rules.Known(pick))
            {
                return Answer.Odmowa;
            }

            // A repeated request for a batch that is already reserved answers Powtorka instead of
            // reserving it again.
            if (stan == StanRezerwacja && curBatch == batch)
            {
                return Answer.Powtorka;
            }

            // The cauldron is free when idle, or when a reservation has passed its deadline by
            // more than 5 s. Even then, the answer is Przyjeta only when fire is true.
            bool resFree = stan == 0 || (stan == StanRezerwacja && now > resUntil + 5.0);
            return resFree && fire ? Answer.Przyjeta : Answer.Odmowa;
        }

        /// <summary>
        /// Właściciel kociołka: „Opłacona".
        /// </summary>
        internal static Answer OwnerPaid(int stan, long curBatch, long curBy, double resUntil, double now,
            long batch, long by, bool inPaidLog = false, bool voided = false)
        {
            // A voided batch is refused even if it is also in the paid log.
            if (batch == 0L || voided)
            {
                return Answer.Odmowa;
            }

            // The paid log is checked before the current batch, so a payment that is already
            // logged still answers Powtorka after the cauldron has moved on to another batch.
            if (inPaidLog)
            {
                return Answer.Powtorka;
            }

            if (curBatch != batch)
            {
                return Answer.Odmowa;
            }

            // Once the batch has gone past reservation (states 1, 2 or 4), a late "paid" message
            // is treated as a repeat.
            if (stan == 1
                || stan == 2
                || stan == StanOdbior)
            {
                return Answer.Powtorka;
            }

            // Payment is accepted only from the player who reserved, and no later than 5 s after
            // the reservation deadline.
            if (stan != StanRezerwacja || curBy != by || now > resUntil + 5.0)
            {
                return Answer.Odmowa; // inny stan lub okno rezerwacji wygasło
            }

            return Answer.Przyjeta;
        }


        /// <summary>
        /// Właściciel kociołka: Anuluj — wyłącznie bieżącą rezerwację.
        /// </summary>
        internal static bool OwnerCancel(int stan, long curBatch, long batch)
        {
            // The deadline is not checked here, so an expired reservation still in state 3 can be
            // cancelled until OwnerTick clears it.
            return batch != 0L && stan == StanRezerwacja && curBatch == batch;
        }

        internal static bool Counts(int stan, long batch, bool paid)
        {
            // State 1 counts only when the batch was paid, or when there is no batch id at all.
            return stan == 1 && (paid || batch == 0L);
        }

        /// <summary>
        /// Returns the next state. A reservation more than 5 s past its deadline drops to 0. A
        /// pickup more than 15 s past its deadline falls back to 2. State 1 moves to 2 once it
        /// counts and time is up.
        /// </summary>
        internal static int OwnerTick(int stan, double now, double resUntil, double takeUntil,
            bool counts, bool timeUp)
        {
            if (stan == StanRezerwacja && now > resUntil + 5.0)
            {
                return 0;
            }

            if (stan == StanOdbior && now > takeUntil + 15.0)
            {
                return 2;
            }

            if (stan == 1 && counts && timeUp)
            {
                return 2;
            }

            return stan;
        }

        /// <summary>
        /// Właściciel kociołka: żądanie odbioru produktu.
        /// </summary>
        internal static Answer OwnerTake(int stan, long curTake, double takeUntil, double now, long take,
            bool voided = false)
        {
            if (take == 0L || voided)
            {
                return Answer.Odmowa;
            }

            // A repeated pickup id answers Powtorka only inside its window; after takeUntil it is
            // refused.
            if (stan == StanOdbior && curTake == take)
            {
                return now > takeUntil ? Answer.Odmowa : Answer.Powtorka;
            }

            if (stan == 2)
            {
                return Answer.Przyjeta;
            }

            // A pickup that is stale by more than 15 s can be replaced by a new one. Between
            // takeUntil and that point, any other pickup id is refused.
            if (stan == StanOdbior && now > takeUntil + 15.0)
            {
                return Answer.Przyjeta;
            }

            return Answer.Odmowa;
        }

        internal static bool OwnerGiven(int stan, long curTake, long take)
        {
            return take != 0L && stan == StanOdbior && curTake == take;
        }

        /// <summary>
        /// Accepts exactly the same cases as OwnerGiven: the current pickup in state 4.
        /// </summary>
        internal static bool OwnerGiveFail(int stan, long curTake, long take)
        {
            return OwnerGiven(stan, curTake, take);
        }

        /// <summary>
        /// Decides on the client whether to hand over the product. Matching the already-given id
        /// comes first, so a repeat only confirms, even when the pickup is not this client's.
        /// </summary>
        internal static Give ClientGive(long myTake, long givenTake, long take, double now = 0.0, double until = double.MaxValue)
        {
            if (take == 0L)
            {
                return Give.Ignoruj;
            }

            if (take == givenTake)
            {
                return Give.TylkoPotwierdz;
            }

            if (take != myTake)
            {
                return Give.Ignoruj; // rezerwacja innego gracza
            }

            // Items are not handed over within the last 2 s of the window. With an until of 100, a
            // now of 98.5 is ignored. With the default until of MaxValue, subtracting 2 leaves
            // MaxValue, so this check never triggers.
            if (now > until - GiveMarginSec)
            {
                return Give.Ignoruj;
            }

            return Give.Wydaj;
        }

        /// <summary>
        /// Matches a confirmation that arrives after the pickup state has already fallen back to 2,
        /// comparing it against the last pickup id.
        /// </summary>
        internal static bool OwnerGivenLate(int stan, long lastTake, long take)
        {
            return take != 0L && stan == 2 && lastTake == take;
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Appends an id as invariant text, first removing an earlier copy, so "5,7" plus 5 gives
        /// "7,5". An id of 0 leaves the ledger as it is, except that null becomes "".
        /// </summary>
        internal static string LedgerAdd(string csv, long id)
        {
            if (id == 0L)
            {
                return csv != null ? csv : "";
            }

            List<string> list = new List<string>(string.IsNullOrEmpty(csv) ? new string[0] : csv.Split(','));
            string s = id.ToString(Inv);
            list.Remove(s);
            list.Add(s);
            // Drops the oldest entries from the front until at most 32 remain.
            while (list.Count > LedgerMax)
            {
                list.RemoveAt(0);
            }

            return string.Join(",", list.ToArray());
        }

        internal static bool LedgerHas(string csv, long id)
        {
            if (id == 0L || string.IsNullOrEmpty(csv))
            {
                return false;
            }

            string s = id.ToString(Inv);
            // Compares whole tokens exactly, so 12 does not match an entry of 123.
            foreach (string t in csv.Split(','))
            {
                if (t == s)
                {
                    return true;
                }
            }

            return false;
        }

        internal static string LedgerRemove(string csv, long id)
        {
            if (string.IsNullOrEmpty(csv))
            {
                return "";
            }

            // Removes only the first matching token. An id of 0 is not special here and removes a
            // "0" entry if there is one.
            List<string> list = new List<string>(csv.Split(','));
            list.Remove(id.ToString(Inv));
            return string.Join(",", list.ToArray());
        }

        /// <summary>
        /// Tells a client whether to wait, treat the batch as paid, or take a refund. The paid log
        /// wins over the void mark, and a batch at states 1, 2 or 4 counts as paid.
        /// </summary>
        internal static Status OwnerStatus(int stan, long curBatch, double resUntil, double now,
            bool inPaidLog, bool voided, long batch)
        {
            if (batch == 0L)
            {
                return Status.Zwrot;
            }

            if (inPaidLog)
            {
                return Status.Oplacona;
            }

            if (voided)
            {
                return Status.Zwrot;
            }

            if (curBatch == batch)
            {
                if (stan == 1 ||
                    stan == 2 || stan == StanOdbior)
                {
                    return Status.Oplacona;
                }
            }

            // Only a live reservation for this batch, at most 5 s past its deadline, answers
            // Czekaj; every other case returns Zwrot.
            if (curBatch == batch && stan == StanRezerwacja && now <= resUntil + 5.0)
            {
                return Status.Czekaj;
            }

            return Status.Zwrot;
        }

        /// <summary>
        /// A non-flow payment refunds what was actually paid, with a floor of 0. A flow payment
        /// refunds the full Essence need.
        /// </summary>
        internal static int RefundEssence(Pay pay, int needEssence, int paidEssence)
        {
            if (pay != Pay.Przeplyw)
            {
                return Math.Max(0, paidEssence);
            }

            return Math.Max(0, needEssence);
        }

        /// <summary>
        /// Matches a refund to a cauldron by id first. If the ids differ, it falls back to the
        /// stored position when there is one.
        /// </summary>
        internal static bool SameCauldron(Zwrot r, long zdoUser, uint zdoId, float x, float y, float z)
        {
            if (r == null)
            {
                return false;
            }

            if (r.ZdoUser == zdoUser && r.ZdoId == zdoId)
            {
                return true;
            }

            if (!r.HasPos)
            {
                return false;
            }

            float dx = r.Px - x, dy = r.Py - y, dz = r.Pz - z;
            // Compares squared distances, so the 0.5 m radius becomes 0.25.
            return dx * dx + dy * dy + dz * dz <= PosMatchM * PosMatchM;
        }

        /// <summary>
        /// Removes the oldest refunds from the front until at most 16 remain. A null list is left
        /// alone.
        /// </summary>
        internal static void Cap(List<Zwrot> list)
        {
            while (list != null && list.Count > RefundMax)
            {
                list.RemoveAt(0);
            }
        }

        /// <summary>
        /// Records are joined by '|' and fields by ';' in the order batch;user;id;essence;items.
        /// Items are written as key:count pairs joined by ','. Three ";x;y;z" fields follow only
        /// when HasPos is set, and floats use the "R" format so they read back exactly. Null
        /// records and records with batch 0 are skipped.
        /// </summary>
        internal static string Encode(List<Zwrot> list)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Zwrot r in list)
            {
                if (r == null || r.Batch == 0L)
                {
                    continue;
                }

                if (sb.Length > 0)
                {
                    sb.Append('|');
                }

                sb.Append(r.Batch.ToString(Inv)).Append(';').Append(r.ZdoUser.ToString(Inv)).Append(';')
                    .Append(r.ZdoId.ToString(Inv)).Append(';').Append(r.Ess.ToString(Inv)).Append(';');
                for (int i = 0; i < r.Items.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(',');
                    }

                    sb.Append(r.Items[i].Key).Append(':').Append(r.Items[i].Value.ToString(Inv));
                }

                if (r.HasPos)
                {
                    sb.Append(';').Append(r.Px.ToString("R", Inv)).Append(';').Append(r.Py.ToString("R", Inv)).Append(';')
                        .Append(r.Pz.ToString("R", Inv));
                }
            }

            return sb.ToString();
        }

        internal static List<Zwrot> Decode(string s)
        {
            List<Zwrot> list = new List<Zwrot>();
            if (string.IsNullOrEmpty(s))
            {
                return list;
            }

            foreach (string item in s.Split('|'))
            {
                string[] f = item.Split(';');
                // Records with fewer than five fields are skipped, as are records whose batch does
                // not parse or is 0.
                if (f.Length < 5)
                {
                    continue;
                }

                Zwrot r = new Zwrot();
                if (!long.TryParse(f[0], NumberStyles.Integer, Inv, out r.Batch) || r.Batch == 0L)
                {
                    continue;
                }

                // A field that fails to parse is left at 0 rather than rejecting the record.
                long.TryParse(f[1], NumberStyles.Integer, Inv, out r.ZdoUser);
                uint.TryParse(f[2], NumberStyles.Integer, Inv, out r.ZdoId);
                int.TryParse(f[3], NumberStyles.Integer, Inv, out r.Ess);
                if (f[4].Length > 0)
                {
                    foreach (string pair in f[4].Split(','))
                    {
                        // The key is split at the last ':', so a key may itself contain ':'. Pairs
                        // with a count of zero or less are dropped.
                        int c = pair.LastIndexOf(':');
                        int n;
                        if (c <= 0 || !int.TryParse(pair.Substring(c + 1), NumberStyles.Integer, Inv, out n) || n <= 0)
                        {
                            continue;
                        }

                        r.Items.Add(new KeyValuePair<string, int>(pair.Substring(0, c), n));
                    }
                }

                if (f.Length >= 8)
                {
                    // The non-short-circuit '&' runs all three parses; HasPos is true only if all
                    // of them succeed.
                    r.HasPos = float.TryParse(f[5], NumberStyles.Float, Inv, out r.Px)
                        & float.TryParse(f[6], NumberStyles.Float, Inv, out r.Py)
                        & float.TryParse(f[7], NumberStyles.Float, Inv, out r.Pz);
                }

                list.Add(r);
            }

            return list;
        }

        /// <summary>
        /// Shows a pickup (4) as state 2 and a reservation (3) as idle (0).
        /// </summary>
        internal static int VisualStan(int stan)
        {
            switch (stan)
            {
                case StanOdbior: return 2;
                case StanRezerwacja: return 0;
                default: return stan;
            }
        }

        /// <summary>
        /// One pending refund: batch id, cauldron identifiers, Essence, item counts by name, and an
        /// optional position.
        /// </summary>
        internal sealed class Zwrot
        {
            public long Batch;
            public long ZdoUser;
            public uint ZdoId;
            public int Ess;
            public List<KeyValuePair<string, int>> Items = new List<KeyValuePair<string, int>>();
            public bool HasPos;
            public float Px, Py, Pz;
        }

        internal enum Answer
        {
            Przyjeta,
            Powtorka,
            Odmowa
        }

        internal enum Give
        {
            Wydaj,
            TylkoPotwierdz,
            Ignoruj
        }

        internal enum Status
        {
            Czekaj,
            Oplacona,
            Zwrot
        }
    }
}
