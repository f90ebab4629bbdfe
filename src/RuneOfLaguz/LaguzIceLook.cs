/*
 * Builds, on first use and then from cache, the crescent mesh and the material shared by every
 * ice-slash object and the aiming preview. Mesh() lays four vertex rows along a 140-degree arc and
 * joins them into a thin blade that shows from both sides. Material() looks up a legacy lit shader
 * and records in ShaderUsed which shader it got, or that it found none.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using Jotunn.Utils;
using MagiaRuniczna;
using UnityEngine;
using UnityEngine.Rendering;

namespace RuneOfLaguz;

internal static class LaguzIceLook
{
    internal static readonly Color Body = new Color(0.78f, 0.9f, 1f);
    internal static readonly Color Glow = new Color(0.45f, 0.68f, 0.85f);
    internal const int Segments = 24;
    internal const float Radius = 1.4f;
    internal const float ArcDeg = 70f;
    private static Mesh s_mesh;
    private static Material s_mat;

    internal static string ShaderUsed;

    internal static Mesh Mesh()
    {
        if (s_mesh != null) return s_mesh;
        // With 24 segments there are 25 columns, in four rows: outer top, inner top, outer bottom,
        // inner bottom.
        int n = Segments + 1;
        var v = new Vector3[n * 4];
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Segments, a = Mathf.Lerp(-ArcDeg, ArcDeg, t) * Mathf.Deg2Rad;
            // Thickness follows sin(t·π)^0.7, which is 0 at both tips and 1 at mid-arc, so depth
            // runs 0.02–0.24 m and half-height 0.008–0.058 m.
            float thick = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * Mathf.PI)), 0.7f),
                depth = 0.02f + 0.22f * thick, half = 0.008f + 0.05f * thick;
            float outer = Radius, inner = Radius - depth;
            // The circle's centre sits 1.05 m behind the origin, which puts the mid-arc outer edge
            // at z = 0.35.
            var ou = new Vector3(Mathf.Sin(a) * outer, 0f, Mathf.Cos(a) * outer - 1.05f);
            var iu = new Vector3(Mathf.Sin(a) * inner, 0f, Mathf.Cos(a) * inner - 1.05f);
            v[i] = ou + Vector3.up * half;
            v[n + i] = iu + Vector3.up * half * 0.3f;
            v[n * 2 + i] = ou - Vector3.up * half;
            v[n * 3 + i] = iu - Vector3.up * half * 0.3f;
        }
        var tri = new List<int>();
        for (int i = 0; i < Segments; i++)
        {
            Quad(tri, i, i + 1, n + i + 1, n + i);
            Quad(tri, n * 3 + i, n * 3 + i + 1, n * 2 + i + 1, n * 2 + i);
            Quad(tri, n * 2 + i, n * 2 + i + 1, i + 1, i);
            Quad(tri, n + i, n + i + 1, n * 3 + i + 1, n * 3 + i);
        }
        s_mesh = new Mesh { name = "LaguzPolksiezyc" };
        s_mesh.vertices = v; s_mesh.triangles = tri.ToArray();
        s_mesh.RecalculateNormals(); s_mesh.RecalculateBounds();
        return s_mesh;
    }

    private static void Quad(List<int> t, int a, int b, int c, int d)
    {
        // Adding each quad in both windings lets the blade show from either side.
        t.Add(a); t.Add(b); t.Add(c); t.Add(a); t.Add(c); t.Add(d);
        t.Add(a); t.Add(c); t.Add(b); t.Add(a); t.Add(d); t.Add(c);
    }

    internal static Material Material()
    {
        // A failed lookup leaves s_mat null, so later calls search again.
        if (s_mat != null) return s_mat;
        var sh = Shader.Find("Legacy Shaders/VertexLit");
        if (sh == null) { ShaderUsed = "brak VertexLit"; MagiaRunicznaPlugin.Log?.LogWarning("Laguz: brak Legacy Shaders/VertexLit – lodowe cięcie bez materiału"); return null; }
        s_mat = new Material(sh) { name = "LaguzLod", renderQueue = 2000 };
        s_mat.SetColor("_Color", Body);
        if (s_mat.HasProperty("_Emission")) s_mat.SetColor("_Emission", Glow);
        ShaderUsed = "Legacy Shaders/VertexLit";
        return s_mat;
    }
}
