/*
 * Binds admin-only synced settings for a craftable table and pylon, registers their translations,
 * and builds both hammer pieces once vanilla prefabs exist. Each piece is a cloned vanilla stone
 * prefab with all inherited visuals removed and a generated model added. Icons are rendered at
 * build time and rendered again after all pieces are registered. A Harmony prefix on
 * Player.TryPlacePiece caps tables per player, using the higher of a local count and a count the
 * server sends back over routed RPC. Bind must run before Register and Build so the cost entries
 * exist, EnsureRpc runs once routed RPC exists, and Tick is driven every frame.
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
    /// <summary>
    /// 0.40.937 – Stół Norn i pylon: konfiguracja, rejestracja i limit stołów na gracza.
    /// Rejestracja i łatki są w try/catch, żeby dodatek nie wywalił gry.
    /// </summary>
    internal static class MagiaNornBoot
    {
        /// <summary>
        /// Used as Piece.m_name, and with "_desc" appended as the description; the localization
        /// keys below are the same strings without the leading "$".
        /// </summary>
        internal const string TokTable = "$piece_magiaruniczna_stolnorn";
        internal const string TokPylon = "$piece_magiaruniczna_pylonnorn";
        /// <summary>
        /// Every entry stays null until Bind runs, and the getters below fall back to built-in
        /// defaults while they are null.
        /// </summary>
        static ConfigEntry<bool> s_on, s_overBlock, s_settle940; // SYNC
        static ConfigEntry<string> s_tableReqs, s_pylonReqs, s_boulder; // SYNC
        static ConfigEntry<int> s_limit, s_essCap; // SYNC
        static ConfigEntry<float> s_base, s_perPylon, s_max, s_pylonDist; // SYNC
        static ConfigEntry<float> s_prepBase, s_prepPylon, s_quiet, s_costMul, s_cdMul, s_heatMul, s_overPct; // SYNC
        /// <summary>
        /// Builds a new Settings from the current config values on every read, so an admin change
        /// takes effect on the next access; callers in hot paths pay one allocation per read.
        /// </summary>
        internal static MagiaNornRules.Settings S
        {
            get
            {
                var d = MagiaNornRules.Settings.Default;
                // Bind assigns all entries together, so s_on alone shows whether binding has
                // happened; before that the defaults are returned without going through Sane().
                if (s_on == null) return d;
                var s = new MagiaNornRules.Settings
                {
                    On = s_on.Value,
                    LimitPerPlayer = s_limit.Value,
                    BaseRange = s_base.Value,
                    PerPylon = s_perPylon.Value,
                    MaxRange = s_max.Value,
                    PylonDist = s_pylonDist.Value,
                    PrepBase = s_prepBase.Value,
                    PrepPerPylon = s_prepPylon.Value,
                    QuietYPerHeat = s_quiet.Value,
                    EssCap = s_essCap.Value,
                    CostMul = s_costMul.Value,
                    CdMul = s_cdMul.Value,
                    HeatMul = s_heatMul.Value,
                    OverPct = s_overPct.Value,
                    OverBlock = s_overBlock.Value,
                };
                return s.Sane();
            }
        }
        /// <summary>
        /// Treats an unbound entry as true, which is the same as the bound default, so behaviour
        /// does not change across Bind.
        /// </summary>
        internal static bool Settle940 { get { return s_settle940 == null || s_settle940.Value; } }
        /// <summary>
        /// The fallback repeats the bound default string, so the boulder list is the same before
        /// and after binding.
        /// </summary>
        internal static string BoulderList { get { return s_boulder == null ? "HeathRockPillar,rock4_heath,rock3_mountain,Rock_7" : s_boulder.Value; } }
        /// <summary>
        /// Prefixes every description with the version tag and marks the entry admin-only in the
        /// configuration manager; an empty text leaves only the prefix.
        /// </summary>
        static ConfigDescription D(string text, AcceptableValueBase range = null)
        {
            var t = "0.40.937: " + text;
            return new ConfigDescription(t, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        internal static void Bind(ConfigFile cfg)
        {
            // A null file is ignored and a second call returns early, so entries are never bound
            // twice.
            if (cfg == null || s_on != null) return;
            // Numeric defaults come from Settings.Default, so a fresh config file and the unbound
            // fallback in S give the same values.
            var d = MagiaNornRules.Settings.Default;
            // This local constant is the section name and shadows the property S inside this
            // method only.
            const string S = "14 - Stół Norn (synchronizowane)";
            s_on = cfg.Bind(S, "StolNornWlaczonyV1", true, D("", null));
            s_tableReqs = cfg.Bind(S, "StolNornKosztV1", "Stone:40,MagiaRuniczna_Esencja:30,MagiaRuniczna_RuniczneSerce:1", D("", null));
            s_pylonReqs = cfg.Bind(S, "PylonNornKosztV1", "Stone:15,MagiaRuniczna_Esencja:10,MagiaRuniczna_RuniczneSerce:1", D("", null));
            // AcceptableValueRange keeps each value within its range, for example a limit between
            // 0 and 20, before Sane() runs.
            s_limit = cfg.Bind(S, "StolNornLimitNaGraczaV1", d.LimitPerPlayer,
                D("ile Stołów Norn może postawić jeden gracz (0 = bez limitu).", new AcceptableValueRange<int>(0, 20)));
            s_base = cfg.Bind(S, "StolNornZasiegBazowyV1", d.BaseRange,
                D("zasięg stołu bez pylonów (m).", new AcceptableValueRange<float>(10f, 2000f)));
            s_perPylon = cfg.Bind(S, "StolNornZasiegNaPylonV1", d.PerPylon,
                D("ile metrów zasięgu dodaje każdy pylon z sercem.", new AcceptableValueRange<float>(0f, 1000f)));
            s_max = cfg.Bind(S, "StolNornZasiegMaksV1", d.MaxRange,
                D("największy zasięg stołu (m).", new AcceptableValueRange<float>(10f, 3000f)));
            s_pylonDist = cfg.Bind(S, "StolNornPylonOdlegloscV1", d.PylonDist,
                D("jak daleko od stołu może stać pylon, by się liczył (m).", new AcceptableValueRange<float>(4f, 100f)));
            s_prepBase = cfg.Bind(S, "StolNornPrzygotowanieYV1", d.PrepBase,
                D("ile przepływu (Y) trzeba wlać, by przygotować stół.", new AcceptableValueRange<float>(1f, 100000f)));
            s_prepPylon = cfg.Bind(S, "StolNornPrzygotowanieNaPylonYV1", d.PrepPerPylon,
                D("dodatkowy przepływ przygotowania za każdy pylon (Y).", new AcceptableValueRange<float>(0f, 100000f)));
            s_quiet = cfg.Bind(S, "StolNornWyciszanieYZaPunktV1", d.QuietYPerHeat,
                D("ile przepływu (Y) kosztuje zdjęcie jednego punktu żaru przy wyciszaniu (domyślnie 10).",
                    new AcceptableValueRange<float>(0.1f, 1000f)));
            s_essCap = cfg.Bind(S, "StolNornPulaEsencjiV1", d.EssCap,
                D("ile esencji mieści pula stołu.", new AcceptableValueRange<int>(1, 100000)));
            s_costMul = cfg.Bind(S, "StolNornMnoznikKosztuV1", d.CostMul,
                D("mnożnik kosztu efektów w esencji.", new AcceptableValueRange<float>(0.1f, 20f)));
            s_cdMul = cfg.Bind(S, "StolNornMnoznikOdnowieniaV1", d.CdMul,
                D("mnożnik czasu odnowienia efektów (0 = bez odnowienia).", new AcceptableValueRange<float>(0f, 20f)));
            s_heatMul = cfg.Bind(S, "StolNornMnoznikZaruV1", d.HeatMul,
                D("mnożnik żaru z efektów (0 = stół się nie grzeje).", new AcceptableValueRange<float>(0f, 20f)));
            s_overPct = cfg.Bind(S, "StolNornPrzegrzanieEsencjaProcentV1", d.OverPct,
                D("przegrzanie: o ile procent drożeje efekt (esencja) za każdy punkt żaru ponad 100. " +
                  "Domyślnie 2 → żar 125 = koszt ×1,5. Dopłata idzie z puli stołu.", new AcceptableValueRange<float>(0f, 100f)));
            s_overBlock = cfg.Bind(S, "StolNornPrzegrzanieBlokujV1", d.OverBlock, D("", null));
            s_boulder = cfg.Bind(S, "StolNornGlazPrefabV1", "HeathRockPillar,rock4_heath,rock3_mountain,Rock_7", D("", null));
            s_settle940 = cfg.Bind(S, "StolNornOsiadaV1", true,
              new ConfigDescription("0.40.940: Stół Norn, który wisi nad terenem (ponad 0,25 m, a pod cokołem nie ma " +
                "innej budowli), osiada na ziemię – robi to gospodarz stołu po wczytaniu okolicy, z wpisem w logu.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Bound in its own section without admin-only attributes, so each player sets it for
            // their own client.
            s_pose942 = cfg.Bind("14b - Stół Norn (lokalne)", "StolNornPozaLadowaniaV1", true,
              new ConfigDescription("0.40.943: przy ładowaniu stołu (przytrzymane E albo przyciski w panelu) " +
                "postać unosi obie ręce i trzyma pozę (widzą to inni gracze). Ruch przerywa pozę. Tylko u ciebie.",
                null, System.Array.Empty<object>()));
            MagiaSfx937.Bind(cfg);
        }
        /// <summary>
        /// Same pattern as Settle940: the pose is on until the entry is bound and switched off.
        /// </summary>
        internal static bool Pose942 { get { return s_pose942 == null || s_pose942.Value; } }
        static ConfigEntry<bool> s_pose942; // LOKALNE

        /// <summary>
        /// Only queues work: translations are added now, but the prefabs are built later in
        /// OnVanilla, because Build clones vanilla prefabs that are not yet available here.
        /// </summary>
        internal static void Register()
        {
            try
            {
                var loc = LocalizationManager.Instance.GetLocalization();
                var en = new Dictionary<string, string>
                {
                    { "piece_magiaruniczna_stolnorn", "Stół Norn" },
                    { "piece_magiaruniczna_stolnorn_desc", "Okrągły kamienny stół z mapą świata i trzema kręgami run: " +
                      "Urd (pogoda), Verdandi (życie), Skuld (ziemia). Sercem jest serce runiczne. " +
                      "Najpierw przygotujcie go przepływem (przytrzymaj E, może kilku graczy naraz), potem " +
                      "efekty płaci esencja z puli stołu. Każdy efekt grzeje stół; wyciszysz go przepływem. " +
                      "Krótkie E otwiera panel z mapą. Pylony Norn w pobliżu zwiększają zasięg." },
                    { "piece_magiaruniczna_pylonnorn", "Pylon Norn" },
                    { "piece_magiaruniczna_pylonnorn_desc", "Kamienny słup z sercem runicznym. Postaw blisko Stołu Norn: " +
                      "każdy pylon dodaje zasięg stołu (do pułapu), ale stół potrzebuje więcej przepływu do przygotowania." },
                };
                var pl = new Dictionary<string, string>
                {
                    { "piece_magiaruniczna_stolnorn", "Stół Norn" },
                    { "piece_magiaruniczna_stolnorn_desc", "Okrągły kamienny stół z mapą świata i trzema kręgami run: " +
                      "Urd (pogoda), Verdandi (życie), Skuld (ziemia). Sercem jest serce runiczne. " +
                      "Najpierw przygotujcie go przepływem (przytrzymaj E, może kilku graczy naraz), potem " +
                      "efekty płaci esencja z puli stołu. Każdy efekt grzeje stół; wyciszysz go przepływem. " +
                      "Krótkie E otwiera panel z mapą. Pylony Norn w pobliżu zwiększają zasięg." },
                    { "piece_magiaruniczna_pylonnorn", "Pylon Norn" },
                    { "piece_magiaruniczna_pylonnorn_desc", "Kamienny słup z sercem runicznym. Postaw blisko Stołu Norn: " +
                      "każdy pylon dodaje zasięg stołu (do pułapu), ale stół potrzebuje więcej przepływu do przygotowania." },
                };
                // Both languages get a dictionary under the same keys; the tokens on the pieces
                // resolve through whichever language is active.
                loc.AddTranslation("Polish", pl);
                loc.AddTranslation("English", en);
                // If anything above throws, this subscription is skipped and neither piece is ever
                // built; the failure shows only as the logged warning.
                PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
            }
            catch (Exception e) { if (MagiaRunicznaPlugin.Log != null) MagiaRunicznaPlugin.Log.LogWarning("Stół Norn: rejestracja " + e.Message); }
        }

        /// <summary>
        /// Set from OnVanilla; a flag stays false when its step threw or, for the pieces, when
        /// Build returned null.
        /// </summary>
        internal static bool TableRegistered, PylonRegistered, ZoneRegistered;

        static void OnVanilla()
        {
            // Unsubscribes first so the builds run only once even if the event is raised again.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            // Each of the three steps has its own try, so a failed table build does not stop the
            // pylon or the zone.
            try { TableRegistered = Build(false) != null; }
            catch (Exception e) { if (MagiaRunicznaPlugin.Log != null) MagiaRunicznaPlugin.Log.LogError("Stół Norn: stół " + e); }
            try { PylonRegistered = Build(true) != null; }
            catch (Exception e) { if (MagiaRunicznaPlugin.Log != null) MagiaRunicznaPlugin.Log.LogError("Stół Norn: pylon " + e); }
            try
            {
                // The zone prefab is registered with Jotunn and passed to MagiaNornWorld, which
                // holds it for later use.
                var z = CirclePrefab.Empty("MagiaRuniczna_StrefaNorn", true, false, false);
                z.AddComponent<MagiaNornZone>();
                PrefabManager.Instance.AddPrefab(z);
                MagiaNornWorld.SetZonePrefab(z);
                ZoneRegistered = true;
            }
            catch (Exception e) { if (MagiaRunicznaPlugin.Log != null) MagiaRunicznaPlugin.Log.LogError("Stół Norn: strefa " + e); }
        }

        /// <summary>
        /// Turns the configured cost text into Jotunn requirements; a null entry or unparsable text
        /// falls back to the hard-coded default for that piece.
        /// </summary>
        static RequirementConfig[] Reqs(bool pylon)
        {
            var list = new List<KeyValuePair<string, int>>();
            string ok = pylon ? (s_pylonReqs != null ? s_pylonReqs.Value : null)
                               : (s_tableReqs != null ? s_tableReqs.Value : null);
            // Zły tekst → domyślne składniki, a nie pusty koszt.
            if (!MagiaRules930.ParseReqs(ok, list))
            {
                // Logs only when there was text to reject, so a missing or empty entry falls back
                // without a warning.
                if (!string.IsNullOrEmpty(ok) && MagiaRunicznaPlugin.Log != null)
                    MagiaRunicznaPlugin.Log.LogWarning("Stół Norn: zły koszt „" + ok + "” – domyślny");
                // Clears anything the failed parse may have added, so defaults are not mixed with
                // partial results.
                list.Clear();
                // These defaults repeat the ones in Bind; change both together, or a bad entry
                // will cost something different from a fresh one.
                MagiaRules930.ParseReqs(pylon ? "Stone:15,MagiaRuniczna_Esencja:10,MagiaRuniczna_RuniczneSerce:1"
                                              : "Stone:40,MagiaRuniczna_Esencja:30,MagiaRuniczna_RuniczneSerce:1", list);
            }
            var r = new List<RequirementConfig>();
            // The fourth argument turns on recovery, so deconstructing gives the materials back;
            // for example the default pylon returns 15 Stone, 10 essence and 1 heart.
            foreach (var kv in list) r.Add(new RequirementConfig(kv.Key, kv.Value, 0, true));
            return r.ToArray();
        }

        /// <summary>
        /// Returns the first icon of the heart item, or null when the prefab, its ItemDrop or its
        /// icons are missing; RenderIcon uses it when rendering fails.
        /// </summary>
        static Sprite HeartIcon()
        {
            try
            {
                var heart = PrefabManager.Instance.GetPrefab("MagiaRuniczna_RuniczneSerce");
                var item = heart != null ? heart.GetComponent<ItemDrop>() : null;
                var icons = item != null ? item.m_itemData.m_shared.m_icons : null;
                if (icons != null && icons.Length > 0) return icons[0];
            }
            catch (Exception e) { MagiaLog.Site("Norn.Icon", e); }
            return null;
        }

        /// <summary>
        /// Creates one piece prefab, registers it with the hammer and returns it, or returns null
        /// when no base prefab can be cloned.
        /// </summary>
        static GameObject Build(bool pylon)
        {
            string key = pylon ? "MagiaRuniczna_PylonNorn" : "MagiaRuniczna_StolNorn";
            string token = pylon ? TokPylon : TokTable;
            // Each base is tried in order and the first one that clones wins. The material comes
            // from the first stone base found, even if cloning that base then fails. The banner
            // never supplies a material, so baseMat can stay null.
            GameObject go = null; string baseUsed = null; Material baseMat = null;
            // Baza: kamienna ściana, filar, awaryjnie sztandar. Materiał bierzemy
            // tylko z kamiennych baz.
            foreach (var trial in new[] { "stone_wall_1x1", "stone_pillar", "piece_banner01" })
            {
                GameObject probe = null;
                try { probe = PrefabManager.Instance.GetPrefab(trial); }
                catch (Exception e) { MagiaLog.Site("Norn.GetPrefab", e); }
                // A base missing from this game version is skipped instead of aborting the build.
                if (probe == null) continue;
                if (baseMat == null && trial != "piece_banner01")
                {
                    var r = probe.GetComponentInChildren<MeshRenderer>(true);
                    if (r != null) baseMat = r.sharedMaterial;
                }
                // The clone is named by key, and that name is what TryPlacePrefix matches when it
                // enforces the limit.
                go = PrefabManager.Instance.CreateClonedPrefab(key, trial);
                if (go != null) { baseUsed = trial; break; }
            }
            if (go == null)
            {
                if (MagiaRunicznaPlugin.Log != null)
                    MagiaRunicznaPlugin.Log.LogError("Stół Norn: brak bazy dla " + key);
                return null;
            }
            var lod = go.GetComponent<LODGroup>();
            // DestroyImmediate is needed because Destroy is deferred to the end of the frame, and
            // the prefab must already be stripped when it is registered and rendered below.
            if (lod != null) UnityEngine.Object.DestroyImmediate(lod);
            // Children are removed from last to first because removing one shifts the indices of
            // those after it.
            for (int i = go.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
            // Removes every root collider, so any collision the piece has must come from what the
            // model builder adds.
            foreach (var c in go.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(c);
            foreach (var r in go.GetComponents<Renderer>())
                UnityEngine.Object.DestroyImmediate(r);
            // Odziedziczony mesh musi zginąć razem z rendererem.
            var mf = go.GetComponent<MeshFilter>();
            if (mf != null) UnityEngine.Object.DestroyImmediate(mf);
            // Widok jest zawsze z naszych dzieci, na warstwie „piece” (albo warstwie bazy).
            int layer = LayerMask.NameToLayer("piece");
            if (layer < 0) layer = go.layer;
            var model = new GameObject("Model") { layer = layer };
            model.transform.SetParent(go.transform, false);
            if (pylon) MagiaNornModel.BuildPylon(model.transform, baseMat);
            else MagiaNornModel.BuildTable(model.transform, baseMat);
            // Cała bryła jedną warstwą.
            foreach (var t in model.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
            string why;
            // The result is only stored in ModelCheck for logging; the build goes on even when
            // verification reports a problem.
            MagiaNornModel.Verify(go, pylon, out why);
            ModelCheck = (pylon ? "pylon: " : "stół: ") + (string.IsNullOrEmpty(why) ? "ok" : why);
            var wnt = go.GetComponent<WearNTear>();
            if (wnt != null)
            {
                // All wear states point at the same model, so damage never swaps the visual, and
                // no wet variant exists; m_supports lets other pieces rest on this one.
                wnt.m_new = model; wnt.m_worn = model; wnt.m_broken = model;
                wnt.m_wet = null; wnt.m_supports = true;
            }
            var piece = go.GetComponent<Piece>();
            if (piece != null)
            {
                // Only the displayed name changes; the GameObject name stays as key, and that is
                // what the limit check matches on.
                piece.m_name = token;
                piece.m_description = token + "_desc";
                piece.m_canRotate = true;
                piece.m_comfort = 0;
                piece.m_isUpgrade = false;
                // The label passed here is only the readable name given to the placement rules.
                MagiaPieceRules.PlaceAnywhere(piece, pylon ? "Pylon Norn" : "Stół Norn");
            }
            // The behaviour component, table or pylon, is added after the visual setup and before
            // registration, so it is part of the registered prefab.
            if (pylon) go.AddComponent<MagiaNornPylon>();
            else go.AddComponent<MagiaNornTable>();

            // Placed from the Hammer and only near the runic circle station; the icon is rendered
            // now with the heart as fallback and may be replaced in RefreshIcons940.
            var cfg = new PieceConfig
            {
                Name = token,
                Description = token + "_desc",
                PieceTable = "Hammer",
                Category = "Rune World",
                CraftingStation = "MagiaRuniczna_KragRuniczny",
                Icon = RenderIcon(go, pylon, true),
                Requirements = Reqs(pylon)
            };
            PieceManager.Instance.AddPiece(new CustomPiece(go, cfg));
            if (MagiaRunicznaPlugin.Log != null)
                MagiaRunicznaPlugin.Log.LogInfo("Stół Norn: " + key + " w młotku (Inne, Krąg runiczny), baza " + baseUsed +
                    ", bryła " + ModelCheck);
            // These references let RefreshIcons940 find the prefabs later; s_iconHook makes the
            // two builds subscribe the refresh only once.
            if (pylon) PylonPrefabGo = go; else TablePrefabGo = go;
            if (!s_iconHook)
            {
                s_iconHook = true;
                // Po pełnej rejestracji elementów odświeżamy ikony.
                PieceManager.OnPiecesRegistered += RefreshIcons940;
            }
            return go;
        }
        internal static GameObject TablePrefabGo, PylonPrefabGo;
        static bool s_iconHook;

        // Bez karty graficznej (np. serwer dedykowany) nie renderujemy.
        static bool NoGfx()
        {
            // Any exception counts as no graphics, so the caller skips rendering rather than
            // trying it again.
            try { return SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null; }
            catch (Exception e) { MagiaLog.Site("MagiaNornBoot#L205", e); return true; }
        }

        /// <summary>
        /// Tries the custom renderer first, then Jotunn's RenderManager at a fixed angle, names the
        /// sprite and records the result in IconCheck940.
        /// </summary>
        static Sprite RenderIcon(GameObject go, bool pylon, bool allowFallback)
        {
            Sprite icon = null;
            if (go != null && !NoGfx())
            {
                try { icon = MagiaNornIcon943.Render(go, pylon); }
                catch (Exception e) { MagiaLog.Site("Norn943.Icon", e); }
                if (icon == null)
                {
                try
                {
                    // Pitch 30 shows the flat table from above, and pitch 8 shows the upright
                    // pylon almost side-on; both turn 150 degrees around the vertical axis.
                    var rot = pylon ? UnityEngine.Quaternion.Euler(8f, 150f, 0f)
                                     : UnityEngine.Quaternion.Euler(30f, 150f, 0f);
                    var req = new Jotunn.Managers.RenderManager.RenderRequest(go)
                    {
                        Rotation = rot,
                        Width = 128, Height = 128,
                        FieldOfView = 0.5f,
                        DistanceMultiplier = pylon ? 1.05f : 1.0f
                    };
                    icon = Jotunn.Managers.RenderManager.Instance.Render(req);
                }
                catch (Exception e) { MagiaLog.Site("Norn940.Icon", e); }
                }
            }
            if (icon != null) icon.name = pylon ? "MR_IkonaPylonNorn943" : "MR_IkonaStolNorn943";
            // Recorded before the fallback decision, so with allowFallback false a null icon still
            // reads as the heart fallback even though null is returned.
            IconCheck940 = (pylon ? "pylon: " : "stół: ") + (icon != null ? "z bryły" : "zapas (serce)");
            if (MagiaRunicznaPlugin.Log != null)
                MagiaRunicznaPlugin.Log.LogInfo("Norn940: ikona " + IconCheck940);
            // Only the first build asks for the fallback; the refresh passes false so it never
            // replaces a rendered icon with the heart.
            if (icon == null && allowFallback) return HeartIcon();
            return icon;
        }
        internal static string ModelCheck = "nie budowano";
        internal static string IconCheck940 = "nie renderowano";

        static void RefreshIcons940()
        {
            PieceManager.OnPiecesRegistered -= RefreshIcons940;
            // Pairs each prefab with its pylon flag; a prefab whose build failed is null and is
            // skipped.
            var half = new[] { new KeyValuePair<GameObject, bool>(TablePrefabGo, false), new KeyValuePair<GameObject, bool>(PylonPrefabGo, true) };
            foreach (var kv in half)
            {
                var go = kv.Key;
                if (go == null) continue;
                try
                {
                    var model = go.transform.Find("Model");
                    if (model != null && !NoGfx())
                    {
                        MagiaNornModel.RefreshMats(model, kv.Value);
                    }
                    // Rendering again after the materials are refreshed lets the icon show the
                    // updated look; the Piece icon is replaced only when the new render succeeded.
                    var icon = RenderIcon(go, kv.Value, false);
                    var p = go.GetComponent<Piece>();
                    if (icon != null && p != null) p.m_icon = icon;
                }
                catch (Exception e) { MagiaLog.Site("Norn940.RefreshIcon", e); }
            }
        }

        // --- Limit na gracza i mierzony stół ---
        static float s_msgAt;

        // Łatka na Player.TryPlacePiece: liczymy stoły po twórcy, a pod limitem
        // dopytujemy serwer o jego liczbę.

        static void AskServer()
        {
            try
            {
                if (ZRoutedRpc.instance == null || ZNet.instance == null || Player.m_localPlayer == null) return;
                // The 5 second gate is updated before the host check, so the host also returns
                // early here.
                if (Time.time - s_askAt < 5f) return;          // zapytanie co 5 s wystarczy
                s_askAt = Time.time;
                if (ZNet.instance.IsServer()) return;          // gospodarz sam liczył w swojej łatce
                var srv = ZNet.instance.GetServerPeer();
                if (srv == null) return;
                ZRoutedRpc.instance.InvokeRoutedRPC(srv.m_uid, RpcAsk, Player.m_localPlayer.GetPlayerID());
            }
            catch (Exception e) { MagiaLog.Site("Norn.Ask", e); }
        }

        /// <summary>
        /// Harmony prefix: returning true runs the game's placement, while returning false with
        /// __result false reports the placement as failed.
        /// </summary>
        static bool TryPlacePrefix(Player __instance, Piece piece, ref bool __result)
        {
            try
            {
                // Only the local player's placements are limited; for any other player or a null
                // piece the game's placement runs unchanged.
                if (__instance == null || __instance != Player.m_localPlayer || piece == null) return true;
                // Limit na gracza obowiązuje tylko stół, nie pylon.
                if (!piece.name.StartsWith("MagiaRuniczna_StolNorn", StringComparison.Ordinal)) return true;
                int limit = S.LimitPerPlayer;
                // A limit of zero or less means no limit.
                if (limit <= 0) return true;
                int mine = MagiaStones930.CountMine("MagiaRuniczna_StolNorn", __instance.GetPlayerID());
                // Odpowiedź serwera jest ważna przez 120 s.
                if (Time.time - s_srvAt < 120f) mine = Math.Max(mine, s_srv);
                if (mine < limit)
                {
                    // Pod limitem: stawiamy i odświeżamy liczbę z serwera.
                    AskServer();
                    return true;
                }
                if (Time.time - s_msgAt > 2f)
                {
                    s_msgAt = Time.time;
                    __instance.Message(MessageHud.MessageType.Center, "Masz już " + mine + " Stół Norn (limit " + limit + " na gracza).");
                }
                // An exception in this method returns true, so a failure here allows the placement
                // instead of blocking it.
                __result = false;
                return false;
            }
            catch (Exception e) { MagiaLog.Site("Norn.TryPlace", e); return true; }
        }

        // Serwer liczy stoły po twórcy w swoich ZDO i odsyła liczbę pytającemu.
        internal static void EnsureRpc()
        {
            MagiaNornWorld.EnsureRpc(); MagiaSfx937.EnsureRpc();
            // Registers only once per ZRoutedRpc instance; a new instance, as in a new session,
            // registers again.
            if (ZRoutedRpc.instance == null) return; if (s_reg == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<long>(RpcAsk, (long sender, long creator) =>
            {
                try
                {
                    // The handler works only on the server and ignores creator 0.
                    if (ZNet.instance == null || !ZNet.instance.IsServer() || creator == 0 || ZDOMan.instance == null) return;
                    // Rebuilds the per-creator counts at most once every 5 s; the second test
                    // forces a rebuild if Time.time is now below the stored time, so the cache
                    // cannot stay stale.
                    if (Time.time - s_byAt > 5f || Time.time < s_byAt) { MagiaStones930.RebuildByCreator("MagiaRuniczna_StolNorn", s_by); s_byAt = Time.time; }
                    // A creator missing from the cache gets 0, because TryGetValue leaves mine at
                    // its default.
                    int mine; s_by.TryGetValue(creator, out mine);
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAnswer, mine);
                }
                catch (Exception e) { MagiaLog.Site("Norn.OnAsk", e); }
            });
            ZRoutedRpc.instance.Register<int>(RpcAnswer, (long sender, int n) =>
            {
                // Stores the latest count and when it arrived; TryPlacePrefix trusts it for 120 s.
                s_srv = n; s_srvAt = Time.time;
            });
            // Resetting the answer time to -1000 means a count from a previous session is treated
            // as expired.
            s_reg = ZRoutedRpc.instance; s_srv = 0; s_srvAt = -1000f;
        }

        const string RpcAsk = "MR_Norn937Ile", RpcAnswer = "MR_Norn937IleOdp";
        static ZRoutedRpc s_reg;
        static int s_srv;
        /// <summary>
        /// The starting values make both checks pass from the first frame: the first question is
        /// sent at once, and no server answer counts until one arrives.
        /// </summary>
        static float s_srvAt = -1000f, s_askAt = -100f;          // kiedy serwer odpowiedział; kiedy pytaliśmy
        /// <summary>
        /// Server-side cache that maps a creator id to that creator's table count, filled by
        /// RebuildByCreator.
        /// </summary>
        static readonly Dictionary<long, int> s_by = new Dictionary<long, int>();
        static float s_byAt = -100f;

        internal static void Apply(Harmony h)
        {
            try
            {
                // Targets the TryPlacePiece overload that takes a single Piece; if it is not
                // found, no patch is applied and the table limit is not enforced.
                var m = AccessTools.Method(typeof(Player), "TryPlacePiece", new[] { typeof(Piece) });
                if (m != null) h.Patch(m, prefix: new HarmonyMethod(typeof(MagiaNornBoot), "TryPlacePrefix"));
            }
            catch (Exception e) { MagiaLog.Site("Norn.ApplyLimit", e); }
            // These patches are applied outside the try above, so a failed limit patch does not
            // stop them.
            MagiaNornWorld.Apply(h);
            MagiaNornPanel.Apply(h);
            MagiaNornPose943.Apply(h);
        }

        internal static void Tick()
        {
            // The first two calls each have their own try, so a failure in one does not skip the
            // other or stop the sound ticks.
            try { MagiaNornTable.TickDrops(); } catch (Exception e) { MagiaLog.Site("Norn.TickDrops", e); }
            try { MagiaNornPanel.Tick(); } catch (Exception e) { MagiaLog.Site("Norn.PanelTick", e); }
            MagiaBifrostSound937.Tick();
            MagiaCloudSound937.Tick();
        }
    }
}
