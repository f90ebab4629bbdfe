/*
 * Rebuilds the M map and minimap textures at k times the game's resolution, with k of 1, 2 or 4,
 * and swaps them into the map materials. A Harmony postfix on Minimap.LoadMapData adds or reuses a
 * MagiaMapaHiResJob950 component and calls Begin. Begin samples biome colour, forest mask and
 * height for every pixel on worker threads into byte and half arrays. Update then turns those
 * arrays into three textures over successive calls, hands them to the large and small map
 * materials and drops the arrays. MagiaMapa950Rules holds the grid arithmetic, the half-float
 * conversion and a self-test of both; fog and exploration stay at game resolution.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Pure arithmetic shared by the job and SelfTest; it touches no Unity state, so each function
    /// can be checked without a running world.
    /// </summary>
    internal static class MagiaMapa950Rules
    {
        /// <summary>
        /// Config key in the Mapa section, used by Bind.
        /// </summary>
        internal const string KRes = "MapaRozdzielczoscV1";
        /// <summary>
        /// Used by K while the config is unbound, and as the Bind default.
        /// </summary>
        internal const int DefaultK = 2;
        /// <summary>
        /// Values the config entry accepts; SelfTest also loops over them.
        /// </summary>
        internal static readonly int[] Allowed = { 1, 2, 4 };

        /// <summary>
        /// Rounds down to the nearest allowed factor: 0 and 1 give 1, 3 gives 2, 9 gives 4, and
        /// negative values give 1.
        /// </summary>
        internal static int ClampK(int k) => k >= 4 ? 4 : k >= 2 ? 2 : 1;

        /// <summary>
        /// Side of the high-resolution grid, with a non-positive size treated as 1. Example: 2048
        /// at k=2 gives 4096.
        /// </summary>
        internal static int HiSize(int textureSize, int k) => Math.Max(1, textureSize) * ClampK(k);

        /// <summary>
        /// World size of one high-resolution pixel, so HiSize times HiPixel keeps the game's world
        /// extent: 4096 × 6 = 2048 × 12.
        /// </summary>
        internal static float HiPixel(float pixelSize, int k) => pixelSize / ClampK(k);

        // Mgła i odkrycia zostają w rozdzielczości gry.
        internal static int FogCells(int textureSize, int k) => textureSize * textureSize;

        /// <summary>
        /// World coordinate of the centre of cell j on an n-wide grid centred on zero; n / 2 is
        /// integer division. Example: j=1024, n=2048, px=12 gives 0 × 12 + 6 = 6.
        /// </summary>
        internal static float WorldOf(int j, int n, float px) => (j - n / 2) * px + px * 0.5f;

        /// <summary>
        /// Game-resolution cell that high-resolution cell j falls in; j=5 at k=2 gives 2.
        /// </summary>
        internal static int VanillaCellOf(int j, int k) => j / ClampK(k);

        /// <summary>
        /// Megabytes of the three arrays Begin allocates: 3 bytes colour, 4 bytes mask and 2 bytes
        /// height make 9 bytes per pixel. Example: 2048 at k=2 gives 4096² × 9 / 1048576 = 144.
        /// </summary>
        internal static float MemoryMB(int textureSize, int k)
        {
            double side = HiSize(textureSize, k);
            return (float)(side * side * 9d / 1048576d);
        }

        internal static float MinZoom(float vanillaMin, int k) => vanillaMin / ClampK(k);

        /// <summary>
        /// Converts a float to IEEE 754 half-precision bits by hand, so the height array can be
        /// copied straight into an RHalf texture.
        /// </summary>
        internal static ushort ToHalf(float f)
        {
            int bits = BitConverter.ToInt32(BitConverter.GetBytes(f), 0);
            // Moves the float sign bit (31) to the half sign bit (15).
            int sign = (bits >> 16) & 0x8000;
            // Rebiases the exponent from 127 to 15. For 1f this gives 15 with a zero mantissa, so
            // the result is 15 << 10 = 15360.
            int exp = ((bits >> 23) & 0xFF) - 127 + 15;
            int mant = bits & 0x7FFFFF;
            // Too small for a normal half; a float zero or denormal also lands here, with a very
            // negative exponent.
            if (exp <= 0)
            {
                // Below the smallest half subnormal the result is a signed zero.
                if (exp < -10) return (ushort)sign;
                // Restores the implicit leading one before shifting it down into the subnormal
                // mantissa.
                mant |= 0x800000;
                int shift = 14 - exp;
                int half = mant >> shift;
                // Rounds up when the first dropped bit is set.
                if (((mant >> (shift - 1)) & 1) != 0) half++;
                return (ushort)(sign | half);
            }
            // Exponent overflow gives infinity, as 1e6 gives 31744; a float NaN keeps a mantissa
            // bit so it stays NaN.
            if (exp >= 31)
                return (ushort)(sign | 0x7C00 | (((bits >> 23) & 0xFF) == 0xFF && mant != 0 ? 0x200 : 0));
            int result = sign | (exp << 10) | (mant >> 13);
            // Rounds on the highest of the 13 dropped mantissa bits; a carry can spill into the
            // exponent and move the value to the next power of two or to infinity.
            if ((mant & 0x1000) != 0) result++;
            return (ushort)result;
        }

        /// <summary>
        /// Decodes half bits: subnormals as mant/1024 × 2^-14, normals as (1 + mant/1024) × 2^(exp
        /// − 15).
        /// </summary>
        internal static float FromHalf(ushort h)
        {
            int sign = (h >> 15) & 1;
            int exp = (h >> 10) & 31;
            int mant = h & 1023;
            double value;
            // Exponent 31 decodes as infinity; the sign is applied afterwards.
            if (exp == 31) value = double.PositiveInfinity;
            else if (exp == 0) value = mant / 1024d * Math.Pow(2d, -14d);
            else value = (1d + mant / 1024d) * Math.Pow(2d, exp - 15);
            return (float)(sign != 0 ? -value : value);
        }

        /// <summary>
        /// A krainaBiome of 0 never matches, so an unset value cannot pick the Kraina colour.
        /// </summary>
        internal static bool UseKrainaColor(int biome, int krainaBiome) => krainaBiome != 0 && biome == krainaBiome;

        /// <summary>
        /// Checks the rules with fixed inputs and returns false with a short Polish detail naming
        /// the first failing check.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "ok";
            if (!UseKrainaColor(1024, 1024) || UseKrainaColor(512, 1024) || UseKrainaColor(0, 0))
            { detail = "kolor Krainy na mapie ×k"; return false; }
            if (ClampK(0) != 1 || ClampK(1) != 1 || ClampK(2) != 2 || ClampK(3) != 2 || ClampK(4) != 4 || ClampK(9) != 4)
            { detail = "ClampK 1/2/4"; return false; }
            // Each allowed k is checked on a 2048-cell texture with 12-unit pixels.
            foreach (int k in Allowed)
            {
                const int ts = 2048;
                const float vp = 12f;
                int n = HiSize(ts, k);
                float px = HiPixel(vp, k);
                // The world extent must not change: n × px equals 2048 × 12 for every k.
                if (Math.Abs(n * px - ts * vp) > 0.001f)
                { detail = "zasięg świata zmieniony przy k=" + k; return false; }
                // Fog and exploration must stay at ts² cells whatever k is.
                if (FogCells(ts, k) != ts * ts)
                { detail = "mgła/odkrycia muszą zostać ts² (zapis postaci)"; return false; }
                // Samples every 97th cell and checks that its world centre lies inside the game
                // cell VanillaCellOf reports, within a small float tolerance.
                for (int j = 0; j < n; j += 97)
                {
                    float w = WorldOf(j, n, px);
                    float lo = (VanillaCellOf(j, k) - ts / 2) * vp;
                    float hi = lo + vp;
                    if (w < lo - 0.001f || w > hi + 0.001f)
                    { detail = "siatka k=" + k + " j=" + j; return false; }
                }
                // At k=1 the centre cell must sit half a pixel (6) from the origin, as on the
                // game's own grid.
                if (k == 1 && Math.Abs(WorldOf(1024, 2048, 12f) - 6f) > 0.0001f)
                { detail = "k=1 ≠ vanilla"; return false; }
            }
            // Fixed half encodings: zero, one, a negative, the largest finite value, an overflow
            // to infinity and a fraction.
            if (ToHalf(0f) != 0 || ToHalf(1f) != 15360 || ToHalf(-2f) != 49152 || ToHalf(30f) != 20352 ||
                ToHalf(65504f) != 31743 || ToHalf(1e6f) != 31744 || ToHalf(0.5f) != 14336)
            { detail = "half"; return false; }
            // The round-trip error must stay within half precision at these magnitudes.
            if (Math.Abs(FromHalf(ToHalf(123.456f)) - 123.456f) > 0.07f || Math.Abs(FromHalf(ToHalf(-87.3f)) + 87.3f) > 0.05f)
            { detail = "half ↔ float"; return false; }
            // Must match the 144 MB worked out for 2048 at k=2.
            if (Math.Abs(MemoryMB(2048, 2) - 144f) > 0.5f)
            { detail = "pamięć k=2: " + MemoryMB(2048, 2); return false; }
            // k=2 halves the zoom limit, and k=1 leaves it unchanged.
            if (Math.Abs(MinZoom(0.01f, 2) - 0.005f) > 1e-6f || MinZoom(0.01f, 1) != 0.01f)
            { detail = "zoom"; return false; }
            return true;
        }
    }

    // ---------------------------------------------------------------
    //  0.40.950: mapa w lepszej rozdzielczości. Valheim buduje tekstury
    //  mapy M i minimapy w rozdzielczości gry; tu każdy piksel powstaje
    //  jeszcze raz, k (2 lub 4) razy gęściej, w tle, a po gotowości
    //  tekstury trafiają do materiałów mapy w trzech klatkach.
    //  Po zniszczeniu mapy – praca przerwana.
    // ---------------------------------------------------------------
    internal static class MagiaMapaHiRes950
    {
        /// <summary>
        /// Null until Bind runs, so K falls back to DefaultK.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<int> s_k;
        /// <summary>
        /// The config value goes through ClampK, so any stored number still maps to 1, 2 or 4.
        /// </summary>
        internal static int K => s_k == null ? MagiaMapa950Rules.DefaultK : MagiaMapa950Rules.ClampK(s_k.Value);

        internal static void Bind(BepInEx.Configuration.ConfigFile cfg)
        {
            // Binds at most once; later calls and a null config do nothing.
            if (cfg == null || s_k != null) return;
            s_k = cfg.Bind("Mapa", MagiaMapa950Rules.KRes, MagiaMapa950Rules.DefaultK,
                new BepInEx.Configuration.ConfigDescription("Rozdzielczość wyglądu mapy M i minimapy: 1 = jak w grze, 2 = dwa razy ostrzej (ok. 150 MB pamięci więcej), 4 = cztery razy (ok. 600 MB, tylko mocne komputery). Liczone w tle po wejściu do świata; odkryte obszary, piny i mgła bez zmian. Działa od następnego wejścia do świata.",
                    new BepInEx.Configuration.AcceptableValueList<int>(MagiaMapa950Rules.Allowed), Array.Empty<object>()));
        }

        /// <summary>
        /// Patches Minimap.LoadMapData with a postfix. If the method is missing, a warning is
        /// logged and the map stays at game resolution.
        /// </summary>
        internal static void Apply(HarmonyLib.Harmony h)
        {
            if (h == null) return;
            try
            {
                var m = HarmonyLib.AccessTools.Method(typeof(Minimap), "LoadMapData");
                if (m != null)
                    h.Patch(m, postfix: new HarmonyLib.HarmonyMethod(typeof(MagiaMapaHiRes950),
                        nameof(AfterVanillaMap)));
                else MagiaRunicznaPlugin.Log?.LogWarning("0.40.950: brak Minimap.LoadMapData – mapa w rozdzielczości gry");
            }
            catch (Exception ex) { MagiaLog.Site("MagiaMapaHiRes950.Apply", ex); }
        }

        /// <summary>
        /// Runs after the game has loaded its map data. Returns early for k of 1 or less, a null
        /// graphics device, a dedicated server or a missing world generator; the job needs both GPU
        /// textures and WorldGenerator sampling.
        /// </summary>
        private static void AfterVanillaMap(Minimap __instance)
        {
            try
            {
                if (__instance == null || K <= 1) return;
                if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
                if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
                if (WorldGenerator.instance == null) return;
                // Reuses a job already on the minimap; Begin itself returns early when nothing has
                // changed.
                var job = __instance.GetComponent<MagiaMapaHiResJob950>();
                if (job == null) job = __instance.gameObject.AddComponent<MagiaMapaHiResJob950>();
                job.Begin(__instance, K);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaMapaHiRes950.After", ex); }
        }
    }

    /// <summary>
    /// Runs one build per minimap: arrays are filled on worker threads, then uploaded by Update.
    /// _ready, _failed and _cancel are volatile because the worker sets or reads them while Update
    /// and OnDestroy run on the main thread.
    /// </summary>
    internal sealed class MagiaMapaHiResJob950 : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// SafeMat leaves these null when the field cannot be found, and every use checks for that.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Minimap, UnityEngine.Material> s_large = SafeMat("m_mapLargeShader");
        private static readonly HarmonyLib.AccessTools.FieldRef<Minimap, UnityEngine.Material> s_small = SafeMat("m_mapSmallShader");
        private delegate UnityEngine.Color MaskFn(Minimap mm, float wx, float wy, float h, Heightmap.Biome b);
        /// <summary>
        /// Bound once in Begin to Minimap.GetMaskColor. It stays null if binding fails, and the
        /// worker then writes a transparent mask.
        /// </summary>
        private static MaskFn s_mask;
        private static HarmonyLib.AccessTools.FieldRef<Minimap, UnityEngine.Material> SafeMat(string f)
        {
            try { return HarmonyLib.AccessTools.FieldRefAccess<Minimap, UnityEngine.Material>(f); }
            catch (Exception ex) { MagiaLog.Site("MagiaMapaHiRes950.Ref." + f, ex); return null; }
        }

        private Minimap _mm;
        private int _k, _n;
        /// <summary>
        /// Rows finished by the worker, counted with Interlocked because rows run in parallel.
        /// </summary>
        private int _done;
        private volatile bool _ready, _failed, _cancel;
        /// <summary>
        /// CPU buffers of n×n×3 colour bytes, n×n×4 mask bytes and n×n half heights; Free drops
        /// them once they are uploaded.
        /// </summary>
        private byte[] _rgb, _mask;
        private ushort[] _hgt;
        private UnityEngine.Texture2D _tMap, _tMask, _tHgt;
        private System.Diagnostics.Stopwatch _sw;
        private string _err;
        private bool _waterOn;
        private float _px;
        /// <summary>
        /// Upload stage, 0 before upload; each value from 1 to 3 builds one texture.
        /// </summary>
        private int _stage;
        /// <summary>
        /// Total and longest upload time per stage, for the log.
        /// </summary>
        private double _upMs, _upMax;
        private string _upLog = "";

        internal void Begin(Minimap mm, int k)
        {
            // Returns when already bound with the same k and either the textures exist or a build
            // is still running, so repeated LoadMapData calls do not restart the work.
            if (_mm != null && _k == k && (_tMap != null || enabled)) return;
            _mm = mm; _k = MagiaMapa950Rules.ClampK(k);
            int vs = mm.m_textureSize;
            float vp = mm.m_pixelSize;
            // Example: m_textureSize 2048 at k=2 gives n=4096, with px half of m_pixelSize.
            _n = MagiaMapa950Rules.HiSize(vs, _k);
            float px = MagiaMapa950Rules.HiPixel(vp, _k);
            _px = px;
            // Water support is decided per build; when it is available, Update keeps ticking water
            // after the upload.
            _waterOn = MagiaMapa4208Woda.Available();
            MagiaMapa4208Woda.Reset();
            // The mask delegate is shared by all jobs and bound only once; a failure is logged and
            // leaves it null.
            if (s_mask == null)
                try
                {
                    var mi = HarmonyLib.AccessTools.Method(typeof(Minimap), "GetMaskColor");
                    if (mi != null) s_mask = (MaskFn)Delegate.CreateDelegate(typeof(MaskFn), null, mi);
                }
                catch (Exception ex) { MagiaLog.Site("MagiaMapaHiRes950.Mask", ex); }
            // Biome colours are read once here and captured, so the worker does not read Minimap
            // colour fields per pixel.
            UnityEngine.Color32
                cMeadows = mm.m_meadowsColor, cAsh = mm.m_ashlandsColor, cBf = mm.m_blackforestColor,
                cDn = mm.m_deepnorthColor, cHeath = mm.m_heathColor, cSwamp = mm.m_swampColor,
                cMount = mm.m_mountainColor, cMist = Mist(mm), cWhite = UnityEngine.Color.white;
            UnityEngine.Color32 cKraina = MagiaKraina4178Biom.MapColor;
            // Biome value that gets the Kraina colour in the default branch.
            int krainaBiome = 1024;
            var wg = WorldGenerator.instance;
            int n = _n;
            // All three arrays are allocated before the task starts, so the memory MemoryMB
            // reports is taken at once.
            _rgb = new byte[n * n * 3];
            _mask = new byte[n * n * 4];
            _hgt = new ushort[n * n];
            // Flags, counters and timings are reset so that a rebuild starts clean.
            _ready = false; _failed = false; _cancel = false;
            _done = 0; _stage = 0;
            _upMs = 0; _upMax = 0; _upLog = "";
            _sw = System.Diagnostics.Stopwatch.StartNew();
            // With the component enabled, Update polls for _ready or _failed.
            enabled = true;

            // The worker captures these locals, so Free can null the fields while the worker still
            // holds its arrays.
            byte[] rgb = _rgb, msk = _mask;
            ushort[] hgt = _hgt;
            var maskFn = s_mask;
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // Uses half the logical processors, at least one.
                    var po = new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2) };
                    // One iteration per row i. Each row writes only indices i*n to i*n+n−1, so
                    // rows never share array slots.
                    System.Threading.Tasks.Parallel.For(0, n, po, (i, state) =>
                    {
                        // Cancellation is checked once per row, so a row that has started still
                        // finishes.
                        if (_cancel) { state.Stop(); return; }
                        // Rows run along world y and columns along world x, both at cell centres
                        // from WorldOf.
                        float wy = MagiaMapa950Rules.WorldOf(i, n, px);
                        for (int j = 0; j < n; j++)
                        {
                            float wx = MagiaMapa950Rules.WorldOf(j, n, px);
                            var b = wg.GetBiome(wx, wy, 0.02f, false);
                            UnityEngine.Color32 c;
                            switch (b)
                            {
                                case Heightmap.Biome.Meadows: c = cMeadows; break;
                                case Heightmap.Biome.AshLands: c = cAsh; break;
                                case Heightmap.Biome.BlackForest: c = cBf; break;
                                case Heightmap.Biome.DeepNorth: c = cDn; break;
                                case Heightmap.Biome.Plains: c = cHeath; break;
                                case Heightmap.Biome.Swamp: c = cSwamp; break;
                                case Heightmap.Biome.Mountain: c = cMount; break;
                                case Heightmap.Biome.Mistlands: c = cMist; break;
                                // Any other biome is white unless it equals krainaBiome.
                                default: c = MagiaMapa950Rules.UseKrainaColor((int)b, krainaBiome) ? cKraina : cWhite; break;
                            }
                            // Row-major index: 3 colour bytes, 4 mask bytes and one ushort of
                            // height per pixel.
                            int ix = (i * n + j);
                            rgb[ix * 3] = c.r; rgb[ix * 3 + 1] = c.g; rgb[ix * 3 + 2] = c.b;
                            // The height of the sampled biome feeds both the mask call and the
                            // height texture.
                            float h = wg.GetBiomeHeight(b, wx, wy, out _, false, true);
                            UnityEngine.Color32 m = maskFn != null ? (UnityEngine.Color32)maskFn(mm, wx, wy, h, b) : new UnityEngine.Color32(0, 0, 0, 0);
                            msk[ix * 4] = m.r; msk[ix * 4 + 1] = m.g; msk[ix * 4 + 2] = m.b; msk[ix * 4 + 3] = m.a;
                            hgt[ix] = MagiaMapa950Rules.ToHalf(h);
                        }
                        // Counts one finished row.
                        System.Threading.Interlocked.Increment(ref _done);
                    });
                    // A cancelled run never sets _ready, so Update does not upload partial data.
                    if (!_cancel) _ready = true;
                }
                catch (Exception ex) { _err = ex.GetType().Name + ": " + ex.Message; _failed = true; }
            });
        }

        /// <summary>
        /// Reads m_mistlandsColor by reflection; if the field is missing or the read throws, a dark
        /// grey is used instead.
        /// </summary>
        private static UnityEngine.Color Mist(Minimap mm)
        {
            try
            {
                var f = HarmonyLib.AccessTools.Field(typeof(Minimap), "m_mistlandsColor");
                if (f != null) return (UnityEngine.Color)f.GetValue(mm);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaMapaHiRes950.Mist", ex); }
            return new UnityEngine.Color(0.2f, 0.2f, 0.2f);
        }

        /// <summary>
        /// Main-thread side of the build. On failure it drops the arrays and keeps the game map.
        /// After the last stage with water on, it only ticks water. Otherwise it waits for _ready
        /// and runs one upload stage per call.
        /// </summary>
        private void Update()
        {
            if (_failed)
            {
                enabled = false;
                Free();
                MagiaRunicznaPlugin.Log?.LogWarning("0.40.950: mapa w wyższej rozdzielczości nie powstała (" + _err + ") – zostaje mapa gry");
                return;
            }
            if (_waterOn && _stage >= 3)
            {
                MagiaMapa4208Woda.Tick(_tHgt, _n, _px);
                return;
            }
            if (!_ready || _mm == null) return;
            try
            {
                int n = _n;
                // The stage is advanced first, and its new value picks the texture built in this
                // call.
                _stage = MagiaPerf953Rules.NextMapStage(_stage);
                var sw = System.Diagnostics.Stopwatch.StartNew();
                if (_stage == 1)
                {
                    // RGB24 matches the 3-byte layout of _rgb, so SetPixelData copies it as it is.
                    _tMap = new UnityEngine.Texture2D(n, n, UnityEngine.TextureFormat.RGB24, false) { name = "_Minimap m_mapTexture x" + _k };
                    _tMap.wrapMode = UnityEngine.TextureWrapMode.Clamp;
                    _tMap.filterMode = UnityEngine.FilterMode.Bilinear;
                    _tMap.SetPixelData(_rgb, 0, 0);
                    // No mipmaps, and the texture is made no longer readable so its CPU copy is
                    // dropped; the managed array is released right after.
                    _tMap.Apply(false, true);
                    _rgb = null;
                }
                else if (_stage == 2)
                {
                    // RGBA32 in linear space matches the 4-byte mask layout.
                    _tMask = new UnityEngine.Texture2D(n, n, UnityEngine.TextureFormat.RGBA32, false, linear: true) { name = "_Minimap m_forestMaskTexture x" + _k };
                    _tMask.wrapMode = UnityEngine.TextureWrapMode.Clamp;
                    _tMask.filterMode = UnityEngine.FilterMode.Bilinear;
                    _tMask.SetPixelData(_mask, 0, 0);
                    _tMask.Apply(false, true);
                    _mask = null;
                }
                else if (_stage == 3)
                {
                    // RHalf takes the ushort values from ToHalf directly.
                    _tHgt = new UnityEngine.Texture2D(n, n, UnityEngine.TextureFormat.RHalf, false, linear: true) { name = "_Minimap m_heightTexture x" + _k };
                    _tHgt.wrapMode = UnityEngine.TextureWrapMode.Clamp;
                    _tHgt.filterMode = UnityEngine.FilterMode.Bilinear;
                    _tHgt.SetPixelData(_hgt, 0, 0);
                    // Stays readable only while water is on, because the texture is then passed to
                    // MagiaMapa4208Woda.Tick each frame.
                    _tHgt.Apply(false, !_waterOn);
                    // All three arrays are released here; the textures now hold the data.
                    Free();
                    // Sets the textures on both map materials, only for the properties their
                    // shader has.
                    foreach (var mat in new[] { s_large != null ? s_large(_mm) : null, s_small != null ? s_small(_mm) : null })
                    {
                        if (mat == null) continue;
                        if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", _tMap);
                        if (mat.HasProperty("_MaskTex")) mat.SetTexture("_MaskTex", _tMask);
                        if (mat.HasProperty("_HeightTex")) mat.SetTexture("_HeightTex", _tHgt);
                    }
                    // Lowers the minimum zoom to 0.01/k unless it is already lower; k=2 gives
                    // 0.005.
                    _mm.m_minZoom = Mathf.Min(_mm.m_minZoom, MagiaMapa950Rules.MinZoom(0.01f, _k));
                }
                // Times each stage and appends it to the log line.
                double cost = sw.Elapsed.TotalMilliseconds;
                _upMs += cost; if (cost > _upMax) _upMax = cost;
                _upLog += (_upLog.Length > 0 ? ", " : "") + MagiaPerf953Rules.MapStageName(_stage) + " " + cost.ToString("0") + " ms";
                if (_stage >= 3)
                {
                    // Keeps Update running after the upload only when water needs ticking.
                    enabled = _waterOn;
                    MagiaRunicznaPlugin.Log?.LogInfo("0.40.950: mapa ×" + _k + " (" + n + "×" + n + ", " +
                        MagiaMapa950Rules.MemoryMB(_mm.m_textureSize, _k).ToString("0") + " MB) policzona w tle w " +
                        _sw.ElapsedMilliseconds + " ms, wgrana w " + _upMs.ToString("0") + " ms; mgła i odkrycia bez zmian (" +
                        _mm.m_textureSize + "²)");
                    MagiaRunicznaPlugin.Log?.LogInfo("0.40.953: mapa ×" + _k + " wgrana w 3 klatkach: " + _upLog +
                        "; najdłuższa klatka wgrywania " + _upMax.ToString("0") + " ms");
                }
            }
            catch (Exception ex)
            {
                // Any upload error stops the job, drops the arrays and puts the game's own
                // textures back.
                enabled = false;
                Free();
                MagiaLog.Site("MagiaMapaHiRes950.Upload", ex);
                Restore();
            }
        }

        /// <summary>
        /// Only drops the references to the CPU arrays; the textures stay with the job until
        /// OnDestroy.
        /// </summary>
        private void Free() { _rgb = null; _mask = null; _hgt = null; }

        /// <summary>
        /// Points both materials back at the minimap's own map, mask and height textures. Mask and
        /// height are read by reflection and skipped when they are missing.
        /// </summary>
        private void Restore()
        {
            try
            {
                if (_mm == null) return;
                foreach (var mat in new[] { s_large != null ? s_large(_mm) : null, s_small != null ? s_small(_mm) : null })
                {
                    if (mat == null) continue;
                    mat.SetTexture("_MainTex", _mm.m_mapTexture);
                    var mask = HarmonyLib.AccessTools.Field(typeof(Minimap), "m_forestMaskTexture")?.GetValue(_mm) as UnityEngine.Texture;
                    var ht = HarmonyLib.AccessTools.Field(typeof(Minimap), "m_heightTexture")?.GetValue(_mm) as UnityEngine.Texture;
                    if (mask != null) mat.SetTexture("_MaskTex", mask);
                    if (ht != null) mat.SetTexture("_HeightTex", ht);
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaMapaHiRes950.Restore", ex); }
        }

        /// <summary>
        /// Tells the worker to stop at its next row and destroys the textures this job created.
        /// </summary>
        private void OnDestroy()
        {
            _cancel = true;
            Free();
            if (_tMap != null) Destroy(_tMap);
            if (_tMask != null) Destroy(_tMask);
            if (_tHgt != null) Destroy(_tHgt);
        }
    }
}
