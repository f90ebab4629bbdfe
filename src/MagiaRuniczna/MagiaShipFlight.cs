/*
 * Gives a ship owner-side, key-driven flight. A Harmony postfix on Ship.Awake attaches this
 * component to every ship whose prefab name passes IsFlyableName. The helm's client sends key bits
 * through the MR_LotKlawisze RPC, and only the ZDO owner acts on them. On the owner, each physics
 * step runs FixedUpdate, then OwnerStep, then Flight. Flight reads the altar or pillar grant and
 * senses the terrain at 10 Hz, advances the shared rule state, checks every way the flight can
 * end, and then applies accelerations through ApplyForces. Flight state that other clients need
 * lives in the ZDO keys mr_lot, mr_lot_h, mr_lot_s, mr_lot_air, mr_lot_n and mr_lot_wzn, and a
 * client that becomes owner rebuilds its local fields from them in Adopt.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.40.120: lot statkiem – sterowanie klawiszami wysokości, gdy na statku stoi Ołtarz lotu
    /// (awaryjnie słup runiczny z Ansuz na poziomie 3 lub 4, gdy klucz LotZeSlupaAnsuzV1 jest włączony
    /// albo ołtarz się nie zarejestrował), a sternik trzyma w ręce Księgę Runiczną i stoi przy sterze.
    /// Klawisze wysyłane RPC-em do właściciela statku, sterowanie fizyką u właściciela ZDO.
    /// Fałsz w kluczu LotStatkiemV1 kończy każdy trwający lot (pole ZDO mr_lot spada do 0).
    /// </summary>
    public sealed class MagiaShipFlight : MonoBehaviour
    {
        /// <summary>
        /// Read through EnabledNow. While Bind has not run and the entry is null, flight counts as
        /// enabled.
        /// </summary>
        internal static ConfigEntry<bool> EnabledCfg;
        /// <summary>
        /// Read through PillarFlightOn, which also allows pillar flight whenever
        /// MagiaAltar.Registered is false, whatever this entry holds.
        /// </summary>
        internal static ConfigEntry<bool> PillarFlightCfg;
        /// <summary>
        /// Gates the levelling torque in ApplyForces. When off, no torque is added for roll and
        /// pitch.
        /// </summary>
        internal static ConfigEntry<bool> LevelCfg;       // 0.40.168
        // 0.40.211: domyślnie włączone: statek schodzący nad wodą ląduje i lot się kończy, gdy gra zaczyna
        // go unosić na wodzie. Wyłączenie = jak 0.40.210.
        internal static ConfigEntry<bool> WaterGapCfg;
        /// <summary>
        /// When on, Flight sets the height target to the current height every step, and Sense skips
        /// the terrain look-ahead and the climb cap. Vertical speed then comes from VerticalCommand
        /// with the up and down keys.
        /// </summary>
        internal static ConfigEntry<bool> PilotOnlyCfg;   // 0.40.271
        /// <summary>
        /// Off by default. It gates the collision lines in OnCollisionEnter, the health sampling in
        /// HealthWatch and the tail that DiagSummary adds to the end-of-flight line.
        /// </summary>
        internal static ConfigEntry<bool> DiagCfg;
        /// <summary>
        /// Read through GroundKeepOn, which is true while the entry is null. The resulting
        /// groundKeeps flag changes which ground-related end conditions fire in Flight.
        /// </summary>
        internal static ConfigEntry<bool> GroundKeepCfg;  // 0.40.301
        /// <summary>
        /// The config key names and defaults for both height keys come from
        /// MagiaShipFlightRules.ActiveKey in Bind, not from literals in this file.
        /// </summary>
        internal static ConfigEntry<KeyCode> UpKey;
        internal static ConfigEntry<KeyCode> DownKey;
        /// <summary>
        /// Read through BrakeDistance, clamped to 0..10 m. It sets both the forward ray length and
        /// the zone in which ApplyForces drops the forward target to zero.
        /// </summary>
        internal static ConfigEntry<float> BrakeDistCfg;
        /// <summary>
        /// Read through ShiftSpeedMult, clamped to 1..2. It scales the forward target while
        /// boosting and also feeds the horizontal speed limit in ApplyForces.
        /// </summary>
        internal static ConfigEntry<float> ShiftSpeedCfg;
        internal static ConfigEntry<float> ShiftCostCfg;
        /// <summary>
        /// Read through LateralTau, clamped to 0.1..3 s, and passed to LateralDampAccel each step
        /// while LateralOn is true.
        /// </summary>
        internal static ConfigEntry<float> LateralTauCfg; // 0.40.171
        internal static ConfigEntry<bool> LateralCfg;     // 0.40.171
        /// <summary>
        /// The config key for the diagnostic switch is held in a constant so Bind and other code
        /// share one name. Its default of false matches the bound default.
        /// </summary>
        internal const string DiagKey818 = "StatekLotDziennikZderzenV2";
        internal const bool DiagDefault818 = false;
        internal static ConfigEntry<KeyCode> EndKey;    // 0.40.301: klawisz zakończenia lotu
        internal static ConfigEntry<KeyCode> UpAltKey;  // 0.40.301: drugi klawisz w górę
        internal static ConfigEntry<KeyCode> DownAltKey; // 0.40.301: drugi klawisz w dół

        /// <summary>
        /// These hold times are compared by MagiaShipFlightRules.OrderDone against the _endOrderAcc
        /// and _groundLandAcc accumulators, which Flight advances by dt. RestTime, StallTime and
        /// SoftLandSpeed appear in this file only in log text.
        /// </summary>
        private const float EndHoldTime = 1f;      // przytrzymanie klawisza zakończenia lotu (s)
        private const float GroundLandTime = 1f;   // przytrzymanie klawisza w dół na gruncie (s)
        private const float RestTime = 3f;         // spoczynek kończący lot (s)
        private const float StallTime = 3f;        // zastój zejścia kończący lot (s)
        private const float SoftLandSpeed = 1f;    // prędkość miękkiego lądowania (m/s)

        /// <summary>
        /// _ship, _nv and _body are cached in Awake and may be null. FixedUpdate returns early when
        /// the view or the body is missing.
        /// </summary>
        private Ship _ship;
        private ZNetView _nv;
        private Rigidbody _body;
        /// <summary>
        /// Cleared on every FixedUpdate in which this client is not the owner, so regaining
        /// ownership runs Adopt once on the next owner step.
        /// </summary>
        private bool _wasOwner;
        private bool _active;
        /// <summary>
        /// Holds the masked key bits from the latest accepted RPC. Flight uses them only while they
        /// are at most 0.7 s old, judged from _cmdAt.
        /// </summary>
        private int _cmdBits;
        /// <summary>
        /// Set by bit 4 of an RPC. OwnerStep consumes it on the next step and starts only if the
        /// request is under 1.5 s old.
        /// </summary>
        private bool _startReq;
        private float _flightStartAt;      // początek lotu (okres ochronny po starcie)
        private float _nextSense;          // 10 Hz: grunt pod kadłubem i przeszkoda z przodu
        private float _surface;             // max(morze, grunt pod kadłubem, teren z przodu)
        private float _hullSurf;            // 0.40.301: grunt pod kadłubem (bez terenu z przodu) albo morze
        private float _fallLogAt;          // 0.40.292: log swobodnego spadku po końcu lotu (co 1 s)
        /// <summary>
        /// True when the highest ground height under the hull is more than 0.05 m above sea level.
        /// It chooses between the ground and water wording and case in Settled and in end reasons.
        /// </summary>
        private bool _surfIsGround;
        private float _lookAhead;
        private float _stuck;              // zadane opadanie bez ruchu w pionie
        private float _nextLog;
        private float _tiltMax;            // największy przechył od startu – do wpisu w dzienniku
        /// <summary>
        /// Stored on every Flight step.
        /// </summary>
        private bool _grantOk;             // zgoda ostatniego odczytu ołtarza/słupa
        private bool _helm;                // ktoś trzyma ster
        private bool _aboard;              // 0.40.118: ktokolwiek na pokładzie (HasPlayerOnboard)
        /// <summary>
        /// Updated only when the grant was found, so a failed read keeps the last ceiling. A value
        /// of 0 makes Flight fall back to MaxHeight(level).
        /// </summary>
        private float _lastCeil;           // pułap z ostatniego odczytu ołtarza
        /// <summary>
        /// Together with _relBrake, this detects the step on which the height key is released, so
        /// the target can be pinned to the current height until vertical speed dies out.
        /// </summary>
        private bool _keyHeld;             // 0.40.171: klawisz wysokości trzymany w poprzedniej klatce
        private bool _relBrake;            // 0.40.171: puszczono klawisz wysokości – hamuj pion do zera
        /// <summary>
        /// The initial value of -99 keeps HealthWatch's test _lastColAt &gt; 0 false until a real
        /// collision is recorded in this flight.
        /// </summary>
        private float _lastColAt = -99f;   // diag: czas ostatniego zderzenia w locie
        private string _lastColInfo = "brak"; // diag: obiekt z ostatniego zderzenia w locie
        private float _colLogAt = -99f;    // diag: limit wierszy zderzeń
        private float _healthAt = -99f;    // diag: limit wierszy utraty zdrowia
        private float _healthPrev = -1f;   // diag: zdrowie z ostatniego odczytu
        private int _damageN;              // diag: utraty zdrowia w bieżącym locie
        private float _damageSum;          // diag: suma utraconego zdrowia w bieżącym locie
        private int _colN;                 // diag: zderzenia w bieżącym locie
        private float _lastColSpeed;       // diag: prędkość względna ostatniego zderzenia
        private float _lastColImpulse;     // diag: impuls ostatniego zderzenia
        private float _vyCmd;              // diag: zadany pion z ostatniej klatki lotu
        private bool _boost;               // 0.40.161: sternik trzyma klawisz przyspieszenia (Shift)
        private float _boostSince;         // 0.40.161: kiedy włączono przyspieszenie
        private float _boostLogAt;         // 0.40.161: kiedy następny wpis o trwającym przyspieszeniu
        /// <summary>
        /// A counter shared by OnCollisionEnter and HealthWatch. Together they write at most 30
        /// detailed lines per flight, and ResetDiag sets it back to zero.
        /// </summary>
        private int _diagLines;            // diag: limit wierszy
        /// <summary>
        /// Carried between steps because MagiaShipFlightRules.Touching receives the previous value,
        /// which is the hysteresis the trailing comment refers to.
        /// </summary>
        private bool _touching;            // 0.40.211: kadłub styka grunt lub wodę (po histerezie)
        /// <summary>
        /// Stays NaN when WaterGapOn is false, when the ship has no float collider, or when the
        /// water query throws. The check _gap &lt;= 0 counts as being in the game's water.
        /// </summary>
        private float _gap = float.NaN;    // 0.40.211: odstęp od progu wyporności gry (m), NaN = brak
        private float _gameWater = float.NaN; // 0.40.211: średnia powierzchnia wody gry z falami
        private float _stallAcc;           // 0.40.211: zastój zejścia (sekundy)
        /// <summary>
        /// One cache per sample point in GameGap, each passed by ref to Floating.GetWaterLevel so
        /// every point keeps its own volume between calls.
        /// </summary>
        private WaterVolume _wvC, _wvL, _wvR, _wvF, _wvB; // 0.40.211: pamięć Floating.GetWaterLevel
        private float _endOrderAcc;        // 0.40.301: czas trzymanego klawisza zakończenia lotu
        private float _groundLandAcc;      // 0.40.301: czas trzymanego klawisza w dół na gruncie
        private bool _groundKeepLogged;    // 0.40.301: "grunt nie kończy lotu" – raz na lot
        private float _restAcc;            // 0.40.208: spoczynek kadłuba (sekundy)
        private float _landAcc;            // 0.40.210: czas nieruchomości przy kontakcie
        private float _idle;               // 0.40.211: czas bez trzymanego klawisza wysokości
        private bool _softLand;            // 0.40.211: miękkie lądowanie w toku
        /// <summary>
        /// Set in Sense at 10 Hz, and only when the forward target exceeds 0.1 m/s. Otherwise it
        /// stays -1 and ApplyForces never brakes.
        /// </summary>
        private float _obstacle = -1f;     // 0.40.211: odległość przeszkody od dziobu, -1 = brak
        /// <summary>
        /// Fallback half-sizes, replaced in Start from the ship's float collider when one exists.
        /// </summary>
        private float _halfLen = 8f, _halfWid = 3f; // połowy bryły pływania statku
        /// <summary>
        /// Reset to float.MaxValue by ResetSlews and at the start of every Sense call, then lowered
        /// by each look-ahead probe. ClimbCapFor decides whether it applies.
        /// </summary>
        private float _climbCap = float.MaxValue;   // 0.40.210: ograniczenie prędkości przed wzniesieniem
        private bool  _cruiseLogged, _brakeLogged;
        private float _contactAt = -99f;   // ostatni styk kadłuba z przeszkodą
        /// <summary>
        /// Starts at -1, which matches neither 0 nor 1, so the first Flight step after a start,
        /// resume or adopt always writes mr_lot_air.
        /// </summary>
        private int _airWritten = -1;      // ostatnio zapisane mr_lot_air
        private bool _air = true;
        /// <summary>
        /// Both masks are built lazily on first use. If LayerMask.GetMask returns 0, it is simply
        /// computed again on the next call.
        /// </summary>
        private static int s_mask;
        private static int s_obstacleMask;

        /// <summary>
        /// Picks log wording by whether the current grant holds an altar. When it does not, the
        /// text names the pillar.
        /// </summary>
        private string SrcName => _grant.Altar != null ? "ołtarz" : "słup";
        private string SrcGen => _grant.Altar != null ? "ołtarza" : "słupa";

        /// <summary>
        /// Readable on any client because it reads the ZDO, not the owner-only _active field.
        /// IsFlying relies on this.
        /// </summary>
        internal bool ZdoActive
        {
            get { ZDO z = Z; return z != null && z.GetInt("mr_lot", 0) == 1; }
        }
        /// <summary>
        /// Null while the view is missing or invalid, so callers must handle a null ZDO.
        /// </summary>
        private ZDO Z => _nv != null && _nv.IsValid() ? _nv.GetZDO() : null;

        private void Awake()
        {
            // Each component may be absent, so FixedUpdate and Start check for null before using
            // them.
            _ship = GetComponent<Ship>();
            _nv = GetComponent<ZNetView>();
            _body = GetComponent<Rigidbody>();
        }

        private void Start()
        {
            try
            {
                // The RPC is registered only when a ZDO exists. The name must match the one
                // SendKeys invokes.
                if (_nv != null && _nv.GetZDO() != null) _nv.Register<int>("MR_LotKlawisze", RPC_Keys);
                BoxCollider b = _ship != null ? _ship.m_floatCollider : null;
                if (b != null)
                {
                    Vector3 ls = b.transform.lossyScale;
                    // Half-sizes come from the float collider scaled by the world scale. For
                    // example, size.z = 20 at scale 1 gives _halfLen = 10, while size.z = 40 gives
                    // 20, clamped to 16.
                    _halfLen = Mathf.Clamp(b.size.z * 0.5f * Mathf.Abs(ls.z), 2f, 16f);
                    _halfWid = Mathf.Clamp(b.size.x * 0.5f * Mathf.Abs(ls.x), 1f, 6f);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaShipFlight.Start", e); }
        }

        // Klawisze sternika wysyłane do właściciela statku
        internal void SendKeys(int bits)
        {
            // Sends the helm's bits through the view to RPC_Keys. Exceptions are logged and
            // swallowed, so a failed send only loses that packet.
            try { if (_nv != null && _nv.IsValid()) _nv.InvokeRPC("MR_LotKlawisze", bits); }
            catch (Exception e) { MagiaLog.Site("MagiaShipFlight.SendKeys", e); }
        }

        /// <summary>
        /// Only the ZDO owner applies keys, and only from the peer that owns the player now holding
        /// the helm. Any other sender is logged at most once per 10 s per ship and ignored.
        /// </summary>
        private void RPC_Keys(long sender, int bits)
        {
            try
            {
                if (_nv == null || !_nv.IsValid() || !_nv.IsOwner()) return;
                if (!SenderIsHelm(sender))
                {
                    MagiaLog.Throttled("lot.rpc.obcy." + base.gameObject.name,
                        "Lot: klawisze od gracza, który nie stoi za sterem – odrzucone", 10f, LogLevel.Info);
                    return;
                }
                // Keeps up (1), down (2), Shift (8) and end (16), and handles start (4)
                // separately. For example, bits = 5 (up and start) gives _cmdBits = 1 and raises
                // _startReq, while bits = 31 gives 27.
                _cmdBits = bits & (1 | 2 | 8 | 16); // w górę | w dół | Shift | koniec lotu
                // This timestamp lets Flight drop the command 0.7 s after the last packet, so a
                // helm that stops sending also stops steering.
                _cmdAt = Time.time;
                if ((bits & 4) != 0) { _startReq = true; _startReqAt = Time.time; }
            }
            catch (Exception e) { MagiaLog.Site("MagiaShipFlight.RPC_Keys", e); }
        }

        /// <summary>
        /// Maps the helm user ID to a loaded Player and compares that player's owning peer to the
        /// RPC sender. It returns false when there is no helm user or the player is not found.
        /// </summary>
        private bool SenderIsHelm(long sender)
        {
            if (_ship == null || _ship.m_shipControlls == null) return false;
            long helm = _ship.m_shipControlls.GetUser();
            if (helm == 0) return false;
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == helm) return p.GetOwner() == sender;
            return false;
        }

        // 0.40.211: styk kadłuba z przeszkodą (bez własnego statku i obiektów przypiętych do niego przez Magię)
        private void OnCollisionStay(Collision c)
        {
            // Contacts count only during flight and only on obstacle layers. The ship's own
            // colliders and objects pinned to this ship by MagiaShipPin are skipped.
            if (!_active || c == null || c.collider == null) return;
            if (((1 << c.gameObject.layer) & ObstacleMask()) == 0) return;
            Collider col = c.collider;
            if (col.GetComponentInParent<Ship>() == _ship) return;
            MagiaShipPin pin = col.GetComponentInParent<MagiaShipPin>();
            if (pin != null && ShipId(out long u, out long i) && pin.OnShip(u, i)) return;
            // Flight treats the ship as in contact for 0.25 s after this time. That feeds
            // Touching, GroundVy, GroundResting and the contact wording in end reasons.
            _contactAt = Time.time;
        }

        private void OnCollisionEnter(Collision c)
        {
            // Every collision in flight increments the counter and records speed and impulse. The
            // detailed line is limited to one per 0.25 s and shares the 30-line cap with
            // HealthWatch.
            if (!_active || c == null || !DiagOn) return;
            _colN++; _lastColAt = Time.time;
            float sp = c.relativeVelocity.magnitude;
            _lastColSpeed = sp; _lastColImpulse = c.impulse.magnitude;
            if (Time.time < _colLogAt) return;
            _colLogAt = Time.time + 0.25f;
            try
            {
                Collider o = c.collider;
                string lay = o != null ? LayerMask.LayerToName(o.gameObject.layer) : "?";
                string root = o != null && o.transform.root != null ? o.transform.root.name : "?";
                bool pinned = o != null && o.GetComponentInParent<MagiaShipPin>() != null;
                // The collider name, root name and layer are kept in _lastColInfo so a later
                // health-loss line in HealthWatch can name the last collision.
                _lastColInfo = (o != null ? o.name : "?") + " (obiekt główny " + root + ", warstwa " + lay + (pinned ? ", przypięty do statku przez Magię" : "") + ")";
                if (_diagLines < 30)
                {
                    _diagLines++;
                    Vector3 v = _body != null ? _body.linearVelocity : Vector3.zero;
                    MagiaLog.Throttled("lot.zderzenie." + base.gameObject.GetInstanceID(),
                        "Lot: ZDERZENIE statku " + base.gameObject.name + " z " + _lastColInfo + ", prędkość względna " + sp.ToString("0.0") + " m/s" + (sp >= 2f ? " (mocne)" : "") + ", impuls " + _lastColImpulse.ToString("0") + ", punktów styku " + c.contactCount + ", pion " + v.y.ToString("0.0") + " m/s, poziom " + new Vector3(v.x, 0f, v.z).magnitude.ToString("0.0") + " m/s, wysokość nad powierzchnią " + (_body != null ? (_body.worldCenterOfMass.y - _surface).ToString("0.0") : "?") + " m, zderzeń w tym locie " + _colN, 0.2f, LogLevel.Info);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaShipFlight.OnCollisionEnter", e); }
        }

        // 0.40.211: wykrycie utraty zdrowia statku przez odczyt ZDO health – bez patchu Ship.RPC_Damage.
        private void HealthWatch(ZDO z, Vector3 com, Vector3 v)
        {
            // Samples the ZDO health at most 4 times a second. It runs during flight and, through
            // OwnerStep, for up to 8 s after a flight ends.
            if (!DiagOn || Time.time < _healthAt) return;
            _healthAt = Time.time + 0.25f;
            float h = z.GetFloat("health", -1f);
            // The drop is computed against the previous reading. _healthPrev is updated only for
            // readings of 0 or more, so a missing value of -1 keeps the last known health for the
            // next comparison.
            float drop = MagiaShipFlightRules.HealthDrop(_healthPrev, h);
            if (h >= 0f) _healthPrev = h;
            if (drop <= 0f) return;
            _damageN++; _damageSum += drop;
            if (_diagLines >= 30) return;
            _diagLines++;
            // Holds the seconds since the last collision in this flight, or -1 when none was
            // recorded. SuspectOf receives this together with upside-down, in-water, vertical
            // speed and the Ashlands gradient.
            float lastCol = _lastColAt > 0f ? Time.time - _lastColAt : -1f;
            // If the world generator query throws, the gradient is treated as 0 and the error is
            // logged, so the health line is still written.
            float ashland; try { ashland = WorldGenerator.GetAshlandsOceanGradient(transform.position); } catch (Exception e) { MagiaLog.Site("MagiaShipFlight#L340", e); ashland = 0f; }
            bool inWater = !float.IsNaN(_gap) && _gap <= 0f;
            string suspect = MagiaShipFlightRules.SuspectOf(lastCol, transform.up.y < 0f, inWater, v.y, ashland);
            MagiaLog.Throttled("lot.zdrowie." + base.gameObject.GetInstanceID(),
                "Lot: statek " + base.gameObject.name + " stracił zdrowie: " + (h + drop).ToString("0.0") + " -> " + h.ToString("0.0") + " (-" + drop.ToString("0.0") + "), w tym locie " + _damageN + " razy, razem -" + _damageSum.ToString("0.0") + ", prawdopodobny sprawca: " + suspect + "; ostatnie zderzenie " + (lastCol >= 0f ? lastCol.ToString("0.00") + " s temu (" + _lastColInfo + ", prędkość względna " + _lastColSpeed.ToString("0.0") + " m/s)" : "brak w tym locie") + "; pion " + v.y.ToString("0.0") + " m/s, wysokość nad powierzchnią " + (com.y - _surface).ToString("0.0") + " m, w strefie wody gry " + (inWater ? "tak" : "nie") + ", przechył " + Vector3.Angle(transform.up, Vector3.up).ToString("0") + "°, gradient Ashlands " + ashland.ToString("0.00") + ", pion zadany " + _vyCmd.ToString("0.0") + " m/s", 0.2f, LogLevel.Info);
        }

        /// <summary>
        /// Every client runs this, but only the ZDO owner steps the flight. A non-owner clears
        /// _wasOwner so the next ownership gain triggers Adopt.
        /// </summary>
        private void FixedUpdate()
        {
            if (_nv == null || !_nv.IsValid()) return;
            ZDO z = _nv.GetZDO();
            if (z == null || _body == null) return;
            if (!_nv.IsOwner()) { _wasOwner = false; return; }
            try { OwnerStep(z); } catch (Exception e) { MagiaLog.Site("MagiaShipFlight.FixedUpdate", e); }
        }

        private void OwnerStep(ZDO z)
        {
            // Adopt must run before anything else on the first owner step, because every later
            // check reads the _active and _h values it restores from the ZDO.
            if (!_wasOwner) { _wasOwner = true; Adopt(z); }
            // Znacznik wznowienia po zdjęciu kotwicy (mr_lot_wzn)
            if (_active && ShipResumeRules.ShouldMark(MagiaShipResume.On, true, MagiaShipAnchor.Held(z)))
                z.Set("mr_lot_wzn", 1);
            // Kotwica kończy lot, znacznik wznowienia zostaje
            if (MagiaShipAnchor.Held(z))
            {
                // A held anchor clears any pending start and ends an active flight. mr_lot_wzn is
                // left untouched, so the flight can resume once the anchor is lifted.
                _startReq = false;
                if (_active) End(z, "kotwica");
                return;
            }
            // Resume is attempted only when no flight is active. If ResumeAfterAnchor succeeds,
            // the first Flight step runs in this same physics step.
            if (!_active && ShipResumeRules.ShouldResume(MagiaShipResume.On, z.GetInt("mr_lot_wzn", 0), false, false) && ResumeAfterAnchor(z))
            {
                Flight(z, Time.fixedDeltaTime);
                return;
            }
            if (!_active)
            {
                // A start request is consumed whether or not it is honoured. A request older than
                // 1.5 s is dropped rather than starting a flight late.
                if (_startReq) { _startReq = false; if (Time.time - _startReqAt < 1.5f) TryStart(z); }
                else FallLog();
                // Health is still watched for 8 s after the end, so damage from the free fall
                // after a flight is logged.
                if (Time.time - _endedAt <= 8f && _body != null) HealthWatch(z, _body.worldCenterOfMass, _body.linearVelocity);
                return;
            }
            Flight(z, Time.fixedDeltaTime);
        }

        // Wznowienie lotu po zdjęciu kotwicy – bez nowego startu i bez opłaty startowej
        private bool ResumeAfterAnchor(ZDO z)
        {
            // The mark is cleared before the checks, so a refused resume is not retried every
            // physics step. The ship then falls as it did before.
            z.Set("mr_lot_wzn", 0);
            ShipId(out long user, out long id);
            bool aboard = _ship != null && _ship.HasPlayerOnboard();
            MagiaShipFlightPillar.Grant g = MagiaShipFlightPillar.Read(user, id, _grant);
            if (!ShipResumeRules.CanResume(EnabledNow, aboard, g.Found, g.Ok))
            {
                MagiaRunicznaPlugin.Log?.LogInfo("Lot: kotwica zdjęta, lotu nie wznawiam (lot wyłączony: " + !EnabledNow + ", ktoś na pokładzie: " + aboard + ", ołtarz znaleziony: " + g.Found + ", płaci: " + g.Ok + "), statek " + base.gameObject.name + " spada jak dotąd");
                return false;
            }
            // Unlike TryStart, a resume restores the height target from mr_lot_h (default 3),
            // leaves mr_lot_n unchanged and does not stop the sail.
            _h = z.GetFloat("mr_lot_h", 3f);
            _hWritten = _h;
            z.Set("mr_lot", 1);
            z.Set("mr_lot_s", 0);
            _boost = false; _landAcc = 0f; _restAcc = 0f; _stallAcc = 0f; _touching = false; _airWritten = -1;
            _air = true; _idle = 0f; _softLand = false;
            _endOrderAcc = 0f; _groundLandAcc = 0f; _groundKeepLogged = false;
            z.Set("mr_lot_air", 1);
            _active = true;
            // The rule state's grant-loss timer is zeroed so loss time from before the anchor does
            // not carry into the resumed flight.
            _st.GrantLost = 0f;
            _endedAt = -99f;
            ResetDiag(z);
            // Restarting _flightStartAt reopens the 4 s grace period, during which Flight skips
            // the rest, stall and settle end checks and accepts a grant reading that is not fresh.
            _flightStartAt = Time.time; _nextSense = 0f; _stuck = 0f; _tiltMax = 0f; _lastCeil = 0f;
            _cmdAt = -99f; _keyHeld = false; _relBrake = false;
            _cruiseLogged = false; _brakeLogged = false;
            ResetSlews();
            Vector3 v0 = _body.linearVelocity;
            MagiaRunicznaPlugin.Log?.LogInfo("Lot: kotwica zdjęta – LOT WZNOWIONY, statek " + base.gameObject.name + " (bez nowego startu i bez opłaty startowej, numer startu " + z.GetInt("mr_lot_n", 0) + "), pozycja " + transform.position.ToString("F1") + ", wysokość środka masy " + _body.worldCenterOfMass.y.ToString("0.0") + ", pion " + v0.y.ToString("0.00") + " m/s, pula " + _grant.Pool.ToString("0.0"));
            return true;
        }

        // 0.40.292: dziennik swobodnego spadku przez kilka sekund po końcu lotu
        private void FallLog()
        {
            // Logs once a second for 8 s after End. End pushes _fallLogAt 1 s forward, so the
            // first line comes a second after the end.
            if (Time.time - _endedAt > 8f || Time.time < _fallLogAt || _body == null) return;
            _fallLogAt = Time.time + 1f;
            Vector3 v = _body.linearVelocity;
            MagiaLog.Throttled("lot.spadek." + base.gameObject.GetInstanceID(),
                "Lot: po końcu lotu statek " + base.gameObject.name + " spada swobodnie (bez sił moda): pion " + v.y.ToString("0.00") + " m/s, poziom " + new Vector3(v.x, 0f, v.z).magnitude.ToString("0.0") + " m/s, wysokość środka masy " + _body.worldCenterOfMass.y.ToString("0.0"), 0.9f, LogLevel.Info);
        }

        // Przejęcie statku (nowy właściciel ZDO): stan lotu odczytany z ZDO
        private void Adopt(ZDO z)
        {
            // A new owner trusts the ZDO. mr_lot decides whether a flight is active, and mr_lot_h
            // (default 3) gives the height target.
            _active = z.GetInt("mr_lot", 0) == 1;
            _st.GrantLost = 0f;
            _h = z.GetFloat("mr_lot_h", 3f);
            _hWritten = _h;
            _flightStartAt = Time.time; _nextSense = 0f; _stuck = 0f; _tiltMax = 0f; _lastCeil = 0f;
            _cmdBits = 0; _startReq = false; _keyHeld = false; _relBrake = false; _cruiseLogged = false; _brakeLogged = false;
            ResetSlews();
            _boost = false; _landAcc = 0f; _restAcc = 0f; _stallAcc = 0f; _airWritten = -1; _idle = 0f; _softLand = false;
            _endOrderAcc = 0f; _groundLandAcc = 0f; _groundKeepLogged = false;
            ResetDiag(z);
            // Contact is rebuilt from mr_lot_air = 0, and only for an active flight. _air is its
            // inverse, so the first step's comparison with _airWritten = -1 still writes the
            // value.
            _touching = _active && z.GetInt("mr_lot_air", 1) == 0;
            _air = !_touching;
            // The local _boost was just reset to false, so the shared boost flag is cleared to
            // match.
            if (z.GetInt("mr_lot_s", 0) != 0) z.Set("mr_lot_s", 0);
            if (_active) MagiaRunicznaPlugin.Log?.LogInfo("Lot: przejmuję lot statku " + base.gameObject.name + " (stan z ZDO: wysokość docelowa " + _h.ToString("0.0") + "; nikogo na pokładzie = od razu koniec lotu)");
        }

        private static float SeaLevel()
        {
            // Falls back to 30 when ZoneSystem has no instance, so every height comparison still
            // has a reference level.
            return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        }

        private bool ShipId(out long user, out long id)
        {
            return MagiaPillarShip.TryShipId(_ship, out user, out id);
        }

        private bool HelmNow() => _ship != null && _ship.m_shipControlls != null && _ship.m_shipControlls.HaveValidUser();

        // Start za sterem: na statku stoi ołtarz lotu (albo słup z Ansuz L3/L4) z gotowością, ktoś stoi
        // przy sterze, a statek jest na wodzie. Numer startu na statku rośnie z każdym startem.
        private void TryStart(ZDO z)
        {
            // Checks run in order: enabled, player on board and at the helm, grant found, grant ok
            // and ready, ship on water. Only the first failing reason is logged, at most once per
            // 5 s per ship.
            string why = null;
            ShipId(out long user, out long id);
            if (!EnabledNow)
            {
                why = "lot wyłączony w ustawieniach";
            }
            else if (_ship == null || !_ship.HasPlayerOnboard() || !HelmNow())
            {
                why = "nikt nie stoi za sterem";
            }
            if (why == null)
            {
                MagiaShipFlightPillar.Grant g = MagiaShipFlightPillar.Read(user, id, _grant);
                if (!g.Found) why = "na statku nie ma ołtarza lotu (ani słupa z Ansuz L3/L4 przy włączonym kluczu LotZeSlupaAnsuzV1)";
                else if (!g.Ok || !g.Ready) why = g.Altar != null
                    ? g.NoHeart
                        ? "w ołtarzu nie ma Runicznego Serca (" + MagiaAltarRules.Unit(MagiaAltarPiece.FlowUnit) + " " + g.Pool.ToString("0") + ")"
                        : "za mało " + (MagiaAltarPiece.FlowUnit ? "Y" : "eitru") + " w ołtarzu (" + g.Pool.ToString("0") + ", trzeba " + g.Altar.ReadyPoolNeeded().ToString("0") + ")"
                    : "za mało eitru w słupie (" + g.Pool.ToString("0") + ", trzeba " + MagiaShipFlightRules.ReadyPool(g.Level).ToString("0") + ")";
            }
            if (why == null)
            {
                // Start tylko z wody: wysokość środka masy nad morzem i głębokość wody pod statkiem
                float sea = SeaLevel(), hull = _body.worldCenterOfMass.y;
                // Water depth is sea level minus ground height. For example, sea 30 and ground 27
                // give a depth of 3 m. When no ground height is returned, the depth is
                // float.MaxValue and StartRefusal decides with okt = false.
                float gh = 0f; bool okt = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(transform.position, out gh);
                float sink = okt ? sea - gh : float.MaxValue;
                why = MagiaShipFlightRules.StartRefusal(hull - sea, okt, sink);
                if (why == null) MagiaLog.Throttled("lot.start.woda." + user + "." + id, "Lot: start dozwolony, głębokość wody pod statkiem " + (okt ? sink.ToString("0.00") + " m" : "(brak terenu)") + ", środek masy " + (hull - sea).ToString("0.00") + " m nad morzem", 5f, LogLevel.Info);
            }
            if (why != null)
            {
                MagiaLog.Throttled("lot.start.nie." + user + "." + id, "Lot: start odrzucony: " + why, 5f, LogLevel.Info);
                return;
            }
            // Each successful start increments the ship's start number in the ZDO. Resumes leave
            // this number unchanged.
            int n = z.GetInt("mr_lot_n", 0) + 1;
            z.Set("mr_lot_n", n);
            // A fresh flight always begins with a 3 m height target, written to the ZDO at once so
            // a later owner reads the same value.
            _h = 3f;
            _hWritten = _h;
            z.Set("mr_lot_h", _h);
            z.Set("mr_lot", 1);
            z.Set("mr_lot_s", 0);
            _boost = false; _landAcc = 0f; _restAcc = 0f; _stallAcc = 0f; _touching = false; _airWritten = -1;
            _air = true; _idle = 0f; _softLand = false;
            _endOrderAcc = 0f; _groundLandAcc = 0f; _groundKeepLogged = false;
            z.Set("mr_lot_air", 1);
            _active = true;
            _st.GrantLost = 0f;
            _endedAt = -99f;
            ResetDiag(z);
            _flightStartAt = Time.time; _nextSense = 0f; _stuck = 0f; _tiltMax = 0f; _lastCeil = 0f;
            _cmdAt = -99f; _keyHeld = false; _relBrake = false;
            _cruiseLogged = false; _brakeLogged = false;
            ResetSlews();
            // The game's sail is stopped so its own propulsion does not push the ship when flight
            // forces take over.
            StopSail();
            MagiaRunicznaPlugin.Log?.LogInfo("Lot: START statku " + base.gameObject.name + " (numer " + n + "), " + SrcName + " (" + MagiaPillarSaturationWords.Of(_grant.Level) + "), pula " + SrcGen + " " + _grant.Pool.ToString("0.0") + ", masa " + _body.mass.ToString("0") + " (Rigidbody statku z gry; moduł niczego nie dodaje: Rigidbody w ołtarzach " + MagiaAltarPiece.RigidbodyCount() + ", w słupach " + MagiaPillarPiece.RigidbodyCount() + "), środek masy lokalny " + _body.centerOfMass.ToString("F2") + ", pozycja " + transform.position.ToString("F1"));
        }

        // Liczniki dziennika zderzeń na czas nowego lub wznowionego lotu
        private void ResetDiag(ZDO z)
        {
            // Clears the per-flight counters and seeds _healthPrev from the current ZDO health, so
            // damage taken before this flight is not counted as a drop.
            _damageN = 0; _damageSum = 0f; _colN = 0; _diagLines = 0;
            _lastColAt = -99f; _lastColInfo = "brak"; _colLogAt = -99f; _healthAt = -99f;
            _healthPrev = z != null ? z.GetFloat("health", -1f) : -1f;
        }

        // Wyzerowanie regulatorów na start i wznowienie lotu
        private void ResetSlews()
        {
            // Clears the vertical, forward and yaw regulators and the climb cap, so state from an
            // earlier flight does not shape the first steps.
            _sV.Reset(); _sF.Reset(); _sW.Reset();
            _climbCap = float.MaxValue;
        }

        // Żagiel gry zatrzymany przy starcie lotu
        private void StopSail()
        {
            try { if (_ship != null) _ship.Stop(); }
            catch (Exception e) { MagiaLog.Site("MagiaShipFlight.StopSail", e); }
        }

        // 0.40.161: włączenie/wyłączenie przyspieszenia (Shift) z wpisem w dzienniku
        private void SetBoost(ZDO z, bool on, float baseTgt, float boostedTgt)
        {
            // Acts only on a change of state. It writes mr_lot_s so every client sees the boost,
            // and on switch-on it schedules the first progress log 1.5 s later.
            if (on == _boost) return;
            _boost = on;
            z.Set("mr_lot_s", on ? 1 : 0);
            if (on) { _boostSince = Time.time; _boostLogAt = Time.time + 1.5f; }
            MagiaRunicznaPlugin.Log?.LogInfo("Lot: Shift – przyspieszenie " + (on ? "WŁĄCZONE" : "wyłączone") + ", statek " + base.gameObject.name + (on ? ", cel " + baseTgt.ToString("0.0") + " -> " + boostedTgt.ToString("0.0") + " m/s (mnożnik " + ShiftSpeedMult.ToString("0.00") + "), koszt lotu ×" + ShiftCostMult.ToString("0.0") : ", czas przyspieszenia " + (Time.time - _boostSince).ToString("0.0") + " s"));
        }

        private void End(ZDO z, string why)
        {
            // Clearing mr_lot and _active stops all forces from the next step on. SetBoost is
            // called with zeros only to clear the flag and log the boost duration.
            z.Set("mr_lot", 0);
            SetBoost(z, false, 0f, 0f);
            _active = false;
            _endedAt = Time.time;
            _fallLogAt = Time.time + 1f;
            _stuck = 0f;
            Vector3 v = _body.linearVelocity;
            MagiaRunicznaPlugin.Log?.LogInfo("Lot: KONIEC lotu statku " + base.gameObject.name + " (" + why + "), czas lotu " + (Time.time - _flightStartAt).ToString("0.0") + " s, pozycja " + transform.position.ToString("F1") + ", wysokość środka masy " + _body.worldCenterOfMass.y.ToString("0.0") + ", prędkość pionowa " + v.y.ToString("0.00") + ", pozioma " + new Vector3(v.x, 0f, v.z).magnitude.ToString("0.0") + " m/s, pula " + SrcGen + " " + _grant.Pool.ToString("0.0") + ": mod przestaje dodawać siły, statek spada swobodnie" + DiagSummary());
        }

        private string DiagSummary()
        {
            if (!DiagOn) return "";
            return "; zderzeń w locie " + _colN + ", utrat zdrowia " + _damageN + " (razem -" + _damageSum.ToString("0.0") + "), pion tylko z klawiszy: " + (PilotOnlyOn ? "tak (klucz StatekLotBezAutoWysokosciV1)" : "nie");
        }

        /// <summary>
        /// When a config entry is null, each of these properties falls back to a built-in default.
        /// Numeric values are clamped, so ShiftSpeedCfg = 3 yields 2 and BrakeDistCfg = -1 yields
        /// 0.
        /// </summary>
        internal static bool LateralOn => LateralCfg == null ? true : LateralCfg.Value;
        internal static float LateralTau => LateralTauCfg == null ? 0.4f : Mathf.Clamp(LateralTauCfg.Value, 0.1f, 3f);
        internal static float ShiftSpeedMult => ShiftSpeedCfg == null ? 1.5f : Mathf.Clamp(ShiftSpeedCfg.Value, 1f, 2f);
        internal static float ShiftCostMult => ShiftCostCfg == null ? 2f : Mathf.Clamp(ShiftCostCfg.Value, 1f, 5f);
        internal static float BrakeDistance => BrakeDistCfg == null ? 2f : Mathf.Clamp(BrakeDistCfg.Value, 0f, 10f);
        internal static bool WaterGapOn => WaterGapCfg == null ? true : WaterGapCfg.Value;
        internal static bool LevelOn => LevelCfg == null ? true : LevelCfg.Value;
        internal static bool PilotOnlyOn => PilotOnlyCfg == null ? true : PilotOnlyCfg.Value;
        internal static bool DiagOn => DiagCfg != null && DiagCfg.Value;
        internal static bool GroundKeepOn => GroundKeepCfg == null || GroundKeepCfg.Value; // 0.40.301: domyślnie włączony – grunt nie kończy lotu
        internal static bool EnabledNow => EnabledCfg == null || EnabledCfg.Value;
        /// <summary>
        /// True when the pillar key is on, or when the altar is not registered at all, in which
        /// case pillar flight works as a fallback.
        /// </summary>
        internal static bool PillarFlightOn => (PillarFlightCfg != null && PillarFlightCfg.Value) || !MagiaAltar.Registered; // 0.40.162: lot ze słupa domyślnie wyłączony; 0.40.264: bez zarejestrowanego ołtarza słup działa awaryjnie

        /// <summary>
        /// Entries in the synchronized section are marked admin-only, except the diagnostic switch.
        /// The key entries go into a separate section.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            EnabledCfg = cfg.Bind("0 - Ksiega Run (synchronizowane)", "LotStatkiemV1", true,
                new ConfigDescription(
                    "0.40.120: prototyp latania statkiem (słup z Ansuz na poziomie 3 lub 4 na statku, sternik z Księgą w ręce). Fałsz = statki nie latają, trwający lot kończy się lądowaniem.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // 0.40.162: start i wznowienie ze słupa z Ansuz (L3/L4) domyślnie wyłączone – lot tylko z ołtarza.
            PillarFlightCfg = cfg.Bind("0 - Ksiega Run (synchronizowane)", "LotZeSlupaAnsuzV1", false,
                new ConfigDescription(
                    "0.40.162: lot statkiem ze słupa runicznego z Ansuz na poziomie 3 lub 4 (stary sposób). Domyślnie wyłączony: lot działa tylko z Ołtarza lotu. Prawda = słup znów daje lot, gdy na statku nie ma ołtarza.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // 0.40.168: poziomowanie statku w locie.
            LevelCfg = cfg.Bind("0 - Ksiega Run (synchronizowane)", "StatekLotPoziomowanieV1", true,
                new ConfigDescription(
                    "0.40.168: lot statkiem – statek sam wyrównuje przechył i pochylenie do poziomu (sprężyna z tłumieniem, bez wpływu na prędkość, koszt i ster). Fałsz = jak 0.40.160–0.40.167: statek przechyla się swobodnie i może się przewrócić. Po końcu lotu statek zawsze spada swobodnie.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // 0.40.211: kontakt z wodą gry i z gruntem.
            WaterGapCfg = cfg.Bind("0 - Ksiega Run (synchronizowane)", "StatekLotKontaktWodaGraV1", true,
                new ConfigDescription(
                    "0.40.211: lot statkiem – statek schodzący nad wodą ląduje i lot się kończy, gdy gra zaczyna go unosić na wodzie (liczone razem z falami), a także gdy chce zejść, a coś go trzyma. Fałsz = jak 0.40.210.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // 0.40.271: pion tylko z klawiszy sternika zamiast wysokości automatycznej.
            PilotOnlyCfg = cfg.Bind("0 - Ksiega Run (synchronizowane)", "StatekLotBezAutoWysokosciV1", true,
                new ConfigDescription(
                    "0.40.271: lot statkiem – statek wznosi się i schodzi tylko tak, jak steruje sternik (Insert w górę, End w dół); puszczone klawisze = zawis na tej samej wysokości nad morzem, bez trzymania stałej wysokości nad ziemią, bez samoczynnego wznoszenia nad teren i bez zwalniania przed wzniesieniem. Lądowanie (End do kontaktu, miękkie lądowanie tuż nad powierzchnią) działa jak dotąd. Fałsz = jak 0.40.263.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // 0.40.301: grunt nie kończy lotu.
            GroundKeepCfg = cfg.Bind("0 - Ksiega Run (synchronizowane)", "StatekLotGruntNieKonczyV1", true,
                new ConfigDescription(
                    "0.40.301: lot statkiem – nad lądem lot nie kończy się sam (ani przy zbliżeniu do gruntu, ani przy spoczynku, ani po zastoju zejścia); statek nie jest podrywany ani samoczynnie lądowany, przy zetknięciu z gruntem tylko przestaje schodzić. Lot kończy gracz (przytrzymany klawisz zakończenia lotu albo klawisz w dół na gruncie), brak eitru lub Serc, albo woda. Fałsz = jak 0.40.299.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Dziennik zderzeń statku w locie i utraty zdrowia, domyślnie wyłączony.
            DiagCfg = cfg.Bind("0 - Ksiega Run (synchronizowane)", DiagKey818, false,
                new ConfigDescription(
                    "0.40.818 (dawniej StatekLotDziennikZderzenV1): dziennik – wiersze o zderzeniach statku w locie i o utracie zdrowia statku (co zderzyło, z jaką prędkością, jaki prawdopodobny sprawca). Nic nie zmienia w locie. Fałsz = bez tych wierszy.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = false }));
            // 0.40.171: tłumienie prędkości poprzecznej do dziobu.
            LateralCfg = cfg.Bind("0 - Ksiega Run (synchronizowane)", "StatekLotTlumienieBokuV1", true,
                new ConfigDescription(
                    "0.40.171: lot statkiem – statek wygasza prędkość poziomą poprzeczną do dziobu (znoszenie bokiem po skręcie), więc leci tam, gdzie patrzy dziób (A i D to ster, W i S prędkość). Fałsz = jak 0.40.160–0.40.170: statek znosi bokiem.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            LateralTauCfg = cfg.Bind("0 - Ksiega Run (synchronizowane)", "StatekLotTlumienieBokuTauV1", 0.4f,
                new ConfigDescription("0.40.171: lot statkiem – po ilu sekundach znoszenie boczne spada do 37% (mniej = mocniejsze tłumienie; przyspieszenie tłumiące najwyżej 10 m/s^2). Domyślnie 0,4 s.",
                    new AcceptableValueRange<float>(0.1f, 3f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // 0.40.160: hamowanie przed przeszkodą w ostatnich metrach przed dziobem.
            BrakeDistCfg = cfg.Bind("0 - Ksiega Run (synchronizowane)", "StatekLotHamowanieMetryV1", 2f,
                new ConfigDescription(
                    "0.40.160: lot statkiem – lekkie hamowanie przed przeszkodą dopiero w ostatnich tylu metrach od dziobu (domyślnie 2). Dalej statek nie hamuje i może się rozbić. 0 = bez hamowania.",
                    new AcceptableValueRange<float>(0f, 10f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // 0.40.161: Shift przyspiesza lot kosztem większego zużycia.
            ShiftSpeedCfg = cfg.Bind("0 - Ksiega Run (synchronizowane)", "StatekLotShiftMnoznikV1", 1.5f,
                new ConfigDescription("0.40.161: lot statkiem – mnożnik prędkości poziomej, gdy sternik trzyma Shift (domyślnie 1,5: Pełna 9 -> 13,5 m/s). 1 = Shift nie przyspiesza (kosztuje nadal według drugiego klucza).",
                    new AcceptableValueRange<float>(1f, 2f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ShiftCostCfg = cfg.Bind("0 - Ksiega Run (synchronizowane)", "StatekLotShiftKosztV1", 2f,
                new ConfigDescription("0.40.161: lot statkiem – ile razy droższy jest lot (eitr na sekundę), gdy sternik trzyma Shift i statek przyspiesza (domyślnie 2).",
                    new AcceptableValueRange<float>(1f, 5f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // The config names and default key names for up and down come from ActiveKey. If a
            // default name cannot be parsed, PageUp and PageDown are used.
            MagiaShipFlightRules.FlightKey up = MagiaShipFlightRules.ActiveKey("gora"), down = MagiaShipFlightRules.ActiveKey("dol");
            UpKey = cfg.Bind("0 - Ksiega Run", up.Config, ParseKey(up.Default, KeyCode.PageUp), "0.42.62: lot statkiem – w górę (przy sterze, z Księgą w ręce). Przytrzymany na wodzie startuje lot. Domyślnie Page Up.");
            DownKey = cfg.Bind("0 - Ksiega Run", down.Config, ParseKey(down.Default, KeyCode.PageDown), "0.42.62: lot statkiem – w dół (przy sterze, z Księgą w ręce). Na minimalnej wysokości przytrzymany ląduje. Domyślnie Page Down.");
            // The alternate and end keys fall back to KeyCode.None when their default name fails
            // to parse.
            UpAltKey = cfg.Bind("0 - Ksiega Run", "StatekLotGoraDodatkowyV1", ParseKey("PageUp", KeyCode.None), "0.40.301: lot statkiem – drugi klawisz „w górę” (jak Insert). Domyślnie PageUp. None = wyłączony (np. gdy PageUp zajmuje inny mod).");
            DownAltKey = cfg.Bind("0 - Ksiega Run", "StatekLotDolDodatkowyV1", ParseKey("PageDown", KeyCode.None), "0.40.301: lot statkiem – drugi klawisz „w dół” (jak End). Domyślnie PageDown. None = wyłączony.");
            EndKey = cfg.Bind("0 - Ksiega Run", "StatekLotKoniecV1", ParseKey("Backspace", KeyCode.None), "0.40.301: lot statkiem – zakończ lot (przytrzymaj 1 s przy sterze, z Księgą w ręce; statek spada swobodnie jak po każdym końcu lotu). Domyślnie Backspace (H zajmuje medytacja). None = wyłączony.");
        }
        internal static KeyCode ParseKey(string name, KeyCode fallback)
        {
            // Enum.Parse throws on an unknown name. The error is logged and the fallback key is
            // returned instead.
            try { return (KeyCode)Enum.Parse(typeof(KeyCode), name); }
            catch (Exception e) { MagiaLog.Site("MagiaShipFlight.ParseKey", e); return fallback; }
        }

        // Dołączenie modułu lotu do statków przez patch Ship.Awake
        internal static void Apply(Harmony h)
        {
            try
            {
                // Ship.Awake is patched with a postfix. If the method is missing, flight stays off
                // and a single warning is logged.
                MethodInfo awake = AccessTools.Method(typeof(Ship), "Awake");
                if (awake != null) h.Patch(awake, postfix: new HarmonyMethod(typeof(MagiaShipFlight), nameof(AwakePostfix)));
                else MagiaLog.Once("lot.awake", "Lot statkiem: brak Ship.Awake – lot wyłączony", LogLevel.Warning);
            }
            catch (Exception e) { MagiaLog.Site("MagiaShipFlight.Apply", e); }
            // The input patches are applied even when the Awake patch failed or threw.
            MagiaShipFlightInput.Apply(h);
        }

        private static void AwakePostfix(Ship __instance)
        {
            try
            {
                // Ships without a ZDO, or with a prefab name rejected by IsFlyableName, get no
                // components. Each of the three components is added only if it is not already
                // present.
                if (__instance == null) return;
                ZNetView nv = __instance.GetComponent<ZNetView>();
                if (nv == null || nv.GetZDO() == null) return;
                string prefab = Utils.GetPrefabName(__instance.gameObject);
                if (!MagiaShipFlightRules.IsFlyableName(prefab))
                {
                    MagiaLog.Once("lot.tratwa." + prefab, "Lot statkiem: " + prefab + " nie lata (tratwa)", LogLevel.Info);
                    return;
                }
                if (__instance.GetComponent<MagiaShipFlight>() == null) __instance.gameObject.AddComponent<MagiaShipFlight>();
                if (__instance.GetComponent<MagiaShipAnchorBody>() == null) __instance.gameObject.AddComponent<MagiaShipAnchorBody>();
                if (__instance.GetComponent<MagiaShipLightBody>() == null) __instance.gameObject.AddComponent<MagiaShipLightBody>();
                MagiaLog.Once("lot.statek." + prefab, "Lot statkiem: " + prefab + " nadaje się do lotu (to nie tratwa); lot ruszy dopiero, gdy na pokładzie stanie Ołtarz lotu (ten wpis nie znaczy, że ołtarz już stoi); lot ze słupa z Ansuz: " + (PillarFlightOn ? MagiaAltar.Registered ? "włączony" : "włączony AWARYJNIE, bo ołtarz się nie zarejestrował" : "wyłączony, klucz LotZeSlupaAnsuzV1") + ")", MagiaAltar.Registered ? LogLevel.Info : LogLevel.Warning);
            }
            catch (Exception e) { MagiaLog.Site("MagiaShipFlight.AwakePostfix", e); }
        }

        // Czy statek jest w locie (odczyt ZDO)
        internal static bool IsFlying(Ship s)
        {
            // Works on any client because it goes through ZdoActive. It returns false for a null
            // ship or a ship without this component.
            if (s == null) return false;
            MagiaShipFlight f = s.GetComponent<MagiaShipFlight>();
            return f != null && f.ZdoActive;
        }

        private static int GroundMask()
        {
            // Built on first use from the terrain layer and used for no other purpose.
            if (s_mask == 0) s_mask = LayerMask.GetMask("terrain");
            return s_mask;
        }

        private static int ObstacleMask()
        {
            // Obstacle rays and contact checks use these layers.
            if (s_obstacleMask == 0) s_obstacleMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
            return s_obstacleMask;
        }

        // Grunt pod kadłubem, teren przed statkiem i przeszkoda przed dziobem
        private void Sense(Vector3 com, Vector3 vel, float tgtSpeed, int level)
        {
            // Ground is sampled at five hull points: centre, bow, stern and both sides. In
            // non-pilot mode it also samples terrain ahead. Three forward rays then look for the
            // nearest foreign obstacle.
            float sea = SeaLevel();
            float ahead = float.MinValue;
            Vector3 fwd = transform.forward;
            fwd.y = 0f;
            // If the ship's forward vector is almost vertical, the flattened vector is near zero,
            // so world forward is used instead to keep the normalization valid.
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            fwd.Normalize();
            // Up crossed with forward gives the horizontal starboard direction used for the side
            // samples and ray offsets.
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            ZoneSystem zs = ZoneSystem.instance;
            float hullGround = float.MinValue;
            if (zs != null)
            {
                _pts[0] = com;
                _pts[1] = com + fwd * _halfLen;
                _pts[2] = com - fwd * _halfLen;
                _pts[3] = com + right * _halfWid;
                _pts[4] = com - right * _halfWid;
                float gh;
                for (int i = 0; i < _pts.Length; i++)
                    if (zs.GetGroundHeight(_pts[i], out gh)) hullGround = Mathf.Max(hullGround, gh);
                float look = float.MinValue;
                _climbCap = float.MaxValue;
                if (!PilotOnlyOn)
                {
                    Vector3 hv = new Vector3(vel.x, 0f, vel.z);
                    float hs = hv.magnitude;
                    // The look-ahead follows horizontal velocity above 0.5 m/s. Below that it uses
                    // the bow direction, reversed when the target speed is negative.
                    Vector3 dir = hs > 0.5f ? hv / hs : fwd * (tgtSpeed < 0f ? -1f : 1f);
                    // The reach is 2.5 s of travel capped at 40 m. For example, at 8 m/s the reach
                    // is 20 m, so probes go at 10 m and 20 m, each also checked half a ship length
                    // further.
                    float reach = Mathf.Min(Mathf.Max(hs, Mathf.Abs(tgtSpeed)) * 2.5f, 40f);
                    if (reach > 1f)
                    {
                        for (int n = 1; n <= 2; n++)
                        {
                            float dist = reach * n * 0.5f;
                            float top = float.MinValue;
                            if (zs.GetGroundHeight(com + dir * dist, out gh)) top = Mathf.Max(top, gh);
                            if (zs.GetGroundHeight(com + dir * (dist + _halfLen), out gh)) top = Mathf.Max(top, gh);
                            if (top > float.MinValue)
                            {
                                look = Mathf.Max(look, top);
                                // Each probe caps speed through ClimbLimit, using the terrain top
                                // plus 3 m minus the centre of mass height as the climb needed at
                                // that distance.
                                _climbCap = Mathf.Min(_climbCap, MagiaShipFlightRules.ClimbLimit(top + 3f - com.y, dist, level));
                            }
                        }
                    }
                }
                _lookAhead = look;
                ahead = Mathf.Max(hullGround, look);
            }
            // For example, with sea 30, hull ground 28 and ground ahead 33: _surfIsGround is
            // false, _hullSurf is 30 and _surface is 33. Flight measures height from _surface but
            // lands against _hullSurf.
            _surfIsGround = hullGround > sea + 0.05f;
            _hullSurf = Mathf.Max(sea, hullGround);
            _surface = Mathf.Max(sea, Mathf.Max(ahead, hullGround));
            _obstacle = -1f;
            // Obstacle rays are cast only when the target points forward, and their length comes
            // from ObstacleRayLength using forward speed, half length and the braking zone.
            if (tgtSpeed > 0.1f)
            {
                float len = MagiaShipFlightRules.ObstacleRayLength(Vector3.Dot(vel, fwd), _halfLen, BrakeDistance);
                Vector3 origin = com + fwd * 0.5f + Vector3.up * 0.5f;
                ShipId(out long user, out long id);
                float best = float.MaxValue;
                for (int side = -1; side <= 1; side++)
                {
                    // Three parallel rays start 0.8 of the half width to port, at the centre and
                    // to starboard. Hits beyond the 16-slot buffer are not seen.
                    int count = Physics.RaycastNonAlloc(origin + right * (side * _halfWid * 0.8f), fwd, _hits, len, ObstacleMask(), QueryTriggerInteraction.Ignore);
                    for (int k = 0; k < count; k++)
                    {
                        Collider col = _hits[k].collider;
                        // Keeps the nearest hit that is not part of this ship and not pinned to
                        // it.
                        if (col == null || _hits[k].distance >= best || col.GetComponentInParent<Ship>() == _ship) continue;
                        MagiaShipPin pin = col.GetComponentInParent<MagiaShipPin>();
                        if (pin == null || !pin.OnShip(user, id)) best = _hits[k].distance;
                    }
                }
                // The rays start 0.5 m ahead of the centre and the bow lies _halfLen ahead. For
                // example, a hit at 10 m with _halfLen 8 gives an obstacle 2.5 m from the bow,
                // clamped at 0.
                if (best < float.MaxValue) _obstacle = Mathf.Max(0f, best - _halfLen + 0.5f);
            }
        }

        // Krok lotu u właściciela statku
        private void Flight(ZDO z, float dt)
        {
            // The owner's step runs in this order: sense, rule step and boost, height target,
            // player end orders, contact and rest, soft landing, vertical command, settle and
            // stall ends, then forces and logging. Any End call returns before forces are applied.
            ShipId(out long user, out long id);
            Vector3 com = _body.worldCenterOfMass;
            Vector3 v = _body.linearVelocity;
            Ship.Speed sail = _ship.GetSpeedSetting();
            _helm = HelmNow();
            _aboard = _ship.HasPlayerOnboard();
            // The base forward speed comes from the game's sail setting and whether someone is at
            // the helm. Boost can raise it later in this step.
            float baseTgt = MagiaShipFlightRules.TargetSpeed((int)sail, _helm);
            float tgt = baseTgt;
            if (Time.time >= _nextSense)
            {
                _nextSense = Time.time + 0.1f;
                MagiaShipFlightPillar.Read(user, id, _grant);
                // The grant and terrain are refreshed at 10 Hz. Without a found grant, level 3 is
                // assumed for both sensing and the height rules.
                Sense(com, v, tgt, _grant.Found ? _grant.Level : 3);
            }
            float height = com.y - _surface;
            int level = _grant.Found ? _grant.Level : 3;
            if (_grant.Found) _lastCeil = _grant.Ceiling;
            float ceiling = _lastCeil > 0f ? _lastCeil : MagiaShipFlightRules.MaxHeight(level);
            // A grant counts as ok when it is fresh, or during the first 4 s when it is merely not
            // yet refreshed. A refusal counts only when fresh and more than 0.5 s after the start.
            bool ok = _grant.Found && _grant.Ok && (_grant.Fresh || Time.time - _flightStartAt < 4f);
            bool denied = _grant.Found && !_grant.Ok && _grant.Fresh && Time.time - _flightStartAt > 0.5f;
            _grantOk = ok;
            // Keys older than 0.7 s are treated as released, so a helm that stops sending produces
            // neither up, down, boost nor end.
            int cmd = Time.time - _cmdAt <= 0.7f ? _cmdBits : 0;
            bool up = (cmd & 1) != 0;
            bool down = (cmd & 2) != 0;
            _in.GrantOk = ok;
            _in.Denied = denied || !EnabledNow;
            _in.Aboard = _aboard;
            // Step advances the shared rule state with this step's inputs. A non-null result is an
            // end reason, and boost is forced off whenever one is returned.
            string why = MagiaShipFlightRules.Step(_st, _in, dt);
            bool shift = (cmd & 8) != 0;
            bool boost = why == null && MagiaShipFlightRules.BoostActive(shift, _helm, ok, baseTgt);
            tgt = MagiaShipFlightRules.BoostedTarget(baseTgt, boost, ShiftSpeedMult);
            if (why == null) SetBoost(z, boost, baseTgt, tgt);
            if (boost && Time.time >= _boostLogAt)
            {
                _boostLogAt = Time.time + 2f;
                MagiaRunicznaPlugin.Log?.LogInfo("Lot: Shift trwa " + (Time.time - _boostSince).ToString("0.0") + " s: prędkość pozioma " + new Vector3(v.x, 0f, v.z).magnitude.ToString("0.0") + " m/s, cel " + tgt.ToString("0.0") + " m/s, koszt ×" + ShiftCostMult.ToString("0.0") + ", pula " + SrcGen + " " + _grant.Pool.ToString("0.0") + ", statek " + base.gameObject.name);
            }
            if (why != null)
            {
                // Empty-pool and consent reasons from the rules are rewritten for the case at
                // hand: flight disabled, an altar without a Heart, or an altar short of its flow
                // unit.
                if (!EnabledNow && MagiaShipFlightRules.IsPoolEmpty(why))
                    why = "lot wyłączony w ustawieniach";
                else if (_grant.Altar != null && MagiaShipFlightRules.IsPoolEmpty(why))
                    why = _grant.NoHeart
                        ? "brak Runicznego Serca w ołtarzu (" + MagiaAltarRules.Unit(MagiaAltarPiece.FlowUnit) + " zostaje w cokole)"
                        : MagiaAltarPiece.FlowUnit ? "brak Y w ołtarzu" : "brak eitru w ołtarzu";
                else if (_grant.Altar != null && why.IndexOf("zgody", StringComparison.Ordinal) >= 0)
                    why = "brak zgody ołtarza";
                End(z, why);
                return;
            }
            // A sail setting with no one at the helm keeps the ship flying. The change into and
            // out of that state is logged once per transition.
            bool cruise = !_helm && baseTgt > 0f;
            if (cruise != _cruiseLogged)
            {
                _cruiseLogged = cruise;
                MagiaRunicznaPlugin.Log?.LogInfo("Lot: " + (cruise ? "REJS bez sternika – statek leci dalej" : "koniec rejsu bez sternika") + ", żagiel " + _ship.GetSpeedSetting() + " cel " + tgt.ToString("0.0") + " m/s, pokład " + _aboard + ", zgoda " + ok + ", pula " + SrcGen + " " + _grant.Pool.ToString("0.0") + ", statek " + base.gameObject.name);
            }
            float surfAboveSea = _surface - SeaLevel();
            bool pilotOnly = PilotOnlyOn;
            if (pilotOnly)
            {
                _keyHeld = false;
                _relBrake = false;
                // In pilot-only mode the target follows the current height, so switching the mode
                // off later does not jump to an old target.
                _h = height;
            }
            else if (_helm && ok)
            {
                // The target moves only when exactly one height key is held. Holding both counts
                // as neither.
                bool held = up != down;
                if (held)
                {
                    _h = MagiaShipFlightRules.StepHeight(_h, up, down, dt, level, surfAboveSea, ceiling);
                    float lead = MagiaShipFlightRules.LeadLimit(level);
                    // The target may lead the current height by at most LeadLimit(level). For
                    // example, with a lead of 5 m at a height of 10 m, _h stays between 5 and 15.
                    _h = Mathf.Clamp(_h, height - lead, height + lead);
                }
                else
                {
                    // On the step the key is released, braking starts and the target is pinned to
                    // the current height until vertical speed falls to 0.15 m/s or less.
                    if (_keyHeld) _relBrake = true;
                    if (_relBrake)
                    {
                        _h = height;
                        if (Mathf.Abs(v.y) <= 0.15f) _relBrake = false;
                    }
                }
                if (held) _relBrake = false;
                _keyHeld = held;
            }
            else
            {
                _keyHeld = false;
                _relBrake = false;
                // Without a helm or a grant the target is only clamped. In non-pilot mode it is
                // clamped again right after, so every branch ends inside the limits.
                _h = MagiaShipFlightRules.ClampHeight(_h, level, surfAboveSea, ceiling);
            }
            if (!pilotOnly) _h = MagiaShipFlightRules.ClampHeight(_h, level, surfAboveSea, ceiling);
            // mr_lot_h is written only after the target has moved 0.5 m from the last written
            // value, which keeps ZDO writes rare. A drift from 3.0 to 3.4 writes nothing, while
            // 3.5 writes.
            if (Mathf.Abs(_h - _hWritten) >= 0.5f)
            {
                _hWritten = _h;
                z.Set("mr_lot_h", _h);
            }
            // Whether ground keeps the flight going depends on the config switch and on how far
            // the hull surface sits above sea level.
            bool groundKeeps = MagiaShipFlightRules.GroundKeeps(GroundKeepOn, _hullSurf - SeaLevel());
            bool endHeld = _helm && ok && (cmd & 16) != 0;
            bool downHeld = _helm && ok && down;
            // Holding the end key builds up the accumulator through OrderStep. End happens once
            // OrderDone sees EndHoldTime reached. It needs both a helm and an ok grant.
            _endOrderAcc = MagiaShipFlightRules.OrderStep(endHeld, _endOrderAcc, dt);
            if (MagiaShipFlightRules.OrderDone(_endOrderAcc, EndHoldTime))
            {
                End(z, "polecenie gracza: klawisz zakończenia lotu przytrzymany " + EndHoldTime.ToString("0.0") + " s (statek spada swobodnie)");
                return;
            }
            // Contact means a foreign collider touched the hull within the last 0.25 s, as
            // recorded by OnCollisionStay.
            bool contact = Time.time - _contactAt <= 0.25f;
            // The near-land message is logged once per flight, on the first contact or the first
            // time the centre of mass comes within 1.5 m of the hull surface.
            if (groundKeeps && !_groundKeepLogged && (contact || com.y - _hullSurf <= 1.5f))
            {
                _groundKeepLogged = true;
                MagiaRunicznaPlugin.Log?.LogInfo("Lot: statek " + base.gameObject.name + " tuż nad lądem (grunt " + (_hullSurf - SeaLevel()).ToString("0.0") + " m nad morzem, środek masy " + (com.y - _hullSurf).ToString("0.00") + " m nad gruntem, kontakt " + contact + "): lot trwa, bez samoczynnego końca, podrywania i lądowania; koniec lotu: klawisz zakończenia (" + EndHoldTime.ToString("0") + " s) albo klawisz w dół na gruncie (" + GroundLandTime.ToString("0") + " s), kotwica zatrzymuje statek (klucz StatekLotGruntNieKonczyV1)");
            }
            // Landing on ground by player order requires groundKeeps, the down key held at the
            // helm with an ok grant, and GroundResting true for GroundLandTime.
            _groundLandAcc = MagiaShipFlightRules.OrderStep(groundKeeps && downHeld && MagiaShipFlightRules.GroundResting(contact, com.y - _hullSurf), _groundLandAcc, dt);
            if (MagiaShipFlightRules.OrderDone(_groundLandAcc, GroundLandTime))
            {
                End(z, "lądowanie na polecenie gracza: klawisz w dół trzymany na gruncie " + GroundLandTime.ToString("0.0") + " s");
                return;
            }
            // When WaterGapOn is false the gap is NaN, and Touching then decides from height above
            // sea and collisions.
            _gap = WaterGapOn ? GameGap(com) : float.NaN;
            bool touching = MagiaShipFlightRules.Touching(_touching, com.y - SeaLevel(), contact, _gap);
            _touching = touching;
            _landAcc = MagiaShipFlightRules.LandedStep(_landAcc, touching, v.y, dt);
            _restAcc = MagiaShipFlightRules.RestStep(_restAcc, touching, up, dt);
            _air = !touching;
            int air = _air ? 1 : 0;
            // mr_lot_air is written only when it changes. Per its log line, 0 means upkeep is not
            // charged. Air lines in the first 4 s are skipped, but touching lines are always
            // logged.
            if (air != _airWritten)
            {
                _airWritten = air;
                z.Set("mr_lot_air", air);
                if (Time.time - _flightStartAt > 4f || !_air)
                    MagiaLog.Throttled("lot.kontakt." + user + "." + id, "Lot: statek " + base.gameObject.name + (_air ? " w powietrzu (utrzymanie lotu płatne)" : " dotyka " + (contact ? "gruntu" : "wody") + " (utrzymanie lotu NIE schodzi z eitru, mr_lot_air = 0)") + ", środek masy " + (com.y - SeaLevel()).ToString("0.00") + " m nad morzem, pion " + v.y.ToString("0.00") + " m/s, odstęp od progu gry " + GapText(), 2f, LogLevel.Info);
            }
            // After the 4 s grace, a landed or rested hull ends the flight unless RestEndsFlight
            // says ground keeps it going.
            if (Time.time - _flightStartAt > 4f && MagiaShipFlightRules.RestEndsFlight(MagiaShipFlightRules.IsLanded(_landAcc) || MagiaShipFlightRules.IsRested(_restAcc), groundKeeps))
            {
                End(z, (contact ? "statek spoczął na gruncie (kontakt z terenem)" : "statek spoczął na wodzie (wyporność gry)") + (MagiaShipFlightRules.IsLanded(_landAcc) ? "" : ", kołysanie: kontakt bez klawisza w górę " + RestTime.ToString("0") + " s") + ", odstęp od progu gry " + GapText());
                return;
            }
            _idle = MagiaShipFlightRules.IdleStep(_idle, up || down, dt);
            // Any height key cancels a soft landing in progress. Otherwise one starts after the
            // grace period when WantsSoftLand accepts the idle time, height and vertical speed.
            if (up || down)
            {
                if (_softLand)
                {
                    _softLand = false;
                    MagiaLog.Throttled("lot.miekkie.stop." + user + "." + id, "Lot: miękkie lądowanie przerwane klawiszem wysokości, statek " + base.gameObject.name, 2f, LogLevel.Info);
                }
            }
            else if (!_softLand && MagiaShipFlightRules.SoftLandAllowed(groundKeeps) && Time.time - _flightStartAt > 4f && MagiaShipFlightRules.WantsSoftLand(_idle, com.y - _hullSurf, v.y))
            {
                _softLand = true;
                MagiaLog.Throttled("lot.miekkie." + user + "." + id, "Lot: miękkie lądowanie: zawis " + (com.y - _hullSurf).ToString("0.00") + " m nad " + (_surfIsGround ? "gruntem" : "wodą") + " bez klawiszy wysokości od " + _idle.ToString("0.0") + " s, statek schodzi " + SoftLandSpeed.ToString("0.0") + " m/s do kontaktu (potem utrzymanie 0 i koniec lotu), pion " + v.y.ToString("0.00") + " m/s, statek " + base.gameObject.name, 2f, LogLevel.Info);
            }
            bool upCmd = _helm && ok && up;
            bool downCmd = _helm && ok && down;
            // The vertical speed target is built from the height keys or the height target, capped
            // by CeilingMax for the ceiling and the surface.
            float vy = MagiaShipFlightRules.VerticalCommand(pilotOnly, upCmd, downCmd, _h, height, level, MagiaShipFlightRules.CeilingMax(ceiling, surfAboveSea));
            if (!MagiaShipFlightRules.SoftLandAllowed(groundKeeps)) _softLand = false;
            // During a soft landing, the rules' soft-landing speed replaces the command. That
            // speed depends on touching water without a collision.
            if (_softLand) vy = MagiaShipFlightRules.SoftLandVy(touching && !contact);
            // More than 250 m above sea level the ship is always made to sink at 1 m/s or faster,
            // whatever was asked.
            if (com.y > SeaLevel() + 250f) vy = Mathf.Min(vy, -1f);
            vy = MagiaShipFlightRules.GroundVy(vy, groundKeeps, contact);
            float vyAsked = vy;
            // SoftDescentRules.Limit may slow a descent near the hull surface or the game's water.
            // A change is logged at most every 4 s.
            vy = SoftDescentRules.Limit(MagiaShipFlightSoft.On, vy, SoftDescentRules.Height(com.y - _hullSurf, _gap), MagiaShipFlightRules.VertSpeed(level));
            if (vy != vyAsked)
                MagiaLog.Throttled("lot.lagodne." + user + "." + id, "Lot: łagodne schodzenie: zadane " + vyAsked.ToString("0.0") + " ograniczone do " + vy.ToString("0.0") + " m/s (wysokość nad powierzchnią " + SoftDescentRules.Height(com.y - _hullSurf, _gap).ToString("0.0") + " m, odstęp od progu gry " + GapText() + ")", 4f, LogLevel.Info);
            // Counts how long a descent faster than 0.3 m/s was asked for while the actual
            // vertical speed stayed under 0.1 m/s. Any step without that pair resets the count to
            // zero.
            _stuck = vy < -0.3f && Mathf.Abs(v.y) < 0.1f ? _stuck + dt : 0f;
            if (Time.time - _flightStartAt > 4f && MagiaShipFlightRules.Settled(com.y - _hullSurf, _surfIsGround, _stuck, groundKeeps, downHeld))
            {
                End(z, _surfIsGround ? "stoi na gruncie" : "woda przejęła statek");
                return;
            }
            // The stall timer runs only when WaterGapOn is true. Otherwise it is held at zero, so
            // the stall end cannot fire.
            _stallAcc = WaterGapOn ? MagiaShipFlightRules.StallStep(_stallAcc, vy < -0.3f, com.y - _hullSurf, v.y, dt) : 0f;
            if (Time.time - _flightStartAt > 4f && WaterGapOn && MagiaShipFlightRules.RestEndsFlight(MagiaShipFlightRules.IsStalled(_stallAcc), groundKeeps))
            {
                End(z, (_surfIsGround ? "statek schodzi, a grunt go trzyma" : "statek schodzi, a woda go trzyma (odbija się od progu wyporności gry)") + ", zejście bez postępu " + StallTime.ToString("0") + " s, odstęp od progu gry " + GapText());
                return;
            }
            // The commanded speed is kept for HealthWatch, which reports it as the asked vertical
            // speed in damage lines.
            _vyCmd = vy;
            HealthWatch(z, com, v);
            ApplyForces(v, com, dt, vy, tgt);
            // The tilt is the angle between the body's up vector and world up. The largest value
            // since the start goes into the status line, logged every 2 s.
            float tilt = Vector3.Angle(_body.rotation * Vector3.up, Vector3.up);
            if (tilt > _tiltMax) _tiltMax = tilt;
            if (Time.time >= _nextLog)
            {
                _nextLog = Time.time + 2f;
                MagiaLog.Throttled("lot.stan." + user + "." + id,
                    "Lot: " + base.gameObject.name + " wysokość " + height.ToString("0.0") + " m (cel " + _h.ToString("0.0") + ", powierzchnia " + _surface.ToString("0.0") + (_surfIsGround ? " grunt" : " morze") + "), pion " + v.y.ToString("0.0") + " poziom " + new Vector3(v.x, 0f, v.z).magnitude.ToString("0.0") + " m/s, żagiel " + _ship.GetSpeedSetting() + " cel " + tgt.ToString("0.0") + (_boost ? " (Shift ×" + ShiftSpeedMult.ToString("0.00") + ")" : "") + ", ster " + _ship.GetRudderValue().ToString("0.00") + ", przeszkoda " + (_obstacle < 0f ? "brak" : _obstacle.ToString("0.0") + " m") + ", sternik " + _helm + (cruise ? " (rejs bez sternika)" : "") + ", pokład " + _aboard + ", zgoda " + ok + (_grant.Found ? "" : " (brak słupa)") + ", pula " + _grant.Pool.ToString("0.0") + ", znos boczny " + LateralSpeed(v).ToString("0.0") + " m/s (tłumienie " + (LateralOn ? "włączone, tau " + LateralTau.ToString("0.0") + " s" : "wyłączone") + "), " + (_air ? "w powietrzu" : "dotyka " + (contact ? "gruntu" : "wody") + " (bez kosztu)") + ", pion zadany " + vy.ToString("0.0") + " m/s (" + (pilotOnly ? "tylko klawisze sternika: " + (upCmd ? "w górę" : downCmd ? "w dół" : "zawis") : "doganianie wysokości nad powierzchnią") + "), środek masy " + (com.y - SeaLevel()).ToString("0.00") + " m nad morzem, spoczynek " + _restAcc.ToString("0.0") + "/" + RestTime.ToString("0") + " s, wyporność gry: odstęp od progu " + GapText() + ", zastój zejścia " + _stallAcc.ToString("0.0") + "/" + StallTime.ToString("0") + " s, przechył " + tilt.ToString("0") + "° (największy od startu " + _tiltMax.ToString("0") + "°, poziomowanie " + (LevelOn ? "włączone" : "wyłączone") + ")", 2f, LogLevel.Info);
            }
        }

        // Prędkość pozioma poprzeczna do dziobu
        private float LateralSpeed(Vector3 v)
        {
            // With a near-vertical bow there is no horizontal forward direction, so the lateral
            // speed is reported as 0.
            Vector3 fwd = transform.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.0001f) return 0f;
            fwd.Normalize();
            MagiaShipFlightRules.LateralVelocity(v.x, v.z, fwd.x, fwd.z, out float lx, out float lz);
            return Mathf.Sqrt(lx * lx + lz * lz);
        }

        // 0.40.211: odstęp od progu wyporności gry (woda z falami w pięciu punktach kadłuba)
        private float GameGap(Vector3 com)
        {
            // The game's water is averaged over the centre of mass and the four side and end
            // midpoints of the float collider. BuoyancyGap then compares it with the centre of
            // mass height using the ship's water offset and disable level.
            try
            {
                BoxCollider b = _ship != null ? _ship.m_floatCollider : null;
                if (b == null)
                {
                    // With no float collider, or when a query throws, both the gap and the stored
                    // water level become NaN, and GapText reports a missing reading.
                    _gameWater = float.NaN;
                    return float.NaN;
                }
                Transform t = b.transform;
                Vector3 size = b.size;
                Vector3 pos = t.position;
                Vector3 fwd = t.forward;
                Vector3 right = t.right;
                float wc = Floating.GetWaterLevel(com, ref _wvC);
                float wl = Floating.GetWaterLevel(pos - right * size.x / 2f, ref _wvL);
                float wr = Floating.GetWaterLevel(pos + right * size.x / 2f, ref _wvR);
                float wf = Floating.GetWaterLevel(pos + fwd * size.z / 2f, ref _wvF);
                float wb = Floating.GetWaterLevel(pos - fwd * size.z / 2f, ref _wvB);
                _gameWater = (wc + wl + wr + wf + wb) / 5f;
                return MagiaShipFlightRules.BuoyancyGap(com.y, _gameWater, _ship.m_waterLevelOffset, _ship.m_disableLevel);
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaShipFlight.GameGap", e);
                _gameWater = float.NaN;
                return float.NaN;
            }
        }

        private string GapText()
        {
            // Describes the gap for log lines, including the wave water level relative to sea and
            // the ship's own buoyancy parameters.
            if (!WaterGapOn) return "klucz kontaktu wg progu gry wyłączony";
            if (float.IsNaN(_gap)) return "brak odczytu";
            return _gap.ToString("0.00") + " m (woda gry z falami " + (_gameWater - SeaLevel()).ToString("+0.00;-0.00") + " m względem morza, przesunięcie wody " + (_ship != null ? _ship.m_waterLevelOffset : 0f).ToString("0.00") + ", próg gry " + (_ship != null ? _ship.m_disableLevel : 0f).ToString("0.00") + ")";
        }

        // Siły lotu: pion, napęd wzdłuż dziobu, tłumienie boczne, ster, poziomowanie i limit prędkości
        private void ApplyForces(Vector3 v, Vector3 com, float dt, float vyT, float tgt)
        {
            // All forces use ForceMode.Acceleration, so they do not depend on mass. Gravity is
            // cancelled by adding g, so the regulator's output is the net vertical acceleration.
            if (dt <= 0f) return;
            // A sleeping body would ignore the added forces, so it is woken first.
            if (_body.IsSleeping()) _body.WakeUp();
            float g = _body.useGravity ? -Physics.gravity.y : 0f;
            float ay = _sV.Step(v.y, vyT, dt, 4f, 5f, 10f, 0.3f);
            Vector3 acc = Vector3.up * (g + ay);
            Vector3 fwd = transform.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude > 0.0001f)
            {
                fwd.Normalize();
                float along = Vector3.Dot(v, fwd);
                float want = tgt;
                // Braking sets the forward target to zero while an obstacle is inside the zone
                // ObstacleBraking accepts. The log flag clears once the obstacle is gone or beyond
                // BrakeDistance.
                bool braking = want > 0f && _obstacle >= 0f && MagiaShipFlightRules.ObstacleBraking(_obstacle, want, BrakeDistance);
                if (braking)
                {
                    want = 0f;
                    if (!_brakeLogged)
                    {
                        _brakeLogged = true;
                        MagiaRunicznaPlugin.Log?.LogInfo("Lot: lekkie hamowanie przed przeszkodą: " + _obstacle.ToString("0.0") + " m od dziobu (strefa " + BrakeDistance.ToString("0.0") + " m), prędkość " + along.ToString("0.0") + " m/s, statek " + base.gameObject.name);
                    }
                }
                else if (_obstacle < 0f || _obstacle > BrakeDistance)
                {
                    _brakeLogged = false;
                }
                // The climb cap limits forward and reverse targets alike. In pilot-only mode
                // ClimbCapFor decides what applies.
                float cap = MagiaShipFlightRules.ClimbCapFor(PilotOnlyOn, _climbCap);
                if (want > 0f) want = Mathf.Min(want, cap);
                else if (want < 0f) want = Mathf.Max(want, -cap);
                Vector3 p = transform.position;
                Vector3 outward = new Vector3(p.x, 0f, p.z);
                float r = outward.magnitude;
                if (r > 1f) outward /= r;
                // Over 9500 m from the world origin and heading outward, the forward target is
                // zeroed. From 9300 m, EdgePull adds an acceleration toward the centre.
                if (r > 9500f && Vector3.Dot(fwd, outward) > 0f && want > 0f) want = 0f;
                // The forward regulator uses a lower value in one argument while braking, so the
                // deceleration before an obstacle differs from normal speed changes.
                float af = _sF.Step(along, want, dt, 2.5f, braking ? 1.6f : 2.5f, 6f, 0.3f);
                acc += fwd * af;
                if (LateralOn)
                {
                    MagiaShipFlightRules.LateralVelocity(v.x, v.z, fwd.x, fwd.z, out float lx, out float lz);
                    MagiaShipFlightRules.LateralDampAccel(lx, lz, LateralTau, out float dx, out float dz);
                    acc.x += dx;
                    acc.z += dz;
                }
                if (r > 9300f)
                {
                    acc -= outward * MagiaShipFlightRules.EdgePull(r);
                    MagiaLog.Throttled("lot.krawedz", "Lot: statek przy brzegu mapy (" + r.ToString("0") + " m od środka), zawracanie", 10f, LogLevel.Warning);
                }
                float rudder = _helm ? _ship.GetRudderValue() : 0f;
                // Turn rate grows with forward speed. At 3 m/s the scale is 0.75, so full rudder
                // asks for 0.2625 rad/s of yaw. At 6 m/s or more the scale is 1.
                float turnScale = Mathf.Lerp(0.5f, 1f, Mathf.Clamp01(Mathf.Abs(along) / 6f));
                float yawTgt = rudder * 0.35f * turnScale;
                float aw = _sW.Step(_body.angularVelocity.y, yawTgt, dt, 1.5f, 1.5f, 3f, 0.3f);
                _body.AddTorque(Vector3.up * aw, ForceMode.Acceleration);
            }
            // Levelling torque is computed from the body's up and forward vectors and its angular
            // velocity about x and z, and is applied as angular acceleration.
            if (LevelOn)
            {
                Vector3 bodyUp = _body.rotation * Vector3.up;
                Vector3 bodyFwd = _body.rotation * Vector3.forward;
                Vector3 w = _body.angularVelocity;
                MagiaShipFlightRules.LevelTorque(bodyUp.x, bodyUp.y, bodyUp.z, bodyFwd.x, bodyFwd.z, w.x, w.z, out float tx, out float ty, out float tz);
                _body.AddTorque(new Vector3(tx, ty, tz), ForceMode.Acceleration);
            }
            // While MagiaSaveCalm is active, ShipDeckGuardRules.Calm may alter the summed
            // acceleration before it is applied, and each such step is counted.
            if (MagiaSaveCalm.Active)
            {
                ShipDeckGuardRules.Calm(ref acc.x, ref acc.y, ref acc.z, v.y, g);
                MagiaSaveCalm.Steps++;
            }
            _body.AddForce(acc, ForceMode.Acceleration);
            Vector3 nv = _body.linearVelocity;
            Vector3 hv = new Vector3(nv.x, 0f, nv.z);
            // After the force is applied, horizontal speed is clamped to
            // HorizontalLimit(ShiftSpeedMult) while vertical speed is kept. For example, 20 m/s
            // over a limit of 15 is scaled to 15 in the same direction.
            float max = MagiaShipFlightRules.HorizontalLimit(ShiftSpeedMult);
            if (hv.magnitude > max)
            {
                hv = hv.normalized * max;
                _body.linearVelocity = new Vector3(hv.x, nv.y, hv.z);
            }
        }

        /// <summary>
        /// These objects are created once and reused every step, so the flight loop allocates no
        /// rule state, grant or regulator objects.
        /// </summary>
        private readonly MagiaShipFlightRules.State _st = new MagiaShipFlightRules.State();
        private readonly MagiaShipFlightRules.Input _in = new MagiaShipFlightRules.Input();
        private readonly MagiaShipFlightPillar.Grant _grant = new MagiaShipFlightPillar.Grant();
        private readonly MagiaShipFlightRules.Slew _sV = new MagiaShipFlightRules.Slew();
        private readonly MagiaShipFlightRules.Slew _sF = new MagiaShipFlightRules.Slew();
        private readonly MagiaShipFlightRules.Slew _sW = new MagiaShipFlightRules.Slew();
        /// <summary>
        /// A fixed buffer for RaycastNonAlloc. Each forward ray reports at most 16 hits.
        /// </summary>
        private readonly RaycastHit[] _hits = new RaycastHit[16];
        /// <summary>
        /// Five reused sample points for the hull ground query: centre, bow, stern and both sides.
        /// </summary>
        private readonly Vector3[] _pts = new Vector3[5];

        /// <summary>
        /// Restored from mr_lot_h in Adopt and ResumeAfterAnchor, and reset to 3 by TryStart.
        /// </summary>
        private float _h = 3f;             // wysokość docelowa, metry
        private float _hWritten = -99f;    // ostatnio zapisana wartość w ZDO
        private float _cmdAt = -99f;       // czas ostatniej paczki klawiszy (RPC)
        private float _startReqAt = -99f;  // czas ostatniego żądania startu
        /// <summary>
        /// The initial value of -99 keeps the 8 s post-flight windows of FallLog and HealthWatch
        /// closed until a flight has really ended.
        /// </summary>
        private float _endedAt = -99f;     // czas końca ostatniego lotu
    }
}
