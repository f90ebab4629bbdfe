/*
 * Builds round versions of existing floor pieces, once, when the piece manager reports its pieces
 * are registered. Each spec in MagiaPodesty411Rules.All names a source prefab that is cloned. The
 * clone's geometry is then measured and replaced by a generated disc of matching width and
 * thickness, with one convex collider and new snap points. Its recipe is copied from the source.
 * Build counts the successes in Made and then runs Verify, which logs how many clones reached the
 * scene and the Hammer piece table.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 4.11. Okrągłe podesty: klon waniliowego elementu z dyskiem zamiast siatki,
    /// własnym zderzaczem i nowymi punktami przyłączenia.
    /// </summary>
    internal static class MagiaPodesty411
    {
        /// <summary>
        /// Guards Build so a second firing of the registration event does not clone the pieces
        /// twice.
        /// </summary>
        private static bool s_done;
        /// <summary>
        /// Number of specs built successfully in the last Build run, read after registration.
        /// </summary>
        internal static int Made;

        internal static void Register()
        {
            // Removing the handler before adding it keeps one subscription even if Register is
            // called repeatedly.
            PieceManager.OnPiecesRegistered -= Build;
            PieceManager.OnPiecesRegistered += Build;
        }

        private static void Build()
        {
            if (s_done) return;
            s_done = true;
            int made = 0;
            foreach (MagiaPodesty411Rules.Spec s in MagiaPodesty411Rules.All)
            {
                // Each spec is wrapped separately, so an exception in one piece is logged and the
                // remaining specs are still built.
                try { if (One(s)) made++; }
                catch (Exception e) { MagiaLog.Site("Podest411." + s.Prefab, e); }
            }
            Made = made;
            MagiaRunicznaPlugin.Log?.LogInfo("Podesty 411: okrągłe " + made + "/" + MagiaPodesty411Rules.All.Length + " (grafit 2 i 4, fiolet 2, Jotun 2; bez 4 m drewna, bo gra nie ma takiej podłogi)");
            Verify();
        }

        private static bool One(MagiaPodesty411Rules.Spec s)
        {
            // A missing or failing source lookup leaves source null, and the spec is skipped with
            // a warning instead of throwing.
            GameObject source = null;
            try { source = PrefabManager.Instance.GetPrefab(s.Source); }
            catch (Exception e) { MagiaLog.Site("Podest411.Zrodlo", e); }
            Piece src = source != null ? source.GetComponent<Piece>() : null;
            if (src == null) { MagiaRunicznaPlugin.Log?.LogWarning("Podesty 411: brak " + s.Source); return false; }

            GameObject obj = PrefabManager.Instance.CreateClonedPrefab(s.Prefab, s.Source);
            if (obj == null) return false;
            obj.name = s.Prefab;
            Piece piece = obj.GetComponent<Piece>();
            if (piece == null) return false;

            // geometria źródła: rozmiar, grubość, materiał
            float frame = 0f;
            // Starting thickness guess, replaced by any renderer height above 0.01 and under four
            // times the current value. For example, 0.1 accepts 0.3, which then accepts anything
            // under 1.2.
            float frameTop = 0.1f;
            Material mat = null;
            foreach (MeshRenderer r in obj.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r == null) continue;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                // Prefers the mesh's local bounds over the renderer's world bounds, so transforms
                // on the prefab do not distort the measured size.
                Bounds b = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : r.bounds;
                // The diameter is the largest horizontal extent of any renderer, whether X or Z.
                frame = Mathf.Max(frame, Mathf.Max(b.size.x, b.size.z));
                if (b.size.y > 0.01f && b.size.y < frameTop * 4f) frameTop = b.size.y;
                if (mat == null && r.sharedMaterial != null) mat = r.sharedMaterial;
            }
            // With no renderers, or a footprint under 0.2 m, the code falls back to a 2 m
            // diameter. A 4 m frame gives radius 2.
            if (frame < 0.2f) frame = 2f;
            float radius = frame * 0.5f;
            Mesh disc = Disc(radius, frameTop);

            // pierwszy renderer dostaje dysk, pozostałe są wyłączone
            bool first = true;
            // The renderers are enumerated again here because the disc and material are only known
            // after the whole measuring pass.
            foreach (MeshRenderer r in obj.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r == null) continue;
                if (!first) { r.enabled = false; continue; }
                first = false;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf != null) mf.sharedMesh = disc;
                if (mat != null) r.sharedMaterial = mat;
            }
            foreach (Collider c in obj.GetComponentsInChildren<Collider>(true))
            {
                // Trigger colliders are kept. Solid ones are destroyed immediately, so they are
                // gone before the replacement collider is added.
                if (c == null || c.isTrigger) continue;
                UnityEngine.Object.DestroyImmediate(c);
            }
            GameObject col = new GameObject("MR411_Podest");
            col.transform.SetParent(obj.transform, false);
            col.layer = obj.layer;
            MeshCollider mc = col.AddComponent<MeshCollider>();
            mc.sharedMesh = disc;
            // A disc is already convex, so the convex collider matches the visible shape exactly.
            mc.convex = true;

            // stare punkty przyłączenia znikają; nowe: środek i 8 na obwodzie
            List<GameObject> oldSnaps = new List<GameObject>();
            // Tagged objects are only collected during the scan and destroyed afterwards. This
            // keeps the scan from touching objects that were already removed.
            foreach (Transform t in obj.GetComponentsInChildren<Transform>(true))
            {
                if (t == null || t == obj.transform) continue;
                bool tag = false;
                try { tag = t.CompareTag("snappoint"); }
                catch (Exception e) { MagiaLog.Site("Podest411.Tag", e); }
                if (tag) oldSnaps.Add(t.gameObject);
            }
            foreach (GameObject g in oldSnaps) UnityEngine.Object.DestroyImmediate(g);
            // The centre snap sits at height 0. The eight rim snaps sit at half the thickness.
            Snap(obj.transform, Vector3.zero);
            for (int k = 0; k < 8; k++)
            {
                // Rim points are 45 degrees apart. With radius 1, k = 1 lands at about (0.707,
                // t/2, 0.707).
                float a = k * Mathf.PI * 2f / 8f;
                Snap(obj.transform, new Vector3(Mathf.Cos(a) * radius, frameTop * 0.5f, Mathf.Sin(a) * radius));
            }

            // składniki i stacja kopiowane ze źródła
            string station = src.m_craftingStation != null ? src.m_craftingStation.gameObject.name : "";
            List<RequirementConfig> reqs = new List<RequirementConfig>();
            if (src.m_resources != null)
            {
                foreach (Piece.Requirement req in src.m_resources)
                {
                    // Entries without an item are skipped, so the copied recipe can be shorter
                    // than the source list.
                    if (req == null || req.m_resItem == null) continue;
                    reqs.Add(new RequirementConfig(req.m_resItem.gameObject.name, req.m_amount, req.m_amountPerLevel, req.m_recover));
                }
            }
            PieceConfig cfg = new PieceConfig
            {
                Name = "$piece_" + s.Prefab.ToLowerInvariant(),
                Description = src.m_description,
                PieceTable = "Hammer",
                Category = s.Category,
                CraftingStation = station,
                Requirements = reqs.ToArray(),
                Enabled = true,
                Icon = piece.m_icon != null ? piece.m_icon : src.m_icon,
            };
            // The clone's Piece is updated directly as well, so it carries the new name token and
            // icon even apart from the config.
            piece.m_name = cfg.Name;
            piece.m_description = src.m_description;
            if (cfg.Icon != null) piece.m_icon = cfg.Icon;
            MagiaPieceRules.PlaceAnywhere(piece, s.Pl);
            Jotunn.Managers.PieceManager.Instance.AddPiece(new CustomPiece(obj, cfg));
            piece.m_enabled = true;
            try
            {
                CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
                Dictionary<string, string> pl = new Dictionary<string, string>();
                // Translation keys are the name token without its leading '$'.
                pl.Add(cfg.Name.TrimStart('$'), s.Pl);
                Dictionary<string, string> en = new Dictionary<string, string>();
                en.Add(cfg.Name.TrimStart('$'), s.En);
                loc.AddTranslation("Polish", pl);
                loc.AddTranslation("English", en);
            }
            catch (Exception e) { MagiaLog.Site("Podest411.Nazwa", e); }
            // Health is read only for the log line. It stays 0 when the clone has no WearNTear.
            float hp = 0f;
            WearNTear w = obj.GetComponent<WearNTear>();
            if (w != null) hp = w.m_health;
            MagiaRunicznaPlugin.Log?.LogInfo("Podesty 411: " + s.Pl + " średnica " + frame.ToString("0.00") + " m, zdrowie " + hp.ToString("0") + ", składników " + reqs.Count + " (kopia " + s.Source + ")");
            return true;
        }

        private static void Snap(Transform parent, Vector3 local)
        {
            // Snap points are recognised by their tag. If tagging fails, an untagged child object
            // is left behind.
            GameObject p = new GameObject("_snappoint");
            p.transform.SetParent(parent, false);
            p.transform.localPosition = local;
            try { p.tag = "snappoint"; }
            catch (Exception e) { MagiaLog.Site("Podest411.Snap", e); }
        }

        private static Mesh Disc(float radius, float thick)
        {
            // Thickness is clamped to at least 0.02, so the disc never collapses to a flat sheet.
            float t = Mathf.Max(0.02f, thick);
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> tris = new List<int>();
            // Vertex 0 is the top centre and vertex 1 the bottom centre. Rim vertices follow from
            // index 2 as top/bottom pairs, 2 + 24 × 2 = 50 vertices in all.
            v.Add(new Vector3(0, t, 0)); uv.Add(new Vector2(0.5f, 0.5f));
            v.Add(new Vector3(0, 0, 0)); uv.Add(new Vector2(0.5f, 0.5f));
            int start = 2;
            const int n = 24;
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                float x = Mathf.Cos(a) * radius;
                float z = Mathf.Sin(a) * radius;
                v.Add(new Vector3(x, t, z));
                uv.Add(new Vector2(0.5f + 0.5f * Mathf.Cos(a), 0.5f + 0.5f * Mathf.Sin(a)));
                v.Add(new Vector3(x, 0, z));
                // The bottom rim vertex reuses the UV just added for its top partner.
                uv.Add(uv[uv.Count - 1]);
            }
            for (int i = 0; i < n; i++)
            {
                // The modulo wraps the last segment back to the first rim pair, which closes the
                // ring.
                int j = (i + 1) % n;
                int a = start + i * 2, b = start + j * 2;
                // Each segment adds four triangles: a top fan, a bottom fan with reversed winding,
                // and two side triangles. That gives 24 × 12 = 288 indices.
                tris.Add(0); tris.Add(b); tris.Add(a);
                tris.Add(1); tris.Add(a + 1); tris.Add(b + 1);
                tris.Add(a); tris.Add(b); tris.Add(a + 1);
                tris.Add(b); tris.Add(b + 1); tris.Add(a + 1);
            }
            Mesh mesh = new Mesh { name = "MR411_Podest" };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void Verify()
        {
            try
            {
                // Without a ZNetScene nothing can be checked, and no summary is logged.
                if (ZNetScene.instance == null) return;
                PieceTable table = null;
                GameObject hammer = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
                ItemDrop id = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
                if (id != null && id.m_itemData != null && id.m_itemData.m_shared != null) table = id.m_itemData.m_shared.m_buildPieces;
                int inScene = 0, inHammer = 0;
                foreach (MagiaPodesty411Rules.Spec s in MagiaPodesty411Rules.All)
                {
                    GameObject p = ZNetScene.instance.GetPrefab(s.Prefab);
                    if (p != null) inScene++;
                    // A piece counts for the Hammer only if its own scene prefab object is in the
                    // table's list.
                    if (p != null && table != null && table.m_pieces != null && table.m_pieces.Contains(p)) inHammer++;
                }
                MagiaRunicznaPlugin.Log?.LogInfo("Podesty 411: kontrola świata – w scenie " + inScene + ", w młotku " + inHammer + " z " + MagiaPodesty411Rules.All.Length);
            }
            catch (Exception e) { MagiaLog.Site("Podest411.Kontrola", e); }
        }
    }
}
