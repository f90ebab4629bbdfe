/*
 * Builds one-use reward scrolls on a vanilla mead prefab once vanilla prefabs load. Each scroll
 * gets an icon, and each timed reward also gets a matching SE_Stats status effect named by SeName.
 * Grant delivers either a scroll or, for item rewards, a cloned gear prefab at max quality. Use
 * then runs the scroll's instant effect and adds its status effect by the hash that SeHash caches;
 * Tick reads those effects each update to drive water walking, repeated map reveals and the storm
 * timeout. Summoned creatures carry an end time under EndKey, and Harmony Awake postfixes
 * re-attach the MagiaOdynTimed countdown when they load again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Zwoje Odyna: jednorazowe przedmioty-nagrody. Use uruchamia efekt
    /// (status, przywołanie, naprawa, odkrycie mapy, burza); przywołane byty
    /// znikają po czasie.
    /// </summary>
    internal static class MagiaOdynScrolls
    {
        /// <summary>
        /// Sprite cache keyed by reward id, filled by Icon, so a reward's file lookup or drawing
        /// happens once.
        /// </summary>
        private static readonly Dictionary<int, Sprite> s_icons = new Dictionary<int, Sprite>();
        /// <summary>
        /// Vanilla prefab that CustomItem clones as the base of every scroll; OnVanilla clears its
        /// consume effect and food values afterwards.
        /// </summary>
        internal const string BasePrefab = "MeadHealthMinor";
        internal const string Folder = "odyn";
        internal const string BundleFile = "odyn_zwoj";
        internal const string BundlePrefab = "OdynZwoj";
        /// <summary>
        /// ZDO key holding the despawn time in milliseconds (CircleLifetime.NowMs plus lifetime),
        /// written by Stamp; AttachTimed treats any value above zero as a summoned object.
        /// </summary>
        internal const string EndKey = "mr_odyn_end";

        /// <summary>
        /// When no reward exists the raw id is used, e.g. id 40 gives "SE_MR_Odyn_40". SeHash
        /// hashes this same string, so the name AddSe registers must match what Use, Tick and
        /// PreAddSe look up.
        /// </summary>
        internal static string SeName(int id)
        {
            var r = MagiaOdynRules.Reward(id);
            return "SE_MR_Odyn_" + (r != null ? r.Key : id.ToString());
        }

        internal static string PluginDir
        {
            // Root for the odyn asset folder; on failure it is an empty string, so later
            // Path.Combine calls give relative paths and the File.Exists checks simply fail.
            get { try { return Path.GetDirectoryName(typeof(MagiaOdynScrolls).Assembly.Location) ?? ""; }
                  catch (Exception e) { MagiaLog.Site("MagiaOdynScrolls.PluginDir", e); return ""; } }
        }

        internal static void Register()
        {
            // Subscribes only; OnVanilla removes itself after its first run, so this must be
            // called before vanilla prefabs become available.
            try { PrefabManager.OnVanillaPrefabsAvailable += OnVanilla; }
            catch (Exception e) { MagiaLog.Site("MagiaOdynScrolls.Register", e); }
        }

        internal static void Apply(Harmony h)
        {
            try
            {
                // Szukamy SEMan.AddStatusEffect(StatusEffect, ...)
                MethodInfo add = null;
                // Takes the first public instance overload whose first parameter is a StatusEffect
                // object, and the prefix binds to that overload. Use adds its own effect through
                // the hash-based overload, which this search does not select.
                foreach (MethodInfo m in typeof(SEMan).GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (m.Name != "AddStatusEffect") continue;
                    ParameterInfo[] pa = m.GetParameters();
                    if (pa.Length > 0 && pa[0].ParameterType == typeof(StatusEffect)) { add = m; break; }
                }
                MagiaScrollHand.Apply(h);
                if (add != null)
                    h.Patch(add, prefix: new HarmonyMethod(typeof(MagiaOdynScrolls), nameof(PreAddSe)));
                else
                    MagiaLog.Once("odyn.seadd", "[Sieć Odyna] brak SEMan.AddStatusEffect(StatusEffect) – Oddech Ymira nie zablokuje mokra i zimna", LogLevel.Warning);
                // DeclaredMethod finds Awake only where Character itself declares it. A missing
                // method logs one warning and skips that patch without stopping the others.
                var cm = AccessTools.DeclaredMethod(typeof(Character), "Awake");
                if (cm != null)
                    h.Patch(cm, postfix: new HarmonyMethod(typeof(MagiaOdynScrolls), nameof(PostCharAwake)));
                else
                    MagiaLog.Once("odyn.cawake", "[Sieć Odyna] brak Character.Awake", LogLevel.Warning);
                // Leviathan.Awake gets its own postfix so leviathans from SpawnLeviathan also
                // regain their timer when reloaded.
                var lvm = AccessTools.DeclaredMethod(typeof(Leviathan), "Awake");
                if (lvm != null)
                    h.Patch(lvm, postfix: new HarmonyMethod(typeof(MagiaOdynScrolls), nameof(PostLevAwake)));
                else
                    MagiaLog.Once("odyn.lawake", "[Sieć Odyna] brak Leviathan.Awake", LogLevel.Warning);
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdynScrolls.Apply", e); }
        }

        // Oddech Ymira: blokuje mokro i zimno.
        private static bool PreAddSe(SEMan __instance, StatusEffect statusEffect)
        {
            try
            {
                // Returning true lets the original AddStatusEffect run, so every early exit leaves
                // other characters and other effects untouched.
                if (statusEffect == null || Player.m_localPlayer == null)
                    return true;
                if (__instance != Player.m_localPlayer.GetSEMan())
                    return true;
                int hash = statusEffect.NameHash();
                // Filters for the three weather effects by name hash: wet, cold and freezing.
                if (hash != SEMan.s_statusEffectWet && hash != SEMan.s_statusEffectCold
                    && hash != SEMan.s_statusEffectFreezing)
                    return true;
                // Skips the original (returns false) while reward 6's status effect is active on
                // the local player, which is what keeps those effects off after Use removed them.
                return !__instance.HaveStatusEffect(SeHash(6));
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdynScrolls.PreAddSe", e); return true; }
        }

        // Auto-despawn dla wszystkich spawnów.
        private static void PostCharAwake(Character __instance) { AttachTimed(__instance); }
        private static void PostLevAwake(Leviathan __instance) { AttachTimed(__instance); }

        /// <summary>
        /// Runs on every Character and Leviathan Awake. On the spawning client Awake runs inside
        /// Instantiate, before Stamp writes EndKey, so this exits there and Stamp adds the
        /// component. When the object is later loaded from its ZDO, the key is already set and the
        /// component is added here; the duplicate check keeps it to one.
        /// </summary>
        private static void AttachTimed(MonoBehaviour __instance)
        {
            try
            {
                if (__instance == null) return;
                ZNetView n = __instance.GetComponent<ZNetView>();
                if (n == null || !n.IsValid() || n.GetZDO().GetLong(EndKey, 0L) <= 0L) return;
                if (__instance.GetComponent<MagiaOdynTimed>() == null)
                    __instance.gameObject.AddComponent<MagiaOdynTimed>();
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdynScrolls.PostAwakeTimed", e); }
        }

        // ------------------------------------------------ zwoje

        private static void OnVanilla()
        {
            // Unsubscribing first keeps the items and effects from being registered twice if the
            // event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            // The bundle model is loaded once and shared by every scroll; null means the fallbacks
            // below are used.
            GameObject model = LoadModel();
            foreach (OdynReward r in MagiaOdynRules.Rewards)
            {
                // Item rewards are gear handed out by GrantGear, so no scroll item exists for
                // them.
                if (r.Item) continue;
                try
                {
                    Sprite icon = Icon(r);
                    ItemConfig cfg = new ItemConfig
                    {
                        Name = "Zwój Odyna: " + r.Name,
                        Description = r.Desc + ".\nJednorazowy. Nagroda Sieci Odyna.",
                        Weight = 0.2f,
                        StackSize = 5
                    };
                    if (icon != null) cfg.Icons = new[] { icon };
                    // The item name comes from MagiaOdynRules.ItemName(r.Id); Grant adds scrolls
                    // to inventories and looks up their prefab under that same name.
                    CustomItem ci = new CustomItem(MagiaOdynRules.ItemName(r.Id), BasePrefab, cfg);
                    // Zwój: zwykły item – Use ustawia status
                    ItemDrop.ItemData.SharedData sd = ci.ItemDrop.m_itemData.m_shared;
                    sd.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                    // Clearing the mead's consume effect and food values keeps the base potion
                    // from healing or feeding; Use supplies the scroll's effect instead.
                    sd.m_consumeStatusEffect = null;
                    sd.m_food = 0f;
                    sd.m_foodStamina = 0f;
                    sd.m_foodEitr = 0f;
                    sd.m_foodRegen = 0f;
                    sd.m_teleportable = true;
                    sd.m_value = 0;
                    // Model order: swap in the bundle model; otherwise MagiaScrollModel's version,
                    // counted in s_glbItems; otherwise the item keeps the mead's look.
                    if (model != null)
                        SwapModel(ci.ItemPrefab, model);
                    else if (MagiaScrollModel.ApplyToItem(ci.ItemPrefab))
                        s_glbItems++;
                    ItemManager.Instance.AddItem(ci);
                    // Rewards with zero seconds are instant, so they get no status effect and Use
                    // adds none for them.
                    if (r.Seconds > 0)
                        AddSe(r, icon);
                }
                catch (Exception e) { MagiaLog.Site("MagiaOdynScrolls.Item." + r.Key, e); }
            }
        }

        /// <summary>
        /// Number of scrolls that received MagiaScrollModel's model because no bundle model was
        /// found.
        /// </summary>
        internal static int s_glbItems;

        /// <summary>
        /// Creates the status effect shown while a timed scroll runs, with its length taken from
        /// r.Seconds. Id 4 adds sailing power. Id 5 sets fall damage modifier -1 and adds 150 carry
        /// weight. Id 6 adds cold resistance and a Resistant frost modifier. Start and stop
        /// messages are emptied, so the game shows no message of its own besides Use's notice.
        /// </summary>
        private static void AddSe(OdynReward r, Sprite icon)
        {
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = SeName(r.Id);
            se.m_name = r.Name;
            se.m_tooltip = r.Desc;
            se.m_icon = icon;
            se.m_ttl = r.Seconds;
            se.m_startMessage = "";
            se.m_stopMessage = "";
            if (r.Id == 4) se.m_attributes = StatusEffect.StatusAttribute.SailingPower;
            if (r.Id == 5) { se.m_fallDamageModifier = -1f; se.m_addMaxCarryWeight = 150f; }
            if (r.Id == 6)
            {
                se.m_attributes = StatusEffect.StatusAttribute.ColdResistance;
                se.m_mods = new List<HitData.DamageModPair> { new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant } };
            }
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
        }

        /// <summary>
        /// Lookup order: a per-reward file zwoj_&lt;key&gt;.png, then the shared zwoj.png, then a
        /// drawn icon, so a missing asset still yields a sprite.
        /// </summary>
        private static Sprite Icon(OdynReward r)
        {
            Sprite s;
            if (s_icons.TryGetValue(r.Id, out s)) return s;
            s = LoadPng(Path.Combine(PluginDir, Path.Combine(Folder, "zwoj_" + r.Key + ".png")))
                ?? LoadPng(Path.Combine(PluginDir, Path.Combine(Folder, "zwoj.png")))
                ?? DrawIcon(r);
            s_icons[r.Id] = s;
            return s;
        }

        private static Sprite LoadPng(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                // A 2×2 mipmapped placeholder; LoadImage replaces its size and contents with the
                // file's.
                Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                // ImageConversion.LoadImage: overload (Texture2D, byte[]) przez refleksję
                MethodInfo load = typeof(UnityEngine.ImageConversion).GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Texture2D), typeof(byte[]) }, null);
                if (load == null || !(bool)load.Invoke(null, new object[] { t, File.ReadAllBytes(path) })) return null;
                // Sprite covers the whole decoded texture with a centred pivot.
                return Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(.5f, .5f));
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdynScrolls.LoadPng", e); return null; }
        }

        // Ikona zwoju rysowana z pergaminu i znamienia – działa bez assetu
        internal static Sprite DrawIcon(OdynReward r)
        {
            // Draws a 64×64 scroll, where each later assignment overwrites earlier ones. The
            // parchment fills x 14–49, y 8–55; rods cover y 4–11 and 52–59 across x 10–53; a glyph
            // band covers y 26–37; columns 14 and 49 are painted over the glyph as edges. Hue is
            // id×0.083 mod 1, e.g. id 6 gives 0.498 and id 13 gives 1.079, which becomes 0.079.
            // Strong rewards get a gold border.
            Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            Color bg = new Color(0, 0, 0, 0);
            Color parch = new Color(.86f, .78f, .6f, 1);
            Color border = r.Strong ? new Color(.95f, .75f, .2f, 1) : new Color(.45f, .33f, .2f, 1);
            Color glyph = Color.HSVToRGB((r.Id * 0.083f) % 1f, 0.65f, 0.85f);
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    Color c = bg;
                    bool roll = x >= 14 && x <= 49 && y >= 8 && y <= 55;
                    bool staves = (y >= 4 && y <= 11 || y >= 52 && y <= 59) && x >= 10 && x <= 53;
                    if (roll) c = parch;
                    if (staves) c = border;
                    if (roll && y >= 26 && y <= 37) c = glyph;          // znamię
                    if (roll && (x == 14 || x == 49)) c = border;       // brzegi zwoju
                    t.SetPixel(x, y, c);
                }
            t.Apply();
            return Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f));
        }

        /// <summary>
        /// AssetBundle is resolved by type name and called through reflection. A missing file,
        /// type, method or prefab returns null, and OnVanilla then uses the fallback model.
        /// </summary>
        private static GameObject LoadModel()
        {
            try
            {
                string path = Path.Combine(PluginDir, Path.Combine(Folder, BundleFile));
                if (!File.Exists(path)) return null;
                Type ab = Type.GetType("UnityEngine.AssetBundle, UnityEngine.AssetBundleModule");
                object bundle = ab?.GetMethod("LoadFromFile", new[] { typeof(string) })?.Invoke(null, new object[] { path });
                MethodInfo load = ab?.GetMethod("LoadAsset", new[] { typeof(string), typeof(Type) });
                return bundle != null && load != null ? load.Invoke(bundle, new object[] { BundlePrefab, typeof(GameObject) }) as GameObject : null;
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdynScrolls.LoadModel", e); return null; }
        }

        private static void SwapModel(GameObject item, GameObject model)
        {
            // Disables every renderer of the base prefab, including inactive children, then
            // parents a copy of the model under the item root in local space, so only the new mesh
            // shows.
            foreach (Renderer r in item.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            UnityEngine.Object.Instantiate(model, item.transform, false).name = BundlePrefab;
        }

        // -------------------------------------------------------- nagroda

        internal static void Grant(Player p, int reward, int seq, int tier)
        {
            if (p == null) return;
            OdynReward r = MagiaOdynRules.Reward(reward);
            if (r == null) return;
            if (r.Item) { GrantGear(p, r, seq, tier); return; }
            Inventory inv = p.GetInventory();
            if (inv == null || inv.AddItem(MagiaOdynRules.ItemName(reward), 1, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false) == null)
            {
                GameObject pr = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(MagiaOdynRules.ItemName(reward)) : null;
                if (pr != null)
                    UnityEngine.Object.Instantiate(pr, p.transform.position + Vector3.up, Quaternion.identity);
            }
            MagiaOdyn.Notice("Sieć Odyna: otrzymujesz Zwój Odyna – " + r.Name + ".", 7f);
            MagiaOdynSite.Croak(p.transform.position);
        }

        // Dar: prefab -> klon, jakość = MaxQuality; przy braku prefabu kolejny niższy poziom.
        private static void GrantGear(Player p, OdynReward r, int seq, int tier)
        {
            GameObject pf = null;
            string used = null;
            foreach (string id in MagiaOdynRules.GearOrder(r.Id, tier, seq))
            {
                pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(id) : null;
                if (pf != null && pf.GetComponent<ItemDrop>() != null)
                {
                    used = id;
                    break;
                }
                MagiaLog.Once("MagiaOdynScrolls.Gear." + id, "brak prefabu daru " + id + " – próbuję niższy poziom", LogLevel.Warning);
                pf = null;
            }
            if (pf == null)
            {
                MagiaOdyn.Notice("Sieć Odyna: dar nie dotarł (brak przedmiotu w grze).", 6f);
                return;
            }
            // Works on a clone so the prefab's shared ItemData is not modified; m_dropPrefab lets
            // the item be dropped and saved as that prefab.
            ItemDrop.ItemData item = pf.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = pf;
            item.m_quality = Mathf.Max(1, item.m_shared.m_maxQuality);
            // nagroda 15: pakiet do 100 szt.; pozostałe 1 szt.
            item.m_stack = r.Id == 15 ? Mathf.Min(100, Mathf.Max(1, item.m_shared.m_maxStackSize)) : 1;
            item.m_durability = item.GetMaxDurability();
            item.m_crafterID = 0L;
            item.m_crafterName = "Odyn";
            item.m_equipped = false;
            Inventory inv = p.GetInventory();
            // When the inventory is full or missing, the item is dropped 1 m ahead of and 1 m
            // above the player, and the notice says so.
            bool added = inv != null && inv.AddItem(item);
            if (!added)
                ItemDrop.DropItem(item, item.m_stack, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
            // Without Localization the prefab id found above is shown instead of the localized
            // name.
            string loc = Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : used;
            MagiaOdyn.Notice("Sieć Odyna: " + r.Name + " – " + loc + (item.m_stack > 1 ? " ×" + item.m_stack : "") + (added ? "." : " (u twoich stóp)."), 8f);
            MagiaOdynSite.Croak(p.transform.position);
        }

        // -------------------------------------------------------- aktywacja

        internal static bool Use(Player p, int id)
        {
            OdynReward r = MagiaOdynRules.Reward(id);
            if (p == null || r == null) return false;
            switch (id)
            {
                case 2: Repair(p); break;
                case 3: Explore(p.transform.position, 300f); break;
                case 11: Growth(p.transform.position, 30f); break;
                case 7: if (!SpawnAlly(p, "Serpent", true, 4f, 8f, 30f)) { MagiaOdyn.Notice("Wąż potrzebuje głębokiej wody blisko ciebie.", 5f); return false; } break;
                case 8: if (!SpawnLeviathan(p)) { MagiaOdyn.Notice("Lewiatan potrzebuje głębokiej wody (10 m) w promieniu 60 m.", 5f); return false; } break;
                case 9:
                    int tier = MagiaOdyn.Tier;
                    string wolf = tier >= 4 ? "Lox" : tier >= 3 ? "Fenring" : "Troll";
                    if (!SpawnAlly(p, wolf, false, 0f, 3f, 6f)) return false;
                    break;
                case 10: MagiaOdyn.SendStorm(p.transform.position, r.Seconds); break;
            }
            // Any timed reward, including summons, also gets its status effect, registered in
            // AddSe under the hash from SeHash.
            if (r.Seconds > 0 && p.GetSEMan() != null)
                p.GetSEMan().AddStatusEffect(SeHash(id), true, 0, 0f, -1);
            // Reward 6 clears the weather effects already present; PreAddSe blocks new ones while
            // the effect lasts.
            if (id == 6 && p.GetSEMan() != null) // Oddech Ymira zrywa mokro/zimno
            {
                SEMan sem = p.GetSEMan();
                sem.RemoveStatusEffect(SEMan.s_statusEffectWet, true);
                sem.RemoveStatusEffect(SEMan.s_statusEffectCold, true);
                sem.RemoveStatusEffect(SEMan.s_statusEffectFreezing, true);
            }
            MagiaOdyn.Notice("Zwój Odyna: " + r.Name + (r.Seconds > 0 ? " (" + MagiaOdynRules.Clock(r.Seconds) + ")" : "") + ".", 5f);
            return true;
        }

        /// <summary>
        /// Sets every durability-using item to full, then charges any item with amulet capacity to
        /// that capacity. Amulet errors are caught per item, so one failure does not stop the loop.
        /// </summary>
        private static void Repair(Player p)
        {
            Inventory inv = p.GetInventory();
            if (inv == null) return;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item.m_shared.m_useDurability)
                    item.m_durability = item.GetMaxDurability();
                // amulety też ładowane do pełna
                try
                {
                    float cap = MagiaAmulet.CapacityOf(item);
                    if (cap > 0f) MagiaAmulet.SetCharge(item, cap);
                }
                catch (Exception e) { MagiaLog.Site("MagiaOdynScrolls.Charge", e); }
            }
        }

        // Minimap.Explore jest prywatne: wołamy przez refleksję
        private static readonly AccessTools.FieldRef<EnvMan, string> s_forceEnv = AccessTools.FieldRefAccess<EnvMan, string>("m_forceEnv");
        /// <summary>
        /// Minimap.Explore(Vector3, float), resolved on the first Explore call and reused; if it is
        /// not found, Explore does nothing.
        /// </summary>
        private static MethodInfo s_explore;

        internal static void Explore(Vector3 at, float radius)
        {
            if (Minimap.instance == null) return;
            if (s_explore == null)
                s_explore = AccessTools.Method(typeof(Minimap), "Explore", new[] { typeof(Vector3), typeof(float) });
            if (s_explore != null)
                s_explore.Invoke(Minimap.instance, new object[] { at, radius });
        }

        // Cofnięcie m_plantTime o growTimeMax+60 s = "już dojrzały".
        private static void Growth(Vector3 at, float radius)
        {
            // The set removes duplicate plants that have several colliders inside the sphere.
            // Plants go into it before the view check, so the count in the notice includes plants
            // skipped below.
            HashSet<Plant> done = new HashSet<Plant>();
            // All layers, triggers included, so plant trigger colliders are found too.
            foreach (Collider c in UnityEngine.Physics.OverlapSphere(at, radius, ~0, QueryTriggerInteraction.Collide))
            {
                Plant pl = c != null ? c.GetComponentInParent<Plant>() : null;
                if (pl == null || !done.Add(pl)) continue;
                ZNetView nv = pl.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                // Ownership is claimed before writing so this client's plant-time change is the
                // one kept.
                nv.ClaimOwnership();
                // Example: growTimeMax 4000 s puts the plant time 4060 s before now, past any
                // growth time the plant can draw.
                nv.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().AddSeconds(-(pl.m_growTimeMax + 60f)).Ticks);
            }
            MagiaOdyn.Notice("Dar Freyi: " + done.Count + " roślin dojrzewa.", 5f);
        }

        // punkt wody o głębokości >= depth w pierścieniu rMin..rMax
        private static bool WaterPoint(Vector3 c, float depth, float rMin, float rMax, out Vector3 at)
        {
            // Without ZoneSystem the water level defaults to 30 and the ground to that level, so
            // depth 0 is the only depth that can pass.
            float wl = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            for (int i = 0; i < 48; i++)
            {
                // Each sample turns a further 0.618 of a circle, spreading the 48 directions
                // around the player.
                float a = i * 0.618f * Mathf.PI * 2f;
                // Radius steps through 8 values by i % 8. With rMin 25 and rMax 60: i 0 gives 25,
                // i 3 gives 40, i 7 gives 60.
                float r = Mathf.Lerp(rMin, rMax, (i % 8) / 7f);
                Vector3 p = c + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                float g = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : wl;
                // The first sample with enough depth wins; the point is placed on the water
                // surface.
                if (wl - g >= depth) { at = new Vector3(p.x, wl, p.z); return true; }
            }
            at = c;
            return false;
        }

        /// <summary>
        /// Water spawns sit 1 m below the surface and are not told to follow. Land spawns appear
        /// rMin metres ahead, 0.5 m up, facing the player. Both are tamed and stamped for 600 s.
        /// </summary>
        private static bool SpawnAlly(Player p, string prefab, bool water, float depth, float rMin, float rMax)
        {
            GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (pf == null) return false;
            Vector3 at;
            if (water)
            {
                if (!WaterPoint(p.transform.position, depth, rMin, rMax, out at)) return false;
                at.y -= 1f; // pod powierzchnię
            }
            else
            {
                at = p.transform.position + p.transform.forward * rMin + Vector3.up * 0.5f;
            }
            GameObject go = UnityEngine.Object.Instantiate(pf, at, Quaternion.LookRotation(-p.transform.forward));
            Character ch = go.GetComponent<Character>();
            if (ch != null) ch.SetTamed(true);
            MonsterAI ai = go.GetComponent<MonsterAI>();
            if (ai != null && !water) ai.SetFollowTarget(p.gameObject);
            Stamp(go, 600);
            return true;
        }

        private static bool SpawnLeviathan(Player p)
        {
            GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Leviathan") : null;
            // Needs 10 m of depth within a 25–60 m ring. The leviathan gets a random yaw and is
            // not tamed.
            if (pf == null || !WaterPoint(p.transform.position, 10f, 25f, 60f, out Vector3 at)) return false;
            GameObject go = UnityEngine.Object.Instantiate(pf, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            Stamp(go, 600);
            return true;
        }

        // Znacznik końca w ZDO + komponent odliczający
        private static void Stamp(GameObject go, int seconds)
        {
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
                nv.GetZDO().Set(EndKey, (long)CircleLifetime.NowMs() + (long)seconds * 1000L);
            if (go.GetComponent<MagiaOdynTimed>() == null)
                go.AddComponent<MagiaOdynTimed>();
        }

        // Wymuszona burza w promieniu 500 m; cudzego wymuszonego env nie nadpisuje.
        internal static void Storm(Vector3 at, int seconds)
        {
            Player p = Player.m_localPlayer;
            if (p == null || EnvMan.instance == null)
                return;
            Vector3 d = p.transform.position - at;
            d.y = 0f;
            if (d.magnitude > 500f)
                return;
            string f = ForcedEnv();
            if (!string.IsNullOrEmpty(f) && f != StormEnv)
                return; // inny wymuszony env – nie nadpisujemy
            s_stormUntil = UnityEngine.Time.time + seconds;
            s_stormMine = true;
            // The EnvMan reference lets Tick tell whether the environment manager was replaced
            // before it clears the force.
            s_stormEnv = EnvMan.instance; // ref-check w Tick
            EnvMan.instance.SetForceEnvironment(StormEnv);
        }

        // -------------------------------------------------------- efekty na tyku

        internal static void Tick(Player p)
        {
            SEMan sem = p.GetSEMan();
            bool walk = sem != null && sem.HaveStatusEffect(SeHash(1));
            WaterWalk(p, walk);
            // While reward 12 is active, every 5 s this reveals 150 m around the player plus four
            // 80 m patches 250 m away along the world axes.
            if (sem != null && sem.HaveStatusEffect(SeHash(12)) && UnityEngine.Time.time >= s_explAt)
            {
                s_explAt = UnityEngine.Time.time + 5f;
                Vector3 c = p.transform.position;
                Explore(c, 150f);
                Explore(c + Vector3.forward * 250f, 80f);
                Explore(c + Vector3.back * 250f, 80f);
                Explore(c + Vector3.left * 250f, 80f);
                Explore(c + Vector3.right * 250f, 80f);
            }
            // Po czasie burzy czyścimy env, ale tylko gdy to my go wymusiliśmy.
            if (s_stormMine && UnityEngine.Time.time > s_stormUntil)
            {
                s_stormMine = false;
                // Clears the environment only if the same EnvMan still exists and ThunderStorm is
                // still the forced one, so a force set meanwhile by others is kept.
                if (EnvMan.instance != null && EnvMan.instance == s_stormEnv && ForcedEnv() == StormEnv)
                    EnvMan.instance.SetForceEnvironment("");
                s_stormEnv = null;
            }
        }
        /// <summary>
        /// Game time at which reward 12 may next reveal the map.
        /// </summary>
        private static float s_explAt;
        /// <summary>
        /// Game time after which Tick ends the storm that Storm started.
        /// </summary>
        private static float s_stormUntil;
        private static bool s_stormMine;          // Storm wymuszony przez nas – tylko wtedy czyścimy env
        private static EnvMan s_stormEnv;         // ownership SetForceEnvironment
        internal const string StormEnv = "ThunderStorm";

        // odczyt prywatnego EnvMan.m_forceEnv
        private static string ForcedEnv()
        {
            try { return EnvMan.instance != null ? s_forceEnv.Invoke(EnvMan.instance) ?? "" : ""; }
            catch (Exception e) { MagiaLog.Site("MagiaOdynScrolls.ForcedEnv", e); return ""; }
        }

        /// <summary>
        /// Single shared platform, created on first use and reused, shown or hidden instead of
        /// destroyed.
        /// </summary>
        private static GameObject s_platform;

        // Chodzenie po wodzie: niewidzialna platforma pod stopami nad wodą
        // (Floating.GetLiquidLevel).
        private static void WaterWalk(Player p, bool on)
        {
            if (!on || p.IsCrouching() || p.IsDead())
            {
                if (s_platform != null && s_platform.activeSelf) s_platform.SetActive(false);
                return;
            }
            Vector3 at = p.transform.position;
            float lv = Mathf.Max(
                Floating.GetLiquidLevel(at + Vector3.down * 0.5f, 1f, LiquidType.All),
                Floating.GetLiquidLevel(new Vector3(at.x, (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f) - 0.3f, at.z), 1f, LiquidType.All));
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : -10000f;
            if (!(lv > -1000f) || !(ground < lv - 0.3f && at.y > lv - 1.2f))
            {
                if (s_platform != null && s_platform.activeSelf) s_platform.SetActive(false);
                return;
            }
            if (s_platform == null)
            {
                s_platform = new GameObject("MR_OdynWoda");
                // Placed on the "piece" layer when that layer exists, so the player stands on it.
                int lp = LayerMask.NameToLayer("piece");
                if (lp >= 0) s_platform.layer = lp;
                BoxCollider bc = s_platform.AddComponent<BoxCollider>();
                bc.size = new Vector3(3f, 0.4f, 3f);
            }
            if (!s_platform.activeSelf) s_platform.SetActive(true);
            // The box is 0.4 m tall and centred 0.2 m below the level, so its top sits exactly at
            // the liquid surface.
            s_platform.transform.SetPositionAndRotation(new Vector3(at.x, lv - 0.2f, at.z), Quaternion.identity);
        }

        /// <summary>
        /// Caches stable hashes of SeName for ids 0–31; other ids are hashed on every call. Zero
        /// marks an empty slot, so a name hashing to zero would simply be recomputed each time.
        /// </summary>
        internal static int SeHash(int id)
        {
            if (id < 0 || id >= s_seHash.Length)
                return StringExtensionMethods.GetStableHashCode(SeName(id));
            int h = s_seHash[id];
            if (h == 0)
            {
                h = StringExtensionMethods.GetStableHashCode(SeName(id));
                s_seHash[id] = h;
            }
            return h;
        }
        private static readonly int[] s_seHash = new int[32];
    }
}
