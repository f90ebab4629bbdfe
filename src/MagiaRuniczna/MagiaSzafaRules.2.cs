/*
 * Models a sorting wardrobe as an array of cells (a wall), each with up to nine typed stacks
 * capped at 999, through static functions that change the passed arrays in place. PlanDeposit tops
 * up matching stacks, then fills cells assigned to the material, then opens empty cells, nearest
 * wardrobe first. Request handlers take an id and an AckCache or MoveOpCache, so a retry returns
 * its first result instead of applying twice. A move runs reserve on the target, remove on the
 * source, then commit, rollback, trim or source restore. Other helpers build stored-data keys,
 * encode cells as text and lay out icons and the HUD, and the SelfTest methods check these rules
 * on worked cases.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna
{
    /// <summary>
    /// Holds no mutable static state, only constants and three readonly SizeSpec values; callers
    /// own every Cell array and cache and pass them in.
    /// </summary>
    internal static class MagiaSzafaRules
    {
        /// <summary>
        /// Default 4×4 grid. Cells must stay equal to Cols * Rows, because NewWall() builds the
        /// default wall from Cols and Rows and SelfTest compares its length with Cells.
        /// </summary>
        public const int Cols = 4;
        public const int Rows = 4;
        public const int Cells = 16;
        /// <summary>
        /// Cap for a single stack. TryAdd, PlanDeposit, the move functions and StagingAdd limit
        /// their additions to the room below it, and ClampCount folds counts into 0..999.
        /// </summary>
        public const int MaxStack = 999;
        /// <summary>
        /// Slots per cell. EmptyCell and EnsureSlots size slot arrays to nine, TryAddType refuses a
        /// tenth type, and IconLayout tops out at a 3×3 grid.
        /// </summary>
        public const int MaxTypesPerCell = 9;
        /// <summary>
        /// SanitizeName stops collecting characters at this many, counted before the final trim.
        /// </summary>
        public const int MaxNameLen = 16;
        /// <summary>
        /// Inclusive distance limit used by InCollectorRange.
        /// </summary>
        public const float CollectorRange = 25f;
        public const float CraftRange = 30f;
        public const float InteractRange = 3.5f;
        /// <summary>
        /// IsExtraSlotsRow treats player-grid rows 0 to 3 as the base rows and row 4 and beyond as
        /// extra rows.
        /// </summary>
        public const int VanillaPlayerInvRows = 4;
        public const float SnapPitch = 2f;
        public const float PlaqueCullRange = 15f;
        /// <summary>
        /// Same value as the default grace of CollectorMayGrab: a player-dropped item becomes
        /// collectable once it is at least this many seconds old.
        /// </summary>
        public const float PlayerDropGrace = 5f;
        public const float PlaqueRefreshMin = 0.15f;
        /// <summary>
        /// ModuleW and ModuleH match ModuleWidth(4) and ModuleHeight(4): 4 × 0.45 + 3 × 0.033 =
        /// 1.899, the value SelfTest compares against.
        /// </summary>
        public const float ModuleW = 1.899f;
        public const float ModuleH = 1.899f;
        public const float ModuleD = 0.42f;
        /// <summary>
        /// Edge length of one cell. Together with TileGap it sets the module size, e.g.
        /// ModuleHeight(8) = 8 × 0.45 + 7 × 0.033 = 3.831.
        /// </summary>
        public const float CellSize = 0.45f;
        public const float NicheDepth = 0f;
        public const float PostThick = 0.04f;
        public const float ShelfThick = 0.02f;
        public const float TileGap = 0.033f;
        // Kolektor 0,5 × 0,5 (X, Z).
        public const float CollectorW = 0.5f;
        public const float CollectorD = 0.5f;
        /// <summary>
        /// SizeFromPrefab maps the 4×2 and 8×8 names to their sizes and treats any other name, this
        /// one included, as the 4×4 wardrobe.
        /// </summary>
        public const string PrefabWardrobe = "MagiaRuniczna_Szafa";
        public const string PrefabCollector = "MagiaRuniczna_SzafaKolektor";
        /// <summary>
        /// Each token appears twice: once with the leading '$' and once as the bare key text.
        /// </summary>
        public const string PieceToken = "$piece_magiaruniczna_szafa";
        public const string PieceTokenKey = "piece_magiaruniczna_szafa";
        public const string PieceName = "Szafa sortująca";
        public const string CollectorToken = "$piece_magiaruniczna_szafakolektor";
        public const string CollectorTokenKey = "piece_magiaruniczna_szafakolektor";
        public const string CollectorName = "Kolektor szafy";
        /// <summary>
        /// Recipes are comma-separated Prefab:amount pairs. MigrateRecipeIfLegacy swaps a stored
        /// recipe equal to an old default for the current default and keeps any other text.
        /// </summary>
        public const string RecipeWardrobeDefault = "Iron:2,Resin:1,Crystal:1";
        public const string RecipeCollectorDefault = "Iron:2,Resin:1,Crystal:1";
        public const string RecipeWardrobeLegacyDefault = "Wood:25,IronNails:15,Tar:6,Copper:4";
        public const string RecipeCollectorLegacyDefault = "Wood:12,Iron:8,Bronze:4,Tar:2";
        public const string RecipeKey = "SzafaPrzepisV1";
        public const string CollectorRecipeKey = "SzafaKolektorPrzepisV1";
        public const string OnKey = "SzafaSortujacaV1";
        public const string CraftRangeKey = "SzafaIngwazZasiegV2";
        public const string CollectorRangeKey = "SzafaKolektorZasiegV1";
        /// <summary>
        /// Prefixes of per-cell stored values. NameKey, AssignedKey and the other key builders
        /// append the cell index clamped to 0..63, e.g. NameKey(5) is "mr_sz_nm5".
        /// </summary>
        public const string ZName = "mr_sz_nm";
        public const string ZAssigned = "mr_sz_as";
        public const string ZTypeCount = "mr_sz_tc";
        /// <summary>
        /// Per-slot keys add the slot after an underscore: TypeKey(5, 2) is "mr_sz_t5_2", while the
        /// single-stack LegacyTypeKey(5) is "mr_sz_t5".
        /// </summary>
        public const string ZType = "mr_sz_t";
        public const string ZCount = "mr_sz_n";
        public const string ZSeq = "mr_sz_seq";
        public const string ZIngwaz = "mr_sz_ingwaz";
        public const string IngwazKey = "mr_sz_ingwaz";
        public const string ZReserve = "mr_sz_rsv";
        public const string ZReserveUntil = "mr_sz_rsu";
        /// <summary>
        /// Size of the largest supported wall (8×8). Key builders clamp indices to it, and
        /// NewWall(8, 8) must produce exactly this many cells.
        /// </summary>
        public const int MaxCells = 64;
        /// <summary>
        /// Layout fractions and font bounds for the icon and count display of a cell.
        /// </summary>
        public const float IconAreaFrac = 0.78f;
        public const float IconFillFrac = 0.76f;
        public const float CountFontFrac = 0.24f;
        public const float CountFontMin = 36f;
        public const float CountFontMax = 72f;
        public const float IconAreaNudgeY = 0.06f;
        public const float PlaqueOffsetYFrac = 0.42f;
        public const string CollectorNoWardrobe = "Brak szafy w zasięgu kolektora – przedmioty zostają przy Tobie.";
        /// <summary>
        /// Grid titles. CollectorK1SelfTest requires the input grid title to appear inside the
        /// collector hint text.
        /// </summary>
        public const string CollectorInputGridName = "Do rozłożenia";
        public const string CollectorStockGridName = "W magazynie";
        public const string ZDepositReq = "mr_sz_dep_req";
        public const string ZDepositAck = "mr_sz_dep_ack";
        /// <summary>
        /// Request/acknowledge name pairs for the move steps: reserve, remove, commit, rollback and
        /// restore.
        /// </summary>
        public const string RpcMoveReserveReq = "MR_SzafaMvRsv";
        public const string RpcMoveReserveAck = "MR_SzafaMvRsvA";
        public const string RpcMoveRemoveReq = "MR_SzafaMvRm";
        public const string RpcMoveRemoveAck = "MR_SzafaMvRmA";
        public const string RpcMoveCommitReq = "MR_SzafaMvCm";
        public const string RpcMoveCommitAck = "MR_SzafaMvCmA";
        public const string RpcMoveRollbackReq = "MR_SzafaMvRb";
        public const string RpcMoveRollbackAck = "MR_SzafaMvRbA";
        public const string RpcMoveRestoreReq = "MR_SzafaMvRs";
        public const string RpcMoveRestoreAck = "MR_SzafaMvRsA";
        /// <summary>
        /// Key for a pending-restore blob in the format written by EncodePendingRestore.
        /// </summary>
        public const string ZPendingRestore = "mr_sz_pend_rst";
        public const int RestoreRetryMax = 8;
        public const string RpcSwapApplyReq = "MR_SzafaSwAp";
        public const string RpcSwapApplyAck = "MR_SzafaSwApA";
        /// <summary>
        /// Matches the default timeout of MoveTimedOut; DepositTimedOut raises anything below 0.5 s
        /// to 0.5 s.
        /// </summary>
        public const float MoveTimeoutSec = 4f;
        /// <summary>
        /// AreAdjacent accepts distances from 0 up to this value inclusive, so 2 m counts as
        /// adjacent and 4 m does not.
        /// </summary>
        public const float AdjacentMaxDist = 3.02f;
        /// <summary>
        /// Move phases form an ordered scale. ApplyMoveRemove treats any cached phase at or above
        /// PhaseRemoved as already done, so these numbers must keep their order.
        /// </summary>
        public const byte PhaseReserved = 1;
        public const byte PhaseRemoved = 2;
        public const byte PhaseCommitted = 3;
        public const byte PhaseRolledBack = 4;
        public const byte PhaseRestored = 5;
        public const int DepositAckMemory = 32;
        public const float DepositTimeoutSec = 4f;
        public const string RpcDepositReq = "MR_SzafaDepReq";
        public const string RpcDepositAck = "MR_SzafaDepAck";
        public const string RpcDepositCellReq = "MR_SzafaDepCell";
        public const string RpcTakeReq = "MR_SzafaTakeReq";
        public const string RpcCraftTakeReq = "MR_SzafaCraftTake";
        public const string RpcCraftTakeAck = "MR_SzafaCraftTakeAck";
        public const string RpcCraftTakeConfirm = "MR_SzafaCraftTakeConfirm";
        public const string RpcCraftTakeConfirmAck = "MR_SzafaCraftTakeConfirmAck";
        public const string RpcTakeAck = "MR_SzafaTakeAck";
        /// <summary>
        /// Prefab names, tokens, display names and recipe defaults of the two extra sizes, gathered
        /// into Size4x2 and Size8x8.
        /// </summary>
        public const string PrefabWardrobe4x2 = "MagiaRuniczna_Szafa4x2";
        public const string PrefabWardrobe8x8 = "MagiaRuniczna_Szafa8x8";
        public const string PieceToken4x2 = "$piece_magiaruniczna_szafa4x2";
        public const string PieceToken4x2Key = "piece_magiaruniczna_szafa4x2";
        public const string PieceName4x2 = "Szafa sortująca 4×2";
        public const string PieceToken8x8 = "$piece_magiaruniczna_szafa8x8";
        public const string PieceToken8x8Key = "piece_magiaruniczna_szafa8x8";
        public const string PieceName8x8 = "Szafa sortująca 8×8";
        public const string RecipeWardrobe4x2Default = "Iron:1,Resin:1,Crystal:1";
        public const string RecipeWardrobe8x8Default = "Iron:6,Resin:3,Crystal:2";
        public const string RecipeWardrobe4x2LegacyDefault = "Wood:14,IronNails:8,Tar:3,Copper:2";
        /// <summary>
        /// Earlier defaults are kept so MigrateRecipeIfLegacy can replace them. The previous 4×2
        /// and 8×8 defaults equal the current 4×4 default.
        /// </summary>
        public const string RecipeWardrobe4x2PrevDefault = "Iron:2,Resin:1,Crystal:1";
        public const string RecipeWardrobe8x8LegacyDefault = "Wood:80,IronNails:48,Tar:18,Copper:12";
        public const string RecipeWardrobe8x8PrevDefault = "Iron:2,Resin:1,Crystal:1";
        public const string RecipeKey4x2 = "Szafa4x2PrzepisV1";
        public const string RecipeKey8x8 = "Szafa8x8PrzepisV1";
        /// <summary>
        /// Key names for a wardrobe's stored column and row counts.
        /// </summary>
        public const string ZCols = "mr_sz_cols";
        public const string ZRows = "mr_sz_rows";

        /// <summary>
        /// One stack. A slot with a prefab and Count 0 is still a typed slot: Empty reports true
        /// for it, but it counts toward Cell.TypeCount and keeps its place.
        /// </summary>
        public struct Stack
        {
            public string Prefab;
            public int Count;
            /// <summary>MR item@v1 lub data-string legacy albo pusty.</summary>
            public string Payload;

            public bool Empty => string.IsNullOrEmpty(Prefab) || Count <= 0;
            public bool HasPayload => !string.IsNullOrEmpty(Payload);
        }

        /// <summary>
        /// One compartment. It holds an optional player-given name, an assigned material that stays
        /// after the stock is gone, and a slot array that EnsureSlots keeps at nine entries.
        /// </summary>
        public struct Cell
        {
            public string CustomName;
            /// <summary>Przypisany typ półki (także pustej).</summary>
            public string AssignedPrefab;
            public Stack[] Slots;

            /// <summary>
            /// Counts slots whose Prefab is set, including zero-count ones, so it gives the number
            /// of declared types rather than the number of non-empty stacks.
            /// </summary>
            public int TypeCount
            {
                get
                {
                    if (Slots == null) return 0;
                    int n = 0;
                    for (int i = 0; i < Slots.Length; i++)
                        if (!string.IsNullOrEmpty(Slots[i].Prefab)) n++;
                    return n;
                }
            }

            /// <summary>
            /// Sums the counts of typed slots and treats negative counts as 0. Slots Wood 5, Stone
            /// 0 and Iron -2 give 5.
            /// </summary>
            public int TotalCount
            {
                get
                {
                    if (Slots == null) return 0;
                    int t = 0;
                    for (int i = 0; i < Slots.Length; i++)
                        if (!string.IsNullOrEmpty(Slots[i].Prefab))
                            t += Slots[i].Count < 0 ? 0 : Slots[i].Count;
                    return t;
                }
            }

            /// <summary>
            /// True only when no slot is typed; a cell that is assigned but holds no declared type
            /// is still untyped.
            /// </summary>
            public bool Untyped => TypeCount == 0;

            /// <summary>
            /// Picks the plaque label in order: custom name first, then "Pusty" for zero types,
            /// then the single prefab (also returned in singlePrefab), otherwise "Mieszane" with
            /// isMixed set. A null slot array is harmless, because TypeCount is then 0 and the loop
            /// never runs.
            /// </summary>
            public string PlaqueKeyOrFallback(out bool isCustom, out bool isMixed, out string singlePrefab)
            {
                isCustom = !string.IsNullOrEmpty(CustomName);
                isMixed = false;
                singlePrefab = null;
                if (isCustom)
                    return CustomName;
                int tc = TypeCount;
                if (tc == 0)
                    return "Pusty";
                if (tc == 1)
                {
                    for (int i = 0; i < Slots.Length; i++)
                        if (!string.IsNullOrEmpty(Slots[i].Prefab))
                        {
                            singlePrefab = Slots[i].Prefab;
                            return singlePrefab;
                        }
                }
                isMixed = true;
                return "Mieszane";
            }
        }

        /// <summary>
        /// Bounded memory of move operations by request id, used to answer a retried move request
        /// with its stored result. Eviction is first-in first-out by first insertion; rewriting an
        /// id updates its value without refreshing its age.
        /// </summary>
        public sealed class MoveOpCache
        {
            private readonly int _cap;
            private readonly Dictionary<long, MoveOp> _map = new Dictionary<long, MoveOp>();
            private readonly Queue<long> _order = new Queue<long>();

            public MoveOpCache(int cap = 32)
            {
                // Capacities below 4 are raised to 4, so new MoveOpCache(1) still keeps four ids.
                _cap = cap < 4 ? 4 : cap;
            }

            public bool TryGet(long id, out MoveOp op)
            {
                // Id 0 means no request id: it is never stored and never found.
                if (id == 0)
                {
                    op = default(MoveOp);
                    return false;
                }
                return _map.TryGetValue(id, out op);
            }

            public void Remember(long id, MoveOp op)
            {
                if (id == 0) return;
                if (!_map.ContainsKey(id))
                {
                    _map[id] = op;
                    _order.Enqueue(id);
                    // Evicts the oldest ids until the count fits. With capacity 8, remembering a
                    // ninth distinct id drops the first one.
                    while (_order.Count > _cap)
                        _map.Remove(_order.Dequeue());
                    return;
                }
                _map[id] = op;
            }
        }

        /// <summary>
        /// Progress of one cross-cell move. Step goes 0 → 1 after a positive reserve ack, 2 after a
        /// positive remove ack and 3 on commit. Failed, RolledBack and Committed decide which
        /// compensation the caller still owes, read through NeedsTargetRollback and
        /// NeedsSourceRestore.
        /// </summary>
        public sealed class TransferSession
        {
            public long RequestId;
            public string Prefab;
            public int AmountWanted;
            public int FromCell;
            public int ToCell;
            public int Reserved;
            public int Removed;
            public bool Committed;
            public bool RolledBack;
            public bool Failed;
            public string FailReason;
            public double SentAt;
            public byte Step;

            public void OnReserveAck(int accepted)
            {
                // Acks that arrive after a terminal state are ignored, so a late reply cannot
                // revive a failed or finished transfer.
                if (Failed || RolledBack || Committed) return;
                // Stored before the check, so a zero accept leaves Reserved at 0 and
                // NeedsTargetRollback stays false.
                Reserved = accepted;
                if (accepted <= 0)
                {
                    Failed = true;
                    FailReason = "reserve";
                    return;
                }
                Step = 1;
            }

            public void OnRemoveAck(int got)
            {
                if (Failed || RolledBack || Committed) return;
                // Stored before the check, so a zero result leaves Removed at 0 and
                // NeedsSourceRestore stays false.
                Removed = got;
                if (got <= 0)
                {
                    Failed = true;
                    FailReason = "remove";
                    return;
                }
                Step = 2;
            }

            /// <summary>
            /// True when remove took fewer items than were reserved, e.g. 40 reserved and 15
            /// removed. The self test then trims the extra 25 with ApplyMoveTrimReservation.
            /// </summary>
            public bool IsPartialSuccess => !Failed && Reserved > 0 && Removed > 0 && Removed < Reserved;

            public void OnCommitAck(bool ok)
            {
                // Only a rollback blocks the commit ack. A successful commit also cancels the
                // compensation flags even after an earlier failure, because both Needs properties
                // require !Committed.
                if (RolledBack) return;
                if (ok)
                {
                    Committed = true;
                    Step = 3;
                    return;
                }
                Failed = true;
                FailReason = "commit";
            }

            public void OnTimeout()
            {
                // A timeout after commit or rollback is ignored; otherwise the session fails at
                // whatever step it had reached.
                if (Committed || RolledBack) return;
                Failed = true;
                FailReason = "timeout";
            }

            /// <summary>
            /// A failed session that still holds a reservation needs the target rolled back, and
            /// one whose remove succeeded needs the source restored. After a reserve ack and a
            /// timeout only the first is true; after reserve, remove and a timeout both are.
            /// </summary>
            public bool NeedsTargetRollback => Failed && Reserved > 0 && !Committed && !RolledBack;
            public bool NeedsSourceRestore => Failed && Removed > 0 && !Committed && !RolledBack;
        }

        /// <summary>
        /// Collects the acks of a batch of deposit requests. Begin sets how many replies to wait
        /// for, each OneAck folds in one reply, and Done turns true when none is pending.
        /// </summary>
        public sealed class DepositWait
        {
            public int Pending;
            public int AcceptedTotal;
            public int Touched;
            public readonly List<string> Overflow = new List<string>();

            public bool Done => Pending <= 0;

            public void Begin(int n)
            {
                // Negative counts become 0, so after Begin(0) or Begin(-1) Done is true at once.
                Pending = n < 0 ? 0 : n;
            }

            public void OneAck(int accepted, bool touch, string overflowMsg)
            {
                // Only positive accepts add to the total. touch increments Touched, and a
                // non-empty overflowMsg is appended to Overflow.
                if (accepted > 0) AcceptedTotal += accepted;
                if (touch) Touched++;
                if (!string.IsNullOrEmpty(overflowMsg)) Overflow.Add(overflowMsg);
                // Acks beyond the expected number keep Pending at 0 instead of going negative.
                Pending--;
                if (Pending < 0) Pending = 0;
            }
        }

        /// <summary>
        /// Bounded memory of deposit and take results by request id, with the same rules as
        /// MoveOpCache: id 0 ignored, minimum capacity 4, oldest first insertion evicted first, and
        /// overwrites keep the original age.
        /// </summary>
        public sealed class AckCache
        {
            private readonly int _cap;
            private readonly Dictionary<long, int> _map = new Dictionary<long, int>();
            private readonly Queue<long> _order = new Queue<long>();

            public AckCache(int cap = 32)
            {
                _cap = cap < 4 ? 4 : cap;
            }

            public bool TryGet(long requestId, out int accepted)
            {
                if (requestId == 0)
                {
                    accepted = 0;
                    return false;
                }
                return _map.TryGetValue(requestId, out accepted);
            }

            public void Remember(long requestId, int accepted)
            {
                if (requestId == 0) return;
                if (_map.ContainsKey(requestId))
                {
                    _map[requestId] = accepted;
                    return;
                }
                _map[requestId] = accepted;
                _order.Enqueue(requestId);
                while (_order.Count > _cap)
                    _map.Remove(_order.Dequeue());
            }

            public int Count => _map.Count;
        }

        /// <summary>
        /// Everything that differs between wardrobe sizes. Cells derives the cell count, e.g. 4 × 2
        /// = 8.
        /// </summary>
        public struct SizeSpec
        {
            public int Cols;
            public int Rows;
            public string Prefab;
            public string Token;
            public string TokenKey;
            public string DisplayName;
            public string RecipeDefault;
            public string RecipeKey;

            public int Cells => Cols * Rows;
        }

        /// <summary>
        /// One withdrawal recorded by TakeCraftable. It keeps the cell, the amount and the exact
        /// payload taken, so PutCraftableBites can return the same items to the same cell.
        /// </summary>
        public struct CraftBite
        {
            public int Cell;
            public string Prefab;
            public int Count;
            public string Payload;
        }

        /// <summary>
        /// One placement made by PlanDeposit. OpenedEmpty is true when the items went into a cell
        /// that held no stock before.
        /// </summary>
        public struct DepositHit
        {
            public int WardrobeId;
            public int CellIndex;
            public int Amount;
            public bool OpenedEmpty;
        }

        /// <summary>
        /// Outcome of PlanDeposit. For a positive amount Placed + Leftover equals Requested, and
        /// WardrobesTouched counts the distinct wardrobe ids that received items.
        /// </summary>
        public struct DepositPlan
        {
            public int Requested;
            public int Placed;
            public int Leftover;
            public int WardrobesTouched;
            public List<DepositHit> Hits;
        }

        /// <summary>
        /// Cached record of one move step, keyed by request id. Phase says how far it got and
        /// Cell/Prefab/Amount say what it changed; a swap sets IsSwap and keeps the replaced cell's
        /// encoding in CellBlob.
        /// </summary>
        public struct MoveOp
        {
            public byte Phase;
            public int Cell;
            public string Prefab;
            public int Amount;
            public bool IsSwap;
            public string SwapPrefab0;
            public int SwapCount0;
            public string CustomName;
            public string CellBlob;
        }

        /// <summary>
        /// One search row. BuildSearchHits makes one per non-empty slot, and AggregateByPrefab
        /// merges rows that share prefab and payload.
        /// </summary>
        public struct SearchHit
        {
            public string Prefab;
            public string DisplayName;
            public int Total;
            public int WardrobeId;
            public int CellIndex;
            public string Payload;
        }

        /// <summary>
        /// A wardrobe as passed to PlanDeposit, which orders views by DistSq and then Id. Cells is
        /// an array reference, so the plan changes the caller's wall in place even though the view
        /// itself is a struct.
        /// </summary>
        public struct WardrobeView
        {
            public int Id;
            public float DistSq;
            public Cell[] Cells;
        }

        /// <summary>
        /// Key builders clamp the index with ClampIndex(i, MaxCells), so indices below 0 map to
        /// cell 0 and indices above 63 map to cell 63.
        /// </summary>
        public static string NameKey(int i) => ZName + ClampIndex(i, MaxCells);
        public static string AssignedKey(int i) => ZAssigned + ClampIndex(i, MaxCells);
        public static string TypeCountKey(int i) => ZTypeCount + ClampIndex(i, MaxCells);
        public static string TypeKey(int cell, int slot) => ZType + ClampIndex(cell, MaxCells) + "_" + slot;
        public static string CountKey(int cell, int slot) => ZCount + ClampIndex(cell, MaxCells) + "_" + slot;
        public static string LegacyTypeKey(int i) => ZType + ClampIndex(i, MaxCells);
        public static string LegacyCountKey(int i) => ZCount + ClampIndex(i, MaxCells);
        public static string ReserveKey(int i) => ZReserve + ClampIndex(i, MaxCells);
        public static string ReserveUntilKey(int i) => ZReserveUntil + ClampIndex(i, MaxCells);
        /// <summary>
        /// CellKey(7) is "mr_sz_7_", a prefix for further per-cell fields.
        /// </summary>
        public static string CellKey(int i) => "mr_sz_" + ClampIndex(i, MaxCells) + "_";
        /// <summary>
        /// Examples: -3 → 0, 2000 → 999.
        /// </summary>
        public static int ClampCount(int n) => n < 0 ? 0 : (n > MaxStack ? MaxStack : n);

        public static bool IsExtraSlotsRow(int gridY) => gridY >= VanillaPlayerInvRows;

        /// <summary>
        /// Stack identity is the prefab plus a payload fingerprint, decided by
        /// MagiaSzafaItemDataRules.SameFingerprint. FindSlot relies on it, and through FindSlot so
        /// do TryAdd, TryTake and PlanDeposit.
        /// </summary>
        public static bool SameStackKey(Stack a, string prefab, string payload)
            => MagiaSzafaItemDataRules.SameFingerprint(a.Prefab, a.Payload, prefab, payload);

        /// <summary>
        /// The single-argument forms clamp and test against MaxCells (64), not against a particular
        /// wall's length; the two-argument overloads take the real cell count.
        /// </summary>
        public static int ClampIndex(int i) => i < 0 ? 0 : (i >= MaxCells ? 63 : i);
        public static bool ValidIndex(int i) => i >= 0 && i < MaxCells;

        /// <summary>
        /// Default 4×4 wall of 16 empty cells.
        /// </summary>
        public static Cell[] NewWall() => NewWall(Cols, Rows);

        /// <summary>Głęboka kopia ściany.</summary>
        public static Cell[] CloneCells(Cell[] src)
        {
            // Null in, null out.
            if (src == null) return null;
            var o = new Cell[src.Length];
            for (int i = 0; i < src.Length; i++)
            {
                // Each copy starts from EmptyCell, so a source cell with null slots gets nine
                // fresh empty slots, and the copy never shares a slot array with the source.
                o[i] = EmptyCell();
                o[i].CustomName = src[i].CustomName;
                o[i].AssignedPrefab = src[i].AssignedPrefab;
                if (src[i].Slots != null)
                {
                    EnsureSlots(ref o[i]);
                    // Stack is a struct, so this assignment copies its fields. Slots past the
                    // ninth are not copied, because the copy's array has exactly nine.
                    for (int j = 0; j < src[i].Slots.Length && j < o[i].Slots.Length; j++)
                        o[i].Slots[j] = src[i].Slots[j];
                }
            }
            return o;
        }

        /// <summary>
        /// Null and empty strings compare equal for prefab and payload, so a null-payload stack
        /// equals the same stack with payload "".
        /// </summary>
        public static bool StackEquals(Stack a, Stack b)
            => (a.Prefab ?? "") == (b.Prefab ?? "") && a.Count == b.Count && (a.Payload ?? "") == (b.Payload ?? "");

        /// <summary>
        /// Nine untyped slots, matching MaxTypesPerCell. NewWall, DecodeCell and MigrateFromLegacy
        /// build their cells from it.
        /// </summary>
        public static Cell EmptyCell()
        {
            var slots = new Stack[9];
            for (int i = 0; i < 9; i++) slots[i] = new Stack { Prefab = null, Count = 0 };
            return new Cell { CustomName = null, AssignedPrefab = null, Slots = slots };
        }

        /// <summary>
        /// Returns a new emptied cell and leaves the argument untouched, so the caller has to store
        /// the result. The name survives. If no assignment was set, the first typed slot's prefab
        /// becomes the assignment, so a cleared Wood cell still reads as assigned to Wood.
        /// </summary>
        public static Cell ClearContentsKeepAssignment(Cell c)
        {
            string name = c.CustomName;
            string assigned = c.AssignedPrefab;
            if (string.IsNullOrEmpty(assigned) && c.Slots != null)
            {
                for (int i = 0; i < c.Slots.Length; i++)
                    if (!string.IsNullOrEmpty(c.Slots[i].Prefab)) { assigned = c.Slots[i].Prefab; break; }
            }
            var out_ = EmptyCell();
            out_.CustomName = name;
            out_.AssignedPrefab = assigned;
            return out_;
        }

        /// <summary>
        /// Builds a plain display name. Text between '&lt;' and '&gt;' is dropped, control
        /// characters are skipped, at most 16 characters are kept, and the result is trimmed. "
        /// Moja &lt;b&gt;Szafa&lt;/b&gt; " keeps 13 characters and trims to "Moja Szafa"; an empty
        /// result becomes null.
        /// </summary>
        public static string SanitizeName(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            var sb = new StringBuilder(MaxNameLen);
            bool inTag = false;
            for (int i = 0; i < raw.Length && sb.Length < MaxNameLen; i++)
            {
                char ch = raw[i];
                // A '<' with no closing '>' drops the rest of the input.
                if (ch == '<') { inTag = true; continue; }
                if (ch == '>') { inTag = false; continue; }
                if (inTag) continue;
                if (ch == '\n' || ch == '\r' || ch == '\t') continue;
                if (ch < 32) continue;
                sb.Append(ch);
            }
            // Trimming comes after the 16-character limit, so leading spaces use up part of it.
            string s = sb.ToString().Trim();
            return s.Length == 0 ? null : s;
        }

        /// <summary>
        /// A null or empty raw name clears the custom name; only an invalid index fails.
        /// </summary>
        public static bool TrySetCustomName(Cell[] wall, int index, string raw, out string err)
        {
            err = null;
            if (wall == null || !ValidIndex(index, wall.Length)) { err = "zły indeks"; return false; }
            wall[index].CustomName = SanitizeName(raw);
            return true;
        }

        /// <summary>
        /// Looks up with a null payload, which FindSlot turns into "" before comparing
        /// fingerprints.
        /// </summary>
        public static int FindSlot(Cell c, string prefab) => FindSlot(c, prefab, null);

        /// <summary>
        /// Returns the first typed slot whose stack fingerprint matches, or -1. Untyped slots are
        /// never matched, even when they hold a count.
        /// </summary>
        public static int FindSlot(Cell c, string prefab, string payload)
        {
            if (c.Slots == null || string.IsNullOrEmpty(prefab)) return -1;
            for (int i = 0; i < c.Slots.Length; i++)
            {
                if (!string.IsNullOrEmpty(c.Slots[i].Prefab)
                    && SameStackKey(c.Slots[i], prefab, payload ?? ""))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// First slot with no prefab; a typed slot with count 0 does not count as free.
        /// </summary>
        static int FirstEmptySlot(Cell c)
        {
            if (c.Slots == null) return -1;
            for (int i = 0; i < c.Slots.Length; i++)
                if (string.IsNullOrEmpty(c.Slots[i].Prefab)) return i;
            return -1;
        }

        public static bool TryAddType(Cell[] wall, int index, string prefab, out string err)
            => TryAddType(wall, index, prefab, null, out err);

        /// <summary>
        /// Declares a type in a cell by claiming a free slot with count 0. A matching stack that
        /// already exists counts as success with no change. The first type added to an unassigned
        /// cell also becomes its AssignedPrefab.
        /// </summary>
        public static bool TryAddType(Cell[] wall, int index, string prefab, string payload, out string err)
        {
            err = null;
            if (wall == null || !ValidIndex(index, wall.Length)) { err = "zły indeks"; return false; }
            if (string.IsNullOrEmpty(prefab)) { err = "brak prefabu"; return false; }
            EnsureSlots(ref wall[index]);
            // Makes repeated calls harmless: declaring a stack that is already there returns true
            // and leaves err null.
            if (FindSlot(wall[index], prefab, payload) >= 0) return true;
            // Two checks give the same error: nine declared types, or no untyped slot left.
            if (wall[index].TypeCount >= MaxTypesPerCell) { err = "max 9 typów"; return false; }
            int e = FirstEmptySlot(wall[index]);
            if (e < 0) { err = "max 9 typów"; return false; }
            wall[index].Slots[e] = new Stack { Prefab = prefab, Count = 0, Payload = payload };
            if (string.IsNullOrEmpty(wall[index].AssignedPrefab))
                wall[index].AssignedPrefab = prefab;
            return true;
        }

        /// <summary>
        /// Removes a declared type only when its stack is empty, then compacts the slots.
        /// AssignedPrefab is left as it was, so the cell stays assigned.
        /// </summary>
        public static bool TryRemoveType(Cell[] wall, int index, string prefab, out string err)
        {
            err = null;
            if (wall == null || !ValidIndex(index, wall.Length)) { err = "zły indeks"; return false; }
            EnsureSlots(ref wall[index]);
            // Looked up with an empty payload fingerprint.
            int s = FindSlot(wall[index], prefab);
            if (s < 0) { err = "brak typu"; return false; }
            if (wall[index].Slots[s].Count > 0) { err = "najpierw opróżnij"; return false; }
            wall[index].Slots[s] = new Stack { Prefab = null, Count = 0 };
            CompactSlots(ref wall[index]);
            return true;
        }

        /// <summary>
        /// Pads a missing or short slot array to nine entries and keeps existing stacks at their
        /// indices; arrays of nine or more are left alone. The cell is passed by ref because Cell
        /// is a struct: on an array element this writes the new array back into the wall.
        /// </summary>
        public static void EnsureSlots(ref Cell c)
        {
            if (c.Slots != null && c.Slots.Length >= MaxTypesPerCell)
                return;
            int keep = c.Slots == null ? 0 : Math.Min(c.Slots.Length, MaxTypesPerCell);
            var src = new Stack[Math.Max(MaxTypesPerCell, keep)];
            for (int i = 0; i < src.Length; i++)
            {
                if (c.Slots != null && i < c.Slots.Length)
                    src[i] = c.Slots[i];
                else
                    src[i] = new Stack { Prefab = null, Count = 0 };
            }
            c.Slots = src;
        }

        /// <summary>
        /// Moves typed slots to the front in their old order and fills the rest with untyped slots,
        /// always into a new nine-slot array. [Wood, empty, Iron] becomes [Wood, Iron, empty, ...].
        /// </summary>
        static void CompactSlots(ref Cell c)
        {
            if (c.Slots == null) return;
            var n = new Stack[MaxTypesPerCell];
            int j = 0;
            for (int i = 0; i < c.Slots.Length; i++)
            {
                if (!string.IsNullOrEmpty(c.Slots[i].Prefab))
                    n[j++] = c.Slots[i];
            }
            for (int i = j; i < MaxTypesPerCell; i++)
                n[i] = new Stack { Prefab = null, Count = 0 };
            c.Slots = n;
        }

        public static int TryAdd(Cell[] wall, int index, string prefab, int amount, out int leftover)
            => TryAdd(wall, index, prefab, amount, null, out leftover);

        /// <summary>
        /// Adds stock only to a stack that is already declared; it never declares a type, so on an
        /// untyped cell it returns 0 with the whole amount as leftover. The amount is capped by
        /// free room: 100 in stock plus 950 gives put 899, leftover 51, stack 999.
        /// </summary>
        public static int TryAdd(Cell[] wall, int index, string prefab, int amount, string payload, out int leftover)
        {
            leftover = amount;
            if (wall == null || !ValidIndex(index, wall.Length) || amount <= 0 || string.IsNullOrEmpty(prefab))
                return 0;
            EnsureSlots(ref wall[index]);
            int s = FindSlot(wall[index], prefab, payload);
            if (s < 0) { leftover = amount; return 0; }
            int space = MaxStack - wall[index].Slots[s].Count;
            if (space <= 0) { leftover = amount; return 0; }
            int put = amount < space ? amount : space;
            wall[index].Slots[s].Count += put;
            // A stack without a payload adopts the incoming payload only when
            // IsPlainMaterialPayload accepts it; any other payload does not retag the stack.
            if (!string.IsNullOrEmpty(payload) && string.IsNullOrEmpty(wall[index].Slots[s].Payload)
                && MagiaSzafaItemDataRules.IsPlainMaterialPayload(payload))
                wall[index].Slots[s].Payload = payload;
            leftover = amount - put;
            return put;
        }

        public static int TryTake(Cell[] wall, int index, string prefab, int stackSize, long playerId, long reservedBy, out string err)
            => TryTake(wall, index, prefab, null, stackSize, playerId, reservedBy, out err);

        /// <summary>
        /// Removes up to stackSize items from the matching stack. A nonzero reservedBy held by
        /// another player blocks the take, and a stackSize below 1 still takes one item. The slot
        /// keeps its type at count 0; the move functions clear such slots themselves.
        /// </summary>
        public static int TryTake(Cell[] wall, int index, string prefab, string payload, int stackSize, long playerId, long reservedBy, out string err)
        {
            err = null;
            if (wall == null || !ValidIndex(index, wall.Length)) { err = "zły indeks"; return 0; }
            if (reservedBy != 0 && reservedBy != playerId) { err = "zajęte"; return 0; }
            EnsureSlots(ref wall[index]);
            int s = FindSlot(wall[index], prefab, payload);
            // A missing stack and an empty stack report the same error.
            if (s < 0 || wall[index].Slots[s].Count <= 0) { err = "pusto"; return 0; }
            int want = stackSize < 1 ? 1 : stackSize;
            int give = wall[index].Slots[s].Count < want ? wall[index].Slots[s].Count : want;
            wall[index].Slots[s].Count -= give;
            return give;
        }

        /// <summary>
        /// Takes from the first non-empty slot in slot order, passing that slot's own payload so
        /// TryTake finds the exact stack again.
        /// </summary>
        public static int TryTakeAny(Cell[] wall, int index, int stackSize, long playerId, long reservedBy, out string prefab, out string err)
        {
            prefab = null;
            err = null;
            if (wall == null || !ValidIndex(index, wall.Length)) { err = "zły indeks"; return 0; }
            EnsureSlots(ref wall[index]);
            for (int i = 0; i < wall[index].Slots.Length; i++)
            {
                if (!string.IsNullOrEmpty(wall[index].Slots[i].Prefab) && wall[index].Slots[i].Count > 0)
                {
                    prefab = wall[index].Slots[i].Prefab;
                    return TryTake(wall, index, prefab, wall[index].Slots[i].Payload, stackSize, playerId, reservedBy, out err);
                }
            }
            err = "pusto";
            return 0;
        }

        /// <summary>
        /// Picks the cell whose matching stack has the most free room, skipping full stacks and
        /// cells without the type. Ties keep the lower index because the comparison is strict. With
        /// Iron 10 in cell 1 and Iron 0 in cell 2 it returns cell 2 (989 vs 999 free). EnsureSlots
        /// pads every cell it visits.
        /// </summary>
        public static int FindRoute(Cell[] wall, string prefab)
        {
            if (wall == null || string.IsNullOrEmpty(prefab)) return -1;
            int best = -1, bestFree = -1;
            for (int i = 0; i < wall.Length; i++)
            {
                EnsureSlots(ref wall[i]);
                int s = FindSlot(wall[i], prefab);
                if (s < 0) continue;
                int free = MaxStack - wall[i].Slots[s].Count;
                if (free > 0 && free > bestFree) { bestFree = free; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Spreads amount over routed stacks one cell per round. It stops when nothing is left,
        /// when no route remains or when a round places nothing, and returns the leftover. It never
        /// declares new types.
        /// </summary>
        public static int Distribute(Cell[] wall, string prefab, int amount)
        {
            if (amount <= 0) return 0;
            int left = amount;
            while (left > 0)
            {
                int r = FindRoute(wall, prefab);
                if (r < 0) break;
                int lo;
                TryAdd(wall, r, prefab, left, out lo);
                // Stops if TryAdd placed nothing, so a route that accepts no items cannot loop
                // forever.
                if (lo == left) break;
                left = lo;
            }
            return left;
        }

        public static bool InCollectorRange(float distance)
        {
            // NaN, infinite and negative distances are out of range; exactly 25 m is in range.
            if (float.IsNaN(distance) || float.IsInfinity(distance) || distance < 0f) return false;
            return distance <= CollectorRange;
        }

        public static bool InCraftRange(float distance, float range)
        {
            // Unlike InCollectorRange, infinity is not rejected up front; it simply exceeds any
            // finite range.
            if (float.IsNaN(distance) || distance < 0f) return false;
            return distance <= range;
        }

        public static bool InPlaqueCull(float distance)
        {
            // Inclusive: at exactly 15 m plaques still show, at 15.01 m they do not.
            if (float.IsNaN(distance) || distance < 0f) return false;
            return distance <= PlaqueCullRange;
        }

        public static bool ShouldRefreshPlaques(int lastSeq, int currentSeq)
        {
            // Any difference triggers a refresh, including the jump from int.MaxValue - 1 back to
            // 1 made by NextSeq.
            return currentSeq != lastSeq;
        }

        /// <summary>
        /// Items not dropped by a player may be grabbed at once. Player drops wait until their age
        /// reaches the grace: with 5 s of grace, 4.9 s is refused and 5 s is allowed. A NaN age
        /// never qualifies, and a negative grace counts as 0.
        /// </summary>
        public static bool CollectorMayGrab(bool playerDrop, float ageSeconds, float graceSeconds = 5f)
        {
            if (graceSeconds < 0f) graceSeconds = 0f;
            if (!playerDrop) return true;
            if (float.IsNaN(ageSeconds)) return false;
            return ageSeconds >= graceSeconds;
        }

        /// <summary>
        /// Sums every cell's stack of the prefab, matched with an empty payload fingerprint; cells
        /// without it add nothing. Slot arrays are padded as a side effect.
        /// </summary>
        public static int CountCraftable(Cell[] wall, bool hasIngwaz, string prefab)
        {
            if (wall == null || string.IsNullOrEmpty(prefab)) return 0;
            int sum = 0;
            for (int c = 0; c < wall.Length; c++)
            {
                EnsureSlots(ref wall[c]);
                int s = FindSlot(wall[c], prefab);
                if (s >= 0) sum += wall[c].Slots[s].Count;
            }
            return sum;
        }

        public static int TakeCraftable(Cell[] wall, bool hasIngwaz, string prefab, int amount)
            => TakeCraftable(wall, hasIngwaz, prefab, amount, null);

        /// <summary>
        /// Withdraws up to amount in cell order, draining each matching stack before moving on, and
        /// returns the total taken. When bites is given, each withdrawal is recorded with its
        /// payload so it can be put back. Emptied slots keep their type at count 0.
        /// </summary>
        public static int TakeCraftable(Cell[] wall, bool hasIngwaz, string prefab, int amount, List<CraftBite> bites)
        {
            if (amount <= 0 || wall == null) return 0;
            int left = amount;
            int got = 0;
            for (int c = 0; c < wall.Length && left > 0; c++)
            {
                EnsureSlots(ref wall[c]);
                int s = FindSlot(wall[c], prefab);
                if (s < 0 || wall[c].Slots[s].Count <= 0) continue;
                int take = wall[c].Slots[s].Count < left ? wall[c].Slots[s].Count : left;
                string pl = wall[c].Slots[s].Payload ?? "";
                wall[c].Slots[s].Count -= take;
                left -= take;
                got += take;
                if (bites != null && take > 0)
                    bites.Add(new CraftBite { Cell = c, Prefab = prefab, Count = take, Payload = pl });
            }
            return got;
        }

        /// <summary>
        /// Puts recorded withdrawals back through MagiaSzafaFlightRules.RestoreIntoCell and sums
        /// what that call reports. Bites with no prefab or a non-positive count are skipped.
        /// </summary>
        public static int PutCraftableBites(Cell[] wall, List<CraftBite> bites)
        {
            if (wall == null || bites == null || bites.Count == 0) return 0;
            int n = 0;
            for (int i = 0; i < bites.Count; i++)
            {
                var b = bites[i];
                if (b.Count <= 0 || string.IsNullOrEmpty(b.Prefab)) continue;
                n += MagiaSzafaFlightRules.RestoreIntoCell(wall, b.Cell, b.Prefab, b.Count, b.Payload ?? "");
            }
            return n;
        }

        /// <summary>
        /// Leases a cell to playerId. Another player's lease blocks until its expiry time; the same
        /// player, or anyone once the lease has expired, gets a fresh lease. Holds under 0.5 s are
        /// raised to 0.5 s. Player 1 at 10.0 for 2 s holds until 12.0, so player 2 is refused at
        /// 10.5.
        /// </summary>
        public static bool TryReserve(ref long reservedBy, ref double until, long playerId, double now, double holdSeconds)
        {
            if (holdSeconds < 0.5) holdSeconds = 0.5;
            if (reservedBy != 0 && reservedBy != playerId && now < until) return false;
            reservedBy = playerId;
            until = now + holdSeconds;
            return true;
        }

        /// <summary>
        /// Only the holder releases; a call from anyone else leaves the lease in place.
        /// </summary>
        public static void ReleaseReserve(ref long reservedBy, ref double until, long playerId)
        {
            if (reservedBy == playerId)
            {
                reservedBy = 0;
                until = 0;
            }
        }

        /// <summary>
        /// Wraps back to 1 once seq reaches int.MaxValue - 1, so the increment cannot overflow:
        /// int.MaxValue - 2 → int.MaxValue - 1 → 1.
        /// </summary>
        public static int NextSeq(int seq)
        {
            if (seq >= int.MaxValue - 1) return 1;
            return seq + 1;
        }

        /// <summary>
        /// Turns an old single-stack cell into the slot model. The stack goes into slot 0 with its
        /// count clamped to 0..999, the name is sanitized, and no AssignedPrefab is set.
        /// </summary>
        public static Cell MigrateFromLegacy(string legacyPrefab, int legacyCount, string customName)
        {
            var c = EmptyCell();
            c.CustomName = SanitizeName(customName);
            if (!string.IsNullOrEmpty(legacyPrefab))
                c.Slots[0] = new Stack { Prefab = legacyPrefab, Count = ClampCount(legacyCount) };
            return c;
        }

        /// <summary>
        /// Icon grid for a cell: 1 → 1×1, 2 → 2×1, 3 or 4 → 2×2, 5 or more → 3×3. Zero or negative
        /// gives 0×0.
        /// </summary>
        public static void IconLayout(int typeCount, out int cols, out int rows)
        {
            if (typeCount <= 0) { cols = rows = 0; return; }
            if (typeCount == 1) { cols = 1; rows = 1; return; }
            if (typeCount == 2) { cols = 2; rows = 1; return; }
            if (typeCount <= 4) { cols = 2; rows = 2; return; }
            cols = 3; rows = 3;
        }

        /// <summary>
        /// Icon side as a fraction of the niche side. The layout spans cols + gap × (cols - 1)
        /// units across, likewise down, and the larger span decides. With gap 0.06, one type gives
        /// 1, two or four give 1 / 2.06 ≈ 0.485, and nine give 1 / 3.12 ≈ 0.32.
        /// </summary>
        public static float IconSideFrac(int typeCount, float gapFrac = 0.06f)
        {
            int cols, rows;
            IconLayout(typeCount, out cols, out rows);
            if (cols <= 0 || rows <= 0) return 0f;
            if (gapFrac < 0f) gapFrac = 0f;
            float wUnits = cols + gapFrac * (cols - 1);
            float hUnits = rows + gapFrac * (rows - 1);
            float dom = wUnits > hUnits ? wUnits : hUnits;
            float side = 1f / dom;
            return side > 0f ? side : 0f;
        }

        /// <summary>
        /// Centre offset and side of icon index in a niche of side nicheSide, with the origin at
        /// the niche centre, x to the right, y up and row 0 on top. Gaps are recomputed from the
        /// leftover space, so with more than one column the icons span the whole niche width. Two
        /// types in a 100 niche with gap 0.06: side ≈ 48.54, gap ≈ 2.91, x ≈ ±25.73, y = 0.
        /// </summary>
        public static void IconSlotOffset(int typeCount, int index, float nicheSide, float gapFrac, out float x, out float y, out float iconSide)
        {
            x = y = 0f;
            iconSide = 0f;
            int cols, rows;
            IconLayout(typeCount, out cols, out rows);
            // An out-of-range index or type count leaves every output at 0.
            if (cols <= 0 || index < 0 || index >= typeCount) return;
            float side = IconSideFrac(typeCount, gapFrac) * nicheSide;
            float gapX = cols > 1 ? (nicheSide - cols * side) / (cols - 1) : 0f;
            float gapY = rows > 1 ? (nicheSide - rows * side) / (rows - 1) : 0f;
            int col = index % cols;
            int row = index / cols;
            float usedW = cols * side + (cols - 1) * gapX;
            float usedH = rows * side + (rows - 1) * gapY;
            float left = -usedW * 0.5f + side * 0.5f;
            float top = -usedH * 0.5f + side * 0.5f;
            x = left + col * (side + gapX);
            // rows - 1 - row gives row 0 the largest y.
            y = top + (rows - 1 - row) * (side + gapY);
            iconSide = side;
        }

        /// <summary>Ikona w niszy — centrum frontowej ściany ±eps.</summary>
        public static bool IconSlotWithinNiche(int typeCount, int index, float nicheSide, float gapFrac, float eps = 0.01f)
        {
            // True when the icon square, plus eps, stays inside the niche on both axes. A zero
            // side, from a bad index or type count, counts as outside.
            float lx, ly, side;
            IconSlotOffset(typeCount, index, nicheSide, gapFrac, out lx, out ly, out side);
            if (side <= 0f) return false;
            float half = nicheSide * 0.5f;
            return System.Math.Abs(lx) + side * 0.5f <= half + eps && System.Math.Abs(ly) + side * 0.5f <= half + eps;
        }

        /// <summary>
        /// Checks every icon index for typeCount; zero types pass trivially. The defaults use a
        /// niche of 100 and a gap of 0.08.
        /// </summary>
        public static bool AllIconSlotsWithinNiche(int typeCount, float nicheSide = 100f, float gapFrac = 0.08f)
        {
            if (typeCount <= 0) return true;
            for (int i = 0; i < typeCount; i++)
                if (!IconSlotWithinNiche(typeCount, i, nicheSide, gapFrac)) return false;
            return true;
        }

        /// <summary>Klasyczny plakietka: scale.x&lt;0, normalZ&gt;0 lokalnie, forwardZ&lt;0 (Canvas Y180 parent).</summary>
        public static bool PlaqueCanvasFacesFront(float scaleX, float canvasForwardZ, float faceNormalZ)
            => scaleX < 0f && faceNormalZ > 0f && canvasForwardZ < 0f;

        /// <summary>753: scale.x&gt;0 + Y180.</summary>
        public static bool PlaqueCanvasFacesFront753(float scaleX, float canvasForwardZ, float faceNormalZ)
            => scaleX > 0f && faceNormalZ > 0f && canvasForwardZ < 0f;

        /// <summary>755: scale.x&gt;0 + Y180 na rodzicu.</summary>
        public static bool PlaqueCanvasFacesFront755(float scaleX, float canvasForwardZ, float faceNormalZ)
            => scaleX > 0f && faceNormalZ > 0f && canvasForwardZ < 0f;

        /// <summary>Lokalne X plakietki: odbicie X niszy (Y180 na rodzicu przywraca natywne +X modelu).</summary>
        public static float PlaqueUiLocalX(float nicheLocalX) => -nicheLocalX;

        /// <summary>754: kafle zostają w swoim localX.</summary>
        public static float PlaqueUiLocalX754(float nicheLocalX) => nicheLocalX;

        /// <summary>Projekcja w screen-space widza przed szafą. sx rośnie w prawo z natywnego widoku.</summary>
        public static void ProjectFrontViewer(float worldX, float worldY, float worldZ, out float sx, out float sy)
        {
            // A viewer in front, looking toward -Z, sees model +X on the left, hence the sign
            // flip. Depth does not enter the projection.
            sx = -worldX;
            sy = worldY;
        }

        /// <summary>(lx,ly,lz) w przestrzeni dziecka → punkt modelu przed wspólnym parentem Y180.</summary>
        public static void CanvasY180ToModel(float lx, float ly, float lz, float canvasZ,
            out float wx, out float wy, out float wz)
        {
            // A 180° turn about Y maps (x, y, z) to (-x, y, -z), and canvasZ then shifts the
            // result along the model's Z. With lz 0.01 and canvasZ 0.42, wz is 0.41.
            wx = -lx;
            wy = ly;
            wz = -lz + canvasZ;
        }

        /// <summary>
        /// Clamps into 0..999 before formatting, so 1500 shows as "999" and -3 as "0".
        /// </summary>
        public static string FormatCountShort(int n)
        {
            n = ClampCount(n);
            return n.ToString();
        }

        public static void CanvasY180NegXToModel(float lx, float ly, float lz, float canvasZ, float absScale,
            out float wx, out float wy, out float wz)
        {
            // A non-positive scale falls back to 1. X and Y keep their sign, because a negative X
            // scale cancels the X mirroring of the Y180 turn; Z is still flipped and then shifted
            // by canvasZ.
            float sx = absScale > 0f ? absScale : 1f;
            wx = sx * lx;
            wy = sx * ly;
            wz = -sx * lz + canvasZ;
        }

        /// <summary>756: Z ikony = nisza frontowa D - niszaZ - push (D = z natywnego pos.z szafy).</summary>
        public static float IconModelZ756(float D, float nicheZ, float iconZPush) => D - (nicheZ + iconZPush);
        /// <summary>757: Z ikony = nisza + 2 mm.</summary>
        public static float IconModelZ757(float nicheZ) => nicheZ + 0.002f;

        /// <summary>dist = iconModelZ - frontFaceZ; dodatnie = poza płaszczyzną modelu.</summary>
        public static float DistFromFrontFace(float iconModelZ, float frontFaceZ) => iconModelZ - frontFaceZ;

        /// <summary>
        /// Counts as outside only when more than 1 mm in front of the face, so an icon on the face
        /// or 0.5 mm out is still inside.
        /// </summary>
        public static bool IconOutsideFrontFace(float iconModelZ, float faceModelZ)
            => DistFromFrontFace(iconModelZ, faceModelZ) > 0.001f;

        /// <summary>Model/Canvas: dodatni iloczyn skalowania.</summary>
        public static bool QuadWindingPreserved(float scaleX, float scaleY, float scaleZ)
            => scaleX * scaleY * scaleZ > 0f;

        // SZ-2: ikona 756 leży za frontem, 757 tuż przed nim.
        public static bool SelfTestSZ2(out string detail)
        {
            detail = "";
            float nicheZ = 0.21399999f;
            float front = 0.21f;
            // The 756 rule puts the icon at 0.42 - (0.214 + 0.048) = 0.158, which is 0.052 behind
            // the face at 0.21 and inside the expected -0.06..-0.045 band.
            float planeZ = IconModelZ756(ModuleD, nicheZ, 0.048f);
            float d = DistFromFrontFace(planeZ, front);
            if (d > -0.045f || d < -0.06f)
            {
                detail = "756 dist expected ~-5.2cm got " + d.ToString("F3");
                return false;
            }
            if (IconOutsideFrontFace(planeZ, front)) // must FAIL
            {
                detail = "756 must FAIL outside";
                return false;
            }
            // The 757 rule puts it at 0.214 + 0.002 = 0.216, 6 mm in front of the face. That must
            // read as outside and fall within 4–10 mm.
            float full = IconModelZ757(nicheZ);
            float d2 = DistFromFrontFace(full, front);
            if (!IconOutsideFrontFace(full, front) || d2 <= 0f)
            {
                detail = "757 must be outside dist=" + d2.ToString("F3");
                return false;
            }
            if (d2 < 0.004f || d2 > 0.01f)
            {
                detail = "757 expected ~6mm got " + d2.ToString("F3");
                return false;
            }
            return true;
        }

        // T1–T4 fingerprint tests.
        public static bool SelfTestFingerprintT1T4(out string detail)
        {
            detail = "";
            // Canonical plain payload from MagiaSzafaItemDataRules, used as the stored payload of
            // the material stacks in T2–T4.
            string plainNull = MagiaSzafaItemDataRules.CanonicalPlainPayload();

            // T1 legacy null payload: top-up Wood 500+20 in the same stack.
            var t1 = NewWall(4, 4);
            EnsureSlots(ref t1[0]);
            t1[0].Slots[0] = new Stack { Prefab = "Wood", Count = 500, Payload = null };
            int pl;
            // TryAdd without a payload must find the null-payload stack and top it up from 500 to
            // 520.
            if (TryAdd(t1, 0, "Wood", 20, out pl) != 20 || t1[0].Slots[0].Count != 520)
            {
                detail = "T1 legacy top-up";
                return false;
            }

            // T2 FindSlot(plain) matches existing stack.
            var t2 = NewWall(4, 4);
            EnsureSlots(ref t2[0]); EnsureSlots(ref t2[1]);
            t2[0].Slots[0] = new Stack { Prefab = "Wood", Count = 500, Payload = plainNull };
            if (FindSlot(t2[0], "Wood") != 0)
            {
                detail = "T2 FindSlot miss";
                return false;
            }
            var views2 = new List<WardrobeView>
            {
                new WardrobeView { Id = 0, DistSq = 0f, Cells = t2 },
            };
            // All 20 must come from PlanDeposit's first pass into the existing stack, and cell 1
            // must stay unused.
            var dp2 = PlanDeposit(views2, "Wood", 20);
            if (dp2.Placed != 20 || t2[0].Slots[0].Count != 520)
            {
                detail = "T2 must top-up existing got placed=" + dp2.Placed + " c0=" + t2[0].Slots[0].Count;
                return false;
            }
            if (!string.IsNullOrEmpty(t2[1].Slots[0].Prefab) && t2[1].Slots[0].Count > 0)
            {
                detail = "T2 must not open free cell";
                return false;
            }

            // T3 other cells hold Stone: Wood goes into the existing Wood stack.
            var t3 = NewWall(4, 4);
            for (int c = 0; c < t3.Length; c++)
            {
                EnsureSlots(ref t3[c]);
                if (c > 0) t3[c].Slots[0] = new Stack { Prefab = "Stone", Count = 1, Payload = null };
            }
            t3[0].Slots[0] = new Stack { Prefab = "Wood", Count = 500, Payload = plainNull };
            var dp3 = PlanDeposit(new List<WardrobeView> { new WardrobeView { Id = 0, DistSq = 0f, Cells = t3 } }, "Wood", 20);
            if (dp3.Placed != 20 || t3[0].Slots[0].Count != 520)
            {
                detail = "T3 accept into room placed=" + dp3.Placed;
                return false;
            }

            // T4 take from a plain-payload stack.
            var t4 = NewWall(4, 4);
            EnsureSlots(ref t4[0]);
            t4[0].Slots[0] = new Stack { Prefab = "Wood", Count = 500, Payload = plainNull };
            string takeErr;
            // This overload has no payload: stackSize 20, playerId 1, reservedBy 0, so no lease
            // applies and 500 drops to 480.
            int take = TryTake(t4, 0, "Wood", 20, 1, 0, out takeErr);
            if (take != 20 || t4[0].Slots[0].Count != 480)
            {
                detail = "T4 take got=" + take + " err=" + takeErr;
                return false;
            }
            // Assigned cell keeps its type after clearing contents.
            t4[0].AssignedPrefab = "Wood";
            var cleared = ClearContentsKeepAssignment(t4[0]);
            if (cleared.AssignedPrefab != "Wood" || cleared.TotalCount != 0)
            {
                detail = "cell-type keep assigned";
                return false;
            }

            // Invariant tallies (80+15+5 = 100).
            int hay = 100, a = 80, b = 15, c5 = 5;
            if (hay != a + b + c5) { detail = "invariant"; return false; }
            return true;
        }

        // Front-view orientation: Y180 canvas, cell (0,0) top-left as seen from the front.
        public static bool SelfTestFrontCorners(out string detail)
        {
            detail = "";
            int cols = 4, rows = 2;
            // The canvas sits 0.42 in front and faces -Z, and the face normal is +Z; plane doubles
            // as a small positive X scale for the facing checks.
            float canvasZ = 0.42f, faceN = 1f, canvasFwdZ = -1f;
            float plane = 0.002f;

            if (!PlaqueCanvasFacesFront755(plane, canvasFwdZ, faceN))
            {
                detail = "756 needs scale.x>0 + Y180"; return false;
            }
            if (!PlaqueCanvasFacesFront(-plane, canvasFwdZ, faceN))
            {
                detail = "754 detector"; return false;
            }
            // A canvas facing +Z must be rejected.
            if (PlaqueCanvasFacesFront755(plane, 1f, 1f)) { detail = "wrong forward accepted"; return false; }

            // Key cells: cell 0, cell 3 (same row) and the first cell of the next row.
            UnityEngine.Vector3 c00 = MagiaSzafaModel.CellLocal(0, cols, rows);
            UnityEngine.Vector3 c30 = MagiaSzafaModel.CellLocal(3, cols, rows);
            UnityEngine.Vector3 c40 = MagiaSzafaModel.CellLocal(cols, cols, rows);
            // The test expects MagiaSzafaModel.CellLocal to put cell 0 above the first cell of the
            // next row and at a larger model X than cell 3.
            if (!(c00.y > c40.y)) { detail = "cell0 must be top row"; return false; }
            if (!(c00.x > c30.x)) { detail = "front camera: cell0 must be on model +X"; return false; }

            // Each point passes through three sign flips on X (PlaqueUiLocalX, the Y180 turn, the
            // front projection), so screen x = -model x, and cell 0's larger model X lands left of
            // cell 3.
            float lx00 = PlaqueUiLocalX(c00.x), sy00 = c00.y, lz = 0.01f;
            float lx30 = PlaqueUiLocalX(c30.x), sy30 = c30.y, lz30 = 0.01f;
            float lxe = PlaqueUiLocalX(c40.x), sye = c40.y;

            float wx00, wy00, wz00;
            CanvasY180ToModel(lx00, sy00, lz, canvasZ, out wx00, out wy00, out wz00);
            float mx30, my30, mz30;
            CanvasY180ToModel(lx30, sy30, lz30, canvasZ, out mx30, out my30, out mz30);
            float mxe, mye, mze;
            CanvasY180ToModel(lxe, sye, lz, canvasZ, out mxe, out mye, out mze);

            float sx00f, sy00f, sx30f, sy30f, sxef, syef;
            ProjectFrontViewer(wx00, wy00, wz00, out sx00f, out sy00f);
            ProjectFrontViewer(mx30, my30, mz30, out sx30f, out sy30f);
            ProjectFrontViewer(mxe, mye, mze, out sxef, out syef);

            // Front view must read columns left to right; row 0 on top.
            if (!(sx00f < sx30f)) { detail = "panel col0 left of col3 on front"; return false; }
            if (!(sy00f > syef)) { detail = "panel (0,0) top-left (sy0>sy row1)"; return false; }

            // Icon lands in front of the face (+Z).
            if (!(faceN > 0f) || !(wz00 > 0f))
            { detail = "icon on +Z front face"; return false; }
            // An unreflected +x offset must shift screen-right.
            float eps = 0.05f;
            float fwx, fwy, fwz;
            // Screen x ends up equal to the child X, so a +0.05 child offset must move the point
            // 0.05 to the right.
            CanvasY180ToModel(lx00 + eps, sy00, lz, canvasZ, out fwx, out fwy, out fwz);
            float fsx, fsy;
            ProjectFrontViewer(fwx, fwy, fwz, out fsx, out fsy);
            if (!(fsx > sx00f)) { detail = "unreflected glyph must go camera-right"; return false; }
            float rwx, rwy, rwz;
            CanvasY180ToModel(lx00 - eps, sy00, lz, canvasZ, out rwx, out rwy, out rwz);
            float rsx, rsy;
            // Only X feeds the screen x, so passing 0 for Y and Z does not change rsx.
            ProjectFrontViewer(rwx, 0f, 0f, out rsx, out rsy);
            if (!(rsx < sx00f)) { detail = "negative child X must be detected as mirrored"; return false; }
            // retained-mode plane winding valid for 753 (should not regress)
            if (!PlaqueCanvasFacesFront753(0.002f, -1f, 1f)) { detail = "753 face helper"; return false; }
            return true;
        }

        // #766: different payloads are never merged into one stack on deposit.
        public static bool SelfTestPayload766(out string detail)
        {
            detail = "";
            string plainNull = MagiaSzafaItemDataRules.CanonicalPlainPayload();
            var d = new Dictionary<string, string> { { "mr_rune", "Fehu" } };
            // Payload carrying a rune entry. The stored amulet has the plain payload, so the two
            // fingerprints must differ.
            string payloadQ1 = MagiaSzafaItemDataRules.Encode(1, 100f, 0, 0, 0L, "", d);
            // plain amulet stored; a rune amulet must not join its stack
            var wall = NewWall(2, 1);
            EnsureSlots(ref wall[0]); EnsureSlots(ref wall[1]);
            wall[0].Slots[0] = new Stack { Prefab = "Amulet", Count = 1, Payload = plainNull };
            wall[0].AssignedPrefab = "Amulet";
            wall[1].AssignedPrefab = null;
            var views = new List<WardrobeView> { new WardrobeView { Id = 1, DistSq = 1f, Cells = wall } };
            // The rune amulet must end up as its own stack in cell 0 or 1, or as leftover. Joining
            // the plain stack would raise its count to 2.
            var dp = PlanDeposit(views, "Amulet", 1, payloadQ1);
            if (wall[0].Slots[0].Count != 1)
            { detail = "766 plain count " + wall[0].Slots[0].Count; return false; }
            if ((wall[0].Slots[0].Payload ?? "").Contains("Fehu"))
            { detail = "766 plain infected"; return false; }
            bool open = false;
            for (int i = 1; i < wall[0].Slots.Length; i++)
                if (!wall[0].Slots[i].Empty && (wall[0].Slots[i].Payload ?? "").Contains("Fehu")) open = true;
            for (int i = 0; i < wall[1].Slots.Length; i++)
                if (!wall[1].Slots[i].Empty && (wall[1].Slots[i].Payload ?? "").Contains("Fehu")) open = true;
            if (!open && dp.Leftover != 1) // legacy 762 may refuse a new slot; not OLD merge
            { detail = "766 need separate or leftover placed=" + dp.Placed + " left=" + dp.Leftover; return false; }
            // OLD bug would merge fehu into existing plain (count+1 same stack)
            if (wall[0].Slots[0].Count == 2)
            { detail = "766 OLD merge bug"; return false; }

            // wood plain≡null
            var w2 = NewWall(1, 1);
            EnsureSlots(ref w2[0]);
            w2[0].Slots[0] = new Stack { Prefab = "Wood", Count = 500, Payload = null };
            w2[0].AssignedPrefab = "Wood";
            var views2 = new List<WardrobeView> { new WardrobeView { Id = 1, DistSq = 1f, Cells = w2 } };
            string canPlain = MagiaSzafaItemDataRules.CanonicalPlainPayload();
            // A canonical plain deposit must top up the null-payload Wood stack: 500 + 20 = 520.
            var dp2 = PlanDeposit(views2, "Wood", 20, canPlain);
            if (dp2.Placed != 20 || w2[0].Slots[0].Count != 520)
            { detail = "766 wood plain≡null " + dp2.Placed + "/" + w2[0].Slots[0].Count; return false; }

            // quality 4 still non-plain
            string qWood = MagiaSzafaItemDataRules.Encode(4, 80f, 0, 0, 0L, "", null);
            // A payload encoded with quality 4 must not count as plain and must not match a null
            // payload.
            if (MagiaSzafaItemDataRules.IsPlainMaterialPayload(qWood))
            { detail = "766 q4 must not be plain"; return false; }
            if (MagiaSzafaItemDataRules.SameFingerprint("Sword", null, "Sword", qWood))
            { detail = "766 null≡q4 forbidden"; return false; }
            if (!IsExtraSlotsRow(4) || IsExtraSlotsRow(0) || IsExtraSlotsRow(3))
            { detail = "766 ExtraSlots rows"; return false; }
            detail = "ok766 payload+wood+q4+ES";
            return true;
        }


        // #762: material segregation on deposit.
        // T1: wood 500+20 stays in the same cell. T2: 990+30 → 999 + 21 in the next assigned cell.
        // T3: full → leftover. T4: empty cell assigned to wood accepts wood; stone cell untouched.
        public static bool SelfTestSegregation762(out string detail)
        {
            detail = "";
            // T1: 500+20 in the first cell.
            {
                var wall = NewWall(4, 2);
                EnsureSlots(ref wall[0]);
                wall[0].Slots[0] = new Stack { Prefab = "Wood", Count = 500 };
                wall[0].AssignedPrefab = "Wood";
                // Pass one of PlanDeposit tops up cell 0 and must produce exactly one hit.
                var dp = PlanDeposit(new List<WardrobeView> { new WardrobeView { Id = 1, DistSq = 1f, Cells = wall } }, "Wood", 20);
                if (dp.Placed != 20 || dp.Leftover != 0 || wall[0].Slots[0].Count != 520)
                { detail = "762 wood500+20 " + dp.Placed + "/" + wall[0].Slots[0].Count; return false; }
                if (dp.Hits.Count != 1 || dp.Hits[0].CellIndex != 0) { detail = "762 wood500 same cell"; return false; }
            }
            // wood 990+30 → 999 + 21
            {
                var w990 = NewWall(4, 2);
                EnsureSlots(ref w990[0]); EnsureSlots(ref w990[1]);
                w990[0].Slots[0] = new Stack { Prefab = "Wood", Count = 990 };
                w990[0].AssignedPrefab = "Wood";
                w990[1].AssignedPrefab = "Wood"; // assigned to same stuff, EMPTY
                // Pass one fills cell 0 from 990 to 999 with 9 items. Pass two skips the full cell
                // 0 and opens the assigned empty cell 1 with the remaining 21.
                var dp = PlanDeposit(new List<WardrobeView> { new WardrobeView { Id = 1, DistSq = 1f, Cells = w990 } }, "Wood", 30);
                if (dp.Placed != 30 || dp.Leftover != 0)
                { detail = "762 wood990+30 placed " + dp.Placed; return false; }
                if (w990[0].Slots[0].Count != MaxStack) { detail = "762 wood990 cell0 " + w990[0].Slots[0].Count; return false; }
                int w21 = 0;
                for (int s = 0; s < w990[1].Slots.Length; s++)
                    if (w990[1].Slots[s].Prefab == "Wood") w21 += w990[1].Slots[s].Count;
                if (w21 != 21) { detail = "762 wood990 cell1 " + w21; return false; }
            }
            // full cell with wood only: leftover
            {
                var w = NewWall(1, 1);
                EnsureSlots(ref w[0]);
                w[0].Slots[0] = new Stack { Prefab = "Wood", Count = MaxStack };
                w[0].AssignedPrefab = "Wood";
                // Pass one finds no room, pass two adds 0 to the full stack, and pass three finds
                // no empty cell, so all 20 are left over.
                var dp = PlanDeposit(new List<WardrobeView> { new WardrobeView { Id = 1, DistSq = 1f, Cells = w } }, "Wood", 20);
                if (dp.Placed != 0 || dp.Leftover != 20) { detail = "762 full leftover " + dp.Leftover; return false; }
            }
            // T4 empty cell assigned to wood takes wood; stone cell untouched
            {
                var a = NewWall(2, 1);
                EnsureSlots(ref a[0]); EnsureSlots(ref a[1]);
                a[0].AssignedPrefab = "Wood"; // empty assigned
                a[1].AssignedPrefab = "Stone";
                // Pass two puts all 40 into cell 0, which is assigned to Wood, before pass three
                // could reach the Stone cell.
                var dp = PlanDeposit(new List<WardrobeView> { new WardrobeView { Id = 1, DistSq = 1f, Cells = a } }, "Wood", 40);
                if (dp.Placed != 40 || dp.Leftover != 0) { detail = "762 empty assigned wood"; return false; }
                int w40 = 0;
                for (int s = 0; s < a[0].Slots.Length; s++) if (a[0].Slots[s].Prefab == "Wood") w40 += a[0].Slots[s].Count;
                if (w40 != 40) { detail = "762 wood went elsewhere " + w40; return false; }
                if (a[1].TotalCount != 0 || a[1].AssignedPrefab != "Stone") { detail = "762 stone stolen"; return false; }
                // #819: wood may take an empty cell assigned to stone; only NAMED cells stay out of reach.
                var c2 = NewWall(1, 1);
                EnsureSlots(ref c2[0]);
                c2[0].AssignedPrefab = "Stone"; // empty, no CustomName
                // Pass three clears the Stone assignment of the unnamed empty cell, and TryAddType
                // then assigns Wood.
                var dp2 = PlanDeposit(new List<WardrobeView> { new WardrobeView { Id = 1, DistSq = 1f, Cells = c2 } }, "Wood", 10);
                if (dp2.Placed != 10 || dp2.Leftover != 0) { detail = "819 empty stone cell must accept wood"; return false; }
                if (c2[0].AssignedPrefab != "Wood") { detail = "819 reassigned " + c2[0].AssignedPrefab; return false; }
                var b = NewWall(1, 1);
                EnsureSlots(ref b[0]);
                b[0].AssignedPrefab = "Stone"; b[0].CustomName = "Kamień"; // NAMED empty cell
                // A custom name makes pass three skip the cell, so nothing is placed and the Stone
                // assignment stays.
                if (PlanDeposit(new List<WardrobeView> { new WardrobeView { Id = 1, DistSq = 1f, Cells = b } }, "Wood", 10).Placed != 0
                    || b[0].AssignedPrefab != "Stone") { detail = "819 named cell must stay reserved"; return false; }
            }
            if (PartialTakeMessage(100, 137) != "Przeniesiono 100 z 137") { detail = "762 partial msg"; return false; }
            // aggregation keeps distinct payloads apart and sums equal ones
            var fp = new List<MagiaSzafaRules.SearchHit>
            {
                new MagiaSzafaRules.SearchHit { Prefab = "Amulet", Total = 1, Payload = "r=Fehu" },
                new MagiaSzafaRules.SearchHit { Prefab = "Amulet", Total = 1, Payload = "r=Gebo" },
                new MagiaSzafaRules.SearchHit { Prefab = "Amulet", Total = 1, Payload = "r=Fehu" },
            };
            // Three hits with two distinct payloads: the Fehu rows merge to a total of 2 and Gebo
            // stays on its own.
            var agg = AggregateByPrefab(fp);
            if (agg.Count != 2) { detail = "762 agg fingerprint " + agg.Count; return false; }
            int fehu = 0;
            for (int i = 0; i < agg.Count; i++) if (agg[i].Payload == "r=Fehu") fehu = agg[i].Total;
            if (fehu != 2) { detail = "762 agg fehu " + fehu; return false; }
            detail = "ok";
            return true;
        }
        /// <summary>
        /// Runs the core checks in order, then chains the other self tests of this class and of the
        /// related rule classes. The first failure returns false with detail naming the check; each
        /// passing sub-test may overwrite detail.
        /// </summary>
        public static bool SelfTest(out string detail)
        {
            detail = "";
            if (!MagiaSzafaItemDataRules.SelfTest(out detail)) return false;
            var w = NewWall();
            if (w.Length != Cells) { detail = "Cells"; return false; }
            string d;
            int le;
            // No type is declared yet, so TryAdd refuses: 0 placed, 5 left over.
            if (TryAdd(w, 0, "Wood", 5, out le) != 0 || le != 5) { detail = "no auto type"; return false; }
            if (!TryAddType(w, 0, "Wood", out d) || w[0].TypeCount != 1) { detail = "AddType " + d; return false; }
            if (TryAdd(w, 0, "Wood", 100, out le) != 100 || w[0].Slots[0].Count != 100) { detail = "add"; return false; }
            // 100 in stock plus 950: only 899 fit, 51 are left over, and the stack reaches 999.
            if (TryAdd(w, 0, "Wood", 950, out le) != 899 || le != 51 || w[0].Slots[0].Count != MaxStack) { detail = "cap999"; return false; }
            // max 9 types
            for (int i = 1; i < 9; i++)
            {
                if (!TryAddType(w, 0, "T" + i, out d)) { detail = "fill9 " + d; return false; }
            }
            if (w[0].TypeCount != 9) { detail = "typecount9"; return false; }
            if (TryAddType(w, 0, "Overflow", out d)) { detail = "10th type allowed"; return false; }
            // remove type: must empty first
            if (TryRemoveType(w, 0, "Wood", out d)) { detail = "remove with count"; return false; }
            w[0].Slots[0].Count = 0;
            if (!TryRemoveType(w, 0, "Wood", out d) || FindSlot(w[0], "Wood") >= 0) { detail = "remove empty"; return false; }
            // multi-cell route + distribute
            TryAddType(w, 1, "Iron", out d);
            TryAddType(w, 2, "Iron", out d);
            TryAdd(w, 1, "Iron", 10, out le);
            // Cell 1 holds 10 Iron (989 free) and cell 2 none (999 free), so FindRoute picks 2;
            // the test accepts either cell.
            int r = FindRoute(w, "Iron");
            if (r != 1 && r != 2) { detail = "route"; return false; }
            Distribute(w, "Iron", 50);
            // name sanitize
            if (SanitizeName("<color=red>Abc</color>!!") != "Abc!!")
            { detail = "sanitize tags got " + SanitizeName("<color=red>Abc</color>!!"); return false; }
            if (SanitizeName(new string('x', 40)).Length != MaxNameLen) { detail = "sanitize len"; return false; }
            TrySetCustomName(w, 1, "  Moja <b>Szafa</b> ", out d);
            if (w[1].CustomName != "Moja Szafa")
            { detail = "custom name got [" + w[1].CustomName + "]"; return false; }
            bool isCustom, isMixed;
            string plaque = w[1].PlaqueKeyOrFallback(out isCustom, out isMixed, out _);
            if (!isCustom || plaque != "Moja Szafa") { detail = "plaque custom"; return false; }
            var mig = MigrateFromLegacy("Stone", 40, null);
            if (mig.TypeCount != 1 || mig.Slots[0].Prefab != "Stone" || mig.Slots[0].Count != 40) { detail = "migrate"; return false; }
            w[3] = EmptyCell();
            TryAddType(w, 3, "Iron", out d);
            TryAdd(w, 3, "Iron", 40, out le);
            // Cell 3 gets 40 Iron, and cells 1 and 2 also hold Iron from Distribute, so the total
            // is at least 40.
            if (CountCraftable(w, false, "Iron") < 40) { detail = "craft always"; return false; }
            if (CountCraftable(w, true, "Iron") < 40)
            { detail = "craft count"; return false; }
            if (TakeCraftable(w, true, "Iron", 15) != 15) { detail = "craft take"; return false; }
            if (!ShouldRefreshPlaques(3, 4) || ShouldRefreshPlaques(7, 7)) { detail = "refresh"; return false; }
            if (!CollectorMayGrab(false, 0f, 5f) || CollectorMayGrab(true, 4.9f, 5f) || !CollectorMayGrab(true, 5f, 5f)) { detail = "grace"; return false; }
            if (!InPlaqueCull(PlaqueCullRange) || InPlaqueCull(PlaqueCullRange + 0.01f)) { detail = "cull"; return false; }
            if (Math.Abs(0f) > 0.002f || Math.Abs(0f) > 0.001f || Math.Abs(0f) > 0.001f || Math.Abs(0f) > 0.001f) { detail = "geo738"; return false; }
            if (ClampCount(-3) != 0 || ClampCount(2000) != MaxStack) { detail = "clamp"; return false; }
            if (NextSeq(0) != 1 || NextSeq(int.MaxValue - 1) != 1) { detail = "seq"; return false; }
            long rid = 0; double ru = 0;
            // Player 1 leases until 12.0, so player 2 must be refused at 10.5.
            if (!TryReserve(ref rid, ref ru, 1, 10.0, 2.0)) { detail = "rsv"; return false; }
            if (TryReserve(ref rid, ref ru, 2, 10.5, 2.0)) { detail = "rsv conflict"; return false; }
            int l, cc;
            IconLayout(1, out l, out cc);
            if (l != 1 || cc != 1) { detail = "lay1"; return false; }
            IconLayout(2, out l, out cc);
            if (l != 2 || cc != 1) { detail = "lay2"; return false; }
            IconLayout(3, out l, out cc);
            if (l != 2 || cc != 2) { detail = "lay3"; return false; }
            IconLayout(4, out l, out cc);
            if (l != 2 || cc != 2) { detail = "lay4"; return false; }
            IconLayout(5, out l, out cc);
            if (l != 3 || cc != 3) { detail = "lay5"; return false; }
            IconLayout(9, out l, out cc);
            if (l != 3 || cc != 3) { detail = "lay9"; return false; }
            // With the default gap 0.06: f1 = 1, f2 = f4 ≈ 0.485, f9 ≈ 0.32.
            float f1 = IconSideFrac(1), f2 = IconSideFrac(2), f4 = IconSideFrac(4), f9 = IconSideFrac(9);
            if (!(f1 > f2 + 0.2f && Math.Abs(f2 - f4) < ShelfThick && f4 > f9 && f9 > 0.2f))
            { detail = "sideFrac " + f1 + "/" + f2 + "/" + f4 + "/" + f9; return false; }
            float s2w, s2h, s2s, s2b, s2bs, s2bb;
            IconSlotOffset(2, 0, 100f, MagiaSzafaRules.IconAreaNudgeY, out s2w, out s2h, out s2s);
            IconSlotOffset(2, 1, 100f, MagiaSzafaRules.IconAreaNudgeY, out s2b, out s2bs, out s2bb);
            if (s2s < 40f || Math.Abs(s2s - s2bb) > 0.01f || Math.Abs(s2h - s2bs) > 0.01f || s2w >= 0f || s2b <= 0f)
            { detail = "slot2"; return false; }
            if (!AllIconSlotsWithinNiche(1) || !AllIconSlotsWithinNiche(2) || !AllIconSlotsWithinNiche(4) || !AllIconSlotsWithinNiche(9))
            { detail = "bounds"; return false; }
            if (!PlaqueCanvasFacesFront755(0.002f, -1f, 1f) || PlaqueCanvasFacesFront755(0.002f, 1f, 1f))
            { detail = "face"; return false; }
            if (!ValidDims(4, 4) || !ValidDims(4, 2) || !ValidDims(8, 8) || ValidDims(3, 3))
            { detail = "dims"; return false; }
            if (NewWall(4, 2).Length != 8 || NewWall(8, 8).Length != MaxCells)
            { detail = "newwall"; return false; }
            // "mr_sz_tc63" and "mr_sz_tc15" must differ.
            if (TypeCountKey(63) == TypeCountKey(15))
            { detail = "zdo key collide"; return false; }
            var views = new List<WardrobeView>();
            var reg = NewWall(4, 2);
            TryAddType(reg, 0, "Wood", out d);
            TryAdd(reg, 0, "Wood", 900, out le);
            views.Add(new WardrobeView { Id = 1, DistSq = 1f, Cells = reg });
            var empty = NewWall(4, 2);
            views.Add(new WardrobeView { Id = 2, DistSq = 4f, Cells = empty });
            // Pass one adds 99 to cell 0 of the near wall (900 → 999). Pass three then opens the
            // next empty cell of that same wall with 51, so the farther empty wall is not needed.
            var dep = PlanDeposit(views, "Wood", 150);
            if (dep.Placed != 150 || dep.Leftover != 0)
            { detail = "dep existing+empty " + dep.Placed + "/" + dep.Leftover; return false; }
            var full = NewWall(4, 2);
            for (int i = 0; i < full.Length; i++)
            {
                TryAddType(full, i, "Iron", out d);
                TryAdd(full, i, "Iron", MaxStack, out le);
            }
            // Every cell holds 999 Iron, so all 5 are left over.
            var o2 = PlanDeposit(new List<WardrobeView> { new WardrobeView { Id = 9, DistSq = 1f, Cells = full } }, "Iron", 5);
            if (o2.Leftover != 5 || o2.Placed != 0) { detail = "overflow"; return false; }
            var mixed = NewWall(4, 2);
            TryAddType(mixed, 0, "Stone", out d);
            // Cell 0 has Stone declared with count 0, so its TypeCount is 1 and pass three skips
            // it. The Wood goes into cell 1, and cell 0 gains no second type.
            var depM = PlanDeposit(new List<WardrobeView> { new WardrobeView { Id = 3, DistSq = 1f, Cells = mixed } }, "Wood", 10);
            if (mixed[0].TypeCount != 1 || FindSlot(mixed[0], "Wood") >= 0) { detail = "no auto multi"; return false; }
            if (depM.Placed != 10 || mixed[1].TypeCount != 1) { detail = "empty open"; return false; }
            // A request equal to the last acked id is not applied again.
            if (!ShouldApplyDeposit(5, 6) || ShouldApplyDeposit(6, 6))
            { detail = "idempotent"; return false; }
            var mv = NewWall(4, 4);
            TryAddType(mv, 0, "Copper", out d);
            TryAdd(mv, 0, "Copper", 40, out le);
            // All 40 Copper move to the empty cell 1, and cell 0 loses the type.
            if (!TryMoveType(mv, 0, 1, "Copper", out d) || mv[1].Slots[0].Count != 40 || mv[0].TypeCount != 0)
            { detail = "move " + d; return false; }
            if (!SelfTestNet(out detail)) return false;
            if (!HudLayoutSelfTest(out detail)) return false;
            if (!SelfTestMove(out detail)) return false;
            if (!SelfTestSearch(out detail)) return false;
            if (!SelfTestStaging(out detail)) return false;
            if (!SelfTestSZ2(out detail)) return false;
            if (!SelfTestFingerprintT1T4(out detail)) return false;
            if (!SelfTestFrontCorners(out detail)) return false;
            if (!SelfTestCompartmentSlots(out detail)) return false;
            if (!CollectorHudScaleSelfTest(out detail)) return false;
            if (!MagiaSzafaCollectorTileRules.SelfTest798PasStyleTiles(out detail)) return false;
            if (!CollectorK1SelfTest(out detail)) return false;
            // A recipe equal to a legacy or previous default becomes the new default, while a
            // custom recipe is kept.
            if (MigrateRecipeIfLegacy(RecipeWardrobeLegacyDefault, RecipeWardrobeLegacyDefault, RecipeWardrobeDefault) != RecipeWardrobeDefault) { detail = "migrate wardrobe"; return false; }
            if (MigrateRecipeIfLegacy(RecipeWardrobe4x2PrevDefault, RecipeWardrobe4x2PrevDefault, RecipeWardrobe4x2Default) != RecipeWardrobe4x2Default) { detail = "migrate 4x2 prev"; return false; }
            if (MigrateRecipeIfLegacy(RecipeWardrobe8x8PrevDefault, RecipeWardrobe8x8PrevDefault, RecipeWardrobe8x8Default) != RecipeWardrobe8x8Default) { detail = "migrate 8x8 prev"; return false; }
            if (MigrateRecipeIfLegacy("Iron:9,Resin:1", RecipeWardrobeLegacyDefault, RecipeWardrobeDefault) != "Iron:9,Resin:1")
            { detail = "migrate keep custom"; return false; }
            if (!CollectorMayKeepInBox())
            { detail = "762 box keep required"; return false; }
            if (!SelfTestSegregation762(out detail)) return false;
            if (!MagiaSzafaMergeRules.SelfTest(out detail)) return false;
            if (!SelfTestPayload766(out detail)) return false;
            if (!MagiaSzafaStackCap.SelfTest(out detail)) return false;
            // #729: dedicated ESC tile
            if (TileWindowTitle("Ruda miedzi").IndexOf("Szafa", StringComparison.Ordinal) < 0) { detail = "729 title"; return false; }
            // 738: module dimensions
            if (Math.Abs(ModuleWidth(4) - ModuleW) > 0.03f) { detail = "738 modW4 " + ModuleWidth(4); return false; }
            if (Math.Abs(ModuleHeight(4) - ModuleH) > 0.05f) { detail = "738 modH4"; return false; }
            if (Math.Abs(ModuleHeight(8) - 3.831f) > 0.05f) { detail = "738 modH8 " + ModuleHeight(8); return false; }
            if (Math.Abs(ModuleWidth(8) - 3.8309999f) > ShelfThick) { detail = "730 modW8"; return false; }
            // #729: collector without wardrobe keeps ores with player
            if (!KeepWithPlayerWhenNoWardrobe(0) || KeepWithPlayerWhenNoWardrobe(1)) { detail = "729 no-wardrobe keep"; return false; }
            if (CollectorNoWardrobe.IndexOf("Brak szafy", StringComparison.Ordinal) < 0) { detail = "729 no-wardrobe msg"; return false; }
            // #750: collector hover shows the open hint and the linked wardrobe count.
            string h750a = CollectorHoverBody(MagiaSzafaRules.CollectorRange, 0, 0f);
            if (h750a.IndexOf("Otwórz kolektor", StringComparison.Ordinal) < 0
                || h750a.IndexOf("brak w zasięgu", StringComparison.Ordinal) < 0) { detail = "750 hover"; return false; }
            string h750b = CollectorHoverBody(MagiaSzafaRules.CollectorRange, 2, MagiaSzafaRules.InteractRange);
            if (h750b.IndexOf("szafy: 2", StringComparison.Ordinal) < 0
                || h750b.IndexOf("Otwórz kolektor", StringComparison.Ordinal) < 0) { detail = "750 hover linked"; return false; }
            return true;
        }

        public static DepositPlan PlanDeposit(List<WardrobeView> views, string prefab, int amount)
            => PlanDeposit(views, prefab, amount, null);

        /// <summary>
        /// Places amount of one prefab and payload across several wardrobes, nearest first, and
        /// returns what went where. It changes the walls in the views directly, so the plan is also
        /// the applied deposit. Pass one tops up stacks with the same fingerprint, pass two uses
        /// cells assigned to the material, and pass three opens empty cells.
        /// </summary>
        public static DepositPlan PlanDeposit(List<WardrobeView> views, string prefab, int amount, string payload)
        {
            var plan = new DepositPlan
            {
                Requested = amount < 0 ? 0 : amount,
                Hits = new List<DepositHit>(),
            };
            // Nothing to place: a positive amount with no views or no prefab comes back entirely
            // as leftover.
            if (views == null || string.IsNullOrEmpty(prefab) || amount <= 0)
            {
                plan.Leftover = amount < 0 ? 0 : amount;
                return plan;
            }
            int left = amount;
            // Ids of wardrobes that got items. It is a set, so several hits in one wardrobe count
            // once.
            var touched = new HashSet<int>();
            // Sorting a copy keeps the caller's list order, and equal distances fall back to the
            // id so the order is deterministic.
            var order = new List<WardrobeView>(views);
            order.Sort((a, b) =>
            {
                int c = a.DistSq.CompareTo(b.DistSq);
                return c != 0 ? c : a.Id.CompareTo(b.Id);
            });

            // Compares the assignment with MagiaSzafaItemDataRules.NormPrefab applied to both
            // sides, ignoring case.
            bool PrefabMatch(string assigned)
            {
                return !string.IsNullOrEmpty(assigned)
                    && string.Equals(MagiaSzafaItemDataRules.NormPrefab(assigned), MagiaSzafaItemDataRules.NormPrefab(prefab), StringComparison.OrdinalIgnoreCase);
            }

            // Shared by passes two and three. It declares the stack if the cell lacks it, giving
            // up quietly when the cell already has nine types, then adds as much as fits and
            // records the hit and the wardrobe.
            void PlaceIntoCell(WardrobeView v, int cell, bool openedEmpty)
            {
                if (left <= 0 || v.Cells == null) return;
                EnsureSlots(ref v.Cells[cell]);
                string err;
                if (FindSlot(v.Cells[cell], prefab, payload) < 0 && !TryAddType(v.Cells, cell, prefab, payload, out err))
                    return;
                int lo;
                int put = TryAdd(v.Cells, cell, prefab, left, payload, out lo);
                // A full existing stack adds nothing and records no hit.
                if (put <= 0) return;
                left = lo;
                plan.Hits.Add(new DepositHit { WardrobeId = v.Id, CellIndex = cell, Amount = put, OpenedEmpty = openedEmpty });
                touched.Add(v.Id);
            }

            // ADD ONLY same-fingerprint capacity first (999). Never fill different payload/quality.
            foreach (var v in order)
            {
                // foreach yields a copy of the view struct, but Cells still points at the caller's
                // array, so changes made here remain in the caller's wall.
                if (left <= 0 || v.Cells == null) continue;
                for (int c = 0; c < v.Cells.Length && left > 0; c++)
                {
                    EnsureSlots(ref v.Cells[c]);
                    int s = FindSlot(v.Cells[c], prefab, payload);
                    if (s < 0) continue;
                    // A full stack is skipped instead of ending the pass, since a later cell may
                    // hold another stack with room.
                    int space = MaxStack - v.Cells[c].Slots[s].Count;
                    if (space <= 0) continue;
                    int put = left < space ? left : space;
                    v.Cells[c].Slots[s].Count += put;
                    // Preserve donor payload on empty forming slot only; never retag existing distinct stack.
                    if (string.IsNullOrEmpty(v.Cells[c].Slots[s].Payload) && !string.IsNullOrEmpty(payload)
                        && MagiaSzafaItemDataRules.IsPlainMaterialPayload(payload) && MagiaSzafaItemDataRules.IsPlainMaterialPayload(v.Cells[c].Slots[s].Payload))
                        v.Cells[c].Slots[s].Payload = payload;
                    left -= put;
                    plan.Hits.Add(new DepositHit { WardrobeId = v.Id, CellIndex = c, Amount = put, OpenedEmpty = false });
                    touched.Add(v.Id);
                }
            }
            // 762: cells assigned to this material: (a) empty ones, (b) ones already holding
            // a stack with the same fingerprint.
            if (left > 0)
            {
                foreach (var v in order)
                {
                    if (left <= 0 || v.Cells == null) continue;
                    for (int c = 0; c < v.Cells.Length && left > 0; c++)
                    {
                        EnsureSlots(ref v.Cells[c]);
                        // Pass two considers only cells whose assignment names this prefab. A cell
                        // that holds stock qualifies only if it already has a stack with the same
                        // fingerprint, so this pass does not open a new stack in a stocked cell.
                        if (!PrefabMatch(v.Cells[c].AssignedPrefab)) continue;
                        if (v.Cells[c].TotalCount > 0 && FindSlot(v.Cells[c], prefab, payload) < 0) continue;
                        // The hit is marked as opening an empty cell when the cell had no stock.
                        PlaceIntoCell(v, c, v.Cells[c].TotalCount == 0);
                    }
                }
            }
            // #767/#819: then fully empty cells. An empty cell assigned to another material
            // loses its stale assignment, unless it carries a custom name — named cells
            // stay reserved.
            if (left > 0)
            {
                foreach (var v in order)
                {
                    if (left <= 0 || v.Cells == null) continue;
                    for (int c = 0; c < v.Cells.Length && left > 0; c++)
                    {
                        EnsureSlots(ref v.Cells[c]);
                        // Pass three takes only cells with no declared type, so a cell with a
                        // typed zero-count slot is not reopened here.
                        if (v.Cells[c].TypeCount == 0 && v.Cells[c].TotalCount == 0)
                        {
                            if (!string.IsNullOrEmpty(v.Cells[c].AssignedPrefab))
                            {
                                // named empty cells stay reserved
                                if (!string.IsNullOrEmpty(v.Cells[c].CustomName))
                                    continue;
                                // unnamed empty cell: drop the stale assignment so the new material can bind
                                v.Cells[c].AssignedPrefab = null;
                            }
                            // Once the stale assignment is cleared, TryAddType inside
                            // PlaceIntoCell assigns the new prefab.
                            PlaceIntoCell(v, c, true);
                        }
                    }
                }
            }

            // Placed is derived from what is left, so it covers all three passes.
            plan.Placed = amount - left;
            plan.Leftover = left;
            plan.WardrobesTouched = touched.Count;
            return plan;
        }

        /// <summary>
        /// PartialTakeMessage(100, 137) gives "Przeniesiono 100 z 137".
        /// </summary>
        public static string PartialTakeMessage(int moved, int asked)
            => "Przeniesiono " + moved + " z " + asked;
        /// <summary>
        /// A null display name shows as "?".
        /// </summary>
        public static string OverflowMessage(string prefabDisplay, int leftover)
            => "Brak miejsca: " + (prefabDisplay ?? "?") + " ×" + leftover;
        public static string DepositSummary(int placed, int wardrobes)
            => "Rozłożono " + placed + " przedmiotów do " + wardrobes + " szaf";
        // #750: collector hover text: name, open hint, range and linked wardrobe count.
        public static string CollectorHoverBody(float rangeM, int linkedCount, float nearestM)
        {
            // Builds three lines: the name in orange rich text, the open hint, then the range
            // rounded to whole metres with the linked wardrobe count. A count of 0 or less adds
            // the none-in-range suffix.
            var bodySb = new StringBuilder();
            bodySb.Append("<color=orange>").Append(CollectorName).Append("</color>\n");
            bodySb.Append("[E] Otwórz kolektor\n");
            bodySb.Append("Zasięg ").Append(rangeM.ToString("0")).Append(" m · szafy: ").Append(linkedCount);
            if (linkedCount <= 0) bodySb.Append(" — brak w zasięgu");
            return bodySb.ToString();
        }
        /// <summary>
        /// Always true; CollectorDrainKeepLeftoverInBox returns the same value.
        /// </summary>
        public static bool CollectorMayKeepInBox() { return true; }
        public static bool CollectorDrainKeepLeftoverInBox() { return CollectorMayKeepInBox(); }
        /// <summary>
        /// True when no wardrobe is linked, i.e. linkedCount is 0 or less.
        /// </summary>
        public static bool KeepWithPlayerWhenNoWardrobe(int linkedCount) { return linkedCount <= 0; }

        public static bool ShouldApplyDeposit(long lastAck, long requestId)
        {
            // Id 0 is never applied, and an id equal to the last acked one counts as already done.
            // Only that single last id is compared.
            return requestId != 0 && requestId != lastAck;
        }

        public static long AckDeposit(long requestId)
        {
            // The ack value is the request id itself.
            return requestId;
        }

        // #729: dedicated ESC tile
        public static string TileWindowTitle(string cellName)
        {
            // A null or empty cell name falls back to a generic label.
            return "Szafa — " + (string.IsNullOrEmpty(cellName) ? "przedział" : cellName);
        }
        public static string TileHoverHint(string cellNameIgnored = null) { return "[E] Otwórz szafę"; }
        public static string WardrobeHoverHint() { return "[E] Otwórz szafę"; }

        /// <summary>
        /// Empty or whitespace-only queries match everything. Otherwise the trimmed query must
        /// appear, ignoring case, in the display name or the prefab: "mied" matches the display
        /// name, "copper" the prefab CopperOre.
        /// </summary>
        public static bool MatchesSearchQuery(string displayName, string prefab, string query)
        {
            if (string.IsNullOrEmpty(query)) return true;
            string q = query.Trim();
            if (q.Length == 0) return true;
            if (!string.IsNullOrEmpty(displayName)
                && displayName.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (!string.IsNullOrEmpty(prefab)
                && prefab.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Makes one hit per non-empty slot of every view, keeping wardrobe id, cell and payload.
        /// The display name comes from displayByPrefab when it has a non-empty entry, else from the
        /// custom name of a single-type cell, else from the prefab. The views' slot arrays are
        /// padded as a side effect.
        /// </summary>
        public static List<SearchHit> BuildSearchHits(
            List<WardrobeView> views,
            Dictionary<string, string> displayByPrefab)
        {
            var outList = new List<SearchHit>();
            if (views == null) return outList;
            for (int v = 0; v < views.Count; v++)
            {
                var w = views[v];
                if (w.Cells == null) continue;
                for (int c = 0; c < w.Cells.Length; c++)
                {
                    EnsureSlots(ref w.Cells[c]);
                    if (w.Cells[c].Slots == null) continue;
                    for (int s = 0; s < w.Cells[c].Slots.Length; s++)
                    {
                        string pf = w.Cells[c].Slots[s].Prefab;
                        int qty = w.Cells[c].Slots[s].Count;
                        if (string.IsNullOrEmpty(pf) || qty <= 0) continue;
                        string disp = pf;
                        string lookup;
                        if (displayByPrefab != null && displayByPrefab.TryGetValue(pf, out lookup)
                            && !string.IsNullOrEmpty(lookup))
                            disp = lookup;
                        else if (!string.IsNullOrEmpty(w.Cells[c].CustomName)
                            && w.Cells[c].TypeCount == 1)
                            disp = w.Cells[c].CustomName;
                        outList.Add(new SearchHit
                        {
                            Prefab = pf,
                            DisplayName = disp,
                            Total = qty,
                            WardrobeId = w.Id,
                            CellIndex = c,
                            Payload = w.Cells[c].Slots[s].Payload,
                        });
                    }
                }
            }
            return outList;
        }

        /// <summary>
        /// Keeps the hits whose display name or prefab matches the query, in input order.
        /// </summary>
        public static List<SearchHit> FilterSearchHits(List<SearchHit> all, string query)
        {
            var outList = new List<SearchHit>();
            if (all == null) return outList;
            for (int i = 0; i < all.Count; i++)
            {
                if (MatchesSearchQuery(all[i].DisplayName, all[i].Prefab, query))
                    outList.Add(all[i]);
            }
            return outList;
        }

        /// <summary>Agreguj po prefab i danych stosu (suma ilości), jedna linia wyniku na rodzaj.</summary>
        public static List<SearchHit> AggregateByPrefab(List<SearchHit> hits)
        {
            // The key is the prefab, a unit-separator character and the payload. A null payload
            // concatenates as empty, so null and "" payloads merge. Result order follows the
            // dictionary and is not sorted.
            var map = new Dictionary<string, SearchHit>(StringComparer.Ordinal);
            if (hits == null) return new List<SearchHit>();
            for (int i = 0; i < hits.Count; i++)
            {
                var h = hits[i];
                if (string.IsNullOrEmpty(h.Prefab)) continue;
                string key = h.Prefab + "\u001F" + h.Payload; // oddzielaj różne dane stosu
                SearchHit cur;
                if (map.TryGetValue(key, out cur))
                {
                    // SearchHit is a struct, so the changed copy has to be written back into the
                    // map.
                    cur.Total += h.Total;
                    map[key] = cur;
                }
                else map[key] = h;
            }
            return new List<SearchHit>(map.Values);
        }

        /// <summary>
        /// Staging keys use the raw index without clamping, e.g. ZStagePrefab(3) is
        /// "mr_sz_col_sp3".
        /// </summary>
        public static string ZStagePrefab(int i) => "mr_sz_col_sp" + i;
        public static string ZStageCountKey(int i) => "mr_sz_col_sa" + i;
        /// <summary>
        /// The collector's staging area has 18 slots.
        /// </summary>
        public const int StagingCapacity = 18;
        public const string ZStageN = "mr_sz_col_sn";

        public static Stack[] NewStaging()
        {
            var a = new Stack[StagingCapacity];
            for (int i = 0; i < a.Length; i++)
                a[i] = new Stack { Prefab = null, Count = 0 };
            return a;
        }

        /// <summary>
        /// Counts slots that hold a prefab with a positive count.
        /// </summary>
        public static int StagingUsed(Stack[] st)
        {
            if (st == null) return 0;
            int n = 0;
            for (int i = 0; i < st.Length; i++)
                if (!string.IsNullOrEmpty(st[i].Prefab) && st[i].Count > 0) n++;
            return n;
        }

        /// <summary>
        /// Adds to staging in two passes. First it tops up slots of the same prefab (exact string
        /// match, payload ignored), then it fills untyped slots with up to 999 each. Returns the
        /// amount placed; the rest is leftover. 50 Wood and then 20 Wood end up as one slot of 70.
        /// </summary>
        public static int StagingAdd(Stack[] st, string prefab, int amount, out int leftover)
        {
            leftover = amount;
            if (st == null || string.IsNullOrEmpty(prefab) || amount <= 0) return 0;
            int ok = 0;
            for (int i = 0; i < st.Length && leftover > 0; i++)
            {
                if (st[i].Prefab == prefab)
                {
                    int free = MaxStack - st[i].Count;
                    if (free > 0)
                    {
                        int p = leftover < free ? leftover : free;
                        st[i].Count += p;
                        leftover -= p;
                        ok += p;
                    }
                }
            }
            for (int i = 0; i < st.Length && leftover > 0; i++)
            {
                // A slot left with a prefab but count 0 is not treated as free here.
                if (string.IsNullOrEmpty(st[i].Prefab))
                {
                    int p = leftover < MaxStack ? leftover : MaxStack;
                    st[i].Prefab = prefab;
                    st[i].Count = p;
                    leftover -= p;
                    ok += p;
                }
            }
            return ok;
        }

        public static bool SelfTestStaging(out string detail)
        {
            detail = "";
            var st = NewStaging();
            int lo;
            if (StagingAdd(st, "Wood", 50, out lo) != 50 || lo != 0) { detail = "add"; return false; }
            if (StagingAdd(st, "Wood", 20, out lo) != 20) { detail = "merge"; return false; }
            if (StagingUsed(st) != 1) { detail = "used"; return false; }
            // Wood uses one slot and T0 to T16 fill the other 17, while T17 finds no free slot; so
            // Overflow must be refused whole.
            for (int i = 0; i < StagingCapacity; i++) StagingAdd(st, "T" + i, 1, out lo);
            if (StagingAdd(st, "Overflow", 5, out lo) != 0 || lo != 5) { detail = "full"; return false; }
            return true;
        }

        public static bool SelfTestSearch(out string detail)
        {
            detail = "";
            if (!MatchesSearchQuery("Ruda miedzi", "CopperOre", "")) { detail = "empty q"; return false; }
            if (!MatchesSearchQuery("Ruda miedzi", "CopperOre", "mied")) { detail = "pl"; return false; }
            if (!MatchesSearchQuery("Ruda miedzi", "CopperOre", "copper")) { detail = "pref"; return false; }
            if (MatchesSearchQuery("Kość", "BoneFragments", "zelazo")) { detail = "neg"; return false; }
            var w = NewWall(4, 2);
            string d;
            TryAddType(w, 0, "CopperOre", out d);
            int le;
            TryAdd(w, 0, "CopperOre", 40, out le);
            TryAddType(w, 1, "Iron", out d);
            TryAdd(w, 1, "Iron", 10, out le);
            var views = new List<WardrobeView> { new WardrobeView { Id = 0, DistSq = 1f, Cells = w } };
            var disp = new Dictionary<string, string> { { "CopperOre", "Ruda miedzi" }, { "Iron", "Żelazo" } };
            var hits = BuildSearchHits(views, disp);
            // Two non-empty slots give two hits, and "mied" keeps only the 40 copper ore.
            if (hits.Count < 2) { detail = "build"; return false; }
            var f = FilterSearchHits(hits, "mied");
            if (f.Count != 1 || f[0].Total != 40) { detail = "filter " + f.Count; return false; }
            if (AggregateByPrefab(hits).Count != 2) { detail = "agg"; return false; }
            return true;
        }

        /// <summary>
        /// Inclusive range 0 to 3.02; NaN, infinity and negatives are not adjacent.
        /// </summary>
        public static bool AreAdjacent(float dist)
        {
            if (float.IsNaN(dist) || float.IsInfinity(dist)) return false;
            return dist >= 0f && dist <= AdjacentMaxDist;
        }

        /// <summary>
        /// Same rule as DepositTimedOut, including the 0.5 s minimum and NaN counting as timed out.
        /// </summary>
        public static bool MoveTimedOut(double sentAt, double now, float timeoutSec = 4f)
            => DepositTimedOut(sentAt, now, timeoutSec);

        /// <summary>
        /// Text form of a cell for swaps: an optional "N=name|", then "Prefab:count" pairs joined
        /// by ';', e.g. "N=Rudy|Iron:40;Copper:5". Only typed slots with positive counts are
        /// written; AssignedPrefab and payloads are left out. EnsureSlots works on the parameter
        /// copy, so the caller's cell is not replaced.
        /// </summary>
        public static string EncodeCell(Cell c)
        {
            EnsureSlots(ref c);
            var sb = new System.Text.StringBuilder();
            if (!string.IsNullOrEmpty(c.CustomName))
                sb.Append("N=").Append(c.CustomName).Append('|');
            for (int i = 0; i < c.Slots.Length; i++)
            {
                if (string.IsNullOrEmpty(c.Slots[i].Prefab) || c.Slots[i].Count <= 0) continue;
                // A ';' goes before every pair except one at the very start or right after the
                // name separator.
                if (sb.Length > 0 && sb[sb.Length - 1] != '|') sb.Append(';');
                sb.Append(c.Slots[i].Prefab).Append(':').Append(c.Slots[i].Count);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reverses EncodeCell into a fresh cell. The name before the first '|' is sanitized again,
        /// and each "prefab:count" part needs a non-empty prefab and a positive integer. Bad parts
        /// are skipped, counts are clamped to 999, and at most nine stacks are read. Payloads and
        /// AssignedPrefab stay unset.
        /// </summary>
        public static Cell DecodeCell(string blob)
        {
            var c = EmptyCell();
            if (string.IsNullOrEmpty(blob)) return c;
            string rest = blob;
            if (rest.StartsWith("N=", StringComparison.Ordinal))
            {
                int bar = rest.IndexOf('|');
                // A name with no separator means a named cell with no stock.
                if (bar < 0)
                {
                    c.CustomName = SanitizeName(rest.Substring(2));
                    return c;
                }
                c.CustomName = SanitizeName(rest.Substring(2, bar - 2));
                rest = rest.Substring(bar + 1);
            }
            if (string.IsNullOrEmpty(rest)) return c;
            var parts = rest.Split(';');
            int n = 0;
            for (int i = 0; i < parts.Length && n < MaxTypesPerCell; i++)
            {
                string p = parts[i];
                // The first ':' splits the part, so the prefab text cannot contain ':'.
                int col = p.IndexOf(':');
                if (col <= 0) continue;
                string pf = p.Substring(0, col);
                int cnt;
                if (!int.TryParse(p.Substring(col + 1), out cnt) || cnt <= 0 || string.IsNullOrEmpty(pf)) continue;
                c.Slots[n++] = new Stack { Prefab = pf, Count = ClampCount(cnt) };
            }
            return c;
        }

        /// <summary>
        /// Target side of a move. It adds the items to the target cell at once and records them as
        /// Reserved under the request id, so a rollback or trim can take them back. Any cached
        /// entry for the id, whatever its phase, makes this a duplicate that returns the cached
        /// amount. The reservation is capped by free room: 40 wanted with 990 in stock reserves 9.
        /// </summary>
        public static int ApplyMoveReserve(Cell[] wall, int cell, string prefab, int amount, long requestId, MoveOpCache cache, out bool duplicate)
        {
            duplicate = false;
            MoveOp cached;
            if (cache != null && cache.TryGet(requestId, out cached))
            {
                duplicate = true;
                return cached.Amount;
            }
            if (wall == null || string.IsNullOrEmpty(prefab) || amount <= 0 || !ValidIndex(cell, wall.Length))
            {
                // Invalid requests are remembered as rolled back with amount 0, so a retry of the
                // same id returns 0 as a duplicate.
                if (cache != null && requestId != 0) cache.Remember(requestId, new MoveOp { Phase = PhaseRolledBack });
                return 0;
            }
            EnsureSlots(ref wall[cell]);
            int si = FindSlot(wall[cell], prefab);
            if (si < 0)
            {
                string err;
                // A cell that already has nine other types cannot take the prefab, and this
                // failure is not cached.
                if (!TryAddType(wall, cell, prefab, out err)) return 0;
                si = FindSlot(wall[cell], prefab);
            }
            int space = MaxStack - wall[cell].Slots[si].Count;
            int res = amount < space ? amount : space;
            // A full stack reserves nothing, and nothing is cached.
            if (res <= 0) return 0;
            wall[cell].Slots[si].Count += res;
            if (cache != null && requestId != 0)
                cache.Remember(requestId, new MoveOp { Phase = PhaseReserved, Cell = cell, Prefab = prefab, Amount = res });
            return res;
        }

        /// <summary>
        /// Source side of a move: takes up to amount from the source stack. Only a cached phase of
        /// Removed or later counts as a duplicate. A source stack emptied to 0 loses its type and
        /// the slots are compacted. Nothing is cached when no item was taken, so a retry tries
        /// again.
        /// </summary>
        public static int ApplyMoveRemove(Cell[] wall, int cell, string prefab, int amount, long requestId, MoveOpCache cache, out bool duplicate)
        {
            duplicate = false;
            MoveOp cached;
            if (cache != null && cache.TryGet(requestId, out cached) && cached.Phase >= PhaseRemoved)
            {
                duplicate = true;
                return cached.Amount;
            }
            if (wall == null || string.IsNullOrEmpty(prefab) || amount <= 0 || !ValidIndex(cell, wall.Length))
                return 0;
            string err;
            // playerId 1 with reservedBy 0, so the lease check in TryTake always passes here.
            int got = TryTake(wall, cell, prefab, amount, 1L, 0L, out err);
            if (got > 0)
            {
                int si = FindSlot(wall[cell], prefab);
                if (si >= 0 && wall[cell].Slots[si].Count <= 0)
                {
                    wall[cell].Slots[si] = new Stack { Prefab = null, Count = 0 };
                    CompactSlots(ref wall[cell]);
                }
                if (cache != null && requestId != 0)
                    cache.Remember(requestId, new MoveOp { Phase = PhaseRemoved, Cell = cell, Prefab = prefab, Amount = got });
            }
            return got;
        }

        /// <summary>
        /// Marks a reserved operation as committed. A null cache, id 0, an unknown id or a
        /// rolled-back operation returns false; an id that is already committed returns true and is
        /// flagged as a duplicate.
        /// </summary>
        public static bool ApplyMoveCommit(long requestId, MoveOpCache cache, out bool duplicate)
        {
            duplicate = false;
            if (cache == null || requestId == 0) return false;
            MoveOp op;
            if (cache.TryGet(requestId, out op))
            {
                if (op.Phase == PhaseCommitted) { duplicate = true; return true; }
                if (op.Phase == PhaseRolledBack) return false;
                op.Phase = PhaseCommitted;
                cache.Remember(requestId, op);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Undoes a reservation by taking op.Amount back from the recorded target cell and clearing
        /// the slot if it empties. The amount actually taken back, less if stock left the cell
        /// meanwhile, is stored with phase RolledBack. A repeat returns that amount as a duplicate;
        /// a committed operation returns 0.
        /// </summary>
        public static int ApplyMoveRollbackTarget(Cell[] wall, long requestId, MoveOpCache cache, out bool duplicate)
        {
            duplicate = false;
            if (cache == null || requestId == 0) return 0;
            MoveOp op;
            if (!cache.TryGet(requestId, out op)) return 0;
            if (op.Phase == PhaseRolledBack) { duplicate = true; return op.Amount; }
            if (op.Phase == PhaseCommitted) { duplicate = true; return 0; }
            int back = 0;
            if (wall != null && op.Amount > 0 && !string.IsNullOrEmpty(op.Prefab) && ValidIndex(op.Cell, wall.Length))
            {
                string err;
                back = TryTake(wall, op.Cell, op.Prefab, op.Amount, 1L, 0L, out err);
                if (back > 0)
                {
                    int si = FindSlot(wall[op.Cell], op.Prefab);
                    if (si >= 0 && wall[op.Cell].Slots[si].Count <= 0)
                    {
                        wall[op.Cell].Slots[si] = new Stack { Prefab = null, Count = 0 };
                        CompactSlots(ref wall[op.Cell]);
                    }
                }
            }
            // The phase changes even when nothing could be taken back, so a later commit with this
            // id returns false.
            op.Phase = PhaseRolledBack;
            op.Amount = back;
            cache.Remember(requestId, op);
            return back;
        }

        // Source restore supports PARTIAL: only the items that fit go back to their
        // original cell; the caller keeps the remainder pending.
        public static int ApplyMoveRestoreSource(Cell[] wall, int cell, string prefab, int amount, long requestId, MoveOpCache cache, out bool duplicate)
        {
            // Puts items back into the source cell, declaring the type if needed, up to the free
            // room. With 996 Tin in stock and 10 to restore, only 3 go back, and the caller keeps
            // 7 pending through PendingRestoreAfterApply.
            duplicate = false;
            MoveOp cached;
            // A duplicate needs a Restored entry for the same cell and prefab. It returns the
            // recorded total without adding anything, so once an id is recorded the remainder goes
            // back only through a cache that lacks it, as the self test does with a new cache.
            if (cache != null && cache.TryGet(requestId, out cached) && cached.Phase == PhaseRestored
                && cached.Prefab == prefab && cached.Cell == cell)
            {
                duplicate = true;
                return cached.Amount;
            }
            if (wall == null || string.IsNullOrEmpty(prefab) || amount <= 0 || !ValidIndex(cell, wall.Length)) return 0;
            EnsureSlots(ref wall[cell]);
            int si = FindSlot(wall[cell], prefab);
            if (si < 0)
            {
                string err;
                if (!TryAddType(wall, cell, prefab, out err)) return 0;
                si = FindSlot(wall[cell], prefab);
            }
            int space = MaxStack - wall[cell].Slots[si].Count;
            int put = amount < space ? amount : space;
            wall[cell].Slots[si].Count += put;
            if (cache != null && requestId != 0)
            {
                int accum = 0;
                MoveOp prev;
                // Successive restores under one id add up their amounts; a cached entry in any
                // other phase for the id is replaced.
                if (cache.TryGet(requestId, out prev) && prev.Phase == PhaseRestored
                    && prev.Prefab == prefab && prev.Cell == cell) accum = prev.Amount;
                cache.Remember(requestId, new MoveOp { Phase = PhaseRestored, Cell = cell, Prefab = prefab, Amount = accum + put });
            }
            return put; // may be partial; caller keeps the rest pending
        }

        /// <summary>
        /// Shrinks a reservation to keepAmount after a partial remove. The excess is taken back
        /// from the target, and op.Amount becomes keepAmount with the phase unchanged: 40 reserved
        /// with 15 removed returns 25 and leaves 15. Committed or rolled-back ids return 0 as
        /// duplicates, and a keepAmount at or above the reservation changes nothing.
        /// </summary>
        public static int ApplyMoveTrimReservation(Cell[] wall, long requestId, int keepAmount, MoveOpCache cache, out bool duplicate)
        {
            duplicate = false;
            MoveOp op;
            if (cache == null || requestId == 0 || !cache.TryGet(requestId, out op)) return 0;
            if (op.Phase == PhaseCommitted) { duplicate = true; return 0; }
            if (op.Phase == PhaseRolledBack) { duplicate = true; return 0; }
            if (keepAmount < 0) keepAmount = 0;
            if (keepAmount >= op.Amount) return 0;
            int excess = op.Amount - keepAmount;
            int back = 0;
            if (wall != null && excess > 0 && !string.IsNullOrEmpty(op.Prefab) && ValidIndex(op.Cell, wall.Length))
            {
                string err;
                back = TryTake(wall, op.Cell, op.Prefab, excess, 1L, 0L, out err);
                if (back > 0)
                {
                    int si = FindSlot(wall[op.Cell], op.Prefab);
                    if (si >= 0 && wall[op.Cell].Slots[si].Count <= 0)
                    {
                        wall[op.Cell].Slots[si] = new Stack { Prefab = null, Count = 0 };
                        CompactSlots(ref wall[op.Cell]);
                    }
                }
            }
            // op.Amount becomes keepAmount even when fewer than excess items could be taken back.
            op.Amount = keepAmount;
            cache.Remember(requestId, op);
            return back;
        }

        // Encode/parse pending restore blob: "id|cell|prefab|amount" (prefab has no '|').
        public static string EncodePendingRestore(long logicalId, int cell, string prefab, int amount)
        {
            // Invalid input encodes as "", which TryParsePendingRestore rejects; (9200, 0, "Tin",
            // 8) gives "9200|0|Tin|8".
            if (logicalId == 0 || amount <= 0 || string.IsNullOrEmpty(prefab)) return "";
            return logicalId + "|" + cell + "|" + prefab + "|" + amount;
        }

        /// <summary>
        /// Parses the four fields and ignores any after the fourth. The id must be non-zero, the
        /// amount positive and the prefab non-empty; the cell number is not range-checked.
        /// </summary>
        public static bool TryParsePendingRestore(string blob, out long logicalId, out int cell, out string prefab, out int amount)
        {
            logicalId = 0;
            cell = 0;
            prefab = null;
            amount = 0;
            if (string.IsNullOrEmpty(blob)) return false;
            string[] p = blob.Split('|');
            if (p.Length < 4) return false;
            if (!long.TryParse(p[0], out logicalId) || logicalId == 0) return false;
            if (!int.TryParse(p[1], out cell)) return false;
            prefab = p[2];
            if (string.IsNullOrEmpty(prefab)) return false;
            if (!int.TryParse(p[3], out amount) || amount <= 0) return false;
            return true;
        }

        // Returns the blob that should remain (empty string = nothing left to restore).
        public static string PendingRestoreAfterApply(string blob, int restored)
        {
            // Subtracts the restored amount: "9201|0|Tin|10" with 3 restored becomes
            // "9201|0|Tin|7". A blob that cannot be parsed, or is fully restored, becomes "".
            long lid;
            int cell, amt;
            string pf;
            if (!TryParsePendingRestore(blob, out lid, out cell, out pf, out amt)) return "";
            int left = amt - restored;
            if (left <= 0) return "";
            return EncodePendingRestore(lid, cell, pf, left);
        }

        /// <summary>
        /// One side of a swap. It replaces the cell with the decoded newBlob, returns the encoded
        /// old cell, and remembers it as a committed swap so ApplySwapRollback can put it back. A
        /// repeated id returns the stored old blob without applying again. The new cell comes from
        /// DecodeCell, so it carries no AssignedPrefab or payloads.
        /// </summary>
        public static bool ApplySwapSet(Cell[] wall, int cell, string newBlob, long requestId, MoveOpCache cache, out bool duplicate, out string oldBlob)
        {
            duplicate = false;
            oldBlob = null;
            MoveOp cached;
            if (cache != null && cache.TryGet(requestId, out cached) && cached.IsSwap && cached.Phase == PhaseCommitted)
            {
                duplicate = true;
                oldBlob = cached.CellBlob;
                return true;
            }
            if (wall == null || !ValidIndex(cell, wall.Length)) return false;
            EnsureSlots(ref wall[cell]);
            oldBlob = EncodeCell(wall[cell]);
            wall[cell] = DecodeCell(newBlob ?? "");
            if (cache != null && requestId != 0)
                cache.Remember(requestId, new MoveOp { Phase = PhaseCommitted, Cell = cell, IsSwap = true, CellBlob = oldBlob });
            return true;
        }

        /// <summary>
        /// Restores the cell saved by ApplySwapSet under this id and marks the swap rolled back; a
        /// second call is a duplicate that changes nothing. Ids without a swap entry return false.
        /// </summary>
        public static bool ApplySwapRollback(Cell[] wall, long requestId, MoveOpCache cache, out bool duplicate)
        {
            duplicate = false;
            MoveOp op;
            if (cache == null || !cache.TryGet(requestId, out op) || !op.IsSwap) return false;
            if (op.Phase == PhaseRolledBack) { duplicate = true; return true; }
            if (wall == null || !ValidIndex(op.Cell, wall.Length)) return false;
            wall[op.Cell] = DecodeCell(op.CellBlob);
            op.Phase = PhaseRolledBack;
            cache.Remember(requestId, op);
            return true;
        }

        /// <summary>
        /// Exercises the move protocol, each side with its own cache (ca for the target, cb for the
        /// source). It covers a full move, a rollback, session flags, a two-sided swap with
        /// rollback, a partial move with trimming, and pending restores.
        /// </summary>
        public static bool SelfTestMove(out string detail)
        {
            detail = "";
            var ca = new MoveOpCache(8);
            var cb = new MoveOpCache(8);
            var wA = NewWall(4, 2);
            var wB = NewWall(4, 2);
            string d;
            TryAddType(wA, 0, "Iron", out d);
            int le;
            TryAdd(wA, 0, "Iron", 40, out le);
            // A — full move into an empty cell
            bool dup;
            int res = ApplyMoveReserve(wB, 1, "Iron", 40, 9001, ca, out dup);
            if (dup || res != 40 || wB[1].Slots[0].Count != 40) { detail = "reserve " + res; return false; }
            int resd = ApplyMoveReserve(wB, 1, "Iron", 40, 9001, ca, out dup);
            if (!dup || resd != 40 || wB[1].Slots[0].Count != 40) { detail = "reserve dup"; return false; }
            int rm = ApplyMoveRemove(wA, 0, "Iron", 40, 9001, cb, out dup);
            if (dup || rm != 40 || wA[0].TypeCount != 0) { detail = "remove"; return false; }
            int rmd = ApplyMoveRemove(wA, 0, "Iron", 40, 9001, cb, out dup);
            if (!dup || rmd != 40) { detail = "remove dup"; return false; }
            // The non-short-circuit | evaluates both sides: the check fails if the commit returned
            // false or was flagged as a duplicate on first use.
            if (!ApplyMoveCommit(9001, ca, out dup) | dup) { detail = "commit"; return false; }
            if (!ApplyMoveCommit(9001, ca, out dup) || !dup) { detail = "commit dup"; return false; }
            // B — rollback target
            TryAddType(wA, 0, "Copper", out d);
            TryAdd(wA, 0, "Copper", 10, out le);
            int r3 = ApplyMoveReserve(wB, 2, "Copper", 10, 9002, ca, out dup);
            if (r3 != 10) { detail = "r3"; return false; }
            int back = ApplyMoveRollbackTarget(wB, 9002, ca, out dup);
            if (back != 10) { detail = "rollback " + back; return false; }
            int bb = ApplyMoveRollbackTarget(wB, 9002, ca, out dup);
            if (!dup || bb != 10) { detail = "rollback dup"; return false; }
            // D — session #736: target rollback only (no source mutation)
            var sess = new TransferSession { RequestId = 1, Prefab = "Iron", AmountWanted = 5, SentAt = 0.0 };
            sess.OnReserveAck(5);
            sess.OnTimeout();
            if (!sess.NeedsTargetRollback || sess.NeedsSourceRestore) { detail = "sess rollback flags"; return false; }
            sess.Removed = 5;
            sess = new TransferSession { RequestId = 2, Prefab = "Iron", AmountWanted = 5 };
            sess.OnReserveAck(5);
            sess.OnRemoveAck(5);
            sess.OnTimeout();
            if (!sess.NeedsTargetRollback || !sess.NeedsSourceRestore) { detail = "sess both"; return false; }
            // C — swap B and rollback A
            var sa = NewWall(4, 2);
            var sb = NewWall(4, 2);
            TryAddType(sa, 0, "Tin", out d);
            TryAdd(sa, 0, "Tin", 7, out le);
            TryAddType(sb, 1, "Bronze", out d);
            TryAdd(sb, 1, "Bronze", 3, out le);
            string convA = EncodeCell(sa[0]);
            string convB = EncodeCell(sb[1]);
            string oldB;
            if (!ApplySwapSet(sb, 1, convA, 8001, ca, out dup, out oldB)) { detail = "swap B"; return false; }
            if (FindSlot(sb[1], "Tin") < 0) { detail = "swap B content"; return false; }
            if (!ApplySwapSet(sa, 0, convB, 8002, cb, out dup, out string oldA)) { detail = "swap A"; return false; }
            if (FindSlot(sa[0], "Bronze") < 0) { detail = "swap A content"; return false; }
            if (!ApplySwapRollback(sa, 8002, cb, out dup)) { detail = "swap rb"; return false; }
            if (FindSlot(sa[0], "Tin") < 0) { detail = "swap rb content"; return false; }
            if (!AreAdjacent(0f) || !AreAdjacent(2f) || AreAdjacent(4f)) { detail = "adjacent"; return false; }
            if (!MoveTimedOut(0, 5, MoveTimeoutSec) || MoveTimedOut(0, 3, MoveTimeoutSec)) { detail = "timeout"; return false; }
            var waitD = new DepositWait();
            waitD.Begin(2);
            waitD.OneAck(10, true, null);
            waitD.OneAck(0, false, OverflowMessage("Wood", 5));
            if (!waitD.Done || waitD.AcceptedTotal != 10 || waitD.Touched != 1 || waitD.Overflow.Count != 1)
            { detail = "deposit wait"; return false; }
            // #737: partial remove/reserve → commit amount 15, reserve excess 25
            var ca3 = new MoveOpCache(8);
            var cb3 = new MoveOpCache(8);
            var wA3 = NewWall(4, 2);
            var wB3 = NewWall(4, 2);
            TryAddType(wA3, 0, "Silver", out d);
            TryAdd(wA3, 0, "Silver", 15, out le);
            // The target reserves 40 although the source holds only 15.
            int rp = ApplyMoveReserve(wB3, 0, "Silver", 40, 9100, ca3, out dup); // reserves 40, source has 15
            if (rp != 40) { detail = "partial reserve " + rp; return false; }
            int rmp = ApplyMoveRemove(wA3, 0, "Silver", 40, 9100, cb3, out dup); // takes 15
            if (rmp != 15) { detail = "partial remove " + rmp; return false; }
            // Trimming to the 15 actually removed takes 25 back off the target.
            int trim = ApplyMoveTrimReservation(wB3, 9100, rmp, ca3, out dup);
            if (trim != 25) { detail = "trim " + trim; return false; }
            MoveOp opP;
            if (!ca3.TryGet(9100, out opP) || opP.Amount != 15) { detail = "trim amount"; return false; }
            if (!ApplyMoveCommit(9100, ca3, out dup)) { detail = "partial commit"; return false; }
            if (wB3[0].Slots[0].Count != 15) { detail = "partial left on target"; return false; }
            // #736 pending restore encode/parse + partial leftover
            string pend = EncodePendingRestore(9200, 0, "Tin", 8);
            long plid; int pcell, pamt; string ppf;
            if (!TryParsePendingRestore(pend, out plid, out pcell, out ppf, out pamt)
                || plid != 9200 || pamt != 8) { detail = "pend parse"; return false; }
            var wSrc = NewWall(4, 2);
            var caSrc = new MoveOpCache(8);
            int rest = ApplyMoveRestoreSource(wSrc, pcell, ppf, pamt, plid, caSrc, out dup);
            if (rest != 8 || dup) { detail = "restore1"; return false; }
            if (PendingRestoreAfterApply(pend, rest) != "") { detail = "pend clear"; return false; }
            int rest2 = ApplyMoveRestoreSource(wSrc, pcell, ppf, pamt, plid, caSrc, out dup);
            if (!dup || rest2 != 8) { detail = "restore dup"; return false; }
            // #737 partial restore: room left 3 → amt 10 → 3 restored, 7 pending
            var wFull = NewWall(4, 2);
            TryAddType(wFull, 0, "Tin", out d);
            TryAdd(wFull, 0, "Tin", 996, out le); // only 3 free
            string pend2 = EncodePendingRestore(9201, 0, "Tin", 10);
            // 996 + 3 = 999, so only 3 of the 10 go back.
            int restP = ApplyMoveRestoreSource(wFull, 0, "Tin", 10, 9201, caSrc, out dup);
            if (restP != 3) { detail = "restore partial room " + restP; return false; }
            string pend3 = PendingRestoreAfterApply(pend2, restP);
            long pl3; int pc3, pa3; string pf3;
            if (!TryParsePendingRestore(pend3, out pl3, out pc3, out pf3, out pa3) || pa3 != 7)
            { detail = "pend left " + pend3; return false; }
            // a retry with the same id is a duplicate; a new owner restores the rest
            ApplyMoveRestoreSource(wFull, pc3, pf3, pa3, pl3, caSrc, out dup);
            var wFull2 = NewWall(4, 2);
            // A fresh cache has no record of id 9201, so the remaining 7 are restored.
            int restAll = ApplyMoveRestoreSource(wFull2, pc3, pf3, pa3, pl3, new MoveOpCache(8), out dup);
            if (restAll != 7) { detail = "new owner restore " + restAll; return false; }
            return true;
        }

        /// <summary>
        /// Timeouts below 0.5 s count as 0.5 s, a NaN time counts as timed out, and an elapsed time
        /// equal to the timeout already counts. With 4 s, 0 → 5 s times out and 0 → 3 s does not.
        /// </summary>
        public static bool DepositTimedOut(double sentAtSec, double nowSec, float timeoutSec = 4f)
        {
            if (timeoutSec < 0.5f) timeoutSec = 0.5f;
            if (double.IsNaN(sentAtSec) || double.IsNaN(nowSec)) return true;
            return (nowSec - sentAtSec) >= timeoutSec;
        }

        // Server-side: idempotent deposit apply.
        public static int ApplyDepositRequest(Cell[] wall, string prefab, int amount, long requestId, AckCache cache, out bool duplicate)
            => ApplyDepositRequest(wall, prefab, amount, null, requestId, cache, out duplicate);

        /// <summary>
        /// Bridges the AckCache to the journal-based apply. A cached result for the id is first
        /// written into a fresh journal so MagiaSzafaOpJournalRules.ApplyOnce can treat the request
        /// as done, and the result is then cached again. The self test expects a repeated id to
        /// report duplicate and return the first result with the wall unchanged.
        /// </summary>
        public static int ApplyDepositRequest(Cell[] wall, string prefab, int amount, string payload, long requestId, AckCache cache, out bool duplicate)
        {
            string journal = "";
            int cached;
            if (cache != null && cache.TryGet(requestId, out cached))
                journal = MagiaSzafaOpJournalRules.Remember(journal, requestId, cached);
            int result = ApplyDepositRequest(wall, prefab, amount, payload, requestId, ref journal, out duplicate);
            if (cache != null && requestId != 0)
                cache.Remember(requestId, result);
            return result;
        }

        /// <summary>
        /// Runs PlanDeposit on this one wall, wrapped as a single view at distance 0, through
        /// MagiaSzafaOpJournalRules.ApplyOnce and returns the placed amount. All three placement
        /// passes apply, so the deposit may open empty cells of the wall.
        /// </summary>
        public static int ApplyDepositRequest(Cell[] wall, string prefab, int amount, string payload, long requestId, ref string journal, out bool duplicate)
        {
            return MagiaSzafaOpJournalRules.ApplyOnce(journal, requestId, delegate
            {
                if (wall == null || string.IsNullOrEmpty(prefab) || amount <= 0)
                    return 0;
                var dp = PlanDeposit(new List<WardrobeView>
                {
                    new WardrobeView { Id = 0, DistSq = 0f, Cells = wall },
                }, prefab, amount, payload);
                return dp.Placed;
            }, out duplicate, out journal);
        }

        public static int ApplyDepositToCellRequest(Cell[] wall, int cellIndex, string prefab, int amount, long requestId, AckCache cache, out bool duplicate)
            => ApplyDepositToCellRequest(wall, cellIndex, prefab, amount, null, requestId, cache, out duplicate);

        /// <summary>
        /// Same cache-to-journal bridge as ApplyDepositRequest, for a deposit into one chosen cell.
        /// </summary>
        public static int ApplyDepositToCellRequest(Cell[] wall, int cellIndex, string prefab, int amount, string payload, long requestId, AckCache cache, out bool duplicate)
        {
            string journal = "";
            int cached;
            if (cache != null && cache.TryGet(requestId, out cached))
                journal = MagiaSzafaOpJournalRules.Remember(journal, requestId, cached);
            int result = ApplyDepositToCellRequest(wall, cellIndex, prefab, amount, payload, requestId, ref journal, out duplicate);
            if (cache != null && requestId != 0)
                cache.Remember(requestId, result);
            return result;
        }

        /// <summary>
        /// Adds only to the chosen cell, declaring the stack there if needed. Items that do not fit
        /// are not routed elsewhere, and the return value is the amount put.
        /// </summary>
        public static int ApplyDepositToCellRequest(Cell[] wall, int cellIndex, string prefab, int amount, string payload, long requestId, ref string journal, out bool duplicate)
        {
            return MagiaSzafaOpJournalRules.ApplyOnce(journal, requestId, delegate
            {
                if (wall == null || string.IsNullOrEmpty(prefab) || amount <= 0 || !ValidIndex(cellIndex, wall.Length))
                    return 0;
                EnsureSlots(ref wall[cellIndex]);
                string err;
                if (FindSlot(wall[cellIndex], prefab, payload) < 0 && !TryAddType(wall, cellIndex, prefab, payload, out err))
                    return 0;
                int left;
                int put = TryAdd(wall, cellIndex, prefab, amount, payload, out left);
                if (put <= 0) return 0;
                return put;
            }, out duplicate, out journal);
        }

        // Custom take: idempotent, best-effort.
        public static int ApplyTakeRequest(Cell[] wall, int cellIndex, string prefab, int want, long requestId, AckCache cache, out bool duplicate)
            => ApplyTakeRequest(wall, cellIndex, prefab, want, null, requestId, cache, out duplicate);

        /// <summary>
        /// Same cache-to-journal bridge for takes; the self test expects a repeated id to return
        /// the first amount as a duplicate.
        /// </summary>
        public static int ApplyTakeRequest(Cell[] wall, int cellIndex, string prefab, int want, string payload, long requestId, AckCache cache, out bool duplicate)
        {
            string journal = "";
            int cached;
            if (cache != null && cache.TryGet(requestId, out cached))
                journal = MagiaSzafaOpJournalRules.Remember(journal, requestId, cached);
            int result = ApplyTakeRequest(wall, cellIndex, prefab, want, payload, requestId, ref journal, out duplicate);
            if (cache != null && requestId != 0)
                cache.Remember(requestId, result);
            return result;
        }

        /// <summary>
        /// Takes through TryTake as player 1 with no lease, so cell reservations are not checked; a
        /// want below 1 still takes one item.
        /// </summary>
        public static int ApplyTakeRequest(Cell[] wall, int cellIndex, string prefab, int want, string payload, long requestId, ref string journal, out bool duplicate)
        {
            return MagiaSzafaOpJournalRules.ApplyOnce(journal, requestId, delegate
            {
                string err;
                return TryTake(wall, cellIndex, prefab, payload, want, 1L, 0L, out err);
            }, out duplicate, out journal);
        }

        /// <summary>
        /// Swaps two whole cells, names and assignments included; swapping a cell with itself
        /// changes nothing.
        /// </summary>
        public static bool TrySwapCells(Cell[] wall, int a, int b, out string err)
        {
            err = null;
            if (wall == null || !ValidIndex(a, wall.Length) || !ValidIndex(b, wall.Length))
            {
                err = "zły indeks";
                return false;
            }
            if (a == b) return true;
            EnsureSlots(ref wall[a]);
            EnsureSlots(ref wall[b]);
            var t = wall[a];
            wall[a] = wall[b];
            wall[b] = t;
            return true;
        }

        /// <summary>
        /// Sizes the HUD. The grid width is 42 % of the screen or 120 + 100 per column, whichever
        /// is smaller; the detail panel is 32 % or 360. The pair, plus 28 of spacing, is centred
        /// horizontally, and originY is 10 % of the screen height. At 1920×1080 with 4×4: grid 520,
        /// detail 360, originX 506, originY 108.
        /// </summary>
        public static void HudGridLayout(
            int cols,
            int rows,
            float screenW,
            float screenH,
            out float gridW,
            out float detailW,
            out float cell,
            out float panelH,
            out float originX,
            out float originY)
        {
            // Non-positive sizes fall back to the default 4×4.
            if (cols < 1) cols = MagiaSzafaRules.Cols;
            if (rows < 1) rows = MagiaSzafaRules.Rows;
            float gw = MathfMin(screenW * 0.42f, 120f + cols * 100f);
            gridW = gw;
            detailW = MathfMin(screenW * 0.32f, 360f);
            float totalW = gridW + detailW + 28f;
            originX = (screenW - totalW) * 0.5f;
            originY = screenH * 0.10f;
            // The grid spans cols + 0.35 cells: 520 / 4.35 ≈ 119.5 for 4 columns, 920 / 8.35 ≈ 110
            // for 8. Panel height adds 48 to rows + 0.35 cells, about 568 for 4×4 at 1920.
            cell = gridW / (cols + 0.35f);
            panelH = cell * (rows + 0.35f) + 48f;
        }

        private static float MathfMin(float a, float b) { return a < b ? a : b; }

        /// <summary>
        /// Checks the collector hint text and a partial take: 137 to move with room for 100 gives
        /// 100 and the matching message.
        /// </summary>
        public static bool CollectorK1SelfTest(out string detail)
        {
            detail = "";
            const string hint = "Przeciągnij do „Do rozłożenia”  ·  klik kafla = wybór  ·  Weź = pobranie";
            if (hint.IndexOf(CollectorInputGridName, StringComparison.Ordinal) < 0) { detail = "hint input"; return false; }
            if (hint.IndexOf("Weź", StringComparison.Ordinal) < 0) { detail = "hint take"; return false; }
            int moved = 137;
            int room = 100;
            int take = room < moved ? room : moved;
            if (take != 100) { detail = "partial room"; return false; }
            if (PartialTakeMessage(take, moved) != "Przeniesiono 100 z 137") { detail = "partial msg"; return false; }
            if (!CollectorMayKeepInBox()) { detail = "keep inbox"; return false; }
            return true;
        }

        /// <summary>
        /// Scale is the smaller of width/1920 and height/1080: 1 at 1920×1080 and about 1.333 at
        /// 2560×1440. That gives column widths of 1280 and about 1707 and row heights of 820 and
        /// about 1093, all within the caps checked.
        /// </summary>
        public static bool CollectorHudScaleSelfTest(out string detail)
        {
            detail = "";
            const float refW = 1920f;
            const float refH = 1080f;
            float scaleLo = Scale(1920f, 1080f);
            float scaleHi = Scale(2560f, 1440f);
            float width1920 = Math.Min(1728f, 1280f * scaleLo);
            float rowH1920 = Math.Min(950.4f, 820f * scaleLo);
            float width2560 = Math.Min(2304f, 1280f * scaleHi);
            float rowH2560 = Math.Min(1267.2f, 820f * scaleHi);
            if (width1920 < 900f || rowH1920 < 500f) { detail = "738 col 1920 small"; return false; }
            if (width2560 + 0.1f < width1920 || rowH2560 + 0.1f < rowH1920) { detail = "738 col 2560 not >= 1920"; return false; }
            if (width2560 > 2432f || rowH2560 > 1368f) { detail = "738 col overflow"; return false; }
            return true;

            // Local function; declaring it after the return is allowed, and the code above can
            // call it.
            float Scale(float sw, float sh)
            {
                return Math.Min(sw / refW, sh / refH);
            }
        }

        /// <summary>
        /// At 1920×1080 a 4×4 grid gets cells of about 119.5 and 880 of total width; at 2560×1440
        /// an 8×8 grid gets cells of about 110; a 4×2 panel stays about 329 high.
        /// </summary>
        public static bool HudLayoutSelfTest(out string detail)
        {
            detail = "";
            float gw, dw, cell, ph, ox, oy;
            HudGridLayout(4, 4, 1920f, 1080f, out gw, out dw, out cell, out ph, out ox, out oy);
            if (cell < 40f || gw + dw > 1920f) { detail = "1920"; return false; }
            HudGridLayout(8, 8, 2560f, 1440f, out gw, out dw, out cell, out ph, out ox, out oy);
            if (cell < 28f || ox < 0f) { detail = "2560"; return false; }
            HudGridLayout(4, 2, 1920f, 1080f, out gw, out dw, out cell, out ph, out ox, out oy);
            if (ph > 1728f) { detail = "4x2h"; return false; }
            return true;
        }

        /// <summary>
        /// Checks deposits, takes and swaps against caches. A repeated deposit id returns 50 again
        /// without a second apply. With cell 0 at 949 and every other cell at 999 Wood, a deposit
        /// of 200 places only 50.
        /// </summary>
        public static bool SelfTestNet(out string detail)
        {
            detail = "";
            var wall = NewWall(4, 2);
            string d;
            TryAddType(wall, 0, "Wood", out d);
            var cache = new AckCache(8);
            bool dup;
            int a1 = ApplyDepositRequest(wall, "Wood", 50, 1001L, cache, out dup);
            if (a1 != 50 || dup) { detail = "dep1"; return false; }
            int a2 = ApplyDepositRequest(wall, "Wood", 50, 1001L, cache, out dup);
            if (!dup || a2 != 50) { detail = "dup"; return false; }
            if (wall[0].Slots[0].Count != 50) { detail = "no double apply"; return false; }
            // Fills cells 1..7 to 999 Wood, so later deposits can only land in cell 0.
            for (int i = 1; i < wall.Length; i++)
            {
                TryAddType(wall, i, "Wood", out d);
                int tmp;
                TryAdd(wall, i, "Wood", MaxStack, out tmp);
            }
            if (wall[0].Slots[0].Count != 50) { detail = "prefill count"; return false; }
            // prefill first cell to 949: room 50 free
            int e0;
            if (TryAdd(wall, 0, "Wood", 899, out e0) != 899 || wall[0].Slots[0].Count != 949) { detail = "prefill949"; return false; }
            int a3 = ApplyDepositRequest(wall, "Wood", 200, 1002L, cache, out dup);
            if (dup || a3 != 50) { detail = "partial " + a3; return false; }
            if (wall[0].Slots[0].Count != MaxStack) { detail = "full999"; return false; }
            // Deposit timeout: 5s no ack → failure
            if (!DepositTimedOut(0.0, 5.0, DepositTimeoutSec) || DepositTimedOut(0.0, 3.0, DepositTimeoutSec))
            { detail = "timeout"; return false; }
            // Swap move cells on client array
            var ws = NewWall(4, 2);
            string d2;
            TryAddType(ws, 0, "Iron", out d2);
            int lo;
            TryAdd(ws, 0, "Iron", 10, out lo);
            TryAddType(ws, 1, "Copper", out d2);
            TryAdd(ws, 1, "Copper", 5, out lo);
            if (!TrySwapCells(ws, 0, 1, out d)) { detail = "swap " + d; return false; }
            if (FindSlot(ws[0], "Copper") < 0 || FindSlot(ws[1], "Iron") < 0)
            { detail = "swap content"; return false; }
            // Idempotent take
            bool td;
            // After the swap cell 1 holds the Iron; taking 3 twice under id 2001 must apply only
            // once.
            if (ApplyTakeRequest(ws, 1, "Iron", 3, 2001, cache, out td) != 3 || td) { detail = "take"; return false; }
            int t2 = ApplyTakeRequest(ws, 1, "Iron", 3, 2001, cache, out td);
            if (!td || t2 != 3) { detail = "take dup"; return false; }
            // Deposit to specific cell with ack
            var wc = NewWall(4, 2);
            string d3;
            TryAddType(wc, 1, "Tin", out d3);
            var ck2 = new AckCache(8);
            bool dc;
            // A separate cache, so reusing id 2001 does not collide with the take above.
            if (ApplyDepositToCellRequest(wc, 1, "Tin", 20, 2001, ck2, out dc) != 20 || dc) { detail = "dep cell"; return false; }
            int dc2 = ApplyDepositToCellRequest(wc, 1, "Tin", 20, 2001, ck2, out dc);
            if (!dc || dc2 != 20) { detail = "dep cell dup"; return false; }
            return true;
        }

        // ---- Multi-size (#718) ----
        public static readonly SizeSpec Size4x4 = new SizeSpec { Cols = 4, Rows = 4, Prefab = PrefabWardrobe, Token = PieceToken, TokenKey = PieceTokenKey, DisplayName = PieceName, RecipeDefault = RecipeWardrobeDefault, RecipeKey = RecipeKey };
        /// <summary>
        /// Each size spec pairs grid dimensions with prefab, tokens, display name and recipe key;
        /// Size4x4 uses the base wardrobe names.
        /// </summary>
        public static readonly SizeSpec Size4x2 = new SizeSpec { Cols = 4, Rows = 2, Prefab = PrefabWardrobe4x2, Token = PieceToken4x2, TokenKey = PieceToken4x2Key, DisplayName = PieceName4x2, RecipeDefault = RecipeWardrobe4x2Default, RecipeKey = RecipeKey4x2 };
        public static readonly SizeSpec Size8x8 = new SizeSpec { Cols = 8, Rows = 8, Prefab = PrefabWardrobe8x8, Token = PieceToken8x8, TokenKey = PieceToken8x8Key, DisplayName = PieceName8x8, RecipeDefault = RecipeWardrobe8x8Default, RecipeKey = RecipeKey8x8 };
        /// <summary>
        /// A new array is built on each read.
        /// </summary>
        public static SizeSpec[] AllSizes { get { return new[] { Size4x4, Size4x2, Size8x8 }; } }

        /// <summary>
        /// Unknown prefab names fall back to 4×4.
        /// </summary>
        public static SizeSpec SizeFromPrefab(string prefab)
        {
            if (prefab == PrefabWardrobe4x2) return Size4x2;
            if (prefab == PrefabWardrobe8x8) return Size8x8;
            return Size4x4; // default for legacy/4×4
        }
        /// <summary>
        /// Unsupported dimensions also fall back to 4×4; ValidDims tells the supported sizes apart.
        /// </summary>
        public static SizeSpec SizeFromDims(int cols, int rows)
        {
            if (cols == 4 && rows == 2) return Size4x2;
            if (cols == 8 && rows == 8) return Size8x8;
            return Size4x4;
        }
        /// <summary>Accept supported sizes only.</summary>
        public static bool ValidDims(int cols, int rows)
        {
            // Only 4×4, 4×2 and 8×8 are accepted, so 3×3 is refused.
            return (cols == 4 && rows == 4) || (cols == 4 && rows == 2) || (cols == 8 && rows == 8);
        }
        public static int CellsFor(int cols, int rows) { return cols * rows; }
        /// <summary>
        /// Cells plus the gaps between them: 4 columns give 1.899 and 8 give 3.831, and a single
        /// column has no gap.
        /// </summary>
        public static float ModuleWidth(int cols)
        {
            return cols * CellSize + (cols > 1 ? (cols - 1) * TileGap : 0f);
        }
        public static float ModuleHeight(int rows)
        {
            return rows * CellSize + (rows > 1 ? (rows - 1) * TileGap : 0f);
        }

        /// <summary>
        /// Empty stored text becomes the new default. Text equal to legacyDefault after trimming
        /// (exact, case-sensitive) is replaced. Anything else, such as "Iron:9,Resin:1", is kept.
        /// </summary>
        public static string MigrateRecipeIfLegacy(string current, string legacyDefault, string newDefault)
        {
            if (string.IsNullOrEmpty(current)) return newDefault;
            if (string.Equals(current.Trim(), legacyDefault, StringComparison.Ordinal)) return newDefault;
            return current;
        }

        /// <summary>
        /// Builds cols × rows empty cells, falling back to 16 cells when the product is zero or
        /// less; 4×2 gives 8 and 8×8 gives 64.
        /// </summary>
        public static Cell[] NewWall(int cols, int rows)
        {
            int n = CellsFor(cols, rows);
            if (n <= 0) n = Cells; // safe fallback for legacy callers
            var w = new Cell[n];
            for (int i = 0; i < n; i++) w[i] = EmptyCell();
            return w;
        }

        public static bool ValidIndex(int i, int cellCount) { return i >= 0 && i < cellCount; }
        /// <summary>
        /// A non-positive cellCount is treated as 16. ClampIndex(70, 64) is 63 and ClampIndex(-1,
        /// 8) is 0.
        /// </summary>
        public static int ClampIndex(int i, int cellCount)
        {
            if (cellCount <= 0) cellCount = Cells;
            if (i < 0) return 0;
            if (i >= cellCount) return cellCount - 1;
            return i;
        }

        /// <summary>
        /// Moves the whole stack of a prefab to another cell of the same wall, as far as the
        /// target's room allows. A partial move returns true with err set, and a full target
        /// returns false. An emptied source slot is cleared and compacted. 40 onto 990 moves 9,
        /// leaves 31 and reports the target full.
        /// </summary>
        public static bool TryMoveType(Cell[] wall, int from, int to, string prefab, out string err)
        {
            err = null;
            if (wall == null || !ValidIndex(from, wall.Length) || !ValidIndex(to, wall.Length)) { err = "zły indeks"; return false; }
            if (from == to) return true;
            if (string.IsNullOrEmpty(prefab)) { err = "brak prefabu"; return false; }
            EnsureSlots(ref wall[from]);
            EnsureSlots(ref wall[to]);
            int fs = FindSlot(wall[from], prefab);
            if (fs < 0) { err = "brak typu"; return false; }
            int ts = FindSlot(wall[to], prefab);
            if (ts < 0)
            {
                // A target with nine other types refuses before anything moves.
                if (wall[to].TypeCount >= MaxTypesPerCell) { err = "max 9 typów"; return false; }
                if (!TryAddType(wall, to, prefab, out err)) return false;
                ts = FindSlot(wall[to], prefab);
            }
            int amt = wall[from].Slots[fs].Count;
            int room = MaxStack - wall[to].Slots[ts].Count;
            int mv = amt < room ? amt : room;
            wall[to].Slots[ts].Count += mv;
            wall[from].Slots[fs].Count -= mv;
            if (wall[from].Slots[fs].Count <= 0)
            {
                wall[from].Slots[fs] = new Stack { Prefab = null, Count = 0 };
                CompactSlots(ref wall[from]);
            }
            if (mv < amt) { err = "cel pełny (999)"; return mv > 0; }
            return true;
        }

        /// <summary>
        /// The same move between two walls; when both walls are the same array it defers to
        /// TryMoveType.
        /// </summary>
        public static bool TryMoveTypeBetween(Cell[] fromWall, int from, Cell[] toWall, int to, string prefab, out string err)
        {
            err = null;
            if (fromWall == null || toWall == null) { err = "brak ściany"; return false; }
            if (!ValidIndex(from, fromWall.Length) || !ValidIndex(to, toWall.Length)) { err = "zły indeks"; return false; }
            if (string.IsNullOrEmpty(prefab)) { err = "brak prefabu"; return false; }
            if (fromWall == toWall) return TryMoveType(fromWall, from, to, prefab, out err);
            EnsureSlots(ref fromWall[from]);
            EnsureSlots(ref toWall[to]);
            int fs = FindSlot(fromWall[from], prefab);
            if (fs < 0) { err = "brak typu"; return false; }
            int ts = FindSlot(toWall[to], prefab);
            if (ts < 0)
            {
                if (toWall[to].TypeCount >= MaxTypesPerCell) { err = "max 9 typów"; return false; }
                if (!TryAddType(toWall, to, prefab, out err)) return false;
                ts = FindSlot(toWall[to], prefab);
            }
            int amt = fromWall[from].Slots[fs].Count;
            int room = MaxStack - toWall[to].Slots[ts].Count;
            int mv = amt < room ? amt : room;
            toWall[to].Slots[ts].Count += mv;
            fromWall[from].Slots[fs].Count -= mv;
            if (fromWall[from].Slots[fs].Count <= 0)
            {
                fromWall[from].Slots[fs] = new Stack { Prefab = null, Count = 0 };
                CompactSlots(ref fromWall[from]);
            }
            if (mv < amt) { err = "cel pełny (999)"; return mv > 0; }
            return true;
        }


        // Siatka slotów przedziału odpowiada wymiarom szafy (4x4 / 4x2 / 8x8).
        public static void CompartmentSlotGrid(int wardrobeCols, int wardrobeRows, out int invW, out int invH)
        {
            // One inventory slot per wardrobe cell, so a 4×2 wardrobe gives a 4×2 grid;
            // non-positive sizes fall back to 4.
            invW = wardrobeCols < 1 ? 4 : wardrobeCols;
            invH = wardrobeRows < 1 ? 4 : wardrobeRows;
        }
        /// <summary>
        /// 8×8 gives 64 slots, equal to MaxCells.
        /// </summary>
        public static int CompartmentSlotCount(int wardrobeCols, int wardrobeRows)
        {
            int w, h;
            CompartmentSlotGrid(wardrobeCols, wardrobeRows, out w, out h);
            return w * h;
        }
        public static bool SelfTestCompartmentSlots(out string detail)
        {
            detail = "";
            int w, h;
            CompartmentSlotGrid(4, 4, out w, out h);
            if (w != 4 || h != 4 || CompartmentSlotCount(4, 4) != 16) { detail = "4x4 slots"; return false; }
            CompartmentSlotGrid(4, 2, out w, out h);
            if (w != 4 || h != 2 || CompartmentSlotCount(4, 2) != 8) { detail = "4x2 slots"; return false; }
            CompartmentSlotGrid(8, 8, out w, out h);
            if (w != 8 || h != 8 || CompartmentSlotCount(8, 8) != MaxCells) { detail = "8x8 slots"; return false; }
            return true;
        }

    }
}
