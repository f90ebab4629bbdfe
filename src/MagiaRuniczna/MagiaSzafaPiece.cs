/*
 * Stores materials in a placed wardrobe made of a grid of cells (4×4 by default), each cell
 * holding up to nine item-type slots, all kept as keys on the piece's ZDO. Local reads turn those
 * keys into a Cell array through ReadCells, MagiaSzafaRules helpers change the array, and
 * WriteCells stores only the cells that changed and bumps a sequence counter. Remote clients send
 * request RPCs; the ZDO owner checks distance and count, applies the change and answers with an
 * ack RPC keyed by the request id. Operation journals, in-memory ack caches and a "flight" blob of
 * pending takes let repeated requests return their earlier result, and send unconfirmed takes back
 * to their source cell. A static registry of live pieces lets other code list wardrobes without
 * searching the scene.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Szafa na materiały — 4×4 komórki z nazwami, typami itemów i liczbami na ZDO.</summary>
    public sealed class MagiaSzafaPiece : MonoBehaviour, Hoverable, Interactable
    {
        // 0.42.102: ACTIVE registry — zero FindObjectsOfType.
        private static readonly List<MagiaSzafaPiece> s_live = new List<MagiaSzafaPiece>(32);
        /// <summary>
        /// Scratch list shared by AllShared and All; AllShared returns this same object, so its
        /// contents change on the next call to either method and callers must not keep it.
        /// </summary>
        private static readonly List<MagiaSzafaPiece> s_allBuf = new List<MagiaSzafaPiece>(32);
        /// <summary>
        /// Adds a piece to the live registry, skipping duplicates with a linear Contains scan.
        /// </summary>
        private static void RegisterLive(MagiaSzafaPiece p)
        {
            if (p == null) return;
            if (!s_live.Contains(p)) s_live.Add(p);
        }
        /// <summary>
        /// Called from OnDestroy; any entry left behind is later pruned by the null checks in
        /// AllShared and All.
        /// </summary>
        private static void UnregisterLive(MagiaSzafaPiece p)
        {
            if (p == null) return;
            s_live.Remove(p);
        }
        /// <summary>
        /// Walks the registry backwards so that RemoveAt on destroyed entries (Unity's overloaded
        /// == null) does not shift entries still to be visited. Inactive or disabled pieces are
        /// skipped but stay registered. The result comes back in reverse registration order.
        /// </summary>
        internal static List<MagiaSzafaPiece> AllShared()
        {
            s_allBuf.Clear();
            for (int i = s_live.Count - 1; i >= 0; i--)
            {
                var p = s_live[i];
                if (p == null) { s_live.RemoveAt(i); continue; }
                // A disabled or inactive piece stays in s_live so it shows up again once
                // re-enabled.
                if (!p.isActiveAndEnabled) continue;
                s_allBuf.Add(p);
            }
            return s_allBuf;
        }
        /// <summary>
        /// Same filtering as AllShared, timed by the FPS probe, but returns a fresh copy that the
        /// caller may keep or change.
        /// </summary>
        public static List<MagiaSzafaPiece> All()
        {
            var _pf = MagiaFpsProbe.Begin("Szafa");
            try
            {
                s_allBuf.Clear();
                for (int i = s_live.Count - 1; i >= 0; i--)
                {
                    var p = s_live[i];
                    if (p == null) { s_live.RemoveAt(i); continue; }
                    if (!p.isActiveAndEnabled) continue; // skip hibernated/deleted
                    s_allBuf.Add(p);
                }
                // The copy detaches the result from s_allBuf, which the next call clears.
                return new List<MagiaSzafaPiece>(s_allBuf); // preserves original contract
            }
            finally
            {
                // Runs in finally so the probe is closed even when the loop throws.
                MagiaFpsProbe.End(_pf, "Szafa");
            }
        }

        /// <summary>
        /// Zero or negative fields fall back to 4, so CellCount is never zero; for example _cols =
        /// 0 and _rows = 3 give 4 × 3 = 12 cells.
        /// </summary>
        public int Cols => _cols <= 0 ? 4 : _cols;
        public int Rows => _rows <= 0 ? 4 : _rows;
        public int CellCount => Cols * Rows;

        /// <summary>
        /// Invalid sizes are replaced as a pair by 4×4. Only the local fields change; the ZDO keys
        /// mr_sz_cols and mr_sz_rows are not written here.
        /// </summary>
        public void SetSize(int cols, int rows)
        {
            // A single invalid dimension discards both, so the result is either the requested size
            // or 4×4.
            if (!MagiaSzafaRules.ValidDims(cols, rows))
            {
                cols = 4;
                rows = 4;
            }
            _cols = cols;
            _rows = rows;
        }

        private ZNetView _nview;
        private int _cols = 4;
        private int _rows = 4;
        /// <summary>
        /// Per-instance memory of recent deposit results keyed by request id, built with capacity
        /// 32; OwnerQueryOp consults it after the ZDO journal.
        /// </summary>
        private readonly MagiaSzafaRules.AckCache _depAck = new MagiaSzafaRules.AckCache(32);
        /// <summary>
        /// Same as _depAck but for take requests.
        /// </summary>
        private readonly MagiaSzafaRules.AckCache _takeAck = new MagiaSzafaRules.AckCache(32);
        /// <summary>
        /// Tracks move and swap operations by logical id, so duplicate requests are detected and
        /// rollback can find what was reserved. It lives only in this component's memory, not in
        /// the ZDO.
        /// </summary>
        private readonly MagiaSzafaRules.MoveOpCache _moveAck = new MagiaSzafaRules.MoveOpCache(32);

        /// <summary>
        /// The order matters: the size is resolved first so that EnsureZdoDefaults and the cell box
        /// see the right grid. Each later step has its own try block, so a failure in one step does
        /// not stop registration.
        /// </summary>
        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            ResolveSizeFromPrefabOrZdo();
            if (_nview != null && _nview.IsValid() && _nview.IsOwner())
            {
                // Only the owner writes defaults, so clients do not race to set the same keys.
                EnsureZdoDefaults(_nview.GetZDO());
            }
            // 0.42.54: plaques engine.
            if (GetComponent<MagiaSzafaPlaques>() == null) gameObject.AddComponent<MagiaSzafaPlaques>();
            try { MagiaSzafaCellBox.Ensure(this); }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.Awake#box", ex); }
            // Runs the rune migration on every load; non-owners return early, and the migration is
            // tried again the next time the piece loads.
            try { MigrateIngwazAway(); } catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.Awake#mig", ex); }
            // Registered after the setup steps, so All() never returns a piece whose Awake has not
            // got this far.
            RegisterLive(this); // 0.42.102: live registry
            try { if (MagiaSzafaModel.EnsureMats()) MagiaSzafaModel.ApplyMatsOn(transform); } catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.Awake#mats", ex); }
        }
        private void OnDestroy() { UnregisterLive(this); }

        /// <summary>
        /// Valid dimensions stored on the ZDO take priority. Otherwise the size is looked up from
        /// the prefab name with "(Clone)" removed. The owner then writes that size back, so every
        /// client reads the same grid; non-owners use the prefab size only locally.
        /// </summary>
        private void ResolveSizeFromPrefabOrZdo()
        {
            try
            {
                var zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
                if (zdo != null)
                {
                    // Missing keys read as 0, which ValidDims rejects, so a new ZDO falls through
                    // to the prefab lookup.
                    int c = zdo.GetInt("mr_sz_cols", 0), r = zdo.GetInt("mr_sz_rows", 0);
                    if (MagiaSzafaRules.ValidDims(c, r)) { _cols = c; _rows = r; return; }
                }
                var spec = MagiaSzafaRules.SizeFromPrefab(gameObject.name.Replace("(Clone)", "").Trim());
                _cols = spec.Cols; _rows = spec.Rows;
                if (zdo != null && _nview.IsOwner()) { zdo.Set("mr_sz_cols", _cols); zdo.Set("mr_sz_rows", _rows); }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.ResolveSize", ex); }
        }

        /// <summary>
        /// Normalises the stored size (invalid becomes 4×4) and rewrites it. For every cell with
        /// neither a new-format type count nor a legacy type, it stores type count 0, so ReadCells
        /// treats the cell as an empty new-format cell. Cells that still hold legacy data are left
        /// alone, so ReadCells can migrate them. A 4×4 grid checks 16 cells.
        /// </summary>
        public static void EnsureZdoDefaults(ZDO zdo)
        {
            if (zdo == null) return;
            int cols = zdo.GetInt("mr_sz_cols", 4);
            int rows = zdo.GetInt("mr_sz_rows", 4);
            if (!MagiaSzafaRules.ValidDims(cols, rows)) { cols = 4; rows = 4; }
            zdo.Set("mr_sz_cols", cols);
            zdo.Set("mr_sz_rows", rows);
            int n = cols * rows;
            for (int i = 0; i < n; i++)
            {
                // int.MinValue marks a missing key, so a stored count of 0 or more is never
                // overwritten.
                if (zdo.GetInt(MagiaSzafaRules.TypeCountKey(i), int.MinValue) == int.MinValue
                    && zdo.GetString(MagiaSzafaRules.LegacyTypeKey(i), "") == "")
                    zdo.Set(MagiaSzafaRules.TypeCountKey(i), 0);
            }
        }

        public string GetHoverText()
        {
            // Returns no text while the feature is disabled, so the game shows no hover prompt.
            if (!MagiaSzafa.Enabled) return "";
            var s = "<color=orange>Szafa sortująca</color>\n" + MagiaSzafaRules.WardrobeHoverHint();
            // Localizes only when the localization system exists, for example during early
            // loading.
            return Localization.instance == null ? s : Localization.instance.Localize(s);
        }

        public string GetHoverName() => "Szafa sortująca";
        public float GetHoverOffset() => 0f;

        /// <summary>
        /// Hold timer for the E key; Interact resets it on every plain click.
        /// </summary>
        private float _holdE;
        /// <summary>
        /// Set once RegisterRpcs succeeds, so the handlers are not registered twice.
        /// </summary>
        private bool _rpcReg;
        /// <summary>
        /// Starts far in the past, so the first craft-skip message is logged at once.
        /// </summary>
        private float _craftSkipLogAt = -999f;

        /// <summary>
        /// Bramka dla wytwarzania: czy Szafa może teraz służyć jako źródło materiałów.
        /// </summary>
        internal bool CraftGate812(out string why)
        {
            // Collects the inputs for the craft gate: whether this client owns the ZDO, whether
            // the ZDO is marked in use (a session), whether another player is within 6 m, whether
            // the flight blob still holds fresh entries, and whether the cell panel is open on
            // this piece. MagiaSzafaCraftGateRules812.MayUse makes the decision and fills in the
            // reason; any exception counts as a refusal.
            why = "";
            try
            {
                // The view is fetched lazily, in case this runs before Awake has cached it.
                if (_nview == null) _nview = GetComponent<ZNetView>();
                if (_nview == null || !_nview.IsValid()) { why = "brak ZNetView"; return false; }
                bool owner = _nview.IsOwner();
                var z = _nview.GetZDO();
                bool session = z != null && z.GetInt(ZDOVars.s_inUse, 0) != 0;
                // Nearby players are looked up only during a session, which avoids scanning
                // players on every craft check otherwise.
                bool peerNear = session && OtherPlayerNear812(6f);
                string fl = z != null ? (z.GetString("mr_sz_flight", "") ?? "") : "";
                bool flights = MagiaSzafaCraftGateRules812.HasFreshFlights(fl, FlightNow());
                bool open = MagiaSzafaCellBox.IsOpen
                            && MagiaSzafaCellBox.OpenPiece == this;
                return MagiaSzafaCraftGateRules812.MayUse(owner, session, peerNear, flights, open, out why);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.CraftGate812", ex); why = "wyjątek"; return false; }
        }

        /// <summary>
        /// Compares squared distances to skip the square root; r = 6 gives a limit of 36. The local
        /// player is ignored, so only other players count.
        /// </summary>
        private bool OtherPlayerNear812(float r)
        {
            try
            {
                var local = Player.m_localPlayer;
                foreach (var pl in Player.GetAllPlayers())
                {
                    if (pl == null || pl == local) continue;
                    if ((pl.transform.position - transform.position).sqrMagnitude <= r * r) return true;
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.OtherPlayerNear812", ex); }
            return false;
        }

        /// <summary>
        /// Throttled to one info line every 10 seconds per piece, using unscaled time so pausing
        /// the game does not hold it back.
        /// </summary>
        private void LogCraftSkip812(string why)
        {
            if (string.IsNullOrEmpty(why)) return;
            float now = UnityEngine.Time.unscaledTime;
            if (now - _craftSkipLogAt < 10f) return;
            _craftSkipLogAt = now;
            MagiaRunicznaPlugin.Log?.LogInfo(
                "Szafa (0.40.812): pominięta przy budowie/wytwarzaniu – " + why
                + " (właściciel danych=" + (_nview != null && _nview.IsValid() && _nview.IsOwner() ? "ja" : "inny") + ")");
        }

        /// <summary>
        /// Holding the key is refused, so only a plain click acts; the click opens the panel with
        /// the cell nearest to the user already selected.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (!MagiaSzafa.Enabled || user == null) return false;
            if (hold) return false;
            // Zwykłe kliknięcie zawsze otwiera panel E.
            _holdE = 0f;
            int foundCell = NearestCellIndex(user.transform.position);
            MagiaSzafaCellBox.RequestOpen(this, user, foundCell);
            return true;
        }

        /// <summary>
        /// Using an Ingwaz item shows a message and reports the use as handled, but the item stays
        /// in the inventory. Any other item returns false, so the game goes on with its normal
        /// handling.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (user == null || item == null) return false;
            // Wkładanie Ingwaza wycofane — Szafa nie używa runy.
            if (IsIngwazItem(item))
            {
                user.Message(MessageHud.MessageType.Center, "Szafa nie potrzebuje Ingwaz – materiały biorą się same w 30 m.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Needs ZDO ownership. A stack is counted as at least one item. Distribute reports how
        /// many are left over, and only the accepted part is written to the cells and then removed
        /// from the inventory; for example, a stack of 50 with 20 left over stores and removes 30.
        /// </summary>
        private bool InsertHeld(Humanoid user, ItemDrop.ItemData item)
        {
            if (!ClaimOwner()) return false;
            var zdo = GetZdo(); if (zdo == null) return false;
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            if (string.IsNullOrEmpty(prefab)) return false;
            int total = Math.Max(1, item.m_stack);
            var cells = ReadCells(zdo);
            int left = MagiaSzafaRules.Distribute(cells, prefab, total);
            int accepted = total - left;
            if (accepted <= 0)
            {
                user.Message(MessageHud.MessageType.Center, "Brak pasującej komórki (ustaw typ ręcznie).");
                // Still returns true so the caller treats the click as handled, and the item stays
                // in hand.
                return true; // nic nie przyjęte — zostaje w ręku
            }
            WriteCells(zdo, cells);
            user.GetInventory()?.RemoveItem(item, accepted);
            user.Message(MessageHud.MessageType.Center, "+" + accepted + " → Szafa");
            MagiaBookInventory.InvalidateCounts();
            return true;
        }

        /// <summary>
        /// Uses the current weapon unless it is bare hands ("$item_hands"); otherwise it takes the
        /// first equipped item that has a drop prefab. The type is added to the cell nearest the
        /// user, and the message shows a 1-based cell number and the slot count out of nine.
        /// </summary>
        private void AddTypeFromHeld(Humanoid user)
        {
            ItemDrop.ItemData held = null;
            // Falls back to the local player when the user is a Humanoid but not a Player.
            Player lp = user as Player ?? Player.m_localPlayer;
            if (lp != null)
            {
                try
                {
                    held = lp.GetCurrentWeapon();
                    if (held != null && held.m_shared != null && held.m_shared.m_name == "$item_hands") held = null;
                    if (held == null || held.m_dropPrefab == null)
                    {
                        var inv = lp.GetInventory();
                        if (inv != null)
                        {
                            var gear = inv.GetEquippedItems();
                            for (int i = 0; i < gear.Count; i++)
                            {
                                var g = gear[i];
                                if (g != null && g.m_dropPrefab != null) { held = g; break; }
                            }
                        }
                    }
                }
                catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.SetType", ex); }
            }
            if (held == null || held.m_dropPrefab == null)
            {
                user.Message(MessageHud.MessageType.Center, "Trzymaj przedmiot, którego typ chcesz ustawić.");
                return;
            }
            // Ownership is claimed only after a usable item is found, so a failed attempt does not
            // move ownership.
            if (!ClaimOwner()) return;
            var zdo = GetZdo();
            if (zdo == null) return;
            int cell = NearestCellIndex(user.transform.position);
            var cells = ReadCells(zdo);
            string reason;
            if (!MagiaSzafaRules.TryAddType(cells, cell, held.m_dropPrefab.name, out reason))
            {
                user.Message(MessageHud.MessageType.Center, reason ?? "Nie dodano typu.");
                return;
            }
            WriteCells(zdo, cells);
            string name = Localization.instance != null
                ? Localization.instance.Localize(held.m_shared.m_name) : held.m_shared.m_name;
            user.Message(MessageHud.MessageType.Center,
                "Komórka " + (cell + 1) + " +" + name + " (" + cells[cell].TypeCount + "/9)");
        }

        /// <summary>
        /// Picks the nearest cell, or the first non-empty cell when that one is empty. It leases
        /// the cell for 2 seconds, takes up to one stack, hands the items to the inventory, puts
        /// them back if the inventory refuses them, and then releases the lease.
        /// </summary>
        private bool TakeNearest(Humanoid user)
        {
            if (!ClaimOwner()) return false;
            var zdo = GetZdo(); if (zdo == null) return false;
            long playerId = 0L;
            try
            {
                var pl = user as Player;
                if (pl != null) playerId = pl.GetPlayerID();
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.catch", ex); }
            int cell = NearestCellIndex(user.transform.position);
            var cells = ReadCells(zdo);
            if (cells[cell].TotalCount <= 0)
            {
                cell = -1;
                for (int i = 0; i < cells.Length; i++)
                {
                    if (cells[i].TotalCount > 0) { cell = i; break; }
                }
                if (cell < 0)
                {
                    user.Message(MessageHud.MessageType.Center, "Pusto.");
                    return true;
                }
            }
            // A player id of 0 (not a Player, or the lookup failed) becomes 1, so the reservation
            // holder is never 0, the value read when the key is missing.
            long who = playerId == 0L ? 1L : playerId;
            long holder = zdo.GetLong(MagiaSzafaRules.ReserveKey(cell), 0L);
            // The lease end is stored as a float on the ZDO and widened to double here.
            double until = zdo.GetFloat(MagiaSzafaRules.ReserveUntilKey(cell), 0f);
            // Prefers network time so that all clients compare leases on the same clock; Time.time
            // is used only without ZNet.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            // A lease of 2 seconds; if another holder's lease is still running, the take is
            // refused.
            if (!MagiaSzafaRules.TryReserve(ref holder, ref until, who, now, 2d))
            {
                user.Message(MessageHud.MessageType.Center, "Zajęte przez innego gracza.");
                return true;
            }
            // The lease is written before taking, so other clients see the cell as reserved while
            // this take runs.
            zdo.Set(MagiaSzafaRules.ReserveKey(cell), holder);
            zdo.Set(MagiaSzafaRules.ReserveUntilKey(cell), (float)until);
            // The stack limit comes from the first non-empty slot's prefab; it stays at 100 when
            // the lookup fails, and is never below 1.
            int maxStack = 100;
            string firstPrefab = null;
            if (cells[cell].Slots != null)
            {
                for (int s = 0; s < cells[cell].Slots.Length; s++)
                {
                    if (!string.IsNullOrEmpty(cells[cell].Slots[s].Prefab) && cells[cell].Slots[s].Count > 0)
                    {
                        firstPrefab = cells[cell].Slots[s].Prefab;
                        break;
                    }
                }
            }
            try
            {
                var p = PrefabSafe(firstPrefab);
                var id = p != null ? p.GetComponent<ItemDrop>() : null;
                if (id != null && id.m_itemData?.m_shared != null)
                    maxStack = Math.Max(1, id.m_itemData.m_shared.m_maxStackSize);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.maxStack", ex); }
            string takenPrefab, reason;
            int took = MagiaSzafaRules.TryTakeAny(cells, cell, maxStack, who, holder, out takenPrefab, out reason);
            // Even when nothing was taken, the lease is released and written back, so the cell
            // does not stay blocked for the 2 seconds.
            if (took <= 0)
            {
                MagiaSzafaRules.ReleaseReserve(ref holder, ref until, who);
                zdo.Set(MagiaSzafaRules.ReserveKey(cell), holder);
                zdo.Set(MagiaSzafaRules.ReserveUntilKey(cell), (float)until);
                user.Message(MessageHud.MessageType.Center, reason ?? "Pusto.");
                return true;
            }
            // The cells are written before the inventory add. If the add fails, the items are
            // added back with TryAdd and the cells are written a second time.
            WriteCells(zdo, cells);
            bool given = false;
            try
            {
                var p = PrefabSafe(takenPrefab);
                var id = p != null ? p.GetComponent<ItemDrop>() : null;
                if (id != null)
                {
                    // Copies the prefab's item data and sets its stack to the amount taken.
                    var it = id.m_itemData.Clone();
                    it.m_stack = took;
                    given = user.GetInventory().AddItem(it);
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.TakeGive", ex); }
            if (!given)
            {
                int back;
                MagiaSzafaRules.TryAdd(cells, cell, takenPrefab, took, out back);
                WriteCells(zdo, cells);
                user.Message(MessageHud.MessageType.Center, "Ekwipunek pełny.");
            }
            else
            {
                user.Message(MessageHud.MessageType.Center, "+" + took);
            }
            // Released after both outcomes, so the lease always ends with this call.
            MagiaSzafaRules.ReleaseReserve(ref holder, ref until, who);
            zdo.Set(MagiaSzafaRules.ReserveKey(cell), holder);
            zdo.Set(MagiaSzafaRules.ReserveUntilKey(cell), (float)until);
            MagiaBookInventory.InvalidateCounts();
            return true;
        }

        /// <summary>
        /// Checks every cell, converting each cell's local position to world space. A tie keeps the
        /// lower index, and index 0 is returned when nothing is closer than float.MaxValue.
        /// </summary>
        private int NearestCellIndex(Vector3 world)
        {
            float best = float.MaxValue;
            int bestIdx = 0;
            for (int i = 0; i < CellCount; i++)
            {
                float d = (transform.TransformPoint(MagiaSzafaModel.CellLocal(i, Cols, Rows)) - world).sqrMagnitude;
                if (d < best) { best = d; bestIdx = i; }
            }
            return bestIdx;
        }

        public bool HasIngwaz()
        {
            // Always returns true; the stored ZDO flag is read only by RawHasIngwazZdo.
            return true; // Ingwaz nie jest potrzebny, by Szafa działała.
        }

        /// <summary>Surowy stan z ZDO (ignoruje bramkę) — migracja.</summary>
        internal bool RawHasIngwazZdo()
        {
            // Reads the flag directly, without the gate in HasIngwaz, so the migration can see the
            // real stored value.
            var zdo = GetZdo();
            return zdo != null && zdo.GetBool("mr_sz_ingwaz", false);
        }

        /// <summary>
        /// Resolution order: the cell's custom name; then the localized item name of its first
        /// non-empty slot; then that slot's raw prefab name if the lookup fails or localization is
        /// missing; then "Pusty" for an empty cell. An index outside the grid returns the
        /// wardrobe's own name.
        /// </summary>
        internal string CellDisplayName(int idx)
        {
            try
            {
                var cells = ReadCellsPublic();
                if (cells == null || idx < 0 || idx >= cells.Length) return "Szafa sortująca";
                var c = cells[idx];
                if (!string.IsNullOrEmpty(c.CustomName)) return c.CustomName;
                if (c.Slots != null)
                {
                    for (int i = 0; i < c.Slots.Length; i++)
                    {
                        if (string.IsNullOrEmpty(c.Slots[i].Prefab) || c.Slots[i].Count <= 0) continue;
                        try
                        {
                            var p = PrefabSafe(c.Slots[i].Prefab);
                            var id = p != null ? p.GetComponent<ItemDrop>() : null;
                            if (id != null && Localization.instance != null)
                                return Localization.instance.Localize(id.m_itemData.m_shared.m_name);
                        }
                        catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.CellName", ex); }
                        // Reached when the prefab or localization is unavailable, so the raw
                        // prefab name is shown instead.
                        return c.Slots[i].Prefab;
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.CellDisplayName", ex); }
            return "Pusty";
        }
        /// <summary>
        /// Only the owner migrates. The flag and the glow are cleared before the rune is handed
        /// back, so the rune is returned at most once per stored flag. If no rune prefab is found,
        /// nothing is given.
        /// </summary>
        internal void MigrateIngwazAway()
        {
            try
            {
                if (!RawHasIngwazZdo()) return;
                var zdo = GetZdo();
                if (zdo == null) return;
                // A non-owner leaves the flag set, so a later load by the owner finishes the job.
                if (!_nview.IsOwner()) return; // gracz wejdzie ponownie i spróbuje
                zdo.Set("mr_sz_ingwaz", false);
                MagiaSzafaModel.SetIngwazGlow(transform, false);
                // Oddaj zdjęty Ingwaz do ekwipunku, a gdy się nie da — na ziemię przed szafą.
                Player owner = Player.m_localPlayer;
                ItemDrop.ItemData back = null;
                try
                {
                    GameObject ip = null;
                    if (ObjectDB.instance != null)
                    {
                        // Looks up the exact prefab name first, then falls back to the first
                        // ObjectDB item whose name contains "Ingwaz" (ignoring case).
                        ip = ObjectDB.instance.GetItemPrefab("MagiaRuniczna_Ingwaz");
                        if (ip == null)
                        {
                            foreach (var it in ObjectDB.instance.m_items)
                                if (it != null && it.name != null
                                    && it.name.IndexOf("Ingwaz", StringComparison.OrdinalIgnoreCase) >= 0)
                                { ip = it; break; }
                        }
                    }
                    var idd = ip != null ? ip.GetComponent<ItemDrop>() : null;
                    if (idd != null) back = idd.m_itemData.Clone();
                }
                catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.MigrateIngwaz#prefab", ex); }
                if (back != null)
                {
                    back.m_stack = 1;
                    bool inInv = false;
                    try { if (owner != null) inInv = owner.GetInventory().AddItem(back); }
                    catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.MigrateIngwaz#inv", ex); }
                    if (!inInv)
                    {
                        try { ItemDrop.DropItem(back, 1, transform.position + Vector3.up * 0.5f, Quaternion.identity); }
                        catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.MigrateIngwaz#drop", ex); }
                    }
                }
                MagiaRunicznaPlugin.Log?.LogInfo("Szafa: migracja – zdjęto Ingwaz z ZDO.");
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.MigrateIngwaz", ex); }
        }
        /// <summary>
        /// Matches "Ingwaz", ignoring case, in either the drop prefab name or the shared item name;
        /// a null item or missing shared data counts as no match.
        /// </summary>
        private static bool IsIngwazItem(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            string pf = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            string nm = item.m_shared.m_name ?? "";
            return pf.IndexOf("Ingwaz", StringComparison.OrdinalIgnoreCase) >= 0
                || nm.IndexOf("Ingwaz", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        internal MagiaSzafaRules.Cell[] ReadCellsPublic()
            => ReadCells(GetZdo());

        /// <summary>
        /// Always returns a fresh Cols×Rows wall; with no ZDO every cell is empty. A cell whose
        /// type count is missing or negative is read in the legacy format and converted in memory
        /// only. Other cells read the sanitized name, the assigned prefab, and up to nine slots by
        /// index.
        /// </summary>
        private MagiaSzafaRules.Cell[] ReadCells(ZDO zdo)
        {
            var cells = MagiaSzafaRules.NewWall(Cols, Rows);
            if (zdo == null) return cells;
            // Bounded by both CellCount and the array length, in case NewWall returns fewer cells
            // than the grid has.
            int n = Math.Min(CellCount, cells.Length);
            for (int i = 0; i < n; i++)
            {
                int tc = zdo.GetInt(MagiaSzafaRules.TypeCountKey(i), -1);
                // EnsureZdoDefaults stores 0 for untouched cells, so only cells that still hold
                // legacy data, or whose defaults were never written, take this branch.
                if (tc < 0)
                {
                    string lt = zdo.GetString(MagiaSzafaRules.LegacyTypeKey(i), "") ?? "";
                    int lc = Math.Max(0, zdo.GetInt(MagiaSzafaRules.LegacyCountKey(i), 0));
                    // Odczyt starego formatu bez zmian w ZDO; migracja dopiero w WriteCells.
                    cells[i] = MagiaSzafaRules.MigrateFromLegacy(
                        string.IsNullOrEmpty(lt) ? null : lt, lc, null);
                    continue;
                }
                var cell = MagiaSzafaRules.EmptyCell();
                cell.CustomName = MagiaSzafaRules.SanitizeName(zdo.GetString(MagiaSzafaRules.NameKey(i), ""));
                // 0.42.154: odczyt klucza PRZYPISANIA (brak klucza = "" = automat).
                cell.AssignedPrefab = zdo.GetString(MagiaSzafaRules.AssignedKey(i), "") ?? "";
                // An empty string becomes null, which means the cell has no assigned prefab.
                if (string.IsNullOrEmpty(cell.AssignedPrefab)) cell.AssignedPrefab = null;
                int n2 = Math.Max(0, tc);
                // Reads at most nine slots; a stored count of 12 reads slots 0 to 8.
                int max = Math.Min(9, n2);
                for (int s = 0; s < max; s++)
                {
                    string pf = zdo.GetString(MagiaSzafaRules.TypeKey(i, s), "") ?? "";
                    int cnt = Math.Max(0, zdo.GetInt(MagiaSzafaRules.CountKey(i, s), 0));
                    // Slots with an empty prefab keep the empty default from EmptyCell, so gaps
                    // between slots survive the read.
                    if (!string.IsNullOrEmpty(pf))
                    {
                        string pl = zdo.GetString(MagiaSzafaItemDataRules.PayloadKey(i, s), "") ?? "";
                        // Counts are clamped and negative values were already raised to 0; an
                        // empty payload becomes null.
                        cell.Slots[s] = new MagiaSzafaRules.Stack { Prefab = pf, Count = MagiaSzafaRules.ClampCount(cnt), Payload = string.IsNullOrEmpty(pl) ? null : pl };
                    }
                }
                cells[i] = cell;
            }
            return cells;
        }

        internal void WriteCellsPublic(MagiaSzafaRules.Cell[] cells) => WriteCells(GetZdo(), cells);

        /// <summary>Zapis tylko zmienionych komórek + jeden bump mr_sz_seq na realną zmianę.</summary>
        private void WriteCells(ZDO zdo, MagiaSzafaRules.Cell[] cells)
        {
            // For each cell it moves the non-empty slots to the front (slots 0 and 3 filled are
            // written as 0 and 1) and builds a "prefab#count#payload|" string. It compares that
            // string, together with the name and assignment, against the same string built from
            // the stored keys. Changed cells get their name, assignment, slots and type count
            // written; higher slots are cleared and legacy keys removed. The sequence counter is
            // bumped once if any cell changed.
            if (zdo == null || cells == null) return;
            bool anyChanged = false;
            for (int i = 0; i < CellCount && i < cells.Length; i++)
            {
                var c = cells[i];
                // A cell with no slot array is written as an empty cell.
                if (c.Slots == null) c = MagiaSzafaRules.EmptyCell();
                string name = c.CustomName ?? "";
                string assigned = c.AssignedPrefab ?? "";
                var sbPacked = new StringBuilder();
                int usedSlots = 0;
                string[] pf = new string[9];
                int[] cn = new int[9];
                string[] pl = new string[9];
                for (int s = 0; s < 9; s++)
                {
                    // A slot with no prefab is skipped below, so its count and payload are
                    // dropped.
                    string p = (c.Slots == null || s >= c.Slots.Length) ? "" : (c.Slots[s].Prefab ?? "");
                    int n = (c.Slots != null && s < c.Slots.Length) ? MagiaSzafaRules.ClampCount(c.Slots[s].Count) : 0;
                    string ps = (c.Slots == null || s >= c.Slots.Length) ? "" : (c.Slots[s].Payload ?? "");
                    if (!string.IsNullOrEmpty(p))
                    {
                        pf[usedSlots] = p;
                        cn[usedSlots] = n;
                        pl[usedSlots] = ps;
                        sbPacked.Append(p).Append('#').Append(n).Append('#').Append(ps).Append('|');
                        usedSlots++;
                    }
                }
                string oldName = zdo.GetString(MagiaSzafaRules.NameKey(i), "");
                string oldAssigned = zdo.GetString(MagiaSzafaRules.AssignedKey(i), "");
                // The old type count defaults to 0 here, unlike -1 in ReadCells, so a legacy-only
                // cell compares as empty and is rewritten in the new format once it holds
                // anything.
                int oldTc = zdo.GetInt(MagiaSzafaRules.TypeCountKey(i), 0);
                var sbOld = new StringBuilder();
                for (int s = 0; s < oldTc && s < 9; s++)
                    sbOld.Append(zdo.GetString(MagiaSzafaRules.TypeKey(i, s), "")).Append('#')
                        .Append(zdo.GetInt(MagiaSzafaRules.CountKey(i, s), 0)).Append('#')
                        .Append(zdo.GetString(MagiaSzafaItemDataRules.PayloadKey(i, s), "")).Append('|');
                // While WriteDirtyOnly_NEW is off, every cell counts as changed and is fully
                // rewritten.
                bool changed = !MagiaSzafaWriteCellsRules.WriteDirtyOnly_NEW
                    || MagiaSzafaWriteCellsRules.CellDirty(oldName, name,
                        oldAssigned, assigned, oldTc, usedSlots, sbOld.ToString(), sbPacked.ToString());
                if (!changed)
                    continue; // identyczna komórka — zero zapisu/RPC (np. sort-deposit bez zmian)
                anyChanged = true;
                zdo.Set(MagiaSzafaRules.NameKey(i), name);
                zdo.Set(MagiaSzafaRules.AssignedKey(i), assigned);
                for (int s = 0; s < usedSlots; s++)
                {
                    zdo.Set(MagiaSzafaRules.TypeKey(i, s), pf[s] ?? "");
                    zdo.Set(MagiaSzafaRules.CountKey(i, s), cn[s]);
                    zdo.Set(MagiaSzafaItemDataRules.PayloadKey(i, s), pl[s] ?? "");
                }
                zdo.Set(MagiaSzafaRules.TypeCountKey(i), usedSlots);
                // Higher slots are cleared only when they still hold something, which avoids ZDO
                // sets for keys that are already empty.
                for (int s = usedSlots; s < 9; s++)
                {
                    if (zdo.GetString(MagiaSzafaRules.TypeKey(i, s), "") != ""
                        || zdo.GetInt(MagiaSzafaRules.CountKey(i, s), 0) != 0
                        || zdo.GetString(MagiaSzafaItemDataRules.PayloadKey(i, s), "") != "")
                    {
                        zdo.Set(MagiaSzafaRules.TypeKey(i, s), "");
                        zdo.Set(MagiaSzafaRules.CountKey(i, s), 0);
                        zdo.Set(MagiaSzafaItemDataRules.PayloadKey(i, s), "");
                    }
                }
                // Clearing the legacy keys finishes the migration, so the next ReadCells uses the
                // new format.
                if (zdo.GetString(MagiaSzafaRules.LegacyTypeKey(i), "") != "")
                    zdo.Set(MagiaSzafaRules.LegacyTypeKey(i), "");
                if (zdo.GetInt(MagiaSzafaRules.LegacyCountKey(i), 0) != 0)
                    zdo.Set(MagiaSzafaRules.LegacyCountKey(i), 0);
            }
            // Bumped at most once per call, whatever the number of changed cells;
            // MagiaSzafaWriteCellsRules.ShouldBumpSeq_NEW decides.
            if (MagiaSzafaWriteCellsRules.ShouldBumpSeq_NEW(anyChanged))
                zdo.Set("mr_sz_seq", MagiaSzafaRules.NextSeq(zdo.GetInt("mr_sz_seq", 0)));
            // Zapis komórek unieważnia tabliczki.
            var plaques = GetComponent<MagiaSzafaPlaques>();
            // The plaques are invalidated even when nothing changed.
            if (plaques != null) plaques.Invalidate();
        }

        /// <summary>Pobiera z Szafy do <paramref name="amount"/> sztuk <paramref name="prefab"/> na potrzeby
        /// wytwarzania; zwraca liczbę pobranych sztuk.</summary>
        public int TakeCraftable(string prefab, int amount)
            => TakeCraftable(prefab, amount, null);

        /// <summary>
        /// Runs the craft gate first, using the ownership state from before any claim. A non-owner
        /// must pass CanTakeDirectForCraft and actually gain ownership. The take then runs on a
        /// fresh read of the cells, which are written back only when something was taken. Each take
        /// is also recorded in the op journal.
        /// </summary>
        internal int TakeCraftable(string prefab, int amount, List<MagiaSzafaRules.CraftBite> bites)
        {
            if (amount <= 0 || string.IsNullOrEmpty(prefab)) return 0;
            if (_nview == null) _nview = GetComponent<ZNetView>();
            if (_nview == null || !_nview.IsValid()) return 0;
            bool ownerBefore = _nview.IsOwner();
            // A refusal is logged with throttling and reported as 0, so the crafting caller moves
            // on to other sources.
            string gate; if (!CraftGate812(out gate)) { LogCraftSkip812(gate); return 0; }
            if (!ownerBefore)
            {
                if (!CanTakeDirectForCraft()) return 0;
                try { _nview.ClaimOwnership(); }
                catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaPiece.TakeCraft#claim", ex); return 0; }
                // ClaimOwnership may not take effect at once, so ownership is checked again before
                // changing anything.
                if (!_nview.IsOwner()) return 0;
            }
            var zdo = GetZdo(); if (zdo == null) return 0;
            var cells = ReadCells(zdo);
            int took = MagiaSzafaRules.TakeCraftable(cells, true, prefab, amount, bites);
            if (took > 0)
            {
                WriteCells(zdo, cells);
                try
                {
                    // The journal id combines UTC ticks with the prefab hash, both masked to be
                    // non-negative; a result of 0 is replaced by 1 so the id is never 0.
                    long id = (System.DateTime.UtcNow.Ticks & 0x7FFFFFFFFFFFFFFFL)
                              ^ (prefab.GetHashCode() & int.MaxValue);
                    if (id == 0L) id = 1L;
                    string old = zdo.GetString("mr_sz_ops", "") ?? "";
                    zdo.Set("mr_sz_ops", MagiaSzafaOpJournalRules.Remember(old, id, took));
                }
                catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaPiece.TakeCraft#journal", ex); }
            }
            return took;
        }

        /// <summary>
        /// Passes this client's ownership and the ZDO owner id (-1 without a ZDO) to MayTakeDirect;
        /// any exception means no.
        /// </summary>
        internal bool CanTakeDirectForCraft()
        {
            try
            {
                if (_nview == null) _nview = GetComponent<ZNetView>();
                if (_nview == null || !_nview.IsValid()) return false;
                var zdo = _nview.GetZDO();
                return MagiaSzafaCraftRules818F.MayTakeDirect(_nview.IsOwner(), zdo != null ? zdo.GetOwner() : -1L);
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaPiece.CanTakeDirect", ex); return false; }
        }

        /// <summary>
        /// Same gate as TakeCraftable, for callers that only need to check; a refusal is logged
        /// with throttling.
        /// </summary>
        internal bool MayUseForCraftNow()
        {
            string why;
            if (CraftGate812(out why)) return true;
            LogCraftSkip812(why); return false;
        }

        /// <summary>Zwraca do Szafy pobrane wcześniej kawałki. Ten sam claim co TakeCraftable.</summary>
        internal int RefundCraftBites(List<MagiaSzafaRules.CraftBite> bites)
        {
            // Uses the same ownership path as TakeCraftable but skips the craft gate. An exception
            // from the claim is only logged; the IsOwner check after it decides. The cells are
            // written only when at least one item was put back.
            if (bites == null || bites.Count == 0) return 0;
            if (_nview == null) _nview = GetComponent<ZNetView>();
            if (_nview == null || !_nview.IsValid()) return 0;
            if (!_nview.IsOwner())
            {
                if (!CanTakeDirectForCraft()) return 0;
                try { _nview.ClaimOwnership(); }
                catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaPiece.RefundCraft#claim", ex); }
                if (!_nview.IsOwner()) return 0;
            }
            var zdo = GetZdo(); if (zdo == null) return 0;
            var cells = ReadCells(zdo);
            int back = MagiaSzafaRules.PutCraftableBites(cells, bites);
            if (back > 0) WriteCells(zdo, cells);
            return back;
        }

        public bool IsLocalZdoOwner()
        {
            try
            {
                if (_nview == null) _nview = GetComponent<ZNetView>();
                // Any exception reports false, so callers treat the piece as owned by someone
                // else.
                return _nview != null && _nview.IsValid() && _nview.IsOwner();
            }
            catch (System.Exception ex)
            { MagiaLog.Site("MagiaSzafaPiece.IsLocalZdoOwner", ex); return false; }
        }
        /// <summary>
        /// Needs no ownership; with no valid ZDO the count runs on an empty wall.
        /// </summary>
        public int CountCraftable(string prefab)
            => MagiaSzafaRules.CountCraftable(ReadCells(GetZdo()), true, prefab);

        /// <summary>
        /// Re-fetches the ZNetView when the cached reference is null, and returns null for an
        /// invalid view.
        /// </summary>
        private ZDO GetZdo()
        {
            if (_nview == null) _nview = GetComponent<ZNetView>();
            if (_nview == null || !_nview.IsValid()) return null;
            return _nview.GetZDO();
        }

        /// <summary>
        /// Every local change starts here: it claims ownership when not the owner and reports
        /// whether this client now owns the ZDO.
        /// </summary>
        internal bool ClaimOwner()
        {
            if (_nview == null) _nview = GetComponent<ZNetView>();
            if (_nview == null || !_nview.IsValid()) return false;
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            return _nview.IsOwner();
        }

        private static GameObject PrefabSafe(string name)
        {
            // Any exception from the Jotunn prefab lookup is logged and gives null; every caller
            // checks for null.
            try { return PrefabManager.Instance.GetPrefab(name); }
            catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaPiece.catch", ex); return null; }
        }

        // 0.42.11 MP: deposit/take RPC — wszystkie mutacje na właścicielu SZAFY.
        public bool ClaimOwnerPublic() { return ClaimOwner(); }

        internal ZNetView GetNviewPublic()
        {
            if (_nview == null) _nview = GetComponent<ZNetView>();
            if (_nview == null || !_nview.IsValid()) return null;
            return _nview;
        }

        /// <summary>
        /// Journal of handled request ids, stored as one string on the ZDO; a missing key or an
        /// exception reads as empty.
        /// </summary>
        private string ReadOpJournal(ZDO zdo)
        {
            if (zdo == null) return "";
            try { return zdo.GetString("mr_sz_ops", "") ?? ""; } catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.Net#L23", ex); return ""; }
        }

        private void WriteOpJournal(ZDO zdo, string journal)
        {
            if (zdo == null) return;
            try { zdo.Set("mr_sz_ops", journal ?? ""); }
            catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaPiece.WriteOpJournal", ex); }
        }

        /// <summary>
        /// The flight blob lists takes that have been reserved but not yet confirmed; it is read as
        /// empty when missing or when the read throws.
        /// </summary>
        private string ReadFlightBlob(ZDO zdo)
        {
            if (zdo == null) return "";
            try { return zdo.GetString("mr_sz_flight", "") ?? ""; } catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.Net#L37", ex); return ""; }
        }

        private void WriteFlightBlob(ZDO zdo, string blob)
        {
            if (zdo == null) return;
            try { zdo.Set("mr_sz_flight", blob ?? ""); }
            catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaPiece.WriteFlight", ex); }
        }

        /// <summary>
        /// Flight timestamps use network seconds when ZNet exists and unscaled local time
        /// otherwise; SentAt values and now in the settle check come from this same clock.
        /// </summary>
        private float FlightNow()
        {
            try { if (ZNet.instance != null) return (float)ZNet.instance.GetTimeSeconds(); }
            catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaPiece.FlightNow", ex); }
            return Time.unscaledTime;
        }

        /// <summary>Dystans od peera, który przysłał RPC, do szafy. NaN gdy peer nieznany.</summary>
        private float PeerDistance(long sender)
        {
            try
            {
                if (ZNet.instance == null) return float.NaN;
                var peer = ZNet.instance.GetPeer(sender);
                // An unknown peer gives NaN rather than 0, so it is not treated as standing at the
                // wardrobe.
                if (peer == null) return float.NaN;
                return Vector3.Distance(peer.m_refPos, transform.position);
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaPiece.PeerDistance", ex); return float.NaN; }
        }
        /// <summary>
        /// A collector range below 1 m is replaced by 25 m before MaxCollectorReach turns it into
        /// the allowed RPC distance.
        /// </summary>
        private float RpcMaxReach()
        {
            float r = MagiaSzafaCollector.Range;
            if (r < 1f) r = 25f;
            return MagiaSzafaRpcAuthRules.MaxCollectorReach(r);
        }
        // RPC rejestrowane idempotentnie w Start(), gdy ZNetView jest już gotowy.
        private void RegisterRpcs()
        {
            if (_rpcReg) return;
            var nv = GetNviewPublic();
            if (nv == null) return;
            try
            {
                // Request RPCs carry a ZPackage; ack RPCs carry the request or wire id plus an int
                // result.
                nv.Register<ZPackage>("MR_SzafaDepReq", RPC_DepositReq);
                nv.Register<ZPackage>("MR_SzafaDepCell", RPC_DepositCellReq);
                nv.Register<long, int>("MR_SzafaDepAck", RPC_DepositAck);
                nv.Register<ZPackage>("MR_SzafaTakeReq", RPC_TakeReq);
                nv.Register<ZPackage>("MR_SzafaCraftTake", RPC_CraftTakeReq);
                nv.Register<long, int>("MR_SzafaCraftTakeAck", RPC_CraftTakeAck);
                nv.Register<long, int>("MR_SzafaCraftTakeConfirm", RPC_CraftTakeConfirm);
                nv.Register<long, int>("MR_SzafaCraftTakeConfirmAck", RPC_CraftTakeConfirmAck);
                nv.Register<long, int>("MR_SzafaTakeAck", RPC_TakeAck);
                nv.Register<long>("MR_SzafaOpQuery", RPC_OpQuery);
                nv.Register<long, int>("MR_SzafaOpQueryAck", RPC_OpQueryAck);
                nv.Register<long, int>("MR_SzafaTakeConfirm", RPC_TakeConfirm);
                nv.Register<long, int>("MR_SzafaTakeConfirmAck", RPC_TakeConfirmAck);
                nv.Register<ZPackage>("MR_SzafaMvRsv", RPC_MoveReserveReq);
                nv.Register<ZPackage>("MR_SzafaMvRm", RPC_MoveRemoveReq);
                nv.Register<ZPackage>("MR_SzafaMvCm", RPC_MoveCommitReq);
                nv.Register<ZPackage>("MR_SzafaMvRb", RPC_MoveRollbackReq);
                nv.Register<ZPackage>("MR_SzafaSwAp", RPC_SwapApplyReq);
                nv.Register<ZPackage>("MR_SzafaMvRs", RPC_MoveRestoreReq);
                // All six move and swap ack names go to the same handler, which tells them apart
                // only by wire id.
                nv.Register<long, int>("MR_SzafaMvRsA", RPC_MoveAck);
                nv.Register<long, int>("MR_SzafaMvRsvA", RPC_MoveAck);
                nv.Register<long, int>("MR_SzafaMvRmA", RPC_MoveAck);
                nv.Register<long, int>("MR_SzafaMvCmA", RPC_MoveAck);
                nv.Register<long, int>("MR_SzafaMvRbA", RPC_MoveAck);
                nv.Register<long, int>("MR_SzafaSwApA", RPC_MoveAck);
                _rpcReg = true;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.RegisterRpcs", ex); }
        }

        private void Start()
        {
            // Registration waits until Start because the ZNetView's ZDO may not be valid yet
            // during Awake.
            try { RegisterRpcs(); } catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.Start", ex); }
        }

        private void Update()
        {
            try
            {
                // These static ticks run in every live wardrobe's Update, so with several
                // wardrobes loaded they run several times a frame; they only run while a local
                // player exists.
                if (Player.m_localPlayer != null) MagiaSzafaNet.TickTimeouts();
                if (Player.m_localPlayer != null) MagiaSzafaCraftTakeNet.Tick();
                // Runs on every client each frame but returns at once unless this client owns the
                // ZDO and a restore is parked.
                TryFlushPendingRestore(); // 0.42.156: drain parked Szuflada-restore once owner
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.Update", ex); }
        }

        /// <summary>0.42.156: właściciel ZDO dokańcza zaparkowane przywrócenie do komórki.</summary>
        private void TryFlushPendingRestore()
        {
            // Finishes a restore parked under mr_sz_pend_rst. Text that cannot be parsed is
            // cleared; otherwise the restore is applied and the key set to whatever
            // PendingRestoreAfterApply says remains. OwnerApplyMoveRestore writes the key itself,
            // so the Set at the end decides the final value.
            var nv = GetNviewPublic();
            if (nv == null || !nv.IsOwner()) return;
            var zdo = GetZdo();
            if (zdo == null) return;
            string pend = zdo.GetString("mr_sz_pend_rst", "") ?? "";
            if (string.IsNullOrEmpty(pend)) return;
            long rid; int ecell, eamt; string eprefab;
            if (!MagiaSzafaRules.TryParsePendingRestore(pend, out rid, out ecell, out eprefab, out eamt)) { zdo.Set("mr_sz_pend_rst", ""); return; }
            int acc = OwnerApplyMoveRestore(rid, ecell, eprefab, eamt);
            string np = MagiaSzafaRules.PendingRestoreAfterApply(pend, acc);
            zdo.Set("mr_sz_pend_rst", np ?? "");
        }


        /// <summary>
        /// Overload without a payload; it passes null, so a payload is built from quality and
        /// variant when needed.
        /// </summary>
        internal int OwnerApplyDeposit(long requestId, string prefab, int quality, int variant, int count)
            => OwnerApplyDeposit(requestId, prefab, quality, variant, count, null);
        /// <summary>
        /// Needs ownership. ApplyDepositRequest works against the op journal: when it reports
        /// applied, the cells and journal stay as they are and only the returned count is
        /// acknowledged. Otherwise the cells (when anything was placed) and the updated journal are
        /// written.
        /// </summary>
        internal int OwnerApplyDeposit(long requestId, string prefab, int quality, int variant, int count, string payload)
        {
            if (!ClaimOwner()) return 0;
            var zdo = GetZdo(); if (zdo == null) return 0;
            var cells = ReadCells(zdo);
            // 0.42.155: bez payloadu, ale z jakością/wariantem — zbuduj payload tutaj.
            if (string.IsNullOrEmpty(payload))
            {
                // Only items with quality above 1 or a non-zero variant get a built payload, with
                // durability 100 and empty crafter fields; plain items stay without one.
                if (quality > 1 || variant != 0)
                    payload = MagiaSzafaItemDataRules.Encode(quality, 100f,
                        variant, 0, 0L, "", null);
            }
            bool applied;
            string journalNow = ReadOpJournal(zdo);
            int placed = MagiaSzafaRules.ApplyDepositRequest(cells, prefab, count,
                payload, requestId, ref journalNow, out applied);
            if (!applied)
            {
                if (placed > 0) WriteCells(zdo, cells);
                WriteOpJournal(zdo, journalNow);
            }
            // Remembered only for non-zero ids, so OwnerQueryOp can answer a repeated query even
            // without a journal entry.
            if (_depAck != null && requestId != 0L) _depAck.Remember(requestId, placed);
            return placed;
        }

        internal int OwnerApplyDepositCell(long requestId, int cellIndex, string prefab, int quality, int variant, int count)
            => OwnerApplyDepositCell(requestId, cellIndex, prefab, quality, variant, count, null);
        /// <summary>
        /// Same flow as OwnerApplyDeposit, but the deposit goes into the given cell through
        /// ApplyDepositToCellRequest.
        /// </summary>
        internal int OwnerApplyDepositCell(long requestId, int cellIndex, string prefab, int quality, int variant, int count, string payload)
        {
            if (!ClaimOwner()) return 0;
            var zdo = GetZdo(); if (zdo == null) return 0;
            var cells = ReadCells(zdo);
            // 0.42.155: bez payloadu, ale z jakością/wariantem — zbuduj payload tutaj.
            if (string.IsNullOrEmpty(payload))
            {
                if (quality > 1 || variant != 0)
                    payload = MagiaSzafaItemDataRules.Encode(quality, 100f,
                        variant, 0, 0L, "", null);
            }
            bool applied;
            string journalNow = ReadOpJournal(zdo);
            int placed = MagiaSzafaRules.ApplyDepositToCellRequest(cells, cellIndex, prefab, count,
                payload, requestId, ref journalNow, out applied);
            if (!applied)
            {
                if (placed > 0) WriteCells(zdo, cells);
                WriteOpJournal(zdo, journalNow);
            }
            if (_depAck != null && requestId != 0L) _depAck.Remember(requestId, placed);
            return placed;
        }

        internal int OwnerApplyTake(long requestId, int cellIndex, string prefab, int want)
            => OwnerApplyTake(requestId, cellIndex, prefab, want, null);
        /// <summary>
        /// A new take writes the cells, then records a flight entry (request id, cell, prefab,
        /// count, payload, time). That entry stays until TakeConfirm settles it or
        /// OwnerSettleFlights returns it after 30 s. The journal is written on every new request,
        /// even when nothing was taken.
        /// </summary>
        internal int OwnerApplyTake(long requestId, int cellIndex, string prefab, int want, string payload)
        {
            if (!ClaimOwner()) return 0;
            var zdo = GetZdo(); if (zdo == null) return 0;
            var cells = ReadCells(zdo);
            bool applied;
            string journalNow = ReadOpJournal(zdo);
            int took = MagiaSzafaRules.ApplyTakeRequest(cells, cellIndex, prefab, want, payload,
                requestId, ref journalNow, out applied);
            if (!applied)
            {
                if (took > 0)
                {
                    WriteCells(zdo, cells);
                    // 0.42.1.36 C1: pobranie w locie aż do TakeConfirm.
                    string fl = ReadFlightBlob(zdo);
                    bool dupFl;
                    fl = MagiaSzafaFlightRules.Reserve(fl, requestId, cellIndex,
                        prefab, took, payload, FlightNow(), out dupFl);
                    WriteFlightBlob(zdo, fl);
                }
                WriteOpJournal(zdo, journalNow);
            }
            else if (took > 0)
            {
                MagiaSzafaFlightRules.Flight inflight;
                MagiaSzafaFlightRules.TryFind(ReadFlightBlob(zdo), requestId, out inflight);
            }
            if (_takeAck != null && requestId != 0L) _takeAck.Remember(requestId, took);
            return took;
        }

        /// <summary>Rozliczenie zarezerwowanego pobrania po dostarczeniu <paramref name="delivered"/> sztuk;
        /// niedostarczona reszta wraca do komórki źródłowej. Powtórka tego samego
        /// <paramref name="requestId"/> jest idempotentna.</summary>
        internal int OwnerConfirmTake(long requestId, int delivered)
        {
            // Returns -1 when this client cannot act as owner. Confirm removes the flight entry
            // and reports the undelivered remainder; if it reports 5, those 5 go back into the
            // flight's source cell and a shortfall is logged at most every 5 s. A repeated confirm
            // returns the delivered count without changes.
            if (!ClaimOwner()) return -1;
            var zdo = GetZdo(); if (zdo == null) return -1;
            int residual; MagiaSzafaFlightRules.Flight flight; bool dup;
            string blob = MagiaSzafaFlightRules.Confirm(ReadFlightBlob(zdo), requestId,
                delivered, out residual, out flight, out dup);
            if (dup) return delivered; // replay: idempotent ACK, flight bez zmian
            if (residual > 0)
            {
                // Niedostarczona reszta wraca do komórki źródłowej.
                var cells = ReadCells(zdo);
                int placed = MagiaSzafaFlightRules.RestoreIntoCell(cells, flight.Cell,
                    flight.Prefab, residual, flight.Payload);
                if (placed > 0) WriteCells(zdo, cells);
                if (placed < residual)
                    MagiaLog.Throttled("szafa.flight.restore", "Szafa768: restore short req=" + requestId + " want=" + residual + " got=" + placed, 5f, LogLevel.Warning);
            }
            // The blob without the confirmed flight is written after the restore, so the entry
            // disappears only once its remainder is back in the cell.
            WriteFlightBlob(zdo, blob);
            return delivered;
        }

        /// <summary>Rozlicza przeterminowane pobrania (starsze niż 30 s): reszta wraca do
        /// komórki źródłowej.</summary>
        internal void OwnerSettleFlights()
        {
            // Only flights older than 30 s by SettleDue are returned to their source cells; fresh
            // ones are kept in keepList. Nothing is written unless at least one flight was due;
            // then the cells and the shortened blob are written.
            if (!ClaimOwner()) return;
            var zdo = GetZdo(); if (zdo == null) return;
            string blob0 = ReadFlightBlob(zdo);
            if (string.IsNullOrEmpty(blob0)) return;
            var flights = MagiaSzafaFlightRules.ParseAll(blob0);
            if (flights.Count == 0) return;
            float now = FlightNow();
            bool dirty = false;
            var cells = ReadCells(zdo);
            var keepList = new List<MagiaSzafaFlightRules.Flight>();
            for (int i = 0; i < flights.Count; i++)
            {
                var f = flights[i];
                if (!MagiaSzafaFlightRules.SettleDue(f.SentAt, now, 30f))
                { keepList.Add(f); continue; } // jeszcze świeży — zostaje
                // przeterminowany — wraca do komórki źródłowej
                int placed = MagiaSzafaFlightRules.RestoreIntoCell(cells, f.Cell, f.Prefab, f.Count, f.Payload);
                // Marked dirty even when nothing could be put back, so the due flight is still
                // removed from the blob.
                dirty = true;
                MagiaLog.Throttled("szafa.flight.settle", "Szafa768: settle restore req=" + f.ReqId + " n=" + placed + "/" + f.Count, 5f, LogLevel.Info);
            }
            if (!dirty) return;
            WriteCells(zdo, cells);
            // Write only still-pending flights.
            WriteFlightBlob(zdo, MagiaSzafaFlightRules.EncodeAll(keepList));
        }

        /// <summary>Zwraca wynik wcześniej obsłużonego żądania (journal ops lub pamięć ACK), -1 gdy nieznane.</summary>
        internal int OwnerQueryOp(long requestId)
        {
            // Looks first in the ZDO journal, then in the deposit and take ack caches; -1 means
            // the id is unknown. It claims no ownership, so a non-owner answers from whatever it
            // can see.
            var zdo = GetZdo(); if (zdo == null) return -1;
            int acc;
            if (MagiaSzafaOpJournalRules.TryGet(ReadOpJournal(zdo), requestId, out acc))
                return acc;
            if (_depAck != null && _depAck.TryGet(requestId, out acc)) return acc;
            if (_takeAck != null && _takeAck.TryGet(requestId, out acc)) return acc;
            return -1;
        }


        /// <summary>
        /// The cells are written only for a new reservation that accepted items; a duplicate
        /// logical id returns the earlier result without rewriting.
        /// </summary>
        internal int OwnerApplyMoveReserve(long logicalId, int cell, string prefab, int amount)
        {
            if (!ClaimOwner()) return 0;
            var zdo = GetZdo(); if (zdo == null) return 0;
            var cells = ReadCells(zdo);
            bool dup;
            int acc = MagiaSzafaRules.ApplyMoveReserve(cells, cell, prefab, amount, logicalId, _moveAck, out dup);
            if (acc > 0 && !dup) WriteCells(zdo, cells);
            return acc;
        }

        /// <summary>
        /// Same duplicate rule as the reserve step: only a new removal that took items is written.
        /// </summary>
        internal int OwnerApplyMoveRemove(long logicalId, int cell, string prefab, int amount)
        {
            if (!ClaimOwner()) return 0;
            var zdo = GetZdo(); if (zdo == null) return 0;
            var cells = ReadCells(zdo);
            bool dup;
            int acc = MagiaSzafaRules.ApplyMoveRemove(cells, cell, prefab, amount, logicalId, _moveAck, out dup);
            if (acc > 0 && !dup) WriteCells(zdo, cells);
            return acc;
        }

        /// <summary>
        /// Only updates the in-memory move record; no ZDO keys change.
        /// </summary>
        internal bool OwnerApplyMoveCommit(long logicalId)
        {
            if (!ClaimOwner()) return false;
            bool dup;
            return MagiaSzafaRules.ApplyMoveCommit(logicalId, _moveAck, out dup);
        }

        /// <summary>
        /// A swap found in the move record is undone with ApplySwapRollback and reported as 1 or 0.
        /// Any other operation undoes the target side and reports the amount returned.
        /// </summary>
        internal int OwnerApplyMoveRollback(long logicalId)
        {
            if (!ClaimOwner()) return 0;
            var zdo = GetZdo(); if (zdo == null) return 0;
            var cells = ReadCells(zdo);
            bool dup;
            MagiaSzafaRules.MoveOp op;
            if (_moveAck.TryGet(logicalId, out op) && op.IsSwap)
            {
                if (MagiaSzafaRules.ApplySwapRollback(cells, logicalId, _moveAck, out dup))
                { if (!dup) WriteCells(zdo, cells); return 1; }
                return 0;
            }
            int acc = MagiaSzafaRules.ApplyMoveRollbackTarget(cells, logicalId, _moveAck, out dup);
            if (acc > 0 && !dup) WriteCells(zdo, cells);
            return acc;
        }

        /// <summary>Przywrócenie do komórki źródłowej w ramach przeniesienia.</summary>
        internal int OwnerApplyMoveRestore(long logicalId, int cell, string prefab, int amount)
        {
            // Parks the restore on the ZDO before applying it, so that if the apply does not
            // finish, Update on the owner completes it. After applying, the key holds what is
            // left, or is cleared for a duplicate, which reports the full amount as already done.
            if (!ClaimOwner()) return 0;
            var zdo = GetZdo(); if (zdo == null) return 0;
            // 0.42.156: zaparkuj intencję przed zastosowaniem; Update() dokończy, gdy trzeba.
            string pend = MagiaSzafaRules.EncodePendingRestore(logicalId, cell, prefab, amount);
            zdo.Set("mr_sz_pend_rst", pend);
            var cells = ReadCells(zdo);
            bool dup;
            int acc = MagiaSzafaRules.ApplyMoveRestoreSource(cells, cell, prefab, amount, logicalId, _moveAck, out dup);
            if (acc > 0 && !dup) WriteCells(zdo, cells);
            string np = MagiaSzafaRules.PendingRestoreAfterApply(pend, acc);
            if (dup) np = ""; // dup == previously applied -> entry resolved
            zdo.Set("mr_sz_pend_rst", np ?? "");
            return dup ? amount : acc;
        }

        /// <summary>Przycina istniejącą rezerwację przeniesienia do keepAmount.</summary>
        internal int OwnerApplyMoveTrim(long logicalId, int keepAmount)
        {
            // Returns -1 without ownership or ZDO, which the rollback RPC passes on unchanged in
            // its ack.
            if (!ClaimOwner()) return -1;
            var zdo = GetZdo(); if (zdo == null) return -1;
            var cells = ReadCells(zdo);
            bool dup;
            int outAmt = MagiaSzafaRules.ApplyMoveTrimReservation(cells, logicalId, keepAmount, _moveAck, out dup);
            if (outAmt > 0 && !dup) WriteCells(zdo, cells);
            return outAmt;
        }

        /// <summary>Zamiana: ustawia komórkę z bloba; duplikat tego samego logicalId jest idempotentny.</summary>
        internal bool OwnerApplySwapSet(long logicalId, int cell, string blob)
        {
            // Fails when ApplySwapSet rejects the blob; a duplicate logical id succeeds without
            // rewriting the cells.
            if (!ClaimOwner()) return false;
            var zdo = GetZdo(); if (zdo == null) return false;
            var cells = ReadCells(zdo);
            bool dup;
            string expected;
            if (!MagiaSzafaRules.ApplySwapSet(cells, cell, blob, logicalId, _moveAck, out dup, out expected))
                return false;
            if (!dup) WriteCells(zdo, cells);
            return true;
        }

        internal bool OwnerApplySwapRollback(long logicalId)
        {
            // Like OwnerApplySwapSet: true on success, and cells are written only for a first-time
            // rollback.
            if (!ClaimOwner()) return false;
            var zdo = GetZdo(); if (zdo == null) return false;
            var cells = ReadCells(zdo);
            bool dup;
            if (!MagiaSzafaRules.ApplySwapRollback(cells, logicalId, _moveAck, out dup)) return false;
            if (!dup) WriteCells(zdo, cells);
            return true;
        }

        private void RPC_DepositCellReq(long sender, ZPackage pkg)
        {
            try
            {
                // Fields must be read in the same order the sender writes them: id, cell, prefab,
                // quality, variant, count, then an optional payload detected from leftover bytes.
                if (pkg == null) return;
                long reqId = pkg.ReadLong();
                int cellIndex = pkg.ReadInt();
                string prefab = pkg.ReadString();
                int q = pkg.ReadInt();
                int v = pkg.ReadInt();
                int count = pkg.ReadInt();
                string payload = pkg.GetPos() < pkg.Size() ? pkg.ReadString() : null;
                float dist = PeerDistance(sender);
                int placed = 0;
                // Rejected requests still get an ack with 0, so the sender stops waiting; the
                // count is clamped only after the check passes.
                if (MagiaSzafaRpcAuthRules.AllowMutatingReq_NEW(dist, RpcMaxReach(), prefab, count))
                {
                    count = MagiaSzafaRpcAuthRules.ClampCount(count);
                    placed = OwnerApplyDepositCell(reqId, cellIndex, prefab, q, v, count, payload);
                }
                var nv2 = GetNviewPublic();
                if (nv2 != null && nv2.IsValid())
                    nv2.InvokeRPC(sender, "MR_SzafaDepAck", reqId, placed);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.RPC_DepositCellReq", ex); }
        }

        /// <summary>
        /// Same as RPC_DepositCellReq without a cell index; both handlers answer on MR_SzafaDepAck.
        /// </summary>
        private void RPC_DepositReq(long sender, ZPackage pkg)
        {
            try
            {
                if (pkg == null) return;
                long reqId = pkg.ReadLong();
                string prefab = pkg.ReadString();
                int q = pkg.ReadInt();
                int v = pkg.ReadInt();
                int count = pkg.ReadInt();
                string payload = pkg.GetPos() < pkg.Size() ? pkg.ReadString() : null;
                float dist = PeerDistance(sender);
                int placed = 0;
                if (MagiaSzafaRpcAuthRules.AllowMutatingReq_NEW(dist, RpcMaxReach(), prefab, count))
                {
                    count = MagiaSzafaRpcAuthRules.ClampCount(count);
                    placed = OwnerApplyDeposit(reqId, prefab, q, v, count, payload);
                }
                var nv2 = GetNviewPublic();
                if (nv2 != null && nv2.IsValid())
                    nv2.InvokeRPC(sender, "MR_SzafaDepAck", reqId, placed);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.RPC_DepositReq", ex); }
        }

        /// <summary>
        /// Runs on the requesting client and hands the result to MagiaSzafaNet, which matches it to
        /// the pending request by id.
        /// </summary>
        private void RPC_DepositAck(long sender, long requestId, int accepted)
        {
            try { MagiaSzafaNet.OnDepositAck(requestId, accepted); }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.RPC_DepositAck", ex); }
        }

        /// <summary>
        /// Field order: id, cell, prefab, wanted count, then the optional payload. The count is
        /// clamped after the distance check, and the ack carries what was actually taken.
        /// </summary>
        private void RPC_TakeReq(long sender, ZPackage pkg)
        {
            try
            {
                if (pkg == null) return;
                long reqId = pkg.ReadLong();
                int cellIndex = pkg.ReadInt();
                string prefab = pkg.ReadString();
                int want = pkg.ReadInt();
                // 139: skórka – backward compat: optional trailing payload field.
                string payload = pkg.GetPos() < pkg.Size() ? pkg.ReadString() : null;
                float dist = PeerDistance(sender);
                int took = 0;
                if (MagiaSzafaRpcAuthRules.AllowMutatingReq_NEW(dist, RpcMaxReach(), prefab, want))
                {
                    want = MagiaSzafaRpcAuthRules.ClampCount(want);
                    took = OwnerApplyTake(reqId, cellIndex, prefab, want, payload);
                }
                var nv2 = GetNviewPublic();
                if (nv2 != null && nv2.IsValid())
                    nv2.InvokeRPC(sender, "MR_SzafaTakeAck", reqId, took);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.RPC_TakeReq", ex); }
        }

        private void RPC_TakeAck(long sender, long requestId, int accepted)
        {
            try { MagiaSzafaNet.OnTakeAck(requestId, accepted); }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.RPC_TakeAck", ex); }
        }

        // Zapytanie o wynik wcześniej obsłużonego żądania (po requestId).
        private void RPC_OpQuery(long sender, long requestId)
        {
            // Read-only, so there is no distance check; -1 in the ack means the owner has no
            // record of the id.
            try
            {
                int acc = OwnerQueryOp(requestId);
                var nv2 = GetNviewPublic();
                if (nv2 != null && nv2.IsValid())
                    nv2.InvokeRPC(sender, "MR_SzafaOpQueryAck", requestId, acc);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.RPC_OpQuery", ex); }
        }

        private void RPC_OpQueryAck(long sender, long requestId, int accepted)
        {
            try { MagiaSzafaNet.OnOpQueryAck(requestId, accepted); }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.RPC_OpQueryAck", ex); }
        }

        // 0.42.1.36 C1: TakeConfirm — atomic settle of reserved take-state vs delivered.
        private void RPC_TakeConfirm(long sender, long requestId, int delivered)
        {
            // There is no distance check; the ack carries -1 when this client could not act as
            // owner, otherwise the delivered count.
            try
            {
                int acc = OwnerConfirmTake(requestId, delivered);
                var nv2 = GetNviewPublic();
                if (nv2 != null && nv2.IsValid())
                    nv2.InvokeRPC(sender, "MR_SzafaTakeConfirmAck", requestId, acc);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.RPC_TakeConfirm", ex); }
        }

        private void RPC_TakeConfirmAck(long sender, long requestId, int accepted)
        {
            try { MagiaSzafaNet.OnTakeConfirmAck(requestId, accepted); }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.RPC_TakeConfirmAck", ex); }
        }

        // CraftTake
        internal int OwnerApplyCraftTake(long requestId, string prefab, int want)
        {
            // Unlike the other owner operations, this one does not claim ownership and returns 0
            // for a non-owner. ApplyOnce runs the take only for a new request id and otherwise
            // returns the stored result. A new, non-empty take gets a flight entry at the first
            // bite's cell (0 if there are no bites), without a payload.
            if (_nview == null) _nview = GetComponent<ZNetView>();
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return 0;
            var zdo = GetZdo();
            if (zdo == null || string.IsNullOrEmpty(prefab) || want <= 0) return 0;
            string journal = ReadOpJournal(zdo);
            var bites = new List<MagiaSzafaRules.CraftBite>();
            bool dup;
            int reserved = MagiaSzafaOpJournalRules.ApplyOnce(journal, requestId, delegate
            {
                // TakeCraftable applies the craft gate and writes the cells itself; a negative
                // result is stored as 0.
                int t = TakeCraftable(prefab, want, bites);
                return t < 0 ? 0 : t;
            }, out dup, out journal);
            // new reserve -> flight
            if (!dup && reserved > 0)
            {
                var fl = ReadFlightBlob(zdo);
                bool dup2;
                int cell = bites.Count > 0 ? bites[0].Cell : 0;
                fl = MagiaSzafaFlightRules.Reserve(fl, requestId, cell,
                    prefab, reserved, null, FlightNow(), out dup2);
                WriteFlightBlob(zdo, fl);
            }
            WriteOpJournal(zdo, journal);
            return reserved;
        }

        internal int OwnerConfirmCraftTake(long requestId, int delivered)
        {
            // Mirrors OwnerConfirmTake but needs ownership without claiming it, writes the blob
            // before restoring, uses cell 0 when the flight has no cell, and throttles its warning
            // to every 8 s.
            if (_nview == null) _nview = GetComponent<ZNetView>();
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return -1;
            var zdo = GetZdo();
            if (zdo == null) return -1;
            int residual; MagiaSzafaFlightRules.Flight flight; bool dup;
            string blob = MagiaSzafaFlightRules.Confirm(ReadFlightBlob(zdo), requestId,
                delivered, out residual, out flight, out dup);
            if (dup) return delivered;
            WriteFlightBlob(zdo, blob);
            if (residual > 0)
            {
                var cells = ReadCells(zdo);
                int cell = flight.Cell >= 0 ? flight.Cell : 0;
                int placed = MagiaSzafaFlightRules.RestoreIntoCell(cells, cell,
                    flight.Prefab, residual, flight.Payload);
                if (placed > 0) WriteCells(zdo, cells);
                if (placed < residual)
                    MagiaLog.Throttled("szafa.crafttake.restore",
                        "CraftTake807: restore short req=" + requestId + " want=" + residual + " got=" + placed,
                        8f, LogLevel.Warning);
            }
            return delivered;
        }

        private void RPC_CraftTakeReq(long sender, ZPackage pkg)
        {
            try
            {
                // Field order is id, prefab, wanted count, with no payload field; the ack reports
                // how many were reserved.
                if (pkg == null) return;
                long reqId = pkg.ReadLong();
                string prefab = pkg.ReadString();
                int want = pkg.ReadInt();
                float dist = PeerDistance(sender);
                int reserved = 0;
                if (MagiaSzafaRpcAuthRules.AllowMutatingReq_NEW(dist, RpcMaxReach(), prefab, want))
                {
                    want = MagiaSzafaRpcAuthRules.ClampCount(want);
                    reserved = OwnerApplyCraftTake(reqId, prefab, want);
                }
                var nv2 = GetNviewPublic();
                if (nv2 != null && nv2.IsValid())
                    nv2.InvokeRPC(sender, "MR_SzafaCraftTakeAck", reqId, reserved);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.RPC_CraftTakeReq", ex); }
        }

        private void RPC_CraftTakeAck(long sender, long requestId, int accepted)
        {
            // Passes on the sender as well, unlike the other ack handlers.
            try { MagiaSzafaCraftTakeNet.OnAck(sender, requestId, accepted); }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.RPC_CraftTakeAck", ex); }
        }

        private void RPC_CraftTakeConfirm(long sender, long requestId, int delivered)
        {
            try
            {
                int acc = OwnerConfirmCraftTake(requestId, delivered);
                var nv2 = GetNviewPublic();
                if (nv2 != null && nv2.IsValid())
                    nv2.InvokeRPC(sender, "MR_SzafaCraftTakeConfirmAck", requestId, acc);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.RPC_CraftTakeConfirm", ex); }
        }

        private void RPC_CraftTakeConfirmAck(long sender, long requestId, int accepted)
        {
            try { MagiaSzafaCraftTakeNet.OnConfirmAck(requestId, accepted); }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.RPC_CraftTakeConfirmAck", ex); }
        }

        // 0.42.577.6
        private void RPC_MoveAck(long sender, long wireId, int accepted)
        {
            // Shared by all move and swap acks; the wire id alone identifies which message is
            // being answered.
            try { MagiaSzafaNet.OnMoveAck(wireId, accepted); }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.RPC_MoveAck", ex); }
        }

        private void RPC_MoveReserveReq(long sender, ZPackage pkg)
        {
            try
            {
                // The logical id names the whole move for duplicate detection, while the wire id
                // names this message for its ack.
                long logicalId = pkg.ReadLong();
                long wireId = pkg.ReadLong();
                int cell = pkg.ReadInt();
                string prefab = pkg.ReadString();
                int amount = pkg.ReadInt();
                float dist = PeerDistance(sender);
                int acc = 0;
                if (MagiaSzafaRpcAuthRules.AllowMutatingReq_NEW(dist, RpcMaxReach(), prefab, amount))
                {
                    amount = MagiaSzafaRpcAuthRules.ClampCount(amount);
                    acc = OwnerApplyMoveReserve(logicalId, cell, prefab, amount);
                }
                var nv2 = GetNviewPublic();
                if (nv2 != null && nv2.IsValid())
                    nv2.InvokeRPC(sender, "MR_SzafaMvRsvA", wireId, acc);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.RPC_MoveReserveReq", ex); }
        }

        private void RPC_MoveRemoveReq(long sender, ZPackage pkg)
        {
            try
            {
                // Same fields and checks as the reserve request; the ack goes out as
                // MR_SzafaMvRmA.
                long logicalId = pkg.ReadLong();
                long wireId = pkg.ReadLong();
                int cell = pkg.ReadInt();
                string prefab = pkg.ReadString();
                int amount = pkg.ReadInt();
                float dist = PeerDistance(sender);
                int acc = 0;
                if (MagiaSzafaRpcAuthRules.AllowMutatingReq_NEW(dist, RpcMaxReach(), prefab, amount))
                {
                    amount = MagiaSzafaRpcAuthRules.ClampCount(amount);
                    acc = OwnerApplyMoveRemove(logicalId, cell, prefab, amount);
                }
                var nv2 = GetNviewPublic();
                if (nv2 != null && nv2.IsValid())
                    nv2.InvokeRPC(sender, "MR_SzafaMvRmA", wireId, acc);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.RPC_MoveRemoveReq", ex); }
        }

        private void RPC_MoveCommitReq(long sender, ZPackage pkg)
        {
            try
            {
                // Commit carries no cell data, so there is no distance check; the ack is 1 for
                // success and 0 otherwise.
                long logicalId = pkg.ReadLong();
                long wireId = pkg.ReadLong();
                int acc = OwnerApplyMoveCommit(logicalId) ? 1 : 0;
                var nv2 = GetNviewPublic();
                if (nv2 != null && nv2.IsValid())
                    nv2.InvokeRPC(sender, "MR_SzafaMvCmA", wireId, acc);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.RPC_MoveCommitReq", ex); }
        }

        private void RPC_MoveRollbackReq(long sender, ZPackage pkg)
        {
            try
            {
                long logicalId = pkg.ReadLong();
                long wireId = pkg.ReadLong();
                int keep = pkg.ReadInt();
                int kind = pkg.ReadInt();
                int acc;
                // Kind 1 with a non-negative keep trims the reservation to that amount; every
                // other combination rolls back the whole operation.
                if (kind == 1 && keep >= 0)
                {
                    acc = OwnerApplyMoveTrim(logicalId, keep);
                }
                else
                {
                    acc = OwnerApplyMoveRollback(logicalId);
                }
                var nv2 = GetNviewPublic();
                if (nv2 != null && nv2.IsValid())
                    nv2.InvokeRPC(sender, "MR_SzafaMvRbA", wireId, acc);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.RPC_MoveRollbackReq", ex); }
        }

        private void RPC_MoveRestoreReq(long sender, ZPackage pkg)
        {
            try
            {
                // Goes through the parked-restore path in OwnerApplyMoveRestore; a rejected
                // request is acked with 0.
                long logicalId = pkg.ReadLong();
                long wireId = pkg.ReadLong();
                int cell = pkg.ReadInt();
                string prefab = pkg.ReadString();
                int amount = pkg.ReadInt();
                float dist = PeerDistance(sender);
                int acc = 0;
                if (MagiaSzafaRpcAuthRules.AllowMutatingReq_NEW(dist, RpcMaxReach(), prefab, amount))
                {
                    amount = MagiaSzafaRpcAuthRules.ClampCount(amount);
                    acc = OwnerApplyMoveRestore(logicalId, cell, prefab, amount);
                }
                var nv2 = GetNviewPublic();
                if (nv2 != null && nv2.IsValid())
                    nv2.InvokeRPC(sender, "MR_SzafaMvRsA", wireId, acc);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.RPC_MoveRestoreReq", ex); }
        }

        private void RPC_SwapApplyReq(long sender, ZPackage pkg)
        {
            try
            {
                // No distance check; the ack is 1 when ApplySwapSet accepted the blob for that
                // cell and 0 otherwise.
                long logicalId = pkg.ReadLong();
                long wireId = pkg.ReadLong();
                int cell = pkg.ReadInt();
                string blob = pkg.ReadString();
                int acc = OwnerApplySwapSet(logicalId, cell, blob) ? 1 : 0;
                var nv2 = GetNviewPublic();
                if (nv2 != null && nv2.IsValid())
                    nv2.InvokeRPC(sender, "MR_SzafaSwApA", wireId, acc);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPiece.RPC_SwapApplyReq", ex); }
        }
    }
}
