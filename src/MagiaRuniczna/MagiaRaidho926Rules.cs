using System;
using System.Globalization;
using System.Text;

namespace MagiaRuniczna
{
    /// <summary>
    /// Raidho 9.26: wir chmury i obciążenie lotu. Bez Unity, sprawdzalne
    /// bez gry.
    /// </summary>
    internal static class MagiaRaidho926Rules
    {
        internal const bool PedestalEOpensMapImmediately = false;

        // --- wir postaci: wolny, wszystkie powłoki kręcą się w tę samą stronę,
        // każda przesunięta w fazie ---

        /// <summary>28°/s: pełen obrót na ok. 13 s; każda powłoka przesunięta
        /// o 37°.</summary>
        internal const float SpinDegPerSec = 28f;
        internal const float ShellPhaseDeg = 37f;

        internal const float DefStepSec = 15f;
        internal const float DefStepYps = 1f;
        internal const float DefLifeSec = 180f; // 3 min

        /// <summary>Obrót jak w grze (Time.time × 28, faza 37 na powłokę).</summary>
        internal static float SpinDeg(float worldTime, int shell)
        {
            if (float.IsNaN(worldTime) || float.IsInfinity(worldTime)) worldTime = 0f;
            // Worked in double so a large world time does not lose degrees before the modulo.
            double deg = worldTime * (double)SpinDegPerSec + shell * ShellPhaseDeg;
            deg %= 360.0;
            // A negative time or shell gives a negative remainder, which is brought back into [0,
            // 360).
            if (deg < 0) deg += 360.0;
            return (float)deg;
        }

        /// <summary>Słup przylotu powstaje tylko wtedy, gdy w pobliżu nie stoi
        /// już trwały.</summary>
        internal static bool ArrivalSpawns(bool persistNear) => !persistNear;

        /// <summary>Kolor materiału odświeża się tylko przy pierwszym razie
        /// albo przy zmianie alfy o ponad 0,01.</summary>
        internal static bool NeedColorUpdate(float lastAlpha, float alpha) =>
            float.IsNaN(lastAlpha) || Math.Abs(lastAlpha - alpha) > 0.01f;

