/*
 * Tracks one Mannaz cast while it gathers Eitr in portions from MagiaCastFlow.Grant, then fires a
 * single scan through MannazMark.TryActivate. Hold and HoldTick gather while the left button is
 * held and nothing is committed. Begin carries that amount into a pending cast, which Tick
 * advances each frame. Tick fires at full cost, or with a reduced charge once the cast passes Max
 * seconds or goes Idle seconds without a grant. Fire sets Replay so TryActivate takes no Eitr
 * itself. Cancel(true) and AbortHold pass the gathered amount to MagiaCastFlow.Cancel. All state
 * is static and shared by every caller.
 */
using System;
using BepInEx.Logging;
using MagiaRuniczna;

namespace RuneOfMannaz
{
    /// <summary>Przepływ Eitru runy Mannaz. Stan i grant – kod synchroniczny.
    /// Pobór = kwota z grantu, skan raz po wypełnieniu kosztu.</summary>
    internal static class MannazFlow
    {
        /// <summary>
        /// Idle is the number of seconds allowed without a grant, and Max is the number of seconds
        /// since Begin. Tick treats passing either limit as the end of gathering.
        /// </summary>
        internal const float Idle = 3f, Max = 60f;
        /// <summary>
        /// True only while Fire is inside TryActivate. TryActivate reads it to skip payment and to
        /// scan around Origin.
        /// </summary>
        internal static bool Replay;
        /// <summary>
        /// The player position captured at Begin, so the scan is centred where the cast started,
        /// not where the player stands when it fires.
        /// </summary>
        internal static UnityEngine.Vector3 Origin;

        // --- stan trzymania ---
        static bool s_pend; static float s_e, s_cost, s_t, s_start, s_prog;
        static int s_level; static bool s_hold;
        internal static bool Pending { get { return s_pend; } }

        internal static int Scans, Scatters, BlockedClicks;
        internal static float LastPaid;

        // ===== trzymanie LPM =====

        /// <summary>Wejście trybu trzymania – bez pobierania.</summary>
        internal static void Hold(int level)
        {
            // A second Hold during a hold or a pending cast is ignored, so the amount already
            // gathered is not reset to zero.
            if (s_pend || s_hold) return;
            s_hold = true; s_e = 0f;
            // The cost comes from the clamped level, but s_level keeps the raw value. TryActivate
            // clamps it again.
            s_cost = RuneOfMannazPlugin.EitrCostFor(RuneOfMannazPlugin.ClampLevel(level));
            s_level = level; s_prog = UnityEngine.Time.time;
        }

        internal static void HoldTick()
        {
            if (!s_hold || !MagiaCastFlow.MannazOn) return;
            // Grant receives the current and target amounts. A return of zero leaves s_e and the
            // progress time unchanged.
            float g = MagiaCastFlow.Grant("Mannaz", s_e, s_cost);
            if (g > 0f) { s_e = CastFlowRules.Add(s_e, g); s_prog = UnityEngine.Time.time; }
            MagiaHintHud.Set("Mannaz.koszt",
                "<color=#E8C878>Mannaz  •  przepływ " + s_e.ToString("0")
                + " / " + s_cost.ToString("0") + " Y</color>", 36f);
        }

        internal static void AbortHold()
        {
            if (!s_hold) return;
            s_hold = false;
            // Anulowanie rozprasza zebrany przepływ.
            if (s_e > 0f) { MagiaCastFlow.Cancel(s_e); Scatters++; }
            s_e = 0f; s_cost = 0f;
            MagiaCastFlow.Release("Mannaz"); MagiaHintHud.Clear("Mannaz.koszt");
        }

        internal static void Begin(Player p, int level, float t)
        {
            // keep must be read before Cancel(true), which zeroes s_e. Because Cancel acts only on
            // a pending cast, held Eitr is not scattered: holding 12 of 30 Y makes Begin start at
            // 12.
            float keep = s_hold ? s_e : 0f;
            s_hold = false;
            Cancel(true);
            s_pend = true; s_e = keep;
            s_cost = RuneOfMannazPlugin.EitrCostFor(RuneOfMannazPlugin.ClampLevel(level));
            s_level = level; s_t = t; Origin = p.transform.position;
            s_start = UnityEngine.Time.time; s_prog = UnityEngine.Time.time;
        }

        internal static void Tick()
        {
            if (!s_pend) return;
            Player p = Player.m_localPlayer;
            if (!MagiaCastFlow.MannazOn || p == null || p.IsDead() || RuneCaster.GetEquippedRune(p) == null)
                { Cancel(true); return; }
            // Expiry is decided before any grant. With Idle 3, a last grant at 10.0 and the time
            // now 13.5, the cast is expired and gets no more Eitr.
            bool expire = UnityEngine.Time.time - s_start > Max
                       || UnityEngine.Time.time - s_prog > Idle;
            // Checked first, so a cast already filled during the hold fires without asking for
            // another grant.
            if (CastFlowRules.Complete(s_e, s_cost)) { Fire(p, s_t); return; }
            float g = expire ? 0f : MagiaCastFlow.Grant("Mannaz", s_e, s_cost);
            if (g > 0f) { s_e = CastFlowRules.Add(s_e, g); s_prog = UnityEngine.Time.time; }
            float t = s_t;
            if (!CastFlowRules.Complete(s_e, s_cost))
            {
                // Miękki finał przy nasyceniu < 100%.
                if (!expire)
                {
                    MagiaHintHud.Set("Mannaz.koszt",
                        "<color=#E8C878>Mannaz  •  przepływ " + s_e.ToString("0")
                        + " / " + s_cost.ToString("0") + " Y</color>", 36f);
                    return;
                }
                // If PendingFraction returns 0.4 and s_t is 1, the scan runs at charge 0.4. A
                // fraction of zero means nothing was gathered, so the cast is dropped.
                float f = CastFlowRules.PendingFraction(s_e, s_cost);
                if (f <= 0f) { Cancel(true); return; }
                t = UnityEngine.Mathf.Min(s_t, f);
            }
            Fire(p, t);
        }

        /// <summary>Wspólny finał (koszt zapełniony LUB miękki koniec):
        /// pobór = `s_e`, skan raz.</summary>
        static void Fire(Player p, float t)
        {
            // Cleared in finally, so a throwing TryActivate cannot leave later direct casts
            // treated as already paid.
            Replay = true;                       // skan nie pyta o energię
            LastPaid = s_e;                      // debug: faktycznie pobrane
            Scans++;
            try { MagiaRuniczna.MagiaRunicznaPlugin.Log?.LogInfo(
                "[Mannaz] skan (0.40.580): koszt " + s_cost.ToString("0.0")
                + " Y, pobrano raz " + s_e.ToString("0.0")
                + " Y (w tym z trzymania LPM), skanów " + Scans.ToString()
                + ", zablokowanych kliknięć " + BlockedClicks.ToString()); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("MannazFlow.Log", e); }
            try { MannazMark.TryActivate(p, s_level, t); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("MannazFlow.Tick", e); }
            finally { Replay = false; }
            // Cancel(false) resets the state without scattering, because the gathered Eitr was
            // spent by this scan.
            Cancel(false);
        }

        internal static void Cancel(bool scatter)
        {
            if (!s_pend) return;
            // Returns early unless pending and never touches s_hold, so it cannot end a hold.
            if (scatter && s_e > 0f) { MagiaCastFlow.Cancel(s_e); Scatters++; }
            s_pend = false; s_e = 0f; s_cost = 0f;
            MagiaCastFlow.Release("Mannaz");
            MagiaHintHud.Clear("Mannaz.koszt");
        }
    }
}
