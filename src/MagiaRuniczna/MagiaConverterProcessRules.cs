/*
 * Holds the pure rules for the point converter: the RPC and key names, the clamped gap and range
 * settings, and the checks and slot arithmetic that callers run around them. Decide walks a fixed
 * refusal order, and RefusalText turns its answer into a player message. IsWorking and IsStale
 * split the working state at the planned end plus StaleSeconds. Deposit, ClaimSlot and
 * ReturnToSlot compute new counts for the two output slots without touching any object, and
 * SelfTest replays worked cases against all of this and reports every failed label.
 */
using System;

namespace MagiaRuniczna
{
    // 932 Przetwornik punktów – pura logika.
    // Clamps: gap 0–60 (default 3), zasięg 1–50 m (default 8).
    internal static class MagiaConverterProcessRules
    {
        /// <summary>
        /// Each RPC and key name below is compared literally in SelfTest, so changing one string
        /// without also changing its check fails the "nazwy" case.
        /// </summary>
        internal const string RpcStart = "MR_PrzetwornikStart";
        /// <summary>The lever shows no hover text of its own (the model clears it).</summary>
        internal const string SwitchHover = "";
        internal const string RpcEnergy = "MR_PrzetwornikEnergy";
        internal const string RpcEnergyNack = "MR_PrzetwornikEnergyNack";
        internal const string RpcTake = "MR_PrzetwornikWez";
        internal const string RpcReceive = "MR_PrzetwornikDaj";
        internal const string RpcReturn = "MR_PrzetwornikZwrot";

        internal const string KeyState = "mr_prz_stan";
        internal const string KeyStart = "mr_prz_start";
        internal const string KeyTime = "mr_prz_czas";
        internal const string KeyEnd = "mr_prz_koniec";
        internal const string KeyResult = "mr_prz_wynik";
        internal const string KeyRemainder = "mr_prz_reszta";
        internal const string KeyEnergyRem = "mr_prz_ergy";
        internal const string KeyTotal = "mr_prz_suma";
        internal const string KeyOut0 = "mr_prz_wy0";
        internal const string KeyOut1 = "mr_prz_wy1";
        /// <summary>
        /// Number of output slots; OutKey maps only slot 1 to its own key and every other index,
        /// including out-of-range ones, to slot 0.
        /// </summary>
        internal const int OutSlots = 2;

        /// <summary>
        /// Values of the state key; only StateWorking is checked by IsWorking and IsStale, so a
        /// resting or done state is never working or stale.
        /// </summary>
        internal const int StateRest = 0;
        internal const int StateWorking = 1;
        internal const int StateDone = 2;

        /// <summary>
        /// Gap and range each have a key, a default and bounds; the clamp methods return the
        /// default, not a bound, for NaN or infinite input.
        /// </summary>
        internal const string GapKey = "PrzetwornikOdstepSekundV1";
        internal const float GapDefault = 3f;
        internal const float GapMin = 0f;
        internal const float GapMax = 60f;

        internal const string RangeKey = "PrzetwornikZasiegProsbyV1";
        internal const float RangeDefault = 8f;
        internal const float RangeMin = 1f;
        internal const float RangeMax = 50f;

        internal const float PauseSeconds = 0.5f;
        internal const float StaleSeconds = 2f;
        internal const float DoneSeconds = 3f;

        /// <summary>
        /// Lever positions returned by LeverTarget: down while working, up otherwise.
        /// </summary>
        internal const float LeverUp = 0f;
        internal const float LeverDown = 100f;

        /// <summary>
        /// Example: NaN gives 3, -1 gives 0, 99 gives 60, and 12.5 stays 12.5.
        /// </summary>
        internal static float ClampGap(float v)
        {
            if (float.IsNaN(v) || float.IsInfinity(v)) return GapDefault;
            if (v < GapMin) return GapMin;
            if (v > GapMax) return GapMax;
            return v;
        }

        /// <summary>
        /// Example: 0 gives 1 and 99 gives 50, but positive infinity gives the default 8 rather
        /// than 50.
        /// </summary>
        internal static float ClampRange(float v)
        {
            if (float.IsNaN(v) || float.IsInfinity(v)) return RangeDefault;
            if (v < RangeMin) return RangeMin;
            if (v > RangeMax) return RangeMax;
            return v;
        }

