using System;
using System.Collections.Generic;

// EN: Pure rules for Paproć Jotuna 974: zone lattice, item data and cleanup order,
// EN: with no runtime dependencies.
// EN: Three planted ferns may stay per site; cleanup uses the 64 m zone grid.

namespace MagiaRuniczna {
  internal static class MagiaPaproc974Rules {
    internal const string LogPrefix = "Paproć Jotuna 974: ";
    /// <summary>
    /// MaxNear limits planting per site; MaxPerZone limits what ToRemove keeps. Both are 3.
    /// </summary>
    internal const int MaxNear = 3;
    internal const float NearRadius = 70f;
    internal const float ZoneSize = 64f;
    internal const int MaxPerZone = 3;

    // EN: interval between cleanup passes
    internal const float ThinTickSec = 5f;

    // EN: delay before the first cleanup pass
    internal const float ThinStartSec = 8f;

    // EN: Paproć Jotuna 974: item data.
    internal const string ItemPrefab = "MagiaRuniczna_PaprocJotuna";
    internal const string ItemBase = "Dandelion";
    internal const string ItemToken = "$item_mr974_paproc_jotuna";
    internal const string ItemPl = "Paproć Jotuna";
    internal const string ItemEn = "Jotun Fern";
    internal const string ItemDescPl = "Tęczowy liść Runicznej Paproci. Składnik kociołka runicznego.";
    internal const string ItemDescEn = "A rainbow frond of the Runic Fern. An ingredient for the runic cauldron.";
    internal const float ItemWeight = 0.1f;
    internal const int ItemStack = 50;
    internal const float ItemScale = 0.32f;

    // EN: Paproć Jotuna 974: PickAmount.
    internal const int PickAmount = 1;
    // EN: respawn time in minutes.
    internal const float PickRespawnMin = 300f;
    // EN: Paproć Jotuna 974: young sprout is smaller.
    internal const float YoungScale = 0.35f;

    // EN: Paproć Jotuna 974: recipe data.
    internal const int IdEsencjaPaproci = 102;
    internal const string RecipePl = "Esencja z Paproci Jotuna";
    internal const string RecipeEn = "Jotun Fern Essence";
    internal const string RecipeDescPl = "Paproć Jotuna i miód wywarzone przy ogniu dają dwie Esencje.";
    internal const string RecipeDescEn = "A Jotun Fern and honey brewed over a fire yield two Essences.";
    internal static readonly string[] RecipeIng = { ItemPrefab, "Honey" };
    internal static readonly int[] RecipeN = { 1, 1 };
    internal const int RecipeOut = 2;
    internal const float RecipeBrewSec = 90f;

    // EN: Paproć Jotuna 974: cross-platform % with non-negative result.
    static int Mod(int a, int m) {
      // C# % keeps the sign of the dividend: Mod(-5, 4) is -5 % 4 = -1, plus 4 gives 3.
      int r = a % m;
      return r < 0 ? r + m : r;
    }

    // EN: Paproć Jotuna 974: '(krok - 1) * strefa' musi przekraczać średnicę koła.
    internal static readonly int LatticeStep =
      (int)Math.Floor(2f * NearRadius / ZoneSize) + 2;

    // EN: Paproć Jotuna 974: a zone belongs to the visual lattice after mod with offset 0.
    internal static bool Lattice(int zx, int zy) {
      // Both axes must be multiples of 4: (0, 0) and (-4, 8) qualify, but (1, 0) and (2, 2) do
      // not.
      return Mod(zx, LatticeStep) == 0 && Mod(zy, LatticeStep) == 0;
    }

    // EN: Paproć Jotuna 974: zone number for the coordinate (zone 0 centred on 0).
    internal static int ZoneCoord(float v) {
      // EN: Paproć Jotuna 974: add half a width, then round down.
      return (int)Math.Floor((v + ZoneSize / 2f) / ZoneSize);
    }

    // EN: Paproć Jotuna 974: permitted place = zone in the grid.
    internal static bool AllowedAt(float x, float z) {
      return Lattice(ZoneCoord(x), ZoneCoord(z));
    }

    // EN: Paproć Jotuna 974: key of the zone from its indices.
    internal static long ZoneKey(int zx, int zy) {
      // zy is cast to uint first, so a negative zy does not sign-extend and flip zx's high bits.
      // Distinct pairs give distinct keys.
      return ((long)zx << 32) ^ (uint)zy;
    }

    // EN: Paproć Jotuna 974: object order by user id, then object id.
    internal static int Compare(long userA, uint idA, long userB, uint idB) {
      // The order depends only on ZDO ids, so every client ranks the same ferns the same way.
      if (userA != userB)
        return userA.CompareTo(userB);
      return idA.CompareTo(idB);
    }

