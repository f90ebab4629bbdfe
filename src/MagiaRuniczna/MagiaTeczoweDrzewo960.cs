/*
 * Builds and registers three stages of a glowing tree with Jotunn: a plantable sapling piece, a
 * young tree and a mature tree, each cloned from the first vanilla donor prefab found and given
 * meshes from GLB files, split leaf renderers, particles and a light. Build is the entry point and
 * needs LoadMeshes to fill the static mesh fields before MakeTree, MakeKiel and PaintFallPrefab
 * read them. Growth runs sapling to young to mature through Plant and MagiaTeczoweGrow960, and the
 * mature tree is also added as world vegetation. Felling swaps the donor's log and stub for
 * rebuilt copies with their own mesh, collider, effects and seed-free loot. At runtime SpawnAt
 * creates a stage, writes its flags to the ZDO and scales it by a height rolled from the position
 * and kept in the ZDO.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Static builder; every member works on shared static state, so Build is meant to run once per
    /// registration pass.
    /// </summary>
    internal static class MagiaTeczoweDrzewo960
    {
        /// <summary>
        /// Keeps donor renderers hidden at runtime: it disables every renderer under the object
        /// that IsOurVisual rejects, and stops and clears any particle system on those renderers.
        /// </summary>
        public class MagiaTeczoweHideVanilla961 : MonoBehaviour
        {
            private void Awake() { Apply(); }
            private void OnEnable() { Apply(); }
            private void Start() { Apply(); }
            /// <summary>
            /// Running again each LateUpdate turns off any donor renderer that other components
            /// re-enable after spawn, at a per-frame cost that grows with the number of child
            /// renderers.
            /// </summary>
            private void LateUpdate() { Apply(); }
            private void Apply()
            {
                // The true argument includes inactive children, so renderers that are activated
                // later are already disabled.
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                {
                    // Own visuals (under MR960_Visual, MR961_FallVis or a Leaves_ node) are
                    // skipped, so only donor geometry is hidden.
                    if (r == null || MagiaTeczoweDrzewo960.IsOurVisual(r.transform)) continue;
                    r.enabled = false;
                    ParticleSystem p = r.GetComponent<ParticleSystem>();
                    // A failed Stop is logged and the loop goes on with the next renderer.
                    if (p != null) { try { p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); } catch (Exception e) { MagiaLog.Site("Teczowe961.HidePs", e); } }
                }
            }
        }

        /// <summary>
        /// Counts the tree prefabs registered by Build (at most three per call); it is only used in
        /// the summary log.
        /// </summary>
        internal static int TreesMade;
        /// <summary>
        /// Set to 1 when AddVeg finishes and to 0 when it throws.
        /// </summary>
        internal static int VegOk;

        /// <summary>
        /// Makes ApplyInstanceHeight log its scale line only for the first instance it handles.
        /// </summary>
        static bool s_scaleLogged;
        /// <summary>
        /// Makes BuildLod write its LOD note only once, although it runs for every tree and
        /// sapling.
        /// </summary>
        static bool s_tree4127;

        /// <summary>
        /// Donors are tried in order and the first prefab found is cloned, which brings along the
        /// donor's TreeBase, ZNetView and colliders; with no donor found a bare object is built
        /// instead.
        /// </summary>
        static readonly string[] TreeDonors = { "Beech1", "Beech2", "Beech_small1", "Oak1", "Birch1", "Birch2", "FirTree", "Pinetree_01" };
        /// <summary>
        /// Sapling donors supply the Plant and Piece components that WirePlant and the Cultivator
        /// setup change.
        /// </summary>
        static readonly string[] PlantDonors = { "Beech_Sapling", "FirTree_Sapling", "PineTree_Sap", "Oak_Sapling", "Birch_Sapling" };

        /// <summary>
        /// Meshes per LOD file, filled by LoadMeshes; any of them stays null when its file or
        /// submesh is missing.
        /// </summary>
        static Mesh s_wood0, s_leaf0, s_orb0;
        static Mesh s_wood1, s_leaf1, s_orb1;
        static Mesh s_wood2, s_leaf2;
        /// <summary>
        /// Set before loading, so a failed load is not tried again on a later Build.
        /// </summary>
        static bool s_meshTried;
        /// <summary>
        /// Leaf burst effect prefab shared by all trees; it is made on the first WireFall and
        /// reused by RepairFall.
        /// </summary>
        static GameObject s_leafBurst;
        /// <summary>
        /// Number of hue bands the canopy is split into in AttachLeaves; each band gets its own
        /// renderer.
        /// </summary>
        const int LeafBuckets = 8;
        /// <summary>
        /// Centre of the last donor log measured by MeasureLog; PaintFallPrefab reads it straight
        /// after measuring, so the measure must come first for each donor, and a failed measure
        /// leaves the earlier value in place.
        /// </summary>
        static Vector3 s_measuredCenter;
        /// <summary>
        /// End-grain material cache; LogEndMat fills it on its first call.
        /// </summary>
        static Material s_logEnd;

        /// <summary>
        /// Makes the prefabs in dependency order: meshes, then trees, then the sapling, whose Plant
        /// must point at an already built grown prefab.
        /// </summary>
        internal static void Build()
        {
            try
            {
                LoadMeshes();
                // Arguments are visual scale, wood drop and the LOD2 flag: the mature tree is full
                // size with 12 wood, the young one 0.42 size with 4 wood.
                GameObject mature = MakeTree("MagiaRuniczna_TeczoweDrzewo", 1.00f, 12, true);
                GameObject young = MakeTree("MagiaRuniczna_TeczoweDrzewoMlode", 0.42f, 4, false);
                GameObject kiel = MakeKiel();

                // Vegetation is added before registering, and the GetPrefab check skips a second
                // AddPrefab when the name is already known to the manager.
                if (mature != null) { AddVeg(mature); if (PrefabManager.Instance.GetPrefab(mature.name) == null) PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(mature, true)); TreesMade++; }
                if (young != null)
                {
                    // The young tree is given a timed step to the mature prefab: 1800 s starting
                    // from stage 1.
                    MagiaTeczoweGrow960 gr = young.GetComponent<MagiaTeczoweGrow960>() ?? young.AddComponent<MagiaTeczoweGrow960>();
                    gr.NextPrefab = "MagiaRuniczna_TeczoweDrzewo"; gr.Sec = 1800f; gr.FromStage = 1;
                    // The young tree is registered without the duplicate check used for the mature
                    // one.
                    PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(young, true)); TreesMade++;
                }
                if (kiel != null)
                {
                    // The sapling grows into the young tree, or straight into the mature one when
                    // the young prefab could not be made.
                    WirePlant(kiel, young != null ? young : mature);
                    // Cultivator piece: the player must be able to plant it.
                    try
                    {
                        PieceConfig cfg = new PieceConfig();
                        cfg.Name = "$item_mr960_sadzonka_teczowa";
                        cfg.Description = "$item_mr960_sadzonka_teczowa_desc";
                        cfg.PieceTable = "Cultivator";
                        cfg.Category = "Misc";
                        // One sapling item per placement, recovered when the piece is removed.
                        cfg.Requirements = new[] { new RequirementConfig("MagiaRuniczna_SadzonkaTeczowa", 1, 0, true) };
                        Piece p = kiel.GetComponent<Piece>();
                        MagiaPieceRules.PlaceAnywhere(p, "Sadzonka Jotunowego Drzewa");
                        if (p != null)
                        {
                            // The icon is rendered from the sapling model first; if that yields
                            // nothing it is sampled from the donor icon, and if both fail the
                            // donor icon stays.
                            Sprite ic = MagiaTeczoweIkona988.FromModel(kiel, "MR995_IkonaMotyka");
                            if (ic == null) ic = MagiaTeczoweIkona988.SampleWood(p.m_icon, "MR995_IkonaMotyka");
                            if (ic != null) p.m_icon = ic;
                            // Also writes the same single-sapling cost onto the Piece itself.
                            SetSaplingCost996(p);
                        }
                        PieceManager.Instance.AddPiece(new Jotunn.Entities.CustomPiece(kiel, cfg));
                    }
                    catch (Exception e) { MagiaLog.Site("Teczowe960.Cultivator", e); }
                    // Counted even when the Cultivator registration above threw.
                    TreesMade++;
                }
                // Summary log of prefab count and vegetation state; the whole Build is wrapped so
                // one failure does not escape to the caller.
                MagiaRunicznaPlugin.Log?.LogInfo("Jotunowe drewno: prefaby drzew " + TreesMade + ", vegetation " + VegOk);
            }
            catch (Exception e) { MagiaLog.Site("Teczowe960.DrzewoBuild", e); }
        }

        /// <summary>
        /// Loads the three LOD files once into the static mesh fields; later calls return at once.
        /// </summary>
        static void LoadMeshes()
        {
            if (s_meshTried) return;
            s_meshTried = true;
            // Each TakeLod gives wood, leaves and orb meshes for one file, any of which may be
            // null.
            TakeLod("MagiczneTeczoweDrzewo_LOD0.glb", out s_wood0, out s_leaf0, out s_orb0);
            TakeLod("MagiczneTeczoweDrzewo_LOD1.glb", out s_wood1, out s_leaf1, out s_orb1);
            // a missing or billboard LOD2 is replaced by a decimated LOD1 (or LOD0)
            TakeLod("MagiczneTeczoweDrzewo_LOD2.glb", out s_wood2, out s_leaf2, out Mesh lod2Orbs);
            // A missing or billboard LOD2 is replaced by welding LOD1 (or LOD0): about 28 percent
            // detail for wood and 35 percent for leaves, passed as keep to DecimateMesh.
            if (s_wood2 == null || LooksLikeBillboard(s_wood2))
            {
                s_wood2 = DecimateMesh(s_wood1 != null ? s_wood1 : s_wood0, 0.28f);
                s_leaf2 = DecimateMesh(s_leaf1 != null ? s_leaf1 : s_leaf0, 0.35f);
                MagiaRunicznaPlugin.Log?.LogInfo("Jotunowe drewno: LOD2 z v4 (decymacja LOD1/LOD0, bez billboardu v3)");
            }
            // Only a warning: BuildLod then uses the LOD1 meshes for both levels.
            if (s_wood0 == null) MagiaRunicznaPlugin.Log?.LogWarning("Jotunowe drewno: brak siatki LOD0 (MagiczneTeczoweDrzewo_LOD0.glb)");
        }

        /// <summary>
        /// Sorts the submeshes of one GLB by name: a name with Leaf or Leaves gives leaves, Orb,
        /// Extra or Fire gives orbs, anything else gives wood; a later match of the same kind
        /// replaces an earlier one.
        /// </summary>
        static void TakeLod(string file, out Mesh wood, out Mesh leaves, out Mesh orbs)
        {
            orbs = wood = leaves = null;
            List<MagiaTeczoweGlb960> subs = MagiaTeczoweGlb960.Load(file);
            // A file that fails to load leaves all three outputs null.
            if (subs == null) return;
            foreach (MagiaTeczoweGlb960 s in subs)
            {
                string n = s.Name ?? "";
                Mesh m = MagiaTeczoweGlb960.ToMesh(s);
                // Submeshes that cannot be converted are skipped without changing any output.
                if (m == null) continue;
                if (n.IndexOf("Leaf", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("Leaves", StringComparison.OrdinalIgnoreCase) >= 0) leaves = m;
                else if (n.IndexOf("Orb", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("Extra", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("Fire", StringComparison.OrdinalIgnoreCase) >= 0) orbs = m;
                else wood = m;
            }
            // With no wood-named submesh the first one is converted again as wood, so a file
            // holding only a Leaves submesh yields that geometry as both wood and leaves.
            if (wood == null && subs.Count > 0) wood = MagiaTeczoweGlb960.ToMesh(subs[0]);
        }

        /// <summary>
        /// Returns the first donor name that resolves to a prefab, or null; a lookup that throws is
        /// logged and the next name is tried.
        /// </summary>
        static GameObject Donor(string[] names)
        {
            foreach (string n in names) { try { GameObject g = PrefabManager.Instance.GetPrefab(n); if (g != null) return g; } catch (Exception e) { MagiaLog.Site("Teczowe960.Donor " + n, e); } }
            return null;
        }

        // The mature height is rolled once from the position and persisted in the ZDO.
        internal static float RollMatureHeight(ZDO z, Vector3 pos)
        {
            try
            {
                // A stored height of 21.99 or more counts as already rolled: it is clamped again
                // and written back only if the clamp changed it; the default 0 for an unset key
                // forces a fresh roll.
                if (z != null) { float have = z.GetFloat("mr963_h", 0f); if (have >= 21.99f) { float capped = MagiaTeczowe960Rules.ClampMatureHeight(have); if (capped != have) { try { z.Set("mr963_h", capped); } catch (Exception e2) { MagiaLog.Site("Teczowe963.CapH", e2); } } return capped; } }
                // Deterministic pseudo-random value from the position: the fractional part of a
                // large multiple of a sine, so the same spot always gets the same u in the range 0
                // to 1.
                float u = Mathf.Abs(Mathf.Sin(pos.x * 12.9898f + pos.z * 78.233f + pos.y * 3.17f) * 43758.5453f);
                u -= Mathf.Floor(u);
                // Example: u = 0.5 gives 22 + 3 = 25 m before the rules clamp.
                float h = 22.0f + u * 6.0f;   // 22..28 m
                h = MagiaTeczowe960Rules.ClampMatureHeight(h);
                if (z != null) { try { z.Set("mr963_h", h); } catch (Exception e) { MagiaLog.Site("Teczowe963.SetH", e); } }
                return h;
            }
            catch (Exception e) { MagiaLog.Site("Teczowe963.RollH", e); return 22.0f; }
        }

        /// <summary>
        /// Scales the whole instance uniformly from its rolled height, then refits the LOD groups
        /// to the new size.
        /// </summary>
        internal static void ApplyInstanceHeight(GameObject go)
        {
            if (go == null) return;
            try
            {
                ZNetView nv = go.GetComponent<ZNetView>();
                // Without a ZNetView or ZDO the height is still rolled from the position but not
                // stored.
                ZDO z = nv != null ? nv.GetZDO() : null;
                float h = RollMatureHeight(z, go.transform.position);
                float s = MagiaTeczowe960Rules.MatureWorldScale(h);
                // The cap applies before the Mul factor, so the final scale can go above it; for
                // instance a rule scale of 3.0 is cut to 2.739726 and then multiplied.
                float cap = 2.739726f;
                if (s > cap) s = cap;
                s *= MagiaKraina4198Olbrzymie.Mul(z, h);
                go.transform.localScale = Vector3.one * s;
                foreach (LODGroup lg in go.GetComponentsInChildren<LODGroup>(true))
                {
                    if (lg == null) continue;
                    // Bounds are recalculated after scaling; a group smaller than 4 gets 10.22 so
                    // its LOD switch distances follow a fixed size.
                    lg.RecalculateBounds();
                    if (lg.size < 4f) lg.size = 10.22f;
                }
                if (!s_scaleLogged)
                {
                    s_scaleLogged = true;
                    float capH = 0f;
                    CapsuleCollider cc = go.GetComponentInChildren<CapsuleCollider>();
                    // Collider height is logged in world metres by multiplying by the lossy Y
                    // scale.
                    if (cc != null) capH = cc.height * go.transform.lossyScale.y;
                    MagiaRunicznaPlugin.Log?.LogInfo("Jotunowe Drzewo 989: skala pnia " + s.ToString("0.00") + ", wysokość około " + h.ToString("0") + " m, zderzacz około " + capH.ToString("0") + " m");
                }
            }
            catch (Exception e) { MagiaLog.Site("Teczowe963.ApplyH", e); }
        }

        /// <summary>
        /// Builds one tree prefab: clone a donor, hide its look, add our LOD visual, then collider,
        /// loot, tool tier, chop logic, felling parts and the variant component.
        /// </summary>
        static GameObject MakeTree(string name, float scale, int woodDrop, bool withLod2)
        {
            GameObject donor = Donor(TreeDonors);
            GameObject go;
            if (donor != null)
            {
                go = PrefabManager.Instance.CreateClonedPrefab(name, donor.name);
                // A failed clone gives a bare object without ZNetView; one is added further down.
                if (go == null) go = new GameObject(name); else go.name = name;
                // Donor renderers are stripped before our visual exists; IsOurVisual would protect
                // it anyway.
                StripVisual(go);
            }
            else { go = new GameObject(name); go.AddComponent<ZNetView>(); }

            // The holder name MR960_Visual is what IsOurVisual protects and what WireFall uses as
            // the trunk.
            GameObject vis = new GameObject("MR960_Visual");
            vis.transform.SetParent(go.transform, false);
            // Visual scale is set on the holder, so the root scale stays free for
            // ApplyInstanceHeight.
            vis.transform.localScale = Vector3.one * scale;

            // fireflies only on the mature tree
            BuildLod(vis, withLod2, scale >= 0.9f);

            AddCollider(go, scale);
            // Maturity is decided by exact prefab name, here and for the chop component below.
            AddDrops(go, woodDrop, name == "MagiaRuniczna_TeczoweDrzewo");

            // Sets tier 4 on every component field named m_minToolTier.
            SetToolTier(go, 4);

            // Ensures networking on the bare-object path before the chop component is added.
            if (go.GetComponent<ZNetView>() == null) go.AddComponent<ZNetView>();
            MagiaTeczoweChop960 ch = go.GetComponent<MagiaTeczoweChop960>() ?? go.AddComponent<MagiaTeczoweChop960>();
            ch.WoodDrop = woodDrop;
            ch.Mature = name == "MagiaRuniczna_TeczoweDrzewo";
            // Felling rewiring only acts when a donor supplied TreeBase.
            WireFall(go, scale, woodDrop, name);
            if (go.GetComponent<MagiaTeczoweWariant966>() == null) go.AddComponent<MagiaTeczoweWariant966>();
            return go;
        }

        /// <summary>
        /// Builds the sapling prefab at 0.18 visual scale, with no fireflies; a Plant only exists
        /// when a donor supplied it.
        /// </summary>
        static GameObject MakeKiel()
        {
            GameObject donor = Donor(PlantDonors);
            GameObject go;
            if (donor != null)
            {
                go = PrefabManager.Instance.CreateClonedPrefab("MagiaRuniczna_TeczoweDrzewoKiel", donor.name);
                if (go == null) go = new GameObject("MagiaRuniczna_TeczoweDrzewoKiel"); else go.name = "MagiaRuniczna_TeczoweDrzewoKiel";
                StripVisual(go);
            }
            else go = new GameObject("MagiaRuniczna_TeczoweDrzewoKiel");

            GameObject vis = new GameObject("MR960_Visual");
            vis.transform.SetParent(go.transform, false);
            vis.transform.localScale = Vector3.one * 0.18f;
            BuildLod(vis, false, false);
            // Without a donor collider this adds a capsule about 1.98 m tall with radius 0.18.
            AddCollider(go, 0.18f);

            if (go.GetComponent<ZNetView>() == null) go.AddComponent<ZNetView>();
            return go;
        }

        // Donor stripping must leave our own visual nodes alone, holder names included.
        internal static bool IsOurVisual(Transform t)
        {
            // Walks from the transform up through every parent; any ancestor with one of our
            // holder names, or a Leaves_ bucket name, marks it as ours, e.g. a Leaves_3 renderer
            // matches at the first step.
            for (; t != null; t = t.parent)
            {
                string n = t.name ?? "";
                if (n == "MR960_Visual" || n == "MR961_FallVis" || n.StartsWith("Leaves_")) return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the donor's look from a clone while leaving colliders and logic in place.
        /// </summary>
        static void StripVisual(GameObject go)
        {
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || IsOurVisual(r.transform)) continue;
                // Particle renderers take their whole GameObject with them; DestroyImmediate with
                // true is needed because these are prefab objects, not scene instances.
                if (r is ParticleSystemRenderer)
                {
                    // donor particle systems are removed whole
                    try { UnityEngine.Object.DestroyImmediate(r.gameObject, true); } catch (Exception e) { MagiaLog.Site("Teczowe961.StripPs", e); }
                }
                else
                {
                    // Renderers that share an object with a collider are only disabled, so the
                    // collider object survives; others are removed.
                    r.enabled = false;
                    if (r.GetComponent<Collider>() == null) try { UnityEngine.Object.DestroyImmediate(r, true); } catch (Exception e) { MagiaLog.Site("Teczowe961.StripR", e); }
                }
            }
            // Donor LOD groups are removed so none keeps pointing at removed renderers; our own
            // group is added on the visual holder.
            foreach (LODGroup lg in go.GetComponentsInChildren<LODGroup>(true)) { try { UnityEngine.Object.DestroyImmediate(lg, true); } catch (Exception e) { MagiaLog.Site("Teczowe960.StripLod", e); } }
        }

        /// <summary>
        /// Builds two LOD levels under the visual holder from the static meshes, plus fireflies and
        /// glow outside the levels.
        /// </summary>
        static void BuildLod(GameObject vis, bool withLod2, bool fireflies)
        {
            List<LOD> lods = new List<LOD>();
            // LOD0 switches out below 55 percent screen height, LOD1 below 18 percent, after which
            // the group culls the tree.
            Renderer[] lod0 = MakeLodNode(vis, "LOD0", s_wood0 ?? s_wood1, s_leaf0 ?? s_leaf1, s_orb0, true);
            if (lod0 != null) lods.Add(new LOD(0.55f, lod0));
            // Both levels take the near wood and leaf meshes; only the orbs fall back to LOD1 when
            // LOD0 has none.
            Renderer[] lod1 = MakeLodNode(vis, "LOD1", s_wood0 ?? s_wood1, s_leaf0 ?? s_leaf1, s_orb0 ?? s_orb1, true);
            if (lod1 != null) lods.Add(new LOD(0.18f, lod1));
            // no distant level: both levels use the near meshes
            if (!s_tree4127) { s_tree4127 = true; try { MagiaRunicznaPlugin.Log?.LogInfo("Drzewo 4127: daleki poziom wylaczony, te same siatki co z bliska"); } catch (Exception e) { MagiaLog.Site("Drzewo4127", e); } }
            // When neither level produced a renderer no LODGroup is added.
            if (lods.Count > 0)
            {
                LODGroup g = vis.GetComponent<LODGroup>() ?? vis.AddComponent<LODGroup>();
                g.SetLODs(lods.ToArray());
                g.RecalculateBounds();
            }
            // Fireflies and glow are children of the holder, not of any level, so the group does
            // not cull them.
            if (fireflies) AddFireflies(vis);
            AddGlow(vis);
        }

        /// <summary>
        /// Makes one LOD child with wood, leaf buckets and orbs and returns its renderers, or null
        /// when there are none so the caller skips that level.
        /// </summary>
        static Renderer[] MakeLodNode(GameObject parent, string name, Mesh wood, Mesh leaves, Mesh orbs, bool live)
        {
            GameObject node = new GameObject(name);
            node.transform.SetParent(parent.transform, false);
            List<Renderer> rs = new List<Renderer>();

            if (wood != null)
            {
                MeshRenderer mr = ChildMesh(node, "Wood", wood, MagiaTeczoweMat960.Wood(null));
                // The flicker component is added to the wood only when live is set.
                if (live && mr != null && mr.GetComponent<MagiaTeczoweFlicker960>() == null) mr.gameObject.AddComponent<MagiaTeczoweFlicker960>();
                // Logs the wood material name once under a fixed key, across all trees.
                if (mr != null) try { MagiaLog.Once("drzewo.4135.pien", "Drzewo 4135: pien material=" + (mr.sharedMaterial != null ? mr.sharedMaterial.name : "brak"), BepInEx.Logging.LogLevel.Info); } catch (Exception e) { MagiaLog.Site("Drzewo4135", e); }
                if (mr != null) rs.Add(mr);
            }
            if (leaves != null) AttachLeaves(node, leaves, live, rs);
            if (orbs != null)
            {
                MeshRenderer mr = ChildMesh(node, "Extras", orbs, MagiaTeczoweMat960.Orbs());
                rs.Add(mr);
            }
            // Bucket renderers from AttachLeaves are in the list too, so the level controls them.
            return rs.Count > 0 ? rs.ToArray() : null;
        }

        /// <summary>
        /// Creates a child with a mesh filter and renderer sharing the given mesh and material.
        /// </summary>
        static MeshRenderer ChildMesh(GameObject parent, string name, Mesh mesh, Material mat)
        {
            GameObject o = new GameObject(name);
            o.transform.SetParent(parent.transform, false);
            MeshFilter mf = o.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
            MeshRenderer mr = o.AddComponent<MeshRenderer>(); mr.sharedMaterial = mat;
            // Only the exact names Leaves and Extras turn shadows off; bucket names like Leaves_2
            // do not match, so AttachLeaves sets it again itself.
            mr.shadowCastingMode = (name == "Leaves" || name == "Extras")
                ? UnityEngine.Rendering.ShadowCastingMode.Off
                : UnityEngine.Rendering.ShadowCastingMode.On;
            return mr;
        }

        // canopy split into hue buckets by vertex colour so the wind can colour-cycle
        static void AttachLeaves(GameObject parent, Mesh src, bool live, List<Renderer> rs)
        {
            if (src == null) return;
            Material leafMat = MagiaTeczoweMat960.Leaves(null);
            Color32[] cols = src.colors32;
            Vector3[] verts = src.vertices;
            int[] tris = src.triangles;

            // without varied vertex colours the hue comes from the position in the tree's local frame
            bool useCol = cols != null && cols.Length == verts.Length && ColorVar(cols) > 20f;

            List<int>[] buckets = new List<int>[LeafBuckets];
            float[] vAcc = new float[LeafBuckets];
            int[] vN = new int[LeafBuckets];
            for (int i = 0; i < LeafBuckets; i++) buckets[i] = new List<int>();

            // Each whole triangle goes to one bucket, taken from its average colour or its
            // centroid.
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                float h; float val;
                if (useCol)
                {
                    Color32 ca = cols[a], cb = cols[b], cc = cols[c];
                    // Integer average of the byte channels, alpha forced to full, then converted
                    // to hue and value.
                    Color avg = new Color32((byte)((ca.r + cb.r + cc.r) / 3), (byte)((ca.g + cb.g + cc.g) / 3), (byte)((ca.b + cb.b + cc.b) / 3), 255);
                    float sv; Color.RGBToHSV(avg, out h, out sv, out val);
                }
                else
                {
                    Vector3 fc = (verts[a] + verts[b] + verts[c]) / 3f;
                    LeafHueAt(fc, 0f, out h, out val);
                }
                // Hue maps to a bucket: h = 0.3 gives floor(2.4) = bucket 2; Repeat wraps the
                // value and the clamp keeps h = 1 in bucket 7.
                int bi = Mathf.Clamp(Mathf.FloorToInt(Mathf.Repeat(h, 1f) * LeafBuckets), 0, LeafBuckets - 1);
                buckets[bi].Add(a); buckets[bi].Add(b); buckets[bi].Add(c);
                // Brightness is summed per triangle and averaged per bucket further down.
                vAcc[bi] += val; vN[bi]++;
            }

            for (int bi = 0; bi < LeafBuckets; bi++)
            {
                // Buckets that got no triangle produce no mesh or renderer.
                if (buckets[bi].Count < 3) continue;
                Mesh m = new Mesh();
                m.name = (src.name ?? "Leaves") + "_h" + bi;
                // Every bucket mesh carries the full vertex array and only its own triangles.
                m.vertices = verts;
                if (src.normals != null && src.normals.Length == verts.Length) m.normals = src.normals;
                if (src.uv != null && src.uv.Length == verts.Length) m.uv = src.uv;
                m.triangles = buckets[bi].ToArray();
                m.RecalculateBounds();

                // Each bucket gets its own material instance, so its tint can change without
                // touching the others.
                MeshRenderer mr = ChildMesh(parent, "Leaves_" + bi, m, leafMat != null ? new Material(leafMat) : MagiaTeczoweMat960.Leaves(null));
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                MagiaTeczoweLeaves960 sh = mr.gameObject.GetComponent<MagiaTeczoweLeaves960>() ?? mr.gameObject.AddComponent<MagiaTeczoweLeaves960>();
                // Base hue is the bucket centre, e.g. bucket 2 gives 2.5 / 8 = 0.3125; base value
                // is the bucket's mean brightness.
                sh.BaseHue = (bi + 0.5f) / LeafBuckets;
                sh.BaseVal = vN[bi] > 0 ? vAcc[bi] / vN[bi] : 0.7f;
                rs.Add(mr);
            }
        }

        /// <summary>
        /// Mean squared RGB distance from the mean colour, in byte units: half the vertices black
        /// and half (30,0,0) give a mean red of 15 and a result of 225; an empty array gives 0.
        /// </summary>
        static float ColorVar(Color32[] cols)
        {
            if (cols == null || cols.Length == 0) return 0f;
            double sr = 0, sg = 0, sb = 0;
            for (int i = 0; i < cols.Length; i++) { sr += cols[i].r; sg += cols[i].g; sb += cols[i].b; }
            int n = cols.Length;
            double mr = sr / n, mg = sg / n, mb = sb / n;
            double v = 0;
            for (int i = 0; i < cols.Length; i++)
            {
                double dr = cols[i].r - mr, dg = cols[i].g - mg, db = cols[i].b - mb;
                v += dr * dr + dg * dg + db * db;
            }
            return (float)(v / n);
        }

        /// <summary>
        /// Derives a leaf hue and brightness from a point in the tree's local frame, with shift
        /// added to the hue.
        /// </summary>
        internal static void LeafHueAt(Vector3 p, float shift, out float h, out float v)
        {
            // hue from yaw plus height, offset by shift
            float ang = Mathf.Atan2(p.z, p.x) / (2f * Mathf.PI);
            // Angle around the trunk spans half a turn either way, and every 6 m above 5 m moves
            // the hue by 0.11; Repeat wraps the sum into 0..1.
            h = Mathf.Repeat(ang + 0.11f * (p.y - 5f) / 6f + shift, 1f);
            // value grows with radius and height
            float r = Mathf.Sqrt(p.x * p.x + p.z * p.z);
            // Example: point (1, 5, 0) gives 0.48 + 0.085 + 0.007 = 0.572, raised to 0.72 by the
            // clamp.
            v = 0.48f + 0.22f * Mathf.Clamp01(r / 2.6f) + 0.08f * Mathf.Clamp01((p.y - 4.5f) / 5.5f);
            // The unclamped value peaks at 0.78, so the result lies between 0.72 and 0.78.
            v = Mathf.Clamp(v, 0.72f, 0.95f);
        }

        /// <summary>
        /// Null counts as a billboard, as does a mesh of 24 vertices or fewer or one whose name
        /// holds LOD2_A or billboard.
        /// </summary>
        static bool LooksLikeBillboard(Mesh m)
        {
            if (m == null) return true;
            int vc = m.vertexCount; string n = m.name ?? "";
            return vc <= 24 || n.IndexOf("LOD2_A", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("billboard", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Uniform-grid vertex welding, then drop triangles that collapsed to a point.
        static Mesh DecimateMesh(Mesh src, float keep)
        {
            if (src == null) return null;
            try
            {
                Vector3[] vs = src.vertices;
                // Meshes under 16 vertices are returned as the same instance.
                if (vs == null || vs.Length < 16) return src;
                Bounds b = src.bounds;
                float ext = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
                float cell = Mathf.Max(0.08f, ext * 0.035f / Mathf.Max(0.15f, keep));

                Dictionary<long, int> map = new Dictionary<long, int>();
                int[] remap = new int[vs.Length];
                List<Vector3> nv = new List<Vector3>();
                List<Vector3> nn = new List<Vector3>();
                List<Vector2> nu = new List<Vector2>();
                List<Color32> nc = new List<Color32>();
                Vector3[] ns = src.normals;
                Vector2[] us = src.uv;
                Color32[] cs = src.colors32;
                for (int i = 0; i < vs.Length; i++)
                {
                    Vector3 p = vs[i];
                    // Grid coordinates are rounded, multiplied by three large constants in long
                    // arithmetic and XORed into one key; vertices with equal keys merge into the
                    // first one seen, keeping its normal, UV and colour.
                    long k = Mathf.RoundToInt(p.x / cell) * 73856093L ^ Mathf.RoundToInt(p.y / cell) * 19349663L ^ Mathf.RoundToInt(p.z / cell) * 83492791L;
                    int idx;
                    // Missing or mismatched normals, UVs or colours are filled with up, zero and
                    // white.
                    if (!map.TryGetValue(k, out idx)) { idx = nv.Count; map[k] = idx; nv.Add(p); nn.Add(ns != null && ns.Length == vs.Length ? ns[i] : Vector3.up); nu.Add(us != null && us.Length == vs.Length ? us[i] : Vector2.zero); nc.Add(cs != null && cs.Length == vs.Length ? cs[i] : new Color32(255, 255, 255, 255)); }
                    remap[i] = idx;
                }
                int[] tris = src.triangles;
                List<int> nt = new List<int>();
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    int a = remap[tris[t]], c = remap[tris[t + 1]], d = remap[tris[t + 2]];
                    // Triangles whose corners merged into the same vertex are dropped.
                    if (a == c || c == d || a == d) continue;
                    nt.Add(a); nt.Add(c); nt.Add(d);
                }
                // If welding left no triangle the source mesh is kept.
                if (nt.Count < 3) return src;
                Mesh m = new Mesh();
                m.name = (src.name ?? "mesh") + "_lod2";
                // Above 65000 vertices the mesh switches to 32-bit indices, since 16-bit indices
                // stop at 65535.
                if (nv.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                m.SetVertices(nv);
                m.SetNormals(nn);
                m.SetUVs(0, nu);
                m.SetColors(nc);
                m.SetTriangles(nt, 0);
                m.RecalculateBounds();
                m.RecalculateTangents();
                return m;
            }
            catch (Exception e) { MagiaLog.Site("Teczowe961.Decimate", e); return src; }
        }

        /// <summary>
        /// Points the tree's felling at our own log and stub prefabs, a fixed trunk and the leaf
        /// burst effect.
        /// </summary>
        static void WireFall(GameObject go, float scale, int woodDrop, string treeName)
        {
            try
            {
                TreeBase tb = go.GetComponent<TreeBase>();
                if (tb == null) return;

                // log and stub are repainted copies of the donor's prefabs
                if (tb.m_logPrefab != null)
                {
                    // The log name is the tree name plus a suffix; the new prefab is registered
                    // and replaces the donor reference.
                    GameObject log = PaintFallPrefab((treeName ?? "MagiaRuniczna_Teczowe_") + "_Kloda", tb.m_logPrefab, false, scale, woodDrop);
                    if (log != null) { PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(log, true)); tb.m_logPrefab = log; }
                }
                if (tb.m_stubPrefab != null)
                {
                    // Stubs drop a quarter of the tree's wood, at least one: 12 gives 3, 4 gives
                    // 1.
                    GameObject stub = PaintFallPrefab((treeName ?? "MagiaRuniczna_Teczowe_") + "_Pniak", tb.m_stubPrefab, true, scale, Math.Max(1, woodDrop / 4));
                    if (stub != null) { PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(stub, true)); tb.m_stubPrefab = stub; }
                }
                // the trunk must be a child of this root
                if (tb.m_trunk == null || !tb.m_trunk.transform.IsChildOf(go.transform))
                {
                    Transform vis = go.transform.Find("MR960_Visual");
                    if (vis != null) tb.m_trunk = vis.gameObject;
                }

                // Donor destroy effects are cleared first, so without a leaf burst the tree falls
                // with no effect.
                ClearEffects(tb.m_destroyedEffect);
                if (s_leafBurst == null)
                {
                    s_leafBurst = MakeLeafBurst();
                    if (s_leafBurst != null) PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(s_leafBurst, false));
                }
                // The leaf burst becomes the only destroy effect.
                if (s_leafBurst != null)
                    tb.m_destroyedEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = s_leafBurst, m_enabled = true } };
                // No effect is spawned on damage.
                tb.m_spawnOnDamage = null;
            }
            catch (Exception e) { MagiaLog.Site("Teczowe961.WireFall", e); }
        }

        // copy of a vanilla log or stub with our own visual, collider and loot
        static GameObject PaintFallPrefab(string name, GameObject donor, bool stub, float scale, int woodDrop)
        {
            if (donor == null) return null;
            GameObject go = null;
            // The (Clone) suffix is removed so the clone is looked up by the donor's prefab name.
            try { go = PrefabManager.Instance.CreateClonedPrefab(name, donor.name.Replace("(Clone)", "").Trim()); }
            catch (Exception e) { MagiaLog.Site("Teczowe961.CloneFall", e); }
            if (go == null)
            {
                // Fallback when cloning fails or throws: a plain instance with its ZNetView
                // removed.
                go = UnityEngine.Object.Instantiate(donor);
                go.name = name;
                ZNetView nv = go.GetComponent<ZNetView>();
                if (nv != null) { try { UnityEngine.Object.DestroyImmediate(nv, true); } catch (Exception e) { MagiaLog.Site("Teczowe961.StripNv", e); } }
            }
            go.name = name;

            // Defaults used for stubs, and for logs when measurement finds no mesh.
            float len = 2.5f, thick = 0.45f;
            int axis = 2;
            // Measured on the donor before stripping; it also sets s_measuredCenter, read just
            // below.
            if (!stub) MeasureLog(donor, out len, out thick, out axis);

            StripVisual(go);
            GameObject vis = new GameObject("MR961_FallVis");
            vis.transform.SetParent(go.transform, false);
            // Stubs prefer the LOD1 wood, logs the LOD0 wood.
            Mesh wood = stub ? (s_wood1 ?? s_wood0) : (s_wood0 ?? s_wood1);
            if (wood != null)
            {
                Mesh stubMesh = null;
                if (stub)
                {
                    // The stub keeps tree triangles whose centroid is at or below 1.15 in mesh
                    // units, shown at a third of the tree scale: 0.333 for the mature tree.
                    stubMesh = SliceStub(wood, 1.15f);
                    vis.transform.localScale = Vector3.one * (scale / 3f);
                }
                else
                {
                    // Radius is half the measured thickness, at least 0.15: the default 0.45 gives
                    // 0.225 m.
                    float radius = Mathf.Max(0.15f, thick * 0.5f);
                    Mesh logMesh = JotunLogMesh(len, radius, axis, s_measuredCenter);
                    vis.transform.localScale = Vector3.one;
                    Material bark = MagiaTeczoweMat960.Wood(null);
                    MeshRenderer mr = ChildMesh(vis, "Log", logMesh, bark);
                    // Two materials for the two submeshes of the log mesh: bark first, then the
                    // end caps.
                    mr.sharedMaterials = new[] { bark, LogEndMat(bark) };
                    if (mr.GetComponent<MagiaTeczoweFlicker960>() == null) mr.gameObject.AddComponent<MagiaTeczoweFlicker960>();
                    int removed = 0;
                    // Every solid donor collider is removed; triggers stay.
                    foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
                    {
                        if (c == null || c.isTrigger) continue;
                        UnityEngine.Object.DestroyImmediate(c, true);
                        removed++;
                    }
                    CapsuleCollider cc = go.AddComponent<CapsuleCollider>();
                    cc.direction = axis;
                    cc.radius = radius;
                    // Capsule length is at least the diameter so it never falls below a sphere.
                    cc.height = Mathf.Max(len, radius * 2f);
                    cc.center = s_measuredCenter;
                    MagiaRunicznaPlugin.Log?.LogInfo("Jotunowe drewno: kłoda: własny model Jotuna " + len.ToString("0.00") + " × ⌀" + (radius * 2f).ToString("0.00") + " m, oś " + axis + ", zderzaczy dawcy usunięto " + removed);
                }
                if (stubMesh != null)
                {
                    MeshRenderer mr = ChildMesh(vis, "Stub", stubMesh, MagiaTeczoweMat960.Wood(null));
                    StubColliderOnPrefab(go, vis.transform, stubMesh);
                    if (mr.GetComponent<MagiaTeczoweFlicker960>() == null) mr.gameObject.AddComponent<MagiaTeczoweFlicker960>();
                }
            }
            // Keeps the donor's remaining renderers off in spawned instances.
            if (go.GetComponent<MagiaTeczoweHideVanilla961>() == null) go.AddComponent<MagiaTeczoweHideVanilla961>();
            // Clears every EffectList field on every component of the clone.
            ClearEffectFields(go);
            SetToolTier(go, 4);
            try
            {
                TreeLog tl = go.GetComponent<TreeLog>();
                // Without a sub-log prefab, breaking this log does not spawn further donor logs.
                if (tl != null) tl.m_subLogPrefab = null;
                DropTable logDrops = tl != null ? tl.m_dropWhenDestroyed : null;
                DropOnDestroyed dod = go.GetComponent<DropOnDestroyed>();
                StripSeeds(logDrops);
                if (dod != null) StripSeeds(dod.m_dropWhenDestroyed);
            }
            catch (Exception e) { MagiaLog.Site("Teczowe961.SubLog", e); }
            // Chop values for the piece; the log axis is recorded only for logs.
            MagiaTeczoweChop960 ch = go.GetComponent<MagiaTeczoweChop960>() ?? go.AddComponent<MagiaTeczoweChop960>();
            ch.WoodDrop = woodDrop;
            ch.Mature = false;
            if (!stub) ch.LenAxis = axis;
            return go;
        }

        // replaces the donor's solid colliders with one upright capsule around the used stub geometry
        static void StubColliderOnPrefab(GameObject go, Transform vis, Mesh mesh)
        {
            try
            {
                int removed = 0;
                foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
                {
                    if (c == null || c.isTrigger) continue;
                    UnityEngine.Object.DestroyImmediate(c, true);
                    removed++;
                }
                // UsedBounds matters here because the sliced stub keeps the whole tree's vertex
                // array.
                Bounds b = UsedBounds(mesh);
                Vector3 ls = vis.localScale;
                Vector3 size = Vector3.Scale(b.size, ls);
                Vector3 center = vis.localPosition + Vector3.Scale(b.center, ls);
                float radius = MagiaTeczoweKlodaRules.StubRadius(size.x, size.z);
                CapsuleCollider cc = go.AddComponent<CapsuleCollider>();
                cc.direction = 1;
                cc.radius = radius;
                // Upright capsule (direction 1 is Y), at least as tall as its diameter.
                cc.height = Mathf.Max(size.y, radius * 2f);
                cc.center = center;
                MagiaRunicznaPlugin.Log?.LogInfo("Jotunowe drewno: pniak: usunięto zderzaczy " + removed + ", nowy promień " + radius.ToString("0.00") + " m, wysokość " + cc.height.ToString("0.00") + " m");
            }
            catch (Exception e) { MagiaLog.Site("Teczowe962.StubCollider", e); }
        }

        // no seeds, cones or acorns from our logs and stubs
        static void StripSeeds(DropTable dt)
        {
            if (dt == null || dt.m_drops == null) return;
            int before = dt.m_drops.Count;
            dt.m_drops.RemoveAll(d => d.m_item == null
                || d.m_item.name.IndexOf("Seed", StringComparison.OrdinalIgnoreCase) >= 0
                || d.m_item.name.IndexOf("Cone", StringComparison.OrdinalIgnoreCase) >= 0
                || d.m_item.name.IndexOf("Acorn", StringComparison.OrdinalIgnoreCase) >= 0);
            if (dt.m_drops.Count != before)
                MagiaRunicznaPlugin.Log?.LogInfo("Jotunowe drewno: usunięto nasiona z łupu kłody/pniaka: " + (before - dt.m_drops.Count));
        }

        // procedural log: 16 sides, 8 tapered and slightly wobbly segments, capped ends in submesh 1
        internal static Mesh JotunLogMesh(float length, float radius, int axis, Vector3 center)
        {
            const int Sides = 16;
            const int Rings = 8;
            List<Vector3> verts = new List<Vector3>();
            List<Vector3> norms = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> bark = new List<int>();
            List<int> ends = new List<int>();

            // Maps a position along the axis plus two cross coordinates onto the chosen axis (0 =
            // X, 1 = Y, 2 = Z) and offsets it by the measured centre.
            Vector3 Place(float along, float u, float w)
            {
                Vector3 p = axis == 0 ? new Vector3(along, u, w) : (axis == 1 ? new Vector3(u, along, w) : new Vector3(u, w, along));
                return p + center;
            }
            Vector3 Dir(float u, float w)
            {
                if (axis == 0) return new Vector3(0f, u, w);
                if (axis == 1) return new Vector3(u, 0f, w);
                return new Vector3(u, w, 0f);
            }
            // Radius varies up to 12 percent with angle and ring and narrows linearly to 90
            // percent at the last ring.
            float RadiusAt(int side, int ring)
            {
                float az = side * Mathf.PI * 2f / Sides;
                float wobble = 0.07f * Mathf.Sin(az * 3f + ring * 0.9f) + 0.05f * Mathf.Sin(az * 5f + 1.7f + ring * 0.4f);
                float taper = 1f - 0.1f * (ring / (float)Rings);
                return radius * taper * (1f + wobble);
            }
            // Flips any triangle whose face normal points against the sum of its vertex normals.
            void Orient(List<int> tl)
            {
                for (int i = 0; i < tl.Count; i += 3)
                {
                    Vector3 p0 = verts[tl[i]], p1 = verts[tl[i + 1]], p2 = verts[tl[i + 2]];
                    Vector3 face = Vector3.Cross(p1 - p0, p2 - p0);
                    Vector3 want = norms[tl[i]] + norms[tl[i + 1]] + norms[tl[i + 2]];
                    if (Vector3.Dot(face, want) < 0f) { int tmp = tl[i + 1]; tl[i + 1] = tl[i + 2]; tl[i + 2] = tmp; }
                }
            }
            // Appends a reversed copy of every triangle so both sides render; only the original
            // count is walked.
            void Both(List<int> tl)
            {
                int count = tl.Count;
                for (int i = 0; i < count; i += 3) { tl.Add(tl[i]); tl.Add(tl[i + 2]); tl.Add(tl[i + 1]); }
            }

            float half = length * 0.5f;
            float circ = 2f * Mathf.PI * radius;
            for (int ring = 0; ring <= Rings; ring++)
            {
                float along = -half + length * (ring / (float)Rings);
                for (int side = 0; side <= Sides; side++)
                {
                    float ang = side * Mathf.PI * 2f / Sides;
                    // The seam column repeats side 0's radius through the modulo, so the
                    // duplicated vertex lines up for UV wrapping.
                    float r = RadiusAt(side % Sides, ring);
                    verts.Add(Place(along, Mathf.Cos(ang) * r, Mathf.Sin(ang) * r));
                    norms.Add(Dir(Mathf.Cos(ang), Mathf.Sin(ang)));
                    // U tiles about every 1.2 m around: radius 0.225 gives a circumference of
                    // 1.414 m and U up to 1.18, never below 1; V is the position along the axis
                    // over 1.2.
                    uvs.Add(new Vector2(side / (float)Sides * Mathf.Max(1f, circ / 1.2f), along / 1.2f));
                }
            }
            int stride = Sides + 1;
            for (int ring = 0; ring < Rings; ring++)
            {
                for (int side = 0; side < Sides; side++)
                {
                    int i0 = ring * stride + side, i1 = i0 + 1, i2 = i0 + stride, i3 = i2 + 1;
                    bark.Add(i0); bark.Add(i2); bark.Add(i1);
                    bark.Add(i1); bark.Add(i2); bark.Add(i3);
                }
            }
            for (int end = 0; end < 2; end++)
            {
                // Cap rims use the end ring's radius so they meet the bark edge.
                int ring = end == 0 ? 0 : Rings;
                float along = end == 0 ? -half : half;
                float sign = end == 0 ? -1f : 1f;
                Vector3 normal = axis == 0 ? new Vector3(sign, 0f, 0f) : (axis == 1 ? new Vector3(0f, sign, 0f) : new Vector3(0f, 0f, sign));
                int hub = verts.Count;
                verts.Add(Place(along, 0f, 0f)); norms.Add(normal); uvs.Add(new Vector2(0.5f, 0.5f));
                for (int side = 0; side <= Sides; side++)
                {
                    float ang = side * Mathf.PI * 2f / Sides;
                    float r = RadiusAt(side % Sides, ring);
                    verts.Add(Place(along, Mathf.Cos(ang) * r, Mathf.Sin(ang) * r));
                    norms.Add(normal);
                    uvs.Add(new Vector2(0.5f + 0.5f * Mathf.Cos(ang), 0.5f + 0.5f * Mathf.Sin(ang)));
                }
                for (int side = 0; side < Sides; side++)
                {
                    int a = hub + 1 + side, b = a + 1;
                    // The two caps start with opposite winding; Orient then evens out any triangle
                    // left facing the wrong way.
                    if (end == 0) { ends.Add(hub); ends.Add(a); ends.Add(b); }
                    else { ends.Add(hub); ends.Add(b); ends.Add(a); }
                }
            }
            Orient(bark);
            Orient(ends);
            Both(bark);
            Both(ends);

            Mesh m = new Mesh();
            m.name = "MR975_KlodaJotuna";
            m.SetVertices(verts);
            m.SetNormals(norms);
            m.SetUVs(0, uvs);
            m.subMeshCount = 2;
            m.SetTriangles(bark, 0);
            m.SetTriangles(ends, 1);
            m.RecalculateBounds();
            m.RecalculateTangents();
            return m;
        }

        // end-grain material for the log caps, opaque and cached
        static Material LogEndMat(Material bark)
        {
            if (s_logEnd != null) return s_logEnd;
            try
            {
                s_logEnd = new Material(bark) { name = "MR975_KlodaCzolo" };
                Texture2D tex = MagiaPillar.LoadTexture("MagiaRuniczna.Palisada971.jotun_endgrain.png", false, true, true);
                if (tex != null)
                {
                    try
                    {
                        Color32[] px = tex.GetPixels32();
                        // Every pixel is made fully opaque and the texture is applied with mipmaps
                        // while staying readable.
                        for (int i = 0; i < px.Length; i++) px[i].a = 255;
                        tex.SetPixels32(px);
                        tex.Apply(true, false);
                    }
                    catch (Exception e) { MagiaLog.Site("Teczowe981.LogEndAlpha", e); }
                    tex.wrapMode = TextureWrapMode.Clamp;
                    s_logEnd.mainTexture = tex;
                    // The texture is set under every common main texture name the shader has.
                    foreach (string prop in new[] { "_MainTex", "_BaseMap", "_Albedo", "_Diffuse" })
                        if (s_logEnd.HasProperty(prop)) s_logEnd.SetTexture(prop, tex);
                }
                // Alpha testing is turned off so the opaque caps are not cut.
                if (s_logEnd.HasProperty("_Cutoff")) s_logEnd.SetFloat("_Cutoff", 0f);
                if (s_logEnd.HasProperty("_AlphaCutoff")) s_logEnd.SetFloat("_AlphaCutoff", 0f);
                s_logEnd.DisableKeyword("_ALPHATEST_ON");
            }
            catch (Exception e) { MagiaLog.Site("Teczowe975.LogEnd", e); s_logEnd = bark; }
            return s_logEnd;
        }

        // length, thickness and long axis of the donor log, from its mesh bounds in root space
        static void MeasureLog(GameObject donor, out float length, out float thick, out int axis)
        {
            length = 2.5f;
            thick = 0.45f;
            axis = 2;
            if (donor == null) return;
            try
            {
                bool any = false;
                Vector3 min = Vector3.zero, max = Vector3.zero;
                foreach (MeshFilter mf in donor.GetComponentsInChildren<MeshFilter>(true))
                {
                    Mesh m = mf != null ? mf.sharedMesh : null;
                    if (m == null) continue;
                    Bounds b = m.bounds;
                    Matrix4x4 toRoot = donor.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                        Vector3 p = toRoot.MultiplyPoint3x4(corner);
                        if (!any) { min = max = p; any = true; }
                        else { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
                    }
                }
                // No mesh found leaves the defaults and the earlier measured centre.
                if (!any) return;
                s_measuredCenter = (min + max) * 0.5f;
                Vector3 size = max - min;
                axis = MagiaTeczoweKloda991Rules.LongAxis(size.x, size.y, size.z);
                length = axis == 0 ? size.x : (axis == 1 ? size.y : size.z);
                // The two cross extents: a 0.6 × 0.5 × 4 box along Z gives length 4 and thickness
                // 0.6.
                float w1 = axis == 0 ? size.y : size.x;
                float w2 = axis == 2 ? size.y : size.z;
                thick = w1 > w2 ? w1 : w2;
            }
            catch (Exception e) { MagiaLog.Site("Teczowe991.MeasureLog", e); }
        }

        // rebuilds a log from the trunk part of a mesh, fitted to the donor's size
        static UnityEngine.Mesh TrunkLog(UnityEngine.Mesh src, float donorLen, float donorThick, int axis)
        {
            if (src == null) return null;
            try
            {
                Vector3[] v = src.vertices;
                int[] t = src.triangles;
                int[] map = new int[v.Length]; for (int i = 0; i < map.Length; i++) map[i] = -1;
                List<Vector3> nv = new List<Vector3>();
                List<int> nt = new List<int>();
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    int a = t[i], b = t[i + 1], c = t[i + 2];
                    if (!MagiaTeczoweKloda991Rules.InTrunk(v[a].x, v[a].y, v[a].z)) continue;
                    if (!MagiaTeczoweKloda991Rules.InTrunk(v[b].x, v[b].y, v[b].z)) continue;
                    if (!MagiaTeczoweKloda991Rules.InTrunk(v[c].x, v[c].y, v[c].z)) continue;
                    int[] idx = { a, b, c };
                    for (int k = 0; k < 3; k++)
                    {
                        int ix = idx[k];
                        if (map[ix] < 0) { map[ix] = nv.Count; nv.Add(v[ix]); }
                        nt.Add(map[ix]);
                    }
                }
                // Under 12 indices, four triangles, the source mesh is returned.
                if (nt.Count < 12) return src; // empty or degenerate: keep the vanilla trunk
                float ymin = float.MaxValue, ymax = float.MinValue;
                float xmin = float.MaxValue, xmax = float.MinValue;
                float zmin = float.MaxValue, zmax = float.MinValue;
                for (int i = 0; i < nv.Count; i++)
                {
                    Vector3 p = nv[i];
                    if (p.y < ymin) ymin = p.y; if (p.y > ymax) ymax = p.y;
                    if (p.x < xmin) xmin = p.x; if (p.x > xmax) xmax = p.x;
                    if (p.z < zmin) zmin = p.z; if (p.z > zmax) zmax = p.z;
                }
                float vlen = ymax - ymin;
                float vthick = (xmax - xmin > zmax - zmin) ? (xmax - xmin) : (zmax - zmin);
                float slen, sthk;
                MagiaTeczoweKloda991Rules.Fit(vlen, vthick, donorLen, donorThick, out slen, out sthk);
                // Cross coordinates are centred on the trunk's box centre before scaling; the
                // length counts up from its lowest Y.
                float cx = (xmin + xmax) * 0.5f, cz = (zmin + zmax) * 0.5f;
                Vector3[] out_ = new Vector3[nv.Count];
                float minAlong = float.MaxValue;
                for (int i = 0; i < nv.Count; i++)
                {
                    UnityEngine.Vector3 q = nv[i];
                    float a2 = (q.x - cx) * sthk, c2 = (q.z - cz) * sthk, l2 = (q.y - ymin) * slen;
                    UnityEngine.Vector3 o = axis == 0 ? new UnityEngine.Vector3(l2, c2, a2)
                        : (axis == 1 ? new UnityEngine.Vector3(a2, l2, c2) : new UnityEngine.Vector3(a2, c2, l2));
                    out_[i] = o;
                    if (o.y < minAlong) minAlong = o.y;
                }
                // Every vertex is shifted down by the lowest output Y, so the mesh bottom sits at
                // Y 0.
                for (int i = 0; i < out_.Length; i++) { UnityEngine.Vector3 q = out_[i]; q.y -= minAlong; out_[i] = q; }
                UnityEngine.Mesh nm = new UnityEngine.Mesh();
                nm.name = (src.name ?? "pien") + "_kloda991";
                nm.vertices = out_; nm.triangles = nt.ToArray();
                nm.RecalculateNormals(); nm.RecalculateBounds();
                return nm;
            }
            catch (Exception e) { MagiaLog.Site("Teczowe991.TrunkLog", e); return src; }
        }

        // bounds of the vertices actually referenced by triangles
        internal static Bounds UsedBounds(Mesh m)
        {
            if (m == null) return default(Bounds);
            try
            {
                Vector3[] v = m.vertices;
                int[] t = m.triangles;
                if (t == null || t.Length < 3) return m.bounds;
                Vector3 min = v[t[0]], max = v[t[0]];
                for (int i = 1; i < t.Length; i++)
                {
                    Vector3 p = v[t[i]];
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
                Bounds b = new Bounds();
                b.SetMinMax(min, max);
                return b;
            }
            catch (Exception e) { MagiaLog.Site("Teczowe970.UsedBounds", e); return m.bounds; }
        }

        /// <summary>
        /// Keeps triangles with centroid Y at or below maxY, over the full vertex array, so bounds
        /// still span the whole source; it returns the source when none is kept.
        /// </summary>
        static Mesh SliceStub(Mesh src, float maxY)
        {
            if (src == null) return null;
            try
            {
                Vector3[] v = src.vertices;
                int[] t = src.triangles;
                List<int> keep = new List<int>();
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    float y = (v[t[i]].y + v[t[i + 1]].y + v[t[i + 2]].y) / 3f;
                    if (y > maxY) continue;
                    keep.Add(t[i]); keep.Add(t[i + 1]); keep.Add(t[i + 2]);
                }
                if (keep.Count < 3) return src;
                Mesh m = new Mesh();
                m.name = (src.name ?? "wood") + "_stub";
                m.vertices = v;
                if (src.normals != null && src.normals.Length == v.Length) m.normals = src.normals;
                if (src.uv != null && src.uv.Length == v.Length) m.uv = src.uv;
                m.triangles = keep.ToArray();
                m.RecalculateBounds();
                return m;
            }
            catch (Exception e) { MagiaLog.Site("Teczowe961.SliceStub", e); return src; }
        }

        /// <summary>
        /// One-shot burst of 32 particles lasting 1.4 s, tinted red to green to blue to violet and
        /// fading out; null without graphics.
        /// </summary>
        static GameObject MakeLeafBurst()
        {
            if (MagiaTeczoweMat960.NoGfx()) return null;
            GameObject go = new GameObject("MagiaRuniczna_Teczowe_LiscieEfekt");
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule m = ps.main;
            m.loop = false; m.duration = 1.6f; m.startLifetime = 1.4f; m.startSpeed = 1.8f;
            m.startSize = 0.28f; m.maxParticles = 48; m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.playOnAwake = true;
            m.gravityModifier = 0.35f;
            ParticleSystem.ColorOverLifetimeModule c = ps.colorOverLifetime; c.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(new Color(1f, 0.2f, 0.15f), 0f), new GradientColorKey(new Color(0.15f, 1f, 0.3f), 0.35f),
                new GradientColorKey(new Color(0.2f, 0.3f, 1f), 0.7f), new GradientColorKey(new Color(0.7f, 0.2f, 1f), 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.85f, 0.6f), new GradientAlphaKey(0f, 1f) });
            c.color = g;
            ParticleSystem.EmissionModule e = ps.emission; e.rateOverTime = 0f;
            e.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)32) });
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Hemisphere; sh.radius = 1.4f;
            ParticleSystemRenderer pr = go.GetComponent<ParticleSystemRenderer>();
            if (pr != null) { pr.sharedMaterial = MagiaTeczoweMat960.Leaves(null); pr.renderMode = ParticleSystemRenderMode.Billboard; }
            return go;
        }

        /// <summary>
        /// Replaces the list's effects with an empty array instead of null.
        /// </summary>
        static void ClearEffects(EffectList list) { if (list == null) return; try { list.m_effectPrefabs = Array.Empty<EffectList.EffectData>(); } catch (Exception e) { MagiaLog.Site("Teczowe961.ClearFx", e); } }

        /// <summary>
        /// Clears every EffectList field found by reflection on each component; private fields
        /// declared in base classes are not returned by this GetFields call.
        /// </summary>
        static void ClearEffectFields(GameObject go)
        {
            if (go == null) return;
            try
            {
                foreach (Component c in go.GetComponentsInChildren<Component>(true))
                {
                    if (c == null) continue;
                    System.Reflection.FieldInfo[] fs = c.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    for (int i = 0; i < fs.Length; i++)
                        if (fs[i].FieldType == typeof(EffectList)) ClearEffects(fs[i].GetValue(c) as EffectList);
                }
            }
            catch (Exception e) { MagiaLog.Site("Teczowe961.ClearFxFields", e); }
        }

        // an instance spawned before WireFall shipped carries the donor's effects on its live components
        static void RepairFall(GameObject go)
        {
            if (go == null) return;
            try
            {
                TreeBase tb = go.GetComponent<TreeBase>();
                if (tb != null)
                {
                    ClearEffects(tb.m_destroyedEffect);
                    // The leaf burst is only set when it was already built by WireFall in this
                    // session.
                    if (s_leafBurst != null && tb.m_destroyedEffect != null)
                        tb.m_destroyedEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = s_leafBurst, m_enabled = true } };
                    tb.m_spawnOnDamage = null;
                    string logName = tb.m_logPrefab != null ? tb.m_logPrefab.name : "brak";
                    MagiaRunicznaPlugin.Log?.LogInfo("Jotunowe drewno: instancja kłoda=" + logName + ", pniak=" + (tb.m_stubPrefab != null ? tb.m_stubPrefab.name : "brak"));
                }
                ClearEffectFields(go);
                if (go.GetComponent<MagiaTeczoweHideVanilla961>() == null) go.AddComponent<MagiaTeczoweHideVanilla961>();
            }
            catch (Exception e) { MagiaLog.Site("Teczowe961.RepairFall", e); }
        }

        /// <summary>
        /// Adds a capsule only when no enabled collider exists: scale 0.42 gives centre 2.31 m,
        /// height 4.62 m and radius 0.189 m.
        /// </summary>
        static void AddCollider(GameObject go, float scale)
        {
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
                if (c != null && c.enabled) return; // donor already has one
            CapsuleCollider cc = go.AddComponent<CapsuleCollider>();
            cc.center = new Vector3(0f, 5.5f * scale, 0f);
            cc.height = 11.0f * scale;
            cc.radius = 0.45f * Mathf.Max(0.4f, scale);
        }

        /// <summary>
        /// Finds a public field named m_minToolTier on each component by reflection and sets it
        /// when it is int or short.
        /// </summary>
        static void SetToolTier(GameObject go, int tier)
        {
            if (go == null) return;
            try
            {
                foreach (Component c in go.GetComponentsInChildren<Component>(true))
                {
                    if (c == null) continue;
                    System.Reflection.FieldInfo f = c.GetType().GetField("m_minToolTier");
                    if (f == null) continue;
                    if (f.FieldType == typeof(int)) f.SetValue(c, tier);
                    else if (f.FieldType == typeof(short)) f.SetValue(c, (short)tier);
                }
            }
            catch (Exception e) { MagiaLog.Site("Teczowe960.ToolTier", e); }
        }

        /// <summary>
        /// Sets the chop values and adds a Destructible (80 health mature, 30 young) only when
        /// neither TreeBase nor Destructible is present.
        /// </summary>
        static void AddDrops(GameObject go, int wood, bool mature)
        {
            try
            {
                TreeBase tb = go.GetComponent<TreeBase>();
                Destructible d = go.GetComponent<Destructible>();
                MagiaTeczoweChop960 ch = go.GetComponent<MagiaTeczoweChop960>() ?? go.AddComponent<MagiaTeczoweChop960>();
                ch.WoodDrop = wood;
                ch.Mature = mature;
                if (tb == null && d == null) go.AddComponent<Destructible>().m_health = mature ? 80f : 30f;
            }
            catch (Exception e) { MagiaLog.Site("Teczowe960.Drops", e); }
        }

        /// <summary>
        /// Fireflies at 6 per second living 3.2 s keep about 19 alive, under the cap of 28.
        /// </summary>
        static void AddFireflies(GameObject vis)
        {
            if (MagiaTeczoweMat960.NoGfx()) return;
            GameObject go = new GameObject("MR960_Fireflies");
            go.transform.SetParent(vis.transform, false);
            go.transform.localPosition = new Vector3(0f, 7.2f, 0f);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule m = ps.main;
            m.startLifetime = 3.2f; m.startSpeed = 0.15f; m.startSize = 0.045f;
            m.startColor = new Color(1f, 0.92f, 0.55f, 0.85f);
            m.maxParticles = 28; m.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.EmissionModule em = ps.emission; em.rateOverTime = 6f;
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = 2.1f;
            ParticleSystem.VelocityOverLifetimeModule v = ps.velocityOverLifetime;
            v.enabled = true; v.orbitalY = 0.15f;
            ParticleSystem.ColorOverLifetimeModule cl = ps.colorOverLifetime; cl.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(new Color(1f, 0.9f, 0.5f), 0f), new GradientColorKey(new Color(0.6f, 1f, 0.8f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.8f, 0.2f), new GradientAlphaKey(0f, 1f) });
            cl.color = g;
            ParticleSystemRenderer pr = go.GetComponent<ParticleSystemRenderer>();
            if (pr != null) { pr.sharedMaterial = MagiaTeczoweMat960.Orbs(); pr.renderMode = ParticleSystemRenderMode.Billboard; }
        }

        // low, cool point light around the canopy, without shadows
        static void AddGlow(GameObject vis)
        {
            if (MagiaTeczoweMat960.NoGfx()) return;
            GameObject go = new GameObject("MR960_Glow");
            go.transform.SetParent(vis.transform, false);
            go.transform.localPosition = new Vector3(0f, 6.5f, 0f);
            Light lt = go.AddComponent<Light>();
            lt.type = LightType.Point;
            lt.range = 16.0f;
            lt.intensity = 0.07f;
            lt.color = new Color(0.70f, 0.85f, 1.00f);
            lt.shadows = LightShadows.None;
            go.AddComponent<MagiaTeczoweGlow960>();
        }

        // the sapling item is the piece's only cost, returned on removal
        static void SetSaplingCost996(Piece piece)
        {
            if (piece == null) return;
            try
            {
                GameObject it = PrefabManager.Instance.GetPrefab("MagiaRuniczna_SadzonkaTeczowa");
                ItemDrop need = it != null ? it.GetComponent<ItemDrop>() : null;
                if (need == null) return;
                piece.m_resources = new[] { new Piece.Requirement { m_resItem = need, m_amount = 1, m_amountPerLevel = 0, m_recover = true } };
            }
            catch (Exception e) { MagiaLog.Site("Tecz996.Koszt", e); }
        }

        /// <summary>
        /// Points the sapling's Plant at the grown prefab with a 1800 to 2160 s grow time, fixed
        /// scale, every biome and no cultivated ground, then adds its own timed grow step from
        /// stage 0.
        /// </summary>
        static void WirePlant(GameObject kiel, GameObject grown)
        {
            try
            {
                Plant pl = kiel.GetComponent<Plant>();
                if (pl != null && grown != null)
                {
                    pl.m_grownPrefabs = new[] { grown };
                    // 30 to 36 min per stage
                    pl.m_growTime = 1800f; pl.m_growTimeMax = 2160f;
                    pl.m_minScale = 1f; pl.m_maxScale = 1f;
                    pl.m_name = "$item_mr960_sadzonka_teczowa";
                    pl.m_biome = AllBiomes988();
                    pl.m_needCultivatedGround = false;
                }
                // The grow component is added even when there is no Plant, falling back to the
                // young prefab name.
                MagiaTeczoweGrow960 gw = kiel.GetComponent<MagiaTeczoweGrow960>() ?? kiel.AddComponent<MagiaTeczoweGrow960>();
                gw.NextPrefab = grown != null ? grown.name : "MagiaRuniczna_TeczoweDrzewoMlode";
                gw.Sec = 1800f;
                gw.FromStage = 0;
            }
            catch (Exception e) { MagiaLog.Site("Teczowe960.Plant", e); }
        }

        // adds the vegetation row to an already loaded zone system unless it is there
        static void EnsureVegInZone(Jotunn.Entities.CustomVegetation custom)
        {
            try
            {
                ZoneSystem zs = ZoneSystem.instance;
                if (zs == null || zs.m_vegetation == null || custom == null || custom.Vegetation == null) return;
                string pn = custom.Prefab != null ? custom.Prefab.name : custom.Name;
                for (int i = 0; i < zs.m_vegetation.Count; i++)
                {
                    ZoneSystem.ZoneVegetation zv = zs.m_vegetation[i];
                    if (zv == null || zv.m_prefab == null) continue;
                    if (zv.m_prefab == custom.Prefab || zv.m_prefab.name == pn) return;
                }
                zs.m_vegetation.Add(custom.Vegetation);
                MagiaRunicznaPlugin.Log?.LogInfo("Jotunowe drewno: vegetation dopisana do strefy (świat już wczytany) " + pn);
            }
            catch (Exception e) { MagiaLog.Site("Teczowe960.VegEnsure", e); }
        }

        /// <summary>
        /// Places the mature tree as single wild trees in every biome and area from 1 to 1000 m
        /// altitude at scale 1, with block check and forced placement.
        /// </summary>
        static void AddVeg(GameObject mature)
        {
            try
            {
                VegetationConfig vc = new VegetationConfig();
                vc.Biome = AllBiomes988();
                vc.BiomeArea = Heightmap.BiomeArea.Everything;
                vc.Min = 0.000f; vc.Max = 0.04f;
                vc.GroupSizeMin = 1; vc.GroupSizeMax = 1; vc.GroupRadius = 0f;
                vc.BlockCheck = true; vc.ForcePlacement = true;
                try { vc.MinAltitude = 1.0f; vc.MaxAltitude = 1000f; } catch (Exception e) { MagiaLog.Site("Teczowe960.VegAlt", e); }
                try { vc.ScaleMin = 1.0f; vc.ScaleMax = 1.0f; } catch (Exception e) { MagiaLog.Site("Teczowe960.VegScale", e); }
                Jotunn.Entities.CustomVegetation custom = new Jotunn.Entities.CustomVegetation(mature, true, vc);
                if (custom.Vegetation != null)
                {
                    custom.Vegetation.m_name = mature.name;
                    custom.Vegetation.m_enable = true;
                    custom.Vegetation.m_prefab = mature;
                }
                // registered with the manager and also added directly to a loaded zone system
                try { ZoneManager.Instance.AddCustomVegetation(custom); } catch (Exception e) { MagiaLog.Site("Teczowe960.VegAdd", e); }
                EnsureVegInZone(custom);
                VegOk = 1;
                // Naturally placed trees start as wild.
                mature.GetComponent<MagiaTeczoweChop960>().WildByDefault = true;
            }
            catch (Exception e) { MagiaLog.Site("Teczowe960.Veg", e); VegOk = 0; }
        }

        /// <summary>
        /// Builds the mask by parsing each biome name; names the enum lacks are logged and skipped.
        /// </summary>
        internal static Heightmap.Biome AllBiomes988()
        {
            int b = 0;
            string[] names = { "Meadows", "Swamp", "Mountain", "BlackForest", "Plains", "AshLands", "DeepNorth", "Ocean", "Mistlands" };
            for (int i = 0; i < names.Length; i++)
            {
                try { b |= (int)Enum.Parse(typeof(Heightmap.Biome), names[i]); }
                catch (Exception e) { MagiaLog.Site("Tecz988.Kraina " + names[i], e); }
            }
            return (Heightmap.Biome)b;
        }

        /// <summary>
        /// Stage 0 or below spawns the sapling, 1 the young tree, anything higher the mature tree,
        /// with a random yaw.
        /// </summary>
        internal static GameObject SpawnAt(Vector3 pos, int stage, bool wild)
        {
            string n = stage <= 0 ? "MagiaRuniczna_TeczoweDrzewoKiel" : (stage == 1 ? "MagiaRuniczna_TeczoweDrzewoMlode" : "MagiaRuniczna_TeczoweDrzewo");
            GameObject go = null;
            // A missing prefab or scene makes Instantiate throw; the catch turns that into a null
            // return.
            try { go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(n), pos, Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f)); }
            catch (Exception e) { MagiaLog.Site("Teczowe960.Spawn", e); }
            if (go == null) return null;
            ZNetView nv = go.GetComponent<ZNetView>();
            // Stores stage, wild flag and planted flag (the inverse of wild) as ints in the ZDO.
            if (nv != null && nv.GetZDO() != null) { nv.GetZDO().Set("mr960_stage", stage); nv.GetZDO().Set("mr960_wild", wild ? 1 : 0); nv.GetZDO().Set("mr960_planted", wild ? 0 : 1); }
            RepairFall(go);
            // Height scaling runs for every stage, the sapling included.
            ApplyInstanceHeight(go);
            return go;
        }
    }
}
