/*
 * Keeps one circle's pot fill in step across peers. Set and SetPaid clamp the new fill and apply
 * it locally at once. The view's owner then writes it into the ZDO and broadcasts it to RpcState.
 * A non-owner instead queues the gain in a TxSender, and Flush resends it to the owner as a
 * numbered MR_Tx request until RpcAck settles it. The owner folds each request into the ZDO
 * against a seen ledger so repeats are not counted twice, and any part of a paid pour that does
 * not fit is returned as eitr through a static refund bank kept per player and session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna
{
    // Networked fill of a circle's pot: the owner's ZDO keeps the canonical
    // pour, others forward via RPC, both sides pulse briefly.
    internal sealed class CirclePour
    {
        /// <summary>
        /// How long after a local set or a received state the pot counts as Holding; each apply
        /// path pushes _holdUntil this far ahead.
        /// </summary>
        internal const float HoldSeconds = 0.4f;

        /// <summary>
        /// _rpc names the legacy absolute-value RPC, _zKey the ZDO float holding the canonical
        /// fill, and _site labels log entries and picks the pour effect kind.
        /// </summary>
        private readonly string _rpc, _zKey, _site;
        /// <summary>
        /// Applied to every requested or incoming fill before it is stored or shown; Cap400 and
        /// NonNeg are the stock choices.
        /// </summary>
        private readonly Func<float, float> _clamp;
        /// <summary>
        /// Pushes an accepted fill to whatever shows or uses it; ApplyLocal is its only caller.
        /// </summary>
        private readonly Action<float> _apply;
        /// <summary>
        /// Optional reader of the current fill; when null, Local falls back to _lastApplied.
        /// </summary>
        private readonly Func<float> _get;
        /// <summary>
        /// Optional sender check; when set, the owner refuses remote requests and legacy writes
        /// from rejected senders and answers repeated requests early from the seen ledger.
        /// </summary>
        private readonly Func<long, bool> _authorize;

        private ZNetView _nv;
        private float _holdUntil;
        private float _lastApplied;
        /// <summary>
        /// False until the first ApplyLocal, so the first value is a baseline rather than a gain.
        /// </summary>
        private bool _seeded;
        /// <summary>
        /// Captured on the first paid set with refunds on, together with the session, so refunds go
        /// only to that player in that session.
        /// </summary>
        private Player _payer;
        private ZNet _session;
        /// <summary>
        /// One refund bank per player and session pair; the banks sit in a static list so they can
        /// keep paying out after the pour that filled them is gone.
        /// </summary>
        private sealed class RefundOwner
        {
            internal Player Player;
            internal ZNet Session;
            internal readonly TxRefundBank Bank = new TxRefundBank();
        }
        /// <summary>
        /// Shared by all CirclePour instances; PumpBank drops an entry once its session ends or its
        /// bank is empty.
        /// </summary>
        private static readonly List<RefundOwner> s_banks = new List<RefundOwner>();

        /// <summary>
        /// Shortcut with no fill reader and no sender check.
        /// </summary>
        internal CirclePour(string rpc, string zKey,
                            Func<float, float> clamp, Action<float> apply, string site)
            : this(rpc, zKey, clamp, apply, site, null) { }

        internal CirclePour(string rpc, string zKey,
                            Func<float, float> clamp, Action<float> apply, string site,
                            Func<float> get, Func<long, bool> authorize = null)
        {
            _rpc = rpc; _zKey = zKey; _clamp = clamp; _apply = apply; _site = site;
            _get = get; _authorize = authorize;
        }

        /// <summary>
        /// Clamp choices for the constructor: Cap400 defers to MagiaPoolCaps, NonNeg only keeps the
        /// fill at zero or above.
        /// </summary>
        internal static float Cap400(float p) { return MagiaPoolCaps.Clamp400(p); }
        internal static float NonNeg(float p) { return Mathf.Max(0f, p); }

        /// <summary>
        /// Inclusive, so Holding is still true in the frame where the hold ends.
        /// </summary>
        internal bool Holding { get { return Time.time <= _holdUntil; } }

        /// <summary>
        /// True while remote gains are queued or still waiting for the owner's ack.
        /// </summary>
        internal bool TxPending { get { return _tx.Pending; } }

        /// <summary>
        /// Must run before Set can take the networked path; with a null view the instance stays
        /// local and each Set applies the value and returns. The three MR_Tx names are fixed
        /// strings; only the legacy RPC uses the per-instance name.
        /// </summary>
        internal void Register(ZNetView nv)
        {
            _nv = nv;
            if (nv == null)
                return;
            nv.Register<float>(_rpc, Rpc);
            nv.Register<long, float>("MR_Tx", RpcTx);
            nv.Register<long, float>("MR_TxAck", RpcAck);
            nv.Register<float>("MR_TxState", RpcState);
        }

        // 0.41.61+: what is poured RIGHT NOW. For a v2-alias view that is the
        // LAYERER's own frequency (_get), never _lastApplied: a circle writes no
        // ZDOVars of its own, so the ZNetView is always invalid and _lastApplied
        // stays 0 on every machine. Reading the wrong value meant a pot filled
        // for a family read as 'empty': wrong shimmer/orbit, and Take() refused.
        private float Local()
        {
            if (_get == null)
                return _lastApplied;
            return _get();
        }

        // Observer-side pulse when this pot's fill changes through the network.
        private void FxSeen(float before, float after)
        {
            if (!MagiaPourFx.On ||
                _nv == null || !_nv.IsValid())
                return;
            // The signed change is passed, so a drain reports a negative amount.
            MagiaPourFx.Observed(_nv.transform, after - before, _site);
        }

        // Gains only: the first seeded read establishes the baseline.
        private void ApplyLocal(float v)
        {
            try
            {
                // Read before _lastApplied is overwritten, so it yields the fill from before this
                // apply.
                float before = Local();
                // Only rises of more than 0.0005 count; e.g. a fill going from 120 to 150 notes a
                // gain of 30 under this ZDO's id, and a drop notes nothing.
                if (_seeded && v > before + 0.0005f && _nv != null && _nv.IsValid())
                    MagiaCircleBurstRules.NoteGain(
                        _nv.GetZDO().m_uid.ToString(),
                        Time.time, v - before);
            }
            catch (Exception e) { MagiaLog.Site(_site + ".Gain", e); }
            // Runs even when noting the gain threw, so the value is still applied.
            _seeded = true;
            _lastApplied = v;
            _apply(v);
        }

        internal void Set(float poured)
        {
            Set(poured, 0f);
        }

        // paid>0 may trigger a capped refund when the pot cannot take it all.
        internal void SetPaid(float poured, float paid)
        {
            Set(poured, paid);
        }

        private void Set(float poured, float paid)
        {
            // With transactions off, the absolute value travels instead of a delta.
            if (!MagiaTx.CirclesOn)
            {
                SetLegacy(poured);
                return;
            }
            // Refund bookkeeping needs both a positive payment and refunds enabled.
            bool refund = paid > 0f && MagiaTx.RefundOn;
            if (refund && _payer == null) { _payer = Player.m_localPlayer; _session = ZNet.instance; }
            // 0.42.241+: the request, so an owner clamp can not hand its full
            // difference back. TruncRefund counts the CLAMPED delta only.
            float requested = poured;
            // e.g. with Cap400, a local 100 and a request of 450: poured becomes 400 and delta
            // 300, so TruncRefund compares a requested 350 against 300 placed.
            poured = _clamp(poured);
            float before = Local();
            // What this call adds on top of the local view; a non-owner sends it, and the owner
            // re-bases it onto the ZDO value.
            float delta = poured - before;
            if (refund)
            {
                float r = MagiaTxRefundRules.TruncRefund(paid, requested - before, delta);
                // paid shrinks by what was returned, so later owner or ack refunds only work on
                // the rest.
                if (r > 0f) { Refund(r, "granica puli"); paid -= r; }
            }
            ApplyLocal(poured);
            // 0.41.29+: raise beat on accepted positive fill.
            if (delta > 0.01f && _nv != null)
                MagiaPourFx.Local(_nv.transform, delta,
                    MagiaPourFxRules.KindOfSite(_site));
            _holdUntil = Time.time + HoldSeconds;
            // Without a valid view the change stays local.
            if (_nv == null || !_nv.IsValid())
                return;
            if (_nv.IsOwner())
            {
                ZDO zdo = _nv.GetZDO();
                // Defaults to before, so a ZDO without the key reads as no conflict.
                float shown = zdo.GetFloat(_zKey, before);
                float write = poured;
                // A gap of 0.0005 or more means the ZDO moved away from the local value; e.g.
                // local 100, ZDO 380 and delta 50 give write = clamp(430), which is 400 under
                // Cap400, so only 20 counts as accepted.
                if (Mathf.Abs(shown - before) >= 0.0005f)
                {
                    // Drain/offer arrived in flight: respect it or budget on it.
                    write = _clamp(shown + delta);
                    ApplyLocal(write);
                    if (refund && paid > 0f)
                    {
                        float r = MagiaTxRefundRules.TruncRefund(
                            paid, delta, write - shown);
                        if (r > 0f)
                            Refund(r, "wpłata kogoś innego zapełniła pulę");
                    }
                }
                // The ZDO carries the canonical fill; the broadcast goes out now only if _net lets
                // it through, otherwise Flush sends it once it is due.
                zdo.Set(_zKey, write);
                if (_net.Offer(write, Time.time))
                    SendState(write);
            }
            else if (refund)
                _tx.Add(delta, paid);
            else
                _tx.Add(delta);
        }

        // 0.41.241+: credit eitr after a refusal; see MagiaTxRefundRules.
        private void Refund(float poolUnits, string why)
        {
            // Converted at the current local eitr rate; a non-positive result refunds nothing.
            float eitr = MagiaTxRefundRules.ToEitr(poolUnits, EitrRateNow());
            if (eitr <= 0f)
                return;
            // 0.42.242+: a specific Player and its session, not unscoped Local.
            if (_payer == null || _payer != Player.m_localPlayer ||
                _session != ZNet.instance)
                return;
            RefundOwner owner = null;
            // Linear search; a new bank is added only when none matches, so each player and
            // session pair has at most one.
            foreach (RefundOwner r in s_banks)
            {
                if (r.Player == _payer && r.Session == _session)
                {
                    owner = r;
                    break;
                }
            }
            if (owner == null)
            {
                owner = new RefundOwner { Player = _payer, Session = _session };
                s_banks.Add(owner);
            }
            // Unscaled time keeps the bank's clock running when the time scale is zero.
            owner.Bank.Add(eitr, Time.unscaledTime);
            MagiaLog.Throttled("tx.krag.zwrot",
                _site + ": zwrot " + eitr.ToString("0.0", CultureInfo.InvariantCulture)
                + " eitru graczowi (" + why + ")",
                10f, LogLevel.Info);
            // Pumped at once, and again on each Flush.
            PumpBank();
        }

        // Local rate only.
        private static float EitrRateNow()
        {
            // Negative rates read as zero; if the rate lookup throws, the rate falls back to 1.
            try { return Mathf.Max(0f, MagiaEnergy.Rate()); }
            catch (Exception e) { MagiaLog.Site("CirclePour.EitrRateNow", e); return 1f; }
        }

        // Static: no circle is needed to repay; one bank per (player, session).
        private static void PumpBank()
        {
            // Walks backwards so that RemoveAt does not skip the next entry.
            for (int i = s_banks.Count - 1; i >= 0; i--)
            {
                RefundOwner own = s_banks[i];
                // 0.42.245+: a leftover bank must not pump on the next login.
                if (own.Player == null || own.Session == null ||
                    own.Session != ZNet.instance)
                {
                    s_banks.RemoveAt(i);
                    continue;
                }
                // The flag tells the bank whether its player is the current local player.
                float e = own.Bank.Take(Time.unscaledTime,
                    own.Player == Player.m_localPlayer);
                if (e > 0f)
                    // 0.42.245+: credits the exact player.
                    MagiaEnergy.RefundFor(own.Player, e, RefundKind.Cancel);
                if (!own.Bank.Has)
                    s_banks.RemoveAt(i);
            }
        }

        /// <summary>
        /// Throttles state broadcasts: Offer says whether to send now, Due hands back a value still
        /// owed, and Clear drops it.
        /// </summary>
        private readonly MagiaPourNet _net = new MagiaPourNet();
        // 0.42.248: remote gains are durable transactions, not latest-write state.
        private readonly TxSender _tx = new TxSender(MagiaTx.NewSeqStart());
        /// <summary>
        /// Maps a sequence number to the owner peer ids it was sent to; RpcAck accepts acks only
        /// from those peers.
        /// </summary>
        private readonly Dictionary<long, HashSet<long>> _sentOwners =
            new Dictionary<long, HashSet<long>>();

        // Refunds sent transactions the owner never recorded as seen.
        private void SettleLost(float settleSec)
        {
            // Uses _nv without checks; FlushTx calls it only after checking that the view is
            // valid.
            if (_tx.LimboCount == 0)
                return;
            string seen = _nv.GetZDO().GetString("mr_tx_seen", "");
            long me = MagiaTx.Me();
            float lost;
            // Transactions in limbo longer than settleSec are checked against the owner's seen
            // ledger, and their lost total comes back as a refund.
            _tx.SettleLost(Time.unscaledTime, settleSec,
                seq => MagiaTxRules.SeenHasOrEvicted(seen, me, seq), out lost);
            if (lost > 0f)
                Refund(lost, "właściciel kręgu nie zapisał wpłaty");
        }

        /// <summary>
        /// Legacy path: whole values, so the latest write wins on the owner.
        /// </summary>
        private void SetLegacy(float poured)
        {
            poured = _clamp(poured);
            ApplyLocal(poured);
            _holdUntil = Time.time + HoldSeconds;
            if (_nv == null || !_nv.IsValid())
                return;
            if (_nv.IsOwner())
                _nv.GetZDO().Set(_zKey, poured);
            // Both roles go through the throttle; the owner then broadcasts and a non-owner
            // forwards to the owner.
            if (_net.Offer(poured, Time.time))
                SendLegacy(poured);
        }

        internal void Flush()
        {
            // Refund banks are pumped on every flush, even with nothing pending.
            PumpBank();
            // With nothing pending, no ack is expected, so the sender records are dropped.
            if (!_tx.Pending)
                _sentOwners.Clear();
            float push;
            // A value the throttle held back earlier goes out now, on whichever path is active.
            if (_net.Due(Time.time, out push))
            {
                if (MagiaTx.CirclesOn)
                    SendState(push);
                else
                    SendLegacy(push);
            }
            if (!_tx.Pending || _nv == null || !_nv.IsValid())
                return;
            try { FlushTx(); }
            catch (Exception e) { MagiaLog.Site(_site + ".FlushTx", e); }
        }

        private void FlushTx()
        {
            // 0.42.248: apply a local offer before any nominal ZDO push so a
            // concurrent activation can never erase authorized accumulation.
            if (_nv.IsOwner())
            {
                long queued;
                float amount, paid;
                while (_tx.Drain(out queued, out amount, out paid))
                {
                    float accepted;
                    bool duplicate;
                    ApplyAsOwner(MagiaTx.Me(), queued, amount, out accepted, out duplicate);
                    // Duplicates carry no refund; otherwise the part of the payment that the clamp
                    // cut off is returned.
                    if (!duplicate && paid > 0f && MagiaTx.RefundOn)
                    {
                        float r = MagiaTxRefundRules.TruncRefund(
                            paid, amount, accepted);
                        if (r > 0f)
                            Refund(r, "granica puli po przejęciu kręgu");
                    }
                }
                // As owner nothing more can arrive for these, so limbo is settled with no grace
                // time.
                SettleLost(0f);
                return;
            }
            long owner = _nv.GetZDO().GetOwner();
            // No owner peer yet, so the request waits for a later flush.
            if (owner == 0L)
                return;
            long seq;
            float pending;
            // Poll yields a sequence only when its send or resend is due; the target owner is
            // recorded before the RPC so that its ack is accepted.
            if (_tx.Poll(Time.unscaledTime, out seq, out pending))
            {
                HashSet<long> sent;
                if (!_sentOwners.TryGetValue(seq, out sent)) _sentOwners[seq] = sent = new HashSet<long>();
                sent.Add(owner);
                _nv.InvokeRPC(owner, "MR_Tx", seq, pending);
            }
            // GaveUp counts requests abandoned since the last report; the count is logged at most
            // every 30 seconds and then zeroed.
            if (_tx.GaveUp > 0)
            {
                MagiaLog.Throttled("tx.krag.poddanie",
                    _site + ": brak potwierdzenia właściciela kręgu po "
                    + 5.ToString() + " próbach – paczka "
                    + _tx.LostDelta.ToString("0.0") + " eitru porzucona "
                    + "(stan kręgu odczytasz od właściciela)",
                    30f, LogLevel.Warning);
                _tx.GaveUp = 0;
            }
            // A remote pourer waits 10 unscaled seconds before it treats an unseen transaction as
            // lost.
            SettleLost(10f);
        }

        // Owner only.
        private void ApplyAsOwner(long sender, long seq, float delta,
                                  out float accepted, out bool duplicate)
        {
            ZDO zdo = _nv.GetZDO();
            string seen = zdo.GetString("mr_tx_seen", "");
            string newSeen;
            // OwnerApply works from the ZDO value, falling back to the local fill, and from the
            // seen ledger; it returns the new total and the accepted amount, flags a sender and
            // sequence already seen, and gives the updated ledger.
            float stored = MagiaTxRules.OwnerApply(zdo.GetFloat(_zKey, Local()),
                seen, sender, seq, delta, _clamp,
                out accepted, out duplicate, out newSeen);
            // A repeat changes nothing and sends nothing.
            if (duplicate)
                return;
            zdo.Set(_zKey, stored);
            zdo.Set("mr_tx_seen", newSeen);
            // Forced send so peers receive the new ZDO value along with the state broadcast.
            try { ZDOMan.instance?.ForceSendZDO(zdo.m_uid); }
            catch (Exception e) { MagiaLog.Site(_site + ".Apply", e); }
            float before = Local();
            ApplyLocal(stored);
            FxSeen(before, stored);
            _holdUntil = Time.time + HoldSeconds;
            _net.Clear();      // the canonical state message covers everyone
            SendState(stored);
        }

        // A transaction request from a remote pourer; always answered with an ack.
        private void RpcTx(long sender, long seq, float delta)
        {
            if (_nv == null || !_nv.IsValid())
                return;
            try
            {
                // A non-owner answers NaN, which the sender treats as a redirect rather than a
                // verdict on the amount.
                if (!_nv.IsOwner())
                {
                    _nv.InvokeRPC(sender, "MR_TxAck", seq, float.NaN);
                    return;
                }
                // With a sender check present, a repeat is answered from the ledger before the
                // check runs, so a retried request that was already accepted does not get 0.
                if (_authorize != null && MagiaTxRules.SeenHas(
                        _nv.GetZDO().GetString("mr_tx_seen", ""), sender, seq))
                {
                    _nv.InvokeRPC(sender, "MR_TxAck", seq, MagiaTxRefundRules.DupAck(MagiaTx.RefundOn));
                    return;
                }
                // Rejected senders and negative deltas get 0 accepted, and the pot stays
                // untouched.
                if (_authorize != null && (!_authorize(sender) || delta < 0f))
                {
                    _nv.InvokeRPC(sender, "MR_TxAck", seq, 0f);
                    return;
                }
                if (!MagiaTx.Finite(delta))
                {
                    _nv.InvokeRPC(sender, "MR_TxAck", seq, 0f);
                    return;
                }
                float accepted;
                bool dup;
                ApplyAsOwner(sender, seq, delta, out accepted, out dup);
                _nv.InvokeRPC(sender, "MR_TxAck", seq,
                    dup ? MagiaTxRefundRules.DupAck(MagiaTx.RefundOn) : accepted);
            }
            catch (Exception e) { MagiaLog.Site(_site + ".RpcTx", e); }
        }

        private void RpcAck(long sender, long seq, float accepted)
        {
            HashSet<long> sent;
            // Acks from no peer, or from peers this sequence was never sent to, are ignored.
            if (sender == 0L || !_sentOwners.TryGetValue(seq, out sent) || !sent.Contains(sender)) return;
            float paid, pending;
            bool own = _tx.OnAck(seq, float.IsNaN(accepted),
                out paid, out pending);
            // A real answer closes the sequence; after a NaN redirect the record stays, so a
            // resend to a new owner can still be answered.
            if (own && !float.IsNaN(accepted)) _sentOwners.Remove(seq);
            // 0.42.247: a NaN ownership redirect is not a financial decision.
            if (own && paid > 0f &&
                !float.IsNaN(accepted) && MagiaTx.RefundOn)
            {
                // e.g. pending 50 with only 20 accepted gives TruncRefund its inputs for the 30
                // that did not fit.
                float r = MagiaTxRefundRules.TruncRefund(
                    paid, pending, accepted);
                if (r > 0f)
                    Refund(r, "właściciel kręgu obciął wpłatę");
            }
        }

        private void RpcState(long sender, float poured)
        {
            // Only the view's owner may set state; the owner also receives its own broadcast and
            // skips it here.
            if (!MagiaPeerIdentity.OwnsView(sender, _nv) || _nv.IsOwner() ||
                !MagiaTx.Finite(poured))
                return;
            float before = Local();
            // Unconfirmed local gains are added on top so pours still in flight are not undone on
            // screen; e.g. an owner value of 200 plus 30 unconfirmed shows 230 before clamping.
            ApplyLocal(_clamp(poured + _tx.Unconfirmed));
            FxSeen(before, Local());
            _holdUntil = Time.time + HoldSeconds;
        }

        private void SendState(float p)
        {
            if (_nv == null || !_nv.IsValid() || !_nv.IsOwner())
                return;
            try { ZDOMan.instance?.ForceSendZDO(_nv.GetZDO().m_uid); }
            catch (Exception e) { MagiaLog.Site(_site + ".Send", e); }
            // Everybody includes the owner, and RpcState ignores it there.
            _nv.InvokeRPC(ZNetView.Everybody, "MR_TxState", p);
        }

        private void SendLegacy(float p)
        {
            if (_nv == null || !_nv.IsValid())
                return;
            if (_nv.IsOwner())
            {
                try { ZDOMan.instance?.ForceSendZDO(_nv.GetZDO().m_uid); }
                catch (Exception e) { MagiaLog.Site(_site + ".Send", e); }
                _nv.InvokeRPC(ZNetView.Everybody, _rpc, p);
            }
            else
                _nv.InvokeRPC(_nv.GetZDO().GetOwner(), _rpc, p);
        }

        private void Rpc(long sender, float poured)
        {
            // The sender check applies only when this peer owns the view.
            if (_authorize != null && _nv != null && _nv.IsOwner() &&
                !_authorize(sender))
                return;
            if (_nv == null || !_nv.IsValid() || !MagiaTx.Finite(poured))
                return;
            // Mixed-version fallback ONLY: with circles on, the transaction
            // path owns the pot.
            if (MagiaTx.CirclesOn)
                return;
            // A non-owner accepts legacy values only from the view's owner.
            if (!_nv.IsOwner() && !MagiaPeerIdentity.OwnsView(sender, _nv))
                return;
            poured = _clamp(poured);
            float before = Local();
            if (_nv.IsOwner())
            {
                // Only the owner stores and force-sends the value; others just show it.
                _nv.GetZDO().Set(_zKey, poured);
                try { ZDOMan.instance?.ForceSendZDO(_nv.GetZDO().m_uid); }
                catch (Exception e) { MagiaLog.Site(_site + ".Rpc", e); }
            }
            ApplyLocal(poured);
            FxSeen(before, poured);
            _holdUntil = Time.time + HoldSeconds;
        }
    }
}
