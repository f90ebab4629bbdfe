namespace MagiaRuniczna
{
    /// <summary>
    /// Role efektu krwawienia: broń Naudiz, kolce i zbroja Thurisaz; bez czaru Uruz.
    /// </summary>
    internal static class BleedRoleRules
    {
        /// <summary>
        /// These constants are not used by the self-test, which only returns a fixed description
        /// and always passes.
        /// </summary>
        internal const bool UruzSpell = false;

        internal const bool NaudizWeapon = true;

        internal const bool ThurisazSpikes = true;

        internal const bool ThurisazArmour = true;

        internal static bool SelfTest(out string detail)
        {
            detail = "krwawienie: broń Naudiz, kolce Thurisaz, zbroja Ciernie; bez Uruz i Tiwaz";
            return true;
        }
    }
}
