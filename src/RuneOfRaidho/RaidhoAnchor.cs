/*
 * Represents a networked portal anchor whose shared state lives in its ZDO: level, owner id and
 * name, portal name, a dispelled flag and an optional pillar link. Awake adds the instance to
 * s_all and registers the dispel and rename RPCs. Each Update then calls Tick, which runs the
 * break fade or refreshes the anchor. Refreshing means a periodic pillar check, the name label, an
 * entry in the RaidhoAnchorDest registry, and glyph, light, ground ring and pillar visuals scaled
 * by how close the local player stands. TryPlace spawns the prefab and writes the ZDO fields.
 * DispelAllMine and the per-player counting helpers work through the registry, so they also reach
 * anchors that are not loaded. Renames go from RequestRename through an RPC to the ZDO owner, who
 * validates the sender before writing the name.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using JetBrains.Annotations;
using Jotunn.Managers;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfRaidho;

/// <summary>Kotwica runiczna Raidho – sieciowy punkt portalu z glifem, pierścieniem na ziemi, filarami i podpisem z nazwą.</summary>
public class RaidhoAnchor : MonoBehaviour
{
    /// <summary>
    /// Time of the owner's next pillar check. It starts at 0, so the first active owner tick checks
    /// at once.
    /// </summary>
    private float _pillarCheckAt;
    /// <summary>
    /// The prefab is persistent, so values stored under these ZDO keys stay in the world. Changing
    /// a key string means existing anchors lose the value stored under it.
    /// </summary>
    public const string ZOwnerPid = "ror_owner_pid";
    public const string ZOwnerName = "ror_owner_name";
    public const string ZLevel = "ror_level";
    public const string ZDispelled = "ror_dispelled";
    public const string RpcDispel = "RoR_Dispel";
    public const string ZName = "ror_name";
    public const string ZPillar = "ror_pillar";

    public const string RpcRename = "RoR_Rename";
    /// <summary>
    /// Length of the dissolve in seconds. CircleBreak uses it, and so does the fade fraction
    /// computed in Tick.
    /// </summary>
    public const float BreakSeconds = 0.45f;

    private ZNetView _nview;
    private RuneGlyphOrb _glyph;
    /// <summary>
    /// A value of -1 means "not yet active". It is set on the first active tick and gives the
    /// anchor's age for the 10 s pillar grace in PillarGone.
    /// </summary>
    private float _bornAt = -1f;
    private CircleBreak _breakObj;
    private readonly SurfaceRing _groundRing = new("RaidhoGround");
    private readonly RaidhoPillars _pillars = new();
    private readonly RaidhoAnchorLook _look = new();
    private Light _light;
    /// <summary>
    /// The last non-zero registry key. OnBreak and OnDestroy use it when the ZDO may no longer give
    /// a key.
    /// </summary>
    private long _cachedKey;
    private TMPro.TextMeshPro _label;
    /// <summary>
    /// Guards the one-time disabling in HideForPillar. HiddenForPillar counts, per process, how
    /// many anchors have gone through that step.
    /// </summary>
    private bool _pillarHidden;
    internal static int HiddenForPillar;

    private const float GroundRingAlpha = 0.38f;
    private const float GroundRingWidth = 0.045f;

    /// <summary>
    /// The ground ring and pillars use the portal radius, but the ring itself is drawn at half of
    /// it.
    /// </summary>
    private static float GroundRingRadius => RaidhoAnchor.PortalRadius;

    // Zasięg portalu z konfiguracji (1–5 m).
    internal static float PortalRadius => Mathf.Clamp(RuneOfRaidhoPlugin.PortalRadius == null ? 2f : RuneOfRaidhoPlugin.PortalRadius.Value, 1f, 5f);

    /// <summary>
    /// True only once Tick has passed the validity checks and no break is running. OnBreak and an
    /// invalid view clear it.
    /// </summary>
    internal bool IsActive
    {
        get;
        private set;
    }

    /// <summary>Nazwa portalu zapisana w ZDO, więc widzą ją wszyscy.</summary>
    [UsedImplicitly]
    internal string PortalName
    {
        // Falls back to "Kotwica" when the view is invalid or the stored name is empty.
        get
        {
            return _nview == null || !_nview.IsValid()
                ? "Kotwica"
                : (_nview.GetZDO().GetString(ZName, "") is { Length: > 0 } n ? n : "Kotwica");
        }
    }

    internal int Level
    {
        get;
        private set;
    }

    internal Vector3 Center => transform.position;
    /// <summary>
    /// TryPlace spawns the anchor GlyphHeight above the ground point, so subtracting it recovers
    /// that point. This only holds while the configured height matches the one used at placement.
    /// </summary>
    internal Vector3 GroundCenter => transform.position - Vector3.up * RuneOfRaidhoPlugin.GlyphHeight.Value;

    /// <summary>Bliskość lokalnego gracza do środka kotwicy na ziemi (1 do 3 m, 0 od 9 m).</summary>
    private float NearLocal()
    {
        Player p = Player.m_localPlayer;
        if (p == null || p.IsDead())
        {
            return 0f;
        }
        var d = (p.transform.position - GroundCenter);
        d.y = 0f;

        // Only horizontal distance counts. At 3 m or less the result is 1, at 9 m or more it is 0,
        // and at 6 m InverseLerp gives 0.5, so the result is 0.5.
        return 1f - Mathf.InverseLerp(3f, 9f, d.magnitude);
    }

    internal bool IsDispelling => Break.Active;

    internal bool IsPillar => _nview != null && _nview.IsValid() && CircleLifetime.IsPillarAnchored(_nview.GetZDO());
    internal long OwnerPid => _nview != null && _nview.IsValid() ? _nview.GetZDO().GetLong(ZOwnerPid, 0) : 0;

    [UsedImplicitly]
    internal string OwnerName => _nview != null && _nview.IsValid()
        ? _nview.GetZDO().GetString(ZOwnerName, "") is { Length: > 0 } n ? n : "?"
        : "?";

    /// <summary>
    /// A result of 0 means "no key", both for an invalid view and after an exception. Every caller
    /// in this class treats 0 that way.
    /// </summary>
    internal long ZdoKey
    {
        get
        {
            try
            {
                return _nview == null || !_nview.IsValid() ? 0L : RaidhoAnchorDest.KeyOf(_nview.GetZDO());
            }
            catch (Exception ex)
            {
                MagiaLog.Site("RaidhoAnchor.L52", ex);
                return 0L;
            }
        }
    }

    /// <summary>
    /// Created lazily on first access. Awake touches it through Register, so it exists before any
    /// RPC can arrive.
    /// </summary>
    private CircleBreak Break =>
        _breakObj ??= new CircleBreak(RpcDispel, ZDispelled, BreakSeconds,
            CanBeDispelledBy, OnBreak, "RaidhoAnchor.OnBreak");

    private void Awake()
    {
        s_all.Add(this);
        _nview = GetComponent<ZNetView>();
        if (_nview != null)
        {
            // Handlers are registered in Awake so remote dispel and rename calls find them as soon
            // as the view exists.
            Break.Register(_nview);
            _nview.Register<long, string>(RpcRename, RPC_Rename);
        }

        _glyph = GetComponentInChildren<RuneGlyphOrb>(true);
        if (_glyph != null)
        {
            _glyph.MakeUnique();
            _glyph.SetFade(1f);
        }

        _light = GetComponentInChildren<Light>(true);
    }

    private void OnDestroy()
    {
        try
        {
            // The anchor counts as dispelled if a local break is running or the ZDO flag is set.
            var dispelled = Break.Active;
            if (!dispelled)
            {
                try
                {
                    if (_nview != null && _nview.IsValid())
                    {
                        dispelled = _nview.GetZDO().GetBool(ZDispelled, false);
                    }
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("RaidhoAnchor.OnDestroy#1", ex);
                }
            }

            // Tylko rozpad zdejmuje wpis z mapy; zwykłe wyładowanie obiektu go zostawia.
            if (dispelled)
            {
                // The cached key comes first, because by the time of destruction the ZDO may no
                // longer be valid.
                var k = _cachedKey != 0L ? _cachedKey : ZdoKey;
                if (k != 0L)
                {
                    RaidhoAnchorDest.Forget(k);
                }
            }
        }
        catch (Exception ex)
        {
            MagiaLog.Site("RaidhoAnchor.OnDestroy#2", ex);
        }

        _look.Dispose();
        s_all.Remove(this);
        // Each cleanup step has its own try, so one failure does not skip the ones after it.
        try { _groundRing.Dispose(); } catch (Exception e) { MagiaLog.Site("RaidhoAnchor.OnDestroy#3", e); }
        try { _pillars.Destroy(); } catch (Exception e) { MagiaLog.Site("RaidhoAnchor.OnDestroy#4", e); }
    }

    /// <summary>Czy filar, do którego przypięto kotwicę, zniknął. Bez powiązania albo bez ZDO filara
    /// uznaje to dopiero po 10 s życia kotwicy.</summary>
    internal static bool PillarGone(ZDO zdo, float aliveSeconds)
    {
        // Anchors that are not pillar-anchored always return false here, so this check never
        // dissolves free anchors.
        if (zdo == null || !CircleLifetime.IsPillarAnchored(zdo) || ZDOMan.instance == null)
        {
            return false;
        }
        var link = zdo.GetZDOID(ZPillar);

        // A missing link or pillar ZDO is tolerated for the first 10 s of the anchor's life. For
        // example, an age of 4 s returns false and an age of 12 s returns true.
        if (link.IsNone())
        {
            return aliveSeconds > 10f;
        }
        var stone = ZDOMan.instance.GetZDO(link);
        if (stone == null)
        {
            return aliveSeconds > 10f;
        }

        // With a pillar ZDO present, the answer depends only on whether PillarRaidho.Holds still
        // accepts it.
        return !PillarRaidho.Holds(stone);
    }

    private void Update()
    {
        try
        {
            Tick();
            _groundRing.Tick();
        }
        catch (Exception ex)
        {
            // Exceptions are logged through MagiaLog.Once under the key "raidho.anchor" instead of
            // being rethrown, so Update runs again on the next frame.
            MagiaLog.Once(RuneOfRaidhoPlugin.Log, "raidho.anchor", "Błąd kotwicy Raidho: " + ex,
                LogLevel.Error);
        }
    }

    private void HideForPillar()
    {
        // The light steps (hiding the look and ring, and ticking the pillars with zero nearness)
        // repeat on every call. Disabling components happens only once per anchor.
        _look.Hide();
        try { _groundRing.Hide(); } catch (Exception e) { MagiaLog.Site("RuneOfRaidho/RaidhoAnchor.HideForPillar#1", e); }
        try { _pillars.Tick(GroundCenter, 0f, GroundRingRadius, 0f, true); } catch (Exception e) { MagiaLog.Site("RuneOfRaidho/RaidhoAnchor.HideForPillar#2", e); }
        if (_pillarHidden)
        {
            return;
        }
        _pillarHidden = true;
        try {

            // Turns off the surface circle and all child renderers, lights and colliders,
            // including inactive children.
            var surface = GetComponent<MagiaSurfaceCircle>();
            if (surface != null)
            {
                surface.enabled = false;
            }

            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = false;
            }

            foreach (var l in GetComponentsInChildren<Light>(true))
            {
                l.enabled = false;
            }

            foreach (var c in GetComponentsInChildren<Collider>(true))
            {
                c.enabled = false;
            }

            HiddenForPillar++;
        } catch (Exception e) { MagiaLog.Site("RuneOfRaidho/RaidhoAnchor.HideForPillar#3", e); }
    }

    private void Tick()
    {
        // Without a valid view or ZNet, the anchor is marked inactive and its visuals are hidden.
        if (_nview == null || !_nview.IsValid() || ZNet.instance == null)
        {
            IsActive = false;
            _look.Hide();
            try { _groundRing.Hide(); } catch (Exception e) { MagiaLog.Site("RuneOfRaidho/RaidhoAnchor.Tick#1", e); }
            return;
        }

        var zdo = _nview.GetZDO();
        // A dispel set by any peer reaches everyone through the ZDO flag, and each peer starts its
        // own break animation. The Break.Active check stops the break from restarting every frame.
        if (zdo.GetBool(ZDispelled, false) && !Break.Active)
        {
            StartBreak();
        }

        // Level is at least 1, even if the ZDO holds 0 or a negative number.
        Level = Mathf.Max(1, zdo.GetInt(ZLevel, 1));

        if (Break.Active)
        {
            _look.Hide();
            try { _pillars.Tick(GroundCenter, 0f, GroundRingRadius, 0f, true); } catch (Exception e) { MagiaLog.Site("RuneOfRaidho/RaidhoAnchor.Tick#2", e); }

            // Example: 0.225 s after the start, frac is 0.225 / 0.45 = 0.5, so the glyph fade is
            // 0.5.
            var frac = Mathf.Clamp01((Time.time - Break.Start) / BreakSeconds);
            if (_glyph != null)
            {
                _glyph.SetFade(1f - frac);
            }

            // Only the ZDO owner destroys the network object, and only after the fade is complete.
            // Other peers fade out and wait for the removal.
            if (_nview.IsOwner() && frac >= 1f && ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(gameObject);
            }

            return;
        }

        IsActive = true;
        if (_bornAt < 0f)
        {
            _bornAt = Time.time;
        }

        // Właściciel co 2 s sprawdza, czy filar kotwicy jeszcze stoi; jeśli nie, kotwica się rozpada.
        if (_nview.IsOwner() && Time.time >= _pillarCheckAt)
        {
            _pillarCheckAt = Time.time + 2f;
            try
            {

                // Setting the flag and returning ends this tick. On the next tick the flag starts
                // the break here, and peers see it through the ZDO.
                if (PillarGone(zdo, Time.time - _bornAt))
                {
                    zdo.Set(ZDispelled, true);
                    return;
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("RuneOfRaidho/RaidhoAnchor.PillarGone", ex);
            }
        }

        // Podpis z nazwą portalu.
        try { TickLabel(); } catch (Exception e) { MagiaLog.Site("RuneOfRaidho/RaidhoAnchor.Tick#3", e); }

        // Każda stojąca kotwica jest zapamiętywana w rejestrze celów.
        try
        {
            // The anchor is re-registered every tick. If the key cannot be read now, the last
            // cached one is used.
            var k = ZdoKey;
            if (k != 0L)
            {
                _cachedKey = k;
            }

            RaidhoAnchorDest.Remember(_cachedKey != 0L ? _cachedKey : k, GroundCenter, OwnerPid, OwnerName, Level);
        }
        catch (Exception ex)
        {
            MagiaLog.Site("RuneOfRaidho/RaidhoAnchor.Tick#4", ex);
        }


        // When OwnLook returns false, the anchor hides its own visuals but stays registered,
        // because Remember already ran above.
        if (!PillarRaidho.OwnLook(IsPillar))
        {
            HideForPillar();
            return;
        }

        var near = NearLocal();
        if (_glyph != null)
        {
            // The fade runs from 0.35 far away to 1 close by. The bob has an amplitude of 0.035 m
            // and a frequency of hz; at 0.55 Hz the period is about 1.8 s. The phase offset based
            // on x keeps nearby anchors out of step.
            _glyph.SetFade(Mathf.Lerp(0.35f, 1f, near));
            var hz = RuneOfRaidhoPlugin.AnchorBobHz != null ? RuneOfRaidhoPlugin.AnchorBobHz.Value : 0.55f;
            var bob = Mathf.Sin((Time.time * (Mathf.PI * 2f * hz)) + (transform.position.x *
                0.1f)) * 0.035f;
            _glyph.transform.localPosition = new Vector3(0f, bob, 0f);
        }

        if (_light != null)
        {
            // The base intensity swings between 0.22 and 0.34 and is then scaled by a factor from
            // 0.3 far away to 1 close by.
            _light.intensity = (0.28f + (0.06f * Mathf.Sin(Time.time * 1.1f))) * Mathf.Lerp(0.3f, 1f, near);
        }

        try
        {
            // The ring is drawn at half the portal radius. Its alpha goes from 0.12 far away to
            // 0.38 close by.
            _groundRing.Show(GroundCenter, GroundRingRadius * 0.5f,
                Mathf.Lerp(0.12f, GroundRingAlpha, near), 0.0225f, RuneVisual.RingColor);
        }
        catch (Exception e)
        {
            MagiaLog.Site("RuneOfRaidho/RaidhoAnchor.Tick#5", e);
        }

        try
        {
            _look.Tick(GroundCenter, near, GroundRingRadius * 0.5f);
            // The pillar phase comes from the x position, like the bob offset, so anchors in
            // different places animate differently.
            _pillars.Tick(GroundCenter, near, GroundRingRadius, transform.position.x * 0.37f, true);
        }
        catch (Exception e)
        {
            MagiaLog.Site("RuneOfRaidho/RaidhoAnchor.Tick#6", e);
        }
    }

    /// <summary>
    /// Only the ZDO owner applies a rename. The requester is taken from the sending peer, not from
    /// the playerId argument, and must control that character.
    /// </summary>
    private void RPC_Rename(long sender, long playerId, string name)
    {
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
        {
            return;
        }
        var requester = MagiaSupplyDelivery.PlayerIdForPeer(sender);
        if (requester == 0L || !MagiaPeerIdentity.ControlsCharacter(sender, requester))
        {
            return;
        }
        // An unowned anchor (owner 0) may be renamed by any verified player. An owned anchor may
        // be renamed only by its owner.
        if (OwnerPid != 0L && OwnerPid != requester)
        {
            return;
        }

        // The name is cleaned again because an RPC payload does not have to pass through
        // RequestRename.
        name = CleanName(name);
        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        _nview.GetZDO().Set(ZName, name);
    }

    /// <summary>
    /// Pillar anchors can never be dispelled by players. Unowned anchors can be dispelled by
    /// anyone, owned ones only by their owner.
    /// </summary>
    internal bool CanBeDispelledBy(long playerId)
    {
        // Filar rozpada się sam.
        if (IsPillar)
        {
            return false;
        }
        var own = OwnerPid;

        return own == 0L || own == playerId;
    }

    /// <summary>Prośba gracza o zdjęcie kotwicy.</summary>
    internal void RequestDispel(long playerId)
    {
        Break.Request(playerId);
    }

    private void StartBreak()
    {
        Break.Begin();
    }

    private void OnBreak()
    {
        IsActive = false;
        try
        {
            var k = _cachedKey != 0L ? _cachedKey : ZdoKey;
            if (k != 0L)
            {
                RaidhoAnchorDest.Forget(k);
            }
        }
        catch (Exception ex)
        {
            MagiaLog.Site("RaidhoAnchor.StartBreak#1", ex);
        }
        try { RuneSounds.PlayAt(RuneSounds.Kind.Break, transform.position, 0.55f, 22f, 0.95f); } catch (Exception e) { MagiaLog.Site("RaidhoAnchor.StartBreak#2", e); }
        if (_light != null)
        {
            _light.enabled = false;
        }

        try { _groundRing.Hide(); } catch (Exception e) { MagiaLog.Site("RaidhoAnchor.StartBreak#3", e); }
    }

    /// <summary>Zdejmuje wszystkie portale gracza <paramref name="pid"/> (poza filarowymi) i zwraca ich liczbę.</summary>
    internal static int DispelAllMine(long pid)
    {
        // A player id of 0 matches nothing, so the method returns 0 without touching the registry.
        if (pid == 0L)
        {
            return 0;
        }

        // Works from the registry, so anchors outside the loaded area are included. Pillar entries
        // are skipped.
        var destList = new List<RaidhoAnchorDest>(8);
        RaidhoAnchorDest.CollectMine(pid, destList);
        var n = 0;
        for (var i = 0; i < destList.Count; i++)
        {
            var d = destList[i];
            if (RaidhoAnchorDest.IsPillarKey(d.Key))
            {
                continue;
            }

            // A loaded, active anchor goes through the normal RPC dispel. All other entries are
            // searched among the ZDOs instead.
            if (d.Live != null && d.Live.IsActive && !d.Live.IsDispelling)
            {
                d.Live.RequestDispel(pid);
                n++;
            }
            else
            {
                try
                {
                    if (ZDOMan.instance == null)
                    {
                        continue;
                    }

                    var pend = new List<ZDO>(16);
                    var outside = 0;
                    // The iterative scan is called up to 512 times until it reports completion.
                    // Each call adds more matching ZDOs to pend.
                    for (var g = 0; g++ < 512;)
                    {
                        if (ZDOMan.instance.GetAllZDOsWithPrefabIterative("RaidhoAnchor", pend,
                                ref outside))
                        {
                            break;
                        }
                    }

                    for (var j = 0; j < pend.Count; j++)
                    {
                        var zdo = pend[j];
                        if (zdo == null || !zdo.IsValid() || RaidhoAnchorDest.KeyOf(zdo) != d.Key ||
                            zdo.GetLong(ZOwnerPid, 0) != pid)
                        {
                            continue;
                        }

                        // A pillar-anchored match ends the search for this entry without
                        // dispelling it.
                        if (CircleLifetime.IsPillarAnchored(zdo))
                        {
                            break;
                        }

                        // Sets only the flag. Whoever later loads the anchor sees it in Tick and
                        // runs the break there.
                        zdo.Set(ZDispelled, true);
                        RaidhoAnchorDest.Forget(d.Key);
                        n++;

                        break;
                    }
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("RaidhoAnchor.DispelAllMine#1", ex);
                }
            }
        }

        // The server list and map pins are asked to update whatever count was reached, including
        // 0.
        RaidhoServerList.RequestDeleteAll(pid);
        RaidhoMapPins.RequestRefresh();

        return n;
    }

    // Wszystkie żywe kotwice w tej instancji.
    internal static readonly List<RaidhoAnchor> s_all = [];
    /// <summary>
    /// Views placed by this client. Invalid ones are pruned before each placement.
    /// </summary>
    private static readonly List<ZNetView> s_myAnchors = [];

    /// <summary>Tworzy i rejestruje sieciowy prefab kotwicy.</summary>
    [UsedImplicitly]
    public static GameObject CreatePrefab()
    {
        var pm = PrefabManager.Instance;
        // Jotunn's empty prefab comes with a collider and mesh components, which are stripped
        // here. A trigger sphere is added instead.
        var go = pm.CreateEmptyPrefab("RaidhoAnchor");
        if (go == null)
        {
            throw new Exception("CreateEmptyPrefab zwrócił null");
        }

        foreach (var c in go.GetComponents<Collider>())
        {
            UnityEngine.Object.DestroyImmediate(c);
        }

        var oldR = go.GetComponent<MeshRenderer>();
        if (oldR)
        {
            UnityEngine.Object.DestroyImmediate(oldR);
        }

        var oldM = go.GetComponent<MeshFilter>();
        if (oldM)
        {
            UnityEngine.Object.DestroyImmediate(oldM);
        }

        var view = go.GetComponent<ZNetView>();

        MagiaShipPin.Attach(go);
        go.AddComponent<MagiaSurfaceCircle>();

        // The object is saved with the world and not scaled on sync.
        view.m_persistent = true;
        view.m_distant = true;
        view.m_type = ZDO.ObjectType.Default;
        view.m_syncInitialScale = false;

        var hover = new GameObject("HoverCol");
        hover.transform.SetParent(go.transform, false);
        hover.transform.localPosition = Vector3.zero;
        var col = hover.AddComponent<SphereCollider>();
        col.isTrigger = true;
        // A trigger sphere of radius 0.55 m at the anchor origin, which sits at glyph height above
        // the ground.
        col.radius = 0.55f;

        try { MagiaRuneDisplay.FloatingGlyph(go.transform, 0.58f, MagiaRuneId.Raidho, "RaidhoGlyph"); }
        catch (Exception e) { RuneOfRaidhoPlugin.Log.LogWarning("Glif Raidho: " + e.Message); }
        CirclePrefab.Glow(go, new Color(0.95f, 0.7f, 0.35f), 0.28f, 4.5f, 0f);
        go.AddComponent<RaidhoAnchor>();

        pm.AddPrefab(go);
        RuneOfRaidhoPlugin.Log.LogInfo("Zarejestrowano prefab sieciowy RaidhoAnchor");
        return go;
    }

    /// <summary>Czy punkt leży w promieniu portalu (z małym zapasem, w pionie do 2,5 m).</summary>
    internal bool Contains(Vector3 pos)
    {
        // Checks a vertical band of ±2.5 m and a horizontal radius of PortalRadius + 0.2. For
        // example, a radius of 2 accepts points up to 2.2 m away.
        var d = pos - GroundCenter;
        if (Mathf.Abs(d.y) > 2.5f)
        {
            return false;
        }

        d.y = 0f;

        return d.magnitude <= PortalRadius + 0.2f;
    }

    internal void RequestRename(long playerId, string name)
    {
        if (_nview == null || !_nview.IsValid())
        {
            return;
        }
        name = CleanName(name);
        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        // The rename goes to the ZDO owner through the RPC. That owner checks ownership and cleans
        // the name again.
        _nview.InvokeRPC(RpcRename, playerId, name);
    }

    internal static string CleanName(string n)
    {
        if (n == null)
        {
            return "";
        }

        // Angle brackets are removed so the name cannot add TextMeshPro tags, newlines become
        // spaces, and the result is capped at 32 characters. For example, "  <b>Dom</b>\n" becomes
        // "bDom/b".
        n = n.Replace("<", "").Replace(">", "").Replace("\n", " ").Trim();

        return n.Length > 32 ? n.Substring(0, 32) : n;
    }

    /// <summary>Napis z nazwą portalu nad kotwicą, obracany w stronę kamery.</summary>
    private void TickLabel()
    {
        if (_label == null)
        {
            // The label is created once per anchor, 0.75 m above its origin.
            var title = new GameObject("RaidhoNazwa");
            title.SetActive(false);
            title.transform.SetParent(transform, false);
            title.transform.localPosition = new Vector3(0f, 0.75f, 0f);
            _label = title.AddComponent<TMPro.TextMeshPro>();
            var font = MagiaRuniczna.MagiaTmpFont.Get();
            if (font != null)
            {
                _label.font = font;
            }
            title.SetActive(true);
            _label.fontSize = 3.2f;
            _label.alignment = TMPro.TextAlignmentOptions.Center;
            _label.rectTransform.sizeDelta = new Vector2(4f, 0.6f);
            _label.color = new Color(0.98f, 0.82f, 0.5f, 0.95f);
        }
        _label.text = PortalName;
        var cam = Camera.main;
        if (cam != null)
        {
            // Each tick the label is turned along the line from the camera to the label.
            _label.transform.rotation = Quaternion.LookRotation(_label.transform.position -
                cam.transform.position);
        }
    }

    /// <summary>
    /// Counts registry entries rather than loaded instances, so unloaded anchors count toward the
    /// placement limit. Pillar entries are left out.
    /// </summary>
    internal static int CountMine(long pid)
    {
        var destList = new List<RaidhoAnchorDest>(8);
        RaidhoAnchorDest.CollectMine(pid, destList);
        var n = 0;
        foreach (var d in destList)
        {
            if (!RaidhoAnchorDest.IsPillarKey(d.Key))
            {
                n++;
            }
        }

        return n;
    }

    /// <summary>Aktywne kotwice gracza <paramref name="pid"/> obecne w tej instancji.</summary>
    internal static void CollectMine(long pid, List<RaidhoAnchor> into)
    {
        // The list is cleared first. Only loaded, active anchors that are not dissolving are
        // added.
        into.Clear();
        for (var i = 0; i < s_all.Count; i++)
        {
            var a = s_all[i];
            if (a != null && a.IsActive && !a.IsDispelling && a.OwnerPid == pid)
            {
                into.Add(a);
            }
        }
    }

    /// <summary>Najbliższa aktywna kotwica należąca do gracza.</summary>
    internal static RaidhoAnchor NearestMine(Player p)
    {
        if (p == null)
        {
            return null;
        }
        var pid = p.GetPlayerID();
        RaidhoAnchor best = null;
        var bestD = float.MaxValue;
        Vector3 pp = p.transform.position;
        for (var i = 0; i < s_all.Count; i++)
        {
            var a = s_all[i];
            if (a == null || !a.IsActive || a.IsDispelling || a.OwnerPid != pid)
            {
                continue;
            }

            // Squared distance is enough to compare which anchor is nearer.
            var d = (a.GroundCenter - pp).sqrMagnitude;
            if (d < bestD)
            {
                bestD = d;
                best = a;
            }
        }

        return best;
    }

    /// <summary>Czy <paramref name="worldPos"/> leży w aktywnej strefie Schronienia.</summary>
    internal static bool IsInsideShelter(Vector3 worldPos)
    {
        // Reads the active zones of the Shelter rune. Any exception is logged and the result is
        // false.
        try
        {
            var zones = RuneOfShelter.ShelterZone.s_all;
            for (var i = 0; i < zones.Count; i++)
            {
                var z = zones[i];
                if (z == null || !z.IsActive || z.IsDispelling)
                {
                    continue;
                }

                if (z.ContainsPoint(worldPos))
                {
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            MagiaLog.Site("RaidhoAnchor.IsInsideShelter#1", ex);
        }

        return false;
    }

    /// <summary>Wbicie kotwicy bez nazwy.</summary>
    public static bool TryPlace(Vector3 groundPoint, int level, out string deny)
    {
        return TryPlace(groundPoint, level, null, out deny, out _);
    }

    /// <summary>Stawia kotwicę gracza, o ile nie przekroczył limitu portali.</summary>
    public static bool TryPlace(Vector3 groundPoint, int level, string name, out string deny,
        out RaidhoAnchor placed)
    {
        placed = null;
        deny = null;
        if (RuneOfRaidhoPlugin.AnchorPrefab == null)
        {
            deny = "Brak prefabu kotwicy";

            return false;
        }

        var me = Player.m_localPlayer;
        if (me == null)
        {
            deny = "Brak gracza";

            return false;
        }

        var pid = me.GetPlayerID();
        var max = RuneOfRaidhoPlugin.MaxAnchorsFor(level);
        // The limit comes from the level. When the player has reached it, the message depends on
        // whether the limit is one portal or several.
        if (CountMine(pid) >= max)
        {
            deny = max <= 1
                ? "Masz już portal – zdejmij go (przytrzymaj prawy przycisk myszy przy nim) lub klawisz Delete"
                : $"Limit portali ({max}) – zdejmij któryś (przytrzymaj prawy przycisk myszy przy nim) lub klawisz Delete";

            return false;
        }

        s_myAnchors.RemoveAll(v => v == null || !v.IsValid());

        var liftY = RuneOfRaidhoPlugin.GlyphHeight.Value;
        var at = groundPoint + (Vector3.up * liftY);
        // The spawn point is raised by GlyphHeight; GroundCenter relies on this offset.
        var go = UnityEngine.Object.Instantiate(RuneOfRaidhoPlugin.AnchorPrefab, at, Quaternion.identity);
        var view = go.GetComponent<ZNetView>();
        if (view == null || !view.IsValid())
        {
            UnityEngine.Object.Destroy(go);
            deny = "ZNetView kotwicy niepoprawny";

            return false;
        }

        // The fields are written right after Instantiate and before the component's first Update
        // reads them in Tick.
        var zdo = view.GetZDO();
        zdo.Set(ZLevel, level);
        zdo.Set(ZOwnerPid, pid);
        zdo.Set(ZOwnerName, me.GetPlayerName() ?? "Gracz");
        zdo.Set(ZDispelled, false);
        zdo.Set(ZName, string.IsNullOrEmpty(name) ? "Kotwica" : CleanName(name));
        placed = go.GetComponent<RaidhoAnchor>();
        s_myAnchors.Add(view);

        try
        {
            // The anchor is registered at once with the ground point, so CountMine counts it
            // before its first tick.
            RaidhoAnchorDest.Remember(RaidhoAnchorDest.KeyOf(zdo), groundPoint, pid, me.GetPlayerName() ?? "Gracz", level);
        }
        catch (Exception ex)
        {
            MagiaLog.Site("RaidhoAnchor.TryPlace#1", ex);
        }

        try { RuneSounds.PlayAt(RuneSounds.Kind.Cast, at, 0.5f, 24f, 1.05f); } catch (Exception e) { MagiaLog.Site("RaidhoAnchor.TryPlace#2", e); }
        return true;
    }
}
