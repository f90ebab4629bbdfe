/*
 * Works out how much mana one pour adds to a circle's pool and what label the UI shows for it.
 * Before the cost is covered, the amount comes from CastFlowRules.Want. Once the cost is saturated
 * and keep is set, pouring goes on into the pool. Each request is then capped at MaxAsk and at the
 * room left below the pool limit. Step chains Room, Want and Clip into a single pour and returns
 * the new collected total, and Text and CapNote describe the same state. SelfTest and ResizeOk
 * trace these rules with fixed numbers, including a circle whose cost changes while its pool
 * stays.
 */
using System;
using System.Globalization;

namespace MagiaRuniczna
{
    /// <summary>
    /// Pula kręgu po nasyceniu. Wlewa się grupy Y w miarę czucia, bez blokady klawisza
    /// dopóki gracz nie puści. Z limitem płynie tylko to, co się zmieści.
    /// </summary>
    internal static class CirclePoolOverRules
    {
        /// <summary>
        /// Upper bound on one request after saturation. With no pool limit (room float.MaxValue),
        /// Want still asks for at most 1000 per step.
        /// </summary>
        internal const float MaxAsk = 1000f;

        /// <summary>
        /// Turns NaN, infinities and negatives into 0, so the sums, comparisons and formatted
        /// numbers below never carry a bad value.
        /// </summary>
        static float Clean(float v) { return (float.IsNaN(v) || float.IsInfinity(v) || v < 0f) ? 0f : v; }

        /// <summary>Nasycony: koszt dodatni i zebrany w całości.</summary>
        internal static bool Saturated(float collected, float cost)
        {
            // The 0.001 threshold stops a zero, negative or NaN cost from ever counting as
            // saturated. Want(0, 0, ...) therefore never reaches the overflow branch.
            return Clean(cost) > 0.001f && CastFlowRules.Complete(collected, cost);
        }

        /// <summary>Przed nasyceniem brakująca część kosztu, po nasyceniu (z kluczem) tyle, ile się zmieści.</summary>
        internal static float Want(float collected, float cost, bool keep, float room)
        {
            float w = CastFlowRules.Want(collected, cost);
            // A positive shortfall always wins and ignores room. Overflow pouring happens only
            // when nothing is missing, keep is set and the cost is saturated.
            if (w > 0f || !keep || !Saturated(collected, cost)) return w;
            // NaN or near-zero room asks for nothing, which is how a pool at its limit stops
            // taking mana.
            if (float.IsNaN(room) || room <= 0.001f) return 0f;
            // For example, room 10 gives 10, and unlimited room (float.MaxValue) gives MaxAsk,
            // 1000.
            return room < MaxAsk ? room : MaxAsk;
        }

        /// <summary>Przycina dolewkę do wolnego miejsca w puli.</summary>
        internal static float Clip(float got, float room)
        {
            // A NaN or non-positive amount yields 0.
            if (float.IsNaN(got) || got <= 0f) return 0f;
            // NaN room yields 0, so an unreadable limit blocks the pour rather than letting it
            // through.
            if (float.IsNaN(room)) return 0f;
            if (got < room) return got;
            // For example, Clip(15, 10) gives 10. A negative room gives 0, not a negative take.
            return room > 0f ? room : 0f;
        }

        /// <summary>"zebrane / potrzeba", "pula zebrane" po nasyceniu (z "(max)" przy pełnej), inaczej nic.</summary>
        internal static string Text(float collected, float cost, bool keep, float room, string unit)
        {
            // Shows progress such as "10 / 50 Y" only while keep is set, the cost is not yet met
            // and both values are above 0.001. With 0 collected this branch is skipped, and the
            // next check returns null.
            if (keep && !Saturated(collected, cost) && Clean(collected) > 0.001f && Clean(cost) > 0.001f)
                return Clean(collected).ToString("0", CultureInfo.InvariantCulture) + " / "
                       + Clean(cost).ToString("0", CultureInfo.InvariantCulture) + " " + unit;
            // Without keep, or before saturation, there is no label (null), not an empty string.
            if (!keep || !Saturated(collected, cost)) return null;
            string text = "pula " + Clean(collected).ToString("0", CultureInfo.InvariantCulture) + " " + unit;
            // Room at or below 0.001 means the pool limit is reached, so " (max)" is appended, for
            // example "pula 400 Y (max)".
            return room <= 0.001f ? text + " (max)" : text;
        }

