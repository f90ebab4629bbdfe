using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.36.181 — rysowanie w powietrzu: to, co gracz rysuje z Alt na ekranie, widać jako świecący
    /// szkic na płaszczyźnie przed jego piersią, a prawa dłoń (IK z dwóch ogniw) wodzi po nim
    /// piórem. Szkic idzie do innych graczy przez ZDO gracza (pakiet co 0,1 s); rozpoznana runa
    /// przechodzi w swój wzór (Morph), a nieudany rysunek gaśnie.
    /// </summary>
    internal static class MagiaDrawSketch
    {
        /// <summary>Half the side of the drawing plane, in metres.</summary>
        internal const float Half = 0.175f;
        internal const string ZPacket = "mr_sk_pkt";
        internal const float SendEvery = 0.1f;
        internal const int MaxPoints = 256;
        /// <summary>Packet states: drawing, then one end state per LocalEnd code, then morph.</summary>
        internal const int StateDrawing = 1, StateFailed = 2, StateDone = 3, StateDropped = 4;

        private static ConfigEntry<bool> s_on, s_arm;
        private static float s_nextSend;
        private static readonly List<Vector2> s_plane = new List<Vector2>(MaxPoints);
        private static readonly List<int> s_stk = new List<int>(MaxPoints);

        internal static bool On { get { return s_on == null || s_on.Value; } }
        internal static bool ArmOn { get { return s_arm == null || s_arm.Value; } }

        internal static void Bind(ConfigFile cfg)
        {
            if (cfg == null) return;
            try
            {
                s_on = cfg.Bind("1 - Grimuar", "RysowanieWPowietrzuV1", true,
                    "0.36.181: rysowana runa widoczna jako świecący szkic przed postacią, także dla innych graczy. Ustawienie lokalne.");
                s_arm = cfg.Bind("1 - Grimuar", "RysowanieDlonV1", true,
                    "0.36.181: prawa dłoń postaci wodzi po szkicu (IK ramienia). Ustawienie lokalne.");
            }
            catch (Exception e) { MagiaLog.Site("MagiaDrawSketch.Bind", e); }
        }

        /// <summary>
        /// Every player, local or remote, gets the sketch view when it wakes, so a peer's drawing
        /// shows as soon as its ZDO carries a packet.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            if (h == null) return;
            try
            {
                var awake = AccessTools.Method(typeof(Player), "Awake");
                if (awake != null) h.Patch(awake, postfix: new HarmonyMethod(typeof(MagiaDrawSketch), nameof(PlayerAwakePost)));
                else MagiaRunicznaPlugin.Log?.LogWarning("Rysowanie w powietrzu: brak Player.Awake – szkic tylko lokalnie");
            }
            catch (Exception e) { MagiaLog.Site("MagiaDrawSketch.Apply", e); }
        }

        private static void PlayerAwakePost(Player __instance)
        {
            try { if (__instance != null && __instance.GetComponent<MagiaDrawSketchView>() == null) __instance.gameObject.AddComponent<MagiaDrawSketchView>(); }
            catch (Exception e) { MagiaLog.Site("MagiaDrawSketch.Awake", e); }
        }

        // ---------- lokalny gracz ----------

        /// <summary>
        /// Maps the screen strokes onto the plane and sends them, at most every 0.1 s. The pen
        /// position travels as the packet's uv, so the hand follows the cursor between strokes.
        /// </summary>
        internal static void LocalUpdate(Player p, List<Vector2> screen, List<int> stroke, Vector2 cursor)
        {
            if (p == null || !On || Time.unscaledTime < s_nextSend) return;
            s_nextSend = Time.unscaledTime + SendEvery;
            try
            {
                Vector2 c = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
                float scale = Mathf.Max(1f, Screen.height * 0.25f);
                int from = Math.Max(0, screen.Count - MaxPoints);
                var pts = screen.GetRange(from, screen.Count - from);
                s_stk.Clear();
                for (int i = from; i < stroke.Count && i < screen.Count; i++) s_stk.Add(stroke[i]);
                pts.Add(cursor);
                MapToPlane(pts, c, scale, s_plane, out _);
                Vector2 pen = s_plane[s_plane.Count - 1];
                s_plane.RemoveAt(s_plane.Count - 1);
                Send(p, StateDrawing, pen, s_plane, s_stk);
            }
            catch (Exception e) { MagiaLog.Site("MagiaDrawSketch.LocalUpdate", e); }
        }

        /// <summary>
        /// Ends the shared sketch: 0 = not recognised or refused (grey fade), 1 = done,
        /// 2 = dropped without a reading (snapped shape or too short). Only a sketch that was
        /// actually sent is ended, so a stray call sends nothing.
        /// </summary>
        internal static void LocalEnd(Player p, int how)
        {
            if (p == null) return;
            s_nextSend = 0f;
            try
            {
                ZNetView nv = p.GetComponent<ZNetView>();
                ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                if (z == null || z.GetByteArray(ZPacket, null) == null) return;
                int state = how == 0 ? StateFailed : how == 1 ? StateDone : StateDropped;
                Send(p, state, Vector2.zero, s_plane, s_stk);
            }
            catch (Exception e) { MagiaLog.Site("MagiaDrawSketch.LocalEnd", e); }
        }

        private static void Send(Player p, int state, Vector2 pen, List<Vector2> plane, List<int> stk)
        {
            ZNetView nv = p.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            var pkg = new ZPackage();
            WritePacket(pkg, state, pen, plane, stk);
            nv.GetZDO().Set(ZPacket, pkg.GetArray());
            // The local view reads the same ZDO, so the drawer sees exactly what peers see.
        }

        /// <summary>
        /// The recognised rune replaces the sketch: its template morphs in over the drawn ink in
        /// the given colour, for the drawer and for peers (called from the peer effect too).
        /// </summary>
        internal static void Morph(Player p, MagiaGlyphRecognizer.Shape shape, Color color)
        {
            if (p == null || !On) return;
            try
            {
                var view = p.GetComponent<MagiaDrawSketchView>();
                if (view == null) view = p.gameObject.AddComponent<MagiaDrawSketchView>();
                var ids = new List<int>();
                view.Morph(TemplateToPlane(shape, ids), ids, color);
            }
            catch (Exception e) { MagiaLog.Site("MagiaDrawSketch.Morph", e); }
        }

        // ---------- czysta geometria ----------

        /// <summary>
        /// Screen points (y down) to plane points in metres (y up) around center: offsets are
        /// divided by scale and shrunk, when needed, so the farthest point lands on the plane's
        /// edge. For centre (500,300), scale 100, the point (900,500) maps to (0.175, -0.0875).
        /// centroidUv is the points' centroid in the same units.
        /// </summary>
        internal static void MapToPlane(List<Vector2> pts, Vector2 center, float scale, List<Vector2> plane, out Vector2 centroidUv)
        {
            plane.Clear();
            centroidUv = Vector2.zero;
            if (pts == null || pts.Count == 0) return;
            if (scale <= 0.0001f) scale = 1f;
            float max = 0f;
            Vector2 sum = Vector2.zero;
            foreach (Vector2 q in pts)
            {
                var d = new Vector2((q.x - center.x) / scale, -(q.y - center.y) / scale);
                max = Mathf.Max(max, Mathf.Max(Mathf.Abs(d.x), Mathf.Abs(d.y)));
                sum += d;
                plane.Add(d);
            }
            // One scale unit is a quarter of the plane's half side, until the drawing outgrows it.
            float k = Half / Mathf.Max(max, 4f);
            for (int i = 0; i < plane.Count; i++) plane[i] = plane[i] * k;
            centroidUv = sum / pts.Count * k;
        }

        /// <summary>
        /// Packet: state, pen (x, y), point count, then per point x, y and its stroke id. Floats
        /// keep the plane positions exact to well under a millimetre.
        /// </summary>
        internal static void WritePacket(ZPackage z, int state, Vector2 uv, List<Vector2> plane, List<int> stk)
        {
            int n = plane != null ? Math.Min(plane.Count, MaxPoints) : 0;
            z.Write(state);
            z.Write(uv.x); z.Write(uv.y);
            z.Write(n);
            for (int i = 0; i < n; i++)
            {
                z.Write(plane[i].x); z.Write(plane[i].y);
                z.Write(stk != null && i < stk.Count ? stk[i] : 0);
            }
        }

        /// <summary>Reads what WritePacket wrote; returns the state, 0 for an empty packet.</summary>
        internal static int ReadPacket(ZPackage z, out Vector2 uv, List<Vector2> pts, List<int> stk)
        {
            pts.Clear(); stk.Clear();
            uv = Vector2.zero;
            if (z == null || z.Size() < 4) return 0;
            int state = z.ReadInt();
            uv = new Vector2(z.ReadSingle(), z.ReadSingle());
            int n = Mathf.Clamp(z.ReadInt(), 0, MaxPoints);
            for (int i = 0; i < n; i++)
            {
                pts.Add(new Vector2(z.ReadSingle(), z.ReadSingle()));
                stk.Add(z.ReadInt());
            }
            return state;
        }

        /// <summary>
        /// n points evenly spaced along the polyline, both ends included; a single point or a
        /// zero-length line repeats its first point.
        /// </summary>
        internal static Vector2[] Resample(Vector2[] pts, int n)
        {
            n = Math.Max(2, n);
            var res = new Vector2[n];
            if (pts == null || pts.Length == 0) return res;
            float total = 0f;
            for (int i = 1; i < pts.Length; i++) total += Vector2.Distance(pts[i - 1], pts[i]);
            if (pts.Length == 1 || total < 1e-6f) { for (int i = 0; i < n; i++) res[i] = pts[0]; return res; }
            float step = total / (n - 1), walked = 0f;
            int seg = 1;
            res[0] = pts[0];
            for (int k = 1; k < n - 1; k++)
            {
                float want = step * k;
                while (seg < pts.Length - 1 && walked + Vector2.Distance(pts[seg - 1], pts[seg]) < want)
                { walked += Vector2.Distance(pts[seg - 1], pts[seg]); seg++; }
                float len = Vector2.Distance(pts[seg - 1], pts[seg]);
                float t = len > 1e-6f ? Mathf.Clamp01((want - walked) / len) : 0f;
                res[k] = Vector2.Lerp(pts[seg - 1], pts[seg], t);
            }
            res[n - 1] = pts[pts.Length - 1];
            return res;
        }

        internal static List<Vector2> TemplateToPlane(MagiaGlyphRecognizer.Shape shape) { return TemplateToPlane(shape, null); }

        /// <summary>
        /// A rune template (strokes in 0..1, y up) centred on the plane, its larger side 80% of
        /// the plane; each stroke is resampled to 24 points so the morph pairs points evenly.
        /// </summary>
        internal static List<Vector2> TemplateToPlane(MagiaGlyphRecognizer.Shape shape, List<int> strokeIds)
        {
            var res = new List<Vector2>();
            if (shape.Strokes == null) return res;
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (float[] s in shape.Strokes)
                for (int j = 0; s != null && j + 1 < s.Length; j += 2)
                {
                    minX = Mathf.Min(minX, s[j]); maxX = Mathf.Max(maxX, s[j]);
                    minY = Mathf.Min(minY, s[j + 1]); maxY = Mathf.Max(maxY, s[j + 1]);
                }
            if (minX > maxX) return res;
            float side = Mathf.Max(0.0001f, Mathf.Max(maxX - minX, maxY - minY));
            float k = Half * 2f * 0.8f / side;
            var mid = new Vector2((minX + maxX) * 0.5f, (minY + maxY) * 0.5f);
            int id = 0;
            foreach (float[] s in shape.Strokes)
            {
                if (s == null || s.Length < 4) continue;
                id++;
                var line = new Vector2[s.Length / 2];
                for (int j = 0; j < line.Length; j++) line[j] = (new Vector2(s[2 * j], s[2 * j + 1]) - mid) * k;
                foreach (Vector2 q in Resample(line, 24)) { res.Add(q); strokeIds?.Add(id); }
            }
            return res;
        }

        /// <summary>
        /// Two-bone IK in world space: the elbow goes on the side of pole, the upper bone turns to
        /// the elbow, the lower bone to the target. A target out of reach is approached along the
        /// straight arm.
        /// </summary>
        internal static void SolveTwoBone(Transform upper, Transform lower, Transform hand, Vector3 target, Vector3 pole)
        {
            if (upper == null || lower == null || hand == null) return;
            Vector3 a = upper.position, b = lower.position, c = hand.position;
            float ab = Vector3.Distance(a, b), bc = Vector3.Distance(b, c);
            if (ab < 1e-5f || bc < 1e-5f) return;
            Vector3 to = target - a;
            float dist = Mathf.Clamp(to.magnitude, Mathf.Abs(ab - bc) + 1e-4f, ab + bc - 1e-4f);
            Vector3 dir = to.sqrMagnitude > 1e-10f ? to.normalized : (c - a).normalized;
            // Bend plane: the pole's offset from the shoulder, without its part along dir.
            Vector3 bend = (pole - a) - dir * Vector3.Dot(pole - a, dir);
            if (bend.sqrMagnitude < 1e-8f) bend = (b - a) - dir * Vector3.Dot(b - a, dir);
            if (bend.sqrMagnitude < 1e-8f) bend = Vector3.Cross(dir, Vector3.right);
            if (bend.sqrMagnitude < 1e-8f) bend = Vector3.Cross(dir, Vector3.up);
            bend.Normalize();
            // Law of cosines at the shoulder.
            float cosA = Mathf.Clamp((ab * ab + dist * dist - bc * bc) / (2f * ab * dist), -1f, 1f);
            float sinA = Mathf.Sqrt(Mathf.Max(0f, 1f - cosA * cosA));
            Vector3 elbow = a + dir * (cosA * ab) + bend * (sinA * ab);
            upper.rotation = Quaternion.FromToRotation(b - a, elbow - a) * upper.rotation;
            Vector3 b2 = lower.position, c2 = hand.position;
            lower.rotation = Quaternion.FromToRotation(c2 - b2, (a + dir * dist) - b2) * lower.rotation;
        }
    }

    /// <summary>
    /// One per player: reads the player's sketch packet from its ZDO and draws it on a plane in
    /// front of the chest; while drawing, the right arm reaches for the pen. An ended sketch
    /// fades (grey when the reading failed), a morph blends the ink into the rune's template.
    /// </summary>
    internal sealed class MagiaDrawSketchView : MonoBehaviour
    {
        private const float FadeSec = 0.9f, MorphSec = 0.35f, HoldSec = 0.8f;
        private Player _player;
        private ZNetView _nv;
        private byte[] _last;
        private int _state;
        private Vector2 _pen;
        private readonly List<Vector2> _pts = new List<Vector2>();
        private readonly List<int> _stk = new List<int>();
        private readonly List<LineRenderer> _lines = new List<LineRenderer>();
        private GameObject _root;
        private float _endAt = -1f, _morphAt = -1f, _next;
        private Color _color = new Color(0.95f, 0.82f, 0.45f, 1f);
        private List<Vector2> _morphFrom, _morphTo;
        private List<int> _morphIds;
        private Transform _ua, _la, _hand;
        private float _armW;

        private void Awake() { _player = GetComponent<Player>(); _nv = GetComponent<ZNetView>(); }

        private void Update()
        {
            try
            {
                if (_nv == null || !_nv.IsValid()) return;
                if (Time.unscaledTime >= _next)
                {
                    _next = Time.unscaledTime + MagiaDrawSketch.SendEvery * 0.5f;
                    byte[] pkt = _nv.GetZDO().GetByteArray(MagiaDrawSketch.ZPacket, null);
                    if (pkt != null && !ReferenceEquals(pkt, _last) && (_last == null || !Same(pkt, _last)))
                    {
                        _last = pkt;
                        int st = MagiaDrawSketch.ReadPacket(new ZPackage(pkt), out _pen, _pts, _stk);
                        if (st == MagiaDrawSketch.StateDrawing) { _state = st; _endAt = -1f; _morphAt = -1f; }
                        else if (_state == MagiaDrawSketch.StateDrawing || _morphAt < 0f) { _state = st; _endAt = Time.unscaledTime; }
                    }
                }
                Draw();
            }
            catch (Exception e) { MagiaLog.Site("MagiaDrawSketchView.Update", e); }
        }

        private static bool Same(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        internal void Morph(List<Vector2> template, List<int> ids, Color color)
        {
            if (template == null || template.Count == 0) return;
            _morphFrom = new List<Vector2>(_pts);
            _morphTo = template;
            _morphIds = ids;
            _color = color;
            _morphAt = Time.unscaledTime;
            _endAt = -1f;
            _state = MagiaDrawSketch.StateDone;
        }

        private Vector3 PlaneToWorld(Vector2 q)
        {
            Transform t = transform;
            // The plane stands 0.45 m in front of the chest at 1.35 m and faces the player.
            return t.position + t.up * 1.35f + t.forward * 0.45f + t.right * q.x + t.up * q.y;
        }

        private void Draw()
        {
            float now = Time.unscaledTime;
            float alpha = 1f;
            List<Vector2> pts = _pts; List<int> ids = _stk;
            Color col = _color;
            if (_morphAt >= 0f)
            {
                float t = Mathf.Clamp01((now - _morphAt) / MorphSec);
                pts = Blend(_morphFrom, _morphTo, t);
                ids = _morphIds;
                float after = now - _morphAt - MorphSec - HoldSec;
                alpha = after <= 0f ? 1f : Mathf.Clamp01(1f - after / FadeSec);
                if (alpha <= 0f) { _morphAt = -1f; _state = 0; Clear(); return; }
            }
            else if (_state != MagiaDrawSketch.StateDrawing)
            {
                if (_endAt < 0f || _state == 0) { Clear(); return; }
                alpha = Mathf.Clamp01(1f - (now - _endAt) / FadeSec);
                if (_state == MagiaDrawSketch.StateFailed) col = new Color(0.6f, 0.6f, 0.6f, 1f);
                if (alpha <= 0f || _state == MagiaDrawSketch.StateDropped) { _state = 0; Clear(); return; }
            }
            if (!MagiaDrawSketch.On || pts == null || pts.Count < 2 || MagiaStarMetalLook.Dedicated()) { Clear(); return; }
            if (_root == null) { _root = new GameObject("MR_SzkicRuny"); _root.transform.SetParent(transform, false); }
            int line = 0, start = 0;
            for (int i = 1; i <= pts.Count; i++)
            {
                bool cut = i == pts.Count || (ids != null && i < ids.Count && i - 1 < ids.Count && ids[i] != ids[i - 1]);
                if (!cut) continue;
                int n = i - start;
                if (n >= 2)
                {
                    LineRenderer lr = LineAt(line++);
                    if (lr != null)
                    {
                        lr.enabled = true;
                        lr.positionCount = n;
                        for (int k = 0; k < n; k++) lr.SetPosition(k, PlaneToWorld(pts[start + k]));
                        Color c = col; c.a = alpha * 0.9f;
                        lr.startColor = lr.endColor = c;
                    }
                }
                start = i;
            }
            for (int i = line; i < _lines.Count; i++) if (_lines[i] != null) _lines[i].enabled = false;
        }

        private static List<Vector2> Blend(List<Vector2> from, List<Vector2> to, float t)
        {
            var res = new List<Vector2>(to.Count);
            for (int i = 0; i < to.Count; i++)
            {
                Vector2 f = from != null && from.Count > 0 ? from[Mathf.Min(from.Count - 1, i * from.Count / Math.Max(1, to.Count))] : to[i];
                res.Add(Vector2.Lerp(f, to[i], t));
            }
            return res;
        }

        private LineRenderer LineAt(int i)
        {
            while (_lines.Count <= i) _lines.Add(MagiaStarMetalLook.Line(_root.transform, "Kreska" + _lines.Count, 0.012f, _color));
            return _lines[i];
        }

        private void Clear()
        {
            for (int i = 0; i < _lines.Count; i++) if (_lines[i] != null) _lines[i].enabled = false;
        }

        /// <summary>
        /// The right arm reaches for the pen while drawing, blended in and out over 0.2 s so the
        /// animation does not snap.
        /// </summary>
        private void LateUpdate()
        {
            try
            {
                bool want = MagiaDrawSketch.ArmOn && _state == MagiaDrawSketch.StateDrawing && _player != null && !_player.IsDead();
                _armW = Mathf.MoveTowards(_armW, want ? 1f : 0f, Time.deltaTime * 5f);
                if (_armW <= 0f) return;
                if (_ua == null || _la == null || _hand == null)
                {
                    Animator anim = GetComponentInChildren<Animator>();
                    if (anim == null) return;
                    _ua = anim.GetBoneTransform(HumanBodyBones.RightUpperArm);
                    _la = anim.GetBoneTransform(HumanBodyBones.RightLowerArm);
                    _hand = anim.GetBoneTransform(HumanBodyBones.RightHand);
                    if (_ua == null || _la == null || _hand == null) return;
                }
                Quaternion ru = _ua.rotation, rl = _la.rotation;
                Vector3 pole = _ua.position + transform.right * 0.5f - transform.up * 0.3f;
                MagiaDrawSketch.SolveTwoBone(_ua, _la, _hand, PlaneToWorld(_pen), pole);
                _ua.rotation = Quaternion.Slerp(ru, _ua.rotation, _armW);
                _la.rotation = Quaternion.Slerp(rl, _la.rotation, _armW);
            }
            catch (Exception e) { MagiaLog.Site("MagiaDrawSketchView.Arm", e); }
        }

        private void OnDestroy() { if (_root != null) UnityEngine.Object.Destroy(_root); }
    }
}
