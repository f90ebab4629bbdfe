/*
 * Authorization checks for the ward gun, with no game objects involved so SelfTest can run them.
 * They count a player's armed wards, apply the global limit, decide how much of a pour request is
 * accepted and why one is refused, and decide whether a rune may be engraved at a stage.
 * AcceptPour and PourRefuseWhy walk the same checks in the same order, so a refusal code names the
 * branch that zeroed the pour.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    internal static class MagiaWardGunAuthRules
    {
        internal const string WardPrefab = "guard_stone";
        /// <summary>
        /// Limits used by AcceptPour: at most PourChunkMax per request, requests closer than
        /// PourMinGap seconds are refused, and at most PourWindowMax in total across the window;
        /// the caller supplies windowUsed and sinceLast.
        /// </summary>
        internal const float PourChunkMax = 25f;
        internal const float PourMinGap = 0.15f;
        internal const float PourWindowSec = 2f;
        internal const float PourWindowMax = 25f;

        /// <summary>
        /// One ward as CountOwned sees it: creator player id, the two id parts matched against the
        /// excluded pair, and whether it carries a gun.
        /// </summary>
        internal struct WardRow
        {
            internal long Creator;
            internal long UidA;
            internal long UidB;
            internal bool HasGun;

            internal WardRow(long creator, long uidA, long uidB, bool hasGun)
            {
                Creator = creator;
                UidA = uidA;
                UidB = uidB;
                HasGun = hasGun;
            }
        }

        /// <summary>
        /// Counts rows with a gun created by pid, skipping the row whose UidA and UidB both equal
        /// the excluded pair, so a ward can be counted without itself; pid 0 or null rows give 0.
        /// With the SelfTest rows and pid 1, rows 1–3 count (row 4 has another creator, row 5 no
        /// gun), giving 3; excluding (1,1) gives 2.
        /// </summary>
        internal static int CountOwned(IList<WardRow> rows, long pid, long exclA, long exclB)
        {
            if (pid == 0L || rows == null)
                return 0;
            int n = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                if (!r.HasGun || r.Creator != pid)
                    continue;
                if (r.UidA == exclA && r.UidB == exclB)
                    continue;
                n++;
            }
            return n;
        }

        internal static bool UnderGlobalLimit(int ownedElsewhere)
        {
            return MagiaWardGunRules.UnderLimit(ownedElsewhere);
        }

        /// <summary>
        /// Accepts the smallest of asked, PourChunkMax, what is left of the window, and the free
        /// room cap − zapas, or 0 if any check fails. A negative sinceLast skips the gap check, and
        /// a negative windowUsed counts as 0. Example: asked 100, zapas 90, cap 100 gives room 10,
        /// chunk 25, window 25, so 10 is accepted; amounts at or below 0.001 count as nothing.
        /// </summary>
        internal static float AcceptPour(float asked, float zapas, float cap, float windowUsed, float sinceLast)
        {
            if (float.IsNaN(asked) || float.IsInfinity(asked) || asked <= 0f)
                return 0f;
            if (float.IsNaN(zapas) || float.IsNaN(cap) || cap <= 0f)
                return 0f;
            float room = cap - zapas;
            if (room <= 0f)
                return 0f;
            if (sinceLast >= 0f && sinceLast < PourMinGap)
                return 0f;
            float win = PourWindowMax - Math.Max(0f, windowUsed);
            if (win <= 0f)
                return 0f;
            float allow = asked;
            if (allow > PourChunkMax)
                allow = PourChunkMax;
            if (allow > win)
                allow = win;
            if (allow > room)
                allow = room;
            return allow > 0.001f ? allow : 0f;
        }

        /// <summary>624: powód odmowy wlewu — tylko gałęzie AcceptPour (testowalne).</summary>
        internal static string PourRefuseWhy(float asked, float zapas, float cap, float windowUsed, float sinceLast)
        {
            // null means accepted; otherwise the checks below repeat AcceptPour's in its order.
            // "accept_0" remains when every check passes but the clamped amount is at most 0.001,
            // e.g. a room of 0.0005.
            if (AcceptPour(asked, zapas, cap, windowUsed, sinceLast) > 0.001f)
                return null;
            if (float.IsNaN(asked) || float.IsInfinity(asked) || asked <= 0f)
                return "asked_zle";
            if (float.IsNaN(zapas) || float.IsNaN(cap) || cap <= 0f)
                return "cap_zle";
            if (cap - zapas <= 0f)
                return "pelny";
            if (sinceLast >= 0f && sinceLast < PourMinGap)
                return "za_szybko";
            if (PourWindowMax - Math.Max(0f, windowUsed) <= 0f)
                return "okno_pelne";
            return "accept_0";
        }

        /// <summary>
        /// A rune below 0 is accepted with cost 0 and no reject code. The limit applies only when
        /// the ward has no gun yet, so swapping the rune on an armed ward passes even at the limit;
        /// cost is set only on success.
        /// </summary>
        internal static bool AcceptEngrave(int rune, int stage, bool alreadyHasGun, int ownedElsewhere, out float cost, out string reject)
        {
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
                reject = "limit_2";
                return false;
            }
            cost = MagiaWardGunRules.EngraveCost(stage);
            return true;
        }

        /// <summary>
        /// Runs fixed cases and returns false with the names of failed checks joined by "; ". The
        /// cases expect UnderGlobalLimit to be true at 1 and false at 2, and engrave costs of 20
        /// for stage 2 and 30 for stage 3.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            var bad = new List<string>();
            void T(bool ok, string n) { if (!ok) bad.Add(n); }
            var rows = new List<WardRow>
            {
                new WardRow(1L, 1L, 1L, true),
                new WardRow(1L, 2L, 2L, true),
                new WardRow(1L, 3L, 3L, true),
                new WardRow(2L, 4L, 4L, true),
                new WardRow(1L, 5L, 5L, false)
            };
            T(CountOwned(rows, 1L, 0L, 0L) == 3, "globalnie 3 z Mocą");
            T(CountOwned(rows, 1L, 1L, 1L) == 2, "bez jednego = 2");
            T(!UnderGlobalLimit(CountOwned(rows, 1L, 0L, 0L)), "3 ≥ limitu");
            T(!UnderGlobalLimit(CountOwned(rows, 1L, 1L, 1L)), "2 już = limit");
            T(UnderGlobalLimit(1) && !UnderGlobalLimit(2), "UnderLimit");
            T(Math.Abs(AcceptPour(10f, 50f, 100f, 0f, 1f) - 10f) < 0.001f, "wlew OK");
            T(AcceptPour(100f, 90f, 100f, 0f, 1f) <= 10.001f, "przycięcie do room");
            T(AcceptPour(50f, 0f, 100f, 0f, 1f) <= 25.001f, "chunk max");
            T(AcceptPour(10f, 0f, 100f, 25f, 1f) == 0f, "okno pełne");
            T(AcceptPour(10f, 0f, 100f, 0f, 0.05f) == 0f, "za szybko");
            T(AcceptPour(float.NaN, 0f, 100f, 0f, 1f) == 0f && AcceptPour(-3f, 0f, 100f, 0f, 1f) == 0f, "śmieci");
            T(PourRefuseWhy(10f, 50f, 100f, 0f, 1f) == null
                && PourRefuseWhy(10f, 0f, 100f, 0f, 0.05f) == "za_szybko"
                && PourRefuseWhy(10f, 100f, 100f, 0f, 1f) == "pelny"
                && PourRefuseWhy(-1f, 0f, 100f, 0f, 1f) == "asked_zle", "624 PourRefuseWhy");
            float c;
            string r;
            T(AcceptEngrave(8, 2, false, 1, out c, out r) && Math.Abs(c - 20f) < 0.001f, "wyrycie OK");
            T(!AcceptEngrave(8, 2, false, 2, out c, out r) && r == "limit_2", "limit przy wyryciu");
            T(!AcceptEngrave(99, 1, false, 0, out c, out r) && r == "zla_runa", "zła runa");
            T(AcceptEngrave(8, 3, true, 2, out c, out r) && Math.Abs(c - 30f) < 0.001f, "zamiana przy limicie OK");
            detail = bad.Count == 0 ? "OK auth limit+wlew+wyrycie+PourRefuseWhy" : string.Join("; ", bad);
            return bad.Count == 0;
        }
    }
}
