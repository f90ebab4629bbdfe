/*
 * Builds a stone, iron and gold Bifrost pedestal at runtime from procedurally generated cylinders,
 * tori and a lathed bowl mesh, all parented under one "PiedestalModel" object. Build creates every
 * part, places a heart socket above the bowl with a hover component, hides that socket, and gives
 * the parent piece a box collider. ShowHeart later toggles the socket by finding it by name, so it
 * must receive the root returned by Build. Each part's height is its local Y offset, because the
 * generated meshes are centred on their own origin.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    // Piedestal Bifrost — kamienny stojak z misą (ok. 1,4 m + kryształ wyżej).
    internal static class MagiaBifrostPedestalModel
    {
        /// <summary>
        /// Both heights are shared by the bowl profile, the bowl's V texture coordinate and the
        /// gold rim torus, so changing one moves all three together.
        /// </summary>
        internal const float BowlFloorY = 1.24f;
        internal const float BowlRimY = 1.355f;

        /// <summary>Skala serca Bifrost.</summary>
        internal const float HeartScale = 0.78f;

        /// <summary>Low hover gap used while the crystal rests in the dish.</summary>
        internal const float HeartHoverGapIdle = 0.04f;

        /// <summary>Raised hover gap used while the crystal is held whole in the air.</summary>
        internal const float HeartHoverGapActive = 0.26f;

        /// <summary>Resting crystal center: low in the shallow dish, but visible above the bowl.</summary>
        internal const float HeartHoverYIdle = 1.395f;

        /// <summary>Whole-crystal hover center: stays above the dish, but remains close enough to read as held.</summary>
        internal const float HeartHoverYActive = 1.615f;

        /// <summary>
        /// Equals the idle height, the same value Build uses for the socket.
        /// </summary>
        internal const float HeartHoverY = HeartHoverYIdle;

        internal const float HeartBobAmp = 0.028f;
        internal const float HeartBobHz = 0.32f;
        internal const float HeartSpinDegPerSec = 16f;

        internal static GameObject Build(Transform parent, int layer)
        {
            // The root keeps a zero local position under the parent, so model space and the
            // parent's space coincide; AddSolidCollider relies on that when it sizes a box on the
            // parent.
            GameObject root = new GameObject("PiedestalModel") { layer = layer };
            root.transform.SetParent(parent, false);

            // The three materials are each fetched once and assigned as sharedMaterial, so every
            // part of one colour uses the same material instance.
            Material stone = MagiaBifrostPedestalLook.Stone();
            Material iron = MagiaBifrostPedestalLook.Iron();
            Material gold = MagiaBifrostPedestalLook.Gold();

            // Cylinders are centred on yCenter. For example, the base is 0.16 tall at 0.08, so it
            // spans 0 to 0.16 and stands on the ground, and the step spans 0.14 to 0.22.
            PartCyl(root.transform, "Podstawa", 0.48f, 0.16f, 0.08f, 8, iron, layer);
            PartCyl(root.transform, "Stopien", 0.40f, 0.08f, 0.18f, 8, stone, layer, swirlCap: true);
            PartCyl(root.transform, "KolumnaDol", 0.22f, MagiaBifrostAudit922Rules.KolumnaDolHeight,
                MagiaBifrostAudit922Rules.KolumnaDolCenter, 16, iron, layer);
            PartCyl(root.transform, "Kolumna", 0.22f, MagiaBifrostAudit922Rules.KolumnaHeight,
                MagiaBifrostAudit922Rules.KolumnaCenter, 16, stone, layer, swirlCap: true);
            // Iron collar sits just below the bowl (separated from the single-part stone column).
            PartCyl(root.transform, "Szyjka", 0.18f, 0.22f, 1.02f, 16, iron, layer);
            // The collar spans 0.91 to 1.13 and the capital spans 1.115 to 1.205, which leaves the
            // capital just under the bowl floor at BowlFloorY 1.24.
            PartCyl(root.transform, "Glownica", 0.32f, 0.09f, 1.16f, 8, stone, layer, swirlCap: true);
            BuildBowl(root.transform, stone, layer);
            // A major radius of 0.25 at BowlRimY matches the profile point (0.25, BowlRimY), so
            // the gold ring sits on the bowl's lip.
            PartTorus(root.transform, "KrawedzMisy", 0.250f, 0.016f, BowlRimY, gold, layer);
            PartTorus(root.transform, "PiersonSrodka", 0.235f, 0.022f, 0.70f, gold, layer);
            PartTorus(root.transform, "PiersonPodstawy", 0.420f, 0.016f, 0.17f, gold, layer);
            // Band radii are slightly larger than the parts they wrap (0.226 over the 0.22 column,
            // 0.186 over the 0.18 collar), which keeps the gold visible outside the surface.
            PartCyl(root.transform, "TasmaDol", 0.226f, 0.030f, 0.38f, 24, gold, layer);
            PartCyl(root.transform, "TasmaGora", 0.186f, 0.025f, 1.00f, 24, gold, layer);

            // Runy na walcu (bez ciemnej pętli przy dnie misy).
            for (int i = 0; i < 8; i++)
            {
                // The offset of PI/8 puts the runes between the eight-sided base's facets. Rune 0
                // sits at 22.5°, so x ≈ 0.208 and z ≈ 0.086.
                float ang = i * (Mathf.PI / 4f) + Mathf.PI / 8f;
                float r = 0.225f;
                float x = Mathf.Cos(ang) * r;
                float z = Mathf.Sin(ang) * r;
                GameObject rune = GameObject.CreatePrimitive(PrimitiveType.Cube);
                rune.name = "Runa" + i;
                rune.layer = layer;
                rune.transform.SetParent(root.transform, false);
                rune.transform.localPosition = new Vector3(x, 0.62f, z);
                rune.transform.localScale = new Vector3(0.018f, 0.42f, 0.045f);
                // The yaw follows the placement angle, so each cube keeps the same orientation
                // relative to the column surface.
                rune.transform.localRotation = Quaternion.Euler(0f, ang * Mathf.Rad2Deg, 0f);
                // DestroyImmediate removes the primitive's collider in this frame, so the
                // pedestal's only collision comes from the box added in AddSolidCollider.
                Object.DestroyImmediate(rune.GetComponent<Collider>());
                MeshRenderer mr = rune.GetComponent<MeshRenderer>();
                if (mr != null)
                {
                    mr.sharedMaterial = gold;
                }
            }

            GameObject heartSocket = new GameObject("GniazdoSerca") { layer = layer };
            heartSocket.transform.SetParent(root.transform, false);
            // The socket starts at the resting height, 1.395, which is 0.155 above the bowl floor.
            heartSocket.transform.localPosition = new Vector3(0f, HeartHoverYIdle, 0f);

            if (MagiaBifrostBoot.HeartLikeConverter)
            {
                MagiaAltar.AttachConverterHeartTo(heartSocket.transform, HeartScale);
            }
            else
            {
                MagiaAltar.AttachHeartKostkaTo(heartSocket.transform, HeartScale, drift: true);
            }

            MagiaBifrostHeartHover hover = heartSocket.AddComponent<MagiaBifrostHeartHover>();
            // Bind receives the same idle height that the socket was placed at.
            hover.Bind(HeartHoverYIdle);

            // Serce pozostaje ukryte do wywołania ShowHeart.
            heartSocket.SetActive(false);

            // This runs after the socket has been deactivated. Inactive children do not affect the
            // fixed box size.
            AddSolidCollider(parent, root);
            return root;
        }

        internal static void ShowHeart(Transform modelRoot, bool on)
        {
            if (modelRoot == null)
            {
                return;
            }

            // Transform.Find with a plain name searches direct children only, so the socket must
            // stay a direct child of the model root under the exact name that Build gives it.
            Transform socket = modelRoot.Find("GniazdoSerca");
            if (socket != null)
            {
                socket.gameObject.SetActive(on);
            }
        }

        // Misa: dno przy Y≈1.24, rant u góry.
        private static void BuildBowl(Transform parent, Material stone, int layer)
        {
            // A lathe mesh: each profile point is swept through 25 angle steps, giving 25 × 8 =
            // 200 vertices.
            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();
            List<Vector2> uvs = new List<Vector2>();
            // (r, y) od rantu do dna — płytsza misia, rant wyżej
            Vector2[] prof =
            {
                new Vector2(0.26f, 1.36f),
                new Vector2(0.25f, BowlRimY),
                new Vector2(0.22f, 1.34f),
                new Vector2(0.18f, 1.30f),
                new Vector2(0.15f, 1.26f),
                new Vector2(0.10f, 1.245f),
                new Vector2(0.02f, BowlFloorY),
                new Vector2(0f, BowlFloorY)
            };
            int seg = 24;
            // The loop runs to s == seg inclusive, so the seam column at 360° is duplicated and
            // can carry its own U value.
            for (int s = 0; s <= seg; s++)
            {
                float ang = s * (Mathf.PI * 2f / seg);
                float cos = Mathf.Cos(ang);
                float sin = Mathf.Sin(ang);
                float max = MagiaBifrostPedestal4163Rules.BowlU(s, seg);
                for (int p = 0; p < prof.Length; p++)
                {
                    verts.Add(new Vector3(prof[p].x * cos, prof[p].y, prof[p].x * sin));
                    // V runs from 0 at the floor to 1 at the outer lip at 1.36. The rim at 1.355
                    // gives (1.355 − 1.24) / 0.12 ≈ 0.958.
                    float v = (prof[p].y - BowlFloorY) / 0.12f;
                    uvs.Add(new Vector2(max, v));
                }
            }

            int pc = prof.Length;
            for (int s = 0; s < seg; s++)
            {
                int ns = s + 1;
                for (int p = 0; p < pc - 1; p++)
                {
                    // Vertex (s, p) is stored at s × pc + p with pc = 8. For example, s = 1, p = 2
                    // gives index 10; d and c are the same profile points in the next column.
                    int a = s * pc + p;
                    int b = s * pc + p + 1;
                    int c = ns * pc + p + 1;
                    int d = ns * pc + p;
                    tris.Add(a);
                    // Each quad is split into triangles a-c-d and a-b-c. This winding makes the
                    // faces visible from above, inside the dish.
                    tris.Add(c);
                    tris.Add(d);
                    tris.Add(a);
                    tris.Add(b);
                    tris.Add(c);
                }
            }

            Mesh mesh = new Mesh
            {
                name = "MisaBifrost",
                vertices = verts.ToArray(),
                triangles = tris.ToArray()
            };
            mesh.SetUVs(0, uvs);
            // Normals are computed after the triangles are set, so they follow the winding above.
            // Reversing that winding would also flip the shading.
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();

            GameObject bowl = new GameObject("Misa") { layer = layer };
            bowl.transform.SetParent(parent, false);
            bowl.AddComponent<MeshFilter>().sharedMesh = mesh;
            bowl.AddComponent<MeshRenderer>().sharedMaterial = stone;
        }

        private static void PartCyl(Transform parent, string name, float r, float h, float yCenter,
            int seg, Material mat, int layer, bool swirlCap = false)
        {
            // Each call creates a fresh Mesh through Cylinder, so parts never share geometry even
            // when their dimensions match.
            GameObject go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, yCenter, 0f);
            go.AddComponent<MeshFilter>().sharedMesh = Cylinder(r, h, seg, swirlCap);
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }

        private static void PartTorus(Transform parent, string name, float major, float minor,
            float y, Material mat, int layer)
        {
            GameObject go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, y, 0f);
            // Every torus uses 32 ring segments and 10 tube sides.
            go.AddComponent<MeshFilter>().sharedMesh = Torus(major, minor, 32, 10);
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }

        private static Mesh Cylinder(float radius, float height, int seg, bool swirlCap = false)
        {
            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();
            List<Vector2> uvs = new List<Vector2>();
            // Side vertices are interleaved per column: 2i is the bottom and 2i + 1 is the top.
            // With seg + 1 columns, the last column duplicates the first for the UV seam.
            float half = height * 0.5f;
            for (int i = 0; i <= seg; i++)
            {
                float au = i / (float)seg;
                float a = au * Mathf.PI * 2f;
                float cos = Mathf.Cos(a) * radius;
                float sin = Mathf.Sin(a) * radius;
                verts.Add(new Vector3(cos, -half, sin));
                // U is doubled, so the texture wraps twice around the circumference.
                uvs.Add(new Vector2(au * 2f, 0f));
                verts.Add(new Vector3(cos, half, sin));
                uvs.Add(new Vector2(au * 2f, 1f));
            }

            for (int i = 0; i < seg; i++)
            {
                // The quad uses bottom i, top i, top i + 1 and bottom i + 1.
                int i0 = i * 2;
                int i1 = i0 + 1;
                int i2 = i0 + 3;
                int i3 = i0 + 2;
                tris.Add(i0);
                tris.Add(i1);
                tris.Add(i2);
                tris.Add(i0);
                tris.Add(i2);
                tris.Add(i3);
            }

            // With seg = 8 there are 18 side vertices, so topCenter is 18 and botCenter is 19.
            int topCenter = verts.Count;
            verts.Add(new Vector3(0f, half, 0f));
            uvs.Add(new Vector2(0.5f, 0.5f));
            int botCenter = verts.Count;
            verts.Add(new Vector3(0f, -half, 0f));
            uvs.Add(new Vector2(0.5f, 0.5f));

            // The swirl cap has no rim vertices of its own. Its fan reuses the side vertices and
            // their side UVs, and RecalculateNormals averages the normals at those shared vertices
            // with the side faces.
            if (swirlCap)
            {
                for (int i = 0; i < seg; i++)
                {
                    int t0 = i * 2 + 1;
                    // For i = seg − 1 this reaches the duplicated seam column, which is valid
                    // because seg + 1 columns exist.
                    int t1 = (i + 1) * 2 + 1;
                    tris.Add(topCenter);
                    tris.Add(t1);
                    // The top fan and the bottom fan list their rim vertices in opposite orders,
                    // so the two caps face opposite directions.
                    tris.Add(t0);

                    int b0 = i * 2;
                    int b1 = (i + 1) * 2;
                    tris.Add(botCenter);
                    tris.Add(b0);
                    tris.Add(b1);
                }
            }
            else
            {
                // The flat cap gets separate rim vertices, so its normals stay vertical and its
                // UVs come from CapU and CapV instead of the side strip.
                int topRimStart = verts.Count;
                for (int i = 0; i < seg; i++)
                {
                    float a = i / (float)seg * Mathf.PI * 2f;
                    float cx = Mathf.Cos(a);
                    float cz = Mathf.Sin(a);
                    verts.Add(new Vector3(cx * radius, half, cz * radius));
                    uvs.Add(new Vector2(MagiaBifrostPedestal4163Rules.CapU(cx), MagiaBifrostPedestal4163Rules.CapV(cz)));
                }

                int botRimStart = verts.Count;
                for (int i = 0; i < seg; i++)
                {
                    float a = i / (float)seg * Mathf.PI * 2f;
                    float cx = Mathf.Cos(a);
                    float cz = Mathf.Sin(a);
                    verts.Add(new Vector3(cx * radius, -half, cz * radius));
                    uvs.Add(new Vector2(MagiaBifrostPedestal4163Rules.CapU(cx), MagiaBifrostPedestal4163Rules.CapV(cz)));
                }

                for (int i = 0; i < seg; i++)
                {
                    int r0 = topRimStart + i;
                    // The modulo wraps the last triangle back to rim vertex 0, since these rings
                    // have no duplicated seam vertex.
                    int r1 = topRimStart + ((i + 1) % seg);
                    tris.Add(topCenter);
                    tris.Add(r1);
                    tris.Add(r0);

                    int b0 = botRimStart + i;
                    int b1 = botRimStart + ((i + 1) % seg);
                    tris.Add(botCenter);
                    tris.Add(b0);
                    tris.Add(b1);
                }
            }

            Mesh mesh = new Mesh { name = "cyl" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.SetUVs(0, uvs);
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Mesh Torus(float major, float minor, int seg, int sides)
        {
            // With seg = 32 and sides = 10 this gives 33 × 11 = 363 vertices. Both loops are
            // inclusive so the seams carry their own UVs.
            Vector3[] verts = new Vector3[(seg + 1) * (sides + 1)];
            Vector2[] uvs = new Vector2[verts.Length];
            List<int> tris = new List<int>();

            for (int i = 0; i <= seg; i++)
            {
                float a = i / (float)seg * Mathf.PI * 2f;
                Vector3 center = new Vector3(Mathf.Cos(a) * major, 0f, Mathf.Sin(a) * major);
                Vector3 n = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                for (int j = 0; j <= sides; j++)
                {
                    float b = j / (float)sides * Mathf.PI * 2f;
                    // Each vertex is offset from the ring centre along the outward radial
                    // direction n and world up, which places the tube's circle in the vertical
                    // plane through that centre.
                    Vector3 pos = center + (n * Mathf.Cos(b) + Vector3.up * Mathf.Sin(b)) * minor;
                    int index = i * (sides + 1) + j;
                    verts[index] = pos;
                    // U repeats three times around the ring.
                    uvs[index] = new Vector2(i / (float)seg * 3f, j / (float)sides);
                }
            }

            for (int i = 0; i < seg; i++)
            {
                for (int j = 0; j < sides; j++)
                {
                    int a = i * (sides + 1) + j;
                    // Index b is the same tube side j on the next ring segment.
                    int b = a + sides + 1;
                    tris.Add(a);
                    tris.Add(b);
                    tris.Add(b + 1);
                    tris.Add(a);
                    tris.Add(b + 1);
                    tris.Add(a + 1);
                }
            }

            Mesh mesh = new Mesh { name = "torus", vertices = verts, uv = uvs, triangles = tris.ToArray() };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void AddSolidCollider(Transform pieceRoot, GameObject model)
        {
            // An existing BoxCollider on the piece root is reused rather than duplicated, and its
            // bounds are then overwritten.
            BoxCollider box = pieceRoot.GetComponent<BoxCollider>();
            if (box == null)
            {
                box = pieceRoot.gameObject.AddComponent<BoxCollider>();
            }

            // The box spans Y 0 to 1.36, up to the bowl's outer lip. Its 0.96 width equals twice
            // the 0.48 base radius.
            box.center = new Vector3(0f, 0.68f, 0f);
            box.size = new Vector3(0.96f, 1.36f, 0.96f);
        }
    }
}
