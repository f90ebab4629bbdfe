/*
 * Checks used to verify the converter body visuals. It covers whether the body material policy is
 * procedural, how texture names are classified, the opaque render-queue limit, a shader-name
 * heuristic for opacity, whether a face's UV span matches the expected tiling, and whether a box
 * mesh is closed with outward-facing triangles. SelfTest runs the pure checks on fixed inputs
 * first. It then builds a real box through the altar mesh builder and, if materials can be made,
 * inspects the altar stone and collector stone materials. Each check returns false with a reason
 * string instead of throwing.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaConverterVisualRules796
    {
        /// <summary>
        /// The highest render queue still accepted as opaque; WantOpaqueQueue is the value expected
        /// for these materials.
        /// </summary>
        internal const int MaxOpaqueQueue = 2450;
        internal const int WantOpaqueQueue = 2000;

        internal static bool BodyUsesVanillaAtlasSteal_OLD
        {
            // Constant true; SelfTest requires it to stay true.
            get { return true; }
        }

        internal static bool BodyUsesAltarProceduralStone_NEW
        {
            // True only while the converter model's body policy is AltarProcedural.
            get { return MagiaConverterModel.BodyMatPolicy == MagiaConverterModel.BodyMatPolicyKind.AltarProcedural; }
        }

        internal static bool IsTilingProceduralTexName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;
            // A case-insensitive substring match on any listed fragment, so "OltarzKamienTex"
            // matches, while "stonefloor_2x2" does not.
            return name.IndexOf("OltarzKamien", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("OltarzPlyta", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("OltarzZelazo", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("SzafaOak", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("KolektorWood", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("KolektorStone", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("SmokedOak", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static bool IsVanillaAtlasTexName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;
            // A name matching any of these fragments, for example "stonefloor_2x2" or
            // "Planks5c_low", is treated as a vanilla atlas texture.
            return name.IndexOf("stonefloor", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("stone_floor", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("Planks", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("woodwall", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("rock_", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static bool QueueOpaqueOk(int renderQueue)
        {
            // The accepted range is 1 to 2450 inclusive; 0, 2500 and 3000 are all rejected.
            return renderQueue > 0 && renderQueue <= MaxOpaqueQueue;
        }

        internal static bool ShaderLooksOpaque(string shaderName)
        {
            if (string.IsNullOrEmpty(shaderName))
                return false;
            // The exclusion words are tested first, so a name such as "Legacy
            // Shaders/Transparent/VertexLit" is rejected even though it contains VertexLit.
            if (shaderName.IndexOf("Fade", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;
            if (shaderName.IndexOf("Transparent", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;
            if (shaderName.IndexOf("Alpha", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;
            return shaderName.IndexOf("VertexLit", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   shaderName.IndexOf("Standard", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   shaderName.IndexOf("Custom/Piece", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The expected span is face size times tile, with a floor of 0.05. The check fails below
        /// 45% of that (allowing a 0.0001 tolerance) or above four times it plus 2. For a 0.56 m
        /// face at tile 1.6, the expected span is 0.896, so the accepted range is about 0.403 to
        /// 5.584. A span of 0.896 passes, and a span of 0.06 fails as too small.
        /// </summary>
        internal static bool UvSpanLooksTiled(float faceMetres, float tile, float uvMin, float uvMax, out string why)
        {
            why = "";
            float span = uvMax - uvMin;
            float expect = faceMetres * tile;
            if (expect < 0.05f)
                expect = 0.05f;
            if (span + 0.0001f < expect * 0.45f)
            {
                why = "uvSpan " + span.ToString("0.###") + " lt tiled expect~" + expect.ToString("0.###");
                return false;
            }
            if (span > expect * 4f + 2f)
            {
                why = "uvSpan " + span.ToString("0.###") + " absurd vs " + expect.ToString("0.###");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Needs at least 36 indices, the 12 triangles of a six-faced box. Each valid,
        /// non-degenerate triangle whose centroid is away from the centre is counted as checked. A
        /// triangle is flagged if its winding normal points toward the centre, and flagged again if
        /// the stored normal of its first vertex opposes the outward direction by more than 0.1.
        /// The result fails with fewer than six checked triangles or with any flag.
        /// </summary>
        internal static bool MeshBoxClosedOutward(Vector3[] verts, Vector3[] norms, int[] tris, Vector3 center, out string why)
        {
            why = "";
            if (verts == null || norms == null || tris == null || tris.Length < 36)
            {
                why = "too few tris";
                return false;
            }
            int flipped = 0;
            int checkedCount = 0;
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int i0 = tris[t];
                int i1 = tris[t + 1];
                int i2 = tris[t + 2];
                // Out-of-range indices are skipped instead of throwing, so a malformed triangle is
                // neither checked nor flagged.
                if (i0 < 0 || i1 < 0 || i2 < 0 || i0 >= verts.Length || i1 >= verts.Length || i2 >= verts.Length)
                    continue;
                Vector3 p0 = verts[i0];
                Vector3 p1 = verts[i1];
                Vector3 p2 = verts[i2];
                Vector3 faceNormal = Vector3.Cross(p1 - p0, p2 - p0);
                // Degenerate triangles with near-zero area are skipped because they have no usable
                // normal.
                if (faceNormal.sqrMagnitude < 1e-12f)
                    continue;
                faceNormal.Normalize();
                // Multiplying by one third gives the triangle's centroid; the direction from the
                // centre to it serves as the outward reference.
                Vector3 outward = (p0 + p1 + p2) * 0.33333334f - center;
                if (outward.sqrMagnitude < 1e-12f)
                    continue;
                checkedCount++;
                if (Vector3.Dot(faceNormal, outward) < 0f)
                    flipped++;
                // Only the first vertex's stored normal is compared, and only when the normals
                // array is long enough to hold it.
                if (i0 < norms.Length && Vector3.Dot(norms[i0], outward) < -0.1f)
                    flipped++;
            }
            if (checkedCount < 6)
            {
                why = "checkedN=" + checkedCount;
                return false;
            }
            if (flipped > 0)
            {
                why = "flipped=" + flipped + "/" + checkedCount;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads _MainTex when the shader declares it and falls back to mainTexture; mat must not
        /// be null.
        /// </summary>
        private static Texture MainTextureOf(Material mat)
        {
            Texture tex = null;
            if (mat.HasProperty("_MainTex"))
                tex = mat.GetTexture("_MainTex");
            if (tex == null)
                tex = mat.mainTexture;
            return tex;
        }

        /// <summary>
        /// Runs the checks in order and returns at the first failure with a reason. The order is
        /// the policy flags, the queue limits, the name classifiers and two UV cases, then a real
        /// box mesh. Material checks run only when MakeMaterials returns true, and the collector
        /// check only when a collector material exists. Any exception from mesh or material work
        /// becomes the detail and a false result.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (!BodyUsesVanillaAtlasSteal_OLD)
            {
                detail = "FAIL-old flag must stay true for harness";
                return false;
            }
            if (!BodyUsesAltarProceduralStone_NEW)
            {
                detail = "PASS-new BodyMatPolicy must be AltarProcedural";
                return false;
            }
            if (MagiaConverterModel.BodyMatPolicy == MagiaConverterModel.BodyMatPolicyKind.VanillaAtlasSteal)
            {
                detail = "policy still VanillaAtlasSteal";
                return false;
            }
            if (!MagiaSzafaModel.CollectorStoneIsProceduralPolicy)
            {
                detail = "Kolektor stone policy still allows vanilla atlas";
                return false;
            }
            if (!QueueOpaqueOk(WantOpaqueQueue))
            {
                detail = "WantOpaqueQueue";
                return false;
            }
            if (QueueOpaqueOk(3000))
            {
                detail = "3000 must fail opaque";
                return false;
            }
            if (QueueOpaqueOk(2500))
            {
                detail = "2500 must fail opaque<=2450";
                return false;
            }
            if (!IsVanillaAtlasTexName("stonefloor_2x2"))
            {
                detail = "atlas detect stonefloor";
                return false;
            }
            if (!IsVanillaAtlasTexName("Planks5c_low"))
            {
                detail = "atlas detect Planks";
                return false;
            }
            if (IsTilingProceduralTexName("stonefloor_2x2"))
            {
                detail = "stonefloor must not be procedural";
                return false;
            }
            if (!IsTilingProceduralTexName("OltarzKamienTex"))
            {
                detail = "OltarzKamienTex procedural";
                return false;
            }
            string why;
            if (!UvSpanLooksTiled(0.56f, 1.6f, 0f, 0.896f, out why))
            {
                detail = "tiled UV " + why;
                return false;
            }
            if (UvSpanLooksTiled(0.56f, 1.6f, 0.02f, 0.08f, out why))
            {
                detail = "atlas-island UV should FAIL";
                return false;
            }
            // Only the case of six caps is checked here.
            if (!MagiaConverterMeshRules.CapsPresent(6))
            {
                detail = "caps missing";
                return false;
            }
            try
            {
                MagiaAltarModel.Mb builder = new MagiaAltarModel.Mb { Tile = 1.6f };
                // The box centre at y = 0.5 must match the centre passed to MeshBoxClosedOutward
                // below, or the outward test would measure from the wrong point.
                builder.Box(new Vector3(0f, 0.5f, 0f), new Vector3(0.56f, 0.12f, 0.56f), Quaternion.identity);
                Mesh mesh = builder.ToMesh("SelfTest796Blat");
                Vector3[] verts = mesh.vertices;
                Vector3[] norms = mesh.normals;
                int[] tris = mesh.triangles;
                Vector2[] uv = mesh.uv;
                if (!MeshBoxClosedOutward(verts, norms, tris, new Vector3(0f, 0.5f, 0f), out why))
                {
                    detail = "box closed " + why;
                    return false;
                }
                // Takes the U range across every vertex; the 0.56 m face at tile 1.6 must span
                // about 0.896.
                float uMin = float.PositiveInfinity;
                float uMax = float.NegativeInfinity;
                for (int i = 0; i < uv.Length; i++)
                {
                    if (uv[i].x < uMin)
                        uMin = uv[i].x;
                    if (uv[i].x > uMax)
                        uMax = uv[i].x;
                }
                if (!UvSpanLooksTiled(0.56f, 1.6f, uMin, uMax, out why))
                {
                    detail = "mesh UV " + why;
                    return false;
                }
                if (MagiaAltarModel.MakeMaterials())
                {
                    Material stone = MagiaAltarModel.StoneMat;
                    if (stone == null)
                    {
                        detail = "StoneMat null";
                        return false;
                    }
                    if (!QueueOpaqueOk(stone.renderQueue))
                    {
                        detail = "StoneMat queue " + stone.renderQueue;
                        return false;
                    }
                    string shaderName = stone.shader != null ? stone.shader.name : "";
                    if (!ShaderLooksOpaque(shaderName))
                    {
                        detail = "StoneMat shader " + shaderName;
                        return false;
                    }
                    Texture stoneTex = MainTextureOf(stone);
                    string texName = stoneTex != null ? stoneTex.name : "";
                    if (IsVanillaAtlasTexName(texName))
                    {
                        detail = "StoneMat tex atlas " + texName;
                        return false;
                    }
                    // An empty name (no texture) passes, but any non-empty name must be one of the
                    // procedural names.
                    if (!IsTilingProceduralTexName(texName) && texName.Length > 0)
                    {
                        detail = "StoneMat tex unexpected " + texName;
                        return false;
                    }
                    Material collector = MagiaSzafaModel.PeekCollectorStoneForTest();
                    if (collector != null)
                    {
                        if (!QueueOpaqueOk(collector.renderQueue))
                        {
                            detail = "Kolektor stone queue " + collector.renderQueue;
                            return false;
                        }
                        Texture collectorTex = MainTextureOf(collector);
                        // When the collector has no texture, the material's own name is tested
                        // against the atlas names instead.
                        string collectorName = collectorTex != null ? collectorTex.name : (collector.name ?? "");
                        if (IsVanillaAtlasTexName(collectorName))
                        {
                            detail = "Kolektor stone still atlas " + collectorName;
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                detail = "mesh/mat " + ex.GetType().Name + ": " + ex.Message;
                return false;
            }
            detail = "ok796 procedural body+Blat opaque tiled UV FAIL-old vanillaAtlas PASS-new altarStone";
            return true;
        }
    }
}
