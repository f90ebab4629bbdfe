/*
 * Keeps one marker, a floating Algiz glyph orb plus a terrain ring, for each bat swarm anchor,
 * keyed by owner player ID and swarm ID. Tick runs a mark-and-sweep every call. It flags every
 * marker unseen, marks or creates a marker for each living anchored bat in AlgizFamiliar.All, then
 * fades and redraws the marked ones and destroys the rest. AimedOwnSwarm reads the same dictionary
 * to find which of a player's own swarm glyphs the camera ray points at.
 */
using System;
using System.Collections.Generic;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfAlgiz;

/// <summary>Light glyph at the bat anchor, with a ring on the terrain at its foot.</summary>
internal static class BatAnchorGlyphs
{
    /// <summary>
    /// The anchor position is captured once at creation; later anchor moves are not copied in.
    /// </summary>
    internal sealed class G
    {
        public GameObject Go;
        public RuneGlyphOrb Orb;          // the orb's glyph (from the cast's Algiz)
        public SurfaceRing Ring;          // ring on the terrain at the foot
        public Vector3 Pos;
        public long Pid;
        public int Swarm;
        public bool Seen;
        public CirclePresence Pres = new(false);
        /// <summary>
        /// A value of -1 means the marker has not yet been through a sweep.
        /// </summary>
        public float Born = -1f;
    }
    private static readonly Dictionary<long, G> s_g = new();

    /// <summary>
    /// Folds owner and swarm into one key, for example pid 2 and swarm 5 give 2000011.
    /// </summary>
    internal static long Key(long pid, int swarm) => pid * 1000003L + swarm;

    internal static void Tick()
    {
        try
        {
            foreach (var g in s_g.Values) g.Seen = false;
            foreach (var inst in AlgizFamiliar.All)
            {
                if (inst == null || !inst.IsAlive || inst.Kind != SummonKind.Bat || !inst.HasAnchor) continue;
                long k = Key(inst.OwnerPid, inst.SwarmId);
                // Several bats of one swarm map to the same key, so only the first one seen
                // creates the marker.
                if (!s_g.TryGetValue(k, out var g)) { g = Make(inst.AnchorPos, inst.OwnerPid, inst.SwarmId); s_g[k] = g; }
                g.Seen = true;
            }
            List<long> dead = null;
            foreach (var kv in s_g)
            {
                var g = kv.Value;
                // Keys are collected and removed after the loop because the dictionary cannot be
                // changed while it is being enumerated.
                if (!g.Seen) { (dead ??= new()).Add(kv.Key); continue; }
                if (g.Born < 0f) g.Born = Time.time;          // arrival = swarm materialized at anchor
                // The key's low 31 bits serve as an int ID. The final argument is true for the
                // first 1.8 s after Born.
                float pr = g.Pres.Tick(g.Pos, BatSwarm.AnchorRadius, g.Pos + Vector3.up * BatSwarm.GlyphHeight,
                    (int)(kv.Key & 0x7fffffff), g.Pid, Time.time - g.Born < 1.8f);
                if (g.Orb) g.Orb.SetFade(CirclePresence.Glyph(1f, pr));
                g.Ring.Show(g.Pos, BatSwarm.AnchorRadius, CirclePresence.Alpha(0.55f, 0.30f, pr, 0.06f), RuneOfAlgizPlugin.BoundaryWidth.Value);
                g.Ring.Tick();
            }
            if (dead != null)
                foreach (long k in dead)
                {
                    var g = s_g[k];
                    if (g.Go) UnityEngine.Object.Destroy(g.Go);
                    // The ring is a separate object, not a component of Go, so it needs its own
                    // Dispose.
                    g.Ring.Dispose();
                    s_g.Remove(k);
                }
        }
        catch (Exception e) { MagiaLog.Site("BatAnchorGlyphs.Tick#1", e); }
    }

    private static G Make(Vector3 pos, long pid, int swarm)
    {
        var go = new GameObject("Algiz_BatAnchor");
        go.transform.position = pos + Vector3.up * BatSwarm.GlyphHeight;
        RuneGlyphOrb orb = null;
        try
        {
            orb = MagiaRuneDisplay.FloatingGlyph(go.transform, BatSwarm.GlyphSize, MagiaRuneId.Algiz, "AlgizAnchorGlyph");
            // Makes the orb's glyph unique to this anchor.
            if (orb) orb.MakeUnique();    // this anchor only ever dissolves; never share
        }
        catch (Exception e) { MagiaLog.Site("BatAnchorGlyphs.Make#1", e); }
        return new G { Go = go, Orb = orb, Ring = new SurfaceRing("Algiz_BatAnchorRing"), Pos = pos, Pid = pid, Swarm = swarm };
    }

    /// <summary>Slot of MY swarm whose glyph is aimed at (dispel target), or 0. Same caller-owned geometry.</summary>
    internal static int AimedOwnSwarm(Player p) => AimedOwnSwarm(p, out _);
    /// <summary>
    /// Among the player's own markers whose glyph centre is within AimMaxDist of the player, it
    /// picks the one whose centre passes nearest the camera ray, within AimRadius. It returns that
    /// swarm ID, or 0 when none qualifies. glyphId is the glyph transform's instance ID, or the
    /// swarm ID if the GameObject is gone.
    /// </summary>
    internal static int AimedOwnSwarm(Player p, out int glyphId)
    {
        glyphId = 0;
        var cam = GameCamera.instance;
        if (!p || !cam) return 0;
        long pid = p.GetPlayerID();
        var ray = new Ray(cam.transform.position, cam.transform.forward);
        int slot = 0; float best = float.MaxValue;
        foreach (var g in s_g.Values)
        {
            if (g.Pid != pid) continue;
            var c = g.Pos + Vector3.up * BatSwarm.GlyphHeight;
            if (Vector3.Distance(p.transform.position, c) > BatSwarm.AimMaxDist) continue;
            float d = BatSwarm.RayDist(ray.origin, ray.direction, c);
            if (d <= BatSwarm.AimRadius && d < best)
            {
                best = d; slot = g.Swarm;
                glyphId = g.Go ? g.Go.transform.GetInstanceID() : g.Swarm;
            }
        }
        return slot;
    }
}
