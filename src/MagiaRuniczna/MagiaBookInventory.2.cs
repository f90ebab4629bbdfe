/*
 * Pays rune-book and rune-station costs from the player's inventory, an equipped backpack and
 * nearby chests, and turns loose rune items into book unlocks. Counting goes through Count, which
 * can sit behind a half-second cache per prefab. Paying goes through Take, which checks every
 * requirement across all sources first and only then removes items, drawing from the player, then
 * the backpack, then chests. ChestTakeable decides which chests may be used: it rejects busy
 * chests and, when asked to claim, takes network ownership before any items are removed. The sweep
 * methods map each rune item to a MagiaRuneId, raise its unlock level in MagiaBookState and remove
 * the item, then save the state and make sure the player has the book. The shared InvGuard counter
 * is raised around the removals in Take, the sweeps and EnsureBook, so that nested sweeps return
 * early.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    public static class MagiaBookInventory
    {
        internal static ConfigEntry<bool> FromChests;
        internal static ConfigEntry<float> ChestRadius;
        internal static ConfigEntry<bool> MigrationEnabled;
        internal static ConfigEntry<bool> UseCraftFromContainers;
        internal static ConfigEntry<bool> UseBackpacks;
        internal static ConfigEntry<bool> PickupConvertEnabled;

        /// <summary>
        /// Key in the player's m_customData. Only the value "1" marks the one-time migration as
        /// done.
        /// </summary>
        public const string MigratedKey = "MagiaRuniczna_MigratedBook_v1";

        /// <summary>
        /// Re-entrancy counter. SweepContainer, SweepStandaloneRunes and MigratePlayer return early
        /// while it is above zero. Take, the sweeps and EnsureBook raise it around their inventory
        /// changes and lower it again in a finally block.
        /// </summary>
        internal static int InvGuard;
        /// <summary>
        /// Book accepts a case-insensitive prefab name or a shared-name token match. Exact needs
        /// the drop prefab name to equal the key case-sensitively.
        /// </summary>
        internal enum Match { Book, Exact }

        /// <summary>
        /// Seconds a cached count stays valid. It is measured with unscaled time, so pausing or
        /// time scaling does not stretch it.
        /// </summary>
        internal const float CountCacheSec = 0.5f;

        /// <summary>
        /// Counts for Match.Book, with keys compared case-insensitively to agree with that
        /// matching.
        /// </summary>
        private static readonly Dictionary<string, CountEntry> s_countCache
            = new Dictionary<string, CountEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Counts for Match.Exact, with ordinal keys to agree with its case-sensitive prefab
        /// comparison.
        /// </summary>
        private static readonly Dictionary<string, CountEntry> s_exactCache
            = new Dictionary<string, CountEntry>();

        /// <summary>
        /// One cached count: N items found at unscaled time At. Cached updates this object in place
        /// when it refreshes the count.
        /// </summary>
        private sealed class CountEntry
        {
            public int N;
            public float At;
        }

        /// <summary>
        /// Registers the admin-only settings in the synchronized section. ChestRadius is limited to
        /// 0–40 metres.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            FromChests = cfg.Bind("0 - Ksiega Run (synchronizowane)", "KsiegaZeSkrzynV2", true,
                new ConfigDescription("0.32.0: licz materiały też ze skrzyń w promieniu.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ChestRadius = cfg.Bind("0 - Ksiega Run (synchronizowane)", "KsiegaPromienSkrzynV2", 10f,
                new ConfigDescription("Promień skrzyń (m).", new AcceptableValueRange<float>(0f, 40f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            UseCraftFromContainers = cfg.Bind("0 - Ksiega Run (synchronizowane)", "KsiegaZeSkrzynCraftFromContainers", true,
                new ConfigDescription("0.37.32: gdy zainstalowany jest mod Craft From Containers (aedenthorn.CraftFromContainers), koszty Księgi i stacji run liczą i biorą też ze skrzyń, które ten mod udostępnia (jego zasięg i filtry). Bez tego moda nic się nie zmienia.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            UseBackpacks = cfg.Bind("0 - Ksiega Run (synchronizowane)", "KsiegaZPlecakaAdventureBackpacks", true,
                new ConfigDescription("0.37.34: gdy zainstalowany jest Adventure Backpacks, koszty Księgi i stacji run liczą i biorą też z założonego plecaka (po plecaku gracza, przed skrzyniami). Bez tego moda nic się nie zmienia.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MigrationEnabled = cfg.Bind("0 - Ksiega Run (synchronizowane)", "KsiegaMigracjaV2", true,
                new ConfigDescription("0.32.3: jednorazowa migracja starych run → odblokowania + Księga (po spawnie).", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            PickupConvertEnabled = cfg.Bind("0 - Ksiega Run (synchronizowane)", "KsiegaKonwersjaPickupV3", true,
                new ConfigDescription("0.33.1: konwertuj starą runę przy pickup/AddItem → kredyt w księdze + usuń (InvGuard). false = wyłącz.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// A null item or an empty key never matches. In Book mode a shared name such as "$item_X"
        /// also matches the key "X", because MatchesToken strips the item prefixes from both sides.
        /// </summary>
        internal static bool Matches(ItemDrop.ItemData it, string prefab, Match m)
        {
            if (it == null || string.IsNullOrEmpty(prefab)) return false;
            string pn = it.m_dropPrefab != null ? it.m_dropPrefab.name : "";
            if (m == Match.Exact)
                return it.m_dropPrefab != null && pn == prefab;
            if (string.Equals(pn, prefab, StringComparison.OrdinalIgnoreCase)) return true;
            return MatchesToken(it.m_shared != null ? it.m_shared.m_name : "", prefab);
        }

        /// <summary>
        /// Sums stack sizes, not item entries: two matching stacks of 30 and 12 count as 42.
        /// </summary>
        private static int CountIn(Inventory inv, string prefab, Match m)
        {
            if (inv == null) return 0;
            int n = 0;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                if (Matches(it, prefab, m)) n += it.m_stack;
            return n;
        }

        /// <summary>
        /// Removes up to amount and returns how many were removed, which is fewer when the
        /// inventory runs short. It walks from the last item backwards, so later items are used
        /// first. If removing a whole stack shrinks the list, the items not yet visited keep their
        /// indices.
        /// </summary>
        private static int TakeFrom(Inventory inv, string prefab, int amount, Match m)
        {
            if (inv == null || amount <= 0) return 0;
            int moved = 0;
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            for (int i = all.Count - 1; i >= 0 && moved < amount; i--)
            {
                ItemDrop.ItemData it = all[i];
                if (!Matches(it, prefab, m)) continue;
                // Example: stack 20, amount 50, moved 35 gives take 15, which finishes the
                // request.
                int take = Mathf.Min(it.m_stack, amount - moved);
                if (take <= 0) continue;
                inv.RemoveItem(it, take);
                moved += take;
            }
            return moved;
        }

        /// <summary>
        /// Totals the player, the equipped backpack and each takeable chest in range. Each source
        /// has its own try block, so a failing source only drops its own share. Chests are checked
        /// without claiming, so this count can include chests that Take later fails to claim.
        /// </summary>
        private static int Count(Player p, string prefab, Match m)
        {
            if (p == null || string.IsNullOrEmpty(prefab)) return 0;
            int total = 0;
            try { total += CountIn(p.GetInventory(), prefab, m); } catch (Exception ex) { MagiaLog.Site("MagiaBookInventory.Count#gracz", ex); }
            try { Inventory bp = MagiaAdventureBackpacks.Equipped(p); if (bp != null) total += CountIn(bp, prefab, m); } catch (Exception ex) { MagiaLog.Site("MagiaBookInventory.Count#plecak", ex); }
            foreach (Container c in ChestsInRange(p))
            {
                if (!ChestTakeable(c, false)) continue;
                try { total += CountIn(c.GetInventory(), prefab, m); } catch (Exception ex) { MagiaLog.Site("MagiaBookInventory.Count#skrzynia", ex); }
            }
            return total;
        }

        /// <summary>
        /// Clears the caches first because the counts are about to change. Every requirement is
        /// then counted across all sources before anything is removed. A single shortfall is logged
        /// under the who label and returns false with nothing taken.
        /// </summary>
        private static bool Take(Player p, List<KeyValuePair<string, int>> req, Match m, string who)
        {
            if (p == null || req == null) return false;
            InvalidateCounts();
            Inventory inv = p.GetInventory();
            Inventory bpInv = MagiaAdventureBackpacks.Equipped(p);
            List<Container> chests = new List<Container>();
            // Ownership is claimed here (claim true), so the listed chests are ones this client
            // may change. Chests it cannot claim are left out of both the check and the removal.
            foreach (Container c in ChestsInRange(p))
                if (ChestTakeable(c, true)) chests.Add(c);
            foreach (KeyValuePair<string, int> pair in req)
            {
                int have = 0;
                try { have = CountIn(inv, pair.Key, m) + CountIn(bpInv, pair.Key, m); } catch (Exception ex) { MagiaLog.Site("MagiaBookInventory.Take#licz", ex); }
                foreach (Container c in chests)
                {
                    try { have += CountIn(c.GetInventory(), pair.Key, m); }
                    catch (Exception ex) { MagiaLog.Site("MagiaBookInventory.Take#liczSkrzynia", ex); }
                }
                if (have < pair.Value)
                {
                    MagiaRunicznaPlugin.Log.LogInfo(who + ": " + pair.Key + " – do wzięcia " + have + "/" + pair.Value +
                        " (część skrzyń może być zajęta), nic nie pobrano.");
                    return false;
                }
            }
            // Raised while items move, so the sweep methods, which check InvGuard, return early if
            // they are reached during the removals.
            InvGuard++;
            try
            {
                foreach (KeyValuePair<string, int> pair in req)
                {
                    // Draws from the player first, then the backpack, then chests in list order.
                    // Each step asks only for what is still needed.
                    int need = pair.Value - TakeFrom(inv, pair.Key, pair.Value, m);
                    if (bpInv != null && need > 0)
                    {
                        try { need -= TakeFrom(bpInv, pair.Key, need, m); }
                        catch (Exception ex) { MagiaLog.Site("MagiaBookInventory.Take#plecak", ex); }
                    }
                    foreach (Container c in chests)
                    {
                        if (need <= 0) break;
                        // Re-checked without claiming, because a chest may have become busy
                        // between the check pass and now.
                        if (c == null || !ChestTakeable(c, false)) continue;
                        try { need -= TakeFrom(c.GetInventory(), pair.Key, need, m); }
                        catch (Exception ex) { MagiaLog.Site("MagiaBookInventory.Take#skrzynia", ex); }
                    }
                    // Returns false when a requirement still cannot be met after every source.
                    // Items removed for earlier requirements are not put back.
                    if (need > 0) return false;
                }
                return true;
            }
            finally { InvGuard--; }
        }

        /// <summary>
        /// Returns the stored count for this prefab while it is younger than CountCacheSec;
        /// otherwise it recounts and stores the result. Example: counted at 12.0 s, asked at 12.3 s
        /// gives the cached value, while asking at 12.5 s recounts.
        /// </summary>
        private static int Cached(Dictionary<string, CountEntry> cache, Player p, string prefab, Match m)
        {
            if (p == null || string.IsNullOrEmpty(prefab)) return 0;
            float now = UnityEngine.Time.unscaledTime;
            CountEntry hit;
            if (cache.TryGetValue(prefab, out hit) && CacheFresh(hit.At, now))
                return hit.N;
            int n = Count(p, prefab, m);
            if (hit == null) { hit = new CountEntry(); cache[prefab] = hit; }
            hit.N = n;
            hit.At = now;
            return n;
        }

        /// <summary>
        /// Fresh only if now is not earlier than at and less than CountCacheSec has passed. A stamp
        /// from the future, such as at 5.0 with now 4.9, counts as stale.
        /// </summary>
        internal static bool CacheFresh(float at, float now)
        {
            return now >= at && now - at < CountCacheSec;
        }

        /// <summary>
        /// Take calls this before removing items, so no count taken before a payment is served
        /// after it.
        /// </summary>
        internal static void InvalidateCounts()
        {
            s_countCache.Clear();
            s_exactCache.Clear();
        }

        public static int CountPrefabCached(Player p, string prefabName)
        {
            return Cached(s_countCache, p, prefabName, Match.Book);
        }

        /// <summary>
        /// Uncached, so CanAfford sees the current contents.
        /// </summary>
        public static int CountPrefab(Player p, string prefabName)
        {
            return Count(p, prefabName, Match.Book);
        }

        /// <summary>
        /// A null list is affordable. The loop stops at the first short requirement and puts its
        /// label and have/need pair in missing, for example "… (3/5)".
        /// </summary>
        public static bool CanAfford(Player p, List<KeyValuePair<string, int>> reqs, out string missing)
        {
            missing = null;
            if (reqs == null) return true;
            foreach (KeyValuePair<string, int> r in reqs)
            {
                int have = CountPrefab(p, r.Key);
                if (have < r.Value)
                {
                    missing = MagiaBookCosts.FormatReq(p, r.Key, r.Value) + " (" + have + "/" + r.Value + ")";
                    return false;
                }
            }
            return true;
        }

        public static bool Consume(Player p, List<KeyValuePair<string, int>> reqs)
        {
            return Take(p, reqs, Match.Book, "Księga: koszt");
        }

        /// <summary>
        /// Exact matching over the same sources as CountPrefab, without the cache.
        /// </summary>
        public static int CountExactWithChests(Player p, string prefab)
        {
            return Count(p, prefab, Match.Exact);
        }

        public static int CountExactCached(Player p, string prefab)
        {
            return Cached(s_exactCache, p, prefab, Match.Exact);
        }

        /// <summary>
        /// Uses cached counts, so the answer may lag the real contents by up to CountCacheSec.
        /// Returns false for a null player or list.
        /// </summary>
        public static bool HasExactCached(Player p, List<KeyValuePair<string, int>> req)
        {
            if (p == null || req == null) return false;
            foreach (KeyValuePair<string, int> r in req)
                if (CountExactCached(p, r.Key) < r.Value) return false;
            return true;
        }

        public static bool TakeExactWithChests(Player p, List<KeyValuePair<string, int>> req)
        {
            return Take(p, req, Match.Exact, "Stacja run");
        }

        /// <summary>
        /// Lists the chests from this plugin's own radius scan first, then adds containers from
        /// MagiaCraftFromContainers.Nearby that are not already listed. This order is the order in
        /// which Take draws from chests.
        /// </summary>
        private static List<Container> ChestsInRange(Player p)
        {
            List<Container> res = new List<Container>();
            if (p == null) return res;
            OwnChestsInRange(p, res);
            // A null setting, meaning Bind has not run, counts as enabled here.
            if (UseCraftFromContainers == null || UseCraftFromContainers.Value)
            {
                foreach (Container c in MagiaCraftFromContainers.Nearby(p.transform.position))
                    if (c != null && !res.Contains(c)) res.Add(c);
            }
            return res;
        }

        /// <summary>
        /// Adds chests within ChestRadius that pass the private-area check, scanning every
        /// Container object in the scene. Does nothing when FromChests is off or unbound, or when
        /// the radius is 0.1 m or less.
        /// </summary>
        private static void OwnChestsInRange(Player p, List<Container> res)
        {
            if (FromChests == null || !FromChests.Value) return;
            float r = ChestRadius != null ? ChestRadius.Value : 10f;
            if (r <= 0.1f) return;
            try
            {
                Vector3 pos = p.transform.position;
                foreach (Container c in UnityEngine.Object.FindObjectsOfType<Container>())
                {
                    if (c == null) continue;
                    if (Vector3.Distance(pos, c.transform.position) > r) continue;
                    bool pa = false;
                    // If the access check throws, pa stays false and the chest is skipped.
                    try { pa = PrivateArea.CheckAccess(c.transform.position, 0f, false, false); }
                    catch (Exception ex) { MagiaLog.Site("MagiaBookInventory.ChestsInRange#osłona", ex); }
                    if (!pa) continue;
                    res.Add(c);
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBookInventory.ChestsInRange", ex); }
        }

        /// <summary>
        /// True only for a valid network view that this client already owns. It never claims
        /// ownership.
        /// </summary>
        private static bool OwnsChest(Container c)
        {
            try
            {
                ZNetView nv = c != null ? (c.GetComponent<ZNetView>() ?? c.GetComponentInParent<ZNetView>()) : null;
                return nv != null && nv.IsValid() && nv.IsOwner();
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBookInventory.OwnsChest", ex); return false; }
        }

        /// <summary>
        /// Rejects chests that lack a valid network view and ZDO, or that are busy. When
        /// MultiUserChest is present, a chest it ignores is refused unless this client owns it. An
        /// owned chest is always takeable, and an unowned one is takeable for counting (claim
        /// false). With claim true the method requests ownership and succeeds only if ownership is
        /// held right afterwards and the chest is still not busy.
        /// </summary>
        internal static bool ChestTakeable(Container c, bool claim)
        {
            if (c == null) return false;
            try
            {
                ZNetView nv = c.GetComponent<ZNetView>();
                if (nv == null) nv = c.GetComponentInParent<ZNetView>();
                if (nv == null || !nv.IsValid() || nv.GetZDO() == null) return false;
                if (ChestBusy(c, nv)) return false;
                if (MagiaMultiUserChest.Present && MagiaMultiUserChest.Ignored(nv) && !nv.IsOwner())
                    return false;
                if (nv.IsOwner()) return true;
                if (!claim) return true;
                nv.ClaimOwnership();
                return nv.IsOwner() && !ChestBusy(c, nv);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBookInventory.ChestTakeable", ex); return false; }
        }

        /// <summary>
        /// Busy if the component reports in use, the ZDO inUse value is 1, or an attached wagon is
        /// in use. A null chest counts as busy.
        /// </summary>
        internal static bool ChestBusy(Container c, ZNetView nv)
        {
            if (c == null) return true;
            if (c.IsInUse()) return true;
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            bool zdoInUse = zdo != null && zdo.GetInt(ZDOVars.s_inUse, 0) == 1;
            bool wagon = c.m_wagon != null && c.m_wagon.InUse();
            return BusyFlags(zdoInUse, wagon);
        }

        internal static bool BusyFlags(bool zdoInUse, bool wagonInUse)
        {
            return zdoInUse || wagonInUse;
        }

        /// <summary>
        /// Strips "$item_" and then "item_" from both names before a case-insensitive compare, so
        /// "$item_Thing" and "item_thing" both reduce to "thing".
        /// </summary>
        private static bool MatchesToken(string sharedName, string prefab)
        {
            string a = (sharedName ?? "").Replace("$item_", "").Replace("item_", "");
            string b = (prefab ?? "").Replace("$item_", "").Replace("item_", "");
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only when the stored value is exactly "1". Any exception reads as not done.
        /// </summary>
        public static bool IsMigrationDone(Player p)
        {
            try
            {
                if (p == null || p.m_customData == null) return false;
                string v;
                return p.m_customData.TryGetValue(MigratedKey, out v) && v == "1";
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBookInventory.L368", ex); return false; }
        }

        public static void MarkMigrationDone(Player p)
        {
            try
            {
                if (p == null || p.m_customData == null) return;
                p.m_customData[MigratedKey] = "1";
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBookInventory.MarkMigrationDone#1", ex); }
        }

        /// <summary>
        /// Runs only in test mode. It raises the first 24 rune ids by numeric value to level 4,
        /// saves the state and gives the player the book.
        /// </summary>
        public static void ApplyTestMode(Player p)
        {
            if (p == null || !MagiaBookItem.IsTestMode) return;
            MagiaBookState.EnsureLoaded();
            for (int i = 0; i < 24; i++)
                MagiaBookState.RaiseUnlock((MagiaRuneId)(byte)i, 4);
            MagiaBookState.Flush();
            EnsureBook(p);
            MagiaLog.Once(MagiaRunicznaPlugin.Log, "book.testmode",
                "Księga TRYB TESTOWY: wszystkie runy L4 + księga w ekwipunku", LogLevel.Info);
        }

        /// <summary>
        /// Calls UnequipItem with false when the item is equipped. If the check or that call
        /// throws, it retries with true and logs only a failure of the retry.
        /// </summary>
        private static void UnequipIfNeeded(Player p, ItemDrop.ItemData it)
        {
            if (p == null || it == null) return;
            try
            {
                if (p.IsItemEquiped(it))
                    p.UnequipItem(it, false);
            }
            catch
            {
                try { p.UnequipItem(it, true); }
                catch (Exception ex) { MagiaLog.Site("MagiaBookInventory.UnequipIfNeeded#1", ex); }
            }
        }

        /// <summary>
        /// Maps the item to a rune id, first by shared name and prefab name together, then by
        /// prefab name alone for items that SharedRuneItemSetup marks as magia runes. On success it
        /// raises the unlock to the item's quality, queues the item for removal, increments
        /// credited and adds a log line. The book item is never credited.
        /// </summary>
        private static bool TryCreditAndQueueRemove(ItemDrop.ItemData it, List<ItemDrop.ItemData> toRemove,
            List<string> logLines, string where, ref int credited)
        {
            if (it == null || MagiaBookAccess.IsBookItem(it)) return false;
            bool magia = SharedRuneItemSetup.IsMagiaRune(it);
            MagiaRuneId id;
            if (!TryMapItemToId(it, out id))
            {
                if (!magia)
                    return false;
                string pn = it.m_dropPrefab != null ? it.m_dropPrefab.name : "";
                if (!TryMapPrefabName(pn, out id))
                    return false;
            }
            // Clamps quality to 1–4, with 0 read as 1: quality 0 gives L1, 3 gives L3 and 6 gives
            // L4.
            int q = Mathf.Clamp(Mathf.Max(1, it.m_quality), 1, 4);
            int before = MagiaBookState.GetUnlockRaw(id);
            MagiaBookState.RaiseUnlock(id, q);
            toRemove.Add(it);
            credited++;
            logLines.Add(where + " " + MagiaBookAccess.DisplayName(id) + " L" + q +
                (q > before ? " (było L" + before + ")" : " (już L" + before + ")"));
            return true;
        }

        /// <summary>
        /// Runs the same mapping test as TryCreditAndQueueRemove but credits nothing. It decides
        /// whether an inventory needs sweeping at all.
        /// </summary>
        private static bool IsStandaloneRune(ItemDrop.ItemData it)
        {
            if (it == null || MagiaBookAccess.IsBookItem(it)) return false;
            MagiaRuneId id;
            if (TryMapItemToId(it, out id)) return true;
            if (!SharedRuneItemSetup.IsMagiaRune(it)) return false;
            string pn = it.m_dropPrefab != null ? it.m_dropPrefab.name : "";
            return TryMapPrefabName(pn, out id);
        }

        private static bool HasStandaloneRune(Inventory inv)
        {
            if (inv == null) return false;
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            if (items == null) return false;
            for (int i = 0; i < items.Count; i++)
            {
                // An item that throws during the check is skipped, and the scan continues.
                try { if (IsStandaloneRune(items[i])) return true; }
                catch (Exception ex) { MagiaLog.Site("MagiaBookInventory.HasStandaloneRune#1", ex); }
            }
            return false;
        }

        private static bool TryMapPrefabName(string pn, out MagiaRuneId id)
        {
            // The name is lowercased and the second argument is false, unlike TryMapItemToId,
            // which passes true on a combined string.
            return MagiaRuniczna.Core.MrRunes.TryMatch((pn ?? "").ToLowerInvariant(), false, out id);
        }

        /// <summary>
        /// Works on a copy of the item list, so the removals do not disturb the loop. All items are
        /// credited first and then removed, each in its own try block, so one bad item does not
        /// stop the rest. Returns the number credited. Chest sweeps pass a null player, which skips
        /// unequipping.
        /// </summary>
        public static int SweepInventory(Player p, Inventory inv, string where, List<string> logLines)
        {
            if (inv == null) return 0;
            int credited = 0;
            List<ItemDrop.ItemData> items;
            try { items = new List<ItemDrop.ItemData>(inv.GetAllItems()); }
            catch (Exception ex) { MagiaLog.Site("MagiaBookInventory.L488", ex); return 0; }

            List<ItemDrop.ItemData> toRemove = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData it in items)
            {
                try
                {
                    TryCreditAndQueueRemove(it, toRemove, logLines, where, ref credited);
                }
                catch (Exception ex) { MagiaLog.Site("MagiaBookInventory.SweepInventory#1", ex); }
            }
            for (int i = 0; i < toRemove.Count; i++)
            {
                try
                {
                    UnequipIfNeeded(p, toRemove[i]);
                    inv.RemoveItem(toRemove[i]);
                }
                catch (Exception ex) { MagiaLog.Site("MagiaBookInventory.SweepInventory#2", ex); }
            }
            return credited;
        }

        /// <summary>
        /// Visits chests in the radius that pass the private-area check and sweeps only those
        /// holding a rune. Ownership is claimed only after a rune is found, so chests with nothing
        /// to convert are not claimed.
        /// </summary>
        public static int SweepNearbyChests(Player p, List<string> logLines)
        {
            if (p == null) return 0;
            if (FromChests != null && !FromChests.Value) return 0;
            float r = ChestRadius != null ? ChestRadius.Value : 10f;
            if (r <= 0.1f) return 0;
            int credited = 0;
            try
            {
                Container[] all = UnityEngine.Object.FindObjectsOfType<Container>();
                Vector3 pos = p.transform.position;
                foreach (Container c in all)
                {
                    if (c == null) continue;
                    if (Vector3.Distance(pos, c.transform.position) > r) continue;
                    try
                    {
                        if (!PrivateArea.CheckAccess(c.transform.position, 0f, false, false)) continue;
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaBookInventory.SweepNearbyChests#1", ex); }
                    Inventory inv = null;
                    try { inv = c.GetInventory(); }
                    catch (Exception ex) { MagiaLog.Site("MagiaBookInventory.SweepNearbyChests#2", ex); }
                    if (!HasStandaloneRune(inv))
                        continue;
                    if (!ChestTakeable(c, true)) continue;
                    credited += SweepInventory(null, inv, "chest", logLines);
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBookInventory.SweepNearbyChests#3", ex); }
            return credited;
        }

        /// <summary>
        /// Sweeps one chest without claiming it: it proceeds only if the chest holds a rune and
        /// this client already owns it. Returns early while InvGuard is raised and raises it itself
        /// for the whole run. State is saved and the player told only when something was credited.
        /// </summary>
        public static void SweepContainer(Container c)
        {
            if (!MagiaBookItem.IsEnabled || c == null) return;
            if (InvGuard > 0) return;
            InvGuard++;
            try
            {
                MagiaBookState.EnsureLoaded();
                Inventory inv = null;
                try { inv = c.GetInventory(); }
                catch (Exception ex) { MagiaLog.Site("MagiaBookInventory.SweepContainer#1", ex); }
                if (!HasStandaloneRune(inv))
                    return;
                var log = new List<string>();
                if (!OwnsChest(c))
                    return;
                int n = SweepInventory(null, inv, "open-chest", log);
                if (n > 0)
                {
                    MagiaBookState.Flush();
                    MagiaRunicznaPlugin.Log.LogInfo("Księga sweep skrzynia: " + n + " → " + string.Join("; ", log));
                    try
                    {
                        Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                            "Runy ze skrzyni → Księga (" + n + ")");
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaBookInventory.SweepContainer#2", ex); }
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Once(MagiaRunicznaPlugin.Log, "book.sweep.chest", "SweepContainer: " + ex.Message, LogLevel.Warning);
            }
            finally { InvGuard--; }
        }

        /// <summary>
        /// Sweeps the player's inventory and, unless includeChests is false, nearby chests, all
        /// under one InvGuard raise. If anything was credited it saves the state, makes sure the
        /// book is present, logs and shows a centre message. Returns the credited count, or 0 when
        /// guarded, disabled or given a null player.
        /// </summary>
        public static int SweepStandaloneRunes(Player p, bool includeChests = true)
        {
            if (p == null || !MagiaBookItem.IsEnabled) return 0;
            if (InvGuard > 0) return 0;
            InvGuard++;
            int total = 0;
            try
            {
                MagiaBookState.EnsureLoaded();
                var logLines = new List<string>();
                total += SweepInventory(p, p.GetInventory(), "inv", logLines);
                if (includeChests)
                    total += SweepNearbyChests(p, logLines);
                if (total > 0)
                {
                    MagiaBookState.Flush();
                    EnsureBook(p);
                    MagiaRunicznaPlugin.Log.LogInfo("Księga sweep: " + total + " → " + string.Join("; ", logLines));
                    try
                    {
                        p.Message(MessageHud.MessageType.Center,
                            "Runy przeniesione do Księgi (" + total + ")");
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaBookInventory.SweepStandaloneRunes#1", ex); }
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Once(MagiaRunicznaPlugin.Log, "book.sweep", "SweepStandalone: " + ex.Message, LogLevel.Warning);
            }
            finally { InvGuard--; }
            return total;
        }

        /// <summary>
        /// The sweep, test mode and book check run on every call. The migration flag only decides
        /// whether this call marks the migration done and logs it. Returns early while InvGuard is
        /// raised, since SweepStandaloneRunes would return 0 then anyway.
        /// </summary>
        public static void MigratePlayer(Player p)
        {
            if (p == null) return;
            if (!MagiaBookItem.IsEnabled) return;
            if (MigrationEnabled != null && !MigrationEnabled.Value) return;
            if (InvGuard > 0) return;

            // Read before the sweep. The flag is written only after the sweep and book steps have
            // run.
            bool needSaveFlag = !IsMigrationDone(p);
            int swept = SweepStandaloneRunes(p);
            ApplyTestMode(p);
            EnsureBook(p);

            if (needSaveFlag)
            {
                MarkMigrationDone(p);
                MagiaLog.Once(MagiaRunicznaPlugin.Log, "book.migrate.ok",
                    "Migracja v1 DONE (sweep=" + swept + ", test=" + MagiaBookItem.IsTestMode + ")", LogLevel.Info);
                MagiaRunicznaPlugin.Log.LogInfo("Migracja MagiaRuniczna_MigratedBook_v1: sweep=" + swept);
            }
        }

        /// <summary>
        /// Adds one book when the player's inventory has none. InvGuard is raised around the add,
        /// so sweep paths that run meanwhile return early.
        /// </summary>
        public static void EnsureBook(Player p)
        {
            if (p == null) return;
            if (!MagiaBookItem.IsEnabled) return;
            if (MagiaBookAccess.HasBookInInventory(p)) return;
            InvGuard++;
            try
            {
                GameObject prefab = ObjectDB.instance?.GetItemPrefab("MagiaRuniczna_KsiegaRun");
                if (prefab == null)
                {
                    MagiaRunicznaPlugin.Log.LogWarning("Migracja: brak prefabu Księgi.");
                    return;
                }
                Inventory inv = p.GetInventory();
                if (inv == null) return;
                // Stack 1, quality 1, variant 0 and no crafter. HardenItemInstance then runs on
                // the new item if one was added.
                ItemDrop.ItemData added = inv.AddItem(prefab.name, 1, 1, 0, 0L, "", false, false);
                if (added != null)
                {
                    try { SharedRuneItemSetup.HardenItemInstance(added); }
                    catch (Exception ex) { MagiaLog.Site("MagiaBookInventory.EnsureBook#1", ex); }
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Once(MagiaRunicznaPlugin.Log, "book.ensure", "EnsureBook: " + ex.Message, LogLevel.Warning);
            }
            finally { InvGuard--; }
        }

        /// <summary>
        /// Matches on the lowercased "sharedname|prefabname", so shared name "$item_X" with prefab
        /// "X" gives "$item_x|x". id defaults to MagiaRuneId.Light when nothing matches, so callers
        /// must check the return value.
        /// </summary>
        public static bool TryMapItemToId(ItemDrop.ItemData it, out MagiaRuneId id)
        {
            id = MagiaRuneId.Light;
            if (it == null || MagiaBookAccess.IsBookItem(it)) return false;
            string combo = ((it.m_shared != null ? it.m_shared.m_name : "") + "|" +
                (it.m_dropPrefab != null ? it.m_dropPrefab.name : "")).ToLowerInvariant();
            return MagiaRuniczna.Core.MrRunes.TryMatch(combo, true, out id);
        }
    }
}
