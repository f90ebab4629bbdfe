/*
 * Places decorative prefabs into game zones. It keeps placement data per spot id, turns each
 * zone's planned spots into positions and rotations, and instantiates the prefabs. Zone either
 * finishes a zone at once or queues a ZoneTask carrying pre-sampled heights. Work then advances
 * the head of the queue within a millisecond budget each call, and FinishAll flushes whatever is
 * left. Step prepares a task once, then resumes from its index, filtering spots and choosing a
 * pose routine per spot kind. The clear list, scratch arrays and counters are statics shared by
 * all tasks. RememberCorners only updates an id already added by Remember.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;

namespace MagiaRuniczna
{
  internal static class MagiaKraina4179Place
  {
    /// <summary>
    /// Placement data for one spot id: the prefab, its horizontal footprint, the offset of the
    /// footprint centre, the bottom height, and the corner points used for resting, tilting and
    /// wall fitting.
    /// </summary>
    private sealed class Info
    {
      internal GameObject Prefab;
      internal float SizeX;
      internal float SizeZ;
      internal float OffX;
      internal float OffZ;
      internal float Bottom;
      internal List<Vector3> Pts;
    }
    /// <summary>
    /// Keyed by spot id. A null value records a failed tree lookup, so InfoFor neither retries nor
    /// logs again.
    /// </summary>
    private static readonly Dictionary<string,Info> s_info = new Dictionary<string,Info>();
    /// <summary>
    /// Replaces any earlier entry for the id, which also discards its corner points. A null prefab
    /// is ignored.
    /// </summary>
    internal static void Remember(string id, GameObject prefab, Bounds b)
    {
      if(prefab == null) return;
      s_info[id] = new Info { Prefab = prefab, SizeX = b.size.x, SizeZ = b.size.z, OffX = b.center.x, OffZ = b.center.z, Bottom = b.min.y };
    }

    /// <summary>
    /// Does nothing unless Remember already stored the id. With trunk set, the footprint is capped
    /// at 1.6 on each axis and centred on the origin.
    /// </summary>
    internal static void RememberCorners(string id, Bounds b, bool trunk)
    {
      Info f; if(!s_info.TryGetValue(id, out f) || f == null) return;
      if(trunk)
      {
        f.SizeX = Mathf.Min(1.6f, b.size.x); f.SizeZ = Mathf.Min(1.6f, b.size.z);
        f.OffX = 0f; f.OffZ = 0f;
      }
      List<Vector3> p = new List<Vector3>(8);
      // Bit 0 of i picks the x sign, bit 1 the y sign and bit 2 the z sign. For example, i = 5
      // (binary 101) gives the corner at +x, -y, +z.
      for(int i = 0; i < 8; i++)
        p.Add(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
      f.Pts = p;
    }
    /// <summary>
    /// Points at the clear list of the task being stepped; InClear reads it, so Step must assign it
    /// before any pose routine runs.
    /// </summary>
    private static List<Vector4> s_clear = new List<Vector4>(8);
    /// <summary>
    /// Scratch buffers for rotated corner points. Their length of 256 caps how many points are
    /// used.
    /// </summary>
    private static double[] s_rx = new double[256], s_ry = new double[256], s_rz = new double[256];
    private static FieldInfo s_caCenter, s_caRadius;
    /// <summary>
    /// 65 samples per axis is 2 × 32 + 1, centred on the zone centre.
    /// </summary>
    private const int InnerN = 65;
    private const int InnerHalf = 32;
    private static readonly Func<double,double,double,float> s_liquid = MagiaKraina4206Rzeki.Liquid;

    internal sealed class ZoneTask
    {
      internal Vector2s Zone;
      internal int Seed;
      internal Heightmap Hmap;
      internal ZoneSystem.SpawnMode Mode;
      internal List<GameObject> Spawned;
      internal readonly List<Vector4> Clear = new List<Vector4>(8);
      internal readonly List<MagiaKraina4179PlaceRules.Spot> Spots = new List<MagiaKraina4179PlaceRules.Spot>(224);
      internal bool Planned, Prepared;
      internal int I, Made;
      internal double PoseMs, SpawnMs;
      internal int Frames;
      internal Func<int,int,double> Vertex;
      internal Func<double,double,double> Ground;
      internal readonly Dictionary<long,double> Heights = new Dictionary<long,double>(4096);
      internal float[] Inner; internal int Cx, Cz;
      internal MagiaKraina4192Lekko.PlanData Plan;
      internal float T0;
      internal double HeightMainMs; internal int HeightMiss;
      internal MagiaKraina4206RzekiRules.Waters Ral;
    }
    private static readonly System.Diagnostics.Stopwatch s_hsw = new System.Diagnostics.Stopwatch();
    private static readonly Queue<ZoneTask> s_tasks = new Queue<ZoneTask>();

    internal static int TaskCount { get { return s_tasks.Count; } }
    /// <summary>
    /// Only the Full and Ghost modes do anything. Nothing happens if there is no world generator or
    /// heightmap, or if no prefab has been remembered yet.
    /// </summary>
    internal static void Zone(Vector2s zoneID, Heightmap hmap, object clearAreas, ZoneSystem.SpawnMode mode, List<GameObject> spawnedObjects)
    {
      switch(mode)
      {
        case ZoneSystem.SpawnMode.Full:
        case ZoneSystem.SpawnMode.Ghost:
        {
          if(WorldGenerator.instance == null || hmap == null || s_info.Count == 0) return;
          Stopwatch sw = Stopwatch.StartNew();
          ZoneTask t = new ZoneTask { Zone = zoneID, Seed = WorldGenerator.instance.GetSeed(), Hmap = hmap, Mode = mode, Spawned = spawnedObjects, T0 = Time.realtimeSinceStartup };
          ReadClear(clearAreas, t.Clear);
          // Immediate path: plan now and step with an unlimited budget. The queued path samples
          // the heightmap right away, while it is at hand. If the plan is not ready yet, Work
          // retries it later.
          if(!MagiaKraina4192Lekko.On || MagiaKraina4192Lekko.Mode194)
          {
            MagiaKraina4192Lekko.Plan(t.Seed, zoneID.x, zoneID.y, t.Spots);
            t.Planned = true; Step(t, double.MaxValue); MagiaKraina4192Lekko.ZoneCall(sw.Elapsed.TotalMilliseconds);
          }
          else
          {
            Stopwatch pf = Stopwatch.StartNew(); Prefill(t); MagiaKraina4192Lekko.PrefillMs.Add(pf.Elapsed.TotalMilliseconds);
            t.Planned = MagiaKraina4192Lekko.TryPlan(t.Seed, zoneID.x, zoneID.y, t.Spots, out t.Plan);
            s_tasks.Enqueue(t); MagiaKraina4192Lekko.Start();
            MagiaKraina4192Lekko.ZoneCall(sw.Elapsed.TotalMilliseconds);
          }
          break;
        }
      }
    }

    // 4192: stan gry (Heightmap/WG) najdroższym taniej – raz na strefę zamiast wielu GetWorldHeight() na kolejnych klatkach.
    private static void Prefill(ZoneTask t)
    {
      // A zone index times 64 gives its centre. Heights are sampled from centre − 32 to centre +
      // 32 inclusive; zone (2, −1) gives cx = 128 and cz = −64, so x runs from 96 to 160. NaN
      // marks samples the heightmap could not supply, so Vertex falls back to its other sources.
      Heightmap hm = t.Hmap; t.Cx = t.Zone.x*64; t.Cz = t.Zone.y*64;
      float[] inner = new float[65*65];
      for(int z = 0; z < 65; z++)
        for(int x = 0; x < 65; x++)
          inner[z*65+x] = hm.GetWorldHeight(new Vector3(t.Cx-32+x, 0f, t.Cz-32+z), out float h) ? h : float.NaN;
      t.Inner = inner;
    }

    /// <summary>
    /// Only the head of the queue is worked on. If its plan is not ready or the budget runs out,
    /// the whole call returns and later tasks wait. A task whose seed no longer matches the world
    /// is dropped.
    /// </summary>
    internal static void Work(double budgetMs)
    {
      Stopwatch sw = Stopwatch.StartNew();
      while(s_tasks.Count > 0 && sw.Elapsed.TotalMilliseconds < budgetMs)
      {
        ZoneTask t = s_tasks.Peek();
        if(WorldGenerator.instance == null || WorldGenerator.instance.GetSeed() != t.Seed) { s_tasks.Dequeue(); continue; }
        if(!t.Planned)
        {
          t.Planned = MagiaKraina4192Lekko.TryPlan(t.Seed, t.Zone.x, t.Zone.y, t.Spots, out t.Plan);
          if(!t.Planned) { t.Frames++; return; }
        }
        if(Step(t, budgetMs - sw.Elapsed.TotalMilliseconds)) s_tasks.Dequeue();
        else return;
      }
    }

    /// <summary>
    /// Drains every task without a budget. When no plan is available it plans synchronously with
    /// Place. An exception is logged, that task is lost and the loop moves on. Returns the number
    /// of tasks stepped; tasks skipped for a seed mismatch are not counted.
    /// </summary>
    internal static int FinishAll()
    {
      int done = 0;
      while(s_tasks.Count > 0)
      {
        ZoneTask t = s_tasks.Dequeue();
        try
        {
          if(WorldGenerator.instance == null || WorldGenerator.instance.GetSeed() != t.Seed) continue;
          if(!t.Planned) { t.Planned = MagiaKraina4192Lekko.TryPlan(t.Seed, t.Zone.x, t.Zone.y, t.Spots, out t.Plan); if(!t.Planned) { MagiaKraina4179PlaceRules.Place(t.Seed, t.Zone.x, t.Zone.y, t.Spots); t.Planned = true; } }
          Step(t, double.MaxValue); done++;
        }
        catch(Exception e) { MagiaLog.Site("Kraina4195.FinishAll", e); }
      }
      return done;
    }

    /// <summary>
    /// Returns true once every spot has been handled, and false if the budget stopped it first.
    /// </summary>
    private static bool Step(ZoneTask t, double budgetMs)
    {
      Stopwatch sw = Stopwatch.StartNew();
      int seed = t.Seed;
      if(!t.Prepared)
      {
        t.Prepared = true;
        Thinned += MagiaKraina4191Rules.Thin(seed, t.Spots);
        Shroom += MagiaKraina4192Rules.Shrooms(seed, t.Zone.x, t.Zone.y, t.Spots, MagiaKraina4192Grzyb.Chance, MagiaKraina4192Grzyb.GroupMin, MagiaKraina4192Grzyb.GroupMax);
        MagiaKraina4209Skaly.PlanZone(seed, t.Zone.x, t.Zone.y, t.Spots);
        WorldGenerator wg = WorldGenerator.instance; Heightmap hm = t.Hmap; Dictionary<long,double> cache = t.Heights;
        float[] inner = t.Inner; int cx = t.Cx, cz = t.Cz;
        MagiaKraina4192Lekko.PlanData pd = t.Plan; float[] grid = pd != null ? pd.Grid : null;
        // A height is looked up in this order: the inner patch where LekkoRules.Inner accepts the
        // offset, otherwise the plan grid; then the cache; then the heightmap; then the world
        // generator. A NaN in the inner patch skips the plan grid and goes straight to the cache.
        t.Vertex = (x, z) => {
          int ix = x - cx, iz = z - cz;
          if(inner != null && MagiaKraina4192LekkoRules.Inner(ix, iz))
          { float v = inner[(iz+32)*65+ix+32]; if(!float.IsNaN(v)) return v; }
          else if(grid != null) { int gx = x-pd.X0, gz = z-pd.Z0; if(gx >= 0 && gz >= 0 && gx < pd.W && gz < pd.H) { float v = grid[gz*pd.W+gx]; if(!float.IsNaN(v)) return v; } }
          // x fills the high 32 bits and z is cast to uint for the low 32 bits, so a negative z
          // cannot spill into x. For example, x = 1, z = −1 gives 0x1_FFFFFFFF.
          long key = ((long)x << 32) | (uint)z; double cached;
          if(cache.TryGetValue(key, out cached)) return cached;
          double h;
          s_hsw.Restart();
          if(hm != null && hm.GetWorldHeight(new Vector3(x, 0f, z), out float fh)) h = fh; else h = wg.GetHeight((float)x, (float)z);
          t.HeightMainMs += s_hsw.Elapsed.TotalMilliseconds; t.HeightMiss++;
          cache[key] = h;
          return h;
        };
        // A local copy is captured so the Ground closure does not go through t.
        Func<int,int,double> vertex0 = t.Vertex;
        t.Ground = (x, z) => MagiaKraina4179PlaceRules.Ground(vertex0, x, z);
        // Waters within 44 units of the zone centre, used by the water checks below.
        t.Ral = MagiaKraina4206Rzeki.Near(t.Zone.x * 64d, t.Zone.y * 64d, 44d);
      }
      if(t.Spots.Count == 0) return true;
      s_clear = t.Clear;
      Func<int,int,double> vertex = t.Vertex;
      Func<double,double,double> ground = t.Ground;
      ZoneSystem.SpawnMode mode = t.Mode; List<GameObject> spawnedObjects = t.Spawned;
      s_spawnMs = 0.0;
      int timeK = 0;
      while(t.I < t.Spots.Count)
      {
        // At least one spot is handled per call, even when the budget is already spent, so a task
        // always makes progress.
        if(timeK > 0 && sw.Elapsed.TotalMilliseconds >= budgetMs) break;
        timeK++;
        int spotIdx = t.I;
        MagiaKraina4179PlaceRules.Spot s = t.Spots[spotIdx];
        if(MagiaKraina4177Rules.NoSpawn(s.Id)) { t.I++; continue; }
        Info inf = InfoFor(s.Id);
        if(inf == null) { t.I++; continue; }
        // Bridges are padded by their half length and everything else by 1.
        if(InClear((float)s.X, (float)s.Z, s.Bridge ? (float)MagiaKraina4179PlaceRules.BridgeHalf(s.Id) : 1f)) { t.I++; continue; }
        if(MagiaKraina4206RzekiRules.Applies(s))
        {
          int wh = MagiaKraina4206RzekiRules.Why(ground, s_liquid, t.Ral, s.X, s.Z);
          if(wh != 0) { MagiaKraina4206Rzeki.Count(wh); t.I++; continue; }
        }
        // Wall code 5 means an arch. The loop re-reads Spots.Count each time, so any spots
        // UnderArch adds to the list are handled later in the same task.
        if(s.Wall == 5)
        {
          if(ArchPose(vertex, s, out Vector3 apos, out Quaternion arot)) { Spawn(inf, s, apos, arot, mode, spawnedObjects); t.Made++; Arch++;
            MagiaKraina4189Rules.UnderArch(seed, s, apos.y, ground, t.Spots); }
          else ArchMiss++;
          t.I++; continue;
        }
        // Uses Len directly as the height, with no ground lookup.
        if(s.Cluster == -41)
        {
          Spawn(inf, s, new Vector3((float)s.X, s.Len, (float)s.Z), Quaternion.Euler(0f, -s.Yaw, 0f), mode, spawnedObjects);
          t.Made++; Hang++; t.I++; continue;
        }
        if(s.Cluster == -40)
        {
          double mossY, nx, nz; string mr;
          // Moss is tilted to the surface normal. Spots with no fit, or with a height below 30.2,
          // are skipped.
          if(!MagiaKraina4189Rules.MossFit(ground, s, out mossY, out nx, out nz, out mr) || mossY < 30.2)
          { MossMiss++; t.I++; continue; }
          Quaternion qn = Quaternion.FromToRotation(Vector3.up, new Vector3((float)nx, 1f, (float)nz).normalized) * Quaternion.Euler(0f, -s.Yaw, 0f);
          Spawn(inf, s, new Vector3((float)s.X, (float)mossY, (float)s.Z), qn, mode, spawnedObjects);
          t.Made++; Moss++; t.I++; continue;
        }
        if(s.Wall > 0)
        {
          // WallPose may return a different spot, and that one is what gets spawned.
          if(WallPose(vertex, s, inf, out Vector3 pos, out Quaternion rot, out MagiaKraina4179PlaceRules.Spot photo))
          {
            Spawn(inf, photo, pos, rot, mode, spawnedObjects); t.Made++; Wall++;
          }
          else WallMiss++;
          t.I++; continue;
        }
        // Wedges (cluster −15) skip seating; LedgeY sets their height further down.
        double y; double nx0 = 0.0, nz0 = 0.0;
        bool wedge = s.Cluster == -15;
        if(wedge) { y = 0.0; }
        else if(!MagiaKraina4179PlaceRules.Seat(vertex, s, inf.SizeX, inf.SizeZ, inf.OffX, inf.OffZ, inf.Bottom, out y, out nx0, out nz0)) { t.I++; continue; }
        // Rejects a spot when the model's bottom sits below 28.3. For example, y = 29 and Bottom =
        // −1 give 28, which is rejected. Bridges and wedges are exempt.
        if(!wedge && !s.Bridge && y + inf.Bottom < 28.3)
        { t.I++; continue; }
        if(s.Cluster == -43 && y < 30.6)
        { ShroomMiss++; t.I++; continue; }
        if(MagiaKraina4209SkalyRules.IsSpot(s.Id) && y < 31.0)
        { MagiaKraina4209Skaly.Dry++; t.I++; continue; }
        Quaternion rot0 = Quaternion.Euler(0f, -s.Yaw, 0f);
        // Aligns to the slope only when the spot asks for it and Seat reported a non-zero normal.
        if(s.Align > 0f && (nx0 != 0.0 || nz0 != 0.0))
        {
          Vector3 normal = new Vector3((float)nx0, 1f, (float)nz0).normalized;
          rot0 = Quaternion.FromToRotation(Vector3.up, normal) * rot0;
        }
        Vector3 pos0 = new Vector3((float)s.X, (float)y, (float)s.Z);
        if(s.Tilt != 0f || s.Cluster == -6 || s.Cluster == -7 || s.Cluster == -8)
        {
          // Without corner points, a tilted spot is skipped, but clusters −6 to −8 keep their
          // seated height.
          if(inf.Pts == null || inf.Pts.Count == 0)
          {
            if(s.Tilt != 0f)
            {
              MagiaLog.Once("kraina4181.tilt."+s.Id, "[Kraina 4177] biom: brak siatki "+s.Id+" – bez przechylonego modelu", BepInEx.Logging.LogLevel.Error);
              t.I++; continue;
            }
          }
          else
          {
            // Tilt is applied about local Z after the yaw and the normal alignment.
            if(s.Tilt != 0f) rot0 *= Quaternion.Euler(0f, 0f, s.Tilt);
            int n = Math.Min(inf.Pts.Count, s_rx.Length);
            for(int i = 0; i < n; i++) { Vector3 q = rot0 * (inf.Pts[i] * s.Scale); s_rx[i] = q.x; s_ry[i] = q.y; s_rz[i] = q.z; }
            double restY;
            // True only for clusters −6, −7 and −8.
            bool both = s.Cluster <= -6 && !(s.Cluster < -8);
            if(!MagiaKraina4179PlaceRules.Rest(vertex, s.X, s.Z, s_rx, s_ry, s_rz, n, s.Sink*s.Scale, Mathf.Abs(s.Tilt) > 20f, out restY, both))
            { t.I++; continue; }
            pos0.y = (float)restY;
          }
        }
        // Uses the longer horizontal side of the corner bounds. If z is longer, the yaw is reduced
        // by 90 so that side lies along the spot's yaw. c2 shifts the position so the footprint
        // centre lands on the spot; a bound 4 wide in x and 2 in z keeps dy equal to the yaw.
        if(wedge)
        {
          if(inf.Pts == null || inf.Pts.Count == 0) { t.I++; continue; }
          Vector3 mn = inf.Pts[0], mx = inf.Pts[0];
          foreach(Vector3 p in inf.Pts) { mn = Vector3.Min(mn, p); mx = Vector3.Max(mx, p); }
          bool along = mx.x - mn.x >= mx.z - mn.z;
          float dy = along ? s.Yaw : s.Yaw - 90f;
          rot0 = Quaternion.Euler(0f, -dy, 0f);
          double plen = (along ? mx.x - mn.x : mx.z - mn.z) * s.Scale;
          double topY;
          if(!MagiaKraina4179PlaceRules.LedgeY(vertex, s.X, s.Z, s.Yaw, plen, (mx.y - mn.y)*s.Scale, mn.y*s.Scale, out topY))
          { t.I++; continue; }
          Vector3 c2 = rot0 * (new Vector3((mn.x+mx.x)*0.5f, 0f, (mn.z+mx.z)*0.5f) * s.Scale);
          pos0 = new Vector3((float)s.X - c2.x, (float)topY, (float)s.Z - c2.z);
        }
        Spawn(inf, s, pos0, rot0, mode, spawnedObjects);
        t.Made++; t.I++;
      }
      t.SpawnMs += s_spawnMs;
      // A task left unfinished adds its time and a frame to its counters and waits for the next
      // Work call.
      if(t.I < t.Spots.Count) { t.PoseMs += sw.Elapsed.TotalMilliseconds; t.Frames++; return false; }
      Finish(t, sw);
      return true;
    }

    /// <summary>
    /// Logs the first zone and every 200th zone.
    /// </summary>
    private static void Finish(ZoneTask t, Stopwatch sw)
    {
      t.PoseMs += sw.Elapsed.TotalMilliseconds;
      Placed += t.Made; Zones++;
      MagiaKraina4192Lekko.ZoneDone(t.PoseMs, t.SpawnMs, t.Frames, t.Heights.Count, t.HeightMainMs, t.HeightMiss, Time.realtimeSinceStartup - t.T0);
      int made = t.Made;
      if(Zones == 1) MagiaRunicznaPlugin.Log?.LogInfo("[Kraina 4177] biom: ozdoby w skupiskach i mosty – pierwsza strefa "+made+" ozdób");
      if(Zones == 1 || Zones % 200 == 0) MagiaRunicznaPlugin.Log?.LogInfo("[Kraina 4177] biom: ściany klifów – "+Wall+" ozdób na ścianach, "+WallMiss+" pominiętych (nie przylegały), strefy "+Zones+"; łuki skalne "+Arch+" (pominięte "+ArchMiss+"); mech "+Moss+" (pominięty "+MossMiss+"), zwisy pod łukami "+Hang+"; przejście: "+Thinned+" ozdób mniej przy granicy; fioletowe czapki "+Shroom+" (pominięte "+ShroomMiss+"); rośliny/grzyby pominięte przy wodzie "+MagiaKraina4206Rzeki.Skipped+" (wąwóz "+MagiaKraina4206Rzeki.SkipSea+", rzeki/jeziora RAL "+MagiaKraina4206Rzeki.SkipRal+", woda gry "+MagiaKraina4206Rzeki.SkipLiquid+")");
    }

    /// <summary>
    /// Tests 9 points along the yaw, from −halfHole to +halfHole, against the clear areas. With
    /// Span 10, E 1 and scale 1, halfHole is 6, so the points are 1.5 apart. Any hit rejects the
    /// arch.
    /// </summary>
    private static bool ArchPose(Func<int,int,double> vertex, MagiaKraina4179PlaceRules.Spot s, out Vector3 pos, out Quaternion rot)
    {
      pos = Vector3.zero; rot = Quaternion.identity;
      MagiaKraina4187Rules.ArchModel m = MagiaKraina4187Rules.ArchOf(s.Id);
      if(m == null) return false;
      double halfHole = (m.Span/2.0 + m.E) * s.Scale;
      double u = s.Yaw * Math.PI / 180.0;
      for(int i = -4; i <= 4; i++)
        if(InClear((float)(s.X + Math.Cos(u)*halfHole*i/4.0), (float)(s.Z + Math.Sin(u)*halfHole*i/4.0), (float)(m.We*s.Scale*0.6)))
          return false;
      double beamY; string why;
      // Each failure reason is logged only once.
      if(!MagiaKraina4187Rules.Fit((x, z) => MagiaKraina4179PlaceRules.Ground(vertex, x, z), s.X, s.Z, s.Yaw, m, s.Scale, s.Len, out beamY, out why, ArchTol))
      { MagiaLog.Once("kraina4187.arch."+why, "[Kraina 4177] biom: łuk skalny pominięty (" + why + ")", BepInEx.Logging.LogLevel.Info); return false; }
      pos = new Vector3((float)s.X, (float)beamY, (float)s.Z);
      rot = Quaternion.Euler(0f, -s.Yaw, 0f);
      return true;
    }
    private static readonly Stopwatch s_spawnSw = new Stopwatch();
    internal static int Placed;
    internal static int Zones;
    private static double s_spawnMs;

    /// <summary>
    /// Spawn time is measured even when Defer takes the object, in which case it is not
    /// instantiated here.
    /// </summary>
    private static void Spawn(Info inf, MagiaKraina4179PlaceRules.Spot s, Vector3 pos, Quaternion rot, ZoneSystem.SpawnMode mode, List<GameObject> spawnedObjects)
    {
      s_spawnSw.Restart();
      try
      {
        if(MagiaKraina4192Lekko.Defer(inf.Prefab, pos, rot, s.Scale, mode)) return;
        SpawnNow(inf, s, pos, rot, mode, spawnedObjects);
      }
      finally { s_spawnMs += s_spawnSw.Elapsed.TotalMilliseconds; }
    }

    /// <summary>
    /// Ghost mode wraps the instantiation in the ghost init calls, and only in ghost mode does the
    /// object go into spawnedObjects. Scale is set through ZNetView when the object has one, and on
    /// the transform otherwise.
    /// </summary>
    private static void SpawnNow(Info inf, MagiaKraina4179PlaceRules.Spot s, Vector3 pos, Quaternion rot, ZoneSystem.SpawnMode mode, List<GameObject> spawnedObjects)
    {
      if(mode == ZoneSystem.SpawnMode.Ghost) ZNetView.StartGhostInit();
      GameObject go = UnityEngine.Object.Instantiate(inf.Prefab, pos, rot);
      if(Mathf.Abs(s.Scale - 1f) > 0.001f)
      {
        ZNetView nv = go.GetComponent<ZNetView>();
        if(nv != null) nv.SetLocalScale(new Vector3(s.Scale, s.Scale, s.Scale));
        else go.transform.localScale = new Vector3(s.Scale, s.Scale, s.Scale);
      }
      MagiaKraina4198Olbrzymie.AfterSpawn(inf.Prefab, go, s.Scale);
      if(mode == ZoneSystem.SpawnMode.Ghost) { spawnedObjects?.Add(go); ZNetView.FinishGhostInit(); }
    }

    /// <summary>
    /// Copies the unrotated corners into s_lx, s_ly and s_lz. In the result d, indices 3 to 5 give
    /// the up vector and 6 to 8 the forward vector for LookRotation.
    /// </summary>
    private static bool WallPose(Func<int,int,double> vertex, MagiaKraina4179PlaceRules.Spot s, Info inf, out Vector3 pos, out Quaternion rot, out MagiaKraina4179PlaceRules.Spot used)
    {
      pos = Vector3.zero; rot = Quaternion.identity; used = s;
      if(inf.Pts == null || inf.Pts.Count == 0) return false;
      int np = Math.Min(inf.Pts.Count, s_rx.Length);
      for(int i = 0; i < np; i++)
      { Vector3 p0 = inf.Pts[i]; s_lx[i] = p0.x; s_ly[i] = p0.y; s_lz[i] = p0.z; }
      double px, py, pz; double[] d; MagiaKraina4179PlaceRules.Spot u;
      if(!MagiaKraina4188Rules.Place(vertex, s, s_lx, s_ly, s_lz, np, s_rx, s_ry, s_rz, out px, out py, out pz, out d, out u)) return false;
      Vector3 dn = new Vector3((float)d[6], (float)d[7], (float)d[8]);
      Vector3 un = new Vector3((float)d[3], (float)d[4], (float)d[5]);
      rot = Quaternion.LookRotation(dn, un);
      pos = new Vector3((float)px, (float)py, (float)pz);
      used = u;
      return true;
    }
    private static double[] s_lx = new double[256], s_ly = new double[256], s_lz = new double[256];

    internal static int Wall, WallMiss, Arch, ArchMiss, Thinned, Shroom, ShroomMiss, Moss, MossMiss, Hang;
    internal const double ArchTol = 1d;

    /// <summary>
    /// Unknown ids that are not trees return null and are not cached. Trees are looked up by game
    /// prefab name. A missing prefab, or one without ZNetView, caches null so it is logged only
    /// once.
    /// </summary>
    private static Info InfoFor(string id)
    {
      Info inf;
      if(s_info.TryGetValue(id, out inf)) return inf != null && inf.Prefab != null ? inf : null;
      if(!MagiaKraina4179PlaceRules.IsTree(id)) return null;
      string pfab = MagiaKraina4179PlaceRules.TreeName(id);
      GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(pfab) : null;
      if(prefab == null) MagiaLog.Once("kraina4179.tree."+pfab, "[Kraina 4177] biom: brak prefabu gry "+pfab+" – kraina bez tej rośliny", BepInEx.Logging.LogLevel.Error);
      else if(prefab.GetComponent<ZNetView>() == null)
      { MagiaLog.Once("kraina4181.nonet."+pfab, "[Kraina 4177] biom: prefab gry "+pfab+" bez ZNetView (nie zapisałby się w świecie) – pominięty", BepInEx.Logging.LogLevel.Error); prefab = null; }
      inf = prefab != null ? VanillaInfo(prefab) : null;
      s_info[id] = inf;
      return inf;
    }

    /// <summary>
    /// Defaults to a 3 × 3 footprint. Prefabs with a TreeBase keep the defaults and get no corner
    /// points.
    /// </summary>
    private static Info VanillaInfo(GameObject pf)
    {
      Info inf = new Info { Prefab = pf, SizeX = 3f, SizeZ = 3f, OffX = 0f, OffZ = 0f, Bottom = 0f };
      try
      {
        if(pf.GetComponentInChildren<TreeBase>(true) != null) return inf;
        Matrix4x4 toLocal = pf.transform.worldToLocalMatrix;
        bool first = false; Bounds bb = new Bounds();
        List<Vector3> pts = new List<Vector3>(16);
        foreach(MeshFilter mf in pf.GetComponentsInChildren<MeshFilter>(true))
        {
          if(mf == null || mf.sharedMesh == null) continue;
          // Maps each mesh's bounds into the prefab root's space, so the corners share one frame.
          Matrix4x4 m = toLocal * mf.transform.localToWorldMatrix;
          Bounds lb = mf.sharedMesh.bounds;
          for(int i = 0; i < 8; i++)
          {
            Vector3 c = lb.center + Vector3.Scale(lb.extents,
              new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            Vector3 l = m.MultiplyPoint3x4(c);
            if(pts.Count < 256) pts.Add(l);
            if(!first) { bb = new Bounds(l, Vector3.zero); first = true; }
            else bb.Encapsulate(l);
          }
        }
        inf.Pts = pts;
        // The footprint is 70% of the combined bounds. For example, a 4 × 2 bound gives 2.8 × 1.4.
        // Very thin bounds keep the defaults.
        if(first && bb.size.x > 0.2f && bb.size.z > 0.2f)
        {
          inf.SizeX = bb.size.x * 0.7f; inf.SizeZ = bb.size.z * 0.7f;
          inf.OffX = bb.center.x; inf.OffZ = bb.center.z;
          inf.Bottom = 0f;
        }
      }
      catch(Exception e) { MagiaLog.Site("Kraina4179.VanillaInfo " + pf.name, e); }
      return inf;
    }

    /// <summary>
    /// The fields are found by reflection once, using the type of the first element. If they are
    /// missing, a sentinel entry with w = −1 is added instead, and InClear then rejects every spot
    /// in any zone that has clear areas.
    /// </summary>
    private static void ReadClear(object clearAreas, List<Vector4> outClear)
    {
      outClear.Clear();
      System.Collections.IList list = clearAreas as System.Collections.IList;
      if(list == null || list.Count == 0) return;
      if(!s_caTried)
      {
        s_caTried = true;
        try
        {
          Type t = list[0].GetType();
          s_caCenter = t.GetField("m_center", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
          s_caRadius = t.GetField("m_radius", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        }
        catch(Exception e) { MagiaLog.Site("Kraina4179.ClearArea", e); }
        if(s_caCenter == null || s_caRadius == null)
          MagiaLog.Once("kraina4179.clear", "[Kraina 4177] biom: brak pól ClearArea – ozdoby krainy pominięte w strefach z lokacjami", BepInEx.Logging.LogLevel.Error);
      }
      if(s_caCenter == null || s_caRadius == null)
      { outClear.Add(new Vector4(0f, 0f, 0f, -1f)); return; }
      foreach(object a in list)
      {
        if(a == null) continue;
        Vector3 c = (Vector3)s_caCenter.GetValue(a);
        float r = (float)s_caRadius.GetValue(a);
        outClear.Add(new Vector4(c.x, c.z, r, 0f));
      }
    }

    /// <summary>
    /// Tests a square of half-size radius + pad, with strict bounds. An area at (10, 10) with
    /// radius 5 and pad 1 accepts x only strictly between 4 and 16.
    /// </summary>
    private static bool InClear(float x, float z, float pad)
    {
      for(int i = 0; i < s_clear.Count; i++)
      {
        Vector4 a = s_clear[i];
        if(a.w < 0f) return true;
        float r = a.z + pad;
        if(x > a.x - r && x < a.x + r && z > a.y - r && z < a.y + r) return true;
      }
      return false;
    }
    /// <summary>
    /// The reflection lookup is tried once, even if it failed.
    /// </summary>
    private static bool s_caTried;

  }
}
