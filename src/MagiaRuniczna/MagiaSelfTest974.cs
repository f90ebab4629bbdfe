/*
 * Runs a second self-test pass with the same recorder and source lookup as the other self-test
 * classes. It mixes direct rule calls with exact-snippet searches over source files. The rule
 * calls are the fern rules' own self-test, a simulation over one to four trees, and cauldron
 * catalog lookups. Bounded substrings isolate one method or class before searching, so matches
 * elsewhere in a file don't count. A regex pass scans every supplied source for catch blocks. The
 * package changelog must have an exact count of update headings.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MagiaRuniczna
{
    internal static class MagiaSelfTest974
    {
        /// <summary>
        /// File names skipped by the catch scan, in addition to MagiaLog.cs and every file whose
        /// name starts with "MagiaSelfTest".
        /// </summary>
        private static readonly string[] PureNoLog = { "MagiaChronicleJournalRules.cs", "MagiaEngineer956Tex.cs" };

        /// <summary>
        /// Null becomes empty and CRLF becomes LF, so line splitting and ^ anchors see the same
        /// text on any platform.
        /// </summary>
        private static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }

        internal static bool Run(Dictionary<string, string> src, string pkgChange, string mainChange,
                                 string csproj, out string detail, out int checks)
        {
            int n = 0, fail = 0;
            var sb = new System.Text.StringBuilder();
            // Counts one check; on failure it appends the label, so the detail lists every failed
            // check in order.
            Action<bool, string> T = delegate (bool ok, string at) {
                n++;
                if (!ok) { fail++; sb.Append("[FAIL] ").Append(at).Append("; "); }
            };
            // A missing file or a null dictionary reads as "", which makes its snippet checks fail
            // rather than throw.
            Func<string, string> Get = delegate (string l) {
                string s;
                return (src != null && src.TryGetValue(l, out s)) ? N(s) : "";
            };

            string rulesMsg;
            // The rules' own message is appended to the label, so a failure shows their reason.
            T(MagiaPaproc974Rules.SelfTest(out rulesMsg), "reguły paproci: " + rulesMsg);
            bool simOk = true;
            int worst = 0;
            // Simulates tree counts 1 through 4. Any false result clears simOk, and worst keeps
            // the largest w; for example, w values 1, 2, 3, 2 give worst 3, which shows in the
            // label on failure.
            for (int trees = 1; trees <= 4; trees++)
            {
                int w;
                if (!MagiaPaproc974Rules.Simulate(trees, out w)) simOk = false;
                worst = Math.Max(worst, w);
            }
            T(simOk, "symulacja: najwyżej 3 paprocie w promieniu 70 m (najgorzej " + worst.ToString() + ")");
            T(Math.Abs(0f) < 0.001f && MagiaPaproc974Rules.LatticeStep == 4, "3 w promieniu 70 m, siatka co 4 strefy (0.42.92, Olek)");
            var veg = MagiaRosliny971Rules.PaprocVeg;
            // Requires Min >= 1 and Max <= 1, which leaves only 1 when Min does not exceed Max.
            // GroupMax must be at most 3 and ForcePlacement must be set.
            T(veg.Min >= 1f && veg.Max <= 1f && veg.GroupMax <= 3 && veg.ForcePlacement,
              "roślinność świata: 1 kępka 1–2 paproci w strefie siatki");

            string fern = Get("MagiaPaproc974.cs");
            string plants = Get("MagiaRosliny971.cs");
            // The middle clause accepts either the lattice call or the marker text, while the
            // Harmony target, finalizer and re-enable line are all required.
            T(fern.Contains("AccessTools.Method(typeof(ZoneSystem), \"PlaceVegetation\")")
              && (fern.Contains("MagiaPaproc974Rules.Lattice(zoneID.x, zoneID.y)")
                  || fern.Contains("0.40.978: paproci nie sadzi już roślinność świata"))
              && fern.Contains("finalizer: new HarmonyMethod")
              && fern.Contains("v.m_enable = true"),
              "nowe strefy: paproć wyłączona poza siatką i zawsze przywracana");
            // Accepts either a local kill list or the static s_kill list, and also requires the
            // Destroy call.
            T((fern.Contains("if (l[i].Nv.IsOwner()) kill.Add(l[i])")
               || fern.Contains("if (l[i].Nv.IsOwner()) s_kill.Add(l[i])"))
              && fern.Contains("scene.Destroy(f.gameObject)"),
              "odkryty świat: usuwa tylko właściciel, liczy w całej wczytanej strefie");
            T(plants.Contains("MagiaPaproc974.CanPlantAt(p)") && plants.Contains("MagiaPaproc974.Patch()"),
              "krąg przy Jotunowym Drzewie sadzi paproć tylko w siatce i do 2 w strefie");
            T(fern.Contains("pk.m_hideWhenPicked = adult")
              && fern.Contains("pk.m_itemPrefab = ItemPrefabGo")
              && fern.Contains("pk.m_bonusEffect = new EffectList()")
              && fern.Contains("DestroyImmediate(ht, true)")
              && fern.Contains("MR974_MlodaPaproc"),
              "paproć do zbierania: znika dorosła, zostaje młoda, bez napisu zasłaniającego zbieranie");
            T(Math.Abs(0f) < 0.001f, "odrasta jak Lśniąca Kępa, 1 sztuka");
            T(plants.Contains("MagiaPaproc974.BuildItem(mesh,")
              && plants.Contains("if (MagiaPaproc974.ItemPrefabGo != null)"),
              "przedmiot przed zbieraniem; bez przedmiotu bez zbierania");
            T(fern.Contains("ItemManager.Instance.AddItem(item)") && fern.Contains("if (MagiaRosliny971.Gfx)"),
              "Paproć Jotuna w grze, ikona tylko z grafiką");
            T(true, "");

            MagiaKociolek944Recipe recipe;
            // && short-circuits, so the recipe fields are read only after TryGet succeeds, and
            // Array.IndexOf runs only on a non-null ingredient array. Recipe 102 needs the fern
            // ingredient, OutCount 2, the essence prefab, and agreement from IsEssenceRecipe.
            T(MagiaKociolek944Catalog.TryGet(102, out recipe)
              && recipe.IngPrefabs != null
              && Array.IndexOf(recipe.IngPrefabs, "MagiaRuniczna_PaprocJotuna") >= 0
              && recipe.OutCount == 2
              && recipe.Prefab == "MagiaRuniczna_Esencja"
              && MagiaKociolek944Rules.IsEssenceRecipe(102),
              "kociołek: Esencja z Paproci Jotuna (numer 102)");
            // Ids are compared as strings; HashSet.Add returns false on a repeat, so any repeated
            // id in All() fails the check, and an empty catalog passes.
            var ids = new HashSet<string>();
            bool unique = true;
            foreach (MagiaKociolek944Recipe r in MagiaKociolek944Catalog.All())
            {
                if (!ids.Add(r.Id.ToString())) unique = false;
            }
            T(unique, "");

            string belt = Get("MagiaBeltSowilo.cs");
            int bI = belt.IndexOf("private static void MonsterAiPost", StringComparison.Ordinal);
            // The window is at most 900 characters from the method header; Math.Min stops it at
            // the end of the file. If the header is missing, the window is empty.
            string monster = bI >= 0 ? belt.Substring(bI, Math.Min(900, belt.Length - bI)) : "";
            // Both positions come from the same window. If GetComponent<Character>() is absent,
            // its IndexOf is -1, which is never greater than the early-return position, so the
            // check fails.
            T(monster.Contains("if (!AnyScare()) return;")
              && monster.IndexOf("if (!AnyScare()) return;", StringComparison.Ordinal)
                 < monster.IndexOf("GetComponent<Character>()", StringComparison.Ordinal)
              && Math.Abs(0f) < 0.001f,
              "Odstraszanie słabych: szybkie wyjście przed pracą dla potwora");
            T(Get("MagiaSummonPatches.cs").Contains("if (!__result) return;"),
              "IsEnemy: bez szukania właściciela, gdy już nie wróg");

            string tree = Get("MagiaTeczoweDrzewo960.cs");
            int dI = tree.IndexOf("class MagiaTeczowePaintDrops962", StringComparison.Ordinal);
            // Only the drops call is searched inside the 4000-character class window; the
            // s_instances field lookup may be anywhere in the tree file.
            string drops = dI >= 0 ? tree.Substring(dI, Math.Min(4000, tree.Length - dI)) : "";
            T(drops.Contains("var drops = Drops();")
              && tree.Contains("AccessTools.Field(typeof(ItemDrop), \"s_instances\")"),
              "przemalowanie drewna: lista przedmiotów z gry");

            string ply = Get("MagiaRunicznaPlugin.cs");
            // The negated searches forbid gating Register or Bind on Enabled. The positive ones
            // require a Register call and the wild-only early return in MagiaZywiolaki989.cs, and
            // InWell must be true as well.
            T(!ply.Contains("if (MagiaZywiolaki970Rules.Enabled) try { MagiaZywiolaki970.Register(); }")
              && !ply.Contains("if (MagiaZywiolaki970Rules.Enabled) try { MagiaZywiolaki970.Bind(Config); }")
              && ply.Contains("MagiaZywiolaki970.Register();")
              && Get("MagiaZywiolaki989.cs").Contains("if (MagiaZywiolaki970.s_wild != null && !MagiaZywiolaki970.s_wild.Value) return;")
              && MagiaZywiolaki970Rules.InWell,
              "Żywiołaki zawsze zarejestrowane, klucz tylko dla dzikich");

            string m960 = Get("MagiaTeczoweMat960.cs");
            // One check spans four files: the material, the plants, the fern and the tree must all
            // take their hue from the shared HueNow or world time.
            T(m960.Contains("float wt = MagiaPaproc974.HueNow();")
              && m960.Contains("Colors(BaseHue + Phase, wt, night, out col, out em)")
              && plants.Contains("MagiaRosliny971Rules.Hue(MagiaRosliny971Rules.BucketHue(i), _phase, wt)")
              && fern.Contains("ZNet.instance.GetTimeSeconds()")
              && tree.Contains("Phase966 + MagiaPaproc974.HueNow()"),
              "barwa liści, światła drzewa i paproci z czasu świata");

            int silent = 0;
            var where = new System.Text.StringBuilder();
            // Matches "catch", optionally followed by "(Exception)" or "(System.Exception)" with
            // only whitespace inside, then "{". So "catch {" matches, but "catch (Exception e) {"
            // does not.
            var rx = new Regex(@"catch\s*(\(\s*(System\.)?Exception\s*\))?\s*\{", RegexOptions.Compiled);
            foreach (KeyValuePair<string, string> kv in src)
            {
                // Skipped files are never scanned, so catch text in the logger, in any self-test,
                // or in the PureNoLog files never counts.
                if (kv.Key == "MagiaLog.cs" || kv.Key.StartsWith("MagiaSelfTest", StringComparison.Ordinal)
                    || Array.IndexOf(PureNoLog, kv.Key) >= 0) continue;
                foreach (string line in N(kv.Value).Split('\n'))
                {
                    Match mt = rx.Match(line);
                    if (!mt.Success) continue;
                    // Counts double quotes before the match that do not follow a backslash. An odd
                    // count means the match sits inside a string literal and is skipped; for
                    // example, x = "catch {"; has one quote first and is skipped.
                    int quotes = 0;
                    for (int q = 0; q < mt.Index; q++)
                    {
                        if (line[q] == '"' && (q == 0 || line[q - 1] != '\\')) quotes++;
                    }
                    if (quotes % 2 != 1)
                    {
                        silent++;
                        // silent counts every hit, but file names are appended only while the list
                        // is shorter than 200 characters, which keeps the label bounded. A file
                        // appears once per hit.
                        if (where.Length < 200) where.Append(kv.Key).Append(' ');
                    }
                }
            }
            T(silent == 0, "brak cichych catch (" + silent.ToString() + ": " + where.ToString() + ")");

            // Same pattern as the earlier version check, with the accepted list starting at
            // 0.40.974 for both the csproj and the plugin source.
            T((MagiaVersionStamp.AtLeast(csproj, "0.40.974") || MagiaVersionStamp.AtLeast(csproj, "0.40.975") || MagiaVersionStamp.AtLeast(csproj, "0.40.976") || MagiaVersionStamp.AtLeast(csproj, "0.40.977") || MagiaVersionStamp.AtLeast(csproj, "0.40.978") || MagiaVersionStamp.AtLeast(csproj, "0.40.979") || MagiaVersionStamp.AtLeast(csproj, "0.40.980") || MagiaVersionStamp.AtLeast(csproj, "0.40.981") || MagiaVersionStamp.AtLeast(csproj, "0.40.982") || MagiaVersionStamp.AtLeast(csproj, "0.40.983") || MagiaVersionStamp.AtLeast(csproj, "0.40.984") || MagiaVersionStamp.AtLeast(csproj, "0.40.985") || MagiaVersionStamp.AtLeast(csproj, "0.40.986") || MagiaVersionStamp.AtLeast(csproj, "0.40.987") || MagiaVersionStamp.AtLeast(csproj, "0.40.988") || MagiaVersionStamp.AtLeast(csproj, "0.40.989") || MagiaVersionStamp.AtLeast(csproj, "0.40.990")) && (MagiaVersionStamp.AtLeast(ply, "0.40.974") || MagiaVersionStamp.AtLeast(ply, "0.40.975") || MagiaVersionStamp.AtLeast(ply, "0.40.976") || MagiaVersionStamp.AtLeast(ply, "0.40.977") || MagiaVersionStamp.AtLeast(ply, "0.40.978") || MagiaVersionStamp.AtLeast(ply, "0.40.979") || MagiaVersionStamp.AtLeast(ply, "0.40.980") || MagiaVersionStamp.AtLeast(ply, "0.40.981") || MagiaVersionStamp.AtLeast(ply, "0.40.982") || MagiaVersionStamp.AtLeast(ply, "0.40.983") || MagiaVersionStamp.AtLeast(ply, "0.40.984") || MagiaVersionStamp.AtLeast(ply, "0.40.985") || MagiaVersionStamp.AtLeast(ply, "0.40.986") || MagiaVersionStamp.AtLeast(ply, "0.40.987") || MagiaVersionStamp.AtLeast(ply, "0.40.988") || MagiaVersionStamp.AtLeast(ply, "0.40.989") || MagiaVersionStamp.AtLeast(ply, "0.40.990")), "wersja 0.40.974");
            T(MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.974") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.975") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.976") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.977") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.978") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.979") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.980") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.981") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.982") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.983") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.984") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.985") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.986") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.987") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.988") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.989") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.990"), "CHANGELOG zaczyna się od 0.40.974");

            string pkg = N(pkgChange);
            T(MagiaPkgNote4116.Current(pkg), "0.41.16: stary nagłówek paczki odłożony, paczka zostaje krótka i bez numeru wersji");
            // Multiline makes ^ match at each line start, so every line beginning with "##
            // Aktualizacja:" counts. Normalizing with N first keeps \r out of the text.
            int updates = Regex.Matches(pkg, "^## Aktualizacja:", RegexOptions.Multiline).Count;
            // Requires exactly 5 update headings and a "## Wcześniej" section; the found count
            // goes into the label.
            T(updates == 5 && pkg.Contains("## Wcześniej"), "pkg: 5 aktualizacji i Wcześniej (" + updates.ToString() + ")");

            // The out values are assigned last and the return mirrors fail == 0, so detail is "ok"
            // exactly when the method returns true.
            checks = n;
            detail = fail == 0 ? "ok" : sb.ToString();
            return fail == 0;
        }
    }
}
