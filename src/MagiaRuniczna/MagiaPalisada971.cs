/*
 * Builds hammer pieces (palisade walls and gates) from embedded glTF models, each grafted onto a
 * clone of an existing game piece used as a donor. Register adds the translations at once but
 * defers building until the game's prefabs exist, since donors and source materials come from
 * them. OnVanilla then runs BuildOne for every entry in MagiaPalisada971Rules.All and counts the
 * results. BuildOne strips the clone's old look and adds a new model, colliders, snap points, wear
 * and AoE wiring, an icon and a gate driver, then registers the piece with PieceManager. The
 * static s_scale is overwritten per entry and read by AddParts and Leaf, so it must be set before
 * they run; materials are shared across entries through the s_mat cache.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// Nowoczesne palisady i bramy z fiołka, grafitu i jotunowego drzewa (wzorzec 981).
    internal static class MagiaPalisada971
    {
        /// <summary>
        /// Set at the start of OnVanilla so the whole build runs only once, even if the handler is
        /// reached again.
        /// </summary>
        private static bool s_built;
        /// <summary>
        /// Registered and Missing add up to the number of entries handled; MissingNames gets the
        /// Polish name, with " (błąd)" appended when BuildOne threw.
        /// </summary>
        internal static int Registered;
        internal static int Missing;
        internal static readonly List<string> MissingNames = new List<string>();

        /// <summary>
        /// Keyed "Role_Set". A null result is cached too, so a material lookup that failed is not
        /// retried for later entries.
        /// </summary>
        private static readonly Dictionary<string, Material> s_mat = new Dictionary<string, Material>();
        /// Skala wg wysokości palisady z gry; dostają ją rama, skrzydła i collidery.
        private static Vector3 s_scale = Vector3.one;
        /// <summary>
        /// False when MagiaTeczoweMat960.NoGfx() is true; no materials, icons or flicker components
        /// are made then.
        /// </summary>
        private static bool s_gfx;
        /// <summary>
        /// Material taken from the "woodwall" piece; it stays null if that lookup throws. It is
        /// NewBase's first choice and the input to MagiaTeczoweMat960.Wood.
        /// </summary>
        private static Material s_pieceBase;
        internal static void Bind(ConfigFile cfg) {}
        internal static void Register()
        {
            // If Loc throws, the subscription never happens and nothing is built; the exception is
            // only logged as a warning.
            try { Loc(); PrefabManager.OnVanillaPrefabsAvailable += OnVanilla; }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogWarning("Palisady 971: rejestracja " + e.Message); }
        }

        private static void Loc()
        {
            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
            // Keys come from both the entries and the Descs table; a repeated key keeps the value
            // written last.
            var pl = new Dictionary<string, string>();
            var en = new Dictionary<string, string>();
            foreach (MagiaPalisada971Rules.Entry e in MagiaPalisada971Rules.All) { pl[e.TokenKey] = e.Pl; en[e.TokenKey] = e.En; }
            // Each Descs row is laid out as key, Polish text, English text.
            for (int i = 0; i < MagiaPalisada971Rules.Descs.GetLength(0); i++)
            {
                pl[MagiaPalisada971Rules.Descs[i, 0]] = MagiaPalisada971Rules.Descs[i, 1];
                en[MagiaPalisada971Rules.Descs[i, 0]] = MagiaPalisada971Rules.Descs[i, 2];
            }
            loc.AddTranslation("Polish", pl);
            // English is not passed as is: MagiaLoc951.EnglishTable receives both tables and its
            // result is registered.
            loc.AddTranslation("English", MagiaLoc951.EnglishTable(pl, en));
        }

        private static void OnVanilla()
        {
            // Unsubscribing first means a failure further down cannot cause a rerun on a later
            // event.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            if (s_built) return; s_built = true;
            s_gfx = !MagiaTeczoweMat960.NoGfx();
            try { s_pieceBase = MagiaWyglad981.PieceMat("woodwall"); } catch (Exception e) { MagiaLog.Site("Palisada971.Base", e); }

            foreach (MagiaPalisada971Rules.Entry e in MagiaPalisada971Rules.All)
            {
                // A false return and an exception both count as missing, so Registered + Missing
                // equals All.Length at the end.
                try { if (BuildOne(e)) Registered++; else { Missing++; MissingNames.Add(e.Pl); } }
                catch (Exception x) { Missing++; MissingNames.Add(e.Pl + " (błąd)"); MagiaLog.Site("Palisada971.Build " + e.Prefab, x); }
            }
            // Logs the stake wall height read from the game and the target height that the scaling
            // aims for.
            MagiaRunicznaPlugin.Log?.LogInfo("Wygląd 981: palisada z gry " + MagiaWyglad981.StakeWallHeight().ToString("0.00")
                + " m → nasze palisady i bramy " + MagiaWyglad981Rules.TargetHeight(MagiaWyglad981.StakeWallHeight()).ToString("0.00")
                + " m, siatki przeskalowane " + MagiaWyglad981.Scaled);
            MagiaRunicznaPlugin.Log?.LogInfo("Palisady 971: w młotku " + Registered + "/" + MagiaPalisada971Rules.All.Length
                + (Missing > 0 ? ", brak: " + string.Join(", ", MissingNames.ToArray()) : "")
                + (s_gfx ? ", materiały " + s_mat.Count : "; serwer bez grafiki – bez tekstur"));
        }
        private static bool BuildOne(MagiaPalisada971Rules.Entry e)
        {
            // X stays 1, so only height (y) and depth (z) change. Every mesh, collider box and
            // leaf box built for this entry reads s_scale.
            MagiaWyglad981Rules.PalisadeScale(e.Kind, MagiaWyglad981.StakeWallHeight(), out float ySc, out float xzSc);
            s_scale = new Vector3(1f, ySc, xzSc);

            // donor: pierwszy istniejący element z listy; brama musi mieć Door
            string donor = null;
            GameObject dGo = null;
            // Candidates are tried in order and the first one that passes wins. For example, with
            // Donors {"a","b"} on a gate, where "a" has a Piece but no Door, "b" is used.
            foreach (string cand in e.Donors)
            {
                GameObject p = PrefabManager.Instance.GetPrefab(cand);
                if (p != null && p.GetComponent<Piece>() != null &&
                    (e.Kind != MagiaPalisada971Rules.Kind.Brama || p.GetComponent<Door>() != null))
                { dGo = p; donor = cand; break; }
            }
            // No usable donor gives false, which OnVanilla counts as missing.
            if (dGo == null) return false;

            // The model resource is loaded only after a donor is known.
            MagiaGlb971 glb = MagiaGlb971.FromResource(e.Resource);
            if (glb == null) return false;

            GameObject go = PrefabManager.Instance.CreateClonedPrefab(e.Prefab, donor);
            if (go == null) return false;
            // The clone's name is set explicitly to the entry's prefab name.
            go.name = e.Prefab;
            Piece piece = go.GetComponent<Piece>();
            // The donor's icon is saved here as the fallback if no icon can be rendered.
            Sprite refIcon = piece.m_icon;

            // warstwa kolizji z pierwszego twardego collidera donora, potem klon traci stary wygląd
            int colLayer = go.layer;
            foreach (Collider dc in dGo.GetComponentsInChildren<Collider>(true))
                if (dc != null && !dc.isTrigger) { colLayer = dc.gameObject.layer; break; }
            StripDonor(go);

            // nowy model = własny LOD0; collidery robimy z bryły według rodzaju
            GameObject model = new GameObject("MR971_Model");
            model.transform.SetParent(go.transform, false);
            // The model and both leaves get the donor's collision layer, so the leaf boxes collide
            // on the same layer.
            model.layer = colLayer;
            // Collects every renderer made below for the single LOD level.
            var rs = new List<Renderer>();

            // Both stay null for non-gate kinds.
            Transform leafL = null, leafR = null;
            if (e.Kind == MagiaPalisada971Rules.Kind.Brama)
            {
                // rama i dwa skrzydła osobno, rozdzielone po nazwie węzła
                var frame = new List<MagiaGlb971.Prim>();
                var left = new List<MagiaGlb971.Prim>();
                var right = new List<MagiaGlb971.Prim>();
                foreach (MagiaGlb971.Prim p in glb.Prims)
                {
                    // Matching is on the lowercased node name, and a null node counts as frame.
                    // For example, "Gate_Leaf_L_Plank" goes to the left leaf; "leaf_l" is tested
                    // before "leaf_r".
                    string n = (p.Node ?? "").ToLowerInvariant();
                    if (n.Contains("leaf_l")) left.Add(p);
                    else if (n.Contains("leaf_r")) right.Add(p);
                    else frame.Add(p);
                }
                // The frame and solid parts pass applyNode true; the leaves pass false and are
                // placed by the transforms that Leaf creates.
                AddParts(model, "Rama", glb, frame, e, true, rs);
                // The leaves sit 0.88 either side of the centre. The right one starts turned 180°
                // about Y, matching _r's initial value in MagiaPalisada971Gate.
                leafL = Leaf(model, "MR971_SkrzydloL", -0.88f, 0f, glb, left, e, rs, colLayer);
                leafR = Leaf(model, "MR971_SkrzydloP", 0.88f, 180f, glb, right, e, rs, colLayer);
            }
            else AddParts(model, "Bryla", glb, glb.Prims, e, true, rs);
            // The rule boxes for this kind are scaled on y and z and added as solid colliders on
            // the root.
            foreach (MagiaPalisada971Rules.Box b in MagiaPalisada971Rules.Colliders(e.Kind))
                AddBox(go, MagiaWyglad981Rules.Scale(b, s_scale.y, s_scale.z), false);
            AddSnaps(go, e.Kind);

            // One LOD level at 0.012 relative screen height, below which the model is culled.
            LODGroup lod = model.AddComponent<LODGroup>();
            lod.SetLODs(new[] { new LOD(0.012f, rs.ToArray()) });
            lod.RecalculateBounds();
            MagiaWyglad981.FixLod(lod, model.transform);

            // Called after the model exists, because WearNTear is pointed at it.
            WireWear(go, model, e);
            if (e.Kind == MagiaPalisada971Rules.Kind.Palisada) WireAoe(go);
            if (e.Kind == MagiaPalisada971Rules.Kind.Brama)
            {
                Door door = go.GetComponent<Door>();
                if (door != null) door.m_name = "$" + e.TokenKey;
                // Animators keep updating even when off-screen.
                foreach (Animator a in go.GetComponentsInChildren<Animator>(true)) a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // Left and Right are set on the prefab's component; they are public fields, so
                // Unity carries them into placed instances.
                MagiaPalisada971Gate gate = go.AddComponent<MagiaPalisada971Gate>();
                gate.Left = leafL;
                gate.Right = leafR;
            }

            piece.m_name = "$" + e.TokenKey;
            piece.m_description = "$" + e.DescKey;
            Sprite renderedIcon = null;
            if (s_gfx) try
            {
                var req = new RenderManager.RenderRequest(go)
                { Rotation = Quaternion.Euler(18f, -28f, 0f), Width = 128, Height = 128, FieldOfView = 22f, DistanceMultiplier = 1.15f };
                renderedIcon = RenderManager.Instance.Render(req);
            }
            catch (Exception x) { MagiaLog.Site("Palisada971.Icon " + e.Prefab, x); }
            piece.m_icon = renderedIcon ?? refIcon;
            MagiaPieceRules.PlaceAnywhere(piece, e.Pl);

            // The fourth argument is recover=true, so resources come back when the piece is
            // removed; the per-level amount is 0.
            var costs = new RequirementConfig[e.Costs.Length];
            for (int i = 0; i < e.Costs.Length; i++)
                costs[i] = new RequirementConfig(e.Costs[i].Item, e.Costs[i].Amount, 0, true);
            // The category and crafting station come from the entry, and the piece goes into the
            // hammer's table.
            PieceConfig cfg = new PieceConfig
            {
                Name = "$" + e.TokenKey, Description = "$" + e.DescKey,
                PieceTable = "Hammer", Category = e.Category, CraftingStation = e.Station,
                Requirements = costs, Enabled = true
            };
            PieceManager.Instance.AddPiece(new CustomPiece(go, cfg));
            piece.m_enabled = true;
            return true;
        }

        /// Z klonu donora usuwamy LOD-y, wyłączamy renderery (poza cząsteczkami), kasujemy collidery
        /// spoza Aoe i stare snap-pointy.
        private static void StripDonor(GameObject go)
        {
            // Renderers are only disabled and stop casting shadows, while particle renderers stay
            // on. Colliders under an Aoe survive so WireAoe can reuse them.
            foreach (LODGroup lod in go.GetComponentsInChildren<LODGroup>(true))
            { try { UnityEngine.Object.DestroyImmediate(lod, true); } catch (Exception e) { MagiaLog.Site("Palisada971.StripLod", e); } }
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                r.enabled = false; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
            {
                if (c == null || c.GetComponentInParent<Aoe>() != null) continue;
                try { UnityEngine.Object.DestroyImmediate(c, true); } catch (Exception e) { MagiaLog.Site("Palisada971.StripC", e); }
            }

            // stare snap-pointy donora nie pasują do nowego kształtu; nowe dodaje AddSnaps
            var kill = new List<GameObject>();
            // The root is never removed even if tagged. Matches are collected first and destroyed
            // in a second pass.
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                if (t != null && t != go.transform && t.CompareTag("snappoint")) kill.Add(t.gameObject);
            foreach (GameObject o in kill)
            { try { UnityEngine.Object.DestroyImmediate(o, true); } catch (Exception e) { MagiaLog.Site("Palisada971.StripSnap", e); } }
        }

        /// <summary>
        /// Builds one gate leaf: its meshes plus a scaled LeafBox collider on the leaf itself, so
        /// the collider turns with it. The returned transform is what MagiaPalisada971Gate rotates.
        /// </summary>
        private static Transform Leaf(GameObject model, string name, float x, float closedY,
            MagiaGlb971 glb, List<MagiaGlb971.Prim> parts, MagiaPalisada971Rules.Entry e, List<Renderer> rs, int layer)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(model.transform, false);
            go.transform.localPosition = new Vector3(x, 0f, 0f);
            go.transform.localRotation = Quaternion.Euler(0f, closedY, 0f);
            go.layer = layer;
            AddParts(go, "Skrzydlo", glb, parts, e, false, rs);
            AddBox(go, MagiaWyglad981Rules.Scale(MagiaPalisada971Rules.LeafBox, s_scale.y, s_scale.z), false);
            return go.transform;
        }
        private static void AddParts(GameObject parent, string name, MagiaGlb971 glb, IList<MagiaGlb971.Prim> parts,
            MagiaPalisada971Rules.Entry e, bool applyNode, List<Renderer> rs)
        {
            // Groups primitives by material index so that each material yields one mesh and one
            // renderer.
            var byMat = new Dictionary<int, List<MagiaGlb971.Prim>>();
            foreach (MagiaGlb971.Prim p in parts)
            {
                if (!byMat.TryGetValue(p.Material, out List<MagiaGlb971.Prim> l)) byMat[p.Material] = l = new List<MagiaGlb971.Prim>();
                l.Add(p);
            }
            foreach (var kv in byMat)
            {
                // An index outside glb.Mats, such as -1, gives an empty material name, which
                // RoleOf then maps to a role.
                string matName = kv.Key >= 0 && kv.Key < glb.Mats.Count ? glb.Mats[kv.Key].Name : "";
                MagiaPalisada971Rules.Role role = MagiaPalisada971Rules.RoleOf(matName);
                // The mesh name combines set, kind, part name and material name, so meshes from
                // different entries and parts stay apart.
                Mesh mesh = MagiaGlb971.Build(e.SetKey + "_" + e.KindKey + "_" + name + "_" + matName, kv.Value, false, applyNode);
                if (mesh == null) continue;
                // Meshes are scaled by s_scale, so BuildOne must set it before calling here.
                MagiaWyglad981.ScaleMesh(mesh, s_scale);
                if (role == MagiaPalisada971Rules.Role.Rune) MagiaWyglad979.FixRuneUv(mesh);
                // Without graphics m is null, and MeshChild receives null instead of a material
                // array.
                Material m = s_gfx ? Mat(role, e.Set) : null;
                // The last argument is false only for the Carving and Rune roles.
                Renderer r = MagiaRosliny971.MeshChild(parent, name + "_" + matName, mesh, m != null ? new[] { m } : null,
                    role != MagiaPalisada971Rules.Role.Carving && role != MagiaPalisada971Rules.Role.Rune);
                if (s_gfx && role == MagiaPalisada971Rules.Role.JotunWood) r.gameObject.AddComponent<MagiaTeczoweFlicker960>();
                rs.Add(r);
            }
        }
        private static BoxCollider AddBox(GameObject go, MagiaPalisada971Rules.Box b, bool trigger)
        {
            // The box is added to the given object's own transform, either the root or a leaf.
            BoxCollider bc = go.AddComponent<BoxCollider>();
            bc.center = new Vector3(b.Cx, b.Cy, b.Cz);
            bc.size = new Vector3(b.Sx, b.Sy, b.Sz);
            bc.isTrigger = trigger;
            return bc;
        }
        private static void AddSnaps(GameObject go, MagiaPalisada971Rules.Kind k)
        {
            int i = 0;
            foreach (float[] s in MagiaPalisada971Rules.SnapPoints(k))
            {
                // Named _snappoint0, _snappoint1 and so on, in the order SnapPoints returns them.
                GameObject snap = new GameObject("_snappoint" + i++);
                snap.transform.SetParent(go.transform, false);
                snap.transform.localPosition = new Vector3(s[0], s[1], s[2]);
                // Setting an undefined tag throws in Unity, so a failure is logged and the point
                // is kept untagged.
                try { snap.tag = "snappoint"; } catch (Exception e) { MagiaLog.Site("Palisada971.SnapTag", e); }
            }
        }

        private static void WireWear(GameObject go, GameObject model, MagiaPalisada971Rules.Entry e)
        {
            // Without WearNTear the piece keeps the donor's wear settings untouched.
            WearNTear wnt = go.GetComponent<WearNTear>();
            if (wnt == null) return;
            // All three wear states point to the same model, so damage never swaps the look. No
            // wet variant is used, and fragments come from the model.
            wnt.m_new = model; wnt.m_worn = model; wnt.m_broken = model; wnt.m_wet = null;
            wnt.m_fragmentRoots = new[] { model };
            if (e.Stone)
            {
                // kamienne: HP, obrażenia i efekty bierzemy z kamiennego muru z gry
                wnt.m_materialType = WearNTear.MaterialType.Stone;
                try
                {
                    // If stone_wall_2x1 or its WearNTear is missing, only the material type
                    // changes and the donor's health and effects stay.
                    GameObject sw = PrefabManager.Instance.GetPrefab("stone_wall_2x1");
                    WearNTear sWnT = sw != null ? sw.GetComponent<WearNTear>() : null;
                    if (sWnT != null)
                    {
                        wnt.m_health = sWnT.m_health; wnt.m_damages = sWnT.m_damages;
                        wnt.m_destroyedEffect = sWnT.m_destroyedEffect; wnt.m_hitEffect = sWnT.m_hitEffect;
                    }
                }
                catch (Exception x) { MagiaLog.Site("Palisada971.Stone", x); }
            }
            else wnt.m_materialType = WearNTear.MaterialType.Wood;
        }

        /// Aoe z donora przestawiamy na środek elementu i dajemy mu prostopadłościenny trigger wg StakeAoe.
        private static void WireAoe(GameObject go)
        {
            // Only the first Aoe found, inactive ones included, is rewired. Its transform is reset
            // relative to its parent.
            Aoe aoe = go.GetComponentInChildren<Aoe>(true);
            if (aoe == null) return;
            MagiaPalisada971Rules.Box b = MagiaPalisada971Rules.StakeAoe;
            aoe.transform.localPosition = Vector3.zero;
            aoe.transform.localRotation = Quaternion.identity;
            aoe.transform.localScale = Vector3.one;     // donor mógł przynieść inny rozmiar
            BoxCollider c = aoe.GetComponent<BoxCollider>();
            // An existing BoxCollider is reused. Otherwise every collider on the Aoe object is
            // removed before a box is added.
            if (c == null)
            {                                          // donor mógł mieć sferę — wariant zastępuje ją prostopadłościanem
                foreach (Collider q in aoe.GetComponents<Collider>())
                    UnityEngine.Object.DestroyImmediate(q, true);
                c = aoe.gameObject.AddComponent<BoxCollider>();
            }
            c.isTrigger = true;
            c.center = new Vector3(b.Cx, b.Cy, b.Cz);
            c.size = new Vector3(b.Sx, b.Sy, b.Sz);
        }

        // ---- materiały ---------------------------------------------------------

        private static Material FromPrefab(string[] names, out string from)
        {
            from = null;
            // Names are tried in order. Within a prefab, the first MeshRenderer whose material has
            // a main texture, a piece shader and a name that is not skipped wins. A failing prefab
            // is logged and the search moves to the next name.
            foreach (string n in names)
            {
                try
                {
                    GameObject p = PrefabManager.Instance.GetPrefab(n);
                    if (p == null) continue;
                    foreach (MeshRenderer mr in p.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        Material m = mr != null ? mr.sharedMaterial : null;
                        if (m == null || m.mainTexture == null) continue;
                        if (!MagiaWyglad981Rules.IsPieceShader(m.shader != null ? m.shader.name : null)) continue;     // tylko shadery elementów budowli
                        if (MagiaBudowle938Rules.SkipMaterial(m.name)) continue;
                        // Reports which prefab supplied the material. The return value is whatever
                        // NoRipple gives for it.
                        from = n;
                        return MagiaWyglad979.NoRipple(m);
                    }
                }
                catch (Exception e) { MagiaLog.Site("Palisada971.FromPrefab " + n, e); }
            }
            return null;
        }
        private static Material NewBase(string name)
        {
            // The base is tried in order: s_pieceBase, then the wood wall sources, then the stone
            // wall sources.
            Material baseMat = s_pieceBase;
            string from = null;
            if (baseMat == null) baseMat = FromPrefab(MagiaBudowle972Rules.WoodWallSrc, out from);
            if (baseMat == null) baseMat = FromPrefab(MagiaBudowle972Rules.StoneWallSrc, out from);
            if (baseMat == null)
            {
                // Logged once under a fixed key, so only the first missing base is reported.
                MagiaLog.Once("palisada971.nobase", "Palisady 971: brak materiału z gry dla " + name, LogLevel.Warning);
                return null;
            }
            Material m;
            // Copying the base lets the texture and colour changes below leave the game's material
            // unchanged.
            try { m = new Material(baseMat); } catch (Exception e) { MagiaLog.Site("Palisada971.NewBase", e); return null; }
            m.name = name;
            // czyścimy mapy normalnych, metaliczności i emisji bazy; kolor bazowy na biały
            if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
            m.DisableKeyword("_NORMALMAP");
            if (m.HasProperty("_MetallicGlossMap")) m.SetTexture("_MetallicGlossMap", null);
            if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", null);
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            MagiaPieceRipple937.Zero(m);
            MagiaWyglad954.Calm(m);
            return m;
        }
        private static Texture2D Png(string res)
        {
            try
            {
                Texture2D t = MagiaPillar.LoadTexture(res, false, true, false);
                // Repeat wrapping lets UVs outside 0–1 tile the texture.
                if (t != null) t.wrapMode = TextureWrapMode.Repeat;
                return t;
            }
            catch (Exception e) { MagiaLog.Site("Palisada971.Png " + res, e); return null; }
        }
        private static Material Mat(MagiaPalisada971Rules.Role role, MagiaPalisada971Rules.Set set)
        {
            // Enum names form the key; for example, Rune with set Grafit gives "Rune_Grafit".
            string key = role + "_" + set;
            if (s_mat.TryGetValue(key, out Material cached)) return cached;
            Material m = null;
            try
            {
                switch (role)
                {
                    // Each case here is a primary source only. Carving and Rope have no case and
                    // always use the fallback below.
                    case MagiaPalisada971Rules.Role.GrafitStone:
                        m = FromPrefab(MagiaPalisada971Rules.GrafitStoneSrc, out _);
                        break;
                    case MagiaPalisada971Rules.Role.GrafitVein:
                        m = FromPrefab(MagiaPalisada971Rules.GrafitVeinSrc, out _);
                        break;
                    case MagiaPalisada971Rules.Role.FioletGrain:
                        m = FromPrefab(MagiaPalisada971Rules.FioletGrainSrc, out _);
                        break;
                    case MagiaPalisada971Rules.Role.FioletBark:
                        m = FromPrefab(MagiaPalisada971Rules.FioletBarkSrc, out _);
                        break;
                    case MagiaPalisada971Rules.Role.JotunWood:
                        m = MagiaTeczoweMat960.Wood(s_pieceBase);                                              // jasne jotunowe drewno
                        break;
                    case MagiaPalisada971Rules.Role.FioletEnd:
                    case MagiaPalisada971Rules.Role.JotunEnd:
                        // End-grain roles start from a neutral base and take their embedded PNG as
                        // the main texture.
                        m = NewBase("MR971_" + role);
                        if (m != null)
                        {
                            Texture2D end = Png(role == MagiaPalisada971Rules.Role.FioletEnd
                                ? "MagiaRuniczna.Palisada971.fiolet_endgrain.png" : "MagiaRuniczna.Palisada971.jotun_endgrain.png");
                            if (end != null) m.mainTexture = end;
                        }
                        break;
                    case MagiaPalisada971Rules.Role.Rune:
                        m = NewBase("MR971_Runy");
                        if (m != null)
                        {
                            Texture2D band = Png("MagiaRuniczna.Palisada971.rune_band.png");
                            if (band != null)
                            {
                                m.mainTexture = band;
                                // The rune band doubles as its emission map at a grey level of
                                // 0.22, so the runes glow in the pattern of the texture.
                                if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", band);
                                float e = 0.22f;
                                if (m.HasProperty("_EmissionColor")) { m.SetColor("_EmissionColor", new Color(e, e, e)); m.EnableKeyword("_EMISSION"); }
                            }
                            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.5f);
                        }
                        break;
                }
                // Fallback when the primary source gave nothing. For example, GrafitVein falls
                // back to StoneWallSrc, while FioletGrain falls back to WoodWallSrc.
                if (m == null)
                {
                    string[] src;
                    switch (role)
                    {
                        case MagiaPalisada971Rules.Role.FioletBark: src = MagiaBudowle972Rules.DarkWoodSrc; break;
                        case MagiaPalisada971Rules.Role.Carving: src = MagiaBudowle972Rules.StoneFloorSrc; break;
                        default:
                            src = role == MagiaPalisada971Rules.Role.FioletGrain || role == MagiaPalisada971Rules.Role.FioletEnd
                                || role == MagiaPalisada971Rules.Role.Rope || role == MagiaPalisada971Rules.Role.JotunEnd
                                ? MagiaBudowle972Rules.WoodWallSrc : MagiaBudowle972Rules.StoneWallSrc; break;
                    }
                    string from;
                    m = FromPrefab(src, out from);
                    // Sources are compared by reference. Only Grafit materials from a stone source
                    // get a copy tinted to (0.62, 0.62, 0.6076).
                    if (m != null && set == MagiaPalisada971Rules.Set.Grafit && (src == MagiaBudowle972Rules.StoneFloorSrc || src == MagiaBudowle972Rules.StoneWallSrc))
                    {
                        float drain = 0.62f;
                        Material bleached = new Material(m) { name = "MR994_pal_" + role };
                        if (bleached.HasProperty("_Color")) bleached.SetColor("_Color", new Color(drain, drain, drain * 0.98f, 1f));
                        m = bleached;
                    }
                    // Logged once per role.
                    if (m == null) MagiaLog.Once("palisada971.mat." + role, "Palisady 971: brak materiału z gry dla " + role, LogLevel.Warning);
                }
            }
            catch (Exception e) { MagiaLog.Site("Palisada971.Mat " + key, e); }
            // Runs even after an exception, so whatever m holds (possibly null) is cached.
            s_mat[key] = m;
            return m;
        }
    }

    /// Obraca skrzydła bramy zgodnie ze stanem drzwi zapisanym w ZDO.
    public class MagiaPalisada971Gate : MonoBehaviour
    {
        public Transform Left;
        public Transform Right;
        /// <summary>
        /// Initial values match the closed angles set in Leaf, but the first Update overwrites
        /// them.
        /// </summary>
        private float _l, _r = 180f;
        private bool _init;
        /// <summary>
        /// Cached in Awake; without it, or when it is invalid, the state reads as 0.
        /// </summary>
        private ZNetView _nv;

        private void Awake() { _nv = GetComponent<ZNetView>(); }
        private void Update()
        {
            // Does nothing if the gate has no leaves at all.
            if (Left == null && Right == null) return;
            int state = 0;
            // Reads the door's networked state every frame, so every client follows the same
            // value.
            if (_nv != null && _nv.IsValid()) state = _nv.GetZDO().GetInt(ZDOVars.s_state, 0);
            // LeafAngles turns the state into target angles for the left and right leaves.
            MagiaPalisada971Rules.LeafAngles(state, out float tl, out float tr);
            if (!_init) { _l = tl; _r = tr; _init = true; }                    // nowa instancja nie odgrywa
            else
            {                                                                   // starego otwarcia przy wejściu w zasięg
                // The turn rate passed to Approach is 90° per second; at 60 fps that is a step of
                // 1.5° per frame.
                float step = 90f * Time.deltaTime;
                _l = MagiaPalisada971Rules.Approach(_l, tl, step);
                _r = MagiaPalisada971Rules.Approach(_r, tr, step);
            }
            // The rotation is applied as local Y rotation, so each leaf turns in place around its
            // own pivot.
            if (Left != null) Left.localRotation = Quaternion.Euler(0f, _l, 0f);
            if (Right != null) Right.localRotation = Quaternion.Euler(0f, _r, 0f);
        }
    }
}
