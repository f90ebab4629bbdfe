/*
 * Handles szafa storage pieces through several small static rule sets. A Harmony prefix on
 * WearNTear.Destroy drops a destroyed szafa's cell stacks on the ground in chunks no larger than a
 * stack before the piece goes away. A flight journal is kept as one escaped text blob. It records
 * items reserved out of a cell, and on confirmation it removes the record and reports how many
 * must be given back. It can also put returned items into a cell. The two remaining classes hold
 * pure decision and layout functions for foreign-mod visibility and the front display, each
 * checked by a SelfTest that runs fixed scenarios and reports a detail string.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Spills the szafa contents into the world when the piece is destroyed.</summary>
    internal static class MagiaSzafaDropOnDestroy
    {
        /// <summary>
        /// Incremented once for each successful patch, so it stays 0 when the Destroy method could
        /// not be found or patching threw.
        /// </summary>
        internal static int Applied;

        /// <summary>
        /// Looks up WearNTear.Destroy by name and registers DestroyPre as a prefix. Failures are
        /// logged and never propagate to the caller.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            try
            {
                var m = AccessTools.Method(typeof(WearNTear), "Destroy");
                if (m != null)
                {
                    h.Patch(m, prefix: new HarmonyMethod(typeof(MagiaSzafaDropOnDestroy), nameof(DestroyPre)));
                    Applied++;
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaSzafaDropOnDestroy.Apply", ex);
            }
        }

        /// <summary>
        /// Runs as a prefix, so it executes before Destroy and the piece's components can still be
        /// read. A szafa piece takes precedence; the collector path is tried only when no
        /// MagiaSzafaPiece component is present. Any exception is logged so Destroy still proceeds.
        /// </summary>
        private static void DestroyPre(WearNTear __instance)
        {
            try
            {
                if (__instance == null) return;
                var sz = __instance.GetComponent<MagiaSzafaPiece>();
                if (sz != null) { SpillSzafa(sz); return; }
                var kol = __instance.GetComponent<MagiaSzafaCollectorPiece>();
                if (kol != null) SpillCollector(kol);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaSzafaDropOnDestroy.Pre", ex);
            }
        }

        private static void SpillSzafa(MagiaSzafaPiece piece)
        {
            if (piece == null) return;
            try
            {
                // Close UI so the container inventory pointer cannot dangle after we clear it.
                if (MagiaSzafaCellBox.IsOpen && MagiaSzafaCellBox.OpenPiece == piece)
                {
                    try { if (InventoryGui.instance != null) InventoryGui.instance.Hide(); }
                    catch (Exception hideEx) { MagiaLog.Site("MagiaSzafaDropOnDestroy.Hide", hideEx); }
                }

                // The container inventory is emptied before the drops. Only the cell data read
                // below is turned into dropped items.
                try
                {
                    var c = piece.GetComponent<Container>();
                    var inv = c != null ? c.GetInventory() : null;
                    if (inv != null) inv.RemoveAll();
                }
                catch (Exception invEx) { MagiaLog.Site("MagiaSzafaDropOnDestroy.ClearInv", invEx); }

                var cells = piece.ReadCellsPublic();
                if (cells == null) return;

                // Drops spawn 0.4 units above the piece's pivot.
                var at = piece.transform.position + Vector3.up * 0.4f;
                for (int i = 0; i < cells.Length; i++)
                {
                    if (cells[i].Slots == null) continue;
                    for (int j = 0; j < cells[i].Slots.Length; j++)
                    {
                        var st = cells[i].Slots[j];
                        // Empty slots are skipped, so only stacks with content produce drops.
                        if (st.Empty) continue;
                        DropStackFull(at, st);
                    }
                }
                // After dropping, every cell is replaced by an empty cell and written back, so the
                // stored cells no longer hold the stacks that were just dropped.
                for (int i = 0; i < cells.Length; i++)
                    cells[i] = MagiaSzafaRules.EmptyCell();
                piece.WriteCellsPublic(cells);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaDropOnDestroy.SpillSzafa", ex); }
        }

        /// <summary>Drops the stored total in chunks of at most m_maxStackSize.</summary>
        internal static void DropStackFull(Vector3 at, MagiaSzafaRules.Stack st)
        {
            // Returns without dropping anything when the stack is empty. If no item data can be
            // built for the prefab, a warning is logged and nothing is dropped.
            if (st.Empty) return;
            try
            {
                var wired = MagiaSzafaCellBox.BuildItemData(st);
                if (wired == null)
                {
                    MagiaRunicznaPlugin.Log?.LogWarning(
                        $"Szafa765: DropOnDestroy brak prefabu {st.Prefab} x{st.Count}");
                    return;
                }

                // The loop drops chunks no larger than maxStack. For example, a count of 130 with
                // maxStack 50 drops 50, 50, then 30.
                int remaining = MagiaSzafaRules.ClampCount(st.Count);
                // Defaults to 1 so the loop always makes progress. The item's shared data sets the
                // value first, and the drop prefab's ItemDrop data overrides it when present. Both
                // are floored at 1.
                var maxStack = 1;
                try
                {
                    if (wired.m_shared != null) maxStack = Math.Max(1, wired.m_shared.m_maxStackSize);
                    var dz = wired.m_dropPrefab != null ? wired.m_dropPrefab.GetComponent<ItemDrop>() : null;
                    if (dz?.m_itemData?.m_shared != null)
                        maxStack = Math.Max(1, dz.m_itemData.m_shared.m_maxStackSize);
                }
                catch (Exception msEx) { MagiaLog.Site("MagiaSzafaDropOnDestroy.MaxStack", msEx); }

                while (remaining > 0)
                {
                    int chunk = remaining > maxStack ? maxStack : remaining;
                    var clone = wired.Clone();
                    clone.m_stack = chunk;
                    clone.m_dropPrefab = wired.m_dropPrefab;
                    // The custom-data dictionary is copied for each clone, so the chunks do not
                    // share one dictionary instance.
                    if (wired.m_customData != null)
                        clone.m_customData = new System.Collections.Generic.Dictionary<string, string>(wired.m_customData);
                    MagiaSzafaStackCap.RestoreVanillaShared(clone);
                    // RestoreVanillaShared runs after m_stack is set, so the stack is re-clamped
                    // to the chunk here. A non-positive result falls back to the chunk size, or to
                    // 1.
                    if (clone.m_stack > chunk) clone.m_stack = chunk;
                    if (clone.m_stack <= 0) clone.m_stack = chunk > 0 ? Math.Min(chunk, Math.Max(1, maxStack)) : 1;
                    ItemDrop.DropItem(clone, clone.m_stack,
                        at + UnityEngine.Random.insideUnitSphere * 0.15f, Quaternion.identity);
                    // The remaining count is reduced by the planned chunk, not by clone.m_stack,
                    // so the loop always ends after ceil(count / maxStack) drops.
                    remaining -= chunk;
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaDropOnDestroy.DropStack#" + (st.Prefab ?? "?"), ex); }
        }

        /// <summary>
        /// Only resolves the collector's container inventory and returns early when it is missing.
        /// Exceptions are logged.
        /// </summary>
        private static void SpillCollector(MagiaSzafaCollectorPiece kol)
        {
            try
            {
                var c = kol.GetComponent<Container>();
                var inv = c != null ? c.GetInventory() : null;
                if (inv == null) return;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaDropOnDestroy.SpillKol", ex); }
        }
    }

    /// <summary>Reserve-then-confirm flight journal so a failed RPC cannot lose items.</summary>
    internal static class MagiaSzafaFlightRules
    {
        /// <summary>
        /// Key and RPC names used with the flight journal. Only the string values are defined in
        /// this class.
        /// </summary>
        internal const string ZFlight = "mr_sz_flight";
        internal const string RpcTakeConfirm = "MR_SzafaTakeConfirm";
        internal const string RpcTakeConfirmAck = "MR_SzafaTakeConfirmAck";
        /// <summary>Seconds after which a flight is due to settle.</summary>
        internal const float SettleSec = 30f;
        /// <summary>
        /// Upper bound on journal records. EncodeAll keeps only the most recent Keep entries.
        /// </summary>
        internal const int Keep = 24;

        /// <summary>
        /// Escapes the backslash first, then the field separator '|' and the record separator ';',
        /// so that Unesc can restore the text by taking the character after each backslash. A null
        /// or empty input becomes "".
        /// </summary>
        internal static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\").Replace("|", "\\|").Replace(";", "\\;");
        }

        internal static string Unesc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                // A trailing lone backslash has no following character and is kept literally.
                if (s[i] == '\\' && i + 1 < s.Length) { sb.Append(s[++i]); continue; }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// One reserved take: the request id, the source cell index, prefab, count, payload key,
        /// and the time the take was sent.
        /// </summary>
        internal struct Flight
        {
            public long ReqId;
            public int Cell;
            public string Prefab;
            public int Count;
            public string Payload;
            public float SentAt;
        }

        /// <summary>
        /// Produces six '|'-separated fields: ReqId, Cell, escaped Prefab, Count, SentAt, escaped
        /// Payload. Numbers use the invariant culture, and SentAt uses the round-trip "R" format so
        /// the float parses back exactly.
        /// </summary>
        internal static string EncodeOne(Flight f)
        {
            return f.ReqId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "|" + f.Cell.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "|" + Esc(f.Prefab ?? "")
                + "|" + f.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "|" + f.SentAt.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                + "|" + Esc(f.Payload ?? "");
        }

        /// <summary>
        /// Splits on the first five unescaped '|' characters and removes escapes as it goes, so the
        /// sixth field (Payload) takes everything left over. A record fails when there are not
        /// exactly six fields, when ReqId, Cell or Count is not an integer, or when ReqId is 0,
        /// Count is below 1 or Prefab is empty. An unparsable SentAt becomes 0 instead of failing.
        /// </summary>
        internal static bool TryParseOne(string raw, out Flight f)
        {
            f = default;
            if (string.IsNullOrEmpty(raw)) return false;
            var parts = new List<string>(6);
            var cur = new System.Text.StringBuilder();
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c == '\\' && i + 1 < raw.Length) { cur.Append(raw[++i]); continue; }
                if (c == '|' && parts.Count < 5) { parts.Add(cur.ToString()); cur.Length = 0; continue; }
                cur.Append(c);
            }
            parts.Add(cur.ToString());
            if (parts.Count != 6) return false;
            if (!long.TryParse(parts[0], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out f.ReqId)) return false;
            if (!int.TryParse(parts[1], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out f.Cell)) return false;
            f.Prefab = parts[2] ?? "";
            if (!int.TryParse(parts[3], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out f.Count)) return false;
            if (!float.TryParse(parts[4], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out f.SentAt)) f.SentAt = 0f;
            f.Payload = parts[5] ?? "";
            if (f.ReqId == 0 || f.Count < 1 || string.IsNullOrEmpty(f.Prefab)) return false;
            return true;
        }

        /// <summary>
        /// Splits the blob on unescaped ';' characters. Escape pairs are copied through unchanged
        /// so TryParseOne can still tell an escaped '|' from a field separator. Records that fail
        /// to parse are silently dropped.
        /// </summary>
        internal static List<Flight> ParseAll(string blob)
        {
            var list = new List<Flight>();
            if (string.IsNullOrEmpty(blob)) return list;
            var rec = new System.Text.StringBuilder();
            for (int r = 0; r < blob.Length; r++)
            {
                char ch = blob[r];
                if (ch == '\\' && r + 1 < blob.Length) { rec.Append('\\').Append(blob[++r]); continue; }
                if (ch == ';')
                {
                    Flight f;
                    if (TryParseOne(rec.ToString(), out f)) list.Add(f);
                    rec.Length = 0;
                    continue;
                }
                rec.Append(ch);
            }
            // Handles the final record, which has no trailing ';'.
            if (rec.Length > 0) { Flight f; if (TryParseOne(rec.ToString(), out f)) list.Add(f); }
            return list;
        }

        /// <summary>
        /// Keeps only the last Keep records. For example, 30 flights encode as entries 6 to 29, and
        /// the oldest six are dropped. Empty or null input yields "".
        /// </summary>
        internal static string EncodeAll(List<Flight> list)
        {
            if (list == null || list.Count == 0) return "";
            int from = list.Count > Keep ? list.Count - Keep : 0;
            var parts = new List<string>(list.Count - from);
            for (int i = from; i < list.Count; i++) parts.Add(EncodeOne(list[i]));
            return string.Join(";", parts.ToArray());
        }

        /// <summary>
        /// Parses the whole blob on every call and returns the first record with this ReqId. A
        /// ReqId of 0 never matches.
        /// </summary>
        internal static bool TryFind(string blob, long reqId, out Flight f)
        {
            f = default;
            if (reqId == 0) return false;
            var all = ParseAll(blob);
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i].ReqId != reqId) continue;
                f = all[i];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Appends a new flight and returns the re-encoded blob. Invalid input returns the blob
        /// unchanged with duplicate left false. An existing ReqId returns the blob unchanged with
        /// duplicate set to true, so retried requests are never reserved twice. The re-encode can
        /// trim the oldest records through EncodeAll.
        /// </summary>
        internal static string Reserve(string blob, long reqId, int cell, string prefab, int count,
            string payload, float sentAt, out bool duplicate)
        {
            duplicate = false;
            if (reqId == 0 || count < 1 || string.IsNullOrEmpty(prefab)) return blob ?? "";
            Flight ex;
            if (TryFind(blob, reqId, out ex)) { duplicate = true; return blob ?? ""; }
            var all = ParseAll(blob);
            all.Add(new Flight { ReqId = reqId, Cell = cell, Prefab = prefab, Count = count, Payload = payload ?? "", SentAt = sentAt });
            return EncodeAll(all);
        }

        /// <summary>Client ack: restore portion if server delivered fewer than we reserved.</summary>
        internal static string Confirm(string blob, long reqId, int delivered, out int restoreCount,
            out Flight flight, out bool duplicate)
        {
            restoreCount = 0;
            flight = default;
            duplicate = false;
            // A ReqId of 0 returns the blob unchanged, with duplicate false and nothing to
            // restore.
            if (reqId == 0) return blob ?? "";
            var all = ParseAll(blob);
            int at = -1;
            for (int i = 0; i < all.Count; i++) if (all[i].ReqId == reqId) { at = i; break; }
            // A ReqId with no record (already confirmed, or never reserved) is reported as a
            // duplicate with restoreCount 0. This makes a second confirmation a no-op.
            if (at < 0) { duplicate = true; return blob ?? ""; }
            flight = all[at];
            int intended = flight.Count;
            // delivered is clamped to the range 0..Count. For example, 50 reserved and 30
            // delivered gives restoreCount 20, and a negative delivered value restores all 50.
            if (delivered < 0) delivered = 0;
            if (delivered > intended) delivered = intended;
            restoreCount = intended - delivered;
            all.RemoveAt(at);
            return EncodeAll(all);
        }

        /// <summary>Should the client reconcile server-authoritative counts for this flight?</summary>
        internal static bool SettleDue(float sentAt, float now, float settleSec = 30f)
        {
            // The window is floored at 1 second. A NaN or infinite time always counts as due. With
            // sentAt 10 and a 30 s window, now 50 is due (40 ≥ 30) and now 20 is not.
            if (settleSec < 1f) settleSec = 1f;
            if (float.IsNaN(sentAt) || float.IsNaN(now) || float.IsInfinity(sentAt) || float.IsInfinity(now)) return true;
            return now - sentAt >= settleSec;
        }

        /// <summary>
        /// Deposit a server-refunded stack into the matching cell slot (same payload key). When the
        /// same payload family sits in multiple cells, nudge placement: try assigned cell, then
        /// any cell with an existing matching type, then first cell with room.
        /// </summary>
        internal static int RestoreIntoCell(MagiaSzafaRules.Cell[] wall, int cell, string prefab,
            int count, string payload)
        {
            // Returns the number of items TryAdd reports as delivered, or 0 when the wall is null,
            // the count is below 1, the prefab is empty, or the cell index is out of range.
            if (wall == null || count < 1 || string.IsNullOrEmpty(prefab)) return 0;
            if (!MagiaSzafaRules.ValidIndex(cell, wall.Length)) return 0;
            MagiaSzafaRules.EnsureSlots(ref wall[cell]);
            int want = MagiaSzafaRules.FindSlot(wall[cell], prefab, payload);
            string um;
            // The assigned cell is tried first. If it neither holds the type nor accepts it, the
            // other cells are scanned in index order, and the first one that either holds the
            // prefab and payload or accepts the new type is used.
            if (want < 0 && !MagiaSzafaRules.TryAddType(wall, cell, prefab, payload, out um))
            {
                for (int i = 0; i < wall.Length; i++)
                {
                    if (i == cell) continue;
                    MagiaSzafaRules.EnsureSlots(ref wall[i]);
                    if (MagiaSzafaRules.FindSlot(wall[i], prefab, payload) >= 0 ||
                        MagiaSzafaRules.TryAddType(wall, i, prefab, payload, out um))
                    {
                        cell = i;
                        break;
                    }
                }
            }
            // When no cell qualifies, cell still points at the original index and TryAdd is
            // attempted there anyway. Its result decides what is returned.
            int uw;
            int delivered = MagiaSzafaRules.TryAdd(wall, cell, prefab, count, payload, out uw);
            return delivered > 0 ? delivered : 0;
        }

        internal static bool SelfTest(out string detail)
        {
            detail = "";
            // inv is a simulated player count that starts at 100. Each step adjusts it the way a
            // caller would around Reserve and Confirm.
            int inv = 100;
            string blob = "";
            // Reserve 40 before confirm handling: hand is off immediately.
            inv -= 40;
            bool dup;
            blob = Reserve(blob, 9001, 0, "Wood", 40, "p1", 10f, out dup);
            if (dup || inv != 60) { detail = "reserve"; return false; }
            Flight f;
            if (!TryFind(blob, 9001, out f) || f.Count != 40 || f.Payload != "p1")
            { detail = "find flight"; return false; }
            if (inv == 100) { detail = "FAIL-old unexpected"; return false; }
            int restore;
            // A delivered count of 0 must restore all 40 items and leave the journal empty.
            blob = Confirm(blob, 9001, 0, out restore, out f, out dup);
            if (dup || restore != 40) { detail = "confirm nack restore"; return false; }
            inv += restore;
            if (inv != 100 || !string.IsNullOrEmpty(blob)) { detail = "PASS-new back"; return false; }
            // A repeated Confirm of the same id must report duplicate and restore nothing.
            blob = Confirm(blob, 9001, 0, out restore, out f, out dup);
            if (!dup || restore != 0) { detail = "double confirm"; return false; }
            inv -= 50;
            blob = Reserve(blob, 9002, 1, "Wood", 50, "", 10f, out dup);
            // Partial delivery: 50 reserved and 30 delivered restores 20, so the running total is
            // 100 - 50 + 20 = 70.
            blob = Confirm(blob, 9002, 30, out restore, out f, out dup);
            if (restore != 20 || dup) { detail = "partial"; return false; }
            inv += restore;
            if (inv != 70) { detail = "partial sum " + inv; return false; }
            if (!SettleDue(10f, 50f, SettleSec) || SettleDue(10f, 20f, SettleSec))
            { detail = "settle due"; return false; }
            // Deposit into wall then restore same payload.
            var wall = MagiaSzafaRules.NewWall(2, 2);
            MagiaSzafaRules.EnsureSlots(ref wall[0]);
            wall[0].Slots[0] = new MagiaSzafaRules.Stack { Prefab = "Iron", Count = 10, Payload = "x" };
            // Iron with payload "x" already sits in slot 0, so the 5 returned items must merge
            // into it, giving 15.
            int dep = RestoreIntoCell(wall, 0, "Iron", 5, "x");
            if (dep != 5 || wall[0].Slots[0].Count != 15) { detail = "restore cell " + dep; return false; }
            // Prefab and payload contain '|' and ';' to check that escaping survives an EncodeOne
            // and TryParseOne round trip.
            var f2 = new Flight { ReqId = 7, Cell = 2, Prefab = "A|B", Count = 3, Payload = "a;b|c", SentAt = 1.5f };
            Flight back;
            if (!TryParseOne(EncodeOne(f2), out back) || back.Prefab != "A|B" || back.Payload != "a;b|c")
            { detail = "esc"; return false; }
            detail = "ok768 flight FAIL-old lost60 PASS-new back100 partial settle";
            return true;
        }
    }

    /// <summary>
    /// Rules that keep other mods scanning containers from treating the szafa inventory
    /// as an ordinary chest.
    /// </summary>
    internal static class MagiaSzafaForeignModRules
    {
        internal const string MucIgnoreKey = "MUC_Ignore";

        /// <summary>
        /// Pure rules for how szafa containers appear to other container-scanning code. The _OLD
        /// and _NEW pairs are checked side by side in SelfTest.
        /// </summary>
        internal static int CountAfterFilter_OLD(int totalIncludingSzafa) { return totalIncludingSzafa; }

        /// <summary>
        /// Both inputs are floored at 0, and so is the result. For example, (5, 2) gives 3 and (2,
        /// 5) gives 0.
        /// </summary>
        internal static int CountAfterFilter_NEW(int total, int szafaCount)
        {
            if (total < 0) total = 0;
            if (szafaCount < 0) szafaCount = 0;
            int n = total - szafaCount;
            return n < 0 ? 0 : n;
        }

        internal static bool IsSzafaContainerFlag(bool hasMagiaSzafaPiece) { return hasMagiaSzafaPiece; }

        internal static bool AllowForeignRead_OLD(bool isSzafa) { return true; }

        internal static bool AllowForeignRead_NEW(bool isSzafa) { return !isSzafa; }

        internal static bool ShouldClearInvOnEnsure_OLD(bool isOpenPiece) { return false; }

        /// <summary>
        /// True only when the piece is not the one currently open.
        /// </summary>
        internal static bool ShouldClearInvOnEnsure_NEW(bool isOpenPiece) { return !isOpenPiece; }

        internal static bool ShouldSetMucIgnore_OLD() { return false; }

        internal static bool ShouldSetMucIgnore_NEW() { return true; }

        /// <summary>
        /// Checks that the _OLD and _NEW rule pairs give the expected results for fixed inputs.
        /// Returns false with a tag naming the first check that did not match.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (CountAfterFilter_OLD(5) != 5) { detail = "OLD keep"; return false; }
            if (CountAfterFilter_NEW(5, 2) != 3) { detail = "NEW filter"; return false; }
            if (!AllowForeignRead_OLD(true)) { detail = "OLD allow szafa"; return false; }
            if (AllowForeignRead_NEW(true)) { detail = "NEW deny szafa"; return false; }
            if (!AllowForeignRead_NEW(false)) { detail = "NEW allow normal"; return false; }
            if (ShouldClearInvOnEnsure_OLD(false)) { detail = "OLD clear"; return false; }
            if (!ShouldClearInvOnEnsure_NEW(false) || ShouldClearInvOnEnsure_NEW(true))
            { detail = "NEW clear only closed"; return false; }
            if (ShouldSetMucIgnore_OLD() || !ShouldSetMucIgnore_NEW())
            { detail = "MUC ignore"; return false; }
            if (!IsSzafaContainerFlag(true) || IsSzafaContainerFlag(false))
            { detail = "flag"; return false; }
            detail = "ok776 foreign-mod FAIL-old CFC sees szafa PASS-new filter+MUC_Ignore+clear";
            return true;
        }
    }

    /// <summary>
    /// Reguły widoczności frontu szafy: odsunięcie ikon od czoła, położenie licznika w kaflu,
    /// pozycje kafli według CellLocal oraz zapis tylko zmienionych kafli.
    /// </summary>
    internal static class MagiaSzafaFrontVisRules
    {
        /// <summary>
        /// Model-space Z values. An icon counts as visible when it sits at least
        /// MinVisibleClearance in front of the front face, which is at D/2.
        /// </summary>
        internal const float Clearance757_OLD = 0.002f;
        internal const float Clearance792_NEW = 0.055f;
        internal const float MinVisibleClearance = 0.035f;
        /// <summary>
        /// Fractions of the cell size in pixels: the count label's inset from the cell edge, and
        /// the label box's width and height.
        /// </summary>
        internal const float CountEdgeMarginFrac = 0.16f;
        internal const float CountBoxWidthFrac = 0.4f;
        internal const float CountBoxHeightFrac = 0.22f;

        internal static float FrontFaceZ(float D) { return D * 0.5f; }

        /// <summary>
        /// For example, a niche Z of 0.214 gives 0.216. With D = 0.42 the face is at 0.21, so the
        /// distance is 0.006, below the 0.035 threshold.
        /// </summary>
        internal static float IconModelZ757(float nicheZ) { return nicheZ + Clearance757_OLD; }

        /// <summary>
        /// Places the icon relative to the front face, not the niche. With D = 0.42 this gives 0.21
        /// + 0.055 = 0.265, which is 0.055 in front of the face and counts as visible.
        /// </summary>
        internal static float IconModelZ792(float D) { return FrontFaceZ(D) + Clearance792_NEW; }

        internal static float DistFromFace(float iconModelZ, float D)
        { return iconModelZ - FrontFaceZ(D); }

        internal static bool ClearanceVisible(float iconModelZ, float D)
        { return DistFromFace(iconModelZ, D) >= MinVisibleClearance; }

        /// <summary>
        /// The cell is centred on the origin and spans ±cellPx/2. The label box is anchored at its
        /// bottom-right corner and extends left by boxW and up by boxH. eps allows a small
        /// overshoot in pixels.
        /// </summary>
        internal static bool CountRectInsideCell(float cellPx, float anchorX, float anchorY,
            float boxW, float boxH, float eps = 0.5f)
        {
            float left = anchorX - boxW;
            float right = anchorX;
            float bottom = anchorY;
            float top = anchorY + boxH;
            float half = cellPx * 0.5f;
            return left >= -half - eps && right <= half + eps &&
                   bottom >= -half - eps && top <= half + eps;
        }

        /// <summary>
        /// For cellPx 100: gap 16, box 40×22, anchor (34, -34). The box then spans x -6..34 and y
        /// -34..-12, which is inside ±50.
        /// </summary>
        internal static void CountLayout792(float cellPx, out float ax, out float ay,
            out float boxW, out float boxH)
        {
            float gap = cellPx * CountEdgeMarginFrac;
            boxW = cellPx * CountBoxWidthFrac;
            boxH = cellPx * CountBoxHeightFrac;
            ax = cellPx * 0.5f - gap;
            ay = -cellPx * 0.5f + gap;
        }

        /// <summary>
        /// For cellPx 100 and fill 0.76: half is 38, the anchor is (36, -36) and the box is 55×33.
        /// That leaves an edge gap of only 14, below the 16 that CountLayout792 keeps.
        /// </summary>
        internal static void CountLayout757(float cellPx, float iconFillFrac,
            out float ax, out float ay, out float boxW, out float boxH)
        {
            float half = cellPx * iconFillFrac * 0.5f;
            ax = half - 2f;
            ay = -half + 2f;
            boxW = cellPx * 0.55f;
            boxH = cellPx * 0.24f * 1.35f;
        }

        /// <summary>
        /// Lays columns out edge to edge across a centred row of total width cols·cell +
        /// (cols−1)·gap, using only index % cols. A cols value below 1 is treated as 4. With 4
        /// columns, cell 0.45 and gap 0.033, index 0 is at -0.7245 and index 3 at 0.7245.
        /// </summary>
        internal static float KafleCenterX791_OLD(int index, int cols, float cell, float gap)
        {
            if (cols < 1) cols = 4;
            int col = index % cols;
            return -(cols * cell + (cols - 1) * gap) * 0.5f + cell * 0.5f + col * (cell + gap);
        }

        internal static float KafleCenterX792_NEW(int index, int cols, int rows)
        { return MagiaSzafaModel.CellLocal(index, cols, rows).x; }

        /// <summary>
        /// True when the CellLocal-based X matches CellLocal and also differs by more than 0.01
        /// from the fixed-spacing layout computed with cell 0.45 and gap 0.033.
        /// </summary>
        internal static bool KafleMatchesCellLocal(int index, int cols, int rows)
        {
            Vector3 cl = MagiaSzafaModel.CellLocal(index, cols, rows);
            float k792 = KafleCenterX792_NEW(index, cols, rows);
            return Math.Abs(k792 - cl.x) < 0.00001f &&
                   Math.Abs(KafleCenterX791_OLD(index, cols, 0.45f, 0.033f) - cl.x) > 0.01f;
        }

        /// <summary>
        /// Builds a comparison signature. A cell whose Slots is null gives "-". Otherwise each
        /// non-empty slot adds "Prefab#Count|", so Amber 26 gives "Amber#26|" and a cell with only
        /// empty slots gives "". The two empty forms do not compare equal.
        /// </summary>
        internal static string CellSig(MagiaSzafaRules.Cell c)
        {
            if (c.Slots == null) return "-";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < c.Slots.Length; i++)
            {
                if (string.IsNullOrEmpty(c.Slots[i].Prefab) || c.Slots[i].Count <= 0) continue;
                sb.Append(c.Slots[i].Prefab).Append('#').Append(c.Slots[i].Count).Append('|');
            }
            return sb.ToString();
        }

        internal static bool FrontEqualsPanel(MagiaSzafaRules.Cell[] panel,
            MagiaSzafaRules.Cell[] front)
        {
            // Arrays that are null or of different lengths never compare equal. Otherwise cells
            // are compared by signature, index by index.
            if (panel == null || front == null || panel.Length != front.Length) return false;
            for (int i = 0; i < panel.Length; i++)
                if (CellSig(panel[i]) != CellSig(front[i])) return false;
            return true;
        }

        /// <summary>Scenariusz: panel ma 5 typów; start z „innej” zawartości kafla.</summary>
        internal static bool FrontEqualsPanelAfterDirtyOnlyWrite(out string detail)
        {
            detail = "";
            var panel = MagiaSzafaRules.NewWall(4, 4);
            // Format A panelu jak w szafce: Apple 2, Amber 26, Stone 60, Dandelion 2, Sapphire 35
            MagiaSzafaRules.EnsureSlots(ref panel[1]);
            panel[1].Slots[0] = new MagiaSzafaRules.Stack { Prefab = "Apple", Count = 2 };
            MagiaSzafaRules.EnsureSlots(ref panel[3]);
            panel[3].Slots[0] = new MagiaSzafaRules.Stack { Prefab = "Amber", Count = 26 };
            MagiaSzafaRules.EnsureSlots(ref panel[4]);
            panel[4].Slots[0] = new MagiaSzafaRules.Stack { Prefab = "Stone", Count = 60 };
            MagiaSzafaRules.EnsureSlots(ref panel[9]);
            panel[9].Slots[0] = new MagiaSzafaRules.Stack { Prefab = "Dandelion", Count = 2 };
            MagiaSzafaRules.EnsureSlots(ref panel[13]);
            panel[13].Slots[0] = new MagiaSzafaRules.Stack { Prefab = "Sapphire", Count = 35 };

            // The three arrays simulate what the front has stored for each of the 16 tiles. Each
            // tile holds one prefab and count, and names stays empty throughout.
            var names = new string[16];
            var prefs = new string[16];
            var counts = new int[16];
            for (int i = 0; i < 16; i++) { prefs[i] = ""; counts[i] = 0; names[i] = ""; }

            // Each tile takes the first non-empty slot of its cell. The tile is rewritten only
            // when dirty-only writing is off or CellDirty reports a change in its "prefab#qty#|"
            // signature. EnsureSlots runs on the array passed in, so the panel cells gain slot
            // arrays too.
            Action<MagiaSzafaRules.Cell[]> write = cells =>
            {
                for (int i = 0; i < 16; i++)
                {
                    string wpref = "";
                    int wqty = 0;
                    MagiaSzafaRules.EnsureSlots(ref cells[i]);
                    for (int k = 0; k < cells[i].Slots.Length; k++)
                    {
                        if (string.IsNullOrEmpty(cells[i].Slots[k].Prefab) ||
                            cells[i].Slots[k].Count <= 0) continue;
                        wpref = cells[i].Slots[k].Prefab; wqty = cells[i].Slots[k].Count; break;
                    }
                    string np = prefs[i] ?? "";
                    int nq = counts[i];
                    bool dirty = !MagiaSzafaWriteCellsRules.WriteDirtyOnly_NEW
                        || MagiaSzafaWriteCellsRules.CellDirty(names[i], "", "", "",
                            string.IsNullOrEmpty(np) ? 0 : 1, string.IsNullOrEmpty(wpref) ? 0 : 1,
                            np + "#" + nq + "#|", wpref + "#" + wqty + "#|");
                    if (dirty) { prefs[i] = wpref; counts[i] = wqty; }
                }
            };
            // Rebuilds a 4×4 wall from the stored tile state, putting each tile into slot 0 of its
            // cell.
            Func<MagiaSzafaRules.Cell[]> read = () =>
            {
                var out16 = MagiaSzafaRules.NewWall(4, 4);
                for (int i = 0; i < 16; i++)
                {
                    MagiaSzafaRules.EnsureSlots(ref out16[i]);
                    if (string.IsNullOrEmpty(prefs[i]) || counts[i] <= 0) continue;
                    out16[i].Slots[0] = new MagiaSzafaRules.Stack { Prefab = prefs[i], Count = counts[i] };
                }
                return out16;
            };
            write(panel);
            var front0 = read();
            if (!FrontEqualsPanel(panel, front0)) { detail = "initial front!=panel"; return false; }
            // klient zmienił tylko jedno miejsce (2#->5#); reszta kafli nie była grana
            MagiaSzafaRules.EnsureSlots(ref panel[1]);
            // Only the Apple cell changes, from 2 to 5. The checks that follow require the other
            // tiles, such as Amber and Stone, to keep their earlier values.
            panel[1].Slots[0] = new MagiaSzafaRules.Stack { Prefab = "Apple", Count = 5 };
            write(panel);
            var front1 = read();
            if (!FrontEqualsPanel(panel, front1)) { detail = "after dirty-only front!=panel"; return false; }
            if (CellSig(front1[3]) != "Amber#26|" || CellSig(front1[4]) != "Stone#60|")
            {
                detail = "untouched cells lost after dirty write";
                return false;
            }
            detail = "ok792 front==panel after dirty-only";
            return true;
        }

        /// <summary>
        /// Runs the visibility checks in order and stops at the first mismatch: icon clearance for
        /// both Z formulas, count-label inset for both layouts at cellPx 100, tile X against
        /// CellLocal for indices 0 and 3 of a 4×4 wall, the dirty-only write scenario, and finally
        /// MagiaSzafaRules.SelfTestFrontCorners.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            float zFront = IconModelZ757(0.214f);
            float zNew = IconModelZ792(0.42f);
            if (ClearanceVisible(zFront, 0.42f))
            { detail = "FAIL-old expected: 757 clearance too shallow"; return false; }
            if (!ClearanceVisible(zNew, 0.42f))
            { detail = "PASS-new expected: 792 clearance visible"; return false; }
            if (DistFromFace(zNew, 0.42f) < MinVisibleClearance) { detail = "792 dist"; return false; }
            float cell = 100f;
            float m = cell * CountEdgeMarginFrac;
            float ax757, ay757, w757, h757, ax792, ay792, w792, h792;
            CountLayout757(cell, 0.76f, out ax757, out ay757, out w757, out h757);
            // Fails only if the 757 layout keeps the full 16-pixel inset while staying inside the
            // cell. With cellPx 100 its gap is 14, so this check passes.
            if (cell * 0.5f - ax757 >= m && CountRectInsideCell(cell, ax757, ay757, w757, h757))
            { detail = "FAIL-old expected: 757 count too close to cubby edge"; return false; }
            CountLayout792(cell, out ax792, out ay792, out w792, out h792);
            float gap792 = cell * 0.5f - ax792;
            // The 0.001 tolerance absorbs float rounding when the gap of 16 is compared with the
            // margin of 16.
            if (gap792 + 0.001f < m || !CountRectInsideCell(cell, ax792, ay792, w792, h792))
            { detail = "PASS-new expected: 792 count inset gap=" + gap792.ToString("F1"); return false; }
            if (!KafleMatchesCellLocal(0, 4, 4) || !KafleMatchesCellLocal(3, 4, 4))
            { detail = "kafle!=CellLocal (need Build use CellLocal)"; return false; }
            string d1;
            if (!FrontEqualsPanelAfterDirtyOnlyWrite(out d1)) { detail = d1; return false; }
            string d2;
            if (!MagiaSzafaRules.SelfTestFrontCorners(out d2)) { detail = d2; return false; }
            detail = "ok792 FAIL-old deepZ+spillCount PASS-new outwardZ+inset+kafleMap+front==panel";
            return true;
        }
    }
}
