/*
 * True only when visible is set and charging, pushing, pouring, dispelling and tk are all false.
 */
namespace RuneOfUruz
{
    internal static class UruzRingRules864
    {
        internal static bool Orphan(bool visible, bool charging, bool pushing,
                                    bool pouring, bool dispelling, bool tk)
        {
            return visible && !charging && !pushing && !pouring && !dispelling && !tk;
        }
    }
}
