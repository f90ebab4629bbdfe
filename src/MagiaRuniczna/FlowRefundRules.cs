/*
 * Filters refund amounts so that, when the setting is on, the pour kinds Gebo, Pillar and Altar
 * refund 0. Every other kind, and every kind while the setting is off, passes through unchanged. A
 * self-test checks this across all RefundKind values.
 */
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
    /// <summary>Zwrot po wlewie z przepływu.</summary>
    internal static class FlowRefundRules {
        internal const string Key = "ZwrotPoWlewieZPrzeplywuV1";

        /// <summary>Samotest flow-only: zwrot po wlewie z przepływu.</summary>
        internal static bool SelfTest(out string detail) {
            detail = null;
            string why = null;
            int n = 0;
            n++;
            // wyłączone = kwota bez zmian, każdy rodzaj
            foreach (RefundKind kind in (RefundKind[])Enum.GetValues(typeof(RefundKind))) {
                bool pour = kind == RefundKind.Gebo || kind == RefundKind.Pillar || kind == RefundKind.Altar;
                foreach (float y in new float[] { 0f, 0.4f, 12f, 300f, 5000f, -3f }) {
                    n++;
                    if (Amount(y, kind, false) != y && why == null) {
                        why = "wyłączone = kwota bez zmian (" + kind + " " + y + ")";
                    }
                    n++;
                    if (Amount(y, kind, true) != (pour ? 0f : y) && why == null) {
                        why = "włączone: tylko Gebo/Pillar/Altar = 0 (" + kind + " " + y + ")";
                    }
                }
            }
            // NaN przechodzi bez zmian poza wlewami
            n++;
            // NaN is not cleaned: Cancel with the setting on and Gebo with it off must both return
            // NaN.
            if (!float.IsNaN(Amount(float.NaN, RefundKind.Cancel, true))
                || !float.IsNaN(Amount(float.NaN, RefundKind.Gebo, false)))
                if (why == null) why = "NaN przechodzi bez zmian poza wlewami";
            detail = why != null ? why
                : "zwrot po wlewie z przepływu (" + n + " sprawdzeń)";
            return why == null;
        }
        /// <summary>Czy to wlew: Gebo, Pillar albo Altar.</summary>
        internal static bool IsPourKind(RefundKind k) {
            return k == RefundKind.Gebo || k == RefundKind.Pillar || k == RefundKind.Altar;
        }

        /// <summary>Kwota po filtrze: włączone = 0 dla wlewów, reszta bez zmian.</summary>
        internal static float Amount(float y, RefundKind k, bool on) {
            // Negative and NaN amounts are returned exactly as given unless the kind is a pour and
            // the setting is on.
            return on && IsPourKind(k) ? 0f : y;
        }
    }
}
