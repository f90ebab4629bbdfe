/*
 * Drives the local look and the network entry points of one converter piece. Start locates the
 * network view, container and the "Model" children, builds a seeded cube mesh, and schedules a
 * quarter-second Tick that hands control to MagiaConverterProcess. Incoming RPCs are forwarded to
 * MagiaConverterProcess or, after a sender range check, to MagiaConverterCycle. While the camera
 * is near, Update reads the "mr_prz_*" ZDO values every 0.1 s into the shared fields _ph, _prog,
 * _since and _stateRead. It then spins, trembles and bobs the cube, moves the lever, and sets face
 * emission, circle glow, heart rays and two point lights from those fields. The lights and rays
 * are created lazily and disabled rather than destroyed when idle.
 */
using System;
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna
{
    // Wizualizacja i interakcja przetwornika runicznego: odczyt stanu ze slotów
    // "mr_prz_*", obrót kostki, dźwignia, krąg i efekty świetlne. Logika procesu
    // jest w MagiaConverterProcess i MagiaConverterCycle.
    internal class MagiaConverterPiece : MonoBehaviour
    {
        /// <summary>
        /// Count of pieces that finished Start. It is incremented only at the end of a successful
        /// Start, and decremented in OnDestroy only when _live was set, so failed starts never
        /// unbalance it.
        /// </summary>
        internal static int Alive;

        private ZNetView _nv;
        private Container _ct;
        private Inventory _inv;
        /// <summary>
        /// -1 means not armed; Arm and Disarm are the only writers.
        /// </summary>
        private long _armedStart = -1;
        private Transform _lever;
        private float _leverAngle;
        private float _leverTarget;
        private bool _rpcDone;
        /// <summary>
        /// -1 forces the next ApplyGlow to write emission; ReadState resets it to -1 on entering
        /// Rest.
        /// </summary>
        private float _glowApplied = -1f;
        /// <summary>
        /// Stays infinite until the first camera check, so the distance-gated sounds (under 40 m)
        /// cannot fire before a real distance is known.
        /// </summary>
        private float _camDist = float.PositiveInfinity;
        private Transform _cube;
        private Renderer _cubeR;
        private Renderer _circleR;
        private Mesh _mesh;
        private Material[] _cubeMats;
        private Material _circleMat;
        private bool _live;
        private bool _active;
        private bool _plain;
        /// <summary>
        /// Starts at 0, so the first Update checks the camera immediately; after that the check
        /// runs every 0.5 s.
        /// </summary>
        private float _checkAt;
        private int _seed;
        private float _phase;

        private static readonly Color CircleBase = new Color(0.55f, 0.42f, 0.78f);

        private MagiaConverterLightRules.Phase _ph;
        private float _prog;
        /// <summary>
        /// Seconds since the current phase began, as returned by PhaseOf. _stateRead holds the
        /// Time.time of that read, so later frames can extrapolate from it.
        /// </summary>
        private float _since;
        private float _stateRead;
        private float _stateAt;
        private float _angle;
        private long _durMs;
        /// <summary>
        /// Mirrors the ZDO in-use flag; it only changes the circle glow.
        /// </summary>
        private bool _windowOpen;
        /// <summary>
        /// Start timestamp for which the hum was last played, so each process start hums at most
        /// once per client.
        /// </summary>
        private long _seenStart = -1;
        private long _seenEnd = -1;
        /// <summary>
        /// Circle state cache: -1 unknown, 0 or 1 for Rest with the window closed or open, and 2
        /// after an active-phase write. Because an active phase leaves 2 behind, returning to Rest
        /// always rewrites the circle.
        /// </summary>
        private int _circleApplied = -1;

        private GameObject _boltGo;
        private LineRenderer _lr;
        private Material _boltMat;
        private bool _boltTried;

        private Light _light;
        private Light _light2; // doświetlenie kostki
        private LineRenderer[] _heartRays;
        /// <summary>
        /// -1 means no fade. Otherwise it holds the Time.time at which continuous-cycle charging
        /// ended into Rest, and the light and ray fade-out is measured from it.
        /// </summary>
        private float _fxFadeSince = -1f;
        /// <summary>
        /// Time.time at which the last finale started, or -1 when no finale is playing.
        /// </summary>
        private float _finaleAt = -1f;
        /// <summary>
        /// Once true it stays true. A false result is recomputed on each FxBlocked call.
        /// </summary>
        private bool _fxBlocked;
        /// <summary>
        /// Last "mr_prz_fin" counter value that was played. Comparing against it makes each new
        /// finale play once on each client.
        /// </summary>
        private int _finaleSeen;
        private bool _cycleCharging;

        internal ZNetView Nview { get { return _nv; } }
        internal Container Container { get { return _ct; } }
        internal long ArmedStart { get { return _armedStart; } }
        /// <summary>
        /// Stores the start time in milliseconds; Disarm restores the -1 sentinel.
        /// </summary>
        internal void Arm(long startMs) { _armedStart = startMs; }
        internal void Disarm() { _armedStart = -1; }
        internal bool Live { get { return _live; } }
        internal bool Plain { get { return _plain; } }
        internal int Faces { get; private set; }
        internal int Triangles { get; private set; }

        /// <summary>
        /// The ZDO may not exist yet at Awake. RegisterRpc then does nothing and leaves _rpcDone
        /// false, so Start can try again.
        /// </summary>
        private void Awake()
        {
            try
            {
                RegisterRpc();
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaConverterPiece.Awake", e);
            }
        }

        private void Start()
        {
            try
            {
                RegisterRpc(); // idempotentna próba, gdy Awake nie zarejestrował
                _nv = GetComponent<ZNetView>();
                _ct = GetComponent<Container>();
                if (_nv != null && _nv.IsValid() && _ct != null)
                {
                    _inv = _ct.GetInventory();
                    MagiaConverterFilter.Register(_inv);
                    // Tick runs only when the view is valid and a container exists. The first call
                    // is staggered by the low three bits of the instance ID: for example, ID & 7 =
                    // 5 gives 0.25 + 0.15 = 0.40 s. After that it repeats every 0.25 s.
                    InvokeRepeating("Tick", 0.25f + (GetInstanceID() & 7) * 0.03f, 0.25f);
                }
                var model = transform.Find("Model");
                _lever = model != null ? model.Find("Dzwignia") : null;
                var model2 = transform.Find("Model");
                // "Kostka" (cube) and "Krag" (circle) are looked up under the same "Model" child
                // as the lever. Any of them may be missing, which leaves its field null.
                _cube = model2 != null ? model2.Find("Kostka") : null;
                var circle = model2 != null ? model2.Find("Krag") : null;
                _cubeR = _cube != null ? _cube.GetComponent<Renderer>() : null;
                _circleR = circle != null ? circle.GetComponent<Renderer>() : null;
                // Without a valid view or a cube renderer the component disables itself before
                // _live is set, so Update does not run and Alive is not incremented.
                if (_nv == null || !_nv.IsValid() || _cubeR == null) { enabled = false; return; }
                var uid = _nv.GetZDO().m_uid;
                _seed = MagiaConverterGeo.SeedFrom(uid.UserID, uid.ID);
                // Stabilna faza ruchu z seeda; kąt startowy zgodny z fazą.
                _phase = (_seed & 0xFFFF) / 65535f * 100f;
                // Lower 16 bits of the seed map to 0..100 seconds: 0x8000 gives 32768 / 65535 *
                // 100 ≈ 50.0. The start angle is taken from the same value, so a piece looks the
                // same on every client.
                _angle = MagiaConverterRules.TurnDegrees(_phase);
                MagiaConverterGeo.Cube cube;
                Material[] mats;
                // Mesh and materials are adopted only together. A mesh returned without materials
                // is destroyed at once instead of being kept.
                Mesh m = MagiaConverterCube.BuildConverterHeart(_seed, out mats, out cube);
                if (m != null && mats != null)
                {
                    _mesh = m;
                    _cubeMats = mats;
                    _plain = cube.Plain;
                    Faces = cube.Faces; Triangles = cube.Triangles;
                    _cube.GetComponent<MeshFilter>().sharedMesh = m;
                    _cubeR.sharedMaterials = mats;
                }
                else if (m != null) UnityEngine.Object.Destroy(m);
                if (_circleR != null && MagiaAltarModel.PlateMat != null)
                {
                    // The circle gets its own material instance, so changing its emission does not
                    // touch the plate material it was copied from. It starts at 0.15 of the base
                    // violet.
                    _circleMat = new Material(MagiaAltarModel.PlateMat) { name = "PrzetwornikKragInst" };
                    if (_circleMat.HasProperty("_Emission"))
                        _circleMat.SetColor("_Emission", new Color(0.55f, 0.42f, 0.78f) * 0.15f);
                    _circleR.sharedMaterial = _circleMat;
                }
                // ApplyGlow needs _cubeMats and _ph (still Rest) to be set first, so it runs after
                // the mesh setup.
                ApplyGlow();
                _live = true;
                Alive++;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaConverterPiece.Start", e);
                enabled = false;
            }
        }

        private void RegisterRpc()
        {
            // _rpcDone keeps the handlers from being registered twice when both Awake and Start
            // reach this point. Registration needs a ZDO.
            if (_rpcDone) return;
            var nv = GetComponent<ZNetView>();
            if (nv != null && nv.GetZDO() != null)
            {
                nv.Register("MR_PrzetwornikStart", RpcStart);
                nv.Register<int>("MR_PrzetwornikWez", RpcTake);
                // RpcReceive drops the sender, while the take and return handlers pass it on to
                // the process code.
                nv.Register<int, int>("MR_PrzetwornikDaj", RpcReceive);
                nv.Register<int, int>("MR_PrzetwornikZwrot", RpcReturn);
                // Cykl ciągły: polecenia (walidowane zasięgiem nadawcy).
                nv.Register<int>("MR_PrzetwornikCyCmd", RpcCyCmd);
                // The pay RPC carries three longs: cycle id, amount paid and a sequence number,
                // all handed unchanged to MagiaConverterCycle.OnPay.
                nv.Register<long, long, long>("MR_PrzetwornikCyPay", RpcCyPay);
                _rpcDone = true;
            }
        }

        private void RpcStart(long sender) { MagiaConverterProcess.OnStart(this, sender); }
        private void RpcTake(long sender, int slot) { MagiaConverterProcess.OnTake(this, sender, slot); }
        private void RpcReceive(long sender, int amount, int slot) { MagiaConverterProcess.OnReceive(this, amount, slot); }
        private void RpcReturn(long sender, int amount, int slot) { MagiaConverterProcess.OnReturn(this, sender, amount, slot); }

        // ---- Cykl ciągły ----
        private void RpcCyCmd(long sender, int cmd)
        {
            // The command must pass ValidCmd and the sender range check. Then 1 starts, 2 pauses
            // and 3 resumes the cycle; any other value does nothing here.
            if (!MagiaConverterShared818.ValidCmd(cmd)) return;
            if (!SenderInRange(sender)) return; // poza zasięgiem
            if (cmd == 1) MagiaConverterCycle.OnStart(this, sender);
            else if (cmd == 2) MagiaConverterCycle.OnPause(this, sender);
            else if (cmd == 3) MagiaConverterCycle.OnResume(this, sender);
        }

        private void RpcCyPay(long sender, long cycleId, long paid, long seq)
        {
            // Payments use the same range filter as commands, but are not validated here beyond
            // that.
            if (!SenderInRange(sender)) return;
            MagiaConverterCycle.OnPay(this, sender, cycleId, paid, seq);
        }

        // Filtr zasięgu dla RPC nadawanych przez sieć.
        private bool SenderInRange(long sender)
        {
            // The local peer's own UID passes without a distance check. Anyone else is measured
            // through DistanceOf against the configured range, with rejections logged through a
            // throttled warning key. An exception also counts as out of range, so a failure
            // rejects the RPC.
            try
            {
                if (sender == ZNet.GetUID()) return true; // host / single
                float d = MagiaConverterProcess.DistanceOf(this, sender);
                if (MagiaConverterShared818.InRange(d, MagiaConverterConfig.Range)) return true;
                MagiaLog.Throttled("przetwornik.rpc.range",
                    "[PrzetwornikCykl] RPC odrzucone: gracz poza zasięgiem (" + d + " m)",
                    10f, LogLevel.Warning);
                return false;
            }
            catch (Exception e) { MagiaLog.Site("MagiaConverterPiece.SenderInRange", e); return false; }
        }

        /// <summary>
        /// Invoked by InvokeRepeating; all process work is in MagiaConverterProcess.Tick.
        /// </summary>
        private void Tick() { MagiaConverterProcess.Tick(this); }

        private void ApplyGlow()
        {
            // Writes only when the glow value changed and the phase is Rest. Since _glowApplied is
            // updated only on an actual write, a change made during another phase is applied once
            // Rest returns.
            float glow = MagiaConverter.RestGlow;
            if (Mathf.Approximately(glow, _glowApplied)) return;
            if (_ph != MagiaConverterLightRules.Phase.Rest) return; // warianty zarządzane przez ApplyVisual
            _glowApplied = glow;
            MagiaConverterCube.SetGlow(_cubeMats, glow, MagiaConverterCube.Violet);
        }

        private void Update()
        {
            try
            {
                float now = Time.time;
                // The camera range and distance are refreshed every 0.5 s rather than every frame.
                // Glow is reapplied on that check only while in range.
                if (now >= _checkAt)
                {
                    _checkAt = now + 0.5f;
                    Camera cam = Utils.GetMainCamera();
                    _active = cam != null && MagiaConverterRules.InRange(
                        (cam.transform.position - transform.position).sqrMagnitude);
                    _camDist = cam != null ? Vector3.Distance(cam.transform.position, transform.position) : float.PositiveInfinity;
                    if (_active) ApplyGlow();
                }
                // Out of range, every effect is hidden and ReadState is skipped too, so the phase
                // fields stay stale until the camera comes back.
                if (!_active) { HideFx(); return; }
                // ZDO state is polled every 0.1 s. Animation between polls extrapolates from
                // _stateRead.
                if (now >= _stateAt)
                {
                    _stateAt = now + 0.1f;
                    ReadState();
                }
                if (_lever != null) AnimateLever();
                if (_cube == null) return;
                // The seed phase offsets the time, so neighbouring pieces do not wobble and bob in
                // sync.
                float t = now + _phase;
                float dt = Time.deltaTime;
                // Kostka: obrót zależny od fazy i postępu.
                float turn = MagiaConverterHeartFxRules801.TurnFactorStrong(_ph, _prog);
                // Spins at 9 degrees per second times the phase factor. For example, turn 1 with
                // dt 0.02 adds 0.18°. The modulo keeps the angle within 0..360.
                if (turn > 0f) _angle = (_angle + dt * 9f * turn) % 360f;
                var q = Quaternion.AngleAxis(_angle, new Vector3(0.18f, 1f, 0.08f).normalized);
                // Drżenie kostki zależne od fazy.
                float tremDeg = MagiaConverterLightRules.TrembleDeg(_ph, _prog);
                // Three sines at different frequencies and offsets give an irregular tremble of up
                // to tremDeg degrees per axis. A zero amplitude leaves only the spin.
                var wob = tremDeg > 0f
                    ? Quaternion.Euler(
                        tremDeg * Mathf.Sin(t * 7.3f),
                        tremDeg * Mathf.Sin(t * 5.9f + 1f),
                        tremDeg * Mathf.Sin(t * 6.7f + 2f))
                    : Quaternion.identity;
                _cube.localRotation = q * wob;
                // Kostka unosi się i opada tylko, gdy się obraca.
                float yOff = turn > 0f
                    ? MagiaConverterRules.Bob(t) * 2.5f
                        + MagiaConverterLightRules.Hop(_ph, _since + (now - _stateRead))
                        + 0.035f * Mathf.Sin(t * 5.2f)
                    : 0f;
                // 0.87 is the resting cube height, the same height the rays and bolt fall back to.
                // The hop uses _since advanced by the time elapsed since the last read.
                _cube.localPosition = new Vector3(0f, 0.87f + yOff, 0f);
                ApplyVisual(now, t);
            }
            catch (Exception e)
            {
                // Errors are logged under a throttled key and the frame is skipped; the next
                // Update tries again.
                MagiaLog.Throttled("przetwornik.update", "Przetwornik: ruch kostki: " + e.Message,
                    10f, LogLevel.Warning);
            }
        }

        private void AnimateLever()
        {
            // The lever target depends only on whether the phase is Working. It moves at 300
            // degrees per second and stops once within 0.05°.
            _leverTarget = MagiaConverterProcessRules.LeverTarget(_ph == MagiaConverterLightRules.Phase.Working);
            if (Mathf.Abs(_leverAngle - _leverTarget) < 0.05f) return;
            _leverAngle = Mathf.MoveTowards(_leverAngle, _leverTarget, 300f * Time.deltaTime);
            _lever.localRotation = Quaternion.Euler(0f, 0f, -_leverAngle);
        }

        private void OnDestroy()
        {
            MagiaConverterFilter.Unregister(_inv);
            // Only pieces counted in Start are subtracted, which keeps Alive from going negative.
            if (_live) Alive--;
            _live = false;
            try
            {
                // The cube materials, circle material, bolt objects and mesh were all created by
                // this component, so they are destroyed here.
                if (_cubeMats != null)
                    foreach (var m in _cubeMats) if (m != null) UnityEngine.Object.Destroy(m);
                if (_circleMat != null) UnityEngine.Object.Destroy(_circleMat);
                DestroyFx();
                if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
            }
            catch (Exception e) { MagiaLog.Site("MagiaConverterPiece.OnDestroy", e); }
        }

        internal MagiaConverterLightRules.Phase CurrentPhase { get { return _ph; } }

        private void ReadState()
        {
            if (_nv == null || !_nv.IsValid()) return;
            var zdo = _nv.GetZDO();
            int stan = zdo.GetInt("mr_prz_stan", 0);
            long start = zdo.GetLong("mr_prz_start", 0L);
            long czas = zdo.GetLong("mr_prz_czas", 0L);
            long koniec = zdo.GetLong("mr_prz_koniec", 0L);
            int wynik = zdo.GetInt("mr_prz_wynik", 0);
            double now = MagiaConverterProcess.NowMs();
            var prev = _ph;
            // PhaseOf turns the raw state, timestamps and result into a phase, writing progress
            // and seconds-since into _prog and _since.
            _ph = MagiaConverterLightRules.PhaseOf(stan, now, start, czas, koniec, wynik, out _prog, out _since);
            _stateRead = Time.time;
            _durMs = czas;
            _windowOpen = zdo.GetInt(ZDOVars.s_inUse, 0) != 0;
            // Cykl ciągły: ładowanie pokazywane jako Working z postępem cyklu.
            int cyst = zdo.GetInt("mr_prz_cyst", 0);
            int cypr = zdo.GetInt("mr_prz_cypr", 0);
            bool wasCharging = _cycleCharging;
            // A "mr_prz_cyst" value of 1 overrides the phase to Working, with "mr_prz_cypr" in
            // thousandths as progress: 450 gives 0.45, and values outside 0..1000 are clamped.
            // When charging stops and the phase read is Rest, the fade timer starts once.
            _cycleCharging = cyst == 1;
            if (_cycleCharging)
            {
                _ph = MagiaConverterLightRules.Phase.Working;
                _prog = Mathf.Clamp01(cypr / 1000f);
                _since = 0f;
                _fxFadeSince = -1f;
            }
            else if (wasCharging && _ph == MagiaConverterLightRules.Phase.Rest && _fxFadeSince < 0f)
                _fxFadeSince = Time.time;
            // Finał odtwarzany lokalnie na każdym kliencie.
            int fin = zdo.GetInt("mr_prz_fin", 0);
            // Every client compares the replicated counter with its own last seen value. On a new
            // value it records the finale time and plays thunder when within 40 m and effects are
            // not blocked.
            if (MagiaConverterHeartFxRules804.ShouldPlayFinale(_finaleSeen, fin))
            {
                _finaleSeen = fin;
                _finaleAt = Time.time;
                try
                {
                    if (!FxBlocked() && _camDist < 40f) MagiaConverterSound.PlayThunder(transform.position);
                }
                catch (Exception e) { MagiaLog.Site("MagiaConverterPiece.FinaleSound", e); }
            }
            Vector3 pos = transform.position;
            // Hum plays once per start value, and only early in the process (progress under 0.3).
            // Remaining seconds are computed from the duration: for example, czas 5000 with 1200
            // ms elapsed gives 3.8 s. It needs a duration of at least 1 s and more than 0.3 s
            // left.
            if (_ph == MagiaConverterLightRules.Phase.Working && start != _seenStart && _prog < 0.3f)
            {
                _seenStart = start;
                float left = (float)((czas - (now - start)) / 1000.0);
                if (czas >= 1000f && _camDist < 40f && left > 0.3f) MagiaConverterSound.PlayHum(pos, left);
            }
            if (_ph == MagiaConverterLightRules.Phase.Done || _ph == MagiaConverterLightRules.Phase.DoneZero)
            {
                if (koniec != _seenEnd && _since < 1f)
                {
                    _seenEnd = koniec;
                }
            }
            // Active phases overwrite face and circle emission, so on entering Rest both caches
            // are reset and the rest glow is rewritten.
            if (prev != _ph && _ph == MagiaConverterLightRules.Phase.Rest)
            {
                _glowApplied = -1f;
                _circleApplied = -1;
                ApplyGlow();
            }
        }

        private void SetCircle(float glow)
        {
            // Scales the fixed violet by glow. It is skipped when the circle has no instance
            // material.
            if (_circleMat != null && _circleMat.HasProperty("_Emission"))
                _circleMat.SetColor("_Emission", CircleBase * glow);
        }

        // Kostka świeci podczas procesu; krąg pod nią zależy od fazy i otwartego okna.
        private void ApplyVisual(float now, float t)
        {
            // In Rest, a running finale wins over the fade, which wins over the steady rest look.
            // Each of these branches returns, so only one applies per frame.
            if (_cubeMats == null) return;
            if (_ph == MagiaConverterLightRules.Phase.Rest)
            {
                // Wygaszanie świateł po cyklu.
                float fadeLerp = 0f;
                if (_fxFadeSince >= 0f) fadeLerp = MagiaConverterHeartFxRules804.FadeOut01(now - _fxFadeSince);
                // Finał ma pierwszeństwo przed wygaszaniem.
                if (_finaleAt >= 0f)
                {
                    // When the finale curve reports neither flash nor convergence, the finale is
                    // over: _finaleAt is cleared and the fade or rest branch takes over.
                    float flash, converge01, sparks;
                    MagiaConverterHeartFxRules804.FinaleCurve(now - _finaleAt, out flash, out converge01, out sparks);
                    if (flash > 0f || converge01 > 0f)
                    {
                        ApplyFinaleVisual(now, t, flash, converge01, sparks);
                        return;
                    }
                    _finaleAt = -1f;
                }
                if (fadeLerp > 0.01f)
                {
                    // The fade reuses the Working ray and light curves, scaled by fadeLerp, until
                    // fadeLerp drops to 0.01 or below.
                    float h = MagiaConverterHeartFxRules804.HeartRayDimmed(
                        MagiaConverterLightRules.Phase.Working, _prog, t) * fadeLerp;
                    UpdateHeartRays(h);
                    float lf = MagiaConverterHeartFxRules804.PointLightDimmed(
                        MagiaConverterLightRules.Phase.Working, fadeLerp);
                    UpdateLight(lf);
                    UpdateLight2(lf * 0.65f);
                    return;
                }
                _fxFadeSince = -1f;
                // At steady Rest the circle is rewritten only when the window state differs from
                // the cached 0 or 1. Lights and rays are switched off without being destroyed.
                int want = _windowOpen ? 1 : 0;
                if (_circleApplied != want)
                {
                    _circleApplied = want;
                    SetCircle(MagiaConverterLightRules.CircleGlow(_ph, 0f, _windowOpen));
                }
                if (_light != null && _light.enabled) _light.enabled = false;
                if (_lr != null && _lr.enabled) _lr.enabled = false;
                UpdateHeartRays(0f);
                if (_light2 != null && _light2.enabled) _light2.enabled = false;
                return;
            }
            float el = now - _stateRead;
            // Working progress is extrapolated between reads. For example, prog 0.4 with 0.05 s
            // elapsed and a 10000 ms duration gives 0.405, capped at 1. Other phases advance age
            // instead.
            float pr = _ph == MagiaConverterLightRules.Phase.Working && _durMs > 0
                ? Mathf.Min(1f, _prog + el / (_durMs / 1000f)) : _prog;
            float age = _ph == MagiaConverterLightRules.Phase.Working ? 0f : _since + el;
            float restGlow = MagiaConverter.RestGlow;
            float sum = 0f;
            float bottom = 0f;
            // Material 0 is left untouched. Up to three following materials are treated as
            // emissive faces, so with a single material the loop does nothing and the circle
            // receives 0.
            int faces = Mathf.Min(3, _cubeMats.Length - 1);
            for (int i = 0; i < faces; i++)
            {
                float b = MagiaConverterLightRules.Intensity(_ph, pr, age, restGlow, t, i);
                float er, eg, eb;
                MagiaConverterLightRules.Color(_ph, pr, age, t, i, out er, out eg, out eb);
                Material m = _cubeMats[i + 1];
                if (m != null && m.HasProperty("_Emission"))
                    m.SetColor("_Emission", new Color(er, eg, eb) * (b * MagiaConverterHeartFxRules801.EmissionScale(_ph, b)));
                sum += b;
                // Face 0's brightness drives the main light; the circle uses the average over the
                // faces.
                if (i == 0) bottom = b;
            }
            // Marks the circle as set by an active phase, so the Rest branch rewrites it later.
            _circleApplied = 2;
            SetCircle(MagiaConverterLightRules.CircleGlow(_ph, faces > 0 ? sum / faces : 0f, _windowOpen));
            UpdateHeartRays(MagiaConverterHeartFxRules804.HeartRayDimmed(_ph, pr, t));
            float l = MagiaConverterLightRules.LightIntensity(
                true, _ph,
                bottom * MagiaConverterHeartFxRules801.EmissionScale(_ph, bottom), _camDist);
            l = MagiaConverterHeartFxRules804.Dim(l);
            UpdateLight(l);
            UpdateLight2(l * 0.65f);
        }

        // Błyskawica: łamana linia z wysokości nad przetwornikiem do kostki, losowana per seed.
        private void BuildBolt(long seed)
        {
            try
            {
                // The line renderer is built at most once. _boltTried stops repeated attempts
                // after a missing shader.
                if (_lr == null)
                {
                    if (_boltTried) return;
                    _boltTried = true;
                    var sh = Shader.Find("Sprites/Default");
                    if (sh == null)
                    {
                        MagiaRunicznaPlugin.Log?.LogWarning("Przetwornik: brak shadera dla błyskawicy (bez smugi, grzmot zostaje)");
                        return;
                    }
                    _boltMat = new Material(sh) { name = "PrzetwornikBlyskawica" };
                    _boltGo = new GameObject("MR_PrzetwornikBlyskawica");
                    _lr = _boltGo.AddComponent<LineRenderer>();
                    _lr.material = _boltMat;
                    _lr.useWorldSpace = true;
                    _lr.positionCount = 14;
                    _lr.widthMultiplier = 0.09f;
                    _lr.numCapVertices = 2;
                    _lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    _lr.receiveShadows = false;
                    _lr.enabled = false;
                }
                // Masking the seed to a non-negative int makes the same seed give the same bolt
                // shape.
                var rnd = new System.Random((int)(seed & 0x7FFFFFFF));
                var a = base.transform.position + Vector3.up * 22.87f;
                Vector3 b = base.transform.position + Vector3.up * 0.87f;
                for (int i = 0; i < _lr.positionCount; i++)
                {
                    // 14 points run from 22 m above the cube height down to the cube height.
                    // Jitter in x and z shrinks as 0.9 * (1 - 0.6 tf): at the middle point, tf ≈
                    // 0.538, amp ≈ 0.61 m. The two end points get no jitter.
                    float tf = i / (float)(_lr.positionCount - 1);
                    Vector3 p = Vector3.Lerp(a, b, tf);
                    // Rozrzut maleje ku końcowi; końce linii zostają na miejscu.
                    float amp = i == 0 || i == _lr.positionCount - 1 ? 0f : 0.9f * (1f - tf * 0.6f);
                    p += new Vector3(
                        (float)(rnd.NextDouble() * 2 - 1) * amp,
                        0f,
                        (float)(rnd.NextDouble() * 2 - 1) * amp);
                    _lr.SetPosition(i, p);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaConverterPiece.Bolt", e); }
        }

        private void UpdateBolt(float v)
        {
            // Alpha is clamped to 0..1 and halved at the line's end; zero or less only disables
            // the renderer.
            if (_lr == null) return;
            if (v <= 0f)
            {
                if (_lr.enabled) _lr.enabled = false;
                return;
            }
            var c = new Color(0.85f, 0.97f, 1f, Mathf.Clamp01(v));
            _lr.startColor = c;
            _lr.endColor = new Color(c.r, c.g, c.b, c.a * 0.5f);
            _lr.enabled = true;
        }

        // Na serwerze dedykowanym / bez grafiki efekty wizualne nie są tworzone.
        private bool FxBlocked()
        {
            // A detected dedicated or headless run is cached for good. On an exception the result
            // is false and is evaluated again next call.
            if (_fxBlocked) return true;
            try
            {
                bool dedicated = ZNet.instance != null && ZNet.instance.IsDedicated();
                bool headless = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
                _fxBlocked = MagiaConverterHeartFxRules801.DedicatedMustSkipRenderers(dedicated, headless);
            }
            catch (Exception e) { MagiaLog.Site("MagiaConverterPiece.FxBlocked", e); _fxBlocked = false; }
            return _fxBlocked;
        }

        // Dodatkowe doświetlenie kostki.
        private void UpdateLight2(float v)
        {
            // The second light is created under the cube, 0.15 up, on first positive use. It is
            // coloured like face 1 from the last read progress, not the extrapolated one.
            if (FxBlocked()) return;
            if (v <= 0f)
            {
                if (_light2 != null && _light2.enabled) _light2.enabled = false;
                return;
            }
            if (_light2 == null)
            {
                var go = new GameObject("MR_PrzetwornikSwiatlo2");
                go.transform.SetParent(_cube != null ? _cube : transform, false);
                go.transform.localPosition = new Vector3(0f, 0.15f, 0f);
                _light2 = MagiaGraphics.Track(go.AddComponent<Light>());
                _light2.type = LightType.Point;
                _light2.range = 8.5f;
                _light2.shadows = LightShadows.None;
            }
            float lr2, lg2, lb2;
            MagiaConverterLightRules.Color(_ph, _prog, _since, Time.time, 1, out lr2, out lg2, out lb2);
            _light2.color = new Color(lr2, lg2, lb2);
            _light2.intensity = v;
            _light2.enabled = true;
        }

        // 6 cienkich promieni od kostki; tworzone leniwie przy pierwszym v>0.
        private void EnsureHeartRays()
        {
            // Six rays share one material, handed to a MagiaOwnedMaterial component on this
            // object. A missing shader leaves _heartRays null, so every later call retries
            // Shader.Find.
            if (_heartRays != null || FxBlocked()) return;
            try
            {
                var sh = Shader.Find("Sprites/Default");
                if (sh == null) return;
                int n = 6;
                _heartRays = new LineRenderer[n];
                Material m = new Material(sh) { name = "PrzetwornikHeartRay" };
                gameObject.AddComponent<MagiaOwnedMaterial>().Mat = m;
                for (int i = 0; i < n; i++)
                {
                    var go = new GameObject("MR_PrzetwornikRay" + i);
                    go.transform.SetParent(_cube != null ? _cube : transform, false);
                    var lr = go.AddComponent<LineRenderer>();
                    lr.material = m;
                    lr.useWorldSpace = true;
                    lr.positionCount = 2;
                    lr.widthMultiplier = 0.045f;
                    lr.numCapVertices = 2;
                    lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    lr.receiveShadows = false;
                    lr.enabled = false;
                    _heartRays[i] = lr;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaConverterPiece.EnsureHeartRays", e); }
        }

        private void UpdateHeartRays(float v)
        {
            // Zero or less only disables existing rays and never creates them.
            if (v <= 0f)
            {
                if (_heartRays != null)
                    for (int i = 0; i < _heartRays.Length; i++)
                        if (_heartRays[i] != null && _heartRays[i].enabled) _heartRays[i].enabled = false;
                return;
            }
            if (FxBlocked()) return;
            EnsureHeartRays();
            if (_heartRays == null) return;
            var origin = _cube != null ? _cube.position : base.transform.position + Vector3.up * 0.87f;
            // Length grows with v: v = 1 gives 1.35 m, and v = 0.2 gives 1.35 * 0.8 = 1.08 m. The
            // rays turn at 0.7 radians per second with a varying lift and fade to transparent at
            // their tips.
            float len = 1.35f * (0.75f + 0.25f * v);
            Color c = new Color(0.85f, 0.7f, 1f, Mathf.Clamp01(v));
            float t = Time.time;
            for (int i = 0; i < _heartRays.Length; i++)
            {
                var lr = _heartRays[i];
                if (lr == null) continue;
                float ang = i / (float)_heartRays.Length * Mathf.PI * 2f + t * 0.7f;
                float lift = 0.25f + 0.15f * Mathf.Sin(t * 3.1f + i); // rozrzut wysokości
                var dir = new Vector3(Mathf.Cos(ang), lift, Mathf.Sin(ang)).normalized;
                lr.SetPosition(0, origin);
                lr.SetPosition(1, origin + dir * len);
                lr.startColor = c;
                lr.endColor = new Color(c.r, c.g, c.b, 0f);
                lr.widthMultiplier = 0.03f + 0.04f * v;
                lr.enabled = true;
            }
        }

        // Finał: promienie zbiegają się do kostki, rozbłysk świateł i ścian kostki.
        private void ApplyFinaleVisual(float now, float t, float flash, float converge01, float sparks01)
        {
            // Light intensity is 4 * (0.35 + flash) before Dim, so flash 0 gives 1.4. The second
            // light runs at 0.8 of the first, and the faces glow pale with at least 0.2 of the
            // spark factor.
            if (FxBlocked()) return;
            UpdateHeartRaysConverge(MagiaConverterHeartFxRules804.Dim(0.9f + 0.4f * flash), converge01);
            float lIntensity = MagiaConverterHeartFxRules804.Dim(4f * (0.35f + flash));
            UpdateLight(lIntensity);
            UpdateLight2(lIntensity * 0.8f);
            if (_cubeMats != null)
            {
                for (int i = 0; i < Mathf.Min(3, _cubeMats.Length - 1); i++)
                {
                    Material m = _cubeMats[i + 1];
                    if (m != null && m.HasProperty("_Emission"))
                        m.SetColor("_Emission", new Color(0.9f, 0.85f, 1f) * (1.2f + flash) * Mathf.Max(0.2f, sparks01));
                }
            }
        }

        // Jak UpdateHeartRays, ale promień skraca się i zbiega ku środkowi kostki.
        private void UpdateHeartRaysConverge(float v, float converge01)
        {
            // The same ray layout as UpdateHeartRays with a fixed low lift. Length is multiplied
            // by a value falling from 1 to 0.15 as converge01 goes 0 to 1, so at full convergence
            // the rays are 15% long.
            if (FxBlocked() || v <= 0.001f) { UpdateHeartRays(0f); return; }
            EnsureHeartRays();
            if (_heartRays == null) return;
            float len = 1.35f * (0.75f + 0.25f * v) * Mathf.Lerp(1f, 0.15f, Mathf.Clamp01(converge01));
            float t = Time.time;
            var origin = _cube != null ? _cube.position : base.transform.position + Vector3.up * 0.87f;
            for (int i = 0; i < _heartRays.Length; i++)
            {
                LineRenderer lrInst = _heartRays[i];
                if (lrInst == null) continue;
                float ang = i / (float)_heartRays.Length * Mathf.PI * 2f + t * 0.7f;
                var dir = new Vector3(Mathf.Cos(ang), 0.15f, Mathf.Sin(ang)).normalized;
                lrInst.enabled = true;
                lrInst.SetPosition(0, origin);
                lrInst.SetPosition(1, origin + dir * len);
                var col = new Color(0.75f, 0.55f, 1f, Mathf.Clamp01(v));
                lrInst.startColor = col;
                lrInst.endColor = new Color(col.r, col.g, col.b, 0f);
                lrInst.widthMultiplier = 0.03f + 0.04f * v;
            }
        }

        private void UpdateLight(float v)
        {
            // Created on first positive intensity as an unshadowed 10 m point light under the
            // cube. It is coloured like face 0, and zero or less only disables it.
            if (v <= 0f)
            {
                if (_light != null && _light.enabled) _light.enabled = false;
                return;
            }
            if (_light == null)
            {
                var go = new GameObject("MR_PrzetwornikSwiatlo");
                go.transform.SetParent(_cube != null ? _cube : transform, false);
                _light = MagiaGraphics.Track(go.AddComponent<Light>());
                _light.type = LightType.Point;
                _light.range = 10f;
                // Bez cienia.
                _light.shadows = LightShadows.None;
            }
            float lr, lg, lb;
            MagiaConverterLightRules.Color(_ph, _prog, _since, Time.time, 0, out lr, out lg, out lb);
            _light.color = new Color(lr, lg, lb);
            _light.intensity = v;
            if (!_light.enabled) _light.enabled = true;
        }

        private void HideFx()
        {
            // Everything is disabled but kept, so coming back into range reuses the same objects.
            if (_lr != null && _lr.enabled) _lr.enabled = false;
            if (_light != null && _light.enabled) _light.enabled = false;
            if (_light2 != null && _light2.enabled) _light2.enabled = false;
            UpdateHeartRays(0f);
        }

        private void DestroyFx()
        {
            // Only the bolt object and its material are destroyed here; the other effect objects
            // hang under this piece or its cube.
            if (_boltGo != null) UnityEngine.Object.Destroy(_boltGo);
            if (_boltMat != null) UnityEngine.Object.Destroy(_boltMat);
        }
    }
}
