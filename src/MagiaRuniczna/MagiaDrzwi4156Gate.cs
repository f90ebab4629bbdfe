/*
 * Runs a placeable barrier door whose state lives in its networked ZDO under the "mr4156_*" keys:
 * width, height, stored flow, an on flag and an upkeep timestamp. Every peer reads those values
 * through the properties. Changes go through the MR4156D_* RPCs, whose handlers write only on the
 * owner. Each frame, Update binds the RPCs, resizes the door, drains flow (owner only), turns
 * hold-Use or the open panel into flow sent to the owner, and enables the "Warder" collider while
 * the barrier is live. It then lets players and tamed creatures pass and fades the glyph, haze and
 * wall by distance.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna;

public class MagiaDrzwi4156Gate : MonoBehaviour, Interactable, Hoverable
{
    private Transform _vis;
    private Transform _wall;
    private MaterialPropertyBlock _wallBlock;
    private Transform _blocker;
    private Transform _haze;
    private Transform _glyph;
    private Renderer[] _glyphRend;
    private MaterialPropertyBlock _block;
    private ZNetView _nv;
    /// <summary>
    /// Set to -1 so the first SyncSize comparison always differs and the size is applied.
    /// </summary>
    private float _appliedW = -1f;
    private float _appliedH = -1f;
    private float _nextPass;
    private float _pulse;
    /// <summary>
    /// Flow granted locally but not yet sent to the owner; Flush sends it as a single MR4156D_Add.
    /// </summary>
    private float _pending;
    private float _sendAt;
    private float _noFlowMsg;
    /// <summary>
    /// Running total of flow removed by upkeep; this file only adds to it.
    /// </summary>
    private float _upkeepAcc;
    private float _tapTimeout;
    /// <summary>
    /// Deadline extended by PanelHold; panel pouring continues only while Time.time is below it.
    /// </summary>
    private float _holdUntil = -1f;
    private float _lastHit = -1f;
    private float _pressAt = -1f;
    private float _lastSeen = -1f;
    private bool _hazeTried;
    private bool _rpc;
    private bool _pouring;
    private bool _granted;
    private bool _colOn;
    private bool _tapPending;
    private bool _longStarted;

    private static readonly int EmitId = Shader.PropertyToID("_EmissionColor");
    private static readonly int ColorId = Shader.PropertyToID("_Color");

    /// <summary>
    /// Shared scratch buffers for every gate instance; each use clears them before filling, so they
    /// carry no state between calls.
    /// </summary>
    private static readonly List<Collider> s_charCols = new(16);
    private static readonly List<Collider> s_blockCols = new(8);
    /// <summary>
    /// Static, so the missing-haze warning appears once per process rather than once per door.
    /// </summary>
    private static bool s_hazeLogged;

    internal float Width
    {
        get
        {
            var zdo = Zdo();
            // With no valid ZDO the door reports the default 2 width; stored values pass through
            // ClampWidth on every read.
            return zdo == null ? 2f : MagiaDrzwi4156Rules.ClampWidth(zdo.GetFloat("mr4156_dw", 2f));
        }
    }

    internal float Height
    {
        get
        {
            var zdo = Zdo();
            return zdo == null ? 2.2f : MagiaDrzwi4156Rules.ClampHeight(zdo.GetFloat("mr4156_dh", 2.2f));
        }
    }

    internal float Flow
    {
        get
        {
            var zdo = Zdo();
            // Negative stored flow reads as 0, so callers never see a negative value.
            return zdo == null ? 0f : Mathf.Max(0f, zdo.GetFloat("mr4156_dy", 0f));
        }
    }

    internal float Capacity => MagiaDrzwi4156Rules.Capacity(Width, Height);

    internal bool IsUnderAttack => MagiaDrzwi4156Rules.UnderAttack(Time.time, _lastHit);

    internal bool WantOn
    {
        get
        {
            var zdo = Zdo();
            return zdo != null && MagiaDrzwi4156Rules.WantOn(zdo.GetInt("mr4156_don", 0));
        }
    }

    internal bool BarrierLive => MagiaDrzwi4156Rules.BarrierActive(WantOn, Flow);

    /// <summary>
    /// True only while the barrier is live and a hit was recorded recently enough for UnderAttack;
    /// TickUpkeep passes it into AfterUpkeep.
    /// </summary>
    internal bool AttackWindow => MagiaDrzwi4156Rules.HitArmsAttack(BarrierLive) && IsUnderAttack;

    /// <summary>
    /// The local player counts as looking at the door for 0.5 s after Interact last ran; the
    /// hold-charge path stops when this lapses.
    /// </summary>
    private bool Looking => _lastSeen >= 0f && Time.time - _lastSeen < 0.5f;

    private ZDO Zdo()
    {
        // Any failure while reading the ZDO is logged and treated as no ZDO, so every property
        // falls back to its default.
        try { return _nv != null && _nv.IsValid() ? _nv.GetZDO() : null; }
        catch (Exception e) { MagiaLog.Site("Drzwi4156.Zdo", e); return null; }
    }

    private void Awake()
    {
        _nv = GetComponent<ZNetView>();
        _vis = transform.Find("Wizual");
        _blocker = transform.Find("Warder");
        // The glyph is looked up under "Wizual", and its renderers are cached including inactive
        // ones, because the glyph object itself is toggled off.
        if (_vis != null) _glyph = _vis.Find("Bindruna");
        if (_glyph != null) _glyphRend = _glyph.GetComponentsInChildren<Renderer>(true);

        try
        {
            var sample = _glyphRend is { Length: > 0 } ? _glyphRend[0] : null;
            MagiaLog.Once("drzwi4156.glyph",
                $"[Drzwi 4156] runa: wizual {_vis != null}, części {(_glyphRend != null ? _glyphRend.Length : -1)}, shader {(sample != null && sample.sharedMaterial != null ? sample.sharedMaterial.shader.name : "brak")}",
                LogLevel.Info);
        }
        catch (Exception e) { MagiaLog.Site("Drzwi4156.GlyphLog", e); }

        // With NoGfx no property block is made, so ApplyVisual stops after toggling the glyph
        // object.
        if (!MagiaTeczoweMat960.NoGfx()) _block = new MaterialPropertyBlock();

        // Random phase offset for the glyph pulse, so doors placed together do not brighten in
        // step.
        _pulse = UnityEngine.Random.Range(0f, 6.5f);

        if (_blocker != null)
        {
            var col = _blocker.GetComponent<BoxCollider>();
            // The blocking collider starts disabled; ApplyBarrierState turns it on only once the
            // barrier is live.
            if (col != null) col.enabled = false;
        }

        _colOn = false;
        BindRpc();
    }

    private void Start()
    {
        try
        {
            BindRpc();
            // Forces SyncSize to reapply, since in Awake the ZDO may not have been valid and the
            // defaults may have been applied instead.
            _appliedW = -1f;
            SyncSize();
            ApplyBarrierState();
            _nextPass = 0f;
        }
        catch (Exception e) { MagiaLog.Site("Drzwi4156.Start", e); }
    }

    private void BindRpc()
    {
        // Registration is tried from Awake, Start and every Update until the view has a ZDO; _rpc
        // makes it happen once.
        if (_rpc || _nv == null || !_nv.IsValid() || _nv.GetZDO() == null) return;
        _nv.Register<float>("MR4156D_Add", RPC_Add);
        _nv.Register<float, float>("MR4156D_Size", RPC_Size);
        _nv.Register("MR4156D_Hit", RPC_Hit);
        _nv.Register<bool>("MR4156D_On", RPC_On);
        _rpc = true;
    }

    private void Update()
    {
        try
        {
            // Order matters: size and upkeep update the ZDO values that the pour, barrier and
            // friendly-pass steps then read in the same frame.
            BindRpc();
            SyncSize();
            TickUpkeep();
            TickHoldUse();
            TickPanelPour();
            ApplyBarrierState();
            TickFriendlyPass();

            // Headless instances still run all the logic above but skip every renderer change
            // below.
            if (MagiaTeczoweMat960.NoGfx()) return;

            if (!BarrierLive)
            {
                ApplyVisual(0f);
                ApplyHaze(0f);
                // With the barrier down the wall is ticked with unit size, zero value and no
                // property block.
                if (_wall != null) MagiaDrzwi4156Wall.Tick(_wall, 1f, 1f, 0f, null);
                return;
            }

            float dist = 99f;
            if (Player.m_localPlayer != null)
            {
                var d = Player.m_localPlayer.transform.position - transform.position;
                // Only horizontal distance counts; with no local player, 99 is used as the
                // distance.
                dist = new Vector2(d.x, d.z).magnitude;
            }

            ApplyVisual(MagiaDrzwi4156Rules.GlyphVisible(dist));
            ApplyHaze(MagiaDrzwi4156Rules.HazeVisible(dist));
            if (_wall == null) _wall = MagiaDrzwi4156Wall.Ensure(transform);
            _wallBlock ??= new MaterialPropertyBlock();
            MagiaDrzwi4156Wall.Tick(_wall, Width, Height, 0.1f, _wallBlock);
        }
        catch (Exception e) { MagiaLog.Site("Drzwi4156.Update", e); }
    }

    private void OnDestroy()
    {
        try
        {
            // Ends the shared energy session only if this door may have started it through
            // pouring, a grant or a hold charge.
            if (_pouring || _granted || _longStarted)
                MagiaEnergyDrzwi4156.End();
        }
        catch (Exception e) { MagiaLog.Site("Drzwi4156.Destroy", e); }
    }

    private void SyncSize()
    {
        var w = Width;
        var h = Height;
        // Sizes within 0.001 of the last applied ones are treated as unchanged, so ApplySize runs
        // only on a real change.
        if (Mathf.Abs(w - _appliedW) < 0.001f &&
            Mathf.Abs(h - _appliedH) < 0.001f)
            return;

        MagiaDrzwi4156Look.ApplySize(transform, w, h);
        _appliedW = w;
        _appliedH = h;
        if (_blocker == null) _blocker = transform.Find("Warder");
        if (_haze == null) _haze = transform.Find("Znieksztalcenie");
        // Reset so the friendly-pass scan runs again at once against the resized collider.
        _nextPass = 0f;
    }

    private static long NowMs()
    {
        try
        {
            if (ZNet.instance == null) return 0L;
            // Network time in milliseconds; 0 means unavailable, and TickUpkeep treats 0 as "no
            // timestamp".
            return (long)(ZNet.instance.GetTimeSeconds() * 1000.0);
        }
        catch (Exception e) { MagiaLog.Site("Drzwi4156.NowMs", e); return 0L; }
    }

    private void TickUpkeep()
    {
        // Only the ZDO owner drains flow, so the value is reduced once no matter how many peers
        // are loaded.
        if (_nv == null || !_nv.IsValid() || !_nv.IsOwner()) return;
        var zdo = Zdo();
        if (zdo == null) return;

        float f = zdo.GetFloat("mr4156_dy", 0f);
        float cap = Capacity;
        // Trims flow above the current capacity; for example, flow 5 with capacity 4 is stored as
        // 4.
        if (f > cap)
        {
            zdo.Set("mr4156_dy", cap);
            f = cap;
        }

        if (!MagiaDrzwi4156Rules.WantOn(zdo.GetInt("mr4156_don", 0)))
        {
            // While off, the timestamp is cleared, so turning on again does not bill the time
            // spent off.
            if (zdo.GetLong("mr4156_dt", 0L) != 0L) zdo.Set("mr4156_dt", 0L);
            return;
        }

        // Flow at or below 0.0005 counts as empty: the barrier switches itself off, and a negative
        // value is reset to 0.
        if (f <= 0.0005f)
        {
            zdo.Set("mr4156_don", 0);
            zdo.Set("mr4156_dt", 0L);
            if (f < 0f) zdo.Set("mr4156_dy", 0f);
            return;
        }

        long now = NowMs();
        long prev = zdo.GetLong("mr4156_dt", 0L);
        // On the first tick after switching on, or when time is unavailable, only the timestamp is
        // stored and no flow is drained.
        if (prev <= 0L || now <= 0L)
        {
            if (now > 0L) zdo.Set("mr4156_dt", now);
            return;
        }

        // The timestamp is advanced before the dt check, so each elapsed interval is billed at
        // most once.
        float dt = MagiaDrzwi4156Rules.CatchupDt(now, prev);
        zdo.Set("mr4156_dt", now);
        if (dt <= 0f) return;

        // IsAbsentCatchup decides whether dt gets the AfterAbsent formula or the regular
        // AfterUpkeep one, which also takes AttackWindow.
        float next = MagiaDrzwi4156Rules.IsAbsentCatchup(dt)
            ? MagiaDrzwi4156Rules.AfterAbsent(f, dt, Width, Height, true)
            : MagiaDrzwi4156Rules.AfterUpkeep(f, dt, Width, Height, AttackWindow, true);
        // Changes under 0.0001 are not written, which avoids a ZDO update every frame.
        if (Mathf.Abs(next - f) < 0.0001f) return;

        _upkeepAcc += f - next;
        zdo.Set("mr4156_dy", next);
        // Draining to empty switches the barrier off in the same step.
        if (next <= 0.0005f)
        {
            zdo.Set("mr4156_don", 0);
            zdo.Set("mr4156_dt", 0L);
        }
    }

    private void ApplyBarrierState()
    {
        if (_blocker == null) _blocker = transform.Find("Warder");
        if (_blocker == null) return;
        bool on = MagiaDrzwi4156Rules.BarrierActive(WantOn, Flow);
        var col = _blocker.GetComponent<BoxCollider>();
        // _nextPass is reset only on an off-to-on change; _colOn is kept in step on both paths, so
        // the friendly-pass code can read it without fetching the collider.
        if (col != null && col.enabled != on)
        {
            col.enabled = on;
            _colOn = on;
            if (on) _nextPass = 0f;
        }
        else
        {
            _colOn = on;
        }
    }

    private void ApplyVisual(float glyph01)
    {
        if (_glyph == null && _vis != null) _glyph = _vis.Find("Bindruna");
        if (_glyph != null)
        {
            // Values at or below 0.02 hide the glyph object completely instead of drawing it at
            // near-zero alpha.
            bool show = glyph01 > 0.02f;
            if (_glyph.gameObject.activeSelf != show) _glyph.gameObject.SetActive(show);
        }

        if (_glyphRend == null || _block == null) return;
        if (glyph01 <= 0.02f) return;

        // The pulse swings between 0.88 and 1.12, so alpha stays near 0.45 × glyph01; at glyph01 =
        // 1 it ranges from about 0.40 to 0.50.
        float pulse = 1f + 0.12f * Mathf.Sin((Time.time + _pulse) * 0.9666439f);
        var flame = new Color(1f, 0.18f, 0.08f, Mathf.Clamp01(0.45f * pulse * glyph01));
        var mat = MagiaDrzwi4156Wall.GlyphMat();
        for (int i = 0; i < _glyphRend.Length; i++)
        {
            var r = _glyphRend[i];
            if (r == null) continue;
            // The shared glyph material is assigned only when it differs, then the colour is set
            // through the property block and not on the material.
            if (mat != null && r.sharedMaterial != mat) r.sharedMaterial = mat;
            r.GetPropertyBlock(_block);
            _block.SetColor(ColorId, flame);
            r.SetPropertyBlock(_block);
        }
    }

    private void ApplyHaze(float haze01)
    {
        // The haze object is built lazily, the first time it should be visible.
        if (haze01 > 0.05f) EnsureHaze();
        if (_haze == null) return;
        bool show = haze01 > 0.05f;
        if (_haze.gameObject.activeSelf != show) _haze.gameObject.SetActive(show);
    }

    private void EnsureHaze()
    {
        // Only one build attempt per door: after a failed search, _hazeTried stops any retry.
        if (_hazeTried || _haze != null) return;
        _hazeTried = true;
        if (MagiaTeczoweMat960.NoGfx()) return;

        Transform src = null;
        string from = null;
        // Prefabs are searched in HazePrefabs order, and the first one with a matching child is
        // used.
        foreach (var name in MagiaDrzwi4156Rules.HazePrefabs)
        {
            GameObject prefab = null;
            try { prefab = PrefabManager.Instance != null ? PrefabManager.Instance.GetPrefab(name) : null; }
            catch (Exception e) { MagiaLog.Site("Drzwi4156.HazePrefab " + name, e); }
            if (prefab == null) continue;
            src = FindHaze(prefab.transform);
            if (src != null) { from = name + "/" + src.name; break; }
        }
        if (src == null)
        {
            if (!s_hazeLogged)
            {
                s_hazeLogged = true;
                MagiaRunicznaPlugin.Log?.LogWarning("[Drzwi 4156] brak gotowego zniekształcenia powietrza w prefabach ognia/portalu/surtlinga — z bliska próg znika bez zmarszczki.");
            }
            return;
        }

        // The copy becomes a child of the door, so it follows the door; its offset and scale are
        // taken from the size at the time it is built.
        var go = UnityEngine.Object.Instantiate(src.gameObject, transform);
        go.name = "Znieksztalcenie";
        StripGameplay(go);
        go.transform.localPosition = new Vector3(0f, Height * MagiaDrzwi4156Rules.HazeYScale, 0f);
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = new Vector3(Mathf.Max(MagiaDrzwi4156Rules.HazeUnitMin, Width * MagiaDrzwi4156Rules.HazeWidthScale), Mathf.Max(MagiaDrzwi4156Rules.HazeHeightMin, Height * MagiaDrzwi4156Rules.HazeHeightScale), MagiaDrzwi4156Rules.HazeDepthScale);
        // Created inactive; ApplyHaze activates it when haze01 exceeds 0.05.
        go.SetActive(false);
        _haze = go.transform;
        MagiaRunicznaPlugin.Log?.LogInfo("[Drzwi 4156] zmarszczka powietrza <- " + from);
    }

    private static Transform FindHaze(Transform root)
    {
        if (root == null) return null;
        // First pass: a renderer matches on its shader name (empty when there is no material or
        // shader) or on its object name. Second pass: any transform matches on its name alone.
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null) continue;
            var m = r.sharedMaterial;
            if (MagiaDrzwi4156Rules.IsHazeShader(m != null && m.shader != null ? m.shader.name : ""))
                return r.transform;
            if (MagiaDrzwi4156Rules.IsHazeName(r.gameObject.name)) return r.transform;
        }
        foreach (var t in root.GetComponentsInChildren<Transform>(true))
        {
            if (t != null && MagiaDrzwi4156Rules.IsHazeName(t.name)) return t;
        }
        return null;
    }

    private static void StripGameplay(GameObject go)
    {
        if (go == null) return;
        foreach (var comp in go.GetComponentsInChildren<Component>(true))
        {
            if (comp == null) continue;
            // Transforms, renderers, mesh filters and particle systems are kept, so the copy still
            // draws its effect.
            if (comp is Transform || comp is Renderer || comp is MeshFilter || comp is ParticleSystem || comp is ParticleSystemRenderer) continue;
            // Physics, lights, audio, networking and game components are destroyed; any other
            // component type is left in place.
            if (comp is Collider || comp is Rigidbody || comp is Light || comp is AudioSource ||
                comp is ZNetView || comp is Piece || comp is WearNTear || comp is Fireplace || comp is EffectArea || comp is Character)
            {
                // Destroyed immediately rather than at frame end, so these components are gone
                // before the copy is used.
                try { UnityEngine.Object.DestroyImmediate(comp); }
                catch (Exception e) { MagiaLog.Site("Drzwi4156.Strip", e); }
            }
        }
    }

    private void TickFriendlyPass()
    {
        // Scans at most every 0.25 s, and only while the collider is on and the barrier is live.
        if (!_colOn || !BarrierLive || Time.time < _nextPass) return;
        _nextPass = Time.time + 0.25f;

        if (_blocker == null) _blocker = transform.Find("Warder");
        if (_blocker == null) return;
        s_blockCols.Clear();
        _blocker.GetComponentsInChildren(true, s_blockCols);
        if (s_blockCols.Count == 0) return;

        List<Character> chars;
        try { chars = Character.GetAllCharacters(); }
        catch (Exception e) { MagiaLog.Site("Drzwi4156.Chars", e); return; }
        if (chars == null) return;

        Vector3 p = transform.position;
        // 144 is the squared radius: only characters within 12 units horizontally are processed.
        float near2 = 144f;
        for (int i = 0; i < chars.Count; i++)
        {
            var ch = chars[i];
            if (ch == null) continue;
            bool isPlayer;
            bool tamed;
            try
            {
                isPlayer = ch.IsPlayer();
                tamed = IsTamedTameable(ch);
            }
            catch (Exception e) { MagiaLog.Site("Drzwi4156.IsPlayer", e); continue; }
            // FriendlyPass decides from the player and tamed flags which characters get through.
            if (!MagiaDrzwi4156Rules.FriendlyPass(isPlayer, tamed)) continue;

            var d = ch.transform.position - p;
            d.y = 0f;
            if (d.sqrMagnitude > near2) continue;

            s_charCols.Clear();
            try { ch.GetComponentsInChildren(true, s_charCols); }
            catch (Exception e) { MagiaLog.Site("Drzwi4156.CharCols", e); continue; }
            for (int c = 0; c < s_charCols.Count; c++)
            {
                var cc = s_charCols[c];
                if (cc == null || cc.isTrigger) continue;
                for (int b = 0; b < s_blockCols.Count; b++)
                {
                    var bc = s_blockCols[b];
                    if (bc == null || bc.isTrigger || !bc.enabled || !bc.gameObject.activeInHierarchy) continue;
                    // Every solid collider of a friendly character is set to ignore every enabled
                    // solid collider under "Warder".
                    try { Physics.IgnoreCollision(cc, bc, true); }
                    catch (Exception e) { MagiaLog.Site("Drzwi4156.Ignore", e); }
                }
            }
        }
    }

    private static bool IsTamedTameable(Character ch)
    {
        if (ch == null) return false;
        var tame = ch.GetComponent<Tameable>();
        if (tame == null) return false;
        try { return tame.IsTamed(); }
        catch (Exception e) { MagiaLog.Site("Drzwi4156.Tamed", e); return false; }
    }

    internal void IgnoreIfFriendly(Collider other)
    {
        try
        {
            // A collider-level counterpart to TickFriendlyPass, for a single collider; it only
            // acts while the blocking BoxCollider is enabled.
            if (other == null || !_colOn) return;
            if (_blocker == null) _blocker = transform.Find("Warder");
            if (_blocker == null) return;
            var own = _blocker.GetComponent<BoxCollider>();
            if (own == null || !own.enabled) return;

            // Looks up the Character on the collider or its parents, so a hit on a child collider
            // still finds its owner.
            var ch = other.GetComponentInParent<Character>();
            if (ch == null) return;
            bool isPlayer;
            bool tamed;
            try
            {
                isPlayer = ch.IsPlayer();
                tamed = IsTamedTameable(ch);
            }
            catch (Exception e) { MagiaLog.Site("Drzwi4156.PassIsPlayer", e); return; }
            if (!MagiaDrzwi4156Rules.FriendlyPass(isPlayer, tamed)) return;

            s_charCols.Clear();
            try { ch.GetComponentsInChildren(true, s_charCols); }
            catch (Exception e) { MagiaLog.Site("Drzwi4156.PassCols", e); return; }
            for (int i = 0; i < s_charCols.Count; i++)
            {
                var c = s_charCols[i];
                if (c == null || c.isTrigger) continue;
                try { Physics.IgnoreCollision(c, own, true); }
                catch (Exception e) { MagiaLog.Site("Drzwi4156.PassIgnore", e); }
            }
        }
        catch (Exception e) { MagiaLog.Site("Drzwi4156.IgnoreIfFriendly", e); }
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        try
        {
            // Only the local player's own presses count; returning false lets others fall through.
            if (user is not Player || user != Player.m_localPlayer) return false;
            _lastSeen = Time.time;

            // ShiftOpensPanel reads alt/hold and may update _tapPending. When it fires, any hold
            // charge is ended and the panel opens only if the player has access to the area.
            if (MagiaDrzwi4156Rules.ShiftOpensPanel(alt, hold, ref _tapPending))
            {
                if (_longStarted) EndHoldCharge();
                _tapPending = false;
                if (!PrivateArea.CheckAccess(transform.position, 0f, true)) return true;
                MagiaDrzwi4156Panel.Open(this);
                return true;
            }

            // Only the first press starts tap tracking; hold repeats are then followed by
            // TickHoldUse polling the Use buttons.
            if (!hold)
                MagiaDrzwi4156Rules.BeginTap(ref _pressAt, ref _tapPending, ref _longStarted, ref _tapTimeout, Time.time);
            return false;
        }
        catch (Exception e) { MagiaLog.Site("Drzwi4156.Interact", e); return false; }
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public float GetHoverOffset() => 0f;

    public string GetHoverName()
    {
        var p = GetComponent<Piece>();
        if (p == null || Localization.instance == null) return MagiaLang.L("Runiczne drzwi", "Runic Door");
        return Localization.instance.Localize(p.m_name);
    }

    public string GetHoverText()
    {
        var s = "<color=orange>" + GetHoverName() + "</color>\n" +
                MagiaDrzwi4156Rules.HoverBody(MagiaLang.En, Width, Height, Flow, Capacity, BarrierLive, AttackWindow);
        // Localization is run on the whole text, so tokens in the piece name and in HoverBody get
        // resolved.
        return Localization.instance == null ? s : Localization.instance.Localize(s);
    }

    // ---- wielkość ----
    internal void RequestSize(float w, float h)
    {
        // Validates and clamps locally, but the owner clamps again in RPC_Size, so the stored size
        // never depends on the sender.
        if (_nv == null || !_nv.IsValid()) return;
        if (!PrivateArea.CheckAccess(transform.position, 0f, true)) return;
        w = MagiaDrzwi4156Rules.ClampWidth(w);
        h = MagiaDrzwi4156Rules.ClampHeight(h);
        _nv.InvokeRPC("MR4156D_Size", w, h);
    }

    /// <summary>
    /// The panel must keep calling this; pouring stops 0.18 s after the last call.
    /// </summary>
    internal void PanelHold() => _holdUntil = Time.time + 0.18f;

    internal void EndPanelPour()
    {
        _holdUntil = -1f;
        // The energy session is ended and pending flow flushed only if pouring or a grant
        // happened, so a repeated call does nothing.
        if (_pouring || _granted)
        {
            _pouring = false;
            try { MagiaEnergyDrzwi4156.End(); }
            catch (Exception e) { MagiaLog.Site("Drzwi4156.Release", e); }
            _granted = false;
            Flush();
        }
    }

    private static bool UseHeld() => ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");

    private void TickHoldUse()
    {
        // Does nothing unless a tap or hold charge is in progress.
        if (!_tapPending && !_longStarted) return;

        // An open panel cancels the Use-key path; pouring then goes through TickPanelPour instead.
        if (MagiaDrzwi4156Panel.IsOpen)
        {
            _tapPending = false;
            if (_longStarted) EndHoldCharge();
            return;
        }

        var pl = Player.m_localPlayer;
        bool held = UseHeld();
        bool alive = pl != null && !pl.IsDead();

        // UseTick moves the tap/hold state on with a 0.6 s threshold. The switch then acts on its
        // result: 1 toggles, 4 shows hold progress, 3 ends the charge, 2 pours one frame.
        switch (MagiaDrzwi4156Rules.UseTick(ref _tapPending, ref _longStarted, _pressAt, Time.time, 0.6f, held, Looking, alive, Time.time > _tapTimeout))
        {
            case 1:
                Toggle(pl);
                break;
            case 4:
                MagiaEHold.Show(Time.time - _pressAt, MagiaLang.L("napełnianie zapory", "charging the barrier"), 0.6f);
                break;
            case 3:
                EndHoldCharge();
                break;
            case 2:
                // Pouring stops as soon as the player dies, looks away or loses area access.
                if (!alive || !Looking)
                {
                    EndHoldCharge();
                    break;
                }
                if (!PrivateArea.CheckAccess(transform.position, 0f, false))
                {
                    EndHoldCharge();
                    break;
                }
                PourFrame();
                break;
        }
    }

    private void EndHoldCharge()
    {
        _longStarted = false;
        // With nothing granted, only pending flow is flushed; otherwise EndPanelPour also closes
        // the energy session.
        if (!_pouring && !_granted)
        {
            Flush();
            return;
        }

        EndPanelPour();
    }

    private void Toggle(Player pl)
    {
        if (pl == null || _nv == null || !_nv.IsValid()) return;
        if (!PrivateArea.CheckAccess(transform.position, 0f, true)) return;
        // Switching off needs no flow check; switching on is asked of the owner, which refuses
        // again if stored flow is empty.
        if (WantOn)
        {
            _nv.InvokeRPC("MR4156D_On", false);
            return;
        }

        // Flow not yet flushed counts toward the check, so a just-charged door can be switched on
        // before the owner sees it.
        if (!MagiaDrzwi4156Rules.CanTurnOn(Flow + _pending))
        {
            pl.Message(MessageHud.MessageType.Center, MagiaLang.L("Najpierw napełnij zaporę przepływem (przytrzymaj E).", "Charge the barrier with flow first (hold E)."), 0, null);
            return;
        }

        _nv.InvokeRPC("MR4156D_On", true);
    }

    private void TickPanelPour()
    {
        // During a hold charge, pouring is driven by TickHoldUse, so this path is skipped to avoid
        // pouring twice in one frame.
        if (_longStarted) return;

        // Panel pouring needs all three: an unexpired hold, an open panel and this door as its
        // target.
        if (Time.time < _holdUntil && MagiaDrzwi4156Panel.IsOpen && TargetIsThis())
        {
            if (!_pouring) _pouring = true;
            PourFrame();
        }
        else if (_pouring)
            EndPanelPour();
    }

    private bool TargetIsThis() => MagiaDrzwi4156Panel.Target == this;

    private void PourFrame()
    {
        var pl = Player.m_localPlayer;
        if (pl == null || pl.IsDead() || _nv == null || !_nv.IsValid()) { EndPanelPour(); return; }
        if (!PrivateArea.CheckAccess(transform.position, 0f, false)) { EndPanelPour(); return; }

        float cap = Capacity;
        // Pending flow counts against capacity. For example, capacity 10, flow 9.7 and pending 0.2
        // leave room 0.1.
        float f = Flow + _pending;
        float room = cap - f;
        if (room <= 0.0005f)
        {
            // The "full" and "flow only" messages share a 3 s throttle.
            if (Time.time - _noFlowMsg > 3f)
            {
                _noFlowMsg = Time.time;
                pl.Message(MessageHud.MessageType.Center, MagiaLang.L("Zapora jest pełna.", "The barrier is full."), 0, null);
            }
            return;
        }

        if (!MagiaEnergyDrzwi4156.On)
        {
            if (Time.time - _noFlowMsg > 3f)
            {
                _noFlowMsg = Time.time;
                pl.Message(MessageHud.MessageType.Center, MagiaLang.L("Zapora przyjmuje tylko przepływ.", "The barrier accepts flow only."), 0, null);
            }
            return;
        }

        // deltaTime is capped at 0.1 s, so a long frame does not request a large step; the request
        // is then passed to Grant.
        float want = MagiaFlowChargeStep.Want(Mathf.Clamp(Time.deltaTime, 0f, 0.1f), room);
        float grant = want > 0f ? MagiaEnergyDrzwi4156.Grant(want) : 0f;
        if (grant > 0f)
        {
            _pending += grant;
            _granted = true;
        }

        // Sends at most every 0.25 s while pouring, since Flush pushes _sendAt forward.
        if (Time.time >= _sendAt) Flush();
    }

    private void Flush()
    {
        // With no valid view, pending flow is discarded, not kept.
        if (_pending <= 0f || _nv == null || !_nv.IsValid())
        {
            _pending = 0f;
            return;
        }

        _nv.InvokeRPC("MR4156D_Add", _pending);
        _pending = 0f;
        _sendAt = Time.time + 0.25f;
    }

    internal void NotifyHit()
    {
        // Hits only count while the barrier is live. The time is recorded here, and the owner gets
        // it through RPC_Hit so its upkeep sees AttackWindow.
        if (!BarrierLive) return;
        _lastHit = Time.time;
        if (_nv != null && _nv.IsValid()) _nv.InvokeRPC("MR4156D_Hit");
    }

    private void RPC_Add(long sender, float y)
    {
        try
        {
            // Owner only; rejects non-finite or non-positive amounts before adding.
            if (_nv == null || !_nv.IsOwner() || !MagiaTx.Finite(y) || y <= 0f) return;
            var zdo = Zdo();
            if (zdo == null) return;
            // Capacity is recomputed from the raw ZDO values and not from the properties; Add
            // receives it as the cap for the sum.
            var cap = MagiaDrzwi4156Rules.Capacity(
                MagiaDrzwi4156Rules.ClampWidth(zdo.GetFloat("mr4156_dw", 2f)),
                MagiaDrzwi4156Rules.ClampHeight(zdo.GetFloat("mr4156_dh", 2.2f)));
            zdo.Set("mr4156_dy", MagiaDrzwi4156Rules.Add(zdo.GetFloat("mr4156_dy", 0f), y, cap));
        }
        catch (Exception e) { MagiaLog.Site("Drzwi4156.RPC_Add", e); }
    }

    private void RPC_Size(long sender, float w, float h)
    {
        try
        {
            if (_nv == null || !_nv.IsOwner() || !MagiaTx.Finite(w) || !MagiaTx.Finite(h)) return;
            var zdo = Zdo();
            if (zdo == null) return;
            w = MagiaDrzwi4156Rules.ClampWidth(w);
            h = MagiaDrzwi4156Rules.ClampHeight(h);
            zdo.Set("mr4156_dw", w);
            zdo.Set("mr4156_dh", h);
            float cap = MagiaDrzwi4156Rules.Capacity(w, h);
            // Shrinking the door cuts any stored flow above the new capacity.
            if (zdo.GetFloat("mr4156_dy", 0f) > cap) zdo.Set("mr4156_dy", cap);
        }
        catch (Exception e) { MagiaLog.Site("Drzwi4156.RPC_Size", e); }
    }

    private void RPC_On(long sender, bool on)
    {
        try
        {
            if (_nv == null || !_nv.IsOwner()) return;
            var zdo = Zdo();
            if (zdo == null) return;
            // A switch-on request with empty storage is turned into a forced off state.
            if (on && zdo.GetFloat("mr4156_dy", 0f) <= 0.0005f)
            {
                zdo.Set("mr4156_don", 0);
                zdo.Set("mr4156_dt", 0L);
                return;
            }

            zdo.Set("mr4156_don", on ? 1 : 0);
            // Switching on stamps the current time, so TickUpkeep starts billing from this moment;
            // switching off clears the stamp.
            if (on) zdo.Set("mr4156_dt", NowMs());
            else zdo.Set("mr4156_dt", 0L);
        }
        catch (Exception e) { MagiaLog.Site("Drzwi4156.RPC_On", e); }
    }

    private void RPC_Hit(long sender)
    {
        try
        {
            // No owner check: any peer that gets this records the hit locally, provided
            // HitArmsAttack allows it for the current live state.
            if (MagiaDrzwi4156Rules.HitArmsAttack(BarrierLive)) _lastHit = Time.time;
        }
        catch (Exception e) { MagiaLog.Site("Drzwi4156.RPC_Hit", e); }
    }
}
