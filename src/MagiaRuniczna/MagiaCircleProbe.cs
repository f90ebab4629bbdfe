/*
 * Writes diagnostic log lines for circles: Report gives a circle's state with a count of the
 * characters around it, and Pulse gives pool values after a hit pulse. Both throttle through
 * MagiaDiag.AllowAt, keyed per kind on unscaled time. Exceptions are logged through MagiaLog.Site
 * instead of reaching the caller. Report writes through MagiaLog.Once keyed by kind, while Pulse
 * writes straight to the plugin log.
 */
using System;
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna
{
    // v0.37.40 – sonda diagnostyczna kręgów: raport stanu kręgu (właściciel, pula, trafienia
    // fizyki, postaci i wrogowie w promieniu) oraz puls zapisu puli, dawkowane przez MagiaDiag.
    internal static class MagiaCircleProbe
    {
        // Raport stanu kręgu: właściciel ZDO, promień, pula, trafienia fizyki, cele w pamięci
        // i postaci w promieniu (wysokość liczona z wagą 0.35).
        internal static void Report(string kind, ZNetView nv, Vector3 center,
            float radius, int physicsHits, int cached, float pool, long ownerPid)
        {
            try
            {
                if (!MagiaDiag.AllowAt("probe." + kind, Time.unscaledTime)) return;
                int all = 0, enemies = 0; string who = "";
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c.IsDead()) continue;
                    Vector3 off = c.transform.position - center;
                    // Example: a character 10 m directly above the center has a weighted distance
                    // of 3.5, so it is counted for a radius of 4.
                    off.y *= 0.35f;
                    if (off.magnitude > radius) continue;
                    all++;
                    // Players, and characters the hostile filter rejects for this owner, count
                    // toward all but not toward enemies.
                    if (c.IsPlayer() || !MagiaHostileFilter.IsValidEnemy(c, ownerPid)) continue;
                    enemies++;
                    // Only the first enemy found is named in the report, together with its physics
                    // layer.
                    if (who.Length == 0) who = c.m_name + " warstwa " + LayerMask.LayerToName(c.gameObject.layer);
                }
                ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                // Reports "ja" when this peer owns the ZDO, the owner id otherwise, and "?" when
                // there is no valid view.
                string status = nv != null && nv.IsValid() && nv.IsOwner() ? "ja"
                    : (z != null ? z.GetOwner().ToString() : "?");
                string detail = who.Length > 0 ? " (np. " + who + ")" : "";
                MagiaLog.Once("krag.sonda." + kind, "Krąg " + kind
                    + " (0.37.40 sonda): właściciel=" + status + ", promień "
                    + radius.ToString("0.0") + ", pula " + pool.ToString("0.0")
                    + ", fizyka trafień " + physicsHits + ", cele w pamięci " + cached
                    + ", postaci w promieniu " + all + ", wrogów " + enemies + detail,
                    BepInEx.Logging.LogLevel.Info);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaCircleProbe.Report", ex); }
        }

        internal static void Pulse(string kind, int hits, int flames,
            float poolBefore, float poolAfter, float zdoAfter)
        {
            try
            {
                // With no hits, the method returns before AllowAt is called, so an empty pulse
                // does not use up the throttle window.
                if (hits <= 0 || !MagiaDiag.AllowAt("pulse." + kind, Time.unscaledTime)) return;
                MagiaRunicznaPlugin.Log?.LogInfo("Krąg " + kind
                    + " (0.37.41 puls): uderzeń " + hits + ", płomienie " + flames
                    + ", pula " + poolBefore.ToString("0.0") + " -> " + poolAfter.ToString("0.0")
                    + ", w ZDO " + zdoAfter.ToString("0.0"));
            }
            catch (Exception ex) { MagiaLog.Site("MagiaCircleProbe.Pulse", ex); }
        }
    }
}
