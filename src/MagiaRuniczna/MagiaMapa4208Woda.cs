/*
 * Draws lakes from the RiversAndLakes mod onto a map height texture, reaching that mod only
 * through reflection so it need not be loaded. Init resolves the rasterizer, the plan registry and
 * an optional draw toggle once. Tick is polled with the texture, its side n and a pixel scale; it
 * starts Rasterize on a background task and, on a later Tick, stamps the finished result on the
 * calling thread. Stamp keeps each overwritten pixel's original height in s_orig, so lakes that
 * vanish, or all lakes when the toggle is off, can be put back. An exception in Tick sets s_failed
 * and disables the feature, and Reset does not clear that flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace MagiaRuniczna
{
    // 0.42.208 RiversAndLakes – jeziora z planu wbijane w teksturę wysokości mapy.
    internal static class MagiaMapa4208Woda
    {
        /// <summary>
        /// Set at the start of the first Init, so a failed lookup is not retried on every call.
        /// </summary>
        private static bool s_init;
        private static bool s_ok;
        /// <summary>
        /// Set after any exception in Tick; once set, Tick and Available stay off.
        /// </summary>
        private static bool s_failed;
        private static MethodInfo s_raster;
        private static object s_registry;
        private static PropertyInfo s_docs;
        private static Type s_docT;
        private static FieldInfo s_pIndex;
        private static FieldInfo s_pLevel;
        private static FieldInfo s_pLiquid;
        /// <summary>
        /// Object read from the MapWater.Enabled static field; its Value property is read through
        /// s_drawVal.
        /// </summary>
        private static object s_drawWater;
        private static PropertyInfo s_drawVal;
        private static double s_nextCheck;
        /// <summary>
        /// Pending rasterization. Tick starts no new job while this is non-null.
        /// </summary>
        private static System.Threading.Tasks.Task<Array> s_job;
        /// <summary>
        /// Side and pixel scale the pending job was started with; a result for other values is
        /// thrown away.
        /// </summary>
        private static int s_jobN;
        private static float s_jobPx;
        /// <summary>
        /// Document count the pending job was started with; Stamp records it as s_lastDocs.
        /// </summary>
        private static int s_jobDocs;

        private static void Init()
        {
            if (s_init) return;
            s_init = true;
            try
            {
                Assembly rl = null, core = null;
                // Assemblies are matched by simple name, and both must be loaded for anything to
                // be resolved.
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    string n = a.GetName().Name;
                    if (n == "RiversAndLakes.Core") core = a;
                    else if (n == "RiversAndLakes") rl = a;
                }
                if (rl == null || core == null) return;

                Type rasterT = core.GetType("RiversAndLakes.Core.MapWaterRaster", false);
                // PlanDocument is looked up in the core assembly first, then in the main one.
                s_docT = core.GetType("RiversAndLakes.Core.PlanDocument", false)
                    ?? rl.GetType("RiversAndLakes.Core.PlanDocument", false);
                // The '+' in the name is reflection's separator for a nested type.
                Type pixelT = core.GetType("RiversAndLakes.Core.MapWaterRaster+Pixel", false);
                Type reg = rl.GetType("RiversAndLakes.Networking.PlanNetwork", false);
                // MapWater is optional; without it no toggle can be read, and DrawWater treats
                // water as on.
                Type mw = rl.GetType("RiversAndLakes.Rendering.MapWater", false);
                if (rasterT == null || s_docT == null || pixelT == null || reg == null)
                {
                    MagiaLog.Once("mapa4208.typy",
                        "0.42.208: RiversAndLakes bez typów rastra wody – woda na mapie ×2/×4 nie będzie rysowana",
                        BepInEx.Logging.LogLevel.Warning);
                    return;
                }
                s_raster = rasterT.GetMethod("Rasterize",
                    BindingFlags.Public | BindingFlags.Static);
                s_pIndex = pixelT.GetField("Index");
                s_pLevel = pixelT.GetField("Level");
                s_pLiquid = pixelT.GetField("Liquid");
                FieldInfo regF = reg.GetField("Registry",
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                // The registry object is read once here, so a later replacement of the static
                // field is not seen.
                s_registry = regF != null ? regF.GetValue(null) : null;
                s_docs = s_registry != null
                    ? s_registry.GetType().GetProperty("Documents",
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                    : null;
                FieldInfo df = mw != null
                    ? mw.GetField("Enabled", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)
                    : null;
                s_drawWater = df != null ? df.GetValue(null) : null;
                s_drawVal = s_drawWater != null ? s_drawWater.GetType().GetProperty("Value") : null;

                // The draw toggle is not required for the feature to work.
                s_ok = s_raster != null && s_pIndex != null && s_pLevel != null
                    && s_pLiquid != null && s_docs != null;
                if (!s_ok)
                {
                    MagiaLog.Once("mapa4208.api",
                        "0.42.208: RiversAndLakes – brak rastra/rejestru planu – woda na mapie ×2/×4 nie będzie rysowana",
                        BepInEx.Logging.LogLevel.Warning);
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaMapa4208Woda.Init", e);
                s_ok = false;
            }
        }

        private static bool DrawWater()
        {
            try
            {
                // Water is drawn when there is no toggle or when reading it fails.
                return s_drawVal == null || (bool)s_drawVal.GetValue(s_drawWater, null);
            }
            catch (Exception e) { MagiaLog.Site("MagiaMapa4208Woda.DrawWater", e); return true; }
        }

        /// <summary>
        /// Tick never calls Init, so Tick does nothing until Available or Init has run and
        /// succeeded.
        /// </summary>
        internal static bool Available()
        {
            Init();
            return s_ok && !s_failed;
        }

        /// <summary>
        /// Forgets the remembered originals and any pending job, and clears the timing state so the
        /// next check may rasterize at once. Pixels already stamped into a texture are not restored
        /// here. A running task is not stopped; its result is simply never collected.
        /// </summary>
        internal static void Reset()
        {
            s_orig.Clear();
            s_lastDocs = -1;
            s_lastAt = -1e9;
            s_nextCheck = 0;
            s_job = null;
        }

        /// <summary>
        /// Copies the registry's documents into a new List of the PlanDocument type, skipping
        /// nulls, so the background task enumerates its own list instead of the live collection.
        /// The documents themselves are shared, not copied. Returns null with a count of -1 when
        /// Documents is not enumerable.
        /// </summary>
        private static IList Snapshot(out int count)
        {
            count = -1;
            System.Collections.IEnumerable all = s_docs.GetValue(s_registry, null) as System.Collections.IEnumerable;
            if (all == null) return null;
            IList list = (IList)Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(s_docT));
            foreach (object d in all) if (d != null) list.Add(d);
            count = list.Count;
            return list;
        }

        internal static void Tick(UnityEngine.Texture2D hgt, int n, float px)
        {
            if (s_failed || !s_ok || hgt == null) return;
            try
            {
                // While a job is pending, Tick does nothing else. When the job finishes, it is
                // stamped only if it succeeded and n and px still match. A faulted job is logged,
                // and a cancelled or mismatched job is dropped silently.
                if (s_job != null)
                {
                    if (!s_job.IsCompleted) return;
                    System.Threading.Tasks.Task<Array> job = s_job;
                    s_job = null;
                    if (job.Status == System.Threading.Tasks.TaskStatus.RanToCompletion
                        && s_jobN == n && s_jobPx == px)
                        Stamp(hgt, n, job.Result, s_jobDocs);
                    else if (job.Exception != null)
                        MagiaLog.Site("MagiaMapa4208Woda.Raster", job.Exception.GetBaseException());
                    return;
                }

                // Checks for new work at most once every 2 s of unscaled time.
                double now = UnityEngine.Time.unscaledTime;
                if (now < s_nextCheck) return;
                s_nextCheck = now + 2.0;

                if (!DrawWater())
                {
                    // Stamping an empty pixel array restores every remembered pixel. The last
                    // document count is passed through unchanged.
                    if (s_orig.Count > 0)
                        Stamp(hgt, n, Array.CreateInstance(s_pIndex.DeclaringType, 0), s_lastDocs);
                    return;
                }

                int docs;
                IList all = Snapshot(out docs);
                // Rasterizes only when the document count changed and at least 15 s have passed
                // since the last start.
                if (all == null || !MagiaMapa4208WodaRules.ShouldRaster(docs, s_lastDocs, now, s_lastAt)) return;
                // The time is recorded when a job starts, not when it finishes.
                s_lastAt = now;
                s_jobN = n;
                s_jobPx = px;
                s_jobDocs = docs;
                // Rasterize(documents, n, px) runs on the thread pool with values captured now;
                // its result is read back in a later Tick.
                MethodInfo raster = s_raster;
                s_job = System.Threading.Tasks.Task.Run(delegate { return (Array)raster.Invoke(null, new object[] { all, n, px }); });
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaMapa4208Woda.Tick", e);
                s_failed = true;
            }
        }

        /// <summary>
        /// Merges a rasterized result into the texture's red channel and uploads the texture when
        /// anything is present. Must run on the thread that owns the texture, which Tick ensures.
        /// </summary>
        private static void Stamp(UnityEngine.Texture2D hgt, int n, Array pixels, int docs)
        {
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            // Maps each pixel index to its water level; pixels whose Liquid is nonzero are
            // skipped, and a repeated index keeps its last level.
            Dictionary<int, float> pool = new Dictionary<int, float>(pixels.Length);
            for (int k = 0; k < pixels.Length; k++)
            {
                object px = pixels.GetValue(k);
                // Convert.ToInt32 lets Liquid be an enum or an integer field.
                if (Convert.ToInt32(s_pLiquid.GetValue(px)) != 0) continue;
                pool[(int)s_pIndex.GetValue(px)] = (float)s_pLevel.GetValue(px);
            }

            int stamped = 0, cleared = 0;
            List<int> drop = new List<int>();
            // Indices collected first, because s_orig cannot be changed while it is being
            // enumerated.
            foreach (KeyValuePair<int, float> o in s_orig)
                if (!pool.ContainsKey(o.Key)) drop.Add(o.Key);
            foreach (int key in drop)
            {
                // Indices decode as x = key % n and z = key / n; for example, with n = 512, key
                // 1030 is x 6, z 2. The remembered original height is written back.
                hgt.SetPixel(key % n, key / n, new UnityEngine.Color(s_orig[key], 0f, 0f, 0f));
                s_orig.Remove(key);
                cleared++;
            }
            foreach (KeyValuePair<int, float> p in pool)
            {
                int x = p.Key % n, z = p.Key / n;
                // Rows outside the texture are skipped and are never remembered.
                if (z < 0 || z >= n) continue;
                float ground;
                // The original height is captured only the first time, so later stamps start from
                // the real ground rather than from an earlier stamped value.
                if (!s_orig.TryGetValue(p.Key, out ground))
                {
                    ground = hgt.GetPixel(x, z).r;
                    s_orig[p.Key] = ground;
                    stamped++;
                }
                // Writes the stamped height into red only; green, blue and alpha are set to zero.
                hgt.SetPixel(x, z, new UnityEngine.Color(
                    MagiaMapa4208WodaRules.StampHeight(ground, p.Value), 0f, 0f, 0f));
            }
            // Recorded even when nothing changed, so the same document count will not be
            // rasterized again.
            s_lastDocs = docs;
            // Skips the upload only when nothing was new, nothing was restored and no water
            // remains.
            if (stamped + cleared == 0 && pool.Count == 0) return;

            // Apply(false, false) skips mipmap updates and keeps the texture readable, which the
            // GetPixel calls in later stamps need.
            hgt.Apply(false, false);
            MagiaRunicznaPlugin.Log?.LogInfo(
                "0.42.208: woda RiversAndLakes na mapie ×2/×4 (" + n + "²): " + s_orig.Count + " pikseli ("
                + stamped + " nowych, " + cleared + " przywróconych), dokumentów planu " + docs
                + ", " + sw.ElapsedMilliseconds + " ms");
        }

        /// <summary>
        /// -1 forces the first snapshot to differ from it.
        /// </summary>
        private static int s_lastDocs = -1;
        /// <summary>
        /// Far in the past, so the first check passes the 15 s wait.
        /// </summary>
        private static double s_lastAt = -1e9;
        /// <summary>
        /// Original red value for each pixel index currently stamped with water.
        /// </summary>
        private static readonly Dictionary<int, float> s_orig = new Dictionary<int, float>();
    }
}
