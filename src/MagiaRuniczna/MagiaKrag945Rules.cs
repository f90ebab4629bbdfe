/*
 * Pure proportion rules for the runic circle: names, feature keys and defaults, geometry
 * constants, and formulas callable without a running scene. GapAt and AssemblyTop both derive from
 * PlateY, so changing the bob or rest values moves the gap checks and the top together. GlowLevel
 * picks a 0–1 brightness, and the UV helpers map positions at DetailWorld metres per repeat.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    // Testowalne jadro proporcji (spec 2026-05-19-krag-945). Calosc czysta
    // logika (bez Unity API): krag zawisa 0.18 m nad podestem, w publicznym
    // zakresie 0.14-0.22 m.
    internal static class MagiaKrag945Rules
    {
        internal const string PrefabName = "MagiaRuniczna_KragRuniczny";
        internal const string ModelName = "KragModel";
        internal const string PedestalName = "KragPedestal";
        internal const string UndersideName = "KragSpod945";
        internal const string InlayName = "KragPodestRuny945";
        internal const string UndersideInlayName = "KragSpodRuny945";
        internal const string MistName = "KragSzczelinaMgla";
        internal const string HoverComp = "MagiaKragHover945";
        internal const string KHover = "KragUnoszenieV1";
        internal const string KIdleGlow = "KragRunyPoswiataV1";
        internal const bool HoverDefault = true;
        internal const bool IdleGlowDefault = true;
        internal const float PlateR = 0.5f;
        internal const float PlateThick = 0.125f;
        internal const float PedestalH = 0.12f;
        internal const float Gap = 0.18f;
        internal const float GapMin = 0.14f;
        internal const float GapMax = 0.22f;
        // spec v2 (2026-05-20): spoczynkowy gap 0.006 = (PlateY 0.126 - PedestalH 0.12)
        internal const float RestGap = 0.006f;
        internal const float BobAmp = 0.01f;
        internal const float BobPeriod = 5f;
        internal const float RotDegPerSec = 4f;
        internal const float IdleGlow = 0.22f;
        internal const float NearGlow = 0.30f;

        internal const float PedBaseR = 0.66f;
        internal const float PedWaistR = 0.54f;
        internal const float PedTopR = 0.56f;
        internal const float PedLipR = 0.565f;
        internal const float PedWellR = 0.36f;
        internal const float PedWellD = 0.004f;
        internal const int PedSegs = 128;
        internal const float CarveDepth = 0.0045f;
        internal const int RuneCount = 24;
        internal const float DetailWorld = 0.5f; // metry swiata na jeden wzor
        internal const float VeinStrength = 0.5f;
        internal const float MistRadius = 0.26f;

        /// <summary>
        /// The pedestal side band runs from 30% to 68% of its height, which is 0.036 to 0.0816 m.
        /// </summary>
        internal static float BandY0 { get { return PedestalH * 0.30f; } }
        internal static float BandY1 { get { return PedestalH * 0.68f; } }
        /// <summary>
        /// The lip rune ring radii are inset from PedTopR, giving 0.512 to 0.552 m.
        /// </summary>
        internal static float LipRuneR0 { get { return PedTopR - 0.048f; } }
        internal static float LipRuneR1 { get { return PedTopR - 0.008f; } }

        // Spod tarczy w chwili t (wzgledem origin kontrolera).
        internal static float PlateY(bool hover, double time, double phase)
        {
            // The resting plate sits at 0.12 + 0.006 = 0.126 m, and time and phase are ignored.
            if (!hover)
                return PedestalH + RestGap;
            // One bob cycle takes 5 s (about 1.257 rad/s). While hovering, the underside swings
            // between 0.29 and 0.31 m around 0.30 m, with phase in radians.
            double w = 2.0 * Math.PI / BobPeriod;
            return PedestalH + Gap + (float)(Math.Sin(time * w + phase) * BobAmp);
        }

        internal static float GapAt(bool hover, double time, double phase)
        {
            // Hovering gives 0.17 to 0.19 m, which is inside GapInRange; resting gives 0.006 m,
            // which GapInRange rejects.
            return PlateY(hover, time, phase) - PedestalH;
        }

        internal static float AssemblyTop(bool hover, double time, double phase)
        {
            return PlateY(hover, time, phase) + PlateThick;
        }

        // Poziom swiecenia 0-1 w chwili t.
        internal static float GlowLevel(bool near, bool working, float flash, bool idleOn)
        {
            // The working state wins outright at full brightness, before flash, proximity or idle
            // are considered.
            if (working)
                return 1f;
            float idle = idleOn ? IdleGlow : 0f;
            if (!near)
                return idle;
            // When near, the level is 0.30 plus flash, clamped to 0–1 and never below idle. For
            // example, flash -0.2 gives 0.10, so 0.22 wins when idle glow is on.
            float g = NearGlow + flash;
            if (g < 0f) g = 0f;
            if (g > 1f) g = 1f;
            return g > idle ? g : idle;
        }

        internal static bool GapInRange(float g)
        {
            // epsilon na float32
            return g >= GapMin - 0.0001f && g <= GapMax + 0.0001f;
        }

        // Rownomierne UV po cylindrze: 1 jednostka UV = DetailWorld m
        // wzdluz obwodu, v = arcLength(y) / DetailWorld.
        internal static void CylUv(float x, float y, float z, float arc, out float u, out float v)
        {
            // The angle is measured from +z toward +x and wrapped into 0–2π, and multiplying it by
            // the radius gives arc length. At r 0.56, u runs from 0 to about 7.04 and jumps back
            // at the +z seam.
            float ang = (float)Math.Atan2(x, z);
            if (ang < 0f) ang += (float)(Math.PI * 2.0);
            float r = (float)Math.Sqrt(x * x + z * z);
            u = (ang * r) / DetailWorld;
            v = arc / DetailWorld;
        }

        /// <summary>
        /// Flat top-down mapping where 1 m of x or z equals 2 UV units.
        /// </summary>
        internal static void PlanarUv(float x, float z, out float u, out float v)
        {
            u = x / DetailWorld;
            v = z / DetailWorld;
        }
    }
}
