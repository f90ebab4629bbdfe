using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// Zasady dolewania magicznego paliwa – czyste, bez Unity.
    /// </summary>
    public static class MagiaAddRules
    {
        /// <summary>Zbiornik "pełny", jeżeli brakuje w nim co najwyżej tyle [Żm]. </summary>
        public const float FullSlack = 1f;
        /// <summary>
        /// Full only when the tank holds something and is within FullSlack of capacity; an empty
        /// tank is never full, even when cap is at most FullSlack.
        /// </summary>
        public static bool IsFull(float remaining, float cap)
        {
            return remaining > 0f && remaining >= cap - FullSlack;
        }

        /// <summary>Ile magicznego paliwa jeszcze zmieści się w zbiorniku [Żm]. </summary>
        public static float Room(float remaining, float cap)
        {
            // Negative remaining counts as empty, and an overfilled tank gives 0 rather than
            // negative room. Example: cap 100, remaining 97.5 gives 2.5.
            return Math.Max(0f, cap - Math.Max(0f, remaining));
        }

        /// <summary>Nowa wartość zbiornika [Żm]: nigdy mniej niż obecna ani więcej niż
        /// pojemność, przyrost niespełniony w całości jest ucinany. </summary>
        public static float NewTotal(float remaining, float add, float cap)
        {
            float before = Math.Max(0f, remaining);
            // A negative add counts as zero, and the outer Max keeps an already overfilled tank
            // from being lowered to cap. Example: remaining 90, add 20, cap 100 gives 100.
            return Math.Max(before, Math.Min(cap, before + Math.Max(0f, add)));
        }

        /// <summary>Ile naprawdę przybyło [Żm] – 0..add. </summary>
        public static float Added(float remaining, float add, float cap)
        {
            // Measured from the clamped starting value, so the result stays between 0 and add.
            return NewTotal(remaining, add, cap) - Math.Max(0f, remaining);
        }

        /// <summary>Ułamek ładunku dozwolony runie przy danym wolnym miejscu w zbiorniku;
        /// 1 gdy ładunek nie ma zakresu albo miejsca starczy na pełny ładunek. </summary>
        public static float ChargeLimit(float click, float max, float room)
        {
            // No range between click and max, so any charge is allowed.
            if (max <= click + 1e-4f) return 1f;
            // Miejsca starczy na pełny ładunek.
            if (room >= max) return 1f;
            if (room <= click) return 0f;
            // Linear between click and max. Example: click 10, max 30, room 20 gives 0.5.
            return (room - click) / (max - click);
        }

        /// <summary>Ułamek ładunku faktycznie zużyty – ograniczony wolnym miejscem
        /// w zbiorniku. </summary>
        public static float UsedCharge(float click, float max, float charge, float room)
        {
            float requested = Math.Min(1f, Math.Max(0f, charge));
            // No range between click and max, so only the requested fraction is clamped.
            if (max <= click + 1e-4f) return requested;
            float amount = click + (max - click) * requested;
            // Wszystko się mieści: zużyty jest cały żądany ładunek.
            if (Math.Min(amount, Math.Max(0f, room)) >= amount - 1e-5f) return requested;
            float got = Math.Min(amount, Math.Max(0f, room));
            if (got <= click) return 0f;
            // Never more than requested. Example: click 10, max 30, charge 1, room 20 gives 0.5.
            return Math.Min(requested, (got - click) / (max - click));
        }

        /// <summary>Jaki ułamek dodawanej porcji faktycznie trafi do zbiornika. </summary>
        public static float PaidFraction(float remaining, float add, float cap)
        {
            // A near-zero portion returns 0 before the division below.
            if (add <= 0.0001f) return 0f;
            float fraction = Added(remaining, add, cap) / add;
            return Math.Min(1f, Math.Max(0f, fraction));
        }
    }
}
