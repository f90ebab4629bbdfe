/*
 * Decides where returned essence goes. Contributors standing within range of the machine keep
 * their share, and the shares of absent contributors are pooled for the nearest player in range.
 * Nearest, InRange and IsPresent all compare squared distances with the squared range. Assign runs
 * them over the share list and fills keep through MagiaPassage937Rules.Add. ClampPay bounds a
 * payout, and FirstReq reports whether a request id is new.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna;

/// <summary>
/// #938 — esencja ze stogu: obecni przy maszynie ją zachowują, część nieobecnych
/// idzie do najbliżej stojącego gracza.
/// </summary>
internal static class MagiaPassage938Rules
{
    internal const float NearRange = 64f;

    /// <summary>Bezwzględna górna granica wypłaty.</summary>
    internal const int AbsMaxPay = 9999;

    /// <summary>Kto stoi najbliżej w promieniu <paramref name="range"/>;
    /// remis = najniższy Pid. 0 = nikt w zasięgu.</summary>
    internal static long Nearest(List<Near938> players, float range)
    {
        if (players == null || !(range > 0f)) return 0L;
        // Distances arrive squared, so the limit is the range squared. For 64 m that is 4096: a
        // value of 4096 is still in range, while 4096.1 is not.
        float lim = range * range;
        long best = 0L;
        // Starting just above the limit means the first valid in-range player always wins its
        // comparison.
        float bestD = lim + 1f;
        for (int i = 0; i < players.Count; i++)
        {
            var p = players[i];
            // Zero pids and, next, negative squared distances are skipped as invalid.
            if (p.Pid == 0L) continue;
            float d = p.DistSq;
            if (d < 0f) continue;
            if (d > lim) continue;
            // Equal distances go to the lower pid, so two players at 25 with pids 8 and 3 give 3.
            if (d < bestD || (d == bestD && (best == 0L || p.Pid < best)))
            {
                bestD = d;
                best = p.Pid;
            }
        }
        return best;
    }

    /// <summary>Granica włącznie.</summary>
    internal static bool InRange(float distSq, float range)
    {
        // A non-positive or NaN range, or a negative distance, counts as out of range. Otherwise
        // the bound is inclusive.
        if (!(range > 0f) || distSq < 0f) return false;
        return distSq <= range * range;
    }

    internal static bool IsPresent(List<Near938> players, long pid, float range)
    {
        if (players == null || pid == 0L) return false;
        for (int i = 0; i < players.Count; i++)
            if (players[i].Pid == pid && InRange(players[i].DistSq, range)) return true;
        return false;
    }

    /// <summary>
    /// Rozbiór stogu po stojących: obecni zachowują esencję w <paramref name="keep"/>,
    /// część nieobecnych trafia do <paramref name="redirect"/>; <paramref name="nearestPid"/>
    /// to najbliżej stojący gracz. Suma keep + redirect nie przekracza sumy stogu.
    /// </summary>
    internal static void Assign(List<Ess937Entry> shares, List<Near938> players, float range,
        List<Ess937Entry> keep, out int redirect, out long nearestPid)
    {
        if (keep != null) keep.Clear();
        redirect = 0;
        // The nearest player is chosen from all players, whether they contributed or not, and is
        // reported even when nothing is redirected.
        nearestPid = Nearest(players, range);
        if (shares == null) return;
        int sum = MagiaPassage937Rules.Sum(shares);
        for (int i = 0; i < shares.Count; i++)
        {
            int n = shares[i].N;
            long pid = shares[i].Pid;
            // Redirect is not cleared when nobody is near. With no one in range, nearestPid is 0
            // and redirect still holds the absent total, leaving the caller to drop it. Example:
            // with shares 10:3 and 20:1 and player 10 at 10 m, keep is {10:3}, redirect is 1 and
            // nearest is 10.
            if (n <= 0 || pid == 0L) continue;
            if (IsPresent(players, pid, range))
            {
                if (keep != null) MagiaPassage937Rules.Add(keep, pid, n);
            }
            else
                redirect += n;
        }
        int kept = keep != null ? MagiaPassage937Rules.Sum(keep) : 0;
        // This final guard runs after the loop. It lowers redirect to whatever the stack total
        // leaves after the kept amount, never below 0.
        if (kept + redirect > sum) redirect = Math.Max(0, sum - kept);
    }

    /// <summary>Przycina do <paramref name="cap"/> i <see cref="AbsMaxPay"/>.</summary>
    internal static int ClampPay(int amount, int cap)
    {
        // Returns 0 for a non-positive amount or cap, otherwise the smallest of amount, cap and
        // 9999. So (5, 3) gives 3 and (10009, 10019) gives 9999.
        if (amount <= 0 || cap <= 0) return 0;
        int a = amount;
        if (a > cap) a = cap;
        if (a > AbsMaxPay) a = AbsMaxPay;
        return a;
    }

    /// <summary>
    /// Pamięć przerobionych zapytań; po przekroczeniu rozmiaru czyszczona.
    /// </summary>
    internal static bool FirstReq(HashSet<long> seen, long req, int max)
    {
        if (seen == null || req == 0L) return false;
        // The set is cleared only once it holds more than max ids, and a max of 0 or less never
        // clears it. After a clear, earlier ids are forgotten and count as new again.
        if (max > 0 && seen.Count > max) seen.Clear();
        // HashSet.Add returns false for an id already present, so a repeated request gives false.
        // A null set or id 0 also gives false, as checked above.
        return seen.Add(req);
    }

    internal static bool SelfTest(out string why)
    {
        why = "ok";
        var sh = new List<Ess937Entry>();
        MagiaPassage937Rules.Add(sh, 10L, 3);
        MagiaPassage937Rules.Add(sh, 20L, 1);
        var pl = new List<Near938>
        {
            new Near938 { Pid = 10L, DistSq = 100f },
            new Near938 { Pid = 30L, DistSq = 400f },
        };
        var kp = new List<Ess937Entry>();
        Assign(sh, pl, NearRange, kp, out int rd, out long np);
        if (MagiaPassage937Rules.Of(kp, 10L) != 3 || MagiaPassage937Rules.Of(kp, 20L) != 0 || rd != 1)
        { why = "present keeps, absent redirects"; return false; }
        if (np != 10L) { why = "nearest is present contributor"; return false; }
        pl.Clear();
        pl.Add(new Near938 { Pid = 30L, DistSq = 225f });
        Assign(sh, pl, NearRange, kp, out rd, out np);
        if (kp.Count != 0 || rd != 4 || np != 30L) { why = "all absent → nearest stranger"; return false; }
        pl.Clear();
        pl.Add(new Near938 { Pid = 30L, DistSq = 6400f });
        Assign(sh, pl, NearRange, kp, out rd, out np);
        if (rd != 4 || np != 0L || kp.Count != 0) { why = "nobody near → drop"; return false; }
        pl.Clear();
        pl.Add(new Near938 { Pid = 10L, DistSq = 4f });
        pl.Add(new Near938 { Pid = 20L, DistSq = 9f });
        Assign(sh, pl, NearRange, kp, out rd, out np);
        if (rd != 0 || MagiaPassage937Rules.Sum(kp) != 4 || np != 10L) { why = "all present"; return false; }
        pl.Clear();
        pl.Add(new Near938 { Pid = 40L, DistSq = 4096f });
        if (Nearest(pl, NearRange) != 40L) { why = "boundary 64m"; return false; }
        pl[0] = new Near938 { Pid = 40L, DistSq = 4096.1f };
        if (Nearest(pl, NearRange) != 0L) { why = "just over 64m"; return false; }
        pl.Clear();
        pl.Add(new Near938 { Pid = 8L, DistSq = 25f });
        pl.Add(new Near938 { Pid = 3L, DistSq = 25f });
        if (Nearest(pl, NearRange) != 3L) { why = "tie lower pid"; return false; }
        if (ClampPay(5, 3) != 3 || ClampPay(0, 10) != 0 || ClampPay(-1, 5) != 0 || ClampPay(5, 0) != 0)
        { why = "ClampPay"; return false; }
        if (ClampPay(10009, 10019) != AbsMaxPay) { why = "ClampPay abs"; return false; }
        Assign(null, pl, NearRange, kp, out rd, out np);
        if (rd != 0 || kp.Count != 0) { why = "null shares"; return false; }
        sh.Clear();
        Assign(sh, pl, NearRange, kp, out rd, out np);
        if (rd != 0) { why = "empty shares"; return false; }
        var seen = new HashSet<long>();
        if (FirstReq(seen, 0L, 8) || !FirstReq(seen, 7L, 8) || FirstReq(seen, 7L, 8) || FirstReq(null, 1L, 8))
        { why = "FirstReq"; return false; }
        sh.Clear();
        MagiaPassage937Rules.Add(sh, 1L, 2);
        MagiaPassage937Rules.Add(sh, 2L, 2);
        pl.Clear();
        pl.Add(new Near938 { Pid = 1L, DistSq = 1f });
        Assign(sh, pl, NearRange, kp, out rd, out np);
        if (MagiaPassage937Rules.Sum(kp) + rd != 4) { why = "keep+redirect=sum"; return false; }
        return true;
    }
}
