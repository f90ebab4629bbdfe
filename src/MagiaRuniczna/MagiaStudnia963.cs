/*
 * Registers Odin's Well as a hammer build piece. Register adds the Polish and English texts at
 * once, then waits for the vanilla prefabs event. Its handler clones a stone base piece, strips
 * the base's own look and collision, and lets MagiaStudnia963Model build the drawn model and body.
 * It then sets wear, piece and terrain-paint settings, adds the piece with its recipe, and logs
 * the model's state and where its assets came from. The finished prefab is kept in Prefab, which
 * SpawnAt falls back to when ZNetScene does not know the prefab name.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Studnia Odyna: budowla w młotku (zakładka „Rune World”), klon kamiennej bazy
    /// z własnym modelem z MagiaStudnia963Model.
    /// </summary>
    internal static class MagiaStudnia963
    {
        /// <summary>
        /// Set before building, so a later handler call does nothing, even when the first build
        /// returned null.
        /// </summary>
        static bool s_built;
        /// <summary>
        /// Stays null until BuildPrefab succeeds.
        /// </summary>
        internal static GameObject Prefab;
        /// <summary>
        /// Becomes 1 only after AddPiece has returned without throwing.
        /// </summary>
        internal static int Built;

        internal static void Bind(ConfigFile cfg) { }

        internal static void Register()
        {
            try
            {
                // Loc catches its own exceptions, so a failed translation still lets the
                // subscription below happen.
                Loc();
                // OnVanilla unsubscribes itself on its first call.
                PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
            }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogWarning("Studnia 963: rejestracja " + e.Message); }
        }

        /// <summary>
        /// Tłumaczenia nazwy i opisu studni (polski i angielski).
        /// </summary>
        static void Loc()
        {
            try
            {
                CustomLocalization l = LocalizationManager.Instance.GetLocalization();
                var pl = new Dictionary<string, string>();
                var en = new Dictionary<string, string>();
                pl["piece_mr963_studnia_odyna"] = "Studnia Odyna";
                en["piece_mr963_studnia_odyna"] = "Odin's Well";
                // SummonRadius is cast to int, so a fraction is cut off: a radius of 12.9 is shown
                // as 12 m.
                pl["piece_mr963_studnia_odyna_desc"] =
                    "Studnia ofiar. Użyj (E), by wybrać wydarzenie albo przywołać stwora " +
                    "– na lądzie pojawią się do " + ((int)MagiaOdyn987.SummonRadius).ToString() + " m od studni. Po przywołaniu studnia " +
                    "wybija słup energii w niebo. Koszt ofiary, odnowienie i blokada za bossa są " +
                    "widoczne od razu.";
                en["piece_mr963_studnia_odyna_desc"] =
                    "A well of offerings. Use (E) to choose an event or summon a creature – on " +
                    "land they appear within " + ((int)MagiaOdyn987.SummonRadius).ToString() + " m of the well. On a summon the well shoots " +
                    "a beam of energy into the sky. The offering cost, cooldown and boss lock " +
                    "are shown at once.";
                // AddTranslation takes the language name by ref, so it has to be held in a local
                // variable.
                string pc = "Polish";
                l.AddTranslation(ref pc, pl);
                string ec = "English";
                // The English table comes from MagiaLoc951.EnglishTable given both dictionaries,
                // not from en alone.
                l.AddTranslation(ref ec, MagiaLoc951.EnglishTable(pl, en));
            }
            catch (Exception e) { MagiaLog.Site("Studnia963.Loc", e); }
        }

        static void OnVanilla()
        {
            // Unsubscribing first means a build that throws is not repeated on later events.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            if (s_built) return;
            s_built = true;
            try
            {
                GameObject prefab = BuildPrefab();
                // On null, Prefab stays null, no piece is added, and s_built blocks any retry.
                if (prefab == null) return;
                Prefab = prefab;
                // Reqs turns the recipe text into four requirements (20 Stone, 12 FineWood, 8
                // Flint, 6 GreydwarfEye), each marked as returned on deconstruction.
                PieceConfig pc = new PieceConfig
                {
                    Name = "$piece_mr963_studnia_odyna",
                    Description = "$piece_mr963_studnia_odyna_desc",
                    PieceTable = "Hammer",
                    Category = "Rune World",
                    CraftingStation = "piece_workbench",
                    Icon = MagiaStudnia963Model.Icon(),
                    Requirements = Reqs("Stone:20,FineWood:12,Flint:8,GreydwarfEye:6"),
                    Enabled = true,
                };
                PieceManager.Instance.AddPiece(new CustomPiece(prefab, pc));
                Built = 1;
                // Do logu: czy model jest aktywny i czy ma osadzenie przy ziemi.
                try
                {
                    // Has its own try, so a failure while logging cannot undo the piece already
                    // added.
                    Transform mdl = prefab.transform.Find("Model");
                    Transform seal = mdl != null ? mdl.Find("MR987_Osadzenie") : null;
                    MagiaRunicznaPlugin.Log?.LogInfo("Studnia 963: 0.40.987: model "
                        + (mdl == null ? "BRAK" : (mdl.gameObject.activeSelf ? "aktywny" : "WYŁĄCZONY"))
                        + ", zderzacz przy ziemi " + (seal != null ? "jest" : "BRAK")
                        + " (podgląd nie leci w podwojone miejsce)");
                }
                catch (Exception e) { MagiaLog.Site("Studnia983.PrefabModel", e); }
                // The log names the local assets folder when it exists, otherwise reports embedded
                // bytes if StudniaOdyna.glb is found, otherwise reports the assets as missing.
                string local = MagiaStudnia963Model.Dir();
                MagiaRunicznaPlugin.Log?.LogInfo("Studnia 963: w młotku zakładka „Rune World”, zasoby "
                    + (local != null && System.IO.Directory.Exists(local) ? local
                        : (MagiaStudnia963Model.Bytes("StudniaOdyna.glb") != null
                            ? "wbudowane w DLL (0.40.979)" : "BRAK assets/studnia963")));
            }
            catch (Exception e) { MagiaLog.Site("Studnia963.OnVanilla", e); }
        }

        static RequirementConfig[] Reqs(string text)
        {
            var outList = new List<RequirementConfig>();
            // Null or empty text gives an empty array.
            if (string.IsNullOrEmpty(text)) return outList.ToArray();
            foreach (string part in text.Split(','))
            {
                string t = part.Trim();
                if (t.Length == 0) continue;
                // Parsing examples: "Stone:20" gives Stone ×20; "Flint" gives Flint ×1; "Wood:x"
                // fails TryParse, which sets 0, then is raised to 1; ":5" has its colon at index
                // 0, so the whole ":5" becomes the id with amount 1.
                int colon = t.IndexOf(':');
                string id = colon > 0 ? t.Substring(0, colon).Trim() : t;
                int amt = 1;
                if (colon > 0) int.TryParse(t.Substring(colon + 1).Trim(), out amt);
                if (amt < 1) amt = 1;
                outList.Add(new RequirementConfig(id, amt, 0, true));
            }
            return outList.ToArray();
        }

        /// <summary>
        /// Klonuje pierwszą dostępną kamienną bazę, usuwa z niej dzieci, zderzacze, rendery
        /// i siatkę, a rysunek i ciało układa MagiaStudnia963Model.Build.
        /// </summary>
        static GameObject BuildPrefab()
        {
            GameObject clone = null;
            string source = null;
            // Tried in order: wall, floor, pillar. The first one whose prefab exists and clones is
            // used.
            foreach (string name in new[] { "stone_wall_1x1", "stone_floor", "stone_pillar" })
            {
                GameObject vanilla = null;
                try { vanilla = PrefabManager.Instance.GetPrefab(name); }
                catch (Exception e) { MagiaLog.Site("Studnia963.Get " + name, e); }
                if (vanilla == null) continue;
                // If cloning fails, the loop moves on to the next base name.
                clone = PrefabManager.Instance.CreateClonedPrefab("MagiaRuniczna_StudniaOdyna", name);
                if (clone != null) { source = name; break; }
            }
            if (clone == null)
            {
                MagiaRunicznaPlugin.Log?.LogError("Studnia 963: brak bazy kamienia");
                return null;
            }
            clone.name = "MagiaRuniczna_StudniaOdyna";

            // Z bazy zostaje tylko korzeń: bez LODGroup, dzieci i zderzaczy.
            LODGroup lod = clone.GetComponent<LODGroup>();
            if (lod != null) UnityEngine.Object.DestroyImmediate(lod);
            // Runs backwards because DestroyImmediate removes each child at once, which shifts the
            // indices of the children after it.
            for (int i = clone.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(clone.transform.GetChild(i).gameObject);
            foreach (Collider c in clone.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(c);
            // Korzeń nie rysuje się własnym kamieniem: rysunek to części MagiaStudnia963Model.
            foreach (Renderer r in clone.GetComponents<Renderer>())
                UnityEngine.Object.DestroyImmediate(r);
            MeshFilter mf = clone.GetComponent<MeshFilter>();
            if (mf != null) UnityEngine.Object.DestroyImmediate(mf);
            // NameToLayer returns -1 for an unknown layer, and then the base's own layer is kept.
            int layer = LayerMask.NameToLayer("piece");
            if (layer < 0) layer = clone.layer;

            // The model is built under the clone's transform, on the chosen layer.
            GameObject model = MagiaStudnia963Model.Build(clone.transform, layer);

            WearNTear wt = clone.GetComponent<WearNTear>();
            if (wt != null && model != null)
            {
                // All wear states point at the same model, so the look does not change with
                // damage; this is set only when both WearNTear and the model exist.
                wt.m_new = model;
                wt.m_worn = model;
                wt.m_broken = model;
                wt.m_wet = null;
                wt.m_supports = true;
                wt.m_noSupportWear = true;
                wt.m_health = 1200f;
            }
            Piece piece = clone.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = "$piece_mr963_studnia_odyna";
                piece.m_description = "$piece_mr963_studnia_odyna_desc";
                piece.m_canRotate = true;
                piece.m_groundPiece = false;
                // The dungeon flag is set after PlaceAnywhere, so this value wins over anything
                // that call sets on the same field.
                MagiaPieceRules.PlaceAnywhere(piece, "Studnia Odyna");
                piece.m_allowedInDungeons = false;
                piece.m_comfort = 0;
                piece.m_isUpgrade = false;
                // The icon is filled in only if the base left none.
                if (piece.m_icon == null) piece.m_icon = MagiaStudnia963Model.Icon();
            }
            // Teren pod studnią nie jest zrównywany ani wygładzany, tylko malowany ziemią w promieniu 2 m.
            try
            {
                // An existing TerrainModifier from the base is reused; otherwise one is added.
                TerrainModifier tm = clone.GetComponent<TerrainModifier>() ?? clone.AddComponent<TerrainModifier>();
                tm.m_level = false;
                tm.m_smooth = false;
                tm.m_paintCleared = true;
                tm.m_paintRadius = 2f;
                tm.m_paintType = TerrainModifier.PaintType.Dirt;
                tm.m_paintHeightCheck = false;
            }
            catch (Exception e) { MagiaLog.Site("Studnia970.Trawa", e); }
            clone.AddComponent<MagiaStudnia963Piece>();
            MagiaRunicznaPlugin.Log?.LogInfo("Studnia 963: prefab z bazy " + source + DiagModel981(model));
            return clone;
        }

        /// <summary>
        /// Opis modelu do logu: liczba części (i włączonych), granice siatek, rozmiar LOD
        /// i materiał pierwszej kamiennej części.
        /// </summary>
        static string DiagModel981(GameObject model)
        {
            try
            {
                // Without a model, the log gets a short "brak" marker in place of the details.
                if (model == null) return " | model: brak";
                int n = 0;
                int live = 0;
                // The first mesh replaces the default Bounds, so the origin is not pulled in. With
                // no meshes, a zero size is reported.
                Bounds b = new Bounds();
                bool have = false;
                Material stoneNode = null;
                // The true argument also counts renderers on inactive objects; live counts only
                // those with the renderer enabled.
                foreach (MeshRenderer r in model.GetComponentsInChildren<MeshRenderer>(true))
                {
                    n++;
                    if (r.enabled) live++;
                    MeshFilter f = r.GetComponent<MeshFilter>();
                    if (f != null && f.sharedMesh != null)
                    {
                        // These are the meshes' own local bounds, joined without any transform, so
                        // they describe mesh data rather than world placement.
                        Bounds mb = f.sharedMesh.bounds;
                        if (!have) { b = mb; have = true; } else b.Encapsulate(mb);
                    }
                    // The first renderer whose name contains "Stone" (case-sensitive) and has a
                    // material supplies the material that is described.
                    if (stoneNode == null && r.sharedMaterial != null
                        && r.name.IndexOf("Stone", StringComparison.Ordinal) >= 0)
                        stoneNode = r.sharedMaterial;
                }
                LODGroup lg = model.GetComponent<LODGroup>();
                return " | części " + n + " (włączone " + live + "), granice "
                    + b.size.ToString("F2") + " środek " + b.center.ToString("F2")
                    + ", LOD rozmiar " + (lg != null ? lg.size.ToString("0.00") : "-")
                    + " | kamień: " + MagiaWyglad981.Describe(stoneNode);
            }
            catch (Exception e) { MagiaLog.Site("Studnia981.Diag", e); return " | diag błąd"; }
        }

        internal static GameObject SpawnAt(Vector3 pos, Quaternion rot)
        {
            try
            {
                GameObject sample = null;
                // The prefab registered in ZNetScene is preferred; Prefab is used when there is no
                // scene or no match.
                try { sample = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("MagiaRuniczna_StudniaOdyna") : null; }
                catch (Exception e) { MagiaLog.Site("Studnia963.GetSpawn", e); }
                if (sample == null) sample = Prefab;
                if (sample == null) return null;
                // Instantiate adds Unity's "(Clone)" suffix, so the name is set back to the prefab
                // name.
                var go = UnityEngine.Object.Instantiate(sample, pos, rot);
                go.name = "MagiaRuniczna_StudniaOdyna";
                return go;
            }
            catch (Exception e) { MagiaLog.Site("Studnia963.SpawnAt", e); return null; }
        }
    }
}
