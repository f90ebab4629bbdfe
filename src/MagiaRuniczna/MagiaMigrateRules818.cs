namespace MagiaRuniczna
{
    /// <summary>
    /// Migracja: zaliczenie odblokowania tylko wtedy, gdy stary egzemplarz został usunięty.
    /// </summary>
    internal static class MagiaMigrateRules818
    {
        /// <summary>
        /// Returns its input unchanged, so an unlock is credited only when the old item was
        /// actually removed.
        /// </summary>
        internal static bool CreditAfterRemove(bool removed)
        {
            return removed;
        }
    }
}
