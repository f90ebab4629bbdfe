/*
 * Holds the scale, naming and colour-blend rules for the Uruz-Tiwaz emblem and banner pieces, with
 * a self-test that checks them without Unity. MagiaEmblemShields clones three game shields through
 * Jotunn and paints the emblem onto each clone's texture. Its localisation keys from AddText must
 * match the "$item_" tokens that BuildOne builds. FixRecipes runs once ObjectDB holds recipes for
 * both the base shields and the clones, and copies each base recipe with one extra Coal.
 * MagiaEmptyPoolTimer keeps a per-instance start time for pools that stay empty and tells only the
 * owner when the despawn time has passed.
 */
using System;

namespace MagiaRuniczna
{
    // Reguły emblematów/sztandarów/świetlistego – bez Unity => selftest.
    internal static class MagiaEmblemRules
    {
        /// <summary>
        /// ScaleStep is a multiplier per wheel notch, not an additive step. From 1, one notch up
        /// gives 1.1 and one notch down gives about 0.909. Reaching ScaleMax from 1 takes 15
        /// notches, because 1.1^15 ≈ 4.18 is clamped to 4.
        /// </summary>
        internal const float ScaleMin = 0.25f, ScaleMax = 4f, ScaleDefault = 1f, ScaleStep = 1.1f;
        /// <summary>
        /// MagiaEmblemPiece reads and writes the scale under this key. Renaming it makes existing
        /// pieces read 0 and fall back to ScaleDefault.
        /// </summary>
        internal const string ZScale = "magia_emblem_scale";
        internal const float SurfaceOffset = 0.006f;
        internal const float GlowOffset = 0.02f;
        // nazwy prefabów
        internal const string DecalPrefab  = "MagiaRuniczna_EmblematUruzTiwaz";
        internal const string BannerPrefab = "MagiaRuniczna_SztandarUruzTiwaz";
        internal const string DecalName  = "Emblemat Uruz-Tiwaz";
        internal const string BannerName = "Sztandar Uruz-Tiwaz";
        internal const string GlowPrefab = "MagiaRuniczna_SwietlistyEmblematUruzTiwaz";
        internal const string GlowName = "Świetlisty Emblemat";

        // skala przy wstawieniu
        internal static float Clamp(float s)
        {
            // Invalid or non-positive input maps to the default size, not to ScaleMin. So
            // Clamp(-1) is 1, while Clamp(0.1) is 0.25 and Clamp(9) is 4.
            if (float.IsNaN(s) || float.IsInfinity(s) || s <= 0f) return ScaleDefault;
            if (s < ScaleMin) return ScaleMin;
            if (s > ScaleMax) return ScaleMax;
            return s;
        }

        /// <summary>
        /// Only the sign of wheel matters, and zero leaves the scale unchanged. The input is
        /// clamped first so a corrupt value restarts from the default, and the result is clamped
        /// again. For example, Step(3.8, 1) gives 4.18, which clamps to 4.
        /// </summary>
        internal static float Step(float s, float wheel)
        {
            s = Clamp(s);
            if (wheel > 0f) s *= ScaleStep;
            else if (wheel < 0f) s /= ScaleStep;
            return Clamp(s);
        }

        internal static float FromZdo(float v)
        {
            // Zero is what GetFloat returns for a missing key. Stored values above the range still
            // clamp, so 100 reads as 4.
            return v <= 0f ? ScaleDefault : Clamp(v); // ZDO bez wartości = rozmiar domyślny
        }

        /// <summary>
        /// Each row is the game shield prefab to clone, the new prefab name (also used for
        /// localisation keys and recipe matching), and the display name. SelfTest expects exactly
        /// three rows.
        /// </summary>
        internal static readonly string[][] Shields = new string[][]
        {
            new string[] { "ShieldWood",       "MagiaRuniczna_TarczaDrewnianaUruzTiwaz", "Drewniana tarcza Uruz-Tiwaz" },
            new string[] { "ShieldBanded",     "MagiaRuniczna_TarczaOkutaUruzTiwaz",     "Okuta tarcza Uruz-Tiwaz" },
            new string[] { "ShieldWoodTower",  "MagiaRuniczna_TarczaWiezowaUruzTiwaz",   "Drewniana tarcza wieżowa Uruz-Tiwaz" },
        };

