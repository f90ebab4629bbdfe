/*
 * Builds Unity meshes for each weapon from an embedded binary resource on the first request, then
 * caches them by weapon name. Of returns the chunk array for a weapon, or an empty array when the
 * name is unknown. A read error is logged, keeps the entries parsed before it, and is not retried,
 * because the cache is then non-null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaEngineer411Mesh
    {
        private const string Res = "MagiaRuniczna.Bron411.bron411.mesh";
        /// <summary>
        /// Null until the first Of call triggers Load.
        /// </summary>
        private static Dictionary<string, MagiaEngineer411Chunk[]> s_all;

        internal static MagiaEngineer411Chunk[] Of(string weapon)
        {
            if (s_all == null) s_all = Load();
            MagiaEngineer411Chunk[] c;
            // Each miss returns a new empty array rather than null.
            return s_all != null && s_all.TryGetValue(weapon, out c) ? c : new MagiaEngineer411Chunk[0];
        }

        private static Dictionary<string, MagiaEngineer411Chunk[]> Load()
        {
            var r = new Dictionary<string, MagiaEngineer411Chunk[]>();
            try
            {
                var st = MagiaZasoby.Open(Res);
                if (st == null) return r;
                using (var br = new BinaryReader(st))
                {
                    var magic = br.ReadBytes(4);
                    // The header is 4 bytes starting with 'M' and 'R', then an Int32 version that
                    // must be 1; anything else yields an empty dictionary.
                    if (magic.Length < 4 || magic[0] != 'M' || magic[1] != 'R') return r;
                    if (br.ReadInt32() != 1) return r;
                    int n = br.ReadInt32();
                    for (int i = 0; i < n; i++)
                    {
                        string name = ReadStr(br);
                        // The chunk count is a UInt16, so a weapon holds at most 65535 chunks.
                        int chookCount = br.ReadUInt16();
                        var chunks = new MagiaEngineer411Chunk[chookCount];
                        for (int k = 0; k < chookCount; k++)
                        {
                            string chookName = ReadStr(br);
                            string slot = ReadStr(br);
                            int vc = br.ReadInt32();
                            var v = new Vector3[vc];
                            // Each chunk stores a name, a slot, a vertex count, positions, UVs for
                            // the same count, then a triangle count with three indices each; for
                            // example, 2 triangles means 6 indices.
                            for (int j = 0; j < vc; j++) v[j] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                            var uv = new Vector2[vc];
                            for (int j = 0; j < vc; j++) uv[j] = new Vector2(br.ReadSingle(), br.ReadSingle());
                            int fc = br.ReadInt32();
                            var t = new int[fc * 3];
                            for (int j = 0; j < t.Length; j++) t[j] = br.ReadInt32();
                            var m = new Mesh { name = "MR411_" + chookName };
                            m.vertices = v;
                            m.uv = uv;
                            m.triangles = t;
                            // Normals and bounds are computed here because the file stores
                            // neither.
                            m.RecalculateNormals();
                            m.RecalculateBounds();
                            chunks[k] = new MagiaEngineer411Chunk {
                                Name = "MR411_" + chookName,
                                Slot = slot,
                                Mesh = m
                            };
                        }
                        // A repeated weapon name replaces the earlier entry.
                        r[name] = chunks;
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.Mesh", ex); }
            return r;
        }

        /// <summary>
        /// ReadStr reads a UInt16 byte length followed by that many UTF-8 bytes; a length of 0
        /// gives an empty string.
        /// </summary>
        private static string ReadStr(BinaryReader br)
        {
            int n = br.ReadUInt16();
            return n <= 0 ? "" : Encoding.UTF8.GetString(br.ReadBytes(n));
        }
    }
}
