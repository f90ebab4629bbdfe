using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Object = UnityEngine.Object;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna {
    /// <summary>Ehwaz: więź z przejęciem z przepływu.</summary>
    internal static class EhwazTakeRules {
        internal const string OnKey = "PrzejecieEhwazV1";

        /// <summary>Identyfikator więzi z id instancji.</summary>
        internal static string Id(int instanceId) {
            return "ehwaz:" + instanceId.ToString();
        }

        /// <summary>Porcja kanału: nie więcej niż brakuje, nie więcej niż stawka × dt.</summary>
        internal static float Step(float rate, float dt, float cost, float paid) {
            // Overpayment is clamped to nothing left, so the portion never goes negative.
            float left = cost - paid;
            if (left < 0f) {
                left = 0f;
            }
            // Example: 30 Y/s over 0.02 s is 0.6 per frame, capped by what is left of the cost
            // (0.1 when 39.9 of 40 is paid).
            float frame = rate * dt;
            return frame < left ? frame : left;
        }

        /// <summary>Rezerwa dla łatki rezerw: przy przejęciu z przepływu 0 (Y się nie gromadzi).</summary>
        internal static float Shown(float reserved, bool on) {
            // With take-from-flow on, Y is never stored, so the reserve shown is always 0.
            return on ? 0f : reserved;
        }

        /// <summary>Samotest Ehwaz (przepływ): przejęcie.</summary>
        internal static bool SelfTest(out string detail) {
            detail = null;
            string why = null;
            int n = 0;
            n++;
            n++;
            if (Id(7) != "ehwaz:7" || Id(7) == Id(8)) {
                if (why == null) why = "identyfikator więzi";
            }
            n++;
            // 30 Y/s przez 0,02 s przy cenie 40 = 0,6/klatkę; dopłaty schodzą aż do 0
            if (Math.Abs(Step(30f, 0.02f, 40f, 0f) - 0.6f) > 0.00001f
                || Math.Abs(Step(30f, 0.02f, 40f, 39.9f) - 0.1f) > 0.0001f
                || Step(30f, 0.02f, 40f, 40f) != 0f || Step(30f, 0.02f, 40f, 45f) != 0f
                || Step(15f, 1f, 8f, 0f) != 8f || Step(0f, 0.02f, 40f, 0f) != 0f) {
                if (why == null) why = "porcja kanału = min(stawka × dt, pozostała cena)";
            }
            n++;
            if (Shown(8f, true) != 0f || Shown(8f, false) != 8f || Shown(0f, true) != 0f) {
                if (why == null) why = "rezerwa dla łatki: 0 przy przejęciu z przepływu, dawna bez";
            }
            detail = why != null ? why
                : "przejęcie Ehwaz z przepływu (" + n + " sprawdzeń)";
            return why == null;
        }
    }
}
