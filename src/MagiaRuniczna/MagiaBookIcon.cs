/*
 * Builds inventory icons for runes and Bind slots by rendering a book mesh on the CPU and drawing
 * a glyph over the cover. For and ForBind check their failure flags and caches, then call
 * EnsureBase. EnsureBase loads the mesh once through LoadMesh and has RasterCover render two
 * glyph-free covers, one lit and one dim. Each icon copies one of those covers, draws the strokes
 * with OverlayStrokes (which uses SegDist for distances) and uploads the result as a mipmapped
 * Texture2D wrapped in a Sprite. The mesh arrays, base covers, caches and failure flags are all
 * shared static state with no locking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 3D ikona runy w Inventory: księga (book_model.bin) rasteryzowana do 256x256 sprite'a (UI.Image).
    /// Rasteryzator CPU z depth-bufferem, 2x supersampling, frame-fill, oświetlenie Lambert.
    /// Pokrywa runy (24) i sloty Bind (24+) — każda w dwóch stanach (lit/dim).
    /// </summary>
    public static class MagiaBookIcon
    {
        /// <summary>
        /// Size is the side of the output texture and also sets the overlay centre; SuperSample 2
        /// makes RasterCover draw into a 512x512 buffer that is then reduced by 2x2 box averaging.
        /// </summary>
        public const int Size = 256;
        public const int SuperSample = 2;
        /// <summary>
        /// The longest projected side of the mesh covers this fraction of the buffer, e.g. 0.85 *
        /// 512 = 435.2 samples, leaving a margin on every side.
        /// </summary>
        public const float FrameFill = 0.85f;
        /// <summary>
        /// Multiplies the Lambert term (range 0.42 to 1.2) to give 1.155 to 3.3, so the mesh's
        /// vertex colours are brightened strongly before clamping.
        /// </summary>
        public const float Exposure = 2.75f;
        /// <summary>
        /// At 0 degrees the rotations are identity (cos 1, sin 0), so the mesh is seen straight
        /// along its z axis.
        /// </summary>
        public const float YawDeg   = 0f;
        public const float PitchDeg = 0f;

        public static readonly Color32 Body      = new Color32(46, 34, 28, 255);
        public static readonly Color32 BodyLight = new Color32(74, 56, 45, 255);
        public static readonly Color32 Seam      = new Color32(89, 230, 255, 255);
        public static readonly Color32 SeamDim   = new Color32(64, 112, 124, 255);
        /// <summary>
        /// Stroke colours drawn by OverlayStrokes: RuneOn for the equipped state, RuneOff
        /// otherwise.
        /// </summary>
        public static readonly Color32 RuneOn    = new Color32(235, 40, 30, 255);
        public static readonly Color32 RuneOff   = new Color32(150, 112, 40, 255);

        /// <summary>
        /// Slot index is rune * 2 + equipped, e.g. rune 5 equipped uses slot 11.
        /// </summary>
        private static readonly Sprite[] s_cache = new Sprite[24 * 2];
        private static readonly Dictionary<int, Sprite> s_bindCache = new Dictionary<int, Sprite>();

        private static bool s_failed;
        /// <summary>
        /// Glyph-free 256x256 covers, rendered once; callers always copy them first, so overlays
        /// never change these arrays.
        /// </summary>
        private static Color32[] s_baseLit;
        private static Color32[] s_baseDim;

        public static Sprite For(MagiaRuneId id, bool equipped)
        {
            // Once any For call has failed, every later For and ForBind call returns null without
            // retrying.
            if (s_failed) return null;
            int r = (int)id;
            if (r < 0 || r >= 24) return null;
            // The same key is the index into s_cache, so each rune has one lit and one dim sprite.
            int key = r * 2 + (equipped ? 1 : 0);
            if (s_cache[key] != null) return s_cache[key];

            try
            {
                // Pixels may throw, e.g. when the mesh can't be loaded; the catch below sets
                // s_failed, logs and returns null.
                Color32[] px = Pixels(r, equipped);
                var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, mipChain: true)
                    { name = "MR_KsiegaIkona_" + r + (equipped ? "_on" : "_off") };
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Trilinear;
                tex.anisoLevel = 4;
                tex.SetPixels32(px);
                // The mip levels are built from the pixels set just above, and the CPU copy is
                // then released, so these pixels can't be read back from the texture later.
                tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                s_cache[key] = Sprite.Create(tex, new Rect(0, 0, Size, Size),
                    new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception ex) { s_failed = true; MagiaLog.Site("MagiaBookIcon.For", ex); return null; }
            return s_cache[key];
        }

        /// <summary>
        /// Ikona slotu "Bind": księga z glifem Bind zamiast runy. `bindId` = 24+ (indeks w
        /// MagiaRuneGlyphTable.BindStrokes przesunięty o liczbę run).
        /// </summary>
        public static Sprite ForBind(int bindId, bool equipped)
        {
            // Either flag blocks this method: a For failure stops both paths, while a ForBind
            // failure sets only s_bindFailed.
            if (s_failed || s_bindFailed) return null;
            // Bind ids follow the 24 rune ids, so bindId 24 maps to BindStrokes[0].
            int bi = bindId - 24;
            if (bi < 0 || bi >= MagiaRuneGlyphTable.BindStrokes.Length) return null;
            int key = bi * 2 + (equipped ? 1 : 0);
            // A stored null is treated as a miss, so that key gets rendered again.
            if (s_bindCache.TryGetValue(key, out Sprite hit) && hit != null) return hit;

            try
            {
                EnsureBase();                                  // bazowa okładka bez runy + mesh
                // The cover is copied below, so OverlayStrokes never draws onto the shared base
                // arrays.
                Color32[] permanent = equipped ? s_baseLit : s_baseDim;
                var px = new Color32[Size * Size];
                Array.Copy(permanent, px, px.Length);
                OverlayStrokes(px, BindCentered(bi), equipped);
                var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, mipChain: true)
                    { name = "MR_KsiegaIkona_Bind" + bindId + (equipped ? "_on" : "_off") };
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Trilinear;
                tex.anisoLevel = 4;
                tex.SetPixels32(px);
                tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                Sprite s = Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
                s_bindCache[key] = s;
                return s;
            }
            catch (Exception ex) { s_bindFailed = true; MagiaLog.Site("MagiaBookIcon.ForBind", ex); return null; }
        }
        /// <summary>
        /// Set only by ForBind's catch; For checks s_failed and not this flag.
        /// </summary>
        private static bool s_bindFailed;

        /// <summary>Glify bind wyśrodkowane i przeskalowane do ~52% (szerokość ograniczona do 0.7).</summary>
        internal static Vector3[][] BindCentered(int bi)
        {
            // Each stroke is a flat array of x,y pairs; the bounds below cover every pair of every
            // stroke.
            float[][] src = MagiaRuneGlyphTable.BindStrokes[bi];
            float minx = 1e9f, maxx = -1e9f, miny = 1e9f, maxy = -1e9f;
            foreach (float[] s in src)
                for (int p = 0; p + 1 < s.Length; p += 2)
                {
                    minx = Mathf.Min(minx, s[p]); maxx = Mathf.Max(maxx, s[p]);
                    miny = Mathf.Min(miny, s[p + 1]); maxy = Mathf.Max(maxy, s[p + 1]);
                }
            // The 0.01 floor keeps the division finite when a glyph is a single point or a
            // perfectly flat line.
            float w = Mathf.Max(0.01f, maxx - minx), h = Mathf.Max(0.01f, maxy - miny);
            const float target = 0.52f;
            // Width is capped at 0.7 and height at 1 before the 0.52 factor; e.g. w = 1.4, h = 0.5
            // gives 0.52 * 0.5 / 1 = 0.26.
            float scale = target * Mathf.Min(1f, 0.7f / w) / Mathf.Max(1f, h);
            float cx = (minx + maxx) * 0.5f, cy = (miny + maxy) * 0.5f;
            var result = new Vector3[src.Length][];
            for (int s = 0; s < src.Length; s++)
            {
                // An odd trailing value in a stroke is dropped, just as the bounds loop skips it.
                result[s] = new Vector3[src[s].Length / 2];
                for (int p = 0; p < result[s].Length; p++)
                    result[s][p] = new Vector3((src[s][2 * p] - cx) * scale, (src[s][2 * p + 1] - cy) * scale, 0f);
            }
            return result;
        }

        // Nakłada kreski glifu (odległość od odcinków) na nieprzezroczyste piksele okładki.
        private static void OverlayStrokes(Color32[] px, Vector3[][] strokes, bool lit)
        {
            // 127.5 is the texture centre, used for both x and y.
            const float cx = (Size - 1) / 2f;
            // About 178.48 pixels per glyph unit; pixel offsets are divided by it to reach glyph
            // space.
            float R = 107.52f * 1.66f;                // glyph promień -> px
            const float stroke = 7.168f;              // pełna grubość w px
            Color runeCol = lit ? (Color32)RuneOn : (Color32)RuneOff;
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    int i = y * Size + x;
                    // Nearly transparent pixels outside the book are skipped, so strokes stay on
                    // the cover's silhouette.
                    if (px[i].a < 8) continue;
                    // Texture2D pixel rows start at the bottom, so gy grows upward, the same way
                    // as glyph y.
                    float gx = (x - cx) / R;
                    float gy = (y - cx) / R;
                    float dist = 1e9f;
                    foreach (var sg in strokes)
                        for (int s = 0; s + 1 < sg.Length; s++)
                        {
                            // The brute-force nearest-segment search runs for every opaque pixel
                            // over every segment of every stroke.
                            float d = SegDist(gx, gy, sg[s].x, sg[s].y, sg[s + 1].x, sg[s + 1].y);
                            if (d < dist) dist = d;
                        }
                    // Full colour within stroke - 0.5 = 6.668 px of a segment, fading linearly to
                    // none at 7.668 px; e.g. a distance of 7.0 px gives t = 0.668.
                    float t = Mathf.Clamp01(stroke - dist * R + 0.5f);
                    if (t <= 0f) continue;
                    Color c = Color.Lerp(px[i], runeCol, t);
                    // Keeps the cover's coverage alpha, so antialiased book edges stay soft under
                    // a stroke.
                    c.a = px[i].a / 255f;
                    px[i] = c;
                }
        }

        /// <summary>Piksele ikony runy: bazowa okładka (lit/dim) z nałożoną runą.</summary>
        internal static Color32[] Pixels(int runeId, bool lit)
        {
            EnsureBase();
            Color32[] baseP = lit ? s_baseLit : s_baseDim;
            var px = new Color32[Size * Size];
            Array.Copy(baseP, px, px.Length);
            // Out-of-range ids are clamped to 0..23 here, while For rejects them before reaching
            // this call.
            OverlayRune(px, Mathf.Clamp(runeId, 0, 23), lit);
            return px;
        }

        /// <summary>
        /// Returns a fresh copy of the glyph-free cover, which the caller may change freely.
        /// </summary>
        internal static Color32[] CoverPixels(bool lit)
        {
            EnsureBase();
            Color32[] baseP = lit ? s_baseLit : s_baseDim;
            var px = new Color32[Size * Size];
            Array.Copy(baseP, px, px.Length);
            return px;
        }


        /// <summary>Leniwe wczytanie mesha i render bazowych okładek (lit/dim) bez runy.</summary>
        private static void EnsureBase()
        {
            // The cached state is judged by s_baseLit alone; a missing mesh throws, and For and
            // ForBind catch that.
            if (s_baseLit != null) return;
            if (!LoadMesh()) throw new InvalidOperationException("book_model.bin");
            s_baseLit = RasterCover(lit: true);
            s_baseDim = RasterCover(lit: false);
        }

        private static bool LoadMesh()
        {
            if (s_meshOk) return true;
            try
            {
                // A missing resource gives null, and LoadMesh returns false without logging.
                using (Stream s = MagiaZasoby.Open("MagiaRuniczna.book_model.bin"))
                {
                    if (s == null) return false;
                    var br = new BinaryReader(s);
                    // Format: "MRBK" tag, int32 vertex count, int32 triangle count, positions,
                    // normals, RGBA colours, then uint16 indices.
                    if (new string(br.ReadChars(4)) != "MRBK") return false;
                    s_nv = br.ReadInt32(); s_nt = br.ReadInt32();
                    s_vx = new float[s_nv]; s_vy = new float[s_nv]; s_vz = new float[s_nv];
                    s_nx = new float[s_nv]; s_ny = new float[s_nv]; s_nz = new float[s_nv];
                    s_cr = new byte[s_nv]; s_cg = new byte[s_nv]; s_cb = new byte[s_nv];
                    for (int i = 0; i < s_nv; i++) { s_vx[i] = br.ReadSingle(); s_vy[i] = br.ReadSingle(); s_vz[i] = br.ReadSingle(); }
                    for (int i = 0; i < s_nv; i++) { s_nx[i] = br.ReadSingle(); s_ny[i] = br.ReadSingle(); s_nz[i] = br.ReadSingle(); }
                    // Each colour takes four bytes, and the fourth is read and discarded.
                    for (int i = 0; i < s_nv; i++) { s_cr[i] = br.ReadByte(); s_cg[i] = br.ReadByte(); s_cb[i] = br.ReadByte(); br.ReadByte(); }
                    s_idx = new int[s_nt * 3];
                    // Indices are stored as uint16, so only vertices 0..65535 can be referenced.
                    for (int i = 0; i < s_idx.Length; i++) s_idx[i] = br.ReadUInt16();
                }
                // Set only after a complete read; any failed or partial read leaves it false, so
                // the next call tries again.
                s_meshOk = true;
                return true;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBookIcon.LoadMesh", ex); return false; }
        }

        // Mesh (wczytany raz).
        private static float[] s_vx, s_vy, s_vz, s_nx, s_ny, s_nz;
        private static byte[] s_cr, s_cg, s_cb;
        private static int[] s_idx;
        private static int s_nv, s_nt;
        private static bool s_meshOk;

        private static Color32[] RasterCover(bool lit)
        {
            int ss = SuperSample;
            // Every BN x BN sample buffer below is indexed as py * BN + px.
            int BN = Size * ss;
            float ey = YawDeg * Mathf.Deg2Rad, ep = PitchDeg * Mathf.Deg2Rad;
            float cyaw = Mathf.Cos(ey), syaw = Mathf.Sin(ey);
            float cpit = Mathf.Cos(ep), spit = Mathf.Sin(ep);

            // rotacja yaw + pitch, projekcja XY
            var vvx = new float[s_nv]; var vvy = new float[s_nv]; var vvz = new float[s_nv];
            var vnx = new float[s_nv]; var vny = new float[s_nv]; var vnz = new float[s_nv];
            float minX = 1e9f, maxX = -1e9f, minY = 1e9f, maxY = -1e9f;
            for (int i = 0; i < s_nv; i++)
            {
                float x0 = s_vx[i], y0 = s_vy[i], z0 = s_vz[i];
                // Yaw turns around the Y axis first, then pitch turns around X; the projection is
                // orthographic, keeping x and y and using z as depth.
                float xr = x0 * cyaw + z0 * syaw, zr = -x0 * syaw + z0 * cyaw, x1 = xr;
                float yr = y0 * cpit - zr * spit, zp = y0 * spit + zr * cpit;
                vvx[i] = x1; vvy[i] = yr; vvz[i] = zp;
                if (x1 < minX) minX = x1; if (x1 > maxX) maxX = x1;
                if (yr < minY) minY = yr; if (yr > maxY) maxY = yr;
                float nx0 = s_nx[i], ny0 = s_ny[i], nz0 = s_nz[i];
                float nxr = nx0 * cyaw + nz0 * syaw, nzr = -nx0 * syaw + nz0 * cyaw;
                vnx[i] = nxr; vny[i] = ny0 * cpit - nzr * spit; vnz[i] = ny0 * spit + nzr * cpit;
            }
            // One uniform scale for both axes keeps the aspect ratio and centres the mesh bounds
            // in the buffer.
            float span = Mathf.Max(maxX - minX, maxY - minY);
            float s = BN * FrameFill / Mathf.Max(1e-6f, span);
            float ox = (minX + maxX) * 0.5f, oy = (minY + maxY) * 0.5f;

            // rasteryzacja SS (depth-buffer = zapis przy z>bz)
            var colR = new float[BN * BN]; var colG = new float[BN * BN]; var colB = new float[BN * BN];
            var filled = new bool[BN * BN];
            var bz = new float[BN * BN];
            // Larger z counts as nearer: a sample is written only when its depth beats the stored
            // value.
            for (int i = 0; i < bz.Length; i++) bz[i] = -1e9f;
            float lx = -0.35f, ly = 0.65f, lz = 0.68f;
            // Normalised light direction; its length before this step is about 1.0037.
            float len = Mathf.Sqrt(lx * lx + ly * ly + lz * lz); lx /= len; ly /= len; lz /= len;

            for (int t = 0; t < s_nt; t++)
            {
                int ia = s_idx[t * 3], ib = s_idx[t * 3 + 1], ic = s_idx[t * 3 + 2];
                float ax = (vvx[ia] - ox) * s + BN * 0.5f, ay = (vvy[ia] - oy) * s + BN * 0.5f;
                float bx = (vvx[ib] - ox) * s + BN * 0.5f, by2 = (vvy[ib] - oy) * s + BN * 0.5f;
                float cx = (vvx[ic] - ox) * s + BN * 0.5f, cy = (vvy[ic] - oy) * s + BN * 0.5f;
                // den is twice the signed area of the projected triangle; near-zero means a
                // degenerate triangle, which is skipped.
                float den = (by2 - cy) * (ax - cx) + (cx - bx) * (ay - cy);
                if (Mathf.Abs(den) < 1e-9f) continue;
                // The bounding box is clamped to the buffer, so any part of the mesh projected
                // off-screen is cut off.
                int x0 = Mathf.Max(0, (int)Mathf.Floor(Mathf.Min(ax, Mathf.Min(bx, cx))));
                int x1 = Mathf.Min(BN - 1, (int)Mathf.Ceil(Mathf.Max(ax, Mathf.Max(bx, cx))));
                int y0 = Mathf.Max(0, (int)Mathf.Floor(Mathf.Min(ay, Mathf.Min(by2, cy))));
                int y1 = Mathf.Min(BN - 1, (int)Mathf.Ceil(Mathf.Max(ay, Mathf.Max(by2, cy))));
                byte r0 = s_cr[ia], g0 = s_cg[ia], b0 = s_cb[ia];
                byte r1 = s_cr[ib], g1 = s_cg[ib], b1 = s_cb[ib];
                byte r2 = s_cr[ic], g2 = s_cg[ic], b2 = s_cb[ic];
                // For the dim cover, only cyan-like vertex colours are desaturated, before
                // interpolation.
                if (!lit)
                {
                    DimSeam(ref r0, ref g0, ref b0); DimSeam(ref r1, ref g1, ref b1); DimSeam(ref r2, ref g2, ref b2);
                }
                for (int py = y0; py <= y1; py++)
                    for (int px = x0; px <= x1; px++)
                    {
                        // Barycentric weights are taken at the sample centre.
                        float pxc = px + 0.5f, pyc = py + 0.5f;
                        float w0 = ((by2 - cy) * (pxc - cx) + (cx - bx) * (pyc - cy)) / den;
                        float w1 = ((cy - ay) * (pxc - cx) + (ax - cx) * (pyc - cy)) / den;
                        float w2 = 1f - w0 - w1;
                        // The small negative tolerance keeps samples lying exactly on a shared
                        // edge from being dropped by both triangles.
                        if (w0 < -1e-5f || w1 < -1e-5f || w2 < -1e-5f) continue;
                        float depth = w0 * vvz[ia] + w1 * vvz[ib] + w2 * vvz[ic];
                        int k = py * BN + px;
                        // When depths are equal, the triangle drawn earlier keeps the sample.
                        if (depth <= bz[k]) continue;
                        float nx = w0 * vnx[ia] + w1 * vnx[ib] + w2 * vnx[ic];
                        float ny = w0 * vny[ia] + w1 * vny[ib] + w2 * vny[ic];
                        float nz = w0 * vnz[ia] + w1 * vnz[ib] + w2 * vnz[ic];
                        float nl = Mathf.Sqrt(nx * nx + ny * ny + nz * nz);
                        if (nl > 1e-8f) { nx /= nl; ny /= nl; nz /= nl; }
                        // FaceForward: odwróć normal gdy Nz<0.
                        if (nz < 0f) { nx = -nx; ny = -ny; nz = -nz; }
                        float lam = Mathf.Max(0f, nx * lx + ny * ly + nz * lz);
                        // Ambient 0.42 plus diffuse 0.78 * lam, scaled by Exposure; clamping below
                        // caps bright faces at full channel value.
                        float shade = (0.42f + 0.78f * lam) * Exposure;
                        float cR = (w0 * r0 + w1 * r1 + w2 * r2) / 255f;
                        float cG = (w0 * g0 + w1 * g1 + w2 * g2) / 255f;
                        float cB = (w0 * b0 + w1 * b1 + w2 * b2) / 255f;
                        float lr = cR * shade, lg = cG * shade, lb = cB * shade;
                        colR[k] = Mathf.Clamp01(lr); colG[k] = Mathf.Clamp01(lg); colB[k] = Mathf.Clamp01(lb);
                        bz[k] = depth; filled[k] = true;
                    }
            }

            var px2 = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    // Each output pixel box-averages its 2x2 block, but only over samples that
                    // were filled.
                    float sum = 0, sg = 0, sb = 0; int cov = 0;
                    for (int oy2 = 0; oy2 < ss; oy2++)
                        for (int ox2 = 0; ox2 < ss; ox2++)
                        {
                            int k = (y * ss + oy2) * BN + (x * ss + ox2);
                            if (filled[k]) { sum += colR[k]; sg += colG[k]; sb += colB[k]; cov++; }
                        }
                    // Alpha is the covered fraction, so with 4 samples it is 0, 64, 128, 191 or
                    // 255.
                    byte ba = (byte)Mathf.RoundToInt(cov / (float)(ss * ss) * 255f);
                    // Colour is averaged over covered samples only, so edge pixels keep full
                    // brightness and fade out through alpha.
                    px2[y * Size + x] = cov > 0
                        ? new Color32((byte)Mathf.RoundToInt(sum / cov * 255f), (byte)Mathf.RoundToInt(sg / cov * 255f), (byte)Mathf.RoundToInt(sb / cov * 255f), ba)
                        : new Color32(0, 0, 0, 0);
                }
            return px2;
        }

        /// <summary>Szew w stanie nieaktywnym: kolory cyan odbarwione (45% nasycenia) i przyciemnione (55%).</summary>
        private static void DimSeam(ref byte r, ref byte g, ref byte b)
        {
            // Only colours with b >= 100, b - r >= 40 and g - r >= 30 change; Seam qualifies, Body
            // doesn't.
            if (b < 100 || (b - r) < 40 || (g - r) < 30) return;
            float avg = (r + g + b) / 3f;
            // Seam (89, 230, 255) has average 191.33 and becomes about (79, 114, 120) after 45%
            // saturation and 55% brightness, truncated.
            r = (byte)((avg + (r - avg) * 0.45f) * 0.55f);
            g = (byte)((avg + (g - avg) * 0.45f) * 0.55f);
            b = (byte)((avg + (b - avg) * 0.45f) * 0.55f);
        }

        /// <summary>Rasteryzacja runy (MagiaRuneGlyphs.Centered, 52%) na okładce.</summary>
        private static void OverlayRune(Color32[] px, int runeId, bool lit)
        {
            // The 0.52 size matches BindCentered's target, so rune and Bind glyphs appear at the
            // same scale.
            Vector3[][] strokes = MagiaRuneGlyphs.Centered(runeId, 0.52f);
            OverlayStrokes(px, strokes, lit);
        }

        internal static float SegDist(float px, float py, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax, dy = by - ay;
            float len2 = dx * dx + dy * dy;
            // t is the projection of the point onto the segment, clamped to its ends; e.g. point
            // (3, 0) with segment (0,0)-(2,0) gives t = 1 and distance 1. A zero-length segment
            // measures to its start.
            float t = len2 > 1e-9f ? Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy) / len2) : 0f;
            float ex = px - (ax + t * dx), ey = py - (ay + t * dy);
            return Mathf.Sqrt(ex * ex + ey * ey);
        }

        /// <summary>
        /// Clears rune sprites, both base covers and s_failed; the loaded mesh, the Bind cache and
        /// s_bindFailed stay as they are, so the next call renders new covers from the mesh already
        /// in memory.
        /// </summary>
        internal static void ResetCacheForTest()
        {
            for (int i = 0; i < s_cache.Length; i++) s_cache[i] = null;
            s_baseDim = null; s_baseLit = null; s_failed = false;
        }
    }
}