        /// <summary>Wolne miejsce do limitu puli; brak limitu to float.MaxValue.</summary>
        internal static float Room(float cap, float collected)
        {
            // A NaN limit gives no room, so Want and Clip stop pouring.
            if (float.IsNaN(cap)) return 0f;
            // An infinite limit, or one at float.MaxValue, returns the float.MaxValue sentinel
            // that Want and Clip treat as unlimited.
            if (float.IsInfinity(cap) || cap >= float.MaxValue) return float.MaxValue;
            float r = cap - Clean(collected);
            // An overfilled pool gives 0, not negative room: a limit of 100 with 130 collected
            // gives 0.
            return r > 0f ? r : 0f;
        }

        /// <summary>Dopisek przy pełnej puli po nasyceniu.</summary>
        internal static string CapNote(float collected, float cost, bool keep, float room)
        {
            // Returns the note only when keep, saturation and a full pool all hold. Otherwise it
            // returns an empty string, not null, so the result can be concatenated directly.
            return (!keep || !Saturated(collected, cost) || room > 0.001f) ? "" : "  •  max";
        }

        /// <summary>Jedna dolewka: bierze mniejsze z oferty i potrzeby, po nasyceniu tylko to, co się zmieści.</summary>
        internal static float Step(float collected, float cost, bool keep, float cap, float offer)
        {
            float room = Room(cap, collected);
            float want = Want(collected, cost, keep, room);
            // Takes the smaller of what is offered and what Want allows.
            float take = offer < want ? offer : want;
            // The negated test also catches a NaN offer. Such a pour leaves the cleaned total
            // unchanged.
            if (!(take > 0f)) return Clean(collected);
            // Only a saturated pool is clipped to room. Before saturation, Want has already
            // bounded the take by the missing part of the cost.
            if (Saturated(collected, cost)) take = Clip(take, room);
            return Clean(collected) + take;
        }

        /// <summary>
        /// The else-if chain stops at the first failing check and stores its label in detail;
        /// success leaves "ok".
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            string fail = null;
            if (Want(10f, 50f, true, float.MaxValue) != 40f) fail = "przed nasyceniem brakująca część kosztu";
            else if (Want(50f, 50f, false, float.MaxValue) != 0f) fail = "bez klucza po nasyceniu stop (dawne)";
            else if (Want(50f, 50f, true, float.MaxValue) != MaxAsk) fail = "po nasyceniu dalej (bez limitu)";
            else if (Want(390f, 50f, true, 10f) != 10f || Want(400f, 50f, true, 0f) != 0f) fail = "limit puli";
            else if (Want(0f, 0f, true, float.MaxValue) != 0f) fail = "koszt 0 bez poboru";
            else if (Clip(15f, 10f) != 10f || Clip(5f, float.MaxValue) != 5f || Clip(float.NaN, 5f) != 0f) fail = "Clip";
            else if (Text(10f, 50f, true, float.MaxValue, "Y") != "10 / 50 Y" || Text(0f, 50f, true, float.MaxValue, "Y") != null ||
                     Text(10f, 50f, false, float.MaxValue, "Y") != null || Text(80f, 50f, true, float.MaxValue, "Y") != "pula 80 Y" ||
                     Text(400f, 50f, true, 0f, "Y") != "pula 400 Y (max)" || Text(80f, 50f, false, 1f, "Y") != null) fail = "napis";
            else if (Room(100f, 30f) != 70f || Room(100f, 130f) != 0f || Room(float.MaxValue, 5f) != float.MaxValue || Room(float.NaN, 1f) != 0f) fail = "Room";
            else if (CapNote(100f, 40f, true, 0f) != "  •  max" || CapNote(100f, 40f, true, 5f) != "" ||
                     CapNote(10f, 40f, true, 0f) != "" || CapNote(100f, 40f, false, 0f) != "") fail = "CapNote";
            else
            {
                // The cost-change scenario runs only after every single-function check above has
                // passed.
                string detail2; if (!ResizeOk(out detail2)) fail = "zmiana rozmiaru: " + detail2;
            }
            detail = fail ?? "ok";
            return fail == null;
        }

