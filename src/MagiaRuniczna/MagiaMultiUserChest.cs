/*
 * Detects whether the MultiUserChest plugin is loaded and reads the ignore flag that plugin stores
 * in a container's ZDO. Present is checked lazily once and cached, and Smoke combines that with
 * MagiaBookInventory's busy-flag checks.
 */
using System;
using BepInEx.Bootstrap;

namespace MagiaRuniczna
{
    // ============== 0.40.953 – MultiUserChest: świadomość współdzielenia ==============
    // Wykrywa mod MultiUserChest i skrzynki, które ten mod każe pomijać (znacznik MUC_Ignore w ZDO).
    public static class MagiaMultiUserChest
    {
        public const string Guid = "com.maxsch.valheim.MultiUserChest";
        /// <summary>
        /// Three states: -1 means not yet checked, 1 means the plugin is present and 0 means it is
        /// absent.
        /// </summary>
        static int s_present = -1;

        public static bool Present
        {
            get
            {
                if (s_present < 0) {
                    // A failed lookup is logged and treated as absent, so the check is not
                    // repeated.
                    try { s_present = Chainloader.PluginInfos.ContainsKey(Guid) ? 1 : 0; } catch (Exception ex) { MagiaLog.Site("MagiaMultiUserChest.Present", ex); s_present = 0; }
                    if (s_present == 1) MagiaRunicznaPlugin.Log?.LogInfo("MultiUserChest wykryty – koszty biorą tylko z wolnych skrzyń, przez zwykłe API ekwipunku.");
                }
                return s_present == 1;
            }
        }

        /// <summary>
        /// The ZDO key is the stable hash of "MUC_Ignore", computed once.
        /// </summary>
        static readonly int s_ignore = StringExtensionMethods.GetStableHashCode("MUC_Ignore");

        /// true = skrzynka oznaczona przez MultiUserChest jako pomijana (0.40.954).
        public static bool Ignored(ZNetView nv)
        {
            // A null or invalid view, or a missing ZDO, counts as not ignored; exceptions also
            // give false.
            try { ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                  return z != null && z.GetBool(s_ignore, false); }
            catch (Exception ex) { MagiaLog.Site("MagiaMultiUserChest.Ignored", ex); return false; }
        }

        // Smoke (0.40.953): podaje obecność moda i sprawdza flagi zajętości skrzyń.
        internal static bool Smoke(out string info)
        {
            bool present = Present;
            info = present ? "MultiUserChest obecny" : "MultiUserChest nie zainstalowany";
            // The result depends only on the MagiaBookInventory checks; plugin presence only
            // affects the info text.
            return MagiaBookInventory.BusyFlags(true, false) && MagiaBookInventory.BusyFlags(false, true)
                && !MagiaBookInventory.BusyFlags(false, false) && MagiaBookInventory.ChestBusy(null, null);
        }
    }
}
