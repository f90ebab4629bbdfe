/*
 * Builds a placeable chaos shrine by cloning the first usable donor piece and replacing its look
 * with meshes from an embedded glTF model. The donor's renderers are hidden, and its LOD groups,
 * colliders and snap points are removed. The model's primitives are grouped by material index, and
 * each group becomes one child mesh under a new visual object. With graphics, Mat styles each part
 * name once, and a purple point light and a rendered icon are added. A box collider sized from the
 * model bounds and a rewired WearNTear make it a stone piece that is then registered with the
 * hammer.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna {
internal static class MagiaChaos4156Shrine
{
    /// <summary>
    /// Stays false on every early return (no donor, empty model, failed clone, no built mesh), and
    /// becomes true only when the build reaches the end.
    /// </summary>
    internal static bool Made;
    internal static void Build()
    {
        bool gfx = MagiaChaos4156.Gfx;
        GameObject donor = null; string donorName = null;
        // Donors are tried in rule order; the first one that exists and carries a Piece is used,
        // and its id is what the clone is made from.
        foreach (string id in MagiaChaos4156Rules.ShrineDonors) { GameObject d = PrefabManager.Instance.GetPrefab(id); if (d != null && d.GetComponent<Piece>() != null) { donor = d; donorName = id; break; } }
        if (donor == null) return;
        MagiaGlb971 model = MagiaGlb971.FromResource("MagiaRuniczna.Budowle972.kapliczka_air.glb");
        if (model == null || model.Prims.Count == 0) return;
        GameObject go = PrefabManager.Instance.CreateClonedPrefab("MagiaRuniczna_KapliczkaChaosu", donorName);
        if (go == null) return;
        go.name = "MagiaRuniczna_KapliczkaChaosu";
        Piece piece = go.GetComponent<Piece>(); Sprite vanillaIcon = piece.m_icon;
        int layer = go.layer;
        // The layer is read from the donor's first solid collider, because the clone's colliders
        // are destroyed just below; it falls back to the clone's own layer.
        foreach (Collider c in donor.GetComponentsInChildren<Collider>(true)) { if (c != null && !c.isTrigger) { layer = c.gameObject.layer; break; } }
        foreach (LODGroup g0 in go.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(g0, true);
        // Donor renderers stay on the prefab but are switched off and cast no shadows, so only the
        // new meshes are seen.
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
        { if (r == null) continue; r.enabled = false; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; }
        foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) { if (c != null) UnityEngine.Object.DestroyImmediate(c, true); }
        List<GameObject> snaps = new List<GameObject>();
        // Snap points are gathered first and destroyed afterwards, which leaves the shrine with no
        // snap points of its own.
        foreach (Transform tr in go.GetComponentsInChildren<Transform>(true))
            if (tr != go.transform && tr.CompareTag("snappoint")) snaps.Add(tr.gameObject);
        foreach (GameObject s in snaps) UnityEngine.Object.DestroyImmediate(s, true);
        GameObject wiz = new GameObject("MR4156_Kapliczka");
        wiz.transform.SetParent(go.transform, false); wiz.layer = layer;
        List<Renderer> rends = new List<Renderer>();
        Dictionary<int, List<MagiaGlb971.Prim>> byMat = new Dictionary<int, List<MagiaGlb971.Prim>>();
        // Primitives that share a material index are merged, e.g. five primitives on indices 0, 0,
        // 1, 2, 2 give three meshes and three renderers.
        foreach (MagiaGlb971.Prim p in model.Prims)
        { List<MagiaGlb971.Prim> ps; if (!byMat.TryGetValue(p.Material, out ps)) { ps = new List<MagiaGlb971.Prim>(); byMat[p.Material] = ps; } ps.Add(p); }
        Dictionary<string, Material> mats = new Dictionary<string, Material>();
        foreach (KeyValuePair<int, List<MagiaGlb971.Prim>> kv in byMat)
        {
            // A negative or out-of-range index gives an empty raw name, which is passed to
            // ShrinePart like any other name.
            string raw = (kv.Key >= 0 && kv.Key < model.Mats.Count) ? model.Mats[kv.Key].Name : "";
            string part = MagiaChaos4156Rules.ShrinePart(raw);
            Mesh mesh = MagiaGlb971.Build("4156_kapl_" + raw, kv.Value, part == "arc", true);
            if (mesh == null) continue;
            if (part == "rune") MagiaWyglad979.FixRuneUv(mesh);
            Material mat = null;
            // Without graphics mat stays null. Otherwise one material is cached per part name, so
            // several raw materials of the same part share it, and a null from Mat is cached too
            // and not retried.
            if (gfx && !mats.TryGetValue(part, out mat)) mat = mats[part] = Mat(part);
            rends.Add(MagiaRosliny971.MeshChild(wiz, "MR4156_" + raw, mesh,
                mat != null ? new Material[] { mat } : null, part == "stone"));
        }
        if (rends.Count == 0) return;
        // A single LOD level holds every renderer and is culled below 2% of screen height.
        LODGroup lod = wiz.AddComponent<LODGroup>(); lod.SetLODs(new LOD[] { new LOD(0.02f, rends.ToArray()) }); lod.RecalculateBounds();
        MagiaWyglad981.FixLod(lod, wiz.transform);
        Bounds box = model.BoundsOf(null, true);
        GameObject col = new GameObject("MR4156_Zderzacz");
        col.transform.SetParent(go.transform, false); col.layer = layer;
        BoxCollider bc = col.AddComponent<BoxCollider>();
        // Each axis is at least 0.5 m, so a flat or tiny model still gets a solid collider.
        bc.center = box.center; bc.size = Vector3.Max(box.size, new Vector3(0.5f, 0.5f, 0.5f));
        WearNTear wear = go.GetComponent<WearNTear>();
        // Every damage state points at the new visual, so the hidden donor visuals never reappear
        // when the piece wears or breaks.
        if (wear != null) { wear.m_new = wear.m_worn = wear.m_broken = wiz; wear.m_wet = null;
            wear.m_fragmentRoots = new GameObject[] { wiz }; wear.m_materialType = WearNTear.MaterialType.Stone; }
        piece.m_canBeRemoved = true; go.AddComponent<MagiaChaos4156Kapliczka>();
        if (gfx)
        {
            GameObject lg = new GameObject("MR4156_Swiatlo"); lg.transform.SetParent(go.transform, false);
            // The light hangs over the model's center at three quarters of its top height.
            lg.transform.localPosition = new Vector3(box.center.x, box.max.y * 0.75f, box.center.z);
            Light l = lg.AddComponent<Light>(); l.type = LightType.Point; l.range = 4f; l.intensity = 0.8f;
            l.color = new Color(0.45f, 0.08f, 0.75f); l.shadows = LightShadows.None;
        }
        piece.m_name = "$piece_mr4156_kapliczkachaosu"; piece.m_description = "$piece_mr4156_kapliczkachaosu_desc";
        Sprite icon = null;
        if (gfx) try { icon = RenderManager.Instance.Render(new RenderManager.RenderRequest(go)
            { Rotation = Quaternion.Euler(18f, -28f, 0f), Width = 128, Height = 128 }); }
            catch (Exception e) { MagiaLog.Site("Chaos4156.ShrineIcon", e); }
        // Falls back to the donor's icon when there is no graphics or the render threw.
        piece.m_icon = icon ?? vanillaIcon;
        MagiaPieceRules.PlaceAnywhere(piece, "Kapliczka Chaosu");
        // One requirement per ShrineCosts entry, each with no extra per level and refunded on
        // removal.
        RequirementConfig[] cfgReq = new RequirementConfig[MagiaChaos4156Rules.ShrineCosts.Length];
        for (int i = 0; i < cfgReq.Length; i++)
            cfgReq[i] = new RequirementConfig(MagiaChaos4156Rules.ShrineCosts[i].Item, MagiaChaos4156Rules.ShrineCosts[i].Amount, 0, true);
        PieceConfig pc = new PieceConfig { Name = "$piece_mr4156_kapliczkachaosu",
            Description = "$piece_mr4156_kapliczkachaosu_desc", PieceTable = "Hammer", Category = "Rune World",
            CraftingStation = "piece_stonecutter", Requirements = cfgReq, Enabled = true };
        PieceManager.Instance.AddPiece(new CustomPiece(go, pc));
        piece.m_enabled = true; Made = true;
        MagiaRunicznaPlugin.Log?.LogInfo("[Chaos 4156] Kapliczka Chaosu: części " + rends.Count.ToString()
            + (gfx ? ", materiały " + mats.Count.ToString() : "; serwer bez grafiki"));
    }
    // Materiał części kapliczki z bazy kamienia gry; core ma własny materiał, runy dostają teksturę bandy
    // i emisyjny kolor chaosu, arc ciemny z mocniejszą emisją.
    private static Material Mat(string part)
    {
        try
        {
            // The core part skips the stone base entirely and uses the shared core material.
            if (part == "core") return MagiaChaos4156.CoreMat();
            // If no stone source material is found, the part gets no material.
            string id; Material src = MagiaMaterialyGry.Z(MagiaChaos4156Rules.ShrineStoneSrc, MagiaMaterialyGryRules.Rola.Budowla, out id);
            if (src == null) return null;
            // Works on a copy, so tinting never touches the game's own material.
            Material m = new Material(src) { name = "MR4156_Kapliczka_" + part };
            if (part == "stone")
            {
                if (m.HasProperty("_Color")) m.color = new Color(0.30f, 0.27f, 0.33f, 1f);
                return m;
            }
            Texture2D band = null;
            if (part == "rune")
                try { band = MagiaPillar.LoadTexture("MagiaRuniczna.Palisada971.rune_band.png",
                    false, true, false); if (band != null) band.wrapMode = TextureWrapMode.Repeat; }
                catch (Exception e) { MagiaLog.Site("Chaos4156.RuneTex", e); }
            // Rune and arc parts drop the normal map; emission uses the rune band texture if it
            // loaded, or no map otherwise.
            if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
            m.DisableKeyword("_NORMALMAP");
            if (band != null) { m.mainTexture = band; if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", band); }
            else if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", null);
            if (m.HasProperty("_Color")) m.color = part == "arc" ? new Color(0.05f, 0.02f, 0.08f, 1f) : Color.white;
            // The chaos purple is scaled per part, e.g. arc 0.9 gives (0.405, 0.072, 0.675) and
            // rune 0.6 gives (0.27, 0.048, 0.45).
            float g = part == "arc" ? 0.9f : 0.6f;
            if (m.HasProperty("_EmissionColor"))
            { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", new Color(0.45f * g, 0.08f * g, 0.75f * g)); }
            return m;
        }
        catch (Exception e) { MagiaLog.Site("Chaos4156.ShrineMat " + part, e); return null; }
    }
}
}
