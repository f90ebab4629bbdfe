/*
 * Checks two shape rules for the converter mesh. The body must be at least as wide as the plinth
 * top, within a 1e-5 tolerance, and a frustum must produce six quads, while four fail. SelfTest
 * runs both rules on fixed numbers and then builds a real frustum with MagiaAltarModel.Mb. Any
 * mismatch returns false with a reason in detail.
 */
using UnityEngine;
namespace MagiaRuniczna
{
    internal static class MagiaConverterMeshRules
    {
        /// <summary>True when the body is at least as wide as the plinth's top.</summary>
        internal static bool WidthsSeal(float bodyW, float plinthWTop)
        {
            // A NaN on either side fails the rule. For example, 0.70 against 0.74 fails and 0.74
            // against 0.74 passes.
            return !float.IsNaN(bodyW) && !float.IsNaN(plinthWTop) && bodyW + 1e-5f >= plinthWTop;
        }
        internal static bool CapsPresent(int frustumQuads) { return frustumQuads >= 6; }
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (WidthsSeal(0.7f, 0.74f)) { detail = "FAIL-old 0.70 should gap"; return false; }
            if (!WidthsSeal(0.74f, 0.74f)) { detail = "PASS-new BodyW>=PlinthWTop"; return false; }
            if (!CapsPresent(6)) { detail = "caps const"; return false; }
            if (CapsPresent(4)) { detail = "FAIL-old 4 sides must fail CapsPresent"; return false; }
            try
            {
                var m = new MagiaAltarModel.Mb();
                int v0 = m.Vertices;
                m.Frustum(0f, 0.14f, 0.86f, 0.74f);
                // This count assumes each quad adds exactly four vertices.
                int nq = (m.Vertices - v0) / 4;
                if (nq != 6) { detail = "Frustum quads got " + nq + " want 6"; return false; }
            }
            catch (System.Exception e) { detail = "Frustum build " + e.GetType().Name; return false; }
            detail = "ok793 mesh caps+BodyW FAIL-old gap PASS-new sealed";
            return true;
        }
    }
}
