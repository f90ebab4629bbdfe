/*
 * Builds a creative hammer item with its own piece table, filled with free copies of the mod's
 * building pieces and a set of decoration props that need no crafting station. Register adds the
 * translations and subscribes two Jotunn handlers. OnVanilla creates the table and the item.
 * OnPieces runs once: it walks the Hammer and Cultivator tables, keeps the pieces whose source
 * GUID passes IsOwn against OwnGuids, clones them, and then clones the decorations. Every clone
 * ends in Publish, which sets an icon and files the piece under MR_Mlotek_Tabela. The static
 * counters feed one summary log line, and Give puts the hammer into the local player's inventory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Młotek twórczy (4209): jeden przedmiot (klon Hammer), który za darmo stawia wszystko z moda
    /// bez stacji. Elementy moda z tabel Hammer i Cultivator trafiają pod młotek jako klony (prefaby
    /// klonowane, oryginały nie są ruszane), do tego ozdoby Krainy (4177), świecące skały (4209),
    /// krzewy 4185 i czapka ozdoba. Wtyczki zewnętrzne nie wchodzą. Klony: bez składników i stacji.
    /// Krzew bez siatki, z własną strefą trafienia.
    /// </summary>
    internal static class MagiaMlotek4209
    {
        /// <summary>
        /// Set before any cloning starts, so OnPieces does its work only once, even if the event
        /// fires again or the first run throws partway through.
        /// </summary>
        private static bool s_done;
        /// <summary>
        /// Holds the table prefab so it can be kept alive across scene loads.
        /// </summary>
        private static GameObject s_table;
        internal static int Clones;        // kopie elementów moda (stawianie za darmo)
        internal static int Deco;          // ozdoby i krzewy
        /// <summary>
        /// Counts sources skipped because of an exception or because the source prefab was not
        /// found.
        /// </summary>
        internal static int Missing;
        /// <summary>
        /// The stone_wall_1x1 Piece, looked up lazily and shared by two methods: Setup copies its
        /// place effect and Placeholder uses its icon.
        /// </summary>
        private static Piece s_effectsFrom;
        private static Sprite s_placeholder; // 4209.2 ikona zastępcza
        internal static int Icons;         // ikony z renderowania
        internal static int Placeholders;  // ikony zastępcze
        internal static int OwnCount;      // GUID-y własnych wtyczek
        internal static double RegMs;      // czas rejestracji młotka (OnPiecesRegistered) [ms]
        internal static double IconMs;     // jego część: renderowanie ikon (Icon) [ms]

        /// <summary>
        /// Each token is used as a piece name and gets both a Polish and an English translation in
        /// Loc.
        /// </summary>
        private const string ShrubToken = "$mr4209_krzew";
        private const string CapToken = "$mr4209_czapka_ozdoba";
        /// <summary>
        /// Cache for OwnGuids; null until the first call.
        /// </summary>
        private static HashSet<string> s_own;

        /// <summary>
        /// Loc runs first so the tokens are translated before any piece uses them. A failure here
        /// is logged and never propagated, so the item is then simply absent.
        /// </summary>
        internal static void Register()
        {
            try
            {
                Loc();
                PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
                PieceManager.OnPiecesRegistered += OnPieces;
            }
            catch (Exception ex) { MagiaLog.Site("Mlotek4209.Register", ex); }
        }

        private static void Loc()
        {
            var pl = new Dictionary<string, string>
            {
                { "$item_mr4209_mlotek", "Młotek twórczy" },
                { "$item_mr4209_mlotek_desc", "Buduje wszystko z moda za darmo: bez materiałów i bez stołu. Rozbiórka nic nie zwraca." },
                { ShrubToken, "Trawiasty krzew" },
                { CapToken, "Fioletowa czapka (ozdoba)" }
            };
            var en = new Dictionary<string, string>
            {
                { "$item_mr4209_mlotek", "Creative hammer" },
                { "$item_mr4209_mlotek_desc", "Builds everything from the mod for free: no materials and no workbench. Taking pieces down gives nothing back." },
                { ShrubToken, "Grassy shrub" },
                { CapToken, "Violet cap (decoration)" }
            };
            // Cats, CatPl and CatEn are read by the same index, so the two name arrays need at
            // least as many entries as Cats. A shorter array throws, and Register catches it.
            for (int i = 0; i < MagiaMlotek4209Rules.Cats.Length; i++)
            {
                pl[MagiaMlotek4209Rules.CatToken(MagiaMlotek4209Rules.Cats[i])] = MagiaMlotek4209Rules.CatPl[i];
                en[MagiaMlotek4209Rules.CatToken(MagiaMlotek4209Rules.Cats[i])] = MagiaMlotek4209Rules.CatEn[i];
            }
            var loc = LocalizationManager.Instance.GetLocalization();
            // AddTranslation takes the language by ref, so a local variable is needed and is
            // reused for the second language.
            string tr = "Polish";
            loc.AddTranslation(ref tr, pl);
            tr = "English";
            // The English table is built from both dictionaries, not from en alone.
            loc.AddTranslation(ref tr, MagiaLoc951.EnglishTable(pl, en));
        }

        private static void OnVanilla()
        {
            // The handler unsubscribes itself first, so the table and the item are created only
            // once.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            try
            {
                // CanRemovePieces lets this hammer take pieces down.
                var t = new CustomPieceTable("MR_Mlotek_Tabela", new PieceTableConfig { CanRemovePieces = true });
                s_table = t.PieceTablePrefab;
                UnityEngine.Object.DontDestroyOnLoad(s_table);
                PieceManager.Instance.AddPieceTable(t);

                // The item is a clone of the vanilla Hammer. The PieceTable name must match the
                // "MR_Mlotek_Tabela" string that Publish registers pieces into.
                var item = new CustomItem("MR_Mlotek_Tworczy", "Hammer", new ItemConfig
                {
                    Name = "$item_mr4209_mlotek",
                    Description = "$item_mr4209_mlotek_desc",
                    PieceTable = "MR_Mlotek_Tabela"
                });
                // Durability and repair are turned off when the shared data exists; a missing
                // ItemDrop just skips this step.
                ItemDrop.ItemData.SharedData sh = item.ItemDrop != null ? item.ItemDrop.m_itemData.m_shared : null;
                if (sh != null) { sh.m_useDurability = false; sh.m_canBeReparied = false; }
                ItemManager.Instance.AddItem(item);
            }
            catch (Exception ex) { MagiaLog.Site("Mlotek4209.Vanilla", ex); }
        }

        private static void OnPieces()
        {
            if (s_done) return;
            s_done = true;
            var swReg = Stopwatch.StartNew();
            try
            {
                // Maps a piece's category to its name; the result feeds CategoryFor to pick the
                // target category in this table.
                var catMap = PieceManager.Instance.GetPieceCategoriesMap();
                HashSet<string> own = OwnGuids();
                foreach (string tb in new string[] { "Hammer", "Cultivator" })
                {
                    PieceTable table = PieceManager.Instance.GetPieceTable(tb);
                    // A missing table is logged once and skipped, and the other table is still
                    // processed.
                    if (table == null || table.m_pieces == null)
                    {
                        MagiaLog.Once("mlotek4209.table." + tb,
                            "[Młotek 4209] brak tablicy " + tb + " – jej elementy nie trafią do młotka twórczego",
                            LogLevel.Error);
                        continue;
                    }
                    // The loop runs over a snapshot array, not over the live list.
                    GameObject[] prefs = table.m_pieces.ToArray();
                    foreach (GameObject pf in prefs)
                    {
                        if (pf == null || MagiaMlotek4209Rules.Skip(pf.name)) continue;
                        CustomPiece cp = PieceManager.Instance.GetPiece(pf.name);
                        // Skipped when Jotunn has no CustomPiece for the name, when the piece has
                        // no source mod, or when IsOwn rejects its GUID.
                        if (cp == null || cp.SourceMod == null || !MagiaMlotek4209Rules.IsOwn(cp.SourceMod.GUID, own))
                            continue; // wtyczka zewnętrzna
                        Piece pc = pf.GetComponent<Piece>();
                        if (pc == null) continue;
                        string cat;
                        string catPl;
                        // cat stays null when there is no map or the category is not in it;
                        // CategoryFor receives that null as well.
                        cat = catMap != null && catMap.TryGetValue(pc.m_category, out catPl) ? catPl : null;
                        // Only a true result counts. False means a clone with that name already
                        // exists, or that it could not be created or registered.
                        try { if (ClonePiece(pf, MagiaMlotek4209Rules.CategoryFor(cat))) Clones++; }
                        catch (Exception ex) { Missing++; MagiaLog.Site("Mlotek4209.Clone " + pf.name, ex); }
                    }
                }
                foreach (MagiaKraina4177Rules.Prop p in MagiaKraina4177Rules.Props)
                {
                    // Props that Removed reports for their Id are left out of the hammer.
                    if (MagiaKraina4177Rules.Removed(p.Id)) continue;
                    // p.Res(0) names the model resource used for hit-box bounds. Pickable and drop
                    // components are kept here (stripPick false).
                    try { if (CloneDeco(p.Prefab, "Tworczy Kraina", p.Res(0), false, "$" + p.Token)) Deco++; }
                    catch (Exception ex) { Missing++; MagiaLog.Site("Mlotek4209.Kraina " + p.Id, ex); }
                }
                foreach (MagiaKraina4209SkalyRules.Model m in MagiaKraina4209SkalyRules.All)
                {
                    try { if (CloneDeco(m.Prefab, "Tworczy swiecace skaly", m.Res, false, null)) Deco++; }
                    catch (Exception ex) { Missing++; MagiaLog.Site("Mlotek4209.Skala " + m.Id, ex); }
                }
                foreach (MagiaKraina4185ModeleRules.Plant pl in MagiaKraina4185ModeleRules.Plants)
                {
                    try { if (Shrub(pl)) Deco++; }
                    catch (Exception ex) { Missing++; MagiaLog.Site("Mlotek4209.Krzew " + pl.Id, ex); }
                }
                // The growing cap prefab is cloned with stripPick true, so its Pickable,
                // Destructible and DropOnDestroyed components are removed and it stays pure
                // decoration. With no resource, any hit box falls back to the small default box.
                try { if (CloneDeco("MagiaRuniczna_FioletowaCzapka192_Rosnie", "Tworczy rosliny", null, true, CapToken)) Deco++; }
                catch (Exception ex) { Missing++; MagiaLog.Site("Mlotek4209.Czapka", ex); }
                // RegMs covers the whole registration, including IconMs, because Icon runs inside
                // Publish.
                RegMs = swReg.Elapsed.TotalMilliseconds;
                MagiaRunicznaPlugin.Log?.LogInfo("[Młotek 4209] młotek twórczy: rejestracja " + RegMs.ToString("0") + " ms (w tym ikony " + IconMs.ToString("0") + " ms: zrobione " + Icons + ", zastępcze " + Placeholders + "); "
                    + Clones + " kopii elementów moda (wtyczek z DLL " + OwnCount + ") (bez kosztu, bez stacji), " + Deco + " ozdób (Kraina, świecące skały, krzewy, czapka; rozmiar LOD z siatek " + LodFixed + ")"
                    + (Missing > 0 ? "; pominięte z błędem: " + Missing : "")
                    + "; przedmiot MR_Mlotek_Tworczy z księgi run (Opcje → Funkcje moda)");
            }
            catch (Exception ex) { MagiaLog.Site("Mlotek4209.Pieces", ex); }
        }

        // Identyfikatory własnych wtyczek (z BepInEx.BepInPlugin w tym zestawie).
        internal static HashSet<string> OwnGuids()
        {
            // After the first call the cached set is returned and OwnCount is not recomputed.
            if (s_own != null) return s_own;
            // Ordinal comparison makes GUID matching case-sensitive; the mod's own GUID is seeded
            // before the scan.
            var set = new HashSet<string>(StringComparer.Ordinal) { "telnoza.magiaruniczna" };
            // BepInPlugin odczytywany przez GetCustomAttributes(type, false) z każdego typu zestawu.
            Type[] tyAll = null;
            try { tyAll = typeof(MagiaRunicznaPlugin).Assembly.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException ex) { MagiaLog.Site("Mlotek4209.OwnGuids", ex); tyAll = ex.Types; }
            if (tyAll != null)
                foreach (Type ty in tyAll)
                {
                    if (ty == null) continue;
                    try
                    {
                        // inherit false means only attributes declared directly on each type are
                        // read. A type that throws is logged and the scan continues.
                        foreach (object a in ty.GetCustomAttributes(typeof(BepInEx.BepInPlugin), false))
                            if (a is BepInEx.BepInPlugin bp && !string.IsNullOrEmpty(bp.GUID))
                                set.Add(bp.GUID);
                    }
                    catch (Exception ex) { MagiaLog.Site("Mlotek4209.OwnGuids." + ty.Name, ex); }
                }
            OwnCount = set.Count;
            s_own = set;
            return set;
        }

        /// <summary>
        /// Only the clone loses its requirements and station; the source prefab is left untouched.
        /// An existing prefab under the clone name returns false, so a repeated call adds nothing.
        /// </summary>
        private static bool ClonePiece(GameObject pf, string cat)
        {
            string clone = MagiaMlotek4209Rules.Clone(pf.name);
            if (PrefabManager.Instance.GetPrefab(clone) != null) return false;
            GameObject go = PrefabManager.Instance.CreateClonedPrefab(clone, pf);
            if (go == null) return false;
            Piece pc = go.GetComponent<Piece>();
            // An empty array, not null, so placing the piece costs no materials.
            pc.m_resources = new Piece.Requirement[0];
            pc.m_craftingStation = null;
            return Publish(go, cat);
        }

        private static bool CloneDeco(string srcName, string cat, string glbRes, bool stripPick, string token)
        {
            GameObject pf = PrefabManager.Instance.GetPrefab(srcName);
            // Counted in Missing here and returned without throwing, so the caller's catch does
            // not count it a second time.
            if (pf == null) { Missing++; MagiaLog.Once("mlotek4209.src." + srcName, "[Młotek 4209] brak prefabu " + srcName + " – pominięty w młotku twórczym", LogLevel.Error); return false; }
            string clone = MagiaMlotek4209Rules.Clone(srcName);
            if (PrefabManager.Instance.GetPrefab(clone) != null) return false;
            GameObject go = PrefabManager.Instance.CreateClonedPrefab(clone, pf);
            if (go == null) return false;
            // LOD sizes are fixed before the icon is rendered in Publish.
            FixLods(go);
            if (stripPick)
            {
                // The second argument true is Unity's allowDestroyingAssets flag, passed on every
                // DestroyImmediate here. Inactive children are searched too.
                foreach (var p in go.GetComponentsInChildren<Pickable>(true))
                    UnityEngine.Object.DestroyImmediate(p, true);
                foreach (var d in go.GetComponentsInChildren<Destructible>(true))
                    UnityEngine.Object.DestroyImmediate(d, true);
                foreach (var d in go.GetComponentsInChildren<DropOnDestroyed>(true))
                    UnityEngine.Object.DestroyImmediate(d, true);
            }
            HoverText ht = go.GetComponent<HoverText>();
            // The name comes first from the token, then from non-empty HoverText, then from the
            // source name. For example, rocks pass a null token, so a rock with hover text is
            // named by that text.
            string name = token ?? (ht != null && !string.IsNullOrEmpty(ht.m_text) ? ht.m_text : srcName);
            // HoverText is removed only after its text has been read for the name.
            if (ht != null) UnityEngine.Object.DestroyImmediate(ht, true);
            Setup(go.GetComponent<Piece>() ?? go.AddComponent<Piece>(), name);
            // A hit box is added only when no collider exists anywhere, inactive children
            // included. A null resource gives a 0.4 m cube whose centre sits 0.2 m up, spanning 0
            // to 0.4.
            if (go.GetComponentInChildren<Collider>(true) == null)
                HitBox(go, glbRes != null ? GlbBounds(glbRes)
                    : new Bounds(new Vector3(0f, 0.2f, 0f), new Vector3(0.4f, 0.4f, 0.4f)));
            return Publish(go, cat);
        }

        /// <summary>
        /// The shrub is built from an empty prefab rather than cloned. Any renderer, mesh filter or
        /// box collider it carries is removed, so only the instanced visual and the hit box remain.
        /// </summary>
        private static bool Shrub(MagiaKraina4185ModeleRules.Plant pl)
        {
            string clone = MagiaMlotek4209Rules.Clone(pl.Name);
            if (PrefabManager.Instance.GetPrefab(clone) != null) return false;
            GameObject go = PrefabManager.Instance.CreateEmptyPrefab(clone, true);
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            if (mr != null) UnityEngine.Object.DestroyImmediate(mr, true);
            MeshFilter mf = go.GetComponent<MeshFilter>();
            if (mf != null) UnityEngine.Object.DestroyImmediate(mf, true);
            BoxCollider bc = go.GetComponent<BoxCollider>();
            if (bc != null) UnityEngine.Object.DestroyImmediate(bc, true);
            ZNetView zv = go.GetComponent<ZNetView>();
            // Persistent marks the shrub's network object as one that is kept.
            if (zv != null) zv.m_persistent = true;
            // If no visual is returned, the shrub has only its hit box. FixLods runs after the
            // visual is parented, because the LOD groups come with that visual.
            GameObject vis = MagiaKraina4185Modele.Visual(pl.Id);
            if (vis != null)
            {
                GameObject v = UnityEngine.Object.Instantiate(vis, go.transform, false);
                v.name = "Krzew";
                v.SetActive(true);
                FixLods(go);
            }
            Setup(go.AddComponent<Piece>(), ShrubToken);
            // Unlike CloneDeco, the shrub always gets a hit box, sized from the plant's model
            // bounds.
            HitBox(go, GlbBounds(pl.Res));
            return Publish(go, "Tworczy rosliny");
        }

        /// <summary>
        /// Incremented once per LODGroup passed to FixLod, across all clones.
        /// </summary>
        internal static int LodFixed; // liczba LODGroup z naprawionym rozmiarem (diagnostyka)

        // LODGroup klonów: rozmiar poprawiany przez MagiaWyglad981.FixLod (liczone w LodFixed).
        private static void FixLods(GameObject go)
        {
            foreach (LODGroup g in go.GetComponentsInChildren<LODGroup>(true))
            {
                MagiaWyglad981.FixLod(g, g.transform);
                LodFixed++;
            }
        }

        /// <summary>
        /// Clears cost, station and every placement restriction so the piece can be placed
        /// anywhere, including dungeons and water. The biome is set to None.
        /// </summary>
        private static void Setup(Piece p, string name)
        {
            p.m_name = name;
            p.m_description = "";
            p.m_resources = new Piece.Requirement[0];
            p.m_craftingStation = null;
            p.m_groundPiece = false;
            p.m_groundOnly = false;
            p.m_cultivatedGroundOnly = false;
            p.m_notOnFloor = false;
            p.m_notOnWood = false;
            p.m_onlyInTeleportArea = false;
            p.m_allowedInDungeons = true;
            p.m_clipGround = true;
            p.m_clipEverything = false;
            p.m_noInWater = false;
            p.m_noClipping = false;
            p.m_canBeRemoved = true;
            p.m_onlyInBiome = Heightmap.Biome.None;
            // The wall's place effect is shared by reference. If the wall prefab is missing, the
            // piece keeps whatever place effect it already had.
            if (s_effectsFrom == null)
            {
                GameObject wallPf = PrefabManager.Instance.GetPrefab("stone_wall_1x1");
                s_effectsFrom = wallPf != null ? wallPf.GetComponent<Piece>() : null;
            }
            if (s_effectsFrom != null)
                p.m_placeEffect = s_effectsFrom.m_placeEffect;
        }

        // Strefa trafienia: dziecko z BoxColliderem na warstwie piece_nonsolid, boki co najmniej 0,3.
        private static void HitBox(GameObject go, Bounds b)
        {
            // Each axis is clamped to at least 0.3; for example, bounds of 0.1 × 0.8 × 0.2 give a
            // box of 0.3 × 0.8 × 0.3. If the layer is not found, the box stays on the default
            // layer.
            GameObject hit = new GameObject("MR_Mlotek_Trafienie");
            hit.transform.SetParent(go.transform, false);
            int layer = LayerMask.NameToLayer("piece_nonsolid");
            if (layer >= 0) hit.layer = layer;
            BoxCollider bc = hit.AddComponent<BoxCollider>();
            bc.center = b.center;
            bc.size = new Vector3(Mathf.Max(0.3f, b.size.x), Mathf.Max(0.3f, b.size.y), Mathf.Max(0.3f, b.size.z));
        }

        private static Bounds GlbBounds(string res)
        {
            try
            {
                // Bounds come from the model's primitives. A model with no primitives, or a load
                // that throws, falls back to a 1 m cube resting on the origin, spanning 0 to 1 in
                // y.
                MagiaGlb971 g = MagiaGlb971.FromResource(res);
                if (g != null && g.Prims.Count > 0)
                    return g.BoundsOf(null, true);
            }
            catch (Exception ex) { MagiaLog.Site("Mlotek4209.Bounds", ex); }
            return new Bounds(new Vector3(0f, 0.5f, 0f), Vector3.one);
        }

        /// <summary>
        /// An icon is made only when the piece has none. If AddPiece fails, the piece is not put
        /// into the table and false is returned.
        /// </summary>
        private static bool Publish(GameObject go, string cat)
        {
            Piece p = go.GetComponent<Piece>();
            if (p.m_icon == null) Icon(go, p);
            CustomPiece cp = new CustomPiece(go, "MR_Mlotek_Tabela", false) { Category = cat };
            if (!PieceManager.Instance.AddPiece(cp)) return false;
            PieceManager.Instance.RegisterPieceInPieceTable(go, "MR_Mlotek_Tabela", cat);
            return true;
        }

        // 4209.2: ikona z renderowania; materiał Krainy (MatFor) podmieniany na czas renderowania
        // i przywracany. Bez ikony: zastępcza.
        private static void Icon(GameObject go, Piece p)
        {
            var swIcon = Stopwatch.StartNew();
            if (!MagiaTeczoweMat960.NoGfx())
            {
                Renderer[] rends = null;
                Material[][] was = null;
                try
                {
                    Material m = MagiaKraina4177.MatFor(go.name);
                    if (m != null)
                    {
                        rends = go.GetComponentsInChildren<Renderer>(true);
                        // was is indexed in step with rends. Null renderers leave null entries,
                        // which the restore loop skips.
                        was = new Material[rends.Length][];
                        for (int i = 0; i < rends.Length; i++)
                            if (rends[i] != null)
                            {
                                was[i] = rends[i].sharedMaterials;
                                // Setting sharedMaterial puts the single material m on each
                                // renderer for the render; the full sharedMaterials arrays saved
                                // above are put back afterwards.
                                rends[i].sharedMaterial = m;
                            }
                    }
                }
                catch (Exception ex) { MagiaLog.Site("Mlotek4209.IconMat " + go.name, ex); }
                try
                {
                    p.m_icon = RenderManager.Instance.Render(new RenderManager.RenderRequest(go)
                    {
                        Rotation = Quaternion.Euler(22f, -38f, 0f), Width = 128, Height = 128,
                        FieldOfView = 0.55f, DistanceMultiplier = 0.9f
                    });
                }
                catch (Exception ex) { MagiaLog.Site("Mlotek4209.Icon " + go.name, ex); }
                finally
                {
                    // The finally block restores the materials even when Render throws, so the
                    // prefab keeps its own materials afterwards.
                    if (rends != null)
                        for (int i = 0; i < rends.Length; i++)
                        {
                            try { if (rends[i] != null && was[i] != null) rends[i].sharedMaterials = was[i]; }
                            catch (Exception ex) { MagiaLog.Site("Mlotek4209.IconMatBack " + go.name, ex); }
                        }
                }
                if (p.m_icon != null)
                {
                    Icons++;
                }
                else
                {
                    MagiaLog.Once("mlotek4209.icon." + go.name,
                        "[Młotek 4209] brak ikony " + go.name + " – ikona zastępcza", LogLevel.Warning);
                }
            }
            // Reached with no icon when graphics are off or the render failed or returned nothing.
            if (p.m_icon == null)
            {
                p.m_icon = Placeholder();
                if (p.m_icon != null) Placeholders++;
            }
            IconMs += swIcon.Elapsed.TotalMilliseconds;
        }

        private static Sprite Placeholder()
        {
            // The first result is cached and reused for every later piece.
            if (s_placeholder != null) return s_placeholder;
            try
            {
                if (s_effectsFrom == null)
                {
                    GameObject wallPf = PrefabManager.Instance.GetPrefab("stone_wall_1x1");
                    s_effectsFrom = wallPf != null ? wallPf.GetComponent<Piece>() : null;
                }
                // The wall's icon is preferred; the grey 4×4 texture is made only when the wall or
                // its icon is missing.
                if (s_effectsFrom != null && s_effectsFrom.m_icon != null)
                    return s_placeholder = s_effectsFrom.m_icon;
                Texture2D tex = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "MR_Mlotek_IkonaZastepcza" };
                var px = new Color32[16];
                for (int i = 0; i < 16; i++) px[i] = new Color32(128, 128, 128, 255);
                tex.SetPixels32(px);
                tex.Apply(false, false);
                s_placeholder = Sprite.Create(tex, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
                s_placeholder.name = "MR_Mlotek_IkonaZastepcza";
            }
            catch (Exception ex) { MagiaLog.Site("Mlotek4209.Placeholder", ex); }
            // If creation throws, this is null, Publish goes on with no icon, and Placeholders is
            // not incremented.
            return s_placeholder;
        }

        /// <summary>
        /// Returns a message in English or Polish for the caller to show, and gives at most one
        /// hammer.
        /// </summary>
        internal static string Give()
        {
            bool en = MagiaLang.En;
            try
            {
                Player p = Player.m_localPlayer;
                Inventory inv = p != null ? p.GetInventory() : null;
                if (inv == null) return en ? "No character." : "Brak postaci.";
                // The inventory is searched by the item's name token, so any hammer already held
                // blocks a second one.
                if (inv.GetItem("$item_mr4209_mlotek") != null)
                    return en ? "You already have the creative hammer." : "Masz już młotek twórczy.";
                GameObject pf = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("MR_Mlotek_Tworczy") : null;
                ItemDrop idtem = pf != null ? pf.GetComponent<ItemDrop>() : null;
                if (idtem == null)
                {
                    MagiaLog.Once("mlotek4209.item", "[Młotek 4209] brak przedmiotu MR_Mlotek_Tworczy w ObjectDB", LogLevel.Error);
                    return en ? "Creative hammer is missing (see log)." : "Brak młotka twórczego (zobacz dziennik).";
                }
                // The ObjectDB item data is cloned, then set to a stack of one at full durability,
                // with its drop prefab pointing back at the ObjectDB prefab.
                ItemDrop.ItemData it = idtem.m_itemData.Clone();
                it.m_dropPrefab = pf;
                it.m_stack = 1;
                it.m_durability = it.GetMaxDurability();
                // If the space check fails, AddItem is not called; either failure gives the
                // no-room message.
                if (!inv.CanAddItem(it, 1) || !inv.AddItem(it))
                    return en ? "No room in the inventory." : "Brak miejsca w ekwipunku.";
                return en ? "Creative hammer added to the inventory." : "Młotek twórczy jest w ekwipunku.";
            }
            catch (Exception ex) { MagiaLog.Site("Mlotek4209.Give", ex); return en ? "Error (see log)." : "Błąd (zobacz dziennik)."; }
        }
    }
}
