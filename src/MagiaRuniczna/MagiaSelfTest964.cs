using System;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
#if MAGIA_JOTUN
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
#endif

namespace MagiaRuniczna {
    internal static class MagiaSelfTest964 {
        private static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }
        internal static bool Run(System.Collections.Generic.Dictionary<string, string> src, string pkgChange, string mainChange, string csproj, string enTsv, out string detail, out int checks) {
            int n = 0, fail = 0;
            var sb = new System.Text.StringBuilder();
            Func<bool, string, object> T = (ok, t) => { n++; if (!ok) { fail++; sb.Append("FAIL ").Append(t).Append("; "); } return null; };
            Func<string, string> Get = (name) => { string v; return src != null && src.TryGetValue(name, out v) ? N(v) : ""; };
            Func<string, int, bool> AtLeastAny = (text, from) => { for (int v = from; v <= 990; v++) { if (MagiaVersionStamp.AtLeast(text, "0.40." + v)) return true; } return false; };
            string pl = Get("MagiaRunicznaPlugin.cs"), eng = Get("MagiaEngineer957.Feel.cs"), tec = Get("MagiaTeczoweDeski962.cs"), rules = Get("MagiaTeczowe960Rules.cs"), kRules = Get("MagiaKociolek944Rules.cs"), kPatch = Get("MagiaKociolek944.cs"), kCraft = Get("MagiaKociolek964Recipes.cs"), wyg = Get("MagiaWyglad955.cs"), tree = Get("MagiaTeczoweDrzewo960.cs"), studnia = Get("MagiaStudnia963.cs"), studniaModel = Get("MagiaStudnia963Model.cs"), input = Get("GrimuarInputPatch.cs");
            T(csproj != null && AtLeastAny(csproj, 964), "csproj 0.40.964+");
            T(AtLeastAny(pl, 964), "PluginVersion 0.40.964");
            T(!eng.Contains("else if (kind == 5) loop = 15") && !eng.Contains("if (k == 5) loop = 15"), "Gromnica bez szumu jałowego");
            T(eng.Contains("else if (MagiaEngineer946.GromSpinBoost) { loop = 5;") && eng.Contains("if (mode == 0)") && eng.Contains("StopNow()"), "Gromnica pętla tylko przy LPM, StopNow przy 0");
            T(tec.Contains("!src.isReadable") && tec.Contains("MagiaMeshRead951.Readable("), "dachy: kopia GPU albo pominięcie");
            T(rules.Contains("LogPrefix = \"Jotunowe drewno: \""), "prefiks Jotunowe drewno");
            T(kRules.Contains("Jotun Tree sapling") && !kRules.Contains("rainbow tree sapling"), "EN kociołek: Jotun Tree sapling");
            T((studniaModel.Contains("new LOD(0.15f") && studniaModel.Contains("new LOD(0.01f") || studniaModel.Contains("new LOD(MagiaWyglad981Rules.StudniaLod0")) && !studniaModel.Contains("Lod0Until / 80f"), "studnia LOD nie znika z oddali");
            T(studnia.Contains("m_noSupportWear = true") && studnia.Contains("m_groundPiece = false"), "studnia nie pada bez podparcia");
            T(tree.Contains("ForcePlacement = true") && (tree.Contains("EnsureVegInZone") || tree.Contains("m_vegetation.Add")), "drzewo: ForcePlacement i wpis na listę vegetation");
            T(tree.IndexOf("AddVeg(mature)") < tree.IndexOf("AddPrefab(new CustomPrefab(mature", StringComparison.Ordinal) || tree.Contains("EnsureVegInZone"), "vegetation nie gubi się po wcześniejszym AddPrefab");
            T(wyg.Contains("cs.m_useDistance") && !wyg.Contains("cs.m_useDistance = 0f"), "kociołek: zasięg użycia stacji > 0");
            T(kPatch.Contains("OpenCraftGui") && kCraft.Contains("DoCraftPrefix") && kCraft.Contains("AddRecipe"), "E otwiera waniliowe okno, Wytwórz → warzenie");
            T(!Get("MagiaKociolek964Panel.cs").Contains("class MagiaKociolek964Panel") && input.IndexOf("MagiaKociolek964Panel") < 0, "brak nowego panelu IMGUI kociołka");
            T(mainChange != null && mainChange.Contains("## 0.40.964") && mainChange.IndexOf("## 0.40.964") < mainChange.IndexOf("## 0.40.963"), "CHANGELOG 0.40.964 na górze");
            string pkg = (pkgChange ?? "").Replace("\r\n", "\n");
            T(pkg.Length < 5000, "pkg CHANGELOG < 5000 znaków (" + pkg.Length + ")");
            T(pkg.IndexOf("eitr", StringComparison.OrdinalIgnoreCase) < 0, "pkg CHANGELOG bez eitr");
            int blocks = 0, off = 0;
            while ((off = pkg.IndexOf("## Aktualizacja", off, StringComparison.Ordinal)) >= 0) { blocks++; off += 5; }
            T(blocks == 5 && pkg.Contains("## Wcześniej"), "5 bloków Aktualizacja + Wcześniej");
            T(MagiaPkgNote4116.Current(pkg), "0.41.16: stary nagłówek paczki odłożony, paczka zostaje krótka i bez numeru wersji");
            T(MagiaPkgNote4116.Current(pkg), "0.41.16: stary nagłówek paczki odłożony, paczka zostaje krótka i bez numeru wersji");
            bool digits = false; for (int d = 0; d <= 99; d++) { if (pkg.Contains("0.40." + d.ToString("000")) || pkg.Contains("0.40." + d.ToString())) { digits = true; break; } }
            T(!digits, "pkg CHANGELOG bez numerów wersji");
            T(Get("MagiaSelfTest964.cs").IndexOf("MagiaRunicznaPlugin.", StringComparison.Ordinal) < 0 || Get("MagiaSelfTest964.cs").Contains("Get(\"MagiaRunicznaPlugin.cs\")"), "self-test 964 nie odwołuje się do typu wtyczki");
            checks = n;
            detail = fail == 0 ? "OK " + n + "/" + n : "FAIL " + fail + "/" + n + " " + sb;
            return fail == 0;
        }
    }
}
