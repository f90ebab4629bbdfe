/*
 * Counts and removes material costs for the rune book and rune stations across the player's
 * inventory, an equipped backpack, nearby usable containers and MagiaSzafaCraft, and turns loose
 * rune items into unlock credit in MagiaBookState. Counting goes through Count, optionally behind
 * a half-second cache, while Take first checks every requirement against all sources and only then
 * removes items. Every removal is recorded, so a shortfall part-way through can be given back.
 * Container lists come from ChestsInRange, which merges a throttled scene scan (filtered by radius
 * and ward access) with MagiaCraftFromContainers.Nearby. ChestTakeable gates each container on ZDO
 * validity, busy state and ownership, and claims ownership only when items will really be removed.
 * The shared InvGuard counter is raised around mutations, and the sweep and migration entry points
 * return early while it is above zero.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
{
    public static class MagiaBookInventory
    {
        /// <summary>
        /// When false, OwnChestsInRange adds nothing and SweepNearbyChests returns 0, but
        /// ChestsInRange still adds containers from MagiaCraftFromContainers. OwnChestsInRange
        /// treats an unbound (null) entry as disabled, while SweepNearbyChests treats it as
        /// enabled.
        /// </summary>
        internal static ConfigEntry<bool> FromChests;
        /// <summary>
        /// Radius in metres, limited to 0–40 by the acceptable range. A value of 0.1 or less turns
        /// off both the own-container scan and the container sweep; an unbound entry falls back to
        /// 10.
        /// </summary>
        internal static ConfigEntry<float> ChestRadius;
        /// <summary>
        /// Read only by MigratePlayer, which returns early when it is bound and false; a null entry
        /// does not block migration.
        /// </summary>
        internal static ConfigEntry<bool> MigrationEnabled;
        // 0.37.32
        internal static ConfigEntry<bool> UseCraftFromContainers;
        // 0.37.34
        internal static ConfigEntry<bool> UseBackpacks;
        internal static ConfigEntry<bool> PickupConvertEnabled; // 0.33.1
        /// <summary>
        /// Key in the player's custom data; MarkMigrationDone writes "1" and IsMigrationDone
        /// accepts only that exact value.
        /// </summary>
        public const string MigratedKey = "MagiaRuniczna_MigratedBook_v1";
        /// <summary>
        /// Nesting counter rather than a flag: Take, CraftChestTake, EnsureBook and the sweeps each
        /// increment it and decrement it in finally. Calls can therefore nest (SweepStandaloneRunes
        /// calls EnsureBook) without clearing the guard early.
        /// </summary>
        internal static int InvGuard;

        /// <summary>
        /// Lifetime of cached item counts and also the rescan interval for the scene-wide container
        /// array; for example, a count stored at t=3.2 is reused until t=3.7.
        /// </summary>
        internal const float CountCacheSec = 0.5f;

        /// <summary>
        /// Book-mode cache keyed case-insensitively, matching Match.Book, which compares prefab
        /// names ignoring case.
        /// </summary>
        private static readonly Dictionary<string, CountEntry> s_countCache =
            new Dictionary<string, CountEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One cached count: N is the result of Count and At is Time.unscaledTime when it was
        /// computed. Cached overwrites an existing entry in place rather than allocating a new one.
        /// </summary>
        private sealed class CountEntry
        {
            public int N;
            public float At;
        }

        /// <summary>
        /// Exact-mode cache with ordinal keys, because Match.Exact compares prefab names
        /// case-sensitively.
        /// </summary>
        private static readonly Dictionary<string, CountEntry> s_exactCache = new Dictionary<string, CountEntry>();
        /// <summary>
        /// Container snapshot for CraftChestCount and CraftChestTake, rebuilt at most once per
        /// second. It is not cleared by InvalidateCounts.
        /// </summary>
        private static List<Container> s_craftChests = new List<Container>();
        /// <summary>
        /// The start value of -999 makes the first call to CraftChestsCached rebuild the snapshot.
        /// </summary>
        private static float s_craftChestsAt = -999f;

        /// <summary>
        /// Result of the last scene-wide FindObjectsOfType&lt;Container&gt; call, shared by every
        /// OwnChestsInRange call within the cache window.
        /// </summary>
        private static Container[] s_allChests818 = Array.Empty<Container>();
        /// <summary>
        /// Starts at -999 so the first AllContainers818 call always scans.
        /// </summary>
        private static float s_allChestsAt818 = -999f;

        /// <summary>
        /// Registers all entries in one config section, each flagged IsAdminOnly. Until this runs,
        /// the entries are null and each reader applies its own null rule.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // Default on.
            FromChests = cfg.Bind("0 - Ksiega Run (synchronizowane)", "KsiegaZeSkrzynV2", true,
                new ConfigDescription("0.32.0: licz materiały też ze skrzyń w promieniu.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // AcceptableValueRange clamps the value to 0–40 m; OwnChestsInRange and
            // SweepNearbyChests read it directly.
            ChestRadius = cfg.Bind("0 - Ksiega Run (synchronizowane)", "KsiegaPromienSkrzynV2", 10f,
                new ConfigDescription("Promień skrzyń (m).", new AcceptableValueRange<float>(0f, 40f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));

            // 0.37.32 — zasięg / filtry definiuje konfiguracja Craft From Containers.
            UseCraftFromContainers = cfg.Bind("0 - Ksiega Run (synchronizowane)", "KsiegaZeSkrzynCraftFromContainers", true,
                new ConfigDescription("0.37.32: gdy zainstalowany jest mod Craft From Containers (aedenthorn.CraftFromContainers), koszty Księgi i stacji run liczą i biorą też ze skrzyń, które ten mod udostępnia (jego zasięg i filtry). Bez tego moda nic się nie zmienia.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

            // 0.37.34 — tylko plecak gracza
            UseBackpacks = cfg.Bind("0 - Ksiega Run (synchronizowane)", "KsiegaZPlecakaAdventureBackpacks", true,
                new ConfigDescription("0.37.34: gdy zainstalowany jest Adventure Backpacks, koszty Księgi i stacji run liczą i biorą też z założonego plecaka (po plecaku gracza, przed skrzyniami). Bez tego moda nic się nie zmienia.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

            // Default on; the first-run bookkeeping in MigratePlayer depends on it.
            MigrationEnabled = cfg.Bind("0 - Ksiega Run (synchronizowane)", "KsiegaMigracjaV2", true,
                new ConfigDescription("0.32.3: jednorazowa migracja starych run → odblokowania + Księga (po spawnie).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Bound with default true.
            PickupConvertEnabled = cfg.Bind("0 - Ksiega Run (synchronizowane)", "KsiegaKonwersjaPickupV3", true,
                new ConfigDescription("0.33.1: konwertuj starą runę przy pickup/AddItem → kredyt w księdze + usuń (InvGuard). false = wyłącz.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Selects how Matches compares an item to a requested prefab key.
        /// </summary>
        internal enum Match
        {
            /// <summary>
            /// Accepts a case-insensitive drop-prefab name match or a shared-name token match.
            /// </summary>
            Book,   // k == name || token shareda
            /// <summary>
            /// Only the drop prefab name counts, compared case-sensitively, so items that share a
            /// display token are kept apart.
            /// </summary>
            Exact,  // 1:1 prefab — nie miesza Migdałka i DobrejOśli
        }

        /// <summary>
        /// Under Book, an item with no drop prefab can still match through its shared name. For
        /// example, shared name "$item_wood" with key "Wood": pn is "", the token test strips the
        /// prefix to "wood", and the case-insensitive compare succeeds. Under Exact the same item
        /// fails because m_dropPrefab is null.
        /// </summary>
        internal static bool Matches(ItemDrop.ItemData it, string prefab, Match m)
        {
            // Null items and empty keys never match, so empty requirement keys count as zero.
            if (it == null || string.IsNullOrEmpty(prefab)) return false;
            string pn = it.m_dropPrefab != null ? it.m_dropPrefab.name : "";
            if (m == Match.Exact)
                return it.m_dropPrefab != null && pn == prefab;
            if (string.Equals(pn, prefab, StringComparison.OrdinalIgnoreCase)) return true;
            return MatchesToken(it.m_shared != null ? it.m_shared.m_name : "", prefab);
        }

        /// <summary>
        /// Sums m_stack over matching items, so a stack of 20 adds 20. A null inventory, such as no
        /// backpack, contributes 0.
        /// </summary>
        private static int CountIn(Inventory inv, string prefab, Match m)
        {
            if (inv == null) return 0;
            int n = 0;
            foreach (var it in inv.GetAllItems())
                if (Matches(it, prefab, m)) n += it.m_stack;
            return n;
        }

        /// <summary>
        /// Removes up to amount matching items and returns how many were actually removed, which
        /// may be fewer when stock runs out. It walks from the end so that, if RemoveItem shrinks
        /// the list, the indices still to be visited do not shift. Example: need 6 with matching
        /// stacks 5 then 3 (in list order) → takes 3 from the last stack, then 3 from the first.
        /// </summary>
        private static int TakeFrom(Inventory inv, string prefab, int amount, Match m)
        {
            if (inv == null || amount <= 0) return 0;
            int taken = 0;
            var items = inv.GetAllItems();
            for (int i = items.Count - 1; i >= 0 && taken < amount; i--)
            {
                var it = items[i];
                if (!Matches(it, prefab, m)) continue;
                // Caps each removal at what is still needed; an empty stack gives 0 and is
                // skipped.
                int take = Mathf.Min(it.m_stack, amount - taken);
                if (take <= 0) continue;
                inv.RemoveItem(it, take);
                taken += take;
            }
            return taken;
        }

        /// <summary>
        /// Sums four sources: player inventory, equipped backpack, takeable containers in range and
        /// MagiaSzafaCraft.CountNear. Each source sits in its own try, so a failure only drops that
        /// source's share. CountNear receives the key without the Match mode.
        /// </summary>
        private static int Count(Player p, string prefab, Match m)
        {
            if (p == null || string.IsNullOrEmpty(prefab)) return 0;
            int n = 0;
            try { n += CountIn(p.GetInventory(), prefab, m); } catch (Exception e) { MagiaLog.Site("MagiaBookInventory.Count#gracz", e); }
            try
            {
                var bp = MagiaAdventureBackpacks.Equipped(p);
                if (bp != null) n += CountIn(bp, prefab, m);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBookInventory.Count#plecak", e); }
            foreach (var c in ChestsInRange(p))
            {
                // Count passes claim: false, so counting never changes container ownership.
                if (!ChestTakeable(c, claim: false)) continue; // nie dotykaj cudzych (holowane)
                try { n += CountIn(c.GetInventory(), prefab, m); } catch (Exception e) { MagiaLog.Site("MagiaBookInventory.Count#skrzynia", e); }
            }
            // Added without the Match argument, so this part of the total does not follow the
            // requested mode.
            try { n += MagiaSzafaCraft.CountNear(p, prefab); } catch (Exception e) { MagiaLog.Site("MagiaBookInventory.Count#szafa", e); }
            return n;
        }

        /// <summary>
        /// One recorded removal: the inventory it came from, the container when it came from one
        /// (null for the player inventory and backpack), the prefab key and the amount.
        /// </summary>
        internal sealed class RefundBite
        {
            internal Inventory Inv;
            internal Container Chest;
            internal string Prefab;
            internal int N;
        }

        /// <summary>
        /// Zero or negative amounts and empty keys are not recorded, so takes that found nothing
        /// produce no refund entry.
        /// </summary>
        internal static void NoteBite(List<RefundBite> bites, Inventory inv, Container chest, string prefab, int n)
        {
            if (bites == null || n <= 0 || string.IsNullOrEmpty(prefab)) return;
            bites.Add(new RefundBite { Inv = inv, Chest = chest, Prefab = prefab, N = n });
        }

        /// <summary>
        /// Adds n items and measures how many really landed by comparing CountItems on the shared
        /// name before and after. Example: 7 present, 5 requested, room for 3 → 10 − 7 = 3.
        /// </summary>
        private static int GiveTo(Inventory inv, string prefab, int n)
        {
            if (inv == null || n <= 0 || string.IsNullOrEmpty(prefab)) return 0;
            int landed = 0;
            string sharedName = null;
            try
            {
                // Resolves the shared name from the ObjectDB prefab; if any link in that chain is
                // missing, the before/after measurement is impossible.
                var data = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                var ii = data != null ? data.GetComponent<ItemDrop>() : null;
                sharedName = ii != null && ii.m_itemData != null && ii.m_itemData.m_shared != null
                    ? ii.m_itemData.m_shared.m_name : null;
                if (sharedName != null) landed = inv.CountItems(sharedName);
                inv.AddItem(prefab, n, 1, 0, 0, "");
                if (sharedName != null)
                    return Math.Max(0, inv.CountItems(sharedName) - landed);
                // Without a shared name, all n are reported as landed.
                return n; // brak shareda/prefabu — nie udowodnimy, liczę wszystko
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaBookInventory.GiveTo", e);
                // After an exception, the before/after difference is still reported when the
                // shared name was resolved; otherwise 0 is reported.
                return sharedName != null ? Math.Max(0, inv.CountItems(sharedName) - landed) : 0;
            }
        }

        /// <summary>
        /// Returns each recorded bite in order: first to its original container, then whatever did
        /// not fit to playerInv (or the bite's own inventory when playerInv is null), then the rest
        /// to MagiaBifrostPiece.GiveBack. Example: 10 taken from a container that now accepts 6 → 6
        /// go back there and 4 go to the player inventory.
        /// </summary>
        internal static void RefundSources(List<RefundBite> bites, Inventory playerInv)
        {
            if (bites == null || bites.Count == 0) return;
            foreach (var b in bites)
            {
                // Null bites and non-positive amounts are skipped.
                if (b == null || b.N <= 0) continue;
                int put = b.N;
                bool hadChest = false;
                bool hitChest = false;
                MagiaCraftRefund4165Rules.Dest dest;
                try
                {
                    if (b.Chest != null)
                    {
                        var inv = b.Chest.GetInventory();
                        // hadChest records that the container still had an inventory, even if it
                        // then accepted nothing.
                        hadChest = inv != null;
                        if (hadChest)
                        {
                            int k = GiveTo(inv, b.Prefab, put);
                            if (k > 0)
                            {
                                put -= k;
                                hitChest = true;
                            }
                        }
                    }
                }
                catch (Exception e) { MagiaLog.Site("MagiaBookInventory.Refund#skrzynia", e); }
                if (put > 0)
                {
                    // The fallback inventory is tried whenever the container path left anything
                    // unplaced, including after an exception in that path.
                    int k = GiveTo(playerInv ?? b.Inv, b.Prefab, put);
                    put -= k;
                }
                if (put > 0)
                {
                    // GiveBack does not change put, so the flags passed to Choose below reflect
                    // only the container and inventory placements.
                    try { MagiaBifrostPiece.GiveBack(playerInv ?? b.Inv, b.Prefab, put); }
                    catch (Exception e) { MagiaLog.Site("MagiaBookInventory.Refund#ziemia", e); }
                }
                // The second flag is true when the container took some items, or when anything was
                // placed while a container inventory existed. The third flag is true when the
                // container or inventory took at least one item.
                dest = MagiaCraftRefund4165Rules.Choose(hadChest,
                    hitChest || (put < b.N && hadChest), put < b.N);
                MagiaRunicznaPlugin.Log?.LogWarning(
                    "BookTake4165: refund " + b.Prefab + " ×" + b.N + " → " + dest);
            }
        }

        /// <summary>
        /// Two-phase removal. First, each requirement is checked against the combined total of all
        /// sources, and the method returns false with nothing removed if any is short. Second, each
        /// requirement is removed in source order: inventory, backpack, containers, then
        /// MagiaSzafaCraft. If a requirement still cannot be filled, everything removed so far in
        /// this call, across all requirements, is refunded and false is returned.
        /// </summary>
        private static bool Take(Player p, List<KeyValuePair<string, int>> req, Match m, string who)
        {
            // A null player or list returns false, unlike CanAfford, which treats a null list as
            // affordable.
            if (p == null || req == null) return false;
            // Clears both count caches so later cached reads are recomputed.
            InvalidateCounts(); // stan zmienia się przez mutację — nic nie trzymamy

            var inv = p.GetInventory();
            var bp = MagiaAdventureBackpacks.Equipped(p);
            var chests = new List<Container>();
            // Containers are filtered with claim: true, so ownership of every usable container in
            // range is taken before the totals are checked, even when the call later aborts.
            foreach (var c in ChestsInRange(p))
                if (ChestTakeable(c, claim: true)) chests.Add(c);

            // Each entry is checked on its own, so two entries for the same key can together
            // exceed stock. That case passes here and is caught by the shortfall refund below.
            foreach (var kv in req)
            {
                int have = 0;
                try { have = CountIn(inv, kv.Key, m) + CountIn(bp, kv.Key, m); }
                catch (Exception e) { MagiaLog.Site("MagiaBookInventory.Take#licz", e); }
                foreach (var c in chests)
                {
                    try { have += CountIn(c.GetInventory(), kv.Key, m); }
                    catch (Exception e) { MagiaLog.Site("MagiaBookInventory.Take#liczSkrzynia", e); }
                }
                try { have += MagiaSzafaCraft.CountNear(p, kv.Key); }
                catch (Exception e) { MagiaLog.Site("MagiaBookInventory.Take#liczSzafa", e); }
                if (have < kv.Value)
                {
                    MagiaRunicznaPlugin.Log.LogInfo(who + ": " + kv.Key + " - do wzięcia " + have + "/" + kv.Value +
                                                    " (część skrzyń może być zajęta / szafa bez własności ZDO), nic nie pobrano.");
                    return false;
                }
            }

            // Raised before the first removal and lowered in finally, covering both the removals
            // and any refund.
            InvGuard++;
            var refundBites = new List<RefundBite>();
            // Filled by MagiaSzafaCraft.TakeNear and handed back through RefundCraftBites.
            var szafaBites = new List<KeyValuePair<MagiaSzafaPiece, List<MagiaSzafaRules.CraftBite>>>();
            // MagiaSzafaCraft bites are returned first, then container and inventory bites. Each
            // part has its own try, so a failure in one still lets the other run.
            void RefundAll()
            {
                try
                {
                    if (szafaBites.Count > 0)
                    {
                        MagiaSzafaCraft.RefundCraftBites(szafaBites);
                        MagiaRunicznaPlugin.Log?.LogWarning("BookTake810: refund szafa bites");
                    }
                }
                catch (Exception e) { MagiaLog.Site("MagiaBookInventory.Take#refundSzafa", e); }
                try { RefundSources(refundBites, inv); }
                catch (Exception e) { MagiaLog.Site("MagiaBookInventory.Take#refund", e); }
            }
            try
            {
                foreach (var kv in req)
                {
                    int left = kv.Value;
                    // The player inventory is drained first; only the remainder is sought in the
                    // backpack.
                    int t0 = TakeFrom(inv, kv.Key, left, m);
                    NoteBite(refundBites, inv, null, kv.Key, t0);
                    left -= t0;
                    if (bp != null && left > 0)
                    {
                        try
                        {
                            int tb = TakeFrom(bp, kv.Key, left, m);
                            NoteBite(refundBites, bp, null, kv.Key, tb); // 0.37.34
                            left -= tb;
                        }
                        catch (Exception e) { MagiaLog.Site("MagiaBookInventory.Take#plecak", e); }
                    }
                    foreach (var c in chests)
                    {
                        if (left <= 0) break;
                        if (c == null) continue;
                        // Checked again with claim: false because a container can become busy
                        // between requirements; ownership taken earlier is not taken again.
                        if (!ChestTakeable(c, claim: false)) continue;
                        try
                        {
                            int tc = TakeFrom(c.GetInventory(), kv.Key, left, m);
                            // The bite keeps the container reference so RefundSources can return
                            // items to the same container.
                            NoteBite(refundBites, c.GetInventory(), c, kv.Key, tc); // 0.37.34
                            left -= tc;
                        }
                        catch (Exception e) { MagiaLog.Site("MagiaBookInventory.Take#skrzynia", e); }
                    }
                    if (left > 0)
                    {
                        try { left -= MagiaSzafaCraft.TakeNear(p, kv.Key, left, null, szafaBites); }
                        catch (Exception e) { MagiaLog.Site("MagiaBookInventory.Take#szafa", e); }
                    }
                    // Only reached when the check phase saw enough but removal fell short, for
                    // example with duplicate keys or a source that changed in between.
                    if (left > 0)
                    {
                        RefundAll(); // nic nie przepada
                        return false;
                    }
                }
                return true;
            }
            finally { InvGuard--; }
        }

        /// <summary>
        /// Returns the stored value if it is still fresh, otherwise recounts and stores the result
        /// with the current time. The key is only the prefab, so a different player asking within
        /// the window gets the same number.
        /// </summary>
        private static int Cached(Dictionary<string, CountEntry> cache, Player p, string prefab, Match m)
        {
            if (p == null || string.IsNullOrEmpty(prefab)) return 0;
            // Uses unscaled time so game time scaling does not stretch or shrink the cache window.
            float now = Time.unscaledTime;
            CountEntry e;
            if (cache.TryGetValue(prefab, out e) && CacheFresh(e.At, now)) return e.N;
            int n = Count(p, prefab, m);
            if (e == null) cache[prefab] = e = new CountEntry();
            e.N = n;
            e.At = now;
            return n;
        }

        /// <summary>
        /// Fresh means the stamp is not in the future and is less than CountCacheSec old. Example:
        /// at=10.0 → fresh at now=10.4, stale at 10.5 and at 9.9.
        /// </summary>
        internal static bool CacheFresh(float at, float now)
        {
            return now >= at && now - at < CountCacheSec;
        }

        /// <summary>
        /// Called at the start of Take and after CraftChestTake removes anything; other mutations
        /// are not tracked here.
        /// </summary>
        internal static void InvalidateCounts()
        {
            s_countCache.Clear();
            s_exactCache.Clear();
            // s_craftChests NIE jest czyszczone — to snapshot kontenerów, nie liczba przedmiotów.
        }

        /// <summary>
        /// Book-mode count that may be up to CountCacheSec old.
        /// </summary>
        public static int CountPrefabCached(Player p, string prefabName)
        {
            return Cached(s_countCache, p, prefabName, Match.Book);
        }

        /// <summary>
        /// Rescans every source on each call.
        /// </summary>
        public static int CountPrefab(Player p, string prefabName)
        {
            return Count(p, prefabName, Match.Book);
        }

        /// <summary>
        /// Stops at the first unmet requirement and sets missing to the formatted requirement plus
        /// "have/need". Counting uses claim: false, so a container whose ownership cannot later be
        /// claimed counts here but is skipped by Consume.
        /// </summary>
        public static bool CanAfford(Player p, List<KeyValuePair<string, int>> reqs, out string missing)
        {
            missing = null;
            if (reqs == null) return true;
            foreach (var kv in reqs)
            {
                // Uncached, so each requirement triggers a full scan of every source.
                int have = CountPrefab(p, kv.Key);
                if (have < kv.Value)
                {
                    missing = MagiaBookCosts.FormatReq(p, kv.Key, kv.Value) + " (" + have + "/" + kv.Value + ")";
                    return false;
                }
            }
            return true;
        }

        public static bool Consume(Player p, List<KeyValuePair<string, int>> reqs)
        {
            // Book matching; the label appears in the shortfall log line.
            return Take(p, reqs, Match.Book, "Księga: koszt");
        }

        // Dokładny prefab (Migdałek ≠ Dobra Oś) — dla stacji run 0.21.28
        public static int CountExactWithChests(Player p, string prefab)
        {
            // Uncached exact count over the same sources as CountPrefab.
            return Count(p, prefab, Match.Exact);
        }

        public static int CountExactCached(Player p, string prefab)
        {
            // Exact count that may be up to CountCacheSec old.
            return Cached(s_exactCache, p, prefab, Match.Exact);
        }

        // TYLKO skrzynie w promieniu — bez ekwipunku, bez plecaka, bez szafy.
        public static int CountInChestsOnly(Player p, string prefab)
        {
            // Containers carrying MagiaSzafaPiece are skipped and matching is Exact, so only
            // ordinary containers in range contribute.
            if (p == null || string.IsNullOrEmpty(prefab)) return 0;
            int n = 0;
            try
            {
                foreach (var c in ChestsInRange(p))
                {
                    if (c == null) continue;
                    try
                    {
                        // A failing component lookup is logged and the container is then still
                        // counted.
                        if (c.GetComponent<MagiaSzafaPiece>() != null) continue;
                    }
                    catch (Exception e) { MagiaLog.Site("MagiaBookInventory.CountInChestsOnly#szafa", e); }
                    if (!ChestTakeable(c, claim: false)) continue;
                    try { n += CountIn(c.GetInventory(), prefab, Match.Exact); }
                    catch (Exception e) { MagiaLog.Site("MagiaBookInventory.CountInChestsOnly", e); }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaBookInventory.CountInChestsOnly#all", e); }
            return n;
        }

        /// <summary>
        /// Snapshot of ChestsInRange with MagiaSzafaPiece containers removed, built for whichever
        /// player calls first in a one-second window. It is not filtered by ChestTakeable, so
        /// callers check each container at use time.
        /// </summary>
        private static List<Container> CraftChestsCached(Player p)
        {
            float now = Time.unscaledTime;
            if (now - s_craftChestsAt >= 1f || s_craftChests == null)
            {
                s_craftChestsAt = now;
                s_craftChests = new List<Container>();
                try
                {
                    foreach (var c in ChestsInRange(p))
                    {
                        if (c == null) continue;
                        if (c.GetComponent<MagiaSzafaPiece>() != null) continue;
                        s_craftChests.Add(c);
                    }
                }
                catch (Exception e) { MagiaLog.Site("MagiaBookInventory.CraftChestsCached", e); }
            }
            return s_craftChests;
        }

        /// <summary>
        /// Exact count over the snapshot, using non-claiming checks.
        /// </summary>
        internal static int CraftChestCount(Player p, string prefab)
        {
            if (p == null || string.IsNullOrEmpty(prefab)) return 0;
            int n = 0;
            foreach (var c in CraftChestsCached(p))
            {
                try
                {
                    if (c != null && ChestTakeable(c, claim: false))
                        n += CountIn(c.GetInventory(), prefab, Match.Exact);
                }
                catch (Exception e) { MagiaLog.Site("MagiaBookInventory.CraftChestCount", e); }
            }
            return n;
        }

        /// <summary>
        /// Claims and drains snapshot containers in order until amount is met. It returns the
        /// number removed and does not undo a partial removal. Example: amount 5, first container
        /// gives 3, second gives 2 → returns 5; with only 3 available it returns 3.
        /// </summary>
        internal static int CraftChestTake(Player p, string prefab, int amount)
        {
            if (p == null || amount <= 0 || string.IsNullOrEmpty(prefab)) return 0;
            int left = amount;
            InvGuard++;
            try
            {
                foreach (var c in CraftChestsCached(p))
                {
                    if (left <= 0) break;
                    try
                    {
                        if (c != null && ChestTakeable(c, claim: true))
                            left -= TakeFrom(c.GetInventory(), prefab, left, Match.Exact);
                    }
                    catch (Exception e) { MagiaLog.Site("MagiaBookInventory.CraftChestTake", e); }
                }
            }
            finally { InvGuard--; }
            // Counts are cleared only when something was actually removed.
            if (left < amount) InvalidateCounts();
            return amount - left;
        }

        /// <summary>
        /// Null player or list returns false; otherwise every requirement must be met by the cached
        /// exact count.
        /// </summary>
        public static bool HasExactCached(Player p, List<KeyValuePair<string, int>> req)
        {
            if (p == null || req == null) return false;
            foreach (var kv in req)
                if (CountExactCached(p, kv.Key) < kv.Value) return false;
            return true;
        }

        public static bool TakeExactWithChests(Player p, List<KeyValuePair<string, int>> req)
        {
            // Exact matching with the same two-phase check, removal and refund as Consume.
            return Take(p, req, Match.Exact, "Stacja run");
        }

        /// <summary>
        /// Merges the ward-filtered scene containers with those from MagiaCraftFromContainers,
        /// skipping duplicates by reference. A null UseCraftFromContainers entry counts as enabled.
        /// </summary>
        private static List<Container> ChestsInRange(Player p)
        {
            var res = new List<Container>();
            if (p == null) return res;
            OwnChestsInRange(p, res);
            // 0.37.32: skrzynie udostępnione przez Craft From Containers
            if (UseCraftFromContainers == null || UseCraftFromContainers.Value)
            {
                var cfcList = MagiaCraftFromContainers.Nearby(p.transform.position);
                foreach (var cfc in cfcList)
                    if (cfc != null && !res.Contains(cfc)) res.Add(cfc);
            }
            return res;
        }

        /// <summary>
        /// FindObjectsOfType searches the whole scene, so the result is reused for CountCacheSec.
        /// It is also refreshed when the clock is behind the stamp; on exception it becomes an
        /// empty array.
        /// </summary>
        private static Container[] AllContainers818()
        {
            float now = Time.unscaledTime;
            if (now - s_allChestsAt818 >= CountCacheSec || now < s_allChestsAt818)
            {
                s_allChestsAt818 = now;
                try { s_allChests818 = UnityEngine.Object.FindObjectsOfType<Container>() ?? Array.Empty<Container>(); }
                catch (Exception e) { MagiaLog.Site("MagiaBookInventory.AllContainers818", e); s_allChests818 = Array.Empty<Container>(); }
            }
            return s_allChests818;
        }

        /// <summary>
        /// Adds containers within the radius whose position passes PrivateArea.CheckAccess. If that
        /// check throws, the container is left out. An exception outside the per-container check
        /// leaves res holding whatever was added before it.
        /// </summary>
        private static void OwnChestsInRange(Player p, List<Container> res)
        {
            if (FromChests == null || !FromChests.Value) return;
            float r = ChestRadius != null ? ChestRadius.Value : 10f;
            if (r <= 0.1f) return;
            try
            {
                Vector3 pos = p.transform.position;
                var all = AllContainers818(); // 0.30.67
                foreach (var c in all)
                {
                    if (c == null) continue;
                    if (Vector3.Distance(pos, c.transform.position) > r) continue;
                    bool mine = false;
                    try { mine = PrivateArea.CheckAccess(c.transform.position, 0f, false, false); }
                    catch (Exception e) { MagiaLog.Site("MagiaBookInventory.ChestsInRange#osłona", e); }
                    if (!mine) continue; // holowane / nie moje — nie licz ani nie bierz
                    res.Add(c);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaBookInventory.ChestsInRange", e); }
        }

        // Skrzynia cudza w ZDO: bez przejęcia własności RemoveItem nie utrwala się u właściciela.
        // Przejęcie tylko przy faktycznym pobraniu (claim:true).
        private static bool OwnsChest(Container c)
        {
            // Looks for the ZNetView on the container or a parent. It returns true only when that
            // view is valid and owned locally, and it never claims ownership.
            try
            {
                ZNetView nv = c != null ? (c.GetComponent<ZNetView>() ?? c.GetComponentInParent<ZNetView>()) : null;
                return nv != null && nv.IsValid() && nv.IsOwner();
            }
            catch (Exception e) { MagiaLog.Site("MagiaBookInventory.OwnsChest", e); return false; }
        }

        /// <summary>
        /// Checks run in order: a valid view with a ZDO, not busy, the MagiaMultiUserChest
        /// exclusion, then ownership. A counting call (claim: false) accepts a container owned
        /// elsewhere; a taking call claims it and succeeds only if it is now owner and still not
        /// busy.
        /// </summary>
        internal static bool ChestTakeable(Container c, bool claim)
        {
            if (c == null) return false;
            try
            {
                var nv = c.GetComponent<ZNetView>();
                if (nv == null) nv = c.GetComponentInParent<ZNetView>();
                if (nv == null || !nv.IsValid() || nv.GetZDO() == null) return false;
                if (ChestBusy(c, nv)) return false;
                // When MagiaMultiUserChest is present and reports the view as ignored, only the
                // current owner may use it, for counting as well.
                if (MagiaMultiUserChest.Present && MagiaMultiUserChest.Ignored(nv) && !nv.IsOwner()) return false;
                if (nv.IsOwner()) return true;
                if (!claim) return true; // licznik: osłona + „zajęta", własności nie zmieniam
                nv.ClaimOwnership();
                // If ownership has not passed to this peer right after ClaimOwnership, the
                // container is rejected for this take.
                return nv.IsOwner() && !ChestBusy(c, nv);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBookInventory.ChestTakeable", e); return false; }
        }

        // Zajęta: otwarta (IsInUse), flaga inUse w ZDO albo wózek w użyciu.
        internal static bool ChestBusy(Container c, ZNetView nv)
        {
            // A null container is reported busy so callers reject it.
            if (c == null) return true;
            if (c.IsInUse()) return true;
            var zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            // The ZDO flag is read only when the view is valid; a missing ZDO or wagon counts as
            // not in use.
            return BusyFlags(
                zdo != null && zdo.GetInt(ZDOVars.s_inUse, 0) == 1,
                c.m_wagon != null && c.m_wagon.InUse());
        }

        internal static bool BusyFlags(bool zdoInUse, bool wagonInUse)
        {
            return zdoInUse || wagonInUse;
        }

        /// <summary>
        /// Strips "$item_" and then every "item_" from both strings and compares ignoring case.
        /// Example: "$item_wood" → "wood". The second Replace also removes inner occurrences:
        /// "$item_rareitem_x" → "rarex".
        /// </summary>
        private static bool MatchesToken(string sharedName, string prefab)
        {
            string k = (sharedName ?? "").Replace("$item_", "").Replace("item_", "");
            string p = (prefab ?? "").Replace("$item_", "").Replace("item_", "");
            return string.Equals(k, p, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsMigrationDone(Player p)
        {
            try
            {
                // Missing custom data or any exception counts as not migrated.
                if (p?.m_customData == null) return false;
                return p.m_customData.TryGetValue(MigratedKey, out var v) && v == "1";
            }
            catch (Exception e) { MagiaLog.Site("MagiaBookInventory.L368", e); return false; }
        }

        public static void MarkMigrationDone(Player p)
        {
            try
            {
                // Without custom data nothing is stored, so the next call still sees migration as
                // not done.
                if (p?.m_customData == null) return;
                p.m_customData[MigratedKey] = "1";
            }
            catch (Exception e) { MagiaLog.Site("MagiaBookInventory.MarkMigrationDone#1", e); }
        }

        public static void ApplyTestMode(Player p)
        {
            // Only in test mode: loads the book state and makes sure the book item exists; the log
            // message is emitted once.
            if (p == null || !MagiaBookItem.IsTestMode) return;
            MagiaBookState.EnsureLoaded();
            EnsureBook(p);
            MagiaLog.Once(MagiaRunicznaPlugin.Log, "book.testmode",
                "Księga TRYB TESTOWY: wszystkie runy odblokowane w pamięci (bez zapisu do postaci) + księga w ekwipunku",
                BepInEx.Logging.LogLevel.Info);
        }

        /// <summary>
        /// Unequips without effects first; if that throws, it retries with effects enabled.
        /// </summary>
        private static void UnequipIfNeeded(Player p, ItemDrop.ItemData it)
        {
            if (p == null || it == null) return;
            try
            {
                if (p.IsItemEquiped(it))
                    p.UnequipItem(it, triggerEquipEffects: false);
            }
            catch (Exception e) {
                MagiaLog.Site("MagiaBookInventory.Migrate#L52", e);
                try { p.UnequipItem(it, triggerEquipEffects: true); }
                catch (Exception e2) { MagiaLog.Site("MagiaBookInventory.UnequipIfNeeded#1", e2); }
            }
        }

        /// <summary>
        /// Maps an item to a rune id and a quality. When TryMapItemToId fails, the prefab-name
        /// fallback is allowed only for shared magia runes. id is meaningful only when true is
        /// returned. Quality is clamped to 1–4: quality 0 gives 1 and quality 6 gives 4.
        /// </summary>
        private static bool TryMatchRune(ItemDrop.ItemData it, out MagiaRuneId id, out int q)
        {
            id = MagiaRuneId.Light;
            q = 1;
            if (it == null || MagiaBookAccess.IsBookItem(it)) return false;
            bool shared = SharedRuneItemSetup.IsMagiaRune(it);
            if (!TryMapItemToId(it, out id))
            {
                if (!shared) return false;
                string pn = it.m_dropPrefab != null ? it.m_dropPrefab.name : "";
                if (!TryMapPrefabName(pn, out id)) return false;
            }
            q = Mathf.Clamp(Mathf.Max(1, it.m_quality), 1, 4);
            return true;
        }

        /// <summary>
        /// Reads the raw unlock level before RaiseUnlock so the log line can say whether q exceeded
        /// it.
        /// </summary>
        private static void Credit(MagiaRuneId id, int q, List<string> logLines, string where)
        {
            int before = MagiaBookState.GetUnlockRaw(id);
            MagiaBookState.RaiseUnlock(id, q);
            logLines.Add(where + " " + MagiaBookAccess.DisplayName(id) + " L" + q +
                         (q > before ? " (było L" + before + ")" : " (już L" + before + ")"));
        }

        // 0.33.1 — czy przedmiot to samodzielna runa do przeniesienia do Księgi
        private static bool IsStandaloneRune(ItemDrop.ItemData it)
        {
            // Same acceptance tests as TryMatchRune without the quality, used as a cheap check
            // before a container is claimed.
            if (it == null || MagiaBookAccess.IsBookItem(it)) return false;
            if (TryMapItemToId(it, out _)) return true;
            if (!SharedRuneItemSetup.IsMagiaRune(it)) return false;
            string pn = it.m_dropPrefab != null ? it.m_dropPrefab.name : "";
            return TryMapPrefabName(pn, out _);
        }

        /// <summary>
        /// Scans until the first standalone rune; a failing item is logged and skipped.
        /// </summary>
        private static bool HasStandaloneRune(Inventory inv)
        {
            if (inv == null) return false;
            var all = inv.GetAllItems();
            if (all == null) return false;
            for (int i = 0; i < all.Count; i++)
            {
                try { if (IsStandaloneRune(all[i])) return true; }
                catch (Exception e) { MagiaLog.Site("MagiaBookInventory.HasStandaloneRune#1", e); }
            }
            return false;
        }

        private static bool TryMapPrefabName(string pn, out MagiaRuneId id)
        {
            // Lowercases the prefab name and matches with itemName: false, unlike TryMapItemToId,
            // which matches a combined name with itemName: true.
            return MagiaRuniczna.Core.MrRunes.TryMatch((pn ?? "").ToLowerInvariant(), itemName: false, out id);
        }

        /// <summary>
        /// Works on a copy of the item list because RemoveItem changes the inventory during the
        /// loop. Credit is given only when CreditAfterRemove accepts the RemoveItem result. The
        /// return value counts items, not stack sizes: a stack of three identical runes is removed
        /// whole, credited once and adds 1.
        /// </summary>
        public static int SweepInventory(Player p, Inventory inv, string where, List<string> logLines)
        {
            if (inv == null) return 0;
            int n = 0;
            List<ItemDrop.ItemData> snap;
            try { snap = new List<ItemDrop.ItemData>(inv.GetAllItems()); }
            catch (Exception e) { MagiaLog.Site("MagiaBookInventory.L488", e); return 0; }
            foreach (var it in snap)
            {
                try
                {
                    if (!TryMatchRune(it, out var id, out var q)) continue;
                    // Chest sweeps pass a null player, so UnequipIfNeeded returns without doing
                    // anything for them.
                    UnequipIfNeeded(p, it);
                    if (!MagiaMigrateRules818.CreditAfterRemove(inv.RemoveItem(it)))
                    {
                        MagiaLog.Throttled("ksiega.migracja818",
                            "Księga: nie udało się usunąć runy " + it.m_shared.m_name + " (" + where + ") – bez kredytu",
                            30f, BepInEx.Logging.LogLevel.Warning);
                        continue;
                    }
                    Credit(id, q, logLines, where);
                    n++;
                }
                catch (Exception e) { MagiaLog.Site("MagiaBookInventory.SweepInventory#1", e); }
            }
            return n;
        }

        public static int SweepNearbyChests(Player p, List<string> logLines)
        {
            if (p == null) return 0;
            // An unbound FromChests entry counts as enabled here.
            if (FromChests != null && !FromChests.Value) return 0;
            float r = ChestRadius != null ? ChestRadius.Value : 10f;
            if (r <= 0.1f) return 0;
            int n = 0;
            try
            {
                // Scans the scene directly instead of using the AllContainers818 cache.
                Container[] chests = UnityEngine.Object.FindObjectsOfType<Container>();
                Vector3 ppos = p.transform.position;
                foreach (var c in chests)
                {
                    if (c == null) continue;
                    if (Vector3.Distance(ppos, c.transform.position) > r) continue;
                    try
                    {
                        // If CheckAccess throws, the exception is logged and the container is
                        // still processed.
                        if (!PrivateArea.CheckAccess(c.transform.position, 0f, false, false))
                            continue;
                    }
                    catch (Exception e) { MagiaLog.Site("MagiaBookInventory.SweepNearbyChests#1", e); }
                    Inventory inv = null;
                    try { inv = c.GetInventory(); } catch (Exception e) { MagiaLog.Site("MagiaBookInventory.SweepNearbyChests#2", e); }
                    if (!HasStandaloneRune(inv)) continue; // bez run — bez przejmowania skrzyni
                    // Ownership is claimed only after a rune has been found, so containers without
                    // runes keep their owner.
                    if (!ChestTakeable(c, claim: true)) continue;
                    n += SweepInventory(null, inv, "chest", logLines);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaBookInventory.SweepNearbyChests#3", e); }
            return n;
        }

        // 0.32.7.47 — otwarcie skrzyni = sweep TYLKO tej skrzyni
        public static void SweepContainer(Container c)
        {
            // Does nothing while another guarded operation is running.
            if (!MagiaBookItem.IsEnabled || c == null) return;
            if (InvGuard > 0) return;
            InvGuard++;
            try
            {
                MagiaBookState.EnsureLoaded();
                Inventory inv = null;
                try { inv = c.GetInventory(); } catch (Exception e) { MagiaLog.Site("MagiaBookInventory.SweepContainer#1", e); }
                // No runes means no further work, so ownership is not checked and nothing is
                // flushed.
                if (!HasStandaloneRune(inv)) return;

                var logLines = new List<string>();
                // własność dopiero TU — nie przejmuj skrzyni za zwykłe otwarcie
                if (!OwnsChest(c)) return;
                // Runs only when this peer already owns the container; unlike SweepNearbyChests,
                // this path never claims.
                int n = SweepInventory(null, inv, "open-chest", logLines);
                if (n > 0)
                {
                    // State is flushed and the local player notified only when at least one rune
                    // was credited.
                    MagiaBookState.Flush();
                    MagiaRunicznaPlugin.Log.LogInfo("Księga sweep skrzynia: " + n + " → " + string.Join("; ", logLines));
                    try { Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "Runy ze skrzyni → Księga (" + n + ")"); }
                    catch (Exception e) { MagiaLog.Site("MagiaBookInventory.SweepContainer#2", e); }
                }
            }
            catch (Exception e) { MagiaLog.Once(MagiaRunicznaPlugin.Log, "book.sweep.chest", "SweepContainer: " + e.Message, BepInEx.Logging.LogLevel.Warning); }
            finally { InvGuard--; }
        }

        // snapshot items list is safe
        public static int SweepStandaloneRunes(Player p, bool includeChests = true)
        {
            // Returns 0 while InvGuard is raised, so a sweep cannot start inside Take, EnsureBook
            // or another sweep.
            if (p == null || !MagiaBookItem.IsEnabled) return 0;
            if (InvGuard > 0) return 0;
            InvGuard++;
            int n = 0;
            try
            {
                MagiaBookState.EnsureLoaded();
                var logLines = new List<string>();
                // Inventory runes are processed before nearby containers, and all lines go to one
                // shared log list.
                n += SweepInventory(p, p.GetInventory(), "inv", logLines);
                if (includeChests) n += SweepNearbyChests(p, logLines);
                if (n > 0)
                {
                    // EnsureBook runs only after something was credited, and again later from
                    // MigratePlayer.
                    MagiaBookState.Flush();
                    EnsureBook(p);
                    MagiaRunicznaPlugin.Log.LogInfo("Księga sweep: " + n + " → " + string.Join("; ", logLines));
                    try { p.Message(MessageHud.MessageType.Center, "Runy przeniesione do Księgi (" + n + ")"); }
                    catch (Exception e) { MagiaLog.Site("MagiaBookInventory.SweepStandaloneRunes#1", e); }
                }
            }
            catch (Exception e) { MagiaLog.Once(MagiaRunicznaPlugin.Log, "book.sweep", "SweepStandalone: " + e.Message, BepInEx.Logging.LogLevel.Warning); }
            finally { InvGuard--; }
            return n;
        }

        public static void MigratePlayer(Player p)
        {
            // Firstness is read before the sweep, the sweep runs on every call, and the done
            // marker is written only on the first successful pass. The book is ensured whether or
            // not anything was swept.
            if (p == null) return;
            if (!MagiaBookItem.IsEnabled) return; // księga wyłączona = martwa funkcja
            if (MigrationEnabled != null && !MigrationEnabled.Value) return;
            if (InvGuard > 0) return;

            bool firstOK = !IsMigrationDone(p);
            int n = SweepStandaloneRunes(p, includeChests: true);
            ApplyTestMode(p);
            EnsureBook(p);
            if (firstOK)
            {
                MarkMigrationDone(p);
                MagiaLog.Once(MagiaRunicznaPlugin.Log, "book.migrate.ok", "Migracja v1 DONE (sweep=" + n + ", test=" + MagiaBookItem.IsTestMode + ")", BepInEx.Logging.LogLevel.Info);
                MagiaRunicznaPlugin.Log.LogInfo("Migracja MagiaRuniczna_MigratedBook_v1: sweep=" + n);
            }
        }

        /// <summary>
        /// Adds one book from its fixed prefab name when the inventory has none. InvGuard is raised
        /// around the AddItem call so the guarded sweep entry points here do not run during it. A
        /// missing prefab or null inventory leaves the player without a book.
        /// </summary>
        public static void EnsureBook(Player p)
        {
            if (p == null) return;
            if (!MagiaBookItem.IsEnabled) return; // księga wyłączona
            if (MagiaBookAccess.HasBookInInventory(p)) return;
            InvGuard++;
            try
            {
                var bookPrefab = ObjectDB.instance?.GetItemPrefab("MagiaRuniczna_KsiegaRun");
                if (bookPrefab == null)
                {
                    MagiaRunicznaPlugin.Log.LogWarning("Migracja: brak prefabu Księgi.");
                    return;
                }
                var inv = p.GetInventory();
                if (inv == null) return;
                ItemDrop.ItemData added = inv.AddItem(bookPrefab.name, 1, 1, 0, 0, "");
                if (added != null)
                {
                    // Applied only when AddItem returned an item; a failure is logged and the book
                    // is kept.
                    try { SharedRuneItemSetup.HardenItemInstance(added); }
                    catch (Exception e) { MagiaLog.Site("MagiaBookInventory.EnsureBook#1", e); }
                }
            }
            catch (Exception e) { MagiaLog.Once(MagiaRunicznaPlugin.Log, "book.ensure", "EnsureBook: " + e.Message, BepInEx.Logging.LogLevel.Warning); }
            finally { InvGuard--; }
        }

        /// <summary>
        /// Rejects the book itself. When shared data exists, MagiaBookRules956.MayConvert must
        /// allow the item from its rune flag and item type name. The lowercased string
        /// "sharedName|prefabName" is then matched with itemName: true. With no shared data the
        /// string starts with "|", and with no drop prefab it ends with "|".
        /// </summary>
        public static bool TryMapItemToId(ItemDrop.ItemData it, out MagiaRuneId id)
        {
            id = MagiaRuneId.Light;
            if (it == null || MagiaBookAccess.IsBookItem(it)) return false;
            // 0.33.1 — o ŹRÓDLE decyduje typ przedmiotu, nie hardkod ID
            if (it.m_shared != null && !MagiaBookRules956.MayConvert(
                    SharedRuneItemSetup.IsMagiaRune(it), it.m_shared.m_itemType.ToString()))
                return false;
            string n = (it.m_shared?.m_name + "|" + (it.m_dropPrefab != null ? it.m_dropPrefab.name : "")).ToLowerInvariant();
            return MagiaRuniczna.Core.MrRunes.TryMatch(n, itemName: true, out id);
        }
    }
}
