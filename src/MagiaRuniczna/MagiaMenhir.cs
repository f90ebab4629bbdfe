/*
 * Keeps a shared pool and a mode for one placed menhir in its ZDO, and lets the local player
 * change them. Only the view's owner writes the ZDO, through the add, drain, mode and claim RPCs.
 * A short press of Use switches the mode. Holding Use past 0.6 s pours flow into _pending, which
 * Flush sends as one add RPC at most every 0.25 s, or after the pour has paused for 0.4 s. Claims
 * go to the owner, which checks that the sender is within 12 units, pays from the pool and answers
 * with a grant RPC that heals the claimant. When graphics are present, Update animates the ring,
 * crystal and halo from pool plus pending, and LateUpdate turns the halo toward the camera.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna {
    /// <summary>
    /// Interact only records the press and always returns false; the tap or hold is decided by
    /// polling the Use button in Update.
    /// </summary>
    public class MagiaMenhir : MonoBehaviour, Hoverable, Interactable {
        /// <summary>
        /// Awake adds every instance, valid or not, and OnDestroy removes it.
        /// </summary>
        internal static readonly List<MagiaMenhir> All = new List<MagiaMenhir>();
        private const string RpcAdd = "MR_Menhir930Wlej";
        private const string RpcDrain = "MR_Menhir930Lecz";
        private const string RpcMode = "MR_Menhir930Tryb";
        private ZNetView _nv;
        /// <summary>
        /// _pending is flow poured here but not yet sent, _sendAt is the earliest next Flush, and
        /// _lastPour is the last pour frame, used for the 0.4 s idle flush.
        /// </summary>
        private float _pending, _sendAt, _lastPour;
        /// <summary>
        /// _fxAcc sums flow since the last pour effect, and _fxAt is when the next effect may play.
        /// </summary>
        private float _fxAcc, _fxAt;
        /// <summary>
        /// -1 means no press has been recorded yet.
        /// </summary>
        private float _pressAt = -1f;
        private bool _tapPending;
        private bool _longStarted;
        /// <summary>
        /// A tap still undecided after 5 s is dropped.
        /// </summary>
        private float _tapTimeout;
        /// <summary>
        /// Time of the last Interact call; Looking uses it with a 0.5 s window.
        /// </summary>
        private float _lastSeen = -1f;
        /// <summary>
        /// The halo gets brighter until this time.
        /// </summary>
        private float _healFx;
        /// <summary>
        /// Time of the last no-flow message, used to show it at most once per 3 s.
        /// </summary>
        private float _noFlowMsg;

        /// <summary>
        /// When true, Awake builds no model or effects and Update skips all animation.
        /// </summary>
        private bool _noGfx;
        private Transform _glow;
        private Transform _ring, _crystal;
        private Material _glowMat, _crystalMat;
        /// <summary>
        /// The -1 values force the first material update.
        /// </summary>
        private float _lastAlpha = -1f, _lastCrystal = -1f;
        private float _ringAng, _crystalAng;
        private float _swayPhase;
        private ParticleSystem _ps;
        private Material _psMat;
        private int _lastMode = -1;
        private static Texture2D s_soft;
        private const string RpcClaim = "MR_Menhir932Zadaj";
        private const string RpcGrant = "MR_Menhir932Daj";
        /// <summary>
        /// Static, so the material description is logged once per process.
        /// </summary>
        private static bool s_matsLogged;

        // Zweryfikowany stan po synchronizacji ZDO; nie używa on lokalnego _pending.
        internal bool Valid { get { return _nv != null && _nv.IsValid(); } }
        /// <summary>
        /// Returns 0 while the view is not valid; the stored value passes through Clean.
        /// </summary>
        internal float Pool { get { return Valid ? MagiaRules930.Clean(_nv.GetZDO().GetFloat("mr_menhir930_pula", 0f)) : 0f; } }
        internal int Mode { get { return Valid ? MagiaRules930.CleanMode(_nv.GetZDO().GetInt("mr_menhir930_tryb", 0)) : 0; } }

        /// <summary>
        /// The RPCs are registered only when a ZDO exists, but the instance joins All either way.
        /// </summary>
        private void Awake() {
            _nv = GetComponent<ZNetView>();
            if (_nv != null && _nv.GetZDO() != null) {
                _nv.Register<float>(RpcAdd, RPC_Add);
                _nv.Register<float>(RpcDrain, RPC_Drain);
                _nv.Register<int>(RpcMode, RPC_Mode);
                _nv.Register<int>(RpcClaim, RPC_Claim);
                _nv.Register<int, float, float>(RpcGrant, RPC_Grant);
            }
            All.Add(this);
            try {
                // Visuals are skipped on a null graphics device or on a dedicated server.
                _noGfx = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || (ZNet.instance != null && ZNet.instance.IsDedicated());
            } catch (Exception ex) { MagiaLog.Site("MagiaMenhir.Gfx", ex); }
            if (_noGfx) return;
            try {
                _ring = transform.Find("Model/MR_MenhirPierscien");
                _crystal = transform.Find("Model/MR_MenhirKrysztal");
                var cr = _crystal != null ? _crystal.GetComponent<MeshRenderer>() : null;
                if (cr != null) {
                    // Fallback chain: the model's crystal material, then a vertex-colored tint,
                    // then a copy of the existing shared material. Each instance gets its own
                    // material, which OnDestroy destroys.
                    _crystalMat = MagiaMenhirModel930.NewCrystalMat(Pool, Mode);
                    if (_crystalMat == null) _crystalMat = MagiaWorldFx.VertexColored(MagiaMenhirModel930.CrystalTint(0f, 0));
                    if (_crystalMat == null && cr.sharedMaterial != null)
                        _crystalMat = new Material(cr.sharedMaterial);
                    if (_crystalMat != null) cr.sharedMaterials = new[] { _crystalMat };
                }
                // Random start values give each instance its own ring angle and sway phase (0 to
                // about 2π).
                _ringAng = UnityEngine.Random.Range(0f, 360f);
                _swayPhase = UnityEngine.Random.Range(0f, 6.2832f);
                if (!s_matsLogged) {
                    s_matsLogged = true;
                    if (MagiaRunicznaPlugin.Log != null) MagiaRunicznaPlugin.Log.LogInfo("932 menhir postawiony – materiały: " + MagiaMenhirModel930.Describe(transform));
                }
            } catch (Exception ex) { MagiaLog.Site("MagiaMenhir.Model", ex); }
            try { BuildFx(); } catch (Exception ex) { MagiaLog.Site("MagiaMenhir.Fx", ex); }
        }
        /// <summary>
        /// If a pour was in progress, the hold that pouring started in MagiaEnergyRest930 is
        /// released here.
        /// </summary>
        private void OnDestroy() {
            All.Remove(this);
            if (_longStarted) {
                _longStarted = false;
                try { MagiaEnergyRest930.MenhirRelease(); } catch (Exception ex) { MagiaLog.Site("MagiaMenhir.Release", ex); }
            }
            if (_crystalMat != null) Destroy(_crystalMat);
            if (_glowMat != null) Destroy(_glowMat);
            if (_psMat != null) Destroy(_psMat);
        }

        /// <summary>
        /// Non-finite amounts are ignored, and only the owner applies the change, so the pool is
        /// written in one place.
        /// </summary>
        private void RPC_Add(long sender, float v) {
            if (!MagiaTx.Finite(v) || !Valid || !_nv.IsOwner()) return;
            ZDO z = _nv.GetZDO();
            z.Set("mr_menhir930_pula", MagiaRules930.PoolAdd(z.GetFloat("mr_menhir930_pula", 0f), v));
        }
        private void RPC_Drain(long sender, float v) {
            if (!MagiaTx.Finite(v) || !Valid || !_nv.IsOwner()) return;
            ZDO z = _nv.GetZDO();
            z.Set("mr_menhir930_pula", MagiaRules930.PoolDrain(z.GetFloat("mr_menhir930_pula", 0f), v));
        }
        private void RPC_Mode(long sender, int mode) {
            if (!Valid || !_nv.IsOwner()) return;
            _nv.GetZDO().Set("mr_menhir930_tryb", MagiaRules930.CleanMode(mode));
        }
        /// <summary>
        /// The next mode is computed from the synced Mode, and the message shows that predicted
        /// mode at once.
        /// </summary>
        private void ToggleMode(Humanoid user) {
            if (!Valid) return;
            int next = MagiaRules930.NextMode(Mode);
            _nv.InvokeRPC(RpcMode, new object[] { next });
            try { if (user != null) user.Message(MessageHud.MessageType.Center, MagiaRules930.ToggleMessage(MagiaLang.En, next), 0, null, false); } catch (Exception ex) { MagiaLog.Site("MagiaMenhir.ToggleMsg", ex); }
        }
        private static bool UseHeld() {
            return ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
        }

        /// <summary>
        /// Non-positive amounts are not sent.
        /// </summary>
        internal void Drain(float v) { if (Valid && v > 0f) _nv.InvokeRPC(RpcDrain, new object[] { v }); }

        internal void Claim(int mode) { if (Valid) _nv.InvokeRPC(RpcClaim, new object[] { mode }); }
        /// <summary>
        /// Runs on the owner. A reply is always sent, even a zero one, because RPC_Grant calls
        /// ClaimDone on the claimant.
        /// </summary>
        private void RPC_Claim(long sender, int mode) {
            if (!Valid || !_nv.IsOwner()) return;
            ZDO z = _nv.GetZDO();
            if (!SenderNear(sender, 12f)) {
                _nv.InvokeRPC(sender, RpcGrant, new object[] { z.GetInt("mr_menhir930_tryb", 0), 0f, 0f });
                return;
            }
            int m = z.GetInt("mr_menhir930_tryb", 0);
            float p, h, s;
            // The pool is written only when MagiaRules930.MenhirClaim reports a payment; otherwise
            // the grant carries zeros.
            bool paid = MagiaRules930.MenhirClaim(z.GetFloat("mr_menhir930_pula", 0f), m, MagiaStones930.Rates, out p, out h, out s);
            if (paid) z.Set("mr_menhir930_pula", p);
            _nv.InvokeRPC(sender, RpcGrant, new object[] { m, paid ? h : 0f, paid ? s : 0f });
        }
        // Najpierw gracz z Player.GetAllPlayers, którego ZDO należy do nadawcy,
        // potem fallback do ZDO postaci z peera na serwerze.
        private bool SenderNear(long sender, float range) {
            // Squared distances avoid a square root: range 12 gives 144, so a player 10 units away
            // (100) passes.
            try {
                Vector3 pos = transform.position;
                float r2 = range * range;
                foreach (var pl in Player.GetAllPlayers()) {
                    if (pl == null) continue;
                    ZNetView view = pl.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid() || view.GetZDO() == null) continue;
                    if (view.GetZDO().GetOwner() != sender) continue;
                    // The first player whose ZDO owner matches decides the result, in or out of
                    // range, and the peer fallback is not tried.
                    return (pl.transform.position - pos).sqrMagnitude <= r2;
                }
                ZNet zn = ZNet.instance;
                if (zn != null && zn.IsServer() && ZDOMan.instance != null) {
                    ZNetPeer peer = zn.GetPeer(sender);
                    ZDO z = peer != null && peer.m_characterID != ZDOID.None ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                    if (z != null) return (z.GetPosition() - pos).sqrMagnitude <= r2;
                }
            } catch (Exception ex) { MagiaLog.Site("MagiaMenhir.SenderNear", ex); }
            // Returns false when no match is found or an exception occurs, so the claimant
            // receives a zero grant.
            return false;
        }
        /// <summary>
        /// ClaimDone runs before any check, so the claim finishes even for a dead player or a zero
        /// grant.
        /// </summary>
        private void RPC_Grant(long sender, int mode, float heal, float st) {
            MagiaStones930.ClaimDone();
            Player pl = Player.m_localPlayer;
            if (pl == null || pl.IsDead() || !MagiaTx.Finite(heal) || !MagiaTx.Finite(st)) return;
            // Both values are clamped to 0..10: 25 becomes 10 and -3 becomes 0.
            heal = Mathf.Clamp(heal, 0f, 10f);
            st = Mathf.Clamp(st, 0f, 10f);
            if (heal <= 0f && st <= 0f) return;
            if (heal > 0f) pl.Heal(heal, false);
            if (st > 0f) pl.AddStamina(st);
            HealFx();
        }
        /// <summary>
        /// Brightens the halo for 0.8 s and emits a burst of 5 particles.
        /// </summary>
        internal void HealFx() {
            _healFx = Time.time + 0.8f;
            try { if (_ps != null) _ps.Emit(5); } catch (Exception ex) { MagiaLog.Site("MagiaMenhir.Emit", ex); }
        }

        /// <summary>
        /// Sends the whole pending amount in one RPC and clears it locally, then blocks the next
        /// send for 0.25 s.
        /// </summary>
        private void Flush() {
            if (_pending <= 0f || !Valid) return;
            _nv.InvokeRPC(RpcAdd, new object[] { _pending });
            _pending = 0f;
            _sendAt = Time.time + 0.25f;
        }

        public string GetHoverName() {
            return Localization.instance == null ? "Menhir runiczny" : Localization.instance.Localize("$piece_magiaruniczna_menhir");
        }
        public string GetHoverText() {
            bool en = MagiaLang.En;
            // Pula+pending, żeby po E-wlewie od razu był widoczny wynik.
            string s = GetHoverName() + " — " + MagiaRules930.PoolLine(en, Pool + _pending);
            string key = Localization.instance != null ? Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ") : "[E] ";
            int m = Mode;
            // Mode 1 uses a green line; every other mode uses a warm one.
            s += "\n<color=" + (m == 1 ? "#BFF0C8" : "#F2C9B8") + ">" + MagiaRules930.ModeLine(en, m, MagiaStones930.Rates) + "</color>";
            s += "\n" + key + (en ? "short: switch health / stamina" : "krótko: zdrowie / kondycja");
            s += "\n" + key + (en ? "hold: pour flow" : "przytrzymaj: wlej przepływ");
            if (!MagiaEnergyRest930.FlowOn) s += "\n<color=#FFB070>" + (en ? "Pouring works only in the flow scope" : "Wlewanie tylko w zakresie przepływu") + "</color>";
            return s;
        }
        /// <summary>
        /// Only the local player counts. The first press (hold false) starts tap tracking, and
        /// repeated hold calls only refresh _lastSeen, which keeps Looking true.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt) {
            if (user == null || user != Player.m_localPlayer || !Valid) return false;
            _lastSeen = Time.time;
            if (!hold) {
                _pressAt = Time.time;
                _tapPending = true;
                _longStarted = false;
                _tapTimeout = Time.time + 5f;
            }
            return false;
        }
        /// <summary>
        /// True for 0.5 s after the last Interact call, so looking away ends a pending tap or a
        /// pour.
        /// </summary>
        private bool Looking { get { return _lastSeen >= 0f && (Time.time - _lastSeen) < 0.5f; } }

        /// <summary>
        /// Tap or hold state machine. Example: press at 10.0 and release at 10.3 switches the mode;
        /// still holding at 10.6 starts pouring.
        /// </summary>
        private void UpdateUse() {
            if (!_tapPending && !_longStarted) return;
            Player pl = Player.m_localPlayer;
            bool held = UseHeld();
            if (_tapPending) {
                if (pl == null || Time.time > _tapTimeout) _tapPending = false;
                else if (!held) {
                    _tapPending = false;
                    // Puszczenie przed progiem E-hold (NIE to samo co timeout 5 s) przełącza tryb.
                    if (MagiaRules930.IsShortTap(_pressAt, Time.time, _longStarted, 0.6f)) ToggleMode(pl);
                } else if (!Looking) _tapPending = false;
                else if (Time.time - _pressAt >= 0.6f) { _tapPending = false; _longStarted = true; _lastPour = Time.time; }
                else MagiaEHold.Show(Time.time - _pressAt, MagiaLang.En ? "pouring into the menhir" : "wlewanie do menhiru", 0.6f);
            }
            if (!_longStarted) return;
            // Any end condition stops the pour, releases the hold and flushes what is pending.
            if (pl == null || pl.IsDead() || !held || !Looking || !Valid) {
                _longStarted = false; MagiaEnergyRest930.MenhirRelease(); Flush(); return;
            }
            PourFrame(pl);
        }
        /// <summary>
        /// Asks for 30 units/s, with deltaTime capped at 0.1, so a 0.02 s frame requests 0.6 and a
        /// 0.5 s hitch requests at most 3. The request is also limited by PourRoom for pool plus
        /// pending, and only what MenhirGrant returns is added.
        /// </summary>
        private void PourFrame(Player pl) {
            _lastPour = Time.time;
            if (!MagiaEnergyRest930.FlowOn) {
                // Without flow, the player gets a message at most once per 3 s and nothing is
                // poured.
                if (Time.time - _noFlowMsg > 3f) { _noFlowMsg = Time.time; pl.Message(MessageHud.MessageType.Center, MagiaLang.En ? "The menhir takes flow only (flow scope)." : "Menhir przyjmuje tylko przepływ (zakres przepływu).", 0, null, false); }
                return;
            }
            float give = MagiaEnergyRest930.MenhirGrant(Mathf.Min(30f * Mathf.Clamp(Time.deltaTime, 0f, 0.1f), MagiaRules930.PourRoom(Pool, _pending)));
            if (give > 0f) { _pending += give; _fxAcc += give; }
            // efekt wlania – rytm 5/s
            if (_fxAcc > 0f && Time.time >= _fxAt) {
                _fxAt = Time.time + 0.2f;
                if (!_noGfx) {
                    try { MagiaPourFx.Local(transform, new Vector3(0f, 0.65f, 0f), _fxAcc, 3); } catch (Exception ex) { MagiaLog.Site("MagiaMenhir.PourFx", ex); }
                }
                _fxAcc = 0f;
            }
            // Together with the 0.25 s delay in Flush, this gives at most about four add RPCs per
            // second.
            if (Time.time >= _sendAt) Flush();
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
        public float GetHoverOffset() { return 0f; }

        private void Update() {
            // On an exception, both flags are reset so the interaction does not stay stuck.
            try { UpdateUse(); } catch (Exception ex) { _tapPending = false; _longStarted = false; MagiaLog.Site("MagiaMenhir.Use", ex); }
            // Also flushes flow left over after the pour has stopped for more than 0.4 s.
            if (_pending > 0f && (Time.time >= _sendAt || (Time.time - _lastPour) > 0.4f)) Flush();
            if (_noGfx) return;
            // Visuals use pool plus pending, so poured flow shows before the ZDO syncs.
            float pool = Pool + _pending;
            int mode = Mode;
            // A mode change clears both caches, so the crystal and halo are recolored even when
            // brightness and alpha stay the same.
            if (mode != _lastMode) { _lastMode = mode; _lastCrystal = -1f; _lastAlpha = -1f; }
            if (_ring != null) {
                float sp = MagiaMenhirGeom930.RingSpeedDeg(pool);
                // The modulo keeps the angle in [0, 360).
                if (sp > 0f) _ringAng = (_ringAng + sp * Time.deltaTime) % 360f;
                MagiaWyglad955Rules.RingSway(Time.time, _swayPhase, out float ax, out float az);
                // Applies a 14.3° tilt plus sway, then the spin about the tilted local Y axis.
                _ring.localRotation = Quaternion.Euler(14.3f + ax, 0f, az) * Quaternion.Euler(0f, _ringAng, 0f);
            }
            if (_crystal != null) {
                float bob = MagiaMenhirGeom930.CrystalBob(pool);
                // The crystal turns at half the ring's speed.
                _crystalAng = (_crystalAng + MagiaMenhirGeom930.RingSpeedDeg(pool) * 0.5f * Time.deltaTime) % 360f;
                _crystal.localPosition = new Vector3(0f, 2.025f + bob * Mathf.Sin(Time.time * 1.3f), 0f);
                _crystal.localRotation = Quaternion.Euler(0f, _crystalAng, 0f);
                float bright = MagiaMenhirGeom930.CrystalBright(pool);
                // The material is updated only when brightness changes by more than 0.01.
                if (_crystalMat != null && Mathf.Abs(bright - _lastCrystal) > 0.01f) {
                    _lastCrystal = bright;
                    MagiaMenhirModel930.SetCrystal(_crystalMat, pool, mode);
                }
            }
            if (_glowMat == null) return;
            float a = MagiaRules930.GlowAlpha(pool);
            // While the heal effect lasts, alpha gets +0.1 with the result capped at 0.6, e.g. 0.3
            // becomes 0.4.
            if (Time.time < _healFx) a = Mathf.Min(0.6f, a + 0.1f);
            if (Mathf.Abs(a - _lastAlpha) > 0.01f) {
                _lastAlpha = a;
                MagiaWorldFx.SetTint(_glowMat, MagiaMenhirModel930.HaloTint(mode, a));
                // The halo is hidden at alpha 0.005 or below, and LateUpdate then skips it.
                if (_glow != null) _glow.gameObject.SetActive(a > 0.005f);
            }
        }
        private void LateUpdate() {
            // Billboard poświaty — zwrócony do kamery.
            if (_glow == null || !_glow.gameObject.activeSelf) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            // Points the halo's forward axis along the camera-to-halo direction after the frame's
            // movement.
            _glow.rotation = Quaternion.LookRotation(_glow.position - cam.transform.position);
        }

        // ---- halo + cząstki ----
        private static Mesh s_quad;
        /// <summary>
        /// The halo is a soft-textured quad, or a vertex-colored disc if the textured material
        /// fails. It starts transparent and inactive. The particle system has no rate emission and
        /// does not play on awake, so only HealFx bursts produce sparks. _psMat is kept for
        /// OnDestroy.
        /// </summary>
        private void BuildFx() {
            var soft = SoftTex();
            _glowMat = MagiaWorldFx.Textured(soft, new Color(1f, 1f, 1f, 0f));
            Mesh qm = Quad();
            if (_glowMat == null) { _glowMat = MagiaWorldFx.VertexColored(new Color(1f, 1f, 1f, 0f)); qm = MagiaWorldFx.Disc(); }
            if (_glowMat != null) {
                var go = new GameObject("MR_MenhirPoswiata");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = new Vector3(0f, 2.025f, 0f);
                go.transform.localScale = Vector3.one * 0.95f;
                go.AddComponent<MeshFilter>().sharedMesh = qm;
                var r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = _glowMat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                _glow = go.transform;
                go.SetActive(false);
            }
            var psGo = new GameObject("MR_MenhirIskry");
            psGo.transform.SetParent(transform, false);
            psGo.transform.localPosition = new Vector3(0f, 1f, 0f);
            _ps = psGo.AddComponent<ParticleSystem>();
            _ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _ps.main;
            main.playOnAwake = false; main.loop = false;
            main.startLifetime = 1.4f; main.startSpeed = 0.35f; main.startSize = 0.0525f;
            main.startColor = new Color(1f, 1f, 1f, 0.75f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 60;
            main.gravityModifier = -0.05f;
            var em = _ps.emission;
            em.rateOverTime = 0f;
            var sh = _ps.shape;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 0.4f;
            var psr = psGo.GetComponent<ParticleSystemRenderer>();
            MagiaWorldFx.ApplyToParticles(psr, soft, new Color(0.9f, 1f, 0.92f, 1f));
            if (psr != null) _psMat = psr.sharedMaterial;
        }

        /// <summary>
        /// Built once and shared by all instances as a static; OnDestroy does not destroy it.
        /// </summary>
        private static Mesh Quad() {
            if (s_quad != null) return s_quad;
            var m = new Mesh { name = "MR_MenhirKwadrat" };
            m.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) };
            m.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
            m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            m.RecalculateNormals();
            m.RecalculateBounds();
            s_quad = m;
            return m;
        }
        /// <summary>
        /// Builds a 64×64 white texture once, with alpha (1 − r)² where r is the pixel centre's
        /// normalized distance from the middle. The centre pixel has r ≈ 0.022 and alpha ≈ 0.96, an
        /// edge midpoint has r ≈ 0.98 and alpha ≈ 0.0003, and corners, with r &gt; 1, are 0.
        /// </summary>
        private static Texture2D SoftTex() {
            if (s_soft != null) return s_soft;
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "MR_MenhirMiekki" };
            t.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++) {
                    float nx = (x + 0.5f) / 64f * 2f - 1f, ny = (y + 0.5f) / 64f * 2f - 1f;
                    float a = Mathf.Clamp01(1f - Mathf.Sqrt(nx * nx + ny * ny));
                    a = a * a;
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            t.Apply(false, false);
            s_soft = t;
            return t;
        }
    }
}
