using System;
using System.Globalization;

namespace MagiaRuniczna
{
    // v0.42.199: nadmiar kamieni rosy na kręgu. Po nasyceniu (pula pokrywa koszt) pula
    // z włączonym keep rośnie dalej, ale jedno żądanie nie przekracza MaxAsk, a limit
    // puli (cap) obcina przyjęcie – wybór „do pełna" ma zawsze skończony koszt.
    internal static class CirclePoolOverRules
    {
        /// <summary>
        /// Caps a single request after saturation, so even with no pool limit one request asks for
        /// at most 1000.
        /// </summary>
        internal const float MaxAsk = 1000f; // mantinel przykrywania kręgów

        private static float Clean(float v)
        {
            return float.IsNaN(v) || float.IsInfinity(v) || v < 0f ? 0f : v;
        }

        // Krąg jest najedzony, gdy pula pokrywa koszt.
        internal static bool Saturated(float collected, float cost)
        {
            // A cost of 0 is never saturated, so a cost-free circle never draws beyond
            // CastFlowRules.Want.
            return Clean(cost) > 0.001f && CastFlowRules.Complete(collected, cost);
        }

        // Ile jeszcze chce pula: przed nasyceniem brakująca część kosztu, po nasyceniu
        // (tylko z keep) miejsce w puli, najwyżej MaxAsk.
        internal static float Want(float collected, float cost, bool keep, float room)
        {
            float w = CastFlowRules.Want(collected, cost);
            // Until the cost is covered, or without keep, the base want applies unchanged; the
            // room limit only starts to matter after saturation.
            if (w > 0f || !keep || !Saturated(collected, cost)) return w;
            // A NaN room or an empty one stops further draw.
            return float.IsNaN(room) || room <= 0.001f ? 0f : (room < MaxAsk ? room : MaxAsk);
        }

        internal static float Clip(float got, float room)
        {
            if (float.IsNaN(got) || got <= 0f) return 0f;
            if (float.IsNaN(room)) return 0f;
            if (got < room) return got;
            return room > 0f ? room : 0f;
        }

        // Napis pod paskiem: do nasycenia „zebrane / koszt jednostka", po nasyceniu sama
        // pula + „(max)", gdy pula dobiła do limitu; bez keep i bez kosztu – null.
        internal static string Text(float collected, float cost, bool keep, float room, string unit)
        {
            // The progress text is shown only with keep, a non-zero pool and a non-zero cost;
            // otherwise the method falls through to the pool text or null.
            if (keep && !Saturated(collected, cost) && Clean(collected) > 0.001f && Clean(cost) > 0.001f)
                return Clean(collected).ToString("0", CultureInfo.InvariantCulture) + " / "
                    + Clean(cost).ToString("0", CultureInfo.InvariantCulture) + " " + unit;
            if (!keep || !Saturated(collected, cost)) return null;
            string line = "pula " + Clean(collected).ToString("0", CultureInfo.InvariantCulture)
                + " " + unit;
            return room <= 0.001f ? line + " (max)" : line;
        }

        // Miejsce w puli do limitu cap; bez limitu – float.MaxValue.
        internal static float Room(float cap, float collected)
        {
            if (float.IsNaN(cap)) return 0f;
            // An infinite cap, or float.MaxValue, means no limit.
            if (float.IsInfinity(cap) || cap >= float.MaxValue) return float.MaxValue;
            float room = cap - Clean(collected);
            return room > 0f ? room : 0f;
        }

        // Dopisek „max", gdy najedzona pula z keep nie ma już miejsca.
        internal static string CapNote(float collected, float cost, bool keep, float room)
        {
            return !keep || !Saturated(collected, cost) || room > 0.001f ? "" : "  •  max";
        }

        // Jedno dopisanie oferty do puli: tyle, ile chce pula, po nasyceniu obcięte do miejsca.
        internal static float Step(float collected, float cost, bool keep, float cap, float offer)
        {
            float room = Room(cap, collected);
            float want = Want(collected, cost, keep, room);
            float give = offer < want ? offer : want;
            // Written as !(give > 0f) so that a NaN offer also leaves the pool unchanged.
            if (!(give > 0f)) return Clean(collected);
            // The room limit applies only once the pool is already saturated before this step. The
            // step that reaches saturation can overshoot: from 50 at cost 60, an offer of 10 is
            // capped to the missing 10, with no overshoot here.
            if (Saturated(collected, cost)) give = Clip(give, room);
            return Clean(collected) + give;
        }

