/*
 * Audits the mod's registered piece prefabs once Jotunn reports pieces registered. Hook subscribes
 * OnReady, which runs Walk and then logs a summary. Walk gathers pieces from ZNetScene's
 * named-prefab dictionary and from explicit rule lists, dedupes them by instance ID and hands each
 * to Prepare. Prepare repairs LOD groups, lifts near-black vertex colours, swaps bad shaders for a
 * cached clone of a vanilla piece material and clamps near-white emission, skipping debris
 * renderers found by DebrisChain. It then records a missing name, icon, recipe, collider, network
 * view or snap points; counters and the capped Notes list are static state reset at each Walk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    /// <summary>
    /// Budowle i rozkład: audit and repair of the mod's pieces once they are registered.
    ///   • Uniformly near-black vertex colour arrays are lifted to white.
    ///   • Renderers under the worn/broken children of WearNTear, or under
    ///     destruction/broken/worn/fragment transforms, are left alone.
    ///   • Standard / error shaders are swapped for a vanilla piece material,
    ///     keeping texture and tint; near-white emission is clamped.
    ///   • Missing name, icon, recipe, collider, network view and snap points are reported.
    /// </summary>
    internal static class MagiaPieceAudit418
    {
        /// <summary>Below this mean vertex luminance the colour array is lifted.</summary>
        internal const float BlackMean = 0.12f;

        /// <summary>Pure rule, unit tested: arrays this dark are lifted.</summary>
        internal static bool ShouldLift(float mean)
        {
            // A negative mean is rejected, so only the range [0, 0.12) lifts: 0.05 lifts, while
            // 0.12, 0.80 and -1 do not.
            return mean >= 0f && mean < BlackMean;
        }

        /// <summary>Materials and objects whose look is intended (MR materials, lava, crystal,
        /// geode, candle, glass, page, book) keep their shader and emission.</summary>
        internal static bool KeepLook(string mat, string obj)
        {
            // Null names become empty strings so the substring checks never throw, and joining
            // both names lets a keyword match either one. For example, material "Wall" on object
            // "Lawa_Stone" keeps its look.
            string names = (mat ?? "") + " " + (obj ?? "");
            // The MR prefix is tested on the material name only and case-sensitively, unlike the
            // case-insensitive keywords below.
            if ((mat ?? "").StartsWith("MR", StringComparison.Ordinal)) return true;
            if (names.IndexOf("Lawa", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (names.IndexOf("Krysztal", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (names.IndexOf("Geoda", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (names.IndexOf("Candle", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (names.IndexOf("Szklo", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (names.IndexOf("Page", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (names.IndexOf("Book", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
        /// <summary>
        /// A null or empty shader name counts as bad; Prepare passes "" when a material has no
        /// shader. Any other name besides the two listed ones passes, e.g. Custom/Piece.
        /// </summary>
        internal static bool BadShader(string name)
        {
            if (string.IsNullOrEmpty(name)) return true;
            return name == "Standard" || name == "Hidden/InternalErrorShader";
        }

        /// <summary>Emission this close to white is clamped.</summary>
        internal static bool EmissionTooWhite(float r, float g, float b)
        {
            // Each channel must exceed 0.85 on its own, so a saturated colour such as (1, 1, 0.2)
            // is not clamped.
            return r > 0.85f && g > 0.85f && b > 0.85f;
        }

        /// <summary>
        /// Case-insensitive substring match: "TopDestruction_Shingles" and "Stair_broken_Cube"
        /// match, "Model" and "New" do not, and null or empty names are never debris.
        /// </summary>
        internal static bool DebrisName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            if (name.IndexOf("destruction", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.IndexOf("broken", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.IndexOf("worn", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.IndexOf("fragment", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>True when the transform or one of its parents up to the piece root is a
        /// debris child: a destruction-like name or the tracked worn/broken object.</summary>
        internal static bool DebrisChain(Transform t, Transform stop, GameObject worn, GameObject broken, GameObject fresh)
        {
            // A worn or broken slot pointing at the intact model is not debris.
            if (worn != null && fresh != null && worn == fresh) worn = null;
            if (broken != null && fresh != null && broken == fresh) broken = null;
            // The walk goes up from t and stops before stop, so the piece root's own name is never
            // tested. A transform outside stop's hierarchy is walked up to the scene root.
            while (t != null && t != stop)
            {
                if (DebrisName(t.name)) return true;
                // Only the slot object itself is compared, but a child of the worn or broken
                // object still matches once the walk reaches that ancestor.
                if (worn != null && t.gameObject == worn) return true;
                if (broken != null && t.gameObject == broken) return true;
                t = t.parent;
            }
            return false;
        }

        /// <summary>
        /// Counters filled by Walk and its helpers and read by OnReady's summary. FixedHidden
        /// counts disabled renderers that were only reported, never enabled.
        /// </summary>
        internal static int FixedShader, FixedHidden;
        internal static int FixedLod;
        internal static int FixedVerts;
        internal static int Checked;
        internal static int Problems;
        internal static int Unreadable;
        internal static int EmptyMeshes;
        /// <summary>
        /// Holds at most 80 entries (see Note), of which OnReady prints the first 24.
        /// </summary>
        internal static readonly List<string> Notes = new List<string>();
        /// <summary>
        /// Guards Hook so OnReady is attached to the registration event once, even if Hook is
        /// called again.
        /// </summary>
        private static bool s_hooked;

        /// <summary>
        /// Swap materials keyed by base material, texture and rounded tint, so equal source looks
        /// share one clone across pieces and across Walk runs; nothing clears this cache.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Material> s_shaderSwap = new System.Collections.Generic.Dictionary<string, UnityEngine.Material>();

        internal static void Hook()
        {
            if (s_hooked) return;
            s_hooked = true;
            // s_hooked is already true here, so if subscribing throws, a later Hook call does not
            // try again.
            try { PieceManager.OnPiecesRegistered += OnReady; }
            catch (Exception ex) { MagiaLog.Site("Piece418.Hook", ex); }
        }

        private static void OnReady()
        {
            // A failure inside Walk is logged, and the summary is still written with whatever the
            // counters reached.
            try { Walk(); }
            catch (Exception ex) { MagiaLog.Site("Piece418.Ready", ex); }
            // With 30 notes, 24 are appended and the tail reads "i 6 dalszych".
            int shown = Math.Min(24, Notes.Count);
            var sb = new System.Text.StringBuilder();
            sb.Append("Budowle 419: sprawdzone ").Append(Checked)
                .Append(", grupa szczegółowości ").Append(FixedLod)
                .Append(", czarne wierzchołki ").Append(FixedVerts)
                .Append(", nieczytelne ").Append(Unreadable)
                .Append(", ukryte zostawione ").Append(FixedHidden)
                .Append(", shader ").Append(FixedShader)
                .Append(", braki ").Append(Problems);
            for (int i = 0; i < shown; i++) sb.Append(" | ").Append(Notes[i]);
            if (Notes.Count > shown) sb.Append(" | i ").Append(Notes.Count - shown).Append(" dalszych");
            MagiaRunicznaPlugin.Log?.LogInfo(sb.ToString());
            MagiaRunicznaPlugin.Log?.LogInfo("Budowle 4113: puste widoczne siatki " + EmptyMeshes);
            // The material pass runs after the summary; its own catch keeps its failure from
            // affecting the log above.
            try { MagiaMaterialy4112.Run(); }
            catch (Exception ex) { MagiaLog.Site("Materialy4112", ex); }
        }

        private static void Walk()
        {
            // All counters and notes reset here, so each registration event reports only its own
            // run.
            Checked = 0; FixedLod = 0; FixedVerts = 0; FixedHidden = FixedShader = 0;
            EmptyMeshes = Unreadable = 0;
            Problems = 0;
            Notes.Clear();
            var scene = ZNetScene.instance;
            // Without a ZNetScene there is nothing to audit, and the summary shows zeros.
            if (scene == null) return;
            // Instance IDs already prepared, shared by the dictionary scan and the Touch calls so
            // no prefab is prepared twice.
            var seen = new HashSet<int>();
            IDictionary dict = null;
            try
            {
                // The field is read by reflection with public and non-public flags. If it is
                // absent or not an IDictionary, the scan is skipped and only the explicit rows
                // below run.
                var f = typeof(ZNetScene).GetField("m_namedPrefabs", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) dict = f.GetValue(scene) as IDictionary;
            }
            catch (Exception exDict) { MagiaLog.Site("Piece418.Dict", exDict); }
            if (dict != null)
                foreach (DictionaryEntry e in dict)
                {
                    var go = e.Value as GameObject;
                    if (go == null || go.GetComponent<Piece>() == null) continue;
                    string id = go.name ?? "";
                    // Only prefabs that carry a Piece and whose name contains MagiaRuniczna
                    // (case-sensitive) are audited here.
                    if (id.IndexOf("MagiaRuniczna", StringComparison.Ordinal) < 0) continue;
                    if (!seen.Add(go.GetInstanceID())) continue;
                    Prepare(go, id);
                }
            // Explicit rows for cloned / runtime-linked variants the dict scan misses.
            foreach (var e in MagiaBudowle938Rules.All) Touch(scene, e.Prefab, seen);
            foreach (var e in MagiaBudowle972Rules.All) Touch(scene, e.Prefab, seen);
            foreach (var c in MagiaBudowle972Rules.Clones) Touch(scene, c.Prefab, seen);
            foreach (var p in MagiaPalisada971Rules.All) Touch(scene, p.Prefab, seen);
            foreach (var b in MagiaTeczowe960Rules.Pieces) Touch(scene, b.Prefab, seen);
            Touch(scene, "MagiaRuniczna_KamienRuniczny", seen);
            Touch(scene, "MagiaRuniczna_MenhirRuniczny", seen);
            Touch(scene, "MagiaRuniczna_StudniaOdyna", seen);
        }

        private static void Touch(ZNetScene scene, string name, HashSet<int> seen)
        {
            if (string.IsNullOrEmpty(name) || scene == null) return;
            GameObject go = null;
            try { go = scene.GetPrefab(name); } catch (Exception ex) { MagiaLog.Site("Piece418.Get", ex); }
            // The instance ID is marked as seen before the Piece check, so a non-piece prefab is
            // also skipped by later Touch calls.
            if (go == null || !seen.Add(go.GetInstanceID())) return;
            if (go.GetComponent<Piece>() == null) return;
            Prepare(go, name);
        }

        /// <summary>
        /// Every step runs inside one try, so an exception skips the remaining steps for this piece
        /// only. Checked has already been counted by then.
        /// </summary>
        internal static void Prepare(GameObject go, string id)
        {
            if (go == null) return;
            Checked++;
            try
            {
                // Ids containing stair_corner keep their LOD groups and vertex colours untouched;
                // shader and emission handling below still applies to them.
                bool lookIsIntentional = id != null && id.IndexOf("stair_corner", StringComparison.Ordinal) >= 0;
                foreach (var lod in go.GetComponentsInChildren<LODGroup>(true))
                {
                    if (lod == null) continue;
                    if (lookIsIntentional)
                    {
                        Note(id + ": grupa szczegółowości bez zmian");
                        continue;
                    }
                    // RepairLod runs per group, so a piece with two repaired groups adds 2 to
                    // FixedLod.
                    if (RepairLod(lod, go))
                    {
                        FixedLod++;
                        Note(id + ": grupa szczegółowości naprawiona");
                    }
                }
                var w = go.GetComponent<WearNTear>();
                // The worn, broken and new models tracked by WearNTear feed DebrisChain. Without
                // WearNTear all three are null and only debris names are excluded.
                var wornM = w != null ? w.m_worn : null;
                var broken = w != null ? w.m_broken : null;
                var fresh = w != null ? w.m_new : null;
                int visible = 0;
                var hiddenNormal = new List<MeshRenderer>();
                foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
                {
                    // Filters with no mesh, an empty mesh or no MeshRenderer on the same object
                    // count as neither visible nor hidden.
                    if (mf == null || mf.sharedMesh == null || mf.sharedMesh.vertexCount == 0) continue;
                    var mr = mf.GetComponent<MeshRenderer>();
                    if (mr == null) continue;
                    if (DebrisChain(mf.transform, go.transform, wornM, broken, fresh)) continue;
                        // TryLift may replace mf.sharedMesh with a copy, which is why the mesh is
                        // read again on the next line.
                        if (!lookIsIntentional) TryLift(mf, id);
                    var sm = mf.sharedMesh;
                    // A mesh whose bounds have a squared size below 1e-8 counts as empty even
                    // though it has vertices, but only while its renderer is enabled.
                    bool nothingToDraw = sm.vertexCount == 0
                        || sm.bounds.size.sqrMagnitude < 1e-8f;
                    if (mr.enabled && nothingToDraw)
                    {
                        EmptyMeshes++;
                        Note(id + ": pusta siatka " + sm.name);
                    }
                    // Disabled renderers are collected so the piece can be reported when none at
                    // all are enabled.
                    if (mr.enabled) visible++;
                    else hiddenNormal.Add(mr);
                }
                // Only the all-hidden case is noted: one enabled renderer alongside three disabled
                // ones produces nothing.
                if (visible == 0 && hiddenNormal.Count > 0)
                {
                    // This pass only fixes the prefab visuals; WearNTear still decides its own mesh choice.
                    FixedHidden += hiddenNormal.Count;
                    Note(id + ": ukryte siatki " + hiddenNormal.Count + ", bez włączania");
                }
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                {
                    // Particle renderers are skipped; every other renderer type has its materials
                    // checked.
                    if (r == null || r is ParticleSystemRenderer) continue;
                    if (DebrisChain(r.transform, go.transform, wornM, broken, fresh)) continue;
                    // The array is edited in place and written back only when some slot changed.
                    var mats = r.sharedMaterials; if (mats == null) continue;
                    bool changed = false;
                    for (int m = 0; m < mats.Length; m++)
                    {
                        var mt = mats[m]; if (mt == null) continue;
                        string mn = mt.shader != null ? mt.shader.name : "";
                        // A bad-shader material is either swapped or, with no vanilla base found,
                        // left as is, and then skips the emission check. A bad-shader material
                        // whose look is kept falls through to the emission check instead.
                        if (BadShader(mn) && !KeepLook(mt.name, r.gameObject.name))
                        {
                            var swapped = KeepTexSwap(mt);
                            if (swapped != null)
                            {
                                mats[m] = swapped;
                                changed = true;
                                FixedShader++;
                                Note(id + ": shader " + mn + " zamieniony, tekstura i kolor zostają");
                            }
                            continue;
                        }
                        if (mt.HasProperty("_EmissionColor"))
                        {
                            var ec = mt.GetColor("_EmissionColor");
                            if (EmissionTooWhite(ec.r, ec.g, ec.b))
                            {
                                // A new clone is made for each clamped slot instead of editing mt,
                                // so other users of mt keep their emission. The new colour is a
                                // dim grey-blue that keeps the original alpha.
                                var clamped = new Material(mt) { name = mt.name + "_418" };
                                clamped.SetColor("_EmissionColor", new Color(0.18f, 0.18f, 0.20f, ec.a));
                                mats[m] = clamped; changed = true;
                                Note(id + ": białe świecenie przycięte");
                            }
                        }
                    }
                    if (changed) r.sharedMaterials = mats;
                }
                var pc = go.GetComponent<Piece>();
                // Colliders on inactive children count, because the search includes inactive
                // objects.
                bool hasCol = go.GetComponentInChildren<Collider>(true) != null;
                bool hasNet = go.GetComponent<ZNetView>() != null;
                bool hasSnap = false;
                foreach (var tr in go.GetComponentsInChildren<Transform>(true))
                {
                    if (tr == null) continue;
                    // A failing tag lookup ends the search and leaves hasSnap false.
                    try { if (tr.CompareTag("snappoint")) { hasSnap = true; break; } }
                    catch (Exception exSnap) { MagiaLog.Site("Piece418.Snap", exSnap); break; }
                }
                bool headless = false;
                // On a Null graphics device, as on a headless server, a missing icon is not
                // reported.
                try { headless = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null; }
                catch (Exception exGfx) { MagiaLog.Site("Piece418.Gfx", exGfx); }
                bool needsRecipe = !IntentionalNoRecipe(id);
                bool needsIcon = !headless && !IntentionalNoIcon(id);
                // Problems rises by one per piece however many items are missing; the note below
                // names each missing item.
                bool line = pc == null || string.IsNullOrEmpty(pc.m_name)
                    || (needsIcon && pc.m_icon == null)
                    || (needsRecipe && (pc.m_resources == null || pc.m_resources.Length == 0))
                    || !hasCol || !hasNet;
                if (line)
                {
                    Problems++;
                    // The icon and recipe parts require pc to be non-null. A prefab without Piece
                    // therefore reports only the name, collider and network view.
                    Note(id + ": brak "
                        + (pc == null || string.IsNullOrEmpty(pc.m_name) ? "nazwy " : "")
                        + (needsIcon && pc != null && pc.m_icon == null ? "ikony " : "")
                        + (needsRecipe && pc != null && (pc.m_resources == null || pc.m_resources.Length == 0) ? "przepisu " : "")
                        + (!hasCol ? "zderzacza " : "") + (!hasNet ? "widoku sieci" : ""));
                }
                // Missing snap points add a note but do not count toward Problems.
                if (!hasSnap && pc != null) Note(id + ": bez punktów łączenia");
            }
            catch (Exception ex) { MagiaLog.Site("Piece418.Prepare " + id, ex); }
        }

        /// <summary>A LOD group whose highest detail shows nothing stops the whole
        /// group from drawing, so every other detail level disappears with it.
        /// Rebuild the highest detail from the renderers that really carry meshes.</summary>
        private static bool RepairLod(LODGroup lod, GameObject go)
        {
            // A group whose LODs cannot be read, or that has none, is left unchanged and is not
            // counted.
            LOD[] levels = null;
            try { levels = lod.GetLODs(); }
            catch (Exception ex) { MagiaLog.Site("Piece418.Lod", ex); return false; }
            if (levels == null || levels.Length == 0) return false;
            // The flag becomes true as soon as one level-0 renderer has a MeshFilter whose mesh
            // has vertices, and that ends the method with false.
            bool drawsNothing = false;
            if (levels[0].renderers != null)
                for (int i = 0; i < levels[0].renderers.Length; i++)
                {
                    var rr = levels[0].renderers[i]; if (rr == null) continue;
                    var mf = rr.GetComponent<MeshFilter>();
                    if (mf != null && mf.sharedMesh != null && mf.sharedMesh.vertexCount > 0) { drawsNothing = true; break; }
                }
            if (drawsNothing) return false;   // an authored highest detail is never overridden
            var alive = new List<Renderer>();
            // Candidates are every MeshRenderer under the whole piece, inactive and debris
            // children included, not only those already in this group.
            foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr == null) continue;
                var mf = mr.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null && mf.sharedMesh.vertexCount > 0) alive.Add(mr);
            }
            // With no meshed renderer anywhere, the group stays as it was.
            if (alive.Count == 0) return false;
            // Only level 0 is replaced; lower levels keep their renderers and screen-height
            // thresholds. SetLODs is what applies the edited array to the group.
            levels[0].renderers = alive.ToArray();
            try { lod.SetLODs(levels); }
            catch (Exception ex) { MagiaLog.Site("Piece418.LodSet", ex); return false; }
            return true;
        }

        internal static Material KeepTexSwap(Material src)
        {
            if (src == null) return null;
            // The base is the stone_wall_2x1 piece material, falling back to woodwall. Without
            // either, null is returned and Prepare leaves the slot unchanged.
            var baseMat = MagiaWyglad981.PieceMat("stone_wall_2x1");
            if (baseMat == null || baseMat.shader == null) baseMat = MagiaWyglad981.PieceMat("woodwall");
            if (baseMat == null || baseMat.shader == null) return null;
            // The source texture wins; when the source has none, the base material's texture is
            // used.
            Texture mainTex = src.HasProperty("_MainTex") ? src.GetTexture("_MainTex") : null;
            if (mainTex == null && baseMat.HasProperty("_MainTex")) mainTex = baseMat.GetTexture("_MainTex");
            // The tint property depends on the base shader: Custom/Piece yields null and no tint
            // is copied, any other shader copies _Color.
            string tintProp = MagiaPieceMat4114Rules.TintProperty(baseMat.shader.name);
            bool hadTint = false; Color tintVal = Color.white;
            if (tintProp != null && src.HasProperty(tintProp))
            {
                tintVal = src.GetColor(tintProp);
                hadTint = true;
            }
            string swapKey = baseMat.GetInstanceID() + "|" + (mainTex != null ? mainTex.GetInstanceID() : 0)
                + "|" + (hadTint ? tintVal.r.ToString("0.00") + tintVal.g.ToString("0.00") + tintVal.b.ToString("0.00") : "-");
            Material cached;
            // Cached materials are shared by every slot with the same key, so a later change to
            // one shows on all of them.
            if (s_shaderSwap.TryGetValue(swapKey, out cached)) return cached;
            var instMat = new Material(baseMat) { name = "MR4114_material" };
            if (mainTex != null && instMat.HasProperty("_MainTex")) instMat.SetTexture("_MainTex", mainTex);
            if (hadTint && instMat.HasProperty(tintProp)) instMat.SetColor(tintProp, tintVal);
            // The swap builds a brand-new material, so its ripple is zeroed here.
            MagiaPieceRipple937.Zero(instMat);
            s_shaderSwap[swapKey] = instMat;
            return instMat;
        }

        /// <summary>Replaces a readable mesh whose whole colour array is near-black
        /// with a copy whose vertex colours are white.</summary>
        private static void TryLift(MeshFilter mf, string id)
        {
            // Meshes that are not readable cannot expose their colours, so they are only counted
            // in Unreadable.
            var mesh = mf.sharedMesh;
            if (mesh == null || !mesh.isReadable)
            {
                if (mesh != null) Unreadable++;
                return;
            }
            Color[] colors = null;
            try { colors = mesh.colors; }
            catch (Exception ex) { MagiaLog.Site("Piece418.Kolory", ex); Unreadable++; return; }
            // Meshes with no colour array, or with one whose length differs from the vertex count,
            // are left alone.
            if (colors == null || colors.Length != mesh.vertexCount || colors.Length == 0) return;
            float sum = 0f;
            // Mean of Unity's per-vertex grayscale: 1000 vertices summing to 50 give 0.05, which
            // lifts.
            for (int i = 0; i < colors.Length; i++) sum += colors[i].grayscale;
            if (!ShouldLift(sum / colors.Length)) return;
            // The lift works on a copy assigned to this filter only, so other filters sharing the
            // original mesh keep their colours.
            var lifted = UnityEngine.Object.Instantiate(mesh);
            lifted.name = mesh.name + "_419";
            for (int i = 0; i < colors.Length; i++) colors[i] = Color.white;
            lifted.colors = colors;
            mf.sharedMesh = lifted;
            FixedVerts++;
            Note(id + ": czarne kolory wierzchołków");
        }

        /// <summary>
        /// Besides clone ids recognised by MagiaMlotek4209Rules, ids containing WardGun or
        /// SwietlistyEmblemat, in any case, are not expected to carry a recipe.
        /// </summary>
        private static bool IntentionalNoRecipe(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            // Clones carry no recipe by design.
            if (MagiaMlotek4209Rules.IsClone(id)) return true;
            if (id.IndexOf("WardGun", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (id.IndexOf("SwietlistyEmblemat", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
        private static bool IntentionalNoIcon(string id)
        {
            return !string.IsNullOrEmpty(id) && id.IndexOf("SwietlistyEmblemat", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void Note(string text)
        {
            // Notes past 80 are dropped silently, so OnReady's remaining-notes count never exceeds
            // 56.
            if (Notes.Count < 80) Notes.Add(text);
        }

        /// <summary>
        /// Checks the rule lists and the pure predicates without touching the scene. Every listed
        /// prefab needs a non-empty prefab and display name and must be unique, and fixed samples
        /// must give the expected answers. why receives either ok with the number of unique prefabs
        /// or the list of failures.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            int fail = 0;
            var sb = new System.Text.StringBuilder();
            var seen = new HashSet<string>();
            void One(string prefab, string name)
            {
                if (string.IsNullOrEmpty(prefab) || string.IsNullOrEmpty(name)) { fail++; sb.Append("pusta nazwa; "); return; }
                // Each repeat counts as a separate failure and names the prefab in the message.
                if (!seen.Add(prefab)) { fail++; sb.Append("podwójny " + prefab + "; "); }
            }
            foreach (var p in MagiaBudowle938Rules.All) One(p.Prefab, p.Pl);
            foreach (var p in MagiaBudowle972Rules.All) One(p.Prefab, p.Pl);
            foreach (var c in MagiaBudowle972Rules.Clones) One(c.Prefab, c.Pl);
            foreach (var p in MagiaPalisada971Rules.All) One(p.Prefab, p.Pl);
            foreach (var b in MagiaTeczowe960Rules.Pieces) One(b.Prefab, b.Pl);
            One("MagiaRuniczna_KamienRuniczny", "Kamień runiczny");
            One("MagiaRuniczna_MenhirRuniczny", "Menhir runiczny");
            One("MagiaRuniczna_StudniaOdyna", "Studnia Odyna");
            bool haveBlack = false, haveGroove = false;
            // Both blackmarble corner stair variants must appear as vanilla sources in
            // MagiaBudowle938Rules.
            foreach (var e in MagiaBudowle938Rules.All)
            {
                if (e.Vanilla == "blackmarble_stair_corner") haveBlack = true;
                if (e.Vanilla == "blackmarble_stair_corner_left") haveGroove = true;
            }
            if (!haveBlack || !haveGroove) { fail++; sb.Append("brak schodów narożnych; "); }
            if (!ShouldLift(0.05f) || ShouldLift(0.80f) || ShouldLift(-1f)) { fail++; sb.Append("próg czerni; "); }
            if (!DebrisName("TopDestruction_Shingles") || !DebrisName("Stair_broken_Cube")
                || !DebrisName("Ashwood_door_broken_Cube")
                || DebrisName("Model") || DebrisName("New")) { fail++; sb.Append("rozkład; "); }
            if (!BadShader("Standard") || !BadShader("Hidden/InternalErrorShader") || BadShader("Custom/Piece")) { fail++; sb.Append("shader; "); }
            if (!EmissionTooWhite(1f, 1f, 1f) || EmissionTooWhite(0.10f, 0.17f, 0.32f)) { fail++; sb.Append("świecenie; "); }
            // seen.Count counts unique prefabs only, so duplicates are not included in the ok
            // message.
            why = fail == 0 ? "ok (" + seen.Count + " elementów)" : sb.ToString();
            return fail == 0;
        }
    }
}
