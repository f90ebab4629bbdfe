/*
 * Generates moss and hanging decoration spots for the mushroom forest. Moss scatters moss carpets
 * and mounds around mushroom spots already in a list. MossFit decides whether a moss spot sits
 * well on a ground height function and gives its height and tilt. UnderArch places hangs under an
 * arch's underside profile, plus moss and glowing ground pieces beneath it. All placement draws
 * come from a private Rng seeded by seed, position and a salt, so the same inputs give the same
 * spots only while the order of draws is kept; firefly colour and night mist helpers sit
 * alongside, and SelfTest checks it all without the engine.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna {

// Ozdoby lasu grzybowego trzeciej krainy (patch4189).
internal static class MagiaKraina4189Rules {
  /// <summary>
  /// Model ids for the two moss kinds and the two hang kinds; IsMoss and IsHang compare against
  /// exactly these strings.
  /// </summary>
  internal const string MossCarpet = "109";
  internal const string MossMound = "110";
  internal const string HangMoss = "111";
  internal const string HangRoots = "112";
  /// <summary>
  /// Cluster tags written into generated spots, so SelfTest and other code can tell moss, hangs and
  /// shade pieces apart.
  /// </summary>
  internal const int MossCluster = -40;
  internal const int HangCluster = -41;
  internal const int ShadeCluster = -42;
  /// <summary>
  /// Upper limit on moss spots one Moss call adds, counted across all mushrooms.
  /// </summary>
  internal const int MossMax = 40;
  /// <summary>
  /// Per unit of scale, how far ground may fall below (MossSkirt) or rise above (MossBury) the
  /// local ground plane under the footprint before MossFit rejects the moss.
  /// </summary>
  internal const double MossSkirt = 0.22;
  internal const double MossBury = 0.8;
  // stroma ściana to skała, nie poszycie
  internal const double MossMaxSlope = 0.75;
  /// <summary>
  /// Offset added to the arch underside before anchoring a hang, and the least clearance in metres
  /// between that anchor and the ground for a hang to be placed.
  /// </summary>
  internal const double HangInset = 0.1;
  internal const double HangMinClear = 4;
  internal static readonly float[] FlyColA = {0.8f, 1f, 0.35f, 1f};
  internal static readonly float[] FlyColB = {1f, 0.95f, 0.35f, 1f};
  internal static readonly string[] FlyTintProps = {"_TintColor", "_Color", "_EmissionColor"};
  internal const float FireflyRate = 6;
  // większe, żeby raz na jakiś czas błysnął
  internal const float FlySizeMin = 0.07f, FlySizeMax = 0.15f;
  internal const float NightMistAdd = 0.3f;
  // odcień zostaje żółty, jasność rośnie z najjaśniejszą składową
  internal const float FlyBright = 1.3f;
  /// <summary>
  /// Keeps a fixed yellow ratio and scales it by the brightest input channel times FlyBright,
  /// passing alpha through. Example: (1,1,1,0.5) gives m=1, k=1.3 and (1.17, 1.2675, 0.455, 0.5). A
  /// black input uses m=1 rather than giving zero.
  /// </summary>
  internal static float[] FlyTint(float r, float g, float b, float a) {
    float m = Math.Max(r, Math.Max(g, b)); if (m <= 0) m = 1;
    float k = m * FlyBright;
    return new float[] {0.9f * k, 0.975f * k, 0.35f * k, a};
  }
  /// <summary>
  /// Adds up to NightMistAdd as night goes from 0 to 1, with night clamped to that range and the
  /// result capped at 1; pulse 0.9 at night 1 gives 1.2, capped to 1.
  /// </summary>
  internal static float NightPuff(float pulse, float night) {
    return (float)Math.Min(1, pulse + NightMistAdd * Math.Max(0, Math.Min(1, night)));
  }

  /// <summary>
  /// Giant and Small together make up IsShroom; ShadeGlow is the pool UnderArch picks glowing
  /// ground pieces from.
  /// </summary>
  static readonly string[] Giant = {"01", "16", "19", "14", "15", "20"};
  static readonly string[] Small = {"02", "03", "04", "18", "21", "23", "55", "93", "94", "95", "96"};
  static readonly string[] ShadeGlow = {"04", "18", "55", "10"};

  internal static bool IsGiant(string id) { return Array.IndexOf(Giant, id) >= 0; }
  internal static bool IsShroom(string id) { return IsGiant(id) || Array.IndexOf(Small, id) >= 0; }
  internal static bool IsMoss(string id) { return id == MossCarpet || id == MossMound; }
  internal static bool IsHang(string id) { return id == HangMoss || id == HangRoots; }
  // Promień śladu modelu.
  internal static double RimOf(string id) { return id == MossMound ? 1.0 : 1.8; }
  /// <summary>
  /// Model length per hang id, which UnderArch uses to cap scale; unknown ids get 3.
  /// </summary>
  internal static double HangLen(string id) {
    switch (id) {
      case HangMoss: return 3.5;
      case HangRoots: return 4.8;
      case "104": return 5.9;
      case "105": return 9.1;
      default: return 3.0;
    }
  }

  // Sam mech przy grzybach.
  internal static void Moss(int seed, int zx, int zz, List<MagiaKraina4179PlaceRules.Spot> outList) {
    // Only spots present on entry are visited, so moss appended here never seeds more moss.
    int seedCount = outList.Count;
    int added = 0;
    // Salt 1891 keeps this stream apart from UnderArch's for the same seed.
    var rng = new Rng(seed, zx, zz, 1891);
    var moved = new List<MagiaKraina4179PlaceRules.Spot>(MossMax);
    for (int i = 0; i < seedCount && added < MossMax; i++) {
      MagiaKraina4179PlaceRules.Spot p = outList[i];
      // Bridges, wall and tilted spots, cluster -15 and non-mushrooms get no moss.
      if (p.Bridge || p.Wall != 0 || p.Tilt != 0 || p.Cluster == -15 ||
          !IsShroom(p.Id)) continue;
      bool giant = IsGiant(p.Id);
      // Giants get 2 or 3 pieces; small mushrooms get one with 55% chance, otherwise none.
      int n = giant ? 2 + (rng.U() < 0.5 ? 1 : 0) : (rng.U() < 0.55 ? 1 : 0);
      // Base distance scales with mushroom size, never below half; a giant at scale 2 starts 2.6 m
      // out, plus up to 1.6 m more.
      double dist = (giant ? 1.3 : 0.5) * Math.Max(0.5, p.Scale);
      // At most n*3 tries per mushroom, so crowded spots can end with fewer than n pieces.
      for (int copies = 0, tries = 0; copies < n && added < MossMax && tries < n * 3; tries++) {
        double a = rng.U() * Math.PI * 2;
        double d = dist + rng.U() * (giant ? 1.6 : 1.0);
        bool srodek = rng.U() < 0.35;
        var s = new MagiaKraina4179PlaceRules.Spot {
          Id = srodek ? MossMound : MossCarpet,
          X = p.X + Math.Cos(a) * d, Z = p.Z + Math.Sin(a) * d,
          Yaw = (float)(rng.U() * 360),
          Scale = (float)(srodek ? 0.7 + rng.U() * 0.5 : 0.6 + rng.U() * 0.55),
          Sink = 0.04f, Align = 1f, Cluster = MossCluster
        };
        bool odrzucony = false;
        // A candidate closer than 1.4 m to any moss accepted in this call is dropped; spots
        // already in the list are not checked.
        for (int q = 0; q < moved.Count; q++) {
          double dx = moved[q].X - s.X, dz = moved[q].Z - s.Z;
          if (dx * dx + dz * dz < 1.4 * 1.4) { odrzucony = true; break; }
        }
        if (odrzucony) continue;
        moved.Add(s); added++; copies++;
      }
    }
    // New spots go only at the end, so the input order is unchanged.
    outList.AddRange(moved);
  }
  // Mech zostaje tylko gdy przykrywa ślad modelu, obrzeże może zejść najwyżej o skirt.
  internal static bool MossFit(Func<double, double, double> ground, MagiaKraina4179PlaceRules.Spot s, out double y, out double gx, out double gz, out string why) {
    // Outputs are set first so a rejected spot still leaves defined values.
    y = 0; gx = 0; gz = 0; why = null;
    double sc = s.Scale;
    // A carpet at scale 1 has rim 1.8, so slope probes sit 1.26 m from the centre.
    double rim = RimOf(s.Id) * sc;
    double rr = 0.7 * rim; // obręcz lekko do środka
    double g0 = ground.Invoke(s.X, s.Z);
    // Spadek jest jeden dla całego śladu; zbyt strome miejsca nie dostają mechu wcale.
    double ex = (ground.Invoke(s.X + rr, s.Z) - ground.Invoke(s.X - rr, s.Z)) / (2 * rr);
    double ez = (ground.Invoke(s.X, s.Z + rr) - ground.Invoke(s.X, s.Z - rr)) / (2 * rr);
    if (Math.Sqrt(ex * ex + ez * ez) > MossMaxSlope) { why = "stromo"; return false; }
    // Tests 12 points on a ring at 0.95 rim and 6 on an inner ring at half rim, turned 30 degrees,
    // against the plane. Ground below it by more than MossSkirt*scale fails as "wisi", above by
    // more than MossBury*scale as "zakopany". Example: ground dropping from 40 to 39 past x=1
    // gives ex≈-0.397; the ring point at u=1.71 sits 0.32 under the plane, past 0.22.
    for (int k = 0; k < 18; k++) {
      double rho = k < 12 ? rim * 0.95 : rim * 0.5;
      double ang = (k < 12 ? k / 12.0 : (k - 12) / 6.0 + 1 / 12.0) * Math.PI * 2;
      double u = Math.Cos(ang) * rho, v = Math.Sin(ang) * rho;
      double dy = ground.Invoke(s.X + u, s.Z + v) - (g0 + ex * u + ez * v);
      if (dy < -MossSkirt * sc) { why = "wisi"; return false; }
      if (dy > MossBury * sc) { why = "zakopany"; return false; }
    }
    // Returns the negated gradient as tilt and the centre height lowered by Sink times scale; flat
    // ground at 40 with Sink 0.04 gives 39.96.
    gx = -ex; gz = -ez;
    y = g0 - s.Sink * sc;
    return true;
  }

  // Dolna krawędź przekroju łuku, w metrach względem korony skały, co 1 m od X0.
  static readonly Prof[] Profs = {
    Pf("106", -12, new double[] {-6.72, -5.83, -5.37, -5.02, -4.77, -4.45, -4.31, -4.08, -3.67, -3.40, -3.10, -3.01, -2.92, -2.89, -2.70, -2.55, -2.55, -2.57, -2.72, -3.05, -3.70, -4.29, -4.93, -5.50, -6.25}),
    Pf("107", -22, new double[] {-11.42, -10.44, -9.26, -8.81, -7.61, -7.04, -6.50, -6.14, -5.74, -5.31, -4.89, -4.68, -4.41, -4.18, -3.95, -3.73, -3.57, -3.42, -3.26, -3.33, -3.62, -3.99, -4.23, -4.34, -4.35, -4.70, -4.80, -5.05, -5.35, -5.39, -5.25, -5.25, -5.28, -5.40, -5.73, -5.95, -6.51, -7.06, -7.40, -7.76, -8.04, -8.90, -9.64, -10.47, -11.33}),
    Pf("108", -35, new double[] {-16.01, -15.95, -16.02, -15.16, -14.40, -13.40, -12.46, -11.43, -10.84, -10.34, -9.79, -9.23, -8.65, -8.31, -7.97, -7.51, -7.29, -7.16, -7.08, -6.58, -6.15, -6.01, -5.93, -5.55, -5.38, -5.38, -5.44, -5.56, -5.62, -5.65, -5.96, -5.97, -5.93, -6.02, -6.22, -6.34, -6.49, -6.37, -6.37, -6.37, -6.16, -6.06, -6.13, -6.26, -5.95, -5.91, -5.83, -5.47, -5.34, -5.39, -5.52, -5.83, -6.23, -6.25, -6.25, -6.62, -6.90, -7.21, -7.57, -8.31, -8.77, -9.09, -9.13, -9.94, -11.06, -12.05, -13.18, -14.61, -16.30, -17.20, -18.01})
  };
  static Prof Pf(string id, int x0, double[] b) { return new Prof { Id = id, X0 = x0, B = b }; }
  /// <summary>
  /// Interpolates the underside linearly between 1 m samples starting at X0; x outside the table or
  /// an unknown id gives NaN. Example: "106" at xl=-11.5 gives u=0.5, halfway between -6.72 and
  /// -5.83, so -6.275.
  /// </summary>
  internal static double Under(string id, double xl) {
    foreach (Prof p in Profs) {
      if (p.Id != id) continue;
      double u = xl - p.X0;
      int i = (int)Math.Floor(u);
      if (i < 0 || i >= p.B.Length - 1) return double.NaN;
      double f = u - i;
      return p.B[i] * (1 - f) + p.B[i + 1] * f;
    }
    return double.NaN;
  }

  // Zwisy i mech pod łukiem.
  internal static void UnderArch(int seed, MagiaKraina4179PlaceRules.Spot arch, double yTop, Func<double, double, double> ground, List<MagiaKraina4179PlaceRules.Spot> outList) {
    // Arches with no model get nothing.
    MagiaKraina4187Rules.ArchModel m = MagiaKraina4187Rules.ArchOf(arch.Id);
    if (m == null) return;
    double sc = arch.Scale;
    double ang = arch.Yaw * Math.PI / 180;
    double ca = Math.Cos(ang), sa = Math.Sin(ang);
    // Keeps 3 m clear of each end of the span.
    double half = m.Span / 2 - 3;
    // Seeded by the rounded arch position, so one arch gets the same layout each run; reordering
    // any rng.U() call below changes all of it.
    var rng = new Rng(seed, (long)Math.Round(arch.X), (long)Math.Round(arch.Z), 1892);
    // One hang per 2.4 m of scaled span, clamped to 6..30.
    int n = Math.Max(6, Math.Min(30, (int)(m.Span * sc / 2.4)));
    for (int i = 0; i < n; i++) {
      // Stratified: sample i falls at a random place inside its own slice of the span, spreading
      // hangs evenly.
      double xl = -half + (i + rng.U()) / n * 2 * half;
      double rodzaj = rng.U();
      // Kind shares: 36% HangMoss, 22% HangRoots, 20% "104", 22% "105".
      string id = rodzaj < 0.36 ? HangMoss : rodzaj < 0.58 ? HangRoots : rodzaj < 0.78 ? "104" : "105";
      double yl = (rng.U() - 0.5) * (id == "104" || id == "105" ? 1.0 : 2.0);
      double under = Under(arch.Id, xl);
      if (double.IsNaN(under)) continue;
      // Turns the local offset by the arch yaw, scales it and moves it to the arch position.
      double x = arch.X + (xl * ca - yl * sa) * sc;
      double z = arch.Z + (xl * sa + yl * ca) * sc;
      // Anchor height on the underside, stored in Len; the drop from it to the ground must reach
      // HangMinClear.
      double skala = yTop + (under + HangInset) * sc;
      double len = skala - ground.Invoke(x, z);
      if (len < HangMinClear) continue;
      // Scale is a random 0.75 to 1.25 draw, capped so HangLen times scale is at most half the
      // clearance; hangs that would need under 0.45 are skipped.
      double scale = Math.Min(MossMaxSlope + rng.U() * 0.5, 0.5 * len / HangLen(id));
      if (scale < 0.45) continue;
      outList.Add(new MagiaKraina4179PlaceRules.Spot { Id = id, X = x, Z = z, Yaw = (float)(rng.U() * 360), Scale = (float)scale, Cluster = HangCluster, Len = (float)skala });
    }
    // One ground piece per 3.5 m of scaled span, clamped to 5..22, scattered across the arch width
    // plus 2 m each side, only where the underside is at least 3 m above ground. Half are moss
    // (30% of them mounds), half a random ShadeGlow mushroom with its own sink and align.
    int gruntu = Math.Max(5, Math.Min(22, (int)(m.Span * sc / 3.5)));
    for (int j = 0; j < gruntu; j++) {
      double xl = -half + rng.U() * 2 * half, yl = (rng.U() - 0.5) * (m.We + 4);
      double under = Under(arch.Id, xl);
      if (double.IsNaN(under)) continue;
      double x = arch.X + (xl * ca - yl * sa) * sc;
      double z = arch.Z + (xl * sa + yl * ca) * sc;
      if (yTop + under * sc - ground.Invoke(x, z) < 3) continue;
      if (rng.U() < 0.5) {
        bool kopiec = rng.U() < 0.3;
        outList.Add(new MagiaKraina4179PlaceRules.Spot { Id = kopiec ? MossMound : MossCarpet, X = x, Z = z, Yaw = (float)(rng.U() * 360), Scale = (float)(0.7 + rng.U() * 0.5), Sink = 0.04f, Align = 1f, Cluster = MossCluster });
      } else {
        string id = ShadeGlow[(int)(rng.U() * ShadeGlow.Length) % ShadeGlow.Length];
        outList.Add(new MagiaKraina4179PlaceRules.Spot { Id = id, X = x, Z = z, Yaw = (float)(rng.U() * 360), Scale = (float)(0.8 + rng.U() * 0.5), Sink = MagiaKraina4179PlaceRules.SinkOf(id), Align = MagiaKraina4179PlaceRules.AlignOf(id), Cluster = ShadeCluster });
      }
    }
  }

  // Bez silnika Unity.
  internal static bool SelfTest(out string why) {
    why = null;
    float[] colA = FlyTint(1, 1, 1, 0.5f);
    if (colA[1] <= colA[2] || colA[0] <= colA[2] || Math.Abs(colA[1] - 0.975f * FlyBright) > 1e-4 || colA[3] != 0.5f ||
        FlyColA[1] < FlyColA[2]) { why = "kolor świetlików"; return false; }
    if (NightPuff(0, 0) != 0 || Math.Abs(NightPuff(0, 1) - NightMistAdd) > 1e-6 || NightPuff(0.9f, 1) != 1 || NightPuff(0.5f, 0) != 0.5f) { why = "mgła nocą"; return false; }

    // Moss cases: flat ground, a 0.36 slope whose tilt must come back as -0.36, a 1 m step that
    // must fail as "wisi", and a 1.2 slope above MossMaxSlope.
    var mb = new MagiaKraina4179PlaceRules.Spot { Id = MossCarpet, X = 0, Z = 0, Scale = 1, Sink = 0.04f, Align = 1f };
    double y, gx, gz;
    if (!MossFit(delegate(double x, double z) { return 40.0; }, mb, out y, out gx, out gz, out why) || Math.Abs(y - (40.0 - 0.04)) > 1e-6 || gx != 0 || gz != 0) { why = "mech na płaskim: " + why; return false; }
    if (!MossFit(delegate(double x, double z) { return 40.0 + 0.36 * x; }, mb, out y, out gx, out gz, out why) || Math.Abs(gx + 0.36) > 1e-6) { why = "mech na zboczu: " + why; return false; }
    if (MossFit(delegate(double x, double z) { return x > 1 ? 39.0 : 40.0; }, mb, out y, out gx, out gz, out why) || why != "wisi") { why = "mech nad uskokiem"; return false; }
    // Strome zbocze skały, próg 0,75.
    if (MossFit(delegate(double x, double z) { return 40.0 + 1.2 * x; }, mb, out y, out gx, out gz, out why)) { why = "mech na stromym"; return false; }

    // Each arch profile must cover its inner span, stay between -1 and -6*Tm, and lie within 1.5
    // of -Tm at the centre.
    foreach (MagiaKraina4187Rules.ArchModel m in MagiaKraina4187Rules.Arches) {
      double half = m.Span / 2 - 3;
      for (double xl = -half; xl <= half; xl += 0.5) {
        double under = Under(m.Id, xl);
        if (double.IsNaN(under) || under > -1 || under < -m.Tm * 6) { why = "spód łuku " + m.Id + " przy " + xl; return false; }
      }
      if (Math.Abs(Under(m.Id, 0) + m.Tm) > 1.5) { why = "spód łuku " + m.Id + " na środku"; return false; }
    }
    MagiaKraina4179PlaceRules.Spot arch = new MagiaKraina4179PlaceRules.Spot { Id = "107", X = 100, Z = 50, Yaw = 30, Scale = 1, Wall = 5 };
    var pod = new List<MagiaKraina4179PlaceRules.Spot>();
    UnderArch(7, arch, 60, delegate(double x, double z) { return 40.0; }, pod);
    int zwisy = 0, ozdoby = 0;
    foreach (MagiaKraina4179PlaceRules.Spot s in pod) {
      if (s.Cluster == HangCluster) { zwisy++;
        // Undoes the 30 degree yaw to get local x back, then checks the stored anchor against the
        // profile and the half-clearance cap over ground 40.
        double lx = s.X - 100, lz = s.Z - 50;
        double xl = lx * Math.Cos(Math.PI / 6) + lz * Math.Sin(Math.PI / 6);
        double u = Under("107", xl);
        if (Math.Abs(s.Len - (60 + u + HangInset)) > 0.05) { why = "zwis nie w skale"; return false; }
        if (HangLen(s.Id) * s.Scale > 0.5 * (s.Len - 40) + 1e-3) { why = "zwis za długi"; return false; }
      } else if (s.Cluster == MossCluster || s.Cluster == ShadeCluster) { ozdoby++;
      }
      if (MagiaKraina4179PlaceRules.FindId(s.Id) == null) { why = "nieznana ozdoba " + s.Id; return false; }
    }
    if (zwisy < 6 || ozdoby < 3) { why = "pod łukiem za mało (" + zwisy + "/" + ozdoby + ")"; return false; }
    // A second run with the same inputs must give the same count.
    var pod2 = new List<MagiaKraina4179PlaceRules.Spot>(); UnderArch(7, arch, 60, delegate(double x, double z) { return 40.0; }, pod2);
    if (pod2.Count != pod.Count) { why = "pod łukiem niedeterministycznie"; return false; }
    pod.Clear();
    // With the top only 3 m above ground, no hang can reach the 4 m clearance.
    UnderArch(7, arch, 43, delegate(double x, double z) { return 40.0; }, pod);
    foreach (MagiaKraina4179PlaceRules.Spot s in pod) if (s.Cluster == HangCluster) { why = "zwis przy niskim łuku"; return false; }

    // Moss must appear near mushroom "01" and none near "26", 30 m away, which is not a mushroom.
    var las = new List<MagiaKraina4179PlaceRules.Spot> {
      new MagiaKraina4179PlaceRules.Spot { Id = "01", X = 0, Z = 0, Scale = 1 },
      new MagiaKraina4179PlaceRules.Spot { Id = "26", X = 30, Z = 0, Scale = 1 }
    };
    Moss(5, 1, 1, las);
    int mecha = 0;
    foreach (MagiaKraina4179PlaceRules.Spot s in las) if (s.Cluster == MossCluster) {
      mecha++;
      if (s.X > 10) { why = "mech przy skale"; return false; }
      if (!IsMoss(s.Id)) { why = "mech: zły model"; return false; }
    }
    if (mecha < 2) { why = "mech przy grzybie: " + mecha; return false; }
    return true;
  }

  private sealed class Rng {
    ulong s;
    /// <summary>
    /// State mixes seed, both coordinates and salt, so each place and purpose gets its own stream.
    /// </summary>
    internal Rng(int seed, long a, long b, int salt) { s = (ulong)seed * 0x9E3779B97F4A7C15UL ^ (ulong)(a * unchecked((long)0xBF58476D1CE4E5B9UL)) ^ (ulong)(b * unchecked((long)0x94D049BB133111EBUL)) ^ (ulong)salt * 0x2545F4914F6CDD1DUL ^ 0xBDUL; }
    internal double U() {
      // Advances the state and mixes it; the top 53 bits divided by 2^53 give a value in [0,1).
      s += 0x9E3779B97F4A7C15UL; ulong z = s;
      z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
      z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
      z ^= z >> 31; return (z >> 11) / 9007199254740992.0;
    }
  }
  /// <summary>
  /// Underside profile: id, local x of the first sample, and samples every 1 m.
  /// </summary>
  private sealed class Prof { internal string Id; internal int X0; internal double[] B; }
}
}
