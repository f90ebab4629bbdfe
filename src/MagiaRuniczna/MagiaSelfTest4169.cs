/*
 * Checks by substring search the source of MagiaTeczoweDeski962.cs and two other files from src,
 * mostly inside slices cut between consecutive method headers. A slice is empty when either header
 * is missing or out of order, which fails its presence checks. T counts each check and records
 * failure labels, and Run returns true only when all pass.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna
{
    internal static class MagiaSelfTest4169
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
            // Either call form passes, so the dispatch may go to ApplyFloorTiles or straight to
            // ApplyFlat.
            T(s.Contains("ApplyFloorTiles(go, vanilla, hasSnap, pieceSnap)")
                || s.Contains("ApplyFlat(mf, kind, vanilla, hasSnap, pieceSnap, go)"),
                "Apply przekazuje płytki do ApplyFloorTiles albo ApplyFlat");

            int af0 = s.IndexOf("static bool ApplyFlat(", StringComparison.Ordinal);
            int af1 = s.IndexOf("static bool ApplyRoof(", StringComparison.Ordinal);
            // ApplyFlat is taken to end where the ApplyRoof header begins, so the checks below see
            // only its body.
            string flat = af0 >= 0 && af1 > af0 ? s.Substring(af0, af1 - af0) : "";
            T(flat.Contains("MagiaTeczoweDeski4169Rules.IsFloorTile(vanilla)")
                && flat.Contains("MakePlanksFitted"),
                "MakePlanksFitted tylko w gałęzi Floor płytek");
            T(flat.Contains("MagiaTeczoweDeski4170Rules.FitToSnap")
                && !flat.Contains("c.x = 0f") && !flat.Contains("c.z = 0f"),
                "0.41.70: FitToSnap, bez zerowania środka");
            T(flat.Contains("MakePlanks(b.center, aw, al, at, width, length, thick)"),
                "ściany w ApplyFlat dalej przez MakePlanks");
            // localScale is searched only in the ApplyFlat slice, but MeshCollider in the whole
            // file.
            T(!flat.Contains("localScale") && s.IndexOf("MeshCollider", StringComparison.Ordinal) < 0,
                "bez skali obiektu i bez zmian zderzacza");

            int m0 = s.IndexOf("internal static Mesh MakePlanks(Vector3 center, Vector3 axisW, Vector3 axisL, Vector3 axisT, float width, float length, float thick)",
                StringComparison.Ordinal);
            int m1 = s.IndexOf("internal static Mesh MakePlanksFitted", StringComparison.Ordinal);
            string plainPlanks = m0 >= 0 && m1 > m0 ? s.Substring(m0, m1 - m0) : "";
            // The plank-count formula must appear verbatim; an equivalent expression written
            // differently fails this check.
            T(plainPlanks.Contains("Mathf.Max(1, Mathf.RoundToInt(width / (PlankW + Gap)))")
                && plainPlanks.Contains("n * PlankW + (n - 1) * Gap")
                && !plainPlanks.Contains("FitFloor") && !plainPlanks.Contains("Inset"),
                "MakePlanks bez wpasowania jak w 0.41.68");

            // The roof slice starts at the ApplyRoof header found above and ends at the ApplyBeam
            // header.
            int be0 = af1 >= 0 ? af1 : -1;
            int be1 = s.IndexOf("static bool ApplyBeam(", StringComparison.Ordinal);
            string roofPath = be0 >= 0 && be1 > be0 ? s.Substring(be0, be1 - be0) : "";
            // The ApplyFlat(mf, Kind.Wall) call is searched in the whole file, not in the roof
            // slice.
            T(roofPath.Contains("MakePlanks(b.center, axisW, axisL, axisT, eaveW, slopeLen, Thick)")
                && !roofPath.Contains("MakePlanksFitted")
                && s.Contains("ApplyFlat(mf, Kind.Wall)"),
                "dach i fallback: MakePlanks / ApplyFlat Wall");

            string fal = Get(src, "MagiaBudowle972.cs");
            T(fal.Contains("MagiaTeczoweDeski962.TryMetreUv")
                && !fal.Contains("MakePlanksFitted") && !fal.Contains("FitFloor"),
                "972 tylko TryMetreUv");

            string mat = Get(src, "MagiaTeczoweMat960.cs");
            // Either MakeTileEmit or a zero mip bias satisfies the last part, so both material
            // layouts pass.
            T(mat.Contains("mipMapBias = -0.25f") && mat.Contains("EmitScrollMs")
                && (mat.Contains("MakeTileEmit") || mat.Contains("mipMapBias = 0f")),
                "materiały Wood/flicker bez zmian poza płytkami");

            checks = n;
            detail = fail == 0 ? n + " testów" : sb.ToString();
            return fail == 0;
        }
    }
}
