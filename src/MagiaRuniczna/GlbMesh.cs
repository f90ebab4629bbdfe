/*
 * Holds one mesh as flat arrays, three floats per vertex or three indices per triangle, with
 * bounds and import counters; counts derive from array lengths.
 */
using BepInEx;
using Jotunn.Utils;

namespace MagiaRuniczna
{
    internal sealed class GlbMesh
    {
        public int VertsIn, TrisIn, Welded, Degenerate, Unused;
        public int VertexCount { get { return Pos.Length / 3; } }
        public int TriCount { get { return Tri.Length / 3; } }
        public float[] Pos = new float[0], Nrm = new float[0], Col = new float[0];
        public int[] Tri = new int[0];
        public float[] Min = new float[3], Max = new float[3];
    }
}
