/*
 * Rule functions for the ward gun that need no game objects, each group with a self-test returning
 * a pass flag and a text of failed checks. The auth rules count a player's guns, clamp how much
 * one request may pour into a gun's reserve, name why a pour was refused, and validate engraving a
 * rune along with its stage cost. The heat rules derive per-shot heat from a gun's cooldown and
 * simulate firing until overheat. They also build an audit table comparing each gun's Heat value
 * in MagiaWardGunRules with the derived one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MagiaRuniczna
{
    internal static class MagiaWardGunAuthRules
    {
        /// <summary>
        /// One placed ward: creator player ID, a two-part unique ID, and whether it carries a gun.
        /// </summary>
        internal struct WardRow
        {
            internal long Creator;
            internal long UidA;
            internal long UidB;
            internal bool HasGun;
            internal WardRow(long creator, long uidA, long uidB, bool hasGun)
            {
                this.Creator = creator;
                this.UidA = uidA;
                this.UidB = uidB;
                this.HasGun = hasGun;
            }
        }

        internal const string WardPrefab = "guard_stone";
        /// <summary>
        /// Caps used by AcceptPour: PourChunkMax per request, PourMinGap seconds between requests,
        /// and PourWindowMax for the windowUsed total passed in by the caller.
        /// </summary>
        internal const float PourChunkMax = 25f;
        internal const float PourMinGap = 0.15f;
        internal const float PourWindowSec = 2f;
        internal const float PourWindowMax = 25f;

        /// <summary>
        /// Counts rows that have a gun and were created by pid, skipping any row whose IDs equal
        /// (exclA, exclB); pid 0 or a null list gives 0. In the self-test, player 1 has three gun
        /// rows (the gunless row is ignored), and excluding (1,1) leaves 2.
        /// </summary>
        internal static int CountOwned(IList<WardRow> rows, long pid, long exclA, long exclB)
        {
            if (pid == 0L || rows == null)
            {
                return 0;
            }
            int n = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                WardRow r = rows[i];
                if (!r.HasGun)
                {
                    continue;
                }
                if (r.Creator != pid)
                {
                    continue;
                }
                if (r.UidA == exclA && r.UidB == exclB)
                {
                    continue;
                }
                n++;
            }

            return n;
        }

        /// <summary>
        /// Delegates to MagiaWardGunRules.UnderLimit; the self-test expects 4 to pass and 5 to
        /// fail.
        /// </summary>
        internal static bool UnderGlobalLimit(int ownedElsewhere)
        {
            return MagiaWardGunRules.UnderLimit(ownedElsewhere);
        }

        /// <summary>
        /// Returns the amount accepted, or 0 to refuse. A bad asked value, NaN reserve or cap, or a
        /// full reserve all refuse; a negative sinceLast skips the gap check. The grant is the
        /// smallest of asked, the chunk cap, the window remainder and the free room. Example: asked
        /// 100, reserve 90 and cap 100 give room 10, so 10; asked 50 into an empty cap of 100 gives
        /// 25.
        /// </summary>
        internal static float AcceptPour(float asked, float zapas, float cap, float windowUsed, float sinceLast)
        {
            if (float.IsNaN(asked) || float.IsInfinity(asked) || asked <= 0f)
            {
                return 0f;
            }
            if (float.IsNaN(zapas) || float.IsNaN(cap) || cap <= 0f)
            {
                return 0f;
            }

            float room = cap - zapas;
            if (room <= 0f)
            {
                return 0f;
            }
            if (sinceLast >= 0f && sinceLast < PourMinGap)
            {
                return 0f;
            }

            float winLeft = PourWindowMax - Math.Max(0f, windowUsed);
            if (winLeft <= 0f)
            {
                return 0f;
            }

            float take = asked;
            if (take > PourChunkMax)
            {
                take = PourChunkMax;
            }
            if (take > winLeft)
            {
                take = winLeft;
            }
            if (take > room)
            {
                take = room;
            }
            // Amounts at or below 0.001 count as a refusal, which PourRefuseWhy reports as
            // "accept_0".
            if (take <= 0.001f)
            {
                return 0f;
            }
            return take;
        }

        // 0.40.624: powód odmowy wlewu dla logów (null = ok).
        internal static string PourRefuseWhy(float asked, float zapas, float cap, float windowUsed, float sinceLast)
        {
            // Repeats AcceptPour's checks in the same order, so the reason returned is the first
            // one that fails. "accept_0" covers input that passes every check but still comes out
            // as nothing, such as a room of 0.0005.
            if (AcceptPour(asked, zapas, cap, windowUsed, sinceLast) > 0.001f)
            {
                return null;
            }
            if (float.IsNaN(asked) || float.IsInfinity(asked) || asked <= 0f)
            {
                return "asked_zle";
            }
            if (float.IsNaN(zapas) || float.IsNaN(cap) || cap <= 0f)
            {
                return "cap_zle";
            }
            if (cap - zapas <= 0f)
            {
                return "pelny";
            }
            if (sinceLast >= 0f && sinceLast < PourMinGap)
            {
                return "za_szybko";
            }
            if (PourWindowMax - Math.Max(0f, windowUsed) <= 0f)
            {
                return "okno_pelne";
            }
            return "accept_0";
        }

        // Wyrycie: cena wg etapu; limit globalny 5 (nowa runa).
        internal static bool AcceptEngrave(int rune, int stage, bool alreadyHasGun, int ownedElsewhere,
                                           out float cost, out string reject)
        {
            // A rune below 0 is accepted with zero cost and no reason, while an unknown rune or a
            // stage outside 1–3 is rejected. The global limit applies only when the ward has no
            // gun yet, so swapping the rune on an existing gun is allowed at the limit. Per the
            // self-test, stage 2 costs 20 and stage 3 costs 30.
            cost = 0f;
            reject = null;
            if (rune < 0)
            {
                reject = null;
                return true;
            }
            if (MagiaWardGunRules.Find(rune) == null)
            {
                reject = "zla_runa";
                return false;
            }
            if (stage < 1 || stage > 3)
            {
                reject = "zly_etap";
                return false;
            }
            if (!alreadyHasGun && !UnderGlobalLimit(ownedElsewhere))
            {
                reject = "limit_5";
                return false;
            }
            cost = MagiaWardGunRules.EngraveCost(stage);
            return true;
        }

        /// <summary>
        /// Each check t adds its label to bad when it fails; detail is either a fixed OK summary or
        /// the failed labels joined by "; ".
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            List<string> bad = new List<string>();
            Action<bool, string> t = delegate(bool ok, string n) { if (!ok) bad.Add(n); };
            // Player 1 has four rows but only three carry a gun; player 2's row shows that other
            // creators are ignored.
            List<WardRow> d = new List<WardRow>
            {
                new WardRow(1L, 1L, 1L, true),
                new WardRow(1L, 2L, 2L, true),
                new WardRow(1L, 3L, 3L, true),
                new WardRow(2L, 4L, 4L, true),
                new WardRow(1L, 5L, 5L, false),
            };
            t(CountOwned(d, 1L, 0L, 0L) == 3, "globalnie 3 z Mocą");
            t(CountOwned(d, 1L, 1L, 1L) == 2, "bez jednego = 2");
            t(UnderGlobalLimit(CountOwned(d, 1L, 0L, 0L)), "3 < limitu 5");
            t(UnderGlobalLimit(CountOwned(d, 1L, 1L, 1L)), "2 < limitu 5");
            t(UnderGlobalLimit(4) && !UnderGlobalLimit(5), "UnderLimit 5");

            t(Math.Abs(AcceptPour(10f, 50f, 100f, 0f, 1f) - 10f) < 0.001f, "wlew OK");
            t(AcceptPour(100f, 90f, 100f, 0f, 1f) <= 10.001f, "przycięcie do room");
            t(AcceptPour(50f, 0f, 100f, 0f, 1f) <= 25.001f, "chunk max");
            t(AcceptPour(10f, 0f, 100f, 25f, 1f) == 0f, "okno pełne");
            t(AcceptPour(10f, 0f, 100f, 0f, 0.05f) == 0f, "za szybko");
            t(AcceptPour(float.NaN, 0f, 100f, 0f, 1f) == 0f && AcceptPour(-3f, 0f, 100f, 0f, 1f) == 0f, "śmieci");
            t(PourRefuseWhy(10f, 50f, 100f, 0f, 1f) == null
              && PourRefuseWhy(10f, 0f, 100f, 0f, 0.05f) == "za_szybko"
              && PourRefuseWhy(10f, 100f, 100f, 0f, 1f) == "pelny"
              && PourRefuseWhy(-1f, 0f, 100f, 0f, 1f) == "asked_zle", "624 PourRefuseWhy");

            float cost;
            string why;
            t(AcceptEngrave(8, 2, false, 1, out cost, out why) && Math.Abs(cost - 20f) < 0.001f, "wyrycie OK");
            t(!AcceptEngrave(8, 2, false, 5, out cost, out why) && why == "limit_5", "limit przy wyryciu");
            t(!AcceptEngrave(99, 1, false, 0, out cost, out why) && why == "zla_runa", "zła runa");
            t(AcceptEngrave(8, 3, true, 2, out cost, out why) && Math.Abs(cost - 30f) < 0.001f, "zamiana przy limicie OK");

            detail = bad.Count == 0
                ? "OK auth limit+wlew+wyrycie+PourRefuseWhy"
                : string.Join("; ", bad);
            return bad.Count == 0;
        }
    }

    /// <summary>0.40.610: Moc Strażnika — przegrzewanie (teoria, bez Unity). Wzór: HeatPerShot = (HeatMax + 32 × Cooldown) / TargetShots.</summary>
    internal static class MagiaWardGunHeatRules
    {
        /// <summary>
        /// PerShot is built around overheating on this many consecutive shots; the self-test
        /// accepts 2–6 per gun.
        /// </summary>
        internal const float TargetShots = 5f;

        internal const float HeatMax = 100f;
        internal const float CoolPerSec = 8f;

        /// <summary>
        /// Cooldown is floored at 0.1. Example: cooldown 3 gives (100 + 96) / 5 = 39.2 heat per
        /// shot.
        /// </summary>
        internal static float PerShot(float cooldown)
        {
            float cd = cooldown < 0.1f ? 0.1f : cooldown;
            return (HeatMax + 32f * cd) / TargetShots;
        }

        /// <summary>
        /// Fires shots one cooldown apart, adding heatPerShot and then cooling 8 per second of
        /// cooldown, until heat reaches 100 within a tiny tolerance. seconds is (shots − 1) ×
        /// cooldown. Both outputs are 0 for "never": bad input, cooling that cancels each shot, or
        /// 500 shots without overheat. Trace for 39.2 at cooldown 3: 24 cools per gap, heat after
        /// cooling goes 15.2, 30.4, 45.6, 60.8, and the fifth shot reaches 100, giving 5 shots in
        /// 12 s.
        /// </summary>
        internal static void SimOverheat(float heatPerShot, float cooldown, out int shots, out float seconds)
        {
            shots = 0;
            seconds = 0f;
            if (heatPerShot <= 0f || cooldown < 0f)
            {
                return;
            }
            float h = 0f;
            for (int i = 0; i < 500; i++)
            {
                h += heatPerShot;
                shots++;
                if (h >= 99.9999f)
                {
                    seconds = (shots - 1) * cooldown;
                    return;
                }
                h -= CoolPerSec * cooldown;
                if (h < 0f)
                {
                    h = 0f;
                }
                // From the fourth shot on, if one gap cools at least a shot's heat and heat is
                // back at zero, the cycle repeats forever, so the loop stops early with "never".
                if (h + heatPerShot < HeatMax && heatPerShot <= CoolPerSec * cooldown + 0.0001f && i > 2 && h < 0.001f)
                {
                    shots = 0;
                    seconds = 0f;
                    return;
                }
            }
            shots = 0;
            seconds = 0f;
        }

        /// <summary>
        /// One line per non-support gun. after=false uses each gun's own Heat and after=true the
        /// PerShot value; invariant culture keeps '.' as the decimal separator, and "nigdy" marks
        /// guns that never overheat.
        /// </summary>
        internal static string AuditTable(bool after)
        {
            StringBuilder sb = new StringBuilder();
            CultureInfo inv = CultureInfo.InvariantCulture;
            sb.Append(after ? "PO 0.40.610\n" : "PRZED 0.40.610\n");
            sb.Append("runa | heat | CD | strzały do OH | czas do OH | odnowienie\n");
            using (var e = ((IEnumerable<MagiaWardGunRules.Gun>)MagiaWardGunRules.Guns).GetEnumerator())
            {
                while (e.MoveNext())
                {
                    var g = e.Current;
                    if (g.Support)
                    {
                        continue;
                    }
                    float heat = after ? PerShot(g.Cooldown) : g.Heat;
                    int shots;
                    float seconds;
                    SimOverheat(heat, g.Cooldown, out shots, out seconds);
                    string shs = shots <= 0 ? "nigdy" : shots.ToString(inv);
                    string sts = shots <= 0 ? "nigdy" : seconds.ToString("0.0", inv) + " s";
                    // The last column repeats the cooldown, labeled in seconds.
                    sb.Append(g.Name).Append(" | ")
                        .Append(heat.ToString("0.#", inv)).Append(" | ")
                        .Append(g.Cooldown.ToString("0.#", inv)).Append(" | ")
                        .Append(shs).Append(" | ")
                        .Append(sts).Append(" | ")
                        .Append(g.Cooldown.ToString("0.#", inv)).Append(" s\n");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Collects failed checks like the auth self-test; on success, detail carries the
        /// after-table flattened onto one line.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            List<string> bad = new List<string>();
            Action<bool, string> t = delegate(bool ok, string n)
            {
                if (!ok)
                {
                    bad.Add(n);
                }
            };

            int shots;
            float seconds;
            SimOverheat(PerShot(3f), 3f, out shots, out seconds);
            t(shots == 5 && Math.Abs(seconds - 12f) < 0.05f,
              "Kenaz: 5 strzałów / 12 s (jest " + shots + " / " + seconds.ToString("0.#") + ")");

            foreach (var g in MagiaWardGunRules.Guns)
            {
                if (g.Support)
                {
                    continue;
                }
                int s;
                float sec;
                SimOverheat(PerShot(g.Cooldown), g.Cooldown, out s, out sec);
                t(s >= 2 && s <= 6, g.Name + " strzały 2–6 (jest " + s + ")");
                t(sec >= 4f && sec <= 36f, g.Name + " czas 4–36 s (jest " + sec.ToString("0.#") + ")");
            }

            int s15, s25;
            float t15, t25;
            // Old values: heat 15 at cooldown 2 is fully cooled by 16 per gap, so it never
            // overheats. Heat 25 at cooldown 3 gains only 1 per shot net, needing 76 shots in
            // exact arithmetic.
            SimOverheat(15f, 2f, out s15, out t15);
            t(s15 == 0, "PRZED: Isaz Heat=15 nigdy nie przegrzewa");
            SimOverheat(25f, 3f, out s25, out t25);
            t(s25 > 20, "PRZED: Kenaz Heat=25 przegrzewa dopiero po wielu strzałach (" + s25 + ", " + t25.ToString("0") + " s)");

            detail = bad.Count == 0 ? "OK " + AuditTable(true).Replace("\n", " | ") : string.Join("; ", bad);
            return bad.Count == 0;
        }
    }
}