        /// <summary>Bezpiecznik: NaN i nieskończoność dają wartość domyślną,
        /// reszta jest przycinana do [min, max].</summary>
        internal static float Clean(float v, float def, float min, float max)
        {
            if (float.IsNaN(v) || float.IsInfinity(v)) return def;
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        // --- utrwalenie stosu obciążenia (runda 9.26) ---------------
        // Format: "1|akumulator|czasŚwiata|eksp1:siła1;eksp2:siła2".
        // Eksp to czas świata, w którym dodatek wygasa. Przy odczycie
        // pozostały czas liczy się od bieżącego czasu świata i trafia
        // na zegar lokalny (Time.time).
        internal const string LoadId = "raidho:chmura-czas";
        internal const string SaveKey = "MagiaRuniczna.RaidhoChmuraCzas.v1";
        internal const double MaxRemainSec = 86400.0; // sanity: nie dłużej niż doba

        internal static string Pack(FlightLoad L, float nowLocal, double nowWorld)
        {
            // An empty stack and an accumulator of 0.001 or less pack as "", so nothing is
            // written.
            if (L == null || (L.Stacks.Count == 0 && !(L.Acc > 0.001f))) return "";
            if (double.IsNaN(nowWorld) || double.IsInfinity(nowWorld)) return "";
            CultureInfo ci = CultureInfo.InvariantCulture;
            var sb = new StringBuilder(64);
            sb.Append('1').Append('|')
              .Append(L.Acc.ToString("0.###", ci)).Append('|')
              .Append(nowWorld.ToString("0.###", ci)).Append('|');
            for (int i = 0; i < L.Stacks.Count; i++)
            {
                // Stack expiry is on the local clock; it is stored as an absolute world time, now
                // + remain, so it survives a change of local clock.
                double remain = L.Stacks[i].ExpireAt - nowLocal;
                // Stacks already expired are dropped; !(>0) also drops NaN.
                if (!(remain > 0)) continue;
                // Separator only between entries; the last character is '|' right after the
                // header.
                if (sb[sb.Length - 1] != '|') sb.Append(';');
                sb.Append((nowWorld + remain).ToString("0.###", ci))
                  .Append(':')
                  .Append(L.Stacks[i].Yps.ToString("0.###", ci));
            }
            return sb.ToString();
        }

        internal static int Unpack(string s, FlightLoad L,
            float nowLocal, double nowWorld)
        {
            if (L == null) return 0;
            L.Clear();
            if (string.IsNullOrEmpty(s)) return 0;
            CultureInfo ci = CultureInfo.InvariantCulture;
            var st = NumberStyles.Float;
            string[] h = s.Split('|');
            // Any other version or a short record loads nothing, and L stays cleared.
            if (h.Length < 4 || h[0] != "1") return 0;
            float acc;
            if (!float.TryParse(h[1], st, ci, out acc)
                || float.IsNaN(acc) || float.IsInfinity(acc)) acc = 0f;
            double saved;
            if (!double.TryParse(h[2], st, ci, out saved)
                || double.IsNaN(saved) || double.IsInfinity(saved)) return 0;
            // If world time went back by more than 1 s (a different world), time counts from the
            // save moment, so stacks keep their full remaining time.
            double now = !double.IsNaN(nowWorld) && !double.IsInfinity(nowWorld) && nowWorld >= saved - 1.0 ? nowWorld : saved;
            int n = 0;
            if (h[3].Length > 0)
            {
                string[] part = h[3].Split(';');
                for (int i = 0; i < part.Length; i++)
                {
                    int c = part[i].IndexOf(':');
                    // An entry with no ':' or starting with ':' is skipped; the other entries
                    // still load.
                    if (c <= 0) continue;
                    double remainSaved;
                    float yps;
                    if (double.TryParse(part[i].Substring(0, c), st, ci, out remainSaved)
                        && float.TryParse(part[i].Substring(c + 1), st, ci, out yps)
                        && !double.IsNaN(remainSaved) && !double.IsInfinity(remainSaved)
                        && !float.IsNaN(yps) && !float.IsInfinity(yps) && yps > 0f)
                    {
                        double left = remainSaved - now;
                        if (left <= 0) continue;
                        // Remaining time is capped at a day and strength at 50 Y/s, so a damaged
                        // save cannot give an endless or huge load.
                        if (left > MaxRemainSec) left = MaxRemainSec;
                        if (yps > 50f) yps = 50f;
                        L.Stacks.Add(new Stack { ExpireAt = nowLocal + (float)left, Yps = yps });
                        n++;
                    }
                }
            }
            // The accumulator is limited to [0, 3600] s, which matches the upper limit Fly uses
            // for the step.
            L.Acc = acc < 0f ? 0f : (acc > 3600f ? 3600f : acc);
            // Marks the load moment as the last flight, so the next Fly does not reset the
            // accumulator for a long gap.
            L.LastFlightAt = nowLocal;
            return n;
        }

        internal static string MmSs(float sec)
        {
            if (sec < 0f || float.IsNaN(sec)) sec = 0f;
            // Rounded up: 0.5 s shows as 0:01, so a timer that is still running never reads 0:00.
            int s = (int)Math.Ceiling(sec);
            int m = s / 60;
            int r = s % 60;
            return m + ":" + r.ToString("00");
        }

        internal static string AddedMessage(
            bool en, float added, float total, float lifeSec)
        {
            if (en)
                return "Cloud flight: flow load +" + Y(added) + " Y/s (total "
                    + Y(total) + " Y/s, each step wears off after " + MmSs(lifeSec) + ")";
            return "Lot na chmurze: obciążenie przepływu +" + Y(added) + " Y/s (razem "
                + Y(total) + " Y/s, każdy dodatek schodzi po " + MmSs(lifeSec) + ")";
        }

        /// <summary>
        /// Decimal comma, independent of system culture.
        /// </summary>
        private static string Y(float v) =>
            v.ToString("0.##", CultureInfo.InvariantCulture).Replace('.', ',');

        internal static string HintSuffix(
            bool en, float total, float nextAddIn, float nextExpireIn)
        {
            string add = en ? ("next +load in " + MmSs(nextAddIn))
                            : ("kolejne +obciążenie za " + MmSs(nextAddIn));
            if (total <= 0.001f) return "  ·  " + add;
            if (!en) return "  ·  obciążenie lotu " + Y(total) + " Y/s (zejdzie dodatek za "
                + MmSs(nextExpireIn) + "), " + add;
            return "  ·  flight load " + Y(total) + " Y/s (−1 step in "
                + MmSs(nextExpireIn) + "), " + add;
        }

        /// <summary>Stos obciążenia lotu: co krok sekund lotu dochodzi dodatek
        /// o stałej mocy w Y/s, który schodzi po czasie życia.</summary>
        internal sealed class FlightLoad
        {
            internal float Acc;

            /// <summary>Lot: co stepSec sekund dodaje stos o mocy stepYps przez lifeSec sekund.</summary>
            internal int Fly(float now, float dt, float stepSec, float stepYps, float lifeSec)
            {
                stepSec = Clean(stepSec, DefStepSec, 1f, 3600f);
                stepYps = Clean(stepYps, DefStepYps, 0f, 50f);
                lifeSec = Clean(lifeSec, DefLifeSec, 1f, 86400f);
                // A negative, zero or NaN dt adds nothing; a frame longer than 1 s counts as 1 s,
                // which limits the catch-up after a hitch.
                if (float.IsNaN(dt) || dt <= 0f || dt > 1f) dt = dt > 1f ? 1f : 0f;
                // A gap longer than the stack lifetime discards the partial step; shorter gaps
                // keep it, so 8 s + 8 s of flight gives one step.
                if (now - LastFlightAt > lifeSec) Acc = 0f;
                LastFlightAt = now;
                Acc += dt;
                int added = 0;
                int guard = 0;
                // At most 100 steps per call; because dt ≤ 1 and stepSec ≥ 1, each frame can
                // normally add only one.
                while (Acc >= stepSec && guard < 100)
                {
                    Acc -= stepSec;
                    guard++;
                    // With 0 Y/s the time is still spent, but no stack is added and nothing is
                    // reported.
                    if (stepYps <= 0f) continue;
                    Stacks.Add(new Stack { ExpireAt = now + lifeSec, Yps = stepYps });
                    added++;
                }
                return added;
            }

            /// <summary>Zdejmuje przeterminowane dodatki; ile zeszło.</summary>
            internal int Expire(float now) =>
                Stacks.RemoveAll(s => !(now < s.ExpireAt));

            /// <summary>Suma obciążenia bieżących dodatków w Y/s.</summary>
            internal float Rate
            {
                get { float r = 0f; for (int i = 0; i < Stacks.Count; i++) r += Stacks[i].Yps; return r; }
            }

            /// <summary>Za ile sekund najbliższy dodatek wygasa;
            /// -1 gdy nie ma żadnego.</summary>
            internal float NextExpireIn(float now)
            {
                float best = float.PositiveInfinity;
                for (int i = 0; i < Stacks.Count; i++)
                    if (Stacks[i].ExpireAt < best) best = Stacks[i].ExpireAt;
                // -1 means no stacks; an expiry already in the past reads 0.
                return float.IsPositiveInfinity(best) ? -1f : Math.Max(0f, best - now);
            }

            internal readonly System.Collections.Generic.List<Stack> Stacks =
                new System.Collections.Generic.List<Stack>();
            internal float LastFlightAt = float.NegativeInfinity;

            internal float RemoveAt(System.Collections.Generic.IList<int> idx)
            {
                if (idx == null || idx.Count == 0) return 0f;
                var arr = new System.Collections.Generic.List<int>(idx);
                // Removing from the highest index down keeps the lower indices valid; duplicates
                // are counted once and out-of-range indices are skipped.
                arr.Sort();
                float sum = 0f;
                for (int i = arr.Count - 1; i >= 0; i--)
                {
                    int k = arr[i];
                    if (k < 0 || k >= Stacks.Count) continue;
                    if (i + 1 < arr.Count && arr[i + 1] == k) continue;
                    sum += Stacks[k].Yps;
                    Stacks.RemoveAt(k);
                }
                return sum;
            }

            internal void Clear()
            {
                Stacks.Clear(); Acc = 0f; LastFlightAt = float.NegativeInfinity;
            }
        }

        internal struct Stack { public float ExpireAt; public float Yps; }

        /// <summary>Samosprawdzenie 9.26 (bez Unity).</summary>
        internal static bool SelfTest(out string why)
        {
            // panel na widoku gry żyje dalej; duża mapa go zamyka
            if (MagiaRaidho925Rules.PanelClosesOnMap(false))
            { why = "bez mapy panel zostaje"; return false; }

            // każda powłoka obraca się o 2,8° na 0,1 s, zawsze w tę samą stronę
            for (int shell = 0; shell < 4; shell++)
            {
                float a = SpinDeg(10f, shell), b = SpinDeg(10.1f, shell);
                float step = b - a;
                if (step < 0) step += 360f; // wokół, nie wstecz
                if (Math.Abs(step - 2.8f) > 0.05f)
                { why = "powłoka " + shell + ": 2,8° na 0,1 s, zawsze dodatnio"; return false; }
            }
            if (Math.Abs(SpinDeg(5f, 0) - SpinDeg(5f, 0)) > 0f)
            { why = "faza"; return false; }
            // słup przylotu nie nakłada się na trwały
            if (ArrivalSpawns(true) || !ArrivalSpawns(false))
            { why = "słup przylotu nie nakłada się na trwały"; return false; }
            if (!NeedColorUpdate(float.NaN, 0.5f) || NeedColorUpdate(0.5f, 0.505f)
                || !NeedColorUpdate(0.5f, 0.52f))
            { why = "kolory tylko przy zmianie alfy"; return false; }

            // stos lotu 9.26: co 15 s lotu +1 Y/s, każdy dodatek schodzi po 3 min.
            var L = new FlightLoad();
            float now = 100f;
            int added = 0;
            // 1400 frames × 0.01 s = 14 s, under the 15 s step.
            for (int i = 0; i < 1400; i++) { added += L.Fly(now, 0.01f, DefStepSec, DefStepYps, DefLifeSec); now += 0.01f; }
            if (added != 0 || L.Rate != 0f)
            { why = "14 s lotu = jeszcze bez dodatku"; return false; }
            for (int i = 0; i < 101; i++) { added += L.Fly(now, 0.01f, DefStepSec, DefStepYps, DefLifeSec); now += 0.01f; }
            if (added != 1 || Math.Abs(L.Rate - 1f) > 0.001f)
            { why = "pełne 15 s = +1 Y/s"; return false; }

            for (int i = 0; i < 3000; i++) { L.Fly(now, 0.01f, DefStepSec, DefStepYps, DefLifeSec); now += 0.01f; }
            if (Math.Abs(L.Rate - 3f) > 0.001f)
            { why = "45 s lotu = 3 Y/s (sumuje się)"; return false; }

            // reszta nie przepada: dwa loty po 8 s z przerwą 20 s = 1 dodatek, nie 0
            var L2 = new FlightLoad();
            float t2 = 0f;
            for (int j = 0; j < 2; j++)
            {
                for (int i = 0; i < 800; i++) { L2.Fly(t2, 0.01f, DefStepSec, DefStepYps, 300f); t2 += 0.01f; }
                t2 += 20f;
            }
            // przerwa 20 s jest krótsza niż czas życia 300 s, więc akumulator zostaje
            if (Math.Abs(L2.Rate - 1f) > 0.001f)
            { why = "2 × 8 s lotu z przerwą 20 s = 1 dodatek (reszta nie ginie)"; return false; }

            // Flight starts at 100 and the first step lands 15 s later, so 115; the later steps
            // come at 130 and 145.
            float t0 = 115f; // chwila pierwszego dodatku
            L.Expire(t0 + DefLifeSec - 1f);
            if (Math.Abs(L.Rate - 3f) > 0.001f)
            { why = "przed 3 min nic nie schodzi"; return false; }
            L.Expire(t0 + DefLifeSec + 0.5f);
            if (Math.Abs(L.Rate - 2f) > 0.001f)
            { why = "pierwszy dodatek schodzi 3 min po dodaniu"; return false; }
            L.Expire(t0 + DefLifeSec + 30.5f);
            if (L.Rate != 0f)
            { why = "po 3 min od ostatniego dodatku zero"; return false; }

            // własne ustawienia: krok 5 s × 2 Y/s, czas życia 60 s
            var L3 = new FlightLoad();
            float t3 = 0f;
            for (int i = 0; i < 1000; i++) { L3.Fly(t3, 0.01f, 5f, 2f, 60f); t3 += 0.01f; }
            if (Math.Abs(L3.Rate - 4f) > 0.001f)
            { why = "krok 5 s × 2 Y/s: 10 s = 4 Y/s"; return false; }
            L3.Expire(t3 + 61f);
            if (L3.Rate != 0f)
            { why = "czas zdjęcia z ustawień (60 s)"; return false; }

            // bezpiecznik wpisu: śmieci nie wywracają liczenia
            if (Math.Abs(Clean(float.NaN, DefStepSec, 1f, 3600f) - DefStepSec) > 0f
                || Clean(0f, DefStepYps, 1f, 3600f) != 1f)
            { why = "czyste ustawienia"; return false; }

            // po zejściu wszystkich dodatków nie ma czego wskazywać
            if (L.NextExpireIn(0f) != -1f)
            { why = "brak dodatków = −1"; return false; }

            // komunikaty dla gracza
            if (!AddedMessage(false, 1f, 3f, DefLifeSec).Contains("+1 Y/s")
                || !AddedMessage(false, 1f, 3f, DefLifeSec).Contains("3:00")
                || !AddedMessage(true, 1f, 3f, DefLifeSec).Contains("wears off after 3:00"))
            { why = "komunikat dodatku"; return false; }
            if (!HintSuffix(false, 2f, 7.2f, 61f).Contains("2 Y/s")
                || !HintSuffix(false, 0f, 7.2f, -1f).Contains("0:08"))
            { why = "dopisek podpowiedzi"; return false; }

            // format liczników: mm:ss z sufitem sekundy
            if (MmSs(0.5f) != "0:01" || MmSs(300f) != "5:00" || MmSs(DefLifeSec) != "3:00")
            { why = "mm:ss"; return false; }

            // krok 0 Y/s: nic nie dodaje (i nic nie zgłasza)
            var L4 = new FlightLoad();
            int a4 = 0;
            float t4 = 0f;
            for (int i = 0; i < 4000; i++) { a4 += L4.Fly(t4, 0.01f, DefStepSec, 0f, 300f); t4 += 0.01f; }
            if (a4 != 0 || L4.Rate != 0f)
            { why = "krok 0 Y/s: bez dodatków i bez komunikatu"; return false; }

            // utrwalenie stosu: zapis i odczyt po czasie świata.
            // Przechodzą dodatki z pozostałym czasem i akumulator.
            var La = new FlightLoad();
            float ta = 50f;
            for (int i = 0; i < 3500; i++) { La.Fly(ta, 0.01f, DefStepSec, DefStepYps, 300f); ta += 0.01f; }
            // dwa dodatki wygenerowane o t=15 i t=30, akumulator = 5 s
            string z = Pack(La, ta, 1000.0);
            var Lb = new FlightLoad();
            if (Unpack(z, Lb, 7f, 1010.0) != 2 || Math.Abs(Lb.Rate - 2f) > 0.001f)
            { why = "relog po 10 s świata: 2 Y/s zostają"; return false; }
            if (Math.Abs(Lb.Acc - 5f) > 0.05f)
            { why = "reszta sekund lotu przechodzi przez relog"; return false; }
            // najbliższy dodatek żyje 300 s, po nim lot trwał jeszcze 20 s,
            // a między zapisem i odczytem minęło 10 s świata: zostało ~270 s
            float nx = Lb.NextExpireIn(7f);
            if (nx < 268.5f || nx > 271.5f)
            { why = "pierwszy dodatek: zostało ~270 s (300 − 20 s lotu po nim − 10 s świata)"; return false; }
            if (Unpack(z, Lb, 0f, 1400.0) != 0 || Lb.Rate != 0f)
            { why = "po 400 s świata wszystko zeszło"; return false; }
            // World time 10 is earlier than the saved 1000, so the saved moment is used and
            // nothing expires.
            if (Unpack(z, Lb, 0f, 10.0) != 2)
            { why = "inny świat (czas wstecz): liczy od zapisu, nic nie znika"; return false; }
            if (Unpack("zepsute|x", Lb, 0f, 10.0) != 0 || Lb.Rate != 0f
                || Unpack("", Lb, 0f, 10.0) != 0)
            { why = "uszkodzony zapis = nic"; return false; }
            if (Pack(new FlightLoad(), 0f, 5.0) != "")
            { why = "pusty stos = pusty zapis"; return false; }

            why = "ok";
            return true;
        }
    }
}
