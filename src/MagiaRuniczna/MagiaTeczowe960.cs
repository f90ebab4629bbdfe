/*
 * Adds a custom wood item, a sapling item, a tree and a set of building pieces, then rewires the
 * tree's loot to give that wood. Register adds the translations, subscribes to two Jotunn events
 * and applies the Harmony patches. OnVanilla builds everything at most once, in a fixed order:
 * items, tree, backfill prefab, pieces, then drops. WireDrops and SetDrop look up the tree and
 * wood prefabs by name, so they must run after those prefabs exist. Verify runs once pieces are
 * registered and only logs what the game scene and ObjectDB can find.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using HarmonyLib;
using Object = UnityEngine.Object;

namespace MagiaRuniczna
{
    // =====================================================================
    // "Drzewo Jotunów" — drzewo o drewnie opalizującym w nocy, sadzonka z
    // uprawiacza, etapowy wzrost, budulec z tego drewna, zrzut przy
    // ścięciu, kontrola świata.
    // =====================================================================
    internal static class MagiaTeczowe960
    {
        /// <summary>
        /// Guards PatchAll so that calling Register a second time does not apply the patches twice.
        /// </summary>
        static bool s_hooked;
        /// <summary>
        /// Set before building starts, so even a build that fails partway is never retried.
        /// </summary>
        static bool s_built;
        /// <summary>
        /// Counts the items whose AddItem and icon step finished without throwing, so it ends
        /// between 0 and 2 and is only reported in the log.
        /// </summary>
        internal static int ItemsMade;
        internal static void Bind(ConfigFile cfg) { }

        internal static void Register()
        {
            try
            {
                // Translations are added before any prefab exists, so the "$..." tokens used by
                // the items and pieces already resolve.
                Loc();
                PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
                Jotunn.Managers.PieceManager.OnPiecesRegistered += Verify;
                // PatchAll with the nested Patches type applies only the attributes inside that
                // class. A patching failure is logged, and the event subscriptions above stay in
                // place.
                if (!s_hooked) { s_hooked = true; try { new Harmony("magiaruniczna.teczowe960").PatchAll(typeof(Patches)); } catch (Exception ex) { MagiaLog.Site("Teczowe960.Harmony", ex); } }
            }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogWarning("Jotunowe drewno: rejestracja " + e.Message); }
        }

        static void Loc()
        {
            var loc = LocalizationManager.Instance.GetLocalization();
            var pl = new Dictionary<string, string>();
            var en = new Dictionary<string, string>();
            pl["item_mr960_teczowe_drewno"] = "Jotunowe drewno";
            en["item_mr960_teczowe_drewno"] = "Jotun Wood";
            pl["item_mr960_teczowe_drewno_desc"] = "Ciemne, opalizujące drewno z Jotunowego Drzewa. W nocy w słojach migoczą cienkie nitki światła.";
            en["item_mr960_teczowe_drewno_desc"] = "Dark, iridescent wood from the Jotun Tree. At night, thin threads of light flicker in the grain.";
            pl["item_mr960_sadzonka_teczowa"] = "Sadzonka Jotunowego Drzewa";
            en["item_mr960_sadzonka_teczowa"] = "Jotun Tree Sapling";
            pl["item_mr960_sadzonka_teczowa_desc"] = "Sadzonka Jotunowego Drzewa. Zasadź ją uprawiaczem; rośnie etapami do pełnego drzewa.";
            en["item_mr960_sadzonka_teczowa_desc"] = "A sapling of the Jotun Tree. Plant it with the cultivator; it grows in stages to a full tree.";
            pl["piece_mr960_teczowe_drzewo"] = "Jotunowe Drzewo"; en["piece_mr960_teczowe_drzewo"] = "Jotun Tree";
            pl["piece_mr960_desc"] = "Budulec z Jotunowego drewna. Ciemne, opalizujące słoje; w nocy migoczą cienkie nitki światła.";
            en["piece_mr960_desc"] = "Building pieces of Jotun Wood. Dark iridescent grain; at night thin threads of light flicker.";
            // Each piece rule adds its token key to both tables. Because this uses indexer
            // assignment, a key repeated in the rules overwrites the earlier text instead of
            // throwing.
            foreach (var e in MagiaTeczowe960Rules.Pieces) { pl[e.TokenKey] = e.Pl; en[e.TokenKey] = e.En; }
            loc.AddTranslation("Polish", pl);
            loc.AddTranslation("English", MagiaLoc951.EnglishTable(pl, en));
        }

        static void OnVanilla()
        {
            // Unsubscribing first stops this handler from running again if the event fires later.
            // s_built covers the case where it is subscribed more than once.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            if (s_built) return;
            s_built = true;
            try
            {
                MakeItems();
                MagiaTeczoweDrzewo960.Build();
                // Has its own try, so a failed backfill prefab is logged and the pieces and drops
                // are still built.
                try { MagiaTeczoweBackfill965.EnsurePrefab(); } catch (Exception ex) { MagiaLog.Site("Teczowe965.PrefabBuild", ex); }
                MagiaTeczoweBudowle960.Build();
                WireDrops();
                var dir = MagiaTeczoweGlb960.Dir();
                // Shows the asset directory, or a missing marker when it is null or absent, next
                // to the counts. For example, "przedmioty 2, budowle 10/12" would mean two pieces
                // did not register.
                MagiaRunicznaPlugin.Log?.LogInfo("Jotunowe drewno: zasoby " + (dir != null && Directory.Exists(dir) ? dir : "BRAK katalogu assets/teczowe960")
                    + ", przedmioty " + ItemsMade + ", drzewa " + MagiaTeczoweDrzewo960.TreesMade
                    + ", budowle " + MagiaTeczoweBudowle960.Registered + "/" + MagiaTeczowe960Rules.Pieces.Length);
            }
            catch (Exception e) { MagiaLog.Site("Teczowe960.OnVanilla", e); }
        }

        static void MakeItems()
        {
            try
            {
                // Cloned from FineWood, so the wood starts with that item's model and data; only
                // the name, description, weight 2 and stack 50 are overridden.
                var wood = new CustomItem("MagiaRuniczna_TeczoweDrewno", "FineWood",
                    new ItemConfig { Name = "$item_mr960_teczowe_drewno", Description = "$item_mr960_teczowe_drewno_desc", Weight = 2f, StackSize = 50 });
                ItemManager.Instance.AddItem(wood);
                // Runs after AddItem. It swallows its own exceptions, so a failed icon still lets
                // ItemsMade count the item.
                OwnIcon988(wood, "MR995_IkonaDrewno");
                ItemsMade++;
            }
            catch (Exception e) { MagiaLog.Site("Teczowe960.Drewno", e); }
            // Kept in a separate try so that a failure while creating the wood does not stop the
            // sapling.
            try
            {
                // The sapling clones the first seed item that the game has. With none present it
                // becomes a FineWood clone with the sapling's name.
                string donor = SeedDonor();
                var sap = new CustomItem("MagiaRuniczna_SadzonkaTeczowa", donor,
                    new ItemConfig { Name = "$item_mr960_sadzonka_teczowa", Description = "$item_mr960_sadzonka_teczowa_desc", Weight = 0.5f, StackSize = 20 });
                ItemManager.Instance.AddItem(sap);
                OwnIcon988(sap, "MR995_IkonaSadzonka");
                ItemsMade++;
            }
            catch (Exception e) { MagiaLog.Site("Teczowe960.Sadzonka", e); }
        }

        /// <summary>
        /// Przedmiot dziedziczy wizualia dawcy, więc materiał jego
        /// rendererów zostaje podmieniony na drewno, a ikoną staje się
        /// zdjęcie modelu; gdy się nie uda — próbka ikony dawcy.
        /// </summary>
        static void OwnIcon988(CustomItem item, string name)
        {
            try
            {
                // Leaves the item untouched when any link in the chain down to the shared data is
                // missing.
                if (item == null || item.ItemDrop == null || item.ItemDrop.m_itemData == null || item.ItemDrop.m_itemData.m_shared == null) return;
                var sh = item.ItemDrop.m_itemData.m_shared;
                var go = item.ItemDrop.gameObject;
                var wood = MagiaTeczoweMat960.Wood(null);
                if (wood != null && go != null)
                {
                    // Passing true also reaches inactive child renderers. Particle renderers are
                    // skipped so that effects keep their own materials.
                    foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                        if (r != null && !(r is ParticleSystemRenderer)) r.sharedMaterial = wood;
                }
                Sprite icon = MagiaTeczoweIkona988.FromModel(go, name);
                // Z modelu nie wyszło? Próbka ikony dawcy.
                if (icon == null) icon = MagiaTeczoweIkona988.SampleWood(sh.m_icons != null && sh.m_icons.Length > 0 ? sh.m_icons[0] : null, name);
                // Replaces the whole icon array with one sprite. If both the model shot and the
                // sample fail, the donor's icons stay.
                if (icon != null) sh.m_icons = new[] { icon };
            }
            catch (Exception e) { MagiaLog.Site("Tecz995.Ikona", e); }
        }

        /// <summary>
        /// Pierwszy przedmiot-ziarno z listy, którego prefab istnieje i ma
        /// ItemDrop; 'FineWood' jako ostatnia deska ratunku.
        /// </summary>
        static string SeedDonor()
        {
            // The order sets priority: the first candidate whose prefab exists and carries an
            // ItemDrop wins.
            var cands = new[] { "BeechSeeds", "Acorn", "FirCone", "PineCone", "BirchSeeds" };
            for (int i = 0; i < cands.Length; i++)
            {
                // An exception on one candidate is logged and the loop moves on to the next,
                // rather than aborting the search.
                try { var p = PrefabManager.Instance.GetPrefab(cands[i]); if (p != null && p.GetComponent<ItemDrop>() != null) return cands[i]; }
                catch (Exception e) { MagiaLog.Site("Teczowe960.SeedDonor", e); }
            }
            return "FineWood";
        }

        /// <summary>Łup z drzewa Jotunów i młodego drzewa — bez nasion dawcy.</summary>
        static void WireDrops()
        {
            try
            {
                foreach (string treeName in new[] { "MagiaRuniczna_TeczoweDrzewo", "MagiaRuniczna_TeczoweDrzewoMlode" })
                {
                    var go = PrefabManager.Instance.GetPrefab(treeName);
                    // A tree prefab that was not built is skipped, so the other tree is still
                    // wired.
                    if (go == null) continue;
                    // The full tree yields 12 logs of wood and the young tree 4.
                    int logs = treeName == "MagiaRuniczna_TeczoweDrzewo" ? 12 : 4;
                    var tb = go.GetComponent<TreeBase>();
                    // Dziedziczone tabele łupu mogą zawierać nasiona dawcy
                    // — usuń je z tabel.
                    StripDonorSeeds(go);
                    // The rule receives whether the tree has a TreeBase with a log prefab. A young
                    // tree without TreeBase passes false, and the rule's answer alone decides
                    // whether SetDrop runs.
                    if (MagiaTeczoweKlodaRules.DrzewoDajeDrewno(tb != null && tb.m_logPrefab != null))
                        SetDrop(go, "MagiaRuniczna_TeczoweDrewno", logs);
                }
            }
            catch (Exception e) { MagiaLog.Site("Teczowe960.WireDrops", e); }
        }

        static void StripDonorSeeds(GameObject go)
        {
            int removed = 0;
            // Walks every component on the object and its children, including inactive ones, and
            // reflects over all instance fields, public and private, to find loot tables wherever
            // they are stored.
            foreach (var comp in go.GetComponentsInChildren<Component>(true))
            {
                if (comp == null) continue;
                foreach (var f in comp.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (f.FieldType != typeof(DropTable)) continue;
                    try
                    {
                        var dt = f.GetValue(comp) as DropTable;
                        if (dt == null || dt.m_drops == null) continue;
                        // Removes entries whose item name contains "Seed", "Cone" or "Acorn",
                        // ignoring case, so "BeechSeeds" and "PineCone" both go. Entries with a
                        // null item are kept.
                        removed += dt.m_drops.RemoveAll(d => d.m_item != null && (d.m_item.name.IndexOf("Seed", StringComparison.OrdinalIgnoreCase) >= 0
                            || d.m_item.name.IndexOf("Cone", StringComparison.OrdinalIgnoreCase) >= 0
                            || d.m_item.name.IndexOf("Acorn", StringComparison.OrdinalIgnoreCase) >= 0));
                    }
                    catch (Exception e) { MagiaLog.Site("Teczowe960.StripSeeds", e); }
                }
            }
            // Logs the total removed across all tables. A count of 0 means no seed entries were
            // found.
            MagiaRunicznaPlugin.Log?.LogInfo("Drzewo Jotunów: usunięto nasiona dawcy z łupu " + go.name + ": " + removed);
        }

        static void SetDrop(GameObject go, string item, int n)
        {
            var p = PrefabManager.Instance.GetPrefab(item);
            // If the wood prefab or its ItemDrop is missing, the tree's tables are left as
            // StripDonorSeeds left them.
            if (p == null) return;
            var d = p.GetComponent<ItemDrop>();
            if (d == null) return;
            foreach (var comp in go.GetComponentsInChildren<Component>(true))
            {
                if (comp == null) continue;
                var fields = comp.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                for (int i = 0; i < fields.Length; i++)
                {
                    // Matches on the type's name rather than on type equality, so any field whose
                    // type is named DropTable qualifies.
                    if (fields[i].FieldType.Name != "DropTable") continue;
                    try
                    {
                        var val = fields[i].GetValue(comp);
                        // A null table is created and written back, so the component gets a table
                        // to fill.
                        if (val == null) { val = Activator.CreateInstance(fields[i].FieldType); fields[i].SetValue(comp, val); }
                        var vt = val.GetType();
                        // Tries both list field names. Without either one, or without a generic
                        // element type, this table is skipped.
                        var ltField = vt.GetField("m_drops") ?? vt.GetField("m_dropItems");
                        if (ltField == null) continue;
                        var lt = ltField.GetValue(val);
                        var elem = ltField.FieldType.IsGenericType ? ltField.FieldType.GetGenericArguments()[0] : null;
                        if (lt == null || elem == null) continue;
                        // Clears the list, so afterwards the table holds only the single wood
                        // entry added below.
                        lt.GetType().GetMethod("Clear")?.Invoke(lt, null);
                        var entry = Activator.CreateInstance(elem);
                        foreach (var ef in elem.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                        {
                            // Fields are matched by name fragments: a GameObject field whose name
                            // contains "item" gets the prefab, and an ItemDrop field gets its
                            // component.
                            if (ef.Name.IndexOf("item", StringComparison.OrdinalIgnoreCase) >= 0 && ef.FieldType == typeof(GameObject)) ef.SetValue(entry, p);
                            if (ef.FieldType == typeof(ItemDrop) && ef.Name.IndexOf("item", StringComparison.OrdinalIgnoreCase) >= 0) ef.SetValue(entry, d);
                            // Minimum and maximum stack are both set to n, giving a fixed range,
                            // for example 12..12 for the full tree.
                            if (ef.Name.IndexOf("stackMin", StringComparison.OrdinalIgnoreCase) >= 0 || ef.Name == "m_stackMin") ef.SetValue(entry, n);
                            if (ef.Name.IndexOf("stackMax", StringComparison.OrdinalIgnoreCase) >= 0 || ef.Name == "m_stackMax") ef.SetValue(entry, n);
                            // Any float named like a weight, or m_chance, is set to 1.
                            if ((ef.Name.IndexOf("weight", StringComparison.OrdinalIgnoreCase) >= 0 || ef.Name == "m_weight" || ef.Name == "m_chance") && ef.FieldType == typeof(float)) ef.SetValue(entry, 1f);
                        }
                        // Add is looked up on the field's declared list type and called with the
                        // one new entry.
                        ltField.FieldType.GetMethod("Add")?.Invoke(lt, new[] { entry });
                    }
                    catch (Exception e) { MagiaLog.Site("Teczowe960.SetDrop", e); }
                }
            }
        }

        /// <summary>Kontrola świata: drzewo, drewno i sadzonka istnieją, budowle zarejestrowane.</summary>
        static void Verify()
        {
            try
            {
                // Returns without logging until a scene exists, because the piece and tree lookups
                // go through ZNetScene.
                if (ZNetScene.instance == null) return;
                int pieces = 0;
                foreach (var e in MagiaTeczowe960Rules.Pieces)
                    if (ZNetScene.instance.GetPrefab(e.Prefab) != null) pieces++;
                bool tree = ZNetScene.instance.GetPrefab("MagiaRuniczna_TeczoweDrzewo") != null;
                bool sap = ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab("MagiaRuniczna_SadzonkaTeczowa") != null;
                bool wood = ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab("MagiaRuniczna_TeczoweDrewno") != null;
                MagiaRunicznaPlugin.Log?.LogInfo("Jotunowe drewno: kontrola świata: drzewo " + (tree ? "OK" : "BRAK") + ", drewno " + (wood ? "OK" : "BRAK")
                    + ", sadzonka " + (sap ? "OK" : "BRAK") + ", budowle " + pieces + "/" + MagiaTeczowe960Rules.Pieces.Length
                    + (MagiaTeczoweBudowle960.Missing > 0 ? "; brakujące źródła: " + string.Join(", ", MagiaTeczoweBudowle960.MissingNames.ToArray()) : ""));
            }
            catch (Exception e) { MagiaLog.Site("Teczowe960.Verify", e); }
        }

        static class Patches
        {
            /// <summary>
            /// ZNetScene.Destroy — przed zniszczeniem drzewa powiadamia
            /// jego komponent ścinania.
            /// </summary>
            [HarmonyPatch(typeof(ZNetScene), "Destroy", new[] { typeof(GameObject) })]
            [HarmonyPrefix]
            static void ZnsDestroy966(GameObject go)
            {
                try
                {
                    if (go == null) return;
                    var mc = go.GetComponent<MagiaTeczoweChop960>();
                    // Only objects that carry the chop component are notified; any other destroyed
                    // object passes through untouched.
                    if (mc != null) mc.OnKilledByOwner966();
                }
                catch (Exception e) { MagiaLog.Site("Teczowe966.ZnsDestroy", e); }
            }

            [HarmonyPatch(typeof(TreeBase), "Damage")]
            [HarmonyPostfix]
            static void TreeDamage(TreeBase __instance, HitData hit)
            {
                try
                {
                    if (__instance == null) return;
                    // Trees without the chop component are ignored, so vanilla trees trigger
                    // nothing.
                    if (__instance.GetComponent<MagiaTeczoweChop960>() == null) return;
                    // Uses the hit point, or the tree's own position when there is no hit or the
                    // point is the zero vector. This runs as a postfix, after the original Damage
                    // method.
                    MagiaTeczowePaintDrops962.Watch(hit != null && hit.m_point != Vector3.zero ? hit.m_point : __instance.transform.position, 8.0f, 6.0f);
                }
                catch (Exception e) { MagiaLog.Site("Teczowe960.TreeDmg", e); }
            }
        }
    }
}
