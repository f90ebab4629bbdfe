/*
 * Computes material and lighting values for the Bifrost marker as pure functions: vertex tint and
 * alpha from the mesh colour channels, a fixed ring emission, and light intensity, range and glow
 * height that grow as the player approaches. ProximityGlowScale turns a distance into a 0–1 factor
 * that callers feed to GlowHeightScale, LightIntensity and LightRange. An open connection bypasses
 * distance and uses full values. SelfTest checks sample inputs against these curves and returns
 * the first failed reason in its out string.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// Bifrost look: vertex tint from COLOR_0 (dark → white albedo); metallic ring with emission;
    /// passive aurora scaled by proximity (4–8 m), full when the connection is open.
    /// </summary>
    internal static class MagiaBifrostVisualRules
    {
        /// <summary>
        /// Threshold on the Rec. 709 luminance computed in VertexTint. Colours darker than this are
        /// replaced by white, so the albedo shows untinted.
        /// </summary>
        internal const float StoneLumFloor = 0.05f;

        /// <summary>
        /// Ring reads as METAL, not matte plastic.
        /// </summary>
        internal const float RingMetallic = 0.85f;

        internal const float RingGloss = 0.62f;

        internal const float StoneMetallic = 0f;
        internal const float StoneGloss = 0.12f;

        /// <summary>
        /// Ring emission color and gain.
        /// </summary>
        internal const float RingEmitR = 1f;
        internal const float RingEmitG = 0.72f;
        internal const float RingEmitB = 0.25f;
        internal const float RingEmitGain = 0.22f;

        /// <summary>
        /// Idle values apply at proximity 0, and Open values apply when the connection is open.
        /// NearLightRange is the range reached at proximity 1. Idle intensity plus 0.33 equals
        /// NearLightIntensity at proximity 1, but LightIntensity uses the literal rather than the
        /// constant.
        /// </summary>
        internal const float IdleLightIntensity = 0.22f;
        internal const float NearLightIntensity = 0.55f;
        internal const float OpenLightIntensity = 1.2f;
        internal const float IdleLightRange = 3.5f;
        internal const float NearLightRange = 8f;
        internal const float OpenLightRange = 8f;
        internal const float GlowNearMeters = 4f;
        internal const float GlowFarMeters = 8f;
        /// <summary>Y squash/grow tied to proximity (flat at 8 m, tall at 4 m).</summary>
        internal const float GlowMinHeightScale = 0.18f;

        /// <summary>
        /// Lightness ≥ floor → keep COLOR_0 RGB; darker → white.
        /// Alpha: COLOR_0 alpha if &gt; 0, else 1; forced to 1 when COLOR_1 is absent (negative).
        /// </summary>
        internal static void VertexTint(
            float c0r, float c0g, float c0b, float c0a,
            float c1r,
            out float r, out float g, out float b, out float a)
        {
            // Example: stone colour (0.01, 0.004, 0) gives a luminance of about 0.005, below 0.05,
            // so it becomes white. Gold (0.98, 0.45, 0.07) gives about 0.535 and keeps its colour.
            float lum = 0.2126f * c0r + 0.7152f * c0g + 0.0722f * c0b;
            if (lum < StoneLumFloor)
            {
                r = 1f;
                g = 1f;
                b = 1f;
            }
            else
            {
                r = c0r;
                g = c0g;
                b = c0b;
            }

            // A COLOR_0 alpha of zero or less becomes 1. Only the red component of COLOR_1 is
            // inspected, with a negative value standing for an absent channel.
            a = c0a > 0f ? c0a : 1f;
            if (c1r < 0f)
                a = 1f;
        }

        internal static void RingEmission(out float r, out float g, out float b, out float gain)
        {
            // Red is written as 1 directly, the same value as RingEmitR.
            r = 1f;
            g = RingEmitG;
            b = RingEmitB;
            gain = RingEmitGain;
        }

        internal static bool PreferEmissionMap()
        {
            return true;
        }

        internal static float EmissionMagnitude(float r, float g, float b, float gain)
        {
            // Sum of the channels scaled by gain; for the ring values, (1 + 0.72 + 0.25) × 0.22 ≈
            // 0.43.
            return (r + g + b) * gain;
        }

        /// <summary>
        /// User policy: marker physically built → visible aurora while idle.
        /// </summary>
        internal static bool PassiveGlowActive(bool placedValid, bool bridgeOpen)
        {
            // Visibility follows placement alone, so the glow shows whether the bridge is open or
            // closed.
            return placedValid;
        }

        /// <summary>Proximity / open scale for light + Y offset.</summary>
        internal static float ProximityGlowScale(float distMeters, bool connectionOpen)
        {
            if (connectionOpen)
                return 1f;
            if (distMeters <= GlowNearMeters)
                return 1f;
            if (distMeters >= GlowFarMeters)
                return 0f;
            // Linear from 1 at 4 m to 0 at 8 m; for example, 6 m gives (8 − 6) / 4 = 0.5. The
            // early returns already bound t, so the clamps matter only if the near and far
            // constants change.
            float t = (GlowFarMeters - distMeters) / (GlowFarMeters - GlowNearMeters);
            if (t < 0f) t = 0f;
            if (t > 1f) t = 1f;
            return t;
        }

        /// <summary>World Y squash: 8 m = small, 6 m mid, 4 m tall.</summary>
        internal static float GlowHeightScale(float proximity01)
        {
            float p = proximity01;
            if (p < 0f) p = 0f;
            if (p > 1f) p = 1f;
            // Interpolates from 0.18 at proximity 0 to 1 at proximity 1, after clamping the input;
            // for example, 0.5 gives 0.59.
            return GlowMinHeightScale + (1f - GlowMinHeightScale) * p;
        }

        /// <summary>Open bridge → full intensity; otherwise idle→near by proximity.</summary>
        internal static float LightIntensity(bool bridgeOpen, float proximity01 = 1f)
        {
            if (bridgeOpen)
                return OpenLightIntensity;
            float p = proximity01;
            if (p < 0f) p = 0f;
            if (p > 1f) p = 1f;
            // Ranges from 0.22 to 0.55 over proximity. Because the default proximity is 1, callers
            // that omit it get the near value.
            return IdleLightIntensity + 0.33f * p;
        }

        internal static float LightRange(bool bridgeOpen, float proximity01 = 1f)
        {
            if (bridgeOpen)
                return OpenLightRange;
            float p = proximity01;
            if (p < 0f) p = 0f;
            if (p > 1f) p = 1f;
            // Interpolates from 3.5 m to 8 m; proximity 0.5 gives 5.75 m.
            return IdleLightRange + (NearLightRange - IdleLightRange) * p;
        }

        internal static bool SelfTest(out string why)
        {
            // Checks run in order and stop at the first failure, leaving its reason in why.
            why = "";
            float r, g, b, a;

            VertexTint(0.01f, 0.004f, 0f, 1f, 0.8f, out r, out g, out b, out a);
            if (Math.Abs(r - 1f) > 0.01f ||
                Math.Abs(g - 1f) > 0.01f ||
                Math.Abs(b - 1f) > 0.01f ||
                a < 0.99f)
            {
                why = "ciemny COLOR_0 kamienia musi dać biały tint (albedo)";
                return false;
            }

            VertexTint(0.98f, 0.45f, 0.07f, 1f, RingEmitG, out r, out g, out b, out a);
            if (r < 0.8f || g < 0.3f || b > 0.2f)
            {
                why = "złoty COLOR_0 nie może być nadpisany na biało";
                return false;
            }

            float er, eg, eb, egain;
            RingEmission(out er, out eg, out eb, out egain);
            if (EmissionMagnitude(er, eg, eb, egain) <= 0f || egain <= 0f)
            {
                why = "emisja pierścienia musi być > 0";
                return false;
            }
            if (!(RingMetallic >= 0.5f))
            {
                why = "pierścień ma być metaliczny";
                return false;
            }

            if (!PassiveGlowActive(true, false))
            {
                why = "pasywna zorza ma świecić gdy krąg stoi (most zamknięty)";
                return false;
            }
            if (PassiveGlowActive(false, true))
            {
                why = "bez valid place — bez zorzy";
                return false;
            }

            if (LightIntensity(false, 0f) <= 0f ||
                LightIntensity(true) < LightIntensity(false, 1f))
            {
                why = "światło idle > 0; open ≥ idle";
                return false;
            }
            if (!MagiaBifrostAudit919Rules.OpenLightIsModerate(LightIntensity(true), LightRange(true)))
            {
                why = "otwarte połączenie: umiarkowana poświata, bez przepalenia";
                return false;
            }
            // Distances beyond 8 m must give exactly 0 and distances within 4 m exactly 1, so the
            // early returns must stay exact rather than interpolated.
            if (ProximityGlowScale(9f, false) != 0f ||
                ProximityGlowScale(3f, false) != 1f)
            {
                why = "proximity: ≥8 m = min, ≤4 m = pełna";
                return false;
            }
            if (ProximityGlowScale(99f, true) != 1f)
            {
                why = "otwarte połączenie = pełna zorza";
                return false;
            }
            float mid = ProximityGlowScale(6f, false);
            if (mid < 0.4f || mid > 0.6f)
            {
                why = "6 m = środkowy lerp 4↔8";
                return false;
            }
            if (GlowHeightScale(0f) > RingEmitB || GlowHeightScale(0f) < 0.1f ||
                GlowHeightScale(1f) < 0.99f)
            {
                why = "min wysokość ~0,18; pełna = 1";
                return false;
            }

            why = "COLOR_0/1 tint, emisja, zorza proximity 4–8 m, open=pełna";
            return true;
        }
    }
}
