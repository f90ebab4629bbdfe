/*
 * Adds the Szafa pieces (4×4, 4×2 and 8×8) to the hammer, with costs and an on/off switch read
 * from synced, admin-only config. Bind must run first: it creates the entries, migrates old recipe
 * strings and wires change handlers. Register then adds Polish and English names and waits for
 * vanilla prefabs. At that point Build clones a vanilla piece once per size, strips it down to a
 * bare shell and puts the generated model on it. Later config changes reach the live prefabs
 * through ApplyRules and ApplyEnabled, and Prefab holds the 4×4 prefab they work on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    // Szafa sortująca: moduły 4×4, 4×2 i 8×8 w młotku, koszt z konfiguracji.
    internal static class MagiaSzafa
    {
        /// <summary>
        /// Each entry stays null until Bind runs, so the properties below fall back to built-in
        /// defaults.
        /// </summary>
        internal static ConfigEntry<bool> OnCfg;
        internal static ConfigEntry<string> RecipeCfg;
        internal static ConfigEntry<string> Recipe4x2Cfg;
        internal static ConfigEntry<string> Recipe8x8Cfg;
        internal static ConfigEntry<float> CraftRangeCfg;
        internal static GameObject Prefab;
        internal static bool Registered;
        /// <summary>
        /// When the entry is unbound, Enabled is true, so the pieces are switched on by default.
        /// </summary>
        internal static bool Enabled { get { return OnCfg == null || OnCfg.Value; } }
        internal static string Recipe { get { return RecipeCfg != null ? RecipeCfg.Value : "Iron:2,Resin:1,Crystal:1"; } }
        /// <summary>
        /// The range defaults to 30 m; the config entry limits it to 3–80.
        /// </summary>
        internal static float CraftRange { get { return CraftRangeCfg != null ? CraftRangeCfg.Value : 30f; } }

        /// <summary>
        /// Binds every entry in one section, then rewrites any stored recipe that
        /// MagiaSzafaRules.MigrateRecipeIfLegacy treats as old. The change handlers are attached
        /// last.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            OnCfg = cfg.Bind("12 - Szafa sortujaca (synchronizowane)", "SzafaSortujacaV1", true,
                new ConfigDescription("0.40.717: Szafa sortująca (moduł 4×4, multi-typ) i Kolektor w młotku.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Recipe4x2Cfg = cfg.Bind("12 - Szafa sortujaca (synchronizowane)", "Szafa4x2PrzepisV1",
                "Iron:1,Resin:1,Crystal:1",
                new ConfigDescription("0.40.733: koszt Szafy 4×2 (Iron×1, Resin×1, Crystal×1).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Recipe8x8Cfg = cfg.Bind("12 - Szafa sortujaca (synchronizowane)", "Szafa8x8PrzepisV1",
                "Iron:6,Resin:3,Crystal:2",
                new ConfigDescription("0.40.733: koszt Szafy 8×8 (Iron×6, Resin×3, Crystal×2).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            RecipeCfg = cfg.Bind("12 - Szafa sortujaca (synchronizowane)", "SzafaPrzepisV1",
                "Iron:2,Resin:1,Crystal:1",
                new ConfigDescription(
                    "0.40.726: koszt Szafy 4×4 (Iron×2, Resin×1, Crystal×1).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            CraftRangeCfg = cfg.Bind("12 - Szafa sortujaca (synchronizowane)", "SzafaIngwazZasiegV2", 30f,
                new ConfigDescription("Zasięg poboru materiałów z Szafy z Ingwaz (m).", new AcceptableValueRange<float>(3f, 80f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Each migration call takes the current value, an old recipe string and the string to
            // use instead, and the result is written back. The 4×2 and 8×8 entries each go through
            // two calls in a row, the second using the 4×4 default as its old string.
            RecipeCfg.Value = MagiaSzafaRules.MigrateRecipeIfLegacy(RecipeCfg.Value,
                "Wood:25,IronNails:15,Tar:6,Copper:4", "Iron:2,Resin:1,Crystal:1");
            Recipe4x2Cfg.Value = MagiaSzafaRules.MigrateRecipeIfLegacy(Recipe4x2Cfg.Value,
                "Wood:14,IronNails:8,Tar:3,Copper:2", "Iron:1,Resin:1,Crystal:1");
            Recipe4x2Cfg.Value = MagiaSzafaRules.MigrateRecipeIfLegacy(Recipe4x2Cfg.Value,
                "Iron:2,Resin:1,Crystal:1", "Iron:1,Resin:1,Crystal:1");
            Recipe8x8Cfg.Value = MagiaSzafaRules.MigrateRecipeIfLegacy(Recipe8x8Cfg.Value,
                "Wood:80,IronNails:48,Tar:18,Copper:12", "Iron:6,Resin:3,Crystal:2");
            Recipe8x8Cfg.Value = MagiaSzafaRules.MigrateRecipeIfLegacy(Recipe8x8Cfg.Value,
                "Iron:2,Resin:1,Crystal:1", "Iron:6,Resin:3,Crystal:2");
            // Binds the collector's settings in the same config file, before this file's handlers
            // are attached.
            MagiaSzafaCollector.Bind(cfg);
            // The handlers are added after the migrations, so the values written back above do not
            // fire ApplyRules.
            RecipeCfg.SettingChanged += (_, __) => { ApplyRules(); };
            Recipe4x2Cfg.SettingChanged += (_, __) => { ApplyRules(); };
            Recipe8x8Cfg.SettingChanged += (_, __) => { ApplyRules(); };
            // ApplyRules sets the flag on the 4×4 prefab, and ApplyEnabled sets it on the 4×2, the
            // 8×8 and the collector.
            OnCfg.SettingChanged += (_, __) => { ApplyRules(); ApplyEnabled(MagiaSzafaRules.Size4x2.Prefab); ApplyEnabled(MagiaSzafaRules.Size8x8.Prefab); ApplyEnabled("MagiaRuniczna_SzafaKolektor"); };
        }

        /// <summary>
        /// Any exception here, from the translations or the collector, is logged as a warning and
        /// not rethrown.
        /// </summary>
        public static void Register()
        {
            try
            {
                var loc = LocalizationManager.Instance.GetLocalization();
                var pl = new Dictionary<string, string>
                {
                    { "piece_magiaruniczna_szafa", "Szafa sortująca" },
                    { "piece_magiaruniczna_szafa_desc", "Moduł szafy 4×4. Wnęka: do 9 typów × 999. Ingwaz w zasięgu 30 m karmi młotek i wszystkie warsztaty. Składaj bok w bok i piętro na piętro." },
                    { "piece_magiaruniczna_szafa4x2", "Szafa sortująca 4×2" },
                    { "piece_magiaruniczna_szafa4x2_desc", "Niska szafa 4×2 – te same wnęki 0,45 m, Ingwaz, snap." },
                    { "piece_magiaruniczna_szafa8x8", "Szafa sortująca 8×8" },
                    { "piece_magiaruniczna_szafa8x8_desc", "Duża szafa 8×8 – te same wnęki 0,45 m, Ingwaz, snap." }
                };
                var en = new Dictionary<string, string>
                {
                    { "piece_magiaruniczna_szafa", "Sorting wardrobe" },
                    { "piece_magiaruniczna_szafa_desc", "4×4 wardrobe. Per niche up to 9×999. Ingwaz within 30 m feeds hammer and all workshops." },
                    { "piece_magiaruniczna_szafa4x2", "Sorting wardrobe 4×2" },
                    { "piece_magiaruniczna_szafa4x2_desc", "Short 4×2 wardrobe – same 0.45 m niches, Ingwaz, snap." },
                    { "piece_magiaruniczna_szafa8x8", "Sorting wardrobe 8×8" },
                    { "piece_magiaruniczna_szafa8x8_desc", "Large 8×8 wardrobe – same 0.45 m niches, Ingwaz, snap." }
                };
                loc.AddTranslation("Polish", pl);
                loc.AddTranslation("English", en);
                // Prefab building waits until vanilla prefabs can be cloned.
                PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
                MagiaSzafaCollector.Register();
            }
            catch (Exception ex) { MagiaRunicznaPlugin.Log?.LogWarning("Szafa: rejestracja " + ex.Message); }
        }

        private static void OnVanilla()
        {
            // Unsubscribing before building makes the build run only once, even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            try { Build(); }
            catch (Exception ex) { MagiaRunicznaPlugin.Log?.LogError("Szafa: " + ex); }
        }

        /// <summary>
        /// Uses the first name in MagiaConverterRules.BasePrefabs whose prefab exists and has a
        /// Piece as the clone base. A name that throws or is missing is skipped.
        /// </summary>
        private static void Build()
        {
            string vanillaBase = null;
            foreach (var n in MagiaConverterRules.BasePrefabs)
            {
                GameObject p = null;
                try { p = PrefabManager.Instance.GetPrefab(n); }
                catch (Exception ex) { MagiaLog.Site("MagiaSzafa.Build#probe", ex); }
                if (p == null) continue;
                if (p.GetComponent<Piece>() != null) { vanillaBase = n; break; }
            }
            // With no base found, nothing is built, Prefab stays null and Registered stays false.
            if (vanillaBase == null) { MagiaRunicznaPlugin.Log?.LogError("Szafa: brak bazy skrzyni."); return; }

            BuildOne(vanillaBase, MagiaSzafaRules.Size4x4, Recipe);
            BuildOne(vanillaBase, MagiaSzafaRules.Size4x2,
                Recipe4x2Cfg != null ? Recipe4x2Cfg.Value : "Iron:1,Resin:1,Crystal:1");
            BuildOne(vanillaBase, MagiaSzafaRules.Size8x8,
                Recipe8x8Cfg != null ? Recipe8x8Cfg.Value : "Iron:6,Resin:3,Crystal:2");
            // Registered depends only on the 4×4 prefab, the one size that sets Prefab.
            Registered = Prefab != null;
        }

        /// <summary>
        /// Clones the base, keeps its Piece and WearNTear and removes everything else that gives it
        /// looks, collision or storage. The code-built model then takes their place. If cloning
        /// fails, nothing is registered for this size.
        /// </summary>
        private static void BuildOne(string baseName, MagiaSzafaRules.SizeSpec size, string recipe)
        {
            var piece = new Jotunn.Configs.PieceConfig
            {
                Name = size.Token,
                Description = size.Token + "_desc",
                PieceTable = "Hammer",
                Category = "Rune World",
                CraftingStation = "MagiaRuniczna_KragRuniczny",
                Requirements = Reqs(recipe)
            };

            // The recipe goes into the Jotunn config above, and that config is handed to AddPiece
            // at the end.
            GameObject sz = PrefabManager.Instance.CreateClonedPrefab(size.Prefab, baseName);
            if (sz == null) { MagiaRunicznaPlugin.Log?.LogError("Szafa: klon " + size.Prefab + " się nie udał."); return; }
            var lodGroup = sz.GetComponent<LODGroup>();
            if (lodGroup != null) UnityEngine.Object.DestroyImmediate(lodGroup);
            foreach (var c in sz.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(c);
            var mr = sz.GetComponent<MeshRenderer>(); if (mr != null) UnityEngine.Object.DestroyImmediate(mr);
            var mf = sz.GetComponent<MeshFilter>(); if (mf != null) UnityEngine.Object.DestroyImmediate(mf);
            // Children are removed from the last index down, because DestroyImmediate takes each
            // one out of the child list at once.
            for (int i = sz.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(sz.transform.GetChild(i).gameObject);
            var container = sz.GetComponent<Container>();
            // Removing the Container means the clone no longer acts as the base chest's storage.
            if (container != null) UnityEngine.Object.DestroyImmediate(container);

            // NameToLayer returns -1 for an unknown name, and in that case the clone's own layer
            // is used.
            int pieceLayer = LayerMask.NameToLayer("piece");
            if (pieceLayer < 0) pieceLayer = sz.layer;
            GameObject visual;
            try
            {
                visual = MagiaSzafaModel.Build(sz.transform, pieceLayer, size.Cols, size.Rows);
            }
            catch (Exception ex)
            {
                MagiaRunicznaPlugin.Log?.LogError("Szafa: model " + size.Prefab + ": " + ex);
                // If the full model throws, the simple model is used, so the piece still gets a
                // visual.
                visual = MagiaSzafaModel.BuildSimple(sz.transform, pieceLayer, size.Cols, size.Rows);
            }

            var wnt = sz.GetComponent<WearNTear>();
            if (wnt != null)
            {
                // Using the same visual for new, worn and broken means damage never swaps the
                // mesh. With wet set to null, no wet variant is shown.
                wnt.m_new = visual;
                wnt.m_worn = visual;
                wnt.m_broken = visual;
                wnt.m_wet = null;
                wnt.m_materialType = WearNTear.MaterialType.Wood;
                wnt.m_health = 800f;
            }
            var piecePrefab = sz.GetComponent<Piece>();
            if (piecePrefab != null)
            {
                piecePrefab.m_name = size.Token;
                piecePrefab.m_description = size.Token + "_desc";
                // The enabled flag is read here; every size gets it again when the setting
                // changes.
                piecePrefab.m_enabled = Enabled;
            }
            // piecePrefab can be null here if the base had no Piece.
            MagiaPieceRules.PlaceAnywhere(piecePrefab, size.DisplayName);

            try { MagiaSzafaModel.RegisterPrefabRoot(sz.transform); } catch (Exception ex) { MagiaLog.Site("MagiaSzafa.BuildOne#prefabMat", ex); }

            // Ikona młotka z modelu Szafy — Icon i m_icon przed AddPiece.
            try
            {
                // The icon is rendered from the model at 128 px under a name that depends on the
                // size, for example "SzafaIkona_4x2".
                Sprite ikona = MagiaSzafaIcon.FromModel(visual, "SzafaIkona_" + size.Cols + "x" + size.Rows, 128);
                if (ikona != null)
                {
                    piece.Icon = ikona;
                    if (piecePrefab != null) piecePrefab.m_icon = ikona;
                }
                MagiaRunicznaPlugin.Log?.LogInfo(size.DisplayName + ": ikona mlotka = " + MagiaSzafaIcon.Source
                    + " (" + MagiaSzafaIcon.Triangles + " tri)");
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafa.BuildOne#icon", ex); }

            // The size component is added before AddPiece, so the registered prefab already
            // carries its column and row counts.
            sz.AddComponent<MagiaSzafaPiece>().SetSize(size.Cols, size.Rows);

            PieceManager.Instance.AddPiece(new Jotunn.Entities.CustomPiece(sz, piece));
            // Only the 4×4 clone is stored. ApplyRules and Registered both depend on it.
            if (size.Cols == 4 && size.Rows == 4) Prefab = sz;
            MagiaRunicznaPlugin.Log?.LogInfo(size.DisplayName + ": w młotku (" + size.Cols + "x" + size.Rows + ", koszt " + recipe + ").");
        }

        /// <summary>
        /// Each key/value pair from MagiaConverterRules.Recipe becomes one requirement: the key is
        /// the item prefab name and the value is the amount. It has no per-level cost and is set to
        /// be recovered.
        /// </summary>
        private static Jotunn.Configs.RequirementConfig[] Reqs(string text)
        {
            var list = new List<Jotunn.Configs.RequirementConfig>();
            foreach (var kv in MagiaConverterRules.Recipe(text))
                list.Add(new Jotunn.Configs.RequirementConfig(kv.Key, kv.Value, 0, true));
            return list.ToArray();
        }

        // The enabled flag goes to a built prefab other than the 4×4 one (4×2, 8×8, the
        // collector) when the setting changes; an unbuilt one is skipped.
        private static void ApplyEnabled(string prefab)
        {
            try
            {
                var go = PrefabManager.Instance.GetPrefab(prefab);
                var pc = go != null ? go.GetComponent<Piece>() : null;
                if (pc != null) pc.m_enabled = Enabled;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafa.ApplyEnabled", ex); }
        }

        /// <summary>
        /// Rebuilds the cost of the 4×4 prefab only, using Recipe, and sets its enabled flag again.
        /// It does nothing before Build has set Prefab, but Build reads the current config values
        /// anyway.
        /// </summary>
        internal static void ApplyRules()
        {
            try
            {
                if (Prefab == null) return;
                var piece = Prefab.GetComponent<Piece>();
                if (piece == null) return;
                var reqs = new List<Piece.Requirement>();
                foreach (var kv in MagiaConverterRules.Recipe(Recipe))
                {
                    // An item whose prefab is missing from the cache, or that has no ItemDrop, is
                    // left out.
                    var p = PrefabManager.Cache.GetPrefab<GameObject>(kv.Key);
                    var item = p != null ? p.GetComponent<ItemDrop>() : null;
                    if (item == null) continue;
                    reqs.Add(new Piece.Requirement { m_resItem = item, m_amount = kv.Value, m_amountPerLevel = 0, m_recover = true });
                }
                // If no item resolves, the old resources are kept, yet the enabled flag is still
                // applied.
                if (reqs.Count > 0) piece.m_resources = reqs.ToArray();
                piece.m_enabled = Enabled;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafa.ApplyRules", ex); }
        }
    }
}
