/*
 * Self-test of map-marker grouping and scan-cache freshness; it returns false with a detail naming
 * the first failing check.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    // ---------------------------------------------------------------
    //  0.40.818: odciążenie klatki mapy M – test grupowania znaków
    //  stojących blisko siebie i pamięci skanu.
    // ---------------------------------------------------------------
    internal static class MagiaMapPerfRules
    {
        // Grupowanie znaków stojących razem na mapie oraz świeżość pamięci skanu.
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            var pos = new List<Vector2>
            {
                new Vector2(0, 0), new Vector2(10, 0), new Vector2(100, 0),
                new Vector2(105, 3), new Vector2(500, 500)
            };
            // With a distance of 30, (0,0) and (10,0) should share a group, (100,0) and (105,3)
            // another, and (500,500) stand alone.
            int[] got = MagiaMyCirclesPanel.Cluster(pos, 30f);
            if (got == null || got.Length != 5) { detail = "długość"; return false; }
            if (got[0] != got[1] || got[2] != got[3] || got[0] == got[2] || got[4] == got[0] || got[4] == got[2])
            { detail = "grupy " + string.Join(",", Array.ConvertAll(got, x => x.ToString())); return false; }
            // An empty list must give an empty array.
            if (MagiaMyCirclesPanel.Cluster(new List<Vector2>(), 30f).Length != 0) { detail = "pusto"; return false; }
            // With the flag true, 10, 12 and 5 count as fresh; 16, 9 below 10, or a false flag
            // must not, which fits a window of 5 starting at 10.
            if (!MagiaMyCircles.CacheFresh(true, 10f, 12f, 5f)) { detail = "cache"; return false; }
            if (MagiaMyCircles.CacheFresh(true, 10f, 16f, 5f)) { detail = "cache"; return false; }
            if (MagiaMyCircles.CacheFresh(false, 10f, 11f, 5f)) { detail = "cache"; return false; }
            if (MagiaMyCircles.CacheFresh(true, 10f, 9f, 5f)) { detail = "cache"; return false; }
            detail = "ok818 mapa: grupowanie znaków + pamięć skanu";
            return true;
        }
    }
}
