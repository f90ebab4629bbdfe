using System;
using System.Globalization;

namespace MagiaRuniczna
{
    /// <summary>
    /// Reguły dowodu transferu ołtarza: format i parsowanie wiersza księgi serwera,
    /// rozstrzygnięcie na podstawie numeru i odcisku zapisanych przy utrwaleniu
    /// transferu, kolejny numer oraz fazy oczekiwania. Czas gry nie wchodzi w werdykt.
    /// </summary>
    internal static class MagiaAltarTransferRules
    {
        /// <summary>
        /// Invariant culture so decimal separators never become commas, which would break the
        /// comma-separated rows.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Wiek oczekiwania, od którego przestaje się wysyłać zapytania.</summary>
        internal const float TimeoutSec = 30f;

        /// <summary>Czas ciszy po <see cref="TimeoutSec"/> przed wycofaniem.</summary>
        internal const float QuietSec = 5f;

        /// <summary>
        /// None = no answer yet, Receipt = transfer confirmed, Stale = the ledger holds a newer or
        /// different transfer.
        /// </summary>
        internal enum Verdict { None, Receipt, Stale }

        internal static string Fingerprint(int kind, float amount)
        {
            // "R" round-trips the float exactly, so the fingerprint written and the one compared
            // are the same text.
            return kind.ToString(Inv) + ":" + amount.ToString("R", Inv);
        }

        /// <summary>Wiersz listy: "Pid,Seq,Przyjęto,Wolne[,odcisk]".</summary>
        internal static string Format(long pid, long seq, float accepted, bool free,
                                      string fp)
        {
            // The fingerprint field is dropped when empty, producing the 4-field form.
            return pid.ToString(Inv) + "," + seq.ToString(Inv) + ","
                + accepted.ToString("R", Inv) + "," + (free ? "1" : "0")
                + (string.IsNullOrEmpty(fp) ? "" : "," + fp);
        }

        internal struct Row { internal long Pid, Seq; internal float Accepted; internal bool Free; internal string Fp; }

        /// <summary>Czyta wiersz 4- lub 5-polowy; pole 5 (odcisk) jest opcjonalne.</summary>
        internal static bool TryParse(string row, out Row r)
        {
            r = default(Row);
            if (string.IsNullOrEmpty(row)) return false;
            var a = row.Split(',');
            // Any comma in a field changes the count and the row is rejected.
            if (a.Length != 4 && a.Length != 5) return false;
            int free;
            if (!long.TryParse(a[0], NumberStyles.Integer, Inv, out r.Pid)
                || !long.TryParse(a[1], NumberStyles.Integer, Inv, out r.Seq)
                || !float.TryParse(a[2], NumberStyles.Float, Inv, out r.Accepted)
                || !int.TryParse(a[3], NumberStyles.Integer, Inv, out free))
                return false;
            // Any value other than 1 counts as not free.
            r.Free = free == 1;
            r.Fp = a.Length == 5 ? a[4] : "";
            return true;
        }

        /// <summary>Rozstrzygnięcie dla oczekiwania o numerze
        /// <paramref name="pendingSeq"/> i odcisku <paramref name="pendingFp"/>
        /// wobec pary <paramref name="rowSeq"/>/<paramref name="rowFp"/> świeżego wiersza.
        /// Wyższy numer w wierszu lub niezgodny odcisk = STARY.</summary>
        internal static Verdict Resolve(long pendingSeq, string pendingFp,
                                        bool hasRow, long rowSeq, string rowFp)
        {
            // A lower ledger number means our write has not landed yet, so keep waiting.
            if (!hasRow || rowSeq < pendingSeq) return Verdict.None;
            if (rowSeq > pendingSeq) return Verdict.Stale;
            // Bez odcisku w wierszu (4-polowa księga) — odpowiedź pod naszym numerem
            // liczy się jak zgodność odcisków.
            if (!string.IsNullOrEmpty(rowFp) && rowFp != pendingFp) return Verdict.Stale;
            return Verdict.Receipt;
        }

        /// <summary>Następny numer: o jeden ponad wyższy z dwóch (ujemne liczą się jak 0);
        /// przy przepełnieniu wraca do 0.</summary>
        internal static long NextSeq(long charSeq, long ledgerSeq)
        {
            // Negatives are floored at 0; NextSeq(-1, -1) gives 1.
            long hi = Math.Max(Math.Max(0, charSeq), Math.Max(0, ledgerSeq));
            // Wraps to 0 instead of overflowing at long.MaxValue.
            return hi == long.MaxValue ? 0 : hi + 1;
        }

        internal enum Phase { Send, Quiet, Cancel }

        /// <summary>Faza oczekiwania według jego wieku w sekundach; NaN = wysyłanie.</summary>
        internal static Phase Age(float age)
        {
            // age != age is true only for NaN.
            if (age != age || age < TimeoutSec) return Phase.Send;
            // The literal 5f matches QuietSec and must change with it.
            return age < TimeoutSec + 5f ? Phase.Quiet : Phase.Cancel;
        }

        /// <summary>Samobadanie bez gry ani sieci.</summary>
        internal static bool SelfTest(out string detail)
        {
            string fail = null;
            Row r;
            if (fail == null && (!TryParse("11,5,1.5,0", out r) || r.Pid != 11 || r.Seq != 5
                || r.Accepted != 1.5f || r.Free || r.Fp != ""))
                fail = "wiersz 4 kolumny";
            var fp = Fingerprint(1, 1f);
            if (fail == null && (!TryParse(Format(11, 6, 1f, true, fp), out r) || r.Seq != 6
                || !r.Free || r.Fp != fp || r.Fp != "1:1"))
                fail = "wiersz 5 kolumn";
            if (fail == null && (TryParse("x,1,1,0", out r) || TryParse("1,2,3", out r)
                || TryParse("", out r)))
                fail = "zły wiersz";
            if (fail == null && (Resolve(5, fp, false, 0, "") != Verdict.None
                || Resolve(5, fp, true, 4, fp) != Verdict.None
                || Resolve(5, fp, true, 5, fp) != Verdict.Receipt
                || Resolve(5, fp, true, 5, "") != Verdict.Receipt
                || Resolve(5, fp, true, 5, "0:1.7583") != Verdict.Stale
                || Resolve(5, fp, true, 6, fp) != Verdict.Stale))
                fail = "rozstrzygnięcie";
            if (fail == null && (NextSeq(3, 0) != 4 || NextSeq(3, 9) != 10
                || NextSeq(-1, -1) != 1 || NextSeq(long.MaxValue, 0) != 0))
                fail = "numer";
            if (fail == null && (Age(0) != Phase.Send || Age(TimeoutSec - 0.1f) != Phase.Send
                || Age(TimeoutSec) != Phase.Quiet || Age(TimeoutSec + 4.9f) != Phase.Quiet
                || Age(TimeoutSec + 5) != Phase.Cancel || Age(float.NaN) != Phase.Send))
                fail = "wiek";
            // A comma in the fingerprint would break the 5-field row format.
            if (fail == null && Fingerprint(0, 1.7583f).IndexOf(',') >= 0)
                fail = "odcisk z przecinkiem";
            detail = fail
                ?? "księga 4/5 kolumn, rozstrzygnięcie z ZDO, numer ponad księgę, 30 s + 5 s ciszy";
            return fail == null;
        }
    }
}
