/*
 * Finds the nearest ring that a given player created, measuring horizontal distance from the
 * player's position. It also reports when the player stands within MinRingDistance of one of their
 * own rings and has no farther own ring. The message helpers return fixed Polish texts for the
 * no-ring, at-ring, searching and timeout cases. RingTag builds a colon-separated key from a user
 * and an id. SelfTest runs PickOwnRing and MagiaBifrostAudit923Rules.RaidhoReturnCostRule against
 * fixed coordinates and a distance-to-cost table, and it returns false with a reason at the first
 * mismatch.
 */
namespace MagiaRuniczna
{
    /// <summary>924: powrót do najbliższego własnego kręgu.</summary>
    internal static class MagiaRaidhoRing924Rules
    {
        internal const int KindRingQuery = 39;
        internal const int CodeNoRing = 14;
        /// <summary>
        /// An own ring closer than this counts as "standing at the ring" and can never be picked as
        /// the destination.
        /// </summary>
        internal const float MinRingDistance = 10f;
        internal const float QueryTimeoutSec = 6f;

        /// <summary>
        /// One candidate ring: its creator's id and position. PickOwnRing reads only X and Z, so Y
        /// has no effect on the choice.
        /// </summary>
        internal struct Cand
        {
            public long Creator;
            public float X;
            public float Y;
            public float Z;
        }

        /// <summary>Indeks najbliższego własnego kręgu; -1 brak, -2 gracz stoi przy swoim kręgu.</summary>
        internal static int PickOwnRing(Cand[] c, int n, long pid, float ox, float oz)
        {
            // A zero player id or a null array answers "no ring" at once, before any candidate is
            // looked at.
            if (pid == 0L || c == null) return -1;
            int best = -1;
            float bestDist = float.MaxValue;
            bool tooClose = false;
            // The loop is bounded by both n and the array length, so an n larger than the array is
            // tolerated, and an n of zero or less gives -1.
            for (int i = 0; i < n && i < c.Length; i++)
            {
                if (c[i].Creator != pid) continue;
                float dist = MagiaBifrostAudit922Rules.HorizMeters(ox, oz, c[i].X, c[i].Z);
                // A near ring only sets the flag and never becomes best. With own rings at 5 m and
                // 300 m the 300 m index is returned, not -2.
                if (dist < MinRingDistance) tooClose = true;
                else if (dist < bestDist) { bestDist = dist; best = i; }
            }
            // -2 is returned only when every own ring lies under 10 m; with no own ring at all the
            // result stays -1.
            if (best < 0 && tooClose) return -2;
            return best;
        }

        internal static string NoRingMessage()
        {
            return "Nie masz kręgu Bifrost — długie Q prowadzi do twojego kręgu. Nic nie pobrano.";
        }

        internal static string AtRingMessage()
        {
            return "Stoisz przy swoim kręgu Bifrost — nie ma dokąd wracać. Nic nie pobrano.";
        }

        internal static string SearchingMessage()
        {
            return "Szukam twojego kręgu Bifrost…";
        }

        internal static string TimeoutMessage()
        {
            return "Serwer nie odpowiedział — nic nie pobrano.";
        }

        internal static string RingTag(long user, long id)
        {
            // For example, user 77 and id 3 give "ring:77:3".
            return "ring:" + user + ":" + id;
        }

        internal static bool SelfTest(out string why)
        {
            why = "";
            // Pairs of distance limit and cost; the checks below expect 600 m → 1, 1200 m → 2, and
            // 9000 m capped at 5.
            const string table = "1000:1,1500:2,2000:3,2500:4,3000:5";
            var rings = new[]
            {
                new Cand { Creator = 88L, X = -380f, Y = 120f, Z = 6520f },
                new Cand { Creator = 77L, X = 813.19f, Y = 31f, Z = 4227.38f },
                new Cand { Creator = 77L, X = 2000f, Y = 40f, Z = 5000f },
            };
            float near = MagiaBifrostAudit922Rules.HorizMeters(-384.7f, 6530.44f, 813.19f, 4227.38f);
            float far = MagiaBifrostAudit922Rules.HorizMeters(-384.7f, 6530.44f, 2000f, 5000f);
            // The expected index comes from the same HorizMeters call that PickOwnRing uses, so
            // the check does not depend on hard-coded distances. Ring 0 belongs to creator 88 and
            // must be skipped.
            int expected = near <= far ? 1 : 2;
            if (PickOwnRing(rings, rings.Length, 77L, -384.7f, 6530.44f) != expected)
            {
                why = "najbliższy WŁASNY krąg (nie cudzy)";
                return false;
            }
            var single = new[] { rings[1] };
            if (PickOwnRing(single, 1, 77L, -384.7f, 6530.44f) != 0)
            {
                why = "jedyny własny krąg z Mistlands";
                return false;
            }
            if (MagiaBifrostAudit923Rules.RaidhoReturnCostRule(5, near, table, 5) != 5)
            {
                why = "Mistlands → krąg 2,6 km = 5";
                return false;
            }
            if (MagiaBifrostAudit923Rules.RaidhoReturnCostRule(5, 600f, table, 5) != 1 ||
                MagiaBifrostAudit923Rules.RaidhoReturnCostRule(5, 1200f, table, 5) != 2 ||
                MagiaBifrostAudit923Rules.RaidhoReturnCostRule(5, 9000f, table, 5) != 5)
            {
                why = "tabela ≤1000:1 … ≤3000:5, dalej max 5";
                return false;
            }
            // This point is about 4.65 m from the single ring along X and 0.23 m along Z, so it
            // lies under 10 m and must give -2.
            if (PickOwnRing(single, 1, 77L, 808.54f, 4227.15f) != -2)
            {
                why = "przy własnym kręgu: komunikat, bez opłaty";
                return false;
            }
            // A ring of another creator, or a player id of 0, must both give -1.
            if (PickOwnRing(new[] { rings[0] }, 1, 77L, 0f, 0f) != -1 ||
                PickOwnRing(rings, rings.Length, 0L, 0f, 0f) != -1)
            {
                why = "brak własnego kręgu → -1";
                return false;
            }
            why = "924: Q-long → najbliższy własny krąg (serwer), koszt z tabeli max 5, brak kręgu = nic nie pobrane";
            return true;
        }
    }
}
