using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// Czysta matematyka tur Othali (#4198):
    /// <br/>— osłona pochłania trafienie za 2 + 0,1 × obrażenia, z bufora najwyżej 20;
    /// <br/>— bańka: 2 s + 0,1 s za punkt obrażeń.
    /// </summary>
    internal static class OthalaHitRules
    {
        /// <summary>
        /// Shell cost: 2 + 0.1 × damage; 50 damage costs 7 fuel.
        /// </summary>
        internal const float ShellBase = 2f;
        internal const float ShellPerDamage = 0.1f;
        /// <summary>Górna granica bufora osłony.</summary>
        internal const float ShellBankCap = 20f;
        /// <summary>
        /// Bubble time: 2 s + 0.1 s × damage; 50 damage costs 7 s, negative damage costs 2 s.
        /// </summary>
        internal const float BubbleBaseSec = 2f;
        internal const float BubblePerDamageSec = 0.1f;

        /// <summary>Osłona pochłania trafienie za <c>2 + 0,1 × Y</c> paliwa (Y w punktach obrażeń, ≥ 0).</summary>
        internal static float ShellCost(float damage) =>
            ShellBase + ShellPerDamage * Math.Max(0f, Fin(damage));

        /// <summary>Czas bańki za trafienie: <c>2 + 0,1 × Y</c> sekund.</summary>
        internal static float BubbleCost(float damage) =>
            BubbleBaseSec + BubblePerDamageSec * Math.Max(0f, Fin(damage));

        /// <summary>Dodaje wpłatę do bufora, najwyżej do granicy bufora.</summary>
        internal static float BankAdd(float bank, float got) =>
            Math.Min(ShellBankCap, Math.Max(0f, Fin(bank)) + Math.Max(0f, Fin(got)));

        /// <summary>Ile z wpłaty jeszcze wejdzie do bufora.</summary>
        internal static float BankWant(float bank) =>
            Math.Max(0f, ShellBankCap - Math.Max(0f, Fin(bank)));

        /// <summary>
        /// Bańka zatrzymuje trafienie gracza w środku tylko wtedy, gdy jest atakujący,
        /// który nie jest graczem ani oswojonym stworzeniem.
        /// </summary>
        internal static bool BubbleTakes(bool targetIsPlayerInside, bool hasAttacker, bool attackerIsPlayer, bool attackerTamed)
        {
            // All four conditions must hold; a hit with no attacker, or from a player or tamed
            // creature, passes through.
            return targetIsPlayerInside && hasAttacker && !attackerIsPlayer && !attackerTamed;
        }

        /// <summary>Osłona zatrzymuje nadlatujący pocisk, który nie pochodzi od przyjaznego właściciela.</summary>
        internal static bool ShellStopsShot(bool incoming, bool ownerFriendly)
            => incoming && !ownerFriendly;

        /// <summary>
        /// NaN or infinite input counts as 0, so costs fall back to the base 2 instead of poisoning
        /// the bank.
        /// </summary>
        private static float Fin(float v) => float.IsNaN(v) || float.IsInfinity(v) ? 0f : v;

        #region test

        /// <summary>Liczby z #4198: bufor, ceny, wyjątki bańki i pociski osłony.</summary>
        internal static bool SelfTest(out string detail)
        {
            string fail = null;
            // Float results are compared within 0.0001, since 0.1 has no exact float form.
            if (Math.Abs(ShellCost(50f) - 7f) > 0.0001f || Math.Abs(ShellCost(0f) - 2f) > 0.0001f ||
                Math.Abs(ShellCost(float.NaN) - 2f) > 0.0001f) fail = "cena osłony";
            else if (Math.Abs(BubbleCost(50f) - 7f) > 0.0001f || BubbleCost(-5f) != 2f) fail = "cena bańki";
            else if (BankAdd(15f, 10f) != ShellBankCap || BankWant(5f) != 15f || BankWant(30f) != 0f)
                fail = "bufor osłony";
            else if (!BubbleTakes(true, true, false, false) ||
                     BubbleTakes(true, true, true, false) || BubbleTakes(true, true, false, true) ||
                     BubbleTakes(true, false, false, false) || BubbleTakes(false, true, false, false))
                fail = "co bańka zatrzymuje";
            else if (!ShellStopsShot(true, false) || ShellStopsShot(false, false) || ShellStopsShot(true, true) ||
                     ShellStopsShot(false, true)) fail = "pociski osłony";

            detail = fail ?? "osłona 2 + 0,1×obrażenia (bufor 20 Y, także za wrogi pocisk), bańka 2 s + 0,1 s×obrażenia, strzały ze środka przechodzą";
            return fail == null;
        }

        #endregion
    }
}
