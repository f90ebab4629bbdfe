/*
 * Builds the look of decorative pieces. Apply tests the entry's kind and ordinal substrings of its
 * prefab name, then passes the GameObject to one composer. A composer either retints the materials
 * already on the renderers, or hides the mesh renderers and assembles new parts from generated
 * cylinders, cubes, curved sheets and a half-cylinder, or clones a registered prefab as a hearth.
 * Textures are painted into Color arrays through DrawRune, Line and Fill. Textures and the wood,
 * leather and mote materials are cached in static fields on first use and shared by every later
 * piece.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Wygląd mebli dekoracyjnych: kocioł, świece, świecznik ścienny, dywany, krąg runiczny,
    /// latarnia lawowa i pulpit z grimuarem — składane z prostych brył i tekstur proceduralnych.
    /// </summary>
    internal static class MagiaDekorLook944
    {
        /// <summary>
        /// CurvedSheet multiplies the across-page coordinate by this before taking the sine bulge.
        /// With 1.05 the sine reaches pi at uu = 1/1.05 ≈ 0.952, so the bulge is back to zero there
        /// and stays flat from there to the outer edge.
        /// </summary>
        internal const float IconY = 1.05f;

        /// <summary>
        /// Lazily filled caches: each stays null until CarpetTex, CircleTex or RuneBandTex first
        /// paints it, and from then on all pieces reference the same texture object.
        /// </summary>
        static Texture2D s_carpet, s_circle, s_band;
        /// <summary>
        /// Built once by WoodMat and LeatherMat and then shared. BuildCandle uses the wood material
        /// as candle wax and the grimoire uses it for its page block, so retinting it changes all
        /// of them at once.
        /// </summary>
        static Material s_woodMat, s_leatherMat;
        /// <summary>
        /// Particle material for the grimoire motes. It is created on the first AddMotes call whose
        /// renderer exists, and stays null if MagiaWorldFx.VertexColored returns null.
        /// </summary>
        static Material s_moteMat951;
        /// <summary>
        /// Cache for the grimoire page texture, filled by PageTex.
        /// </summary>
        static Texture2D s_page;

        // komponenty zdejmowane z klonów cudzych prefabów
        static readonly string[] s_netDeps = new[]
        {
            "CinderSpawner", "Fireplace", "Container", "Smelter", "CookingStation",
            "Fermenter", "Beehive", "Pickable", "Door", "Bed", "Chair", "ZSyncTransform"
        };

        /// <summary>
        /// Eight polylines, each an ordered point list inside a 0..1 square, built with the v
        /// helper. DrawRune takes its strokes from MagiaRuneGlyphTable.Strokes, not from this
        /// table.
        /// </summary>
        static readonly Vector2[][] Runes = new Vector2[][]
        {
            new[] { v(0.5f, 0.08f), v(0.5f, 0.92f) },
            new[] { v(0.22f, 0.9f), v(0.5f, 0.08f), v(0.78f, 0.9f) },
            new[] { v(0.25f, 0.08f), v(0.25f, 0.92f), v(0.78f, 0.5f), v(0.25f, 0.5f) },
            new[] { v(0.22f, 0.08f), v(0.5f, 0.92f), v(0.78f, 0.08f) },
            new[] { v(0.5f, 0.08f), v(0.5f, 0.92f), v(0.22f, 0.55f), v(0.78f, 0.55f) },
            new[] { v(0.22f, 0.92f), v(0.78f, 0.92f), v(0.5f, 0.08f) },
            new[] { v(0.5f, 0.92f), v(0.22f, 0.55f), v(0.5f, 0.08f), v(0.78f, 0.55f), v(0.5f, 0.92f) },
            new[] { v(0.25f, 0.92f), v(0.75f, 0.5f), v(0.25f, 0.08f) }
        };

        /// <summary>
        /// The checks run top to bottom and the first match wins. The prefab tests are
        /// case-sensitive ordinal substring searches. "KragDywan" comes before the generic Dywan
        /// kind, so a circle carpet gets the circle texture and not the carpet texture. Any
        /// exception is logged with the prefab name and swallowed, and changes made before the
        /// throw stay on the object.
        /// </summary>
        internal static void Apply(GameObject go, MagiaDekoracje944Rules.Entry e)
        {
            if (go == null) return;
            try
            {
                if (e.Kind == MagiaDekoracje944Rules.Kind.Kociolek)
                    PrepareCauldron(go);
                else if (e.Prefab.IndexOf("SwiecaScienna", StringComparison.Ordinal) >= 0)
                    ComposeSconce(go);
                else if (e.Prefab.IndexOf("Lewitujace", StringComparison.Ordinal) >= 0)
                    ComposeCandles(go, floating: true);
                else if (e.Prefab.IndexOf("KepaSwiec", StringComparison.Ordinal) >= 0)
                    ComposeCandles(go, floating: false);
                else if (e.Prefab.IndexOf("Swieca944", StringComparison.Ordinal) >= 0)
                    ComposeSingleCandle(go);
                else if (e.Prefab.IndexOf("KragDywan", StringComparison.Ordinal) >= 0)
                    ApplyCircle(go);
                else if (e.Kind == MagiaDekoracje944Rules.Kind.Dywan)
                    ApplyCarpet(go);
                else if (e.Prefab.IndexOf("CzaszkaSwieca", StringComparison.Ordinal) >= 0)
                    ComposeSkullCandle(go);
                else if (e.Prefab.IndexOf("LatarniaLawa", StringComparison.Ordinal) >= 0)
                {
                    // LOD groups are removed first so they cannot re-enable the low mesh after
                    // PreferHighLod picks renderers. The iron darkening then runs over whatever
                    // renderers remain.
                    PreferHighLod(go);
                    DarkenLavaIron(go);
                }
                else if (e.Prefab.IndexOf("Grimoire", StringComparison.Ordinal) >= 0)
                    ComposeGrimoire(go);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaDekorLook944.Apply " + e.Prefab, ex); }
        }

        // --- kocioł ---
        internal static void PrepareCauldron(GameObject go)
        {
            // jednorazowo: ognisko już doczepione = nic do zrobienia
            if (go == null || go.transform.Find("Hearth") != null) return;

            // The search includes inactive children. Renderers whose object name contains
            // "Grill_whole" (case-sensitive) are switched off, and particle renderers are skipped
            // so effects keep running.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                string n = r.gameObject.name ?? "";
                if (n.IndexOf("Grill_whole", StringComparison.Ordinal) >= 0) r.enabled = false;
            }
            // The darkening runs before AttachHearth adds the cloned hearth. It therefore only
            // reaches the piece's own meshes, not the clone's.
            DarkenCauldron(go);
            AttachRuneBand(go);
            // The early-return guard at the top looks for a direct child named exactly "Hearth",
            // the name AttachHearth gives a cloned prefab.
            AttachHearth(go);
        }

        /// <summary>
        /// Only renderers whose object name contains "cauldron" in any letter case are changed.
        /// Each material gets the RGB from MagiaWyglad955Rules.IronCol with alpha forced to 1,
        /// metallic 0.38 and gloss 0.58, where the shader has those properties.
        /// </summary>
        static void DarkenCauldron(GameObject go)
        {
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                string name = r.gameObject.name ?? "";
                if (name.IndexOf("cauldron", StringComparison.OrdinalIgnoreCase) < 0) continue;
                // In Unity, Renderer.materials hands back per-renderer material instances in a new
                // array. The edits therefore stay on this renderer, and the array must be assigned
                // back, as done after the loop.
                Material[] mats = r.materials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null) continue;
                    // IronCol is read as a float array and needs at least three entries, taken as
                    // red, green and blue.
                    float[] iron = MagiaWyglad955Rules.IronCol;
                    if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(iron[0], iron[1], iron[2], 1f));
                    if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.38f);
                    if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.58f);
                }
                r.materials = mats;
            }
        }

        /// <summary>
        /// Adds an open tube (no caps) of radius 0.40, height 0.10 and 24 sides, centred 0.72 above
        /// the pivot. The tube's u coordinate runs around the circumference, so the eight runes of
        /// the band texture wrap the cauldron.
        /// </summary>
        static void AttachRuneBand(GameObject go)
        {
            GameObject band = Cylinder("RuneBand", 0.40f, 0.40f, 0.10f, 24, false);
            band.transform.SetParent(go.transform, false);
            band.transform.localPosition = new Vector3(0f, 0.72f, 0f);
            Renderer r = band.GetComponent<Renderer>();
            if (r != null)
            {
                // A new material is made for each cauldron; only the painted texture is shared
                // between them.
                Material m = NewMat(new Color(0.14f, 0.11f, 0.08f), 0.4f, 0.4f);
                m.mainTexture = RuneBandTex();
                r.sharedMaterial = m;
            }
        }

        /// <summary>
        /// FirstExisting returns the first of the three names that PrefabManager knows, or null.
        /// Null also comes back when the manager instance itself is missing, and then the fallback
        /// ring of stones is built.
        /// </summary>
        static void AttachHearth(GameObject go)
        {
            // bez prefabu ogniska: ręczny krąg kamieni
            string src = FirstExisting(new[] { "fire_pit", "piece_fire", "vfx_FireWork" });
            if (src == null)
            {
                // Seven stones sit evenly on a circle of radius 0.38, about 51.4 degrees apart.
                // For example, i = 1 gives angle 0.898 rad and position (0.237, 0.04, 0.297). Each
                // collider is destroyed immediately so the stones add no collision.
                for (int i = 0; i < 7; i++)
                {
                    float a = i * Mathf.PI * 2f / 7f;
                    GameObject stone = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    stone.name = "HearthRock" + i;
                    UnityEngine.Object.DestroyImmediate(stone.GetComponent<Collider>());
                    stone.transform.SetParent(go.transform, false);
                    stone.transform.localPosition = new Vector3(Mathf.Cos(a) * 0.38f, 0.04f,
                        Mathf.Sin(a) * 0.38f);
                    stone.transform.localScale = new Vector3(0.16f, 0.10f, 0.14f);
                    Renderer sr = stone.GetComponent<Renderer>();
                    if (sr != null) sr.sharedMaterial = NewMat(new Color(0.28f, 0.26f, 0.23f), 0.05f, 0.15f);
                }
                return;
            }
            // The prefab is looked up again by its name. The null check covers a prefab that can
            // no longer be found.
            GameObject prefab = PrefabManager.Instance.GetPrefab(src);
            if (prefab == null) return;
            // The clone becomes a child of the piece. StripGameplay then removes its Piece,
            // WearNTear, ZNetView and listed behaviours, before any renderer is hidden.
            GameObject hearth = UnityEngine.Object.Instantiate(prefab, go.transform);
            hearth.name = "Hearth";
            StripGameplay(hearth);
            // Disables renderers whose object names contain any of these words, in any letter
            // case. HideNamed does not skip particle renderers, so matching effects are hidden
            // too.
            HideNamed(hearth, "cauldron", "grilling", "cook", "attach");
            // Shrinks the clone to 0.62 of its size and sinks it 0.02 below the pivot.
            hearth.transform.localPosition = new Vector3(0f, -0.02f, 0f);
            hearth.transform.localScale = Vector3.one * 0.62f;
            // All EffectArea components in the clone, inactive ones included, are destroyed
            // immediately.
            foreach (EffectArea ea in hearth.GetComponentsInChildren<EffectArea>(true))
                UnityEngine.Object.DestroyImmediate(ea);
        }

        // --- świece i świeczniki ---
        static void ComposeSingleCandle(GameObject go)
        {
            // The original meshes are hidden first, so the candle built afterwards stays visible.
            // The single candle is 0.3 tall with radius 0.024, and gets five drips from seed 2.
            HideMeshRenderers(go);
            Transform candle = BuildCandle(go.transform, Vector3.zero, 0.3f, 0.024f, 5, 2);
            MagiaWyglad954.FlameAtWicks(go, new[] { candle }, 0.5f);
        }

        /// <summary>
        /// Four candles share one "Candles" child. Offsets, heights and radii are parallel arrays
        /// indexed by the same i, so all three must stay the same length.
        /// </summary>
        static void ComposeCandles(GameObject go, bool floating)
        {
            HideMeshRenderers(go);
            Vector3[] offsets =
            {
                new Vector3(0f, 0f, 0f), new Vector3(-0.08f, 0f, 0.05f),
                new Vector3(0.07f, 0f, -0.03f), new Vector3(0.02f, 0f, 0.09f)
            };
            float[] heights = { 0.3f, 0.22f, 0.26f, 0.18f };
            float[] radii = { 0.024f, 0.02f, 0.021f, 0.018f };
            // Floating candles are raised 0.55 plus a small wobble 0.04·sin(1.3·i). That gives
            // heights of about 0.55, 0.589, 0.571 and 0.522 for i = 0 to 3. Standing candles stay
            // on the ground.
            float lift = floating ? 0.55f : 0f;
            GameObject group = new GameObject("Candles");
            group.transform.SetParent(go.transform, false);
            var wicks = new List<Transform>();
            for (int i = 0; i < offsets.Length; i++)
            {
                Vector3 pos = offsets[i] + Vector3.up * (lift + (floating ? 0.04f * Mathf.Sin(i * 1.3f) : 0f));
                // Drip counts come out as 3, 4, 5, 3 and seeds as 4 to 7, so each candle gets a
                // different but repeatable drip layout.
                Transform candle = BuildCandle(group.transform, pos, heights[i], radii[i], 3 + i % 3, 4 + i);
                if (floating)
                {
                    // Floating candles lean alternately +12 and -10 degrees about X and turn 28
                    // degrees more about Y each. Each gets a MagiaSwiecaKolebka944 with Phase 0,
                    // 0.9, 1.8 and 2.7.
                    candle.localRotation = Quaternion.Euler(i % 2 == 0 ? 12f : -10f, i * 28f, 0f);
                    candle.gameObject.AddComponent<MagiaSwiecaKolebka944>().Phase = i * 0.9f;
                }
                // The list holds the candle root transforms that BuildCandle returns, not the wick
                // objects.
                wicks.Add(candle);
            }
            MagiaWyglad954.FlameAtWicks(go, wicks, 0.5f);
        }

        /// <summary>
        /// All iron parts share one material instance made here. The plate and rim are rotated 90
        /// degrees about X, which turns the cylinders' Y axis toward +Z, so they lie flat against
        /// the wall.
        /// </summary>
        static void ComposeSconce(GameObject go)
        {
            HideMeshRenderers(go);
            Material iron = NewMat(new Color(0.08f, 0.07f, 0.06f), 0.86f, 0.22f);
            GameObject plate = Cylinder("SconcePlate", 0.095f, 0.095f, 0.014f, 20, true);
            plate.transform.SetParent(go.transform, false);
            plate.transform.localPosition = new Vector3(0f, 0.16f, 0.015f);
            plate.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            plate.GetComponent<Renderer>().sharedMaterial = iron;
            GameObject rim = Cylinder("SconceRim", 0.098f, 0.088f, 0.01f, 20, false);
            rim.transform.SetParent(go.transform, false);
            rim.transform.localPosition = new Vector3(0f, 0.16f, 0.025f);
            rim.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            rim.GetComponent<Renderer>().sharedMaterial = iron;
            GameObject finial = Cylinder("SconceFinial", 0.016f, 0.003f, 0.065f, 8, true);
            finial.transform.SetParent(go.transform, false);
            finial.transform.localPosition = new Vector3(0f, 0.29f, 0.018f);
            finial.GetComponent<Renderer>().sharedMaterial = iron;
            // Two small spheres at x = ±0.045 on the plate face. Their colliders are destroyed
            // immediately.
            foreach (float x in new[] { -0.045f, 0.045f })
            {
                GameObject rivet = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                UnityEngine.Object.DestroyImmediate(rivet.GetComponent<Collider>());
                rivet.name = "SconceRivet";
                rivet.transform.SetParent(go.transform, false);
                rivet.transform.localPosition = new Vector3(x, 0.16f, 0.03f);
                rivet.transform.localScale = Vector3.one * 0.02f;
                rivet.GetComponent<Renderer>().sharedMaterial = iron;
            }
            // The arm is three tapered segments chained end to start: (0,0.155,0.028) to
            // (0,0.12,0.08) to (0,0.055,0.13) to (0,0.072,0.16). The last end lines up with the
            // pan centre at z 0.16.
            PlaceCyl(go.transform, "SconceArm1", iron, new Vector3(0f, 0.155f, 0.028f), new Vector3(0f, 0.12f, 0.08f), 0.011f, 0.011f);
            PlaceCyl(go.transform, "SconceArm2", iron, new Vector3(0f, 0.12f, 0.08f), new Vector3(0f, 0.055f, 0.13f), 0.011f, 0.013f);
            PlaceCyl(go.transform, "SconceArm3", iron, new Vector3(0f, 0.055f, 0.13f), new Vector3(0f, 0.072f, 0.16f), 0.013f, 0.01f);
            GameObject pan = Cylinder("SconcePan", 0.048f, 0.038f, 0.016f, 16, true);
            pan.transform.SetParent(go.transform, false);
            pan.transform.localPosition = new Vector3(0f, 0.07f, 0.16f);
            pan.GetComponent<Renderer>().sharedMaterial = iron;
            GameObject panRim = Cylinder("SconcePanRim", 0.04f, 0.052f, 0.01f, 16, false);
            panRim.transform.SetParent(go.transform, false);
            panRim.transform.localPosition = new Vector3(0f, 0.083f, 0.16f);
            panRim.GetComponent<Renderer>().sharedMaterial = iron;
            // The candle stands at y 0.088, which is the top of the pan rim (0.083 + 0.005).
            Transform candle = BuildCandle(go.transform, new Vector3(0f, 0.088f, 0.16f), 0.17f, 0.016f, 3, 9);
            MagiaWyglad954.FlameAtWicks(go, new[] { candle }, 0.5f);
        }

        /// <summary>
        /// Builds a cylinder between two local points. Its length is the distance between them, it
        /// sits at their midpoint, and it is turned so its Y axis follows the segment. Because
        /// MakeCylinder puts radius r0 at -h/2, r0 ends up at the from end. For SconceArm1, dir =
        /// (0,-0.035,0.052), length ≈ 0.0627 and midpoint (0,0.1375,0.054).
        /// </summary>
        static void PlaceCyl(Transform parent, string name, Material mat, Vector3 from, Vector3 to, float r0, float r1)
        {
            Vector3 mid = (from + to) * 0.5f;
            Vector3 dir = to - from;
            float len = dir.magnitude;
            GameObject c = Cylinder(name, r0, r1, len, 10, true);
            c.transform.SetParent(parent, false);
            c.transform.localPosition = mid;
            // With a near-zero length the division is skipped and the identity rotation is kept.
            if (len > 1e-05f)
                c.transform.localRotation = Quaternion.FromToRotation(Vector3.up, dir / len);
            c.GetComponent<Renderer>().sharedMaterial = mat;
        }

        /// <summary>
        /// The scan includes inactive children. Renderers named with "snow" or "pile" are switched
        /// off, and objects whose names start with "model" (any letter case) are collected in
        /// traversal order. Only the first model stays active.
        /// </summary>
        static void ComposeSkullCandle(GameObject go)
        {
            var models = new List<GameObject>();
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                string n = r.gameObject.name ?? "";
                if (n.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("pile", StringComparison.OrdinalIgnoreCase) >= 0)
                    r.enabled = false;
                else if (n.StartsWith("model", StringComparison.OrdinalIgnoreCase))
                    models.Add(r.gameObject);
            }
            for (int i = 1; i < models.Count; i++) models[i].SetActive(false);
            // The remaining model is turned 118 degrees about Y.
            if (models.Count > 0) models[0].transform.localRotation = Quaternion.Euler(0f, 118f, 0f);
            // 0.32 is used when there is no model, or when MagiaFit951.Measure returns false.
            // Otherwise the top of the measured bounds becomes the candle base.
            float top = 0.32f;
            Bounds b;
            if (models.Count > 0 && MagiaFit951.Measure(models[0].transform, go.transform, out b))
                top = b.max.y;
            // A short candle, 0.11 tall with four drips from seed 13, stands on top of the skull,
            // offset 0.02 in z.
            Transform candle = BuildCandle(go.transform, new Vector3(0f, top, 0.02f), 0.11f, 0.016f, 4, 13);
            MagiaWyglad954.FlameAtWicks(go, new[] { candle }, 0.5f);
        }

        // --- dywany ---
        static void ApplyCarpet(GameObject go)
        {
            // The same carpet texture goes into every material of every non-particle renderer.
            // _Color is reset to white so the texture is not tinted.
            Texture2D tex = CarpetTex();
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                Material[] mats = r.materials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null) continue;
                    if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
                    if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
                }
                r.materials = mats;
            }
        }

        /// <summary>
        /// Like ApplyCarpet, but with the circle texture. Materials whose shader supports emission
        /// also get an orange glow, with the _EMISSION keyword enabled first.
        /// </summary>
        static void ApplyCircle(GameObject go)
        {
            Texture2D tex = CircleTex();
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                Material[] mats = r.materials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null) continue;
                    if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
                    if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
                    if (MagiaShader949.HasEmission(m))
                    {
                        m.EnableKeyword("_EMISSION");
                        MagiaShader949.SetEmission(m, new Color(0.45f, 0.22f, 0.05f));
                    }
                }
                r.materials = mats;
            }
        }

        // --- latarnia lawowa ---
        static void PreferHighLod(GameObject go)
        {
            // The LOD groups are destroyed immediately. After that, every non-particle renderer is
            // enabled except those whose object is named exactly "low" in any letter case.
            // Renderers that were disabled before are switched on as well.
            foreach (LODGroup lod in go.GetComponentsInChildren<LODGroup>(true))
                UnityEngine.Object.DestroyImmediate(lod);
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                r.enabled = !string.Equals(r.gameObject.name ?? "", "low", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Materials are picked by material name, not renderer name. Any name containing "glass" is
        /// skipped before the "lavalantern" test, so a "lavalantern_glass" material keeps its look.
        /// A matching material gets dark colour, metallic 0.88, gloss 0.16 and black emission.
        /// </summary>
        static void DarkenLavaIron(GameObject go)
        {
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                Material[] mats = r.materials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null) continue;
                    string n = m.name ?? "";
                    if (n.IndexOf("glass", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (n.IndexOf("lavalantern", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(0.12f, 0.10f, 0.09f, 1f));
                    if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.88f);
                    if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.16f);
                    if (MagiaShader949.HasEmission(m)) MagiaShader949.SetEmission(m, Color.black);
                }
                r.materials = mats;
            }
        }

        /// <summary>
        /// Returns an empty "Candle" root placed at pos. The body is centred at h/2, so the
        /// candle's base sits exactly at pos. The wax uses the shared WoodMat material, and each
        /// wick gets a new material.
        /// </summary>
        static Transform BuildCandle(Transform parent, Vector3 pos, float h, float r, int drips, int seed)
        {
            GameObject candle = new GameObject("Candle");
            candle.transform.SetParent(parent, false);
            candle.transform.localPosition = pos;
            Material wax = WoodMat();
            GameObject body = Cylinder("Body", r, r * 0.95f, h, 14, true);
            body.transform.SetParent(candle.transform, false);
            body.transform.localPosition = new Vector3(0f, h * 0.5f, 0f);
            body.GetComponent<Renderer>().sharedMaterial = wax;
            // The wick centre is at h + 0.008 and its length is 0.018, so it spans from just below
            // the top (h - 0.001) to h + 0.017.
            GameObject wick = Cylinder("Wick", 0.0024f, 0.0024f, 0.018f, 6, true);
            wick.transform.SetParent(candle.transform, false);
            wick.transform.localPosition = new Vector3(0f, h + 0.008f, 0f);
            wick.GetComponent<Renderer>().sharedMaterial = NewMat(new Color(0.12f, 0.10f, 0.08f), 0f, 0.1f);
            // A System.Random seeded per call makes the drip angles, heights and lengths the same
            // on every build for a given seed.
            System.Random rnd = new System.Random(seed);
            for (int i = 0; i < drips; i++)
            {
                float a = (float)rnd.NextDouble() * Mathf.PI * 2f;
                // A drip's top lies between 50% and 90% of the height. With h = 0.3 and a draw of
                // 0.5, y = 0.3·(0.5+0.2) = 0.21.
                float y = h * (0.5f + 0.4f * (float)rnd.NextDouble());
                float len = 0.04f + 0.06f * (float)rnd.NextDouble();
                GameObject drip = Cylinder("Drip" + i, r * 0.28f, r * 0.12f, len, 8, true);
                drip.transform.SetParent(candle.transform, false);
                // The drip is centred at y - len/2, so it hangs down from y. It sits on the body
                // surface at radius r, with its wider end (0.28r) at the bottom.
                drip.transform.localPosition = new Vector3(Mathf.Cos(a) * r, y - len * 0.5f, Mathf.Sin(a) * r);
                drip.GetComponent<Renderer>().sharedMaterial = wax;
            }
            return candle.transform;
        }

        /// <summary>
        /// Every particle system and light under root, inactive ones included, gets localPosition
        /// set to worldHint converted into root's local space. Stopped systems are started. Lights
        /// become warm-coloured with intensity of at least 0.7.
        /// </summary>
        static void BorrowFlame(GameObject root, Vector3 worldHint)
        {
            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps == null) continue;
                ps.transform.localPosition = root.transform.InverseTransformPoint(worldHint);
                if (!ps.isPlaying) ps.Play();
            }
            foreach (Light l in root.GetComponentsInChildren<Light>(true))
            {
                if (l == null) continue;
                l.color = new Color(1f, 0.72f, 0.35f);
                l.intensity = Mathf.Max(l.intensity, 0.7f);
                l.transform.localPosition = root.transform.InverseTransformPoint(worldHint);
            }
        }

        /// <summary>
        /// Disables every non-particle renderer, including those on inactive children. Composers
        /// call it before adding their own parts, so new parts stay enabled.
        /// </summary>
        static void HideMeshRenderers(GameObject go)
        {
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                if (r != null && !(r is ParticleSystemRenderer)) r.enabled = false;
        }

        /// <summary>
        /// Each name is tested against every part, in any letter case. A single match is enough to
        /// disable the renderer.
        /// </summary>
        static void HideNamed(GameObject go, params string[] parts)
        {
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                string n = r.gameObject.name ?? "";
                for (int i = 0; i < parts.Length; i++)
                    if (n.IndexOf(parts[i], StringComparison.OrdinalIgnoreCase) >= 0) r.enabled = false;
            }
        }

        // --- proceduralny mesh ---
        static GameObject Cylinder(string name, float r0, float r1, float h, int sides, bool caps)
        {
            // Each call makes a new mesh and a new white material. Most callers then replace
            // sharedMaterial.
            GameObject go = new GameObject(name);
            MeshFilter mf = go.AddComponent<MeshFilter>();
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mf.sharedMesh = MakeCylinder(r0, r1, h, sides, caps);
            mr.sharedMaterial = NewMat(Color.white, 0f, 0.3f);
            return go;
        }

        /// <summary>
        /// Each side adds two vertices: bottom at radius r0, y = -h/2, and top at radius r1, y =
        /// +h/2. Side normals are horizontal even when the cylinder tapers. Without caps there are
        /// 2·sides vertices; with caps two centre vertices are added.
        /// </summary>
        static Mesh MakeCylinder(float r0, float r1, float h, int sides, bool caps)
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var u = new List<Vector2>();
            var t = new List<int>();
            float y0 = -h * 0.5f, y1 = h * 0.5f;
            for (int i = 0; i < sides; i++)
            {
                float a = i * Mathf.PI * 2f / sides;
                Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                v.Add(dir * r0 + new Vector3(0f, y0, 0f));
                v.Add(dir * r1 + new Vector3(0f, y1, 0f));
                n.Add(dir); n.Add(dir);
                u.Add(new Vector2((float)i / sides, 0f));
                u.Add(new Vector2((float)i / sides, 1f));
            }
            // c0 and c1 stay 0 without caps, and they are only used when caps is true.
            int c0 = 0, c1 = 0;
            if (caps)
            {
                c0 = v.Count; v.Add(new Vector3(0f, y0, 0f)); n.Add(Vector3.down); u.Add(new Vector2(0.5f, 0.5f));
                c1 = v.Count; v.Add(new Vector3(0f, y1, 0f)); n.Add(Vector3.up);   u.Add(new Vector2(0.5f, 0.5f));
            }
            for (int i = 0; i < sides; i++)
            {
                int a0 = i * 2, a1 = i * 2 + 1;
                // The modulo closes the ring. With sides = 4 and i = 3, b0 = 0 and b1 = 1, so the
                // last quad joins back to the first vertex pair.
                int b0 = ((i + 1) % sides) * 2, b1 = ((i + 1) % sides) * 2 + 1;
                // Each side quad is two triangles wound a0-b1-b0 and a0-a1-b1. The cap fans reuse
                // the side ring vertices and their horizontal normals.
                t.Add(a0); t.Add(b1); t.Add(b0);
                t.Add(a0); t.Add(a1); t.Add(b1);
                if (caps)
                {
                    t.Add(c0); t.Add(a0); t.Add(b0);
                    t.Add(c1); t.Add(b1); t.Add(a1);
                }
            }
            Mesh m = new Mesh { name = "cyl944" };
            // The mesh uses the default 16-bit index format. The small side counts passed in stay
            // far below that limit.
            m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, u); m.SetTriangles(t, 0);
            m.RecalculateBounds();
            return m;
        }

        // --- tekstury proceduralne: kilim, krąg runiczny, pas run ---
        static Texture2D CarpetTex() { if (s_carpet == null) s_carpet = PaintCarpet(); return s_carpet; }
        /// <summary>
        /// Painted on first request and then reused. Tex.Apply keeps the texture readable, so the
        /// CPU copy stays in memory.
        /// </summary>
        static Texture2D CircleTex() { if (s_circle == null) s_circle = PaintCircle(); return s_circle; }
        static Texture2D RuneBandTex() { if (s_band == null) s_band = PaintBand(); return s_band; }

        /// <summary>
        /// Short helper that builds a Vector2, used in the Runes table.
        /// </summary>
        static Vector2 v(float x, float y) { return new Vector2(x, y); }

        // rysuje runę z tablicy kresek, dopasowaną do prostokąta
        static void DrawRune(Color[] px, int w, int h, int x0, int y0, int bw, int bh, int idx, Color col)
        {
            // The index is wrapped by the table length, so any non-negative index picks a glyph.
            // Each stroke is a flat x,y,x,y array, and an odd trailing value is ignored by both
            // loops.
            float[][] strokes = MagiaRuneGlyphTable.Strokes[idx % MagiaRuneGlyphTable.Strokes.Length];
            // The bounding box starts at ±9. This assumes glyph coordinates lie well inside that
            // range.
            float minX = 9f, minY = 9f, maxX = -9f, maxY = -9f;
            foreach (float[] lst in strokes)
                for (int i = 0; i + 1 < lst.Length; i += 2)
                {
                    minX = Mathf.Min(minX, lst[i]); maxX = Mathf.Max(maxX, lst[i]);
                    minY = Mathf.Min(minY, lst[i + 1]); maxY = Mathf.Max(maxY, lst[i + 1]);
                }
            // The size is clamped to 0.0001 so a glyph that is a single point or a straight line
            // does not divide by zero.
            float rw = Mathf.Max(maxX - minX, 0.0001f), rh = Mathf.Max(maxY - minY, 0.0001f);
            // Fits the glyph into 82% of the box and keeps its aspect ratio. For a 28×28 box and a
            // glyph spanning 0..1 on both axes, scale = 22.96 and the glyph is centred with ox =
            // oy ≈ 2.52.
            float scale = Mathf.Min(bw * 0.82f / rw, bh * 0.82f / rh);
            float ox = (bw - rw * scale) * 0.5f, oy = (bh - rh * scale) * 0.5f;
            // thick is a half-width: 28/18 = 1 is raised to 2, so Line stamps 5×5 squares.
            int thick = Mathf.Max(2, Mathf.Min(bw, bh) / 18);
            foreach (float[] lst in strokes)
                for (int i = 0; i + 3 < lst.Length; i += 2)
                {
                    int ax = x0 + (int)(ox + (lst[i] - minX) * scale);
                    // y is measured down from the glyph's top (maxY), so larger glyph y gives a
                    // smaller pixel row.
                    int ay = y0 + (int)(oy + (maxY - lst[i + 1]) * scale);
                    int bx2 = x0 + (int)(ox + (lst[i + 2] - minX) * scale);
                    int by2 = y0 + (int)(oy + (maxY - lst[i + 3]) * scale);
                    Line(px, w, h, ax, ay, bx2, by2, col, thick);
                }
        }

        static void Line(Color[] px, int w, int h, int x0, int y0, int x1, int y1, Color col, int thick)
        {
            // Integer Bresenham stepping, where both endpoints are drawn. From (0,0) to (3,1) the
            // steps visit (0,0), (1,0), (2,1), (3,1).
            int dx = Mathf.Abs(x1 - x0), dy = Mathf.Abs(y1 - y0);
            int sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1;
            int err = dx - dy;
            int cx = x0, cy = y0;
            while (true)
            {
                // Stamps a square of side 2·thick+1 at each step. Pixels outside the texture are
                // skipped, so lines may run off the edge.
                for (int oy = -thick; oy <= thick; oy++)
                    for (int ox = -thick; ox <= thick; ox++)
                    {
                        int px2 = cx + ox, py2 = cy + oy;
                        if (px2 < 0 || py2 < 0 || px2 >= w || py2 >= h) continue;
                        px[py2 * w + px2] = col;
                    }
                // The loop ends only when the exact end pixel is reached.
                if (cx == x1 && cy == y1) break;
                int e2 = 2 * err;
                if (e2 > -dy) { err -= dy; cx += sx; }
                if (e2 < dx) { err += dx; cy += sy; }
            }
        }

        /// <summary>
        /// Fills the half-open rectangle [x0,x1)×[y0,y1), clamped to the texture.
        /// </summary>
        static void Fill(Color[] px, int w, int h, int x0, int y0, int x1, int y1, Color col)
        {
            for (int y = Mathf.Max(0, y0); y < Mathf.Min(h, y1); y++)
                for (int x = Mathf.Max(0, x0); x < Mathf.Min(w, x1); x++) px[y * w + x] = col;
        }

        static Texture2D PaintCarpet()
        {
            const int S = 256;
            Color[] px = new Color[S * S];
            Color dark = new Color(0.10f, 0.12f, 0.26f), purple = new Color(0.32f, 0.07f, 0.10f),
                  gold = new Color(0.82f, 0.66f, 0.28f);
            for (int i = 0; i < px.Length; i++) px[i] = dark;
            // A 14-pixel purple border on all four sides. The rune rows start 26 pixels in, inside
            // the border.
            int pad = 14, inner = 26;
            Fill(px, S, S, 0, 0, S, pad, purple);          // pas górny
            Fill(px, S, S, 0, S - pad, S, S, purple);      // pas dolny
            Fill(px, S, S, 0, 0, pad, S, purple);          // pas lewy
            Fill(px, S, S, S - pad, 0, S, S, purple);      // pas prawy
            // 6 run w rzędzie górnym i dolnym
            for (int i = 0; i < 6; i++)
            {
                // Integer division spreads six 28-pixel runes over 26..230. i·176/5 gives 0, 35,
                // 70, 105, 140 and 176, so the left edges are at 26, 61, 96, 131, 166 and 202.
                int cx = inner + i * (S - 2 * inner - 28) / 5;
                DrawRune(px, S, S, cx, inner, 28, 28, i, gold);
                // One row sits at y 26 and the other at 256-26-28 = 202. The second row uses glyph
                // indices 3 to 8, so the two rows differ.
                DrawRune(px, S, S, cx, S - inner - 28, 28, 28, i + 3, gold);
            }
            // A 56×56 glyph 5 at (100,100), centred on the texture.
            DrawRune(px, S, S, S / 2 - 28, S / 2 - 28, 56, 56, 5, gold);  // runa na środku
            Texture2D tex = new Texture2D(S, S, TextureFormat.RGBA32, false);
            // Apply(false, false) builds no mipmaps and keeps the pixels readable. Clamp wrap
            // stops the border bleeding across the edges.
            tex.SetPixels(px); tex.Apply(false, false);
            tex.name = "dywan_runiczny944"; tex.wrapMode = TextureWrapMode.Clamp;
            return tex;
        }

        static Texture2D PaintCircle()
        {
            const int S = 256;
            Color[] px = new Color[S * S];
            Color black = new Color(0.16f, 0.13f, 0.10f, 1f), gold = new Color(0.85f, 0.45f, 0.18f, 1f);
            // The centre is 127.5 and the radius is 0.48·256 = 122.88. d is the distance from the
            // centre divided by that radius.
            float cx = (S - 1) * 0.5f, cy = (S - 1) * 0.5f, rad = S * 0.48f;
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    float d = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) / rad;
                    // Pixels outside the disc are fully transparent. A ring between 0.62 and 0.88
                    // of the radius is a 45% blend toward gold, and the rest of the disc is dark.
                    if (d > 1f) px[y * S + x] = new Color(0f, 0f, 0f, 0f);
                    else if (d > 0.62f && d < 0.88f) px[y * S + x] = Color.Lerp(black, gold, 0.45f);
                    else px[y * S + x] = black;
                }
            for (int i = 0; i < 12; i++)
            {
                // Twelve runes sit every 30 degrees on a circle of 0.75·radius ≈ 92.2 pixels,
                // starting at angle -90 degrees. For i = 0 the centre is (127.5, 35.3) and the
                // 24-pixel box starts at (115, 23).
                float a = -Mathf.PI * 0.5f + i * Mathf.PI * 2f / 12f;
                int px0 = (int)(cx + Mathf.Cos(a) * rad * 0.75f) - 12;
                int py0 = (int)(cy + Mathf.Sin(a) * rad * 0.75f) - 12;
                DrawRune(px, S, S, px0, py0, 24, 24, i, gold);
            }
            Texture2D tex = new Texture2D(S, S, TextureFormat.RGBA32, false);
            tex.SetPixels(px); tex.Apply(false, false);
            tex.name = "krag_run944"; tex.wrapMode = TextureWrapMode.Clamp;
            return tex;
        }

        static Texture2D PaintBand()
        {
            // A 256×48 strip. Eight 26×36 runes start at x = 8 + 30·i, so the last covers
            // 218..244.
            const int W = 256, H = 48;
            Color[] px = new Color[W * H];
            Color n = new Color(0.08f, 0.07f, 0.06f), g = new Color(0.80f, 0.62f, 0.28f);
            for (int i = 0; i < px.Length; i++) px[i] = n;
            for (int i = 0; i < 8; i++) DrawRune(px, W, H, 8 + i * 30, 6, 26, 36, i, g);
            Texture2D tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            tex.SetPixels(px); tex.Apply(false, false);
            // Repeat wrap suits the band, because its u coordinate runs around the cauldron.
            tex.name = "pas_run944"; tex.wrapMode = TextureWrapMode.Repeat;
            return tex;
        }

        // --- zdejmowanie rozgrywki z klonów prefabów ---
        internal static void StripNetDeps(GameObject go)
        {
            // Behaviours are matched by the exact short type name, with no namespace. Each name
            // triggers a new scan of all behaviours under go, inactive ones included, and matches
            // are destroyed immediately, so later scans do not see them.
            if (go == null) return;
            foreach (string name in s_netDeps)
                foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                    if (mb != null && mb.GetType().Name == name) UnityEngine.Object.DestroyImmediate(mb);
        }

        static void StripGameplay(GameObject go)
        {
            // After the named behaviours, every Piece, WearNTear and ZNetView in the hierarchy is
            // destroyed immediately, in that order.
            StripNetDeps(go);
            foreach (Piece p in go.GetComponentsInChildren<Piece>(true)) UnityEngine.Object.DestroyImmediate(p);
            foreach (WearNTear w in go.GetComponentsInChildren<WearNTear>(true)) UnityEngine.Object.DestroyImmediate(w);
            foreach (ZNetView zv in go.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.DestroyImmediate(zv);
        }

        /// <summary>
        /// Returns the first name that PrefabManager resolves to a prefab, or null when none does
        /// or the manager instance is missing.
        /// </summary>
        static string FirstExisting(params string[] names)
        {
            if (PrefabManager.Instance == null) return null;
            for (int i = 0; i < names.Length; i++)
                if (PrefabManager.Instance.GetPrefab(names[i]) != null) return names[i];
            return null;
        }

        /// <summary>
        /// A colour alpha below 0.99 selects the glass variant. Each call returns a new material,
        /// and metallic and gloss are set only where the shader has those properties.
        /// </summary>
        static Material NewMat(Color col, float metal, float gloss)
        {
            Material m = col.a < 0.99f ? MagiaShader949.NewGlassLit(col, "MagiaDekorLook944")
                                       : MagiaShader949.NewLit(col, "MagiaDekorLook944");
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gloss);
            return m;
        }

        static GameObject Box(string name, Vector3 size, Material mat)
        {
            // A unit cube scaled to size. Its collider is destroyed immediately. A null material
            // leaves the primitive's default material in place.
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            g.name = name;
            UnityEngine.Object.DestroyImmediate(g.GetComponent<Collider>());
            g.transform.localScale = size;
            if (mat != null) g.GetComponent<Renderer>().sharedMaterial = mat;
            return g;
        }

        // --- pulpit z grimuarem ---
        static void ComposeGrimoire(GameObject go)
        {
            // The original renderers are hidden first. Every part built afterwards goes under
            // GrimoireVis, which is scaled by 3.3, so all sizes below are in unscaled units; a
            // 0.34 desk board ends up 1.122 wide in the piece's space.
            HideMeshRenderers(go);
            Material wood = WoodMat();
            Material iron = NewMat(new Color(0.07f, 0.06f, 0.05f), 0.88f, 0.28f);
            Material leather = LeatherMat();
            Material gold = NewMat(new Color(0.55f, 0.38f, 0.12f), 0.92f, 0.62f);
            Texture2D page = PageTex();
            GameObject vis = new GameObject("GrimoireVis");
            vis.transform.SetParent(go.transform, false);
            vis.transform.localPosition = Vector3.zero;
            // The same 3.3 factor reappears in the collider centre and size at the end of the
            // method, so the two must change together.
            vis.transform.localScale = Vector3.one * 3.3f;

            // A three-tier base of shrinking boxes, each resting on the one below: tops at 0.02,
            // 0.03 and 0.039.
            GameObject base0 = WoodBox("Base0", new Vector3(0.16f, 0.02f, 0.115f), wood);
            base0.transform.SetParent(vis.transform, false);
            base0.transform.localPosition = new Vector3(0f, 0.01f, 0f);
            GameObject base1 = WoodBox("Base1", new Vector3(0.145f, 0.012f, 0.1f), wood);
            base1.transform.SetParent(vis.transform, false);
            base1.transform.localPosition = new Vector3(0f, 0.024f, 0f);
            GameObject base2 = WoodBox("Base2", new Vector3(0.13f, 0.01f, 0.09f), wood);
            base2.transform.SetParent(vis.transform, false);
            base2.transform.localPosition = new Vector3(0f, 0.034f, 0f);
            // Four iron fittings at the base corners, at x ±0.074 and z ±0.052.
            foreach (float sx in new[] { -1f, 1f })
                foreach (float sz in new[] { -1f, 1f })
                {
                    GameObject fit = Box("BaseFit", new Vector3(0.018f, 0.016f, 0.018f), iron);
                    fit.transform.SetParent(vis.transform, false);
                    fit.transform.localPosition = new Vector3(sx * 0.074f, 0.012f, sz * 0.052f);
                }
            GameObject col = Cylinder("Col", 0.028f, 0.022f, 0.056f, 8, true);
            col.transform.SetParent(vis.transform, false);
            col.transform.localPosition = new Vector3(0f, 0.067f, 0f);
            col.GetComponent<Renderer>().sharedMaterial = wood;
            GameObject ring = Cylinder("Ring", 0.032f, 0.032f, 0.012f, 10, true);
            ring.transform.SetParent(vis.transform, false);
            ring.transform.localPosition = new Vector3(0f, 0.074f, 0f);
            ring.GetComponent<Renderer>().sharedMaterial = iron;
            GameObject capital = WoodBox("Capital", new Vector3(0.07f, 0.012f, 0.055f), wood);
            capital.transform.SetParent(vis.transform, false);
            capital.transform.localPosition = new Vector3(0f, 0.1f, 0f);

            // The desk and everything on it tilt 24 degrees about X. The candle stand undoes this
            // with -tilt, so the candle stays upright relative to GrimoireVis.
            const float tilt = 24f;
            GameObject desk = new GameObject("Desk");
            desk.transform.SetParent(vis.transform, false);
            desk.transform.localPosition = new Vector3(0f, 0.112f, 0f);
            desk.transform.localRotation = Quaternion.Euler(tilt, 0f, 0f);
            GameObject board = WoodBox("DeskBoard", new Vector3(0.34f, 0.016f, 0.22f), wood);
            board.transform.SetParent(desk.transform, false);
            board.transform.localPosition = new Vector3(0f, -0.008f, 0f);
            // The underside uses its own dark, nearly matte material.
            GameObject under = Box("DeskUnder", new Vector3(0.35f, 0.012f, 0.23f), NewMat(new Color(0.12f, 0.07f, 0.045f), 0.04f, 0.1f));
            under.transform.SetParent(desk.transform, false);
            under.transform.localPosition = new Vector3(0f, -0.022f, 0f);
            GameObject lip = WoodBox("Lip", new Vector3(0.34f, 0.014f, 0.016f), wood);
            lip.transform.SetParent(desk.transform, false);
            lip.transform.localPosition = new Vector3(0f, 0.007f, 0.106f);
            foreach (float sx in new[] { -1f, 1f })
            {
                GameObject apron = WoodBox("Apron", new Vector3(0.01f, 0.028f, 0.18f), wood);
                apron.transform.SetParent(desk.transform, false);
                apron.transform.localPosition = new Vector3(sx * 0.165f, -0.02f, 0f);
            }
            GameObject groove = WoodBox("Groove", new Vector3(0.024f, 0.008f, 0.16f), wood);
            groove.transform.SetParent(desk.transform, false);
            groove.transform.localPosition = new Vector3(0f, -0.002f, 0f);
            foreach (float sx in new[] { -1f, 1f })
                foreach (float sz in new[] { -1f, 1f })
                {
                    GameObject fit = Box("DeskFit", new Vector3(0.018f, 0.005f, 0.018f), iron);
                    fit.transform.SetParent(desk.transform, false);
                    fit.transform.localPosition = new Vector3(sx * 0.16f, 0.001f, sz * 0.1f);
                }

            GameObject book = new GameObject("Book");
            book.transform.SetParent(desk.transform, false);
            book.transform.localPosition = Vector3.zero;
            // The page block uses the shared wood material, so its colour follows whatever WoodMat
            // resolved to.
            Material pageMat = WoodMat();
            AddPageHalf(book.transform, -1f, leather, pageMat, page, gold);
            AddPageHalf(book.transform, 1f, leather, pageMat, page, gold);
            // The spine runs along Z from -0.084 to 0.084 at height 0.026. Its mesh is built in
            // book-local coordinates and parented without moving, so the vertex positions remain
            // the placement.
            HalfCyl("Spine", new Vector3(0f, 0.026f, -0.084f), new Vector3(0f, 0.026f, 0.084f), 0.026f, 14, leather)
                .transform.SetParent(book.transform, false);
            Material ribbonMat = NewMat(new Color(0.42f, 0.08f, 0.10f), 0.05f, 0.35f);
            GameObject ribbon0 = Box("Ribbon0", new Vector3(0.008f, 0.0015f, 0.07f), ribbonMat);
            ribbon0.transform.SetParent(book.transform, false);
            ribbon0.transform.localPosition = new Vector3(0.006f, 0.028f, 0.05f);
            // The second ribbon hangs from the desk itself at z 0.118, just past the lip at 0.106,
            // and is tilted a few degrees.
            GameObject ribbon1 = Box("Ribbon1", new Vector3(0.007f, 0.022f, 0.0015f), ribbonMat);
            ribbon1.transform.SetParent(desk.transform, false);
            ribbon1.transform.localPosition = new Vector3(0.006f, 0.002f, 0.118f);
            ribbon1.transform.localRotation = Quaternion.Euler(-8f, 0f, 4f);

            // A ledge and a bracket on the right side toward the back (x ≈ 0.16, z -0.078) carry
            // the candle stand.
            GameObject ear = WoodBox("CndlEar", new Vector3(0.07f, 0.016f, 0.08f), wood);
            ear.transform.SetParent(desk.transform, false);
            ear.transform.localPosition = new Vector3(0.16f, -0.008f, -0.078f);
            GameObject corbel = WoodBox("CndlCorbel", new Vector3(0.05f, 0.014f, 0.055f), wood);
            corbel.transform.SetParent(desk.transform, false);
            corbel.transform.localPosition = new Vector3(0.158f, -0.022f, -0.078f);
            GameObject stand = new GameObject("CandleStand");
            stand.transform.SetParent(desk.transform, false);
            stand.transform.localPosition = new Vector3(0.15f, 0f, -0.078f);
            stand.transform.localRotation = Quaternion.Euler(-tilt, 0f, 0f);
            GameObject boss = Cylinder("CndlBoss", 0.022f, 0.016f, 0.01f, 12, true);
            boss.transform.SetParent(stand.transform, false);
            boss.transform.localPosition = new Vector3(0f, 0.005f, 0f);
            boss.GetComponent<Renderer>().sharedMaterial = wood;
            GameObject standRing = Cylinder("CndlRing", 0.018f, 0.018f, 0.004f, 12, true);
            standRing.transform.SetParent(stand.transform, false);
            standRing.transform.localPosition = new Vector3(0f, 0.01f, 0f);
            standRing.GetComponent<Renderer>().sharedMaterial = wood;
            Material brass = NewMat(new Color(0.62f, 0.46f, 0.22f), 0.85f, 0.48f);
            GameObject saucer = Cylinder("Saucer", 0.03f, 0.03f, 0.003f, 18, true);
            saucer.transform.SetParent(stand.transform, false);
            saucer.transform.localPosition = new Vector3(0f, 0.012f, 0f);
            saucer.GetComponent<Renderer>().sharedMaterial = brass;
            GameObject saucerRim = Cylinder("SaucerRim", 0.03f, 0.024f, 0.008f, 18, true);
            saucerRim.transform.SetParent(stand.transform, false);
            saucerRim.transform.localPosition = new Vector3(0f, 0.016f, 0f);
            saucerRim.GetComponent<Renderer>().sharedMaterial = brass;
            // A tiny candle, 0.034 tall with radius 0.007 and no drips, sits on the brass saucer.
            Transform candle = BuildCandle(stand.transform, new Vector3(0f, 0.023f, 0f), 0.034f, 0.007f, 0, 21);
            MagiaWyglad954.FlameAtWicks(go, new[] { candle }, 0.45f);

            // A weak warm point light sits above the book inside the scaled GrimoireVis, with
            // intensity 0.22 and range 3.96.
            GameObject lightGo = new GameObject("GrimoireLight");
            lightGo.transform.SetParent(vis.transform, false);
            lightGo.transform.localPosition = new Vector3(0.1f, 0.18f, -0.04f);
            Light light = lightGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.78f, 0.4f);
            light.intensity = 0.22f;
            light.range = 3.96f;
            AddMotes(vis.transform, new Vector3(0f, 0.16f, 0f));

            // Only colliders on the root object are disabled, not those on children. Then a single
            // BoxCollider is reused or added and sized to the scaled model: centre y 0.396, size
            // (1.254, 0.924, 0.99).
            foreach (Collider c in go.GetComponents<Collider>())
                if (c != null) c.enabled = false;
            BoxCollider box = go.GetComponent<BoxCollider>();
            if (box == null) box = go.AddComponent<BoxCollider>();
            box.enabled = true;
            box.center = new Vector3(0f, 0.12f, 0f) * 3.3f;
            box.size = new Vector3(0.38f, 0.28f, 0.3f) * 3.3f;
            // The guard adds MagiaGrimoire944 at most once, even when Apply runs again on the same
            // object.
            if (go.GetComponent<MagiaGrimoire944>() == null) go.AddComponent<MagiaGrimoire944>();
        }

        /// <summary>
        /// Gives wooden parts their own name; it is a Box with the wood material.
        /// </summary>
        static GameObject WoodBox(string name, Vector3 size, Material wood) => Box(name, size, wood);

        // materiał drewna z prefabów gry — gdy brak szablonu, syntetyk z teksturą proceduralną
        static Material WoodMat()
        {
            // The first result is cached permanently, including the fallback. If PrefabManager is
            // absent on the first call, the synthetic material stays in use even after prefabs
            // become available.
            if (s_woodMat != null) return s_woodMat;
            Material src = null;
            if (PrefabManager.Instance != null)
                foreach (string pn in new[] { "wood_wall", "woodwall", "wood_floor_1x1", "wood_floor",
                                              "piece_woodwall", "wood_pole", "sign" })
                {
                    GameObject pre = PrefabManager.Instance.GetPrefab(pn);
                    if (pre == null) continue;
                    foreach (Renderer r in pre.GetComponentsInChildren<Renderer>(true))
                    {
                        // Only each renderer's first sharedMaterial is checked. The first name
                        // containing wood, plank or runed_furniture ends both loops.
                        if (r == null || r.sharedMaterial == null) continue;
                        Material m = r.sharedMaterial;
                        string nm = m.name ?? "";
                        if (nm.IndexOf("wood", StringComparison.OrdinalIgnoreCase) >= 0
                            || nm.IndexOf("plank", StringComparison.OrdinalIgnoreCase) >= 0
                            || nm.IndexOf("runed_furniture", StringComparison.OrdinalIgnoreCase) >= 0)
                        { src = m; break; }
                    }
                    if (src != null) break;
                }
            if (src != null)
            {
                // Copying the found material keeps the tint from changing the game's own material.
                s_woodMat = new Material(src);
                if (s_woodMat.HasProperty("_Color")) s_woodMat.SetColor("_Color", new Color(0.62f, 0.52f, 0.40f, 1f));
                return s_woodMat;
            }
            // Fallback: an untinted synthetic material carrying the painted wood texture, where
            // the shader has _MainTex.
            s_woodMat = NewMat(Color.white, 0.04f, 0.22f);
            Texture2D wt = PaintPulpitWood();
            if (s_woodMat.HasProperty("_MainTex")) s_woodMat.SetTexture("_MainTex", wt);
            return s_woodMat;
        }

        static Material LeatherMat()
        {
            // Same pattern as WoodMat, searching hide and armour prefabs for leather, hide or pelt
            // material names. The copy is tinted reddish brown, and the fallback is a plain dark
            // red material.
            if (s_leatherMat != null) return s_leatherMat;
            Material src = null;
            if (PrefabManager.Instance != null)
                foreach (string pn in new[] { "ArmorLeatherChest", "CapeDeerHide", "DeerHide",
                                              "LeatherScraps", "WolfPelt", "TrollHide" })
                {
                    GameObject pre = PrefabManager.Instance.GetPrefab(pn);
                    if (pre == null) continue;
                    foreach (Renderer r in pre.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r == null || r.sharedMaterial == null) continue;
                        string nm = r.sharedMaterial.name ?? "";
                        if (nm.IndexOf("leather", StringComparison.OrdinalIgnoreCase) >= 0
                            || nm.IndexOf("hide", StringComparison.OrdinalIgnoreCase) >= 0
                            || nm.IndexOf("pelt", StringComparison.OrdinalIgnoreCase) >= 0)
                        { src = r.sharedMaterial; break; }
                    }
                    if (src != null) break;
                }
            if (src != null)
            {
                s_leatherMat = new Material(src);
                if (s_leatherMat.HasProperty("_Color")) s_leatherMat.SetColor("_Color", new Color(0.38f, 0.12f, 0.10f, 1f));
                return s_leatherMat;
            }
            s_leatherMat = NewMat(new Color(0.22f, 0.07f, 0.06f), 0.05f, 0.32f);
            return s_leatherMat;
        }

        // słoje drewna z rytymi runami — gdy brak szablonu z gry
        static Texture2D PaintPulpitWood()
        {
            const int S = 128;
            Color[] px = new Color[S * S];
            Color dark = new Color(0.18f, 0.11f, 0.07f), light = new Color(0.28f, 0.18f, 0.10f),
                  rune = new Color(0.12f, 0.08f, 0.05f);
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    // The grain value is 0.5 ± 0.175 ± 0.15, so it stays within 0.175..0.825 and
                    // the clamp does not bite. At x = y = 0 it is exactly 0.5.
                    float t = 0.5f + 0.5f * Mathf.Sin((x * 0.7f + y * 0.08f) * 0.4f) * 0.35f
                              + 0.15f * Mathf.Sin(x * 0.21f + y * 0.03f);
                    px[y * S + x] = Color.Lerp(dark, light, Mathf.Clamp01(t));
                }
            // Six faint runes in two columns (x 20 or 60) step down by 20 pixels. The last box
            // starts at y 108 and is 22 tall, so its top is clipped at 128 by Line's bounds check.
            for (int i = 0; i < 6; i++)
                DrawRune(px, S, S, 20 + (i % 2) * 40, 8 + i * 20, 18, 22, i, rune);
            Texture2D tex = new Texture2D(S, S, TextureFormat.RGBA32, false);
            tex.SetPixels(px); tex.Apply(false, false);
            tex.name = "pulpit_drewno944"; tex.wrapMode = TextureWrapMode.Repeat;
            return tex;
        }

        // złote okucie narożnika okładki
        static void CornerFit(Transform half, float sx, float sz, float coverH, Material gold)
        {
            // The corner point is the outer corner of a cover spanning x 0.01..0.126 and z ±0.088
            // on a half. For sign = +1 and sz = -1 it is (0.126, -0.088), and GoldTopZ lands at
            // (0.112, 0.0168, -0.0859).
            float cx = sx * 0.126f;
            float cz = sz * 0.088f;
            // The strips are 0.0016 thick and are offset by half that, 0.0008, so they sit flush
            // on the cover faces. Two lie on top, two on the outer sides and two underneath, each
            // 0.028 long (0.0224 underneath) running inward from the corner.
            GameObject f1 = Box("GoldTopZ", new Vector3(0.028f, 0.0016f, 0.0042f), gold);
            f1.transform.SetParent(half, false);
            f1.transform.localPosition = new Vector3(cx - sx * 0.014f, coverH + 0.0008f, cz - sz * 0.0021f);
            GameObject f2 = Box("GoldTopX", new Vector3(0.0042f, 0.0016f, 0.028f), gold);
            f2.transform.SetParent(half, false);
            f2.transform.localPosition = new Vector3(cx - sx * 0.0021f, coverH + 0.0008f, cz - sz * 0.014f);
            GameObject f3 = Box("GoldX", new Vector3(0.0016f, coverH + 0.0016f, 0.028f), gold);
            f3.transform.SetParent(half, false);
            f3.transform.localPosition = new Vector3(cx + sx * 0.0008f, coverH * 0.5f + 0.0008f, cz - sz * 0.014f);
            GameObject f4 = Box("GoldZ", new Vector3(0.028f, coverH + 0.0016f, 0.0016f), gold);
            f4.transform.SetParent(half, false);
            f4.transform.localPosition = new Vector3(cx - sx * 0.014f, coverH * 0.5f + 0.0008f, cz + sz * 0.0008f);
            GameObject f5 = Box("GoldUnderX", new Vector3(0.0042f, 0.0016f, 0.0224f), gold);
            f5.transform.SetParent(half, false);
            f5.transform.localPosition = new Vector3(cx - sx * 0.0021f, -0.0008f, cz - sz * 0.0112f);
            GameObject f6 = Box("GoldUnderZ", new Vector3(0.0224f, 0.0016f, 0.0042f), gold);
            f6.transform.SetParent(half, false);
            f6.transform.localPosition = new Vector3(cx - sx * 0.0112f, -0.0008f, cz - sz * 0.0021f);
        }

        // sign: -1 = lewa połowa księgi, +1 = prawa
        static void AddPageHalf(Transform book, float sign, Material leather, Material pageCol, Texture2D tex, Material gold)
        {
            GameObject half = new GameObject(sign < 0f ? "Left" : "Right");
            half.transform.SetParent(book, false);
            // The cover is 0.016 thick and rests on the half's origin, so its top is at 0.016, the
            // coverH passed to CornerFit.
            var skora = Box("Cover", new Vector3(0.116f, 0.016f, 0.176f), leather);
            skora.transform.SetParent(half.transform, false);
            skora.transform.localPosition = new Vector3(sign * 0.068f, 0.008f, 0f);
            CornerFit(half.transform, sign, -1f, 0.016f, gold);
            CornerFit(half.transform, sign, 1f, 0.016f, gold);
            // The page block and edge strips measure up from 0.0118, below the cover top at 0.016.
            // The block spans 0.0118..0.0498.
            const float coverH = 0.0118f;
            GameObject torba = Box("PageTh", new Vector3(0.096f, 0.038f, 0.15f), pageCol);
            torba.transform.SetParent(half.transform, false);
            torba.transform.localPosition = new Vector3(sign * 0.054f, coverH + 0.019f, 0f);
            // Fixed seeds, 4 for the left half and 11 for the right, make the jitter repeatable
            // yet different per half.
            int seed = sign < 0f ? 4 : 11;
            // krawędzie kart w kilku odcieniach
            Color[] edgeCols = {
                new Color(0.62f, 0.50f, 0.33f), new Color(0.54f, 0.43f, 0.28f), new Color(0.58f, 0.47f, 0.31f),
                new Color(0.50f, 0.39f, 0.25f), new Color(0.60f, 0.48f, 0.32f), new Color(0.52f, 0.41f, 0.26f),
                new Color(0.57f, 0.46f, 0.30f), new Color(0.48f, 0.37f, 0.24f), new Color(0.63f, 0.51f, 0.34f),
                new Color(0.55f, 0.44f, 0.29f), new Color(0.59f, 0.47f, 0.31f), new Color(0.51f, 0.40f, 0.26f),
                new Color(0.61f, 0.49f, 0.32f), new Color(0.53f, 0.42f, 0.27f) };
            // Fourteen layers of edge strips, each with its own new material. The modulo keeps the
            // colour lookup in range if EdgeN ever exceeds the palette.
            const int EdgeN = 14;
            for (int i = 0; i < EdgeN; i++)
            {
                float t = (i + 0.5f) / EdgeN;
                // The layers are spaced evenly over 0.036, with ±0.0005 jitter from Hash01. For i
                // = 0, t = 1/28 and y ≈ 0.0118 + 0.001 + 0.0013 = 0.0141.
                float y = coverH + 0.0010f + t * 0.036f + (Hash01(seed + i * 3) - 0.5f) * 0.0010f;
                Material em = NewMat(edgeCols[i % edgeCols.Length], 0f, 0.16f);
                // The side strip sits near x = sign·0.104. Its outward offset and length vary
                // slightly per layer.
                float fx = sign * (0.104f + (Hash01(seed + i * 3 + 1) - 0.4f) * 0.0045f);
                GameObject s1 = Box("EdgeS", new Vector3(0.0036f, 0.0022f, 0.15f + (Hash01(seed + i) - 0.5f) * 0.006f), em);
                s1.transform.SetParent(half.transform, false);
                s1.transform.localPosition = new Vector3(fx, y, 0f);
                // The front and back strips sit near z = ±0.077, each with its own jitter.
                float jf = 0.077f + (Hash01(seed + i * 5) - 0.3f) * 0.0035f;
                float jk = -(0.077f + (Hash01(seed + i * 7) - 0.3f) * 0.0035f);
                GameObject s2 = Box("EdgeF", new Vector3(0.094f, 0.0022f, 0.0034f), em);
                s2.transform.SetParent(half.transform, false); s2.transform.localPosition = new Vector3(sign * 0.054f, y, jf);
                GameObject s3 = Box("EdgeB", new Vector3(0.094f, 0.0022f, 0.0034f), em);
                s3.transform.SetParent(half.transform, false); s3.transform.localPosition = new Vector3(sign * 0.054f, y, jk);
            }
            // trzy wygięte karty, wierzchnia z teksturą strony
            float[] oy = { coverH + 0.02736f, coverH + 0.03268f, coverH + 0.03724f };
            float[] bulge = { 0.010f, 0.014f, 0.020f };
            float[] hem = { 0.003f, 0.005f, 0.008f };
            for (int li = 0; li < 3; li++)
            {
                // Three sheets stacked with growing bulge and corner curl. Only the top sheet gets
                // the page texture and a white tint; the lower ones are plain parchment colour.
                bool last = (li == 2);
                CurvedSheet(last ? "Page" : "PageSub", sign, 0.10f, 0.15f, oy[li], last ? tex : null,
                    last ? Color.white : new Color(0.58f, 0.47f, 0.31f, 1f), bulge[li], 0.016f, hem[li]
                ).transform.SetParent(half.transform, false);
            }
        }

        /// <summary>
        /// Builds a 13×9 vertex grid. x runs outward from sign·0.004 to sign·(0.004+width), and z
        /// spans ±depth/2 around oy.
        /// </summary>
        static GameObject CurvedSheet(string name, float sign, float width, float depth, float oy,
                                      Texture2D tex, Color col, float bulge, float gutter, float curl)
        {
            const int SU = 12, SV = 8;
            var verts = new Vector3[(SU + 1) * (SV + 1)];
            var uvs = new Vector2[verts.Length];
            for (int j = 0; j <= SV; j++)
            {
                float jv = (float)j / SV;
                float oz = (jv - 0.5f) * depth;
                for (int i = 0; i <= SU; i++)
                {
                    float uu = (float)i / SU;
                    float ox = sign * (0.004f + uu * width);
                    // curve = (2·jv-1)², which is 0 along the middle of the page and 1 at the
                    // front and back edges. It slightly reduces the lift and the bulge there.
                    float curve = (jv - 0.5f) * 2f * (jv - 0.5f) * 2f;
                    // The lift is strongest at the spine and fades outward: with gutter 0.016 it
                    // is 0.016 at uu = 0 and about 0.0004 at uu = 1.
                    float drop = gutter * Mathf.Exp(-uu * 3.6f) * (1f - 0.18f * curve);
                    float puff = bulge * Mathf.Sin(Mathf.PI * Mathf.Min(1f, uu * IconY)) * (1f - 0.20f * curve);
                    float twistY = 0f;
                    // Lifts only the outer back corner (jv > 0.72, uu > 0.65), growing to the full
                    // curl value at jv = uu = 1.
                    if (jv > 0.72f && uu > 0.65f)
                        twistY = curl * Mathf.Pow((jv - 0.72f) / 0.28f, 1.2f) * Mathf.Pow((uu - 0.65f) / 0.35f, 1.1f);
                    int v = j * (SU + 1) + i;
                    verts[v] = new Vector3(ox, oy + drop + puff + twistY, oz);
                    // The left half mirrors u, so both halves map the texture from spine to outer
                    // edge the same way.
                    float u = sign < 0f ? 1f - uu : uu;
                    uvs[v] = new Vector2(u, jv);
                }
            }
            var tris = new List<int>();
            var normAcc = new Vector3[verts.Length];
            for (int j = 0; j < SV; j++)
                for (int i = 0; i < SU; i++)
                {
                    // a, b, c and d are one grid cell's corners in order. Each face normal is
                    // added to the corners it touches.
                    int a = j * (SU + 1) + i, b = a + 1, c = a + (SU + 1) + 1, d = a + (SU + 1);
                    var n1 = Vector3.Cross(verts[b] - verts[a], verts[d] - verts[a]);
                    var n2 = Vector3.Cross(verts[c] - verts[b], verts[d] - verts[b]);
                    normAcc[a] += n1; normAcc[b] += n1 + n2; normAcc[c] += n2; normAcc[d] += n1 + n2;
                    // Every cell is emitted in both windings, so the sheet shows from either side.
                    tris.Add(a); tris.Add(b); tris.Add(c); tris.Add(a); tris.Add(c); tris.Add(d);
                    tris.Add(a); tris.Add(c); tris.Add(b); tris.Add(a); tris.Add(d); tris.Add(c);
                }
            for (int i = 0; i < normAcc.Length; i++)
            {
                // Each accumulated normal is normalised. Because the left half's mirrored x flips
                // the cross products, normals facing down are then flipped upward, so both halves
                // shade the same way.
                if (normAcc[i].sqrMagnitude > 1e-10f) normAcc[i].Normalize();
                if (normAcc[i].y < 0f) normAcc[i] = -normAcc[i];
            }
            var go = new GameObject(name);
            var mf = go.AddComponent<MeshFilter>();
            var mr = go.AddComponent<MeshRenderer>();
            var mesh = new Mesh();
            mesh.name = name + "944";
            mesh.SetVertices(new List<Vector3>(verts));
            mesh.SetNormals(new List<Vector3>(normAcc));
            mesh.SetUVs(0, new List<Vector2>(uvs));
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            mf.sharedMesh = mesh;
            // A new material per sheet; the texture is applied only when one is given and the
            // shader has _MainTex.
            Material m = NewMat(col, 0f, 0.15f);
            if (tex != null && m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            mr.sharedMaterial = m;
            return go;
        }

        // unoszące się drobiny światła nad pulpitem
        static void AddMotes(Transform parent, Vector3 pos)
        {
            GameObject go = new GameObject("Motes");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            // A looping emitter at 4 per second with a 2.2 s lifetime keeps about 9 motes alive,
            // under the cap of 16. The slightly negative gravity modifier lets them drift upward.
            main.loop = true;
            main.startLifetime = 2.2f;
            main.startSpeed = 0.02f;
            main.startSize = 0.010f;
            main.startColor = new Color(1f, 0.85f, 0.5f, 0.55f);
            main.gravityModifier = -0.008f;
            main.maxParticles = 16;
            var em = ps.emission;
            em.rateOverTime = 4f;
            var sh = ps.shape;
            // Motes spawn in a hemisphere of radius 0.07 in GrimoireVis space, so 3.3 times larger
            // in the piece's space.
            sh.shapeType = ParticleSystemShapeType.Hemisphere;
            sh.radius = 0.07f;
            ParticleSystemRenderer pr = go.GetComponent<ParticleSystemRenderer>();
            if (pr != null)
            {
                // The material is created once. If VertexColored returns null, the renderer keeps
                // its default material and the next call tries again.
                if (s_moteMat951 == null)
                    s_moteMat951 = MagiaWorldFx.VertexColored(new Color(1f, 0.85f, 0.5f, 0.5f));
                if (s_moteMat951 != null) pr.sharedMaterial = s_moteMat951;
            }
        }

        /// <summary>
        /// Maps an integer to a value in [0, 1] deterministically, so equal inputs give equal
        /// outputs.
        /// </summary>
        static float Hash01(int n)
        {
            // Unchecked arithmetic lets the multiplications wrap instead of throwing.
            unchecked
            {
                int h = n * 747796405 - 1403630843;
                h = (h ^ (int)((uint)h >> 16)) * (int)0x9E3779B9;
                // The low 24 bits are divided by 2²⁴−1, so both 0 and 1 can be returned.
                return ((uint)((h ^ (int)((uint)h >> 16)) & 0x00FFFFFF)) / 16777215f;
            }
        }

        // półwalec grzbietu księgi, z denkami
        static GameObject HalfCyl(string name, Vector3 p0, Vector3 p1, float radius, int sides,
                                  Material mat)
        {
            // A near-zero length is replaced by a tiny length along +Z, so the normalisation below
            // cannot divide by zero.
            Vector3 axis = p1 - p0;
            float length = axis.magnitude;
            if (length < 0.00001f) { axis = Vector3.forward; length = 0.00001f; }
            axis /= length;
            // The helper vector is switched to up when the axis is close to X, so the cross
            // product never collapses to zero.
            Vector3 helper = (Mathf.Abs(axis.x) < 0.9f ? Vector3.right : Vector3.up);
            Vector3 u = Vector3.Cross(axis, helper).normalized;
            Vector3 v = Vector3.Cross(axis, u);
            // The arc covers angles pi/2 to 3pi/2 only, half a circle. For the spine (axis +Z), u
            // = (0,1,0) and v = (-1,0,0). The arc runs from x = -r down to y = -r and up to x =
            // +r, so a spine centred at 0.026 with radius 0.026 reaches down to 0.
            float a0 = Mathf.PI * 0.5f;
            float a1 = Mathf.PI * 1.5f;
            int n = Mathf.Max(3, sides);
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            // There are n+1 vertex pairs because the half arc does not wrap. Each pair has a
            // vertex at p0 and one at p1.
            for (int i = 0; i <= n; i++)
            {
                float t = (float)i / n;
                float ang = a0 + (a1 - a0) * t;
                Vector3 ring = Mathf.Cos(ang) * u + Mathf.Sin(ang) * v;
                verts.Add(p0 + ring * radius);
                verts.Add(p1 + ring * radius);
                normals.Add(ring);
                normals.Add(ring);
                uvs.Add(new Vector2(t, 0f));
                uvs.Add(new Vector2(t, 1f));
            }
            for (int i = 0; i < n; i++)
            {
                int a = i * 2, b = i * 2 + 1, c = i * 2 + 3, d = i * 2 + 2;
                tris.Add(a); tris.Add(c); tris.Add(b); tris.Add(a); tris.Add(d); tris.Add(c);
            }
            // The two end caps are half-disc fans from the axis end points. Their normals point
            // outward along the axis.
            int c0 = verts.Count;
            verts.Add(p0);
            normals.Add(-axis);
            uvs.Add(new Vector2(0.5f, 0.5f));
            int c1 = verts.Count;
            verts.Add(p1);
            normals.Add(axis);
            uvs.Add(new Vector2(0.5f, 0.5f));
            for (int i = 0; i < n; i++)
            {
                int a0i = i * 2, a1i = (i + 1) * 2;
                tris.Add(c0); tris.Add(a0i); tris.Add(a1i);
                int b0 = i * 2 + 1, b1 = (i + 1) * 2 + 1;
                tris.Add(c1); tris.Add(b1); tris.Add(b0);
            }
            var go = new GameObject(name);
            var mf = go.AddComponent<MeshFilter>();
            var mr = go.AddComponent<MeshRenderer>();
            var mesh = new Mesh();
            mesh.name = name + "944";
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            mf.sharedMesh = mesh;
            mr.sharedMaterial = mat;
            return go;
        }

        // płaski czworokąt z teksturą i lekką emisją
        static GameObject Quad(string name, float w, float d, Texture2D tex)
        {
            // A double-sided w×d quad in the XZ plane facing up. Where the shader supports
            // emission it gets a faint warm glow.
            var go = new GameObject(name);
            var mf = go.AddComponent<MeshFilter>();
            var mr = go.AddComponent<MeshRenderer>();
            var mesh = new Mesh();
            float hw = w * 0.5f, hd = d * 0.5f;
            mesh.vertices = new[] {
                new Vector3(-hw, 0f, -hd), new Vector3(hw, 0f, -hd), new Vector3(hw, 0f, hd), new Vector3(-hw, 0f, hd) };
            mesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            mesh.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 };
            mesh.RecalculateBounds();
            mf.sharedMesh = mesh;
            Material m = NewMat(Color.white, 0f, 0.16f);
            if (tex != null && m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            if (MagiaShader949.HasEmission(m)) { m.EnableKeyword("_EMISSION"); MagiaShader949.SetEmission(m, new Color(0.28f, 0.18f, 0.08f, 1f)); }
            mr.sharedMaterial = m;
            return go;
        }

        // --- strona grimuaru ---
        static Texture2D PageTex() { if (s_page == null) s_page = PaintPage(); return s_page; }

        static Texture2D PaintPage()
        {
            const int S = 256;
            Color[] px = new Color[S * S];
            Color paper = new Color(0.58f, 0.46f, 0.30f), ink = new Color(0.09f, 0.045f, 0.02f),
                  gold = new Color(0.58f, 0.40f, 0.14f);
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    // edge is the distance to the nearest border as a fraction of 256. The
                    // vignette is full at the border and zero beyond about 43 pixels in, where
                    // edge·6 reaches 1.
                    float edge = (float)Mathf.Min(Mathf.Min(x, y), Mathf.Min(S - 1 - x, S - 1 - y)) / S;
                    float vignette = Mathf.Pow(1f - Mathf.Clamp01(edge * 6f), 1.35f);
                    float n1 = Hash01(x * 7349 + y * 9133);
                    float n2 = Hash01(x * 1931 + y * 5287);
                    // The paper tone is scaled by 0.88..1.06 from one noise and by up to 0.84 from
                    // a second. Border pixels are darkened by a further 28%.
                    Color c = paper * (0.88f + 0.18f * n1);
                    c *= 1f - 0.28f * vignette;
                    c *= 1f - 0.16f * n2;
                    px[y * S + x] = c;
                }
            // siatka run, środek zostawiony na pieczęć
            const int cols = 5, rows = 7, margin = 24;
            // Cells are 41×29 pixels, from (256-48)/5 and (256-48)/7. The condition skips rows 2–4
            // in columns 1–3, leaving a 3×3 gap in the middle for the seal.
            int cw = (S - 2 * margin) / cols, ch = (S - 2 * margin) / rows;
            // Glyph indices run 0..34 as row·5+col, wrapped by DrawRune to the glyph table size.
            for (int row = 0; row < rows; row++)
                for (int col = 0; col < cols; col++)
                    if (row < 2 || row > 4 || col < 1 || col > 3)
                        DrawRune(px, S, S, margin + col * cw + 2, margin + row * ch + 2, cw - 6, ch - 6, row * cols + col, ink);
            int cx = S / 2, cy = S / 2, rad = 40;
            // The gold seal ring is 64 short line segments on a circle of radius 40 pixels, with
            // half-width 2.
            for (int i = 0; i < 64; i++)
            {
                float a0 = i * Mathf.PI * 2f / 64f;
                float a1 = (i + 1) * Mathf.PI * 2f / 64f;
                Line(px, S, S, cx + (int)(Mathf.Cos(a0) * rad), cy + (int)(Mathf.Sin(a0) * rad),
                    cx + (int)(Mathf.Cos(a1) * rad), cy + (int)(Mathf.Sin(a1) * rad), gold, 2);
            }
            // A 44×44 gold glyph 13 sits inside the ring.
            DrawRune(px, S, S, cx - 22, cy - 22, 44, 44, 13, gold);
            Texture2D tex = new Texture2D(S, S, TextureFormat.RGBA32, false);
            tex.SetPixels(px); tex.Apply(false, false);
            tex.name = "grim_strona944"; tex.wrapMode = TextureWrapMode.Clamp;
            return tex;
        }
    }
}
