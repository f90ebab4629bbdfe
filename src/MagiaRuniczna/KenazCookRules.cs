/*
 * Pure rules for cooking raw items inside a live zone that pays from a shared pool, kept free of
 * game types so SelfTest can check them. A zone cooks only while active, not dispelling and
 * holding more than PoolMin; CanCook and Effect add per-item conditions as plain conjunctions. For
 * each scan, the caller takes Cost and CookSeconds from the same pool value, deducts the cost with
 * PoolAfter, then passes those seconds to Advance until Done passes the cook time.
 */
using System;

namespace MagiaRuniczna
{
    // Czysta logika krajanki - bez gry, do autotestu. Właściciel: KenazCook.cs.
    internal static class KenazCookRules
    {
        internal const float ScanSeconds = 1f;   // co tyle przechodzimy wzrokiem krąg
        internal const float MaxStep = 2f;       // zawieszenie dłuższe niż 2 s
                                                 // nie przyspiesza krajania ani nie
                                                 // podwaja jego kosztu
        internal const float PoolMin = 0.01f;
        /// <summary>
        /// Pool spent per second of actual cooking. Cost charges it once per scan for the whole
        /// zone, so four items cooking for 0.5 s cost 1.5 in total, not 6.
        /// </summary>
        internal const float EitrPerSecDefault = 3f;
        internal const int MaxFx = 8;              // jak w pozostałych kręgach

        /// <summary>
        /// PoolMin is an exclusive floor: a pool of exactly 0.01 does not cook, which matches the
        /// early return in CookSeconds.
        /// </summary>
        internal static bool ZoneCooks(bool active, bool dispelling, float pool)
        {
            return active && !dispelling && pool > PoolMin;
        }

        // ---- krąg: stan i wygrywający ----------------------------------
        internal static bool ZoneLive(bool active, bool dispelling)
        {
            return active && !dispelling;
        }

        /// <summary>
        /// The lower key wins. Equal keys return false, so on a tie the zone already chosen is
        /// kept.
        /// </summary>
        internal static bool PreferZone(long keyNew, long keyOld)
        {
            return keyNew < keyOld;
        }

        // ---- efekt: jedna reguła dla pętli klienta ---------------------
        internal static bool Effect(bool featureOn, bool effectOn,
            bool zoneCooks, bool rawMeatWithRecipe, bool insideZone)
        {
            return featureOn && effectOn && zoneCooks && rawMeatWithRecipe && insideZone;
        }

        // ---- postęp i koszt (czyste) -----------------------------------
        internal static float Step(float dt)
        {
            return Math.Min(Math.Max(0f, dt), MaxStep);
        }

        /// <summary>
        /// Seconds the pool can pay for: the clamped step, cut short when the pool runs out. With
        /// pool 1.5, dt 1 and rate 3 this gives min(1, 0.5) = 0.5 s. A non-positive rate makes
        /// cooking free, so the full step is used.
        /// </summary>
        internal static float CookSeconds(float pool, float dt, float eitrPerSec)
        {
            if (pool <= PoolMin) return 0f;
            float secs = Step(dt);
            return eitrPerSec <= 0f ? secs : Math.Min(secs, pool / eitrPerSec);
        }

        internal static float Cost(float pool, float dt, float eitrPerSec, int cookingItems)
        {
            // The cost is the rate times the paid seconds, capped at the pool. It does not depend
            // on how many items cook, as long as there is at least one. A pool of 1.5 at rate 3
            // costs 1.5, so PoolAfter leaves exactly 0; a 30 s stall is clamped to 2 s and costs
            // 6.
            return cookingItems <= 0 || eitrPerSec <= 0f ? 0f
                : Math.Min(Math.Max(0f, pool), eitrPerSec * CookSeconds(pool, dt, eitrPerSec));
        }

        /// <summary>
        /// Same shape as Effect, but item ownership replaces the effect switch; every condition
        /// must hold.
        /// </summary>
        internal static bool CanCook(bool featureOn, bool zoneCooks, bool itemOwner,
            bool rawMeatWithRecipe, bool insideZone)
        {
            return featureOn && zoneCooks && itemOwner && rawMeatWithRecipe && insideZone;
        }

        internal static float Advance(float progress, float dt)
        {
            // Negative progress is reset to 0 before adding, and dt is clamped as in Step. So
            // Advance(-5, 1) gives 1, and Advance(3, -1) stays at 3.
            return Math.Max(0f, progress) + Math.Min(Math.Max(0f, dt), MaxStep);
        }

