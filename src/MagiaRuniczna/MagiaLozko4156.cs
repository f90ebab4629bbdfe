/*
 * Builds and registers a buildable bed piece by cloning a vanilla prefab that has both a Piece and
 * a Bed, hiding its visuals and adding meshes and materials from an embedded GLB model in its
 * place. Register adds the translations and waits for vanilla prefabs; OnVanilla then runs Build
 * once. Build measures the donor's footprint, headboard end and spawn height and fits the model's
 * scale and yaw to them. It can swap the model's fur and linen for bedding cut from a donor mesh,
 * then fixes up collider, spawn point, wear states, icon and costs before handing the piece to
 * PieceManager. When NoGfx reports no graphics, material, bedding, glow and icon work is skipped.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    /// <summary>
    /// "Runic Bed" (#4156) – a real bed cloned from a vanilla bed donor
    /// (<see cref="Bed"/>, sets spawn). Its visuals come from an embedded GLB model;
    /// the bedding can be taken from the donor's own cloth mesh.
    /// </summary>
    internal static class MagiaLozko4156
    {
        /// <summary>
        /// s_done makes the build run at most once, s_loc does the same for translations, and s_gfx
        /// records whether graphics work happens in this process.
        /// </summary>
        private static bool s_done, s_loc, s_gfx;

        internal static void Register()
        {
            // Once Build has started, later calls do nothing at all.
            if (s_done) return;
            Loc();
            // With no PieceManager instance no handler is attached, so no bed is built.
            if (PieceManager.Instance != null)
                PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
        }

        private static void Loc()
        {
            if (s_loc) return;
            s_loc = true;
            try
            {
                var pl = new Dictionary<string, string>
                {
                    { "$mr4156_lozko", "Runiczne łoże" },
                    { "$mr4156_lozko_desc", "Łoże z ciemnego drewna z rzeźbionym wezgłowiem, pasami świecących run i wilczym futrem. Miejsce odrodzenia jak zwykłe łóżko." },
                };
                var en = new Dictionary<string, string>
                {
                    { "$mr4156_lozko", "Runic Bed" },
                    { "$mr4156_lozko_desc", "A dark-wood bed with a carved headboard, bands of softly glowing runes and a wolf-fur blanket. Sets your spawn point like any bed." },
                };
                // Both tables use the same two tokens, which Build assigns to Piece.m_name and
                // m_description and to the PieceConfig.
                var loc = LocalizationManager.Instance.GetLocalization();
                { string l = "Polish"; loc.AddTranslation(ref l, pl); }
                { string l = "English"; loc.AddTranslation(ref l, MagiaLoc951.EnglishTable(pl, en)); }
            }
            catch (Exception e) { MagiaLog.Site("Lozko4156.Loc", e); }
        }

        private static void OnVanilla()
        {
            // The handler detaches itself first, and the s_done guard makes any extra invocation
            // (for example, after Register ran twice) return before building.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            if (s_done) return;
            s_done = true;
            // Read here rather than at Register time, so the check runs only once the vanilla
            // prefabs are ready.
            s_gfx = !MagiaTeczoweMat960.NoGfx();
            // Build returns false without an exception when no donor, GLB, clone or model mesh is
            // found; only then is the warning logged.
            try { if (!Build()) MagiaRunicznaPlugin.Log?.LogWarning("[Łoże 4156] nie utworzono (brak dawcy lub modelu)"); }
            catch (Exception e) { MagiaLog.Site("Lozko4156.Build", e); }
        }

        /// <summary>
        /// Per-part material cache shared by all Mat calls; a null result is cached too, so a
        /// failed lookup is not retried.
        /// </summary>
        private static readonly Dictionary<MagiaLozko4156Rules.Part, Material> s_mat = new Dictionary<MagiaLozko4156Rules.Part, Material>();
        /// <summary>
        /// Text list of which game material each part came from, used only in Build's final log
        /// line.
        /// </summary>
        private static readonly List<string> s_src = new List<string>();
        /// <summary>
        /// Fur and linen renderers of the model, held only during one Build call and cleared after
        /// the bedding swap.
        /// </summary>
        private static readonly List<Renderer> s_cloth = new List<Renderer>();

        private static bool Build()
        {
            GameObject donor = null;
            string donorName = null;
            foreach (var n in MagiaLozko4156Rules.Donors)
            {
                GameObject g = null;
                try { g = PrefabManager.Instance.GetPrefab(n); } catch (Exception e) { MagiaLog.Site("Lozko4156.Donor " + n, e); }
                // The first name in Donors whose prefab has both a Piece and a Bed wins; the same
                // name is then used for the clone.
                if (g != null && g.GetComponent<Piece>() != null && g.GetComponent<Bed>() != null)
                { donor = g; donorName = n; break; }
            }
            if (donor == null) return false;

            var glb = MagiaGlb971.FromResource("MagiaRuniczna.Lozko4156.lozko_runiczne.glb");
            if (glb == null || glb.Prims.Count == 0) return false;

            var go = PrefabManager.Instance.CreateClonedPrefab("MagiaRuniczna_LozkoRuniczne", donorName);
            if (go == null) return false;
            go.name = "MagiaRuniczna_LozkoRuniczne";

            var piece = go.GetComponent<Piece>();
            var bed = go.GetComponent<Bed>();
            var icon = piece.m_icon;

            // Footprint comes from non-trigger colliders when they give a box wider than 0.3 on x
            // and z, otherwise from visible meshes.
            Bounds fb; bool phys = ColliderBounds(go, out fb);
            Bounds vb; bool look = VisualBounds(go, out vb);
            Bounds fp = phys ? fb : vb;              // footprint: physics is authoritative
            // If neither measurement worked, a fixed 1.86 by 2.58 box one unit tall, centred half
            // a unit up, stands in as the footprint.
            if (!phys && !look) fp = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(1.86f, 1f, 2.58f));

            // The longer horizontal side is taken as the bed's length; a square footprint counts
            // as lying along z.
            bool alongX = fp.size.x > fp.size.z;     // length direction
            int headSign = HeadSign(go, fp, alongX, bed);
            // Spawn height relative to the clone root, or -1 when there is no Bed or spawn point;
            // the LocalIn result below replaces it when the spawn point sits under the clone.
            float donorTop = bed != null && bed.m_spawnPoint != null
                ? go.transform.InverseTransformPoint(bed.m_spawnPoint.position).y : -1f;
            if (bed != null && bed.m_spawnPoint != null && bed.m_spawnPoint.IsChildOf(go.transform))
                donorTop = LocalIn(go.transform, bed.m_spawnPoint).y;

            int layer = go.layer;                    // piece ("item") layer
            // New model parts take the layer of the first solid collider so they collide and are
            // hit like the donor; the root's layer is kept if there is none.
            foreach (var c in go.GetComponentsInChildren<Collider>(true))
                if (c != null && !c.isTrigger) { layer = c.gameObject.layer; break; }

            // Runs before the model is added, so only donor renderers and LOD groups are affected.
            HideDonorVisuals(go);

            // model side dimensions from the GLB itself (not hardcoded) – robust to a resized model
            var mb = glb.BoundsOf(null, true);
            // Measured GLB sizes below 0.5 are treated as unusable and replaced by the fallback
            // lengths.
            float mhw = mb.size.z > 0.5f ? mb.size.z : 2.58f;     // long axis (headboard–footboard)
            float mhh = mb.size.x > 0.5f ? mb.size.x : 1.86f;     // across (width)
            float lookLong = alongX ? fp.size.x : fp.size.z;
            // Divides by the model's measured width, so a model twice as wide as 1.86 passes half
            // the footprint width to Fit; the length argument below is normalised the same way
            // against 2.58.
            float lookAcross = (alongX ? fp.size.z : fp.size.x) * 1.86f / mhh;   // footprint side × model width
            MagiaLozko4156Rules.Fit(lookLong * 2.58f / mhw, lookAcross, donorTop,
                                    out float sz, out float sx, out float sy, out bool canMove);

            var model = new GameObject("MR4156_Model");
            model.transform.SetParent(go.transform, false);
            model.layer = layer;
            // Yaw turns the model's z-length axis onto the footprint's long axis with the
            // headboard toward headSign.
            model.transform.localRotation = Quaternion.Euler(0f, MagiaLozko4156Rules.Yaw(alongX, headSign), 0f);
            model.transform.localScale = new Vector3(sx, sy, sz);
            Vector3 mc = new Vector3(mb.center.x * sx, 0f, mb.center.z * sz);
            // Subtracting the rotated, scaled model centre puts the model's horizontal centre on
            // the footprint centre, while y stays at the root's ground level.
            model.transform.localPosition = new Vector3(fp.center.x, 0f, fp.center.z) - model.transform.localRotation * mc;

            var all = new List<Renderer>();
            var glow = new List<Renderer>();
            var byMat = new Dictionary<int, List<MagiaGlb971.Prim>>();
            // Primitives are grouped by material index so each material becomes one mesh and one
            // child renderer.
            foreach (var pr in glb.Prims)
            { if (!byMat.TryGetValue(pr.Material, out var l)) l = byMat[pr.Material] = new List<MagiaGlb971.Prim>(); l.Add(pr); }

            foreach (var kv in byMat)
            {
                // An out-of-range material index gives an empty name, which PartOf then
                // classifies.
                var mdef = kv.Key >= 0 && kv.Key < glb.Mats.Count ? glb.Mats[kv.Key] : null;
                string matName = mdef != null ? mdef.Name : "";
                var part = MagiaLozko4156Rules.PartOf(matName);
                var mesh = MagiaGlb971.Build("4156_" + matName, kv.Value, part == MagiaLozko4156Rules.Part.Rune, true);
                if (mesh == null) continue;
                // Without graphics, or when Mat finds nothing, mats stays null and MeshChild gets
                // no materials.
                var mat = s_gfx ? Mat(part) : null;
                Material[] mats = null;
                if (mat != null)
                {
                    mats = new Material[Math.Max(1, mesh.subMeshCount)];   // every submesh shares one material
                    for (int i = 0; i < mats.Length; i++) mats[i] = mat;
                }
                var mr = MagiaRosliny971.MeshChild(model, "MR4156_" + matName, mesh, mats, part != MagiaLozko4156Rules.Part.Rune);
                all.Add(mr);
                if (part == MagiaLozko4156Rules.Part.Fur || part == MagiaLozko4156Rules.Part.Linen)
                    s_cloth.Add(mr);
                if (part == MagiaLozko4156Rules.Part.Rune) glow.Add(mr);
            }
            // If no group produced a mesh the bed is abandoned, but the clone has already been
            // created with its visuals hidden.
            if (all.Count == 0) return false;

            // when the donor's bedding could be built, it replaces the model's own fur/linen
            Renderer close = s_gfx ? DragonCloth(go, model, layer, 0.37f * sy) : null;
            // The bedding is only used when DragonCloth returned a renderer; otherwise the model's
            // own fur and linen stay.
            if (close != null)
            {
                // Removed renderers are also taken out of all so the LOD group below does not
                // reference destroyed objects.
                foreach (var cp in s_cloth)
                    if (cp != null) { all.Remove(cp); UnityEngine.Object.DestroyImmediate(cp.gameObject); }
            }
            s_cloth.Clear();
            var lg = model.AddComponent<LODGroup>();
            // A single LOD level that stays visible down to 2 percent of screen height holds every
            // remaining model renderer; the bedding is parented to the root and is not part of it.
            lg.SetLODs(new[] { new LOD(0.02f, all.ToArray()) });
            lg.RecalculateBounds();
            MagiaWyglad981.FixLod(lg, model.transform);

            // headboard collider (hit / spawn-area / fragments)
            float wyMod = 1.3f * sy;     // model headboard top (bed-local)
            if (phys && fb.max.y < wyMod - 0.15f)
                AddHeadBox(go, model, layer, sx, sy, sz);

            // spawn on the carved mattress level
            if (bed != null && bed.m_spawnPoint != null && !canMove && bed.m_spawnPoint.IsChildOf(go.transform))
            {
                // This block runs only when Fit reports canMove false and the spawn point belongs
                // to the clone.
                Vector3 spawnYOld = bed.m_spawnPoint.localPosition;
                // Only the height changes; x and z keep the donor's spawn position relative to the
                // root.
                float spawnY = 0.6f * sy;
                Transform spawnParent = bed.m_spawnPoint.parent;
                Vector3 donorLocal = LocalIn(go.transform, bed.m_spawnPoint);
                Vector3 spawnLocal = new Vector3(donorLocal.x, spawnY, donorLocal.z);
                // When the spawn point has an intermediate parent, the root-relative target is
                // converted through world space into that parent's local space.
                bed.m_spawnPoint.localPosition = spawnParent == go.transform
                    ? spawnLocal
                    : spawnParent.InverseTransformPoint(go.transform.TransformPoint(spawnLocal));
                MagiaRunicznaPlugin.Log?.LogInfo("[Łoże 4156] punkt odrodzenia na materacu: y " + donorTop.ToString("0.00") + " → " + spawnY.ToString("0.00") + " (było " + spawnYOld.ToString() + ")");
            }

            var wnt = go.GetComponent<WearNTear>();
            if (wnt != null)
            {
                // Every wear state shows the same model, and no wet variant is set, so damage does
                // not switch back to the hidden donor meshes.
                wnt.m_new = model; wnt.m_worn = model; wnt.m_broken = model; wnt.m_wet = null;
                wnt.m_fragmentRoots = new[] { model };
            }
            // The glow component receives only the rune renderers.
            if (s_gfx && glow.Count > 0)
                go.AddComponent<MagiaLozko4156Glow>().Rs = glow.ToArray();

            piece.m_name = "$mr4156_lozko";
            piece.m_description = "$mr4156_lozko_desc";
            Sprite iconSprite = null;
            if (s_gfx)
            {
                try
                {
                    // The icon is rendered from the finished clone, so it shows the new model
                    // rather than the donor.
                    var req = new RenderManager.RenderRequest(go)
                    { Rotation = Quaternion.Euler(22f, -38f, 0f), Width = 128, Height = 128, FieldOfView = 0.5f, DistanceMultiplier = 1.0f };
                    iconSprite = RenderManager.Instance.Render(req);
                }
                catch (Exception e) { MagiaLog.Site("Lozko4156.Icon", e); }
            }
            piece.m_icon = iconSprite ?? icon;      // render fails offscreen → keep the donor icon
            MagiaPieceRules.PlaceAnywhere(piece, "Runiczne łoże");

            var costs = new RequirementConfig[MagiaLozko4156Rules.Costs.Length];
            for (int i = 0; i < costs.Length; i++)
                costs[i] = new RequirementConfig(MagiaLozko4156Rules.Costs[i].Item, MagiaLozko4156Rules.Costs[i].Amount, 0, true);
            var pc = new PieceConfig();
            pc.Name = "$mr4156_lozko";
            pc.Description = "$mr4156_lozko_desc";
            pc.PieceTable = "Hammer";
            pc.Category = "Rune World";                 // rune-world decorations
            pc.CraftingStation = "piece_workbench";     // table work, no new station
            pc.Requirements = costs;
            pc.Enabled = true;
            PieceManager.Instance.AddPiece(new CustomPiece(go, pc));
            // Set after AddPiece so the piece ends up enabled whatever the donor had.
            piece.m_enabled = true;

            MagiaRunicznaPlugin.Log?.LogInfo("[Łoże 4156] dawca " + donorName + ", obrys " + fp.size.ToString("0.00")
                + (phys ? " (zderzacze)" : " (wygląd)") + ", wezgłowie " + (alongX ? "X" : "Z") + (headSign >= 0 ? "+" : "-")
                + ", skala " + sx.ToString("0.00") + "/" + sy.ToString("0.00") + "/" + sz.ToString("0.00")
                + ", części " + all.Count + ", runy " + glow.Count
                + (s_gfx ? ", materiały: " + string.Join(", ", s_src.ToArray()) + (iconSprite != null ? ", ikona z modelu" : ", ikona z gry") : "; serwer bez grafiki – bez materiałów"));
            return true;
        }

        // position of t relative to root, composed from the local transforms of the chain
        private static Vector3 LocalIn(Transform root, Transform t)
        {
            // Composes local TRS matrices from the child just below root down to t, so root's own
            // position, rotation and scale are left out; if root is not an ancestor the chain runs
            // to the top of the hierarchy.
            var m = Matrix4x4.identity;
            Transform tt = t;
            var chain = new List<Transform>();
            while (tt != null && tt != root) { chain.Add(tt); tt = tt.parent; }
            for (int i = chain.Count - 1; i >= 0; i--)
                m = m * Matrix4x4.TRS(chain[i].localPosition, chain[i].localRotation, chain[i].localScale);
            return m.MultiplyPoint3x4(Vector3.zero);
        }

        /// <summary>
        /// Same chain walk as LocalIn, but returns the whole matrix so boxes and bounds corners can
        /// be mapped into root space.
        /// </summary>
        private static Matrix4x4 ToRoot(Transform root, Transform t)
        {
            var m = Matrix4x4.identity;
            Transform tt = t;
            var chain = new List<Transform>();
            while (tt != null && tt != root) { chain.Add(tt); tt = tt.parent; }
            for (int i = chain.Count - 1; i >= 0; i--)
                m = m * Matrix4x4.TRS(chain[i].localPosition, chain[i].localRotation, chain[i].localScale);
            return m;
        }

        /// <summary>
        /// Maps all eight corners of a local box through m and grows b around them; the first
        /// corner seen sets b, and any records that this happened.
        /// </summary>
        private static void Enc(ref Bounds b, ref bool any, Matrix4x4 m, Bounds local)
        {
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i choose the sign of the x, y and z extents, so i from 0 to 7
                // covers every corner once.
                Vector3 c = local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1));
                Vector3 w = m.MultiplyPoint3x4(c);
                if (!any) { b = new Bounds(w, Vector3.zero); any = true; }
                else b.Encapsulate(w);
            }
        }

        /// <summary>
        /// Solid colliders only; unknown collider types add nothing, and a box too thin on x or z
        /// is reported as unusable.
        /// </summary>
        private static bool ColliderBounds(GameObject go, out Bounds b)
        {
            b = new Bounds(); bool any = false;
            foreach (var c in go.GetComponentsInChildren<Collider>(true))
            {
                if (c == null || c.isTrigger) continue;
                var m = ToRoot(go.transform, c.transform);
                if (c is BoxCollider bc) Enc(ref b, ref any, m, new Bounds(bc.center, bc.size));
                else if (c is MeshCollider mc2 && mc2.sharedMesh != null) Enc(ref b, ref any, m, mc2.sharedMesh.bounds);
                else if (c is CapsuleCollider cc)
                    Enc(ref b, ref any, m, new Bounds(cc.center, Vector3.one * cc.radius * 2f +
                        (cc.direction == 0 ? Vector3.right : cc.direction == 1 ? Vector3.up : Vector3.forward) * Mathf.Max(0f, cc.height - cc.radius * 2f)));
                else if (c is SphereCollider sc) Enc(ref b, ref any, m, new Bounds(sc.center, Vector3.one * sc.radius * 2f));
            }
            return any && b.size.x > 0.3f && b.size.z > 0.3f;
        }

        /// <summary>
        /// Bounds of all meshes that have a renderer, particle systems excluded, in root space;
        /// this runs before HideDonorVisuals, so the donor meshes still count.
        /// </summary>
        private static bool VisualBounds(GameObject go, out Bounds b)
        {
            b = new Bounds(); bool any = false;
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                var r = mf.GetComponent<Renderer>();
                if (r == null || r is ParticleSystemRenderer) continue;
                Enc(ref b, ref any, ToRoot(go.transform, mf.transform), mf.sharedMesh.bounds);
            }
            return any;
        }

        // the headboard end of the donor footprint: +1 if it lies along +axis, else -1
        private static int HeadSign(GameObject go, Bounds fb, bool alongX, Bed bed)
        {
            // -1 means no mesh was found on that end; maxPos and maxNeg hold the tallest top seen
            // on each side of the centre.
            float maxPos = -1f, maxNeg = -1f;
            float center = alongX ? fb.center.x : fb.center.z;
            float half = (alongX ? fb.size.x : fb.size.z) * 0.5f;
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                var r = mf.GetComponent<Renderer>();
                if (r == null || r is ParticleSystemRenderer) continue;
                Bounds box = new Bounds(); bool any = false;
                Enc(ref box, ref any, ToRoot(go.transform, mf.transform), mf.sharedMesh.bounds);
                if (!any) continue;
                float pos = (alongX ? box.center.x : box.center.z) - center;
                if (Mathf.Abs(pos) < half * 0.25f) continue;        // middle of the bed, ignore
                if (pos > 0f) maxPos = Mathf.Max(maxPos, box.max.y);
                else maxNeg = Mathf.Max(maxNeg, box.max.y);
            }
            // The negative end wins only when it is more than 0.05 taller, so ties and beds with
            // no end meshes give +1; example: tops 0.8 and 1.2 on the positive and negative ends
            // give -1.
            int sign = maxNeg > maxPos + 0.05f ? -1 : 1;
            MagiaRunicznaPlugin.Log?.LogInfo("[Łoże 4156] wezgłowie dawcy: wysokość + " + maxPos.ToString("0.00") + " / − " + maxNeg.ToString("0.00") + " → " + (sign > 0 ? "+" : "−"));
            return sign;
        }

        // bedding taken from a donor bed mesh, cut to the cloth area,
        // rested on the carved mattress and tinted purple
        private static Renderer DragonCloth(GameObject donor, GameObject model, int layer, float clothBaseY)
        {
            // Any exception returns null, and Build then keeps the model's own fur and linen.
            try
            {
                MeshFilter src = null;
                var mfs = new List<string>();
                // meshes of the cloned bed first; the vanilla dragon bed only if the clone has none
                GameObject c = donor;                     // preferujemy wierzch
                GameObject dragon = null;
                try { dragon = PrefabManager.Instance.GetPrefab("piece_bed02"); } catch (Exception e) { MagiaLog.Site("Lozko4156.DragonPrefab", e); }
                // Candidates are the clone's mesh filters followed by those of piece_bed02; skirtN
                // marks where the second group begins.
                var donors = new List<MeshFilter>(donor.GetComponentsInChildren<MeshFilter>(true));
                int skirtN = donors.Count;                // meshes of the clone before the dragon bed's
                if (dragon != null) donors.AddRange(dragon.GetComponentsInChildren<MeshFilter>(true));
                for (int i = 0; i < donors.Count; i++)
                {
                    var mf = donors[i];
                    // Once a source has come from the clone, the dragon bed's meshes are not
                    // examined.
                    if (src != null && i >= skirtN && c == donor) break;
                    // From here on the dragon bed's root is the space the mesh is mapped into.
                    if (i == skirtN && src == null) c = dragon;   // nothing in the clone → take the dragon bed as the source
                    if (mf == null || mf.sharedMesh == null) continue;
                    // never take the fresh model's own meshes
                    if (mf.transform.IsChildOf(model.transform)) continue;
                    {
                        // Meshes whose mesh or object name holds broken, destruction, lod or worn
                        // are skipped so only the intact top-detail mesh can be chosen; every
                        // candidate is still listed for the log.
                        string nm = (mf.sharedMesh.name + "/" + mf.gameObject.name).ToLowerInvariant();
                        mfs.Add(mf.gameObject.name + ":" + mf.sharedMesh.name + "(" + mf.sharedMesh.vertexCount + (mf.sharedMesh.isReadable ? "" : ",nieczytelna") + ")");
                        if (nm.Contains("broken") || nm.Contains("destruction") || nm.Contains("lod") || nm.Contains("worn")) continue;
                        if (src == null || mf.sharedMesh.vertexCount > src.sharedMesh.vertexCount) src = mf;   // pick the one with most vertices
                    }
                }
                if (src == null)
                { MagiaRunicznaPlugin.Log?.LogInfo("[Łoże 4156] pościel smoczego łóżka: brak siatki; siatki dawcy: " + string.Join(", ", mfs)); return null; }
                var srcMesh = src.sharedMesh;
                // Vertex data of a mesh that is not readable cannot be copied, so the swap is
                // given up.
                if (!srcMesh.isReadable)
                { MagiaRunicznaPlugin.Log?.LogInfo("[Łoże 4156] pościel smoczego łóżka: siatka nieczytelna; siatki dawcy: " + string.Join(", ", mfs)); return null; }
                var srcR = src.GetComponent<MeshRenderer>();
                var srcMat = srcR != null ? srcR.sharedMaterial : null;
                if (srcMat == null) return null;

                // source mesh into the space of its prefab root
                var m = c.transform.worldToLocalMatrix * src.transform.localToWorldMatrix;
                // Positions are moved into root space so the cloth test and the lift work in the
                // bed's own frame.
                var dv = srcMesh.vertices; var duv = srcMesh.uv; var dn = srcMesh.normals; var dtri = srcMesh.triangles;
                var per = new Vector3[dv.Length];
                Vector3 dmin = Vector3.positiveInfinity, dmax = Vector3.negativeInfinity;
                for (int i = 0; i < dv.Length; i++)
                {
                    per[i] = m.MultiplyPoint3x4(dv[i]);
                    dmin = Vector3.Min(dmin, per[i]); dmax = Vector3.Max(dmax, per[i]);
                }
                Vector3 msize = dmax - dmin;
                // lenL picks the axis pairing: the first InCloth coordinate and dLen always share
                // one horizontal axis, and the second coordinate and dAcross the other.
                bool lenL = msize.z >= msize.x;
                float dLen = lenL ? msize.x : msize.z, dAcross = lenL ? msize.z : msize.x;

                var keepMap = new Dictionary<int, int>();
                var keepV = new List<Vector3>(); var keepUv = new List<Vector2>();
                var keepN = new List<Vector3>(); var keepT = new List<int>();
                // Each triangle is kept or dropped by its centroid, measured from the mesh's
                // minimum corner.
                for (int t = 0; t + 2 < dtri.Length; t += 3)
                {
                    Vector3 cen = (per[dtri[t]] + per[dtri[t + 1]] + per[dtri[t + 2]]) / 3f;
                    if (!MagiaLozko4156Rules.InCloth(lenL ? cen.x - dmin.x : cen.z - dmin.z,
                                                     lenL ? cen.z - dmin.z : cen.x - dmin.x,
                                                     cen.y - dmin.y, dLen, dAcross)) continue;
                    for (int k = 0; k < 3; k++)
                    {
                        int oi = dtri[t + k]; int ni;
                        // keepMap copies a shared vertex only once, so kept triangles keep sharing
                        // it in the new mesh.
                        if (!keepMap.TryGetValue(oi, out ni))
                        {
                            ni = keepV.Count; keepMap[oi] = ni;
                            keepV.Add(per[oi]);
                            // UVs and normals are copied only when their array matches the vertex
                            // count; otherwise zero UVs and up-facing normals are used.
                            keepUv.Add(duv != null && duv.Length == dv.Length ? duv[oi] : Vector2.zero);
                            keepN.Add(dn != null && dn.Length == dv.Length ? m.MultiplyVector(dn[oi]).normalized : Vector3.up);
                        }
                        keepT.Add(ni);
                    }
                }
                // Fewer than 30 indices, that is under ten triangles, is taken as a failed cut.
                if (keepT.Count < 30)
                { MagiaRunicznaPlugin.Log?.LogInfo("[Łoże 4156] pościel smoczego łóżka: za mało trójkątów " + (keepT.Count / 3)); return null; }

                // rest the fur on the carved mattress
                float keepBot = float.MaxValue;
                // Example: lowest kept vertex at 0.25 with clothBaseY 0.37 gives a lift of 0.12,
                // so the cloth's bottom sits at 0.37.
                foreach (var p in keepV) keepBot = Mathf.Min(keepBot, p.y);
                float lift = clothBaseY - keepBot;
                for (int i = 0; i < keepV.Count; i++) keepV[i] += Vector3.up * lift;

                var mesh = new Mesh { name = "MR4156_poscielSmocza" };
                // Above 65000 vertices the mesh switches to 32-bit indices, since 16-bit indices
                // cannot address them.
                if (keepV.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
                mesh.SetVertices(keepV);
                mesh.SetUVs(0, keepUv);
                mesh.SetNormals(keepN);
                mesh.SetTriangles(keepT, 0);
                mesh.RecalculateBounds();

                var go = new GameObject("MR4156_Posciel") { layer = layer };
                // Parented to the bed root, not to the model, so the model's scale and yaw do not
                // apply and the cloth keeps the donor mesh's own size and orientation.
                go.transform.SetParent(donor.transform, false);
                var mf2 = go.AddComponent<MeshFilter>();
                mf2.sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                // A copy of the donor material, so the tint and matte settings do not change the
                // vanilla bed.
                var mat = new Material(srcMat) { name = "MR4156_poscielFiolet" };
                // purple tint over the donor's cloth texture
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", new Color(0.95f, 0.50f, 1.0f));
                Matte(mat);                                 // fur isn't chrome – shut off gloss and metallic
                mr.sharedMaterial = mat;
                MagiaRunicznaPlugin.Log?.LogInfo("[Łoże 4156] pościel smoczego łóżka: trójkąty " + (keepT.Count / 3) + " z " + (dtri.Length / 3)
                    + ", obrys " + msize.ToString("0.00") + ", przesunięcie " + lift.ToString("0.00") + " m");
                return mr;
            }
            catch (Exception e) { MagiaLog.Site("Lozko4156.DragonCloth", e); return null; }
        }

        /// <summary>
        /// Donor LOD groups are destroyed so they cannot switch the hidden renderers back; particle
        /// renderers are left running.
        /// </summary>
        private static void HideDonorVisuals(GameObject go)
        {
            foreach (var lg in go.GetComponentsInChildren<LODGroup>(true))
                try { UnityEngine.Object.DestroyImmediate(lg, true); } catch (Exception e) { MagiaLog.Site("Lozko4156.StripLod", e); }
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                r.enabled = false;
                r.shadowCastingMode = ShadowCastingMode.Off;
            }
        }

        private static void AddHeadBox(GameObject go, GameObject model, int layer, float sW, float sY, float sL)
        {
            try
            {
                // Parented to the model, so the fixed box is scaled and turned with it and stays
                // on the headboard end.
                var head = new GameObject("MR4156_Wezglowie"); head.transform.SetParent(model.transform, false);
                head.layer = layer;
                var bc = head.AddComponent<BoxCollider>();
                bc.center = new Vector3(0f, 0.65f, 1.21f); bc.size = new Vector3(1.76f, 1.3f, 0.16f);
            }
            catch (Exception e) { MagiaLog.Site("Lozko4156.HeadBox", e); }
        }

        /// <summary>
        /// Unknown parts are treated as wood, and each part is looked up at most once per process
        /// through s_mat.
        /// </summary>
        private static Material Mat(MagiaLozko4156Rules.Part part)
        {
            if (part == MagiaLozko4156Rules.Part.Unknown) part = MagiaLozko4156Rules.Part.Wood;
            if (s_mat.TryGetValue(part, out var cached)) return cached;
            Material made = null;
            try
            {
                string zrodlo = null;
                // Non-cloth parts try their own source first; fur and linen skip that and use the
                // wood source instead.
                if (part != MagiaLozko4156Rules.Part.Fur && part != MagiaLozko4156Rules.Part.Linen)
                    made = MagiaMaterialyGry.Z(MagiaLozko4156Rules.SourceOf(part),
                        MagiaMaterialyGryRules.Rola.Budowla, out zrodlo);

                bool isCloth = part == MagiaLozko4156Rules.Part.Fur || part == MagiaLozko4156Rules.Part.Linen;
                if (isCloth) made = null;
                if (isCloth) made = MagiaMaterialyGry.Z(MagiaLozko4156Rules.WoodSrc,
                    MagiaMaterialyGryRules.Rola.Budowla, out zrodlo);
                // A part other than wood falls back to the wood source if its own source gave
                // nothing; for wood, a miss stays null.
                if (made == null && part != MagiaLozko4156Rules.Part.Wood)   // graceful fallback
                    made = MagiaMaterialyGry.Z(MagiaLozko4156Rules.WoodSrc,
                        MagiaMaterialyGryRules.Rola.Budowla, out zrodlo);
                if (made != null)
                {
                    // The found material is copied and renamed, so the edits below never touch the
                    // shared game material.
                    made = new Material(made) { name = "MR4156_" + part.ToString() };
                    if (part == MagiaLozko4156Rules.Part.Rune) Runes(made);
                    if (isCloth)
                    {
                        // flat purple without texture or normal map
                        Color dc = part == MagiaLozko4156Rules.Part.Linen
                            ? new Color(0.50f, 0.32f, 0.68f)    // lighter purple for linen
                            : new Color(0.36f, 0.22f, 0.50f);
                        // Cloth takes only the flat colour: its main texture and normal map are
                        // cleared and it is made matte.
                        if (made.HasProperty("_Color")) made.SetColor("_Color", dc);
                        if (made.HasProperty("_MainTex")) made.SetTexture("_MainTex", null);
                        if (made.HasProperty("_BumpMap")) made.SetTexture("_BumpMap", null);
                        Matte(made);
                    }
                    s_src.Add(part.ToString() + "←" + (zrodlo ?? "?"));
                }
                else
                {
                    s_src.Add(part.ToString() + "←brak");
                    // Logged once per part under its own key, so repeated misses do not repeat the
                    // warning.
                    MagiaLog.Once("lozko4156.mat." + part.ToString(), "[Łoże 4156] brak materiału z gry dla " + part.ToString(), LogLevel.Warning);
                }
            }
            catch (Exception e) { MagiaLog.Site("Lozko4156.Mat " + part.ToString(), e); made = null; }
            s_mat[part] = made;
            return made;
        }

        // turns off gloss and metallic so cloth does not look like chrome
        private static void Matte(Material m)
        {
            // Only properties the shader actually has are set, so any shader can be passed in.
            foreach (string p in new[] { "_Glossiness", "_Metallic", "_GlossMapScale", "_Smoothness" })
                if (m.HasProperty(p)) m.SetFloat(p, 0f);
            if (m.HasProperty("_MetallicGlossMap")) m.SetTexture("_MetallicGlossMap", null);
            m.DisableKeyword("_METALLICGLOSSMAP");
        }

        // cloth material of the vanilla dragon bed: the largest renderer with a cloth-like material name
        private static Material DonorCloth(out string zrodlo)
        {
            // Picks a cloth-named material from piece_bed02's renderers, skipping any name that
            // contains wood, and returns a copy; zrodlo names the prefab and material.
            zrodlo = null;
            GameObject donor = null;
            try { donor = PrefabManager.Instance.GetPrefab("piece_bed02"); } catch (Exception e) { MagiaLog.Site("Lozko4156.Cloth", e); }
            if (donor == null) return null;

            Material cloth = null; float area = 0f;
            var seen = new List<string>();
            foreach (var r in donor.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r == null) continue;
                foreach (var m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    string nm = m.name.ToLowerInvariant();
                    seen.Add(m.name);
                    if ((nm.Contains("blanket") || nm.Contains("cloth") || nm.Contains("fabric") ||
                         nm.Contains("sheet") || nm.Contains("pillow") || nm.Contains("linen") ||
                         (nm.Contains("bed") && !nm.Contains("wood"))) && !nm.Contains("wood"))
                    {
                        // largest visible cloth material wins
                        float a = r.bounds.size.sqrMagnitude;
                        // The squared diagonal of the renderer's bounds ranks candidates, so a
                        // material on a larger renderer beats one on a smaller one.
                        if (cloth == null || a > area) { cloth = m; area = a; }
                    }
                }
            }
            MagiaLog.Once("lozko4156.cloth", "[Łoże 4156] materiały smoczego łóżka: " + string.Join(", ", seen)
                + " → tkanina " + (cloth != null ? cloth.name : "brak"), LogLevel.Info);
            if (cloth == null) return null;
            zrodlo = "piece_bed02:" + cloth.name;
            return new Material(cloth) { name = "MR4156_tkanina" };
        }

        // first material found among the given prefabs
        private static Material RugMat(string[] srcs, out string zrodlo)
        {
            // Returns the shared material of the first renderer that has one, in the order of the
            // names given, without copying it; zrodlo tags the prefab name.
            zrodlo = null;
            foreach (var n in srcs)
            {
                GameObject p = null;
                try { p = PrefabManager.Instance.GetPrefab(n); } catch (Exception e) { MagiaLog.Site("Lozko4156.Rug " + n, e); }
                if (p == null) continue;
                foreach (var r in p.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (r != null && r.sharedMaterial != null) { zrodlo = n + "(wprost)"; return r.sharedMaterial; }
                }
            }
            return null;
        }

        // glowing rune band texture
        private static void Runes(Material m)
        {
            // Texture load failures are logged, and the material then keeps its own texture but
            // still loses its normal and metallic maps.
            Texture2D tx = null;
            try
            {
                tx = MagiaPillar.LoadTexture("MagiaRuniczna.Palisada971.rune_band.png", false, true, false);
                if (tx != null) tx.wrapMode = TextureWrapMode.Repeat;
            }
            catch (Exception e) { MagiaLog.Site("Lozko4156.RuneTex", e); }
            if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
            m.DisableKeyword("_NORMALMAP");
            if (m.HasProperty("_MetallicGlossMap")) m.SetTexture("_MetallicGlossMap", null);
            // The colour, normal-map and metallic-map changes happen even when the texture fails
            // to load.
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);     // color tint must not dim the runes
            if (tx == null) return;
            m.mainTexture = tx;
            if (m.HasProperty("_MainTex")) m.SetTextureScale("_MainTex", Vector2.one);
            // The band texture doubles as the emission map, so the runes glow in the emission
            // colour where the texture is bright.
            if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", tx);
            if (m.HasProperty("_EmissionColor")) { m.SetColor("_EmissionColor", new Color(0.30f, 0.50f, 0.95f)); m.EnableKeyword("_EMISSION"); }
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.5f);
        }
    }
}