        internal static bool SelfTest(out string detail)
        {
            string err = null;
            if (Want(10f, 50f, true, float.MaxValue) != 40f) err = "przed nasyceniem brakująca część kosztu";
            else if (Want(50f, 50f, false, float.MaxValue) != 0f) err = "bez klucza po nasyceniu stop (dawne)";
            else if (Want(50f, 50f, true, float.MaxValue) != MaxAsk) err = "po nasyceniu dalej (bez limitu)";
            else if (Want(390f, 50f, true, 10f) != 10f || Want(400f, 50f, true, 0f) != 0f)
                err = "limit puli";
            else if (Want(0f, 0f, true, float.MaxValue) != 0f) err = "koszt 0 bez poboru";
            else if (Clip(15f, 10f) != 10f || Clip(5f, float.MaxValue) != 5f
                    || Clip(float.NaN, 5f) != 0f)
                err = "Clip";
            else if (Text(10f, 50f, true, float.MaxValue, "Y") != "10 / 50 Y"
                    || Text(0f, 50f, true, float.MaxValue, "Y") != null
                    || Text(10f, 50f, false, float.MaxValue, "Y") != null
                    || Text(80f, 50f, true, float.MaxValue, "Y") != "pula 80 Y"
                    || Text(400f, 50f, true, 0f, "Y") != "pula 400 Y (max)"
                    || Text(80f, 50f, false, 1f, "Y") != null) err = "napis";
            else if (Room(100f, 30f) != 70f || Room(100f, 130f) != 0f
                    || Room(float.MaxValue, 5f) != float.MaxValue
                    || Room(float.NaN, 1f) != 0f) err = "Room";
            else if (CapNote(100f, 40f, true, 0f) != "  •  max"
                    || CapNote(100f, 40f, true, 5f) != "" || CapNote(10f, 40f, true, 0f) != ""
                    || CapNote(100f, 40f, false, 0f) != "") err = "CapNote";
            else
            {
                string f;
                if (!ResizeOk(out f)) err = "zmiana rozmiaru: " + f;
            }
            detail = err ?? "ok";
            return err == null;
        }

        // Pełna sekwencja zmiany rozmiaru kręgu: nasycenie z przelewem, powiększenie,
        // zmniejszenie z przelewem i twardy limit puli.
        internal static bool ResizeOk(out string detail)
        {
            const float costSmall = 60f, costBig = 200f, extra = 10f;
            float pool = 0f;
            for (int i = 0; i < 8; i++)          // do pełnego rozmiaru z pustej puli
            {
                pool = Step(pool, costSmall, true, float.MaxValue, extra);
            }
            // Eight offers of 10 at cost 60: six reach 60, then two more spill over with keep,
            // giving 80.
            if (Math.Abs(pool - 80f) > 0.001f)
            {
                detail = "nasycenie i przelew 80 (było " + pool + ")"; return false;
            }
            // The cost grows to 200 while the pool stays at 80, so the bar shows 0.4 and the pool
            // goes back to the progress text.
            if (Math.Abs(CastFlowRules.Progress(pool, costBig) - 0.4f) > 0.001f || Text(pool, costBig, true, float.MaxValue, "Y") != "80 / 200 Y")
            {
                detail = "powiększenie: pasek/napis"; return false;
            }
            // Twelve offers stop exactly at 200, because before saturation only the missing part
            // is taken.
            for (int j = 0; j < 12; j++) pool = Step(pool, costBig, true, float.MaxValue, extra);
            if (Math.Abs(pool - costBig) > 0.001f)
            {
                detail = "powiększenie: dopełnienie do 200 bez przelewu ponad (było " + pool + ")"; return false;
            }
            pool = Step(pool, costBig, true, float.MaxValue, extra);
            if (Math.Abs(pool - 210f) > 0.001f)
            {
                detail = "przelew po ponownym nasyceniu"; return false;
            }
            if (!Saturated(pool, costSmall) || Text(pool, costSmall, true, float.MaxValue, "Y") != "pula 210 Y")
            {
                detail = "zmniejszenie: napis puli"; return false;
            }
            pool = Step(pool, costSmall, true, float.MaxValue, extra);
            if (Math.Abs(pool - 220f) > 0.001f)
            {
                detail = "zmniejszenie: przelew"; return false;
            }
            // With a cap of 230, a pool of 220 takes one offer of 10 and then stops; CapNote then
            // reports max.
            for (int j = 0; j < 5; j++) pool = Step(pool, costSmall, true, 230f, extra);
            if (Math.Abs(pool - 230f) > 0.001f || CapNote(pool, costSmall, true, Room(230f, pool)) != "  •  max")
            {
                detail = "limit puli (było " + pool + ")"; return false;
            }
            // When the cost rises above the pool, the missing part (300 − 230 = 70) is asked for
            // even though the pool cap has no room left.
            if (Want(pool, 300f, true, Room(230f, pool)) != 70f)
            {
                detail = "powiększenie ponad limit"; return false;
            }
            if (Step(60f, 60f, false, float.MaxValue, extra) != 60f)
            {
                detail = "bez keep stop"; return false;
            }
            detail = "ok";
            return true;
        }
    }
}
