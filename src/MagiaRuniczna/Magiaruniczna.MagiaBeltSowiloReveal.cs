using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna;

/// <summary>N3 pas Sowilo: odsłona — lekki impuls (emisja) na rendererach potwora.
/// Zero RPC, zero mutacji stacków/EMV; renderery pool per-potwór, best-effort.</summary>
internal static class MagiaBeltSowiloReveal
{
    private static readonly MaterialPropertyBlock s_mpb = new();
    // Pool rendererów (InstanceID → renderery): cache ogranicza alokacje
    // na tick; purge okresowy usuwa martwe wpisy.
    private static readonly Dictionary<int, Renderer[]> s_rends = new(capacity: 32);
    private static float s_rendsPurgeAt;

    internal static void Pulse(Character ch)
    {
        if (ch == null) return;
        try
        {
            var id = ch.GetInstanceID();
            // The cache is refetched only when the first renderer is destroyed. Later destroyed
            // entries are skipped in the loop below.
            if (!s_rends.TryGetValue(id, out var rends) || rends == null
                || rends.Length == 0 || rends[0] == null)
            {
                rends = ch.GetComponentsInChildren<Renderer>();
                s_rends[id] = rends;
            }
            if (rends == null) return;
            // This gives roughly (0.158, 0.193, 0.315), with alpha also scaled to 0.35.
            var glow = new Color(0.45f, 0.55f, 0.9f) * 0.35f; // umiarkowany, niebiesko-biały
            for (var i = 0; i < rends.Length; i++)
            {
                var r = rends[i];
                if (r == null) continue;
                // Read the renderer's current block into the shared block first, so its other
                // properties are kept and values from the previous renderer don't carry over.
                r.GetPropertyBlock(s_mpb);
                s_mpb.SetColor("_EmissionColor", glow);
                r.SetPropertyBlock(s_mpb);
            }
            // Periodyczny purge (~30s) chroni przed zombie-hitami poola.
            if (Time.unscaledTime >= s_rendsPurgeAt)
            {
                // Clears the whole cache, live entries too. The first pulse clears it immediately,
                // since the deadline starts at zero.
                s_rendsPurgeAt = Time.unscaledTime + 30f;
                s_rends.Clear();
            }
        }
        catch (Exception ex) { MagiaLog.Site("MagiaBeltSowiloReveal.Pulse", ex); }
    }
}
