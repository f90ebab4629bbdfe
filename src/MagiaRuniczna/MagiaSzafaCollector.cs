/*
 * Adds a hammer-built wardrobe collector piece. Bind registers settings for its recipe and range.
 * Register adds Polish and English texts, then waits for vanilla prefabs. Build then clones a
 * vanilla piece that has a container, replaces its visuals with a generated model and hands it to
 * Jotunn's PieceManager. OnVanilla unsubscribes itself, so each Register call leads to at most one
 * Build. Prefab and Registered are set only when Build reaches its end, so an early return leaves
 * them null and false.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Kolektor szafy w młotku: [E] przenosi ekwipunek do pobliskich szaf.</summary>
    internal static class MagiaSzafaCollector
    {
        internal static ConfigEntry<string> RecipeCfg;
        internal static ConfigEntry<float> RangeCfg;
        internal static GameObject Prefab;
        internal static bool Registered;

        /// <summary>
        /// Falls back to the same text as the setting's default when Bind has not run, so Build
        /// still gets a recipe whatever the call order.
        /// </summary>
        internal static string Recipe
        {
            get { return RecipeCfg == null ? "Iron:2,Resin:1,Crystal:1" : RecipeCfg.Value; }
        }
        /// <summary>
        /// 25 m is used before Bind. Once bound, the value is limited to 5–40 by its acceptable
        /// range.
        /// </summary>
        internal static float Range
        {
            get { return RangeCfg == null ? 25f : RangeCfg.Value; }
        }

        internal static void Apply(Harmony h)
        {
            MagiaSzafaCollectorPatches.Apply(h);
        }

        internal static void Bind(ConfigFile cfg)
        {
            RecipeCfg = cfg.Bind(
                "12 - Szafa sortujaca (synchronizowane)",
                "SzafaKolektorPrzepisV1",
                "Iron:2,Resin:1,Crystal:1",
                new ConfigDescription(
                    "0.40.726: koszt Kolektora (Iron×2, Resin×1, Crystal×1).",
                    null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // The stored value is replaced by whatever MagiaSzafaRules.MigrateRecipeIfLegacy
            // returns for it, given the older recipe text and the current default.
            RecipeCfg.Value = MagiaSzafaRules.MigrateRecipeIfLegacy(
                RecipeCfg.Value, "Wood:12,Iron:8,Bronze:4,Tar:2", "Iron:2,Resin:1,Crystal:1");
            RangeCfg = cfg.Bind(
                "12 - Szafa sortujaca (synchronizowane)",
                "SzafaKolektorZasiegV1",
                25f,
                new ConfigDescription(
                    "Zasięg zbierania dropów (m).",
                    new AcceptableValueRange<float>(5f, 40f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        public static void Register()
        {
            try
            {
                CustomLocalization Loc = LocalizationManager.Instance.GetLocalization();
                string Pol = "Polish";
                Loc.AddTranslation(ref Pol, new Dictionary<string, string>
                {
                    { "piece_magiaruniczna_szafakolektor", "Kolektor szafy" },
                    { "piece_magiaruniczna_szafakolektor_desc", "Kolektor: E wrzuca ekwipunek (bez założonych i 1–8) do pobliskich Szaf. Staging „Do rozłożenia” trzyma nadmiar do ręcznego rozłożenia." },
                });
                string Eng = "English";
                Loc.AddTranslation(ref Eng, new Dictionary<string, string>
                {
                    { "piece_magiaruniczna_szafakolektor", "Wardrobe collector" },
                    { "piece_magiaruniczna_szafakolektor_desc", "Collector: E deposits inventory (except equipped and hotbar 1–8) into nearby wardrobes; also picks up drops within 25 m. Not a chest — it never holds items." },
                });
                // Prefab work is deferred to this event because Build must look up and clone
                // vanilla prefabs, which are not available yet.
                PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
            }
            catch (Exception Ex) { MagiaRunicznaPlugin.Log?.LogWarning("Kolektor: rejestracja " + Ex.Message); }
        }

        private static void OnVanilla()
        {
            // Unsubscribing first keeps a later firing of the event from building and registering
            // the piece a second time.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            try { Build(); }
            catch (Exception Ex) { MagiaRunicznaPlugin.Log?.LogError("Kolektor: " + Ex); }
        }

        private static void Build()
        {
            string Base = null;
            // Takes the first candidate that resolves to a prefab with both Piece and Container. A
            // lookup that throws is logged and the loop moves on to the next name.
            foreach (string Cand in MagiaConverterRules.BasePrefabs)
            {
                GameObject P = null;
                try { P = PrefabManager.Instance.GetPrefab(Cand); }
                catch (Exception Ex) { MagiaLog.Site("MagiaSzafaCollector.probe", Ex); }
                if (P != null && P.GetComponent<Piece>() != null && P.GetComponent<Container>() != null)
                {
                    Base = Cand;
                    break;
                }
            }
            // Without a base nothing is cloned, and Prefab and Registered keep their previous
            // values.
            if (Base == null) { MagiaRunicznaPlugin.Log?.LogError("Kolektor: brak bazy."); return; }

            PieceConfig Cfg = new PieceConfig
            {
                Name = "$piece_magiaruniczna_szafakolektor",
                Description = "$piece_magiaruniczna_szafakolektor_desc",
                PieceTable = "Hammer",
                Category = "Rune World",
                CraftingStation = "MagiaRuniczna_KragRuniczny",
                Requirements = Reqs(Recipe),
            };

            GameObject Go = PrefabManager.Instance.CreateClonedPrefab(
                "MagiaRuniczna_SzafaKolektor", Base);
            if (Go == null) { MagiaRunicznaPlugin.Log?.LogError("Kolektor: klon fail."); return; }

            // The clone's own LOD, colliders, mesh and children are removed so that only the model
            // built below shows and collides.
            LODGroup LOD = Go.GetComponent<LODGroup>();
            if (LOD != null)
            {
                UnityEngine.Object.DestroyImmediate(LOD);
            }
            Collider[] Cols = Go.GetComponents<Collider>();
            foreach (Collider Cc in Cols)
            {
                UnityEngine.Object.DestroyImmediate(Cc);
            }
            MeshRenderer MRend = Go.GetComponent<MeshRenderer>();
            if (MRend != null)
            {
                UnityEngine.Object.DestroyImmediate(MRend);
            }
            MeshFilter MF = Go.GetComponent<MeshFilter>();
            if (MF != null)
            {
                UnityEngine.Object.DestroyImmediate(MF);
            }
            // Counting down keeps the remaining indices valid while each child is destroyed on the
            // spot.
            for (int I = Go.transform.childCount - 1; I >= 0; I--)
            {
                UnityEngine.Object.DestroyImmediate(Go.transform.GetChild(I).gameObject);
            }

            // NameToLayer returns -1 for an unknown name, in which case the clone's own layer is
            // used instead.
            int Lyr = LayerMask.NameToLayer("piece");
            if (Lyr < 0)
            {
                Lyr = Go.layer;
            }
            GameObject Model;
            // If the detailed collector model throws, the simpler model is built on the same root
            // so the piece still has a visible body.
            try { Model = MagiaSzafaModel.BuildCollector(Go.transform, Lyr); }
            catch (Exception Ex)
            {
                MagiaRunicznaPlugin.Log?.LogError("Kolektor model: " + Ex);
                Model = MagiaSzafaModel.BuildSimple(Go.transform, Lyr);
            }

            Container CC = Go.GetComponent<Container>();
            if (CC != null)
            {
                CC.m_name = "$piece_magiaruniczna_szafakolektor";
                // 4 × 3 gives 12 slots; the container is open to every player.
                CC.m_width = 4;
                CC.m_height = 3;
                CC.m_privacy = Container.PrivacySetting.Public;
            }
            WearNTear W = Go.GetComponent<WearNTear>();
            if (W != null)
            {
                // All three wear states point at one model, so damage never swaps the visuals. No
                // wet variant is set.
                W.m_new = Model;
                W.m_worn = Model;
                W.m_broken = Model;
                W.m_wet = null;
                W.m_materialType = WearNTear.MaterialType.Wood;
                W.m_health = 400f;
            }
            Piece Pc = Go.GetComponent<Piece>();
            if (Pc != null)
            {
                Pc.m_name = "$piece_magiaruniczna_szafakolektor";
                Pc.m_description = "$piece_magiaruniczna_szafakolektor_desc";
                // The piece is only offered in the hammer while MagiaSzafa.Enabled is true; the
                // flag is set again when the setting changes (MagiaSzafa.Bind).
                Pc.m_enabled = MagiaSzafa.Enabled;
            }
            MagiaPieceRules.PlaceAnywhere(Pc, "Kolektor szafy");
            try { MagiaSzafaModel.RegisterCollectorPrefabRoot(Go.transform); }
            catch (Exception Ex) { MagiaLog.Site("MagiaSzafaCollector.Build#prefabMat", Ex); }
            try
            {
                // A missing or failed icon only leaves Cfg.Icon and m_icon unset; the piece is
                // still registered below.
                Sprite Ico = MagiaSzafaIcon.FromModel(Model, "KolektorIkona", 128);
                if (Ico != null)
                {
                    Cfg.Icon = Ico;
                    if (Pc != null)
                    {
                        Pc.m_icon = Ico;
                    }
                }
                MagiaRunicznaPlugin.Log?.LogInfo(
                    "Kolektor: ikona mlotka = " + MagiaSzafaIcon.Source + " (" +
                    MagiaSzafaIcon.Triangles + " tri)");
            }
            catch (Exception Ex) { MagiaLog.Site("MagiaSzafaCollector.Build#icon", Ex); }
            // The component is added before AddPiece so the prefab handed to Jotunn already
            // carries the collector behaviour.
            Go.AddComponent<MagiaSzafaCollectorPiece>();
            PieceManager.Instance.AddPiece(new CustomPiece(Go, Cfg));
            // Set last, so a non-null Prefab means every earlier step of Build completed.
            Prefab = Go;
            Registered = true;
            MagiaRunicznaPlugin.Log?.LogInfo(
                "Kolektor szafy: w młotku (klon " + Base + ", Krąg, koszt " + Recipe + ").");
        }

        /// <summary>
        /// Turns recipe text into Jotunn requirements with one entry per item name.
        /// </summary>
        private static RequirementConfig[] Reqs(string text)
        {
            List<RequirementConfig> L = new List<RequirementConfig>();
            Dictionary<string, int> R = new Dictionary<string, int>();
            foreach (KeyValuePair<string, int> E in MagiaConverterRules.Recipe(text))
                R[E.Key] = (R.TryGetValue(E.Key, out int had) ? had : 0) + E.Value;
            foreach (KeyValuePair<string, int> Kv in R)
            {
                // Amount per level is 0 and recover is true, so upgrades cost nothing extra and
                // materials are returned when the piece is removed.
                L.Add(new RequirementConfig(Kv.Key, Kv.Value, 0, true));
            }
            return L.ToArray();
        }
    }
}
