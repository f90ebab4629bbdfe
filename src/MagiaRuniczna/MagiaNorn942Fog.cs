/*
 * Reads the map's explored-cell data by reflection from the Minimap field m_explored to answer
 * whether one grid cell is explored. Ready runs the field lookup once and logs the field type it
 * found. Explored uses the field only if that lookup succeeded. The field value is cached with the
 * minimap it came from. It is read again when another minimap is passed or after 0.5 s of unscaled
 * time.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using MagiaRuniczna;

namespace MagiaRuniczna
{
    internal static class MagiaNorn942Fog
    {
        private static FieldInfo s_fi;       // Minimap.m_explored
        private static int s_state;          // 0 nie sprawdzono, 1 działa, -1 nie
        private static Minimap s_mm;
        private static float s_valAt = -100f;
        private static object s_val;
        /// <summary>
        /// The first read of Ready triggers Init. After that the state is fixed at 1 or -1, except
        /// that a failed read in Explored also sets it to -1.
        /// </summary>
        internal static bool Ready { get { if (s_state == 0) Init(); return s_state == 1; } }

        private static void Init()
        {
            // Szukamy po nazwie pola `m_explored` i sprawdzamy jego typ.
            try
            {
                s_fi = typeof(Minimap).GetField("m_explored",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                Kind = s_fi != null ? s_fi.FieldType.FullName : "brak pola";
                s_state = (s_fi != null && MagiaNorn942Rules.FogFieldTypeOk(Kind)) ? 1 : -1;
            }
            catch (Exception e) { s_state = -1; Kind = "błąd: " + e.GetType().Name; }
            MagiaRunicznaPlugin.Log?.LogInfo("Stół Norn: mgła mapy: Minimap.m_explored = " + Kind +
                (s_state == 1 ? " → mgła działa" : " → mgła wyłączona"));
        }

        /// <summary>Czy komórka (ix, iy) mapy o boku ts jest odkryta; pole odczytywane najwyżej co 0,5 s.</summary>
        internal static bool Explored(Minimap mm, int ix, int iy, int ts)
        {
            if (mm == null || s_state != 1 || ix < 0 || iy < 0 || ix >= ts || iy >= ts) return false;
            // The unscaled clock is used, so the refresh keeps its pace when game time is paused
            // or scaled.
            if (!ReferenceEquals(mm, s_mm) || UnityEngine.Time.unscaledTime - s_valAt > 0.5f)
            {
                s_mm = mm; s_valAt = UnityEngine.Time.unscaledTime;
                try { s_val = s_fi.GetValue(mm); }
                catch (Exception e) { s_val = null; s_state = -1; MagiaLog.Site("Norn942.Mgla", e); }
            }
            // Cells are stored row by row; with ts = 256, ix = 3 and iy = 2 the index is 2*256+3 =
            // 515.
            int idx = iy * ts + ix;
            BitArray ba = s_val as BitArray;
            // A BitArray and a bool[] are both accepted; any other value, or an index past the
            // end, reads as unexplored.
            if (ba != null) return idx < ba.Length && ba[idx];
            bool[] arr = s_val as bool[];
            return arr != null && idx < arr.Length && arr[idx];
        }

        internal static string Kind { get; private set; } = "?";
    }
}
