/*
 * Lets crafting draw materials from nearby wardrobe pieces (MagiaSzafaPiece) as well as from the
 * backpack and chests. CountNear adds up craftable counts from pieces within craft range of the
 * player, and of the station when one is given, and caches each total briefly under a key built
 * from the prefab and the rounded station position. TakeNearCore takes from the nearest pieces
 * first, can record per-piece bites in a ledger that RefundCraftBites later returns, clears the
 * caches after any take, and can forward a shortfall to MagiaSzafaCraftTakeNet. PrepareMaterials
 * runs before a craft: for each requirement it pulls the shortfall into the inventory from owned
 * wardrobes, then chests, then remote requests, and turns the outcome into a message.
 * PrefabFromShared maps shared item names to prefab names through a lookup rebuilt when the
 * ObjectDB item count changes.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaSzafaCraft
    {
        internal const float CountCacheSec = 0.5f;
        /// <summary>
        /// Keyed by CacheKey with ordinal comparison; Invalidate clears every entry at once, so no
        /// per-key expiry exists beyond the CacheValid check.
        /// </summary>
        private static readonly Dictionary<string, CountEntry> s_countCache = new Dictionary<string, CountEntry>(StringComparer.Ordinal);

        /// <summary>
        /// Snapshot of one count: N is the summed total, At the unscaled time it was taken,
        /// PlayerPos where the player stood, so validity can weigh both age and how far the player
        /// has moved since.
        /// </summary>
        private struct CountEntry
        {
            public int N;
            public float At;
            public Vector3 PlayerPos;
        }

        /// <summary>
        /// Called after every successful take and every refund, so the next CountNear recomputes
        /// instead of showing pre-take totals.
        /// </summary>
        internal static void Invalidate()
        {
            s_countCache.Clear();
        }

        /// <summary>
        /// Without a station the key is the bare prefab name. With one, coordinates are rounded to
        /// whole units, e.g. "Wood" at (10.4, 0.6, -3.2) gives "Wood|10,1,-3", so stations less
        /// than a unit apart can share an entry.
        /// </summary>
        private static string CacheKey(string prefab, Vector3? stationPos)
        {
            if (!stationPos.HasValue)
            {
                return prefab;
            }

            Vector3 sp = stationPos.Value;
            return prefab + "|"
                + Mathf.RoundToInt(sp.x) + "," + Mathf.RoundToInt(sp.y) + "," + Mathf.RoundToInt(sp.z);
        }

        /// <summary>
        /// Returns 0 for a null player, empty prefab or disabled feature; otherwise serves a valid
        /// cached total or rescans, sums CountCraftable over usable pieces in range, and stores the
        /// result.
        /// </summary>
        internal static int CountNear(Player p, string prefab, Vector3? stationPos = null)
        {
            if (p == null || string.IsNullOrEmpty(prefab) || !MagiaSzafa.Enabled)
            {
                return 0;
            }

            Vector3 pp = p.transform.position;
            string key = CacheKey(prefab, stationPos);
            // Unscaled time keeps cache age independent of the game's time scale.
            float now = Time.unscaledTime;
            // CacheValid receives the entry's time, now, and the squared distance the player
            // moved, so a hit needs both a recent entry and a player who has not moved far.
            if (s_countCache.TryGetValue(key, out CountEntry ce)
                && MagiaSzafaCraftRules818F.CacheValid(ce.At, now, (ce.PlayerPos - pp).sqrMagnitude))
            {
                return ce.N;
            }

            float r = MagiaSzafa.CraftRange;
            int total = 0;
            // Counting scans AllShared while taking in TakeNearCore scans All, so the two lists
            // decide separately what is counted and what can be taken.
            List<MagiaSzafaPiece> wards = MagiaSzafaPiece.AllShared();
            for (int i = 0; i < wards.Count; i++)
            {
                MagiaSzafaPiece w = wards[i];
                if (w == null)
                {
                    continue;
                }
                if (!MagiaSzafaRules.InCraftRange(Vector3.Distance(pp, w.transform.position), r))
                {
                    continue;
                }
                // With a station position a piece must be in range of both the player and the
                // station.
                if (stationPos.HasValue
                    && !MagiaSzafaRules.InCraftRange(Vector3.Distance(stationPos.Value, w.transform.position), r))
                {
                    continue;
                }

                if (!w.MayUseForCraftNow())
                {
                    continue;
                }

                total += w.CountCraftable(prefab);
            }

            // Zero totals are cached too, so an empty search is not repeated every frame.
            s_countCache[key] = new CountEntry { N = total, At = now, PlayerPos = pp };
            return total;
        }

        /// <summary>
        /// Same two-sided range test as CountNear; a null station means only the player's distance
        /// matters.
        /// </summary>
        internal static bool WardrobeInCraftRangeOf(Player p, MagiaSzafaPiece w, Vector3? stationPos)
        {
            if (p == null || w == null)
            {
                return false;
            }

            float r = MagiaSzafa.CraftRange;
            if (!MagiaSzafaRules.InCraftRange(Vector3.Distance(p.transform.position, w.transform.position), r))
            {
                return false;
            }

            if (stationPos.HasValue
                && !MagiaSzafaRules.InCraftRange(Vector3.Distance(stationPos.Value, w.transform.position), r))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Resolves a shared item name to a prefab first and counts without any station constraint;
        /// an unknown name gives 0.
        /// </summary>
        internal static int CountNearBySharedName(Player p, string sharedName)
        {
            if (p == null || string.IsNullOrEmpty(sharedName) || !MagiaSzafa.Enabled)
            {
                return 0;
            }

            string prefab = PrefabFromShared(sharedName);
            return !string.IsNullOrEmpty(prefab) ? CountNear(p, prefab) : 0;
        }

        /// <summary>
        /// Both public overloads ask for remote help with any shortfall; only the second collects
        /// bites for a later refund.
        /// </summary>
        internal static int TakeNear(Player p, string prefab, int amount, Vector3? stationPos = null)
        {
            return TakeNearCore(p, prefab, amount, stationPos, null, requestForeign: true);
        }

        internal static int TakeNear(Player p, string prefab, int amount, Vector3? stationPos, List<KeyValuePair<MagiaSzafaPiece, List<MagiaSzafaRules.CraftBite>>> biteLedger)
        {
            return TakeNearCore(p, prefab, amount, stationPos, biteLedger, requestForeign: true);
        }

        /// <summary>
        /// Takes up to amount from pieces ordered nearest first, stopping once the request is met,
        /// and returns how many were taken locally; items obtained through the remote request are
        /// not included in that return value.
        /// </summary>
        internal static int TakeNearCore(Player p, string prefab, int amount, Vector3? stationPos,
            List<KeyValuePair<MagiaSzafaPiece, List<MagiaSzafaRules.CraftBite>>> biteLedger, bool requestForeign)
        {
            if (p == null || amount <= 0 || string.IsNullOrEmpty(prefab) || !MagiaSzafa.Enabled)
            {
                return 0;
            }

            Vector3 pos = p.transform.position;
            int left = amount;
            List<MagiaSzafaPiece> wards = MagiaSzafaPiece.All();
            // Sorts the list returned by All in place by squared distance; null entries get
            // MaxValue so they sort last and are then skipped.
            wards.Sort((a, b) =>
            {
                float da = a != null ? (a.transform.position - pos).sqrMagnitude : float.MaxValue;
                float db = b != null ? (b.transform.position - pos).sqrMagnitude : float.MaxValue;
                return da.CompareTo(db);
            });
            foreach (MagiaSzafaPiece w in wards)
            {
                if (left <= 0)
                {
                    break;
                }
                // Taking needs CanTakeDirectForCraft, a different test from the MayUseForCraftNow
                // check used when counting.
                if (w == null || !WardrobeInCraftRangeOf(p, w, stationPos) || !w.CanTakeDirectForCraft())
                {
                    continue;
                }
                // A fresh per-piece list is made only when a ledger was passed, and is added only
                // if the piece recorded bites, so the ledger holds just the pieces that gave
                // something.
                List<MagiaSzafaRules.CraftBite> pieceBites = biteLedger != null ? new List<MagiaSzafaRules.CraftBite>() : null;
                int got = w.TakeCraftable(prefab, left, pieceBites);
                left -= got;
                if (biteLedger != null && pieceBites != null && pieceBites.Count > 0)
                {
                    biteLedger.Add(new KeyValuePair<MagiaSzafaPiece, List<MagiaSzafaRules.CraftBite>>(w, pieceBites));
                }
            }
            int took = amount - left;
            // Caches are cleared only when something was actually taken.
            if (took > 0)
            {
                Invalidate();
                MagiaBookInventory.InvalidateCounts();
            }
            // The remainder goes to MagiaSzafaCraftTakeNet only when requested; its exceptions are
            // logged so the local result is still returned.
            if (left > 0 && requestForeign)
            {
                try { MagiaSzafaCraftTakeNet.RequestForeign(p, prefab, left, stationPos); }
                catch (Exception ex) { MagiaLog.Site("MagiaSzafaCraft.TakeNear#foreign", ex); }
            }
            return took;
        }

        /// <summary>
        /// Returns each ledger entry to its piece. Expected is the sum of non-negative bite counts;
        /// whatever the piece fails to take back is dropped at the local player. The return value
        /// counts only dropped items, not those refunded into pieces.
        /// </summary>
        internal static int RefundCraftBites(List<KeyValuePair<MagiaSzafaPiece, List<MagiaSzafaRules.CraftBite>>> biteLedger)
        {
            if (biteLedger == null)
            {
                return 0;
            }
            int refundedTotal = 0;
            for (int i = 0; i < biteLedger.Count; i++)
            {
                KeyValuePair<MagiaSzafaPiece, List<MagiaSzafaRules.CraftBite>> b = biteLedger[i];
                int expected = 0;
                if (b.Value != null)
                {
                    for (int k = 0; k < b.Value.Count; k++)
                    {
                        expected += Math.Max(0, b.Value[k].Count);
                    }
                }
                int refundedHere = 0;
                try
                {
                    if (b.Key != null)
                    {
                        refundedHere = b.Key.RefundCraftBites(b.Value);
                    }
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("MagiaSzafaCraft.RefundCraftBites", ex);
                }
                // Example: bites of 5 Wood and 3 Stone, piece refunds 6, so remaining is 2 and the
                // loop drops 2 Wood from the first bite, whichever bites actually failed.
                if (refundedHere < expected && b.Value != null)
                {
                    int remaining = expected - refundedHere;
                    refundedTotal += remaining;
                    // Drops go to the local player, not to a player passed in; DropAt does nothing
                    // when this is null.
                    Player lp = Player.m_localPlayer;
                    for (int k = 0; k < b.Value.Count && remaining > 0; k++)
                    {
                        int drop = Math.Min(remaining, Math.Max(0, b.Value[k].Count));
                        if (drop > 0)
                        {
                            DropAt(lp, b.Value[k].Prefab, drop);
                            remaining -= drop;
                        }
                    }
                    MagiaRunicznaPlugin.Log?.LogWarning("Szafa (0.40.818): zwrot do szafy niepełny – " + (expected - refundedHere) + " szt. wyrzucone na ziemię przy graczu");
                }
            }
            // Clearing the ledger keeps the same bites from being refunded twice.
            biteLedger.Clear();
            Invalidate();
            MagiaBookInventory.InvalidateCounts();
            return refundedTotal;
        }

        /// <summary>
        /// Spawns count items in stacks no larger than the prefab's maximum, half a unit in front
        /// of and above the player; unknown prefabs are silently ignored.
        /// </summary>
        internal static void DropAt(Player p, string prefab, int count)
        {
            if (p == null || count <= 0 || string.IsNullOrEmpty(prefab))
            {
                return;
            }
            try
            {
                GameObject gp = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                ItemDrop id = gp != null ? gp.GetComponent<ItemDrop>() : null;
                if (id == null)
                {
                    return;
                }
                // Flooring at 1 keeps the loop finite if the maximum stack size is zero; e.g. 120
                // with a maximum of 50 drops 50, 50, 20.
                int maxStack = Math.Max(1, id.m_itemData.m_shared.m_maxStackSize);
                int left = count;
                while (left > 0)
                {
                    int n = Math.Min(maxStack, left);
                    ItemDrop.ItemData dropped = id.m_itemData.Clone();
                    dropped.m_dropPrefab = gp;
                    dropped.m_stack = n;
                    ItemDrop.DropItem(dropped, n, p.transform.position + p.transform.forward * 0.5f + Vector3.up * 0.5f,
                        Quaternion.identity);
                    left -= n;
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaCraft.DropAt", ex); }
        }

        /// <summary>
        /// No station constraint, and the shortfall is requested remotely through TakeNear.
        /// </summary>
        internal static int TakeNearBySharedName(Player p, string sharedName, int amount)
        {
            string prefab = PrefabFromShared(sharedName);
            return !string.IsNullOrEmpty(prefab) ? TakeNear(p, prefab, amount) : 0;
        }

        /// <summary>
        /// -1 can never equal a real item count, so the first call always builds the lookup.
        /// </summary>
        private static int s_sharedDbCount = -1;
        private static Dictionary<string, string> s_sharedToPrefab;

        private static string PrefabFromShared(string sharedName)
        {
            try
            {
                if (ObjectDB.instance == null || string.IsNullOrEmpty(sharedName))
                {
                    return null;
                }

                List<GameObject> items = ObjectDB.instance.m_items;
                // Rebuilt whenever the ObjectDB item count changes; the first prefab registering a
                // shared name wins and later duplicates are ignored.
                if (s_sharedToPrefab == null || items == null || items.Count != s_sharedDbCount)
                {
                    s_sharedToPrefab = new Dictionary<string, string>(System.StringComparer.Ordinal);
                    s_sharedDbCount = items != null ? items.Count : 0;
                    if (items != null)
                    {
                        foreach (GameObject go in items)
                        {
                            if (go == null)
                            {
                                continue;
                            }
                            string nm = go.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
                            if (!string.IsNullOrEmpty(nm) && !s_sharedToPrefab.ContainsKey(nm))
                            {
                                s_sharedToPrefab[nm] = go.name;
                            }
                        }
                    }
                }

                return s_sharedToPrefab.TryGetValue(sharedName, out string pf) ? pf : null;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaCraft.PrefabFromShared", ex); }
            return null;
        }

        /// <summary>
        /// All-or-nothing: takes locally without remote requests, then adds to the backpack. If not
        /// everything fits, it removes what was added, refunds the bites to the pieces, sets noRoom
        /// and returns 0, so material stays in the wardrobe.
        /// </summary>
        internal static int PullOwnedToInventory(Player p, string prefab, int amount, Vector3? stationPos, out bool noRoom)
        {
            noRoom = false;
            if (p == null || amount <= 0 || string.IsNullOrEmpty(prefab))
            {
                return 0;
            }
            List<KeyValuePair<MagiaSzafaPiece, List<MagiaSzafaRules.CraftBite>>> bites = new List<KeyValuePair<MagiaSzafaPiece, List<MagiaSzafaRules.CraftBite>>>();
            int total = TakeNearCore(p, prefab, amount, stationPos, bites, requestForeign: false);
            if (total <= 0)
            {
                return 0;
            }
            int gave = GiveInv(p, prefab, total);
            if (gave < total)
            {
                if (gave > 0)
                {
                    // 0.40.797: materiał wraca do szafy, więc zdejmij z plecaka to, co już do niego trafiło.
                    try
                    {
                        p.GetInventory().RemoveItem(ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name, gave);
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaSzafaCraft.PullUndo", ex); }
                }
                RefundCraftBites(bites);
                noRoom = true;
                return 0;
            }
            MagiaBookInventory.InvalidateCounts();
            return total;
        }

        /// <summary>
        /// Takes from chests and adds to the backpack; whatever does not fit is dropped at the
        /// player, and only the amount that reached the backpack is returned.
        /// </summary>
        internal static int PullChestsToInventory(Player p, string prefab, int amount)
        {
            if (p == null || amount <= 0 || string.IsNullOrEmpty(prefab))
            {
                return 0;
            }
            int got = MagiaBookInventory.CraftChestTake(p, prefab, amount);
            if (got <= 0)
            {
                return 0;
            }
            int gave = GiveInv(p, prefab, got);
            if (gave < got)
            {
                DropAt(p, prefab, got - gave);
            }
            return gave;
        }

        /// <summary>
        /// Adds in stack-sized rounds and measures each round by the change in CountItems, stopping
        /// when a round adds nothing. Example: amount 70, max stack 50, room for 60 gives +50, +10,
        /// then 0, so 60 is returned.
        /// </summary>
        private static int GiveInv(Player p, string prefab, int amount)
        {
            int left = amount;
            try
            {
                Inventory inv = p.GetInventory();
                GameObject gp = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                ItemDrop id = gp != null ? gp.GetComponent<ItemDrop>() : null;
                if (inv == null || id == null)
                {
                    return 0;
                }
                int maxStack = Math.Max(1, id.m_itemData.m_shared.m_maxStackSize);
                while (left > 0)
                {
                    ItemDrop.ItemData item = id.m_itemData.Clone();
                    item.m_dropPrefab = gp;
                    item.m_stack = Math.Min(maxStack, left);
                    int before = inv.CountItems(id.m_itemData.m_shared.m_name);
                    inv.AddItem(item);
                    int gotThisRound = inv.CountItems(id.m_itemData.m_shared.m_name) - before;
                    if (gotThisRound <= 0)
                    {
                        break;
                    }
                    left -= gotThisRound;
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaCraft.GiveInv", ex); }
            return amount - left;
        }

        /// <summary>
        /// The requirement's prefab is the GameObject name of its resource item.
        /// </summary>
        internal static string PrefabOfReq(Piece.Requirement r)
        {
            if (r?.m_resItem == null)
            {
                return null;
            }

            try
            {
                return r.m_resItem.gameObject.name;
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaCraft.catch", ex); return null; }
        }

        /// <summary>
        /// Any exception is treated as "not an upgrader".
        /// </summary>
        internal static bool SafeStationIsUpgrader(Player p)
        {
            try
            {
                CraftingStation s = p != null ? p.GetCurrentCraftingStation() : null;
                return s != null && s.m_upgrader;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaCraft.StationIsUpgrader", ex); }
            return false;
        }

        /// <summary>
        /// Returns true to let the craft proceed, or false with msg set. A null player, no
        /// requirements, disabled feature or missing inventory all return true untouched.
        /// </summary>
        internal static bool PrepareMaterials(Player p, IList<Piece.Requirement> reqs, int qualityLevel, int multiplier,
            int itemQuality, Vector3? stationPos, out string msg)
        {
            msg = null;
            if (p == null || reqs == null || !MagiaSzafa.Enabled)
            {
                return true;
            }

            Inventory inv = p.GetInventory();
            if (inv == null)
            {
                return true;
            }

            bool cfcMode = MagiaCraftFromContainers.Present;
            bool morePending = false;
            bool noRoom = false;
            bool morePossible = false;
            // Multiplier is floored at 1, so zero or negative values act as a single craft.
            int mul = Math.Max(1, multiplier);
            foreach (Piece.Requirement r in reqs)
            {
                if (r == null || !r.m_resItem)
                {
                    continue;
                }

                if (MagiaSzafaUpgraderRules.SkipForStation(r.m_upgraderResource, SafeStationIsUpgrader(p)))
                {
                    continue;
                }

                // Example: amount 3 at this quality times multiplier 2 needs 6; with 2 in the
                // pack, 4 are missing, a wardrobe giving 3 leaves 1, and one from chests leaves 0.
                int need = r.GetAmount(qualityLevel) * mul;
                if (need <= 0)
                {
                    continue;
                }

                string sharedName = r.m_resItem.m_itemData.m_shared.m_name;
                string pf = PrefabOfReq(r);
                if (string.IsNullOrEmpty(pf))
                {
                    continue;
                }

                // A non-negative itemQuality counts only items of that quality in the backpack.
                int inPack = itemQuality >= 0 ? inv.CountItems(sharedName, itemQuality) : inv.CountItems(sharedName);
                int missing = need - inPack;
                if (missing <= 0)
                {
                    continue;
                }

                // In this mode chest contents are counted but never pulled here; only the rest
                // comes from wardrobes, and the chest pull below is skipped.
                if (cfcMode)
                {
                    // 0.40.781: CFC bierze TYLKO ze skrzyń - najpierw ile jest tam, potem tylko różnicę i tylko z szafy.
                    int inChests = 0;
                    try { inChests = MagiaBookInventory.CountInChestsOnly(p, pf); }
                    catch (Exception ex) { MagiaLog.Site("MagiaSzafaCraft.Prepare#cfc", ex); }
                    missing -= inChests;
                    if (missing <= 0)
                    {
                        continue;
                    }
                }

                bool nr;
                int took = PullOwnedToInventory(p, pf, missing, stationPos, out nr);
                // A full backpack skips only this requirement; the loop goes on so the others are
                // still prepared.
                if (nr)
                {
                    noRoom = true;
                    continue;
                }

                missing -= took;
                if (missing > 0 && !cfcMode)
                {
                    missing -= PullChestsToInventory(p, pf, missing);
                }

                if (missing > 0)
                {
                    // Starts true, so a missing prefab or a failed room check still allows a
                    // remote request.
                    bool roomLeft = true;
                    try
                    {
                        GameObject gp = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(pf) : null;
                        ItemDrop id = gp != null ? gp.GetComponent<ItemDrop>() : null;
                        if (id != null)
                        {
                            roomLeft = inv.CanAddItem(id.m_itemData, missing);
                        }
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaSzafaCraft.Prepare#room", ex); }
                    if (!roomLeft)
                    {
                        noRoom = true;
                        continue;
                    }
                    // A positive result means a remote take is pending, so the player is asked to
                    // retry rather than told material is missing.
                    if (MagiaSzafaCraftTakeNet.RequestForeign(p, pf, missing, stationPos) > 0)
                    {
                        morePending = true;
                    }
                    else
                    {
                        morePossible = true;
                    }
                }
            }

            // PrepareVerdict folds the three flags into null, "full", "wait" or another value; any
            // other value falls to the missing-material message.
            string __verdict = MagiaSzafaCraftRules818F.PrepareVerdict(noRoom, morePending, morePossible);
            if (__verdict == null)
            {
                return true;
            }
            if (__verdict == "full")
            {
                msg = MagiaLang.En
                    ? "Inventory full – make room, materials stay in the wardrobe"
                    : "Plecak pełny – zrób miejsce, materiał zostaje w szafie";
            }
            else if (__verdict == "wait")
            {
                msg = MagiaLang.En
                    ? "Taking from wardrobe... try again in a moment"
                    : "Pobieram z szafy… spróbuj za chwilę";
            }
            else
            {
                msg = MagiaLang.En ? "Missing materials" : "Brak materiału";
            }

            return false;
        }
    }
}
