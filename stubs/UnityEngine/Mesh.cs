// The engine's stand-in (UnityEngine, UnityEngine.Rendering): Mesh (keeps its vertices, normals, uvs, colours and submeshes;
// bounds and normals computed for real), MeshFilter, the vertex layout types and GraphicsBuffer.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0 }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }
    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        { this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream; }
    }
    public struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
        public Bounds bounds { get; set; }
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles) : this() { this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology; }
    }
    [Flags] public enum MeshUpdateFlags { Default = 0 }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Lines = 3, Points = 5 }

    // A buffer of bytes, read back with GetData.
    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags] public enum Target { Vertex = 1, Index = 2, Raw = 32 }
        private byte[] m_data;
        public GraphicsBuffer(Target target, int count, int stride) { this.target = target; this.count = count; this.stride = stride; m_data = new byte[count * stride]; }
        public Target target { get; }
        public int count { get; }
        public int stride { get; }
        public void SetData(Array data) => Buffer.BlockCopy(data, 0, m_data, 0, Math.Min(m_data.Length, Buffer.ByteLength(data)));
        public void GetData(Array data) => Buffer.BlockCopy(m_data, 0, data, 0, Math.Min(m_data.Length, Buffer.ByteLength(data)));
        public void Release() => m_data = null;
        public void Dispose() => Release();
    }

    public sealed class Mesh : Object
    {
        internal Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private Vector4[] m_tangents = new Vector4[0];
        private Color[] m_colors = new Color[0];
        private readonly Vector4[][] m_uv = new Vector4[8][];
        internal readonly List<int[]> m_sub = new List<int[]> { new int[0] };
        private readonly List<MeshTopology> m_topo = new List<MeshTopology> { MeshTopology.Triangles };
        private Bounds m_bounds;
        private IndexFormat m_indexFormat = IndexFormat.UInt16;

        public Mesh() { name = ""; }
        internal override Object CopyAsset()
        {
            var m = new Mesh { m_vertices = m_vertices, m_normals = m_normals, m_tangents = m_tangents, m_colors = m_colors, m_bounds = m_bounds, m_indexFormat = m_indexFormat, bindposes = bindposes };
            Array.Copy(m_uv, m.m_uv, m_uv.Length); m.m_sub.Clear(); m.m_sub.AddRange(m_sub); m.m_topo.Clear(); m.m_topo.AddRange(m_topo);
            return m;
        }
        /// <summary>
        /// Always true here; in Unity a mesh imported without read/write access reports false.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => m_vertices.Length;
        public IndexFormat indexFormat { get => m_indexFormat; set => m_indexFormat = value; }
        public Bounds bounds { get => m_bounds; set => m_bounds = value; }
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public int subMeshCount
        {
            get => m_sub.Count;
            set { while (m_sub.Count < value) { m_sub.Add(new int[0]); m_topo.Add(MeshTopology.Triangles); } if (value >= 1 && m_sub.Count > value) { m_sub.RemoveRange(value, m_sub.Count - value); m_topo.RemoveRange(value, m_topo.Count - value); } }
        }

        /// <summary>
        /// No vertex limit applies here for the 16-bit index format; Unity refuses more than 65535
        /// vertices in that format. Indices above 65535 are then cut to ushort when the index
        /// buffer is built.
        /// </summary>
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set { m_vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = Checked(value); }
        public Vector4[] tangents { get => (Vector4[])m_tangents.Clone(); set => m_tangents = Checked(value); }
        public Color[] colors { get => (Color[])m_colors.Clone(); set => m_colors = Checked(value); }
        public Color32[] colors32 { get => Array.ConvertAll(m_colors, c => (Color32)c); set => m_colors = value == null ? new Color[0] : Checked(Array.ConvertAll(value, c => (Color)c)); }
        public Vector2[] uv { get => GetUV2(0); set => SetUV2(0, value); }
        public int[] triangles
        {
            get { var l = new List<int>(); for (int i = 0; i < m_sub.Count; i++) if (m_topo[i] == MeshTopology.Triangles) l.AddRange(m_sub[i]); return l.ToArray(); }
            set { m_sub.Clear(); m_topo.Clear(); m_sub.Add(CheckIndices(value)); m_topo.Add(MeshTopology.Triangles); RecalculateBounds(); }
        }
        /// <summary>
        /// A length mismatch throws an ArgumentException here, where Unity logs an error and leaves
        /// the array unchanged; an empty or null array clears the attribute.
        /// </summary>
        private T[] Checked<T>(T[] a)
        {
            if (a == null || a.Length == 0) return new T[0];
            if (a.Length != m_vertices.Length) throw new ArgumentException("Mesh: the array has " + a.Length + " elements, the mesh " + m_vertices.Length + " vertices.");
            return (T[])a.Clone();
        }
        /// <summary>
        /// An index outside the vertex array throws an ArgumentException here; Unity logs an error
        /// instead of throwing.
        /// </summary>
        private int[] CheckIndices(int[] t)
        {
            t = (int[])(t ?? new int[0]).Clone();
            foreach (int i in t) if (i < 0 || i >= m_vertices.Length) throw new ArgumentException("Mesh: an index (" + i + ") points past the " + m_vertices.Length + " vertices.");
            return t;
        }
        private Vector2[] GetUV2(int ch) => m_uv[ch] == null ? new Vector2[0] : Array.ConvertAll(m_uv[ch], v => new Vector2(v.x, v.y));
        private void SetUV2(int ch, Vector2[] v) => m_uv[ch] = v == null || v.Length == 0 ? null : Checked(Array.ConvertAll(v, q => (Vector4)q));

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> v) => normals = v.ToArray();
        public void SetNormals(Vector3[] v) => normals = v;
        public void SetColors(List<Color> v) => colors = v.ToArray();
        public void SetColors(Color[] v) => colors = v;
        public void SetColors(List<Color32> v) => colors32 = v.ToArray();
        public void SetColors(Color32[] v) => colors32 = v;
        public void SetUVs(int channel, List<Vector2> v) => SetUV2(channel, v.ToArray());
        public void SetUVs(int channel, Vector2[] v) => SetUV2(channel, v);
        /// <summary>
        /// The Vector3 and Vector4 UVs are stored as Vector4, but the layout below still reports
        /// two floats per UV channel; Unity keeps the dimension it was given.
        /// </summary>
        public void SetUVs(int channel, List<Vector3> v) => m_uv[channel] = v.Count == 0 ? null : Checked(v.ConvertAll(q => (Vector4)q).ToArray());
        public void SetUVs(int channel, List<Vector4> v) => m_uv[channel] = v.Count == 0 ? null : Checked(v.ToArray());
        public void SetUVs(int channel, Vector4[] v) => m_uv[channel] = v == null || v.Length == 0 ? null : Checked(v);

        public void SetTriangles(int[] t, int submesh) => SetTriangles(t, submesh, true, 0);
        public void SetTriangles(int[] t, int submesh, bool calculateBounds) => SetTriangles(t, submesh, calculateBounds, 0);
        public void SetTriangles(int[] t, int submesh, bool calculateBounds, int baseVertex) => SetIndices(t, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetTriangles(List<int> t, int submesh) => SetTriangles(t.ToArray(), submesh, true, 0);
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds) => SetTriangles(t.ToArray(), submesh, calculateBounds, 0);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetIndices(indices, topology, submesh, true, 0);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex)
        {
            if (submesh < 0 || submesh >= m_sub.Count) throw new IndexOutOfRangeException("Mesh: submesh index " + submesh + " is out of bounds (subMeshCount " + m_sub.Count + ").");
            var t = (int[])(indices ?? new int[0]).Clone();
            for (int i = 0; i < t.Length; i++) t[i] += baseVertex;
            m_sub[submesh] = CheckIndices(t); m_topo[submesh] = topology;
            if (calculateBounds) RecalculateBounds();
        }
        public int[] GetTriangles(int submesh) => (int[])m_sub[submesh].Clone();
        public int[] GetIndices(int submesh) => (int[])m_sub[submesh].Clone();
        public MeshTopology GetTopology(int submesh) => m_topo[submesh];
        /// <summary>
        /// baseVertex always stays 0 here, because SetIndices adds it into the stored indices.
        /// Unity keeps it on the submesh. indexStart is the count of indices in all earlier
        /// submeshes, e.g. submeshes of 6 and 3 indices give submesh 1 a start of 6.
        /// </summary>
        public SubMeshDescriptor GetSubMesh(int index)
        {
            int start = 0; for (int i = 0; i < index; i++) start += m_sub[i].Length;
            var d = new SubMeshDescriptor(start, m_sub[index].Length, m_topo[index]);
            if (m_sub[index].Length > 0)
            {
                int lo = int.MaxValue, hi = 0; foreach (int k in m_sub[index]) { lo = Math.Min(lo, k); hi = Math.Max(hi, k); }
                var b = new Bounds(m_vertices[lo], Vector3.zero); for (int k = lo; k <= hi; k++) b.Encapsulate(m_vertices[k]);
                d.firstVertex = lo; d.vertexCount = hi - lo + 1; d.bounds = b;
            }
            return d;
        }

        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored. The layout here is rebuilt from whichever arrays are
        /// filled, so after Clear it holds positions only.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_vertices = new Vector3[0]; m_normals = new Vector3[0]; m_tangents = new Vector4[0]; m_colors = new Color[0];
            for (int i = 0; i < m_uv.Length; i++) m_uv[i] = null;
            m_sub.Clear(); m_topo.Clear(); m_sub.Add(new int[0]); m_topo.Add(MeshTopology.Triangles); m_bounds = default;
        }
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (var v in m_vertices) b.Encapsulate(v);
            m_bounds = b;
        }
        public void RecalculateBounds(MeshUpdateFlags flags) => RecalculateBounds();
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            for (int s = 0; s < m_sub.Count; s++)
            {
                if (m_topo[s] != MeshTopology.Triangles) continue;
                var t = m_sub[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var f = Vector3.Cross(m_vertices[t[i + 1]] - m_vertices[t[i]], m_vertices[t[i + 2]] - m_vertices[t[i]]);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }
        public void RecalculateTangents()
        {
            var tan = new Vector4[m_vertices.Length];
            var uv = m_uv[0];
            if (uv == null || m_normals.Length != m_vertices.Length) { m_tangents = tan.Length == 0 ? tan : Array.ConvertAll(tan, _ => new Vector4(1f, 0f, 0f, 1f)); return; }
            var t1 = new Vector3[tan.Length]; var t2 = new Vector3[tan.Length];
            foreach (var t in m_sub)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    int a = t[i], b = t[i + 1], c = t[i + 2];
                    Vector3 e1 = m_vertices[b] - m_vertices[a], e2 = m_vertices[c] - m_vertices[a];
                    float s1 = uv[b].x - uv[a].x, s2 = uv[c].x - uv[a].x, u1 = uv[b].y - uv[a].y, u2 = uv[c].y - uv[a].y;
                    float d = s1 * u2 - s2 * u1; float r = Math.Abs(d) < 1e-12f ? 0f : 1f / d;
                    var sd = (e1 * u2 - e2 * u1) * r; var td = (e2 * s1 - e1 * s2) * r;
                    t1[a] += sd; t1[b] += sd; t1[c] += sd; t2[a] += td; t2[b] += td; t2[c] += td;
                }
            for (int i = 0; i < tan.Length; i++)
            {
                var n = m_normals[i]; var t = (t1[i] - n * Vector3.Dot(n, t1[i])).normalized;
                if (t.sqrMagnitude < 0.5f) t = Vector3.Cross(n, Math.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                tan[i] = new Vector4(t.x, t.y, t.z, Vector3.Dot(Vector3.Cross(n, t), t2[i]) < 0f ? -1f : 1f);
            }
            m_tangents = tan;
        }
        /// <summary>
        /// Does nothing here; in Unity it only hints that the mesh will change often.
        /// </summary>
        public void MarkDynamic() { }

        // The vertex layout: one interleaved stream of float attributes, in the engine's order.
        private List<(VertexAttribute a, int dim)> Layout()
        {
            var l = new List<(VertexAttribute, int)> { (VertexAttribute.Position, 3) };
            if (m_normals.Length > 0) l.Add((VertexAttribute.Normal, 3));
            if (m_tangents.Length > 0) l.Add((VertexAttribute.Tangent, 4));
            if (m_colors.Length > 0) l.Add((VertexAttribute.Color, 4));
            for (int i = 0; i < 8; i++) if (m_uv[i] != null) l.Add((VertexAttribute.TexCoord0 + i, 2));
            return l;
        }
        public VertexAttributeDescriptor[] GetVertexAttributes() => Layout().ConvertAll(x => new VertexAttributeDescriptor(x.a, VertexAttributeFormat.Float32, x.dim, 0)).ToArray();
        public int GetVertexAttributeOffset(VertexAttribute a) { int o = 0; foreach (var x in Layout()) { if (x.a == a) return o; o += x.dim * 4; } return -1; }
        public int GetVertexBufferStride(int stream) { if (stream != 0) return 0; int o = 0; foreach (var x in Layout()) o += x.dim * 4; return o; }
        public GraphicsBuffer GetVertexBuffer(int stream)
        {
            if (stream != 0) return null;
            var lay = Layout(); int stride = GetVertexBufferStride(0);
            var f = new float[m_vertices.Length * stride / 4]; int k = 0;
            for (int v = 0; v < m_vertices.Length; v++)
                foreach (var x in lay)
                {
                    Vector4 q = x.a == VertexAttribute.Position ? m_vertices[v] : x.a == VertexAttribute.Normal ? m_normals[v] : x.a == VertexAttribute.Tangent ? m_tangents[v] : x.a == VertexAttribute.Color ? (Vector4)m_colors[v] : m_uv[x.a - VertexAttribute.TexCoord0][v];
                    for (int d = 0; d < x.dim; d++) f[k++] = q[d];
                }
            var gb = new GraphicsBuffer(GraphicsBuffer.Target.Vertex, m_vertices.Length, stride);
            gb.SetData(f);
            return gb;
        }
        public GraphicsBuffer GetIndexBuffer()
        {
            var all = new List<int>(); foreach (var s in m_sub) all.AddRange(s);
            bool small = m_indexFormat == IndexFormat.UInt16;
            var gb = new GraphicsBuffer(GraphicsBuffer.Target.Index, all.Count, small ? 2 : 4);
            if (small) gb.SetData(all.ConvertAll(i => (ushort)i).ToArray()); else gb.SetData(all.ToArray());
            return gb;
        }
    }

    public sealed class MeshFilter : Component
    {
        private Mesh m_mesh;
        public Mesh sharedMesh { get => m_mesh; set => m_mesh = value; }
        // Reading mesh gives this filter its own copy, as the engine does.
        public Mesh mesh
        {
            get { if (m_mesh != null && !m_mesh.name.EndsWith(" Instance")) { var m = (Mesh)Instantiate(m_mesh); m.name = m_mesh.name + " Instance"; m_mesh = m; } return m_mesh; }
            set => m_mesh = value;
        }
    }
}
