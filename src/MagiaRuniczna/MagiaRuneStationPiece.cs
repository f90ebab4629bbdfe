/*
 * Runs a networked socket station: one item (a crafted pendant or amulet, or a serialized game
 * item) sits in a socket whose state lives in the station's ZDO, and only the ZDO owner changes
 * it. Clients send put, craft and take requests through SendPend, each with a nonce; a static
 * pending list keeps resending them until an ACK arrives or the retries run out. The owner records
 * each handled nonce in ZDO strings and answers with a Give package that carries the same nonce,
 * which the client accepts once and then acks. Eitr charging uses a separate path: per-station
 * requests are resent every second, and the owner queues replies in the ZDO until the client
 * acknowledges its receipt. Each frame, Update also drives the visuals (glow, motes, work light
 * and side parts) from nearby players and the shared work timestamp.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Runiczny Krąg – stacja z gniazdem na wisiorek/amulet/przedmiot. Tworzenie, wkładanie, zabieranie i ładowanie
    /// idą przez RPC do właściciela ZDO stacji (z nonce, ponawianiem i ACK).
    /// </summary>
    public class MagiaRuneStationPiece : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// ZDO float key holding the network time until which the station counts as in use;
        /// RPC_Work writes it and Working compares it with ZNet time, so 0 means idle.
        /// </summary>
        internal const string ZWorkUntil   = "mr_krag_praca";

        /// <summary>
        /// RPC names for this view; Awake registers them along with a few literal names (refund,
        /// charge, back and ack handlers), and sender and handler must agree on each name.
        /// </summary>
        private const string RpcWork       = "MR_KragPraca";
        private const string RpcCraft      = "MR_KragWytworz";
        private const string RpcRefund     = "MR_KragZwrot";
        private const string RpcTake       = "MR_KragOdbierz";
        private const string RpcGive       = "MR_KragDaj";
        private const string RpcCharge     = "MR_KragLaduj";
        private const string RpcPut        = "MR_KragPoloz";
        private const string RpcGebo       = "MR_KragGebo";
        private const string RpcCharge2    = "MR_KragLaduj2";
        private const string RpcEitrBack   = "MR_KragEitrZwrot";
        private const string RpcTake2      = "MR_KragOdbierz2";
        private const string RpcEitrBack2  = "MR_KragEitrZwrot2";

        /// <summary>
        /// Network view of the piece; every ZDO access goes through it, and most members check
        /// Valid first.
        /// </summary>
        private ZNetView _nv;

        // ── krąg runiczny świeci/wibruje na podstawie sterowania stacją ──
        private Material          _glowMat;
        private MeshRenderer      _glow;
        /// <summary>
        /// Every live station piece, added in Awake and removed in OnDestroy; static, so it is
        /// shared by all instances.
        /// </summary>
        internal static readonly List<MagiaRuneStationPiece> All = new List<MagiaRuneStationPiece>();

        // ── Bok stacji (0.39.477) – zgaszone okucia/linia dochodzą do życia przy najechaniu ──
        private Material       _lineMat947;
        private MeshRenderer   _lineRend947;
        private Transform      _side947, _lineGo947, _fit947;

        /// <summary>
        /// Refreshed every 0.25 s in Update: true while a living player is within 4 m.
        /// </summary>
        private bool  _near;
        /// <summary>
        /// Set to 0.7 when a player arrives and lowered by 0.8 per second, so the flash lasts about
        /// 0.875 s.
        /// </summary>
        private float _flash;      // wygaszający się błysk po zjawieniu się gracza
        /// <summary>
        /// Time.time of the next proximity scan.
        /// </summary>
        private float _checkAt;
        /// <summary>
        /// Current glow level, eased toward the target at 2.5 per second.
        /// </summary>
        private float _level;

        /// <summary>
        /// Counts items thrown out by DropPendingItem.
        /// </summary>
        internal static int DropsOnDestroy;   // ile przedmiotów wypadło poza okrąg przy zniszczeniu stacji

        // ── Drobiny runiczne wznoszące się z dysku (0.40.15) ──
        //    ~7 cząstek/s, żywotność 1,6–2,6 s, przestrzeń World, wznoszenie 0,15–0,25 m/s,
        //    emisja z płaskiego dysku u podnóża, tint ciepłożółty → czerwony, wygaszanie alfy,
        //    noise ±8 cm, maks. 30 cząstek, Billboard, renderQueue 3020, bez cienia/odbioru.
        internal const float MoteRate     = 7f;
        internal const float MoteLifeMin  = 1.6f;
        internal const float MoteLifeMax  = 2.6f;
        internal const float MoteRise     = 0.25f;   // maks. prędkość wznoszenia
        internal const float MoteSizeMin  = 0.035f;
        internal const float MoteSizeMax  = 0.070f;
        internal const float MoteRadius   = 0.5f;    // ≤ 50 cm od środka okręgu
        internal const int   MoteMax      = 30;
        // bardzo delikatne pulsowanie żywego światła pochodzącego z osadzonych run stacji
        internal const float WorkLightRange     = 3f;
        internal const float WorkLightIntensity = 0.6f;
        internal static readonly Color MoteYellow = new Color(1f, 0.8f, 0.4f);
        internal static readonly Color MoteRed    = new Color(1f, 0.35f, 0.2f);
        private ParticleSystem _motes;
        private Light          _workLight;
        private Material       _moteMat;
        /// <summary>
        /// Shared dot texture, built once by DotTexture and kept for all stations.
        /// </summary>
        private static Texture2D s_dot;

        // ── tryb drobin (0.42.131): praca – pełna emisja; gracz blisko – rzadkie i przygaszone; spoczynek – brak ──
        internal const float MoteRateNear  = 2.5f;   // rzadkie drobiny w pobliżu
        internal const float MoteAlphaNear = 0.45f;  // przygaszone w pobliżu
        /// <summary>
        /// Caches the last applied mode so that emission rate and colours are rewritten only on a
        /// change; -1 forces the first call to apply.
        /// </summary>
        private int _moteMode = -1;  // -1 = nieustawiony, 0 = spoczynek, 1 = blisko, 2 = praca
        /// <summary>
        /// Returns its argument unchanged.
        /// </summary>
        internal static bool MotesOn(bool working) { return working; }

        /// <summary>
        /// Working outranks proximity: near=true with working=true gives 2, near=true with
        /// working=false gives 1, and both false give 0.
        /// </summary>
        internal static int MoteMode(bool near, bool working)
        {
            if (working) return 2;
            return near ? 1 : 0;
        }

        // ── chowanie gniazda na czas zabierania (0.39.12): dopóki właściciel nie odda zawartości ──
        private int _hideId = int.MinValue;
        private float _hideUntil = -1f;
        internal const float TakeHideSec = 4f;

        /// <summary>
        /// Diagnostic counters: takes sent, takes delivered (returns excluded) and duplicate gives
        /// that were only re-acked.
        /// </summary>
        internal static int TakesSent, TakesDone, GiveDuplicates;   // liczniki: wysłane zabrania, wykonane, duble

        /// <summary>
        /// All three checks must pass before any ZDO read, because a destroyed or not yet networked
        /// piece has no ZDO.
        /// </summary>
        internal bool Valid
        {
            get { return _nv != null && _nv.IsValid() && _nv.GetZDO() != null; }
        }

        internal ZNetView NView { get { return _nv; } }

        /// <summary>
        /// Builds a fresh store wrapper over the ZDO on each access, so it must only be read when
        /// Valid is true.
        /// </summary>
        private PillarSockets.IStore Store { get { return new PillarSockets.ZdoStore(_nv.GetZDO()); } }
        /// <summary>
        /// Falls back to an empty record (Rune -1, empty strings) when the view is invalid, so the
        /// Pending* properties never touch a missing ZDO.
        /// </summary>
        private StationSocket.Pending Socket
        {
            get { return Valid ? StationSocket.Read(Store) : new StationSocket.Pending { Rune = -1, Name = "", Item = "", Prefab = "" }; }
        }
        /// <summary>
        /// Time.time of the next GeboTick pass.
        /// </summary>
        private float _geboAt;        // throttle dokarmiania gniazda (0.41.02)

        /// <summary>
        /// Handlers are registered only on a valid view; without one the visuals are still built,
        /// but the piece takes no RPCs.
        /// </summary>
        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            All.Add(this);
            if (_nv != null && _nv.IsValid())
            {
                _nv.Register <float>(RpcWork,   RPC_Work);
                _nv.Register<ZPackage>(RpcCraft, RPC_Craft);
                _nv.Register<int>   (RpcRefund, RPC_Refund);
                // The refund, charge, back and ack handlers use literal names, which their senders
                // repeat verbatim in SendRefund500, RetryChargeRequests500, SupplyReplyTick and
                // RPC_Back480.
                _nv.Register<ZPackage>("MR_StationRefund500", RPC_Refund500);
                _nv.Register        (RpcTake,   RPC_Take);
                _nv.Register<ZPackage>(RpcTake2, RPC_Take2);
                _nv.Register<long>(RpcAck, RPC_Ack);
                _nv.Register<ZPackage>(RpcGive,   RPC_Give);
                _nv.Register<float> (RpcCharge, RPC_Charge);
                _nv.Register<float, float, int>(RpcCharge2, RPC_Charge2);
                _nv.Register<float> (RpcEitrBack, RPC_EitrBack);
                _nv.Register<ZPackage>("MR_StationCharge480", RPC_Charge480);
                _nv.Register<ZPackage>("MR_StationBack480", RPC_Back480);
                _nv.Register<ZPackage>("MR_StationBackAck480", RPC_BackAck480);
                _nv.Register<float, float>(RpcEitrBack2, RPC_EitrBack2);
                _nv.Register<ZPackage>(RpcPut,    RPC_Put);
                _nv.Register<float> (RpcGebo,   RPC_Gebo);
            }
            BuildGlow();
            BuildMotes();
            BuildBok947();

            // Gdy stacja zostanie zniszczona (WearNTear), zawartość gniazda wypada na ziemię.
            WearNTear wnt = GetComponent<WearNTear>();
            if (wnt != null)
                wnt.m_onDestroyed = (Action)Delegate.Combine(wnt.m_onDestroyed, new Action(DropPendingItem));
        }

        // 0.40.302: promień okręgu stacji – połowa szerokości jej brył (rendererów bez cząstek).
        private float StationRadius()
        {
            float radius = 0f;
            try
            {
                foreach (Renderer r in GetComponentsInChildren<Renderer>())
                {
                    if (r == null || r is ParticleSystemRenderer) continue;
                    Vector3 ext = r.bounds.extents;
                    radius = Mathf.Max(radius, Mathf.Max(ext.x, ext.z));
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaRuneStationPiece.StationRadius", ex); }
            return radius > 0.05f ? radius : 1.0f;   // brak brył → bezpieczny fallback (stacja ~1 m)
        }

        /// <summary>
        /// Wypuszcza zawartość gniazda, gdy stacja ma zniknąć: przedmiot gry (Kind=2) albo zbudowany wisiorek/amulet.
        /// Wywoływane z WearNTear.m_onDestroyed, tylko u właściciela ZDO. 0.40.302: przedmiot wypada w prawo
        /// od stacji, poza jej promień + margines.
        /// </summary>
        private void DropPendingItem()
        {
            try
            {
                // Only the owner drops the item, so a destroyed station spills its content once
                // and not once per client.
                if (!Valid || !_nv.IsOwner()) return;
                PillarSockets.IStore store = Store;
                StationSocket.Pending p = StationSocket.Read(store);
                // An empty socket leaves nothing to drop.
                if (p.Empty) return;

                ItemDrop.ItemData pack;
                if (p.Kind == 2)                // przedmiot gry zapisany w gnieździe
                {
                    // A kind 2 item must deserialize; if it doesn't, the method returns before
                    // Clear, so the socket record is kept.
                    pack = MagiaEnchant.Deserialize(p.Item);
                    if (pack == null) return;
                    pack.m_equipped = false;
                    MagiaEnchant.SetCharge(pack, p.Charge);
                }
                else
                {
                    // Other kinds are rebuilt from rune, name, charge and kind, and their enchant
                    // levels come from the Item blob.
                    pack = MagiaAmulet.Build(p.Rune, p.Name, p.Charge, p.Kind);
                    MagiaEnchantLevels.Unpack(pack, p.Item);
                }
                if (pack == null) return;
                // The socket is cleared before the drop so that no later take can hand the same
                // item out again.
                StationSocket.Clear(store);
                store.SetString(ZTakeLast, "");   // ostatnie wydanie nie dotyczy już pustego gniazda
                MagiaEnchant.StripBook(pack);
                // Poza okręgiem: promień stacji + margines (DropOutside), kierunek – prawo stacji
                // (fallback +X, gdy right zdegenerowany).
                float outside = MagiaStationPanelRules.DropOutside(StationRadius());
                // Example: with DropOutside returning 1.6, the item lands 1.6 m along the
                // station's right axis and 0.5 m above its base.
                Vector3 dir = transform.right.sqrMagnitude > 0.01f ? transform.right.normalized : Vector3.right;
                Vector3 at = transform.position + dir * outside + Vector3.up * 0.5f;
                ItemDrop.DropItem(pack, 1, at, Quaternion.identity);
                DropsOnDestroy++;
                MagiaRunicznaPlugin.Log?.LogInfo("Krąg (0.40.603): stacja zniszczona – przedmiot z gniazda wypadł poza okrąg (" + outside.ToString("0.0") + " m od środka) " + at.ToString("F1"));
            }
            catch (Exception ex) { MagiaLog.Site("MagiaRuneStationPiece.DropPendingItem", ex); }
        }

        /// <summary>
        /// Destroys only the material instances this piece created; the static dot texture is
        /// shared and stays.
        /// </summary>
        private void OnDestroy()
        {
            All.Remove(this);
            if (_glowMat != null) Destroy(_glowMat);
            if (_moteMat != null) Destroy(_moteMat);
            if (_lineMat947 != null) Destroy(_lineMat947);   // 0.39.477: instancja materiału linii boku
        }

        /// <summary>Krąg lśni złotymi runami: miga, gdy zjawi się gracz, i świeci podczas pracy.
        /// Geometria: siatka blasku z modelu stacji, tekstura runy.png, przezroczysty shader, bez cienia.</summary>
        private void BuildGlow()
        {
            try
            {
                Mesh mesh = MagiaRuneStation.MakeGlowMesh(MagiaRuneStation.LoadMesh());
                Texture2D tex = MagiaPillar.LoadTexture("MagiaRuniczna.Krag.runy.png", false);
                Shader shader = FxUtil.FindTransparentShader(out _);
                // If any asset is missing, _glow stays null; Update then returns after its network
                // ticks and skips all visuals for this piece.
                if (mesh == null || tex == null || shader == null) return;

                GameObject go = new GameObject("KragRunyBlask");
                // Dziecko „KragModel" (jeśli jest), żeby obracało się razem z modelem stacji.
                Transform owner = transform.Find("KragModel");
                // Parenting under the model makes the glow follow the model's transform.
                go.transform.SetParent(owner != null ? owner : transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                _glow = go.AddComponent<MeshRenderer>();

                // Queue 3100 draws the glow after the motes, which use 3020.
                _glowMat = new Material(shader) { mainTexture = tex, renderQueue = 3100 };
                _glow.sharedMaterial = _glowMat;
                _glow.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _glow.receiveShadows = false;
                // Starts hidden; Update enables it only while _level is above 0.01.
                _glow.enabled = false;
            }
            catch (Exception e) { MagiaLog.Site("MagiaRuneStationPiece.BuildGlow", e); }
        }

        /// <summary>0.39.477 – Bok stacji: „KragBok947", „KragBokLinia947" i „KragBokOkucia947" pod „KragModel",
        /// wyszukiwane po nazwie. Materiał linii dostaje własną instancję. Brak modelu → nic.</summary>
        private void BuildBok947()
        {
            try
            {
                Transform model = transform.Find("KragModel");
                // A station without KragModel has no side parts, and every later call works on
                // null fields.
                if (model == null) return;
                _side947 = model.Find("KragBok947");
                _lineGo947 = model.Find("KragBokLinia947");
                _fit947 = model.Find("KragBokOkucia947");
                if (_lineGo947 != null)
                {
                    _lineRend947 = _lineGo947.GetComponent<MeshRenderer>();
                    if (_lineRend947 != null && _lineRend947.sharedMaterial != null)
                    {
                        // A private copy keeps the heat colour of this station's line off other
                        // stations that share the source material.
                        _lineMat947 = new Material(_lineRend947.sharedMaterial) { name = "KragBokLinia947.inst" };
                        _lineRend947.material = _lineMat947;   // instancja materiału obiektu (jak Glow)
                    }
                }
                // Applies the starting visibility with zero glow.
                TickBok947(0f);   // stan startowy
            }
            catch (Exception e) { MagiaLog.Site("MagiaRuneStationPiece.BuildBok947", e); }
        }

        /// <summary>0.39.477 – bok, linia i okucie są widoczne według MagiaKragHover945.Line947On;
        /// przy widocznej linii jej materiał dostaje ciepło z blasku run (ApplyLineHeat).</summary>
        private void TickBok947(float runeGlow)
        {
            bool on = MagiaKragHover945.Line947On;
            // SetActive is called only when the state differs, so the per-frame call costs nothing
            // while the flag is steady.
            if (_side947 != null && _side947.gameObject.activeSelf != on) _side947.gameObject.SetActive(on);
            if (_lineGo947 != null && _lineGo947.gameObject.activeSelf != on) _lineGo947.gameObject.SetActive(on);
            if (_fit947 != null && _fit947.gameObject.activeSelf != on) _fit947.gameObject.SetActive(on);
            // The heat is applied only when the line is visible and has its own material instance.
            if (!on || _lineMat947 == null) return;
            MagiaKragGeom947.ApplyLineHeat(_lineMat947, MagiaKrag947Rules.LineHeat(runeGlow, MagiaKragHover945.Heat947On));
        }

        /// <summary>0.40.15: drobiny wznoszą się lekko z płaskiego dysku u podnóża stacji; obok lekkie
        /// punktowe światło pracy (bez cienia). Tekstura: miękki 32-pikselowy puff (DotTexture).</summary>
        private void BuildMotes()
        {
            try
            {
                Shader shader = FxUtil.FindTransparentShader(out _);
                // Without a transparent shader, neither motes nor light are built, and UpdateMotes
                // skips both null fields.
                if (shader == null) return;

                GameObject mg = new GameObject("KragDrobiny");
                mg.transform.SetParent(transform, false);
                // Tuż nad płytą stacji.
                mg.transform.localPosition = new Vector3(0f, MagiaKrag945Rules.PlateY(true, 0d, 0d) + 0.02f, 0f);
                // Rotates the emitter's local plane to lie horizontal.
                mg.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);

                _motes = MagiaGraphics.Track(mg.AddComponent<ParticleSystem>());
                // Built stopped; UpdateMotes starts it when the mode becomes near or working.
                _motes.Stop();

                ParticleSystem.MainModule main = _motes.main;
                main.loop = true;
                main.playOnAwake = false;
                main.startLifetime = new ParticleSystem.MinMaxCurve(MoteLifeMin, MoteLifeMax);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.15f, MoteRise);
                main.startSize = new ParticleSystem.MinMaxCurve(MoteSizeMin, MoteSizeMax);
                main.startColor = new ParticleSystem.MinMaxGradient(MoteYellow, MoteRed);
                main.gravityModifier = 0f;            // wznoszenie czysto od startSpeed
                main.maxParticles = MoteMax;
                // World space keeps emitted motes in place when the station object moves.
                main.simulationSpace = ParticleSystemSimulationSpace.World;

                ParticleSystem.EmissionModule em = _motes.emission;
                // UpdateMotes replaces this rate when the mode changes (7/s working, 2.5/s near).
                em.rateOverTime = MoteRate;

                ParticleSystem.ShapeModule sh = _motes.shape;
                sh.shapeType = ParticleSystemShapeType.Circle;   // płaski dysk
                sh.radius = 0.25f;
                // A thickness of 1 spreads spawn points over the whole disk area.
                sh.radiusThickness = 1f;                          // rozsiewanie po powierzchni, nie z samego środka

                ParticleSystem.ColorOverLifetimeModule col = _motes.colorOverLifetime;
                col.enabled = true;
                Gradient grad = new Gradient();
                // The colour stays white over each mote's life, so the start colour sets the tint;
                // the alpha keys fade each mote in and out.
                grad.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.8f, MoteRise), new GradientAlphaKey(0f, 1f) });
                col.color = new ParticleSystem.MinMaxGradient(grad);

                ParticleSystem.NoiseModule noise = _motes.noise;
                noise.enabled = true;
                // A strength of 0.08 gives the ±8 cm drift described in the constants.
                noise.strength = 0.08f;
                noise.frequency = 0.6f;

                // Adding a ParticleSystem also adds this renderer, so the lookup finds it.
                ParticleSystemRenderer r = mg.GetComponent<ParticleSystemRenderer>();
                r.renderMode = ParticleSystemRenderMode.Billboard;
                _moteMat = new Material(shader) { name = "KragDrobina", renderQueue = 3020, mainTexture = DotTexture() };
                r.sharedMaterial = _moteMat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;

                // Żywe światło pracy – osobny lekki obiekt nad środkiem stacji, bez cienia.
                GameObject lg = new GameObject("KragSwiatlo");
                lg.transform.SetParent(transform, false);
                lg.transform.localPosition = new Vector3(0f, WorkLightIntensity, 0f);
                _workLight = MagiaGraphics.Track(lg.AddComponent<Light>());
                _workLight.type = LightType.Point;
                _workLight.range = WorkLightRange;
                // The light starts at zero and disabled; UpdateMotes ramps it and enables it above
                // 0.001.
                _workLight.intensity = 0f;
                _workLight.color = new Color(1f, WorkLightIntensity, 0.35f);   // ciepłe złoto-czerwone
                _workLight.shadows = LightShadows.None;
                _workLight.enabled = false;
            }
            catch (Exception e) { MagiaLog.Site("MagiaRuneStationPiece.BuildMotes", e); }
        }

        /// <summary>Miękki biały kafelek pixel-puff dla drobin (32 px, alfa = (1 − r/16)²).</summary>
        private static Texture2D DotTexture()
        {
            if (s_dot != null) return s_dot;
            Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, mipChain: true) { name = "KragDrobina" };
            tex.wrapMode = TextureWrapMode.Clamp;
            // Cached before filling, so every station later shares this single texture.
            s_dot = tex;
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float dist = Mathf.Clamp01(1f - Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(16f, 16f)) / 16f);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, dist * dist));
                }
            // Passing true also rebuilds the mip levels from the written pixels.
            tex.Apply(true);
            return tex;
        }

        private void UpdateMotes(bool working)
        {
            if (_motes != null)
            {
                // For example, a player arriving while idle changes mode 0 to 1: rate 2.5/s, with
                // both start colours at alpha 0.45.
                int target = MoteMode(_near, working);
                if (target != _moteMode)
                {
                    _moteMode = target;
                    ParticleSystem.EmissionModule em = _motes.emission;
                    em.rateOverTime = (target == 2) ? MoteRate : MoteRateNear;
                    ParticleSystem.MainModule main = _motes.main;
                    float a = (target == 2) ? 1f : MoteAlphaNear;
                    main.startColor = new ParticleSystem.MinMaxGradient(
                        new Color(MoteYellow.r, MoteYellow.g, MoteYellow.b, a),
                        new Color(MoteRed.r, MoteRed.g, MoteRed.b, a));
                }

                // Modes 1 and 2 emit; StopEmitting lets live motes finish their lifetime instead
                // of vanishing.
                bool emitting = target > 0;
                if (emitting && !_motes.isEmitting) _motes.Play();
                else if (!emitting && _motes.isEmitting) _motes.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }

            // Pulsowanie światła tylko podczas pracy (osadzone runy aktywne); reszta czasu – zgaszone
            if (_workLight != null)
            {
                // The step is WorkLightIntensity per second, so the light goes from 0 to 0.6 or
                // back in about 1 s.
                _workLight.intensity = Mathf.MoveTowards(_workLight.intensity, working ? WorkLightIntensity : 0f,
                    Time.deltaTime * WorkLightIntensity);
                _workLight.enabled = _workLight.intensity > 0.001f;
            }
        }

        /// <summary>Ktoś steruje tą stacją w tej chwili (jakikolwiek gracz wyrywa z niej wisiorki albo ładuje ją Eitrem).</summary>
        internal bool Working
        {
            get
            {
                // Without a valid ZDO or a ZNet instance, the station reports idle.
                if (!Valid || ZNet.instance == null) return false;
                // Every client reads the same ZDO value, so all players see the work state the
                // owner stored.
                float until = _nv.GetZDO().GetFloat(ZWorkUntil, 0f);
                return until > (float)ZNet.instance.GetTimeSeconds();
            }
        }

        /// <summary>Każdy klient ogłasza, że korzysta ze stacji; właściciel ZDO zapisuje stan, a widzi go każdy klient.</summary>
        internal void PingWork(bool on)
        {
            // on=true asks for a 4 s window, so callers must ping again to keep the station lit;
            // on=false writes 0 and ends it at once.
            if (!Valid) return;
            _nv.InvokeRPC(RpcWork, on ? 4f : 0f);
        }

        private void RPC_Work(long sender, float seconds)
        {
            // Only the owner writes the timestamp; other receivers ignore the call.
            if (!Valid || !_nv.IsOwner() || ZNet.instance == null) return;
            // Example: at network time 1000 with 4 s, the station stays working until 1004.
            float until = seconds > 0f ? (float)ZNet.instance.GetTimeSeconds() + seconds : 0f;
            _nv.GetZDO().Set(ZWorkUntil, until);
        }

        /// <summary>Runa tego, co obecnie tkwi w gnieździe stacji. 0.39.12: -1, gdy właśnie trwa
        /// zabieranie (gniazdo schowane do odpowiedzi właściciela).</summary>
        internal int PendingRune { get { return TakeHidden ? -1 : Socket.Rune; } }
        internal bool TakeHidden
        {
            // Hiding needs all three: the view valid, the 4 s window open, and the socket identity
            // still equal to the one captured in RequestTake; a different item placed meanwhile
            // shows at once.
            get { return Valid && Time.unscaledTime < _hideUntil && Store.GetInt("mr_krag_p_id", 0) == _hideId; }
        }

        internal string PendingName { get { return Socket.Name ?? ""; } }

        internal float PendingCharge { get { return Socket.Charge; } }
        internal int PendingKind { get { return Socket.Kind; } }

        /// <summary>
        /// Capacity follows the kind of the item in the socket.
        /// </summary>
        internal float PendingCap { get { return MagiaAmulet.CapacityFor(PendingKind); } }

        internal string PendingPrefab { get { return Socket.Prefab ?? ""; } }

        /// <summary>
        /// Tolerates packages that end early: no bytes left gives kind 0, and any read value is
        /// clamped to 0..5 (9 becomes 5).
        /// </summary>
        private static int ReadKind(ZPackage pkg) { return pkg.GetPos() < pkg.Size() ? Mathf.Clamp(pkg.ReadInt(), 0, 5) : 0; }
        /// <summary>
        /// Returns an empty string when the package ends before the field.
        /// </summary>
        private static string ReadBlob(ZPackage pkg) { return pkg.GetPos() < pkg.Size() ? pkg.ReadString() : ""; }

        /// <summary>0.40.05: nonce tranzakcji na końcu pakietu; pakiet starego formatu bez nonce → 0.</summary>
        private static long ReadNonce(ZPackage pkg)
        {
            // Needs 8 unread bytes for the trailing long; otherwise the package counts as
            // nonce-less (0).
            return pkg.GetPos() + 8 <= pkg.Size() ? pkg.ReadLong() : 0L;
        }

        /// <summary>
        /// Reads the last 8 bytes of the buffer, which works because every Request* method writes
        /// the nonce as its final field.
        /// </summary>
        private static long ReadNonceAt(ZPackage pkg)
        {
            byte[] a = pkg.GetArray();
            return BitConverter.ToInt64(a, a.Length - 8);
        }

        /// <summary>Gracz prosi właściciela ZDO o zrobienie wisiorka (bez Eitru i bez ulepszeń).</summary>
        internal void RequestCraft(int rune, string name)
        {
            // Kind 0 is the default for this overload.
            RequestCraft(rune, name, 0);
        }

        internal void RequestCraft(int rune, string name, int kind)
        {
            if (!Valid) return;
            ZPackage pkg = new ZPackage();
            // Field order is rune, name, kind, nonce; RPC_Craft and RPC_Refund500 read the fields
            // back in this order.
            pkg.Write(rune);
            pkg.Write(MagiaAmulet.CleanName(name));
            pkg.Write(kind);
            pkg.Write(NewNonce());                    // 0.40.05: nonce tranzakcji
            // SendPend sends at once and keeps resending until an ACK or a refund arrives.
            SendPend(Op.Craft, pkg, ReadNonceAt(pkg));
        }

        private void RPC_Craft(long sender, ZPackage pkg)
        {
            // Only the owner may craft; every other receiver ignores the request.
            if (!Valid || !_nv.IsOwner()) return;
            int rune = pkg.ReadInt();
            string name = pkg.ReadString();
            int kind = ReadKind(pkg);
            long nonce = ReadNonce(pkg);
            // Kind 2 cannot be crafted here, so it is crafted as kind 0.
            if (kind == 2) kind = 0;      // przedmiotu gry nie da się wytworzyć w stacji
            // Looks the nonce up in the owner's done list: 'c' means crafted already, 'r' means
            // refunded already.
            char done = DoneOf(nonce);
            // A repeat of a finished craft resends the stored Give package, so a lost answer does
            // not cost the player the item.
            if (done == 'c')              // ukończone: wydanie sprzed utraty ACK znów wysyłamy
            {
                bool delivered = false;
                try
                {
                    string payload;
                    // The stored package counts only if it exists and the nonce inside it equals
                    // the request's nonce.
                    if (MagiaStationTakeRules.TakeMapTryGet(_nv.GetZDO().GetString(ZCraftMap, ""), nonce, out payload)
                        && !string.IsNullOrEmpty(payload)
                        && ReadGiveNonce(new ZPackage(Convert.FromBase64String(payload))) == nonce)
                    {
                        _nv.InvokeRPC(sender, RpcGive, new ZPackage(Convert.FromBase64String(payload)));
                        delivered = true;
                    }
                }
                catch (Exception ex) { MagiaLog.Site("MagiaRuneStationPiece.CraftResend", ex); }
                // ACK tylko po udanej ponownej dostawie; bez dostawy ACK byłby fałszywym „odebrano" (0.42.125)
                if (MagiaStationPendingRules.CraftRepeatAck818(MagiaTx.StationAckAfterDelivery, delivered))
                    _nv.InvokeRPC(sender, RpcAck, nonce);
                return;
            }
            // A repeat of a refunded request gets the refund message again, and the client handles
            // it once in RPC_Refund500.
            if (done == 'r') { SendRefund500(sender, nonce, rune, kind); return; }
            PillarSockets.IStore store = Store;
            // A negative rune means a plain item with no rune; other runes are clamped into the
            // byte range before the check (300 becomes 255).
            bool clean = rune < 0, runeOk = clean || MagiaAmulet.Craftable((MagiaRuneId)(byte)Mathf.Clamp(rune, 0, 255));
            // Gdy tworzenie jest niedozwolone (gniazdo zajęte, runa lub rodzaj niedostępne),
            // materiały wracają do gracza.
            if (!MagiaStationCraftGateRules812.MayCraft(
                    StationSocket.Occupied(store), runeOk, MagiaAmulet.CraftableKindNow(kind)))
            {
                MagiaRunicznaPlugin.Log?.LogInfo("Krag (0.40.812): Tworz odrzucone nonce=" + nonce +
                    " runa=" + rune + " runaOk=" + runeOk + " rodzajOk=" +
                    MagiaAmulet.CraftableKindNow(kind) + " – zwrot materiałów");
                // The refund goes out and 'r' is recorded without an ACK; the client drops its
                // pending entry in RPC_Refund500.
                SendRefund500(sender, nonce, rune, kind);
                Done(sender, nonce, 'r', ack: false);
                return;
            }
            // Layout matches RPC_Give's read order: rune, name, charge (0), kind, blob, nonce.
            ZPackage give = new ZPackage();
            give.Write(runeOk ? rune : -1);
            give.Write(name);
            give.Write(0f);
            give.Write(kind);
            // A clean craft gets an empty level blob; a runed craft gets the starting levels
            // packed for that rune.
            give.Write(clean ? "" : MagiaEnchantLevels.PackNew(rune));   // bez Eitru/upgrade – sam stan 0
            give.Write(nonce);
            try
            {
                ZDO z = _nv.GetZDO();
                // The package is saved under its nonce in the craft map so that a repeated request
                // can be answered with identical bytes.
                z.Set(ZCraftMap, MagiaStationTakeRules.TakeMapPut(z.GetString(ZCraftMap, ""), nonce, Convert.ToBase64String(give.GetArray()), 8));
            }
            catch (Exception ex) { MagiaLog.Site("MagiaRuneStationPiece.CraftMap", ex); }
            // Done runs before the send, so a retry that arrives meanwhile already sees 'c' and
            // resends rather than crafting twice.
            Done(sender, nonce, 'c', MagiaStationRules.TakeAckAtOwner(MagiaTx.StationAckAfterDelivery));   // 0.42.125: ACK dopiero po udanej dostawie
            _nv.InvokeRPC(sender, RpcGive, give);
            MagiaRunicznaPlugin.Log?.LogInfo("Krag (0.40.806): Tworz -> Daj do plecaka nonce="
                + nonce + " kind=" + kind);
        }

        private void RPC_Refund(long sender, int rune)   // starszy format – nonce nie ma, bez zwrotu
        {
            // świadomie bez efektu ubocznego: uszkodzony klient nie wywołuje wypłaty materiałów
        }

        /// <summary>Gracz prosi właściciela stacji, żeby oddał to, co w niej siedzi.</summary>
        internal void RequestTake()
        {
            // The int 0 and empty string pad the layout to the put and craft shape; RPC_Take2
            // reads and discards them.
            if (!Valid) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(0);
            pkg.Write("");
            pkg.Write(NewNonce());                    // 0.40.05: nonce tranzakcji
            // Captures the current socket identity and opens a 4 s window, during which TakeHidden
            // shows the socket empty locally.
            _hideId = Store.GetInt("mr_krag_p_id", 0);          // 0.39.12: chowamy DOKŁADNIE to gniazdo,
            _hideUntil = Time.unscaledTime + TakeHideSec;       // na czas zanim owner wyśle, co tam siedzi
            long ownerTk = _nv.GetZDO().GetOwner();
            long meTk = ZNet.GetUID();
            TakesSent++;
            MagiaRunicznaPlugin.Log?.LogInfo("Krąg (0.40.603): Zabierz → właściciel " + ownerTk
                + (ownerTk == meTk ? " (ja)" : " (ja " + meTk + ")"));
            // The nonce is read back from the package tail so that the pending entry and the
            // request carry the same value.
            SendPend(Op.Take, pkg, ReadNonceAt(pkg));
        }

        private void RPC_Take2(long sender, ZPackage req)   // 0.41.35: zabieranie z nonce
        {
            // Only the owner serves takes.
            if (!Valid || !_nv.IsOwner()) return;
            req.ReadInt(); req.ReadString();
            long nonce = ReadNonce(req);
            // A take without a nonce gets no answer at all.
            if (nonce == 0L) return;
            ZDO z = _nv.GetZDO();
            string map = z.GetString(ZTakeMap, "");
            // 't' means this take was already served; the saved package is resent and the socket
            // stays untouched.
            if (DoneOf(nonce) == 't')
            {
                // 0.42.126: ACK dopiero po udanej ponownej dostawie.
                bool delivered = false;
                string lastPkgSaved = null;
                // Looks in the per-nonce take map first, then falls back to the single last-take
                // string.
                if (!MagiaStationTakeRules.TakeMapTryGet(map, nonce, out lastPkgSaved))
                {
                    string last2 = z.GetString(ZTakeLast, "");
                    if (last2.Length > 0) lastPkgSaved = last2;
                }
                if (!string.IsNullOrEmpty(lastPkgSaved))
                {
                    try
                    {
                        // Resends only when the saved package carries this exact nonce, so a stale
                        // last-take entry cannot reach another request.
                        if (ReadGiveNonce(new ZPackage(Convert.FromBase64String(lastPkgSaved))) == nonce)
                        {
                            _nv.InvokeRPC(sender, RpcGive, new ZPackage(Convert.FromBase64String(lastPkgSaved)));
                            delivered = true;
                        }
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaRuneStationPiece.TakeResend", ex); }
                }
                if (MagiaStationRules.TakeRepeatAck(MagiaTx.StationAckAfterDelivery, delivered))
                    _nv.InvokeRPC(sender, RpcAck, nonce);
                return;
            }
            PillarSockets.IStore store = Store;
            StationSocket.Pending p = StationSocket.Read(store);
            // An empty socket, or a charge that CanTake rejects, gets a bare ACK: the client drops
            // its pending entry and receives nothing, and its hiding ends after 4 s.
            if (p.Empty || !CanTake(p.Charge))
            {
                _nv.InvokeRPC(sender, RpcAck, nonce);
                return;
            }
            ZPackage give = new ZPackage();
            // Same field order as the craft package, so RPC_Give and ReadGiveNonce read both
            // alike.
            give.Write(p.Rune); give.Write(p.Name); give.Write(p.Charge);
            give.Write(p.Kind);
            give.Write(p.Item);
            give.Write(nonce);
            // Saved in both stores before the socket is cleared, so a repeat can still be served
            // after the item is gone.
            string pkg = Convert.ToBase64String(give.GetArray());
            z.Set(ZTakeLast, pkg);
            z.Set(ZTakeMap, MagiaStationTakeRules.TakeMapPut(map, nonce, pkg, 8));
            StationSocket.Clear(store);
            // The done mark is written before sending, so a duplicate request that arrives later
            // takes the resend branch.
            Done(sender, nonce, 't', MagiaStationRules.TakeAckAtOwner(MagiaTx.StationAckAfterDelivery));   // 0.42.126: ACK dopiero po udanej dostawie
            _nv.InvokeRPC(sender, RpcGive, give);
        }

        //    (0.40.05): nonce zapisanego wydania – czytany za polami pakietu RPC_Give.
        private static long ReadGiveNonce(ZPackage p)
        {
            // Skips the fields in RPC_Give order (rune, name, charge, kind, blob) to reach the
            // trailing nonce.
            p.ReadInt(); p.ReadString(); p.ReadSingle(); ReadKind(p); ReadBlob(p);
            return ReadNonce(p);
        }

        private void RPC_Take(long sender)   // starszy brak nonce – bez dostawy
        {
            // Logged at most once every 30 s, whatever the number of calls.
            MagiaLog.Throttled("stacja.stary.odbior", "Krąg: odbiór wymaga aktualnej wersji Magii Runicznej u obu graczy.", 30f,
                LogLevel.Warning);
        }

        private void RPC_Give(long sender, ZPackage pkg)
        {
            // Runs on the requesting client; without a local player the package is ignored.
            Player p = Player.m_localPlayer;
            if (p == null || pkg == null) return;
            int rune = pkg.ReadInt();
            string name = pkg.ReadString();
            float eitr = pkg.ReadSingle();
            int kind = ReadKind(pkg);
            string blob = ReadBlob(pkg);
            long nonce = ReadNonce(pkg);
            // Accepted only while this client has a pending entry with this nonce that was sent to
            // this sender.
            if (!ExpectedGive(sender, nonce)) return;   // nieoczekiwane wydanie – bez dostawy
            // Rejects a NaN, infinite or negative charge before anything is built.
            if (!MagiaTx.Finite(eitr) || eitr < 0f) return;

            ItemDrop.ItemData it = kind == 2
                ? MagiaEnchant.Deserialize(blob)
                : MagiaAmulet.Build(rune, name, eitr, kind);
            // 0.42.125: bez zbudowanego przedmiotu nie oznaczamy dostawy.
            if (!MagiaStationTakeRules.MayMarkGive(it != null)) return;
            // Read before RPC_Ack below removes the pending entry, which GiveIsReturn needs to
            // tell a returned put from a take or craft.
            bool ret = GiveIsReturn(nonce);
            // A second package with the same nonce is only acked again, so a resent Give never
            // adds a second item.
            if (!FirstGive(nonce))   // powielone wydanie – ponowiony ACK, bez dubla
            {
                RPC_Ack(sender, nonce);
                GiveDuplicates++;
                return;
            }
            if (kind == 2)
            {
                it.m_equipped = false; MagiaEnchant.SetCharge(it, eitr);
            }
            else
            {
                MagiaEnchantLevels.Unpack(it, blob);
            }
            MagiaEnchant.StripBook(it);

            Inventory inv = p.GetInventory();
            // Counts as added only when the item can be added, is added, and can then be found in
            // the inventory.
            bool added = inv != null && inv.CanAddItem(it, 1) && inv.AddItem(it) && inv.ContainsItem(it);
            Vector3 dropAt = p.transform.position - p.transform.forward * 0.8f + Vector3.up * 0.3f;   // 0.38.08: za plecami
            // If the ground drop also fails, the nonce is forgotten and no ACK is sent, so the
            // owner's resend can be accepted later.
            if (!added && ItemDrop.DropItem(it, 1, dropAt, Quaternion.identity) == null) { s_given.Remove(nonce); return; }  // 0.42.126: porażka – wydanie można przyjąć ponownie
            // A local call: removes this client's pending entry for the nonce.
            RPC_Ack(sender, nonce);
            if (!ret) TakesDone++;
            // Ends socket hiding at once, since the item has arrived.
            _hideUntil = -1f;   // 0.39.12: dostawa zdjęła to, co chowaliśmy – stacja wraca do stanu u właściciela
            try { if (added) p.m_pickupEffects?.Create(p.transform.position, Quaternion.identity); }
            catch (Exception ex) { MagiaLog.Site("MagiaRuneStationPiece.GiveFx", ex); }
            // Kind 1, kind 3 or ring kinds, and kind 2 get their own labels; any other kind is
            // labelled as an amulet.
            string kindName = kind == 1 ? "wisior" : kind == 3 || MagiaRingRules.IsRing(kind) ? MagiaAmulet.KindName(kind).ToLowerInvariant() : kind == 2 ? "przedmiot" : "amulet";
            string label = name.Length > 0 ? name : kindName;
            MagiaRunicznaPlugin.Log?.LogInfo("Krąg (0.40.603): " + (ret ? "zwrot z zajętego gniazda" : "odbiór") + " „" + label + "” → " + (added ? "plecak" : "ziemia (plecak pełny) " + dropAt.ToString("F1")));
            // Message priority: full backpack first, then return from an occupied socket, then a
            // plain take.
            string hint = !added
                ? "Plecak pełny – „" + label + "” leży na ziemi"
                : ret ? "Gniazdo zajęte – zwrócono „" + label + "”" : "Zabrano „" + label + "”";
            MagiaRuneStationPanel.Hint(p, hint);
            try
            {
                p.Message(MessageHud.MessageType.Center, hint);
                if (added) p.Message(MessageHud.MessageType.TopLeft, "$msg_added " + it.m_shared.m_name, 1, it.GetIcon());
            }
            catch (Exception ex) { MagiaLog.Site("MagiaRuneStationPiece.GiveMsg", ex); }
        }

        /// <summary>Czy da się zdjąć z gniazda: amulet wygasły nadal wraca do właściciela (0.38.17).</summary>
        internal static bool CanTake(float charge) { return charge >= 0f; }

        /// <summary>Gracz wkłada swój wisiorek / amulet / przedmiot do gniazda stacji.</summary>
        internal void RequestPut(int rune, string name, float charge) { RequestPut(rune, name, charge, 0); }

        internal void RequestPut(int rune, string name, float charge, int kind)
        {
            RequestPut(rune, name, charge, kind, "", "");
        }

        internal void RequestPut(int rune, string name, float charge, int kind, string blob, string prefab)
        {
            if (!Valid) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(rune);
            // Names are cut to 60 characters for kind 2 and 40 otherwise; RPC_Put applies the same
            // limits again.
            pkg.Write(MagiaAmulet.CleanName(name, kind == 2 ? 60 : 40));
            // Charge is clamped to the kind's capacity; if CapacityFor(kind) were 100, a charge of
            // 150 would be sent as 100.
            pkg.Write(Mathf.Clamp(charge, 0f, MagiaAmulet.CapacityFor(kind)));
            pkg.Write(kind);
            pkg.Write(blob ?? "");
            pkg.Write(prefab ?? "");
            pkg.Write(NewNonce());                        // 0.40.05: nonce tranzakcji
            // Field order is rune, name, charge, kind, blob, prefab, nonce; RPC_Put and Fallback
            // read it back in this order.
            SendPend(Op.Put, pkg, ReadNonceAt(pkg));
        }

        private void RPC_Put(long sender, ZPackage pkg)
        {
            // Only the owner writes the socket.
            if (!Valid || !_nv.IsOwner()) return;
            int rune = pkg.ReadInt();
            string name = pkg.ReadString();
            float eitr = pkg.ReadSingle();
            int kind = ReadKind(pkg);
            string blob = ReadBlob(pkg);
            string prefab = ReadBlob(pkg);
            long nonce = ReadNonce(pkg);
            // Rejects a bad charge and any package without a nonce.
            if (!MagiaTx.Finite(eitr) || eitr < 0f || nonce == 0L) return;
            name = MagiaAmulet.CleanName(name, kind == 2 ? 60 : 40);
            eitr = Mathf.Clamp(eitr, 0f, MagiaAmulet.CapacityFor(kind));
            char done = DoneOf(nonce);
            // 'p' means already placed: only the ACK is repeated, so the item is never written
            // twice.
            if (done == 'p') { _nv.InvokeRPC(sender, RpcAck, nonce); return; }
            PillarSockets.IStore store = Store;
            // A kind 2 item with this prefab is always sent back instead of being socketed.
            bool mechanicalRuneMap = kind == 2 && string.Equals(prefab, "MagiaRuniczna_KsiegaRun",
                StringComparison.OrdinalIgnoreCase);
            // Existing socket content is never replaced: a repeat of a returned put, the prefab
            // case above, or an occupied socket all send the item back.
            if (done == 'r' || mechanicalRuneMap || StationSocket.Occupied(store))   // 0.38.08: nigdy nie spychaj tego, co było w gnieździe
            {
                // The return package keeps the request's nonce, so the client's GiveIsReturn finds
                // its Put entry and reports a return; the prefab is not sent.
                ZPackage ret = new ZPackage();   // zwrot wkładanego przedmiotu
                ret.Write(rune); ret.Write(name); ret.Write(eitr); ret.Write(kind);
                ret.Write(blob); ret.Write(nonce);
                _nv.InvokeRPC(sender, RpcGive, ret);
                // The first return records 'r'; whether it also acks comes from
                // MagiaStationRules.ReturnAckAtOwner.
                if (done != 'r') Done(sender, nonce, 'r', MagiaStationRules.ReturnAckAtOwner(MagiaTx.StationAckAfterDelivery));  // 0.42.126: ACK oddania dopiero po udanej dostawie
                else if (MagiaStationRules.ReturnRepeatAck(MagiaTx.StationAckAfterDelivery))
                    _nv.InvokeRPC(sender, RpcAck, nonce);
                return;
            }
            // Stores the cleaned name and clamped charge, not the values as received.
            StationSocket.Write(store, new StationSocket.Pending
            {
                Rune = rune, Name = name, Charge = eitr, Kind = kind, Item = blob, Prefab = prefab
            });
            // Records 'p' and acks at once, since nothing has to be delivered back.
            Done(sender, nonce, 'p', true);
        }

        internal bool Charging { get { return Valid && MagiaAmuletCharge.Charging(_nv.GetZDO()); } }

        internal void AddGebo(float amount)
        {
            // Non-positive amounts are ignored.
            if (!Valid || amount <= 0f) return;
            // On the owner this applies directly with sender 0, which RPC_Gebo treats as a local
            // call.
            if (_nv.IsOwner()) { RPC_Gebo(0, amount); return; }
            _nv.InvokeRPC(_nv.GetZDO().GetOwner(), RpcGebo, amount);
        }

        /// <summary>
        /// Returns the amount StationSocket.AddCharge actually accepted; only a gebo source with a
        /// positive result marks the ZDO through MagiaAmuletCharge.Mark.
        /// </summary>
        private float AddToSocket(float amount, bool fromGebo)
        {
            if (!Valid || !_nv.IsOwner() || amount <= 0f) return 0f;
            float added = StationSocket.AddCharge(Store, amount);
            if (fromGebo && added > 0f) MagiaAmuletCharge.Mark(_nv.GetZDO());
            return added;
        }

        private void RPC_Gebo(long sender, float amount)
        {
            // Local means sender 0 on the owning instance, that is, a call from AddGebo or
            // GeboTick rather than from the network.
            bool local = sender == 0L && _nv != null && _nv.IsOwner();
            // MagiaStationLegacyChargeRules decides first; a rejection is logged at most every 10
            // s.
            if (!MagiaStationLegacyChargeRules.AcceptGeboRpc(sender, amount, local)) { MagiaLog.Throttled("station.legacy.gebo", "Station772: MR_KragGebo rejected amount=" + amount, 10f, LogLevel.Warning); return; }
            if (!Valid || !_nv.IsOwner() || amount <= 0f || !MagiaTx.Finite(amount)) return;
            AddToSocket(amount, fromGebo: true);
        }

        /// <summary>0.41.02: co ~0,5 s właściciel stacji dokarmia zajęte gniazdo krokiem z MagiaChargeable.GeboStep.</summary>
        private void GeboTick()
        {
            // Runs at most every 0.5 s of game time.
            if (Time.time < _geboAt) return;
            _geboAt = Time.time + 0.5f;
            if (!Valid || !_nv.IsOwner()) return;
            StationSocket.Pending p = StationSocket.Read(Store);
            if (p.Empty) return;                                            // puste gniazdo
            float want = p.Charge;
            // The step size comes from MagiaChargeable.GeboStep, given the station position,
            // current charge, socket capacity and the 0.5 s interval.
            float take = MagiaChargeable.GeboStep(transform.position, want, p.Cap, 0.5f);  // 0.42.136
            if (take > 0f) AddToSocket(take, fromGebo: true);
        }

        /// <summary>Gracz prosi właściciela, żeby przeniósł Eitr do gniazda stacji.</summary>
        internal void RequestCharge(float amount)
        {
            // Pays the full amount with no gebo share and targets the current socket identity.
            RequestCharge(amount, 0f, PendingId);
        }

        internal void RequestCharge(float pay, float gebo, int id)
        {
            // ZDOID.None as the source means any gebo share returned later goes back to the
            // station's gebo feed.
            RequestCharge500(pay, gebo, id, ZDOID.None);
        }

        /// <summary>Bieżąca tożsamość zawartości gniazda (0, gdy stacja nieważna).</summary>
        internal int PendingId { get { return Valid ? Store.GetInt("mr_krag_p_id", 0) : 0; } }

        /// <summary>
        /// The player gets back at most what they paid: pay 10, gebo 5, added 12 gives 3; added 0
        /// gives 15, clamped to 10.
        /// </summary>
        internal static float EitrBack(float pay, float gebo, float added) { return Mathf.Clamp(pay + gebo - added, 0f, pay); }

        private void RPC_Charge2(long sender, float pay, float gebo, int id)
        {
            // MagiaStationLegacyChargeRules decides whether this handler runs; a result of 0 or
            // less is logged at most every 10 s and ignored.
            if (MagiaStationLegacyChargeRules.ApplyLegacyCharge2_NEW(pay, gebo) <= 0f) { MagiaLog.Throttled("station.legacy.laduj2", "Station772: MR_KragLaduj2 rejected (use Charge480)", 10f, LogLevel.Warning); return; }
            if (!Valid || !_nv.IsOwner() || pay < 0f || gebo < 0f || pay + gebo <= 0f || !MagiaTx.Finite(pay) || !MagiaTx.Finite(gebo)) return;
            // Charges only when the socket still holds the item the request targeted; otherwise
            // nothing is added and everything comes back.
            float added = StationSocket.IdMatches(id, Store.GetInt("mr_krag_p_id", 0)) ? AddToSocket(pay + gebo, fromGebo: false) : 0f;
            float back = EitrBack(pay, gebo, added);   // maks. tyle, ile gracz zapłacił
            float geboBack = GeboBack(pay, gebo, added);
            if (back > 0.01f || geboBack > 0.01f) _nv.InvokeRPC(sender, RpcEitrBack2, back, geboBack);
        }

        /// <summary>
        /// Equals gebo minus added, clamped to 0..gebo: pay 10, gebo 5, added 2 gives 3; added 12
        /// gives 0.
        /// </summary>
        internal static float GeboBack(float pay, float gebo, float added) { return Mathf.Clamp(pay + gebo - added - pay, 0f, gebo); }

        private void RPC_EitrBack2(long sender, float back, float geboBack)
        {
            // Acts only while _receivingReceipt500 is set and the sender owns the view.
            if (!_receivingReceipt500 || !MagiaPeerIdentity.OwnsView(sender, _nv)) return;
            RPC_EitrBack(sender, back);
            if (geboBack <= 0.01f || !MagiaTx.Finite(geboBack) || Player.m_localPlayer == null) return;
            try { RuneOfGebo.GeboFeed.ReturnForStation(transform.position, geboBack); }
            catch (Exception ex) { MagiaLog.Site("MagiaRuneStationPiece.GeboBack", ex); }
        }

        /// <summary>
        /// The same two guards apply; RPC_Back480 sets the flag around its call to this handler.
        /// </summary>
        private void RPC_EitrBack(long sender, float back)
        {
            if (!_receivingReceipt500 || !MagiaPeerIdentity.OwnsView(sender, _nv)) return;
            Player p = Player.m_localPlayer;
            if (p == null || back <= 0f || !MagiaTx.Finite(back)) return;
            // Skipped when MagiaStationFlow.On is set.
            if (MagiaStationFlow.On) return;
            // At most 1000 per receipt goes into the player's personal store.
            MagiaEnergy.GainRaw(p, Mathf.Min(back, 1000f));   // do osobistego magazynu, nie do broni
        }

        private void RPC_Charge(long sender, float amount)
        {
            // Same gate pattern as RPC_Charge2, through
            // MagiaStationLegacyChargeRules.ApplyLegacyCharge_NEW.
            if (MagiaStationLegacyChargeRules.ApplyLegacyCharge_NEW(amount) <= 0f) { MagiaLog.Throttled("station.legacy.laduj", "Station772: MR_KragLaduj rejected (use Charge480)", 10f, LogLevel.Warning); return; }
            if (!Valid || !_nv.IsOwner() || amount <= 0f || !MagiaTx.Finite(amount)) return;
            AddToSocket(amount, fromGebo: false);
        }

        /// <summary>
        /// BackQueue480 holds owner replies as "seq,player,base64" entries joined by ';';
        /// BackIdentity480 is a random per-station id that keys the player's receipt list in
        /// m_customData.
        /// </summary>
        private const string BackQueue480 = "mr_station_replies480", BackIdentity480 = "mr_station_identity480";
        /// <summary>
        /// Unscaled time of the owner's next reply broadcast.
        /// </summary>
        private float _replyAt480;
        /// <summary>
        /// Raised only inside RPC_Back480; the Eitr-return handlers check it before acting.
        /// </summary>
        private bool _receivingReceipt500;

        internal static float GlowLevel(bool near, bool working, float flash)
        {
            return MagiaKrag945Rules.GlowLevel(near, working, flash, MagiaKragHover945.IdleGlowOn);
        }

        private void Update()
        {
            // Network work runs before the _glow check, so a station with no glow still retries
            // and serves charge replies.
            SupplyReplyTick();
            try { GeboTick(); }
            catch (Exception e) { MagiaLog.Site("MagiaRuneStationPiece.GeboTick", e); }
            if (_glow == null) return;

            if (Time.time >= _checkAt)
            {
                _checkAt = Time.time + 0.25f;
                bool near = false;
                try
                {
                    // 16 is 4 m squared, so any living player within 4 m counts as near.
                    foreach (Player p in Player.GetAllPlayers())
                        if (p != null && !p.IsDead() && (p.transform.position - transform.position).sqrMagnitude < 16f)
                        { near = true; break; }
                }
                catch (Exception e) { MagiaLog.Site("MagiaRuneStationPiece.Update#1", e); }
                // The flash fires only on the false-to-true edge, not on every scan.
                if (near && !_near) _flash = 0.7f;
                _near = near;
            }
            _flash = Mathf.Max(0f, _flash - Time.deltaTime * 0.8f);

            bool working = Working;
            UpdateMotes(working);
            float target = GlowLevel(_near, working, _flash);
            // Scales the target between 0.7 and 1.0 with a period of about 2.1 s (2π/3).
            if (working) target *= 0.85f + 0.15f * Mathf.Sin(Time.time * 3f);   // „oddycha", gdy ktoś z niej korzysta

            // At 2.5 per second, going from 0 to full glow takes 0.4 s.
            _level = Mathf.MoveTowards(_level, target, Time.deltaTime * 2.5f);
            _glow.enabled = _level > 0.01f;
            if (_glow.enabled) _glowMat.color = new Color(1f, 0.78f, 0.35f, _level);
            try { TickBok947(_level); }
            catch (Exception e) { MagiaLog.Site("MagiaRuneStationPiece.TickBok947", e); }
        }

        // ── Hoverable / Interactable ──────────────────────────────
        /// <summary>Krąg: opis i klawisz otwarcia panelu stacji.</summary>
        public string GetHoverText()
        {
            // $KEY_Use is a localisation token; if Localize fails, the text is returned without
            // localisation.
            string text = MagiaHintDedup.Strip("Krąg runiczny\n[<color=yellow><b>$KEY_Use</b></color>] Otwórz");
            try { return Localization.instance != null ? Localization.instance.Localize(text) : text; }
            catch (Exception e) { MagiaLog.Site("MagiaRuneStationPiece.GetHoverText", e); return text; }
        }

        public string GetHoverName() { return "Krąg runiczny"; }
        public float GetHoverOffset() { return 0f; }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player's single press opens the panel; holding the key and other
            // users are refused.
            if (hold || user == null || user != Player.m_localPlayer) return false;
            MagiaRuneStationPanel.Open(this);
            return true;
        }
        /// <summary>
        /// Using an item directly on the piece is always refused.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        // ── trwałość: wysyłka z ponawianiem ────────────
        // Każda wysyłka dostaje nonce i jest ponawiana co RetrySec s do RetryMax prób; właściciel ZDO
        // zapisuje wykonanie (DONE) i odsyła ACK. Po wyczerpaniu prób klient cofa operację u siebie,
        // o ile właściciel nie zapisał już jej wykonania.

        /// <summary>Liczba oczekujących tranzakcji (do diagnostyki testów).</summary>
        internal static int PendingCount { get { return s_pend.Count; } }

        /// <summary>Nonce tranzakcji stacji: losowa część XOR znacznik czasu, nigdy 0.</summary>
        internal static long NewNonce()
        {
            // A random value from 1 to int.MaxValue, shifted 31 bits and XORed with UTC ticks; a
            // result of 0 becomes 1, because 0 means "no nonce" everywhere else.
            long r = ((long)UnityEngine.Random.Range(1, int.MaxValue) << 31) ^ DateTime.UtcNow.Ticks;
            return r != 0 ? r : 1;
        }

        /// <summary>
        /// Done entries are kept per nonce with a marker character; DoneKeep (64) is passed as the
        /// number to keep.
        /// </summary>
        internal static string DoneAdd(string list, long nonce, char k) { return MagiaTxRules.DoneAdd(list, nonce, k, DoneKeep); }
        internal static char DoneFind(string list, long nonce) { return MagiaTxRules.DoneFind(list, nonce); }
        internal static bool RetryDue(float sentAt, float now) { return MagiaTxRules.RetryDue(sentAt, now, RetrySec); }
        /// <summary>
        /// With RetryMax 10 and RetrySec 3, a request gives up roughly 30 s after its first send.
        /// </summary>
        internal static bool GiveUp(int tries) { return tries >= RetryMax; }

        /// <summary>
        /// One in-flight request: the packed body is resent unchanged, At is the last send time,
        /// and Tries counts sends including the first.
        /// </summary>
        private sealed class Pend
        {
            public MagiaRuneStationPiece St;
            public Op Op;
            public long Nonce;
            public byte[] Pkg;
            public float At;
            public int Tries;
            public long PlayerId;                   // 0.39.60: tylko oczekiwania tego gracza (rozłączenie = brak ponowienia)
            /// <summary>
            /// Every owner the request was sent to; ACKs, Gives and refunds are accepted from any
            /// of them, so a change of owner mid-request still completes.
            /// </summary>
            public readonly HashSet<long> Owners = new HashSet<long>();   // właściciele, z którymi gadaliśmy
        }

        /// <summary>
        /// Send maps these to RpcPut, RpcCraft and RpcTake2.
        /// </summary>
        internal enum Op { Put = 0, Craft = 1, Take = 2 }

        /// <summary>
        /// Static and shared by all stations; Runner.Update ticks it only while it holds entries.
        /// </summary>
        private static readonly List<Pend> s_pend = new List<Pend>();
        /// <summary>
        /// Nonces of accepted Gives, with a FIFO that caps the set at DoneKeep entries.
        /// </summary>
        private static readonly HashSet<long> s_given = new HashSet<long>();   // przyjęte wydania
        private static readonly Queue<long> s_givenOrder = new Queue<long>();
        /// <summary>
        /// Charge requests of this station, resent every second until RPC_Back480 removes them.
        /// </summary>
        private readonly List<ChargeRequest500> _requests500 = new List<ChargeRequest500>();
        internal const float RetrySec = 3f;
        internal const int RetryMax = 10;
        internal const int DoneKeep = 64;
        internal const string RpcAck = "MR_KragAck";
        internal const string ZDone = "mr_krag_done";
        internal const string ZTakeLast = "mr_krag_take_last";
        internal const string ZTakeMap = "mr_krag_take_map", ZCraftMap = "mr_krag_craft_map";  // wydania v2 odporne na wyprzedzanie DONE
        /// <summary>
        /// The hidden runner object, created once by EnsureRunner.
        /// </summary>
        private static GameObject s_runner;

        /// <summary>
        /// Payload is the packed charge request; Next is the unscaled time of its next resend.
        /// </summary>
        private sealed class ChargeRequest500
        {
            internal long Seq;
            internal Player Player;
            internal byte[] Payload;
            internal float Next;
        }

        private sealed class Reply480 { internal long Seq, Player; internal string Payload; }

        private void SendPend(Op op, ZPackage body, long nonce)
        {
            // Player id 0 when there is no local player; the entry then matches only while no
            // player is present.
            long me = 0;
            try { Player p = Player.m_localPlayer; if (p != null) me = p.GetPlayerID(); } catch (Exception e) { MagiaLog.Site("Pend.PlayerId", e); }
            Pend pend = new Pend { St = this, Op = op, Nonce = nonce, PlayerId = me, Pkg = body.GetArray(),
                                   At = Time.unscaledTime, Tries = 1 };
            s_pend.Add(pend);
            Send(pend);
            // The runner is created lazily on the first request.
            EnsureRunner();
        }

        private static void Send(Pend p)
        {
            // A gone or invalid station is skipped, but the entry stays, so Tick can still count
            // tries and give up.
            if (p.St == null || !p.St.Valid) return;   // stacji nie ma – nie ponawiamy w próżnię
            long me = 0;
            try { Player pl = Player.m_localPlayer; if (pl != null) me = pl.GetPlayerID(); } catch (Exception e) { MagiaLog.Site("Pend.Send.me", e); }
            // An entry made under another character is not sent by this one.
            if (!MagiaStationPendingRules.SamePlayer(p.PlayerId, me)) return;   // oczekiwanie innego gracza
            long owner = p.St._nv.GetZDO().GetOwner();
            // With no owner, this attempt is skipped and Tick tries again on the next retry.
            if (owner == 0L)
            {
                MagiaRunicznaPlugin.Log?.LogWarning("Krąg (0.40.603): stacja bez właściciela – " + p.Op
                    + " czeka na powtórkę");
                return;
            }
            // The owner is recorded before sending, so its reply passes the Owners checks.
            p.Owners.Add(owner);
            ZPackage pkg = new ZPackage(p.Pkg);
            string rpc = p.Op == Op.Put ? RpcPut : p.Op == Op.Craft ? RpcCraft : RpcTake2;
            p.St._nv.InvokeRPC(owner, rpc, pkg);
        }

        private void RPC_Ack(long sender, long nonce)
        {
            long me = 0;
            try { Player p = Player.m_localPlayer; if (p != null) me = p.GetPlayerID(); } catch (Exception e) { MagiaLog.Site("Pend.Ack.me", e); }
            // Walks backwards so that RemoveAt keeps the remaining indices valid.
            for (int i = s_pend.Count - 1; i >= 0; i--)
                if (s_pend[i].St == this && s_pend[i].Nonce == nonce && MagiaStationPendingRules.SamePlayer(s_pend[i].PlayerId, me) && s_pend[i].Owners.Contains(sender))
                    s_pend.RemoveAt(i);
        }

        private bool ExpectedGive(long sender, long nonce)
        {
            // A Give without a nonce is never expected.
            if (nonce == 0) return false;
            foreach (Pend p in s_pend)
                if (p.St == this && p.Nonce == nonce
                    && (p.Op == Op.Take || p.Op == Op.Put || p.Op == Op.Craft)
                    && MagiaStationPendingRules.SamePlayer(p.PlayerId, Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L)
                    && p.Owners.Contains(sender)) return true;
            return false;
        }

        private bool GiveIsReturn(long nonce)
        {
            // A Give for a Put means the owner sent the item back; for Craft or Take it is a
            // delivery.
            foreach (Pend p in s_pend)
                if (p.St == this && p.Nonce == nonce) return p.Op == Op.Put;
            return false;
        }

        private void RPC_Refund500(long sender, ZPackage pkg)
        {
            if (pkg == null) return;
            // Payload order is nonce then packed rune/kind, as SendRefund500 writes it.
            long nonce = pkg.ReadLong();
            int packed = pkg.ReadInt();
            for (int i = s_pend.Count - 1; i >= 0; i--)
            {
                Pend p = s_pend[i];
                // Only a Craft entry of this station, this nonce and this player, sent to this
                // sender, qualifies.
                if (p.St != this || p.Op != Op.Craft || p.Nonce != nonce
                    || !MagiaStationPendingRules.SamePlayer(p.PlayerId, Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L)
                    || !p.Owners.Contains(sender)) continue;
                ZPackage original = new ZPackage(p.Pkg);
                // Reads the original craft body in its order: rune, name (skipped), kind.
                int rune = original.ReadInt(); original.ReadString(); int kind = ReadKind(original);
                // The packed rune/kind must match what this client asked for, so the refund
                // returns the recipe that was paid; on a mismatch the entry stays.
                if (packed != MagiaAmulet.PackRuneKind(rune, kind)) return;
                MagiaAmulet.Refund(Player.m_localPlayer.GetInventory(), MagiaAmulet.RefundRecipeFor(kind, (MagiaRuneId)(byte)Mathf.Clamp(rune, 0, 255)));
                // Removing the entry stops Tick from refunding the same craft a second time on
                // timeout.
                s_pend.RemoveAt(i);
                return;
            }
        }

        private void SendRefund500(long sender, long nonce, int rune, int kind)
        {
            ZPackage pkg = new ZPackage(); pkg.Write(nonce); pkg.Write(MagiaAmulet.PackRuneKind(rune, kind));
            _nv.InvokeRPC(sender, "MR_StationRefund500", pkg);
        }

        /// <summary>Właściciel ZDO zapisuje wykonany nonce w ZDO stacji i, gdy trzeba, odsyła ACK.</summary>
        private void Done(long sender, long nonce, char k, bool ack = true)
        {
            if (nonce == 0L) return;
            ZDO z = _nv.GetZDO();
            // The done list lives in the ZDO, so it survives a change of owner and any new owner
            // sees the same history.
            z.Set(ZDone, DoneAdd(z.GetString(ZDone, ""), nonce, k));
            if (ack) _nv.InvokeRPC(sender, RpcAck, nonce);
        }

        private char DoneOf(long nonce)
        {
            // Returns '\0' for a zero nonce; other lookups go to DoneFind.
            return nonce != 0L ? DoneFind(_nv.GetZDO().GetString(ZDone, ""), nonce) : '\0';
        }

        /// <summary>Czy to pierwsze przyjęcie wydania o tym nonce (pamięta ostatnie DoneKeep).</summary>
        internal static bool FirstGive(long nonce)
        {
            // Zero is treated as always new.
            if (nonce == 0L) return true;
            if (!s_given.Add(nonce)) return false;
            s_givenOrder.Enqueue(nonce);
            while (s_givenOrder.Count > DoneKeep) s_given.Remove(s_givenOrder.Dequeue());
            return true;
        }

        private void RetryChargeRequests500()
        {
            if (!Valid) return;
            for (int i = _requests500.Count - 1; i >= 0; i--)
            {
                // Guards against the list having shrunk during an earlier InvokeRPC in this loop.
                if (i >= _requests500.Count) continue;
                ChargeRequest500 request = _requests500[i];
                // Only requests of the current local player are resent, each at most once per
                // second.
                if (request.Player == null || request.Player != Player.m_localPlayer || Time.unscaledTime < request.Next) continue;
                long owner = _nv.GetZDO().GetOwner();
                // With no owner, the request waits without pushing back its Next time.
                if (owner == 0L) continue;
                request.Next = Time.unscaledTime + 1f;
                _nv.InvokeRPC(owner, "MR_StationCharge480", new ZPackage(request.Payload));
            }
        }

        private List<Reply480> Replies480()
        {
            List<Reply480> list = new List<Reply480>();
            // Splitting an empty string gives one empty entry, which fails the field test and is
            // skipped.
            foreach (string raw in _nv.GetZDO().GetString(BackQueue480, "").Split(';'))
            {
                string[] fields = raw.Split(',');
                long seq, player;
                // Only entries with exactly three fields and numeric seq and player are kept;
                // malformed entries are dropped on the next write.
                if (fields.Length == 3 && long.TryParse(fields[0], out seq) && long.TryParse(fields[1], out player))
                    list.Add(new Reply480 { Seq = seq, Player = player, Payload = fields[2] });
            }
            return list;
        }

        private void WriteReplies480(List<Reply480> list)
        {
            List<string> fields = new List<string>();
            foreach (Reply480 reply in list)
                fields.Add(reply.Seq.ToString(CultureInfo.InvariantCulture) + "," +
                    reply.Player.ToString(CultureInfo.InvariantCulture) + "," + reply.Payload);
            _nv.GetZDO().Set(BackQueue480, string.Join(";", fields.ToArray()));
        }

        private void SupplyReplyTick()
        {
            // Every client resends its own charge requests; only the owner goes on to broadcast
            // replies.
            RetryChargeRequests500();
            if (!Valid || !_nv.IsOwner() || Time.unscaledTime < _replyAt480) return;
            // The owner republishes the whole queue at most once per second until BackAck480
            // removes each entry.
            _replyAt480 = Time.unscaledTime + 1f;
            foreach (Reply480 reply in Replies480())
            {
                foreach (Player recipient in Player.GetAllPlayers())
                {
                    // Sent to the peer owning the recipient player's object; recipients not
                    // present are skipped, and their replies stay queued.
                    if (recipient == null || recipient.GetPlayerID() != reply.Player) continue;
                    ZNetView rv = recipient.GetComponent<ZNetView>();
                    if (rv == null || !rv.IsValid()) continue;
                    try { _nv.InvokeRPC(rv.GetZDO().GetOwner(), "MR_StationBack480", new ZPackage(Convert.FromBase64String(reply.Payload))); break; }
                    catch (Exception ex) { MagiaLog.Site("Station.Reply480", ex); break; }
                }
            }
        }

        internal void RequestCharge(float pay, float gebo, int id, ZDOID source)
        {
            RequestCharge500(pay, gebo, id, source);
        }

        private void RequestCharge500(float pay, float gebo, int id, ZDOID source)
        {
            // Rejects NaN, infinite or negative amounts, and a zero total.
            if (!MagiaTx.Finite(pay) || !MagiaTx.Finite(gebo) || pay < 0f || gebo < 0f || pay + gebo <= 0f) return;
            // If the station is gone, the gebo share is credited back to its source straight away.
            if (!Valid) { MagiaSupplyDelivery.RestoreCredit(source, gebo); return; }
            Player player = Player.m_localPlayer;
            if (player == null) return;
            long seq = NewNonce();
            ZPackage pkg = new ZPackage();
            // Order is pay, gebo, id, source, seq, matching RPC_Charge480's reads.
            pkg.Write(pay); pkg.Write(gebo); pkg.Write(id); pkg.Write(source); pkg.Write(seq);
            _requests500.Add(new ChargeRequest500 { Seq = seq, Player = player, Payload = pkg.GetArray() });
            // Sends at once; later sends come from SupplyReplyTick every second.
            RetryChargeRequests500();
        }

        private void RPC_Charge480(long sender, ZPackage pkg)
        {
            try
            {
                if (!Valid || !_nv.IsOwner() || pkg == null) return;
                float pay = pkg.ReadSingle();
                float gebo = pkg.ReadSingle();
                int id = pkg.ReadInt();
                ZDOID source = pkg.ReadZDOID();
                long seq = pkg.ReadLong();
                if (pay < 0f || gebo < 0f || !MagiaTx.Finite(pay) || !MagiaTx.Finite(gebo)) return;
                // The player id comes from the sending peer, not from the package, and an unknown
                // peer is refused.
                long player = MagiaSupplyDelivery.PlayerIdForPeer(sender);
                if (player == 0L || seq == 0L) return;
                List<Reply480> replies = Replies480();
                List<long> seqs = new List<long>();
                for (int i = 0; i < replies.Count; i++) seqs.Add(replies[i].Seq);
                // A seq already in the queue was charged already: the reply is only broadcast
                // again, so the socket is not charged twice.
                if (MagiaStationPendingRules.ChargeAlreadyDone(seqs, seq))
                {
                    _replyAt480 = 0f;
                    SupplyReplyTick();
                    return;
                }
                // At 128 queued replies, new requests are ignored; the client keeps resending
                // them.
                if (replies.Count >= 128) return;
                // The station identity is created once and then stays fixed for the client-side
                // receipt key.
                if (string.IsNullOrEmpty(_nv.GetZDO().GetString(BackIdentity480, "")))
                    _nv.GetZDO().Set(BackIdentity480, Guid.NewGuid().ToString("N"));
                // Example: pay 10, gebo 0, with an id that no longer matches: added is 0, so the
                // reply returns 10 to the player.
                float added = StationSocket.IdMatches(id, Store.GetInt("mr_krag_p_id", 0)) ? AddToSocket(pay + gebo, fromGebo: false) : 0f;
                ZPackage reply = new ZPackage();
                reply.Write(EitrBack(pay, gebo, added)); reply.Write(GeboBack(pay, gebo, added));
                reply.Write(source); reply.Write(seq);
                replies.Add(new Reply480 { Seq = seq, Player = player, Payload = Convert.ToBase64String(reply.GetArray()) });
                WriteReplies480(replies);
                // Clearing the timer makes the SupplyReplyTick call below broadcast this reply at
                // once.
                _replyAt480 = 0f;   // odpowiedź od razu
                SupplyReplyTick();
            }
            catch (Exception ex) { MagiaLog.Site("Station.Charge480", ex); }
        }

        private void RPC_Back480(long sender, ZPackage pkg)
        {
            try
            {
                // Only the current owner's replies are accepted.
                if (!Valid || sender != _nv.GetZDO().GetOwner() || pkg == null) return;
                float back = pkg.ReadSingle(), geboBack = pkg.ReadSingle();
                ZDOID source = pkg.ReadZDOID(); long seq = pkg.ReadLong();
                if (back < 0f || geboBack < 0f || !MagiaTx.Finite(back) || !MagiaTx.Finite(geboBack)) return;
                Player local = Player.m_localPlayer;
                if (local == null) return;
                HashSet<string> active = new HashSet<string>();
                bool mine = false;
                foreach (Reply480 reply in Replies480())
                    if (reply.Player == local.GetPlayerID())
                    {
                        active.Add(reply.Seq.ToString(CultureInfo.InvariantCulture));
                        if (reply.Seq == seq) mine = true;
                    }
                // The seq must still be queued for this player; a reply the owner has already
                // dropped is ignored.
                if (!mine) return;
                string key = "MR_stationback480_" + _nv.GetZDO().GetString(BackIdentity480, "");
                local.m_customData.TryGetValue(key, out string raw);
                List<string> fields = new List<string>((raw ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                // Receipt tokens whose replies are no longer queued are pruned, so the stored list
                // stays bounded by the queue.
                fields.RemoveAll(token => !active.Contains(token));
                string token480 = seq.ToString(CultureInfo.InvariantCulture);
                // Each seq is credited once per player and station, even though the owner
                // rebroadcasts until acked.
                if (!fields.Contains(token480))
                {
                    // The flag opens RPC_EitrBack's guard for this call only; finally resets it
                    // even if the call throws.
                    _receivingReceipt500 = true;
                    try { RPC_EitrBack(sender, back); }
                    finally { _receivingReceipt500 = false; }
                    if (geboBack > 0f)
                    {
                        // A request without a source returns gebo to the station's gebo feed;
                        // otherwise it goes back to the source's credit.
                        if (source == ZDOID.None) RuneOfGebo.GeboFeed.ReturnForStation(transform.position, geboBack);
                        else MagiaSupplyDelivery.RestoreCredit(source, geboBack);
                    }
                    fields.Add(token480);
                    local.m_customData[key] = string.Join(",", fields.ToArray());
                }
                // Duplicates also stop the resend and are acked, so the owner can remove the
                // reply.
                _requests500.RemoveAll(request => request.Seq == seq && request.Player == local);
                ZPackage ack = new ZPackage(); ack.Write(seq); ack.Write(local.GetPlayerID());
                _nv.InvokeRPC(sender, "MR_StationBackAck480", ack);
            }
            catch (Exception ex) { MagiaLog.Site("Station.Back480", ex); }
        }

        private void RPC_BackAck480(long sender, ZPackage pkg)
        {
            try
            {
                if (!Valid || !_nv.IsOwner() || pkg == null) return;
                long seq = pkg.ReadLong(), playerId = pkg.ReadLong();
                // An ack counts only when the sending peer maps to the player named in it.
                if (MagiaSupplyDelivery.PlayerIdForPeer(sender) != playerId) return;
                List<Reply480> replies = Replies480();
                replies.RemoveAll(reply => reply.Seq == seq && reply.Player == playerId);
                WriteReplies480(replies);
            }
            catch (Exception ex) { MagiaLog.Site("Station.BackAck480", ex); }
        }

        private static void Tick()
        {
            float now = Time.unscaledTime;
            for (int i = s_pend.Count - 1; i >= 0; i--)
            {
                Pend p = s_pend[i];
                long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
                if (!MagiaStationPendingRules.SamePlayer(p.PlayerId, me)) continue;   // oczekiwanie innego gracza – nie ponawiamy
                if (RetryDue(p.At, now))
                {
                    // For a craft out of tries: if its Give was already accepted (nonce in
                    // s_given), nothing is refunded; otherwise the materials come back.
                    if (GiveUp(p.Tries) && p.Op == MagiaRuneStationPiece.Op.Craft)
                    {
                        // Brak ACK to niepewność dostawy: jeśli przedmiot już przyszedł, niczego nie cofamy.
                        MagiaStationRules.FallbackAct craftFallback =
                            MagiaStationPendingRules.CraftAfterRetries818(s_given.Contains(p.Nonce));
                        s_pend.RemoveAt(i);
                        if (craftFallback == MagiaStationRules.FallbackAct.Return)
                            Fallback(p);
                        else
                            MagiaRunicznaPlugin.Log?.LogInfo("Krąg (0.40.818): Twórz – przedmiot już przyjęty, nic nie cofam");
                        continue;
                    }
                    if (GiveUp(p.Tries))
                    {
                        // For Put and Take, MagiaStationRules decides from the ZDO done list:
                        // Return undoes the request locally and Skip drops it; any other verdict
                        // falls through, so the request keeps being resent.
                        MagiaStationRules.FallbackAct fallback = FallbackAct(p);
                        if (fallback == MagiaStationRules.FallbackAct.Return)
                        {
                            s_pend.RemoveAt(i);
                            Fallback(p);
                            continue;
                        }
                        if (fallback == MagiaStationRules.FallbackAct.Skip)
                        {
                            s_pend.RemoveAt(i);
                            MagiaRunicznaPlugin.Log?.LogInfo("Krąg (0.40.216): " + p.Op
                                + " – właściciel zapisał wykonanie w ZDO stacji, nic nie cofam");
                            continue;
                        }
                    }
                    // Counts the attempt and restarts the 3 s timer, even when Send skips for lack
                    // of an owner.
                    p.Tries++;
                    p.At = now;
                    try { Send(p); } catch (Exception e) { MagiaLog.Site("MagiaRuneStationPiece.Pending.Send", e); }
                }
            }
        }

        /// <summary>Co zrobić po wyczerpaniu prób: na podstawie zapisanego wykonania (DONE) w ZDO stacji
        /// albo braku dostępu do ZDO (stacja/właściciel zniknęli).</summary>
        private static MagiaStationRules.FallbackAct FallbackAct(Pend p)
        {
            // Set only when the station's ZDO could be read; false tells the rules that the
            // station or its owner is gone.
            bool ok = false;
            char done = '\0';
            try
            {
                if (p.St != null && p.St.Valid)
                {
                    ok = true;
                    done = DoneFind(p.St._nv.GetZDO().GetString(ZDone, ""), p.Nonce);
                }
            }
            catch (Exception e)
            {
                ok = false;
                MagiaLog.Site("MagiaRuneStationPiece.Pending.FallbackAct", e);
            }
            // The marker the owner would have written: 'p' for Put, 'c' for Craft, and '\0' for
            // Take.
            return MagiaStationPendingRules.AfterRetries(p.Op == Op.Put ? 'p' : p.Op == Op.Craft ? 'c' : '\0', done, ok);
        }

        private static void Fallback(Pend p)
        {
            Player pl = Player.m_localPlayer;
            // Only the character that made the request gets anything back.
            if (pl == null || !MagiaStationPendingRules.SamePlayer(p.PlayerId, pl.GetPlayerID())) return;
            try
            {
                ZPackage pkg = new ZPackage(p.Pkg);
                int rune = pkg.ReadInt(); string name = pkg.ReadString();
                if (p.Op == Op.Put)
                {
                    float eitr = pkg.ReadSingle(); int kind = ReadKind(pkg); string blob = ReadBlob(pkg);
                    // FirstGive guards against restoring the item when a Give for this nonce was
                    // already accepted.
                    if (FirstGive(p.Nonce))
                    {
                        if (kind == 2) MagiaEnchant.Give(pl, blob, eitr);
                        else MagiaAmulet.Give(pl, rune, name, eitr, kind);
                    }
                }
                else if (p.Op == Op.Craft)
                {
                    // Tworzenie bez odpowiedzi – materiały wracają do gracza.
                    int kindC = ReadKind(pkg);
                    MagiaAmulet.Refund(Player.m_localPlayer.GetInventory(), MagiaAmulet.RefundRecipeFor(kindC, (MagiaRuneId)(byte)Mathf.Clamp(rune, 0, 255)));
                    MagiaRuneStationPanel.Hint(pl, MagiaLang.En ? "Circle did not answer – materials returned" : "Krąg nie odpowiedział – materiały wróciły");
                }
                // A take that runs out never removed anything locally, so it is only logged.
                if (p.Op == Op.Take && MagiaTx.StationCheckResult)
                    MagiaRunicznaPlugin.Log?.LogWarning("Krąg (0.40.216): brak odpowiedzi właściciela po " + RetryMax
                        + " próbach – Zabierz: nic nie zabrano po stronie gracza, przedmiot czeka w stacji");
                else MagiaRunicznaPlugin.Log?.LogWarning("Krąg (0.39.46): brak odpowiedzi właściciela po " + RetryMax
                    + " próbach – " + p.Op + " cofnięte u gracza");
            }
            catch (Exception e) { MagiaLog.Site("MagiaRuneStationPiece.Pending.Fallback", e); }
        }

        private static void EnsureRunner()
        {
            // A single runner serves every station.
            if (s_runner != null) return;
            s_runner = new GameObject("MagiaKragPending");
            // Hidden and kept across scene loads, so pending requests keep ticking after a load.
            s_runner.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(s_runner);
            s_runner.AddComponent<Runner>();
        }

        private sealed class Runner : MonoBehaviour
        {
            private void Update()
            {
                // An empty pending list skips the tick entirely.
                if (s_pend.Count == 0) return;
                try { MagiaRuneStationPiece.Tick(); }
                catch (Exception e) { MagiaLog.Site("MagiaRuneStationPiece.Pending.Tick", e); }
            }
        }
    }
}
