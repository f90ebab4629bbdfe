/*
 * Switches the crafting recipes of the older standalone rune items off or on to match whether the
 * Rune Book is enabled. Hook subscribes ApplyRecipePolicy to Jotunn's items-registered event, and
 * that method either disables or restores each recipe whose item prefab name starts with "RuneOf".
 * TickPolicy only ever disables, at most once every five seconds, so while the book is on, recipes
 * turned back on elsewhere are switched off again. EnabledRuneRecipes counts the matching recipes
 * that are still enabled.
 */
namespace MagiaRuniczna
{
    /// <summary>
    /// Przepisy starych osobnych run: wyłączane, gdy Księga Run jest włączona,
    /// przywracane, gdy jest wyłączona.
    /// </summary>
    public static class MagiaBookRecipes
    {
        /// <summary>
        /// Unscaled time before which TickPolicy returns early; it starts at zero, so the first
        /// tick runs.
        /// </summary>
        private static float s_nextPolicy;

        internal static bool IsOldRuneItem(string prefabName)
        {
            // A null name becomes empty and never matches, and the prefix test ignores case.
            return (prefabName ?? "").StartsWith("RuneOf", System.StringComparison.OrdinalIgnoreCase);
        }

        public static void Hook()
        {
            Jotunn.Managers.ItemManager.OnItemsRegistered += ApplyRecipePolicy;
        }

        internal static void TickPolicy()
        {
            // Unscaled time keeps the five-second throttle running while the game's time scale is
            // changed.
            if (UnityEngine.Time.unscaledTime < s_nextPolicy) return;
            s_nextPolicy = UnityEngine.Time.unscaledTime + 5f;
            if (MagiaBookItem.IsEnabled) DisableOld();
        }

        internal static int EnabledRuneRecipes()
        {
            int n = 0;
            try
            {
                // Returns 0 when the object database is not yet present.
                if (ObjectDB.instance == null) return 0;
                foreach (Recipe rc in ObjectDB.instance.m_recipes)
                {
                    if (rc == null || rc.m_item == null) continue;
                    if (rc.m_enabled && IsOldRuneItem(rc.m_item.name)) n++;
                }
            }
            catch (System.Exception e) { MagiaLog.Site("MagiaBookRecipes.EnabledRuneRecipes#1", e); }
            return n;
        }

        public static void ApplyRecipePolicy()
        {
            if (MagiaBookItem.IsEnabled) DisableOld();
            else EnableOld();
        }

        public static void DisableOld()
        {
            SetOldEnabled(false);
        }

        public static void EnableOld()
        {
            SetOldEnabled(true);
        }

        private static void SetOldEnabled(bool enabled)
        {
            try
            {
                if (ObjectDB.instance == null) return;
                int n = 0;
                foreach (Recipe rc in ObjectDB.instance.m_recipes)
                {
                    if (rc == null || rc.m_item == null) continue;
                    if (!IsOldRuneItem(rc.m_item.name)) continue;
                    // Only recipes whose flag actually changes are counted, so a repeated call
                    // with the same value logs nothing.
                    if (rc.m_enabled != enabled) { rc.m_enabled = enabled; n++; }
                }
                if (n > 0) MagiaRunicznaPlugin.Log.LogInfo(enabled ? "Księga OFF: przywrócono " + n + " przepisów osobnych run." : "Księga ON: wyłączono " + n + " starych przepisów run.");
            }
            catch (System.Exception e) { MagiaRunicznaPlugin.Log.LogWarning("SetOldEnabled: " + e.Message); }
        }

    }
}
