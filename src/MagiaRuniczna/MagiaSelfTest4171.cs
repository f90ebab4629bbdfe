/*
 * Runs three rule SelfTests and then checks source text from src. It covers the WoodTile and Wood
 * bodies and the PackSmooth tail of MagiaTeczoweMat960.cs, plus MagiaTeczoweDeski962.cs and three
 * further files. Slices are cut between method headers and are "" when a header is missing or out
 * of order. T counts every check and keeps the labels of failures, and Run returns true only when
 * all pass.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna
{
    internal static class MagiaSelfTest4171
    {
        private static string N(string s)
        {
            return (s ?? "").Replace("\r\n", "\n");
        }

        private static string Get(Dictionary<string, string> src, string name)
        {
            string text;
            // A null map or a missing file yields "", so presence checks fail and absence checks
            // pass.
            if (src == null || !src.TryGetValue(name, out text)) return "";
            return N(text);
        }

        internal static bool Run(Dictionary<string, string> src, out string detail, out int checks)
        {
            int n = 0, fail = 0;
            StringBuilder sb = new StringBuilder();
            Action<bool, string> T = (ok, r) =>
            {
                n++;
                if (!ok)
                {
                    fail++;
                    sb.Append("[FAIL] ").Append(r).Append("; ");
                }
            };
            string rs;
            // rs is reused, but each SelfTest assigns it before the label is concatenated, so
            // every failure message carries that call's own detail.
            T(MagiaTeczowePlytka4171Rules.SelfTest(out rs), "reguły tekstur płytek: " + rs);
            T(MagiaTeczoweDeski4171Rules.SelfTest(out rs), "reguły desek płytek: " + rs);
            T(MagiaTeczoweDeski4170Rules.SelfTest(out rs), "wpasowanie 0.41.70 nadal: " + rs);

            string mat = Get(src, "MagiaTeczoweMat960.cs");
            int w0 = mat.IndexOf("internal static Material WoodTile(Material donor)", StringComparison.Ordinal);
            int w1 = mat.IndexOf("internal static void PaintWoodTile(", StringComparison.Ordinal);
            // The WoodTile body is taken to end where the PaintWoodTile header begins.
            string woodTile = w0 >= 0 && w1 > w0 ? mat.Substring(w0, w1 - w0) : "";
            // The absence checks on the next line pass on an empty slice, so this check is what
            // catches a missing WoodTile body.
            T(woodTile.Length > 0, "ciało WoodTile");
            T(!woodTile.Contains("Graphics.CopyTexture") && !woodTile.Contains("static Texture2D SoftCopy")
                && !woodTile.Contains("Object.Instantiate"),
                "WoodTile bez SoftCopy/CopyTexture/Instantiate");
            T(woodTile.Contains("MakeTileLiftedAlb") && woodTile.Contains("MakeTileEmit")
                && woodTile.Contains("MakeTileNightAlb") && woodTile.Contains("MakeTileSmooth"),
                "tekstury płytek z pliku");
            // The Apply calls must appear with exactly these arguments inside the WoodTile body.
            T(woodTile.Contains("o.SetPixels32") && woodTile.Contains("o.Apply(true, true)")
                && woodTile.Contains("o.Apply(false, true)"),
                "SetPixels + Apply (albedo z mip Unity, emit bez nadpisania maksimum)");
            T(woodTile.Contains("MagiaTeczowePlytka4171Rules.MaxMip")
                && woodTile.Contains("MagiaTeczowePlytka4171Rules.AlbBias")
                && woodTile.Contains("MagiaTeczowePlytka4171Rules.EmitBias"),
                "bias 0 i filtr maksimum na emisji");
            // Both the material name and the fallback return must appear in the WoodTile body.
            T(woodTile.Contains("MR4171_TeczowePlytka") && woodTile.Contains("return baseMat"),
                "osobny materiał, fallback na Wood()");
            int wd0 = mat.IndexOf("internal static Material Wood(Material donor)", StringComparison.Ordinal);
            int wd1 = mat.IndexOf("internal static Material Leaves(", StringComparison.Ordinal);
            string wood = wd0 >= 0 && wd1 > wd0 ? mat.Substring(wd0, wd1 - wd0) : "";
            T(wood.Contains("s_wood = m") && !wood.Contains("MakeTile") && !wood.Contains("s_albTile")
                && !wood.Contains("SoftCopy"),
                "Wood() bez ścieżki płytek");
            int p0 = mat.IndexOf("static Texture2D PackSmooth(", StringComparison.Ordinal);
            // The PackSmooth slice runs to the end of the file, so its markers may also come from
            // code after it.
            string pack = p0 >= 0 ? mat.Substring(p0) : "";
            T(pack.Contains("o.mipMapBias = -0.25f") && pack.Contains("o.Apply(true, true)"),
                "PackSmooth nadal −0,25");
            T(mat.Contains("o.mipMapBias = -0.25f") && mat.Contains("EmitScrollMs"),
                "Wood/flicker bez zmian");
            // Searched across the whole file, not the WoodTile slice.
            T(Get(src, "MagiaTeczoweMat960.cs").Contains("AddComponent<MagiaTeczoweFlicker960>()"),
                "PaintWoodTile dalej dokłada flicker");

            string d = Get(src, "MagiaTeczoweDeski962.cs");
            T(d.Contains("ApplyFloorTiles(go, vanilla, hasSnap, pieceSnap)"), "Apply kieruje płytki do ApplyFloorTiles");
            T(d.Contains("MagiaTeczoweDeski4171Rules.IsPrimary")
                && d.Contains("MakePlanksFitted")
                && d.Contains("MakePlanks(b.center, aw, al, at, width, length, thick)"),
                "główny Fitted, reszta MakePlanks z AABB");
            T(d.Contains("primaryMesh.TryGetValue(mf.transform") || d.Contains("primaryMesh.TryGetValue(mf.transform, out mesh)"),
                "współdzielenie siatki na tym samym transformie");
            // These absence checks cover the whole of MagiaTeczoweDeski962.cs, not a slice.
            T(!d.Contains("c.x = 0f") && !d.Contains("c.z = 0f"), "bez zerowania środka");
            T(d.IndexOf("MeshCollider") < 0 && d.IndexOf("localScale") < 0, "bez zderzaczy i skali obiektu");
            int m0 = d.IndexOf("internal static Mesh MakePlanks(Vector3 center, Vector3 axisW, Vector3 axisL, Vector3 axisT, float width, float length, float thick)",
                StringComparison.Ordinal);
            int m1 = d.IndexOf("internal static Mesh MakePlanksFitted", StringComparison.Ordinal);
            string plain = m0 >= 0 && m1 > m0 ? d.Substring(m0, m1 - m0) : "";
            // Only the count formula and the absence of fitting markers are checked in the plain
            // MakePlanks slice, which ends at the MakePlanksFitted header.
            T(plain.Contains("Mathf.Max(1, Mathf.RoundToInt(width / (PlankW + Gap)))")
                && !plain.Contains("FitToSnap") && !plain.Contains("Inset"),
                "MakePlanks bez wpasowania");

            string icon = Get(src, "MagiaTeczoweIkona988.cs");
            // Only requires the icon file to be present and non-empty.
            T(icon.Length > 0, "plik ikony obecny (porównanie z 0.41.70 poza tym testem)");

            string fal = Get(src, "MagiaBudowle972.cs");
            T(fal.Contains("MagiaTeczoweDeski962.TryMetreUv") && !fal.Contains("ApplyFloorTiles")
                && !fal.Contains("MakePlanksFitted"),
                "972 bez ścieżki płytek 4171");
            string dr = Get(src, "MagiaTeczoweDrzewo960.cs");
            // Passes when the tree file is absent; otherwise the file must not mention WoodTile or
            // ApplyFloorTiles.
            T(dr.Length == 0 || (!dr.Contains("WoodTile") && !dr.Contains("ApplyFloorTiles")),
                "drzewo Jotuna bez WoodTile/ApplyFloorTiles");

            checks = n;
            detail = fail == 0 ? n + " testów" : sb.ToString();
            return fail == 0;
        }
    }
}
