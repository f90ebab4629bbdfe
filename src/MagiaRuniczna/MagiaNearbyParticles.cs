/*
 * Gathers the particle systems near a point: one physics overlap query yields the colliders in
 * range, each collider is reduced to its hierarchy root, and every particle system under those
 * roots, including inactive ones, is added to the caller's set. The environment and camera roots
 * are added on every call whatever the distance. Each root's particle list is cached for
 * RootCacheSeconds, and stale cache entries are pruned at most every 10 s. MissedVersusFullScan
 * compares one fresh collection against a scene-wide search to count what the collider approach
 * misses.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna;

public static class MagiaNearbyParticles
{
    public const float RootCacheSeconds = 3f;

    private class Entry
    {
        public ParticleSystem[] Ps;
        public float At;
    }

    /// <summary>
    /// Shared result buffer for the non-allocating query; a query that fills all 4096 slots may
    /// have dropped colliders, which is what the warning below reports.
    /// </summary>
    private static readonly Collider[] s_hits = new Collider[4096];
    private static readonly Dictionary<Transform, Entry> s_roots = new Dictionary<Transform, Entry>();
    private static float s_pruneAt;
    internal static int LastHits;
    internal static int LastRoots;
    internal static int Queries;

    public static void Collect(Vector3 center, float radius, HashSet<ParticleSystem> into)
    {
        if (into == null) return;
        Queries++;

        HashSet<Transform> roots = new HashSet<Transform>();
        try
        {
            // All layers (~0) and trigger colliders count, and the radius is raised to at least
            // 0.1, so a zero or negative radius still probes a small sphere.
            int n = Physics.OverlapSphereNonAlloc(center, Mathf.Max(0.1f, radius), s_hits, ~0,
                QueryTriggerInteraction.Collide);
            LastHits = n;
            if (n >= s_hits.Length)
                MagiaLog.Throttled("nearbyps.full",
                    "Cząsteczki przy kręgu: zapytanie fizyki pełne (" + n + "), część obiektów mogła zostać pominięta", 60f,
                    LogLevel.Warning);
            for (int i = 0; i < n; i++)
            {
                Collider c = s_hits[i];
                if (c != null) roots.Add(c.transform.root);
                // Each slot is cleared after use so the shared static buffer does not keep
                // references to colliders between calls.
                s_hits[i] = null;
            }
        }
        catch (Exception e) { MagiaLog.Site("MagiaNearbyParticles.Collect#fizyka", e); }

        try { if (EnvMan.instance != null) roots.Add(EnvMan.instance.transform.root); }
        catch (Exception e) { MagiaLog.Site("MagiaNearbyParticles.Collect#env", e); }

        try { if (GameCamera.instance != null) roots.Add(GameCamera.instance.transform.root); }
        catch (Exception e) { MagiaLog.Site("MagiaNearbyParticles.Collect#kamera", e); }

        LastRoots = roots.Count;
        foreach (Transform r in roots)
        {
            if (r == null) continue;
            // Several colliders under one root collapse into one entry in the roots set, so each
            // hierarchy is searched at most once per call.
            ParticleSystem[] ps = Of(r);
            for (int i = 0; i < ps.Length; i++)
                if (ps[i] != null) into.Add(ps[i]);
        }
        // Pruning runs after collection, so entries just refreshed by this call are never removed
        // by it.
        Prune();
    }

    private static ParticleSystem[] Of(Transform root)
    {
        // A root seen less than 3 s ago returns its cached array, so particle systems added under
        // it since then are not seen until the entry expires.
        if (s_roots.TryGetValue(root, out Entry e) && Time.time - e.At < RootCacheSeconds)
            return e.Ps;
        ParticleSystem[] p;
        try { p = root.GetComponentsInChildren<ParticleSystem>(true); }
        catch (Exception ex) { MagiaLog.Site("MagiaNearbyParticles.Of", ex); p = new ParticleSystem[0]; }
        s_roots[root] = new Entry { Ps = p, At = Time.time };
        return p;
    }

    private static void Prune()
    {
        if (Time.time < s_pruneAt) return;
        s_pruneAt = Time.time + 10f;
        List<Transform> gone = new List<Transform>();
        foreach (KeyValuePair<Transform, Entry> kv in s_roots)
            if (kv.Key == null || Time.time - kv.Value.At > 30f) gone.Add(kv.Key);
        foreach (Transform t in gone) s_roots.Remove(t);
    }

    public static void Clear() { s_roots.Clear(); }

    internal static int MissedVersusFullScan(Vector3 center, float radius,
        out int total, out int envTotal, out int envMissed)
    {
        total = 0;
        envTotal = 0;
        envMissed = 0;
        int missed = 0;
        HashSet<ParticleSystem> zebrane = new HashSet<ParticleSystem>();
        // Clearing the cache first makes Collect rebuild every root's list, so the comparison uses
        // current hierarchies.
        Clear();
        Collect(center, radius, zebrane);

        Transform srodowisko = EnvMan.instance != null ? EnvMan.instance.transform.root : null;
        ParticleSystem[] wszystkie = UnityEngine.Object.FindObjectsOfType<ParticleSystem>();
        for (int i = 0; i < wszystkie.Length; i++)
        {
            ParticleSystem ps = wszystkie[i];
            if (ps == null) continue;
            // Unlike Collect, which matches through colliders, this test uses the particle
            // system's own position, so a system inside the sphere whose root has no collider in
            // range counts as missed.
            bool jestBlisko = (ps.transform.position - center).sqrMagnitude <= radius * radius;
            bool zeSrodowiska = srodowisko != null && ps.transform.root == srodowisko;
            // Environment systems are tallied before the distance check, so envTotal and envMissed
            // cover them at any distance.
            if (zeSrodowiska)
            {
                envTotal++;
                if (!zebrane.Contains(ps)) envMissed++;
            }
            if (!jestBlisko) continue;
            total++;
            if (!zebrane.Contains(ps)) missed++;
        }
        return missed;
    }
}