        // Złożenie nakładki z przezroczystością (oa) na podkład.
        internal static void Over(byte br, byte bg, byte bb, byte or, byte og, byte ob, byte oa,
                                  out byte r, out byte g, out byte b)
        {
            // Integer alpha blend per channel, where adding 127 before dividing by 255 rounds to
            // nearest. Alpha 0 keeps the base and 255 gives the overlay. With base 200, black
            // overlay and alpha 128: (0 + 200·127 + 127) / 255 = 100.
            int a = oa, ia = 255 - oa;
            r = (byte)((or * a + br * ia + 127) / 255);
            g = (byte)((og * a + bg * ia + 127) / 255);
            b = (byte)((ob * a + bb * ia + 127) / 255);
        }

        /// <summary>
        /// The Clamp, Step and FromZdo groups are checked in sequence and stop at the first
        /// failure. Inside the Over block, later failures overwrite earlier ones, so detail names
        /// the last failing Over case.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            string fail = null;
            if (Clamp(float.NaN) != ScaleDefault || Clamp(-1f) != ScaleDefault
                || Clamp(0.1f) != ScaleMin || Clamp(9f) != ScaleMax || Clamp(2f) != 2f) fail = "Clamp";
            else if (Math.Abs(Step(1f, 1f) - ScaleStep) > 1e-5f || Math.Abs(Step(1f, -1f) - 1f / ScaleStep) > 1e-5f
                || Step(ScaleMax, 1f) != ScaleMax || Step(ScaleMin, -1f) != ScaleMin || Step(2f, 0f) != 2f) fail = "Step";
            else if (FromZdo(0f) != ScaleDefault || FromZdo(2.5f) != 2.5f || FromZdo(100f) != ScaleMax) fail = "FromZdo";
            else
            {
                byte R, G, B;
                Over(200, 100, 50, 10, 20, 30, 0, out R, out G, out B);
                if (R != 200 || G != 100 || B != 50) fail = "Over 0";
                Over(200, 100, 50, 10, 20, 30, 255, out R, out G, out B);
                if (R != 10 || G != 20 || B != 30) fail = "Over 255";
                Over(200, 100, 50, 0, 0, 0, 128, out R, out G, out B);
                if (Math.Abs(R - 100) > 1) fail = "Over 128";
            }
            if (fail == null && Shields.Length != 3) fail = "nazwy";
            detail = fail ?? "ok";
            return fail == null;
        }
    }

    // Tarcze: BUDUJĘ NA ISTNIEJĄCEJ TARCZY z gry – kopia dziedziczy cały wygląd, statystyki i efekty,
    // a dostaje emblemat Uruz-Tiwaz na teksturze.
    internal static class MagiaEmblemShields
    {
        /// <summary>
        /// Counts only shields that got past the null-prefab check and were added to ItemManager.
        /// s_items keeps their CustomItem references.
        /// </summary>
        internal static int Registered = 0;
        private static readonly System.Collections.Generic.List<Jotunn.Entities.CustomItem> s_items =
            new System.Collections.Generic.List<Jotunn.Entities.CustomItem>();

        /// <summary>
        /// Keys are "item_" plus the lowercased prefab name, matching the "$item_" token in
        /// BuildOne, so both sides must lowercase the same way. Existing keys in the dictionary are
        /// overwritten.
        /// </summary>
        internal static void AddText(System.Collections.Generic.Dictionary<string, string> pl)
        {
            foreach (string[] tarcza in MagiaEmblemRules.Shields)
            {
                string t = "item_" + tarcza[1].ToLowerInvariant();
                pl[t] = tarcza[2];
                pl[t + "_desc"] = "Tarcza z emblematem Uruz-Tiwaz na przodzie. Te same statystyki co tarcza z gry, z której powstała. Ozdoba, bez dodatkowego działania.";
            }
        }

        /// <summary>
        /// Each shield is built inside its own try, so one missing or broken base shield is logged
        /// and the others are still registered.
        /// </summary>
        internal static void Build()
        {
            foreach (string[] tarcza in MagiaEmblemRules.Shields)
                try { BuildOne(tarcza[0], tarcza[1], tarcza[2]); }
                catch (Exception e) { MagiaRunicznaPlugin.Log?.LogError("Tarcza Uruz-Tiwaz " + tarcza[0] + ": " + e); }
        }

        private static void BuildOne(string basePrefab, string prefab, string label)
        {
            string nazwa = "$item_" + prefab.ToLowerInvariant();
            var config = new Jotunn.Configs.ItemConfig();
            config.Name = nazwa;
            config.Description = nazwa + "_desc";
            // przepis jak tarcza z gry + symboliczny dodatek opałowy (ustawienie w FixRecipes)
            config.CraftingStation = "piece_workbench";
            // This placeholder is replaced wholesale by FixRecipes once ObjectDB exists.
            config.Requirements = new[] { new Jotunn.Configs.RequirementConfig("Coal", 1, 0, false) };
            config.Icons = new[] { MagiaRuneStation.LoadSprite("MagiaRuniczna.Emblemat.ikona_" + basePrefab + ".png") };
            // Jotunn clones basePrefab into a new prefab. If the base cannot be found, ItemPrefab
            // is null and nothing is registered.
            var item = new Jotunn.Entities.CustomItem(prefab, basePrefab, config);

            if (item.ItemPrefab == null)
            {
                MagiaRunicznaPlugin.Log?.LogWarning("Tarcza Uruz-Tiwaz: brak tarczy z gry " + basePrefab);
                return;
            }

            var drop = item.ItemDrop;
            drop.m_itemData.m_shared.m_variants = 0;

            // Usuwamy ItemStyle – style nie zmieniają już materiału tarczy, wygląd ustawiamy bezpośrednio.
            foreach (ItemStyle style in item.ItemPrefab.GetComponentsInChildren<ItemStyle>(true))
            {
                UnityEngine.Object.DestroyImmediate(style);
            }

            // skore counts renderers that received the emblem. It stays 0 when Composite returns
            // null everywhere, as with no graphics device, and the log then reports the emblem as
            // skipped.
            int skore = 0;
            UnityEngine.Texture2D runa = MagiaEmblem.Crisp(MagiaPillar.LoadTexture("MagiaRuniczna.Emblemat.tarcza_" + basePrefab + ".png", false, false, true));
            foreach (UnityEngine.MeshRenderer mr in item.ItemPrefab.GetComponentsInChildren<UnityEngine.MeshRenderer>(true))
            {
                UnityEngine.Material m0 = mr.sharedMaterial;
                // Renderers without a material or a main texture keep their original material.
                if (m0 == null || !m0.HasProperty("_MainTex")) continue;
                // kopia tarczy dostaje własną instancję materiału
                UnityEngine.Material m = new UnityEngine.Material(m0) { name = m0.name + "_UruzTiwaz" };
                // The style parameters are zeroed because the ItemStyle components were removed
                // above, so the shader stays on the composited texture.
                if (m.HasProperty("_UseStyles")) m.SetFloat("_UseStyles", 0f);
                if (m.HasProperty("_Style")) m.SetFloat("_Style", 0f);
                // emblemat złożony na teksturze tarczy; emisja z samego emblematu
                UnityEngine.Texture2D tarcza = Composite(m0.GetTexture("_MainTex"), runa);
                if (tarcza != null)
                {
                    m.SetTexture("_MainTex", tarcza);
                    if (m.HasProperty("_EmissionMap"))
                        m.SetTexture("_EmissionMap", runa);
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", MagiaEmblem.Emission);
                    try { m.EnableKeyword("_EMISSION"); } catch (Exception e) { MagiaLog.Site("MagiaEmblemShields.Emission", e); }
                    skore++;
                }
                // The copied material is assigned even when compositing failed, so edits to the
                // clone never touch the base shield's shared material.
                mr.sharedMaterial = m;
            }
            Jotunn.Managers.ItemManager.Instance.AddItem(item);
            s_items.Add(item);
            Registered++;
            MagiaRunicznaPlugin.Log?.LogInfo("Tarcza Uruz-Tiwaz: " + label + " (kopia " + basePrefab + ", statystyki bez zmian, emblemat "
                + (skore <= 0 ? "pominięty – brak grafiki (serwer)" : "namalowany " + (runa != null ? runa.width : 0) + " px") + ")");
        }

        /// <summary>
        /// Returns null if either texture is missing or there is no graphics device. The result has
        /// the overlay's size: the base is blitted (and scaled) on the GPU and read back, because
        /// the base texture may not be CPU-readable. Pixels are paired by index, so the overlay
        /// must follow the base texture's UV layout.
        /// </summary>
        internal static UnityEngine.Texture2D Composite(UnityEngine.Texture baseTex, UnityEngine.Texture2D ov)
        {
            if (ov == null || baseTex == null) return null;
            // bez urządzenia graficznego (serwer) nie ma czego składać
            if (UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                return null;

            int w = ov.width, h = ov.height;
            UnityEngine.RenderTexture rt = UnityEngine.RenderTexture.GetTemporary(w, h, 0, UnityEngine.RenderTextureFormat.ARGB32, UnityEngine.RenderTextureReadWrite.sRGB);
            // The previous active render target is restored, and the temporary target released, in
            // finally, so a failing ReadPixels doesn't leave rendering redirected.
            UnityEngine.RenderTexture old = UnityEngine.RenderTexture.active;
            UnityEngine.Texture2D base_;
            try
            {
                UnityEngine.Graphics.Blit(baseTex, rt);
                UnityEngine.RenderTexture.active = rt;
                // Mipmaps are enabled here, and Apply(true, ...) below regenerates them from the
                // edited pixels.
                base_ = new UnityEngine.Texture2D(w, h, UnityEngine.TextureFormat.RGBA32, true, false);
                base_.ReadPixels(new UnityEngine.Rect(0, 0, w, h), 0, 0, false);
            }
            finally
            {
                UnityEngine.RenderTexture.active = old;
                UnityEngine.RenderTexture.ReleaseTemporary(rt);
            }

            UnityEngine.Color32[] bp = base_.GetPixels32();
            UnityEngine.Color32[] op = ov.GetPixels32();
            // Where the overlay is fully transparent, the base pixel, including its alpha, is left
            // as read. Painted pixels become opaque.
            for (int i = 0; i < bp.Length && i < op.Length; i++)
            {
                if (op[i].a == 0) continue;
                byte r, g, b;
                MagiaEmblemRules.Over(bp[i].r, bp[i].g, bp[i].b, op[i].r, op[i].g, op[i].b, op[i].a, out r, out g, out b);
                bp[i] = new UnityEngine.Color32(r, g, b, 255);
            }
            base_.SetPixels32(bp);
            base_.Apply(true, false);
            base_.name = "TarczaUruzTiwaz_" + baseTex.name;
            base_.wrapMode = baseTex.wrapMode;
            base_.filterMode = UnityEngine.FilterMode.Trilinear;
            base_.anisoLevel = 8;
            base_.mipMapBias = -0.5f;
            MagiaPillar.UploadGpu(base_);
            MagiaPillar.UploadGpu(ov);
            return base_;
        }

        // Kopiuję przepis tarczy z gry jeden do jednego i dokładam 1 węgiel.
        internal static void FixRecipes()
        {
            // Each run rebuilds the clone's requirements from the base recipe, so calling this
            // again does not stack extra Coal. Shields missing either recipe are skipped without
            // logging.
            try
            {
                ObjectDB db = ObjectDB.instance;
                if (db == null) return;
                int fixed_ = 0;
                foreach (string[] t in MagiaEmblemRules.Shields)
                {
                    Recipe my = null, basa = null;
                    foreach (Recipe r in db.m_recipes)
                    {
                        if (r == null || r.m_item == null) continue;
                        // Recipes are matched by item prefab name. If several recipes match, the
                        // last one found wins.
                        if (r.m_item.name == t[1]) my = r;
                        else if (r.m_item.name == t[0]) basa = r;
                    }
                    if (my == null || basa == null) continue;
                    var res = new System.Collections.Generic.List<Piece.Requirement>();
                    bool byl = false;
                    foreach (Piece.Requirement rq in basa.m_resources)
                    {
                        if (rq == null || rq.m_resItem == null) continue;
                        // Requirements are copied rather than shared, so adding Coal to a clone
                        // never changes the base shield's recipe.
                        var nq = new Piece.Requirement { m_resItem = rq.m_resItem, m_amount = rq.m_amount,
                            m_amountPerLevel = rq.m_amountPerLevel, m_recover = rq.m_recover,
                            m_extraAmountOnlyOneIngredient = rq.m_extraAmountOnlyOneIngredient };
                        // If the base already uses Coal, one more is added; for example, 2 Coal
                        // becomes 3. Otherwise a single Coal entry is appended below, but only if
                        // the Coal prefab exists.
                        if (rq.m_resItem.name == "Coal")
                        {
                            nq.m_amount += 1;
                            byl = true;
                        }
                        res.Add(nq);
                    }
                    if (!byl)
                    {
                        UnityEngine.GameObject coalPref = db.GetItemPrefab("Coal");
                        ItemDrop coalDrop = coalPref != null ? coalPref.GetComponent<ItemDrop>() : null;
                        if (coalDrop != null)
                            res.Add(new Piece.Requirement { m_resItem = coalDrop, m_amount = 1, m_amountPerLevel = 0, m_recover = false });
                    }
                    my.m_resources = res.ToArray();
                    // The station and level come from the base recipe, replacing the workbench set
                    // in BuildOne.
                    my.m_craftingStation = basa.m_craftingStation;
                    my.m_repairStation = basa.m_repairStation;
                    my.m_minStationLevel = basa.m_minStationLevel;
                    my.m_amount = 1;
                    fixed_++;
                }
                if (fixed_ > 0) MagiaRunicznaPlugin.Log?.LogInfo("Tarcze Uruz-Tiwaz: przepisy jak tarcze z gry + 1 węgiel (" + fixed_ + ")");
            }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogWarning("Tarcze Uruz-Tiwaz: przepisy " + e.Message); }
        }
    }

    // Licznik czasu pustego źródła, kluczowany instanceId.
    public static class MagiaEmptyPoolTimer
    {
        /// <summary>
        /// A pool holding up to and including 1 Eitr counts as empty.
        /// </summary>
        public const float EmptyEitrMax = 1f; // puste = co najwyżej 1 Eitr
        public const float DespawnAfterSec = 60f;

        public static bool IsEmpty(float pouredEitr)
        {
            return pouredEitr <= EmptyEitrMax;
        }

        // Zwraca true, gdy źródło jest puste co najmniej DespawnAfterSec, a pyta właściciel.
        // Sam nie niszczy obiektu.
        public static bool OwnerShouldDespawn(int instanceId, float pouredEitr, bool isOwner)
        {
            // Pouring above the threshold drops the entry, so the full 60 seconds start again the
            // next time the pool empties.
            if (pouredEitr > EmptyEitrMax)
            {
                s_emptySince.Remove(instanceId);
                return false;
            }

            float now = UnityEngine.Time.time;
            // The start time is recorded on the first empty call from any caller, owner or not,
            // using this client's Time.time. Non-owners always get false.
            if (!s_emptySince.TryGetValue(instanceId, out float since))
            {
                since = now;
                s_emptySince[instanceId] = since;
            }
            if (!isOwner) return false;
            return now - since >= DespawnAfterSec;
        }

        /// <summary>
        /// Without this call, an entry stays until the same instance id is next seen above the
        /// threshold, and a reused id would inherit the old start time.
        /// </summary>
        public static void Clear(int instanceId)
        {
            s_emptySince.Remove(instanceId);
        }

        private static readonly System.Collections.Generic.Dictionary<int, float> s_emptySince =
            new System.Collections.Generic.Dictionary<int, float>(48);
    }
}
