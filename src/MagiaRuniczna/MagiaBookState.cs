/*
 * Keeps the local player's Magic Book state in static fields: an unlock level 0–4 for each of 24
 * rune slots, plus the active rune. Both are loaded from and written back to the player's
 * m_customData as invariant-culture strings. Loading is keyed by player ID, so Tick, which the
 * driver calls each frame, reloads after a player change and flushes any dirty state. Setters
 * write through at once via Flush. While LoadFromBody runs, the s_loading flag turns setters into
 * no-ops and stops reads from triggering a reload.
 */
using System;
using System.Globalization;
using BepInEx.Logging;
using MagiaRuniczna.Core;
using UnityEngine;

namespace MagiaRuniczna;

/// <summary>
/// Stan Księgi gracza: który Lv odblokowany i która runa aktywna. Trzymamy w m_customData gracza.
/// Przy załadowaniu gracza wczytywane, zmiany zapisujemy z powrotem w Update.
/// </summary>
public static class MagiaBookState
{
    public const string UnlockPrefix = "MagiaRuniczna_Unlock_";
    public const string ActiveKey = "MagiaRuniczna_ActiveRune";
    public const int MaxLevel = 4;

    /// <summary>
    /// Indexed by (int)MagiaRuneId. The loops below use 24 directly and read MrRunes.All[i] over
    /// the same range.
    /// </summary>
    private static readonly int[] s_unlock = new int[24];
    private static MagiaRuneId s_active = MagiaRuneId.Light;
    private static bool s_loaded;
    private static long s_pid = -1;
    private static bool s_dirty;
    private static bool s_loading;
    /// <summary>
    /// Running count of slots changed by the level migration, summed across every load.
    /// </summary>
    internal static int Migrated;

    public static MagiaRuneId Active => s_active;

    public static string Token(MagiaRuneId id) => MrRunes.All[(int)id].Token;
    /// <summary>Odblokowanie dla zasilania runy.</summary>
    public static int GetUnlock(MagiaRuneId id) =>
        MagiaEnergyLevel.Unlock(GetUnlockRaw(id), MaxLevel);

    /// <summary>Odblokowanie dla opisu i wyboru w Księdze, także przy wybranej innej runie.</summary>
    public static int GetUnlockRaw(MagiaRuneId id)
    {
        int k = (int)id;
        if (k < 0 || k >= s_unlock.Length) return 0;
        // Test mode reports full level for every valid id, but only here; GetStoredUnlock and
        // RaiseUnlock still see the saved value.
        if (MagiaBookItem.IsTestMode) return MaxLevel;
        return GetStoredUnlock(id);
    }

    /// <summary>Zapisana pula odblokowania, także w trakcie Load/Migrate.</summary>
    public static int GetStoredUnlock(MagiaRuneId id)
    {
        // Skipping EnsureLoaded while loading keeps code called during a load from re-entering
        // LoadFrom.
        if (!s_loading) EnsureLoaded();
        int k = (int)id;
        if (k < 0 || k >= s_unlock.Length) return 0;
        return Mathf.Clamp(s_unlock[k], 0, MaxLevel);
    }
    public static bool IsUnlocked(MagiaRuneId id) => GetUnlock(id) >= 1;

    public static void SetUnlock(MagiaRuneId id, int level)
    {
        if (s_loading) return;
        EnsureLoaded();
        int k = (int)id;
        if (k < 0 || k >= s_unlock.Length) return;
        int v = Mathf.Clamp(level, 0, MaxLevel);
        if (s_unlock[k] == v) return;
        s_unlock[k] = v;
        s_dirty = true;
        Flush();
        try
        {
            MagiaLog.Once(MagiaRunicznaPlugin.Log, "book.unlock." + id + ".L" + v,
                v > 0
                    ? "Księga: odblokowano " + id + " – pełne nasycenie"
                    : "Księga: zablokowano " + id,
                LogLevel.Info);
        }
        catch (Exception e) { MagiaLog.Site("MagiaBookState.SetUnlock#1", e); }
    }

    /// <summary>Awansuje odblokowanie (nie obniża).</summary>
    public static void RaiseUnlock(MagiaRuneId id, int level)
    {
        // Compares against the stored value, not the test-mode level. For example, stored 2 with
        // level 1 changes nothing, while level 4 sets 4.
        int cur = GetStoredUnlock(id);
        if (level > cur) SetUnlock(id, level);
    }

    public static void SetActive(MagiaRuneId id)
    {
        if (s_loading) return;
        EnsureLoaded();
        int k = (int)id;
        if (k < 0 || k >= s_unlock.Length) return;
        // Locked runes cannot become active; in test mode every rune passes this check.
        if (GetUnlockRaw(id) < 1) return;
        if (s_active == id) return;

        // When the form lock refuses, a notice is shown and the active rune and dirty flag stay
        // untouched.
        if (!MagiaFormLock.MaySelect(MagiaFormLock.InForm, id))
        {
            MagiaFormLock.Notice();
            return;
        }

        MagiaRuneId prev = s_active;
        s_active = id;
        s_dirty = true;
        Flush();
        try
        {
            MagiaLog.Once(MagiaRunicznaPlugin.Log, "book.select." + id,
                "Księga: wybrano " + id + " L" + GetUnlockRaw(id), LogLevel.Info);
        }
        catch (Exception e) { MagiaLog.Site("MagiaBookState.SetActive#1", e); }
        // Listeners are notified only after the new choice is saved, and they receive the previous
        // rune as well.
        MagiaBookAccess.OnActiveChanged(prev, id);
    }

