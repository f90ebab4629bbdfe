/*
 * Turns creature flags into a nature and a mood, and maps each of those to an RGB or RGBA colour.
 * It also maps health to aura opacity, meditation to sight range, and elapsed time to fading
 * values for an attack flash and a movement trail. Callers classify with Natura and Stan, then
 * pass the resulting int to KolorNatury or KolorStanu; the Nat and Stan constants are the values
 * the two sides share. No state is kept, so every method depends only on its arguments.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// Aury nad glowami i slad ruchu - czyste reguly, bez Unity i bez Harmony.
    /// </summary>
    internal static class MagiaAstralAuraRules
    {
        // Natura istoty.
        internal const int NatAgresywne = 0;
        internal const int NatPlochliwe = 1;
        internal const int NatPrzyjazne = 2;
        internal const int NatBoss = 3;
        // Nastroj - nic jak dotad; zainteresowane; atakuje.
        internal const int StanSpokojny = 0;
        internal const int StanZaniepokojony = 1;
        internal const int StanAtakuje = 2;

        internal const float ZasiegZwykly = 40f;
        internal const float ZasiegMedytacja = 70f;
        internal const float RozblyskSek = 0.6f;
        internal const float MinAlfa = 0.2f;
        internal const float ZasiegZywiolu = 100f;
        internal const float SlupWysokosc = 14f;
        internal const float ZasiegDrzew = 120f;
        internal const float SlupDrzewa = 30f;
        internal const float SladCo = 0.5f;
        internal const float SladSek = 30f;

        /// <summary>Slad ruchu - zanika od 1 do 0 w ciagu 30 s.</summary>
        internal static float SladAlfa(float wiek)
        {
            // A negative age, or any age above SladSek, gives 0, so trail points from the future
            // or older than 30 s are invisible.
            if (wiek < 0f || wiek > SladSek) return 0f;
            // Linear fade, for example age 15 gives 1 - 15/30 = 0.5.
            return 1f - wiek / SladSek;
        }

        /// <summary>Kolor ostrzezenia zywiolu swiata wedlug rodzaju.</summary>
        internal static void KolorZywiolu(int kind, out float r, out float g, out float b)
        {
            switch (kind)
            {
                case 0: r = 1f; g = 0.45f; b = 0.1f; break;
                case 1: r = MinAlfa; g = RozblyskSek; b = 1f; break;
                case 2: r = 0.8f; g = 0.95f; b = 1f; break;
                // Any kind other than 0, 1 or 2 gets this green tone.
                default: r = 0.55f; g = 0.8f; b = 0.3f; break;
            }
        }

        /// <summary>Boss to boss; oswojony lub niewrogi to przyjazny; wrogie zwierze to plochliwe; reszta wroga to agresywna.</summary>
        internal static int Natura(bool boss, bool tamed, bool enemy, bool animal)
        {
            // The boss check runs first, so a tamed or non-enemy boss still returns NatBoss.
            if (boss) return NatBoss;
            // Being tamed overrides the enemy flag, and a non-enemy is friendly whether or not it
            // is an animal.
            if (tamed || !enemy) return NatPrzyjazne;
            return animal ? NatPlochliwe : NatAgresywne;
        }

        /// <summary>Kolor wedlug natury istoty.</summary>
        internal static void KolorNatury(int n, out float r, out float g, out float b)
        {
            switch (n)
            {
                case NatPlochliwe: r = 1f; g = 0.85f; b = 0.25f; break;
                case NatPrzyjazne: r = 0.35f; g = 0.95f; b = 0.45f; break;
                case NatBoss: r = 0.75f; g = 0.35f; b = 1f; break;
                // This branch covers NatAgresywne as well as any unknown value.
                default: r = 0.9f; g = 0.15f; b = 0.12f; break;            // czerwien
            }
        }

        internal static int Stan(bool hasTarget, bool alerted)
        {
            // Having a target outranks being alerted, so both true gives StanAtakuje.
            if (hasTarget) return StanAtakuje;
            return alerted ? StanZaniepokojony : StanSpokojny;
        }

        /// <summary>Kolor wedlug nastroju: spokojny bialawy, zaniepokojony zolty, atakuje czerwony i nieprzezroczysty.</summary>
        internal static void KolorStanu(int s, out float r, out float g, out float b, out float a)
        {
            switch (s)
            {
                case StanZaniepokojony: r = 1f; g = 0.82f; b = 0.25f; a = 0.85f; break;
                case StanAtakuje: r = 1f; g = 0.1f; b = 0.05f; a = 1f; break;
                default: r = 0.92f; g = 0.94f; b = 1f; a = 0.55f; break;
            }
        }

        /// <summary>Przezroczystosc wedlug zdrowia - od MinAlfa do 1, monotonicznie.</summary>
        internal static float Alfa(float zdrowie)
        {
            // NaN is treated as full health and yields alpha 1, not NaN.
            if (float.IsNaN(zdrowie)) zdrowie = 1f;
            if (zdrowie < 0f) zdrowie = 0f;
            if (zdrowie > 1f) zdrowie = 1f;
            // Health is clamped to [0, 1], then mapped linearly, for example 0.5 gives 0.2 + 0.8 *
            // 0.5 = 0.6.
            return MinAlfa + (1f - MinAlfa) * zdrowie;
        }

        internal static float Zasieg(bool medytacja) => medytacja ? ZasiegMedytacja : ZasiegZwykly;

        /// <summary>Blysk przy atakujacym - im swiezszy, tym mocniejszy; po [0; 1].</summary>
        internal static float Rozblysk(float odAtaku)
        {
            if (odAtaku < 0f || odAtaku > RozblyskSek) return 0f;
            // Linear decay over 0.6 s, for example 0.3 s gives 1 - 0.3/0.6 = 0.5.
            return 1f - odAtaku / RozblyskSek;
        }

        /// <summary>Samo-test regul aur i sladu.</summary>
        internal static bool SelfTest(out string why)
        {
            // Before each block, why is set to that block's name, so a false result reports the
            // first group that failed.
            why = "natura";
            if (Natura(true, false, true, false) != NatBoss
                || Natura(false, true, true, false) != NatPrzyjazne
                || Natura(false, false, true, true) != NatPlochliwe
                || Natura(false, false, true, false) != NatAgresywne
                || Natura(false, false, false, false) != NatPrzyjazne) return false;
            why = "stan";
            if (Stan(true, false) != StanAtakuje
                || Stan(false, true) != StanZaniepokojony
                || Stan(false, false) != StanSpokojny) return false;
            why = "zdrowie";
            // The 1e-4 tolerance absorbs float rounding, and comparing 0.5 with 0.9 checks that
            // alpha rises with health.
            if (System.Math.Abs(Alfa(1f) - 1f) > 1e-4 || System.Math.Abs(Alfa(0f) - MinAlfa) > 1e-4
                || !(Alfa(0.5f) < Alfa(0.9f))) return false;
            why = "zasięg";
            if (Zasieg(false) != ZasiegZwykly || Zasieg(true) != ZasiegMedytacja) return false;
            why = "rozbłysk";
            // 1 s is past the 0.6 s window, so it must give 0.
            if (Rozblysk(0f) != 1f || Rozblysk(1f) != 0f || !(Rozblysk(0.3f) > 0f)) return false;
            why = "ślad";
            // 35 s is past the 30 s limit; 10 s should give 2/3, strictly between 0 and 1.
            if (SladAlfa(0f) != 1f || SladAlfa(35f) != 0f || !(SladAlfa(10f) > 0f) || !(SladAlfa(10f) < 1f)) return false;
            // On success why also carries text, so callers can log it either way.
            why = "aury ok";
            return true;
        }
    }
}
