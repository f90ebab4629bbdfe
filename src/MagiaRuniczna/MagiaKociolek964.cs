/*
 * Adds the brewing recipes of the MagiaRuniczna_Kociolek944 cauldron to the Jotunn crafting window
 * and lets the cauldron pay for ingredients from nearby chests. MagiaKociolek964Recipes builds the
 * recipes from the catalog and patches InventoryGui and Player through Harmony. With those
 * patches, pressing craft at the cauldron starts a brew instead of making the item, the recipe
 * list at the cauldron keeps only station recipes, and the description shows the Essence cost when
 * the flow mode is on. MagiaKociolek967Chests counts and takes materials from chests, with a short
 * count cache, and Pay records every bite it takes so that a payment that falls short can be
 * returned to where it came from.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 966: receptury Kociołka 944 w oknie rzemiosła Jotunn, na stacji prefabu
    /// MagiaRuniczna_Kociolek944. DoCrafting na tej stacji startuje warzenie zamiast produkcji,
    /// a opis przepisu pokazuje koszt Esencji, gdy przepływ jest włączony.
    /// </summary>
    internal static class MagiaKociolek964Recipes
    {
        /// <summary>
        /// Used twice: as the CraftingStation of every added recipe, and to recognise the cauldron
        /// in AvailablePost164 after MagiaMlotek4209Rules.Orig is applied to the station's prefab
        /// name.
        /// </summary>
        internal const string StationPrefab = "MagiaRuniczna_Kociolek944";
        internal const string EssPrefab = "MagiaRuniczna_Esencja";
        /// <summary>
        /// s_h doubles as the "already patched" flag for Register. s_added makes AddRecipes run to
        /// completion at most once; it is set only after the whole recipe loop has finished.
        /// </summary>
        private static bool s_added; private static Harmony s_h;
        /// <summary>
        /// These counters are not reset when recipes are built, so SkippedNames966 collects one
        /// "Id:prefab" entry per catalog recipe that was dropped.
        /// </summary>
        internal static int Added966, Skipped966; internal static readonly List<string> SkippedNames966 = new List<string>();
        /// <summary>
        /// Reflection handles cached on the first UpdateRecipePost966 call that reaches them, so
        /// later refreshes skip the lookup.
        /// </summary>
        private static System.Reflection.FieldInfo s_selF, s_descF;
        private static System.Reflection.PropertyInfo s_textP;

        internal static void Register()
        {
            try
            {
                // A second call returns here without patching again, so each patch is applied only
                // once.
                if (s_h != null) return;
                s_h = new Harmony("magiaruniczna.kociolek964");
                // DoCrafting is looked up with both public and non-public instance flags, so it is
                // found whatever its access level; if it is missing, the brew hook is simply not
                // installed.
                var craft = typeof(InventoryGui).GetMethod("DoCrafting", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                // As a Harmony prefix, DoCraftPrefix runs before DoCrafting and can stop it by
                // returning false.
                if (craft != null) s_h.Patch(craft, prefix: new HarmonyMethod(typeof(MagiaKociolek964Recipes), "DoCraftPrefix"));
                var upd = AccessTools.Method(typeof(InventoryGui), "UpdateRecipe");
                if (upd != null) s_h.Patch(upd, postfix: new HarmonyMethod(typeof(MagiaKociolek964Recipes), "UpdateRecipePost966"));
                var av = AccessTools.Method(typeof(Player), "GetAvailableRecipes");
                // The postfix receives the result list by ref and edits it in place, after the
                // game has filled it.
                if (av != null) s_h.Patch(av, postfix: new HarmonyMethod(typeof(MagiaKociolek964Recipes), "AvailablePost164"));
            }
            catch (Exception e) { MagiaLog.Site("Kociolek964.Reg", e); }
        }

        private static void AvailablePost164(Player __instance, ref List<Recipe> available)
        {
            try
            {
                // Only the local player's list is filtered; other players and a null list pass
                // through unchanged.
                if (__instance == null || __instance != Player.m_localPlayer || available == null) return;
                var st = __instance.GetCurrentCraftingStation();
                // Applies only when the current station, after Orig resolves its prefab name, is
                // the cauldron prefab; at any other station the list stays untouched.
                if (st == null || st.gameObject == null || MagiaMlotek4209Rules.Orig(Utils.GetPrefabName(st.gameObject)) != StationPrefab) return;
                // Drops null recipes and recipes with no crafting station, so at the cauldron the
                // window lists only station-bound recipes such as the ones AddRecipes adds.
                available.RemoveAll(r => r == null || r.m_craftingStation == null);
            }
            catch (Exception e) { MagiaLog.Site("Kociolek164.Available", e); }
        }

        private static bool Exists(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            // Własne prefaby (poza miksturami) uznawane za istniejące bez pytania PrefabManagera.
            if (prefab.StartsWith("MagiaRuniczna_", StringComparison.Ordinal) && !prefab.StartsWith("MagiaRuniczna_Mikstura", StringComparison.Ordinal)) return true;
            // All other names, potions included, count as existing only if PrefabManager returns a
            // prefab. For example, "MagiaRuniczna_Kociolek944" is accepted at once, while
            // "MagiaRuniczna_Mikstura…" must be found there. An exception is logged and treated as
            // missing.
            try { return PrefabManager.Instance.GetPrefab(prefab) != null; } catch (Exception e) { MagiaLog.Site("Kociolek966.Exists " + prefab, e); return false; }
        }

        private static Dictionary<string, string> FermenterMap()
        {
            var map = new Dictionary<string, string>();
            try
            {
                var fm = PrefabManager.Instance.GetPrefab("fermenter");
                var comp = fm != null ? fm.GetComponent<Fermenter>() : null;
                // The map is keyed by the fermenter's output name and holds its input name, so a
                // finished mead's prefab leads back to its base. Entries with a null side are
                // skipped, and a later duplicate output overwrites an earlier one.
                if (comp != null && comp.m_conversion != null)
                    foreach (var cv in comp.m_conversion)
                        if (cv != null && cv.m_from != null && cv.m_to != null)
                            map[cv.m_to.gameObject.name] = cv.m_from.gameObject.name;
            }
            catch (Exception e) { MagiaLog.Site("Kociolek966.Fermenter", e); }
            return map;
        }

        /// <summary>Poprawia bazy miodów w katalogu; baza z konwersji fermentera ma pierwszeństwo.</summary>
        private static void FixMeadBases()
        {
            var fp = FermenterMap();
            for (int mi = 0; mi < MagiaKociolek944Catalog.Meads.Length; mi++)
            {
                // Works on the catalog element through a ref, so the change to BasePrefab below
                // lands in the shared catalog array and not in a copy.
                ref var mead = ref MagiaKociolek944Catalog.Meads[mi];
                var fixedBase = MagiaRules966.FixMeadBase(mead.BasePrefab);
                string fromFermenter;
                if (fp.TryGetValue(mead.Prefab, out fromFermenter) && !string.IsNullOrEmpty(fromFermenter)) fixedBase = fromFermenter;
                if (fixedBase == mead.BasePrefab) continue;
                MagiaRunicznaPlugin.Log?.LogInfo("Kociołek 966: baza " + mead.Prefab + ": " + mead.BasePrefab + " → " + fixedBase);
                mead.BasePrefab = fixedBase;
                // The first ingredient slot is written with the new base too, so the recipe
                // requirement built later in AddRecipes uses the same base.
                if (mead.IngPrefabs != null && mead.IngPrefabs.Length > 0) mead.IngPrefabs[0] = fixedBase;
            }
        }

        internal static void AddRecipes()
        {
            if (s_added) return;
            try
            {
                // Runs before the Exists checks below, which look potion prefabs up in
                // PrefabManager instead of assuming they exist.
                MagiaMikstury944.SpawnNow();
                FixMeadBases();
                // If the flow switch throws, esFlow stays false and Essence is then listed as a
                // window requirement.
                bool esFlow = false; try { esFlow = MagiaEnergyKociolek953.On; } catch (Exception e) { MagiaLog.Site("Kociolek966.FlowOn", e); }
                int added = 0; var all = MagiaKociolek944Catalog.All();
                for (int i = 0; i < all.Count; i++)
                {
                    var r = all[i]; if (string.IsNullOrEmpty(r.Prefab)) continue;
                    string missing = null;
                    if (!Exists(r.Prefab)) missing = r.Prefab;
                    var reqs = new List<RequirementConfig>();
                    // The loop stops at the shorter of IngPrefabs and IngCounts, so extra entries
                    // in the longer array are ignored.
                    if (r.IngPrefabs != null) for (int k = 0; k < r.IngPrefabs.Length && k < r.IngCounts.Length; k++)
                    {
                        // Ingredients with an empty name or a count of zero or less are left out
                        // instead of blocking the recipe.
                        if (string.IsNullOrEmpty(r.IngPrefabs[k]) || r.IngCounts[k] <= 0) continue;
                        // Only the first missing prefab, output first and then ingredients in
                        // order, is kept for the skip record.
                        if (missing == null && !Exists(r.IngPrefabs[k])) missing = r.IngPrefabs[k];
                        reqs.Add(new RequirementConfig(r.IngPrefabs[k], r.IngCounts[k], 0, true));
                    }
                    // Esencja do okna doliczana tylko, gdy przepływ wyłączony (inaczej pobiera ją warzenie)
                    int cost = MagiaKociolek944Rules.EssenceOf(r.Id);
                    if (MagiaRules966.EssenceAsRequirement(cost, esFlow)) reqs.Add(new RequirementConfig(EssPrefab, cost, 0, true));

                    // The skip comes only after the requirements are built, so a recipe with any
                    // missing prefab is dropped whole and never reaches ItemManager.
                    if (missing != null) { Skipped966++; SkippedNames966.Add(r.Id + ":" + missing); continue; }
                    var rc = new RecipeConfig();
                    rc.Name = MagiaRules966.RecipeName(r.Id);
                    rc.Item = r.Prefab;
                    // Zero or negative counts fall back to 1; for example, OutCount 0 gives Amount
                    // 1, and MinLevel 0 below likewise gives level 1.
                    rc.Amount = r.OutCount > 0 ? r.OutCount : 1;
                    rc.CraftingStation = StationPrefab;
                    rc.MinStationLevel = r.MinLevel > 0 ? r.MinLevel : 1;
                    rc.Requirements = reqs.ToArray();
                    var rec = new CustomRecipe(rc);
                    if (ItemManager.Instance.AddRecipe(rec)) added++;
                }
                // Added966 counts only the recipes that ItemManager accepted, which can be fewer
                // than all.Count minus the skipped ones.
                s_added = true; Added966 = added;
                MagiaRunicznaPlugin.Log?.LogInfo("Kociołek 966: przepisy w oknie rzemiosła " + added + "/" + all.Count +
                    " (stacja " + StationPrefab + ", Esencja jako wymóg okna: " + (esFlow ? "nie – przepływ włączony" : "tak") + ")" +
                    (Skipped966 > 0 ? "; pominięte (brak prefabu): " + string.Join(", ", SkippedNames966.ToArray()) : ""));
            }
            catch (Exception e) { MagiaLog.Site("Kociolek964.Recipes", e); }
        }

        private static int IdOf(Recipe recipe)
        {
            // Zero means "not a cauldron recipe", and every caller treats an id of 0 or less as a
            // reason to leave the game's own behaviour alone.
            if (recipe == null) return 0;
            int id;
            // A recipe name that parses as one of ours gives the id directly; otherwise the
            // crafted item is matched against the catalog by prefab name.
            if (MagiaRules966.TryParseRecipeId(recipe.name, out id)) return id;
            if (recipe.m_item == null) return 0;
            var name = recipe.m_item.gameObject != null ? recipe.m_item.gameObject.name : recipe.m_item.name;
            // Strips the "(Clone)" suffix, so "X(Clone)" becomes "X" and can match the catalog's
            // prefab "X".
            if (name != null && name.EndsWith("(Clone)")) name = name.Replace("(Clone)", "").Trim();
            var all = MagiaKociolek944Catalog.All();
            // The first catalog entry with that prefab wins when several share it.
            for (int i = 0; i < all.Count; i++) if (all[i].Prefab == name) return all[i].Id;
            return 0;
        }

        /// <summary>Prefix DoCrafting: przepis z naszej stacji → warzenie, bez produkcji.</summary>
        private static bool DoCraftPrefix(Player player)
        {
            try
            {
                // Returning true lets the normal DoCrafting run, which is what happens for remote
                // players, stations that are not the cauldron, and unknown recipes.
                if (player == null || player != Player.m_localPlayer) return true;
                var st = player.GetCurrentCraftingStation();
                if (st == null) return true;
                // The cauldron component can sit on the station object itself or on one of its
                // parents.
                var kc = st.GetComponent<MagiaKociolek944>() ?? st.GetComponentInParent<MagiaKociolek944>();
                if (kc == null) return true;
                var gui = InventoryGui.instance; if (gui == null) return true;
                // m_craftRecipe is read through reflection because it is not exposed publicly; if
                // the field is missing, the id becomes 0 and crafting goes ahead as usual.
                var crf = typeof(InventoryGui).GetField("m_craftRecipe", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                int id = IdOf(crf != null ? crf.GetValue(gui) as Recipe : null);
                if (id <= 0) return true;
                // After a successful start, the window closes and the player is detached from the
                // station, so the brew is not started again.
                if (kc.TryStartBrew(player, id))
                {
                    try { gui.Hide(); } catch (Exception e) { MagiaLog.Site("Kociolek964.Hide", e); }
                    player.SetCraftingStation(null);
                }
                // Returns false even when TryStartBrew fails, so a cauldron recipe never falls
                // through to normal production; the window simply stays open.
                return false;
            }
            catch (Exception e) { MagiaLog.Site("Kociolek964.DoCraft", e); return true; }
        }

        private static void UpdateRecipePost966(InventoryGui __instance, Player player)
        {
            try
            {
                // Runs after every UpdateRecipe call, but only changes anything at a cauldron
                // while the flow mode is on; with flow off, Essence already appears as a normal
                // requirement.
                if (__instance == null || player == null) return;
                var st = player.GetCurrentCraftingStation();
                if (st == null || (st.GetComponent<MagiaKociolek944>() == null && st.GetComponentInParent<MagiaKociolek944>() == null)) return;
                bool esFlow = false; try { esFlow = MagiaEnergyKociolek953.On; } catch (Exception e) { MagiaLog.Site("Kociolek966.FlowOn2", e); }
                if (!esFlow) return;

                if (s_selF == null) s_selF = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
                if (s_descF == null) s_descF = AccessTools.Field(typeof(InventoryGui), "m_recipeDecription");
                if (s_selF == null || s_descF == null) return;
                var sel = s_selF.GetValue(__instance); if (sel == null) return;
                var rp = sel.GetType().GetProperty("Recipe");
                // The selected entry's type is read by reflection, with Recipe taken from a
                // property if there is one and otherwise from a field of that name.
                var recipe = rp != null ? rp.GetValue(sel, null) as Recipe : (sel.GetType().GetField("Recipe") != null ? sel.GetType().GetField("Recipe").GetValue(sel) as Recipe : null);
                // Both checks must pass: a recipe matched only by item prefab, whose name does not
                // parse, gets no cost line, and the id used is the one from the parsed name.
                int id = IdOf(recipe); if (id <= 0 || !MagiaRules966.TryParseRecipeId(recipe.name, out id)) return;
                int cost = MagiaKociolek944Rules.EssenceOf(id); if (cost <= 0) return;
                var text = s_descF.GetValue(__instance); if (text == null) return;
                if (s_textP == null) s_textP = text.GetType().GetProperty("text");
                if (s_textP == null) return;
                var cur = s_textP.GetValue(text, null) as string ?? "";
                var tail = MagiaLang.L("\n\n<color=orange>Koszt: " + cost + " Esencji – albo przepływ, gdy brak Esencji (pobierany przy warzeniu).</color>",
                    "\n\n<color=orange>Cost: " + cost + " Essence – or flow when you have no Essence (taken when brewing).</color>");
                // Keeps the cost line from being added a second time when the text still ends with
                // it from an earlier refresh.
                if (cur.EndsWith(tail)) return;
                s_textP.SetValue(text, cur + tail, null);
            }
            catch (Exception e) { MagiaLog.Once("kociolek966.desc", "Kociołek 966: opis kosztu – " + e.Message, BepInEx.Logging.LogLevel.Warning); }
        }
    }

    /// <summary>
    /// 967: surowce Kociołka 944 pobierane także ze skrzyń w pobliżu – przez Craft From Containers,
    /// a bez niego przez Wspólne Skrzynie. Pobrane części są notowane i zwracane do źródła,
    /// jeśli płatność się nie domknie.
    /// </summary>
    internal static class MagiaKociolek967Chests
    {
        internal const string LogPrefix = "Skrzynie 967: ";
        /// <summary>
        /// A shared empty list returned whenever chests are off or lookup fails; callers only
        /// enumerate it, never add to it.
        /// </summary>
        private static readonly List<Container> s_empty = new List<Container>();

        internal static bool On
        {
            get
            {
                try
                {
                    // An explicit off setting wins; when that setting is absent or on, chests
                    // count as on if either integration is available.
                    if (MagiaBookInventory.UseCraftFromContainers != null && !MagiaBookInventory.UseCraftFromContainers.Value) return false;
                    return MagiaCraftFromContainers.Present || MagiaRuniczna.WspolneSkrzynie.CraftZeSkrzyn.Active;
                }
                catch (Exception e) { MagiaLog.Site("Kociolek967.On", e); return false; }
            }
        }

        private static List<Container> Chests(Player p)
        {
            if (p == null || !On) return s_empty;
            // Craft From Containers is preferred, searched around the player's position; Wspólne
            // Skrzynie is used only when it is absent.
            try { return MagiaCraftFromContainers.Present ? MagiaCraftFromContainers.Nearby(p.transform.position) : MagiaRuniczna.WspolneSkrzynie.CraftZeSkrzyn.Near(p); }
            catch (Exception e) { MagiaLog.Site("Kociolek967.Chests", e); return s_empty; }
        }

        private static bool Matches(ItemDrop.ItemData it, string shared, string prefab)
        {
            if (it == null) return false;
            // An item matches on its shared name, or otherwise on its drop prefab name with any
            // "(Clone)" suffix removed. A null or empty key is never compared.
            if (it.m_shared != null && !string.IsNullOrEmpty(shared) && it.m_shared.m_name == shared) return true;
            var dp = it.m_dropPrefab;
            return dp != null && !string.IsNullOrEmpty(prefab) && (dp.name == prefab || dp.name.Replace("(Clone)", "").Trim() == prefab);
        }

        private static int CountIn(Inventory inv, string shared, string prefab)
        {
            if (inv == null) return 0;
            int n = 0;
            // Adds whole stack sizes, so three matching stacks of 5, 10 and 2 give 17.
            foreach (var it in inv.GetAllItems()) if (Matches(it, shared, prefab)) n += it.m_stack;
            return n;
        }

        /// <summary>Ile surowca da się wziąć ze skrzyń w pobliżu.</summary>
        internal static int Count(Player p, string shared, string prefab)
        {
            int n = 0;
            // Read once per count so that every chest is judged by the same leave-one setting.
            bool leaveOne = MagiaCraftFromContainers.LeaveOne;
            foreach (var c in Chests(p))
            {
                // Usable is applied to each chest's total on its own, so any leave-one rule works
                // per chest and not on the combined amount.
                try { if (c != null && MagiaBookInventory.ChestTakeable(c, false)) n += MagiaKociolek967Rules.Usable(CountIn(c.GetInventory(), shared, prefab), leaveOne); }
                catch (Exception e) { MagiaLog.Site("Kociolek967.Count", e); }
            }
            return n;
        }

        /// <summary>Zabiera surowiec ze skrzyń, od końca inwentarza; każde pobranie notowane do zwrotu.</summary>
        internal static int Take(Player p, string shared, string prefab, int amount, List<MagiaBookInventory.RefundBite> bites = null)
        {
            // Returns the number of items actually taken, which can be less than amount; callers
            // compare it with what they asked for.
            if (p == null || amount <= 0 || !On) return 0;
            int need = amount;
            bool leaveOne = MagiaCraftFromContainers.LeaveOne;
            // InvGuard stays raised for the whole removal and is lowered in finally, so it is
            // balanced even when a chest throws.
            MagiaBookInventory.InvGuard++;
            try
            {
                foreach (var c in Chests(p))
                {
                    if (need <= 0) break;
                    try
                    {
                        if (c == null || !MagiaBookInventory.ChestTakeable(c, true)) continue;
                        var from = c.GetInventory(); if (from == null) continue;
                        // Each chest's share is limited by what is still needed and by the part of
                        // that chest that may be used; a chest that can give nothing is skipped.
                        int quota = MagiaKociolek967Rules.TakeStep(need, MagiaKociolek967Rules.Usable(CountIn(from, shared, prefab), leaveOne));
                        if (quota <= 0) continue;
                        int taken = 0;
                        // Removal works on a copy of the item list, since RemoveItem changes the
                        // inventory during the loop.
                        var all = new List<ItemDrop.ItemData>(from.GetAllItems());
                        // Walks from the end of the inventory, and each stack gives at most what
                        // is still left of the chest's share.
                        for (int i = all.Count - 1; i >= 0 && quota > 0; i--)
                        {
                            var it = all[i];
                            if (!Matches(it, shared, prefab)) continue;
                            int st = MagiaKociolek967Rules.TakeStep(quota, it.m_stack);
                            if (st > 0 && from.RemoveItem(it, st)) { quota -= st; need -= st; taken += st; }
                        }
                        // Records what this chest gave, so Pay can return it to the same chest if
                        // the payment does not complete.
                        MagiaBookInventory.NoteBite(bites, from, c, prefab, taken);
                    }
                    catch (Exception e) { MagiaLog.Site("Kociolek967.Take", e); }
                }
            }
            finally { MagiaBookInventory.InvGuard--; }
            // Once anything has been taken, the count cache and the inventory counts are cleared,
            // so the next count rescans the chests.
            if (need < amount) { s_cache967.Clear(); try { MagiaBookInventory.InvalidateCounts(); } catch (Exception e) { MagiaLog.Site("Kociolek967.Invalidate", e); } }
            return amount - need;
        }

        /// <summary>Skrzynie tylko dla ekwipunku <b>lokalnego</b> gracza.</summary>
        internal static bool ForInv(Inventory inv, out Player pl)
        {
            pl = null;
            try
            {
                var p = Player.m_localPlayer;
                // Chests apply only to the local player's own inventory, and only while the chest
                // mode is on; any other inventory returns false with pl left null.
                if (p == null || inv == null || p.GetInventory() != inv || !On) return false;
                pl = p; return true;
            }
            catch (Exception e) { MagiaLog.Site("Skrzynie967.ForInv", e); return false; }
        }

        /// <summary>Nazwa współdzielona (m_shared.m_name) prefabu surowca.</summary>
        internal static string SharedOf(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            try
            {
                var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                var di = go != null ? go.GetComponent<ItemDrop>() : null;
                // Null is returned whenever the prefab, its ItemDrop or its shared data cannot be
                // found, and matching then falls back to the prefab name.
                return di != null && di.m_itemData != null && di.m_itemData.m_shared != null ? di.m_itemData.m_shared.m_name : null;
            }
            catch (Exception e) { MagiaLog.Site("Skrzynie967.SharedOf", e); return null; }
        }

        /// <summary>
        /// One cached count per prefab, holding the value N and the unscaled time At when it was
        /// taken.
        /// </summary>
        private sealed class Cached967 { public int N; public float At; }
        private static readonly Dictionary<string, Cached967> s_cache967 = new Dictionary<string, Cached967>(StringComparer.Ordinal);

        /// <summary>
        /// Ile surowca jest w skrzyniach dla ekwipunku lokalnego gracza. Wynik buforowany na 0,5 s,
        /// żeby częste odświeżanie okna nie skanowało skrzyń w każdej klatce.
        /// </summary>
        internal static int CountFor(Inventory inv, string prefab, string shared = null, bool cached = true)
        {
            Player pl;
            if (string.IsNullOrEmpty(prefab) || !ForInv(inv, out pl)) return 0;
            string label = shared ?? SharedOf(prefab);
            if (!cached) return Count(pl, label, prefab);
            float now = Time.unscaledTime;
            // The cache is keyed by prefab only. For example, a count taken at 10.0 s is returned
            // for calls up to just before 10.5 s and rescanned from then on; a time earlier than
            // At also forces a rescan.
            if (s_cache967.TryGetValue(prefab, out var hit) && now >= hit.At && now - hit.At < 0.5f) return hit.N;
            int n = Count(pl, label, prefab);
            // The cache entry is created only on a miss with no entry; otherwise the existing
            // entry is updated in place.
            if (hit == null) s_cache967[prefab] = hit = new Cached967();
            hit.N = n; hit.At = now;
            return n;
        }

        /// <summary>
        /// Jedno przejście po skrzyniach dla wielu prefabów naraz zamiast osobnego na każdy surowiec.
        /// </summary>
        internal static Dictionary<string, int> CountWhere(Inventory inv, Func<string, bool> prefabMatch)
        {
            var out_ = new Dictionary<string, int>(StringComparer.Ordinal);
            Player pl;
            if (prefabMatch == null || !ForInv(inv, out pl)) return out_;
            bool leaveOne = MagiaCraftFromContainers.LeaveOne;
            foreach (var c in Chests(pl))
            {
                try
                {
                    if (c == null || !MagiaBookInventory.ChestTakeable(c, false)) continue;
                    var from = c.GetInventory(); if (from == null) continue;
                    // Items are tallied per chest and then passed through Usable, so a leave-one
                    // rule is applied to each chest and prefab separately before the totals are
                    // added.
                    var tally = new Dictionary<string, int>(StringComparer.Ordinal);
                    foreach (var it in from.GetAllItems())
                    {
                        if (it == null || it.m_dropPrefab == null || it.m_stack <= 0) continue;
                        // Matches on the drop prefab name only, with "(Clone)" removed; the shared
                        // name is not used here.
                        var n = it.m_dropPrefab.name.Replace("(Clone)", "").Trim();
                        if (!prefabMatch(n)) continue;
                        int v0; tally.TryGetValue(n, out v0); tally[n] = v0 + it.m_stack;
                    }
                    foreach (var kv in tally)
                    {
                        int v = MagiaKociolek967Rules.Usable(kv.Value, leaveOne);
                        if (v <= 0) continue;
                        int w; out_.TryGetValue(kv.Key, out w); out_[kv.Key] = w + v;
                    }
                }
                catch (Exception e) { MagiaLog.Site("Skrzynie967.CountWhere", e); }
            }
            return out_;
        }

        internal static bool Pay(Inventory inv, string prefab, int n, Func<int> countInv, Func<int, int> takeInv, string who, string shared = null)
        {
            if (n <= 0) return true;
            // n of zero or less counts as already paid, and missing callbacks fail the payment
            // before anything is taken.
            if (inv == null || countInv == null || takeInv == null) return false;
            Player pl;
            bool isPlayer = ForInv(inv, out pl);
            // The shared label is looked up only for the local player's inventory, the only case
            // in which chests can be used.
            string label = shared ?? (isPlayer ? SharedOf(prefab) : null);
            int before = 0;
            try { before = Math.Max(0, countInv()); } catch (Exception e) { MagiaLog.Site("Skrzynie967.Pay#licz " + who, e); return false; }
            // Chests are counted only when the inventory itself holds fewer than n. For example,
            // with n = 10 and 4 in the inventory, the chests are counted too, while with 12 in the
            // inventory merge stays 0.
            int merge = isPlayer && before < n ? Count(pl, label, prefab) : 0;
            if (!MagiaKociolek967Rules.Enough(before, merge, isPlayer, n)) return false;

            int takeInvAmt, takeMerge;
            // Split decides how much of n comes from the inventory and how much is left for the
            // chests; nothing is taken before Enough has passed.
            MagiaKociolek967Rules.Split(n, before, merge, isPlayer, out takeInvAmt, out takeMerge);
            int done = 0, GotMerge = 0;
            var bites = new List<MagiaBookInventory.RefundBite>();
            // The callback's result is clamped to the range 0..takeInvAmt. If it throws, the
            // amount taken is estimated from how far the count fell below before.
            try { done = takeInvAmt > 0 ? Math.Max(0, Math.Min(takeInvAmt, takeInv(takeInvAmt))) : 0; }
            catch (Exception e) { MagiaLog.Site("Skrzynie967.Pay#ekwipunek " + who, e); done = Math.Max(0, before - SafeCount(countInv)); }
            // The inventory's own part is recorded as a bite with no container, so a refund puts
            // it back into inv.
            MagiaBookInventory.NoteBite(bites, inv, null, prefab, done);

            int leftInCore = n - done;
            // Chests are asked only for what the inventory did not cover, and only for the
            // player's own inventory.
            if (leftInCore > 0 & isPlayer) GotMerge = Take(pl, label, prefab, leftInCore, bites);
            // On success, everything taken stays taken; a log line is written only when part of
            // the payment came from chests.
            if (MagiaKociolek967Rules.Settled(n, done, GotMerge))
            {
                if (GotMerge > 0) MagiaRunicznaPlugin.Log?.LogInfo(LogPrefix + who + ": " + prefab + " ×" + done + " z ekwipunku, ×" + GotMerge + " ze skrzyń (Craft From Containers)");
                return true;
            }

            int v = done + GotMerge;
            if (v > 0)
            {
                // Each recorded bite is returned to where it came from. If that throws, the whole
                // amount v is given back to inv through GiveBack instead.
                try { MagiaBookInventory.RefundSources(bites, inv); }
                catch (Exception e) { MagiaLog.Site("Skrzynie967.Pay#zwrot " + who, e); GiveBack(inv, prefab, v, who); }
            }
            MagiaRunicznaPlugin.Log?.LogInfo(LogPrefix + who + ": " + prefab + " – zabrano " + v + "/" + n + " (skrzynia zajęta albo zmieniona), zwrot do źródła");
            return false;
        }

        private static int SafeCount(Func<int> f)
        {
            try { return Math.Max(0, f()); }
            catch (Exception e) { MagiaLog.Site("Skrzynie967.SafeCount", e); return 0; }
        }

        internal static void GiveBack(Inventory inv, string prefab, int n, string who)
        {
            if (inv == null || n <= 0 || string.IsNullOrEmpty(prefab)) return;
            // A failed return is logged as a warning, and an exception is logged under its own
            // site.
            try { if (!MagiaBifrostPiece.GiveBack(inv, prefab, n)) MagiaRunicznaPlugin.Log?.LogWarning(LogPrefix + who + ": zwrot " + prefab + " ×" + n + " nie powiódł się"); }
            catch (Exception e) { MagiaLog.Site("Skrzynie967.GiveBack " + who, e); }
            // Clears the cache even when n is zero or the return failed, so the next chest count
            // is taken fresh.
            s_cache967.Clear();
        }
    }
}
