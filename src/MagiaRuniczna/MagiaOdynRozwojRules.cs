/*
 * Pure arithmetic for Odyn progression: a State with free points and points in health, stamina and
 * flow, its comma text form, and the rules for earning and spending. Parse and Write both clamp,
 * so any stored text reads back as 0–99 free points and 0–10 per stat. Earn adds a free point only
 * while free points are fewer than the points still placeable. Spend moves one free point into a
 * stat that is below its limit. SelfTest checks these rules on fixed inputs.
 */
using System;

namespace MagiaRuniczna
{
    // Rozwój Odyna - rozdysponowanie punktów w zdrowiu, kondycji i strumieniu
    // przy stałych limitach +50/+50/+5.
    internal static class MagiaOdynRozwojRules
    {
        internal struct State { public int Free, HpPts, StaPts, FlowPts; }

        /// <summary>
        /// customData key; state saved under any other key is not read.
        /// </summary>
        internal const string Key = "MR_OdynRozwojV1";
        /// <summary>
        /// Stat indexes accepted by PointsIn, CanSpend and Spend.
        /// </summary>
        internal const int Hp = 0, Sta = 1, Flow = 2;
        /// <summary>
        /// Bonus per point, so 10 points give +50 health, +50 stamina and +5 flow.
        /// </summary>
        internal const float HpPer = 5f, StaPer = 5f, FlowPer = 0.5f;
        internal const int MaxPer = 10, MaxFree = 99;

        internal static State Parse(string raw)
        {
            State s = default(State);
            if (string.IsNullOrEmpty(raw)) return s;
            string[] parts = raw.Split(',');
            // A missing or non-numeric field reads as 0, so "3" gives Free 3 and no stat points,
            // and fields after the fourth are ignored.
            int Get(int i)
            {
                int v;
                if (i >= parts.Length || !int.TryParse(parts[i].Trim(), out v)) return 0;
                return v;
            }
            s.Free = Clamp(Get(0), MaxFree);
            s.HpPts = Clamp(Get(1), MaxPer);
            s.StaPts = Clamp(Get(2), MaxPer);
            s.FlowPts = Clamp(Get(3), MaxPer);
            return s;
        }
        internal static string Write(State s) =>
            Clamp(s.Free, MaxFree) + "," + Clamp(s.HpPts, MaxPer) + "," +
            Clamp(s.StaPts, MaxPer) + "," + Clamp(s.FlowPts, MaxPer);
        private static int Clamp(int v, int max) => v < 0 ? 0 : (v > max ? max : v);

        internal static int PointsIn(State s, int stat)
        {
            // An unknown stat counts as 0 points.
            switch (stat) { case Flow: return s.FlowPts; case Sta: return s.StaPts; case Hp: return s.HpPts; default: return 0; }
        }
        /// <summary>
        /// This range check means Spend's final else branch only ever sees Flow.
        /// </summary>
        internal static bool CanSpend(State s, int stat) =>
            s.Free > 0 && stat >= Hp && stat <= Flow && PointsIn(s, stat) < MaxPer;

        internal static State Spend(State s, int stat)
        {
            if (!CanSpend(s, stat)) return s;
            s.Free -= 1;
            if (stat == Hp) s.HpPts += 1;
            else if (stat == Sta) s.StaPts += 1;
            else s.FlowPts += 1;
            return s;
        }
        /// <summary>Punkt za ukończone zadanie. Przy pełnym rozwoju punktów nie
        /// przybywa; wolnych najwyżej tyle, ile zostało miejsca.</summary>
        internal static State Earn(State s)
        {
            if (s.HpPts >= MaxPer && s.StaPts >= MaxPer && s.FlowPts >= MaxPer) return s;
            // Headroom is the number of points still placeable. For "2,10,9,7" it is 0+1+3=4, so
            // Free rises from 2 to 3; for "1,10,10,9" it is 1, so Free stays at 1.
            int headroom = (MaxPer - s.HpPts) + (MaxPer - s.StaPts) + (MaxPer - s.FlowPts);
            if (s.Free < (headroom > MaxFree ? MaxFree : headroom)) s.Free += 1;
            return s;
        }
        internal static float BonusHp(State s) => s.HpPts * HpPer;
        internal static float BonusSta(State s) => s.StaPts * StaPer;
        internal static float BonusFlow(State s) => s.FlowPts * FlowPer;

        /// <summary>
        /// Flow is shown with one decimal and the others as whole numbers; free points appear only
        /// when there are some. For example, HpPts 2 shows "zdrowie +10/50".
        /// </summary>
        internal static string Line(State s) =>
            "Rozwój Odyna: zdrowie +" + BonusHp(s).ToString("0") + "/" + (HpPer * MaxPer).ToString("0") +
            " • kondycja +" + BonusSta(s).ToString("0") + "/" + (StaPer * MaxPer).ToString("0") +
            " • przepływ +" + BonusFlow(s).ToString("0.0") + "/" + (FlowPer * MaxPer).ToString("0") + " Y/s" +
            (s.Free > 0 ? " • wolne punkty: " + s.Free : "");

        // Test samokontrolny: puste dane, zapis/odczyt, właściwa alokacja,
        // punkt za zadanie i limity przy hałaśliwym wejściu.
        internal static bool SelfTest(out string detail)
        {
            string fail = null;
            // T keeps only the first failing check.
            void T(bool ok, string what) { if (!ok && fail == null) fail = what; }

            State s = Parse(null);
            T(s.Free == 0 && Write(s) == "0,0,0,0", "pusty zapis");
            s = Earn(s); s = Earn(s);   // 2 zadania
            T(s.Free == 2, "punkt za zadanie");
            s = Spend(s, Hp); s = Spend(s, Flow);
            T(s.Free == 0 && s.HpPts == 1 && s.FlowPts == 1 &&
              BonusHp(s) == 5f && BonusFlow(s) == 0.5f, "przydział punktu");
            T(Spend(s, Sta).StaPts == 0, "bez wolnych punktów nie ma przydziału");

            State full = Parse("5,10,10,10");
            T(Parse(Write(full)).Free == 5 && !CanSpend(full, Hp) &&
              BonusFlow(full) == 5f && BonusHp(full) == 50f && BonusSta(full) == 50f,
              "limity +50/+50/+5 Y/s");
            T(Earn(Parse("0,10,10,10")).Free == 0, "na limicie punktów nie przybywa");
            T(Earn(Parse("0,10,10,9")).Free == 1 && Earn(Parse("1,10,10,9")).Free == 1,
              "wolnych najwyżej tyle, ile miejsca");

            // The non-number reads as 0, 99 clamps to 10, and -4 clamps to 0.
            State hostile = Parse("x,99,-4,3");
            T(hostile.Free == 0 && hostile.HpPts == MaxPer && hostile.StaPts == 0 &&
              hostile.FlowPts == 3, "odporność na zły zapis");
            detail = fail == null ? "rozwój Odyna: punkt za zadanie, +5/+5/+0,5 Y/s, limity 50/50/5" : "BŁĄD: " + fail;
            return fail == null;
        }
    }
}
