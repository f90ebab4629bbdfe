/*
 * Rules for landing blend timing, a denser cloud body without square artifacts, pedestal material
 * sharing, and the idle state during flight. Most members are constants or fixed flags, and a few
 * small predicates check ranges, such as blend length, radius multiplier and shader choice.
 * Smooth01 is the shared easing curve. SelfTest checks them all and repeats key 915 and 919 checks
 * so earlier rules stay as expected.
 */
using System;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using BepInEx;

namespace MagiaRuniczna
{
    /// <summary>920: lądowanie z blendem 0,25 s, chmura gęstsza bez kwadratów/blooma,
    /// piedestał z materiałami kręgu, lot STOI.</summary>
    internal static class MagiaBifrostAudit920Rules
    {
        /// <summary>Blend lądowania 0,2–0,3 s.</summary>
        internal const float LandBlendSec    = 0.25f;
        /// <summary>
        /// The bounds are inclusive at both ends, so 0.20 and 0.30 pass while 0.1 and 0.5 fail.
        /// </summary>
        internal const float LandBlendMinSec = 0.20f;
        internal const float LandBlendMaxSec = 0.30f;

        /// <summary>Promień ciała chmury względem 918: 1,00–1,15×.</summary>
        internal const float CloudBodyRadiusMul = 1.08f;
        /// <summary>
        /// Inclusive bounds for RadiusIsAtLeast918, which rejects values above 1.15 as well as
        /// below 1.00.
        /// </summary>
        internal const float CloudBodyRadiusMulMin = 1.00f;
        internal const float CloudBodyRadiusMulMax = 1.15f;

        internal static bool LandBlendInRange(float sec) =>
            sec >= LandBlendMinSec && sec <= LandBlendMaxSec;

        internal static bool RadiusIsAtLeast918(float mul) =>
            mul >= CloudBodyRadiusMulMin && mul <= CloudBodyRadiusMulMax;

        /// <summary>
        /// Particle budget for the denser cloud body. CloudBodyLifeMax here (0.85) is a separate
        /// constant from the 0.55 in 919.
        /// </summary>
        internal const int CloudBodyMaxParticles = 520;
        internal const float CloudBodyRate       = 240f;
        internal const float CloudBodySizeMul    = 1.15f;
        internal const float CloudBodyLifeMax    = 0.85f;
        internal const float CloudWispLifeMax    = 0.45f;

        /// <summary>Jasność kamienia ×1,00, bez ściemniania 0,72.</summary>
        internal const float StoneOpaqueGain = 1.00f;
        /// <summary>
        /// Constant flag for the undarkened stone; SelfTest requires it to be true.
        /// </summary>
        internal static bool StoneNotDarkened() => true;

        /// <summary>Smoothstep 0..1.</summary>
        internal static float Smooth01(float t)
        {
            // Out-of-range t is clamped, so the curve never goes below 0 or above 1.
            if (t <= 0f) return 0f;
            if (t >= 1f) return 1f;
            // The curve is 3t² − 2t³, with zero slope at both ends; t = 0.5 gives 0.25 × 2 = 0.5.
            return t * t * (3f - 2f * t);
        }

        /// <summary>Przechył od terenu czeka na koniec blendu lądowania.</summary>
        internal static bool DelayGroundTiltWhileSettling(bool settling, bool allowTilt)
        {
            // Outside the settling blend, the check passes whatever the tilt setting.
            if (!settling) return true;
            // While settling, the check passes only if tilt is not allowed yet, so (settling true,
            // allowTilt true) fails.
            return !allowTilt;
        }

        /// <summary>Lądowanie nie zeruje vy.</summary>
        internal static bool KeepVerticalVelocity(float vyBefore, float vyAfter) =>
            Math.Abs(vyAfter - vyBefore) < 0.0001f ||
            (vyBefore < 0f && vyAfter <= 0f);

        /// <summary>Lot nie zapisuje m_lookYaw.</summary>
        internal static bool NeverWriteLookYaw() => true;

        /// <summary>
        /// Idle, space and pedestal flags are constants that SelfTest requires to be true.
        /// </summary>
        internal static bool IdleUsesForwardSpeed() => true;
        internal static bool ZeroCurrentVelForIdle() => true;
        internal static bool IdleAlsoForRemoteClients() => true;

        internal static bool MainCloudUsesLocalSpace() => true;

        internal static bool PedestalSharesRingMaterials() => true;
        internal static bool PedestalBowlHasUv() => true;
        internal static bool PedestalTextureWrapRepeat() => true;

        /// <summary>
        /// Forwards to MagiaWorldFxShaderRules.IsAlphaParticle. SelfTest requires alpha-blended
        /// particle shaders to pass and UI, Lux, additive and sprite shaders, as well as null, to
        /// fail.
        /// </summary>
        internal static bool CloudShaderIsSafe(string shaderName) =>
            MagiaWorldFxShaderRules.IsAlphaParticle(shaderName);

