using System;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RuneOfAlgiz;

/// <summary>Bat swarm: 4-6 minions around a floating anchor glyph (60 s). Aim at the glyph - the caster takes the swarm.</summary>
internal static class BatSwarm
{
    internal const int CountMin = 4, CountMax = 6;
    internal const float Cost = 120f;
    internal const float Lifetime = 60f;
    internal const float Hp = 20f;
    internal const float Pierce = 7f;
    internal const int UnlockLevel = 2;
    internal const float OrbitRadius = 4f, OrbitHeight = 2.5f, OrbitDegPerSec = 70f;
    internal const float AnchorRadius = 8f;      // patrol leash around the anchor glyph
    internal const float GlyphHeight = 0.9f, GlyphSize = 0.7f; // dispel target geometry (caller-owned, no collider)
    internal const float AimRadius = 0.7f;       // ray-to-sphere beam over the glyph
    internal const float AimMaxDist = 40f;

    /// <summary>Swarm patrol liberty, pure: horizontal distance² anchor→pos ≤ leash². No physics.</summary>
    internal static bool InLeash(Vector3 anchor, Vector3 pos)
    {
        float dx = pos.x - anchor.x, dz = pos.z - anchor.z;
        return dx * dx + dz * dz <= AnchorRadius * AnchorRadius;
    }

    /// <summary>Ray-to-sphere beam distance (pure): +inf when the sphere lies behind the origin, else miss distance.</summary>
    internal static float RayDist(Vector3 o, Vector3 dir, Vector3 c)
    {
        // Projecting onto the normalized direction makes t a real distance along the ray; a
        // negative t means the point is behind the camera.
        Vector3 n = dir.normalized, oc = c - o;
        float t = Vector3.Dot(oc, n);
        if (t < 0f) return float.MaxValue;
        return (oc - n * t).magnitude;
    }

    /// <summary>Count from a roll in 0..1: 4 common ... 6 at top rolls.</summary>
    internal static int RollCount(float r) => Mathf.Clamp(CountMin + Mathf.FloorToInt(Mathf.Clamp01(r) * 3f), CountMin, CountMax);

    /// <summary>Orbit slot i of N around the anchor, on a circle (xz plane), rotating with time (pure).</summary>
    internal static Vector3 OrbitPoint(Vector3 center, int slot, int count, float time)
    {
        // Slots are spaced evenly; e.g. with 4 bats the offsets are 0/90/180/270° plus 70° per
        // second. Max(1,…) avoids division by zero.
        float a = (slot * 360f / Mathf.Max(1, count) + time * OrbitDegPerSec) * Mathf.Deg2Rad;
        return center + new Vector3(Mathf.Cos(a) * OrbitRadius, OrbitHeight, Mathf.Sin(a) * OrbitRadius);
    }

    internal static void ShapeHit(HitData hit)
    {
        // Bat hits drop all original damage types and deal only a flat pierce value.
        hit.m_damage = default;
        hit.m_damage.m_pierce = Pierce;
    }
}
