/*
 * Builds ground-cover plant prefabs from embedded glTF models and hands them to the game's
 * ClutterSystem as local scenery. Build runs once. For each entry of the rules' Plants table it
 * loads the model, builds a mesh, takes the first primitive's base texture and clones a game stone
 * material with its normal, metallic, emission and snow settings removed. Each finished plant is
 * parked under an inactive holder. AddClutter later turns the stored prefabs into clutter entries,
 * so it adds nothing unless Build has produced at least one plant. The rules class holds the plant
 * table, a density estimate and a self-test of that data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Logging;

namespace MagiaRuniczna
{
    /// <summary>
    /// Trawiaste krzewy płaskowyżu to osiem modeli glTF z zasobów wbudowanych.
    /// Ich materiał powstaje z kamienia gry, bez normalnych, metaliczności, emisji i śniegu.
    /// Krzewy są wpięte w ClutterSystem jako lokalna trawa: bez RPC i bez obiektów sieciowych.
    /// Gdy czegoś brakuje (materiał, model, siatka, tekstura), dany krzew po prostu nie powstaje.
    /// </summary>
    internal static class MagiaKraina4185Modele
    {
        /// <summary>
        /// Set before any work, so a build that fails or is skipped is never attempted again.
        /// </summary>
        private static bool s_built;
        private static GameObject s_holder;

        /// <summary>Buduje ósemkę krzewów z zasobów wbudowanych – raz, idempotentnie.</summary>
        internal static void Build()
        {
            if (s_built) return;
            s_built = true;
            // Without graphics no plant is built, s_made stays empty and AddClutter later does
            // nothing.
            if (!MagiaKraina4177.Gfx)
            {
                if (MagiaRunicznaPlugin.Log != null) MagiaRunicznaPlugin.Log.LogInfo("[Kraina 4177] serwer bez grafiki – trawiaste krzewy (lokalna trawa) nie są potrzebne");
                return;
            }
            Material src;
            string zrodlo;
            // Picks a game stone material for the building role; zrodlo names its source, and that
            // name ends up in each plant material's name.
            try { src = MagiaMaterialyGry.Z(MagiaKraina4177.StoneSrc, MagiaMaterialyGryRules.Rola.Budowla, out zrodlo); }
            catch (Exception e) { MagiaLog.Site("Kraina4185.Mat", e); return; }
            if (src == null) { MagiaLog.Once("kraina4185.mat", "[Kraina 4177] brak materiału kamienia gry (" + string.Join(", ", MagiaKraina4177.StoneSrc) + ") – bez trawiastych krzewów", LogLevel.Error); return; }
            // Each plant is built in its own try block, so one bad model drops only that plant.
            foreach (MagiaKraina4185ModeleRules.Plant p in MagiaKraina4185ModeleRules.Plants)
            {
                try
                {
                    GameObject v = One(p, src, zrodlo);
                    if (v != null) s_made.Add(new KeyValuePair<MagiaKraina4185ModeleRules.Plant, GameObject>(p, v));
                }
                catch (Exception e) { MagiaLog.Site("Kraina4185.Build " + p.Id, e); }
            }
            ManualLogSource lg = MagiaRunicznaPlugin.Log;
            // Logs how many plants were built out of how many are defined, plus the
            // ExpectedPerPatch estimate, about 2.9 with the current table.
            if (lg != null) lg.LogInfo("[Kraina 4177] trawiaste krzewy (lokalna trawa) " + s_made.Count + "/" + MagiaKraina4185ModeleRules.Plants.Length + ", ok. " + MagiaKraina4185ModeleRules.ExpectedPerPatch().ToString("0.0") + " na łatę 8×8 m przy wysokiej jakości");
        }

        private static GameObject One(MagiaKraina4185ModeleRules.Plant p, Material src, string zrodlo)
        {
            // Any missing piece returns null after an error logged once per plant id, and Build
            // just leaves that plant out.
            MagiaGlb971 model = MagiaGlb971.FromResource(p.Res);
            if (model == null || model.Prims.Count == 0) { MagiaLog.Once("kraina4185.glb." + p.Id, "[Kraina 4177] brak modelu " + p.Res + " – bez tego krzewu", LogLevel.Error); return null; }
            // The mesh is built from all of the model's primitives, but only the first primitive's
            // material supplies the texture below.
            Mesh mesh = MagiaGlb971.Build(p.Name, model.Prims, false, true);
            if (mesh == null) { MagiaLog.Once("kraina4185.mesh." + p.Id, "[Kraina 4177] nie zbudowano siatki " + p.Res + " – bez tego krzewu", LogLevel.Error); return null; }
            byte[] img = null;
            MagiaGlb971.Prim pr0 = model.Prims[0];
            // Both indices are range-checked, so a negative or too-large index leaves img null
            // instead of throwing; a null texture then drops the plant.
            if (pr0.Material >= 0 && pr0.Material < model.Mats.Count)
            {
                MagiaGlb971.Mat m = model.Mats[pr0.Material];
                if (m.BaseImg >= 0 && m.BaseImg < model.Images.Count) img = model.Images[m.BaseImg];
            }
            Texture2D tex = MagiaGlb971.TexFromBytes(img, "Kraina4185_" + p.Id, false, false);
            if (tex == null) { MagiaLog.Once("kraina4185.tex." + p.Id, "[Kraina 4177] brak tekstury w " + p.Res + " – bez tego krzewu", LogLevel.Error); return null; }
            // The copy keeps the shared stone material unchanged; every property edit below
            // applies only to this plant's material.
            Material mat = new Material(src) { name = "MR4185_" + p.Id + "_" + zrodlo };
            mat.mainTexture = tex;
            // A white tint lets the model's texture show its own colours.
            if (mat.HasProperty("_Color")) mat.color = Color.white;
            // Clearing the normal map and its keyword keeps the stone's surface relief off the
            // plant texture.
            if (mat.HasProperty("_BumpMap")) mat.SetTexture("_BumpMap", null);
            mat.DisableKeyword("_NORMALMAP");
            // bez metaliczności kamienia gry (_Metallic 0)
            if (mat.HasProperty("_MetallicTex")) mat.SetTexture("_MetallicTex", null);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            if (mat.HasProperty("_EmissionMap")) mat.SetTexture("_EmissionMap", null);
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
            mat.DisableKeyword("_EMISSION");
            mat.enableInstancing = true;
            // Snow float properties and snow keywords named by the snow rules are zeroed or
            // disabled wherever the shader has them.
            foreach (string prop in MagiaKraina4186BezSnieguRules.SnowFloats) if (mat.HasProperty(prop)) mat.SetFloat(prop, 0f);
            foreach (string k in mat.shaderKeywords) if (MagiaKraina4186BezSnieguRules.SnowKeyword(k)) mat.DisableKeyword(k);
            // One holder for all plants, created on first use. Inactive, so the prefabs never show
            // in the scene themselves; DontDestroyOnLoad keeps them across scene loads.
            if (s_holder == null)
            {
                s_holder = new GameObject("MR4185_KrainaKrzewy");
                s_holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(s_holder);
            }
            GameObject go = new GameObject(p.Name);
            go.transform.SetParent(s_holder.transform, false);
            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            Renderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            // Casts no shadow but still receives shadows.
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = true;
            return go;
        }

        /// <summary>Prefab krzewu po id (np. "77") – dla innych modułów; null, gdy brak.</summary>
        internal static GameObject Visual(string id)
        {
            // Linear search by Id that returns the first match; null before Build has run or when
            // that plant failed to build.
            foreach (KeyValuePair<MagiaKraina4185ModeleRules.Plant, GameObject> kv in s_made)
                if (kv.Key != null && kv.Key.Id == id) return kv.Value;
            return null;
        }

        // prefaby krzewów jako ozdoby w ClutterSystem;
        // idempotencja po własnej nazwie – reszta ozdób zostaje nietknięta
        internal static void AddClutter(ClutterSystem cs)
        {
            try
            {
                // Nothing to add when no plant was built or the clutter list is absent.
                if (s_made.Count == 0 || cs == null || cs.m_clutter == null) return;
                // If any existing entry carries the plant name prefix, the whole call returns, so
                // repeated calls add no duplicates.
                foreach (ClutterSystem.Clutter c in cs.m_clutter)
                    if (c != null && c.m_name != null && c.m_name.StartsWith(MagiaKraina4185ModeleRules.NamePrefix, StringComparison.Ordinal)) return;
                foreach (KeyValuePair<MagiaKraina4185ModeleRules.Plant, GameObject> kv in s_made)
                {
                    MagiaKraina4185ModeleRules.Plant p = kv.Key;
                    if (kv.Value == null) continue;
                    // Each entry takes the plant's density, tilt limit, minimum height and fractal
                    // settings. Scale is fixed at 1, instancing is off, and plants appear only on
                    // uncleared ground.
                    cs.m_clutter.Add(new ClutterSystem.Clutter
                    {
                        m_name = p.Name,
                        m_enabled = true,
                        m_biome = (Heightmap.Biome)1024,
                        m_instanced = false,
                        m_prefab = kv.Value,
                        m_amount = p.Amount,
                        m_onUncleared = true,
                        m_onCleared = false,
                        m_scaleMin = 1f,
                        m_scaleMax = 1f,
                        m_maxTilt = p.MaxTilt,
                        m_minTilt = 0f,
                        m_minAlt = p.MinAlt,
                        m_maxAlt = MagiaKraina4185ModeleRules.MaxAlt,
                        m_snapToWater = false,
                        m_terrainTilt = false,
                        m_randomOffset = 0f,
                        m_inForest = false,
                        m_fractalScale = p.FractalScale,
                        m_fractalOffset = p.FractalOffset,
                        m_fractalTresholdMin = p.FMin,
                        m_fractalTresholdMax = p.FMax
                    });
                }
                if (MagiaRunicznaPlugin.Log != null) MagiaRunicznaPlugin.Log.LogInfo("[Kraina 4177] biom: trawiaste krzewy w ClutterSystem (" + s_made.Count + " rodzajów, lokalnie, bez obiektów sieciowych)");
            }
            catch (Exception e) { MagiaLog.Site("Kraina4185.Clutter", e); }
        }

        // rodzaje krzewów z ich prefabami; pusta lista – modele nie powstały, nic się nie dzieje
        private static readonly List<KeyValuePair<MagiaKraina4185ModeleRules.Plant, GameObject>> s_made =
            new List<KeyValuePair<MagiaKraina4185ModeleRules.Plant, GameObject>>();
    }

    /// <summary>Dane trawiastych krzewów płaskowyżu (czysta logika, łatwa do weryfikacji).</summary>
    internal static class MagiaKraina4185ModeleRules
    {
        /// <summary>
        /// Shared by every plant name; AddClutter uses it to spot an earlier registration, and
        /// SelfTest requires it.
        /// </summary>
        internal const string NamePrefix = "MR4185_Trawa_";
        internal const string ResPrefix = "MagiaRuniczna.Kraina4177.";
        internal const float MinAlt = 1.6f;
        internal const float MaxAlt = 1000f;

        /// <summary>
        /// Res and Name come from Id and Slug. For example, Id 77 with slug plant_burgundy_bells
        /// gives the resource MagiaRuniczna.Kraina4177.77_plant_burgundy_bells.glb and the name
        /// MR4185_Trawa_77.
        /// </summary>
        internal sealed class Plant
        {
            internal string Id;          // 77..84, numer modelu
            internal string Slug;        // fragment pliku zasobu
            internal int Amount;
            internal float FractalScale;
            internal float FractalOffset;
            internal float FMin;
            internal float FMax;
            internal float MaxTilt;
            internal float MinAlt;
            internal string Res { get { return ResPrefix + Id + "_" + Slug + ".glb"; } }
            internal string Name { get { return NamePrefix + Id; } }
        }

        /// <summary>
        /// Shortcut constructor that gives every plant FMax 3 and the common MinAlt of 1.6.
        /// </summary>
        private static Plant P(string id, string slug, int amount, float scale, float off, float fmin, float tilt)
        {
            return new Plant
            {
                Id = id,
                Slug = slug,
                Amount = amount,
                FractalScale = scale,
                FractalOffset = off,
                FMin = fmin,
                FMax = 3f,
                MaxTilt = tilt,
                MinAlt = MinAlt,
            };
        }

        /// <summary>
        /// Osiem krzewów: bordowe dzwony i pióropusze, zielony kulisty krzew, oliwkowe pączki,
        /// oliwkowy krzew z gałązek, pomarańczowy kopiec, rdzawe ostrza i słomkowa kępa trawy.
        /// Każdy ma własne przesunięcie plam.
        /// </summary>
        internal static readonly Plant[] Plants = new[]
        {
            P("77", "plant_burgundy_bells", 2, 1.4f, 11f, 1.42f, 22f),
            P("78", "plant_burgundy_plumes", 2, 1.6f, 37f, 1.42f, 22f),
            P("79", "plant_green_ball_bush", 2, 1.2f, 53f, 1.38f, 25f),
            P("80", "plant_olive_orange_buds", 2, 1.5f, 71f, 1.38f, 25f),
            P("81", "plant_olive_twig_shrub", 2, 1.3f, 89f, 1.45f, 20f),
            P("82", "plant_orange_mound", 3, 1.8f, 103f, 1.38f, 28f),
            P("83", "plant_rust_blades", 2, 1.4f, 127f, 1.40f, 25f),
            P("84", "plant_straw_tussock", 3, 1.2f, 149f, 1.36f, 28f),
        };

        /// <summary>
        /// Przybliżony udział miejsc, w których plamy przepuszczają krzew o danym progu fmin.
        /// </summary>
        internal static double PassShare(float fmin)
        {
            // Falls by 1.15 for each unit of fmin above 1 and is clamped to 0.05–0.62. For
            // example, fmin 1.42 gives 0.615 − 0.42 × 1.15 ≈ 0.132, fmin 1 gives 0.615, and any
            // fmin above about 1.49 hits the 0.05 floor.
            return Math.Max(0.05, Math.Min(0.62, 0.615 - (fmin - 1f) * 1.15));
        }

        /// <summary>Średnia krzewów na łatę systemu runa 8×8, gęstość × udział w plamach.</summary>
        internal static double ExpectedPerPatch()
        {
            double n = 0;
            // Sums Amount × PassShare over all plants. With the current table that is 2×0.132
            // twice, 2×0.178 twice, 2×0.098, 3×0.178, 2×0.155 and 3×0.201, about 2.88.
            for (int i = 0; i < Plants.Length; i++) n += Plants[i].Amount * PassShare(Plants[i].FMin);
            return n;
        }

        /// <summary>
        /// Checks the table and returns false at the first rule that fails, with why naming it;
        /// when all checks pass, why stays empty.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            why = "";
            if (Plants.Length != 8) { why = "krzewów " + Plants.Length + " zamiast 8"; return false; }
            HashSet<string> ids = new HashSet<string>();
            HashSet<float> offs = new HashSet<float>();
            foreach (Plant p in Plants)
            {
                int num;
                // Ids must be unique integers from 77 to 84.
                if (!ids.Add(p.Id) || !int.TryParse(p.Id, out num) || num < 77 || num > 84) { why = "id " + p.Id; return false; }
                // Rejects a plant whose id also appears as MR4177_Kraina_ plus that id in the
                // other rules table, so one model is not placed both ways.
                if (MagiaKraina4177Rules.Find("MR4177_Kraina_" + p.Id) != null) { why = "krzew " + p.Id + " także jako ozdoba sieciowa"; return false; }
                if (p.Amount < 1 || p.Amount > 3) { why = "gęstość " + p.Id; return false; }
                // Distinct fractal offsets stop different plants' patches from landing in the same
                // places.
                if (!offs.Add(p.FractalOffset)) { why = "te same plamy " + p.Id; return false; }
                // fmin must lie in [1, FMax), and the fractal scale must be positive.
                if (p.FMin < 1f || p.FMin >= p.FMax || p.FractalScale <= 0f) { why = "plamy " + p.Id; return false; }
                // The tilt limit must be between 10 and 35, and the minimum height between 1 and
                // 5.
                if (p.MaxTilt < 10f || p.MaxTilt > 35f || p.MinAlt < 1f || p.MinAlt > 5f) { why = "miejsce " + p.Id; return false; }
                // The resource name must be the prefix, the id and _plant_, must end in .glb, and
                // must not contain LOD.
                if (!p.Res.StartsWith(ResPrefix + p.Id + "_plant_", StringComparison.Ordinal) || !p.Res.EndsWith(".glb", StringComparison.Ordinal) || p.Res.IndexOf("LOD", StringComparison.Ordinal) >= 0) { why = "zasób " + p.Id; return false; }
                // The name needs the grass prefix and must not also start with the other module's
                // prefix.
                if (!p.Name.StartsWith(NamePrefix, StringComparison.Ordinal) || p.Name.StartsWith("MR4177_Kraina_", StringComparison.Ordinal)) { why = "nazwa " + p.Id; return false; }
            }
            double avg = ExpectedPerPatch();
            // The density estimate must stay between 1.5 and 4.5 per patch; the current table
            // gives about 2.9.
            if (avg < 1.5 || avg > 4.5) { why = "średnio krzewów na łatę " + avg.ToString("0.0"); return false; }
            // PassShare must not rise as fmin goes from 1 to 1.3, and it must stay non-negative.
            if (PassShare(1f) < PassShare(1.3f) || PassShare(2f) < 0) { why = "PassShare"; return false; }
            return true;
        }
    }
}