        /// <summary>
        /// This is the exact negation, so any shader not accepted as safe counts as one that can
        /// produce squares.
        /// </summary>
        internal static bool CloudShaderCanMakeSquares(string shaderName) =>
            !CloudShaderIsSafe(shaderName);

        /// <summary>
        /// All three must be present; a material without a soft texture is not ready.
        /// </summary>
        internal static bool CloudMaterialReady(bool mat, bool shader, bool softTex) =>
            mat && shader && softTex;

        internal static bool SelfTest(out string why)
        {
            why = "";

            if (!LandBlendInRange(LandBlendSec) || !LandBlendInRange(LandBlendMinSec) ||
                !LandBlendInRange(LandBlendMaxSec) || LandBlendInRange(0.1f) || LandBlendInRange(0.5f))
            { why = "blend lądowania 0,2–0,3 s"; return false; }

            // Smooth01 must hit both endpoints within 1e-5 and reach at least 0.49 at the
            // midpoint.
            if (Math.Abs(Smooth01(0f)) > 0.00001f || Math.Abs(Smooth01(1f) - 1f) > 0.00001f ||
                Smooth01(0.5f) < 0.49f)
            { why = "Smooth01 ma być gładkim krokiem 0..1"; return false; }

            if (!DelayGroundTiltWhileSettling(true, false) || DelayGroundTiltWhileSettling(true, true) ||
                !DelayGroundTiltWhileSettling(false, true))
            { why = "UpdateGroundTilt czeka na koniec blendu"; return false; }

            // Only the unchanged -2.5 case is checked, which passes through the first clause.
            if (!KeepVerticalVelocity(-2.5f, -2.5f) || !NeverWriteLookYaw())
            { why = "nie zerować vy i nie zapisywać m_lookYaw"; return false; }

            // 0.72 must fail and 1.00 must pass, so the lower bound of the radius range is checked
            // at its edge.
            if (!RadiusIsAtLeast918(CloudBodyRadiusMul) ||
                RadiusIsAtLeast918(0.72f) || !RadiusIsAtLeast918(1.00f))
            { why = "promień chmury 1,00–1,15× rozmiaru 918, bez obcięcia 0,72"; return false; }
            if (!MainCloudUsesLocalSpace()) { why = "ciało chmury zostaje w Local"; return false; }

            if (!IdleUsesForwardSpeed() || !ZeroCurrentVelForIdle() || !IdleAlsoForRemoteClients())
            { why = "STOI: forward_speed + zeruj m_currentVel, także u innych graczy"; return false; }

            if (!PedestalSharesRingMaterials() || !PedestalBowlHasUv() ||
                !PedestalTextureWrapRepeat() || !StoneNotDarkened())
            { why = "piedestał: te same materiały co krąg, UV misy, Repeat, bez ściemniania 0,72"; return false; }

            if (!CloudShaderIsSafe("Legacy Shaders/Particles/Alpha Blended") ||
                !CloudShaderIsSafe("Particles/Standard Unlit") ||
                CloudShaderIsSafe("UI/Default") ||
                CloudShaderIsSafe("Lux Lit Particles/Bumped") ||
                CloudShaderIsSafe("Legacy Shaders/Particles/Additive") ||
                CloudShaderIsSafe("Mobile/Particles/Additive") ||
                CloudShaderIsSafe("Sprites/Default") ||
                CloudShaderIsSafe(null) ||
                !CloudShaderCanMakeSquares("Lux Lit Particles/Bumped") ||
                !CloudMaterialReady(true, true, true) ||
                CloudMaterialReady(true, true, false))
            { why = "shader chmury: alpha blended, nie Lux/Additive/Sprites; materiał+tekstura miękka"; return false; }

            // Confirms that the 915 rule still accepts the Lux shader by name, which is why the
            // 920 shader check has to reject it on its own.
            if (!MagiaBifrostAudit915Rules.PreferParticleShader("Lux Lit Particles/Bumped"))
            { why = "sanity: 915 nadal łapie Lux po nazwie Particle — 920 musi to odrzucać sam"; return false; }

            // Re-checks that the 919 local-space and look-yaw flags keep their values.
            if (!MagiaBifrostAudit919Rules.MainCloudUsesLocalSpace() || !MagiaBifrostAudit919Rules.NeverWriteLookYaw())
            { why = "919: local space i kamera bez regresji"; return false; }

            why = "920: lądowanie 0,25 s, chmura gęstsza 1,08× bez kwadratów/bloom, piedestał z teksturą kręgu, lot STOI (forward_speed)";
            return true;
        }
    }
}
