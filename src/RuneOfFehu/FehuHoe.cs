using System;
using UnityEngine;

namespace RuneOfFehu
{
    /// <summary>
    /// The Fehu rune as an eitr hoe. While charging, the ground at the aimed point is
    /// levelled inside the radius, two strikes per second.
    /// Built on the vanilla TerrainOp mechanism: a TerrainOp prefab carrying level settings,
    /// spawned through Attack.SpawnOnHitTerrain so the game applies it at the aimed point.
    /// </summary>
    internal static class FehuHoe
    {
        private const string PrefabName = "MagiaFehuLevel";
        private static GameObject s_prefab;
        private static bool s_registered;
        private static float s_next; // next strike
        private static float s_told;
        private static float s_ward;
        /// <summary>
        /// Stays true until Hide, so one failed payment ends the hoe for the whole charge even
        /// after eitr comes back.
        /// </summary>
        private static bool s_dry; // hoe stopped this charge for lack of eitr

        /// <summary>Constructs and registers the shared level terrain operation prefab once.</summary>
        internal static void Register()
        {
            if (s_registered) return;
            try
            {
                s_prefab = CreatePrefab();
                s_registered = s_prefab != null;
            }
            catch (Exception ex) { RuneOfFehuPlugin.Log.LogWarning("Motyka Fehu: " + ex.Message); }
        }

        /// <summary>Strikes the aimed ground while charging with the hoe.</summary>
        internal static void Tick(Player p, int level)
        {
            if (p == null || s_dry) return;
            float burn = RuneOfFehuPlugin.HoeEitrPerSec();
            // Half the per-second burn is taken per strike; a burn of 20 costs 10 per strike,
            // which still comes to 20 per second.
            float tax = burn * 0.5f; // paid per strike, two strikes per second
            float size = RuneOfFehuPlugin.HoeRadiusFor(level);
            bool strike = Time.time >= s_next;
            // Costs up to 0.01 are treated as free and skip the energy check.
            if (strike && tax > 0.01f && !MagiaRuniczna.MagiaEnergy.HaveRaw(p, tax))
            {
                // The strike cost could not be afforded: stop the hoe for this charge.
                s_dry = true;
                HideVisual();
                MagiaRuniczna.MagiaHintHud.Clear("Fehu.motyka");
                // Limits the message to at most once every 1.4 s.
                if (Time.time >= s_told)
                {
                    s_told = Time.time + 1.4f;
                    p.Message(MessageHud.MessageType.Center, "Strumień równania się urwał.", 0, null);
                }
                return;
            }

            Vector3 feet = p.transform.position + Vector3.up * 1.2f;
            Vector3 aim = AimGround(p, level);
            var liveHoe = new MagiaRuniczna.MagiaBeam.RibbonLook
            {
                Core = new Color(0.95f, 0.62f, 0.22f, 1f),
                Veil = new Color(0.85f, 0.45f, 0.12f, 0.45f),
                Amp = 0.04f, Freq = 3f, Speed = 4f,
                CoreWidth = 0.08f, VeilWidth = 0.16f,
                TipScale = 0.12f, Vine = false
            };
            // The beam, ring and hint are redrawn every tick; only the terrain strike is paced.
            s_ribbon.Draw("FehuMotyka", feet, aim + Vector3.up * 0.05f, liveHoe);
            MagiaRuniczna.MagiaPeerLook.Stream(Player.m_localPlayer, "FehuMotyka", feet, aim + Vector3.up * 0.05f, liveHoe);
            MagiaRuniczna.MagiaPlaceRing.Show("Fehu", aim, size, RuneVisual.RingColor);
            MagiaRuniczna.MagiaHintHud.Set("Fehu.motyka",
                "<color=#E0A060>Równanie ziemi  •  " + size.ToString("0.0") + " m  •  celownik przesuwa  •  " +
                burn.ToString("0") + " eitru na sekundę  •  E stawia krąg</color>", 36f);
            // Between strikes only the visuals are refreshed; no cost is paid.
            if (!strike) return;

            s_next = Time.time + 0.5f; // two strikes per second
            bool owned;
            // Any failure in the ward check counts as no access, so the ground is left alone.
            try { owned = PrivateArea.CheckAccess(aim, size, true, false); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("FehuHoe.L78", ex); owned = false; }

            if (!owned)
            {
                if (Time.time >= s_ward)
                {
                    s_ward = Time.time + 2f;
                    p.Message(MessageHud.MessageType.Center, "Tu nie wolno równać ziemi.", 0, null);
                }
                return;
            }

            if (s_prefab == null) return;

            // Stops when there is no heightmap under the point, before any eitr is paid.
            try { if (Heightmap.FindHeightmap(aim) == null) return; }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("FehuHoe.L89", ex); return; }

            // Eitr is paid only after the access, prefab and heightmap checks pass, so a refused
            // strike costs nothing.
            if (tax > 0.01f) MagiaRuniczna.MagiaEnergy.Pay(p, tax, MagiaRuniczna.EnergyUse.Channel);
            try { Level(p, aim, size); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfFehu/FehuHoe.Tick#1", ex); }
        }

        /// <summary>Hides the hoe circle and re-arms it for the next charge.</summary>
        internal static void Hide()
        {
            s_dry = false;
            s_next = 0f;
            HideVisual();
            MagiaRuniczna.MagiaHintHud.Clear("Fehu.motyka");
        }

        private static void HideVisual()
        {
            s_ribbon.Hide();
            MagiaRuniczna.MagiaPlaceRing.Hide("Fehu");
        }

