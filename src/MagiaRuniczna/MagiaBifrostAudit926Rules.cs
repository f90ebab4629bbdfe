/*
 * Pure rules for a Bifrost passage, checked both in the game and by SelfTest. The rules cover
 * picking a landing spot from ordered probe candidates and settling essence refunds through a
 * status-char lifecycle. They also decide whether a close request belongs to the current window
 * id, sanitize the step rate, classify player changes, time overload grace and revalidate the ring
 * when the passage opens. Most members are stateless functions of their arguments. OverWatch is
 * the one piece of state, and it must be stepped every tick. SelfTest also exercises
 * MagiaBifrostAuthRules and MagiaRaidho926Rules together with these rules.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>
    /// 926 — audyt przejścia: bezpieczne lądowanie, rozliczenie zwrotu, zamknięcie po id,
    /// czyste liczenie kroku, zmiana gracza, czas przeciążenia, właściciel kręgu.
    /// Samo C#, bez Unity i platformy: całe reguły do sprawdzenia w grze i w <see cref="SelfTest"/>.
    /// </summary>
    internal static class MagiaBifrostAudit926Rules
    {
        // ===== (a) lądowanie: kandydaci i osądzanie trafień =====

        internal struct XZ
        {
            /// <summary>
            /// A horizontal-plane point; height is handled separately by the probes and capsule
            /// helpers.
            /// </summary>
            public float X, Z;
        }

        /// <summary>
        /// Kandydaci cokolwiek daleko od środy: wyjście → środek → pierścienie 1,2 / 2,0 / 2,8 m
        /// po 8 kierunkach.
        /// </summary>
        internal const int LandRingSteps = 8;
        /// <summary>
        /// Ring radii in ascending order, so nearer ring points come earlier in the candidate list
        /// and win ties in Verdict.
        /// </summary>
        internal static readonly float[] LandRingRadii = { 1.2f, 2.0f, 2.8f };

        /// <summary>
        /// Builds the ordered list Verdict walks: index 0 is the exit (ex, ez), index 1 the centre
        /// (cx, cz), then 8 points per ring at 45° steps. With three radii that gives 2 + 3*8 = 26
        /// candidates, and index 2 is the first point of the 1.2 m ring at angle 0.
        /// </summary>
        internal static XZ[] LandCandidates(float cx, float cz, float ex, float ez)
        {
            // Capacity is the exact final count, so the list never regrows.
            List<XZ> l = new List<XZ>(2 + LandRingRadii.Length * LandRingSteps);
            l.Add(new XZ { X = ex, Z = ez });
            l.Add(new XZ { X = cx, Z = cz });
            for (int ri = 0; ri < LandRingRadii.Length; ri++)
            {
                for (int k = 0; k < LandRingSteps; k++)
                {
                    // k * π/4 gives 0°, 45° … 315° around the centre; the exit is not used for the
                    // rings.
                    double ang = k * (Math.PI / 4.0);
                    l.Add(new XZ
                    {
                        X = cx + LandRingRadii[ri] * (float)Math.Cos(ang),
                        Z = cz + LandRingRadii[ri] * (float)Math.Sin(ang)
                    });
                }
            }
            return l.ToArray();
        }

        /// <summary>
        /// Fallbacks that PlayerCapsule uses when the reported size is NaN or out of range.
        /// </summary>
        internal const float DefPlayerRadius = 0.4f;
        internal const float DefPlayerHeight = 1.85f;

        /// <summary>
        /// One probe result per candidate, indexed like the LandCandidates array: whether a floor
        /// was hit, its height, and whether the capsule there overlaps solid geometry.
        /// </summary>
        internal struct Probe
        {
            public bool Hit;
            public float HitY;
            public bool Inside;
        }

        /// <summary>
        /// Candidate means a probe index was accepted, KnownY means fall back to the known height,
        /// Blocked means refuse the landing.
        /// </summary>
        internal enum KnownVerdict { Candidate, KnownY, Blocked }

        /// <summary>
        /// Wynik sondy: pierwszy wolny kandydat, znane Y, albo odmowa (bryła wszędzie).
        /// </summary>
        internal static KnownVerdict Verdict(float knownY, Probe[] p, bool knownYInside,
            out int idx, out float landY)
        {
            // Defaults are set first so every return path leaves idx and landY defined; a null
            // probe array is treated as empty.
            idx = -1;
            landY = knownY + 0.3f;
            bool any = false;
            // Probes are checked strictly in candidate order, so the first acceptable one wins
            // even if a later one is also free.
            for (int i = 0; p != null && i < p.Length; i++)
            {
                float y;
                // The full check passes the probe's Inside flag; the accepted height comes from
                // AcceptHit, and SelfTest expects a hit at 31 with known Y 31 to land at 31.05.
                if (MagiaBifrostLand924Rules.AcceptHit(knownY, p[i].Hit, p[i].HitY, p[i].Inside, out y))
                {
                    idx = i;
                    landY = y;
                    return KnownVerdict.Candidate;
                }
                // ocena bez bryły: trafienie w paśmie, ale kapsuła w bryle
                if (MagiaBifrostLand924Rules.AcceptHit(knownY, p[i].Hit, p[i].HitY, false, out y))
                {
                    any = true;
                }
            }
            landY = knownY + 0.3f;
            // A floor that exists but is everywhere blocked, or a known Y that is itself inside
            // geometry, refuses the landing instead of returning the fallback height 0.3 above
            // known Y.
            if (any || knownYInside) return KnownVerdict.Blocked;
            return KnownVerdict.KnownY;
        }

        /// <summary>Kapsuła gracza: znany promień i wysokość, inaczej domyślne.</summary>
        internal static void PlayerCapsule(float radius, float height, out float r, out float h)
        {
            // Radius outside 0.20–0.80 or NaN falls back to 0.4; the same rule applies to height
            // with 1.20–3.00 and 1.85.
            r = float.IsNaN(radius) || radius < 0.20f || radius > 0.80f ? DefPlayerRadius : radius;
            h = float.IsNaN(height) || height < 1.20f || height > 3.00f ? DefPlayerHeight : height;
            // Keeps the capsule longer than its two hemispheres; for example r 0.8 with h 1.2
            // gives h = 1.7.
            if (h < 2f * r + 0.10f) h = 2f * r + 0.10f;
        }

        /// <summary>Dół kapsuły nad znanym Y: środek o promień wyżej, start odrobinę niżej.</summary>
        internal static float CapsuleBottom(float r) { return r + 0.08f; }

        /// <summary>Góra kapsuły przy sprawdzeniu: od dołu do końca wysokości z zapasem na głowę.</summary>
        internal static float CapsuleTop(float r, float h) { return Math.Max(CapsuleBottom(r) + 0.01f, h - r + 0.10f); }

        // ===== (b) rozliczenie zwrotu =====

        /// <summary>Stan zapisu serwera: stare wpisy, oczekujący, rozliczony, padnięty.</summary>
        internal enum RefundState { Nothing, Done, Pending, Failed }

        /// <summary>Stan zapisu w księdze (rs.st): z wpisu, 'k' = oczekujący.</summary>
        internal static RefundState Classify(char status, int amount)
        {
            if (status == 'r' || status == 'q' || status == 'x') return RefundState.Done;
            if (status == 'k') return RefundState.Pending;
            if (MagiaBifrostAuthRules.MayRefundClosed(status, amount)) return RefundState.Failed;
            return RefundState.Nothing;
        }

        /// <summary>
        /// Wynik zwrotu po stronie serwera: do innego serwera zlecenie = 'k' (nie rozliczone),
        /// wynik według Execute zostaje.
        /// </summary>
        internal static char AfterAttempt(char status, bool viaRemoteServer, bool executedOk)
        {
            if (viaRemoteServer) return 'k';
            return executedOk ? 'r' : status;
        }

        internal static RefundState StateOf(char after, char before)
        {
            if (after == 'r') return RefundState.Done;
            if (after == 'k') return RefundState.Pending;
            return after == before ? RefundState.Failed : RefundState.Nothing;
        }

        /// <summary>
        /// Potwierdzenie do 'k': ok → 'r', odmowa i jeszcze ponowienia → 'k',
        /// odmowa i limit → 'x'. Obcy status bez zmian.
        /// </summary>
        internal static char OnReply(char status, bool ok, int tries)
        {
            if (status != 'k') return status;
            if (ok) return 'r';
            return tries < MaxRefundTries ? 'k' : 'x';
        }

        /// <summary>
        /// Pending and Failed are not settled, so those entries stay open until a reply or retry
        /// resolves them.
        /// </summary>
        internal static bool MarksSettled(RefundState s)
        {
            return s == RefundState.Done || s == RefundState.Nothing;
        }

        /// <summary>
        /// Pending means the refund was handed to a remote server and awaits its reply; Failed
        /// marks retries exhausted.
        /// </summary>
        internal const char StatusRefundPending = 'k';
        internal const char StatusRefundFailed = 'x';
        internal const int MaxRefundTries = 6;
        internal const float RefundRetrySec = 10f;

        /// <summary>
        /// Due when fewer than 6 tries were made and at least 10 s passed; written as a negated
        /// less-than, so a NaN time also counts as due. For example, last at 0 and now 10 is due,
        /// but last at 5 and now 10 is not.
        /// </summary>
        internal static bool RetryDue(int tries, float lastAt, float now)
        {
            return tries < MaxRefundTries && !(now - lastAt < RefundRetrySec);
        }

        // ===== (c) zamknięcie okna PickIds po id rozpoczęcia =====

        /// <summary>Wpis zdejmowany razem z potwierdzeniem przejścia (do księgi zapisuje się inny).</summary>
        internal static bool IsUnsettled(char st)
        {
            // Statuses 'p', 'h', 'H' and the pending refund 'k' count as unsettled.
            return st == 'p' || st == 'h'
                || st == 'H' || st == StatusRefundPending;
        }

        /// <summary>
        /// Wpis zdejmuje się przy zamknięciu tylko wtedy, gdy należy do tego samego okna
        /// (0 po obu stronach = okno bez PickIds, stary scenariusz);
        /// okno bez id nie gasi poświęceń z id.
        /// </summary>
        internal static bool CloseApplies(long currentWinId, long requestedWinId)
        {
            // A request without an id closes only a window without an id, so an id-less close
            // never clears a window that has one. For example, (222, 0) is false while (0, 0) is
            // true.
            if (requestedWinId == 0) return currentWinId == 0;
            // A current window with no id accepts any id; otherwise the ids must match, so closing
            // 111 leaves window 222 open.
            return currentWinId == 0 || currentWinId == requestedWinId;
        }

        /// <summary>Id rozpoczęcie→potwierdzenie: własny id kręgu, globalny, albo nonce.</summary>
        internal static long CloseId(long ownWinId, long globalWinId, long nonce)
        {
            // The first non-zero source wins: the ring's own id, then the global id, then the
            // nonce.
            if (ownWinId != 0) return ownWinId;
            return globalWinId != 0 ? globalWinId : nonce;
        }

        // ===== (d) liczenie kroku: czysta skala, bez efektu kos =====

        /// <summary>
        /// Skala kroku: NaN/nieskończona = domyślny 1 Y/s;
        /// duża = max 50; poniżej 0,05 (też ujemna) = 0.
        /// </summary>
        internal const float MinStepYps = 0.05f;

        /// <summary>
        /// NaN and both infinities give 1, values above 50 give 50, and anything below 0.05,
        /// negatives included, gives 0; for example 0.04 gives 0 and 0.05 is kept.
        /// </summary>
        internal static float EffectiveStepYps(float v)
        {
            if (float.IsNaN(v) || float.IsInfinity(v)) return 1f;
            if (v > 50f) return 50f;
            return v < MinStepYps ? 0f : v;
        }

        // ===== (e) zmiana gracza =====

        internal enum OwnerChange { Same, Load, Logout }

        /// <summary>
        /// With no player the result is Logout only if an owner was recorded; otherwise Same. With
        /// a player present, a different player gives Load whether or not there was an earlier
        /// owner.
        /// </summary>
        internal static OwnerChange Owner(bool hasPlayer, bool samePlayer, bool hadOwner)
        {
            if (!hasPlayer) return hadOwner ? OwnerChange.Logout : OwnerChange.Same;
            return samePlayer ? OwnerChange.Same : OwnerChange.Load;
        }

        // ===== (f) czas przeciążenia =====

        internal const float MaxCloudGrace = 10f;
        /// <summary>
        /// Total must exceed flow by more than this margin, so tiny float noise at equal values is
        /// not an overload.
        /// </summary>
        internal const float OverEps = 0.0005f;

        internal static bool Over(float flow, float total)
        {
            // Any NaN input reads as not overloaded.
            return !float.IsNaN(flow) && !float.IsNaN(total) && total > flow + OverEps;
        }

        /// <summary>Z konfiguracji bez zmian, do 60 s; wejście NaN/nieskończone/ujemne = 5 s.</summary>
        internal static float Grace(float v)
        {
            // Valid non-negative values are clamped to 60; NaN, infinities and negatives give 5,
            // and 0 stays 0.
            return !float.IsNaN(v) && !float.IsInfinity(v) && v >= 0f ? (v < 60f ? v : 60f) : 5f;
        }

        internal sealed class OverWatch
        {
            /// <summary>
            /// NaN means no overload is being timed; otherwise it holds the time the current
            /// overload began.
            /// </summary>
            internal float Since = float.NaN;

            /// <summary>Łaska 0 = wyłączenie od razu.</summary>
            internal bool Step(float now, bool flowOn, float flow, float total, float graceCfg)
            {
                // Flow being off or dropping back under the limit clears the timer, so the next
                // overload starts a fresh grace period.
                if (!flowOn || !Over(flow, total))
                {
                    Since = float.NaN;
                    return false;
                }
                if (float.IsNaN(Since)) Since = now;
                float g = Grace(graceCfg);
                // Even a configured 60 s waits at most 10 s: starting at 0 it is still false at
                // 9.9 and true at 10.
                if (g > 10f) g = 10f; // finalizacja licznika co 10 s
                // Inclusive comparison, so with a grace of 0 the first overloaded step already
                // returns true.
                return now - Since >= g;
            }

            internal void Reset() { Since = float.NaN; }
        }

        // ===== (g) krąg przy otwarciu przejścia: ciągłość autorytatywna =====

        internal enum RingCheck { Ok, Missing, NotOwner, Moved }

        /// <summary>
        /// Horizontal drift up to 1.5 m and vertical drift up to 3 m still count as the same ring.
        /// </summary>
        internal const float RingPosTolH = 1.5f;
        internal const float RingPosTolV = 3.0f;
        internal const float RingPickKeepSec = 180f;

        internal static RingCheck Revalidate(bool exists, bool isRing, long creator, long pid,
            float dx, float dy, float dz)
        {
            // Checks run in a fixed order, so a missing ring reports Missing even if the owner
            // also differs.
            if (!exists || !isRing) return RingCheck.Missing;
            // Player id 0 never owns a ring, even when the creator is also 0.
            if (pid == 0 || creator != pid) return RingCheck.NotOwner;
            // The horizontal distance uses only dx and dz; dy is checked on its own. For example,
            // dx 0.2, dz 0.3 gives about 0.36 m and is Ok, while dx 2 is Moved.
            if (Math.Sqrt(dx * dx + dz * dz) > RingPosTolH || Math.Abs(dy) > RingPosTolV)
                return RingCheck.Moved;
            return RingCheck.Ok;
        }

        internal static string RingGoneMessage(RingCheck c, int refunded)
        {
            // Every check other than NotOwner and Missing, Ok included, gets the moved wording.
            string why = c == RingCheck.NotOwner ? "Ten krąg Bifrost nie jest już twój"
                : c == RingCheck.Missing ? "Twój krąg Bifrost już nie istnieje"
                : "Twój krąg Bifrost został przeniesiony";
            // A positive refund is reported with its amount; zero or negative says nothing was
            // taken.
            return why + " — przejście się nie otworzy."
                + (refunded > 0 ? " Zwrot: " + refunded + " esencji." : " Nic nie pobrano.");
        }

        // ===== samotest =====

        internal static bool SelfTest(out string why)
        {
            // The first failing case sets why to its label and returns false; only a full pass
            // reaches the summary at the end.
            why = "";

            // (a) kandydaci: wyjście, środek, pierścienie
            XZ[] c = LandCandidates(10f, 20f, 12.2f, 20f);
            // Checks the count of 26, the order with exit then centre, and that index 2 lies 1.2 m
            // from the centre.
            if (c.Length != 2 + LandRingRadii.Length * LandRingSteps || c[0].X != 12.2f || c[1].X != 10f
                || Math.Abs(Math.Sqrt((c[2].X - 10f) * (c[2].X - 10f) + (c[2].Z - 20f) * (c[2].Z - 20f)) - 1.2) > 1e-3)
            { why = "(a) kandydaci: wyjście → środek → pierścień 1,2 m"; return false; }

            // Every probe hits at known Y but is buried, so the inside-ignoring pass marks any and
            // the result must be Blocked with idx -1.
            var p = new Probe[c.Length];
            for (int i = 0; i < p.Length; i++) p[i] = new Probe { Hit = true, HitY = 31f, Inside = true };
            int idx;
            float ly;
            if (Verdict(31f, p, false, out idx, out ly) != KnownVerdict.Blocked || idx != -1)
            { why = "(a) wszystko w bryle → odmowa, nie Safe"; return false; }
            // Index 5 is the fourth point of the 1.2 m ring (135°), the first probe made free.
            p[5].Inside = false; // pierwszy wolny z pierścienia
            if (Verdict(31f, p, false, out idx, out ly) != KnownVerdict.Candidate || idx != 5
                || Math.Abs(ly - 31.05f) > 1e-4f) { why = "(a) pierwszy wolny z pierścienia"; return false; }
            // Freeing index 0 as well must move the pick to the exit, because the scan is in
            // order.
            p[0].Inside = false; // wyjście wolne wygrywa
            if (Verdict(31f, p, false, out idx, out ly) != KnownVerdict.Candidate || idx != 0)
            { why = "(a) wolne wyjście wygrywa"; return false; }
            // Default probes have Hit false, so with a free known Y the expected result is KnownY
            // at 31.3.
            var none = new Probe[3];
            if (Verdict(31f, none, false, out idx, out ly) != KnownVerdict.KnownY || Math.Abs(ly - 31.30f) > 1e-4f)
            { why = "(a) bez podłogi: znane Y gdy wolne"; return false; }
            // The same empty probes with the known Y inside geometry must be refused.
            if (Verdict(31f, none, true, out idx, out ly) != KnownVerdict.Blocked)
            { why = "(a) bez podłogi i kapsuła w bryle → odmowa"; return false; }
            var memo = new[] { new Probe { Hit = true, HitY = 20f, Inside = true } }; // trafienie poza pasmem
            if (Verdict(31f, memo, false, out idx, out ly) != KnownVerdict.KnownY)
            { why = "(a) trafienie poza pasmem nie blokuje"; return false; }
            float r, h;
            // NaN radius and zero height must both fall back to defaults, and the capsule top plus
            // radius (1.55 + 0.4) must reach the player height.
            PlayerCapsule(float.NaN, 0f, out r, out h);
            if (r != DefPlayerRadius || h != DefPlayerHeight || CapsuleTop(r, h) + r < DefPlayerHeight)
            { why = "(a) kapsuła wielkości gracza"; return false; }

            // (b) rozliczenie głosem serwera — ponowienia zlecenia, fałszywy zwrot = oszustwo
            if (AfterAttempt('p', true, false) != StatusRefundPending
                || StateOf(StatusRefundPending, 'p') != RefundState.Pending
                || MarksSettled(RefundState.Pending))
            { why = "(b) zlecenie serwerowi = oczekuje, nie rozliczone"; return false; }
            // A local attempt that failed leaves 'p' unchanged, so StateOf reads Failed and it is
            // not settled.
            if (AfterAttempt('p', false, false) != 'p' || StateOf('p', 'p') != RefundState.Failed
                || MarksSettled(RefundState.Failed))
            { why = "(b) nieudany zwrot nie jest rozliczony"; return false; }
            // A successful local refund writes 'r' and counts as settled.
            if (AfterAttempt('o', false, true) != 'r' || !MarksSettled(StateOf('r', 'o')))
            { why = "(b) wykonany zwrot = rozliczony"; return false; }
            // A reply at the try limit (6) turns a refusal into 'x'; statuses other than 'k'
            // ignore replies.
            if (OnReply('k', true, 1) != 'r' || OnReply('k', false, 1) != 'k'
                || OnReply('k', false, MaxRefundTries) != 'x' || OnReply('r', true, 1) != 'r'
                || OnReply('p', true, 1) != 'p')
            { why = "(b) potwierdzenie: k→r; odmowa ponawia; obcy status bez zmiany"; return false; }
            // 'p' with amount 5 must read as Failed and with amount 0 as Nothing, as decided by
            // MayRefundClosed.
            if (Classify('k', 5) != RefundState.Pending || Classify('r', 5) != RefundState.Done
                || Classify('p', 5) != RefundState.Failed || Classify('p', 0) != RefundState.Nothing)
            { why = "(b) klasyfikacja wpisu"; return false; }
            if (MagiaBifrostAuthRules.MayRefundClosed(StatusRefundPending, 5))
            { why = "(b) oczekujący nie zwraca się drugi raz do ekwipunku"; return false; }
            // OnTick must give its zero result for a pending entry, so a tick does not refund it.
            if ((int)MagiaBifrostAuthRules.OnTick(StatusRefundPending, false, false, false) != 0)
            { why = "(b) Reconcile nie zwraca 'k'"; return false; }
            // logika księgi: oczekujący nie wypada przez kolejne rozliczone, zapis 'r' idzie raz
            string book = MagiaBifrostAuthRules.PutFull("", 99, StatusRefundPending, 1, 2, 5);
            // Twenty settled entries are appended after the pending one; it must still be in the
            // book.
            for (int i2 = 0; i2 < 20; i2++)
                book = MagiaBifrostAuthRules.PutFull(book, 1000 + i2, 'r', 1, 2, 1);
            if (!book.Contains("99:k:"))
            { why = "(b) 'k' nie wypada z księgi po 12 rozliczonych"; return false; }
            // The confirmed reply rewrites entry 99 in place: 'r' present and no 'k' left.
            book = MagiaBifrostAuthRules.PutFull(book, 99, OnReply('k', true, 1), 1, 2, 5);
            if (!book.Contains("99:r:") || book.Contains("99:k:"))
            { why = "(b) potwierdzenie zapisuje 'r' raz"; return false; }
            // The three cases are: exactly 10 s elapsed is due, 5 s is not, and 6 tries is never
            // due.
            if (!RetryDue(0, 0f, 10f) || RetryDue(0, 5f, 10f) || RetryDue(MaxRefundTries, 0f, 100f))
            { why = "(b) ponowienia co 10 s, max 6"; return false; }

            // (c) zamknięcie okna po id rozpoczęcia
            if (CloseApplies(222, 111)) { why = "(c) zamknięcie okna 111 nie gasi nowszego 222"; return false; }
            // The four id cases check, in order: a matching id closes, an id on a window without
            // one closes, an id-less request against an id window does not, and both without ids
            // closes.
            if (!CloseApplies(222, 222) || !CloseApplies(0, 222) || CloseApplies(222, 0) || !CloseApplies(0, 0))
            { why = "(c) to samo id zamyka; bez id nie gasi okna z id"; return false; }
            if (CloseId(5, 7, 9) != 5 || CloseId(0, 7, 9) != 7 || CloseId(0, 0, 9) != 9)
            { why = "(c) id zamknięcia z tego kręgu"; return false; }

            // (d) krok 0 i poniżej progu: zero zdarzeń kroku
            if (EffectiveStepYps(0f) != 0f || EffectiveStepYps(0.04f) != 0f
                || EffectiveStepYps(MinStepYps) != MinStepYps || EffectiveStepYps(float.NaN) != 1f
                || EffectiveStepYps(99f) != 50f)
            { why = "(d) krok < 0,05 = wyłączone"; return false; }
            // 6000 steps of 0.01 s simulate 60 s of flight at the sanitized step rate 0, which
            // must produce no step events, rate or stacks.
            var w = new MagiaRaidho926Rules.FlightLoad();
            int steps = 0;
            float tt = 0f;
            for (int i2 = 0; i2 < 6000; i2++) { steps += w.Fly(tt, 0.01f, 15f, EffectiveStepYps(0.04f), 300f); tt += 0.01f; }
            if (steps != 0 || w.Rate != 0f || w.Stacks.Count != 0)
            { why = "(d) 60 s lotu przy kroku 0/0,04: zero zdarzeń kroku"; return false; }
            // The smallest allowed step must not be shown as an addition of zero.
            if (MagiaRaidho926Rules.AddedMessage(false, MinStepYps, MinStepYps, 300f).Contains("+0 "))
            { why = "(d) najmniejszy krok nie pokazuje +0"; return false; }

            // (e) nowy gracz: per gracz, zapis A/B
            if (Owner(false, false, true) != OwnerChange.Logout || Owner(true, false, true) != OwnerChange.Load
                || Owner(true, false, false) != OwnerChange.Load || Owner(true, true, true) != OwnerChange.Same
                || Owner(false, false, false) != OwnerChange.Same)
            { why = "(e) wylogowanie czyści, nowa postać ładuje swoje"; return false; }
            {
                var mine = new MagiaRaidho926Rules.FlightLoad();
                float t2 = 0f;
                // 3100 steps of 0.01 s give 31 s of flight at step 1 before packing player A's
                // state.
                for (int i2 = 0; i2 < 3100; i2++) { mine.Fly(t2, 0.01f, 15f, 1f, 300f); t2 += 0.01f; }
                string saved = MagiaRaidho926Rules.Pack(mine, t2, 100.0); // A ≈ 2 Y/s
                MagiaRaidho926Rules.FlightLoad neo = mine; // postać B z pustym zapisem
                // Unpacking nothing must return 0 and clear Rate and Acc, so B inherits nothing
                // from A.
                if (MagiaRaidho926Rules.Unpack(null, neo, t2, 101.0) != 0 || neo.Rate != 0f || neo.Acc != 0f)
                { why = "(e) postać B bez zapisu = zero (bez przeniesienia od A)"; return false; }
                // Unpacking A's saved text must restore its rate of 2.
                if (MagiaRaidho926Rules.Unpack(saved, neo, t2, 101.0) != 2)
                { why = "(e) powrót do A = jej 2 Y/s"; return false; }
            }

            // (f) przeciążenie: łaska, finalizacja co 10 s, odzyskanie
            var o = new OverWatch();
            // A grace of 60 is capped to 10: a start at 0, still false at 9.9 and true at 10.
            if (o.Step(0f, true, 10f, 12f, 60f) || o.Step(9.9f, true, 10f, 12f, 60f) || !o.Step(10f, true, 10f, 12f, 60f))
            { why = "(f) łaska 60 → max 10 s, potem koniec"; return false; }
            o.Reset();
            // A grace of 0 ends on the first overloaded step.
            if (!o.Step(0f, true, 10f, 12f, 0f)) { why = "(f) łaska 0 = od razu"; return false; }
            o.Reset();
            // At 3 s the total 9 is under the flow 10, which resets the timer; timing restarts at
            // 6 and ends at 11, when 5 s have passed.
            if (o.Step(0f, true, 10f, 12f, 5f) || o.Step(3f, true, 10f, 9f, 5f)
                || o.Step(6f, true, 10f, 12f, 5f) || !o.Step(11f, true, 10f, 12f, 5f))
            { why = "(f) zejście pod przepływ zeruje licznik"; return false; }
            o.Reset();
            // With flow off the result stays false even after 100 s.
            if (o.Step(0f, false, 0f, 12f, 5f) || o.Step(100f, false, 0f, 12f, 5f))
            { why = "(f) bez systemu przepływu nie ma przeciążenia"; return false; }
            // A NaN flow is never overloaded, even with a NaN grace.
            if (o.Step(0f, true, float.NaN, 12f, float.NaN))
            { why = "(f) NaN nie kończy"; return false; }

            // (g) krąg przy otwarciu
            if (Revalidate(true, true, 7, 7, 0.2f, 0.1f, 0.3f) != RingCheck.Ok)
            { why = "(g) ten sam krąg"; return false; }
            if (Revalidate(false, true, 7, 7, 0f, 0f, 0f) != RingCheck.Missing
                || Revalidate(true, false, 7, 7, 0f, 0f, 0f) != RingCheck.Missing)
            { why = "(g) rozebrany krąg"; return false; }
            if (Revalidate(true, true, 8, 7, 0f, 0f, 0f) != RingCheck.NotOwner
                || Revalidate(true, true, 0, 0, 0f, 0f, 0f) != RingCheck.NotOwner)
            { why = "(g) cudzy krąg"; return false; }
            if (Revalidate(true, true, 7, 7, 2f, 0f, 0f) != RingCheck.Moved
                || Revalidate(true, true, 7, 7, 0f, 4f, 0f) != RingCheck.Moved)
            { why = "(g) przeniesiony krąg"; return false; }
            // The refund amount must appear in the message text.
            if (!RingGoneMessage(RingCheck.Missing, 5).Contains("Zwrot: 5"))
            { why = "(g) komunikat ze zwrotem"; return false; }

            // On success why carries a summary of every covered area instead of an empty string.
            why = "926 audyt: lądowanie bez bryły, zwrot po potwierdzeniu, zamknięcie po id okna, "
                + "krok 0, zmiana postaci, przeciążenie, krąg Q przy otwarciu";
            return true;
        }
    }
}
