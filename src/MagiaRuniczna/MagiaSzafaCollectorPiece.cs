/*
 * Runs on a placed collector piece and moves items into wardrobe pieces that lie within the
 * collector range plus 2 units, nearest first. About once a second the owning client drains the
 * collector's own container; a player can also push their inventory through it with
 * DepositInventory, or spread the staging slots with SpreadStaging. Each path plans slot placement
 * on copies of the wardrobe cells with PlanDeposit and sends one RequestDeposit per wardrobe.
 * Items leave the container or inventory only when the acknowledgement reports accepted units.
 * Staging slots live in ZDO keys, with "mr_sz_col_sn" holding how many slots count. Hovering
 * lights plaques on the linked wardrobes, and Update turns them off again shortly after hovering
 * stops.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Kolektor szafy: kontener zbiera wszystko co tam wrzucisz.
    ///
    /// Co 1.0s właściciel kolektora przenosi zawartość _box do szaf w zasięgu
    /// (od najbliższej). Rozkład na sloty liczy PlanDeposit.
    ///
    /// UWAGA: po wysłaniu RequestDeposit NIE usuwamy od razu z _box – czekamy na ACK.
    /// Dopiero po ACK>0 dokonujemy RemoveItem.
    /// </summary>
    public sealed class MagiaSzafaCollectorPiece : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Network view of the piece. Only its owner drains the box, and only its owner may write
        /// the staging keys.
        /// </summary>
        private ZNetView _nview;
        /// <summary>
        /// Seconds gathered since the last drain. It is reset to 0, not reduced by 1, so any
        /// overshoot past 1.0 s is dropped.
        /// </summary>
        private float _tick;
        /// <summary>
        /// Container whose inventory DrainBox empties; it is cached once in Awake.
        /// </summary>
        private Container _box;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _box = GetComponent<Container>();
        }

        /// <summary>
        /// Falls back to a fresh GetComponent when the cached container is still null, for example
        /// when it is read before Awake. DrainBox reads the field directly, not this property.
        /// </summary>
        internal Container Box
        {
            get
            {
                if (_box == null) _box = GetComponent<Container>();
                return _box;
            }
        }

        /// <summary>
        /// Set to the collector whose hover text was built most recently.
        /// </summary>
        private static MagiaSzafaCollectorPiece s_hover;
        /// <summary>
        /// Time.time at which the wardrobe glow should be cleared; 0 means no clear is waiting.
        /// </summary>
        private float _glowUntil;

        private void Update()
        {
            // The glow is cleared before the Enabled and owner checks, so clients that do not own
            // the piece still turn the plaques off.
            if (_glowUntil > 0f && Time.time > _glowUntil)
            {
                _glowUntil = 0f;
                ClearLinkedGlow();
            }

            if (!MagiaSzafa.Enabled) return;
            // Only the owner drains, so the same box contents are not sent by several clients at
            // once.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            _tick += Time.deltaTime;
            if (_tick < 1.0f) return;
            _tick = 0f;
            // A drain failure is logged and swallowed, so Update keeps ticking and the next second
            // tries again.
            var _prof = MagiaFpsProbe.Begin("SzafaCollector");
            try { DrainBox(); }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaCollector.DrainBox", e); }
            finally { MagiaFpsProbe.End(_prof, "SzafaCollector"); }
        }

        /// <summary>
        /// Called every frame while the piece is hovered. Each call pushes _glowUntil 0.35 s ahead,
        /// so the plaques stay lit while the hover lasts and go dark about 0.35 s after it ends.
        /// </summary>
        public string GetHoverText()
        {
            if (!MagiaSzafa.Enabled) return "";
            s_hover = this;
            UpdateLinkedGlow(true);
            _glowUntil = Time.time + 0.35f;
            float _d;
            // _d receives the distance to the nearest linked wardrobe, or 0 when none is in range.
            var _linked = LinkedWardrobes(out _d);
            string body = MagiaSzafaRules.CollectorHoverBody(MagiaSzafaCollector.Range, _linked.Count, _d);
            return Localization.instance != null ? Localization.instance.Localize(body) : body;
        }

        public string GetHoverName() { return "Kolektor szafy"; }
        public float GetHoverOffset() { return 0f; }

        /// <summary>
        /// Holding the key does nothing; only a press by a Player opens the HUD. It returns true
        /// even when opening throws, because the exception is only logged.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (!MagiaSzafa.Enabled || hold) return false;
            var pl = user as Player;
            if (pl == null) return false;
            try { MagiaSzafaCollectorHud.Open(this, pl); }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaCollector.Interact", e); }
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        /// <summary>
        /// With single set, only that item is deposited; with null, the whole inventory is
        /// deposited, minus the skipped slots. Items are removed from the player only after the
        /// ACKs arrive, and one summary is shown once every ACK is in.
        /// </summary>
        internal void DepositInventory(Player pl, ItemDrop.ItemData single)
        {
            if (pl == null) return;
            var inv = pl.GetInventory(); if (inv == null) return;
            float _d;
            var linked = LinkedWardrobes(out _d);
            // Sorting by squared distance gives the same order as true distance without a square
            // root, so the closest wardrobe comes first.
            linked.Sort((a, b) =>
            {
                float ak = (a.transform.position - transform.position).sqrMagnitude;
                float bk = (b.transform.position - transform.position).sqrMagnitude;
                return ak.CompareTo(bk);
            });
            // When the rules say to keep items for lack of a wardrobe, the player is told, and
            // nothing is planned or removed.
            if (MagiaSzafaRules.KeepWithPlayerWhenNoWardrobe(linked.Count))
            { pl.Message(MessageHud.MessageType.Center, "Brak szafy w zasięgu kolektora – przedmioty zostają przy Tobie.", 0, null, false); return; }

            var list = new List<ItemDrop.ItemData>();
            if (single != null) list.Add(single);
            else
            {
                foreach (var it in inv.GetAllItems())
                {
                    // Equipped items, and entries without shared data, are never deposited.
                    if (it == null || it.m_shared == null || it.m_equipped) continue;
                    // Skips the first hotbar row (y 0, x 0 to 7) and the extra-slots row. If this
                    // check throws, the error is logged and the item is still considered by the
                    // checks below.
                    try { if (it.m_gridPos.y == 0 && it.m_gridPos.x >= 0 && it.m_gridPos.x < 8) continue; if (MagiaSzafaRules.IsExtraSlotsRow(it.m_gridPos.y)) continue; } catch (Exception hbE) { MagiaLog.Site("MagiaSzafaCollector.Deposit#hotbar", hbE); }
                    // The drop prefab's name identifies the item in the plan and in the RPC, so
                    // items without one cannot be sent.
                    if (it.m_dropPrefab == null) continue;
                    list.Add(it);
                }
            }

            // These objects are shared by all ACK callbacks: wait.AcceptedTotal sums the removed
            // units, touched collects the wardrobe indexes that accepted anything, and finished
            // makes sure the summary is shown only once.
            var wait = new MagiaSzafaRules.DepositWait();
            var overflowMsgs = new List<string>();
            var touched = new HashSet<int>();
            var finished = new bool[] { false };

            // Snapshot ścian w pamięci.
            var views = new List<MagiaSzafaRules.WardrobeView>();
            // Null wardrobes are dropped here. The per-item copies below are built from views and
            // linkedAlive by position, so a WardrobeId of k points at linkedAlive[k].
            var linkedAlive = new List<MagiaSzafaPiece>();
            for (int i = 0; i < linked.Count; i++)
            {
                var sp = linked[i]; if (sp == null) continue;
                linkedAlive.Add(sp);
                views.Add(new MagiaSzafaRules.WardrobeView
                {
                    Id = i,
                    DistSq = (sp.transform.position - transform.position).sqrMagnitude,
                    Cells = sp.ReadCellsPublic()
                });
            }
            // Starts at 1 so the ACKs of the first item cannot finish before every item is sent.
            int pendingJobs = 1;
            foreach (ItemDrop.ItemData it in list)
            {
                if (it == null || it.m_dropPrefab == null) continue;
                // A stack of 0 is treated as 1 unit.
                string pref = it.m_dropPrefab.name; int amt = Math.Max(1, it.m_stack);
                int lvl = it.m_quality, var = it.m_variant;
                string payload = null;
                // The encoded item data goes to PlanDeposit. If encoding throws, payload stays
                // null and planning still runs.
                try { payload = MagiaSzafaItemDataRules.Encode(it.m_quality, it.m_durability, it.m_variant, it.m_worldLevel, it.m_crafterID, it.m_crafterName, it.m_customData); }
                catch (Exception uEx) { MagiaLog.Site("MagiaSzafaCollector.Drain#planPayload", uEx); }
                // Plan na snapshocie; jeśli miejsca starczy tylko na część, dodajemy tyle ile się zmieści
                // a resztę zostawiamy u gracza (NIE tracimy).
                var sysSnap = new List<MagiaSzafaRules.WardrobeView>();
                // Each item plans on fresh deep copies of the current views, so a partial plan
                // cannot change the cells that other items see.
                for (int k = 0; k < views.Count; k++)
                {
                    // Deep copy ściany przed PlanDeposit, tak żeby kolejne iteracje
                    // drugiej pętli nie zanieczyszczały snapshotu widocznego dla innych itemów.
                    var copyCells = MagiaSzafaRules.NewWall(linkedAlive[k].Cols, linkedAlive[k].Rows);
                    var srcCells = views[k].Cells;
                    if (srcCells != null)
                        for (int z = 0; z < copyCells.Length && z < srcCells.Length; z++)
                            copyCells[z] = CloneCell(srcCells[z]);
                    sysSnap.Add(new MagiaSzafaRules.WardrobeView { Id = k, DistSq = views[k].DistSq, Cells = copyCells });
                }
                var plan = MagiaSzafaRules.PlanDeposit(sysSnap, pref, amt, payload);
                // When nothing fits, the item stays with the player untouched, and an overflow
                // line with its full amount is queued for the summary.
                if (plan.Placed <= 0)
                {
                    string name0 = (it.m_shared != null ? Localization.instance.Localize(it.m_shared.m_name) : pref);
                    overflowMsgs.Add(MagiaSzafaRules.OverflowMessage(name0, amt));
                    continue;
                }
                var hits = new Dictionary<int, int>();
                // Hits are merged per wardrobe so each wardrobe gets one request. For example,
                // hits (0,5), (0,3) and (1,2) become {0:8, 1:2}.
                foreach (var h in plan.Hits) { if (!hits.ContainsKey(h.WardrobeId)) hits[h.WardrobeId] = 0; hits[h.WardrobeId] += h.Amount; }
                if (hits.Count == 0) continue;
                // The planned copies replace the views before any ACK arrives, so the next item is
                // planned against walls that already hold this item's planned units.
                for (int k = 0; k < sysSnap.Count; k++) views[k] = sysSnap[k];

                // Per-item copies captured by the callbacks of this item's requests.
                ItemDrop.ItemData itCap = it; Inventory invCap = inv;
                int amtCap = amt; string prefabCap = pref;
                int lvlCap = lvl; int varCap = var;
                // remainingToRemove sums the units accepted for this item, and localPending counts
                // this item's requests that have not yet answered.
                int remainingToRemove = 0;
                int localPending = hits.Count;
                // The global counter is raised by all of this item's requests before any is sent,
                // so an early ACK cannot drive it to zero.
                pendingJobs += hits.Count;
                foreach (var hw in hits)
                {
                    int wid = hw.Key; int amtTarget = hw.Value;
                    // An index outside linkedAlive sends nothing, so both counters drop here in
                    // place of a callback.
                    if (wid < 0 || wid >= linkedAlive.Count) { pendingJobs--; localPending--; continue; }
                    MagiaSzafaPiece sp = linkedAlive[wid];
                    // Jeśli kolejka RPC na tę szafę jest już pełna na ten prefab,
                    // NIE wysyłamy i NIE usuwamy z ekwipunku.
                    if (MagiaSzafaNet.HasPendingOn(sp.GetNviewPublic(), prefabCap))
                    { localPending--; pendingJobs--; continue; }
                    string payloadCap = null;
                    // The payload sent with the request is encoded again from the captured item.
                    try { if (itCap != null) payloadCap = MagiaSzafaItemDataRules.Encode(itCap.m_quality, itCap.m_durability, itCap.m_variant, itCap.m_worldLevel, itCap.m_crafterID, itCap.m_crafterName, itCap.m_customData); }
                    catch (Exception uEx) { MagiaLog.Site("MagiaSzafaCollector.Payload", uEx); }
                    // The callback receives how many units the wardrobe actually took, which may
                    // be less than amtTarget.
                    MagiaSzafaNet.RequestDeposit(sp, prefabCap, lvlCap, varCap, amtTarget, payloadCap, (accepted) =>
                    {
                        try
                        {
                            if (accepted > 0) { remainingToRemove += accepted; touched.Add(wid); }
                            localPending--; pendingJobs--;
                            // Only the last answer for this item settles it. For example, with 20
                            // units planned as {0:12, 1:8} and ACKs of 12 and 5, 17 units are
                            // removed and an overflow line for 3 is queued.
                            if (localPending <= 0)
                            {
                                if (remainingToRemove > 0)
                                {
                                    // Removal happens only if the captured item is still in the
                                    // inventory; otherwise nothing is taken.
                                    try { if (itCap != null && invCap.ContainsItem(itCap)) invCap.RemoveItem(itCap, remainingToRemove); } catch (Exception rmE) { MagiaLog.Site("MagiaSzafaCollector.Deposit#rm", rmE); }
                                    wait.AcceptedTotal += remainingToRemove;
                                }
                                int left = amtCap - remainingToRemove;
                                if (left > 0)
                                {
                                    string lname = itCap.m_shared != null ? Localization.instance.Localize(itCap.m_shared.m_name) : prefabCap;
                                    overflowMsgs.Add(MagiaSzafaRules.OverflowMessage(lname, left));
                                }
                            }
                            // Raised when the last request of the whole deposit answers. The
                            // finished flag stops a second summary.
                            if (pendingJobs <= 0 && !finished[0])
                            {
                                finished[0] = true;
                                FinishDepositSummary(pl, wait.AcceptedTotal, touched.Count, overflowMsgs);
                            }
                        }
                        catch (Exception ackEx) { MagiaLog.Site("MagiaSzafaCollector.Deposit#ack", ackEx); }
                    });
                }
            }
            // This drops the starting 1. If no request was sent, or every callback has already
            // run, the summary is shown here.
            pendingJobs--;
            if (pendingJobs <= 0 && !finished[0])
            {
                finished[0] = true;
                FinishDepositSummary(pl, wait.AcceptedTotal, touched.Count, overflowMsgs);
            }
        }

        /// <summary>
        /// The total and the wardrobe count are shown only when something was placed. Each overflow
        /// line is shown as its own centre message, and the book item counts are invalidated after
        /// any successful placement.
        /// </summary>
        private static void FinishDepositSummary(Player pl, int totalPlaced, int touched, List<string> overflowMsgs)
        {
            if (pl == null) return;
            if (totalPlaced > 0) pl.Message(MessageHud.MessageType.Center, MagiaSzafaRules.DepositSummary(totalPlaced, touched), 0, null, false);
            if (overflowMsgs != null) foreach (var m in overflowMsgs) pl.Message(MessageHud.MessageType.Center, m, 0, null, false);
            if (totalPlaced > 0) MagiaBookInventory.InvalidateCounts();
        }

        /// <summary>
        /// Builds a new cell and new Stack values, so a plan that writes into the copy leaves the
        /// source cell untouched. Slots are copied only up to the shorter of the two arrays.
        /// </summary>
        private static MagiaSzafaRules.Cell CloneCell(MagiaSzafaRules.Cell c)
        {
            var copy = MagiaSzafaRules.EmptyCell();
            copy.CustomName = c.CustomName;
            copy.AssignedPrefab = c.AssignedPrefab;
            if (c.Slots != null)
                for (int z = 0; z < copy.Slots.Length && z < c.Slots.Length; z++)
                    copy.Slots[z] = new MagiaSzafaRules.Stack { Prefab = c.Slots[z].Prefab, Count = c.Slots[z].Count, Payload = c.Slots[z].Payload };
            return copy;
        }

        /// <summary>
        /// Works like DepositInventory, with two differences: units that do not fit are kept in the
        /// box or dropped at the collector, depending on the setting, and no summary message is
        /// shown.
        /// </summary>
        private void DrainBox()
        {
            if (_box == null) return;
            Inventory inv = null;
            // An inventory that cannot be read ends this tick, and the drain is tried again a
            // second later.
            try { inv = _box.GetInventory(); } catch (Exception drainIE) { MagiaLog.Site("MagiaSzafaCollector.Drain#inv", drainIE); return; }
            if (inv == null) return;
            List<ItemDrop.ItemData> cur;
            // The items are copied to a new list because the drop branches below remove items from
            // the inventory while this list is being walked.
            try { cur = new List<ItemDrop.ItemData>(inv.GetAllItems()); } catch (Exception drainLE) { MagiaLog.Site("MagiaSzafaCollector.Drain#list", drainLE); return; }
            if (cur.Count == 0) return;

            var linked = LinkedWardrobes(out _);
            linked.Sort((a, b) => (a.transform.position - transform.position).sqrMagnitude
                .CompareTo((b.transform.position - transform.position).sqrMagnitude));

            // With no wardrobe in range, the setting decides whether items wait in the box or are
            // dropped on the ground.
            if (linked.Count == 0)
            {
                // Brak szafy w zasięgu: zależnie od ustawienia zostawiamy itemy w kolektorze
                // albo wyrzucamy je na ziemię.
                if (MagiaSzafaRules.CollectorDrainKeepLeftoverInBox()) return;
                foreach (var it in cur)
                {
                    if (it == null) continue;
                    int amt = Math.Max(1, it.m_stack);
                    // A clone with the full amount is dropped 0.6 units above the collector first,
                    // and only then is the original removed from the box.
                    try { var dropClone = it.Clone(); dropClone.m_stack = amt; ItemDrop.DropItem(dropClone, amt, transform.position + Vector3.up * 0.6f, Quaternion.identity); inv.RemoveItem(it, amt); } catch (Exception dropE) { MagiaLog.Site("MagiaSzafaCollector.Drain#drop", dropE); }
                }
                return;
            }

            // Snapshot ścian w pamięci.
            var views = new List<MagiaSzafaRules.WardrobeView>();
            var linkedWardrobes = new List<MagiaSzafaPiece>();
            for (int i = 0; i < linked.Count; i++)
            {
                var sp = linked[i];
                if (sp == null) continue;
                linkedWardrobes.Add(sp);
                views.Add(new MagiaSzafaRules.WardrobeView
                {
                    Id = i,
                    DistSq = (sp.transform.position - transform.position).sqrMagnitude,
                    Cells = sp.ReadCellsPublic()
                });
            }

            foreach (ItemDrop.ItemData it in cur)
            {
                if (it == null || it.m_dropPrefab == null) continue;
                string pref = it.m_dropPrefab.name;
                int amt = Math.Max(1, it.m_stack);
                int lvl = it.m_quality, var = it.m_variant;
                string payload = null;
                try { payload = MagiaSzafaItemDataRules.Encode(it.m_quality, it.m_durability, it.m_variant, it.m_worldLevel, it.m_crafterID, it.m_crafterName, it.m_customData); }
                catch (Exception uEx) { MagiaLog.Site("MagiaSzafaCollector.Drain#planPayload", uEx); }

                // Per-item deep copies, as in DepositInventory, so partial plans stay isolated.
                var sysSnap = new List<MagiaSzafaRules.WardrobeView>();
                for (int k = 0; k < views.Count; k++)
                {
                    var copyCells = MagiaSzafaRules.NewWall(linkedWardrobes[k].Cols, linkedWardrobes[k].Rows);
                    var srcCells = views[k].Cells;
                    if (srcCells != null)
                        for (int z = 0; z < copyCells.Length && z < srcCells.Length; z++)
                            copyCells[z] = CloneCell(srcCells[z]);
                    sysSnap.Add(new MagiaSzafaRules.WardrobeView { Id = k, DistSq = views[k].DistSq, Cells = copyCells });
                }
                var plan = MagiaSzafaRules.PlanDeposit(sysSnap, pref, amt, payload);
                // The copies are committed even when nothing was placed; in that case they hold
                // the same cells as before.
                for (int k = 0; k < sysSnap.Count; k++) views[k] = sysSnap[k];
                var hits = new Dictionary<int, int>();
                foreach (var h in plan.Hits) { if (!hits.ContainsKey(h.WardrobeId)) hits[h.WardrobeId] = 0; hits[h.WardrobeId] += h.Amount; }

                ItemDrop.ItemData itCap = it; Inventory invCap = inv;
                int amtCap = amt; string prefabCap = pref;
                int lvlCap = lvl; int varCap = var;
                int remainingToRemove = 0;
                int localPending = hits.Count;
                // No hit at all means no space for this item in any linked wardrobe.
                if (localPending == 0)
                {
                    // Brak miejsca w żadnej szafie: item zostaje w kolektorze albo ląduje na ziemi (wg ustawienia).
                    if (!MagiaSzafaRules.CollectorDrainKeepLeftoverInBox())
                        try { var dropClone = it.Clone(); dropClone.m_stack = amt; ItemDrop.DropItem(dropClone, amt, transform.position + Vector3.up * 0.6f, Quaternion.identity); inv.RemoveItem(it, amt); } catch (Exception dropE) { MagiaLog.Site("MagiaSzafaCollector.Drain#overflow", dropE); }
                    continue;
                }

                foreach (var hw in hits)
                {
                    int wid = hw.Key; int amtTarget = hw.Value;
                    // An index outside the list sends nothing, so localPending drops here in place
                    // of a callback.
                    if (wid < 0 || wid >= linkedWardrobes.Count) { localPending--; continue; }
                    MagiaSzafaPiece sp = linkedWardrobes[wid];
                    // Kolejka RPC pełna dla tego prefabu → przełóż na następny tick (item nie ruszony).
                    if (MagiaSzafaNet.HasPendingOn(sp.GetNviewPublic(), prefabCap))
                    { localPending--; continue; }
                    string payloadCap = null;
                    try { if (itCap != null) payloadCap = MagiaSzafaItemDataRules.Encode(itCap.m_quality, itCap.m_durability, itCap.m_variant, itCap.m_worldLevel, itCap.m_crafterID, itCap.m_crafterName, itCap.m_customData); }
                    catch (Exception uEx) { MagiaLog.Site("MagiaSzafaCollector.Payload", uEx); }
                    MagiaSzafaNet.RequestDeposit(sp, prefabCap, lvlCap, varCap, amtTarget, payloadCap, (accepted) =>
                    {
                        try
                        {
                            // The callback waits until every request for this item has answered
                            // before it settles the item.
                            if (accepted > 0) remainingToRemove += accepted;
                            localPending--;
                            // An early return here is enough, because the last callback does all
                            // the settling.
                            if (localPending > 0) return;
                            if (remainingToRemove > 0)
                                try { if (itCap != null && invCap.ContainsItem(itCap)) invCap.RemoveItem(itCap, remainingToRemove); } catch (Exception rmE) { MagiaLog.Site("MagiaSzafaCollector.Drain#rm", rmE); }
                            int left = amtCap - remainingToRemove;
                            // Units that were not accepted are dropped only when the setting does
                            // not keep them; otherwise they stay in the box for the next drain.
                            // For example, 10 units with 7 accepted leaves 3 to drop.
                            if (left > 0 && !MagiaSzafaRules.CollectorDrainKeepLeftoverInBox())
                                try { var dropClone = itCap.Clone(); dropClone.m_stack = left; ItemDrop.DropItem(dropClone, left, transform.position + Vector3.up * 0.6f, Quaternion.identity); invCap.RemoveItem(itCap, left); } catch (Exception dropE) { MagiaLog.Site("MagiaSzafaCollector.Drain#left", dropE); }
                        }
                        catch (Exception ackEx) { MagiaLog.Site("MagiaSzafaCollector.Drain#ack", ackEx); }
                    });
                }
            }
        }

        // ----------------- Staging (sloty do rozdania w szafie) -----------------

        /// <summary>Wczytuje stan slotów stagingu z ZDO kolektora (puste na miejscach,
        /// gdzie ZDO nie ma kluczy).</summary>
        internal MagiaSzafaRules.Stack[] ReadStaging()
        {
            // The result starts as empty staging, so an invalid view or a missing ZDO yields
            // all-empty slots.
            var st = MagiaSzafaRules.NewStaging();
            try
            {
                if (_nview == null) _nview = GetComponent<ZNetView>();
                ZDO z = (_nview != null && _nview.IsValid()) ? _nview.GetZDO() : null;
                if (z == null) return st;
                // The stored slot count is clamped to 0 to 18; slots at or past that count stay
                // empty even if older keys still exist.
                int stored = z.GetInt("mr_sz_col_sn", 0);
                if (stored < 0) stored = 0; if (stored > 18) stored = 18;
                for (int i = 0; i < stored; i++)
                {
                    string pref = z.GetString(MagiaSzafaRules.ZStagePrefab(i), "") ?? "";
                    int cnt = z.GetInt(MagiaSzafaRules.ZStageCountKey(i), 0);
                    // A slot needs both a prefab name and a positive count. Counts are passed
                    // through ClampCount.
                    if (!string.IsNullOrEmpty(pref) && cnt > 0)
                    {
                        st[i].Prefab = pref;
                        st[i].Count = MagiaSzafaRules.ClampCount(cnt);
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaCollector.ReadStaging", e); }
            return st;
        }

        /// <summary>Zapisuje sloty stagingu. Wymaga bycia właścicielem ZDO
        /// (ClaimOwnership).</summary>
        internal void WriteStaging(MagiaSzafaRules.Stack[] st)
        {
            // The write only happens when this client owns the ZDO or can claim it; otherwise it
            // returns without writing.
            try
            {
                if (_nview == null) _nview = GetComponent<ZNetView>();
                if (_nview == null || !_nview.IsValid()) return;
                if (!_nview.IsOwner()) _nview.ClaimOwnership();
                if (!_nview.IsOwner()) return;
                ZDO z = _nview.GetZDO();
                if (z == null) return;
                // Zapamiętaj pozycję ostatniego niepustego slotu,
                // żeby read potrafił skrócić do najmniejszej liczby istotnej.
                int stored = 0;
                // All 18 slot keys are written, and slots past the end of st are stored as empty,
                // so stale keys are overwritten. With null st no slot key is touched, but the
                // count becomes 0, so reads see only empty slots.
                if (st != null)
                    for (int i = 0; i < 18; i++)
                    {
                        string pref = i < st.Length ? (st[i].Prefab ?? "") : "";
                        // Counts are clamped before they are checked, so a clamped count of 0 or
                        // less turns the slot into an empty entry.
                        int cnt = (i < st.Length) ? MagiaSzafaRules.ClampCount(st[i].Count) : 0;
                        // Normalizacja: nieprawidłowe wpisy zapisujemy jako pusty/0.
                        if (string.IsNullOrEmpty(pref) || cnt <= 0) { pref = ""; cnt = 0; }
                        else stored = i + 1;
                        z.Set(MagiaSzafaRules.ZStagePrefab(i), pref);
                        z.Set(MagiaSzafaRules.ZStageCountKey(i), cnt);
                    }
                // The count is the last non-empty slot plus one. For example, filled slots 2 and 5
                // give 6, and ReadStaging then reads slots 0 to 5.
                z.Set("mr_sz_col_sn", stored);
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaCollector.WriteStaging", e); }
        }

        /// <summary>
        /// "Rozłóż wszystko ze stagingu": dla każdego niepustego slotu liczymy PlanDeposit na świeżym
        /// odczycie szaf w zasięgu i wysyłamy żądania deposit. Po ACK-ach odejmujemy przyjęte sztuki
        /// ze stagingu; na końcu zapisujemy ZDO i wołamy onDone(placed, used).
        /// </summary>
        internal void SpreadStaging(Player pl, Action<int, int> onDone)
        {
            // Without a player, onDone still runs, with zero placed and zero used.
            if (pl == null) { onDone?.Invoke(0, 0); return; }
            float _d;
            var linked = LinkedWardrobes(out _d);
            // With no wardrobe in range, onDone gets 0 placed and the number of staging slots in
            // use now, and the ZDO is not written.
            if (MagiaSzafaRules.KeepWithPlayerWhenNoWardrobe(linked.Count))
            { pl.Message(MessageHud.MessageType.Center, "Brak szafy w zasięgu kolektora – przedmioty zostają przy Tobie.", 0, null, false); onDone?.Invoke(0, MagiaSzafaRules.StagingUsed(ReadStaging())); return; }
            linked.Sort((a, b) => (a.transform.position - transform.position).sqrMagnitude
                .CompareTo((b.transform.position - transform.position).sqrMagnitude));
            var st = ReadStaging();
            var views = new List<MagiaSzafaRules.WardrobeView>();
            for (int k = 0; k < linked.Count; k++)
            {
                var c = linked[k].ReadCellsPublic(); if (c == null) continue;
                // Because linked is sorted by distance, using the index as DistSq keeps
                // nearest-first ranking. Wardrobes whose cells cannot be read are skipped, and Id
                // keeps the index into linked.
                views.Add(new MagiaSzafaRules.WardrobeView { Id = k, DistSq = k, Cells = c });
            }
            // Starts at 1 so the ACKs cannot finish before every request has been sent.
            int pending = 1; int placed = 0;
            var finished = new bool[] { false };
            for (int slotIdx = 0; slotIdx < st.Length; slotIdx++)
            {
                if (string.IsNullOrEmpty(st[slotIdx].Prefab) || st[slotIdx].Count <= 0) continue;
                string prefCap = st[slotIdx].Prefab;
                int amtCap = st[slotIdx].Count;
                int slotCap = slotIdx;
                 // Świeży odczyt ścian przed planem każdego slotu.
                 var _sysCells = new List<MagiaSzafaRules.WardrobeView>();
                // Each slot re-reads the wardrobes' cells, so its plan follows what the wardrobes
                // report now, not the plan made for the previous slot. Cell references are copied
                // into a new wall, and the cells are not cloned.
                for (int k = 0; k < views.Count; k++)
                {
                    var _src = linked[views[k].Id].ReadCellsPublic(); if (_src == null) continue;
                    var _cp = MagiaSzafaRules.NewWall(linked[views[k].Id].Cols, linked[views[k].Id].Rows);
                    for (int z = 0; z < _cp.Length && z < _src.Length; z++) _cp[z] = _src[z];
                    _sysCells.Add(new MagiaSzafaRules.WardrobeView { Id = k, DistSq = k, Cells = _cp });
                }
                // The plan uses the slot's own payload, but the request below sends no payload.
                var plan = MagiaSzafaRules.PlanDeposit(_sysCells, prefCap, amtCap, st[slotIdx].Payload);
                if (plan.Hits == null || plan.Hits.Count == 0) continue;
                foreach (var h in plan.Hits)
                {
                    // Hits with no units, or with an index outside linked, send nothing and do not
                    // raise pending.
                    if (h.Amount <= 0 || h.WardrobeId < 0 || h.WardrobeId >= linked.Count) continue;
                    MagiaSzafaPiece sp = linked[h.WardrobeId]; if (sp == null) continue;
                    int amt = h.Amount;
                    pending++;
                    // Staged units are sent with quality 1, variant 0 and no payload.
                    MagiaSzafaNet.RequestDeposit(sp, prefCap, 1, 0, amt, null, (accepted) =>
                    {
                        try
                        {
                            pending--;
                            if (accepted > 0)
                            {
                                placed += accepted;
                                // Odejmij ze stagingu
                                if (slotCap >= 0 && slotCap < st.Length && st[slotCap].Prefab == prefCap)
                                {
                                    st[slotCap].Count -= accepted;
                                    if (st[slotCap].Count <= 0) { st[slotCap].Count = 0; st[slotCap].Prefab = null; }
                                }
                            }
                            // The last answer writes the remaining staging to the ZDO and reports
                            // the placed total and the used slot count.
                            if (pending <= 0 && !finished[0])
                            {
                                finished[0] = true;
                                // Zapisz resztę do ZDO
                                WriteStaging(st);
                                onDone?.Invoke(placed, MagiaSzafaRules.StagingUsed(st));
                            }
                        }
                        catch (Exception ackEx) { MagiaLog.Site("MagiaSzafaCollector.Spread#ack", ackEx); pending--; if (pending <= 0 && !finished[0]) { finished[0] = true; WriteStaging(st); onDone?.Invoke(placed, MagiaSzafaRules.StagingUsed(st)); } }
                    });
                }
            }
            // When no request was sent, or every ACK already arrived, staging is written and
            // onDone is reported right away.
            pending--;
            // Settles the spread here when no request was sent, or when every ACK came back before
            // this point.
            if (pending == 0 && !finished[0]) { finished[0] = true; WriteStaging(st); onDone?.Invoke(placed, MagiaSzafaRules.StagingUsed(st)); }
        }

        /// <summary>
        /// A wardrobe is linked when its distance is at most Range plus 2. For example, with Range
        /// 10 a wardrobe at 11.5 is linked and one at 12.5 is not. nearest gets the smallest
        /// distance found, or 0 when the list is empty.
        /// </summary>
        internal List<MagiaSzafaPiece> LinkedWardrobes(out float nearest)
        {
            nearest = float.MaxValue;
            var list = new List<MagiaSzafaPiece>();
            float max = MagiaSzafaCollector.Range;
            Vector3 me = transform.position;
            foreach (MagiaSzafaPiece sp in MagiaSzafaPiece.All())
            {
                if (sp == null) continue;
                float d = Vector3.Distance(me, sp.transform.position);
                if (d > max + 2f) continue;
                list.Add(sp);
                if (d < nearest) nearest = d;
            }
            if (list.Count == 0) nearest = 0f;
            return list;
        }

        // ----------------- Efekty podświetlenia -----------------

        private void UpdateLinkedGlow(bool on)
        {
            // Uses the same Range plus 2 limit as LinkedWardrobes, so exactly the linked wardrobes
            // light up. Passing false switches off the collector glow on every wardrobe's plaques,
            // in range or not.
            float end = MagiaSzafaCollector.Range + 2f;
            Vector3 me = transform.position;
            foreach (MagiaSzafaPiece sp in MagiaSzafaPiece.All())
            {
                if (sp == null) continue;
                bool glowOn = on && Vector3.Distance(me, sp.transform.position) <= end;
                var plaques = sp.GetComponent<MagiaSzafaPlaques>();
                if (plaques != null)
                    plaques.SetCollectorGlow(glowOn);
            }
        }

        private void SetActiveGlow(bool on)
        {
            try
            {
                // Inactive children are searched too, and only the first child named
                // "KolektorGlow" is switched.
                foreach (Transform t in GetComponentsInChildren<Transform>(true))
                {
                    if (t.name == "KolektorGlow")
                    { t.gameObject.SetActive(on); break; }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaCollector.SetActiveGlow", e); }
        }

        /// <summary>
        /// Turns off the collector glow on the plaques of every wardrobe, linked or not.
        /// </summary>
        private void ClearLinkedGlow()
        {
            UpdateLinkedGlow(false);
        }
    }
}
