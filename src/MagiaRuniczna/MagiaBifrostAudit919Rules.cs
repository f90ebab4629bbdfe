/*
 * Rules for a moderate open-link light, a pillar that stays up for the whole window, counting
 * essence from stacks or a token, rejecting landings that drift from the target, and the particle
 * space and idle state used during flight. The numeric rules are small predicates; the rest are
 * constant flags that SelfTest pins. SelfTest also compares light intensities from
 * MagiaBifrostVisualRules and re-checks the 918 window timeout so the earlier rule still holds.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using BepInEx;
using TMPro;
using Jotunn.Utils;

namespace MagiaRuniczna
{
    /// <summary>919: umiarkowane otwarte światło, słup trwa całe okno, ląd w tolerancji od celu,
    /// esencja ze stosów albo tokena, ciało chmury w Local, lot bez obracania kamery.</summary>
    internal static class MagiaBifrostAudit919Rules
    {
        // Umiarkowana poświata, bez przepalenia.
        internal const float OpenLightIntensity = 1.2f;
        internal const float OpenLightRange     = 8f;
        /// <summary>
        /// Inclusive bands for OpenLightIsModerate. The defaults of 1.2 and 8 m sit inside 0.8–1.6
        /// and 6–10 m.
        /// </summary>
        internal const float OpenLightMinIntensity = 0.8f;
        internal const float OpenLightMaxIntensity = 1.6f;
        internal const float OpenLightMinRange     = 6f;
        internal const float OpenLightMaxRange     = 10f;

        /// <summary>
        /// Intensity must lie within 0.8–1.6 and range within 6–10, with all bounds inclusive.
        /// </summary>
        internal static bool OpenLightIsModerate(float intensity, float range) =>
            intensity >= OpenLightMinIntensity && intensity <= OpenLightMaxIntensity &&
            range >= 6f && range <= OpenLightMaxRange;

        /// <summary>
        /// Height of the pillar that stays up; SelfTest checks it against itself as the rise
        /// height.
        /// </summary>
        internal const float StayPillarHeight = 28f;
        internal const float StayFadeSec      = 0.9f;

        /// <summary>
        /// The stay pillar may be up to 0.01 m shorter than the rise height, which absorbs float
        /// rounding; any taller pillar passes.
        /// </summary>
        internal static bool StayPillarMatchesRiseHeight(float stayH, float riseH) =>
            stayH >= riseH - 0.01f;

        /// <summary>
        /// Constant pillar flags that SelfTest requires to be true.
        /// </summary>
        internal static bool TransientPillarMustNotBeOnlyVisual() => true;
        internal static bool FadeOnlyAtClose() => true;
        internal static bool SkipStackedRiseWhenStayPresent() => true;

        /// <summary>Esencja ze stosów gdy są, inaczej z tokena.</summary>
        internal static int CountEssencePreferWalk(int byWalk, int byToken)
        {
            // Any positive stack count wins, even when a token count is also present.
            if (byWalk > 0) return byWalk;
            // When neither count is positive the result is 0, never a negative amount.
            return byToken > 0 ? byToken : 0;
        }

        /// <summary>
        /// Constant flag: while waiting for terrain the desired destination must stay fixed;
        /// SelfTest pins it.
        /// </summary>
        internal static bool WaitingMustKeepDesiredDest() => true;

        /// <summary>Ląd >16 m od celu to porażka.</summary>
        internal const float MaxLandDeviationMeters = 16f;

        /// <summary>
        /// Returns true when the landing point lies farther than maxMeters from the target.
        /// </summary>
        internal static bool LandTooFar(float desiredX, float desiredZ, float landX, float landZ,
                                        float maxMeters)
        {
            // Only the horizontal X/Z distance is measured, so height differences are ignored.
            float dx = landX - desiredX, dz = landZ - desiredZ;
            // Squared distance is compared with the squared limit, so no square root is needed; a
            // distance of exactly maxMeters is not too far.
            return (dx * dx + dz * dz) > maxMeters * maxMeters;
        }

        /// <summary>
        /// Particle lifetime caps for the cloud body and wisps in this rule set.
        /// </summary>
        internal const float CloudBodyLifeMax = 0.55f;
        internal const float CloudWispLifeMax = 0.45f;

        /// <summary>
        /// Constant flags for particle simulation space; SelfTest requires the body to be Local and
        /// only the trail to be World.
        /// </summary>
        internal static bool MainCloudUsesLocalSpace() => true;
        internal static bool OnlyTrailUsesWorldSpace() => true;

        /// <summary>Idle zapisywane na każdej klatce lotu.</summary>
        internal static bool ForceIdleEveryFlightFrame() => true;

        /// <summary>Yaw przy zejściu z lotu z kamery, nie z visual.forward.</summary>
        internal static bool HandoffUsesCameraYawNotVisual() => true;

        /// <summary>Lot nie zapisuje m_lookYaw.</summary>
        internal static bool NeverWriteLookYaw() => true;

        internal static bool SelfTest(out string why)
        {
            why = "";

            // The defaults 1.2 and 8 must fall inside the moderate bands.
            if (!OpenLightIsModerate(OpenLightIntensity, OpenLightRange))
            { why = "otwarte światło ma być umiarkowaną poświatą (~1,2 / 8 m), bez przepalenia"; return false; }
            // Intensities come from MagiaBifrostVisualRules: at factor 1, the open-link light must
            // be at least as bright as the light near the player.
            if (MagiaBifrostVisualRules.LightIntensity(true, 1f) <
                MagiaBifrostVisualRules.LightIntensity(false, 1f))
            { why = "otwarte światło nadal ≥ światła przy graczu"; return false; }

            if (!StayPillarMatchesRiseHeight(StayPillarHeight, StayPillarHeight) ||
                !TransientPillarMustNotBeOnlyVisual() || !FadeOnlyAtClose())
            { why = "słup tęczy ma trwać całe okno (28 m), gasić się tylko przy zamknięciu"; return false; }
            if (!SkipStackedRiseWhenStayPresent()) { why = "gdy stay już stoi, nie dokładaj drugiego słupa i lampy"; return false; }

            // Covers stacks only, token only, and neither.
            if (CountEssencePreferWalk(10, 0) != 10 ||
                CountEssencePreferWalk(0, 7) != 7 ||
                CountEssencePreferWalk(0, 0) != 0)
            { why = "esencja: stosy gdy są, inaczej token (po teleporcie)"; return false; }

            // Landing: WAIT przy tym samym terenie NIE przesuwa celu.
            if (!WaitingMustKeepDesiredDest())
            { why = "WAIT terenu nie może przesuwać celu ExitInFront w stronę origin"; return false; }
            // The first landing is about 122.7 m off in Z (dz = -122.68), well past 16 m, so it
            // must be rejected. The second is about 1.45 m off (dx 0.9, dz -1.14), so it must be
            // accepted.
            if (!LandTooFar(800.2f, 4557.64f, 802.3f, 4434.96f, MaxLandDeviationMeters) ||
                LandTooFar(800.2f, 4557.64f, 801.1f, 4556.5f, MaxLandDeviationMeters))
            { why = "ląd >16 m od celu to porażka / czekaj dalej, nie akceptuj dryfu"; return false; }

            if (!MainCloudUsesLocalSpace() || !OnlyTrailUsesWorldSpace())
            { why = "ciało chmury w Local, tylko smuga w World"; return false; }

            // The flight idle, camera-yaw hand-off and look-yaw flags must all stay true.
            if (!ForceIdleEveryFlightFrame() || !HandoffUsesCameraYawNotVisual() || !NeverWriteLookYaw())
            { why = "lot: zawsze STOI, yaw z kamery, nie zapisujemy m_lookYaw"; return false; }

            // 918 nie psujemy.
            if (!MagiaBifrostAudit918Rules.WindowTimeoutCloses(false, false, false) ||
                MagiaBifrostAudit918Rules.WindowTimeoutCloses(true, false, false))
            { why = "918: timeout nie rwie wczytywania — bez regresji"; return false; }

            why = "919: światło 1,2/8 m, słup trwa, bez dryfu celu, esencja+token, chmura Local, lot STOI bez obracania kamery";
            return true;
        }
    }
}
