/*
 * Makes materials held in nearby szafa storage pieces and chests count toward the game's building
 * and crafting checks, and pulls them into the player's inventory when a build or craft goes
 * ahead. Apply finds each game method by reflection and hooks it through PatchOne. The
 * HaveRequirements postfixes only ever turn a false result into true, after adding the backpack,
 * nearby szafa stock and chests for each requirement. The PlacePiece and DoCrafting prefixes call
 * PrepareMaterials and cancel the action with a centre message when it fails. The ConsumeResources
 * prefix moves any shortfall into the backpack before the game removes items, and the small static
 * rule classes hold pure decisions and self-tests.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Configs;
using Jotunn.Utils;

namespace MagiaRuniczna
{
    /// <summary>
    /// Łatki szafy: Player.HaveRequirements(Piece) / (Recipe) i InventoryGui.SetupRequirement – licznik „1/1”
    /// uwzględnia szafy w zasięgu. PlacePiece / DoCrafting / ConsumeResources – brakujący materiał dobierany
    /// z szafy w zasięgu.
    /// </summary>
    internal static class MagiaSzafaCraftPatches
    {
        /// <summary>
        /// Counts the patches Harmony accepted during the last Apply call. It is reset at the start
        /// of Apply and only read for the summary log line.
        /// </summary>
        internal static int Applied;

        /// <summary>
        /// Each PatchOne call stands alone: a method that can't be found or a Harmony exception is
        /// logged and skipped, so whatever subset did attach keeps working.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            Applied = 0;
            var t = typeof(MagiaSzafaCraftPatches);
            PatchOne(h, FindMethod(typeof(Player), "HaveRequirements", typeof(Piece)), null,
                AccessTools.Method(t, nameof(HaveReqPiece)), "Player.HaveRequirements(Piece)");
            // ConsumeResources, PlacePiece and DoCrafting get prefixes with prefixFirst, so
            // materials are moved or checked before the original method and other prefixes count
            // the backpack.
            PatchOne(h, FindMethod(typeof(Player), "ConsumeResources", typeof(Piece.Requirement[])),
                AccessTools.Method(t, nameof(ConsumePre)), null, "Player.ConsumeResources", prefixFirst: true);
            PatchOne(h, FindMethod(typeof(Player), "HaveRequirements", typeof(Recipe)), null,
                AccessTools.Method(t, nameof(HaveReqRecipe)), "Player.HaveRequirements(Recipe)");
            // HaveRequirementItems is only hooked when the InventoryGui type itself declares a
            // method of that name.
            if (FindMethod(typeof(InventoryGui), "HaveRequirementItems", null) != null)
            {
                PatchOne(h, FindMethod(typeof(InventoryGui), "HaveRequirementItems", null), null,
                    AccessTools.Method(t, nameof(GuiHaveReqItems)), "InventoryGui.HaveRequirementItems");
            }

            PatchOne(h, FindMethod(typeof(InventoryGui), "SetupRequirement", typeof(Transform)), null,
                AccessTools.Method(t, nameof(SetupReqPost)), "InventoryGui.SetupRequirement");
            PatchOne(h, FindMethod(typeof(Player), "PlacePiece", typeof(Piece)),
                AccessTools.Method(t, nameof(PlacePre)), null, "Player.PlacePiece", prefixFirst: true);
            PatchOne(h, FindMethod(typeof(InventoryGui), "DoCrafting", typeof(Player)),
                AccessTools.Method(t, nameof(DoCraftingPre)), null, "InventoryGui.DoCrafting", prefixFirst: true);
            MagiaRunicznaPlugin.Log?.LogInfo("Szafa (0.40.818): łatki młotka/warsztatów podpięte " +
                Applied + " z 6 (HaveRequirementItems nie ma w tej wersji gry)");
        }

        /// <summary>
        /// Returns the first method declared directly on t, static or instance and of any
        /// visibility, whose name matches and whose first parameter is exactly firstParam. With
        /// firstParam null, the first overload by that name wins whatever its parameters, in
        /// reflection order. Inherited methods are not searched because of DeclaredOnly.
        /// </summary>
        private static MethodInfo FindMethod(Type t, string name, Type firstParam)
        {
            foreach (var m in t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static |
                                           BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (m.Name != name) continue;
                var ps = m.GetParameters();
                if (firstParam == null || (ps.Length > 0 && ps[0].ParameterType == firstParam))
                    return m;
            }
            return null;
        }

        /// <summary>
        /// Returns early with a warning when target is null. Applied is only incremented after
        /// h.Patch returns without throwing.
        /// </summary>
        private static void PatchOne(Harmony h, MethodInfo target, MethodInfo prefix, MethodInfo postfix,
            string label, bool prefixFirst = false)
        {
            try
            {
                if (target == null)
                {
                    MagiaRunicznaPlugin.Log?.LogWarning("Szafa (0.40.813): brak metody gry " + label +
                        " – łatka pominięta");
                    return;
                }
                HarmonyMethod pre = null;
                if (prefix != null)
                {
                    pre = new HarmonyMethod(prefix);
                    if (prefixFirst)
                    {
                        // 800 is the value of Harmony's Priority.First, so this prefix runs ahead
                        // of normal-priority prefixes. The before list additionally orders it
                        // ahead of the other mod's Harmony ID named here.
                        pre.priority = 800;
                        pre.before = new[] { "aedenthorn.CraftFromContainers" };
                    }
                }
                HarmonyMethod post = null;
                if (postfix != null)
                {
                    post = new HarmonyMethod(postfix);
                    // The postfix is ordered after the same Harmony ID, so it sees the result that
                    // mod's postfix may already have set.
                    post.after = new[] { "aedenthorn.CraftFromContainers" };
                }
                h.Patch(target, pre, post);
                Applied++;
            }
            catch (Exception e)
            {
                MagiaRunicznaPlugin.Log?.LogWarning("Szafa (0.40.813): łatka " + label + " nie weszła: " +
                    e.Message);
            }
        }

        /// <summary>
        /// Unscaled time of the last shortfall log in HaveReqPiece. Starting at -999 makes the
        /// first shortfall log at once; after that it logs at most once every 10 seconds.
        /// </summary>
        private static float s_haveLogAt812 = -999f;
        /// <summary>
        /// Private game fields are resolved once. Any of them may be null when the game lacks the
        /// field, and every use checks for that.
        /// </summary>
        private static readonly FieldInfo s_noCostF = AccessTools.Field(typeof(Player), "m_noPlacementCost");
        private static readonly FieldInfo s_craftRecipeF = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
        private static readonly FieldInfo s_craftUpgradeF = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
        /// <summary>
        /// Takes m_multiCraftAmount when present and otherwise m_craftAmount, so CraftAmount can
        /// read the batch size under either name.
        /// </summary>
        private static readonly FieldInfo s_multiCraftF =
            AccessTools.Field(typeof(InventoryGui), "m_multiCraftAmount") ??
            AccessTools.Field(typeof(InventoryGui), "m_craftAmount");
        private static readonly FieldInfo s_multiOnF = AccessTools.Field(typeof(InventoryGui), "m_multiCrafting");

        // ---------------- HaveRequirements ----------------
        private static void HaveReqPiece(Player __instance, object[] __args, ref bool __result)
        {
            var piece = Arg<Piece>(__args, 0);
            Player.RequirementMode mode = (__args != null && __args.Length > 1 && __args[1] is Player.RequirementMode)
                ? (Player.RequirementMode)__args[1] : Player.RequirementMode.CanBuild;
            if (__result || !MagiaSzafa.Enabled || __instance == null || piece == null ||
                piece.m_resources == null) return;
            if (mode != Player.RequirementMode.CanBuild) return;
            try
            {
                foreach (var r in piece.m_resources)
                {
                    // Requirements with no item or a non-positive amount can't block the piece, so
                    // they are skipped.
                    if (!r.m_resItem || r.m_amount <= 0) continue;
                    string shared = r.m_resItem.m_itemData.m_shared.m_name;
                    string pfab = MagiaSzafaCraft.PrefabOfReq(r);
                    // The total is backpack count at any quality plus szafa stock, matched by
                    // prefab name when known and by shared item name otherwise. Example: need 10,
                    // backpack 4, szafa 5, no CraftFromContainers and chests 3 gives 12, which is
                    // enough.
                    int have = __instance.GetInventory().CountItems(shared, -1, true);
                    if (!string.IsNullOrEmpty(pfab))
                        have += MagiaSzafaCraft.CountNear(__instance, pfab);
                    else
                        have += MagiaSzafaCraft.CountNearBySharedName(__instance, shared);
                    if (!MagiaCraftFromContainers.Present && !string.IsNullOrEmpty(pfab))
                        have += MagiaBookInventory.CraftChestCount(__instance, pfab);
                    else if (!string.IsNullOrEmpty(pfab) && have < r.m_amount)
                        have += MagiaSzafaCraftCfcRules.ChestsSafe(__instance, pfab);
                    // A single requirement that is still short ends the method with the result
                    // left false; the diagnostic log below is throttled.
                    if (have < r.m_amount)
                    {
                        float rt = Time.unscaledTime;
                        if (rt - s_haveLogAt812 >= 10f)
                        {
                            s_haveLogAt812 = rt;
                            // Recounted only for the log message. nearQty is 0 when the
                            // requirement has no prefab name.
                            int nearQty = !string.IsNullOrEmpty(pfab) ? MagiaSzafaCraft.CountNear(__instance, pfab) : 0;
                            int ownInRange = 0;
                            try
                            {
                                // Counts szafa pieces within CraftRange metres of the player by
                                // straight-line distance, for the log line only.
                                foreach (var sp in MagiaSzafaPiece.All())
                                {
                                    if (sp != null && Vector3.Distance(__instance.transform.position,
                                            sp.transform.position) <= MagiaSzafa.CraftRange)
                                        ownInRange++;
                                }
                            }
                            catch (Exception ex) { MagiaLog.Site("MagiaSzafaCraft.HaveReqPiece#log", ex); }
                            MagiaRunicznaPlugin.Log?.LogInfo("Szafa (0.40.812): młotek – brak " +
                                (pfab ?? shared) + ": plecak " +
                                __instance.GetInventory().CountItems(shared, -1, true) + " + szafy " + nearQty +
                                " < " + r.m_amount + " (szaf w zasięgu " + ownInRange + ", zasięg " +
                                MagiaSzafa.CraftRange + " m)");
                        }
                        return;   // naprawdę brakuje – nie udawaj
                    }
                }
                // Even with enough materials, the result stays false when the piece needs a
                // crafting station that isn't in build range, unless the NoWorkbench global key is
                // set.
                if (piece.m_craftingStation && !CraftingStation.HaveBuildStationInRange(
                        piece.m_craftingStation.m_name, __instance.transform.position) &&
                    !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench))
                    return;       // warsztat jest i wymagany – oryginał też da false
                __result = true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaCraft.HaveReqPiece", e); }
        }

        // ---------------- wspólne ----------------
        private static bool NoCost(Player p)
        {
            try
            {
                if (s_noCostF != null && p != null && s_noCostF.GetValue(p) is bool nc && nc) return true;
                if (ZoneSystem.instance != null &&
                    Enum.TryParse<GlobalKeys>("NoBuildCost", out var g) &&
                    ZoneSystem.instance.GetGlobalKey(g)) return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaCraft.NoCost", e); }
            return false;
        }

        /// <summary>
        /// Shows msg in the centre of the screen. A null player or empty message shows nothing, so
        /// a failed PrepareMaterials with an empty reason cancels silently.
        /// </summary>
        private static void Block(Player p, string msg)
        {
            if (p == null || string.IsNullOrEmpty(msg)) return;
            try { p.Message(MessageHud.MessageType.Center, msg); }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaCraft.Block", e); }
        }

        // ---------------- pełna ścieżka: PlacePiece (odpala też Inventory.RemoveItem) ----------------
        private static bool PlacePre(Player __instance, object[] __args)
        {
            try
            {
                if (!MagiaSzafa.Enabled || __instance == null || (__instance != Player.m_localPlayer)) return true;
                var piece = Arg<Piece>(__args, 0);
                if (piece == null || piece.m_resources == null || piece.m_resources.Length == 0 ||
                    NoCost(__instance))
                    return true;
                if (MagiaSzafaCraft.PrepareMaterials(__instance, piece.m_resources, 0, 1, -1, null,
                        out var why))
                    return true;
                Block(__instance, why);
                return false;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaCraft.PlacePre", e); return true; }
        }

        // wyciągnięcie quality z InventoryGui
        private static int CraftQuality(InventoryGui gui)
        {
            try
            {
                var up = s_craftUpgradeF?.GetValue(gui) as ItemDrop.ItemData;
                return MagiaSzafaCraftRules818F.UpgradeQuality(up != null, up != null ? up.m_quality : 0);
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaCraft.CraftQuality", e); return 1; }
        }

        /// <summary>
        /// Batch size for the current craft. When the multi-crafting flag field exists, Amount
        /// decides from the flag and the count. Otherwise the count is clamped to at least 1, so 0
        /// gives 1. A missing field or a non-int value also gives 1.
        /// </summary>
        private static int CraftAmount(InventoryGui gui)
        {
            try
            {
                if (s_multiCraftF != null)
                {
                    var v = s_multiCraftF.GetValue(gui);
                    if (v is int n)
                    {
                        if (s_multiOnF != null && s_multiOnF.GetValue(gui) is bool on)
                            return MagiaSzafaCraftRules956.Amount(on, n);
                        return Math.Max(1, n);
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaCraft.CraftAmount", e); }
            return 1;
        }

        /// <summary>
        /// The crafting station's position, when there is one, is passed as the centre for finding
        /// storage. PrepareMaterials gets the GUI's quality and batch size, and a false return
        /// cancels the craft with the reason shown.
        /// </summary>
        private static bool DoCraftingPre(InventoryGui __instance, object[] __args)
        {
            try
            {
                var p = ArgOf<Player>(__args);
                if (!MagiaSzafa.Enabled || p == null || (p != Player.m_localPlayer) || __instance == null)
                    return true;
                if (NoCost(p)) return true;
                var recipe = s_craftRecipeF?.GetValue(__instance) as Recipe;
                if (recipe == null || recipe.m_resources == null || recipe.m_resources.Length == 0) return true;
                // Stays null when there is no current station or the lookup throws; null is passed
                // on unchanged.
                Vector3? pos = null;
                try
                {
                    var cs = p.GetCurrentCraftingStation();
                    if (cs != null) pos = cs.transform.position;
                }
                catch (Exception e) { MagiaLog.Site("MagiaSzafaCraft.DoCraftingPre#st", e); }
                if (MagiaSzafaCraft.PrepareMaterials(p, recipe.m_resources, CraftQuality(__instance),
                        CraftAmount(__instance), -1, pos, out var why))
                    return true;
                Block(p, why);
                return false;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaCraft.DoCraftingPre", e); return true; }
        }

        // ---------------- ConsumeResources ----------------
        private static void ConsumePre(Player __instance, object[] __args)
        {
            var res = Arg<Piece.Requirement[]>(__args, 0);
            int qualityLevel = Arg<int>(__args, 1);
            int specificQuality = (__args != null && __args.Length > 2 && __args[2] is int si)
                ? si : -1;
            int amountMultiplier = (__args != null && __args.Length > 3 && __args[3] is int am) ? am : 1;
            if (!MagiaSzafa.Enabled || __instance == null || res == null) return;
            if (__instance != Player.m_localPlayer || NoCost(__instance)) return;
            try
            {
                var inv = __instance.GetInventory();
                foreach (var r in res)
                {
                    // Requirements whose upgrader flag differs from whether the current station is
                    // an upgrader are skipped, so they are neither counted nor pulled.
                    if (r == null || !r.m_resItem || MagiaSzafaUpgraderRules.SkipForStation(r.m_upgraderResource, MagiaSzafaCraft.SafeStationIsUpgrader(__instance))) continue;
                    // Example: GetAmount gives 3, the multiplier is 5 and the backpack holds 9, so
                    // need is 15 and missing is 6. A multiplier of 0 or less counts as 1.
                    int need = r.GetAmount(qualityLevel) * Math.Max(1, amountMultiplier);
                    if (need <= 0) continue;
                    string shared = r.m_resItem.m_itemData.m_shared.m_name;
                    string pfab = MagiaSzafaCraft.PrefabOfReq(r);
                    // Pulling works by prefab name, so requirements whose prefab can't be resolved
                    // are left to the original method.
                    if (string.IsNullOrEmpty(pfab)) continue;
                    int plecak = specificQuality >= 0
                        ? inv.CountItems(shared, specificQuality, true)
                        : inv.CountItems(shared, -1, true);
                    int missing = need - plecak; if (missing <= 0) continue;
                    int taken;
                    bool had;
                    // Owned szafa stock is pulled first. When it reports had and
                    // CraftFromContainers is absent, TakeNearCore's count replaces taken rather
                    // than adding to it.
                    taken = MagiaSzafaCraft.PullOwnedToInventory(__instance, pfab, missing, null, out had);
                    if (had && !MagiaCraftFromContainers.Present)
                    {
                        var srcs = new List<KeyValuePair<MagiaSzafaPiece, List<MagiaSzafaRules.CraftBite>>>();
                        taken = MagiaSzafaCraft.TakeNearCore(__instance, pfab, missing, null, srcs, false);
                    }
                    // Chests cover only what is still missing, and only without
                    // CraftFromContainers.
                    if (taken < missing && !MagiaCraftFromContainers.Present)
                        taken += MagiaSzafaCraft.PullChestsToInventory(__instance, pfab, missing - taken);
                    // Logs under its own key at most every 30 seconds, even when several
                    // requirements are pulled.
                    MagiaLog.Throttled("szafa.consume818", "Szafa (0.40.818): zużycie – " + pfab + " brakowało " +
                        missing + ", z szafy/skrzyń " + taken, 30f, LogLevel.Info);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaCraft.ConsumePre", e); }
        }

        // ---------------- Player.HaveRequirements(Recipe, discover, qualityLevel, amount) ----------------
        // Postfix działa tylko gdy `__result` jest fałszem; dolicza zasób z szaf i skrzyń do plecaka.
        private static void HaveReqRecipe(Player __instance, object[] __args, ref bool __result)
        {
            var recipe = Arg<Recipe>(__args, 0);
            bool discover = Arg<bool>(__args, 1);
            int qualityLevel = (__args != null && __args.Length > 2 && __args[2] is int q) ? q : 1;
            int amount = (__args != null && __args.Length > 3 && __args[3] is int a) ? a : 1;
            HaveReqRecipeCore(__instance, recipe, discover, qualityLevel, amount, ref __result);
        }
        /// <summary>
        /// Shared by the Player and InventoryGui postfixes. It leaves a true result alone and skips
        /// discovery checks, where discover is true.
        /// </summary>
        private static void HaveReqRecipeCore(Player __instance, Recipe recipe, bool discover,
            int qualityLevel, int amount, ref bool __result)
        {
            if (__result || !MagiaSzafa.Enabled || __instance == null || recipe == null ||
                recipe.m_resources == null) return;
            if (discover) return;
            try
            {
                Vector3? pos = null;
                try
                {
                    var cs = __instance.GetCurrentCraftingStation();
                    if (cs != null) pos = cs.transform.position;
                }
                catch (Exception e) { MagiaLog.Site("MagiaSzafaCraft.HaveReqRecipe#st", e); }
                // A zero or negative amount is treated as 1, so need is never scaled to zero by
                // the batch size.
                int amountSafe = amount < 1 ? 1 : amount;
                foreach (var r in recipe.m_resources)
                {
                    if (!r.m_resItem || r.m_amount <= 0 || MagiaSzafaUpgraderRules.SkipForStation(r.m_upgraderResource, MagiaSzafaCraft.SafeStationIsUpgrader(__instance))) continue;
                    string shared = r.m_resItem.m_itemData.m_shared.m_name;
                    string pfab = MagiaSzafaCraft.PrefabOfReq(r);
                    // Example: GetAmount(2) returns 4 and amountSafe is 3, so need is 12. Counting
                    // then mirrors HaveReqPiece, except that the szafa count is centred on the
                    // station position when there is one.
                    int need = r.GetAmount(qualityLevel) * amountSafe;
                    int have = __instance.GetInventory().CountItems(shared, -1, true);
                    if (!string.IsNullOrEmpty(pfab))
                        have += MagiaSzafaCraft.CountNear(__instance, pfab, pos);
                    else
                        have += MagiaSzafaCraft.CountNearBySharedName(__instance, shared);
                    if (!MagiaCraftFromContainers.Present && !string.IsNullOrEmpty(pfab))
                        have += MagiaBookInventory.CraftChestCount(__instance, pfab);
                    else if (!string.IsNullOrEmpty(pfab) && have < need)
                        have += MagiaSzafaCraftCfcRules.ChestsSafe(__instance, pfab);
                    // One short requirement leaves the result false and writes a throttled log
                    // line; the result only becomes true after every requirement passes.
                    if (have < need)
                    {
                        MagiaSzafaCraftCfcRules.LogShort(shared, need, have);
                        return;
                    }
                }
                __result = true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaCraft.HaveReqRecipe", e); }
        }

        // ---------------- InventoryGui.HaveRequirementItems ----------------
        private static void GuiHaveReqItems(InventoryGui __instance, object[] __args, ref bool __result)
        {
            var player = ArgOf<Player>(__args);
            bool discover = false;
            if (__args != null) foreach (var a in __args) if (a is bool bb) { discover = bb; break; }
            if (__result || !MagiaSzafa.Enabled || player == null) return;
            try
            {
                var recipe = s_craftRecipeF?.GetValue(__instance) as Recipe;
                if (recipe == null) return;
                int amount = 1;
                try
                { amount = CraftAmount(__instance); }
                catch (Exception e) { MagiaLog.Site("MagiaSzafaCraft.GuiHaveReqItems#amt", e); }
                int quality = CraftQuality(__instance);
                HaveReqRecipeCore(player, recipe, discover, quality, amount, ref __result);
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaCraft.GuiHaveReqItems", e); }
        }

        // ---------------- InventoryGui.SetupRequirement(Transform, Piece.Requirement, Player, bool) ----------------
        private static void SetupReqPost(object[] __args, ref bool __result)
        {
            var listTransform = ArgOf<Transform>(__args);
            var req = ArgOf<Piece.Requirement>(__args);
            var player = ArgOf<Player>(__args);
            int qualityLevel = 1;
            if (__args != null)
                for (int i = 0; i < __args.Length; i++) if (__args[i] is int q1) { qualityLevel = q1; break; }

            if (!MagiaSzafa.Enabled || player == null || req?.m_resItem == null) return;
            try
            {
                string shared = req.m_resItem.m_itemData.m_shared.m_name;
                int need = req.GetAmount(qualityLevel);
                // The backpack count ignores quality, the same as in the HaveRequirements
                // postfixes.
                int inv = player.GetInventory().CountItems(shared, -1, true);
                string pfab = MagiaSzafaCraft.PrefabOfReq(req);
                Vector3? pos = null;
                try
                {
                    var cs = player.GetCurrentCraftingStation();
                    if (cs != null) pos = cs.transform.position;
                }
                catch (Exception e) { MagiaLog.Site("MagiaSzafaCraft.SetupReqPost#st", e); }
                int nearQty = 0;
                if (!string.IsNullOrEmpty(pfab))
                    nearQty = MagiaSzafaCraft.CountNear(player, pfab, pos);
                else
                    nearQty = MagiaSzafaCraft.CountNearBySharedName(player, shared);
                int chestPart = 0;
                if (!string.IsNullOrEmpty(pfab))
                {
                    try
                    {
                        // Only chests are counted here, and a failure leaves the chest part at 0.
                        chestPart = MagiaBookInventory.CountInChestsOnly(player, pfab);
                    }
                    catch (Exception e) { MagiaLog.Site("MagiaSzafaCraft.SetupReqPost#chest", e); }
                }
                // The displayed figure is backpack plus chests plus szafa stock, each clamped at
                // zero.
                int invDisplay = MagiaHammerStorageUiRules810.DisplayHave(inv, chestPart, nearQty,
                    MagiaCraftFromContainers.Present);
                try
                {
                    if (listTransform != null)
                    {
                        // Looks for a child named res_amount under the row's transform and updates
                        // both a legacy Text and a TMP_Text if either is there.
                        var tr = listTransform.Find("res_amount");
                        if (tr != null)
                        {
                            string txt = MagiaHammerReqUiRules807.FormatAmount(invDisplay, need);
                            var ui = tr.GetComponent<Text>();
                            if (ui != null) ui.text = txt;
                            var tmp = tr.GetComponent<TMPro.TMP_Text>();
                            if (tmp != null)
                            {
                                tmp.text = txt;
                                // The text turns white once the total meets the need; otherwise
                                // the colour the game chose stays as it is.
                                if (invDisplay >= need) tmp.color = Color.white;
                            }
                        }
                    }
                }
                catch (Exception e) { MagiaLog.Site("MagiaSzafaCraft.SetupReqPost#txt", e); }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaCraft.SetupReqPost", e); }
        }

        /// <summary>
        /// Reads the argument at index i, or default(T) when it is missing or of another type. That
        /// means Arg&lt;int&gt; gives 0 and Arg&lt;bool&gt; gives false.
        /// </summary>
        private static T Arg<T>(object[] args, int i)
            => (args != null && i < args.Length && args[i] is T t) ? t : default;

        /// <summary>
        /// Returns the first argument of type T in any position, or null. This suits overloads
        /// whose parameter order differs.
        /// </summary>
        private static T ArgOf<T>(object[] args) where T : class
        {
            if (args != null) foreach (var a in args) if (a is T t) return t;
            return null;
        }
    }

    static class MagiaSzafaCraftCfcRules
    {
        /// <summary>
        /// Chest count with negatives clamped to 0 and any exception turned into 0, so a failed
        /// lookup never makes a requirement look satisfied.
        /// </summary>
        internal static int ChestsSafe(Player p, string prefab)
        {
            try { return Math.Max(0, MagiaBookInventory.CountInChestsOnly(p, prefab)); }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaCraftCfc.Chests", e); return 0; }
        }
        internal static void LogShort(string shared, int need, int have)
        {
            // Throttled to once per 10 seconds under its own key.
            MagiaLog.Throttled("szafa.recipe833", "Szafa (0.40.833): przepis – brak " + shared + ": razem " + have + " < " + need, 10f, BepInEx.Logging.LogLevel.Info);
        }
        /// <summary>
        /// Negative parts are clamped to zero before summing. Example: inventory -1, szafa 4,
        /// chests 3 and need 7 gives 0 + 4 + 3 = 7, which is enough.
        /// </summary>
        internal static bool Enough(int inv, int szafa, int chests, int need)
        {
            return Math.Max(0, inv) + Math.Max(0, szafa) + Math.Max(0, chests) >= need;
        }
    }

    static class MagiaSzafaUpgraderRules
    {
        /// <summary>
        /// True when the flags differ, meaning an upgrader requirement at a normal station or a
        /// normal requirement at an upgrader station is skipped.
        /// </summary>
        internal static bool SkipForStation(bool reqIsUpgrader, bool stationIsUpgrader)
        {
            return reqIsUpgrader != stationIsUpgrader;
        }
    }

    internal static class MagiaSzafaCraftAccessRules
    {
        /// <summary>
        /// The owner may always use the szafa. Anyone else may only when it isn't in use, has no
        /// operations in flight and they don't have their own window open.
        /// </summary>
        internal static bool MayUseNow(bool isOwner, bool inUse, bool hasOpsInFlight, bool myWindowOpen)
        {
            return isOwner || (!inUse && !hasOpsInFlight && !myWindowOpen);
        }
        internal static bool MayUseNow_OLD(bool isOwner, bool inUse, bool hasOpsInFlight, bool myWindowOpen)
        {
            return isOwner;
        }
        /// <summary>
        /// Any pending restore counts as in flight. Otherwise an empty blob means none, and a
        /// non-empty one is parsed with ParseAll and counted.
        /// </summary>
        internal static bool HasOpsInFlight(string flightBlob, string pendingRestore)
        {
            if (!string.IsNullOrEmpty(pendingRestore)) return true;
            if (string.IsNullOrEmpty(flightBlob)) return false;
            return MagiaSzafaFlightRules.ParseAll(flightBlob).Count > 0;
        }
        /// <summary>
        /// Delegates to the scenario self-tests and passes on their detail text whether they pass
        /// or fail.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            string scenarioDetail;
            if (!MagiaSzafaCraftScenarioRules811.SelfTestAll(out scenarioDetail)) { detail = scenarioDetail; return false; }
            detail = scenarioDetail;
            return true;
        }
    }

    static class MagiaHammerStorageUiRules810
    {
        /// <summary>
        /// Sums the three counts after clamping each at zero. Example: -2, 3 and 4 gives 7.
        /// cfcPresent doesn't affect the result.
        /// </summary>
        internal static int DisplayHave(int inv, int chests, int szafa, bool cfcPresent)
        {
            int i = inv < 0 ? 0 : inv, c = chests < 0 ? 0 : chests, s = szafa < 0 ? 0 : szafa;
            return i + c + s;
        }
        /// <summary>
        /// Remaining stock, never below zero. Example: total 5 and consumed 8 gives 0; a negative
        /// consumed counts as 0.
        /// </summary>
        internal static int StockAfterCraft(int total, int consumed)
        {
            if (total < 0) total = 0;
            if (consumed < 0) consumed = 0;
            int left = total - consumed;
            return left >= 0 ? left : 0;
        }
        /// <summary>
        /// Produces text such as 7/10, with no clamping and no culture formatting beyond
        /// int-to-string.
        /// </summary>
        internal static string FormatAmount(int have, int need)
        {
            return have + "/" + need;
        }
    }

    static class MagiaSzafaCraftCountRules
    {
        /// <summary>
        /// Returns its flag unchanged.
        /// </summary>
        internal static bool CountForLocal_NEW(bool isZdoOwner)
        {
            return isZdoOwner;
        }
        internal static bool SelfTest(out string detail)
        {
            return MagiaSzafaCraftAccessRules.SelfTest(out detail);
        }
    }

    static class MagiaSzafaCraftGateRules812
    {
        /// <summary>
        /// Flight entries younger than this many seconds count as fresh.
        /// </summary>
        internal const float FreshSec = 30f;
        internal static bool MayUse_OLD(bool owner, bool inUseFlag, bool anyFlightEntry, bool myWin)
        {
            return owner || (!inUseFlag && !anyFlightEntry && !myWin);
        }
        /// <summary>
        /// The checks run in order and the first blocking one sets why. The owner always passes.
        /// Next comes your own open window, then an in-use flag but only while another player is
        /// near, then fresh flights. An in-use flag with nobody near does not block.
        /// </summary>
        internal static bool MayUse(bool owner, bool inUseFlag, bool otherPlayerNear,
            bool freshFlights, bool myWin, out string why)
        {
            why = "";
            if (owner) return true;
            if (myWin) { why = "masz otwarte okno tej szafy"; return false; }
            if (inUseFlag && otherPlayerNear) { why = "inny gracz ma otwartą tę szafę"; return false; }
            if (freshFlights) { why = "Kolektor właśnie przenosi przedmioty"; return false; }
            return true;
        }
        /// <summary>
        /// Fresh means 0 &lt;= now - sentAt &lt; 30. A sentAt in the future gives a negative age
        /// and counts as stale. A NaN or infinite sentAt, or a NaN now, is never fresh.
        /// </summary>
        internal static bool IsFresh(float sentAt, float now)
        {
            if (float.IsNaN(sentAt) || float.IsInfinity(sentAt) || float.IsNaN(now)) return false;
            float age = now - sentAt;
            return age >= 0f && age < FreshSec;
        }
        /// <summary>
        /// True as soon as one parsed flight is fresh. A parse exception is logged and yields
        /// false.
        /// </summary>
        internal static bool HasFreshFlights(string blob, float now)
        {
            if (string.IsNullOrEmpty(blob)) return false;
            try
            {
                foreach (var f in MagiaSzafaFlightRules.ParseAll(blob))
                {
                    if (IsFresh(f.SentAt, now)) return true;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaCraftGateRules812.HasFreshFlights", e); }
            return false;
        }
        /// <summary>
        /// The MayUse_OLD checks expect it to refuse a non-owner when only the in-use flag or only
        /// a flight entry is set. MayUse, by contrast, must allow the in-use-only case because
        /// nobody else is near. The remaining checks cover a 5000 s sentAt against now 120 and the
        /// 90 s and 5 s ages, and confirm that a near player or a fresh flight blocks while the
        /// owner passes every combination.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (MayUse_OLD(false, true, false, false)) { detail = "FAIL-old harness: stale inUse blocked"; return false; }
            string w;
            if (!MayUse(false, true, false, false, false, out w)) { detail = "PASS-new: stale inUse must not block (" + w + ")"; return false; }
            if (MayUse_OLD(false, false, true, false)) { detail = "FAIL-old harness: stale flight blocked"; return false; }
            if (IsFresh(5000f, 120f)) { detail = "future sentAt must be stale"; return false; }
            if (IsFresh(10f, 100f)) { detail = "90 s old must be stale"; return false; }
            if (!IsFresh(95f, 100f)) { detail = "5 s old must be fresh"; return false; }
            if (MayUse(false, true, true, false, false, out w)) { detail = "real inUse must block"; return false; }
            if (MayUse(false, false, false, true, false, out w)) { detail = "fresh flight must block"; return false; }
            if (!MayUse(true, true, true, true, true, out w)) { detail = "owner always"; return false; }
            detail = "ok812 szafa gate FAIL-old stale inUse/flight → 0 PASS-new stale ignored, real use blocks";
            return true;
        }
    }
}