        /// <summary>Zmiana kosztu kręgu przy tej samej puli: powiększenie, zmniejszenie i limit.</summary>
        internal static bool ResizeOk(out string detail)
        {
            // powiększenie: misa 60, płynie po 10 Y -> nasycenie i przelew
            float pool = 0f;
            // Eight pours of 10 into a cost-60 circle with keep and no limit. The check below
            // expects 80, so pouring goes 20 past the point where the cost is met.
            for (int i = 0; i < 8; i++)
            {
                pool = Step(pool, 60f, true, float.MaxValue, 10f);
            }
            if (Math.Abs(pool - 80f) > 0.001f) { detail = "nasycenie i przelew 80 (było " + pool + ")"; return false; }
            // The same pool against a raised cost of 200 is no longer saturated. The progress bar
            // should read 0.4 (80/200), and the label should show "80 / 200 Y".
            if (Math.Abs(CastFlowRules.Progress(pool, 200f) - 0.4f) > 0.001f || Text(pool, 200f, true, float.MaxValue, "Y") != "80 / 200 Y")
            { detail = "powiększenie: pasek/napis"; return false; }
            // Twelve more pours of 10 add exactly 120, so the pool should land on 200 without
            // running past it.
            for (int i = 0; i < 12; i++) pool = Step(pool, 200f, true, float.MaxValue, 10f);
            if (Math.Abs(pool - 200f) > 0.001f) { detail = "powiększenie: dopełnienie do 200 bez przelewu ponad (było " + pool + ")"; return false; }
            // At 200 the pool is saturated again, so one more pour overflows to 210.
            pool = Step(pool, 200f, true, float.MaxValue, 10f);
            if (Math.Abs(pool - 210f) > 0.001f) { detail = "przelew po ponownym nasyceniu"; return false; }
            // With the cost dropped to 60, pool 210 is saturated and the label switches to the
            // pool form.
            if (!Saturated(pool, 60f) || Text(pool, 60f, true, float.MaxValue, "Y") != "pula 210 Y") { detail = "zmniejszenie: napis puli"; return false; }
            pool = Step(pool, 60f, true, float.MaxValue, 10f);
            if (Math.Abs(pool - 220f) > 0.001f) { detail = "zmniejszenie: przelew"; return false; }
            // With a limit of 230 starting from 220, the first step adds 10 and the other four add
            // nothing, because Room returns 0.
            for (int i = 0; i < 5; i++) pool = Step(pool, 60f, true, 230f, 10f);
            if (Math.Abs(pool - 230f) > 0.001f || CapNote(pool, 60f, true, Room(230f, pool)) != "  •  max")
            { detail = "limit puli (było " + pool + ")"; return false; }
            // Raising the cost to 300 at the limit should ask for the 70 still missing. The
            // shortfall branch returns before room is consulted.
            if (Want(pool, 300f, true, Room(230f, pool)) != 70f) { detail = "powiększenie ponad limit"; return false; }
            // Without keep, a pool that exactly covers its cost takes nothing more.
            if (Step(60f, 60f, false, float.MaxValue, 10f) != 60f) { detail = "bez keep stop"; return false; }
            detail = "ok";
            return true;
        }
    }
}
