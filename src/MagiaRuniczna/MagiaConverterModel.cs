/*
 * Builds the converter's model procedurally as child objects under a given parent. Each part is
 * assembled in a MagiaAltarModel.Mb mesh builder and attached with MagiaAltarModel.Part. Build
 * makes the full stone, iron, circle and heart model, calling MagiaAltarModel.MakeMaterials before
 * its first Part. BuildSimple is a plainer fallback with one material and an octahedron heart.
 * Both add the same lever through BuildLever, place the heart at the same height, and give the
 * root the same body collider. The lever's Switch passes use and hover on to
 * MagiaConverterProcess.
 */
using System.Linq;
using UnityEngine;
using Jotunn.Managers;
namespace MagiaRuniczna;

internal static class MagiaConverterModel
{
    /// <summary>
    /// These names are given to child objects: both builders name the heart CubeName, Build names
    /// the circle CircleName, and BuildLever names the handle LeverName.
    /// </summary>
    internal const string CubeName = "Kostka";
    internal const string CircleName = "Krag";
    internal const string LeverName = "Dzwignia";
    /// <summary>
    /// Set to true by BuildSimple; nothing in this class clears it.
    /// </summary>
    internal static bool UsedSimple;

    internal static GameObject Build(Transform parent, int layer)
    {
        GameObject model = new GameObject("Model") { layer = layer };
        model.transform.SetParent(parent, false);
        Quaternion none = Quaternion.identity;

        // ---------------- body ----------------
        MagiaAltarModel.Mb stone = new MagiaAltarModel.Mb { Tile = 2f };
        stone.Frustum(0.00f, 0.14f, 0.86f, 0.74f);        // stepped base
        // The box is centred at 0.34 and 0.40 tall, so it spans y 0.14 to 0.54, with a half-width
        // of 0.37.
        stone.Box(new Vector3(0f, 0.34f, 0f), new Vector3(0.74f, 0.40f, 0.74f), none);
        MagiaAltarModel.MakeMaterials();
        MagiaAltarModel.Part(model.transform, "Korpus", stone.ToMesh("PrzetwornikKorpus"),
            MagiaAltarModel.StoneMat, layer);

        // --------------- iron plate and three forged supports ---------------
        MagiaAltarModel.Mb iron = new MagiaAltarModel.Mb { Tile = 3f };
        float supZ = 0.378f;                              // plate depth
        float supY = 0.34f;                               // plate centre height
        // The plate is 0.016 deep at z 0.378, so it spans z 0.370 to 0.386 and sits just out from
        // the body's 0.37 front face.
        iron.Box(new Vector3(0f, supY, supZ), new Vector3(0.46f, 0.22f, 0.016f), none);
        for (int k = 0; k < 3; k++)
        {
            // Angles are 90, 210 and 330 degrees. For k = 0, cos is 0 and sin is 1, so that
            // support lands at (0, 0.63, 0.30) on the plate's +z side.
            float a = (90f + 120f * k) * Mathf.Deg2Rad;   // front, left, right
            Vector3 p = new Vector3(Mathf.Cos(a) * 0.30f, 0.63f, Mathf.Sin(a) * 0.30f);
            // The support is first tilted -12 degrees about its own z axis, then turned by -a
            // about y.
            iron.Box(p, new Vector3(0.035f, 0.12f, 0.035f),
                Quaternion.Euler(0f, -a * Mathf.Rad2Deg, 0f)
                * Quaternion.Euler(0f, 0f, -12f));        // leaning inward
        }
        MagiaAltarModel.Part(model.transform, "Zelazo", iron.ToMesh("PrzetwornikZelazo"),
            MagiaAltarModel.IronMat, layer);

        // --------------- circle ---------------
        MagiaAltarModel.Mb plate = new MagiaAltarModel.Mb { Tile = 2f };
        plate.Cyl(Vector3.zero, 0.54f, 0.57f, 0.37f, 0.37f, 36, 0f, none, true);
        GameObject circle = MagiaAltarModel.Part(model.transform, CircleName,
            plate.ToMesh("PrzetwornikKrag"), MagiaAltarModel.PlateMat, layer);
        circle.name = CircleName;

        // --------------- the heart ---------------
        Mesh cubeMesh = MagiaConverterCube.BuildConverterHeart(0, out Material[] cubeMats, out _);
        // Falls back to DarkMat when the heart builder returns no materials.
        Material[] heartMats = cubeMats ?? new[] { MagiaAltarModel.DarkMat };
        GameObject cube = MagiaAltarModel.Part(model.transform, CubeName, cubeMesh, heartMats, layer);
        // The heart sits at 0.87, above the body top at 0.54 and the supports at 0.63.
        cube.transform.localPosition = new Vector3(0f, 0.87f, 0f);
        cube.GetComponent<MeshRenderer>().shadowCastingMode
            = UnityEngine.Rendering.ShadowCastingMode.Off;

        // --------------- the single process lever ---------------
        BuildLever(model.transform, layer);

        BoxCollider col = model.AddComponent<BoxCollider>();
        // Centre 0.285 and height 0.57 make the collider span y 0 to 0.57, so it covers the body
        // but not the heart or the supports.
        col.center = new Vector3(0f, 0.285f, 0f);
        col.size = new Vector3(0.86f, 0.57f, 0.86f);
        return model;
    }

