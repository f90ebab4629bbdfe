/*
 * Decorates item icons that carry a rune with a red rune glyph and a dark outline in the
 * lower-right corner. A Harmony postfix on ItemData.GetIcon finds the rune with RuneOf and returns
 * a cached badged sprite, keyed by base sprite instance and rune. When rasterizing is not allowed
 * at that moment, the request is queued in s_pending; Tick bakes at most four per call, so a later
 * GetIcon finds the cache entry. Make copies the icon pixels through a RenderTexture and flips the
 * rows to top-first order, and Compose draws the glyph into them as distance-based strokes.
 * BadgedCopy, GlyphTexture and WithBadge reuse the same drawing, and Smoke and FlowSmoke
 * self-check the pipeline.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna {
    // Ozdoba ikony przedmiotu z runą: czerwony znak runy z czarnym obrysem
    // dokładany w prawym dolnym rogu zwykłej ikony, bez zmiany jej reszty.
    internal static class MagiaItemBadge {
        /// <summary>
        /// Badge side as a fraction of the icon side; RightFrac and BottomFrac place the badge's
        /// right and bottom edges. For side 128 that gives size 26.368, right edge 122.88 and
        /// bottom edge 110.08.
        /// </summary>
        internal const float MaxSizeFrac = 0.206f;
        internal const float RightFrac = 0.96f;
        internal const float BottomFrac = 0.86f;
        /// <summary>
        /// Minimum side of a baked icon, so small icons are upscaled before the glyph is drawn; a
        /// 64-px icon is baked at 128.
        /// </summary>
        private const int MinSide = 128;
        /// <summary>
        /// Set by any exception in Postfix; from then on Postfix and Tick return at once.
        /// </summary>
        private static bool s_failed;
        /// <summary>
        /// Make names baked textures and sprites with this prefix so that IsBaked recognizes them;
        /// the two must stay in step.
        /// </summary>
        internal const string BakedPrefix = "MR_IkonaZRuna";
        internal static readonly Color32 Red = new Color32(236, 38, 34, 255);
        internal static readonly Color32 Outline = new Color32(14, 2, 2, 255);
        /// <summary>
        /// Baked sprites keyed by (base sprite instance ID &lt;&lt; 8) | rune; shared by Postfix,
        /// Bake and WithBadge.
        /// </summary>
        private static readonly Dictionary<long, Sprite> s_cache = new Dictionary<long, Sprite>();
        /// <summary>
        /// Deferred bake requests under the same key, holding base icon and rune until Tick runs.
        /// </summary>
        private static readonly Dictionary<long, KeyValuePair<Sprite, int>> s_pending = new Dictionary<long, KeyValuePair<Sprite, int>>();
        /// <summary>
        /// Bake attempts per key, counted before Make runs, so MayRetry caps failing and throwing
        /// attempts alike.
        /// </summary>
        private static readonly Dictionary<long, int> s_tries = new Dictionary<long, int>();
        /// <summary>
        /// Reused scratch list of keys handled in one Tick, so they can be removed after
        /// enumeration ends.
        /// </summary>
        private static readonly List<long> s_done857 = new List<long>(8);
        /// <summary>
        /// Diagnostic counters: distinct requests queued, copies refused, icons baked through Bake.
        /// </summary>
        internal static int Deferred;
        internal static int Rejected;
        internal static int Baked;
        // Reguły decyzji – w MagiaIconRules604; tu wyłącznie montaż.
        internal static bool CanBakeNow(bool inGui) {
            return MagiaIconRules604.CanBakeNow(inGui);
        }
        internal static bool BaseOk(int opaque, int total) {
            return MagiaIconRules604.BaseOk(opaque, total);
        }
        // Ozdobione ikony rozpoznawane po prefiksie nazwy.
        internal static bool IsBaked(Sprite s) {
            return s != null && s.name != null && s.name.StartsWith(BakedPrefix, StringComparison.Ordinal);
        }

        // Do 4 bake'ów w klatce; reszta czeka w kolejce.
        internal static void Tick() {
            if (s_pending.Count == 0 || s_failed) {
                return;
            }
            // Every entry visited is removed afterwards, including ones whose Bake threw or
            // returned null; a later GetIcon queues them again if the cache still lacks them, and
            // s_tries limits how often that repeats.
            int sum857 = 0;
            List<long> d857 = s_done857;
            d857.Clear();
            foreach (KeyValuePair<long, KeyValuePair<Sprite, int>> p in s_pending) {
                d857.Add(p.Key);
                try {
                    // The result is discarded here; it lands in s_cache, where the next GetIcon
                    // call picks it up.
                    Bake(p.Key, p.Value.Key, p.Value.Value);
                } catch (Exception e) {
                    MagiaLog.Site("MagiaItemBadge.Tick", e);
                }
                if (++sum857 >= 4) {
                    break;
                }
            }
            // Removal waits until after the loop because changing a Dictionary while enumerating
            // it throws.
            foreach (long k in d857) {
                s_pending.Remove(k);
            }
        }

        // Bake + wpis do cache pod kluczem wyliczonym przez wywołującego.
        private static Sprite Bake(long key, Sprite baseIcon, int r) {
            if (baseIcon == null) {
                return null;
            }
            Sprite hit;
            // A cached hit returns without counting another attempt.
            if (s_cache.TryGetValue(key, out hit) && hit != null) {
                return hit;
            }
            int t;
            s_tries.TryGetValue(key, out t);
            // Once MayRetry refuses, this key keeps returning null and Postfix leaves the plain
            // icon.
            if (!MagiaIconRules604.MayRetry(t)) {
                return null;
            }
            s_tries[key] = t + 1;
            Sprite made = Make(baseIcon, r);
            if (made != null) {
                // Only successes are cached; a null result leaves the key open for another attempt
                // until MayRetry refuses.
                s_cache[key] = made;
                Baked++;
            }
            return made;
        }

        /// <summary>
        /// Patches ItemData.GetIcon with Postfix at the lowest priority, so it runs after other
        /// postfixes and badges whatever icon they chose. A missing method or a patching exception
        /// only logs a warning and leaves icons unchanged.
        /// </summary>
        public static void Apply(Harmony harmony) {
            try {
                MethodInfo orig = AccessTools.Method(typeof(ItemDrop.ItemData), "GetIcon");
                if (orig == null) {
                    MagiaRunicznaPlugin.Log.LogWarning("MagiaItemBadge: brak ItemData.GetIcon.");
                    return;
                }
                harmony.Patch(orig,
                    postfix: new HarmonyMethod(typeof(MagiaItemBadge), "Postfix") { priority = Priority.Last });
            } catch (Exception e) {
                MagiaRunicznaPlugin.Log.LogWarning("MagiaItemBadge pominięty: " + e.Message);
            }
        }

        // Źródło runy przedmiotu. -1 gdy przedmiot nie ma co ozdobić:
        // amulet (indeks runy w mr_amulet_runa),
        // przedmiot zaklinalny (indeks w MR_Ench_Rune).
        internal static int RuneFromData(Dictionary<string, string> data, bool isAmulet, bool enchantable) {
            if (data == null) return -1;
            // The amulet key takes precedence; an item that is neither an amulet nor enchantable
            // has no key and yields -1. Example: {"MR_Ench_Rune":"8"} on an enchantable item gives
            // 8, while "99" or "x" gives -1.
            string key = isAmulet ? "mr_amulet_runa"
                      : enchantable ? "MR_Ench_Rune" : null;
            string raw;
            int r;
            if (key == null || !data.TryGetValue(key, out raw)
                || !int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out r)) return -1;
            // Valid rune indices are 0..23, the same range Compose accepts.
            return r >= 0 && r < 24 ? r : -1;
        }

        internal static int RuneOf(ItemDrop.ItemData it) {
            // Items without custom data never get a badge, ward-stone items included.
            if (it == null || it.m_shared == null || it.m_customData == null || it.m_customData.Count == 0) return -1;
            // Przedmiot ze Słupa Straży ma własne źródło runy.
            if (MagiaWardStone.IsOurs(it)) {
                // A ward-stone item whose own rune is negative falls through to the custom-data
                // keys.
                int wr = MagiaWardStone.RuneOf(it);
                if (wr >= 0) return wr;
            }
            bool isAmulet = MagiaAmulet.IsAmulet(it);
            // The enchantable source only counts for non-amulets whose MagiaEnchant.Scope is
            // nonzero.
            return RuneFromData(it.m_customData, isAmulet,
                   !isAmulet && MagiaEnchant.Scope(it) != 0);
        }

        /// <summary>
        /// Swaps GetIcon's result for the badged sprite, baking immediately when allowed and
        /// otherwise queuing the request and returning the plain icon for now.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData __instance, ref Sprite __result) {
            try {
                if (s_failed || __result == null) return;
                int r = RuneOf(__instance);
                if (r < 0) return;                           // bez runy – ikona zostaje
                // Example: instance ID 1000 and rune 5 give 1000*256 + 5 = 256005; a rune below 24
                // fits in the low 8 bits, so different runes on one icon never share a key.
                long key = ((long)__result.GetInstanceID() << 8) | (uint)r;
                Sprite hit;
                if (s_cache.TryGetValue(key, out hit) && hit != null) {
                    __result = hit;                          // bez przeliczania runy
                    return;
                }
                // Event.current is non-null while Unity's IMGUI is handling an event; FlowSmoke
                // expects CanBakeNow to refuse baking in that case and allow it otherwise.
                if (!CanBakeNow(Event.current != null)) {
                    // Rasteryzacja nie teraz: runa trafia do kolejki i
                    // ikona domyka się przy kolejnej klatce.
                    if (!s_pending.ContainsKey(key)) {
                        s_pending[key] = new KeyValuePair<Sprite, int>(__result, r);
                        Deferred++;
                    }
                    return;
                }
                // When Bake returns null (no texture, refused copy, attempts used up), the
                // unbadged icon stays.
                Sprite made = Bake(key, __result, r);
                if (made != null) {
                    __result = made;
                }
            } catch (Exception e) {
                // Any failure disables badging entirely, so one broken path cannot throw on every
                // icon draw.
                s_failed = true;
                MagiaLog.Site("MagiaItemBadge.Postfix", e);
            }
        }

        // ---- Wspólny kształt i nakładka ikony ----
        // Środek i wielkość odznaki w pikselach boku side.
        internal static void Layout(int side, out float cx, out float cy, out float size) {
            // Each centre is the right or bottom edge minus half the size, with y measured from
            // the top. For side 128: size 26.368, cx = 122.88 - 13.184 = 109.696, cy = 110.08 -
            // 13.184 = 96.896.
            size = side * MaxSizeFrac;
            cx = side * RightFrac - size * 0.5f;
            cy = side * BottomFrac - size * 0.5f;
        }
        // px to odwrócone wiersze (indeks 0 = górny wiersz).
        // Zwraca bbox zmienionych pikseli (x0..x1, y0..y1); gdy brak – x1 < 0.
        internal static bool Compose(Color32[] px, int side, int rune, out int x0, out int y0, out int x1, out int y1) {
            // Uses Layout's placement; px must hold side*side pixels, top row first.
            float cx, cy, s;
            Layout(side, out cx, out cy, out s);
            return Compose(px, side, rune, cx, cy, s, out x0, out y0, out x1, out y1);
        }

        /// <summary>
        /// Draws the glyph as antialiased thick line segments. Each pixel near the badge square
        /// gets its distance to the nearest stroke, an outline layer reaching fine pixels beyond
        /// the stroke radius is blended over the background, and then the red stroke over that.
        /// Returns false for an out-of-range rune, an empty glyph or no changed pixel; the box
        /// covers pixels whose outline coverage exceeds 0.004.
        /// </summary>
        internal static bool Compose(Color32[] px, int side, int rune, float cx, float cy, float size,
                                   out int x0, out int y0, out int x1, out int y1) {
            float[][] st;
            float minX, minY, maxX, maxY, w, h, k, fine;
            List<Vector2> a, b;
            float pad;
            int colMin, colMax, rowMin, rowMax;
            x0 = y0 = x1 = y1 = 0;
            if (rune < 0 || rune >= 24) {
                return false;                            // brak ozdoby
            }
            // Each stroke is a flat array of x,y pairs forming a polyline.
            st = MagiaRuneGlyphs.Strokes[rune];
            // Granice kształtu w jednostkach glifu.
            minX = 9f; maxX = -9f; minY = 9f; maxY = -9f;
            foreach (float[] pth in st) {
                // The i + 1 bound skips a trailing unpaired value.
                for (int i = 0; i + 1 < pth.Length; i += 2) {
                    minX = Mathf.Min(minX, pth[i]);     maxX = Mathf.Max(maxX, pth[i]);
                    minY = Mathf.Min(minY, pth[i + 1]); maxY = Mathf.Max(maxY, pth[i + 1]);
                }
            }
            w = maxX - minX; h = maxY - minY;
            if (w < 0.0001f && h < 0.0001f) return false; // pusty glif
            // The stroke radius fr grows with badge size but never drops below 1.2 px, about 1.916
            // for size 26.368. k scales the larger glyph extent to the badge size minus one radius
            // at each end, so the strokes stay inside the badge square.
            float fr = Mathf.Max(1.2f, size * 0.085f / 1.17f);
            k = (size - 2f * fr) / Mathf.Max(w, h);
            // Outline width beyond the stroke, at least 1.4 px; 1.408 at side 128.
            fine = Mathf.Max(1.4f, side * 0.011f);
            // Przesunięcie glifu tak, by jego środek wypadł w (cx, cy).
            float baseX = cx - (minX + w * 0.5f) * k;
            // Glyph y grows upward while pixel rows grow downward, hence the plus here and the
            // minus when points are mapped, which puts the glyph centre exactly at cy.
            float baseY = cy + (minY + h * 0.5f) * k;
            // Bufory segmentów.
            a = new List<Vector2>();
            b = new List<Vector2>();
            foreach (float[] pth in st) {
                // Consecutive points become segments a[i]→b[i]; the i + 3 bound stops at the last
                // full pair.
                for (int i = 0; i + 3 < pth.Length; i += 2) {
                    a.Add(new Vector2(baseX + pth[i] * k, baseY - pth[i + 1] * k));
                    b.Add(new Vector2(baseX + pth[i + 2] * k, baseY - pth[i + 3] * k));
                }
            }
            // Zakres pikseli do sprawdzenia.
            pad = fr + fine + 2f;
            colMin = Mathf.Max(0, Mathf.FloorToInt(cx - size * 0.5f - pad));
            colMax = Mathf.Min(side - 1, Mathf.CeilToInt(cx + size * 0.5f + pad));
            rowMin = Mathf.Max(0, Mathf.FloorToInt(cy - size * 0.5f - pad));
            rowMax = Mathf.Min(side - 1, Mathf.CeilToInt(cy + size * 0.5f + pad));
            // The box starts inverted so any drawn pixel shrinks it, and x1 stays -1 when nothing
            // is drawn.
            x0 = side; y0 = side; x1 = -1; y1 = -1;
            for (int row = rowMin; row <= rowMax; row++) {
                for (int col = colMin; col <= colMax; col++) {
                    Vector2 q = new Vector2(col + 0.5f, row + 0.5f);
                    float d = 1e9f;
                    // Odległość do najbliższego odcinka.
                    for (int sIdx = 0; sIdx < a.Count; sIdx++) {
                        Vector2 va = a[sIdx];
                        Vector2 dxy = b[sIdx] - va;
                        // The projection parameter is clamped to the segment, and the max guard
                        // keeps zero-length segments (dots) from dividing by zero.
                        float t = Mathf.Clamp01(Vector2.Dot(q - va, dxy) / Mathf.Max(1e-6f, dxy.sqrMagnitude));
                        d = Mathf.Min(d, Vector2.Distance(q, va + dxy * t));
                    }
                    // Coverage falls from 1 to 0 over one pixel around the radius: d = fr gives
                    // 0.5, and d = fr + 0.5 gives 0.
                    float cov = Mathf.Clamp01(fr - d + 0.5f);
                    float outC = Mathf.Clamp01(fr + fine - d + 0.5f);
                    // Pixels beyond the outline's reach keep their colour.
                    if (outC <= 0.001f) continue;
                    // Czarny obrys na tle, potem czerwony kanał na obrysie.
                    Color32 t4 = px[row * side + col];
                    Color bg = new Color(t4.r / 255f, t4.g / 255f, t4.b / 255f, t4.a / 255f);
                    Color ola = new Color(Outline.r / 255f, Outline.g / 255f, Outline.b / 255f, 1f);
                    // Straight-alpha "over" blending: the outline goes down at up to 95% opacity
                    // over the existing pixel, then red at the stroke coverage over the result. A
                    // fully transparent pixel inside the stroke ends as pure red with alpha 1.
                    float A = outC * 0.95f;
                    float Aout = A + bg.a * (1f - A);
                    Color over1 = Aout > 0f ? (ola * A + bg * bg.a * (1f - A)) / Aout : ola;
                    over1.a = Aout;
                    Color red = new Color(Red.r / 255f, Red.g / 255f, Red.b / 255f, 1f);
                    float B = cov;
                    float A2 = B + over1.a * (1f - B);
                    Color over2 = A2 > 0f ? (red * B + over1 * over1.a * (1f - B)) / A2 : red;
                    over2.a = A2;
                    // The implicit Color to Color32 conversion rounds each channel to a byte.
                    px[row * side + col] = over2;
                    if (outC > 0.004f) {
                        if (col < x0) x0 = col; if (col > x1) x1 = col;
                        if (row < y0) y0 = row; if (row > y1) y1 = row;
                    }
                }
            }
            return x1 >= 0;
        }

        // Ikona z odznaką dla danej ikony bazowej i runy; wspólny cache z postfixem.
        internal static Sprite WithBadge(Sprite baseIcon, int rune) {
            // A negative rune or null icon returns the input unchanged. Unlike Bake, this skips
            // the attempt limit and the Baked counter, and on failure it returns the plain icon
            // rather than null.
            if (baseIcon == null || rune < 0) return baseIcon;
            // Same key layout as Postfix, so either path can reuse the other's sprite.
            long key = ((long)baseIcon.GetInstanceID() << 8) | (uint)rune;
            Sprite hit;
            if (s_cache.TryGetValue(key, out hit) && hit != null) return hit;
            Sprite made = Make(baseIcon, rune);
            if (made != null) { s_cache[key] = made; return made; }
            return baseIcon;
        }

        // Kopia kwadratowej tekstury z odznaką runy.
        internal static Texture2D BadgedCopy(Texture2D src, int rune) {
            // Returns null for a null or non-square texture. GetPixels32 needs a CPU-readable
            // texture and gives the bottom row first, so the rows are flipped for Compose and
            // flipped back before upload. An invalid rune yields an undecorated copy.
            if (src == null) return null;
            int n = src.width;
            int mm = src.height;
            if (n != mm) return null;
            Color32[] raw = src.GetPixels32();
            Color32[] px = new Color32[raw.Length];
            int row;
            for (row = 0; row < mm; row++) {
                Array.Copy(raw, row * n, px, (mm - 1 - row) * n, n);
            }
            int x0, y0, x1, y1;
            Compose(px, n, rune, out x0, out y0, out x1, out y1);
            for (int j = 0; j < mm; j++) {
                Array.Copy(px, (mm - 1 - j) * n, raw, j * n, n);
            }
            // The new texture is separate from src; HideAndDontSave keeps it from being saved with
            // or unloaded by scenes.
            Texture2D tex = new Texture2D(n, mm, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.name = "MR_TeksturaZRuna_" + rune;
            tex.SetPixels32(raw);
            tex.Apply(false, false);
            return tex;
        }

        // Sam znak runy na pustej teksturze.
        internal static Texture2D GlyphTexture(int rune, int side, float fill) {
            // Starts from an all-transparent buffer, so the result holds only the glyph and its
            // outline, centred at fill×side size.
            Color32[] raw = new Color32[side * side];
            float s = side * fill;
            int x0, y0, x1, y1;
            // Null when Compose draws nothing, for example a rune outside 0..23.
            if (!Compose(raw, side, rune, side * 0.5f, side * 0.5f, s, out x0, out y0, out x1, out y1)) return null;
            Color32[] px = new Color32[raw.Length];
            for (int row = 0; row < side; row++) {
                // Converts the top-first buffer to the bottom-first order that SetPixels32
                // expects.
                Array.Copy(raw, (side - 1 - row) * side, px, row * side, side);
            }
            Texture2D tex = new Texture2D(side, side, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.name = "MR_ZnakRuny_" + rune;
            tex.SetPixels32(px);
            tex.Apply(false, false);
            return tex;
        }

        // Kopiuje ikonę przez RenderTexture (także z atlasu) i dokłada odznakę.
        private static Sprite Make(Sprite baseIcon, int rune) {
            // Returns null when the sprite has no texture, is packed in a tight or rotated mode,
            // has inconsistent mesh data, or when BaseOk judges the copy empty. Copying through a
            // GPU blit also covers textures that are not CPU-readable.
            Texture2D tx = baseIcon.texture;
            if (tx == null) {
                return null;
            }
            Rect r = baseIcon.rect;
            // The output side n is at least MinSide and at least the sprite rect's longer side.
            int n = Mathf.Max(MinSide, Mathf.Max(Mathf.RoundToInt(r.width), Mathf.RoundToInt(r.height)));
            bool packed = false;
            try {
                // Reading packed is guarded; a throw is logged and treated as not packed.
                packed = baseIcon.packed;
            } catch (Exception e) {
                MagiaLog.Site("MagiaItemBadge#L227", e);
                packed = false;
            }
            Rect srcr = r;
            Vector2 off = Vector2.zero;
            if (packed) {
                // Only rectangle-packed, unrotated sprites map to an axis-aligned UV box that one
                // Blit can copy.
                if (baseIcon.packingMode != SpritePackingMode.Rectangle
                    || baseIcon.packingRotation != SpritePackingRotation.None) {
                    Rejected++;
                    return null;
                }
                // Sprite z wnętrza wspólnego atlasu: UV razem z wierzchołkami.
                Vector2[] uv = baseIcon.uv;
                Vector2[] verts = baseIcon.vertices;
                if (uv == null || verts == null || uv.Length == 0 || verts.Length != uv.Length) {
                    Rejected++;
                    return null;
                }
                Vector2 uvMin = uv[0], uvMax = uv[0], vMin = verts[0], vMax = verts[0];
                for (int qi = 1; qi < uv.Length; qi++) {
                    uvMin = Vector2.Min(uvMin, uv[qi]); uvMax = Vector2.Max(uvMax, uv[qi]);
                    vMin = Vector2.Min(vMin, verts[qi]); vMax = Vector2.Max(vMax, verts[qi]);
                }
                // srcr is the mesh's UV bounding box converted to texel coordinates in the atlas.
                srcr = new Rect(uvMin.x * tx.width, uvMin.y * tx.height,
                                (uvMax.x - uvMin.x) * tx.width, (uvMax.y - uvMin.y) * tx.height);
                float ppu = baseIcon.pixelsPerUnit;
                // Vertices are in units relative to the pivot; multiplying by pixelsPerUnit and
                // adding the pixel pivot gives the offset of the mesh's lower-left corner inside
                // the sprite rect.
                float ex = vMin.x * ppu + baseIcon.pivot.x, ey = vMin.y * ppu + baseIcon.pivot.y;
                off = new Vector2(ex, ey);
            }
            // Kwadrat źródła: wpisany centralnie, skalowanie px/px.
            float sc = (float)n / Mathf.Max(1f, Mathf.Max(r.width, r.height));
            int sw = packed ? Mathf.Clamp(Mathf.RoundToInt(srcr.width * sc), 1, n) : n;
            int sh = packed ? Mathf.Clamp(Mathf.RoundToInt(srcr.height * sc), 1, n) : n;
            int sx = packed ? Mathf.Clamp(Mathf.RoundToInt(off.x * sc + (n - r.width * sc) * 0.5f), 0, n - sw) : 0;
            int sy = packed ? Mathf.Clamp(Mathf.RoundToInt(off.y * sc + (n - r.height * sc) * 0.5f), 0, n - sh) : 0;

            RenderTexture rt = RenderTexture.GetTemporary(sw, sh, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB);
            RenderTexture prev = RenderTexture.active;
            Texture2D outTex;
            try {
                // Blit scale and offset are in UV units; they select srcr from the source texture
                // and stretch it over rt.
                Graphics.Blit(tx, rt, new Vector2(srcr.width / tx.width, srcr.height / tx.height),
                    new Vector2(srcr.x / tx.width, srcr.y / tx.height));
                // ReadPixels reads from the active RenderTexture, so rt is made active here;
                // finally restores the previous one and releases the temporary texture, even when
                // an exception is thrown.
                RenderTexture.active = rt;
                outTex = new Texture2D(n, n, TextureFormat.RGBA32, false);
                // Całe wyjście wyczyszczone, by nie zostały piksele sąsiada z atlasu.
                if (packed) {
                    outTex.SetPixels32(new Color32[n * n]);
                }
                // The sw×sh block lands at (sx, sy), measured from the texture's bottom-left
                // corner.
                outTex.ReadPixels(new Rect(0f, 0f, sw, sh), sx, sy);
            } finally {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
            Color32[] raw = outTex.GetPixels32();
            int opaque = 0;
            int fi737;
            // Pixels with alpha above 8 count as opaque, and BaseOk judges from that count whether
            // the copy is blank; FlowSmoke expects 0 of 16384 to fail and 400 to pass.
            for (fi737 = 0; fi737 < raw.Length; fi737++) { if (raw[fi737].a > 8) opaque++; }
            if (!BaseOk(opaque, raw.Length)) {
                Rejected++;
                // The refused texture is destroyed here, and only the first five refusals are
                // logged.
                UnityEngine.Object.Destroy(outTex);
                if (Rejected <= 5 && MagiaRunicznaPlugin.Log != null)
                    MagiaRunicznaPlugin.Log.LogWarning("Ikona z runą (0.40.604): pusta kopia „" + baseIcon.name
                        + "” – zostaje zwykła ikona z nakładką runy");
                return null;
            }
            Color32[] buf = new Color32[raw.Length];
            // Same row flip as in BadgedCopy, around Compose.
            for (int row = 0; row < n; row++) {
                Array.Copy(raw, row * n, buf, (n - 1 - row) * n, n);
            }
            int qx0, qy0, qx1, qy1;
            Compose(buf, n, rune, out qx0, out qy0, out qx1, out qy1);
            for (int j = 0; j < n; j++) {
                Array.Copy(buf, (n - 1 - j) * n, raw, j * n, n);
            }
            outTex.SetPixels32(raw);
            // The name starts with BakedPrefix, so IsBaked recognizes the result.
            outTex.name = "MR_IkonaZRuna_" + baseIcon.name + "_" + rune;
            outTex.hideFlags = HideFlags.HideAndDontSave;
            outTex.wrapMode = TextureWrapMode.Clamp;
            outTex.filterMode = FilterMode.Bilinear;
            outTex.Apply(false, false);
            // Pixels per unit of 100*n over the rect's longer side keeps the original pixel size
            // at 100 units: a 64-px icon becomes n 128 at 200 ppu, still 0.64 units wide.
            Sprite ns = Sprite.Create(outTex, new Rect(0f, 0f, n, n), new Vector2(0.5f, 0.5f),
                100f * n / Mathf.Max(1f, Mathf.Max(r.width, r.height)), 0u, SpriteMeshType.FullRect);
            ns.name = outTex.name;
            return ns;
        }

        // Udział nieprzezroczystych pikseli ikony poza obszarem odznaki.
        // Zwraca ułamek lub -1 dla tekstury nieczytelnej albo niekwadratowej.
        internal static float BodyFrac(Sprite s) {
            // Counts pixels with alpha above 8 outside a square around the badge, widened by 3% of
            // the side on each edge, to tell whether a baked icon kept its picture. At n 128, half
            // is 13.184 + 3.84 = 17.024 around (109.696, 96.896).
            if (s == null || s.texture == null || !s.texture.isReadable) {
                return -1f;
            }
            Texture2D tx = s.texture;
            int n = tx.width;
            if (tx.height != n) {
                return -1f;
            }
            float cx, cy, glyphS;
            Layout(n, out cx, out cy, out glyphS);        // w pikselach (0..n)
            float half = glyphS * 0.5f + n * 0.03f;          // połowa boku kwadratu glifu z marginesem
            Color32[] raw = tx.GetPixels32();
            int body = 0, tot = 0;
            for (int p = 0; p < n; p++) {
                for (int q = 0; q < n; q++) {
                    float sprX = q + 0.5f;
                    // Texture row p counts from the bottom, so it is turned into the top-based y
                    // that Layout uses.
                    float sprY = (n - 1 - p) + 0.5f;       // wiersz tekstury liczony od góry
                    if (Mathf.Abs(sprX - cx) < half && Mathf.Abs(sprY - cy) < half) {
                        continue;                             // obszar odznaki się nie liczy
                    }
                    tot++;
                    if (raw[p * n + q].a > 8) {
                        body++;
                    }
                }
            }
            if (tot <= 0) {
                return -1f;
            }
            return (float)body / tot;
        }

        // Test przepływu: przedmiot z runą, zapis/odczyt, plecak i ikona.
        // Zwraca wynik i tekst werdyktu.
        internal static bool FlowSmoke(out string why) {
            // For each source entry (the empty one goes through MagiaAmulet.Build), it builds an
            // item with rune idx and round-trips its data. It then checks RuneOf, adding to a 4×2
            // inventory, refusal by a full 1×1 inventory, and GetIcon under a temporary Event.
            // After Tick it calls GetIcon again; a baked icon must keep at least 3% opaque body.
            // Problems are appended to why rather than stopping the run.
            why = "";
            ObjectDB db = ObjectDB.instance;
            if (db == null) {
                why = "brak ObjectDB";
                return false;
            }
            StringBuilder ms = new StringBuilder();
            bool allOk = true;
            string[] srcs = new string[] { "" };
            string[] lbls = new string[] { "biżuteria" };
            for (int i = 0; i < srcs.Length; i++) {
                bool ok = true;
                string note = "";
                try {
                    // Entry 0 uses rune 3; further entries would step by 5 within 0..23.
                    int idx = (3 + i * 5) % 24;
                    ItemDrop.ItemData item, loaded;
                    string custom;
                    int grun;
                    if (srcs[i].Length == 0) {
                        grun = 0;
                        item = MagiaAmulet.Build(idx, "", 0f, grun);
                        custom = MagiaEnchantLevels.PackNew(idx);
                        loaded = MagiaAmulet.Build(idx, "", 7f, grun);
                        if (loaded != null) MagiaEnchantLevels.Unpack(loaded, custom);
                    } else {
                        grun = 2;
                        GameObject pref = db.GetItemPrefab(srcs[i]);
                        ItemDrop dropC = pref != null ? pref.GetComponent<ItemDrop>() : null;
                        if (dropC == null) { ms.Append(lbls[i]).Append(": brak ").Append(srcs[i]).Append("; "); allOk = false; continue; }
                        item = dropC.m_itemData.Clone();
                        item.m_dropPrefab = pref;
                        custom = MagiaEnchant.Serialize(item);
                        ItemDrop.ItemData tmp = MagiaEnchant.Deserialize(custom);
                        MagiaEnchant.Engrave(tmp, idx);
                        custom = MagiaEnchant.Serialize(tmp);
                        loaded = MagiaEnchant.Deserialize(custom);
                        if (loaded != null) { loaded.m_equipped = false; MagiaEnchant.SetCharge(loaded, 7f); }
                    }
                    if (loaded == null) {
                        note = "nie odtworzono";
                        ok = false;
                    } else {
                        if (RuneOf(loaded) != idx) {
                            note = note + "runa " + RuneOf(loaded) + "≠" + idx + " ";
                            ok = false;
                        }
                        Inventory bp = new Inventory("mr_smoke604", null, 4, 2);
                        if (!(bp.CanAddItem(loaded, 1) && bp.AddItem(loaded) && bp.ContainsItem(loaded))) {
                            note += "nie trafił do plecaka ";
                            ok = false;
                        }
                        Inventory full = new Inventory("mr_smoke604p", null, 1, 1);
                        full.AddItem(item.Clone());
                        if (full.CanAddItem(loaded.Clone(), 1)) {
                            note += "pełny plecak przyjmuje? ";
                            ok = false;
                        }
                        // Setting a temporary Event makes GetIcon take the in-GUI path, and
                        // finally restores the real one.
                        Event prev = Event.current;
                        Sprite ic;
                        try {
                            Event.current = new Event();
                            ic = loaded.GetIcon();
                        } finally { Event.current = prev; }
                        if (ic == null || ic.texture == null) {
                            note += "w OnGUI brak ikony ";
                            ok = false;
                        } else if (!IsBaked(ic) && loaded.m_shared.m_icons != null
                                   && loaded.m_shared.m_icons.Length > 0
                                   && ic != loaded.m_shared.m_icons[Mathf.Clamp(loaded.m_variant, 0, loaded.m_shared.m_icons.Length - 1)]
                                   && grun == 2) {
                            note += "w OnGUI obca ikona ";
                            ok = false;
                        }
                        Tick();
                        Sprite ico = loaded.GetIcon();
                        float body = BodyFrac(ico);
                        note = note + (IsBaked(ico) ? "odznaka" : "nakładka")
                            + (body >= 0f ? " ciało " + (body * 100f).ToString("0", CultureInfo.InvariantCulture) + "%" : "");
                        if (ico == null) { note += " brak ikony"; ok = false; }
                        else if (IsBaked(ico) && body < 0.03f) { note += " PUSTA"; ok = false; }
                    }
                } catch (Exception e) {
                    note = note + "wyjątek " + e.GetType().Name;
                    ok = false;
                }
                ms.Append(lbls[i]).Append(ok ? " OK (" : " BŁĄD (").Append(note.Trim()).Append("); ");
                allOk &= ok;
            }
            // Checks the rule helpers: baking allowed outside GUI and refused inside, 0 of 16384
            // (128×128) opaque pixels rejected and 400 accepted.
            allOk &= CanBakeNow(false) && !CanBakeNow(true) && !BaseOk(0, 16384) && BaseOk(400, 16384);
            why = ms.ToString();
            return allOk;
        }

        // Deterministyczny self-test: źródło runy, Layout i Compose dla każdej runy.
        internal static bool Smoke() {
            // Checks RuneFromData cases, Layout at side 128, and each of the 24 runes drawn on a
            // transparent 128×128 image. Each drawing needs at least 40 strong red and 10 dark
            // outline pixels, and a box in the lower-right quarter with right edge ≤ 124.8 and
            // bottom ≤ 112.64. Its longest side must be 24.32–32 px, with its centre within 1.6 px
            // of Layout's.
            Dictionary<string, string> da = new Dictionary<string, string>() { { "mr_amulet_runa", "5" } };
            Dictionary<string, string> de = new Dictionary<string, string>() { { "MR_Ench_Rune", "8" } };
            if (RuneFromData(da, true, false) != 5 || RuneFromData(da, false, true) != -1
                || RuneFromData(de, false, true) != 8 || RuneFromData(de, true, false) != -1) return false;
            if (RuneFromData(de, false, false) != -1 || RuneFromData(null, true, true) != -1
                || RuneFromData(new Dictionary<string, string>(), true, true) != -1) return false;
            if (RuneFromData(new Dictionary<string, string>() { { "MR_Ench_Rune", "99" } }, false, true) != -1
                || RuneFromData(new Dictionary<string, string>() { { "MR_Ench_Rune", "x" } }, false, true) != -1) return false;
            float centX, centY, glyphS;
            Layout(MinSide, out centX, out centY, out glyphS);
            // The badge size must lie between 18% and 22% of 128, with right and bottom edges at
            // 122.88 and 110.08, which are RightFrac and BottomFrac times 128.
            if (glyphS < 23.04f || glyphS > 28.16f || Mathf.Abs(centX + glyphS * 0.5f - 122.88f) > 0.01f ||
                Mathf.Abs(centY + glyphS * 0.5f - 110.08f) > 0.01f) return false;
            for (int rune = 0; rune < 24; rune++) {
                Color32[] px = new Color32[MinSide * MinSide];
                int x0, y0, x1, y1;
                if (!Compose(px, MinSide, rune, out x0, out y0, out x1, out y1)) return false;
                int red = 0, black = 0;
                for (int j = 0; j < MinSide; j++) for (int i = 0; i < MinSide; i++) {
                    Color32 c = px[j * MinSide + i];
                    if (c.a == 0) continue;
                    if (c.a > 200 && c.r > 200 && c.g < 90) red++;
                    else if (c.a > 120 && c.r < 60 && c.g < 30) black++;
                }
                if (red < 40 || black < 10) return false;          // czerwony znak i czarny obrys obecne
                if (x0 < 64 || y0 < 64 || x1 > 124.8f || y1 > 112.64f) return false;
                float wid = x1 - x0 + 1, hei = y1 - y0 + 1;
                if (Mathf.Max(wid, hei) > 32f || Mathf.Max(wid, hei) < 24.32f) return false;
                // Adding 1 turns the inclusive pixel range x0..x1 into a continuous centre
                // comparable with Layout's.
                float cX = (x0 + x1 + 1) * 0.5f, cY = (y0 + y1 + 1) * 0.5f;
                if (Mathf.Abs(cX - centX) > 1.6f || Mathf.Abs(cY - centY) > 1.6f) return false; // środek obwiedni zgodny z Layout
            }
            return true;
        }
    }
}
