/*
 * Keeps the four dig TerrainOp hashes mapped to usable settings while hiding their prefabs from
 * scene lookup and spawning. EnsureRegistered is the shared worker: it is called from the ObjectDB
 * and ZNetScene postfixes, at the start of every settings deserialization, and every 5 s from the
 * driver's Update through TickSweep. For each level it prefers a real TerrainOp and otherwise
 * builds a hidden cfg fallback, then writes the result into s_byHash and ObjectDB. It stops doing
 * work only once FastRegistered sees all four hashes backed by non-fallback ops.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// MagiaTerrainOpFix — keeps the dig TerrainOps MagiaIsazDig_L1..L4 resolvable.
    ///
    /// This patch:
    ///   1. Prefixes TerrainOp.Settings.Deserialize: resolves the hash via
    ///      ObjectDB, its own cache or ZNetScene; for our 4 hashes it falls
    ///      back to cfg settings; unknown hashes return null (throttled log).
    ///   2. Postfixes ObjectDB.CopyOtherDB / UpdateRegisters and
    ///      ZNetScene.Awake (plus a 5 s sweep) to register the real prefab
    ///      (PrefabManager / ZNetScene) or a hidden cfg fallback in both
    ///      ObjectDB.m_terrainOps and m_terrainOpsByHash.
    ///   3. Prefixes ZNetScene.CreateObject(ZDO): blocks spawning our dig
    ///      ZDOs and destroys them.
    ///   4. Prefixes ZNetScene.GetPrefab(int / string): never returns our
    ///      dig prefabs.
    ///   5. Once, destroys legacy hidden stubs named MagiaIsazDig_L*.
    /// </summary>
    internal static class MagiaTerrainOpFix
    {
        /// <summary>
        /// The array index gives the level: index i is level i+1. LevelForHash, EnsureRegistered
        /// and FastRegistered all rely on this order.
        /// </summary>
        private static readonly int[] OurHashes = new int[]
        {
            458743826, // L1
            458743829, // L2
            458743828, // L3
            458743831, // L4
        };

        /// <summary>
        /// Filled by EnsureRegistered; DeserializePrefix checks it second, after ObjectDB, and
        /// pushes any hit back into ObjectDB.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, TerrainOp> s_byHash
            = new System.Collections.Generic.Dictionary<int, TerrainOp>();

        /// <summary>
        /// Set before patching, so Apply patches at most once even if a patch step throws partway.
        /// </summary>
        private static bool s_hooks;
        /// <summary>
        /// Unscaled time of the next sweep; it starts at 0, so the first TickSweep runs
        /// immediately.
        /// </summary>
        private static float s_nextSweep;
        /// <summary>
        /// Ensures the legacy stub sweep runs only on the first EnsureRegistered call.
        /// </summary>
        private static bool s_stubsSwept;
        /// <summary>
        /// Running count of blocked dig ZDOs, used to pace the info log in CreateObjectPrefix.
        /// </summary>
        private static int s_orphansDestroyed;

        // cfg fallback TerrainOp settings per level (when real prefab not ready).
        private static readonly TerrainOp.Settings[] FallbackSettings = new TerrainOp.Settings[5];
        /// <summary>
        /// Indexed by level 1..4, like FallbackSettings; slot 0 is never filled.
        /// </summary>
        private static readonly TerrainOp[] FallbackOps = new TerrainOp[5];
        internal const string PrefabPrefix = "MagiaIsazDig_L";
        /// <summary>
        /// Fallback object names do not start with PrefabPrefix, so the name-based GetPrefab block
        /// and the legacy stub sweep never match them.
        /// </summary>
        private const string CfgPrefix = "__MagiaIsazDigCfg_L";

        public static void Apply(Harmony harmony)
        {
            if (s_hooks) return;
            s_hooks = true;
            try
            {
                // Each target is patched only if reflection finds it; a missing method silently
                // skips that hook.
                MethodInfo deserializeMi = AccessTools.Method(typeof(TerrainOp.Settings), "Deserialize", new Type[] { typeof(ZPackage) });
                if (deserializeMi != null)
                    harmony.Patch(deserializeMi, prefix: new HarmonyMethod(typeof(MagiaTerrainOpFix), nameof(DeserializePrefix)));

                MethodInfo copyMi = AccessTools.Method(typeof(ObjectDB), "CopyOtherDB");
                if (copyMi != null)
                    harmony.Patch(copyMi, postfix: new HarmonyMethod(typeof(MagiaTerrainOpFix), nameof(ObjectDbPostfix)));

                MethodInfo updMi = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
                if (updMi != null)
                    harmony.Patch(updMi, postfix: new HarmonyMethod(typeof(MagiaTerrainOpFix), nameof(ObjectDbPostfix)));

                MethodInfo awakeMi = AccessTools.Method(typeof(ZNetScene), "Awake");
                if (awakeMi != null)
                    harmony.Patch(awakeMi, postfix: new HarmonyMethod(typeof(MagiaTerrainOpFix), nameof(ZNetSceneAwakePost)));

                // Only the single-parameter ZDO overload of CreateObject gets the prefix, and the
                // loop stops at the first match.
                foreach (MethodInfo mi in typeof(ZNetScene).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (mi.Name != "CreateObject") continue;
                    ParameterInfo[] ps = mi.GetParameters();
                    if (ps.Length == 1 && ps[0].ParameterType == typeof(ZDO))
                    {
                        harmony.Patch(mi, prefix: new HarmonyMethod(typeof(MagiaTerrainOpFix), nameof(CreateObjectPrefix)));
                        break;
                    }
                }

                // No break here: both the int and the string single-parameter overloads of
                // GetPrefab are patched in the same pass.
                foreach (MethodInfo mi in typeof(ZNetScene).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (mi.Name != "GetPrefab") continue;
                    ParameterInfo[] ps = mi.GetParameters();
                    if (ps.Length == 1 && ps[0].ParameterType == typeof(int))
                        harmony.Patch(mi, prefix: new HarmonyMethod(typeof(MagiaTerrainOpFix), nameof(GetPrefabHashPrefix)));
                    else if (ps.Length == 1 && ps[0].ParameterType == typeof(string))
                        harmony.Patch(mi, prefix: new HarmonyMethod(typeof(MagiaTerrainOpFix), nameof(GetPrefabNamePrefix)));
                }

                MagiaRunicznaPlugin.Log.LogInfo("MagiaTerrainOpFix 0.32.4 (dig ZDOs blocked; ObjectDB TerrainOp; cfg fallback).");
            }
            catch (Exception ex)
            {
                MagiaRunicznaPlugin.Log.LogError("MagiaTerrainOpFix: " + ex);
            }
        }

        public static bool IsOurHash(int hash)
        {
            for (int i = 0; i < OurHashes.Length; i++)
                if (OurHashes[i] == hash) return true;
            return false;
        }

        /// <summary>
        /// Returns 1..4 by position in OurHashes; an unlisted hash falls through to 4, though both
        /// callers check IsOurHash first.
        /// </summary>
        private static int LevelForHash(int hash)
        {
            for (int i = 0; i < OurHashes.Length; i++)
                if (OurHashes[i] == hash) return i + 1;
            return 4;
        }

        /// <summary>Destroy legacy stubs MagiaIsazDig_L* flagged HideAndDontSave (unless they are the prefab registered in PrefabManager).</summary>
        private static void DestroyLegacyNamedStubs()
        {
            try
            {
                foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>())
                {
                    if (go == null) continue;
                    string n = go.name ?? "";
                    if (!n.StartsWith(PrefabPrefix, StringComparison.Ordinal)) continue;
                    // Both HideAndDontSave bits must be set; objects with only part of that flag
                    // set are left alone.
                    if ((go.hideFlags & HideFlags.HideAndDontSave) != HideFlags.HideAndDontSave) continue;
                    try
                    {
                        GameObject reg = PrefabManager.Instance?.GetPrefab(n);
                        // A stub that is the very object PrefabManager returns for that name is
                        // kept.
                        if (reg != null && reg == go)
                            continue;
                    }
                    catch (Exception e1) { MagiaLog.Site("MagiaTerrainOpFix.DestroyLegacyNamedStubs#1", e1); }
                    // DestroyImmediate is tried first; Destroy is the fallback if it throws.
                    try { UnityEngine.Object.DestroyImmediate(go); }
                    catch (Exception e2) { MagiaLog.Site("MagiaTerrainOpFix.L119", e2); try { UnityEngine.Object.Destroy(go); } catch (Exception e3) { MagiaLog.Site("MagiaTerrainOpFix.DestroyLegacyNamedStubs#2", e3); } }
                    // The log key includes the name, so each stub name is reported separately.
                    MagiaLog.Once(MagiaRunicznaPlugin.Log, "terrainop.legacy." + n,
                        "Usunięto legacy stub " + n + " (0.32.2 collision).", BepInEx.Logging.LogLevel.Info);
                }
            }
            catch (Exception e2) { MagiaLog.Site("MagiaTerrainOpFix.DestroyLegacyNamedStubs#3", e2); }
        }

        /// <summary>
        /// True only if all four hashes map in ObjectDB to non-null ops that are not cfg fallbacks.
        /// While any level still uses a fallback, every EnsureRegistered call retries the real
        /// lookup.
        /// </summary>
        internal static bool FastRegistered()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_terrainOpsByHash == null) return false;
            for (int h = 0; h < OurHashes.Length; h++)
            {
                if (!db.m_terrainOpsByHash.TryGetValue(OurHashes[h], out TerrainOp op) || op == null)
                    return false;
                if (IsFallbackOp(op)) return false;
            }
            return true;
        }

        /// <summary>
        /// Compares by reference against cached fallback ops at levels 1..4.
        /// </summary>
        private static bool IsFallbackOp(TerrainOp op)
        {
            for (int i = 1; i < FallbackOps.Length; i++)
                if ((object)FallbackOps[i] != null && (object)FallbackOps[i] == op)
                    return true;
            return false;
        }

        public static void EnsureRegistered()
        {
            try
            {
                if (!s_stubsSwept)
                {
                    s_stubsSwept = true;
                    DestroyLegacyNamedStubs();
                }
                // Short-circuits the per-level work; this is what keeps the frequent calls from
                // Deserialize and the sweep cheap once everything is real.
                if (FastRegistered()) return;

                for (int level = 1; level <= 4; level++)
                {
                    string prefabName = PrefabPrefix + level;
                    int hash = OurHashes[level - 1];
                    TerrainOp op = FindRealTerrainOp(prefabName);
                    // A real op always wins; the fallback is used only when neither lookup finds
                    // one. Later calls overwrite the entry, so a real op that appears later
                    // replaces the fallback in both maps.
                    if (op == null) op = EnsureCfgFallback(level);
                    if (op != null)
                    {
                        s_byHash[hash] = op;
                        PushToObjectDb(op, hash);
                    }
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Once(MagiaRunicznaPlugin.Log, "terrainop.ensure", "EnsureRegistered: " + ex.Message, BepInEx.Logging.LogLevel.Warning);
            }
        }

        private static TerrainOp FindRealTerrainOp(string name)
        {
            try
            {
                // Tried first: once GetPrefabNamePrefix is patched, the ZNetScene lookup below
                // returns null for names starting with PrefabPrefix.
                GameObject pm = PrefabManager.Instance?.GetPrefab(name);
                if (pm != null)
                {
                    TerrainOp top = pm.GetComponent<TerrainOp>();
                    if (top != null) return top;
                }
            }
            catch (Exception e1) { MagiaLog.Site("MagiaTerrainOpFix.FindRealTerrainOp#1", e1); }
            try
            {
                if (ZNetScene.instance != null)
                {
                    GameObject go = ZNetScene.instance.GetPrefab(name);
                    if (go != null)
                    {
                        TerrainOp op = go.GetComponent<TerrainOp>();
                        if (op != null) return op;
                    }
                }
            }
            catch (Exception e2) { MagiaLog.Site("MagiaTerrainOpFix.FindRealTerrainOp#2", e2); }
            return null;
        }

        private static TerrainOp EnsureCfgFallback(int level)
        {
            // Clamping keeps the index inside the five-slot arrays, so out-of-range levels reuse
            // level 1 or 4.
            level = UnityEngine.Mathf.Clamp(level, 1, 4);
            if (FallbackSettings[level] == null)
            {
                // Per-level tables with slot 0 unused. For level 3, the radius is 1.20 for both
                // raise and paint, and raiseDelta is -1.00, so the op lowers terrain.
                float[] r = new float[] { 0f, 0.85f, 1.00f, 1.20f, 1.40f };
                float[] lowerM = new float[] { 0f, 0.70f, 0.85f, 1.00f, 1.15f };
                FallbackSettings[level] = new TerrainOp.Settings
                {
                    m_level = false,
                    m_raise = true,
                    m_raiseRadius = r[level],
                    m_raiseDelta = -lowerM[level],
                    m_raisePower = 2.5f,
                    m_smooth = false,
                    m_smoothRadius = 0f,
                    m_smoothPower = 0f,
                    m_paintCleared = true,
                    m_paintRadius = r[level],
                    m_paintType = TerrainModifier.PaintType.Dirt
                };
            }
            string name = CfgPrefix + level;
            GameObject go = null;
            try
            {
                // If the cached op is gone, go stays null and a new hidden object is built below.
                if (FallbackOps[level] != null)
                    go = FallbackOps[level].gameObject;
            }
            catch (Exception e1) { MagiaLog.Site("MagiaTerrainOpFix.EnsureCfgFallback#1", e1); }
            if (go == null)
            {
                bool wasDisabled = TerrainOp.m_forceDisableTerrainOps;
                // The global flag is raised only while the object is built and is restored in
                // finally, even if creation throws.
                TerrainOp.m_forceDisableTerrainOps = true;
                try
                {
                    go = new GameObject(name);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    go.hideFlags = HideFlags.HideAndDontSave;
                    // Deactivated before AddComponent, so Unity does not run Awake on the new
                    // TerrainOp.
                    go.SetActive(false);
                    var top = go.AddComponent<TerrainOp>();
                    top.m_settings = FallbackSettings[level];
                    top.m_spawnOnPlaced = null;
                    top.m_chanceToSpawn = 0f;
                }
                finally { TerrainOp.m_forceDisableTerrainOps = wasDisabled; }
            }
            TerrainOp op2 = go.GetComponent<TerrainOp>();
            // Settings are reassigned on every call, so a reused object always points at the
            // cached settings for its level.
            if (op2 != null) op2.m_settings = FallbackSettings[level];
            FallbackOps[level] = op2;
            return op2;
        }

        private static void PushToObjectDb(TerrainOp op, int hash)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || op == null) return;
            try
            {
                // The list gets each op at most once, while the hash entry is always overwritten.
                if (!db.m_terrainOps.Contains(op)) db.m_terrainOps.Add(op);
                db.m_terrainOpsByHash[hash] = op;
            }
            catch (Exception ex)
            {
                MagiaLog.Once(MagiaRunicznaPlugin.Log, "terrainop.push", "PushToObjectDb: " + ex.Message, BepInEx.Logging.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Returns false on every path, so the original Deserialize never runs. The hash is read
        /// here, and resolution goes in order: ObjectDB, s_byHash, ZNetScene prefab, cfg fallback
        /// for our hashes, and finally null.
        /// </summary>
        private static bool DeserializePrefix(ZPackage pkg, ref TerrainOp.Settings __result)
        {
            try
            {
                // Runs before resolving, so the ObjectDB lookup below already sees anything newly
                // registered.
                EnsureRegistered();
                int hash = pkg.ReadInt();
                if (ObjectDB.instance != null && ObjectDB.instance.TryGetTerrainOp(hash, out TerrainOp ok) && ok != null)
                {
                    __result = ok.m_settings;
                    return false;
                }
                if (s_byHash.TryGetValue(hash, out TerrainOp byHash) && byHash != null)
                {
                    __result = byHash.m_settings;
                    PushToObjectDb(byHash, hash);
                    return false;
                }
                if (ZNetScene.instance != null)
                {
                    // For our hashes this patched lookup returns null, so they reach the fallback
                    // branch below if the earlier lookups failed.
                    GameObject prefab = ZNetScene.instance.GetPrefab(hash);
                    if (prefab != null)
                    {
                        TerrainOp top = prefab.GetComponent<TerrainOp>();
                        if (top != null)
                        {
                            __result = top.m_settings;
                            PushToObjectDb(top, hash);
                            return false;
                        }
                    }
                }
                if (IsOurHash(hash))
                {
                    MagiaLog.Once(MagiaRunicznaPlugin.Log, "terrainop.deser." + hash,
                        "TerrainOp hash " + hash + " (MagiaIsazDig_L" + LevelForHash(hash) + ") — cfg fallback (Isaz prefab jeszcze nie gotowy).",
                        BepInEx.Logging.LogLevel.Warning);
                    int lv = LevelForHash(hash);
                    TerrainOp fb = EnsureCfgFallback(lv);
                    // If the fallback object could not be built, the raw cached settings for that
                    // level are still returned.
                    __result = fb != null ? fb.m_settings : FallbackSettings[lv];
                    if (fb != null) PushToObjectDb(fb, hash);
                    return false;
                }
                // The key includes the hash, and 30f is passed as the throttle interval.
                MagiaLog.Throttled(MagiaRunicznaPlugin.Log, "terrainop.unknown." + hash,
                    "Failed to deserialize TerrainOp settings for prefab hash " + hash + " (nie nasz).",
                    30f, BepInEx.Logging.LogLevel.Error);
                // Unknown hashes produce null settings instead of running the original.
                __result = null;
                return false;
            }
            catch (Exception ex)
            {
                MagiaLog.Once(MagiaRunicznaPlugin.Log, "terrainop.deser.ex", "DeserializePrefix: " + ex.Message, BepInEx.Logging.LogLevel.Warning);
                __result = null;
                return false;
            }
        }

        private static void ObjectDbPostfix()
        {
            try { EnsureRegistered(); } catch (Exception e1) { MagiaLog.Site("MagiaRuniczna/MagiaTerrainOpFix.ObjectDbPostfix#1", e1); }
            // Each call has its own try, so a failure in registration does not stop the altar
            // step.
            try { MagiaAltar.EnsureHeartKostkaOnPrefab(); } catch (Exception e2) { MagiaLog.Site("MagiaTerrainOpFix.HeartKostka", e2); }
        }
        private static void ZNetSceneAwakePost()
        {
            try { EnsureRegistered(); } catch (Exception e) { MagiaLog.Site("MagiaTerrainOpFix.ZNetSceneAwakePost#1", e); }
        }

        private static bool GetPrefabHashPrefix(int hash, ref GameObject __result)
        {
            try
            {
                // Hashes that are not ours fall through to the original; an exception also lets
                // the original run.
                if (!IsOurHash(hash)) return true;
                // Dig TerrainOp prefabs are never returned in gameplay.
                __result = null;
                return false;
            }
            catch (Exception e) { MagiaLog.Site("MagiaTerrainOpFix.L334", e); return true; }
        }

    private static bool GetPrefabNamePrefix(string name, ref GameObject __result)
    {
        try
        {
            // Null or empty names are passed on to the original unchanged.
            if (string.IsNullOrEmpty(name)) return true;
            if (!name.StartsWith(PrefabPrefix, StringComparison.Ordinal)) return true;
            // Dig TerrainOp prefab — not resolved by name either.
            __result = null;
            return false;
        }
        catch (Exception e) { MagiaLog.Site("MagiaTerrainOpFix.L347", e); return true; }
    }

    private static bool CreateObjectPrefix(ZDO zdo, ref GameObject __result)
    {
        try
            {
                if (zdo == null) return true;
                int hash = zdo.GetPrefab();
                // Only ZDOs whose prefab hash is one of the four are blocked; all others spawn
                // normally.
                if (!IsOurHash(hash)) return true;

                __result = null;
                s_orphansDestroyed++;
                MagiaLog.Once(MagiaRunicznaPlugin.Log, "terrainop.orphan.block",
                    "Blokuję spawn MagiaIsazDig_* z ZDO (usuwam orphany). Pierwszy hash=" + hash + " L" + LevelForHash(hash) + ".",
                    BepInEx.Logging.LogLevel.Warning);
                try
                {
                    if (ZDOMan.instance != null)
                    {
                        // Ownership is taken first when another peer owns the ZDO; DestroyZDO is
                        // then called either way.
                        if (!zdo.IsOwner())
                        {
                            try { zdo.SetOwner(ZDOMan.GetSessionID()); } catch (Exception e1) { MagiaLog.Site("MagiaRuniczna/MagiaTerrainOpFix.CreateObjectPrefix#1", e1); }
                        }
                        ZDOMan.instance.DestroyZDO(zdo);
                    }
                }
                catch (Exception ex)
                {
                    MagiaLog.Once(MagiaRunicznaPlugin.Log, "terrainop.orphan.destroy", "DestroyZDO: " + ex.Message, BepInEx.Logging.LogLevel.Warning);
                }
                // Logs on the 1st blocked ZDO and then every 50th, for example at counts 1, 50 and
                // 100.
                if (s_orphansDestroyed == 1 || (s_orphansDestroyed % 50) == 0)
                {
                    try { MagiaRunicznaPlugin.Log.LogInfo("MagiaIsazDig orphan ZDOs usunięte: " + s_orphansDestroyed); } catch (Exception e2) { MagiaLog.Site("MagiaRuniczna/MagiaTerrainOpFix.CreateObjectPrefix#2", e2); }
                }
                // The original CreateObject is skipped and the caller receives null for this ZDO.
                return false;
            }
            catch (Exception e) { MagiaLog.Site("MagiaTerrainOpFix#L411", e); return true; }
        }

        public static void TickSweep()
        {
            // Unscaled time keeps the 5 s cadence independent of Time.timeScale; a sweep at 12.0
            // schedules the next for 17.0.
            if (Time.unscaledTime < s_nextSweep) return;
            s_nextSweep = Time.unscaledTime + 5f;
            try { EnsureRegistered(); } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaTerrainOpFix.TickSweep#1", e); }
        }
    }

    /// <summary>
    /// Unity calls Update once per frame while this component is enabled on an active object; that
    /// is what drives TickSweep.
    /// </summary>
    internal class MagiaTerrainOpDriver : MonoBehaviour
    {
        private void Update()
        {
            try { MagiaTerrainOpFix.TickSweep(); } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaTerrainOpFix.Update#1", e); }
        }
    }
}
