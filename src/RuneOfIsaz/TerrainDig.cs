/*
 * Builds four terrain-lowering TerrainOp prefabs, one per level, and uses them or an IsazShape
 * edit to dig where a player aims. RegisterPrefabs copies placement FX from the game's digg
 * prefab, then creates or reuses each level prefab. Each prefab has its network view removed, gets
 * lowering, smoothing and dirt-paint settings, and its TerrainOp is registered with ObjectDB under
 * its name's hash. PrefabFor registers lazily, so callers may ask for a prefab before registration
 * has run. One chosen radius in _chosen is shared by all levels; RadiusNow clamps it and
 * NudgeRadius steps it. TryDigAt and SpawnWith check ward access and no-build locations before
 * touching terrain.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using MagiaRuniczna;

namespace RuneOfIsaz
{
    internal static class TerrainDig
    {
        internal const string PrefabPrefix = "MagiaIsazDig_L";
        private static bool _registered;
        private static EffectList _copiedFx;
        /// <summary>
        /// Indexed by level 1 to 4; slot 0 stays null.
        /// </summary>
        private static readonly UnityEngine.GameObject[] Prefabs = new UnityEngine.GameObject[5];
        /// <summary>
        /// A value below zero means no radius has been chosen yet, and RadiusNow then seeds it from
        /// the current level's dig radius.
        /// </summary>
        private static float _chosen = -1f;

        // ── Rejestracja ──────────────────────────────────────────────────

        internal static void RegisterPrefabs()
        {
            // _registered is set only after all four prefabs are built, so an exception leaves it
            // false and a later PrefabFor call retries.
            if (_registered) return;
            try
            {
                TryCopyFxFromDigg();
                for (int L = 1; L <= 4; L++)
                {
                    float radius = RuneOfIsazPlugin.DigRadiusFor(L);
                    float depth  = RuneOfIsazPlugin.DigDepthFor(L);
                    Prefabs[L] = CreateOrReuseDigPrefab(PrefabPrefix + L, radius, depth);
                }
                _registered = true;
                // Each TerrainOp is pushed into ObjectDB again after the creation pass. When
                // ObjectDB.instance is null, the push does nothing.
                for (int L = 1; L <= 4; L++)
                    if (Prefabs[L] != null)
                        PushTerrainOpToObjectDb(Prefabs[L].GetComponent<TerrainOp>(), PrefabPrefix + L);
                RuneOfIsazPlugin.Log.LogInfo("Isaz TerrainDig 0.32.3: MagiaIsazDig_L1–L4 (reuse-safe, ObjectDB, no ZNetView).");
            }
            catch (Exception e)
            {
                RuneOfIsazPlugin.Log.LogError("Isaz TerrainDig register: " + e);
            }
        }

        /// <summary>Bez klonowania digg_v2. Kopiujemy tylko FX.</summary>
        private static void TryCopyFxFromDigg()
        {
            try
            {
                // Lookup order is digg_v2, then digg, each first among registered prefabs and then
                // in the Jotunn cache. The first non-null result wins.
                GameObject digg =
                    PrefabManager.Instance.GetPrefab("digg_v2") ??
                    PrefabManager.Cache.GetPrefab<GameObject>("digg_v2") ??
                    PrefabManager.Instance.GetPrefab("digg") ??
                    PrefabManager.Cache.GetPrefab<GameObject>("digg");
                if (digg == null) return;
                TerrainOp src = digg.GetComponent<TerrainOp>() ?? digg.GetComponentInChildren<TerrainOp>();
                // Only the placed-effect list is taken. Without one, _copiedFx stays null and new
                // prefabs keep their own effect.
                if (src != null && src.m_onPlacedEffect != null)
                    _copiedFx = src.m_onPlacedEffect;
                RuneOfIsazPlugin.Log.LogInfo("Isaz TerrainDig: FX copied from " + digg.name + " (prefab itself not cloned).");
            }
            catch (Exception e)
            {
                RuneOfIsazPlugin.Log.LogWarning("Isaz TerrainDig FX: " + e.Message);
            }
        }

        // ── Bezpieczne zakładanie prefabu (reuse + ObjectDB + brak ZNetView) ─

        private static GameObject FindExisting(string name)
        {
            // Tries three sources in order, each in its own try so a failure in one still lets the
            // next run: Jotunn's prefab list, the ZNetScene prefab table, and finally every loaded
            // GameObject. In that last scan only a match that carries a TerrainOp is accepted.
            try
            {
                GameObject p = PrefabManager.Instance?.GetPrefab(name);
                if (p != null) return p;
            }
            catch (Exception e) { MagiaLog.Site("TerrainDig.FindExisting#1", e); }
            try
            {
                if (ZNetScene.instance != null)
                {
                    GameObject p = ZNetScene.instance.GetPrefab(name);
                    if (p != null) return p;
                }
            }
            catch (Exception e) { MagiaLog.Site("TerrainDig.FindExisting#2", e); }
            try
            {
                GameObject[] all = Resources.FindObjectsOfTypeAll<GameObject>();
                for (int i = 0; i < all.Length; i++)
                {
                    GameObject g = all[i];
                    if (g == null || g.name != name) continue;
                    if (g.GetComponent<TerrainOp>() != null) return g;
                }
            }
            catch (Exception e) { MagiaLog.Site("TerrainDig.FindExisting#3", e); }
            return null;
        }

        // ── Tworzenie prefabu ────────────────────────────────────────────

        private static GameObject CreateOrReuseDigPrefab(string name, float radius, float depth)
        {
            // Reused prefabs keep their components. Only freshly created ones lose colliders, mesh
            // renderer, mesh filter and net view, and only they are registered with PrefabManager.
            GameObject prefab = FindExisting(name);
            bool added = false;

            if (prefab == null)
            {
                prefab = PrefabManager.Instance.CreateEmptyPrefab(name, false);
                // If creation returns null, a same-named prefab found by a second lookup is used.
                // Otherwise the thrown exception aborts registration of all levels.
                if (prefab == null)
                {
                    prefab = FindExisting(name);
                    if (prefab == null)
                        throw new Exception("CreateEmptyPrefab null for " + name + " and no existing prefab");
                }
                else
                {
                    added = true;
                    foreach (Collider c in prefab.GetComponents<Collider>())
                        UnityEngine.Object.DestroyImmediate(c);
                    MeshRenderer mr = prefab.GetComponent<MeshRenderer>();
                    if (mr) UnityEngine.Object.DestroyImmediate(mr);
                    MeshFilter mf = prefab.GetComponent<MeshFilter>();
                    if (mf) UnityEngine.Object.DestroyImmediate(mf);
                    ZNetView nv = prefab.GetComponent<ZNetView>();
                    if (nv != null) UnityEngine.Object.DestroyImmediate(nv);
                }
            }

            // Runs for reused prefabs too, and removes net views on the object and on its
            // children, inactive ones included.
            StripNetView(prefab);

            // The global disable flag is held true while the TerrainOp is fetched or added. The
            // finally block restores the earlier value even if AddComponent throws.
            bool prevForce = TerrainOp.m_forceDisableTerrainOps;
            TerrainOp.m_forceDisableTerrainOps = true;
            TerrainOp op;
            try
            {
                op = prefab.GetComponent<TerrainOp>();
                if (op == null)
                    op = prefab.AddComponent<TerrainOp>();
            }
            finally
            {
                TerrainOp.m_forceDisableTerrainOps = prevForce;
            }

            ApplyDigSettings(op, radius, depth);
            if (_copiedFx != null)
                op.m_onPlacedEffect = _copiedFx;

            // Only prefabs created here go to AddPrefab, so reused ones are not registered twice.
            if (added)
            {
                try { PrefabManager.Instance.AddPrefab(prefab); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("TerrainDig.L137", e); }
            }
            PushTerrainOpToObjectDb(op, name);
            return prefab;
        }

        /// <summary>Usuwa wszystkie ZNetView z prefabu (także z dzieci).</summary>
        private static void StripNetView(GameObject go)
        {
            if (go == null) return;
            try
            {
                ZNetView[] nvs = go.GetComponentsInChildren<ZNetView>(true);
                for (int i = 0; i < nvs.Length; i++)
                    if (nvs[i] != null)
                        UnityEngine.Object.DestroyImmediate(nvs[i]);
            }
            catch (Exception e) { MagiaLog.Site("TerrainDig.StripNetView#1", e); }
        }

        /// <summary>
        /// Configures a round dig. The raise step uses a negative delta, so it lowers the ground by
        /// depth whatever the sign of depth: 2 and -2 both give -2. Smoothing reaches 15% past the
        /// dig (radius 4 gives 4.6), and dirt is painted over the dig radius. Missing settings are
        /// created first.
        /// </summary>
        private static void ApplyDigSettings(TerrainOp op, float radius, float depth)
        {
            if (op == null) return;

            TerrainOp.Settings s = op.m_settings ?? (op.m_settings = new TerrainOp.Settings());
            s.m_level           = false;
            s.m_levelOffset     = 0f;
            s.m_square          = false;
            s.m_raise           = true;
            s.m_raiseRadius     = radius;
            s.m_raiseDelta      = -Mathf.Abs(depth);
            s.m_raisePower      = 0.75f;
            s.m_smooth          = true;
            s.m_smoothRadius    = radius * 1.15f;
            s.m_smoothPower     = 3f;
            s.m_paintCleared    = true;
            s.m_paintHeightCheck = false;
            s.m_paintType       = TerrainModifier.PaintType.Dirt;
            s.m_paintRadius     = radius;
            s.m_paintStrength   = 0.5f;

            // Turns off spawning of objects on placement.
            op.m_spawnOnPlaced      = null;
            op.m_chanceToSpawn      = 0f;
            op.m_maxSpawned         = 0;
            op.m_spawnAtMaxLevelDepth = false;
        }

        /// <summary>Rejestruje TerrainOp w ObjectDB (lista + hash nazwy prefabu).</summary>
        private static void PushTerrainOpToObjectDb(TerrainOp op, string prefabName)
        {
            // Does nothing without a name or an ObjectDB instance. The op is added to the list
            // only once. The map entry for the name's stable hash is overwritten, so the latest op
            // for a name wins.
            if (op == null || string.IsNullOrEmpty(prefabName)) return;
            try
            {
                ObjectDB db = ObjectDB.instance;
                if (db == null) return;
                int hash = prefabName.GetStableHashCode();
                if (!db.m_terrainOps.Contains(op))
                    db.m_terrainOps.Add(op);
                db.m_terrainOpsByHash[hash] = op;
            }
            catch (Exception e)
            {
                RuneOfIsazPlugin.Log.LogWarning("Isaz TerrainOp→ObjectDB: " + e.Message);
            }
        }

        // ── Publiczne API ────────────────────────────────────────────────

        internal static GameObject PrefabFor(int level)
        {
            // The level passes through ClampLevel before indexing. A missing prefab triggers a
            // registration attempt, and the result can still be null.
            level = RuneOfIsazPlugin.ClampLevel(level);
            if (!_registered || Prefabs[level] == null)
            {
                try { RegisterPrefabs(); } catch (Exception e) { MagiaLog.Site("TerrainDig.PrefabFor#1", e); }
            }
            return Prefabs[level];
        }

        /// <summary>
        /// Only the upper bound depends on level; if it falls below the minimum, the range
        /// collapses to the minimum. Example: min 1, max 3 and _chosen 5 give 3. The clamped value
        /// is stored back, so the shared radius follows level changes.
        /// </summary>
        internal static float RadiusNow(int level)
        {
            float min = RuneOfIsazPlugin.ShapeMinFor();
            float max = RuneOfIsazPlugin.ShapeMaxFor(level);
            if (max < min) max = min;
            if (_chosen < 0f)
                _chosen = RuneOfIsazPlugin.DigRadiusFor(level);
            _chosen = Mathf.Clamp(_chosen, min, max);
            return _chosen;
        }

        /// <summary>
        /// Adds or subtracts one step, lets RadiusNow clamp the result, and reports whether the
        /// radius really moved. Example: radius 3 at max 3 with step 0.5 becomes 3.5, is clamped
        /// back to 3, and the method returns false. A step of 0 counts as negative.
        /// </summary>
        internal static bool NudgeRadius(int step, int level)
        {
            float before = RadiusNow(level);
            float st = RuneOfIsazPlugin.ShapeStepFor();
            _chosen = before + (step > 0 ? st : -st);
            return Mathf.Abs(RadiusNow(level) - before) > 0.001f;
        }

        /// <summary>
        /// Spawns the level-1 prefab after set has customised the seed's own settings object. The
        /// finally block then restores level-1 dig settings, with RadiusNow(1) as the radius,
        /// whether spawning succeeded or threw. message is filled only for a missing seed or a
        /// denied area.
        /// </summary>
        internal static bool SpawnWith(Player p, Vector3 point, float radius, Action<TerrainOp.Settings> set, out string message)
        {
            message = null;
            if (p == null) return false;
            GameObject prefab = PrefabFor(1);
            TerrainOp seed = prefab != null ? prefab.GetComponent<TerrainOp>() : null;
            if (seed == null) { message = "Brak przygotowanej zmiany terenu."; return false; }
            // An error in the ward check denies the edit. An error in the no-build check is only
            // logged, and the spawn goes ahead.
            try { if (!PrivateArea.CheckAccess(point, radius, true, false)) { message = "Tu nie wolno zmieniać terenu."; return false; } }
            catch (Exception e) { MagiaLog.Site("TerrainDig.L243", e); return false; }
            try { if (Location.IsInsideNoBuildLocation(point)) { message = "Tu nie wolno zmieniać terenu."; return false; } }
            catch (Exception e) { MagiaLog.Site("TerrainDig.SpawnWith#1", e); }

            TerrainOp.Settings s = seed.m_settings ?? (seed.m_settings = new TerrainOp.Settings());
            try
            {
                // These four fields are reset before set runs, so the callback starts from a
                // round, non-levelling edit and may still override them.
                s.m_level = false; s.m_levelOffset = 0f; s.m_square = false; s.m_paintHeightCheck = false;
                set(s);
                // A spawn that returns null gives false, with message left null.
                GameObject g = Attack.SpawnOnHitTerrain(point, prefab, p, 0f, null, null, false);
                if (g == null) return false;
                try
                {
                    // A spawned instance that carries a ZNetView is removed at once, through
                    // ZNetScene when one exists.
                    if (g.GetComponent<ZNetView>() != null)
                    {
                        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(g);
                        else UnityEngine.Object.Destroy(g);
                    }
                }
                catch (Exception e) { MagiaLog.Site("TerrainDig.SpawnWith#2", e); }
                return true;
            }
            catch (Exception e)
            {
                RuneOfIsazPlugin.Log.LogWarning("Isaz teren: " + e.Message);
                return false;
            }
            finally { ApplyDigSettings(seed, RadiusNow(1), RuneOfIsazPlugin.DigDepthFor(1)); }
        }

        internal static bool TryDigAt(Player p, Vector3 point, int level)
            => TryDigAt(p, point, level, RadiusNow(level));

        /// <summary>
        /// A radius below 0.05, including zero or a negative value, falls back to the current
        /// chosen radius.
        /// </summary>
        internal static bool TryDigAt(Player p, Vector3 point, int level, float radius)
        {
            if (p == null) return false;
            if (radius < 0.05f)
                radius = RadiusNow(level);
            GameObject prefab = PrefabFor(level);
            if (prefab == null)
            {
                RuneOfIsazPlugin.Log.LogWarning("Isaz dig: brak prefabu L" + level);
                return false;
            }

            try
            {
                // Settings are reapplied on every call because the prefab is shared and may still
                // hold another radius from an earlier dig or SpawnWith.
                TerrainOp op = prefab.GetComponent<TerrainOp>();
                if (op != null)
                    ApplyDigSettings(op, radius, RuneOfIsazPlugin.DigDepthFor(level));
            }
            catch (Exception e) { MagiaLog.Site("TerrainDig.TryDigAt#1", e); }

            // The same access rules as SpawnWith apply, but a denial returns false without any
            // message.
            try { if (!PrivateArea.CheckAccess(point, radius, true, false)) return false; } catch (Exception e) { MagiaLog.Site("TerrainDig.L300", e); return false; }
            try { if (Location.IsInsideNoBuildLocation(point)) return false; } catch (Exception e) { MagiaLog.Site("TerrainDig.TryDigAt#2", e); }

            // Tryb zaawansowany: własny kształt IsazShape + wygładzenie, bez prefabu.
            if (!IsazShape.Simple)
            {
                // In non-simple mode the terrain is edited through IsazShape instead of the
                // prefab, and the max-depth check is skipped. Only a failing Apply returns false;
                // the outcome of Smooth does not change the result. Smoothing thickness is radius
                // times SmoothThickFor, and strength is SmoothStrengthFor times 0.65.
                string serr;
                if (!IsazShape.Apply(point, Vector3.up, radius, true, out serr))
                    return false;
                float sThick = radius * RuneOfIsazPlugin.SmoothThickFor();
                IsazShape.Smooth(point, Vector3.up, sThick, RuneOfIsazPlugin.SmoothStrengthFor() * 0.65f, out serr);
                // Plays a one-shot effect, chosen from the listed names, slightly above the point.
                // A failure here is logged and does not affect the dig.
                try { MagiaGameFx.Once("isaz-lód", 0.45f, new[] { "fx_iceshard_hit", "vfx_dragon_ice_hit", "fx_DvergerMage_Ice_hit" }, point + Vector3.up * 0.15f, 1.2f, 0.42f); } catch (Exception e) { MagiaLog.Site("TerrainDig.TryDigAt#3", e); }
                return true;
            }
            // The prefab path stops when the point is already at the maximum dig depth.
            try { if (Heightmap.AtMaxLevelDepth(point)) return false; } catch (Exception e) { MagiaLog.Site("TerrainDig.TryDigAt#4", e); }

            try
            {
                // Success means only a non-null spawned object. The effect and the cleanup below
                // never change the result.
                GameObject g = Attack.SpawnOnHitTerrain(point, prefab, p, 0f, null, null, false);
                if (g == null) return false;
                try { MagiaGameFx.Once("isaz-lód", 0.45f, new[] { "fx_iceshard_hit", "vfx_dragon_ice_hit", "fx_DvergerMage_Ice_hit" }, point + Vector3.up * 0.15f, 1.2f, 0.42f); } catch (Exception e) { MagiaLog.Site("TerrainDig.TryDigAt#5", e); }

                try
                {
                    if (g.GetComponent<ZNetView>() != null)
                    {
                        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(g);
                        else UnityEngine.Object.Destroy(g);
                    }
                }
                catch (Exception e) { MagiaLog.Site("TerrainDig.TryDigAt#6", e); }
                return true;
            }
            catch (Exception e)
            {
                RuneOfIsazPlugin.Log.LogWarning("Isaz dig spawn: " + e.Message);
                return false;
            }
        }
    }
}
