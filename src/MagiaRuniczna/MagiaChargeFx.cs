/*
 * Draws particle effects around the local player while a rune charges, a burst when it is cast,
 * and a stream poured from the hand to a chosen point. Callers push state in through
 * Report/ReportFlow (charge level), Pour (target and fill) and Cast/CastFlow. Tick runs each
 * frame, reads that shared static state, and draws only while the last report is fresh: 0.12 s for
 * charge and pour, 0.5 s for a cast. Raw charge is turned into strength k, extra and whiteness by
 * MagiaRuneFxRules, and particle rates are metered per second through two shared accumulators.
 * Cast and Tick catch every exception and only log it.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
{
    // ====================================================================
    // 0.42.57: efekt ładowania runy przy dłoni: im więcej energii, tym
    // większy i jaśniejszy efekt w kolorze runy. Przy rzucie — Burst
    // skalowany siłą ładowania.
    // ====================================================================
    internal static class MagiaChargeFx
    {
        /// <summary>
        /// Null until Bind runs, and Enabled treats null as switched on.
        /// </summary>
        internal static ConfigEntry<bool> Cfg;
        /// <summary>
        /// s_at is the time of the last Report, and -99 means there is no live report. It drives
        /// both the 0.12 s drawing window in Tick and the 0.5 s window in Cast.
        /// </summary>
        private static MagiaRuneId s_id;
        private static float s_at = -99f, s_charge;
        /// <summary>
        /// Shared by every rune case and by TickPour. s_phase is an angle for spinning effects and
        /// a timer for Mannaz. s_acc and s_acc2 hold the fractional particle counts carried between
        /// frames by Take.
        /// </summary>
        private static float s_phase, s_acc, s_acc2;
        private static Vector3 s_pourAt;
        /// <summary>
        /// Pour state works apart from the charge state, so a pour and a charge can both draw in
        /// the same frame.
        /// </summary>
        private static float s_pourFill, s_pourTime = -99f;
        private static MagiaRuneId s_pourId;

        internal static void Bind(ConfigFile cfg)
        {
            // This switch only hides the effects. Every other gate still goes through Enabled.
            Cfg = cfg.Bind("14 - Grafika (lokalne)", "EfektyLadowaniaRunV1", true,
                "0.42.57: efekt ładowania runy – im więcej energii, tym większy i jaśniejszy efekt przy dłoni (np. kula Kenaz rośnie i drży, kolce Thurisaz rozpędzają się do białości). Wyłączenie nie zmienia działania run.");
        }

        /// <summary>
        /// Both gates must be open: this file's switch, or no config at all, and the global
        /// MagiaRuneFx switch.
        /// </summary>
        internal static bool Enabled => (Cfg == null || Cfg.Value) && MagiaRuneFx.On;

        /// <summary>
        /// Must be called at least every 0.12 s to keep the charge effect visible. Each call also
        /// arms Cast for 0.5 s.
        /// </summary>
        internal static void Report(MagiaRuneId id, float charge) { s_id = id; s_charge = charge; s_at = Time.time; }
        /// <summary>
        /// Moving the timestamp to -99 makes both the Tick and the Cast windows stale at once.
        /// </summary>
        internal static void Cancel() { s_at = -99f; }

        // 0.42.61: strumieniowe runy Wunjo/Raidho/Pertho rozpoznawane po nazwie.
        internal static bool FlowRune(string name, out MagiaRuneId id)
        {
            // When the method returns false, id is left as Light, and callers ignore it.
            id = MagiaRuneId.Light;
            if (string.IsNullOrEmpty(name)) return false;
            // Checks run in order, with ordinal matching. "Pertho" must match exactly, while a
            // name that holds both "Raidho" and "Wunjo" maps to Raidho.
            if (name == "Pertho") { id = MagiaRuneId.Pertho; return true; }
            // Besides any name containing "Raidho", two exact names map to Raidho.
            if (name.IndexOf("Raidho", StringComparison.Ordinal) >= 0
                || name == "Mignięcie" || name == "Powrót Bifrost") { id = MagiaRuneId.Raidho; return true; }
            if (name.IndexOf("Wunjo", StringComparison.Ordinal) >= 0) { id = MagiaRuneId.Wunjo; return true; }
            return false;
        }
        /// <summary>
        /// For flow runes the progress value is used directly as the charge level.
        /// </summary>
        internal static void ReportFlow(string name, float progress)
        { if (FlowRune(name, out var id)) Report(id, progress); }
        // Rzut strumienia tuż po ładowaniu = Burst pełnej skali.
        internal static void CastFlow(string name)
        {
            if (!FlowRune(name, out var id)) return;
            s_id = id;
            // A flow cast within 0.5 s of its last report bursts at full charge. Without a recent
            // report, Cast returns on the same 0.5 s check, so a stale charge is never used.
            if (Time.time - s_at < 0.5f) s_charge = 1f;
            Cast();
        }
        internal static void CancelFlow(string name)
        { if (FlowRune(name, out _)) Cancel(); }

        // 0.42.66: wylewanie — strumień z dłoni do wskazanego miejsca.
        internal static void Pour(MagiaRuneId id, Vector3 sign, float fill)
        {
            // Must be called again within 0.12 s for TickPour to keep drawing.
            s_pourId = id;
            s_pourAt = sign;
            // Fill is clamped to 0..1 because it scales the arc length and the particle rates.
            s_pourFill = Mathf.Clamp01(fill);
            s_pourTime = Time.time;
        }
        // Łuk z punktów wypełniony w ułamku fill, od kąta startAngle.
        private static void Arc(Vector3 center, float r, float fill, float startAngle, Color c, float size)
        {
            // The full ring has at least 8 points, 48 at a multiplier of 1. Example: 48 points
            // with fill 0.5 gives seg 24, half a circle. Fill 0 draws nothing.
            int lights = Mathf.Max(8, Mathf.RoundToInt(48f * MagiaRuneFxRules.Mult(MagiaRuneFx.Level)));
            int seg = Mathf.RoundToInt(lights * Mathf.Clamp01(fill));
            for (int i = 0; i < seg; i++)
            {
                // Points keep the full-ring spacing of 2π/lights, so fill sets how much of the
                // circle the arc covers, not how dense it is. The last point is drawn 1.8 times
                // larger to mark the leading edge.
                float a = startAngle + i * Mathf.PI * 2f / lights;
                MagiaRuneFx.Glow(center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r, Vector3.zero,
                    size * (i == seg - 1 ? 1.8f : 1f), 0.07f, c);
            }
        }
        private static void TickPour(Player p)
        {
            // Stops when the pour has not been refreshed for 0.12 s, or when Near, given the
            // target and 40, returns false.
            if (Time.time - s_pourTime > 0.12f || !MagiaRuneFx.Near(s_pourAt, 40f)) return;
            float f = s_pourFill;
            // Whiteness grows with the square of the fill. Fill 0.5 gives a lerp of 0.15 toward
            // white, and full fill gives 0.6.
            Color c = Color.Lerp(MagiaRuneFx.Col(s_pourId, 0.8f), Color.white, 0.6f * f * f);
            Vector3 hand = Hand(p);
            Vector3 into = s_pourAt + Vector3.up * 0.3f;
            // Strumień z dłoni w stronę celu.
            for (int n = Take(ref s_acc2, 30f + 40f * f); n > 0; n--)
            {
                // The direction is computed again for every particle because the loop uses the
                // same hand and target each time.
                Vector3 d = (into - hand);
                // The 0.2 floor stops a divide by zero when the hand is at the target.
                float dist = Mathf.Max(0.2f, d.magnitude);
                d /= dist;
                Vector3 side = Vector3.Cross(d, Vector3.up).normalized;
                float splay = UnityEngine.Random.Range(-1f, 1f);
                // Particles start along a sideways line up to 0.12 from the hand. The lifetime
                // dist / 7 pairs with the speed of 7 along d. Example: a distance of 3.5 gives
                // 0.5.
                MagiaRuneFx.Glow(hand + side * splay * 0.12f, d * 7f + side * splay * 0.8f + Vector3.up * 0.6f,
                    0.07f, dist / 7f, c);
            }
            // Obracający się łuk na ziemi pokazuje stopień wypełnienia.
            Arc(MagiaRuneFx.OnGround(s_pourAt) + Vector3.up * 0.08f, 1.05f, f, Time.time * 0.3f, c, 0.09f);
            // Iskry wznoszące się w miejscu wylewu.
            for (int n = Take(ref s_acc, 4f + 30f * f); n > 0; n--)
            {
                // Uses s_acc, the same accumulator the charge cases in Tick use later in that
                // frame.
                MagiaRuneFx.Glow(s_pourAt + Rnd2() * UnityEngine.Random.Range(0.1f, 0.9f),
                    Vector3.up * (0.6f + 1.6f * f), 0.06f, 0.6f, c);
            }
        }

        internal static void Cast()
        {
            try
            {
                // A cast counts only within 0.5 s of the last Report. Checks run in order: time
                // window, player and enabled, then strength.
                if (Time.time - s_at > 0.5f) return;
                // The report is used up before the other checks, so a second Cast without a new
                // Report does nothing, even when this one drew nothing.
                s_at = -99f;
                Player p = Player.m_localPlayer;
                if (p == null || !Enabled) return;
                float k = MagiaRuneFxRules.ChargeK(s_charge);
                float white = MagiaRuneFxRules.ChargeWhite(s_charge);
                // Very weak charges, with k under 0.05, produce no burst.
                if (k < 0.05f) return;
                Color col = Color.Lerp(MagiaRuneFx.Col(s_id, 0.9f), Color.white, white);
                // The burst count is 8 + 30k. Example: k 0.5 gives 23, and k 1 gives 38.
                MagiaRuneFx.Burst(Hand(p), col, Mathf.RoundToInt(8 + 30 * k), 1.5f + 4 * k,
                    0.35f + 0.25f * k, 0.1f + 0.08f * k, 1);
                // Raidho i Pertho: dodatkowy pierścień przy stopach.
                if (s_id == MagiaRuneId.Raidho || s_id == MagiaRuneId.Pertho)
                    MagiaRuneFx.Ring(MagiaRuneFx.OnGround(p.transform.position) + Vector3.up * 0.08f,
                        0.95f, col, Mathf.RoundToInt(20 + 30 * k), 2f + 4 * k, 0.5f, 0.12f, false);
            }
            catch (Exception e) { MagiaLog.Site("MagiaChargeFx.Cast", e); }
        }

        /// <summary>
        /// Falls back to a point 0.5 in front of the body centre when there is no right-hand
        /// transform or the lookup throws.
        /// </summary>
        private static Vector3 Hand(Player p)
        {
            try
            {
                VisEquipment ve = p.GetComponent<VisEquipment>();
                if (ve != null && ve.m_rightHand != null) return ve.m_rightHand.position;
            }
            catch (Exception e) { MagiaLog.Site("MagiaChargeFx.Hand", e); }
            return p.GetCenterPoint() + p.transform.forward * 0.5f;
        }

        /// <summary>
        /// Returns a random horizontal unit vector with y of 0.
        /// </summary>
        private static Vector3 Rnd2()
        {
            float a = UnityEngine.Random.value * Mathf.PI * 2f;
            return new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
        }

        // Akumulator: perSec cząstek na sekundę, skalowane poziomem
        // efektów; najwyżej 12 na klatkę.
        private static int Take(ref float acc, float perSec)
        {
            // The per-second rate is scaled by frame time and by the effect-level multiplier.
            // Example: 50 per second at a frame time of 0.016 and a multiplier of 1 adds 0.8. The
            // first frame yields 0 with 0.8 kept, and the next yields 1 with 0.6 kept.
            acc += perSec * Time.deltaTime
                 * MagiaRuneFxRules.Mult(MagiaRuneFx.Level);
            int n = (int)acc;
            // Only the fraction carries over. Past the cap of 12, the whole integer part is still
            // removed, so any surplus is dropped, not queued.
            acc -= n;
            return Mathf.Min(n, 12);
        }

        internal static void Tick()
        {
            try
            {
                Player p = Player.m_localPlayer;
                // The pour runs before the charge freshness check, so it draws while no rune is
                // charging.
                if (p == null || p.IsDead() || !Enabled) return;
                TickPour(p);
                // With no Report in the last 0.12 s, the charge effect stops.
                if (Time.time - s_at > 0.12f) return;
                float raw = s_charge;
                float k = MagiaRuneFxRules.ChargeK(raw);
                float extra = MagiaRuneFxRules.ChargeExtra(raw);
                float white = MagiaRuneFxRules.ChargeWhite(raw);
                // Below k 0.01 nothing is drawn, while TickPour has already run.
                if (k <= 0.01f) return;
                // The base color gets stronger with k, then is lerped toward near-white with alpha
                // 0.95 by the whiteness from the rules.
                Color col = Color.Lerp(MagiaRuneFx.Col(s_id, 0.55f + 0.4f * k),
                    new Color(1f, 1f, 1f, 0.95f), white);
                Vector3 hand = Hand(p);
                Vector3 feet = p.transform.position;
                Vector3 chest = p.GetCenterPoint();
                float dt = Time.deltaTime;
                // Each case draws around the hand, the feet or the body. Cases that share a
                // branch, such as Isaz, Tiwaz and Naudiz, look the same.
                switch (s_id)
                {
                    case MagiaRuneId.Kenaz:
                        // The ball shakes and grows by amounts BallShake and BallSize take from
                        // the raw charge. It is drawn twice: a larger dim halo at alpha 0.35, then
                        // a whiter core.
                        Vector3 shake = UnityEngine.Random.insideUnitSphere * MagiaRuneFxRules.BallShake(raw);
                        float size = MagiaRuneFxRules.BallSize(raw);
                        MagiaRuneFx.Glow(hand + shake, Vector3.zero,
                            size * 2.2f, 0.09f, new Color(col.r, col.g, col.b, 0.35f));
                        MagiaRuneFx.Glow(hand + shake, Vector3.zero,
                            size, 0.09f, Color.Lerp(col, Color.white, 0.4f));
                        for (int n = Take(ref s_acc, 6 + 40 * k); n > 0; n--)
                            MagiaRuneFx.Glow(hand + UnityEngine.Random.insideUnitSphere * size * 0.5f,
                                Vector3.up * UnityEngine.Random.Range(0.6f, 1.8f)
                                + UnityEngine.Random.insideUnitSphere * 0.5f, 0.05f, 0.5f, col);
                        break;
                    case MagiaRuneId.Thurisaz:
                        // The spark rate also grows with extra, on top of k.
                        for (int n = Take(ref s_acc, 4 + 46 * k + 20 * extra); n > 0; n--)
                        {
                            Vector3 sp = UnityEngine.Random.onUnitSphere;
                            MagiaRuneFx.Spark(hand + sp * 0.05f, sp * (2.5f + 5f * k),
                                0.025f + 0.015f * k, 0.18f + 0.1f * k, col);
                        }
                        break;
                    case MagiaRuneId.Isaz:
                    case MagiaRuneId.Tiwaz:
                    case MagiaRuneId.Naudiz:
                        for (int n = Take(ref s_acc, 10 + 60 * k); n > 0; n--)
                        {
                            Vector3 d = UnityEngine.Random.onUnitSphere;
                            float r0 = 0.5f + 0.6f * k;
                            // Particles start on a shell of radius r0 and move inward at r0 / 0.3,
                            // which covers the radius in 0.3, the same value passed next. Example:
                            // k 1 gives r0 1.1 and a speed near 3.67.
                            MagiaRuneFx.Glow(hand + d * r0, -d * (r0 / 0.3f), 0.05f + 0.04f * k, 0.3f, col);
                        }
                        // Rosnący rdzeń w dłoni.
                        MagiaRuneFx.Glow(hand, Vector3.zero, 0.08f + 0.2f * k + 0.1f * extra,
                            0.08f, col);
                        break;
                    case MagiaRuneId.Light:
                        for (int n = Take(ref s_acc, 8 + 40 * k); n > 0; n--)
                        {
                            Vector3 d = UnityEngine.Random.onUnitSphere;
                            MagiaRuneFx.Glow(hand, d * (1f + 4f * k), 0.05f + 0.03f * k, 0.25f, col);
                        }
                        // Rdzeń rośnie z ładowaniem.
                        MagiaRuneFx.Glow(hand, Vector3.zero, 0.1f + 0.25f * k, 0.08f, col);
                        break;
                    case MagiaRuneId.Wunjo:
                    case MagiaRuneId.Berkano:
                    case MagiaRuneId.Jeran:
                        // Spin speed grows with k. The velocity term (-off.z, 0, off.x) is the
                        // tangent of the circle, so particles swirl as they rise.
                        s_phase += (2f + 6f * k) * dt;
                        for (int n = Take(ref s_acc, 8 + 36 * k); n > 0; n--)
                        {
                            float a = s_phase + UnityEngine.Random.value * 0.6f;
                            Vector3 off = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                            MagiaRuneFx.Glow(hand + off * (0.18f + 0.22f * k) + Vector3.down * 0.15f,
                                Vector3.up * (0.6f + 1.4f * k) + new Vector3(-off.z, 0f, off.x) * 0.8f,
                                0.05f + 0.03f * k, 0.6f, col);
                        }
                        break;
                    case MagiaRuneId.Shelter:
                        for (int n = Take(ref s_acc, 14 + 50 * k); n > 0; n--)
                        {
                            Vector3 d = UnityEngine.Random.onUnitSphere;
                            // The upward direction is mirrored into the upper half. Crossing it
                            // with up gives a horizontal tangent, so particles circle a dome over
                            // the hand.
                            d.y = Mathf.Abs(d.y);
                            MagiaRuneFx.Glow(hand + d * (0.2f + 0.45f * k), Vector3.Cross(d, Vector3.up) * 0.4f,
                                0.05f, 0.25f, col);
                        }
                        break;
                    case MagiaRuneId.Fehu:
                        for (int n = Take(ref s_acc, 6 + 44 * k); n > 0; n--)
                            MagiaRuneFx.Spark(hand + UnityEngine.Random.insideUnitSphere * (0.1f + 0.15f * k),
                                UnityEngine.Random.insideUnitSphere * (0.5f + 1.5f * k) + Vector3.up * 1.2f,
                                0.05f, 0.6f, col);
                        break;
                    // Uses both accumulators, s_acc for the dust and s_acc2 for the glints, so the
                    // two rates are counted separately.
                    case MagiaRuneId.Dance:
                        // Kurz przy ziemi wokół stóp.
                        for (int n = Take(ref s_acc, 5 + 26 * k); n > 0; n--)
                            MagiaRuneFx.Dust(feet + Rnd2() * UnityEngine.Random.Range(0.2f, 0.6f + 0.8f * k),
                                Vector3.up * UnityEngine.Random.Range(0.5f, 1.2f + k),
                                0.3f + 0.3f * k, 1.1f, new Color(0.18f, 0.18f, 0.2f, 0.25f + 0.25f * k));
                        // Iskierki wokół stóp.
                        for (int n = Take(ref s_acc2, 4 + 20 * k); n > 0; n--)
                            MagiaRuneFx.Glow(feet + Rnd2() * (0.5f + 0.8f * k) + Vector3.up * 0.05f,
                                Vector3.up * 0.8f, 0.05f, 0.5f, col);
                        break;
                    case MagiaRuneId.Algiz:
                        // Wir wokół stóp.
                        s_phase += (2f + 5f * k) * dt;
                        for (int n = Take(ref s_acc, 8 + 40 * k); n > 0; n--)
                        {
                            // The random full-circle offset spreads particles all around the ring.
                            // s_phase only shifts them, while the tangent velocity makes them
                            // circle.
                            float a = s_phase + UnityEngine.Random.value * Mathf.PI * 2f;
                            Vector3 off = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                            MagiaRuneFx.Glow(feet + off * (0.5f + 0.9f * k) + Vector3.up * UnityEngine.Random.Range(0.05f, 0.5f),
                                new Vector3(-off.z, 0f, off.x) * (1.5f + 2f * k) + Vector3.up * 0.5f,
                                0.06f, 0.5f, col);
                        }
                        break;
                    case MagiaRuneId.Eihwaz:
                        for (int n = Take(ref s_acc, 6 + 40 * k); n > 0; n--)
                            MagiaRuneFx.Glow(feet + Rnd2() * 0.4f + Vector3.up * UnityEngine.Random.Range(0f, 0.6f),
                                Vector3.up * (1.5f + 3f * k), 0.05f + 0.02f * k, 0.45f, col);
                        break;
                    case MagiaRuneId.Uruz:
                        // Iskry zbiegające się do stóp i kurz.
                        for (int n = Take(ref s_acc, 6 + 40 * k); n > 0; n--)
                        {
                            Vector3 d = Rnd2();
                            // Particles start on a ring of radius r and move inward at r / 0.4
                            // while rising, so they meet near the feet in 0.4, the value passed
                            // next.
                            float r = 0.9f + 1.2f * k;
                            MagiaRuneFx.Glow(feet + d * r + Vector3.up * 0.1f,
                                -d * (r / 0.4f) + Vector3.up * 2f, 0.06f + 0.04f * k, 0.4f, col);
                        }
                        for (int n = Take(ref s_acc2, 2f + 10f * k); n > 0; n--)
                            MagiaRuneFx.Dust(feet + Rnd2() * (0.6f + k), Vector3.up * 0.6f,
                                0.35f, 0.8f, new Color(0.55f, 0.5f, 0.42f, 0.2f));
                        break;
                    case MagiaRuneId.Mannaz:
                        // Puls przy głowie, szybszy i intensywniejszy w miarę ładowania.
                        s_phase += dt;
                        // s_phase works as a timer here. A ring fires every 0.5 − 0.3k seconds:
                        // 0.5 s at k 0 and 0.2 s at k 1.
                        if (s_phase > 0.5f - 0.3f * k)
                        {
                            s_phase = 0f;
                            MagiaRuneFx.Ring(p.GetHeadPoint(), 0.15f, col,
                                Mathf.RoundToInt(10 + 20 * k), 0.8f + 1.6f * k, 0.4f,
                                0.05f + 0.03f * k, false);
                        }
                        break;
                    case MagiaRuneId.Ansuz:
                        // Wir wokół tułowia.
                        s_phase += (2f + 8f * k) * dt;
                        // Particles sit 0.7 from the chest at random heights within ±0.8 and move
                        // along the tangent, faster as k grows.
                        for (int n = Take(ref s_acc, 8 + 44 * k); n > 0; n--)
                        {
                            float a = s_phase + UnityEngine.Random.value * Mathf.PI * 2f;
                            Vector3 off = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                            MagiaRuneFx.Glow(chest + off * 0.7f + Vector3.up * UnityEngine.Random.Range(-0.8f, 0.8f),
                                new Vector3(-off.z, 0f, off.x) * (2f + 4f * k),
                                0.05f + 0.03f * k, 0.35f, col);
                        }
                        break;
                    case MagiaRuneId.Raidho:
                        // Spirala wokół nóg, łuk na ziemi w kierunku patrzenia
                        // i smugi lecące w przód.
                        s_phase += (2.5f + 9f * k + 4f * extra) * dt;
                        // Ground point under the feet, lifted by 0.08. The same lift is used by
                        // the arcs and the ring.
                        Vector3 sd = MagiaRuneFx.OnGround(feet) + Vector3.up * 0.08f;
                        Vector3 look = p.GetLookDir();
                        look.y = 0f;
                        // When the look direction is nearly vertical, its flattened length is near
                        // zero, so the body's forward is used and Normalize does not act on a zero
                        // vector.
                        if (look.sqrMagnitude < 0.0001f) look = p.transform.forward;
                        look.Normalize();
                        float rise = 0.3f + 1.6f * k;
                        const int rayCount = 5;
                        for (int i = 0; i < rayCount; i++)
                        {
                            // Five evenly spaced rays, each offset by (i + 0.5)/5 of a turn. The
                            // two sets turn in opposite directions at radii 0.7 and 0.5.
                            float fr = (i + 0.5f) / rayCount;
                            float a1 = s_phase + fr * Mathf.PI * 2f;
                            float a2 = -s_phase * 0.8f + fr * Mathf.PI * 2f;
                            // Repeat wraps each height into 0..1 before scaling by rise, so points
                            // climb and then jump back to the ground in a loop.
                            float z1 = Mathf.Repeat(s_phase * 0.25f + fr, 1f) * rise;
                            float z2 = Mathf.Repeat(-s_phase * 0.2f + fr, 1f) * rise;
                            MagiaRuneFx.Glow(sd + new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1)) * 0.7f + Vector3.up * z1,
                                Vector3.zero, 0.07f + 0.04f * k, 0.16f, col);
                            MagiaRuneFx.Glow(sd + new Vector3(Mathf.Cos(a2), 0f, Mathf.Sin(a2)) * 0.5f + Vector3.up * z2,
                                Vector3.zero, 0.05f + 0.03f * k, 0.16f,
                                Color.Lerp(col, Color.white, 0.3f));
                        }
                        // The arc starts at the flattened look angle and covers a share k of the
                        // circle, so it fills toward full as the charge grows.
                        Arc(sd, 0.95f, k, Mathf.Atan2(look.z, look.x), col, 0.07f);
                        Vector3 lat = new Vector3(-look.z, 0f, look.x);
                        // Streaks appear 0.8–2 behind the player, spread sideways up to 0.9, and
                        // fly forward along look, faster as k grows.
                        for (int n = Take(ref s_acc, 4 + 46 * k); n > 0; n--)
                            MagiaRuneFx.Glow(feet - look * UnityEngine.Random.Range(0.8f, 2f)
                                + lat * UnityEngine.Random.Range(-0.9f, 0.9f)
                                + Vector3.up * UnityEngine.Random.Range(0.2f, 1.7f),
                                look * (4f + 9f * k), 0.04f + 0.03f * k, 0.3f,
                                new Color(col.r, col.g, col.b, col.a * 0.7f));
                        // Rosnący rdzeń w dłoni.
                        MagiaRuneFx.Glow(hand, Vector3.zero, 0.07f + 0.16f * k + 0.08f * extra,
                            0.08f, Color.Lerp(col, Color.white, 0.5f));
                        break;
                    case MagiaRuneId.Pertho:
                        // Trzy kule krążące wokół dłoni, łuk na ziemi i iskry
                        // wznoszące się od stóp.
                        s_phase += (2f + 10f * k + 4f * extra) * dt;
                        Vector3 red = MagiaRuneFx.OnGround(feet) + Vector3.up * 0.08f;
                        // Orbit radius around the hand grows from 0.26 to 0.34 with k.
                        float heR = 0.26f + 0.08f * k;
                        Vector3 prev = hand;
                        for (int a = 0; a < 3; a++)
                        {
                            // Each ball orbits in a vertical plane set by the horizontal direction
                            // d, with a = 0, 1 and 2 giving angles 0, π/3 and 2π/3. Speeds differ
                            // by 15% per ball and starting phases by 2.1, so the three stay out of
                            // step.
                            float degBase = a * Mathf.PI / 3f;
                            float ph = s_phase * (1f + 0.15f * a) + a * 2.1f;
                            Vector3 d = new Vector3(Mathf.Cos(degBase), 0f, Mathf.Sin(degBase));
                            // The position on a circle in the plane of d and up at angle ph,
                            // scaled to radius heR.
                            Vector3 rGc = (d * Mathf.Cos(ph) + Vector3.up * Mathf.Sin(ph)) * heR;
                            Vector3 pos = hand + rGc;
                            MagiaRuneFx.Glow(pos, Vector3.zero, 0.07f + 0.05f * k, 0.1f,
                                Color.Lerp(col, Color.white, 0.35f));
                            // The tail particle starts just inside the ball and moves opposite to
                            // the orbit's tangent, so it trails behind.
                            MagiaRuneFx.Glow(pos - rGc.normalized * 0.02f,
                                -(d * -Mathf.Sin(ph) + Vector3.up * Mathf.Cos(ph)) * 0.4f,
                                0.045f, 0.22f, col);
                            // Smuga między kolejnymi kulami.
                            if (a > 0 && UnityEngine.Random.value < 0.1f + 0.5f * k)
                                MagiaRuneFx.Smear(prev, pos, col, 14f, 0.1f, 0.03f);
                            prev = pos;
                        }
                        // The core grows with k squared, so it stays small at low charge. Example:
                        // k 0.5 adds 0.035 and k 1 adds 0.14, plus 0.08 × extra.
                        MagiaRuneFx.Glow(hand, Vector3.zero,
                            0.05f + 0.14f * k * k + 0.08f * extra, 0.08f, col);
                        // The floor arc fills with k while its start angle turns slowly, at a
                        // tenth of s_phase.
                        Arc(red, 0.9f, k, s_phase * 0.1f, col, 0.07f);
                        for (int n = Take(ref s_acc, 2f + 16f * k); n > 0; n--)
                            MagiaRuneFx.Spark(red + Rnd2() * 0.9f, Vector3.up * UnityEngine.Random.Range(1.8f, 2.6f + 1.5f * k), 0.05f, 0.6f, col);
                        break;
                    default:
                        // Any rune without its own case gets a simple cloud around the hand that
                        // grows with k.
                        for (int n = Take(ref s_acc, 8 + 40 * k); n > 0; n--)
                            MagiaRuneFx.Glow(hand + UnityEngine.Random.insideUnitSphere * 0.2f,
                                UnityEngine.Random.insideUnitSphere * (0.4f + k), 0.05f + 0.04f * k, 0.3f, col);
                        break;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaChargeFx.Tick", e); }
        }
    }
}
