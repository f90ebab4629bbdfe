namespace MagiaRuniczna
{
    /// <summary>
    /// 4162: bezpieczniki gwiezdnego metalu — dławienie dziennika próby (0,25 s) i szukanie
    /// światła słupa najwyżej trzy razy, nie częściej niż co 5 s.
    /// </summary>
    internal static class MagiaStarRetry4162Rules
    {
        internal const float LogInterval = 0.25f;
        internal const int GlowTryMax = 3;
        internal const float GlowRetrySec = 5f;

        internal static bool ShouldLog(float last, float now, float interval)
        {
            if (float.IsNaN(now)) return false;
            // A last stamp in the future (clock restart) counts as long ago.
            return float.IsNaN(last) || now < last || now - last >= interval;
        }

        /// <summary>Czy szukać światła słupa; <paramref name="logGiveUp"/> = właśnie zabrakło prób.</summary>
        internal static bool ShouldSearchGlow(bool have, int tries, float lastAt, float now, out bool logGiveUp)
        {
            logGiveUp = false;
            if (have) return false;
            if (tries >= GlowTryMax) { logGiveUp = tries == GlowTryMax; return false; }
            return tries == 0 || ShouldLog(lastAt, now, GlowRetrySec);
        }

        internal static bool SelfTest(out string why)
        {
            why = "ok";
            if (!ShouldLog(0f, 0.25f, LogInterval) || ShouldLog(0f, 0.2f, LogInterval) || !ShouldLog(5f, 1f, LogInterval))
            { why = "dławienie 0,25 s"; return false; }
            bool lg;
            if (!ShouldSearchGlow(false, 0, -999f, 0f, out lg) || lg) { why = "pierwsze szukanie"; return false; }
            if (ShouldSearchGlow(false, 1, 10f, 12f, out lg) || !ShouldSearchGlow(false, 1, 10f, 15f, out lg)) { why = "odstęp 5 s"; return false; }
            if (ShouldSearchGlow(false, GlowTryMax, 0f, 100f, out lg) || !lg) { why = "koniec po 3 próbach"; return false; }
            if (ShouldSearchGlow(true, 0, 0f, 100f, out lg)) { why = "jest światło"; return false; }
            return true;
        }
    }
}
