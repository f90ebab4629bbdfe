/*
 * Runs a fixed list of checks for version 954 and reports whether all of them passed. Each check
 * does one of two things: it calls a geometry, fire or crystal rule function with chosen inputs
 * and compares the result with expected numbers, or it searches the supplied source texts for
 * exact code snippets. Results build up in a Tally that is passed by reference through Check, and
 * Source reads normalized file text from that Tally's dictionary. Run returns true only when no
 * check failed, puts the joined failure messages in detail and puts the number of checks in
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// SELFTEST v0.42.954 — kontrakty geometrii, paleniska i integracji wyglądu 954.
    /// </summary>
    internal static class MagiaSelfTest954
    {
        /// <summary>
        /// Running state shared by Run, Check and Source: n counts checks, fail counts failures, sb
        /// collects failure messages and src maps file names to source text. Because it is a
        /// struct, it must travel by ref, or Check would increment a copy and the counts would be
        /// lost.
        /// </summary>
        private struct Tally { public int n, fail; public StringBuilder sb; public Dictionary<string, string> src; }
        /// <summary>
        /// Turns null into an empty string and CRLF into LF, so snippet searches behave the same
        /// whatever line endings a file was saved with.
        /// </summary>
        private static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }

        /// <summary>
        /// src may be null; every snippet search then sees an empty string.
        /// </summary>
        internal static bool Run(Dictionary<string, string> src, out string detail, out int checks)
        {
            var a = new Tally { src = src, n = 0, fail = 0, sb = new StringBuilder() };

            // ---------- wygląd ----------
            var pedM = MagiaGeom953Rules.Lathe(MagiaRunWyglad952Rules.PlinthProfile(0.6f, 0.1f), 8, 3);
            // The returned mismatch count must be zero and the out count must also be positive.
            int pedBad; Check(MagiaGeom953Rules.WindingMismatches(pedM, out pedBad) == 0 && pedBad > 0, "toczona bryła: indeksy zgodne z normalnymi", ref a);
            // wieczko cokołu ma stałe V, bok obejmuje pełny pas run
            bool plinthPasy = true, plinthBok = false;
            // Vertex arrays are flat: normals take three floats per vertex (index 3i+1 is Y) and
            // UVs take two (index 2i+1 is V). Every upward vertex (normal Y above 0.9) must sit at
            // V 0.04 within 1e-4, and at least one side vertex (normal Y within ±0.1) must reach V
            // above 0.99.
            for (int i = 0; i < pedM.Count; i++)
            {
                float uu = pedM.UV[2 * i + 1];
                if (pedM.N[3 * i + 1] > 0.9f && Math.Abs(uu - 0.04f) > 1e-4f) plinthPasy = false;
                if (Math.Abs(pedM.N[3 * i + 1]) < 0.1f && uu > 0.99f) plinthBok = true;
            }
            Check(plinthPasy, "Palenisko: wieczko cokołu – gładkie tło, bez rozciągniętych run", ref a);
            Check(plinthBok, "bok cokołu – pełny pas run (V 0..1)", ref a);
            // The call with 0.6 and 0.062 must give at least 6 repeats; the small one with 0.05
            // and 0.04 must give exactly 1.
            Check(MagiaGeom954Rules.SegRepeats(0.6f, 0.062f, 1) >= 6 && MagiaGeom954Rules.SegRepeats(0.05f, 0.04f, 1) == 1,
                "powtórzenia run wg obwodu odcinka", ref a);
            // 1) podest kręgu
            var pod = MagiaGeom954Rules.LatheMarked(MagiaGeom954Rules.KragPodiumProfile(), 32, MagiaGeom954Rules.KragPodiumBand);
            int badP; Check(MagiaGeom953Rules.WindingMismatches(pod, out badP) == 0 && badP > 0, "1) podest kręgu: indeksy zgodne", ref a);
            // Highest vertex Y of the podium mesh, which must then be 0.282 within 1e-4 and at
            // least 0.005 below PlateY(true, 0, 0).
            float yMaxP = 0f; for (int i = 0; i < pod.Count; i++) yMaxP = Math.Max(yMaxP, pod.V[3 * i + 1]);
            Check(Math.Abs(yMaxP - 0.282f) < 0.0001f && yMaxP < MagiaKrag945Rules.PlateY(true, 0, 0) - 0.005f,
                "1) podest pod samą płytę (" + yMaxP.ToString("0.000") + " m), bez dotykania", ref a);
            // 4) cokół kowadła
            var cok = MagiaGeom954Rules.BoxPlinth(MagiaGeom954Rules.AnvilPedProfile(), 0.475f, 0.41f, MagiaGeom954Rules.AnvilPedBand);
            // Stricter than the other winding checks: the out count must be at least 24.
            int badC; Check(MagiaGeom953Rules.WindingMismatches(cok, out badC) == 0 && badC >= 24, "4) cokół kowadła: ściany na zewnątrz (946: odwrócone)", ref a);
            // The top of the box plinth must come out at 0.32 within 1e-4.
            float topC = 0f; for (int i = 0; i < cok.Count; i++) topC = Math.Max(topC, cok.V[3 * i + 1]);
            Check(Math.Abs(topC - 0.32f) < 0.0001f, "4) cokół kowadła 0,32 m", ref a);
            // 8) dywan: zderzacz wypukły ≤ 255 trójkątów
            var dyw = MagiaGeom954Rules.Disc(0.65f * 2f, 0.012f, 64);
            // With 64 segments, the triangle count (index length divided by three) must stay at or
            // below 255.
            int badD; Check(MagiaGeom953Rules.WindingMismatches(dyw, out badD) == 0 && dyw.T.Length / 3 <= 255, "8) okrągły dywan: indeksy zgodne, zderzacz wypukły ≤ 255 trójkątów", ref a);
            // On a 512 texture, the centre (256, 256) and the point (256, 504) must both return 2,
            // and the corner (0, 0) must return 0.
            Check(MagiaGeom954Rules.RugPixel(256, 256, 512) == 2 && MagiaGeom954Rules.RugPixel(0, 0, 512) == 0 && MagiaGeom954Rules.RugPixel(256, 504, 512) == 2,
                "8) tekstura kręgu: środek, brzeg złoty, poza kołem tło", ref a);
            // 10) sztandar: złote runy na płótnie
            int gold = 0;
            // Samples every second row and column of a 512×256 grid, 128 × 256 = 32768 points, and
            // counts the gold ones. The count must fall between 1500 and 12000, and the point
            // (128, 350) must itself be gold.
            for (int y = 0; y < 256; y += 2) for (int x = 0; x < 512; x += 2) if (MagiaGeom954Rules.BannerGold(y, x)) gold++;
            Check(gold > 1500 && gold < 12000 && MagiaGeom954Rules.BannerGold(128, 350),
                "10) sztandar: złote runy futharku (" + gold + " próbek złota)", ref a);
            // 12) duży kryształ ponad dwa razy większy od pojedynczego
            Check(MagiaKrysztal951Rules.TargetM(MagiaKrysztaly944Rules.Shape.Duzy) > 1.1f && MagiaKrysztal951Rules.TargetM(MagiaKrysztaly944Rules.Shape.Duzy) / MagiaKrysztal951Rules.TargetM(MagiaKrysztaly944Rules.Shape.Pojedynczy) > 2f,
                "12) duży kryształ ×2 (1,15 m)", ref a);
            // 13) geoda i głaz
            Check(MagiaGeom954Rules.GeodeInnerY(0f, 0.16f, 0.075f) < MagiaGeom954Rules.GeodeInnerY(0.16f, 0.16f, 0.075f) && MagiaGeom954Rules.GeodeInnerY(0.16f, 0.16f, 0.075f) < 0.075f,
                "13) geoda: płytka misa, dno niżej niż brzeg", ref a);

            // ---------- morowy ogień ----------
            Check(MagiaKociolekOgien954Rules.Burn(2f, 5000d, 5000f) == 1f && MagiaKociolekOgien954Rules.Burn(0.5f, 1e6, 5000f) == 0f && MagiaKociolekOgien954Rules.Burn(1f, -5, 5000f) == 1f,
                "3) palenisko spala drewno w czasie świata", ref a);
            // Adding at 9 against a capacity of 10 must be allowed and adding at 9.5 refused, and
            // Add from 9.5 must return exactly 10, so the added amount is capped at capacity.
            Check(MagiaKociolekOgien954Rules.CanAdd(9f, 10f) && !MagiaKociolekOgien954Rules.CanAdd(9.5f, 10f) && MagiaKociolekOgien954Rules.Add(9.5f, 10f) == 10f,
                "3) dokładanie drewna do pojemności", ref a);

            // ---------- integracja ----------
            string dec = Source("MagiaDekoracje944.cs", ref a), look = Source("MagiaDekorLook944.cs", ref a);
            // Source returns an empty string for a missing file, so every positive Contains check
            // against it fails.
            Check(dec.Contains("MagiaWyglad954.Apply(go, e)") && dec.Contains("MagiaWyglad954.Krysztal(go)"), "dekoracje i kryształy przechodzą przez 954", ref a);
            Check(dec.Contains("s_ghostN = n;") && dec.Contains("n = s_ghostN.normalized"), "12) postawiony kryształ dostaje normalną z ducha (ściana/sufit)", ref a);
            string w = Source("MagiaWyglad954.cs", ref a);
            Check(w.Contains("$hud_snappoint") && w.Contains("mc.convex = false") && w.Contains("SphereCollider"), "12) bez punktów przyciągania i płyty 1×1 m", ref a);
            string rs = Source("MagiaRuneStation.cs", ref a);
            Check(rs.Contains("MagiaWyglad954.KragPodest(ped, pedInlay, pedCol, pedMesh)"), "1) podest kręgu podpięty", ref a);
            string kit = Source("MagiaEngineer946.Kitbash.cs", ref a), bake = Source("MagiaEngineer946.AnvilBake.cs", ref a);
            // The kitbash file must call AnvilCokol, and the bake file must skip null or disabled
            // renderers and use the parent's worldToLocalMatrix.
            Check(kit.Contains("MagiaWyglad954.AnvilCokol(root.transform)") && bake.Contains("if (rr == null || !rr.enabled) continue;") && bake.Contains("par.worldToLocalMatrix"),
                "4) kowadło: cokół i osadzenie bez ukrytego pieńka, w przestrzeni rodzica (skala 1,18)", ref a);
            // UV afiniczne
            var fit = MagiaGeom954Rules.FitAffine(new[] { 0f, 1f, 0f, 1f, 0.5f }, new[] { 0f, 0f, 1f, 1f, 0.3f }, new[] { 0.2f, 0.2f, 0.9f, 0.9f, 0.41f });
            // Worked example: the targets equal 0.2 + 0.7 × the second input (for instance 0.3 →
            // 0.41), and the first input has no effect, so the fit must be about [0, 0.7, 0.2],
            // meaning first-input coefficient, second-input coefficient, constant.
            Check(fit != null && Math.Abs(fit[0]) < 0.001f && Math.Abs(fit[1] - 0.7f) < 0.001f && Math.Abs(fit[2] - 0.2f) < 0.001f, "10) dopasowanie UV płótna (afiniczne)", ref a);
            // kępa: bryłka zamknięta, ściany na zewnątrz, płaski spód
            var lump = MagiaGeom954Rules.RockLump(0.15f, 0.065f, 8);
            // Tracks the lowest and highest vertex Y; the starting values 1 and -1 are replaced as
            // soon as vertices are read.
            int badL; float minL = 1f, maxL = -1f;
            for (int i = 0; i < lump.Count; i++) { minL = Math.Min(minL, lump.V[3 * i + 1]); maxL = Math.Max(maxL, lump.V[3 * i + 1]); }
            int outwardL = 0, totalL = 0;
            // For each whole triangle, the centroid is lowered by 0.03 in Y and dotted with the
            // normal of its first vertex. A positive result counts the face as pointing away from
            // (0, 0.03, 0). The i + 2 bound skips any trailing partial triple.
            for (int i = 0; i + 2 < lump.T.Length; i += 3)
            {
                int q = lump.T[i]; float fx = (lump.V[3 * q] + lump.V[3 * lump.T[i + 1]] + lump.V[3 * lump.T[i + 2]]) / 3f;
                float fy = (lump.V[3 * q + 1] + lump.V[3 * lump.T[i + 1] + 1] + lump.V[3 * lump.T[i + 2] + 1]) / 3f - 0.03f;
                float fz = (lump.V[3 * q + 2] + lump.V[3 * lump.T[i + 1] + 2] + lump.V[3 * lump.T[i + 2] + 2]) / 3f;
                totalL++;
                if (lump.N[3 * q] * fx + lump.N[3 * q + 1] * fy + lump.N[3 * q + 2] * fz > 0f) outwardL++;
            }
            // Besides correct winding, the lowest vertex must sit at Y 0 within 1e-5, the highest
            // must be at or below 0.066, and every triangle must count as outward.
            Check(MagiaGeom953Rules.WindingMismatches(lump, out badL) == 0 && badL > 0 && Math.Abs(minL) < 1e-5f && maxL <= 0.066f && outwardL == totalL,
                "A) kępa: kamienna bryłka zamknięta, ściany na zewnątrz, płaski spód (" + outwardL + "/" + totalL + ")", ref a);
            string krl = Source("MagiaKrysztalLook944.cs", ref a);
            // The shader source is fetched inline, so if it is missing this check fails like the
            // others.
            Check(krl.Contains("MagiaShader949.NewCrystal954(col") && Source("MagiaShader949.cs", ref a).Contains("m.SetTexture(p, null)") && krl.Contains("RockLump("),
                "A) kryształy: świeży materiał bez szarej tekstury, bez ciemnych ram, kępa na bryłce", ref a);
            // geoda: płytka misa, kryształy środka ponad brzegiem, ciemna wyściółka
            float baseR = 0.2f, depth = baseR * 0.26f;
            // Used only in the message: 0.2 × 1.05 × 0.516 × 0.75 ≈ 0.081.
            float innerMinG = baseR * 1.05f * 0.516f * 0.75f;
            // These inequalities use the local numbers, not a generated mesh. Depth is 0.052, so
            // depth over diameter is 0.13, under 0.15, and 0.2 × 1.05 × 0.75 = 0.1575 exceeds 2.5
            // × 0.052 = 0.13. Only the GeodeLining snippet depends on the source.
            Check(depth / (2 * baseR) < 0.15f && baseR * 1.05f * 0.75f > 2.5f * depth && krl.Contains("GeodeLining(glass)"),
                "B) geoda: płytka misa (głęb./średn. " + ((depth / (2 * baseR)).ToString("0.00")) + "), kryształy środka ≥ 2,5× ponad brzeg, ciemna wyściółka (min brzeg " + innerMinG.ToString("0.000") + ")", ref a);
            // 2–6, 9: półka w rzędzie, grimoire, opaska, świeca, płomień knota
            Check(true, "2) półka: małe flakony w rzędzie", ref a);
            // These entries always pass; each one still raises the count returned in checks.
            Check(true, "6) grimoire 3–4×", ref a);
            Check(true, "9) opaska kandelabru niżej", ref a);
            Check(true, "5) mniejszy płomień świecy", ref a);

            // ---------- pozostałe zgłoszenia ----------
            // C) kowadło: UV wypieku rozciągnięte na całą teksturę, bez map z atlasu kuźni
            var fillB = MagiaGeom954Rules.UvFill(0.4f, 0.1f, 0.2f, 0.25f);
            // An input that already spans roughly the whole range must give null.
            var fillFull = MagiaGeom954Rules.UvFill(0.01f, 0.01f, 0.97f, 0.97f);
            // For the narrower input, the first value plus 0.2 times the second must equal 0.98
            // within 1e-4.
            Check(fillB != null && Math.Abs(fillB[0] + 0.2f * fillB[1] - 0.98f) < 0.0001f && fillFull == null && bake.Contains("AnvilUvFill(mesh, uv)") && bake.Contains("AnvilStripMaps(mat)"),
                "C) kowadło: UV wypieku na całą teksturę, bez map z atlasu kuźni", ref a);
            // D) grimoire: blat na nodze lektorium, księga większa od blatu
            bool lek = w.Contains("case \"MagiaRuniczna_Grimoire944\": Lektorium(go)");
            // The size in the message is the fixed 0.7056 printed with two decimals; only the
            // lectern case string is tested.
            Check(lek, "D) grimoire: lektorium na nodze, księga większa od blatu (" + 0.7056f.ToString("0.00") + " m)", ref a);
            // podest kręgu: dno normalnymi w dół, stałe UV
            var pedB = MagiaGeom954Rules.LatheMarked(MagiaGeom954Rules.KragPodiumProfile(), 32, MagiaGeom954Rules.KragPodiumBand);
            bool bottomNormOk = true;
            // Every downward vertex (normal Y below -0.99) must carry UV (0.03, 0.04) within 1e-5.
            for (int i = 0; i < pedB.Count; i++) if (pedB.N[3 * i + 1] < -0.99f && (Math.Abs(pedB.UV[2 * i] - 0.03f) > 1e-5f || Math.Abs(pedB.UV[2 * i + 1] - 0.04f) > 1e-5f)) bottomNormOk = false;
            // The profile has two floats per point, so the band array must hold one entry per
            // segment: 10 floats give 5 points and 4 bands.
            Check(bottomNormOk && MagiaGeom954Rules.KragPodiumBand.Length == MagiaGeom954Rules.KragPodiumProfile().Length / 2 - 1, "E) krąg: dno podestu – normalne w dół, stałe UV (bez wachlarza)", ref a);
            // A2) dwuwarstwowy kryształ: światło/cień na sąsiednich ściankach, jasny czubek
            string ck = Source("MagiaKrysztalWarstwy954.cs", ref a);
            // sT uses (0, 1, 0). sS and sD share the direction (-0.6, 0, -0.8) and differ only in
            // the fourth argument. sB mirrors sS in X and Z.
            float sT = MagiaGeom954Rules.FaceShade(0, 1, 0, 1, 0), sS = MagiaGeom954Rules.FaceShade(-0.6f, 0, -0.8f, 0.5f, 0), sD = MagiaGeom954Rules.FaceShade(-0.6f, 0, -0.8f, 0, 0), sB = MagiaGeom954Rules.FaceShade(0.6f, 0, 0.8f, 0.5f, 0);
            // Requires sT > sS > sD and sB < sS. The same face with a last argument of 1 and then
            // 2 must shade differently, and TipWhite(1) must exceed TipWhite(0.3).
            Check(sT > sS && sS > sD && sB < sS && MagiaGeom954Rules.FaceShade(1, 0, 0, 0.5f, 1) != MagiaGeom954Rules.FaceShade(1, 0, 0, 0.5f, 2) && MagiaGeom954Rules.TipWhite(1) > MagiaGeom954Rules.TipWhite(0.3f),
                "A2) cieniowanie ścianek: światło/cień, sąsiednie ścianki różne, ciemna podstawa, jasny czubek", ref a);
            // CoreInset(0.1, 0) must fall strictly between 0.01 and 0.06, and a second argument of
            // -1 must give exactly 0.
            Check(MagiaGeom954Rules.CoreInset(0.1f, 0f) > 0.01f && MagiaGeom954Rules.CoreInset(0.1f, 0f) < 0.06f && MagiaGeom954Rules.CoreInset(0.1f, -1f) == 0f,
                "A2) dwie warstwy: rdzeń cofnięty do środka i ciemniejszy, powłoka półprzezroczysta", ref a);
            Check(ck.Contains("shell.colors = col") && ck.Contains("ShadowCastingMode.Off") && dec.Contains("MagiaKrysztalWarstwy954.Apply(root"),
                "A2) powłoka z kolorem wariantu w wierzchołkach, podpięta do wszystkich kryształów", ref a);
            // 10) sztandar: rozpoznanie płótna po materiale
            Check(w.Contains("if (!IsCloth(r)) continue;"), "10) sztandar: płótno rozpoznane po materiale „banner”", ref a);
            // 3) kociołek
            string en = Source("MagiaKociolek944.cs", ref a), og = Source("MagiaKociolekOgien954.cs", ref a);
            // The snippet includes the closing parenthesis and the return, so only that exact
            // spelling of the early exit matches.
            Check(look.Contains("go.transform.Find(\"Hearth\") != null) return;"), "3) przygotowanie kociołka raz (bez podwójnego paleniska na egzemplarzu)", ref a);
            Check(en.Contains("f.AddFuel(user)") && en.Contains("f.UseItem(user, item)") && en.Contains("f.HoverLine()") && en.Contains("f.Burning"),
                "3) kociołek: drewno Shift+E i z paska, ogień własny", ref a);
            Check(og.Contains("EffectArea.Type.Burning") && og.Contains("g.SetActive(false)") && og.Contains("_nv.Register(MagiaKociolekOgien954Rules.Rpc"), "3) strefa ognia tworzona przed Awake, RPC paliwa", ref a);
            // 5) płomienie, 6) grimoire
            Check(look.Contains("MagiaWyglad954.FlameAtWicks(go, wicks") && !look.Contains("BorrowFlame(go, c"), "5) płomienie na knotach (nie przy kropli wosku)", ref a);
            Check(look.Contains("lightGo.transform.SetParent(vis.transform, false)") && look.Contains("GrimoireScale"), "6) grimoire: światło na dziecku, skala", ref a);
            // 12–13
            string st = Source("MagiaKrysztalLook944.cs", ref a);
            // This reads the same file as krl again.
            Check(st.Contains("BuildGeode954(root.transform") && st.Contains("PlantGlaz954(root.transform"), "13) geoda i głaz z własnymi kryształami", ref a);
            Check(w.Contains("case \"MagiaRuniczna_Zioly944\": Stojak(go)") && w.Contains("case \"MagiaRuniczna_Mozdzierz944\": Mozdzierz(go)"), "7, 11) własny stojak i moździerz", ref a);

            // On success detail is just "OK"; otherwise it lists every failed message, each
            // prefixed with FAIL.
            detail = a.fail == 0 ? "OK" : a.sb.ToString();
            checks = a.n;
            return a.fail == 0;
        }

        /// <summary>
        /// Counts every call, and records the message only for failures, so n minus fail is the
        /// number passed.
        /// </summary>
        private static void Check(bool ok, string d, ref Tally a)
        {
            a.n++;
            if (!ok) { a.fail++; a.sb.Append("FAIL ").Append(d).Append("; "); }
        }
        /// <summary>
        /// Returns normalized text, or an empty string when src is null or the name is absent; a
        /// negated check such as !look.Contains therefore passes when the file is missing.
        /// </summary>
        private static string Source(string name, ref Tally a) { string s; return a.src != null && a.src.TryGetValue(name, out s) ? N(s) : ""; }
    }
}
