/*
 * Keeps a shared eitr pool in a networked zone object, along with its level, radius, form, owner
 * and color. All of these live in the object's ZDO, so every peer reads the same values on each
 * Update, while only the ZDO owner writes the pool, refills the absorb budget, runs idle drain and
 * expires the sign when its lifetime ends. Non-owners never write the ZDO. They send adds, deltas,
 * draw requests and form changes by RPC to the owner, which checks the sender and applies the
 * change through SetPoured, which clamps to Cap and publishes. The static All list lets static
 * queries scan every loaded zone, such as picking givers and takers, checking feeders and finding
 * the aimed sign. Each frame also redraws the ground ring, the X glyph with its outline and word,
 * and the orbiting motes.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using Jotunn.Configs;
using MagiaRuniczna;

namespace RuneOfGebo
{
    /// <summary>
    /// Lifecycle: Awake registers RPCs, joins All and builds the visuals. Update syncs from the ZDO
    /// and runs the owner-only logic. OnDestroy leaves All.
    /// </summary>
    public class GeboZone : MonoBehaviour
    {
        /// <summary>
        /// ZDO key for the pool amount. Every peer reads it in Update; only the owner writes it in
        /// SetPoured, and Spawn writes the starting value.
        /// </summary>
        internal const string ZPoured = "gebo_eitr";
        internal const string ZRadius = "gebo_radius";
        internal const string ZLevel = "gebo_level";
        /// <summary>
        /// Holds the creating player's ID. Spawn uses it for the per-player limit, ExpireByLifetime
        /// for the refund and AimedOwn to filter signs.
        /// </summary>
        internal const string ZOwner = "gebo_owner";
        /// <summary>
        /// Stored as 0 or 1 only; 1 is the giver form. Every write site normalizes other values to
        /// 0.
        /// </summary>
        internal const string ZForm = "gebo_form";
        // Wspólny kolor magiczny znaków; -1/brak = kolor według formy.
        internal const string ZColor = "gebo_kolor";
        /// <summary>
        /// Read through PillarModeNow with a default of 0. Mode 1 makes the zone look and read as a
        /// giver whatever the form, and any non-zero mode hides the ground ring.
        /// </summary>
        internal const string ZPillarMode = "gebo_slup_tryb";
        private ZNetView _nv;
        /// <summary>
        /// Local copy of the radius. Update overwrites it from the ZDO each frame with a floor of
        /// 1.2, so 4 is only used until the key exists.
        /// </summary>
        float _radius = 4f;
        float _poured;
        int _level = 1;
        int _form;
        /// <summary>
        /// Absorb budget in eitr. AddAbsorb spends it, and the owner refills it in Update at the
        /// configured rate per second, never above one second's worth.
        /// </summary>
        float _budget = 8f;
        /// <summary>
        /// Time of the last budget refill; 0 means refilling has not started yet.
        /// </summary>
        float _budgetAt;
        /// <summary>
        /// Set once RpcAdd is registered. Update retries the registration while this is false.
        /// </summary>
        bool _rpc;
        AudioSource _tone;
        LineRenderer _ring;
        Transform _glyph;
        LineRenderer _a, _b, _outline;
        LineRenderer[] _glyphLines;
        TMPro.TextMeshPro _word;
        /// <summary>
        /// Pulse strength set by ToggleForm. Draw decays it by 1 per second and uses it to scale
        /// the glyph.
        /// </summary>
        float _spin;
        float _presence;
        bool _expired;
        /// <summary>
        /// Local time of the first Draw, with -1 meaning unset. It keeps the sign forced visible
        /// for its first 1.8 seconds.
        /// </summary>
        float _bornAt = -1f;
        readonly MagiaRuniczna.CirclePresence _pres = new MagiaRuniczna.CirclePresence(false);
        readonly Transform[] _motes = new Transform[6];
        readonly Material[] _moteMat = new Material[6];
        /// <summary>
        /// Rate-limited source that SupplyGrant draws from for givers when the supply system is on.
        /// </summary>
        readonly MagiaRuniczna.MagiaGeboSupplyBudget _supply = new MagiaRuniczna.MagiaGeboSupplyBudget(2f);
        /// <summary>
        /// Eitr that the owner has granted to this peer but that has not been consumed yet.
        /// TakeReal spends it, and CreditTick returns it to the pool after a period of disuse.
        /// </summary>
        float _credit;
        /// <summary>
        /// Earliest time TakeReal may send the next draw request, spaced AskEverySec apart.
        /// </summary>
        float _askAt;
        /// <summary>
        /// Last time the credit was used. CreditTick waits CreditIdleSec after it before returning
        /// unused credit.
        /// </summary>
        float _usedAt;
        /// <summary>
        /// Carried eitr waiting for the next Spawn. Spawn reads it and resets it to 0 before any
        /// check, so a failed spawn does not keep it for a later call.
        /// </summary>
        internal static float PendingPool;
        const string RpcAdd = "GeboAdd";
        /// <summary>
        /// Registry of live zones. Awake adds to it and OnDestroy removes from it; the static
        /// searches loop over it.
        /// </summary>
        internal static readonly List<GeboZone> All = new List<GeboZone>();

        internal float Radius { get { return _radius; } }
        internal float Poured { get { return _poured; } }
        internal int Level { get { return _level; } }
        internal bool IsGiver { get { return _form == 1; } }
        /// <summary>
        /// Pillar mode is taken into account, so a form-0 zone in pillar mode 1 still reads
        /// "Dawca".
        /// </summary>
        internal string FormName { get { return FormText(_form, PillarModeNow()); } }

        /// <summary>
        /// The order matters: the view must be fetched before any registration, and BuildLook runs
        /// last. Registrations that fail here are retried: RpcAdd in Update, the delta, draw and
        /// grant RPCs in EnsureDeltaRpc on every Update, and the form RPC in ToggleForm.
        /// </summary>
        void Awake()
        {
            MagiaRuniczna.MagiaRuneFx.Attach(this, MagiaRuniczna.MagiaRuneId.Gebo, () => Radius, 0);
            _nv = GetComponent<ZNetView>();
            EnsureDeltaRpc();
            // RPC zmiany formy: tylko właściciel zapisuje ją w ZDO.
            try {
                // Any value other than 1 sent by a peer becomes 0. Peers that are not the owner
                // ignore the call, because only the ZDO holder may write.
                if (_nv != null) { _nv.Register<int>(RpcForm, (snd, f) => {
                    if (_nv != null && _nv.IsOwner()) { _form = (f == 1 ? 1 : 0); _nv.GetZDO().Set(ZForm, _form); }
                }); _rpcForm = true; }
            } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("GeboZone.Awake#1", ex); }
            All.Add(this);
            // Nieudana rejestracja jest ponawiana w Update.
            if (_nv != null) { try { _nv.Register<float>(RpcAdd, RPC_Add); _rpc = true; }
                catch (Exception ex) { MagiaLog.Site("GeboZone.Awake#2", ex); } }
            BuildLook();
        }

        /// <summary>
        /// Removing the zone here stops the static searches from returning a destroyed zone.
        /// </summary>
        void OnDestroy() { All.Remove(this); }

        /// <summary>
        /// Runs on every peer. The early returns on an invalid view or a missing ZDO skip both the
        /// logic and the drawing.
        /// </summary>
        void Update()
        {
            if (_nv == null || !_nv.IsValid()) return;
            if (!_rpc) { try { _nv.Register<float>(RpcAdd, RPC_Add); _rpc = true; }
                catch (Exception ex) { MagiaLog.Site("RuneOfGebo/GeboZone.Update#1", ex); } }
            // Zasilanie kolejki S⑥ jest niezależne od tego, co dzieje się z Gebo.
            MagiaSupplyDelivery.Pump(_nv);
            EnsureDeltaRpc();
            CreditTick();
            var zdo = _nv.GetZDO();
            if (zdo == null) return;
            // Każdy peer czyta wspólne stany z ZDO; sam właściciel egzekwuje płynięcie i wchłanianie.
            _level = Mathf.Clamp(zdo.GetInt(ZLevel, 1), 1, 4);
            _radius = Mathf.Max(1.2f, zdo.GetFloat(ZRadius, _radius));
            _form = zdo.GetInt(ZForm, _form) == 1 ? 1 : 0;
            // The value read here is clamped to the level cap CapFor, not to the player-scaled
            // Cap. The tighter Cap is applied the next time SetPoured runs.
            _poured = Mathf.Clamp(zdo.GetFloat(ZPoured, _poured), 0f, RuneOfGeboPlugin.CapFor(_level));
            if (_nv.IsOwner())
            {
                // On the first owner tick the refill clock starts now, so the budget does not
                // jump.
                if (_budgetAt <= 0f) _budgetAt = Time.time;
                float rate = RuneOfGeboPlugin.AbsorbEitrPerSec != null ? RuneOfGeboPlugin.AbsorbEitrPerSec.Value : 8f;
                // dt is capped at 1 second, so a long pause refills at most one second. Example:
                // rate 8, budget 3 and 0.1 s elapsed gives min(8, 3 + 0.8) = 3.8.
                float dt = Mathf.Clamp(Time.time - _budgetAt, 0f, 1f);
                _budgetAt = Time.time;
                _budget = Mathf.Min(rate, _budget + dt * rate); // budżet wchłaniania odnawia się w czasie
                // Wspólny czas życia znaku i jałowy ubytek eitru (`CircleLifetime`).
                MagiaRuniczna.CircleLifetime.EnsureBorn(zdo, true);
                // Expiry destroys the object, so the return also skips the tone and Draw for this
                // frame.
                if (MagiaRuniczna.CircleLifetime.LifetimeExceeded(zdo)) { ExpireByLifetime(zdo); return; }
                float drained;
                // When TickIdleDrain reports a change, the drained value arrives through the out
                // parameter and goes through SetPoured, so it is clamped and published.
                if (MagiaRuniczna.CircleLifetime.TickIdleDrain(zdo, _poured, out drained)) SetPoured(drained);
                // Only the owner runs the steady feeding step, after drain, so it sees the drained
                // pool.
                GeboFeed.Steady(this);
            }
            // The sound bed is refreshed every frame with the current radius and gain. The handle
            // is passed back in so it can be reused.
            try { _tone = MagiaRuniczna.MagiaSoftTone.EnsureBed(MagiaRuniczna.MagiaSoftTone.Voice.Gebo, gameObject, _tone, _radius, RuneOfGeboPlugin.SoundGain()); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfGebo/GeboZone.Update#2", ex); }
            // Drawing happens on every peer after the ZDO sync, so the visuals match the shared
            // state.
            Draw();
        }

        // Limit strefy skaluje się z liczbą żyjących graczy w zasięgu (strefa jest wspólna) - patrz
        // MagiaHandLimits.GeboCap. Płynięcie pilnuje tego bezpośrednio w _poured, nie tylko przyciskiem ręki:
        // serwer w multi egzekwuje to samo ZDO, więc zejście graczy obcina zapis u właściciela.
        internal float Cap { get { return MagiaHandLimits.GeboCap(RuneOfGeboPlugin.CapFor(_level), this); } }

        // Nadawca musi być graczem w promieniu strefy - dopuszczeni gracze mogą karmić wspólny eitr.
        void RPC_Add(long sender, float amount)
        {
            // Only the owner applies adds, and it drops any amount that MagiaTx.Finite rejects.
            if (_nv == null || !_nv.IsOwner() || !MagiaTx.Finite(amount)) return;
            // The accepted range is the larger of 16 and radius plus 16. For example, a radius of
            // 4 allows senders within 20 units.
            if (!AddSenderNear(sender, transform.position, Mathf.Max(16f, Radius + 16f))) return;
            // The amount still goes through AddAbsorb, so the budget and the free space limit it.
            AddAbsorb(amount);
        }

        // Nadawca to serwer (u klienta) albo właściciel postaci gracza w zasięgu.
        internal static bool AddSenderNear(long sender, Vector3 at, float range)
        {
            // A sender of 0, or a missing network instance, is always rejected.
            if (sender == 0L || ZNet.instance == null) return false;
            try
            {
                // On a client the server peer counts as allowed. On the server this shortcut is
                // skipped, and only player positions are checked.
                if (!ZNet.instance.IsServer())
                {
                    ZNetPeer server = ZNet.instance.GetServerPeer();
                    if (server != null && server.m_uid == sender) return true;
                }
                // Otherwise the sender must own the ZDO of a loaded player whose position lies
                // within range of the point.
                foreach (Player pl in Player.GetAllPlayers())
                {
                    if (pl == null) continue;
                    ZNetView v = pl.GetComponent<ZNetView>();
                    if (v != null && v.IsValid() && v.GetZDO() != null && v.GetZDO().GetOwner() == sender
                        && AddInRange(pl.transform.position, at, range)) return true;
                }
            }
            catch (Exception ex) { MagiaLog.Site("GeboZone.AddSenderNear", ex); }
            // Any exception, or no matching player, means the sender is rejected.
            return false;
        }

        /// <summary>
        /// Compares squared lengths, so no square root is needed. A point at offset (3, 4, 0) with
        /// range 5 gives 25 &lt;= 25, which is in range. A range of zero or less never matches.
        /// </summary>
        internal static bool AddInRange(Vector3 who, Vector3 at, float range)
        {
            if (range <= 0f) return false;
            return (who - at).sqrMagnitude <= range * range;
        }

        // Zmiana puli od innych peerów trafia RPC do właściciela.
        const string RpcDelta = "MR_ZnakZmianaPuli";
        /// <summary>
        /// A single flag covers the delta, draw and grant registrations, because they run together
        /// in one try block.
        /// </summary>
        bool _rpcDelta;
        const string RpcForm = "MR_GeboForma";
        bool _rpcForm;
        /// <summary>
        /// Called from Awake, Update, AddPoured and TakeReal, so the RPCs exist before anything is
        /// sent or received.
        /// </summary>
        void EnsureDeltaRpc()
        {
            if (_rpcDelta || _nv == null) return;
            try {
                // The owner applies deltas that other peers send from AddPoured and CreditTick.
                _nv.Register<float>(RpcDelta, (s, d) => {
                    if (_nv == null || !_nv.IsOwner() || !MagiaTx.Finite(d)) return;
                    // Nadawca musi być zweryfikowanym graczem w zasięgu; inaczej przyjmowany jest tylko
                    // dodatni wlew od właściciela dawcy, którego strefa obejmuje ten znak.
                    long p = MagiaRuniczna.MagiaSupplyDelivery.PlayerIdForPeer(s);
                    // The sender passes if it maps to a player ID and MagiaPeerIdentity.Matches
                    // accepts it within the larger of 16 and radius plus 4.
                    bool player = p != 0L && MagiaRuniczna.MagiaPeerIdentity.Matches(
                        s, p, transform.position, Mathf.Max(16f, Radius + 4f));
                    // A sender that is not a verified player is accepted only for positive deltas,
                    // and only when it owns a giver zone covering this sign. Negative deltas from
                    // such senders are dropped.
                    if (!player && !(d > 0f && GeboZone.FeederOwns625(s, transform.position))) return;
                    // SetPoured clamps the result, so a large negative delta stops at 0 and a
                    // large positive one stops at Cap.
                    SetPoured(_poured + d);
                });
                _nv.Register<float>(RpcDraw, RPC_Draw);
                _nv.Register<float>(RpcGrant, RPC_Grant);
                _rpcDelta = true;
            }
            catch (Exception ex) { MagiaLog.Site("GeboZone.EnsureDeltaRpc#1", ex); }
        }

        // Czy nadawca jest właścicielem strefy dawcy obejmującej dany punkt.
        internal static bool FeederOwns625(long sender, Vector3 at)
        {
            // Sender 0 never matches.
            if (sender == 0L) return false;
            // Checks every registered giver zone whose view the sender owns. The test is a full 3D
            // distance against radius plus 1, unlike the flat Covers check.
            for (int i = 0; i < All.Count; i++)
            {
                GeboZone z = All[i];
                if (z == null || !z.IsGiver || !MagiaRuniczna.MagiaPeerIdentity.OwnsView(sender, z._nv)) continue;
                float r = z.Radius + 1f;
                if ((z.transform.position - at).sqrMagnitude <= r * r) return true;
            }
            return false;
        }

        // Strefa jest dawcą przy słupie w trybie dawcy albo, w trybie 0, przy formie dawcy.
        internal static bool LooksGiver(int form, int pillarMode)
        {
            // Mode 1 always means giver. Mode 0 follows the form. Any other mode means taker.
            return pillarMode == 1 || (pillarMode == 0 && form == 1);
        }

        // Najbliższy dawca (poziom 4) z eitrem, którego strefa obejmuje punkt.
        internal static GeboZone BestGiver(Vector3 pos)
        {
            // Only level-4 zones whose raw form is 1 qualify; the pillar mode is not considered
            // here. Among those, the nearest by flat squared distance wins, and on a tie the
            // earlier zone in All stays.
            GeboZone best = null; float bd = float.MaxValue;
            for (int i = 0; i < All.Count; i++)
            {
                GeboZone z = All[i];
                if (z == null || z._level < 4 || z._form != 1) continue;
                // The credit counts only when supply is on. For example, pool 0.1 plus credit 0.15
                // is 0.25, which passes the 0.2 minimum.
                if (z._poured + (MagiaGeboSupply.On ? z.Credit : 0f) < 0.2f) continue;
                // The zone's flat range must contain the position, and its view must be valid.
                if (z._nv == null || !z._nv.IsValid() || !z.Covers(pos)) continue;
                float d = Flat(z.transform.position, pos);
                if (d < bd) { bd = d; best = z; }
            }
            return best;
        }

        // Najbliższy biorca (poziom 4) z wolnym miejscem, którego strefa obejmuje punkt.
        internal static GeboZone BestTaker(Vector3 pos)
        {
            // A taker needs a gap of more than 0.5 under its Cap. With Cap 100, a pool of 99.6 is
            // skipped and a pool of 99.4 qualifies.
            GeboZone best = null; float bd = float.MaxValue;
            for (int i = 0; i < All.Count; i++)
            {
                GeboZone z = All[i];
                if (z == null || z._level < 4 || z._form != 0 || z._poured >= z.Cap - 0.5f) continue;
                if (!z.Covers(pos)) continue;
                float d = Flat(z.transform.position, pos);
                if (d < bd) { bd = d; best = z; }
            }
            return best;
        }

        /// <summary>
        /// Compares the flat squared distance from Flat against the squared radius. Height
        /// differences are ignored.
        /// </summary>
        bool Covers(Vector3 pos) { return Flat(transform.position, pos) <= _radius * _radius; }
        // Płaski dystans (XZ): profil ziemi spłaszczyłby zasięg Gebo.
        static float Flat(Vector3 a, Vector3 b) { float dx = a.x - b.x, dz = a.z - b.z; return dx * dx + dz * dz; }

        // Odbiór eitru → właściciel strefy (autorytet aplikuje, spójność wszystkich peerów) →
        // wlew serwerem do wspólnej puli strefy.
        internal void AddPoured(float delta)
        {
            // Amounts that MagiaTx.Finite rejects are ignored before any state changes.
            if (!MagiaTx.Finite(delta)) return;
            EnsureDeltaRpc();
            // A non-owner updates only its local view, floored at 0 but not capped, and sends the
            // delta to the owner. The next Update replaces that view with the ZDO value.
            if (_nv != null && _nv.IsValid() && !_nv.IsOwner())
            {
                _poured = Mathf.Max(0f, _poured + delta); // optymistyczny wgląd u kontrybutora
                try { _nv.InvokeRPC(_nv.GetZDO().GetOwner(), RpcDelta, delta); }
                catch (Exception ex) { MagiaLog.Site("GeboZone.AddPoured#1", ex); }
            }
            else SetPoured(_poured + delta);
        }

        // Przydział z puli: bez zasilacza cała pula, z zasilaczem tylko dawca w ramach budżetu.
        float SupplyGrant(float want)
        {
            // With supply off, the request is capped by the pool: want 5 with pool 3 grants 3.
            // With supply on, takers grant nothing and givers draw through the time-based _supply
            // budget.
            if (!MagiaGeboSupply.On) return Grant(want, _poured);
            if (!IsGiver) return 0f;
            return _supply.Take(Time.timeAsDouble, want, _poured);
        }

        // Przy włączonym zasilaczu kredyt czyta się z `MagiaSupplyDelivery`, inaczej z lokalnego bufora.
        internal float Credit
        {
            // When supply is on and a local player exists, the credit comes from the delivery
            // system, keyed by this zone's ZDO uid. Otherwise it is the locally buffered _credit.
            get
            {
                if (!MagiaGeboSupply.On || Player.m_localPlayer == null
                    || _nv == null || !_nv.IsValid()) return _credit;
                return MagiaSupplyDelivery.Credit(_nv.GetZDO().m_uid);
            }
        }

        // Przydział: nie więcej niż jest w puli.
        internal static float Grant(float want, float pool) { return Mathf.Max(0f, Mathf.Min(want, pool)); }
        /// <summary>
        /// Request and reply pair. A non-owner asks the owner with RpcDraw, and the owner answers
        /// with RpcGrant.
        /// </summary>
        const string RpcDraw = "MR_GeboPobierz";
        const string RpcGrant = "MR_GeboPrzydzial";
        /// <summary>
        /// Seconds of disuse before CreditTick returns the buffered credit to the pool.
        /// </summary>
        internal const float CreditIdleSec = 3f;
        /// <summary>
        /// Minimum number of seconds between two draw requests from TakeReal.
        /// </summary>
        internal const float AskEverySec = 0.25f;

        /// <summary>
        /// Only the owner serves requests, and only for positive amounts that MagiaTx.Finite
        /// accepts.
        /// </summary>
        void RPC_Draw(long sender, float want)
        {
            if (_nv == null || !_nv.IsOwner() || want <= 0f || !MagiaTx.Finite(want)) return;
            if (MagiaGeboSupply.On)
            {
                // Odbiorcą jest gracz: przydział trafia do jego kolejki, o ile nie czeka tam już poprzedni.
                long pid = MagiaSupplyDelivery.PlayerIdForPeer(sender);
                // When the peer maps to a player, the grant goes into that player's delivery queue
                // instead of an RPC. A delivery that is still pending makes the request do
                // nothing. The pool is reduced only when Queue succeeds.
                if (pid != 0L)
                {
                    if (MagiaSupplyDelivery.Pending(_nv, pid, 2)) return;
                    float granted = SupplyGrant(want);
                    if (granted > 0f && MagiaSupplyDelivery.Queue(_nv, pid, 2, granted)) SetPoured(_poured - granted);
                    return;
                }
            }
            // This path covers supply off, or a sender that maps to no player. The pool is reduced
            // first, and then the amount is sent back.
            float amt = SupplyGrant(want);
            if (amt <= 0f) return;
            SetPoured(_poured - amt);
            _nv.InvokeRPC(sender, RpcGrant, amt); // dosłany eitr natychmiast, bez pytań zwrotnych
        }

        /// <summary>
        /// Adds to the buffer only for positive grants from the current ZDO owner that
        /// MagiaTx.Finite accepts.
        /// </summary>
        void RPC_Grant(long sender, float real)
        {
            // Przy włączonym zasilaczu lokalny gracz nie korzysta z dosyłki.
            if (MagiaGeboSupply.On && Player.m_localPlayer != null) return;
            if (_nv != null && _nv.IsValid() && sender == _nv.GetZDO().GetOwner() && real > 0f && MagiaTx.Finite(real)) _credit += real;
        }

        // Realne pobranie eitru ze strefy: z kredytu zasilacza, bezpośrednio u właściciela
        // albo z lokalnego bufora, który dopytuje właściciela o kolejny przydział.
        internal float TakeReal(float want)
        {
            // Returns the eitr actually taken, which can be less than want or 0.
            if (want <= 0f || !MagiaTx.Finite(want) || _nv == null || !_nv.IsValid()) return 0f;
            if (MagiaGeboSupply.On && !IsGiver) return 0f; // biorcy Gebo nie nadają
            EnsureDeltaRpc();
            // With supply on, delivered credit is spent first, and the remainder is written back
            // to the delivery store under this zone's ZDO uid.
            if (MagiaGeboSupply.On && Player.m_localPlayer != null)
            {
                _credit = Credit;
                if (_credit > 0f)
                {
                    float t = Mathf.Min(want, _credit);
                    MagiaSupplyDelivery.SetCredit(_nv.GetZDO().m_uid, _credit - t);
                    _credit -= t;
                    return t;
                }
            }
            // The owner takes straight from the pool through SupplyGrant and publishes the reduced
            // value.
            if (_nv.IsOwner())
            {
                float amt = SupplyGrant(want);
                if (amt > 0f) SetPoured(_poured - amt);
                return amt;
            }
            // A non-owner serves only what is already buffered, so the first call returns 0.
            // Example: want 1 with credit 0.5 returns 0.5. The credit 0 is then below 4, so it
            // asks the owner for 4 if AskEverySec has passed.
            float real = Mathf.Min(want, _credit);
            _credit -= real;
            // Recording the use delays CreditTick from returning the buffer.
            _usedAt = Time.time;
            if (_credit < want * 4f && Time.time >= _askAt)
            {
                _askAt = Time.time + AskEverySec;
                try { _nv.InvokeRPC(_nv.GetZDO().GetOwner(), RpcDraw, want * 4f); }
                catch (Exception ex) { MagiaLog.Site("GeboZone.TakeReal", ex); }
            }
            return real;
        }

        // Niewykorzystany kredyt wraca do puli po chwili bezczynności (nie przy włączonym zasilaczu).
        internal void CreditTick()
        {
            // Skipped when delivery credit is in use, because that credit is not held in _credit.
            if (MagiaGeboSupply.On && Player.m_localPlayer != null) return;
            // Returns nothing for dust at or below 0.001, or while the credit was used less than
            // CreditIdleSec ago.
            if (_credit <= 0.001f || Time.time - _usedAt < CreditIdleSec || _nv == null || !_nv.IsValid()) return;
            // The buffer is cleared before it is sent, so the same credit cannot be returned
            // twice.
            float back = _credit; _credit = 0f;
            if (_nv.IsOwner()) SetPoured(_poured + back);
            else try { _nv.InvokeRPC(_nv.GetZDO().GetOwner(), RpcDelta, back); }
            catch (Exception ex) { MagiaLog.Site("GeboZone.CreditTick", ex); }
        }

        /// <summary>
        /// Clamps to the player-scaled Cap. Only the owner publishes to the ZDO; on other peers the
        /// value is local until the next Update.
        /// </summary>
        internal void SetPoured(float value)
        {
            float cap = Cap;
            _poured = Mathf.Clamp(value, 0f, cap);
            try { if (_nv != null && _nv.IsOwner()) _nv.GetZDO().Set(ZPoured, _poured); }
            catch (Exception ex) { MagiaLog.Site("GeboZone.SetPoured#1", ex); }
        }

        /// <summary>
        /// Builds the networked zone prefab, attaches this component and registers the prefab with
        /// Jotunn's PrefabManager.
        /// </summary>
        public static GameObject CreatePrefab()
        {
            GameObject go = CirclePrefab.Empty("RuneOfGebo_Zone", true, true, true);
            go.AddComponent<GeboZone>();
            PrefabManager.Instance.AddPrefab(go);
            return go;
        }

        /// <summary>
        /// Returns false when the prefab is missing or the player has reached the limit, and true
        /// once the object is instantiated.
        /// </summary>
        public static bool Spawn(Vector3 point, int level, int form, float radius)
        {
            float keep = PendingPool; PendingPool = 0f;
            if (RuneOfGeboPlugin.ZonePrefab == null) return false;
            int mine = 0; long myId = 0L;
            // If there is no local player, the ID stays 0, and signs owned by 0 are counted.
            try { myId = Player.m_localPlayer.GetPlayerID(); } catch (Exception ex) { MagiaLog.Site("GeboZone.Spawn#1", ex); }
            mine = MagiaZoneLimitScan.CountOwned("RuneOfGebo_Zone", ZOwner, myId, null);
            // Nieznana liczba znaków = traktuj jak przekroczony limit.
            if (mine < 0) mine = 999;
            // The limit defaults to 2 when the config entry is missing.
            int max = RuneOfGeboPlugin.MaxZones != null ? RuneOfGeboPlugin.MaxZones.Value : 2;
            if (mine >= max) { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Za dużo znaków Gebo."); return false; }
            var go = UnityEngine.Object.Instantiate(RuneOfGeboPlugin.ZonePrefab, point, Quaternion.identity);
            var gz = go.GetComponent<GeboZone>();
            var nv = go.GetComponent<ZNetView>();
            if (nv != null && nv.GetZDO() != null)
            {
                var d = nv.GetZDO();
                // Carried eitr is capped at the level cap. For example, 150 carried into a level
                // with cap 100 stores 100.
                d.Set(ZPoured, keep > 0f ? Mathf.Min(keep, RuneOfGeboPlugin.CapFor(level)) : 0f); // niesiony eitr wypełnia nowy znak Gebo
                // The radius is forced between the minimum radius and the radius allowed for the
                // level.
                d.Set(ZRadius, Mathf.Clamp(radius, RuneOfGeboPlugin.MinRadius(), RuneOfGeboPlugin.RadiusFor(level)));
                d.Set(ZLevel, level);
                d.Set(ZOwner, myId);
                d.Set(ZForm, form == 1 ? 1 : 0);
                // Records the local player's color number, so Draw can use the shared color.
                d.Set(ZColor, MagiaRuniczna.MagiaRuneColor.LocalNo);
            }
            // Matches the ZDO form right away, before the first Update reads it.
            if (gz != null) gz._form = form == 1 ? 1 : 0;
            return true;
        }

        // Nazwa formy strefy.
        internal static string FormText(int form, int pillarMode)
        {
            // Uses the same rule as LooksGiver, so the label always matches the glyph color.
            return LooksGiver(form, pillarMode) ? "Dawca" : "Biorca";
        }
        internal static string HintHead(string form) { return "Gebo – " + form; }
        /// <summary>
        /// True only when flow is off and refund is not turned off.
        /// </summary>
        internal static bool GivesToPlayer(bool flowOn, bool refundOff) { return !flowOn && !refundOff; }

        /// <summary>
        /// Takers show the pour prompt for flow or for plain eitr. Givers list what they feed, and
        /// only mention player refills when flow is off.
        /// </summary>
        internal static string FeedsText(bool giver, bool flowOn)
        {
            if (!giver) return flowOn ? "E: wlej przepływ" : "E: wlej eitr";
            return flowOn ? "karmi kręgi, znaki i amulety (nie gracza)"
                : "karmi kręgi, znaki i amulety · E: eitr dla ciebie";
        }

        /// <summary>
        /// Falls back to 0 when the view is invalid or the read throws, which means the form alone
        /// decides the look.
        /// </summary>
        int PillarModeNow()
        {
            try { ZDO zz = _nv != null && _nv.IsValid() ? _nv.GetZDO() : null;
                if (zz != null) return zz.GetInt(ZPillarMode, 0); }
            catch (Exception ex) { MagiaLog.Site("GeboZone.PillarModeNow", ex); }
            return 0;
        }

        /// <summary>
        /// Called only on the owner from Update. The _expired flag stops a second run in case the
        /// object outlives this frame.
        /// </summary>
        void ExpireByLifetime(ZDO zdo)
        {
            if (_expired) return;
            _expired = true;
            try
            {
                Player p = Player.m_localPlayer;
                // Eitr w zbiorniku wraca do właściciela (do jego limitu), potem znak znika.
                float held = _poured;
                // The refund runs only when this machine's local player is the recorded owner and
                // the GeboToPlayer label allows it.
                if (p != null && zdo.GetLong(ZOwner, 0L) == p.GetPlayerID() && MagiaEnergyLabels.GeboToPlayer)
                {
                    // The refund is limited by the player's free space. For example, 40 held, cap
                    // 100 and current 80 refunds 20.
                    float back = Mathf.Min(held, Mathf.Max(0f, MagiaEnergy.Cap(p) - MagiaEnergy.Peek(p)));
                    if (back > 0.01f) MagiaEnergy.RefundFor(p, back, MagiaRuniczna.RefundKind.Gebo);
                    p.Message(MessageHud.MessageType.TopLeft, back > 0.5f
                        ? "Gebo zgasło po 15 minutach. Oddano " + Mathf.FloorToInt(back) + " eitru."
                        : "Gebo zgasło po 15 minutach.");
                }
                MagiaSoftTone.Play(MagiaSoftTone.Voice.Gebo, transform.position, false, RuneOfGeboPlugin.SoundGain());
            }
            catch (Exception ex) { MagiaLog.Site("GeboZone.ExpireByLifetime#1", ex); }
            // Destroying through ZNetScene removes the networked object for every peer.
            try { if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); }
            catch (Exception ex) { MagiaLog.Site("GeboZone.ExpireByLifetime#2", ex); }
        }

        /// <summary>
        /// Clamps to the minimum radius and the radius allowed for the level. The ZDO is written
        /// only if MagiaOwn.Claim succeeds; otherwise the next Update restores the stored radius.
        /// </summary>
        internal void SetRadius(float value)
        {
            _radius = Mathf.Clamp(value, RuneOfGeboPlugin.MinRadius(), RuneOfGeboPlugin.RadiusFor(_level));
            try { if (_nv != null && MagiaOwn.Claim(_nv)) _nv.GetZDO().Set(ZRadius, _radius); }
            catch (Exception ex) { MagiaLog.Site("GeboZone.SetRadius#1", ex); }
        }

        /// <summary>
        /// Flips the form locally at once. The owner writes it to the ZDO, while a non-owner asks
        /// the owner by RPC, and Update later adopts whatever the ZDO holds.
        /// </summary>
        internal void ToggleForm()
        {
            _form = (_form == 1) ? 0 : 1;
            if (!_rpcForm && _nv != null) { try { _nv.Register<int>(RpcForm, (snd, f) => {
                if (_nv != null && _nv.IsOwner()) { _form = f == 1 ? 1 : 0; _nv.GetZDO().Set(ZForm, _form); }
            }); _rpcForm = true; } catch (Exception ex) { MagiaLog.Site("GeboZone.ToggleForm#1", ex); } }
            // Płaskie ZDO wspólne dla wszystkich peerów + RPC: właściciel
            // ustawia sam, inni nadają właścicielowi - nie ruszaj tej ścieżki spójności.
            try {
                if (_nv != null && _nv.IsValid() && !_nv.IsOwner()) _nv.InvokeRPC(_nv.GetZDO().GetOwner(), RpcForm, _form);
                else if (_nv != null && _nv.IsOwner()) _nv.GetZDO().Set(ZForm, _form);
            } catch (Exception ex) { MagiaLog.Site("GeboZone.ToggleForm#2", ex); }
            // A pulse of 0.35 scales the glyph to 1 + 0.35 × 0.45 ≈ 1.16, which falls back to 1
            // over 0.35 s.
            _spin = 0.35f; // impuls ruchu znaku przy zmianie
        }

        /// <summary>
        /// Turns absorbed damage into eitr. With 40 absorbed and 8 per unit, that gives 5; the
        /// divisor never goes below 1, and results under 0.01 are dropped. A non-owner forwards the
        /// amount through RpcAdd, where RPC_Add checks the sender's distance.
        /// </summary>
        internal void TakeHit(float absorbed)
        {
            float perDmg = RuneOfGeboPlugin.AbsorbEitrPerDamage != null ? RuneOfGeboPlugin.AbsorbEitrPerDamage.Value : 8f;
            float eitr = absorbed / Mathf.Max(1f, perDmg);
            if (eitr < 0.01f) return;
            if (_nv != null && _nv.IsValid() && !_nv.IsOwner()) { try { _nv.InvokeRPC(_nv.GetZDO().GetOwner(), RpcAdd, eitr); } catch (Exception ex) { MagiaLog.Site("GeboZone.TakeHit#1", ex); } }
            else AddAbsorb(eitr);
        }

        // Wchłanianie ograniczone budżetem i wolnym miejscem; ilość trafia do statystyk runy.
        void AddAbsorb(float eitr)
        {
            // take = min(eitr, budget, free space). For example, eitr 5, budget 3.8 and free 10
            // takes 3.8 and empties the budget, while a full zone takes nothing.
            float cap = Cap;
            float free = cap - _poured;
            float take = Mathf.Min(new[] { eitr, _budget, free });
            if (take < 0.01f) return;
            _budget -= take;
            SetPoured(_poured + take); // właściciel: aplikuje i publikuje ZDO (spójność multi)
            // Only the amount actually taken counts toward the rune's statistics.
            try { MagiaRuniczna.MagiaRuneStats.AddSpec(MagiaRuniczna.MagiaRuneId.Gebo, take); }
            catch (Exception ex) { MagiaLog.Site("GeboZone.AddAbsorb#1", ex); }
        }

        /// <summary>
        /// Builds the visual children once. If neither shader is found, the renderers keep their
        /// default material.
        /// </summary>
        void BuildLook()
        {
            // The ring uses world-space points, which Draw recomputes every frame from the
            // position and radius.
            GameObject gr = new GameObject("GeboKolo");
            gr.transform.SetParent(transform, false);
            _ring = gr.AddComponent<LineRenderer>();
            _ring.useWorldSpace = true;
            _ring.loop = true;
            _ring.positionCount = 56;
            _ring.startWidth = _ring.endWidth = 0.04f;  // cienkie - jak linie glifu, nie ściana
            _ring.numCapVertices = 0;
            _ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (sh != null) _ring.material = new Material(sh);

            // Glif: X runiczne - dwie kreski tworzą krzyż.
            _glyph = new GameObject("GeboZnak").transform;
            _glyph.SetParent(transform, false);
            // The two wide, faint strokes come first as a halo. Draw treats any glyph line other
            // than _a, _b and _outline as halo.
            Stroke(_glyph, new Vector3(-0.42f, -0.42f, 0f), new Vector3(0.42f, 0.42f, 0f), sh, 0.2f, 0.28f);
            Stroke(_glyph, new Vector3(-0.42f, 0.42f, 0f), new Vector3(0.42f, -0.42f, 0f), sh, 0.2f, 0.28f);
            // The thin, bright strokes are kept in _a and _b so Draw can tell them apart from the
            // halo.
            _a = Stroke(_glyph, new Vector3(-0.42f, -0.42f, 0f), new Vector3(0.42f, 0.42f, 0f), sh, 0.1f, 0.95f);
            _b = Stroke(_glyph, new Vector3(-0.42f, 0.42f, 0f), new Vector3(0.42f, -0.42f, 0f), sh, 0.1f, 0.95f);
            // Obrys X: widoczny tylko przy wspólnym kolorze w ZDO.
            _outline = MakeOutline(_glyph, sh);

            // Napis nad glifem z nazwą formy.
            if (MagiaTmpFont.Ready) _word = MakeWord(_glyph);

            // Each mote is a small sphere with its own material, which Draw caches in _moteMat and
            // fades.
            for (int i = 0; i < _motes.Length; i++)
            {
                Transform m = GameObject.CreatePrimitive(PrimitiveType.Sphere).transform;
                m.name = "GeboIskra";
                m.SetParent(transform, false);
                m.localScale = Vector3.one * 0.07f;
                var col = m.GetComponent<Collider>();
                // Removing the sphere's collider keeps the decorative motes out of physics.
                if (col != null) Destroy(col);
                var mr = m.GetComponent<MeshRenderer>();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                if (sh != null) { Material mt = new Material(sh); mt.color = new Color(0.95f, 0.88f, 0.62f, 0.7f); mr.sharedMaterial = mt; }
                _motes[i] = m;
            }
        }

        // Obrys X: kontur krzyża o ramionach 0.64 i grubości 0.2, obrócony o 45°.
        internal static Vector3[] OutlinePoints()
        {
            // c is the half-thickness and e the arm length. The points walk the twelve corners of
            // a plus sign in order, so the looped line closes.
            const float c = 0.1f;
            const float e = 0.64f;
            float[] o = new float[] { e, c,  c, c,  c, e,  -c, e,  -c, c,  -e, c,
                                       -e, -c,  -c, -c,  -c, -e,  c, -e,  c, -c,  e, -c };
            Vector3[] p = new Vector3[12];
            const float s = 0.70710677f;
            for (int i = 0; i < 12; i++)
            {
                float lx = o[2 * i], ly = o[2 * i + 1];
                // Rotates each point by 45°, with s = √½. For example, (0.64, 0.1) maps to about
                // (0.382, 0.523).
                p[i] = new Vector3((lx - ly) * s, (lx + ly) * s, 0f);
            }
            return p;
        }
        /// <summary>
        /// Built in the glyph's local space and disabled at first. Draw enables it only in
        /// shared-color mode for takers.
        /// </summary>
        static LineRenderer MakeOutline(Transform parent, Shader sh)
        {
            GameObject go = new GameObject("GeboObrys");
            go.transform.SetParent(parent, false);
            LineRenderer ln = go.AddComponent<LineRenderer>();
            ln.useWorldSpace = false;
            ln.loop = true;
            Vector3[] pts = OutlinePoints();
            ln.positionCount = pts.Length;
            for (int i = 0; i < pts.Length; i++) ln.SetPosition(i, pts[i]);
            ln.startWidth = ln.endWidth = 0.045f;
            ln.numCornerVertices = 4;
            ln.numCapVertices = 0;
            ln.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ln.enabled = false;
            if (sh != null) ln.material = new Material(sh);
            ln.startColor = ln.endColor = new Color(1f, 1f, 1f, 0.95f);
            return ln;
        }

        // Napis nad glifem (tekst/pozycja specyficzne dla Gebo).
        static TMPro.TextMeshPro MakeWord(Transform parent)
        {
            // The object stays inactive while the font is assigned and is then activated. It sits
            // 1.05 above the glyph, and Draw replaces the placeholder text every frame.
            GameObject go = new GameObject("GeboNapis");
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, 1.05f, 0f);
            var t = go.AddComponent<TMPro.TextMeshPro>();
            TMPro.TMP_FontAsset f = MagiaTmpFont.Get();
            if (f != null) t.font = f;
            go.SetActive(true);
            t.fontSize = 3.2f;
            t.alignment = TMPro.TextAlignmentOptions.Center;
            t.text = "Biorca";
            t.rectTransform.sizeDelta = new Vector2(2.4f, 0.6f);
            return t;
        }

        /// <summary>
        /// Returns a two-point local-space line in the fixed gold tint. Draw later overrides its
        /// color.
        /// </summary>
        static LineRenderer Stroke(Transform parent, Vector3 a, Vector3 b, Shader sh, float width, float alpha)
        {
            GameObject go = new GameObject("Kreska");
            go.transform.SetParent(parent, false);
            LineRenderer ln = go.AddComponent<LineRenderer>();
            ln.useWorldSpace = false;
            ln.positionCount = 2;
            ln.startWidth = ln.endWidth = width;
            ln.numCapVertices = 4; // łagodna końcówka kreski, żeby krzyż nie wyglądał na przecięty
            ln.SetPosition(0, a); ln.SetPosition(1, b);
            ln.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Color col = new Color(0.98f, 0.86f, 0.45f, alpha);
            ln.startColor = ln.endColor = col;
            if (sh != null) ln.material = new Material(sh);
            return ln;
        }

        // Kolor formy: różowy = biorca (pobiera), niebieski = dawca (oddaje).
        internal static Color ModeColor(bool give)
        {
            // The giver color is blue and the taker color is pink, both with alpha 0.95.
            return give ? new Color(0.45f, 0.58f, 1f, 0.95f) : new Color(1f, 0.22f, 0.62f, 0.95f);
        }

        // Bez wspólnego koloru ZDO kolor wynika z formy (dawanie/branie), ze wspólnym kolorem
        // glif i obrys przyjmują ten kolor.
        internal static Color LookColor(int colorNo, bool give)
        {
            // Only positive numbers pick the shared color. A clamped number of 0 still uses the
            // form color, even though FilledLook and OutlineLook treat 0 as shared.
            if (colorNo > 0) { Color c = MagiaRuniczna.MagiaRuneColor.Of(colorNo); c.a = 0.95f; return c; }
            return ModeColor(give);
        }
        /// <summary>
        /// In shared-color mode, givers keep the halo strokes and takers show the outline instead.
        /// The thin strokes are hidden in that mode.
        /// </summary>
        internal static bool FilledLook(int colorNo, bool give) { return colorNo < 0 || give; }
        internal static bool OutlineLook(int colorNo, bool give) { return colorNo >= 0 && !give; }
        // Obrys terenowy strefy Gebo tylko gdy nie ma wspólnego słupa we wspólnym ZDO.
        internal static bool OwnRingVisible(int pillarMode) { return pillarMode == 0; }

        /// <summary>
        /// Reads the pillar mode and color once, then updates the ring, glyph, word and motes in
        /// that order from the same color.
        /// </summary>
        void Draw()
        {
            int mode = PillarModeNow();
            bool give = LooksGiver(_form, mode);
            // Defaults to -1, meaning no shared color, when the view is invalid, the key is
            // missing or the read fails. Non-negative values go through the color rules' Clamp.
            int colorNo = -1;
            try { ZDO zz = _nv != null && _nv.IsValid() ? _nv.GetZDO() : null;
                if (zz != null) colorNo = zz.GetInt(ZColor, -1); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("GeboZone.Draw.kolor", ex); }
            colorNo = colorNo < 0 ? -1 : MagiaRuniczna.MagiaRuneColorRules.Clamp(colorNo);
            Color c = LookColor(colorNo, give);
            // Remembers the first frame, so the sign stays forced visible for 1.8 s after it
            // appears.
            if (_bornAt < 0f) _bornAt = Time.time;
            // The presence value drives the ring, glyph, word and mote alpha. The sign counts as
            // visible early on or while the player aims at the point 1.2 above the zone within 18.
            _presence = _pres.Tick(transform.position, _radius,
                _glyph != null ? _glyph.position : Vector3.zero, GetInstanceID(), 0L,
                Time.time - _bornAt < 1.8f || MagiaRuniczna.CirclePresence.AimedAt(transform.position + Vector3.up * 1.2f, 18f));
            // Obrys terenowy ukryty przy słupie.
            if (_ring != null && _ring.enabled != OwnRingVisible(mode)) _ring.enabled = OwnRingVisible(mode);
            if (_ring != null)
            {
                // Presence affects the edge only when CirclePresenceCfg.On is set; otherwise it
                // counts as full.
                Color rc = c; rc.a = RuneCircleCore.EdgeAlpha(MagiaRuniczna.CirclePresenceCfg.On ? _presence : 1f, c.a);
                _ring.startColor = _ring.endColor = rc;
                _ring.startWidth = _ring.endWidth = RuneCircleCore.EdgeWidth(MagiaRuniczna.CirclePresenceCfg.On ? _presence : 1f);
                int segs = _ring.positionCount;
                Vector3 o = transform.position;
                // There are 56 evenly spaced points, about 6.4° apart, 0.16 above the center at
                // the current radius.
                for (int i = 0; i < segs; i++)
                {
                    float t = i / (float)segs * Mathf.PI * 2f;
                    _ring.SetPosition(i, new Vector3(o.x + Mathf.Cos(t) * _radius, o.y + 0.16f, o.z + Mathf.Sin(t) * _radius));
                }
            }
            if (_glyph != null)
            {
                Transform cam = Camera.main != null ? Camera.main.transform : null;
                if (cam != null)
                {
                    // The glyph turns only around the vertical axis, because y is zeroed. The 180°
                    // flip turns its face toward the camera. The turn is skipped when the camera
                    // is almost straight above.
                    Vector3 d = cam.position - _glyph.position; d.y = 0f;
                    if (d.sqrMagnitude > 0.01f) _glyph.rotation = Quaternion.LookRotation(d) * Quaternion.Euler(0f, 180f, 0f);
                }
                // Zmiana formy = krótkie pulsowanie znaku.
                _spin = Mathf.MoveTowards(_spin, 0f, Time.deltaTime);
                // Uses the pulse decaying from ToggleForm; see the note at ToggleForm.
                float punch = 1f + _spin * 0.45f;
                _glyph.localScale = new Vector3(punch, punch, punch);
                // Bobs ±0.03 around 1.2 above the zone.
                _glyph.localPosition = new Vector3(0f, 1.2f + Mathf.Sin(Time.time * 1.1f) * 0.03f, 0f);

                // Cached once, including inactive lines: the four strokes and the outline.
                if (_glyphLines == null) _glyphLines = _glyph.GetComponentsInChildren<LineRenderer>(true);
                bool filled = FilledLook(colorNo, give);
                bool outln = OutlineLook(colorNo, give);
                for (int i = 0; i < _glyphLines.Length; i++)
                {
                    LineRenderer ln = _glyphLines[i];
                    if (ln == null) continue;
                    Color lc = c;
                    // Without a shared color, the outline is hidden, the halo is dimmed to 0.35
                    // and all strokes stay on.
                    if (colorNo < 0)
                    {
                        if (ln == _outline) { if (ln.enabled) ln.enabled = false; continue; } // bez wspólnego koloru obrys ukryty
                        if (ln != _a && ln != _b) lc.a = 0.35f; // przygaszone halo krzyża
                        if (!ln.enabled) ln.enabled = true;
                    }
                    else
                    {
                        // With a shared color, the thin strokes are always off. The outline
                        // follows OutlineLook and the halo follows FilledLook.
                        bool on = ln == _outline ? outln : (ln != _a && ln != _b ? filled : false);
                        if (ln.enabled != on) ln.enabled = on;
                        lc.a = 0.95f;
                    }
                    // The final alpha is scaled by presence for every visible line.
                    lc.a = MagiaRuniczna.CirclePresence.Glyph(lc.a, _presence);
                    ln.startColor = ln.endColor = lc;
                }
            }

            // The word is created here if the font was not ready during BuildLook.
            if (_word == null && _glyph != null && MagiaTmpFont.Ready) _word = MakeWord(_glyph); // czcionka gotowa później
            // The word is hidden while the zone counts as inside a pillar.
            bool showWord = WordVisible(MagiaHandLimits.InPillar(this));
            // W słupie napis jest ukryty.
            if (_word != null && _word.gameObject.activeSelf != showWord) _word.gameObject.SetActive(showWord);
            if (_word != null & showWord && MagiaTmpFont.Ready)
            {
                if (_word.font == null) _word.font = MagiaTmpFont.Get();
                // The label is refreshed every frame, so pillar-mode and form changes show up
                // immediately.
                _word.text = FormName;
                Color wc = c; wc.a = MagiaRuniczna.CirclePresence.Glyph(c.a, _presence);
                _word.color = wc;
            }

            // Iskry wokół glifu; kierunek ruchu zależy od formy.
            float dir = give ? 1f : -1f;
            for (int i = 0; i < _motes.Length; i++)
            {
                if (_motes[i] == null) continue;
                // Each mote's phase t wraps in [0, 1], offset by 0.16 per index. t sets its height
                // (0.15 + 0.35t) and shrinks its scale from 0.1 at t = 0 to 0.05 at t = 1.
                float t = Mathf.Repeat(Time.time * 0.22f * dir + i * 0.16f, 1f);
                if (!give) t = 1f - t;
                // The orbit radius sways between 0.4 and 0.7.
                float rr = 0.55f + 0.15f * Mathf.Sin(Time.time + i);
                float a = i * 1.05f + Time.time * 0.6f;
                _motes[i].position = _glyph.position + new Vector3(Mathf.Cos(a) * rr, 0.15f + t * 0.35f, Mathf.Sin(a) * rr);
                _motes[i].localScale = Vector3.one * Mathf.Lerp(0.05f, 0.1f, 1f - t);
                // Caches the mote's own shared material, so its color can be changed without
                // lookups.
                if (_moteMat[i] == null) { var mr = _motes[i].GetComponent<MeshRenderer>(); if (mr != null) _moteMat[i] = mr.sharedMaterial; }
                // Mote alpha is 0.7 scaled by the presence factor with a 0.5 base.
                if (_moteMat[i] != null) _moteMat[i].color = new Color(0.95f, 0.88f, 0.62f, 0.7f * MagiaRuniczna.CirclePresence.Mul(0.5f, _presence));
            }
        }
        /// <summary>
        /// True whenever AimedOwn finds a sign.
        /// </summary>
        internal static bool AimingAtOwnSign() { return AimedOwn() != null; }

        // Własny znak Gebo, w który celuje gracz (najlepszy wynik na ekranie).
        internal static GeboZone AimedOwn()
        {
            // Falls back to the game camera when there is no main camera; with no camera at all,
            // nothing is aimed.
            Transform cam = Camera.main != null ? Camera.main.transform : null;
            if (cam == null && GameCamera.instance != null) cam = GameCamera.instance.transform;
            if (cam == null) return null;
            long uid = 0L;
            // Without a local player the uid stays 0, so only signs with owner 0 can match.
            try { uid = Player.m_localPlayer.GetPlayerID(); } catch (Exception ex) { MagiaLog.Site("GeboZone.AimedOwn#1", ex); }
            GeboZone best = null;
            float bs = 9999f;
            for (int i = 0; i < All.Count; i++)
            {
                GeboZone z = All[i];
                if (z == null || z._nv == null || !z._nv.IsValid()) continue;
                if (z._nv.GetZDO().GetLong(ZOwner, 0L) != uid) continue; // cudzy znak się nie wyszukuje
                float s, f;
                // Scores the glyph point 1.2 above each zone. The lowest score among signs that
                // pass the screen test wins.
                if (CircleAimHover.TryGlyphScreenScore(z.transform.position + Vector3.up * 1.2f, 0.18f, 18f, out s, out f))
                    if (best == null || s < bs) { bs = s; best = z; }
            }
            return best;
        }

        // Dowolny znak Gebo, w który celuje gracz.
        internal static GeboZone AimedAny()
        {
            // Same search as AimedOwn, but without the owner filter.
            Transform cam = Camera.main != null ? Camera.main.transform : null;
            if (cam == null && GameCamera.instance != null) cam = GameCamera.instance.transform;
            if (cam == null) return null;
            try { Player.m_localPlayer.GetPlayerID(); } catch (Exception ex) { MagiaLog.Site("GeboZone.AimedAny#1", ex); }
            GeboZone best = null;
            float bs = 9999f;
            for (int i = 0; i < All.Count; i++)
            {
                GeboZone z = All[i];
                if (z == null || z._nv == null || !z._nv.IsValid()) continue;
                float s, f;
                if (CircleAimHover.TryGlyphScreenScore(z.transform.position + Vector3.up * 1.2f, 0.18f, 18f, out s, out f))
                    if (best == null || s < bs) { bs = s; best = z; }
            }
            return best;
        }

        // Napis biorcy/dawcy jest ukryty wewnątrz wieży.
        internal static bool WordVisible(bool inPillar) { return !inPillar; }
    }
}