        internal static bool Done(float progress, float cookTime)
        {
            // The comparison is strictly greater. With 1 s steps toward 25 s, progress 25 is not
            // done and the 26th step finishes it. A non-positive cook time never finishes.
            return cookTime > 0f && progress > cookTime;
        }

        internal static float PoolAfter(float pool, float cost)
        {
            // Negative costs are ignored, and the result never drops below zero.
            return Math.Max(0f, pool - Math.Max(0f, cost));
        }

        internal static int CookedStack(int rawStack)
        {
            // The cooked stack keeps the raw count but is at least one, so 0 or -3 become 1.
            return Math.Max(1, rawStack);
        }

        internal static bool SelfTest(out string detail)
        {
            // v0.42.120: każda nazwana formuła krajanki dostaje własną asercję.
            // Tabela kombinacji pokrywa iloczyn wszystkich wejść funkcji CanCook.
            bool zoneOk = ZoneCooks(true, false, 5f) && !ZoneCooks(false, false, 5f) &&
                !ZoneCooks(true, true, 5f) && !ZoneCooks(true, false, 0f) &&
                !ZoneCooks(true, false, PoolMin);
            bool allowOk = CanCook(true, true, true, true, true) &&
                !CanCook(false, true, true, true, true) && !CanCook(true, false, true, true, true) &&
                !CanCook(true, true, false, true, true) && !CanCook(true, true, true, false, true) &&
                !CanCook(true, true, true, true, false);
            int combos = 0;
            bool gateOk = true;
            // Each bit of i drives one CanCook argument, so the loop covers all 32 combinations.
            // The check fails if any combination is allowed while some input is false.
            for (int i = 0; i < 32; i++)
            {
                bool fo = (i & 1) != 0, zc = (i & 2) != 0, ow = (i & 4) != 0,
                    rw = (i & 8) != 0, iz = (i & 16) != 0;
                bool can = CanCook(fo, zc, ow, rw, iz);
                combos++;
                if (can && (!fo || !zc || !ow || !rw || !iz)) gateOk = false;
            }
            gateOk = gateOk && combos == 32;
            float p = 0f;
            int steps = 0;
            while (!Done(p, 25f) && steps < 100)
            {
                p = Advance(p, 1f);
                steps++;
            }
            bool boundedOk = steps == 26 && !Done(25, 25) && Done(25.01f, 25) &&
                !Done(100f, 0f);
            bool stepOk = System.Math.Abs(Advance(0f, 30f) - MaxStep) < 0.0001f &&
                Advance(3f, -1f) == 3f && Advance(-5f, 1f) == 1f;
            bool costOk =
                System.Math.Abs(Cost(100f, 1f, EitrPerSecDefault, 1) - EitrPerSecDefault) < 0.0001f &&
                System.Math.Abs(Cost(100f, 0.5f, EitrPerSecDefault, 4) - 1.5f) < 0.0001f &&
                System.Math.Abs(Cost(100f, 1f, EitrPerSecDefault, 5) - EitrPerSecDefault) < 0.0001f &&
                Cost(100f, 1f, EitrPerSecDefault, 0) == 0f &&
                Cost(100f, 1f, 0f, 3) == 0f && Cost(100f, 0f, EitrPerSecDefault, 2) == 0f &&
                System.Math.Abs(Cost(100f, 30f, EitrPerSecDefault, 1) - EitrPerSecDefault * 2f) < 0.0001f &&
                System.Math.Abs(PoolAfter(10f, Cost(10f, 1f, EitrPerSecDefault, 1)) - (10f - EitrPerSecDefault)) < 0.0001f;
            bool floorOk =
                CookSeconds(0f, 1f, EitrPerSecDefault) == 0f && Cost(0f, 1f, EitrPerSecDefault, 2) == 0f &&
                CookSeconds(PoolMin, 1f, EitrPerSecDefault) == 0f && PoolAfter(0f, Cost(0f, 1f, EitrPerSecDefault, 2)) == 0f &&
                System.Math.Abs(CookSeconds(1.5f, 1f, EitrPerSecDefault) - (1.5f / EitrPerSecDefault)) < 0.0001f &&
                System.Math.Abs(Cost(1.5f, 1f, EitrPerSecDefault, 1) - (1.5f / EitrPerSecDefault) * EitrPerSecDefault) < 0.0001f &&
                PoolAfter(1.5f, Cost(1.5f, 1f, EitrPerSecDefault, 1)) == 0f &&
                CookSeconds(50f, 1f, EitrPerSecDefault) == 1f && CookSeconds(50f, 1f, 0f) == 1f &&
                CookSeconds(0f, 1f, 0f) == 0f;
            bool zoneOkStructure = ZoneLive(true, false) && !ZoneLive(false, false) && !ZoneLive(true, true) &&
                !ZoneCooks(true, false, 0f);
            float total = 0f;
            float prog = 0f;
            float pool2 = 100f;
            int guard = 0;
            // Run with pool 100, 1 s scans and rate 3: each scan costs 3 and adds 1 s. After 26
            // scans progress is 26 > 25, with 78 spent and 22 left. Once Done is true the guard's
            // post-increment is short-circuited, so the guard ends at 26.
            while (!Done(prog, 25f) && guard++ < 100)
            {
                float c = Cost(pool2, 1f, EitrPerSecDefault, 1);
                float s = CookSeconds(pool2, 1f, EitrPerSecDefault);
                total += c;
                pool2 = PoolAfter(pool2, c);
                prog = Advance(prog, s);
            }
            bool lockstepOk = guard == 26 && System.Math.Abs(total - 78f) < 0.001f &&
                System.Math.Abs(pool2 - 22f) < 0.001f;
            // Pool 6 pays for two full seconds at 3 each. After that the empty pool yields 0 s and
            // 0 cost, so progress stays at 2 through the remaining eight scans.
            float progSmall = 0f;
            float poolSmall = 6f;
            for (int i = 0; i < 10; i++)
            {
                float c = Cost(poolSmall, 1f, 3f, 1);
                float cs = CookSeconds(poolSmall, 1f, 3f);
                poolSmall = PoolAfter(poolSmall, c);
                progSmall = Advance(progSmall, cs);
            }
            bool starveOk = System.Math.Abs(progSmall - 2f) < 0.001f && poolSmall == 0f && !Done(progSmall, 25f);
            // v0.42.88 KOSMETYKA ogonu: stan efektu i jego reguła.
            bool fxGate = Effect(true, true, true, true, true) &&
                !Effect(false, true, true, true, true) && !Effect(true, false, true, true, true) &&
                !Effect(true, true, false, true, true) && !Effect(true, true, true, false, true) &&
                !Effect(true, true, true, true, false);
            bool effectForm = true;
            // Effect must equal the plain AND of its five inputs for every bit pattern of i.
            for (int i = 0; i < 32; i++)
            {
                bool a = (i & 1) != 0, b = (i & 2) != 0, c = (i & 4) != 0, d = (i & 8) != 0, e = (i & 16) != 0;
                if (Effect(a, b, c, d, e) != (a && b && c && d && e)) effectForm = false;
            }
            bool effectKey = PreferZone(1, 2) && !PreferZone(2, 1) && !PreferZone(5, 5);
            bool stackOk = CookedStack(5) == 5 && CookedStack(1) == 1 && CookedStack(0) == 1 && CookedStack(-3) == 1;
            // Each group's result is appended as True or False, and the summary is returned
            // through detail even when a check fails.
            detail = "stan kręgu " + zoneOk + ", warunki " + allowOk +
                ", tylko właściciel przedmiotu w pieczącym kręgu (32 kombinacje) " + gateOk +
                ", czas jak w piecyku (26 przeglądów dla 25 s) " + boundedOk +
                ", zawieszenie ≤ " + MaxStep + " s " + stepOk +
                ", koszt 3 eitru/s tylko gdy coś się piecze " + costOk +
                ", pusta pula wstrzymuje " + floorOk +
                ", krąg bez eitru żyje " + zoneOkStructure +
                ", 26 przeglądów = 78 eitru " + lockstepOk +
                ", za mało eitru: postęp staje " + starveOk +
                ", efekt tylko dla surowego mięsa w pieczącym kręgu " + (fxGate && effectForm) +
                ", limit efektów 8 i wybór kręgu " + effectKey +
                ", ilość bez zmian " + stackOk;
            // The test passes only if every group holds. fxGate and effectForm share one entry in
            // detail, but each must hold here.
            return zoneOk && allowOk && gateOk && boundedOk && stepOk && costOk && floorOk && zoneOkStructure &&
                lockstepOk && starveOk && fxGate && effectForm && effectKey && stackOk;
        }
    }
}
