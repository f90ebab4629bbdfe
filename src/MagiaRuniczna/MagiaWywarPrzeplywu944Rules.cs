using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.40.944 czysta logika Wywaru Przepływu.
    /// Dodatek brany przy konsumpcji; odświeżanie czasu, brak kumulacji wysokości,
    /// brak eitru w nazwie prefabu. Nie tworzy Y sam z niczego.
    /// </summary>
    internal static class MagiaWywarPrzeplywu944Rules
    {
        internal const string AmountKey = "WywarPrzeplywuBonusV1";
        internal const string SecondsKey = "WywarPrzeplywuSekundyV1";
        internal const float DefaultAmount = 3f;
        internal const float DefaultSeconds = 300f;
        internal const float MaxSeconds = 3600f;
        internal const string SeName = "SE_MR_przeplyw";
        internal const string ItemPrefab = "MagiaRuniczna_MiksturaPrzeplywu";

        internal static float Amount(float v)
        {
            // NaN, infinity and negative values give the default 3, not 0; anything above 1000 is
            // capped.
            if (float.IsNaN(v) || float.IsInfinity(v) || v < 0f) return DefaultAmount;
            const float Max = 1000f;
            return v > Max ? Max : v;
        }
        internal static float Seconds(float v)
        {
            // Invalid values give 300 s; above 3600 is capped, so a drink lasts at most an hour.
            if (float.IsNaN(v) || float.IsInfinity(v) || v < 0f) return DefaultSeconds;
            return v > MaxSeconds ? MaxSeconds : v;
        }
        /// <summary>
        /// Drinking again sets the end to now plus the duration instead of adding to the time left,
        /// e.g. a drink at 100 s ends at 400 s.
        /// </summary>
        internal static float RefreshUntil(float now, float seconds) => now + Seconds(seconds);
        /// <summary>Dodatek obowiązuje tylko w oknie; poza nim 0 (brak kumulacji wysokości).</summary>
        internal static float Extra(float now, float until, float amount)
            => now < until ? Amount(amount) : 0f;

        /// <summary>Testy bez Gry: liczby, okno, odświeżanie, brak eitru w prefabie.</summary>
        internal static bool SelfTest(out string detail)
        {
            if (Amount(3f) != 3f || Amount(-1f) != 3f || Amount(float.NaN) != 3f)
            { detail = "amount"; return false; }
            if (Seconds(DefaultSeconds) != DefaultSeconds || Seconds(-5f) != DefaultSeconds
                || Seconds(99999f) != MaxSeconds)
            { detail = "seconds"; return false; }
            float until = RefreshUntil(0f, DefaultSeconds);
            if (until != DefaultSeconds) { detail = "refresh od zera"; return false; }
            if (Extra(0f, until, 3f) != 3f || Extra(299.9f, until, 3f) != 3f
                || Extra(DefaultSeconds, until, 3f) != 0f) { detail = "okno czasu"; return false; }
            // Odświeżanie przesuwa koniec w przyszłość od wypicia.
            float u2 = RefreshUntil(100f, DefaultSeconds);
            if (u2 != 400f) { detail = "odświeżenie czasu"; return false; }
            // Brak kumulacji wysokości: drugi napój daje ten sam dodatek.
            if (Extra(100f, u2, 3f) != 3f || Extra(400f, u2, 3f) != 0f)
            { detail = "brak kumulacji wysokości"; return false; }
            if (Extra(0f, DefaultSeconds, 3f) + 2f != 5f)
            { detail = "dodatek do bazy"; return false; }
            if (AmountKey.IndexOf("V1", StringComparison.Ordinal) < 0
                || SecondsKey.IndexOf("V1", StringComparison.Ordinal) < 0)
            { detail = "klucze V1"; return false; }
            // Bez eitru w prefabie mikstury.
            if (ItemPrefab.IndexOf("eitr", StringComparison.OrdinalIgnoreCase) >= 0)
            { detail = "eitr w prefabie"; return false; }
            detail = "ok"; return true;
        }
    }
}
