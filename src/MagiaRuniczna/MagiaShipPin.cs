/*
 * Keeps a networked piece (circle, pillar or altar) riding on a ship. The owner raycasts down once
 * to find the ship and writes its ZDOID, local offset and relative yaw or rotation into the
 * piece's ZDO. Every client re-reads those keys twice a second, finds the ship instance by the
 * ZDOID bound this session, by a shared GUID, or by position error, and poses the piece from the
 * ship transform in Tick. The pose is also set before rendering and, for owned altars, in
 * FixedUpdate. While no ship instance is found it scans ship ZDOs, and the owner may destroy the
 * piece. Circles marked magia_slup are destroyed when no pillar stays near for long.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna
{
    // Przypięcie obiektu do statku (krąg, słup, ołtarz): zapis ZDOID statku, pozycji lokalnej
    // i obrotu względem statku w ZDO obiektu, odszukanie statku po wczytaniu (ZDOID, GUID,
    // położenie) i ruch obiektu za statkiem.
    [DefaultExecutionOrder(-1000)]
    public sealed class MagiaShipPin : MonoBehaviour
    {
        /// <summary>
        /// Registry of live components: Awake adds each one and OnDestroy removes it.
        /// </summary>
        internal static readonly List<MagiaShipPin> All = new List<MagiaShipPin>();
        /// <summary>
        /// Layer mask cache for Mask(); zero means it has not been built yet.
        /// </summary>
        private static int s_mask;

        /// <summary>
        /// Keeps the default key names, with detection and following both on.
        /// </summary>
        internal static MagiaShipPin Attach(GameObject go) => go.AddComponent<MagiaShipPin>();

        //  - detect: szukać statku pod obiektem i samodzielnie zapisywać przypięcie
        //  - follow: iść za statkiem, gdy klucze na ZDO wskazują statek
        internal static MagiaShipPin Attach(GameObject go, string kUser, string kId, string kOff,
            bool detect, bool follow)
        {
            // AddComponent runs Awake at once, before the keys below are set. Awake reads none of
            // them, and the first Tick only comes in a later Update or LateUpdate, so it already
            // sees the custom keys.
            MagiaShipPin pin = go.AddComponent<MagiaShipPin>();
            pin.KUser = kUser; pin.KId = kId; pin.KOff = kOff;
            pin.Detect = detect; pin.Follow = follow;
            return pin;
        }

        /// <summary>
        /// ZDO key names for the ship's ZDOID user part, its id part and the offset in ship space.
        /// The overload of Attach can replace them per piece.
        /// </summary>
        internal string KUser = "mr_ps_u";
        internal string KId = "mr_ps_i";
        internal string KOff = "mr_ps_off";
        internal bool Detect = true;
        internal bool Follow = true;

        /// <summary>
        /// When set, the full rotation relative to the ship (mr_ps_rot) is kept instead of yaw
        /// only. On the owner, LateUpdate then skips Tick, so Tick runs only from Update.
        /// </summary>
        internal bool FullRot;
        /// <summary>
        /// While this returns true for the ZDO, Tick does nothing. On the first Tick after it turns
        /// false, all binding state is cleared, and the owner with Detect zeroes the keys so
        /// detection runs again.
        /// </summary>
        internal Func<ZDO, bool> Suspend;
        /// <summary>
        /// Second key set, read only when the primary keys are not pinned. While it is in use
        /// (_alt), the piece binds to the ship but does not follow it.
        /// </summary>
        internal string KAltUser, KAltId, KAltOff;

        private ZNetView _nv;
        private Transform _ship;
        private float _born;
        private float _nextRead;
        /// <summary>
        /// Negative means the ship is not currently missing; ShipMissing stamps the time at the
        /// first miss.
        /// </summary>
        private float _missingSince = -1f;
        private long _user, _id;
        private Vector3 _off;
        private Quaternion _rot = Quaternion.identity;
        private float _yaw;
        private bool _wasSuspended;
        private bool _gone;
        private bool _alt;
        private float _nextOrphanAt;
        /// <summary>
        /// Negative means no orphan timer is running.
        /// </summary>
        private float _orphanSince = -1f;
        /// <summary>
        /// Set after Tick has posed the piece from the ship. BeforeRender and FixedUpdate only act
        /// while it is true. It is cleared whenever following stops.
        /// </summary>
        private bool _rigid;
        private Vector3 _rigidPos;
        private Quaternion _rigidRot;
        private bool _scaleLogged;
        private float _nextApartAt;
        /// <summary>
        /// Collider-set signature from the last KeepApart pass; -1 forces the next pass to run.
        /// </summary>
        private long _apartSig = -1L;
        /// <summary>
        /// Counters: pose writes that changed the transform, and KeepApart passes that set ignore
        /// pairs.
        /// </summary>
        internal int PoseSets, ApartRuns;

        /// <summary>
        /// Once bound in this session, ResolveShip only looks for the same ZDOID (_boundZid) again.
        /// </summary>
        private bool _everBound;
        private bool _verified;
        private ZDOID _boundZid;
        private long _boundUser;
        private long _boundId;
        private float _nextResolveAt;
        private float _nextScanAt;
        /// <summary>
        /// Set by ScanShipZdos and fed to the removal decision in ShipMissing. Both are reset at
        /// every scan.
        /// </summary>
        private bool _shipZdoNearby;
        private bool _loggedWait;
        private long _guid;
        private bool _guidShipKnown;
        private float _nextGuidAt;
        private float _waitLogAt;
        private ZNetView _shipView;
        private string _scanNote = "-";

        /// <summary>
        /// Diagnostics about ship instances in the scene from the last ResolveShip. They are used
        /// only in the wait log.
        /// </summary>
        private int _instN;
        private float _instBestErr = -1f;
        private string _instBestKind = "-";
        private Vector3 _instBestZdoPos;
        private long _instBestOwner;
        private long _instBestGuid;
        private int _instKind;

        /// <summary>
        /// Diagnostics about ship ZDOs from the last ScanShipZdos, used only in logs.
        /// </summary>
        private int _scanN;
        private float _scanBestErr = -1f;
        private string _scanBestKind = "-";
        private Vector3 _scanBestPos;
        private long _scanBestOwner;

        private MagiaAltarPiece _altarPiece;
        private bool _altarLooked;

        /// <summary>
        /// Scratch buffers shared by every instance; each user clears them after use.
        /// </summary>
        private static readonly List<Collider> s_apartMine = new List<Collider>(16);
        private static readonly List<Collider> s_apartTheirs = new List<Collider>(256);
        /// <summary>
        /// Starts far in the past, so the first AllShipZdos call always rebuilds the list.
        /// </summary>
        private static float s_shipZdoAt = -100f;
        private static readonly List<ZDO> s_shipZdos = new List<ZDO>(16);
        private static readonly List<string> s_shipNames = new List<string>(8);
        /// <summary>
        /// These parallel arrays cap candidates at 32. Index i in each refers to the same ship or
        /// ZDO.
        /// </summary>
        private static readonly long[] s_gid = new long[32];
        private static readonly ZDO[] s_zd = new ZDO[32];
        private static float s_playerSince = -1f;
        private static readonly List<ZDO> s_zdoBuf = new List<ZDO>(512);
        /// <summary>
        /// Cache from prefab hash to whether that prefab carries a Ship component.
        /// </summary>
        private static readonly Dictionary<int, bool> s_shipPrefab = new Dictionary<int, bool>(16);
        private static readonly float[] s_err = new float[32];
        private static readonly bool[] s_idm = new bool[32];
        private static readonly Ship[] s_cand = new Ship[32];

        internal bool IsPinned => ShipPinRules.IsPinned(_user, _id);
        internal long ShipUser => _user;
        internal long ShipId => _id;
        /// <summary>
        /// Before verification, IsPinned still reflects the stored keys, but Verified and
        /// ResolvedShip report nothing.
        /// </summary>
        internal bool Verified => _verified && _ship != null;
        internal Transform ResolvedShip => _verified ? _ship : null;
        /// <summary>
        /// True only while the piece really follows a verified ship, so other code can treat it as
        /// fixed to the deck.
        /// </summary>
        internal bool DeckRigid => _verified && _ship != null && _rigid && !_gone && Follow && !_alt;

        internal bool OnShip(long user, long id)
        {
            // Before a ship is verified, the stored keys are compared. After that, the bound ZDOID
            // is compared, because a non-owner's stored keys can still be stale after a rebind.
            if (!_verified || _ship == null) return IsPinned && _user == user && _id == id;
            return _boundUser == user && _boundId == id;
        }

        /// <summary>
        /// ZDOID of the ship actually bound this session; both parts are zero until Bind saw a ship
        /// ZDO.
        /// </summary>
        internal long BoundShipUser => _boundUser;
        internal long BoundShipId => _boundId;

        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            // Birth time; age thresholds in ShipMissing and CheckOrphan are measured from it.
            _born = Time.time;
            All.Add(this);
            MagiaLog.Once("ship.pin.awake." + gameObject.name,
                "Statek: komponent przypięcia działa na " + gameObject.name, LogLevel.Info);
        }
        /// <summary>
        /// onBeforeRender is a static Unity event, so each instance removes its handler on disable
        /// and destroy.
        /// </summary>
        private void OnEnable() => Application.onBeforeRender += BeforeRender;
        private void OnDisable() => Application.onBeforeRender -= BeforeRender;
        private void OnDestroy() { All.Remove(this); Application.onBeforeRender -= BeforeRender; }

        private MagiaPillarPiece _pillar;
        private bool _pillarLooked;

        internal static int PhysicsPoses;

        private void BeforeRender()
        {
            // Runs after all Update and LateUpdate work, just before drawing. It re-derives the
            // pose from the ship's current transform, so the piece matches the ship in the
            // rendered frame.
            if (!_rigid || _gone || _ship == null) return;
            try
            {
                Vector3 wp; Quaternion wr;
                PoseNow(out wp, out wr);
                ApplyPose(wp, wr, false);

                // The GetComponent lookup is done once and cached; a null result is remembered
                // too.
                if (!_pillarLooked) { _pillarLooked = true; _pillar = GetComponent<MagiaPillarPiece>(); }
                // A pillar on board gets a per-frame hook for its effects, with the ship
                // transform.
                if (_pillar != null) _pillar.ShipFxFrame(this, _ship);
            }
            catch (Exception e) { MagiaLog.Site("MagiaShipPin.BeforeRender", e); }
        }

        // Gdy poza obiektu nie zmieniła się względem transformu, wyjście bez zapisu.
        private void ApplyPose(Vector3 p, Quaternion r, bool force)
        {
            // Without force, the write is skipped when ShipJitter reports no change between the
            // current and target seven-value poses, which avoids needless transform writes.
            if (!force)
            {
                Vector3 op = transform.position;
                Quaternion or = transform.rotation;
                if (!ShipJitter.PoseChanged(new Pose7(op.x, op.y, op.z, or.x, or.y, or.z, or.w),
                    new Pose7(p.x, p.y, p.z, r.x, r.y, r.z, r.w))) return;
            }
            transform.SetPositionAndRotation(p, r);
            // Counts only writes that actually happened.
            PoseSets++;
        }

        private void PoseNow(out Vector3 p, out Quaternion r)
        {
            // TransformPoint applies the ship's scale, rotation and position, so the stored local
            // offset keeps its place on a resized ship.
            p = _ship.TransformPoint(_off);
            // In yaw-only mode, pitch and roll are zero, so the piece stays upright while the ship
            // rolls. Only the heading follows, combined with the stored relative yaw.
            r = FullRot
                ? _ship.rotation * _rot
                : Quaternion.Euler(0f, ShipPinRules.WorldYaw(_ship.eulerAngles.y, _yaw), 0f);
        }

        private void Update()
        {
            // On the owner, Tick runs here. Without FullRot it runs again in LateUpdate, and the
            // timed sections inside keep the repeat cheap. A non-owner ticks only from LateUpdate.
            try { if (_nv != null && _nv.IsOwner()) Tick(); }
            catch (Exception e) { MagiaLog.Site("MagiaShipPin.Update", e); }
        }

        // Ołtarz u właściciela: poza liczona z przewidzianej pozy rigidbody statku.
        private void FixedUpdate()
        {
            // Only an owned altar that already follows a ship is posed from physics here.
            if (_nv == null || !_nv.IsOwner()) return;
            if (!_rigid || _gone || _ship == null) return;
            if (!_altarLooked) { _altarLooked = true; _altarPiece = GetComponent<MagiaAltarPiece>(); }
            if (_altarPiece == null) return;

            try
            {
                Rigidbody rb = _ship.GetComponent<Rigidbody>();
                if (rb == null) return;

                float dt = Time.fixedDeltaTime;
                // Predicts the ship's rigidbody one fixed step ahead. Position is extrapolated
                // linearly. The world angular velocity is turned into an angle-axis step that is
                // applied before the current rotation. Example: ω=(0,0.5,0) rad/s and dt=0.02 s
                // give 0.01 rad, about 0.57°, about the up axis.
                Vector3 pPos = rb.position + rb.linearVelocity * dt;
                Vector3 av = rb.angularVelocity;
                // Tiny angular speeds are treated as zero rotation, because normalizing a
                // near-zero vector has no usable axis.
                Quaternion pRot = av.sqrMagnitude > 1e-8f
                    ? Quaternion.AngleAxis(av.magnitude * dt * Mathf.Rad2Deg, av.normalized) * rb.rotation
                    : rb.rotation;

                // Rebuilds TransformPoint(_off) from the predicted pose: the offset is scaled,
                // rotated, then added to the predicted position.
                Vector3 np = pPos + pRot * Vector3.Scale(_ship.lossyScale, _off);
                Quaternion nr = FullRot
                    ? pRot * _rot
                    : Quaternion.Euler(0f, ShipPinRules.WorldYaw(pRot.eulerAngles.y, _yaw), 0f);
                ApplyPose(np, nr, false);
                PhysicsPoses++;
            }
            catch (Exception e) { MagiaLog.Site("MagiaShipPin.FixedUpdate", e); }
        }

        private void LateUpdate()
        {
            // An owner with FullRot has already ticked in Update, so it skips this; everyone else
            // ticks here.
            if (FullRot && _nv != null && _nv.IsOwner()) return;
            try { Tick(); }
            catch (Exception e) { MagiaLog.Site("MagiaShipPin.Tick", e); }
        }

        private static int Mask()
        {
            // Built once; these layers are the surfaces the downward ray may hit.
            if (s_mask == 0)
                s_mask = LayerMask.GetMask("vehicle", "terrain", "static_solid", "Default");
            return s_mask;
        }

        internal static Ship FindShipUnder(Vector3 p)
        {
            // The ray starts 1 m above the point and reaches 10 m, so it covers from 1 m above to
            // 9 m below. Trigger colliders are ignored.
            RaycastHit[] hits = Physics.RaycastAll(p + Vector3.up, Vector3.down, 10f, Mask(),
                QueryTriggerInteraction.Ignore);
            if (hits == null || hits.Length == 0) return null;
            // RaycastAll returns hits unordered, so the nearest one is picked by hand.
            float best = float.MaxValue;
            Collider bestCol = null;
            for (int i = 0; i < hits.Length; i++)
            {
                if (hits[i].collider == null) continue;
                if (hits[i].distance >= best) continue;
                best = hits[i].distance;
                bestCol = hits[i].collider;
            }
            // Only the nearest collider's parents are searched for a Ship. A hull lying below some
            // other nearer collider is not found.
            Ship s = bestCol != null ? bestCol.GetComponentInParent<Ship>() : null;
            return ShipPinRules.UnderIsShip(bestCol != null, s != null) ? s : null;
        }

        private void Tick()
        {
            // Tick order matters: suspension, orphan check, one-time detection, key read,
            // resolution, then following. Once _gone is set after a removal, nothing runs again.
            if (_gone || _nv == null || !_nv.IsValid()) return;

            // Static time when the local player first appeared, reset while there is none. It is
            // used only in log texts.
            if (Player.m_localPlayer == null) s_playerSince = -1f;
            else if (s_playerSince < 0f) s_playerSince = Time.time;

            ZDO z = _nv.GetZDO();
            if (z == null) return;
            bool owner = _nv.IsOwner();

            if (Suspend != null && Suspend(z)) { _wasSuspended = true; return; }
            if (_wasSuspended)
            {
                _wasSuspended = false;
                // Clears all binding state so the piece is resolved from scratch once suspension
                // ends.
                _ship = null; _user = 0L; _id = 0L;
                _everBound = false; _verified = false; _missingSince = -1f;
                _guid = 0L; _guidShipKnown = false; _shipView = null;
                if (owner && Detect)
                {
                    // Clears the keys and the checked flag, so DetectAndStore runs again on the
                    // next Tick. KOff is left as it was.
                    z.Set(KUser, 0L);
                    z.Set(KId, 0L);
                    z.Set("mr_ps_chk", false);
                    z.Set("mr_ship_guid", 0L);
                }
            }

            // CheckOrphan returns true only after it destroyed the piece.
            if (CheckOrphan(z, owner)) return;

            // mr_ps_chk lives in the ZDO, so detection happens once per piece and not on every
            // load. A non-owner waits here until the owner has done it.
            if (Detect && !z.GetBool("mr_ps_chk", false))
            {
                if (!owner) return;
                // If the alternate keys already point at a ship, detection is skipped and only
                // marked done.
                if (KAltUser != null && ShipPinRules.IsPinned(z.GetLong(KAltUser, 0L), z.GetLong(KAltId, 0L)))
                    z.Set("mr_ps_chk", true);
                else DetectAndStore(z);
            }

            if (Time.time >= _nextRead)
            {
                _nextRead = Time.time + 0.5f;
                _user = z.GetLong(KUser, 0L);
                _id = z.GetLong(KId, 0L);
                _off = z.GetVec3(KOff, Vector3.up);
                _alt = false;
                // The alternate keys are used only when the primary pair is not pinned. Their
                // offset key is optional, and without it the primary offset stays.
                if (!ShipPinRules.IsPinned(_user, _id) && KAltUser != null)
                {
                    long au = z.GetLong(KAltUser, 0L), ai = z.GetLong(KAltId, 0L);
                    if (ShipPinRules.IsPinned(au, ai))
                    {
                        _user = au; _id = ai; _alt = true;
                        if (KAltOff != null) _off = z.GetVec3(KAltOff, Vector3.up);
                    }
                }
                // A zero GUID means the object has none; ResolveShip and ShipMissing branch on
                // this.
                _guid = z.GetLong("mr_ship_guid", 0L);
                _yaw = z.GetFloat("mr_ps_yaw", 0f);
                if (FullRot) _rot = z.GetQuaternion("mr_ps_rot", Quaternion.identity);
            }

            // An unpinned piece stops following; _rigid=false also halts BeforeRender and
            // FixedUpdate.
            if (!ShipPinRules.IsPinned(_user, _id)) { _rigid = false; return; }

            // ResolveShip has its own 0.5 s throttle, so this retries at most twice a second.
            if (_ship == null) ResolveShip(z, owner);
            if (_ship == null) { ShipMissing(z, owner); return; }
            _missingSince = -1f;
            // These three housekeeping steps each carry their own interval: 1 s for the GUID, 1 s
            // for colliders and 5 s for mass.
            SyncGuid(false);
            KeepApart();
            WatchShipBody();

            // A piece that does not follow, or is bound through the alternate keys, keeps the ship
            // binding but is never moved.
            if (!Follow || _alt) { _rigid = false; return; }

            Vector3 p; Quaternion r;
            PoseNow(out p, out r);

            // The first pose after following starts is forced; later ones are skipped when
            // unchanged.
            ApplyPose(p, r, !_rigid);
            _rigid = true;

            // Logged once per component, and only with FullRot. It is a warning when the ship's x
            // or y scale lies outside 0.99–1.01.
            if (!_scaleLogged && FullRot)
            {
                _scaleLogged = true;
                Vector3 ls = _ship.lossyScale;
                MagiaLog.Throttled("ship.pillar.scale", "Statek: słup na statku, skala statku "
                    + ls.ToString("F3") + ", skala słupa " + transform.lossyScale.ToString("F3")
                    + ", pozycja lokalna " + _off.ToString("F2"),
                    2f, ls.x > 1.01f || ls.x < 0.99f || ls.y > 1.01f || ls.y < 0.99f
                    ? LogLevel.Warning : LogLevel.Info);
            }

            // Only the owner writes the ZDO position, and only when NeedsZdoMove says the stored
            // position lags the pose.
            if (owner && ShipPinRules.NeedsZdoMove(z.GetPosition(), p))
                z.SetPosition(p);
        }

        // Wyłącza zderzenia stałych colliderów obiektu z colliderami statku, gdy zmienił się ich zestaw.
        private void KeepApart()
        {
            // Runs at most once a second and collects colliders including inactive ones. Unity
            // drops ignore pairs when a collider is deactivated, and the active count in the
            // signature makes re-enabled colliders trigger a new pass.
            if (_ship == null || Time.time < _nextApartAt) return;
            _nextApartAt = Time.time + 1f;
            GetComponentsInChildren<Collider>(true, s_apartMine);
            if (s_apartMine.Count == 0)
            {
                // With no colliders there is nothing to pair; the signature is reset so the next
                // collider set always runs.
                _apartSig = -1L;
                s_apartMine.Clear();
                return;
            }
            _ship.GetComponentsInChildren<Collider>(true, s_apartTheirs);

            int solid = 0, active = 0;
            for (int i = 0; i < s_apartMine.Count; i++)
            {
                Collider c = s_apartMine[i];
                if (c == null || c.isTrigger) continue;
                solid++;
                if (c.enabled && c.gameObject.activeInHierarchy) active++;
            }

            long sig = ShipJitter.ApartSig(s_apartMine.Count, s_apartTheirs.Count, active);
            if (ShipJitter.ApartNeeded(_apartSig, sig))
            {
                _apartSig = sig;
                ApartRuns++;
                // Every solid collider of the piece ignores every ship collider, triggers on the
                // ship included. The inequality check covers a piece collider that also sits under
                // the ship's hierarchy.
                for (int i = 0; i < s_apartMine.Count; i++)
                {
                    Collider mine = s_apartMine[i];
                    if (mine == null || mine.isTrigger) continue;
                    for (int j = 0; j < s_apartTheirs.Count; j++)
                    {
                        Collider theirs = s_apartTheirs[j];
                        if (theirs != null && theirs != mine)
                            Physics.IgnoreCollision(mine, theirs, true);
                    }
                }
                if (solid > 0)
                    MagiaLog.Once("ship.apart.once." + gameObject.name, "Statek: " + gameObject.name + " ma "
                        + solid.ToString() + " colliderów stałych, wyłączono zderzenia z "
                        + s_apartTheirs.Count.ToString() + " colliderami statku", LogLevel.Info);
            }
            // Shared static buffers must be empty before another instance uses them.
            s_apartMine.Clear();
            s_apartTheirs.Clear();
        }

        private float _nextMassAt;
        private float _shipMass;
        private Vector3 _shipCom;
        private bool _massKnown;

        private void WatchShipBody()
        {
            // Checked every 5 s. The first sample after each Bind only sets the baseline, because
            // Bind clears _massKnown.
            if (_ship == null || Time.time < _nextMassAt) return;
            _nextMassAt = Time.time + 5f;
            Rigidbody rb = _ship.GetComponent<Rigidbody>();
            if (rb == null) return;

            if (!_massKnown) { _shipMass = rb.mass; _shipCom = rb.centerOfMass; _massKnown = true; return; }

            if (ShipPinRules.BodyChanged(_shipMass, rb.mass, _shipCom, rb.centerOfMass))
            {
                MagiaLog.Throttled("ship.body", "Statek: masa " + _shipMass.ToString("F0") + " -> "
                    + rb.mass.ToString("F0") + ", środek masy " + _shipCom.ToString("F2").ToString() + " -> "
                    + rb.centerOfMass.ToString("F2") + " zmieniły się po przypięciu ("
                    + gameObject.name + ")", 30f, LogLevel.Warning);
                // The new values become the baseline, so each change is reported once.
                _shipMass = rb.mass; _shipCom = rb.centerOfMass;
            }
        }

        /// <summary>
        /// Owner only. Offset and rotation are stored in ship space: InverseTransformPoint undoes
        /// scale, rotation and position. The relative rotation is inverse(ship)·piece, so
        /// ship·stored gives the piece rotation back in PoseNow.
        /// </summary>
        private void DetectAndStore(ZDO z)
        {
            Ship s = FindShipUnder(transform.position);
            ZNetView sv = s != null ? s.GetComponent<ZNetView>() : null;
            if (sv != null && sv.IsValid() && sv.GetZDO() != null)
            {
                ZDOID zid = sv.GetZDO().m_uid;
                z.Set(KUser, zid.UserID);
                z.Set(KId, (long)zid.ID);
                z.Set(KOff, s.transform.InverseTransformPoint(transform.position));
                z.Set("mr_ps_yaw", ShipPinRules.RelativeYaw(transform.eulerAngles.y, s.transform.eulerAngles.y));
                if (FullRot) z.Set("mr_ps_rot", Quaternion.Inverse(s.transform.rotation) * transform.rotation);
                z.Set("mr_ps_t", (long)CircleLifetime.NowMs());
                // Binds directly. Passing owner=false keeps Bind from rewriting keys that were
                // just written.
                Bind(s, "wykryty pod kręgiem", 0f, false, z);
                MagiaLog.Throttled("ship.pin", "Statek: krąg " + gameObject.name
                    + " przypięty do statku " + zid.ID.ToString(), 2f, LogLevel.Info);
            }
            // Marked done even when no ship was found, so a piece placed on land is not probed
            // again.
            z.Set("mr_ps_chk", true);
            _nextRead = 0f;
        }

        private static bool IsShipPrefab(int hash)
        {
            bool isShip;
            // Caches both answers. A hash whose prefab is not found yet returns false without
            // caching, so it is checked again later.
            if (s_shipPrefab.TryGetValue(hash, out isShip)) return isShip;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            if (prefab == null) return false;
            isShip = prefab.GetComponent<Ship>() != null;
            s_shipPrefab[hash] = isShip;
            return isShip;
        }

        private ZDO ZdoOf(Ship s)
        {
            // Null when the ship has no valid network view, so callers skip such ships.
            ZNetView nv = s != null ? s.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid()) return null;
            return nv.GetZDO();
        }

        // Statek w scenie: najpierw ten sam z tej sesji, potem po GUID, na końcu po ZDOID i położeniu.
        private void ResolveShip(ZDO z, bool owner)
        {
            // After a session binding, only the same ZDOID is accepted. A ship that left the scene
            // is waited for, and no other ship is picked.
            if (Time.time < _nextResolveAt) return;
            _nextResolveAt = Time.time + 0.5f;
            if (ZNetScene.instance == null || ZDOMan.instance == null) return;

            if (_everBound)
            {
                GameObject go = ZNetScene.instance.FindInstance(_boundZid);
                Ship same = go != null ? go.GetComponent<Ship>() : null;
                if (same != null) Bind(same, "ten sam statek wrócił do sceny", 0f, owner, z);
                return;
            }

            Vector3 zp = z.GetPosition();
            int n = 0;
            // Up to 32 ship instances become candidates. Error is the distance between where the
            // piece would sit on that ship and the piece's ZDO position. The id flag marks a ship
            // whose ZDOID equals the stored keys.
            List<IMonoUpdater> ships = Ship.Instances;
            for (int i = 0; i < ships.Count && n < s_cand.Length; i++)
            {
                Ship s = ships[i] as Ship;
                if (s == null) continue;
                ZDO sz = ZdoOf(s);
                if (sz == null) continue;
                s_cand[n] = s;
                s_err[n] = (s.transform.TransformPoint(_off) - zp).magnitude;
                s_idm[n] = sz.m_uid.UserID == _user && (long)sz.m_uid.ID == _id;
                s_gid[n] = sz.GetLong("mr_ship_guid", 0L);
                n++;
            }
            NoteInstances(n);

            // With a GUID, an exact GUID match wins outright. Otherwise the ships accepted by
            // UnguidedFallbackOk are ranked by Effective error, which also weighs the ZDOID match.
            if (_guid != 0L)
            {
                int hit = -1;
                for (int i = 0; i < n; i++)
                {
                    if (ShipPinWatch.GuidMatches(_guid, s_gid[i])) { hit = i; break; }
                }
                if (hit >= 0)
                {
                    Bind(s_cand[hit], "stały identyfikator statku (GUID " + _guid.ToString() + ")", s_err[hit], owner, z);
                }
                else
                {
                    int best = -1;
                    float bestErr = float.MaxValue;
                    for (int i = 0; i < n; i++)
                    {
                        float eff = ShipPinWatch.Effective(s_err[i], s_idm[i]);
                        if (ShipPinWatch.UnguidedFallbackOk(s_gid[i], eff) && eff < bestErr)
                        {
                            bestErr = eff;
                            best = i;
                        }
                    }
                    if (best >= 0)
                        Bind(s_cand[best], "statek jeszcze bez GUID, położenie zgodne (GUID obiektu " + _guid.ToString()
                            + " zostanie zapisany na statku)", s_err[best], owner, z);
                }
            }
            else
            {
                // Without a GUID, PickLegacy chooses a candidate index, or a negative one for
                // none, and reports a kind. The kind selects the log text and is kept for
                // diagnostics.
                int kind;
                int pick = ShipPinWatch.PickLegacy(n, s_err, s_idm, out kind);
                _instKind = kind;
                if (pick >= 0)
                    Bind(s_cand[pick], kind == 2
                        ? "stary obiekt bez GUID: jedyny statek w " + 40f.ToString("F0")
                            + " m od zapisanego miejsca (szeroka tolerancja, liczba do zatwierdzenia)"
                        : s_idm[pick] ? "zgodny ZDOID i położenie" : "znaleziony po położeniu (zapisane ZDOID nieaktualne)",
                        s_err[pick], owner, z);
            }

            // Clears the static slots so they keep no ship references between calls.
            for (int i = 0; i < n; i++) s_cand[i] = null;
        }

        /// <summary>
        /// Records the nearest candidate by error and its ZDO details, for the wait log only.
        /// </summary>
        private void NoteInstances(int n)
        {
            _instN = n;
            _instBestErr = -1f;
            _instBestKind = "-";
            _instBestOwner = 0L;
            _instBestGuid = 0L;
            _instBestZdoPos = Vector3.zero;
            int best = -1;
            for (int i = 0; i < n; i++)
            {
                if (best < 0 || s_err[i] < s_err[best]) best = i;
            }
            if (best < 0) return;
            _instBestErr = s_err[best];
            _instBestGuid = s_gid[best];
            ZDO sz = ZdoOf(s_cand[best]);
            if (sz != null)
            {
                _instBestZdoPos = sz.GetPosition();
                _instBestOwner = sz.GetOwner();
                _instBestKind = PrefabNameOf(sz);
            }
        }

        /// <summary>
        /// Resets every per-ship cache, so collider separation reruns at once, mass is re-baselined
        /// and a later miss starts a fresh timer.
        /// </summary>
        private void Bind(Ship ship, string how, float error, bool owner, ZDO z)
        {
            ZDO sz = ZdoOf(ship);
            _ship = ship.transform;
            _nextApartAt = 0f;
            _apartSig = -1L;
            _massKnown = false;
            _missingSince = -1f;
            _shipZdoNearby = false;
            _guidShipKnown = false;
            _shipView = ship.GetComponent<ZNetView>();
            bool first = !_everBound;
            _everBound = true;
            _verified = true;
            _loggedWait = false;
            // A ship without a ZDO is followed, but its ZDOID, key repair and GUID sync are
            // skipped.
            if (sz == null) return;

            _boundZid = sz.m_uid;
            _boundUser = sz.m_uid.UserID;
            _boundId = sz.m_uid.ID;
            bool stale = ShipPinWatch.KeysStale(_user, _id, _boundUser, _boundId);

            // Logged only for the first binding in this session and not for a fresh detection,
            // which DetectAndStore reports itself.
            if (!how.StartsWith("wykryty") && first)
                MagiaLog.Throttled("ship.bind." + GetInstanceID().ToString(), "Statek: " + gameObject.name
                    + " przypięty do statku " + _boundUser.ToString() + ":" + _boundId.ToString() + " (" + how
                    + "), błąd położenia " + error.ToString("F2") + " m, zapisane ZDOID " + _user.ToString() + ":"
                    + _id.ToString() + (stale ? " NIEAKTUALNE" : " zgodne") + ", od wczytania obiektu "
                    + (Time.time - _born).ToString("F1") + " s, od pojawienia gracza " + SincePlayer()
                    + " s, właściciel obiektu: " + (owner ? "ja" : "inny klient/serwer"),
                    2f, stale ? LogLevel.Warning : LogLevel.Info);

            // The owner replaces stale keys with the bound ship's ZDOID in whichever key set was
            // in use. Later reads and other clients then see the current id.
            if (owner && stale && z != null)
            {
                bool alt = _alt && KAltUser != null;
                z.Set(alt ? KAltUser : KUser, _boundUser);
                z.Set(alt ? KAltId : KId, _boundId);
                _user = _boundUser;
                _id = _boundId;
            }
            // Forced, so the GUID is reconciled at once instead of after the 1 s throttle.
            SyncGuid(true);
        }

        private static long NewGuid()
        {
            // Takes the first 8 bytes of a random GUID. Zero is mapped to 1 because zero means "no
            // GUID" everywhere here.
            long g = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0);
            return g != 0L ? g : 1L;
        }

        private static string PrefabNameOf(ZDO zd)
        {
            if (zd == null) return "-";
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zd.GetPrefab()) : null;
            return prefab != null ? prefab.name : "nieznany prefab";
        }

        // Uzgadnia stały identyfikator (GUID) między ZDO obiektu a ZDO statku.
        private void SyncGuid(bool force)
        {
            // Throttled to once a second unless forced; _guid is refreshed from the object ZDO on
            // every run.
            if (_ship == null || _nv == null || !_nv.IsValid()) return;
            if (!force && Time.time < _nextGuidAt) return;
            _nextGuidAt = Time.time + 1f;
            try
            {
                ZNetView sv = _shipView != null ? _shipView : _ship.GetComponent<ZNetView>();
                ZDO shipZdo = sv != null && sv.IsValid() ? sv.GetZDO() : null;
                ZDO mine = _nv.GetZDO();
                if (shipZdo == null || mine == null) return;

                long myGuid = mine.GetLong("mr_ship_guid", 0L);
                long shipGuid = shipZdo.GetLong("mr_ship_guid", 0L);
                _guid = myGuid;
                // Action bits from GuidAction: 1 copies the ship's GUID to the object, 4 gives the
                // object a new GUID, and 2 writes the object's GUID to the ship. Bit 2 creates a
                // new GUID when the object has none. Zero means nothing to do.
                int action = ShipPinWatch.GuidAction(myGuid, shipGuid, _nv.IsOwner(), shipZdo.IsOwner());
                if (action == 0) return;

                string note = "";
                if ((action & 1) != 0)
                {
                    mine.Set("mr_ship_guid", shipGuid);
                    _guid = shipGuid;
                    note = "GUID obiektu przepisany ze statku";
                }
                long guid = myGuid;
                if ((action & 4) != 0)
                {
                    guid = NewGuid();
                    mine.Set("mr_ship_guid", guid);
                    _guid = guid;
                    note = "nadano nowy GUID";
                }
                if ((action & 2) != 0)
                {
                    if (guid == 0L) guid = NewGuid();
                    shipZdo.Set("mr_ship_guid", guid);
                    note = note + (note.Length > 0 ? ", " : "") + "GUID zapisany na statku";
                }
                MagiaLog.Throttled("ship.guid." + GetInstanceID().ToString(), "Statek: stały identyfikator (GUID) – "
                    + gameObject.name + ": " + note + " | GUID " + (guid != 0L ? guid : shipGuid).ToString()
                    + ", statek " + PrefabNameOf(shipZdo) + " ZDOID " + shipZdo.m_uid.UserID.ToString() + ":"
                    + shipZdo.m_uid.ID.ToString() + " | właściciel ZDO obiektu: " + (_nv.IsOwner() ? "ja" : "inny")
                    + ", właściciel ZDO statku: " + (shipZdo.IsOwner() ? "ja" : "inny"), 2f, LogLevel.Info);
            }
            catch (Exception e) { MagiaLog.Site("MagiaShipPin.SyncGuid", e); }
        }

        private static string SincePlayer()
        {
            return s_playerSince < 0f ? "-" : (Time.time - s_playerSince).ToString("F1");
        }

        private static ZDO ShipZdo(long user, long id)
        {
            try
            {
                // Keys store the id as a long, and the ZDOID takes a uint. An exception is logged
                // and yields null.
                return ZDOMan.instance != null ? ZDOMan.instance.GetZDO(new ZDOID(user, (uint)id)) : null;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaShipPin.Known", e);
                return null;
            }
        }

        private static List<ZDO> AllShipZdos()
        {
            // One list is shared by all pins and rebuilt at most every 2 s.
            if (Time.time - s_shipZdoAt < 2f) return s_shipZdos;
            s_shipZdoAt = Time.time;
            s_shipZdos.Clear();
            if (ZDOMan.instance == null || ZNetScene.instance == null) return s_shipZdos;

            // Ship prefab names are gathered once from every registered prefab carrying Ship. If
            // none are found, the next rebuild tries again.
            if (s_shipNames.Count == 0)
            {
                List<GameObject> prefabs = ZNetScene.instance.m_prefabs;
                for (int i = 0; prefabs != null && i < prefabs.Count; i++)
                {
                    if (prefabs[i] != null && prefabs[i].GetComponent<Ship>() != null)
                        s_shipNames.Add(prefabs[i].name);
                }
            }

            for (int i = 0; i < s_shipNames.Count; i++)
            {
                int index = 0;
                // The iterative query returns true when done. The loop is capped at 1024 calls per
                // prefab name.
                for (int guard = 0; guard < 1024; guard++)
                {
                    if (ZDOMan.instance.GetAllZDOsWithPrefabIterative(s_shipNames[i], s_shipZdos, ref index)) break;
                }
            }
            return s_shipZdos;
        }

        private static ZDO FindShipZdoByGuid(long guid)
        {
            // Returns the first valid ship ZDO whose GUID matches, or null.
            List<ZDO> zdos = AllShipZdos();
            for (int i = 0; i < zdos.Count; i++)
            {
                ZDO zd = zdos[i];
                if (zd != null && zd.IsValid() && ShipPinWatch.GuidMatches(guid, zd.GetLong("mr_ship_guid", 0L)))
                    return zd;
            }
            return null;
        }

        // Szukanie ZDO statku bez instancji w scenie: po GUID albo po ZDOID i sąsiednich sektorach.
        private void ScanShipZdos(ZDO z, bool owner)
        {
            // Runs at most every 2 s and resets every scan output first, so stale results never
            // feed ShipMissing.
            if (Time.time < _nextScanAt) return;
            _nextScanAt = Time.time + 2f;
            _shipZdoNearby = false;
            _guidShipKnown = false;
            _scanNote = "brak ZDO statku w pobliżu";
            _scanN = 0;
            _scanBestErr = -1f;
            _scanBestKind = "-";
            _scanBestOwner = 0L;
            _scanBestPos = Vector3.zero;
            try
            {
                if (ZDOMan.instance == null || ZNetScene.instance == null || ZoneSystem.instance == null)
                {
                    _scanNote = "brak ZDOMan/ZNetScene";
                    return;
                }
                Vector3 zp = z.GetPosition();

                if (_guid != 0L)
                {
                    ZDO g = FindShipZdoByGuid(_guid);
                    if (g == null)
                    {
                        _scanNote = "ZDO statku o GUID " + _guid.ToString()
                            + " nie istnieje wśród znanych temu klientowi (ZDO statków: "
                            + AllShipZdos().Count.ToString() + ")";
                        return;
                    }
                    _guidShipKnown = true;
                    _shipZdoNearby = true;
                    // Target is ZDO position plus ZDO rotation times the offset, without scale.
                    // The owner moves the piece's ZDO there when NeedsCorrection allows. This lets
                    // the piece track a ship whose instance is not loaded.
                    Vector3 target = g.GetPosition() + g.GetRotation() * _off;
                    float err = (target - zp).magnitude;
                    _scanN = 1;
                    _scanBestErr = err;
                    _scanBestPos = g.GetPosition();
                    _scanBestKind = PrefabNameOf(g);
                    _scanBestOwner = g.GetOwner();
                    _scanNote = "ZDO statku o GUID " + _guid.ToString() + " istnieje (" + _scanBestKind + ", ZDOID "
                        + g.m_uid.UserID.ToString() + ":" + g.m_uid.ID.ToString() + ", błąd położenia "
                        + err.ToString("F1") + " m)";
                    if (owner && ShipPinWatch.NeedsCorrection(err))
                    {
                        z.SetPosition(target);
                        _scanNote = _scanNote + ", pozycja ZDO obiektu poprawiona na pozycję statku ("
                            + target.ToString("F1") + ")";
                        MagiaLog.Throttled("ship.zdofix." + GetInstanceID().ToString(), "Statek: " + gameObject.name
                            + " – statek o GUID " + _guid.ToString() + " nie ma instancji, ZDO obiektu przesunięte z "
                            + zp.ToString("F1") + " na " + target.ToString("F1") + " (błąd był " + err.ToString("F1")
                            + " m)", 5f, LogLevel.Info);
                    }
                    return;
                }

                int n = 0;
                // The ZDO under the stored ZDOID counts only if its prefab is a ship. It enters
                // first, with the id flag set.
                ZDO stored = ShipZdo(_user, _id);
                if (stored != null && IsShipPrefab(stored.GetPrefab()) && n < s_err.Length)
                {
                    s_err[n] = (stored.GetPosition() + stored.GetRotation() * _off - zp).magnitude;
                    s_idm[n] = true;
                    s_zd[n] = stored;
                    n++;
                }

                s_zdoBuf.Clear();
                // Adds ship ZDOs from the sectors around the piece's zone, skipping the stored one
                // so it is not counted twice.
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(zp), new SimulationDistance(1, 0, false), s_zdoBuf, null);
                for (int i = 0; i < s_zdoBuf.Count && n < s_err.Length; i++)
                {
                    ZDO o = s_zdoBuf[i];
                    if (o == null || !o.IsValid() || !IsShipPrefab(o.GetPrefab())) continue;
                    if (stored != null && o.m_uid == stored.m_uid) continue;
                    s_err[n] = (o.GetPosition() + o.GetRotation() * _off - zp).magnitude;
                    s_idm[n] = false;
                    s_zd[n] = o;
                    n++;
                }
                s_zdoBuf.Clear();

                int kind;
                int pick = ShipPinWatch.PickLegacy(n, s_err, s_idm, out kind);
                // Kind 3 is reported as several ships within 40 m. That counts as a ship nearby,
                // so the piece is kept without binding.
                _shipZdoNearby = pick >= 0 || kind == 3;

                int best = -1;
                for (int i = 0; i < n; i++)
                {
                    if (best < 0 || s_err[i] < s_err[best]) best = i;
                }
                _scanN = n;
                if (best >= 0)
                {
                    _scanBestErr = s_err[best];
                    _scanBestPos = s_zd[best].GetPosition();
                    _scanBestKind = PrefabNameOf(s_zd[best]);
                    _scanBestOwner = s_zd[best].GetOwner();
                }

                _scanNote = pick >= 0
                    ? "ZDO statku w świecie pasuje do zapisu (błąd " + s_err[pick].ToString("F1") + " m, "
                        + (s_idm[pick] ? "zgodny ZDOID"
                            : kind == 2 ? "po położeniu, szeroka tolerancja " + 40f.ToString("F0") + " m"
                            : "po położeniu") + ")"
                    : kind == 3
                        ? "ZDO statków w pobliżu: " + n.ToString() + ", kilka w " + 40f.ToString("F0") + " m – nie zgaduję"
                        : "ZDO statków w pobliżu: " + n.ToString() + ", żaden nie pasuje do zapisu";

                for (int i = 0; i < n; i++) s_zd[i] = null;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaShipPin.Scan", e);
                // On error the ship is assumed nearby, which holds back removal until a scan
                // succeeds.
                _shipZdoNearby = true;
                _scanNote = "błąd szukania ZDO, czekam";
            }
        }

        // Brak statku w scenie: raport oczekiwania, a u właściciela usunięcie obiektu, gdy statek zniknął.
        private void ShipMissing(ZDO z, bool owner)
        {
            // The first miss starts the timer and zeroes _nextScanAt, so the scan below runs
            // immediately.
            if (_missingSince < 0f)
            {
                _missingSince = Time.time;
                _nextScanAt = 0f;
            }
            bool boundKnown = _everBound && ShipZdoKnown(_boundZid);
            // Scans when the piece was never bound, or when the bound ship's ZDO is gone and a
            // GUID can still find it.
            if (!_everBound || (!boundKnown && _guid != 0L)) ScanShipZdos(z, owner);

            float missingFor = Time.time - _missingSince;
            float age = Time.time - _born;
            bool hasGuid = _guid != 0L;

            // The wait report is only for pieces not yet bound; WaitLogDue decides when it
            // repeats.
            if (!_everBound && ShipPinWatch.WaitLogDue(_loggedWait, missingFor, Time.time - _waitLogAt))
            {
                _loggedWait = true;
                _waitLogAt = Time.time;
                MagiaRunicznaPlugin.Log?.LogInfo("Statek: " + gameObject.name + " czeka na statek (zapisane ZDOID "
                    + _user.ToString() + ":" + _id.ToString() + ", ZDO o tym numerze: " + DescribeZdo(ShipZdo(_user, _id))
                    + "; " + _scanNote + ") | GUID statku w obiekcie: " + (hasGuid ? _guid.ToString() : "brak (stary obiekt)")
                    + " | statki w scenie: " + _instN.ToString()
                    + (_instN > 0
                        ? ", najbliższy " + _instBestKind + " błąd położenia " + _instBestErr.ToString("F1")
                            + " m (ścisła tolerancja " + 4f.ToString("F0") + " m, szeroka dla starych "
                            + 40f.ToString("F0") + " m), GUID statku " + _instBestGuid.ToString()
                            + ", właściciel ZDO statku " + _instBestOwner.ToString()
                        : "")
                    + " | ZDO statków znanych: " + _scanN.ToString()
                    + (_scanN > 0
                        ? ", najbliższe " + _scanBestKind + " błąd położenia " + _scanBestErr.ToString("F1")
                            + " m, pozycja ZDO statku " + _scanBestPos.ToString("F1") + ", właściciel ZDO statku "
                            + _scanBestOwner.ToString()
                        : "")
                    + " | pozycja ZDO obiektu " + z.GetPosition().ToString("F1") + ", pozycja obiektu w scenie "
                    + transform.position.ToString("F1")
                    + (_instN > 0 ? ", pozycja ZDO najbliższej tratwy/statku w scenie " + _instBestZdoPos.ToString("F1") : "")
                    + " | kto: " + Who(z, owner) + " | od wczytania obiektu " + age.ToString("F1")
                    + " s, od wczytania sceny gry " + Time.timeSinceLevelLoad.ToString("F0") + " s");
            }

            // Only the owner removes the piece, and only when ShouldRemoveG accepts the combined
            // evidence and times.
            if (!owner) return;
            if (!ShipPinWatch.ShouldRemoveG(hasGuid, _guidShipKnown, _everBound, boundKnown, _shipZdoNearby, missingFor, age))
                return;

            // Set before destruction, so no later Tick touches this piece.
            _gone = true;
            MagiaPillarPiece pillar = GetComponent<MagiaPillarPiece>();
            string what = pillar != null ? "SŁUP" : GetComponent<MagiaAltarPiece>() != null ? "OŁTARZ" : "krąg";
            MagiaRunicznaPlugin.Log?.LogWarning("Statek zniknął: usuwam " + what + " " + gameObject.name + " w "
                + transform.position.ToString("F1") + " | powód: "
                + ShipPinWatch.WhyG(hasGuid, _guidShipKnown, _everBound, boundKnown, _shipZdoNearby, missingFor, age)
                + " | kto: " + Who(z, owner) + " | GUID statku w obiekcie: " + (hasGuid ? _guid.ToString() : "brak")
                + ", ZDO statku o tym GUID: " + (_guidShipKnown ? "istnieje" : "nie istnieje")
                + " | statek wg zapisu ZDOID " + _user.ToString() + ":" + _id.ToString() + ", ZDO o tym numerze: "
                + DescribeZdo(ShipZdo(_user, _id))
                + (_everBound
                    ? " | statek z tej sesji ZDOID " + _boundUser.ToString() + ":" + _boundId.ToString()
                        + ", ZDO istnieje: " + (boundKnown ? "tak" : "nie")
                    : " | statku nie widziano od wczytania")
                + " | " + _scanNote + " | brak statku od " + missingFor.ToString("F1") + " s, od wczytania obiektu "
                + age.ToString("F1") + " s, od pojawienia gracza " + SincePlayer() + " s");

            // A pillar drops its zones before its object is destroyed.
            if (pillar != null) pillar.RemoveAllZonesNow();
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        }

        private static bool ShipZdoKnown(ZDOID id)
        {
            try
            {
                return ZDOMan.instance != null && ZDOMan.instance.GetZDO(id) != null;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaShipPin.Known", e);
                // A failed lookup counts as known, which keeps the piece instead of removing it.
                return true;
            }
        }

        private static string DescribeZdo(ZDO zd)
        {
            // Used only in log texts.
            if (zd == null) return "nie istnieje";
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zd.GetPrefab()) : null;
            return "istnieje (" + (prefab != null ? prefab.name : "nieznany prefab")
                + (IsShipPrefab(zd.GetPrefab()) ? ", to statek" : ", to NIE statek") + ")";
        }

        internal static string Who(ZDO z, bool owner)
        {
            string role = "klient";
            try
            {
                // The role is worked out from ZNet for logs, and failures fall back to "klient".
                if (ZNet.instance != null)
                    role = ZNet.instance.IsDedicated() ? "serwer dedykowany"
                        : ZNet.instance.IsServer() ? "gospodarz (ten komputer)"
                        : "klient (dołączony do serwera)";
            }
            catch (Exception e) { MagiaLog.Site("MagiaShipPin.Who", e); }

            long zdoOwner = 0L;
            try
            {
                zdoOwner = z != null ? z.GetOwner() : 0L;
            }
            catch (Exception e) { MagiaLog.Site("MagiaShipPin.Who2", e); }

            return role + ", właściciel ZDO obiektu " + zdoOwner.ToString() + (owner ? " (to ja)" : "");
        }

        // Krąg postawiony przez słup: bez słupa w pobliżu przez dłuższy czas zostaje usunięty.
        private bool CheckOrphan(ZDO z, bool owner)
        {
            // Runs once a second, and only for circles whose ZDO carries the magia_slup flag.
            if (Time.time < _nextOrphanAt) return false;
            _nextOrphanAt = Time.time + 1f;
            if (!z.GetBool("magia_slup", false))
            {
                _orphanSince = -1f;
                return false;
            }

            Player player = Player.m_localPlayer;
            bool playerNear = player != null
                && (player.transform.position - transform.position).sqrMagnitude <= 2304f;
            bool pillarNear = MagiaPillarPiece.AnyPlacedOwnerOf(transform.position);
            string how = pillarNear ? "słup w scenie przy kręgu" : "-";
            // The wider ZDO search runs only once the circle is 60 s old and a player is near.
            if (!pillarNear && playerNear && Time.time - _born >= 60f)
            {
                pillarNear = PillarZdoNear(z.GetPosition(), transform.position);
                how = pillarNear ? "ZDO słupa w szerokim zasięgu" : "brak słupa w scenie i w ZDO";
            }
            // With no player near, or a pillar found, the timer is reset, so removal is only
            // decided while a player watches.
            if (pillarNear || !playerNear)
            {
                _orphanSince = -1f;
                return false;
            }
            if (_orphanSince < 0f)
            {
                _orphanSince = Time.time;
                return false;
            }
            // Non-owners only track the timer; IsOrphanCircle gets the elapsed orphan time and the
            // circle's age.
            if (!owner) return false;
            if (!ShipPinRules.IsOrphanCircle(true, false, playerNear, Time.time - _orphanSince, Time.time - _born))
                return false;

            _gone = true;
            MagiaRunicznaPlugin.Log?.LogWarning("Krąg ze słupa bez słupa: usuwam " + gameObject.name + " w "
                + transform.position.ToString("F1") + " | powód: nie ma słupa przy kręgu (" + how + ") od "
                + (Time.time - _orphanSince).ToString("F1") + " s | kto: " + Who(z, owner)
                + " | statek wg zapisu ZDOID " + _user.ToString() + ":" + _id.ToString() + ", ZDO o tym numerze: "
                + DescribeZdo(ZdoByStoredId()) + " | od wczytania obiektu " + (Time.time - _born).ToString("F1")
                + " s, od pojawienia gracza " + SincePlayer() + " s");
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
            // True tells Tick the object is being destroyed.
            return true;
        }

        private ZDO ZdoByStoredId()
        {
            // Returns null for unpinned keys, so no ZDO lookup is made.
            if (!ShipPinRules.IsPinned(_user, _id)) return null;
            return ShipZdo(_user, _id);
        }

        private static bool PillarZdoNear(Vector3 zdoPos, Vector3 circle)
        {
            try
            {
                if (ZDOMan.instance == null || ZoneSystem.instance == null) return true;
                // Pillar ZDOs are matched by the stable hash of their prefab name.
                int pillarHash = "MagiaRuniczna_SlupRuniczny".GetStableHashCode();
                s_zdoBuf.Clear();
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(zdoPos), new SimulationDistance(1, 0, false), s_zdoBuf, null);
                bool found = false;
                for (int i = 0; i < s_zdoBuf.Count && !found; i++)
                {
                    ZDO zd = s_zdoBuf[i];
                    if (zd == null || !zd.IsValid() || zd.GetPrefab() != pillarHash) continue;
                    Vector3 pp = zd.GetPosition();
                    // A pillar counts when LooseOwns accepts either the circle's ZDO position or
                    // its scene position.
                    found = ShipPinWatch.LooseOwns(pp.x, pp.y, pp.z, zdoPos.x, zdoPos.y, zdoPos.z)
                        || ShipPinWatch.LooseOwns(pp.x, pp.y, pp.z, circle.x, circle.y, circle.z);
                }
                s_zdoBuf.Clear();
                return found;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaShipPin.PillarZdoNear", e);
                // Errors, or missing managers above, report a pillar as present, so the circle is
                // kept.
                return true;
            }
        }

        internal static bool IsOnShip(ZDO z, long user, long id)
        {
            if (z == null) return false;
            // Reads only the default key names, so pieces with custom or alternate keys never
            // match here.
            return z.GetLong("mr_ps_u", 0L) == user && z.GetLong("mr_ps_i", 0L) == id
                && ShipPinRules.IsPinned(user, id);
        }
    }
}
