/*
 * Pure dictionary rules for removing the old enchantment. They define which custom-data keys count
 * as enchantment, how those keys are removed, how a stored charge is carried over for a refund,
 * and who may rewrite a chest. StripData_NEW reads the charge, removes every key in Keys, and
 * stamps the data with KeyStrip, so later calls and LooksEnchantedData_NEW treat it as done. The
 * _OLD methods remove or check without a marker or refund. SelfTest runs both kinds on the same
 * input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MagiaRuniczna
{
    /// <summary>
    /// Old enchant strip rules: enchant keys are removed, the item gets the MR_Ench_Strip marker,
    /// and any charge is kept under KeyRefundCharge for the Pas refund.
    /// Books are handled by MagiaEnchant.StripBook – this file covers wearable/general items.
    /// </summary>
    internal static class MagiaOldEnchantStripRules
    {
        internal const string BlockMsg = "Stare zaklinanie wyłączone – użyj Pasa runicznego";
        /// <summary>
        /// Every enchantment key a strip removes. KeyCharge and KeyName are among them, so the
        /// charge must be read before removal.
        /// </summary>
        internal static readonly string[] Keys = new string[]
        {
            "MR_Ench_Rune", "MR_Ench_Charge", "MR_Ench_Ver",
            "MR_Ench_Name", "MR_Ench_Efekt", "MR_Ench_Poziom",
            "MR_Ench_Esencja", "MR_Ench_Wl"
        };
        /// <summary>
        /// Marker written after a strip. While it is present, StripData_NEW and
        /// LooksEnchantedData_NEW treat the data as finished.
        /// </summary>
        internal const string KeyStrip = "MR_Ench_Strip";
        /// <summary>
        /// Holds the kept charge until it is refunded to the belt.
        /// </summary>
        internal const string KeyRefundCharge = "MR_Strip_Charge";
        internal const string KeyCharge = "MR_Ench_Charge";
        internal const string KeyName = "MR_Ench_Name";

        /// <summary>
        /// Removes any Keys present and reports whether anything was removed. The charge is dropped
        /// and no marker is written, so the result looks the same as data that was never enchanted.
        /// </summary>
        internal static bool StripData_OLD(Dictionary<string, string> data)
        {
            if (data == null || data.Count == 0) return false;
            bool any = false;
            for (int i = 0; i < Keys.Length; i++)
                if (data.ContainsKey(Keys[i])) { data.Remove(Keys[i]); any = true; }
            return any;
        }

        /// <summary>
        /// Returns true only when at least one enchant key was removed; empty or already-marked
        /// data returns false and stays unchanged. preservedCharge is 0 unless the charge parses in
        /// the invariant culture to a finite value above zero, so 42,5 yields 0.
        /// </summary>
        internal static bool StripData_NEW(Dictionary<string, string> data, out float preservedCharge)
        {
            preservedCharge = 0f;
            if (data == null || data.Count == 0) return false;
            if (data.ContainsKey(KeyStrip)) return false;
            string ch;
            // Read before the loop below, which deletes KeyCharge.
            if (data.TryGetValue(KeyCharge, out ch) && !string.IsNullOrEmpty(ch))
            {
                float f;
                if (float.TryParse(ch, NumberStyles.Float, CultureInfo.InvariantCulture, out f) &&
                    !float.IsNaN(f) && !float.IsInfinity(f) && f > 0f)
                    preservedCharge = f;
            }
            bool any = false;
            for (int i = 0; i < Keys.Length; i++)
                if (data.ContainsKey(Keys[i])) { data.Remove(Keys[i]); any = true; }
            // Nothing removed means no marker is written, so data without enchant keys is never
            // stamped.
            if (!any) return false;
            data[KeyStrip] = "1";
            if (preservedCharge > 0f)
                data[KeyRefundCharge] = preservedCharge.ToString("0.###", CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>
        /// Discards the kept charge. MagiaOldEnchantStrip.StripItem calls StripData_NEW directly to
        /// get the refund.
        /// </summary>
        internal static bool StripData(Dictionary<string, string> data)
        {
            float _ignored;
            return StripData_NEW(data, out _ignored);
        }

        internal static bool LooksEnchantedData_OLD(Dictionary<string, string> data)
        {
            if (data == null) return false;
            for (int i = 0; i < Keys.Length; i++)
                if (data.ContainsKey(Keys[i])) return true;
            return false;
        }

        internal static bool LooksEnchantedData_NEW(Dictionary<string, string> data)
        {
            if (data == null) return false;
            // Marked data never counts as enchanted, even if enchant keys are present again.
            if (data.ContainsKey(KeyStrip)) return false;
            return LooksEnchantedData_OLD(data);
        }

        internal static bool LooksEnchantedData(Dictionary<string, string> data)
        {
            return LooksEnchantedData_NEW(data);
        }

        /// <summary>Old hook let any loader mutate chest payload (duplication/conflict potential).</summary>
        internal static bool MayStripChest_OLD(bool isOwner)
        {
            return true;
        }

        /// <summary>Only the chest owner rewrites the payload (same owner-gate as Valheim ZNetView.IsOwner).</summary>
        internal static bool MayStripChest_NEW(bool isOwner)
        {
            // Only the chest's network owner may rewrite its contents; ChestPost passes
            // ZNetView.IsOwner in here.
            return isOwner;
        }

        internal static bool SelfTest(out string detail)
        {
            detail = "";
            var a = new Dictionary<string, string>
            {
                { "MR_Ench_Rune", "1" }, { KeyName, "Gromowladny" }, { KeyCharge, "42.5" }
            };
            // Copied before stripping so that StripData_NEW gets the same untouched input that
            // StripData_OLD consumes.
            var bCopy = new Dictionary<string, string>(a);
            // OLD loses charge silently
            if (!StripData_OLD(a)) { detail = "OLD should strip"; return false; }
            if (a.ContainsKey(KeyCharge) || a.ContainsKey(KeyName) || a.ContainsKey("MR_Ench_Rune"))
            { detail = "OLD keys remain"; return false; }
            if (a.ContainsKey(KeyStrip) || a.ContainsKey(KeyRefundCharge))
            { detail = "OLD must lose charge without marker"; return false; }
            if (LooksEnchantedData_OLD(a)) { detail = "OLD after strip still looks"; return false; }
            // second OLD strip finds nothing left
            if (StripData_OLD(a)) { detail = "OLD second strip"; return false; }
            // NEW preserves charge + marker + no-op second call; the name is removed
            float recovered;
            // The charge of 42.5 must come back and be written as the refund string 42.5.
            if (!StripData_NEW(bCopy, out recovered) || Math.Abs(recovered - 42.5f) > 0.001f)
            { detail = "NEW preserve charge got " + recovered.ToString(); return false; }
            if (bCopy.ContainsKey(KeyName) || bCopy.ContainsKey("MR_Ench_Rune") || bCopy.ContainsKey(KeyCharge))
            { detail = "NEW enchant keys remain"; return false; }
            if (!bCopy.ContainsKey(KeyStrip) || bCopy[KeyStrip] != "1")
            { detail = "NEW missing strip marker"; return false; }
            if (!bCopy.ContainsKey(KeyRefundCharge) || bCopy[KeyRefundCharge] != "42.5")
            { detail = "NEW missing refund key"; return false; }
            if (bCopy.ContainsKey(KeyName))
            { detail = "NEW kept name (Telnoza: no)"; return false; }
            if (LooksEnchantedData_NEW(bCopy)) { detail = "NEW looks after strip"; return false; }
            float again;
            // A second call on marked data must return false; this is what stops repeated sweeps
            // from refunding twice.
            if (StripData_NEW(bCopy, out again)) { detail = "NEW second strip must no-op"; return false; }
            // chest gate
            if (!MayStripChest_OLD(false) || MayStripChest_NEW(false) || !MayStripChest_NEW(true))
            { detail = "chest owner gate"; return false; }
            detail = "ok773 strip FAIL-old loseCharge PASS-new keep42.5+marker no-loop; name stripped per Telnoza";
            return true;
        }
    }
}