    // EN: Paproć Jotuna 974: indices of entries to remove (sorted) from the same key.
    internal static List<int> ToRemove(bool lattice, IList<long> users, IList<uint> ids) {
      List<int> r = new List<int>();
      int n = users.Count;
      // Off the lattice, every entry is removed; an empty list returns empty.
      if (!lattice) {
        for (int i = 0; i < n; i++)
          r.Add(i);
        return r;
      }
      List<int> o = new List<int>();
      for (int i = 0; i < n; i++)
        o.Add(i);
      // Sorts indices, not entries, so the result still refers to the caller's order.
      o.Sort((a, b) => Compare(users[a], ids[a], users[b], ids[b]));
      // The first three in id order are kept; the rest are removed. Three or fewer entries return
      // an empty list.
      for (int i = MaxPerZone; i < o.Count; i++)
        r.Add(o[i]);
      // Returned in ascending index order, regardless of rank.
      r.Sort();
      return r;
    }

    // EN: Paproć Jotuna 974: colour clock - world time modulo 12000 s, never negative.
    internal static float HueClock(double worldSec) {
      double T = 12000.0;
      // For a negative input, % stays negative: -1 % 12000 = -1, then adding 12000 gives 11999.
      double m = worldSec % T;
      if (m < 0)
        m += T;
      return (float)m;
    }

    // EN: Paproć Jotuna 974: tests.
    internal static bool SelfTest(out string why) {
      List<string> e = new List<string>();
      // Any change to NearRadius or ZoneSize that alters the step makes this test fail.
      if (LatticeStep != 4)
        e.Add("krok siatki " + LatticeStep);
      if ((LatticeStep - 1) * ZoneSize <= 2f * NearRadius)
        e.Add("odstęp stref ≤ średnica koła");
      if (!Lattice(0, 0) || !Lattice(-4, 8) || Lattice(1, 0) || Lattice(-1, -4) || Lattice(2, 2))
        e.Add("siatka");
      if (ZoneCoord(31.9f) != 0 || ZoneCoord(32.0f) != 1 || ZoneCoord(-32.1f) != -1
          || ZoneCoord(-32.0f) != 0)
        e.Add("numer strefy");
      // Sorted order is (3,7)@2, (5,1)@3, (5,2)@1, (5,9)@0, so only index 0 is removed.
      List<int> r = ToRemove(true, new long[] { 5, 5, 3, 5 }, new uint[] { 9, 2, 7, 1 });
      if (r.Count != 1 || r[0] != 0)
        e.Add("usuwanie w strefie");
      if (ToRemove(false, new long[] { 1 }, new uint[] { 1 }).Count != 1)
        e.Add("poza siatką");
      if (Math.Abs(HueClock(12005.0) - 5.0) > 0.001f || HueClock(-1.0) <= 0f)
        e.Add("zegar barwy");
      why = string.Join("; ", e.ToArray());
      return e.Count == 0;
    }

    // EN: Paproć Jotuna 974: simulation of random ferns on the lattice - after cleanup,
    // EN: counts the most ferns within NearRadius of any one fern.
    // EN: Returns true when that count stays within MaxPerZone.
    internal static bool Simulate(int seed, out int worst) {
      Random rnd = new Random(seed);
      Dictionary<long, List<float[]>> z = new Dictionary<long, List<float[]>>();
      const int N = 4000;
      for (int i = 0; i < N; i++) {
        float x = (float)(rnd.NextDouble() * 2000.0 - 1000.0);
        float y = (float)(rnd.NextDouble() * 2000.0 - 1000.0);
        int zx = ZoneCoord(x), zy = ZoneCoord(y);
        long key = ZoneKey(zx, zy);
        List<float[]> l;
        if (!z.TryGetValue(key, out l))
          z[key] = l = new List<float[]>();
        l.Add(new float[] { x, y, zx, zy, i });
      }
      List<float[]> kept = new List<float[]>();
      foreach (List<float[]> lst in z.Values) {
        List<long> users = new List<long>();
        List<uint> ids = new List<uint>();
        foreach (float[] q in lst) {
          // All users are the same, so the order falls back to creation index i.
          users.Add(1);
          ids.Add((uint)q[4]);
        }
        // All entries under one key share a zone, so the first entry's zone decides the lattice
        // check.
        HashSet<int> rm = new HashSet<int>(ToRemove(Lattice((int)lst[0][2], (int)lst[0][3]), users, ids));
        for (int i = 0; i < lst.Count; i++) {
          if (!rm.Contains(i))
            kept.Add(lst[i]);
        }
      }
      worst = 0;
      for (int i = 0; i < kept.Count; i++) {
        int c = 0;
        // j includes i itself, so a lone fern counts 1.
        for (int j = 0; j < kept.Count; j++) {
          float dx = kept[i][0] - kept[j][0], dy = kept[i][1] - kept[j][1];
          if (dx * dx + dy * dy <= NearRadius * NearRadius)
            c++;
        }
        if (c > worst)
          worst = c;
      }
      // True when no fern has more than three kept ferns, itself included, within 70 m.
      return worst <= MaxPerZone;
    }
  }
}
