/*
 * Turns meshes whose CPU-side data is not readable into readable copies by reading their vertex
 * and index buffers back from the GPU and rebuilding a new Mesh from the bytes. MakeReadable walks
 * a hierarchy and swaps each unreadable MeshFilter mesh for the copy from Readable. Readable
 * caches one result per source mesh, failures included, and switches the GPU path off for the rest
 * of the run after repeated failures with no success. FromGpu does the byte decoding through
 * V4/V3, F and Size. Skip is a separate check that tells callers to leave a mesh unchanged when it
 * is not readable.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    // ============== 0.40.951 – Odczyt siatki z GPU, gdy nie jest czytelna ==============
    // Mesh.vertices / normals / uv nie oddają danych, gdy siatka nie jest czytelna.
    // Tu dane są czytane z buforów GPU i składane w nową, czytelną siatkę.
    // Bezpieczeństwo (0.40.951): po 3 nieudanych odczytach bez żadnego udanego odczyt jest
    // WYŁĄCZANY na resztę runu.
    internal static class MagiaMeshRead951
    {
        /// <summary>
        /// Source mesh instance ID mapped to its readable copy, or to null after a failed or
        /// disabled read, so a mesh is read from the GPU at most once.
        /// </summary>
        static readonly Dictionary<int, Mesh> s_cache = new Dictionary<int, Mesh>();
        /// <summary>
        /// Keys of the form "who|meshName" already logged by Skip, so each pair is logged only
        /// once.
        /// </summary>
        static readonly HashSet<string> s_skipLogged = new HashSet<string>();
        /// <summary>
        /// s_logged limits exception logging to the first failure; s_gpuDead, once set, makes
        /// Readable return null without touching the GPU.
        /// </summary>
        static bool s_logged, s_gpuDead;
        /// <summary>
        /// Counters for the give-up rule: three failures while s_ok is still zero sets s_gpuDead,
        /// and a single success beforehand prevents that for good.
        /// </summary>
        static int s_fails, s_ok;

        internal static int MakeReadable(GameObject root, string who)
        {
            if (root == null) return 0;
            int n = 0, bad = 0;
            // Passing true includes inactive children, so hidden parts of a prefab are converted
            // too.
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                // Readable meshes are neither copied nor counted, so the returned count covers
                // only meshes actually rebuilt from the GPU.
                if (mf.sharedMesh.isReadable) continue;
                var snap = Readable(mf.sharedMesh);
                // Assigning sharedMesh swaps the mesh for this filter only; the source mesh stays
                // as it was for any other users.
                if (snap != null) { mf.sharedMesh = snap; n++; }
                else bad++;
            }
            MagiaRunicznaPlugin.Log?.LogInfo("0.40.951 siatki czytelne (" + who + "): skopiowane z GPU " + n
                + ", nieudane " + bad);
            // Returns only the successes; failures show up only in the log line.
            return n;
        }

        internal static Mesh Readable(Mesh src)
        {
            if (src == null) return null;
            if (src.isReadable) return src;   // ta juz oddaje dane z RAM
            int id = src.GetInstanceID();
            Mesh hit;
            // A cached null also returns here, so a mesh that failed once is never retried.
            if (s_cache.TryGetValue(id, out hit)) return hit;
            // When the GPU path is off, null is still cached so later calls for the same mesh stop
            // at the cache lookup.
            if (s_gpuDead) { s_cache[id] = null; return null; }

            Mesh snap = null;
            try { snap = FromGpu(src); }
            catch (Exception ex)
            {
                if (!s_logged) { s_logged = true;
                    MagiaRunicznaPlugin.Log?.LogWarning("0.40.951: odczyt siatki z GPU nieudany (" + src.name + "): " + ex.Message); }
                snap = null;
            }
            // Cached before the counters change, so the result is stored whether or not this
            // failure trips the give-up rule.
            s_cache[id] = snap;
            if (snap == null) { s_fails++;
                // Example: three different unreadable meshes fail in a row with s_ok at 0, and the
                // third sets s_gpuDead.
                if (s_fails >= 3 && s_ok == 0) { s_gpuDead = true;
                    MagiaRunicznaPlugin.Log?.LogWarning("0.40.953: odczyt siatek z GPU nie działa na tym " +
                        "urządzeniu – przeróbki siatek z gry pomijane (bezpieczny model)"); } }
            else s_ok++;
            return snap;
        }

        // true = POMINAC przeróbkę. Zostaje oryginał: potworzy jak dawniej.
        internal static bool Skip(Mesh m, string who)
        {
            if (m == null) return true;
            if (m.isReadable) return false;
            string key = who + "|" + m.name;
            if (s_skipLogged.Add(key))
                MagiaRunicznaPlugin.Log?.LogInfo("0.40.953: " + who + " – siatka " + m.name
                    + " nieczytelna, przeróbka pominięta (zostaje oryginał)");
            return true;
        }

        static Mesh FromGpu(Mesh src)
        {
            // A Null graphics device has no GPU buffers to read, so the copy fails straight away.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return null;
            int vc = src.vertexCount;
            if (vc <= 0) return null;

            // The attribute list gives each attribute's stream, format and dimension, which drive
            // the byte decoding below.
            VertexAttributeDescriptor[] attrs = src.GetVertexAttributes();
            // Positions are always allocated; if the mesh had no Position attribute they stay at
            // zero, and the zero-bounds check at the end rejects the copy.
            var pos = new Vector3[vc];
            Vector3[] nrm = null;
            Vector2[] uv = null;
            Vector4[] tan = null;
            Color[] col = null;
            var streams = new Dictionary<int, byte[]>();

            // Surowe bajty każdego strumienia wierzchołków, po jednym odczycie na strumień.
            foreach (var at in attrs)
            {
                // Several attributes can share one stream, and the dictionary makes sure each
                // stream buffer is read only once.
                if (streams.ContainsKey(at.stream)) continue;
                using (GraphicsBuffer gb = src.GetVertexBuffer(at.stream))
                {
                    // One missing stream buffer fails the whole copy rather than producing a
                    // partial mesh.
                    if (gb == null) return null;
                    // Buffer size in bytes is element count times stride; the using block disposes
                    // the GraphicsBuffer after the read.
                    var raw = new byte[gb.count * gb.stride];
                    gb.GetData(raw);
                    streams[at.stream] = raw;
                }
            }

            foreach (var at in attrs)
            {
                byte[] raw = streams[at.stream];
                int stride = src.GetVertexBufferStride(at.stream);
                // The byte of vertex v for an attribute is v * stride + offset. For example, with
                // stride 32 and offset 12, vertex 3 starts at byte 108.
                int off = src.GetVertexAttributeOffset(at.attribute);
                if (at.attribute == VertexAttribute.Position)
                {
                    for (int v = 0; v < vc; v++) pos[v] = V3(raw, v * stride + off, at.format, at.dimension);
                }
                else if (at.attribute == VertexAttribute.Normal)
                {
                    nrm = new Vector3[vc];
                    for (int v = 0; v < vc; v++) nrm[v] = V3(raw, v * stride + off, at.format, at.dimension);
                }
                else if (at.attribute == VertexAttribute.TexCoord0)
                {
                    // Only the first UV channel is copied, and only its x and y are kept even when
                    // the attribute has more components.
                    uv = new Vector2[vc];
                    for (int v = 0; v < vc; v++)
                    {
                        Vector4 q = V4(raw, v * stride + off, at.format, at.dimension);
                        uv[v] = new Vector2(q.x, q.y);
                    }
                }
                else if (at.attribute == VertexAttribute.Tangent)
                {
                    tan = new Vector4[vc];
                    for (int v = 0; v < vc; v++) tan[v] = V4(raw, v * stride + off, at.format, at.dimension);
                }
                else if (at.attribute == VertexAttribute.Color)
                {
                    col = new Color[vc];
                    for (int v = 0; v < vc; v++)
                    {
                        Vector4 q = V4(raw, v * stride + off, at.format, at.dimension);
                        // When the colour has three or fewer components, alpha defaults to opaque
                        // 1.
                        col[v] = new Color(q.x, q.y, q.z, at.dimension > 3 ? q.w : 1f);
                    }
                }
            }

            int[] idx;
            using (GraphicsBuffer ib = src.GetIndexBuffer())
            {
                if (ib == null) return null;
                // 16-bit index data is read as ushort and widened to int, so both formats end up
                // in one int array.
                if (src.indexFormat == IndexFormat.UInt16)
                {
                    var small = new ushort[ib.count];
                    ib.GetData(small);
                    idx = new int[small.Length];
                    for (int k = 0; k < small.Length; k++) idx[k] = small[k];
                }
                else
                {
                    idx = new int[ib.count];
                    ib.GetData(idx);
                }
            }

            var mesh = new Mesh
            {
                name = src.name + "_czytelna951",
                indexFormat = vc > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16
            };
            mesh.vertices = pos;
            if (nrm != null) mesh.normals = nrm;
            if (uv != null) mesh.uv = uv;
            if (tan != null) mesh.tangents = tan;
            if (col != null) mesh.colors = col;
            // The sub-mesh count is copied even when some sub-meshes are skipped below, so
            // material slots stay aligned.
            mesh.subMeshCount = src.subMeshCount;
            for (int s = 0; s < src.subMeshCount; s++)
            {
                SubMeshDescriptor sd = src.GetSubMesh(s);
                // Sub-meshes with non-triangle topology are left empty in the copy.
                if (sd.topology != MeshTopology.Triangles) continue;
                var tris = new int[sd.indexCount];
                // Indices are made absolute by adding baseVertex, because the new mesh holds them
                // without an offset. For example, a stored 5 with baseVertex 1000 becomes 1005.
                for (int k = 0; k < sd.indexCount; k++) tris[k] = idx[sd.indexStart + k] + sd.baseVertex;
                // Bounds are not computed per sub-mesh here; RecalculateBounds below does it once
                // for the whole mesh.
                mesh.SetTriangles(tris, s, false);
            }
            if (nrm == null) mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            Bounds b = mesh.bounds;
            // A GPU read that returns only zeros collapses every vertex to one point. Such a copy
            // has near-zero size and is rejected so that it counts as a failure.
            if (b.size.sqrMagnitude < 1e-10f) return null;   // pusta geometria = odczyt nieudany
            return mesh;
        }

        /// <summary>
        /// Decodes one component at byte offset o. Normalized formats are scaled to 0..1 or -1..1,
        /// integer formats return the raw value, and any other format gives 0.
        /// </summary>
        static float F(byte[] r, int o, VertexAttributeFormat f)
        {
            switch (f)
            {
                case VertexAttributeFormat.Float32: return BitConverter.ToSingle(r, o);
                case VertexAttributeFormat.Float16: return Mathf.HalfToFloat(BitConverter.ToUInt16(r, o));
                case VertexAttributeFormat.UNorm8: return r[o] / 255f;
                // Normalized signed values are clamped so that the lowest raw value (-128, or
                // -32768 on the next line) maps to -1 and not slightly below.
                case VertexAttributeFormat.SNorm8: return Math.Max(-1f, (sbyte)r[o] / 127f);
                case VertexAttributeFormat.UNorm16: return BitConverter.ToUInt16(r, o) / 65535f;
                case VertexAttributeFormat.SNorm16: return Math.Max(-1f, BitConverter.ToInt16(r, o) / 32767f);
                case VertexAttributeFormat.UInt8: return r[o];
                case VertexAttributeFormat.SInt8: return (sbyte)r[o];
                case VertexAttributeFormat.UInt16: return BitConverter.ToUInt16(r, o);
                case VertexAttributeFormat.SInt16: return BitConverter.ToInt16(r, o);
                case VertexAttributeFormat.UInt32: return BitConverter.ToUInt32(r, o);
                case VertexAttributeFormat.SInt32: return BitConverter.ToInt32(r, o);
            }
            return 0f;
        }

        /// <summary>
        /// Byte width of one component. Any format not listed counts as 1 byte, which matches the
        /// 8-bit formats.
        /// </summary>
        internal static int Size(VertexAttributeFormat f)
        {
            switch (f)
            {
                case VertexAttributeFormat.Float32: case VertexAttributeFormat.UInt32: case VertexAttributeFormat.SInt32: return 4;
                case VertexAttributeFormat.Float16: case VertexAttributeFormat.UNorm16: case VertexAttributeFormat.SNorm16:
                case VertexAttributeFormat.UInt16: case VertexAttributeFormat.SInt16: return 2;
                default: return 1;
            }
        }

        static Vector4 V4(byte[] r, int o, VertexAttributeFormat f, int dim)
        {
            int sz = Size(f);
            // Components beyond dim keep their defaults: x, y and z stay 0 and w stays 1.
            Vector4 v = new Vector4(0f, 0f, 0f, 1f);
            if (dim > 0) v.x = F(r, o, f);
            // Components sit back to back. For example, a two-component Float16 attribute reads x
            // at o and y at o + 2.
            if (dim > 1) v.y = F(r, o + sz, f);
            if (dim > 2) v.z = F(r, o + 2 * sz, f);
            if (dim > 3) v.w = F(r, o + 3 * sz, f);
            return v;
        }
        static Vector3 V3(byte[] r, int o, VertexAttributeFormat f, int dim)
        {
            Vector4 v = V4(r, o, f, dim);
            return new Vector3(v.x, v.y, v.z);
        }
    }
}
