/*
 * Runs a ship-mounted flight altar whose eitr pool, heart count, burning-heart seconds and flight
 * flags all live in its network ZDO. Update drives everything in order: it retries the local
 * player's open transfer, runs a half-second owner tick that charges the pool while the pinned
 * ship is in flight, lets non-owners claim ownership, refreshes cached reads for visuals, handles
 * aim-and-hold input, and animates the model. Players add eitr or hearts through a request kept in
 * their character's custom data, sent by RPC to the ZDO owner, recorded in a ledger string on the
 * ZDO, and closed by a receipt or by reading that ledger. Destruction refunds the pool to a nearby
 * player and drops hearts as items. LateUpdate removes the younger of two altars pinned to one
 * ship, and static state (All, the seen map, the refunded set) is shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna;

// Ołtarz Lotu: stawiany na pokładzie statku. Czyta przypięcie statku z własnej
// strefy, więc ten sam system przypinania wskazuje na ten sam statek. Zasila
// lot statku eitrem z cokołu i Runicznymi Sercami. Cała księgowość w ZDO.
// Dwa ołtarze na jednym statku: starszy zostaje, młodszy znika.
public sealed class MagiaAltarPiece : MonoBehaviour, Hoverable
{
    private ZNetView _nv;
    private MagiaShipPin _pin;
    /// <summary>
    /// Next Time.time at which OwnerTick may run; Update pushes it forward by 0.5 s each run.
    /// </summary>
    private float _ownerTickAt;
    /// <summary>
    /// Time of the previous OwnerTick, used to measure its dt; Awake seeds it, so the first tick
    /// measures from spawn.
    /// </summary>
    private float _lastTickAt;
    private float _readAt;
    private float _logAt;
    private float _farAt;
    private bool _far;
    private bool _hintShown;
    private bool _aimedLast;
    private bool _bornLogged;
    private float _eHeld;        // sekundy trzymania E przez gracza
    private float _pourAcc;      // zebrany przydział do wysłania bieżącej prośbie.
    private float _pourSendAt;   // czas najbliższej wysyłki zebranego przydziału.
    /// <summary>
    /// Ship ZDO captured by OwnerTick only while the ship is in flight; Update polls it every frame
    /// so a set mr_lot_s flag is latched between owner ticks.
    /// </summary>
    private ZDO _shipZdoCache;
    /// <summary>
    /// Latched by Update when the cached ship ZDO shows mr_lot_s == 1, and consumed and reset by
    /// the next OwnerTick, so a flag that is set and cleared between two ticks is still seen.
    /// </summary>
    private bool _shiftSeen;
    private float _aimOkAt = float.NegativeInfinity;  // Ostatnia chwila poprawnego celowania w ołtarz.
    private readonly AltarPourReadout _pourReadout = new AltarPourReadout();
    private float _pourInFlight; // Cena dolewania wysłanej prośby; jej zaksięgowanie wygasza wolumen.
    private long _pourRpcOwner;  // Właściciel, do którego wysłano prośbę; odpowiedź musi pochodzić od niego.
    private readonly MagiaAltarRules.Store _store = new MagiaAltarRules.Store();
    private readonly MagiaAltarRules.Pay _pay = new MagiaAltarRules.Pay();
    /// <summary>
    /// Every live instance: added in Awake, removed in OnDestroy, and scanned by CountOnShip,
    /// GuardCheck and RigidbodyCount, which skip null entries.
    /// </summary>
    internal static readonly List<MagiaAltarPiece> All = new List<MagiaAltarPiece>();
    /// <summary>
    /// Per altar ZDO id: the last seen owner, the owner before that, the pool and the time of the
    /// record. NoteSeen818 fills it, and OnRefund818 consults it when deciding whether to credit a
    /// refund.
    /// </summary>
    private static readonly Dictionary<ZDOID, Seen818> s_seen818 = new Dictionary<ZDOID, Seen818>();
    private sealed class Seen818
    {
        internal long Owner;
        internal long PrevOwner;
        internal float Pool;
        internal float At;
    }
    // Ołtarze, za które zwrot po rozbiórce już przyjęto.
    private static readonly HashSet<ZDOID> s_refunded818 = new HashSet<ZDOID>();
    /// <summary>
    /// Reused buffer of session ids of players aboard, filled by ClaimTick to avoid an allocation
    /// every second.
    /// </summary>
    private static readonly List<long> s_aboard = new List<long>(8);

    /// <summary>
    /// Reused buffer of other altars' order keys, filled by GuardCheck.
    /// </summary>
    private static readonly List<MagiaPillarShipRules.Key> s_keys = new List<MagiaPillarShipRules.Key>();
    // Model: 5 słupków + kula + 2 Serca.
    private Transform _model;
    private Transform _ball;
    private Light _light;
    private readonly Transform[] _posts = new Transform[5];
    private readonly Renderer[] _heartR = new Renderer[2];
    /// <summary>
    /// Progress from the rest pose (0) to the flying pose (1), eased into s inside Animate.
    /// </summary>
    private float _t;
    private float _orbit;
    private bool _flyCache;
    private float _poolCache;
    private float _heartSecCache;
    private float _orbS = -1f;   // płynna skala kuli
    private int _heartsCache;
    /// <summary>
    /// -1 forces the first Animate call to set the heart materials, because no real count equals
    /// it.
    /// </summary>
    private int _heartsShown = -1;
    private MagiaAltarFx _fx;
    private readonly MagiaAltarRules.Visual _vis = new MagiaAltarRules.Visual();
    private static Material s_sparkMat;
    private ParticleSystem _sparks;
    private bool _sparksOn;
    private bool _fxFailed;
    private bool _near;

    internal bool Placed => _nv != null && _nv.IsValid();
    private ZDO Z => _nv != null && _nv.IsValid() ? _nv.GetZDO() : null;
    internal bool Valid => Z != null;
    internal ZDOID ZdoId => Z?.m_uid ?? ZDOID.None;
    internal MagiaShipPin Pin => _pin != null ? _pin : (_pin = GetComponent<MagiaShipPin>());
    internal bool ShipVerified => Pin != null && Pin.Verified;
    /// <summary>
    /// The stored value is clamped to at least 0, and an altar without a ZDO reports 0.
    /// </summary>
    internal float Pool => Z != null ? Mathf.Max(0f, Z.GetFloat("mr_olt_pool", 0f)) : 0f;
    internal int Hearts => Z != null ? Mathf.Max(0, Z.GetInt("mr_olt_serc", 0)) : 0;
    internal float HeartSec => Z != null ? Mathf.Max(0f, Z.GetFloat("mr_olt_serc_s", 0f)) : 0f;
    /// <summary>
    /// Written only by OwnerTick: 1 while the selected altar's ship is in flight, otherwise 0.
    /// </summary>
    internal bool Flying => Z != null && Z.GetInt("mr_olt_fly", 0) == 1;
    /// <summary>
    /// Written by OwnerTick with the result of the readiness check on the ground or the payment in
    /// flight.
    /// </summary>
    internal bool FlightOk => Z != null && Z.GetBool("mr_lot_ok", false);
    /// <summary>
    /// Millisecond timestamp that OwnerTick writes on every in-flight tick, paid or not.
    /// </summary>
    internal long FlightBeatMs => Z != null ? Z.GetLong("mr_lot_t", 0L) : 0L;

    internal float ReadyPoolNeeded() => MagiaAltarRules.ReadyPool(MagiaAltar.Upkeep);

    /// <summary>
    /// A start needs at least one heart and a pool no smaller than ReadyPool of the current upkeep.
    /// </summary>
    internal bool ReadyToStart() => Hearts >= 1 && Pool >= ReadyPoolNeeded();

    // Statek, który ołtarz zasila: zweryfikowane przypięcie albo zapis
    // przypięcia we własnym ZDO.
    internal bool ShipKey(out long user, out long id)
    {
        // Outputs are zeroed first, so callers see 0:0 whenever the method returns false early.
        user = 0L;
        id = 0L;
        ZDO z = Z;
        if (z == null) return false;
        MagiaShipPin pin = Pin;
        // A verified pin is preferred; otherwise the pin ids saved in this altar's own ZDO are
        // used, and IsPinned decides the result either way.
        if (pin != null && pin.Verified && ShipPinRules.IsPinned(pin.BoundShipUser, pin.BoundShipId))
        {
            user = pin.BoundShipUser;
            id = pin.BoundShipId;
            return true;
        }
        user = z.GetLong("mr_ps_u", 0L);
        id = z.GetLong("mr_ps_i", 0L);
        return ShipPinRules.IsPinned(user, id);
    }

    // Klucz kolejki: znacznik przypięcia, a przy remisie identyfikator ZDO.
    // Starszy ołtarz wygrywa.
    internal MagiaPillarShipRules.Key ShipOrderKey()
    {
        ZDO z = Z;
        // Without a ZDO the key gets the largest possible stamp and zero ids; with a ZDO it uses
        // the pin stamp and the ZDO uid parts as the tie-break.
        if (z == null) return new MagiaPillarShipRules.Key(long.MaxValue, 0L, 0L);
        return new MagiaPillarShipRules.Key(z.GetLong("mr_ps_t", 0L), z.m_uid.UserID, z.m_uid.ID);
    }

    // Liczba postawionych ołtarzy przypiętych do danego statku, bez wskazanego.
    internal static int CountOnShip(long user, long id, MagiaAltarPiece except)
    {
        int n = 0;
        foreach (MagiaAltarPiece have in All)
        {
            // Skips null entries, the excluded altar and altars whose network view is not valid,
            // so the caller can count everyone else on its ship.
            if (have == null || have == except || !have.Placed) continue;
            if (have.ShipKey(out long u, out long i) && u == user && i == id) ++n;
        }
        return n;
    }
    private void Awake()
    {
        // Model parts are found by child name; any missing child leaves a null slot, and every
        // later use checks for null.
        _nv = GetComponent<ZNetView>();
        _model = transform.Find("OltarzModel");
        if (_model != null)
        {
            _ball = _model.Find("Kula");
            for (int i = 0; i < _posts.Length; i++)
            {
                _posts[i] = _model.Find("Slupek" + i);
            }
            for (int i = 0; i < 2; i++)
            {
                Transform h = _model.Find("Serce" + i);
                _heartR[i] = h != null ? h.GetComponent<Renderer>() : null;
            }
            Transform l = _model.Find("Swiatlo");
            _light = l != null ? l.GetComponent<Light>() : null;
        }
        // Registered before the RPCs, so CountOnShip and GuardCheck on other altars see this one
        // even when it has no ZDO yet.
        All.Add(this);
        if (GetComponent<MagiaAltarAnchor>() == null) gameObject.AddComponent<MagiaAltarAnchor>();
        var wear = GetComponent<WearNTear>();
        // The destroy callback handles refunds and heart drops; it is hooked only when a WearNTear
        // is present.
        if (wear != null) wear.m_onDestroyed += OnPieceDestroyed;
        if (_nv != null && _nv.GetZDO() != null)
        {
            // RPCs and sparks are set up only when the view already has a ZDO. The four legacy
            // names below are registered only so that old-protocol calls are logged and dropped.
            RegisterTransfers500();
            _nv.Register<float>("MR_OltarzDolej", RPC_Pour);
            _nv.Register<float, float>("MR_OltarzDolejOk", RPC_PourAck);
            _nv.Register<int>("MR_OltarzSerce", RPC_Heart);
            _nv.Register<int, int>("MR_OltarzSerceOk", RPC_HeartAck);
            BuildSparks();
        }
        _lastTickAt = Time.time;
    }

    private void BuildSparks()
    {
        try
        {
            GameObject go = new GameObject("Iskry");
            go.transform.SetParent(_model != null ? _model : transform, false);
            go.transform.localPosition = new Vector3(0f, 0.86f, 0f);
            _sparks = MagiaGraphics.Track(go.AddComponent<ParticleSystem>());
            // Stopped and cleared while it is configured; Play at the end restarts it with an
            // emission rate of zero, so nothing is shown until SetSparks raises the rate.
            _sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = _sparks.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.04f, 0.12f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.02f, 0.04f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.78f, 0.5f, 1f, 0.9f));
            main.gravityModifier = -0.01f;
            main.maxParticles = 40;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            ParticleSystem.EmissionModule emis = _sparks.emission;
            emis.rateOverTime = 0f;
            ParticleSystem.ShapeModule shape = _sparks.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.22f;
            var col = _sparks.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            // Colour stays constant while alpha rises from 0 to 0.9 at a quarter of the lifetime
            // and falls back to 0 at the end, so each spark fades in and out.
            g.SetKeys(new[] { new GradientColorKey(new Color(0.78f, 0.5f, 1f), 0f), new GradientColorKey(new Color(0.78f, 0.5f, 1f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.25f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            ParticleSystemRenderer rend = go.GetComponent<ParticleSystemRenderer>();
            if (rend != null)
            {
                // One material is built once and shared by every altar's sparks; if no shader is
                // found it stays null, and the particles keep the renderer's default material.
                if (s_sparkMat == null)
                {
                    Shader sh = FxUtil.FindTransparentShader(out _) ?? Shader.Find("Sprites/Default");
                    if (sh != null)
                    {
                        s_sparkMat = new Material(sh) { name = "OltarzIskra" };
                        if (s_sparkMat.HasProperty("_MainTex"))
                        {
                            s_sparkMat.mainTexture = RuneOfTiwaz.TiwazShot.GasTexture();
                        }
                    }
                }
                if (s_sparkMat != null) rend.sharedMaterial = s_sparkMat;
            }
            _sparks.Play();
        }
        catch (Exception ex)
        {
            // Any failure is only logged, so the altar works without sparks.
            MagiaLog.Site("MagiaAltarPiece.BuildSparks", ex);
        }
    }
    private void OnDestroy()
    {
        All.Remove(this);
        if (_fx != null) { _fx.Dispose(); _fx = null; }
        // The HUD line is cleared only when this altar was the one that set it.
        if (_hintShown) { MagiaHudStatusLines.Clear("oltarz.dolej"); }
        if (MagiaAltarPanel.Target == this) MagiaAltarPanel.Close();
    }

    private void Update()
    {
        // Nothing runs until the network view has a ZDO.
        if (!Valid) return;
        // Runs before the distance check, so an open request is retried and the owner assigns an
        // identity even when the camera is far away.
        TransferTick500();
        if (_nv.IsOwner() && Time.time >= _ownerTickAt)
        {
            _ownerTickAt = Time.time + 0.5f;
            // Owner tick errors are throttled to one warning every 10 s per key instead of being
            // logged every half second.
            try { OwnerTick(); }
            catch (Exception ex) { MagiaLog.Throttled("oltarz.owner", "Ołtarz lotu (takt właściciela): " + ex.Message, 10f, LogLevel.Warning); }
        }
        else if (!_nv.IsOwner())
        {
            ClaimTick();
        }
        // Catches a shift flag set between owner ticks; OwnerTick passes it on as the latched
        // shift and resets it.
        if (_shipZdoCache != null && !_shiftSeen && _nv.IsOwner()
            && _shipZdoCache.GetInt("mr_lot_s", 0) == 1)
        {
            _shiftSeen = true;
        }
        if (!_bornLogged)
        {
            // The placement summary is logged once per instance, on the first frame with a valid
            // ZDO.
            _bornLogged = true;
            long u = 0L, i = 0L;
            bool on = ShipKey(out u, out i);
            MagiaRunicznaPlugin.Log?.LogInfo("Ołtarz lotu: stoi w " + transform.position.ToString("F1") + ", statek "
                + (on ? u + ":" + i : "(jeszcze nie przypięty)") + ", eitr " + Pool.ToString("0") + "/" + MagiaAltar.Cap.ToString("0")
                + ", Serca " + Hearts + "/" + MagiaAltar.HeartsMax + ", właściciel ZDO: " + (_nv.IsOwner() ? "ja" : "inny gracz"));
        }
        if (Time.time >= _readAt)
        {
            // ZDO reads used by animation are cached every 0.1 s instead of every frame; the seen
            // record and the pour effect are refreshed on the same beat.
            _readAt = Time.time + 0.1f;
            _flyCache = Flying;
            _poolCache = Pool;
            _heartsCache = Hearts;
            _heartSecCache = HeartSec;
            NoteSeen818();
            MagiaPourFx.Poll(_model != null ? _model : transform, Z, new Vector3(0f, 0.86f, 0f), 7);
            MagiaAltarRules.VisualState(_poolCache, MagiaAltar.Cap, _heartsCache, _heartSecCache,
                MagiaAltar.HeartSeconds, _flyCache, _vis);
        }
        if (Time.time >= _farAt)
        {
            _farAt = Time.time + 0.5f;
            Camera cam = Utils.GetMainCamera();
            // Distances are compared as squares in world units, once every half second. Example: a
            // camera 30 units away gives 900, which is neither above 1600 (far) nor below 625
            // (near). Without a camera, both flags are false.
            float sq = cam != null ? (cam.transform.position - transform.position).sqrMagnitude : 0f;
            float kHidePx = 40f;
            float kNearPx = 25f;
            _far = cam != null && sq > kHidePx * kHidePx;
            _near = cam != null && sq < kNearPx * kNearPx;
        }
        // Input is ignored beyond 40 units; animation still runs, but in its cheap far mode.
        if (!_far) LocalInput();
        Animate(_far);
    }

    // Jednorazowe podpięcie do ZRoutedRpc bieżącej sesji.
    private static object s_refundReg;
    private const string RpcRefund818 = "MR_OltarzZwrot818";
    internal static void EnsureRpc()
    {
        // Registration is repeated whenever ZRoutedRpc.instance is a different object from the one
        // last registered, and skipped while there is none.
        if (ZRoutedRpc.instance == null || ReferenceEquals(s_refundReg, ZRoutedRpc.instance)) return;
        ZRoutedRpc.instance.Register<float>("MR_OltarzZwrot", OnRefund);
        ZRoutedRpc.instance.Register<ZPackage>(RpcRefund818, OnRefund818);
        s_refundReg = ZRoutedRpc.instance;
    }

    /// <summary>
    /// Next time any altar may purge stale seen records; it is shared by all instances.
    /// </summary>
    private static float s_seenPurgeAt818;

    /// Co dotąd niósł każdy żywy ołtarz i komu wolno to odebrać.
    private void NoteSeen818()
    {
        ZDO z = Z;
        if (z == null) return;
        if (!s_seen818.TryGetValue(z.m_uid, out Seen818 seen))
        {
            seen = new Seen818();
            s_seen818[z.m_uid] = seen;
        }
        long owner = z.GetOwner();
        // On an owner change the old owner is kept as PrevOwner; both are later handed to the
        // refund rules. The first call moves 0 into PrevOwner.
        if (owner != seen.Owner) { seen.PrevOwner = seen.Owner; seen.Owner = owner; }
        seen.Pool = _poolCache;
        seen.At = Time.time;
        // The purge runs at most once a minute across all altars and drops records not refreshed
        // for 120 s. Example: an altar last noted at t=100 is removed by the first purge at or
        // after t=220.
        if (Time.time < s_seenPurgeAt818) return;
        s_seenPurgeAt818 = Time.time + 60f;
        var drop = new List<ZDOID>();
        foreach (KeyValuePair<ZDOID, Seen818> kv in s_seen818)
        {
            if ((Time.time - kv.Value.At) > 120f) drop.Add(kv.Key);
        }
        for (int i = 0; i < drop.Count; i++) s_seen818.Remove(drop[i]);
    }

    private static void OnRefund818(long sender, ZPackage pkg)
    {
        try
        {
            Player p = Player.m_localPlayer;
            if (p == null || pkg == null) return;
            // The package is read in the order OnPieceDestroyed writes it: the altar's ZDOID, then
            // the sender's pool value.
            ZDOID id = pkg.ReadZDOID();
            float fallback = pkg.ReadSingle();
            bool seen = s_seen818.TryGetValue(id, out Seen818 seen818);
            // The verdict comes from local records only: whether the altar was seen, its current
            // and previous owner, the last seen pool, and whether this id was already refunded.
            // The sender's own value is passed as the fallback.
            float give = MagiaAltarRules818.RefundAccepted(
                seen, seen ? seen818.Owner : 0L, seen ? seen818.PrevOwner : 0L,
                seen ? seen818.Pool : 0f, s_refunded818.Contains(id), sender, fallback, MagiaAltar.Cap);
            if (give <= 0f)
            {
                // Brak śladu albo inny peer: zwrot idzie wyłącznie do właściciela.
                MagiaRunicznaPlugin.Log?.LogWarning("Ołtarz lotu: odrzucono zwrot po rozbiórce od peer " + sender
                    + " (nieznany ołtarz, nie właściciel albo zwrot już był)");
                return;
            }
            // The id is remembered before crediting; the set is passed to the refund rules on any
            // later call for the same altar.
            s_refunded818.Add(id);
            // RefundGain receives the player's cap and current eitr, and only a positive result is
            // credited.
            float amount = MagiaAltarRules.RefundGain(give, MagiaEnergy.Cap(p), MagiaEnergy.Peek(p));
            if (amount > 0f) MagiaEnergy.RefundFor(p, amount, RefundKind.Altar);
            MagiaRunicznaPlugin.Log?.LogInfo("Ołtarz lotu: zwrot eitru po rozbiórce od peer " + sender
                + ": cokół miał " + give.ToString("0.0") + ", oddano " + amount.ToString("0.0"));
        }
        catch (Exception ex)
        {
            MagiaLog.Site("MagiaAltarPiece.OnRefund818", ex);
        }
    }

    private static void OnRefund(long sender, float give)
    {
        // Legacy refunds carry no altar id and are never credited; non-finite values are dropped
        // without a warning.
        if (!MagiaTx.Finite(give)) return;
        MagiaRunicznaPlugin.Log?.LogWarning("Ołtarz lotu: pominięto stary zwrot bez identyfikatora ołtarza od peer "
            + sender + " (" + give.ToString("0.0") + ")");
    }

    // Rozbiórka albo zniszczenie ołtarza: zwrot eitru i wypadnięcie Serc.
    private void OnPieceDestroyed()
    {
        try
        {
            ZDO z = Z;
            if (z == null) return;
            // Pool and hearts are read before anything else changes, and the ZDO still answers
            // here.
            float pool = Pool;
            int hearts = Hearts;
            Vector3 at = transform.position;
            string where = "nikt nie stoi w pobliżu";
            // Eitr is only handed out when the teardown gate gives more than 0.5; the hearts
            // branch below runs regardless.
            if (MagiaEnergyTeardown.Give(pool) > 0.5f)
            {
                Player local = Player.m_localPlayer;
                float radius = 12f;  // oltarz bywa na pokladzie statku
                float dSq = float.PositiveInfinity;
                if (local != null)
                {
                    dSq = (local.transform.position - at).sqrMagnitude;
                    // Within 12 units (144 squared), the local player is refunded directly.
                    // Example: standing 10 units away gives 100, which passes; 15 units gives 225,
                    // which falls through to the RPC search.
                    if (dSq <= radius * radius)
                    {
                        float amount = MagiaAltarRules.RefundGain(pool, MagiaEnergy.Cap(local), MagiaEnergy.Peek(local));
                        if (amount > 0f) MagiaEnergy.RefundFor(local, amount, RefundKind.Altar);
                        where = "właściciel ołtarza (ja), oddano " + amount.ToString("0.0");
                    }
                }
                if (local == null || dSq > radius * radius)
                {
                    // Lokalny gracz poza zasięgiem: zwrot idzie RPC do najbliższego
                    // gracza na miejscu.
                    Player another = null;
                    // Starting at the radius squared keeps the search inside 12 units. The <=
                    // comparison lets a later player at an equal distance replace an earlier one,
                    // and players with owner 0 are skipped because the RPC needs a target.
                    float best = radius * radius;
                    foreach (Player q in Player.GetAllPlayers())
                    {
                        if (q == null || q == local) continue;
                        float dq = (q.transform.position - at).sqrMagnitude;
                        if (dq <= best && q.GetOwner() != 0L) { best = dq; another = q; }
                    }
                    if (another != null && ZRoutedRpc.instance != null)
                    {
                        var pack = new ZPackage();
                        // The altar id goes first, so the receiver can look up its own seen record
                        // instead of relying only on the pool value.
                        pack.Write(z.m_uid);
                        pack.Write(pool);
                        ZRoutedRpc.instance.InvokeRoutedRPC(another.GetOwner(), RpcRefund818, pack);
                        where = "gracz peer " + another.GetOwner() + " (RPC)";
                    }
                }
            }
            // Serca wypadają jako przedmioty; do zwrotu eitru nie wchodzą.
            int drop = MagiaAltarRules.HeartDropCount(hearts, MagiaAltar.HeartFree);
            // The drop count comes from the rules given the heart count and the free-heart
            // setting.
            if (drop > 0) DropHearts(drop, at);
            MagiaRunicznaPlugin.Log?.LogInfo("Ołtarz lotu: rozebrany/zniszczony w " + at.ToString("F1")
                + ", eitr w cokole " + pool.ToString("0.0") + " -> " + where
                + ", Serca w ołtarzu " + hearts
                + ", wypadło jako przedmioty " + drop + (MagiaAltar.HeartFree
                    ? " (klucz OltarzSerceBezKosztuV2 = prawda: Serca były darmowe, nic nie wypada)" : "")
                + ", właściciel ołtarza: ja");
        }
        catch (Exception ex)
        {
            MagiaLog.Site("MagiaAltarPiece.OnPieceDestroyed", ex);
        }
    }

    /// Wyrzuca Serca na ziemię obok rozbieranego ołtarza jako prawdziwe
    /// przedmioty, w stosach po rozmiarze stosu przedmiotu.
    private static void DropHearts(int count, Vector3 at)
    {
        // Without the item prefab the hearts are lost, with only a warning.
        GameObject pre = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("MagiaRuniczna_RuniczneSerce") : null;
        if (pre == null)
        {
            MagiaRunicznaPlugin.Log?.LogWarning("Ołtarz lotu: brak przedmiotu Runicznego Serca w ObjectDB"
                + " – " + count + " Serc nie wypadło");
            return;
        }
        // A default of 5 is used when the prefab's shared data has no positive max stack size.
        int dropStack = 5;
        var di = pre.GetComponent<ItemDrop>();
        if (di != null && di.m_itemData?.m_shared != null && di.m_itemData.m_shared.m_maxStackSize > 0)
        {
            dropStack = di.m_itemData.m_shared.m_maxStackSize;
        }
        int remaining = count;
        int piles = 0;
        while (remaining > 0)
        {
            // Hearts are split into piles of at most one stack. Example: 7 hearts with a stack
            // size of 5 give piles of 5 and 2, spawned 0.5 and 0.65 units above the altar.
            int s = Mathf.Min(remaining, dropStack);
            remaining -= s;
            GameObject go = UnityEngine.Object.Instantiate(pre, at + Vector3.up * (0.5f + 0.15f * piles), Quaternion.identity);
            var item = go.GetComponent<ItemDrop>();
            if (item != null)
            {
                // Initialise synchronously so the stack reflects `s`.
                ItemDrop.OnCreateNew(item, false);
                // A fresh drop already holds one item, so the stack is only set for larger piles.
                if (s > 1) item.SetStack(s);
            }
            piles++;
        }
    }

    private float _claimAt;
    private float _claimLogAt;

    // Przejęcie własności ZDO, gdy właściciel nie stoi na pokładzie statku.
    private void ClaimTick()
    {
        // Runs at most once a second and only on non-owners, because Update calls it only when
        // this peer does not own the view.
        if (Time.time < _claimAt) return;
        _claimAt = Time.time + 1f;
        try
        {
            Player p = Player.m_localPlayer;
            ZDO z = Z;
            // Claiming requires a verified pin whose resolved transform carries a Ship component.
            if (p == null || z == null || !ShipVerified) return;
            Transform ship = Pin.ResolvedShip;
            Ship bt = ship != null ? ship.GetComponent<Ship>() : null;
            if (bt == null) return;
            long owner = z.GetOwner();
            long me = ZDOMan.GetSessionID();
            s_aboard.Clear();
            bool ownerAboard = false;
            foreach (Player other in Player.GetAllPlayers())
            {
                if (other == null || !bt.IsPlayerInBoat(other)) continue;
                long id = other.GetOwner();
                s_aboard.Add(id);
                // The owner counts as aboard only when the owner id is non-zero, so an unowned ZDO
                // never blocks a claim.
                if (id == owner && owner != 0L) ownerAboard = true;
            }
            // Właściciel ZDO kadłuba pomaga rozstrzygnąć, kto przejmuje ołtarz.
            long shipOwner = 0L;
            try
            {
                var bnv = ship.GetComponent<ZNetView>();
                ZDO bz = bnv != null && bnv.IsValid() ? bnv.GetZDO() : null;
                // Hull ownership is read defensively; a failure leaves 0 and is only logged.
                if (bz != null) shipOwner = bz.GetOwner();
            }
            catch (Exception sEx) { MagiaLog.Site("MagiaAltarPiece.ShipOwner", sEx); }
            // The rules get this peer's ownership, the aboard flag, the owner's presence, the
            // session id, the aboard list and the hull owner.
            if (!MagiaAltarRules.ShouldClaimOwnership603(
                _nv.IsOwner(), true, ownerAboard, me, s_aboard, shipOwner)) return;
            // A second gate receives whether E has been held at least 0.6 s and whether the altar
            // is flying (cached or live).
            if (!MagiaAltarRules.MayClaimNow(_eHeld >= 0.6f, _flyCache || Flying)) return;
            _nv.ClaimOwnership();
            if (Time.time >= _claimLogAt)
            {
                // The claim message is throttled to once every 10 s per altar.
                _claimLogAt = Time.time + 10f;
                MagiaRunicznaPlugin.Log?.LogInfo("Ołtarz lotu: przejmuję własność ZDO (poprzedni właściciel peer "
                    + owner + " nie stoi na pokładzie statku " + gameObject.name + "), na pokładzie graczy: "
                    + s_aboard.Count + ", ja peer " + me + ", teraz właściciel: "
                    + (_nv.IsOwner() ? "ja" : "jeszcze inny"));
            }
        }
        catch (Exception ex) { MagiaLog.Site("MagiaAltarPiece.ClaimTick", ex); }
    }

    // Łączna liczba komponentów Rigidbody we wszystkich ołtarzach.
    internal static int RigidbodyCount()
    {
        int n = 0;
        for (int i = 0; i < All.Count; i++)
        {
            // Inactive children are included in the count.
            if (All[i] != null) n += All[i].GetComponentsInChildren<Rigidbody>(true).Length;
        }
        return n;
    }

    // Powód odmowy startu dla statku albo null, gdy statek nie ma ołtarza.
    internal static string StartRefusalFor(long user, long id)
    {
        // PickAltar chooses the altar that serves the ship; when there is none, null is returned
        // instead of a refusal text.
        MagiaAltarPiece a = MagiaShipFlightPillar.PickAltar(user, id);
        return a == null ? null : MagiaAltarRules.StartRefusal(a.Hearts, a.Pool, a.ReadyPoolNeeded(), FlowUnit);
    }
    // Rozbiórka zablokowana, gdy przypięty statek jest zakotwiczony albo w locie.
    internal bool RemovalLocked()
    {
        long u, i;
        ZDO ship = null;
        // The ship ZDO is found from the pin's user and id, with the id cast to uint for ZDOID.
        // Without a pin the ship stays null.
        if (ShipKey(out u, out i) && ZDOMan.instance != null) ship = ZDOMan.instance.GetZDO(new ZDOID(u, (uint)i));
        // An anchor lock is checked first; otherwise the rules receive whether the ship exists,
        // its mr_lot flag and this altar's flying flag.
        if (MagiaShipAnchor.LockedBy(ship)) return true;
        return MagiaAltarRules.RemovalLocked(ship != null, ship != null && ship.GetInt("mr_lot", 0) == 1, Flying);
    }

    private void OwnerTick()
    {
        ZDO z = Z;
        if (z == null) return;
        // Clamped to 0.05–1 s, so a stall never charges more than one second of upkeep at once.
        // Example: a 2.3 s gap is charged as 1 s.
        float dt = Mathf.Clamp(Time.time - _lastTickAt, 0.05f, 1f);
        _lastTickAt = Time.time;
        long u, i;
        // Only the altar PickAltar selects for its ship pays; any other altar clears its ok and
        // fly flags and stops here.
        if (!(ShipKey(out u, out i) && MagiaShipFlightPillar.PickAltar(u, i) == this))
        {
            if (z.GetBool("mr_lot_ok", false)) z.Set("mr_lot_ok", false);
            if (z.GetInt("mr_olt_fly", 0) != 0) z.Set("mr_olt_fly", 0);
            return;
        }
        ZDO shipZdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(new ZDOID(u, (uint)i)) : null;
        bool ship = shipZdo != null && shipZdo.GetInt("mr_lot", 0) == 1;

        bool shift = _shiftSeen;
        // The latched shift is consumed once per tick.
        _shiftSeen = false;
        _shipZdoCache = ship ? shipZdo : null;

        // The store is loaded from the ZDO and its starting values are kept, so only fields that
        // really change are written back.
        _store.Pool = Pool;
        _store.Hearts = Hearts;
        _store.HeartSec = HeartSec;
        float oldPool = _store.Pool;
        int oldHearts = _store.Hearts;
        float oldHeartSec = _store.HeartSec;
        bool ok;
        string what = "gotowość";
        float upkeep = MagiaAltar.Upkeep;
        if (!ship)
        {
            // On the ground nothing is charged; ok only reports readiness to start.
            ok = MagiaAltarRules.ReadyToStart(_store, upkeep);
        }
        else
        {
            int nonce = shipZdo.GetInt("mr_lot_n", 0);
            // own is true while this altar has not recorded the ship's current nonce. The -1
            // default differs from the nonce's 0 default, so a fresh altar starts with own set.
            bool own = Z.GetInt("mr_lot_paid", -1) != nonce;
            // The jump decision combines own, the ship's live mr_lot_s flag and the shift latched
            // since the last tick.
            bool jump = MagiaAltarRules.BoostForTick(own, shipZdo.GetInt("mr_lot_s", 0) == 1, shift);
            bool air = shipZdo.GetInt("mr_lot_air", 1) != 0;
            MagiaAltarRules.Pay pay = MagiaAltarRules.FlightTick(_store, dt, own, jump,
                upkeep, MagiaShipFlight.ShiftCostMult, MagiaAltar.HeartSeconds, _pay, air);
            ok = pay.Ok;
            what = pay.What;
            // Storing the nonce after a successful start turns own false for the remaining ticks
            // of the same flight.
            if (pay.Ok && pay.Started) Z.Set("mr_lot_paid", nonce);
            // The heartbeat is written on every flight tick, whether or not the payment succeeded.
            z.Set("mr_lot_t", (long)CircleLifetime.NowMs());
            if (pay.HeartGone)
            {
                MagiaRunicznaPlugin.Log?.LogInfo("Lot: Runiczne Serce wypaliło się i znika, w ołtarzu zostało "
                    + _store.Hearts + ", eitr w cokole " + _store.Pool.ToString("0.0") + " zostaje, właściciel ołtarza: ja");
            }
            if (!pay.Ok)
            {
                MagiaLog.Throttled("oltarz.odmowa." + Z.m_uid, "Lot: ołtarz odmawia (" + pay.What + "): "
                    + (pay.NoHeart ? "brak Runicznego Serca" : "za mało eitru")
                    + ", eitr " + _store.Pool.ToString("0.0") + ", Serca " + _store.Hearts, 5f, LogLevel.Info);
            }
        }
        // Changes below 0.0001 are not written; the pool is clamped to at least 0 before storing.
        if (Mathf.Abs(_store.Pool - oldPool) > 0.0001f) z.Set("mr_olt_pool", Mathf.Max(0f, _store.Pool));
        if (_store.Hearts != oldHearts) z.Set("mr_olt_serc", _store.Hearts);
        if (Mathf.Abs(_store.HeartSec - oldHeartSec) > 0.0001f) z.Set("mr_olt_serc_s", _store.HeartSec);
        if (z.GetBool("mr_lot_ok", false) != ok) z.Set("mr_lot_ok", ok);
        int flyNow = ship ? 1 : 0;
        if (z.GetInt("mr_olt_fly", 0) != flyNow) z.Set("mr_olt_fly", flyNow);

        // One log timer serves both cases: in flight it logs every 5 s, and on the ground, when
        // not ready, every 30 s.
        if (ship && Time.time >= _logAt)
        {
            _logAt = Time.time + 5f;
            MagiaRunicznaPlugin.Log?.LogInfo("Lot: ołtarz płaci (" + what + "), eitr " + oldPool.ToString("0.0") + " -> "
                + _store.Pool.ToString("0.0") + ", Serca " + _store.Hearts + ", do końca palącego się Serca " + _store.HeartSec.ToString("0")
                + " s, zgoda " + ok + ", właściciel ołtarza: ja");
        }
        else if (!ship && !ok && Time.time >= _logAt)
        {
            _logAt = Time.time + 30f;
            MagiaLog.Throttled("oltarz.gotowosc." + Z.m_uid, "Lot: ołtarz nie jest gotowy do startu (eitr " + _store.Pool.ToString("0")
                + ", trzeba " + MagiaAltarRules.ReadyPool(upkeep).ToString("0") + "; Serca " + _store.Hearts + ", trzeba co najmniej 1)", 30f, LogLevel.Info);
        }
    }

    // Stare RPC wpłaty i Serca: odrzucane z ostrzeżeniem, obowiązuje protokół
    // transakcji z księgą.
    private void RPC_Pour(long sender, float amount)
    {
        // Non-finite amounts are dropped without even the throttled warning.
        if (!MagiaTx.Finite(amount)) return;
        MagiaLog.Throttled("oltarz.stary.protokol", "Ołtarz: pominięto stary protokół rozliczeń. Uczestnicy muszą używać tej samej aktualizacji.", 30f, LogLevel.Warning);
    }

    private void RPC_PourAck(long sender, float accepted, float asked)
    {
        if (!MagiaTx.Finite(accepted) || !MagiaTx.Finite(asked)) return;
        MagiaLog.Throttled("oltarz.stary.protokol", "Ołtarz: pominięto stary protokół rozliczeń. Uczestnicy muszą używać tej samej aktualizacji.", 30f, LogLevel.Warning);
    }

    private void RPC_Heart(long sender, int claimsItem)
    {
        MagiaLog.Throttled("oltarz.stary.protokol", "Ołtarz: pominięto stary protokół rozliczeń. Uczestnicy muszą używać tej samej aktualizacji.", 30f, LogLevel.Warning);
    }

    private void RPC_HeartAck(long sender, int ok, int freeUsed)
    {
        MagiaLog.Throttled("oltarz.stary.protokol", "Ołtarz: pominięto stary protokół rozliczeń. Uczestnicy muszą używać tej samej aktualizacji.", 30f, LogLevel.Warning);
    }

    // Przycisk + w panelu ołtarza.
    internal void RequestHeart()
    {
        Player p = Player.m_localPlayer;
        if (p == null || !Valid || TransferPending500(p)) return;
        var inv = p.GetInventory();
        // Hearts are counted in the backpack plus the chests the chest helper reports for this
        // inventory.
        int free = inv != null ? inv.CountItems("$item_magiaruniczna_serce") + MagiaKociolek967Chests.CountFor(inv, "MagiaRuniczna_RuniczneSerce", "$item_magiaruniczna_serce", true) : 0;
        if (!MagiaAltarRules.CanPressAdd(Hearts, MagiaAltar.HeartsMax, MagiaAltar.HeartFree, free)) return;
        // Serce zużywa się 1:1 z plecaka albo skrzyń gracza.
        BeginTransfer500(p, 1, 1f, false);
        // Resetting the cache time makes the next CanAddHeartNow call recompute instead of
        // returning a stale answer.
        _canHeartAt818 = -1f;
    }

    // Wynik sprawdzenia buforowany przez ćwierć sekundy.
    private float _canHeartAt818 = -1f;
    private bool _canHeart818;

    internal bool CanAddHeartNow()
    {
        // Answers are reused for 0.25 s of unscaled time. Example: computed at 10.00, calls until
        // 10.25 return the stored value.
        if (_canHeartAt818 >= 0f && Time.unscaledTime - _canHeartAt818 < 0.25f) return _canHeart818;
        _canHeart818 = CanAddHeartNowRaw();
        _canHeartAt818 = Time.unscaledTime;
        return _canHeart818;
    }

    private bool CanAddHeartNowRaw()
    {
        Player p = Player.m_localPlayer;
        // No heart can be added while a request is open or before the owner has given the altar an
        // identity.
        if (p == null || TransferPending500(p) || TransferIdentity500().Length == 0) return false;
        int free = 0;
        try
        {
            var inv = p.GetInventory();
            if (inv != null)
            {
                free = inv.CountItems("$item_magiaruniczna_serce") + MagiaKociolek967Chests.CountFor(inv, "MagiaRuniczna_RuniczneSerce", "$item_magiaruniczna_serce", true);
            }
        }
        catch (Exception ex) { MagiaLog.Site("MagiaAltarPiece.CanAddHeartNow", ex); }
        return MagiaAltarRules.CanPressAdd(Hearts, MagiaAltar.HeartsMax, MagiaAltar.HeartFree, free);
    }
    public string GetHoverName() => "Ołtarz lotu";
    public float GetHoverOffset() => 0f;
    internal static bool FlowUnit => MagiaEnergy.FlowOn;

    public string GetHoverText()
    {
        string keys = "[<color=yellow><b>E</b></color>]";
        var sb = new StringBuilder();
        bool flow = FlowUnit;
        sb.Append(MagiaAltarRules.HoverHead(flow, MagiaAltarRules.PoolReadout(Pool, MagiaAltar.Cap)));
        sb.Append("\n").Append(MagiaAltarRules.HeartsHover(Hearts, MagiaAltar.HeartsMax, HeartSec, MagiaAltar.HeartSeconds));
        if (!MagiaAltar.HeartFree && Hearts < MagiaAltar.HeartsMax)
            sb.Append("\n<color=#C8B07A>Runiczne Serce: wytwórz w Kręgu run (zakładka Tworzenie) i włóż przyciskiem + w panelu ołtarza.</color>");
        MagiaAltarAnchor.AppendHover(this, sb);
        sb.Append("\n").Append(keys).Append(" naciśnij: panel");
        sb.Append("\n").Append(keys).Append(MagiaAltarRules.HoverPour(flow));
        // The assembled text is wrapped at 46 characters per line.
        return MagiaPillarPiece.WrapHover(sb.ToString(), 46);
    }

    private bool IsBuilder(Player p)
    {
        Piece pc = GetComponent<Piece>();
        // Only the piece's recorded creator id counts as the builder.
        return p != null && pc != null && pc.GetCreator() == p.GetPlayerID();
    }

    // Ołtarz, w który celuje lokalny gracz, albo null.
    internal static MagiaAltarPiece Aimed(Player p)
    {
        // Aiming is only resolved for the local player; the hover object may be any child of the
        // altar.
        if (p == null || p != Player.m_localPlayer) return null;
        GameObject h = null;
        try { h = p.GetHoverObject(); }
        catch (Exception ex) { MagiaLog.Site("MagiaAltarPiece.Aimed", ex); }
        if (h == null) return null;
        return h.GetComponentInParent<MagiaAltarPiece>();
    }

    // === Celowanie, wlew, HUD i otwieranie panelu krótkim E. ===
    private void LocalInput()
    {
        Player p = Player.m_localPlayer;
        // aimBody means the crosshair is on this altar; aimFree means no build mode, inventory or
        // menu is open.
        bool aimBody = p != null && Aimed(p) == this;
        bool aimFree = p != null && !MagiaBuildGuard.Building()
            && !InventoryGui.IsVisible() && !Menu.IsVisible();
        bool ableToPour = p != null && !p.IsDead();
        bool mayPour = p != null && MagiaAltarRules.MayPour(true, ableToPour, aimFree, _nv.IsOwner(), IsBuilder(p), MagiaBookAccess.InHandForInput(p));
        bool eHeld = ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
        // The last moment of good aim is remembered so that PourAimKeeps can use it with the
        // current time and a 0.4 s window.
        if (aimBody && mayPour) _aimOkAt = Time.unscaledTime;
        bool aimed = MagiaAltarRules.PourAimKeeps(aimBody && mayPour, eHeld && mayPour,
            _aimOkAt, Time.unscaledTime, 0.4f);
        bool edge = aimBody && mayPour;
        // Last frame's aim state; a short press is only treated as a panel click when the altar
        // was aimed at on the frame E was released.
        bool wasAimed = _aimedLast;
        _aimedLast = edge;
        bool pouring = aimed && eHeld;
        // With the panel open, the hold timer and readout reset and nothing accumulated is sent
        // here.
        if (MagiaAltarPanel.IsOpen)
        {
            // Panel przejmuje E: wlew się zatrzymuje, bez wysyłki.
            _eHeld = 0f;
            _pourReadout.Stop();
            return;
        }
        if (!pouring)
        {
            // On release the accumulated pour is flushed, and a hold shorter than 0.6 s that ended
            // while aimed opens the panel.
            FlushPour(p);
            if (_eHeld > 0f && _eHeld < 0.6f && wasAimed)
            {
                MagiaAltarPanel.Open(this);
            }
            _eHeld = 0f;
            _pourReadout.Stop();
            if (_hintShown)
            {
                MagiaHudStatusLines.Clear("oltarz.dolej");
                _hintShown = false;
            }
            return;
        }
        // The hold timer only starts on a fresh press, so holding E that began before aiming at
        // the altar never starts a pour.
        if (_eHeld == 0f && !ZInput.GetButtonDown("Use") && !ZInput.GetButtonDown("JoyUse")) return;
        _eHeld += Time.deltaTime;
        // For the first 0.6 s only the hold progress is shown; pouring starts after that.
        if (_eHeld < 0.6f)
        {
            MagiaEHold.Show(_eHeld, "dolewanie do ołtarza (puść wcześniej = panel)", 0.6f);
            return;
        }

        // Without an open request, nothing can be in flight.
        if (!TransferPending500(p)) _pourInFlight = 0f;
        float need = Mathf.Max(0f, MagiaAltar.Cap - Pool);
        bool flow = MagiaEnergy.FlowOn;
        bool sent = TransferPending500(p);
        // Until the owner assigns an identity, the readout steps with zero and nothing
        // accumulates.
        if (TransferIdentity500().Length == 0)
        {
            _pourReadout.Step(0f, Time.deltaTime);
            return;
        }
        // The base rate is 30 per second, limited by the player's eitr (unbounded in flow mode),
        // the space left in the altar, and what is already accumulated or in flight. Example: at
        // 60 fps, one frame offers 0.5.
        float want = MagiaAltarRules.PourWant(30f * Time.deltaTime,
            flow ? float.PositiveInfinity : MagiaEnergy.Peek(p), need, _pourAcc, _pourInFlight);
        if (flow && want > 0f)
        {
            // W trybie przepływu wlew idzie przez przydział przepływu.
            want = MagiaEnergy.FlowGrant("wlew:Oltarz", want);
        }
        if (want > 0f) _pourAcc += want;
        _pourReadout.Step(want, Time.deltaTime);

        if (want > 0f)
            MagiaPourFx.Local(_model != null ? _model : transform, new Vector3(0f, 0.86f, 0f), want, 7);
        // The hint checks remaining room after the accumulated and in-flight amounts. Example: cap
        // 100, pool 90, accumulated 5 and in flight 4.6 leave 0.4, which is at most 0.5, so the
        // full-altar text is shown.
        string why = need - _pourAcc - _pourInFlight <= 0.5f ? "Ołtarz pełny"
            : (!flow && MagiaEnergy.Peek(p) - _pourAcc - _pourInFlight <= 0.5f ? "Brak eitru"
            : (flow && MagiaEnergy.FlowFree <= 0.01f ? "Brak wolnego przepływu" : MagiaAltarRules.PourHintFor(flow)));
        string unitWord = MagiaAltarRules.Unit(flow);
        MagiaHudStatusLines.Set("oltarz.dolej", AltarHudRules.AltarPourLine(why, _pourReadout.Rate, _pourReadout.Total, unitWord), 1);
        _hintShown = true;
        // A new send happens at most every 0.25 s and never while a request is still open.
        if (!sent && Time.time >= _pourSendAt) FlushPour(p);
    }
    private void FlushPour(Player p)
    {
        // The next send is rescheduled even when nothing is sent.
        _pourSendAt = Time.time + 0.25f;
        if (_pourAcc < 0.05f || p == null || TransferPending500(p)) return;
        // Each request carries at most 200, which matches the owner's rejection above 200. Without
        // flow it is also capped by the player's eitr. Example: accumulated 7.5 with 5 eitr sends
        // 5.
        float amount = Mathf.Min(200f, MagiaEnergy.FlowOn ? _pourAcc : Mathf.Min(_pourAcc, MagiaEnergy.Peek(p)));
        if (amount <= 0f) return;
        // The accumulator is reduced only when the request was recorded; otherwise it is kept for
        // the next try.
        if (BeginTransfer500(p, 0, amount, MagiaEnergy.FlowOn)) _pourAcc = Mathf.Max(0f, _pourAcc - amount);
    }

    private void Animate(bool far)
    {
        if (_model == null) return;
        float dt = Time.deltaTime;
        bool flying = _flyCache;
        if (far)
        {
            // Far away the pose snaps to its end state, sparks stop, and the effect is
            // deactivated, or disposed when visuals are off.
            _t = flying ? 1f : 0f;
            if (_sparks != null) SetSparks(false);
            // Z daleka efekty gasną, a światło się wyłącza.
            if (_fx != null)
            {
                if (MagiaAltar.VisualOn) _fx.SetActive(false);
                else { _fx.Dispose(); _fx = null; }
            }
            if (_light != null && _light.enabled) _light.enabled = false;
            return;
        }
        if (_light != null && !_light.enabled) _light.enabled = true;
        float target = flying ? 1f : 0f;
        // A full pose change takes 1.5 s. The smoothstep eases it: t=0.25 gives 0.0625×2.5 =
        // 0.156, and t=0.5 gives 0.5.
        _t = Mathf.MoveTowards(_t, target, dt / 1.5f);
        float s = _t * _t * (3f - 2f * _t);
        _orbit = MagiaAltarRules.OrbitAdvance(_orbit, dt, s, flying);
        float lift = MagiaAltarRules.Lift(s);
        float R = MagiaAltarRules.PostRadius(s);
        float now = Time.time;
        for (int i = 0; i < _posts.Length; i++)
        {
            Transform post = _posts[i];
            if (post == null) continue;
            float ang = MagiaAltarRules.RestAngleDeg(i) + _orbit;
            float rad = ang * Mathf.Deg2Rad;
            // Sway is scaled by s, so posts stand still at rest and bob by up to 0.01 units in
            // flight, each with its own phase.
            float sway = 0.01f * Mathf.Sin(now * 1.7f + i * 1.3f) * s;
            post.localPosition = new Vector3(Mathf.Sin(rad) * R, 0.59f + lift + sway, Mathf.Cos(rad) * R);
            post.localRotation = Quaternion.Euler(0f, ang, 0f);
        }
        {
            float desired = MagiaAltarRules.OrbScale(_poolCache, MagiaAltar.Cap);
            // The orb scale follows its target smoothly instead of snapping.
            if (_orbS < 0f) _orbS = desired;
            else _orbS = Mathf.MoveTowards(_orbS, desired, dt * 0.5f);
            if (_ball != null) _ball.localScale = new Vector3(_orbS, _orbS, _orbS);
            // Intensity follows the orb scale; in flight it also pulses by 12% at 3 rad/s.
            if (_light != null) _light.intensity = (0.2f + 0.5f * _orbS) * (flying ? 1f + 0.12f * Mathf.Sin(now * 3f) : 1f);
        }
        // Materials are swapped only when the heart count changes. Example: one heart lights
        // renderer 0 and dims renderer 1. Material arrays are used when both are present,
        // otherwise single materials.
        if (_heartsShown != _heartsCache)
        {
            _heartsShown = _heartsCache;
            for (int i = 0; i < 2; i++)
            {
                if (_heartR[i] == null) continue;
                if (MagiaAltarModel.HeartLitMats != null && MagiaAltarModel.HeartDimMats != null)
                    _heartR[i].sharedMaterials = (i < _heartsShown ? MagiaAltarModel.HeartLitMats : MagiaAltarModel.HeartDimMats);
                else
                    _heartR[i].sharedMaterial = (i < _heartsShown ? MagiaAltarModel.HeartLitMat : MagiaAltarModel.HeartDimMat);
            }
        }
        bool visOn = MagiaAltar.VisualOn;
        // A failed creation is remembered so it is not retried every frame; turning visuals off
        // clears that memory.
        if (visOn && _fx == null && !_fxFailed)
        {
            _fx = MagiaAltarFx.Create(_model, _ball, _posts, _light);
            _fxFailed = _fx == null;
        }
        else if (!visOn && _fx != null) { _fx.Dispose(); _fx = null; }
        if (!visOn) _fxFailed = false;
        if (_fx != null)
        {
            _fx.SetActive(true);
            _fx.Tick(now, dt, _vis, s, _near, MagiaAltarRules.FxLite(_flyCache,
                _nv != null && _nv.IsOwner()));
        }
        // Sparks stand in for the effect only when none exists, the altar is flying and the pose
        // is more than half way.
        SetSparks(_fx == null && flying && _t > 0.5f);
    }
    private void SetSparks(bool on)
    {
        // Emission is touched only when the requested state differs from the current one; on means
        // 14 particles per second.
        if (_sparks == null || on == _sparksOn) return;
        _sparksOn = on;
        var em = _sparks.emission;
        em.rateOverTime = on ? 14f : 0f;
    }

    private float _guardAt;

    private void LateUpdate()
    {
        // The duplicate check runs every 1.5 s, and errors are only logged.
        if (Time.time < _guardAt) return;
        _guardAt = Time.time + 1.5f;
        try { GuardCheck(); }
        catch (Exception ex) { MagiaLog.Site("MagiaAltarPiece.GuardCheck", ex); }
    }

    // Dwa ołtarze na jednym statku (wyścig dwóch graczy): młodszy znika.
    private void GuardCheck()
    {
        // Only the ZDO owner of a verified altar with a pin decides, so the removal is issued by
        // one peer.
        if (!Valid || !_nv.IsOwner()) return;
        if (!ShipVerified) return;
        long u, i;
        if (!ShipKey(out u, out i)) return;
        {
            MagiaPillarShipRules.Key mine = ShipOrderKey();
            s_keys.Clear();
            foreach (MagiaAltarPiece o in All)
            {
                // Only placed, verified altars pinned to the same ship are compared.
                if (o == null || o == this || !o.Placed || !o.ShipVerified) continue;
                if (!o.ShipKey(out long ou, out long oi) || ou != u || oi != i) continue;
                s_keys.Add(o.ShipOrderKey());
            }
            // With a limit of 1, the rules compare this altar's key with the others and say
            // whether this one is in excess.
            if (!MagiaPillarShipRules.IsExcess(mine, s_keys, 1)) return;
            MagiaRunicznaPlugin.Log?.LogWarning("Usuwam OŁTARZ " + gameObject.name + " w " + transform.position.ToString("F1")
                + " | powód: drugi ołtarz na tym samym statku (wyścig dwóch graczy), młodszy znika"
                + ", limit " + 1 + " | statek ZDOID " + u + ":" + i
                + ", starszych ołtarzy na statku: " + s_keys.Count);
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        }
    }

    // === Transakcje Serca i dolewania ===
    private const string TransferRpc500 = "MR_AltarTransfer500";
    /// <summary>
    /// Identity500 is a ZDO key holding a GUID set by the owner; Ledger500 is a ZDO key holding
    /// ';'-separated rows, one per character.
    /// </summary>
    private const string TransferAck500 = "MR_AltarReceipt500";
    private const string Identity500 = "mr_altar_identity500";
    private const string Ledger500 = "mr_altar_ledger500";
    private static readonly CultureInfo Inv500 = CultureInfo.InvariantCulture;
    /// <summary>
    /// Next unscaled time at which TransferTick500 may resend; zero forces an immediate pass.
    /// </summary>
    private float _transferAt500;
    /// <summary>
    /// Sequence number of the request being aged and the time it was first seen, used to place it
    /// in a send, quiet or timeout phase.
    /// </summary>
    private long _pendSeq507;
    private float _pendSince507;

    /// <summary>
    /// One pending request: per-character sequence, character id, kind (pour or heart), amount
    /// asked, eitr paid up front, and whether the heart was free.
    /// </summary>
    private sealed class Transfer500
    {
        internal long Seq;
        internal long Pid;
        internal int Kind;
        internal float Amount;
        internal float Paid;
        internal bool Free;
    }

    private string TransferIdentity500()
    {
        // Empty until the owner assigns a GUID; every transfer path treats empty as not ready.
        return Valid ? Z.GetString(Identity500, "") : "";
    }

    private string TransferKey500()
    {
        // The key holds the identity, so each character has at most one open request per altar,
        // and it survives in the character's data.
        return "MR_altar_pending500_" + TransferIdentity500();
    }

    private void RegisterTransfers500()
    {
        _nv.Register<ZPackage>(TransferRpc500, ReceiveTransfer500);
        _nv.Register<ZPackage>(TransferAck500, ReceiveReceipt500);
    }

    /// <summary>
    /// The field order must match Decode500; receipts use their own shorter layout.
    /// </summary>
    private static ZPackage Encode500(Transfer500 t)
    {
        var p = new ZPackage(); p.Write(t.Seq); p.Write(t.Pid); p.Write(t.Kind); p.Write(t.Amount); p.Write(t.Paid); p.Write(t.Free); return p;
    }

    private static Transfer500 Decode500(ZPackage p)
    {
        var t = new Transfer500 { Seq = p.ReadLong(), Pid = p.ReadLong(), Kind = p.ReadInt(), Amount = p.ReadSingle(), Paid = p.ReadSingle(), Free = p.ReadBool() };
        // Null rejects: a heart whose amount is not 1, sequence ≤ 0, character id 0, kind outside
        // pour..heart, non-finite or non-positive amount, and non-finite or negative paid.
        return t.Kind == (int)MagiaAltarRules.TransferKind.Heart && t.Amount != 1f ||
            t.Seq <= 0 || t.Pid == 0 || t.Kind < (int)MagiaAltarRules.TransferKind.Pour || t.Kind > (int)MagiaAltarRules.TransferKind.Heart ||
            !MagiaTx.Finite(t.Amount) || t.Amount <= 0f ||
            !MagiaTx.Finite(t.Paid) || t.Paid < 0f ? null : t;
    }

    private Transfer500 PendingTransfer500(Player p)
    {
        if (p == null || TransferIdentity500().Length == 0) return null;
        string encoded;
        if (!p.m_customData.TryGetValue(TransferKey500(), out encoded)) return null;
        Transfer500 t = null;
        // A corrupt or short entry yields null instead of an exception.
        try { t = Decode500(new ZPackage(Convert.FromBase64String(encoded))); }
        catch (FormatException) { t = null; }
        catch (System.IO.EndOfStreamException) { t = null; }
        catch (Exception ex) { MagiaLog.Site("Altar.Pending500", ex); t = null; }
        // An entry that does not decode, or that belongs to another character id, is deleted, so
        // it cannot block this altar for that player.
        if (t != null && t.Pid == p.GetPlayerID()) return t;
        p.m_customData.Remove(TransferKey500());
        MagiaRunicznaPlugin.Log?.LogWarning("Ołtarz lotu: usunięto nieodczytywalną prośbę dolewania/Serca z zapisu postaci (blokowała ołtarz)");
        return null;
    }

    private bool TransferPending500(Player p)
    {
        // A true result needs an entry that decodes for this character; as a side effect, an
        // unreadable entry is removed.
        return p != null && TransferIdentity500().Length != 0 && p.m_customData.ContainsKey(TransferKey500()) && PendingTransfer500(p) != null;
    }

    private bool LedgerRowFor507(long pid, out MagiaAltarTransferRules.Row row)
    {
        row = default(MagiaAltarTransferRules.Row);
        foreach (string line in LedgerRows500())
        {
            // The first parseable row with this character id wins; unparseable rows are skipped.
            if (MagiaAltarTransferRules.TryParse(line, out MagiaAltarTransferRules.Row found) && found.Pid == pid)
            {
                row = found;
                return true;
            }
        }
        return false;
    }

    // Zapisuje prośbę w danych postaci i pobiera jej koszt: Serce z plecaka
    // albo skrzyń, a przy dolewaniu bez przepływu eitr gracza.
    private bool BeginTransfer500(Player p, int kind, float amount, bool flow)
    {
        // Refused without an identity, while another request is open, or for non-finite or
        // non-positive amounts.
        if (TransferIdentity500().Length == 0 || TransferPending500(p) || !MagiaTx.Finite(amount) || amount <= 0f) return false;
        bool heart = kind == (int)MagiaAltarRules.TransferKind.Heart;
        bool free = heart && MagiaAltar.HeartFree;
        // Only a pour without flow records eitr paid, as amount × Rate; hearts and flow pours
        // record 0.
        float paid = kind == (int)MagiaAltarRules.TransferKind.Pour && !flow ? amount * Mathf.Max(0f, MagiaEnergy.Rate()) : 0f;
        if (!MagiaTx.Finite(paid)) return false;
        Inventory inv = p.GetInventory();
        // Chests are used only when the backpack holds no heart and the chests report at least
        // one.
        bool fromChests = heart && !free && inv != null && inv.CountItems("$item_magiaruniczna_serce") < 1
            && MagiaKociolek967Chests.CountFor(inv, "MagiaRuniczna_RuniczneSerce", "$item_magiaruniczna_serce", false) >= 1;
        if (heart && !free && !fromChests)
        {
            if (inv == null || inv.CountItems("$item_magiaruniczna_serce") < 1) return false;
        }
        string seqKey = TransferKey500() + "_seq";
        long lastSeq = 0L;
        if (p.m_customData.TryGetValue(seqKey, out string rawSeq)) long.TryParse(rawSeq, out lastSeq);
        // The next number comes from both the character's stored counter and this character's
        // ledger row, so a reset counter cannot reuse a number the ledger already holds.
        long seq = MagiaAltarTransferRules.NextSeq(lastSeq,
            LedgerRowFor507(p.GetPlayerID(), out MagiaAltarTransferRules.Row row) ? row.Seq : 0L);
        if (seq <= 0L) return false;
        var t = new Transfer500 { Seq = seq, Pid = p.GetPlayerID(), Kind = kind, Amount = amount, Paid = paid, Free = free };
        if (heart && !free && fromChests)
        {
            bool took = MagiaKociolek967Chests.Pay(inv, "MagiaRuniczna_RuniczneSerce", 1,
                () => inv.CountItems("$item_magiaruniczna_serce"),
                k =>
                {
                    // The removal callback reports how many hearts really left the inventory by
                    // comparing counts before and after.
                    int before = inv.CountItems("$item_magiaruniczna_serce");
                    inv.RemoveItem("$item_magiaruniczna_serce", k);
                    return before - inv.CountItems("$item_magiaruniczna_serce");
                },
                "Serce (ołtarz)", "$item_magiaruniczna_serce");
            if (!took) return false;
        }
        else if (heart && !free)
        {
            inv.RemoveItem("$item_magiaruniczna_serce", 1);
        }
        else if (paid > 0f)
        {
            // The cost is taken before the request is stored; Finish500 later returns what the
            // owner did not accept.
            MagiaEnergy.Pay(p, amount, EnergyUse.Pour);
        }
        p.m_customData[seqKey] = t.Seq.ToString(Inv500);
        p.m_customData[TransferKey500()] = Convert.ToBase64String(Encode500(t).GetArray());
        // The retry timer is reset and a send attempted at once, instead of waiting for the next
        // pass.
        _transferAt500 = 0f;
        TransferTick500();
        return true;
    }

    // Właściciel nadaje ołtarzowi tożsamość; gracz ponawia wysyłkę otwartej
    // prośby, dopóki księga albo odpowiedź jej nie zamknie.
    private void TransferTick500()
    {
        try
        {
            // Only the owner creates the identity, and only once, since a non-empty value is never
            // replaced here.
            if (_nv.IsOwner() && TransferIdentity500().Length == 0) Z.Set(Identity500, Guid.NewGuid().ToString("N"));
            Player p = Player.m_localPlayer;
            if (p == null || Time.unscaledTime < _transferAt500) return;
            // While E is held past 0.6 s, retries run every 0.25 s; otherwise every 1 s.
            _transferAt500 = Time.unscaledTime + (_eHeld >= 0.6f ? 0.25f : 1f);
            Transfer500 t = PendingTransfer500(p);
            // The in-flight amount mirrors the stored pour, so the pouring limits count it until
            // it is closed.
            _pourInFlight = t != null && t.Kind == (int)MagiaAltarRules.TransferKind.Pour ? t.Amount : 0f;
            if (t == null) return;
            // The ledger is consulted before any resend, and a closed or quiet request is not
            // sent.
            if (Reconcile507(p, t)) return;
            if (Z.GetOwner() == 0L) return;
            // The owner targeted here is remembered, so its receipt is accepted even if ownership
            // moves before the reply arrives.
            _pourRpcOwner = Z.GetOwner();
            _nv.InvokeRPC(Z.GetOwner(), TransferRpc500, Encode500(t));
        }
        catch (Exception ex) { MagiaLog.Site("Altar.TransferTick500", ex); }
    }

    // Zamyka prośbę według księgi ołtarza albo po długim braku odpowiedzi.
    private bool Reconcile507(Player p, Transfer500 t)
    {
        bool has = LedgerRowFor507(t.Pid, out MagiaAltarTransferRules.Row row);
        MagiaAltarTransferRules.Verdict verdict = MagiaAltarTransferRules.Resolve(t.Seq,
            MagiaAltarTransferRules.Fingerprint(t.Kind, t.Amount), has, row.Seq, row.Fp);
        // A ledger receipt for this number and fingerprint closes the request with the recorded
        // amount, provided it fits the amount asked.
        if (verdict == MagiaAltarTransferRules.Verdict.Receipt && MagiaAltarRules.ReceiptFits(row.Accepted, t.Amount))
            return Finish500(p, t, row.Accepted, row.Free, "księga ołtarza");
        if (verdict == MagiaAltarTransferRules.Verdict.Stale)
        {
            // When the ledger already holds a newer number, the local counter is raised to it and
            // the request closes with nothing accepted, so Finish500 returns the heart or refunds
            // the eitr.
            BumpSeq507(p, row.Seq);
            return Finish500(p, t, 0f, false, "nieaktualna (księga ma numer " + row.Seq + ")");
        }
        // The age clock restarts whenever a different sequence becomes pending.
        if (_pendSeq507 != t.Seq)
        {
            _pendSeq507 = t.Seq;
            _pendSince507 = Time.unscaledTime;
        }
        MagiaAltarTransferRules.Phase phase = MagiaAltarTransferRules.Age(Time.unscaledTime - _pendSince507);
        if (phase == MagiaAltarTransferRules.Phase.Send) return false;
        if (phase == MagiaAltarTransferRules.Phase.Quiet) return true;
        // When the rules say a timeout does not close locally, the clock restarts and resending
        // continues, with no refund.
        if (!MagiaAltarRules818.TimeoutClosesLocally(verdict))
        {
            _pendSince507 = Time.unscaledTime;
            MagiaLog.Throttled("oltarz.pending818", "Ołtarz lotu: brak odpowiedzi właściciela na prośbę nr " + t.Seq
                + " – ponawiam (bez zwrotu na samym timeoucie)", 30f, LogLevel.Warning);
            return false;
        }
        return Finish500(p, t, 0f, false, "brak odpowiedzi właściciela");
    }

    private void BumpSeq507(Player p, long ledgerSeq)
    {
        string seqKey = TransferKey500() + "_seq";
        long lastSeq = 0L;
        if (p.m_customData.TryGetValue(seqKey, out string rawSeq)) long.TryParse(rawSeq, out lastSeq);
        // The stored counter is only ever raised, never lowered.
        if (ledgerSeq > lastSeq) p.m_customData[seqKey] = ledgerSeq.ToString(Inv500);
    }

    // Potwierdzenie przepada razem z RPC. Ołtarz ma więc własną księgę ostatnich
    // identyfikatorów po stronie właściciela: jej wiersz trafia do wszystkich graczy
    // ładujących tę strefę i szczelina po utraconym pakiecie przestaje być trwałym
    // zatrzymaniem nowszych dolewań tego peera. Wiersz niesie odcisk treści, inaczej
    // nowa zgoda z trafionym ponownie numerem odziedziczyłaby starą kwotę.
    private System.Collections.Generic.List<string> LedgerRows500()
    {
        // An empty ledger string gives an empty list; callers only use this with a valid ZDO.
        return new System.Collections.Generic.List<string>(
            Z.GetString(Ledger500, "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
    }

    private void ReceiveTransfer500(long sender, ZPackage pkg)
    {
        try
        {
            // Only the ZDO owner handles requests, and only when the sender controls the character
            // named in the package.
            if (!Valid || !_nv.IsOwner() || pkg == null) return;
            Transfer500 t = Decode500(pkg);
            if (t == null || !MagiaPeerIdentity.ControlsCharacter(sender, t.Pid)) return;
            var rows = LedgerRows500();
            int mine = -1;
            string fp = MagiaAltarTransferRules.Fingerprint(t.Kind, t.Amount);
            for (int i = 0; i < rows.Count; i++)
            {
                if (!MagiaAltarTransferRules.TryParse(rows[i], out MagiaAltarTransferRules.Row row) || row.Pid != t.Pid) continue;
                // Older numbers are ignored. A repeat of the same number resends the stored
                // receipt when the fingerprints match or the row has none; otherwise nothing is
                // sent.
                if (t.Seq < row.Seq) return;
                if (t.Seq == row.Seq)
                {
                    if (row.Fp.Length == 0 || row.Fp == fp) SendReceipt500(sender, t, row.Accepted, row.Free);
                    return;
                }
                mine = i;
                break;
            }
            // The ledger holds at most 128 characters; a new character beyond that gets a zero
            // receipt and no row.
            if (mine < 0 && rows.Count >= 128)
            {
                SendReceipt500(sender, t, 0f, false);
                return;
            }
            float accepted = 0f;
            bool free = false;
            // A sender not matched to that character within 16 units still gets a row, with zero
            // accepted.
            if (!MagiaPeerIdentity.Matches(sender, t.Pid, transform.position, 16f))
            {
                accepted = 0f;
            }
            else if (t.Kind == (int)MagiaAltarRules.TransferKind.Pour)
            {
                // Pours above 200 get neither a row nor a receipt.
                if (t.Amount > 200f) return;
                accepted = MagiaAltarRules.PourAccepted(Pool, t.Amount, MagiaAltar.Cap);
                if (accepted > 0f) Z.Set("mr_olt_pool", Pool + accepted);
            }
            else
            {
                // The rules get the heart count, the limit, the free setting and whether the
                // client paid, and they report both acceptance and whether it counted as free.
                MagiaAltarRules.HeartRequest(Hearts, MagiaAltar.HeartsMax, MagiaAltar.HeartFree, !t.Free,
                    out bool ok, out free);
                if (ok) { accepted = 1f; Z.Set("mr_olt_serc", Hearts + 1); }
            }
            // The row replaces this character's previous row or is appended, and the whole ledger
            // is written back as one ';'-joined string.
            string row0 = MagiaAltarTransferRules.Format(t.Pid, t.Seq, accepted, free, fp);
            if (mine < 0) rows.Add(row0); else rows[mine] = row0;
            Z.Set(Ledger500, string.Join(";", rows.ToArray()));
            if (t.Kind == (int)MagiaAltarRules.TransferKind.Pour && accepted > 0f)
                MagiaPourFx.OwnerNote(Z, _model != null ? _model : transform, accepted);
            SendReceipt500(sender, t, accepted, free);
        }
        catch (Exception ex) { MagiaLog.Site("Altar.ReceiveTransfer500", ex); }
    }

    private void SendReceipt500(long sender, Transfer500 t, float accepted, bool free)
    {
        var p = new ZPackage();
        // Layout: sequence, character id, accepted, free; ReceiveReceipt500 reads the same order.
        p.Write(t.Seq); p.Write(t.Pid); p.Write(accepted); p.Write(free);
        _nv.InvokeRPC(sender, TransferAck500, p);
    }

    // Odpowiedź przyjmowana od właściciela widoku albo od peera, do którego
    // wysłano prośbę.
    private void ReceiveReceipt500(long sender, ZPackage pkg)
    {
        try
        {
            if (pkg == null) return;
            // Replies are taken from the current view owner or from the owner the last request was
            // sent to.
            if (!MagiaPeerIdentity.OwnsView(sender, _nv) && sender != _pourRpcOwner) return;
            long seq = pkg.ReadLong();
            long pid = pkg.ReadLong();
            float accepted = pkg.ReadSingle();
            bool free = pkg.ReadBool();
            Player p = Player.m_localPlayer;
            Transfer500 t = PendingTransfer500(p);
            // A receipt must match the open request's number and character, be finite and fit the
            // amount asked; otherwise it is ignored.
            if (t == null || t.Seq != seq || t.Pid != pid ||
                !MagiaTx.Finite(accepted) || !MagiaAltarRules.ReceiptFits(accepted, t.Amount)) return;
            Finish500(p, t, accepted, free, null);
        }
        catch (Exception ex) { MagiaLog.Site("Altar.ReceiveReceipt500", ex); }
    }

    private bool Finish500(Player p, Transfer500 t, float accepted, bool free, string why)
    {
        try
        {
            // The accepted amount is clamped to 0..amount, and non-finite values become 0.
            if (accepted > t.Amount) accepted = t.Amount;
            if (accepted < 0f || !MagiaTx.Finite(accepted)) accepted = 0f;
            // A paid heart that was refused, or that the owner treated as free, goes back to the
            // backpack or is dropped at the player's feet; if neither works, the request stays
            // open and is retried later.
            if (t.Kind == (int)MagiaAltarRules.TransferKind.Heart && !t.Free && (accepted == 0f || free))
            {
                GameObject pre = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("MagiaRuniczna_RuniczneSerce") : null;
                ItemDrop drop = pre != null ? pre.GetComponent<ItemDrop>() : null;
                if (drop == null) return false;
                ItemDrop.ItemData stack = drop.m_itemData.Clone();
                stack.m_dropPrefab = pre; stack.m_stack = 1;
                var inv = p.GetInventory();
                if (!(inv != null && inv.CanAddItem(stack, 1) && inv.AddItem(stack)))
                {
                    if (ItemDrop.DropItem(stack, 1, p.transform.position + Vector3.up, Quaternion.identity) == null) return false;
                }
            }
            else if (t.Kind == (int)MagiaAltarRules.TransferKind.Pour && t.Paid > 0f && accepted < t.Amount)
            {
                // Unaccepted eitr is refunded in proportion. Example: Paid 15 for an amount of 10,
                // with 4 accepted, refunds 15 × 0.6 = 9.
                MagiaEnergy.RefundFor(p, t.Paid * (1f - accepted / t.Amount), RefundKind.Cancel);
            }
            p.m_customData.Remove(TransferKey500());
            _pourInFlight = 0f;
            // Closures found without a receipt are logged with their reason; receipt closures pass
            // null and are not logged.
            if (why != null) MagiaRunicznaPlugin.Log?.LogInfo("Ołtarz lotu: prośba " + (t.Kind == (int)MagiaAltarRules.TransferKind.Heart ? "Serca" : "dolewania") + " nr " + t.Seq + " zamknięta (" + why + "), przyjęto " + accepted.ToString("0.##"));
            return true;
        }
        catch (Exception ex) { MagiaLog.Site("Altar.Finish500", ex); return false; }
    }

}
