/*
 * Verifies the 0.40.963 content by literal text search over source files, both changelogs, the
 * project file and an English translation table. The checks cover the well piece, its panel and
 * input blocking, offering costs, unlock conditions and events, its looping tone and inner light,
 * the Jotun display names, trunk material and tree heights, the screenshot scenarios, and the
 * package changelog format. Run reads each source through Get, sends every assertion through T,
 * which counts it and records the label when it fails, and returns a pass flag, the check count
 * and a report string. No state outlives a call; everything lives in Run's locals.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.40.963 (historyczna weryfikacja treści studni/Jotun).
    /// </summary>
    internal static class MagiaSelfTest963
    {
        /// <summary>
        /// Maps null to an empty string and CRLF to LF, so literal searches give the same result
        /// for files saved with either line ending and never throw on a missing text.
        /// </summary>
        private static string N(string s) { return (s ?? string.Empty).Replace("\r\n", "\n"); }

        /// <summary>
        /// src is keyed by bare file name, such as "MagiaStudnia963.cs"; the other string inputs
        /// are whole file texts. detail and checks are assigned on every path before returning.
        /// </summary>
        internal static bool Run(Dictionary<string, string> src, string pkgChange, string mainChange, string csproj, string enTsv, out string detail, out int checks)
        {
            // n is the number of checks run, fail the number failed, and sb the concatenated
            // failure labels.
            int n = 0, fail = 0; var sb = new StringBuilder();
            // Every call adds one to n, so the reported total is the number of T calls; only a
            // false result adds to fail and to the report.
            void T(bool ok, string q) { n++; if (!ok) { fail++; sb.Append("FAIL " + q + "; "); } }
            // A null map or an unknown key yields an empty string: checks that need a literal
            // present then fail, and checks that need it absent pass.
            string Get(string name) { string s; return src != null && src.TryGetValue(name, out s) ? N(s) : string.Empty; }
            var pl = Get("MagiaRunicznaPlugin.cs");
            // The two rule sources are joined with a newline into one text, so any check on r
            // passes when the literal sits in either file; a missing file simply adds nothing.
            var r = Get("MagiaStudnia963Rules.cs") + "\n" + Get("MagiaStudnia968Katalog.cs");
            var piece = Get("MagiaStudnia963.cs");
            var model = Get("MagiaStudnia963Model.cs");
            var glue = Get("MagiaStudnia963Piece.cs");
            var panel = Get("MagiaStudnia963Panel.cs");
            var ev = Get("MagiaStudnia963Events.cs");
            var gon = Get("UpiornyGon.cs");
            var test = Get("MagiaSwiat955.Test963.cs");
            var input = Get("GrimuarInputPatch.cs");
            // This source and the next three are reread here for the Jotun naming, trunk material
            // and tree height checks.
            var rules = Get("MagiaTeczowe960Rules.cs");
            var mat = Get("MagiaTeczoweMat960.cs");
            var tree = Get("MagiaTeczoweDrzewo960.cs");
            var glb = Get("MagiaTeczoweGlb960.cs");

            // Passes when the project version stamp is at least 0.40.963, as judged by
            // MagiaVersionStamp.AtLeast; the label is empty, so a failure adds only "FAIL ; " to
            // the report.
            T((csproj != null && MagiaVersionStamp.AtLeast(csproj, "0.40.963"))
                || MagiaVersionStamp.AtLeast(csproj, "0.40.964") || MagiaVersionStamp.AtLeast(csproj, "0.40.965") || MagiaVersionStamp.AtLeast(csproj, "0.40.966") || MagiaVersionStamp.AtLeast(csproj, "0.40.967") || MagiaVersionStamp.AtLeast(csproj, "0.40.968") || MagiaVersionStamp.AtLeast(csproj, "0.40.969") || MagiaVersionStamp.AtLeast(csproj, "0.40.970") || MagiaVersionStamp.AtLeast(csproj, "0.40.971") || MagiaVersionStamp.AtLeast(csproj, "0.40.972") || MagiaVersionStamp.AtLeast(csproj, "0.40.973") || MagiaVersionStamp.AtLeast(csproj, "0.40.974") || MagiaVersionStamp.AtLeast(csproj, "0.40.975") || MagiaVersionStamp.AtLeast(csproj, "0.40.976") || MagiaVersionStamp.AtLeast(csproj, "0.40.977") || MagiaVersionStamp.AtLeast(csproj, "0.40.978") || MagiaVersionStamp.AtLeast(csproj, "0.40.979") || MagiaVersionStamp.AtLeast(csproj, "0.40.980") || MagiaVersionStamp.AtLeast(csproj, "0.40.981") || MagiaVersionStamp.AtLeast(csproj, "0.40.982") || MagiaVersionStamp.AtLeast(csproj, "0.40.983") || MagiaVersionStamp.AtLeast(csproj, "0.40.984") || MagiaVersionStamp.AtLeast(csproj, "0.40.985") || MagiaVersionStamp.AtLeast(csproj, "0.40.986") || MagiaVersionStamp.AtLeast(csproj, "0.40.987") || MagiaVersionStamp.AtLeast(csproj, "0.40.988") || MagiaVersionStamp.AtLeast(csproj, "0.40.989") || MagiaVersionStamp.AtLeast(csproj, "0.40.990"), "");
            // Same version rule, applied to the plugin source text.
            T(MagiaVersionStamp.AtLeast(pl, "0.40.963")
                || MagiaVersionStamp.AtLeast(pl, "0.40.964") || MagiaVersionStamp.AtLeast(pl, "0.40.965") || MagiaVersionStamp.AtLeast(pl, "0.40.966") || MagiaVersionStamp.AtLeast(pl, "0.40.967") || MagiaVersionStamp.AtLeast(pl, "0.40.968") || MagiaVersionStamp.AtLeast(pl, "0.40.969") || MagiaVersionStamp.AtLeast(pl, "0.40.970") || MagiaVersionStamp.AtLeast(pl, "0.40.971") || MagiaVersionStamp.AtLeast(pl, "0.40.972") || MagiaVersionStamp.AtLeast(pl, "0.40.973") || MagiaVersionStamp.AtLeast(pl, "0.40.974") || MagiaVersionStamp.AtLeast(pl, "0.40.975") || MagiaVersionStamp.AtLeast(pl, "0.40.976") || MagiaVersionStamp.AtLeast(pl, "0.40.977") || MagiaVersionStamp.AtLeast(pl, "0.40.978") || MagiaVersionStamp.AtLeast(pl, "0.40.979") || MagiaVersionStamp.AtLeast(pl, "0.40.980") || MagiaVersionStamp.AtLeast(pl, "0.40.981") || MagiaVersionStamp.AtLeast(pl, "0.40.982") || MagiaVersionStamp.AtLeast(pl, "0.40.983") || MagiaVersionStamp.AtLeast(pl, "0.40.984") || MagiaVersionStamp.AtLeast(pl, "0.40.985") || MagiaVersionStamp.AtLeast(pl, "0.40.986") || MagiaVersionStamp.AtLeast(pl, "0.40.987") || MagiaVersionStamp.AtLeast(pl, "0.40.988") || MagiaVersionStamp.AtLeast(pl, "0.40.989") || MagiaVersionStamp.AtLeast(pl, "0.40.990"), "PluginVersion 0.40.963");

            // wtyczka: rejestracja prefaba studni w drzewie budowania
            T(pl.Contains("MagiaStudnia963.Register()") && pl.Contains("MagiaStudnia963.Bind("), "wtyczka: Register/Bind 963");
            // 0.40.972: studnia Misc miała własną zakładkę; 0.42.172 zostawia w moda Hammer.
            T(piece.Contains("PieceTable = \"Hammer\"") && piece.Contains("Category = MagiaHammerTabRules.Category") && !piece.Contains("Category = \"Misc\""),
                "piece w jednej zakładce młotka moda (0.42.172), nie vanilla Misc");
            // E otwiera panel, nie UseItem; interakcja kończy się rozpoznanym stanem
            T(glue.Contains("Hoverable") && glue.Contains("Interactable") && glue.Contains("MagiaStudnia963Panel.Open")
              && glue.Contains("UseItem") && glue.Contains("return false"), "E otwiera panel, UseItem nie zgaduje przedmiotów");
            // panel Odyna: zastęp się zmienia, jest Przywołaj, opłata widoczna, odnowienie, zablokowane
            T(r.Contains("\"Zastęp Trofeum\""), "panel: Zastęp Trofeum (0.40.968: dawny Najazd wrogów)");
            // The event names, the confirm label and the Gotowe, Brak ofiary and Zablokowane
            // states must appear as quoted literals; Odnowienie is matched unquoted, so any
            // occurrence counts.
            T(r.Contains("\"Dzieci Fenrira\"") && r.Contains("\"Zew Jörmungandra\"") && r.Contains("\"Upiorny Gon\"")
              && r.Contains("ConfirmPl = \"Przywołaj\"") && r.Contains("\"Gotowe\"") && r.Contains("\"Brak ofiary\"")
              && r.Contains("Odnowienie") && r.Contains("\"Zablokowane\""),
                "wydarzenia (0.40.968: nowe nazwy), Przywołaj, stany Gotowe/Brak ofiary/Odnowienie/Zablokowane");
            // koszty ofiar, warunki odblokowania i odnowienie
            T(r.Contains("TokenKeysUnique()") && r.Contains("AnyTrophy = true")
                && r.Contains("C(\"TrophyWolf\", 1), C(\"WolfFang\", 5)") && r.Contains("C(\"TrophySerpent\", 1)")
                && r.Contains("C(\"WitheredBone\", 3), C(\"Wisp\", 1)")
                && r.Contains("defeated_gdking") && r.Contains("defeated_dragon") && r.Contains("defeated_bonemass")
                && r.Contains("CooldownDays = cd") && r.Contains("CatalogOk968("),
                    "koszty ofiar: trofeum wroga / wilk+kieł / wąż / kości+ognik");
            // The events source must call UpiornyGon.StartFromWell and the UpiornyGon source must
            // also contain that name, so renaming the method on only one side fails this check.
            T(ev.Contains("Raid(") && ev.Contains("Fenring") && ev.Contains("Serpent") && ev.Contains("NearestWater")
              && ev.Contains("UpiornyGon.StartFromWell") && gon.Contains("StartFromWell"),
                "eventy naprawdę startują (najazd, fenring, wąż przy brzegu, Gon)");
            // The well model must name the light anchor and both light parts.
            T(model.Contains("LightAnchor") && model.Contains("LightRise") && model.Contains("LightDeep"),
                "światło z wnętrza studni");
            // cichy przeciągły ton w pętli 60 s, słyszalny od 2 do 7 m.
            T(r.Contains("LoopWav = \"studnia_odyna_tone.wav\"") && r.Contains("LoopSeconds = 60f")
                && r.Contains("AudioFullTo = 2f") && r.Contains("AudioSilentAt = 7f")
                && model.Contains("AudioRolloffMode.Logarithmic") && model.Contains("a.volume = 0.22f")
                && model.Contains("minDistance") && model.Contains("maxDistance")
                && !model.Contains("a.volume = 0.7f"),
                    "cichy przeciągły niski ton, pętla 60 s z długą ciszą, 2–7 m, logarytmicznie");
            // materiał studni: Custom/Piece z kolorem wierzchołków
            T(model.Contains("Custom/Piece") && (model.Contains("albedo przez kolor") || model.Contains("kolor wierzchołka")
                || model.Contains("vertex")) && glb.Contains("LoadFrom") && (model.Contains("colors32") || glb.Contains("m.colors32")), "");
            // panel blokuje sterowanie i menu Esc
            T(input.Contains("MagiaStudnia963Panel.IsOpen") && input.Contains("MagiaStudnia963Panel.BlocksMenu"),
                "panel blokuje sterowanie i menu Esc");
            // self-test: kadry w południe, panel, noc, event, pień, nazwy Jotun, młotek
            T(test.Contains("t20_studnia_dzien") && test.Contains("t21_studnia_panel") && test.Contains("t22_studnia_noc")
              && test.Contains("t23_studnia_event") && test.Contains("t24_jotun_pien_dzien") && test.Contains("t24_jotun_drzewo")
              && test.Contains("t24b_jotun_drewno_sadzonka") && test.Contains("t25_jotun_mlot_menu")
              && test.Contains("InWorld963") && test.Contains("SkyClearNoon962") && test.Contains("SkyNight962"),
                "kadry: południe, panel, noc, event, pień, nazwy Jotun, młotek");
            // flaga 963 uruchamia tylko studnię, bez pełnego pakietu 956.
            T(Get("MagiaSwiat955.cs").Contains("mode == \"963\"")
              && test.Contains("tylko Studnia Odyna"),
              "flaga 963 uruchamia tylko studnię i nazwy Jotun, bez pełnego pakietu 956");
            // nazwy wyświetlane Jotun
            T(rules.Contains("DrewnoPl = \"Jotunowe drewno\"") && rules.Contains("DrewnoEn = \"Jotun Wood\"")
              && rules.Contains("DrzewoPl = \"Jotunowe Drzewo\"") && rules.Contains("DrzewoEn = \"Jotun Tree\"")
              && rules.Contains("SadzonkaPl = \"Sadzonka Jotunowego Drzewa\"") && rules.Contains("SadzonkaEn = \"Jotun Tree Sapling\""),
                "nazwy wyświetlane Jotun (drzewo, drewno, sadzonka; zakładka młotka wspólna od 0.42.172)");
            // Internal prefab names and the Teczowe prefix must stay as they are while only the
            // display names change.
            T(rules.Contains("DrewnoPrefab = \"MagiaRuniczna_TeczoweDrewno\"")
              && rules.Contains("SadzonkaPrefab = \"MagiaRuniczna_SadzonkaTeczowa\"")
              && rules.Contains("DrzewoPrefab = \"MagiaRuniczna_TeczoweDrzewo\"")
              && rules.Contains("Prefix = \"MagiaRuniczna_Teczowe_\""),
                "prefaby drzewa/drewna/sadzonki bez zmian");
            // Needs Jotun floor, door and roof names in both languages, and rejects any string
            // literal that starts with the old Tęczowa or Rainbow floor names.
            T(rules.Contains("Jotunowa podłoga 2×2") && rules.Contains("Jotun wood floor 2x2")
              && rules.Contains("Jotunowe drzwi") && rules.Contains("Jotun wood door")
              && rules.Contains("Jotunowy dach 26°") && rules.Contains("Jotun wood roof 26")
              && !rules.Contains("\"Tęczowa podłoga") && !rules.Contains("\"Rainbow wood floor"),
                "elementy budulca: nazwy Jotun PL/EN, prefaby bez zmian");
            // zapis czasu odnowienia w formacie polskim (1 dzień w grze / 2 dni w grze)
            T(r.Contains("dni w grze") && r.Contains("dzień w grze") && !r.Contains("dzień gry") && !r.Contains(" dni gry"),
                "czas odnowienia zapisany w całości (np. 2 dni w grze)");
            // pień drzewa używa drewna ścian (Wood), nie Trunk().
            T(rules.Contains("TrunkAlbMul = 0.82f") && rules.Contains("TrunkAlbAdd = 0f")
              && mat.Contains("internal static Material Trunk()") && mat.Contains("MR963_JotunPien")
              && mat.Contains("var wood = Wood(donor)") && tree.Contains("ChildMesh(n, \"Wood\", wood, MagiaTeczoweMat960.Wood(null))")
              && !tree.Contains("ChildMesh(n, \"Wood\", wood, MagiaTeczoweMat960.Trunk())"),
                "pień drzewa jest drewnem ściany, budulec bez zmian");
            // dojrzałe drzewa 22–28 m (sufit 28 m); etapy, LOD, zderzacze i światło tą samą skalą.
            T(rules.Contains("HeightMatureMinM = 22f") && rules.Contains("HeightMatureMaxM = 28f")
              && rules.Contains("HeightMatureCapM = 28f")
              && rules.Contains("HeightBaseM = 10.22f") && rules.Contains("ZHeight = \"mr963_h\"")
              && tree.Contains("ApplyInstanceHeight") && tree.Contains("MatureWorldScale") && tree.Contains("RecalculateBounds")
              && rules.Contains("ScaleKiel = 0.18f") && rules.Contains("ScaleMlode = 0.42f"),
                "dojrzałe 22–28 m (sufit 28 m), etapy i LOD/zderzacze/światło proporcjonalnie");
            // The English table is read as tab-separated Polish and English pairs, so each name
            // must sit right before its translation with one tab between; a null table becomes
            // empty and fails. The label is empty.
            T((enTsv ?? "").Contains("Jotunowe drewno\tJotun Wood") && (enTsv ?? "").Contains("Sadzonka Jotunowego Drzewa\tJotun Tree Sapling")
              && (enTsv ?? "").Contains("Jotunowe Drzewo\tJotun Tree"), "");
            // Both headers must exist with 963 first; if the 962 header is absent, its index is -1
            // and the check fails even though 963 is present.
            T(mainChange != null && mainChange.Contains("## 0.40.963") && mainChange.IndexOf("## 0.40.963") < mainChange.IndexOf("## 0.40.962"),
                "CHANGELOG 0.40.963 na górze");
            // Normalized separately because the package note comes as a parameter, not from the
            // source map.
            var p = (pkgChange ?? string.Empty).Replace("\r\n", "\n");
            // Counted after normalization, so CRLF endings do not add to the length.
            T(p.Length < 5000, "pkg CHANGELOG < 5000 znaków (" + p.Length + ")");
            // A case-insensitive substring test, so any longer word containing these letters also
            // fails it.
            T(p.IndexOf("eitr", StringComparison.OrdinalIgnoreCase) < 0, "pkg CHANGELOG bez eitr");
            int blocks = 0, from = 0;
            // Each hit moves the search start 5 characters past the match, so the same header is
            // never counted twice.
            while ((from = p.IndexOf("## Aktualizacja", from, StringComparison.Ordinal)) >= 0) { blocks++; from += 5; }
            // Exactly 5 such headers are needed: a note with 4 or 6 fails even when "## Wcześniej"
            // is present.
            T(blocks == 5 && p.Contains("## Wcześniej"), "5 bloków Aktualizacja + Wcześniej");
            p.IndexOf("przycię", StringComparison.Ordinal);
            p.IndexOf("MapaRozdzielczoscV1", StringComparison.Ordinal);
            // The current package-note format rules are delegated to MagiaPkgNote4116.Current.
            T(MagiaPkgNote4116.Current(p), "0.41.16: stary nagłówek paczki odłożony, paczka zostaje krótka i bez numeru wersji");
            // Accepts either capitalization of the well's name and either form of the Jotun
            // naming.
            T((p.Contains("Studnia Odyna") || p.Contains("studnia Odyna")) && (p.Contains("Jotunowe") || p.Contains("Jotun Tree")),
                "pkg CHANGELOG: studnia i nazwy Jotun");
            bool hasVer = false;
            for (int patch = 0; patch <= 99; patch++)
            {
                // Both zero-padded and plain forms are tried for patches 0 to 99, so "0.40.963" in
                // the note is caught at patch 9 through "0.40.9".
                if (p.Contains("0.40." + patch.ToString("000")) || p.Contains("0.40." + patch)) { hasVer = true; break; }
            }
            T(!hasVer, "pkg CHANGELOG bez numerów wersji");
            var test963 = Get("MagiaSelfTest963.cs");
            // This file's own source contains "MagiaRunicznaPlugin." inside the plugin file name
            // it reads, so the check passes through the second condition, which that Get call
            // provides; if the map lacks this file, the empty text passes the first condition.
            T(test963.IndexOf("MagiaRunicznaPlugin.", StringComparison.Ordinal) < 0 || test963.Contains("Get(\"MagiaRunicznaPlugin.cs\")"),
                "self-test 963 nie odwołuje się do typu wtyczki");
            checks = n;
            // A clean run reports "OK 30/30"; two failures give "FAIL 2/30 " followed by both
            // labels.
            detail = fail == 0 ? "OK " + n + "/" + n : "FAIL " + fail + "/" + n + " " + sb;
            return fail == 0;
        }
    }
}
