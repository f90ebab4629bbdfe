/*
 * Runs a fixed list of checks for the next set of changes, with the same recording and lookup
 * delegates as the earlier self-test. Besides fragment tests on named sources, it calls rule code
 * directly: it scans the building entry list, computes flight directions with RaidhoCloudRules and
 * checks the numbers, searches the piece table and hands the package changelog to
 * MagiaPkgNote4116. Two Raidho source texts arrive as separate parameters rather than through get,
 * and they are only normalised. It returns true only when no check failed, with detail "ok" or the
 * joined failure messages and checks set to the count.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna
{
    /// <summary>Autotest 0.40.981: usunięty Kamień z okiem, LOD Studni i budowli, palisada w skali, chmura w poziomie.</summary>
    internal static class MagiaSelfTest981
    {
        /// <summary>
        /// Null becomes "" and CRLF becomes LF, so fragment tests do not depend on line endings.
        /// </summary>
        private static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }

        internal static bool Run(Dictionary<string, string> src, string pkgChange,
            string mainChange, string csproj, string raidhoFlight, string raidhoPlugin,
            out string detail, out int checks)
        {
            int n = 0; int fail = 0;
            StringBuilder sb = new StringBuilder();
            // Counts every check and appends "[FAIL] what; " for each failure, keeping run order
            // in detail.
            Action<bool, string> t = delegate (bool ok, string what)
            {
                n++;
                if (!ok) { fail++; sb.Append("[FAIL] " + what + "; "); }
            };
            // Absent names or a null map give "", so Contains checks fail and !Contains checks
            // pass for that file.
            Func<string, string> get = delegate (string name)
            {
                string v;
                return (src != null && src.TryGetValue(name, out v)) ? N(v) : "";
            };

            string rd;
            // rd is filled by SelfTest before the message string is built, since arguments are
            // evaluated in order.
            t(MagiaWyglad981Rules.SelfTest(out rd), "reguły 981: " + rd);

            // Kamień z okiem wycofany z menu i z DLL
            bool hasK = false;
            // Sets hasK if any entry has the key "KamienOko"; the check needs none to, and the
            // csproj must not name its resource either.
            foreach (MagiaBudowle972Rules.Entry e in MagiaBudowle972Rules.All)
                if (e.Key == "KamienOko") hasK = true;
            t(!hasK && !csproj.Contains("kamien_kamien_oko"), "Kamień z okiem usunięty (młotek i DLL)");

            // Studnia: rozmiar LOD i LOD1 w grze
            string st = get("MagiaStudnia963Model.cs");
            // Two fragments must be present and the old LOD constructor call must be gone.
            t(st.Contains("grp.size = MagiaWyglad981Rules.StudniaLodSize;")
                && st.Contains("foreach (var r in lod1) if (r != null) r.enabled = true;")
                && !st.Contains("new LOD(0.15f"), "Studnia: rozmiar LOD i włączony LOD1");

            // Studnia: prefab zostaje dla postawionych, podstawa dokładana i zdejmowana
            t(st.Contains("MR987_Osadzenie")
                && st.Contains("AddFoot(")
                && get("MagiaStudnia963Rules.cs").Contains("InHammer = true")
                && get("MagiaStudnia963.cs").Contains("PieceManager.Instance.AddPiece(new CustomPiece(go, cfg));")
                && get("MagiaStudnia963Piece.cs").Contains("DropFootIfPlaced"),
                "Studnia: prefab zostaje dla postawionych, młotek jej nie pokazuje");

            // Budowle i palisada: rozmiar LOD z siatek
            t(get("MagiaBudowle972.cs").Contains("MagiaWyglad981.FixLod(lg, model.transform);")
                && get("MagiaPalisada971.cs").Contains("MagiaWyglad981.FixLod(lg, model.transform);"),
                "rozmiar LOD z siatek (972, 971)");

            // Drewno Jotuna jaśniejsze, pień bez zmian
            string td = get("MagiaTeczoweMat960.cs");
            // The escaped quotes belong to the fragment, so the texture name must appear as a
            // string literal followed by the two factors.
            t(td.Contains("\"MR981_JotunDrewnoAlb\", MagiaWyglad981Rules.WoodAlbMul, MagiaWyglad981Rules.WoodAlbAdd")
                && td.Contains("lifted.SetPixels32(pt);"),
                "drewno Jotuna jaśniejsze, pień bez zmian");

            // Baszta: wejście prostokąta, sterczące ościeże, zderzacze pierścieniem
            string bud = get("MagiaBudowle972.cs");
            // All three tower fragments must be present across the building source and its rules
            // source.
            t(bud.Contains("if (e.Kind == MagiaBudowle972Rules.Kind.Tower) MagiaWyglad981.CutTowerDoor(mesh);")
                && bud.Contains("AddTowerReveal(model, glb, renderers);")
                && get("MagiaBudowle972Rules.cs").Contains("case Kind.Tower: return MagiaWyglad981Rules.TowerRing();"),
                "baszta: otwór, ościeża, pierścień zderzaczy");

            // Palisada: skala jak w ekranie budowania (siatka i zderzacze)
            string pal = get("MagiaPalisada971.cs");
            // Requires the mesh and both collider kinds to use the same s_scale.
            t(pal.Contains("MagiaWyglad981.ScaleMesh(mesh, s_scale);")
                && pal.Contains("AddBox(go, MagiaWyglad981Rules.Scale(b, s_scale.y, s_scale.z), false);")
                && pal.Contains("MagiaWyglad981Rules.Scale(MagiaPalisada971Rules.LeafBox, s_scale.y, s_scale.z)"),
                "palisady: siatki i zderzacze w tej samej skali");

            // Chmura: lot w płaszczyźnie poziomej (czysta matematyka + integracja)
            float ox, oz;
            // Needs a unit-length result with x above 0.9; the horizontal part (0.3, 0.1) of the
            // first vector, divided by its length of about 0.316, gives about (0.949, 0.316),
            // which would meet both conditions.
            RaidhoCloudRules.FlatLook(0.3f, -0.95f, 0.1f, 0f, 1f, out ox, out oz);
            t(Math.Abs(ox * ox + oz * oz - 1f) < 1e-3f && ox > 0.9f, "chmura: kierunek poziomy przy patrzeniu w dół");
            // A look straight down has no horizontal part, and the check expects exactly (1, 0),
            // the values of the last two arguments.
            RaidhoCloudRules.FlatLook(0f, -1f, 0f, 1f, 0f, out ox, out oz);
            t(Math.Abs(ox - 1f) < 1e-3f && Math.Abs(oz) < 1e-3f, "chmura: pionowo w dół – kierunek postaci");
            float bx, by, bz;
            // Reuses ox and oz from the previous call; the vertical output by must stay within
            // 1e-4 of zero.
            RaidhoCloudRules.DesiredVelocity(ox, 0f, oz, 1f, 0f, 10f, out bx, out by, out bz);
            t(Math.Abs(by) < 1e-4f, "chmura: W bez zmiany wysokości");
            // The Raidho texts come from their own parameters and are normalised here with N
            // directly.
            t(N(raidhoFlight).Contains("if (RuneOfRaidhoPlugin.CloudFlatLook)")
                && N(raidhoPlugin).Contains("\"RaidhoChmuraWysokoscTylkoKlawiszeV1\""), "chmura: klucz i użycie");

            // Drewno i budowle na materiale budowli, nie na nakładce śniegu
            t(get("MagiaBudowle972.cs").Contains("s_pieceBase = MagiaWyglad981.PieceMat(\"woodwall\");")
                && get("MagiaPalisada971.cs").Contains("s_pieceBase = MagiaWyglad981.PieceMat(MagiaPalisada971Rules.WoodMatDonor);")
                && get("MagiaTeczoweBudowle960.cs").Contains("donor = MagiaWyglad981.PieceMat(\"woodwall\");")
                && get("MagiaTeczoweMat960.cs").Contains("!MagiaWyglad981Rules.IsPieceShader(")
                && !get("MagiaBudowle972.cs").Contains("Rebase(")
                && !st.Contains("Rebase("),
                "drewno i budowle na materiale budowli, nie na nakładce śniegu");

            // 0.40.982: pozostałe czynności
            t(get("MagiaBudowle972.cs").Contains("StartsWith(MagiaWyglad981Rules.TowerSkipMaterial")
                && MagiaWyglad981Rules.StakeWallNames[0] == "stake_wall",
                "baszta bez masztu, palisada z gry: stake_wall");
            // Array.Exists with the anonymous predicate fails the check if any piece entry has
            // Vanilla equal to "wood_wall_roof_45".
            t(get("MagiaTeczoweDeski962.cs").Contains("FixWinding983(tris, axisW, axisL, axisT);")
                && get("MagiaStudnia963Piece.cs").Contains("KeepModelOn983(\"Update\");")
                && !Array.Exists(MagiaTeczowe960Rules.Pieces, delegate (MagiaTeczowe960Rules.Entry ep) { return ep.Vanilla == "wood_wall_roof_45"; }),
                "deski, Studnia, ściany 45°");

            string mainP = get("MagiaRunicznaPlugin.cs");
            // Both the csproj and the plugin source must pass AtLeast for at least one version
            // from 0.40.981 through 0.40.990.
            t((MagiaVersionStamp.AtLeast(csproj, "0.40.981") || MagiaVersionStamp.AtLeast(csproj, "0.40.982") || MagiaVersionStamp.AtLeast(csproj, "0.40.983") || MagiaVersionStamp.AtLeast(csproj, "0.40.984") || MagiaVersionStamp.AtLeast(csproj, "0.40.985") || MagiaVersionStamp.AtLeast(csproj, "0.40.986") || MagiaVersionStamp.AtLeast(csproj, "0.40.987") || MagiaVersionStamp.AtLeast(csproj, "0.40.988") || MagiaVersionStamp.AtLeast(csproj, "0.40.989") || MagiaVersionStamp.AtLeast(csproj, "0.40.990"))
                && (MagiaVersionStamp.AtLeast(mainP, "0.40.981") || MagiaVersionStamp.AtLeast(mainP, "0.40.982") || MagiaVersionStamp.AtLeast(mainP, "0.40.983") || MagiaVersionStamp.AtLeast(mainP, "0.40.984") || MagiaVersionStamp.AtLeast(mainP, "0.40.985") || MagiaVersionStamp.AtLeast(mainP, "0.40.986") || MagiaVersionStamp.AtLeast(mainP, "0.40.987") || MagiaVersionStamp.AtLeast(mainP, "0.40.988") || MagiaVersionStamp.AtLeast(mainP, "0.40.989") || MagiaVersionStamp.AtLeast(mainP, "0.40.990")), "wersja 0.40.981");
            // The normalised main changelog must pass ChangelogAtLeast for one of the same
            // versions.
            t(MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.981") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.982") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.983") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.984") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.985") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.986") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.987") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.988") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.989") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.990"), "CHANGELOG zaczyna się od 0.40.981");
            // The package changelog is normalised and judged wholly by MagiaPkgNote4116.Current.
            t(MagiaPkgNote4116.Current(N(pkgChange)), "0.41.16: stary nagłówek paczki odłożony, paczka zostaje krótka i bez numeru wersji");

            // Out values are assigned just before the single return; the result is true only when
            // fail stayed zero.
            checks = n;
            detail = fail == 0 ? "ok" : sb.ToString();
            return fail == 0;
        }
    }
}
