/*
 * Handles closing an active passage early and returning its unspent essence to those who paid in.
 * Contributions sit in a capped list of per-player entries handled by Add, Sum and Of. Budget
 * turns remaining time into essence units, Shares splits that budget by largest remainders, and
 * Format and Parse store the list as text. Shares and ShareOf reuse static buffers, which each
 * call overwrites.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MagiaRuniczna;

/// <summary>
/// #937: zgaszenie aktywnego przejścia przytrzymaniem E przez <see cref="HoldSec"/>.
/// Pozostała esencja wraca do zrzutców proporcjonalnie, z zaokrągleniem metodą
/// największych reszt.
/// </summary>
internal static class MagiaPassage937Rules
{
    /// <summary>Klucz: włączenie #937.</summary>
    internal const string KeyCloseOn = "PrzejscieZgaszenieWlaczoneV1";

    /// <summary>Czas przytrzymania E.</summary>
    internal const float HoldSec = 1.2f;

    /// <summary>
    /// This caps distinct contributors: Add ignores new players once the list holds this many, and
    /// Parse stops reading at it.
    /// </summary>
    internal const int MaxEntries = 24;

    internal const string RefusedMessage =
        "Tego przejścia nie możesz zgasić (tylko otwierający albo ktoś, kto dorzucił esencję).";

    internal const string BusyMessage = "Przejście jest w użyciu — nie da się go teraz zgasić.";

    /// <summary>Esencja, którą to przejście jeszcze zużyje.</summary>
    internal static int Budget(float remainSec, int perSec)
    {
        // NaN, zero, negative or infinite time, or a non-positive rate, all give 0.
        if (!(remainSec > 0f) || perSec <= 0 || float.IsInfinity(remainSec)) return 0;
        // The small epsilon keeps exact ratios from flooring one too low, so 180/60 stays 3.
        // 179.9/60 is 2.998 and floors to 2.
        return (int)Math.Floor(remainSec / perSec + 0.0001);
    }

    internal static int Sum(List<Ess937Entry> l)
    {
        int s = 0;
        if (l == null) return 0;
        // Non-positive amounts are skipped, so they never lower the total.
        for (int i = 0; i < l.Count; i++) if (l[i].N > 0) s += l[i].N;
        return s;
    }

    /// <summary>Ile <paramref name="pid"/> tu zrzucił; 0 = nikt / stóg czysty.</summary>
    internal static int Of(List<Ess937Entry> l, long pid)
    {
        if (l == null || pid == 0L) return 0;
        for (int i = 0; i < l.Count; i++) if (l[i].Pid == pid) return Math.Max(0, l[i].N);
        return 0;
    }

    internal static void Add(List<Ess937Entry> l, long pid, int n)
    {
        // Zero pid and non-positive amounts are ignored. A repeated pid is read, increased and
        // written back at its index instead of adding a second entry.
        if (l == null || pid == 0L || n <= 0) return;
        for (int i = 0; i < l.Count; i++)
        {
            if (l[i].Pid != pid) continue;
            var e = l[i];
            e.N += n;
            l[i] = e;
            return;
        }
        if (l.Count >= MaxEntries) return;
        l.Add(new Ess937Entry { Pid = pid, N = n });
    }

    /// <summary>
    /// Największe reszty: każdy dostaje <c>floor(budget × n / total)</c>, a brakujące
    /// dostają ci z największymi resztami. Remisy rozstrzyga niższy <c>pid</c>.
    /// </summary>
    internal static void Shares(List<Ess937Entry> c, int budget, List<Ess937Entry> outS)
    {
        outS.Clear();
        int tot = Sum(c);
        if (budget <= 0 || tot <= 0) return;
        // When the budget covers the whole stack, each positive entry is returned whole, so nobody
        // gets back more than they put in.
        if (budget >= tot) { for (int i = 0; i < c.Count; i++) if (c[i].N > 0) outS.Add(c[i]); return; }
        // The buffers grow to fit the list and are cleared only over the range in use.
        if (s_sh.Length < c.Count) { s_sh = new int[c.Count]; s_rem = new double[c.Count]; }
        int[] sh = s_sh;
        double[] rem = s_rem;
        Array.Clear(sh, 0, c.Count);
        Array.Clear(rem, 0, c.Count);
        int got = 0;
        for (int i = 0; i < c.Count; i++)
        {
            // An entry with nothing gets remainder -1, so it can never receive an extra unit.
            if (c[i].N <= 0) { rem[i] = -1.0; continue; }
            double exact = ((double)budget) * c[i].N / tot;
            sh[i] = Math.Min(c[i].N, (int)Math.Floor(exact));
            rem[i] = exact - sh[i];
            got += sh[i];
        }
        // Each leftover unit goes to the largest remaining fraction, with ties going to the lower
        // pid. Setting that remainder to -1 gives each entry at most one extra unit. Example:
        // amounts 4 and 1 with budget 2 give exact shares 1.6 and 0.4, which floor to 1 and 0. The
        // spare unit then goes to the 0.6 remainder, giving 2 and 0.
        for (; got < budget; got++)
        {
            int best = -1;
            for (int i = 0; i < c.Count; i++)
            {
                if (rem[i] < 0) continue;
                if (sh[i] >= c[i].N) continue;
                if (best < 0 || rem[i] > rem[best]
                    || (rem[i] == rem[best] && c[i].Pid < c[best].Pid)) best = i;
            }
            // The loop stops early if no entry can take another unit.
            if (best < 0) break;
            sh[best]++;
            rem[best] = -1.0;
        }
        // Zero shares are left out of the output.
        for (int i = 0; i < c.Count; i++)
            if (sh[i] > 0) outS.Add(new Ess937Entry { Pid = c[i].Pid, N = sh[i] });
    }

    internal static int ShareOf(List<Ess937Entry> c, int budget, long pid)
    {
        // The result is built in the shared s_tmp list, which the next call overwrites, so it is
        // read at once.
        Shares(c, budget, s_tmp);
        return Of(s_tmp, pid);
    }

    /// <summary>
    /// <c>"kto;numer:ile;numer:ile"</c>.
    /// </summary>
    internal static string Format(long pass, List<Ess937Entry> l)
    {
        var sb = new StringBuilder();
        sb.Append(pass.ToString(CultureInfo.InvariantCulture));
        if (l != null)
            for (int i = 0; i < l.Count; i++)
            {
                // Zero pids and non-positive amounts are dropped, so a Format/Parse round trip
                // gives back only positive entries.
                if (l[i].Pid == 0L || l[i].N <= 0) continue;
                sb.Append(';').Append(l[i].Pid.ToString(CultureInfo.InvariantCulture))
                    .Append(':').Append(l[i].N.ToString(CultureInfo.InvariantCulture));
            }
        return sb.ToString();
    }

    internal static long Parse(string s, List<Ess937Entry> into)
    {
        into.Clear();
        if (string.IsNullOrEmpty(s)) return 0L;
        var parts = s.Split(';');
        // A missing or non-numeric head returns 0 and leaves the list empty, so "x;1:2" gives 0.
        if (!long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long pass)) return 0L;
        for (int i = 1; i < parts.Length && into.Count < MaxEntries; i++)
        {
            int c = parts[i].IndexOf(':');
            // Parts with no colon, a leading colon or unparsable numbers are skipped. Add then
            // merges repeated pids and drops non-positive counts.
            if (c <= 0) continue;
            if (!long.TryParse(parts[i].Substring(0, c), NumberStyles.Integer, CultureInfo.InvariantCulture, out long pid)) continue;
            if (!int.TryParse(parts[i].Substring(c + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) continue;
            Add(into, pid, n);
        }
        return pass;
    }

    internal static string HoldHint(int n)
    {
        return "\n[<color=yellow><b>Przytrzymaj E</b></color>] zgaś przejście (zwrot " + Math.Max(0, n) + " esencji)";
    }

    internal static string HoldHintPlain(int n)
    {
        return "Przytrzymaj E: zgaś przejście (zwrot " + Math.Max(0, n) + " esencji)";
    }

    internal static string HoldProgress()
    {
        return "Gaszę przejście…";
    }

    internal static string ClosedMessage(int n)
    {
        return n > 0 ? "Przejście zgaszone — wróciło " + n + " esencji." : "Przejście zgaszone.";
    }

    internal static bool SelfTest(out string why)
    {
        why = "ok";
        var c = new List<Ess937Entry>();
        Add(c, 1L, 3);
        Add(c, 2L, 1);
        Add(c, 1L, 1); // dorzucił dwa razy — to samo konto sumuje
        if (Sum(c) != 5 || Of(c, 1L) != 4) { why = "Add/Sum"; return false; }
        var s = new List<Ess937Entry>();
        Shares(c, 2, s);                                  // część
        if (Sum(s) != 2 || Of(s, 1L) > 4 || Of(s, 2L) > 1) { why = "Shares 2"; return false; }
        Shares(c, 9, s);                                  // cały stóg
        if (Of(s, 1L) != 4 || Of(s, 2L) != 1) { why = "Shares cap"; return false; }
        if (Budget(179.9f, 60) != 2 || Budget(0f, 60) != 0 || Budget(-5f, 60) != 0) { why = "Budget"; return false; }
        var p = new List<Ess937Entry>();
        if (Parse(Format(77L, c), p) != 77L || Of(p, 1L) != 4 || Of(p, 2L) != 1) { why = "Format/Parse"; return false; }
        if (Parse("x;1:2", p) != 0L) { why = "Parse bad"; return false; }
        return true;
    }

    private static int[] s_sh = new int[MaxEntries];
    private static double[] s_rem = new double[MaxEntries];
    private static readonly List<Ess937Entry> s_tmp = new List<Ess937Entry>();
}
