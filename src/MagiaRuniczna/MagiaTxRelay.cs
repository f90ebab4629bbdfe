using BepInEx.Configuration;

namespace MagiaRuniczna
{
    // Przekaźniki przez transakcje, przełącznik. Stacja run (i gość) pobierające energię ze słupa z Gebo-dawcą pobierają ją z kredytu
    // przydzielonego przez właściciela słupa. Domyślnie wyłączone: dawna ścieżka.
    internal static class MagiaTxRelay
    {
        internal static ConfigEntry<bool> Cfg;

        internal static void Bind(ConfigFile cfg)
        {
            Cfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "TransakcjePrzekaznikiV1", false,
                new ConfigDescription("0.40.286: przekaźniki przez transakcje. Gdy włączone, stacja run (i gość) pobierająca energię ze słupa z Gebo-dawcą dostaje ją z kredytu przydzielonego przez właściciela słupa (właściciel odejmuje naprawdę dostępne, nieużyty kredyt wraca po 3 s), zamiast liczyć z nieaktualnej kopii puli (dwie stacje naraz brały więcej, niż słup miał). Domyślnie wyłączone: dawna ścieżka (pobranie bez odpowiedzi). Wszyscy gracze na serwerze powinni mieć tę samą wersję. Zmiana wymaga ponownego wczytania świata.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Unlike MagiaTx, an unbound entry reads as off, matching the default false.
        /// </summary>
        internal static bool On { get { return Cfg != null && Cfg.Value; } }
    }
}
