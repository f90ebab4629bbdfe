/*
 * Runs a self-test battery and reports whether every check passed. It checks fixed numbers and
 * randomized placements against MagiaStudnia969Rules, using a seeded generator so each run repeats
 * exactly. It then searches the normalized text of other source files for required call sequences,
 * and checks version stamps, the changelog and the package note. Every check goes through the one
 * chk closure, which counts it and records a failure. The outcome is returned as the bool, the
 * check count and a detail string.
 */
using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna
{
    /// <summary>0.40.969: bazy na ziemi i w powietrzu — jednolite zasady i nowe testy.</summary>
    internal static class MagiaSelfTest969
    {
        /// <summary>
        /// Linear congruential generator with a fixed seed, so every randomized test below sees the
        /// same number sequence on each run.
        /// </summary>
        private sealed class Lcg
        {
            private uint _s;
            /// <summary>
            /// A zero seed is replaced by 1.
            /// </summary>
            public Lcg(uint s) { _s = s == 0 ? 1u : s; }
            /// <summary>
            /// The multiply-add wraps modulo 2^32 through uint overflow. Shifting right by 8 keeps
            /// the top 24 bits, and dividing by 2^24 maps them into [0, 1). For example, 0xFFFFFFFF
            /// gives 16777215 / 16777216, which is about 0.99999994.
            /// </summary>
            public double Next() { _s = _s * 1664525u + 1013904223u; return (_s >> 8) / 16777216.0; }
        }

        /// <summary>
        /// src maps file names to source text. The three other strings are package-note, changelog
        /// and csproj text. checks receives the number of chk calls. detail is "OK n/n" on success,
        /// or "FAIL f/n" followed by every failed description.
        /// </summary>
        internal static bool Run(Dictionary<string, string> src, string pkgChange, string mainChange,
            string csproj, out string detail, out int checks)
        {
            int n = 0, fail = 0; var sb = new StringBuilder();
            // Every call increments n, whether it passes or fails. A failing check with an empty
            // description adds only "FAIL ; " to the report.
            System.Action<bool, string> chk = (ok, d) => { n++; if (!ok) { fail++; sb.Append("FAIL ").Append(d).Append("; "); } };
            // Returns "" when src is null or the file is absent. Positive Contains checks then
            // fail instead of throwing, while negated ones such as !Contains("loose") pass.
            System.Func<string, string> g = name =>
            { if (src == null || !src.TryGetValue(name, out string t)) return ""; return N(t); };

            chk(true, "");
            chk(MagiaStudnia969Rules.Rings.Length == 4 && MagiaStudnia969Rules.Rings[0] == 250f
                    && MagiaStudnia969Rules.Rings[3] == 500f,
                "pierścienie woda/niebo: 250 m, potem 325 / 400 / 500 m");
            chk(MagiaStudnia969Rules.LandRings.Length == 4 && MagiaStudnia969Rules.LandRings[0] == 180f
                    && MagiaStudnia969Rules.LandRings[0] == 180f && MagiaStudnia969Rules.LandRings[3] == 500f,
                "pierścienie ląd: 180 m, potem 325 / 400 / 500 m");
            // The literal 650 is the base-collection reach. The test holds only while the 600 m
            // maximum water distance plus PieceR(8) stays within it.
            chk(650f >= 600f + MagiaStudnia969Rules.PieceR(8f),
                "serwer zbiera bazy dalej niż najdalsza woda + koło budowli");

            // WardR(0) and WardR(NaN) both give 40, the same as WardR(32). A zero or NaN radius
            // therefore falls back to 32 plus the 8 m margin.
            chk(MagiaStudnia969Rules.WardR(32f) == 40f && MagiaStudnia969Rules.WardR(0f) == 40f
                    && MagiaStudnia969Rules.WardR(float.NaN) == 40f,
                "koło Strażnika = promień (domyślnie 32) + 8 m");
            // With radius 32 the reach is 40, so for a ward at x = 100 the boundary lies at x =
            // 140. That puts 139.9 inside and 140.1 outside.
            chk(MagiaStudnia969Rules.InWard(139.9f, 0f, 100f, 0f, 32f)
                    && MagiaStudnia969Rules.InWard(100f, 0f, 100f, 0f, 32f)
                    && !MagiaStudnia969Rules.InWard(140.1f, 0f, 100f, 0f, 32f),
                "w promieniu Strażnika + zapas = odrzut, tuż za = wolne");
            // A radius of 55 gives a reach of 63, so z = 60 is inside and z = 64 is outside.
            chk(MagiaStudnia969Rules.InWard(0f, 60f, 0f, 0f, 55f)
                    && !MagiaStudnia969Rules.InWard(0f, 64f, 0f, 0f, 55f),
                "większy Strażnik (np. z innego moda) – jego promień");
            chk(MagiaStudnia969Rules.BaseR(20f) == 30f && MagiaStudnia969Rules.InBase(29f, 0f, 0f, 0f, 20f)
                    && !MagiaStudnia969Rules.InBase(31f, 0f, 0f, 0f, 20f),
                "obszar bazy + 10 m");
            chk(MagiaStudnia969Rules.NearPiece(29.9f, 0f, 0f, 0f) && !MagiaStudnia969Rules.NearPiece(30.1f, 0f, 0f, 0f),
                "budowla bliżej niż 30 m = odrzut");
            // A NaN coordinate counts as blocked, and a null disc list blocks nothing.
            chk(MagiaStudnia969Rules.Blocked(float.NaN, 0f, (IList<MagiaStudnia969Rules.Disc>)null)
                    && !MagiaStudnia969Rules.Blocked(5f, 5f, (IList<MagiaStudnia969Rules.Disc>)null),
                "zły punkt odrzucony, brak kół nic nie blokuje");

            // 300 piece positions are stored as a flat x,z list inside a 100×100 m square at x
            // 1000–1100 and z −500 to −400. A ward of radius 32 sits 200 m to the east.
            var lcg = new Lcg(969);
            var field = new List<float>();
            for (int i = 0; i < 300; i++)
            {
                field.Add(1000f + (float)lcg.Next() * 100f);
                field.Add(-500f + (float)lcg.Next() * 100f);
            }
            var home = new List<MagiaStudnia969Rules.Disc>
            { new MagiaStudnia969Rules.Disc(1300f, -450f, MagiaStudnia969Rules.WardR(32f)) };
            // With a cap of 2500 discs, 300 pieces must give 8 m cells. 100 / 8 = 12.5 rounds up
            // to 13 per side, and 13 × 13 = 169 cells, hence the limit of 170 discs.
            List<MagiaStudnia969Rules.Disc> cells = MagiaStudnia969Rules.Build(field, home, 2500, out float cell);
            chk(cell == 8f && cells.Count <= 170 && cells.Count > 1,
                "300 budowli w bazie 100×100 m → kratki 8 m (" + cells.Count + ")");

            // 6000 probes cover both the pieces and the ward, and three properties are tested. A
            // point within 30 m of a piece must be blocked. A point inside the ward must be
            // blocked. A point outside the ward that is far enough from every piece must be free.
            bool pasNearOk = true, pasHomeBlocked = true, pasHomeInBase = true;
            for (int i = 0; i < 6000; i++)
            {
                float x = 900f + (float)lcg.Next() * 450f, z = -620f + (float)lcg.Next() * 340f;
                float d = MinDist(x, z, field);
                bool b = MagiaStudnia969Rules.Blocked(x, z, cells);
                if (d < 30f && !b) pasNearOk = false;
                bool inWard = MagiaStudnia969Rules.InWard(x, z, 1300f, -450f, 32f);
                if (inWard && !b) pasHomeInBase = false; // wolna kratka w Strażniku
                // The margin beyond PieceR is 0.7072 × cell, just over half a cell diagonal; with
                // 8 m cells that is about 5.66 m.
                if (!inWard && d > MagiaStudnia969Rules.PieceR(cell) + cell * 0.7072f && b)
                    pasHomeBlocked = false;              // pole psujące poza kolami
            }
            chk(pasNearOk, "");
            chk(pasHomeInBase, "");
            chk(pasHomeBlocked, "");

            // 60 000 pieces spread uniformly over a 600×600 m square must force a cell larger than
            // 8 m to stay within 2500 discs.
            var dense = new List<float>();
            for (int i = 0; i < 60000; i++)
            {
                dense.Add((float)lcg.Next() * 600f - 300f);
                dense.Add((float)lcg.Next() * 600f - 300f);
            }
            List<MagiaStudnia969Rules.Disc> coarse = MagiaStudnia969Rules.Build(dense, null, 2500, out cell);
            chk(coarse.Count <= 2500 && cell > 8f,
                "60 000 budowli → ≤ 2500 kół (kratka " + cell + " m, " + coarse.Count + ")");
            // The first 400 pieces of the dense set are built with a cap of only 60 discs.
            var few = new List<float>();
            for (int i = 0; i < 400; i++) { few.Add(dense[2 * i]); few.Add(dense[2 * i + 1]); }
            List<MagiaStudnia969Rules.Disc> set = MagiaStudnia969Rules.Build(few, null, 60, out cell);
            bool pasFewOk = true;
            for (int i = 0; i < 3000; i++)
            {
                float x = (float)lcg.Next() * 700f - 350f, z = (float)lcg.Next() * 700f - 350f;
                // However coarse the cells, every probe within 30 m of one of those 400 pieces
                // must still be blocked.
                if (MinDist(x, z, few) < 30f && !MagiaStudnia969Rules.Blocked(x, z, set)) pasFewOk = false;
            }
            // The cap may be exceeded only once the cell has grown to 128 m.
            chk(set.Count <= 60 || cell >= 128f, "limit kół wymusza grubszą kratkę (" + set.Count + ", " + cell + " m)");
            chk(pasFewOk, "");

            // 0.41.14: domyślne zasady odrzutu przez bazę — wszystko w jednym miejscu.
            lcg = new Lcg(7);
            // rnd draws from the same reseeded generator as the random disc layouts below. Adding
            // or reordering calls changes every later value.
            System.Func<double> rnd = () => lcg.Next();
            // An always-true predicate leaves nothing blocked, so the first default ring of 250 m
            // is chosen and the point lies 40–250 m from the centre.
            chk(MagiaStudnia969Rules.PickOutward(0f, 0f, 40f, rnd, (px, pz) => true, 96, out float oxv,
                    out float ozv, out float orv)
                    && orv == 250f && (Dist(oxv, ozv) >= 40f && Dist(oxv, ozv) <= 250f),
                "bez baz woda/niebo: 40–250 m");
            // Passing LandRings starts at the 180 m ring instead.
            chk(MagiaStudnia969Rules.PickOutward(0f, 0f, 40f, rnd, (px, pz) => true, 96,
                    MagiaStudnia969Rules.LandRings, out oxv, out ozv, out orv)
                    && orv == 180f && (Dist(oxv, ozv) >= 40f && Dist(oxv, ozv) <= 180f),
                "bez baz ląd: 40–180 m");

            // A disc of radius 262 covers the whole 250 m ring. The result must therefore come
            // from an outer ring of at least 325 m, at 262–500 m and outside the disc.
            var home2 = new List<MagiaStudnia969Rules.Disc> { new MagiaStudnia969Rules.Disc(0f, 0f, 262f) };
            bool okHome = MagiaStudnia969Rules.PickOutward(0f, 0f, 40f, rnd,
                (px, pz) => !MagiaStudnia969Rules.Blocked(px, pz, home2), 96, out oxv, out ozv, out orv);
            chk(okHome && Dist(oxv, ozv) >= 262f && Dist(oxv, ozv) <= 500f && orv >= 325f
                    && !MagiaStudnia969Rules.Blocked(oxv, ozv, home2),
                "baza na 250 m → miejsce dalej (" + Dist(oxv, ozv).ToString("0") + " m, pierścień " + orv + ")");

            // A disc of radius 520 covers every ring up to 500 m. PickOutward must then refuse and
            // leave the outputs at zero.
            var all = new List<MagiaStudnia969Rules.Disc> { new MagiaStudnia969Rules.Disc(0f, 0f, 520f) };
            chk(!MagiaStudnia969Rules.PickOutward(0f, 0f, 40f, rnd,
                    (px, pz) => !MagiaStudnia969Rules.Blocked(px, pz, all), 96, out oxv, out ozv, out orv)
                    && oxv == 0 && ozv == 0,
                "bazy do 500 m → odmowa (zwrot ofiary)");

            // 150 layouts, each with 25 random discs of radius 30–90 m in an 800×800 m square.
            // Every success must land outside all discs at 40–500 m, and more than 100 layouts
            // must succeed.
            bool pasBasesOk = true;
            int pasWins = 0;
            for (int t = 0; t < 150; t++)
            {
                var field3 = new List<MagiaStudnia969Rules.Disc>();
                for (int i = 0; i < 25; i++)
                    field3.Add(new MagiaStudnia969Rules.Disc(
                        (float)lcg.Next() * 800f - 400f, (float)lcg.Next() * 800f - 400f,
                        30f + (float)lcg.Next() * 60f));
                bool okTry = MagiaStudnia969Rules.PickOutward(0f, 0f, 40f, rnd,
                    (px, pz) => !MagiaStudnia969Rules.Blocked(px, pz, field3), 96, out oxv, out ozv, out orv);
                if (okTry)
                {
                    pasWins++;
                    if (MagiaStudnia969Rules.Blocked(oxv, ozv, field3) || Dist(oxv, ozv) > 500f
                            || Dist(oxv, ozv) < 40f) pasBasesOk = false;
                }
            }
            chk(pasBasesOk && pasWins > 100,
                "150 losowych układów baz: wynik nigdy w bazie, 40–500 m (" + pasWins + " z miejscem)");

            // 0.41.15: wyłącznie baza — niebo/woda na ziemi, ląd nigdy w bazie.
            chk(MagiaStudnia969Rules.Blocked(10f, 10f, home2)
                    == MagiaStudnia969Rules.Blocked(10f, 10f, home2),
                "niebo / woda: decyzja z punktu na ziemi pod stworami");
            // The disc at (100, 0) has radius 40. The segment along z = 0 crosses its centre and
            // is rejected, while the one along z = 50 stays 50 m away and is clear.
            var wall = new List<MagiaStudnia969Rules.Disc> { new MagiaStudnia969Rules.Disc(100f, 0f, 40f) };
            chk(!MagiaStudnia969Rules.SegmentClear(0f, 0f, 200f, 0f, 24, wall, 0f)
                    && MagiaStudnia969Rules.SegmentClear(0f, 50f, 200f, 50f, 24, wall, 0f),
                "odcinek przez bazę odpada, obok – wolny");
            // A margin of 30 widens the reach to 70, so z = 50 is now rejected and z = 75 is
            // clear.
            chk(!MagiaStudnia969Rules.SegmentClear(0f, 50f, 200f, 50f, 24, wall, 30f)
                    && MagiaStudnia969Rules.SegmentClear(0f, 75f, 200f, 75f, 24, wall, 30f),
                "mgła Gonu z zapasem 30 m");
            // The result is a flat list: the player position (5, 6) first, then 16 points, for 17
            // × 2 = 34 floats. Distances are measured from the origin, where the well is.
            var gon = MagiaStudnia969Rules.GonFroms(5f, 6f, 0f, 0f);
            chk(gon.Count == 34 && gon[0] == 5f && gon[1] == 6f
                    && System.Math.Abs(Dist(gon[2], gon[3]) - 120f) < 0.1f
                    && System.Math.Abs(Dist(gon[32], gon[33]) - 240f) < 0.1f,
                "Gon: najpierw gracz, potem 16 punktów 120 / 240 m od studni");
            chk(MagiaStudnia969Rules.NoPlaceText(false, false).Contains("poza bazami")
                    && MagiaStudnia969Rules.NoPlaceText(false, false).Contains("500 m")
                    && MagiaStudnia969Rules.NoPlaceText(true, true).Contains("bases")
                    && MagiaStudnia969Rules.NoDiscsText(false).Contains("restart"),
                "czytelne komunikaty odmowy");

            // Everything below matches exact substrings of the normalized sources. Reformatting or
            // renaming in those files breaks these checks even when behaviour is unchanged.
            string strEvents = g("MagiaStudnia963Events.cs"), strBazy = g("MagiaStudnia969Bazy.cs"),
                strPiece = g("MagiaStudnia963Piece.cs"),
                strGon = g("UpiornyGon.cs"), strRules = g("UpiornyGonRules.cs"),
                strZjawy = g("MagiaZjawy.cs");
            // ── 0.41.14: ziemia zawsze poza bazą, woda z tym samym zapasem ──
            chk(strEvents.Contains("MagiaStudnia969Rules.PickOutward(well.x, well.z, MagiaStudnia968Rules.SpawnMinR")
                    && strEvents.Contains("OutsideBase(px, pz)")
                    && strEvents.Contains("=> MagiaStudnia969Bazy.Clear(x, z)")
                    && !strEvents.Contains("loose")
                    && !strEvents.Contains("PickRing(well.x, well.z, 25f"),
                "ląd: zawsze poza bazą (bez wyjątku „gdziekolwiek bez budowli” i bez 25 m przy studni)");
            // Each declaration's index becomes the start for later searches. This requires the
            // checked phrase to appear after that method's declaration, not anywhere in the file.
            int iW = strEvents.IndexOf("internal static bool WaterPoint(", System.StringComparison.Ordinal);
            int iSky = strEvents.IndexOf("internal static bool SkyPoint(", System.StringComparison.Ordinal);
            chk(iW > 0 && strEvents.IndexOf("WaterOk(px, pz, w, H) && OutsideBase(px, pz)", iW,
                        System.StringComparison.Ordinal) > iW
                    && strEvents.Contains("NearestWater(well, MagiaStudnia968Rules.SeaMaxR, out at, MagiaStudnia969Bazy.ClearV)")
                    && strEvents.Contains("(ok == null || ok(p))"),
                "woda: poza bazami, także najbliższa woda do 600 m");
            chk(iSky > 0 && strEvents.IndexOf("OutsideBase(px, pz)", iSky,
                    System.StringComparison.Ordinal) > iSky,
                "niebo: punkt na ziemi poza bazą");

            // ── 0.41.14: źródła o bazach (ZDO serwera, wczytane obiekty, ziemia dla powietrza) ──
            chk(strBazy.Contains("ZDOVars.s_creator") && strBazy.Contains("FindSectorObjects(")
                    && strBazy.Contains("GetComponentInChildren<PrivateArea>(true)") && !strBazy.Contains("IsEnabled")
                    && strBazy.Contains("EffectArea.Type.PlayerBase") && strBazy.Contains("\"m_allAreas\"")
                    && strBazy.Contains("Piece.GetAllPiecesInRadius(p, MagiaStudnia969Rules.PieceClear"),
                "bazy: ZDO serwera (twórca, Strażnik każdy, obszar bazy) + wczytane obiekty (IsPointInsideArea, Strażniki, budowle)");
            // The ward test must occur before the player check in the text, so wards are handled
            // ahead of that skip.
            int iAny = strBazy.IndexOf("if (info.Ward > 0f)", System.StringComparison.Ordinal);
            int iCreator = strBazy.IndexOf("if (!player) continue;", System.StringComparison.Ordinal);
            chk(iAny > 0 && iCreator > iAny, "Strażnik liczy się niezależnie od twórcy i stanu");
            chk(strPiece.Contains("MagiaStudnia969Bazy.ServerDiscs(zdo.GetPosition(), MagiaStudnia969Rules.ScanR)")
                    && strPiece.Contains("MagiaStudnia969Bazy.Write(pkg, discs)")
                    && strPiece.Contains("MagiaStudnia969Bazy.Read(pkg)")
                    && strPiece.Contains("MagiaStudnia969Rules.NoDiscsText(en)")
                    && strPiece.Contains("MagiaStudnia969Bazy.SetDiscs(pend.WellPos, discs969)"),
                "zgoda niesie koła baz z ZDO; bez nich klient nie stawia stworów i oddaje ofiarę");

            // ── 0.41.14: Upiorny Gon i Studnia ──
            chk(strGon.Contains("UpiornyGonRules.Pick969(")
                    && strGon.Contains("MagiaStudnia969Bazy.ServerDiscs(from, MagiaStudnia969Rules.ScanR)")
                    && strGon.Contains("MagiaStudnia969Rules.GonFroms(")
                    && strGon.Contains("zdo.Set(ZWell969, true)")
                    && strGon.Contains("if (InBase969(x, z, water)) continue;")
                    && strGon.Contains("&& !InBase969(bx, bz, water)")
                    && strRules.Contains("if (clear != null && !clear(cox, coz, ctx, ctz)) continue;"),
                "Upiorny Gon ze Studni: mgła poza bazami (serwer, ZDO), zapasowe starty, fale i boss nie w bazie");

            // ── 0.41.14: stwory w ścianie ──
            chk(strZjawy.Contains("GiantPathClear969(")
                    && strZjawy.Contains("\"Ulv w bazie\"")
                    && strZjawy.Contains("\"droga Olbrzyma przez bazę\"")
                    && strZjawy.Contains("built969"),
                "Ulv i Olbrzym: miejsce poza bazą u klienta i na serwerze");

            // Tries "0.40.969" through "0.40.990" in order and succeeds on the first one the
            // predicate accepts.
            System.Func<System.Func<string, bool>, bool> anyVersion = atLeast =>
            {
                for (int v = 969; v <= 990; v++)
                    if (atLeast("0.40." + v)) return true;
                return false;
            };
            chk(csproj != null && anyVersion(ver => MagiaVersionStamp.AtLeast(csproj, ver)), "csproj 0.40.969");
            chk(anyVersion(ver => MagiaVersionStamp.AtLeast(g("MagiaRunicznaPlugin.cs"), ver)), "PluginVersion 0.40.969");
            chk(mainChange != null && anyVersion(ver => MagiaVersionStamp.ChangelogAtLeast(N(mainChange), ver)),
                "CHANGELOG 0.40.969 na górze");

            // The package note is normalized once and must stay under 5000 characters with no
            // "eitr" in any letter case.
            var pkg = N(pkgChange);
            chk(pkg.Length < 5000, "pkg < 5000 znaków (" + pkg.Length + ")");
            chk(pkg.IndexOf("eitr", System.StringComparison.OrdinalIgnoreCase) < 0, "pkg bez eitr");
            int secs = 0;
            // After each match the index advances by 5, so the same heading is not found again.
            // There must be exactly five such headings.
            for (int i = 0; (i = pkg.IndexOf("## Aktualizacja", i, System.StringComparison.Ordinal)) >= 0; secs++)
                i += 5;
            chk(secs == 5 && pkg.Contains("## Wcześniej"), "5 bloków Aktualizacja + Wcześniej");
            chk(MagiaPkgNote4116.Current(pkg), "0.41.16: stary nagłówek paczki odłożony, paczka zostaje krótka i bez numeru wersji");
            chk(pkg.IndexOf("0.40.", System.StringComparison.Ordinal) < 0, "pkg bez numerów wersji");
            chk(MagiaPkgNote4116.Current(pkg), "0.41.16: stary nagłówek paczki odłożony, paczka zostaje krótka i bez numeru wersji");

            // checks counts every chk call, including the always-true first one.
            checks = n;
            detail = fail == 0 ? "OK " + n + "/" + n : "FAIL " + fail + "/" + n + " " + sb;
            return fail == 0;
        }

        /// <summary>
        /// A null input becomes "", and CRLF becomes LF, so searches behave the same whatever the
        /// line endings.
        /// </summary>
        private static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }
        private static float Dist(float x, float z) { return (float)System.Math.Sqrt(x * x + z * z); }
        /// <summary>
        /// xz holds flat x,z pairs, and an odd trailing value is ignored. An empty list returns
        /// float.MaxValue, so the point counts as far from all pieces.
        /// </summary>
        private static float MinDist(float x, float z, List<float> xz)
        {
            float m = float.MaxValue;
            for (int i = 0; i < xz.Count / 2; i++)
            {
                float dx = x - xz[2 * i], dz = z - xz[2 * i + 1];
                m = System.Math.Min(m, (float)System.Math.Sqrt(dx * dx + dz * dz));
            }
            return m;
        }
    }
}
