/*
 * Holds pure rules for the night fog event, with no Unity types. A fog cloud moves from a sea
 * start to a shore target, lingers and goes back, while creatures, boss, loot, music and tint
 * follow its phase and the progression tier. Approach and EventTotal give the durations, and
 * PhaseAt, Center and CloudAt evaluate them at any second t; a saved retreat start (boss down or
 * cancel) overrides the default one. Pick and Pick969 find the route, and ValidateAsk checks a
 * requested route on the server. Night bookkeeping lives in a Nights object stored as text.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    // 0.40.556–0.41.14: Upiorny Gon – czyste reguły nocnego zdarzenia: fazy i czas mgły, trasa
    // z morza ku brzegowi (δ → β), bramki, noce, poziom Gonu, boss i łupy, sterowanie upiorów,
    // dźwięk i barwa. Bez silnika Unity.
    internal static class UpiornyGonRules
    {
        /// <summary>
        /// The phases run in this order; None covers invalid or negative time.
        /// </summary>
        internal enum Phase { None, Approach, Linger, Retreat, Over }
        internal enum Steer { Ai, Advance, Hunt, Flee, Vanish }
        internal enum NightVerdict { Go, Rolled, Cooldown }
        internal enum CancelWay { Local, Rpc }
        internal enum EndKind { None, BossDown }

        /// <summary>
        /// Finite filters out NaN and infinities so bad input falls back to defaults instead of
        /// spreading.
        /// </summary>
        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        private static float Clamp01(float v) { return v < 0f ? 0f : v > 1f ? 1f : v; }
        /// <summary>
        /// This is smoothstep 3t² − 2t³ on a clamped t: 0.25 gives 0.156 and 0.5 gives 0.5, with
        /// zero slope at both ends.
        /// </summary>
        private static float Smooth(float t) { t = Clamp01(t); return t * t * (3f - 2f * t); }

        // ===== Czas i fazy ==================================================
        internal const float RetreatSec = 45f, ApproachSpeed = 3f, ApproachMin = 20f, ApproachMax = 180f;
        /// <summary>
        /// CloudStart and CloudMax are the fog radius in metres at the start and after the
        /// approach. ShoreNear is the centre-to-target distance under which waves may begin.
        /// </summary>
        internal const float CloudMax = 60f, CloudStart = 12f, OrbMax = 4f, ShoreNear = 60f;
        // Z upiorami Gon trwa do pokonania bossa (dzierżawa odnawiana); dzień to górna granica.
        internal const float WalkersTotal = 86400f;

        /// <summary>Dojście mgły z morza do celu: 3 m/s, 20–180 s.</summary>
        internal static float Approach(float dist)
        {
            if (!Finite(dist) || dist < 0f) dist = 0f;
            // At 3 m/s, 90 m takes 30 s, 30 m is raised to the 20 s floor, and 600 m is cut to 180
            // s; a NaN or negative distance gives 20 s.
            return Math.Max(ApproachMin, Math.Min(ApproachMax, dist / ApproachSpeed));
        }

        /// <summary>Cały czas zdarzenia (s): z upiorami do bossa, bez nich 2–8 min.</summary>
        internal static float EventTotal(bool walkers, float maxMinutes)
        {
            // With walkers the length is the fixed one-day ceiling.
            if (walkers) return WalkersTotal;
            if (!Finite(maxMinutes)) maxMinutes = 4f;
            // The minutes are clamped to 2–8, and NaN or infinity becomes 4: 10 min gives 480 s
            // and 4 min gives 240 s.
            return Math.Max(2f, Math.Min(8f, maxMinutes)) * 60f;
        }

        /// <summary>Początek powrotu mgły bez odwołania: koniec minus 45 s, nie przed dojściem.</summary>
        internal static float RetreatStart(float approach, float total) { return Math.Max(approach, total - RetreatSec); }

        /// <summary>t: sekundy od startu; retreat > 0 to zapisany początek powrotu (boss, Odwołaj).</summary>
        internal static Phase PhaseAt(float t, float approach, float total, float retreat)
        {
            if (!Finite(t) || t < 0f) return Phase.None;
            // A positive retreat is a saved start that replaces the computed one; 0 or less means
            // none was saved.
            float rs = retreat > 0f ? retreat : RetreatStart(approach, total);
            // For approach 30 and total 240, rs is 195: t 10 is Approach, 100 is Linger, 200 is
            // Retreat and 240 is Over.
            if (t >= rs + RetreatSec) return Phase.Over;
            if (t >= rs) return Phase.Retreat;
            return t < approach ? Phase.Approach : Phase.Linger;
        }

        // Udział drogi δ → β: 0 na morzu, 1 u celu.
        private static float Along(float t, float approach, float total, float retreat)
        {
            float rs = retreat > 0f ? retreat : RetreatStart(approach, total);
            // An approach of 0 or less puts the fog at the target from the first second.
            float upTo = approach > 0f ? Smooth(t / approach) : 1f;
            if (t < rs) return upTo;
            // Powrót zaczyna się tam, gdzie mgła była (także przed dojściem).
            float at = approach > 0f ? Smooth(rs / approach) : 1f;
            // The way back starts from the share reached at rs. A cancel at 15 s of a 30 s
            // approach begins at 0.5 and eases to 0 over 45 s instead of jumping to the target
            // first.
            return at * (1f - Smooth((t - rs) / RetreatSec));
        }

        internal static void Center(float ox, float oz, float tx, float tz, float t, float approach, float total, float retreat,
            out float cx, out float cz)
        {
            // A non-positive or NaN t leaves the cloud at its sea start.
            float k = Finite(t) && t > 0f ? Along(t, approach, total, retreat) : 0f;
            // The centre is a linear blend from the start o toward the target t by the eased
            // share.
            cx = ox + (tx - ox) * k; cz = oz + (tz - oz) * k;
        }

        /// <summary>Promień mgły: rośnie w drodze do 60 m, maleje w powrocie, 0 poza zdarzeniem.</summary>
        internal static float CloudAt(float t, float approach, float total, float retreat)
        {
            Phase ph = PhaseAt(t, approach, total, retreat);
            if (ph == Phase.None || ph == Phase.Over) return 0f;
            // During the approach the radius eases from 12 to 60 m, so halfway through a 30 s
            // approach it is 36 m; after that it stays at 60.
            float grow = CloudStart + (CloudMax - CloudStart) * Smooth(approach > 0f ? t / approach : 1f);
            if (ph != Phase.Retreat) return grow;
            float rs = retreat > 0f ? retreat : RetreatStart(approach, total);
            // In the retreat that radius shrinks, eased, to 0 over 45 s.
            return grow * (1f - Smooth((t - rs) / RetreatSec));
        }

        /// <summary>Kula nad mgłą: do 4 m w pierwszych 10 s.</summary>
        internal static float OrbRadius(float t) { return !Finite(t) || t <= 0f ? 0f : Math.Min(OrbMax, t * 0.4f); }

        /// <summary>Fale tylko z mgłą przy brzegu (do 60 m od celu) albo gdy już stoi.</summary>
        internal static bool NearShore(float distCenterToTarget, Phase phase)
        {
            // While lingering the fog already stands at the shore, so waves are allowed whatever
            // the distance.
            if (phase == Phase.Linger) return true;
            return phase == Phase.Approach && Finite(distCenterToTarget) && distCenterToTarget <= ShoreNear;
        }

        /// <summary>Boss pokonany w t: mgła stoi jeszcze 45 s, potem wraca (45 s).</summary>
        internal static float RetreatAfterBoss580(float t) { return (Finite(t) ? Math.Max(0f, t) : 0f) + RetreatSec; }

        internal static EndKind EndNow580(bool walkers, bool bossDown) { return bossDown ? EndKind.BossDown : EndKind.None; }

        /// <summary>Odwołaj: powrót mgły od teraz (s od startu, co najmniej 0,01).</summary>
        internal static float CancelAt(long startMs, long nowMs)
        {
            // An invalid start, or a now not after the start, gives 0.01 s. The floor keeps the
            // value positive, because PhaseAt and Along treat 0 as no saved retreat.
            if (startMs <= 0L || nowMs <= startMs) return 0.01f;
            // Milliseconds become seconds: 45000 ms after the start gives 45.
            return Math.Max(0.01f, (nowMs - startMs) / 1000f);
        }

        /// <summary>
        /// Without an owner, or on the owner itself, the cancel is written here; otherwise it goes
        /// to the owner by RPC.
        /// </summary>
        internal static CancelWay CancelWayFor(bool hasOwner, bool isOwner) { return !hasOwner || isOwner ? CancelWay.Local : CancelWay.Rpc; }

        // Właściciel nie odpowiedział w 4 s – serwer pisze sam.
        internal const long CancelWaitMs = 4000L;

        internal static bool CancelFallback(long sentMs, long nowMs, float retreat)
        {
            // Once a retreat start is saved, no fallback is needed.
            if (retreat > 0f) return false;
            // sentMs 0 means no request was sent. A request sent at 1000 with now at 5000 reaches
            // 4000 ms, so the server writes the retreat itself.
            return sentMs > 0L && nowMs - sentMs >= CancelWaitMs;
        }

        internal static bool ServerShouldDrop(Phase phase, long endMs, long nowMs)
        {
            // endMs 0 disables the time check, leaving only the Over phase.
            return phase == Phase.Over || (endMs > 0L && nowMs > endMs);
        }

        // Przejęcie kotwicy: bez pulsu właściciela od 6 s, gracz przy celu, zdarzenie trwa.
        internal const long ClaimAfterMs = 6000L;

        internal static bool ClaimNow(bool isOwner, bool playerHere, long heartbeatMs, long startMs, long nowMs, long endMs, Phase phase)
        {
            // Only a non-owner standing near the target may claim, and only while the event runs
            // and before its end time.
            if (isOwner || !playerHere) return false;
            if (phase == Phase.None || phase == Phase.Over) return false;
            if (endMs > 0L && nowMs > endMs) return false;
            // Taking the later of heartbeat and start gives a new event 6 s of grace: start 10000,
            // no heartbeat and now 16000 allows a claim.
            long last = Math.Max(heartbeatMs, startMs);
            return nowMs - last >= ClaimAfterMs;
        }

        internal static bool RateOk(double last, double now, float gap)
        {
            // A missing last time (0 or less), or a clock that went backwards, lets the action
            // through.
            if (last <= 0 || now < last) return true;
            return now - last >= gap;
        }

        internal static string PhaseText(Phase p)
        {
            switch (p)
            {
                case Phase.Approach: return "nadciąga z morza";
                case Phase.Linger: return "stoi u brzegu";
                case Phase.Retreat: return "wraca w morze";
                case Phase.Over: return "minął";
                default: return "jeszcze nie";
            }
        }

        // ===== Bramki ========================================================
        internal const float CalmWind = 0.5f;

        internal static bool Calm(float wind, string env)
        {
            // Calm needs wind of at most 0.5 and an environment name with neither storm nor
            // thunder in any case; a null env counts as empty.
            if (!Finite(wind) || wind > CalmWind) return false;
            string e = env ?? "";
            return e.IndexOf("storm", StringComparison.OrdinalIgnoreCase) < 0 && e.IndexOf("thunder", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>Null, gdy każda lokalna bramka przechodzi; inaczej powód.</summary>
        internal static string LocalReason(bool on, bool night, bool calm, bool onLand, bool onShip, bool running)
        {
            // The checks run in this order and the first failure is reported, so being on a ship
            // is reported before not being on land.
            if (!on) return "zdarzenie wyłączone";
            if (running) return "Upiorny Gon już trwa";
            if (!night) return "jest dzień";
            if (!calm) return "morze nie jest spokojne";
            if (onShip) return "jesteś na statku";
            if (!onLand) return "nie stoisz na lądzie";
            return null;
        }

        // ===== Trasa: δ (morze) → β (brzeg) =================================
        internal const float SeaSearch = 300f, SeaStep = 5f, SeaRun = 160f, SeaDepth = 3f, ShoreBack = 4f;
        /// <summary>
        /// AskMaxFromPlayer bounds how far the target may be from the requesting player, and
        /// RunMin..RunMax bound the start-to-target length that ValidateAsk accepts.
        /// </summary>
        internal const float AskMaxFromPlayer = 320f, RunMin = 60f, RunMax = 400f;

        private static bool Ray(float px, float pz, float water, Func<float, float, float> h, float a,
            out float bx, out float bz, out float cx, out float cz)
        {
            bx = bz = cx = cz = 0f;
            float dx = (float)Math.Cos(a), dz = (float)Math.Sin(a);
            // The search walks outward from the player in 5 m steps up to 300 m along angle a.
            for (float r = 0f; r <= SeaSearch; r += SeaStep)
            {
                float x = px + dx * r, z = pz + dz * r;
                // The first sample more than 1 m under water counts as the shore; because the test
                // is written as !(h < …), a NaN height counts as land.
                if (!(h(x, z) < water - 1f)) continue;
                // Cel przy samym brzegu, start mgły dalej w morzu nad głęboką wodą.
                float back = Math.Max(0f, r - ShoreBack);
                cx = px + dx * back; cz = pz + dz * back;
                bx = cx + dx * SeaRun; bz = cz + dz * SeaRun;
                for (int k = 1; k <= 4; k++)
                {
                    float f = k / 4f;
                    // Samples at 40, 80, 120 and 160 m past the target must be water: more than
                    // 0.5 m deep for the first three and more than 3 m for the last.
                    if (!(h(cx + dx * SeaRun * f, cz + dz * SeaRun * f) < water - (k == 4 ? SeaDepth : 0.5f))) return false;
                }
                // Only the first shore hit on a ray is tested; if the water behind it fails, the
                // whole direction is rejected.
                return true;
            }
            return false;
        }

        /// <summary>Morze w 16 kierunkach od kąta angle: pierwszy, w którym brzeg jest do 300 m, a za nim 160 m wody.</summary>
        internal static bool Pick(float px, float pz, float water, Func<float, float, float> h, float angle,
            out float bx, out float bz, out float cx, out float cz)
        {
            bx = bz = cx = cz = 0f;
            if (h == null) return false;
            // Sixteen directions 22.5° apart are tried, starting at angle and turning toward +z;
            // the first route found wins.
            for (int k = 0; k < 16; k++)
                if (Ray(px, pz, water, h, angle + k * (float)(Math.PI / 8), out bx, out bz, out cx, out cz)) return true;
            return false;
        }

        /// <summary>Jak Pick, ale droga mgły (start → cel) musi omijać bazy (clear).</summary>
        internal static bool Pick969(float px, float pz, float water, Func<float, float, float> h, float angle,
            Func<float, float, float, float, bool> clear, out float bx, out float bz, out float cx, out float cz)
        {
            bx = bz = cx = cz = 0f;
            if (h == null) return false;
            for (int k = 0; k < 16; k++)
            {
                float cox, coz, ctx, ctz;
                // Temporaries keep the outputs at zero until a direction passes both the water
                // test and the base test.
                if (!Ray(px, pz, water, h, angle + k * (float)(Math.PI / 8), out cox, out coz, out ctx, out ctz)) continue;
                // clear gets the start and then the target, so it can test the whole path against
                // bases.
                if (clear != null && !clear(cox, coz, ctx, ctz)) continue;
                bx = cox; bz = coz; cx = ctx; cz = ctz;
                return true;
            }
            return false;
        }

        /// <summary>Serwer sprawdza prośbę względem pozycji nadawcy; null = zgoda.</summary>
        internal static string ValidateAsk(bool have, float px, float pz, float dx, float dz, float bx, float bz,
            float water, Func<float, float, float> h, Func<float, float, bool> ocean, bool strict, bool calm)
        {
            // Here d is the fog start at sea and b the target on the shore; non-finite coordinates
            // are refused first.
            if (!Finite(dx) || !Finite(dz) || !Finite(bx) || !Finite(bz)) return "złe współrzędne";
            if (strict && !have) return "nieznana pozycja gracza";
            // Without a known player position this distance test is skipped, and strict mode
            // refuses such asks earlier.
            if (have && Dist(px, pz, bx, bz) > AskMaxFromPlayer) return "cel za daleko od gracza";
            float run = Dist(dx, dz, bx, bz);
            // A route built by Ray spans 160 m, which is inside the accepted 60–400 m.
            if (run < RunMin || run > RunMax) return "zła długość drogi mgły";
            // The start must be more than 2 m under water, and a NaN height fails.
            if (h != null && !(h(dx, dz) < water - 2f)) return "start mgły nie na morzu";
            if (strict && ocean != null && !ocean(dx, dz)) return "start mgły poza oceanem";
            if (!calm) return "morze nie jest spokojne";
            return null;
        }

        private static float Dist(float ax, float az, float bx, float bz) { return (float)Math.Sqrt((ax - bx) * (ax - bx) + (az - bz) * (az - bz)); }

        /// <summary>Miejsce i-te z n w mgle na wodzie, łukiem od strony celu; false bez wody.</summary>
        internal static bool SeaSpot(float cx, float cz, float tx, float tz, float radius, int i, int n, float water,
            Func<float, float, float> h, out float sx, out float sz)
        {
            sx = cx; sz = cz;
            if (h == null || !Finite(radius) || radius <= 0f) return false;
            float face = (float)Math.Atan2(tz - cz, tx - cx);
            // The spread is 2.4/n radians, capped at 0.45. With n 4 it is 0.45 and the offsets run
            // −0.675..0.675 around face; with n 10 it is 0.24 and they run −1.08..1.08.
            float spread = n > 1 ? Math.Min(0.45f, 2.4f / n) : 0f;
            float a = face + (i - (n - 1) * 0.5f) * spread;
            // Half the radius is tried first, then nearer and farther fractions, and the first
            // point with ground more than 1 m under water is taken.
            foreach (float k in new[] { 0.5f, 0.3f, 0.7f, 0.1f, 0.9f })
            {
                float x = cx + (float)Math.Cos(a) * radius * k, z = cz + (float)Math.Sin(a) * radius * k;
                if (h(x, z) < water - 1f) { sx = x; sz = z; return true; }
            }
            return false;
        }

        // ===== Noce =========================================================
        internal sealed class Nights
        {
            internal int LastRoll = None, LastRan = None;
            /// <summary>
            /// int.MinValue marks no recorded night, distinct from any real night number, including
            /// the −1 NightId gives on day 0.
            /// </summary>
            internal const int None = int.MinValue;
        }

        // Po nocy z Gonem dwie noce przerwy.
        internal const int CooldownNights = 2;

        /// <summary>Noc od wieczora dnia d do rana d+1 ma numer d.</summary>
        internal static int NightId(int day, float dayFraction) { return dayFraction < 0.5f ? day - 1 : day; }

        internal static NightVerdict Verdict(Nights ns, int night)
        {
            if (ns == null) return NightVerdict.Go;
            // A night that was already rolled is not rolled again, whatever the result was.
            if (ns.LastRoll == night) return NightVerdict.Rolled;
            // With LastRan 10, nights 11 and 12 are on cooldown and 13 is Go. A night before
            // LastRan is not blocked.
            if (ns.LastRan != Nights.None && night - ns.LastRan <= CooldownNights && night >= ns.LastRan) return NightVerdict.Cooldown;
            return NightVerdict.Go;
        }

        /// <summary>
        /// With r in 0..1, chance 25 and r 0.2 give 20 &lt; 25, a hit; a NaN chance never hits.
        /// </summary>
        internal static bool NightRollHits(float chancePercent, float r) { return Finite(chancePercent) && r * 100f < chancePercent; }

        internal static void Record(Nights ns, int night, bool ran)
        {
            if (ns == null) return;
            // Every roll is recorded, so a failed roll also uses up the night; only a run updates
            // LastRan.
            ns.LastRoll = night;
            if (ran) ns.LastRan = night;
        }

        internal static string EncodeNights(Nights ns)
        {
            if (ns == null) ns = new Nights();
            // This gives text such as r12_g10, with x for a missing value, so a fresh Nights
            // encodes as rx_gx.
            return "r" + (ns.LastRoll == Nights.None ? "x" : ns.LastRoll.ToString()) + "_g" + (ns.LastRan == Nights.None ? "x" : ns.LastRan.ToString());
        }

        internal static Nights DecodeNights(string v)
        {
            var ns = new Nights();
            if (string.IsNullOrEmpty(v)) return ns;
            // Each part is a tag letter and a number. An x fails to parse and keeps the default,
            // and unknown tags and short parts are skipped.
            foreach (string part in v.Trim().Split('_'))
            {
                if (part.Length < 2) continue;
                int n;
                if (!int.TryParse(part.Substring(1), out n)) continue;
                if (part[0] == 'r') ns.LastRoll = n; else if (part[0] == 'g') ns.LastRan = n;
            }
            return ns;
        }

        internal static string NightText(Nights ns, int night)
        {
            switch (Verdict(ns, night))
            {
                case NightVerdict.Rolled: return "tej nocy już losowano";
                case NightVerdict.Cooldown: return "Gon był niedawno (przerwa " + CooldownNights + " nocy)";
                // Null means nothing blocks this night.
                default: return null;
            }
        }

        // ===== Poziom Gonu ==================================================
        internal const int MaxTier = 7;
        /// <summary>
        /// The tier is one past the last defeated boss in this order. A later key counts even if
        /// earlier ones are missing, so defeated_bonemass alone gives 3.
        /// </summary>
        private static readonly string[] BossKeys = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };
        /// <summary>
        /// There are eight names for tiers 0..7, one more than BossKeys.
        /// </summary>
        private static readonly string[] TierNames = { "Łąki", "Czarny Las", "Bagna", "Góry", "Równiny", "Mgliste Ziemie", "Popieliska", "Po Faderze" };

        internal static int ClampTier(int t) { return t < 0 ? 0 : t > MaxTier ? MaxTier : t; }

        internal static int GonTier(Func<string, bool> key)
        {
            if (key == null) return 0;
            int t = 0;
            for (int i = 0; i < BossKeys.Length; i++) if (key(BossKeys[i])) t = i + 1;
            return t;
        }

        internal static string TierName(int t) { return TierNames[ClampTier(t)]; }

        /// <summary>
        /// Step caps the tier at 4, so tiers 4 to 7 share one creature row, group size and set of
        /// chances.
        /// </summary>
        private static int Step(int g) { return Math.Min(4, ClampTier(g)); }

        // Dawne fale (0.40.580): grupa 2–(3 + krok), żywych 6 + krok.
        internal static int GroupSize580(int g, double r)
        {
            double k = double.IsNaN(r) ? 0 : Math.Max(0, Math.Min(1, r));
            // The group is 2 plus the truncated share of 2 + step: step 2 and r 0.5 give 2 + 2 =
            // 4.
            return 2 + (int)(k * (2 + Step(g)));
        }

        internal static int MaxAlive580(int g) { return 6 + Step(g); }

        /// <summary>
        /// There is one row per step 0..4, and a name listed twice doubles its odds, so row 2 gives
        /// Draugr half the time.
        /// </summary>
        private static readonly string[][] Creatures =
        {
            new[] { "Skeleton", "Ghost" },
            new[] { "Skeleton", "Ghost", "Draugr" },
            new[] { "Skeleton", "Draugr", "Draugr", "Ghost" },
            new[] { "Draugr", "Draugr_Elite", "Skeleton_Poison", "Ghost" },
            new[] { "Draugr", "Draugr_Elite", "Skeleton_Poison", "Wraith" },
        };

        internal static string PickCreatureFor(int tier, double r)
        {
            string[] l = Creatures[Step(tier)];
            // r is clamped just below 1 so the index stays inside the row.
            int i = (int)(Math.Max(0, Math.Min(0.999999, double.IsNaN(r) ? 0 : r)) * l.Length);
            return l[i];
        }

        /// <summary>Poziom upiora (1–3): gwiazdki częstsze z poziomem Gonu.</summary>
        internal static int LevelFor(int tier, double r)
        {
            // A NaN r counts as 1, which gives the lowest level.
            double k = double.IsNaN(r) ? 1 : r, s = Step(tier);
            // With r in 0..1, step 4 gives level 3 below 0.16 and level 2 below 0.45; step 0 never
            // gives 3 and gives 2 only below 0.05.
            if (k < 0.04 * s) return 3;
            if (k < 0.05 + 0.1 * s) return 2;
            return 1;
        }

        internal static bool AttackTames(int tier) { return ClampTier(tier) >= 4; }

        // ===== Boss =========================================================
        // 1 = Kościany Olbrzym (szkielet bez miecza), 2 = Jarl Gonu (draugr elita).
        internal static string BossName(int kind) { return kind == 1 ? "Kościany Olbrzym" : kind == 2 ? "Jarl Upiornego Gonu" : ""; }

        internal static string BossPrefab(int kind) { return kind == 1 ? "Skeleton" : kind == 2 ? "Draugr_Elite" : ""; }

        /// <summary>Boss zdarzenia: z upiorami zawsze jeden, rodzaj z losu (Olbrzym od poziomu 0, Jarl częściej wyżej).</summary>
        internal static int BossForTier(bool walkers, float r, int tier)
        {
            if (!walkers) return 0;
            // The Jarl's chance is 0.3 + 0.08 × step, so 30% at step 0 and 62% from step 4; any
            // higher r gives the giant.
            float jarl = 0.3f + 0.08f * Step(tier);
            return r < jarl ? 2 : 1;
        }

        internal static float BossScaleFor(int kind, int tier)
        {
            int s = Step(tier);
            // The giant scales from 2.2 to 2.6 with step and the Jarl from 1.4 to 1.6; other kinds
            // stay at 1.
            return kind == 1 ? 2.2f + 0.1f * s : kind == 2 ? 1.4f + 0.05f * s : 1f;
        }

        /// <summary>Mnożnik zdrowia bossa (0.40.580) przed skalą poziomu.</summary>
        internal static float BossHealth580(int kind, int g)
        {
            int t = ClampTier(g);
            // The table covers tiers up to 3 and then grows linearly: the giant gets 12 + 3·2 = 18
            // at tier 5 and 24 at tier 7.
            if (kind == 1) { float[] a = { 4f, 6f, 9f, 12f }; return t < 4 ? a[t] : 12f + 3f * (t - 3); }
            // The Jarl at tier 7 gets 6 + 2·4 = 14.
            if (kind == 2) { float[] a = { 4f, 4f, 4f, 6f }; return t < 4 ? a[t] : 6f + 2f * (t - 3); }
            return 1f;
        }

        /// <summary>Poziom (gwiazdki + 1) bossa: 1 na łąkach, 2 po Eikthyrze i Starcu, 3 od Kościanego Masywu.</summary>
        internal static int BossLevelFor(int g)
        {
            int t = ClampTier(g);
            // Tier 0 gives 1, tiers 1–2 give 2, and tier 3 and up give 3.
            return t <= 0 ? 1 : t <= 2 ? 2 : 3;
        }

        internal static bool NoSword(string name)
        {
            // A name counts as swordless when it lacks "sword" in any case; a null or empty name
            // also counts.
            return string.IsNullOrEmpty(name) || name.IndexOf("sword", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>Zgłoszenie śmierci bossa: zaufany nadawca (serwer) albo właściciel ZDO z zerowym zdrowiem.</summary>
        internal static bool BossDownValid(bool exists, float health, long owner, long sender, bool trusted)
        {
            if (trusted) return true;
            if (!exists) return false;
            // An untrusted report needs an existing ZDO whose owner is nonzero and equals the
            // sender, with finite health of at most 0.
            return owner != 0L && owner == sender && Finite(health) && health <= 0f;
        }

        internal static List<KeyValuePair<string, int>> BossLoot(int tier, float r, Func<string, bool> exists)
        {
            int s = Step(tier);
            var l = new List<KeyValuePair<string, int>>();
            // Items with a count of 0 or less, or for which exists answers false, are left out.
            Action<string, int> add = (n, c) => { if (c > 0 && (exists == null || exists(n))) l.Add(new KeyValuePair<string, int>(n, c)); };
            // Step 2 and r 0.75 give 60 + 60 + 30 = 150 coins, 3 amber, 2 AmberPearl, no necklace
            // and TrophySkeleton.
            add("Coins", 60 + 30 * s + (int)(Clamp01(r) * 40));
            add("Amber", 2 + s / 2);
            add(s >= 2 ? "AmberPearl" : "Ruby", 1 + (r > 0.5f ? 1 : 0));
            if (s >= 3) add("SilverNecklace", 1);
            add(s >= 3 ? "TrophyDraugrElite" : "TrophySkeleton", 1);
            return l;
        }

        internal static bool CreatureLoot(float r) { return r < 0.35f; }

        // ===== Łupy wyrzucone na brzeg ======================================
        private static readonly string[] Loot = { "Coins", "Coins", "Amber", "AmberPearl", "Ruby", "SilverNecklace", "Chitin" };

        /// <summary>
        /// The count is 2–4 items: r 0.5 gives 3, and r near 1 gives 4.
        /// </summary>
        internal static int LootCount(double r) { return 2 + (int)(Math.Max(0, Math.Min(0.999, double.IsNaN(r) ? 0 : r)) * 3); }

        internal static string LootPick(double r)
        {
            int i = (int)(Math.Max(0, Math.Min(0.999999, double.IsNaN(r) ? 0 : r)) * Loot.Length);
            return Loot[i];
        }

        /// <summary>Miejsce na plaży przy celu: wzdłuż brzegu, na suchym do 2 m nad wodą.</summary>
        internal static bool LootSpot(float ox, float oz, float tx, float tz, float water, Func<float, float, float> h,
            double r1, double r2, out float px, out float pz)
        {
            px = tx; pz = tz;
            if (h == null) return false;
            float dx = tx - ox, dz = tz - oz, len = (float)Math.Sqrt(dx * dx + dz * dz);
            // This is the unit direction of the fog route; a route of zero length falls back to
            // +x.
            if (len < 1e-3f) { dx = 1f; dz = 0f; } else { dx /= len; dz /= len; }
            // r1 shifts the search up to 25 m to either side of the target, across the route; r1
            // 0.5 keeps it on the route line.
            float side = (float)((r1 - 0.5) * 50.0);
            for (int k = 0; k < 12; k++)
            {
                // r2 moves the first try up to 4 m along the route past the target, and each of
                // the 12 tries steps 2 m further.
                float along = (float)(r2 * 4.0) + k * 2f;
                float x = tx - dz * side + dx * along, z = tz + dx * side + dz * along;
                float g = h(x, z);
                // Ground from 0.2 m below to 2 m above the water level is accepted, a beach strip.
                if (g >= water - 0.2f && g <= water + 2f) { px = x; pz = z; return true; }
            }
            return false;
        }

        // ===== Sterowanie upiorów ===========================================
        internal static bool OverWater(float water, float ground) { return Finite(water) && Finite(ground) && ground < water - 0.3f; }

        /// <summary>
        /// A creature more than 0.2 m under water needs lifting.
        /// </summary>
        internal static bool NeedLift(float y, float water) { return Finite(y) && Finite(water) && y < water - 0.2f; }

        internal static Steer Mode(bool lost, bool goHome, bool overWater, float dist, float radius)
        {
            // A lost creature vanishes whatever else holds.
            if (lost) return Steer.Vanish;
            // A creature going home vanishes once it is over water within max(4, 0.3 × radius) of
            // the fog centre, which is 18 m for a 60 m fog; otherwise it gets Flee.
            if (goHome) return overWater && dist <= Math.Max(4f, radius * 0.3f) ? Steer.Vanish : Steer.Flee;
            // When not going home, a creature over water gets Advance and one on land gets Hunt.
            return overWater ? Steer.Advance : Steer.Hunt;
        }

        internal const float InlandDist = 40f;

        /// <summary>Cel w głąb lądu: 40 m za celem na przedłużeniu drogi mgły.</summary>
        internal static void InlandGoal(float ox, float oz, float tx, float tz, out float lx, out float lz)
        {
            float dx = tx - ox, dz = tz - oz, len = (float)Math.Sqrt(dx * dx + dz * dz);
            if (len < 1e-3f) { lx = tx; lz = tz; return; }
            // Origin (0,0) and target (100,0) give (140,0); a degenerate route keeps the target.
            lx = tx + dx / len * InlandDist; lz = tz + dz / len * InlandDist;
        }

        internal static void AdvanceGoal(float ox, float oz, float tx, float tz, bool hasPlayer, float px, float pz, out float gx, out float gz)
        {
            // A known player position becomes the goal, and otherwise the inland point does.
            if (hasPlayer) { gx = px; gz = pz; return; }
            InlandGoal(ox, oz, tx, tz, out gx, out gz);
        }

        // Pościg tylko przy brzegu: ofiara do 120 m od celu i do 60 m od upiora.
        internal static bool HuntOk(float distToTarget, float distToMe)
        {
            return Finite(distToTarget) && Finite(distToMe) && distToTarget <= 120f && distToMe <= 60f;
        }

        /// <summary>Hunt = pchnij (do ofiary albo w głąb lądu), Ai = zostaw grze.</summary>
        internal static Steer LandSteer(bool hasPrey, float preyDist, float reach, bool stuck, float inlandDist)
        {
            // The creature is pushed toward prey only when the prey is out of reach and either it
            // is stuck or the prey is more than 25 m away; otherwise the game's AI handles the
            // fight.
            if (hasPrey) return preyDist > reach && (stuck || preyDist > 25f) ? Steer.Hunt : Steer.Ai;
            // Without prey, the push goes on while the creature is more than 6 m from the inland
            // goal.
            return inlandDist > 6f ? Steer.Hunt : Steer.Ai;
        }

        /// <summary>Wrogość zmieniona poziomem: oswojone zwierzęta poza Gonem nie są celem, gdy poziom nie pozwala.</summary>
        internal static bool GonEnemyTier(bool gameSays, bool aGon, bool bGon, bool targetBoss, bool targetTamed, bool tamesAllowed)
        {
            if (!gameSays) return false;
            // Only one case changes the game's answer: a Gon attacker facing a tamed non-Gon
            // target at a tier that does not allow attacking tames.
            return !(aGon && !bGon && targetTamed && !tamesAllowed);
        }

        /// <summary>Stwory Gonu i spoza Gonu są wrogami (poza bossami świata).</summary>
        internal static bool GonEnemy(bool gameSays, bool aGon, bool bGon, bool targetBoss)
        {
            if (gameSays) return true;
            // This adds hostility between Gon and non-Gon creatures where the game says none,
            // except toward world bosses.
            return aGon != bGon && !targetBoss;
        }

        // ===== Status ========================================================
        internal static string StatusLineTier(Phase phase, int waves, bool bossSpawned, bool bossDown, string bossName,
            string owner, int alive, int tier)
        {
            // A negative wave count shows as 0. The alive, boss and owner parts are added only
            // when they carry something.
            string s = "Upiorny Gon trwa – " + PhaseText(phase) + ", fale: " + Math.Max(0, waves);
            if (alive > 0) s += ", upiorów w pobliżu: " + alive;
            if (!string.IsNullOrEmpty(bossName))
                s += ", boss: " + bossName + (bossDown ? " (pokonany)" : bossSpawned ? " (wyszedł z mgły)" : " (jeszcze w mgle)");
            if (!string.IsNullOrEmpty(owner)) s += ", prowadzi: " + owner;
            return s + ", poziom " + ClampTier(tier) + " (" + TierName(tier) + ").";
        }

        // ===== Dźwięk i barwa ===============================================
        internal const float HearFrom = 150f;

        /// <summary>Głośność muzyki 0..1: pełna w mgle, do zera 150 m od mgły albo od celu.</summary>
        internal static float MusicTarget(Phase phase, float distCenter, float radius, float distTarget)
        {
            if (phase == Phase.None || phase == Phase.Over) return 0f;
            // Fog loudness is 1 at the cloud edge and 0 at 150 m beyond it: centre at 120 m with
            // radius 60 gives 1 − 60/150 = 0.6.
            float fog = Finite(distCenter) ? 1f - Clamp01((distCenter - Math.Max(0f, radius)) / HearFrom) : 0f;
            // A target 30 m away gives 0.8, and the louder of the two values wins, here 0.8.
            float shore = Finite(distTarget) ? 1f - Clamp01(distTarget / HearFrom) : 0f;
            float v = Math.Max(fog, shore);
            // During the retreat the music plays at 60%, which makes the example 0.48.
            return phase == Phase.Retreat ? v * 0.6f : v;
        }

        /// <summary>Płynne wejście (0,25/s) i wyciszenie (0,15/s).</summary>
        internal static float Fade(float level, float target, float dt)
        {
            if (!Finite(level)) level = 0f;
            if (!Finite(target)) target = 0f;
            if (!Finite(dt) || dt < 0f) dt = 0f;
            float step = (target > level ? 0.25f : 0.15f) * dt;
            // dt 0.1 from 0 toward 1 adds 0.025, and the level never passes the target.
            return target > level ? Math.Min(target, level + step) : Math.Max(target, level - step);
        }

        /// <summary>
        /// The wait is 18–48 s, and a NaN r gives 33 s.
        /// </summary>
        internal static float NextCaw(float r) { return 18f + 30f * Clamp01(Finite(r) ? r : 0.5f); }

        internal static readonly string[] CawPrefabs = { "sfx_crow_idle", "sfx_raven_idle", "sfx_seagull_idle" };

        private static readonly string[] MusicPrefer = { "ghost", "swamp", "mistlands", "blackforest", "night" };

        /// <summary>Indeks muzyki gry o ponurym nastroju; -1, gdy żadna nie pasuje.</summary>
        internal static int PickMusic(string[] names)
        {
            if (names == null) return -1;
            // Preference order outranks list order, so a ghost track anywhere in names beats a
            // night track that comes earlier.
            foreach (string want in MusicPrefer)
                for (int i = 0; i < names.Length; i++)
                    if (!string.IsNullOrEmpty(names[i]) && names[i].IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0) return i;
            return -1;
        }

        /// <summary>Dron: niskie tony z wolnym biciem i szumem, zapętlony bez trzasku (wejście i wyjście 0,5 s).</summary>
        internal static float[] Drone(int rate, float seconds, int seed)
        {
            if (rate <= 0) rate = 22050;
            if (!Finite(seconds) || seconds <= 0f) seconds = 1f;
            // The sample count is truncated, and the same seed always gives the same noise.
            int n = (int)(rate * seconds);
            var s = new float[n];
            var rnd = new Random(seed);
            double noise = 0;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)rate;
                // The tones are 55 Hz, 82.5 Hz with a slow 0.1 Hz phase wobble, and 110.4 Hz,
                // which beats at 0.4 Hz against the 110 Hz double of the base.
                double v = 0.45 * Math.Sin(2 * Math.PI * 55 * t) + 0.3 * Math.Sin(2 * Math.PI * 82.5 * t + 0.3 * Math.Sin(2 * Math.PI * 0.1 * t))
                         + 0.2 * Math.Sin(2 * Math.PI * 110.4 * t);
                // The noise is a leaky random walk with decay 0.995, so it rumbles low instead of
                // hissing.
                noise = noise * 0.995 + (rnd.NextDouble() - 0.5) * 0.05;
                // The envelope swings between 0.2 and 1.0 and makes two full cycles per clip, so
                // it has the same value at both ends of the loop.
                double env = 0.6 + 0.4 * Math.Sin(2 * Math.PI * t / seconds * 2);
                // The edges fade in and out over 0.5 s, and for a clip shorter than 1 s the peak
                // stays below 1.
                double edge = Math.Min(1.0, Math.Min(t, seconds - t) / 0.5);
                s[i] = (float)((v * env + noise) * 0.25 * edge);
            }
            return s;
        }

        /// <summary>Zabarwienie mgły u kamery: pełne w 80 % promienia, zero 40 m za mgłą.</summary>
        internal static float Tint(float dist, float radius)
        {
            if (!Finite(dist) || !Finite(radius) || radius <= 0f) return 0f;
            // With radius 50, inner is 40 and outer is 90, so a distance of 65 gives Smooth(0.5) =
            // 0.5 and a tint of 0.5.
            float inner = radius * 0.8f, outer = radius + 40f;
            if (dist <= inner) return 1f;
            return 1f - Smooth((dist - inner) / (outer - inner));
        }
    }
}
