/*
 * Places up to eight pulsing point lights with optional mist in the biome at night, and holds the
 * pure, seeded math that drives the area's fog, cloud cover, cloud shadows, clearings and night
 * lights. Each frame the caller passes the player, a biome flag and a blend into Tick. Tick fades
 * a shared night factor, builds the light objects once, re-picks which world cells get lights
 * every half second, and then sets each slot's brightness and mist rate. MagiaKraina4195MglaRules
 * holds hash-based noise and timing functions of seed, position and server time, plus the setting
 * clamps, and SelfTest checks their ranges and shapes.
 */
using System;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MagiaRuniczna
{
  /// <summary>
  /// Owns a pool of Max light slots. Slot i is described by the same index across _l, _ps, _rate,
  /// _col, _cx, _cz, _has, _colIdx and _w, so all of these arrays must stay the same length.
  /// </summary>
  internal sealed class MagiaKraina4195Noc
  {
    /// <summary>
    /// Upper bound on lights alive at once; the configured count is clamped to it in Tick.
    /// </summary>
    private const int Max = 8;
    /// <summary>
    /// Bit mask tested against the value returned by WorldGenerator.GetBiome; a candidate cell is
    /// kept only if this bit is set.
    /// </summary>
    private const int PlaskowyzBiome = 1024;
    private GameObject _root;
    private Light[] _l;
    /// <summary>
    /// Per slot: the mist's particle systems, their original emission rates, and their original
    /// start colours, all captured in Build. Rate scales from the stored rates and Tint blends from
    /// the stored colours.
    /// </summary>
    private ParticleSystem[][] _ps;
    private float[][] _rate;
    private Color[][] _col;
    /// <summary>
    /// Scratch candidate buffers reused by Choose. Their size of 25 equals the (2*NightCellR+1)^2
    /// cells scanned around the player.
    /// </summary>
    private readonly int[] _candX = new int[25];
    private readonly int[] _candZ = new int[25];
    private readonly float[] _candD = new float[25];
    /// <summary>
    /// Cell assigned to each slot, and whether the slot currently holds a cell.
    /// </summary>
    private int[] _cx, _cz;
    private bool[] _has;
    private int[] _colIdx;
    private float[] _w; // ostatni mnożnik danego miejsca
    /// <summary>
    /// _built is set before Build runs, so Build is attempted only once even if it throws; _failed
    /// records that it threw.
    /// </summary>
    private bool _built, _failed;
    /// <summary>
    /// Shared night fade from 0 to 1 that scales every light.
    /// </summary>
    private float _night;
    /// <summary>
    /// Time.time deadlines for the next Choose and the next status log line.
    /// </summary>
    private float _next, _logAt;

    private static readonly Color[] Pal = new[]
    {
      new Color(0.66f,0.38f,1.00f), // fiolet nocy
      new Color(0.30f,0.86f,1.00f), // lód
    };

    // Mnożnik jasności nocnego światła przy danym przejściu w biom (bez pulsu i wagi miejsca).
    internal static float LightMul(float blend) => 2.2f * MagiaKraina4195MglaRules.Clamp01(blend);

    /// <summary>
    /// Called every frame. blend is the strength of being inside the biome and also scales
    /// brightness and mist.
    /// </summary>
    internal void Tick(Player pl, bool biome, float blend)
    {
      int n = MagiaKraina4195Mgla.NightV;
      bool night = MagiaKraina4195Night();
      float dt = Time.deltaTime;

      // Moves at 1/8 per second, so a full fade in or out takes 8 s. It targets 1 only at night,
      // inside the biome, and with blend above 0.001.
      _night = Mathf.MoveTowards(_night, night && biome && blend > 0.001f ? 1f : 0f, dt / 8f);

      // Once fully faded, or with no player or zero lights configured, every slot is switched off
      // and the root hidden. This happens only once, while the root is still active.
      if (_night <= 0.001f || pl == null || n <= 0)
      {
        if (_root != null && _root.activeSelf)
        {
          for (int q = 0; q < Max; q++) Off(q);
          _root.SetActive(false);
        }
        return;
      }
      // Build runs lazily the first time lights are needed. _root stays null if it failed early.
      if (!_built && !_failed) Build();
      if (_root == null) return;
      if (!_root.activeSelf) _root.SetActive(true);

      ZNet net = ZNet.instance; WorldGenerator wg = WorldGenerator.instance; ZoneSystem zs = ZoneSystem.instance;
      if (net == null || wg == null || zs == null) return;
      double t = net.GetTimeSeconds();
      int seed = wg.GetSeed();
      var pp = pl.transform.position;

      // co 0,5 s wybór: najbliższe nocne miejsca w biomie
      if (Time.time >= _next)
      {
        // Selection runs at most twice a second. In between, slots keep their cells and only their
        // brightness changes.
        _next = Time.time + 0.5f;
        Choose(seed, t, pp, Math.Min(n, Max), wg, zs);
      }

      // każde: pulsujące światło + mgiełka
      int shown = 0; float dmin = float.MaxValue;
      for (int i = 0; i < Max; i++)
      {
        if (!_has[i]) { Off(i); continue; }
        // Counts lights whose weight from the previous frame is above 0.05, and the distance to
        // the nearest one, for the periodic log line.
        if (_w[i] > 0.05f) { shown++; dmin = Mathf.Min(dmin, Vector3.Distance(_l[i].transform.position, pp)); }
        int col;
        float ox, oz;
        // Recomputed every frame for the slot's cell, so a light fades in and out on the cell's
        // own schedule even between selections.
        float a = MagiaKraina4195MglaRules.NightLight(seed, _cx[i], _cz[i], t, out col, out ox, out oz);
        // Slow pulse of plus or minus 12%, phase-shifted per slot so lights do not beat together.
        float pulse = 1f + 0.12f * Mathf.Sin((float)(t * 1.3) + i * 1.7f);
        // k is the brightness weight without the pulse. It drives both the light's enabled state
        // and the mist rate, and it is stored in _w.
        float k = a * _night * MagiaKraina4195MglaRules.Clamp01(blend);
        // Example: blend 1, a 1, _night 1 and pulse 1.12 give 2.2 × 1.12 ≈ 2.46.
        _l[i].intensity = LightMul(blend) * a * _night * pulse;
        _l[i].enabled = k > 0.002f;
        Rate(i, k);
      }
      if (Time.time >= _logAt)
      {
        _logAt = Time.time + 30f;
        MagiaRunicznaPlugin.Log?.LogInfo("[Kraina 4177] pogoda: nocne światła świecą " + shown
          + " (najbliższe " + (shown > 0 ? dmin.ToString("0") + " m" : "–") + ")");
      }
    }

    /// <summary>
    /// Returns false rather than throwing if EnvMan is missing or the call fails.
    /// </summary>
    private static bool MagiaKraina4195Night()
    {
      try { return EnvMan.instance != null && EnvMan.IsNight(); }
      catch (Exception ex) { MagiaLog.Site("Kraina4195.Night", ex); return false; }
    }


    /// <summary>
    /// Lights only cells that are lit right now and lie in the biome. Slots that are still valid
    /// keep their cell, and free slots take the nearest free candidates.
    /// </summary>
    private void Choose(int seed, double t, Vector3 pp, int n, WorldGenerator wg, ZoneSystem zs)
    {
      // Cells are 45 m squares in world x/z. The scan covers NightCellR cells on each side of the
      // player's cell.
      int gx = Mathf.FloorToInt(pp.x / MagiaKraina4195MglaRules.NightCell);
      int gz = Mathf.FloorToInt(pp.z / MagiaKraina4195MglaRules.NightCell);
      int c = 0;
      for (int X = -MagiaKraina4195MglaRules.NightCellR; X <= MagiaKraina4195MglaRules.NightCellR; X++)
      for (int Z = -MagiaKraina4195MglaRules.NightCellR; Z <= MagiaKraina4195MglaRules.NightCellR; Z++)
      {
        int qx = gx + X, qz = gz + Z;
        float ox, oz;
        // Skips cells dark at this moment, so a cell is picked only during its lit phase.
        if (MagiaKraina4195MglaRules.NightLight(seed, qx, qz, t, out _, out ox, out oz) <= 0.001f) continue;
        float wx = (qx + ox) * MagiaKraina4195MglaRules.NightCell, wz = (qz + oz) * MagiaKraina4195MglaRules.NightCell;
        // The biome is tested at the light's actual offset position inside the cell, not at the
        // cell corner.
        if (((int)wg.GetBiome(wx, wz) & PlaskowyzBiome) == 0) continue;
        // Squared distance is enough here because it is used only to compare and rank.
        _candX[c] = qx; _candZ[c] = qz; _candD[c] = (wx - pp.x) * (wx - pp.x) + (wz - pp.z) * (wz - pp.z); c++;
      }
      // najpierw zostające, potem nowe od najbliższego
      for (int i = 0; i < Max; i++)
      {
        // A slot is released when its cell is no longer a candidate, when its index is at or above
        // n, or when more than n-1 candidates are closer. It is freed only once its weight has
        // faded to 0.01 or less, so lights fade out in place instead of jumping.
        if (!_has[i]) continue;
        int j = -1;
        for (int q = 0; q < c; q++) if (_candX[q] == _cx[i] && _candZ[q] == _cz[i]) { j = q; break; }
        // A kept slot marks its candidate with float.MaxValue so that the fill loop and Rank treat
        // it as taken.
        if (j < 0 || i >= n || Rank(j, c) >= n) { if (_w[i] <= 0.01f) _has[i] = false; }
        else _candD[j] = float.MaxValue; // zajęte
      }
      // Only slots below n are filled, in index order. Each takes the closest unmarked candidate.
      for (int i = 0; i < n; i++)
      {
        if (_has[i]) continue;
        int j = -1; float dbest = float.MaxValue;
        // Linear search for the minimum distance. j stays -1 once every candidate is marked, which
        // ends the fill.
        for (int q = 0; q < c; q++) if (_candD[q] < dbest) { dbest = _candD[q]; j = q; }
        if (j < 0) break;
        int col; float ox, oz;
        // Called again to get the colour, which the scan loop discarded. The offsets match the
        // scan because the same seed, cell and time are used.
        MagiaKraina4195MglaRules.NightLight(seed, _candX[j], _candZ[j], t, out col, out ox, out oz);
        float wx = (_candX[j] + ox) * MagiaKraina4195MglaRules.NightCell, wz = (_candZ[j] + oz) * MagiaKraina4195MglaRules.NightCell;
        _candD[j] = float.MaxValue;
        // Falls back to the generator's terrain height when ZoneSystem reports no ground height
        // for that point.
        if (!zs.GetGroundHeight(new Vector3(wx, 0f, wz), out float gy)) gy = wg.GetHeight(wx, wz);
        _cx[i] = _candX[j]; _cz[i] = _candZ[j]; _has[i] = true;
        // Moves the anchor 1.2 m above ground. The light child adds another 1.5 m, and the mist
        // sits at the anchor.
        _l[i].transform.parent.position = new Vector3(wx, gy + 1.2f, wz);
        // Retints only when the cell's colour differs from the slot's current one.
        if (_colIdx[i] != col) Tint(i, col);
      }
    }

    /// <summary>
    /// Number of other candidates strictly closer than candidate j. Example: distances 100, 50 and
    /// 400 give rank 1 for the first one. Marked candidates at MaxValue never count as closer.
    /// </summary>
    private int Rank(int j, int c)
    {
      int r = 0;
      for (int q = 0; q < c; q++) if (q != j && _candD[q] < _candD[j]) r++;
      return r;
    }

    /// <summary>
    /// Safe to call before Build. It zeroes the light, the mist rate and the stored weight.
    /// </summary>
    private void Off(int i)
    {
      if (_l == null || _l[i] == null) return;
      _l[i].intensity = 0f; _l[i].enabled = false;
      Rate(i, 0f);
      if (_w != null) _w[i] = 0f;
    }

    /// <summary>
    /// Records k as the slot's weight and scales every particle system's rate from its captured
    /// original. Systems are started when needed but never stopped here; a zero rate just stops new
    /// particles.
    /// </summary>
    private void Rate(int i, float k)
    {
      if (_w != null) _w[i] = k;
      var sys = _ps != null ? _ps[i] : null;
      if (sys == null) return;
      for (int j = 0; j < sys.Length; j++)
      {
        if (sys[j] == null) continue;
        var em = sys[j].emission;
        em.rateOverTimeMultiplier = _rate[i][j] * MagiaKraina4195MglaRules.Clamp01(k);
        // Play is needed because instantiated systems may not be playing, and setting a rate alone
        // does not start them.
        if (k > 0.001f && !sys[j].isPlaying) sys[j].Play();
      }
    }

    /// <summary>
    /// Applies palette entry col to the light and the mist. It is always derived from the captured
    /// originals, so repeated tints do not drift.
    /// </summary>
    private void Tint(int i, int col)
    {
      _colIdx[i] = col;
      Color c = Pal[col];
      _l[i].color = c;
      var sys = _ps[i];
      if (sys == null) return;
      for (int j = 0; j < sys.Length; j++)
      {
        if (sys[j] == null) continue;
        var main = sys[j].main;
        Color raw = _col[i][j];
        // Keeps 20% of the original start colour and its alpha. Example: an original red of 0.5
        // toward palette red 0.30 gives 0.34.
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(
          Mathf.Lerp(raw.r, c.r, 0.8f), Mathf.Lerp(raw.g, c.g, 0.8f), Mathf.Lerp(raw.b, c.b, 0.8f), raw.a));
        var pr = sys[j].GetComponent<ParticleSystemRenderer>();
        var mat = pr != null ? pr.material : null;
        if (mat != null)
        {
          // tylko kolory - alfa zostaje z pochodzenia
          if (mat.HasProperty("_TintColor")) { Color tc = mat.GetColor("_TintColor"); mat.SetColor("_TintColor", new Color(c.r, c.g, c.b, tc.a)); }
          if (mat.HasProperty("_Color")) { Color tc = mat.GetColor("_Color"); mat.SetColor("_Color", new Color(c.r, c.g, c.b, tc.a)); }
          // Emission gets the palette colour at 60% strength.
          if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", c * 0.6f);
        }
      }
    }

    /// <summary>
    /// Creates the root, which survives scene loads, and Max anchors, each with a light and, when a
    /// template particle object is found, a scaled mist copy. If no template is found, the lights
    /// work without mist.
    /// </summary>
    private void Build()
    {
      _built = true;
      try
      {
        GameObject src = null;
        // Takes the first name in the list that resolves to an environment particle object.
        foreach (var nm in MagiaKraina4177Swiat.Mist)
        {
          src = MagiaKraina4177Swiat.FindEnvParticles(nm);
          if (src != null) break;
        }
        _root = new GameObject("MR4195_NocneSwiatla");
        UnityEngine.Object.DontDestroyOnLoad(_root);
        _l = new Light[Max];
        _ps = new ParticleSystem[Max][];
        _rate = new float[Max][];
        _col = new Color[Max][];
        _cx = new int[Max]; _cz = new int[Max]; _has = new bool[Max]; _colIdx = new int[Max]; _w = new float[Max];
        for (int i = 0; i < Max; i++)
        {
          var anchor = new GameObject("MR4195_Swiatlo" + i);
          anchor.transform.SetParent(_root.transform, false);
          var ho = new GameObject("MR4195_poswiata"); // odsunięte w górę o 1,5 m
          ho.transform.SetParent(anchor.transform, false);
          ho.transform.localPosition = new Vector3(0f, 1.5f, 0f);
          var l = ho.AddComponent<Light>();
          l.type = LightType.Point;
          l.range = MagiaKraina4195MglaRules.NightRange;
          l.intensity = 0f;
          l.shadows = LightShadows.None;
          l.enabled = false;
          // ForcePixel keeps these lights per-pixel rather than letting Unity demote them to
          // vertex lighting.
          l.renderMode = LightRenderMode.ForcePixel;
          // A colour index of -1 forces the first Tint call to apply.
          _l[i] = l; _colIdx[i] = -1;
          if (src != null)
          {
            var mist = UnityEngine.Object.Instantiate(src, anchor.transform, false);
            mist.name = "MR4195_Mgielka" + i;
            mist.transform.localPosition = Vector3.zero;
            // Shape scaling makes this transform scale shrink the emitter shape, so the copy
            // covers a small area around the light.
            mist.transform.localScale = new Vector3(0.22f, 0.25f, 0.22f);
            var sys = mist.GetComponentsInChildren<ParticleSystem>(true);
            _rate[i] = new float[sys.Length]; _col[i] = new Color[sys.Length];
            for (int j = 0; j < sys.Length; j++)
            {
              var main = sys[j].main;
              main.scalingMode = ParticleSystemScalingMode.Shape;
              // Captures the template's start colour and rate before overriding them, for later
              // use by Tint and Rate.
              _col[i][j] = main.startColor.color;
              var em = sys[j].emission;
              _rate[i][j] = em.rateOverTimeMultiplier;
              // Mist starts silent; Rate raises it once the slot has weight.
              em.rateOverTimeMultiplier = 0f;
            }
            _ps[i] = sys;
            mist.SetActive(true);
          }
          // Initial colours alternate by slot index until Choose assigns cells.
          Tint(i, i & 1);
        }
        MagiaRunicznaPlugin.Log?.LogInfo("[Kraina 4177] pogoda: nocne światła – do " + Max
          + " świateł (ustawione " + MagiaKraina4195Mgla.NightV + "), mgiełka z "
          + (src != null ? src.name : "brak – tylko światło"));
      }
      catch (Exception ex) { _failed = true; MagiaLog.Site("Kraina4195.NocBuild", ex); }
    }
  }

  // czysta część
  internal static class MagiaKraina4195MglaRules
  {
    /// <summary>
    /// Settings section title and configuration key names. Keys ending V2 are read separately from
    /// V1 keys.
    /// </summary>
    internal const string Section = "15d - Świat – mgła i chmury Płaskowyżu (lokalne)";
    internal const string KFog = "KrainaMglaSilaV2";
    internal const string KClouds = "KrainaChmuryV1";
    internal const string KCloudY = "KrainaChmuryWysokoscV1";
    internal const string KShade = "KrainaCienChmurV2";
    internal const string KCull = "KrainaZanikanieOzdobV1";
    internal const string KCover = "KrainaZachmurzenieV1";
    internal const float DefFog = 1.0f;
    internal const float OldFog = 1.6f;
    internal const float DefClouds = 1.0f;
    internal const float DefCloudY = 74f;
    internal const float DefShade = 0.25f;
    internal const float OldShade = 0.35f;
    internal const float DefCover = 0.5f;
    internal const float DefCull = 0.02f;
    internal const float OldCull = 0.012f;
    /// <summary>
    /// Base number of cloud patches, scaled by the clouds setting in PatchCount.
    /// </summary>
    internal const int Patches = 14;
    internal const float CookieSize = 900f;
    internal const int CookieRes = 128;
    internal const float Cover = 0.44f;
    internal const float Soft = 0.12f;
    internal const float WindSpeed = 2.5f;
    internal const float ShadeFog = 0.25f;
    internal const float AmbShare = 0.5f;
    // chmury: płaty co 70 m, Y losowe
    internal const float CloudMinDist = 40f;
    internal const float CloudMaxDist = 200f;
    internal const float CloudCell = 70f;
    internal const float CloudJitterY = 3f;

    internal const string KClear = "KrainaPrzejasnieniaV1";
    internal const string KClearMin = "KrainaPrzejasnieniaCoIleMinutV1";

    internal const string KNight = "KrainaNocneSwiatlaV1";
    internal const float DefClear = 1f;
    internal const float DefClearMin = 4f;
    internal const int DefNight = 4;
    internal const float ClearDur = 150f;
    internal const float ClearRamp = 25f;
    internal const float ClearWidth = 0.28f;
    internal const float FogClear = 0.35f;
    /// <summary>
    /// Night light grid cell size in metres, together with the light range, the fade length, the
    /// lifetime bounds and the per-cycle chance that a cell lights.
    /// </summary>
    internal const float NightCell = 45f;
    internal const float NightRange = 18f;
    internal const float NightIntensity = 2.2f;
    internal const float NightFade = 5f;
    internal const float NightLifeMin = 20f;
    internal const float NightLifeMax = 60f;
    internal const float NightChance = 0.55f;
    internal const int NightCellR = 2;

    /// <summary>
    /// Clamps to 0..1 and lets NaN through unchanged.
    /// </summary>
    internal static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);

    /// <summary>
    /// Each setting clamp maps NaN to its default and limits the value to its range. Example:
    /// Fog(99) gives 3, and CloudY(10) gives 40.
    /// </summary>
    internal static float Fog(float v) => float.IsNaN(v) ? DefFog : Math.Max(0.5f, Math.Min(3f, v));
    internal static float Clouds(float v) => float.IsNaN(v) ? DefClouds : Math.Max(0f, Math.Min(2f, v));
    internal static float CloudY(float v) => float.IsNaN(v) ? DefCloudY : Math.Max(CloudMinDist, Math.Min(140f, v));
    internal static float Shade(float v) => float.IsNaN(v) ? DefShade : Math.Max(0f, Math.Min(0.8f, v));
    internal static float ClearF(float v) => float.IsNaN(v) ? DefClear : Math.Max(0f, Math.Min(1f, v));
    internal static float ClearMinF(float v) => float.IsNaN(v) ? DefClearMin : Math.Max(3f, Math.Min(30f, v));
    /// <summary>
    /// Integer lights setting, limited to 0..8 to match the slot pool.
    /// </summary>
    internal static int NightF(int v) => Math.Max(0, Math.Min(8, v));
    internal static float CoverF(float v) => float.IsNaN(v) ? DefCover : Math.Max(0.1f, Math.Min(0.9f, v));
    internal static float Cull(float v) => float.IsNaN(v) ? DefCull : Math.Max(0.005f, Math.Min(0.1f, v));

    /// <summary>
    /// Rounds 14 × clouds, clamped to 0..2, so the result is 0 to 28 patches.
    /// </summary>
    internal static int PatchCount(float clouds) => (int)Math.Round((double)(Patches * Clouds(clouds)));

    /// <summary>
    /// Integer hash of two coordinates and a seed. It depends on unchecked wrapping of int
    /// overflow, then xor-shift and multiply mixing.
    /// </summary>
    private static uint Hash(int x, int y, int seed)
    {
      int h = seed * 374761393 + x * 668265263 + y * -2048144777;
      uint u = (uint)h; u = (u ^ (u >> 13)) * 1274126177u; return u ^ (u >> 16);
    }

    /// <summary>
    /// Wraps coordinates into 0..period-1, even for negative inputs, so the noise tiles. The low 24
    /// bits of the hash become a value in 0..1.
    /// </summary>
    private static float Lattice(int x, int y, int period, int seed)
    {
      x %= period; if (x < 0) x += period;
      y %= period; if (y < 0) y += period;
      return (float)(Hash(x, y, seed) & 0xFFFFFFu) / 16777215f;
    }

    /// <summary>
    /// Value noise with period cells across the unit square. The four corner values are blended
    /// bilinearly with smoothstep weights. Example: u = 0.5 at period 6 falls exactly on lattice
    /// column 3, where fx = 0.
    /// </summary>
    private static float Value(float u, float v, int period, int seed)
    {
      float ux = u * period, vy = v * period;
      int x0 = (int)Math.Floor((double)ux), y0 = (int)Math.Floor((double)vy);
      float fx = ux - x0, fy = vy - y0;
      fx = fx * fx * (3f - 2f * fx); fy = fy * fy * (3f - 2f * fy);
      float a = Lattice(x0, y0, period, seed), b = Lattice(x0 + 1, y0, period, seed),
        c = Lattice(x0, y0 + 1, period, seed), d = Lattice(x0 + 1, y0 + 1, period, seed);
      // Bilinear interpolation: the bottom edge blend plus fy times the difference between the top
      // and bottom edge blends.
      return a + (b - a) * fx + ((c + (d - c) * fx) - (a + (b - a) * fx)) * fy;
    }

    /// <summary>
    /// Two octaves with weights 0.65 and 0.35, which sum to 1, so the result stays in 0..1. Both
    /// periods are whole numbers, so Noise(u+1, v) equals Noise(u, v).
    /// </summary>
    internal static float Noise(float u, float v, int seed)
    {
      return 0.65f * Value(u, v, 6, seed) + 0.35f * Value(u, v, 13, seed + 7919);
    }

    internal static float Cloud(float u, float v, int seed) => Cloud(u, v, seed, Cover);

    /// <summary>
    /// Soft step centred on thr and 0.24 wide: noise at thr-0.12 gives 0, at thr gives 0.5, and at
    /// thr+0.12 gives 1.
    /// </summary>
    internal static float Cloud(float u, float v, int seed, float thr)
    {
      float w = Clamp01((Noise(u, v, seed) - (thr - Soft)) / 0.24f);
      return w * w * (3f - 2f * w);
    }

    // próg po posortowanych próbkach 48x48 szumu tego ziarna
    internal static float Threshold(int seed, float cover)
    {
      // Samples the noise at the centres of a 48×48 grid, 2304 values, for this seed.
      float[] s = new float[48*48];
      for (int y = 0; y < 48; y++)
        for (int x = 0; x < 48; x++) s[y*48+x] = Noise((x + 0.5f) / 48f, (y + 0.5f) / 48f, seed);
      Array.Sort(s);
      // Takes the (1-cover) quantile so that about a cover fraction of the samples lies above it.
      // Example: cover 0.5 gives index round(1151.5), which is 1152. A higher cover gives a lower
      // threshold.
      int i = (int)Math.Round((1f - CoverF(cover)) * (s.Length - 1));
      return s[Math.Max(0, Math.Min(s.Length - 1, i))];
    }

    /// <summary>
    /// Wind offset for the cloud texture. The direction is fixed per seed, the speed is 2.5 m/s,
    /// and the offset wraps at the texture size.
    /// </summary>
    internal static void Drift(int seed, double t, out float dx, out float dy)
    {
      // Angle in 0.1° steps taken from the seed hash.
      double ang = Hash(seed, 17, 4195) % 3600u / 3600.0 * Math.PI * 2.0;
      // C# % keeps the sign of the dividend, so each offset stays within -900..900. Example: t =
      // 100 gives a 250 m displacement.
      dx = (float)(t * WindSpeed * Math.Cos(ang) % CookieSize);
      dy = (float)(t * WindSpeed * Math.Sin(ang) % CookieSize);
    }

    /// <summary>
    /// Smoothstep of x clamped to 0..1.
    /// </summary>
    private static float Smooth(double x)
    {
      float w = Clamp01((float)x); return w * w * (3f - 2f * w);
    }

    private static double Frac(double x) => x - Math.Floor(x);

    // przejaśnienie: oś i położenie pasa, okres ze slidera
    internal static float Clearing(int seed, double t, float minutes, out float front, out int axis)
    {
      front = 0f; axis = 0;
      // The cycle length is the clamped minutes setting in seconds. Its minimum of 3 minutes, 180
      // s, exceeds the 150 s clearing, so every cycle has a gap without a clearing.
      double p = ClearMinF(minutes) * 60.0;
      // Per-seed phase shift, so different worlds are not in sync.
      double s = t + Hash(seed, 31, 4195) % 10000u / 10000.0 * p;
      long k = (long)Math.Floor(s / p);
      double into = s - k * p;
      // A per-cycle hash picks the axis from bit 0, the direction from bit 1, and the starting
      // front position from higher bits.
      uint h = Hash(seed, (int)(k & 0x7fffffff), 4196);
      axis = (int)(h & 1u);
      double sign = (h & 2u) != 0u ? 1.0 : -1.0;
      // The front crosses one full texture width over the 150 s clearing and wraps around with
      // Frac.
      front = (float)Frac((h >> 8) % 1000u / 1000.0 + sign * into / ClearDur);
      if (into >= ClearDur) return 0f;
      // Ramps up over the first 25 s and down over the last 25 s. Example: into = 10 gives
      // Smooth(0.4) × 1 = 0.352.
      return Smooth(into / ClearRamp) * Smooth((ClearDur - into) / ClearRamp);
    }

    // mnożnik stropu chmur wzdłuż pasa; 1 = bez dziury
    internal static float HoleMul(float u, float v, int axis, float front, float strength)
    {
      // Strength 0 or below leaves the cloud ceiling unchanged.
      if (strength <= 0f) return 1f;
      // Wrapped distance, from 0 to 0.5, between the coordinate on the chosen axis and the front.
      // It is continuous across the texture seam.
      double d = Math.Abs(Frac((axis == 0 ? u : v) - front + 0.5) - 0.5);
      // Full effect at the front, fading to none 0.28 away. Example: u = 0.2 at front 0.2 with
      // strength 1 gives 0, and u = 0.7 gives 1.
      float f = Smooth(1.0 - d / ClearWidth);
      return 1f - Clamp01(strength) * f;
    }

    /// <summary>
    /// Brightness, from 0 to 1, of a cell's night light at time t. Each cell runs its own repeating
    /// cycle of lifetime plus dark time, and each cycle decides again whether it lights, its colour
    /// and its position in the cell.
    /// </summary>
    internal static float NightLight(int seed, int cx, int cz, double t, out int color, out float ox, out float oz)
    {
      // Fixed per-cell hash; it sets the lifetime, the period and the phase.
      uint ch = Hash(cx * 7919 + cz, cz * 104729 - cx, seed ^ 0x4195);
      // Lifetime spans 20..60 s.
      float life = NightLifeMin + (ch % 1000u) / 999f * (NightLifeMax - NightLifeMin);
      // Period is the lifetime plus 10..39 s, so there are always at least 10 s of darkness per
      // cycle.
      double period = life + 10.0 + (ch >> 10) % 30u;
      double far = t + (ch >> 16) % 1000u / 1000.0 * period;
      long cyc = (long)Math.Floor(far / period);
      double into = far - cyc * period;
      uint h = Hash((int)(cyc & 0x7fffffff), (int)ch, seed + 4197);
      color = (int)(h & 1u);
      // Offsets are fractions of a cell from 0.15 to about 0.85, keeping lights away from cell
      // edges. They change only between cycles.
      ox = 0.15f + (((h >> 4) % 1000u) / 1000f) * 0.7f;
      oz = 0.15f + (((h >> 14) % 1000u) / 1000f) * 0.7f;
      // Lights in 55% of cycles. The light is dark after its lifetime.
      if ((h >> 24) % 100u >= (uint)(NightChance * 100f) || into >= life) return 0f;
      // Fades in and out over 5 s. Example: with a 30 s lifetime, into = 2 and into = 28 both give
      // 0.352.
      return Smooth(into / NightFade) * Smooth((life - into) / NightFade);
    }

    /// <summary>
    /// Shadow texture alpha. It equals LightMul at full blend.
    /// </summary>
    internal static float CookieAlpha(float cloud, float shade) => 1f - Shade(shade) * Clamp01(cloud);

    /// <summary>
    /// 1 outside the biome. At full blend it is the fog setting raised by up to 25% under cloud.
    /// Example: fog 1, cloud 1 and blend 1 give 1.25.
    /// </summary>
    internal static float FogMul(float fog, float blend, float cloud)
    {
      return 1f + (Fog(fog) * (1f + ShadeFog * Clamp01(cloud)) - 1f) * Clamp01(blend);
    }

    /// <summary>
    /// Sunlight dimming under cloud inside the biome. Example: shade 0.25, cloud 1 and blend 1 give
    /// 0.75.
    /// </summary>
    internal static float LightMul(float shade, float cloud, float blend)
    {
      return 1f - Shade(shade) * Clamp01(cloud) * Clamp01(blend);
    }

    /// <summary>
    /// Ambient light gets half the sunlight dimming. The same example gives 0.875.
    /// </summary>
    internal static float AmbMul(float shade, float cloud, float blend)
    {
      return 1f - AmbShare * Shade(shade) * Clamp01(cloud) * Clamp01(blend);
    }

    /// <summary>
    /// Never lowers a stored value below the clamped setting. Example: the old 0.012 with the
    /// default gives 0.02, and 0.04 is kept.
    /// </summary>
    internal static float CullScreen(float last, float cull)
    {
      return Math.Max(last, Cull(cull));
    }

    /// <summary>
    /// Runs fixed checks of the rules above. It returns false with a reason text at the first check
    /// that fails.
    /// </summary>
    internal static bool SelfTest(out string why)
    {
      why = "";
      const int seed = 12345;

      // szum powtarza się co 1 (szwy tekstury)
      for (int i = 0; i < 50; i++)
      {
        // Checks that noise shifted by whole units is unchanged and stays within 0..1.
        float u = i * 0.0173f, v = i * 0.0311f;
        if (Math.Abs(Noise(u, v, seed) - Noise(u + 1f, v - 1f, seed)) > 0.0001f)
        { why = "szum nie powtarza się (szwy tekstury)"; return false; }
        float n = Noise(u, v, seed);
        if (n < 0f || n > 1f) { why = "szum poza 0..1"; return false; }
      }
      // próg z posortowanych próbek daje zadane zakrycie na siatce 64x64
      foreach (int tseed in new[] { seed, 7, -991, 2026 })
        foreach (float cover in new[] { 0.3f, 0.5f, 0.7f })
        {
          // For four seeds and three cover values, the measured share of a 64×64 grid above 0.5
          // must be within 0.08 of the requested cover.
          float thr = Threshold(tseed, cover);
          int on = 0, total = 0;
          for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            { total++; if (Cloud(x / 64f, y / 64f, tseed, thr) > 0.5f) on++; }
          float frac = on / (float)total;
          if (Math.Abs(frac - cover) > 0.08f)
          { why = "zakrycie chmurami " + frac.ToString("0.00")
              + " (oczekiwane " + cover.ToString("0.00") + ")"; return false; }
        }
      // A higher cover must give a lower threshold, and repeated calls must give the same value.
      if (Threshold(seed, 0.3f) <= Threshold(seed, 0.7f) || Threshold(seed, 0.5f) != Threshold(seed, 0.5f))
      { why = "próg zakrycia"; return false; }
      // The default light count as a share of the slot pool, 4/8 = 0.5, must not exceed the
      // lighting chance of 0.55, and the default shade must stay below the old one.
      float dNight = DefNight / 8f;
      if (dNight > NightChance || DefShade >= OldShade)
      { why = "więcej słońca (t658u)"; return false; }
      // The same inputs must give the same output, and a different seed must change the noise.
      bool det = Cloud(0.3f, 0.6f, seed) == Cloud(0.3f, 0.6f, seed)
        && Noise(0.3f, 0.6f, seed) != Noise(0.3f, 0.6f, seed + 1);
      if (!det) { why = "niedeterministycznie / bez ziarna"; return false; }
      float dx0, dy0, dx1, dy1, dx2, dy2;
      Drift(seed, 0, out dx0, out dy0);
      Drift(seed, 100, out dx1, out dy1);
      // Drift must be 0 at t = 0 and 250 m after 100 s.
      if (dx0 != 0f || dy0 != 0f || Math.Abs(Math.Sqrt((dx1-dx0)*(dx1-dx0)+(dy1-dy0)*(dy1-dy0)) - 250.0) > 0.01)
      { why = "wiatr"; return false; }
      // At a very large t the wrap must keep the offsets within the texture size.
      Drift(seed, 1000000000.0, out dx2, out dy2);
      if (Math.Abs(dx2) > CookieSize || Math.Abs(dy2) > CookieSize)
      { why = "wiatr bez okresu"; return false; }

      // Fog must be neutral at zero blend or with the defaults and no cloud, and at most 1.26
      // under full cloud.
      if (FogMul(1f, 0f, 1f) != 1f || Math.Abs(FogMul(1f, 1f, 0f) - 1f) > 0.000001f
        || FogMul(1f, 1f, 1f) > 1.26f)
      { why = "mgła"; return false; }
      // Shadow dimming must be at most 40%, must vanish with no cloud or zero blend, and ambient
      // must never be darker than sunlight.
      if (LightMul(0.25f, 1f, 1f) < 0.6f || LightMul(0.25f, 0f, 1f) != 1f
        || LightMul(0.25f, 1f, 0f) != 1f
        || AmbMul(0.25f, 1f, 1f) < LightMul(0.25f, 1f, 1f))
      { why = "cień"; return false; }
      if (CookieAlpha(1f, 0.25f) != LightMul(0.25f, 1f, 1f)
        || CookieAlpha(0f, 0.25f) != 1f)
      { why = "tekstura cienia"; return false; }
      if (Fog(99f) != 3f || Fog(float.NaN) != DefFog
        || Clouds(-1f) != 0f || CloudY(10f) != CloudMinDist || Shade(5f) != 0.8f
        || CoverF(0f) != 0.1f || CoverF(float.NaN) != DefCover || Cull(0f) != 0.005f)
      { why = "granice ustawień"; return false; }

      // Patch counts at the default, zero and double the cloud setting.
      if (PatchCount(DefClouds) != Patches || PatchCount(0f) != 0 || PatchCount(2f) != Patches * 2)
      { why = "liczba płatów"; return false; }
      if (CullScreen(OldCull, DefCull) != DefCull || CullScreen(0.04f, DefCull) != 0.04f)
      { why = "zanikanie ozdób"; return false; }

      // przejaśnienie: zakres, pełna siła i czas trwania w godzinie
      int fullCount = 0; float maxClear = 0f;
      // Samples one hour every 5 s. Full-strength samples must number 60..360, that is 300..1800
      // s.
      for (double tt = 0; tt < 3600; tt += 5)
      {
        float s, front; int axis;
        s = Clearing(seed, tt, DefClearMin, out front, out axis);
        if (s < 0f || s > 1f || front < 0f || front >= 1f)
        { why = "przejaśnienie poza zakresem"; return false; }
        if (s > 0.99f) fullCount++;
        maxClear = Math.Max(maxClear, s);
      }
      if (maxClear < 0.99f || fullCount < 60 || fullCount > 360)
      { why = "przejaśnienie: pełne " + fullCount; return false; }
      float front1, front2;
      int axis1, axis2;
      if (Clearing(seed, 1234.5, DefClearMin, out front1, out axis1) != Clearing(seed, 1234.5, DefClearMin, out front2, out axis2)
        || front1 != front2 || axis1 != axis2)
      { why = "przejaśnienie niedeterministyczne"; return false; }
      // The band must fully open at the front, leave the far side untouched, be identical one
      // texture width away, and do nothing at zero strength.
      if (Math.Abs(HoleMul(0.2f, 0.7f, 0, 0.2f, 1f)) > 0.0001f
        || HoleMul(0.7f, 0.7f, 0, 0.2f, 1f) != 1f
        || Math.Abs(HoleMul(0.05f, 0.3f, 1, 0.98f, 1f) - HoleMul(1.05f, 1.3f, 1, 0.98f, 1f)) > 0.0001f
        || HoleMul(0.2f, 0.2f, 0, 0.2f, 0f) != 1f)
      { why = "pas przejaśnienia"; return false; }

      // nocne światła - część miejsc świeci, kolory tylko 2
      int lit = 0, cells = 0;
      // Samples the 13×13 cells around the origin, 169 in all, at t = 5000. Colours must be 0 or 1
      // and offsets must stay inside the cell.
      for (int x = -6; x <= 6; x++)
        for (int z = -6; z <= 6; z++)
        {
          cells++;
          int col; float ox, oz;
          if (NightLight(seed, x, z, 5000, out col, out ox, out oz) > 0.5f) lit++;
          if (col < 0 || col > 1 || ox < 0.1f || ox > 0.9f || oz < 0.1f || oz > 0.9f)
          { why = "światło nocne: miejsce/kolor"; return false; }
        }
      // Between 16 and 84 of the 169 cells must be lit above 0.5.
      if (lit < cells / 10 || lit > cells / 2)
      { why = "światła nocne: świeci " + lit + "/" + cells; return false; }
      // w jednym miejscu światło żyje najwyżej ~60 s
      float maxRow = 0f, maxRun = 0f;
      // Tracks the longest continuous lit run of one cell at 0.5 s steps. It must be at least the
      // fade time and at most about the maximum lifetime.
      for (double tt = 0; tt < 2000; tt += 0.5)
      {
        int col; float ox, oz;
        if (NightLight(seed, 3, -2, tt, out col, out ox, out oz) > 0.001f)
        { maxRow += 0.5f; maxRun = Math.Max(maxRun, maxRow); }
        else maxRow = 0f;
      }
      if (maxRun > NightLifeMax + 1 || maxRun < NightFade)
      { why = "światło nocne żyje " + maxRun + " s"; return false; }

      if (ClearMinF(1f) != 3f || ClearF(2f) != 1f || NightF(99) != 8 || NightF(-1) != 0)
      { why = "granice ustawień pogody"; return false; }

      // The defaults must stay moderate, and the default fog must be lighter than the old fog
      // value.
      if (DefFog > 2f || DefShade > 0.5f || DefClear > 1.5f)
      { why = "za mocno (umiarkowanie, t651u)"; return false; }
      float oldFog = OldFog;
      if (DefFog >= oldFog || DefFog < 0.5f)
      { why = "mgła rzadsza niż w V1 (t690u)"; return false; }

      return true;
    }
  }
}
