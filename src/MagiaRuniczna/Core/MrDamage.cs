/*
 * Computes rune damage as a flat amount plus a share of the target's maximum health, limited by a
 * cap, and derives stacking multipliers and eitr cost. Scaling rules are built from MrSpec keys on
 * first request and cached by id. PctPart clamps the level and applies the boss factor and cap,
 * Total adds the flat part, and Cost charges the percentage part at a reduced rate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna.Core
{
    internal sealed class MrScaleRule
    {
        public string Id;
        public float[] Pct = new float[4];
        public float Cap;                 // górny limit części procentowej (wartość)
        public float BossFactor;
        public float BossCap;             // limit dla bossów

        public static MrScaleRule FromSpec(string id)
        {
            var r = new MrScaleRule { Id = id };
            // Keys are id + ".pct" for levels 1 to 4, stored at index level − 1.
            for (int l = 1; l <= 4; l++) r.Pct[l - 1] = MrSpec.Level(id + ".pct", l, 0f);
            r.Cap = MrSpec.Num(id + ".pulap", 0f);
            r.BossFactor = MrSpec.Num(id + ".boss", 1f / 3f);
            // ".pulapBoss" — jeśli nie podano, bierze Cap / 3.
            r.BossCap = MrSpec.Has(id + ".pulapBoss") ? MrSpec.Num(id + ".pulapBoss", r.Cap / 3f) : r.Cap / 3f;
            return r;
        }
    }

    internal static class MrDamage
    {
        private static readonly Dictionary<string, MrScaleRule> s_rules =
            new Dictionary<string, MrScaleRule>(StringComparer.Ordinal);

        public static MrScaleRule Rule(string id)
        {
            MrScaleRule r;
            // Each id is read from MrSpec once, and later lookups reuse the cached rule.
            if (!s_rules.TryGetValue(id, out r)) { r = MrScaleRule.FromSpec(id); s_rules[id] = r; }
            return r;
        }

        public static float PctPart(MrScaleRule r, int level, float maxHp, bool boss)
        {
            if (r == null || maxHp <= 0f) return 0f;
            // The level is clamped to 1..4, so level 0 uses index 0 and level 7 uses index 3.
            int i = Math.Max(1, Math.Min(4, level)) - 1;
            // Example: maxHp 900, pct 0.06 and boss factor 1/3 give 900·0.06/3 = 18, which is then
            // compared with BossCap.
            float p = maxHp * r.Pct[i] * (boss ? r.BossFactor : 1f);
            float cap = boss ? r.BossCap : r.Cap;
            // cap jako górny limit: jeśli p < cap zostaje p, jeśli p >= cap jest cap.
            return p < cap ? p : cap;
        }

        public static float Total(MrScaleRule r, int level, float flat, float maxHp, bool boss)
        {
            return flat + PctPart(r, level, maxHp, boss);
        }

        public static float StackMultiplier(int sources)
        {
            if (sources <= 1) return 1f;
            float step = MrSpec.Num("stos.krok", 0.25f);
            float max = MrSpec.Num("stos.max", 1.5f);
            // With the fallback step 0.25 and max 1.5, three sources give 1.5, and four give 1.75,
            // which is clamped to 1.5.
            float m = 1f + step * (sources - 1);
            return m < max ? m : max;
        }

        public static float Cost(float flatPart, float pctPart, float eitrPerDamage)
        {
            return flatPart * eitrPerDamage + pctPart * eitrPerDamage * MrSpec.Num("procent.koszt", 0.5f);
        }
    }
}
