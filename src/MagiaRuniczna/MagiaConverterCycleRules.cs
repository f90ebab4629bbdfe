/*
 * Pure rules for one converter charging cycle. DueUnits turns elapsed time into whole energy
 * units. Portion caps them by available energy and remaining progress. AfterPaid then advances
 * progress toward ProgressMax and picks the next state. The caller owns all cycle state (state
 * code, progress, milli remainder, cycle id, last commit id) and passes it in and out, so one tick
 * is DueUnits, then Portion, then subtracting the portion from energy, then AfterPaid. Once
 * progress is full the state is StCommitting, and CommitResult deposits one essence keyed by the
 * cycle id; PauseFrom and ResumeFrom move between charging, paused and waiting.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// Jeden cykl ładowania przetwornika: stan, postęp, porcje energii, zatwierdzenie wyniku po id cyklu.
    /// </summary>
    internal static class MagiaConverterCycleRules
    {
        /// <summary>
        /// Progress a cycle must reach. Each unit of energy paid adds one point of progress, so a
        /// full cycle costs 1000 units.
        /// </summary>
        internal const int ProgressMax = 1000;
        internal const int RatePerSecond = 100;   // jednostki Magii/s ładowania
        internal const int BatchMs = 100;
        /// <summary>
        /// DueUnits counts in thousandths of a unit so that short ticks keep their fraction; 1000
        /// of these make one unit.
        /// </summary>
        internal const int MilliPerUnit = 1000;

        /// <summary>
        /// State codes are plain ints. StateLabel maps them to display text, and any unknown code
        /// reads as idle.
        /// </summary>
        internal const int StIdle = 0;
        internal const int StCharging = 1;
        internal const int StPaused = 2;
        internal const int StWaitingForEnergy = 3;
        internal const int StCommitting = 4;
        internal const int StReady = 5;
        internal const int StBlocked = 6;

        internal const string KeyCyState = "mr_prz_cyst";
        internal const string KeyCyProg = "mr_prz_cypr";
        internal const string KeyCyId = "mr_prz_cyid";
        internal const string KeyCyOwner = "mr_prz_cyow";
        internal const string KeyCyVer = "mr_prz_cyver";
        internal const string KeyCyMilli = "mr_prz_cyms";
        internal const string KeyCyCommitId = "mr_prz_cycm";

        internal const string RpcCyCmd = "MR_PrzetwornikCyCmd";
        internal const string RpcCyPay = "MR_PrzetwornikCyPay";

        internal const int CmdStart = 1;
        internal const int CmdPause = 2;
        internal const int CmdResume = 3;

        /// <summary>
        /// Returns Polish display text for a state code; StIdle and every code outside the listed
        /// cases fall to the default label.
        /// </summary>
        internal static string StateLabel(int st)
        {
            switch (st)
            {
                case StCharging: return "Ładowanie";
                case StPaused: return "Wstrzymane";
                case StWaitingForEnergy: return "Brak energii — uzupełnij i wznów";
                case StCommitting: return "Zatwierdzanie wyniku…";
                case StReady: return "Gotowe — 1 Esencja";
                case StBlocked: return "Zablokowane (pełne wyjście / błąd)";
                default: return "Bezczynny";
            }
        }

        /// <summary>
        /// Only StCharging drains energy. Paused, waiting, committing, ready and blocked cycles
        /// take nothing, which is also what ends the self-test loops.
        /// </summary>
        internal static bool IsActiveDrain(int st)
        {
            return st == StCharging;
        }

        /// <summary>
        /// Nie zaczynaj kolejnego cyklu przy istniejącym aktywnym ani przy pełnym wyjściu.
        /// </summary>
        internal static bool MayStart(int st, bool outputHasRoom, bool hasActiveOtherCycle)
        {
            // Another active cycle or a full output refuses a start whatever the state. Otherwise
            // only an idle, ready or blocked cycle may start, never one that is charging, paused,
            // waiting or committing.
            if (hasActiveOtherCycle)
                return false;
            if (!outputHasRoom)
                return false;
            return st == StIdle || st == StReady || st == StBlocked;
        }

        /// <summary>
        /// Ms → całe jednostki drenażu energii; niepełna jednostka zostaje w akumulatorze.
        /// </summary>
        internal static int DueUnits(int dtMs, ref int milliAcc)
        {
            // Negative elapsed time is treated as zero, so a tick can never take units back.
            if (dtMs < 0)
                dtMs = 0;
            // Total in thousandths of a unit: RatePerSecond * MilliPerUnit * dtMs / 1000 is
            // exactly 100 * dtMs, plus the carried remainder; long keeps the product from
            // overflowing int for large dtMs. Example: dtMs 16 with a remainder of 600 gives 2200,
            // so 2 units are returned and 200 is carried.
            long tot = (long)RatePerSecond * MilliPerUnit * dtMs / 1000L
                       + (long)milliAcc;
            int u = (int)(tot / MilliPerUnit);
            // The remainder carries the fraction to the next call, so 600 ticks of 16 ms plus one
            // of 400 ms add up to exactly 1000 units.
            milliAcc = (int)(tot % MilliPerUnit);
            if (u < 0)
                u = 0;
            return u;
        }

        /// <summary>
        /// Zwraca min(należne, dostępna energia, brakujący postęp do pełna).
        /// </summary>
        internal static int Portion(int due, int availableEnergy, int progress)
        {
            // Negative inputs are clamped to zero and progress is capped at ProgressMax, so the
            // result is never negative and never overshoots full progress.
            if (due < 0)
                due = 0;
            if (availableEnergy < 0)
                availableEnergy = 0;
            if (progress < 0)
                progress = 0;
            if (progress > ProgressMax)
                progress = ProgressMax;
            // Example: due 10, energy 5 and progress 998 give need 2 and take 2; with progress 900
            // instead, the energy limit gives 5.
            int need = ProgressMax - progress;
            int take = due;
            if (take > availableEnergy)
                take = availableEnergy;
            if (take > need)
                take = need;
            if (take < 0)
                take = 0;
            return take;
        }

        /// <summary>
        /// Adds the paid portion to progress, capped at ProgressMax, and chooses the next state.
        /// Full progress is checked first and gives StCommitting, even when energy is also
        /// exhausted.
        /// </summary>
        internal static void AfterPaid(
            int progress,
            int paid,
            int availableAfterPay,
            out int newProg,
            out int newState)
        {
            if (progress < 0)
                progress = 0;
            if (paid < 0)
                paid = 0;
            newProg = progress + paid;
            if (newProg > ProgressMax)
                newProg = ProgressMax;
            if (newProg >= ProgressMax)
            {
                newState = StCommitting;
                return;
            }
            // Example: 620 energy at 10 units a tick reaches progress 620 with energy 0 after 62
            // ticks and is still charging; tick 63 pays 0 and switches to waiting. A zero payment
            // with energy left, as from a 0 ms tick, stays charging.
            if (paid == 0 && availableAfterPay <= 0)
            {
                newState = StWaitingForEnergy;
                return;
            }
            newState = StCharging;
        }

        /// <summary>
        /// Only a charging or waiting cycle can be paused. Every other state is returned unchanged,
        /// so pausing twice or pausing a ready cycle has no effect.
        /// </summary>
        internal static int PauseFrom(int st)
        {
            if (st == StCharging || st == StWaitingForEnergy)
                return StPaused;
            return st;
        }

        /// <summary>
        /// Pauza lub oczekiwanie → ładowanie, jeśli jest energia; bez energii → oczekiwanie.
        /// </summary>
        internal static int ResumeFrom(int st, int availableEnergy)
        {
            // Resume changes only a paused or waiting cycle. With no energy it lands in waiting
            // rather than charging.
            if (st != StPaused && st != StWaitingForEnergy)
                return st;
            if (availableEnergy <= 0)
                return StWaitingForEnergy;
            return StCharging;
        }

        /// <summary>
        /// Jedna esencja na id cyklu; ponowne zatwierdzenie tego samego id nie dodaje drugiej.
        /// </summary>
        internal static void CommitResult(
            long cycleId,
            long lastCommitId,
            int out0,
            int out1,
            int maxStack,
            out long newCommitId,
            out int n0,
            out int n1,
            out int newState,
            out bool deposited)
        {
            // Ten cykl już zatwierdzony: tylko raportuj, bez ponownego pakowania
            if (cycleId != 0L && cycleId == lastCommitId)
            {
                // Outputs and commit id come back unchanged with StReady, so committing id 22
                // again after 22 was recorded deposits nothing. A cycle id of 0 never takes this
                // branch.
                newCommitId = lastCommitId;
                newState = StReady;
                n0 = out0;
                n1 = out1;
                deposited = false;
                return;
            }
            // Deposit is asked to place one essence into the two output counts limited by
            // maxStack. On a positive return the outputs and last commit id are kept and the cycle
            // goes to StBlocked, as with both counts at 50 and maxStack 50. Deposit's results a
            // and b are used only otherwise.
            if (MagiaConverterProcessRules.Deposit(out0, out1, 1L, maxStack, out int a, out int b) > 0L)
            {
                n0 = out0;
                n1 = out1;
                newCommitId = lastCommitId;
                newState = StBlocked;
                deposited = false;
                return;
            }
            // Only a successful deposit records cycleId as the last commit id, which is what turns
            // a repeat call with the same id into a report only.
            newCommitId = cycleId;
            n0 = a;
            n1 = b;
            newState = StReady;
            deposited = true;
        }

        /// <summary>
        /// Starts a fresh cycle in StCharging with zero progress and a cleared milli remainder, so
        /// no fraction carries over from an earlier cycle; the caller supplies the new id and
        /// owner.
        /// </summary>
        internal static void BeginCycle(
            long newId,
            long ownerId,
            out int st,
            out int prog,
            out int milli,
            out long id,
            out long owner)
        {
            st = StCharging;
            prog = 0;
            milli = 0;
            id = newId;
            owner = ownerId;
        }

        /// <summary>
        /// Integer percent of ProgressMax, rounded down: progress 620 gives 62 and 999 gives 99, so
        /// 100 shows only at full progress.
        /// </summary>
        internal static int Pct(int prog)
        {
            if (prog <= 0)
                return 0;
            if (prog >= ProgressMax)
                return 100;
            return prog * 100 / ProgressMax;
        }

        /// <summary>Deterministyczny self-test; bez serwera / UI.</summary>
        internal static bool SelfTest(out string detail)
        {
            // Runs the tick pipeline the way a caller would. It returns false with a short code in
            // detail at the first mismatch, or true with "ok". Each loop is bounded at 200 ticks,
            // so a cycle that never leaves charging fails the test instead of hanging.
            detail = "";
            // T1 jedna pełna esencja + commit raz
            int p = 0;
            int mAcc = 0;
            int st = StCharging;
            int y = ProgressMax;
            // T1: 1000 energy at 10 units per 100 ms tick fills progress in 100 ticks, leaving
            // energy 0 and state StCommitting, which ends the loop.
            for (int t = 0; t < 200 && st == StCharging; t++)
            {
                int u = DueUnits(100, ref mAcc);
                int take = Portion(u, y, p);
                y -= take;
                AfterPaid(p, take, y, out p, out st);
            }
            if (p != ProgressMax || st != StCommitting)
            {
                detail = "T1 prog/st " + p + "/" + st;
                return false;
            }
            // Commit id 7 against last commit 0 into empty outputs must deposit exactly one
            // essence and record 7.
            CommitResult(7, 0, 0, 0, 50, out long lci, out int a0, out int a1, out int st2, out bool dep);
            if (!dep || a0 + a1 != 1 || st2 != StReady || lci != 7)
            {
                detail = "T1 commit";
                return false;
            }
            if (y != 0)
            {
                detail = "T1 y " + y;
                return false;
            }

            // T2 brak energii w trakcie, uzupełnienie i wznowienie
            p = 0;
            mAcc = 0;
            st = StCharging;
            y = 620;
            // T2: 620 energy runs out at progress 620. The loop ends on the extra zero-pay tick
            // that sets StWaitingForEnergy.
            for (int t = 0; t < 200 && IsActiveDrain(st); t++)
            {
                int u = DueUnits(100, ref mAcc);
                int take = Portion(u, y, p);
                y -= take;
                AfterPaid(p, take, y, out p, out st);
            }
            if (p != 620 || st != StWaitingForEnergy)
            {
                detail = "T2 wait " + p + "/" + st;
                return false;
            }
            // Refilling with 380 and resuming completes the remaining 380 progress. The milli
            // remainder is kept from the first phase, and it is zero for 100 ms ticks.
            y = 380;
            st = ResumeFrom(st, y);
            for (int t = 0; t < 200 && IsActiveDrain(st); t++)
            {
                int u = DueUnits(100, ref mAcc);
                int take = Portion(u, y, p);
                y -= take;
                AfterPaid(p, take, y, out p, out st);
            }
            if (p != ProgressMax || y != 0)
            {
                detail = "T2 finish " + p + " y=" + y;
                return false;
            }

            // T3 pauza: brak drenażu, postęp bez zmian
            st = StCharging;
            p = 620;
            int pausedE = PauseFrom(StCharging);
            if (pausedE != StPaused)
            {
                detail = "T3 pause";
                return false;
            }
            // The units computed here are discarded. The check is only that a paused state does
            // not drain and that progress stays at 620.
            int dx2 = 0;
            DueUnits(100, ref dx2);
            if (IsActiveDrain(pausedE))
            {
                detail = "T3 drain while paused";
                return false;
            }
            if (p != 620)
            {
                detail = "T3 prog";
                return false;
            }
            // Pause followed by resume with energy must return to charging; resume with no energy
            // must land in waiting.
            if (ResumeFrom(PauseFrom(StCharging), 100) != StCharging)
            {
                detail = "T4 resume";
                return false;
            }
            if (ResumeFrom(StPaused, 0) != StWaitingForEnergy)
            {
                detail = "T4 resume empty";
                return false;
            }

            // T5 nadmiar energii: pobrane tylko do pełna, reszta zostaje
            p = 0;
            mAcc = 0;
            st = StCharging;
            // T5: with 2000 energy only 1000 is taken, because Portion caps at remaining progress.
            // The other 1000 must remain, and the ready state after the commit must not drain.
            y = 2000;
            for (int t = 0; t < 200 && IsActiveDrain(st); t++)
            {
                int u = DueUnits(100, ref mAcc);
                int take = Portion(u, y, p);
                y -= take;
                AfterPaid(p, take, y, out p, out st);
            }
            if (p != ProgressMax)
            {
                detail = "T5 prog";
                return false;
            }
            CommitResult(11, 0, 0, 0, 50, out lci, out a0, out a1, out st, out dep);
            if (st != StReady || a0 + a1 != 1)
            {
                detail = "T5 ready";
                return false;
            }
            if (y != 1000)
            {
                detail = "T5 leftover Y " + y;
                return false;
            }
            if (IsActiveDrain(st))
            {
                detail = "T5 auto cycle";
                return false;
            }

            // T7 zatwierdzenie do pustego wyjścia
            CommitResult(21, 0, 0, 0, 50, out lci, out int zz, out int zq, out st, out dep);
            if (!dep || zz + zq != 1 || st != StReady)
            {
                detail = "T7 out";
                return false;
            }
            // Both counts at 50 with maxStack 50 must block without changing outputs or the last
            // commit id. Repeating id 22 once it is recorded must then report ready without a
            // deposit.
            CommitResult(22, 0, 50, 50, 50, out lci, out int u0, out int u1, out st, out bool d2);
            if (d2 || st != StBlocked || u0 != 50 || u1 != 50 || lci != 0)
            {
                detail = "T8 blocked";
                return false;
            }
            CommitResult(22, 22, 1, 0, 50, out lci, out u0, out u1, out st, out d2);
            if (d2 || st != StReady || lci != 22)
            {
                detail = "T8 idem";
                return false;
            }

            // T10 100 kroków po 100 ms oraz 600 kroków po 16 ms + 400 ms → po 1000 jednostek
            int ma10 = 0;
            int mb = 0;
            int tot10 = 0;
            for (int i = 0; i < 100; i++)
            {
                tot10 += DueUnits(100, ref ma10);
            }
            int tot400 = 0;
            for (int i = 0; i < 600; i++)
                tot400 += DueUnits(16, ref mb);
            tot400 += DueUnits(400, ref mb);
            if (tot10 != 1000)
            {
                detail = "T10 u1 " + tot10;
                return false;
            }
            if (Math.Abs(tot400 - 1000) > 2)
            {
                detail = "T10 u2 " + tot400;
                return false;
            }

            // MayStart must refuse a full output and a cycle already charging, and allow an idle
            // cycle with room.
            if (MayStart(StIdle, false, false))
            {
                detail = "maystart full out";
                return false;
            }
            if (!MayStart(StIdle, true, false))
            {
                detail = "maystart idle";
                return false;
            }
            if (MayStart(StCharging, true, false))
            {
                detail = "maystart while charging";
                return false;
            }

            // The run also requires HoldEndsSameClick_OLD to return true for two true inputs.
            if (!MagiaConverterEnergyRules.HoldEndsSameClick_OLD(true, true))
            {
                detail = "FAIL-old hold";
                return false;
            }
            detail = "ok";
            return true;
        }
    }
}
