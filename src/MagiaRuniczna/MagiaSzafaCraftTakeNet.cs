/*
 * Moves items out of a remote szafa for crafting, through the szafa's ZDO owner. RequestForeign
 * picks pieces in craft range, nearest first, and calls Request. Request stores a Pend under a
 * fresh request id, then either applies the take locally when this client owns the ZDO or sends an
 * RPC to the owner. OnAck consumes the matching Pend, gives the accepted items to the local
 * inventory through GivePrefab, and reports the delivered count through Confirm. A ConfirmPend is
 * re-sent by Tick until OnConfirmAck removes it or the tries run out, so Tick must run regularly.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Crafting from a remote wardrobe. The client asks the wardrobe's ZDO owner, who takes the items
    /// once per requestId. The client adds what it received (overflow dropped on the ground) and confirms
    /// the delivered count; the confirmation is re-sent until acknowledged.
    /// </summary>
    internal static class MagiaSzafaCraftTakeNet
    {
        /// <summary>
        /// While an unanswered request for a prefab is younger than this, HasPending is true and
        /// RequestForeign asks no piece again.
        /// </summary>
        internal const float PendingBlockSec = 8f;   // own pending request blocks further asks for this prefab
        /// <summary>
        /// Tick removes Pend entries older than this; a later ack for them is ignored by OnAck.
        /// </summary>
        internal const float PendForgetSec = 600f;   // forget a still-open request only this long after send
        /// <summary>
        /// Tick re-sends every 2 s. Tries reaches 16 on the sixteenth due check and the entry is
        /// dropped, so there are at most 15 resends after the first send.
        /// </summary>
        internal const float ConfirmRetrySec = 2f;
        internal const int ConfirmMaxTries = 15;

        private struct Pend
        {
            /// <summary>
            /// Req is also the dictionary key, Asked caps the accepted count in OnAck, and OnDone
            /// receives the delivered count.
            /// </summary>
            public long Req; public MagiaSzafaPiece Piece; public string Prefab;
            public int Asked; public Action<int> OnDone; public float SentAt;
        }

        // 824: already asked wardrobe (D3D: voided structural source must not be begged again before reply/confirm).
        internal static bool HasPending(string prefab)
        {
            float now = Time.unscaledTime;
            // Any open request for the same prefab blocks, even one sent to a different piece.
            foreach (var kv in s_pend)
                if (kv.Value.Prefab == prefab && now - kv.Value.SentAt < PendingBlockSec) return true;
            return false;
        }

        private struct ConfirmPend
        {
            /// <summary>
            /// Delivered is the count re-sent, NextAt is the next resend time, and Tries counts
            /// resends.
            /// </summary>
            public MagiaSzafaPiece Piece; public int Delivered; public float NextAt; public int Tries;
        }

        private static readonly Dictionary<long, Pend> s_pend = new Dictionary<long, Pend>();
        private static readonly Dictionary<long, ConfirmPend> s_confirm = new Dictionary<long, ConfirmPend>();
        /// <summary>
        /// Tick collects keys here first because a dictionary cannot be changed while it is
        /// enumerated.
        /// </summary>
        private static readonly List<long> s_tmp = new List<long>();

        // Ask foreign wardrobes in craft range, nearest to the player first, until the wanted amount is covered.
        // Returns the amount asked for; with an own pending request for this prefab the whole amount counts as asked.
        internal static int RequestForeign(Player p, string prefab, int want, Vector3? stationPos)
        {
            if (p == null || want <= 0 || string.IsNullOrEmpty(prefab)) return 0;
            // Returning want lets the caller treat the amount as covered while the earlier request
            // is open, without sending a new one.
            if (HasPending(prefab)) return want; // keep craft enabled while the request is open
            int rem = want;
            var pos = p.transform.position;
            var list = MagiaSzafaPiece.All();
            list.Sort((a, b) =>
            {
                // Sorted by squared distance to the player; null entries sort last.
                float da = a != null ? (a.transform.position - pos).sqrMagnitude : float.MaxValue;
                float db = b != null ? (b.transform.position - pos).sqrMagnitude : float.MaxValue;
                return da.CompareTo(db);
            });
            foreach (var pc in list)
            {
                if (rem <= 0) break;
                // Pieces this client can take from directly are skipped; only those needing the
                // owner round trip are asked here.
                if (pc == null || pc.CanTakeDirectForCraft()) continue;
                if (!MagiaSzafaCraft.WardrobeInCraftRangeOf(p, pc, stationPos)) continue;
                if (!pc.MayUseForCraftNow()) continue; // D3D: voided/in-use refuses; even if CountCraftable looks positive
                int c = pc.CountCraftable(prefab);
                if (c <= 0) continue;
                // E.g. want 5, with a first piece holding 3 and a second holding 4, asks for 3 and
                // then 2.
                int ask = rem < c ? rem : c;
                // No callback is passed, so the result lands only in the inventory through OnAck.
                Request(pc, prefab, ask, null);
                rem -= ask;
            }

            // This is the amount asked, not received: want 5 with only 3 craftable in range gives
            // 3.
            return want - rem;
        }

        /// <summary>Re-send unanswered confirmations; forget very old still-open requests.</summary>
        internal static void Tick()
        {
            if (s_confirm.Count == 0 && s_pend.Count == 0) return;
            float now = Time.unscaledTime;
            s_tmp.Clear();
            foreach (var kv in s_confirm)
                if (now >= kv.Value.NextAt) s_tmp.Add(kv.Key);
            for (int i = 0; i < s_tmp.Count; i++)
            {
                long id = s_tmp[i];
                var cp = s_confirm[id]; cp.Tries++;
                // Entries past the try limit, or whose piece is gone, are dropped with a throttled
                // warning.
                if (cp.Tries > ConfirmMaxTries || cp.Piece == null) { s_confirm.Remove(id); MagiaLog.Throttled("szafa.crafttake.noack", "CraftTake818: brak potwierdzenia od właściciela req=" + id, 30f, LogLevel.Warning); continue; }
                // ConfirmPend is a struct, so the new Tries and NextAt must be stored back or they
                // are lost.
                cp.NextAt = now + ConfirmRetrySec; s_confirm[id] = cp;
                SendConfirm(cp.Piece, id, cp.Delivered);
            }

            s_tmp.Clear();
            foreach (var kv in s_pend)
                if (now - kv.Value.SentAt > PendForgetSec) s_tmp.Add(kv.Key);
            for (int i = 0; i < s_tmp.Count; i++) s_pend.Remove(s_tmp[i]);
        }

        private static int GivePrefab(Inventory inv, string prefab, int amount)
        {
            if (amount <= 0 || string.IsNullOrEmpty(prefab)) return 0;
            int left = amount;
            int inInv = 0;

            // 1) Normal inventory path: stacking and AddItem. For crystals this usually stacks onto
            //    an existing stack and succeeds for the whole requested amount.
            try
            {
                if (inv != null)
                {
                    // The whole amount is tried in one AddItem; a non-null result is treated as
                    // all of it added.
                    if (inv.AddItem(prefab, left, 1, 0, 0L, "", false, false) != null)
                    {
                        inInv = amount; left = 0;
                    }
                    else
                    {
                        // Adding the full amount at once can fail — keep adding in max-stack chunks
                        // until the inventory truly refuses.
                        GameObject gip = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                        ItemDrop idp = gip != null ? gip.GetComponent<ItemDrop>() : null;
                        // The fallback uses chunks of the prefab's max stack size, or 1 if the
                        // prefab is unknown, and stops at the first refused chunk. E.g. 120 at
                        // stack 50 tries 50, 50 and then 20.
                        int chunk = idp != null ? Math.Max(1, idp.m_itemData.m_shared.m_maxStackSize) : 1;
                        while (left > 0)
                        {
                            int t = left < chunk ? left : chunk;
                            if (inv.AddItem(prefab, t, 1, 0, 0L, "", false, false) == null) break;
                            inInv += t; left -= t;
                        }
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaCraftTakeNet.GivePrefab#inv", e); }

            // 2) Inventory refused the remainder: drop it on the ground when the overflow rule allows it.
            if (left > 0 && MagiaGiveOverflowRules809.ShouldDropRemainder_NEW(amount, inInv))
            {
                // The rest is dropped in front of the local player in stack-sized chunks.
                try
                {
                    Player pl = Player.m_localPlayer;
                    GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                    ItemDrop idp = go != null ? go.GetComponent<ItemDrop>() : null;
                    if (pl != null && go != null && idp != null)
                    {
                        int max = Math.Max(1, idp.m_itemData.m_shared.m_maxStackSize);
                        int left2 = left;
                        while (left2 > 0)
                        {
                            int chunk = left2 < max ? left2 : max;
                            var data = idp.m_itemData.Clone();
                            data.m_dropPrefab = go;
                            data.m_stack = chunk;
                            Vector3 dpos = pl.transform.position + pl.transform.forward * 0.6f + Vector3.up;
                            // Each drop gets its own clone of the item data with the chunk as its
                            // stack.
                            var drop = ItemDrop.DropItem(data, chunk, dpos, Quaternion.identity);
                            // 819/820/823: never count a drop that did not appear.
                            if (drop == null)
                            {
                                if (MagiaRunicznaPlugin.Log != null) MagiaRunicznaPlugin.Log.LogWarning("CraftTake809: DropItem failed prefab=" + prefab + " n=" + chunk);
                                break;
                            }
                            if (MagiaRunicznaPlugin.Log != null) MagiaRunicznaPlugin.Log.LogInfo("CraftTake809: overflow → ground prefab=" + prefab + " ×" + chunk + " (inv got " + inInv + "/" + amount + ")");
                            left2 -= chunk;
                        }
                        // left2 == left if first chunk failed (break on null)
                        if (left2 != left) left = left2;
                    }
                    else if (MagiaRunicznaPlugin.Log != null)
                        MagiaRunicznaPlugin.Log.LogWarning("CraftTake809: cannot drop overflow prefab=" + prefab + " left=" + left);
                }
                catch (Exception e) { MagiaLog.Site("MagiaSzafaCraftTakeNet.GivePrefab#drop", e); }
            }

            // E.g. amount 10 with inInv 6 leaves 4; if all four drop, left ends at 0 and dropped
            // is 4. If the first drop fails, left stays 4 and dropped is 0.
            int dropped = amount - inInv - left;
            if (dropped < 0) dropped = 0;
            // The final delivered count comes from the overflow rule applied to these three
            // numbers.
            return MagiaGiveOverflowRules809.AccountDelivered_NEW(amount, inInv, dropped);
        }

        internal static void Request(MagiaSzafaPiece piece, string prefab, int want, Action<int> onDone)
        {
            // Every early refusal calls onDone(0), so a waiting caller is released.
            if (piece == null || want <= 0 || string.IsNullOrEmpty(prefab)) { if (onDone != null) onDone(0); return; }
            var nv = piece.GetNviewPublic();
            if (nv == null || !nv.IsValid()) { if (onDone != null) onDone(0); return; }
            long reqId = MagiaSzafaNet.NextRequestId();
            var pkg = new ZPackage();
            pkg.Write(reqId); pkg.Write(prefab); pkg.Write(want);
            // The Pend is stored before the ownership check so that a synchronous local OnAck can
            // find it.
            s_pend[reqId] = new Pend { Req = reqId, Piece = piece, Prefab = prefab, Asked = want, OnDone = onDone, SentAt = Time.unscaledTime };
            try
            {
                // When this client owns the ZDO, the take is applied here and its result goes
                // straight to OnAck with sender 0.
                if (nv.IsOwner()) OnAck(0L, reqId, piece.OwnerApplyCraftTake(reqId, prefab, want));
                else
                {
                    long owner = nv.GetZDO().GetOwner();
                    // With no owner nobody can answer, so the Pend is removed and onDone gets 0.
                    if (owner == 0L) { s_pend.Remove(reqId); if (onDone != null) onDone(0); return; }
                    // The package carries reqId, prefab and want in that order.
                    nv.InvokeRPC(owner, MagiaSzafaCraftTakeRules807.RpcReq, new object[] { pkg });
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaCraftTakeNet.Request", e); }
        }

        internal static void OnAck(long sender, long requestId, int accepted)
        {
            Pend pend;
            // The entry is removed right away, so a second ack for the same id finds nothing.
            if (!s_pend.TryGetValue(requestId, out pend)) return; // retry / foreign id / already answered
            s_pend.Remove(requestId);
            // accepted is clamped into 0..Asked: an ack of 7 for 5 asked becomes 5.
            if (accepted > pend.Asked) accepted = pend.Asked;
            if (accepted < 0) accepted = 0;
            int delivered = 0;
            try
            {
                Player p = Player.m_localPlayer;
                var inv = p != null ? p.GetInventory() : null;
                if (accepted > 0 && inv != null)
                {
                    delivered = GivePrefab(inv, pend.Prefab, accepted);
                    // Cached counts are invalidated only when items were actually given.
                    MagiaSzafaCraft.Invalidate();
                    MagiaBookInventory.InvalidateCounts();
                }
                // accepted==0 is still confirmed: it releases the owner's pending hold
                Confirm(pend.Piece, requestId, delivered);
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaCraftTakeNet.OnAck", e); }
            // A separate try lets OnDone run even if giving or confirming threw.
            try { if (pend.OnDone != null) pend.OnDone(delivered); } // finish on the exact added count
            catch (Exception e) { MagiaLog.Site("MagiaSzafaCraftTakeNet.OnDone", e); }
        }

        private static void Confirm(MagiaSzafaPiece piece, long requestId, int delivered)
        {
            // Request id 0 is never confirmed.
            if (piece == null || requestId == 0L) return;
            var nv = piece.GetNviewPublic();
            if (nv == null || !nv.IsValid()) return;
            try
            {
                // A local owner confirms directly, and no retry entry is created.
                if (nv.IsOwner()) { piece.OwnerConfirmCraftTake(requestId, delivered); return; }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaCraftTakeNet.Confirm", e); return; }
            // The retry entry is stored before the first send; SendConfirm removes it if this
            // client has since become the owner.
            s_confirm[requestId] = new ConfirmPend { Piece = piece, Delivered = delivered, NextAt = Time.unscaledTime + ConfirmRetrySec, Tries = 0 };
            SendConfirm(piece, requestId, delivered);
        }

        private static void SendConfirm(MagiaSzafaPiece piece, long requestId, int delivered)
        {
            try
            {
                var nv = piece != null ? piece.GetNviewPublic() : null;
                if (nv == null || !nv.IsValid()) return;
                if (nv.IsOwner()) { piece.OwnerConfirmCraftTake(requestId, delivered); s_confirm.Remove(requestId); return; }
                long owner = nv.GetZDO().GetOwner();
                // With no owner the send is skipped; the entry stays, and Tick tries again later.
                if (owner == 0L) return;
                // requestId and delivered travel as separate RPC arguments, not in a package.
                nv.InvokeRPC(owner, MagiaSzafaCraftTakeRules807.RpcConfirm, new object[] { requestId, delivered });
            }
            catch (Exception e) { MagiaLog.Site("MagiaSzafaCraftTakeNet.SendConfirm", e); }
        }

        internal static void OnConfirmAck(long requestId, int accepted)
        {
            // Removing an id that is not present does nothing, so repeated acks change nothing.
            s_confirm.Remove(requestId);
            MagiaLog.Throttled("szafa.crafttake.confirm", "CraftTake807: confirmAck req=" + requestId + " v=" + accepted, 30f, LogLevel.Info);
        }
    }
}
