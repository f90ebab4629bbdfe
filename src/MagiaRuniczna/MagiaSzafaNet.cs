/*
 * Routes changes to a wardrobe piece's stored items through the owner of the piece's ZNetView.
 * Each request gets an id from NextRequestId and is stored in s_pending with its callback. If this
 * peer is the owner, the change is applied directly; otherwise it goes out as an RPC. Owner
 * replies arrive through the On*Ack handlers, and all of them funnel into Complete, which removes
 * the entry and runs its callback. Retries and expiry happen only when TickTimeouts is called;
 * nothing in this class schedules it. Moves and swaps chain single-step requests through
 * callbacks, and one logical id ties together the steps of a transfer.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace MagiaRuniczna {
    // Wszystkie zmiany szafki trafiają do OWNERA. Klient wysyła requestId+propozycję,
    // owner mutuje ZNetView. Klient czeka na ACK z requestId lub timeoutuje.

    // Pending ACK: Dictionary<requestId, (piece, prefab, asked, sentAt, onAck)>.
    // Jeden wpis = jedno naciśnięcie (jeden Add lub Take). onAck(accepted) uruchamiany
    // przy ACK o pasującym requestId. Jeśli ACK nie przyjdzie w 4 s, żądanie jest ponawiane
    // lub odpytywane, a po wyczerpaniu prób wpis jest wyrzucany z accepted = 0.
    internal static class MagiaSzafaNet {

        /// <summary>
        /// Keyed by the per-message request id, not by a move's logical id. Entries leave only
        /// through Complete, so a late or repeated ACK for an id that is already completed finds
        /// nothing and is ignored.
        /// </summary>
        private static readonly Dictionary<long, Pending> s_pending = new Dictionary<long, Pending>();
        /// <summary>
        /// Its low 16 bits are mixed into every id. The next value also serves as the fallback when
        /// the mix comes out as zero.
        /// </summary>
        private static long s_nextId = 1;

        /// <summary>
        /// Returns a nonzero id mixed from network time, a counter and a random value.
        /// </summary>
        internal static long NextRequestId() {
            long t = 0L;
            try {
                if (ZNet.instance != null) {
                    t = (long)(ZNet.instance.GetTimeSeconds() * 1000.0);
                }
            } catch (Exception ex) { MagiaLog.Site("MagiaSzafaNet.NextRequestId#t", ex); }
            // Game time in milliseconds is shifted left 16, the counter's low 16 bits are XORed
            // in, then a random value from 1 to 0x7FFE shifted left 8. Example: at 5 s, t = 5000
            // and 5000 << 16 = 327680000; with counter 1 and random 2 (512 after the shift) the id
            // is 327680000 ^ 1 ^ 512 = 327680513. Without ZNet, t stays 0 and only the counter and
            // random parts remain.
            long id = (t << 16) ^ (s_nextId++ & 0xFFFFL) ^ ((long)UnityEngine.Random.Range(1, 0x7FFF) << 8);
            // Zero marks a take that was never sent and is ignored by ConfirmTake, so a zero mix
            // is replaced with the next counter value.
            if (id == 0L) id = s_nextId++;
            return id;
        }

        /// <summary>
        /// Supplies the SentAt stamps that TickTimeouts compares. It uses network time when ZNet
        /// exists and falls back to Unity's unscaled time otherwise.
        /// </summary>
        private static double NowSec() {
            try { if (ZNet.instance != null) return ZNet.instance.GetTimeSeconds(); }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaNet.NowSec", ex); }
            return (double)Time.unscaledTime;
        }

        // ============================== Deposit ==============================
        internal static void RequestDeposit(MagiaSzafaPiece piece, string prefab, int quality, int variant, int count, Action<int> onAck) {
            // Overload without a payload; an empty payload string is written instead.
            RequestDeposit(piece, prefab, quality, variant, count, null, onAck);
        }

        internal static void RequestDeposit(MagiaSzafaPiece piece, string prefab, int quality, int variant,
            int count, string payload, Action<int> onAck) {
            // Bad input reports 0 right away and registers nothing, so the callback still runs
            // once.
            if (piece == null || string.IsNullOrEmpty(prefab) || count <= 0) {
                onAck?.Invoke(0);
                return;
            }
            ZNetView nv = piece.GetNviewPublic();
            if (nv == null || !nv.IsValid()) {
                onAck?.Invoke(0);
                return;
            }
            // Field order below is the MR_SzafaDepReq layout: id, prefab, quality, variant, count,
            // payload. The same package object is kept as ResendPkg and sent again on retry.
            long reqId = NextRequestId();
            ZPackage pkg = new ZPackage();
            pkg.Write(reqId);
            pkg.Write(prefab ?? "");
            pkg.Write(quality);
            pkg.Write(variant);
            pkg.Write(count);
            pkg.Write(payload ?? "");
            // The entry is registered before the owner branch because Complete, called
            // synchronously there, must find it. Registered later, the owner path would lose the
            // callback.
            s_pending[reqId] = new Pending {
                RequestId = reqId,
                Prefab = prefab,
                Asked = count,
                SentAt = NowSec(),
                OnAck = onAck,
                Nv = nv,
                ResendPkg = pkg,
                RpcName = "MR_SzafaDepReq",
                Retries = 0,
                Piece = piece,
            };
            // An exception from either the local apply or the RPC send completes with 0, so the
            // caller does not wait for the timeout.
            try {
                if (nv.IsOwner()) {
                    // Owner nakłada zmianę sam, synchronicznie, i kończy żądanie w tej samej klatce.
                    int n = piece.OwnerApplyDeposit(reqId, prefab, quality, variant, count, payload);
                    Complete(reqId, n);
                } else {
                    // A non-owner gets its result later through OnDepositAck, or through
                    // TickTimeouts if no ACK comes.
                    nv.InvokeRPC("MR_SzafaDepReq", pkg);
                }
            } catch (Exception ex) { MagiaLog.Site("MagiaSzafaNet.RequestDeposit", ex); Complete(reqId, 0); }
        }

        // ============================== Deposit do konkretnej komórki ==============================
        internal static void RequestDepositCell(MagiaSzafaPiece piece, int cellIndex, string prefab, int quality, int variant, int count, Action<int> onAck) {
            if (piece == null || string.IsNullOrEmpty(prefab) || count <= 0) { onAck?.Invoke(0); return; }
            ZNetView nv = piece.GetNviewPublic();
            if (nv == null || !nv.IsValid()) { onAck?.Invoke(0); return; }
            long reqId = NextRequestId();
            // Layout for the cell variant: id, cellIndex, prefab, quality, variant, count, with no
            // payload. cellIndex is passed on without a range check here.
            ZPackage pkg = new ZPackage();
            pkg.Write(reqId);
            pkg.Write(cellIndex);
            pkg.Write(prefab ?? "");
            pkg.Write(quality);
            pkg.Write(variant);
            pkg.Write(count);
            s_pending[reqId] = new Pending {
                RequestId = reqId,
                Prefab = prefab,
                Asked = count,
                SentAt = NowSec(),
                OnAck = onAck,
                Nv = nv,
                ResendPkg = pkg,
                RpcName = "MR_SzafaDepCell",
                Retries = 0,
                Piece = piece,
            };
            try {
                if (nv.IsOwner()) {
                    int n = piece.OwnerApplyDepositCell(reqId, cellIndex, prefab, quality, variant, count);
                    Complete(reqId, n);
                } else {
                    nv.InvokeRPC("MR_SzafaDepCell", pkg);
                }
            } catch (Exception ex) { MagiaLog.Site("MagiaSzafaNet.RequestDepositCell", ex); Complete(reqId, 0); }
        }

        // ============================== Take ==============================
        internal static void RequestTake(MagiaSzafaPiece piece, int cellIndex, string prefab, int want, Action<int> onAck) {
            // For callers that do not need the request id.
            RequestTake(piece, cellIndex, prefab, want, null, onAck);
        }

        internal static void RequestTake(MagiaSzafaPiece piece, int cellIndex, string prefab, int want,
            string payload, Action<int> onAck) {
            // Wersja z Action<int> owija wersję z (requestId, accepted).
            RequestTake(piece, cellIndex, prefab, want, payload, (long req, int accepted) => { onAck?.Invoke(accepted); });
        }

        // onAck dostaje requestId, żeby wywołujący mógł potem potwierdzić odbiór przez ConfirmTake.
        internal static void RequestTake(MagiaSzafaPiece piece, int cellIndex, string prefab, int want,
            string payload, Action<long, int> onAck) {
            // The id reported on failure is 0, which ConfirmTake treats as nothing to confirm.
            if (piece == null || string.IsNullOrEmpty(prefab) || want <= 0) {
                onAck?.Invoke(0L, 0);
                return;
            }
            ZNetView nv = piece.GetNviewPublic();
            if (nv == null || !nv.IsValid()) {
                onAck?.Invoke(0L, 0);
                return;
            }
            long reqId = NextRequestId();
            ZPackage pkg = new ZPackage();
            pkg.Write(reqId);
            pkg.Write(cellIndex);
            pkg.Write(prefab ?? "");
            pkg.Write(want);
            pkg.Write(payload ?? "");
            // Closes over reqId so the stored Action<int> can still hand the id to the caller,
            // since Complete passes only the count.
            Action<int> emit = (int accepted) => { onAck?.Invoke(reqId, accepted); };
            s_pending[reqId] = new Pending {
                RequestId = reqId,
                Prefab = prefab,
                Asked = want,
                SentAt = NowSec(),
                OnAck = emit,
                Nv = nv,
                ResendPkg = pkg,
                RpcName = "MR_SzafaTakeReq",
                Retries = 0,
                Piece = piece,
            };
            try {
                if (nv.IsOwner()) {
                    // The owner completes in the same frame, and the callback receives this reqId
                    // for a later ConfirmTake.
                    int n = piece.OwnerApplyTake(reqId, cellIndex, prefab, want, payload);
                    Complete(reqId, n);
                } else {
                    nv.InvokeRPC("MR_SzafaTakeReq", pkg);
                }
            } catch (Exception ex) { MagiaLog.Site("MagiaSzafaNet.RequestTake", ex); Complete(reqId, 0); }
        }

        /// <summary>
        /// Sends the delivered count for an earlier take, identified by the id its callback
        /// received. Nothing is registered in s_pending, so there is no retry or timeout for this
        /// message.
        /// </summary>
        internal static void ConfirmTake(MagiaSzafaPiece piece, long requestId, int delivered) {
            if (piece == null || requestId == 0L) return;
            ZNetView nv = piece.GetNviewPublic();
            if (nv == null || !nv.IsValid()) return;
            try {
                // On the owner the confirmation is applied directly, with no RPC.
                if (nv.IsOwner()) {
                    piece.OwnerConfirmTake(requestId, delivered);
                } else {
                    nv.InvokeRPC("MR_SzafaTakeConfirm", requestId, delivered);
                }
            } catch (Exception ex) { MagiaLog.Site("MagiaSzafaNet.ConfirmTake", ex); }
        }

        // confirmAck nie ma wpisu pending: tylko go logujemy.
        internal static void OnTakeConfirmAck(long requestId, int accepted) {
            MagiaLog.Throttled("szafa.take.confirm.ack",
                "Szafa768: confirmAck req=" + requestId + " v=" + accepted, 8f, LogLevel.Info);
        }

        // ============================== Move (przeniesienie slota) ==============================
        // Rezerwacja w celu -> zdjęcie u źródła -> (przycięcie rezerwacji, gdy zdjęto mniej) -> commit.
        // Błąd na dowolnym kroku cofa rezerwację w celu i przywraca to, co zdjęto u źródła.
        internal static void RequestMoveType(MagiaSzafaPiece source, int fromCell,
            MagiaSzafaPiece target, int toCell, string prefab, int amount, Action<bool, string> onDone) {
            // req becomes the logical id shared by reserve, remove, trim, commit and any rollback
            // or restore. Each step still takes its own request id inside its helper.
            if (source == null || target == null || string.IsNullOrEmpty(prefab) || amount <= 0) {
                onDone?.Invoke(false, "złe arg"); return;
            }
            long req = NextRequestId();
            // The session records each step's result through OnReserveAck, OnRemoveAck and
            // OnCommitAck. Its Failed, NeedsTargetRollback, NeedsSourceRestore and Removed values
            // steer the checks below and the undo in Fail.
            var sess = new MagiaSzafaRules.TransferSession {
                RequestId = req,
                Prefab = prefab,
                AmountWanted = amount,
                FromCell = fromCell,
                ToCell = toCell,
                SentAt = NowSec(),
            };
            // KROK 1: rezerwacja miejsca w targecie (logicalId = req).
            RequestReserve(target, toCell, prefab, amount, req, (int accepted) => {
                sess.OnReserveAck(accepted);
                if (sess.Failed) {
                    Fail(sess, source, fromCell, prefab, target, req, sess.FailReason, onDone);
                    return;
                }
                // KROK 2: remove u źródła. `got` = rzeczywiście zdjęte.
                RequestRemove(source, fromCell, prefab, accepted, req, got => {
                    sess.OnRemoveAck(got);
                    if (sess.Failed) {
                        Fail(sess, source, fromCell, prefab, target, req, sess.FailReason, onDone);
                        return;
                    }
                    // Shrinks the reservation to what actually left the source, so the commit
                    // places no more than was removed.
                    if (got < accepted) {
                        RequestTrimReservation(target, req, got, trimmed => {
                            // Only a negative trim result fails the move; 0 goes on to the commit.
                            if (trimmed < 0) { Fail(sess, source, fromCell, prefab, target, req, "trim", onDone); return; }
                            RequestCommit(target, req, ok => {
                                sess.OnCommitAck(ok);
                                if (!ok) { Fail(sess, source, fromCell, prefab, target, req, "commit", onDone); return; }
                                onDone?.Invoke(true, null);
                            });
                        });
                        return;
                    }
                    // The full granted amount was removed, so no trim is needed.
                    RequestCommit(target, req, ok => {
                        sess.OnCommitAck(ok);
                        if (!ok) { Fail(sess, source, fromCell, prefab, target, req, "commit", onDone); return; }
                        onDone?.Invoke(true, null);
                    });
                });
            });
        }

        // Cofnięcie przeniesienia: rollback rezerwacji w celu, potem przywrócenie źródła.
        private static void Fail(MagiaSzafaRules.TransferSession sess, MagiaSzafaPiece source, int fromCell,
            string prefab, MagiaSzafaPiece target, long req, string why, Action<bool, string> onDone) {
            // Sets Failed and the reason here as well, because trim and commit failures reach Fail
            // without the session having reported them.
            sess.Failed = true;
            sess.FailReason = why;
            // Undo order is target first, then source. The reservation is rolled back, then
            // sess.Removed units are restored to the source cell. Rollback and restore results are
            // not checked, and onDone receives false with the reason in every branch.
            if (sess.NeedsTargetRollback) {
                RequestRollback(target, req, rolled => {
                    if (sess.NeedsSourceRestore) {
                        RequestRestore(source, fromCell, prefab, sess.Removed, req, _ => onDone?.Invoke(false, why));
                    } else {
                        onDone?.Invoke(false, why);
                    }
                });
                return;
            }
            if (sess.NeedsSourceRestore) {
                RequestRestore(source, fromCell, prefab, sess.Removed, req, _ => onDone?.Invoke(false, why));
            } else {
                onDone?.Invoke(false, why);
            }
        }

        // ============================== Swap komórek ==============================
        // Wymiana całych komórek: najpierw B dostaje zawartość A, potem A zawartość B.
        // Błąd przy A cofa zmianę w B.
        internal static void RequestSwapCells(MagiaSzafaPiece a, int cellA, MagiaSzafaPiece b, int cellB,
            Action<bool, string> onDone) {
            // a and b may be the same piece, in which case both cells are read from one array.
            if (a == null || b == null) { onDone?.Invoke(false, "złe arg"); return; }
            string blobA, blobB;
            try {
                // Both cells are read and encoded on this peer before anything is sent, so each
                // side receives the other's contents as read here.
                var ca = a.ReadCellsPublic(); var cb = b.ReadCellsPublic();
                if (ca == null || cb == null) { onDone?.Invoke(false, "brak danych"); return; }
                if (cellA < 0 || cellA >= ca.Length || cellB < 0 || cellB >= cb.Length) {
                    onDone?.Invoke(false, "indeks"); return;
                }
                blobA = MagiaSzafaRules.EncodeCell(ca[cellA]);
                blobB = MagiaSzafaRules.EncodeCell(cb[cellB]);
            } catch (Exception ex) { MagiaLog.Site("MagiaSzafaNet.SwapRead", ex); onDone?.Invoke(false, "read"); return; }
            // Each side gets its own logical id. reqB is what RequestSwapRollback later uses to
            // undo the write to B.
            long reqB = NextRequestId();
            long reqA = NextRequestId();
            RequestSwapApply(b, cellB, blobA, reqB, okB => {
                if (!okB) { onDone?.Invoke(false, "swap B"); return; }
                RequestSwapApply(a, cellA, blobB, reqA, okA => {
                    if (!okA) {
                        // The result of undoing B is ignored; onDone reports failure as "swap A"
                        // either way.
                        RequestSwapRollback(b, reqB, _ => onDone?.Invoke(false, "swap A"));
                        return;
                    }
                    onDone?.Invoke(true, null);
                });
            });
        }

        // Rezerwacja miejsca w komórce docelowej; onAck(granted), 0 = odmowa.
        private static void RequestReserve(MagiaSzafaPiece piece, int cell, string prefab,
            int amount, long logicalId, Action<int> onAck) {
            // piece is not null-checked here; RequestMoveType rejects null pieces before calling.
            ZNetView nv = piece.GetNviewPublic();
            if (nv == null || !nv.IsValid()) { onAck?.Invoke(0); return; }
            long reqId = NextRequestId();
            // Move-step entries carry no Nv, RpcName or ResendPkg. TickTimeouts therefore never
            // resends them, and on timeout they complete with 0 (trim with -1).
            s_pending[reqId] = new Pending {
                RequestId = reqId, Prefab = prefab, Asked = amount, SentAt = NowSec(),
                OnAck = onAck, Kind = K_MOVE_RESERVE,
            };
            try {
                if (nv.IsOwner()) {
                    int n = piece.OwnerApplyMoveReserve(logicalId, cell, prefab, amount);
                    Complete(reqId, n);
                } else {
                    // Package order is logicalId, then reqId, cell, prefab, amount. Complete looks
                    // entries up by reqId, so the owner's reply must carry reqId to resolve this
                    // entry.
                    ZPackage pkg = new ZPackage();
                    pkg.Write(logicalId);
                    pkg.Write(reqId);
                    pkg.Write(cell);
                    pkg.Write(prefab ?? "");
                    pkg.Write(amount);
                    nv.InvokeRPC("MR_SzafaMvRsv", pkg);
                }
            } catch (Exception ex) { MagiaLog.Site("MagiaSzafaNet.RequestReserve", ex); Complete(reqId, 0); }
        }

        /// <summary>
        /// Reports the count the owner removed, which RequestMoveType compares with the granted
        /// amount to decide on a trim.
        /// </summary>
        private static void RequestRemove(MagiaSzafaPiece piece, int cell, string prefab,
            int amount, long logicalId, Action<int> onAck) {
            ZNetView nv = piece.GetNviewPublic();
            if (nv == null || !nv.IsValid()) { onAck?.Invoke(0); return; }
            long reqId = NextRequestId();
            s_pending[reqId] = new Pending {
                RequestId = reqId, Prefab = prefab, Asked = amount, SentAt = NowSec(),
                OnAck = onAck, Kind = K_MOVE_REMOVE,
            };
            try {
                if (nv.IsOwner()) {
                    int n = piece.OwnerApplyMoveRemove(logicalId, cell, prefab, amount);
                    Complete(reqId, n);
                } else {
                    ZPackage pkg = new ZPackage();
                    pkg.Write(logicalId);
                    pkg.Write(reqId);
                    pkg.Write(cell);
                    pkg.Write(prefab ?? "");
                    pkg.Write(amount);
                    nv.InvokeRPC("MR_SzafaMvRm", pkg);
                }
            } catch (Exception ex) { MagiaLog.Site("MagiaSzafaNet.RequestRemove", ex); Complete(reqId, 0); }
        }

        /// <summary>
        /// The owner's result becomes a bool. A timeout or exception completes with 0, which reads
        /// as false.
        /// </summary>
        private static void RequestCommit(MagiaSzafaPiece piece, long logicalId, Action<bool> onAck) {
            ZNetView nv = piece.GetNviewPublic();
            if (nv == null || !nv.IsValid()) { onAck?.Invoke(false); return; }
            long reqId = NextRequestId();
            s_pending[reqId] = new Pending {
                RequestId = reqId, SentAt = NowSec(), OnAck = (int n) => onAck?.Invoke(n > 0), Kind = K_MOVE_COMMIT,
            };
            try {
                if (nv.IsOwner()) {
                    int n = piece.OwnerApplyMoveCommit(logicalId) ? 1 : 0;
                    Complete(reqId, n);
                } else {
                    ZPackage pkg = new ZPackage();
                    pkg.Write(logicalId);
                    pkg.Write(reqId);
                    nv.InvokeRPC("MR_SzafaMvCm", pkg);
                }
            } catch (Exception ex) { MagiaLog.Site("MagiaSzafaNet.RequestCommit", ex); Complete(reqId, 0); }
        }

        /// <summary>
        /// Shares MR_SzafaMvRb with trim and swap rollback. Here the two trailing ints are -1 and
        /// 0, where trim sends keepAmount and 1 and swap rollback sends neither.
        /// </summary>
        private static void RequestRollback(MagiaSzafaPiece piece, long logicalId, Action<int> onAck) {
            ZNetView nv = piece.GetNviewPublic();
            if (nv == null || !nv.IsValid()) { onAck?.Invoke(0); return; }
            long reqId = NextRequestId();
            s_pending[reqId] = new Pending {
                RequestId = reqId, SentAt = NowSec(), OnAck = onAck, Kind = K_MOVE_ROLLBACK,
            };
            try {
                if (nv.IsOwner()) {
                    int n = piece.OwnerApplyMoveRollback(logicalId);
                    Complete(reqId, n);
                } else {
                    ZPackage pkg = new ZPackage();
                    pkg.Write(logicalId);
                    pkg.Write(reqId);
                    pkg.Write(-1);
                    pkg.Write(0);
                    nv.InvokeRPC("MR_SzafaMvRb", pkg);
                }
            } catch (Exception ex) { MagiaLog.Site("MagiaSzafaNet.RequestRollback", ex); Complete(reqId, 0); }
        }

        // Przywrócenie zdjętych jednostek u źródła: ponawia, dopóki nie przywróci całości
        // albo nie wyczerpie 8 prób.
        private static void RequestRestore(MagiaSzafaPiece piece, int cell, string prefab,
            int amount, long logicalId, Action<int> onAck) {
            // Nothing to restore, or no piece, reports 0 with no request.
            if (piece == null || amount <= 0 || string.IsNullOrEmpty(prefab)) { onAck?.Invoke(0); return; }
            // Captured by enq and by each callback it creates, so both values carry over from one
            // attempt to the next.
            int attempt = 0;
            int restoredTotal = 0;

            // Each attempt registers a fresh request id and asks only for the part not yet
            // restored.
            void enq() {
                attempt++;
                int remaining = amount - restoredTotal;
                if (remaining <= 0) { onAck?.Invoke(restoredTotal); return; }
                ZNetView nv = piece.GetNviewPublic();
                if (nv == null || !nv.IsValid()) {
                    onAck?.Invoke(restoredTotal);
                    return;
                }
                long reqId = NextRequestId();
                s_pending[reqId] = new Pending {
                    RequestId = reqId, Prefab = prefab, Asked = remaining, SentAt = NowSec(),
                    Kind = K_MOVE_RESTORE,
                    OnAck = (int got) => {
                        // Negative results count as zero, and a timeout arrives as 0.
                        restoredTotal += Math.Max(0, got);
                        // Example: amount 10. Attempt 1 gets 6, so attempt 2 asks for 4, gets 4,
                        // and onAck(10) follows. If the results keep falling short, the loop stops
                        // after attempt 8 and reports the partial total.
                        if (restoredTotal >= amount || (got <= 0 && attempt >= 8)) {
                            onAck?.Invoke(restoredTotal);
                        } else if (restoredTotal < amount && attempt < 8) {
                            enq();
                        } else {
                            onAck?.Invoke(restoredTotal);
                        }
                    },
                };
                try {
                    // On the owner, Complete runs the callback synchronously, so repeated attempts
                    // recurse up to 8 levels within one call.
                    if (nv.IsOwner()) {
                        int n = piece.OwnerApplyMoveRestore(logicalId, cell, prefab, remaining);
                        Complete(reqId, n);
                    } else {
                        ZPackage pkg = new ZPackage();
                        pkg.Write(logicalId);
                        pkg.Write(reqId);
                        pkg.Write(cell);
                        pkg.Write(prefab ?? "");
                        pkg.Write(remaining);
                        nv.InvokeRPC("MR_SzafaMvRs", pkg);
                    }
                } catch (Exception ex) { MagiaLog.Site("MagiaSzafaNet.RequestRestore", ex); Complete(reqId, 0); }
            }

            enq();
        }

        /// <summary>
        /// Asks the owner to shrink a reservation to keepAmount. The result is passed on unclamped.
        /// </summary>
        private static void RequestTrimReservation(MagiaSzafaPiece piece, long logicalId, int keepAmount, Action<int> onAck) {
            ZNetView nv = piece.GetNviewPublic();
            // Failure is -1 because RequestMoveType accepts 0 as a valid trim result.
            if (nv == null || !nv.IsValid()) { onAck?.Invoke(-1); return; }
            long reqId = NextRequestId();
            s_pending[reqId] = new Pending {
                RequestId = reqId, SentAt = NowSec(), OnAck = onAck, Kind = K_MOVE_TRIM,
            };
            try {
                if (nv.IsOwner()) {
                    int n = piece.OwnerApplyMoveTrim(logicalId, keepAmount);
                    Complete(reqId, n);
                } else {
                    ZPackage pkg = new ZPackage();
                    pkg.Write(logicalId);
                    pkg.Write(reqId);
                    pkg.Write(keepAmount);
                    pkg.Write(1);
                    nv.InvokeRPC("MR_SzafaMvRb", pkg);
                }
            } catch (Exception ex) { MagiaLog.Site("MagiaSzafaNet.RequestTrim", ex); Complete(reqId, -1); }
        }

        /// <summary>
        /// Overwrites one cell with an encoded blob under logicalId. The owner's result becomes a
        /// bool.
        /// </summary>
        private static void RequestSwapApply(MagiaSzafaPiece piece, int cell, string blob, long logicalId,
            Action<bool> onAck) {
            ZNetView nv = piece.GetNviewPublic();
            if (nv == null || !nv.IsValid()) { onAck?.Invoke(false); return; }
            long reqId = NextRequestId();
            s_pending[reqId] = new Pending {
                RequestId = reqId, SentAt = NowSec(), OnAck = (int n) => onAck?.Invoke(n > 0),
                Kind = K_MOVE_SWAP,
            };
            try {
                if (nv.IsOwner()) {
                    int n = piece.OwnerApplySwapSet(logicalId, cell, blob) ? 1 : 0;
                    Complete(reqId, n);
                } else {
                    ZPackage pkg = new ZPackage();
                    pkg.Write(logicalId);
                    pkg.Write(reqId);
                    pkg.Write(cell);
                    pkg.Write(blob ?? "");
                    nv.InvokeRPC("MR_SzafaSwAp", pkg);
                }
            } catch (Exception ex) { MagiaLog.Site("MagiaSzafaNet.RequestSwapApply", ex); Complete(reqId, 0); }
        }

        /// <summary>
        /// Undoes an earlier swap write identified by its logical id.
        /// </summary>
        private static void RequestSwapRollback(MagiaSzafaPiece piece, long logicalId, Action<bool> onAck) {
            ZNetView nv = piece.GetNviewPublic();
            if (nv == null || !nv.IsValid()) { onAck?.Invoke(false); return; }
            long reqId = NextRequestId();
            s_pending[reqId] = new Pending {
                RequestId = reqId, SentAt = NowSec(), OnAck = (int n) => onAck?.Invoke(n > 0),
                Kind = K_MOVE_SWAP,
            };
            try {
                if (nv.IsOwner()) {
                    int n = piece.OwnerApplySwapRollback(logicalId) ? 1 : 0;
                    Complete(reqId, n);
                } else {
                    ZPackage pkg = new ZPackage();
                    pkg.Write(logicalId);
                    pkg.Write(reqId);
                    nv.InvokeRPC("MR_SzafaMvRb", pkg);
                }
            } catch (Exception ex) { MagiaLog.Site("MagiaSzafaNet.RequestSwapRollback", ex); Complete(reqId, 0); }
        }

        // ============================== ACK handlers ==============================
        internal static void OnDepositAck(long requestId, int accepted) {
            // All ACK handlers call Complete alike; the entry found by id decides how the value is
            // treated.
            Complete(requestId, accepted);
        }

        internal static void OnTakeAck(long requestId, int accepted) {
            Complete(requestId, accepted);
        }

        // Ack dla operacji move/swap (Rsv/Rm/Cm/Rb) — ten sam mechanizm Pending.
        internal static void OnMoveAck(long requestId, int accepted) {
            Complete(requestId, accepted);
        }

        // Odpowiedź ownera na zapytanie o stan operacji.
        // accepted < 0 => owner nie zna tej operacji => ponowne wysłanie żądania.
        internal static void OnOpQueryAck(long requestId, int accepted) {
            // A negative answer resends the stored request without raising Retries, and resets
            // SentAt so the next timeout counts from now. Only entries with resend data are sent
            // again.
            if (accepted < 0) {
                if (s_pending.TryGetValue(requestId, out Pending p)) {
                    p.Querying = false;
                    p.SentAt = NowSec();
                    // Pending is a struct, so TryGetValue yields a copy and changes must be
                    // written back to last.
                    s_pending[requestId] = p;
                    try {
                        if (p.Nv != null && p.Nv.IsValid() && p.ResendPkg != null && !string.IsNullOrEmpty(p.RpcName)) {
                            p.Nv.InvokeRPC(p.RpcName, p.ResendPkg);
                        }
                    } catch (Exception ex) { MagiaLog.Site("MagiaSzafaNet.OnOpQueryAck.resend", ex); }
                }
                return;
            }
            // A non-negative answer is the operation's result and finishes the entry like a normal
            // ACK.
            Complete(requestId, accepted);
        }

        /// <summary>
        /// Removes the entry before invoking the callback, so a callback that registers further
        /// steps, as restore and the move chain do, works on a clean table. Callback exceptions are
        /// logged and not rethrown.
        /// </summary>
        private static void Complete(long requestId, int accepted) {
            if (!s_pending.TryGetValue(requestId, out Pending p)) return;
            s_pending.Remove(requestId);
            // Negative values are clamped to 0 here, except for trim, which reports failure as -1.
            try { p.OnAck?.Invoke(p.Kind == K_MOVE_TRIM ? accepted : Math.Max(0, accepted)); }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaNet.Complete", ex); }
        }

        /// <summary>
        /// Work is collected into lists during the loop and done afterwards, because changing a
        /// Dictionary while enumerating it throws.
        /// </summary>
        internal static void TickTimeouts() {
            double now = NowSec();
            List<long> expired = null;
            List<long> retryList = null;   // ponowne wysłanie tego samego żądania
            List<long> queryList = null;   // durable RPC (dep/take) - zapytanie ownera o stan operacji
            foreach (var kv in s_pending) {
                // Both MagiaSzafaRules checks get the same 4-second limit.
                if (MagiaSzafaRules.MoveTimedOut(kv.Value.SentAt, now, 4f)
                    || MagiaSzafaRules.DepositTimedOut(kv.Value.SentAt, now, 4f)) {
                    bool canResend = kv.Value.Nv != null && kv.Value.Nv.IsValid()
                        && kv.Value.ResendPkg != null && !string.IsNullOrEmpty(kv.Value.RpcName);
                    // Only these three request kinds carry a package that can be resent or
                    // queried.
                    bool isDurable = kv.Value.RpcName == "MR_SzafaDepReq" || kv.Value.RpcName == "MR_SzafaTakeReq"
                        || kv.Value.RpcName == "MR_SzafaDepCell";
                    // Retries counts resends and queries together. For a durable request, values 0
                    // to 2 resend and 3 to 11 query the owner, and 12 expires it. That makes 3
                    // resends and 9 queries, about 52 s if each timeout fires 4 s after SentAt.
                    if (canResend && kv.Value.Retries < 3) {
                        if (retryList == null) retryList = new List<long>();
                        retryList.Add(kv.Key);
                    } else if (isDurable && kv.Value.Retries < 12) {
                        // Po wyczerpaniu ponowień durable RPC odpytuje ownera co 4 s, do 12 prób łącznie.
                        if (queryList == null) queryList = new List<long>();
                        queryList.Add(kv.Key);
                    } else {
                        if (expired == null) expired = new List<long>();
                        expired.Add(kv.Key);
                    }
                }
            }
            if (retryList != null) {
                foreach (long id in retryList) {
                    if (s_pending.TryGetValue(id, out Pending p)) {
                        try {
                            // Retries and SentAt are updated before the send, so a send that
                            // throws still counts and waits another period.
                            p.Retries++;
                            p.SentAt = now;
                            s_pending[id] = p;
                            p.Nv.InvokeRPC(p.RpcName, p.ResendPkg);
                            MagiaLog.Throttled("szafa.net.retry", "Szafa767: retry req=" + id + " n=" + p.Retries, 5f, LogLevel.Info);
                        } catch (Exception ex) { MagiaLog.Site("MagiaSzafaNet.Retry", ex); }
                    }
                }
            }
            if (queryList != null) {
                foreach (long id in queryList) {
                    if (s_pending.TryGetValue(id, out Pending p)) {
                        try {
                            p.Retries++;
                            p.SentAt = now;
                            p.Querying = true;
                            s_pending[id] = p;
                            // The owner answers its own query directly, and continue skips the RPC
                            // and the log.
                            if (p.Piece != null) {
                                ZNetView nv = p.Piece.GetNviewPublic();
                                if (nv != null && nv.IsOwner()) {
                                    int q = p.Piece.OwnerQueryOp(id);
                                    OnOpQueryAck(id, q);
                                    continue;
                                }
                            }
                            if (p.Nv != null && p.Nv.IsValid()) {
                                // The non-owner sends only the id; the answer returns through
                                // OnOpQueryAck.
                                p.Nv.InvokeRPC("MR_SzafaOpQuery", id);
                            }
                            MagiaLog.Throttled("szafa.net.query", "Szafa767: OpQuery req=" + id + " n=" + p.Retries, 5f, LogLevel.Info);
                        } catch (Exception ex) { MagiaLog.Site("MagiaSzafaNet.OpQuery", ex); }
                    }
                }
            }
            if (expired == null) return;
            // Expired entries are completed with 0 (trim with -1), so every caller still gets its callback.
            foreach (long id in expired) Complete(id, s_pending.TryGetValue(id, out Pending e) && e.Kind == K_MOVE_TRIM ? -1 : 0);
        }

        internal static bool HasPendingPrefab(string prefab) {
            return false;
        }

        // True gdy istnieje żądanie czekające na ACK dla tego NetView i prefaba.
        internal static bool HasPendingOn(ZNetView nv, string prefab) {
            // Only entries with Nv set are matched, which in this file means deposit, deposit-cell
            // and take requests. Views are compared by reference.
            if (nv == null || string.IsNullOrEmpty(prefab)) return false;
            foreach (var kv in s_pending) {
                if (kv.Value.Nv == null) continue;
                if (kv.Value.Nv != nv) continue; // jeden piece = jeden NetView
                if (string.Equals(kv.Value.Prefab ?? "", prefab, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// Values for Pending.Kind. In this file only K_MOVE_TRIM changes behaviour, by letting
        /// negative results through Complete and expiry.
        /// </summary>
        private const byte K_MOVE_RESERVE = 1;
        private const byte K_MOVE_REMOVE = 2;
        private const byte K_MOVE_COMMIT = 3;
        private const byte K_MOVE_ROLLBACK = 4;
        private const byte K_MOVE_SWAP = 5;
        private const byte K_MOVE_RESTORE = 6;
        private const byte K_MOVE_TRIM = 7;

        /// <summary>
        /// Value type: each change after a lookup has to be stored back into s_pending.
        /// </summary>
        private struct Pending {
            public long RequestId;
            public string Prefab;
            public int Asked;
            /// <summary>
            /// Reset on every resend, query and resend after a query, so timeouts are measured from
            /// the latest send.
            /// </summary>
            public double SentAt;
            public Action<int> OnAck;
            public byte Kind; // 0 = deposit/take, 1..4 i 6 = move.*, 5 = swap, 7 = trim
            /// <summary>
            /// Shared by resends and queries; TickTimeouts compares it with 3 and 12.
            /// </summary>
            public int Retries;
            public ZNetView Nv;       // target piece nv (wymagany dla retry)
            public ZPackage ResendPkg;// kopia payloadu żądania do reemisji (tylko durable RPC = Dep/DepCell/Take)
            public string RpcName;    // nazwa RPC do retry (tylko durable RPC; move.* jej nie ustawiają)
            public bool Querying;     // trwa zapytanie ownera o stan operacji (durable-only).
            public MagiaSzafaPiece Piece; // do obsłużenia zapytania lokalnie przez ownera; null dla move.*.
        }
    }
}
