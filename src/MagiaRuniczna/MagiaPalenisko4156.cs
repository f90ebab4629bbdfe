/*
 * Turns the game's fire_pit into a buildable "Runic Hearth" piece with a runic-circle base.
 * Register adds Polish and English text, applies the use patches and waits for vanilla prefabs.
 * OnVanilla then runs Build once: it clones the pit, copies the circle's pedestal and model under
 * it, reshapes the pedestal foot and collision, lifts and shrinks the fire, hides the pit's own
 * meshes and smoke, and adds wooden logs. Finally it sets names, icon and costs and registers the
 * piece on the Hammer. The static flags s_done, s_loc and s_gfx are shared by all steps, so each
 * runs once per process.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaPalenisko4156
    {
        private static bool s_done;
        private static bool s_loc;
        private static bool s_gfx;

        /// <summary>
        /// s_done is only set inside OnVanilla, so until the prefabs arrive a repeated call adds
        /// the text once (s_loc) but reapplies the patches. The build handler is subscribed only
        /// when PieceManager exists.
        /// </summary>
        internal static void Register()
        {
            if (s_done) { return; }

            Loc();
            MagiaPalenisko4156Use.ApplyPatches();

            if (PieceManager.Instance != null)
            {
                PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
            }
        }

        private static void Loc()
        {
            if (s_loc) { return; }
            s_loc = true;
            try
            {
                // Polish is the base table; the English table is built from it by
                // MagiaLoc951.EnglishTable, so both use the same keys.
                Dictionary<string, string> pl = new Dictionary<string, string>
                {
                    { "$mr4156_palenisko", "Runiczne palenisko" },
                    { "$mr4156_palenisko_desc",
                        "Ognisko w środku kręgu runicznego. Żywi się przepływem: przytrzymaj E, by napełnić, krótkie E zapala i gasi. Gotuj, ogrzewaj się i odpoczywaj – można stawiać też na podłodze." },
                };
                Dictionary<string, string> en = new Dictionary<string, string>
                {
                    { "$mr4156_palenisko", "Runic Hearth" },
                    { "$mr4156_palenisko_desc",
                        "A fire at the centre of a rune circle. It runs on flow: hold E to charge, tap E to light or extinguish. Cook, stay warm and rest – may be placed on floors as well as ground." },
                };

                CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
                string polish = "Polish";
                // AddTranslation takes the language name by ref, so one local is reused for both
                // languages.
                loc.AddTranslation(ref polish, pl);
                polish = "English";
                loc.AddTranslation(ref polish, MagiaLoc951.EnglishTable(pl, en));
            }
            catch (Exception e) { MagiaLog.Site("Palenisko4156.Loc", e); }
        }

        private static void OnVanilla()
        {
            // Unsubscribes first, so a later raise of the event cannot build the piece a second
            // time.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            if (s_done) { return; }
            // Set before Build runs, so a failed build is not retried.
            s_done = true;
            // Read once here. Every later graphics step (icon render, keeping or clearing
            // renderers) checks this flag instead of asking again.
            s_gfx = !MagiaTeczoweMat960.NoGfx();

            try
            {
                if (!Build())
                {
                    MagiaRunicznaPlugin.Log?.LogWarning(
                        "[Palenisko 4156] nie utworzono (brak fire_pit albo kręgu)");
                }
            }
            catch (Exception e) { MagiaLog.Site("Palenisko4156.Build", e); }
        }

        /// <summary>
        /// Returns false when the donor, the clone or the circle base is missing; the caller only
        /// logs a warning. The order of the steps matters. The pedestal is attached before the lift
        /// loop, so the loop can skip it. Logs are added after HideDonorLook, which disables every
        /// renderer outside the pedestal. If the order were swapped, the new logs would be hidden
        /// too.
        /// </summary>
        private static bool Build()
        {
            // donor projektu: zwykłe fire_pit
            GameObject donor = null;
            try { donor = PrefabManager.Instance.GetPrefab("fire_pit"); }
            catch (Exception e) { MagiaLog.Site("Palenisko4156.Donor", e); }
            if (donor == null
                || donor.GetComponent<Piece>() == null
                || donor.GetComponent<Fireplace>() == null)
            {
                return false;
            }

            GameObject go = PrefabManager.Instance.CreateClonedPrefab(
                "MagiaRuniczna_PaleniskoRuniczne", "fire_pit");
            if (go == null) { return false; }
            go.name = "MagiaRuniczna_PaleniskoRuniczne";

            Piece piece = go.GetComponent<Piece>();
            Fireplace fp = go.GetComponent<Fireplace>();
            if (piece == null || fp == null) { return false; }

            // With zero start fuel, a freshly built hearth starts empty and has to be charged
            // through the use component.
            fp.m_startFuel = 0f;

            if (go.GetComponent<MagiaPalenisko4156Use>() == null)
            {
                go.AddComponent<MagiaPalenisko4156Use>();
            }

            // Kept as a fallback for when no icon is rendered.
            Sprite gameIcon = piece.m_icon;

            // All added objects take the clone's layer, so they behave like the rest of the piece.
            int pieceLayer = go.layer;

            GameObject pedestal = AttachCircleLook(go, pieceLayer);
            if (pedestal == null) { return false; }

            ShrinkPedestalFoot(pedestal);

            // Narrows the base to 90% in X and Z and keeps its height.
            pedestal.transform.localScale = new Vector3(0.9f, 1f, 0.9f);

            FitBaseCollision(go, pedestal);

            float fireLift = MagiaPalenisko4156Rules.FireLift;
            float fliaColumnScale = 0.8f;
            // Every original child except the base is raised by FireLift and its fire visuals are
            // shrunk to 80%. The logs do not exist yet, so they are neither lifted nor scaled.
            for (int i = 0; i < go.transform.childCount; i++)
            {
                Transform ch = go.transform.GetChild(i);
                if (ch == null || ch.gameObject == pedestal) { continue; }
                ch.localPosition += Vector3.up * fireLift;
                ScaleFireVisual(ch, fliaColumnScale);
            }

            HideDonorLook(go, pedestal, fp);

            AddLogs(go, pedestal, pieceLayer);

            WearNTear wnt = go.GetComponent<WearNTear>();
            if (wnt != null && pedestal != null)
            {
                // Every wear state shows the same base, so damage does not swap in a different
                // model.
                wnt.m_new = pedestal;
                wnt.m_worn = pedestal;
                wnt.m_broken = pedestal;
                try
                {
                    // Read through reflection with a null check, so the piece still builds if the
                    // field is absent.
                    FieldInfo f = typeof(WearNTear).GetField("m_burnable");
                    if (f != null) { f.SetValue(wnt, false); }
                }
                catch (Exception e) { MagiaLog.Site("Palenisko4156.Burnable", e); }
            }

            piece.m_name = "$mr4156_palenisko";
            piece.m_description = "$mr4156_palenisko_desc";

            Sprite icon = null;
            if (s_gfx)
            {
                try
                {
                    RenderManager.RenderRequest rr = new RenderManager.RenderRequest(go)
                    {
                        Rotation = Quaternion.Euler(22f, -38f, 0f),
                        Width = 128,
                        Height = 128,
                        FieldOfView = 0.55f,
                        DistanceMultiplier = 0.9f,
                    };
                    icon = RenderManager.Instance.Render(rr);
                }
                catch (Exception e) { MagiaLog.Site("Palenisko4156.Icon", e); }
            }

            // Falls back to the pit's own icon when rendering is skipped or fails.
            piece.m_icon = icon ?? gameIcon;

            MagiaPieceRules.PlaceAnywhere(piece, "Runiczne palenisko");

            RequirementConfig[] costs = new RequirementConfig[MagiaPalenisko4156Rules.Costs.Length];
            for (int i = 0; i < costs.Length; i++)
            {
                // Amount per level is 0, and recover is true, so the materials are refunded when
                // the piece is removed.
                costs[i] = new RequirementConfig(
                    MagiaPalenisko4156Rules.Costs[i].Item,
                    MagiaPalenisko4156Rules.Costs[i].Amount, 0, true);
            }

            PieceConfig config = new PieceConfig
            {
                Name = "$mr4156_palenisko",
                Description = "$mr4156_palenisko_desc",
                PieceTable = "Hammer",
                Category = "Rune World",
                CraftingStation = "piece_workbench",
                Requirements = costs,
                Enabled = true,
            };

            PieceManager.Instance.AddPiece(new CustomPiece(go, config));

            piece.m_enabled = true;
            // Apart from the fire scale, the lift and the sink, the numbers in this message are
            // literals. They do not follow the values used above.
            MagiaRunicznaPlugin.Log?.LogInfo(
                "[Palenisko 4156] klon fire_pit, baza z MagiaRuniczna_KragRuniczny," +
                " baza ×" + 0.9f.ToString("0.00") +
                " h×" + 1f.ToString("0.00") +
                ", podkładka " + 1.04f.ToString("0.00") +
                " m, ogień ×" + fliaColumnScale.ToString("0.00") +
                ", +" + fireLift.ToString("0.00") + " m, wpojone " +
                MagiaPalenisko4156Rules.FireSinkWorld.ToString("0.00") + " m" +
                (!s_gfx ? "; serwer bez grafiki" :
                 icon != null ? ", ikona z modelu" : ", ikona z gry"));
            return true;
        }

        /// <summary>
        /// Makes an empty root under the clone and copies KragPedestal and KragModel from the
        /// circle prefab into it; a part that is not found is skipped. Returns null, after
        /// destroying the root, when the circle prefab is missing.
        /// </summary>
        private static GameObject AttachCircleLook(GameObject go, int layer)
        {
            GameObject baseRoot = new GameObject("MR4156_KragBaza") { layer = layer };
            baseRoot.transform.SetParent(go.transform, false);

            GameObject krag = null;
            try { krag = PrefabManager.Instance.GetPrefab("MagiaRuniczna_KragRuniczny"); }
            catch (Exception e) { MagiaLog.Site("Palenisko4156.Krag", e); }
            if (krag == null)
            {
                MagiaRunicznaPlugin.Log?.LogWarning(
                    "[Palenisko 4156] brak prefabu kręgu – baza nie powstała");
                // DestroyImmediate is used because this runs while building prefabs, outside the
                // normal frame loop.
                UnityEngine.Object.DestroyImmediate(baseRoot);
                return null;
            }

            string[] keep = { "KragPedestal", "KragModel" };
            foreach (string k in keep)
            {
                Transform srcT = krag.transform.Find(k);
                if (srcT == null) { continue; }

                GameObject part = UnityEngine.Object.Instantiate(srcT.gameObject, baseRoot.transform);
                part.name = k;
                part.layer = layer;

                foreach (Transform t in part.GetComponentsInChildren<Transform>(true))
                {
                    t.gameObject.layer = layer;
                }

                // Removes behaviours whose type name contains any of these markers, so the copied
                // look does not carry the circle's own logic onto the hearth.
                foreach (MonoBehaviour mb in part.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb == null) { continue; }
                    string tn = mb.GetType().Name ?? "";
                    if (tn.IndexOf("Hover945", StringComparison.Ordinal) >= 0
                        || tn.IndexOf("RuneStation", StringComparison.Ordinal) >= 0
                        || tn.IndexOf("RuneCircle", StringComparison.Ordinal) >= 0
                        || tn.IndexOf("CircleCore", StringComparison.Ordinal) >= 0)
                    {
                        try { UnityEngine.Object.DestroyImmediate(mb); }
                        catch (Exception ex)
                        {
                            MagiaLog.Site("Palenisko4156.Strip " + tn, ex);
                        }
                    }
                }
            }

            Transform model = baseRoot.transform.Find("KragModel");
            if (model != null)
            {
                // Puts the model at the plate height the circle rules give for their default
                // arguments.
                model.localPosition = new Vector3(0f,
                    MagiaKrag945Rules.PlateY(false, 0d, 0d), 0f);
            }

            // Without graphics the renderers are disabled and their materials cleared, while the
            // objects stay in place.
            if (!s_gfx)
            {
                foreach (Renderer r in baseRoot.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null) { continue; }
                    r.enabled = false;
                    r.sharedMaterials = new Material[0];
                }
            }

            return baseRoot;
        }

        private static void ShrinkPedestalFoot(GameObject baseGo)
        {
            try
            {
                if (baseGo == null) { return; }
                Transform ped = baseGo.transform.Find("KragPedestal");
                if (ped == null) { return; }

                // Each mesh is cloned before it is edited, so the circle prefab's shared mesh
                // stays untouched. A MeshCollider on the same object that used the old mesh is
                // switched to the clone, so collision matches the new shape.
                foreach (MeshFilter mf in ped.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf == null || mf.sharedMesh == null) { continue; }
                    Mesh orig = mf.sharedMesh;
                    Mesh m = UnityEngine.Object.Instantiate(orig);
                    m.name = orig.name + "_pad4156";
                    ShrinkFootVerts(m);
                    mf.sharedMesh = m;
                    foreach (MeshCollider col in mf.GetComponents<MeshCollider>())
                    {
                        if (col != null && col.sharedMesh == orig) { col.sharedMesh = m; }
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("Palenisko4156.ShrinkFoot", e); }
        }

        /// <summary>
        /// Pulls in only the bottom vertices (y ≤ 0.036) that lie outside radius 0.54. Their
        /// distance from the axis is remapped as r' = 0.54 + (r − 0.54)·sc, with sc =
        /// (FootPadLocalR − 0.54)/(0.66 − 0.54). For example, if FootPadLocalR were 0.60, then sc =
        /// 0.5, so a vertex at r = 0.66 moves to 0.60 and one at 0.60 moves to 0.57. Direction
        /// around the axis and height are kept.
        /// </summary>
        private static void ShrinkFootVerts(Mesh mesh)
        {
            if (mesh == null) { return; }
            Vector3[] v = mesh.vertices;
            if (v == null || v.Length == 0) { return; }

            const float eH = 0.54f;
            const float eLip = 0.66f;
            float zsMin = MagiaPalenisko4156Rules.FootPadLocalR;
            // Exits when FootPadLocalR ≤ 0.54, because then sc would be zero or negative and would
            // fold the rim inward.
            if (eLip <= eH + 1e-4f || zsMin <= eH) { return; }
            float sc = (zsMin - eH) / (eLip - eH);
            const float edgeY = 0.036f;
            bool shifted = false;
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 p = v[i];
                if (p.y > edgeY) { continue; }
                float rr = Mathf.Sqrt(p.x * p.x + p.z * p.z);
                // Skipping r ≤ 0.54 also keeps r away from zero before the divide below.
                if (rr <= eH + 1e-4f) { continue; }
                float nr = (eH + (rr - eH) * sc) / rr;
                v[i] = new Vector3(p.x * nr, p.y, p.z * nr);
                shifted = true;
            }
            if (!shifted) { return; }
            mesh.vertices = v;
            mesh.RecalculateBounds();
            mesh.RecalculateNormals();

            Vector3[] n = mesh.normals;
            // After normals are recalculated, vertices at or above 0.11 get a straight-up normal,
            // so the top surface shades flat.
            const float topEdge = 0.11f;
            for (int i = 0; i < v.Length; i++)
            {
                if (n == null) { break; }
                if (v[i].y >= topEdge) { n[i] = Vector3.up; }
            }
            if (n != null) { mesh.normals = n; }
        }

        /// <summary>
        /// Disables the pit's solid colliders outside the base, except those that mark a working
        /// radius. It then gives the base a box from y = 0 to the assembly top, 2·FootPadLocalR
        /// wide, and hands the same bounds to the placement-foot rule.
        /// </summary>
        private static void FitBaseCollision(GameObject go, GameObject baseGo)
        {
            try
            {
                if (go == null) { return; }

                foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
                {
                    if (c == null) { continue; }
                    if (baseGo != null
                        && (c.gameObject == baseGo || c.transform.IsChildOf(baseGo.transform))) { continue; }
                    // Triggers and functional radii stay active, so the heat and effect areas keep
                    // working.
                    if (!c.isTrigger && !HasFunctionalRadius(c.transform)) { c.enabled = false; }
                }

                if (baseGo != null)
                {
                    float top = MagiaKrag945Rules.AssemblyTop(false, 0d, 0d);
                    float D = MagiaPalenisko4156Rules.FootPadLocalR * 2f;
                    BoxCollider box = baseGo.GetComponent<BoxCollider>();
                    if (box == null) { box = baseGo.AddComponent<BoxCollider>(); }
                    box.enabled = true;
                    box.isTrigger = false;
                    box.center = new Vector3(0f, top * 0.5f, 0f);
                    box.size = new Vector3(D, top, D);
                    MagiaPieceRules.EnsurePlacementFoot(go, baseGo,
                        new Bounds(new Vector3(0f, top * 0.5f, 0f),
                                   new Vector3(D, top, D)),
                        "[Palenisko 4156] ");
                }
            }
            catch (Exception e) { MagiaLog.Site("Palenisko4156.FitBaseCollision", e); }
        }

        /// <summary>
        /// The fire list only feeds the count in the log. The renderer pass skips everything under
        /// the pedestal. It disables particle renderers only under a smoke-named ancestor and
        /// disables every other renderer. Smoke spawners are then destroyed outright, with assets
        /// allowed.
        /// </summary>
        private static void HideDonorLook(GameObject go, GameObject pedestal, Fireplace fp)
        {
            try
            {
                List<Transform> fire = new List<Transform>();
                if (fp.m_enabledObject != null) { fire.Add(fp.m_enabledObject.transform); }
                if (fp.m_enabledObjectLow != null) { fire.Add(fp.m_enabledObjectLow.transform); }
                if (fp.m_enabledObjectHigh != null) { fire.Add(fp.m_enabledObjectHigh.transform); }

                int hidden = 0;
                int smokeHidden = 0;
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null) { continue; }
                    Transform t = r.transform;
                    if (pedestal != null && t.IsChildOf(pedestal.transform)) { continue; }

                    if (r is ParticleSystemRenderer)
                    {
                        if (IsSmoke(t))
                        {
                            r.enabled = false;
                            smokeHidden++;
                        }
                        continue;
                    }

                    r.enabled = false;
                    hidden++;
                }

                foreach (SmokeSpawner ss in go.GetComponentsInChildren<SmokeSpawner>(true))
                {
                    if (ss == null) { continue; }
                    UnityEngine.Object.DestroyImmediate(ss, true);
                    smokeHidden++;
                }

                MagiaRunicznaPlugin.Log?.LogInfo(
                    "[Palenisko 4156] ukryte części ogniska z gry: " + hidden +
                    ", dym wyłączony: " + smokeHidden +
                    ", ogień: " + fire.Count);
            }
            catch (Exception e) { MagiaLog.Site("Palenisko4156.HideDonor", e); }
        }

        /// <summary>
        /// First finds the pedestal's highest point in the root's local space from all eight
        /// corners of each mesh's bounds; top stays 0 if there is no mesh. Then it builds eight
        /// cylinder logs on that height.
        /// </summary>
        private static void AddLogs(GameObject root, GameObject pedestal, int layer)
        {
            try
            {
                float top = 0f;
                bool found = false;
                foreach (MeshFilter mf in pedestal.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf == null || mf.sharedMesh == null) { continue; }
                    Bounds b = mf.sharedMesh.bounds;
                    Matrix4x4 lm = root.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                    for (int i = 0; i < 8; i++)
                    {
                        // Bits 0, 1 and 2 of i choose the sign on x, y and z. For example, i = 5
                        // (binary 101) gives the corner (+x, −y, +z).
                        Vector3 c = b.center + Vector3.Scale(b.extents, new Vector3(
                            (i & 1) == 0 ? -1f : 1f,
                            (i & 2) == 0 ? -1f : 1f,
                            (i & 4) == 0 ? -1f : 1f));
                        float y = lm.MultiplyPoint3x4(c).y;
                        if (!found || y > top) { top = y; found = true; }
                    }
                }

                // Only the built-in cylinder mesh is wanted. The temporary object is destroyed
                // right away and its mesh is shared by every log.
                GameObject src = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                Mesh mesh = src.GetComponent<MeshFilter>().sharedMesh;
                UnityEngine.Object.DestroyImmediate(src);

                {
                    string drzewo;
                    Material log = MagiaMaterialyGry.Z(MagiaLozko4156Rules.WoodSrc,
                        MagiaMaterialyGryRules.Rola.Budowla, out drzewo);

                    GameObject g = new GameObject("MR4156_Polana");
                    g.layer = layer;
                    g.transform.SetParent(root.transform, false);
                    g.transform.localPosition = new Vector3(0f, top, 0f);

                    const int n = 8;
                    for (int i = 0; i < n; i++)
                    {
                        GameObject seg = new GameObject("Polano" + i) { layer = layer };
                        seg.transform.SetParent(g.transform, false);

                        Vector3 from;
                        Vector3 to;
                        float thick = 0.075f;
                        // Logs 0–5 form a cone. They start at a radius of 0.21 near the floor, at
                        // angles 12°, 72°, … 312°, and lean in to a point near the axis at height
                        // 0.34. Logs 6 and 7 lie flat across the base at 30° and 120°, 0.48 long
                        // and a little thicker.
                        if (i < 6)
                        {
                            float y = i * 60f + 12f;
                            Vector3 o = Quaternion.Euler(0f, y, 0f) * Vector3.forward;
                            from = o * 0.21f + Vector3.up * 0.02f;
                            to = Quaternion.Euler(0f, 25f, 0f) * o * 0.025f + Vector3.up * 0.34f;
                        }
                        else
                        {
                            float y = (i == 6) ? 30f : 120f;
                            Vector3 o = Quaternion.Euler(0f, y, 0f) * Vector3.forward;
                            from = -o * 0.24f + Vector3.up * 0.04f;
                            to = o * 0.24f + Vector3.up * 0.04f;
                            thick = 0.085f;
                        }

                        Vector3 v = to - from;
                        // The unit cylinder is 2 tall with a 0.5 radius. So the log is centred
                        // between its ends, turned so its up axis follows the segment, and given a
                        // Y scale of half its length and a width of thick. For example, a cross
                        // log of 0.48 gets a Y scale of 0.24.
                        seg.transform.localPosition = (from + to) * 0.5f;
                        seg.transform.localRotation = Quaternion.FromToRotation(Vector3.up, v.normalized);
                        seg.transform.localScale = new Vector3(thick, v.magnitude * 0.5f, thick);

                        seg.AddComponent<MeshFilter>().sharedMesh = mesh;
                        MeshRenderer mr = seg.AddComponent<MeshRenderer>();
                        // If no wood material is found, the renderer is left without an assigned
                        // material.
                        if (log != null) { mr.sharedMaterial = log; }
                    }

                    MagiaRunicznaPlugin.Log?.LogInfo(
                        "[Palenisko 4156] polana na podeście: wierzch " + top.ToString("0.00") +
                        " m, drewno " + (log != null ? log.name : "brak"));
                }
            }
            catch (Exception e) { MagiaLog.Site("Palenisko4156.Logs", e); }
        }

        /// <summary>
        /// Walks from t up to the root and matches "smoke" or "dym" in any name, ignoring case.
        /// </summary>
        private static bool IsSmoke(Transform t)
        {
            for (Transform cur = t; cur != null; cur = cur.parent)
            {
                string n = cur.name.ToLowerInvariant();
                if (n.Contains("smoke") || n.Contains("dym")) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Recursive. A node with a working radius is never scaled itself, so its area keeps its
        /// size, but its children are visited. A visual node is scaled once and not descended,
        /// because its children inherit that scale. Any other node just passes the call to its
        /// children.
        /// </summary>
        private static void ScaleFireVisual(Transform t, float sc)
        {
            if (t == null || sc == 1f) { return; }

            if (HasFunctionalRadius(t))
            {
                for (int i = 0; i < t.childCount; i++)
                {
                    ScaleFireVisual(t.GetChild(i), sc);
                }
                return;
            }

            if (IsFireVisual(t))
            {
                t.localScale *= sc;
                return;
            }

            for (int i = 0; i < t.childCount; i++)
            {
                ScaleFireVisual(t.GetChild(i), sc);
            }
        }

        /// <summary>
        /// An EffectArea, or a sphere collider on a node with neither a mesh renderer nor a
        /// particle system, counts as an area of effect rather than a visual.
        /// </summary>
        private static bool HasFunctionalRadius(Transform t)
        {
            if (t.GetComponent<EffectArea>() != null) { return true; }
            if (t.GetComponent<SphereCollider>() != null
                && t.GetComponent<MeshRenderer>() == null
                && t.GetComponent<ParticleSystem>() == null)
            {
                return true;
            }
            return false;
        }

        private static bool IsFireVisual(Transform t)
        {
            if (t.GetComponent<MeshRenderer>() != null) { return true; }
            if (t.GetComponent<SkinnedMeshRenderer>() != null) { return true; }
            if (t.GetComponent<ParticleSystem>() != null) { return true; }
            if (t.GetComponent<ParticleSystemRenderer>() != null) { return true; }
            return false;
        }
    }
}
