/*
 * Defines several rune jewellery items that are worn in the belt slot: a plain amulet, a bronze
 * pendant, an iron necklace and two rings. It also holds the helpers that read and write each
 * item's rune, name and charge. Register queues the item texts and waits for vanilla prefabs.
 * OnVanilla then builds each item by cloning the vanilla belt prefab, stripping it, and attaching
 * an embedded mesh split into body and glow submeshes, with matching body, lit and dim materials.
 * Per-item state is kept as strings in the item's custom data, and capacity and recipe are chosen
 * from the item's kind. Apply adds Harmony postfixes that extend item tooltips and blank the world
 * hover text while the rune station panel is open.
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
    public static class MagiaAmulet
    {
        // Amulet runiczny – nosi się w slocie na pas (jak Megingjord, 0.37.486), 100 eitru.
        public const string ItemPrefabName = "MagiaRuniczna_Amulet";
        public const string ItemToken = "$item_magiaruniczna_amulet";
        /// <summary>
        /// Custom-data keys for the rune index, the display name and the charge. All three values
        /// are stored as invariant-culture strings, so they can be read back the same way on any
        /// system locale.
        /// </summary>
        internal const string KeyRune = "mr_amulet_runa";
        internal const string KeyName = "mr_amulet_nazwa";
        internal const string KeyCharge = "mr_amulet_eitr";
        internal const string ResMesh = "MagiaRuniczna.Amulet.mesh";
        internal const string ResAlbedo = "MagiaRuniczna.Amulet.albedo.png";
        internal const string ResEmis = "MagiaRuniczna.Amulet.emisja.png";
        internal const string ResIcon = "MagiaRuniczna.Amulet.icon.png";
        /// <summary>
        /// Capacity of the plain amulet. CapacityFor also falls back to it for the enchanted kind
        /// and for any unrecognised kind, including -1.
        /// </summary>
        internal const float Capacity = 100f;
        /// <summary>
        /// Longest display name kept by CleanName; longer names are cut to this many characters.
        /// </summary>
        internal const int NameMax = 40;

        /// <summary>
        /// Set only at the end of Build, after AddItem has run, so it stays false if any step
        /// before that throws.
        /// </summary>
        internal static bool Registered;
        internal static Material BodyMat;   // korpus, hematyt
        internal static Material LitMat;    // żarówka, czerwona
        internal static Material DimMat;    // żarówka, pusty zasób
        /// <summary>
        /// Number of triangles that SplitBulb put into the bulb submesh; this file only uses it in
        /// a log line.
        /// </summary>
        internal static int BulbTris;

        // Wisior z brązu – trudniejsza wersja: mieści więcej eitru (150) i ma własny przepis.
        public const string PendantPrefabName = "MagiaRuniczna_Wisior";
        public const string PendantToken = "$item_magiaruniczna_wisior";
        internal const string ResPMesh = "MagiaRuniczna.Wisior.mesh";
        internal const string ResPAlbedo = "MagiaRuniczna.Wisior.albedo.png";
        internal const string ResPEmis = "MagiaRuniczna.Wisior.emisja.png";
        internal const string ResPIcon = "MagiaRuniczna.Wisior.icon.png";

        // --- 0.40.421: Rodzaj amuletu (0=Amulet 100 · 1=Wisior 150 · 2=Zaklęty przedmiot 100 · 3=Naszyjnik 200 · 4, 5=pierścienie) ---
        internal const int KindAmulet = 0;
        /// <summary>
        /// Kind numbers are used directly as indices into the ring arrays and passed to
        /// BuildTemplate, PrefabFor and CapacityFor, so they must stay stable.
        /// </summary>
        internal const int KindPendant = 1;
        internal const int KindEnchanted = 2;
        internal const int KindIron = 3;
        /// <summary>
        /// Highest kind number. The ring arrays are sized KindMax + 1 so that a kind can index them
        /// without an offset.
        /// </summary>
        internal const int KindMax = 5;
        internal const float PendantCapacity = 150f;

        internal static bool PendantRegistered;
        /// <summary>
        /// Pendant materials in body, lit, dim order; PMats picks body plus lit or dim.
        /// </summary>
        internal static Material PBodyMat, PLitMat, PDimMat;
        internal static int PendantGlowTris;

        // Przepis amuletu – tylko dla Run, które mają namalowane działanie.
        internal static List<KeyValuePair<string, int>> RecipeFor(MagiaRuneId id)
        {
            // Only runes that have a passive effect get a recipe; callers treat null as "cannot be
            // crafted". Every such rune gets the same three ingredients, and a new list is built
            // on each call.
            if (!MagiaAmuletPassive.Has(id)) return null;
            return new List<KeyValuePair<string, int>>
            {
                new KeyValuePair<string, int>("Resin", 5), new KeyValuePair<string, int>("Amber", 1),
                new KeyValuePair<string, int>("GreydwarfEye", 5)
            };
        }

        /// <summary>
        /// A rune is craftable only if it has the amulet recipe and the enchant effect rules do not
        /// report it as empty for the iron kind. DataTest expects Kenaz and Fehu to pass.
        /// </summary>
        internal static bool Craftable(MagiaRuneId id) =>
            RecipeFor(id) != null && !MagiaEnchantFxRules.Empty((byte)id, KindIron);

        // Żarówka świeci (emisja) w całości czerwono.
        internal static readonly Color BulbEmission = new Color(1f, 0.10f, 0.05f);
        /// <summary>
        /// Records which material path MakeMaterial took; it is empty until MakeMaterial runs.
        /// </summary>
        internal static string ShaderUsed = "";

        /// <summary>
        /// Must run before vanilla prefabs are available, because it only queues the texts and
        /// subscribes OnVanilla; the items themselves are built later.
        /// </summary>
        public static void Register()
        {
            try
            {
                // Any exception in here is caught and logged as a warning, so a failed
                // registration leaves the items unbuilt instead of stopping plugin start-up.
                var loc = LocalizationManager.Instance.GetLocalization();
                // Keys are the item tokens without the leading '$', which is how the localization
                // layer resolves "$item_…" names.
                var pl = new Dictionary<string, string>
                {
                    { "item_magiaruniczna_amulet", "Amulet runiczny" },
                    { "item_magiaruniczna_amulet_desc", "Amulet z jedną runą, wytworzony w Kręgu runicznym. Noś go w miejscu na pas (jak Megingjord)." }
                };
                // The pendant, iron and ring helpers add their own keys into the same dictionary,
                // so one AddTranslation call covers every kind.
                RegisterPendantText(pl);
                RegisterIronText(pl);
                RegisterRingText(pl);
                var pl_ = "Polish"; loc.AddTranslation(ref pl_, pl);
                // English receives a copy of the Polish dictionary, so both languages show the
                // same texts.
                var en_ = "English"; loc.AddTranslation(ref en_, new Dictionary<string, string>(pl));
                // The handler removes itself on first call, so the prefabs are built only once
                // even if the event fires again.
                PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
            }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogWarning("Amulet runiczny: rejestracja " + e.Message); }
        }

        /// <summary>
        /// Each builder has its own try/catch, so one failing kind is logged without blocking the
        /// others.
        /// </summary>
        private static void OnVanilla()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            // Build runs first on purpose: the pendant, ring and iron material fallbacks copy
            // BodyMat, which only Build's MakeMaterial sets.
            try { Build(); }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogError("Amulet runiczny: " + e); }
            try { BuildPendant(); }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogError("Wisior z brązu: " + e); }
            // RingKinds holds 4 and 5, so two ring items are built here, each logged separately on
            // failure.
            foreach (var kindBuilt in RingKinds)
            {
                try { BuildRing(kindBuilt); }
                catch (Exception e) { MagiaRunicznaPlugin.Log?.LogError("Pierścień " + kindBuilt + ": " + e); }
            }
            try { BuildIron(); }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogError("Naszyjnik z żelaza: " + e); }
        }

        /// <summary>
        /// Builds the plain amulet: it clones the vanilla belt prefab and changes the shared data
        /// to a simple wearable with no set bonus, status effect or durability. It then swaps the
        /// visuals for the embedded rune amulet mesh.
        /// </summary>
        private static void Build()
        {
            // The name and description are tokens; they resolve through the translations queued in
            // Register.
            var config = new ItemConfig
            {
                Name = ItemToken,
                Description = "$item_magiaruniczna_amulet_desc",
                Weight = 0.3f,
                StackSize = 1
            };
            // CustomItem clones the named vanilla prefab under the new prefab name, which is why
            // the belt's effects must be cleared below.
            var custom = new CustomItem(ItemPrefabName, "BeltStrength", config);
            var root = custom.ItemPrefab;
            var sh = custom.ItemDrop.m_itemData.m_shared;
            sh.m_itemType = (ItemDrop.ItemData.ItemType)24;     // slot na pas
            // Clearing the equip and set effects and the set name stops the cloned belt from
            // passing on its own bonus.
            sh.m_equipStatusEffect = null;
            sh.m_setStatusEffect = null;
            sh.m_setName = "";
            sh.m_movementModifier = 0f;
            // Stack size 1 and quality 1 keep each amulet unique, which matters because rune, name
            // and charge are stored per item.
            sh.m_maxStackSize = 1;
            sh.m_maxQuality = 1;
            sh.m_useDurability = false;
            sh.m_teleportable = true;
            sh.m_name = ItemToken;
            sh.m_description = "$item_magiaruniczna_amulet_desc";
            // If the sprite cannot be loaded, the icons inherited from the cloned prefab are kept.
            var icon = MagiaRuneStation.LoadSprite(ResIcon);
            if (icon != null) sh.m_icons = new[] { icon };

            // Materiał korpusu bierzemy z prefabu Megingjord, żeby trafił we właściwy shader.
            Material baseMat = null;
            // The first renderer's material is captured before the children are destroyed, because
            // the shader-less fallback in MakeMaterial copies it.
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                if (r != null && r.sharedMaterial != null) { baseMat = r.sharedMaterial; break; }

            // czysty obiekt: bez dzieci i bez kolidorów prefabu
            for (int i = root.transform.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(root.transform.GetChild(i).gameObject);
            // The children were removed just above, going from the last index down so the indices
            // stay valid while they are destroyed. Removing every collider here means the
            // BoxCollider added below is the only one left.
            foreach (var c in root.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(c);

            // The mesh comes back with two submeshes when both textures load (body 0, bulb 1);
            // otherwise it keeps its original layout.
            var mesh = SplitBulb(MagiaRuneStation.ReadMrm(ResMesh, "AmuletRuniczny"));
            var vis = new GameObject("AmuletModel") { layer = root.layer };
            vis.transform.SetParent(root.transform, false);
            // Lifts the model by 7 cm above the item root.
            vis.transform.localPosition = new Vector3(0f, 0.07f, 0f);   // od razu w środek noszenia – 0.37.493
            var mf = vis.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
            // MakeMaterial must run before Mats is called, or the material array would hold nulls.
            MakeMaterial(baseMat);
            var mr = vis.AddComponent<MeshRenderer>();
            // The renderer starts with the lit bulb material.
            mr.sharedMaterials = Mats(true);
            // Gives the wear code the same mesh and a fresh lit material array, to build the worn
            // copy of this kind.
            MagiaAmuletWear.BuildTemplate(mesh, Mats(true), KindAmulet);   // noszenie, 0.37.488

            // Kolider do podnoszenia – obejmuje cały amulet.
            var col = root.AddComponent<BoxCollider>();
            // A 9 × 14 × 9 cm box centred on the root, sized to cover the whole amulet for pickup.
            col.size = new Vector3(0.09f, 0.14f, 0.09f);
            col.center = Vector3.zero;
            // Adds the ground component, as every builder in this file does.
            root.AddComponent<MagiaAmuletGround>();     // 0.37.505

            ItemManager.Instance.AddItem(custom);
            // Set only after AddItem succeeds.
            Registered = true;
            MagiaRunicznaPlugin.Log?.LogInfo("Amulet runiczny: dodany (siatka " + (mesh != null ? mesh.vertexCount : 0) + " wierzchołków).");
        }

        /// <summary>
        /// Element 0 matches submesh 0 (body) and element 1 matches submesh 1 (bulb), in the order
        /// SplitBulb writes them; a new array is returned each call.
        /// </summary>
        internal static Material[] Mats(bool lit) => new[] { BodyMat, lit ? LitMat : DimMat };

        /// <summary>
        /// Creates three VertexLit materials: a textured body with no emission, a red lit bulb, and
        /// a darker dim bulb with no emission. All three use render queue 2000.
        /// </summary>
        private static void MakeMaterial(Material baseMat)
        {
            var tex = MagiaPillar.LoadTexture(ResAlbedo, false);
            var shader = Shader.Find("Legacy Shaders/VertexLit");
            // If VertexLit is missing, one copy of the belt material is used for body, lit and dim
            // alike, so the bulb no longer changes colour. It is textured only if the albedo
            // loaded, and it stays null when no base material was found.
            if (shader == null) { ShaderUsed = "brak VertexLit – kopia z pasa"; DimMat = baseMat != null ? new Material(baseMat) : null; LitMat = DimMat; BodyMat = DimMat; if (BodyMat != null && tex != null) BodyMat.mainTexture = tex; return; }
            // Render queue 2000 places these materials in the opaque geometry queue.
            BodyMat = new Material(shader) { name = "AmuletRuniczny", mainTexture = tex, renderQueue = 2000 };
            BodyMat.SetColor("_Color", Color.white);
            if (BodyMat.HasProperty("_Emission")) BodyMat.SetColor("_Emission", Color.black);

            // The lit bulb has no texture, only a flat red colour plus the BulbEmission glow when
            // the shader exposes _Emission.
            LitMat = new Material(shader) { name = "AmuletZarowka", renderQueue = 2000 };
            LitMat.SetColor("_Color", new Color(0.85f, 0.12f, 0.08f));
            if (LitMat.HasProperty("_Emission")) LitMat.SetColor("_Emission", BulbEmission);
            // The dim bulb is the same flat colour at roughly a third of the brightness, with no
            // emission; Mats(false) selects it.
            DimMat = new Material(shader) { name = "AmuletZarowkaPusta", renderQueue = 2000 };
            DimMat.SetColor("_Color", new Color(0.30f, 0.05f, 0.04f));
            if (DimMat.HasProperty("_Emission")) DimMat.SetColor("_Emission", Color.black);
            ShaderUsed = "VertexLit (żarówka osobno)";
            MagiaRunicznaPlugin.Log?.LogInfo("Amulet runiczny: shader " + ShaderUsed + ", trójkąty żarówki " + BulbTris);
        }

        // Trójkąty żarówki rozpoznajemy po mapie emisji (kanał R) albo po albedo wyraźnie bardziej
        // niebieskim niż czerwonym; reszta to korpus.
        internal static Mesh SplitBulb(Mesh m)
        {
            // A null mesh passes straight through; callers then assign a null sharedMesh and log 0
            // vertices.
            if (m == null) return null;
            // Both textures are loaded CPU-readable without mipmaps so GetPixelBilinear can sample
            // them; the finally block below destroys them.
            var emis = MagiaPillar.LoadTexture(ResEmis, false, mipmaps: false, cpuReadable: true);
            var albedo = MagiaPillar.LoadTexture(ResAlbedo, false, mipmaps: false, cpuReadable: true);
            // If either texture is missing, the mesh is returned unsplit. Unity then destroys the
            // loaded one through the finally block only on the try path, so here the other texture
            // is left as it is.
            if (emis == null || albedo == null) return m;
            try
            {
                // Each triangle is classified by the colour at the average of its three UVs.
                var uv = m.uv; var tris = m.triangles;
                var body = new List<int>(); var bulb = new List<int>();
                for (int t = 0; t < tris.Length; t += 3)
                {
                    // For example, UVs (0.1,0.1), (0.4,0.1) and (0.1,0.4) give a centre of
                    // (0.2,0.2).
                    var center = (uv[tris[t]] + uv[tris[t + 1]] + uv[tris[t + 2]]) / 3f;
                    var a = albedo.GetPixelBilinear(center.x, center.y);
                    // A triangle goes to the bulb if the emission red channel is above 0.5 or the
                    // albedo blue exceeds its red by more than 0.03. For example, albedo (0.20, _,
                    // 0.60) qualifies because 0.60 > 0.23, even when the emission is black.
                    bool red = emis.GetPixelBilinear(center.x, center.y).r > 0.5f || a.b > a.r + 0.03f;
                    var bucket = red ? bulb : body;
                    bucket.Add(tris[t]); bucket.Add(tris[t + 1]); bucket.Add(tris[t + 2]);
                }
                // Two submeshes let the renderer use a separate material for the bulb; the body
                // always becomes submesh 0.
                m.subMeshCount = 2;
                m.SetTriangles(body, 0);
                m.SetTriangles(bulb, 1);
                // Three indices make one triangle, so for example 36 bulb indices give 12
                // triangles.
                BulbTris = bulb.Count / 3;
            }
            catch (Exception e) { MagiaLog.Site("MagiaAmulet.SplitBulb", e); }
            finally { UnityEngine.Object.Destroy(emis); UnityEngine.Object.Destroy(albedo); }
            // The same mesh instance is changed in place and returned. On an exception it may be
            // left partly changed.
            return m;
        }

        // --- 0.40.421: dane amuletu ------------------------------------------------------------

        internal static bool IsAmulet(ItemDrop.ItemData it) =>
            it != null && it.m_shared != null &&
            (it.m_shared.m_name == ItemToken || it.m_shared.m_name == PendantToken
             || it.m_shared.m_name == IronToken || RingKindOf(it) >= 0);
        /// <summary>
        /// Starts from the stored rune. If the item also carries an effect string and the enchant
        /// rules report a move for it, the moved rune is returned instead.
        /// </summary>
        internal static int RuneOf(ItemDrop.ItemData it)
        {
            int r = StoredRune(it);
            // Only a valid stored rune (0 or more) is checked for a move; -1 is returned
            // unchanged.
            if (r >= 0 && it.m_customData.TryGetValue("mr_amulet_efekt", out string fx)
                && fx != null && MagiaEnchantFxRules.Moved(r, KindIron, fx, out int revolved, out string _)) return revolved;
            return r;
        }

        /// <summary>
        /// Returns -1 when there is no custom data, the key is missing, or the value is not an
        /// integer.
        /// </summary>
        internal static int StoredRune(ItemDrop.ItemData it)
        {
            // The null-conditional operator covers a null item and a null custom-data dictionary
            // in a single check.
            if (it?.m_customData == null || !it.m_customData.TryGetValue(KeyRune, out var s)) return -1;
            return int.TryParse(s, out var r) ? r : -1;
        }
        /// <summary>
        /// The name is cleaned again on every read, so values written by other code still lose tags
        /// and line breaks; a missing name reads as "".
        /// </summary>
        internal static string NameOf(ItemDrop.ItemData it) =>
            it?.m_customData != null && it.m_customData.TryGetValue(KeyName, out var s) ? CleanName(s) : "";

        // 0.37.490: ładunek jako tekst z kropką (CultureInfo.InvariantCulture – inaczej na polskim windowsie zapisałoby się „62,5").
        // 0.40.421: ograniczony do pojemności rodzaju.
        internal static float ChargeOf(ItemDrop.ItemData it)
        {
            // A missing item, missing data or missing key reads as 0 charge.
            if (it?.m_customData == null || !it.m_customData.TryGetValue(KeyCharge, out var s)) return 0f;
            // Parsing uses the invariant culture to match the write in SetCharge. The result is
            // normalised against this item's kind capacity; DataTest expects a 150 written to a
            // plain amulet to read back as 100.
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                ? MagiaItemEnergyRules.Normalize(v, CapacityOf(it)) : 0f;
        }

        /// <summary>
        /// Items recognised as books are skipped, so their custom data is never written here.
        /// </summary>
        internal static void SetCharge(ItemDrop.ItemData it, float v)
        {
            if (it == null || MagiaBookAccess.IsBookItem(it)) return;
            // Creates the dictionary if the item has none yet.
            it.m_customData ??= new Dictionary<string, string>();
            // The value is normalised before it is stored, with up to three decimals and a dot
            // separator; for example 62.5 is stored as "62.5".
            it.m_customData[KeyCharge] = MagiaItemEnergyRules.Normalize(v, CapacityOf(it)).ToString("0.###", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Writes rune, name and charge together. The charge is normalised by the item's kind, so
        /// the item's shared name must already be set for the right capacity to apply.
        /// </summary>
        internal static void Stamp(ItemDrop.ItemData it, int rune, string name, float charge)
        {
            if (it == null || MagiaBookAccess.IsBookItem(it)) return;
            it.m_customData ??= new Dictionary<string, string>();
            // A negative rune removes the key, so StoredRune later reads -1.
            if (rune < 0) it.m_customData.Remove(KeyRune);
            else it.m_customData[KeyRune] = rune.ToString(CultureInfo.InvariantCulture);
            // Null becomes an empty string through CleanName.
            it.m_customData[KeyName] = CleanName(name);
            SetCharge(it, charge);
        }

        // Nazwa amuletu trafia do tooltipu i musi być maksymalnie prosta:
        // bez tagów i bez znaków nowej linii, żeby nie psuła wyglądu.
        internal static string CleanName(string n) => CleanName(n, NameMax);
        /// <summary>
        /// Null becomes "". Newlines become spaces, '&lt;' and '&gt;' are dropped, and the result
        /// is trimmed and cut to max. For example "&lt;b&gt;Ab&lt;/b&gt;\nc" becomes "bAb/b c": the
        /// tag letters stay and only the brackets go.
        /// </summary>
        internal static string CleanName(string n, int max)
        {
            n = (n ?? "").Replace("\n", " ").Replace("\r", " ").Replace("<", "").Replace(">", "").Trim();
            // The cut happens after trimming, so a cut name can end in a space.
            return n.Length <= max ? n : n.Substring(0, max);
        }

        /// <summary>
        /// This overload always gives the plain amulet kind.
        /// </summary>
        internal static void Give(Player p, int rune, string name, float charge) => Give(p, rune, name, charge, KindAmulet);

        // 0.40.421: rodzaj amuletu. Zaklęty przedmiot używa prefabu amuletu.
        internal static ItemDrop.ItemData Build(int rune, string name, float charge, int kind)
        {
            // Returns null until ObjectDB exists or if the kind's prefab is not registered.
            if (ObjectDB.instance == null) return null;
            // The enchanted kind maps to the plain amulet prefab. Its item therefore carries the
            // plain amulet token, and KindOf later reads it as kind 0.
            var prefab = ObjectDB.instance.GetItemPrefab(PrefabFor(kind));
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;
            // Cloning the prefab's item data keeps the prefab template untouched when it is
            // stamped.
            var item = drop.m_itemData.Clone();
            // The drop prefab is what CountExact and Take match on, and what allows the item to be
            // dropped.
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            // Stamp runs after the clone, so capacity comes from the cloned shared name of the
            // chosen kind.
            Stamp(item, rune, name, charge);
            return item;
        }

        /// <summary>
        /// Tries to put the item into the inventory first. If it does not fit, or adding fails, the
        /// item is dropped in front of the player instead.
        /// </summary>
        internal static void Give(Player p, int rune, string name, float charge, int kind)
        {
            if (p == null) return;
            var item = Build(rune, name, charge, kind);
            if (item == null) return;
            var inv = p.GetInventory();
            // CanAddItem is checked before AddItem. If either is false, execution falls through to
            // the world drop.
            if (inv != null && inv.CanAddItem(item, 1) && inv.AddItem(item)) return;
            // Drops the item 0.6 m ahead of the player and 1 m up; a failure here is only logged.
            try { ItemDrop.DropItem(item, 1, p.transform.position + p.transform.forward * 0.6f + Vector3.up, Quaternion.identity); }
            catch (Exception e) { MagiaLog.Site("MagiaAmulet.Give#1", e); }
        }

        // --- Materiały ---------------

        internal static int CountExact(Inventory inv, string prefab)
        {
            // Counts by the exact drop-prefab name and sums stack sizes; items without a drop
            // prefab are not counted.
            int c = 0;
            if (inv == null) return 0;
            foreach (var it in inv.GetAllItems())
                if (it != null && it.m_dropPrefab != null && it.m_dropPrefab.name == prefab) c += it.m_stack;
            return c;
        }

        /// <summary>
        /// True only when every requirement is met. A null inventory or a null list gives false; an
        /// empty list gives true.
        /// </summary>
        internal static bool Has(Inventory inv, List<KeyValuePair<string, int>> req)
        {
            if (inv == null || req == null) return false;
            // Each entry is counted separately, so listing the same prefab twice checks each
            // amount against the full count, not their sum.
            foreach (var kv in req) if (CountExact(inv, kv.Key) < kv.Value) return false;
            return true;
        }

        /// <summary>
        /// All-or-nothing up front: nothing is removed unless Has passes for every entry.
        /// </summary>
        internal static bool Take(Inventory inv, List<KeyValuePair<string, int>> req)
        {
            // Has also covers a null inventory, which is why inv is used below without a null
            // check.
            if (!Has(inv, req)) return false;
            foreach (var kv in req)
            {
                int left = kv.Value;
                var list = inv.GetAllItems();
                // Walks from the end of the list, so removals that shrink it do not skip entries.
                // It stops once the amount is covered.
                for (int i = list.Count - 1; i >= 0 && left > 0; i--)
                {
                    var it = list[i];
                    if (it == null || it.m_dropPrefab == null || it.m_dropPrefab.name != kv.Key) continue;
                    // Takes whichever is smaller of this stack and what is still needed. For
                    // example, 5 Resin from stacks of 3 and 4, scanned from the end, removes 4 and
                    // then 1.
                    int t = Mathf.Min(it.m_stack, left);
                    inv.RemoveItem(it, t);
                    left -= t;
                }
            }
            return true;
        }

        // --- 0.39.43: pełny ekwipunek nie może zabrać materiału ---------------------------
        // Ile faktycznie weszło do ekwipunku, liczymy z różnicy liczników przed i po dodaniu;
        // brakującą część rzucamy na ziemię przy graczu.
        internal static void Refund(Inventory inv, List<KeyValuePair<string, int>> req)
        {
            // Gives back each ingredient. Whatever the inventory cannot hold is dropped on the
            // ground near the local player.
            if (inv == null || req == null) return;
            foreach (var kv in req)
            {
                // materialName stays null if the prefab or its ItemDrop cannot be found; the count
                // check below is then skipped.
                string materialName = null; int before = 0; bool added = false;
                try
                {
                    var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(kv.Key) : null;
                    var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    materialName = drop != null ? drop.m_itemData.m_shared.m_name : null;
                    // Counted by shared item name, which is the name CountItems looks up, not by
                    // prefab name.
                    if (materialName != null) before = inv.CountItems(materialName);
                }
                catch (Exception e) { MagiaLog.Site("MagiaAmulet.Refund#count", e); materialName = null; }

                // The add is attempted in full; a failure is only logged and then treated as
                // nothing added.
                try { added = inv.AddItem(kv.Key, kv.Value, 1, 0, 0, "", false, false) != null; }
                catch (Exception e) { MagiaLog.Site("MagiaAmulet.Refund", e); }

                // Without a usable count, the amount added is taken as all or nothing from
                // AddItem's result.
                int added_now = added ? kv.Value : 0;
                if (materialName != null)
                {
                    // The difference in count is the real amount that went in. For example, 3
                    // before and 6 after a request of 5 gives 3, leaving 2 to drop.
                    try { added_now = inv.CountItems(materialName) - before; }
                    catch (Exception e) { MagiaLog.Site("MagiaAmulet.Refund#count2", e); }
                }
                // How many are still owed is worked out from the requested amount and the amount
                // that actually went in; only a positive result is dropped.
                int missing = MagiaRefundRules818.Missing(kv.Value, added_now);
                if (missing > 0)
                    try { DropRefund(kv.Key, missing); }
                    catch (Exception e) { MagiaLog.Site("MagiaAmulet.Refund#drop", e); }
            }
        }

        /// <summary>
        /// Does nothing without a local player, a known prefab, or a positive amount.
        /// </summary>
        private static void DropRefund(string prefab, int amount)
        {
            var p = Player.m_localPlayer;
            var prefabObj = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = prefabObj != null ? prefabObj.GetComponent<ItemDrop>() : null;
            if (p == null || drop == null || amount <= 0) return;
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefabObj;
            // Each dropped stack is limited to the prefab's maximum stack size. Max(1, …) keeps a
            // zero or negative maximum from stalling the loop.
            item.m_stack = Mathf.Min(amount, Mathf.Max(1, item.m_shared.m_maxStackSize));
            int left = amount;
            while (left > 0)
            {
                var one = item.Clone();
                // Splits the amount into full stacks. For example, 120 with a maximum stack of 50
                // drops 50, 50 and 20, all at the same spot in front of the player.
                one.m_stack = Mathf.Min(left, Mathf.Max(1, item.m_shared.m_maxStackSize));
                left -= one.m_stack;
                ItemDrop.DropItem(one, one.m_stack, p.transform.position + p.transform.forward * 0.6f + Vector3.up, Quaternion.identity);
            }
            MagiaRunicznaPlugin.Log?.LogInfo("Krąg (0.39.43): zwrot " + prefab + " ×" + amount + " na ziemię – pełny ekwipunek");
        }

        /// <summary>
        /// Runes 0 to 23 are valid; anything else, including -1, shows "?".
        /// </summary>
        internal static string RuneName(int r)
        {
            // The int is narrowed to byte before the cast to the rune enum, which is safe only
            // inside the checked range.
            return (r >= 0 && r < 24) ? MagiaBookAccess.DisplayName((MagiaRuneId)(byte)r) : "?";
        }

        internal static string RuneNameForTooltip(int r)
        {
            // Outside 0 to 23 the tooltip shows the blank-rune text, always requested in English.
            if (r < 0 || r >= 24) return MagiaGiveOverflowRules809.BlankRuneTooltip_NEW(MagiaLang.En);
            return MagiaBookAccess.DisplayName((MagiaRuneId)(byte)r);
        }

        /// <summary>
        /// The wear and jewellery panel setup runs before the patches are installed. The tooltip
        /// and crosshair patches each sit in their own try block, so one failing still lets the
        /// other install.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            MagiaAmuletWear.Ensure();
            MagiaJewelryPanel.Ensure();   // 0.40.421: wspólne okno rodzajów amuletu
            MagiaAmuletPassive.Apply(harmony);
            MagiaAmuletWear.ApplyOne(harmony);
            try
            {
                // Targets the GetTooltip overload that takes a single int. If it is not found, the
                // patch is skipped silently.
                var m = AccessTools.Method(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(int) });
                if (m != null) harmony.Patch(m, postfix: new HarmonyMethod(typeof(MagiaAmulet), nameof(TooltipPostfix)));
            }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogWarning("Amulet runiczny, opis: " + e.Message); }
            // Krąg: przy otwartym oknie Kręgu napis celownika w świecie jest czyszczony.
            try
            {
                // If UpdateCrosshair is not found, no hover patch is installed and nothing is
                // logged.
                var m = AccessTools.Method(typeof(Hud), "UpdateCrosshair");
                if (m != null) harmony.Patch(m, postfix: new HarmonyMethod(typeof(MagiaAmulet), nameof(HoverPostfix)));
            }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogWarning("Krąg runiczny, napis w świecie: " + e.Message); }
        }

        /// <summary>
        /// Runs after the crosshair update, so it blanks the world hover name on every frame while
        /// the rune station panel is open.
        /// </summary>
        private static void HoverPostfix(Hud __instance)
        {
            if (MagiaRuneStationPanel.IsOpen && __instance != null && __instance.m_hoverName != null)
                __instance.m_hoverName.text = "";
        }

        /// <summary>
        /// Appends extra lines to the vanilla tooltip. Any exception is logged, and the tooltip
        /// already built is kept.
        /// </summary>
        private static void TooltipPostfix(ItemDrop.ItemData __instance, ref string __result)
        {
            try
            {
                // Ward stones are handled first and return early, so they never get amulet lines
                // even if IsAmulet would match.
                if (MagiaWardStone.IsOurs(__instance))   // 0.37.503: Kamień Strażnika ma własny dopisek
                {
                    var wx = MagiaWardStone.TooltipExtra(__instance);
                    if (!string.IsNullOrEmpty(wx)) __result += wx;
                    return;
                }
                // Non-jewellery items keep their tooltip unchanged.
                if (!IsAmulet(__instance)) return;
                __result += "\n" + TooltipLines(__instance);
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaAmulet.TooltipPostfix", e);
            }
        }

        // Wspólne pola tooltipu dla wszystkich rodzajów amuletu.
        internal static string TooltipLines(ItemDrop.ItemData it)
        {
            // The name line appears only when a cleaned name exists. RuneOf is called again for
            // each part, so every line reflects the same moved rune.
            var n = NameOf(it);
            // For example, a pendant with no name and 62.5 charge, outside flow mode, shows "Runa:
            // …" and then "Ładunek: 62.5 / 150 eitru". The capacity is floored to a whole number.
            // The effect line appears only for legacy items whose rune has a passive, and the
            // state lines only when the enchant policy is on. Rune 21 gets the Gebo transfer note
            // in place of the drain text.
            return (n.Length > 0 ? "<color=#ffe08a>Nazwa:</color> " + n + "\n" : "")
                 + "<color=#ffe08a>Runa:</color> " + RuneNameForTooltip(RuneOf(it))
                 + (RuneOf(it) >= 0 && MagiaEnchantLevels.IsLegacy(it) && MagiaAmuletPassive.Has((MagiaRuneId)(byte)RuneOf(it))
                     ? "\n<color=#ffe08a>Działanie:</color> " + MagiaAmuletPassive.Describe((MagiaRuneId)(byte)RuneOf(it)) : "")
                 + (RuneOf(it) >= 0 ? MagiaEnchantLevels.TooltipLines(it) : "")   // 0.39.21
                 + "\n<color=#ffe08a>" + (MagiaEnchantPolicy.FlowMode ? "Zapas" : "Ładunek") + ":</color> " + ChargeOf(it).ToString("0.###") + " / " + Mathf.FloorToInt(CapacityOf(it))
                 + (MagiaEnchantPolicy.FlowMode ? " Y" : " eitru")
                 + (MagiaEnchantPolicy.On
                     ? "\n<color=#ffe08a>Stan:</color> " + MagiaEnchantPolicy.AmuletState(it)
                       + "\n<color=#a0a0a0>" + (RuneOf(it) == 21
                             ? "Zapas jest przekazywany zgodnie z działaniem Gebo."
                             : "Zużycie po włączeniu: " + 0.05f.ToString("0.##") + (MagiaEnchantPolicy.FlowMode ? " Y/s" : " zasobu/s") + ", także podczas oczekiwania na okazję do działania. Pierścień z tą samą runą czeka bez zużycia, gdy działa ona już z amuletu.")
                         + "</color>"
                     : "");
        }

        // Szybki test danych amuletu: zapis runy, nazwy i ładunku, tooltip i przepis.
        internal static bool DataTest()
        {
            // A bare item whose shared name is the amulet token, with no prefab, enough for
            // IsAmulet, KindOf and the custom-data helpers.
            var it = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = ItemToken } };
            // The name is longer than NameMax and holds tags, and the charge of 150 is above the
            // plain amulet's 100. This exercises cleaning, cutting and normalising all at once.
            Stamp(it, 0, "<b>Światło Borysa</b> bardzo długa nazwa amuletu", PendantCapacity);
            var recipe = RecipeFor((MagiaRuneId)(byte)0);
            var tip = TooltipLines(it);
            // Passes only if the name is cut to exactly 40 characters without '<', the charge
            // reads back as 100, the tooltip shows "100 / 100", and the recipe is Resin 5, Amber
            // 1, GreydwarfEye 5.
            return IsAmulet(it) && RuneOf(it) == 0 && NameOf(it).Length == NameMax && !NameOf(it).Contains("<")
                && Mathf.Approximately(ChargeOf(it), Capacity)
                && (tip.Contains("Ładunek") || tip.Contains("Zapas"))
                && tip.Contains("100 / 100") && recipe != null && recipe.Count == 3
                && recipe[0].Key == "Resin" && recipe[0].Value == 5
                && recipe[1].Key == "Amber" && recipe[1].Value == 1
                && recipe[2].Key == "GreydwarfEye" && recipe[2].Value == 5
                && Craftable(MagiaRuneId.Kenaz) && Craftable(MagiaRuneId.Fehu);
        }

        // ---------------- Naszyjnik z żelaza (0.40.430) ----------------
        // Trzeci rodzaj amuletu – mieści najwięcej eitru (200).
        public const string IronPrefabName = "MagiaRuniczna_NaszyjnikZelazo";
        /// <summary>
        /// KindOf and IsIron identify the necklace by this token in the item's shared name.
        /// </summary>
        public const string IronToken = "$item_magiaruniczna_naszyjnik_zelazo";
        internal const string ResNMesh = "MagiaRuniczna.Naszyjnik.mesh";
        internal const string ResNAlbedo = "MagiaRuniczna.Naszyjnik.albedo.png";
        internal const string ResNEmis = "MagiaRuniczna.Naszyjnik.emisja.png";
        internal const string ResNIcon = "MagiaRuniczna.Naszyjnik.icon.png";
        /// <summary>
        /// Largest fixed capacity among the non-ring kinds.
        /// </summary>
        internal const float IronCapacity = 200f;
        internal static bool IronRegistered;
        internal static Material NBodyMat, NLitMat, NDimMat;
        internal static int IronGlowTris;
        /// <summary>
        /// Null until BindIron runs; IronEnabled reads null as enabled.
        /// </summary>
        internal static ConfigEntry<bool> IronCfg;
        /// <summary>
        /// Orange glow colour; MakeIronMaterial scales it by 0.8.
        /// </summary>
        internal static readonly Color IronEmission = new Color(1.00f, 0.45f, 0.22f);   // 0.40.434: pomarańczowy blask żelaza

        /// <summary>
        /// Only controls crafting. IsIron, KindOf and CapacityFor ignore it, so necklaces already
        /// owned keep working when it is off.
        /// </summary>
        internal static bool IronEnabled => IronCfg == null || IronCfg.Value;

        internal static void BindIron(ConfigFile cfg)
        {
            // Stored in the synchronised section and marked admin-only; the default is on.
            IronCfg = cfg.Bind("0 - Ksiega Run (synchronizowane)", "NaszyjnikZelazoV1", true,
                new ConfigDescription(
                    "0.40.430: Naszyjnik z żelaza – trzeci rodzaj amuletu w Kręgu runicznym (200 eitru; przepis: 3 żelaza, 1 rdzeń surtlinga, 2 kryształy). Domyślnie włączony. Wyłączony = Krąg nie wytwarza nowych; już posiadane Naszyjniki działają dalej. Przedmiot jest zarejestrowany zawsze.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Matches by token only; it is used by IsAmulet and KindOf.
        /// </summary>
        internal static bool IsIron(ItemDrop.ItemData it) =>
            it != null && it.m_shared != null && it.m_shared.m_name == IronToken;

        /// <summary>
        /// The recipe is defined in the necklace rules type; this is a pass-through.
        /// </summary>
        internal static List<KeyValuePair<string, int>> IronRecipe() => MagiaIronNecklaceRules.Recipe();

        private static void RegisterIronText(Dictionary<string, string> pl)
        {
            // Localization keys are the token without its '$'.
            pl["item_magiaruniczna_naszyjnik_zelazo"] = "Naszyjnik z żelaza";
            pl["item_magiaruniczna_naszyjnik_zelazo_desc"] = "Żelazny naszyjnik z jedną runą, wytworzony w Kręgu runicznym. Mieści najwięcej eitru ze wszystkich amuletów (200). Nosi się zamiast amuletu.";
        }

        // Kopia ścieżki wisiora: osobny model ze swoim atlasem, osobne materiały (żelazny blask – pomarańczowy).
        private static void BuildIron()
        {
            // Same shared-data setup as the amulet. Only the token, description, icon, mesh and
            // collider differ.
            var config = new ItemConfig { Name = IronToken, Description = "$item_magiaruniczna_naszyjnik_zelazo_desc", Weight = 0.3f, StackSize = 1 };
            var custom = new CustomItem(IronPrefabName, "BeltStrength", config);
            var root = custom.ItemPrefab;
            var sh = custom.ItemDrop.m_itemData.m_shared;
            sh.m_itemType = (ItemDrop.ItemData.ItemType)24;     // slot na pas, jak przy amulecie
            sh.m_equipStatusEffect = null;
            sh.m_setStatusEffect = null;
            sh.m_setName = "";
            sh.m_movementModifier = 0f;
            sh.m_maxStackSize = 1;
            sh.m_maxQuality = 1;
            sh.m_useDurability = false;
            sh.m_teleportable = true;
            sh.m_name = IronToken;
            sh.m_description = "$item_magiaruniczna_naszyjnik_zelazo_desc";
            var icon = MagiaRuneStation.LoadSprite(ResNIcon);
            if (icon != null) sh.m_icons = new[] { icon };

            // Children are removed from the last index down and colliders are cleared, so only the
            // new model and box remain.
            for (int i = root.transform.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(root.transform.GetChild(i).gameObject);
            foreach (var c in root.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(c);

            // This split uses only the emission texture, unlike SplitBulb, which also checks
            // albedo.
            var mesh = SplitGlowIron(MagiaRuneStation.ReadMrm(ResNMesh, "NaszyjnikZZelaza"));
            var vis = new GameObject("NaszyjnikModel") { layer = root.layer };
            vis.transform.SetParent(root.transform, false);
            vis.transform.localPosition = new Vector3(0f, 0.07f, 0f);
            var mf = vis.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
            // When VertexLit is missing, this copies BodyMat, so Build must already have run.
            MakeIronMaterial();
            var mr = vis.AddComponent<MeshRenderer>();
            mr.sharedMaterials = NMats(true);
            // The worn copy is built with the necklace kind and the lit material array.
            MagiaAmuletWear.BuildTemplate(mesh, NMats(true), KindIron);   // ta sama ścieżka noszenia co wisior

            // Naszyjnik mały i wąski – kolider w rozmiarze modelu, nie amuletu.
            var col = root.AddComponent<BoxCollider>();
            // A 5 × 8 × 4 cm box, raised 3.5 cm so it sits over the model and not around the root.
            col.size = new Vector3(0.05f, 0.08f, 0.04f);
            col.center = new Vector3(0f, 0.035f, 0f);
            root.AddComponent<MagiaAmuletGround>();

            ItemManager.Instance.AddItem(custom);
            IronRegistered = true;
            MagiaRunicznaPlugin.Log?.LogInfo("Naszyjnik z żelaza: dodany (siatka " + (mesh != null ? mesh.vertexCount : 0) + " wierzchołków, blask " + IronGlowTris + " trójkątów).");
        }

        /// <summary>
        /// Same body/glow submesh order as Mats.
        /// </summary>
        internal static Material[] NMats(bool lit) => new[] { NBodyMat, lit ? NLitMat : NDimMat };

        /// <summary>
        /// All three iron materials share the albedo texture; only their colour and emission
        /// differ.
        /// </summary>
        private static void MakeIronMaterial()
        {
            var tex = MagiaPillar.LoadTexture(ResNAlbedo, false);
            var shader = Shader.Find("Legacy Shaders/VertexLit");
            // Fallback: all three slots point to the plain amulet's body material, so there is no
            // visible glow change.
            if (shader == null) { NDimMat = NLitMat = NBodyMat = BodyMat; return; }
            // Render queue 2000, as in the other material builders.
            NBodyMat = new Material(shader) { name = "NaszyjnikZZelaza", mainTexture = tex, renderQueue = 2000 };
            NBodyMat.SetColor("_Color", Color.white);
            if (NBodyMat.HasProperty("_Emission")) NBodyMat.SetColor("_Emission", Color.black);
            // Lit emission is IronEmission × 0.8, which is (0.8, 0.36, 0.176).
            NLitMat = new Material(shader) { name = "NaszyjnikBlask", mainTexture = tex, renderQueue = 2000 };
            NLitMat.SetColor("_Color", new Color(1f, 0.85f, 0.7f));
            if (NLitMat.HasProperty("_Emission")) NLitMat.SetColor("_Emission", IronEmission * 0.8f);
            NDimMat = new Material(shader) { name = "NaszyjnikBlaskPusty", mainTexture = tex, renderQueue = 2000 };
            NDimMat.SetColor("_Color", new Color(0.8f, 0.7f, 0.65f));
            if (NDimMat.HasProperty("_Emission")) NDimMat.SetColor("_Emission", Color.black);
        }

        /// <summary>
        /// Same split as the pendant and ring versions: a triangle goes to submesh 1 when the
        /// emission red at its UV centre is above 0.5.
        /// </summary>
        internal static Mesh SplitGlowIron(Mesh m)
        {
            if (m == null) return null;
            var glow = MagiaPillar.LoadTexture(ResNEmis, false, mipmaps: false, cpuReadable: true);
            // Without the emission texture the mesh stays unsplit and IronGlowTris stays 0.
            if (glow == null) return m;
            try
            {
                var uv = m.uv; var tris = m.triangles;
                var body = new List<int>(); var em = new List<int>();
                for (int t = 0; t < tris.Length; t += 3)
                {
                    var center = (uv[tris[t]] + uv[tris[t + 1]] + uv[tris[t + 2]]) / 3f;
                    // For example, a red value of 0.6 sends the triangle to the glow bucket, and
                    // 0.5 exactly sends it to the body.
                    var bucket = glow.GetPixelBilinear(center.x, center.y).r > 0.5f ? em : body;
                    bucket.Add(tris[t]); bucket.Add(tris[t + 1]); bucket.Add(tris[t + 2]);
                }
                m.subMeshCount = 2;
                m.SetTriangles(body, 0);
                m.SetTriangles(em, 1);
                // Used here only in the build log line.
                IronGlowTris = em.Count / 3;
            }
            catch (Exception e) { MagiaLog.Site("MagiaAmulet.SplitGlowIron", e); }
            finally { UnityEngine.Object.Destroy(glow); }
            return m;
        }

        // --- 0.40.421: rodzaje amuletu -------------------------------
        // Każdy rodzaj ma własny prefab.
        internal static bool IsPendant(ItemDrop.ItemData it) =>
            it != null && it.m_shared != null && it.m_shared.m_name == PendantToken;
        /// <summary>
        /// Checked in order: pendant, iron, ring, then plain amulet, and -1 for anything else.
        /// KindEnchanted is never returned, because enchanted items carry the plain amulet token.
        /// </summary>
        internal static int KindOf(ItemDrop.ItemData it) =>
            IsPendant(it) ? KindPendant : IsIron(it) ? KindIron
            : RingKindOf(it) >= 0 ? RingKindOf(it)
            : IsPlainAmulet(it) ? (int)KindAmulet : -1;
        /// <summary>
        /// Matches only the plain amulet token.
        /// </summary>
        internal static bool IsPlainAmulet(ItemDrop.ItemData it) =>
            it != null && it.m_shared != null && it.m_shared.m_name == ItemToken;
        /// <summary>
        /// For example, kind 3 gives 200, kind 1 gives 150, and rings take their value from the
        /// ring rules. Kinds 0 and 2, and -1, all give 100.
        /// </summary>
        internal static float CapacityFor(int kind) =>
            kind == KindIron ? IronCapacity : kind == KindPendant ? PendantCapacity
            : MagiaRingRules.IsRing(kind) ? MagiaRingRules.Capacity(kind)
            : kind == KindEnchanted ? Capacity : Capacity;
        /// <summary>
        /// A non-jewellery item has kind -1 and so gets the plain 100 capacity.
        /// </summary>
        internal static float CapacityOf(ItemDrop.ItemData it) => CapacityFor(KindOf(it));
        /// <summary>
        /// Kinds 0, 2 and any unknown kind map to the plain amulet prefab.
        /// </summary>
        internal static string PrefabFor(int kind) =>
            kind == KindIron ? IronPrefabName : kind == KindPendant ? PendantPrefabName
            : MagiaRingRules.IsRing(kind) ? MagiaRingRules.Prefab(kind) : ItemPrefabName;
        /// <summary>
        /// Unknown kinds fall through to the plain amulet name.
        /// </summary>
        internal static string KindName(int kind) =>
            kind == KindIron ? "Naszyjnik z żelaza" : kind == KindPendant ? "Wisior z brązu"
            : MagiaRingRules.IsRing(kind) ? MagiaRingRules.Name(kind)
            : kind == KindEnchanted ? "Zaklęty przedmiot" : "Amulet runiczny";

        // 0.37.494 / 0.40.421: wisior – 2 brązu, 1 rdzeń surtlinga, 1 kryształ.
        internal static List<KeyValuePair<string, int>> PendantRecipe() => new List<KeyValuePair<string, int>>
        {
            new KeyValuePair<string, int>("Bronze", 2), new KeyValuePair<string, int>("SurtlingCore", 1),
            new KeyValuePair<string, int>("Crystal", 1)
        };

        /// <summary>
        /// Returns null when the rune cannot be crafted, or when the chosen iron or ring kind is
        /// switched off. Any other kind, enchanted included, uses the plain rune recipe.
        /// </summary>
        internal static List<KeyValuePair<string, int>> RecipeFor(int kind, MagiaRuneId id)
        {
            // The rune is checked first, so even the pendant needs a craftable rune.
            if (!Craftable(id)) return null;                   // runy bez namalowanego działania
            if (kind == KindPendant) return PendantRecipe();
            // A disabled necklace yields null, so the station cannot craft new ones.
            if (kind == KindIron) return IronEnabled ? IronRecipe() : null;
            // Each ring kind has its own switch through RingEnabled.
            if (MagiaRingRules.IsRing(kind)) return RingEnabled(kind) ? MagiaRingRules.Recipe(kind) : null;
            // Reached by kind 0, kind 2 and any unrecognised kind.
            return RecipeFor(id);                              // amulet i amulet z zaklęcia – jak dotąd
        }

        // Przepis po samym rodzaju przedmiotu, bez sprawdzania Runy.
        internal static List<KeyValuePair<string, int>> RecipeForKind(int kind)
        {
            // Same kind branches as RecipeFor, without the rune check.
            if (kind == KindPendant) return PendantRecipe();
            if (kind == KindIron) return IronEnabled ? IronRecipe() : null;
            if (MagiaRingRules.IsRing(kind)) return RingEnabled(kind) ? MagiaRingRules.Recipe(kind) : null;
            // Repeats the plain amulet ingredients from RecipeFor(MagiaRuneId) without its passive
            // check.
            if (kind == KindAmulet) return new List<KeyValuePair<string, int>>
            {
                new KeyValuePair<string, int>("Resin", 5), new KeyValuePair<string, int>("Amber", 1),
                new KeyValuePair<string, int>("GreydwarfEye", 5)
            };
            // The enchanted kind and unknown kinds have no recipe by kind alone.
            return null;
        }

        /// <summary>
        /// Picks which ingredients to give back. An uncraftable or negative rune first falls back
        /// to the kind's recipe.
        /// </summary>
        internal static List<KeyValuePair<string, int>> RefundRecipeFor(int kind, MagiaRuneId id)
        {
            // If the kind has no recipe of its own, for example kind 2, execution continues below,
            // and RecipeFor then returns null because the rune is uncraftable.
            if ((int)id < 0 || !Craftable(id))
            {
                var byKind = RecipeForKind(kind);
                if (byKind != null) return byKind;
            }
            // Iron and ring refunds skip the enable switches, so an item made before a kind was
            // switched off can still get its ingredients back.
            if (kind == KindIron && Craftable(id)) return IronRecipe();
            if (MagiaRingRules.IsRing(kind) && Craftable(id)) return MagiaRingRules.Recipe(kind);
            // Handles the pendant, the plain amulet and the enchanted kind, and returns null for
            // uncraftable runes.
            return RecipeFor(kind, id);
        }

        // Runa i rodzaj w jednej liczbie.
        internal static int PackRuneKind(int rune, int kind) => MagiaIronNecklaceRules.Pack(rune, kind);
        /// <summary>
        /// Rune and kind are packed into one int by the necklace rules; these unpack helpers are
        /// their inverse.
        /// </summary>
        internal static int UnpackRune(int v) => MagiaIronNecklaceRules.UnpackRune(v);
        internal static int UnpackKind(int v) => MagiaIronNecklaceRules.UnpackKind(v);

        private static void RegisterPendantText(Dictionary<string, string> pl)
        {
            // Texts for the pendant; the token minus '$' forms the key.
            pl["item_magiaruniczna_wisior"] = "Wisior z brązu";
            pl["item_magiaruniczna_wisior_desc"] = "Brązowy wisior z jedną runą, wytworzony w Kręgu runicznym. Mieści więcej eitru niż amulet (150). Nosi się zamiast amuletu.";
        }

        // Kopia ścieżki amuletu: własny model ze swoim atlasem, własne materiały.
        private static void BuildPendant()
        {
            // Same shared-data setup as Build, applied to the pendant prefab name and token.
            var config = new ItemConfig { Name = PendantToken, Description = "$item_magiaruniczna_wisior_desc", Weight = 0.3f, StackSize = 1 };
            var custom = new CustomItem(PendantPrefabName, "BeltStrength", config);
            var root = custom.ItemPrefab;
            var sh = custom.ItemDrop.m_itemData.m_shared;
            sh.m_itemType = (ItemDrop.ItemData.ItemType)24;     // slot na pas, jak przy amulecie
            sh.m_equipStatusEffect = null;
            sh.m_setStatusEffect = null;
            sh.m_setName = "";
            sh.m_movementModifier = 0f;
            sh.m_maxStackSize = 1;
            sh.m_maxQuality = 1;
            sh.m_useDurability = false;
            sh.m_teleportable = true;
            sh.m_name = PendantToken;
            sh.m_description = "$item_magiaruniczna_wisior_desc";
            var icon = MagiaRuneStation.LoadSprite(ResPIcon);
            if (icon != null) sh.m_icons = new[] { icon };

            for (int i = root.transform.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(root.transform.GetChild(i).gameObject);
            foreach (var c in root.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(c);

            // Split on emission only; PendantGlowTris records the glow triangle count.
            var mesh = SplitGlow(MagiaRuneStation.ReadMrm(ResPMesh, "WisiorZBrazu"));
            var vis = new GameObject("WisiorModel") { layer = root.layer };
            vis.transform.SetParent(root.transform, false);
            vis.transform.localPosition = new Vector3(0f, 0.07f, 0f);
            var mf = vis.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
            // When VertexLit is missing, this reuses BodyMat, which is why Build runs first in
            // OnVanilla.
            MakePendantMaterial();
            var mr = vis.AddComponent<MeshRenderer>();
            mr.sharedMaterials = PMats(true);
            MagiaAmuletWear.BuildTemplate(mesh, PMats(true), KindPendant);   // noszenie jak u amuletu

            // Wisior mały i wąski (dłuższy bok 8 cm) – kolider w rozmiarze modelu, nie amuletu.
            var col = root.AddComponent<BoxCollider>();
            // A 6 × 8 × 4 cm box raised 3.5 cm so it sits on the smaller pendant model.
            col.size = new Vector3(0.06f, 0.08f, 0.04f);
            col.center = new Vector3(0f, 0.035f, 0f);
            root.AddComponent<MagiaAmuletGround>();

            ItemManager.Instance.AddItem(custom);
            PendantRegistered = true;
            MagiaRunicznaPlugin.Log?.LogInfo("Wisior z brązu: dodany (siatka " + (mesh != null ? mesh.vertexCount : 0) + " wierzchołków, blask " + PendantGlowTris + " trójkątów).");
        }

        /// <summary>
        /// Returns [body, lit] or [body, dim] to match the two submeshes.
        /// </summary>
        internal static Material[] PMats(bool lit) => new[] { PBodyMat, lit ? PLitMat : PDimMat };

        /// <summary>
        /// Dispatches by kind. Kinds 0, 2 and unknown kinds get the plain amulet materials.
        /// </summary>
        internal static Material[] MatsFor(int kind, bool lit) =>
            kind == KindIron ? NMats(lit) : kind == KindPendant ? PMats(lit)
            : MagiaRingRules.IsRing(kind) ? RingMatsFor(kind, lit) : Mats(lit);

        /// <summary>
        /// Builds the three pendant materials from one shared albedo texture.
        /// </summary>
        private static void MakePendantMaterial()
        {
            var tex = MagiaPillar.LoadTexture(ResPAlbedo, false);
            var shader = Shader.Find("Legacy Shaders/VertexLit");
            // Fallback: all three slots are the plain amulet body material.
            if (shader == null) { PDimMat = PLitMat = PBodyMat = BodyMat; return; }
            PBodyMat = new Material(shader) { name = "WisiorZBrazu", mainTexture = tex, renderQueue = 2000 };
            PBodyMat.SetColor("_Color", Color.white);
            if (PBodyMat.HasProperty("_Emission")) PBodyMat.SetColor("_Emission", Color.black);
            PLitMat = new Material(shader) { name = "WisiorBlask", mainTexture = tex, renderQueue = 2000 };
            PLitMat.SetColor("_Color", new Color(1f, 0.85f, 0.55f));
            // The lit glow is PendantEmission × 0.8, which is (0.8, 0.576, 0.24).
            if (PLitMat.HasProperty("_Emission")) PLitMat.SetColor("_Emission", PendantEmission * 0.8f);
            PDimMat = new Material(shader) { name = "WisiorBlaskPusty", mainTexture = tex, renderQueue = 2000 };
            PDimMat.SetColor("_Color", new Color(0.8f, 0.7f, 0.55f));
            if (PDimMat.HasProperty("_Emission")) PDimMat.SetColor("_Emission", Color.black);
        }

        /// <summary>
        /// Warm bronze glow colour, read only by MakePendantMaterial.
        /// </summary>
        internal static readonly Color PendantEmission = new Color(1f, 0.72f, 0.30f);
        /// <summary>
        /// Splits the pendant mesh into body (submesh 0) and glow (submesh 1) by the emission
        /// texture's red channel.
        /// </summary>
        internal static Mesh SplitGlow(Mesh m)
        {
            if (m == null) return null;
            var glow = MagiaPillar.LoadTexture(ResPEmis, false, mipmaps: false, cpuReadable: true);
            // A null texture returns the mesh unchanged and leaves PendantGlowTris at 0.
            if (glow == null) return m;
            try
            {
                var uv = m.uv; var tris = m.triangles;
                var body = new List<int>(); var em = new List<int>();
                for (int t = 0; t < tris.Length; t += 3)
                {
                    var center = (uv[tris[t]] + uv[tris[t + 1]] + uv[tris[t + 2]]) / 3f;
                    // The triangle's UV centre is sampled bilinearly, so a triangle on the edge of
                    // a glow area can fall either way.
                    var bucket = glow.GetPixelBilinear(center.x, center.y).r > 0.5f ? em : body;
                    bucket.Add(tris[t]); bucket.Add(tris[t + 1]); bucket.Add(tris[t + 2]);
                }
                m.subMeshCount = 2;
                m.SetTriangles(body, 0);
                m.SetTriangles(em, 1);
                // Glow triangle count, reported only in BuildPendant's log.
                PendantGlowTris = em.Count / 3;
            }
            catch (Exception e) { MagiaLog.Site("MagiaAmulet.SplitGlow", e); }
            finally { UnityEngine.Object.Destroy(glow); }
            return m;
        }
        // --- 0.40.450 / 0.40.451: kolejne rodzaje amuletu – pierścień z czarnego metalu (4) i z brązu (5).
        internal static readonly int[] RingKinds = { 4, 5 };
        /// <summary>
        /// Indexed by kind, with slots 0 to 3 left null. Each filled set holds body, lit and dim at
        /// indices 0, 1 and 2.
        /// </summary>
        internal static readonly Material[][] RingMats = new Material[KindMax + 1][];
        /// <summary>
        /// Glow triangle count per ring kind, written by SplitGlowRing.
        /// </summary>
        internal static readonly int[] RingGlowTris = new int[KindMax + 1];
        /// <summary>
        /// Set per kind once its ring item has been added.
        /// </summary>
        internal static readonly bool[] RingRegistered = new bool[KindMax + 1];

        /// <summary>
        /// Kinds 4 and 5 each read their own switch, and a switch that is not bound yet counts as
        /// on.
        /// </summary>
        internal static bool RingEnabled(int kind)
        {
            switch (kind)
            {
                case 5: return RingBronzeCfg == null || RingBronzeCfg.Value;
                case 4: return RingBlackCfg == null || RingBlackCfg.Value;
            }
            // Any other kind, including non-ring kinds, reads as disabled here.
            return false;
        }
        /// <summary>
        /// Passes the current iron and ring switches to the ring rules, which decide whether a kind
        /// can be crafted now.
        /// </summary>
        internal static bool CraftableKindNow(int kind) =>
            MagiaRingRules.CraftableKind(kind, IronEnabled, RingEnabled(4), RingEnabled(5));
        /// <summary>
        /// Null until BindRings runs.
        /// </summary>
        internal static ConfigEntry<bool> RingBlackCfg, RingBronzeCfg;

        internal static void BindRings(ConfigFile cfg)
        {
            // Both switches live in the synchronised section, are admin-only and default to on.
            RingBlackCfg = cfg.Bind("0 - Ksiega Run (synchronizowane)", "PierscienCzarnyV1", true,
                new ConfigDescription(
                    "0.40.450: Pierścień z czarnego metalu – rodzaj amuletu w Kręgu runicznym (200 eitru, jedna runa; przepis: 3 czarny metal, 1 rubin, 2 drewno Yggdrasil). Domyślnie włączony. Wyłączony = Krąg nie wytwarza nowych, istniejące działają dalej.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            RingBronzeCfg = cfg.Bind("0 - Ksiega Run (synchronizowane)", "PierscienBrazV1", true,
                new ConfigDescription(
                    "0.40.451: Pierścień z brązu – rodzaj amuletu w Kręgu runicznym (100 eitru, jedna runa; przepis: 2 brąz, 1 rdzeń surtlinga). Domyślnie włączony. Wyłączony = Krąg nie wytwarza nowych, istniejące działają dalej.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Maps the two ring tokens to kinds 4 and 5; any other item, or a null item, gives -1.
        /// </summary>
        internal static int RingKindOf(ItemDrop.ItemData it)
        {
            if (it == null || it.m_shared == null) return -1;
            // Tokens are compared exactly, including the leading '$'.
            switch (it.m_shared.m_name)
            {
                case "$item_magiaruniczna_pierscien_czarny": return 4;
                case "$item_magiaruniczna_pierscien_braz": return 5;
            }
            return -1;
        }

        /// <summary>
        /// Display names come from the ring rules. The key for each description is the token minus
        /// '$' with "_desc" added.
        /// </summary>
        private static void RegisterRingText(Dictionary<string, string> pl)
        {
            pl["item_magiaruniczna_pierscien_czarny"] = MagiaRingRules.Name(4);
            pl["item_magiaruniczna_pierscien_czarny_desc"] = "Pierścień z czarnego metalu z jedną runą, wytworzony w Kręgu runicznym. Mieści 200 eitru. Nosi się zamiast amuletu.";
            // The bronze ring texts are added only while kind 5 is listed in RingKinds.
            if (Array.IndexOf(RingKinds, 5) >= 0)
            {
                pl["item_magiaruniczna_pierscien_braz"] = MagiaRingRules.Name(5);
                pl["item_magiaruniczna_pierscien_braz_desc"] = "Pierścień z brązu z jedną runą, wytworzony w Kręgu runicznym. Mieści 100 eitru. Nosi się zamiast amuletu.";
            }
        }

        /// <summary>
        /// Returns a new two-element array from the stored set. When the kind has no set, for
        /// example before MakeRingMaterial or for a non-ring kind, it falls back to the plain
        /// amulet materials.
        /// </summary>
        internal static Material[] RingMatsFor(int kind, bool lit)
        {
            // The bounds check keeps a negative kind or one above KindMax from indexing past the
            // array.
            var set = kind >= 0 && kind < RingMats.Length ? RingMats[kind] : null;
            return set != null ? new[] { set[0], lit ? set[1] : set[2] } : Mats(lit);
        }

        /// <summary>
        /// Same build path as the other kinds. The token, prefab and resource names come from the
        /// ring rules, the weight is 0.2, and the model is scaled 3×.
        /// </summary>
        private static void BuildRing(int kind)
        {
            // The description token is this token with "_desc" added, matching the keys written in
            // RegisterRingText.
            var token = MagiaRingRules.Token(kind);
            var prefab = MagiaRingRules.Prefab(kind);
            var res = MagiaRingRules.ResName(kind);

            // Weight 0.2, lighter than the 0.3 used for the other kinds.
            var config = new ItemConfig { Name = token, Description = token + "_desc", Weight = 0.2f, StackSize = 1 };
            var custom = new CustomItem(prefab, "BeltStrength", config);
            var root = custom.ItemPrefab;
            var sh = custom.ItemDrop.m_itemData.m_shared;
            sh.m_itemType = (ItemDrop.ItemData.ItemType)24;     // slot na pas, jak przy amulecie
            sh.m_equipStatusEffect = null;
            sh.m_setStatusEffect = null;
            sh.m_setName = "";
            sh.m_movementModifier = 0f;
            sh.m_maxStackSize = 1;
            sh.m_maxQuality = 1;
            sh.m_useDurability = false;
            sh.m_teleportable = true;
            sh.m_name = token;
            sh.m_description = token + "_desc";
            var icon = MagiaRuneStation.LoadSprite(MagiaRingRules.Resource(res, "icon.png"));
            if (icon != null) sh.m_icons = new[] { icon };

            for (int i = root.transform.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(root.transform.GetChild(i).gameObject);
            foreach (var c in root.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(c);

            // Both the mesh resource and the mesh name are taken from the ring's resource base
            // name.
            var mesh = SplitGlowRing(MagiaRuneStation.ReadMrm(MagiaRingRules.Resource(res, "mesh"), res), kind);
            var vis = new GameObject(res + "Model") { layer = root.layer };
            vis.transform.SetParent(root.transform, false);
            // Raised higher than the other kinds (10.5 cm against 7 cm).
            vis.transform.localPosition = new Vector3(0f, 0.105f, 0f);
            // 0.40.465: pierścień za mały na palec – siatka 3× większa.
            vis.transform.localScale = Vector3.one * 3f;
            // The same scaled mesh instance is used for both the dropped model and the worn
            // template.
            var mf = vis.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
            MakeRingMaterial(kind);
            var mr = vis.AddComponent<MeshRenderer>();
            mr.sharedMaterials = RingMatsFor(kind, true);
            // The wear template receives the ring materials and the ring kind number directly.
            MagiaAmuletWear.BuildTemplate(mesh, RingMatsFor(kind, true), kind);

            var col = root.AddComponent<BoxCollider>();
            // The box is the model-sized 4 × 4.5 × 2 cm multiplied by 3, so 12 × 13.5 × 6 cm.
            col.size = new Vector3(0.04f, 0.045f, 0.02f) * 3f;      // 0.40.454: dopasowany do modelu powiększonego 3×
            // Centre height is half of 4.5 cm plus 3 cm, which gives 5.25 cm.
            col.center = new Vector3(0f, 0.045f / 2f + 0.03f, 0f);
            root.AddComponent<MagiaAmuletGround>();

            ItemManager.Instance.AddItem(custom);
            // Indexed by kind, so 4 and 5 each set their own flag.
            RingRegistered[kind] = true;
            MagiaRunicznaPlugin.Log?.LogInfo(MagiaRingRules.Name(kind) + ": dodany (siatka " + (mesh != null ? mesh.vertexCount : 0) + " wierzchołków, blask " + RingGlowTris[kind] + " trójkątów).");
        }

        /// <summary>
        /// Builds the body, lit and dim materials for one ring kind and stores them together in
        /// RingMats.
        /// </summary>
        private static void MakeRingMaterial(int kind)
        {
            var res = MagiaRingRules.ResName(kind);
            var tex = MagiaPillar.LoadTexture(MagiaRingRules.Resource(res, "albedo.png"), false);
            var shader = Shader.Find("Legacy Shaders/VertexLit");
            // Fallback: all three slots use the plain amulet body material, which may be null if
            // Build did not manage to create it.
            if (shader == null) { RingMats[kind] = new[] { BodyMat, BodyMat, BodyMat }; return; }
            var body = new Material(shader) { name = res, mainTexture = tex, renderQueue = 2000 };
            body.SetColor("_Color", Color.white);
            if (body.HasProperty("_Emission")) body.SetColor("_Emission", Color.black);
            var lit = new Material(shader) { name = res + "Blask", mainTexture = tex, renderQueue = 2000 };
            lit.SetColor("_Color", new Color(1f, 0.85f, 0.7f));
            // Lit emission is (1, 0.40, 0.28) × 0.8, which is (0.8, 0.32, 0.224).
            if (lit.HasProperty("_Emission")) lit.SetColor("_Emission", new Color(1f, 0.40f, 0.28f) * 0.8f);
            var dim = new Material(shader) { name = res + "BlaskPusty", mainTexture = tex, renderQueue = 2000 };
            dim.SetColor("_Color", new Color(0.8f, 0.7f, 0.65f));
            if (dim.HasProperty("_Emission")) dim.SetColor("_Emission", Color.black);
            // The order body, lit, dim is what RingMatsFor depends on.
            RingMats[kind] = new[] { body, lit, dim };
        }

        /// <summary>
        /// Same emission-red split as SplitGlow, using the emission texture named after this kind.
        /// </summary>
        internal static Mesh SplitGlowRing(Mesh m, int kind)
        {
            if (m == null) return null;
            // The texture path is built from the ring's resource base name plus "emisja.png".
            var glow = MagiaPillar.LoadTexture(MagiaRingRules.Resource(MagiaRingRules.ResName(kind), "emisja.png"), false, mipmaps: false, cpuReadable: true);
            if (glow == null) return m;
            try
            {
                var uv = m.uv; var tris = m.triangles;
                var body = new List<int>(); var em = new List<int>();
                for (int t = 0; t < tris.Length; t += 3)
                {
                    var center = (uv[tris[t]] + uv[tris[t + 1]] + uv[tris[t + 2]]) / 3f;
                    var bucket = glow.GetPixelBilinear(center.x, center.y).r > 0.5f ? em : body;
                    bucket.Add(tris[t]); bucket.Add(tris[t + 1]); bucket.Add(tris[t + 2]);
                }
                m.subMeshCount = 2;
                m.SetTriangles(body, 0);
                m.SetTriangles(em, 1);
                // Stored per kind. Without the texture this count stays 0, which the build log
                // shows.
                RingGlowTris[kind] = em.Count / 3;
            }
            catch (Exception e) { MagiaLog.Site("MagiaAmulet.SplitGlowRing", e); }
            finally { UnityEngine.Object.Destroy(glow); }
            return m;
        }
    }
}
