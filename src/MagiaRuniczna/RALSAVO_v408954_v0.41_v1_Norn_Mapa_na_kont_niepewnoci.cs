/*
 * Builds a square top-down map texture of the terrain around a point, along with a matching
 * texture that marks water, without stalling the game. A build is started by Get and then advanced
 * a little each frame by Pump, which stops after a 2.5 ms time budget. Each build passes through
 * four phases in a fixed order: sample heights, biomes and forest mask; shade each pixel; darken
 * unexplored cells; then Finish uploads the pixels. Samples come from the game minimap's existing
 * textures when they can be read, and from the world generator otherwise. Static fields hold the
 * finished result, its cache key and the one job in progress, and Invalidate clears the key and
 * drops that job.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;
// MR 0.38.949 - dane do Stolu Norn: piksele mapy plus waga i pas prawdziwej wody.
namespace MagiaRuniczna
{
    /// <summary>
    /// All state is static, so there is only one map at a time, and s_job being non-null means a
    /// build is in progress.
    /// </summary>
    internal static class MagiaNorn943Map
    {
        /// <summary>
        /// s_px is the working pixel buffer that the job writes row by row. s_base is a copy of the
        /// pixels taken when a build finishes, and s_water holds 1 for each pixel whose height is
        /// below the water level.
        /// </summary>
        private static Texture2D s_tex;
        private static Color32[] s_px;
        private static Color32[] s_base;
        private static byte[] s_water;
        private static Vector3 s_at;
        private static float s_viewR;
        private static int s_key = 0;
        private static bool s_bioLog, s_hmLog, s_genLog;
        internal const int BuildSize = 256;     // 0.38.949
        internal const float BudgetMs = 2.5f;   // 0.38.949
        private static Job s_job;

        /// <summary>
        /// Holds the progress of one build across frames. H is an (N+2)×(N+2) height grid with a
        /// one-cell border, while Bio and Forest are N×N. The S* arrays are the window of minimap
        /// pixels copied out when FromMinimap is true.
        /// </summary>
        private sealed class Job
        {
            internal Vector3 At;
            internal float ViewR;
            internal int Key;
            internal int N;
            internal int Phase;
            internal int Row;
            internal float Cell;
            internal float Water;
            internal WorldGenerator Wg;
            internal float[] H;
            internal int[] Bio;
            internal float[] Forest;
            internal MagiaNorn949Grid Pieces;
            internal int PieceN;
            internal bool FromMinimap;
            internal int Sx0, Sy0, Sw, Sh;
            internal float Ps;
            internal int Ts;
            internal Color[] SBio;
            internal Color[] SHgt;
            internal Color[] SMsk;
            internal Color[] Pal;
            internal int[] PalBio;
            internal readonly Stopwatch Total = new Stopwatch();
        }

        /// <summary>
        /// Zeroing the key and dropping the job makes the next NeedsBuild or Get start a fresh
        /// build, even at the same position.
        /// </summary>
        internal static void Invalidate()
        {
            s_key = 0;
            s_job = null;
        }

        /// <summary>
        /// The position is rounded to half a metre and the view radius to a metre, and the parts
        /// are multiplied by large constants and XORed together with extra. For example, x = 10.3
        /// gives RoundToInt(20.6) = 21, so moves smaller than about 0.25 m usually keep the same
        /// key. Different inputs can collide, and a collision would reuse the old map.
        /// </summary>
        internal static int CacheKey(Vector3 at, float viewR, int extra)
        {
            int a = Mathf.RoundToInt(at.x * 2f);
            int b = Mathf.RoundToInt(at.z * 2f);
            int c = Mathf.RoundToInt(viewR);
            return (a * 73856093) ^ (b * 19349663) ^ (c * 83492791) ^ extra;
        }

        /// <summary>
        /// Incremented by each Finish, so readers can tell when new pixels exist.
        /// </summary>
        internal static int Version { get; private set; } = 0;                  // 0.38.949

        internal static Texture2D WaterTex => s_waterTex;                      // 0.38.949
        private static Texture2D s_waterTex;                                   // 0.38.949
        private static bool s_slowLog;                                         // 0.38.949
        internal static int WorkFrames;                                        // 0.38.949
        private static int s_pumpFrame = -1;                                    // 0.38.229 jedna synchroniczna pompa na klatkę
        private static float s_waterAt = -1f;
        private static float s_builtAt = -100f;                 // 0.38.228 wiek mapy

        internal static string Info { get; private set; } = "—";

        internal static float BuiltViewR => s_viewR;            // 0.38.1000 promień zbudowanej mapy

        internal static Texture2D Tex => s_tex;

        /// <summary>
        /// Returns null instead of throwing when the field cannot be resolved. The callers check
        /// for null before they call the ref.
        /// </summary>
        private static AccessTools.FieldRef<Minimap, Texture2D> SafeRef(string f)
        { try { return AccessTools.FieldRefAccess<Minimap, Texture2D>(f); }
          catch (Exception ex) { MagiaLog.Site("Norn949.Ref." + f, ex); return null; } }
        private static readonly AccessTools.FieldRef<Minimap, Texture2D> s_hgtRef = SafeRef("m_heightTexture");
        private static readonly AccessTools.FieldRef<Minimap, Texture2D> s_mskRef = SafeRef("m_forestMaskTexture");

        /// <summary>
        /// Pump does no work unless this was called within the last two frames, so building stops
        /// whenever the panel is not being shown.
        /// </summary>
        internal static void MarkPanel() { s_panelFrame = Time.frameCount; }
        internal static bool PanelLive => Time.frameCount - s_panelFrame <= 2;
        private static int s_panelFrame = -100;

        /// <summary>
        /// Returns false while any build is running, even if the key has changed. The new request
        /// is then handled by a later call once the current build finishes.
        /// </summary>
        internal static bool NeedsBuild(Vector3 at, float range, int extra = 0)
        {
            if (s_job != null) return false;
            int key = CacheKey(at, MagiaNorn943Rules.ViewR(range), extra);
            return (s_tex == null) || key != s_key;
        }

        internal static bool Building => s_job != null;

        /// <summary>
        /// Compares only x and z, within 1 m; height is ignored.
        /// </summary>
        internal static bool BuiltFor(Vector3 pos)
        {
            return s_tex != null && Mathf.Abs(s_at.x - pos.x) < 1f && Mathf.Abs(s_at.z - pos.z) < 1f;
        }

        /// <summary>
        /// Calls MarkPanel first so that the Pump at the end of this same call passes the PanelLive
        /// check. If Start throws, the new key is still recorded, which stops the failed build from
        /// being retried every frame, and the old texture is kept. The method returns the last
        /// finished texture, which may be null or may still show the previous position while a
        /// build runs.
        /// </summary>
        internal static Texture2D Get(Vector3 at, float range, System.Collections.Generic.IList<Vector3> trees,
            System.Collections.Generic.IList<Vector3> pieces, int extra = 0)
        {
            MarkPanel();
            float viewR = MagiaNorn943Rules.ViewR(range);
            int key = CacheKey(at, viewR, extra);                               // 0.38.248 sygnatura zna budowle
            if (s_job == null)
                if (s_tex == null || key != s_key)
                    try { Start(at, viewR, key, pieces); }
                    catch (Exception ex) { s_job = null; s_tex = s_tex; s_key = key; MagiaLog.Site("Norn943.Mapa", ex); Info = "błąd składania"; }
            Pump();
            return s_tex;
        }

        /// <summary>
        /// The trees list is only cleared and stays empty. The radius is 8 m wider than the view.
        /// The squared-distance test on x and z keeps only pieces within that radius measured
        /// horizontally.
        /// </summary>
        internal static void CollectNear(Vector3 at, float viewR, System.Collections.Generic.List<Vector3> trees,
            System.Collections.Generic.List<Vector3> pieces)
        {
            trees.Clear(); pieces.Clear();                                      // 0.38.949 drzewa świata porzucone
            float hardR = viewR + 8f;                                           // 0.38.228 miękki pas formy nie jest danymi
            try
            {
                var hits = new System.Collections.Generic.List<Piece>();
                Piece.GetAllPiecesInRadius(at, hardR, hits);
                foreach (var pc in hits)
                {
                    if (pc == null) continue;
                    Vector3 wp = pc.transform.position;
                    float ddx = wp.x - at.x, ddz = wp.z - at.z;
                    if (ddx * ddx + ddz * ddz > hardR * hardR) continue;
                    pieces.Add(wp);
                }
            }
            catch (Exception ex) { MagiaLog.Site("Norn943.Budowle", ex); }
        }

        /// <summary>
        /// Reads a Color field of Minimap by reflection, static or per instance. If the field is
        /// missing, has another type, or reading it throws, the fallback colour is returned.
        /// </summary>
        private static Color MmColor(Minimap mm, string field, Color fallback)
        {
            try
            {
                var f = AccessTools.Field(typeof(Minimap), field);
                if (f != null && f.FieldType == typeof(Color))                 // 0.38.248 Color nie jest UnityEngine.Object ==null
                    return (Color)f.GetValue(f.IsStatic ? null : mm);
            }
            catch (Exception ex) { MagiaLog.Site("Norn949.Kolor." + field, ex); }
            return fallback;
        }

        /// <summary>
        /// Picks the palette entry closest by squared RGB distance and returns the biome value at
        /// the same index. Because the comparison is strict, the earliest of several equal colours
        /// wins. An empty palette gives 1.
        /// </summary>
        private static int MinimapBiome(Color c, Color[] pal, int[] palBio)
        {
            int best = 1; float bd = float.MaxValue;
            for (int i = 0; i < pal.Length; i++)
            {
                float dr = c.r - pal[i].r, dg = c.g - pal[i].g, db = c.b - pal[i].b;
                float d = dr * dr + dg * dg + db * db;
                if (d < bd) { bd = d; best = palBio[i]; }
            }
            return best;
        }

        /// <summary>
        /// Sets up the job and makes it current; no pixels are computed here. The water level falls
        /// back to 30 when ZoneSystem is absent.
        /// </summary>
        private static void Start(Vector3 at, float viewR, int key, System.Collections.Generic.IList<Vector3> pieces)
        {
            int n = BuildSize;                                                  // 0.38.949
            var j = new Job
            {
                At = at, ViewR = viewR, Key = key, N = n, Cell = MagiaNorn943Rules.CellMeters(n, viewR),
                Water = 30f, Wg = WorldGenerator.instance, Row = -1
            };
            try { if (ZoneSystem.instance != null) j.Water = ZoneSystem.instance.m_waterLevel; }
            catch (Exception ex) { MagiaLog.Site("Norn943.Woda", ex); }
            // Two extra rows and columns hold border heights, so that edge pixels have neighbours
            // in phase 1.
            j.H = new float[(n + 2) * (n + 2)];
            j.Bio = new int[n * n];
            j.Forest = new float[n * n];
            // Piece positions go into a grid with 2 m cells, which phase 1 queries for each
            // pixel's distance to the nearest piece.
            j.Pieces = new MagiaNorn949Grid(2f);                                // 0.40.943: hash wokół pixela
            if (pieces != null)
                for (int i = 0; i < pieces.Count; i++)
                    j.Pieces.Add(pieces[i].x, pieces[i].z);
            j.PieceN = pieces != null ? pieces.Count : 0;

            // 0.40.949: minimapa gry jest już złożona; kopiuj jej piksele,
            // by nie liczyć drugiego świata.
            try
            {
                var mm = Minimap.instance;
                var bio = mm != null ? mm.m_mapTexture : null;
                var hgt = mm != null && s_hgtRef != null ? s_hgtRef(mm) : null;
                var msk = mm != null && s_mskRef != null ? s_mskRef(mm) : null;
                // The minimap is used only if the biome and height textures exist, can be read on
                // the CPU and have the same width. Otherwise every sample comes from the world
                // generator.
                if (mm != null && bio != null && hgt != null && bio.isReadable && hgt.isReadable &&
                    bio.width == hgt.width)
                {
                    j.Ts = mm.m_textureSize; j.Ps = mm.m_pixelSize;
                    // World position maps to minimap pixel as world / pixelSize + textureSize/2.
                    // For example, with size 2048 and 12 m pixels, x = 120 gives 10 + 1024 = 1034.
                    // The window extends two minimap pixels past the view radius so that bilinear
                    // samples at the edge stay inside it, and clamping keeps it within the
                    // texture.
                    float need = viewR + 2f * j.Ps;
                    int x0 = Mathf.FloorToInt((at.x - need) / j.Ps + j.Ts * 0.5f);
                    int x1 = Mathf.CeilToInt((at.x + need) / j.Ps + j.Ts * 0.5f);
                    int y0 = Mathf.FloorToInt((at.z - need) / j.Ps + j.Ts * 0.5f);
                    int y1 = Mathf.CeilToInt((at.z + need) / j.Ps + j.Ts * 0.5f);
                    x0 = Mathf.Clamp(x0, 0, j.Ts - 1); y0 = Mathf.Clamp(y0, 0, j.Ts - 1);
                    x1 = Mathf.Clamp(x1, 0, j.Ts - 1); y1 = Mathf.Clamp(y1, 0, j.Ts - 1);
                    j.Sx0 = x0; j.Sy0 = y0; j.Sw = x1 - x0 + 1; j.Sh = y1 - y0 + 1;
                    j.SBio = bio.GetPixels(x0, y0, j.Sw, j.Sh);
                    j.SHgt = hgt.GetPixels(x0, y0, j.Sw, j.Sh);
                    j.SMsk = msk != null && msk.isReadable && msk.width == bio.width
                        ? msk.GetPixels(x0, y0, j.Sw, j.Sh) : null;
                    // Colours are read from the minimap's own fields where possible, so that
                    // nearest-colour matching follows its palette. The last two entries are plain
                    // white and blue.
                    j.Pal = new[]
                    {
                        MmColor(mm, "m_meadowsColor", new Color(0.573f, 0.655f, 0.361f)),
                        MmColor(mm, "m_blackforestColor", new Color(0.42f, 0.455f, 0.247f)),
                        MmColor(mm, "m_swampColor", new Color(0.639f, 0.447f, 0.345f)),
                        MmColor(mm, "m_mountainColor", Color.white),
                        MmColor(mm, "m_heathColor", new Color(0.906f, 0.671f, 0.471f)),
                        MmColor(mm, "m_ashlandsColor", new Color(0.69f, 0.192f, 0.192f)),
                        MmColor(mm, "m_deepnorthColor", Color.white),
                        MmColor(mm, "m_mistlandsColor", new Color(0.2f, 0.2f, 0.2f)),
                        Color.white, new Color(0f, 0f, 1f)
                    };
                    // Each palette colour above pairs, by index, with the biome value at the same
                    // position in this array.
                    j.PalBio = new[] { 1, 8, 2, 4, 16, 32, 64, 512, 256, 256 };  // 512 to Mistlands
                    // If the copied biome pixels do not fill the whole window, FromMinimap stays
                    // false and the generator is used instead.
                    j.FromMinimap = j.SBio != null && j.SHgt != null && j.SBio.Length == j.Sw * j.Sh;
                }
            }
            catch (Exception ex) { j.FromMinimap = false; MagiaLog.Site("Norn949.Minimapa", ex); }

            // The shared buffers are reallocated only when the size changes, so a build overwrites
            // the pixels of the previous map in place.
            if (s_px == null || s_px.Length != n * n) s_px = new Color32[n * n];
            if (s_water == null || s_water.Length != n * n) s_water = new byte[n * n];
            s_job = j;
        }

        /// <summary>
        /// Bilinear sample of the red channel at a minimap pixel position, where pixel centres sit
        /// at +0.5. For example, px = 5.7 with Sx0 = 3 gives fx = 2.2, so x = 2 and tx = 0.2.
        /// Clamping to Sw − 1.001 keeps x+1 inside the row, and the Math.Min calls guard the last
        /// index.
        /// </summary>
        private static float SampleR(Color[] a, Job j, float px, float py)
        {
            float fx = Mathf.Clamp(px - j.Sx0 - 0.5f, 0f, j.Sw - 1.001f);
            float fy = Mathf.Clamp(py - j.Sy0 - 0.5f, 0f, j.Sh - 1.001f);
            int x = (int)fx, y = (int)fy;
            float tx = fx - x, ty = fy - y;
            int i = y * j.Sw + x;
            int i1 = Math.Min(i + 1, a.Length - 1), i2 = Math.Min(i + j.Sw, a.Length - 1);
            int i3 = Math.Min(i2 + 1, a.Length - 1);
            float top = a[i].r + (a[i1].r - a[i].r) * tx, bot = a[i2].r + (a[i3].r - a[i2].r) * tx;
            return top + (bot - top) * ty;
        }

        /// <summary>
        /// Same sampling as SampleR, but blends whole colours.
        /// </summary>
        private static Color SampleC(Color[] a, Job j, float px, float py)
        {
            float fx = Mathf.Clamp(px - j.Sx0 - 0.5f, 0f, j.Sw - 1.001f);
            float fy = Mathf.Clamp(py - j.Sy0 - 0.5f, 0f, j.Sh - 1.001f);
            int x = (int)fx, y = (int)fy;
            float tx = fx - x, ty = fy - y;
            int i = y * j.Sw + x;
            int i1 = Math.Min(i + 1, a.Length - 1), i2 = Math.Min(i + j.Sw, a.Length - 1);
            int i3 = Math.Min(i2 + 1, a.Length - 1);
            return Color.Lerp(Color.Lerp(a[i], a[i1], tx), Color.Lerp(a[i2], a[i3], tx), ty);
        }

        /// <summary>
        /// Runs at most once per frame and only while the panel is live. It processes one row per
        /// loop pass until the budget is used up, so a single row can run past 2.5 ms. The Total
        /// stopwatch adds up the time of every frame the job was pumped.
        /// </summary>
        internal static void Pump()
        {
            var j = s_job;
            if (j == null) return;
            if (!PanelLive) return;                                            // 0.39.18: bez widocznego raportu nie ma mapy
            int frame = Time.frameCount;                                       // 0.38.229 jeden napęd mapy na klatkę
            if (frame == s_pumpFrame) return;
            s_pumpFrame = frame; WorkFrames++;
            var sw = Stopwatch.StartNew();
            j.Total.Start();
            try
            {
                int n = j.N;
                while (sw.Elapsed.TotalMilliseconds < BudgetMs)                 // 0.38.949 2,5 ms twardego limitu
                {
                    if (j.Phase == 0)
                    {
                        // Phase 0 covers rows −1 through n and columns −1 through n, filling the
                        // bordered height grid. Border cells get only a height, computed with the
                        // cell-centre formula directly, and keep no biome or forest value.
                        int y = j.Row;
                        for (int x = -1; x <= n; x++)
                        {
                            float wx, wz;
                            if (x >= 0 && y >= 0 && x < n && y < n)
                                MagiaNorn943Rules.PixelToWorld(x, y, n, j.At.x, j.At.z, j.ViewR, out wx, out wz);  // 0.40.947 centrum komórki
                            else
                            {
                                wx = j.At.x + ((x + 0.5f) / n - 0.5f) * 2f * j.ViewR;
                                wz = j.At.z + ((y + 0.5f) / n - 0.5f) * 2f * j.ViewR;
                            }
                            int bio = 0;
                            float hgt = 1f, forest = 1f;
                            // On the minimap path, height is the red channel of the height
                            // texture, and forest defaults to 1 when there is no mask.
                            if (j.FromMinimap)
                            {
                                float px = wx / j.Ps + j.Ts * 0.5f, py = wz / j.Ps + j.Ts * 0.5f;
                                hgt = SampleR(j.SHgt, j, px, py);
                                if (x >= 0 && y >= 0 && x < n && y < n)
                                {
                                    bio = MinimapBiome(SampleC(j.SBio, j, px, py), j.Pal, j.PalBio);
                                    if (bio == 256 && hgt >= j.Water) bio = 64;  // ocean nad poziomem wody
                                    forest = j.SMsk != null ? SampleR(j.SMsk, j, px, py) : 1f;  // 0.40.948
                                }
                            }
                            else
                            {
                                // On the generator path, the height starts at the centre's y, so a
                                // failed generator call leaves a flat value. Each kind of failure
                                // is logged only once.
                                hgt = j.At.y;
                                try { if (j.Wg != null) hgt = j.Wg.GetHeight(wx, wz); }
                                catch (Exception ex) { if (!s_genLog) { s_genLog = true; MagiaLog.Site("Norn943.Generator", ex); } }
                                if (x >= 0 && y >= 0 && x < n && y < n)
                                    try { if (j.Wg != null) bio = (int)j.Wg.GetBiome(wx, wz); }
                                    catch (Exception ex) { if (!s_bioLog) { s_bioLog = true; MagiaLog.Site("Norn943.Biom", ex); } }
                            }
                            j.H[(y + 1) * (n + 2) + (x + 1)] = hgt;
                            if (x >= 0 && y >= 0 && x < n && y < n) { j.Bio[y * n + x] = bio; j.Forest[y * n + x] = forest; }
                        }
                        j.Row++;
                        // Phase 0 ends after row n has been written, that is after n+2 rows.
                        if (j.Row > n) { j.Phase = 1; j.Row = 0; }
                    }
                    else if (j.Phase == 1)
                    {
                        int y = j.Row;
                        var H = j.H;
                        float water = j.Water;
                        MagiaNorn943Rules.TreeShadowOffset(out float ox, out float oz);
                        for (int x = 0; x < n; x++)
                        {
                            int i = y * n + x;
                            // This reads the centre height and its west, east, south and north
                            // neighbours from the bordered grid, where row y+1 and column x+1 is
                            // the pixel itself.
                            float c = H[(y + 1) * (n + 2) + (x + 1)], wg = H[(y + 1) * (n + 2) + x],
                                   eg = H[(y + 1) * (n + 2) + (x + 2)], sg = H[y * (n + 2) + (x + 1)],
                                   ng = H[(y + 2) * (n + 2) + (x + 1)];
                            MagiaNorn943Rules.PixelToWorld(x, y, n, j.At.x, j.At.z, j.ViewR, out float wx, out float wz);  // 0.40.942
                            int bio = j.Bio[i];
                            // Vegetation distance is computed only where the forest value is at
                            // least 0.35; elsewhere 99 serves as a far distance. The shadow
                            // distance uses the same test at a position moved back by the shadow
                            // offset.
                            float dVeg = j.Forest[i] >= 0.35f ? MagiaNorn943Rules.VegDist(wx, wz, bio, c, water) : 99f;
                            float dPiece = j.Pieces.Dist(wx, wz);
                            float dShadow = j.Forest[i] >= 0.35f ? MagiaNorn943Rules.VegDist(wx - ox, wz - oz, bio, c, water) : 99f;
                            MagiaNorn943Rules.PixelDist(c, water, wg, eg, sg, ng, j.Cell, bio, dVeg, dPiece, dShadow,
                                out float r, out float g, out float b);
                            // Each channel is scaled to 0–255, rounded and clamped, so values
                            // outside 0–1 saturate. Alpha is always opaque.
                            s_px[i] = new Color32((byte)Mathf.Clamp(Mathf.RoundToInt(r * 255f), 0, 255),
                                                  (byte)Mathf.Clamp(Mathf.RoundToInt(g * 255f), 0, 255),
                                                  (byte)Mathf.Clamp(Mathf.RoundToInt(b * 255f), 0, 255), 255);
                            s_water[i] = c < water ? (byte)1 : (byte)0;
                        }
                        j.Row++;
                        if (j.Row >= n) { j.Phase = 2; j.Row = 0; }
                    }
                    else if (j.Phase == 2)
                    {
                        // 0.42.218: czerń mgły składa się w tym samym napędzie i tym samym budżecie.
                        try
                        {
                            var mm = Minimap.instance;
                            // If fog data is not ready, Row is set to n, so this phase ends after
                            // this pass and the whole map counts as explored. An exception has the
                            // same effect.
                            if (mm != null && MagiaNorn942Fog.Ready)
                            {
                                int ts = mm.m_textureSize; float ps = mm.m_pixelSize;
                                int y = j.Row;
                                for (int x = 0; x < n; x++)
                                {
                                    MagiaNorn943Rules.PixelToWorld(x, y, n, j.At.x, j.At.z, j.ViewR, out float wx, out float wz);
                                    int mx = Mathf.FloorToInt(wx / ps + ts * 0.5f);
                                    int my = Mathf.FloorToInt(wz / ps + ts * 0.5f);
                                    if (!MagiaNorn942Fog.Explored(mm, mx, my, ts))
                                    { // 0.40.948: ciemność i brak wody w nieodkrytym terenie.
                                        int pi = y * n + x; var cc = s_px[pi];
                                        // Each channel is scaled down to roughly 7%, 6% and 5%.
                                        // For example, r = 200 becomes 200·18/255 = 14. Water is
                                        // cleared so that no sheen shows over unexplored ground.
                                        s_px[pi] = new Color32((byte)(cc.r * 18 / 255), (byte)(cc.g * 16 / 255),
                                                               (byte)(cc.b * 14 / 255), 255);
                                        s_water[pi] = 0;
                                    }
                                }
                            }
                            else j.Row = n;
                        }
                        catch (Exception ex) { j.Row = n; MagiaLog.Site("Norn943.Mgla", ex); }
                        j.Row++;
                        if (j.Row >= n) j.Phase = 3;
                    }
                    else
                    {
                        // Finish runs inside the budgeted loop, and the break ends this frame's
                        // work.
                        Finish(j);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A throw drops the job but records its key, so Get does not start the same
                // failing build again until the key changes.
                s_job = null;
                s_key = j.Key;                          // 0.38.223: nie powtarzaj tej samej budowy co klatkę
                MagiaLog.Site("Norn943.Mapa", ex);
                Info = "błąd składania";
            }
            finally { j.Total.Stop(); }
        }

        /// <summary>
        /// Reuses the textures unless the size changes, in which case the old ones are destroyed
        /// before new ones are made. The result fields (position, radius, key and time) are set
        /// only here, so a build that never finishes leaves the previous map in place.
        /// </summary>
        private static void Finish(Job j)
        {
            int n = j.N;
            if (s_tex == null || s_tex.width != n)
            {
                if (s_tex != null) Object.Destroy(s_tex);
                s_tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
                s_tex.filterMode = FilterMode.Bilinear;     // 0.38.949 płynniejsze warstwice
                s_tex.wrapMode = TextureWrapMode.Clamp;
                s_tex.name = "MR_StolNornMapa943";
            }
            s_tex.SetPixels32(s_px);
            s_tex.Apply(false, false);

            // 0.38.949: pas wody z alfą połysku zamiast rysowania całej płaskiej płaszczyzny.
            if (s_waterTex == null || s_waterTex.width != n)     // 0.38.949
            {
                if (s_waterTex != null) Object.Destroy(s_waterTex);
                s_waterTex = new Texture2D(n, n, TextureFormat.RGBA32, false);
                s_waterTex.filterMode = FilterMode.Bilinear;
                s_waterTex.wrapMode = TextureWrapMode.Clamp;
                s_waterTex.name = "MR_StolNornWoda949";
            }
            var water = new Color32[n * n];
            for (int i = 0; i < water.Length; i++)
            {
                // Dry pixels are fully transparent. Water pixels get a light blue tint with a
                // per-pixel alpha from WaterSheenAlpha.
                if (s_water[i] == 0) water[i] = new Color32(255, 255, 255, 0);
                else
                {
                    int x = i % n, y = i / n;
                    byte ga = MagiaRules949.WaterSheenAlpha(x, y);
                    water[i] = new Color32(200, 225, 255, ga);
                }
            }
            s_waterTex.SetPixels32(water);
            s_waterTex.Apply(false, false);

            // The finished pixels are copied into s_base, so that later edits to s_px by a new
            // build do not change that copy.
            if (s_base == null || s_base.Length != s_px.Length) s_base = new Color32[s_px.Length];
            Array.Copy(s_px, s_base, s_px.Length);
            s_at = j.At; s_viewR = j.ViewR; s_key = j.Key;
            s_builtAt = Time.time;                                 // 0.38.228 górki stygną po świeżej mapie
            Version++;                                             // 0.38.235 nowe piksele dla filtrów/lupy
            s_job = null;
            Info = n + " px, " + j.ViewR.ToString("0") + " m, teren " +
                   (j.FromMinimap ? "minimapa gry" : "generator") + ", budowle " + j.PieceN;
            // The build summary is logged only for the first map built.
            if (!s_slowLog) { s_slowLog = true; MagiaRunicznaPlugin.Log?.LogInfo("0.40.949: mapa Stołu Norn złożona przy otwartym panelu (" + Info + ", CPU " + j.Total.ElapsedMilliseconds + " ms po ≤" + BudgetMs.ToString("0.0", CultureInfo.InvariantCulture) + " ms na klatkę)"); }
        }

        /// <summary>
        /// Alpha swings between 0.2 and 0.9, and the UV offset drifts within ±0.0025. Each axis
        /// uses a different frequency, so the movement does not repeat in step.
        /// </summary>
        internal static void TickWater(float time, out float alpha, out Vector2 uv)
        {                                                                      // 0.38.949
            alpha = 0.55f + 0.35f * Mathf.Sin(time * 0.9f);
            uv = new Vector2(0.0025f * Mathf.Sin(time * 0.55f), 0.0025f * Mathf.Cos(time * 0.42f));
        }

        /// <summary>
        /// Clamps an int to the byte range 0–255.
        /// </summary>
        private static byte B(int v) { return (byte)(v < 0 ? 0 : (v > 255 ? 255 : v)); }

        /// <summary>
        /// Resetting scale and offset makes the material show the whole texture exactly once,
        /// whatever values it had before.
        /// </summary>
        internal static void ApplyTo(Material m, Texture tex)
        {
            if (m == null || tex == null) return;
            m.mainTexture = tex;
            m.mainTextureScale = Vector2.one;
            m.mainTextureOffset = Vector2.zero;
        }
    }
}
