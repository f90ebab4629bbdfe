/*
 * Drives a series of scripted camera and screenshot sequences in the game world, run as Unity
 * coroutines. They cover a torch shot and close-ups of a hut wall, a search for a wild Magia tree
 * in Black Forest zones, and a full staged run around a spawned well. Position helpers back them:
 * biome and ground-height lookups, overlap-sphere checks for trees and build pieces, and ring
 * searches for a clear meadow or forest spot. Static fields carry state between sequences, such as
 * the chosen hut wall and look point. InWorld963 waits for a player, stores the base position and
 * facing in those statics, then runs the well sequence followed by two others in fixed order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static partial class MagiaSwiat955
    {
        /// <summary>
        /// Coroutine that places a fire or torch beside the chosen hut wall, then frames it with
        /// the camera at a narrow field of view before the screenshot.
        /// </summary>
        private static IEnumerator TorchShot962()
        {
            // A vector within 1 m of the world origin counts as unset, so the evaluation look
            // point is used only when present and the hut look point otherwise.
            Vector3 at = s_evalLook962.sqrMagnitude > 1f ? s_evalLook962 : s_hutLook962;
            Vector3 outward = Vector3.forward;
            try
            {
                if (s_hutClose962 != null)
                {
                    Renderer r = RoofMainRenderer962(s_hutClose962);
                    if (r != null)
                    {
                        // When a wall renderer exists, its bounds centre replaces the look point
                        // as the anchor, and the direction away from the look point becomes the
                        // side the torch goes on.
                        at = r.bounds.center;
                        Vector3 look = s_evalLook962.sqrMagnitude > 1f ? s_evalLook962 : s_hutLook962;
                        // The direction is flattened to the XZ plane so the torch and camera
                        // offsets stay horizontal whatever the height difference.
                        outward = new Vector3(at.x - look.x, 0f, at.z - look.z);
                        // If the wall centre sits directly above the look point, the flat vector
                        // is near zero and cannot be normalised, so world forward is used instead.
                        if (outward.sqrMagnitude < 1e-6f) outward = Vector3.forward;
                        outward.Normalize();
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat962.TorchPos", e); }
            // Example: anchor (10,5,0) seen from the origin gives outward (1,0,0), so the fire
            // lands at (11.15, 4.15, 0), 1.15 m out and 0.85 m below the wall centre.
            Vector3 pos = at + outward * 1.15f;
            pos.y = at.y - 0.85f;
            GameObject torch = null;
            // Prefab names are tried in order and the first one that spawns is used, so the later
            // entries are only fallbacks.
            string[] firePrefabs = { "fire_pit", "hearth", "piece_groundtorch_wood", "piece_groundtorch" };
            for (int i = 0; i < firePrefabs.Length; i++)
            {
                torch = Spawn(firePrefabs[i], pos, Quaternion.identity);
                if (torch != null)
                {
                    Tmp(torch);
                    R("drewno 962: ogień " + firePrefabs[i] + " " + pos.ToString("F2"));
                    break;
                }
            }
            // A missing prefab is only logged; the camera move and screenshot still happen.
            if (torch == null) R("drewno 962: brak prefabu ognia/pochodni");
            // The pause after spawning gives the fire time to appear before the camera moves.
            yield return new WaitForSeconds(1.40f);
            s_camFov = 40f;
            // For outward (1,0,0), Cross(up, outward) is (0,0,-1), so the camera sits at the
            // anchor plus (2.4, 0.55, -0.7) and looks back at the wall.
            Cam(at + outward * 2.40f + Vector3.up * 0.55f + Vector3.Cross(Vector3.up, outward) * 0.7f, at);
            yield return new WaitForSeconds(0.45f);
            yield return Shot("t05k_drewno_noc_ogien");
        }

        /// Kierunek do słońca (światło kierunkowe EnvMan, potem RenderSettings.sun, na końcu stały kierunek).
        private static Vector3 SunDir962()
        {
            try
            {
                if (EnvMan.instance != null)
                {
                    // The directional light is read by field name through Harmony's Traverse; the
                    // sun direction is the opposite of the way the light points.
                    Light dir = Traverse.Create(EnvMan.instance).Field("m_dirLight").GetValue<Light>();
                    if (dir != null) return -dir.transform.forward;
                }
                if (RenderSettings.sun != null) return -RenderSettings.sun.transform.forward;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat962.SunDir", e); }
            // Fixed fallback pointing up and to one side; the raw vector has length of about
            // 0.994, so it is normalised.
            return new Vector3(0.35f, 0.75f, 0.55f).normalized;
        }

        /// Zbliżenia drewna z 1 m, 3 m i 8 m; ściana wybierana wg kierunku słońca (nazwy dzienne lub nocne).
        private static IEnumerator WoodCloseShots962(GameObject hut, string pora, bool dzienNames)
{
    // Defaults put the wall 1 m up and 1 m in front of the hut's origin along its own rotation, or
    // at world zero without a hut; a chosen wall below replaces these.
    Vector3 wallCenter = hut != null ? hut.transform.position + hut.transform.rotation * new Vector3(0f, 1f, 1f) : Vector3.zero;
    Vector3 outward = hut != null ? hut.transform.rotation * Vector3.forward : Vector3.forward;
    Vector3 along = hut != null ? hut.transform.rotation * Vector3.right : Vector3.right;
    try
    {
        Vector3 sun = SunDir962();
        // Walls are scored relative to this look point, and the default wall centre stands in when
        // no look point is stored.
        Vector3 look = s_hutLook962.sqrMagnitude > 1f ? s_hutLook962 : wallCenter;
        GameObject best = null;
        // Dot products of unit vectors lie in -1..1, so -2 lets the first valid wall always win
        // the comparison.
        float bestDot = -2f;
        Bounds bestB = new Bounds();
        if (s_hutClose962 != null)
        {
            Renderer r = RoofMainRenderer962(s_hutClose962);
            // A wall stored earlier is reused directly with the top score, which skips the
            // sun-based choice.
            if (r != null) { best = s_hutClose962; bestB = r.bounds; bestDot = 1f; }
        }
        if (best == null)
        {
            foreach (GameObject obj in s_hutShell962)
            {
                if (obj == null) continue;
                string name = obj.name ?? "";
                // Only shell objects whose names contain woodwall or wood_door are candidates.
                if (name.IndexOf("woodwall", StringComparison.OrdinalIgnoreCase) < 0
                    && name.IndexOf("wood_door", StringComparison.OrdinalIgnoreCase) < 0) continue;
                Renderer r = RoofMainRenderer962(obj);
                if (r == null) continue;
                Bounds b = r.bounds;
                // The look point is lifted to the wall's own height, so only the horizontal
                // direction from the look point to the wall counts.
                Vector3 toWallFromLook = b.center - new Vector3(look.x, b.center.y, look.z);
                toWallFromLook.y = 0f;
                if (toWallFromLook.sqrMagnitude < 1e-6f)
                    toWallFromLook = hut != null ? hut.transform.rotation * Vector3.forward : Vector3.forward;
                toWallFromLook.Normalize();
                Vector3 sunXZ = new Vector3(sun.x, 0f, sun.z);
                // With the sun straight overhead its flat projection vanishes, so the default
                // outward direction stands in.
                if (sunXZ.sqrMagnitude < 1e-6f) sunXZ = outward;
                sunXZ.Normalize();
                // The wall whose direction from the look point best matches the sun's horizontal
                // direction wins, meaning the wall on the sunlit side.
                float dot = Vector3.Dot(toWallFromLook, sunXZ);
                if (dot > bestDot) { bestDot = dot; best = obj; bestB = b; }
            }
        }
        if (best != null)
        {
            // Only the day pass stores its choice, so a later night pass with the same hut frames
            // the same wall.
            if (dzienNames) s_hutClose962 = best;
            wallCenter = new Vector3(bestB.center.x, bestB.center.y, bestB.center.z);
            // A stored evaluation outward direction overrides the one derived from the look point,
            // which keeps the close-ups aligned with earlier shots.
            if (s_evalOutward962.sqrMagnitude > 0.1f)
                outward = s_evalOutward962;
            else
                outward = new Vector3(bestB.center.x - look.x, 0f, bestB.center.z - look.z);
            if (outward.sqrMagnitude < 1e-6f)
                outward = hut != null ? hut.transform.rotation * Vector3.forward : Vector3.forward;
            outward.Normalize();
            // The sideways axis is perpendicular to outward in the horizontal plane and gives the
            // slight off-axis offset of the camera.
            along = Vector3.Cross(Vector3.up, outward);
            if (along.sqrMagnitude < 1e-6f) along = Vector3.right;
            along.Normalize();
            R("drewno 962: zbliżenie na " + best.name + " środek=" + wallCenter.ToString("F2") + " słońceDot=" + bestDot.ToString("F2"));
        }
    }
    catch (Exception e) { MagiaLog.Site("MagiaSwiat962.WoodClose", e); }
    float[] dist = { 1.00f, 3.00f, 8.00f };
    string[] tag = { "1m", "3m", "8m" };
    // The day or night flag selects one of two fixed sets of screenshot names, indexed in step
    // with the distances.
    string[] legacy = dzienNames
        ? new[] { "t05c_drewno_blisko_dzien", "t05e_drewno_3m_dzien", "t05g_drewno_8m_dzien" }
        : new[] { "t05d_drewno_blisko_noc", "t05f_drewno_3m_noc", "t05h_drewno_8m_noc" };
    s_camFov = 40f;
    for (int i = 0; i < dist.Length; i++)
    {
        float d = dist[i];
        // For d = 3 the camera is 3 m out, 0.54 m to the side and 0.12 m up from the wall centre,
        // so the side offset grows in proportion to distance.
        Vector3 cam = wallCenter + outward * d + along * (d * 0.18f) + Vector3.up * 0.12f;
        try
        {
            Player pl = Player.m_localPlayer;
            // The player is parked 4 m further out and 1.5 m lower than the camera, behind it
            // along the line of sight.
            if (pl != null) Park(pl, cam + outward * 4f - Vector3.up * 1.5f); // gracz poza kadrem
        }
        catch (Exception e) { MagiaLog.Site("MagiaSwiat962.ParkClose", e); }
        Cam(cam, wallCenter);
        // Each distance waits 0.45 s after the camera move, then takes its screenshot and logs the
        // tag and distance.
        yield return new WaitForSeconds(0.45f);
        yield return Shot(legacy[i]);
        R("drewno 962 " + pora + " " + tag[i] + " (d=" + d.ToString("0") + " m)");
    }
}

        /// <summary>
        /// v0.31.960: uderzenie drzewa narzędziem zadanej klasy (tier).
        /// </summary>
        private static IEnumerator HitTree960(GameObject tree, Vector3 f, int tier, string label)
        {
            // Builds one hit and applies it directly, without an animation or a real tool; any
            // failure, including a null tree, is logged and swallowed.
            try
            {
                HitData h = new HitData();
                // Fixed damage of 80 chop plus 20 blunt, so the outcome depends mainly on the tool
                // tier set below.
                h.m_damage.m_chop = 80f;
                h.m_damage.m_blunt = 20f;
                // The tool tier is what the tree compares against its required tier, and it is the
                // caller's tier cast to short.
                h.m_toolTier = (short)tier;
                // The impact point is 1.2 m above the tree's base.
                h.m_point = tree.transform.position + Vector3.up * 1.2f;
                h.m_dir = f;
                h.m_hitType = HitData.HitType.PlayerHit;
                h.m_hitCollider = tree.GetComponentInChildren<Collider>();
                Player pl = Player.m_localPlayer;
                if (pl != null) h.SetAttacker(pl);
                TreeBase tb = tree.GetComponent<TreeBase>();
                // A TreeBase takes the hit first; objects without one fall back to a Destructible,
                // and objects with neither receive nothing.
                if (tb != null) tb.Damage(h);
                else { Destructible d = tree.GetComponent<Destructible>(); if (d != null) d.Damage(h); }
                R("tęczowe 961: cios " + label + " (tier " + tier + ", TreeBase " + (tb != null ? "jest" : "brak") + ")");
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat961.HitTier", e); }
            // Never yields a frame; it is a coroutine only so callers can yield on it like the
            // other steps.
            yield break;
        }


        // ===== DZIKIE DRZEWO W CZARNYM LESIE =====
        /// v0.31.961: siatka stref wokół punktu (-20..+20 co 64 m = 41x41); odwiedza strefy Czarnego Lasu
        /// i szuka dzikiego drzewa Magii.
        private static IEnumerator WildTree961(Player pl, Vector3 P, Vector3 f, Vector3 right, GameObject mature, GameObject young, GameObject kiel)
        {
            GameObject wild = null;
            Vector3 at = Vector3.zero;
            // Instance IDs of the three supplied trees are excluded so the search does not find
            // the caller's own planted trees.
            HashSet<int> skip = new HashSet<int>();
            try
            {
                if (mature != null) skip.Add(mature.GetInstanceID());
                if (young != null) skip.Add(young.GetInstanceID());
                if (kiel != null) skip.Add(kiel.GetInstanceID());
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat961.WildSkip", e); }
            List<Vector3> bf = new List<Vector3>();
            try
            {
                // 41 by 41 = 1681 sample points spaced 64 m apart, covering about ±1280 m around P
                // on each axis.
                for (int gx = -20; gx <= 20; gx++)
                for (int gz = -20; gz <= 20; gz++)
                {
                    Vector3 cand = new Vector3(P.x + gx * 64f, P.y, P.z + gz * 64f);
                    // Only Black Forest samples are kept, with their height snapped to the ground,
                    // in grid order starting from the -X, -Z corner.
                    if (Biome961(cand) == Heightmap.Biome.BlackForest) bf.Add(Ground961(cand));
                }
                R("tęczowe 961: stref Czarnego Lasu w siatce " + bf.Count);
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat961.WildGrid", e); }
            int visits = 0;
            // At most 16 zones are visited at 0.7 s each, about 11.2 s of waiting at most, and the
            // loop stops early on the first find.
            int limit = 16; // budżet wizyt; zatrzymanie po trafieniu
            // The player is parked at each zone first, which gives nearby objects a chance to load
            // before the search.
            for (int i = 0; i < bf.Count && wild == null && visits < limit; i++)
            {
                Vector3 p = bf[i];
                try { Park(pl, p + Vector3.up * 1.0f); }
                catch (Exception e) { MagiaLog.Site("MagiaSwiat961.WildPark", e); }
                yield return new WaitForSeconds(0.7f);
                visits++;
                // Search radius is 48 m around the zone's ground point, using the same skip set.
                wild = FindTeczowe961(p, 48f, skip);
                if (wild != null) at = wild.transform.position;
            }
            if (wild != null)
            {
                try
                {
                    if (EnvMan.instance != null)
                    {
                        // Forces a fixed time of day through the debug fields so the wild tree is
                        // shot in daylight; nothing here resets them afterwards.
                        EnvMan.instance.m_debugTimeOfDay = true;
                        EnvMan.instance.m_debugTime = 0.45f;
                    }
                }
                catch (Exception e) { MagiaLog.Site("MagiaSwiat961.WildDay", e); }
                // The player is parked 8 m behind the tree along the facing direction f, out of
                // the way of the camera.
                Park(pl, at - f * 8f);
                Vector3 look = at + Vector3.up * 5.5f;
                s_camFov = 40f;
                // The camera aims 5.5 m up the trunk from 14 m back, 3 m to the right and 2.5 m
                // above that point.
                Cam(look - f * 14f + right * 3f + Vector3.up * 2.5f, look);
                yield return new WaitForSeconds(0.8f);
                yield return Shot("t09_dzikie_czarny_las");
                R("tęczowe 961: dzikie drzewo w Czarnym Lesie OK @ " + at.ToString("0.0"));
            }
            else
            {
                R("tęczowe 961: nie znaleziono dzikiego drzewa w " + visits + " strefach BF (szansa " + 0.04f.ToString() + ")");
                // The same screenshot name is used in both branches, so the sequence always
                // produces this shot.
                yield return Shot("t09_dzikie_czarny_las"); // zrzut Czarnego Lasu także bez dzikiego drzewa
            }
        }

        /// WorldGenerator.GetBiome bez teleportu. v0.31.961.
        private static Heightmap.Biome Biome961(Vector3 p)
        {
            try
            {
                // The world generator gives the biome at any point, even in unloaded areas, so the
                // grid search works without moving the player.
                if (WorldGenerator.instance != null) return WorldGenerator.instance.GetBiome(p);
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat961.BiomeWG", e); }
            // If the generator is absent or throws, the biome is read from loaded heightmaps, and
            // None is returned if that fails too.
            try { return Heightmap.FindBiome(p); }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat961.BiomeFind", e); }
            return Heightmap.Biome.None;
        }

        /// Wysokość terenu z ZoneSystem. v0.31.961.
        private static Vector3 Ground961(Vector3 p)
        {
            try
            {
                // A successful lookup replaces only the Y value; X and Z stay as given.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float gh))
                    return new Vector3(p.x, gh, p.z);
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat961.Ground", e); }
            // When no height is available, the point comes back unchanged, so callers may get a
            // point off the ground.
            return p;
        }

        // Pierwsze pasujące drzewo Magii w promieniu (bez sadzonek, klejnotów i pominiętych ID).
        private static GameObject FindTeczowe961(Vector3 p, float radius, HashSet<int> skip)
        {
            try
            {
                ZNetView[] all = UnityEngine.Object.FindObjectsOfType<ZNetView>();
                if (all == null) return null;
                // The limit is kept squared so it can be compared with sqrMagnitude without square
                // roots.
                float best = radius * radius;
                foreach (ZNetView zn in all)
                {
                    if (zn == null) continue;
                    string name = zn.name ?? "";
                    if (name.IndexOf("TeczoweDrzewo", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (name.IndexOf("Mlode", StringComparison.OrdinalIgnoreCase) >= 0) continue; // sadzonka
                    if (name.IndexOf("Kiel", StringComparison.OrdinalIgnoreCase) >= 0) continue; // klejnot
                    if (skip != null && skip.Contains(zn.gameObject.GetInstanceID())) continue; // pominięte ID
                    float d = (zn.transform.position - p).sqrMagnitude;
                    // Because the limit is never tightened, the first match within the radius in
                    // FindObjectsOfType order is returned rather than the nearest one.
                    if (d > best) continue;
                    return zn.gameObject;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat961.FindWild", e); }
            return null;
        }

        // ===== STUDNIA ODYNA 963 (dzień/oko/panel/noc/zdarzenie) =====

        // v0.31.963: brak drzew i pni w promieniu.
        private static bool ClearOfTrees963(Vector3 p, float radius)
        {
            try
            {
                // The sphere is centred 1.2 m above the point, on all layers (-1), with trigger
                // colliders ignored.
                Collider[] cols = Physics.OverlapSphere(p + Vector3.up * 1.2f, radius, -1, QueryTriggerInteraction.Ignore);
                if (cols == null) return true;
                foreach (Collider c in cols)
                {
                    if (c == null) continue;
                    if (c.GetComponentInParent<TreeBase>() != null) return false;
                    if (c.GetComponentInParent<TreeLog>() != null) return false;
                    // Names are read from the collider's root object when it has one, so a child
                    // collider of a tree is judged by the tree's name.
                    string n = c.transform.root != null ? c.transform.root.name : c.name;
                    if (string.IsNullOrEmpty(n)) n = c.name;
                    // Besides the TreeBase and TreeLog components, any case-insensitive match of
                    // these substrings in the name rejects the spot.
                    if (n.IndexOf("tree", StringComparison.OrdinalIgnoreCase) >= 0
                        || n.IndexOf("birch", StringComparison.OrdinalIgnoreCase) >= 0
                        || n.IndexOf("beech", StringComparison.OrdinalIgnoreCase) >= 0
                        || n.IndexOf("oak", StringComparison.OrdinalIgnoreCase) >= 0
                        || n.IndexOf("pine", StringComparison.OrdinalIgnoreCase) >= 0
                        || n.IndexOf("fir", StringComparison.OrdinalIgnoreCase) >= 0
                        || n.IndexOf("log", StringComparison.OrdinalIgnoreCase) >= 0)
                        return false;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat963.Clear", e); }
            return true;
        }

        /// 0.31.963: brak obcych elementów budowlanych (Piece) w promieniu; decyduje komponent, nie nazwa,
        /// z wyjątkiem części studni i drzew Magii.
        private static bool ClearOfWorldPieces963(Vector3 p, float radius)
        {
            try
            {
                Collider[] cols = Physics.OverlapSphere(p + Vector3.up * 1.2f, radius, -1, QueryTriggerInteraction.Ignore);
                if (cols == null) return true;
                foreach (Collider c in cols)
                {
                    if (c == null) continue;
                    Piece piece = c.GetComponentInParent<Piece>();
                    // Colliders with no Piece in their parent chain, such as terrain or rocks,
                    // never block the spot.
                    if (piece == null) continue;
                    string root = piece.gameObject.name ?? "";
                    // Pieces whose names contain Studnia or Teczowe are allowed, so the well's own
                    // parts and Magia trees do not count as obstacles.
                    if (root.IndexOf("Studnia", StringComparison.OrdinalIgnoreCase) >= 0) continue; // komponenty studni
                    if (root.IndexOf("Teczowe", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    return false;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat963.ClearPie", e); }
            return true;
        }

        /// v0.31.963: czyste miejsce na łące (wolne od drzew i budowli); w razie braku pierwsza znaleziona łąka.
        private static Vector3 FindClearMeadows963(Vector3 from, float treeRadius)
        {
            Vector3 g0 = Ground961(from);
            Vector3 fb = g0;
            bool fbSet = false;
            // Rings from 3 to 16 have radii of 48 to 256 m in 16 m steps, each with 14 points
            // about 25.7° apart, for up to 196 candidates.
            for (int r = 3; r <= 16; r++)
            {
                for (int k = 0; k < 14; k++)
                {
                    float ang = k * 360f / 14f;
                    Vector3 dir = Quaternion.Euler(0f, ang, 0f) * Vector3.forward;
                    Vector3 cand = Ground961(g0 + dir * (r * 16f));
                    if (Biome961(cand) != Heightmap.Biome.Meadows) continue;
                    // The first meadow point found is kept as a fallback, whether or not it is
                    // clear.
                    if (!fbSet) { fb = cand; fbSet = true; }
                    // A spot must be free of trees within the given radius and of foreign pieces
                    // within 10 m; the first one that passes returns at once.
                    if (ClearOfTrees963(cand, treeRadius) && ClearOfWorldPieces963(cand, 10f)) return cand;
                }
            }
            // Without any meadow point, the fallback is still the ground under the start position.
            return fb;
        }

        /// Miejsce w lesie: preferowany Czarny Las, łąka z drzewami jako rezerwa.
        private static Vector3 FindForestNoon963(Vector3 from)
        {
            Vector3 g0 = Ground961(from);
            Vector3 fb = g0;
            bool fbSet = false;
            // Rings start at 32 m here and run to 256 m, up to 210 candidates.
            for (int r = 2; r <= 16; r++)
            {
                for (int k = 0; k < 14; k++)
                {
                    float ang = k * 360f / 14f;
                    Vector3 dir = Quaternion.Euler(0f, ang, 0f) * Vector3.forward;
                    Vector3 cand = Ground961(g0 + dir * (r * 16f));
                    Heightmap.Biome b = Biome961(cand);
                    if (b != Heightmap.Biome.BlackForest && b != Heightmap.Biome.Meadows) continue;
                    // Candidates with foreign build pieces within 8 m are skipped in either biome.
                    if (!ClearOfWorldPieces963(cand, 8f)) continue;
                    bool preferred = b == Heightmap.Biome.BlackForest;
                    // Meadows tylko jako rezerwa i tylko z drzewami w pobliżu.
                    if (!preferred && ClearOfTrees963(cand, 18f)) continue;
                    // Both biomes need 3 m free of trees; a Black Forest spot returns at once, and
                    // only the first passing meadow spot is kept.
                    if (ClearOfTrees963(cand, 3f))
                    {
                        if (preferred) return cand;
                        if (!fbSet) { fb = cand; fbSet = true; }
                    }
                }
            }
            // With no usable spot, the result is the ground 50 m along world +Z from the start,
            // not from the player's facing.
            return fbSet ? fb : Ground961(from + Vector3.forward * 50f);
        }

        /// Studnia na czystej łące: zrzuty dzień, oko, panel, noc i zdarzenie (najazd).
        private static IEnumerator Studnia963(Player pl, Vector3 P, Vector3 f, Vector3 right)
        {
            GameObject well = null;
            Vector3 wellPos = P;
            try
            {
                // Daylight and clear sky are set before the spawn, so the first shot is taken at
                // noon.
                SkyClearNoon962();
                // Example: from P, the search asks for 5.5 m free of trees and 10 m free of
                // foreign pieces, then snaps the result to the ground once more.
                wellPos = Ground961(FindClearMeadows963(P, 5.5f)); // studnia na czystej łące, wolnej od drzew
                // Any exception in the spawn is logged and also written to the report with its
                // message, and the later steps then run with a null well.
                well = Tmp(MagiaStudnia963.SpawnAt(wellPos, Quaternion.identity));
                R("studnia 963: " + (well != null ? "OK " + wellPos.ToString("F2") + " biom=" + Biome961(wellPos) + " czysto=" + ClearOfTrees963(wellPos, 5.5f) : "BRAK prefabu"));
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat963.Spawn", e); R("studnia 963: wyjątek spawnu " + e.Message); }
            // Each camera step below checks the well for null, so a failed spawn still yields the
            // screenshots, just without framing.
            yield return new WaitForSeconds(1.40f);
            // dzień
            try
            {
                if (well != null)
                {
                    Vector3 e = well.transform.position + Vector3.up * 1.8f;
                    Cam(e - f * 6.5f + right * 2.2f + Vector3.up * 3.2f, e);
                    // The player is parked 22 m ahead along f, on the far side of the well from
                    // the camera, which sits 6.5 m behind.
                    if (pl != null) Park(pl, well.transform.position + f * 22f + Vector3.up * 0.2f);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat963.CamDay", e); }
            yield return new WaitForSeconds(0.6f);
            yield return Shot("t20_studnia_dzien");
            // oko
            try
            {
                if (well != null)
                {
                    Vector3 e = well.transform.position + Vector3.up * 2.15f;
                    Cam(e - f * 3.4f + right * 0.6f + Vector3.up * 0.7f, e);
                    if (pl != null) Park(pl, well.transform.position + f * 22f + Vector3.up * 0.2f);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat963.CamEye", e); }
            yield return new WaitForSeconds(0.4f);
            yield return Shot("t20b_studnia_oko_dzien");
            // panel
            try
            {
                if (well != null)
                {
                    Vector3 e = well.transform.position + Vector3.up * 1.7f;
                    Cam(e - f * 5.5f + right * 2.0f + Vector3.up * 2.6f, e);
                    // For the panel shot the player stands 2.8 m from the well on the camera side,
                    // and the logged distance below shows how close that is.
                    if (pl != null) Park(pl, well.transform.position - f * 2.8f + right * 0.3f);
                }
                // The panel is opened only when the spawned well carries its piece component; its
                // open state is logged both here and just before the screenshot.
                MagiaStudnia963Piece p = well != null ? well.GetComponent<MagiaStudnia963Piece>() : null;
                if (p != null) MagiaStudnia963Panel.Open(p);
                R("studnia 963: panel " + (MagiaStudnia963Panel.IsOpen ? "otwarty" : "NIE otwarty")
                    + (pl != null && well != null ? ", dystans " + Vector3.Distance(pl.transform.position, well.transform.position).ToString("0.0") + " m" : ""));
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat963.Panel", e); }
            yield return new WaitForSeconds(0.6f);
            R("studnia 963: panel przed zrzutem " + (MagiaStudnia963Panel.IsOpen ? "otwarty" : "NIE otwarty"));
            yield return Shot("t21_studnia_panel");
            // Zdarzenie: najazd przywołany z trofeum.
            try
            {
                if (pl != null)
                {
                    // A boar trophy is put into the player's inventory before the summon request
                    // is sent.
                    try { pl.GetInventory().AddItem("TrophyBoar", 1, 1, 0, 0L, "", false, false); }
                    catch (Exception e) { MagiaLog.Site("MagiaSwiat963.Trophy", e); }
                }
                MagiaStudnia963Piece p = well != null ? well.GetComponent<MagiaStudnia963Piece>() : null;
                // The raid index is looked up from the rule kind rather than hard-coded, so it
                // follows the order in which the rules are defined.
                if (p != null) p.RequestSummon(MagiaStudnia963Rules.IndexOf(MagiaStudnia963Rules.Kind.Raid));
                R("studnia 963: przywołanie najazdu wysłane");
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat963.Raid", e); }
            yield return new WaitForSeconds(2.2f);
            // The panel is closed before night so it is absent from the night screenshots.
            try { MagiaStudnia963Panel.Close(); } catch (Exception e) { MagiaLog.Site("MagiaSwiat963.CloseBeforeNight", e); }
            // noc + światła wewnątrz
            try
            {
                SkyNight962();
                if (well != null)
                {
                    Transform model = well.transform.Find("Model");
                    // The interior lights are switched on directly on the Model child, without
                    // waiting for them to react to the time of day.
                    if (model != null) MagiaStudnia963Model.TickLights(model, true, true);
                    Vector3 e = well.transform.position + Vector3.up * 1.7f;
                    Cam(e - f * 7f + right * 2.4f + Vector3.up * 3.4f, e);
                    if (pl != null) Park(pl, well.transform.position + f * 24f + Vector3.up * 0.2f);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat963.Night", e); }
            yield return new WaitForSeconds(0.8f);
            yield return Shot("t22_studnia_noc");
            try
            {
                if (well != null)
                {
                    Vector3 e = well.transform.position + Vector3.up * 1.6f;
                    Cam(e - f * 8.5f + right * 2.2f + Vector3.up * 4.2f, e);
                    if (pl != null) Park(pl, well.transform.position + f * 24f + Vector3.up * 0.2f);
                    int mobs = 0;
                    // Counts every non-player character within 18 m of the well as a check that
                    // the raid arrived; errors leave the count at the number reached so far.
                    try { foreach (Character c in Character.GetAllCharacters()) if (c != null && !c.IsPlayer() && Vector3.Distance(c.transform.position, well.transform.position) < 18f) mobs++; } catch (Exception ex) { MagiaLog.Site("MagiaSwiat963.CountMobs", ex); }
                    R("studnia 963: wrogów w promieniu 18 m: " + mobs);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat963.EventCam", e); }
            yield return new WaitForSeconds(0.6f);
            yield return Shot("t23_studnia_event");
            // Closes the panel again at the end, in case anything reopened it during the event
            // shots.
            try { MagiaStudnia963Panel.Close(); } catch (Exception e) { MagiaLog.Site("MagiaSwiat963.Close", e); }
        }

        /// <summary>
        /// Entry coroutine that waits for the world, resets the player and shared statics, then
        /// runs the well, names and hammer sequences in fixed order.
        /// </summary>
        private static IEnumerator InWorld963()
        {
            float t0 = Time.realtimeSinceStartup;
            // Runs each frame until both the local player and the scene exist, and gives up after
            // 300 s of real time.
            while (Player.m_localPlayer == null || ZNetScene.instance == null)
            {
                if (Time.realtimeSinceStartup - t0 > 300f) { R("BRAK postaci po 300 s"); Finish(); yield break; }
                yield return null;
            }
            Player pl = Player.m_localPlayer;
            CamPatch();
            // A fixed 12 s pause after the player appears, before any setup.
            yield return new WaitForSeconds(12f);
            Setup956(pl);
            R("0.40.963: tylko Studnia Odyna i nazwy Jotun (bez kowadła, kociołka i broni)");
            try
            {
                Inventory inv = pl.GetInventory();
                try { pl.UnequipAllItems(); } catch (Exception e) { MagiaLog.Site("MagiaSwiat963.Unequip", e); }
                if (inv != null)
                {
                    // Items are removed one by one from a copied list, since removing while
                    // enumerating the live list would fail, and RemoveAll follows.
                    foreach (ItemDrop.ItemData it in inv.GetAllItems().ToList()) inv.RemoveItem(it);
                    inv.RemoveAll();
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat963.ClearInv", e); }
            Vector3 n = Ground(pl.transform.position);
            Vector3 f = pl.transform.forward; f.y = 0f;
            // Only the assignment is conditional; Normalize always runs, so f is a unit horizontal
            // vector, with world forward when the player faces straight up or down.
            if (f.sqrMagnitude < 1e-4f) f = Vector3.forward; f.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, f);
            // These shared statics are set before the sequences start, and the calls below pass
            // the same values in as arguments.
            s_P = n; s_platOn = false; s_f = f; s_right = right;
            s_back = Quaternion.LookRotation(f);
            Park(pl, n);

            // Each sequence is yielded in turn, so the next one starts only after the previous one
            // has finished.
            yield return Studnia963(pl, s_P, s_f, s_right);
            yield return JotunNazwy963(pl, s_P, s_f, s_right);
            yield return JotunMlot963(pl, s_P, s_f, s_right);
            Finish();
        }
    }
}
