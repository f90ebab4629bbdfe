/*
 * Harmony patches on ZNetScene.RemoveObjects. A prefix removes m_instances entries whose ZNetView,
 * or that view's ZDO, is null, and a finalizer swallows NullReferenceExceptions thrown by the
 * method. Apply also hooks AddInstance, ZNetView.OnDestroy and ResetZDO to set a dirty flag, which
 * lets the prefix skip the full scan while nothing has changed. LogDead reports dead entries with
 * deduplication, and reports one prefab hash only once, at Info level. Every step is wrapped in
 * try/catch, so failures are only logged.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna;

// Sprzątamy martwe wpisy m_instances (null ZNetView/ZDO) przed
// ZNetScene.RemoveObjects; NullReferenceException z RemoveObjects połyka
// finalizer (§C: błąd MOD-a nie może zabijać pętli gry).
internal static class ZNetSceneNullGuard
{
    /// <summary>
    /// Reflection fallback for reading m_instances, used when the faster s_ref field reference
    /// could not be created.
    /// </summary>
    private static FieldInfo? s_instances;
    private static bool s_logged;
    /// <summary>
    /// Keys of dead entries already warned about, so each such object is reported once.
    /// </summary>
    private static readonly HashSet<long> s_loggedDead = new HashSet<long>();
    private static HarmonyLib.AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>>? s_ref;
    private static bool s_dirty = true;        // v5.17.0: m_instances mogło się zmienić
    /// <summary>
    /// Entry count after the last scan. If the count differs, the next prefix scans even without a
    /// dirty marker.
    /// </summary>
    private static int s_lastCount = -1;
    private static bool s_markersOk;
    /// <summary>
    /// Time until which scans may be skipped. It is set 1 s ahead after each full scan.
    /// </summary>
    private static float s_safetyAt;
    internal static int FullScans;             // diag v5.17.2: ile razy naprawdę przeszukano m_instances
    internal static int SkippedScans;          //             ile razy pominięto bezpiecznikiem
    /// <summary>
    /// Prefab hash whose dead entries are logged only once, at Info level, rather than as warnings.
    /// </summary>
    private const int ZoneCtrlHash966 = 1703108136; // waniliowy _ZoneCtrl (§20.8)
    /// <summary>
    /// Set by any other dead entry, and raises the one-time summary message from Info to Warning.
    /// </summary>
    private static bool s_ownDead966;          // martwy wpis inny niż _ZoneCtrl → Warning

    /// <summary>
    /// Hooked as a prefix or postfix on the marker methods. It only flags that the next
    /// RemoveObjects prefix must scan.
    /// </summary>
    private static void MarkDirty() { s_dirty = true; }

    internal static void Apply(Harmony harmony)
    {
        try
        {
            s_instances = AccessTools.Field(typeof(ZNetScene), "m_instances");
            MethodInfo? mi = AccessTools.Method(typeof(ZNetScene), "RemoveObjects");
            // If either member is missing, nothing is patched at all.
            if (mi == null || s_instances == null)
            {
                MagiaRunicznaPlugin.Log.LogWarning("ZNetSceneNullGuard: Reflect failed");
                return;
            }
            // v5.17.0: szybkie pole (bez odbicia per klatka) + markery zmiany.
            try { s_ref = AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances"); }
            catch (System.Exception ex) { MagiaLog.Site("ZNetSceneNullGuard.Ref", ex); s_ref = null; }
            try
            {
                var hm = new HarmonyMethod(typeof(ZNetSceneNullGuard), nameof(MarkDirty));
                MethodInfo? addInst = AccessTools.DeclaredMethod(typeof(ZNetScene), "AddInstance");
                MethodInfo? onDest = AccessTools.DeclaredMethod(typeof(ZNetView), "OnDestroy");
                MethodInfo? resetZdo = AccessTools.DeclaredMethod(typeof(ZNetView), "ResetZDO");
                // Markers are enabled only if all three methods exist. Otherwise s_markersOk stays
                // false and every prefix call does a full scan.
                if (onDest != null && resetZdo != null && addInst != null)
                {
                    harmony.Patch(onDest, prefix: hm);
                    harmony.Patch(resetZdo, prefix: hm);
                    harmony.Patch(addInst, postfix: hm);
                    s_markersOk = true;
                }
            }
            catch (System.Exception ex) { s_markersOk = false; MagiaLog.Site("ZNetSceneNullGuard.Markers", ex); }
            // Patched even if the markers or s_ref failed, because the prefix falls back to
            // scanning every call and to reflection.
            harmony.Patch(mi,
                prefix: new HarmonyMethod(typeof(ZNetSceneNullGuard), nameof(Prefix)),
                finalizer: new HarmonyMethod(typeof(ZNetSceneNullGuard), nameof(Finalizer)));
            MagiaRunicznaPlugin.Log.LogInfo("ZNetScene.RemoveObjects null-guard applied.");
        }
        catch (System.Exception ex) { MagiaRunicznaPlugin.Log.LogWarning("ZNetSceneNullGuard: " + ex.Message); }
    }

    // v5.9.12 (§20.8.3): czytelny Warning zamiast niszczenia sesji, raz na
    // martwy obiekt. Waniliowy _ZoneCtrl jest zgłaszany tylko raz, jako Info.
    private static void LogDead(string why, ZDO? z, ZNetView? view)
    {
        try
        {
            if (z != null)
            {
                try
                {
                    if (z.GetPrefab() == ZoneCtrlHash966)
                    {
                        MagiaLog.Once(MagiaRunicznaPlugin.Log, "zns.zonectrl966",
                            "ZNetSceneNullGuard: sprzątnięto martwy wpis waniliowego _ZoneCtrl (nieszkodliwe, z gry).",
                            LogLevel.Info);
                        return;
                    }
                }
                catch (System.Exception ex) { MagiaLog.Site("ZNetSceneNullGuard.ZoneCtrl966", ex); }
            }
            s_ownDead966 = true;
            // Uses the view's runtime type name, or "ZDO" or "?" when the view is missing.
            string typeName = view != null ? view.GetType().Name : (z != null ? "ZDO" : "?");
            string prefabHash = "";
            long uid = 0L, id = 0L;
            if (z != null)
            {
                // v5.9.13 (§20.8.5 q1): w trakcie niszczenia ZDO/prefab bywa
                // niedostępny.
                try { prefabHash = z.GetPrefab().ToString(); } catch (System.Exception ex) { MagiaLog.Site("ZNetSceneNullGuard.Prefab", ex); }
                try { uid = z.m_uid.UserID; id = z.m_uid.ID; } catch (System.Exception ex) { MagiaLog.Site("ZNetSceneNullGuard.Uid", ex); }
                // Dedup key built from the user id, the id and the prefab hash text. Entries
                // without a ZDO skip this check and are warned about each time.
                long key = uid * 4099L ^ id * 17L ^ prefabHash.GetHashCode() & int.MaxValue;
                if (!s_loggedDead.Add(key)) return;
            }
            MagiaRunicznaPlugin.Log?.LogWarning(
                "ZNetSceneNullGuard: martwy obiekt " + why + " typ=" + typeName
                + " prefabHash=" + prefabHash + " id=" + uid + ":" + id);
        }
        catch (System.Exception ex) { MagiaLog.Site("ZNetSceneNullGuard.LogDead", ex); }
    }

    // v5.9.8: NRE w RemoveObjects → swallow (§C).
    private static System.Exception? Finalizer(System.Exception? __exception)
    {
        // Returning null tells Harmony the exception is handled. Any other exception is passed on
        // unchanged.
        return __exception is System.NullReferenceException ? null : __exception;
    }

    private static void Prefix(ZNetScene __instance)
    {
        try
        {
            if (__instance == null || s_instances == null) return;
            // v5.17.0: pełne przeszukanie tylko po zmianie m_instances
            // albo co 1 s (bezpiecznik czasowy).
            var dict = s_ref != null
                ? s_ref(__instance)
                : s_instances.GetValue(__instance) as Dictionary<ZDO, ZNetView>;
            if (dict == null || dict.Count == 0) return;
            float rt = Time.unscaledTime;
            // A scan is skipped only if markers work, nothing is dirty, the count is unchanged and
            // the time lies inside the window. The lower bound is 1 s before the last scan, so a
            // clock that moved backward forces a scan.
            if (s_markersOk && !s_dirty && dict.Count == s_lastCount && rt < s_safetyAt && rt >= s_safetyAt - 2f)
            { SkippedScans++; return; }
            s_dirty = false;
            s_safetyAt = rt + 1f;
            FullScans++;
            // Dead keys are gathered during the loop and removed afterward, because removing
            // inside the foreach would change the dictionary being enumerated.
            var dead = (List<ZDO>?)null;
            foreach (var kv in dict)
            {
                if (kv.Value == null) { (dead ?? (dead = new List<ZDO>())).Add(kv.Key); LogDead("view=null", kv.Key, null); continue; }
                // If GetZDO throws, the entry is still treated as dead and removed, but LogDead is
                // not called for it.
                try { if (kv.Value.GetZDO() == null) { (dead ?? (dead = new List<ZDO>())).Add(kv.Key); LogDead("zdo=null", kv.Key, kv.Value); } }
                catch (System.Exception ex) { MagiaLog.Site("ZNetSceneNullGuard#L135", ex); (dead ?? (dead = new List<ZDO>())).Add(kv.Key); }
            }
            // With nothing dead, only the count is recorded for the next skip check.
            if (dead == null) { s_lastCount = dict.Count; return; }
            for (int i = 0; i < dead.Count; i++) dict.Remove(dead[i]);
            s_lastCount = dict.Count;
            // The summary reports only the first cleanup's count. Later cleanups are reported only
            // through LogDead.
            if (!s_logged)
            {
                s_logged = true;
                MagiaLog.Once(MagiaRunicznaPlugin.Log, "zns.null",
                    "ZNetScene: usunięto " + dead.Count + " martwych wpisów m_instances (null ZNetView/ZDO).",
                    s_ownDead966 ? LogLevel.Warning : LogLevel.Info);
            }
        }
        catch (System.Exception ex) { MagiaLog.Site("MagiaRuniczna/ZNetSceneNullGuard.Prefix#1", ex); }
    }
}
