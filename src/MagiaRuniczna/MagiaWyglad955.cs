/*
 * Rebuilds the look and placement of decoration prefabs. Apply picks a builder by prefab name. It
 * attaches the cauldron crafting station and the grimoire logic before testing for a graphics
 * device, and creates meshes and materials only when a device exists. Builders add children named
 * with the MR955_ prefix through Part and Group, and HideAllBut955 relies on that prefix to keep
 * only them visible. Meshes and materials sit in static caches keyed by strings, so every
 * placement shares them for the life of the process. After building, Kitbash strips leftovers and
 * Contact writes a view-versus-collider line into Report; RecoverAudit, AfterAll, Krysztal and
 * KragPodest are separate entry points.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using Jotunn.Managers;

namespace MagiaRuniczna
{
    /// <summary>
    /// Wygląd i osadzenie obiektów Magii Runicznej.
    ///
    /// Zamienia bryły zastępcze (954) na nowe meble i sprząta resztki kitbashu.
    /// Stojaki, kinkiety i paleniska są osadzane tak, żeby nic nie odstawało
    /// od muru, nie pływało w powietrzu ani nie zachodziło przez zderzacz.
    /// Miarą są widok i zderzacz z gry.
    /// Obręcz run kociołka leży na rzeczywistym profilu korpusu kociołka.
    /// Szkło butelek nie ma twardego szwu.
    /// </summary>
    internal static class MagiaWyglad955
    {
        /// <summary>
        /// Info puts this in front of every message this class logs, so its lines can be found in
        /// the shared log.
        /// </summary>
        internal const string LogPrefix = "0.40.955 wygląd: ";
        /// <summary>
        /// Set the first time Apply finds no graphics device, so the skip notice is written once
        /// per process even though Apply runs for each decoration.
        /// </summary>
        private static bool s_noGfxLogged;

        /// <summary>
        /// True when Unity reports the Null graphics device, as in a headless or batch process. If
        /// reading SystemInfo throws, the error is logged and the method answers true, so a failure
        /// leads to skipping mesh and material work rather than attempting it.
        /// </summary>
        private static bool NoGfx()
        {
            try
            {
                return SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaWyglad955#L29", ex);
                return true;
            }
        }

        private static void Info(string s)
        {
            // The plugin logger may still be null; the null-conditional call then drops the
            // message instead of throwing.
            MagiaRunicznaPlugin.Log?.LogInfo(LogPrefix + s);
        }

        /// <summary>
        /// Tilts local up onto the given normal, then spins around that tilted axis by yaw degrees,
        /// because the right-hand yaw rotation is applied first. A normal shorter than 0.01
        /// (squared length under 0.0001) is replaced by straight up, so FromToRotation never gets a
        /// zero vector. Example: normal (0, 0, 2) with yaw 90 turns the object a quarter around its
        /// own axis and then lays that axis along +Z.
        /// </summary>
        internal static Quaternion CrystalRot(Vector3 normal, float yaw)
        {
            if (normal.sqrMagnitude < 0.0001f) normal = Vector3.up;
            return Quaternion.FromToRotation(Vector3.up, normal.normalized) * Quaternion.Euler(0f, yaw, 0f);
        }

        /// <summary>
        /// Wejście dla każdej dekoracji. Logika stacji kociołka i Grimoire
        /// działa także bez grafiki, bryły i materiały tylko z grafiką.
        /// </summary>
        internal static void Apply(GameObject go, MagiaDekoracje944Rules.Entry e)
        {
            // A missing Prefab name becomes empty, so no builder matches and only Kitbash and
            // Contact run for that object.
            if (go == null) return;
            string p = e.Prefab ?? "";
            try
            {
                // These hooks come before the graphics test, so a headless process still gets the
                // cauldron's crafting station and the grimoire component; the cauldron also passes
                // through KociolekLook below when graphics exist.
                if (p == "MagiaRuniczna_Kociolek944") KociolekStation(go);
                if (p == "MagiaRuniczna_Grimoire944") GrimoireFix(go);
                if (NoGfx())
                {
                    if (!s_noGfxLogged)
                    {
                        s_noGfxLogged = true;
                        Info("brak grafiki (serwer/NoGfx) – pomijam bryły i materiały 955, logika kociołka i Grimoire podpięta");
                    }
                    return;
                }
                // At most one builder runs per prefab; names outside this list go straight to
                // cleanup and measurement.
                switch (p)
                {
                    case "MagiaRuniczna_Kociolek944": KociolekLook(go); break;
                    case "MagiaRuniczna_Polka944": Regal(go); break;
                    case "MagiaRuniczna_Zioly944": Stojak(go); break;
                    case "MagiaRuniczna_Palenisko944": Palenisko(go); break;
                    case "MagiaRuniczna_SwiecaScienna944": Kinkiet(go); break;
                    case "MagiaRuniczna_Latarnia944": KrysztalLantern(go); break;
                }
                // The order matters: Kitbash removes renderers with DestroyImmediate before
                // Contact measures, so the report describes the object after cleanup and carries
                // the removal count in the same line.
                int junk = Kitbash(go, p);
                Contact(go, p, junk);
            }
            catch (Exception ex)
            {
                // An exception stops the remaining steps for this object only and is logged with
                // its prefab name; the object may stay half built while other decorations carry
                // on.
                MagiaLog.Site("MagiaWyglad955.Apply " + p, ex);
            }
        }

        // ================================================================
        //  CZĘŚCI I ZDERZACZE
        // ================================================================

        private static Transform Part(Transform parent, string name, Mesh mesh, Material mat, bool shadows = true)
        {
            // Each new part copies its parent's layer and gets the MR955_ prefix, which
            // HideAllBut955 and SkipLampPart look for. SetParent with false keeps the fresh
            // identity local transform, so callers position parts in the parent's space. Mesh and
            // material are assigned as shared assets, so cached meshes and materials are not
            // duplicated per object; callers switch shadows off for glass, liquid and glow parts.
            var go = new GameObject("MR955_" + name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            return go.transform;
        }

        /// <summary>
        /// An empty container on the same layer with the MR955_ prefix, used as the parent of a
        /// builder's parts so they can be placed together.
        /// </summary>
        private static Transform Group(GameObject go, string name)
        {
            var g = new GameObject("MR955_" + name) { layer = go.layer };
            g.transform.SetParent(go.transform, false);
            return g.transform;
        }

        /// <summary>
        /// Disables every renderer, including inactive ones, whose own object name lacks the MR955_
        /// prefix; the test looks only at the renderer's object, not at its parents. Particle
        /// renderers are skipped, so the prefab's particle effects keep drawing.
        /// </summary>
        private static void HideAllBut955(GameObject go)
        {
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                if ((r.gameObject.name ?? "").StartsWith("MR955_", StringComparison.Ordinal))
                    continue;
                r.enabled = false;
            }
        }

        /// <summary>
        /// Disables only colliders that are enabled and not triggers, and returns how many it
        /// switched off for the log. Builders call it before AddBox, so the added box becomes the
        /// object's only solid collider while triggers stay as they were.
        /// </summary>
        private static int SolidOff(GameObject go)
        {
            int n = 0;
            foreach (var c in go.GetComponentsInChildren<Collider>(true))
            {
                if (c != null && !c.isTrigger && c.enabled)
                {
                    c.enabled = false;
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// The box sits on its own MR955_Zderzacz child with an identity local transform, so center
        /// and size are given in the object's local space, the same space VisBounds and
        /// ContactBounds report in.
        /// </summary>
        private static BoxCollider AddBox(GameObject go, Vector3 center, Vector3 size)
        {
            var holder = new GameObject("MR955_Zderzacz") { layer = go.layer };
            holder.transform.SetParent(go.transform, false);
            var box = holder.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
            return box;
        }

        /// <summary>Obrys widocznych siatek w układzie obiektu (narożniki bounds).</summary>
        internal static bool VisBounds(GameObject go, out Bounds b)
        {
            // Each enabled renderer's mesh box is turned into its eight corners. Each corner goes
            // to world space through the renderer and back into the root's space, and the result
            // encloses them all. Rotated or scaled children therefore widen the box to a
            // conservative fit. Returns false and a default Bounds when no renderer with a mesh
            // qualifies.
            b = default(Bounds);
            bool any = false;
            var root = go.transform;
            foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr == null || !mr.enabled) continue;
                // Only objects switched off themselves are skipped; an object that is active but
                // sits under an inactive parent still counts.
                if (!mr.gameObject.activeInHierarchy && !mr.gameObject.activeSelf) continue;
                var mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                var mb = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i choose the minus or plus side on x, y and z; i = 0
                    // gives the minimum corner and i = 7 the maximum.
                    var corner = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var p = root.InverseTransformPoint(mr.transform.TransformPoint(corner));
                    // The first point seeds a zero-size box, since encapsulating into the default
                    // Bounds would also pull in the origin.
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                    else b.Encapsulate(p);
                }
            }
            return any;
        }

        /// <summary>Obrys stałych zderzaczy w układzie obiektu (bez triggerów i wklęsłych siatek).</summary>
        internal static bool ContactBounds(GameObject go, out Bounds b)
        {
            // Same corner method as VisBounds, but over enabled solid colliders; triggers and
            // non-convex mesh colliders are left out. A capsule is measured as if its axis were
            // local Y, with height no less than its diameter: radius 0.2 and height 0.3 give a 0.4
            // cube.
            b = default(Bounds);
            bool any = false;
            var root = go.transform;
            foreach (var col in go.GetComponentsInChildren<Collider>(true))
            {
                if (col == null || !col.enabled || col.isTrigger) continue;
                var mc = col as MeshCollider;
                if (mc != null && !mc.convex) continue;
                Bounds lb;
                // A convex mesh collider uses its mesh's own bounds; any other collider type is
                // passed over.
                if (col is BoxCollider box) lb = new Bounds(box.center, box.size);
                else if (col is SphereCollider sph) lb = new Bounds(sph.center, Vector3.one * sph.radius * 2f);
                else if (col is CapsuleCollider cap)
                    lb = new Bounds(cap.center, new Vector3(cap.radius * 2f,
                        Mathf.Max(cap.height, cap.radius * 2f), cap.radius * 2f));
                else if (mc != null && mc.sharedMesh != null) lb = mc.sharedMesh.bounds;
                else continue;
                for (int i = 0; i < 8; i++)
                {
                    var corner = lb.center + Vector3.Scale(lb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var p = root.InverseTransformPoint(col.transform.TransformPoint(corner));
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                    else b.Encapsulate(p);
                }
            }
            return any;
        }

        // ================================================================
        //  OSADZENIE: ściana / wisząca / podłoga, raport widok–zderzacz
        // ================================================================

        private static void Contact(GameObject go, string p, int junk)
        {
            // Classifies the prefab by name: members of s_wall are wall pieces, members of s_hang
            // hang, and everything else stands on the floor. Wall pieces pass when WallFlush
            // accepts the back of the view against the back of the collider. Hanging pieces are
            // not checked. Floor pieces pass when Grounded accepts the view's bottom against the
            // collider's bottom. Failing verdicts carry the gap: a view bottom of 0.015 over a
            // collider bottom of 0 gives RÓŻNICA y=0.015 when Grounded rejects it.
            try
            {
                bool hasVis = VisBounds(go, out var vis);
                bool hasCol = ContactBounds(go, out var col);
                string kind = s_wall.Contains(p) ? "ściana" : s_hang.Contains(p) ? "wisząca" : "podłoga";
                string verdict;
                if (!hasVis)
                    verdict = "brak widoku";
                else if (kind == "ściana")
                    verdict = hasCol && MagiaWyglad955Rules.WallFlush(vis.max.z, col.max.z)
                        ? "przy ścianie"
                        : "ODSTAJE/ZACHODZI z=" + (hasCol ? (vis.max.z - col.max.z).ToString("0.000") : "?");
                else if (kind == "wisząca")
                    verdict = "pominięte (wisząca)";
                else
                {
                    // With no solid collider, the pivot height 0 counts as the ground.
                    float floor = hasCol ? col.min.y : 0f;
                    verdict = MagiaWyglad955Rules.Grounded(vis.min.y, floor)
                        ? "na ziemi"
                        : "RÓŻNICA y=" + (vis.min.y - floor).ToString("0.000");
                }
                // Tab-separated fields: prefab, kind, verdict, view and collider ranges on y and z
                // with three decimals, then the Kitbash count; a dash stands for a missing box.
                string line = p + "\t" + kind + "\t" + verdict
                    + "\twidok y[" + (hasVis ? vis.min.y.ToString("0.000") + ".." + vis.max.y.ToString("0.000") : "-")
                    + "] z[" + (hasVis ? vis.min.z.ToString("0.000") + ".." + vis.max.z.ToString("0.000") : "-")
                    + "]\tzderzacz y[" + (hasCol ? col.min.y.ToString("0.000") + ".." + col.max.y.ToString("0.000") : "-")
                    + "] z[" + (hasCol ? col.min.z.ToString("0.000") + ".." + col.max.z.ToString("0.000") : "-")
                    + "]\tresztki usunięte " + junk;
                // Report keeps one line per measured object; nothing in this class clears it.
                Report.Add(line);
                Info("osadzenie " + line);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaWyglad955.Contact", ex);
            }
        }

        /// <summary>
        /// Usuwa resztki kitbashu wg nazw obiektów, materiałów i shaderów.
        /// Gołe liście drzewa znikają w całości, reszta traci renderer albo emisję cząstek.
        /// </summary>
        private static int Kitbash(GameObject go, string p)
        {
            // A renderer counts as junk when KitbashJunk accepts its object name together with any
            // one of its material and shader names; a renderer without materials is judged by name
            // alone. Null material slots are skipped, so a renderer whose slots are all null is
            // never junk.
            int removed = 0;
            var sb = new StringBuilder();
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                string n = r.gameObject.name ?? "";
                var mats = r.sharedMaterials;
                bool junk = false;
                if (mats == null || mats.Length == 0)
                    junk = MagiaWyglad955Rules.KitbashJunk(n, "", "");
                else
                {
                    foreach (var m in mats)
                    {
                        if (m == null) continue;
                        if (MagiaWyglad955Rules.KitbashJunk(n, m.name, m.shader != null ? m.shader.name : ""))
                        {
                            junk = true;
                            break;
                        }
                    }
                }
                if (!junk) continue;
                removed++;
                // The log sample stops growing once it reaches 300 characters; the last appended
                // name may run slightly past that.
                if (sb.Length < 300)
                    sb.Append(n).Append(mats != null && mats.Length != 0 && mats[0] != null
                        ? "(" + mats[0].name + ")" : "").Append(' ');
                // Lights on the junk object and below it are switched off before any removal, so
                // the part stops lighting the scene whichever branch follows.
                foreach (var l in r.GetComponentsInChildren<Light>(true))
                    if (l != null) l.enabled = false;
                var obj = r.gameObject;
                bool particles = r is ParticleSystemRenderer;
                // The whole object is destroyed only when it is a leaf, is not the root, and has
                // at most three components, such as Transform, MeshFilter and renderer. Otherwise
                // a particle renderer is hidden and its emission stopped, and a mesh renderer
                // loses itself and its MeshFilter while the object, its children and other
                // components remain. DestroyImmediate is used because Contact measures in the same
                // frame, and a deferred Destroy would leave the renderer to be counted.
                if (obj.transform.childCount == 0 && obj.transform != go.transform
                    && obj.GetComponents<Component>().Length <= 3)
                {
                    UnityEngine.Object.DestroyImmediate(obj);
                }
                else if (particles)
                {
                    r.enabled = false;
                    var ps = obj.GetComponent<ParticleSystem>();
                    if (ps != null)
                    {
                        var em = ps.emission;
                        em.enabled = false;
                    }
                }
                else
                {
                    var mf = r.GetComponent<MeshFilter>();
                    UnityEngine.Object.DestroyImmediate(r);
                    if (mf != null) UnityEngine.Object.DestroyImmediate(mf);
                }
            }
            if (removed > 0)
                Info(p + ": usunięte resztki kitbashu " + removed + " – " + sb.ToString().Trim());
            return removed;
        }

        // ================================================================
        //  MATERIAŁY 955
        // ================================================================

        private static Material s_wood, s_cork, s_metalDark, s_runeGlow, s_kragStone, s_lampGold, s_invisible;
        private static bool s_lawa4129;
        /// <summary>
        /// One-shot flag: LavaMat logs the lava shader and emission only for the first material it
        /// makes.
        /// </summary>
        private static bool s_lawaGlow;

        /// <summary>
        /// Builds a lit material through MagiaShader949.NewLit and sets metallic and glossiness
        /// only where the shader has those properties; other shaders keep their own defaults.
        /// </summary>
        private static Material Lit(Color c, float metal, float gloss, string who)
        {
            var m = MagiaShader949.NewLit(c, who);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gloss);
            return m;
        }

        /// <summary>
        /// Generates the 64×64 grain texture once and caches the material in s_wood. Brightness is
        /// 0.86 + 0.14·sin(...), so it ranges from 0.72 to 1.0 before noise; the stripes follow
        /// rows, with a small sideways wobble from x. Example: pixel (0, 0) has sin 0, so its grain
        /// is 0.86 times the base brown and the noise value.
        /// </summary>
        internal static Material Wood()
        {
            if (s_wood != null) return s_wood;
            int W = 64;
            var px = new Color32[W * W];
            var baseC = new Color(0.36f, 0.24f, 0.15f);
            for (int y = 0; y < W; y++)
                for (int x = 0; x < W; x++)
                {
                    float grain = 0.86f + 0.14f
                        * Mathf.Sin((y + 0.9f * Mathf.Sin(x * 0.12f)) * 1.6f);
                    // słoje z lekkim szumem
                    var c = baseC * grain * MagiaRunWyglad952Rules.Noise(x * 3 + 5, y * 7 + 1);
                    // Alpha is forced to 1 because multiplying the base colour also multiplies its
                    // alpha channel.
                    px[y * W + x] = new Color(c.r, c.g, c.b, 1f);
                }
            var tex = MagiaRunWyglad952.Tex(px, W, W, "MR955_drewno");
            // The textured material passes through MagiaWyglad954.Calm before it is cached;
            // texture and material are built only on the first call.
            return s_wood = MagiaWyglad954.Calm(
                MagiaRunWyglad952.Textured(tex, null, Color.black, "drewno955"));
        }

        /// <summary>
        /// Created on first use, then reused for every cork.
        /// </summary>
        private static Material Cork()
        {
            return s_cork != null
                ? s_cork
                : s_cork = Lit(new Color(0.55f, 0.4f, 0.25f), 0f, 0.15f, "955_korek");
        }

        /// <summary>
        /// Dark metal created on first use and shared by every caller, inside and outside this
        /// class.
        /// </summary>
        internal static Material MetalDark()
        {
            return s_metalDark != null
                ? s_metalDark
                : s_metalDark = Lit(new Color(0.36f, 0.36f, 0.4f), 0.55f, 0.7f, "955_grafit_metal");
        }

        /// <summary>
        /// One liquid material per colour index, filled on first use.
        /// </summary>
        private static readonly Dictionary<int, Material> s_liquid = new Dictionary<int, Material>();
        private static Material Liquid(int idx)
        {
            // The index wraps into the Liquids table in both directions: with a table of 6
            // entries, index 7 gives 1 and index -1 gives 5. Each liquid glows faintly, with 12 %
            // of its own colour as emission.
            if (s_liquid.TryGetValue(idx, out var m) && m != null) return m;
            var arr = MagiaWyglad955Rules.Liquids;
            var c = new Color(
                arr[((idx % arr.Length) + arr.Length) % arr.Length][0],
                arr[((idx % arr.Length) + arr.Length) % arr.Length][1],
                arr[((idx % arr.Length) + arr.Length) % arr.Length][2]);
            m = Lit(c, 0f, 0.85f, "955_ciecz");
            MagiaShader949.SetEmission(m, c * 0.12f);
            return s_liquid[idx] = m;
        }

        /// <summary>
        /// Builds the 512×64 rune mask once. Pixels accepted by BandGold become white with alpha
        /// 235, all others fully transparent, and the tint comes from the RuneGlow channels. When
        /// neither shader is found, the method returns null without caching, so each later call
        /// searches again, and GlowOverlay and KragPodest leave the overlay out.
        /// </summary>
        internal static Material RuneGlow()
        {
            if (s_runeGlow != null) return s_runeGlow;
            // pas X do obwodu, Y do wysokości; złota runa, reszta przezroczysta
            const int TW = 512, TH = 64;
            var px = new Color32[TW * TH];
            for (int y = 0; y < TH; y++)
                for (int x = 0; x < TW; x++)
                    px[y * TW + x] = MagiaRunWyglad952Rules.BandGold(x, y)
                        ? new Color32(255, 255, 255, 235)
                        : new Color32(255, 255, 255, 0);
            // blend alfa (Sprites/Default): runa złota, nie poświata
            var shader = Shader.Find("Sprites/Default")
                         ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            if (shader == null) return null;
            var m = new Material(shader)
            {
                name = "MR955_runy_blask",
                mainTexture = MagiaRunWyglad952.Tex(px, TW, TH, "MR955_runy_blask")
            };
            float[] ch = MagiaWyglad955Rules.RuneGlow;
            if (m.HasProperty("_Color"))
                m.SetColor("_Color", new UnityEngine.Color(ch[0], ch[1], ch[2], 1f));
            // queue transparent, żeby narysować po bryle
            m.renderQueue = 3001;
            return s_runeGlow = m;
        }

        /// <summary>
        /// Na każdą obręcz/wieniec run osobny mesh odsunięty na zewnątrz,
        /// oprawa przez UV (x obwód, y wysokość).
        /// </summary>
        private static void GlowOverlay(Transform src, float radial)
        {
            // The overlay becomes the source's MR955_RunyBlask child. A copy pushed outward along
            // the normals by GlowLift is preferred. When the mesh cannot be read, the same mesh is
            // reused and scaled by radial on x and z; for example, 1.004 widens a 0.4 m ring by
            // 1.6 mm. Nothing is added without a mesh or without a glow material.
            var mf = src != null ? src.GetComponent<MeshFilter>() : null;
            Material m = RuneGlow();
            if (mf == null || mf.sharedMesh == null || m == null) return;
            float lift = MagiaWyglad955Rules.GlowLift(mf.sharedMesh.bounds.extents.magnitude, radial);
            var liftMesh = Lifted(mf.sharedMesh, lift);
            var glow = Part(src, "RunyBlask", liftMesh ?? mf.sharedMesh, m, false);
            if (liftMesh == null) glow.localScale = new Vector3(radial, 1f, radial);
            // The overlay neither casts nor receives shadows, so it does not darken the band it
            // covers.
            glow.GetComponent<MeshRenderer>().receiveShadows = false;
        }

        private static readonly Dictionary<string, Mesh> s_lifted = new Dictionary<string, Mesh>();

        /// <summary>
        /// Copies the mesh and moves each vertex along its normal by d; d may be negative. Results
        /// are cached by instance ID and d rounded to four decimals, so distances closer than
        /// 0.0001 share one copy. Returns null for a null or unreadable source or on any error, and
        /// callers then fall back to the unmodified mesh.
        /// </summary>
        internal static Mesh Lifted(Mesh src, float d)
        {
            try
            {
                if (src == null || !src.isReadable) return null;
                string key = src.GetInstanceID() + "_" + d.ToString("0.0000");
                if (s_lifted.TryGetValue(key, out var cached) && cached != null) return cached;
                var m = UnityEngine.Object.Instantiate(src);
                m.name = src.name + "_blask";
                var v = m.vertices;
                var n = m.normals;
                // Normals that are missing or do not match the vertex count are recalculated
                // first, so every vertex has a direction.
                if (n == null || n.Length != v.Length) { m.RecalculateNormals(); n = m.normals; }
                for (int i = 0; i < v.Length; i++) v[i] += n[i] * d;
                m.vertices = v;
                // Bounds are recalculated because moved vertices may leave the old box.
                m.RecalculateBounds();
                return s_lifted[key] = m;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaWyglad955.Lifted", ex);
                return null;
            }
        }

        private static readonly Dictionary<string, Mesh> s_mesh = new Dictionary<string, Mesh>();

        /// <summary>
        /// The key alone identifies the mesh: a second call with the same key returns the first
        /// mesh even if the profile differs, which is why callers put sizes such as a column height
        /// or a radius into the key. Profiles are flat pairs passed to MagiaGeom953Rules.Lathe with
        /// the given number of sides.
        /// </summary>
        private static Mesh Lathe(string key, float[] prof, int sides)
        {
            if (s_mesh.TryGetValue(key, out var m) && m != null) return m;
            var g = MagiaGeom953Rules.Lathe(prof, sides, 1);
            m = MagiaRunWyglad952.ToMesh(g, "MR955_" + key, true);
            return s_mesh[key] = m;
        }

        /// <summary>
        /// Toczony mesh przedmiotu szklanego bez szwu: wspólne wierzchołki
        /// pierścieni, gładkie normalne ze stycznej profilu i jeden kierunek owijania.
        /// </summary>
        private static Mesh SmoothGlassTube(string key, float[] prof, int sides)
        {
            // Cached under smt_ plus the key, separate from Lathe's entry with the same key. A
            // profile of fewer than two points, or fewer than eight sides, falls back to Lathe.
            // Profile pairs are (radius, height); the grid has one ring per point and one vertex
            // per side, and the last column is joined to the first by index, so no duplicate seam
            // vertices exist.
            if (s_mesh.TryGetValue("smt_" + key, out var m) && m != null) return m;
            int n = prof != null ? prof.Length / 2 : 0;
            if (n < 2 || sides < 8) return Lathe(key, prof, sides);
            int R = n * sides;
            var v = new Vector3[R];
            var nm = new Vector3[R];
            var uv = new Vector2[R];
            int[] tri = new int[(n - 1) * sides * 6];
            // promień i wysokość każdego punktu; normała pierścienia ze stycznej profilu
            // (styczna uśredniona z sąsiadów → gładka czasza, bez segmentu na każdym odcinku)
            for (int i = 0; i < n; i++)
            {
                float r = prof[2 * i], y = prof[2 * i + 1];
                float r0, y0, r1, y1;
                // End rings use the one-sided difference to their single neighbour, inner rings
                // the difference between both neighbours. Example: points (0, 0), (0.1, 0.05),
                // (0.1, 0.2) give the middle ring the tangent (0.1, 0.2), normalised to (0.447,
                // 0.894), and the normal (0.894, -0.447), pointing out and slightly down.
                if (i == 0) { r0 = r; y0 = y; r1 = prof[2]; y1 = prof[3]; }
                else if (i == n - 1) { r0 = prof[2 * (i - 1)]; y0 = prof[2 * (i - 1) + 1]; r1 = r; y1 = y; }
                else { r0 = prof[2 * (i - 1)]; y0 = prof[2 * (i - 1) + 1]; r1 = prof[2 * (i + 1)]; y1 = prof[2 * (i + 1) + 1]; }
                float dr = r1 - r0, dy = y1 - y0;
                float len = Mathf.Sqrt(dr * dr + dy * dy);
                // Repeated points give a zero tangent, which falls back to straight up, so the
                // normal becomes horizontal.
                if (len < 1e-6f) { dr = 0f; dy = 1f; } else { dr /= len; dy /= len; }
                // normała na zewnątrz: prostopadła do stycznej
                float nr = dy, ny = -dr;
                for (int s = 0; s < sides; s++)
                {
                    float a = s * Mathf.PI * 2f / sides;
                    float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                    int idx = i * sides + s;
                    v[idx] = new Vector3(r * ca, y, r * sa);
                    Vector3 nrm = new Vector3(nr * ca, ny, nr * sa);
                    // The fallback keeps a purely radial unit normal if the computed one has no
                    // length.
                    nm[idx] = nrm.sqrMagnitude > 1e-8f ? nrm.normalized : new Vector3(ca, 0f, sa);
                    // u runs around the ring as s/sides, and v runs along the profile from 0 at
                    // the first point to 1 at the last.
                    uv[idx] = new Vector2((float)s / sides, (float)i / (n - 1));
                }
            }
            int ti = 0;
            for (int i = 0; i < n - 1; i++)
                for (int s = 0; s < sides; s++)
                {
                    // a and b are neighbours on ring i, c2 and d the same positions on ring i + 1;
                    // the modulo closes the ring by linking the last side back to side 0.
                    int a = i * sides + s;
                    int b = i * sides + (s + 1) % sides;
                    int c2 = a + sides;
                    int d = b + sides;
                    // Winding z widokiem zewnętrznym: a, c, b przy normale na zewnątrz.
                    tri[ti++] = a; tri[ti++] = c2; tri[ti++] = b;
                    tri[ti++] = b; tri[ti++] = c2; tri[ti++] = d;
                }
            m = new Mesh { name = "MR959_" + key };
            m.vertices = v; m.normals = nm; m.uv = uv; m.triangles = tri;
            m.RecalculateBounds();
            return s_mesh["smt_" + key] = m;
        }

        /// <summary>
        /// Returns n + 1 (radius, height) pairs from the bottom pole to the top pole, with radius
        /// r·cos and height r·sin of the latitude. Both pole radii are set to exactly 0 so the
        /// lathe closes there. Example r = 1, n = 2: (0, -1), (1, 0), (0, 1), centred on the
        /// origin.
        /// </summary>
        private static float[] Sphere(float r, int n)
        {
            // profil obrotowy od bieguna do bieguna ze sklejonymi wierzchołkami
            float[] prof = new float[(n + 1) * 2];
            for (int i = 0; i <= n; i++)
            {
                float a = -Mathf.PI / 2f + Mathf.PI * i / n;
                prof[2 * i] = i == 0 || i == n ? 0f : r * Mathf.Cos(a);
                prof[2 * i + 1] = r * Mathf.Sin(a);
            }
            return prof;
        }

        /// <summary>
        /// Copies the mesh and bakes the colour into vertex colours, dimmed by up to 30 % where the
        /// normal points up or down. A side vertex (normal y 0) keeps the full colour; a top vertex
        /// (y 1) gets 0.7 of it. Vertices beyond the normal array count as sides. Cached by key
        /// only, with alpha taken unchanged from the colour.
        /// </summary>
        private static Mesh Tinted(Mesh src, Color c, string key)
        {
            if (s_mesh.TryGetValue("tint_" + key, out var m) && m != null) return m;
            m = UnityEngine.Object.Instantiate(src);
            m.name = "MR955_" + key;
            var cols = new Color[m.vertexCount];
            var nm = m.normals;
            for (int i = 0; i < cols.Length; i++)
            {
                // boki jaśniejsze, wierzch i spód ciemniejsze
                float lift = 1f - Mathf.Abs(i < nm.Length ? nm[i].y : 0f) * 0.3f;
                cols[i] = new Color(c.r * lift, c.g * lift, c.b * lift, c.a);
            }
            m.colors = cols;
            return s_mesh["tint_" + key] = m;
        }

        /// <summary>
        /// Mesh szkła z kolorami wierzchołków: rozświetlenie zależne od normalnej
        /// i od wysokości (spód ciemniejszy), alfa mocniejsza na dnie i szyjce.
        /// </summary>
        private static Mesh GlassMesh(MagiaWyglad955Rules.Flask k, float s, int color)
        {
            // The key covers kind, scale at two decimals and colour index, so each combination
            // gets its own vertex colours. The geometry comes from the same lathe entry that Flask
            // uses for its plain-glass fallback.
            string key = "szklo_" + k + "_" + s.ToString("0.00") + "_" + color;
            if (s_mesh.TryGetValue(key, out var m) && m != null) return m;
            var prof = Lathe("szklo_" + k + "_" + s.ToString("0.00"),
                MagiaWyglad955Rules.FlaskOuter(k, s), 18);
            m = UnityEngine.Object.Instantiate(prof);
            m.name = "MR955_" + key;
            var c0 = MagiaWyglad955Rules.Liquids[color % MagiaWyglad955Rules.Liquids.Length];
            // bardzo blisko jasnego i czystego szkła: rozróżnia płyny,
            // nie maluje ścianki kolorem cieczy
            var tint = new Color(
                Mathf.Lerp(c0[0], 1f, 0.15f),
                Mathf.Lerp(c0[1], 1f, 0.15f),
                Mathf.Lerp(c0[2], 1f, 0.15f));
            // Each colour moves 15 % toward white. Brightness is (1 − 0.35·|normal y|), from 0.65
            // to 1, times a height factor from 0.85 at the base to 1.10 at the top. Alpha is 0.26
            // on pure sides and rises to about 0.32 where the normal is vertical.
            var nm = m.normals;
            var v = m.vertices;
            var cols = new Color[v.Length];
            // peak is the last value of the outer profile, the height of its final point, used as
            // the flask's top.
            float peak = MagiaWyglad955Rules.FlaskOuter(k, s)[MagiaWyglad955Rules.FlaskOuter(k, s).Length - 1];
            for (int i = 0; i < v.Length; i++)
            {
                float up = 1f - Mathf.Abs(i < nm.Length ? nm[i].y : 0f) * 0.35f; // boki żywe, dno i szyjka tłumione
                float height = 0.85f + 0.25f * Mathf.Clamp01(v[i].y / Mathf.Max(0.01f, peak));
                Color c = tint * (up * height);
                cols[i] = new Color(c.r, c.g, c.b, 0.26f + 0.18f * (1f - up));
            }
            m.colors = cols;
            return s_mesh[key] = m;
        }

        /// <summary>
        /// Flakon jako gotowa bryła: ciecz, szkło bez cienia i korek na pękatej.
        /// </summary>
        internal static Transform Flask(Transform parent, MagiaWyglad955Rules.Flask k, float s,
            int color, Vector3 pos, float yaw)
        {
            // A container object takes the position and yaw, so liquid, glass and cork are built
            // at its origin and turn together.
            var t = new GameObject("MR955_Flakon_" + k) { layer = parent.gameObject.layer }.transform;
            t.SetParent(parent, false);
            t.localPosition = pos;
            t.localRotation = Quaternion.Euler(0f, yaw, 0f);
            // ciecz wewnątrz naczynia
            Part(t, "Ciecz", Lathe("ciecz_" + k + "_" + s.ToString("0.00"),
                MagiaWyglad955Rules.FlaskLiquid(k, s), 16), Liquid(color), false);
            // With the shell material from MagiaKrysztalWarstwy954, the glass uses the
            // vertex-coloured mesh; without it, a plain lathe gets a new glass-lit material
            // created on this call. Liquid and glass parts cast no shadow.
            var glass = MagiaKrysztalWarstwy954.ShellMat();
            if (glass != null)
                Part(t, "Szklo", GlassMesh(k, s, color), glass, false); // bez cienia naczynia
            else
                Part(t, "Szklo", Lathe("szklo_" + k + "_" + s.ToString("0.00"),
                    MagiaWyglad955Rules.FlaskOuter(k, s), 18),
                    MagiaShader949.NewGlassLit(new Color(0.8f, 0.9f, 1f, 0.35f), "955_szklo"), false);
            if (k == MagiaWyglad955Rules.Flask.Pekata)
            {
                // korek tylko na pękatej
                float peak = MagiaWyglad955Rules.FlaskOuter(k, s)[
                    MagiaWyglad955Rules.FlaskOuter(k, s).Length - 1];
                // Cork sizes scale with s. For s = 1 it is 0.028 tall, with a base radius of 0.017
                // and a widest radius of 0.0224, and 35 % of its height, about 1 cm, sits below
                // the top of the glass profile.
                float body = 0.028f * s, wall = 0.02f * s;
                var cork = Part(t, "Korek", Lathe("korek_" + s.ToString("0.00"),
                    new float[] { 0f, 0f, wall * 0.85f, 0f, wall, body * 0.45f,
                        wall * 1.12f, body, 0f, body }, 12), Cork());
                cork.localPosition = new Vector3(0f, peak - body * 0.35f, 0f);
            }
            return t;
        }

        // ================================================================
        //  REGAŁ
        // ================================================================

        /// <summary>
        /// Flakony na deskach: pozycje z wymiarów desek, wynik sprawdzenia układu w logu.
        /// </summary>
        private static void Shelves(Transform v, float w, float d, float[] boards,
            float topClear, int perBoard, int seed, string who)
        {
            // Layout turns the board sizes, the clearance under the top, the flasks per board and
            // the seed into slots; LayoutOk then checks them and explains a failure in why. The
            // check only affects the log: flasks are placed even when it fails. Yaw steps by 47°
            // per flask, modulo 360 (0, 47, 94, ...), so neighbours face different ways.
            var slots = MagiaWyglad955Rules.Layout(w, d, boards, 0, perBoard, topClear, seed);
            bool ok = MagiaWyglad955Rules.LayoutOk(slots, w, d, boards, topClear, out string why);
            int k = 0;
            foreach (var sl in slots)
                Flask(v, sl.Kind, sl.Scale, sl.Color, new Vector3(sl.X, sl.Y, sl.Z),
                    ((k++) * 47) % 360);
            Info(who + ": " + slots.Count + " flakonów na " + boards.Length + " deskach – "
                + (ok ? "każdy stoi na desce w ramie" : "UWAGA " + why));
        }

        private static void Regal(GameObject go)
        {
            var v = go.transform;
            // stare garnki i bryły 954 precz; tu stawiamy meble
            for (int i = v.childCount - 1; i >= 0; i--)
            {
                var c = v.GetChild(i);
                if (c.name.StartsWith("Pot_", StringComparison.Ordinal)
                    || c.name.StartsWith("MR954_", StringComparison.Ordinal))
                    UnityEngine.Object.DestroyImmediate(c.gameObject);
            }
            var g = Group(go, "Regal");
            // The frame is 1.20 m wide, 0.34 m deep and 1.62 m tall, with 4.5 cm square posts.
            // Posts are inset by half their width, so their centres sit at x ±0.5775 and z
            // ±0.1475.
            float W = 1.20f, D = 0.34f, H = 1.62f;
            float beam = 0.045f, bh = 0.024f;
            // 4 słupy
            foreach (float sx in new[] { -1f, 1f })
                foreach (float sz in new[] { -1f, 1f })
                {
                    var p = Part(g, "Slup", MagiaRunWyglad952.BoxMesh(beam, H, beam, 1), Wood());
                    p.localPosition = new Vector3(sx * (W / 2 - beam / 2), H / 2, sz * (D / 2 - beam / 2));
                }
            // deski
            foreach (var y in MagiaWyglad955Rules.RegalBoards)
            {
                // Boards are centred on each RegalBoards height and are 4 mm narrower than the
                // frame.
                var b = Part(g, "Deska", MagiaRunWyglad952.BoxMesh(W - 0.004f, bh, D, 1), Wood());
                b.localPosition = new Vector3(0f, y, 0f);
                // pas run na przedniej krawędzi deski
                var t = Part(g, "DeskaRuny",
                    MagiaRunWyglad952.BoxMesh(W - 2 * beam - 0.02f, bh * 0.9f, 0.006f,
                        MagiaRunWyglad952Rules.RuneRepeats((W - 0.1f) / 6.283f, bh)), MagiaRunWyglad952.Band());
                // The 6 mm rune strip is centred 3 mm in front of the board's front face. Its
                // repeat count treats the strip length as a circumference, dividing by 6.283 (2π)
                // to get the radius RuneRepeats expects.
                t.localPosition = new Vector3(0f, y, -D / 2 - 0.003f);
                GlowOverlay(t, 1f);
            }
            // plecy
            var back = Part(g, "Plecy", MagiaRunWyglad952.BoxMesh(W - 2 * beam, H - 0.02f, 0.012f, 1), Wood());
            // The 12 mm back panel is centred 6 mm inside the rear, so its back face lies on z =
            // D/2, flush with the posts' outer faces.
            back.localPosition = new Vector3(0f, H / 2, D / 2 - 0.006f);
            // korona ze złotą runą na górze
            var crown = Part(g, "Korona", MagiaRunWyglad952.BoxMesh(W + 0.05f, 0.05f, D + 0.04f,
                MagiaRunWyglad952Rules.RuneRepeats((W + 0.05f) / 6.283f, 0.05f)), MagiaRunWyglad952.Band());
            // The crown is 5 cm thick, 5 cm wider and 4 cm deeper than the frame, and rests on top
            // with its centre 2.5 cm above H.
            crown.localPosition = new Vector3(0f, H + 0.025f, 0f);
            GlowOverlay(crown, 1.004f);
            // krótkie złote okucia narożne u stóp
            foreach (float sx in new[] { -1f, 1f })
                foreach (float sz in new[] { -1f, 1f })
                {
                    // Foot caps are 1.2 cm wider than the posts and 2 cm tall, centred 1 cm up so
                    // they stand on the floor.
                    var cap = Part(g, "Okucie",
                        MagiaRunWyglad952.BoxMesh(beam + 0.012f, 0.02f, beam + 0.012f, 1),
                        MagiaRunWyglad952.Gold());
                    cap.localPosition = new Vector3(sx * (W / 2 - beam / 2), 0.01f, sz * (D / 2 - beam / 2));
                }
            // Once built, everything not made here is hidden and its solid colliders are switched
            // off. One box covers frame and crown: 1.67 m tall and centred at half that height, so
            // its bottom is at 0.
            HideAllBut955(go);
            SolidOff(go);
            AddBox(go, new Vector3(0f, (H + 0.05f) / 2, 0f),
                new Vector3(W + 0.05f, H + 0.05f, D + 0.04f));

            // Clearance above the top board is H minus BoardTop of the last RegalBoards entry,
            // minus 4 mm; Layout and LayoutOk use it to keep flasks on that board below the crown.
            float top = H - MagiaWyglad955Rules.BoardTop(
                MagiaWyglad955Rules.RegalBoards[MagiaWyglad955Rules.RegalBoards.Length - 1]) - 0.004f;
            // Five flasks per board, with seed 3.
            Shelves(g, W, D, MagiaWyglad955Rules.RegalBoards, top, 5, 3, "Regał alchemika");
        }

        // ================================================================
        //  STOJAK NA PRZYPRAWY: słoje 954 → ułożony stojak + pęczki
        // ================================================================

        private static void Stojak(GameObject go)
        {
            // Works only on an existing MR954_Stojak frame; without it nothing changes. The listed
            // placeholder children are removed backwards, for the same index reason as in Regal.
            var root = go.transform.Find("MR954_Stojak");
            if (root == null) { Info("Stojak: brak ramy 954 – pomijam"); return; }
            int junk = 0;
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                var n = root.GetChild(i).name;
                if (n == "MR954_Sloj" || n == "MR954_Wieczko" || n == "MR954_Flakon"
                    || n == "MR954_Ziola" || n == "MR954_Sznurek")
                {
                    UnityEngine.Object.DestroyImmediate(root.GetChild(i).gameObject);
                    junk++;
                }
            }
            // The clearance is H minus BoardTop of the last StojakBoards entry minus 1 cm, and the
            // shelf width is 12 mm less than the frame.
            float W = 1.10f, D = 0.32f, H = 1.55f;
            float peakTop = H - MagiaWyglad955Rules.BoardTop(
                MagiaWyglad955Rules.StojakBoards[MagiaWyglad955Rules.StojakBoards.Length - 1]) - 0.01f;
            // Five flasks per board, with seed 1.
            Shelves(root, W - 0.012f, D, MagiaWyglad955Rules.StojakBoards, peakTop, 5, 1,
                "Stojak na przyprawy");
            // pęczki suszonych ziół na listwie przedniej
            var herb = new[] { new Color(0.34f, 0.42f, 0.18f), new Color(0.48f, 0.38f, 0.58f),
                new Color(0.44f, 0.36f, 0.18f), new Color(0.28f, 0.4f, 0.22f) };
            // These materials, and the leaf material below, are created on every call, not cached.
            var stem = Lit(new Color(0.4f, 0.33f, 0.18f), 0f, 0.1f, "955_lodyga");
            var tie = Lit(new Color(0.62f, 0.52f, 0.34f), 0f, 0.1f, "955_sznurek");
            // Four bundles are spread evenly from −0.33 W to +0.33 W: for W = 1.10 the x positions
            // are −0.363, −0.121, 0.121 and 0.363. Each hangs just under the top, 4.5 cm in front
            // of the front face.
            for (int i = 0; i < 4; i++)
            {
                float sx = -W * 0.33f + W * 0.66f * i / 3f;
                var bundle = new GameObject("MR955_Peczek") { layer = go.layer }.transform;
                bundle.SetParent(root, false);
                bundle.localPosition = new Vector3(sx, H - 0.005f, -D / 2 - 0.045f);
                // String and wrap hang below the bundle origin; the wrap and leaf lathes use fixed
                // keys, so all bundles share those two meshes.
                var str = Part(bundle, "Sznurek", MagiaRunWyglad952.BoxMesh(0.004f, 0.05f, 0.004f, 1), tie);
                str.localPosition = new Vector3(0f, -0.025f, 0f);
                var wrap = Part(bundle, "Wiazanie", Lathe("wiazanie", new float[] { 0, 0, .013f, 0, .013f, .012f, 0, .012f }, 10), tie);
                wrap.localPosition = new Vector3(0f, -0.065f, 0f);
                // łodygi z listkami
                var leafMat = Lit(herb[i], 0f, 0.15f, "955_lisc");
                // Seven stems per bundle. Azimuth steps by 51.4° (about 360/7), with a 13° offset
                // per bundle, and tilt cycles through 7°, 11° and 15°. The tilt is split between x
                // and z rotation by the azimuth's cosine and sine, leaning each stem in its own
                // direction.
                for (int k = 0; k < 7; k++)
                {
                    float az = k * 51.4f + i * 13f;
                    float tilt = 7f + (k % 3) * 4f;
                    var st = Part(bundle, "Lodyga", MagiaRunWyglad952.BoxMesh(0.004f, 0.15f, 0.004f, 1), stem);
                    st.localRotation = Quaternion.Euler(tilt * Mathf.Cos(az * Mathf.Deg2Rad), 0f, tilt * Mathf.Sin(az * Mathf.Deg2Rad));
                    // The stem hangs from its top: its centre is the pivot 6 cm below the bundle
                    // plus half its 15 cm length, rotated downward.
                    st.localPosition = new Vector3(0f, -0.06f, 0f) + st.localRotation * new Vector3(0f, -0.075f, 0f);
                    var leaf = Part(bundle, "Listki", Lathe("listki", new float[] { 0, 0, .012f, .008f, .016f, .03f, .010f, .05f, 0, .058f }, 6), leafMat);
                    // Leaves are flipped 180° so the lathe's tip points down. They sit 9 or 11 cm
                    // along the stem depending on k's parity, and are flattened to 55 % depth.
                    leaf.localRotation = st.localRotation * Quaternion.Euler(180f, az, 0f);
                    leaf.localPosition = new Vector3(0f, -0.06f, 0f) + st.localRotation * new Vector3(0f, -0.09f - 0.02f * (k % 2), 0f);
                    leaf.localScale = new Vector3(1f, 1f, 0.55f);
                }
            }
            // Existing rune shelf and crown children of the frame get the glow overlay.
            foreach (Transform c in root)
                if (c.name == "MR954_PolkaRuny" || c.name == "MR954_Korona")
                    GlowOverlay(c, 1.004f);
            Info("Stojak: usunięte " + junk + " słojów/stożków 954, 4 pęczki z łodyżek i listków");
        }

        // ================================================================
        //  PALENISKO: spód na 0, prosty zderzacz; bryła z krzywych 952:
        //  cokół, toczona kolumna z pasami run, czasza z brzegiem, kryształowe kły.
        // ================================================================

        private static void Palenisko(GameObject go)
        {
            // Without visible meshes nothing changes. Otherwise solid colliders go off and every
            // direct child moves up by −vis.min.y, so the lowest visible point lands on the pivot:
            // a view starting at y −0.08 is lifted by 0.08 and logged as below. PaleniskoBryla
            // then builds the new body at y 0. When it hid anything and re-measuring works, the
            // box follows the rebuilt view. Each box side is at least 5 cm.
            if (!VisBounds(go, out var vis)) return;
            bool hasCol = ContactBounds(go, out var col);
            int off = SolidOff(go);
            float lift = -vis.min.y;
            foreach (Transform c in go.transform) c.localPosition += Vector3.up * lift;
            vis.center += Vector3.up * lift;
            if (PaleniskoBryla(go) > 0 && VisBounds(go, out var rebuilt)) vis = rebuilt;
            AddBox(go, vis.center, new Vector3(Mathf.Max(0.05f, vis.size.x),
                Mathf.Max(0.05f, vis.size.y), Mathf.Max(0.05f, vis.size.z)));
            Info("Palenisko: widok był " + (lift >= 0f ? "pod" : "nad") + " punktem postawienia o "
                + Mathf.Abs(lift).ToString("0.000") + " m (zderzacz gry y="
                + (hasCol ? col.min.y.ToString("0.000") : "-") + ", wyłączone " + off
                + "), teraz spód na 0 i prosty zderzacz");
        }

        /// <summary>
        /// The ember height comes from the ashlayer child's local y, or 0.75 when that child is
        /// missing. Renderers under new, claws and MR952_Runy are hidden and counted. An existing
        /// MR955_Palenisko ends the call after hiding, so the body is built once per object.
        /// </summary>
        private static int PaleniskoBryla(GameObject go)
        {
            var t = go.transform;
            float ember = 0.75f;
            var ash = t.Find("ashlayer");
            if (ash != null) ember = ash.localPosition.y;
            int hidden = 0;
            foreach (string n in new[] { "new", "claws", "MR952_Runy" })
            {
                var src = t.Find(n);
                if (src == null) continue;
                foreach (var r in src.GetComponentsInChildren<Renderer>(true))
                {
                    if (r.enabled)
                    {
                        r.enabled = false;
                        hidden++;
                    }
                }
            }
            if (t.Find("MR955_Palenisko") != null) return hidden;
            var root = new GameObject("MR955_Palenisko") { layer = go.layer }.transform;
            root.SetParent(t, false);
            var graphite = MagiaRunWyglad952.Graphite();
            var gold = MagiaRunWyglad952.Gold();
            var band = MagiaRunWyglad952.Band();
            float baseY = 0f;
            Part(root, "Cokol", Lathe("pal_cokol", new float[] { 0f, 0f, 0.4f, 0f, 0.4f, 0.07f,
                0.37f, 0.1f, 0.2f, 0.12f, 0f, 0.12f }, 32), graphite).localPosition = new Vector3(0f, baseY, 0f);
            var baseRunes = Part(root, "CokolRuny", Lathe("pal_cokol_runy",
                MagiaRunWyglad952Rules.BandProfile(0.401f, 0.05f, 0.004f), 48), band);
            baseRunes.localPosition = new Vector3(0f, baseY + 0.012f, 0f);
            GlowOverlay(baseRunes, 1.004f);
            // The column runs from the plinth top at 0.12 to 0.2 m below the ember. With ember
            // 0.75 that is 0.12 to 0.55, so h = 0.43, and the logged brim top is 0.82. The column
            // key carries h, so each ember height gets its own mesh.
            float colBottom = baseY + 0.12f;
            float colTop = ember - 0.2f;
            float h = colTop - colBottom;
            Part(root, "Kolumna", Lathe("pal_kolumna_" + h.ToString("0.00"), new float[] {
                0f, 0f, 0.17f, 0f, 0.15f, 0.04f, 0.115f, 0.12f, 0.105f, h * 0.5f,
                0.115f, h - 0.1f, 0.15f, h - 0.03f, 0.16f, h, 0f, h }, 24), graphite).localPosition = new Vector3(0f, colBottom, 0f);
            foreach (float y in new[] { colBottom + 0.05f, colTop - 0.06f })
                Part(root, "Obrecz", Lathe("pal_obrecz", MagiaRunWyglad952Rules.BandProfile(0.118f, 0.018f, 0.01f), 32),
                    gold).localPosition = new Vector3(0f, y, 0f);
            var colRunes = Part(root, "KolumnaRuny", Lathe("pal_kol_runy",
                MagiaRunWyglad952Rules.BandProfile(0.107f, 0.09f, 0.004f), 32), band);
            colRunes.localPosition = new Vector3(0f, colBottom + h * 0.5f - 0.045f, 0f);
            GlowOverlay(colRunes, 1.01f);
            Part(root, "Czasza", Lathe("pal_czasza", new float[] { 0f, 0f, 0.16f, 0f, 0.3f, 0.08f,
                0.37f, 0.12f, 0.37f, 0.245f, 0.4f, 0.25f, 0.4f, 0.27f, 0.34f, 0.27f, 0.33f, 0.2f, 0f, 0.18f }, 40),
                graphite).localPosition = new Vector3(0f, colTop, 0f);
            var bowlRunes = Part(root, "CzaszaRuny", Lathe("pal_czasza_runy",
                MagiaRunWyglad952Rules.BandProfile(0.371f, 0.09f, 0.004f), 48), band);
            bowlRunes.localPosition = new Vector3(0f, colTop + 0.135f, 0f);
            GlowOverlay(bowlRunes, 1.004f);
            Part(root, "Brzeg", Lathe("pal_brzeg", MagiaRunWyglad952Rules.BandProfile(0.4f, 0.022f, 0.012f), 48),
                gold).localPosition = new Vector3(0f, colTop + 0.25f, 0f);
            Part(root, "BrzegDol", Lathe("pal_brzeg_dol", MagiaRunWyglad952Rules.BandProfile(0.372f, 0.014f, 0.01f), 48),
                gold).localPosition = new Vector3(0f, colTop + 0.118f, 0f);
            // Three fangs 120° apart, starting 0.5 rad around, sit on a 0.385 m radius near the
            // brim; each is tipped 16° so its top leans outward from the centre.
            for (int i = 0; i < 3; i++)
            {
                float a = i * Mathf.PI * 2f / 3f + 0.5f;
                var fang = Part(root, "Kiel", MagiaRunWyglad952.Facet(
                    MagiaRunWyglad952Rules.CrystalProfile(0.024f, 0.17f), 6), MagiaRunWyglad952.Glass());
                fang.localPosition = new Vector3(Mathf.Cos(a) * 0.385f, colTop + 0.265f, Mathf.Sin(a) * 0.385f);
                fang.localRotation = Quaternion.Euler(Mathf.Sin(a) * 16f, 0f, -Mathf.Cos(a) * 16f);
            }
            Info("Palenisko: krzyżak z gry ukryty (" + hidden + "), toczona kolumna z cokołem i czaszą, żar na "
                + ember.ToString("0.000") + " m, brzeg " + (colTop + 0.27f).ToString("0.000") + " m");
            return hidden;
        }

        // ================================================================
        //  KINKIET: brąz i złoto, niższa świeca, tył płyty na ścianie
        // ================================================================

        private static readonly HashSet<string> s_wall = new HashSet<string>
            { "MagiaRuniczna_SwiecaScienna944", "MagiaRuniczna_Sztandar944" };
        /// <summary>
        /// Prefab names that Contact checks as wall pieces or hanging pieces; every other prefab is
        /// checked as standing on the floor.
        /// </summary>
        private static readonly HashSet<string> s_hang = new HashSet<string>
            { "MagiaRuniczna_Kandelabr944", "MagiaRuniczna_Latarnia944",
              "MagiaRuniczna_LewitujaceSwiece944" };

        /// <summary>Wiersze osadzenia: widok i zderzacz każdej dekoracji.</summary>
        internal static readonly List<string> Report = new List<string>();

        /// <summary>
        /// Paints renderers whose object names start with Sconce. Rim, rivets, pan rim and finial
        /// get the shared gold; the rest get a bronze material created on this call. The finial is
        /// then hidden. Plate and rim widen by 22 % on x and z, rivets move 25 % outward on x, and
        /// pan and pan rim widen by 25 %.
        /// </summary>
        private static void Kinkiet(GameObject go)
        {
            var t = go.transform;
            var bronze = Lit(new Color(0.46f, 0.34f, 0.21f), 0.66f, 0.74f, "955_kinkiet_braz");
            int painted = 0;
            foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                string n = mr.gameObject.name ?? "";
                if (!n.StartsWith("Sconce", StringComparison.Ordinal)) continue;
                mr.sharedMaterial = n == "SconceRim" || n == "SconceRivet" || n == "SconcePanRim" || n == "SconceFinial"
                    ? MagiaRunWyglad952.Gold() : bronze;
                painted++;
            }
            var finial = t.Find("SconceFinial");
            if (finial != null)
            {
                var fr = finial.GetComponent<MeshRenderer>();
                if (fr != null) fr.enabled = false;
            }
            var plate = t.Find("SconcePlate");
            var rim = t.Find("SconceRim");
            if (plate != null) plate.localScale = Vector3.Scale(plate.localScale, new Vector3(1.22f, 1f, 1.22f));
            if (rim != null) rim.localScale = Vector3.Scale(rim.localScale, new Vector3(1.22f, 1f, 1.22f));
            foreach (Transform c in t)
                if (c.name == "SconceRivet")
                    c.localPosition = new Vector3(c.localPosition.x * 1.25f, c.localPosition.y, c.localPosition.z);
            var pan = t.Find("SconcePan");
            var panRim = t.Find("SconcePanRim");
            if (pan != null) pan.localScale = Vector3.Scale(pan.localScale, new Vector3(1.25f, 1f, 1.25f));
            if (panRim != null) panRim.localScale = Vector3.Scale(panRim.localScale, new Vector3(1.25f, 1f, 1.25f));
            // Particle children are collected before reparenting, since changing parents while
            // enumerating the candle's children would alter the sequence being walked.
            var candle = t.Find("Candle");
            if (candle != null)
            {
                // płomienie przenoszone na rodzica, żeby nie skurczyły się ze świecą
                var flames = new List<Transform>();
                foreach (Transform c in candle)
                    if (c.GetComponent<ParticleSystem>() != null) flames.Add(c);
                // The candle keeps 58 % of its height and widens by 15 %.
                candle.localScale = Vector3.Scale(candle.localScale, new Vector3(1.15f, 0.58f, 1.15f));
                foreach (var fl in flames)
                {
                    var pos = fl.localPosition;
                    var rot = fl.localRotation;
                    var scale = fl.localScale;
                    fl.SetParent(t, false);
                    // Each flame's new local position is where it sat under the scaled candle: the
                    // candle's position plus the candle's rotation applied to the old position
                    // scaled by the candle's new scale. Example: a flame 0.2 above a unit-scale
                    // candle's pivot ends 0.116 above it, at the shortened wick, while its own
                    // scale stays as before.
                    fl.localPosition = candle.localPosition + candle.localRotation * Vector3.Scale(pos, candle.localScale);
                    fl.localRotation = candle.localRotation * rot;
                    fl.localScale = scale;
                }
            }
            Info("Kinkiet: brąz z połyskiem i złoto (" + painted + "), talerz ×1,22, świeca ×"
                + (0.58f).ToString("0.00") + " wysokości");
            // Every direct child is turned 180° about the root's Y, position and rotation
            // together, so the whole sconce faces the other way around the pivot.
            var turn = Quaternion.Euler(0f, 180f, 0f);
            foreach (Transform c in t)
            {
                c.localPosition = turn * c.localPosition;
                c.localRotation = turn * c.localRotation;
            }
            // After the old solids are disabled, all children shift along z by −vis.max.z, so the
            // rearmost visible point lies on z = 0; a back at 0.035 moves by −0.035. The new box
            // keeps the view's size and is at least 2 cm deep.
            int off = SolidOff(go);
            if (!VisBounds(go, out var b)) return;
            float dz = -b.max.z;
            foreach (Transform c in t) c.localPosition += new Vector3(0f, 0f, dz);
            b.center += new Vector3(0f, 0f, dz);
            AddBox(go, b.center, new Vector3(b.size.x, b.size.y, Mathf.Max(0.02f, b.size.z)));
            Info("Kinkiet: obrócony od ściany, tył płyty w płaszczyźnie ściany (przesunięcie z "
                + dz.ToString("0.000") + "), własny zderzacz (wyłączone " + off + ")");
        }

        // ================================================================
        //  LATARNIA Z KRYSZTAŁEM: materiały z gry
        // ================================================================

        private static void KrysztalLantern(GameObject go)
        {
            // Iron comes from the first game piece material found and crystal from game crystal
            // prefabs; either may be null. Renderers are sorted in order. A Krysztal name takes
            // the crystal material, counted even when none was found. Pane, Szyba, glass or window
            // names go to MagiaShader949.WantGlass. Snow shaders are hidden. Standard,
            // error-shader or untextured ones take the iron. Anything else keeps its material, and
            // particle renderers are skipped.
            var iron = PieceMat("forge", "piece_workbench", "blackmarble_floor");
            var crystal = CrystalMat();
            int body = 0, gems = 0;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                string n = r.gameObject.name ?? "";
                string sh = r.sharedMaterial != null && r.sharedMaterial.shader != null
                    ? r.sharedMaterial.shader.name : "";
                bool snow = sh.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) >= 0;
                bool plain = sh.IndexOf("Standard", StringComparison.OrdinalIgnoreCase) >= 0
                    || sh.IndexOf("Hidden/InternalErrorShader", StringComparison.OrdinalIgnoreCase) >= 0;
                bool untextured = r.sharedMaterial == null || r.sharedMaterial.mainTexture == null;
                if (n.IndexOf("Krysztal", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (crystal != null) r.sharedMaterial = crystal;
                    gems++;
                }
                else if (n.IndexOf("Pane", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("Szyba", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("Glass", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("Window", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    MagiaShader949.WantGlass(r, "Latarnia944_" + n);
                }
                else if (snow)
                {
                    r.enabled = false;
                }
                else if ((plain || untextured) && iron != null)
                {
                    r.sharedMaterial = iron;
                    body++;
                }
            }
            Info("Latarnia z kryształem: korpus na materiale z gry (" + body + "), kryształ z gry (" + gems + ", "
                + (crystal != null && crystal.shader != null ? crystal.shader.name : "brak") + ")");
        }

        /// <summary>
        /// Tries the names in order through Jötunn's PrefabManager; a lookup that throws is logged
        /// and the next name is tried. The first mesh renderer whose material has a main texture
        /// and a shader named exactly Custom/Piece is copied and darkened through _Color. Returns
        /// null when no candidate qualifies. Results are not cached, so each call makes a new
        /// material.
        /// </summary>
        private static Material PieceMat(params string[] names)
        {
            foreach (string name in names)
            {
                GameObject prefab = null;
                try
                {
                    prefab = PrefabManager.Instance.GetPrefab(name);
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("Wyglad955.LanternMat", ex);
                }
                if (prefab == null) continue;
                foreach (var mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
                {
                    var src = mr != null ? mr.sharedMaterial : null;
                    if (src == null || src.shader == null || src.mainTexture == null) continue;
                    if (src.shader.name != "Custom/Piece") continue;
                    var m = new Material(src) { name = "MR411_zelazo" };
                    if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(0.22f, 0.2f, 0.18f, 1f));
                    return m;
                }
            }
            return null;
        }

        /// <summary>
        /// Same search over three crystal prefabs, with a looser shader test: a shader whose name
        /// contains Standard is rejected unless it also contains Valheim, and any other textured
        /// shader is accepted. The copy is tinted through _Color; null is returned when nothing
        /// fits.
        /// </summary>
        private static Material CrystalMat()
        {
            foreach (string name in new[] { "crystal_wall_1x1", "Pickable_MountainCaveCrystal", "Crystal" })
            {
                GameObject prefab = null;
                try
                {
                    prefab = PrefabManager.Instance.GetPrefab(name);
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("Wyglad955.CrystalMat", ex);
                }
                if (prefab == null) continue;
                foreach (var mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
                {
                    var src = mr != null ? mr.sharedMaterial : null;
                    if (src == null || src.shader == null || src.mainTexture == null) continue;
                    string sh = src.shader.name;
                    if (sh.IndexOf("Standard", StringComparison.OrdinalIgnoreCase) >= 0
                        && sh.IndexOf("Valheim", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    var m = new Material(src) { name = "MR411_krysztal" };
                    if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(0.72f, 0.62f, 0.95f, 1f));
                    return m;
                }
            }
            return null;
        }

        // ================================================================
        //  LATARNIA Z LAWĄ: pomiar korpusu, opaska dolna, materiały
        // ================================================================

        /// <summary>Kopia siatki z UV = pionowy gradient wysokości.</summary>
        private static Mesh GradUv(Mesh src)
        {
            // Copies the mesh with u fixed at 0.5 and v set to the height within the source
            // bounds, 0 at the bottom and 1 at the top, so a vertical gradient texture such as
            // LavaMat's runs bottom to top. Example: with bounds from y 0.1 to 0.5, a vertex at
            // 0.3 gets v 0.5. A flat mesh uses a minimum height of 0.0001. Cached by source mesh
            // name, so two meshes with the same name share the first copy.
            if (src == null) return null;
            if (s_mesh.TryGetValue("grad_" + src.name, out var m) && m != null) return m;
            m = UnityEngine.Object.Instantiate(src);
            m.name = src.name + "_grad";
            var v = m.vertices;
            var uv = new Vector2[v.Length];
            var b = src.bounds;
            float h = Mathf.Max(0.0001f, b.size.y);
            for (int i = 0; i < v.Length; i++)
                uv[i] = new Vector2(0.5f, Mathf.Clamp01((v[i].y - b.min.y) / h));
            m.uv = uv;
            return s_mesh["grad_" + src.name] = m;
        }

        private static bool LavaGoldSpan(GameObject go, Transform vis, out float bt, out float cb,
            out float rb, out float rc, out int nv, out List<float> ys, out List<float> rs)
        {
            // The defaults stay in the outs only when harvesting throws; otherwise Fit sets all
            // four from the samples and its result is returned. nv reports how many samples were
            // gathered.
            bt = 0.405f;
            cb = 0.655f;
            rb = 0.153f;
            rc = 0.153f;
            nv = 0;
            ys = new List<float>();
            rs = new List<float>();
            try
            {
                HarvestLampBody(go, vis, ys, rs);
                nv = ys.Count;
                return MagiaLawaFit955Rules.Fit(ys.ToArray(), rs.ToArray(), out bt, out cb, out rb, out rc);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaWyglad955.LavaGoldSpan", ex);
                return false;
            }
        }

        /// <summary>
        /// Names skipped while measuring the lamp body: parts built here, MR952_Opaska and
        /// MR952_Zwien parts, lava bubbles and the flare, so added pieces and effects do not shift
        /// the fit. An empty or null name is still measured.
        /// </summary>
        private static bool SkipLampPart(string n)
        {
            if (string.IsNullOrEmpty(n)) return false;
            if (n.StartsWith("MR955_", StringComparison.Ordinal)) return true;
            if (n.StartsWith("MR952_Opaska", StringComparison.Ordinal)) return true;
            if (n.StartsWith("MR952_Zwien", StringComparison.Ordinal)) return true;
            if (n.StartsWith("LavaBubbles", StringComparison.Ordinal) || n == "flare") return true;
            return false;
        }

        /// <summary>
        /// Zbiera wysokości i promienie wierzchołków korpusu lampy w układzie vis;
        /// gdy siatki nie da się odczytać, bierze narożniki jej bounds.
        /// </summary>
        private static void HarvestLampBody(GameObject go, Transform vis, List<float> ys, List<float> rs)
        {
            // Points are expressed in vis's local space: y is the height and r the horizontal
            // distance from vis's vertical axis, so a vertex at (0.3, 0.5, 0.4) adds y 0.5 and r
            // 0.5. Only vertices referenced by a triangle count; a mesh with no triangles uses all
            // of them. Skinned renderers are baked to their current pose first. An empty or
            // failing bake, or an unreadable static mesh, contributes its eight bounds corners
            // instead.
            if (go == null || vis == null) return;
            foreach (var smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr == null || smr.sharedMesh == null || !smr.enabled || SkipLampPart(smr.gameObject.name)) continue;
                bool got = false;
                try
                {
                    var baked = new Mesh();
                    smr.BakeMesh(baked, false);
                    var verts = baked.vertices;
                    if (verts != null && verts.Length != 0)
                    {
                        var m = vis.worldToLocalMatrix * smr.localToWorldMatrix;
                        int subs = baked.subMeshCount > 0 ? baked.subMeshCount : 1;
                        var used = new HashSet<int>();
                        for (int s = 0; s < subs; s++)
                            foreach (int idx in baked.GetTriangles(s)) used.Add(idx);
                        if (used.Count == 0)
                            for (int i = 0; i < verts.Length; i++) used.Add(i);
                        foreach (int idx in used)
                        {
                            // Indices outside the vertex array are ignored.
                            if (idx < 0 || idx >= verts.Length) continue;
                            var p = m.MultiplyPoint3x4(verts[idx]);
                            ys.Add(p.y);
                            rs.Add(new Vector2(p.x, p.z).magnitude);
                        }
                        got = used.Count > 0;
                    }
                    // The temporary baked mesh is released once its vertices have been read.
                    UnityEngine.Object.Destroy(baked);
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("MagiaWyglad955.HarvestBake", ex);
                }
                if (!got)
                    EncapsulateBounds(smr.sharedMesh != null ? smr.sharedMesh.bounds : smr.bounds,
                        vis.worldToLocalMatrix * smr.localToWorldMatrix, ys, rs);
            }
            foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr == null || !mr.enabled || SkipLampPart(mr.gameObject.name)) continue;
                var mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                var mesh = mf.sharedMesh;
                var m = vis.worldToLocalMatrix * mr.transform.localToWorldMatrix;
                bool got = false;
                if (mesh.isReadable)
                {
                    try
                    {
                        var verts = mesh.vertices;
                        if (verts != null && verts.Length != 0)
                        {
                            var used = new HashSet<int>();
                            int subs = mesh.subMeshCount > 0 ? mesh.subMeshCount : 1;
                            for (int s = 0; s < subs; s++)
                                foreach (int idx in mesh.GetTriangles(s)) used.Add(idx);
                            if (used.Count == 0)
                                for (int i = 0; i < verts.Length; i++) used.Add(i);
                            foreach (int idx in used)
                            {
                                if (idx < 0 || idx >= verts.Length) continue;
                                var p = m.MultiplyPoint3x4(verts[idx]);
                                ys.Add(p.y);
                                rs.Add(new Vector2(p.x, p.z).magnitude);
                            }
                            got = used.Count > 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        MagiaLog.Site("MagiaWyglad955.HarvestMesh", ex);
                    }
                }
                if (!got) EncapsulateBounds(mesh.bounds, m, ys, rs);
            }
        }

        /// <summary>
        /// Adds the eight corners of a box after the matrix. For a round body this overstates the
        /// radius: a box around a cylinder of radius 0.2 has corners 0.2·√2 ≈ 0.283 from the axis.
        /// </summary>
        private static void EncapsulateBounds(Bounds mb, Matrix4x4 m, List<float> ys, List<float> rs)
        {
            for (int i = 0; i < 8; i++)
            {
                var corner = mb.center + Vector3.Scale(mb.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var p = m.MultiplyPoint3x4(corner);
                ys.Add(p.y);
                rs.Add(new Vector2(p.x, p.z).magnitude);
            }
        }

        private static void PlaceLavaFootBand(GameObject go, Transform vis, List<float> ys, List<float> rs)
        {
            try
            {
                // Works on the MR952_OpaskaDol band found anywhere below the object; without it
                // nothing happens.
                var band = MagiaWyglad954.FindDeep(go.transform, "MR952_OpaskaDol");
                if (band == null) return;
                float[] yArr = ys != null ? ys.ToArray() : null;
                float[] rArr = rs != null ? rs.ToArray() : null;
                var mf = band.GetComponent<MeshFilter>();
                // The band's own height comes from its mesh, at least 3 cm, or is 5.2 cm without a
                // mesh. Its radius is the larger of the bounds' max x and half-width. FootBand
                // places the band from the samples; if it fails, y 0.048 and r 0.228 are used.
                float height = 0.052f;
                float radius = 0f;
                if (mf != null && mf.sharedMesh != null)
                {
                    var mb = mf.sharedMesh.bounds;
                    height = Mathf.Max(0.03f, mb.size.y);
                    radius = Mathf.Max(mb.max.x, mb.extents.x);
                }
                bool fit = MagiaLawaFit955Rules.FootBand(yArr, rArr, height, out float y, out float r);
                if (!fit)
                {
                    y = 0.048f;
                    r = 0.228f;
                }
                // y is in vis space, so it goes through world space into the band parent's space.
                // Only the height is kept and x and z are zeroed, which centres the band on its
                // parent's axis.
                var world = vis != null ? vis.TransformPoint(new Vector3(0f, y, 0f)) : band.position;
                var local = band.parent != null ? band.parent.InverseTransformPoint(world) : new Vector3(0f, y, 0f);
                band.localPosition = new Vector3(0f, local.y, 0f);
                if (radius > 0.0001f)
                {
                    // The x and z scale put the radius 8 mm beyond the fitted body: a fitted r of
                    // 0.2 with a mesh radius of 0.25 gives scale 0.832. Without a mesh radius, the
                    // scale stays as it was.
                    float s = (r + 0.008f) / radius;
                    var sc = band.localScale;
                    band.localScale = new Vector3(s, sc.y, s);
                }
                Info("Latarnia z lawą: opaska dolna y " + y.ToString("0.000") + ", r " + r.ToString("0.000")
                    + (fit ? " (z siatki)" : " (zapas)"));
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaWyglad955.PlaceLavaFootBand", ex);
            }
        }

        private static Material LampGold()
        {
            // A cached copy of the shared gold at 62 % of its colour, with all emission cleared
            // and the emission keyword disabled, so it reflects light without glowing.
            if (s_lampGold != null) return s_lampGold;
            var gold = MagiaRunWyglad952.Gold();
            s_lampGold = new Material(gold) { name = "MR955_lampa_zloto" };
            if (s_lampGold.HasProperty("_Color"))
                s_lampGold.SetColor("_Color", gold.GetColor("_Color") * 0.62f);
            if (s_lampGold.HasProperty("_EmissionColor"))
                s_lampGold.SetColor("_EmissionColor", Color.black);
            if (s_lampGold.HasProperty("_Emission"))
                s_lampGold.SetColor("_Emission", Color.black);
            s_lampGold.DisableKeyword("_EMISSION");
            return s_lampGold;
        }

        private static Material Invisible()
        {
            // A cached, fully transparent material: a copy of the shell material when available,
            // otherwise a Sprites/Default material. _Color alpha is set to 0 and _TintColor to
            // zero where those properties exist.
            if (s_invisible != null) return s_invisible;
            var shell = MagiaKrysztalWarstwy954.ShellMat();
            Material m;
            if (shell == null)
                m = new Material(Shader.Find("Sprites/Default")) { name = "MR955_niewidoczny" };
            else
                m = new Material(shell) { name = "MR955_niewidoczny" };
            s_invisible = m;
            if (s_invisible.HasProperty("_Color"))
                s_invisible.SetColor("_Color", new Color(1f, 1f, 1f, 0f));
            if (s_invisible.HasProperty("_TintColor"))
                s_invisible.SetColor("_TintColor", new Color(0f, 0f, 0f, 0f));
            return s_invisible;
        }

        private static Material ClearLavaGlass(Color col)
        {
            // Returns null when MagiaShader949.VanillaGlass4135 gives no material, after a log
            // line saying the pane stays hidden. Otherwise the colour takes col's RGB and keeps
            // the material's alpha, unless that alpha is 0.02 or less, in which case 0.22 is used.
            var m = MagiaShader949.VanillaGlass4135("lawa");
            if (m != null) m.name = "MR4135_955_lawa_szklo";
            if (m == null)
            {
                try
                {
                    MagiaRunicznaPlugin.Log?.LogInfo("Latarnia 4135: szyba ukryta, brak szkla z prefabu");
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("Lawa4135.Brak", ex);
                }
                return null;
            }
            if (m.HasProperty("_Color"))
            {
                var c = m.GetColor("_Color");
                float alpha = c.a > 0.02f ? c.a : 0.22f;
                m.SetColor("_Color", new Color(col.r, col.g, col.b, alpha));
            }
            try
            {
                MagiaRunicznaPlugin.Log?.LogInfo("Latarnia 4135: szklo shader="
                    + (m.shader != null ? m.shader.name : "brak"));
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Lawa4135.Log", ex);
            }
            return m;
        }

        /// <summary>Lawa: pionowy gradient od głębokiej do gorącej barwy, samoświecąca.</summary>
        private static Material LavaMat(string who, float deepBias, float hotBias)
        {
            // Builds a 4×32 texture whose row y blends LavaDeep to LavaHot by heat =
            // clamp01(lerp(deepBias, hotBias, y / 31)). Example: deepBias 0 and hotBias 1 give the
            // deep colour on row 0, the hot colour on row 31 and heat 0.484 on row 15. Clamp
            // wrapping keeps the top and bottom rows from bleeding into each other when sampled.
            // Texture and material are new on every call.
            int H = 32;
            var px = new Color32[4 * H];
            for (int y = 0; y < H; y++)
            {
                float v = (float)y / (H - 1);
                float heat = Mathf.Clamp01(Mathf.Lerp(deepBias, hotBias, v));
                var c = new Color(
                    Mathf.Lerp(MagiaWyglad955Rules.LavaDeep[0], MagiaWyglad955Rules.LavaHot[0], heat),
                    Mathf.Lerp(MagiaWyglad955Rules.LavaDeep[1], MagiaWyglad955Rules.LavaHot[1], heat),
                    Mathf.Lerp(MagiaWyglad955Rules.LavaDeep[2], MagiaWyglad955Rules.LavaHot[2], heat), 1f);
                for (int x = 0; x < 4; x++) px[y * 4 + x] = c;
            }
            var tex = MagiaRunWyglad952.Tex(px, 4, H, "MR955_" + who + "_grad");
            tex.wrapMode = TextureWrapMode.Clamp;
            // The self-illuminated legacy shader gets a white illumination map, so the whole
            // surface glows, and a _Color red channel above 1 brightens it beyond the texture.
            // Without that shader, a lit material with the same emission colour is used.
            var shader = Shader.Find("Legacy Shaders/Self-Illumin/VertexLit");
            Material m;
            if (shader != null)
            {
                m = new Material(shader) { name = "MR955_" + who, mainTexture = tex };
                if (m.HasProperty("_Illum")) m.SetTexture("_Illum", Texture2D.whiteTexture);
                var glow = new Color(1.15f, 0.32f, 0.06f, 1f);
                if (m.HasProperty("_Color")) m.SetColor("_Color", glow);
                if (m.HasProperty("_Emission")) m.SetFloat("_Emission", 1f);
            }
            else
            {
                m = Lit(Color.white, 0f, 0.5f, who);
                m.mainTexture = tex;
                MagiaShader949.SetEmission(m, new Color(1.15f, 0.32f, 0.06f, 1f));
            }
            // Only the first material made is described in the log, guarded by s_lawaGlow.
            if (!s_lawaGlow)
            {
                s_lawaGlow = true;
                var em = MagiaShader949.GetEmission(m);
                try
                {
                    MagiaRunicznaPlugin.Log?.LogInfo("Latarnia 4129: lawa shader="
                        + (m.shader != null ? m.shader.name : "brak")
                        + " emisja=" + em.r.ToString("0.00") + "," + em.g.ToString("0.00") + "," + em.b.ToString("0.00"));
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("Lawa4129.Zar", ex);
                }
            }
            return m;
        }

        // ================================================================
        //  KOCIOŁEK: obręcz run na profilu korpusu
        // ================================================================

        private static void BandFit(Transform t, Transform band)
        {
            try
            {
                // Measures the cauldron body, preferring cauldron (1) under new and otherwise
                // using new itself; nothing happens without it or without a band mesh. Every
                // vertex of readable meshes, except MR9 parts and water, is taken into t's space
                // and recorded as a height plus a horizontal distance from the band's current x
                // and z, so the band's own axis is the centre. Unreadable meshes are only counted
                // for the log.
                var pan = t.Find("new");
                var src = pan != null ? (MagiaWyglad954.FindDeep(pan, "cauldron (1)") ?? pan) : null;
                var mf = band.GetComponent<MeshFilter>();
                if (src == null || mf == null || mf.sharedMesh == null) return;
                var xs = new List<float>();
                var rs = new List<float>();
                int unread = 0;
                var old = band.localPosition;
                foreach (var f in src.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (f == null || f.sharedMesh == null) continue;
                    var n = f.gameObject.name ?? "";
                    if (n.StartsWith("MR9", StringComparison.Ordinal) || n.IndexOf("water",
                            StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (!f.sharedMesh.isReadable) { unread++; continue; }
                    foreach (var vert in f.sharedMesh.vertices)
                    {
                        var wv = t.InverseTransformPoint(f.transform.TransformPoint(vert));
                        xs.Add(wv.y);
                        rs.Add(new Vector2(wv.x - old.x, wv.z - old.z).magnitude);
                    }
                }
                // th is the band's height and by its centre height after its y scale; bw is its
                // mesh half-width less 14 mm, at least 1 cm, and is the radius being fitted.
                var bb = mf.sharedMesh.bounds;
                float th = bb.size.y * band.localScale.y;
                float by = old.y + bb.center.y * band.localScale.y;
                float bw = Mathf.Max(0.01f, bb.extents.x - 0.014f);
                float wtop, wr;
                // FitBand returns the height wtop and radius wr for a band of thickness th near
                // by. Without a fit, the band simply moves up by its own height.
                if (!MagiaWyglad955Rules.FitBand(xs.ToArray(), rs.ToArray(), by, th,
                        out wtop, out wr))
                {
                    // bez dopasowania: obręcz wyżej o własną wysokość
                    band.localPosition += Vector3.up * th;
                    Info("Kociołek: obręcz o " + th.ToString("0.000")
                        + " m wyżej (siatka korpusu nieczytelna: " + unread + ")");
                    return;
                }
                // The x and z scale make bw equal to wr, and the band's centre moves from by to 7
                // cm below wtop: by 0.9 and wtop 1.1 raise it by 0.13. The spin component is added
                // only if absent.
                float s = wr / bw;
                band.localScale = new Vector3(s, band.localScale.y, s);
                band.localPosition = new Vector3(old.x, old.y + (wtop - by) - 0.07f, old.z);
                if (band.GetComponent<MagiaKociolekBandSpin959>() == null)
                    band.gameObject.AddComponent<MagiaKociolekBandSpin959>();
                Info("Kociołek: obręcz run z " + by.ToString("0.000") + " na "
                    + (wtop - 0.07f).ToString("0.000")
                    + " m (niżej o " + (0.07f).ToString("0.000")
                    + "), promień " + wr.ToString("0.000") + " m wg brzuśca (" + xs.Count + " wierzchołków)");
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaWyglad955.BandFit", ex);
            }
        }

        // ================================================================
        //  KSIĘGA RUN: paleniska zdjęte, światła na knocie,
        //  celownik trafia w Grimoire.
        // ================================================================

        private static void GrimoireFix(GameObject go)
        {
            // For each game Fireplace, the high or low enabled object is picked as the one to
            // keep. If the flame gate path from MagiaPlomien954 lies under the low object but not
            // the high one, the two swap, so the branch holding the gate stays on.
            int stripped = 0;
            Transform gate = null;
            var glow = go.GetComponentInChildren<MagiaPlomien954>(true);
            if (glow != null && !string.IsNullOrEmpty(glow.GatePath))
                gate = go.transform.Find(glow.GatePath);
            foreach (var f in go.GetComponentsInChildren<Fireplace>(true))
            {
                if (f == null) continue;
                var hi = f.m_enabledObjectHigh != null ? f.m_enabledObjectHigh : f.m_enabledObjectLow;
                var lo = hi == f.m_enabledObjectHigh ? f.m_enabledObjectLow : null;
                if (lo != null && gate != null && gate.IsChildOf(lo.transform)
                    && (hi == null || !gate.IsChildOf(hi.transform))) { var sw = hi; hi = lo; lo = sw; }
                // The enabled object and the kept branch are switched on. The other branch goes
                // off only if it is a different object and is not an ancestor of either, since
                // turning off an ancestor would hide them too.
                if (f.m_enabledObject != null) f.m_enabledObject.SetActive(true);
                if (hi != null) hi.SetActive(true);
                if (lo != null && lo != hi && lo != f.m_enabledObject
                    && (hi == null || !hi.transform.IsChildOf(lo.transform))
                    && (f.m_enabledObject == null || !f.m_enabledObject.transform.IsChildOf(lo.transform)))
                    lo.SetActive(false);
                // Fuel effects are emptied and the Fireplace is destroyed immediately, so the
                // objects stay in the state set here.
                if (f.m_fuelAddedEffects != null)
                    f.m_fuelAddedEffects.m_effectPrefabs = new EffectList.EffectData[0];
                UnityEngine.Object.DestroyImmediate(f);
                stripped++;
            }
            // światła przeniesione nad knot
            var knot = MagiaWyglad954.FindDeep(go.transform, "MR954_Plomien");
            // Every light except GrimoireLight and MR95-prefixed ones moves to 3 cm above the
            // MR954_Plomien object in world space; with no such object, none move.
            int lights = 0;
            if (knot != null)
                foreach (var l in go.GetComponentsInChildren<Light>(true))
                {
                    if (l == null) continue;
                    string n = l.gameObject.name ?? "";
                    if (n == "GrimoireLight" || n.StartsWith("MR95", StringComparison.Ordinal)) continue;
                    l.transform.position = knot.position + Vector3.up * 0.03f;
                    lights++;
                }
            // The grimoire component is added only if absent, so repeated calls do not stack it.
            if (go.GetComponent<MagiaGrimoire944>() == null)
                go.AddComponent<MagiaGrimoire944>();
            Info("Grimoire: zdjęte paleniska świecy (" + stripped
                + "), światła na knocie: " + lights + " – celownik trafia w Grimoire, [E] otwiera Księgę Run");
        }

        // ================================================================
        //  KOCIOŁEK: ×2 i opaska
        // ================================================================

        private static void KociolekLook(GameObject go)
        {
            // Doubles the position and scale of every direct child, which doubles the whole model
            // about the pivot. Particle systems switch to hierarchy scaling so they grow with
            // their transforms, and light ranges double. A model reaching more than 1 cm below the
            // pivot is then lifted so its lowest point sits at 0.
            var t = go.transform;
            float f = 2f;
            foreach (Transform c in t) { c.localPosition *= f; c.localScale *= f; }
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var mainMod = ps.main;
                mainMod.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            foreach (var l in go.GetComponentsInChildren<Light>(true)) l.range *= f;
            float lift = 0f;
            if (VisBounds(go, out var vb))
            {
                if (vb.min.y < -0.01f)
                {
                    lift = -vb.min.y;
                    foreach (Transform c in t) c.localPosition += Vector3.up * lift;
                }
            }
            // The cauldron body drops 12 cm after the lift has been measured, so the drop is not
            // part of that measurement.
            var caul = MagiaWyglad954.FindDeep(t, "cauldron (1)") ?? MagiaWyglad954.FindDeep(t, "cauldron");
            if (caul != null) caul.localPosition += Vector3.down * 0.12f;
            // obręcz run: dopasowana do korpusu, brązowy materiał, blask run
            var band = MagiaWyglad954.FindDeep(t, "MR954_KociolekRuny");
            if (band != null)
            {
                // BandFit runs first, so the gold rims added below as the band's children inherit
                // its fitted scale along with the band.
                BandFit(t, band);
                var bmr = band.GetComponent<MeshRenderer>();
                if (bmr != null) bmr.sharedMaterial = MagiaWyglad954.BronzeBand();
                GlowOverlay(band, 1.012f);
                // złote obwódki na dolnej i górnej krawędzi opaski
                var bmf = band.GetComponent<MeshFilter>();
                if (bmf != null && bmf.sharedMesh != null)
                {
                    var bb = bmf.sharedMesh.bounds;
                    // Rims are built from 102 % of the band mesh's half-width and sit at its
                    // bottom and top in band space, each lowered by 8 mm. The lathe key carries
                    // the radius at three decimals, so bands of other sizes get their own rim
                    // mesh.
                    float br = bb.extents.x * 1.02f;
                    foreach (float y in new[] { bb.min.y, bb.max.y })
                    {
                        var rim = Part(band, "Obrecz",
                            Lathe("obrecz_" + br.ToString("0.000"), MagiaRunWyglad952Rules.BandProfile(br, 0.016f, 0.008f), 48),
                            MagiaRunWyglad952.Gold());
                        rim.localPosition = new Vector3(bb.center.x, y - 0.008f, bb.center.z);
                    }
                }
            }
            Info("Kociołek: ×" + f.ToString("0.0") + " razem z paleniskiem, metal z połyskiem, złota opaska run"
                + " ze świecącymi znakami, podniesiony o " + lift.ToString("0.000") + " m"
                + (band == null ? " (BRAK opaski 954!)" : ""));
        }

        /// <summary>
        /// Gives the cauldron a CraftingStation, adding one if absent, named by the first
        /// decoration's token with a $ prefix; AfterAll later sets the prefab's station name to the
        /// piece name. Roof and fire needs are off, and build, per-level and discover ranges are
        /// zero. Basic recipes are hidden, use distance is 2 m and the craft tab is on. Area
        /// marker, in-use and fire objects are cleared, the roof check point defaults to the root,
        /// and the icon is copied from the Piece when present.
        /// </summary>
        private static void KociolekStation(GameObject go)
        {
            var station = go.GetComponent<CraftingStation>();
            if (station == null) station = go.AddComponent<CraftingStation>();
            station.m_name = "$" + MagiaDekoracje944Rules.All[0].Token;
            station.m_craftRequireRoof = false;
            station.m_craftRequireFire = false;
            station.m_rangeBuild = 0f;
            station.m_extraRangePerLevel = 0f;
            station.m_discoverRange = 0f;
            station.m_showBasicRecipies = false;
            station.m_useDistance = 2f;
            station.m_hasCraftTab = true;
            station.m_areaMarker = null;
            station.m_inUseObject = null;
            station.m_haveFireObject = null;
            if (station.m_roofCheckPoint == null) station.m_roofCheckPoint = go.transform;
            var piece = go.GetComponent<Piece>();
            station.m_icon = piece != null ? piece.m_icon : null;
        }

        // ================================================================
        //  ROZBIÓRKA: pełny zwrot surowców budowli Magii Runicznej
        // ================================================================

        private static bool s_recoverDone = false;

        internal static void RecoverAudit()
        {
            // The done flag is set only after the hammer's piece table is found, so calls made
            // before ObjectDB and the hammer exist return and can run again later. From that point
            // the audit runs at most once, even if it throws.
            if (s_recoverDone) return;
            try
            {
                // każde wymaganie budowli Magii dostaje zwrot przy rozbiórce
                var hammer = ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
                var table = hammer != null
                    ? hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces
                    : null;
                if (table == null || table.m_pieces == null) return;
                s_recoverDone = true;
                int registered = 0, healed = 0;
                var noted = new List<string>();
                foreach (var go in table.m_pieces)
                {
                    if (go == null) continue;
                    var p = go.GetComponent<Piece>();
                    if (p == null) continue;
                    string pn = go.name ?? "";
                    string mt = p.m_name ?? "";
                    // A piece counts as this mod's when its prefab name starts with MagiaRuniczna
                    // or MR_, or its piece name contains magiaruniczna in any letter case.
                    bool ours = pn.StartsWith("MagiaRuniczna", StringComparison.Ordinal)
                        || pn.StartsWith("MR_", StringComparison.Ordinal)
                        || mt.IndexOf("magiaruniczna", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!ours) continue;
                    registered++;
                    bool full = true;
                    if (p.m_resources != null)
                    {
                        // Each requirement with an item and a positive amount is set to be
                        // recovered on deconstruction. Pieces that needed no change count toward
                        // the full-return total; changed ones are listed by prefab name in the
                        // log.
                        foreach (var r in p.m_resources)
                        {
                            if (r == null || r.m_resItem == null || r.m_amount <= 0) continue;
                            if (!r.m_recover) { r.m_recover = true; full = false; }
                        }
                    }
                    if (full) healed++;
                    else noted.Add(pn);
                }
                Info("rozbiórka: " + registered + " budowli Magii, pełny zwrot " + healed
                    + (noted.Count > 0 ? ", naprawione: " + string.Join(", ", noted.ToArray()) : ""));
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaWyglad955.RecoverAudit", ex);
            }
        }

        // ================================================================
        //  DODATKI KOCIOŁKA: stacja przejmuje przepisy, stack off,
        //  łącznik; stojak, regał i moździerz jako rozszerzenia
        // ================================================================

        internal static void AfterAll()
        {
            // Needs the cauldron prefab with its CraftingStation; without it, the call only logs.
            // The station takes the piece's name, and cauldron recipes are added, with a failure
            // there kept from stopping the rest.
            try
            {
                var cstN = PrefabManager.Instance.GetPrefab("MagiaRuniczna_Kociolek944");
                var station = cstN != null ? cstN.GetComponent<CraftingStation>() : null;
                var piece = cstN != null ? cstN.GetComponent<Piece>() : null;
                if (station == null) { Info("rozszerzenia: brak stacji kociołka – pomijam"); return; }
                if (piece != null) station.m_name = piece.m_name;
                try { MagiaKociolek964Recipes.AddRecipes(); }
                catch (Exception ex) { MagiaLog.Site("Wyglad955.Kociolek964Recipes", ex); }
                // prefab linii połączenia z rozszerzenia kociołka gry
                GameObject conn = null;
                // The connection line prefab is borrowed from the game's cauldron_ext1_spice
                // extension when that prefab is found.
                var refExt = PrefabManager.Instance.GetPrefab("cauldron_ext1_spice");
                var refSt = refExt != null ? refExt.GetComponent<StationExtension>() : null;
                if (refSt != null) conn = refSt.m_connectionPrefab;
                int n = 0;
                // Each extension prefab that exists gets or keeps a StationExtension tied to the
                // cauldron station, with range ExtRange, no stacking, a non-continuous connection
                // and a 0.5 m upward connection offset. The borrowed line is set only when found;
                // missing prefabs are skipped and not counted.
                foreach (var path in MagiaKociolek955Rules.ExtensionPrefabs)
                {
                    var ex = PrefabManager.Instance.GetPrefab(path);
                    if (ex == null) continue;
                    var se = ex.GetComponent<StationExtension>() ?? ex.AddComponent<StationExtension>();
                    se.m_craftingStation = station;
                    se.m_maxStationDistance = MagiaKociolek955.ExtRange;
                    se.m_stack = false;
                    se.m_continousConnection = false;
                    if (conn != null) se.m_connectionPrefab = conn;
                    se.m_connectionOffset = new Vector3(0f, 0.5f, 0f);
                    n++;
                }
                Info("rozszerzenia kociołka: " + n + " (stojak, regał, moździerz), zasięg "
                    + MagiaKociolek955.ExtRange.ToString("0.0") + " m, linia połączenia "
                    + (conn != null ? "z gry" : "BRAK"));
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaWyglad955.AfterAll", ex);
            }
        }

        // ================================================================
        //  KRYSZTAŁ: prosty zderzacz zamiast siatki, bez zużycia od podpór
        // ================================================================

        internal static void Krysztal(GameObject go)
        {
            // Replaces the MR954_Bryla mesh collider under KrysztalVis with a box at 92 % of the
            // collider mesh's bounds, or of a 10 cm cube when there is no mesh collider. The
            // object is then renamed MR955_Bryla, so a second call no longer finds it by the old
            // name. Example: mesh bounds of 0.5 × 1.0 × 0.5 give a 0.46 × 0.92 × 0.46 box.
            try
            {
                if (go == null) return;
                var kv = go.transform.Find("KrysztalVis");
                var vis = kv != null ? MagiaWyglad954.FindDeep(kv, "MR954_Bryla") : null;
                if (vis != null)
                {
                    var old = vis.GetComponent<MeshCollider>();
                    var b = old != null && old.sharedMesh != null
                        ? old.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one * 0.1f);
                    if (old != null) UnityEngine.Object.DestroyImmediate(old);
                    var bc = vis.gameObject.AddComponent<BoxCollider>();
                    bc.center = b.center;
                    bc.size = b.size * 0.92f;
                    vis.gameObject.name = "MR955_Bryla";
                }
                // With WearNTear present, the crystal takes no wear from missing support and does
                // not support other pieces.
                var w = go.GetComponent<WearNTear>();
                if (w != null) { w.m_noSupportWear = true; w.m_supports = false; }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaWyglad955.Krysztal", ex);
            }
        }

        // ================================================================
        //  KRĄG: postument z granitu, pas run i złote obwódki
        // ================================================================

        private static Mesh s_podMesh;
        private static Mesh s_podGlow;
        private static Material s_podGranite;

        internal static void KragPodest(GameObject ped)
        {
            try
            {
                // Skipped for a null pedestal, a process without graphics, or a pedestal without
                // renderer and filter. Shared assets are built on demand: the rune-band stone
                // material and a granite copy of MagiaKragGeom945's material, both rebuilt if
                // their texture has gone, and the lathed pedestal meshes.
                if (ped == null || NoGfx()) return;
                var mr = ped.GetComponent<MeshRenderer>();
                var mf = ped.GetComponent<MeshFilter>();
                if (mr == null || mf == null) return;
                if (s_kragStone == null || s_kragStone.mainTexture == null)
                {
                    // The 512×64 band is gold where BandGold accepts a pixel, lightly varied by
                    // noise, and noisy grey stone elsewhere.
                    const int TW = 512, TH = 64;
                    var px = new Color32[TW * TH];
                    var goldC = MagiaRunWyglad952.C(MagiaRunWyglad952Rules.Gold, 1f);
                    var stoneC = new Color(0.3f, 0.29f, 0.31f);
                    for (int y = 0; y < TH; y++)
                        for (int x = 0; x < TW; x++)
                        {
                            float noise = MagiaRunWyglad952Rules.Noise(x * 3 + 7, y * 5 + 3);
                            var c = MagiaRunWyglad952Rules.BandGold(x, y)
                                ? goldC * (0.92f + 0.08f * noise)
                                : stoneC * noise;
                            px[y * TW + x] = new Color(c.r, c.g, c.b, 1f);
                        }
                    s_kragStone = MagiaShader949.NewLit(Color.white, "955_krag_kamien");
                    s_kragStone.mainTexture = MagiaRunWyglad952.Tex(px, TW, TH, "MR955_krag_kamien");
                }
                if (s_podGranite == null || s_podGranite.mainTexture == null)
                {
                    var src = MagiaKragGeom945.MakeMaterial();
                    s_podGranite = src != null
                        ? new Material(src) { name = "MR955_krag_postument_granit" }
                        : null;
                    if (s_podGranite != null)
                    {
                        // A _Color above 1 brightens the granite texture, and a faint emission
                        // lifts its dark areas.
                        if (s_podGranite.HasProperty("_Color"))
                            s_podGranite.SetColor("_Color", new Color(1.45f, 1.421f, 1.392f, 1f));
                        if (s_podGranite.HasProperty("_Emission"))
                            s_podGranite.SetColor("_Emission", new Color(0.035f, 0.03325f, 0.0315f, 1f));
                    }
                }
                if (s_podMesh == null)
                {
                    // Build produces flat vertex, normal and UV arrays plus triangle lists.
                    // s_podMesh keeps every list as a submesh; s_podGlow keeps only list 1, for
                    // the glow overlay.
                    float[] prof = MagiaGeom954Rules.KragPodiumProfile();
                    bool[] bandRows = MagiaGeom954Rules.KragPodiumBand;
                    MagiaKragPodest955Rules.Build(prof, 64, bandRows, out float[] V, out float[] N,
                        out float[] UV, out int[][] T);
                    s_podMesh = SubMesh(V, N, UV, T, -1, "MR955_KragPostument");
                    s_podGlow = SubMesh(V, N, UV, T, 1, "MR955_KragPostument_pas");
                }
                var gold = MagiaRunWyglad952.Gold();
                // If the mesh, a textured granite or the gold is missing, the pedestal keeps its
                // mesh, takes the stone band material and gets a glow overlay instead; the log
                // names what was missing.
                if (s_podMesh == null || s_podGranite == null || s_podGranite.mainTexture == null || gold == null)
                {
                    mr.sharedMaterial = s_kragStone;
                    Info("Krąg: postument – BRAK " + (s_podMesh == null ? "siatki " : "")
                        + (s_podGranite == null || s_podGranite.mainTexture == null ? "granitu " : "")
                        + (gold == null ? "złota" : "") + " – zapas (kamień 955)");
                    GlowOverlay(ped.transform, 1.003f);
                    return;
                }
                mf.sharedMesh = s_podMesh;
                // The material order must match the submesh order from Build: 0 granite, 1 rune
                // band, 2 gold.
                mr.sharedMaterials = new[] { s_podGranite, s_kragStone, gold };
                // An older glow child is removed first, so repeated calls keep a single overlay.
                var oldGlow = ped.transform.Find("MR955_RunyBlask");
                if (oldGlow != null) UnityEngine.Object.DestroyImmediate(oldGlow.gameObject);
                var glowMat = RuneGlow();
                if (glowMat != null && s_podGlow != null)
                {
                    var lifted = Lifted(s_podGlow, MagiaWyglad955Rules.GlowLift(s_podGlow.bounds.extents.magnitude, 1.003f));
                    Part(ped.transform, "RunyBlask", lifted ?? s_podGlow, glowMat, false)
                        .GetComponent<MeshRenderer>().receiveShadows = false;
                }
                Info("Krąg: postument – granit " + s_podGranite.mainTexture.name + " "
                    + s_podGranite.mainTexture.width + "×" + s_podGranite.mainTexture.height
                    + ", pas run, złote obwódki (" + PodestCheck(ped) + ")");
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaWyglad955.KragPodest", ex);
            }
        }

        /// <summary>Sprawdzenie postumentu: trzy podsiatki i materiały z teksturą.</summary>
        internal static string PodestCheck(GameObject ped)
        {
            // Returns OK only for a mesh with three submeshes, three non-null materials and
            // textures on the first two; the gold's texture is not checked. Otherwise the text
            // names the first failing condition.
            if (ped == null) return "brak";
            var mr = ped.GetComponent<MeshRenderer>();
            var mf = ped.GetComponent<MeshFilter>();
            if (mr == null || mf == null || mf.sharedMesh == null) return "brak siatki";
            var mats = mr.sharedMaterials;
            if (mf.sharedMesh.subMeshCount != 3 || mats.Length != 3)
                return "podsiatki " + mf.sharedMesh.subMeshCount + "/" + mats.Length;
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null) return "materiał " + i + " pusty";
            }
            if (mats[0].mainTexture == null) return "granit bez tekstury";
            if (mats[1].mainTexture == null) return "pas bez tekstury";
            return "OK";
        }

        private static Mesh SubMesh(float[] V, float[] N, float[] UV, int[][] T, int only, string name)
        {
            // V and N are flat xyz triples and UV flat pairs, so the vertex count is V.Length / 3.
            int VC = V.Length / 3;
            var vs = new Vector3[VC]; var ns = new Vector3[VC]; var uvs = new Vector2[VC];
            for (int i = 0; i < VC; i++)
            {
                vs[i] = new Vector3(V[3 * i], V[3 * i + 1], V[3 * i + 2]);
                ns[i] = new Vector3(N[3 * i], N[3 * i + 1], N[3 * i + 2]);
                uvs[i] = new Vector2(UV[2 * i], UV[2 * i + 1]);
            }
            var m = new Mesh { name = name };
            // Above 65000 vertices the mesh switches to 32-bit indices, since 16-bit indices reach
            // only 65535.
            if (VC > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.vertices = vs; m.normals = ns; m.uv = uvs;
            // A negative only keeps every triangle list as its own submesh; otherwise the single
            // chosen list becomes submesh 0 while all vertices stay in the mesh.
            if (only < 0)
            {
                m.subMeshCount = T.Length;
                for (int i = 0; i < T.Length; i++) m.SetTriangles(T[i], i);
            }
            else { m.subMeshCount = 1; m.SetTriangles(T[only], 0); }
            // Tangents are computed after normals and UVs are set, since they derive from both.
            m.RecalculateBounds(); m.RecalculateTangents();
            return m;
        }
    }
}
