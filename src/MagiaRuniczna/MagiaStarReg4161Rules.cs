/*
 * Pure decision rules for registering the star chunk and retrying its look, checked by SelfTest
 * against fixed cases.
 */
namespace MagiaRuniczna
{
    /// <summary>
    /// 0.41.61: rejestracja gwiezdnej rudy — najpierw zapasowy wygląd i AddPrefab, nowy wygląd
    /// dopiero po rejestracji, ponowne próby wyglądu w Tick (nie na serwerze bez grafiki).
    /// </summary>
    internal static class MagiaStarReg4161Rules
    {
        internal const float LookRetrySec = 5f;
        internal const int LookTryMax = 3;

        /// <summary>
        /// Registration counts as done exactly when the chunk prefab exists.
        /// </summary>
        internal static bool Registered(bool orePrefab) { return orePrefab; }

        internal static bool ApplyLookNow(bool registered, bool dedicated) { return registered && !dedicated; }

        internal static bool RetryLook(bool lookDone, int tries, float lastAt, float now)
        {
            if (lookDone || tries >= LookTryMax) return false;
            // The first try is allowed at once, and later tries wait LookRetrySec. With the last
            // try at 10 s, 12 s is refused and 15 s allowed. A clock that runs backwards (now <
            // lastAt) allows a retry immediately.
            return tries == 0 || now < lastAt || now - lastAt >= LookRetrySec;
        }

        /// <summary>
        /// Returns false with why naming the first rule that failed.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            why = "ok";
            if (Registered(false) || !Registered(true)) { why = "rejestracja = prefab rudy"; return false; }
            if (ApplyLookNow(false, false) || ApplyLookNow(true, true) || !ApplyLookNow(true, false)) { why = "wygląd po rejestracji, nie na serwerze"; return false; }
            if (!RetryLook(false, 0, 0f, 0f) || RetryLook(false, 1, 10f, 12f) || !RetryLook(false, 1, 10f, 15f)) { why = "ponowna próba co 5 s"; return false; }
            if (RetryLook(true, 0, 0f, 100f) || RetryLook(false, LookTryMax, 0f, 100f)) { why = "koniec prób"; return false; }
            return true;
        }
    }
}
