/*
 * Counts the ZDOs of one prefab whose long value under ownerKey equals pid, optionally filtered by
 * include. It returns -1 for a zero pid, an empty prefab or key, a missing ZDOMan, a scan that
 * does not finish within 512 iterative calls, or an exception.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>0.40.973 jednorazowy slice ZDO po owner KEY (diag/duplikaty).</summary>
    internal static class MagiaZoneLimitScan
    {
        /// <summary>
        /// Buffer shared by all calls and cleared at the start of each one.
        /// </summary>
        static readonly List<ZDO> s_buf = new List<ZDO>(64);
        internal static int CountOwned(string prefab, string ownerKey, long pid,
                                        Func<ZDO, bool> include = null)
        {
            if (pid == 0L || string.IsNullOrEmpty(prefab) || string.IsNullOrEmpty(ownerKey)
                || ZDOMan.instance == null) return -1;
            s_buf.Clear();
            int idx = 0, guard = 0; bool done = false;
            try
            {
                do
                {
                    // Each pass returns part of the prefab list; the guard stops after 512 passes.
                    if (guard++ >= 512) break;
                    done = ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, s_buf, ref idx);
                } while (!done);
                if (!done) return -1;
            }
            catch (Exception e)
            {
                MagiaLog.Site(nameof(MagiaZoneLimitScan) + ".Scan", e);
                return -1;
            }
            int n = 0;
            foreach (var z in s_buf)
                if (z != null && z.IsValid() && z.GetLong(ownerKey, 0L) == pid
                    && (include == null || include(z))) n++;
            return n;
        }
    }
}
