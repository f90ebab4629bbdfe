/*
 * Draws trails as a UI mesh over the minimap's small or large map image, and holds the pure rules
 * that decide when a trail save clears the dirty state and which file a load takes. MagiaTrailGui
 * hands the trail editor's show-test and draw callbacks to MagiaGuiGate. Each LateUpdate,
 * MagiaTrailGraphic compares the image's uvRect, its own rect size, the network store version and
 * the editor's live version with cached copies, and marks the mesh dirty when any of them changes.
 * OnPopulateMesh then rebuilds the mesh in order: translucent fills, then the stroked trails, then
 * the trail being edited on top. Every shape is projected from world X/Z into rect space, clipped
 * to the rect and limited by a shared vertex budget.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
namespace MagiaRuniczna
{
    public class MagiaTrailGui : MonoBehaviour
    {
        private void Awake()
        {
            // The lambdas call into MagiaTrailEditor on every use, so the gate always sees the
            // editor's current state rather than a value captured here.
            MagiaGuiGate.Attach(gameObject, "Szlaki", () => MagiaTrailEditor.WantGui(), () => MagiaTrailEditor.DrawGui());
        }
    }
    // Czysta logika szlaków do testów: co znika z dirty po zapisie, który plik wygrywa przy wczytaniu.
    internal static class MagiaTrailFile4165Rules
    {
        internal enum LoadPick
        {
            None,
            Main,
            Bak
        }
        /// <summary>
        /// A failed save returns false, so the changes stay marked dirty and can be saved again.
        /// </summary>
        internal static bool ClearDirtyAfter(bool saveOk)
        {
            return saveOk;
        }
        /// <summary>
        /// The main file wins only if it exists and reads correctly; otherwise the backup is used
        /// under the same test. For example, (true, false, true, true) means the main file is
        /// damaged, so the result is Bak.
        /// </summary>
        internal static LoadPick PickLoad(bool mainExists, bool mainOk, bool bakExists, bool bakOk)
        {
            if (mainExists && mainOk) return LoadPick.Main;
            if (bakExists && bakOk) return LoadPick.Bak;
            return LoadPick.None;
        }
        /// <summary>
        /// Checks the rules above case by case and stops at the first mismatch, putting its reason
        /// in why. When every case passes, why summarises the rules instead.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            if (ClearDirtyAfter(false) || !ClearDirtyAfter(true))
            {
                why = "dirty tylko po udanym zapisie";
                return false;
            }
            if (PickLoad(true, true, true, true) != LoadPick.Main)
            {
                why = "główny plik ma pierwszeństwo";
                return false;
            }
            if (PickLoad(true, false, true, true) != LoadPick.Bak)
            {
                why = "uszkodzony główny → bak";
                return false;
            }
            if (PickLoad(false, false, true, true) != LoadPick.Bak)
            {
                why = "brak głównego → bak";
                return false;
            }
            if (PickLoad(true, false, true, false) != LoadPick.None)
            {
                why = "oba złe → pusty zbiór";
                return false;
            }
            why = "szlaki: dirty po sukcesie, bak przy braku lub uszkodzeniu";
            return true;
        }
    }
    // Raycast wyłączony: pin kliknięty za szlakiem wybiera się normalnie.
    internal sealed class MagiaTrailGraphic : MaskableGraphic
    {
        /// <summary>
        /// These counters are static, so the small-map and large-map instances add to the same
        /// totals.
        /// </summary>
        internal static int Builds;
        internal bool Large;
        internal static int LastVerts;
        internal static int Fills;
        internal static int Arrows;
        /// <summary>
        /// The budget is checked before each shape is added, so one shape can still push the count
        /// slightly past it.
        /// </summary>
        private const int MaxVerts = 60000;
        private int _ver = -1;
        private int _live = -1;
        /// <summary>
        /// The fields from here to _pix are set at the start of OnPopulateMesh and read by P, Seg,
        /// Dot and the other helpers, so those helpers only work during a rebuild.
        /// </summary>
        private VertexHelper _vh;
        private readonly List<Vector2> _pts = new List<Vector2>(512);
        /// <summary>
        /// The two lists take turns as input and output while a polygon is clipped against each
        /// edge in turn.
        /// </summary>
        private readonly List<Vector2> _clipA = new List<Vector2>(12);
        private readonly List<Vector2> _clipB = new List<Vector2>(12);
        private Rect _r;
        private Rect _uv;
        private Vector2 _size;
        private float _tex;
        private float _pix;
        protected override void Awake()
        {
            base.Awake();
            raycastTarget = false;
        }
        private RawImage Img()
        {
            Minimap m = Minimap.instance;
            if (m == null) return null;
            if (!Large) return m.m_mapImageSmall;
            return m.m_mapImageLarge;
        }
        private void LateUpdate()
        {
            RawImage img = Img();
            if (img == null) return;
            Vector2 size = rectTransform.rect.size;
            // Panning or zooming the map changes uvRect, and a resize changes size. Either one, or
            // a new trail or live-edit version, causes a rebuild.
            if (img.uvRect != _uv || size != _size || _ver != MagiaTrailNet.Version || _live != MagiaTrailEditor.LiveVersion)
            {
                _uv = img.uvRect;
                _size = size;
                _ver = MagiaTrailNet.Version;
                _live = MagiaTrailEditor.LiveVersion;
                SetVerticesDirty();
            }
        }
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // The mesh is cleared first, so any early return leaves it empty rather than stale. An
            // exception is logged through MagiaLog.Site, and whatever was added before it stays in
            // the mesh.
            vh.Clear();
            try
            {
                Minimap m = Minimap.instance;
                RawImage img = Img();
                if (m == null || img == null) return;
                _vh = vh;
                _r = rectTransform.rect;
                _uv = img.uvRect;
                _pix = m.m_pixelSize;
                _tex = MagiaTrailEditor.TextureSize(m);
                // These guards keep P from dividing by zero.
                if (_tex <= 0f || _uv.width <= 0f || _uv.height <= 0f) return;
                // Converts uv to world units. uv times _tex gives a texel, minus half the texture
                // centres it on world zero, and times _pix gives world units. For example, with
                // _tex 2048, _pix 12 and xMin 0.5, this gives (1024 − 1024) × 12 = 0.
                float vx0 = (_uv.xMin * _tex - _tex / 2f) * _pix;
                float vx1 = (_uv.xMax * _tex - _tex / 2f) * _pix;
                float vz0 = (_uv.yMin * _tex - _tex / 2f) * _pix;
                float vz1 = (_uv.yMax * _tex - _tex / 2f) * _pix;
                // The view rectangle is widened by 5% on each side, so a trail whose bounds sit
                // just outside the view is still drawn.
                float vx = (vx1 - vx0) * 0.05f;
                float vz = (vz1 - vz0) * 0.05f;
                // Fills are drawn first so that every stroke covers them.
                foreach (TrailData t in MagiaTrailNet.Store.All.Values)
                {
                    if (vh.currentVertCount > MaxVerts) break;
                    if (!t.FillOn) continue;
                    t.Bounds(out float tx0, out float tz0, out float tx1, out float tz1);
                    if (tx1 < vx0 - vx || tx0 > vx1 + vx || tz1 < vz0 - vz || tz0 > vz1 + vz) continue;
                    List<TrailPt> fill = t.FillTris();
                    if (fill == null) continue;
                    // A color index past the end of the palette uses the last entry. The fill
                    // alpha is cut to 18% of the palette alpha.
                    Color32 fc = C(TrailRules.Colors[Math.Min((int)t.Color, TrailRules.Colors.Length - 1)], 0.18f);
                    // Vertices are read in groups of three, and a trailing incomplete group is
                    // ignored.
                    for (int fi = 0; fi + 2 < fill.Count && vh.currentVertCount <= MaxVerts; fi += 3)
                        FillTri(P(fill[fi]), P(fill[fi + 1]), P(fill[fi + 2]), fc);
                    Fills++;
                }
                // Every trail that passes the bounds test gets a stroke, whether or not it has a
                // fill.
                foreach (TrailData t in MagiaTrailNet.Store.All.Values)
                {
                    if (vh.currentVertCount > MaxVerts) break;
                    t.Bounds(out float tx0, out float tz0, out float tx1, out float tz1);
                    if (tx1 < vx0 - vx || tx0 > vx1 + vx || tz1 < vz0 - vz || tz0 > vz1 + vz) continue;
                    Emit(t.Pts, t.Style, t.Color, TrailRules.WidthPx(t.Width));
                }
                List<TrailPt> live = MagiaTrailEditor.Live;
                // The live trail needs at least two points to make a segment.
                if (live != null && live.Count > 1 && vh.currentVertCount <= MaxVerts)
                    Emit(live, MagiaTrailEditor.LiveStyle, MagiaTrailEditor.LiveColor, TrailRules.WidthPx(MagiaTrailEditor.LiveWidth));
                LastVerts = vh.currentVertCount;
                Builds++;
            }
            catch (Exception e) { MagiaLog.Site("MagiaTrailGraphic.Populate", e); }
        }
        private Vector2 P(TrailPt p)
        {
            // This is the inverse of the visible-range formula. World X divided by _pix, plus half
            // the texture, then divided by _tex gives u. The position of u inside the uvRect
            // window is then scaled to the rect. For example, X 0 with _tex 2048 gives u 0.5; with
            // xMin 0.25 and width 0.5 that point lands exactly mid-rect.
            float u = (p.X / _pix + _tex / 2f) / _tex;
            float v = (p.Z / _pix + _tex / 2f) / _tex;
            return new Vector2(_r.xMin + (u - _uv.xMin) / _uv.width * _r.width,
                _r.yMin + (v - _uv.yMin) / _uv.height * _r.height);
        }
        /// <summary>
        /// The array is read as RGBA, and only the alpha is scaled by a.
        /// </summary>
        private static Color32 C(float[] c, float a = 1f) { return new Color(c[0], c[1], c[2], c[3] * a); }
        private void Emit(IList<TrailPt> src, byte style, byte color, float w)
        {
            // Points closer than 1.5 px to the last kept point are dropped (1.5² = 2.25), but the
            // final source point is always kept so the stroke ends where it should.
            _pts.Clear();
            for (int i = 0; i < src.Count; i++)
            {
                Vector2 q = P(src[i]);
                if (_pts.Count > 0 && i < src.Count - 1 && (q - _pts[_pts.Count - 1]).sqrMagnitude < 2.25f) continue;
                _pts.Add(q);
            }
            if (_pts.Count < 2) return;
            Color32 main = C(TrailRules.Colors[Math.Min((int)color, TrailRules.Colors.Length - 1)]);
            Color32 outline = C(TrailRules.OutlineColor);
            float op = TrailRules.OutlinePad(w);
            float half = w * 0.5f;
            // Pass 0 draws the outline color, widened by OutlinePad, underneath. Pass 1 draws the
            // main color over it.
            for (int pass = 0; pass < 2; pass++)
            {
                bool outPass = pass == 0;
                float hh = outPass ? half + op : half;
                // Stretching each solid segment past its ends by a quarter of the width covers the
                // wedge-shaped gaps at joints.
                float ext = outPass ? op + half * 0.5f : half * 0.5f;
                Color32 col = outPass ? outline : main;
                if (style == 2) // gudziki — okrąg co krok, bez łączenia
                {
                    // The next dot position is measured along the whole polyline, so spacing stays
                    // even across segment joins. The first dot sits on the first point.
                    float step = TrailRules.DotStep(w);
                    float rad = TrailRules.DotRadius(w) + (outPass ? op : 0f);
                    float acc = 0f;
                    float next = 0f;
                    for (int i = 0; i + 1 < _pts.Count; i++)
                    {
                        Vector2 a = _pts[i];
                        Vector2 b = _pts[i + 1];
                        float len = (b - a).magnitude;
                        while (next <= acc + len)
                        {
                            Vector2 o = Vector2.Lerp(a, b, len > 0f ? (next - acc) / len : 0f);
                            // Dots further outside the rect than their own radius are skipped.
                            if (Inside(o, rad)) Dot(o, rad, col);
                            next += step;
                        }
                        acc += len;
                    }
                    continue;
                }
                if (style == 1) // przerywana — kreski odcinane po linii
                {
                    float on = TrailRules.DashOn(w);
                    float pat = on + TrailRules.DashOff(w);
                    float acc = 0f; // wzorzec od początku obrysu, nie per segment — kreska pod kątem się nie obcina
                    for (int i = 0; i + 1 < _pts.Count; i++)
                    {
                        Vector2 a = _pts[i];
                        Vector2 b = _pts[i + 1];
                        float len = (b - a).magnitude;
                        if (len > 0f)
                        {
                            // Gives the start of the dash cycle that contains acc. For example,
                            // with on 6, pattern 10 and acc 13, cyc is 10, and the dash [10, 16)
                            // is drawn from 13 to min(16, segment end).
                            float cyc = Mathf.Floor(acc / pat) * pat;
                            while (cyc < acc + len)
                            {
                                float from = Mathf.Max(cyc, acc);
                                float to = Mathf.Min(cyc + on, acc + len);
                                if (to > from)
                                    Seg(Vector2.Lerp(a, b, (from - acc) / len), Vector2.Lerp(a, b, (to - acc) / len),
                                        hh, outPass ? op : 0f, col);
                                cyc += pat;
                            }
                        }
                        acc += len;
                    }
                    continue;
                }
                for (int i = 0; i + 1 < _pts.Count; i++) Seg(_pts[i], _pts[i + 1], hh, ext, col);
                // The arrowhead is drawn in both passes, and the outline pass enlarges it by the
                // pad.
                if (style == 3) Arrow(w, outPass ? op : 0f, col);
            }
        }
        private void Arrow(float w, float pad, Color32 c)
        {
            int n = _pts.Count;
            if (n < 2) return;
            Vector2 tip = _pts[n - 1];
            float len = TrailRules.ArrowLen(w);
            float half = TrailRules.ArrowHalf(w);
            Vector2 from = _pts[n - 2];
            // Walks back from the tip to the first point at least ArrowLen away, so a very short
            // last segment cannot swing the arrow's direction. If no point is that far, the first
            // point is used.
            for (int i = n - 2; i >= 0; i--)
            {
                from = _pts[i];
                if ((tip - from).magnitude >= len) break;
            }
            Vector2 dir = tip - from;
            if (dir.sqrMagnitude < 0.000001f) return;
            dir.Normalize();
            Vector2 perp = new Vector2(-dir.y, dir.x);
            Vector2 T = tip + dir * pad * 1.6f;
            Vector2 b = tip - dir * (len + pad);
            // The arrow is only culled as a whole, using ArrowLen as the margin. It is not clipped
            // to the frame.
            if (!Inside(T, len) || _vh.currentVertCount > MaxVerts) return;
            int v = _vh.currentVertCount;
            V(T, c);
            V(b + perp * (half + pad), c);
            V(b - perp * (half + pad), c);
            _vh.AddTriangle(v, v + 1, v + 2);
            // Only the main pass is counted, so each arrow adds one to the counter.
            if (pad <= 0f) Arrows++;
        }
        // trójkąt wypełnienia zamkniętego szlaku, z obcięciem do ramki mapy
        private void FillTri(Vector2 a, Vector2 b, Vector2 c, Color32 col)
        {
            // A triangle wholly outside the rect is dropped. One wholly inside skips clipping.
            float x0 = Mathf.Min(a.x, Mathf.Min(b.x, c.x));
            float x1 = Mathf.Max(a.x, Mathf.Max(b.x, c.x));
            float y0 = Mathf.Min(a.y, Mathf.Min(b.y, c.y));
            float y1 = Mathf.Max(a.y, Mathf.Max(b.y, c.y));
            if (x1 < _r.xMin || x0 > _r.xMax || y1 < _r.yMin || y0 > _r.yMax) return;
            _clipA.Clear();
            _clipA.Add(a);
            _clipA.Add(b);
            _clipA.Add(c);
            if (x0 < _r.xMin || x1 > _r.xMax || y0 < _r.yMin || y1 > _r.yMax)
            {
                // Clips against each frame edge in turn. A vertex with a non-negative distance is
                // kept, and where an edge crosses the boundary, a point at dp/(dp − dq) along it
                // is added.
                for (int e = 0; e < 4 && _clipA.Count >= 3; e++)
                {
                    _clipB.Clear();
                    for (int i = 0; i < _clipA.Count; i++)
                    {
                        Vector2 p = _clipA[i];
                        Vector2 q = _clipA[(i + 1) % _clipA.Count];
                        float dp = EdgeDist(p, e);
                        float dq = EdgeDist(q, e);
                        if (dp >= 0f) _clipB.Add(p);
                        if ((dp >= 0f) != (dq >= 0f)) _clipB.Add(Vector2.Lerp(p, q, dp / (dp - dq)));
                    }
                    _clipA.Clear();
                    _clipA.AddRange(_clipB);
                }
            }
            if (_clipA.Count < 3) return;
            int v = _vh.currentVertCount;
            foreach (Vector2 p in _clipA) V(p, col);
            // A fan from the first vertex is enough here, because clipping a triangle to a
            // rectangle leaves a convex polygon.
            for (int i = 1; i + 1 < _clipA.Count; i++) _vh.AddTriangle(v, v + i, v + i + 1);
        }
        private float EdgeDist(Vector2 p, int e) // lewa, prawa, dół, góra
        {
            // Positive means inside that edge, zero means on it.
            switch (e)
            {
                case 0: return p.x - _r.xMin;
                case 1: return _r.xMax - p.x;
                case 2: return p.y - _r.yMin;
                default: return _r.yMax - p.y;
            }
        }
        private bool Inside(Vector2 p, float m)
        {
            // The margin m lets shapes that stick into the rect be kept even when their centre
            // lies outside it.
            return p.x >= _r.xMin - m && p.x <= _r.xMax + m && p.y >= _r.yMin - m && p.y <= _r.yMax + m;
        }
        // odcinek jako prostokąt, ext = przedłużenie na nieobciętych końcach — łączenia bez dziur
        private void Seg(Vector2 a, Vector2 b, float hh, float ext, Color32 c)
        {
            if (_vh.currentVertCount > MaxVerts) return;
            Vector2 d = b - a;
            // t0 and t1 mark the visible part of a→b after clipping on each edge.
            float t0 = 0f, t1 = 1f;
            if (!Clip(-d.x, a.x - _r.xMin, ref t0, ref t1) || !Clip(d.x, _r.xMax - a.x, ref t0, ref t1)
                || !Clip(-d.y, a.y - _r.yMin, ref t0, ref t1) || !Clip(d.y, _r.yMax - a.y, ref t0, ref t1)) return;
            Vector2 P0 = a + d * t0;
            Vector2 P1 = a + d * t1;
            float len = (P1 - P0).magnitude;
            if (len < 0.0001f) return;
            Vector2 dir = (P1 - P0) / len;
            Vector2 perp = new Vector2(-dir.y, dir.x) * hh;
            // Only an end that clipping did not cut is extended, so a cut end stays on the frame
            // edge.
            if (t0 <= 0f) P0 -= dir * ext;
            if (t1 >= 1f) P1 += dir * ext;
            int v = _vh.currentVertCount;
            V(P0 + perp, c);
            V(P0 - perp, c);
            V(P1 - perp, c);
            V(P1 + perp, c);
            _vh.AddTriangle(v, v + 1, v + 2);
            _vh.AddTriangle(v, v + 2, v + 3);
        }
        // Liang–Barsky, kolejka p/q; false = odcinek poza ramką
        private static bool Clip(float p, float q, ref float t0, ref float t1)
        {
            // A line parallel to this edge is kept only if it lies on the inside (q ≥ 0).
            // Otherwise p < 0 means entering, which can raise t0, and p > 0 means leaving, which
            // can lower t1. The segment is rejected once t0 would exceed t1.
            if (Mathf.Abs(p) < 0.000001f) return q >= 0f;
            float r = q / p;
            if (p < 0f)
            {
                if (r > t1) return false;
                if (r > t0) t0 = r;
            }
            else
            {
                if (r < t0) return false;
                if (r < t1) t1 = r;
            }
            return true;
        }
        private void Dot(Vector2 p, float rad, Color32 c)
        {
            if (_vh.currentVertCount > MaxVerts) return;
            int v = _vh.currentVertCount;
            V(p, c);
            // An octagon fan: a centre plus 8 rim vertices, forming 8 triangles.
            const int seg = 8;
            for (int i = 0; i < seg; i++)
            {
                float a = i * Mathf.PI * 2f / seg;
                V(p + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rad, c);
            }
            for (int i = 0; i < seg; i++) _vh.AddTriangle(v, v + 1 + i, v + 1 + (i + 1) % seg);
        }
        private void V(Vector2 p, Color32 c)
        {
            // Starts from simpleVert so the fields not set here keep Unity's default values.
            UIVertex vv = UIVertex.simpleVert;
            vv.position = p;
            vv.color = c;
            _vh.AddVert(vv);
        }
    }
}
