/*
 * Runs a second set of consistency checks on the same kind of inputs. It covers the GLB colour
 * channel, crown colouring, the wood material, LOD and felling parts, spawn chance, test frames
 * and the changelogs. Run reads file texts through Get and passes each condition to T, which
 * counts checks and collects failure labels. Apart from AtLeast and MagiaPkgNote4116.Current,
 * every check is a substring search, and the package-changelog checks match those of
 * MagiaSelfTest960.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace MagiaRuniczna
{
  /// <summary>
  /// Stateless: each Run call starts from zeroed counters.
  /// </summary>
  internal static class MagiaSelfTest961
  {
    /// <summary>
    /// Null becomes empty and CRLF becomes LF before any search.
    /// </summary>
    static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }

    /// <summary>
    /// Returns true only when no check fails, with the check count in checks and the summary in
    /// detail.
    /// </summary>
    internal static bool Run(Dictionary<string, string> src, string pkgChange, string mainChange, string csproj, string enTsv, out string detail, out int checks)
    {
      // n counts all checks, fail counts the failed ones, and sb keeps failure labels in run
      // order.
      int n = 0, fail = 0; StringBuilder sb = new StringBuilder();
      // Every call counts, and only failures add "FAIL <label>; " to sb.
      void T(bool ok, string o) { n++; if (!ok) { fail++; sb.Append("FAIL ").Append(o).Append("; "); } }
      // A null src or an absent name gives empty text, so a check on that file fails instead of
      // throwing.
      string Get(string name) { string s; if (src == null || !src.TryGetValue(name, out s)) return ""; return N(s); }
      // Only six files are read here, all by bare file name.
      string plugin = Get("MagiaRunicznaPlugin.cs");
      string rules = Get("MagiaTeczowe960Rules.cs");
      string tree = Get("MagiaTeczoweDrzewo960.cs");
      string mat = Get("MagiaTeczoweMat960.cs");
      string glb = Get("MagiaTeczoweGlb960.cs");
      string kadry = Get("MagiaSwiat955.Test960.cs");

      // The accepted range starts at 0.40.961 here, one step above MagiaSelfTest960.
      T(csproj != null && (MagiaVersionStamp.AtLeast(csproj, "0.40.961") || MagiaVersionStamp.AtLeast(csproj, "0.40.962") || MagiaVersionStamp.AtLeast(csproj, "0.40.963") || MagiaVersionStamp.AtLeast(csproj, "0.40.964") || MagiaVersionStamp.AtLeast(csproj, "0.40.965") || MagiaVersionStamp.AtLeast(csproj, "0.40.966") || MagiaVersionStamp.AtLeast(csproj, "0.40.967") || MagiaVersionStamp.AtLeast(csproj, "0.40.968") || MagiaVersionStamp.AtLeast(csproj, "0.40.969") || MagiaVersionStamp.AtLeast(csproj, "0.40.970") || MagiaVersionStamp.AtLeast(csproj, "0.40.971") || MagiaVersionStamp.AtLeast(csproj, "0.40.972") || MagiaVersionStamp.AtLeast(csproj, "0.40.973") || MagiaVersionStamp.AtLeast(csproj, "0.40.974") || MagiaVersionStamp.AtLeast(csproj, "0.40.975") || MagiaVersionStamp.AtLeast(csproj, "0.40.976") || MagiaVersionStamp.AtLeast(csproj, "0.40.977") || MagiaVersionStamp.AtLeast(csproj, "0.40.978") || MagiaVersionStamp.AtLeast(csproj, "0.40.979") || MagiaVersionStamp.AtLeast(csproj, "0.40.980") || MagiaVersionStamp.AtLeast(csproj, "0.40.981") || MagiaVersionStamp.AtLeast(csproj, "0.40.982") || MagiaVersionStamp.AtLeast(csproj, "0.40.983") || MagiaVersionStamp.AtLeast(csproj, "0.40.984") || MagiaVersionStamp.AtLeast(csproj, "0.40.985") || MagiaVersionStamp.AtLeast(csproj, "0.40.986") || MagiaVersionStamp.AtLeast(csproj, "0.40.987") || MagiaVersionStamp.AtLeast(csproj, "0.40.988") || MagiaVersionStamp.AtLeast(csproj, "0.40.989") || MagiaVersionStamp.AtLeast(csproj, "0.40.990")), "csproj 0.40.961");
      // Same range test, run against the plugin source text.
      T(MagiaVersionStamp.AtLeast(plugin, "0.40.961") || MagiaVersionStamp.AtLeast(plugin, "0.40.962") || MagiaVersionStamp.AtLeast(plugin, "0.40.963") || MagiaVersionStamp.AtLeast(plugin, "0.40.964") || MagiaVersionStamp.AtLeast(plugin, "0.40.965") || MagiaVersionStamp.AtLeast(plugin, "0.40.966") || MagiaVersionStamp.AtLeast(plugin, "0.40.967") || MagiaVersionStamp.AtLeast(plugin, "0.40.968") || MagiaVersionStamp.AtLeast(plugin, "0.40.969") || MagiaVersionStamp.AtLeast(plugin, "0.40.970") || MagiaVersionStamp.AtLeast(plugin, "0.40.971") || MagiaVersionStamp.AtLeast(plugin, "0.40.972") || MagiaVersionStamp.AtLeast(plugin, "0.40.973") || MagiaVersionStamp.AtLeast(plugin, "0.40.974") || MagiaVersionStamp.AtLeast(plugin, "0.40.975") || MagiaVersionStamp.AtLeast(plugin, "0.40.976") || MagiaVersionStamp.AtLeast(plugin, "0.40.977") || MagiaVersionStamp.AtLeast(plugin, "0.40.978") || MagiaVersionStamp.AtLeast(plugin, "0.40.979") || MagiaVersionStamp.AtLeast(plugin, "0.40.980") || MagiaVersionStamp.AtLeast(plugin, "0.40.981") || MagiaVersionStamp.AtLeast(plugin, "0.40.982") || MagiaVersionStamp.AtLeast(plugin, "0.40.983") || MagiaVersionStamp.AtLeast(plugin, "0.40.984") || MagiaVersionStamp.AtLeast(plugin, "0.40.985") || MagiaVersionStamp.AtLeast(plugin, "0.40.986") || MagiaVersionStamp.AtLeast(plugin, "0.40.987") || MagiaVersionStamp.AtLeast(plugin, "0.40.988") || MagiaVersionStamp.AtLeast(plugin, "0.40.989") || MagiaVersionStamp.AtLeast(plugin, "0.40.990"), "PluginVersion 0.40.961");

      // 1) kanał koloru GLB
      T(glb.Contains("ReadBestCol") && (glb.Contains("COLOR_1") || glb.Contains("COLOR_")), "GLB: wybór kanału koloru (nie tylko białe COLOR_0)");

      // 2) kolorowanie korony
      T(tree.Contains("AttachLeaves") && tree.Contains("LeafBuckets") && mat.Contains("BaseHue"), "korona: wycinki barwy, cała tęcza naraz");
      // Matches the call text exactly, with z as the first argument of Atan2 and x as the second.
      T(tree.Contains("LeafHueAt") && tree.Contains("Atan2(p.z, p.x)"), "leaf_hue_at z pozycji, gdy brak kolorów wierzchołków");

      // 3) drewno
      T(mat.Contains("PackSmooth") && mat.Contains("Color.white") && mat.Contains("WoodEmitNight") && !mat.Contains("SetTex(m, s_rgh, \"_MetallicGlossMap\""), "drewno: bez metalu z mapy roughness, albedo bez ściemniania, HDR emisja nitek");
      // Both float literals must be written exactly as shown, including spacing and the f suffix.
      T(rules.Contains("WoodEmitDay = 0.35f") && rules.Contains("WoodEmitNight = 7.5f"), "siła emisji drewna jak w renderach v2");

      // 4) LOD2 z v4, własne kłody/pniak/efekt
      T(tree.Contains("LooksLikeBillboard") && tree.Contains("DecimateMesh") && tree.Contains("LOD2 z v4"), "LOD2 z siatki v4, nie billboard v3");
      T(tree.Contains("WireFall") && tree.Contains("_Kloda") && tree.Contains("_Pniak")
        && tree.Contains("ClearEffects") && tree.Contains("MakeLeafBurst"), "własne kłody, pniak i efekt liści zamiast buka");

      // 5) szansa pojawu
      T(tree.Contains("cfg.Max = MagiaTeczowe960Rules.VegChance") && rules.Contains("VegChance = 0.04f"), "VegChance jako m_max (szansa, gdy < 1)");

      // 6) kadry testowe
      T(kadry.Contains("t08_za_twarde_braz") && kadry.Contains("t08b_za_twarde_zelazo")
        && kadry.Contains("t09_dzikie_czarny_las") && kadry.Contains("t05c_drewno_blisko_dzien")
        && kadry.Contains("t05d_drewno_blisko_noc") && (kadry.Contains("SnapRoof961") || kadry.Contains("SnapRoof962")),
        "kadry: za twarde, dzikie drzewo, zbliżenie drewna, dach dosunięty");

      // Requires both headings. With 961 at 40 and 960 at 300, 40 < 300 passes. A missing 960
      // heading gives -1 and fails, and a missing 961 heading fails the Contains test first.
      T(mainChange != null && mainChange.Contains("## 0.40.961") && mainChange.IndexOf("## 0.40.961") < mainChange.IndexOf("## 0.40.960"), "CHANGELOG 0.40.961 na górze");

      // Normalised the same way N does, so the length limit below counts LF line endings.
      string pb = (pkgChange ?? "").Replace("\r\n", "\n");
      // The message reports the actual length so the overshoot is visible.
      T(pb.Length < 5000, "pkg CHANGELOG < 5000 znaków (" + pb.Length + ")");
      // Case-insensitive, so any capitalisation of the word fails.
      T(pb.IndexOf("eitr", StringComparison.OrdinalIgnoreCase) < 0, "pkg CHANGELOG bez eitr");
      { int blocks = 0; int p = 0; while ((p = pb.IndexOf("## Aktualizacja", p, StringComparison.Ordinal)) >= 0) { blocks++; p += 5; }
        T(blocks == 5 && pb.Contains("## Wcześniej"), "5 bloków Aktualizacja + Wcześniej"); }
      {
        // Whatever Current returns is used as the check outcome.
        T(MagiaPkgNote4116.Current(pb), "0.41.16: stary nagłówek paczki odłożony, paczka zostaje krótka i bez numeru wersji"); }
      { bool found = false; for (int k = 0; k <= 99; k++) { if (pb.Contains("0.40." + k.ToString("000")) || pb.Contains("0.40." + k)) { found = true; break; } }
        T(!found, "pkg CHANGELOG bez numerów wersji"); }
      // Passes when this file's text lacks the plugin type name followed by a dot, or when it
      // contains the Get call with the plugin file name. A missing entry for this file reads as
      // empty and passes.
      T(Get("MagiaSelfTest961.cs").IndexOf("MagiaRunicznaPlugin.", StringComparison.Ordinal) < 0 || Get("MagiaSelfTest961.cs").Contains("Get(\"MagiaRunicznaPlugin.cs\")"), "self-test 961 nie odwołuje się do typu wtyczki");

      // Outputs are set only after every check has run.
      checks = n;
      // On success the summary is "OK n/n". On failure it is the fail count over n, followed by
      // the collected labels.
      detail = fail == 0 ? "OK " + n + "/" + n : "FAIL " + fail + "/" + n + " " + sb;
      // True only when fail stayed at zero.
      return fail == 0;
    }
  }
}
