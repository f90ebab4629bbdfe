/*
 * Writes throttled diagnostic log lines about a rune circle. Report counts living characters
 * inside the circle's radius and the valid enemies among them, naming the first one found. Pulse
 * logs one damage pulse with hits, flames, and the pool before and after. Both first ask
 * MagiaDiag.AllowAt with a key built from the kind and unscaled time. Any exception is passed to
 * MagiaLog.Site instead of reaching the caller.
 */
using System;
using RuneOfKenaz;
using RuneOfHealing;
using RuneOfFehu;
using RuneOfJeran;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>0.40.415: jedna sonda na krąg w obu miejscach poboru, on-demand i logi z diag.log. §10.6.</summary>
    internal static class MagiaCircleProbe
    {
        internal static void Report(string kind, ZNetView nv, Vector3 center, float radius,
                                    int physicsHits, int cached, float pool, long ownerPid)
        {
            try
            {
                // The throttle key includes the kind, so each circle kind is gated separately from
                // the others.
                if (!MagiaDiag.AllowAt("probe." + kind, Time.unscaledTime)) return;
                int chars = 0, hostiles = 0; string sample = "";
                foreach (var c in Character.GetAllCharacters())
                {
                    if (c == null || c.IsDead()) continue;
                    // Vertical offset is scaled by 0.35, so the test covers a flattened ellipsoid.
                    // A character 5 m straight above the center counts as 1.75 m away.
                    var o = c.transform.position - center; o.y *= 0.35f;
                    if (o.magnitude > radius) continue;
                    chars++;
                    // Players and characters that fail the enemy filter for this owner are counted
                    // as characters but not as hostiles.
                    if (c.IsPlayer() || !MagiaHostileFilter.IsValidEnemy(c, ownerPid)) continue;
                    hostiles++;
                    // Only the first hostile is kept as a sample, with its name and physics layer.
                    if (sample.Length == 0) sample = c.m_name + " warstwa " + LayerMask.LayerToName(c.gameObject.layer);
                }
                var z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                // Owner reads "ja" when this client owns the view, otherwise the ZDO owner id, and
                // "?" when the view is missing or invalid.
                MagiaRunicznaPlugin.Log?.LogInfo("Krąg " + kind + " (0.37.40 sonda): właściciel=" + (nv != null && nv.IsValid() && nv.IsOwner() ? "ja" : z != null ? z.GetOwner().ToString() : "?")
                    + ", promień " + radius.ToString("0.0") + ", pula " + pool.ToString("0.0")
                    + ", fizyka trafień " + physicsHits + ", cele w pamięci " + cached
                    + ", postaci w promieniu " + chars + ", wrogów " + hostiles + (sample.Length > 0 ? " (np. " + sample + ")" : ""));
            }
            catch (Exception _a) { MagiaLog.Site("MagiaCircleProbe.Report", _a); }
        }

        /// <summary>0.40.416 sonda zadawania: ile uderzeń, ile płomieni, jak zmieniła się pula.</summary>
        internal static void Pulse(string kind, int hits, int flames, float poolBefore, float poolAfter, float zdoAfter)
        {
            try
            {
                // With no hits, AllowAt is never called, so an empty pulse neither logs nor uses
                // up the throttle.
                if (hits <= 0) return; // nic nie zadane, nic do napisania
                if (!MagiaDiag.AllowAt("pulse." + kind, Time.unscaledTime)) return;
                MagiaRunicznaPlugin.Log?.LogInfo("Krąg " + kind + " (0.37.41 puls): uderzeń " + hits + ", płomienie " + flames
                    + ", pula " + poolBefore.ToString("0.0") + " -> " + poolAfter.ToString("0.0")
                    + ", w ZDO " + zdoAfter.ToString("0.0"));
            }
            catch (Exception _a) { MagiaLog.Site("MagiaCircleProbe.Pulse", _a); }
        }
    }
}
