/*
 * Runs the local side of a star ritual on a pentagram glyph. Every half second it reads the
 * networked object's phase, torch count, offered essence and charged flag. From these it builds
 * the hover text, keeps the lifetime deadline and keep flag current, and asks the ritual to start
 * once the owner's charged circle holds enough essence. Every frame it also adds charge, either as
 * a single 150-unit energy payment or by holding a flow load while the owning player stays within
 * 5 m. Finishing the charge sets the charged flag on the object, and the slow tick reads it back
 * to show a vortex while the phase is 0. When the observed phase leaves 0, a twelve-second light
 * beam is spawned.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna;

internal sealed class MagiaStarCircle : MonoBehaviour, Hoverable, Interactable
{
    private ZNetView _view;
    private bool _built;
    private float _next;
    /// <summary>
    /// Key under which this circle holds its flow load. LoadHold and LoadRelease must use the same
    /// key, so a pause or stop releases exactly this hold.
    /// </summary>
    internal const string LoadId = "obciazenie:gwiezdny-rytual";
    /// <summary>
    /// True only in phase 0 on an open, uncharged circle with all five torches. The slow tick
    /// recomputes it, and TickCharge clears it when charging completes.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Set while a flow load is held under LoadId. Pause releases the load only when this is set,
    /// so a release is never sent without a hold.
    /// </summary>
    private bool _loaded;
    private bool _sent;
    private bool _charged;
    private int _offered;
    /// <summary>
    /// _e is the accumulated charge, capped at 150. _rate is the last link rate, and it is fed back
    /// into LoadRoom while the load is held. _sentAt limits SendStart to one call per 5 s.
    /// </summary>
    private float _e, _rate, _sentAt;
    private LineRenderer _ring;
    private GameObject _beam; private float _beamUntil;
    internal const string ZCharged = "mr_star_charged819";
    /// <summary>
    /// Only half of the room reported by LoadRoom is turned into charge rate.
    /// </summary>
    internal const float ChargeShare = 0.5f;
    /// <summary>
    /// 300000 ms is five minutes: the amount added to the lifetime deadline on each refresh.
    /// </summary>
    internal const long KeepMs = 300000;
    internal const string ZKeep = "mr_star_keep819";
    private GameObject _vortex;
    private string _hover = "";
    /// <summary>
    /// Starting at -1 means the first tick can never fire Burst, because Burst needs a previously
    /// seen phase of 0.
    /// </summary>
    private int _lastState = -1;

    private void Awake() { _view = GetComponent<ZNetView>(); }

    /// <summary>
    /// True when either the keep flag or the charged flag is set on the object. A null object
    /// returns false.
    /// </summary>
    internal static bool Kept(ZDO z)
    {
        return z != null && (z.GetBool(ZKeep, false) || z.GetBool(ZCharged, false));
    }

    private void Update()
    {
        // Charging and the vortex run every frame, before the half-second throttle, so charge can
        // grow with Time.deltaTime.
        TickCharge();
        if (_beam != null && Time.time > _beamUntil) { UnityEngine.Object.Destroy(_beam); _beam = null; }
        TickVortex();
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 0.5f;
        try
        {
            if (_view == null || !_view.IsValid() || !MagiaStarRitual.IsCircle(_view.GetZDO())) return;   // nie nasz pentagram
            // The centre collider is built once, on the first tick that finds a valid circle. It
            // is a thin 0.45 × 0.45 box on a non-solid layer, placed just behind the glyph.
            if (!_built)
            {
                _built = true;
                var root = new GameObject("SrodekRytualu") { layer = LayerMask.NameToLayer("piece_nonsolid") };
                root.transform.SetParent(transform, false);
                root.transform.localPosition = Vector3.back * 0.01f;
                var col = root.AddComponent<BoxCollider>();
                col.size = new Vector3(0.45f, 0.45f, 0.03f);
            }

            var z = _view.GetZDO();
            int phase = z.GetInt("mr_star_phase494", 0);
            int torches = MagiaStarRitual.Torches(z).Count;
            int essence = MagiaStarRitual.Offered(z);
            // Burst fires only on a seen change from phase 0 to another phase. It does not fire
            // for a circle that is first seen mid-ritual.
            if (_lastState == 0 && phase != 0) Burst();                    // właśnie ruszył: uderzenie światła
            _lastState = phase;
            _charged = z.GetBool(ZCharged, false);
            _offered = essence;
            if (phase == 0)
            {
                // A ready or charged circle keeps itself alive. The deadline is moved only when it
                // is set and less than 150 s away: with now = 1,000,000 and dl = 1,100,000 it
                // becomes 1,300,000. Only the ZDO owner or the recorded player writes, taking
                // ownership first if needed.
                if (torches == 5 || _charged)
                {
                    var z4 = _view.GetZDO();
                    var lp = Player.m_localPlayer;
                    bool mine = lp != null && z4.GetLong("mr_gl_o", 0L) == lp.GetPlayerID();
                    long now = (long)CircleLifetime.NowMs(), dl = z4.GetLong("mr_gl_u", 0L);
                    if (dl > 0 && dl < now + 150000 && (z4.IsOwner() || mine))
                    {
                        if (!z4.IsOwner()) z4.SetOwner(ZDOMan.GetSessionID());
                        z4.Set("mr_gl_u", now + KeepMs);
                    }
                    // The keep flag is written once. The check avoids repeated network writes on
                    // every tick.
                    if (!z4.GetBool(ZKeep, false) && (z4.IsOwner() || mine))
                    {
                        if (!z4.IsOwner()) z4.SetOwner(ZDOMan.GetSessionID());
                        z4.Set(ZKeep, true);
                    }
                }
            }
            _ready = phase == 0 && MagiaStarRitual.Open(_view.GetZDO()) && torches == 5 && !_charged;
            // While loading, the hover shows the charge rounded down out of 150. A hint is added
            // when the rate is zero, that is, when the player is too far away or no flow is free.
            if (_ready && MagiaCastFlow.LoadOn)
                _hover = "Wielki rytuał\nŁadowanie przepływem: "
                       + $"{Mathf.FloorToInt(_e)} / 150 Y" + (_rate <= 0f ? " – podejdź bliżej (5 m) i zwolnij przepływ" : "");
            else if (phase == 0 && _charged)
            {
                _hover = "Wielki rytuał – naładowany\nWrzuć esencję: "
                       + $"{essence} / {MagiaStarRitual.Cost}"
                       + (torches < 5 ? $"\nBrakuje pochodni: {torches}/5" : "");
                var owner = Player.m_localPlayer;
                // Auto-start needs five torches, enough essence, and the local player as the
                // recorded owner. If no phase change follows, the call is repeated after 5 s.
                if (torches == 5 && essence >= MagiaStarRitual.Cost && owner != null
                    && z.GetLong("mr_gl_o", 0L) == owner.GetPlayerID()
                    && (!_sent || Time.unscaledTime - _sentAt > 5f))
                {
                    _sent = true;
                    _sentAt = Time.unscaledTime;
                    MagiaRunicznaPlugin.Log?.LogInfo($"[Gwiezdny rytuał] esencja {essence} – start");
                    MagiaStarRitual.SendStart(_view.GetZDO());
                }
            }
            else
                _hover = phase switch
                {
                    2 => "Materia została przywołana. Pochodnie wskazują bryłę.",
                    1 => MagiaStarRitual.PaymentStatus(_view.GetZDO()),
                    _ => "Wielki rytuał"
                       + $"\nPochodnie: {torches}/5 • Esencja: {essence}/{MagiaStarRitual.Cost}"
                       + (torches < 5 ? "\nPostaw pochodnie przy czubkach, potem wrzuć esencję." : "")
                       + "\n[<color=yellow><b>E</b></color>] Przywołaj materię z gwiazd"
                };
        }
        catch (Exception ex) { MagiaLog.Site("StarCircle.Update", ex); }
    }

    /// <summary>
    /// Runs every frame, but only for the recorded owner while the circle is ready. In every other
    /// case the hold and ring are stopped, and the charge is reset whenever the circle is not
    /// ready.
    /// </summary>
    private void TickCharge()
    {
        try
        {
            var lp = Player.m_localPlayer;
            bool mine = lp != null && _view != null && _view.IsValid()
                        && _view.GetZDO().GetLong("mr_gl_o", 0L) == lp.GetPlayerID();
            if (!mine || !_ready || lp.IsDead())
            {
                if (!_ready) _e = 0f;
                StopCharge();
                return;
            }
            // Without flow loading, charging is a single payment of 150 raw energy, made only
            // within 5 m horizontally. It then jumps straight to completion.
            if (!MagiaCastFlow.LoadOn)
            {
                Vector3 dl = lp.transform.position - transform.position; dl.y = 0f;
                if (dl.magnitude > 5f || !MagiaEnergy.HaveRaw(lp, 150f)) return;
                MagiaEnergy.Pay(lp, 150f, EnergyUse.Cast);
                _e = 150f;
                goto charged;
            }
            // Only horizontal distance counts, so standing on a height difference does not break
            // the link.
            Vector3 d2 = lp.transform.position - transform.position; d2.y = 0f;
            if (d2.magnitude > 5f) { Pause(); return; }
            // LoadRoom is given the circle's own current rate while it holds a load, and 0
            // otherwise. Half of the result is then passed through LinkRate.
            float r = MagiaOdynRules.LinkRate(MagiaCastFlow.LoadRoom(_loaded ? _rate : 0f) * ChargeShare);
            if (r <= 0f) { Pause(); return; }
            MagiaCastFlow.LoadHold(LoadId, r);
            _loaded = true; _rate = r;
            // Example: at r = 30 per second and a 0.02 s frame, each frame adds 0.6, so 150 is
            // reached after 5 s. Math.Min keeps _e from passing the cap.
            _e = Math.Min(150f, _e + r * Time.deltaTime);
            Color c = MagiaGlyphArt.PentagramGold;
            try { var gw = GetComponent<MagiaGlyphWorld>(); if (gw != null) c = gw.BaseColor; }
            catch (Exception e) { MagiaLog.Site("StarCircle.Color", e); }
            MagiaOdynLinkFx.Draw(lp, transform.position, c, r);
            Ring(_e / 150f, c);
            charged:
            if (_e >= 150f)
            {
                StopCharge();
                _ready = false;
                var zn = _view.GetZDO();
                // The flag can only be written after this client owns the ZDO, so ownership is
                // taken first.
                if (!zn.IsOwner()) zn.SetOwner(ZDOMan.GetSessionID());
                zn.Set(ZCharged, true);
                MagiaRunicznaPlugin.Log?.LogInfo("[Gwiezdny rytuał] pentagram naładowany przepływem – czeka na esencję");
                lp.Message(MessageHud.MessageType.Center, "Pentagram naładowany. Wrzuć esencję: " + MagiaStarRitual.Cost + ".", 0, null);
            }
        }
        catch (Exception ex)
        {
            MagiaLog.Site("StarCircle.TickCharge", ex);
            StopCharge();
        }
    }

    private void TickVortex()
    {
        try
        {
            // The vortex exists only while the charged flag is set and the last seen phase is 0. A
            // phase change or a cleared flag destroys it.
            bool want = _charged && _lastState == 0;
            if (want && _vortex == null)
            {
                Color c = MagiaGlyphArt.PentagramGold;
                float size = 1.5f;
                try
                {
                    var gw = GetComponent<MagiaGlyphWorld>();
                    if (gw != null) { c = gw.BaseColor; if (gw.Size > 0.1f) size = gw.Size; }
                }
                catch (Exception e) { MagiaLog.Site("StarCircle.VortexColor", e); }
                _vortex = new GameObject("MR_WirRytualu");
                _vortex.transform.SetPositionAndRotation(
                    transform.position - transform.forward * 0.05f, transform.rotation);
                // The portal radius is 0.56 times the glyph size, clamped to 0.8–2.5. For example,
                // the default size 1.5 gives 0.84.
                MagiaOdynPortalFx.Make(_vortex.transform, Mathf.Clamp(size * 0.56f, 0.8f, 2.5f), c, false);
                var lg = new GameObject("Blask");
                lg.transform.SetParent(_vortex.transform, false);
                lg.transform.localPosition = new Vector3(0f, 0f, -0.3f);
                var lt = MagiaGraphics.Track(lg.AddComponent<Light>());
                lt.type = LightType.Point; lt.shadows = LightShadows.None;
                lt.range = 2.5f; lt.intensity = 0.6f; lt.color = c;        // tylko wnętrze i lekka poświata
                MagiaRunicznaPlugin.Log?.LogInfo("[Gwiezdny rytuał] wir na naładowanym pentagramie");
            }
            else if (!want && _vortex != null)
            {
                UnityEngine.Object.Destroy(_vortex);
                _vortex = null;
            }
        }
        catch (Exception ex) { MagiaLog.Site("StarCircle.Vortex", ex); }
    }

    /// <summary>
    /// Releases the flow hold, if any, and hides the link effect but does not stop it. This lets
    /// charging resume when the player comes back in range.
    /// </summary>
    private void Pause()
    {
        if (_loaded) MagiaCastFlow.LoadRelease(LoadId);
        _loaded = false; _rate = 0f;
        MagiaOdynLinkFx.Hide();
    }
    private void StopCharge()
    {
        // Stops the link effect only if a hold or rate was active, then hides the progress ring.
        if (_loaded || _rate > 0f) { Pause(); MagiaOdynLinkFx.Stop(); }
        if (_ring != null) _ring.enabled = false;
    }

    private void Burst()
    {
        try
        {
            if (_beam != null) UnityEngine.Object.Destroy(_beam);
            Color c = MagiaGlyphArt.PentagramGold;
            try { var gw = GetComponent<MagiaGlyphWorld>(); if (gw != null) c = gw.BaseColor; }
            catch (Exception e) { MagiaLog.Site("StarCircle.BurstColor", e); }
            // The beam is removed by Update twelve seconds later. A new burst first destroys any
            // beam still showing.
            _beam = MagiaOdynBeam.Make(null, transform.position, Vector3.right, c);
            if (_beam != null) _beam.transform.localScale = new Vector3(2.2f, 4f, 2.2f);
            _beamUntil = Time.time + 8f + 4f;
            MagiaRunicznaPlugin.Log?.LogInfo("[Gwiezdny rytuał] snop światła");
        }
        catch (Exception ex) { MagiaLog.Site("StarCircle.Burst", ex); }
    }

    private void OnDestroy()
    {
        try
        {
            if (_beam != null) UnityEngine.Object.Destroy(_beam);
            if (_vortex != null) UnityEngine.Object.Destroy(_vortex);
        }
        catch (Exception ex) { MagiaLog.Site("StarCircle.BeamDestroy", ex); }
        // StopCharge runs on destroy so that a held flow load is released along with the
        // component.
        try { StopCharge(); }
        catch (Exception ex) { MagiaLog.Site("StarCircle.OnDestroy", ex); }
    }

    private void Ring(float frac, Color c)
    {
        // The ring is created once with 64 points and then reused. Later calls only update its
        // colour and positions.
        if (_ring == null) { _ring = MagiaBeam.Ring(transform, c); _ring.loop = false; _ring.positionCount = 64; _ring.widthMultiplier = 0.028f; }
        _ring.enabled = true;
        // Alpha is capped at 0.75, so the ring stays translucent even with an opaque base colour.
        c.a = Mathf.Min(c.a, 0.75f);
        _ring.startColor = _ring.endColor = c;
        float radius = 1.2f;
        try { var gw = GetComponent<MagiaGlyphWorld>(); if (gw != null && gw.Size > 0.1f) radius = gw.Size * .55f; }
        catch (Exception e) { MagiaLog.Site("StarCircle.RingSize", e); }
        int n = _ring.positionCount;
        // lit = max(2, ceil(frac·63) + 1). For example, frac 0.5 gives 33 points on the circle,
        // and the other 31 are pulled onto the circle's centre.
        int lit = Mathf.Max(2, Mathf.CeilToInt(Mathf.Clamp01(frac) * (n - 1)) + 1);
        Vector3 dark = transform.position;
        for (int i = 0; i < n; i++)
        {
            if (i >= lit) { _ring.SetPosition(i, dark); continue; }
            // Angles start at −π/2 and the whole sweep is scaled by frac. Points are lifted 0.02
            // along the object's up axis.
            float a = (float)i / (n - 1) * frac * Mathf.PI * 2f - Mathf.PI * 0.5f;
            _ring.SetPosition(i, transform.TransformPoint(new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, 0f)) + transform.up * 0.02f);
        }
    }

    public string GetHoverName() { return "Wielki rytuał"; }

    public string GetHoverText()
    {
        var me = Player.m_localPlayer;
        // Hover text is shown only to the recorded owner while the book counts as in hand.
        // Everyone else sees nothing.
        if (me == null || !MagiaBookAccess.InHandForInput(me) || _view == null || !_view.IsValid()
            || _view.GetZDO().GetLong("mr_gl_o", 0L) != me.GetPlayerID()) return "";
        return _hover;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        var p = user as Player;
        // Holding the key is ignored. Only the recorded owner, holding the book and within 4 m,
        // can interact.
        if (hold || p == null || !MagiaBookAccess.InHandForInput(p) || _view == null || !_view.IsValid()
            || Vector3.Distance(p.transform.position, transform.position) > 4f
            || _view.GetZDO().GetLong("mr_gl_o", 0L) != p.GetPlayerID()) return false;
        if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
        // While flow charging is running, the interaction is used up without starting the ritual.
        if (_ready && MagiaCastFlow.LoadOn) return true;     // podczas ładowania nie zaczynaj rytuału
        MagiaStarRitual.SendStart(_view.GetZDO());
        return true;
    }

    public float GetHoverOffset() { return 0f; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}
