/*
 * Drives a charging effect that links a player's hands to a point above a table. Each frame Tick
 * either tears the effect down or finds that point, takes a colour from the rule channels, and
 * passes the point to Norn955Hands, a peer link and a local pour effect. Norn955Hands sits on the
 * player and redraws two hand-to-target streams in its own late update. It switches them off once
 * Want has not refreshed it for more than one frame. Sphere motes and a pulsing heart are built
 * lazily and hidden with everything else by Hide, while MagiaNornFrame953 logs the longest frame
 * in the three seconds after Watch.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{


    internal static class MagiaNornChargeFx943
    {
        /// <summary>
        /// Total sphere count; DrawMotes starts the first five from the left hand and the remaining
        /// Motes minus five from the right.
        /// </summary>
        private const int Motes = 10;

        /// <summary>
        /// Hide clears this pair alongside the hand streams; DrawRibbon draws into whichever ribbon
        /// it is given.
        /// </summary>
        private static readonly MagiaBeam.Ribbon s_left = new MagiaBeam.Ribbon();
        private static readonly MagiaBeam.Ribbon s_right = new MagiaBeam.Ribbon();

        /// <summary>
        /// Null until EnsureMotes builds the spheres; the same holds for the heart fields and
        /// EnsureHeart.
        /// </summary>
        private static Transform[] s_motes;
        private static Material s_moteMat;
        private static Transform s_heart;
        private static Material s_heartMat;

        /// <summary>
        /// Lets Tick call Hide only on the transition out of charging, not on every idle frame.
        /// </summary>
        private static bool s_on;
        /// <summary>
        /// Frame stamp for the once-per-frame guard; -1 never matches a real frameCount.
        /// </summary>
        private static int s_frame = -1;
        /// <summary>
        /// Fallback colour, kept when the channel lookup throws.
        /// </summary>
        private static Color s_col = new Color(0.72f, 0.38f, 0.92f, 1f);

        internal static void Tick(Player pl, Transform table, float heartY, bool charging)
        {
            // Further calls within the same frame return here, so several callers cannot double
            // the work.
            if (s_frame == Time.frameCount) return;
            s_frame = Time.frameCount;
            try
            {
                // When MagiaPourFx.Cfg is null the On flag is not consulted and the effect still
                // runs.
                if (!charging || pl == null || table == null
                    || (MagiaPourFx.Cfg != null && !MagiaPourFx.On))
                {
                    if (s_on) Hide();
                    return;
                }
                s_on = true;

                // World position heartY units along the table's local up axis, so table rotation
                // and scale are respected.
                Vector3 tgt = table.TransformPoint(new Vector3(0f, heartY, 0f));
                Vector3 lh, rh;
                // HandPos dereferences the player before its own try, so the null check above must
                // come first.
                HandPos(pl, out lh, out rh);
                lh += Vector3.up * 0.04f;
                rh += Vector3.up * 0.04f;

                Color col = s_col;
                // Channels 0–2 of rule 7 give red, green and blue with alpha forced to 1; if any
                // lookup throws, the purple default stays.
                try { col = new Color(MagiaPourFxRules.Channel(7, 0), MagiaPourFxRules.Channel(7, 1), MagiaPourFxRules.Channel(7, 2), 1f); }
                catch (Exception xc) { MagiaLog.Site("Norn943.Kolor", xc); }

                // Always evaluates to 30, since the second operand is the larger.
                float rate = Math.Max(0.4f, 30f);

                // The hand streams are tinted with PentagramGold; Want must be called again by the
                // next frame or Norn955Hands hides them.
                Norn955Hands.Want(pl, tgt, MagiaGlyphArt.PentagramGold, rate);
                // Each downstream call has its own try, so a failing peer link does not skip the
                // pour effect.
                try { MagiaPourPeer.NoteLink(tgt, col, rate); }
                catch (Exception ex) { MagiaLog.Site("Norn943.Peer", ex); }
                // Intensity is rate × 0.12 = 3.6; the offset is passed in table-local space.
                try { MagiaPourFx.Local(table, new Vector3(0f, heartY, 0f), rate * 0.12f, 7); }
                catch (Exception xe) { MagiaLog.Site("Norn943.PourFx", xe); }
            }
            catch (Exception ex) { MagiaLog.Site("Norn943.Strumien", ex); }
        }

        /// <summary>
        /// Core is the colour made opaque; Veil pulls red, green and blue 55%, 50% and 40% toward
        /// white at alpha 0.58. For (0.72, 0.38, 0.92) the veil is about (0.874, 0.69, 0.952).
        /// </summary>
        private static void DrawRibbon(MagiaBeam.Ribbon ribbon, string name,
            Vector3 a, Vector3 b, Color col, float rate)
        {
            var look = new MagiaBeam.RibbonLook
            {
                Core = new Color(col.r, col.g, col.b, 1f),
                Veil = new Color(
                    Mathf.Lerp(col.r, 1f, 0.55f),
                    Mathf.Lerp(col.g, 1f, 0.50f),
                    Mathf.Lerp(col.b, 1f, 0.40f),
                    0.58f),
                Amp = 0.070f, Freq = 8f, Speed = 4.6f,
                CoreWidth = 0.048f, VeilWidth = 0.150f, TipScale = 0.22f,
                Vine = false,
            };
            ribbon.Draw(name, a, b, look);
        }

        /// <summary>
        /// Maps rate to how many hand-to-target trips per second a mote makes: NaN or non-positive
        /// gives 0.45, rising linearly to 1.15 at rate 12.5 and above. Rate 6.25 gives 0.8; rate 30
        /// gives 1.15.
        /// </summary>
        private static float MoteSpeed(float rate)
        {
            if (float.IsNaN(rate) || rate <= 0f) return 0.45f;
            float r = Math.Min(1f, rate / 12.5f);
            return 0.45f + 0.70f * r;
        }

        /// <summary>
        /// Fractional part of t·speed plus a per-mote phase i/n, so each mote loops in [0, 1) and
        /// the group is evenly staggered. For t = 2, speed 0.8, i = 1, n = 5: raw 1.8, result 0.8.
        /// </summary>
        private static float MoteU(float t, float speed, int i, int n)
        {
            float phase = n > 0 ? ((float)i / n) : 0f;
            float raw = t * speed + phase;
            float frac = raw - (float)Math.Floor(raw);
            return frac;
        }

        private static void DrawMotes(Vector3 lh, Vector3 rh, Vector3 tgt, Color col, float rate)
        {
            EnsureMotes(col);
            if (s_motes == null) return;

            // One material is shared by every mote, so this assignment recolours them all.
            if (s_moteMat != null)
                s_moteMat.color = new Color(col.r, col.g, col.b, 0.95f);

            float speed = MoteSpeed(rate);
            float t = Time.time;
            int split = 5;

            for (int i = 0; i < Motes; i++)
            {
                Transform xf = s_motes[i];
                // Entries can be null if creation stopped partway, so each slot is checked.
                if (xf == null) continue;

                // idx restarts at zero within each hand's group, so phases spread evenly across
                // that group's own count.
                Vector3 from = i < split ? lh : rh;
                int idx = i < split ? i : i - split;
                int n = i < split ? split : Motes - split;

                float u = MoteU(t, speed, idx, n);
                Vector3 axis = tgt - from;
                // A hand within 0.1 of the target has no usable direction, so forward is used
                // instead.
                Vector3 ax = axis.sqrMagnitude > 0.01f ? axis.normalized : Vector3.forward;
                // Crossing with up gives a horizontal sideways vector; it vanishes when the axis
                // is near vertical, hence the fallback to right.
                Vector3 mid = Vector3.Cross(ax, Vector3.up);
                if (mid.sqrMagnitude < 0.01f) mid = Vector3.right;
                mid.Normalize();

                // Straight path plus a sideways wobble of up to ±0.10 and an upward arc peaking at
                // 0.32 at u = 0.5, zero at both ends.
                Vector3 pos = Vector3.Lerp(from, tgt, u)
                    + mid * (Mathf.Sin(u * 6.8f + idx * 1.6f + t * 2.4f) * 0.10f)
                    + Vector3.up * (Mathf.Sin(u * Mathf.PI) * 0.32f);

                xf.gameObject.SetActive(true);
                xf.position = pos;
                // Motes are 0.055 at the ends and grow to 0.10 mid-path.
                float s = 0.055f + 0.045f * Mathf.Sin(u * Mathf.PI);
                xf.localScale = Vector3.one * s;
            }
        }

        private static void DrawHeart(Vector3 tgt, Color col)
        {
            EnsureHeart(col);
            if (s_heart == null) return;

            float t = Time.time;
            s_heart.gameObject.SetActive(true);
            s_heart.position = tgt;
            // Scale pulses between 0.1312 and 0.1888, that is 0.16 × (1 ± 0.18).
            float s = 0.16f * (1f + 0.18f * Mathf.Sin(t * 6.5f));
            s_heart.localScale = Vector3.one * s;

            // Alpha swings between 0.30 and 0.80 at a different rate from the scale pulse.
            if (s_heartMat != null)
                s_heartMat.color = new Color(col.r, col.g, col.b, 0.55f + 0.25f * Mathf.Sin(t * 5f));
        }

        private static void EnsureMotes(Color col)
        {
            // Built once; later calls return here whatever colour they pass, and DrawMotes
            // recolours the material each frame.
            if (s_motes != null) return;
            s_motes = new Transform[Motes];

            // If neither shader is found, the material stays null and the spheres keep their
            // default material.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (shader != null)
            {
                s_moteMat = new Material(shader);
                s_moteMat.color = col;
            }

            for (int i = 0; i < Motes; i++)
            {
                GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                go.name = "NornLadIskra" + i;
                Collider col0 = go.GetComponent<Collider>();
                if (col0 != null)
                {
                    // Destroy is deferred to the end of the frame, so the collider is disabled
                    // first to stop contacts at once.
                    col0.enabled = false;
                    UnityEngine.Object.Destroy(col0);
                }
                MeshRenderer mr = go.GetComponent<MeshRenderer>();
                if (mr != null)
                {
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    mr.receiveShadows = false;
                    if (s_moteMat != null) mr.sharedMaterial = s_moteMat;
                }
                s_motes[i] = go.transform;
            }
        }

        /// <summary>
        /// Same lazy pattern as EnsureMotes, for a single sphere with its own material.
        /// </summary>
        private static void EnsureHeart(Color col)
        {
            if (s_heart != null) return;
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (shader != null)
            {
                s_heartMat = new Material(shader);
                s_heartMat.color = col;
            }

            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = "NornLadSerce";
            Collider col0 = go.GetComponent<Collider>();
            if (col0 != null)
            {
                col0.enabled = false;
                UnityEngine.Object.Destroy(col0);
            }
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            if (mr != null)
            {
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                if (s_heartMat != null) mr.sharedMaterial = s_heartMat;
            }
            s_heart = go.transform;
        }

        /// <summary>
        /// Starts from an estimate 0.2 ahead of the body centre and 0.22 to either side, then
        /// overrides it with the equipment hand transforms and finally with animator bones, so
        /// bones win when present. If anything throws, the last assigned positions stand.
        /// </summary>
        internal static void HandPos(Player p, out Vector3 lh, out Vector3 rh)
        {
            Vector3 chest = p.GetCenterPoint() + p.transform.forward * 0.2f;
            lh = chest - p.transform.right * 0.22f;
            rh = chest + p.transform.right * 0.22f;
            try
            {
                VisEquipment vis = p.GetComponentInChildren<VisEquipment>();
                if (vis != null)
                {
                    if (vis.m_leftHand != null) lh = vis.m_leftHand.position;
                    if (vis.m_rightHand != null) rh = vis.m_rightHand.position;
                }

                Animator anim = p.GetComponentInChildren<Animator>();
                if (anim != null)
                {
                    Transform lb = anim.GetBoneTransform(HumanBodyBones.LeftHand);
                    Transform rb = anim.GetBoneTransform(HumanBodyBones.RightHand);
                    if (lb != null) lh = lb.position;
                    if (rb != null) rh = rb.position;
                }
            }
            catch (Exception ex) { MagiaLog.Site("Norn943.Dlonie", ex); }
        }

        /// <summary>
        /// Separate try blocks let motes and heart be deactivated even if hiding the ribbons fails;
        /// objects are deactivated, not destroyed, and reused later.
        /// </summary>
        internal static void Hide()
        {
            s_on = false;
            Norn955Hands.Off();
            try { s_left.Hide(); s_right.Hide(); }
            catch (Exception xa) { MagiaLog.Site("Norn943.StrumienHide", xa); }
            try
            {
                if (s_motes != null)
                {
                    for (int i = 0; i < s_motes.Length; i++)
                    {
                        if (s_motes[i] != null) s_motes[i].gameObject.SetActive(false);
                    }
                }
                if (s_heart != null) s_heart.gameObject.SetActive(false);
            }
            catch (Exception xb) { MagiaLog.Site("Norn943.IskryHide", xb); }
        }
    }

    /// <summary>
    /// 0.40.951: hostuje w samym graczu (LateUpdate) — prywatne hosty UI bywają zwijane przed
    /// tym, jak Unity wykona strzelenie gałęzi wątku (seg nawracał do zera, okno traciło źródło).
    /// </summary>
    [UnityEngine.DefaultExecutionOrder(20000)]
    internal sealed class Norn955Hands : UnityEngine.MonoBehaviour
    {
        public Norn955Hands()
        {
        }
        /// <summary>
        /// Frame of the last Want; -1 after Off and -2 once LateUpdate has hidden the streams.
        /// </summary>
        private int _frame = -1;

        /// <summary>
        /// Static, so every host instance draws into the same two streams; Narrow applies the
        /// thinner settings once, when the type initialises.
        /// </summary>
        private static readonly MagiaOdynLinkStream955 s_l = Narrow(new MagiaOdynLinkStream955("NornDlonL955"));
        private static readonly MagiaOdynLinkStream955 s_r = Narrow(new MagiaOdynLinkStream955("NornDlonP955"));

        private static MagiaOdynLinkStream955 Narrow(MagiaOdynLinkStream955 s)
        {
            s.Side = 0.035f; s.Arc = 0.10f; s.CometScale = 0.42f;
            s.CoreW = 0.032f; s.VeilW = 0.085f; s.Amp = 0.025f;
            return s;
        }

        /// <summary>
        /// Current host; Want moves it to another player by reusing or adding the component there.
        /// </summary>
        private static Norn955Hands s_inst;
        private Player _p;
        private UnityEngine.Vector3 _tgt;
        private UnityEngine.Color _col;
        private float _rate;

        internal static void Want(Player p, UnityEngine.Vector3 tgt,
            UnityEngine.Color col, float rate)
        {
            if (p == null) return;
            // Unity's == null is also true for a destroyed component, so a destroyed host gets
            // replaced.
            if (s_inst == null || s_inst.gameObject != p.gameObject)
                s_inst = p.GetComponent<Norn955Hands>() ?? p.gameObject.AddComponent<Norn955Hands>();
            s_inst._p = p; s_inst._tgt = tgt; s_inst._col = col; s_inst._rate = rate;
            s_inst._frame = UnityEngine.Time.frameCount;
        }
        /// <summary>
        /// Clearing the stamp makes LateUpdate treat the host as stale, while the streams are
        /// hidden immediately too.
        /// </summary>
        internal static void Off()
        {
            if (s_inst != null) s_inst._frame = -1;
            try { s_l.Hide(); s_r.Hide(); } catch (Exception e0) { MagiaLog.Site("Norn955.Off", e0); }
        }

        /// <summary>
        /// With execution order 20000 this runs after LateUpdate of scripts with a lower order, and
        /// after animation has posed the hands for the frame.
        /// </summary>
        private void LateUpdate()
        {
            try
            {
                // want zapala klatkę z Update burdela — bez limitu FPS LateUpdate bywa tą samą klatką,
                // co "wygaszenie", więc strzałki znikały z ekranu (0.40.954)
                if (_p == null || UnityEngine.Time.frameCount - _frame > 1)
                {
                    // Stale means not stamped this frame or the one before; the -2 sentinel, which
                    // no real frame count equals, makes the hide run once instead of every frame.
                    if (_frame != -2)
                    {
                        s_l.Hide(); s_r.Hide();
                        _frame = -2;
                    }
                    return;
                }
                UnityEngine.Vector3 lh, rh;
                // Hands are resolved here rather than in Want, so the streams start from this
                // frame's pose.
                MagiaNornChargeFx943.HandPos(_p, out lh, out rh);
                s_l.DrawFromTo(lh, _tgt, _col, _rate);
                s_r.DrawFromTo(rh, _tgt, _col, _rate);
            }
            catch (Exception e) { MagiaLog.Site("Norn955.Late", e); }
        }
    }

    /// <summary>
    /// Counts frames and the worst frame time for three real seconds after Watch, logs one line,
    /// then removes itself.
    /// </summary>
    internal sealed class MagiaNornFrame953 : UnityEngine.MonoBehaviour
    {
        public MagiaNornFrame953()
        {
        }
        private float _start;
        private double _max;
        private int _frames;
        private int _maxAt;
        private bool _first = true;

        /// <summary>
        /// Any existing watcher is destroyed so measuring restarts from now; a null host is
        /// ignored.
        /// </summary>
        internal static void Watch(UnityEngine.GameObject host)
        {
            try
            {
                if (host == null) return;
                MagiaNornFrame953 old = host.GetComponent<MagiaNornFrame953>();
                if (old != null) UnityEngine.Object.Destroy(old);
                MagiaNornFrame953 w = host.AddComponent<MagiaNornFrame953>();
                w._start = UnityEngine.Time.realtimeSinceStartup;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaNornFrame953.Watch", ex); }
        }

        private void Update()
        {
            // The first Update after attaching is not counted.
            if (_first) { _first = false; return; }
            _frames++;
            double ms = UnityEngine.Time.unscaledDeltaTime * 1000.0;
            // Deltas of 0.016, 0.120 and 0.017 s give a maximum of 120 ms, recorded at frame 2.
            if (ms > _max) { _max = ms; _maxAt = _frames; }
            // Real time is used, so the window lasts three wall-clock seconds regardless of time
            // scale.
            if (UnityEngine.Time.realtimeSinceStartup - _start < 3.0) return;
            MagiaRunicznaPlugin.Log?.LogInfo(
                "0.40.953: stół Norn – najdłuższa klatka po otwarciu " + _max.ToString("0")
                + " ms (klatka " + _maxAt.ToString() + " z " + _frames.ToString()
                + " w " + (3.0).ToString("0") + " s), mapa ×" + MagiaMapaHiRes950.K);
            // Destroying itself ensures the report is logged only once.
            UnityEngine.Object.Destroy(this);
        }
    }
}