        // 670: pracuje = state 1 && now<=start+czas+2 s
        internal static bool IsWorking(int state, double nowMs, long startMs,
            long durationMs)
        {
            // The bound is inclusive: with start 500 and duration 500 the state counts as working
            // up to now = 3000 ms, and IsStale takes over from 3001.
            return state == StateWorking &&
                   nowMs <= startMs + durationMs + StaleSeconds * 1000.0;
        }

        internal static bool IsStale(int state, double nowMs, long startMs,
            long durationMs)
        {
            // Exact complement of IsWorking for state 1, so for a working state exactly one of the
            // two is true; any other state makes both false.
            return state == StateWorking &&
                   nowMs > startMs + durationMs + StaleSeconds * 1000.0;
        }

        // Kolejność: disabled → właściciel → okno → praca → odstęp
        // (now−lastEnd<gap*1000) → zasięg (d<=range) → pusto (n>0)
        internal static Refusal Decide(bool enabled, bool owner, bool inUse,
            bool working, double nowMs, long lastEndMs, float gapSeconds,
            float distance, float range, int acceptedStacks)
        {
            // Checks run in this order and the first failure wins, so a disabled converter reports
            // Disabled even when the player is also too far away.
            if (!enabled) return Refusal.Disabled;
            if (!owner) return Refusal.NotOwner;
            if (inUse) return Refusal.InUse;
            if (working) return Refusal.Busy;
            // A lastEndMs of 0 or less skips the cooldown. Example with gap 3: end 8000 and now
            // 10000 give 2000 < 3000, so TooSoon; now 11000 gives 3000, which is not below, so the
            // check passes. A gap clamped to 0 never refuses.
            if (lastEndMs > 0L &&
                nowMs - lastEndMs < ClampGap(gapSeconds) * 1000.0)
                return Refusal.TooSoon;
            // NaN and negative distances are refused; a distance equal to the clamped range still
            // passes.
            if (float.IsNaN(distance) || distance < 0f ||
                distance > ClampRange(range))
                return Refusal.TooFar;
            // Runs last, so an empty converter is reported only after every other check has
            // passed.
            if (acceptedStacks <= 0) return Refusal.Empty;
            return Refusal.Ok;
        }

        internal static string RefusalText(Refusal r)
        {
            // NotOwner and Ok have no case of their own and fall through to the generic default
            // message.
            switch (r)
            {
                case Refusal.Disabled:
                    return "Przetwornik jest wyłączony w ustawieniach serwera.";
                case Refusal.InUse:
                    return "Ktoś ma otwarte okno przetwornika – zamknij je i " +
                           "spróbuj jeszcze raz.";
                case Refusal.Busy:
                    return "Przetwornik już pracuje.";
                case Refusal.TooSoon:
                    return "Przetwornik stygnie – chwilę poczekaj.";
                case Refusal.TooFar:
                    return "Podejdź bliżej do przetwornika.";
                case Refusal.Empty:
                    return "W przetworniku nie ma nic, co ma punkty.";
                default:
                    return "Przetwornik nie może teraz pracować.";
            }
        }

        internal static float LeverTarget(bool working)
        {
            return working ? LeverDown : LeverUp;
        }

        internal static string OutKey(int slot)
        {
            return slot == 1 ? KeyOut1 : KeyOut0;
        }

        // Kolejność: slot #0 → slot #1. Zwraca Esencję bez miejsca.
        internal static long Deposit(int s0, int s1, long essence, int maxStack,
            out int n0, out int n1)
        {
            // Inputs are clamped first: a stack size below 1 becomes 1, slot counts are held to
            // 0..maxStack and negative essence becomes 0, so both outputs stay within 0..maxStack.
            if (maxStack < 1) maxStack = 1;
            if (s0 < 0) s0 = 0;
            if (s1 < 0) s1 = 0;
            if (s0 > maxStack) s0 = maxStack;
            if (s1 > maxStack) s1 = maxStack;
            if (essence < 0L) essence = 0L;
            n0 = s0;
            n1 = s1;

            // Slot 0 is filled before slot 1, and whatever fits nowhere is returned. Example with
            // stack 50: two empty slots and 70 essence give 50 and 20 and return 0; two slots at
            // 50 with 10 essence return all 10.
            int free0 = maxStack - n0;
            if (free0 > 0 && essence > 0L)
            {
                // The cast stays in range because the amount added is never more than free0, which
                // is itself an int.
                int add0 = essence > free0 ? free0 : (int)essence;
                n0 += add0;
                essence -= add0;
            }

            int free1 = maxStack - n1;
            if (free1 > 0 && essence > 0L)
            {
                int add1 = essence > free1 ? free1 : (int)essence;
                n1 += add1;
                essence -= add1;
            }
            return essence;
        }

