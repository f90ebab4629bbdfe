/*
 * Builds two plant prefabs once the game's own prefabs are available: a fern made from an embedded
 * model, and a pickable glowing tuft cloned from a pickable donor. Each is registered both as
 * world vegetation and as a prefab, and a ring component is attached to the tree prefab. Register
 * adds the translations and subscribes OnVanilla, which unsubscribes itself and is guarded by
 * s_built so the build runs once. OnVanilla sets Gfx before any builder runs; the builders, the
 * atlas code and the item icon read it and skip textures, materials and icons when it is false.
 * The counters Made, VegAdded and TreesHooked only feed the summary log.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaRosliny971
    {
        /// <summary>
        /// Set at the start of OnVanilla so that a second call returns before anything is rebuilt.
        /// </summary>
        private static bool s_built;
        /// <summary>
        /// Counts prefabs that went through Publish, including those whose vegetation registration
        /// failed. The summary log prints it against 2.
        /// </summary>
        internal static int Made;
        /// <summary>
        /// Incremented only when ZoneManager.AddCustomVegetation returns true.
        /// </summary>
        internal static int VegAdded;      // roślinność rozsiana w świecie

        /// <summary>
        /// Incremented on each HookTree call that finds the tree prefab. The log checks only
        /// whether it is above zero.
        /// </summary>
        internal static int TreesHooked;
        /// <summary>Czy jest grafika (fałsz na serwerze bez grafiki).</summary>
        internal static bool Gfx;
        /// <summary>Shader roślin, wyszukany raz.</summary>
        private static Shader s_std;

        /// <summary>
        /// Reads no entries; the placement numbers come from MagiaRosliny971Rules in Publish.
        /// </summary>
        internal static void Bind(ConfigFile cfg) { }

        /// <summary>
        /// The order is translations, then the prefab event, then the fern patch. An exception at
        /// any step is logged as a warning and skips the steps after it.
        /// </summary>
        internal static void Register()
        {
            try
            {
                Loc();
                // OnVanilla removes this handler itself, so it runs at most once per subscription.
                PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
                MagiaPaproc974.Patch();
            }
            catch (Exception e)
            {
                MagiaRunicznaPlugin.Log?.LogWarning("Rośliny Jotuna 971: rejestracja " + e.Message);
            }
        }

        /// <summary>
        /// Fills a Polish and an English table under the same tokens. MagiaPaproc974 adds its own
        /// entries to both before they are registered.
        /// </summary>
        private static void Loc()
        {
            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
            var pl = new Dictionary<string, string>();
            var en = new Dictionary<string, string>();
            pl["piece_mr971_paproc"] = "Runiczna Paproć"; en["piece_mr971_paproc"] = "Runic Fern";
            pl["piece_mr971_kepa"] = "Lśniąca Kępa"; en["piece_mr971_kepa"] = "Glowing Tuft";
            pl["item_mr_lsniacy_kwiat"] = "Lśniący kwiat"; en["item_mr_lsniacy_kwiat"] = "Glowing Bloom";
            pl["item_mr_lsniacy_kwiat_desc"] =
                "Kwiat z Lśniącej Kępy. Świeci nocą. Składnik eliksirów runicznych (Wunjo, Sowilo).";
            en["item_mr_lsniacy_kwiat_desc"] =
                "A bloom from the Glowing Tuft. Shines at night. Ingredient of runic elixirs (Wunjo, Sowilo).";
            MagiaPaproc974.Loc(pl, en);
            // AddTranslation takes the language name by ref, so it has to be a variable. The same
            // variable is reused for the English table.
            string lang = "Polish"; loc.AddTranslation(ref lang, pl);
            lang = "English"; loc.AddTranslation(ref lang, MagiaLoc951.EnglishTable(pl, en));
        }

        private static void OnVanilla()
        {
            // Unsubscribes before the guard, so a later firing of the event no longer reaches this
            // method.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            if (s_built)
            {
                return;
            }
            s_built = true;
            // Must be set before the builders below, because each of them reads Gfx.
            Gfx = !MagiaTeczoweMat960.NoGfx();   // serwer bez grafiki: bez tekstur

            GameObject paproc = null, kepa = null;
            // Each builder has its own try, so a failure in one still lets the other plant and the
            // tree hook go ahead.
            try { paproc = BuildPaproc(); } catch (Exception e) { MagiaLog.Site("Rosliny971.Paproc", e); }
            try { kepa = BuildKepa(); } catch (Exception e) { MagiaLog.Site("Rosliny971.Kepa", e); }
            if (paproc != null)
            {
                // A builder returns null when its model or donor is missing; that plant is then
                // neither published nor counted.
                Publish(paproc, MagiaRosliny971Rules.PaprocVeg);
            }
            if (kepa != null)
            {
                Publish(kepa, MagiaRosliny971Rules.KepaVeg);
            }
            try { HookTree(); } catch (Exception e) { MagiaLog.Site("Rosliny971.Tree", e); }
            // Example: if only the fern is built and the tree prefab is missing, this logs "1/2"
            // and "BRAK".
            MagiaRunicznaPlugin.Log?.LogInfo("Rośliny Jotuna 971: rośliny " + Made
                + "/2, roślinność świata " + VegAdded + ", krąg przy Jotunowym Drzewie " + (TreesHooked > 0 ? "tak" : "BRAK")
                + (Gfx ? "" : "; serwer bez grafiki – bez tekstur"));
        }

        /// <summary>Dopisuje roślinę do roślinności (biom i wysokość z reguł), a prefab do menedżera prefabów.</summary>
        private static void Publish(GameObject prefab, MagiaRosliny971Rules.Veg v)
        {
            // Declared outside the try so EnsureVegInZone still runs. If the config throws before
            // the object exists, it gets null and returns at once.
            CustomVegetation cv = null;
            try
            {
                VegetationConfig vc = new VegetationConfig();
                // The rules store the biome as a number, which is cast to the game's biome flags
                // here.
                vc.Biome = (Heightmap.Biome)v.Biome;
                vc.BiomeArea = Heightmap.BiomeArea.Everything;
                vc.Min = v.Min; vc.Max = v.Max;
                vc.GroupSizeMin = v.GroupMin; vc.GroupSizeMax = v.GroupMax; vc.GroupRadius = v.GroupRadius;
                vc.BlockCheck = v.BlockCheck; vc.ForcePlacement = v.ForcePlacement;
                vc.MaxTilt = v.MaxTilt; vc.MinAltitude = v.MinAlt; vc.MaxAltitude = v.MaxAlt;
                vc.ScaleMin = v.ScaleMin; vc.ScaleMax = v.ScaleMax;
                cv = new CustomVegetation(prefab, true, vc);
                // The name, the enabled flag and the prefab are written straight onto the zone
                // entry, so it matches the prefab name that EnsureVegInZone looks for.
                if (cv.Vegetation != null) { cv.Vegetation.m_name = prefab.name; cv.Vegetation.m_enable = true; cv.Vegetation.m_prefab = prefab; }
                bool added = false;
                // Has its own try, so a rejected vegetation entry still lets the prefab
                // registration below run.
                try { added = ZoneManager.Instance.AddCustomVegetation(cv); }
                catch (Exception e) { MagiaLog.Site("Rosliny971.VegAdd", e); }
                if (added)
                {
                    VegAdded++;
                }
            }
            catch (Exception e) { MagiaLog.Site("Rosliny971.Veg " + prefab.name, e); }
            // Adds the prefab only when no prefab with that name is known, so a second
            // registration is skipped.
            try { if (PrefabManager.Instance.GetPrefab(prefab.name) == null) { PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, true)); } }
            catch (Exception e) { MagiaLog.Site("Rosliny971.AddPrefab", e); }
            EnsureVegInZone(cv);
            Made++;
        }

        /// <summary>Gdy świat już wczytany (mod włączony w trakcie gry), a roślina została
        /// dodana do roślinności, wymaga także obecności w m_vegetation aktywnego ustawienia stref.</summary>
        private static void EnsureVegInZone(CustomVegetation custom)
        {
            // Returns without changes when no world is loaded (no ZoneSystem instance), or when
            // the vegetation entry was never created.
            try
            {
                ZoneSystem z = ZoneSystem.instance;
                if (z == null || z.m_vegetation == null || custom == null || custom.Vegetation == null)
                {
                    return;
                }
                string prefabName = custom.Prefab != null ? custom.Prefab.name : custom.Name;
                // An entry counts as present if it points at the same prefab object or at a prefab
                // with the same name, so a second copy is never appended.
                foreach (ZoneSystem.ZoneVegetation existing in z.m_vegetation)
                {
                    if (existing != null && existing.m_prefab != null
                        && (existing.m_prefab == custom.Prefab || existing.m_prefab.name == prefabName))
                    {
                        return;
                    }
                }
                z.m_vegetation.Add(custom.Vegetation);
                MagiaRunicznaPlugin.Log?.LogInfo("Rośliny Jotuna 971: roślinność dopisana do wczytanego świata " + prefabName);
            }
            catch (Exception e)
            {
                MagiaLog.Site("Rosliny971.VegEnsure", e);
            }
        }

        /// <summary>
        /// The ring component is added only once per prefab. Every instance of the tree spawned
        /// later carries it.
        /// </summary>
        private static void HookTree()
        {
            GameObject tree = PrefabManager.Instance.GetPrefab("MagiaRuniczna_TeczoweDrzewo");
            if (tree == null)
            {
                MagiaLog.Once("rosliny971.drzewo", "Rośliny Jotuna 971: brak prefabu Jotunowego Drzewa – bez kręgu roślin", LogLevel.Warning);
                return;
            }
            if (tree.GetComponent<MagiaRosliny971Krag>() == null)
            {
                tree.AddComponent<MagiaRosliny971Krag>();
            }
            TreesHooked++;
        }

        // --- budowa prefabów ----------------------------------------------------

        private static GameObject Donor(string[] names)
        {
            // Tries the names in order and returns the first prefab that has a ZNetView. A lookup
            // that throws is logged and the next name is tried. Returns null when none match.
            foreach (string n in names)
            {
                try
                {
                    GameObject g = PrefabManager.Instance.GetPrefab(n);
                    if (g != null && g.GetComponent<ZNetView>() != null)
                    {
                        return g;
                    }
                }
                catch (Exception e)
                {
                    MagiaLog.Site("Rosliny971.Donor " + n, e);
                }
            }
            return null;
        }

        /// <summary>Wspólne: zdjąć LODGroup, efekty i rendery z kopii dawcy; collidery zostają tylko przy keepColliders.</summary>
        internal static void StripDonor(GameObject go, bool keepColliders)
        {
            // Passing true to DestroyImmediate lets it remove components from a prefab object, not
            // only from a scene instance.
            foreach (LODGroup l in go.GetComponentsInChildren<LODGroup>(true))
            {
                try { UnityEngine.Object.DestroyImmediate(l, true); } catch (Exception e) { MagiaLog.Site("Rosliny971.StripLod", e); }
            }
            // Destroys the whole GameObject that carries each particle system, together with its
            // children.
            foreach (ParticleSystem p in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                try { UnityEngine.Object.DestroyImmediate(p.gameObject, true); } catch (Exception e) { MagiaLog.Site("Rosliny971.StripPs", e); }
            }
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null)
                {
                    continue;
                }
                try
                {
                    // When colliders are kept, a renderer on a collider-bearing object is only
                    // disabled. Every other renderer is destroyed together with its MeshFilter.
                    if (r.GetComponent<Collider>() != null && keepColliders)
                    {
                        r.enabled = false;
                    }
                    else
                    {
                        MeshFilter mf = r.GetComponent<MeshFilter>();
                        UnityEngine.Object.DestroyImmediate(r, true);
                        if (mf != null)
                        {
                            UnityEngine.Object.DestroyImmediate(mf, true);
                        }
                    }
                }
                catch (Exception e)
                {
                    MagiaLog.Site("Rosliny971.StripR", e);
                }
            }
            // Runs after the renderer pass, so in the keepColliders=false case the renderers were
            // already destroyed and only the colliders are left to remove.
            if (!keepColliders)
            {
                foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
                {
                    try { UnityEngine.Object.DestroyImmediate(c, true); } catch (Exception e) { MagiaLog.Site("Rosliny971.StripC", e); }
                }
            }
        }

        /// <summary>
        /// Returns null when the model is missing or has no primitives, even if a donor was found.
        /// Without a donor it builds its own networked, persistent, destructible object.
        /// </summary>
        private static GameObject BuildPaproc()
        {
            GameObject donor = Donor(MagiaRosliny971Rules.PaprocDonors);
            MagiaGlb971 g = MagiaGlb971.FromResource("MagiaRuniczna.Rosliny971.RunicznaPaprocV2.glb");
            if (g == null || g.Prims.Count == 0)
            {
                MagiaLog.Once("rosliny971.paproc.glb", "Rośliny Jotuna 971: brak modelu paproci", LogLevel.Warning);
                return null;
            }

            GameObject prefab;
            Collider donorCollider = null;
            if (donor != null)
            {
                prefab = PrefabManager.Instance.CreateClonedPrefab("MagiaRuniczna_RunicznaPaproc971", donor);
                // Read from the donor before stripping. Its trigger flag and layer are copied onto
                // the new capsule below.
                donorCollider = donor.GetComponentInChildren<Collider>(true);
                // Removes every collider, so the capsule added below is the fern's only collider.
                StripDonor(prefab, false);
                DropOnDestroyed dod = prefab.GetComponent<DropOnDestroyed>();
                if (dod != null)
                {
                    // An empty table replaces the donor's loot, so destroying the fern drops
                    // nothing.
                    dod.m_dropWhenDestroyed = new DropTable();   // bez łupu dawcy
                }
            }
            else
            {
                prefab = PrefabManager.Instance.CreateEmptyPrefab("MagiaRuniczna_RunicznaPaproc971", true);
                // Any box collider on the empty prefab is removed, so the capsule below is the
                // only collider.
                BoxCollider box = prefab.GetComponent<BoxCollider>();
                if (box != null)
                {
                    UnityEngine.Object.DestroyImmediate(box, true);
                }
                ZNetView zv = prefab.GetComponent<ZNetView>();
                if (zv != null)
                {
                    zv.m_persistent = true;
                }
                if (prefab.GetComponent<Destructible>() == null)
                {
                    Destructible d = prefab.AddComponent<Destructible>();
                    // Only set when the component is added here, not when it already exists.
                    d.m_health = 5f;
                }
            }

            CapsuleCollider cap = prefab.AddComponent<CapsuleCollider>();
            // The centre 0.45 and height 0.9 put the capsule's bottom at y=0 and its top at 0.9,
            // so it stands on the ground at the pivot.
            cap.center = new Vector3(0f, 0.45f, 0f);
            cap.radius = 0.4f;
            cap.height = 0.9f;
            if (donorCollider != null)
            {
                cap.isTrigger = donorCollider.isTrigger;
                prefab.layer = donorCollider.gameObject.layer;
            }

            // Reuses the donor's HoverText when there is one, otherwise adds a new one.
            HoverText txt = prefab.GetComponent<HoverText>() ?? prefab.AddComponent<HoverText>();
            txt.m_text = "$piece_mr971_paproc";

            Mesh combined;
            // Only the first primitive is used. Its triangles are split into four lists that all
            // share the same vertex, normal and UV arrays.
            MagiaGlb971.Prim pr = g.Prims[0];
            List<int>[] buckets = FernBuckets(pr);
            List<MagiaGlb971.Prim> sub = new List<MagiaGlb971.Prim>();
            for (int i = 0; i < 4; i++)
            {
                sub.Add(new MagiaGlb971.Prim { Pos = pr.Pos, Nrm = pr.Nrm, Uv = pr.Uv, Tris = buckets[i].ToArray(), Mesh = pr.Mesh });
            }
            combined = MagiaGlb971.Build("RunicznaPaproc", sub, true, true);

            GameObject gfxRoot = new GameObject("MR971_Paproc");
            gfxRoot.transform.SetParent(prefab.transform, false);
            Material[] mats = null;
            if (Gfx)
            {
                Material pm = PlantMat("MR971_Paproc", g, pr.Material);
                // All four parts get the same material, so the hue buckets differ only in their
                // submesh split. Without graphics mats stays null and the renderers keep their
                // defaults.
                mats = new Material[4] { pm, pm, pm, pm };
            }
            // Both levels show the same mesh; only the near level casts shadows.
            Renderer lod0 = MeshChild(gfxRoot, "LOD0", combined, mats, true);
            Renderer lod1 = MeshChild(gfxRoot, "LOD1", combined, mats, false);
            LODGroup lg = gfxRoot.AddComponent<LODGroup>();
            // LOD0 is shown while the fern is over 6% of the screen height, LOD1 down to 1.5%, and
            // below that the fern is culled.
            lg.SetLODs(new LOD[] {
                new LOD(0.06f, new Renderer[] { lod0 }),
                new LOD(0.015f, new Renderer[] { lod1 })
            });
            lg.RecalculateBounds();

            MagiaRosliny971Hue sh = gfxRoot.AddComponent<MagiaRosliny971Hue>();
            sh.Cycle = true;
            // Takes the emission colour of the primitive's own material when the index is valid,
            // otherwise uses a fixed fallback colour.
            sh.Emit = g.Mats.Count > 0 && pr.Material >= 0 && pr.Material < g.Mats.Count
                ? g.Mats[pr.Material].Emit : new Color(0.55f, 0.95f, 1f);
            sh.EmitDay = 0.25f;
            sh.EmitNight = 0.8f;
            try { MagiaPaproc974.BuildItem(combined, mats != null ? mats[0] : null); } catch (Exception e) { MagiaLog.Site("Paproc974.Item", e); }
            // Uses the pickable path only when MagiaPaproc974 produced an item prefab. Otherwise
            // the fern component is added, at most once.
            if (MagiaPaproc974.ItemPrefabGo != null)
            {
                try { MagiaPaproc974.MakePickable(prefab, gfxRoot, combined, mats); } catch (Exception e) { MagiaLog.Site("Paproc974.Pickable", e); }
            }
            else if (prefab.GetComponent<MagiaPaproc974Fern>() == null)
            {
                prefab.AddComponent<MagiaPaproc974Fern>();   // best-effort: inicjalizacja itemu nie powiodła się
            }
            return prefab;
        }

        /// <summary>Podziel trójkąty paproci na cztery kubełki według średniego odcienia
        /// spójnego kawałka siatki (listka).</summary>
        private static List<int>[] FernBuckets(MagiaGlb971.Prim p)
        {
            int n = p.Pos.Length;
            int[] parent = new int[n];
            for (int i = 0; i < n; i++) parent[i] = i;
            // Path halving: each step points a node at its grandparent, which keeps the trees
            // shallow.
            Func<int, int> find = null; find = x => { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; };
            for (int k = 0; k + 2 < p.Tris.Length; k += 3)
            {
                int a = find(p.Tris[k]), b = find(p.Tris[k + 1]), c = find(p.Tris[k + 2]);
                // c's root is looked up again after b is linked, because it may have been b's
                // root. Example: if c's root was b, it is now a, and parent[a]=a keeps a as its
                // own root.
                parent[b] = a; parent[find(c)] = a;
            }
            // Odcienie uśredniane jako wektory na kole barw, kąt liczony dopiero na końcu.
            Dictionary<int, Vector2> dirs = new Dictionary<int, Vector2>();
            for (int i = 0; i < n; i++)
            {
                // Stops at the first vertex with no colour. Vertices without colours add nothing,
                // and pieces with no entry fall back to hue 0.
                if (p.Col == null || i >= p.Col.Length)
                {
                    break;
                }
                Color.RGBToHSV(p.Col[i], out float h, out _, out _);
                int cid = find(i);
                dirs.TryGetValue(cid, out Vector2 acc);
                float ang = h * Mathf.PI * 2f;
                // Example: hues 0.95 and 0.05 add up to a vector at angle 0, giving hue 0. A plain
                // mean of the two numbers would give 0.5, the opposite side of the wheel.
                dirs[cid] = acc + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
            }
            List<int>[] buckets = new List<int>[4];
            for (int i = 0; i < buckets.Length; i++) buckets[i] = new List<int>();
            for (int k = 0; k + 2 < p.Tris.Length; k += 3)
            {
                int main = find(p.Tris[k]);
                float hue = 0f;
                // A sum close to zero, for example two exactly opposite hues cancelling, has no
                // usable angle, so hue stays 0.
                if (dirs.TryGetValue(main, out Vector2 d) && d.sqrMagnitude > 1e-6f)
                {
                    // Atan2 gives -π..π, so dividing by 2π gives -0.5..0.5, and Repeat maps that
                    // to 0..1. Example: -π/2 gives -0.25, which becomes 0.75.
                    hue = Mathf.Repeat(Mathf.Atan2(d.y, d.x) / (2f * Mathf.PI), 1f);
                }
                // The result indexes a four-element array, so Bucket must return a value from 0 to
                // 3.
                int bucket = MagiaRosliny971Rules.Bucket(hue);
                // The first vertex's piece decides the bucket; after the union step all three
                // vertices share that piece.
                buckets[bucket].Add(p.Tris[k]); buckets[bucket].Add(p.Tris[k + 1]); buckets[bucket].Add(p.Tris[k + 2]);
            }
            return buckets;
        }

        /// <summary>
        /// Needs a donor that has a Pickable. The clone keeps the donor's colliders but loses its
        /// visuals, and the new grass and flowers are added under a fresh child.
        /// </summary>
        private static GameObject BuildKepa()
        {
            GameObject donor = Donor(MagiaRosliny971Rules.KepaDonors);
            if (donor == null || donor.GetComponent<Pickable>() == null)
            {
                MagiaLog.Once("rosliny971.kepa.dawca", "Rośliny Jotuna 971: brak Pickable_Dandelion – bez Lśniącej Kępy", LogLevel.Warning);
                return null;
            }
            MagiaGlb971 g = MagiaGlb971.FromResource("MagiaRuniczna.Rosliny971.LsniacaKepa.glb");
            if (g == null)
            {
                MagiaLog.Once("rosliny971.kepa.glb", "Rośliny Jotuna 971: brak modelu kępy", LogLevel.Warning);
                return null;
            }

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab("MagiaRuniczna_LsniacaKepa971", donor);
            StripDonor(prefab, true);

            Pickable pick = prefab.GetComponent<Pickable>();
            // to, co dawca chowa po zerwaniu, wyłączamy od razu
            if (pick.m_hideWhenPicked != null && pick.m_hideWhenPicked != prefab)
            {
                foreach (Renderer r in pick.m_hideWhenPicked.GetComponentsInChildren<Renderer>(true))
                {
                    r.enabled = false;
                }
            }
            pick.m_overrideName = "$piece_mr971_kepa";
            if (pick.m_itemPrefab == null)
            {
                pick.m_itemPrefab = PrefabManager.Instance.GetPrefab("Dandelion");
            }
            // A zero or negative respawn time is replaced with 300 minutes.
            if (pick.m_respawnTimeMinutes <= 0f)
            {
                pick.m_respawnTimeMinutes = 300f;
            }

            // trawa osobno, reszta (kwiaty) do wspólnego atlasu
            MagiaGlb971.Prim grass = null;
            var dec = new List<MagiaGlb971.Prim>();
            foreach (MagiaGlb971.Prim p in g.Prims)
            {
                // Primitives whose material name starts with GlowGrass are treated as grass; if
                // several match, the last one wins. Every other primitive goes into the flower
                // atlas.
                if (g.MatName(p).StartsWith("GlowGrass", StringComparison.Ordinal))
                {
                    grass = p;
                }
                else
                {
                    dec.Add(p);
                }
            }
            GameObject gfxRoot = new GameObject("MR971_Kepa");
            gfxRoot.transform.SetParent(prefab.transform, false);
            List<Renderer> lod = new List<Renderer>();

            if (grass != null)
            {
                Mesh mG = MagiaGlb971.Build("KepaTrawa", new MagiaGlb971.Prim[] { grass }, true, true);
                Material mmG = Gfx ? PlantMat("MR971_KepaTrawa", g, grass.Material) : null;
                if (mmG != null && grass.Col != null && grass.Col.Length > 0)
                {
                    // The grass material gets one flat tint: the average of its vertex colours.
                    mmG.color = Avg(grass.Col);   // jeden kolor: średnia z kolorów wierzchołków
                }
                Renderer rG = MeshChild(gfxRoot, "Trawa", mG, mmG != null ? new Material[] { mmG } : null, false);
                MagiaRosliny971Hue hG = rG.gameObject.AddComponent<MagiaRosliny971Hue>();
                hG.Emit = g.Mats[grass.Material].Emit; hG.EmitDay = 0.05f; hG.EmitNight = 0.45f;
                lod.Add(rG);
            }

            if (dec.Count > 0)
            {
                Texture2D atlas, emit;
                MagiaGlb971.Prim flowers = KepaAtlas(g, dec, out atlas, out emit);
                Mesh mk = MagiaGlb971.Build("KepaKwiaty", new MagiaGlb971.Prim[] { flowers }, true, true);
                Material mf = null;
                if (Gfx)
                {
                    mf = CutoutMat("MR971_KepaKwiaty", atlas, emit);
                    // Replaces the 0.22 that CutoutMat sets, giving the flowers a slightly higher
                    // gloss than the fern.
                    if (mf != null && mf.HasProperty("_Glossiness"))
                    {
                        mf.SetFloat("_Glossiness", 0.3f);
                    }
                }
                Renderer rK = MeshChild(gfxRoot, "Kwiaty", mk, mf != null ? new Material[] { mf } : null, false);
                MagiaRosliny971Hue hK = rK.gameObject.AddComponent<MagiaRosliny971Hue>();
                // White, because the flower colours are already baked into the emission atlas.
                hK.Emit = Color.white; hK.EmitDay = 0.18f; hK.EmitNight = 0.7f;
                // Picking hides only the flower child; the grass stays visible until the plant
                // respawns.
                pick.m_hideWhenPicked = rK.gameObject;
                try
                {
                    // When the bloom item is built, it replaces the donor's item or the Dandelion
                    // fallback as the harvest.
                    GameObject kwiat = BuildKwiat(mk, mf);
                    if (kwiat != null)
                    {
                        pick.m_itemPrefab = kwiat;
                    }
                }
                catch (Exception e) { MagiaLog.Site("Rosliny971.Kwiat", e); }
                lod.Add(rK);
            }

            LODGroup lg = gfxRoot.AddComponent<LODGroup>();
            // A single level holding both grass and flowers, culled once the tuft is below 1.2% of
            // the screen height.
            lg.SetLODs(new LOD[] { new LOD(0.012f, lod.ToArray()) });
            lg.RecalculateBounds();
            return prefab;
        }

        /// <summary>Przedmiot po zerwaniu kępy: model z siatki kwiatów, ikona renderowana z tego modelu.</summary>
        private static GameObject BuildKwiat(Mesh flowers, Material mat)
        {
            // Clones the Dandelion item, clears all its food values and marks it as a teleportable
            // material. The item is registered even when no flower mesh is given, and in that case
            // it keeps the donor's model.
            ItemConfig cfg = new ItemConfig();
            cfg.Name = "$item_mr_lsniacy_kwiat";
            cfg.Description = "$item_mr_lsniacy_kwiat_desc";
            cfg.Weight = 0.1f;
            cfg.StackSize = 50;
            CustomItem item = new CustomItem("MagiaRuniczna_LsniacyKwiat", "Dandelion", cfg);
            if (item.ItemPrefab == null || item.ItemDrop == null)
            {
                return null;
            }
            ItemDrop.ItemData.SharedData sh = item.ItemDrop.m_itemData.m_shared;
            sh.m_name = "$item_mr_lsniacy_kwiat";
            sh.m_description = "$item_mr_lsniacy_kwiat_desc";
            sh.m_food = 0f; sh.m_foodStamina = 0f; sh.m_foodEitr = 0f; sh.m_foodBurnTime = 0f; sh.m_foodRegen = 0f;
            sh.m_itemType = ItemDrop.ItemData.ItemType.Material;
            sh.m_teleportable = true;
            GameObject go = item.ItemPrefab;
            if (flowers != null)
            {   // model dawcy i jego collidery precz; na ich miejsce siatka kwiatów i prostokątny collider
                // Iterates backwards because destroying a child shifts the indices of the ones
                // after it.
                for (int i = go.transform.childCount - 1; i >= 0; i--)
                {
                    UnityEngine.Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
                }
                foreach (Collider c in go.GetComponents<Collider>())
                {
                    UnityEngine.Object.DestroyImmediate(c);
                }
                const float scl = 1.6f;
                GameObject m = new GameObject("LsniacyKwiatModel");
                m.layer = go.layer;
                m.transform.SetParent(go.transform, false);
                m.transform.localScale = Vector3.one * scl;
                // Moves the scaled mesh so its bounds centre sits at the item's origin. Example: a
                // centre of (0, 0.1, 0) at scale 1.6 gives an offset of (0, -0.16, 0).
                m.transform.localPosition = -flowers.bounds.center * scl;
                m.AddComponent<MeshFilter>().sharedMesh = flowers;
                MeshRenderer mr = m.AddComponent<MeshRenderer>();
                if (mat != null)
                {
                    mr.sharedMaterial = mat;
                }
                Vector3 sz = flowers.bounds.size * scl;
                BoxCollider bc = go.AddComponent<BoxCollider>();
                // Each side is at least 0.1, so a flat mesh still gets a collider with some
                // thickness.
                bc.size = new Vector3(Mathf.Max(0.1f, sz.x), Mathf.Max(0.1f, sz.y), Mathf.Max(0.1f, sz.z));
                if (Gfx)   // na serwerze bez grafiki RenderManager nie ma kamery – bez ikony
                {
                    try
                    {
                        RenderManager.RenderRequest req = new RenderManager.RenderRequest(go);
                        req.Rotation = Quaternion.Euler(20f, -25f, 0f);
                        req.Width = 128; req.Height = 128;
                        req.FieldOfView = 0.5f;
                        req.DistanceMultiplier = 1f;
                        Sprite ik = RenderManager.Instance.Render(req);
                        if (ik != null)
                        {
                            ik.name = "MR_Ikona_LsniacyKwiat";
                            // Replaces the donor's icon only when rendering produced a sprite.
                            sh.m_icons = new Sprite[] { ik };
                        }
                    }
                    catch (Exception e) { MagiaLog.Site("Rosliny971.KwiatIcon", e); }
                }
            }
            ItemManager.Instance.AddItem(item);
            return go;
        }

        private static Color Avg(Color32[] c)
        {
            float r = 0f, g = 0f, b = 0f;
            foreach (Color32 k in c) { r += k.r; g += k.g; b += k.b; }
            // An empty array divides by 255 instead of zero and yields black. Example: (255,0,0)
            // and (0,0,255) average to (0.5, 0, 0.5) before the gamma conversion.
            float n = Mathf.Max(1, c.Length) * 255f;
            return new Color(r / n, g / n, b / n, 1f).gamma;
        }

        /// <summary>Wszystkie części kwiatów w jeden mesh: każda para (obraz bazowy, kolor wierzchołka)
        /// dostaje własny kafel 128×128 w atlasie albedo i atlasie emisji.</summary>
        private static MagiaGlb971.Prim KepaAtlas(MagiaGlb971 glb, List<MagiaGlb971.Prim> parts,
            out Texture2D atlas, out Texture2D emit)
        {
            atlas = emit = null;
            List<long> keys = new List<long>();
            List<KeyValuePair<int, Color32>> tiles = new List<KeyValuePair<int, Color32>>();
            List<Vector3> pos = new List<Vector3>(), nrm = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> tri = new List<int>(), map = new List<int>();
            foreach (MagiaGlb971.Prim p in parts)
            {
                int baseImg = p.Material >= 0 && p.Material < glb.Mats.Count ? glb.Mats[p.Material].BaseImg : -1;
                int bv = pos.Count;
                Matrix4x4 nm = Matrix4x4.TRS(p.T, p.R, p.S).inverse.transpose;
                for (int i = 0; i < p.Pos.Length; i++)
                {
                    Color32 c = p.Col != null && i < p.Col.Length ? p.Col[i] : new Color32(255, 255, 255, 255);
                    // Base image index plus one in the high bits (so "no image", -1, becomes 0),
                    // with 8 bits each of red, green and blue below; alpha is ignored. Equal keys
                    // share one tile.
                    long key = ((long)(baseImg + 1) << 32) | ((long)c.r << 16) | ((long)c.g << 8) | c.b;
                    int k = keys.IndexOf(key);
                    if (k < 0)
                    {
                        // Tiles are numbered in the order their key first appears. The map list
                        // records each vertex's tile index in the same order as pos and uv.
                        k = keys.Count; keys.Add(key); tiles.Add(new KeyValuePair<int, Color32>(baseImg, c));
                    }
                    map.Add(k);
                    // Positions are baked into the part's TRS, so all parts end up in one shared
                    // space.
                    pos.Add(MagiaPos(p, i));
                    // Normals go through the inverse-transpose of the positions' TRS, so a
                    // non-uniform scale keeps them perpendicular, and are renormalised.
                    nrm.Add(p.Nrm != null ? nm.MultiplyVector(p.Nrm[i]).normalized : Vector3.up);
                    uv.Add(p.Uv != null ? p.Uv[i] : new Vector2(0.5f, 0.5f));
                }
                foreach (int i in p.Tris)
                {
                    // Indices are shifted by the number of vertices already added before this
                    // part.
                    tri.Add(bv + i);
                }
            }
            // A near-square grid. Example: 5 tiles give a width of ceil(√5)=3 and a height of
            // ceil(5/3)=2, i.e. a 384×256 texture.
            int side = Mathf.Max(1, tiles.Count), tiles_w = Mathf.CeilToInt(Mathf.Sqrt(side)), tiles_h = Mathf.CeilToInt((float)side / tiles_w);
            for (int i = 0; i < uv.Count; i++)
            {
                int k = map[i];
                int ax = k % tiles_w, ay = k / tiles_w;
                // Clamps each UV to 0..1 and then squeezes it into 2/128..126/128, leaving a
                // 2-pixel margin inside each 128-pixel tile so sampling stays within that tile.
                float u = Mathf.Lerp(0.015625f, 0.984375f, Mathf.Clamp01(uv[i].x));
                float v = Mathf.Lerp(0.015625f, 0.984375f, Mathf.Clamp01(uv[i].y));
                // Example: tile 4 in a 3×2 grid sits at column 1, row 1, so u=0 maps to
                // (1+0.015625)/3 ≈ 0.339.
                uv[i] = new Vector2((ax + u) / tiles_w, (ay + v) / tiles_h);
            }
            if (Gfx)
            {
                try
                {
                    // tekstury źródłowe wczytywane raz na obraz i niszczone po złożeniu atlasu
                    Dictionary<int, Texture2D> albedoSource = new Dictionary<int, Texture2D>();
                    Dictionary<int, Texture2D> emitSource = new Dictionary<int, Texture2D>();
                    // RGBA32 with a mip chain and linear=false, so the atlas is sampled as sRGB
                    // colour data.
                    Texture2D ta = new Texture2D(tiles_w * 128, tiles_h * 128, TextureFormat.RGBA32, true, false) { name = "MR971_KepaAtlas" };
                    ta.wrapMode = TextureWrapMode.Clamp;
                    ta.filterMode = FilterMode.Trilinear;
                    atlas = ta;
                    Texture2D te = new Texture2D(tiles_w * 128, tiles_h * 128, TextureFormat.RGBA32, true, false) { name = "MR971_KepaAtlasEmit" };
                    te.wrapMode = TextureWrapMode.Clamp;
                    te.filterMode = FilterMode.Trilinear;
                    emit = te;
                    Color32[] pa = new Color32[tiles_w * 128 * tiles_h * 128], pe = new Color32[pa.Length];
                    for (int a = 0; a < tiles.Count; a++)
                    {
                        int img = tiles[a].Key;
                        // The tile's vertex colour is converted with Color.gamma before it
                        // multiplies the pixels.
                        Color ln = ((Color)tiles[a].Value).gamma;
                        Texture2D src = null, esrc = null;
                        if (img >= 0)
                        {
                            if (!albedoSource.TryGetValue(img, out src))
                            {
                                src = MagiaGlb971.TexFromBytes(glb.Images[img], "kepa" + img, false, true);
                                albedoSource[img] = src;
                            }
                            int emitImg = -1;
                            // Emission comes from the last material whose base image is this one;
                            // -1 means the tile has no emission image.
                            foreach (MagiaGlb971.Mat mm in glb.Mats)
                            {
                                if (mm.BaseImg == img)
                                {
                                    emitImg = mm.EmitImg;
                                }
                            }
                            if (emitImg >= 0 && !emitSource.TryGetValue(emitImg, out esrc))
                            {
                                esrc = MagiaGlb971.TexFromBytes(glb.Images[emitImg], "kepaE" + emitImg, false, true);
                                emitSource[emitImg] = esrc;
                            }
                        }
                        int ox = (a % tiles_w) * 128, oy = (a / tiles_w) * 128;
                        // Tiles without a base image get white albedo. Their emission is a fixed
                        // grey when the colour's Rec. 601 luminance is above 0.2, otherwise black,
                        // and both are then tinted by the colour.
                        bool flat = src == null;
                        // kafel bez obrazu bazowego: białe albedo, a emisja stała dla jasnych kolorów
                        float lum = 0.299f * ln.r + 0.587f * ln.g + 0.114f * ln.b;
                        for (int py = 0; py < 128; py++)
                        {
                            for (int px = 0; px < 128; px++)
                            {
                                // Samples at pixel centres, so a source of any size is resampled
                                // bilinearly onto the 128×128 tile.
                                float u = (px + 0.5f) / 128f, v = (py + 0.5f) / 128f;
                                Color bc = flat ? Color.white : src.GetPixelBilinear(u, v);
                                Color ec = flat ? (lum > 0.2f ? new Color(0.35f, 0.35f, 0.35f) : Color.black) : (esrc != null ? esrc.GetPixelBilinear(u, v) : Color.black);
                                // Row-major index into the whole atlas, with the tile's pixel
                                // offset added.
                                int d = ((oy + py) * tiles_w * 128) + ox + px;
                                // Alpha comes from the source image unchanged, which the cutout
                                // material uses as its mask.
                                pa[d] = (Color32)new Color(bc.r * ln.r, bc.g * ln.g, bc.b * ln.b, bc.a);
                                pe[d] = (Color32)new Color(ec.r * ln.r, ec.g * ln.g, ec.b * ln.b, 1f);
                            }
                        }
                    }
                    atlas.SetPixels32(pa);
                    // Builds the mipmaps and drops the CPU copy of the pixels. After that the
                    // source textures are no longer needed and are destroyed.
                    atlas.Apply(true, true);
                    emit.SetPixels32(pe);
                    emit.Apply(true, true);
                    foreach (Texture2D t in albedoSource.Values)
                    {
                        if (t != null) UnityEngine.Object.Destroy(t);
                    }
                    foreach (Texture2D t in emitSource.Values)
                    {
                        if (t != null) UnityEngine.Object.Destroy(t);
                    }
                }
                catch (Exception e) { MagiaLog.Site("Rosliny971.Atlas", e); }
            }
            // The merged primitive has no vertex colours; the colours now live only in the atlas.
            return new MagiaGlb971.Prim { Pos = pos.ToArray(), Nrm = nrm.ToArray(), Uv = uv.ToArray(), Tris = tri.ToArray(), Mesh = "KepaKwiaty" };
        }

        private static Vector3 MagiaPos(MagiaGlb971.Prim p, int i)
        {
            return Matrix4x4.TRS(p.T, p.R, p.S).MultiplyPoint3x4(p.Pos[i]);
        }

        // --- materiały ------------------------------------------------------------

        private static Shader Std()
        {
            // The lookup result is cached. If nothing is found, s_std stays null and the next call
            // searches again, but each log line is written only once.
            if (s_std != null)
            {
                return s_std;
            }
            s_std = Shader.Find("Standard");
            if (s_std == null)
            {
                s_std = MagiaWyglad979.GameShader(MagiaWyglad979Rules.PlantShaderDonors);
            }
            if (s_std == null)
            {
                s_std = Shader.Find("Custom/Piece");
            }
            if (s_std == null)
            {
                s_std = MagiaWyglad979.GameShader(MagiaWyglad979Rules.PieceShaderDonors);
            }
            if (s_std == null)
            {
                MagiaLog.Once("rosliny979.shader", "Rośliny Jotuna 971: brak shadera dla roślin – paproć i kępa bez materiału", LogLevel.Warning);
            }
            else
            {
                MagiaLog.Once("rosliny979.shaderok", "Rośliny Jotuna 971: shader roślin: " + s_std.name, LogLevel.Info);
            }
            return s_std;
        }

        /// <summary>
        /// Returns null when no shader is available, and callers then leave their renderers without
        /// materials. Properties are set only if the shader has them, so fallback shaders are
        /// accepted.
        /// </summary>
        internal static Material CutoutMat(string name, Texture2D albedo, Texture2D emitMap)
        {
            Shader sh = Std();
            if (sh == null)
            {
                return null;
            }
            Material m = new Material(sh) { name = name };
            if (albedo != null)
            {
                m.mainTexture = albedo;
            }
            if (m.HasProperty("_Mode"))
            {
                // In the Standard shader, mode 1 is Cutout; the tag, keywords, blend values and
                // queue below match that mode.
                m.SetFloat("_Mode", 1f);
            }
            m.SetOverrideTag("RenderType", "TransparentCutout");
            m.EnableKeyword("_ALPHATEST_ON");
            m.DisableKeyword("_ALPHABLEND_ON");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            if (m.HasProperty("_Cutoff"))
            {
                m.SetFloat("_Cutoff", 0.4f);
            }
            if (m.HasProperty("_SrcBlend"))
            {
                // Source One with destination Zero writes opaque pixels, and fragments below the
                // 0.4 cutoff are discarded.
                m.SetInt("_SrcBlend", 1);
            }
            if (m.HasProperty("_DstBlend"))
            {
                m.SetInt("_DstBlend", 0);
            }
            if (m.HasProperty("_ZWrite"))
            {
                m.SetInt("_ZWrite", 1);
            }
            if (m.HasProperty("_Cull"))
            {
                // 2 culls back faces, so each face is drawn from one side only.
                m.SetInt("_Cull", 2);
            }
            m.renderQueue = 2450;   // AlphaTest
            if (m.HasProperty("_Metallic"))
            {
                m.SetFloat("_Metallic", 0f);
            }
            if (m.HasProperty("_Glossiness"))
            {
                m.SetFloat("_Glossiness", 0.22f);   // liście matowe, nie lakierowane
            }
            if (m.HasProperty("_Color"))
            {
                m.SetColor("_Color", Color.white);
            }
            // Emission is enabled only when there is both a map and an _EmissionMap property.
            // Excluding the material from global illumination keeps the glow local.
            if (emitMap != null && m.HasProperty("_EmissionMap"))
            {
                m.SetTexture("_EmissionMap", emitMap);
                m.SetColor("_EmissionColor", Color.white);
                m.EnableKeyword("_EMISSION");
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            }
            return m;
        }

        /// <summary>Materiał rośliny z albedo i emisją jej własnego materiału z modelu.</summary>
        private static Material PlantMat(string name, MagiaGlb971 glb, int matIndex)
        {
            Texture2D a = null, e = null;
            if (matIndex >= 0 && matIndex < glb.Mats.Count)
            {
                MagiaGlb971.Mat m = glb.Mats[matIndex];
                if (m.BaseImg >= 0 && m.BaseImg < glb.Images.Count)
                {
                    a = MagiaGlb971.TexFromBytes(glb.Images[m.BaseImg], name, false, false);
                }
                if (m.EmitImg >= 0 && m.EmitImg < glb.Images.Count)
                {
                    e = MagiaGlb971.TexFromBytes(glb.Images[m.EmitImg], name + "_E", false, false);
                }
            }
            return CutoutMat(name, a, e);
        }

        /// <summary>
        /// The child takes its parent's layer. Receiving shadows is always on; casting shadows
        /// follows the flag.
        /// </summary>
        internal static Renderer MeshChild(GameObject parent, string name, Mesh mesh, Material[] mats, bool shadows)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            child.layer = parent.layer;
            MeshFilter mf = child.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            MeshRenderer mr = child.AddComponent<MeshRenderer>();
            // A single material is repeated for every submesh. Example: a four-submesh mesh with
            // one material gets that material in all four slots.
            if (mats != null && mats.Length == 1 && mesh != null && mesh.subMeshCount > 1)
            {
                Material[] shared = new Material[mesh.subMeshCount];
                for (int i = 0; i < shared.Length; i++) shared[i] = mats[0];
                mats = shared;
            }
            if (mats != null)
            {
                mr.sharedMaterials = mats;
            }
            mr.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = true;
            return mr;
        }
    }
}
