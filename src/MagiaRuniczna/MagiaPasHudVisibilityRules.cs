/*
 * Visibility switches for the Pas HUD, and the geometry of the frame drawn when no Pas is worn.
 * The chrome and the Esencja medallion appear only with the Pas equipped, the flow-only frame only
 * without it, and the drain line in both cases. FlowOnlyDest builds a square of side
 * FlowOnlyDiameter centred on the given flow centre. SelfTest checks each switch in both states,
 * then the diameter and the centring.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>0.42.267 (0.42.835): Pas chrome (ball/frame/<c>EE</c>) hidden without Pas; drain line always, medallion with Pas.</summary>
    internal static class MagiaPasHudVisibilityRules
    {
        /// <summary>Same as MagiaPasRunicHud.FlowCX.</summary>
        public const float FlowCx = 826.79f;

        /// <summary>
        /// Centre coordinates and inner/outer radii of the flow ring. Of these, only FlowRout is
        /// used in this class.
        /// </summary>
        public const float FlowCy = 152.95f;

        public const float FlowRin = 96.1f;

        public const float FlowRout = 133f;

        /// <summary>Matches MagiaPasRunicHud.FrameMul.</summary>
        public const float FrameMul = 1.12f;

        public static bool ShowPasChrome(bool pasEquipped)
        {
            return pasEquipped;
        }

        public static bool ShowFlowOnlyFrame(bool pasEquipped)
        {
            return !pasEquipped;
        }

        public static bool ShowDrainLine(bool pasEquipped)
        {
            // Returns true whether or not the Pas is equipped.
            return true;
        }

        public static bool ShowEssMedallion(bool pasEquipped)
        {
            return pasEquipped;
        }

        public static float FlowOnlyDiameter(float scaleR)
        {
            // The outer diameter, scaled by scaleR and widened by FrameMul; at scale 1 that is 133
            // × 2 × 1.12 = 297.92.
            return FlowRout * 2f * scaleR * FrameMul;
        }

        /// <summary>Compare-only gizmo box (pure tests; runtime uses MagiaPasRunicHud.FrameDest).</summary>
        public static void FlowOnlyDest(float flowCX, float flowCY, float scaleR, out float x, out float y, out float w, out float h)
        {
            var d = FlowOnlyDiameter(scaleR);
            // The top-left corner is the centre minus half the diameter, so the square is centred
            // on (flowCX, flowCY) for any scale.
            x = flowCX - d * 0.5f;
            y = flowCY - d * 0.5f;
            w = d;
            h = d;
        }

        public static bool SelfTest(out string detail)
        {
            detail = "";
            if (!ShowPasChrome(true) || ShowPasChrome(false))
            {
                detail = "ShowPasChrome";
                return false;
            }
            if (!ShowFlowOnlyFrame(false) || ShowFlowOnlyFrame(true))
            {
                detail = "ShowFlowOnly";
                return false;
            }
            if (!ShowDrainLine(false) || !ShowDrainLine(true))
            {
                detail = "drain always";
                return false;
            }
            if (ShowEssMedallion(false) || !ShowEssMedallion(true))
            {
                detail = "medallion";
                return false;
            }
            if (FlowOnlyDiameter(1f) < FlowRout * 2f)
            {
                detail = "diameter";
                return false;
            }
            float x;
            float y;
            float w;
            float h;
            FlowOnlyDest(100f, 200f, 1f, out x, out y, out w, out h);
            if (Math.Abs(x + w * 0.5f - 100f) > 0.01f || Math.Abs(y + h * 0.5f - 200f) > 0.01f)
            {
                detail = "dest centre";
                return false;
            }
            // Success leaves detail null, while each failure sets the name of the failed check.
            detail = null;
            return true;
        }
    }
}
