using System;

namespace RuneOfGebo
{
    /// <summary>
    /// Gebo – zasilanie schronienia: czysta arytmetyka, bez Unity/ZNet/ZDO. Wszystko w sekundach czasu efektu Othali i w czasie gry.
    /// </summary>
    internal static class GeboShelterFeedRules
    {
        internal const bool Default = true;
        /// <summary>
        /// Config key name; changing it makes saved settings fall back to Default.
        /// </summary>
        internal const string Key = "ZasilanieOthalaV1";

        /// <summary>
        /// Pozostały czas obiektu Othali w sekundach pełnego zasięgu; stosunek pozostałego czasu do czasu trwania przycięty do [0, 1].
        /// </summary>
        internal static float Have(float remaining, float duration, float full)
        {
            // Any NaN input, or a duration under half a second, counts as no time left rather than
            // spreading NaN.
            if (float.IsNaN(remaining) || float.IsNaN(duration) || float.IsNaN(full)) return 0f;
            if (duration < 0.5f || full < 0.01f) return 0f;
            float r = remaining / duration;
            if (r < 0f) r = 0f; else if (r > 1f) r = 1f;
            // Example: 30 s left of 60 s with full 600 gives 0.5 × 600 = 300.
            return r * full;
        }

        /// <summary>Próg zasilania, nie większy niż pełny zasięg.</summary>
        internal static float Line(float line, float full)
        {
            return Math.Min(line, full);
        }

        /// <summary>Ile sekund trzeba doliczyć, żeby dojść do progu (0 – nie dawać nic).</summary>
        internal static float Give(float have, float line, float gift)
        {
            float deficit = line - have;
            // A holder at or above the line, or a non-positive gift, gets nothing; otherwise the
            // gift is capped at the deficit so the line is never overshot.
            if (deficit <= 0f || gift <= 0f) return 0f;
            return Math.Min(gift, deficit);
        }

        /// <summary>Sekundy odpowiadające danej ilości eitr przy pełnym zasięgu i czasie trwania.</summary>
        internal static float Seconds(float eitr, float duration, float full)
        {
            if (eitr <= 0f || full < 0.01f || duration < 0.5f) return 0f;
            // Linear scale: 600 full and 60 s duration turn 100 eitr into 100 / 600 × 60 = 10 s.
            return eitr / full * duration;
        }

        /// <summary>
        /// Ile sekund dać słupowi: brak do pełnego zasięgu, przycięty do daru słupa i do budżetu dawcy.
        /// </summary>
        internal static float PillarGive(float have, float full, float pillarGift, float budget)
        {
            float deficit = full - have;
            if (deficit <= 0f || pillarGift <= 0f || budget <= 0f) return 0f;
            // The smallest of gift, budget and deficit wins; for example, deficit 50, gift 30 and
            // budget 20 give 20.
            return Math.Min(Math.Min(pillarGift, budget), deficit);
        }

        /// <summary>
        /// Czy Othala może być zasilana: klucz włączony, aktywna, nie zdejmowana, poprawna i nie osadzona w słupie.
        /// </summary>
        internal static bool Eligible(bool enabled, bool active, bool dispelling, bool valid, bool pillarAnchored)
        {
            return enabled && active && !dispelling && valid && !pillarAnchored;
        }

        /// <summary>
        /// Czy kandydat jest lepszy od obecnego: powyżej progu pustki, poniżej progu i mniej pełny niż dotychczasowy najlepszy.
        /// </summary>
        internal static bool Better(float have, float line, float best, float emptyMax)
        {
            // Strict comparisons: a candidate equal to the current best does not replace it, so
            // the earlier one is kept. Almost-empty ones are never revived.
            return have > emptyMax && have < line && have < best;
        }

        /// <summary>
        /// Ile można doliczyć do amuletu gracza: brak do pełnego zasięgu, nie więcej niż zostało.
        /// </summary>
        internal static float AmuletGive(float have, float full, float left)
        {
            float deficit = full - have;
            if (deficit <= 0f || left <= 0f) return 0f;
            return Math.Min(deficit, left);
        }

        /// <summary>Decyzja dla pojedynczej cysterny w jednej turze – dziennik (jedno zdanie na cysternę, bez liczb).</summary>
        internal static string Decide(bool enabled, bool active, bool dispelling, bool valid, bool pillarAnchored,
            bool inRange, float have, float line, float emptyMax)
        {
            // Checks go in the same order as Eligible and then Better, so the first failing reason
            // is the one reported.
            if (!enabled) return "pominięta: klucz wyłączony";
            if (!active) return "pominięta: Othala nieaktywna";
            if (dispelling) return "pominięta: Othala jest zdejmowana";
            if (!valid) return "pominięta: obiekt sieciowy Othali niepoprawny";
            if (pillarAnchored) return "pominięta: Othala osadzona w słupie (czas liczy słup)";
            if (!inRange) return "pominięta: poza zasięgiem dawcy";
            if (have <= emptyMax) return "pominięta: Othala prawie wygasła (nie wskrzeszam)";
            if (have >= line) return "czeka: czas jest powyżej progu (dawca zasila dopiero poniżej progu)";
            return "zasila do progu (o ile żaden inny odbiorca nie ma mniej)";
        }
    }
}
