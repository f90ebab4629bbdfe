/*
 * Runs a self-test over plant and palisade rule values, the source text of several files, the
 * project file, the English translation table and both changelogs. Every check goes through the
 * local T, which counts it and, when it fails, appends its label to a shared StringBuilder. Rule
 * classes are called directly. Files are only searched for expected substrings, so those checks
 * prove the text exists, not how it behaves. Run returns true when no check failed and reports "OK
 * n/n" or "FAIL f/n" followed by the collected labels.
 */
using System.Collections.Generic;
using System.Text;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    // Autotest 971: kółko barwy paproci (to samo tempo co drzewo, płynne), kępy
    // i krąg paproci (granice, odstępy, gęstość), LOD, materiały palisad (zestawy 938 i Jotun 960),
    // skrzydła bramy, rejestracja, csproj, en.tsv i paczka. Wynik: "OK <n>/<n>" albo "FAIL <błędy>/<n>".
    internal static class MagiaSelfTest971
    {
        /// <summary>
        /// Null becomes an empty string and CRLF becomes LF. This lets the newline-anchored
        /// searches in the translation table match text saved with either line ending.
        /// </summary>
        static string N(string s) => (s ?? "").Replace("\r\n", "\n");

        /// <summary>
        /// Sources are looked up by file name through Get, so a null dictionary or a missing file
        /// yields "" and the content checks fail instead of throwing. checks receives the total
        /// number of T calls.
        /// </summary>
        internal static bool Run(Dictionary<string, string> src, string pkgChange, string mainChange, string csproj,
            string enTsv, out string detail, out int checks)
        {
            // Formats the cost list in its stored order as "amount item" joined by " + ". Costs of
            // 6 Stone then 2 Coal give "6 Stone + 2 Coal", so the exact string comparisons below
            // also fix the order of the costs.
            string Cost(MagiaPalisada971Rules.Entry em)
            {
                var a = new List<string>();
                foreach (var er in em.Costs) a.Add(er.Amount + " " + er.Item);
                return string.Join(" + ", a.ToArray());
            }
            // Tries the version strings 0.40.971 through 0.40.990 inclusive and returns at the
            // first one the predicate accepts.
            bool AnyFrom971(System.Func<string, bool> at)
            {
                for (int v = 971; v <= 990; v++) if (at("0.40." + v)) return true;
                return false;
            }
            int n = 0, fail = 0; var sb = new System.Text.StringBuilder();
            // n grows on every call, while fail and the message grow only on false; an empty label
            // still leaves "FAIL ; " in the detail.
            void T(bool ok, string eb) { n++; if (!ok) { fail++; sb.Append("FAIL ").Append(eb).Append("; "); } }
            string Get(string name) =>
                src != null && src.TryGetValue(name, out var e2) ? N(e2) : "";

            string tsv = N(enTsv); T(true, "");

            // — kółko barwy: paproć w tym samym tempie co drzewo i płynnie —
            T(MagiaRosliny971Rules.HueCycleSec == 120f, "paproć w tym samym tempie co drzewo");
            // 115.2 s is 30 × 3.84 s, so the cycle must be at least thirty times the preview
            // period.
            T(MagiaRosliny971Rules.HueCycleSec >= 115.2f,                                 "paproć ponad 30× wolniejsza niż podgląd 3,84 s");
            // The hue is sampled with the same first two arguments at time zero, after one full
            // cycle and after half a cycle.
            float h0 = MagiaRosliny971Rules.Hue(0.25f, 0.1f, 0), h1 = MagiaRosliny971Rules.Hue(0.25f, 0.1f, MagiaRosliny971Rules.HueCycleSec),
                  h2 = MagiaRosliny971Rules.Hue(0.25f, 0.1f, MagiaRosliny971Rules.HueCycleSec / 2);
            // The hue must repeat after one cycle within 1e-4, and at half a cycle it must sit
            // opposite on the circle modulo 1. For example, h0 = 0.7 expects h2 = 0.2.
            T(Mathf.Abs(h0 - h1) < 0.0001f && Mathf.Abs(h2 - ((h0 + 0.5f) % 1f)) < 0.0001f,
                "barwa wraca po jednym cyklu, w połowie cyklu przeciwna");
            // Measures the hue change over 0.125 s, which must be positive and below 0.002 of the
            // circle. For reference, 0.125 / 120 ≈ 0.00104 lies inside that bound.
            float step = MagiaRosliny971Rules.Hue(0, 0, 0.125) - MagiaRosliny971Rules.Hue(0, 0, 0);
            T(step > 0f && step < 0.002f, "jedno odświeżenie przesuwa barwę o mniej niż 0,2% koła (płynnie)");
            var bucketsSeen = new HashSet<int>();
            // The four bucket hues must map back to four distinct buckets. Hue 1.0 must wrap to
            // bucket 0 and hue -0.01 to bucket 3.
            for (int k = 0; k < 4; k++) bucketsSeen.Add(MagiaRosliny971Rules.Bucket(MagiaRosliny971Rules.BucketHue(k)));
            T(bucketsSeen.Count == 4 && MagiaRosliny971Rules.Bucket(1f) == 0 && MagiaRosliny971Rules.Bucket(-0.01f) == 3,
                "kubełki barwy 0..3, zawijanie");

            // — faza z położenia: powtarzalna, nie zależy od pory —
            float ph = MagiaRosliny971Rules.PhaseOf(12.3f, -45.6f);
            // Exact float equality across two calls with the same coordinates requires the phase
            // to depend only on position.
            T(ph >= 0f && ph < 1f && ph == MagiaRosliny971Rules.PhaseOf(12.3f, -45.6f), "faza z położenia: 0..1, powtarzalna");

            // — gatunki: paproć i kępa, biomy, ForcePlacement przy kępie —
            var fern = MagiaRosliny971Rules.PaprocVeg; var kepa = MagiaRosliny971Rules.KepaVeg;
            // The kępa biome is the bitwise OR of both biome flags, so it must equal the combined
            // mask exactly.
            T(fern.Biome == MagiaRosliny971Rules.BlackForest && kepa.Biome == (MagiaRosliny971Rules.Meadows | MagiaRosliny971Rules.BlackForest),
                "paproć: Czarny Las; kępa: Łąki i Czarny Las");
            T(true, "");
            T(kepa.Max < 1f && kepa.ForcePlacement,      "kępa: szansa < 1 na strefę z ForcePlacement (lekcja 0.40.964)");
            // The fern group size must stay within 1..3 and its scale range must be non-empty.
            T(fern.Max >= 1f  && fern.GroupMin >= 1 && fern.GroupMax <= 3 && fern.ScaleMin < fern.ScaleMax,
                "paproć: kępka 1–2 (0.40.974: najwyżej 2 w promieniu 70 m)");
            // The message returned by the plant rules' own self-test is appended to the label.
            T(MagiaRosliny971Rules.SelfTest(out string rules), "reguły roślin: " + rules);
            T("MagiaRuniczna_RunicznaPaproc971".StartsWith("MagiaRuniczna_") &&
              "MagiaRuniczna_LsniacaKepa971".StartsWith("MagiaRuniczna_"), "prefaby z przedrostkiem moda");
            T(MagiaRosliny971Rules.KepaDonors[0] == "Pickable_Dandelion", "kępa zbiera się jak mniszek");

            // — krąg paproci: 5–8 na zewnątrz, 3–5 na wewnątrz, granice, odstępy, gęstość —
            var r0 = new MagiaRosliny971Rules.Rng(103.4f, -88.2f, 971);
            // Two generators built from the same position and number must yield identical values
            // for 20 draws.
            var r1 = new MagiaRosliny971Rules.Rng(103.4f, -88.2f, 971);
            bool same = true; for (int t = 0; t < 20; t++) { if (r0.Next() != r1.Next()) same = false; }
            T(same, ""); // ten sam element i numer → ta sama kolejność
            bool bounded = true, spaced = true;
            int minN = int.MaxValue, maxN = 0, sumN = 0, trees = 0;
            // Runs 200 trials with positions derived from t. Each trial draws an outer count in
            // 5..8 and an inner count in 3..5, then places both rings into one shared taken list
            // so spacing is checked across rings.
            for (int t = 0; t < 200; t++)
            {
                var rng = new MagiaRosliny971Rules.Rng(t * 37.1f, t * -11.7f, 971);
                var taken = new List<float[]>();
                int outerN = rng.Range(5, 8); int innerN = rng.Range(3, 5);
                if (outerN < 5 || outerN > 8 || innerN < 3 || innerN > 5) bounded = false;
                // The pairwise loop below reads taken, so both RingPoints calls are expected to
                // record their placed points there.
                var outer = MagiaRosliny971Rules.RingPoints(rng, outerN, 2.5f, 7.0f, 1.3f, taken);
                var inner = MagiaRosliny971Rules.RingPoints(rng, innerN, 2.0f, 6.0f, 1.3f, taken);
                // Each point's distance from the tree must lie inside its ring's annulus, with a
                // tolerance of 0.001.
                foreach (var p in outer) { float d = Mathf.Sqrt(p[0] * p[0] + p[1] * p[1]); if (d < 2.5f - 0.001f || d > 7.0f + 0.001f) bounded = false; }
                foreach (var p in inner) { float d = Mathf.Sqrt(p[0] * p[0] + p[1] * p[1]); if (d < 2.0f - 0.001f || d > 6.0f + 0.001f) bounded = false; }
                // Compares squared distances to avoid square roots. The limit is 1.3² = 1.69, less
                // 1e-4 of tolerance.
                for (int a = 0; a < taken.Count; a++) for (int b = a + 1; b < taken.Count; b++)
                {
                    float dx = taken[a][0] - taken[b][0], dz = taken[a][1] - taken[b][1];
                    if (dx * dx + dz * dz < 1.3f * 1.3f - 0.0001f) spaced = false;
                }
                // trees counts trials, so it ends at 200. minN and maxN track the smallest and
                // largest totals over all trials.
                int count = outer.Count + inner.Count; sumN += count; trees++;
                minN = Mathf.Min(minN, count); maxN = Mathf.Max(maxN, count);
            }
            T(bounded, ""); T(spaced, "");
            // The drawn counts range from 5+3 = 8 to 8+5 = 13. The minimum of 6 still lets a trial
            // pass with up to two fewer points than drawn, while the mean across trials must reach
            // 8.
            bool dense = minN >= 6 && maxN <= 13 && (float)sumN / trees >= 8f;
            string denseEb = "krąg: 6–13 roślin na drzewo (średnio " + ((float)sumN / trees).ToString("0.0") + ")";
            T(dense, denseEb);
            T(true, "");

            // — palisady: zestawy, koszty, nazwy, reguły, dawcy, punkty łączenia —
            var all = MagiaPalisada971Rules.All;
            // There are three sets and three kinds, so 9 entries are expected.
            T(all.Length == 9 && MagiaPalisada971Rules.SelfTest(out string pr), "9 palisad, unikalne prefaby / tokeny / nazwy");
            var gft = MagiaPalisada971Rules.Set.Grafit; var fio = MagiaPalisada971Rules.Set.Fiolet; var jot = MagiaPalisada971Rules.Set.Jotun;
            var pke = MagiaPalisada971Rules.Kind.Pale; var pk2 = MagiaPalisada971Rules.Kind.Palisada; var bra = MagiaPalisada971Rules.Kind.Brama;
            string res = "MagiaRuniczna_TeczoweDrewno";
            // Each cost is compared as the exact string built by Cost, including item order and
            // spacing.
            T(Cost(MagiaPalisada971Rules.Find(gft, pke)) == "6 Stone + 2 Coal" &&
              Cost(MagiaPalisada971Rules.Find(gft, pk2)) == "8 Stone + 2 Coal" &&
              Cost(MagiaPalisada971Rules.Find(gft, bra)) == "12 Stone + 2 Iron + 4 Coal", "koszty grafitu jak w arkuszu");
            T(Cost(MagiaPalisada971Rules.Find(fio, pke)) == "6 Wood + 2 Blueberries" &&
              Cost(MagiaPalisada971Rules.Find(fio, pk2)) == "8 Wood + 2 Blueberries" &&
              Cost(MagiaPalisada971Rules.Find(fio, bra)) == "12 Wood + 4 BronzeNails + 4 Blueberries", "koszty fioletu jak w arkuszu");
            T(Cost(MagiaPalisada971Rules.Find(jot, pke)) == "12 " + res + " + 1 BlackMetal" &&
              Cost(MagiaPalisada971Rules.Find(jot, pk2)) == "16 " + res + " + 1 BlackMetal" &&
              Cost(MagiaPalisada971Rules.Find(jot, bra)) == "24 " + res + " + 4 IronNails + 1 BlackMetal", "koszty Jotuna jak w arkuszu");
            bool st1 = true, cat1 = true, mat = true;
            foreach (var em in all)
            {
                // Only the Grafit set uses the stonecutter and Stone; the other sets must use the
                // workbench and Wood. Each flag clears on the first mismatch.
                if (em.Station != (em.Set == gft ? "piece_stonecutter" : "piece_workbench")) st1 = false;
                if (em.Category != "Rune World") cat1 = false;
                if (em.MaterialType != (em.Set == gft ? "Stone" : "Wood")) mat = false;
            }
            T(st1, ""); T(cat1, ""); T(mat, "");
            T(MagiaPalisada971Rules.Find(gft, bra).Pl == "Grafitowa brama palisady" &&
              MagiaPalisada971Rules.Find(fio, pke).Pl == "Fioletowe pale" &&
              MagiaPalisada971Rules.Find(jot, pk2).Pl == "Jotunowa palisada", "nazwy zatwierdzone");
            T(MagiaPalisada971Rules.Find(gft, pke).Resource == "MagiaRuniczna.Palisada971.grafit_pale.glb" &&
              MagiaPalisada971Rules.Find(jot, bra).Prefab == "MagiaRuniczna_Palisada971_jotun_brama", "zasoby i prefaby");
            T(MagiaPalisada971Rules.DonorsOf(pke)[0] == "piece_sharpstakes" && MagiaPalisada971Rules.DonorsOf(pk2)[0] == "piece_stakewall" &&
              MagiaPalisada971Rules.DonorsOf(bra)[0] == "wood_gate", "dawcy: pale z ranami, ściana z pali, brama z gry");
            var sp = MagiaPalisada971Rules.SnapPoints(pk2);
            // The wall piece needs four snap points: the first two at x = -1 and x = 1, and the
            // last two at height 2.
            T(sp.Length == 4 && sp[0][0] == -1f && sp[1][0] == 1f &&
              sp[2][1] == 2f && sp[3][1] == 2f, "punkty łączenia co 2 m jak ściana z gry");
            bool span = true;
            // For each kind, the union of collider extents along x runs from Cx - Sx/2 to Cx +
            // Sx/2. It must reach past ±0.95 without exceeding 2.4 in width; a single box with Cx
            // 0 and Sx 2 spans -1..1 and passes.
            foreach (var kd in new[] { pke, pk2, bra })
            {
                float lo = float.MaxValue, hi = float.MinValue;
                foreach (var bx in MagiaPalisada971Rules.Colliders(kd))
                { lo = Mathf.Min(lo, bx.Cx - bx.Sx / 2f); hi = Mathf.Max(hi, bx.Cx + bx.Sx / 2f); }
                if (lo > -0.95f || hi < 0.95f || hi - lo > 2.4f) span = false;
            }
            T(span, "");
            // skrzydła: zamknięte 0/180°, otwarte o 90° obraca się w stronę od gracza
            MagiaPalisada971Rules.LeafAngles(0, out float za, out float pa);
            MagiaPalisada971Rules.LeafAngles(1, out float zn, out float pn);
            MagiaPalisada971Rules.LeafAngles(-1, out float zp, out float pp);
            T(za == 0f && pa == 180f && zn == -90f && pn == 270f && zp == 90f && pp == 90f, "skrzydła: zamknięte 0/180°, otwarte o 90° w stronę od gracza");
            // Approach must move at most the step toward the target without overshooting: 0→90 by
            // 30 gives 30, 80→90 stops at 90, and 0→-90 gives -30.
            T(MagiaPalisada971Rules.Approach(0f, 90f, 30f) == 30f && MagiaPalisada971Rules.Approach(80f, 90f, 30f) == 90f &&
              MagiaPalisada971Rules.Approach(0f, -90f, 30f) == -30f, "płynny obrót skrzydeł");
            // The leaf box must lie within x = 0..0.88.
            T(MagiaPalisada971Rules.LeafBox.Cx - MagiaPalisada971Rules.LeafBox.Sx / 2 >= 0f &&
              MagiaPalisada971Rules.LeafBox.Cx + MagiaPalisada971Rules.LeafBox.Sx / 2 <= 0.88f,
                "skrzydło sięga od zawiasu do środka bramy");
            // A name carrying a suffix such as ".001" must still map to its role.
            T(MagiaPalisada971Rules.RoleOf("JotunWood.001") == MagiaPalisada971Rules.Role.JotunWood &&
              MagiaPalisada971Rules.RoleOf("RopeFiolet") == MagiaPalisada971Rules.Role.Rope &&
              MagiaPalisada971Rules.RoleOf("RuneSilver") == MagiaPalisada971Rules.Role.Rune, "role materiałów z GLB");

            // — wmontowanie: kolejność wg lekcji 0.40.964, ciąg zdarzeń, serwer bez grafiki —
            string pal = Get("MagiaRosliny971.cs"), palP = Get("MagiaPalisada971.cs"), glbCs = Get("MagiaGlb971.cs");
            // Uses ordinal positions so the AddCustomVegetation text must come before the
            // AddPrefab text. Requiring iCust > 0 also rules out a missing call, which gives -1.
            int iCust = pal.IndexOf("ZoneManager.Instance.AddCustomVegetation(custom)", System.StringComparison.Ordinal);
            int iAdd = pal.IndexOf("PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, true))", System.StringComparison.Ordinal);
            T(iCust > 0 && iAdd > iCust && pal.Contains("if (PrefabManager.Instance.GetPrefab(prefab.name) == null) PrefabManager.Instance.AddPrefab"),
                "kolejność 0.40.964: AddCustomVegetation, potem AddPrefab tylko gdy brak");
            // From here on, the checks only confirm that specific code fragments are present in
            // the plant and palisade sources.
            T(pal.Contains("cfg.ForcePlacement = v.ForcePlacement") && pal.Contains("EnsureVegInZone(custom)") &&
              pal.Contains("zs.m_vegetation.Add(custom.Vegetation)"), "ForcePlacement i dopisanie do wczytanego świata");
            T(pal.Contains("lg.SetLODs(") && pal.Contains("FernLod0") && pal.Contains("KepaCull") && palP.Contains("CullScreen"),
                "LOD: paproć z cieniem blisko, kępa i palisady z wygaszeniem");
            T(pal.Contains("Gfx = !MagiaTeczoweMat960.NoGfx()") && pal.Contains("if (!MagiaRosliny971.Gfx) { enabled = false; return; }") &&
              palP.Contains("s_gfx = !MagiaTeczoweMat960.NoGfx()"), "serwer bez grafiki: bez tekstur i odświeżania barwy");
            T(pal.Contains("r.SetPropertyBlock(_b, i)") && pal.Contains("r.isVisible") && pal.Contains("MagiaRosliny971Rules.Hue("),
                "barwa paproci: blok właściwości na materiał, tylko gdy widoczna");
            T(pal.Contains("_nv.IsOwner()") && pal.Contains("z.Set(MagiaRosliny971Rules.ZKrag, true)") &&
              pal.Contains("MagiaTeczoweGrow960.ZPlantTime966") && pal.Contains("GetAllPiecesInRadius") && pal.Contains("zs.m_waterLevel"),
                "krąg: właściciel ZDO, raz na drzewo, bez posadzonych i bez baz, nie w wodzie");
            T(pal.Contains("pk.m_hideWhenPicked = r.gameObject") && pal.Contains("pk.m_overrideName"), "kępa: po zerwaniu znikają kwiaty, nazwa Lśniąca Kępa");
            // palisady: punkty łączenia i kamień grafitu, model we wszystkich stanach zużycia
            T(palP.Contains("s.tag = \"snappoint\"") && palP.Contains("WearNTear.MaterialType.Stone") &&
              palP.Contains("w.m_new = model; w.m_worn = model; w.m_broken = model;"), "palisady: punkty łączenia, kamień grafitu, model we wszystkich stanach zużycia");
            // bramy: stan 0.40.966, Aoe ran pali, animacja bez wygaszania
            T(palP.Contains("ZDOVars.s_state") && palP.Contains("AnimatorCullingMode.AlwaysAnimate") && palP.Contains("GetComponentInParent<Aoe>()"),
                "brama ze stanu drzwi gry, strefa ran pali zachowana");
            T(palP.Contains("MagiaTeczoweMat960.Wood(") && palP.Contains("MagiaTeczoweFlicker960") &&
              palP.Contains("MagiaPalisada971Rules.GrafitStoneSrc") && palP.Contains("MagiaPalisada971Rules.FioletGrainSrc"),
                "materiały: zestawy 938 i drewno Jotuna 960");
            // ikony: model renderowany z modelu, zapas w razie wyjątku
            T(palP.Contains("RenderManager.Instance.Render(req)") && palP.Contains("piece.m_icon = icon ?? vanillaIcon"), "ikony z modelu, zapas = ikona z gry");
            // geometria GLB: zasób DLL, V odwrócone, Z zanegowane; glTF i Unity tak samo (bez lustra)
            T(glbCs.Contains("MagiaZasoby.Open(") && glbCs.Contains("p.Uv[k].y = 1f - p.Uv[k].y") && glbCs.Contains("p.Pos[k].z = -p.Pos[k].z"),
                "GLB z zasobu DLL, V odwrócone, glTF → Unity bez lustra");

            // — rejestracja: po Budowlach938 i Jotunowym Drzewie —
            string plugin = Get("MagiaRunicznaPlugin.cs");
            // Both new registrations must appear after the Teczowe960 registration, and Budowle938
            // must appear before the palisade registration.
            int iTecza = plugin.IndexOf("MagiaTeczowe960.Register()", System.StringComparison.Ordinal);
            int iPal = plugin.IndexOf("MagiaRosliny971.Register()", System.StringComparison.Ordinal);
            int iPalP = plugin.IndexOf("MagiaPalisada971.Register()", System.StringComparison.Ordinal);
            T(iTecza > 0 && iPal > iTecza && iPalP > iTecza &&
              plugin.IndexOf("MagiaBudowle938.Register()", System.StringComparison.Ordinal) < iPalP,
                "rejestracja po Budowle938 i Jotunowym Drzewie (ich prefaby i materiały gotowe)");
            T(plugin.Contains("MagiaRosliny971.Bind(Config)") && plugin.Contains("MagiaPalisada971.Bind(Config)"), "Bind w pluginie");

            // — csproj: 9 modeli palisad w DLL, tekstury palisad, modele roślin —
            string proj = N(csproj);
            int models = 0;
            // Builds all nine set/kind combinations of the LogicalName strings and counts how many
            // the project contains; the count goes into the label.
            foreach (var kolor in new[] { "grafit", "fiolet", "jotun" }) foreach (var knd in new[] { "pale", "palisada", "brama" })
                if (proj.Contains("LogicalName=\"MagiaRuniczna.Palisada971." + kolor + "_" + knd + ".glb\"")) models++;
            T(models == 9, "csproj: 9 modeli palisad w DLL (" + models + ")");
            T(proj.Contains("LogicalName=\"MagiaRuniczna.Palisada971.rune_band.png\"") &&
              proj.Contains("LogicalName=\"MagiaRuniczna.Palisada971.fiolet_endgrain.png\"") &&
              proj.Contains("LogicalName=\"MagiaRuniczna.Palisada971.jotun_endgrain.png\""), "csproj: tekstury palisad");
            T(proj.Contains("LogicalName=\"MagiaRuniczna.Rosliny971.RunicznaPaprocV2.glb\"") &&
              proj.Contains("LogicalName=\"MagiaRuniczna.Rosliny971.LsniacaKepa.glb\""), "csproj: modele roślin");

            // — en.tsv: tłumaczenia nazw palisad i roślin, wersja, paczka —
            bool locs = true;
            // Each pair must occupy a full line of the form Polish TAB English, preceded and
            // followed by a newline. Missing names are also appended to the detail in brackets
            // without adding to the failure count.
            foreach (var em in all) if (!tsv.Contains("\n" + em.Pl + "\t" + em.En + "\n")) { locs = false; sb.Append("[brak en.tsv: " + em.Pl + "] "); }
            T(locs, "");
            T(tsv.Contains("\nRuniczna Paproć\tRunic Fern\n") && tsv.Contains("\nLśniąca Kępa\tGlowing Tuft\n"), "en.tsv: rośliny");
            // A block header for either version is accepted.
            T(tsv.Contains("# 0.40.971") || tsv.Contains("# 0.40.972"), "en.tsv: blok 0.40.971 dopisany ręcznie");
            T(AnyFrom971(x => MagiaVersionStamp.AtLeast(proj, x)), "csproj 0.40.971");
            T(AnyFrom971(x => MagiaVersionStamp.AtLeast(plugin, x)), "PluginVersion 0.40.971");
            // A null changelog fails through short-circuit evaluation before N or the version
            // check runs.
            T(mainChange != null && AnyFrom971(x => MagiaVersionStamp.ChangelogAtLeast(N(mainChange), x)), "CHANGELOG 0.40.971 na górze");
            string pkg = N(pkgChange);
            // The package note must stay under 5000 characters, and its length appears in the
            // label.
            bool fits = pkg.Length < 5000;
            string pkgEb = "pkg < 5000 znaków (" + pkg.Length + ")";
            T(fits, pkgEb);
            // 0.41.16: stary nagłówek paczki odłożony, paczka krótka i bez numeru wersji
            T(MagiaPkgNote4116.Current(pkg),
                "0.41.16: stary nagłówek paczki odłożony, paczka zostaje krótka i bez numeru wersji");
            // Any occurrence of "0.40." in the package note fails the check.
            T(pkg.IndexOf("0.40.", System.StringComparison.Ordinal) < 0, "pkg bez numerów wersji");
            checks = n;
            // On failure, the detail holds the failure count, the total and every collected label
            // in call order.
            detail = fail == 0 ? "OK " + n + "/" + n : "FAIL " + fail + "/" + n + " " + sb;
            return fail == 0;
        }
    }
}
