/*
 * Runs a runic crafting station as a networked Valheim piece: the ZDO owner keeps one socket item,
 * its charge and a rolling list of finished request nonces, and other peers change them only by
 * sending RPCs. Craft, put and take requests go into a static pending list that a hidden runner
 * object resends every few seconds until the owner acks, answers with a give or refund, or the
 * retry limit triggers a local fallback. Charge requests use a second channel: the owner writes
 * each reply into a ZDO queue and resends it once per second until the player acks it, and the
 * player keeps the sequence numbers it has applied in its custom data so a reply is applied once.
 * Update drives both reply loops and the passive Gebo charging, then fades the glow, motes and
 * work light by player proximity and by the working timestamp.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna;

/// <summary>
/// Station component that also serves as hover and interact target; every instance registers itself
/// in All while it exists, and the pending-request and reply state below works per station view
/// through its ZNetView.
/// </summary>
public class MagiaRuneStationPiece : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// ZDO float key holding the network time in seconds until which the station counts as working;
    /// RPC_Work writes it and Working compares it with ZNet time.
    /// </summary>
    internal const string ZWorkUntil = "mr_krag_praca";

    /// <summary>
    /// Route names for the RPCs registered in Awake; a peer can call a handler only through the
    /// name its receiver registered.
    /// </summary>
    private const string RpcWork = "MR_KragPraca";
    private const string RpcCraft = "MR_KragWytworz";
    private const string RpcRefund = "MR_KragZwrot";
    private const string RpcTake = "MR_KragOdbierz";
    private const string RpcGive = "MR_KragDaj";
    private const string RpcCharge = "MR_KragLaduj";
    private const string RpcPut = "MR_KragPoloz";
    private const string RpcGebo = "MR_KragGebo";
    private const string RpcCharge2 = "MR_KragLaduj2";
    private const string RpcEitrBack = "MR_KragEitrZwrot";
    private const string RpcTake2 = "MR_KragOdbierz2";
    private const string RpcEitrBack2 = "MR_KragEitrZwrot2";
    internal const string RpcAck = "MR_KragAck";
    /// <summary>
    /// ZDO string key with finished nonces, each tagged by a letter: c crafted or charged, p put, t
    /// taken, r rejected or refunded.
    /// </summary>
    internal const string ZDone = "mr_krag_done";
    /// <summary>
    /// ZDO string key with the Base64 give package of the most recent take, so a repeated take
    /// request with the same nonce can be answered with the same item.
    /// </summary>
    internal const string ZTakeLast = "mr_krag_take_last";
    /// <summary>
    /// RetrySec sets how long a pending request waits between sends, and RetryMax (10) sets the try
    /// count at which Tick asks for a fallback decision.
    /// </summary>
    internal const float RetrySec = 3f;
    internal const int RetryMax = 10;
    /// <summary>
    /// Passed to MagiaTxRules.DoneAdd as its size argument for the ZDone list.
    /// </summary>
    internal const int DoneKeep = 12;
    /// <summary>
    /// ZDO key for the owner's charge reply queue, stored as "seq,playerId,base64" entries joined
    /// by semicolons.
    /// </summary>
    private const string BackQueue480 = "mr_station_replies480";
    /// <summary>
    /// ZDO key for a random hex GUID made once per station; players use it to key their list of
    /// applied charge replies.
    /// </summary>
    private const string BackIdentity480 = "mr_station_identity480";

    /// <summary>
    /// Item kinds carried in packages and the socket; ReadKind clamps any received kind to the
    /// range 0..KindMax.
    /// </summary>
    private const int KindAmulet = 0;
    private const int KindPendant = 1;
    private const int KindEnchant = 2;
    private const int KindRing = 3;
    private const int KindMax = 5;

    private ZNetView _nv;
    private Material _glowMat;
    private MeshRenderer _glow;
    private bool _near;
    /// <summary>
    /// Extra glow added when a player first comes near; set to 0.7 and decays by 0.8 per second in
    /// Update.
    /// </summary>
    private float _flash;
    /// <summary>
    /// Time.time of the next proximity check, so the player scan runs at most every 0.25 s.
    /// </summary>
    private float _checkAt;
    /// <summary>
    /// Current glow alpha, eased toward the GlowLevel target each frame.
    /// </summary>
    private float _level;

    /// <summary>
    /// Counts items dropped by DropPendingItem; TakesSent, TakesDone and GiveDuplicates below count
    /// takes sent, gives applied and duplicate gives.
    /// </summary>
    internal static int DropsOnDestroy;

    internal const float MoteRate = 7f;
    internal const float MoteLifeMin = 1.6f;
    internal const float MoteLifeMax = 2.6f;
    internal const float MoteRise = 0.25f;
    internal const float MoteSizeMin = 0.035f;
    internal const float MoteSizeMax = 0.07f;
    internal const float MoteRadius = 0.5f;
    internal const int MoteMax = 30;
    internal const float WorkLightRange = 3f;
    internal const float WorkLightIntensity = 0.6f;
    private ParticleSystem _motes;
    private Light _workLight;
    private Material _moteMat;
    private static Texture2D s_dot;
    /// <summary>
    /// Every live station instance, added in Awake and removed in OnDestroy.
    /// </summary>
    internal static readonly List<MagiaRuneStationPiece> All = new List<MagiaRuneStationPiece>();

    internal static readonly Color MoteYellow = new Color(1f, 0.80f, 0.40f);
    internal static readonly Color MoteRed = new Color(1f, 0.35f, 0.20f);
    internal const float MoteRateNear = 2.5f;
    internal const float MoteAlphaNear = 0.45f;
    /// <summary>
    /// Last mote mode applied, starting at -1 so the first UpdateMotes call always sets the
    /// emission rate and colours.
    /// </summary>
    private int _moteMode = -1;
    internal const float TakeHideSec = 4f;
    internal static int TakesSent;
    internal static int TakesDone;
    internal static int GiveDuplicates;

    /// <summary>
    /// Socket id and unscaled deadline recorded by RequestTake; while both match, TakeHidden hides
    /// the socket item on this client.
    /// </summary>
    private int _hideId = int.MinValue;
    private float _hideUntil = -1f;

    /// <summary>
    /// Charge requests from this client that have not yet received an owner reply;
    /// RetryChargeRequests500 resends them and RPC_Back480 removes them.
    /// </summary>
    private readonly List<ChargeRequest500> _requests500 = new List<ChargeRequest500>();
    private float _geboAt;

    /// <summary>
    /// True only when the view exists and has a ZDO; most methods check it first because the piece
    /// can outlive its network object.
    /// </summary>
    internal bool Valid => _nv != null && _nv.IsValid() && _nv.GetZDO() != null;
    internal ZNetView NView => _nv;
    private PillarSockets.IStore Store => new PillarSockets.ZdoStore(_nv.GetZDO());
    /// <summary>
    /// Reads the socket from the ZDO, or returns an empty socket with rune -1 when the view is not
    /// valid, so the Pending* properties never touch a missing ZDO.
    /// </summary>
    private StationSocket.Pending Socket => Valid
        ? StationSocket.Read(Store)
        : new StationSocket.Pending { Rune = -1, Name = "", Item = "", Prefab = "" };

    /// <summary>
    /// Adds the instance to All, registers every RPC handler, builds the visuals, and hooks socket
    /// dropping into the WearNTear destroy callback.
    /// </summary>
    private void Awake()
    {
        _nv = GetComponent<ZNetView>();
        All.Add(this);
        // Handlers are registered only on a valid view; without them this peer ignores every
        // station RPC.
        if (_nv != null && _nv.IsValid())
        {
            _nv.Register<float>(RpcWork, RPC_Work);
            _nv.Register<ZPackage>(RpcCraft, RPC_Craft);
            _nv.Register<int>(RpcRefund, RPC_Refund);
            _nv.Register<ZPackage>("MR_StationRefund500", RPC_Refund500);
            _nv.Register(RpcTake, RPC_Take);
            _nv.Register<ZPackage>(RpcTake2, RPC_Take2);
            _nv.Register<long>(RpcAck, RPC_Ack);
            _nv.Register<ZPackage>(RpcGive, RPC_Give);
            _nv.Register<float>(RpcCharge, RPC_Charge);
            _nv.Register<float, float, int>(RpcCharge2, RPC_Charge2);
            _nv.Register<float>(RpcEitrBack, RPC_EitrBack);
            _nv.Register<ZPackage>("MR_StationCharge480", RPC_Charge480);
            _nv.Register<ZPackage>("MR_StationBack480", RPC_Back480);
            _nv.Register<ZPackage>("MR_StationBackAck480", RPC_BackAck480);
            _nv.Register<float, float>(RpcEitrBack2, RPC_EitrBack2);
            _nv.Register<ZPackage>(RpcPut, RPC_Put);
            _nv.Register<float>(RpcGebo, RPC_Gebo);
        }
        BuildGlow();
        BuildMotes();
        // Delegate.Combine keeps any callbacks already on m_onDestroyed and appends
        // DropPendingItem.
        var wnt = GetComponent<WearNTear>();
        if (wnt != null)
        {
            wnt.m_onDestroyed = (Action)Delegate.Combine(wnt.m_onDestroyed,
                (Action)DropPendingItem);
        }
    }

    /// <summary>
    /// Takes the largest horizontal half-extent (x or z) over the piece's renderers, skipping
    /// particle renderers so the motes do not widen it.
    /// </summary>
    private float StationRadius()
    {
        float r = 0f;
        try
        {
            foreach (var rd in GetComponentsInChildren<Renderer>())
            {
                if (rd == null || rd is ParticleSystemRenderer) continue;
                var e = rd.bounds.extents;
                r = Mathf.Max(r, Mathf.Max(e.x, e.z));
            }
        }
        catch (Exception ex) { MagiaLog.Site("MagiaRuneStationPiece.StationRadius", ex); }
        // Falls back to 1 m when no renderer gave more than 0.05, such as when every renderer is
        // missing or a particle system.
        return r > 0.05f ? r : 1f;
    }

    /// <summary>
    /// Runs when the piece is destroyed: on the owner it rebuilds the socket item from the ZDO and
    /// drops it on the ground beside the station.
    /// </summary>
    private void DropPendingItem()
    {
        try
        {
            // Only the owner drops the item, so the socket contents produce one item rather than
            // one per peer.
            if (!Valid || !_nv.IsOwner()) return;
            var store = Store;
            var s = StationSocket.Read(store);
            if (s.Empty) return;
            // Enchanted items are restored from their serialized blob and get the socket charge;
            // other kinds are built from rune, name, charge and kind, then get their packed levels
            // from the blob.
            ItemDrop.ItemData item = s.Kind == KindEnchant
                ? MagiaEnchant.Deserialize(s.Item)
                : MagiaAmulet.Build(s.Rune, s.Name, s.Charge, s.Kind);
            if (item == null) return;
            if (s.Kind == KindEnchant)
            {
                item.m_equipped = false;
                MagiaEnchant.SetCharge(item, s.Charge);
            }
            else MagiaEnchantLevels.Unpack(item, s.Item);
            // The socket and the cached take package are cleared before the drop, so neither a
            // take request nor a repeated take can hand out the same item again.
            StationSocket.Clear(store);
            store.SetString(ZTakeLast, "");
            MagiaEnchant.StripBook(item);
            // The drop distance comes from the station radius, and the item goes along the piece's
            // right axis, or world right when that axis is near zero, 0.5 m above the base.
            float rad = MagiaStationPanelRules.DropOutside(StationRadius());
            Vector3 dir = transform.right.sqrMagnitude > 0.01f ? transform.right.normalized : Vector3.right;
            Vector3 p = transform.position + dir * rad + Vector3.up * 0.5f;
            ItemDrop.DropItem(item, 1, p, Quaternion.identity);
            DropsOnDestroy++;
            MagiaRunicznaPlugin.Log?.LogInfo($"Krąg (0.40.603): stacja zniszczona – przedmiot z gniazda wypadł poza okrąg ({rad:0.0} m od środka) {p:F1}");
        }
        catch (Exception e) { MagiaLog.Site("MagiaRuneStationPiece.DropPendingItem", e); }
    }

    /// <summary>
    /// Destroys only the per-instance materials; the shared dot texture stays for other stations.
    /// </summary>
    private void OnDestroy()
    {
        All.Remove(this);
        if (_glowMat != null) Destroy(_glowMat);
        if (_moteMat != null) Destroy(_moteMat);
    }

    /// <summary>
    /// Creates a hidden child renderer with the rune glow mesh and texture; Update turns it on and
    /// sets its alpha.
    /// </summary>
    private void BuildGlow()
    {
        try
        {
            var mesh = MagiaRuneStation.MakeGlowMesh(MagiaRuneStation.LoadMesh());
            var tex = MagiaPillar.LoadTexture("MagiaRuniczna.Krag.runy.png", false);
            Shader shader = FxUtil.FindTransparentShader(out _);
            // Any missing mesh, texture or shader leaves _glow null; Update then returns early
            // each frame, so the motes and work light are not updated either.
            if (mesh == null || tex == null || shader == null) return;

            var go = new GameObject("KragRunyBlask");
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            _glow = go.AddComponent<MeshRenderer>();
            _glowMat = new Material(shader) { mainTexture = tex, renderQueue = 3100 };
            _glow.sharedMaterial = _glowMat;
            _glow.shadowCastingMode = ShadowCastingMode.Off;
            _glow.receiveShadows = false;
            // Starts hidden; Update enables it only while the eased level is above 0.01.
            _glow.enabled = false;
        }
        catch (Exception e) { MagiaLog.Site("MagiaRuneStationPiece.BuildGlow", e); }
    }

    /// <summary>
    /// Creates a stopped particle system for the motes and a point light that stays off until the
    /// station works; UpdateMotes starts and stops both.
    /// </summary>
    private void BuildMotes()
    {
        try
        {
            Shader shader = FxUtil.FindTransparentShader(out _);
            if (shader == null) return;
            var go = new GameObject("KragDrobiny");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, 0.10f, 0f);
            // Rotates the circle emitter by -90 degrees about X so its plane lies horizontal
            // around the station.
            go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            _motes = MagiaGraphics.Track(go.AddComponent<ParticleSystem>());
            // Stops and clears right away so no motes show until UpdateMotes chooses a mode.
            _motes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = _motes.main;
            main.loop = true;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(MoteLifeMin, MoteLifeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.15f, MoteRise);
            main.startSize = new ParticleSystem.MinMaxCurve(MoteSizeMin, MoteSizeMax);
            main.startColor = new ParticleSystem.MinMaxGradient(MoteYellow, MoteRed);
            main.gravityModifier = 0f;
            main.maxParticles = MoteMax;
            // World simulation space keeps emitted motes where they were spawned even if the
            // station's transform moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            var emission = _motes.emission;
            emission.rateOverTime = MoteRate;

            var shape = _motes.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.25f;
            shape.radiusThickness = 1f;

            var col = _motes.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            // Alpha fades in to 0.8 at a quarter of a mote's life and back to 0 at the end, so
            // motes appear and vanish softly.
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.8f, 0.25f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);

            var noise = _motes.noise;
            noise.enabled = true;
            noise.strength = 0.08f;
            noise.frequency = 0.6f;

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            _moteMat = new Material(shader)
            {
                name = "KragDrobina",
                renderQueue = 3020,
                mainTexture = DotTexture()
            };
            r.sharedMaterial = _moteMat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;

            var ln = new GameObject("KragSwiatlo");
            ln.transform.SetParent(transform, false);
            ln.transform.localPosition = new Vector3(0f, WorkLightIntensity, 0f);
            _workLight = MagiaGraphics.Track(ln.AddComponent<Light>());
            _workLight.type = LightType.Point;
            _workLight.range = WorkLightRange;
            _workLight.intensity = 0f;
            _workLight.color = new Color(1f, WorkLightIntensity, 0.35f);
            _workLight.shadows = LightShadows.None;
            _workLight.enabled = false;
        }
        catch (Exception e) { MagiaLog.Site("MagiaRuneStationPiece.BuildMotes", e); }
    }

    /// <summary>
    /// Builds the 32×32 round dot texture once and caches it in s_dot for every station.
    /// </summary>
    private static Texture2D DotTexture()
    {
        if (s_dot != null) return s_dot;
        const int N = 32;
        var t = new Texture2D(N, N, TextureFormat.RGBA32, mipChain: true) { name = "KragDrobina" };
        t.wrapMode = TextureWrapMode.Clamp;
        s_dot = t;
        for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                // Distance of the pixel centre from the texture centre divided by 16, so 0 at the
                // middle and 1 at the edge; a pixel at (15,15) gives about 0.044 and alpha
                // (1−0.044)² ≈ 0.91, and corner pixels beyond radius 1 get alpha 0.
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(N / 2f, N / 2f)) / (N / 2f);
                float a = Mathf.Clamp01(1f - d);
                s_dot.SetPixel(x, y, new Color(1f, 1f, 1f, a * a));
            }
        s_dot.Apply(true);
        return s_dot;
    }

    internal static bool MotesOn(bool working) => working;

    /// <summary>
    /// 2 while working, 1 while a player is near, otherwise 0; working wins even when nobody is
    /// near.
    /// </summary>
    internal static int MoteMode(bool near, bool working)
    {
        if (working) return 2;
        return near ? 1 : 0;
    }

    /// <summary>
    /// Applies the mote mode and fades the work light; the emission rate and colours are rebuilt
    /// only when the mode changes, while play and stop are checked every call.
    /// </summary>
    private void UpdateMotes(bool working)
    {
        if (_motes != null)
        {
            int mode = MoteMode(_near, working);
            // Mode 2 uses rate 7 and full alpha; mode 1 uses rate 2.5 and alpha 0.45; mode 0 also
            // gets the near settings but then stops emitting.
            if (mode != _moteMode)
            {
                _moteMode = mode;
                var em = _motes.emission;
                em.rateOverTime = mode == 2 ? MoteRate : MoteRateNear;
                var main = _motes.main;
                float a = mode == 2 ? 1f : MoteAlphaNear;
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(MoteYellow.r, MoteYellow.g, MoteYellow.b, a),
                    new Color(MoteRed.r, MoteRed.g, MoteRed.b, a));
            }
            // Stopping with StopEmitting lets motes already in the air finish their life instead
            // of vanishing.
            bool want = mode > 0;
            if (want && !_motes.isEmitting) _motes.Play(true);
            else if (!want && _motes.isEmitting) _motes.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
        if (_workLight != null)
        {
            // The light moves 0.6 units of intensity per second, so it goes from 0 to full 0.6 in
            // about one second, and it is disabled once nearly dark.
            _workLight.intensity = Mathf.MoveTowards(_workLight.intensity,
                working ? WorkLightIntensity : 0f, Time.deltaTime * WorkLightIntensity);
            _workLight.enabled = _workLight.intensity > 0.001f;
        }
    }

    /// <summary>
    /// Compares the ZDO work timestamp with the network clock, so every peer sees the same working
    /// state without further messages.
    /// </summary>
    internal bool Working =>
        Valid && ZNet.instance != null && _nv.GetZDO().GetFloat(ZWorkUntil, 0f) > (float)ZNet.instance.GetTimeSeconds();

    /// <summary>
    /// Sends 4 seconds for on and 0 for off; callers need to repeat the ping to keep the station
    /// working past those 4 seconds.
    /// </summary>
    internal void PingWork(bool on)
    {
        if (!Valid) return;
        _nv.InvokeRPC(RpcWork, on ? 4f : 0f);
    }

    /// <summary>
    /// On the owner, 0 or less writes 0 (stop at once), and a positive value writes now plus that
    /// many seconds; other peers ignore the call.
    /// </summary>
    private void RPC_Work(long sender, float seconds)
    {
        if (!Valid || !_nv.IsOwner() || ZNet.instance == null) return;
        float until = seconds > 0f ? (float)ZNet.instance.GetTimeSeconds() + seconds : 0f;
        _nv.GetZDO().Set(ZWorkUntil, until);
    }

    /// <summary>
    /// Returns -1 while a local take is in flight, so the panel does not keep showing the item it
    /// just asked for.
    /// </summary>
    internal int PendingRune => TakeHidden ? -1 : Socket.Rune;

    /// <summary>
    /// Hidden only before the 4 s deadline and only while the socket id is still the one recorded
    /// at the take; a new socket item shows at once.
    /// </summary>
    internal bool TakeHidden =>
        Valid && Time.unscaledTime < _hideUntil && Store.GetInt("mr_krag_p_id", 0) == _hideId;
    internal string PendingName => Socket.Name ?? "";
    internal float PendingCharge => Socket.Charge;
    internal int PendingKind => Socket.Kind;
    internal float PendingCap => MagiaAmulet.CapacityFor(PendingKind);
    internal string PendingPrefab => Socket.Prefab ?? "";

    /// <summary>
    /// Optional trailing fields: a package that ends before the kind reads as an amulet, and a
    /// present kind is clamped to 0..5.
    /// </summary>
    private static int ReadKind(ZPackage pkg) =>
        pkg.GetPos() < pkg.Size() ? Mathf.Clamp(pkg.ReadInt(), 0, KindMax) : KindAmulet;
    private static string ReadBlob(ZPackage pkg) => pkg.GetPos() < pkg.Size() ? pkg.ReadString() : "";
    /// <summary>
    /// Reads the nonce only when 8 bytes remain, otherwise 0, which every handler treats as no
    /// nonce.
    /// </summary>
    private static long ReadNonce(ZPackage pkg) => pkg.GetPos() + 8 <= pkg.Size() ? pkg.ReadLong() : 0L;
    /// <summary>
    /// Every request package is written with its nonce last, so the final 8 bytes of the array are
    /// that nonce.
    /// </summary>
    private static long ReadNonceAt(ZPackage pkg)
    {
        var a = pkg.GetArray();
        return BitConverter.ToInt64(a, a.Length - 8);
    }

    // ----------------- Wytwarzanie z rzemiosła -----------------

    internal void RequestCraft(int rune, string name) => RequestCraft(rune, name, KindAmulet);
    /// <summary>
    /// Sends rune, cleaned name, kind and a new nonce to the owner as a pending Craft that is
    /// retried until ack or refund.
    /// </summary>
    internal void RequestCraft(int rune, string name, int kind)
    {
        if (!Valid) return;
        var pkg = new ZPackage();
        pkg.Write(rune); pkg.Write(MagiaAmulet.CleanName(name)); pkg.Write(kind); pkg.Write(NewNonce());
        SendPend(Op.Craft, pkg, ReadNonceAt(pkg));
    }

    /// <summary>
    /// Owner side of crafting: answers repeats from the done list, refunds refused crafts and
    /// writes a new socket item otherwise.
    /// </summary>
    private void RPC_Craft(long sender, ZPackage pkg)
    {
        if (!Valid || !_nv.IsOwner()) return;
        int rune = pkg.ReadInt();
        string name = pkg.ReadString();
        int kind = ReadKind(pkg);
        long nonce = ReadNonce(pkg);
        // An enchant kind cannot be crafted here and is turned into an amulet.
        if (kind == KindEnchant) kind = KindAmulet;
        var done = DoneOf(nonce);
        // A nonce already finished as crafted is only acked again; one already refused gets the
        // refund message again, because the first reply may have been lost.
        if (done == 'c') { _nv.InvokeRPC(sender, RpcAck, nonce); return; }
        if (done == 'r') { SendRefund500(sender, nonce, rune, kind); return; }
        var store = Store;
        // A craft is refused while the socket holds an item, when the rune (clamped into a byte)
        // is not craftable, or when the kind is not craftable now.
        if (StationSocket.Occupied(store) ||
            !MagiaAmulet.Craftable((MagiaRuneId)(byte)Mathf.Clamp(rune, 0, 255))
            || !MagiaAmulet.CraftableKindNow(kind))
        {
            // The refund RPC itself removes the client's pending craft, so the rejection is
            // recorded without a plain ack.
            SendRefund500(sender, nonce, rune, kind);
            Done(sender, nonce, 'r', ack: false);
            return;
        }
        // New crafted items start with zero charge and freshly packed levels for the rune.
        StationSocket.Write(store, new StationSocket.Pending
        {
            Rune = rune, Name = name, Charge = 0f, Kind = kind, Item = MagiaEnchantLevels.PackNew(rune)
        });
        Done(sender, nonce, 'c');
    }

    private void RPC_Refund(long sender, int rune)
    {
    }

    // ----------------- Odbiór z gniazda -----------------

    internal void RequestTake()
    {
        // Sends a take as a pending request and hides the socket item locally for TakeHideSec
        // seconds while it is in flight.
        if (!Valid) return;
        var pkg = new ZPackage();
        // Writes a dummy rune and name so the take package shares the int, string, nonce layout
        // that RPC_Take2 reads.
        pkg.Write(0); pkg.Write(""); pkg.Write(NewNonce());
        _hideId = Store.GetInt("mr_krag_p_id", 0);
        _hideUntil = UnityEngine.Time.unscaledTime + TakeHideSec;
        long owner = _nv.GetZDO().GetOwner();
        long me = ZNet.GetUID();
        TakesSent++;
        MagiaRunicznaPlugin.Log?.LogInfo($"Krąg (0.40.603): Zabierz → właściciel {owner}" + (owner == me ? " (ja)" : $" (ja {me})"));
        SendPend(Op.Take, pkg, ReadNonceAt(pkg));
    }

    /// <summary>
    /// Owner side of taking: moves the socket item into a give package, caches it, clears the
    /// socket and sends it to the requester.
    /// </summary>
    private void RPC_Take2(long sender, ZPackage req)
    {
        if (!Valid || !_nv.IsOwner()) return;
        req.ReadInt(); req.ReadString(); long nonce = ReadNonce(req);
        // A take without a nonce is ignored; it could not be deduplicated.
        if (nonce == 0) return;
        var zdo = _nv.GetZDO();
        // For a nonce already taken, the cached give is resent only if it belongs to this nonce;
        // MagiaStationRules decides whether a plain ack follows.
        if (DoneOf(nonce) == 't')
        {
            string last = zdo.GetString(ZTakeLast, "");
            bool cached = false;
            if (last.Length > 0 &&
                ReadGiveNonce(new ZPackage(Convert.FromBase64String(last))) == nonce)
            {
                _nv.InvokeRPC(sender, RpcGive, new ZPackage(Convert.FromBase64String(last)));
                cached = true;
            }
            if (MagiaStationRules.TakeRepeatAck(MagiaTx.StationAckAfterDelivery, cached))
                _nv.InvokeRPC(sender, RpcAck, nonce);
            return;
        }
        var store = Store;
        var s = StationSocket.Read(store);
        // An empty socket, or a charge CanTake rejects, is answered with an ack alone, which ends
        // the client's pending take with nothing given.
        if (s.Empty || !CanTake(s.Charge))
        {
            _nv.InvokeRPC(sender, RpcAck, nonce);
            return;
        }
        var give = new ZPackage();
        give.Write(s.Rune); give.Write(s.Name); give.Write(s.Charge); give.Write(s.Kind); give.Write(s.Item); give.Write(nonce);
        // The give package is cached before the socket is cleared, so a lost give can be sent
        // again for the same nonce after the item has left the socket.
        zdo.Set(ZTakeLast, Convert.ToBase64String(give.GetArray()));
        StationSocket.Clear(store);
        // MagiaStationRules decides whether the owner acks now or leaves the ack to the client
        // after it has the item.
        Done(sender, nonce, 't', ack: MagiaStationRules.TakeAckAtOwner(MagiaTx.StationAckAfterDelivery));
        _nv.InvokeRPC(sender, RpcGive, give);
    }

    /// <summary>
    /// Skips the give fields in the order RPC_Give reads them and returns the trailing nonce.
    /// </summary>
    private static long ReadGiveNonce(ZPackage p)
    {
        p.ReadInt(); p.ReadString(); p.ReadSingle(); ReadKind(p); ReadBlob(p);
        return ReadNonce(p);
    }

    private void RPC_Take(long sender)
    {
        MagiaLog.Throttled("stacja.stary.odbior", "Krąg: odbiór wymaga aktualnej wersji Magii Runicznej u obu graczy.", 30f, LogLevel.Warning);
    }

    /// <summary>
    /// Client side of a give: checks it matches one of this client's pending takes or puts, puts
    /// the item in the inventory or on the ground, and acks.
    /// </summary>
    private void RPC_Give(long sender, ZPackage pkg)
    {
        Player p = Player.m_localPlayer;
        if (p == null || pkg == null) return;
        int rune = pkg.ReadInt();
        string name = pkg.ReadString();
        float charge = pkg.ReadSingle();
        int kind = ReadKind(pkg);
        string blob = ReadBlob(pkg);
        long nonce = ReadNonce(pkg);
        // A give for no matching pending request, or with a negative or non-finite charge, is
        // dropped before FirstGive so it cannot block a later real give with that nonce.
        if (!ExpectedGive(sender, nonce) || !MagiaTx.Finite(charge) || charge < 0f) return;
        // A repeated give for a nonce already handled is only acked again, so the same item is
        // never added twice.
        if (!FirstGive(nonce))
        {
            RPC_Ack(sender, nonce);
            GiveDuplicates++;
            return;
        }
        // Must run before the ack below, which removes the pending entry that tells a returned put
        // from a take.
        bool returned = GiveIsReturn(nonce);
        ItemDrop.ItemData item = kind == KindEnchant
            ? MagiaEnchant.Deserialize(blob)
            : MagiaAmulet.Build(rune, name, charge, kind);
        if (item == null) return;
        if (kind == KindEnchant)
        {
            item.m_equipped = false;
            MagiaEnchant.SetCharge(item, charge);
        }
        else MagiaEnchantLevels.Unpack(item, blob);
        MagiaEnchant.StripBook(item);
        var inv = p.GetInventory();
        // Counts as added only if the inventory accepts the item and then contains it.
        bool added = inv != null && inv.CanAddItem(item, 1) && inv.AddItem(item) && inv.ContainsItem(item);
        Vector3 dropAt = p.transform.position - p.transform.forward * 0.8f + Vector3.up * 0.3f;
        // When neither the inventory nor a ground drop works, the nonce is removed from the given
        // set and no ack is sent, so a resent give can still deliver the item.
        if (!added && ItemDrop.DropItem(item, 1, dropAt, Quaternion.identity) == null)
        {
            s_given.Remove(nonce);
            return;
        }
        // The ack runs locally with the owner as sender and removes the pending request.
        RPC_Ack(sender, nonce);
        if (!returned) TakesDone++;
        // Ends the take hiding as soon as an item arrives.
        _hideUntil = -1f;
        try
        {
            if (added)
                p.m_pickupEffects?.Create(p.transform.position, Quaternion.identity);
        }
        catch (Exception e) { MagiaLog.Site("MagiaRuneStationPiece.GiveFx", e); }
        // Chooses the fallback label used when the item name is empty: pendant, the lower-cased
        // kind name for rings, item for enchants, otherwise amulet.
        string what = kind == KindPendant ? "wisior"
            : kind == KindRing || MagiaRingRules.IsRing(kind) ? MagiaAmulet.KindName(kind).ToLowerInvariant()
            : kind == KindEnchant ? "przedmiot" : "amulet";
        string shown = name.Length > 0 ? name : what;
        MagiaRunicznaPlugin.Log?.LogInfo($"Krąg (0.40.603): {(returned ? "zwrot z zajętego gniazda" : "odbiór")} „{shown}” → {(added ? "plecak" : "ziemia (plecak pełny) " + dropAt.ToString("F1"))}");
        string msg = !added ? $"Plecak pełny – „{shown}” leży na ziemi"
            : returned ? $"Gniazdo zajęte – zwrócono „{shown}”"
            : $"Zabrano „{shown}”";
        MagiaRuneStationPanel.Hint(p, msg);
        try
        {
            p.Message(MessageHud.MessageType.Center, msg);
            if (added) p.Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, 1, item.GetIcon());
        }
        catch (Exception e) { MagiaLog.Site("MagiaRuneStationPiece.GiveMsg", e); }
    }

    /// <summary>
    /// Any non-negative charge can be taken, including an empty item with charge 0.
    /// </summary>
    internal static bool CanTake(float charge) => charge >= 0f;

    // ----------------- Wstawienie do gniazda -----------------

    internal void RequestPut(int rune, string name, float charge) => RequestPut(rune, name, charge, KindAmulet);
    internal void RequestPut(int rune, string name, float charge, int kind)
        => RequestPut(rune, name, charge, kind, "", "");
    /// <summary>
    /// Sends an item to the socket: the name is cut to 60 characters for enchants and 40 otherwise,
    /// and the charge is clamped to the kind's capacity before sending.
    /// </summary>
    internal void RequestPut(int rune, string name, float charge, int kind, string blob, string prefab)
    {
        if (!Valid) return;
        var pkg = new ZPackage();
        // Writes rune, name, charge, kind, blob, prefab and the new nonce in this order, the order
        // RPC_Put and Fallback read.
        pkg.Write(rune); pkg.Write(MagiaAmulet.CleanName(name, kind == KindEnchant ? 60 : 40));
        pkg.Write(Mathf.Clamp(charge, 0f, MagiaAmulet.CapacityFor(kind))); pkg.Write(kind); pkg.Write(blob ?? ""); pkg.Write(prefab ?? ""); pkg.Write(NewNonce());
        SendPend(Op.Put, pkg, ReadNonceAt(pkg));
    }

    /// <summary>
    /// Owner side of putting: stores the item in an empty socket, or sends it straight back as a
    /// give when it cannot be stored.
    /// </summary>
    private void RPC_Put(long sender, ZPackage pkg)
    {
        if (!Valid || !_nv.IsOwner()) return;
        int rune = pkg.ReadInt();
        string name = pkg.ReadString();
        float charge = pkg.ReadSingle();
        int kind = ReadKind(pkg);
        string blob = ReadBlob(pkg);
        string prefab = ReadBlob(pkg);
        long nonce = ReadNonce(pkg);
        // A bad charge or a missing nonce is dropped without a reply; the client keeps retrying
        // and later uses its fallback.
        if (!MagiaTx.Finite(charge) || charge < 0f || nonce == 0L) return;
        name = MagiaAmulet.CleanName(name, kind == KindEnchant ? 60 : 40);
        charge = Mathf.Clamp(charge, 0f, MagiaAmulet.CapacityFor(kind));
        var done = DoneOf(nonce);
        if (done == 'p') { _nv.InvokeRPC(sender, RpcAck, nonce); return; }
        var store = Store;
        // An enchant whose prefab is the rune book is always returned rather than placed in the
        // socket.
        bool gemReturn = kind == KindEnchant &&
            string.Equals(prefab, "MagiaRuniczna_KsiegaRun", StringComparison.OrdinalIgnoreCase);
        // Repeats of a rejected nonce, the rune book, and an occupied socket all send the item
        // back in the give layout; the prefab is not part of that package.
        if (done == 'r' || gemReturn || StationSocket.Occupied(store))
        {
            var rejected = new ZPackage();
            rejected.Write(rune); rejected.Write(name); rejected.Write(charge);
            rejected.Write(kind); rejected.Write(blob); rejected.Write(nonce);
            _nv.InvokeRPC(sender, RpcGive, rejected);
            // The first rejection records r and lets MagiaStationRules decide the ack; a repeat
            // only acks if those rules say so.
            if (done != 'r') Done(sender, nonce, 'r',
                ack: MagiaStationRules.ReturnAckAtOwner(MagiaTx.StationAckAfterDelivery));
            else if (MagiaStationRules.ReturnRepeatAck(MagiaTx.StationAckAfterDelivery))
                _nv.InvokeRPC(sender, RpcAck, nonce);
            return;
        }
        StationSocket.Write(store, new StationSocket.Pending
        {
            Rune = rune, Name = name, Charge = charge, Kind = kind,
            Item = blob, Prefab = prefab
        });
        Done(sender, nonce, 'p');
    }

    // ----------------- Ładowanie gniazda -----------------

    internal bool Charging => Valid && MagiaAmuletCharge.Charging(_nv.GetZDO());

    /// <summary>
    /// The owner adds locally with sender 0; other peers forward the amount to the owner.
    /// </summary>
    internal void AddGebo(float amount)
    {
        if (!Valid || amount <= 0f) return;
        if (_nv.IsOwner()) { RPC_Gebo(0L, amount); return; }
        _nv.InvokeRPC(_nv.GetZDO().GetOwner(), RpcGebo, amount);
    }

    /// <summary>
    /// Adds to the socket only on the owner and returns the amount actually accepted; only
    /// Gebo-sourced additions that changed something mark the station as charging.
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
        if (!Valid || !_nv.IsOwner() || amount <= 0f || !MagiaTx.Finite(amount)) return;
        AddToSocket(amount, fromGebo: true);
    }

    /// <summary>
    /// Every 0.5 s the owner asks MagiaChargeable.GeboStep how much to add to a non-empty socket
    /// for that half second.
    /// </summary>
    private void GeboTick()
    {
        if (Time.time < _geboAt) return;
        _geboAt = Time.time + 0.5f;
        if (!Valid || !_nv.IsOwner()) return;
        var s = StationSocket.Read(Store);
        if (s.Empty) return;
        float charge = s.Charge;
        float give = MagiaChargeable.GeboStep(transform.position, charge, s.Cap, 0.5f);
        if (give > 0f) AddToSocket(give, fromGebo: true);
    }

    internal void RequestCharge(float amount)
        => RequestCharge(amount, 0f, PendingId);

    /// <summary>
    /// All charge requests go through the sequenced path; this overload uses ZDOID.None as source,
    /// so returned Gebo goes back to the Gebo feed.
    /// </summary>
    internal void RequestCharge(float pay, float gebo, int id)
    {
        RequestCharge500(pay, gebo, id, ZDOID.None);
    }

    internal int PendingId => Valid ? Store.GetInt("mr_krag_p_id", 0) : 0;

    /// <summary>
    /// Returns the unused part of the total, limited to what was paid in eitr; pay 10, gebo 5,
    /// added 3 returns 12 clamped to 10.
    /// </summary>
    internal static float EitrBack(float pay, float gebo, float added)
    {
        return Mathf.Clamp(pay + gebo - added, 0f, pay);
    }

    /// <summary>
    /// Owner adds pay plus gebo only if the caller's socket id still matches, then reports the
    /// unused eitr and Gebo back to the sender.
    /// </summary>
    private void RPC_Charge2(long sender, float pay, float gebo, int id)
    {
        if (!Valid || !_nv.IsOwner() || pay < 0f || gebo < 0f || pay + gebo <= 0f || !MagiaTx.Finite(pay) || !MagiaTx.Finite(gebo)) return;
        var store = Store;
        float added = StationSocket.IdMatches(id, store.GetInt("mr_krag_p_id", 0)) ? AddToSocket(pay + gebo, fromGebo: false) : 0f;
        float back = EitrBack(pay, gebo, added);
        float geboBack = GeboBack(pay, gebo, added);
        if (back > 0.01f || geboBack > 0.01f)
            _nv.InvokeRPC(sender, RpcEitrBack2, back, geboBack);
    }

    /// <summary>
    /// Equals gebo minus added, clamped to 0..gebo; with pay 10, gebo 5 and added 3 it returns 2,
    /// so with EitrBack the 12 unused units are all returned.
    /// </summary>
    internal static float GeboBack(float pay, float gebo, float added)
    {
        return Mathf.Clamp(pay + gebo - added - pay, 0f, gebo);
    }

    /// <summary>
    /// Applies a refund only inside RPC_Back480, while _receivingReceipt500 is set and the sender
    /// owns the view; the Gebo part goes back to the Gebo feed.
    /// </summary>
    private void RPC_EitrBack2(long sender, float back, float geboBack)
    {
        if (!_receivingReceipt500 || !MagiaPeerIdentity.OwnsView(sender, _nv)) return;
        RPC_EitrBack(sender, back);
        if (geboBack > 0.01f && MagiaTx.Finite(geboBack) && Player.m_localPlayer != null)
        {
            try { RuneOfGebo.GeboFeed.ReturnForStation(transform.position, geboBack); }
            catch (Exception e) { MagiaLog.Site("MagiaRuneStationPiece.GeboBack", e); }
        }
    }

    /// <summary>
    /// Gives returned eitr to the local player, capped at 1000, unless MagiaStationFlow is on; it
    /// needs the same receipt flag and owner check as RPC_EitrBack2.
    /// </summary>
    private void RPC_EitrBack(long sender, float back)
    {
        if (!_receivingReceipt500 || !MagiaPeerIdentity.OwnsView(sender, _nv)) return;
        Player p = Player.m_localPlayer;
        if (p == null || back <= 0f || !MagiaTx.Finite(back)) return;
        if (MagiaStationFlow.On) return;
        MagiaEnergy.GainRaw(p, Mathf.Min(back, 1000f));
    }

    private void RPC_Charge(long sender, float amount)
    {
        if (!Valid || !_nv.IsOwner() || amount <= 0f || !MagiaTx.Finite(amount)) return;
        AddToSocket(amount, fromGebo: false);
    }

    internal static int PendingCount => s_pend.Count;

    /// <summary>
    /// A random 31-bit value shifted left by 31 and XORed with the UTC tick count; 0 is mapped to 1
    /// because 0 means no nonce everywhere.
    /// </summary>
    internal static long NewNonce()
    {
        long n = (long)UnityEngine.Random.Range(1, int.MaxValue) << 31 ^ DateTime.UtcNow.Ticks;
        return n != 0L ? n : 1L;
    }

    internal static string DoneAdd(string list, long nonce, char k)
        => MagiaTxRules.DoneAdd(list, nonce, k, DoneKeep);

    internal static char DoneFind(string list, long nonce)
        => MagiaTxRules.DoneFind(list, nonce);

    internal static bool RetryDue(float sentAt, float now)
        => MagiaTxRules.RetryDue(sentAt, now, RetrySec);

    /// <summary>
    /// True from the tenth try on.
    /// </summary>
    internal static bool GiveUp(int tries) => tries >= RetryMax;

    /// <summary>
    /// Records the request with its bytes, sender player and first send time, sends it at once and
    /// makes sure the runner exists to resend it.
    /// </summary>
    private void SendPend(Op op, ZPackage body, long nonce)
    {
        var p = new Pend { St = this, Op = op, Nonce = nonce,
            Player = Player.m_localPlayer,
            Pkg = body.GetArray(), At = UnityEngine.Time.unscaledTime, Tries = 1 };
        s_pend.Add(p);
        Send(p);
        EnsureRunner();
    }

    /// <summary>
    /// A request is sent only while its station is valid and the player who made it is still the
    /// local player.
    /// </summary>
    private static void Send(Pend p)
    {
        if (p.St == null || !p.St.Valid) return;
        if (p.Player == null || p.Player != Player.m_localPlayer) return;
        long owner = p.St._nv.GetZDO().GetOwner();
        // With no owner the request is not sent; the next Tick retries it.
        if (owner == 0) { MagiaRunicznaPlugin.Log?.LogWarning($"Krąg (0.40.603): stacja bez właściciela – {p.Op} czeka na powtórkę"); return; }
        // Every owner contacted is kept, so an ack or give from any of them is accepted even if
        // ownership moved between retries.
        p.Owners.Add(owner);
        var pkg = new ZPackage(p.Pkg);
        string rpc = p.Op == Op.Put ? RpcPut : p.Op == Op.Craft ? RpcCraft : RpcTake2;
        p.St._nv.InvokeRPC(owner, rpc, pkg);
    }

    /// <summary>
    /// Removes this station's pending entries with the nonce, made by the local player, if the
    /// sender was one of the owners asked.
    /// </summary>
    private void RPC_Ack(long sender, long nonce)
    {
        for (int i = s_pend.Count - 1; i >= 0; i--)
            if (s_pend[i].St == this && s_pend[i].Nonce == nonce && s_pend[i].Player == Player.m_localPlayer && s_pend[i].Owners.Contains(sender))
                s_pend.RemoveAt(i);
    }

    /// <summary>A give response is accepted only by the pending user and owner.</summary>
    private bool ExpectedGive(long sender, long nonce)
    {
        if (nonce == 0L) return false;
        foreach (var p in s_pend)
            if (p.St == this && p.Nonce == nonce
                && (p.Op == Op.Take || p.Op == Op.Put)
                && p.Player != null && p.Player == Player.m_localPlayer && p.Owners.Contains(sender)) return true;
        return false;
    }

    /// <summary>
    /// True when the pending entry for this nonce is a put, meaning the give is a rejected item
    /// coming back.
    /// </summary>
    private bool GiveIsReturn(long nonce)
    {
        foreach (var p in s_pend)
            if (p.St == this && p.Nonce == nonce) return p.Op == Op.Put;
        return false;
    }

    /// <summary>
    /// Client side of a craft refusal: the stamp must equal the packed rune and kind of the stored
    /// request before materials are returned and the entry removed.
    /// </summary>
    private void RPC_Refund500(long sender, ZPackage pkg)
    {
        if (pkg == null) return;
        long nonce = pkg.ReadLong();
        int stamp = pkg.ReadInt();
        for (int i = s_pend.Count - 1; i >= 0; i--)
        {
            Pend p = s_pend[i];
            if (p.St != this || p.Op != Op.Craft || p.Nonce != nonce) continue;
            if (p.Player == null || p.Player != Player.m_localPlayer || !p.Owners.Contains(sender)) continue;
            var req = new ZPackage(p.Pkg);
            int rune = req.ReadInt(); req.ReadString(); int kind = ReadKind(req);
            // On a mismatched stamp the entry stays pending and nothing is refunded.
            if (stamp != MagiaAmulet.PackRuneKind(rune, kind)) return;
            MagiaAmulet.Refund(p.Player.GetInventory(), MagiaAmulet.RefundRecipeFor(kind, (MagiaRuneId)(byte)Mathf.Clamp(rune, 0, 255)));
            s_pend.RemoveAt(i);
            return;
        }
    }

    /// <summary>
    /// Sends the nonce and the packed rune and kind; RPC_Refund500 checks that stamp against its
    /// own stored request.
    /// </summary>
    private void SendRefund500(long sender, long nonce, int rune, int kind)
    {
        var p = new ZPackage();
        p.Write(nonce); p.Write(MagiaAmulet.PackRuneKind(rune, kind));
        _nv.InvokeRPC(sender, "MR_StationRefund500", p);
    }

    /// <summary>
    /// Adds the nonce with its letter to the ZDO done list and, by default, acks the sender; nonce
    /// 0 is never recorded or acked.
    /// </summary>
    private void Done(long sender, long nonce, char k, bool ack = true)
    {
        if (nonce == 0) return;
        var zdo = _nv.GetZDO();
        zdo.Set(ZDone, DoneAdd(zdo.GetString(ZDone, ""), nonce, k));
        if (ack) _nv.InvokeRPC(sender, RpcAck, nonce);
    }

    /// <summary>
    /// Returns the letter stored for the nonce, or '\0' for nonce 0 or an unknown nonce.
    /// </summary>
    private char DoneOf(long nonce) => nonce == 0 ? '\0' : DoneFind(_nv.GetZDO().GetString(ZDone, ""), nonce);

    /// <summary>
    /// Remembers up to 64 handled give nonces in arrival order, dropping the oldest, and returns
    /// false for one already seen; nonce 0 always counts as new.
    /// </summary>
    internal static bool FirstGive(long nonce)
    {
        if (nonce == 0L) return true;
        if (!s_given.Add(nonce)) return false;
        s_givenOrder.Enqueue(nonce);
        while (s_givenOrder.Count > 64)
            s_given.Remove(s_givenOrder.Dequeue());
        return true;
    }

    /// <summary>
    /// Runs each frame while requests are pending; each due request of the local player is resent,
    /// or, from the tenth try, handled by the fallback decision.
    /// </summary>
    private static void Tick()
    {
        float now = UnityEngine.Time.unscaledTime;
        for (int i = s_pend.Count - 1; i >= 0; i--)
        {
            var p = s_pend[i];
            if (p.Player == null) continue;
            if (p.Player != Player.m_localPlayer) continue;
            if (!RetryDue(p.At, now)) continue;
            // When the decision is neither Return nor Skip, the request is sent again as usual.
            if (GiveUp(p.Tries))
            {
                var act = FallbackAct(p);
                // Return removes the request and undoes it for the player; Skip removes it because
                // the ZDO shows the owner already did the work.
                if (act == MagiaStationRules.FallbackAct.Return) { s_pend.RemoveAt(i); Fallback(p); continue; }
                if (act == MagiaStationRules.FallbackAct.Skip) { s_pend.RemoveAt(i);
                    MagiaRunicznaPlugin.Log?.LogInfo($"Krąg (0.40.216): {p.Op} – właściciel zapisał wykonanie w ZDO stacji, nic nie cofam");
                    continue; }
            }
            p.Tries++; p.At = now;
            try { Send(p); } catch (Exception e) { MagiaLog.Site("MagiaRuneStationPiece.Pending.Send", e); }
        }
    }

    /// <summary>
    /// Collects whether the station is still reachable and which letter the ZDO holds for the
    /// nonce, then leaves the choice to MagiaStationRules.FallbackDecision.
    /// </summary>
    private static MagiaStationRules.FallbackAct FallbackAct(Pend p)
    {
        bool owned = false;
        char done = '\0';
        try
        {
            if (p.St != null && p.St.Valid)
            {
                owned = true;
                done = DoneFind(p.St._nv.GetZDO().GetString(ZDone, ""), p.Nonce);
            }
        }
        catch (Exception e) { owned = false; MagiaLog.Site("MagiaRuneStationPiece.Pending.FallbackAct", e); }
        // A take has no expected letter, so its fallback never finds it already finished through
        // this check.
        char expected = p.Op == Op.Put ? 'p'
            : p.Op == Op.Craft ? 'c' : '\0';
        return MagiaStationRules.FallbackDecision(
            MagiaTx.StationCheckResult, expected, done, owned, p.Tries, RetryMax);
    }

    /// <summary>
    /// Undoes a failed request for its own player: a put gives the item back and a craft returns
    /// the recipe materials.
    /// </summary>
    private static void Fallback(Pend p)
    {
        Player me = Player.m_localPlayer;
        if (me == null || me != p.Player) return;
        try
        {
            var req = new ZPackage(p.Pkg);
            int rune = req.ReadInt(); string name = req.ReadString();
            if (p.Op == Op.Put)
            {
                float charge = req.ReadSingle();
                int kind = ReadKind(req);
                string blob = ReadBlob(req);
                // FirstGive stops a late give from the owner and this local return from both
                // adding the item.
                if (FirstGive(p.Nonce))
                {
                    if (kind == KindEnchant) MagiaEnchant.Give(me, blob, charge);
                    else MagiaAmulet.Give(me, rune, name, charge, kind);
                }
            }
            else if (p.Op == Op.Craft)
            {
                int kind = ReadKind(req);
                MagiaAmulet.Refund(me.GetInventory(),
                    MagiaAmulet.RecipeFor(kind, (MagiaRuneId)(byte)Mathf.Clamp(rune, 0, 255)));
            }
            // A take gives nothing back locally; the item stays in the station socket.
            if (p.Op == Op.Take && MagiaTx.StationCheckResult)
                MagiaRunicznaPlugin.Log?.LogWarning($"Krąg (0.40.216): brak odpowiedzi właściciela po {RetryMax} próbach – Zabierz: nic nie zabrano po stronie gracza, przedmiot czeka w stacji");
            else MagiaRunicznaPlugin.Log?.LogWarning($"Krąg (0.39.46): brak odpowiedzi właściciela po {RetryMax} próbach – {p.Op} cofnięte u gracza");
        }
        catch (Exception e) { MagiaLog.Site("MagiaRuneStationPiece.Pending.Fallback", e); }
    }

    private static GameObject s_runner;

    /// <summary>
    /// Creates one hidden object that survives scene loads and carries the Runner, so resending
    /// goes on even after the station that created a request is gone.
    /// </summary>
    private static void EnsureRunner()
    {
        if (s_runner != null) return;
        s_runner = new GameObject("MagiaKragPending") { hideFlags = HideFlags.HideAndDontSave };
        UnityEngine.Object.DontDestroyOnLoad(s_runner);
        s_runner.AddComponent<Runner>();
    }

    /// <summary>
    /// Calls Tick each frame while any request is pending and logs any exception it throws.
    /// </summary>
    private sealed class Runner : MonoBehaviour
    {
        private void Update()
        {
            if (s_pend.Count == 0) return;
            try { Tick(); }
            catch (Exception e) { MagiaLog.Site("MagiaRuneStationPiece.Pending.Tick", e); }
        }
    }

    internal enum Op { Put, Craft, Take }
    /// <summary>
    /// One in-flight request: the station, operation, nonce, every owner it was sent to, the player
    /// who made it, the request bytes, last send time and try count.
    /// </summary>
    private sealed class Pend
    {
        public MagiaRuneStationPiece St;
        public Op Op;
        public long Nonce;
        public readonly HashSet<long> Owners = new HashSet<long>();
        public Player Player;
        public byte[] Pkg;
        public float At;
        public int Tries;
    }

    /// <summary>
    /// Pending requests of all stations on this client, shared through the static runner.
    /// </summary>
    private static readonly List<Pend> s_pend = new List<Pend>();
    /// <summary>
    /// s_given and s_givenOrder together hold the last 64 handled give nonces for FirstGive.
    /// </summary>
    private static readonly HashSet<long> s_given = new HashSet<long>();
    private static readonly Queue<long> s_givenOrder = new Queue<long>();

    /// <summary>
    /// Resends each due charge request of the local player to the current owner, waiting at least
    /// one second between sends of the same request.
    /// </summary>
    private void RetryChargeRequests500()
    {
        if (!Valid) return;
        for (int i = _requests500.Count - 1; i >= 0; i--)
        {
            if (i >= _requests500.Count) continue;
            var request = _requests500[i];
            if (request.Player == null || request.Player != Player.m_localPlayer) continue;
            if (Time.unscaledTime < request.Next) continue;
            long owner = _nv.GetZDO().GetOwner();
            if (owner == 0L) continue;
            // The next send time is set before sending, so a request reached again in the same
            // second is not sent twice.
            request.Next = Time.unscaledTime + 1f;
            _nv.InvokeRPC(owner, "MR_StationCharge480", new ZPackage(request.Payload));
        }
    }

    /// <summary>
    /// One sequenced charge request: its sequence nonce, the player who made it, the request bytes
    /// and the unscaled time of its next send.
    /// </summary>
    private sealed class ChargeRequest500
    {
        internal ChargeRequest500(long seq, Player player, byte[] payload)
        {
            Seq = seq; Player = player; Payload = payload; Next = 0f;
        }

        internal long Seq;
        internal Player Player;
        internal byte[] Payload;
        internal float Next;
    }

    /// <summary>
    /// Parses the reply queue; tokens without exactly three parts or with unparsable numbers are
    /// skipped, so an empty string gives an empty list.
    /// </summary>
    private List<Reply480> Replies480()
    {
        var result = new List<Reply480>();
        string value = _nv.GetZDO().GetString(BackQueue480, "");
        foreach (var token in value.Split(';'))
        {
            var parts = token.Split(',');
            // Base64 payloads contain no commas or semicolons, so splitting on them keeps each
            // payload whole.
            if (parts.Length == 3 && long.TryParse(parts[0], out long seq)
                && long.TryParse(parts[1], out long player))
                result.Add(new Reply480 { Seq = seq, Player = player, Payload = parts[2] });
        }
        return result;
    }

    /// <summary>
    /// Writes the list back as "seq,player,payload" joined by semicolons, using invariant culture
    /// for the numbers.
    /// </summary>
    private void WriteReplies480(List<Reply480> list)
    {
        var text = new List<string>();
        foreach (var r in list)
            text.Add(r.Seq.ToString(CultureInfo.InvariantCulture) + "," +
                     r.Player.ToString(CultureInfo.InvariantCulture) + "," + r.Payload);
        _nv.GetZDO().Set(BackQueue480, string.Join(";", text.ToArray()));
    }

    /// <summary>
    /// Every peer first resends its own charge requests; the owner then, at most once a second,
    /// sends each queued reply to the peer that owns the matching player.
    /// </summary>
    private void SupplyReplyTick()
    {
        RetryChargeRequests500();
        if (!Valid || !_nv.IsOwner() || Time.unscaledTime < _replyAt480) return;
        _replyAt480 = Time.unscaledTime + 1f;
        var list = Replies480();
        // Each reply goes to the first player with the matching player id; the inner loop stops
        // after that attempt, even if it threw.
        foreach (var r in list)
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || p.GetPlayerID() != r.Player) continue;
                var nv = p.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                try { _nv.InvokeRPC(nv.GetZDO().GetOwner(), "MR_StationBack480", new ZPackage(Convert.FromBase64String(r.Payload))); break; }
                catch (Exception e) { MagiaLog.Site("Station.Reply480", e); break; }
            }
    }

    internal void RequestCharge(float pay, float gebo, int id, ZDOID source)
    {
        RequestCharge500(pay, gebo, id, source);
    }

    /// <summary>
    /// Refuses negative, non-finite or all-zero amounts; when the station is gone, Gebo from a
    /// supply source is given back at once.
    /// </summary>
    private void RequestCharge500(float pay, float gebo, int id, ZDOID source)
    {
        if (!MagiaTx.Finite(pay) || !MagiaTx.Finite(gebo) || pay < 0f || gebo < 0f || pay + gebo <= 0f) return;
        if (!Valid) { MagiaSupplyDelivery.RestoreCredit(source, gebo); return; }
        var player = Player.m_localPlayer;
        if (player == null) return;
        var seq = NewNonce();
        var p = new ZPackage();
        p.Write(pay); p.Write(gebo); p.Write(id); p.Write(source); p.Write(seq);
        // Next starts at 0, so the call below sends the request immediately.
        _requests500.Add(new ChargeRequest500(seq, player, p.GetArray()));
        RetryChargeRequests500();
    }

    /// <summary>
    /// Owner side of a sequenced charge: adds once per sequence number, queues the refund reply in
    /// the ZDO and pushes it out at once.
    /// </summary>
    private void RPC_Charge480(long sender, ZPackage pkg)
    {
        try
        {
            if (!Valid || !_nv.IsOwner() || pkg == null) return;
            float pay = pkg.ReadSingle(); float gebo = pkg.ReadSingle();
            int id = pkg.ReadInt(); ZDOID source = pkg.ReadZDOID(); long seq = pkg.ReadLong();
            if (pay < 0f || gebo < 0f || !MagiaTx.Finite(pay) || !MagiaTx.Finite(gebo)) return;
            long player = MagiaSupplyDelivery.PlayerIdForPeer(sender);
            if (player == 0L || seq == 0L) return;
            // A repeated sequence number is not charged again; it resets the reply timer so queued
            // replies are sent at once.
            if (DoneOf(seq) != 0) { _replyAt480 = 0f; SupplyReplyTick(); return; }
            var list = Replies480();
            // With 128 replies queued the request is dropped unanswered and the client keeps
            // resending it.
            if (list.Count >= 128) return;
            // The station identity is created on first use and then kept in the ZDO for later
            // replies.
            if (_nv.GetZDO().GetString(BackIdentity480, "").Length == 0)
                _nv.GetZDO().Set(BackIdentity480, Guid.NewGuid().ToString("N"));
            var store = Store;
            // Charge is added only when the socket id in the request still matches, so a request
            // for an item that has left the socket gives back all of pay and gebo.
            float added = StationSocket.IdMatches(id, store.GetInt("mr_krag_p_id", 0))
                ? AddToSocket(pay + gebo, fromGebo: false) : 0f;
            var answer = new ZPackage();
            answer.Write(EitrBack(pay, gebo, added));
            answer.Write(GeboBack(pay, gebo, added));
            answer.Write(source);
            answer.Write(seq);
            // The reply is queued before the sequence is marked done, so a duplicate request finds
            // a queued answer to resend.
            list.Add(new Reply480 { Seq = seq, Player = player, Payload = Convert.ToBase64String(answer.GetArray()) });
            WriteReplies480(list);
            // The ack this sends carries the sequence number; RPC_Ack drops only s_pend entries
            // with that nonce.
            Done(sender, seq, 'c');
            _replyAt480 = 0f;
            SupplyReplyTick();
        }
        catch (Exception e) { MagiaLog.Site("Station.Charge480", e); }
    }

    /// <summary>
    /// Client side of a charge reply: accepts it only from the owner and only while the owner still
    /// queues it for this player, applies each sequence once, then acks.
    /// </summary>
    private void RPC_Back480(long sender, ZPackage pkg)
    {
        try
        {
            if (!Valid || sender != _nv.GetZDO().GetOwner() || pkg == null) return;
            float eitr = pkg.ReadSingle(); float gebo = pkg.ReadSingle();
            ZDOID source = pkg.ReadZDOID(); long seq = pkg.ReadLong();
            if (eitr < 0f || gebo < 0f || !MagiaTx.Finite(eitr) || !MagiaTx.Finite(gebo)) return;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            var active = new HashSet<string>();
            bool current = false;
            foreach (var r in Replies480())
                if (r.Player == p.GetPlayerID())
                {
                    active.Add(r.Seq.ToString(CultureInfo.InvariantCulture));
                    if (r.Seq == seq) current = true;
                }
            // A sequence no longer queued for this player has already been acked and is ignored.
            if (!current) return;
            // Applied sequence numbers are kept in the player's custom data under a key with this
            // station's identity, so a reply is applied once even after a relog.
            string key = "MR_stationback480_" + _nv.GetZDO().GetString(BackIdentity480, "");
            p.m_customData.TryGetValue(key, out var raw);
            var seen = new List<string>((raw ?? "")
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            // Drops remembered numbers the owner no longer queues, which keeps the saved list as
            // short as the queue.
            seen.RemoveAll(token => !active.Contains(token));
            string id = seq.ToString(CultureInfo.InvariantCulture);
            if (!seen.Contains(id))
            {
                // The flag opens the receipt check in RPC_EitrBack just for this call, and the
                // finally block closes it even if the call throws.
                _receivingReceipt500 = true;
                try { RPC_EitrBack(sender, eitr); }
                finally { _receivingReceipt500 = false; }
                if (gebo > 0f)
                {
                    // Gebo from a supply source returns to that source's credit; with no source it
                    // returns to the Gebo feed at the station.
                    if (source == ZDOID.None)
                        RuneOfGebo.GeboFeed.ReturnForStation(transform.position, gebo);
                    else MagiaSupplyDelivery.RestoreCredit(source, gebo);
                }
                seen.Add(id);
                p.m_customData[key] = string.Join(",", seen.ToArray());
            }
            // The request is removed and the ack sent even for a repeat, so the owner can drop the
            // queued reply.
            _requests500.RemoveAll(request => request.Seq == seq && request.Player == p);
            var ack = new ZPackage();
            ack.Write(seq); ack.Write(p.GetPlayerID());
            _nv.InvokeRPC(sender, "MR_StationBackAck480", ack);
        }
        catch (Exception e) { MagiaLog.Site("Station.Back480", e); }
    }

    /// <summary>
    /// Owner removes the acked reply, but only when the sender's peer maps to the player id in the
    /// ack.
    /// </summary>
    private void RPC_BackAck480(long sender, ZPackage pkg)
    {
        try
        {
            if (!Valid || !_nv.IsOwner() || pkg == null) return;
            long seq = pkg.ReadLong(); long player = pkg.ReadLong();
            if (MagiaSupplyDelivery.PlayerIdForPeer(sender) != player) return;
            var list = Replies480();
            list.RemoveAll(r => r.Seq == seq && r.Player == player);
            WriteReplies480(list);
        }
        catch (Exception e) { MagiaLog.Site("Station.BackAck480", e); }
    }

    private sealed class Reply480 { internal long Seq; internal long Player; internal string Payload; }
    private float _replyAt480;
    /// <summary>
    /// Set only while RPC_Back480 applies a receipt; RPC_EitrBack and RPC_EitrBack2 return early
    /// when it is false.
    /// </summary>
    private bool _receivingReceipt500;

    /// <summary>
    /// Working gives full glow; a near player gives 0.3 plus the flash (1.0 right on arrival,
    /// settling at 0.3 after about 0.9 s); otherwise 0.
    /// </summary>
    internal static float GlowLevel(bool near, bool working, float flash)
    {
        if (working) return 1f;
        return near ? Mathf.Clamp01(0.3f + flash) : 0f;
    }

    /// <summary>
    /// Runs the charge reply loops and Gebo charging every frame, then updates proximity, motes,
    /// light and glow alpha.
    /// </summary>
    private void Update()
    {
        SupplyReplyTick();
        try { GeboTick(); }
        catch (Exception e) { MagiaLog.Site("MagiaRuneStationPiece.GeboTick", e); }
        // Without a glow renderer nothing visual is updated, motes and light included.
        if (_glow == null) return;
        // Sprawdzenie bliskości raz na 0,25 s, nie co klatkę.
        if (Time.time >= _checkAt)
        {
            _checkAt = Time.time + 0.25f;
            bool near = false;
            try
            {
                var players = Player.GetAllPlayers();
                for (int i = 0; i < players.Count; i++)
                {
                    var p = players[i];
                    if (p != null && !p.IsDead() && (p.transform.position - transform.position).sqrMagnitude < 16f)
                    { near = true; break; }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaRuneStationPiece.Update#1", e); }
            // The flash starts only when no player was near at the previous check.
            if (near && !_near) _flash = 0.7f;
            _near = near;
        }
        _flash = Mathf.Max(0f, _flash - Time.deltaTime * 0.8f);
        bool working = Working;
        UpdateMotes(working);
        float target = GlowLevel(_near, working, _flash);
        // While working the target pulses between 0.7 and 1.0 with the sine of time.
        if (working) target *= 0.85f + 0.15f * Mathf.Sin(Time.time * 3f);
        // The level moves at most 2.5 per second, so a full fade in or out takes about 0.4 s.
        _level = Mathf.MoveTowards(_level, target, Time.deltaTime * MoteRateNear);
        _glow.enabled = _level > 0.01f;
        if (_glow.enabled) _glowMat.color = new Color(1f, 0.78f, 0.35f, _level);
    }

    /// <summary>
    /// The text goes through MagiaHintDedup.Strip and is localized when a Localization instance
    /// exists; on an exception the stripped text is returned without localization.
    /// </summary>
    public string GetHoverText()
    {
        var raw = "Krąg runiczny\n[<color=yellow><b>$KEY_Use</b></color>] Otwórz";
        try { return Localization.instance != null ? Localization.instance.Localize(MagiaHintDedup.Strip(raw)) : MagiaHintDedup.Strip(raw); }
        catch (Exception e) { MagiaLog.Site("MagiaRuneStationPiece.GetHoverText", e); return MagiaHintDedup.Strip(raw); }
    }

    public string GetHoverName()
    {
        return "Krąg runiczny";
    }

    public float GetHoverOffset() => 0f;

    /// <summary>
    /// Only a short press by the local player opens the station panel; holds and other humanoids
    /// are refused.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null || user != Player.m_localPlayer) return false;
        MagiaRuneStationPanel.Open(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
