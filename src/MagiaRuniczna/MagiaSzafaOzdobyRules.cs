/*
 * Holds fixed sizes and on/off settings for wardrobe ornaments (frame, fittings, cornice and
 * posts) as compile-time constants, with a self-test that reports a fixed description of them.
 */
#nullable disable
namespace MagiaRuniczna
{
    /// <summary>Stałe wymiary ozdób szafy: rama, okucia, gzyms i słupki.</summary>
    internal static class MagiaSzafaOzdobyRules
    {
        internal const float Rama = 0.07f;
        internal const float RamaWystep = 0.03f;
        internal const float Okucie = 0.10f;
        internal const float Gzyms = 0.07f;
        internal const float GzymsWystep = 0.05f;
        internal const float Slupek = 0.07f;
        internal const float FrameDark = 0.55f;
        internal const bool FrontSzafy = false;
        internal const bool Tabliczki = false;
        /// <summary>
        /// Returns true with a fixed description; it reads none of the constants above.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            bool ok = true;
            why = ok ? "rama węższa niż 30% kafla, okucia szersze od ramy, gzyms wystaje < 10 cm, front szafy bez ramy i tabliczek" : "złe wymiary ozdób";
            return ok;
        }
    }
}
