/*
 * Pure helpers for mote timing along the link: a speed derived from the link rate and a looping
 * position in [0, 1). SelfTest checks both against fixed cases.
 */
using System;

namespace MagiaRuniczna
{
    internal sealed class MagiaOdynLinkStream955Rules
    {
        // Prób 955 Pakiet 2/3: progi prędkości iskier i rozłożenia wzdłuż smugi Odyna, czyste funkcje.
        internal float MoteSpeed(float rate)
        {
            if (float.IsNaN(rate) || rate <= 0f) { return 0.35f; }
            // Speed rises linearly from 0.35 near rate 0 to 1.0 at rate 12.5 and is capped after
            // that. For example, rate 6 gives 0.35 + 0.65·0.48 ≈ 0.66.
            float f = Math.Min(1f, rate / 12.5f);
            return 0.35f + 0.65f * f;
        }

        // Pozycja iskry na smudze: bieg mod 1 o stałym rozstawie i fazie startowej.
        internal float MoteU(float t, float speed, int i, int n)
        {
            float v = t * speed + (n > 0 ? i / (float)n : 0f);
            // Keeps only the fractional part, including for negative v. For example, t 0.25, speed
            // 1, i 3 and n 6 give 0.25 + 0.5 = 0.75.
            return v - (float)Math.Floor(v);
        }

        internal bool SelfTest()
        {
            bool ok = Math.Abs(MoteSpeed(0f) - 0.35f) < 0.0001f
                && Math.Abs(MoteSpeed(12.5f) - 1f) < 0.0001f
                && Math.Abs(MoteSpeed(50f) - 1f) < 0.0001f
                && MoteSpeed(6f) > 0.35f && MoteSpeed(6f) < 1f;
            for (int i = 0; i < 7; i++)
            {
                float u = MoteU(123.4f, 0.8f, i, 7);
                ok &= u >= 0f && u < 1f;
            }
            ok &= Math.Abs(MoteU(0f, 1f, 3, 6) - 0.5f) < 0.0001f
                && Math.Abs(MoteU(0.25f, 1f, 3, 6) - 0.75f) < 0.0001f;
            return ok;
        }
    }
}
