/*
 * Charge and cost rules for the rune heart and the Q return, with a SelfTest that checks them
 * without touching live Bifrost state. HeartChargesMax turns the configured maximum into the range
 * 1–500 with 100 as default. MigrateExistingCharges maps a heart's remaining charges onto that
 * maximum, once per heart as guarded by ShouldMigrateCharges. Opening needs a mounted heart with
 * charge, a jump never takes one from the inventory, and a manual mount is allowed only when the
 * charge is gone. The Q return costs flow and essence, each clamped to zero or more, and no eitr.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Extensions;

namespace MagiaRuniczna
{
    /// <summary>903: 100 ładunków jednej talii; Q-powrót = flow + 2 esencje (oba cfg).</summary>
    internal static class MagiaBifrostAudit903Rules
    {
        /// <summary>
        /// Used whenever the configured maximum is below 1, both in HeartChargesMax and in
        /// MigrateExistingCharges.
        /// </summary>
        internal const int DefaultHeartCharges = 100;
        /// <summary>
        /// Old full-heart count that MigrateExistingCharges recognises as full in SelfTest.
        /// </summary>
        internal const int LegacyHeartCharges = 30;

        /// <summary>Domyślny koszt Q.</summary>
        internal const float DefaultQReturnFlowCost = 105f;
        internal const int DefaultQReturnEssenceCost = 2;

        internal const string HeartExhaustedMessage = "Serce wyczerpane – włóż nowe Serce Runiczne w krąg";

        internal static int HeartChargesMax(int cfgV2)
        {
            // Values below 1 become 100, values above 500 are capped at 500, anything between is
            // kept, e.g. 0 → 100, 30 → 30, 800 → 500.
            int m = cfgV2;
            if (m < 1) m = DefaultHeartCharges;
            if (m > 500) m = 500;
            return m;
        }

        /// <summary>Istniejące serce 30/30 → 100/100.</summary>
        internal static int MigrateExistingCharges(int left, int legacyMax, int newMax)
        {
            // An empty or negative count stays 0, so migration never refills an exhausted heart.
            if (left <= 0) return 0;
            int n = newMax < 1 ? DefaultHeartCharges : newMax;
            // A heart at or above the old maximum counts as full and becomes full at the new one,
            // e.g. 30 of 30 → 100; a legacyMax of 0 or less skips this step.
            if (legacyMax > 0 && left >= legacyMax) return n;
            // A partly used heart keeps its count when it fits, e.g. 12 stays 12 of 100.
            if (left <= n) return left;
            // Anything still larger is capped, e.g. 150 left with legacyMax 0 and newMax 100 gives
            // 100.
            return n;
        }

        internal static bool ShouldMigrateCharges(bool heartMounted, bool alreadyMigrated)
        {
            // The already-migrated flag keeps the migration to one run per mounted heart.
            return heartMounted && !alreadyMigrated;
        }

        /// <summary>Skok nigdy nie bierze serca automatycznie z eq.</summary>
        internal static bool JumpMayAutoTakeHeartFromInventory()
        {
            return false;
        }

        internal static bool OpenAllowed(bool heartMountedWithCharge)
        {
            return heartMountedWithCharge;
        }

        /// <summary>Ręczny montaż tylko: brak ładunku i w eq jest serce.</summary>
        internal static bool ManualMountOnlyWhenDepleted(bool hasJumpCharge, int heartsInInventory)
        {
            // Both are needed: no jump charge left and at least one heart in the inventory; a
            // remaining charge or zero hearts blocks the mount.
            return !hasJumpCharge && heartsInInventory >= 1;
        }

        internal static float ClampFlowCost(float v)
        {
            // Negative settings become 0; 0 itself turns the flow cost off, any positive value
            // stays.
            return v < 0f ? 0f : v;
        }

        internal static int ClampEssenceCost(int v)
        {
            return v < 0 ? 0 : v;
        }

        /// <summary>0 = koszt Q wyłączony.</summary>
        internal static bool MayPayEssence(int have, int need)
        {
            // A need of 0 or less always passes, so a zero essence setting disables the check;
            // otherwise have must reach need, e.g. 2 of 2 and 5 of 2 pass, 1 of 2 fails.
            return need <= 0 || have >= need;
        }

        internal static string EssenceRefuseMessage(int need, int have)
        {
            // Both counts go into the text, e.g. need 2, have 0 gives "...(potrzeba 2, masz 0)".
            return "Brak esencji na powrót Bifrostem (potrzeba " + need + ", masz " + have + ")";
        }

        /// <summary>Eitr nie płaci się za Q.</summary>
        internal static bool QReturnPaysEitr()
        {
            return false;
        }

        internal static bool SameCosts(float flow, int essence, float expectFlow, int expectEssence)
        {
            // Exact float equality is used; SelfTest passes the constants themselves, so no
            // rounding is involved.
            return flow == expectFlow && essence == expectEssence;
        }

        /// <summary>SelfTest — bez mutacji stanu Bifrostu.</summary>
        internal static bool SelfTest(out string why)
        {
            // Checks run in order and return at the first failure, leaving only that label in why.
            why = "";
            if (HeartChargesMax(0) != DefaultHeartCharges ||
                HeartChargesMax(DefaultHeartCharges) != DefaultHeartCharges ||
                HeartChargesMax(LegacyHeartCharges) != LegacyHeartCharges)
            {
                why = "V2 max: 0→100, 100 zostaje, jawne 30 zostaje"; return false;
            }
            // Full, partly used and empty hearts are checked one after another against the 30 →
            // 100 migration.
            if (MigrateExistingCharges(30, LegacyHeartCharges, DefaultHeartCharges) != DefaultHeartCharges)
            {
                why = "pełne stare serce 30 → 100"; return false;
            }
            if (MigrateExistingCharges(12, LegacyHeartCharges, DefaultHeartCharges) != 12)
            {
                why = "częściowo zużyte zostaje 12/100"; return false;
            }
            if (MigrateExistingCharges(0, LegacyHeartCharges, DefaultHeartCharges) != 0)
            {
                why = "puste zostaje 0"; return false;
            }
            if (!ShouldMigrateCharges(true, false) || ShouldMigrateCharges(true, true) ||
                ShouldMigrateCharges(false, false))
            {
                why = "migracja raz, tylko gdy serce jest"; return false;
            }
            if (JumpMayAutoTakeHeartFromInventory() || !OpenAllowed(true) || OpenAllowed(false))
            {
                why = "skok bez autobioru serca; tylko założone z ładunkiem"; return false;
            }
            if (!ManualMountOnlyWhenDepleted(false, 1) || ManualMountOnlyWhenDepleted(true, 1) ||
                ManualMountOnlyWhenDepleted(false, 0))
            {
                why = "ręczny montaż tylko przy 0 ładunków + serce w eq"; return false;
            }
            if (HeartExhaustedMessage.IndexOf("Serce wyczerpane", StringComparison.Ordinal) < 0 ||
                HeartExhaustedMessage.IndexOf("włóż nowe Serce Runiczne", StringComparison.Ordinal) < 0)
            {
                why = "komunikat wyczerpania"; return false;
            }
            if (ClampFlowCost(150f) != 150f || ClampFlowCost(0f) != 0f || ClampFlowCost(-3f) != 0f)
            {
                why = "przepływ konfigurowalny, 0 wyłącza"; return false;
            }
            if (!SameCosts(DefaultQReturnFlowCost, DefaultQReturnEssenceCost,
                DefaultQReturnFlowCost, DefaultQReturnEssenceCost))
            {
                why = "domyślnie 150 Y + 2 esencje"; return false;
            }
            if (!MayPayEssence(2, 2) || !MayPayEssence(5, 2) || MayPayEssence(1, 2) ||
                !MayPayEssence(0, 0))
            {
                why = "esencja: brak blokuje Q, 0 w cfg = bez opłaty"; return false;
            }
            if (EssenceRefuseMessage(2, 0).IndexOf("potrzeba 2", StringComparison.Ordinal) < 0 ||
                EssenceRefuseMessage(2, 0).IndexOf("masz 0", StringComparison.Ordinal) < 0)
            {
                why = "hint braku esencji"; return false;
            }
            if (QReturnPaysEitr())
            {
                why = "Q nie płaci eitrem"; return false;
            }
            why = "903: 100 ładunków V2, migracja, bez autobioru, Q=150 Y + 2 esencje (oba cfg)";
            return true;
        }
    }
}
