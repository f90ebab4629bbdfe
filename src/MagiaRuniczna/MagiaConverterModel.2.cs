/*
 * Builds the converter's scene geometry under a given parent, and gives each piece the layer it is
 * passed. Build assembles the stone body, iron fittings, rune ring, central cube, lever and a body
 * collider. BuildSimple makes a cheaper version with one material and an octahedron, and sets
 * UsedSimple. Both builders call BuildLever, which creates a pivot object carrying the arm, a
 * collider, and a Switch wired to MagiaConverterProcess callbacks.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Geometria przemiennika: kamienny korpus, żelazne okucia, krąg run,
    /// kostka w środku i dźwignia. Wersja prosta jako zapas, gdy pełny model
    /// nie wchodzi w grę.
    /// </summary>
    internal static class MagiaConverterModel
    {
        /// <summary>
        /// These strings are the names given to the cube, ring and lever child objects.
        /// </summary>
        internal const string CubeName = "Kostka";
        internal const string CircleName = "Krag";
        internal const string LeverName = "Dzwignia";

        /// <summary>
        /// Set to true by BuildSimple; nothing shown resets it.
        /// </summary>
        internal static bool UsedSimple;

        internal static GameObject Build(Transform parent, int layer)
        {
            var model = new GameObject("Model") { layer = layer };
            model.transform.SetParent(parent, false);
            var noRot = Quaternion.identity;

            // Body mesh: a frustum plus a box, with texture tiling 2, rendered with the stone
            // material.
            var b = new MagiaAltarModel.Mb { Tile = 2f };
            b.Frustum(0f, 0.14f, 0.86f, 0.74f);
            b.Box(new Vector3(0f, 0.34f, 0f), new Vector3(0.70f, 0.40f, 0.70f), noRot);
            MagiaAltarModel.Part(model.transform, "Korpus", b.ToMesh("PrzetwornikKorpus"), MagiaAltarModel.StoneMat, layer);

            // The iron plate sits just in front of the body on +z. The three pins stand on a 0.30
            // m circle at 120° spacing, each turned to face its angle and tilted 12°.
            var i = new MagiaAltarModel.Mb { Tile = 3f };
            float iz = 0.358f, it = 0.34f;
            i.Box(new Vector3(0f, it, iz), new Vector3(0.46f, 0.22f, 0.016f), noRot);
            for (int k = 0; k < 3; k++)
            {
                float ga = (90f + 120f * k) * Mathf.Deg2Rad;
                var gp = new Vector3(Mathf.Cos(ga) * 0.30f, 0.63f, Mathf.Sin(ga) * 0.30f);
                i.Box(gp, new Vector3(0.035f, 0.12f, 0.035f), Quaternion.Euler(0f, -ga * Mathf.Rad2Deg, 0f) * Quaternion.Euler(0f, 0f, -12f));
            }
            MagiaAltarModel.Part(model.transform, "Zelazo", i.ToMesh("PrzetwornikZelazo"), MagiaAltarModel.IronMat, layer);

            var kr = new MagiaAltarModel.Mb { Tile = 2f };
            // The ring is a 36-segment cylinder at the origin. The returned object is renamed to
            // CircleName after creation.
            kr.Cyl(Vector3.zero, 0.54f, 0.57f, 0.35f, 0.35f, 36, 0f, noRot, true);
            ((Object)MagiaAltarModel.Part(model.transform, CircleName, kr.ToMesh("PrzetwornikKrag"), MagiaAltarModel.PlateMat, layer)).name = CircleName;

            MagiaConverterGeo.Cube cub;
            var cm = MagiaConverterCube.MakeMesh(0, out cub);
            // Falls back to the dark material when NewMaterials returns null.
            var cmat = MagiaConverterCube.NewMaterials(cub.Plain) ?? new Material[] { MagiaAltarModel.DarkMat };
            var kost = MagiaAltarModel.Part(model.transform, CubeName, cm, cmat, layer);
            // The cube floats at 0.87 m, above the body's top at 0.57 m, and casts no shadow.
            kost.transform.localPosition = new Vector3(0f, 0.87f, 0f);
            ((Renderer)kost.GetComponent<MeshRenderer>()).shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            BuildLever(model.transform, layer);

            // The body collider spans y 0…0.57 and 0.86 m on each side.
            var col = model.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, 0.285f, 0f);
            col.size = new Vector3(0.86f, 0.57f, 0.86f);

            return model;
        }

        /// <summary>
        /// The mount is built relative to the root. The arm is built relative to a separate pivot
        /// at (0.40, 0.36, 0), so rotating the pivot swings the arm about its base.
        /// </summary>
        internal static GameObject BuildLever(Transform root, int layer)
        {
            float lx = 0.35f, ly = 0.36f;
            var m = new MagiaAltarModel.Mb { Tile = 3f };
            m.Box(new Vector3(lx + 0.012f, ly, 0f), new Vector3(0.024f, 0.14f, 0.11f), Quaternion.identity);
            m.Box(new Vector3(lx + 0.035f, ly, 0f), new Vector3(0.030f, 0.05f, 0.05f), Quaternion.identity);
            MagiaAltarModel.Part(root, "DzwigniaMocowanie", m.ToMesh("PrzetwornikDzwigniaMocowanie"), MagiaAltarModel.IronMat, layer);

            var pivot = new GameObject(LeverName) { layer = layer };
            pivot.transform.SetParent(root, false);
            pivot.transform.localPosition = new Vector3(lx + 0.05f, ly, 0f);

            var ramie = new MagiaAltarModel.Mb { Tile = 3f };
            ramie.Box(new Vector3(0f, 0.12f, 0f), new Vector3(0.032f, 0.24f, 0.032f), Quaternion.identity);
            ramie.Box(new Vector3(0f, 0.255f, 0f), new Vector3(0.075f, 0.055f, 0.075f), Quaternion.identity);
            MagiaAltarModel.Part(pivot.transform, "Ramie", ramie.ToMesh("PrzetwornikDzwigniaRamie"), MagiaAltarModel.IronMat, layer);

            // The collider on the pivot lets the lever be targeted apart from the body collider.
            var col = pivot.AddComponent<BoxCollider>();
            col.center = new Vector3(0.03f, 0.14f, 0f);
            col.size = new Vector3(0.22f, 0.42f, 0.24f);

            // Using the lever runs MagiaConverterProcess.Pull. The hover text is left empty, and
            // hovering is delegated to MagiaConverterProcess.LeverHover.
            var sw = pivot.AddComponent<Switch>();
            sw.m_onUse = new Switch.Callback(MagiaConverterProcess.Pull);
            sw.m_onHover = new Switch.TooltipCallback(MagiaConverterProcess.LeverHover);
            sw.m_name = "Przetwornik esencji";
            sw.m_hoverText = "";
            return pivot;
        }

        internal static GameObject BuildSimple(Transform parent, int layer)
        {
            UsedSimple = true;
            var model = new GameObject("Model") { layer = layer };
            model.transform.SetParent(parent, false);
            // If the legacy shader is not found, both parts fall back to the dark material.
            var sh = Shader.Find("Legacy Shaders/VertexLit");
            var mat = sh == null ? null : new Material(sh) { name = "PrzetwornikProsty" };
            if (mat != null) mat.SetColor("_Color", new Color(0.16f, 0.15f, 0.20f));
            var b = new MagiaAltarModel.Mb();
            b.Box(new Vector3(0f, 0.285f, 0f), new Vector3(0.74f, 0.57f, 0.74f), Quaternion.identity);
            MagiaAltarModel.Part(model.transform, "Korpus", b.ToMesh("PrzetwornikKorpusProsty"), mat != null ? mat : MagiaAltarModel.DarkMat, layer);
            var o = MagiaConverterGeo.Octahedron();
            // Octahedron gives flat float arrays with three values per vertex, unpacked here into
            // vectors. Only its first triangle list is used.
            int n = o.Pos.Length / 3;
            var pos = new Vector3[n]; var nrm = new Vector3[n];
            for (int i = 0; i < n; i++) { pos[i] = new Vector3(o.Pos[i * 3], o.Pos[i * 3 + 1], o.Pos[i * 3 + 2]); nrm[i] = new Vector3(o.Nrm[i * 3], o.Nrm[i * 3 + 1], o.Nrm[i * 3 + 2]); }
            var mesh = new Mesh { name = "PrzetwornikKostkaProsta" };
            mesh.vertices = pos; mesh.normals = nrm; mesh.triangles = o.Tris[0].ToArray();
            MagiaAltarModel.Part(model.transform, CubeName, mesh, mat != null ? mat : MagiaAltarModel.DarkMat, layer).transform.localPosition = new Vector3(0f, 0.87f, 0f);
            BuildLever(model.transform, layer);
            // Same collider as Build, so the simple body is hit-tested like the full one.
            var col = model.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, 0.285f, 0f);
            col.size = new Vector3(0.86f, 0.57f, 0.86f);
            return model;
        }
    }
}
