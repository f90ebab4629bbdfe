using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Esencja (MagiaRuniczna_Esencja) — waluta moda: Przetwornik ją wytwarza, Krąg
    /// runiczny, zaklinanie, Pas, Bifrost i gwiezdny rytuał ją zużywają. Klon przedmiotu z gry
    /// z własnym modelem kryształu (sześciokątna bipiramida), stos i waga z ustawień serwera.</summary>
    internal static class MagiaEssence
    {
        internal const string PrefabName = "MagiaRuniczna_Esencja";
        internal const string Token = "$item_magiaruniczna_esencja";
        private const string Sec = "0 - Esencja (synchronizowane)";
        /// <summary>Bazy klonu w kolejności; pierwsza, która istnieje, daje ItemDrop, fizykę i
        /// materiał.</summary>
        private static readonly string[] s_bases = { "Crystal", "SurtlingCore", "Amber" };

        internal static ConfigEntry<bool> MainCfg;
        internal static ConfigEntry<int> StackCfg;
        internal static ConfigEntry<float> WeightCfg;
        internal static bool Registered;
        internal static int ModelTriangles;
        internal static GameObject Prefab;
        private static ItemDrop s_drop;

        /// <summary>
        /// With no config bound the essence economy stays on.
        /// </summary>
        internal static bool Enabled { get { return MainCfg == null || MainCfg.Value; } }
        /// <summary>
        /// Kept in 1–1000 even when a synced value falls outside; 50 is used before Bind.
        /// </summary>
        internal static int Stack { get { return Mathf.Clamp(StackCfg != null ? StackCfg.Value : 50, 1, 1000); } }
        internal static float Weight { get { return Mathf.Clamp(WeightCfg != null ? WeightCfg.Value : 0.2f, 0f, 10f); } }

        internal static void Bind(ConfigFile cfg)
        {
            if (cfg == null) return;
            try
            {
                ConfigurationManagerAttributes A() => new ConfigurationManagerAttributes { IsAdminOnly = true };
                MainCfg = cfg.Bind(Sec, "EsencjaWlaczonaV1", true, new ConfigDescription(
                    "Esencja i Przetwornik esencji w grze (przepisy, przetwarzanie). Fałsz: Przetwornik " +
                    "nie przyjmuje przedmiotów. Synchronizowane z serwera (admin). V1.", null, A()));
                StackCfg = cfg.Bind(Sec, "EsencjaStosV1", 50, new ConfigDescription(
                    "Ile Esencji mieści jedna komórka ekwipunku (1–1000). Synchronizowane z serwera (admin). V1.",
                    new AcceptableValueRange<int>(1, 1000), A()));
                WeightCfg = cfg.Bind(Sec, "EsencjaWagaV1", 0.2f, new ConfigDescription(
                    "Waga jednej Esencji. Synchronizowane z serwera (admin). V1.",
                    new AcceptableValueRange<float>(0f, 10f), A()));
                // Stack and weight pushed from the server are applied to the prefab that already
                // exists, so items spawned afterwards carry the synced values.
                StackCfg.SettingChanged += (o, a) => ApplyShared();
                WeightCfg.SettingChanged += (o, a) => ApplyShared();
            }
            catch (Exception e) { MagiaLog.Site("MagiaEssence.Bind", e); }
        }

        /// <summary>
        /// Called from AwakeCore before Bind, so only the texts and the handler go in here; the
        /// item is built on OnVanillaPrefabsAvailable, after the settings are read.
        /// </summary>
        internal static void Register()
        {
            try
            {
                var loc = LocalizationManager.Instance.GetLocalization();
                string key = Token.Substring(1);
                var pl = new Dictionary<string, string>
                {
                    { key, "Esencja" },
                    { key + "_desc", "Skrystalizowana moc run. Powstaje w Przetworniku esencji; zużywa ją Krąg runiczny, " +
                      "zaklinanie, Pas runiczny, Bifrost i Gwiezdny rytuał." }
                };
                var en = new Dictionary<string, string>
                {
                    { key, "Essence" },
                    { key + "_desc", "Crystallised rune power. Made in the Essence Converter; used by the Rune Circle, " +
                      "enchanting, the Runic Belt, Bifrost and the Star ritual." }
                };
                loc.AddTranslation("Polish", pl);
                loc.AddTranslation("English", MagiaLoc951.EnglishTable(pl, en));
                // Removed before adding, so a second Register never builds the item twice.
                PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
                PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
            }
            catch (Exception e) { MagiaLog.Site("MagiaEssence.Register", e); }
        }

        private static void OnVanilla()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            try { Build(); } catch (Exception e) { MagiaLog.Site("MagiaEssence.Build", e); }
        }

        private static bool NoGfx()
        {
            try { return SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null; }
            catch (Exception e) { MagiaLog.Site("MagiaEssence.NoGfx", e); return true; }
        }

        private static void ApplyShared()
        {
            try
            {
                if (s_drop == null) return;
                s_drop.m_itemData.m_shared.m_maxStackSize = Stack;
                s_drop.m_itemData.m_shared.m_weight = Weight;
            }
            catch (Exception e) { MagiaLog.Site("MagiaEssence.Shared", e); }
        }

        private static void Build()
        {
            if (Registered || PrefabManager.Instance.GetPrefab(PrefabName) != null) return;
            string baseName = null;
            foreach (string b in s_bases)
                if (PrefabManager.Instance.GetPrefab(b) != null) { baseName = b; break; }
            if (baseName == null)
            {
                MagiaRunicznaPlugin.Log?.LogError("Esencja: brak przedmiotu bazowego (" + string.Join(", ", s_bases) + ")");
                return;
            }
            var cfg = new ItemConfig
            {
                Name = Token,
                Description = Token + "_desc",
                Weight = Weight,
                StackSize = Stack
            };
            var item = new CustomItem(PrefabName, baseName, cfg);
            if (item.ItemPrefab == null || item.ItemDrop == null)
            {
                MagiaRunicznaPlugin.Log?.LogError("Esencja: klon " + baseName + " bez ItemDrop");
                return;
            }
            s_drop = item.ItemDrop;
            Prefab = item.ItemPrefab;
            var shared = s_drop.m_itemData.m_shared;
            shared.m_name = Token;
            shared.m_description = Token + "_desc";
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_maxQuality = 1;
            shared.m_useDurability = false;
            shared.m_teleportable = true;
            shared.m_value = 0;
            shared.m_maxStackSize = Stack;
            shared.m_weight = Weight;
            // The model is data, not rendering, so it is built on a server too: the shard copies
            // this mesh and the collider follows its size.
            Model(item.ItemPrefab);
            if (!NoGfx())
            {
                Sprite icon = null;
                try { icon = MagiaRuneStation.LoadSprite("MagiaRuniczna.Esencja.icon.png"); }
                catch (Exception e) { MagiaLog.Site("MagiaEssence.IconRes", e); }
                if (icon == null) icon = RenderIcon(item.ItemPrefab);
                if (icon != null) { shared.m_icons = new[] { icon }; MagiaOdlamek955.EssenceIcon = icon; }
            }
            ItemManager.Instance.AddItem(item);
            Registered = true;
            MagiaRunicznaPlugin.Log?.LogInfo("Esencja: dodana (baza " + baseName + ", stos " + Stack + ", waga " +
                Weight.ToString("0.##") + ", siatka " + ModelTriangles + " trójkątów)");
        }

        /// <summary>
        /// Replaces the cloned visual with a violet crystal: a six-sided bipyramid, flat shaded,
        /// about 0.12 m wide and 0.3 m tall, with a box collider fitted to it.
        /// </summary>
        private static void Model(GameObject go)
        {
            Material mat = null;
            MeshRenderer srcRend = go.GetComponentInChildren<MeshRenderer>(true);
            if (srcRend != null && srcRend.sharedMaterial != null)
            {
                mat = new Material(srcRend.sharedMaterial) { name = "MR_Esencja" };
                if (mat.HasProperty("_Color")) mat.color = new Color(0.55f, 0.32f, 0.95f);
                if (mat.HasProperty("_EmissionColor")) { mat.EnableKeyword("_EMISSION"); mat.SetColor("_EmissionColor", new Color(0.30f, 0.12f, 0.62f)); }
            }
            Mesh m = CrystalMesh(6, 0.06f, 0.15f, 0.05f);
            ModelTriangles = m.triangles.Length / 3;
            for (int i = go.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
            foreach (Collider c in go.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(c);
            var vis = new GameObject("EsencjaModel") { layer = go.layer };
            vis.transform.SetParent(go.transform, false);
            vis.AddComponent<MeshFilter>().sharedMesh = m;
            var r = vis.AddComponent<MeshRenderer>();
            if (mat != null) r.sharedMaterial = mat;
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.center = m.bounds.center;
            // A floor of 5 cm per side keeps the drop from slipping through the ground.
            box.size = Vector3.Max(m.bounds.size, Vector3.one * 0.05f);
        }

        /// <summary>
        /// A bipyramid around the Y axis: sides ring vertices at radius r, the tips h above and
        /// below the ring, the ring itself lifted by lift. Each face has its own three vertices so
        /// the normals stay flat. Six sides give 12 triangles.
        /// </summary>
        internal static Mesh CrystalMesh(int sides, float r, float h, float lift)
        {
            sides = Mathf.Max(3, sides);
            var ring = new Vector3[sides];
            for (int i = 0; i < sides; i++)
            {
                float a = i * Mathf.PI * 2f / sides;
                ring[i] = new Vector3(Mathf.Cos(a) * r, lift, Mathf.Sin(a) * r);
            }
            Vector3 top = new Vector3(0f, lift + h, 0f), bottom = new Vector3(0f, lift - h * 0.6f, 0f);
            var v = new List<Vector3>(sides * 6);
            var t = new List<int>(sides * 6);
            for (int i = 0; i < sides; i++)
            {
                Vector3 a = ring[i], b = ring[(i + 1) % sides];
                // Clockwise seen from outside, so the faces point outwards in Unity.
                v.Add(top); v.Add(b); v.Add(a);
                v.Add(bottom); v.Add(a); v.Add(b);
            }
            for (int i = 0; i < v.Count; i++) t.Add(i);
            var m = new Mesh { name = "MR_EsencjaKrysztal" };
            m.vertices = v.ToArray();
            m.triangles = t.ToArray();
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        private static Sprite RenderIcon(GameObject go)
        {
            try
            {
                var req = new RenderManager.RenderRequest(go)
                {
                    Rotation = Quaternion.Euler(18f, -30f, 0f),
                    Width = 128, Height = 128,
                    FieldOfView = 0.5f,
                    DistanceMultiplier = 1f
                };
                Sprite s = RenderManager.Instance.Render(req);
                if (s != null) s.name = "MR_Esencja_Ikona";
                return s;
            }
            catch (Exception e) { MagiaLog.Site("MagiaEssence.Icon", e); return null; }
        }
    }
}
