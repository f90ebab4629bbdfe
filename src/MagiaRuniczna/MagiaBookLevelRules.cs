namespace MagiaRuniczna
{
    /// <summary>
    /// Poziom runy w Księdze Run: normalny region 0–4.
    /// 0 = zablokowana; każda dodatnia wartość z zapisu → pełna moc (max).
    /// </summary>
    internal static class MagiaBookLevelRules
    {
        internal static int Migrate(int saved, int max)
        {
            // Any positive saved level, even above max, becomes max; zero and negative levels stay
            // locked.
            if (saved > 0) return max;
            return 0;
        }

        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (Migrate(0, 4) != 0 || Migrate(-3, 4) != 0
                || Migrate(1, 4) != 4 || Migrate(3, 4) != 4
                || Migrate(4, 4) != 4 || Migrate(9, 4) != 4)
            {
                detail = "migracja";
                return false;
            }
            detail = "0 → zablokowana, 1–4 → pełna moc";
            return true;
        }
    }
}
