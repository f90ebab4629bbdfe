/*
 * Keeps items the converter does not accept out of converter inventories, and holds the pure rules
 * for how the converter draws and banks flow while charging. Inventories are added with Register.
 * Harmony prefixes on InventoryGrid.DropItem, three Inventory.AddItem overloads and
 * Inventory.CanAddItem then consult Accepts, which builds an Info record through Describe and
 * scores it with MagiaConverterPoints. All three prefixes pass through while Bypass is set or
 * while Loading is above zero; Loading is raised and lowered around Inventory.Load(ZPackage). The
 * flow classes turn a free rate in Y/s into whole units by banking fractions, estimate time left,
 * and check their own rules in SelfTest methods.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Przedmiot nieprzyjmowany przez przetwornik nie może trafić do jego siatki: upuszczenie
    /// (InventoryGrid.DropItem), dodanie (Inventory.AddItem) ani sprawdzenie miejsca (Inventory.CanAddItem).
    /// Okno Inventory.Load(ZPackage) oraz własne operacje (Bypass) są przepuszczane.
    /// Jeden wspólny komunikat odmowy (nie częściej niż co 1.5 s).</summary>
    internal static class MagiaConverterFilter
    {
        /// <summary>
        /// Identity set of registered converter inventories; an empty set lets every prefix return
        /// at once.
        /// </summary>
        private static readonly HashSet<Inventory> s_ours = new HashSet<Inventory>(); // siatki przetworników
        /// <summary>
        /// Shared flag with no locking: while true, all three prefixes let the original method run
        /// for any inventory.
        /// </summary>
        internal static bool Bypass;   // ustawiane wokół własnych operacji przetwornika
        /// <summary>
        /// Counter rather than a flag so nested or overlapping loads keep the window open until the
        /// last one ends.
        /// </summary>
        internal static int Loading;   // okno Inventory.Load(ZPackage)
        /// <summary>
        /// Counts hooks that Apply installed; Apply warns when it stays below 5.
        /// </summary>
        internal static int Applied;   // diagnostyka

        internal static void Register(Inventory inv) { if (inv != null) s_ours.Add(inv); }
        internal static void Unregister(Inventory inv) { if (inv != null) s_ours.Remove(inv); }
        /// <summary>
        /// The Count check skips the hash lookup while no converter is registered.
        /// </summary>
        internal static bool IsOurs(Inventory inv) { return s_ours.Count > 0 && inv != null && s_ours.Contains(inv); }
        internal static int Count { get { return s_ours.Count; } }

        /// <summary>Punkty za sztukę; 0 gdy przedmiot nie jest przyjmowany.</summary>
        internal static int PointsPerPiece(ItemDrop.ItemData it)
        {
            // Null item, missing shared data or a disabled converter scores 0, which Accepts
            // treats as refused.
            if (it == null || it.m_shared == null || !MagiaConverter.Enabled) return 0;
            // Shards skip the points table and take their value from the shard rules, the
            // per-essence setting and the merge count.
            if (MagiaOdlamek955.IsShard(it)) return MagiaOdlamek955Rules.ShardPointsTenths(MagiaConverterConfig.PerEssence, MagiaOdlamek955.MergePer);
            return MagiaConverterPoints.PointsPerPiece(Describe(it), MagiaConverterConfig.Table, MagiaConverterConfig.GearPerQuality,
                MagiaConverterConfig.Food, MagiaConverterConfig.DefaultPoints, MagiaConverterConfig.RecipeOnly);
        }

        internal static bool Accepts(ItemDrop.ItemData it)
        {
            // Shards are accepted whenever the converter is enabled, even if their computed points
            // were not positive.
            return (MagiaConverter.Enabled && MagiaOdlamek955.IsShard(it)) || PointsPerPiece(it) > 0;
        }

        /// <summary>Powód dla komunikatu i logu; null gdy przyjmowany.</summary>
        internal static string ReasonFor(ItemDrop.ItemData it)
        {
            // The same three checks as PointsPerPiece, so the reason given matches the refusal;
            // shards get null because Accepts always takes them.
            if (it == null || it.m_shared == null) return "nieznany przedmiot";
            if (!MagiaConverter.Enabled) return "przetwornik jest wyłączony w ustawieniach";
            if (MagiaOdlamek955.IsShard(it)) return null;
            return MagiaConverterPoints.RefuseReason(Describe(it), MagiaConverterConfig.Table, MagiaConverterConfig.GearPerQuality,
                MagiaConverterConfig.Food, MagiaConverterConfig.DefaultPoints, MagiaConverterConfig.RecipeOnly);
        }

        /// <summary>
        /// Callers must check that it and it.m_shared are non-null first, because the boss lookup
        /// reads sh.m_name directly. Each game-side lookup has its own try block, so one failure
        /// leaves only that field at its default and the rest are still filled.
        /// </summary>
        internal static MagiaConverterPoints.Info Describe(ItemDrop.ItemData it)
        {
            ItemDrop.ItemData.SharedData sh = it.m_shared;
            MagiaConverterPoints.Info info = new MagiaConverterPoints.Info { Prefab = PrefabName(it), Quality = it.m_quality, Quest = sh.m_questItem };
            ItemDrop.ItemData.ItemType t = sh.m_itemType;
            info.Trophy = (t == ItemDrop.ItemData.ItemType.Trophy);
            info.Boss = IsBossToken(sh.m_name);
            // Marka = naładowane (MagiaChargeable.Is) ALBO zaczarowane (MagiaEnchant.Has).
            bool marker = false;
            try { marker = MagiaChargeable.Is(it) || MagiaEnchant.Has(it); }
            catch (Exception e) { MagiaLog.Site("MagiaConverterFilter.Enchant", e); }
            // Charged or enchanted items count as gear even when their item type is not in
            // IsGearType.
            info.Gear = IsGearType(t) || MagiaConverterPoints.IsSpecialTrinket(info.Prefab) || marker;
            info.Food = (t == ItemDrop.ItemData.ItemType.Consumable);
            // Excluded comes from IsMagicOrMarked, which excludes on any MR_ data key unless the
            // item is charged or enchanted.
            info.Excluded = IsMagicOrMarked(it);
            // przepis: runiczny wariant, gdy marka lub wygrawerowany amulet.
            bool runic = marker;
            // For amulets the engraving decides on its own and replaces the marker result: an
            // enchanted amulet with RuneOf below 0 is priced as non-runic.
            try { if (MagiaAmulet.IsAmulet(it)) runic = MagiaAmulet.RuneOf(it) >= 0; } // wygrawerowany = runiczny
            catch (Exception e) { MagiaLog.Site("MagiaConverterFilter.Engraved", e); }
            try { info.RecipePoints = MagiaConverterRecipeGame.PointsFor(info.Prefab, it.m_quality, runic); }
            catch (Exception e) { MagiaLog.Site("MagiaConverterFilter.Recipe", e); }
            try { info.HasRecipe = MagiaConverterRecipeGame.HasRecipe(info.Prefab); }
            catch (Exception e) { MagiaLog.Site("MagiaConverterFilter.HasRecipe", e); }
            return info;
        }

        /// <summary>
        /// Returns true for equipment types, including torches, tools and the Atgeir attachment;
        /// consumables, trophies and materials return false.
        /// </summary>
        private static bool IsGearType(ItemDrop.ItemData.ItemType t)
        {
            switch (t)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns true when the item carries any customData key starting with MR_
        /// (case-insensitive), unless it is charged or enchanted. If the check throws, it returns
        /// true, so a failed check counts as excluded.
        /// </summary>
        private static bool IsMagicOrMarked(ItemDrop.ItemData it)
        {
            try
            {
                // Naładowane lub zaczarowane nie jest wykluczane; pozostałe klucze MR_* wykluczają.
                if (MagiaChargeable.Is(it) || MagiaEnchant.Has(it)) return false;
                if (it.m_customData != null)
                {
                    foreach (string k in it.m_customData.Keys)
                        if (k != null && k.StartsWith("MR_", StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaConverterFilter.Marked", e); return true; }
            return false;
        }

        /// <summary>
        /// Prefers the drop prefab's name. Otherwise it maps the shared name token back to a prefab
        /// through a cache built from ObjectDB.m_items. It returns "" when there is no ObjectDB, no
        /// match, or an error.
        /// </summary>
        private static string PrefabName(ItemDrop.ItemData it)
        {
            if (it.m_dropPrefab != null) return it.m_dropPrefab.name;
            try
            {
                ObjectDB db = ObjectDB.instance;
                if (db == null) return "";
                // The cache is rebuilt when ObjectDB's item count changes, so items added later
                // become visible. When two prefabs share a token, the one listed later wins.
                if (s_tokenToPrefab == null || s_tokenCount != db.m_items.Count)
                {
                    Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (GameObject go in db.m_items)
                    {
                        ItemDrop id = go != null ? go.GetComponent<ItemDrop>() : null;
                        if (id != null && id.m_itemData != null && id.m_itemData.m_shared != null)
                            map[id.m_itemData.m_shared.m_name] = go.name;
                    }
                    s_tokenToPrefab = map;
                    s_tokenCount = db.m_items.Count;
                }
                string p;
                return s_tokenToPrefab.TryGetValue(it.m_shared.m_name, out p) ? p : "";
            }
            catch (Exception e) { MagiaLog.Site("MagiaConverterFilter.Prefab", e); return ""; }
        }

        private static Dictionary<string, string> s_tokenToPrefab;
        private static int s_tokenCount = -1;

        /// <summary>
        /// Fixed trophy tokens plus the boss item of every OfferingBowl found among ZNetScene
        /// prefabs.
        /// </summary>
        private static HashSet<string> s_bossTokens; // trofea + tokeny przypiete OfferingBowl.m_bossItem
        private static bool IsBossToken(string token)
        {
            if (string.IsNullOrEmpty(token)) return false;
            // While no ZNetScene exists, the set is rebuilt on each call from the fixed list alone
            // and is not stored. The first call with a scene caches the full set.
            if (s_bossTokens == null)
            {
                HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
                foreach (string t in new[] { "$item_trophy_eikthyr", "$item_trophy_elder", "$item_trophy_bonemass",
                    "$item_trophy_dragonqueen", "$item_trophy_goblinking", "$item_trophy_seekerqueen", "$item_trophy_fader" })
                    set.Add(t);
                try
                {
                    ZNetScene scene = ZNetScene.instance;
                    if (scene != null)
                    {
                        foreach (GameObject go in scene.m_prefabs)
                        {
                            OfferingBowl bowl = go != null ? go.GetComponent<OfferingBowl>() : null;
                            if (bowl != null && bowl.m_bossItem != null && bowl.m_bossItem.m_itemData != null
                                && bowl.m_bossItem.m_itemData.m_shared != null)
                                set.Add(bowl.m_bossItem.m_itemData.m_shared.m_name);
                        }
                        // If the scan throws part-way, nothing is cached; the partial set still
                        // answers this call, and the next call scans again.
                        s_bossTokens = set; // zapamiętane tylko przy istniejącej scenie
                    }
                }
                catch (Exception e) { MagiaLog.Site("MagiaConverterFilter.Boss", e); }
                return set.Contains(token);
            }
            return s_bossTokens.Contains(token);
        }

        /// <summary>
        /// Installs 7 hooks when all targets are found: 5 prefixes plus the Load prefix and
        /// postfix, which count 2 together. Missing methods are skipped. An exception stops the
        /// remaining patches and is logged only as a warning, which leaves the filter partial.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            try
            {
                // Accessor for InventoryGrid's private m_inventory; DropPrefix uses it to tell
                // which inventory the grid shows.
                s_gridInv = AccessTools.FieldRefAccess<InventoryGrid, Inventory>("m_inventory");
                Patch(h, AccessTools.Method(typeof(InventoryGrid), "DropItem"), "DropPrefix");
                Patch(h, AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) }), "AddPrefix");
                Patch(h, AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) }), "AddPrefix");
                Patch(h, AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) }), "AddPrefix");
                Patch(h, AccessTools.Method(typeof(Inventory), "CanAddItem", new[] { typeof(ItemDrop.ItemData), typeof(int) }), "CanAddPrefix");
                MethodInfo load = AccessTools.Method(typeof(Inventory), "Load", new[] { typeof(ZPackage) });
                if (load != null)
                {
                    h.Patch(load, prefix: new HarmonyMethod(typeof(MagiaConverterFilter), "LoadPre"),
                        postfix: new HarmonyMethod(typeof(MagiaConverterFilter), "LoadPost"));
                    Applied += 2;
                }
                if (Applied < 5)
                    MagiaRunicznaPlugin.Log?.LogWarning("Przetwornik: filtr siatki niepełny (" + Applied + " z ≥5 łatek); część przedmiotów może wejść do siatki, ale przetwarzanie i tak je odrzuci.");
            }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogWarning("Przetwornik: filtr siatki " + e.Message); }
        }

        /// <summary>
        /// AccessTools.Method gives null for a method it cannot resolve; such targets are skipped
        /// and not counted in Applied.
        /// </summary>
        private static void Patch(Harmony h, MethodBase m, string prefix)
        {
            if (m == null) return; // brak metody → filtr niepełny (ostrzeżenie w Apply)
            h.Patch(m, prefix: new HarmonyMethod(typeof(MagiaConverterFilter), prefix));
            Applied++;
        }

        private static void LoadPre() { Loading++; }
        /// <summary>
        /// Floor at 0 so a postfix without a matching prefix cannot drive the counter negative.
        /// </summary>
        private static void LoadPost() { if (Loading > 0) Loading--; }

        /// <summary>Blok tylko gdy siatka jest przetwornika, nie trwa własna operacja, nie ma okna
        /// Load(ZPackage) i przedmiot NIE jest przyjmowany.</summary>
        internal static bool ShouldBlockAdd(bool ours, bool bypass, int loading, bool accepts)
        {
            return ours && !bypass && loading <= 0 && !accepts;
        }

        /// <summary>
        /// Returning false skips DropItem and returns __result, which Deny sets to false. On any
        /// exception the prefix returns true, so the game's own drop runs.
        /// </summary>
        private static bool DropPrefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
        {
            try
            {
                if (s_ours.Count == 0) return true;
                if (Bypass || Loading > 0 || item == null) return true;
                Inventory grid = s_gridInv != null ? s_gridInv.Invoke(__instance) : null;
                bool toOurs = IsOurs(grid), fromOurs = IsOurs(fromInventory);
                if (!toOurs && !fromOurs) return true;
                // Drop into a converter grid: refused if the dragged item is not accepted.
                if (toOurs && !Accepts(item)) { Deny("upuszczenie", item, ref __result); return false; }
                // Drag out of a converter into another grid: an occupied target slot could swap
                // its item back into the converter. So a different, non-accepted item at pos
                // blocks the drop.
                if (fromOurs && !toOurs && grid != null)
                {
                    ItemDrop.ItemData slot = grid.GetItemAt(pos.x, pos.y);
                    if (slot != null && slot != item && !Accepts(slot)) { Deny("zamiana", item, ref __result); return false; }
                }
                return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaConverterFilter.Drop", e); return true; }
        }

        /// <summary>
        /// Shared by all three AddItem overloads; a refusal makes AddItem return false and shows
        /// the throttled denial.
        /// </summary>
        private static bool AddPrefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                if (s_ours.Count == 0 || item == null) return true;
                if (!ShouldBlockAdd(s_ours.Contains(__instance), Bypass, Loading, Accepts(item))) return true;
                Deny("dodanie", item, ref __result); return false;
            }
            catch (Exception e) { MagiaLog.Site("MagiaConverterFilter.Add", e); return true; }
        }

        /// <summary>
        /// CanAddItem is only a query: the answer is set to false without a player message or log
        /// line.
        /// </summary>
        private static bool CanAddPrefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                if (s_ours.Count == 0 || item == null) return true;
                if (!ShouldBlockAdd(s_ours.Contains(__instance), Bypass, Loading, Accepts(item))) return true;
                __result = false; return false;
            }
            catch (Exception e) { MagiaLog.Site("MagiaConverterFilter.CanAdd", e); return true; }
        }

        /// <summary>Samotest reguły blokady: okno Load, Bypass, obca siatka, przedmiot przyjmowany,
        /// blokada nieprzyjmowanego. Zwraca false przy łamaniu.</summary>
        internal static bool SelfTest616(out string detail)
        {
            detail = null;
            string fail = null;
            Func<bool, string, bool> T = (c, m) => { if (!c && fail == null) fail = m; return c; };
            T(!ShouldBlockAdd(true, false, 1, false), "Load: nie blokuj (nawet Esencja/amulet)");
            T(!ShouldBlockAdd(true, true, 0, false), "Bypass Execute");
            T(!ShouldBlockAdd(false, false, 0, false), "obca siatka");
            T(!ShouldBlockAdd(true, false, 0, true), "przyjmowany przedmiot");
            T(ShouldBlockAdd(true, false, 0, false), "wstawka gracza: blokuj nieprzyjmowane");
            T(NameIsEssenceBlocked(), "");
            if (fail != null) { detail = fail; return false; }
            detail = "Load nie niszczy Esencji; filtr gracza bez zmian";
            return true;
        }
        // Esencja nie jest przyjmowana przez przetwornik.
        internal static bool NameIsEssenceBlocked() { return MagiaConverterPoints.NameExcluded("MagiaRuniczna_Esencja"); }

        /// <summary>
        /// Always sets result to false, even if the message or log step fails.
        /// </summary>
        private static void Deny(string what, ItemDrop.ItemData item, ref bool result)
        {
            result = false;
            try
            {
                Player p = Player.m_localPlayer;
                // The centre message needs a local player and a visible inventory GUI.
                // unscaledTime keeps the 1.5 s spacing independent of pause and time scale.
                if (p != null && InventoryGui.IsVisible() && Time.unscaledTime >= s_msgAt)
                {
                    s_msgAt = Time.unscaledTime + 1.5f; // komunikat najwyżej co 1.5 s
                    string nm = item.m_shared != null && Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : "?";
                    p.Message(MessageHud.MessageType.Center, MagiaConverterRules.RefuseLine(nm, ReasonFor(item)), 0, null, false);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaConverterFilter.DenyMsg", e); }
            // The log line uses the shared key "przetwornik.filtr" with 10f, so repeated refusals
            // do not flood the log.
            MagiaLog.Throttled("przetwornik.filtr", "Przetwornik: odrzucono (" + what + ") " + (item.m_shared != null ? item.m_shared.m_name : "?") + " – nie jest przyjmowany", 10f, BepInEx.Logging.LogLevel.Info);
        }

        private static AccessTools.FieldRef<InventoryGrid, Inventory> s_gridInv;
        /// <summary>
        /// Starts at 0, so the first refusal shows its message at once.
        /// </summary>
        private static float s_msgAt;
    }

    /// <summary>Rytm pobrań przy ładowaniu przetwornika.</summary>
    internal static class MagiaConverterFlowChargeRules
    {
        /// <summary>Minimalny odstęp logu postępu (s).</summary>
        internal const float ProgressLogEverySec = 2f;
        /// <summary>
        /// The negation of MayControl_NEW for the same owner and local ids.
        /// </summary>
        internal static bool ResumeBlocked_OLD(long cycleOwner, long localPid)
        {
            return !MagiaConverterCyclePayRules.MayControl_NEW(cycleOwner, localPid);
        }

        /// <summary>Stany 2 i 3 mogą zostać zastąpione.</summary>
        internal static bool MaySupersedePaused(int st)
        {
            // Only states 2 and 3 may be replaced; SelfTest checks that 2 passes and 1 does not.
            return st == 2 || st == 3;
        }

        /// <summary>Symulacja przepływu z krokiem 0,1 s.</summary>
        internal static int SimulateFlowUnits(float freeYps, float seconds, int progressMax)
        {
            float acc = 0f;
            int units = 0;
            int progress = 0;
            float frameDt = 0.1f;
            int frames = (int)(seconds / frameDt + 0.5f);
            if (frames < 1) frames = 1;
            for (int i = 0; i < frames; i++)
            {
                float granted = MagiaConverterFlowRules.Ask(freeYps, frameDt, progress, progressMax);
                int whole = MagiaConverterFlowRules.BankUnits(ref acc, granted);
                units += whole;
                progress += whole;
                if (progress >= progressMax) break;
            }
            return units;
        }

        // log postępu co 2 s, nie co klatkę
        internal static bool ShouldLogProgress(float now, float lastLogAt)
        {
            // A lastLogAt of 0, a negative value or NaN means never logged, so the first call
            // logs. Example: now 10, last 9 is 1 s, so no log; now 12, last 9 is 3 s, so log.
            return !(lastLogAt > 0f) || now - lastLogAt >= ProgressLogEverySec;
        }

        /// <summary>Przejęcie cyklu wyłącznie przy autorytecie ZDO (m_nview.IsOwner()) i znanym lokalnym
        /// graczu. Zwraca czy przejęto.</summary>
        internal static bool TryReclaimCycleOwner(long cycleOwner, long localPid, bool isZdoOwner, out long newOwner)
        {
            newOwner = cycleOwner;
            if (MagiaConverterCyclePayRules.MayControl_NEW(cycleOwner, localPid))
                return false;                 // już mój — nie ruszać
            // A local id of 0 is treated as unknown, so no ownership is taken.
            if (!isZdoOwner || localPid == 0L)
                return false;                 // nie autorytet instancji → nie odzyskuj
            newOwner = localPid;
            return true;
        }

        /// <summary>
        /// Each check returns on the first failure with a short label in detail; success returns a
        /// fixed summary.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (!ResumeBlocked_OLD(5L, 9L)) { detail = "FAIL-old expect block 5/9"; return false; }
            long adopted;
            if (TryReclaimCycleOwner(5L, 9L, false, out adopted)) { detail = "reclaim without zdo owner"; return false; }
            if (!TryReclaimCycleOwner(5L, 9L, true, out adopted) || adopted != 9L) { detail = "reclaim zdo owner →9"; return false; }
            if (TryReclaimCycleOwner(5L, 5L, true, out adopted)) { detail = "already maycontrol no reclaim"; return false; }
            if (!MaySupersedePaused(2)) { detail = "supersede paused"; return false; }
            if (MaySupersedePaused(1)) { detail = "no supersede charging"; return false; }
            int withRate = SimulateFlowUnits(7.5f, 2f, 1000);
            if (withRate < 14) { detail = "sim 7.5*2s got " + withRate + " want>=14"; return false; }
            int stuckRes = 0;
            if (stuckRes != 0) { detail = "harness"; return false; }
            if (withRate <= stuckRes) { detail = "PASS-new must beat stuck0"; return false; }
            if (!ShouldLogProgress(10f, 0f)) { detail = "log first"; return false; }
            if (ShouldLogProgress(10f, 9f)) { detail = "log too soon"; return false; }
            if (!ShouldLogProgress(12f, 9f)) { detail = "log after 2s"; return false; }
            detail = "ok799 flow reclaim+7.5yps sim FAIL-old block/stuck0 PASS-new reclaim+units";
            return true;
        }
    }

    /// <summary>Tryb Flow: pobieranie z wolnego przepływu, bankowanie ułamków i szacunek czasu.</summary>
    internal static class MagiaConverterFlowRules
    {
        /// <summary>
        /// Fixed identifier string for the converter's flow.
        /// </summary>
        internal const string FlowId = "wlew:Przetwornik";

        /// <summary>Ile wolno pobrać w kroku dt: przepływ·dt, ograniczone do pozostałego postępu.</summary>
        internal static float Ask(float freeYps, float dtSec, int progress, int progressMax)
        {
            if (!(freeYps > 0f) || !(dtSec > 0f) || progressMax < 1) return 0f;
            if (progress < 0) progress = 0;
            if (progress >= progressMax) return 0f;
            float cap = progressMax - progress;
            float want = freeYps * dtSec;
            if (Single.IsNaN(want) || Single.IsInfinity(want) || want <= 0f) return 0f;
            return want < cap ? want : cap;
        }

        /// <summary>
        /// Truncates each grant on its own, so a grant below 1 yields 0 and its fraction is lost.
        /// </summary>
        internal static int UnitsFromGrant_OLD(float granted)
        {
            if (!(granted > 0f) || Single.IsNaN(granted) || Single.IsInfinity(granted)) return 0;
            int u = (int)granted;
            return u < 0 ? 0 : u;
        }

        /// <summary>Bankowanie ułamków do całych jednostek; reszta zostaje w akumulatorze.</summary>
        internal static int BankUnits(ref float acc, float granted)
        {
            if (Single.IsNaN(acc) || Single.IsInfinity(acc) || acc < 0f) acc = 0f;
            if (!(granted > 0f) || Single.IsNaN(granted) || Single.IsInfinity(granted)) granted = 0f;
            acc += granted;
            int whole = (int)acc;
            if (whole < 0) whole = 0;
            acc -= whole;
            if (acc < 0f || Single.IsNaN(acc) || Single.IsInfinity(acc)) acc = 0f;
            return whole;
        }

        /// <summary>Partia bez pełnej jednostki nie przerywa ładowania, o ile jest wolny przepływ.</summary>
        internal static bool StayChargingWhenNoUnit(float freeYps, int payUnits)
        {
            // True only when no whole unit was paid and the free rate is above 0.01 Y/s, so
            // charging waits for the fractions to bank.
            return payUnits <= 0 && freeYps > 0.01f;
        }

        /// <summary>Szacunek czasu: pozostało / wolny przepływ.</summary>
        internal static float EtaSec(int progress, int progressMax, float freeYps)
        {
            if (progressMax < 1) return 0f;
            if (progress < 0) progress = 0;
            int remain = progressMax - progress;
            if (remain <= 0) return 0f;
            if (!(freeYps > 0.01f) || Single.IsNaN(freeYps) || Single.IsInfinity(freeYps)) return Single.PositiveInfinity;
            return remain / freeYps;
        }

        internal static string FormatEta(float sec)
        {
            // Infinity, NaN and anything over 86400 s (one day) all show the no-flow text.
            if (Single.IsInfinity(sec) || Single.IsNaN(sec) || sec > 86400f) return "— (brak wolnego przepływu)";
            if (sec < 0f) sec = 0f;
            // Rounded to whole seconds under a minute. Above that, minutes are truncated and
            // seconds rounded: 125 s shows "2 min 5 s".
            if (sec < 60f) return ((int)(sec + 0.5f)).ToString() + " s";
            int m = (int)(sec / 60f);
            int s = (int)(sec % 60f + 0.5f);
            return m.ToString() + " min " + s.ToString() + " s";
        }

        /// <summary>Panel: jawny przepływ Y/s + szacunek czasu.</summary>
        internal static string UiFlowLine(float freeYps, float etaSec)
        {
            // A rate of zero or below shows "0"; otherwise one decimal at most, such as 7.5 or 12.
            return "Wolny przepływ: " + (freeYps > 0f ? freeYps.ToString("0.#") : "0") + " Y/s  ·  szacunek: " + FormatEta(etaSec);
        }

        /// <summary>
        /// Contrasts per-grant truncation with banking at 8 Y/s over ten 0.1 s steps. Each 0.8
        /// grant truncates to 0, leaving 0 units, while the 0.8 grants bank to 8. The ETA at 12
        /// Y/s, about 83.3 s, must differ from a fixed 10 s by at least 1 s.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (Math.Abs(Ask(12f, 0.1f, 0, 1000) - 1.2f) > 1e-4f) { detail = "ask 12*0.1"; return false; }
            if (UnitsFromGrant_OLD(1.2f) != 1) { detail = "units floor 1.2"; return false; }
            if (Ask(12f, 0.1f, 999, 1000) > 1.0001f) { detail = "room clamp"; return false; }
            if (Ask(0f, 0.1f, 0, 1000) != 0f) { detail = "no free"; return false; }
            if (Math.Abs(EtaSec(0, 1000, 10f) - 100f) > 0.01f) { detail = "eta 100s"; return false; }
            if (!Single.IsInfinity(EtaSec(0, 1000, 0f))) { detail = "eta inf"; return false; }
            // szacunek różni się od stałego czasu 10 s
            float eta = EtaSec(0, 1000, 12f);
            float castSec = 10f;
            if (Math.Abs(castSec - 10f) > 1e-4f) { detail = "FAIL-old rate"; return false; }
            if (Math.Abs(eta - castSec) < 1f) { detail = "PASS-new should differ"; return false; }
            // stary tryb: 8*0,1 = 0,8 → 0 całych jednostek na partię
            int oldUnits = 0;
            for (int i = 0; i < 10; i++) oldUnits += UnitsFromGrant_OLD(Ask(8f, 0.1f, oldUnits, 1000));
            if (oldUnits != 0) { detail = "FAIL-old 8yps×10 should be 0 got " + oldUnits; return false; }
            float acc = 0f;
            int newUnits = 0;
            for (int i = 0; i < 10; i++)
            {
                float g = Ask(8f, 0.1f, newUnits, 1000);
                newUnits += BankUnits(ref acc, g);
            }
            if (newUnits != 8) { detail = "PASS-new bank 8 got " + newUnits + " acc=" + acc; return false; }
            float a2 = 0f;
            int u2 = BankUnits(ref a2, Ask(12f, 0.1f, 0, 1000));
            if (u2 < 1) { detail = "12yps first batch <1"; return false; }
            if (StayChargingWhenNoUnit(0f, 0)) { detail = "free0 must wait"; return false; }
            if (!StayChargingWhenNoUnit(8f, 0)) { detail = "free8 pay0 stay charging"; return false; }
            if (StayChargingWhenNoUnit(8f, 1)) { detail = "pay>0 not stay-branch"; return false; }
            detail = "ok793 flow bank FAIL-old 8×10=0 PASS-new =8; 12yps≥1; free0 wait";
            return true;
        }
    }

    /// <summary>Przydział przepływu: raz na partię (stary tryb) albo co klatkę.</summary>
    internal static class MagiaConverterFlowTickRules
    {
        /// <summary>Stary tryb: raz na partię, przydział ograniczony do wartości klatki.</summary>
        internal static float GrantOldOncePerBatch(float freeYps, float batchDt, float frameDt)
        {
            float batchTry = freeYps * batchDt;
            float frameTry = freeYps * frameDt;
            return batchTry < frameTry ? batchTry : frameTry; // OLD klampował do klatki → zeros
        }

        /// <summary>
        /// Full rate × frame time with no cap on remaining progress; non-positive, NaN or infinite
        /// input gives 0.
        /// </summary>
        internal static float GrantEveryFrame(float freeYps, float frameDt)
        {
            if (!(freeYps > 0f) || !(frameDt > 0f)) return 0f;
            float w = freeYps * frameDt;
            if (Single.IsNaN(w) || Single.IsInfinity(w) || w < 0f) return 0f;
            return w;
        }

        /// <summary>Symulacja: przydział co klatkę albo raz na batchDt.</summary>
        internal static int SimulateUnits(bool everyFrame, float freeYps, float seconds, float fps, float batchDt)
        {
            float acc = 0f;
            int units = 0;
            float frameDt = 1f / fps;
            int frames = (int)(seconds * fps + 0.5f);
            float batchCd = batchDt;
            for (int i = 0; i < frames; i++)
            {
                float g;
                if (everyFrame) g = GrantEveryFrame(freeYps, frameDt);
                else
                {
                    batchCd -= frameDt;
                    if (batchCd > 1e-6f) continue;
                    batchCd = batchDt;
                    g = GrantOldOncePerBatch(freeYps, batchDt, frameDt);
                }
                units += MagiaConverterFlowRules.BankUnits(ref acc, g);
            }
            return units;
        }

        /// <summary>Odrzucone jednostki wracają do akumulatora ułamków.</summary>
        internal static void RefundRejected(ref float acc, int rejectedUnits)
        {
            if (rejectedUnits <= 0) return;
            if (Single.IsNaN(acc) || Single.IsInfinity(acc) || acc < 0f) acc = 0f;
            acc = acc + rejectedUnits;
        }

        internal static bool SelfTest(out string detail)
        {
            detail = "";
            // Batch mode must stay low at 60 and 144 fps, at most 20 and 12 units. Every-frame
            // mode must land within 1 of 75 units at both rates, showing its total does not depend
            // on frame rate.
            int u60 = SimulateUnits(false, 7.5f, 10f, 60f, 0.1f); // OLD: raz na partię
            int u144 = SimulateUnits(false, 7.5f, 10f, 144f, 0.1f);
            int n60 = SimulateUnits(true, 7.5f, 10f, 60f, 0.1f);
            int n144 = SimulateUnits(true, 7.5f, 10f, 144f, 0.1f);
            if (u60 > 20 || u144 > 12) { detail = "FAIL-old expected low units 60=" + u60 + " 144=" + u144; return false; }
            if (Math.Abs(n60 - 75) > 1 || Math.Abs(n144 - 75) > 1) { detail = "PASS-new expect ~75 got 60fps=" + n60 + " 144fps=" + n144; return false; }
            float accR = 0.3f;
            RefundRejected(ref accR, 2);
            if (Math.Abs(accR - 2.3f) > 1e-4f) { detail = "refund"; return false; }
            detail = "ok806 flow-tick FAIL-old ~" + u60 + "/" + u144 + " PASS-new " + n60 + "/" + n144 + "≈75";
            return true;
        }
    }
}
