/*
 * Once per second, this code melts snow inside the local player's Kenaz fire zones by spawning a
 * local copy of a snow-clearing terrain operation. Tick takes that operation from the shovel's
 * hit-terrain prefab, or failing that from any loaded TerrainOp registered in ObjectDB, and
 * accepts it only when SnowOnlyWhy reports no mismatch. For each zone that passes Live, it walks a
 * square grid of points spaced by the operation's paint radius, resuming where the zone's cursor
 * stopped, and stamps at most one point per tick while charging the zone's poured eitr. Forget
 * drops a zone's cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfKenaz
{
    internal static class KenazGroundSnow
    {
        /// <summary>
        /// Time.time before which Tick does nothing; each run moves it one second ahead.
        /// </summary>
        private static float s_next;
        /// <summary>
        /// Next grid index to test for each zone, stored modulo the zone's point count so one scan
        /// spreads over several ticks.
        /// </summary>
        private static readonly Dictionary<FireZone, int> s_cursor
            = new Dictionary<FireZone, int>();
        /// <summary>
        /// Inactive holder, created once and kept across scene loads; children instantiated under
        /// it start inactive in the hierarchy, so their components do not wake while the copy is
        /// being edited.
        /// </summary>
        private static GameObject s_parent;

        /// <summary>
        /// True only when the zone is enabled, active, not dispelling and owned here, its creator
        /// id is nonzero and equals the local one, and a finite pool covers a finite non-negative
        /// cost. Example: pool 2 with cost 3 gives false, pool 3 with cost 3 gives true, and pool 0
        /// always gives false.
        /// </summary>
        internal static bool Live(bool enabled, bool active,
            bool dispelling, bool owner,
            long creator, long local,
            float pool, float cost)
        {
            return enabled && active && !dispelling && owner
                && creator != 0L && creator == local
                && MagiaItemEnergyRules.Finite(pool)
                && MagiaItemEnergyRules.Finite(cost)
                && cost >= 0f && pool > 0f && pool >= cost;
        }

        /// <summary>
        /// SnowOnlyWhy accepts either paint type as snow-clearing paint.
        /// </summary>
        internal static bool IsSnowPaint(TerrainModifier.PaintType t)
        {
            return t == TerrainModifier.PaintType.DeepSnow
                || t == TerrainModifier.PaintType.Cultivate;
        }

        internal static bool SnowOnly(TerrainOp op)
        {
            string why;
            return SnowOnly(op, out why);
        }

        internal static bool SnowOnly(TerrainOp op, out string why)
        {
            why = SnowOnlyWhy(op);
            return string.IsNullOrEmpty(why);
        }

        /// <summary>
        /// Returns an empty string when the operation only clears paint: cleared paint on, type
        /// DeepSnow or Cultivate, strength below zero, and no raise, level or smooth. Otherwise
        /// each failed check adds a "field=value;" note, and the trimmed notes are returned
        /// together. A null op or null settings returns a single message at once.
        /// </summary>
        internal static string SnowOnlyWhy(TerrainOp op)
        {
            if (op == null) return "brak TerrainOp na spawnOnHitTerrain łopaty";
            if (op.m_settings == null) return "brak m_settings";
            var s = op.m_settings;
            var bad = new StringBuilder();
            if (!s.m_paintCleared)
                bad.Append("m_paintCleared=false; ");
            if (!IsSnowPaint(s.m_paintType))
                bad.Append("paintType=").Append(s.m_paintType)
                   .Append(" (oczekiwano DeepSnow albo Cultivate); ");
            if (s.m_paintStrength >= 0f)
                bad.Append("m_paintStrength=")
                   .Append(s.m_paintStrength.ToString("0.###"))
                   .Append(" (ma być < 0); ");
            if (s.m_raise) bad.Append("m_raise=true; ");
            if (s.m_level) bad.Append("m_level=true; ");
            if (s.m_smooth) bad.Append("m_smooth=true; ");
            return bad.Length == 0 ? "" : bad.ToString().Trim();
        }

        // Nie „pierwszy TerrainOp w scenie". Tylko łopata śnieżna spośród
        // wszystkich prefabów. Brak => nic.
        private static bool TryFindSnowOnly(ObjectDB db, GameObject preferred,
            out GameObject prefab, out TerrainOp op, out string why)
        {
            // The preferred prefab is tried first and its reason is kept, so a failed search
            // reports why that prefab was rejected rather than why the last candidate was.
            prefab = preferred;
            op = preferred != null ? preferred.GetComponent<TerrainOp>() : null;
            if (SnowOnly(op, out why)) return true;
            var first = why;
            try
            {
                // FindObjectsOfTypeAll also returns components on loaded assets and inactive
                // objects, not only on active scene objects.
                var all = Resources.FindObjectsOfTypeAll<TerrainOp>();
                if (all != null)
                    for (int i = 0; i < all.Length; i++)
                    {
                        var c = all[i];
                        if (c == null || c.gameObject == null) continue;
                        string w;
                        if (!SnowOnly(c, out w)) continue;
                        // A candidate counts only if ObjectDB resolves the hash of its game
                        // object's name to a TerrainOp, and that resolved component is returned in
                        // place of the one found.
                        int hash = c.gameObject.name.GetStableHashCode();
                        TerrainOp db2;
                        if (db != null && db.TryGetTerrainOp(hash, out db2)
                            && db2 != null)
                        {
                            prefab = c.gameObject;
                            op = db2 == c ? c : db2;
                            why = "";
                            return true;
                        }
                    }
            }
            catch (Exception e) { MagiaLog.Site("KenazGroundSnow.FindOp", e); }
            // Restores the preferred prefab's reason; prefab and op still hold the preferred
            // values.
            why = first;
            return false;
        }

        /// <summary>
        /// The centre plus four axis directions; Tick scales them by half the paint radius to look
        /// for snow around a grid point.
        /// </summary>
        private static readonly Vector3[] Samples = {
            Vector3.zero, Vector3.right, -Vector3.right,
            Vector3.forward, -Vector3.forward
        };

        /// <summary>
        /// Counts the point as snowy when the paint mask's red, green and blue are all above 0.5,
        /// or when the cultivation mask is above 0.001. An exception is logged and read as no snow.
        /// </summary>
        private static bool HasSnowLayer(Heightmap map, Vector3 point)
        {
            if (map == null) return false;
            try
            {
                Color m = map.GetPaintMask(point);
                if (m.r > 0.5f && m.g > 0.5f && m.b > 0.5f) return true;
                if (map.GetCultivationMask(point) > 0.001f) return true;
            }
            catch (Exception e) { MagiaLog.Site("KenazGroundSnow.HasSnow", e); }
            return false;
        }

        /// <summary>
        /// Removes the zone's scan cursor; entries stay in the dictionary until this is called.
        /// </summary>
        internal static void Forget(FireZone zone)
        {
            s_cursor.Remove(zone);
        }

        internal static void Tick()
        {
            if (Time.time < s_next) return;
            s_next = Time.time + 1f;
            try
            {
                var player = Player.m_localPlayer;
                var db = ObjectDB.instance;
                if (player == null || db == null || ZNetScene.instance == null)
                    return;
                // A missing config entry counts as enabled.
                bool enabled = RuneOfKenazPlugin.GroundSnow == null
                    || RuneOfKenazPlugin.GroundSnow.Value;
                if (!enabled) return;
                var shovel = db.GetItemPrefab("Shovel");
                var item = shovel != null ? shovel.GetComponent<ItemDrop>() : null;
                var spawn = item?.m_itemData?.m_shared?.m_spawnOnHitTerrain;
                GameObject prefab;
                TerrainOp op;
                string why;
                // On failure, each diagnostic is logged once under its own key, with the shovel
                // op's settings listed when it has them, and nothing is melted.
                if (!TryFindSnowOnly(db, spawn, out prefab, out op, out why))
                {
                    var bad = spawn != null ? spawn.GetComponent<TerrainOp>() : null;
                    MagiaLog.Once(RuneOfKenazPlugin.Log,
                        "kenaz.groundsnow.api", "Kenaz: brak zgodnego mechanizmu łopaty śnieżnej (" + (why ?? "?") + "). Pokrywa terenu pozostaje bez zmian.", LogLevel.Info);
                    if (bad != null && bad.m_settings != null)
                    {
                        var s = bad.m_settings;
                        MagiaLog.Once(RuneOfKenazPlugin.Log, "kenaz.groundsnow.cleared",
                            "Kenaz śnieg: m_paintCleared=" + s.m_paintCleared, LogLevel.Info);
                        MagiaLog.Once(RuneOfKenazPlugin.Log, "kenaz.groundsnow.type",
                            "Kenaz śnieg: paintType=" + s.m_paintType, LogLevel.Info);
                        MagiaLog.Once(RuneOfKenazPlugin.Log, "kenaz.groundsnow.strength",
                            "Kenaz śnieg: m_paintStrength="
                            + s.m_paintStrength.ToString("0.###"), LogLevel.Info);
                        MagiaLog.Once(RuneOfKenazPlugin.Log,
                            "kenaz.groundsnow.shape",
                            "Kenaz śnieg: raise=" + s.m_raise
                            + " level=" + s.m_level
                            + " smooth=" + s.m_smooth, LogLevel.Info);
                    }
                    else
                        MagiaLog.Once(RuneOfKenazPlugin.Log,
                            "kenaz.groundsnow.missing",
                            "Kenaz śnieg: łopata bez TerrainOp (prefab="
                            + (spawn != null) + ")", LogLevel.Info);
                    return;
                }
                // ponowny db.TryGetTerrainOp tuż przed patchem
                TerrainOp reg;
                // The op is resolved from ObjectDB again by prefab name, and the registered one is
                // used if it differs from the one found.
                if (!db.TryGetTerrainOp(prefab.name.GetStableHashCode(), out reg)
                    || reg == null) return;
                if (!ReferenceEquals(reg, op)) op = reg;
                // The paint radius r sets both the grid spacing and the smallest zone radius that
                // is scanned.
                float r = op.m_settings.m_paintRadius;
                if (!MagiaItemEnergyRules.Finite(r) || r <= 0f) return;
                // Without the config entry, the base cost per stamp is 3.
                float pourRate = RuneOfKenazPlugin.CookMeatEitrPerSec != null
                    ? RuneOfKenazPlugin.CookMeatEitrPerSec.Value : 3f;

                for (int i = 0; i < FireZone.s_all.Count; i++)
                {
                    var zone = FireZone.s_all[i];
                    if (zone == null) continue;
                    float cost = MagiaKenazSaturationRules.Scale(pourRate, zone.UpkeepMul());
                    bool live = Live(enabled, zone.IsActive, zone.IsDispelling,
                        zone.IsZoneOwner, zone.OwnerPid,
                        player.GetPlayerID(), zone.PouredEitr, cost);
                    if (!live) continue;
                    if (!MagiaItemEnergyRules.Finite(zone.Radius)) continue;
                    if (zone.Radius < r) continue;
                    // The grid spans the zone's diameter at spacing r. Example: radius 10 and r 2
                    // give side 11 and total 122, where index 0 is the centre and indexes 1 to 121
                    // are the grid. Side is capped at 4096 to bound total.
                    int side = Mathf.CeilToInt(zone.Radius * 2f / r) + 1;
                    if (side <= 0 || side > 4096) continue;
                    int total = side * side + 1;
                    int start;
                    if (!s_cursor.TryGetValue(zone, out start)) start = 0;
                    // At most 64 indexes per zone per tick; start advances on every index tested,
                    // skipped or not, so with total 122 a full pass takes two ticks.
                    for (int k = 0; k < 64 && k < total; k++)
                    {
                        int idx = start++ % total;
                        // Index 0 is the zone centre, and the others run row by row. Example: idx
                        // 13 gives column 1 and row 1, so lx = lz = -8 for radius 10 and r 2.
                        float lx = idx == 0 ? 0f
                            : -zone.Radius + ((idx - 1) % side) * r;
                        float lz = idx == 0 ? 0f
                            : -zone.Radius + ((idx - 1) / side) * r;
                        // Keeps only points whose whole paint circle stays inside the zone, so
                        // (-8,-8) at radius 10 and r 2 is skipped because 128 > 64.
                        if (lx * lx + lz * lz > (zone.Radius - r) * (zone.Radius - r))
                            continue;
                        Vector3 point = zone.GroundCenter
                            + new Vector3(lx, 0f, lz);
                        var map = Heightmap.FindHeightmap(point);
                        if (map == null) continue;
                        // Paints only DeepNorth ground, and only where the point or one of the
                        // four half-radius samples shows snow.
                        if (map.GetBiome(point, 0.02f, false) != Heightmap.Biome.DeepNorth)
                            continue;
                        bool snow = false;
                        for (int s = 0; s < Samples.Length; s++)
                            if (HasSnowLayer(map, point + Samples[s] * r * 0.5f))
                            {
                                snow = true;
                                break;
                            }
                        if (!snow) continue;
                        float ground;
                        // Needs the terrain height and access to the private area around the point
                        // before stamping.
                        if (!Heightmap.GetHeight(point, out ground)) continue;
                        if (!PrivateArea.CheckAccess(
                                point, r, false, false)) continue;
                        point.y = ground;
                        // A prefab carrying a ZNetView ends this zone's scan without spawning
                        // anything.
                        if (prefab.GetComponent<ZNetView>() != null) break;
                        if (s_parent == null)
                        {
                            s_parent = new GameObject("MR_KenazSnowWork");
                            s_parent.SetActive(false);
                            UnityEngine.Object.DontDestroyOnLoad(s_parent);
                        }
                        // The copy is created under the inactive holder, so its TerrainOp cannot
                        // run before its placement spawn and effect list are cleared.
                        var inst = UnityEngine.Object.Instantiate(prefab, point,
                            Quaternion.identity, s_parent.transform);
                        var local = inst.GetComponent<TerrainOp>();
                        local.m_spawnOnPlaced = null;
                        local.m_onPlacedEffect = new EffectList();
                        // The cost is logged and subtracted from the zone's pool before the copy
                        // activates.
                        MagiaPoolDiag.Circle(zone.transform.position,
                            "Kenaz", "topienie śniegu", cost);
                        zone.SetPouredLocal(zone.PouredEitr - cost);
                        // SetActive alone leaves the copy inactive because of its holder;
                        // unparenting it makes it active in the hierarchy, which wakes its
                        // TerrainOp at the ground point, and Destroy removes it at the end of the
                        // frame.
                        inst.SetActive(true);
                        inst.transform.SetParent(null, true);
                        UnityEngine.Object.Destroy(inst);
                        // At most one stamp per zone per tick.
                        break;
                    }
                    // Saves the resume position, wrapped into 0..total-1.
                    s_cursor[zone] = start % total;
                }
            }
            catch (Exception e) { MagiaLog.Site("KenazGroundSnow.Tick", e); }
        }
    }
}
