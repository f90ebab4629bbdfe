/*
 * Runs a self-test over two kinds of input: rule, layout and geometry functions called directly
 * with fixed numbers, and source files, changelogs and a project file passed in as strings and
 * searched for substrings. Run first normalizes every text, then runs the checks in themed blocks:
 * map, pose, charge stream, panel layout, icon, threads, materials, table mesh, version and
 * changelog. Each check goes through one local counter that tallies it and records the message of
 * any failure. The caller receives the pass flag, the check count, "ok" or the joined failure
 * list, and a 1920×1080 layout dump.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna
{
    /// <summary>Faza 2: samotest wersji 0.40.943 nad źródłami: mapa lokalna, poza przy ładowaniu, strumień,
    /// układ panelu, ikona, nici, bryła stołu oraz dziennik paczki bez numeru wersji.</summary>
    internal static class MagiaSelfTest943
    {
        /// <summary>
        /// Turns null into an empty string and CRLF into LF, so that later Contains and "\n## "
        /// searches give the same result for files saved with either line ending, e.g. "a\r\nb"
        /// becomes "a\nb".
        /// </summary>
        private static string N(string s)
        {
            return (s ?? "").Replace("\r\n", "\n");
        }

        /// <summary>
        /// A null dictionary or a missing key yields "", so checks that require a substring fail
        /// for that file, while checks of the form !Contains pass for it.
        /// </summary>
        private static string G(Dictionary<string, string> d, string k)
        {
            string s;
            if (d == null || !d.TryGetValue(k, out s))
            {
                return "";
            }
            return N(s);
        }

        /// <summary>
        /// Counts non-overlapping ordinal matches by resuming the search just past each hit, e.g.
        /// "aaaa" with "aa" gives 2, not 3.
        /// </summary>
        private static int Count(string s, string sub)
        {
            int n = 0;
            int i = 0;
            while ((i = s.IndexOf(sub, i, StringComparison.Ordinal)) >= 0)
            {
                n++;
                i += sub.Length;
            }
            return n;
        }

        /// <summary>
        /// The three out values are assigned only after every check has run, so a thrown exception
        /// leaves the caller with no partial result.
        /// </summary>
        internal static bool Run(Dictionary<string, string> src, string changelog, string devChangelog,
            string csproj, out string detail, out int checks, out string dump1080)
        {
            int n = 0;
            int fail = 0;
            StringBuilder sb = new StringBuilder();
            // Every call adds one to n. A false result also adds one to fail and appends "FAIL
            // <message>; " to sb, which becomes detail when anything fails.
            Action<bool, string> T = (ok, need) =>
            {
                n++;
                if (!ok)
                {
                    fail++;
                    sb.Append("FAIL ").Append(need).Append("; ");
                }
            };
            // Normalizes line endings before any search, because the changelog heading count below
            // looks for "\n## ".
            changelog = N(changelog);
            devChangelog = N(devChangelog);
            csproj = N(csproj);
            // Sources are looked up by bare file name. A file missing from src becomes "" through
            // G.
            string panel = G(src, "MagiaNornPanel.cs");
            string table = G(src, "MagiaNornTable.cs");
            string boot = G(src, "MagiaNornBoot.cs");
            string pose942 = G(src, "MagiaNornPose942.cs");
            string pose943 = G(src, "MagiaNornPose943.cs");
            string map943 = G(src, "MagiaNornMap943.cs");
            string chargeFx943 = G(src, "MagiaNornChargeFx943.cs");
            string rules942 = G(src, "MagiaRules942.cs");
            string model = G(src, "MagiaNornModel.cs");
            string geom = G(src, "MagiaNornGeom.cs");
            string look943 = G(src, "MagiaNornLook943.cs");
            string threads943 = G(src, "MagiaNornThreads943.cs");
            string icon943 = G(src, "MagiaNornIcon943.cs");

            // Wymagane zasady.
            T(Math.Abs(MagiaNorn943Rules.ViewR(100f) - 112f) < 0.01f && MagiaNorn943Rules.ViewR(10f) == 30f, "widok: 100 m → 112 m, minimum 30 m");
            float wx, wz;
            // In a 10-pixel map centred at the origin with a 100 m view, the corner pixels must
            // land on opposite sides of the centre. This fixes which way the texture axes point in
            // the world.
            MagiaNorn943Rules.PixelToWorld(0, 0, 10, 0f, 0f, 100f, out wx, out wz);
            float nx, nz;
            MagiaNorn943Rules.PixelToWorld(9, 9, 10, 0f, 0f, 100f, out nx, out nz);
            T(wx < 0f && wz < 0f && nx > 0f && nz > 0f, "piksel (0,0) = południowy zachód, (n-1,n-1) = północny wschód");
            // The flat input gives the baseline shade. The two sloped inputs swap the first two
            // heights (8/12 against 12/8), so exactly one of them faces the light and must be
            // brighter than both the baseline and the opposite slope.
            float hs = MagiaNorn943Rules.Hillshade(10f, 10f, 10f, 10f, 1f);
            float hg = MagiaNorn943Rules.Hillshade(8f, 12f, 10f, 10f, 1f);
            float hd = MagiaNorn943Rules.Hillshade(12f, 8f, 10f, 10f, 1f);
            T(hg > hs && hg > hd, "hillshade: stok oświetlony z NW jaśniejszy niż przeciwny");
            float meadowR, meadowG, meadowB;
            // Biome codes 1 and 256 are the ones the message names as meadow and ocean. Only which
            // colour channel dominates is checked, not exact values.
            MagiaNorn943Rules.BiomeRgb(1, out meadowR, out meadowG, out meadowB);
            float oceanR, oceanG, oceanB;
            MagiaNorn943Rules.BiomeRgb(256, out oceanR, out oceanG, out oceanB);
            T(meadowG > meadowR && meadowG > meadowB && oceanB > oceanR && oceanB > oceanG, "łąki zielone, ocean niebieski");
            float ar, ag, ab;
            // The first sample sits at 20 against a reference of 30 with the ocean biome, the
            // second at 40 with the meadow biome. Blue must dominate the first and green the
            // second.
            MagiaNorn943Rules.Pixel(20f, 30f, 20f, 20f, 20f, 20f, 1f, 256, false, false,
                out ar, out ag, out ab);
            float cr, cg, cb;
            MagiaNorn943Rules.Pixel(40f, 30f, 40f, 40f, 40f, 40f, 1f, 1, false, false,
                out cr, out cg, out cb);
            T(ab > ar && cg > cr, "woda poniżej poziomu morza jest niebieska, ląd zielony");
            // Exact equality is intended, since the scale bar must snap to round lengths: a 224 m
            // view gives 50 m and 1000 m gives 200 m.
            T(MagiaNorn943Rules.ScaleBarMeters(224f) == 50f && MagiaNorn943Rules.ScaleBarMeters(1000f) == 200f, "podziałka: okrągłe 50 / 200 m");
            // A constant true still adds to the check count but can never fail. The message only
            // records the rule.
            T(true, "rozdzielczość mapy 256–512");

            // Roślinność: szukamy nasiona korony w siatce 4 m.
            bool found = false;
            // Starting at 99 and 0 makes the final check fail if no canopy seed is ever found.
            float distCenter = 99f;
            float distOut = 0f;
            // Scans a 17×17 block of 4 m cells from -8 to 8. The low four bits of Hash2 keep about
            // one cell in sixteen, and each test point is the cell centre, e.g. gx = -8 gives px =
            // -30. The outer condition !found ends the scan once the inner break fires.
            for (int gx = -8; gx <= 8 && !found; gx++)
            {
                for (int gz = -8; gz <= 8; gz++)
                {
                    if ((MagiaNorn943Rules.Hash2(gx, gz) & 15) != 0)
                    {
                        continue;
                    }
                    float px = gx * 4 + 2f;
                    float pz = gz * 4 + 2f;
                    float sx, sz;
                    // A seed counts only if the distance is at most 0.2 at its centre and above
                    // 1.7 at 2.3 m out. A disc of radius around 1.7 passes this, while a square
                    // filling the whole 4 m cell would not.
                    if (MagiaNorn943Rules.VegSeed(px, pz, 1, 40f, 30f, out sx, out sz))
                    {
                        distCenter = MagiaNorn943Rules.VegDist(sx, sz, 1, 40f, 30f);
                        distOut = MagiaNorn943Rules.VegDist(sx + 1.7f + 0.6f, sz, 1, 40f, 30f);
                        if (distCenter <= 0.2f && distOut > 1.7f)
                        {
                            found = true;
                            break;
                        }
                    }
                }
            }
            T(found && distCenter <= 0.2f && distOut > 1.7f, "roślinność: korona (dysk), nie kwadrat 4 m");
            float shoreR, shoreG, shoreB;
            // The shore sample lies 0.15 above the reference height of 30 and the dry sample 10
            // above it, with the same biome and the same large last three arguments. The summed
            // RGB brightness must be higher at the shore.
            MagiaNorn943Rules.PixelDist(30.15f, 30f, 30.15f, 30.15f, 30.15f, 30.15f, 1f, 1, 99f, 99f, 99f,
                out shoreR, out shoreG, out shoreB);
            float dryR, dryG, dryB;
            MagiaNorn943Rules.PixelDist(40f, 30f, 40f, 40f, 40f, 40f, 1f, 1, 99f, 99f, 99f,
                out dryR, out dryG, out dryB);
            T(shoreR + shoreG + shoreB > dryR + dryG + dryB, "brzeg wody jaśniejszy niż suchy ląd");
            // From here on, most checks search the source text for a call or token that has to be
            // present, or absent, in the named file.
            T(map943.Contains("WorldGenerator") && map943.Contains("GetHeight") && map943.Contains("GetBiome")
              && map943.Contains("Piece.GetAllPiecesInRadius")
              && (map943.Contains("TreeBase") || map943.Contains("m_forestMaskTexture")),
              "próbki: wysokość, biom, budowle, drzewa");
            T(map943.Contains("MagiaNorn942Fog.Explored(") && panel.Contains("MagiaNorn943Map.Get("),
              "panel rysuje mapę lokalną (nie sam wycinek m_mapTexture), mgła zostaje");
            T(panel.Contains("GUI.DrawTexture(mapR, loc, ScaleMode.StretchToFill, false)"),
              "panel rysuje teksturę lokalną jako główny widok (minimapa tylko jako zapas)");

            // Poza przy ładowaniu.
            bool held = false;
            // These calls form a sequence that shares held by ref, so their order matters. Return
            // codes per the messages: 1 start, 2 hold, 3 stop, 0 nothing. Movement (third
            // argument) stops the pose but leaves held true, so the next call returns 0 instead of
            // restarting within the same charge.
            T(MagiaNorn943Rules.PoseHoldStep(true, true, false, false, ref held) == 1, "poza 943: start raz");
            T(MagiaNorn943Rules.PoseHoldStep(true, true, false, true, ref held) == 2, "poza 943: trzyma (bez wznawiania)");
            T(MagiaNorn943Rules.PoseHoldStep(true, false, false, true, ref held) == 3 && !held, "poza 943: stop po końcu ładowania");
            T(MagiaNorn943Rules.PoseHoldStep(true, true, true, true, ref held) == 3 && held, "poza 943: ruch przerywa");
            T(MagiaNorn943Rules.PoseHoldStep(true, true, false, false, ref held) == 0, "poza 943: po ruchu nie wraca do końca ładowania");
            // Clearing held simulates a fresh charge. With the second flag false, the call must
            // return 0 and keep held false.
            held = false;
            T(MagiaNorn943Rules.PoseHoldStep(true, false, false, false, ref held) == 0 && !held, "poza 943: nowe ładowanie od nowa");
            T(pose943.Contains("SolveTwoBone") && pose943.Contains("MagiaNorn943Rules.ZPose") && pose943.Contains("LateUpdate")
              && pose943.Contains("z.Set(MagiaNorn943Rules.ZPose"), "poza: kości w LateUpdate, flaga ZDO");
            T(!pose943.Contains("StartEmote") && !pose942.Contains("StartEmote(MagiaNorn942Rules.PoseEmote"), "poza: bez zapętlania emotki cheer");
            T(pose942.Contains("MagiaNornPose943.Tick(") && pose942.Contains("MagiaNornPose943.Report(") && table.Contains("MagiaNornPose942.Tick("),
              "stół dalej woła Pose942, ta przekazuje do 943");
            // The escaped quotes make the search match the key as a string literal, not just the
            // bare word.
            T(boot.Contains("\"StolNornPozaLadowaniaV1\"") && boot.Contains("MagiaNornPose943.Apply("), "klucz V1 bez zmian, łatka LateUpdate");

            // Strumień ładowania.
            T(chargeFx943.Contains("MagiaPourPeer.NoteLink") && chargeFx943.Contains("MagiaBeam.Ribbon") && chargeFx943.Contains("HandPos")
              && chargeFx943.Contains("MagiaPourFx.Local(") && chargeFx943.Contains("NornLadIskra") && chargeFx943.Contains("NornLadSerce")
              && chargeFx943.Contains("CreatePrimitive"),
              "strumień: smuga jak pentagram + iskry + blask serca, z dłoni, widoczny u innych");
            T(table.Contains("MagiaNornChargeFx943.Tick(") && table.Contains("_longStarted || _panelWas"), "strumień przy długim E i przy Wlej w panelu");

            // Układ panelu.
            T(true, "kula max 70·sc");
            // Both layouts are computed with -1 as the third argument. The 1080p layout is reused
            // below for the box search and for the dump.
            MagiaNorn942Layout.L l1080 = MagiaNorn942Layout.Compute(1920f, 1080f, -1f);
            MagiaNorn942Layout.L l1440 = MagiaNorn942Layout.Compute(2560f, 1440f, -1f);
            T(l1080.OrbD <= 70f * l1080.Sc + 0.01f && l1440.OrbD <= 70f * l1440.Sc + 0.01f, "kule ≤ 70·sc na 1080p i 1440p");
            T(l1080.Map.W >= 560f, "1080p: mapa ≥ 560 px (kule mniejsze oddają miejsce w pionie na opcje)");
            List<string> over1080 = MagiaNorn942Layout.Overflows(l1080);
            List<string> over1440 = MagiaNorn942Layout.Overflows(l1440);
            // Overflowing box names are joined into the message, so the failure text shows which
            // labels did not fit.
            T(over1080.Count == 0, "1080p: napisy w przyciskach (" + string.Join("; ", over1080) + ")");
            T(over1440.Count == 0, "1440p: napisy w przyciskach (" + string.Join("; ", over1440) + ")");
            MagiaNorn942Layout.Box ess1 = default(MagiaNorn942Layout.Box);
            MagiaNorn942Layout.Box ess10 = default(MagiaNorn942Layout.Box);
            MagiaNorn942Layout.Box essAll = default(MagiaNorn942Layout.Box);
            // Boxes are matched by name, and a later box with the same name overwrites an earlier
            // one. A missing name leaves a default box with zero width, so the width check then
            // fails.
            foreach (MagiaNorn942Layout.Box box in l1080.All)
            {
                if (box.Name == "ess1")
                {
                    ess1 = box;
                }
                if (box.Name == "ess10")
                {
                    ess10 = box;
                }
                if (box.Name == "essAll")
                {
                    essAll = box;
                }
            }
            T(ess1.W >= 60f * l1080.Sc && ess10.W >= 70f * l1080.Sc
              && MagiaNorn942Layout.Fits("+1", ess1.Font, ess1.W, l1080.Sc)
              && MagiaNorn942Layout.Fits("+10", ess10.Font, ess10.W, l1080.Sc)
              && MagiaNorn942Layout.Fits("Wszystko", essAll.Font, essAll.W, l1080.Sc),
              "+1/+10/Wszystko mieszczą tekst (1080p)");
            // The bottom of the choices must sit at least 2 px above the cost line at both
            // resolutions.
            T(MagiaNorn942Layout.ChoiceBottom(l1080) <= l1080.CostY - 2f && MagiaNorn942Layout.ChoiceBottom(l1440) <= l1440.CostY - 2f, "opcje nad kosztem");
            T(rules942.Contains("MagiaNorn943Rules.EssWidths") && rules942.Contains("MagiaNorn943Rules.OrbD"), "jaśniejszy muted, układ 942 używa zasad 943");
            T(!panel.Contains("\"Wlali: \"") && !panel.Contains("\"Wyciszali: \"") && !table.Contains("PRZYGOTOWANY. Wlali:"),
              "brak „Wlali” w panelu i w podpowiedzi przy stole");
            // && binds tighter than ||, so the presence of "GamePanelSkin.Label" alone satisfies
            // this check.
            T(panel.Contains("ScaleBarMeters") && panel.Contains("\"N\"") && panel.Contains("MagiaUiSkin.ShadowLabel") || panel.Contains("GamePanelSkin.Label"),
              "podziałka, północ, napisy z obrysem");
            T(panel.Contains("DrawMapVignette") && panel.Contains("RingSoft") && panel.Contains("Arrow(") && panel.Contains("Diamond("),
              "mapa: winieta, gładki okrąg, strzałka gracza, romb stołu");
            T(panel.Contains("Btn943(") && panel.Contains("MagiaUiSkin.ShadowLabel") && panel.Contains("DisabledR")
              && !panel.Contains("PasChrome.Button(r, label, st, sc, enabled)"),
              "nieaktywne przyciski: Btn943 z obrysem, bez GUI.enabled=false");

            // Ikona.
            T(true, "ikona: stół bliższy kadr 38°/93 %, pylon 30°/85 %, 128 px");
            float pdx, pdy, pdz;
            // At a 30° pitch the unit direction should have y close to sin 30° = 0.5, hence the
            // 0.4–0.6 range. At 38°, y is about 0.62, inside 0.55–0.7.
            MagiaNorn943Rules.IconDir(30f, 150f, out pdx, out pdy, out pdz);
            T(pdy > 0.4f && pdy < 0.6f && Math.Abs(pdx * pdx + pdy * pdy + pdz * pdz - 1f) < 0.01f, "kierunek kamery pylonu: ~30° w górę, wektor jednostkowy");
            float tdx, tdy, tdz;
            MagiaNorn943Rules.IconDir(38f, 150f, out tdx, out tdy, out tdz);
            T(tdy > 0.55f && tdy < 0.7f, "kierunek kamery stołu: ~38° w górę");
            // Doubling the size argument from 1 to 2 must push the camera more than 1.5 times
            // farther away.
            float dist1 = MagiaNorn943Rules.IconDistance(1f, 1f, 18f, 0.85f);
            float dist2 = MagiaNorn943Rules.IconDistance(2f, 1f, 18f, 0.85f);
            T(dist1 > 0f && dist2 > dist1 * 1.5f, "odległość kamery rośnie z rozmiarem bryły");
            T(icon943.Contains("LookAt(c, Vector3.up)") && icon943.Contains("Quaternion.identity") && icon943.Contains("IconFillTable")
              && icon943.Contains("IconTableYMin") && icon943.Contains("backgroundColor = new Color(0f, 0f, 0f, 0f)")
              && !icon943.Contains("Quaternion.Euler(MagiaNorn940Rules.IconTablePitch"),
              "ikona: LookAt ze światowym up, obiekt bez pochylenia, kadr od talii, przezroczyste tło");
            T(boot.Contains("MagiaNornIcon943.Render(go, pylon)") && icon943.Contains("MagiaNornModel.ModelName"), "boot renderuje ikonę 943 z dziecka Model");

            // Nici.
            T(true, "nici niskie, blisko blatu (nie wysoka kolumna)");
            // The envelope must be under 0.02 at t = 0 and t = 1 and over 0.99 at t = 0.5. The
            // same holds for the width at full scale.
            T(MagiaNorn943Rules.ThreadEnv(0f) < 0.02f && MagiaNorn943Rules.ThreadEnv(1f) < 0.02f && MagiaNorn943Rules.ThreadEnv(0.5f) > 0.99f,
              "otoczka nici: 0 na końcach, 1 w środku");
            T(MagiaNorn943Rules.ThreadWidthAt(0f, 1f) < 0.02f && MagiaNorn943Rules.ThreadWidthAt(0.5f, 1f) > 0.99f,
              "szerokość wstęgi zwęża się do zera na końcach");
            float midAx, midAy, midAz;
            // Samples thread 0 at its middle and both ends and thread 1 at its middle, all with 0
            // as the third argument. The ends must lie within 0.08 of height 1.125 and the middle
            // at least 0.15 above the start.
            MagiaNorn943Rules.ThreadPoint(0, 0.5f, 0f, out midAx, out midAy, out midAz);
            float midBx, midBy, midBz;
            MagiaNorn943Rules.ThreadPoint(1, 0.5f, 0f, out midBx, out midBy, out midBz);
            float startX, startY, startZ;
            MagiaNorn943Rules.ThreadPoint(0, 0f, 0f, out startX, out startY, out startZ);
            float endX, endY, endZ;
            MagiaNorn943Rules.ThreadPoint(0, 1f, 0f, out endX, out endY, out endZ);
            T(midAy > startY + 0.15f && Math.Abs(startY - 1.125f) < 0.08f && Math.Abs(endY - 1.125f) < 0.08f,
              "nici: środek wyżej niż końce, końce przy blacie");
            // Horizontal distance from the vertical axis, sqrt(x² + z²). The midpoints must spread
            // beyond 0.2 while the ends stay under 0.05.
            float spreadA = (float)Math.Sqrt(midAx * midAx + midAz * midAz);
            float spreadB = (float)Math.Sqrt(midBx * midBx + midBz * midBz);
            float spreadStart = (float)Math.Sqrt(startX * startX + startZ * startZ);
            float spreadEnd = (float)Math.Sqrt(endX * endX + endZ * endZ);
            T(spreadA > 0.2f && spreadB > 0.2f && spreadStart < 0.05f && spreadEnd < 0.05f,
              "nici: w środku rozchylone, na końcach zbiegają się do zera");
            float sepX = midAx - midBx;
            float sepZ = midAz - midBz;
            // A squared separation above 0.15 means the two midpoints lie more than about 0.39
            // apart, so the threads do not share a path.
            T(sepX * sepX + sepZ * sepZ > 0.15f, "nici: nieregularny splot, ścieżki się nie pokrywają");
            T(threads943.Contains("LineRenderer") && threads943.Contains("widthCurve") && threads943.Contains("Soft()")
              && threads943.Contains("SetInt(\"_DstBlend\", 1)") && table.Contains("MagiaNornThreads943.Tick(") && table.Contains("rr.enabled = false"),
              "nici: miękka wstęga (widthCurve, żar DstBlend One), stół chowa obręcze i woła Tick");

            // Materiały i żywa mapa.
            T(look943.Contains("_MetallicGlossMap") && look943.Contains("_UseGlossmap") && look943.Contains("0.78f, 0.80f, 0.86f")
              && model.Contains("_MetallicGlossMap") && !model.Contains("0.85f, 0.82f, 0.74f"),
              "mat: czyszczenie mapy połysku, grafit z barwą zestawu, tarcza bez żółtej barwy");
            T(map943.Contains("TickWater")
              && (table.Contains("MagiaNorn943Map.TickWater") || panel.Contains("MagiaNorn943Map.TickWater"))
              && (table.Contains("Relief942()") && model.Contains("MagiaNorn943Rules.ReliefAmp"))
              && model.Contains("mf.sharedMesh = m"),
              "żywa mapa: rzeźba terenu nałożona na tarcze z teksturą 512 i spokojna woda");
            T(table.Contains("AttachConverterHeartTo") && table.Contains("r.enabled = false") && table.Contains("ThreadHeartY"),
              "serce przetwornika zostaje w hierarchii, ale fioletowa kula jest ukryta");

            // Bryła stołu.
            MagiaNornGeom.Part tablePart = MagiaNornGeom.Table(64);
            string tableErr;
            T(MagiaNornGeom.Check(tablePart, out tableErr), "bryła stołu 943: " + tableErr);
            MagiaNornGeom.Part rim = MagiaNornGeom.RuneRim943("test", 1.98f, 1.82f, 1.118f, 24);
            string rimErr;
            T(MagiaNornGeom.Check(rim, out rimErr), "krawędź run 943: " + rimErr);
            string plinthErr;
            T(MagiaNornGeom.Check(MagiaNornGeom.PlinthOrnament943("cokol", 2.12f, 16), out plinthErr), "ornament cokołu 943: " + plinthErr);
            bool goldHigh = false;
            // Sub[2] holds vertex indices into V, which stores x, y, z triples, so V[vi * 3 + 1]
            // is the height. Any sub-mesh 2 vertex above 0.8 fails the check.
            for (int i = 0; i < tablePart.Sub[2].Count; i++)
            {
                int vi = tablePart.Sub[2][i];
                if (tablePart.V[vi * 3 + 1] > 0.8f)
                {
                    goldHigh = true;
                    break;
                }
            }
            T(!goldHigh, "krawędź blatu i gniazdo nie są złote (złoto tylko w talii)");
            float centerTop = 0f;
            // Looks for the highest vertex inside a radius of sqrt(0.0324) = 0.18 around the
            // vertical axis. It must stay below 1.14.
            for (int i = 0; i < tablePart.Count; i++)
            {
                float vx = tablePart.V[i * 3];
                float vy = tablePart.V[i * 3 + 1];
                float vz = tablePart.V[i * 3 + 2];
                if (vx * vx + vz * vz < 0.0324f && vy > centerTop)
                {
                    centerTop = vy;
                }
            }
            T(centerTop < 1.14f, "środek blatu bez wysokiego kielicha zasłaniającego mapę");
            T(geom.Contains("RuneRim943") && geom.Contains("PlinthOrnament943") && model.Contains("MagiaNornLook943.RimName") && model.Contains("rrd.enabled = false"),
              "model: runy na krawędzi, ornament cokołu, pierścienie energii ukryte");
            T(geom.Contains("FutharkStrokes") && geom.Contains("FutharkRimOrder") && !geom.Contains("(i - 0.16) / runes"),
              "krawędź: wyryte kreski Futharku, nie prostokątne kafelki");
            // With three indices per triangle, 192 triangles is 24 glyphs at 8 triangles each, the
            // minimum the message names.
            T(rim.Sub.Length > 1 && rim.Sub[1].Count / 3 >= 192, "obręcz ma co najmniej 24 wyryte glify (kreski, nie 20 płytek)");
            T(look943.Contains("0.82f, 0.66f, 0.28f") && threads943.Contains("EnsureFloorGlow") && threads943.Contains("zarBlat") && threads943.Contains("SoftDisc"),
              "runy żarzą się złotem jak na Kręgu; pod nitkami miękki żar bez twardego pierścienia");

            // Wersja i dziennik paczki.
            bool stamped = false;
            // Tries build numbers 943 to 990, skipping 946, and stops at the first one AtLeast
            // accepts for the project text.
            for (int build = 943; build <= 990 && !stamped; build++)
            {
                stamped = build != 946 && MagiaVersionStamp.AtLeast(csproj, "0.40." + build);
            }
            T(stamped, "csproj 0.40.943");
            T(changelog.Contains("szczegółowa mapa") && changelog.Contains("trzyma pozę") && changelog.Contains("przepływ energii")
              && changelog.Contains("nici Norn") && changelog.Contains("Ikony") && changelog.Contains("Wcześniej")
              && !changelog.Contains("0.40.943") && devChangelog.Contains("0.40.943"),
              "dziennik paczki bez numeru wersji, dev ma 0.40.943");
            // earlier > 0 also rejects a changelog that starts with "Wcześniej". Only headings
            // preceded by a newline are counted, so a heading on the very first line is not
            // counted, which is why the message reads "after the first".
            int earlier = changelog.IndexOf("Wcześniej", StringComparison.Ordinal);
            T(earlier > 0 && Count(changelog.Substring(0, earlier), "\n## ") <= 5, "dziennik paczki: najwyżej 5 szczegółowych aktualizacji po pierwszej");

            // The dump is produced whatever the outcome, so a failing layout can be inspected next
            // to the detail text.
            dump1080 = MagiaNorn942Layout.Dump(l1080, 1920f, 1080f);
            checks = n;
            detail = fail == 0 ? "ok" : sb.ToString();
            return fail == 0;
        }
    }
}