        private static readonly MagiaRuniczna.MagiaBeam.Ribbon s_ribbon = new MagiaRuniczna.MagiaBeam.Ribbon();

        private static Vector3 AimGround(Player p, int level)
        {
            // Casting range from config.
            float range = 8f;
            // The range is never below 4 m; when the config lookup throws, 8 m is used.
            try { range = Mathf.Max(4f, RuneOfFehuPlugin.RangeFor(level)); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("FehuHoe.AimGround#1", ex); }
            int mask = LayerMask.GetMask("terrain", "Default", "static_solid", "piece");
            // If none of the layers resolves, every layer is hit.
            if (mask == 0) mask = ~0;

            var cam = GameCamera.instance;
            if (cam != null)
            {
                Transform eye = cam.transform;
                RaycastHit hit;
                // The ray reaches 8 m past the range, but a hit counts only within range + 0.5 m
                // of the player; otherwise the ground under the player is used.
                if (Physics.Raycast(eye.position, eye.forward, out hit, range + 8f, mask, QueryTriggerInteraction.Ignore))
                {
                    if (Vector3.Distance(hit.point, p.transform.position) <= range + 0.5f) return hit.point;
                }
            }
            return GroundUnder(p);
        }

        private static Vector3 GroundUnder(Player p)
        {
            Vector3 eye = p.transform.position + Vector3.up * 0.4f;
            int mask = LayerMask.GetMask("terrain", "Default", "static_solid");
            if (mask == 0) mask = ~0;
            RaycastHit hit;
            if (Physics.Raycast(eye, Vector3.down, out hit, 6f, mask, QueryTriggerInteraction.Ignore))
                return hit.point;
            // With no ground within 6 m below, the player's own position is used.
            return p.transform.position;
        }

        private static void Level(Player p, Vector3 point, float radius)
        {
            if (s_prefab == null) return;

            // Refresh the level settings for the current radius before spawning.
            TerrainOp op = s_prefab.GetComponent<TerrainOp>();
            if (op != null)
            {
                Apply(op, radius);
            }

            GameObject spawned = Attack.SpawnOnHitTerrain(point, s_prefab, p, 0f, null, null, false);
            if (spawned == null) return;

            try
            {
                // A spawned copy that carries a ZNetView is destroyed right after the spawn.
                if (spawned.GetComponent<ZNetView>() != null)
                {
                    if (ZNetScene.instance != null) ZNetScene.instance.Destroy(spawned);
                    else UnityEngine.Object.Destroy(spawned);
                }
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("FehuHoe.Level#1", ex); }
        }

        /// <summary>
        /// Creates or refreshes the shared Fehu level TerrainOp and registers it with
        /// ObjectDB so Attack.SpawnOnHitTerrain can resolve it.
        /// </summary>
        private static GameObject CreatePrefab()
        {
            GameObject op = null;
            try { op = Jotunn.Managers.PrefabManager.Instance.GetPrefab(PrefabName); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("FehuHoe.CreatePrefab#1", ex); }

            bool created = false;
            if (op == null)
            {
                op = Jotunn.Managers.PrefabManager.Instance.CreateEmptyPrefab(PrefabName, false);
                if (op == null) return null;
                created = true;
            }

            // Keep TerrainOp from acting while the component is added to the prefab.
            bool wasDisabled = TerrainOp.m_forceDisableTerrainOps;
            // Restored in finally, so the flag is put back even when adding the component throws.
            TerrainOp.m_forceDisableTerrainOps = true;
            TerrainOp p;
            try
            {
                p = op.GetComponent<TerrainOp>() ?? op.AddComponent<TerrainOp>();
            }
            finally
            {
                TerrainOp.m_forceDisableTerrainOps = wasDisabled;
            }

            // Settings start at a 6 m radius; Level overwrites them with the real radius before
            // each strike.
            Apply(p, 6f);
            if (created)
            {
                try { Jotunn.Managers.PrefabManager.Instance.AddPrefab(op); }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("FehuHoe.CreatePrefab#2", ex); }
            }

            // Rejestracja w ObjectDB, po nazwie i po skrócie nazwy.
            try
            {
                var obj = ObjectDB.instance;
                if (obj != null && p != null)
                {
                    int hash = PrefabName.GetStableHashCode();
                    if (!obj.m_terrainOps.Contains(p)) obj.m_terrainOps.Add(p);
                    // Stored both in the list, without duplicates, and by the stable hash of the
                    // name, so a repeat call only overwrites the same entry.
                    obj.m_terrainOpsByHash[hash] = p;
                }
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("FehuHoe.CreatePrefab#3", ex); }
            return op;
        }

        private static void Apply(TerrainOp op, float radius)
        {
            if (op == null) return;
            TerrainOp.Settings s = op.m_settings ?? (op.m_settings = new TerrainOp.Settings());
            s.m_level = true;
            // A 10 m radius gives a 4.5 m flat core, smoothed out to the full 10 m.
            s.m_levelRadius = radius * 0.45f; // the flat plateau under the circle
            s.m_levelOffset = 0f;
            s.m_square = false;
            s.m_raise = false;
            s.m_smooth = true;                // falloff at the rim
            s.m_smoothRadius = radius;
            s.m_smoothPower = 0.55f;
            s.m_paintCleared = false;
            // Clears anything spawned on placement, so each strike only reshapes the ground.
            op.m_spawnOnPlaced = null;
        }
    }

}
