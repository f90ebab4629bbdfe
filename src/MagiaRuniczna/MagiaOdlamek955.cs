/*
 * Adds a stackable item, cloned from the game's "Crystal" prefab, that defeated enemies drop in
 * amounts set by admin-synced config entries. Bind creates those entries, and Register adds Polish
 * and English names and waits for vanilla prefabs. Build then creates the item, reshapes its model
 * from the mod's Esencja prefab and sets an icon. Apply patches CharacterDrop: a GenerateDropList
 * postfix adds one shard entry with a rolled count, and a DropItems prefix replaces that entry
 * with physical stacks of at most Stack each. ShardPrefab links the two halves, and both patches
 * do nothing until Build has set it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>0.40.955 — Odłamek Esencji (V1). Drop z pokonanych wrogów ze
    /// skalowaniem (próg zdrowia, biom, gwiazdki); item = klon vanilla Crystal;
    /// domyślnie 100 odłamków = 1 Esencja w Przetworniku. Patch Harmony na
    /// CharacterDrop.GenerateDropList i CharacterDrop.DropItems.</summary>
    internal static class MagiaOdlamek955
    {
        /// <summary>
        /// Config entries stay null until Bind succeeds, and the readers below then fall back to
        /// built-in defaults.
        /// </summary>
        private static ConfigEntry<bool> s_on;
        private static ConfigEntry<string> s_weak, s_mid, s_strong, s_boss, s_biomes;
        private static ConfigEntry<float> s_star;
        private static ConfigEntry<int> s_stack, s_merge;
        /// <summary>
        /// Seeded from a fresh GUID's hash; DropPostfix draws two uniform doubles from it per kill
        /// for Roll.
        /// </summary>
        private static readonly System.Random s_rng =
            new System.Random(Guid.NewGuid().GetHashCode());
        /// <summary>
        /// ItemDrop of the built item; ApplyShared writes the current stack size into its shared
        /// data.
        /// </summary>
        private static ItemDrop s_drop;
        internal static bool Registered;
        internal static Sprite ShardIcon;
        internal static Sprite EssenceIcon;
        internal static GameObject ShardPrefab;
        /// <summary>
        /// Raw biome config text last parsed into s_biomeMap; DropPostfix reparses only when the
        /// text differs from this.
        /// </summary>
        private static string s_biomeSrc;
        private static Dictionary<string, float> s_biomeMap;

        /// <summary>
        /// Treated as enabled before Bind has created the entry.
        /// </summary>
        internal static bool On { get { return s_on == null || s_on.Value; } }
        internal static int Stack
        {
            get
            {
                // Clamped again so a value that bypasses the acceptable range still stays in
                // 100–1000; 200 is used before Bind.
                return Mathf.Clamp(s_stack != null ? s_stack.Value : 200, 100, 1000);
            }
        }
        internal static int MergePer
        {
            get
            {
                // Same pattern as Stack: default 100, kept within 1–1000.
                return Mathf.Clamp(s_merge != null ? s_merge.Value : 100, 1, 1000);
            }
        }

        /// <summary>
        /// Binds every drop setting in one section, each with the IsAdminOnly attribute; a failure
        /// is caught, so some entries may remain null and their readers use defaults.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            if (cfg == null) return;
            try
            {
                const string sec = "0 - Esencja (synchronizowane)";
                // Admin only (ConfigurationManagerAttributes.IsAdminOnly); V1, numer w kluczu.
                ConfigurationManagerAttributes A() => new ConfigurationManagerAttributes
                {
                    IsAdminOnly = true
                };
                s_on = cfg.Bind(sec, "OdlamkiZWrogowV1", true, new ConfigDescription(
                    "Odłamki Esencji wypadają z pokonanych wrogów (nie z graczy, " +
                    "oswojonych zwierząt ani przywołańców). Synchronizowane z " +
                    "serwera (admin). V1.", null, A()));
                // Each tier's string goes to ParseSpec in DropPostfix together with a hard-coded
                // default that matches this default text.
                s_weak = cfg.Bind(sec, "OdlamkiSlabyV1", "0.25:1-2", new ConfigDescription(
                    "Słabi wrogowie (zdrowie bazowe < 100): szansa:min-max odłamków. " +
                    "Synchronizowane z serwera (admin). V1.", null, A()));
                s_mid = cfg.Bind(sec, "OdlamkiSredniV1", "0.60:1-3", new ConfigDescription(
                    "Średni wrogowie (zdrowie bazowe 100–499): szansa:min-max. " +
                    "Synchronizowane z serwera (admin). V1.", null, A()));
                s_strong = cfg.Bind(sec, "OdlamkiMocnyV1", "1:3-8", new ConfigDescription(
                    "Silni i elitarni (zdrowie bazowe od 500): szansa:min-max. " +
                    "Synchronizowane z serwera (admin). V1.", null, A()));
                s_boss = cfg.Bind(sec, "OdlamkiBossV1", "1:30-60", new ConfigDescription(
                    "Bossowie: szansa:min-max. Synchronizowane z serwera (admin). V1.",
                    null, A()));
                // DropPostfix looks up multipliers with the Heightmap.Biome enum name, e.g.
                // "BlackForest", via BiomeMul.
                s_biomes = cfg.Bind(sec, "OdlamkiBiomyV1",
                    "Meadows:1,BlackForest:1.25,Swamp:1.5,Mountain:1.75,Plains:2," +
                    "Mistlands:2.5,AshLands:3,DeepNorth:3,Ocean:1.25",
                    new ConfigDescription(
                    "Mnożnik odłamków wg biomu (Biom:mnożnik, po przecinku). " +
                    "Synchronizowane z serwera (admin). V1.", null, A()));
                s_star = cfg.Bind(sec, "OdlamkiGwiazdkaV1", 0.5f, new ConfigDescription(
                    "Dodatkowo za każdą gwiazdkę wroga (+50% = 0,5). " +
                    "Synchronizowane z serwera (admin). V1.",
                    new AcceptableValueRange<float>(0f, 5f), A()));
                s_stack = cfg.Bind(sec, "OdlamekStosV1", 200, new ConfigDescription(
                    "Ile Odłamków Esencji mieści jedna komórka (100–1000). " +
                    "Synchronizowane z serwera (admin). V1.",
                    new AcceptableValueRange<int>(100, 1000), A()));
                s_merge = cfg.Bind(sec, "ScalanieOdlamkowV1", 100, new ConfigDescription(
                    "Ile odłamków daje 1 Esencję w Przetworniku (odłamek = " +
                    "punkty na Esencję / ta wartość; domyślnie 1 pkt). " +
                    "Synchronizowane z serwera (admin). V1.",
                    new AcceptableValueRange<int>(1, 1000), A()));
                // Only the stack size is pushed into the existing item at once; the other entries
                // are read again at each kill, so changes apply from the next drop.
                s_stack.SettingChanged += (o, a) => ApplyShared();
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdlamek955.Bind", e); }
        }

        /// <summary>
        /// Registers translations immediately, but defers building the item until vanilla prefabs
        /// exist, because the clone needs "Crystal".
        /// </summary>
        internal static void Register()
        {
            try
            {
                var loc = LocalizationManager.Instance.GetLocalization();
                // Substring(1) drops the leading '$', because translation keys are registered
                // without it while the item's m_name keeps it.
                string key = "$item_mr_odlamek955".Substring(1);
                string pl = "Polish";
                loc.AddTranslation(ref pl, new Dictionary<string, string>
                {
                    { key, "Odłamek Esencji" },
                    { key + "_desc",
                      "Okruch skrystalizowanej Esencji z pokonanego wroga. W " +
                      "Przetworniku każdy odłamek daje 1 pkt – sto odłamków to jedna Esencja." }
                });
                string en = "English";
                loc.AddTranslation(ref en, new Dictionary<string, string>
                {
                    { key, "Essence Shard" },
                    { key + "_desc",
                      "A crumb of crystallised Essence from a defeated foe. In the Converter each " +
                      "shard gives 1 pt – a hundred shards make one Essence." }
                });
                PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdlamek955.Register", e); }
        }

        private static void OnVanilla()
        {
            // Unsubscribed before building, so this subscription triggers Build only once.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            try { Build(); } catch (Exception e) { MagiaLog.Site("MagiaOdlamek955.Build", e); }
        }

        private static bool NoGfx()
        {
            // A Null graphics device means no rendering is possible, so model and icon work is
            // skipped; a thrown check is also treated as no graphics.
            try { return SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null; }
            catch (Exception e) { MagiaLog.Site("MagiaOdlamek955#L72", e); return true; }
        }

        private static void ApplyShared()
        {
            try
            {
                // Before Build, s_drop is null and nothing changes here; Build then reads Stack
                // itself.
                if (s_drop != null) s_drop.m_itemData.m_shared.m_maxStackSize = Stack;
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdlamek955.Shared", e); }
        }

        /// <summary>
        /// Creates the item from the "Crystal" clone, overwrites its shared data, replaces visuals
        /// and icon only when graphics exist, and registers it with ItemManager.
        /// </summary>
        private static void Build()
        {
            var cfg = new ItemConfig
            {
                Name = "$item_mr_odlamek955",
                Description = "$item_mr_odlamek955_desc",
                Weight = 0.02f,
                StackSize = Stack
            };
            var item = new CustomItem("MagiaRuniczna_OdlamekEsencji", "Crystal", cfg);
            // On failure ShardPrefab stays null, and both drop patches then return without
            // changes.
            if (item.ItemPrefab == null || item.ItemDrop == null)
            {
                MagiaRunicznaPlugin.Log?.LogError("Odłamek Esencji: brak bazy Crystal");
                return;
            }
            s_drop = item.ItemDrop;
            ShardPrefab = item.ItemPrefab;
            var shared = s_drop.m_itemData.m_shared;
            shared.m_name = "$item_mr_odlamek955";
            shared.m_description = "$item_mr_odlamek955_desc";
            shared.m_maxQuality = 1;
            shared.m_useDurability = false;
            shared.m_teleportable = true;
            shared.m_maxStackSize = Stack;
            shared.m_weight = 0.02f;
            shared.m_value = 0;
            if (!NoGfx())
            {
                ShardModel(item.ItemPrefab);
                try { ShardIcon = MagiaRuneStation.LoadSprite("MagiaRuniczna.Odlamek.icon.png"); }
                catch (Exception e) { MagiaLog.Site("MagiaOdlamek955.IconRes", e); }
                // An empty embedded resource falls back to rendering the already reshaped prefab.
                if (ShardIcon == null || ShardIcon.texture == null)
                    ShardIcon = Icon(item.ItemPrefab, "Odlamek");
                // tylko własna ikona (vanilla zostaje z gry)
                if (ShardIcon != null) shared.m_icons = new[] { ShardIcon };
            }
            // Registered with or without graphics, so the item also exists where no model or icon
            // was made.
            ItemManager.Instance.AddItem(item);
            Registered = true;
            MagiaRunicznaPlugin.Log?.LogInfo("0.40.955: Odłamek Esencji dodany (stos " +
                Stack + ", ikona " + (ShardIcon != null ? "własna" : "z gry") + ")");
        }

        // Odłamek = model Esencji ze zwężoną siatką (kopia siatki, prefab Esencji
        // niezmieniony) i materiałem Esencji; collider wg rozmiaru siatki.
        private static void ShardModel(GameObject go)
        {
            // Requires the mod's Esencja prefab to be registered already; if it is missing or its
            // mesh is not CPU-readable, the cloned Crystal visuals stay.
            GameObject esencja = PrefabManager.Instance
                .GetPrefab("MagiaRuniczna_Esencja");
            MeshFilter esencjaMesh = esencja != null
                ? esencja.GetComponentInChildren<MeshFilter>(true) : null;
            Mesh src = esencjaMesh != null ? esencjaMesh.sharedMesh : null;
            MeshRenderer esencjaRend = esencjaMesh != null
                ? esencjaMesh.GetComponent<MeshRenderer>() : null;
            Material mat = esencjaRend != null ? esencjaRend.sharedMaterial : null;
            if (src == null || mat == null || !src.isReadable)
            {
                MagiaRunicznaPlugin.Log?.LogWarning(
                    "0.40.955: brak siatki/materiału Esencji – odłamek z modelem z gry");
                return;
            }
            // The mesh is copied so that editing its vertices leaves the Esencja prefab's shared
            // mesh intact.
            Mesh m = UnityEngine.Object.Instantiate(src);
            m.name = "MR955_OdlamekEsencji";
            Vector3[] v = m.vertices;
            Bounds bb = src.bounds;
            float sx = Mathf.Max(0.001f, bb.size.x);
            for (int i = 0; i < v.Length; i++)
            {
                // t is the vertex's position along X, from 0 at bounds min to 1 at max; e.g. min
                // −0.5 and size 1 give t = 0.5 at x = 0. The 0.001 floor avoids dividing by zero
                // on a mesh that is flat in X.
                float t = Mathf.Clamp01((v[i].x - bb.min.x) / sx);
                // Coordinates are passed relative to the bounds centre, and the reshaped vertex is
                // then scaled threefold.
                MagiaOdlamek955Rules.ShardVertex(
                    v[i].x - bb.center.x, v[i].y - bb.center.y, v[i].z - bb.center.z,
                    t, out float nx, out float ny, out float nz);
                v[i] = new Vector3(nx, ny, nz) * 3f;
            }
            m.vertices = v;
            m.RecalculateNormals();
            m.RecalculateBounds();
            // podmień wizualizację
            for (int i = go.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
            foreach (Collider c in go.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(c);
            var vis = new GameObject("OdlamekModel");
            vis.layer = go.layer;
            vis.transform.SetParent(go.transform, false);
            Transform vt = vis.transform;
            // Shifting the child by minus the mesh centre puts the model at the parent origin,
            // matching the box centre of zero.
            vt.localPosition = -m.bounds.center;
            vis.AddComponent<MeshFilter>().sharedMesh = m;
            vis.AddComponent<MeshRenderer>().sharedMaterial = mat;
            // BoxCollider wg siatki + Rigidbody CCD spekulatywne + interpolacja
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = new Vector3(
                MagiaOdlamek955Rules.ColliderSize(m.bounds.size.x),
                MagiaOdlamek955Rules.ColliderSize(m.bounds.size.y),
                MagiaOdlamek955Rules.ColliderSize(m.bounds.size.z));
            box.center = Vector3.zero;
            var rb = go.GetComponent<Rigidbody>();
            if (rb != null)
            {
                // Speculative continuous detection and interpolation help the small, tossed item
                // stay out of colliders and move smoothly.
                rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                rb.interpolation = RigidbodyInterpolation.Interpolate;
            }
            MagiaRunicznaPlugin.Log?.LogInfo(
                "0.40.955: OdlamekModel – siatka Esencji zwężona do odłamka " +
                m.bounds.size.x.ToString("0.000") + "×" + m.bounds.size.y.ToString("0.000") +
                "×" + m.bounds.size.z.ToString("0.000") + " m, materiał Esencji");
        }

        /// <summary>
        /// Renders the prefab to a 128×128 sprite at a fixed angle with Jotunn's RenderManager; it
        /// returns null if rendering throws.
        /// </summary>
        private static Sprite Icon(GameObject go, string who)
        {
            try
            {
                var req = new Jotunn.Managers.RenderManager.RenderRequest(go)
                {
                    Rotation = Quaternion.Euler(18f, -30f, 0f),
                    Width = 128, Height = 128,
                    FieldOfView = 0.5f,
                    DistanceMultiplier = 1f
                };
                Sprite s = Jotunn.Managers.RenderManager.Instance.Render(req);
                if (s != null) s.name = "MR955_Ikona_" + who;
                return s;
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdlamek955.Icon " + who, e); return null; }
        }

        /// <summary>
        /// Matches on the shared name token only, so any item data with that m_name counts as a
        /// shard.
        /// </summary>
        internal static bool IsShard(ItemDrop.ItemData it)
        {
            return it != null && it.m_shared != null && it.m_shared.m_name == "$item_mr_odlamek955";
        }

        internal static void Apply(Harmony h)
        {
            // Without GenerateDropList nothing is patched; the DropItems split is optional, and
            // without it the game's DropItems handles the multi-count shard entry itself.
            MethodInfo gdl = AccessTools.Method(typeof(CharacterDrop), "GenerateDropList");
            if (gdl == null)
            {
                MagiaRunicznaPlugin.Log?.LogWarning("0.40.955: brak CharacterDrop.GenerateDropList – odłamki z wrogów wyłączone");
                return;
            }
            h.Patch(gdl, postfix: new HarmonyMethod(typeof(MagiaOdlamek955), nameof(DropPostfix)));
            MethodInfo dmg = AccessTools.Method(typeof(CharacterDrop), "DropItems");
            if (dmg != null)
                h.Patch(dmg, prefix: new HarmonyMethod(typeof(MagiaOdlamek955), nameof(DropItemsPrefix)));
            else MagiaRunicznaPlugin.Log?.LogWarning("0.40.959: brak CharacterDrop.DropItems – odłamki nadal jako osobne fizyczne przedmioty");
        }

        // 0.40.959: wielosztukowy wpis odłamków zamiast wielu osobnych przedmiotów
        // wyrzucamy tuż przed instancjacją jako stosy (po najwyżej Stack sztuk).
        private static void DropItemsPrefix(List<KeyValuePair<GameObject, int>> drops,
            Vector3 centerPos, float dropArea, bool cheated)
        {
            try
            {
                if (drops == null || ShardPrefab == null) return;
                // Keeps each chunk positive so the while loop below always ends.
                int n = Stack; if (n < 1) n = 1;
                // Iterates backwards so RemoveAt does not shift entries not yet visited.
                for (int i = drops.Count - 1; i >= 0; i--)
                {
                    var kv = drops[i];
                    // Other prefabs and single-shard entries are left for the game to drop.
                    if (kv.Key != ShardPrefab || kv.Value <= 1) continue;
                    // Example: 450 shards with Stack 200 spawn three objects holding 200, 200 and
                    // 50.
                    int rem = kv.Value;
                    drops.RemoveAt(i);
                    while (rem > 0)
                    {
                        int chunk = rem > n ? n : rem;
                        rem -= chunk;
                        Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f);
                        Vector3 pos = centerPos + UnityEngine.Random.insideUnitSphere * dropArea;
                        GameObject d = UnityEngine.Object.Instantiate(kv.Key, pos, rot);
                        // rem is already reduced, so a failed instantiate skips that chunk instead
                        // of retrying forever.
                        if (d == null) continue;
                        ItemDrop comp = d.GetComponent<ItemDrop>();
                        // 0.42.184: m_stack ustawiamy jawnie + SetStack + ZDO, by
                        // wyrzucony przedmiot miał właściwą liczbę odłamków.
                        if (comp != null && comp.m_itemData != null)
                        {
                            // The count is set on the data, through SetStack, and saved to the
                            // object's ZDO, so the networked copy carries the same count.
                            comp.m_itemData.m_stack = chunk;
                            comp.m_itemData.m_worldLevel = (byte)Game.m_worldLevel;
                            comp.m_itemData.m_cheated = cheated;
                            try { comp.SetStack(chunk); }
                            catch (Exception e) { MagiaLog.Site("MagiaOdlamek955.SetStack", e); }
                            try
                            {
                                ZNetView nv = d.GetComponent<ZNetView>();
                                ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                                if (z != null) ItemDrop.SaveToZDO(comp.m_itemData, z, -1);
                            }
                            catch (Exception e) { MagiaLog.Site("MagiaOdlamek955.StackZdo", e); }
                        }
                        Rigidbody rb = d.GetComponent<Rigidbody>();
                        if (rb != null)
                        {
                            Vector3 dir = UnityEngine.Random.insideUnitSphere;
                            // The downward component is mirrored so every toss goes up or
                            // sideways.
                            if (dir.y < 0f) dir.y = -dir.y;
                            // VelocityChange adds up to 5 m/s regardless of the body's mass.
                            rb.AddForce(dir * 5f, ForceMode.VelocityChange);
                        }
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdlamek955.DropItems", e); }
        }

        /// <summary>
        /// Adds at most one shard entry to the drop list of an eligible dying character, sized by
        /// health tier, biome and stars.
        /// </summary>
        private static void DropPostfix(CharacterDrop __instance,
            List<KeyValuePair<GameObject, int>> __result)
        {
            try
            {
                if (__result == null || __instance == null || ShardPrefab == null) return;
                Character ch = __instance.GetComponent<Character>();
                if (ch == null) return;
                // A character whose ZDO has either marker key set is passed to Eligible as such,
                // together with the player, tamed and player-faction checks.
                bool labolatorium = false;
                var cnz = ch.GetComponent<ZNetView>();
                ZDO czdo = cnz != null && cnz.IsValid() ? cnz.GetZDO() : null;
                if (czdo != null)
                    labolatorium = czdo.GetZDOID("mr_slup_src") != ZDOID.None
                        || czdo.GetLong("mr_ws_exp934", 0L) > 0L;
                if (!MagiaOdlamek955Rules.Eligible(On, ch.IsPlayer(), ch.IsTamed(),
                        ch.GetFaction() == Character.Faction.Players, labolatorium)) return;
                bool boss = ch.IsBoss();
                var tier = MagiaOdlamek955Rules.TierOf(ch.m_health, boss);
                // The tier chooses both the configured spec and the built-in default that
                // ParseSpec uses alongside it.
                string spec = tier == MagiaOdlamek955Rules.Tier.Boss ? s_boss?.Value
                    : tier == MagiaOdlamek955Rules.Tier.Mocny ? s_strong?.Value
                    : tier == MagiaOdlamek955Rules.Tier.Sredni ? s_mid?.Value : s_weak?.Value;
                string def = tier == MagiaOdlamek955Rules.Tier.Boss ? "1:30-60"
                    : tier == MagiaOdlamek955Rules.Tier.Mocny ? "1:3-8"
                    : tier == MagiaOdlamek955Rules.Tier.Sredni ? "0.60:1-3" : "0.25:1-2";
                string biomesRaw = s_biomes != null ? s_biomes.Value :
                    "Meadows:1,BlackForest:1.25,Swamp:1.5,Mountain:1.75,Plains:2,Mistlands:2.5,AshLands:3,DeepNorth:3,Ocean:1.25";
                if (s_biomeMap == null || s_biomeSrc != biomesRaw)
                {
                    s_biomeMap = MagiaOdlamek955Rules.ParseBiomes(biomesRaw);
                    s_biomeSrc = biomesRaw;
                }
                // The biome is taken at the character's position at drop time.
                string biome = Heightmap.FindBiome(ch.transform.position).ToString();
                // Stars are level minus one, so a level 3 creature passes 2 together with the
                // per-star bonus.
                int n = MagiaOdlamek955Rules.Roll(
                    MagiaOdlamek955Rules.ParseSpec(spec, def),
                    MagiaOdlamek955Rules.BiomeMul(s_biomeMap, biome),
                    ch.GetLevel() - 1, s_star != null ? s_star.Value : 0.5f,
                    s_rng.NextDouble(), s_rng.NextDouble());
                if (n <= 0) return;
                // One entry holds the whole count; DropItemsPrefix later splits it into stacks.
                __result.Add(new KeyValuePair<GameObject, int>(ShardPrefab, n));
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdlamek955.Drop", e); }
        }
    }
}
