/*
 * Softens the third land's edge and thins decorations near it, using border distance from
 * MagiaKraina4178BiomRules. Soft pulls terrain height toward a lowered base top within EdgeIn of
 * the border. Thin drops decoration spots more often the nearer they are to the border. Creatures
 * holds spawn settings, and SelfTest checks all three on a fixed seed without the engine.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna {

// Trzecia kraina: łagodna granica, rzednięcie ozdób i stwory.
internal static class MagiaKraina4191Rules {
  internal const double EdgeIn = 80;

  /// <summary>
  /// 0 at the border and 1 at EdgeIn and beyond; SelfTest expects 0.5 at 40.
  /// </summary>
  internal static double Detail(double s) { return MagiaKraina4178BiomRules.SStep(0, EdgeIn, s); }

  // Przy granicy teren schodzi do obniżonego wierzchu (30 m + Lower), w głębi zostaje bez zmian.
  internal static double Soft(int seed, double x, double z, double kh) {
    // s is the distance inside the border; the negated test also returns kh unchanged when s is
    // NaN.
    double s = MagiaKraina4178BiomRules.Border(seed, x, z);
    if (!(s < EdgeIn)) return kh;
    double low = 30 + MagiaKraina4178BiomRules.Lower(MagiaKraina4178BiomRules.BaseTop(seed, x, z, s));
    // Blends from low toward kh by Detail, so at s<=0 the result is low whatever kh is, and by
    // s=80 it is kh.
    return low + (kh - low) * Detail(s);
  }

  // Rzedniejące ozdoby przy granicy, przedział 50-120 m.
  internal const double ThinFrom = 50, ThinTo = 120;
  /// <summary>
  /// Linear share kept: 0 up to 50 m, 1 from 120 m; 85 m gives 0.5.
  /// </summary>
  internal static double Keep(double s) {
    if (s >= ThinTo) return 1;
    if (s <= ThinFrom) return 0;
    return (s - ThinFrom) / (ThinTo - ThinFrom);
  }
  // Rzednie wspolnie: zachowuje Bridge/Wall5 i kolejność.
  internal static int Thin(int seed, List<MagiaKraina4179PlaceRules.Spot> spots) {
    if (spots == null) return 0;
    int ct = 0, out2 = 0;
    for (int i = 0; i < spots.Count; i++) {
      MagiaKraina4179PlaceRules.Spot o = spots[i];
      // Bridges and Wall 5 spots are always kept.
      bool shape = o.Bridge || o.Wall == 5;
      if (!shape) {
        double sb = MagiaKraina4178BiomRules.Border(seed, o.X, o.Z);
        // Others are kept past ThinTo, or when a hash of seed and position on a 0.25 m grid, salt
        // 191, falls below Keep.
        shape = sb >= ThinTo || MagiaKraina4178BiomRules.Hash(seed, (long)Math.Floor(o.X * 4), (long)Math.Floor(o.Z * 4), 191) < Keep(sb);
      }
      if (shape) spots[out2++] = o; else ct++;
    }
    // Trims the tail left behind by compaction.
    if (ct > 0) spots.RemoveRange(out2, spots.Count - out2);
    return ct;
  }

  // Bez silnika Unity.
  internal static bool SelfTest(out string why) {
    why = null;
    if (Detail(-10) != 0 || Detail(0) != 0 || Detail(EdgeIn) != 1 || Detail(500) != 1 || Math.Abs(Detail(40) - 0.5) > 1e-9) { why = "udział kształtów"; return false; }
    if (Keep(0) != 0 || Keep(ThinFrom) != 0 || Keep(ThinTo) != 1 || Keep(1000) != 1 || Math.Abs(Keep(85) - 0.5) > 1e-9) { why = "rzedniecie"; return false; }

    // Przejście: wewnątrz to samo, na granicy wynik nie zależy od wysokości krainy.
    int seed = 20261127;
    int wnetrze = 0, granica = 0;
    // Scans a grid around the border. Interior points must be unchanged, and points at or past the
    // border must give the same height when kh is raised by 25.
    for (double x = 6600; x <= 9600; x += 37)
    for (double z = -3000; z <= 3000; z += 211) {
      double s = MagiaKraina4178BiomRules.Border(seed, x, z);
      double kh = MagiaKraina4178BiomRules.Height(seed, x, z);
      double h = Soft(seed, x, z, kh);
      if (double.IsNaN(h) || double.IsInfinity(h)) { why = "Soft NaN"; return false; }
      if (s >= EdgeIn) { wnetrze++;
        if (h != kh) { why = "Soft zmienia wnętrze przy " + x + "," + z; return false; }
      } else if (s <= 0) { granica++;
        if (Soft(seed, x, z, kh + 25) != h) { why = "Soft na granicy zależy od kształtu krainy"; return false; }
      }
    }
    if (wnetrze < 20 || granica < 20) { why = "za mało punktów testu przejścia " + wnetrze + "/" + granica; return false; }
    // Wierzch nie zrywa: na odcinku przez granicę BaseTop zmienia się gładko.
    double maxStep = 0;
    // Along x=7900, BaseTop may change by at most 0.6 per 4 m step.
    for (double z = -2000; z <= 2000; z += 4) {
      double a = MagiaKraina4178BiomRules.BaseTop(seed, 7900, z, MagiaKraina4178BiomRules.Border(seed, 7900, z));
      double b = MagiaKraina4178BiomRules.BaseTop(seed, 7900, z + 4, MagiaKraina4178BiomRules.Border(seed, 7900, z + 4));
      double d = Math.Abs(a - b);
      if (d > maxStep) maxStep = d;
    }
    if (maxStep > 0.6) { why = "wierzch przejścia nierówny " + maxStep.ToString("0.00"); return false; }

    double nearX = 0, nearZ = 0, farX = 0, farZ = 0;
    bool foundNear = false, foundFar = false;
    for (double x = 7000; x <= 9500 && !(foundNear & foundFar); x++) {
      double sb = MagiaKraina4178BiomRules.Border(seed, x, 400);
      // The near point lies 10 to 40 m in, where Keep is 0, so both plain spots there must go; the
      // far point is past 200 m and keeps them.
      if (!foundNear && sb > 10 && sb < 40) { nearX = x; nearZ = 400; foundNear = true; }
      if (!foundFar && sb > 200) { farX = x; farZ = 400; foundFar = true; }
    }
    if (!foundNear || !foundFar) { why = "brak punktów granicy"; return false; }

    var spots = new List<MagiaKraina4179PlaceRules.Spot>{ new MagiaKraina4179PlaceRules.Spot{Id="01",X=nearX,Z=nearZ},new MagiaKraina4179PlaceRules.Spot{Id="02",X=nearX+0.5,Z=nearZ},new MagiaKraina4179PlaceRules.Spot{Id="B",X=nearX,Z=nearZ,Bridge=true},new MagiaKraina4179PlaceRules.Spot{Id="107",X=nearX,Z=nearZ,Wall=5},new MagiaKraina4179PlaceRules.Spot{Id="03",X=farX,Z=farZ},new MagiaKraina4179PlaceRules.Spot{Id="04",X=farX+3,Z=farZ}};
    if (Thin(seed, spots) != 2 || spots.Count != 4 || spots[0].Id != "B" || spots[1].Id != "107" || spots[2].Id != "03" || spots[3].Id != "04") { why = "rzedniecie ozdob"; return false; }
    var many = new List<MagiaKraina4179PlaceRules.Spot>();
    var many2 = new List<MagiaKraina4179PlaceRules.Spot>();
    // 400 spots past the near point must thin the same way twice and lose some but not all.
    for (int i = 0; i < 400; i++) {
      double x = nearX + 30 + i * 0.37, z = nearZ + (i % 20) * 1.3;
      many.Add(new MagiaKraina4179PlaceRules.Spot { Id = "x", X = x, Z = z });
      many2.Add(new MagiaKraina4179PlaceRules.Spot { Id = "x", X = x, Z = z });
    }
    int d1 = Thin(seed, many), d2 = Thin(seed, many2);
    if (d1 != d2 || d1 == 0 || d1 == 400) { why = "rzedniecie niedeterministyczne albo bez skutku " + d1 + "/" + d2; return false; }

    // Each creature needs at most 1 or 2 spawned with consistent group sizes, interval at least
    // 600, chance in (0,25], an altitude range with MaxAlt above MinAlt, and day or night enabled.
    foreach (Creature p in Creatures) {
      if (string.IsNullOrEmpty(p.Prefab) || p.MaxSpawned < 1 || p.MaxSpawned > 2 || p.GroupMin < 1 || p.GroupMax < p.GroupMin || p.GroupMax > p.MaxSpawned) {
        why = "stwór " + p.Prefab + ": liczby"; return false;
      }
      if (p.Interval < 600 || p.Chance <= 0 || p.Chance > 25 || p.MinAlt < 0 || p.MaxAlt <= p.MinAlt || (!p.Day && !p.Night)) {
        why = "stwór " + p.Prefab + ": rzadkość lub zakres"; return false;
      }
    }
    return true;
  }

  /// <summary>
  /// Spawn settings for one creature; SelfTest bounds the counts, Interval, Chance, altitude range
  /// and day/night flags.
  /// </summary>
  internal sealed class Creature {
    internal string Prefab, What;
    internal int MaxSpawned, GroupMin, GroupMax;
    internal float Interval, Chance, MinAlt, MaxAlt, MaxTilt, Distance;
    internal bool Day, Night;
  }
  // Jedna tabela stworów, pilnowana w SelfTest.
  internal static readonly Creature[] Creatures = new Creature[]{
    new Creature{Prefab="StoneGolem", What="golem", MaxSpawned=1, GroupMin=1, GroupMax=1, Interval=1200, Chance=15, MinAlt=1, MaxAlt=14, MaxTilt=25, Distance=80, Day=true, Night=true},
    new Creature{Prefab="Surtling", What="żywiołak ognia", MaxSpawned=2, GroupMin=1, GroupMax=2, Interval=900, Chance=20, MinAlt=1.5f, MaxAlt=14, MaxTilt=25, Distance=40, Day=false, Night=true},
    new Creature{Prefab="Troll", What="troll jotunów (większy)", MaxSpawned=1, GroupMin=1, GroupMax=1, Interval=1500, Chance=12, MinAlt=1, MaxAlt=10, MaxTilt=25, Distance=100, Day=true, Night=true},
    new Creature{Prefab="FrostWisp", What="żywiołak mrozu", MaxSpawned=1, GroupMin=1, GroupMax=1, Interval=1800, Chance=8, MinAlt=1, MaxAlt=14, MaxTilt=30, Distance=80, Day=false, Night=true}
  };
}
}
