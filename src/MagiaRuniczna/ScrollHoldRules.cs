/*
 * Rules for reading a scroll by holding a button. They clamp the hold time to 0..10 s, turn
 * elapsed time into progress, and decide whether reading goes on, completes or is interrupted.
 * They also supply the start and stop messages and size the collider of a scroll lying on the
 * ground. HandUntil and HandVisible set how long another client keeps showing the scroll in hand.
 * SelfTest559 runs fixed cases through all of these and reports each failure.
 */
using System;

namespace MagiaRuniczna
{
    // 0.40.559: zwój z przytrzymaniem czytania
    internal static class ScrollHoldRules
    {
        internal const float DefaultHold = 5f, MinHold = 0f, MaxHold = 10f;
        internal const float WorldLength = 0.35f, HandLength = 0.3f;
        /// <summary>
        /// Verdict's tolerances: moving more than 0.35 or losing more than 0.5 health interrupts
        /// reading, and a release of up to 0.12 s is forgiven.
        /// </summary>
        internal const float MoveTolerance = 0.35f, HitTolerance = 0.5f;
        internal const float GraceRelease = 0.12f;
        internal const int Materials = 5;
        // collider leżącego pudła: nieco dłuższy niż model (końce wystają), grubość zawsze > 0
        internal const float ColliderPad = 1.05f, MinThickness = 0.05f;
        // kilka sekund zapasu, żeby rozłączenie nie zostawiło modelu na stałe
        internal const float HandSlackSeconds = 2f;
        // pochylenie modelu w dłoni
        internal const float HandPitch = 10f, HandRoll = -12f;
        // 0.40.560: broń z prawej ręki chowana na czas czytania
        internal const bool HideWeapon = true;

        // pole ZDO niesie ważność w czasie, a nie tylko id
        internal static long HandUntil(long nowMs, float holdSeconds)
            => nowMs + (long)((Clamp(holdSeconds) + HandSlackSeconds) * 1000f);

        internal static bool HandVisible(int id, long untilMs, long nowMs, bool dead)
        {
            // Hidden when there is no scroll, the player is dead, or the time has passed.
            if (id <= 0 || dead || untilMs <= nowMs) return false;
            // The longest valid window is MaxHold 10 s plus 2 s of slack, or 12 s, so an expiry
            // more than 13 s ahead is rejected rather than shown indefinitely. A 5 s hold gives a
            // 7 s window.
            return untilMs - nowMs <= 13000L;
        }

        internal static float Clamp(float hold)
        {
            // NaN and negatives become 0, and anything above 10 s becomes 10.
            if (float.IsNaN(hold) || hold < 0f) return 0f;
            return hold > MaxHold ? MaxHold : hold;
        }

        /// <summary>
        /// A hold under 0.05 s, the same threshold as MinThickness, counts as instant.
        /// </summary>
        internal static bool Instant(float hold) => Clamp(hold) < MinThickness;

        internal static float Progress(float elapsed, float hold)
        {
            hold = Clamp(hold);
            // A near-zero hold completes at once and avoids dividing by zero; otherwise, for
            // example, 0.75 s of a 1.5 s hold gives 0.5.
            if (hold < MinThickness) return 1f;
            float v = elapsed / hold;
            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }

        // puszczenie przycisku ma tolerancję
        internal static Stop Verdict(float elapsed, float hold, float releasedFor,
            float moved, float healthDrop, bool itemThere)
        {
            // The order of checks sets priority: a missing scroll beats a hit, a hit beats
            // movement, movement beats release, and every interruption beats completion, so a hit
            // at the finish still reports Hit.
            if (!itemThere) return Stop.Gone;
            if (healthDrop > HitTolerance) return Stop.Hit;
            if (moved > MoveTolerance) return Stop.Moved;
            // A negative releasedFor, used when the button is not tracked, never counts as a
            // release.
            if (releasedFor > GraceRelease) return Stop.Released;
            if (Progress(elapsed, hold) >= 1f) return Stop.Done;
            return Stop.None;
        }

        internal static string StartText(string name, float hold)
            => "Czytasz " + name + " – trzymaj " +
               Clamp(hold).ToString("0.0").Replace('.', ',') +
               " s. Puść, ruszysz się albo oberwiesz = przerwane, zwój zostaje.";

        internal static string StopText(Stop s)
        {
            // None and Done have no interruption message and return null.
            switch (s)
            {
                case Stop.Released: return "Puszczone – zwój nieprzeczytany, zostaje w plecaku.";
                case Stop.Moved: return "Ruszyłeś się – zwój nieprzeczytany, zostaje w plecaku.";
                case Stop.Hit: return "Oberwałeś – czytanie przerwane, zwój zostaje w plecaku.";
                case Stop.Gone: return "Zwój zniknął z plecaka – czytanie przerwane.";
                default: return null;
            }
        }