        /// <summary>
        /// Hands back the whole slot count, reading a negative one as 0, and always reports nothing
        /// left, so the caller takes the slot at once.
        /// </summary>
        internal static int ClaimSlot(int cur, out int left)
        {
            if (cur < 0) cur = 0;
            left = 0;
            return cur;
        }

        internal static int ReturnToSlot(int slotCur, int returned, int maxStack)
        {
            // A returned amount of zero or less adds nothing and only turns a negative count into
            // 0.
            if (returned <= 0) return slotCur >= 0 ? slotCur : 0;
            if (maxStack < 1) maxStack = 1;
            if (slotCur < 0) slotCur = 0;
            // Summing in long keeps a large returned value from overflowing int. The result is
            // capped at maxStack, so 40 plus 20 with stack 50 gives 50, and the extra 10 is not
            // reported back.
            long n = (long)slotCur + returned;
            return n <= maxStack ? (int)n : maxStack;
        }

        internal static bool SelfTest(out string detail)
        {
            // Each failed check clears ok and appends its label to d followed by "; ", so every
            // failure is listed, not just the first.
            string d = "";
            bool ok = true;
            Action<bool, string> chk = (n, s) =>
            {
                if (!n) { ok = false; d += s + "; "; }
            };

            chk(RpcStart == "MR_PrzetwornikStart" &&
                RpcEnergy == "MR_PrzetwornikEnergy" &&
                RpcEnergyNack == "MR_PrzetwornikEnergyNack" &&
                RpcTake == "MR_PrzetwornikWez" &&
                RpcReceive == "MR_PrzetwornikDaj" &&
                RpcReturn == "MR_PrzetwornikZwrot" &&
                KeyState == "mr_prz_stan" && KeyStart == "mr_prz_start" &&
                KeyTime == "mr_prz_czas" && KeyEnd == "mr_prz_koniec" &&
                KeyResult == "mr_prz_wynik" &&
                KeyRemainder == "mr_prz_reszta" &&
                KeyEnergyRem == "mr_prz_ergy" && KeyTotal == "mr_prz_suma" &&
                KeyOut0 == "mr_prz_wy0" && KeyOut1 == "mr_prz_wy1" &&
                GapKey == "PrzetwornikOdstepSekundV1" &&
                RangeKey == "PrzetwornikZasiegProsbyV1", "nazwy");

            // Each Decide case starts from a baseline that passes (distance 2 within range 8, one
            // accepted stack) and changes only the argument under test.
            chk(Decide(true, true, false, false, 10000, 0, 3f, 2f, 8f, 1) ==
                Refusal.Ok, "zwykła prośba");
            chk(Decide(false, true, false, false, 10000, 0, 3f, 2f, 8f, 1) ==
                Refusal.Disabled, "wyłączony");
            chk(Decide(true, false, false, false, 10000, 0, 3f, 2f, 8f, 1) ==
                Refusal.NotOwner, "nie właściciel");
            chk(Decide(true, true, true, false, 10000, 0, 3f, 2f, 8f, 1) ==
                Refusal.InUse, "okno otwarte");
            chk(Decide(true, true, false, true, 10000, 0, 3f, 2f, 8f, 1) ==
                Refusal.Busy, "pracuje");
            // >=: dokładnie 3 s później = znów ok; 0,999 s = TooSoon
            chk(Decide(true, true, false, false, 10000, 8000, 3f, 2f, 8f, 1) ==
                Refusal.TooSoon &&
                Decide(true, true, false, false, 11000, 8000, 3f, 2f, 8f, 1) ==
                Refusal.Ok &&
                Decide(true, true, false, false, 10999, 8000, 3f, 2f, 8f, 1) ==
                Refusal.TooSoon, "odstęp 3 s");
            // d<=range: 8 = ok, 8.5 = TooFar; NaN/−1 = TooFar
            chk(Decide(true, true, false, false, 10000, 0, 3f, 8.5f, 8f, 1) ==
                Refusal.TooFar &&
                Decide(true, true, false, false, 10000, 0, 3f, 8f, 8f, 1) ==
                Refusal.Ok &&
                Decide(true, true, false, false, 10000, 0, 3f, float.NaN, 8f, 1) ==
                Refusal.TooFar &&
                Decide(true, true, false, false, 10000, 0, 3f, -1f, 8f, 1) ==
                Refusal.TooFar, "zasięg 8 m");
            chk(Decide(true, true, false, false, 10000, 0, 3f, 2f, 8f, 0) ==
                Refusal.Empty, "pusto");
            // gap<=0 → no cooldown nawet tuż po koniec
            chk(Decide(true, true, false, false, 10000, 0, 0f, 2f, 8f, 1) ==
                Refusal.Ok &&
                Decide(true, true, false, false, 10000, 9999, 0f, 2f, 8f, 1) ==
                Refusal.Ok, "odstęp 0 = bez ograniczenia");

            // 670 pracuje: do planowanego KOŃCA + 2 s
            chk(IsWorking(1, 1000, 500, 500) &&
                IsWorking(1, 3000, 500, 500) &&
                !IsWorking(1, 3001, 500, 500) &&
                !IsWorking(0, 1000, 500, 500) &&
                !IsWorking(2, 1000, 500, 500), "pracuje: do planowanego końca + 2 s");
            chk(IsStale(1, 3001, 500, 500) && !IsStale(1, 3000, 500, 500) &&
                !IsStale(2, 9999, 500, 500) && !IsStale(0, 9999, 500, 500), "porzucony stan");

            // Clamps
            chk(ClampGap(float.NaN) == 3f && ClampGap(-1f) == 0f &&
                ClampGap(99f) == 60f && ClampRange(0f) == 1f &&
                ClampRange(99f) == 50f &&
                ClampRange(float.PositiveInfinity) == 8f, "granice kluczy");

            // Dźwignia: pracuje→100, inaczej→0
            chk(LeverTarget(true) == 100f && LeverTarget(false) == 0f,
                "dźwignia");

            // The Deposit cases cover fill order and overflow: 70 into two empty 50-stacks, 10
            // into two full ones, and 5 topping up the first slot.
            long e;
            int n0, n1;
            e = MagiaConverterProcessRules.Deposit(0, 0, 70, 50, out n0, out n1);
            chk(n0 == 50 && n1 == 20 && e == 0, "deposit 70→50+20");
            e = MagiaConverterProcessRules.Deposit(50, 50, 10, 50, out n0, out n1);
            chk(n0 == 50 && n1 == 50 && e == 10, "deposit full overflow");
            e = MagiaConverterProcessRules.Deposit(40, 0, 5, 50, out n0, out n1);
            chk(n0 == 45 && n1 == 0 && e == 0, "deposit into first");

            int f;
            chk(ClaimSlot(12, out f) == 12 && f == 0 && ReturnToSlot(0, 12, 50) == 12 &&
                ReturnToSlot(40, 20, 50) == 50, "claim/return");
            // 623: dwa osobne sloty
            chk(OutKey(0) == KeyOut0 && OutKey(1) == KeyOut1,
                "623 wyjście RPC/klucze");

            // On success detail holds a fixed summary; on failure it holds the accumulated labels.
            detail = ok
                ? "odmowy + 623 wyjście Esencji (2 sloty ZDO)"
                : d;
            return ok;
        }

        /// <summary>
        /// Outcome of Decide; the members after Ok follow the order in which Decide checks them.
        /// </summary>
        internal enum Refusal
        {
            Ok,
            Disabled,
            NotOwner,
            InUse,
            Busy,
            TooSoon,
            TooFar,
            Empty
        }
    }
}
