/*
 * Adds two buildable hammer pieces, a rune stone and a menhir, and limits how many of each a
 * player may place. Register adds the texts and subscribes OnVanilla and OnLocations. OnVanilla
 * clones a vanilla base prefab for each piece, strips its visuals and adds a "Model" child that
 * ApplyModel fills. OnLocations later swaps the stone's procedural mesh for the largest rune-stone
 * mesh found in a game location, and reapplies it to the template and to every placed stone. Bind
 * must run before the prefabs are built, because Reqs and Rates read its entries. Placement checks
 * use local ZDO counts plus counts the server returns over routed RPCs, and Tick claims healing
 * from one menhir at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>0.40.930: kamień runiczny i menhir runiczny.</summary>
    internal static class MagiaStones930
    {
        /// <summary>
        /// Each token is both the piece name and the base of its description key ("_desc" is
        /// appended). The stone token is also used as the RuneStone name and topic.
        /// </summary>
        internal const string TokStone = "$piece_magiaruniczna_kamien";
        internal const string TokMenhir = "$piece_magiaruniczna_menhir";
        /// <summary>
        /// Cost strings in the form "Prefab:amount,…". Reqs reads them only inside Build, which
        /// runs once per session, so edits apply after the prefabs are rebuilt.
        /// </summary>
        internal static ConfigEntry<string> StoneReqs;
        internal static ConfigEntry<string> MenhirReqs;
        /// <summary>
        /// These stay null until Bind runs. Until then Rates falls back to built-in defaults that
        /// match the Bind defaults.
        /// </summary>
        internal static ConfigEntry<float> MenhirHpRate, MenhirHpCost, MenhirStRate, MenhirStCost;
        /// <summary>
        /// Set by OnVanilla according to whether Build returned a prefab.
        /// </summary>
        internal static bool StoneRegistered, MenhirRegistered;
        /// <summary>
        /// Becomes true once OnLocations takes a mesh from a game location. Nothing here resets it.
        /// </summary>
        internal static bool MeshFromGame;
        /// <summary>
        /// Template prefabs returned by Build. s_stone is re-modelled when the game mesh arrives.
        /// </summary>
        private static GameObject s_stone, s_menhir;
        /// <summary>
        /// s_fallbackMat is the first renderer material of a stone base seen in Build. The menhir
        /// model uses it, and Granite uses it as a last source. s_gameMat is the main material of
        /// the location mesh, and s_granite is the cached grey copy.
        /// </summary>
        private static Material s_fallbackMat, s_gameMat, s_granite;
        /// <summary>
        /// s_gameMats holds every material of the location renderer. s_skins caches their processed
        /// copies and is cleared when OnLocations finds a new source.
        /// </summary>
        private static Material[] s_gameMats, s_skins;
        /// <summary>
        /// s_lightMesh is the brightened copy made from s_lightSrc. The cache is keyed by its
        /// source, so a different source mesh rebuilds it.
        /// </summary>
        private static Mesh s_lightMesh, s_lightSrc, s_gameMesh, s_fallbackMesh;
        /// <summary>
        /// Makes the location search in OnLocations run only once.
        /// </summary>
        private static bool s_meshTried;
        /// <summary>
        /// Time of the last centre message. The placement limit and the removal block share it, so
        /// together they show at most one message per 2 s.
        /// </summary>
        private static float s_msgAt;
        /// <summary>
        /// Diagnostic text naming where the stone mesh came from, written into the logs after Build
        /// and OnLocations.
        /// </summary>
        internal static string MeshSource = "zapas (bryła z kodu)";
        /// <summary>
        /// Holds "ok" or the failure place reported by the menhir self-test in ApplyModel.
        /// </summary>
        internal static string MenhirModelCheck = "nie budowano";
        internal static bool MenhirModelOk;

        /// <summary>
        /// Builds a fresh rates value on every read. Each bound entry supplies its value and an
        /// unbound one falls back to its default, and the result passes through Sane before being
        /// returned.
        /// </summary>
        internal static MagiaRules930.MenhirRates Rates
        {
            get
            {
                return new MagiaRules930.MenhirRates
                {
                    HpPerSec = MenhirHpRate != null ? MenhirHpRate.Value : 3f,
                    HpCost = MenhirHpCost != null ? MenhirHpCost.Value : 0.8f,
                    StPerSec = MenhirStRate != null ? MenhirStRate.Value : 5f,
                    StCost = MenhirStCost != null ? MenhirStCost.Value : 0.45f
                }.Sane();
            }
        }

        /// <summary>
        /// Registers the same texts under both Polish and English; English gets its own dictionary
        /// copy. OnVanilla unsubscribes itself and OnLocations guards with s_meshTried, so each
        /// runs its work once. Any failure here is only logged as a warning.
        /// </summary>
        internal static void Register()
        {
            try
            {
                var loc = LocalizationManager.Instance.GetLocalization();
                var texts = new Dictionary<string, string>
                {
                    { "piece_magiaruniczna_kamien", "Kamień runiczny" },
                    { "piece_magiaruniczna_kamien_desc", "Kamień runiczny z wyrytym tekstem. Działa jak kamienie świata: medytacja przy kamieniu (esencja) i pentagram Sieci Odyna. Mannaz go nie pokazuje. Najwyżej 5 na gracza." },
                    { "piece_magiaruniczna_kamien_tekst", "Runy wyryte ręką żywego. Kto usiądzie tu w ciszy, usłyszy szum korzeni Yggdrasila, a kruki Odyna odnajdą to miejsce." },
                    { "piece_magiaruniczna_menhir", "Menhir runiczny" },
                    { "piece_magiaruniczna_menhir_desc", "Splot trzech kamiennych kolumn ze złotymi nićmi; nad nim unosi się złoty pierścień run z kryształem (czerwonym przy zdrowiu, żółtym przy kondycji). Przytrzymaj E, by wlać przepływ (pula do 300 Y). Krótkie E przełącza tryb: zdrowie (w promieniu 8 m +3 HP/s, pula traci 0,8 Y/s za leczonego gracza) albo kondycja (+5 kondycji/s, 0,45 Y/s za gracza, tylko gdy jej brakuje). Pula płaci tylko, gdy naprawdę leczy. Najwyżej 2 na gracza." }
                };
                string lang = "Polish";
                loc.AddTranslation(lang, texts);
                lang = "English";
                loc.AddTranslation(lang, new Dictionary<string, string>(texts));
                // Building waits for vanilla prefabs because Build clones them and reads their
                // materials.
                PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
                ZoneManager.OnVanillaLocationsAvailable += OnLocations;
            }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogWarning("Kamień runiczny / menhir 930: rejestracja " + e.Message); }
        }

        /// <summary>
        /// All six entries sit in one admin-only section. Rates are limited to 0–10 and per-player
        /// costs to 0.01–5. The defaults here are the same values Rates and Reqs fall back to.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            StoneReqs = cfg.Bind("0 - Ksiega Run (synchronizowane)", "KamienRunicznyKosztV1",
                "Stone:30,MagiaRuniczna_Esencja:5", new ConfigDescription(
                    "0.40.930: koszt Kamienia runicznego (młotek, Krąg runiczny), „Prefab:ilość,…”. Działa po ponownym uruchomieniu gry.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MenhirReqs = cfg.Bind("0 - Ksiega Run (synchronizowane)", "MenhirRunicznyKosztV1",
                "Stone:30,MagiaRuniczna_Esencja:10", new ConfigDescription(
                    "0.40.930: koszt Menhiru runicznego (młotek, Krąg runiczny), „Prefab:ilość,…”. Działa po ponownym uruchomieniu gry.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MenhirHpRate = cfg.Bind("0 - Ksiega Run (synchronizowane)", "MenhirZdrowieHPnaSekundeV2", 3f, new ConfigDescription(
                "0.40.932: Menhir runiczny, tryb zdrowia – ile HP/s leczy w promieniu 8 m (domyślnie 3; zastępuje V1).", new AcceptableValueRange<float>(0f, 10f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MenhirHpCost = cfg.Bind("0 - Ksiega Run (synchronizowane)", "MenhirZdrowieKosztYnaSekundeV2", 0.8f, new ConfigDescription(
                "0.40.932: Menhir runiczny, tryb zdrowia – ile Y/s traci pula za każdego leczonego gracza, tylko gdy brakuje mu zdrowia (domyślnie 0,8; zastępuje V1).", new AcceptableValueRange<float>(0.01f, 5f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MenhirStRate = cfg.Bind("0 - Ksiega Run (synchronizowane)", "MenhirKondycjaNaSekundeV2", 5f, new ConfigDescription(
                "0.40.933: Menhir runiczny, tryb kondycji – ile kondycji/s dodaje w promieniu 8 m (domyślnie 5; zastępuje V1).", new AcceptableValueRange<float>(0f, 10f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MenhirStCost = cfg.Bind("0 - Ksiega Run (synchronizowane)", "MenhirKondycjaKosztYnaSekundeV2", 0.45f, new ConfigDescription(
                "0.40.933: Menhir runiczny, tryb kondycji – ile Y/s traci pula za każdego gracza, tylko gdy brakuje mu kondycji (domyślnie 0,45; zastępuje V1).", new AcceptableValueRange<float>(0.01f, 5f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Unsubscribes first so the prefabs are built only once. Each piece is built in its own
        /// try, so a failing stone does not stop the menhir.
        /// </summary>
        private static void OnVanilla()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            try { s_stone = Build(false); StoneRegistered = s_stone != null; }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogError("Kamień runiczny 930: " + e); }
            try { s_menhir = Build(true); MenhirRegistered = s_menhir != null; }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogError("Menhir runiczny 930: " + e); }
        }

        /// <summary>
        /// Parses the configured cost string. If parsing fails, it warns (only when the string is
        /// non-empty) and parses the built-in default instead. Example:
        /// "Stone:30,MagiaRuniczna_Esencja:5" yields two requirements, 30 Stone and 5 Esencja, each
        /// with no per-level amount and recover set to true.
        /// </summary>
        private static RequirementConfig[] Reqs(bool menhir)
        {
            var list = new List<KeyValuePair<string, int>>();
            string cfg = menhir ? MenhirReqs?.Value : StoneReqs?.Value;
            if (!MagiaRules930.ParseReqs(cfg, list))
            {
                if (!string.IsNullOrEmpty(cfg)) MagiaRunicznaPlugin.Log?.LogWarning("930: zły koszt „" + cfg + "” – domyślny");
                MagiaRules930.ParseReqs(menhir ? "Stone:30,MagiaRuniczna_Esencja:10" : "Stone:30,MagiaRuniczna_Esencja:5", list);
            }
            var outList = new List<RequirementConfig>();
            foreach (var kv in list) outList.Add(new RequirementConfig(kv.Key, kv.Value, 0, recover: true));
            return outList.ToArray();
        }

        /// <summary>
        /// Clones the first available base prefab and clears everything visual or solid from it. It
        /// then adds an empty "Model" child that ApplyModel fills and points WearNTear at that
        /// child. Finally it sets up the Piece, adds either the RuneStone pair or the menhir
        /// component, and registers the piece with the hammer using a rendered icon and the parsed
        /// costs.
        /// </summary>
        private static GameObject Build(bool menhir)
        {
            string prefabName = menhir ? "MagiaRuniczna_MenhirRuniczny" : "MagiaRuniczna_KamienRuniczny";
            string tok = menhir ? TokMenhir : TokStone;
            GameObject go = null; string baseName = null;
            // Bases are tried in this order. The banner is the last resort and is never used as a
            // material source.
            foreach (string b in new[] { "stone_wall_1x1", "stone_pillar", "piece_banner01" })
            {
                GameObject src = null;
                try { src = PrefabManager.Instance.GetPrefab(b); } catch (Exception e) { MagiaLog.Site("Stones930.GetPrefab", e); }
                if (src == null) continue;
                // The fallback material is taken from the first stone base that loads, even if
                // cloning that base then fails.
                if (s_fallbackMat == null && b != "piece_banner01")
                {
                    var r = src.GetComponentInChildren<MeshRenderer>(true);
                    if (r != null) s_fallbackMat = r.sharedMaterial;
                }
                // The loop stops at the first successful clone; baseName is kept only for the log
                // line.
                go = PrefabManager.Instance.CreateClonedPrefab(prefabName, b);
                if (go != null) { baseName = b; break; }
            }
            if (go == null) { MagiaRunicznaPlugin.Log?.LogError("930: brak bazy dla " + prefabName); return null; }

            // Bryła startowa: siatka kamienia z gry jest podczepiana w OnLocations.
            var lg = go.GetComponent<LODGroup>();
            // The LOD group, all children, root colliders, renderers and mesh filter are removed,
            // so only the Model child added below supplies visuals and collision.
            if (lg != null) UnityEngine.Object.DestroyImmediate(lg);
            // Iterates backwards because DestroyImmediate shrinks childCount straight away.
            for (int i = go.transform.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
            foreach (var c in go.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(c);
            foreach (var r in go.GetComponents<Renderer>()) UnityEngine.Object.DestroyImmediate(r);
            var mf = go.GetComponent<MeshFilter>();
            if (mf != null) UnityEngine.Object.DestroyImmediate(mf);
            // If no layer named "piece" exists, the clone keeps its own layer.
            int pieceLayer = LayerMask.NameToLayer("piece"); if (pieceLayer < 0) pieceLayer = go.layer;

            // ApplyModel and MagiaKamien4215 look this child up by the name "Model", so the name
            // must stay.
            var model = new GameObject("Model") { layer = pieceLayer };
            model.transform.SetParent(go.transform, false);
            model.AddComponent<MeshFilter>();
            var pmr = model.AddComponent<MeshRenderer>();
            pmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            model.AddComponent<BoxCollider>();
            ApplyModel(go, menhir);

            var wnt = go.GetComponent<WearNTear>();
            // Every wear state points to the same Model child, so damage never switches to a
            // removed child. No wet variant is used, and the piece can support others.
            if (wnt != null) { wnt.m_new = model; wnt.m_worn = model; wnt.m_broken = model; wnt.m_wet = null; wnt.m_supports = true; }

            var piece = go.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = tok; piece.m_description = tok + "_desc";
                piece.m_canRotate = true; piece.m_comfort = 0; piece.m_isUpgrade = false;
                MagiaPieceRules.PlaceAnywhere(piece, menhir ? "Menhir" : "Kamień runiczny");
            }
            // Only the stone gets a RuneStone: fixed text token, no random texts, no map reveal.
            // MagiaBuiltRuneStone marks built stones so that OnLocations and CanBeRemovedPostfix
            // can find them.
            if (!menhir)
            {
                var rs = go.AddComponent<RuneStone>();
                rs.m_name = TokStone; rs.m_topic = TokStone; rs.m_label = "";
                rs.m_text = "$piece_magiaruniczna_kamien_tekst";
                rs.m_randomTexts = new List<RuneStone.RandomRuneText>();
                rs.m_locationName = ""; rs.m_showMap = false; rs.m_dreamCinematic = "";
                go.AddComponent<MagiaBuiltRuneStone>();
            }
            else go.AddComponent<MagiaMenhir>();

            // The icon is rendered with allowFallback true, so a drawn silhouette replaces it if
            // rendering fails.
            var pc = new PieceConfig
            {
                Name = tok, Description = tok + "_desc", PieceTable = "Hammer", Category = "Rune World",
                CraftingStation = "MagiaRuniczna_KragRuniczny", Icon = Icon(go, menhir, true),
                Requirements = Reqs(menhir)
            };
            PieceManager.Instance.AddPiece(new CustomPiece(go, pc));
            MagiaRunicznaPlugin.Log?.LogInfo("930: " + prefabName + " w młotku (Inne, Krąg runiczny), baza " + baseName + ", bryła: " + (menhir ? "splot z kryształem (kod), samotest " + MenhirModelCheck : MeshSource));
            return go;
        }

        /// <summary>
        /// Uses the game location mesh once OnLocations has found one, otherwise the procedural
        /// fallback.
        /// </summary>
        internal static Mesh CurrentMesh { get { return s_gameMesh != null ? s_gameMesh : FallbackMesh(); } }

        /// <summary>
        /// For the menhir, this hands off to MagiaMenhirModel930 and runs its self-test. For the
        /// stone, it first lets MagiaKamien4215.Apply handle the model and stops if that returns
        /// true. Otherwise it uses the brightened CurrentMesh with the stone skins, scales it by
        /// 1.25, sinks its base slightly and fits the box collider to the mesh bounds.
        /// </summary>
        private static void ApplyModel(GameObject go, bool menhir)
        {
            if (go == null) return;
            var model = go.transform.Find("Model");
            if (model == null) return;
            if (menhir)
            {
                MagiaMenhirModel930.Apply(model, s_fallbackMat);
                model.localScale = Vector3.one * 1f;
                model.localPosition = Vector3.zero;
                string where;
                // Stores the self-test result for the log line written in Build.
                MenhirModelOk = MagiaMenhirModel930.Verify(go, out where);
                MenhirModelCheck = MenhirModelOk ? "ok" : where;
                if (!MenhirModelOk) MagiaRunicznaPlugin.Log?.LogError("930: bryła menhiru (splot) – samotest: " + where);
                else MagiaRunicznaPlugin.Log?.LogInfo("931: bryła menhiru (splot z kryształem, skala 0,5, wys. " + MagiaMenhirModel930.Height.ToString("0.00", CultureInfo.InvariantCulture) + " m) – samotest ok; materiał: " + MagiaMenhirModel930.ShaderInfo);
                return;
            }
            if (MagiaKamien4215.Apply(model)) return;
            var sharedMesh = LightMesh(CurrentMesh);
            var mf = model.GetComponent<MeshFilter>();
            if (mf != null) mf.sharedMesh = sharedMesh;
            var mr = model.GetComponent<MeshRenderer>();
            if (mr != null) mr.sharedMaterials = StoneSkins();
            float scale = 1.25f, groundCover = 0.12f;
            var bounds = sharedMesh.bounds;
            model.localScale = Vector3.one * scale;
            // Lifts the mesh so its bottom ends 0.12 mesh units (0.15 m after scaling) below the
            // pivot. Example: min.y −0.5 gives (0.5 − 0.12) × 1.25 = 0.475 up, and the bottom
            // lands at 0.475 − 0.625 = −0.15. With min.y 0 (the fallback mesh) there is no lift
            // and the bottom stays at the pivot.
            model.localPosition = new Vector3(0f, Mathf.Max(0f, -bounds.min.y - groundCover) * scale, 0f);
            var collider = model.GetComponent<BoxCollider>();
            // The collider sits on the scaled Model, so unscaled mesh bounds fit it.
            if (collider != null) { collider.center = bounds.center; collider.size = bounds.size; }
        }


        // 0.40.994: gładki szary granit z materiału kamiennych ścian.
        internal static Material Granite()
        {
            if (s_granite != null) return s_granite;
            Material src = null;
            foreach (string b in new[] { "stone_wall_2x1", "stone_wall_1x1", "stone_floor" })
            {
                try
                {
                    var pf = PrefabManager.Instance.GetPrefab(b);
                    if (pf == null) continue;
                    foreach (var mr in pf.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        var m = mr != null ? mr.sharedMaterial : null;
                        if (m == null || m.mainTexture == null) continue;
                        // This break leaves only the renderer loop; the check after the try ends
                        // the base loop.
                        if (MagiaWyglad981Rules.IsPieceShader(m.shader != null ? m.shader.name : null)) { src = m; break; }
                    }
                }
                catch (Exception e) { MagiaLog.Site("Stones994.Granit " + b, e); }
                if (src != null) break;
            }
            if (src == null) src = s_fallbackMat;
            if (src == null) return null;
            try
            {
                var m = new Material(src) { name = "MR994_KamienGranit" };
                // Each property is set only if the shader has it, because sources may use
                // different shaders.
                if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(0.42f, 0.43f, 0.45f, 1f));
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
                if (m.HasProperty("_Emission")) m.SetColor("_Emission", Color.black);
                m.DisableKeyword("_EMISSION");
                s_granite = m;
            }
            catch (Exception e) { MagiaLog.Site("Stones994.GranitMat", e); }
            return s_granite != null ? s_granite : src;
        }

        // 0.40.994: kopie materiałów kamienia z gry, emisja wyciszona.
        private static Material[] StoneSkins()
        {
            if (s_skins != null) return s_skins;
            var src = s_gameMats;
            if (src == null || src.Length == 0) src = s_gameMat != null ? new[] { s_gameMat } : null;
            // Example: three location materials give three slots. With none, and no s_gameMat,
            // there is one slot with no source, which becomes granite.
            int n = src != null && src.Length > 0 ? src.Length : 1;
            var arr = new Material[n];
            for (int i = 0; i < n; i++)
            {
                var b = src != null && i < src.Length ? src[i] : s_gameMat;
                if (b == null) { arr[i] = Granite(); continue; }      // bez wzorca – szary granit
                Material m;
                try { m = new Material(b) { name = "MR417_Kamien_" + i }; }
                catch (Exception e) { MagiaLog.Site("Stones417.Mat", e); arr[i] = Granite(); continue; }  // 0.40.994
                CalmEmission(m, i == 0 ? 0.05f : 0.2f);
                NoMossSmooth(m);                     // 0.40.995: brak mchu / pokrycia śniegiem na całym kamieniu
                MagiaPieceRipple937.Zero(m);         // 0.40.997: bez falowania
                arr[i] = m;
            }
            s_skins = arr;
            return arr;
        }

        // 0.40.995: wygładza kamień z gry – nie wyświetla żadnego mchu (moss/grass/cover/snow)
        // i żadnego pokrycia śniegiem. Dotyczy wyłącznie naszej kopii materiału (wzorzec w grze nietknięty).
        private static void NoMossSmooth(Material m)
        {
            if (m == null || m.shader == null) return;
            try
            {
                int n = m.shader.GetPropertyCount();
                for (int i = 0; i < n; i++)
                {
                    string p = m.shader.GetPropertyName(i);
                    string low = p.ToLowerInvariant();
                    var t = m.shader.GetPropertyType(i);
                    bool moss = low.Contains("moss") || low.Contains("snow") || low.Contains("cover") || low.Contains("grass");
                    if (t == UnityEngine.Rendering.ShaderPropertyType.Texture)
                    {
                        var tx = m.GetTexture(p);
                        if (moss) m.SetTexture(p, null);          // brak mapy mchu/pokrycia
                        else if (tx != null && tx.filterMode == FilterMode.Point) tx.filterMode = FilterMode.Bilinear; // tekstura kamienia gładsza
                    }
                    else if (moss)
                    {
                        if (t == UnityEngine.Rendering.ShaderPropertyType.Float || t == UnityEngine.Rendering.ShaderPropertyType.Range) m.SetFloat(p, 0f);
                        else if (t == UnityEngine.Rendering.ShaderPropertyType.Color) m.SetColor(p, new Color(0f, 0f, 0f, 0f));
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("Stones.NoMoss", e); }
        }

        // 0.40.995: emisja kamienia przycięta do progu.
        private static void CalmEmission(Material m, float cap)
        {
            if (m == null) return;
            CalmOne(m, "_EmissionColor", cap);
            CalmOne(m, "_Emission", cap);
        }
        /// <summary>
        /// Scales the whole colour so its brightest channel equals the cap, keeping the hue.
        /// Example: (0.4, 0.2, 0, 1) with cap 0.05 gives factor 0.125 and (0.05, 0.025, 0, 0.125);
        /// alpha is scaled too. Colours already at or under the cap stay unchanged.
        /// </summary>
        private static void CalmOne(Material m, string prop, float cap)
        {
            if (!m.HasProperty(prop)) return;
            var c = m.GetColor(prop);
            float mx = c.maxColorComponent;
            if (mx > cap) m.SetColor(prop, c * (cap / mx));
        }

        // 0.40.8.12: jasna kopia siatki. Zbyt ciemne kolory wierzchołków
        // (średnia 0,02–0,4) są rozjaśniane do średniej 0,55.
        private static Mesh LightMesh(Mesh src)
        {
            if (src == null) return null;
            if (s_lightMesh != null && s_lightSrc == src) return s_lightMesh;
            var m = UnityEngine.Object.Instantiate(src);
            m.name = "MR417_KamienSiatka";
            var colors = m.colors;
            if (colors != null && colors.Length == m.vertexCount && colors.Length > 0)
            {
                float sum = 0f;
                for (int i = 0; i < colors.Length; i++) sum += colors[i].grayscale;
                float avg = sum / colors.Length;
                if (avg > 0.02f && avg < 0.4f)
                {
                    float gain = 0.55f / avg;
                    for (int i = 0; i < colors.Length; i++)
                    {
                        var c = colors[i];
                        colors[i] = new Color(
                            Mathf.Min(1f, c.r * gain),
                            Mathf.Min(1f, c.g * gain),
                            Mathf.Min(1f, c.b * gain), c.a);
                    }
                    m.colors = colors;
                }
            }
            s_lightSrc = src; s_lightMesh = m;
            return m;
        }

        /// <summary>
        /// Builds and caches a tapering four-sided slab. It has four rectangular rings at heights
        /// 0, 1.6, 2.15 and 2.3 with shrinking half-widths, two triangles per side between rings,
        /// and a top cap but no bottom face. UVs are projected from x+z horizontally and half the
        /// height vertically.
        /// </summary>
        private static Mesh FallbackMesh()
        {
            if (s_fallbackMesh != null) return s_fallbackMesh;
            var v = new List<Vector3>();
            var t = new List<int>();
            float[] y = { 0f, 1.6f, 2.15f, 2.3f };
            float[] ox = { 0.55f, 0.5f, 0.38f, 0.18f };
            float[] oz = { 0.24f, 0.22f, 0.18f, 0.1f };
            for (int i = 0; i < y.Length; i++)
            {
                v.Add(new Vector3(-ox[i], y[i], -oz[i]));
                v.Add(new Vector3(ox[i], y[i], -oz[i]));
                v.Add(new Vector3(ox[i], y[i], oz[i]));
                v.Add(new Vector3(-ox[i], y[i], oz[i]));
            }
            for (int i = 0; i < y.Length - 1; i++)
                for (int k = 0; k < 4; k++)
                {
                    // Ring i holds vertices i*4 to i*4+3, and c/d are the same corners one ring
                    // up. The modulo closes the loop: i=0, k=3 gives a=3, b=0, c=7, d=4.
                    int a = i * 4 + k, b = i * 4 + (k + 1) % 4, c = a + 4, d = b + 4;
                    t.Add(a); t.Add(c); t.Add(b);
                    t.Add(b); t.Add(c); t.Add(d);
                }
            // The cap uses the last ring, whose vertices start at index 12.
            int top = (y.Length - 1) * 4;
            t.Add(top); t.Add(top + 3); t.Add(top + 1);
            t.Add(top + 1); t.Add(top + 3); t.Add(top + 2);
            var m = new Mesh { name = "MR_KamienRunicznyZapas" };
            m.SetVertices(v); m.SetTriangles(t, 0); m.RecalculateNormals(); m.RecalculateBounds();
            var uv = new Vector2[v.Count];
            for (int i = 0; i < v.Count; i++) uv[i] = new Vector2(v[i].x + v[i].z, v[i].y * 0.5f);
            m.uv = uv;
            s_fallbackMesh = m;
            return m;
        }

        /// <summary>
        /// Runs once. For each listed location, it loads the prefab and searches under its
        /// RuneStone (or the whole prefab if there is none) for the mesh with the largest bounding
        /// volume that also has a material. The first location that yields one wins. It resets the
        /// material and mesh caches, reapplies the model to the template and to every placed stone,
        /// and refreshes the icon. If nothing is found, the fallback mesh stays.
        /// </summary>
        private static void OnLocations()
        {
            if (s_meshTried) return;
            s_meshTried = true;
            try
            {
                foreach (string loc in MagiaRules930.MeshLocations)
                {
                    ZoneSystem.ZoneLocation zl = null;
                    try { zl = ZoneManager.Instance.GetZoneLocation(loc); } catch (Exception e) { MagiaLog.Site("Stones930.GetZoneLocation", e); }
                    if (zl == null) continue;
                    GameObject prefab = null;
                    try { zl.m_prefab.Load(); prefab = zl.m_prefab.Asset; } catch (Exception e) { MagiaLog.Site("Stones930.Load", e); }
                    if (prefab == null) continue;
                    var rs = prefab.GetComponentInChildren<RuneStone>(true);
                    // Jeśli brak RuneStone, szukaj w całej lokacji;
                    // bierz największy mesh, nigdy pierwszy z brzegu.
                    var root = rs != null ? rs.transform : prefab.transform;
                    // Starting at zero volume means flat meshes with a zero-size axis are never
                    // chosen.
                    MeshFilter best = null; float bestVol = 0.0f;
                    foreach (var cand in root.GetComponentsInChildren<MeshFilter>(true))
                    {
                        if (cand == null || cand.sharedMesh == null) continue;
                        var cr = cand.GetComponent<MeshRenderer>();
                        if (cr == null || cr.sharedMaterial == null) continue;
                        var s = cand.sharedMesh.bounds.size;
                        // Example: bounds of 2 × 3 × 0.5 give a volume of 3.
                        float v = s.x * s.y * s.z;
                        if (v > bestVol) { bestVol = v; best = cand; }
                    }
                    if (best == null) continue;
                    s_gameMesh = best.sharedMesh; s_gameMat = best.GetComponent<MeshRenderer>().sharedMaterial;
                    // 0.40.938: kopiujemy wszystkie sharedMaterials z runicznej płyty.
                    s_gameMats = best.GetComponent<MeshRenderer>().sharedMaterials;
                    // Without clearing these, StoneSkins and LightMesh would keep returning copies
                    // built from the fallback source.
                    s_skins = null;
                    s_lightMesh = null; s_lightSrc = null;
                    MeshFromGame = true;
                    MeshSource = loc + "/" + (rs != null ? rs.name : "?") + "/" + best.name + " (siatka " + s_gameMesh.name + ", materiał " + s_gameMat.name + ")";
                    break;
                }
                if (!MeshFromGame) { MagiaRunicznaPlugin.Log?.LogWarning("930: bryły RuneStone z lokacji nie wczytano – zostaje zapas"); return; }
                ApplyModel(s_stone, false);
                // Stones already placed in the scene are re-modelled as well; the template is
                // skipped because it was handled just above. By default FindObjectsOfType returns
                // only active objects.
                foreach (var built in UnityEngine.Object.FindObjectsOfType<MagiaBuiltRuneStone>())
                    if (built != null && built.gameObject != s_stone) ApplyModel(built.gameObject, false);
                // Refreshes without the drawn fallback, so the existing icon stays if rendering
                // fails.
                RefreshIcon(s_stone, false);
                MagiaRunicznaPlugin.Log?.LogInfo("930: bryła kamienia runicznego z gry: " + MeshSource);
            }
            catch (Exception e) { MagiaLog.Site("Stones930.OnLocations", e); }
        }

        private static void RefreshIcon(GameObject go, bool menhir)
        {
            if (go == null) return; var sp = Icon(go, menhir, false); var p = go.GetComponent<Piece>();
            if (sp != null && p != null) p.m_icon = sp;
        }

        /// <summary>
        /// Renders a 128 px icon of the prefab. If that fails and a fallback is allowed, it draws a
        /// 64×64 silhouette: x is the row and zc the column, and rows 5–59 are filled within a
        /// half-width of 22 − 0.12x that narrows a further 1.2 per row above row 50. Example: row
        /// 10 fills columns 12–52, row 55 fills 23–41. It returns null if drawing fails too.
        /// </summary>
        private static Sprite Icon(GameObject go, bool menhir, bool allowFallback = true)
        {
            Sprite sp = null;
            try
            {
                var rr = new RenderManager.RenderRequest(go) { Rotation = Quaternion.Euler(12f, 160f, 0f), Width = 128, Height = 128, FieldOfView = 0.5f, DistanceMultiplier = 1.1f };
                sp = RenderManager.Instance.Render(rr);
            }
            catch (Exception e) { MagiaLog.Site("Stones930.Icon", e); }
            if (sp != null || !allowFallback) return sp;
            try
            {
                var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "MR_IkonaKamien930" };
                Color c = menhir ? new Color(0.86f, 0.88f, 0.9f) : new Color(0.5f, 0.5f, 0.52f);
                for (int x = 0; x < 64; x++) for (int zc = 0; zc < 64; zc++)
                    {
                        float w = 22f - x * 0.12f - (x > 50 ? (x - 50) * 1.2f : 0f);
                        bool on = x > 4 && x < 60 && Mathf.Abs(zc - 32) < w;
                        tex.SetPixel(zc, x, on ? c : new Color(0, 0, 0, 0));
                    }
                tex.Apply(false, false);
                return Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
            }
            catch (Exception e) { MagiaLog.Site("Stones930.IconFallback", e); return null; }
        }

        // ---------------- reguły + RPC licznika ----------------
        private static AccessTools.FieldRef<Player, GameObject> s_ghost;
        /// <summary>
        /// Both names must be registered through EnsureRpc on server and client for the ask/answer
        /// exchange to work.
        /// </summary>
        private const string RpcAsk = "MR_Kamien930Ile";
        private const string RpcAnswer = "MR_Kamien930IleOdp";
        /// <summary>
        /// The RPC instance the handlers were registered on; a new instance triggers registration
        /// again.
        /// </summary>
        private static ZRoutedRpc s_reg;
        private static float s_tickAt;
        /// <summary>
        /// −1 means no answer has arrived yet; ServerCount treats it as 0.
        /// </summary>
        private static int s_srvStone = -1, s_srvMenhir = -1;
        /// <summary>
        /// Start at −100 so the first age and throttle checks pass immediately.
        /// </summary>
        private static float s_srvAt = -100f, s_askAt = -100f, s_srvCacheAt = -100f;
        /// <summary>
        /// Per-creator counts from the server's last world scan, shared by every player who asks.
        /// </summary>
        private static readonly Dictionary<long, int> s_srvStoneBy = new Dictionary<long, int>();
        private static readonly Dictionary<long, int> s_srvMenhirBy = new Dictionary<long, int>();
        /// <summary>
        /// Scratch collections reused by RebuildByCreator and emptied after each use.
        /// </summary>
        private static readonly List<ZDO> s_srvScan = new List<ZDO>();
        private static readonly HashSet<ZDOID> s_srvSeen = new HashSet<ZDOID>();

        /// <summary>
        /// Hooks placement and removal. If either method is not found, that patch is skipped.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            try
            {
                s_ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
                var tp = AccessTools.Method(typeof(Player), "TryPlacePiece", new[] { typeof(Piece) });
                if (tp != null) h.Patch(tp, prefix: new HarmonyMethod(typeof(MagiaStones930), nameof(TryPlacePrefix)));
                var cr = AccessTools.Method(typeof(Piece), "CanBeRemoved");
                if (cr != null) h.Patch(cr, postfix: new HarmonyMethod(typeof(MagiaStones930), nameof(CanBeRemovedPostfix)));
            }
            catch (Exception e) { MagiaLog.Site("Stones930.Apply", e); }
        }

        /// <summary>
        /// Prefix matching also accepts instance names with a suffix, e.g.
        /// "MagiaRuniczna_MenhirRuniczny(Clone)" gives 2. It returns 1 for the stone, 2 for the
        /// menhir and 0 otherwise.
        /// </summary>
        internal static int Kind(string n)
        {
            if (string.IsNullOrEmpty(n)) return 0;
            if (n.StartsWith("MagiaRuniczna_KamienRuniczny", StringComparison.Ordinal)) return 1;
            if (n.StartsWith("MagiaRuniczna_MenhirRuniczny", StringComparison.Ordinal)) return 2;
            return 0;
        }

        /// <summary>
        /// Acts only for the local player placing one of these pieces. Below the limit it refreshes
        /// the server count and lets the original run. At the limit it shows a throttled message
        /// and skips the original, with the result set to false. Any exception lets placement go
        /// ahead.
        /// </summary>
        private static bool TryPlacePrefix(Player __instance, Piece piece, ref bool __result)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || piece == null) return true;
                int kind = Kind(piece.name);
                if (kind == 0) return true;
                // 0.40.991: własny stan może być opóźniony po relogu – bierzemy większą wartość z serwera
                int mine = Math.Max(CountMine(kind == 2 ? "MagiaRuniczna_MenhirRuniczny" : "MagiaRuniczna_KamienRuniczny", __instance.GetPlayerID()), ServerCount(kind));
                if (!MagiaRules930.LimitReached(mine, kind == 2))
                {
                    AskServer();                      // 0.40.996: lekkie ponowne sprawdzenie bez zalewania sieci
                    return true;
                }
                if (Time.time - s_msgAt > 2f)
                {
                    s_msgAt = Time.time;
                    __instance.Message(MessageHud.MessageType.Center, MagiaRules930.LimitMessage(MagiaLang.En, kind == 2, mine), 0, null);
                }
                __result = false;
                return false;
            }
            catch (Exception e) { MagiaLog.Site("Stones930.TryPlace", e); return true; }
        }

        // Zbudowany kamień, który trzyma aktywny pentagram Sieci Odyna,
        // nie może zostać rozebrany.
        private static void CanBeRemovedPostfix(Piece __instance, ref bool __result)
        {
            try
            {
                if (!__result || __instance == null) return;
                if (__instance.GetComponent<MagiaBuiltRuneStone>() == null) return;
                var rs = __instance.GetComponent<RuneStone>();
                if (rs == null || !MagiaOdynSite.CoversStone(rs)) return;
                __result = false;
                var p = Player.m_localPlayer;
                if (p != null && Time.time - s_msgAt > 2f)
                {
                    s_msgAt = Time.time;
                    p.Message(MessageHud.MessageType.Center, MagiaLang.En ? "The rune stone holds an active Odin's Network pentagram – remove it after the task." : "Kamień trzyma aktywny pentagram Sieci Odyna – zdejmiesz go po zakończeniu zadania.", 0, null);
                }
            }
            catch (Exception e) { MagiaLog.Site("Stones930.CanBeRemoved", e); }
        }

        /// <summary>
        /// Collects all ZDOs of the prefab, repeating the iterative call until it reports
        /// completion (at most 100000 rounds). Each ZDO is counted once, by uid, when its creator
        /// matches. On a client only locally held ZDOs are seen, which is why TryPlacePrefix also
        /// uses ServerCount.
        /// </summary>
        internal static int CountMine(string prefab, long creator)
        {
            if (ZDOMan.instance == null || creator == 0) return 0;
            var all = new List<ZDO>();
            int skip = 0, g = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, all, ref skip) && g++ < 100000) { }
            int n = 0; var seen = new HashSet<ZDOID>();
            foreach (var z in all) if (z != null && seen.Add(z.m_uid) && z.GetLong(ZDOVars.s_creator, 0L) == creator) n++;
            return n;
        }

        /// <summary>
        /// Registers once per routed-RPC instance and resets the stored counts, so answers from an
        /// earlier session are not reused.
        /// </summary>
        internal static void EnsureRpc()
        {
            if (ZRoutedRpc.instance == null || s_reg == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<long>(RpcAsk, (long sender, long creator) => OnAsk(sender, creator));
            ZRoutedRpc.instance.Register<int, int>(RpcAnswer, (long sender, int stones, int menhirs) => OnAnswer(sender, stones, menhirs));
            s_reg = ZRoutedRpc.instance; s_srvStone = -1; s_srvMenhir = -1;
        }

        /// <summary>
        /// Answers older than 120 s count as 0, which leaves the local count in charge.
        /// </summary>
        private static int ServerCount(int kind)
        {
            if (Time.time - s_srvAt > 120f) return 0;
            return kind == 2 ? Math.Max(0, s_srvMenhir) : Math.Max(0, s_srvStone);
        }

        /// <summary>
        /// Rate-limited to one request per 5 s. A host counts directly. A client sends its player
        /// ID to the server peer, and the reply arrives later in OnAnswer, so the current placement
        /// check still uses earlier values.
        /// </summary>
        internal static void AskServer()
        {
            try
            {
                if (ZRoutedRpc.instance == null || ZNet.instance == null) return;
                if (Player.m_localPlayer == null) return;
                if (Time.time - s_askAt < 5f) return;                       // 0.40.996: co najwyżej raz na 5 s
                s_askAt = Time.time;
                if (ZNet.instance.IsServer())
                {   // host liczy sam, bez pytania przez sieć
                    s_srvStone = CountMine("MagiaRuniczna_KamienRuniczny", Player.m_localPlayer.GetPlayerID());
                    s_srvMenhir = CountMine("MagiaRuniczna_MenhirRuniczny", Player.m_localPlayer.GetPlayerID());
                    s_srvAt = Time.time;
                    return;
                }
                var peer = ZNet.instance.GetServerPeer(); if (peer == null) return;
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcAsk, Player.m_localPlayer.GetPlayerID());
            }
            catch (Exception e) { MagiaLog.Site("Stones930.Ask", e); }
        }

        /// <summary>
        /// Runs only on the server. It rescans the world when the cache is over 5 s old or when
        /// Time.time is below the cache stamp, then replies with the asker's counts (0 if unknown).
        /// </summary>
        private static void OnAsk(long sender, long creator)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                if (creator == 0 || ZDOMan.instance == null) return;
                // 0.40.992: skan świata tylko co 5 s (wielu graczy = jeden skan)
                if (Time.time - s_srvCacheAt > 5f || Time.time < s_srvCacheAt)
                {
                    RebuildByCreator("MagiaRuniczna_KamienRuniczny", s_srvStoneBy);
                    RebuildByCreator("MagiaRuniczna_MenhirRuniczny", s_srvMenhirBy);
                    s_srvCacheAt = Time.time;
                }
                s_srvStoneBy.TryGetValue(creator, out int st);
                s_srvMenhirBy.TryGetValue(creator, out int me);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAnswer, st, me);
            }
            catch (Exception e) { MagiaLog.Site("Stones930.OnAsk", e); }
        }

        // Jeden skan świata i liczenie do słownika twórcy (nie N skanów dla N graczy)
        internal static void RebuildByCreator(string prefab, Dictionary<long, int> into)
        {
            into.Clear();
            s_srvScan.Clear(); s_srvSeen.Clear();
            int skip = 0, g = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, s_srvScan, ref skip) && g++ < 100000) { }
            foreach (var z in s_srvScan)
            {
                if (z == null || !s_srvSeen.Add(z.m_uid)) continue;
                long c = z.GetLong(ZDOVars.s_creator, 0L);
                if (c == 0) continue;
                into.TryGetValue(c, out int cur);
                into[c] = cur + 1;
            }
            s_srvScan.Clear(); s_srvSeen.Clear();
        }

        /// <summary>
        /// Stores the reply and stamps its time, which starts the 120 s validity window.
        /// </summary>
        private static void OnAnswer(long sender, int stones, int menhirs) { s_srvStone = stones; s_srvMenhir = menhirs; s_srvAt = Time.time; }

        // ---------------- menhir: realny licznik leczenia ----------------
        private static readonly List<float> s_d = new List<float>(), s_p = new List<float>();
        private static readonly List<int> s_mode = new List<int>();
        private static readonly List<MagiaMenhir> s_m = new List<MagiaMenhir>();

        /// <summary>
        /// Each call asks the server while the placement ghost shows one of these pieces. At most
        /// once per second it gathers valid menhirs and lets PickMenhir choose an index. If
        /// TickHeal says healing applies, it claims from that menhir, with no new claim for 2 s
        /// unless ClaimDone ends the wait early.
        /// </summary>
        internal static void Tick()
        {
            var p = Player.m_localPlayer;
            if (p != null && s_ghost != null)
            {
                var ghost = s_ghost(p);
                if (ghost != null && ghost.activeInHierarchy && Kind(ghost.name) != 0) AskServer();   // 0.40.996: zwykły throttle
            }
            if (p == null || MagiaMenhir.All.Count == 0 || Time.time < s_tickAt) return;
            s_tickAt = Time.time + 1f; s_d.Clear(); s_p.Clear(); s_m.Clear(); s_mode.Clear();
            Vector3 pp = p.transform.position;
            foreach (var m in MagiaMenhir.All)
            {
                if (m == null || !m.Valid) continue;
                s_m.Add(m); s_d.Add(Vector3.Distance(pp, m.transform.position)); s_p.Add(m.Pool); s_mode.Add(m.Mode);
            }
            var r = Rates;
            float hQ = p.GetHealth(), hM = p.GetMaxHealth(), sQ = p.GetStamina(), sM = p.GetMaxStamina();
            int idx = MagiaRules930.PickMenhir(s_d, s_p, s_mode, r, hQ, hM, sQ, sM);   // najbliższy NADAL aktywny, nie zawsze najbliższy
            if (idx < 0) return;
            if (!MagiaRules930.TickHeal(s_mode[idx], r, s_p[idx], hQ, hM, sQ, sM, p.IsDead(), out _, out _, out _)) return;
            // s_claimUntil is declared after this method.
            if (Time.time < s_claimUntil) return;                    // jeden claim naraz – brak lawiny RPC
            s_claimUntil = Time.time + 2f;
            s_m[idx].Claim(s_mode[idx]);
        }

        /// <summary>
        /// Ends the claim wait so the next eligible Tick can claim again right away.
        /// </summary>
        internal static void ClaimDone() { s_claimUntil = 0f; }
        private static float s_claimUntil;
        private const float ClaimWaitSec = 2f;        // 0.40.996: >= 2× okres patrzenia (1 s), żeby nie było podwójnego claim
    }
}
