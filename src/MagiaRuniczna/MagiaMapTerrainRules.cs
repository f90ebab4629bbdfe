/*
 * Turns per-cell map data into an RGBA map image and holds small rules for picking and checking
 * the map view. Compose walks an n-by-n grid and paints unseen cells with fog. It decodes
 * half-float heights through a cached table and passes each seen cell, with its four neighbours,
 * to Shade for a water colour or a slope-lit land colour. The other helpers format a scale label,
 * choose a map path string and test names, tints and ambient values, and a chain of self-tests
 * checks them.
 */
using System;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    internal static class MagiaMapTerrainRules
    {
        /// <summary>
        /// Heights below this are water, both for the cell itself and for the shoreline check on
        /// its neighbours; it also scales depth, so a height of 0 gives full depth.
        /// </summary>
        internal const float WaterLevel = 30f;
        internal const byte FogR = 40, FogG = 40, FogB = 44;

        static float[] s_half;
        /// <summary>
        /// Decodes an IEEE 754 half-precision bit pattern: exponent 0 gives subnormals (mantissa
        /// times 2^-24), exponent 31 gives infinity or NaN, and the rest give (1 + m/1024) *
        /// 2^(e-15), so 0x3C00 decodes to 1.0.
        /// </summary>
        internal static float HalfToFloat(ushort h)
        {
            int sign = h >> 15 & 1, exp = h >> 10 & 0x1F, man = h & 0x3FF;
            float v;
            if (exp == 0) v = man * (float)Math.Pow(2.0, -24.0);
            else if (exp == 31) v = man == 0 ? float.PositiveInfinity : float.NaN;
            else v = (float)((1.0 + man / 1024.0) * Math.Pow(2.0, exp - 15));
            return sign == 1 ? -v : v;
        }
        /// <summary>
        /// Builds all 65536 values once and caches them; s_half is assigned only after the loop, so
        /// no reader of the field sees a half-filled table.
        /// </summary>
        internal static float[] HalfTable()
        {
            float[] t = s_half;
            if (t == null)
            {
                t = new float[65536];
                for (int i = 0; i < 65536; i++) t[i] = HalfToFloat((ushort)i);
                s_half = t;
            }
            return t;
        }

        static float Clamp(float v, float lo, float hi)
        {
            return v < lo ? lo : v > hi ? hi : v;
        }

        internal static void Shade(byte br, byte bg, byte bb, byte forest, byte ashSea, float h, float hW, float hE, float hS, float hN, float pixelSize, out byte r, out byte g, out byte b)
        {
            float R, G, B;
            if (h < WaterLevel)
            {
                // At full depth d=1 the colour is R 34, G 66, B 108 before the ash blend is
                // applied.
                float d = Clamp((WaterLevel - h) / WaterLevel, 0f, 1f);
                R = 96f - 248f * 0.25f * d;
                G = 160f - 376f * 0.25f * d;
                B = 190f - 328f * 0.25f * d;
                float ash = ashSea / 255f;
                R += (70f - R) * ash;
                G += (WaterLevel - G) * ash;
                B += (28f - B) * ash;
            }
            else
            {
                // Central differences over the west/east and south/north neighbours; a
                // non-positive pixelSize falls back to a spacing of 10.
                float span = pixelSize > 0f ? pixelSize : 10f;
                float dhdx = (hE - hW) / (2f * span), dhdz = (hN - hS) / (2f * span);
                const float sunX = 0.7071f, sunZ = 0.7071f;
                // Example: hE-hW=20 with span 10 and flat north-south gives dhdx=1 and lit = 1 +
                // 0.7*0.7071 ≈ 1.49, which is clamped to 1.4.
                float lit = Clamp(1f + NativeDayAmb791R * (dhdx * sunX - dhdz * sunZ), 0.6f, 1.4f);
                float land = forest > 127 ? 0.85f : 1f;
                R = br * land * lit;
                G = bg * land * lit;
                B = bb * land * lit;
                // Land bordering water on any side is scaled by NativeDayAmb791B and shifted
                // toward blue.
                if (hW < WaterLevel || hE < WaterLevel || hS < WaterLevel || hN < WaterLevel)
                {
                    R = R * NativeDayAmb791B + 7.5f;
                    G = G * NativeDayAmb791B + 11.25f;
                    B = B * NativeDayAmb791B + 10f;
                }
            }
            // Clamping before the cast stops wrap-around, and adding 0.5 rounds to the nearest
            // value.
            r = (byte)(R < 0 ? 0 : R > 255 ? 255 : R + 0.5f);
            g = (byte)(G < 0 ? 0 : G > 255 ? 255 : G + 0.5f);
            b = (byte)(B < 0 ? 0 : B > 255 ? 255 : B + 0.5f);
        }

        /// <summary>
        /// Returns the count of seen cells, or -1 when an array is null, n is not positive or a
        /// length is wrong. Grids are row-major: outRgba, biome and the optional mask take four
        /// bytes per cell, while seen and height take one, so n=2 needs lengths 16 and 4. Mask
        /// bytes 0 and 2 become forest and ashSea, and both are 0 without a mask.
        /// </summary>
        internal static int Compose(byte[] outRgba, int n, bool[] seen, byte[] biome, byte[] mask, ushort[] height, float pixelSize, byte fogA)
        {
            if (outRgba == null || seen == null || biome == null || height == null || n <= 0) return -1;
            long N = (long)n * n;
            if ((long)outRgba.Length != N * 4 || seen.Length != N || biome.Length != N * 4 || height.Length != N || (mask != null && (long)mask.Length != N * 4)) return -1;
            int tiles = 0;
            float[] H = HalfTable();
            for (int z = 0; z < n; z++)
            {
                // The top and bottom rows use their own row in place of the missing neighbour, so
                // edge slopes see the centre height.
                int row = z * n, northRow = z > 0 ? row - n : row, southRow = z < n - 1 ? row + n : row;
                for (int x = 0; x < n; x++)
                {
                    int i = row + x, p = i * 4;
                    if (!seen[i])
                    {
                        // Unseen cells get the fog colour with the caller's alpha and are not
                        // counted.
                        outRgba[p] = FogR; outRgba[p + 1] = FogG; outRgba[p + 2] = FogB; outRgba[p + 3] = fogA;
                        continue;
                    }
                    int west = x > 0 ? i - 1 : i, east = x < n - 1 ? i + 1 : i;
                    int iN = northRow + x, iS = southRow + x;
                    float hC = H[height[i]];
                    // Unseen neighbours take the centre height, so the fog border adds no false
                    // slope or shoreline.
                    float hW = seen[west] ? H[height[west]] : hC, hE = seen[east] ? H[height[east]] : hC;
                    float hS = seen[iS] ? H[height[iS]] : hC, hN = seen[iN] ? H[height[iN]] : hC;
                    byte r, g, b;
                    Shade(biome[p], biome[p + 1], biome[p + 2], mask != null ? mask[p] : (byte)0, mask != null ? mask[p + 2] : (byte)0, hC, hW, hE, hS, hN, pixelSize, out r, out g, out b);
                    outRgba[p] = r; outRgba[p + 1] = g; outRgba[p + 2] = b; outRgba[p + 3] = 255;
                    tiles++;
                }
            }
            return tiles;
        }

        /// <summary>
        /// Values of 1000 and up become kilometres with at most one decimal, smaller values whole
        /// metres, in invariant culture: 1500 gives "1.5 km", 2000 gives "2 km" and 742.6 gives
        /// "743 m".
        /// </summary>
        internal static string ScaleText(float meters)
        {
            return meters >= 1000f ? (meters / 1000f).ToString("0.#", CultureInfo.InvariantCulture) + " km" : Math.Round(meters).ToString("0", CultureInfo.InvariantCulture) + " m";
        }

        internal const float NativeDayAmbR = 1.000f, NativeDayAmbG = 1.000f, NativeDayAmbB = 1.000f;   // bright native ambient
        /// <summary>
        /// Shade also uses the R value as its slope gain and the B value as its shoreline
        /// multiplier.
        /// </summary>
        internal const float NativeDayAmb791R = 0.7f, NativeDayAmb791G = 0.7f, NativeDayAmb791B = 0.75f;  // legacy dim
        internal const float NativeDaySunR = 1.000f, NativeDaySunG = 0.96f, NativeDaySunB = 0.88f;       // bright sun

        /// <summary>
        /// Only nativeOk decides the result; hasTerrainCompose is ignored, which SelfTest753
        /// checks.
        /// </summary>
        internal static string PreferredMapPath(bool hasTerrainCompose, bool nativeOk)
        {
            return nativeOk ? "native-mapLarge" : "mapTex+fog-fallback";
        }

        internal static bool MapPathIsVanillaLarge(string path)
        {
            return path != null && path.StartsWith("native-mapLarge", StringComparison.Ordinal);
        }

        internal static bool MapMaterialIsVanillaLarge(string matName)
        {
            // True for any non-empty name that does not contain MagiaRuniczna_MapaGry (ordinal,
            // case-sensitive).
            return !string.IsNullOrEmpty(matName) && matName.IndexOf("MagiaRuniczna_MapaGry", StringComparison.Ordinal) < 0;
        }

        internal static bool MapDrawTintIsWhite(float r, float g, float b, float a)
        {
            return r >= 0.99f && g >= 0.99f && b >= 0.99f && a >= 0.99f;
        }

        internal static bool MapAmbientIsUnlitBright(float r, float g, float b)
        {
            return r >= 0.99f && g >= 0.99f && b >= 0.99f;
        }

        /// <summary>
        /// Runs SelfTest757M2, which runs SelfTest756 and then SelfTest753, before its own ambient
        /// checks. Each test returns false with a reason in detail at its first failed check;
        /// nested tests that pass leave detail empty, and only this one sets a summary.
        /// </summary>
        internal static bool SelfTest795Brightness(out string detail)
        {
            detail = "";
            if (!SelfTest757M2(out detail)) return false;
            if (MapAmbientIsUnlitBright(NativeDayAmb791R, NativeDayAmb791G, NativeDayAmb791B))
            {
                detail = "791 ambient 0.7 must NOT count as unlit-bright";
                return false;
            }
            if (!MapAmbientIsUnlitBright(NativeDayAmbR, NativeDayAmbG, NativeDayAmbB))
            {
                detail = "NativeDayAmb must be white/unlit-bright";
                return false;
            }
            if (!MapDrawTintIsWhite(1f, 1f, 1f, 1f)) { detail = "draw tint white"; return false; }
            detail = "791-dimAmb-fail->795-whiteAmb-pass";
            return true;
        }

        internal static bool SelfTest757M2(out string detail)
        {
            detail = "";
            if (!SelfTest756(out detail)) return false;
            if (!MapDrawTintIsWhite(1f, 1f, 1f, 1f)) { detail = "tint white"; return false; }
            if (MapDrawTintIsWhite(0.3f, 0.3f, 0.3f, 1f)) { detail = "dark tint rejected"; return false; }
            return true;
        }

        internal static bool SelfTest756(out string detail)
        {
            detail = "";
            if (!SelfTest753(out detail)) return false;
            if (!MapMaterialIsVanillaLarge("gui/maplarge")) { detail = "vanilla name ok"; return false; }
            if (MapMaterialIsVanillaLarge("MagiaRuniczna_MapaGry")) { detail = "MapaGry rejected"; return false; }
            return true;
        }

        internal static bool SelfTest752(out string detail)
        {
            return SelfTest795Brightness(out detail);
        }

        internal static bool SelfTest753(out string detail)
        {
            detail = "";
            const string compose = "terrain-compose-day";
            if (PreferredMapPath(true, true) == compose) { detail = "must not prefer compose"; return false; }
            if (PreferredMapPath(true, true) != "native-mapLarge") { detail = "prefer native when ok"; return false; }
            if (PreferredMapPath(true, false) != "mapTex+fog-fallback") { detail = "fallback without native"; return false; }
            if (!MapPathIsVanillaLarge("native-mapLarge")) { detail = "native is vanilla large"; return false; }
            if (MapPathIsVanillaLarge(compose)) { detail = "compose is not vanilla"; return false; }
            if (PreferredMapPath(true, true) != PreferredMapPath(false, true)) { detail = "compose flag must not change when native ok"; return false; }
            return true;
        }
    }
}
