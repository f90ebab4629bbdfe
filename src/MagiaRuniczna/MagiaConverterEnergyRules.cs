/*
 * Models holding a button to turn player energy into essence with a HoldSim. DrainTick moves
 * energy from PlayerY into Acc, and TryQueueCommit moves each full PerEssence from Acc into
 * PendingCommit. The caller settles each pending amount with AckGrant, which counts essence, or
 * NackRefund, which gives the energy back. ClosePanel stops further draining and returns whatever
 * is in Acc and PendingCommit to PlayerY. SelfTestFullOp first runs the cycle self-test, then
 * scripted HoldSim scenarios.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// Zasady pobierania energii przy przytrzymaniu, zatwierdzania 1 esencji i zwrotów.
    /// </summary>
    internal static class MagiaConverterEnergyRules
    {
        /// <summary>
        /// Energy per essence. TryQueueCommit moves exactly this much per essence, and AckGrant
        /// converts paid amounts to essence by dividing by it.
        /// </summary>
        internal const long PerEssence = 1000L;

        internal static bool HoldEndsSameClick_OLD(bool startedOnMouseDown, bool guiButtonReturnsTrueOnMouseUp)
        {
            return startedOnMouseDown && guiButtonReturnsTrueOnMouseUp;
        }

        internal static bool HoldActiveWhilePressed(bool mouseButton0, bool started)
        {
            return started && mouseButton0;
        }

        internal static bool DoubleCharge752(
            bool tickPaidAlready,
            bool requestEnergyPaysAgain)
        {
            return tickPaidAlready && requestEnergyPaysAgain;
        }

        /// <summary>
        /// A per of zero or less always returns false.
        /// </summary>
        internal static bool MayCommitPaid(long paidAcc, long per)
        {
            return paidAcc >= per && per > 0L;
        }

        internal sealed class HoldSim
        {
            /// <summary>
            /// PlayerY is the player's energy pool, and Acc holds drained energy not yet committed.
            /// PendingCommit holds committed amounts awaiting AckGrant or NackRefund, and Refunded
            /// totals energy given back.
            /// </summary>
            internal float PlayerY;
            internal float Acc;
            internal long EssenceGranted;
            internal long Refunded;
            internal long PendingCommit;
            internal bool Closed;

            internal HoldSim(float startY)
            {
                PlayerY = startY;
            }

            /// <summary>
            /// Takes up to want from PlayerY, never more than is left, and adds it to Acc. A closed
            /// panel, a non-positive want or an empty pool returns 0 and changes nothing.
            /// </summary>
            internal float DrainTick(float want)
            {
                if (Closed || want <= 0f)
                    return 0f;
                float taken = want;
                if (taken > PlayerY)
                    taken = PlayerY;
                if (taken <= 0f)
                    return 0f;
                PlayerY -= taken;
                Acc += taken;
                return taken;
            }

            internal bool TryQueueCommit(out long paid)
            {
                paid = 0;
                // Acc is truncated to whole units before the comparison, so 999.9 does not commit.
                // One call moves one essence at most, so the tests call it in a loop after each
                // drain.
                if (!MayCommitPaid((long)Acc, PerEssence))
                    return false;
                Acc -= PerEssence;
                paid = PerEssence;
                PendingCommit += paid;
                return true;
            }

            /// <summary>Symulacja błędu 752: drugie pobranie pełnej esencji z energii gracza.</summary>
            internal bool TryCommit752Bug(out long paid)
            {
                // Acc is lowered before PlayerY is checked, so a false return from the PlayerY
                // check still leaves Acc reduced by PerEssence. On success PerEssence is taken
                // from PlayerY as well.
                paid = 0;
                if (!MayCommitPaid((long)Acc, PerEssence))
                    return false;
                Acc -= PerEssence;
                if (PlayerY < PerEssence)
                {
                    paid = 0;
                    return false;
                }

                PlayerY -= PerEssence;
                paid = PerEssence;
                PendingCommit += paid;
                return true;
            }

            /// <summary>
            /// Integer division: a paid amount of 1000 adds one essence, and an amount below 1000
            /// adds none.
            /// </summary>
            internal void AckGrant(long paid)
            {
                if (paid <= 0)
                    return;
                PendingCommit -= paid;
                EssenceGranted += paid / PerEssence;
            }

            internal void NackRefund(long paid)
            {
                if (paid <= 0)
                    return;
                PendingCommit -= paid;
                PlayerY += paid;
                Refunded += paid;
            }

            internal void ClosePanel()
            {
                // Setting Closed makes later DrainTick calls return 0. Acc goes back to PlayerY in
                // full, but Refunded records it truncated to whole units.
                Closed = true;
                if (Acc > 0f)
                {
                    PlayerY += Acc;
                    Refunded += (long)Acc;
                    Acc = 0f;
                }

                if (PendingCommit > 0L)
                {
                    PlayerY += PendingCommit;
                    Refunded += PendingCommit;
                    PendingCommit = 0L;
                }
            }
        }

        internal static bool SelfTestFullOp(out string detail)
        {
            detail = "";
            if (!MagiaConverterCycleRules.SelfTest(out detail))
                return false;
            if (!HoldEndsSameClick_OLD(true, true))
            {
                detail = "762 FAIL-old GUI.Button MouseUp";
                return false;
            }

            // A: drenaż 100/tick, zatwierdzenie co 1000
            var s = new HoldSim(2500f);
            while (s.PlayerY > 0f)
            {
                s.DrainTick(100f);
                while (s.TryQueueCommit(out long pc))
                    s.AckGrant(pc);
            }
            if (s.EssenceGranted != 2)
            {
                detail = "A ess " + s.EssenceGranted;
                return false;
            }
            if (Math.Abs(s.Acc - 500f) > 0.01f)
            {
                detail = "A rem " + s.Acc;
                return false;
            }
            if (Math.Abs(s.PlayerY) > 0.01f)
            {
                detail = "A leftY " + s.PlayerY;
                return false;
            }

            // B 752: drugie pobranie nie przechodzi bez energii gracza
            s = new HoldSim(1000f);
            s.DrainTick(1000f);
            if (s.TryCommit752Bug(out _))
            {
                detail = "B should fail second pay";
                return false;
            }
            if (s.EssenceGranted != 0)
            {
                detail = "B no ess";
                return false;
            }
            if (Math.Abs(s.Acc) > 0.01f)
            {
                detail = "B acc burned";
                return false;
            }
            if (Math.Abs(s.PlayerY) > 0.01f)
            {
                detail = "B Y lost without ess";
                return false;
            }

            if (!DoubleCharge752(true, true))
            {
                detail = "B flag";
                return false;
            }

            // C: panel zamknięty po jednym commicie: reszta akumulatora wraca do gracza
            s = new HoldSim(1500f);
            s.DrainTick(1500f);
            if (!s.TryQueueCommit(out long co))
            {
                detail = "C commit";
                return false;
            }
            s.AckGrant(co);
            s.ClosePanel();
            if (s.EssenceGranted != 1)
            {
                detail = "C ess";
                return false;
            }
            if (s.Refunded < 499L)
            {
                detail = "C refund " + s.Refunded;
                return false;
            }
            if (Math.Abs(s.PlayerY - 500f) > 0.01f)
            {
                detail = "C Y " + s.PlayerY;
                return false;
            }

            // D: nack zwrot jeśli wynik nie wszedł
            s = new HoldSim(1000f);
            s.DrainTick(1000f);
            if (!s.TryQueueCommit(out long cp))
            {
                detail = "D commit";
                return false;
            }
            s.NackRefund(cp);
            if (s.EssenceGranted != 0 || Math.Abs(s.PlayerY - 1000f) > 0.01f)
            {
                detail = "D nack";
                return false;
            }

            // E: an empty pool drains nothing.
            var s2 = new HoldSim(0f);
            if (s2.DrainTick(100f) != 0f)
            {
                detail = "E empty";
                return false;
            }

            return true;
        }
    }
}
