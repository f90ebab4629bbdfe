/*
 * Binds the flow potion's bonus and duration settings and serves their current values through the
 * rules clamps; SeHash is the stable hash of its status effect name.
 */
using System;
using BepInEx.Configuration;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.40.944 Wywar Przepływu: dodatek do całkowitego przepływu (z bazy),
    /// nie między runami. Domyślnie 3 Y/s, 300 s, odświeżanie czasu, brak kumulacji wysokości.
    /// </summary>
    internal static class MagiaWywarPrzeplywu944
    {
        private static ConfigEntry<float> s_amt;
        private static ConfigEntry<float> s_sec;

        internal static void Bind(ConfigFile cfg)
        {
            // With a null config nothing is bound, and AmountNow and SecondsNow fall back to 3 and
            // 300.
            if (cfg == null) return;
            try
            {
                // BepInEx limits these entries to 0–100 for the amount and 1–3600 for the seconds.
                s_amt = cfg.Bind("15 - Dekoracje runiczne", MagiaWywarPrzeplywu944Rules.AmountKey,
                    MagiaWywarPrzeplywu944Rules.DefaultAmount,
                    new ConfigDescription(
                        "0.40.944: dodatek do całkowitego przepływu (Y/s) z Wywaru Przepływu. "
                        + "Działa przez istniejący system przepływu (EnergiaZakresV1 ≥ 2). "
                        + "Domyślnie 3. "
                        + "V1.",
                        new AcceptableValueRange<float>(0f, 100f)));
                s_sec = cfg.Bind("15 - Dekoracje runiczne", MagiaWywarPrzeplywu944Rules.SecondsKey,
                    MagiaWywarPrzeplywu944Rules.DefaultSeconds,
                    new ConfigDescription(
                        "0.40.944: czas działania Wywaru Przepływu w sekundach. "
                        + "Kolejne wypicie odświeża ten czas, nie kumuluje dodatku. "
                        + "Domyślnie 300 (5 min). " + "V1.",
                        new AcceptableValueRange<float>(1f, 3600f)));
            }
            catch (Exception e) { MagiaLog.Site(nameof(MagiaWywarPrzeplywu944) + "." + nameof(Bind), e); }
        }

        /// <summary>
        /// The rules clamp applies again: NaN, infinite or negative values give the default,
        /// amounts above 1000 become 1000 and seconds above 3600 become 3600.
        /// </summary>
        internal static float AmountNow() => MagiaWywarPrzeplywu944Rules.Amount(s_amt != null ? s_amt.Value : 3f);
        internal static float SecondsNow() => MagiaWywarPrzeplywu944Rules.Seconds(s_sec != null ? s_sec.Value : 300f);

        internal static readonly int SeHash
            = StringExtensionMethods.GetStableHashCode(MagiaWywarPrzeplywu944Rules.SeName);
    }
}
