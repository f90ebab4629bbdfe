/*
 * Builds and registers the runic anvil crafting piece, and re-applies the anvil and engineer
 * weapon recipes whenever settings change or arrive from the server. BuildKowadloPiece clones a
 * vanilla prefab, swaps its crafting station for a new one, adds effects, localization and an
 * icon, and hands it to Jotunn's PieceManager. HookSync978 wires ApplyRecipes978 to config events;
 * that method turns recipe text into game requirements through ReqsText978 and GameReqs978. The
 * rest holds test hooks for an autotest and the runtime-built atlas, material and mesh helpers,
 * which cache their results in static fields.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    // 0.40.946 — Runiczne kowadło.
    internal static partial class MagiaEngineer946
    {
        private static void BuildKowadloPiece()
        {
            // When the anvil is switched off, no prefab is created or registered at all, so later
            // lookups of MR_KowadloRuniczne find nothing.
            if (!KowadloOn)
            {
                return;
            }
            string prefab = "MR_KowadloRuniczne";
            GameObject source = null;
            // The bases are tried in order and the first one that resolves is cloned; a lookup
            // that throws is logged and the loop moves on to the next id.
            foreach (string id in new[] { "stone_wall_1x1", "piece_workbench", "wood_wall_roof" })
            {
                try
                {
                    source = PrefabManager.Instance.GetPrefab(id);
                }
                catch (Exception e)
                {
                    MagiaLog.Site("Engineer946.KowadloBase " + id, e);
                }

                if (source != null)
                {
                    break;
                }
            }

            if (source == null)
            {
                MagiaRunicznaPlugin.Log?.LogWarning("0.40.946: brak bazy pod Runiczne kowadło");
                return;
            }

            // The clone is registered under the anvil's own prefab name, with the resolved base's
            // name as the source.
            GameObject go = PrefabManager.Instance.CreateClonedPrefab(prefab, source.name);
            if (go == null)
            {
                return;
            }

            go.name = prefab;
            HideVanilla(go);
            // Any crafting station inherited from the base is removed first, so the station added
            // below is the only one on the piece.
            foreach (CraftingStation s in go.GetComponentsInChildren<CraftingStation>(true))
            {
                UnityEngine.Object.DestroyImmediate(s);
            }

            foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
            {
                // Child colliders are stripped but a collider on the root object is kept, so the
                // piece can still be hit and placed.
                if (c != null && c.gameObject != go)
                {
                    UnityEngine.Object.DestroyImmediate(c);
                }
            }

            WearNTear wnt = go.GetComponent<WearNTear>();
            if (wnt == null)
            {
                // A base without WearNTear gets one added, so the health and material below always
                // have a component to set.
                wnt = go.AddComponent<WearNTear>();
            }

            wnt.m_health = 1200f;
            wnt.m_noSupportWear = true;
            // The material assignment sits in its own try so a failure there leaves the health and
            // support settings already applied.
            try
            {
                wnt.m_materialType = WearNTear.MaterialType.Iron;
            }
            catch (Exception e)
            {
                MagiaLog.Site("Engineer946.WNT", e);
            }

            // Station values: discovered within 8 units, lets building within 16, and usable from
            // 2.2; roof and fire are not required.
            CraftingStation station = go.AddComponent<CraftingStation>();
            station.m_name = "$piece_magiaruniczna_kowadlo";
            station.m_discoverRange = 8f;
            station.m_rangeBuild = 16f;
            station.m_useDistance = 2.2f;
            station.m_craftRequireRoof = false;
            station.m_craftRequireFire = false;
            station.m_hasCraftTab = true;
            station.m_canRepair = true;
            station.m_hoverOffset = 0.9f;
            MagiaEngineer955.CopyForge(station);
            // The effects component is added after the station exists, dressed with the anvil
            // model, and only then hooked to the station.
            Eng946KowadloFx fx = go.AddComponent<Eng946KowadloFx>();
            DressAnvil(go, fx);
            fx.HookStation(station);
            Piece piece = go.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = "$piece_magiaruniczna_kowadlo";
                piece.m_description = "$piece_magiaruniczna_kowadlo_desc";
                piece.m_canBeRemoved = true;
                piece.m_allowedInDungeons = true;
                MagiaPieceRules.PlaceAnywhere(piece, "Runiczne kowadło");
            }

            // Translations are added before the icon and the PieceConfig, which refer to the same
            // keys.
            AddLoc();
            Sprite icon = null;
            try
            {
                // A 3D render of the prefab is tried first; if it throws or returns null, the
                // hand-drawn sketch is used instead.
                icon = RenderPieceIcon(go);
            }
            catch (Exception e)
            {
                MagiaLog.Site("Engineer946.KowadloIcon", e);
            }

            if (icon == null)
            {
                icon = SketchAnvilIcon();
            }

            // The same sprite is set on both the piece and the station, so build menu and crafting
            // panel show one icon.
            if (piece != null)
            {
                piece.m_icon = icon;
            }

            if (station != null)
            {
                station.m_icon = icon;
            }

            // Requirements come from the config text, with the built-in default as the fallback
            // when the text cannot be used.
            PieceConfig cfg = new PieceConfig
            {
                Name = "$piece_magiaruniczna_kowadlo",
                Description = "$piece_magiaruniczna_kowadlo_desc",
                PieceTable = "Hammer",
                Category = "Rune World",
                CraftingStation = "piece_workbench",
                Requirements = PieceReqs979(ToReq(ReqsOf(KowadloReqsCfg, MagiaGwiezdny976Rules.KowadloDefault), MagiaGwiezdny976Rules.KowadloDefault)),
                Enabled = KowadloOn
            };

            PieceManager.Instance.AddPiece(new CustomPiece(go, cfg));
            if (piece != null)
            {
                // The piece's own enabled flag is kept in step with the config flag given to
                // Jotunn.
                piece.m_enabled = KowadloOn;
            }

            MagiaRunicznaPlugin.Log?.LogInfo("0.40.946: Runiczne kowadło w zakładce Rune World");
        }

        /// <summary>
        /// Copies every part's vertices and triangles into a fresh model except the part at index
        /// 8; it relies on a new Model already holding a Part at each index of src.Parts.
        /// </summary>
        private static MagiaEngineer946Geom.Model StripRune(MagiaEngineer946Geom.Model src)
        {
            MagiaEngineer946Geom.Model m = new MagiaEngineer946Geom.Model();
            for (int i = 0; i < src.Parts.Length; i++)
            {
                if (i == 8)
                {
                    continue;
                }

                MagiaEngineer946Geom.Part p = src.Parts[i];
                MagiaEngineer946Geom.Part d = m.Parts[i];
                d.V.AddRange(p.V);
                d.T.AddRange(p.T);
            }

            return m;
        }

        /// <summary>
        /// Errors are logged and swallowed, so a localization failure leaves the piece registered
        /// with raw token names.
        /// </summary>
        private static void AddLoc()
        {
            try
            {
                CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
                if (loc == null)
                {
                    return;
                }
                // 0.40.945: tłumaczenia AddTranslation przyjmują zmienne ref — jawne zmienne.
                string lang = "English";
                string key = "piece_magiaruniczna_kowadlo";
                loc.AddTranslation(ref lang, ref key,
                    MagiaLoc951.En("Runiczne kowadło", "Runic Anvil"));
                lang = "English";
                key = "piece_magiaruniczna_kowadlo_desc";
                loc.AddTranslation(ref lang, ref key,
                    MagiaLoc951.En("Spaja moc run z materią bojową. Tu powstają bronie inżyniera. Jeśli włączono, wymaga kuźni w pobliżu.", "Binds rune power with combat metal. Engineer weapons are forged here. A nearby forge is needed if that option is on."));
                // The Polish entries use the fixed Polish text directly rather than going through
                // MagiaLoc951.
                lang = "Polish";
                key = "piece_magiaruniczna_kowadlo";
                loc.AddTranslation(ref lang, ref key, "Runiczne kowadło");
                lang = "Polish";
                key = "piece_magiaruniczna_kowadlo_desc";
                loc.AddTranslation(ref lang, ref key, "Spaja moc run z materią bojową. Tu powstają bronie inżyniera. Jeśli włączono, wymaga kuźni w pobliżu.");
            }
            catch (Exception e)
            {
                MagiaLog.Site("Engineer946.Loc", e);
            }
        }

        // Ikona: render prefabu w trójwymiarze.
        private static Sprite RenderPieceIcon(GameObject go)
        {
            // Returns null when there is nothing to render or no RenderManager, letting the caller
            // fall back to the sketch.
            if (go == null || RenderManager.Instance == null)
            {
                return null;
            }

            // A 256 by 256 square render, tilted 18 degrees and turned 40 degrees, with a narrow
            // 22 degree view and the camera pulled back by 1.15.
            RenderManager.RenderRequest req = new RenderManager.RenderRequest(go)
            {
                Rotation = Quaternion.Euler(18f, 40f, 0f),
                Width = 256,
                Height = 256,
                FieldOfView = 22f,
                DistanceMultiplier = 1.15f
            };
            Sprite spr = RenderManager.Instance.Render(req);
            if (spr != null)
            {
                spr.name = "MR_Ikona_Kowadlo";
            }

            return spr;
        }

        // Zapasowa ikona: rysunek kowadła.
        private static Sprite SketchAnvilIcon()
        {
            int n = 64;
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            Color32[] px = new Color32[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float fx = (x + 0.5f) / n;
                    float fy = (y + 0.5f) / n;
                    // Example: pixel x=32, y=16 gives fx 0.508 and fy 0.258, which falls inside
                    // the deck band and is painted dark.
                    bool deck = fy > 0.18f && fy < 0.38f && fx > 0.18f && fx < 0.82f;
                    bool waist = fy >= 0.38f && fy < 0.62f && fx > 0.36f && fx < 0.64f;
                    bool grip = fy >= 0.62f && fy < 0.78f && fx > 0.22f && fx < 0.78f;
                    // Horn: opada w prawo i zwęża się.
                    bool horn = fy >= 0.64f && fy < 0.74f && fx >= 0.78f && fx < 0.96f &&
                        (fx - 0.78f) * 0.40f < (0.74f - fy);
                    bool spark = (Math.Abs(fx - 0.5f) < 0.03f && fy > 0.28f && fy < 0.55f) ||
                        (fx > 0.50f && fx < 0.68f && Math.Abs(fy - (0.5f - (fx - 0.5f))) < 0.035f);
                    Color32 col;
                    // Priority is horn and grip first, then waist and deck, then spark; a pixel
                    // matching several shapes takes the first colour.
                    if (horn || grip)
                    {
                        col = new Color32(70, 68, 66, 255);
                    }
                    else if (waist || deck)
                    {
                        col = new Color32(36, 38, 40, 255);
                    }
                    else if (spark)
                    {
                        col = new Color32(255, 140, 50, 255);
                    }
                    else
                    {
                        // Anything outside the shapes is fully transparent.
                        col = new Color32(0, 0, 0, 0);
                    }

                    // Rows are stored from y=0 upward, which Unity's SetPixels32 treats as the
                    // bottom row.
                    px[y * n + x] = col;
                }
            }

            tex.SetPixels32(px);
            tex.Apply(false, false);
            tex.name = "MR_Ikona_Kowadlo_rys";
            return Sprite.Create(tex, new Rect(0f, 0f, n, n), new Vector2(0.5f, 0.5f));
        }

        // Sprawdza, czy w zasięgu jest kuźnia.
        internal static bool ForgeNearby(Vector3 pos)
        {
            // When the forge requirement is off, every position counts as near a forge.
            if (!NeedForge)
            {
                return true;
            }

            // The configured range is clamped to at least 4 units; for example a setting of 2
            // searches 4 units.
            float range = Mathf.Max(4f, ForgeRange);
            try
            {
                if (CraftingStation.FindClosestStationInRange("$piece_forge", pos, range) != null)
                {
                    return true;
                }

                // The black forge is checked only when no regular forge is in range; either one is
                // enough.
                if (CraftingStation.FindClosestStationInRange("$piece_blackforge", pos, range) != null)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("Engineer946.ForgeNear", e);
            }

            // Reached when neither forge is found or the lookup throws, so an error reads as no
            // forge nearby.
            return false;
        }

        private static void ApplyStation(Harmony h)
        {
            if (h == null)
            {
                return;
            }

            try
            {
                // The three patch classes are applied in one try, so a failure stops any later
                // classes in the list from being patched.
                h.PatchAll(typeof(Eng946KowadloPatches));
                h.PatchAll(typeof(Eng958MlotHoldPatches));
                h.PatchAll(typeof(Eng959KowadloAnimPatch));
            }
            catch (Exception e)
            {
                MagiaLog.Site("Engineer946.PatchStation", e);
            }
        }

        // 0.40.978: synchronizacja przepisów — ustawienia z serwera
        // mają wejść także u zdalnych graczy i zastąpić domyślne przepisy z prefabu.
        private static void HookSync978()
        {
            // The static flag keeps the handlers from being attached twice; it is set before the
            // try, so a failed subscription is not retried.
            if (s_sync978)
            {
                return;
            }

            s_sync978 = true;
            try
            {
                SynchronizationManager.OnConfigurationSynchronized += (s, e) => ApplyRecipes978("synchronizacja z serwerem");
            }
            catch (Exception e)
            {
                MagiaLog.Site("Engineer978.Sync", e);
            }

            // Each of the seven recipe settings re-applies all recipes on change; null entries are
            // skipped.
            foreach (ConfigEntry<string> entry in new[] { KowadloReqsCfg, ZadloReqsCfg, SzronReqsCfg,
                TarczaReqsCfg, RojReqsCfg, GromReqsCfg, MlotReqsCfg })
            {
                if (entry != null)
                {
                    entry.SettingChanged += (s, e) => ApplyRecipes978("zmiana ustawienia");
                }
            }
        }

        // 0.40.978: aktualny tekst przepisu + domyślny do porównań.
        private static string ReqsText978(string prefab, out string fallback)
        {
            ConfigEntry<string> cfg;
            // Maps a prefab name to its config entry and default recipe; any name not listed falls
            // through to the Zadlo settings.
            if (prefab == "MR_KowadloRuniczne")
            {
                cfg = KowadloReqsCfg;
                fallback = MagiaGwiezdny976Rules.KowadloDefault;
            }
            else if (prefab == "MR_Szronnica")
            {
                cfg = SzronReqsCfg;
                fallback = MagiaGwiezdny976Rules.SzronDefault;
            }
            else if (prefab == "MR_TarczaThurisaz")
            {
                cfg = TarczaReqsCfg;
                fallback = MagiaGwiezdny976Rules.TarczaDefault;
            }
            else if (prefab == "MR_Roj")
            {
                cfg = RojReqsCfg;
                fallback = MagiaGwiezdny976Rules.RojDefault;
            }
            else if (prefab == "MR_Gromnica")
            {
                cfg = GromReqsCfg;
                fallback = MagiaGwiezdny976Rules.GromDefault;
            }
            else if (prefab == "MR_MlotJotunow")
            {
                cfg = MlotReqsCfg;
                fallback = MagiaGwiezdny976Rules.MlotDefault;
            }
            else if (prefab == "MR_WloczniaPrzyzwana")
            {
                // The three summoned items read their text from MagiaEngineer411 rather than from
                // a config entry here, and return at once.
                fallback = MagiaEngineer411Rules.SpearRecipe();
                return MagiaEngineer411.RecipeText(prefab);
            }
            else if (prefab == "MR_MackaBicz")
            {
                fallback = MagiaEngineer411Rules.WhipRecipe();
                return MagiaEngineer411.RecipeText(prefab);
            }
            else if (prefab == "MR_PrzekletyDzwon")
            {
                fallback = MagiaEngineer411Rules.BellRecipe();
                return MagiaEngineer411.RecipeText(prefab);
            }
            else
            {
                cfg = ZadloReqsCfg;
                fallback = MagiaGwiezdny976Rules.ZadloDefault;
            }

            return ReqsOf(cfg, fallback);
        }

        // 0.40.978: Piece.Requirement z przepisu tekstowego (null = nieznany przedmiot).
        private static Piece.Requirement[] GameReqs978(string text, string fallback)
        {
            // Returns null, meaning leave the recipe as it is, when ObjectDB is not ready, the
            // parse yields nothing, or any item is unknown.
            ObjectDB odb = ObjectDB.instance;
            if (odb == null)
            {
                return null;
            }

            MagiaEngineer946Rules.Ingr[] list = MagiaEngineer946Rules.ParseReqs(text, fallback);
            if (list.Length == 0)
            {
                return null;
            }

            Piece.Requirement[] reqs = new Piece.Requirement[list.Length];
            for (int i = 0; i < list.Length; i++)
            {
                GameObject prefab = odb.GetItemPrefab(list[i].Item);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    // One unknown item rejects the whole recipe, so a typo never leaves a partial
                    // list; the warning is logged once per item name.
                    MagiaLog.Once("eng978.brak." + list[i].Item,
                        "Bronie inżyniera 978: w przepisie jest nieznany przedmiot „" + list[i].Item +
                        "” – przepis bez zmian", BepInEx.Logging.LogLevel.Warning);
                    return null;
                }

                // Each entry carries amount, per-level amount and recover flag straight from the
                // parsed ingredient.
                reqs[i] = new Piece.Requirement
                {
                    m_resItem = drop,
                    m_amount = list[i].Amount,
                    m_amountPerLevel = list[i].PerLevel,
                    m_recover = list[i].Recover
                };
            }

            return reqs;
        }

        // 0.40.978: ponowne przeliczenie przepisów kowadła i broni.
        internal static void ApplyRecipes978(string why)
        {
            // Any exception is logged and ends the pass, so recipes already replaced in this call
            // stay replaced.
            try
            {
                ObjectDB odb = ObjectDB.instance;
                if (odb == null || PrefabManager.Instance == null)
                {
                    return;
                }

                // Counts recipes whose requirement list was actually replaced; rejected recipes
                // are not counted.
                int n = 0;
                GameObject kowadlo = PrefabManager.Instance.GetPrefab("MR_KowadloRuniczne");
                Piece kowadloP = kowadlo != null ? kowadlo.GetComponent<Piece>() : null;
                if (kowadloP != null)
                {
                    string fb;
                    Piece.Requirement[] req = GameReqs978(ReqsText978("MR_KowadloRuniczne", out fb), fb);
                    // Kowadło przyjmuje najwyżej 5 pozycji — dłuższy przepis jest przycinany.
                    if (req != null && req.Length > 5)
                    {
                        Piece.Requirement[] short5 = new Piece.Requirement[5];
                        Array.Copy(req, short5, short5.Length);
                        req = short5;
                    }
                    if (req != null)
                    {
                        kowadloP.m_resources = req;
                        n++;
                    }
                }

                // Zbiór prefabów broni inżyniera.
                HashSet<string> bronie978 = new HashSet<string>();
                // The weapon set is the catalog prefabs plus the three summoned items, and only
                // recipes for these names are touched.
                foreach (MagiaEngineer946.Look l in Catalog())
                {
                    bronie978.Add(l.Prefab);
                }

                bronie978.Add("MR_WloczniaPrzyzwana");
                bronie978.Add("MR_MackaBicz");
                bronie978.Add("MR_PrzekletyDzwon");
                CraftingStation cs978 = null;
                // The station is taken from the first recipe that makes MR_Gromnica, so the other
                // items share that weapon's station.
                foreach (Recipe rc in odb.m_recipes)
                {
                    if (rc != null && rc.m_item != null && rc.m_item.gameObject != null &&
                        rc.m_item.gameObject.name == "MR_Gromnica")
                    {
                        cs978 = rc.m_craftingStation;
                        break;
                    }
                }

                // 0.40.978: pozostałe przepisy mają wymagać tego samego Runicznego kowadła co broń.
                if (cs978 == null && kowadlo != null)
                {
                    cs978 = kowadlo.GetComponent<CraftingStation>();
                }

                foreach (Recipe r in odb.m_recipes)
                {
                    if (r == null || r.m_item == null || r.m_item.gameObject == null ||
                        !bronie978.Contains(r.m_item.gameObject.name))
                    {
                        continue;
                    }

                    string fb;
                    Piece.Requirement[] req = GameReqs978(ReqsText978(r.m_item.gameObject.name, out fb), fb);
                    if (req != null)
                    {
                        r.m_resources = req;
                        n++;
                    }

                    // Only the three summoned items get their station, enabled flag and minimum
                    // level forced; catalog weapons keep theirs.
                    if (r.m_item.gameObject.name == "MR_WloczniaPrzyzwana" || r.m_item.gameObject.name == "MR_MackaBicz" || r.m_item.gameObject.name == "MR_PrzekletyDzwon")
                    {
                        // Stations are compared by name, so a recipe already pointing at an
                        // equally named station is left alone.
                        if (cs978 != null && (r.m_craftingStation == null || r.m_craftingStation.m_name != cs978.m_name))
                        {
                            r.m_craftingStation = cs978;
                        }
                        r.m_enabled = true;
                        r.m_minStationLevel = 1;
                    }
                }

                // The count is stored for the autotest and logged through a throttled message
                // under one key.
                Applied978 = n;
                MagiaLog.Throttled("eng978.apply", "Bronie inżyniera 978: przepisy kowadła i broni zastosowane ponownie (" +
                    n + ", " + why + ")", 5f, BepInEx.Logging.LogLevel.Info);
            }
            catch (Exception e)
            {
                MagiaLog.Site("Engineer978.Apply", e);
            }
        }

        internal static float TestLastShot(int kind)
        {
            // Any kind other than 5, 4, 2 or 1, including 0 and 3, returns s_lastT.
            int k = kind;
            if (k == 5) return s_lastG; // Gromnica
            if (k == 4) return s_lastR; // Rój
            if (k == 2) return s_lastS; // Szronnica
            if (k == 1) return s_lastZ; // Żądło
            return s_lastT;
        }

        internal static bool TestWallOn
        {
            get { return s_wallOn; }
        }

        internal static bool TestWallHas
        {
            get { return s_wallFx != null && s_wallFx.Root != null; }
        }

        internal static Vector3 TestWallPos
        {
            // The stored ground point is used when its squared length exceeds 0.01, that is more
            // than 0.1 units from the origin; otherwise the effect root's position, or zero when
            // there is no root.
            get { return s_wallGround.sqrMagnitude > 0.01f ? s_wallGround : (TestWallHas ? s_wallFx.Root.transform.position : Vector3.zero); }
        }

        // Źródło prawdy o rdzeniu energii do autotestu 0.40.956.
        internal static float TestFree()
        {
            try
            {
                return MagiaEnergyEngineer946.Free();
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Engineer956.TestFree", ex);
                // A return of -1 marks that reading the energy core threw.
                return -1f;
            }
        }

        // Fizyczny test audytu: pocisk spotyka normalne systemy Valheim.
        internal static void TestBolt(Player p, int kind)
        {
            if (p == null)
            {
                return;
            }
            // Kinds 1, 4 and 2 spawn bolts with their configured values and kind 5 fires the
            // Gromnica; any other kind spawns nothing.
            if (kind == 1)
            {
                SpawnBolt(p, 1, ZadloDmg, 0f, 0f, 0f, 75f, 0f);
            }
            else if (kind == 4)
            {
                SpawnBolt(p, 4, RojDmg, 0f, 0f, 0f, 70f, 0f);
            }
            else if (kind == 2)
            {
                SpawnBolt(p, 2, 0f, SzronFrost, SzronBlunt, SzronRadius, 45f, 0f);
            }
            else if (kind == 5)
            {
                FireGrom(p, 0f);
            }

            // Durability is recomputed for every kind, including those that fired nothing, when
            // the held weapon uses durability.
            ItemDrop.ItemData w = p.GetCurrentWeapon();
            if (w != null && w.m_shared != null && w.m_shared.m_useDurability)
            {
                w.m_durability = MagiaEngineer956Rules.AfterShot(w.m_durability, kind);
            }
        }

        /// <summary>
        /// A Null graphics device means nothing is drawn, as in batch mode; if the check throws,
        /// the result is treated as headless too.
        /// </summary>
        internal static bool Headless956()
        {
            try { return SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null; }
            catch (Exception ex) { MagiaLog.Site("Engineer956.Headless", ex); return true; }
        }

        // Tekstury tworzone w czasie gry, bez plików assetów.
        private static Texture2D Tex956(byte[] px, int n, bool linear, string name)
        {
            // Albedo and emission are built as sRGB and normal and metal as linear, chosen by the
            // caller's flag.
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, true, linear);
            t.name = name;
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            int p = n * n;
            Color32[] cols = new Color32[p];
            int j = 0;
            for (int i = 0; i < p; i++)
            {
                cols[i] = new Color32(px[j], px[j + 1], px[j + 2], px[j + 3]);
                j += 4;
            }
            t.SetPixels32(cols);
            // Apply rebuilds the mip chain and, with its second argument true, makes the texture
            // no longer readable from the CPU.
            t.Apply(true, true);
            return t;
        }

        private static bool EnsureAtlas956()
        {
            // Only the albedo field is checked as the built marker; all four textures are set
            // together on success.
            if (s_alb956 != null)
            {
                return true;
            }
            // After one failure the atlas is never tried again, and every later caller gets false.
            if (s_atlasFailed956)
            {
                return false;
            }
            try
            {
                MagiaEngineer956Tex.Atlas a = MagiaEngineer956Tex.Build();
                s_alb956 = Tex956(a.Albedo, a.Size, false, "MR956_Atlas_Albedo");
                s_nrm956 = Tex956(a.Normal, a.Size, true, "MR956_Atlas_Normal");
                s_met956 = Tex956(a.Metal, a.Size, true, "MR956_Atlas_Metal");
                s_emi956 = Tex956(a.Emission, a.Size, false, "MR956_Atlas_Emission");
                return true;
            }
            catch (Exception ex)
            {
                s_atlasFailed956 = true;
                MagiaLog.Site("Engineer956.Atlas", ex);
                return false;
            }
        }

        private static void SetTex956(Material m, string prop, Texture t)
        {
            // Properties the shader does not have are skipped.
            if (m == null || !m.HasProperty(prop))
            {
                return;
            }
            m.SetTexture(prop, t);
            // Scale and offset are reset so tiling copied from a basis material does not shift the
            // atlas.
            m.SetTextureScale(prop, Vector2.one);
            m.SetTextureOffset(prop, Vector2.zero);
        }

        // Materiał wzorowany na materiale broni źródłowej, z atlasem metal+normal+emission.
        private static Material Mat956(GameObject source)
        {
            // One material is cached for all weapons, so the source passed on the first successful
            // call decides the basis for every later call.
            if (s_mat956 != null)
            {
                return s_mat956;
            }
            if (!EnsureAtlas956())
            {
                return null;
            }
            Material basis = null;
            if (source != null)
            {
                // The first renderer whose material has both a main texture and a normal map is
                // copied, keeping that shader's look.
                foreach (MeshRenderer r in source.GetComponentsInChildren<MeshRenderer>(true))
                {
                    Material m = r != null ? r.sharedMaterial : null;
                    if (m != null && m.shader != null && m.HasProperty("_MainTex") && m.HasProperty("_BumpMap"))
                    {
                        basis = m;
                        break;
                    }
                }
            }
            Material mat;
            if (basis != null)
            {
                mat = new Material(basis);
            }
            else
            {
                // With no usable basis, shaders are tried from the game's creature shader down to
                // the plainest legacy one; if none exists, no material is made and nothing is
                // cached.
                Shader sh = Shader.Find("Custom/Creature");
                if (sh == null)
                {
                    sh = Shader.Find("Standard");
                }
                if (sh == null)
                {
                    sh = Shader.Find("Legacy Shaders/Bumped Specular");
                }
                if (sh == null)
                {
                    sh = Shader.Find("Legacy Shaders/VertexLit");
                }
                if (sh == null)
                {
                    return null;
                }
                mat = new Material(sh);
            }
            mat.name = "MR956_Bron";
            SetTex956(mat, "_MainTex", s_alb956);
            if (mat.HasProperty("_Color"))
            {
                mat.SetColor("_Color", Color.white);
            }
            SetTex956(mat, "_BumpMap", s_nrm956);
            if (mat.HasProperty("_BumpScale"))
            {
                mat.SetFloat("_BumpScale", 1f);
            }
            // Keywords are enabled whether or not the shader uses them, so the normal, metal and
            // emission maps switch on where they are supported.
            mat.EnableKeyword("_NORMALMAP");
            SetTex956(mat, "_MetallicGlossMap", s_met956);
            if (mat.HasProperty("_UseGlossmap"))
            {
                mat.SetFloat("_UseGlossmap", 1f);
            }
            if (mat.HasProperty("_Metallic"))
            {
                mat.SetFloat("_Metallic", 1f);
            }
            mat.EnableKeyword("_METALLICGLOSSMAP");
            SetTex956(mat, "_EmissionMap", s_emi956);
            if (mat.HasProperty("_EmissionColor"))
            {
                mat.SetColor("_EmissionColor", Color.white);
            }
            mat.EnableKeyword("_EMISSION");
            mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            s_mat956 = mat;
            return mat;
        }

        internal static Mesh ToUnity956(MagiaEngineer956Geom.MeshData d, string name)
        {
            Mesh m = new Mesh();
            m.name = name;
            int vc = d.VertexCount;
            // Meshes over 65000 vertices switch to 32-bit indices, since 16-bit indices stop at
            // 65535.
            if (vc > 65000)
            {
                m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            }
            List<Vector3> vs = new List<Vector3>(vc);
            List<Vector3> ns = new List<Vector3>(vc);
            List<Vector2> uvs = new List<Vector2>(vc);
            // Positions, normals and UVs are copied by index, so the source arrays must all have
            // at least VertexCount entries.
            for (int i = 0; i < vc; i++)
            {
                MagiaEngineer956Geom.V3 p = d.Pos[i];
                MagiaEngineer956Geom.V3 nn = d.Nor[i];
                vs.Add(new Vector3(p.X, p.Y, p.Z));
                ns.Add(new Vector3(nn.X, nn.Y, nn.Z));
                uvs.Add(new Vector2(d.U[i], d.Vv[i]));
            }
            m.SetVertices(vs);
            m.SetNormals(ns);
            m.SetUVs(0, uvs);
            m.SetTriangles(d.Tri, 0);
            // Tangents are recalculated after normals and UVs are set, which they depend on, so
            // the normal map shades correctly.
            m.RecalculateTangents();
            m.RecalculateBounds();
            return m;
        }

        private static MagiaEngineer956Geom.WeaponModel Model956(string prefab)
        {
            MagiaEngineer956Geom.WeaponModel wm;
            // Built models are cached by prefab name; a null build is not cached, so the next call
            // tries again.
            if (s_model956.TryGetValue(prefab, out wm) && wm != null)
            {
                return wm;
            }
            wm = MagiaEngineer956Geom.Build(prefab);
            if (wm != null)
            {
                s_model956[prefab] = wm;
            }
            return wm;
        }

        private static Mesh CachedMesh956(string key, MagiaEngineer956Geom.MeshData d)
        {
            Mesh m;
            // Meshes are cached by key; a cached mesh that Unity has destroyed compares as null
            // and is rebuilt under the same key.
            if (s_mesh956.TryGetValue(key, out m) && m != null)
            {
                return m;
            }
            m = ToUnity956(d, key);
            s_mesh956[key] = m;
            return m;
        }

        /// <summary>
        /// Depth-first search that checks the node itself first and returns the first match found,
        /// or null.
        /// </summary>
        private static Transform Find956(Transform t, string name)
        {
            if (t == null)
            {
                return null;
            }
            if (t.name == name)
            {
                return t;
            }
            for (int i = 0; i < t.childCount; i++)
            {
                Transform f = Find956(t.GetChild(i), name);
                if (f != null)
                {
                    return f;
                }
            }
            return null;
        }

        private static GameObject MeshChild956(Transform parent, string name, Mesh mesh, Material mat, Vector3 pos)
        {
            // The child takes the parent's layer, and SetParent with false keeps pos as a local
            // offset.
            GameObject go = new GameObject(name);
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            MeshFilter filter = go.AddComponent<MeshFilter>();
            // Mesh and material are assigned as shared assets, so changing them affects every
            // object using the same cached mesh or material.
            filter.sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            r.receiveShadows = true;
            return go;
        }
    }
}