        /// <summary>
        /// The factor that makes a model of modelLength measure length: 1 scaled to 0.35 gives
        /// 0.35. A model length of 1e-6 or less gives 1.
        /// </summary>
        internal static float Scale(float modelLength, float length)
            => modelLength > 1e-6f ? length / modelLength : 1f;

        // collider leżącego pudła w lokalnym x
        internal static void LyingBox(float lenM, float thickA, float thickB,
            out float sx, out float sy, out float sz)
        {
            // Example: length 0.35 with thicknesses 0.07 and 0.072 gives x 0.3675 and y = z =
            // 0.0756; thin inputs are floored at 0.05.
            sx = lenM * ColliderPad;
            float th = thickA > thickB ? thickA : thickB;
            sy = th * ColliderPad; if (sy < MinThickness) sy = MinThickness;
            sz = sy;
        }

        /// <summary>
        /// None means reading goes on; Done means the hold completed.
        /// </summary>
        internal enum Stop { None, Released, Moved, Hit, Gone, Done }

        internal static bool SelfTest559(out string detail)
        {
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            bool ok = true;
            // Each failed check clears ok and appends its label, and every check still runs after
            // a failure.
            void C(bool r, string m) { if (!r) { ok = false; b.Append("FAIL ").Append(m).Append("; "); } }

            C(Instant(0f) && !Instant(1.5f) && Clamp(99f) == 10f && Clamp(-1f) == 0f, "zakres przytrzymania");

            C(Progress(0.75f, 1.5f) == 0.5f && Progress(2f, 1.5f) == 1f && Progress(0f, 0f) == 1f, "postęp");

            // werdykty
            C(Verdict(0.5f, 1.5f, 0f, 0f, 0f, true) == Stop.None, "trwa");
            C(Verdict(1.6f, 1.5f, 0f, 0f, 0f, true) == Stop.Done, "koniec");
            C(Verdict(0.5f, 1.5f, 0.2f, 0f, 0f, true) == Stop.Released
              && Verdict(0.5f, 1.5f, MinThickness, 0f, 0f, true) == Stop.None, "puszczenie z tolerancją");
            C(Verdict(0.5f, 1.5f, -1f, 0f, 0f, true) == Stop.None, "pad: bez śledzenia przycisku");
            C(Verdict(0.5f, 1.5f, 0f, 0.5f, 0f, true) == Stop.Moved
              && Verdict(0.5f, 1.5f, 0f, 0.2f, 0f, true) == Stop.None, "ruch");
            C(Verdict(1.6f, 1.5f, 0f, 0f, 3f, true) == Stop.Hit, "cios ważniejszy niż koniec");
            C(Verdict(1.6f, 1.5f, 0f, 0f, 0f, false) == Stop.Gone, "zwój zniknął");

            // teksty
            C(StopText(Stop.Moved).Contains("zostaje") && StopText(Stop.Done) == null
              && StartText("Zwój", 1.5f).Contains("1,5 s"), "teksty");

            // collider i skala
            float sx, sy, sz;
            LyingBox(0.35f, 0.07f, 0.072f, out sx, out sy, out sz);
            C(sx > 0.35f && sy >= 0.072f && sy == sz, "collider leżącego zwoju");
            float cx, cz;
            LyingBox(0.35f, 0.01f, 0.01f, out cx, out sy, out cz);
            C(sy == MinThickness, "collider min. grubość");
            C(Math.Abs(Scale(1f, 0.35f) - 0.35f) < 1e-6f, "skala 0,35 m");
            // A 5 s hold plus 2 s of slack puts the expiry 7000 ms after now.
            long now = 1000000L, until = HandUntil(now, 5f);
            C(until == now + 7000L && HandVisible(3, until, now + 4000L, false), "0.40.560: zwój w dłoni widoczny w trakcie");
            C(!HandVisible(0, until, now, false) && !HandVisible(3, until, until + 1L, false)
              && !HandVisible(3, until, now, true), "0.40.560: znika po wyzerowaniu, po czasie (rozłączenie) i po śmierci");
            C(!HandVisible(3, now + 3600000L, now, false), "0.40.560: zepsuty/za odległy czas „do” nie trzyma modelu na zawsze");
            // detail carries the list of failures, or a success line when every check passed.
            detail = ok ? "zwój: przytrzymanie, przerwania, collider, skala OK" : b.ToString();
            return ok;
        }
    }
}
