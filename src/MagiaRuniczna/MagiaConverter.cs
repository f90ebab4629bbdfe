/*
 * Adds an "essence converter" building to the Hammer by cloning the first usable chest prefab from
 * the game and rebuilding it as a 3x3 rune-cube container with its own model, stone effects and
 * icon. Bind must run first: it creates the synced cost and ward keys and the local glow key, and
 * hooks ApplyRules to setting changes. Register then adds the name translations and waits for the
 * game's prefabs, so that Build runs once. ApplyRules later rewrites cost and visibility on the
 * stored prefab, and Apply forwards the Harmony instance to the converter's patch classes.
 */
using BepInEx;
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
    internal static class MagiaConverter
    {
        /// <summary>
        /// The cost key is synced; a change re-runs ApplyRules through the handler set in Bind.
        /// </summary>
        internal static ConfigEntry<string> RecipeCfg;
        internal static ConfigEntry<bool> WardCfg;
        internal static ConfigEntry<float> GlowCfg;
        /// <summary>
        /// Set only at the very end of a successful Build, after the piece has been handed to
        /// PieceManager.
        /// </summary>
        internal static bool Registered;
        /// <summary>
        /// Null until Build succeeds; ApplyRules uses it to tell whether there is a prefab to
        /// update.
        /// </summary>
        private static GameObject s_prefab;

        internal static GameObject Prefab { get { return s_prefab; } }
        internal static bool Enabled { get { return MagiaEssence.Enabled; } }
        /// <summary>
        /// Before Bind the ward check counts as on, the same as the key's default.
        /// </summary>
        internal static bool Ward { get { return WardCfg == null || WardCfg.Value; } }
        internal static bool LightOn { get { return MagiaConverterConfig.Light; } }
        /// <summary>0.40.296: resztka swiatla w spoczynku, 0..1, domyslnie prawie zero.</summary>
        internal static float RestGlow { get { return MagiaConverterRules.ClampGlow(GlowCfg == null ? 0.05f : GlowCfg.Value); } }
        /// <summary>
        /// This fallback repeats the default in Bind, so both literals must change together; the
        /// format is Item:count pairs separated by commas.
        /// </summary>
        internal static string Recipe { get { return RecipeCfg == null ? "Stone:30,Bronze:4,SurtlingCore:2" : RecipeCfg.Value; } }

        internal static void Bind(ConfigFile cfg)
        {
            // The ward and cost keys carry IsAdminOnly, but the glow key does not, because it only
            // changes local appearance.
            RecipeCfg = cfg.Bind("12 - Przetwornik esencji (synchronizowane)", "PrzetwornikPrzepisV1", "Stone:30,Bronze:4,SurtlingCore:2",
                new ConfigDescription("0.40.296: koszt budowy przetwornika esencji (stół rzemieślnika w pobliżu), zapis Przedmiot:ile oddzielone przecinkami.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            WardCfg = cfg.Bind("12 - Przetwornik esencji (synchronizowane)", "PrzetwornikKamienOchronnyV1", true,
                new ConfigDescription("0.40.296: PRAWDA (domyślnie): przetwornik stojący w cudzym kamieniu ochronnym (strażniku terenu) nie otwiera się dla kogoś bez dostępu, po cichu (bez komunikatu). FAŁSZ: otwiera się każdemu.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            GlowCfg = cfg.Bind("1 - Grimuar", "PrzetwornikBlaskSpoczynkuV1", 0.05f,
                new ConfigDescription("0.40.296: jasność kostki z runami w spoczynku, od 0 (brak blasku zupełnie) do 1 (pełna). Domyślnie 0,05 (ledwo widoczny fioletowy blask). Ustawienie lokalne, tylko wygląd na tym komputerze.", new AcceptableValueRange<float>(0f, 1f)));
            MagiaConverterConfig.Bind(cfg);
            // Cost and m_enabled are recomputed whenever the recipe or the essence main key
            // changes. MagiaEssence.MainCfg must already be bound, or this line throws.
            RecipeCfg.SettingChanged += delegate { ApplyRules(); };
            MagiaEssence.MainCfg.SettingChanged += delegate { ApplyRules(); };
        }

        /// <summary>0.40.296: nazwa lokalizacyjna; dla polskiego i angielskiego ten sam tekst polski.</summary>
        public static void Register()
        {
            try
            {
                var loc = LocalizationManager.Instance.GetLocalization();
                // Both languages get the same Polish text; English gets a copy of the dictionary
                // rather than the same instance.
                var d = new Dictionary<string, string> { { "piece_magiaruniczna_przetwornik", "Przetwornik esencji" }, { "piece_magiaruniczna_przetwornik_desc", "" } };
                string code = "Polish";
                // AddTranslation takes the language by ref, so a local variable is needed and is
                // reused for the second call.
                loc.AddTranslation(ref code, d);
                code = "English";
                loc.AddTranslation(ref code, new Dictionary<string, string>(d));
                // This subscription sits inside the try, so if the localization calls throw, Build
                // never runs and the piece is never added.
                PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
            }
            catch (Exception e)
            {
                MagiaRunicznaPlugin.Log?.LogWarning("Przetwornik: rejestracja " + e.Message);
            }
        }

        private static void OnVanilla()
        {
            // Unsubscribing first makes Build run at most once, even if the event fires again. If
            // Build throws, the error is logged and the piece stays unregistered.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            try { Build(); }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogError("Przetwornik: " + e); }
        }

        private static Sprite IconSprite()
        {
            try
            {
                // A null result from a failed load makes Build fall back to an icon drawn from the
                // model.
                return MagiaRuneStation.LoadSprite("MagiaRuniczna.Przetwornik.icon.png");
            }
            catch (Exception e) { MagiaLog.Site("MagiaConverter.Icon", e); return null; }
        }

        private static void Build()
        {
            // Baza do skopiowania: pierwsza istniejaca skrzynia z listy zamiennikow.
            string baseName = null;
            // Candidates are tried in order, and the first prefab that has both Piece and
            // Container wins. Container is required because the code further down changes it
            // without a null check. A candidate whose lookup throws is logged and skipped.
            foreach (string c in MagiaConverterRules.BasePrefabs)
            {
                GameObject p = null;
                try { p = PrefabManager.Instance.GetPrefab(c); }
                catch (Exception e) { MagiaLog.Site("MagiaConverter.Build#probe", e); }
                if (p != null && p.GetComponent<Piece>() != null && p.GetComponent<Container>() != null)
                {
                    baseName = c; break;
                }
            }
            if (baseName == null)
            {
                MagiaRunicznaPlugin.Log?.LogError("Przetwornik: brak skrzyni z gry do skopiowania (" + string.Join(", ", MagiaConverterRules.BasePrefabs) + ").");
                return;
            }

            // Recorded so other code can see which chest was cloned; it stays empty if no
            // candidate fits.
            BaseUsed = baseName;
            bool matsOk = false;
            // If materials fail, matsOk stays false and the full model is skipped in favour of the
            // simple one.
            try { matsOk = MagiaAltarModel.MakeMaterials(); }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogError("Przetwornik: materiały nie powstały, użyję prostego modelu: " + e); }

            var cfg = new PieceConfig
            {
                Name = "$piece_magiaruniczna_przetwornik",
                Description = "$piece_magiaruniczna_przetwornik_desc",
                PieceTable = "Hammer",
                Category = "Rune World",
                CraftingStation = "piece_workbench",
                Icon = IconSprite(),
                Requirements = Reqs(Recipe)
            };

            var go = PrefabManager.Instance.CreateClonedPrefab("MagiaRuniczna_Przetwornik", baseName);
            if (go == null)
            {
                MagiaRunicznaPlugin.Log?.LogError("Przetwornik: kopia " + baseName + " się nie udała.");
                return;
            }

            // Cialo bazy (LODGroup, collidery, siatka i dzieci) usuwane od razu; model budowany od nowa.
            var lodg = go.GetComponent<LODGroup>();
            // DestroyImmediate removes the chest's body at once, so the new model and the
            // GetComponent calls below never see the old LOD, colliders, mesh or children.
            if (lodg != null) UnityEngine.Object.DestroyImmediate(lodg);
            foreach (var c in go.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(c);
            var oldRender = go.GetComponent<MeshRenderer>();
            if (oldRender != null) UnityEngine.Object.DestroyImmediate(oldRender);
            var oldFilter = go.GetComponent<MeshFilter>();
            if (oldFilter != null) UnityEngine.Object.DestroyImmediate(oldFilter);
            // Children are removed from the last index down. Going forward would shift indices and
            // skip every other child.
            for (int i = go.transform.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
            int pieceLayer = LayerMask.NameToLayer("piece");
            // If the game has no "piece" layer, the clone's own layer is used.
            if (pieceLayer < 0) pieceLayer = go.layer;

            GameObject model = null;
            try
            {
                // Throwing here sends a missing-materials case down the same simple-model path as
                // a failed full build.
                if (!matsOk) throw new InvalidOperationException("brak materiałów");
                model = MagiaConverterModel.Build(go.transform, pieceLayer);
            }
            catch (Exception e)
            {
                MagiaRunicznaPlugin.Log?.LogError("Przetwornik: model pełny się nie zbudował, użyję prostego: " + e);
                // Whatever a half-finished full build left under the prefab is cleared before the
                // simple model is added.
                for (int i = go.transform.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
                model = MagiaConverterModel.BuildSimple(go.transform, pieceLayer);
            }

            var container = go.GetComponent<Container>();
            // The container's own guard-stone check is turned off, and the chest's lid, loot,
            // wagon and effect references are cleared, because the parts they pointed to were
            // destroyed or do not apply. An empty DropTable makes the converter start empty.
            container.m_name = "";
            container.m_width = 3; container.m_height = 3; // 9 miejsc
            container.m_privacy = Container.PrivacySetting.Public;
            container.m_checkGuardStone = false;
            container.m_autoDestroyEmpty = false;
            container.m_defaultItems = new DropTable();
            container.m_open = null;
            container.m_closed = null;
            container.m_destroyedLootPrefab = null;
            container.m_wagon = null;
            container.m_rootObjectOverride = null;
            container.m_openEffects = new EffectList();
            container.m_closeEffects = new EffectList();
            container.m_bkg = null;
            container.m_onTakeAllSuccess = null;
            container.m_discoverStat = PlayerStatType.TreasureContainers;

            var wnt = go.GetComponent<WearNTear>();
            if (wnt != null)
            {
                // All three wear states point to one model, so damage never swaps the visuals;
                // m_wet is null so rain adds no variant.
                wnt.m_new = model;
                wnt.m_worn = model;
                wnt.m_broken = model;
                wnt.m_wet = null;
                wnt.m_materialType = WearNTear.MaterialType.Stone;
                wnt.m_health = 600f;
                wnt.m_noSupportWear = false;
                wnt.m_noRoofWear = false;
                // A failure here only leaves the chest's own effects in place.
                try { StoneEffects(wnt, go.GetComponent<Piece>()); }
                catch (Exception e) { MagiaLog.Site("MagiaConverter.StoneEffects", e); }
            }

            var piece = go.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = "$piece_magiaruniczna_przetwornik";
                piece.m_description = "$piece_magiaruniczna_przetwornik_desc";
                // This is the value at build time; ApplyRules refreshes it when keys change.
                piece.m_enabled = Enabled;
            }
            MagiaPieceRules.PlaceAnywhere(piece, "Przetwornik esencji");

            // MagiaConverterPiece is added after the container is set up, so it is present on
            // every placed copy.
            go.AddComponent<MagiaConverterPiece>();

            // Ikona z pliku ma pierwszenstwo; bez niej ikona rysowana z modelu.
            bool fileIcon = cfg.Icon != null;
            // A drawn icon replaces a null one only if FromModel returns a sprite; otherwise
            // cfg.Icon stays null.
            if (!fileIcon)
            {
                Sprite cube = MagiaConverterIcon.FromModel(model, 128);
                if (cube != null) cfg.Icon = cube;
            }
            else
            {
                MagiaConverterIcon.Source = "plik";
            }
            MagiaRunicznaPlugin.Log?.LogInfo("Przetwornik: ikona w młotku – " + (fileIcon ? "plik" : MagiaConverterIcon.Source + " (" + MagiaConverterIcon.Triangles + " trójkątów)"));

            var custom = new CustomPiece(go, cfg);
            PieceManager.Instance.AddPiece(custom);
            // s_prefab and Registered are set only after AddPiece, so ApplyRules does nothing for
            // a piece that failed to register.
            s_prefab = go;
            Registered = true;
            MagiaRunicznaPlugin.Log?.LogInfo("Przetwornik esencji: dodany do młotka (kopia " + baseName
                + ", siatka 3x3, shader " + MagiaConverterCube.ShaderUsed + (MagiaConverterModel.UsedSimple ? ", model PROSTY" : "")
                + ", koszt " + Recipe + ", stół piece_workbench, " + (Enabled ? "włączony" : "wyłączony kluczem") + ").");
        }

        // Efekty trafienia, zniszczenia i stawiania przejete z kamiennej kolumny gry.
        private static void StoneEffects(WearNTear wnt, Piece piece)
        {
            // If the game has no stone_pillar, or a component is missing on either side, the clone
            // keeps the effects it already had.
            var pillar = PrefabManager.Instance.GetPrefab("stone_pillar");
            if (pillar == null) return;
            var wear = pillar.GetComponent<WearNTear>();
            var place = pillar.GetComponent<Piece>();
            if (wear != null)
            {
                wnt.m_hitEffect = wear.m_hitEffect;
                wnt.m_destroyedEffect = wear.m_destroyedEffect;
                wnt.m_switchEffect = wear.m_switchEffect;
            }
            if (place != null && piece != null) piece.m_placeEffect = place.m_placeEffect;
        }

        // Skladniki przepisu do Piece.Requirement; nieznane przedmioty pomijane.
        private static Piece.Requirement[] Reqs2(string text)
        {
            var l = new List<Piece.Requirement>();
            // Each pair is checked against the prefab cache. For example, if Recipe yields
            // Stone→30 and an unknown name, only Stone 30 survives, with a warning for the other.
            // Every kept item is returned on removal and has no per-level cost.
            foreach (var kv in MagiaConverterRules.Recipe(text))
            {
                var prefab = PrefabManager.Cache.GetPrefab<GameObject>(kv.Key);
                var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item == null)
                {
                    MagiaRunicznaPlugin.Log?.LogWarning("Przetwornik: nieznany składnik przepisu '" + kv.Key + "' (pominięty)");
                    continue;
                }
                l.Add(new Piece.Requirement { m_resItem = item, m_amount = kv.Value, m_amountPerLevel = 0, m_recover = true });
            }
            return l.ToArray();
        }

        private static RequirementConfig[] Reqs(string text)
        {
            var l = new List<RequirementConfig>();
            foreach (var kv in MagiaConverterRules.Recipe(text))
                l.Add(new RequirementConfig(kv.Key, kv.Value, 0, true));
            return l.ToArray();
        }

        /// <summary>Przeliczenie kluczy (synchronizowane) do prefabu: koszt i widocznosc.</summary>
        internal static void ApplyRules()
        {
            try
            {
                if (s_prefab == null) return;
                var piece = s_prefab.GetComponent<Piece>();
                if (piece == null) return;
                var req = Reqs2(Recipe);
                // If no item resolves, the earlier m_resources stays, so a bad key never leaves
                // the piece with zero cost.
                if (req.Length > 0) piece.m_resources = req;
                piece.m_enabled = Enabled;
                MagiaRunicznaPlugin.Log?.LogInfo("Przetwornik esencji: klucze zastosowane (koszt " + Recipe + ", " + (Enabled ? "włączony" : "wyłączony") + ").");
            }
            catch (Exception e) { MagiaLog.Site("MagiaConverter.ApplyRules", e); }
        }

        /// <summary>
        /// Patching lives in MagiaConverterPatches and MagiaConverterFilter; this method only
        /// passes the Harmony instance to both.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            MagiaConverterPatches.Apply(h);
            MagiaConverterFilter.Apply(h);
        }

        /// <summary>
        /// Empty until Build picks a base chest.
        /// </summary>
        internal static string BaseUsed = "";
    }
}
