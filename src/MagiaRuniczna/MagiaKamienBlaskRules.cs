using System;

namespace MagiaRuniczna
{
    /// <summary>Runy na kamieniu: z daleka ciemne, z 2 m — blask pełny z pulsującymi żyłami.</summary>
    internal static class MagiaKamienBlaskRules
    {
        internal const float Daleko = 10f, Blisko = 2f;
        internal const float ZylyDaleko = 0.12f, ZylyBlisko = 1.3f;       // moc żył = bazowa x to
        internal const float ZylyPuls = 0.22f, ZylyPulsHz = 0.45f;

        /// <summary>Blask runy od odległości: 0 z daleka, 1 z bliska.</summary>
        internal static float Blask(float d)
        {
            // NaN and anything at or beyond 10 m give no glow; without the NaN check it would fall
            // through to the interpolation.
            if (float.IsNaN(d) || d >= Daleko) return 0f;
            if (d <= Blisko) return 1f;
            float t = (Daleko - d) / (Daleko - Blisko);
            // Smoothstep between 10 m and 2 m; for example d = 6 gives t = 0.5 and glow 0.5.
            return t * t * (3f - 2f * t);
        }

        /// <summary>Siła żył runy: ciemne z daleka, rozbłyskują z bliska i pulsują powoli.</summary>
        internal static float Zyly(float d, float czas)
        {
            float b = Blask(d);
            // Veins range from 0.12 far to 1.3 near; the pulse swings ±22% and scales with glow,
            // so it stops far away.
            return (ZylyDaleko + (ZylyBlisko - ZylyDaleko) * b) *
                   (1f + ZylyPuls * b * (float)Math.Sin(czas * ZylyPulsHz * 2.0 * Math.PI));
        }

        internal static bool SelfTest(out string why)
        {
            bool ok = Math.Abs(Zyly(Daleko + 20f, 1.3f) - ZylyDaleko) < 0.0001f && // z daleka ciemne
                      Zyly(1f, 0f) > 1.2f &&                                    // z bliska jasne
                      Zyly(1f, 0.55f) > Zyly(1f, 1.65f) &&                      // z bliska puls żyw
                      Blask(Daleko + 10f) == 0f && Blask(1f) == 1f && Blask(6f) > 0.3f && Blask(6f) < 0.7f &&
                      Blask(4f) > Blask(8f);                                    // blask rosnie ku kamieniowi
            why = ok ? "runy kamienia: blask rośnie z 10 m do 2 m; żyły ciemne z daleka, z bliska jasne i pulsują"
                     : "zły blask run";
            return ok;
        }
    }
}
