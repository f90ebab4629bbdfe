/*
 * Holds the server-synced switches for eitr transactions and exposes them as boolean properties.
 * The entries stay null until Bind runs once with the plugin's ConfigFile, and before that every
 * switch property reads as true, RefundOn included. Finite gates value checks on the validation
 * switch. NewSeqStart and Me supply a starting sequence number and the current ZDOMan session id.
 */
using System;
using BepInEx.Configuration;

namespace MagiaRuniczna
{
    // Przełączniki transakcji eitru (synchronizowane z serwera); reguły są w MagiaTxRules
    internal static class MagiaTx
    {
        internal static ConfigEntry<bool> CirclesCfg; // wlew eitru do kręgów
        internal static ConfigEntry<bool> PerthoCfg; // pertho + pieczęć Tiwaz na cudzym
        internal static ConfigEntry<bool> ValidationCfg; // walidacja wartości
        internal static ConfigEntry<bool> StationAckCfg; // odbiór amuletu ze stacji: potwierdza gracz po przyjęciu przedmiotu, nie stacja przed dostarczeniem
        /// <summary>
        /// Read by StationCheckResult; like every entry here it stays null until Bind runs.
        /// </summary>
        internal static ConfigEntry<bool> StationCheckCfg;
        /// <summary>
        /// Read by RefundOn, which also requires the circle switch, so turning off circle
        /// transactions disables refunds whatever this entry holds.
        /// </summary>
        internal static ConfigEntry<bool> RefundCfg;

        /// <summary>
        /// A null entry counts as enabled, so code that runs before Bind takes the transactional
        /// paths; the four properties below use the same fallback.
        /// </summary>
        internal static bool CirclesOn { get { return CirclesCfg == null || CirclesCfg.Value; } }
        internal static bool PerthoOn { get { return PerthoCfg == null || PerthoCfg.Value; } }
        internal static bool ValidationOn { get { return ValidationCfg == null || ValidationCfg.Value; } }
        internal static bool StationAckAfterDelivery { get { return StationAckCfg == null || StationAckCfg.Value; } }
        internal static bool StationCheckResult { get { return StationCheckCfg == null || StationCheckCfg.Value; } }   // stacja run (Połóż, Twórz) po 10 próbach sprawdza wynik, zanim odeśle przedmiot/materiały z powrotem

        /// <summary>
        /// With validation off every value passes, NaN and infinities included; with it on,
        /// MagiaTxRules.IsFinite gives the verdict.
        /// </summary>
        internal static bool Finite(float v) { return !ValidationOn || MagiaTxRules.IsFinite(v); }

        /// <summary>
        /// Every entry goes into the same section, defaults to true and is marked IsAdminOnly; the
        /// fields stay null until this runs.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            CirclesCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "TransakcjeKregowV1", true,
                new ConfigDescription("0.40.190: wlewanie eitru do kręgów (Fehu, Kenaz, Tiwaz, Thurisaz, Jeran, Berkano) jako transakcje: nie-właściciel kręgu wysyła przyrost do właściciela (numer, potwierdzenie, powtórka), więc dwaj gracze wlewający naraz nie nadpisują sobie wpłat. Fałsz = dawna ścieżka stanu bezwzględnego.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            PerthoCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "TransakcjePerthoV1", true,
                new ConfigDescription("0.40.191: znak Pertho (wlewanie i ustawienie powrotu) oraz wlew eitru w pieczęć Tiwaz na cudzym przeciwniku jako transakcje: gdy właścicielem znaku (albo stwora) jest ktoś inny, przyrost idzie do właściciela z numerem i potwierdzeniem, a eitr schodzi dopiero po przyjęciu. Fałsz = dawna ścieżka (nie-właściciel znaku nic nie zapisuje).", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ValidationCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "TxWalidacjaV1", true,
                new ConfigDescription("0.40.192: kwoty odbierane przez sieć (wlewanie do znaków i kręgów Gebo, Ingwaz, Dagaz, Laguz, ładowanie amuletów, krąg runiczny, słup, ołtarz) są sprawdzane: NaN i nieskończoność są odrzucane i nie psują puli; serwer zdejmuje portale Raidho tylko właścicielowi (gość nie zdejmie cudzych). Fałsz = dawne przyjmowanie bez sprawdzania.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            StationAckCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "StacjaOdbiorPoDostawieV1", true,
                new ConfigDescription("0.40.215: odbiór amuletu ze stacji run („Zabierz”): właściciel stacji nie potwierdza odbioru przed dostarczeniem; potwierdza dopiero gracz po przyjęciu przedmiotu, więc zgubione „Daj” (rozłączenie, śmierć, ładowanie) jest powtarzane, a przedmiot nie ginie w pustym gnieździe. Przedmiot jest przyjmowany raz. Fałsz = dawne potwierdzenie przed dostarczeniem.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            StationCheckCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "StacjaZwrotSprawdzaWynikV1", true,
                new ConfigDescription("0.40.216: stacja run (Połóż, Twórz): po 10 próbach bez potwierdzenia gracz dostaje przedmiot albo materiały z powrotem tylko wtedy, gdy stacja nie zapisała, że operację wykonała (lista wyników w ZDO stacji); wykonana operacja nie jest zwracana, więc przedmiot nie dubluje się w gnieździe i w ekwipunku. Stacji nie widać = jeszcze chwilę czeka. Fałsz = dawny zwrot po 10 próbach bez sprawdzania.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            RefundCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "TransakcjeKregowZwrotV1", true,
                new ConfigDescription("0.40.217: wlew eitru do kręgów (Fehu, Kenaz, Tiwaz, Thurisaz, Jeran, Berkano): eitr, który zszedł z paska, a nie trafił do puli kręgu, wraca do gracza: gdy właściciel kręgu nie odpowiedział po 5 próbach i nie zapisał wpłaty (sprawdzane w danych kręgu) albo gdy ucięła ją granica puli (400). Wraca tylko własny eitr gracza, najwyżej raz, bez komunikatu. Fałsz = dawne zachowanie (taki eitr przepada).", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// True only when both the circle switch and the refund switch are on; before Bind both
        /// fallbacks make it true.
        /// </summary>
        internal static bool RefundOn { get { return CirclesOn && (RefundCfg == null || RefundCfg.Value); } }

        /// <summary>
        /// A random value in [1, int.MaxValue) shifted left 16 bits fills the high part, and the
        /// low 16 bits of the UTC tick count fill the rest, so the result is always positive and at
        /// least 65536 and cannot overflow. Example: random 3 and ticks ending in 0x0005 give 3
        /// &lt;&lt; 16 | 5 = 196613.
        /// </summary>
        internal static long NewSeqStart() { return ((long)UnityEngine.Random.Range(1, int.MaxValue) << 16) | (DateTime.UtcNow.Ticks & 0xFFFF); }

        /// <summary>
        /// Returns the session id that ZDOMan reports for this peer.
        /// </summary>
        internal static long Me() { return ZDOMan.GetSessionID(); }
    }
}
