using System;

namespace MagiaRuniczna
{
    /// <summary>Czyste reguły zwrotu energii zbieranej w puli słupa.</summary>
    internal static class MagiaPillarRefundRules
    {
        /// <summary>Zasięg, w którym gracz dostaje energię ze słupa.</summary>
        internal const float GiveRange = 12f;

        /// <summary>Próg wydania: resztki (≤ 0,5) zostają w słupie.</summary>
        internal const float MinGive = 0.5f;

        /// <summary>Nowa wartość puli po rozliczeniu.
        /// <list type="bullet">
        /// <item><paramref name="mirror"/> &lt; 0 — brak lustra: do puli idzie nadwyżka
        /// <paramref name="have"/> ponad <paramref name="gift"/>, nie mniej niż zero.</item>
        /// <item><paramref name="mirror"/> ≥ 0 — lustro śledzi stan; przyrost idzie do puli,
        /// ubytek zdejmuje pulę.</item>
        /// </list>
        /// Wynik obcięty do <paramref name="cap"/> i do zera od dołu.</summary>
        internal static float Reconcile(float pool, float have, float mirror, float gift, float cap)
        {
            // With a mirror (mirror ≥ 0), the pool follows the change in stock: mirror 6 and have
            // 4 give −2. Without one, only the amount above the gift goes in: have 8 and gift 3
            // give +5.
            float delta = mirror >= 0f
                ? have - mirror
                : Math.Max(0f, have - Math.Max(0f, gift));
            // Clamped into 0..cap. For example, pool 10 plus 5 with cap 12 gives 12.
            return Math.Min(Math.Max(pool + delta, 0f), cap);
        }

        /// <summary>Czy w tej chwili płacimy graczowi daną porcję: porcja ponad próg
        /// i gracz jest w zasięgu słupa.</summary>
        internal static bool Pays(float give, float distance)
        {
            // Both comparisons are strict, so a portion of exactly 0.5 or a distance of exactly 12
            // does not pay.
            return give > MinGive && distance < GiveRange;
        }

        /// <summary>Ile gracz faktycznie przyjmie: porcja, ale nie ponad brak do MaxEitr.</summary>
        internal static float Granted(float give, float maxEitr, float eitr)
        {
            // For example, give 5, MaxEitr 100 and eitr 98 grant 2. Eitr at or above the maximum
            // grants 0.
            return System.Math.Min(give, System.Math.Max(0f, maxEitr - eitr));
        }

        internal sealed class Tally
        {
            private float _pool;
            private float _stores;
            /// <summary>
            /// A negative starting pool is treated as 0.
            /// </summary>
            internal Tally(float pool) { _pool = System.Math.Max(0f, pool); }
            internal void OwnPool(float have, float mirror, float gift, float cap)
            {
                _pool = Reconcile(_pool, have, mirror, gift, cap);
            }
            /// <summary>
            /// Stores are only added, and negatives count as 0. They are never clamped to a cap.
            /// </summary>
            internal void Store(float have) { _stores += System.Math.Max(0f, have); }
            internal float Total { get { return _pool + _stores; } }
        }
    }
}
