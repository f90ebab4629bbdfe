/*
 * Builds icon sprites for new accessories in three ways, and holds Unity-free rules for those
 * icons and for tree logs. FromModel renders a GameObject through Jotunn's RenderManager.
 * SampleWood and Tint each copy the source sprite's pixels through a temporary render texture,
 * recolour every opaque pixel, and wrap the result in a new sprite with the same crop and
 * pixels-per-unit. SampleWood fills the icon's shape from a lazily loaded wood texture. Tint hands
 * each pixel to MagiaTeczoweIkona993Rules.Kolor and caches its results by sprite instance ID. Each
 * rules class exposes a SelfTest that returns a pass flag and a text detail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Ikony nowych dodatków: render z modelu, próbka drewna na kształcie ikony
    /// albo tęcza liczona położeniem piksela.
    /// </summary>
    internal static class MagiaTeczoweIkona988
    {
        /// <summary>
        /// Renders the model from a fixed tilted angle into a 128×128 sprite. It returns null when
        /// there is no object, when MagiaTeczoweMat960.NoGfx reports true, when the renderer
        /// returns nothing, or when it throws, which is also logged.
        /// </summary>
        internal static Sprite FromModel(GameObject go, string name)
        {
            if (go == null || MagiaTeczoweMat960.NoGfx()) return null;
            try
            {
                RenderManager.RenderRequest ro = new RenderManager.RenderRequest(go);
                ro.Rotation = Quaternion.Euler(18f, -30f, 0f);
                ro.Width = 128; ro.Height = 128; ro.FieldOfView = 0.5f;
                ro.DistanceMultiplier = 1f;
                Sprite o = RenderManager.Instance.Render(ro);
                if (o == null) return null;
                o.name = name;
                return o;
            }
            catch (Exception e) { MagiaLog.Site("Tecz995.Render " + name, e); return null; }
        }

        /// <summary>
        /// Ikona o kształcie źródła, wypełniona odcieniem tekstury drewna.
        /// </summary>
        internal static Sprite SampleWood(Sprite src, string name)
        {
            if (src == null || src.texture == null || MagiaTeczoweMat960.NoGfx()) return null;
            // Without a readable wood texture the icon isn't built, so callers need their own
            // fallback for null.
            Texture2D read = WoodRead();
            if (read == null) return null;
            try
            {
                Rect r = src.textureRect;
                // The texture rect is clamped so the later GetPixels block stays inside the
                // texture: the start lies in [0, size-1] and the extent in [1, size-start]. For
                // example, width 64 with rect x 70 gives sx 63 and sw 1.
                int sx = Mathf.Clamp(Mathf.RoundToInt(r.x), 0, src.texture.width - 1);
                int sy = Mathf.Clamp(Mathf.RoundToInt(r.y), 0, src.texture.height - 1);
                int sw = Mathf.Clamp(Mathf.RoundToInt(r.width), 1, src.texture.width - sx);
                int sh = Mathf.Clamp(Mathf.RoundToInt(r.height), 1, src.texture.height - sy);

                // Copying through a render texture and ReadPixels lets the pixels be read even
                // when src.texture isn't CPU-readable. The whole texture is read, then only the
                // sprite's own rect is taken, which matters for atlas sprites.
                RenderTexture rt = RenderTexture.GetTemporary(src.texture.width, src.texture.height, 0,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
                Graphics.Blit(src.texture, rt);
                // The previously active render texture is restored before the temporary one is
                // released, so later rendering isn't left targeting it.
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = rt;
                Texture2D gpu = new Texture2D(src.texture.width, src.texture.height, TextureFormat.RGBA32, false);
                gpu.ReadPixels(new Rect(0, 0, src.texture.width, src.texture.height), 0, 0);
                gpu.Apply(false);
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                Color[] px = gpu.GetPixels(sx, sy, sw, sh);
                UnityEngine.Object.Destroy(gpu);

                // px is row-major from the bottom row, so x = i % sw and y = i / sw. u and v run
                // from 0 to 1 across the crop, and Max(1, …) keeps a one-pixel crop from dividing
                // by zero.
                for (int i = 0; i < px.Length; i++)
                {
                    Color c = px[i];
                    if (c.a < 0.04f) continue;                 // przezroczystych nie ruszamy
                    int x = i % sw, y = i / sw;
                    float u = (float)x / Mathf.Max(1, sw - 1);
                    float v = (float)y / Mathf.Max(1, sh - 1);
                    Color d = read.GetPixelBilinear(u, v);
                    float lum = 0.299f * d.r + 0.587f * d.g + 0.114f * d.b;
                    // Jasność drewna ściągnięta ku środkowi, żeby ciemne słoje nie szły w czerń.
                    const float SR = 0.42f, SK = 0.7f;
                    // Worked examples: wood lum 0.1 gives lum2 0.196 and scale k 1.96, while lum
                    // 0.9 gives 0.756 and k 0.84. Samples at or below 0.02 keep k = 1 so the
                    // division can't blow up. Channels are clamped after scaling, and the icon's
                    // own alpha is kept.
                    float lum2 = SR + (lum - SR) * SK;
                    float k    = lum > 0.02f ? lum2 / lum : 1f;
                    px[i] = new Color(Mathf.Clamp01(d.r * k), Mathf.Clamp01(d.g * k), Mathf.Clamp01(d.b * k), c.a);
                }
                // Unlike Tint, nothing is cached here, so each call allocates a new texture and
                // sprite. Apply(true, false) builds mipmaps and leaves the texture readable.
                Texture2D t = new Texture2D(sw, sh, TextureFormat.RGBA32, true) { name = name };
                t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
                t.SetPixels(px); t.Apply(true, false);
                // Falls back to 100 pixels per unit when the source reports 1 or less; the pivot
                // is centred.
                float ppu = src.pixelsPerUnit > 1f ? src.pixelsPerUnit : 100f;
                Sprite o = Sprite.Create(t, new Rect(0, 0, sw, sh), new Vector2(0.5f, 0.5f), ppu, 0, SpriteMeshType.FullRect);
                o.name = name; return o;
            }
            catch (Exception e) { MagiaLog.Site("Tecz995.Probka " + name, e); return null; }
        }

        private static Texture2D s_woodRead;

        /// <summary>
        /// Tekstura drewna wczytana z pliku do czytelnej kopii, raz na sesję.
        /// </summary>
        private static Texture2D WoodRead()
        {
            // A successful load is kept for all later calls. A failed one isn't stored, so the
            // file is tried again on the next call.
            if (s_woodRead != null) return s_woodRead;
            try
            {
                byte[] png = MagiaTeczoweGlb960.FileBytes("wood_iridescent_albedo.png");
                if (png == null) return null;
                // Looks up ImageConversion.LoadImage(Texture2D, byte[]) by reflection and returns
                // null if that overload isn't found.
                System.Reflection.MethodInfo load = typeof(UnityEngine.ImageConversion).GetMethod(
                    "LoadImage", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                    null, new[] {typeof(Texture2D), typeof(byte[])}, null);
                if (load == null) return null;
                // LoadImage resizes the 4×4 texture to the PNG's size. Repeat wrap makes bilinear
                // samples at u or v = 1 blend with the opposite edge.
                Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, false, false) { name = "MR995_DrewnoCzytelne" };
                t.wrapMode = TextureWrapMode.Repeat;
                // A failed decode destroys the new texture so no unused object is left behind.
                if (!(bool)load.Invoke(null, new object[] { t, png })) { UnityEngine.Object.Destroy(t); return null; }
                s_woodRead = t;
                return t;
            }
            catch (Exception e) { MagiaLog.Site("Tecz995.Albedo", e); return null; }
        }

        /// <summary>
        /// Keyed by the source sprite's instance ID. A cached sprite that Unity has destroyed
        /// compares equal to null and is rebuilt.
        /// </summary>
        private static readonly Dictionary<int, Sprite> s_cache = new Dictionary<int, Sprite>();

        internal static Sprite Tint(Sprite src, string name)
        {
            if (src == null || src.texture == null) return null;
            int key = src.GetInstanceID();
            Sprite hit;
            if (s_cache.TryGetValue(key, out hit) && hit != null) return hit;
            // Without a graphics device no copy can be read back, so the original sprite is
            // returned uncached.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return src;
            try
            {
                Rect r = src.textureRect;
                int sx = Mathf.Clamp(Mathf.RoundToInt(r.x), 0, src.texture.width - 1);
                int sy = Mathf.Clamp(Mathf.RoundToInt(r.y), 0, src.texture.height - 1);
                int sw = Mathf.Clamp(Mathf.RoundToInt(r.width), 1, src.texture.width - sx);
                int sh = Mathf.Clamp(Mathf.RoundToInt(r.height), 1, src.texture.height - sy);

                RenderTexture rt = RenderTexture.GetTemporary(src.texture.width, src.texture.height, 0,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
                Graphics.Blit(src.texture, rt);
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = rt;
                Texture2D gpu = new Texture2D(src.texture.width, src.texture.height, TextureFormat.RGBA32, false);
                gpu.ReadPixels(new Rect(0, 0, src.texture.width, src.texture.height), 0, 0);
                gpu.Apply(false);
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                Color[] px = gpu.GetPixels(sx, sy, sw, sh);
                UnityEngine.Object.Destroy(gpu);

                // The longer side of the crop decides which coordinate drives the hue and which
                // one crosses the bands in Kolor.
                bool poziomo = sw >= sh;
                for (int i = 0; i < px.Length; i++)
                {
                    Color c = px[i];
                    int x = i % sw, y = i / sw;
                    float u = (float)x / Mathf.Max(1, sw - 1);
                    float v = (float)y / Mathf.Max(1, sh - 1);
                    float nr, ng, nb, na;
                    MagiaTeczoweIkona993Rules.Kolor(c.r, c.g, c.b, c.a, u, v, poziomo, out nr, out ng, out nb, out na);
                    px[i] = new Color(nr, ng, nb, na);
                }
                Texture2D t = new Texture2D(sw, sh, TextureFormat.RGBA32, true) { name = name };
                // Zaciskamy, nie zawijamy.
                t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
                t.SetPixels(px); t.Apply(true, false);
                float ppu = src.pixelsPerUnit > 1f ? src.pixelsPerUnit : 100f;
                Sprite o = Sprite.Create(t, new Rect(0, 0, sw, sh), new Vector2(0.5f, 0.5f), ppu, 0, SpriteMeshType.FullRect);
                o.name = name;
                // Only successful results are cached. The catch returns src uncached, so a later
                // call tries again.
                s_cache[key] = o;
                return o;
            }
            catch (Exception e) { MagiaLog.Site("Tecz989.Ikona", e); return src; }
        }
    }

    /// <summary>
    /// Tęcza ikony, bez Unity i bez zależności: patrz
    /// <see cref="MagiaTeczoweIkona993Rules.SelfTest"/>.
    /// </summary>
    internal static class MagiaTeczoweIkona993Rules
    {
        /// <summary>
        /// Kolor piksela: ciemne tło, jasne pasmo funkcji <c>sin</c>, odcień zależny od położenia.
        /// Przezroczyste piksele zostają bez zmian.
        /// </summary>
        internal static void Kolor(float r, float g, float b, float a, float u, float v, bool poziomo,
            out float or, out float og, out float ob, out float oa)
        {
            // Pixels with alpha below 0.04 pass through unchanged, the same cut SampleWood uses.
            if (a < 0.04f) { or = r; og = g; ob = b; oa = a; return; }

            float lum = 0.299f * r + 0.587f * g + 0.114f * b;
            float w = 0.25f + 0.75f * lum;
            // The base is a dark violet tint whose strength w runs from 0.25 to 1 with luminance.
            // For example, colour (0.85, 0.7, 0.35) has lum ≈ 0.705, giving w ≈ 0.779 and a base
            // of about (0.039, 0.016, 0.058).
            float dr = 0.05f * w, dg = 0.02f * w, db = 0.075f * w;

            // s runs along the long side and t across it.
            float s = poziomo ? u : v;
            float t = poziomo ? v : u;
            // Gives eight sine periods across t, slightly shifted by s and by luminance. Raising
            // the positive halves to the fourth power and zeroing the negative ones leaves narrow
            // bright bands with dark gaps.
            float q = (float)Math.Sin((t * 8f + s * 0.2f + lum * 1.4f) * Math.PI * 2.0);
            q = q > 0f ? q * q * q * q : 0f;
            // The gate rises linearly from 0 at lum 0.15 to 1 at lum 0.7. Bands in darker pixels
            // still keep at least 35% strength, and lum 0.705 gets full strength.
            float lumGate = (lum <= 0.15f) ? 0f : Math.Min(1f, (lum - 0.15f) / 0.55f);
            q *= 0.35f + 0.65f * lumGate;      // 0.35 podłoga świecenia w cieniu

            // Hue mostly follows s, covering 0.9 of a turn along the long side. Floor wraps it
            // into [0, 1).
            float hue = s * 0.9f + t * 0.05f;
            float kr, kg, kb;
            Hsv(hue - (float)Math.Floor(hue), 0.95f, 1f, out kr, out kg, out kb);
            // Peak q is 1, so a pixel at the centre of a band gets the base plus 0.98 of the
            // saturated hue, clamped to 1.
            or = Clamp(dr + kr * q * 0.98f);
            og = Clamp(dg + kg * q * 0.98f);
            ob = Clamp(db + kb * q * 0.98f);
            oa = a;
        }

        private static void Hsv(float h, float s, float v, out float r, out float g, out float b)
        {
            float x = h * 6f;
            int k = (int)Math.Floor(x);
            float f = x - k;
            float p = v * (1f - s), q = v * (1f - f * s), t = v * (1f - (1f - f) * s);
            // This is the usual six-sector HSV conversion. The double modulo maps k = 6 (h = 1)
            // and any negative k back into 0..5.
            switch (((k % 6) + 6) % 6)
            {
                case 0: r = v; g = t; b = p; break;
                case 1: r = q; g = v; b = p; break;
                case 2: r = p; g = v; b = t; break;
                case 3: r = p; g = q; b = v; break;
                case 4: r = t; g = p; b = v; break;
                default: r = v; g = p; b = q; break;
            }
        }

        private static float Clamp(float x) => x < 0f ? 0f : (x > 1f ? 1f : x);

        internal static bool SelfTest(out string detail)
        {
            string bad = null;
            int n = 0;
            // Every check is counted, but only the first failing label is kept. detail is that
            // label, or the check count when all pass.
            void T(bool ok, string what) { n++; if (!ok && bad == null) bad = what; }

            float lo = 1f, hi = 0f;
            // Sweeps 49 positions across t for one opaque colour and records the min and max of
            // the brightest channel. Passing needs near-black gaps (below 0.12), bright peaks
            // (above 0.75) and a spread above 0.6.
            for (int k = 0; k <= 48; k++)
            {
                float kr, kg, kb, ka;
                Kolor(0.85f, 0.7f, 0.35f, 1f, 0.3f, k / 48f, true, out kr, out kg, out kb, out ka);
                float m = kr > kg ? kr : kg;
                if (kb > m) m = kb;
                if (m > hi) hi = m;
                if (m < lo) lo = m;
                T(Math.Abs(ka - 1f) < 0.0001f, "przezroczystość zostaje");
            }
            T(lo < 0.12f, "między słojami prawie czarno");
            T(hi > 0.75f, "słój jest jasny");
            T(hi - lo > 0.6f, "tęcza to pasmo, nie odcień całości");

            float r1, g1, b1, a1;
            // Alpha 0.01 is below the 0.04 cut, so the colour must come back unchanged.
            Kolor(0.85f, 0.7f, 0.35f, 0.01f, 0.2f, 0.2f, true, out r1, out g1, out b1, out a1);
            T(Math.Abs(r1 - 0.85f) < 0.0001f && Math.Abs(g1 - 0.7f) < 0.0001f && a1 < 0.04f, "puste piksele bez zmian");

            detail = bad ?? n + " sprawdzeń";
            return bad == null;
        }
    }

    /// <summary>
    /// Kłoda z drzewa: obszar pnia, dopasowanie skali i długa oś modelu.
    /// </summary>
    internal static class MagiaTeczoweKloda991Rules
    {
        /// <summary>
        /// Together with TrunkY1 and TrunkRadius, this bounds an upright cylinder around the local
        /// Y axis.
        /// </summary>
        internal const float TrunkY0 = 0.15f;
        internal const float TrunkY1 = 4.2f;
        internal const float TrunkRadius = 0.62f;

        internal static bool InTrunk(float x, float y, float z)
        {
            // SelfTest examples: (0.2, 2, 0.1) is inside; y = 8 or y = 0 fails on height; x = 2
            // fails on radius.
            if (y < TrunkY0 || y > TrunkY1) return false;
            return Math.Sqrt(x * x + z * z) <= TrunkRadius;
        }

        /// <summary>
        /// Skala modelu kłody wzdłuż i w przekroju względem pnia; zbyt małe lub NaN wymiary
        /// zastępuje wartościami domyślnymi.
        /// </summary>
        internal static void Fit(float trunkLen, float trunkThick, float donorLen, float donorThick,
            out float scaleAlong, out float scaleThick)
        {
            // Too-small or NaN sizes are replaced by defaults, so neither division can divide by
            // zero or a negative. Example: Fit(4, 0.8, 2, 0.4) gives 0.5 along and 0.5 across.
            if (trunkLen < 0.2f || float.IsNaN(trunkLen)) trunkLen = 1f;
            if (trunkThick < 0.05f || float.IsNaN(trunkThick)) trunkThick = 0.2f;
            if (donorLen < 0.4f || float.IsNaN(donorLen)) donorLen = 2.5f;
            if (donorThick < 0.08f || float.IsNaN(donorThick)) donorThick = 0.4f;
            scaleAlong = donorLen / trunkLen;
            scaleThick = donorThick / trunkThick;
        }

        /// <summary>
        /// Najdłuższa oś: 0 = X, 1 = Y, 2 = Z.
        /// </summary>
        internal static int LongAxis(float sx, float sy, float sz)
        {
            // Ties favour X over both other axes and Z over Y, so Y is chosen only when it is
            // strictly the longest.
            if (sx >= sy && sx >= sz) return 0;
            if (sz >= sy && sz >= sx) return 2;
            return 1;
        }

        internal static bool SelfTest(out string detail)
        {
            string bad = null;
            int n = 0;
            void T(bool ok, string what) { n++; if (!ok && bad == null) bad = what; }
            T(InTrunk(0.2f, 2f, 0.1f), "środek pnia");
            T(!InTrunk(0.2f, 8f, 0.1f), "korona odpada");
            T(!InTrunk(0f, 0f, 0f), "korzeń odpada");
            T(!InTrunk(2f, 2f, 0f), "gałąź odpada");
            float a, t;
            Fit(4f, 0.8f, 2f, 0.4f, out a, out t);
            T(Math.Abs(a - 0.5f) < 0.0001f && Math.Abs(t - 0.5f) < 0.0001f, "skala do kłody z gry");

            T(LongAxis(1f, 0.4f, 3f) == 2 && LongAxis(5f, 0.4f, 1f) == 0, "długa oś kłody");

            detail = bad ?? n + " sprawdzeń";
            return bad == null;
        }
    }

    /// <summary>Ścinka z drzewa daje kłodę: promień pnia i ucieczka kłody.</summary>
    internal static class MagiaTeczoweKlodaRules
    {
        internal const float Dlugosc = 0.6f;

        internal const float StubRadiusMul = 0.8f;
        internal const float StubMaxHeight = 0.9f;

        /// <summary>
        /// Drzewo z kłodą nie sypie drewna.
        /// </summary>
        internal static bool DrzewoDajeDrewno(bool maKlode) => !maKlode;

        /// <summary>
        /// Promień ścinki z jej rozmiaru: połowa większego z wymiarów, domyślnie 0.1.
        /// </summary>
        internal static float StubRadius(float sizeX, float sizeZ)
        {
            float m = Math.Max(sizeX, sizeZ);
            // A maximum of zero or below falls back to 0.1.
            return m > 0f ? m * 0.5f : 0.1f;
        }

        /// <summary>
        /// Kłoda uciekła: odeszła dalej niż 10 m w poziomie, spadła ponad 1 m pod ziemię
        /// albo wzniosła się ponad 8 m nad start.
        /// </summary>
        internal static bool LogEscaped(float dx, float dz, float y, float startY, float ground)
        {
            // Compares squared distances, so 10 m becomes 100. For example, (3, 3) gives 18 and
            // has not escaped.
            if (dx * dx + dz * dz > 10f * 10f) return true;
            if (y < ground - 1f) return true;
            if (y > startY + 8f) return true;
            return false;
        }

        internal static bool SelfTest(out string why)
        {
            bool ok = DrzewoDajeDrewno(false) && !DrzewoDajeDrewno(true);

            // StubRadius(1.2, 0.8) is 0.6, which matches Dlugosc exactly in float; these equality
            // checks depend on that exact result.
            ok &= StubRadius(1.2f, StubRadiusMul) == Dlugosc && StubRadius(0f, 0f) == 0.1f;

            // y = -3 with ground 0 is below the 1 m limit of -1, so that log counts as escaped.
            ok &= !LogEscaped(3f, 3f, 0f, 0f, 0f) && LogEscaped(12f, 0f, 0f, 0f, 0f) && LogEscaped(0f, 0f, -3f, 0f, 0f);

            // All checks feed one flag, so the failure message can't say which rule broke.
            why = ok ? "ścięte drzewo z kłodą nie sypie drewna, kłoda 60% długości" : "złe reguły kłody";
            return ok;
        }
    }

}
