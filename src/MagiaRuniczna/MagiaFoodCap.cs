/*
 * Works out the food-slot limit at runtime. When an external food-slot plugin is found, through
 * reflection or the plugin registry, its static limit field is read on every request; otherwise a
 * fixed own limit of 4 is used. Detection happens once, lazily, on the first property access or
 * explicit Ensure call. The rules class holds the constants and pure helpers that keep a read
 * value within 1..7, size the HUD food icons and test for a free slot, plus a self test of them.
 */
using System;
using BepInEx.Bootstrap;

namespace MagiaRuniczna
{
    /// <summary>0.40.772: odczyt limitu jedzenia – MaxFoodSlots (stała 1..7) lub własny 4.</summary>
    internal static class MagiaFoodCap
    {
        private static bool s_tried;
        private static System.Reflection.FieldInfo s_maxField;
        private static bool s_logged;

        internal static bool ExternalPresent
        {
            // True when either the limit field was found or the plugin id is registered, so the
            // plugin can count as present even if its field could not be read.
            get { Ensure(); return s_maxField != null || s_guidPresent; }
        }

        private static bool s_guidPresent;

        /// <summary>Wg MaxFoodSlots gdy obecny (jego CFG), inaczej własne <see cref="MagiaFoodCapRules.MagiaOwnMax"/>.</summary>
        internal static int Max
        {
            get
            {
                Ensure();
                try
                {
                    if (s_maxField != null)
                    {
                        // The field is read on every call, so a change to the value in the other
                        // plugin takes effect without a restart.
                        object v = s_maxField.GetValue(null);
                        // A value outside 1..7, or a value that is not an int, falls back to the
                        // own limit of 4.
                        if (v is int i) return MagiaFoodCapRules.ResolveMax(i, MagiaFoodCapRules.MagiaOwnMax);
                    }
                }
                catch (Exception ex) { MagiaLog.Site("MagiaFoodCap.Max", ex); }

                return MagiaFoodCapRules.MagiaOwnMax;
            }
        }

        internal static void Ensure()
        {
            if (s_tried) return;
            // Set before any lookup, so a failed detection is not retried, and the Max read inside
            // the log message below does not re-enter detection.
            s_tried = true;
            try
            {
                // Tries the assembly-qualified name first, then scans every loaded assembly.
                Type t = Type.GetType("MaxFoodSlots.MaxFoodSlots, MaxFoodSlots")
                         ?? FindType("MaxFoodSlots.MaxFoodSlots");
                try
                {
                    s_guidPresent = Chainloader.PluginInfos != null
                        && Chainloader.PluginInfos.ContainsKey("M2Valheim.MaxFoodSlots");
                }
                catch (Exception ex) { MagiaLog.Site("MagiaFoodCap.Guid", ex); }

                // The field may be public or private but must be static, since it is read with a
                // null target.
                if (t != null)
                    s_maxField = t.GetField("MaxFood",
                        System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.NonPublic
                        | System.Reflection.BindingFlags.Static);
                if (!s_logged)
                {
                    s_logged = true;
                    MagiaRunicznaPlugin.Log?.LogInfo(s_maxField != null || s_guidPresent
                        ? "[736-food] MaxFoodSlots wykryty, Max=" + Max + " (Magia ustępuje łatek)"
                        : "[736-food] MaxFoodSlots brak – Magia własne sloty Max=" + MagiaFoodCapRules.MagiaOwnMax);
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaFoodCap.Ensure", ex); }
        }

        private static Type FindType(string full)
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // Passing false makes a missing type return null; an exception from one
                    // assembly is logged and the scan moves on.
                    Type t = a.GetType(full, false);
                    if (t != null) return t;
                }
                catch (Exception ex) { MagiaLog.Site("MagiaFoodCap.FindType", ex); }
            }
            return null;
        }
    }

    /// <summary>0.40.772: reguły limitu – stałe + helpery (selftest).</summary>
    internal static class MagiaFoodCapRules
    {
        internal const int VanillaMax = 3;
        internal const int MagiaOwnMax = 4;
        /// <summary>MaxFoodSlots max (stała 1..7 u nich).</summary>
        internal const int AbsoluteMax = 7;
        internal const int HudCircles = 4;

        /// <summary>Ikony głodu w HUD na tyle miejsc, nie na sztywne 3 – bez tego 4. posiłek znika z ekranu.</summary>
        internal static int HudFoodCircles(int maxFood)
            => maxFood > MagiaOwnMax ? maxFood : MagiaOwnMax;

        internal static int ResolveMax(int fromModOrNeg, int fallback = VanillaMax)
        {
            // For example, -1, 0 or 8 return the fallback, while 1 through 7 pass through
            // unchanged.
            if (fromModOrNeg < 1 || fromModOrNeg > AbsoluteMax)
                return fallback;
            return fromModOrNeg;
        }

        internal static bool HasFreeSlot(int foodCount, int maxFood)
            => foodCount >= 0 && foodCount < ResolveMax(maxFood, MagiaOwnMax);

        /// <summary>Magia łata CanEat/EatFood tylko wtedy, gdy nie ma MaxFoodSlots.</summary>
        internal static bool MagiaShouldPatch(bool maxFoodSlotsPresent)
            => !maxFoodSlotsPresent;

        /// <summary>
        /// Checks the helpers against fixed expected values and names the first failing group in
        /// detail.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            if (ResolveMax(-1, VanillaMax) != VanillaMax || ResolveMax(0, VanillaMax) != VanillaMax || ResolveMax(8, VanillaMax) != VanillaMax)
            { detail = "fallback"; return false; }
            if (ResolveMax(MagiaOwnMax, VanillaMax) != MagiaOwnMax || ResolveMax(1, VanillaMax) != 1 || ResolveMax(AbsoluteMax, VanillaMax) != AbsoluteMax)
            { detail = "mod max"; return false; }
            if (ResolveMax(-1, MagiaOwnMax) != MagiaOwnMax)
            { detail = "magia fallback"; return false; }
            if (HudFoodCircles(VanillaMax) != MagiaOwnMax || HudFoodCircles(MagiaOwnMax) != MagiaOwnMax
                || HudFoodCircles(AbsoluteMax) != AbsoluteMax || HudFoodCircles(1) != MagiaOwnMax)
            { detail = "hud circles max"; return false; }
            if (!HasFreeSlot(VanillaMax, MagiaOwnMax) || HasFreeSlot(MagiaOwnMax, MagiaOwnMax)
                || !HasFreeSlot(2, VanillaMax) || HasFreeSlot(VanillaMax, VanillaMax))
            { detail = "free"; return false; }
            if (!MagiaShouldPatch(false) || MagiaShouldPatch(true))
            { detail = "yield"; return false; }
            detail = "ok"; return true;
        }
    }
}