    /// <summary>Wczytuje z m_customData jeśli jeszcze nie (np. nowa sesja/świat).</summary>
    public static void EnsureLoaded()
    {
        if (s_loading) return;
        Player p = Player.m_localPlayer;
        if (p == null) return;
        long pid = 0;
        try { pid = p.GetPlayerID(); }
        catch (Exception ex) { MagiaLog.Site("MagiaBookState.EnsureLoaded#1", ex); }
        // Reloads when nothing is loaded yet or when the local player ID differs. If GetPlayerID
        // throws, the ID is taken as 0.
        if (s_loaded && s_pid == pid) return;
        LoadFrom(p);
    }

    public static void LoadFrom(Player p)
    {
        if (p == null) return;
        if (s_loading) return;
        // The finally clears the guard even if loading throws, so later setters are not left
        // blocked.
        s_loading = true;
        try { LoadFromBody(p); }
        finally { s_loading = false; }
    }

    private static void LoadFromBody(Player p)
    {
        long pid = 0;
        try { pid = p.GetPlayerID(); }
        catch (Exception e) { MagiaLog.Site("MagiaBookState.LoadFromBody#1", e); }
        // Everything is reset first, so keys missing from m_customData mean locked and the active
        // rune defaults to Light.
        for (int i = 0; i < 24; i++)
            s_unlock[i] = 0;
        s_active = MagiaRuneId.Light;
        try
        {
            var d = p.m_customData;
            if (d != null)
            {
                for (int i = 0; i < 24; i++)
                {
                    string key = UnlockPrefix + MrRunes.All[i].Token;
                    if (d.TryGetValue(key, out string v))
                    {
                        // Non-numeric values keep 0, and numbers are clamped: "7" loads as 4 and
                        // "-1" as 0.
                        if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int lv))
                            s_unlock[i] = Mathf.Clamp(lv, 0, MaxLevel);
                    }
                }
                if (d.TryGetValue(ActiveKey, out string av) && Enum.TryParse(av, true, out MagiaRuneId ar))
                    s_active = ar;
            }
        }
        catch (Exception e)
        {
            MagiaLog.Once(MagiaRunicznaPlugin.Log, "book.load", "BookState load: " + e.Message, LogLevel.Warning);
        }
        // Loaded state and player ID are recorded even when reading failed, so a failed read is
        // not retried until the player changes or state is reset.
        s_loaded = true;
        s_pid = pid;
        s_dirty = false;

        int fixedN = 0;
        for (int i = 0; i < 24; i++)
        {
            // Each slot passes through MagiaBookLevelRules.Migrate. Changed slots mark the state
            // dirty, so the next Tick or Flush writes them back.
            int m = MagiaBookLevelRules.Migrate(s_unlock[i], MaxLevel);
            if (m != s_unlock[i]) { s_unlock[i] = m; fixedN++; }
        }
        if (fixedN > 0)
        {
            s_dirty = true;
            Migrated += fixedN;
            try
            {
                MagiaRunicznaPlugin.Log?.LogInfo(
                    "0.40.586: Księga – " + fixedN + " run z dawnym poziomem 1–3 podniesionych do pełnej mocy (bez poziomów)");
            }
            catch (Exception e) { MagiaLog.Site("MagiaBookState.Migrate", e); }
        }

        int ai = (int)s_active;
        // If the saved active rune is out of range, or locked outside test mode, the lowest-index
        // unlocked rune is chosen. With none unlocked, the active rune is left as loaded.
        if (ai < 0 || ai >= 24 || (s_unlock[ai] < 1 && !MagiaBookItem.IsTestMode))
        {
            for (int i = 0; i < 24; i++)
                if (s_unlock[i] >= 1) { s_active = (MagiaRuneId)i; break; }
        }

        try
        {
            int un = 0;
            for (int i = 0; i < 24; i++) if (s_unlock[i] >= 1) un++;
            MagiaLog.Once(MagiaRunicznaPlugin.Log, "book.load.ok",
                "Księga: załadowano odblokowań=" + un + " aktywna=" + s_active, LogLevel.Info);
        }
        catch (Exception e) { MagiaLog.Site("MagiaBookState.LoadFromBody#2", e); }
    }

    public static void Flush()
    {
        Player p = Player.m_localPlayer;
        if (p == null || !s_dirty) return;
        try
        {
            var d = p.m_customData;
            // With no m_customData the dirty flag stays set, so a later Tick retries the write.
            if (d == null) return;
            // All 24 slots and the active key are rewritten each time, not just the ones that
            // changed.
            for (int i = 0; i < 24; i++)
                d[UnlockPrefix + MrRunes.All[i].Token] = s_unlock[i].ToString(CultureInfo.InvariantCulture);
            d[ActiveKey] = s_active.ToString();
            s_dirty = false;
        }
        catch (Exception e) { MagiaLog.Once(MagiaRunicznaPlugin.Log, "book.flush", "BookState flush: " + e.Message, LogLevel.Warning); }
    }

    internal static void ResetForLogout()
    {
        // Pending changes are saved before unloading, so the next EnsureLoaded reads them back
        // from the player.
        if (s_dirty) { try { Flush(); } catch (Exception e) { MagiaLog.Site("MagiaBookState.ResetForLogout", e); } }
        s_loaded = false;
        s_pid = -1;
    }

    /// <summary>Wołane z drivera: przeładuj po zmianie gracza.</summary>
    public static void Tick()
    {
        // With no player, the load is forgotten, so the next player, even the same one, is read
        // afresh.
        if (Player.m_localPlayer == null) { s_loaded = false; s_pid = -1; return; }
        EnsureLoaded();
        if (s_dirty) Flush();
    }
}
