/*
 * Builds a pitched plank roof over a cluster of wooden wall pieces near a test hut, and sets up
 * the weather, an evaluation wall and the camera positions used for photos. SeatHutRoofs962
 * collects wall objects from s_hutShell962, or by scanning scene renderers within 30 m. It unions
 * their bounds and picks the rearmost and frontmost walls along the hut's forward axis. It then
 * hands their top-centre points and a computed ridge to MakeHutRoofAt962, which builds world-space
 * plank meshes that are kept in s_hutRoofs962 for RoofCloseShots962 to frame. RoofMainRenderer962
 * and its inline copies choose the renderer that every bounds measurement relies on. The other
 * placement helpers move roof objects relative to the hut's position, rotation and wall height,
 * and update the ZDO position whenever a ZNetView with a ZDO is present.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MagiaRuniczna
{
    internal static partial class MagiaSwiat955
    {
        /// <summary>
        /// 226.6: dach z desek pochodzenia teczowego nachodzi na szczyt WSZYSTKICH ścian
        /// chatki testowej, gdziekolwiek stan ma siedzieć. Okapy = szczyty najmocniej
        /// wysuniętych ścian wzdłuż kierunku chatki, kalenica = ich środek +
        /// tan28 * (połowa rozpiętości). Gdy stan dostarczył już skorupę z desek,
        /// ustawiany jest tylko cel kamery.
        /// </summary>
        private static void SeatHutRoofs962(GameObject hut)
        {
            // Any exception is logged under "MagiaSwiat962.SeatRoof" and swallowed, so
            // s_hutRoofs962 keeps whatever was added before the failure.
            try
            {
                // With both lists non-empty the roof counts as already seated, so only the look
                // point is recomputed; repeated calls therefore do not stack duplicate roofs.
                if (s_hutRoofs962.Count > 0 && s_hutShell962.Count > 0)
                {
                    // The first renderer's bounds are assigned rather than encapsulated, because a
                    // default Bounds sits at the world origin and would drag the union toward it.
                    bool any = false; Bounds both = new Bounds();
                    foreach (GameObject go in s_hutShell962)
                    {
                        Renderer r = RoofMainRenderer962(go);
                        if (r == null) continue;
                        if (!any) { both = r.bounds; any = true; } else both.Encapsulate(r.bounds);
                    }
                    // If no shell piece has a usable renderer, s_hutLook962 keeps its previous
                    // value.
                    if (any) s_hutLook962 = new Vector3(both.center.x, both.min.y + 1.6f, both.center.z);
                    R("dach 962: już na chatce z desek, look=" + s_hutLook962.ToString("F2"));
                    return;
                }
                // Each old roof is handed to Kill and the list emptied, so a rebuild always starts
                // from no roofs.
                foreach (GameObject x in s_hutRoofs962) Kill(x);
                s_hutRoofs962.Clear();
                // znane worki stanu + wszystkie omawialne elementy najbliżej chatki (stan potrafi
                // postawić ścianę poza znanym workiem)
                List<GameObject> bags = new List<GameObject>();
                // Entries that compare equal to null, including destroyed Unity objects, are not
                // carried into the working list.
                foreach (GameObject go in s_hutShell962) if (go != null) bags.Add(go);
                // The scene scan runs only when fewer than two pieces are known, since the eaves
                // need a distinct back wall and front wall.
                if (bags.Count < 2 && hut != null)
                {
                    Vector3 hp = hut.transform.position;
                    // This call visits every renderer on active objects in the scene, so its cost
                    // grows with scene size.
                    foreach (Renderer rr in UnityEngine.Object.FindObjectsOfType<Renderer>())
                    {
                        if (rr == null || rr is ParticleSystemRenderer) continue;
                        // Names are matched on the root object, so a matching prefab contributes
                        // its top object once, whichever child renderer was found first.
                        Transform tr = rr.transform.root != null ? rr.transform.root : rr.transform;
                        string nm = tr.name ?? "";
                        // Case-insensitive substring checks; a root whose name contains none of
                        // the three fragments is ignored.
                        if (nm.IndexOf("Teczowe_woodwall", StringComparison.OrdinalIgnoreCase) < 0 &&
                            nm.IndexOf("Teczowe_wood_floor", StringComparison.OrdinalIgnoreCase) < 0 &&
                            nm.IndexOf("Teczowe_wood_door", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        // Distance is compared squared against 900 to avoid a square root; only
                        // renderer centres within 30 m of the hut position qualify.
                        if ((rr.bounds.center - hp).sqrMagnitude > 30f * 30f) continue;
                        // Contains prevents one root from being added once per child renderer.
                        if (!bags.Contains(tr.gameObject)) bags.Add(tr.gameObject);
                    }
                }
                // This union includes inactive children (the true argument) and floors, and it
                // feeds only the look point and the final log, not the eave geometry.
                bool first = false; Bounds all = new Bounds();
                foreach (GameObject go in bags)
                {
                    // 226.7: TYLKO świeżo zasadzone ściany (zselektowane) - nie głazy Stumps,
                    // na które akurat padnie bounds; nie COM, tylko bbox zselektowanych.
                    foreach (Renderer rr in go.GetComponentsInChildren<Renderer>(true))
                    {
                        if (rr == null || rr is ParticleSystemRenderer) continue;
                        if ((rr.name ?? "").IndexOf("Destruction", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        if (!first) { all = rr.bounds; first = true; } else all.Encapsulate(rr.bounds);
                    }
                }
                // With no measurable renderer the method returns with s_hutRoofs962 empty.
                if (!first) { R("dach 962: brak ścian do posadzenia dachu"); return; }
                // 226.6: cel kamer w samym środku stanu ścian, nie tam gdzie zadeklarowana chatka.
                s_hutLook962 = new Vector3(all.center.x, all.min.y + 1.6f, all.center.z);
                // A missing hut falls back to identity, giving world +Z as forward and world +X as
                // side.
                Quaternion hh = hut != null ? hut.transform.rotation : Quaternion.identity;
                // Forward is flattened to the ground plane; for a hut yawed 90° this gives
                // (1,0,0), and a vector that vanishes after flattening falls back to world +Z.
                Vector3 fwd = hh * Vector3.forward; fwd.y = 0f; if (fwd.sqrMagnitude < 1e-6f) fwd = Vector3.forward; fwd.Normalize();
                Vector3 sideRaw = hh * Vector3.right; sideRaw.y = 0f; if (sideRaw.sqrMagnitude < 1e-6f) sideRaw = Vector3.right; sideRaw.Normalize();
                // 226.7: ściany skrajne po głębokości wzdłuż fwd, szerokość po tylnej ścianie.
                GameObject backW = null, frontW = null;
                // The ±1e9 sentinels guarantee the first qualifying wall becomes both back and
                // front.
                float backZ = 1e9f, frontZ = -1e9f;
                foreach (GameObject go in bags)
                {
                    // Floors are excluded here; only names containing woodwall or wood_door can
                    // become eave walls.
                    string nm = go.name ?? ""; if (nm.IndexOf("wood_floor", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (nm.IndexOf("woodwall", StringComparison.OrdinalIgnoreCase) < 0 &&
                        nm.IndexOf("wood_door", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    Renderer rr = RoofMainRenderer962(go);
                    if (rr == null) continue;
                    // Depth is the main renderer's centre projected on forward; with walls at
                    // depths 2, 4 and 6, the wall at 2 is back and the wall at 6 is front.
                    float z = Vector3.Dot(rr.bounds.center, fwd);
                    if (z < backZ) { backZ = z; backW = go; }
                    if (z > frontZ) { frontZ = z; frontW = go; }
                }
                // A single qualifying wall makes back and front the same object, which cannot give
                // two eaves.
                if (backW == null || frontW == null || backW == frontW) { R("dach 962: za mało ścian na okapy"); return; }
                Vector3 ea = TopCenter962(backW), eb = TopCenter962(frontW);
                Vector3 ridge0 = (ea + eb) * 0.5f;
                // halfSpan is half the horizontal eave distance; eaves 4 m apart give halfSpan 2
                // and a rise of tan(0.4537856)·2 ≈ 0.975 m.
                Vector3 span = ea - eb; span.y = 0f; float halfSpan = span.magnitude * 0.5f;
                // Eaves less than 0.4 m apart horizontally are treated as a 1 m half-span, so the
                // ridge still rises.
                if (halfSpan < 0.2f) halfSpan = 1f;
                float rise = Mathf.Tan(0.4537856f) * halfSpan;
                // The ridge sits straight above the eave midpoint, so its base height is the
                // average of the two eave heights.
                Vector3 ridge = ridge0 + Vector3.up * rise;
                // Width is taken across the side axis from the back wall only; anything under 1 m
                // becomes 2 m.
                float width = WallWidth962(backW, sideRaw);
                if (width < 1f) width = 2f;
                // Both slopes end at the same ridge point, one from each eave; a slope shorter
                // than 0.05 m comes back null and is not stored.
                GameObject ra = MakeHutRoofAt962(ea, ridge, sideRaw, width);
                GameObject rb = MakeHutRoofAt962(eb, ridge, sideRaw, width);
                if (ra != null) s_hutRoofs962.Add(ra);
                if (rb != null) s_hutRoofs962.Add(rb);
                // 226.7: kalenica przesuwa stary obiekt testowy na nowe miejsce
                if (s_hutRidge962 != null)
                {
                    // The existing ridge object is moved to the new ridge, and its ZDO follows
                    // when networked; the inner try keeps a ZDO failure from skipping the log
                    // line.
                    s_hutRidge962.transform.position = ridge;
                    try { ZNetView zview = s_hutRidge962.GetComponent<ZNetView>(); if (zview != null && zview.GetZDO() != null) zview.GetZDO().SetPosition(ridge); }
                    catch (Exception eSB) { MagiaLog.Site("MagiaSwiat962.RidgeZdo", eSB); }
                }
                // Only used for the log, which reports how far the wall cluster centre lies from
                // the declared hut position.
                Vector3 hutPos = hut != null ? hut.transform.position : Vector3.zero;
                R("dach 962: posadzony okapA=" + ea.ToString("F2") + " okapB=" + eb.ToString("F2") +
                    " kalenica=" + ridge.ToString("F2") + " szer=" + width.ToString("F2") +
                    " AABB=" + all.center.ToString("F2") + " " + all.size.ToString("F2") +
                    " hutPos=" + hutPos.ToString("F2") + " delta=" + (all.center - hutPos).ToString("F2"));
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat962.SeatRoof", e); }
        }

        // 226.6: szczyt ściany (największy renderer poza Destruction) i jej szerokość wzdłuż osi.
        private static Vector3 TopCenter962(GameObject go)
        {
            // Without a usable renderer, a point 2 m above the object's pivot stands in as the
            // wall top.
            Renderer rr = RoofMainRenderer962(go);
            if (rr == null) return go.transform.position + Vector3.up * 2f;
            Bounds b = rr.bounds;
            // Centre of the top face of the world-space AABB, not the top of the actual mesh.
            return new Vector3(b.center.x, b.max.y, b.center.z);
        }
        private static float WallWidth962(GameObject go, Vector3 axisX)
        {
            Renderer rr = RoofMainRenderer962(go);
            if (rr == null) return 2f;
            Bounds b = rr.bounds;
            // The eight corners are generated from the bits of i (bit 0 → x, bit 1 → y, bit 2 →
            // z), and width is the spread of their projections on axisX.
            float lo = 1e9f, hi = -1e9f;
            Vector3 e = b.extents, c = b.center;
            // Because the corners come from the world AABB, a 2 m wall rotated 45° still measures
            // about 2.1 m on a 45° axis (box diagonal reach), not its true 2 m.
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                float v = Vector3.Dot(corner, axisX);
                if (v < lo) lo = v; if (v > hi) hi = v;
            }
            // Returns at least 0.5 m, even for thin or degenerate boxes.
            return Mathf.Max(0.5f, hi - lo);
        }

        /// <summary>
        /// 226.8: kanoniczny helper drewna pochodzenia teczowego
        /// (MagiaTeczoweDeski962.MakePlanks - jedna magia jednej płaszczyzny).
        /// eave..ridge: kierunek połaci, axisW: wzdłuż kalenicy, width: rozpiętość poziomo.
        /// </summary>
        private static GameObject MakeHutRoofAt962(Vector3 eave, Vector3 ridge, Vector3 axisW, float width)
        {
            // Slope length from eave to ridge; under 0.05 m no object is created and null is
            // returned.
            float hlen = Vector3.Distance(eave, ridge);
            if (hlen < 0.05f) return null;
            Vector3 mid = (eave + ridge) * 0.5f;
            Vector3 dir = (ridge - eave).normalized;
            axisW.y = 0f; if (axisW.sqrMagnitude < 1e-6f) axisW = Vector3.right; axisW.Normalize();
            // The normal is the cross product of the along-ridge axis and the up-slope direction,
            // flipped if needed to point upward; if the two are parallel it falls back to world
            // up.
            Vector3 nrm = Vector3.Cross(axisW, dir);
            if (nrm.sqrMagnitude < 1e-6f) nrm = Vector3.up;
            nrm.Normalize(); if (nrm.y < 0f) nrm = -nrm;
            GameObject go = new GameObject("MR962_DachTest");
            // MakePlanks receives world-space centre and axes, so the mesh vertices are world
            // coordinates; any rotation applied later would swing the roof around the world
            // origin, and translating it shifts the roof by exactly that offset.
            go.transform.position = Vector3.zero; go.transform.rotation = Quaternion.identity; // swiat = lokalne
            go.AddComponent<MeshFilter>().sharedMesh = MagiaTeczoweDeski962.MakePlanks(mid, axisW, dir, nrm, width, hlen, 0.045f);
            go.AddComponent<MeshRenderer>();
            MagiaTeczoweMat960.PaintWood(go, null);
            Tmp(go);
            // Fetched only to add the bounds to the log line.
            Renderer r = go.GetComponent<Renderer>();
            R("dach 962: połać world okap=" + eave.ToString("F2") + " kalenica=" + ridge.ToString("F2") +
                (r != null ? " bounds=" + r.bounds.center.ToString("F2") + " " + r.bounds.size.ToString("F2") : ""));
            return go;
        }

        /// <summary>
        /// 226: połać testowa z desek pochodzenia teczowego, dziecko parent. Okap na wysokości
        /// 2 m przy eaveLocalZ, kalenica nad środkiem chatki, spadek 0.4537856 rad,
        /// deski szerokie na 2 m wzdłuż osi X chatki.
        /// </summary>
        private static GameObject MakeHutRoof962(Transform parent, Vector3 hutPos, Quaternion hutRot,
            float eaveLocalZ)
        {
            // The horizontal run is fixed at 1 m: rise = tan(0.4537856) ≈ 0.488 m, and halfLen =
            // 1/cos(0.4537856) ≈ 1.113 m is the sloped length.
            float width = 1.0f;
            float pitch = 0.4537856f;
            float rise = Mathf.Tan(pitch) * width;
            float halfLen = width / Mathf.Cos(pitch);
            // The ridge height uses the fixed 1 m run, so it does not change with eaveLocalZ; only
            // the eave point moves along the hut's local Z.
            Vector3 eave = hutPos + hutRot * new Vector3(0f, 2.0f, eaveLocalZ);
            Vector3 ridge = hutPos + hutRot * new Vector3(0f, 2.0f + rise, 0f);
            Vector3 mid = (eave + ridge) * 0.5f;
            Vector3 dir = (ridge - eave).normalized;
            Vector3 right = hutRot * Vector3.right;
            Vector3 nrm = Vector3.Cross(right, dir);
            if (nrm.sqrMagnitude < 1e-6f) nrm = Vector3.up; nrm.Normalize();
            if (nrm.y < 0f) nrm = -nrm;
            // 226.8: jedna płaszczyzna - kanoniczny helper.
            GameObject go = new GameObject("MR962_DachTest");
            // Parenting keeps world position, and position and rotation are then set in world
            // terms, so the result does not depend on the parent's transform at this moment.
            go.transform.SetParent(parent, true);
            go.transform.position = mid;
            // Local forward becomes the slope direction and local up becomes the outward normal,
            // so the mesh can be built in local axes below; unlike MakeHutRoofAt962, this object
            // can be moved and rotated freely.
            go.transform.rotation = Quaternion.LookRotation(dir, nrm);
            go.AddComponent<MeshFilter>().sharedMesh = MagiaTeczoweDeski962.MakePlanks(
                Vector3.zero, Vector3.right, Vector3.forward, Vector3.up, 2f, halfLen, 0.045f);
            go.AddComponent<MeshRenderer>();
            MagiaTeczoweMat960.PaintWood(go, null);
            Tmp(go);
            R("dach 962: połać testowa z=" + eaveLocalZ.ToString("0.0") + " okap=" + eave.ToString("F2") +
                " kalenica=" + ridge.ToString("F2"));
            return go;
        }

        /// <summary>
        /// 226: oba dachy razem przesuwane tak, by środek dołu ich wspólnego AABB
        /// wypadł na górze ścian (wallTop nad hutPos).
        /// </summary>
        private static void PlaceHutRoofs962(GameObject roofA, GameObject roofB, Vector3 hutPos, Quaternion hutRot, float wallTop)
        {
            try
            {
                // Both roofs' main renderers are unioned; a null roof yields a null renderer and
                // is simply skipped.
                bool any = false;
                Bounds all = new Bounds();
                foreach (GameObject go in new GameObject[] { roofA, roofB })
                {
                    Renderer rr = RoofMainRenderer962(go);
                    if (rr == null) continue;
                    if (!any) { all = rr.bounds; any = true; } else all.Encapsulate(rr.bounds);
                }
                // If neither roof has a renderer, nothing moves.
                if (!any) return;
                Vector3 rigBottom = new Vector3(all.center.x, all.min.y, all.center.z);
                // Both roofs receive the same delta, so their relative layout is kept; for
                // example, a union bottom at y 3.2 with a target at 2.5 moves both roofs down 0.7
                // m.
                Vector3 want = hutPos + hutRot * new Vector3(0f, wallTop, 0f);
                Vector3 delta = want - rigBottom;
                if (roofA != null) MoveRoof962(roofA, delta);
                if (roofB != null) MoveRoof962(roofB, delta);
                R("dach 962: para AABB " + all.size.ToString("F2") + " przesunięta o " + delta.ToString("F2") + " -> środek na górze ścian");
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat962.PlaceRoofs", e); }
        }

        private static void MoveRoof962(GameObject go, Vector3 delta)
        {
            // The transform moves first and the new position is then pushed to the ZDO; if the ZDO
            // update throws, the local move still stands.
            go.transform.position += delta;
            try
            {
                ZNetView zview = go.GetComponent<ZNetView>();
                if (zview != null && zview.GetZDO() != null) zview.GetZDO().SetPosition(go.transform.position);
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat962.RoofZdo", e); }
        }

        private static Renderer RoofMainRenderer962(GameObject go)
        {
            if (go == null) return null;
            // Score is AABB volume (at least 0.0001) plus 1000 when enabled, so an enabled 0.5 m³
            // renderer (1000.5) beats a disabled 20 m³ one (20); on ties the first found is kept.
            Renderer best = null; float bestScore = -1f;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                string n = r.name ?? ""; if (n.IndexOf("Destruction", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                Bounds b = r.bounds;
                float score = Mathf.Max(0.0001f, b.size.x * b.size.y * b.size.z) + (r.enabled ? 1000f : 0f);
                if (score > bestScore) { bestScore = score; best = r; }
            }
            // Returns null when there are no renderers, or only particle renderers or ones named
            // with Destruction.
            return best;
        }

        // 226.5 / 226.6: punkt posadzenia dachu - środek najbardziej poziomej, najniższej
        // krawędzi boksu renderera (12 krawędzi, 8 wierzchołków). Krawędź dostaje score
        // (1 - |kierunek pionowy|) * 3 - wysokość + długość * 0.2.
        private static Vector3 RoofEaveMid962(GameObject go)
        {
            if (go == null) return Vector3.zero;
            // Same main-renderer choice as RoofMainRenderer962, repeated inline.
            Renderer r = null; float bestScore = -1f;
            foreach (Renderer rr in go.GetComponentsInChildren<Renderer>(true))
            {
                if (rr == null || rr is ParticleSystemRenderer) continue;
                string n = rr.name ?? ""; if (n.IndexOf("Destruction", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                Bounds b = rr.bounds;
                float score = Mathf.Max(0.0001f, b.size.x * b.size.y * b.size.z) + (rr.enabled ? 1000f : 0f);
                if (score > bestScore) { bestScore = score; r = rr; }
            }
            if (r == null) return go.transform.position;
            // localBounds transformed by the renderer's transform gives an oriented box that
            // follows the object's rotation, unlike the world AABB.
            Bounds lb = r.localBounds;
            Transform t = r.transform;
            Vector3[] v = new Vector3[8];
            int i = 0;
            // Corner index is x + 2y + 4z; every pair in edges differs in exactly one bit, which
            // gives the box's 12 edges.
            for (int z = 0; z < 2; z++) for (int y = 0; y < 2; y++) for (int x = 0; x < 2; x++)
                v[i++] = t.TransformPoint(lb.center + Vector3.Scale(lb.extents, new Vector3(x * 2 - 1, y * 2 - 1, z * 2 - 1)));
            int[,] edges = { {0,1},{0,2},{0,4},{1,3},{1,5},{2,3},{2,6},{3,7},{4,5},{4,6},{5,7},{6,7} };
            int best = -1; float bestV = -1e9f;
            for (int k = 0; k < 12; k++)
            {
                Vector3 a = v[edges[k, 0]], c = v[edges[k, 1]];
                Vector3 mid = (a + c) * 0.5f;
                Vector3 dir = c - a; float len = dir.magnitude;
                // Edges shorter than 0.3 m are ignored, so thin sides of a board cannot be chosen.
                if (len < 0.3f) continue;
                // krawędź pozioma (|y| najmniejsze), a nie bark tej samej ściany
                float negY = 1f - Mathf.Abs(dir.y / len);
                // For a 2 m horizontal edge at y 10 the score is 3 − 10 + 0.4 = −6.6, while a 2 m
                // vertical edge centred at y 11 scores −10.6; each metre lower is worth one point.
                float sc = negY * 3f - mid.y + len * 0.2f;
                if (sc > bestV) { bestV = sc; best = k; }
            }
            // If every edge is too short, the bottom-centre of the world AABB is used instead.
            if (best < 0) return new Vector3(r.bounds.center.x, r.bounds.min.y, r.bounds.center.z);
            return (v[edges[best, 0]] + v[edges[best, 1]]) * 0.5f;
        }

        private static void SnapRoof962(GameObject go, Vector3 hutPos, Quaternion hutRot, float wallTop, float eaveLocalZ)
        {
            if (go == null) return;
            try
            {
                Renderer r = null; float bestScore = -1f;
                foreach (Renderer rr in go.GetComponentsInChildren<Renderer>(true))
                {
                    if (rr == null || rr is ParticleSystemRenderer) continue;
                    string n = rr.name ?? ""; if (n.IndexOf("Destruction", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    Bounds b = rr.bounds;
                    float score = Mathf.Max(0.0001f, b.size.x * b.size.y * b.size.z) + (rr.enabled ? 1000f : 0f);
                    if (score > bestScore) { bestScore = score; r = rr; }
                }
                if (r == null) return;
                // Target is the eave point: wallTop above the hut and eaveLocalZ along its local
                // Z.
                Vector3 target = hutPos + hutRot * new Vector3(0f, wallTop, eaveLocalZ);
                // Inward points from the eave back toward the hut centre; Mathf.Sign returns 1 for
                // zero, so eaveLocalZ 0 gives local −Z.
                Vector3 inward = hutRot * new Vector3(0f, 0f, -Mathf.Sign(eaveLocalZ));
                inward.y = 0f; if (inward.sqrMagnitude < 1e-6f) inward = hutRot * Vector3.back; inward.Normalize();
                Vector3 right = hutRot * Vector3.right;
                Quaternion baseRot = go.transform.rotation;
                Vector3 basePos = go.transform.position;
                float best = float.NegativeInfinity; Vector3 bestPos = basePos; Quaternion bestRot = baseRot;
                // Two candidate orientations are tried: the current one and one turned 180° about
                // local Y, each starting from the original position.
                for (int pass = 0; pass < 2; pass++)
                {
                    go.transform.position = basePos;
                    go.transform.rotation = pass == 0 ? baseRot : baseRot * Quaternion.Euler(0f, 180f, 0f);
                    Bounds lb = r.localBounds;
                    Transform t = r.transform;
                    Vector3[] v = new Vector3[8]; int i = 0;
                    for (int z = 0; z < 2; z++) for (int y = 0; y < 2; y++) for (int x = 0; x < 2; x++)
                        v[i++] = t.TransformPoint(lb.center + Vector3.Scale(lb.extents, new Vector3(x * 2 - 1, y * 2 - 1, z * 2 - 1)));
                    int[,] edges = { {0,1},{0,2},{0,4},{1,3},{1,5},{2,3},{2,6},{3,7},{4,5},{4,6},{5,7},{6,7} };
                    int best0 = -1; float bestV0 = -1e9f;
                    for (int k = 0; k < 12; k++)
                    {
                        Vector3 a = v[edges[k,0]], c = v[edges[k,1]];
                        Vector3 mid = (a + c) * 0.5f;
                        Vector3 dir = c - a; float len = dir.magnitude;
                        // Edges under 0.4 m are skipped here, slightly stricter than in
                        // RoofEaveMid962.
                        if (len < 0.4f) continue;
                        // oś krawędzi godna okapu: poziomy kierunek budynku, nie kalenica
                        Vector3 u = dir / len;
                        float al = 1f - Mathf.Abs(u.y);              // zimno pionowych
                        float ar = Mathf.Abs(Vector3.Dot(u, right)); // ciepło dla poziomych wspólnych z budynkiem
                        // Edges that are horizontal and run along the hut's X axis score highest,
                        // so the chosen eave edge lies parallel to the wall top; height and length
                        // matter only weakly.
                        float sc = al * 2f + ar * 3f - mid.y * 0.2f + len * 0.15f;
                        if (sc > bestV0) { bestV0 = sc; best0 = k; }
                    }
                    // If a pass finds no long enough edge it is skipped; if both are skipped, best
                    // stays −∞ and the object returns to its original pose.
                    if (best0 < 0) continue;
                    Vector3 eaveSel = (v[edges[best0,0]] + v[edges[best0,1]]) * 0.5f;
                    // Translating by target − eaveSel puts the chosen edge's midpoint exactly on
                    // the wall-top eave point.
                    go.transform.position += target - eaveSel;
                    // 226.7: rynna staje na ścianie, dach idzie W STRONĘ wnętrza chatki.
                    Vector3 ab = r.bounds.center;
                    Vector3 rel = ab - target;
                    float side = Vector3.Dot(rel, inward);
                    float abUp = ab.y - target.y;
                    // A roof centre 1 m inward, 0.5 m above the target and centred sideways scores
                    // 4 + 1 = 5; a centre hanging outward goes negative.
                    float score = side * 4f + abUp * 2f - Mathf.Abs(Vector3.Dot(rel, right)) * 0.5f;
                    // The strict comparison means the unrotated pass wins an exact tie.
                    if (score > best) { best = score; bestPos = go.transform.position; bestRot = go.transform.rotation; }
                }
                go.transform.position = bestPos; go.transform.rotation = bestRot;
                R("dach 962: okap→ściana z=" + eaveLocalZ.ToString("0.0") + " score=" + best.ToString("0.00") + " pos=" + go.transform.position.ToString("F2"));
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat962.SnapRoof", e); }
        }

        // ---------- 962: pogoda do fotek (EnvMan, redukcja = wraca do naturalnej) ----------
        private static void SkyClearNoon962()
        {
            if (EnvMan.instance == null) return;
            EnvMan em = EnvMan.instance;
            // Debug time-of-day is enabled with time 0.5, which the log line describes as noon.
            em.m_debugTimeOfDay = true; em.m_debugTime = 0.5f;
            // Each environment setter has its own try, so a failure in one still lets the other
            // run.
            try { em.m_debugEnv = "Clear"; } catch (Exception e) { MagiaLog.Site("MagiaSwiat962.DebugEnv", e); }
            try { em.SetForceEnvironment("Clear"); } catch (Exception e) { MagiaLog.Site("MagiaSwiat962.ForceEnv", e); }
            R("pogoda 962: Clear, południe (0,50)");
        }

        private static void SkyNight962()
        {
            if (EnvMan.instance == null) return;
            EnvMan em = EnvMan.instance;
            // Same debug switches as the noon variant, but with time 0.05 and no log line.
            em.m_debugTimeOfDay = true; em.m_debugTime = 0.05f;
            try { em.m_debugEnv = ""; } catch (Exception e) { MagiaLog.Site("MagiaSwiat962.NightEnv", e); }
            try { em.SetForceEnvironment(""); } catch (Exception e) { MagiaLog.Site("MagiaSwiat962.NightForce", e); }
        }

        // ---------- 962: ewaluacja drewna - ziemia, ściana zwrócona wzdłuż słońca ----------
        /// <summary>
        /// 226.6: najpierw Łąki (przy plat, potem na rosnącym promieniu co 40 m), gracz
        /// parkowany na miejscu, potem ściana ewaluacyjna zwrócona wzdłuż kierunku słońca
        /// z połacią nad nią; na końcu gracz odchodzi 16 m za ścianę.
        /// </summary>
        private static IEnumerator PrepareWoodEval962(Player pl, Vector3 plat, Vector3 f, Vector3 right)
        {
            Vector3 land = Vector3.zero; bool landOk = false;
            try
            {
                // The platform point is grounded first; the meadow search is centred there.
                Vector3 p0 = Ground961(plat);
                // worek łąki wybieramy najpierw w miejscu, potem na promieniu rosnącym.
                if (Biome961(p0) == Heightmap.Biome.Meadows) { land = p0; landOk = true; }
                // Up to 20 rings of 8 samples (160 in all), 40 m apart out to 800 m, starting at
                // world +Z and turning 45° toward +X; the first meadow hit stops both loops.
                for (int r = 1; r <= 20 && !landOk; r++)
                for (int i = 0; i < 8 && !landOk; i++)
                {
                    Vector3 dir = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward;
                    Vector3 p = Ground961(p0 + dir * (r * 40f));
                    if (Biome961(p) == Heightmap.Biome.Meadows) { land = p; landOk = true; }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat962.FindMeadows", e); }
            // Without meadows the coroutine ends before any wall, roof or look point is set, so
            // the eval fields keep earlier values.
            if (!landOk)
            {
                R("drewno 962: nie znaleziono Łąk – zbliżenia na chatce, Clear południe");
                yield break;
            }
            try { Park(pl, land + Vector3.up * 0.3f); }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat962.ParkMaki", e); }
            // The ground height is sampled again after the two-second wait rather than reusing the
            // value from the search.
            yield return new WaitForSeconds(2.0f);
            land = Ground961(land);
            // The flattened sun direction sets the wall's facing; if it is vertical or zero, the
            // caller's f is used.
            Vector3 sd = SunDir962(); sd.y = 0f; if (sd.sqrMagnitude < 1e-6f) sd = f; sd.Normalize();
            // The wall foot sits 0.02 m above ground, so its 2 m height puts the top at 2.02 m,
            // where the roof eave is placed.
            GameObject spot = MakeEvalWall962(land + Vector3.up * 0.02f, Quaternion.LookRotation(sd));
            s_hutClose962 = spot;
            float pitch = 0.4537856f, rise = Mathf.Tan(pitch) * 1f;
            // połać wznosi się od okapu nad ścianą w stronę -sd
            Vector3 evalMid = land + Vector3.up * 2.02f;
            // The ridge lies 1 m horizontally toward −sd and about 0.488 m higher, matching the
            // fixed pitch over a 1 m run.
            Vector3 evalRidge = evalMid - sd * 1f + Vector3.up * rise;
            Vector3 evalRight = Vector3.Cross(Vector3.up, sd).normalized;
            // The roof's 2 m width runs along up × sd, the same axis as the wall's width.
            s_evalRoof962 = MakeHutRoofAt962(evalMid, evalRidge, evalRight, 2.0f);
            s_evalLook962 = land + Vector3.up * 1.0f;
            s_evalOutward962 = sd;
            // The player is parked 16 m from the wall on the −sd side.
            try { Park(pl, land - sd * 16f + Vector3.up * 0.3f); }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat962.ParkMakiAway", e); }
            R("drewno 962: ściana ewaluacyjna na Łąkach " + land.ToString("F2") + " biom=" + Biome961(land));
        }

        // 226.7: pionowa ściana 2x2 m z desek pochodzenia teczowego, stopą w foot.
        private static GameObject MakeEvalWall962(Vector3 foot, Quaternion rot)
        {
            // The wall centre is 1 m above the foot: 2 m wide along rot's right, 2 m tall
            // vertically, and facing rot's forward.
            Vector3 c = foot + Vector3.up * 1.0f;
            Vector3 axisW = rot * Vector3.right, axisH = Vector3.up, axisN = rot * Vector3.forward;
            GameObject go = new GameObject("MR962_ScianaMaki");
            // As with the roof slopes, the mesh is given in world coordinates, so the object must
            // stay at the origin with no rotation.
            go.transform.position = Vector3.zero; go.transform.rotation = Quaternion.identity; // 226.8 jak połać
            go.AddComponent<MeshFilter>().sharedMesh = MagiaTeczoweDeski962.MakePlanks(c, axisW, axisH, axisN, 2f, 2f, 0.045f);
            go.AddComponent<MeshRenderer>();
            MagiaTeczoweMat960.PaintWood(go, null); Tmp(go);
            return go;
        }

        // ---------- 962: zbliżenia dachu od dołu i od góry ----------
        private static IEnumerator RoofCloseShots962()
        {
            // Defaults, used when no roof has a renderer: the hut look point, with world +X as the
            // offset axis.
            Vector3 c = s_hutLook962;
            Vector3 along = Vector3.right;
            try
            {
                bool any = false; Bounds all = new Bounds();
                foreach (GameObject go in s_hutRoofs962)
                {
                    Renderer r = RoofMainRenderer962(go);
                    if (r == null) continue;
                    if (!any) { all = r.bounds; any = true; } else all.Encapsulate(r.bounds);
                }
                if (any)
                {
                    c = all.center;
                    // Up × right is −Z and up × forward is +X, so the offset axis follows the
                    // roof's longer horizontal extent: a roof 3 m deep and 2 m wide gives −Z.
                    along = Vector3.Cross(Vector3.up, all.size.z >= all.size.x ? Vector3.right : Vector3.forward);
                    if (along.sqrMagnitude < 1e-6f) along = Vector3.right;
                    along.Normalize();
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat962.RoofCloseBounds", e); }
            // Field of view 40 for both shots; the first Cam point is 1.15 m below the centre and
            // 0.55 m along the axis, with the centre as the second argument.
            s_camFov = 40f;
            Cam(c - Vector3.up * 1.15f + along * 0.55f, c);
            // A 0.45 s wait separates each Cam call from its Shot; the below view is always taken
            // before the above view.
            yield return new WaitForSeconds(0.45f);
            yield return Shot("t05i_dach_od_dolu");
            Cam(c + Vector3.up * 2.3f + along * 1.6f, c);
            yield return new WaitForSeconds(0.45f);
            yield return Shot("t05j_dach_od_gory");
            R("dach 962: zbliżenia od dołu i od góry, środek=" + c.ToString("F2"));
        }
    }
}
