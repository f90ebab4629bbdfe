/*
 * Moves the ExtraSlots mod's hot bars using reflection alone. Ensure looks up, once, the static
 * config entries for the quick, ammo and food bars and the BottomLeft enum value, and caches them
 * in static fields. ApplyOffsets writes anchors and pixel offsets into those entries on every
 * call, but rebuilds the bars through their static MarkDirty methods only when an offset really
 * changed. TickRefresh hashes the local player's inventory at most once per second and forces the
 * same rebuild when the hash changes. A missing type, field or property turns the step that needs
 * it into a no-op.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace MagiaRuniczna
{
    // Napęd przesuwania slotów ExtraSlots (jego publiczne offsety i kotwice pasków skrótów).
    // Offsety ustawiane są przy każdym wywołaniu, a przeliczenie pozycji (MarkDirty) wymuszane
    // tylko przy zmianie. Wszystko przez refleksję, brak typu/pola → no-op (bez ExtraSlots).
    internal static class MagiaExtraSlotsDrive
    {
        /// <summary>
        /// This flag is set before the lookup starts, so resolution is tried only once, even when
        /// it finds nothing or throws.
        /// </summary>
        private static bool s_tried;
        /// <summary>
        /// These fields hold the config entry objects read from the static fields, not FieldInfo,
        /// so later reads and writes go through each entry's Value property.
        /// </summary>
        private static object s_quickOff, s_ammoOff, s_foodOff; // FieldEntry<Vector2>
        private static object s_quickAnc, s_ammoAnc, s_foodAnc; // FieldEntry<ElementAnchor>
        private static object s_foodSpace;
        private static object s_quickSpace;
        private static object s_ammoSpace;
        private static Type s_vec2;
        /// <summary>
        /// A boxed enum value from Enum.Parse. It stays null when no matching enum was found, which
        /// makes SetAnc a no-op.
        /// </summary>
        private static object s_bottomLeft; // ExtraSlots.ElementAnchor.BottomLeft
        // Ostatnio zażądane offsety: Set+MarkDirty przeliczają pozycje tylko przy zmianie.
        private static Vector2 s_lastQ, s_lastA, s_lastF;
        /// <summary>
        /// Stays false until the first ApplyOffsets call, so that first call always counts as a
        /// change and triggers MarkDirty.
        /// </summary>
        private static bool s_haveLast;
        // Co najwyżej raz na sekundę czytam sygnaturę ekwipunku i tylko przy jej zmianie
        // wymuszam przeliczenie pasków (MarkDirty).
        private static float s_invAt;
        /// <summary>
        /// int.MinValue means no signature has been taken yet, so TickRefresh stores the first
        /// computed signature without treating it as a change.
        /// </summary>
        private static int s_invSig = int.MinValue;

        internal static void Ensure()
        {
            if (s_tried) return;
            s_tried = true;
            try
            {
                // Tries the assembly-qualified name in the assembly named ExtraSlots first, then
                // falls back to scanning every loaded assembly.
                Type es = Type.GetType("ExtraSlots.ExtraSlots, ExtraSlots") ?? FindType("ExtraSlots.ExtraSlots");
                if (es == null)
                {
                    MagiaRunicznaPlugin.Log?.LogInfo("[664-hud] ExtraSlots type not found");
                    return;
                }
                // Each entry is null when its field is missing or is not public static; every
                // later reader and writer checks for null.
                s_quickOff = GetField(es, "quickSlotsHotBarOffset");
                s_ammoOff = GetField(es, "ammoSlotsHotBarOffset");
                s_foodOff = GetField(es, "foodSlotsHotBarOffset");
                s_quickAnc = GetField(es, "quickSlotsHotBarAnchor");
                s_ammoAnc = GetField(es, "ammoSlotsHotBarAnchor");
                s_foodAnc = GetField(es, "foodSlotsHotBarAnchor");
                s_foodSpace = GetField(es, "foodSlotsElementSpace");
                s_quickSpace = GetField(es, "quickSlotsElementSpace");
                s_ammoSpace = GetField(es, "ammoSlotsElementSpace");
                s_vec2 = typeof(Vector2);
                // ElementAnchor szukany przez refleksję we wszystkich załadowanych assembly.
                s_bottomLeft = FindBottomLeft();
                // The foodSpace value logged here falls back to 70 when the entry cannot be read.
                MagiaRunicznaPlugin.Log?.LogInfo("[664-hud] ExtraSlots drive q=" + (s_quickOff != null) + " food=" + (s_foodOff != null) + " ancBL=" + (s_bottomLeft != null) + " foodSpace=" + ReadFloat(s_foodSpace, 70f));
            }
            catch (Exception e) { MagiaLog.Site("MagiaExtraSlotsDrive.Ensure", e); }
        }

        private static object GetField(Type es, string name)
        {
            FieldInfo fi = es.GetField(name, BindingFlags.Public | BindingFlags.Static);
            // Passes a null target because the field is static; a missing field gives null instead
            // of throwing.
            return fi?.GetValue(null);
        }

        private static object FindBottomLeft()
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                // An assembly whose types cannot be listed is logged and skipped, and the search
                // carries on with the next one.
                try { types = a.GetTypes(); } catch (Exception e) { MagiaLog.Site("MagiaExtraSlotsDrive.AncAsm", e); continue; }
                foreach (Type t in types)
                {
                    if (t == null || !t.IsEnum || t.Name != "ElementAnchor") continue;
                    // Accepts only an enum named ElementAnchor whose full name contains
                    // ExtraSlots; the first such enum that defines BottomLeft is used.
                    if (t.FullName == null || t.FullName.IndexOf("ExtraSlots", StringComparison.Ordinal) < 0) continue;
                    if (Enum.IsDefined(t, "BottomLeft")) return Enum.Parse(t, "BottomLeft");
                }
            }
            return null;
        }

        private static Type FindType(string full)
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                // With throwOnError false an absent type returns null; any exception raised anyway
                // is logged and the scan continues.
                try { Type t = a.GetType(full, false); if (t != null) return t; }
                catch (Exception e) { MagiaLog.Site("MagiaExtraSlotsDrive.FindType", e); }
            }
            return null;
        }

        /// <summary>
        /// Both accessors call Ensure themselves, so they work before any offsets are applied; they
        /// return 70 when the entry or its value is unavailable.
        /// </summary>
        internal static float FoodElementSpace() { Ensure(); return ReadFloat(s_foodSpace, 70f); }
        internal static float QuickElementSpace() { Ensure(); return ReadFloat(s_quickSpace, 70f); }

        private static float ReadFloat(object entry, float def)
        {
            if (entry == null) return def;
            try
            {
                // A float value is returned as is, a double is narrowed, and any other type falls
                // through to the default.
                PropertyInfo p = entry.GetType().GetProperty("Value");
                if (p == null) return def;
                object v = p.GetValue(entry, null);
                if (v is float f) return f;
                if (v is double d) return (float)d;
            }
            catch (Exception e) { MagiaLog.Site("MagiaExtraSlotsDrive.ReadFloat", e); }
            return def;
        }

        // Kotwice zawsze na BottomLeft, offsety w pikselach; MarkDirty tylko gdy któryś offset
        // zmienił się o więcej niż pół piksela albo przy pierwszym wywołaniu.
        internal static void ApplyOffsets(float quickX, float quickBottom, float ammoX, float ammoBottom, float foodX, float foodBottom)
        {
            Ensure();
            // Anchors are set back to BottomLeft on every call, apart from the change check below.
            SetAnc(s_quickAnc); SetAnc(s_ammoAnc); SetAnc(s_foodAnc);
            // Compares against the previous request before it is overwritten. Example: a quick
            // offset that was (100, 40) and is now (100.4, 40) differs by 0.4 on x, under the
            // threshold, so no rebuild happens unless another bar moved.
            bool changed = !s_haveLast || Diff(s_lastQ, quickX, quickBottom) || Diff(s_lastA, ammoX, ammoBottom) || Diff(s_lastF, foodX, foodBottom);
            // Offsets are written on every call even when unchanged; only the rebuild is skipped.
            Set(s_quickOff, quickX, quickBottom);
            Set(s_ammoOff, ammoX, ammoBottom);
            Set(s_foodOff, foodX, foodBottom);
            s_lastQ = new Vector2(quickX, quickBottom); s_lastA = new Vector2(ammoX, ammoBottom); s_lastF = new Vector2(foodX, foodBottom);
            s_haveLast = true;
            if (!changed) return;
            try
            {
                // A single try covers all three bars, so an exception on one skips the MarkDirty
                // calls after it.
                MarkDirty("ExtraSlots.HotBars.QuickSlotsHotBar");
                MarkDirty("ExtraSlots.HotBars.AmmoSlotsHotBar");
                MarkDirty("ExtraSlots.HotBars.FoodSlotsHotBar");
            }
            catch (Exception e) { MagiaLog.Site("MagiaExtraSlotsDrive.MarkDirty", e); }
        }

        private static bool Diff(Vector2 a, float x, float y)
        {
            // A change must be strictly greater than half a pixel on either axis; a shift of
            // exactly 0.5 counts as unchanged.
            return Mathf.Abs(a.x - x) > 0.5f || Mathf.Abs(a.y - y) > 0.5f;
        }

        internal static void TickRefresh()
        {
            // Throttled on unscaled time, so pausing or changing the time scale does not stretch
            // the one-second interval.
            if (Time.unscaledTime < s_invAt) return;
            s_invAt = Time.unscaledTime + 1f;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            Ensure();
            if (s_quickOff == null && s_foodOff == null) return;
            Inventory inv = p.GetInventory();
            if (inv == null) return;
            // Rolling hash with seed 17 and factor 31 over each item's name hash, stack size, grid
            // position and equipped flag. It depends on item order, and any overflow wraps under
            // C#'s default unchecked arithmetic.
            int sig = 17;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (it == null) continue;
                sig = sig * 31 + (it.m_shared != null ? it.m_shared.m_name.GetHashCode() : 0);
                sig = sig * 31 + it.m_stack;
                sig = sig * 31 + it.m_gridPos.x * 97 + it.m_gridPos.y;
                sig = sig * 31 + (it.m_equipped ? 1 : 0);
            }
            if (sig == s_invSig) return;
            // The first signature only fills the cache, so the first tick that gets this far never
            // forces a rebuild.
            bool first = s_invSig == int.MinValue;
            s_invSig = sig;
            if (first) return;
            try
            {
                MarkDirty("ExtraSlots.HotBars.QuickSlotsHotBar");
                MarkDirty("ExtraSlots.HotBars.FoodSlotsHotBar");
                MarkDirty("ExtraSlots.HotBars.AmmoSlotsHotBar");
            }
            catch (Exception e) { MagiaLog.Site("MagiaExtraSlotsDrive.TickRefresh", e); }
        }

        private static void MarkDirty(string typeName)
        {
            // The type is looked up again on every call rather than cached; a missing hot-bar type
            // or MarkDirty method turns the call into a no-op.
            Type t = Type.GetType(typeName + ", ExtraSlots") ?? FindType(typeName);
            if (t == null) return;
            MethodInfo m = t.GetMethod("MarkDirty", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
            // Called as a static method with no arguments; any exception it throws is caught by
            // the caller's try.
            m?.Invoke(null, null);
        }

        private static void SetAnc(object entry)
        {
            if (entry == null || s_bottomLeft == null) return;
            try { entry.GetType().GetProperty("Value")?.SetValue(entry, s_bottomLeft, null); }
            catch (Exception e) { MagiaLog.Site("MagiaExtraSlotsDrive.SetAnc", e); }
        }

        private static void Set(object entry, float x, float y)
        {
            if (entry == null) return;
            try
            {
                PropertyInfo p = entry.GetType().GetProperty("Value");
                if (p == null) return;
                // Builds a Vector2 through Activator so it can be passed to SetValue without
                // knowing the entry's generic type.
                object v = Activator.CreateInstance(s_vec2, new object[] { x, y });
                p.SetValue(entry, v, null);
            }
            catch (Exception e) { MagiaLog.Site("MagiaExtraSlotsDrive.Set", e); }
        }
    }
}
