using System.Globalization;
using BepInEx.Configuration;

namespace MagiaRuniczna
{
    /// <summary>
    /// V9.3 (0.40.306): bindruny Y spotkane V5–V9 ładują się z PRZEPŁYWU, nie w sekundach.
    /// LMB 0–100% z WOLNEGO przepływu gracza (koszt = dotychczasowa liczba kosztu bindruny w Y);
    /// puszczenie przy 100% z byciem patrzącym w podmiot → działanie; poniżej 100% → nic,
    /// WSZYSTKO rozproszone. Eitr gry nie jest ruszany. Kill switch EnergiaZakresV1.
    /// WYNAJM, nie dzierżawa (0.40.308, decyzja właściciela): nic nie magazynujemy; co poszło
    /// na napełnienie (nawet rozproszone niepowodzeniem) odbiera wolny przepływ — to przepływ,
    /// nie zapas. Rezerwacja uchwytu zajmuje leniwy przepływ do KOŃCA rzucenia (bindruna nie
    /// teleportuje), zwalnia dokładnie raz (Kończ + sprzątanie po uchwycie); cooldowny niezależne;
    /// wyjaśnienia brakujących tempem.
    /// </summary>
    internal static class MagiaBindFlow
    {
        /// <summary>
        /// Null until Bind runs; On treats a null entry as disabled, so before binding the mode
        /// stays off.
        /// </summary>
        internal static ConfigEntry<bool> Cfg;

        /// <summary>
        /// Call once during setup, before On is read, or the setting never takes effect.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            // The section name and key identify this entry in the config file, so renaming either
            // starts a new entry at its default of true instead of reading the saved value.
            Cfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)",
                "BindrunaZPrzeplywuV1", true,
                new ConfigDescription(
                    "0.40.306: bindruny (Pożoga, Brama Nieba, Spokojne Niebo, Mgielny Całun, "
                  + "Korzenie Starca) ładują się z PRZEPŁYWU, nie w sekundach: po rozpoznaniu i "
                  + "uzbrojeniu przytrzymanie lewego przycisku napełnia pasek 0–100% wyłącznie z "
                  + "wolnego przepływu gracza (koszt = dotychczasowa liczba kosztu bindruny w Y, "
                  + "tempo = przepływ); odpalenie dopiero przy puszczeniu na 100%, poniżej 100% "
                  + "nic i energia się rozprasza. Eitr gry nie jest ruszany. Działa tylko przy "
                  + "EnergiaZakresV1 = 5; domyślnie włączony; wyłączony (albo zakres 0–4) = dawne "
                  + "przytrzymanie i eitr gry.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>Tryb aktywny: V9.3 włączona i zakres magazyna = 5.</summary>
        internal static bool On { get { return BindFlowRules.Active(Cfg != null && Cfg.Value, MagiaEnergy.Scope, 5); } }

        /// <summary>Rezerwuj przepływ na napełnienie bindruny (want = zapotrzebowanie ramki,
        /// <= 0 = samo uzbrojenie). Zwraca przyznane (0..need); -1 = drugi handler ma rezerwację.</summary>
        internal static float Grant(int bindId, float want)
        {
            // The reservation key is "bind:" plus the id in invariant culture, so Grant and
            // Release for the same id always build the same string whatever the current culture.
            return MagiaEnergy.FlowGrant("bind:" + bindId.ToString(CultureInfo.InvariantCulture), want);
        }

        /// <summary>Zwolnij dokładnie raz (Kończ / sprzątanie po uchwycie); drugi handler chroniony.</summary>
        internal static void Release(int bindId)
        {
            // Must build the exact key Grant used; a key that differs would release nothing and
            // leave the flow reserved.
            MagiaEnergy.FlowRelease("bind:" + bindId.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Wolny przepływ na teraz (info „za mało”).</summary>
        internal static float FreeNow { get { return MagiaEnergy.FlowFree; } }
    }
}
