/*
 * Counts how many placed stones carrying a Moc Strażnika rune belong to a given creator. It scans
 * every world ZDO of two stone prefabs into one shared buffer, then filters that buffer. Any count
 * of 2 or more fails MagiaWardGunRules.UnderLimit, and so does the 999 returned when the scan
 * throws, which makes a scan error refuse placement. LogRefuse is a separate rate-limited warning
 * whose only state is the next allowed log time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna;

/// <summary>Liczenie kamieni z Mocą Strażnika na gracza (skan ZDOMan).</summary>
internal static class MagiaWardGunRegistry
{
    /// <summary>
    /// Caps each prefab's scan loop at 512 calls, so a cursor that never reports completion cannot
    /// keep the caller looping.
    /// </summary>
    private const int ScanMaxIterations = 512;

    /// <summary>
    /// Time.time before which LogRefuse stays silent; it starts at 0, so the first refusal always
    /// logs.
    /// </summary>
    private static float s_logAt;

    /// <summary>
    /// Reused across calls and cleared at the start of each scan, so both prefabs' results
    /// accumulate in it together.
    /// </summary>
    private static readonly List<ZDO> s_buf = new List<ZDO>(64);

    /// <summary>Globalny skan po twórcy (bez exclude). 999 przy błędzie skanu - gracz nie postawi.</summary>
    internal static int CountOwnedGlobal(long pid, ZDOID exclude)
    {
        // A zero creator id or an absent ZDOMan counts as zero owned stones, which lets placement
        // through.
        if (pid == 0 || ZDOMan.instance == null)
        {
            return 0;
        }

        s_buf.Clear();
        int cursor = 0;
        int iter = 0;
        try
        {
            // Each call appends a batch to s_buf and advances cursor; the loop repeats until the
            // call returns true or the iteration cap is reached.
            while (iter++ < ScanMaxIterations && !ZDOMan.instance.GetAllZDOsWithPrefabIterative("guard_stone", s_buf, ref cursor))
            {
            }

            // The second prefab gets its own cursor from 0, while s_buf keeps the first prefab's
            // results.
            int cursor2 = 0;
            iter = 0;
            while (iter++ < ScanMaxIterations && !ZDOMan.instance.GetAllZDOsWithPrefabIterative("MagiaRuniczna_WardGun", s_buf, ref cursor2))
            {
            }
        }
        catch (Exception ex)
        {
            MagiaLog.Site("MagiaWardGunRegistry.Scan", ex);
            return 999;
        }

        int n = 0;
        foreach (ZDO z in s_buf)
        {
            if (z == null || !z.IsValid())
            {
                continue;
            }

            // The ZDO given as exclude never counts toward the total; ZDOID.None turns this filter
            // off.
            if (exclude != ZDOID.None && z.m_uid == exclude)
            {
                continue;
            }

            // Only ZDOs with a positive KGun value count, so a plain stone of the same prefab is
            // ignored.
            if (z.GetInt(MagiaWardGun.KGun, 0) <= 0)
            {
                continue;
            }

            if (z.GetLong(ZDOVars.s_creator, 0L) != pid)
            {
                continue;
            }

            n++;
        }

        return n;
    }

    internal static void LogRefuse(string why, long pid, int owned)
    {
        if (Time.time < s_logAt)
        {
            return;
        }

        // After one warning, further refusals within 5 seconds are dropped, not queued.
        s_logAt = Time.time + 5f;
        MagiaRunicznaPlugin.Log?.LogWarning("Moc Straznika: odrzut " + why + " pid=" + pid + " owned=" + owned);
    }
}
