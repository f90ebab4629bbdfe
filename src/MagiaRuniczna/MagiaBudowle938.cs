/*
 * Builds hammer pieces that are clones of vanilla build pieces, each belonging to one of two sets.
 * Each set has its own on/off switch, cost add-on and look, all read from the config entries bound
 * in Bind. Register adds the Polish and English texts and hooks OnVanilla, Verify and the
 * config-sync event. OnVanilla then builds each entry of MagiaBudowle938Rules.All once: it clones
 * the prefab, repaints its materials, derives costs and a crafting station, and adds the piece
 * through PieceManager. Repainted materials and textures are cached by key, so pieces sharing a
 * source material share one copy. ApplyAll later toggles the stored pieces, and Verify checks that
 * they reached the scene and the hammer's table.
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
    /// 0.40.938 — Budowle runiczne: kopie elementów budowy z gry w dwóch zestawach, Runiczny
    /// grafit (kamień, drewno i metal w grafitowym łupku z żyłkami) i Runiczny fiolet (ciemne
    /// fioletowe drewno, liliowa strzecha). Koszt jak w grze plus dodatek zestawu, stół jak w grze,
    /// tekstury przemalowane na kopii materiału (MagiaBudowle938Rules).
    /// </summary>
    internal static class MagiaBudowle938
    {
        /// <summary>
        /// These entries stay null until Bind runs, so every reader below falls back to the same
        /// defaults Bind uses.
        /// </summary>
        private static ConfigEntry<bool> s_grafitOn, s_fioletOn, s_ripple;
        private static ConfigEntry<string> s_grafitExtra, s_fioletExtra, s_veins;
        private static ConfigEntry<int> s_grafitPer, s_fioletPer;
        private static ConfigEntry<float> s_grafitBright, s_fioletBright, s_veinStrength;

        /// <summary>
        /// Keyed by set, kind and source material instance id; a null value left by a destroyed
        /// material is rebuilt in Paint.
        /// </summary>
        private static readonly Dictionary<string, Material> s_mats = new Dictionary<string, Material>();
        /// <summary>
        /// Keyed by set, kind and source texture id; a failed recolour is stored as null, so that
        /// texture is not tried again.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> s_texs = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Clone prefab name to its Piece, filled only for entries that registered; ApplyAll and
        /// Verify read from here.
        /// </summary>
        private static readonly Dictionary<string, Piece> s_pieces = new Dictionary<string, Piece>();
        /// <summary>
        /// CPU-readable copies made by Readable; they live only until FreeReadable at the end of
        /// OnVanilla.
        /// </summary>
        private static readonly List<Texture2D> s_readable = new List<Texture2D>();
        /// <summary>
        /// Detail map pixels per set; they stay null when the PNG could not be loaded, and Recolor
        /// then uses neutral detail.
        /// </summary>
        private static Color32[] s_detGrafit, s_detFiolet;
        private static int s_dgW, s_dgH, s_dfW, s_dfH;
        /// <summary>
        /// Guards OnVanilla so the pieces are built at most once, even if the handler is subscribed
        /// again.
        /// </summary>
        private static bool s_built;
        /// <summary>
        /// Counters shown in the build log line; Verified is written only by Verify.
        /// </summary>
        internal static int Registered, Missing, FallbackCosts, Verified;

        /// <summary>
        /// Before Bind the entry is null and the set counts as on, so pieces built without config
        /// are enabled.
        /// </summary>
        internal static bool SetOn(MagiaBudowle938Rules.Set s)
        {
            ConfigEntry<bool> c = s == MagiaBudowle938Rules.Set.Grafit ? s_grafitOn : s_fioletOn;
            return c == null || c.Value;
        }

        internal static void Bind(ConfigFile cfg)
        {
            if (cfg == null) return;
            string sec = MagiaBudowle938Rules.Sec, look = MagiaBudowle938Rules.SecLook;
            // Only the keys in the main section are admin-only; the look keys are per-client and
            // are read only while painting.
            ConfigurationManagerAttributes A() => new ConfigurationManagerAttributes { IsAdminOnly = true };
            s_grafitOn = cfg.Bind(sec, MagiaBudowle938Rules.KGrafitOn, true, new ConfigDescription(
                "Runiczny grafit w młotku (kopie kamienia, drewna i metalu z gry). Synchronizowane z serwera (admin).", null, A()));
            s_fioletOn = cfg.Bind(sec, MagiaBudowle938Rules.KFioletOn, true, new ConfigDescription(
                "Runiczny fiolet w młotku (kopie drewna z gry). Synchronizowane z serwera (admin).", null, A()));
            s_grafitExtra = cfg.Bind(sec, MagiaBudowle938Rules.KGrafitExtra, MagiaBudowle938Rules.GrafitExtraDefault, new ConfigDescription(
                "Dodatek do kosztu grafitu (prefab). Pusty = bez dodatku. Synchronizowane z serwera (admin).", null, A()));
            s_fioletExtra = cfg.Bind(sec, MagiaBudowle938Rules.KFioletExtra, MagiaBudowle938Rules.FioletExtraDefault, new ConfigDescription(
                "Dodatek do kosztu fioletu (prefab). Pusty = bez dodatku. Synchronizowane z serwera (admin).", null, A()));
            s_grafitPer = cfg.Bind(sec, MagiaBudowle938Rules.KGrafitPer, MagiaBudowle938Rules.PerDefault, new ConfigDescription(
                "Jeden dodatek grafitu na każde rozpoczęte tyle sztuk kosztu z gry.", new AcceptableValueRange<int>(1, 100), A()));
            s_fioletPer = cfg.Bind(sec, MagiaBudowle938Rules.KFioletPer, MagiaBudowle938Rules.PerDefault, new ConfigDescription(
                "Jeden dodatek fioletu na każde rozpoczęte tyle sztuk kosztu z gry.", new AcceptableValueRange<int>(1, 100), A()));
            // Brightness, veins and ripple are read only inside Paint and LookFor during the
            // single OnVanilla pass, hence the restart note.
            s_grafitBright = cfg.Bind(look, MagiaBudowle938Rules.KGrafitBright, 1f, new ConfigDescription(
                "Jasność grafitu (działa po ponownym uruchomieniu).", new AcceptableValueRange<float>(0.3f, 3f)));
            s_fioletBright = cfg.Bind(look, MagiaBudowle938Rules.KFioletBright, 1f, new ConfigDescription(
                "Jasność fioletu (działa po ponownym uruchomieniu).", new AcceptableValueRange<float>(0.3f, 3f)));
            s_veins = cfg.Bind(look, MagiaBudowle938Rules.KVeins, "Srebrne", new ConfigDescription(
                "Żyłki grafitu: Srebrne, Zlote albo Brak.", new AcceptableValueList<string>("Srebrne", "Zlote", "Brak")));
            s_veinStrength = cfg.Bind(look, MagiaBudowle938Rules.KVeinStrength, 0.75f, new ConfigDescription(
                "Siła żyłek grafitu.", new AcceptableValueRange<float>(0f, 1f)));
            s_ripple = cfg.Bind(look, MagiaBudowle938Rules.KRipple, false,
                "Falowanie materiałów kopii jak w grze (domyślnie wyłączone: _RippleDistance = 0).");
            // Only the two on switches react live; extras and per-counts are read only in
            // BuildOne, so they shape costs only when the pieces are built.
            s_grafitOn.SettingChanged += (o, a) => ApplyAll();
            s_fioletOn.SettingChanged += (o, a) => ApplyAll();
        }

        internal static void Register()
        {
            try
            {
                var loc = LocalizationManager.Instance.GetLocalization();
                var pl = new Dictionary<string, string>();
                var en = new Dictionary<string, string>();
                // Each entry contributes its piece name token in both languages.
                foreach (MagiaBudowle938Rules.Entry e in MagiaBudowle938Rules.All) { pl[e.TokenKey] = e.Pl; en[e.TokenKey] = e.En; }
                // Descs rows are laid out as key, Polish text, English text.
                for (int i = 0; i < MagiaBudowle938Rules.Descs.GetLength(0); i++)
                { pl[MagiaBudowle938Rules.Descs[i, 0]] = MagiaBudowle938Rules.Descs[i, 1]; en[MagiaBudowle938Rules.Descs[i, 0]] = MagiaBudowle938Rules.Descs[i, 2]; }
                loc.AddTranslation("Polish", pl);
                loc.AddTranslation("English", MagiaLoc951.EnglishTable(pl, en));
                // Removing before adding keeps a repeated Register from subscribing the same
                // handler twice.
                PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
                PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
                PieceManager.OnPiecesRegistered -= Verify;
                PieceManager.OnPiecesRegistered += Verify;
                // Synced switches arrive after the pieces were built from local values.
                SynchronizationManager.OnConfigurationSynchronized += (s, e) => ApplyAll();
            }
            catch (Exception e) { MagiaLog.Site("Budowle938.Register", e); }
        }

        private static void OnVanilla()
        {
            // The handler unsubscribes itself, and s_built covers a later re-subscription.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            if (s_built) return;
            s_built = true;
            // Without a graphics device, no textures can be rendered or read, so detail loading
            // and painting are skipped; the pieces and their costs are still registered.
            bool gfx = SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;
            if (gfx) LoadDetail();
            foreach (MagiaBudowle938Rules.Entry e in MagiaBudowle938Rules.All)
            {
                // A failing entry is counted as missing and logged without stopping the remaining
                // entries.
                try { BuildOne(e, gfx); }
                catch (Exception ex) { Missing++; MagiaLog.Site("Budowle938.Piece " + e.Vanilla, ex); }
            }
            // The readable copies are needed only while recolouring, which has finished at this
            // point.
            FreeReadable();
            MagiaRunicznaPlugin.Log?.LogInfo(MagiaBudowle938Rules.LogPrefix + "w młotku " + Registered + "/" + MagiaBudowle938Rules.All.Length +
                (FallbackCosts > 0 ? ", koszt zapasowy: " + FallbackCosts : "") + (Missing > 0 ? ", brak: " + Missing : "") + (gfx ? "" : ", bez grafiki"));
        }

        /// <summary>
        /// Clones one vanilla piece, optionally repaints it, and registers it with costs derived
        /// from the vanilla requirements.
        /// </summary>
        private static void BuildOne(MagiaBudowle938Rules.Entry e, bool gfx)
        {
            GameObject src = PrefabManager.Instance.GetPrefab(e.Vanilla);
            Piece vp = src != null ? src.GetComponent<Piece>() : null;
            // Each early return counts the entry as missing before anything is registered, so no
            // half-built piece reaches s_pieces.
            if (vp == null) { Missing++; return; }
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(e.Prefab, e.Vanilla);
            if (clone == null) { Missing++; return; }
            Piece piece = clone.GetComponent<Piece>();
            if (piece == null) { Missing++; return; }
            bool grafit = e.Set == MagiaBudowle938Rules.Set.Grafit;
            // Grafit asks for stone instead of grausten, so its wear follows stone too.
            WearNTear wnt = clone.GetComponent<WearNTear>();
            // Only grafit entries flagged as grausten change their wear type; fiolet copies keep
            // the vanilla one.
            if (wnt != null && grafit && e.IsGrausten) wnt.m_materialType = WearNTear.MaterialType.Stone;
            if (gfx) Paint(clone, e);

            // Vanilla requirements are copied by item prefab name; null requirements or ones
            // without an item are dropped.
            var v = new List<MagiaBudowle938Rules.Req>();
            if (vp.m_resources != null)
                foreach (Piece.Requirement r in vp.m_resources)
                    if (r != null && r.m_resItem != null)
                        v.Add(new MagiaBudowle938Rules.Req { Item = r.m_resItem.gameObject.name, Amount = r.m_amount, Recover = r.m_recover });
            // When the vanilla piece yields no usable requirement, the rules supply a fallback
            // cost and the case is counted for the log.
            if (v.Count == 0) { FallbackCosts++; v = MagiaBudowle938Rules.FallbackCost(e); }
            string extra = grafit ? (s_grafitExtra != null ? s_grafitExtra.Value : MagiaBudowle938Rules.GrafitExtraDefault)
                                  : (s_fioletExtra != null ? s_fioletExtra.Value : MagiaBudowle938Rules.FioletExtraDefault);
            int per = grafit ? (s_grafitPer != null ? s_grafitPer.Value : MagiaBudowle938Rules.PerDefault)
                             : (s_fioletPer != null ? s_fioletPer.Value : MagiaBudowle938Rules.PerDefault);
            // The set's add-on item and per-count are passed in with the vanilla costs, and the
            // rules return the final list.
            List<MagiaBudowle938Rules.Req> costs = MagiaBudowle938Rules.Costs(e.Set, v, extra, per);
            var reqs = new RequirementConfig[costs.Count];
            // The third argument is the per-level amount, fixed at 0 because build pieces have no
            // upgrade levels.
            for (int i = 0; i < costs.Count; i++) reqs[i] = new RequirementConfig(costs[i].Item, costs[i].Amount, 0, costs[i].Recover);

            // An empty name means the vanilla piece needs no station; ChooseStation decides the
            // final one from it.
            string vst = vp.m_craftingStation != null ? vp.m_craftingStation.gameObject.name : "";
            string station = MagiaBudowle938Rules.ChooseStation(e, vst);
            // Uses the vanilla icon when present, otherwise the icon of the family's source piece.
            piece.m_icon = vp.m_icon != null ? vp.m_icon : FamilyIcon(e);
            if (piece.m_icon == null) piece.m_icon = FamilyIcon(e);
            var cfg = new PieceConfig
            {
                Name = e.Token,
                Description = "$" + MagiaBudowle938Rules.DescKey(e),
                PieceTable = "Hammer",
                Category = MagiaBudowle938Rules.CategoryOf(e.Set),
                CraftingStation = station,
                Requirements = reqs,
                Enabled = SetOn(e.Set)
            };
            var cp = new CustomPiece(clone, cfg);
            PieceManager.Instance.AddPiece(cp);
            piece.m_enabled = SetOn(e.Set);
            // A second entry with the same prefab name would replace the earlier one here.
            s_pieces[e.Prefab] = piece;
            Registered++;
        }

        private static Sprite FamilyIcon(MagiaBudowle938Rules.Entry e)
        {
            // Returns null when the family source prefab or its Piece component is missing.
            GameObject g = PrefabManager.Instance.GetPrefab(MagiaBudowle938Rules.FamilyIconSource(e));
            Piece p = g != null ? g.GetComponent<Piece>() : null;
            return p != null ? p.m_icon : null;
        }

        /// <summary>Switches each set's pieces on or off in the hammer from the synced keys.</summary>
        internal static void ApplyAll()
        {
            // Before OnVanilla, s_pieces is empty and this does nothing; afterwards it toggles
            // only the registered pieces.
            foreach (MagiaBudowle938Rules.Entry e in MagiaBudowle938Rules.All)
            {
                Piece p;
                if (s_pieces.TryGetValue(e.Prefab, out p) && p != null) p.m_enabled = SetOn(e.Set);
            }
        }

        /// <summary>After registration: every piece must be in the scene and in the hammer's table.</summary>
        private static void Verify()
        {
            // Unsubscribes so the check runs only on the first registration event.
            PieceManager.OnPiecesRegistered -= Verify;
            try
            {
                // Without a scene it returns early and leaves Verified unchanged.
                if (ZNetScene.instance == null) return;
                GameObject hammer = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
                ItemDrop id = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
                // If the hammer or its table cannot be found, table stays null and only scene
                // presence is checked.
                PieceTable table = id != null ? id.m_itemData.m_shared.m_buildPieces : null;
                int ok = 0, missing = 0;
                foreach (MagiaBudowle938Rules.Entry e in MagiaBudowle938Rules.All)
                {
                    Piece p;
                    // Entries that were never built are skipped, so they count as neither ok nor
                    // missing.
                    if (!s_pieces.TryGetValue(e.Prefab, out p) || p == null) continue;
                    if (ZNetScene.instance.GetPrefab(e.Prefab) != null && (table == null || table.m_pieces.Contains(p.gameObject))) ok++;
                    else missing++;
                }
                Verified = ok;
                if (missing > 0) MagiaRunicznaPlugin.Log?.LogWarning(MagiaBudowle938Rules.LogPrefix + missing + " elementów poza sceną lub młotkiem");
            }
            catch (Exception e) { MagiaLog.Site("Budowle938.Verify", e); }
        }

        // ---------- przemalowanie ----------

        private static void LoadDetail()
        {
            // Loads one embedded detail map per set; a failure leaves that set's arrays null.
            Load("MagiaRuniczna.Budowle938.detal_grafit.png", ref s_detGrafit, ref s_dgW, ref s_dgH);
            Load("MagiaRuniczna.Budowle938.detal_fiolet.png", ref s_detFiolet, ref s_dfW, ref s_dfH);
        }

        /// <summary>A missing detail map leaves the neutral detail (tone 128, no veins).</summary>
        private static void Load(string res, ref Color32[] px, ref int w, ref int h)
        {
            try
            {
                Texture2D t = MagiaPillar.LoadTexture(res, true, false, true);
                if (t == null) return;
                // Only the pixel array and size are kept, and the texture object is destroyed
                // right away.
                w = t.width; h = t.height; px = t.GetPixels32();
                UnityEngine.Object.Destroy(t);
            }
            catch (Exception e) { MagiaLog.Site("Budowle938.Detail", e); }
        }

        /// <summary>
        /// A material kind with its own look (thatch, slate, metal) wins over the set; any other
        /// kind takes the set's default look.
        /// </summary>
        private static MagiaBudowle938Rules.Look LookFor(MagiaBudowle938Rules.Entry e, MagiaBudowle938Rules.Kind kind)
        {
            // These defaults mirror the values bound in Bind, so the look is the same before and
            // after binding.
            float gb = s_grafitBright != null ? s_grafitBright.Value : 1f, fb = s_fioletBright != null ? s_fioletBright.Value : 1f;
            string veins = s_veins != null ? s_veins.Value : "Srebrne";
            float vs = s_veinStrength != null ? s_veinStrength.Value : 0.75f;
            switch (kind)
            {
                case MagiaBudowle938Rules.Kind.Thatch: return MagiaBudowle938Rules.ThatchLook(fb);
                case MagiaBudowle938Rules.Kind.Slate: return MagiaBudowle938Rules.SlateLook(gb, veins, vs);
                case MagiaBudowle938Rules.Kind.Metal: return MagiaBudowle938Rules.MetalLook(gb);
            }
            return e.Set == MagiaBudowle938Rules.Set.Grafit ? MagiaBudowle938Rules.GrafitLook(gb, veins, vs) : MagiaBudowle938Rules.FioletLook(fb);
        }

        /// <summary>
        /// Replaces each non-skipped material on the clone, including inactive children, with a
        /// cached recoloured copy.
        /// </summary>
        private static void Paint(GameObject go, MagiaBudowle938Rules.Entry e)
        {
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped so effects keep their vanilla materials.
                if (r == null || r is ParticleSystemRenderer) continue;
                // The array is changed locally and written back only when at least one slot
                // changed.
                Material[] mats = r.sharedMaterials;
                if (mats == null || mats.Length == 0) continue;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null || MagiaBudowle938Rules.Skip(e, m.name)) continue;
                    Texture tex = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                    MagiaBudowle938Rules.Kind kind = MagiaBudowle938Rules.ChooseKind(e, m.name, tex != null ? tex.name : "");
                    // One copy per set, kind and source material, shared by every piece using it.
                    string key = e.Set + ":" + (int)kind + ":" + m.GetInstanceID();
                    Material nm;
                    // A missing or destroyed cache entry causes a new copy to be built for this
                    // key.
                    if (!s_mats.TryGetValue(key, out nm) || nm == null)
                    {
                        MagiaBudowle938Rules.Look look = LookFor(e, kind);
                        // The copy leaves the vanilla material untouched for vanilla pieces.
                        nm = new Material(m) { name = m.name + "_mr938" };
                        if (tex != null)
                        {
                            // The texture key adds kind and texture id; Recolor prefixes the set,
                            // so one texture used by two kinds gets two recolours.
                            Texture2D t = Recolor(tex, e.Set, look, (int)kind + ":" + tex.GetInstanceID());
                            // If recolouring fails, the copy keeps the vanilla texture and only
                            // the tint below changes.
                            if (t != null) nm.SetTexture("_MainTex", t);
                        }
                        if (nm.HasProperty("_Color"))
                        {
                            Color c = nm.GetColor("_Color");
                            // The tint moves halfway toward the look's base colour while alpha is
                            // kept; for example, white and base (0.2, 0.2, 0.3) give (0.6, 0.6,
                            // 0.65).
                            nm.SetColor("_Color", Color.Lerp(c, new Color(look.BaseR, look.BaseG, look.BaseB, c.a), 0.5f));
                        }
                        if (s_ripple == null || !s_ripple.Value) MagiaPieceRipple937.Zero(nm);
                        s_mats[key] = nm;
                    }
                    // Cached copies are reused for this slot as well, so changed is true whenever
                    // a material was replaced.
                    mats[i] = nm;
                    changed = true;
                }
                if (changed) r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Recolours a texture pixel by pixel, using its mean luma, a lookup table from the look
        /// and the set's tiled detail map.
        /// </summary>
        private static Texture2D Recolor(Texture src, MagiaBudowle938Rules.Set set, MagiaBudowle938Rules.Look look, string key)
        {
            key = set + ":" + key;
            Texture2D done;
            // A cached null returns at once, so a texture that failed is not read back a second
            // time.
            if (s_texs.TryGetValue(key, out done)) return done;
            Texture2D outT = null;
            try
            {
                Texture2D readable = Readable(src);
                // A texture that could not be made readable is remembered as null.
                if (readable == null) { s_texs[key] = null; return null; }
                Color32[] px = readable.GetPixels32();
                int w = readable.width, h = readable.height;
                double sum = 0;
                for (int i = 0; i < px.Length; i++) sum += MagiaBudowle938Rules.Luma(px[i].r, px[i].g, px[i].b);
                // An empty texture gets a mean of 0.5 instead of dividing by zero.
                float mean = px.Length > 0 ? (float)(sum / px.Length) : 0.5f;
                float[] lut = MagiaBudowle938Rules.Lut(mean, look);
                bool grafit = set == MagiaBudowle938Rules.Set.Grafit;
                Color32[] det = grafit ? s_detGrafit : s_detFiolet;
                int dw = grafit ? s_dgW : s_dfW, dh = grafit ? s_dgH : s_dfH;
                int tiles = MagiaBudowle938Rules.DetailTiles(set);
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int idx = y * w + x;
                        // Neutral detail values (tone 128, vein 0, third channel 0) apply when
                        // there is no detail map.
                        byte dt = 128, dv = 0, ds = 0;
                        if (det != null && dw > 0 && dh > 0)
                        {
                            // The detail map repeats tiles times across the width; for w 512, dw
                            // 256 and tiles 2, x 300 gives 300*2*256/512 = 300, then 300 % 256 =
                            // 44. The long cast keeps the product from overflowing.
                            int dx = (int)(((long)x * tiles * dw / Math.Max(1, w)) % dw);
                            int dy = (int)(((long)y * tiles * dh / Math.Max(1, h)) % dh);
                            Color32 d = det[dy * dw + dx]; dt = d.r; dv = d.g; ds = d.b;
                        }
                        MagiaBudowle938Rules.Recolor(px[idx].r, px[idx].g, px[idx].b, mean, lut, dt, dv, ds, look,
                            out byte nr, out byte ng, out byte nb);
                        // The source alpha is kept, so cut-out or transparent parts of the texture
                        // stay as they were.
                        px[idx] = new Color32(nr, ng, nb, px[idx].a);
                    }
                // The new texture has mipmaps and is not linear, and it keeps the source's wrap
                // and filter modes.
                outT = new Texture2D(w, h, TextureFormat.RGBA32, true, false) { name = src.name + "_mr938" };
                outT.wrapMode = src.wrapMode;
                outT.filterMode = src.filterMode;
                outT.SetPixels32(px);
                // Mipmaps are built while the texture is still readable, which Compress needs.
                outT.Apply(true, false);
                // If compression fails, the uncompressed texture is still used.
                try { outT.Compress(true); } catch (Exception e) { MagiaLog.Site("Budowle938.Compress", e); }
                // The final Apply uploads the texture and marks it non-readable, which releases
                // the CPU-side pixel copy.
                outT.Apply(false, true);
            }
            catch (Exception e) { MagiaLog.Site("Budowle938.Recolor " + src.name, e); outT = null; }
            // Success and failure are both cached, so each key is processed at most once.
            s_texs[key] = outT;
            return outT;
        }

        /// <summary>A CPU-readable copy through a temporary render target; kept until FreeReadable.</summary>
        private static Texture2D Readable(Texture src)
        {
            // Blitting through a temporary render target lets textures that are not CPU-readable
            // be read back.
            int w = src.width, h = src.height;
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            // The previously active render target is restored in finally, even when the read
            // throws.
            RenderTexture prev = RenderTexture.active;
            Texture2D t = null;
            try
            {
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                t = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
                t.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                t.Apply(false, false);
                // The copy is tracked so that FreeReadable can destroy it after the build pass.
                s_readable.Add(t);
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
            return t;
        }

        private static void FreeReadable()
        {
            // Destroys every tracked copy and empties the list for any later pass.
            foreach (Texture2D t in s_readable) if (t != null) UnityEngine.Object.Destroy(t);
            s_readable.Clear();
        }
    }
}
