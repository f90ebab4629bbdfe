using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MagiaRuniczna
{
    /// <summary>
    /// 939 P1/P2: wypłata zwrotu mostu jako wpis oczekujący w ZDO pierścienia. Każdy wpis ma
    /// własne id, odbiorcę (pid + sesja) i kwotę; właściciel ZDO wysyła go co 3 s aż do
    /// potwierdzenia, po 20 s bez odbiorcy albo 120 s bez potwierdzenia szuka następnego gracza,
    /// a bez nikogo w zasięgu zrzuca esencję przy Bifroście. Bez Unity.
    /// </summary>
    internal static class MagiaPay939Rules
    {
        internal enum OwnerAct { Wait, Send, Reassign, Drop }

        internal enum RecvAct { Ignore, Grant, AckOnly }

        internal const double RetrySec = 3.0;
        internal const double OfflineSec = 20.0;
        internal const double NoAckSec = 120.0;
        internal const int SeenMax = 64;

        /// <summary>Błąd .938: kwota zapisana jako wpis Pid 0, który Add pomija — zawsze 0.</summary>
        internal static int Legacy938Amount(int n)
        {
            List<Ess937Entry> l = new List<Ess937Entry>();
            MagiaPassage937Rules.Add(l, 0L, n);
            return MagiaPassage937Rules.Of(l, 0L) + MagiaPassage937Rules.Sum(l);
        }

        /// <summary>
        /// Plan wypłat: każdy wrzucający w zasięgu dostaje swój wpis (Own), reszta
        /// <paramref name="keep"/> idzie osobnym wpisem do najbliższego gracza (Pid 0 = zrzut).
        /// </summary>
        internal static void Build(List<Ess937Entry> near, List<long> nearSess, int keep, long payee, long paySess,
                                   long pass, double now, Func<long> nextId, List<Pay939> into)
        {
            into.Clear();
            if (near != null)
                for (int i = 0; i < near.Count; i++)
                {
                    if (near[i].Pid == 0L || near[i].N <= 0) continue;
                    long sess = nearSess != null && i < nearSess.Count ? nearSess[i] : 0L;
                    into.Add(new Pay939 { Id = nextId(), Pass = pass, Pid = near[i].Pid, Sess = sess, N = near[i].N, Own = true, At = now });
                }
            if (keep > 0)
                into.Add(new Pay939 { Id = nextId(), Pass = pass, Pid = payee, Sess = payee != 0L ? paySess : 0L, N = keep, Own = false, At = now });
        }

        internal static int Sum(List<Pay939> l)
        {
            int s = 0;
            if (l == null) return 0;
            for (int i = 0; i < l.Count; i++) if (l[i].N > 0) s += l[i].N;
            return s;
        }

        /// <summary>Co zrobić z wpisem: <paramref name="sinceAt"/> od przydziału, <paramref name="sinceSent"/> od ostatniej wysyłki.</summary>
        internal static OwnerAct Decide(Pay939 p, bool online, double sinceAt, double sinceSent)
        {
            // Nobody to pay: drop at the Bifrost, retried every 3 s while the drop fails.
            if (p.Pid == 0L) return sinceSent >= RetrySec ? OwnerAct.Drop : OwnerAct.Wait;
            if (sinceAt > NoAckSec) return OwnerAct.Reassign;
            if (!online) return sinceAt > OfflineSec ? OwnerAct.Reassign : OwnerAct.Wait;
            return sinceSent >= RetrySec ? OwnerAct.Send : OwnerAct.Wait;
        }

        /// <summary>Ta sama wypłata (id, kwota) dla następnego gracza; ten sam gracz ani nikt = zrzut.</summary>
        internal static Pay939 Reassign(Pay939 p, long pid, long sess, double now)
        {
            Pay939 r = p;
            bool same = pid == p.Pid;
            r.Pid = same || sess == 0L ? 0L : pid;
            r.Sess = r.Pid != 0L ? sess : 0L;
            r.Own = false;
            r.At = now;
            return r;
        }

        /// <summary>Odbiorca: tylko własny wpis od prawdziwego nadawcy albo z dowodem w ZDO.</summary>
        internal static RecvAct Receive(Pay939 p, long myPid, bool seen, bool senderOk, bool exists)
        {
            if (p.Pid == 0L || p.Pid != myPid || p.N <= 0) return RecvAct.Ignore;
            if (!senderOk && !exists) return RecvAct.Ignore;
            return seen ? RecvAct.AckOnly : RecvAct.Grant;
        }

        internal static bool Matches(List<Pay939> l, Pay939 p)
        {
            int i = IndexOf(l, p.Id);
            if (i < 0) return false;
            Pay939 q = l[i];
            return q.Pass == p.Pass && q.Pid == p.Pid && q.N == p.N;
        }

        internal static int IndexOf(List<Pay939> l, long id)
        {
            if (l == null) return -1;
            for (int i = 0; i < l.Count; i++) if (l[i].Id == id) return i;
            return -1;
        }

        internal static bool Remove(List<Pay939> l, long id)
        {
            int i = IndexOf(l, id);
            if (i < 0) return false;
            l.RemoveAt(i);
            return true;
        }

        // Wiadomość: "1|id,przejście,pid,sesja,ile,własny,czas". Lista w ZDO: pola wpisów rozdzielone ';'.
        internal static string Encode(Pay939 p) { return "1|" + Body(p); }

        internal static bool Decode(string s, out Pay939 p)
        {
            p = default(Pay939);
            if (string.IsNullOrEmpty(s) || !s.StartsWith("1|", StringComparison.Ordinal)) return false;
            // A delivery always names a real recipient; Pid 0 (drop) entries never travel.
            return ReadBody(s.Substring(2), out p) && p.Pid != 0L;
        }

        internal static string Format(List<Pay939> l)
        {
            StringBuilder sb = new StringBuilder();
            if (l != null)
                for (int i = 0; i < l.Count; i++)
                {
                    if (l[i].N <= 0) continue;
                    if (sb.Length > 0) sb.Append(';');
                    sb.Append(Body(l[i]));
                }
            return sb.ToString();
        }

        internal static int Parse(string s, List<Pay939> into)
        {
            into.Clear();
            if (string.IsNullOrEmpty(s)) return 0;
            string[] parts = s.Split(';');
            for (int i = 0; i < parts.Length; i++)
            {
                Pay939 p;
                if (ReadBody(parts[i], out p) && IndexOf(into, p.Id) < 0) into.Add(p);
            }
            return into.Count;
        }

        /// <summary>Pamięć odebranych wypłat: ostatnie 64 id, oddzielone przecinkami.</summary>
        internal static string SeenAdd(string seen, long id)
        {
            if (SeenHas(seen, id)) return seen ?? "";
            List<string> l = new List<string>();
            if (!string.IsNullOrEmpty(seen)) l.AddRange(seen.Split(','));
            l.Add(id.ToString(CultureInfo.InvariantCulture));
            if (l.Count > SeenMax) l.RemoveRange(0, l.Count - SeenMax);
            return string.Join(",", l.ToArray());
        }

        internal static bool SeenHas(string seen, long id)
        {
            if (string.IsNullOrEmpty(seen)) return false;
            string want = id.ToString(CultureInfo.InvariantCulture);
            string[] a = seen.Split(',');
            for (int i = 0; i < a.Length; i++) if (a[i] == want) return true;
            return false;
        }

        private static string Body(Pay939 p)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            return p.Id.ToString(ci) + "," + p.Pass.ToString(ci) + "," + p.Pid.ToString(ci) + "," + p.Sess.ToString(ci)
                + "," + p.N.ToString(ci) + "," + (p.Own ? "1" : "0") + "," + p.At.ToString("R", ci);
        }

        private static bool ReadBody(string s, out Pay939 p)
        {
            p = default(Pay939);
            if (string.IsNullOrEmpty(s)) return false;
            string[] f = s.Split(',');
            if (f.Length != 7) return false;
            CultureInfo ci = CultureInfo.InvariantCulture;
            long id, pass, pid, sess; int n; double at;
            if (!long.TryParse(f[0], NumberStyles.Integer, ci, out id) || !long.TryParse(f[1], NumberStyles.Integer, ci, out pass)
                || !long.TryParse(f[2], NumberStyles.Integer, ci, out pid) || !long.TryParse(f[3], NumberStyles.Integer, ci, out sess)
                || !int.TryParse(f[4], NumberStyles.Integer, ci, out n) || !double.TryParse(f[6], NumberStyles.Float, ci, out at))
                return false;
            // A zero id or amount is a broken entry, never a payout.
            if (id == 0L || n <= 0 || (f[5] != "0" && f[5] != "1") || double.IsNaN(at)) return false;
            p = new Pay939 { Id = id, Pass = pass, Pid = pid, Sess = sess, N = n, Own = f[5] == "1", At = at };
            return true;
        }
    }

    /// <summary>
    /// 939 P3: ocena przybycia po skoku Bifrostem. Ładunek zużywa się dopiero po potwierdzonym
    /// przybyciu; przerwana podróż albo termin 30 s to niepowodzenie (zwrot).
    /// </summary>
    internal static class MagiaTravel939Rules
    {
        /// <summary>NotArrived = Waiting: wpis zostaje otwarty.</summary>
        internal enum Arrival { Waiting, Arrived, Failed, NotArrived = Waiting }

        internal const float DeadlineSec = 30f;
        internal const float ArriveRadius = 10f;

        internal static Arrival Judge(bool teleporting, float elapsed, float dx, float dz)
        {
            if (!(elapsed <= DeadlineSec)) return Arrival.Failed;
            if (teleporting) return Arrival.Waiting;
            float d2 = dx * dx + dz * dz;
            return d2 <= ArriveRadius * ArriveRadius ? Arrival.Arrived : Arrival.Failed;
        }

        /// <summary>Ponowne TeleportTo tylko gdy plecak przechodzi (bez rudy) i świat nie blokuje portali.</summary>
        internal static bool MayCallTeleport(bool teleportable, bool noPortals)
        {
            return teleportable && !noPortals;
        }
    }

    /// <summary>
    /// 939 P6: zapis stosu obciążenia lotu na chmurze, wersja 2 z identyfikatorem świata.
    /// Format: "2|świat|akumulator|czasŚwiata|pozostało:siła;pozostało:siła". W tym samym
    /// świecie pozostały czas maleje o upływ czasu świata; w innym (albo nieznanym) przenosi się
    /// bez zmian, a cofnięty zegar niczego nie skraca.
    /// </summary>
    internal static class MagiaRaidho939Rules
    {
        internal static string Pack(MagiaRaidho926Rules.FlightLoad L, float nowLocal, long world, double nowWorld)
        {
            if (L == null || (L.Stacks.Count == 0 && !(L.Acc > 0.001f))) return "";
            if (double.IsNaN(nowWorld) || double.IsInfinity(nowWorld)) return "";
            CultureInfo ci = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder(64);
            sb.Append("2|").Append(world.ToString(ci)).Append('|')
              .Append(L.Acc.ToString("0.###", ci)).Append('|')
              .Append(nowWorld.ToString("0.###", ci)).Append('|');
            int n = 0;
            for (int i = 0; i < L.Stacks.Count; i++)
            {
                double remain = L.Stacks[i].ExpireAt - nowLocal;
                if (!(remain > 0)) continue;
                if (n++ > 0) sb.Append(';');
                sb.Append(remain.ToString("0.###", ci)).Append(':').Append(L.Stacks[i].Yps.ToString("0.###", ci));
            }
            if (n == 0 && !(L.Acc > 0.001f)) return "";
            return sb.ToString();
        }

        internal static int Unpack(string s, MagiaRaidho926Rules.FlightLoad L, float nowLocal, long world, double nowWorld)
        {
            if (L == null) return 0;
            L.Clear();
            if (string.IsNullOrEmpty(s)) return 0;
            CultureInfo ci = CultureInfo.InvariantCulture;
            NumberStyles st = NumberStyles.Float;
            string[] h = s.Split('|');
            if (h.Length < 5 || h[0] != "2") return 0;
            long savedWorld; float acc; double saved;
            if (!long.TryParse(h[1], NumberStyles.Integer, ci, out savedWorld)) return 0;
            if (!float.TryParse(h[2], st, ci, out acc) || float.IsNaN(acc) || float.IsInfinity(acc)) acc = 0f;
            if (!double.TryParse(h[3], st, ci, out saved) || double.IsNaN(saved) || double.IsInfinity(saved)) return 0;
            // Only the same, known world with a clock that went forward spends remaining time.
            double passed = 0.0;
            if (world != 0L && savedWorld == world && !double.IsNaN(nowWorld) && !double.IsInfinity(nowWorld) && nowWorld > saved)
                passed = nowWorld - saved;
            int n = 0;
            if (h[4].Length > 0)
            {
                string[] part = h[4].Split(';');
                for (int i = 0; i < part.Length; i++)
                {
                    int c = part[i].IndexOf(':');
                    if (c <= 0) continue;
                    double remain; float yps;
                    if (!double.TryParse(part[i].Substring(0, c), st, ci, out remain)
                        || !float.TryParse(part[i].Substring(c + 1), st, ci, out yps)
                        || double.IsNaN(remain) || double.IsInfinity(remain) || float.IsNaN(yps) || float.IsInfinity(yps) || !(yps > 0f)) continue;
                    double left = remain - passed;
                    if (left <= 0) continue;
                    if (left > MagiaRaidho926Rules.MaxRemainSec) left = MagiaRaidho926Rules.MaxRemainSec;
                    if (yps > 50f) yps = 50f;
                    L.Stacks.Add(new MagiaRaidho926Rules.Stack { ExpireAt = nowLocal + (float)left, Yps = yps });
                    n++;
                }
            }
            L.Acc = acc < 0f ? 0f : (acc > 3600f ? 3600f : acc);
            L.LastFlightAt = nowLocal;
            return n;
        }

        /// <summary>v2 ma pierwszeństwo; sam v1 jest migrowany (<paramref name="migrated"/>).</summary>
        internal static int Load(string v2, string v1, MagiaRaidho926Rules.FlightLoad L, float nowLocal, long world, double nowWorld, out bool migrated)
        {
            migrated = false;
            if (L == null) return 0;
            if (!string.IsNullOrEmpty(v2)) return Unpack(v2, L, nowLocal, world, nowWorld);
            if (!string.IsNullOrEmpty(v1))
            {
                migrated = true;
                return MagiaRaidho926Rules.Unpack(v1, L, nowLocal, nowWorld);
            }
            L.Clear();
            return 0;
        }
    }

    /// <summary>
    /// 939 P7: rubryka budowli 938 — każda pozycja katalogu ma jawny wynik, bez cichych pominięć.
    /// </summary>
    internal static class MagiaBudowle939Rules
    {
        internal enum Build { NotTried, Registered, NoSource, Error }

        internal enum Check { Ok, Disabled, Missing }

        internal static Check Classify(Build b, bool enabled, bool prefab, bool inHammer)
        {
            if (!enabled) return Check.Disabled;
            if (b != Build.Registered || !prefab || !inHammer) return Check.Missing;
            return Check.Ok;
        }

        /// <summary>"Grafit ok/katalog (…); brak n: …" — mianownik to cały katalog.</summary>
        internal static string Line(string set, int total, int ok, int prefabs, int inHammer, int disabled, List<string> missing)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(set).Append(' ').Append(ok).Append('/').Append(total)
              .Append(" (prefaby ").Append(prefabs).Append(", w młotku ").Append(inHammer)
              .Append(", wyłączone ").Append(disabled).Append(')');
            int n = missing != null ? missing.Count : 0;
            if (n > 0) sb.Append("; brak ").Append(n).Append(": ").Append(string.Join(", ", missing.ToArray()));
            return sb.ToString();
        }
    }
}
