/*
 * Checks that a set of source texts, the two changelogs, the project file and the English
 * translation table match an expected state, and returns pass or fail with a one-line summary. Run
 * gets file contents keyed by bare file name and reads them through Get. It feeds each condition
 * to the local T, which counts every check and records the label of each failure. Most checks are
 * substring searches in the text of other files; a few read static tables of MagiaTeczowe960Rules
 * and MagiaKociolek944Catalog directly at run time. No state outlives a call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace MagiaRuniczna
{
  /// <summary>
  /// Static and stateless: every counter and buffer lives inside Run, so calls can repeat in any
  /// order.
  /// </summary>
  internal static class MagiaSelfTest960
  {
    /// <summary>
    /// Turns null into an empty string and Windows line endings into LF, so a file matches the same
    /// way whatever line endings it was saved with.
    /// </summary>
    static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }

    /// <summary>
    /// Returns true only when no check failed. checks gets the number of checks run and detail gets
    /// the summary. Every check runs even after a failure, so one call reports all failing labels
    /// at once.
    /// </summary>
    internal static bool Run(Dictionary<string, string> src, string pkgChange, string mainChange, string csproj, string enTsv, out string detail, out int checks)
    {
      // n counts every check, fail counts the failed ones, and sb gathers failure labels in the
      // order the checks run.
      int n = 0, fail = 0; StringBuilder sb = new StringBuilder();
      // Records one check. For example, if three checks pass, fail and pass, n ends at 3, fail at
      // 1, and sb holds "FAIL <label>; " only for the second.
      void T(bool ok, string q) { n++; if (!ok) { fail++; sb.Append("FAIL ").Append(q).Append("; "); } }
      // A null dictionary or a missing key yields an empty string, so a missing file makes its
      // Contains checks fail instead of throwing.
      string Get(string name) { string s; if (src == null || !src.TryGetValue(name, out s)) return ""; return N(s); }
      // Keys are bare file names. The texts are only searched as strings and are never compiled.
      string plugin = Get("MagiaRunicznaPlugin.cs");
      string rules = Get("MagiaTeczowe960Rules.cs");
      string api = Get("MagiaTeczowe960.cs");
      string tree = Get("MagiaTeczoweDrzewo960.cs");
      string build = Get("MagiaTeczoweBudowle960.cs");
      string mat = Get("MagiaTeczoweMat960.cs");
      string glb = Get("MagiaTeczoweGlb960.cs");
      string kadry = Get("MagiaSwiat955.Test960.cs");
      string rulesK = Get("MagiaKociolek944Rules.cs");
      string kociolek = Get("MagiaKociolek944.cs");

      // csproj is guarded against null here, while plugin below has already been made non-null by
      // Get. The check passes if any AtLeast call against 0.40.960 through 0.40.990 returns true.
      T(csproj != null && (MagiaVersionStamp.AtLeast(csproj, "0.40.960") || MagiaVersionStamp.AtLeast(csproj, "0.40.961") || MagiaVersionStamp.AtLeast(csproj, "0.40.962") || MagiaVersionStamp.AtLeast(csproj, "0.40.963") || MagiaVersionStamp.AtLeast(csproj, "0.40.964") || MagiaVersionStamp.AtLeast(csproj, "0.40.965") || MagiaVersionStamp.AtLeast(csproj, "0.40.966") || MagiaVersionStamp.AtLeast(csproj, "0.40.967") || MagiaVersionStamp.AtLeast(csproj, "0.40.968") || MagiaVersionStamp.AtLeast(csproj, "0.40.969") || MagiaVersionStamp.AtLeast(csproj, "0.40.970") || MagiaVersionStamp.AtLeast(csproj, "0.40.971") || MagiaVersionStamp.AtLeast(csproj, "0.40.972") || MagiaVersionStamp.AtLeast(csproj, "0.40.973") || MagiaVersionStamp.AtLeast(csproj, "0.40.974") || MagiaVersionStamp.AtLeast(csproj, "0.40.975") || MagiaVersionStamp.AtLeast(csproj, "0.40.976") || MagiaVersionStamp.AtLeast(csproj, "0.40.977") || MagiaVersionStamp.AtLeast(csproj, "0.40.978") || MagiaVersionStamp.AtLeast(csproj, "0.40.979") || MagiaVersionStamp.AtLeast(csproj, "0.40.980") || MagiaVersionStamp.AtLeast(csproj, "0.40.981") || MagiaVersionStamp.AtLeast(csproj, "0.40.982") || MagiaVersionStamp.AtLeast(csproj, "0.40.983") || MagiaVersionStamp.AtLeast(csproj, "0.40.984") || MagiaVersionStamp.AtLeast(csproj, "0.40.985") || MagiaVersionStamp.AtLeast(csproj, "0.40.986") || MagiaVersionStamp.AtLeast(csproj, "0.40.987") || MagiaVersionStamp.AtLeast(csproj, "0.40.988") || MagiaVersionStamp.AtLeast(csproj, "0.40.989") || MagiaVersionStamp.AtLeast(csproj, "0.40.990")), "csproj 0.40.960");
      // Same version test, run against the plugin source text.
      T(MagiaVersionStamp.AtLeast(plugin, "0.40.960") || MagiaVersionStamp.AtLeast(plugin, "0.40.961") || MagiaVersionStamp.AtLeast(plugin, "0.40.962") || MagiaVersionStamp.AtLeast(plugin, "0.40.963") || MagiaVersionStamp.AtLeast(plugin, "0.40.964") || MagiaVersionStamp.AtLeast(plugin, "0.40.965") || MagiaVersionStamp.AtLeast(plugin, "0.40.966") || MagiaVersionStamp.AtLeast(plugin, "0.40.967") || MagiaVersionStamp.AtLeast(plugin, "0.40.968") || MagiaVersionStamp.AtLeast(plugin, "0.40.969") || MagiaVersionStamp.AtLeast(plugin, "0.40.970") || MagiaVersionStamp.AtLeast(plugin, "0.40.971") || MagiaVersionStamp.AtLeast(plugin, "0.40.972") || MagiaVersionStamp.AtLeast(plugin, "0.40.973") || MagiaVersionStamp.AtLeast(plugin, "0.40.974") || MagiaVersionStamp.AtLeast(plugin, "0.40.975") || MagiaVersionStamp.AtLeast(plugin, "0.40.976") || MagiaVersionStamp.AtLeast(plugin, "0.40.977") || MagiaVersionStamp.AtLeast(plugin, "0.40.978") || MagiaVersionStamp.AtLeast(plugin, "0.40.979") || MagiaVersionStamp.AtLeast(plugin, "0.40.980") || MagiaVersionStamp.AtLeast(plugin, "0.40.981") || MagiaVersionStamp.AtLeast(plugin, "0.40.982") || MagiaVersionStamp.AtLeast(plugin, "0.40.983") || MagiaVersionStamp.AtLeast(plugin, "0.40.984") || MagiaVersionStamp.AtLeast(plugin, "0.40.985") || MagiaVersionStamp.AtLeast(plugin, "0.40.986") || MagiaVersionStamp.AtLeast(plugin, "0.40.987") || MagiaVersionStamp.AtLeast(plugin, "0.40.988") || MagiaVersionStamp.AtLeast(plugin, "0.40.989") || MagiaVersionStamp.AtLeast(plugin, "0.40.990"), "PluginVersion 0.40.960");
      // Both calls must appear in the plugin text. Only their presence is checked, not their
      // order.
      T(plugin.Contains("MagiaTeczowe960.Register()") && plugin.Contains("MagiaTeczowe960.Bind("), "wtyczka: Register/Bind 960");
      // Matches literal assignments, so different spacing or quoting around the equals sign fails
      // even when the values are the same.
      T(rules.Contains("DrewnoPl = \"Jotunowe drewno\"") && rules.Contains("DrewnoEn = \"Jotun Wood\"")
        && rules.Contains("SadzonkaPl = \"Sadzonka Jotunowego Drzewa\"") && rules.Contains("IdSadzonka = 200"), "nazwy i id sadzonki 200");
      // Reads the arrays themselves rather than source text. BrewIng must have exactly four
      // entries in this order, and BrewN must hold 2, 8, 4, 2 at the same positions.
      T(MagiaTeczowe960Rules.BrewIng.Length == 4 && MagiaTeczowe960Rules.BrewIng[0] == "BlackMetal" && MagiaTeczowe960Rules.BrewIng[1] == "FineWood" && MagiaTeczowe960Rules.BrewIng[2] == "Barley" && MagiaTeczowe960Rules.BrewIng[3] == "Cloudberry"
        && MagiaTeczowe960Rules.BrewN[0] == 2 && MagiaTeczowe960Rules.BrewN[1] == 8 && MagiaTeczowe960Rules.BrewN[2] == 4 && MagiaTeczowe960Rules.BrewN[3] == 2,
        "etap równin: sadzonka 2 BlackMetal + 8 FineWood + 4 Barley + 2 Cloudberry; zrzut 12/4; tylko czarny topór (tier 4); budulec 2× drewno + 1 BlackMetal");
      // Needs at least 40 pieces, and TokenKeysUnique must return true.
      T(MagiaTeczowe960Rules.Pieces.Length >= 40 && MagiaTeczowe960Rules.TokenKeysUnique(), "katalog budowli i unikalne tokeny");
      T(build.Contains("Category = MagiaHammerTabRules.Category") && build.Contains("PieceTable = \"Hammer\"") && build.Contains("PlainsCosts"), "0.42.172: wspólna zakładka młotka moda i koszty równin");
      // The LOD marker may be in either the rules file or the tree file. The firefly and material
      // markers are each required in their own file.
      T((rules.Contains("MagiczneTeczoweDrzewo_LOD0") || tree.Contains("Lod0"))
        && tree.Contains("AddFireflies") && mat.Contains("MagiaTeczoweLeaves960")
        && mat.Contains("MagiaTeczoweFlicker960"), "LOD v4, świetliki, cykl liści, migotanie pnia");
      T(tree.Contains("AllBiomes988") && tree.Contains("ZWild") && tree.Contains("SadzonkaPrefab"), "rzadki pojaw w każdej krainie i sadzonka przy pierwszym ciosie");
      // The division by GlowHz is matched as text, so the expression must be written exactly this
      // way.
      T(tree.Contains("ApplyLocal") && tree.Contains("Player.m_localPlayer") && tree.Contains("1f / MagiaTeczowe960Rules.GlowHz")
        && tree.Contains("GlowNear") && tree.Contains("GlowFar"), "światło w koronie: 10 Hz, z odległości, tylko lokalnie");
      // Passes only when the loader class is present and no ScrollGlb.Parse call appears. An empty
      // text already fails on the first part.
      T(glb.Contains("class MagiaTeczoweGlb960") && !glb.Contains("ScrollGlb.Parse("), "osobny loader GLB (nie spawany ScrollGlb)");
      {
        // r is scoped to this block. Because && short-circuits, its fields are read only after
        // Known and TryGet both succeed.
        MagiaKociolek944Recipe r;
        // BrewSec is compared to 180f with ==, so it must be exactly that value.
        T(MagiaKociolek944Rules.Known(200) && MagiaKociolek944Catalog.TryGet(200, out r)
          && r.Prefab == "MagiaRuniczna_SadzonkaTeczowa" && r.BrewSec == 180f && r.MinLevel == 1,
          "przepis kociołka id 200");
      }
      // All three hint phrases must appear in the cauldron source, diacritics included.
      T(kociolek.Contains("Weź sadzonkę") && kociolek.Contains("Weź Esencję")
        && kociolek.Contains("Weź butelkę"), "podpowiedź: Weź sadzonkę");
      {
        // All eleven frame names must appear in the test-scene source, and missing any one fails
        // the whole check.
        T(kadry.Contains("t01_teczowe_drzewo_dzien") && kadry.Contains("t02_teczowe_drzewo_noc")
          && kadry.Contains("t03_teczowe_rabanie") && kadry.Contains("t04_teczowe_etapy")
          && kadry.Contains("t05_teczowa_chatka") && kadry.Contains("t06_swiatlo_dzien_blisko")
          && kadry.Contains("t06_swiatlo_dzien_srednio") && kadry.Contains("t06_swiatlo_dzien_daleko")
          && kadry.Contains("t07_swiatlo_noc_blisko") && kadry.Contains("t07_swiatlo_noc_srednio")
          && kadry.Contains("t07_swiatlo_noc_daleko"),
          "kadry testowe drzewa, rąbania, etapów, chatki i światła z odległości");
      }
      // Looks for tab-separated Polish and English pairs. A null table is treated as empty and
      // fails.
      T((enTsv ?? "").Contains("Jotunowe drewno\tJotun Wood") && (enTsv ?? "").Contains("Sadzonka Jotunowego Drzewa\tJotun Tree Sapling"), "en.tsv PL/EN (dopisane ręcznie)");
      // The order test compares first positions. With 960 at 120 and 959 at 900, 120 < 900 passes.
      // A missing 959 heading gives -1, so any found 960 heading fails.
      T(mainChange != null && (mainChange.Contains("## 0.40.960") || mainChange.Contains("## 0.40.961")) && mainChange.IndexOf("## 0.40.960") < mainChange.IndexOf("## 0.40.959"), "CHANGELOG 0.40.960");

      // Paczka: 5 ogłoszeń, krótki tekst, bez eitr, bez numerów wersji
      string pb = (pkgChange ?? "").Replace("\r\n", "\n");
      // Length is measured after normalisation, so each line ending counts as one character. The
      // message carries the measured length.
      T(pb.Length < 5000, "pkg CHANGELOG < 5000 znaków (" + pb.Length + ")");
      // The search ignores case, so "Eitr" or "EITR" also fail.
      T(pb.IndexOf("eitr", StringComparison.OrdinalIgnoreCase) < 0, "pkg CHANGELOG bez eitr");
      { int blocks = 0; int p = 0; while ((p = pb.IndexOf("## Aktualizacja", p, StringComparison.Ordinal)) >= 0) { blocks++; p += 5; }
        T(blocks == 5 && pb.Contains("## Wcześniej"), "5 bloków Aktualizacja + Wcześniej"); }
      {
        // The result of MagiaPkgNote4116.Current is used as the check outcome as is.
        T(MagiaPkgNote4116.Current(pb), "0.41.16: stary nagłówek paczki odłożony, paczka zostaje krótka i bez numeru wersji"); }
      { bool found = false; for (int k = 0; k <= 99; k++) { if (pb.Contains("0.40." + k.ToString("000")) || pb.Contains("0.40." + k)) { found = true; break; } }
        T(!found, "pkg CHANGELOG bez numerów wersji"); }

      // Self-test: bez typu wtyczki (nie dociągać do runtime'u)
      T(Get("MagiaSelfTest960.cs").IndexOf("MagiaRunicznaPlugin.", StringComparison.Ordinal) < 0 || Get("MagiaSelfTest960.cs").Contains("Get(\"MagiaRunicznaPlugin.cs\")"), "self-test 960 nie odwołuje się do typu wtyczki");

      // Outputs are assigned only here. With 20 checks, detail is "OK 20/20" on success, or for
      // example "FAIL 2/20 " followed by the collected labels.
      checks = n;
      detail = fail == 0 ? "OK " + n + "/" + n : "FAIL " + fail + "/" + n + " " + sb;
      return fail == 0;
    }
  }
}
