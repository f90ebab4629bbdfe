/*
 * Repeats the plank-slicing checks on MagiaTeczoweDeski962.cs and adds snap-point and file-938
 * checks. Each check goes through T, which counts it and keeps the label of a failure, and Run
 * returns true only when all pass. Slices run between consecutive method headers and are "" when a
 * header is missing or out of order, so their presence checks fail.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna
{
    internal static class MagiaSelfTest4170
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
            Action<bool, string> T = (ok, o) =>
            {
                n++;
                if (!ok)
                {
                    fail++;
                    sb.Append("[FAIL] ").Append(o).Append("; ");
                }
            };

            string s = Get(src, "MagiaTeczoweDeski962.cs");
            T(s.Contains("ApplyFloorTiles(go, vanilla, hasSnap, pieceSnap)")
                || s.Contains("ApplyFlat(mf, kind, vanilla, hasSnap, pieceSnap, go)"),
                "Apply przekazuje płytki do ApplyFloorTiles albo ApplyFlat");

            int af0 = s.IndexOf("static bool ApplyFlat(", StringComparison.Ordinal);
            int af1 = s.IndexOf("static bool ApplyRoof(", StringComparison.Ordinal);
            string flat = af0 >= 0 && af1 > af0 ? s.Substring(af0, af1 - af0) : "";
            // All four markers must sit inside the ApplyFlat slice, which ends at the ApplyRoof
            // header.
            T(flat.Contains("MagiaTeczoweDeski4169Rules.IsFloorTile(vanilla)")
                && flat.Contains("MagiaTeczoweDeski4170Rules.FitToSnap")
                && flat.Contains("MakePlanksFitted")
                && flat.Contains("FitCenter"),
                "FitToSnap / MakePlanksFitted tylko w gałęzi Floor płytek");
            T(!flat.Contains("c.x = 0f") && !flat.Contains("c.z = 0f"),
                "bez wymuszania środka xz w zerze");
            T(flat.Contains("MakePlanks(b.center, aw, al, at, width, length, thick)"),
                "ściany w ApplyFlat dalej przez MakePlanks");
            // localScale is searched only in the ApplyFlat slice, but MeshCollider in the whole
            // file.
            T(!flat.Contains("localScale") && s.IndexOf("MeshCollider", StringComparison.Ordinal) < 0,
                "bez skali obiektu i bez zmian zderzacza");

            // These three markers are searched across the whole file, not inside a slice.
            T(s.Contains("TryPieceSnapXz") && s.Contains("SnapBoxInFilter")
                && s.Contains("CompareTag(\"snappoint\")"),
                "punkty łączenia zbierane, AABB w przestrzeni filtra");

            int m0 = s.IndexOf("internal static Mesh MakePlanks(Vector3 center, Vector3 axisW, Vector3 axisL, Vector3 axisT, float width, float length, float thick)",
                StringComparison.Ordinal);
            int m1 = s.IndexOf("internal static Mesh MakePlanksFitted", StringComparison.Ordinal);
            string plainPlanks = m0 >= 0 && m1 > m0 ? s.Substring(m0, m1 - m0) : "";
            // The formula text must match verbatim. The plain MakePlanks slice, which ends at the
            // MakePlanksFitted header, must hold none of the fitting markers.
            T(plainPlanks.Contains("Mathf.Max(1, Mathf.RoundToInt(width / (PlankW + Gap)))")
                && plainPlanks.Contains("n * PlankW + (n - 1) * Gap")
                && !plainPlanks.Contains("FitFloor") && !plainPlanks.Contains("FitToSnap")
                && !plainPlanks.Contains("Inset"),
                "MakePlanks bez wpasowania jak w 0.41.68");

            // be0 reuses the ApplyRoof position, so the roof slice runs from ApplyRoof to the
            // ApplyBeam header.
            int be0 = af1 >= 0 ? af1 : -1;
            int be1 = s.IndexOf("static bool ApplyBeam(", StringComparison.Ordinal);
            string roofPath = be0 >= 0 && be1 > be0 ? s.Substring(be0, be1 - be0) : "";
            T(roofPath.Contains("MakePlanks(b.center, axisW, axisL, axisT, eaveW, slopeLen, Thick)")
                && !roofPath.Contains("MakePlanksFitted")
                && s.Contains("ApplyFlat(mf, Kind.Wall)"),
                "dach i fallback: MakePlanks / ApplyFlat Wall");

            string fal = Get(src, "MagiaBudowle972.cs");
            // The 972 file must call TryMetreUv and mention none of the three fitting names
            // anywhere.
            T(fal.Contains("MagiaTeczoweDeski962.TryMetreUv")
                && !fal.Contains("MakePlanksFitted") && !fal.Contains("FitToSnap") && !fal.Contains("FitFloor"),
                "972 tylko TryMetreUv");

            string w938 = Get(src, "MagiaBudowle938.cs");
            // Unlike the other absence checks, this one needs the file to be present, since
            // w938.Length > 0 fails for a missing entry.
            T(w938.Length > 0 && !w938.Contains("MakePlanksFitted") && !w938.Contains("FitToSnap"),
                "938 bez wpasowania płytek 960");

            string mat = Get(src, "MagiaTeczoweMat960.cs");
            // MakeTileEmit or a zero bias each satisfy the last part.
            T(mat.Contains("mipMapBias = -0.25f") && mat.Contains("EmitScrollMs")
                && (mat.Contains("MakeTileEmit") || mat.Contains("mipMapBias = 0f")),
                "materiały Wood/flicker bez zmian poza płytkami");

            checks = n;
            detail = fail == 0 ? n + " testów" : sb.ToString();
            return fail == 0;
        }
    }
}
