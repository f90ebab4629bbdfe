/*
 * Runs a networked rune sign. Its owner ID, poured eitr, bound flag and arrival flag live on the
 * sign's ZDO, and a static registry of live instances serves lookups by player ID or by camera
 * raycast. Only the ZDO network owner writes those values directly. A non-owner queues pour and
 * bind changes in two TxSender queues, and Update flushes them as RPCs to the current owner. The
 * owner applies each change once, tracking sequences in a seen-string, and acks with the accepted
 * amount or NaN. Acks charge the local player, fire a deferred bind callback and, together with
 * the death/arrival statics, move a player to a bound sign and destroy it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using MagiaRuniczna;
using UnityEngine;
using UnityEngine.Rendering;

namespace RuneOfPertho
{
    public class PerthoSign : MonoBehaviour
    {
        /// <summary>
        /// ZDO keys. ZOwner is the placing player's ID, which differs from the ZDO network owner
        /// read by GetOwner in RpcAck and FlushTx. ZArrive is set to 1 by ArmArrive and checked in
        /// Arrive.
        /// </summary>
        internal const string ZOwner = "PerthoOwner", ZPoured = "PerthoPoured", ZBound = "PerthoBound", ZArrive = "PerthoArrive";
        /// <summary>
        /// Shown centre-screen on every arrival path that breaks the sign.
        /// </summary>
        internal const string BreakMsg = "Znak Pertho pękł. Zapas 700 przepadł.";

        private ZNetView _nv;
        private Transform _mark;
        private Light _light;
        private Renderer _halo;
        private LineRenderer _ring;
        /// <summary>
        /// Glow fade factor from 0 to 1, eased toward its target in DrawGlow.
        /// </summary>
        private float _glow;
        private readonly List<LineRenderer> _lines = new List<LineRenderer>();
        /// <summary>
        /// Cached copies of ZDO values, refreshed every Update and written at once by the owner
        /// paths so the same frame sees the change.
        /// </summary>
        private float _poured;
        private int _bound;

        /// <summary>
        /// Every awakened instance is added here and removed in OnDestroy; lookups below scan it
        /// linearly and skip null entries.
        /// </summary>
        internal static readonly List<PerthoSign> All = new List<PerthoSign>();

        /// <summary>
        /// Pour amounts and the bound flag use separate senders, each starting its own sequence, so
        /// one queue's retries never block the other.
        /// </summary>
        private readonly MagiaRuniczna.TxSender _txPour = new MagiaRuniczna.TxSender(MagiaRuniczna.MagiaTx.NewSeqStart());
        private readonly MagiaRuniczna.TxSender _txBound = new MagiaRuniczna.TxSender(MagiaRuniczna.MagiaTx.NewSeqStart());

        /// <summary>
        /// Set only by BindDeferred. It is cleared when consumed, when SetBound replaces the
        /// pending flag, or when a queue gives up.
        /// </summary>
        private Action _onBoundAck;
        /// <summary>
        /// Peer each queue last sent to. AckFromValid accepts it so an ack from the previous owner
        /// still settles after ownership moves.
        /// </summary>
        private long _ackPeerPour, _ackPeerBound;

        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            All.Add(this);
            BuildVisual();
            if (_nv != null)
            {
                try
                {
                    // All three RPCs carry (sequence, float); the sender ID is supplied by the RPC
                    // layer. A registration failure is only logged.
                    _nv.Register<long, float>("MR_Tx", (Action<long, long, float>)RpcTx);
                    _nv.Register<long, float>("MR_TxFlag", (Action<long, long, float>)RpcFlag);
                    _nv.Register<long, float>("MR_TxAck", (Action<long, long, float>)RpcAck);
                }
                catch (Exception ex) { MagiaLog.Site("PerthoSign.Awake#tx", ex); }
            }
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        private void Update()
        {
            if (_nv != null && _nv.IsValid() && _nv.GetZDO() != null)
            {
                // Re-read every frame so non-owners see the owner's writes.
                _poured = _nv.GetZDO().GetFloat(ZPoured, 0f);
                _bound = _nv.GetZDO().GetInt(ZBound, 0);
            }
            // Also runs on the owner, so entries queued while this client was a non-owner are
            // drained locally once it becomes owner.
            if (_txPour.Pending || _txBound.Pending)
            {
                try { FlushTx(); }
                catch (Exception ex) { MagiaLog.Site("PerthoSign.FlushTx", ex); }
            }
            Draw();
        }

        // ---- stan ----

        internal float Poured => _poured;
        /// <summary>Ile właściciel wlał – optymistycznie: wysłane wlanie widać od razu.</summary>
        internal float PouredView => _poured + _txPour.Unconfirmed;
        /// <summary>Wlanie jeszcze niepotwierdzone przez właściciela znaku.</summary>
        internal float UnpaidEitr => _txPour.Unconfirmed;
        internal bool BoundPending => _txBound.Pending;
        internal bool Bound => _bound != 0;
        /// <summary>
        /// Reads the ZDO directly instead of the cached _bound, so it holds even before this
        /// frame's Update; any error yields false.
        /// </summary>
        internal bool BoundZdo
        {
            get
            {
                try { return _nv != null && _nv.IsValid() && _nv.GetZDO() != null && _nv.GetZDO().GetInt(ZBound, 0) != 0; }
                catch (Exception ex) { MagiaLog.Site("PerthoSign.BoundZdo", ex); return false; }
            }
        }
        /// <summary>
        /// Returns 0 when there is no ZDO or reading fails.
        /// </summary>
        internal long Owner
        {
            get
            {
                try { return _nv != null && _nv.GetZDO() != null ? _nv.GetZDO().GetLong(ZOwner, 0L) : 0L; }
                catch (Exception ex) { MagiaLog.Site("PerthoSign.L53", ex); return 0L; }
            }
        }

        /// <summary>Wlewanie etheru: wykonuje tylko właściciel ZDO.</summary>
        internal void AddPoured(float add)
        {
            // Non-owners are ignored silently; they must go through TryPourTx.
            if (_nv == null || !_nv.IsOwner() || _nv.GetZDO() == null) return;
            // Clamped to 0..SignNeed. For example, with 10 missing and add 25, the stored value is
            // exactly SignNeed; a negative add cannot go below 0.
            float v = Mathf.Clamp(_poured + add, 0f, PerthoState.SignNeed);
            _nv.GetZDO().Set(ZPoured, v);
            _poured = v;
        }

        /// <summary>
        /// True only for a valid non-owner with transactions on; otherwise callers write directly
        /// or refuse.
        /// </summary>
        private bool TxNonOwner => MagiaTx.PerthoOn && _nv != null && _nv.IsValid() && _nv.GetZDO() != null && !_nv.IsOwner();

        internal bool TryPourTx(float add)
        {
            // Returns false for the owner as well, so the caller must then use AddPoured. NaN,
            // infinity, zero and negative amounts are rejected.
            if (!TxNonOwner || !MagiaTxRules.IsFinite(add) || add <= 0f) return false;
            // PouredView shows the amount at once, but the player is charged only in RpcAck with
            // what the owner accepted.
            _txPour.Add(add);
            return true;
        }

        internal void SetBound(bool on)
        {
            if (TxNonOwner)
            {
                // Reset drops any earlier unsent or unacked flag so only the latest request is
                // sent; a plain SetBound carries no callback.
                _onBoundAck = null;
                _txBound.Reset();
                // 1 binds and -1 unbinds; the owner treats any value not above 0.5 as unbind.
                _txBound.Add(on ? 1f : -1f);
                return;
            }
            if (_nv == null || !_nv.IsOwner() || _nv.GetZDO() == null) return;
            _nv.GetZDO().Set(ZBound, on ? 1 : 0);
            _bound = on ? 1 : 0;
        }

        /// <summary>
        /// Returns true only when the bind was queued and onAccepted waits for the ack. On false
        /// the bind was applied directly, or ignored without a ZDO, and onAccepted is not stored or
        /// called.
        /// </summary>
        internal bool BindDeferred(Action onAccepted)
        {
            if (!TxNonOwner) { SetBound(true); return false; }
            _txBound.Reset();
            _txBound.Add(1f);
            _onBoundAck = onAccepted;
            return true;
        }

        /// <summary>
        /// Upper-bound function handed to OwnerApply so clamping matches AddPoured.
        /// </summary>
        private static float ClampSign(float v) => Mathf.Clamp(v, 0f, PerthoState.SignNeed);

        private float ApplyPourAsOwner(long sender, long seq, float delta)
        {
            var z = _nv.GetZDO();
            // Invalid deltas accept nothing and leave no seen entry.
            if (!MagiaTxRules.IsFinite(delta) || delta <= 0f) return 0f;
            var seen = z.GetString("mr_tx_seen", "");
            string nextSeen; float accepted; bool dup;
            // OwnerApply yields the new total, the accepted part (smaller than delta when
            // clamped), a duplicate flag and the updated seen-string.
            var cur = MagiaTxRules.OwnerApply(z.GetFloat(ZPoured, 0f), seen, sender, seq, delta, ClampSign, out accepted, out dup, out nextSeen);
            // A repeated sequence writes nothing and reports delta as accepted.
            if (dup) return delta;
            z.Set(ZPoured, cur);
            z.Set("mr_tx_seen", nextSeen);
            _poured = cur;
            // Pushes the change to peers now instead of waiting for regular sync.
            try { ZDOMan.instance?.ForceSendZDO(z.m_uid); } catch (Exception ex) { MagiaLog.Site("PerthoSign.ApplyPour.Send", ex); }
            return accepted;
        }

        private void ApplyFlagAsOwner(long sender, long seq, float on)
        {
            var z = _nv.GetZDO();
            var seen = z.GetString("mr_tx_seen", "");
            // A flag already applied for this sender and sequence is not written again.
            if (MagiaTxRules.SeenHas(seen, sender, seq)) return;
            // Non-finite values count as unbind.
            int val = MagiaTxRules.IsFinite(on) && on > 0.5f ? 1 : 0;
            z.Set(ZBound, val);
            z.Set("mr_tx_seen", MagiaTxRules.SeenAdd(seen, sender, seq));
            _bound = val;
            try { ZDOMan.instance?.ForceSendZDO(z.m_uid); } catch (Exception ex) { MagiaLog.Site("PerthoSign.ApplyFlag.Send", ex); }
        }

        private void RpcTx(long sender, long seq, float delta)
        {
            if (_nv == null || !_nv.IsValid()) return;
            try
            {
                // A peer that lost ownership answers NaN, which the sender treats as a failed
                // attempt.
                if (!_nv.IsOwner()) { _nv.InvokeRPC(sender, "MR_TxAck", seq, float.NaN); return; }
                var accepted = ApplyPourAsOwner(sender, seq, delta);
                // accepted can be 0 when the delta was invalid or the sign was already full.
                _nv.InvokeRPC(sender, "MR_TxAck", seq, accepted);
            }
            catch (Exception ex) { MagiaLog.Site("PerthoSign.RpcTx", ex); }
        }

        private void RpcFlag(long sender, long seq, float on)
        {
            if (_nv == null || !_nv.IsValid()) return;
            try
            {
                if (!_nv.IsOwner()) { _nv.InvokeRPC(sender, "MR_TxAck", seq, float.NaN); return; }
                ApplyFlagAsOwner(sender, seq, on);
                // The owner always acks a flag with 1, duplicates included.
                _nv.InvokeRPC(sender, "MR_TxAck", seq, 1f);
            }
            catch (Exception ex) { MagiaLog.Site("PerthoSign.RpcFlag", ex); }
        }

        // Ack przyjmowany tylko od obecnego właściciela ZDO albo od tego, do kogo
        // ten nadawca ostatnio pisał.
        internal static bool AckFromValid(long sender, long currentOwner, long lastTarget)
            => sender != 0 && (sender == currentOwner || sender == lastTarget);

        private void RpcAck(long sender, long seq, float accepted)
        {
            long curOwner = 0;
            try { if (_nv != null && _nv.IsValid() && _nv.GetZDO() != null) curOwner = _nv.GetZDO().GetOwner(); }
            catch (Exception ex) { MagiaLog.Site("PerthoSign.RpcAck.Owner", ex); }
            // Each queue validates the sender against its own last target.
            bool fromPour = AckFromValid(sender, curOwner, _ackPeerPour);
            bool fromBound = AckFromValid(sender, curOwner, _ackPeerBound);
            if (!fromPour && !fromBound) return;
            // NaN from the peer marks a failed attempt rather than an amount.
            bool failed = float.IsNaN(accepted);
            // Once the pour queue takes the sequence, the bound queue is not consulted.
            if (fromPour && _txPour.OnAck(seq, failed))
            {
                // Charges only what the owner accepted. For example, queuing 50 when the sign
                // lacks 20 gets an ack of 20, and the player pays 20.
                if (!failed) PayAccepted(accepted);
                return;
            }
            if (fromBound && _txBound.OnAck(seq, failed) && !failed)
            {
                // The callback is taken and cleared before invoking, so it runs at most once even
                // if it throws.
                var cb = _onBoundAck; _onBoundAck = null;
                try { cb?.Invoke(); } catch (Exception ex) { MagiaLog.Site("PerthoSign.BoundAck", ex); }
            }
        }

        private static void PayAccepted(float eitr)
        {
            var p = Player.m_localPlayer;
            // Amounts at or below 0.0001, and non-finite ones, are not charged.
            if (p == null || !MagiaTxRules.IsFinite(eitr) || eitr <= 0.0001f) return;
            PerthoCaster.Pay(p, eitr);
        }

        private void FlushTx()
        {
            if (_nv == null || !_nv.IsValid() || _nv.GetZDO() == null) return;
            // As owner, queued entries are applied locally with the local ID as sender, so
            // duplicate tracking uses the same seen-string as remote RPCs.
            if (_nv.IsOwner())
            {
                var me = MagiaTx.Me();
                // Each drained pour is charged right away with the amount actually accepted.
                while (_txPour.Drain(out var seq, out var val))
                    PayAccepted(ApplyPourAsOwner(me, seq, val));
                while (_txBound.Drain(out var bseq, out var bval))
                {
                    ApplyFlagAsOwner(me, bseq, bval);
                    var cb = _onBoundAck; _onBoundAck = null;
                    // The callback is cleared for every drained flag but invoked only for a bind.
                    if (bval > 0.5f) { try { cb?.Invoke(); } catch (Exception ex) { MagiaLog.Site("PerthoSign.BoundOwn", ex); } }
                }
                return;
            }
            // A ZDO with no network owner (0) is left pending until one exists.
            var target = _nv.GetZDO().GetOwner();
            if (target == 0) return;
            // Poll uses unscaled time so resend timing runs on even when game time is scaled.
            if (_txPour.Poll(Time.unscaledTime, out var ps, out var pd))
            {
                // The target is recorded before sending so its ack validates even if ownership
                // changes meanwhile.
                _ackPeerPour = target;
                _nv.InvokeRPC(target, "MR_Tx", ps, pd);
            }
            if (_txBound.Poll(Time.unscaledTime, out var fs, out var fd))
            {
                _ackPeerBound = target;
                _nv.InvokeRPC(target, "MR_TxFlag", fs, fd);
            }
            // The warning is throttled to once per 30 s; the give-up counters reset and a pending
            // bind callback is dropped.
            if (_txPour.GaveUp > 0 || _txBound.GaveUp > 0)
            {
                MagiaLog.Throttled("tx.pertho.poddanie", "Pertho: brak potwierdzenia właściciela znaku po " + 5 + " próbach – paczka porzucona, eitr za nią nie zszedł", 30f, LogLevel.Warning);
                _txPour.GaveUp = 0; _txBound.GaveUp = 0;
                _onBoundAck = null;
            }
        }

        internal void ArmArrive()
        {
            // Only the network owner arms the sign; elsewhere the call does nothing.
            try { if (_nv != null && _nv.IsOwner()) _nv.GetZDO().Set(ZArrive, 1); }
            catch (Exception ex) { MagiaLog.Site("PerthoSign.ArmArrive#1", ex); }
        }

        // ---- wyszukiwanie ----

        internal static PerthoSign OwnOf(long pid)
        {
            // Returns the first loaded sign placed by pid; Spawn uses this to allow one sign per
            // player among loaded signs.
            for (int i = 0; i < All.Count; i++)
            {
                var s = All[i];
                if (s != null && s.Owner == pid) return s;
            }
            return null;
        }

        internal static PerthoSign FindBoundOf(long pid)
        {
            for (int i = 0; i < All.Count; i++)
            {
                var s = All[i];
                // Uses the freshly read BoundZdo rather than the cached flag.
                if (s != null && MagiaPerthoSpawnRules.SignMatches(s.Owner, pid, s.BoundZdo)) return s;
            }
            return null;
        }

        internal static PerthoSign BoundOf(long pid)
        {
            var s = OwnOf(pid);
            return s != null && s.Bound ? s : null;
        }

        /// <summary>Znak pod celownikiem – dowolnego właściciela.</summary>
        internal static PerthoSign AimedAny()
        {
            var cam = Camera.main;
            if (cam == null) return null;
            // Ray from the screen centre, up to 12 m, all layers, triggers ignored; the sign is
            // found on the hit collider or its parents.
            var origin = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            if (!Physics.Raycast(origin.origin, origin.direction, out var hit, 12f, ~0, QueryTriggerInteraction.Ignore)) return null;
            return hit.collider != null ? hit.collider.GetComponentInParent<PerthoSign>() : null;
        }

        internal static PerthoSign AimedOwn()
        {
            var cam = Camera.main;
            var p = Player.m_localPlayer;
            if (cam == null || p == null) return null;
            var dir = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            if (!Physics.Raycast(dir.origin, dir.direction, out var hit, 12f, ~0, QueryTriggerInteraction.Ignore)) return null;
            var s = hit.collider != null ? hit.collider.GetComponentInParent<PerthoSign>() : null;
            // Rejects signs placed by anyone other than the local player.
            if (s == null || s.Owner != p.GetPlayerID()) return null;
            return s;
        }

        // ---- przekierowanie odrodzenia ----

        internal static void RedirectSpawn(Player p)
        {
            if (p == null) return;
            // When PerthoSpawn is active it handles the death entirely; otherwise the bound sign
            // is armed for Arrive.
            if (PerthoSpawn.On) { PerthoSpawn.OnDeath(p); return; }
            var s = BoundOf(p.GetPlayerID());
            if (s == null) return;
            s.ArmArrive();
        }

        internal static void Arrive(Player p)
        {
            if (p == null) return;
            MagiaRuneFx.PerthoArrive(p);
            // The arrival effect plays before either path is chosen.
            if (PerthoSpawn.On) { ArriveAtSign(p); return; }
            PerthoSign here = null;
            long pid = p.GetPlayerID();
            for (int i = 0; i < All.Count; i++)
            {
                var s = All[i];
                if (s == null || s.Owner != pid) continue;
                // Only a sign armed by ArmArrive qualifies; the first match is used.
                if (s._nv == null || s._nv.GetZDO() == null || s._nv.GetZDO().GetInt(ZArrive, 0) == 0) continue;
                here = s;
                break;
            }
            if (here == null) return;
            // Target is 0.15 m above the sign base. A player within 4 m, e.g. 3 m away, is not
            // teleported, but the sign still breaks.
            var at = here.transform.position + Vector3.up * 0.15f;
            if (Vector3.Distance(p.transform.position, at) > 4f) TryTeleport(p, at);
            // The sign is single-use: it is destroyed after every arrival here.
            try { MagiaOwn.Destroy(here.gameObject); } catch (Exception ex) { MagiaLog.Site("PerthoSign.Arrive#1", ex); }
            p.Message(MessageHud.MessageType.Center, BreakMsg);
        }

        private static void ArriveAtSign(Player p)
        {
            // Does nothing unless a pending arrival is consumed here.
            if (!PerthoSpawn.TakePending()) return;
            var s = FindBoundOf(p.GetPlayerID());
            // Spawn state is forgotten before the null check, so it clears even when the sign is
            // gone.
            PerthoSpawn.Forget(p);
            if (s == null)
            {
                PerthoSygnal.Dz("przybycie", "odrodzenie przy znaku: gra podała punkt przy znaku, ale znaku z ustawionym powrotem już nie ma wśród wczytanych (komunikat i efekt pominięte)", zdarzenie: true);
                return;
            }
            PerthoSygnal.Dz("przybycie", "odrodzenie przy znaku WYKONANE: gracz " + p.transform.position.ToString("0.0")
                + ", znak " + s.transform.position.ToString("0.0")
                + ", odległość " + Vector3.Distance(p.transform.position, s.transform.position).ToString("0.0")
                + " m; znak pęka", zdarzenie: true);
            try { PerthoSygnal.Respawned(p, s.transform.position, BreakMsg); }
            catch (Exception ex) { MagiaLog.Site("PerthoSign.ArriveAtSign#fx", ex); }
            try { MagiaOwn.Destroy(s.gameObject); }
            catch (Exception ex) { MagiaLog.Site("PerthoSign.ArriveAtSign", ex); }
            p.Message(MessageHud.MessageType.Center, BreakMsg);
        }

        internal static void UnbindOwn(long pid)
        {
            var s = BoundOf(pid);
            // Through SetBound, a non-owner's unbind goes out as a queued flag.
            if (s != null) s.SetBound(false);
        }

        // ---- prefab i stawianie ----

        public static GameObject CreatePrefab()
        {
            var go = CirclePrefab.Empty("PerthoSign", true, true, false);
            var col = go.AddComponent<SphereCollider>();
            // The collider sits near the glyph height set in Draw (1.15), so the aim raycasts hit
            // the visible mark.
            col.radius = 0.45f; col.center = new Vector3(0f, 1.1f, 0f);
            go.AddComponent<PerthoSign>();
            // Registered with Jotunn's PrefabManager so it can be instantiated by name over the
            // network.
            PrefabManager.Instance.AddPrefab(go);
            return go;
        }

        /// <summary>Stawia znak w punkcie; gracz, który już ma znak, drugiego nie postawi.</summary>
        public static bool Spawn(Vector3 point, long owner)
        {
            // Fails when no prefab is set or when OwnOf already finds a loaded sign for this
            // owner.
            if (RuneOfPerthoPlugin.ZonePrefab == null) return false;
            if (OwnOf(owner) != null) return false;
            var go = UnityEngine.Object.Instantiate(RuneOfPerthoPlugin.ZonePrefab, point, Quaternion.identity);
            var nv = go.GetComponent<ZNetView>();
            // Initial ZDO state: unpoured, unbound, not armed.
            if (nv != null && nv.GetZDO() != null)
            {
                nv.GetZDO().Set(ZOwner, owner);
                nv.GetZDO().Set(ZPoured, 0f);
                nv.GetZDO().Set(ZBound, 0);
                nv.GetZDO().Set(ZArrive, 0);
            }
            return true;
        }

        // ---- wygląd ----

        private void BuildVisual()
        {
            var mark = new GameObject("PerthoZnak").transform; mark.SetParent(transform, false); _mark = mark;
            // One LineRenderer per stroke returned by Centered; DrawGlow later restyles all of
            // them.
            foreach (var gly in MagiaRuneGlyphs.Centered(23, 0.96f)) _lines.Add(Poly(mark, gly));
            BuildGlow(mark);
            var lg = new GameObject("Swiatlo"); lg.transform.SetParent(transform, false);
            lg.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            _light = lg.AddComponent<Light>();
            _light.type = LightType.Point; _light.range = 6f;
            _light.color = new Color(0.78f, 0.74f, 0.95f);
            _light.shadows = LightShadows.None;
            MagiaGraphics.Track(_light);
        }

        private static LineRenderer Poly(Transform parent, params Vector3[] pts)
        {
            var go = new GameObject("Kreska"); go.transform.SetParent(parent, false);
            var lr = go.AddComponent<LineRenderer>();
            // Local space, so strokes follow the rotation Draw gives _mark.
            lr.useWorldSpace = false; lr.positionCount = pts.Length;
            lr.startWidth = lr.endWidth = 0.035f;
            lr.numCapVertices = 0; lr.numCornerVertices = 2;
            for (int i = 0; i < pts.Length; i++) lr.SetPosition(i, pts[i]);
            lr.startColor = lr.endColor = new Color(0.82f, 0.78f, 0.96f, 0.92f);
            lr.shadowCastingMode = ShadowCastingMode.Off;
            // Falls back to another shader; if neither is found the line keeps its default
            // material.
            var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (sh != null) lr.material = new Material(sh);
            return lr;
        }

        /// <summary>Aura i pierścień – stan znaku widać z daleka.</summary>
        private void BuildGlow(Transform root)
        {
            try
            {
                var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                if (sh == null) return;
                var halo = new GameObject("Poswiata"); halo.transform.SetParent(root, false);
                halo.transform.localPosition = new Vector3(0f, 0f, 0.03f);
                halo.transform.localScale = new Vector3(0.95f, 0.95f, 1f);
                var mesh = new Mesh();
                mesh.vertices = new[] { new Vector3(-1f, -1f, 0f), new Vector3(1f, -1f, 0f), new Vector3(1f, 1f, 0f), new Vector3(-1f, 1f, 0f) };
                mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
                // Both windings are listed, so the quad renders from front and back.
                mesh.triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 };
                mesh.RecalculateBounds();
                halo.AddComponent<MeshFilter>().sharedMesh = mesh;
                var hr = halo.AddComponent<MeshRenderer>();
                var hm = new Material(sh);
                hm.mainTexture = PerthoSygnal.HaloTexture(); hm.color = new Color(PerthoSygnal.Tint.r, PerthoSygnal.Tint.g, PerthoSygnal.Tint.b, 0f);
                // 2990 sits just before Unity's transparent queue (3000).
                hm.renderQueue = 2990;
                hr.sharedMaterial = hm;
                hr.shadowCastingMode = ShadowCastingMode.Off; hr.receiveShadows = false;
                // The halo starts hidden with alpha 0; DrawGlow enables and tints it.
                hr.enabled = false; _halo = hr;
                var ro = new GameObject("Pierscien"); ro.transform.SetParent(root, false);
                var ring = ro.AddComponent<LineRenderer>();
                ring.useWorldSpace = false; ring.loop = true; ring.positionCount = 48;
                for (int i = 0; i < 48; i++)
                {
                    // 48 evenly spaced points on a 0.66 m radius circle, closed by loop.
                    float a = i * Mathf.PI * 2f / 48f;
                    ring.SetPosition(i, new Vector3(Mathf.Cos(a) * 0.66f, Mathf.Sin(a) * 0.66f, 0.01f));
                }
                ring.startWidth = ring.endWidth = 0.012f; ring.numCapVertices = 0;
                ring.shadowCastingMode = ShadowCastingMode.Off;
                ring.material = new Material(sh);
                ring.startColor = ring.endColor = new Color(PerthoSygnal.Tint.r, PerthoSygnal.Tint.g, PerthoSygnal.Tint.b, 0f);
                ring.enabled = false; _ring = ring;
            }
            catch (Exception ex) { MagiaLog.Site("PerthoSign.BuildGlow", ex); }
        }

        private void DrawGlow()
        {
            bool wanted = MagiaPerthoSpawnRules.GlowOn(PerthoSygnal.On, Bound, _poured, PerthoState.SignNeed);
            float prev = _glow;
            // Moves at 0.7 per second, so a full fade in or out takes about 1.43 s.
            _glow = Mathf.MoveTowards(_glow, wanted ? 1f : 0f, Time.deltaTime * 0.7f);
            // When the glow is off and was off, strokes and light keep the values Draw set.
            if (_glow <= 0f && prev <= 0f) return;
            float pulse = MagiaPerthoSpawnRules.Pulse(Time.time);
            float g = _glow;
            bool show = g > 0.001f;
            if (_halo != null)
            {
                _halo.enabled = show;
                if (show)
                {
                    _halo.sharedMaterial.color = new Color(PerthoSygnal.Tint.r, PerthoSygnal.Tint.g, PerthoSygnal.Tint.b, g * (0.16f + 0.14f * pulse));
                }
            }
            if (_ring != null)
            {
                _ring.enabled = show;
                if (show) _ring.startColor = _ring.endColor = new Color(PerthoSygnal.Tint.r, PerthoSygnal.Tint.g, PerthoSygnal.Tint.b, g * (0.35f + 0.25f * pulse));
            }
            // For example, with g 1 and pulse 1, the width is 0.035 + 0.02 = 0.055.
            float w = 0.035f + g * (0.012f + 0.008f * pulse);
            var baseCol = new Color(0.82f, 0.78f, 0.96f, 0.92f);
            var cryst = new Color(0.93f, 0.88f, 1f, 1f);
            var col = Color.Lerp(baseCol, cryst, g * (0.45f + 0.35f * pulse));
            foreach (var lr in _lines)
            {
                if (lr == null) continue;
                lr.startWidth = lr.endWidth = w;
                lr.endColor = lr.startColor = col;
            }
            if (_light != null)
            {
                _light.color = Color.Lerp(new Color(0.78f, 0.74f, 0.95f), new Color(0.72f, 0.64f, 1f), g);
                _light.range = 6f + 1.5f * g;
                // Adds rather than sets, because Draw resets intensity every frame just before
                // calling DrawGlow, so nothing accumulates.
                _light.intensity += g * (0.3f + 0.4f * pulse);
            }
        }

        // ---- rysowanie ----

        private void Draw()
        {
            if (_mark == null) return;
            // Fixed height, reapplied every frame.
            _mark.localPosition = new Vector3(0f, 1.15f, 0f);
            var cam = Camera.main;
            if (cam != null)
            {
                var toP = cam.transform.position - _mark.position;
                // Flattened so the mark only turns around the vertical axis.
                toP.y = 0f;
                // Skipped when the camera is almost directly above; the 180° turn faces the
                // glyph's front toward the camera.
                if (toP.sqrMagnitude > 0.01f)
                    _mark.rotation = Quaternion.LookRotation(toP) * Quaternion.Euler(0f, 180f, 0f);
            }
            // Brightness grows with fill; for example, half of SignNeed poured gives 0.35 + 0.7 =
            // 1.05.
            if (_light != null) _light.intensity = 0.35f + 1.4f * Mathf.Clamp01(_poured / PerthoState.SignNeed);
            DrawGlow();
        }

        // ---- pomoc ----

        private static void TryTeleport(Player p, Vector3 pos)
        {
            try
            {
                // Looked up by reflection as TeleportTo(Vector3, Quaternion, bool); if it is not
                // found nothing happens, and errors are logged.
                var m = AccessTools.Method(typeof(Player), "TeleportTo", new[] { typeof(Vector3), typeof(Quaternion), typeof(bool) });
                m?.Invoke(p, new object[] { pos, p.transform.rotation, false });
            }
            catch (Exception ex) { MagiaLog.Site("PerthoSign.TryTeleport#1", ex); }
        }
    }
}