    // The handle and its housing: the player's single control.
    internal static GameObject BuildLever(Transform root, int layer)
    {
        // 0.37 matches the body's half-width in both builders, so the housing's x range of 0.370
        // to 0.394 sits flush on the +x face.
        float faceX = 0.37f, faceY = 0.36f;

        MagiaAltarModel.Mb frame = new MagiaAltarModel.Mb { Tile = 3f };
        frame.Box(new Vector3(faceX + 0.012f, faceY, 0f), new Vector3(0.024f, 0.14f, 0.11f),
            Quaternion.identity);                         // housing block
        frame.Box(new Vector3(faceX + 0.035f, faceY, 0f), new Vector3(0.03f, 0.05f, 0.05f),
            Quaternion.identity);                         // pivot barrel
        MagiaAltarModel.Part(root, "DzwigniaMocowanie", frame.ToMesh("PrzetwornikDzwigniaMocowanie"),
            MagiaAltarModel.IronMat, layer);

        GameObject handle = new GameObject(LeverName) { layer = layer };
        handle.transform.SetParent(root, false);
        // The handle's origin, at x 0.42 on the barrel's outer edge, is the point it turns about.
        // The arm reaches from 0 to 0.24 above it, and the knob from about 0.228 to 0.283.
        handle.transform.localPosition = new Vector3(faceX + 0.05f, faceY, 0f);
        MagiaAltarModel.Mb arm = new MagiaAltarModel.Mb { Tile = 3f };
        arm.Box(new Vector3(0f, 0.12f, 0f), new Vector3(0.032f, 0.24f, 0.032f), Quaternion.identity);
        arm.Box(new Vector3(0f, 0.255f, 0f), new Vector3(0.075f, 0.055f, 0.075f), Quaternion.identity);
        MagiaAltarModel.Part(handle.transform, "Ramie", arm.ToMesh("PrzetwornikDzwigniaRamie"),
            MagiaAltarModel.IronMat, layer);

        // The collider sits on the handle, so it moves with it and spans y -0.07 to 0.35 from the
        // pivot.
        BoxCollider col = handle.AddComponent<BoxCollider>();
        col.center = new Vector3(0.03f, 0.14f, 0f);
        col.size = new Vector3(0.22f, 0.42f, 0.24f);
        // Use and hover on the lever go to MagiaConverterProcess, and the hover text is left empty
        // here.
        Switch sw = handle.AddComponent<Switch>();
        sw.m_onUse = MagiaConverterProcess.Pull;
        sw.m_onHover = MagiaConverterProcess.LeverHover;
        sw.m_name = "Przetwornik esencji";
        sw.m_hoverText = "";
        return handle;
    }

    /// <summary>Geometry-only fallback model.</summary>
    internal static GameObject BuildSimple(Transform parent, int layer)
    {
        UsedSimple = true;
        GameObject model = new GameObject("Model") { layer = layer };
        model.transform.SetParent(parent, false);
        // Shader.Find returns null if the shader is not found. In that case no material is made
        // and DarkMat is used.
        Shader lit = Shader.Find("Legacy Shaders/VertexLit");
        Material mat = lit != null ? new Material(lit) { name = "PrzetwornikProsty" } : null;
        if (mat != null) mat.SetColor("_Color", new Color(0.16f, 0.15f, 0.2f));

        MagiaAltarModel.Mb body = new MagiaAltarModel.Mb();
        body.Box(new Vector3(0f, 0.285f, 0f), new Vector3(0.74f, 0.57f, 0.74f), Quaternion.identity);
        MagiaAltarModel.Part(model.transform, "Korpus", body.ToMesh("PrzetwornikKorpusProsty"),
            mat != null ? mat : MagiaAltarModel.DarkMat, layer);

        // Octahedron heart.
        MagiaConverterGeo.Cube hb = MagiaConverterGeo.Octahedron();
        Mesh cubeMesh = new Mesh { name = "PrzetwornikKostkaProsta" };
        // Positions and normals are flat float arrays holding x, y, z triples. For example, 18
        // floats give 6 vertices.
        int hn = hb.Pos.Length / 3;
        Vector3[] hv = new Vector3[hn]; Vector3[] hnm = new Vector3[hn];
        for (int i = 0; i < hn; i++)
        {
            hv[i] = new Vector3(hb.Pos[i * 3], hb.Pos[i * 3 + 1], hb.Pos[i * 3 + 2]);
            hnm[i] = new Vector3(hb.Nrm[i * 3], hb.Nrm[i * 3 + 1], hb.Nrm[i * 3 + 2]);
        }
        cubeMesh.vertices = hv;
        cubeMesh.normals = hnm;
        // Only the first triangle list from the octahedron is used, so the mesh has a single
        // submesh.
        cubeMesh.triangles = hb.Tris[0].ToArray();
        GameObject cube = MagiaAltarModel.Part(model.transform, CubeName, cubeMesh,
            mat != null ? mat : MagiaAltarModel.DarkMat, layer);
        cube.transform.localPosition = new Vector3(0f, 0.87f, 0f);

        BuildLever(model.transform, layer);

        BoxCollider col = model.AddComponent<BoxCollider>();
        col.center = new Vector3(0f, 0.285f, 0f);
        col.size = new Vector3(0.86f, 0.57f, 0.86f);
        return model;
    }

    internal enum BodyMatPolicyKind { VanillaAtlasSteal, AltarProcedural }
    /// <summary>
    /// Defaults to AltarProcedural. BodyMatSource names the material that Build passes for the
    /// body.
    /// </summary>
    internal static BodyMatPolicyKind BodyMatPolicy = BodyMatPolicyKind.AltarProcedural;
    internal static string BodyMatSource = "MagiaAltarModel.StoneMat";
}
