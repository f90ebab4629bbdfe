/*
 * Adds a purple mushroom to the game: a consumable item cloned from the game's MushroomMagecap and
 * a harvestable plant cloned from Pickable_Mushroom_Magecap, both recolored to lilac. Bind must
 * run first, because every config reader falls back to a hard-coded default while its entry is
 * null. Register adds Polish and English texts and defers Build until the game prefabs exist.
 * Build clones, tints and registers both prefabs and attaches a timed status effect to the item.
 * Apply hooks Player.ConsumeItem so the local player must wait between mushrooms, with the last
 * eating time kept in the player's custom data. FlowNow turns the active status effect into a flow
 * bonus.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaKraina4192Grzyb
    {
        /// <summary>
        /// Every entry below lands in this section and is marked admin-only.
        /// </summary>
        const string Section = "15 - Świat (synchronizowane z serwera)";
        /// <summary>
        /// Key in Player.m_customData holding the time of the last successful eating, written as an
        /// invariant round-trip string by PostConsume and parsed back by Last.
        /// </summary>
        const string LastKey = "MR4192_czapka_t";

        /// <summary>
        /// These stay null until Bind succeeds, so each reader falls back to the same default that
        /// Bind declares (for example 1.5 for flow, 300 s for the wait).
        /// </summary>
        static ConfigEntry<float> s_flow, s_sec, s_cool, s_chance, s_regrow, s_weight;
        static ConfigEntry<int> s_min, s_max, s_stack;
        static bool s_built;
        /// <summary>
        /// Must be the hash of the same string given to the status effect's name in Build; FlowNow
        /// looks the effect up by it, so renaming one side alone makes the bonus always 0.
        /// </summary>
        internal static int SeHash = StringExtensionMethods.GetStableHashCode("SE_MR_fioletowa_czapka");

        /// <summary>
        /// Read live on every access, so flow changes apply without a restart; the raw value passes
        /// through the rules class before use.
        /// </summary>
        internal static float FlowAmount => MagiaKraina4192Rules.Flow(s_flow != null ? s_flow.Value : 1.5f);
        /// <summary>
        /// Clamped to 0..1, so a stray 1.4 reads as 1.
        /// </summary>
        internal static float Chance => s_chance == null ? 0.35f : Mathf.Clamp01(s_chance.Value);
        internal static int GroupMin => s_min == null ? 1 : Math.Max(1, s_min.Value);
        /// <summary>
        /// Min and max are bound with independent 1..10 ranges, so max is lifted to min: min 4 with
        /// max 2 gives a 4–4 group.
        /// </summary>
        internal static int GroupMax => s_max == null ? 3 : Math.Max(GroupMin, s_max.Value);

        /// <summary>
        /// Must run before Build and before any consume, otherwise all readers use defaults; a
        /// failure partway leaves the later entries null and on defaults.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            try
            {
                var adminOnly = new ConfigurationManagerAttributes { IsAdminOnly = true };
                // Flow bonus, 0..10.
                s_flow = cfg.Bind(Section, "FioletowaCzapkaPrzeplywV1", 1.5f, new ConfigDescription(
                    "0.42.192: Fioletowa czapka Jotunów – dodatek do przepływu (Y/s) po zjedzeniu. Drugi grzyb nie dodaje, tylko odnawia czas.",
                    new AcceptableValueRange<float>(0f, 10f), adminOnly));
                // Read only in Build, where it sets both the status effect's lifetime and the food
                // burn time, so a change needs a restart.
                s_sec = cfg.Bind(Section, "FioletowaCzapkaSekundyV1", 120f, new ConfigDescription(
                    "0.42.192: ile sekund działa Fioletowa czapka (zmiana działa po ponownym uruchomieniu gry).",
                    new AcceptableValueRange<float>(1f, 3600f), adminOnly));
                // Cooldown between eatings, 0..7200 s; read on every consume attempt, so it
                // applies live.
                s_cool = cfg.Bind(Section, "FioletowaCzapkaOdstepSekundyV1", 300f, new ConfigDescription(
                    "0.42.192: ile sekund musi minąć między dwoma użyciami Fioletowej czapki.",
                    new AcceptableValueRange<float>(0f, 7200f), adminOnly));
                // Chance that a zone gets a group of mushrooms, read through Chance.
                s_chance = cfg.Bind(Section, "FioletowaCzapkaSzansaStrefyV1", 0.35f, new ConfigDescription(
                    "0.42.192: szansa na kępkę Fioletowych czapek w strefie Krainy Jotunów (tylko nowe strefy).",
                    new AcceptableValueRange<float>(0f, 1f), adminOnly));
                // Smallest group size, read through GroupMin.
                s_min = cfg.Bind(Section, "FioletowaCzapkaKepkaMinV1", 1, new ConfigDescription(
                    "0.42.192: najmniej grzybów w kępce.", new AcceptableValueRange<int>(1, 10), adminOnly));
                // Largest group size, read through GroupMax.
                s_max = cfg.Bind(Section, "FioletowaCzapkaKepkaMaxV1", 3, new ConfigDescription(
                    "0.42.192: najwięcej grzybów w kępce.", new AcceptableValueRange<int>(1, 10), adminOnly));
                // Regrow time in game minutes, copied into the plant once in Build.
                s_regrow = cfg.Bind(Section, "FioletowaCzapkaOdrastanieMinutyV1", 90f, new ConfigDescription(
                    "0.42.192: po ilu minutach czasu gry grzyb odrasta (doba gry = 30 min; 90 = 3 dni). Zmiana po ponownym uruchomieniu gry.",
                    new AcceptableValueRange<float>(1f, 10000f), adminOnly));
                // Stack size, applied once in Build and held to at least 1.
                s_stack = cfg.Bind(Section, "FioletowaCzapkaStosV1", 20, new ConfigDescription(
                    "0.42.192: ile Fioletowych czapek mieści się w jednym miejscu ekwipunku (po ponownym uruchomieniu gry).",
                    new AcceptableValueRange<int>(1, 500), adminOnly));
                // Weight, applied once in Build and held to at least 0.
                s_weight = cfg.Bind(Section, "FioletowaCzapkaWagaV1", 0.1f, new ConfigDescription(
                    "0.42.192: waga jednej Fioletowej czapki (po ponownym uruchomieniu gry).",
                    new AcceptableValueRange<float>(0f, 10f), adminOnly));
            }
            catch (Exception ex) { MagiaLog.Site("Kraina4192.Bind", ex); }
        }

        // Przedmiot i roślina tylko gdy gotowe prefaby gry.
        internal static void Register()
        {
            try
            {
                // Both dictionaries share the same four tokens; the last one is the cooldown
                // message that PreConsume follows with a number of seconds.
                var pl = new Dictionary<string, string>
                {
                    {"$item_mr_fioletowa_czapka", "Fioletowa czapka Jotunów"},
                    {"$item_mr_fioletowa_czapka_desc", "Świecący grzyb z cienistych wąwozów Krainy Jotunów. Zjedzony na chwilę zwiększa przepływ. Następny można zjeść dopiero po kilku minutach."},
                    {"$se_mr_fioletowa_czapka", "Fioletowa czapka"},
                    {"$msg_mr_czapka_czekaj", "Fioletowa czapka: jeszcze nie – poczekaj"}
                };
                var en = new Dictionary<string, string>
                {
                    {"$item_mr_fioletowa_czapka", "Jotun Violet Cap"},
                    {"$item_mr_fioletowa_czapka_desc", "A glowing mushroom from the shady gorges of the Land of the Jotuns. Eating it raises flow for a while. The next one can be eaten only after a few minutes."},
                    {"$se_mr_fioletowa_czapka", "Violet Cap"},
                    {"$msg_mr_czapka_czekaj", "Violet Cap: not yet – wait"}
                };
                var loc = LocalizationManager.Instance.GetLocalization();
                // AddTranslation takes the language name by ref, hence the local variables.
                var pls = "Polish"; loc.AddTranslation(ref pls, pl);
                var enn = "English"; loc.AddTranslation(ref enn, en);
                // Build clones game prefabs, which only exist once this event fires; Build removes
                // itself from the event.
                PrefabManager.OnVanillaPrefabsAvailable += Build;
            }
            catch (Exception ex) { MagiaLog.Site("Kraina4192.Register", ex); }
        }

        static void Build()
        {
            // Unsubscribing here and the s_built guard together keep Build to one run, even if
            // Register subscribed it twice.
            PrefabManager.OnVanillaPrefabsAvailable -= Build;
            if (s_built) return;
            // Set before the try, so a build that throws is not attempted again.
            s_built = true;
            try
            {
                var item = PrefabManager.Instance.CreateClonedPrefab("MagiaRuniczna_FioletowaCzapka192", "MushroomMagecap");
                var drop = item != null ? item.GetComponent<ItemDrop>() : null;
                // Without the game mushroom nothing is registered: no item, no status effect and
                // no plant.
                if (drop == null)
                {
                    MagiaLog.Once("kraina4192.item", "[Kraina 4177] brak przedmiotu gry MushroomMagecap – bez Fioletowej czapki", LogLevel.Error);
                    return;
                }
                // The item gets no glow; only the plant receives a light.
                Tint(item, false);
                var sh = drop.m_itemData.m_shared;
                sh.m_name = "$item_mr_fioletowa_czapka";
                sh.m_description = "$item_mr_fioletowa_czapka_desc";
                sh.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                // One duration, from the rules class, feeds both the food burn time and the status
                // effect's lifetime.
                float sec = MagiaKraina4192Rules.Seconds(s_sec != null ? s_sec.Value : 120f);
                // Fixed 5 health with no stamina, eitr or regen.
                sh.m_food = 5f;
                sh.m_foodStamina = 0f;
                sh.m_foodEitr = 0f;
                sh.m_foodBurnTime = MagiaKraina4192Rules.FoodBurn(sec);
                sh.m_foodRegen = 0f;
                sh.m_maxStackSize = s_stack != null ? Math.Max(1, s_stack.Value) : 20;
                sh.m_weight = s_weight != null ? Math.Max(0f, s_weight.Value) : 0.1f;
                // The icon is rendered from the already tinted model; if that fails, the cloned
                // game icons stay.
                var tinted = MagiaTeczoweIkona988.FromModel(item, "MR4192_IkonaCzapka");
                if (tinted != null) sh.m_icons = new[] { tinted };
                // Created at runtime; its name must match the string hashed into SeHash.
                var se = ScriptableObject.CreateInstance<SE_Stats>();
                se.name = "SE_MR_fioletowa_czapka";
                se.m_name = "$se_mr_fioletowa_czapka";
                se.m_tooltip = "$item_mr_fioletowa_czapka_desc";
                se.m_ttl = sec;
                // Takes whichever icon the item ended up with, tinted or cloned.
                se.m_icon = (sh.m_icons != null && sh.m_icons.Length > 0) ? sh.m_icons[0] : null;
                // Eating the item applies this effect, and FlowNow reads it.
                sh.m_consumeStatusEffect = se;
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));
                ItemManager.Instance.AddItem(new CustomItem(item, fixReference: false));

                var pick = PrefabManager.Instance.CreateClonedPrefab("MagiaRuniczna_FioletowaCzapka192_Rosnie", "Pickable_Mushroom_Magecap");
                var pk = pick != null ? pick.GetComponent<Pickable>() : null;
                // If the plant is missing, the item is still registered but never grows in the
                // world.
                if (pk == null)
                {
                    MagiaLog.Once("kraina4192.pick", "[Kraina 4177] brak rośliny gry Pickable_Mushroom_Magecap – Fioletowa czapka nie rośnie w krainie", LogLevel.Error);
                    return;
                }
                Tint(pick, true);
                // Runs before the plant is registered, so the registered prefab already has a hide
                // target set.
                FixHide(pick, pk);
                // Each harvest yields exactly one of the new items.
                pk.m_itemPrefab = item;
                pk.m_amount = 1;
                pk.m_overrideName = "$item_mr_fioletowa_czapka";
                // Held to at least 1 minute.
                pk.m_respawnTimeMinutes = s_regrow != null ? Math.Max(1f, s_regrow.Value) : 90f;
                PrefabManager.Instance.AddPrefab(new CustomPrefab(pick, fixReference: true));
                // One summary line with the values actually applied, including the cooldown and
                // group settings, which are read live elsewhere.
                MagiaRunicznaPlugin.Log?.LogInfo(
                    "[Kraina 4177] Fioletowa czapka (0.42.192): +" + FlowAmount.ToString("0.0") + " Y/s i +" + sh.m_food.ToString("0") + " HP (jedzenie " +
                    sh.m_foodBurnTime.ToString("0") + " s) na " + se.m_ttl.ToString("0") + " s, odstęp " +
                    MagiaKraina4192Rules.Cooldown(s_cool != null ? s_cool.Value : 300f).ToString("0") + " s; kępka " + GroupMin.ToString() + "–" + GroupMax.ToString() +
                    " z szansą " + (Chance * 100f).ToString("0") + "% na strefę; odrasta po " + pk.m_respawnTimeMinutes.ToString("0") + " min; stos " +
                    sh.m_maxStackSize.ToString() + ", waga " + sh.m_weight.ToString("0.0#"));
            }
            catch (Exception ex) { MagiaLog.Site("Kraina4192.Build", ex); }
        }

        // Przebarwienie na lilę: właściwości koloru i tekstury materiałów, wariacje materiałów,
        // cząsteczki, a przy roślinie także światło.
        static void Tint(GameObject go, bool glow)
        {
            // Alpha is fixed at 1; the RGB comes from the rules class.
            var purple = new Color(MagiaKraina4192Rules.Purple[0], MagiaKraina4192Rules.Purple[1], MagiaKraina4192Rules.Purple[2], 1f);
            // Both caches live for a single Tint call: every renderer, variation list and texture
            // slot on this prefab shares one tinted copy per original, while the item and the
            // plant each get their own copies.
            var cache = new Dictionary<Material, Material>();
            var texCache = new Dictionary<Texture, Texture2D>();
            var diag = new StringBuilder();
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped here; particles are recolored through their start
                // color further down.
                if (r == null || r is ParticleSystemRenderer) continue;
                // Unity returns a copy of the array, so the tinted array has to be assigned back
                // below.
                var shared = r.sharedMaterials;
                diag.Append(" | " + PathOf(go.transform, r.transform) + " (" + r.GetType().Name + (r.HasPropertyBlock() ? ", blok właściwości" : "") + VertexColors(r) + ")");
                for (int i = 0; i < shared.Length; i++)
                {
                    if (shared[i] == null) continue;
                    // Each material is described once, before it is tinted.
                    if (!cache.ContainsKey(shared[i])) diag.Append(" " + Describe(shared[i]));
                    shared[i] = TintMat(shared[i], purple, cache, texCache);
                }
                r.sharedMaterials = shared;
            }
            // MaterialVariation (losowy materiał ze zdefiniowanej listy) i RandomMaterialValues
            // (losowe właściwości) też idą na lilę.
            foreach (var mv in go.GetComponentsInChildren<MaterialVariation>(true))
            {
                // Entries in the variation lists are swapped for tinted copies, so a random pick
                // is lilac too.
                if (mv == null || mv.m_materials == null) continue;
                diag.Append(" | MaterialVariation " + mv.m_materials.Count);
                foreach (var me in mv.m_materials)
                {
                    if (me == null || me.m_material == null) continue;
                    me.m_material = TintMat(me.m_material, purple, cache, texCache);
                }
            }
            foreach (var rm in go.GetComponentsInChildren<RandomMaterialValues>(true))
            {
                // A vector range is remapped when any one of its property names counts as a color
                // for the rules class; its min and max are both remapped.
                if (rm == null || rm.m_vectorProperties == null) continue;
                foreach (var vv in rm.m_vectorProperties)
                {
                    if (vv == null || vv.m_propertyNames == null) continue;
                    diag.Append(" | RandomMaterialValues " + string.Join(",", vv.m_propertyNames.ToArray()) + " " + vv.m_minimum + ".." + vv.m_maximum);
                    bool col = false;
                    foreach (var n in vv.m_propertyNames)
                        if (MagiaKraina4192Rules.RecolorColor(n)) { col = true; break; }
                    if (col)
                    {
                        vv.m_minimum = PurpleV(vv.m_minimum);
                        vv.m_maximum = PurpleV(vv.m_maximum);
                    }
                }
            }
            // Lines like this one and the next only report to the diagnostic log; nothing is
            // changed.
            if (go.GetComponentsInChildren<InstanceRenderer>(true).Length > 0) diag.Append(" | InstanceRenderer");
            if (go.GetComponentsInChildren<LODGroup>(true).Length > 0) diag.Append(" | LODGroup");
            // Each particle system has its own try, so one failure doesn't stop the rest.
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                try
                {
                    var main = ps.main;
                    var grad = main.startColor;
                    // Alpha is kept only when the start color is a single constant; gradients and
                    // other modes lose their shape and get alpha 1.
                    float al = grad.mode == ParticleSystemGradientMode.Color ? grad.color.a : 1f;
                    // Replaces any gradient with one constant lilac color.
                    main.startColor = new ParticleSystem.MinMaxGradient(new Color(purple.r, purple.g, purple.b, al));
                }
                catch (Exception ex) { MagiaLog.Site("Kraina4192.TintPs", ex); }
            }
            // Logs what the renderers and materials looked like before tinting, gathered in diag
            // above.
            MagiaRunicznaPlugin.Log?.LogInfo("[Kraina 4177] Fioletowa czapka (0.42.194): " + go.name + " – rendery i materiały przed przebarwieniem:" + diag);
            // The item stops here; only the plant gets lights.
            if (!glow) return;
            // Any existing light is recolored and toned down to range 2 and intensity 0.6.
            foreach (var lt in go.GetComponentsInChildren<Light>(true))
            {
                lt.color = purple;
                lt.range = 2f;
                lt.intensity = 0.6f;
            }
            // A light is added only when the prefab had none: a shadowless point light 0.3 above
            // the root.
            if (go.GetComponentInChildren<Light>(true) == null)
            {
                var poswiata = new GameObject("MR4192_poswiata");
                poswiata.transform.SetParent(go.transform, false);
                poswiata.transform.localPosition = new Vector3(0f, 0.3f, 0f);
                var lt = poswiata.AddComponent<Light>();
                lt.type = LightType.Point;
                lt.color = purple;
                lt.range = 2f;
                lt.intensity = 0.6f;
                lt.shadows = LightShadows.None;
            }
        }

        static Material TintMat(Material m, Color c, Dictionary<Material, Material> cache, Dictionary<Texture, Texture2D> texCache)
        {
            // A null slot passes through unchanged.
            if (m == null) return null;
            Material lila;
            if (cache.TryGetValue(m, out lila)) return lila;
            // A material that is already one of this call's tinted copies is returned as is, so it
            // is not tinted twice when it turns up again.
            if (cache.ContainsValue(m)) return m;
            // Works on a copy, so the game's shared material, used by other objects, keeps its
            // color.
            lila = new Material(m) { name = m.name + "_MR4192fiolet" };
            // Oryginał biały: zamiana białego tonu na nasycony lila bez zabrudzenia teksturą.
            bool white = false;
            try
            {
                // Texture slots chosen by the rules class are swapped for lilac copies from Hue; a
                // failed copy leaves the original texture in that slot.
                foreach (var n in lila.GetTexturePropertyNames())
                {
                    if (!MagiaKraina4192Rules.RecolorTex(n)) continue;
                    var hued = Hue(lila.GetTexture(n), texCache);
                    if (hued == null) continue;
                    lila.SetTexture(n, hued);
                    // Marks that the main texture itself is now lilac, which changes how _Color is
                    // set below.
                    if (n == "_MainTex") white = true;
                }
                foreach (var n in lila.GetPropertyNames(MaterialPropertyType.Vector))
                {
                    // These two are set separately after the loop.
                    if (n == "_Color" || n == "_EmissionColor") continue;
                    if (!MagiaKraina4192Rules.RecolorColor(n)) continue;
                    var cv = lila.GetColor(n);
                    float r, g, b;
                    // Other color vectors are mapped to lilac, keeping their alpha.
                    MagiaKraina4192Rules.ToPurpleF(cv.r, cv.g, cv.b, out r, out g, out b);
                    lila.SetColor(n, new Color(r, g, b, cv.a));
                }
            }
            catch (Exception ex) { MagiaLog.Site("Kraina4192.TintMat", ex); }
            if (lila.HasProperty("_Color"))
            {
                var cv = lila.GetColor("_Color");
                float luma = Mathf.Max(cv.r, cv.g, cv.b);
                // With a lilac main texture, _Color becomes a gray at its brightest channel so it
                // doesn't tint twice, e.g. (0.8, 0.6, 0.4) becomes (0.8, 0.8, 0.8); otherwise
                // _Color becomes plain lilac.
                lila.SetColor("_Color", white ? new Color(luma, luma, luma, cv.a) : new Color(c.r, c.g, c.b, cv.a));
            }
            if (lila.HasProperty("_EmissionColor"))
            {
                // Unity's Color times a float also scales alpha, so emission is lilac at 35 %,
                // alpha included; the keyword turns emission on in the shader.
                lila.SetColor("_EmissionColor", c * 0.35f);
                lila.EnableKeyword("_EMISSION");
            }
            // Cached even when the try above failed partway, so the material is not copied again.
            cache[m] = lila;
            return lila;
        }

        // Kolor losowej wariacji na lilę (jasność zostaje, odcień idzie do lili).
        static Vector4 PurpleV(Vector4 v)
        {
            float r, g, b;
            MagiaKraina4192Rules.ToPurpleF(v.x, v.y, v.z, out r, out g, out b);
            // Only xyz is mapped as RGB; w passes through unchanged.
            return new Vector4(r, g, b, v.w);
        }

        // Ścieżka transformu pod rootem prefabu – diagnostyka co i gdzie gra pokazuje.
        static string PathOf(Transform root, Transform t)
        {
            string p = t.name;
            // Walks up to the root, leaving the root's own name out: root/visual/cap gives
            // "visual/cap", and the root itself gives its own name.
            while (t.parent != null && t != root) { t = t.parent; if (t != root) p = t.name + "/" + p; }
            return p;
        }

        /// <summary>
        /// Returns a diagnostic suffix starting with ", " or an empty string; the mesh comes from a
        /// MeshFilter or, failing that, a SkinnedMeshRenderer.
        /// </summary>
        static string VertexColors(Renderer r)
        {
            try
            {
                var mf = r.GetComponent<MeshFilter>();
                var mesh = mf != null ? mf.sharedMesh : (r as SkinnedMeshRenderer)?.sharedMesh;
                if (mesh == null) return "";
                // The vertex colors of an unreadable mesh can't be inspected, so that is reported
                // instead.
                if (!mesh.isReadable) return ", siatka bez odczytu";
                return mesh.colors32 != null && mesh.colors32.Length > 0 ? ", kolory wierzchołków " + mesh.colors32.Length : "";
            }
            catch (Exception ex) { MagiaLog.Site("Kraina4192.VertexColors", ex); return ""; }
        }

        // Diagnostyka: właściwości koloru i tekstur materiału z plików gry.
        static string Describe(Material m)
        {
            var s = new StringBuilder();
            // Gives "[name / shader; slot=texture; color=r,g,b]", with "?" when there is no
            // shader.
            s.Append("[").Append(m.name).Append(" / ").Append(m.shader != null ? m.shader.name : "?");
            try
            {
                foreach (var n in m.GetTexturePropertyNames())
                {
                    var t = m.GetTexture(n);
                    if (t != null) s.Append("; ").Append(n).Append("=").Append(t.name);
                }
                foreach (var n in m.GetPropertyNames(MaterialPropertyType.Vector))
                    if (MagiaKraina4192Rules.RecolorColor(n))
                    {
                        var cv = m.GetColor(n);
                        s.Append("; ").Append(n).Append("=").Append(cv.r.ToString("0.##")).Append(",").Append(cv.g.ToString("0.##")).Append(",").Append(cv.b.ToString("0.##"));
                    }
            }
            catch (Exception ex) { MagiaLog.Site("Kraina4192.Describe", ex); }
            return s.Append("]").ToString();
        }

        // Widok musi się chować po zebraniu (z gry lub własny); pochowane dzieci i efekty wracają
        // po zrośnięciu (respawn). Efekty między widokiem a korzeniem byłyby po zebraniu na wierzchu.
        static void FixHide(GameObject pick, Pickable pk)
        {
            try
            {
                // A hide target already set on the game plant is left alone.
                if (pk.m_hideWhenPicked != null)
                {
                    MagiaRunicznaPlugin.Log?.LogInfo("[Kraina 4177] Fioletowa czapka (0.42.194): chowany po zebraniu – " + pk.m_hideWhenPicked.name + " (z gry)");
                    return;
                }
                Transform view = null;
                foreach (Transform c in pick.transform)
                    if (c.name.Equals("visual", StringComparison.OrdinalIgnoreCase)) { view = c; break; }
                bool created = false;
                // Without such a child, an empty one is created and every other child is moved
                // into it.
                if (view == null)
                {
                    var v = new GameObject("MR4192_widok");
                    v.transform.SetParent(pick.transform, false);
                    view = v.transform;
                    created = true;
                }
                var move = new List<Transform>();
                // With an existing visual child, only children that carry renderers, lights or
                // particles are moved; they are collected first because reparenting while looping
                // over the children would change the set being looped over.
                foreach (Transform c in pick.transform)
                    if (c != view && (created || c.GetComponentInChildren<Renderer>(true) != null ||
                        c.GetComponentInChildren<Light>(true) != null || c.GetComponentInChildren<ParticleSystem>(true) != null))
                        move.Add(c);
                // Keeps their world placement unchanged.
                foreach (var c in move) c.SetParent(view, worldPositionStays: true);
                // The game hides this object when the plant is picked and shows it again when it
                // regrows.
                pk.m_hideWhenPicked = view.gameObject;
                MagiaRunicznaPlugin.Log?.LogInfo("[Kraina 4177] Fioletowa czapka (0.42.194): w roślinie gry nie było m_hideWhenPicked – chowany po zebraniu: " + view.name +
                    (created ? " (nowy)" : "") + ", przeniesione do środka: " + move.Count +
                    (pick.GetComponent<Renderer>() != null ? "; UWAGA: render na samym obiekcie zostaje widoczny" : ""));
            }
            catch (Exception ex) { MagiaLog.Site("Kraina4192.FixHide", ex); }
        }

        static Texture2D Hue(Texture src, Dictionary<Texture, Texture2D> cache)
        {
            if (src == null) return null;
            Texture2D cached;
            // Failed copies are cached as null as well, so they are not retried.
            if (cache.TryGetValue(src, out cached)) return cached;
            Texture2D result = null;
            RenderTexture rt = null;
            var prev = RenderTexture.active;
            try
            {
                int w = src.width, h = src.height;
                // Sizes outside 1..4096 return null and are not cached, so they are checked again
                // the next time.
                if (w <= 0 || h <= 0 || w > 4096 || h > 4096) return null;
                rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // The texture is copied through a temporary render texture, so it can be read even
                // when it is not CPU-readable.
                Graphics.Blit(src, rt);
                // ReadPixels reads from the active render texture; the previous one is restored in
                // finally.
                RenderTexture.active = rt;
                result = new Texture2D(w, h, TextureFormat.RGBA32, true, false) { name = src.name + "_MR4192fiolet" };
                result.wrapMode = src.wrapMode;
                result.filterMode = src.filterMode;
                result.anisoLevel = src.anisoLevel;
                result.ReadPixels(new Rect(0, 0, w, h), 0, 0, recalculateMipMaps: false);
                var px = result.GetPixels32();
                for (int i = 0; i < px.Length; i++)
                {
                    byte r, g, b;
                    // Each pixel's RGB is mapped by the rules class; alpha is kept.
                    MagiaKraina4192Rules.ToPurple(px[i].r, px[i].g, px[i].b, out r, out g, out b);
                    px[i] = new Color32(r, g, b, px[i].a);
                }
                result.SetPixels32(px);
                // Rebuilds the mipmaps and keeps the texture readable.
                result.Apply(true, false);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Kraina4192.Hue", ex);
                result = null;
            }
            finally
            {
                // The active render texture is restored and the temporary one released, on success
                // and on failure alike.
                RenderTexture.active = prev;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
            }
            // The same source always gets the same copy, or the same null, within one Tint call.
            cache[src] = result;
            return result;
        }

        internal static void Apply(Harmony h)
        {
            try
            {
                // Only the (Inventory, ItemData, bool) overload is patched; if it's not found, the
                // mushroom can be eaten with no cooldown.
                var mi = AccessTools.Method(typeof(Player), "ConsumeItem", new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool) });
                if (mi == null)
                {
                    MagiaLog.Once("kraina4192.patch", "[Kraina 4177] brak Player.ConsumeItem – Fioletowa czapka bez odstępu między użyciami", LogLevel.Error);
                    return;
                }
                h.Patch(mi, prefix: new HarmonyMethod(typeof(MagiaKraina4192Grzyb), nameof(PreConsume)),
                    postfix: new HarmonyMethod(typeof(MagiaKraina4192Grzyb), nameof(PostConsume)));
            }
            catch (Exception ex) { MagiaLog.Site("Kraina4192.Apply", ex); }
        }

        static bool Mine(ItemDrop.ItemData item)
        {
            // The item is recognized by its name token, so any item whose token matches counts.
            return item != null && item.m_shared != null && item.m_shared.m_name == "$item_mr_fioletowa_czapka";
        }

        static double Now()
        {
            // Uses ZNet time when a ZNet instance exists, otherwise Unity's Time.time.
            return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : (double)UnityEngine.Time.time;
        }

        static double Last(Player p)
        {
            string s;
            double v;
            if (p.m_customData != null && p.m_customData.TryGetValue(LastKey, out s) &&
                double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
            // Returns -1 when nothing is stored or the stored value won't parse.
            return -1d;
        }

        /// <summary>
        /// Only the local player and this item are checked; when the remaining wait is positive,
        /// eating is blocked and the original method is skipped.
        /// </summary>
        static bool PreConsume(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                if (!Mine(item) || __instance != Player.m_localPlayer) return true;
                double left = MagiaKraina4192Rules.Wait(Now(), Last(__instance), MagiaKraina4192Rules.Cooldown(s_cool != null ? s_cool.Value : 300f));
                if (left <= 0d) return true;
                // Rounded up, so 12.3 s left is shown as 13 s after the localized token.
                __instance.Message(MessageHud.MessageType.Center, "$msg_mr_czapka_czekaj " + Math.Ceiling(left).ToString("0") + " s");
                __result = false;
                // Setting __result to false tells the caller that nothing was eaten.
                return false;
            }
            catch (Exception ex) { MagiaLog.Site("Kraina4192.PreConsume", ex); return true; }
        }

        static void PostConsume(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            try
            {
                // The time is stored only after a successful eating, so blocked or failed attempts
                // don't restart the wait; with no custom data nothing is stored.
                if (!__result || !Mine(item) || __instance != Player.m_localPlayer || __instance.m_customData == null) return;
                // The invariant "R" format lets Last parse back exactly the same double.
                __instance.m_customData[LastKey] = Now().ToString("R", CultureInfo.InvariantCulture);
            }
            catch (Exception ex) { MagiaLog.Site("Kraina4192.PostConsume", ex); }
        }

        internal static float FlowNow(SEMan sem)
        {
            try
            {
                // The bonus is flat: it is FlowAmount while the effect is active and 0 otherwise,
                // however many mushrooms were eaten.
                return sem != null && sem.GetStatusEffect(SeHash) != null ? FlowAmount : 0f;
            }
            catch (Exception ex) { MagiaLog.Site("Kraina4192.FlowNow", ex); return 0f; }
        }
    }
}
