// MagiaRuniczna, MagiaNightLamp.cs
// 0.39.790: Lampka runiczna (1x1). Szklana kula na kamiennej podstawce. Czysty Unity, bez asset bundle.
//           Obsługę w świecie daje komponent MagiaNightLampPiece.
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    /// <summary>
    /// Registers a placeable rune lamp built entirely from Unity primitives and procedurally drawn
    /// textures. Register adds one term table for Polish and English and subscribes OnVanilla,
    /// which runs a single time once the game's prefabs exist. OnVanilla caches the primitive
    /// meshes with Prims, then calls Build three times. Each Build clones a vanilla building piece,
    /// strips its visuals, and assembles three base variants, a layered glowing sphere, a point
    /// light and a heat trigger under it. Only the standing lamp goes into the Hammer with a recipe
    /// and icon; most generated textures are cached in static fields and shared by every material
    /// made from them.
    /// </summary>
    internal static class MagiaNightLamp
    {
        /// <summary>
        /// Mount variant of the lamp; in this class it only chooses which handle Icon draws.
        /// </summary>
        internal enum Kind { Stand, Hang, Wall }
        /// <summary>
        /// Set to true only after OnVanilla finishes all three Build calls without throwing; stays
        /// false if Register or OnVanilla fails.
        /// </summary>
        internal static bool Registered;

        /// <summary>
        /// Cache for RuneTex, filled on first call and returned afterwards.
        /// </summary>
        private static Texture2D s_runeTex;
        /// <summary>
        /// Filled by Prims; Part compares a mesh against s_sphere to choose the collider type, so
        /// these must be set before Build runs.
        /// </summary>
        private static Mesh s_sphere, s_cyl, s_cube, s_quad;
        /// <summary>
        /// Caches for MarbleTex, RadialTex and RadialSphereTex, each built once and shared by every
        /// material that uses it.
        /// </summary>
        private static Texture2D s_marble;
        private static Texture2D s_radial;
        private static Texture2D s_radialSphere;

        /// <summary>
        /// The English call gets its own copy of the same dictionary, so both languages show the
        /// Polish text. Prefab building is deferred to OnVanilla because the vanilla prefabs it
        /// clones are not available yet; any exception here is logged and OnVanilla is then never
        /// subscribed.
        /// </summary>
        internal static void Register()
        {
            try
            {
                var loc = LocalizationManager.Instance.GetLocalization();
                var terms = new Dictionary<string, string>
                {
                    { "piece_mr_lampka", "Lampka runiczna" },
                    { "piece_mr_lampka_desc", "Lewitująca szklana kula z runami na małej płytce. Sama przyczepia się do podłogi, ściany albo sufitu. Grzeje jak ognisko – przy niej można spać. Krótkie E: jasna, przygaszona, zgaszona. Przytrzymaj E: panel (barwa, jasność, rozmiar i odległość kuli)." },
                    { "piece_mr_lampka_wisz", "Lampka runiczna (wisząca)" },
                    { "piece_mr_lampka_wisz_desc", "Lampka runiczna do zawieszenia pod sufitem. Grzeje jak ognisko – przy niej można spać. Krótkie E: jasna, przygaszona, zgaszona. Przytrzymaj E: panel lampki." },
                    { "piece_mr_lampka_scian", "Lampka runiczna (ścienna)" },
                    { "piece_mr_lampka_scian_desc", "Lampka runiczna na ścianę. Grzeje jak ognisko – przy niej można spać. Krótkie E: jasna, przygaszona, zgaszona. Przytrzymaj E: panel lampki." }
                };
                // AddTranslation takes the language by ref, so it needs a local variable rather
                // than a literal.
                string pl = "Polish";
                loc.AddTranslation(ref pl, terms);
                string en = "English";
                loc.AddTranslation(ref en, new Dictionary<string, string>(terms));
                PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
            }
            catch (Exception e) { MagiaLog.Site("MagiaNightLamp.Register", e); }
        }

        private static void OnVanilla()
        {
            // Unsubscribing first makes the build run only once, even if the event fires again
            // later.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            try
            {
                // Must come before Build, because Part reads the meshes cached here.
                Prims();
                // Only this call passes true, so only the standing prefab gets a hammer entry; the
                // hanging and wall prefabs are registered as plain prefabs, and all three use the
                // same localization token.
                Build("MR_Lampka", "piece_mr_lampka", true);
                Build("MR_LampkaWiszaca", "piece_mr_lampka", false);
                Build("MR_LampkaScienna", "piece_mr_lampka", false);
                // Also reached when a Build returned early for lack of a source prefab, because
                // that path logs an error without throwing.
                Registered = true;
                MagiaRunicznaPlugin.Log?.LogInfo("Lampka runiczna (0.40.841): jedna w młotku (Różne), sama dopasowuje się do podłogi, ściany i sufitu");
            }
            catch (Exception e) { MagiaLog.Site("MagiaNightLamp.Build", e); }
        }

        /// <summary>
        /// Each primitive is created as a temporary GameObject only to take its shared mesh; the
        /// object is destroyed at once while the built-in mesh stays usable, so one mesh serves
        /// every lamp part.
        /// </summary>
        private static void Prims()
        {
            Mesh M(PrimitiveType t) { var g = GameObject.CreatePrimitive(t); var m = g.GetComponent<MeshFilter>().sharedMesh; UnityEngine.Object.DestroyImmediate(g); return m; }
            s_sphere = M(PrimitiveType.Sphere); s_cyl = M(PrimitiveType.Cylinder);
            s_cube = M(PrimitiveType.Cube); s_quad = M(PrimitiveType.Quad);
        }

        // Podstawka jak kamienna ściana z gry. Szuka materiału Custom/Piece bez śniegu
        // i bez StaticRock, pomija gałąź Low, woli obiekt High z kamieniem w nazwie.
        private static Material BaseMat()
        {
            // Śnieg odpada zarówno w nazwie shadera, jak i materiału.
            var stoneCands = new[] { "stone_wall_2x1", "stone_wall_1x1", "stone_floor_2x2", "stone_pillar" };
            // Candidates are tried in order, and the first prefab that yields an acceptable
            // material ends the search; later candidates are not examined.
            foreach (var cand in stoneCands)
            {
                // Najpierw prefab z Jotunna, potem z ZNetScene.
                GameObject src = null;
                // Jotunn's registry is tried first, and ZNetScene only when that gives null; an
                // exception from either lookup is logged and the search goes on.
                try { if (PrefabManager.Instance != null) src = PrefabManager.Instance.GetPrefab(cand); } catch (Exception e) { MagiaLog.Site("Lampka4144.Prefab", e); }
                if (src == null) { try { if (ZNetScene.instance != null) src = ZNetScene.instance.GetPrefab(cand); } catch (Exception e) { MagiaLog.Site("Lampka4144.Siec", e); } }
                if (src == null) continue;
                // bestPath is used only for the diagnostic log line.
                Material bestM = null; string bestPath = "";
                foreach (var rend in src.GetComponentsInChildren<Renderer>(true))
                {
                    // Particle renderers are skipped, as are null entries.
                    if (rend == null || rend is ParticleSystemRenderer) continue;
                    string rname = rend.gameObject.name ?? "";
                    // The flags start from the renderer's own object name and are then widened by
                    // its ancestors in the loop below.
                    bool rHigh = string.Equals(rname, "High", StringComparison.OrdinalIgnoreCase);
                    bool rLow = string.Equals(rname, "Low", StringComparison.OrdinalIgnoreCase);
                    // Low albo High może być przodkiem Renderera, nie tylko jego obiektem.
                    for (var tw = rend.transform; tw != null && tw != src.transform; tw = tw.parent)
                    {
                        string tn = tw.name ?? "";
                        // Prefix matching on every ancestor below the prefab root: for example, a
                        // renderer under an object named "Low_lod" counts as Low and is skipped
                        // entirely.
                        if (tn.Equals("Low", StringComparison.OrdinalIgnoreCase) || tn.StartsWith("Low", StringComparison.OrdinalIgnoreCase)) rLow = true;
                        if (tn.Equals("High", StringComparison.OrdinalIgnoreCase) || tn.StartsWith("High", StringComparison.OrdinalIgnoreCase)) rHigh = true;
                    }
                    // Low renderers never supply a material.
                    if (rLow) continue;
                    var mats = rend.sharedMaterials; if (mats == null) continue;
                    // With a single slot, slot 0 is examined; with several, slot 0 is skipped and
                    // only the later slots are checked.
                    for (int mi = 0; mi < mats.Length; mi++)
                    {
                        // slot główny odrzucony w 0.40.840: przy kilku materiałach slot 0 bywa płytą
                        // podłogi, a kamień siedzi w dalszym slocie.
                        if (mats.Length > 1 && mi == 0) continue;
                        var m = mats[mi];
                        if (m == null || m.shader == null) continue;
                        string n = m.name ?? "";
                        string sn = m.shader.name ?? "";
                        if (n.Length == 0) continue;
                        // The filter chain requires Custom/Piece in the shader name
                        // (case-sensitive) and rejects Snow or StaticRock in the shader name, snow
                        // in the material name, and empty material names.
                        if (sn.IndexOf("Custom/Piece", StringComparison.Ordinal) < 0) continue;
                        if (sn.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        if (sn.IndexOf("StaticRock", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        if (n.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        // A material counts as stone if either the material name or the renderer's
                        // object name contains "stone".
                        bool stoneY = n.IndexOf("stone", StringComparison.OrdinalIgnoreCase) >= 0
                            || rname.IndexOf("stone", StringComparison.OrdinalIgnoreCase) >= 0;
                        // A non-stone material is still accepted when its renderer is under a High
                        // branch.
                        if (!stoneY && !rHigh) continue;
                        // Later matches overwrite earlier ones. Without a High renderer, the last
                        // acceptable material in renderer order wins: a non-High renderer with
                        // stone material A followed by another with stone material B returns B.
                        bestM = m; bestPath = cand + "/" + rname + ":" + n;
                        // A stone material on a High renderer stops the slot scan at once.
                        if (rHigh && stoneY) break;
                    }
                    // Any material found on a High renderer ends the renderer loop, whether or not
                    // it was stone.
                    if (bestM != null && rHigh) break;
                }
                // A match returns straight away; otherwise the loop moves to the next candidate
                // prefab.
                if (bestM != null)
                {
                    // 4144: diagnostyka kamienia: kandydat, zwycięski obiekt i materiał.
                    try { MagiaRunicznaPlugin.Log?.LogInfo("Lampka 4144: podstawka sharedMaterial " + bestPath + " shader=" + (bestM.shader != null ? bestM.shader.name : "brak")); } catch (Exception e) { MagiaLog.Site("Lampka4144", e); }
                    return bestM;
                }
            }
            try { MagiaRunicznaPlugin.Log?.LogInfo("Lampka 4144: brak nazwanego kamienia, dawna podstawka"); } catch (Exception e) { MagiaLog.Site("Lampka4144.Dawna", e); }
            // Reached only when none of the four candidates gave a matching material, including
            // when none of them could be found.
            return BaseMat4137();
        }

        // Dawny wybór materiału sprzed 4144, zostaje jako zapas.
        private static Material BaseMat4137()
        {
            // This candidate list includes wooden pieces as a last resort for the base material.
            var cands = new[] { "stone_wall_1x1", "stone_floor_2x2", "piece_chest_wood", "woodwall" };
            foreach (var cand in cands)
            {
                GameObject src = null;
                try { src = PrefabManager.Instance.GetPrefab(cand); } catch (Exception e) { MagiaLog.Site("MagiaNightLamp.BaseMat", e); }
                if (src == null) continue;
                try
                {
                    // Najpierw materiał budowli bez falowania, potem pierwszy materiał bez śniegu.
                    var aos = MagiaWyglad979.NoRipple(MagiaWyglad981.PieceMat(cand));
                    // Whatever the two helpers return, if it is non-null, is used directly; an
                    // exception inside them is logged and the renderer scan below runs instead.
                    if (aos != null)
                    {
                        try { MagiaRunicznaPlugin.Log?.LogInfo("Lampka 4127: podstawka z " + cand + " " + aos.name); } catch (Exception e) { MagiaLog.Site("Lampka4127", e); }
                        return aos;
                    }
                }
                catch (Exception e) { MagiaLog.Site("MagiaNightLamp.PieceMat", e); }
                // This fallback returns the first MeshRenderer material whose shader name lacks
                // Snow, without the Custom/Piece filter that BaseMat applies.
                foreach (var mr in src.GetComponentsInChildren<MeshRenderer>(true))
                    if (mr != null && mr.sharedMaterial != null && mr.sharedMaterial.shader != null
                        && mr.sharedMaterial.shader.name.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) < 0)
                        return mr.sharedMaterial;
            }
            try { MagiaRunicznaPlugin.Log?.LogInfo("Lampka 4135: podstawka bez Standard, material budowli nieznaleziony"); } catch (Exception e) { MagiaLog.Site("Lampka4135", e); }
            // Build passes this null straight to every base plate it creates.
            return null;
        }

        /// <summary>
        /// Creates one child mesh object with shadows off. Only when collide is true does it get a
        /// collider: a SphereCollider for the cached sphere mesh, otherwise a BoxCollider. Unity
        /// fits either collider to the mesh bounds, so a cylinder plate gets a flat box.
        /// </summary>
        private static GameObject Part(Transform parent, Mesh mesh, Material mat, Vector3 pos, Vector3 scale, int layer, bool collide)
        {
            // SetParent with worldPositionStays false makes pos and scale local to the parent.
            var go = new GameObject("czesc"); go.layer = layer; go.transform.SetParent(parent, false);
            go.transform.localPosition = pos; go.transform.localScale = scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = mat; r.shadowCastingMode = ShadowCastingMode.Off;
            if (collide) { if (mesh == s_sphere) go.AddComponent<SphereCollider>(); else go.AddComponent<BoxCollider>(); }
            return go;
        }

        private static void Build(string prefab, string token, bool inHammer)
        {
            string src = null;
            foreach (var c in new[] { "wood_pole", "stone_pillar", "stone_wall_1x1" })
            {
                GameObject p = null; try { p = PrefabManager.Instance.GetPrefab(c); } catch (Exception e) { MagiaLog.Site("MagiaNightLamp.Probe", e); }
                // The first of these prefabs that exists and carries a Piece component becomes the
                // source, so the clone inherits the game's building behaviour.
                if (p != null && p.GetComponent<Piece>() != null) { src = c; break; }
            }
            // Without a source nothing is cloned or registered for this prefab name.
            if (src == null) { MagiaRunicznaPlugin.Log?.LogError("Lampka runiczna: brak elementu z gry do skopiowania."); return; }

            var go = PrefabManager.Instance.CreateClonedPrefab(prefab, src);
            if (go == null) return;
            // Z klonu znika LODGroup, kolidery, renderer i wszystkie dzieci; zostają
            // komponenty budowli (Piece, WearNTear).
            var lod = go.GetComponent<LODGroup>(); if (lod != null) UnityEngine.Object.DestroyImmediate(lod);
            // All colliders are removed; the lamp's own colliders come from Part below.
            foreach (var col in go.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(col);
            var mr = go.GetComponent<MeshRenderer>(); if (mr != null) UnityEngine.Object.DestroyImmediate(mr);
            var mf = go.GetComponent<MeshFilter>(); if (mf != null) UnityEngine.Object.DestroyImmediate(mf);
            // Children are destroyed from the last index down so that the remaining indices stay
            // valid while DestroyImmediate removes them one by one.
            for (int i = go.transform.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
            // Falls back to the clone's own layer if no layer named "piece" exists.
            int layer = LayerMask.NameToLayer("piece"); if (layer < 0) layer = go.layer;

            // Model: trzy warianty podstawki (aktywna tylko stojąca), kula w osobnym obiekcie
            var model = new GameObject("LampkaModel"); model.layer = layer; model.transform.SetParent(go.transform, false);
            // Creates an empty holder for one base variant under the model.
            GameObject Pod(string nm) { var p = new GameObject(nm); p.layer = layer; p.transform.SetParent(model.transform, false); return p; }

            // One material is shared by all six base plates.
            var mat = BaseMat();
            // Unity's cylinder is 1 wide and 2 tall, so the wide plate is 0.24 across and 0.04
            // high; centred at y 0.02, it spans 0 to 0.04. The small plate is 0.024 high, centred
            // at 0.05, and spans 0.038 to 0.062, resting on the wide one.
            var podPod = Pod("PodStand");                                       // leży (powierzchnia)
            Part(podPod.transform, s_cyl, mat, new Vector3(0f, 0.02f, 0f), new Vector3(0.24f, 0.02f, 0.24f), layer, true);
            Part(podPod.transform, s_cyl, mat, new Vector3(0f, 0.05f, 0f), new Vector3(0.13f, 0.012f, 0.13f), layer, false);

            // A mirror image of the standing base along -Y: the plates hang below the attach
            // point, spanning 0 to -0.062.
            var podHang = Pod("PodHang");                                        // wisi pod stropem (spód płyty w pozycji attach)
            Part(podHang.transform, s_cyl, mat, new Vector3(0f, -0.02f, 0f), new Vector3(0.24f, 0.02f, 0.24f), layer, true);
            Part(podHang.transform, s_cyl, mat, new Vector3(0f, -0.05f, 0f), new Vector3(0.13f, 0.012f, 0.13f), layer, false);

            // A 90° turn about X moves the cylinder axis from +Y to +Z, so the wide plate spans z
            // 0 to 0.04 and the small one sits in front of it.
            var podWall = Pod("PodWall");                                        // na ścianie: płyty obrócone o 90° wokół X, oparte na osi Z
            Part(podWall.transform, s_cyl, mat, new Vector3(0f, 0f, 0.02f), new Vector3(0.24f, 0.02f, 0.24f), layer, true).transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            Part(podWall.transform, s_cyl, mat, new Vector3(0f, 0f, 0.05f), new Vector3(0.13f, 0.012f, 0.13f), layer, false).transform.localRotation = Quaternion.Euler(90f, 0f, 0f);

            // Hanging and wall bases start inactive, so a freshly built prefab shows the standing
            // base.
            podHang.SetActive(false); podWall.SetActive(false);

            // The sphere group sits 0.30 above the origin; the heat trigger copies this position
            // below.
            var kula = new GameObject("Kula"); kula.layer = layer; kula.transform.SetParent(model.transform, false);
            kula.transform.localPosition = new Vector3(0f, 0.30f, 0f);
            // Trzy warstwy: marmurowa skorupa, świecące jądro i płaska poświata, do tego światło punktowe.
            var outer = Part(kula.transform, s_sphere, ShellMat(), Vector3.zero, Vector3.one * 0.22f, layer, true); outer.name = "Skorupa";
            // Sphere primitives are 1 across, so the 0.15 core sits inside the 0.22 shell; only
            // the shell gets a collider. Render queues of 3001, 3002 and 3003 draw the shell, then
            // the core, then the halo.
            var core = Part(kula.transform, s_sphere, CoreMat(), Vector3.zero, Vector3.one * 0.15f, layer, false); core.name = "Jadro";
            // The halo is a flat quad 0.75 across, fixed to the sphere's orientation.
            var halo = Part(kula.transform, s_quad, HaloMat(), Vector3.zero, Vector3.one * 0.75f, layer, false); halo.name = "Halo";
            var ll = new GameObject("Swiatlo"); ll.transform.SetParent(kula.transform, false); var light = ll.AddComponent<Light>();
            // The point light reaches 7 units and casts no shadows.
            light.type = LightType.Point; light.range = 7f; light.intensity = 0.9f; light.shadows = LightShadows.None;
            // obiekt zasięgu ciepła: wyzwalacz kulisty z EffectArea typu Heat
            var heat = new GameObject("Cieplo");
            // Uses the character_trigger layer only if it exists; otherwise the new object keeps
            // its default layer.
            int thLayer = LayerMask.NameToLayer("character_trigger"); if (thLayer >= 0) heat.layer = thLayer;
            // The trigger hangs off the root rather than the model, so it stays active when a base
            // variant is toggled.
            heat.transform.SetParent(go.transform, false); heat.transform.localPosition = kula.transform.localPosition;
            // A trigger radius of 3.5 is half the light's 7-unit range.
            var hc = heat.AddComponent<SphereCollider>(); hc.isTrigger = true; hc.radius = 3.5f;
            var ea = heat.AddComponent<EffectArea>(); ea.m_type = EffectArea.Type.Heat;
            // WearNTear: wszystkie stany pokazują ten sam model, bez wersji mokrej
            var wnt = go.GetComponent<WearNTear>();
            // All wear states point at the same model, so damage never swaps the visual, and there
            // is no wet variant.
            if (wnt != null) { wnt.m_new = model; wnt.m_worn = model; wnt.m_broken = model; wnt.m_wet = null; wnt.m_noSupportWear = false; }
            var piece = go.GetComponent<Piece>();
            // The "$" prefix makes these localization tokens, resolved from the terms added in
            // Register.
            if (piece != null) { piece.m_name = "$" + token; piece.m_description = "$" + token + "_desc"; }
            MagiaPieceRules.PlaceAnywhere(piece, "Lampka runiczna");                     // 0.39.810
            go.AddComponent<MagiaNightLampPiece>();

            // The hanging and wall prefabs are only registered with PrefabManager, so they exist
            // by name but have no hammer entry.
            if (!inHammer) { PrefabManager.Instance.AddPrefab(go); return; }

            // The recipe needs a workbench and costs 2 Stone, 2 Resin, 2 GreydwarfEye and 1
            // SurtlingCore. The final true in each RequirementConfig is Jotunn's recover flag.
            var pieceConfig = new PieceConfig
            {
                Name = "$" + token,
                Description = "$" + token + "_desc",
                PieceTable = "Hammer",
                Category = "Rune World",
                CraftingStation = "piece_workbench",
                Icon = Icon(Kind.Stand),  // jedna ikonka dla wszystkich
                Requirements = new[] 
                { 
                    new RequirementConfig("Stone", 2, 0, true), 
                    new RequirementConfig("Resin", 2, 0, true),
                    new RequirementConfig("GreydwarfEye", 2, 0, true),
                    new RequirementConfig("SurtlingCore", 1, 0, true)
                }
            };
            
            PieceManager.Instance.AddPiece(new CustomPiece(go, pieceConfig));
        }

        private static Material Mat(string shader, string fallback)
        {
            // Tries the requested shader, then the fallback, then Sprites/Default.
            var sh = Shader.Find(shader) ?? Shader.Find(fallback) ?? Shader.Find("Sprites/Default");
            return new Material(sh);
        }

        /// <summary>
        /// The orange tint multiplies the grey marble texture. For example, a vein value of 0.7
        /// gives about (0.7, 0.42, 0.175) at alpha 0.75. Each call makes a new material, but all of
        /// them share one cached texture.
        /// </summary>
        private static Material ShellMat()
        {
            // Sprites/Default z marmurową teksturą, półprzezroczysta, kolejka przed jądrem i poświatą.
            return new Material(Shader.Find("Sprites/Default"))
            {
                mainTexture = MarbleTex(),
                color = new Color(1f, 0.6f, 0.25f, 0.75f), renderQueue = 3001
            };
        }

        /// <summary>
        /// Alpha 0.3 times the radial falloff gives a halo that is 0.3 opaque at the centre and
        /// fades to 0 at the edge.
        /// </summary>
        private static Material HaloMat()
        {
            // Sprites/Default z mapą radialną.
            return new Material(Shader.Find("Sprites/Default"))
            {
                mainTexture = RadialTex(), color = new Color(1f, 0.6f, 0.25f, 0.3f), renderQueue = 3003
            };
        }

        /// <summary>
        /// Alpha 0.9 times the sphere map's 0.35 to 1 range gives about 0.315 at the poles and 0.9
        /// at the equator.
        /// </summary>
        private static Material CoreMat()
        {
            // Sprites/Default z mapą dopasowaną do kuli (jaśniejszy równik).
            return new Material(Shader.Find("Sprites/Default"))
            {
                mainTexture = RadialSphereTex(), color = new Color(1f, 0.6f, 0.25f, 0.9f), renderQueue = 3002
            };
        }

        // Runy jako jasne kreski na przezroczystym tle, rozłożone równo w poziomie,
        // nad i pod nimi linia; tekstura zawija się w poziomie.
        private static Texture2D RuneTex()
        {
            if (s_runeTex != null) return s_runeTex;
            int W = 512, H = 256;
            // Per-pixel coverage from 0 to 1, written only by Line and converted to colours at the
            // end.
            var px = new float[W * H];
            // kreska o miękkich brzegach z (x1,y1) do (x2,y2)
            void Line(float x1, float y1, float x2, float y2, float w)
            {
                // The step count is twice the longer axis length plus 2, so samples lie at most
                // half a pixel apart. For example, a segment from (0,0) to (10,4) gets 22 steps.
                int steps = (int)(Mathf.Max(Mathf.Abs(x2 - x1), Mathf.Abs(y2 - y1)) * 2f + 2);
                for (int s = 0; s <= steps; s++)
                {
                    float t = (float)s / steps;
                    float cx = Mathf.Lerp(x1, x2, t), cy = Mathf.Lerp(y1, y2, t);
                    // Each sample stamps a 9x9 neighbourhood with alpha 1 - d/w, so with w = 3.2
                    // only pixels within 3.2 of the centre count. Taking the maximum keeps
                    // overlapping strokes from getting brighter.
                    for (int oy = -4; oy <= 4; oy++)
                        for (int ox = -4; ox <= 4; ox++)
                        {
                            // Adding W before the modulo keeps x non-negative for small negative
                            // offsets, so strokes wrap around the horizontal seam; y is clipped
                            // instead.
                            int x = ((int)cx + ox + W) % W;                    // zawijanie
                            int y = (int)cy + oy;
                            if (y < 0 || y >= H) continue;
                            float d = Mathf.Sqrt(ox * ox + oy * oy);
                            float a = Mathf.Clamp01(1f - d / w);
                            int idx = y * W + x;
                            if (a > px[idx]) px[idx] = a;
                        }
                }
            }
            // Each glyph gets a cell W/GC wide, drawn in its middle 60%. With 10 glyphs a cell is
            // 51.2 pixels, and the 70-pixel rune starts at yTop = 128 - 35 = 93.
            int GC = Glyphs.Length;
            float gw = (float)W / GC;
            float gh = 70f;                                                // wysokość runy w pikselach
            float yTop = H * 0.5f - gh * 0.5f;
            for (int gi = 0; gi < GC; gi++)
            {
                var g = Glyphs[gi];
                float ox = gi * gw + gw * 0.2f, gww = gw * 0.6f;
                for (int i = 0; i + 3 < g.Length; i += 4)
                    Line(ox + g[i] * gww, yTop + g[i + 1] * gh, ox + g[i + 2] * gww, yTop + g[i + 3] * gh, 3.2f);
            }
            // Two rails run at y 128 ± 52.5, drawn as one-pixel segments across the full width so
            // they join through the wrap.
            for (int ox = 0; ox < W; ox++) { Line(ox, H * 0.5f - gh * 0.75f, ox + 1, H * 0.5f - gh * 0.75f, 1.6f); Line(ox, H * 0.5f + gh * 0.75f, ox + 1, H * 0.5f + gh * 0.75f, 1.6f); }
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat, name = "MR_LampkaRuny" };
            var cols = new Color[W * H];
            for (int i = 0; i < cols.Length; i++)
            {
                float a = px[i];
                // Colour and alpha both equal coverage, giving white strokes on a fully
                // transparent background.
                cols[i] = new Color(a, a, a, a);
            }
            tex.SetPixels(cols);
            // Apply(true) also rebuilds the mipmaps that this texture was created with.
            tex.Apply(true);
            return s_runeTex = tex;
        }

        // Marmurowe żyłkowanie z szumu Perlina, bezszwowe w poziomie.
        private static Texture2D MarbleTex()
        {
            // Built once; later calls reuse the cached texture.
            if (s_marble != null) return s_marble;
            int W = 256, H = 128;
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat };
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // u maps x onto a full circle, and Perlin noise is sampled on a circle of
                    // radius 2.2, so column 0 and column W meet without a seam. v shifts the
                    // sample linearly and does not repeat vertically.
                    float u = (float)x / W * Mathf.PI * 2f, v = (float)y / H * 3f;
                    float cx = Mathf.Cos(u) * 2.2f, cz = Mathf.Sin(u) * 2.2f;
                    // dwie oktawy perlinu wokół rury, v przesuwa próbkę
                    float n = Mathf.PerlinNoise(cx + 7.3f + v * 0.5f, cz + 3.1f + v) * 0.6f + Mathf.PerlinNoise(cx * 2.3f + 11f, cz * 2.3f + v * 2f) * 0.4f;
                    // 0.39.849: jasność żyłki z SmoothStep w zakresie 0.7–1.
                    float vein = Mathf.Lerp(0.7f, 1f, Mathf.SmoothStep(0f, 1f, n));
                    // Noise is weighted 0.6 and 0.4 across two octaves, then SmoothStep (clamped
                    // to 0 to 1) maps it into 0.7 to 1; for example, n = 0.5 gives 0.85.
                    tex.SetPixel(x, y, new Color(vein, vein, vein, 1f));
                }
            tex.Apply(true);
            return s_marble = tex;
        }

        // Mapa radialna 128x128: środek pełny, brzeg przezroczysty.
        private static Texture2D RadialTex()
        {
            if (s_radial != null) return s_radial;
            int S = 128;
            var tex = new Texture2D(S, S, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    // Distance is normalised by half the size, so corner pixels exceed 1 and end
                    // up fully transparent after the clamp.
                    float dist = Vector2.Distance(new Vector2(x, y), new Vector2(S * 0.5f, S * 0.5f)) / (S * 0.5f);
                    // 0.39.848: spadek wyostrzony krzywą ^3.
                    float a = Mathf.Clamp01(1f - dist); a = a * a * a;
                    // Cubing sharpens the falloff: a pixel halfway to the edge gets 0.5³ = 0.125
                    // alpha.
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            tex.Apply(true);
            return s_radial = tex;
        }

        // 0.39.845: mapa na kulę: równik jaśniejszy, ku biegunom alfa spada do 0.35.
        private static Texture2D RadialSphereTex()
        {
            // Built once and cached; this texture has no mipmaps.
            if (s_radialSphere != null) return s_radialSphere;
            const int W = 64, H = 64;
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // On Unity's sphere the texture's v runs from pole to pole, so the middle rows
                    // map to the equator. For example, y = 0 gives alpha 0.35 and y = 31 gives
                    // about 1.0; every column is identical.
                    float s = Mathf.Sin((float)y / (H - 1) * Mathf.PI);   // równik 1, bieguny 0
                    float a = 0.35f + 0.65f * s;
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            tex.Apply();
            return s_radialSphere = tex;
        }

        // Miękki poziomy pas: najjaśniejszy w środku wysokości, zanika ku górze i dołowi.
        private static Texture2D SoftTex()
        {
            // Unlike the other textures, this one is not cached, so each call builds a new one.
            const int S = 64;
            var tex = new Texture2D(S, S, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    // f falls linearly from 1 at the middle row to 0 at the top and bottom, then
                    // is squared; a row a quarter of the way from the middle gives 0.5² = 0.25.
                    float f = Mathf.Clamp01(1f - Mathf.Abs(y - S * 0.5f) / (S * 0.5f));
                    f *= f;
                    tex.SetPixel(x, y, new Color(f, f, f, f));
                }
            tex.Apply();
            return tex;
        }

        // Ikona: świecąca kula z poświatą i szarym uchwytem zależnym od wariantu.
        private static Sprite Icon(Kind kind)
        {
            // A new texture and sprite are built on every call.
            const int S = 64;
            var tex = new Texture2D(S, S, TextureFormat.RGBA32, false);
            // Texture row 0 is the bottom, so the hanging icon puts the ball lower (y 26) and its
            // plate near the top, while the standing and wall icons centre the ball at y 38.
            float oyOff = kind == Kind.Hang ? 26f : 38f;
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    Color c = new Color(0, 0, 0, 0);
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(S * 0.5f, oyOff));
                    // Inside radius 17 the colour blends from pale yellow to orange at 0.85 alpha;
                    // between 17 and 22 a ring fades from 0.5 alpha to 0. For example, d = 19.5
                    // gives alpha 0.25.
                    if (d < 17f) { float t = d / 17f; c = Color.Lerp(new Color(1f, 0.85f, 0.55f, 1f), new Color(1f, 0.5f, 0.18f, 0.85f), t); }
                    else if (d < 22f) c = new Color(1f, 0.6f, 0.25f, (22f - d) / 5f * 0.5f);
                    // rama
                    bool rame = false;
                    if (kind == Kind.Hang && y >= 54 && y <= 59 && Mathf.Abs(x - 32) <= 15) rame = true;
                    else if (kind == Kind.Hang && Mathf.Abs(x - 32) <= 1 && y > 45 && y < 54) rame = true;
                    else if (kind == Kind.Stand && y >= 6 && y <= 12 && Mathf.Abs(x - 32) <= 18) rame = true;
                    else if (kind == Kind.Wall && x >= 4 && x <= 9 && y >= 14 && y <= 56) rame = true;
                    // Handle pixels overwrite the ball and glow, so the handle always shows on
                    // top.
                    if (rame) c = new Color(0.45f, 0.45f, 0.5f, 1f);
                    tex.SetPixel(x, y, c);
                }
            tex.Apply();
            // The sprite covers the whole texture with its pivot in the centre.
            return Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f));
        }

        // dziesięć run jako odcinki (x1, y1, x2, y2) w jednostkach komórki
        private static readonly float[][] Glyphs = new float[][]
        {
            new float[]{0.35f,0.10f,0.35f,0.90f,  0.35f,0.75f,0.70f,0.95f,  0.35f,0.55f,0.70f,0.75f},
            new float[]{0.30f,0.10f,0.30f,0.90f,  0.30f,0.90f,0.70f,0.65f,  0.70f,0.65f,0.70f,0.10f},
            new float[]{0.65f,0.90f,0.35f,0.50f,  0.35f,0.50f,0.65f,0.10f},
            new float[]{0.50f,0.10f,0.50f,0.90f,  0.50f,0.55f,0.20f,0.90f,  0.50f,0.55f,0.80f,0.90f},
            new float[]{0.50f,0.10f,0.50f,0.90f},
            new float[]{0.50f,0.10f,0.50f,0.90f,  0.50f,0.90f,0.25f,0.65f,  0.50f,0.90f,0.75f,0.65f},
            new float[]{0.50f,0.10f,0.25f,0.50f,  0.25f,0.50f,0.50f,0.90f,  0.50f,0.90f,0.75f,0.50f,  0.75f,0.50f,0.50f,0.10f},
            new float[]{0.35f,0.10f,0.35f,0.90f,  0.35f,0.90f,0.65f,0.70f,  0.65f,0.70f,0.35f,0.50f,  0.35f,0.50f,0.65f,0.30f,  0.65f,0.30f,0.35f,0.10f},
            new float[]{0.30f,0.10f,0.30f,0.90f,  0.70f,0.10f,0.70f,0.90f,  0.30f,0.65f,0.70f,0.35f},
            new float[]{0.30f,0.90f,0.30f,0.10f,  0.30f,0.90f,0.70f,0.60f}
        };
    }
}
