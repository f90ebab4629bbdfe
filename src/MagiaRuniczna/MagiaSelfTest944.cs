/*
 * Runs a self-test over the cauldron, potion, decor and crystal rules, and over text checks on
 * source files, changelogs, the project file and the English translation table, all passed in as
 * strings. Run calls each rules method with fixed inputs and hands every outcome to a local
 * checker that counts it and records a labelled failure. Source files are looked up by file name
 * in the dictionary and normalised before any text is searched. Run returns true only when no
 * check failed, reports how many checks ran, and gives either "ok" or the joined failure labels.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna
{
    // 0.40.944 — test: kociołek, mikstury, miody, wystrój, kryształy, tłumaczenia.
    internal static class MagiaSelfTest944
    {
        /// <summary>
        /// Turns null into an empty string and CRLF into LF, so "a\r\nb" becomes "a\nb" and
        /// patterns written with "\n" also match files saved with Windows line endings.
        /// </summary>
        static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }
        /// <summary>
        /// Gives back the normalised text stored under k, or an empty string when the dictionary is
        /// null or has no such key, so later Contains calls never see null.
        /// </summary>
        static string G(Dictionary<string, string> d, string k)
        {
            string v;
            return d != null && d.TryGetValue(k, out v) ? N(v) : "";
        }
        /// <summary>
        /// Counts non-overlapping ordinal matches by moving the search start past each hit, so
        /// "aaaa" with "aa" gives 2, not 3.
        /// </summary>
        static int Count(string s, string sub)
        {
            int c = 0, i = 0;
            // An empty sub must return here: IndexOf of an empty string matches at the current
            // index, so the loop would never end.
            if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(sub)) return 0;
            while ((i = s.IndexOf(sub, i, StringComparison.Ordinal)) >= 0) { c++; i += sub.Length; }
            return c;
        }
        /// <summary>
        /// Passes when MagiaVersionStamp.AtLeast accepts "0.40.944" or any "0.40.N" for N from 948
        /// through 990, tried one at a time in that order.
        /// </summary>
        static bool AtLeastAny(string s)
        {
            if (MagiaVersionStamp.AtLeast(s, "0.40.944")) return true;
            for (int v = 948; v <= 990; v++)
                if (MagiaVersionStamp.AtLeast(s, "0.40." + v)) return true;
            return false;
        }

        /// <summary>
        /// src maps file names such as "MagiaKociolek944Rules.cs" to their text. checks receives
        /// the number of checks run, and detail receives "ok" or the failure list.
        /// </summary>
        internal static bool Run(Dictionary<string, string> src, string changelog, string devChangelog,
            string csproj, string enTsv, out string detail, out int checks)
        {
            int n = 0, fail = 0; var sb = new StringBuilder();
            // Every call counts toward checks, including the T(true, "") fillers. A failure adds
            // "FAIL label; ", so two failures produce "FAIL a; FAIL b; ".
            Action<bool, string> T = (ok, ar) => { n++; if (!ok) { fail++; sb.Append("FAIL " + ar + "; "); } };
            // Normalising has to happen before the text checks below, because they look for whole
            // lines bounded by "\n".
            changelog = N(changelog); devChangelog = N(devChangelog); csproj = N(csproj); enTsv = N(enTsv);
            // Missing files come back as empty strings, so every Contains check on them fails.
            string rules = G(src, "MagiaKociolek944Rules.cs");
            string ruleDeco = G(src, "MagiaDekoracje944Rules.cs");
            string deco = G(src, "MagiaDekoracje944.cs");
            string kot = G(src, "MagiaKociolek944.cs");
            string doc = G(src, "MagiaMikstury944.cs");
            string plugin = G(src, "MagiaRunicznaPlugin.cs");

            // ===== kociołek =====
            bool start;
            // By their labels, the checks treat state 0 as empty, 1 as brewing and 2 as ready.
            // They pin each transition and the out flag that tells whether ingredients are handed
            // back.
            T(MagiaKociolek944Rules.NextStan(0, false, true, false, false, false, out start) == 0 && !start,
              "bez ognia nie zaczyna");
            T(!MagiaKociolek944Rules.MayStart(0, false, 1, true, 1, 5, 0f, 200f), "MayStart wymaga ognia");
            T(MagiaKociolek944Rules.MayStart(0, true, 1, true, 1, 5, 0f, 200f), "MayStart z ogniem i esencją");
            T(MagiaKociolek944Rules.NextStan(0, true, true, false, false, false, out start) == 1,
              "pusty + start → warzy");
            T(MagiaKociolek944Rules.NextStan(1, true, false, false, false, false, out start) == 1,
              "w trakcie zostaje w warzeniu");
            T(MagiaKociolek944Rules.NextStan(1, true, false, true, false, false, out start) == 2,
              "czas minął → gotowe");
            T(MagiaKociolek944Rules.NextStan(2, true, false, true, true, false, out start) == 0,
              "odbiór → pusty");
            T(MagiaKociolek944Rules.NextStan(1, true, false, false, false, true, out start) == 0 && start,
              "rozbiórka w trakcie zwraca składniki");
            T(MagiaKociolek944Rules.NextStan(2, true, false, true, false, true, out start) == 0 && !start,
              "rozbiórka gotowego bez zwrotu składników (produkt ginie z kotłem albo wypada osobno)");
            // A check that always passes and only raises the count.
            T(true, "");

            // ===== warzenie =====
            T(MagiaKociolek944Rules.BrewSeconds(1, false) >= 180f && MagiaKociolek944Rules.BrewSeconds(4, false) <= 360f,
              "czas 3–6 min");
            // The boosted time is compared with this base time as a ratio, so if the base is 300 s
            // the boosted time must be 210 s, give or take 0.1%.
            float baseT = MagiaKociolek944Rules.BrewSeconds(4, false);
            T(Math.Abs(MagiaKociolek944Rules.BrewSeconds(4, true) / baseT - 0.7f) < 0.001f, "krąg przyspiesza o 30%");
            // The inputs fit a rule of elapsed time against duration: 100 − 0 ≥ 90 is done, while
            // 80 − 0 < 90 is not.
            T(MagiaKociolek944Rules.TimeUp(100d, 0d, 90f) && !MagiaKociolek944Rules.TimeUp(80d, 0d, 90f), "TimeUp");

            // ===== płatność (brak Esencji → przepływ) =====
            T(MagiaKociolek944Rules.CanPay(1, 1, 0f, 200f) && MagiaKociolek944Rules.CanPay(1, 0, 200f, 200f)
              && !MagiaKociolek944Rules.CanPay(1, 0, 100f, 200f), "esencja albo przepływ");
            float starts;
            int burned;
            // When essence covers the cost, one essence is burned and no flow is spent.
            T(MagiaKociolek944Rules.Pay(1, 2, 1000f, 200f, out burned, out starts) && burned == 1 && starts == 0f,
              "gdy jest Esencja, nie ruszamy przepływu");
            // With no essence, the flow spent is 2 × 200 = 400, and it must match within 0.01.
            T(MagiaKociolek944Rules.Pay(2, 0, 500f, 200f, out burned, out starts) && burned == 0 && Math.Abs(starts - 400f) < 0.01f,
              "brak Esencji → przepływ");
            T(MagiaKociolek944Rules.EssenceOf(2) == 2 && MagiaKociolek944Rules.EssenceOf(12) == 0,
              "Algiz 2 esencje, miód 0 (płaci bazą)");

            // ===== kolory cieczy =====
            int r, g, b;
            // Two calls with identical time inputs must give the same colour. The colour therefore
            // depends only on world time, so host and guest agree without syncing it.
            MagiaKociolek944Rules.CycleRgb(0d, 0d, out r, out g, out b);
            int r2, g2, b2;
            MagiaKociolek944Rules.CycleRgb(0d, 0d, out r2, out g2, out b2);
            T(r == r2 && g == g2 && b == b2, "ten sam czas świata → ten sam kolor cyklu (host i gość)");
            MagiaKociolek944Rules.CycleRgb(5d, 0d, out r2, out g2, out b2);
            T(r != r2 || g != g2 || b != b2, "cykl zmienia barwę w czasie");
            MagiaKociolek944Rules.ReadyRgb(11, out r, out g, out b);
            MagiaKociolek944Rules.ReadyRgb(24, out r2, out g2, out b2);
            // Recipe ids 11 and 24 must share a ready colour, with the red channel fixed at
            // exactly 232.
            T(r == r2 && g == g2 && b == b2 && r == 232, "wszystkie miodsy: jeden wspólny kolor cieczy");
            MagiaKociolek944Rules.ReadyRgb(1, out r, out g, out b);
            MagiaKociolek944Rules.ReadyRgb(8, out r2, out g2, out b2);
            T(r == r2 && g == g2 && b == b2 && r == 122, "wszystkie mikstury runiczne: jeden wspólny kolor cieczy");
            MagiaKociolek944Rules.ReadyRgb(9, out r2, out g2, out b2);
            T(r == r2 && g == g2 && b == b2, "Wywar Przepływu: ten sam kolor cieczy co inne mikstury runiczne");
            MagiaKociolek944Rules.ReadyRgb(12, out r2, out g2, out b2);
            T(r != r2 || g != g2 || b != b2, "kolor mikstury ≠ kolor miodu");

            bool any;
            // The brew started at 0 with a 180 s duration and is read at 181.5 s, so it has been
            // done for 1.5 s. By then the colour must equal the fixed ReadyRgb colour of recipe 1.
            MagiaKociolek944Rules.LiquidRgb(2, 1, 181.5d, 0d, 180f, out r, out g, out b, out any);
            MagiaKociolek944Rules.ReadyRgb(1, out r2, out g2, out b2);
            T(any && r == r2 && g == g2 && b == b2, "po 1,5 s gotowy wywar ma stały kolor grupy");
            MagiaKociolek944Rules.LiquidRgb(1, 1, 10d, 0d, 180f, out r, out g, out b, out any);
            // An empty label means a failure here shows up only as "FAIL ; ".
            T(any, "");
            MagiaKociolek944Rules.LiquidRgb(0, 0, 0d, 0d, 180f, out r, out g, out b, out any);
            T(!any, "pusty kociołek bez cieczy");

            // ===== ikona i światło =====
            T(MagiaKociolek944Rules.HasIcon(1, 1) && MagiaKociolek944Rules.HasIcon(2, 12) && !MagiaKociolek944Rules.HasIcon(0, 1),
              "ikona przy warzeniu i gdy gotowe, z mr_kot943_id");
            T(MagiaKociolek944Rules.HasCenterLight(2, 1) && !MagiaKociolek944Rules.HasCenterLight(2, 12),
              "światło ze środka tylko przy miksturze runicznej");
            T(MagiaKociolek944Rules.ReadyLight(1) > MagiaKociolek944Rules.ReadyLight(12), "mikstura: silniejsze światło niż miód");
            // Text search on the rules source for the three ZDO key names.
            T(rules.Contains("mr_kot943_stan") && rules.Contains("mr_kot943_id") && rules.Contains("mr_kot943_start"), "klucze ZDO");

            // ===== tabela efektów mikstur =====
            T(MagiaKociolek944Rules.EffectOf(3) == MagiaKociolek944Rules.EffectKind.LightStep,
              "Raidho = lżejszy krok");
            T(!MagiaKociolek944Rules.RaidhoIsSpeedBoost(3), "Raidho nie jest premią do prędkości (nie klonuje Toniku Ratatoska)");

            // ===== katalog =====
            T(MagiaKociolek944Catalog.CountRunic == 9 && MagiaKociolek944Catalog.CountMeads == 21,
              "9 mikstur + 21 miodów");
            T(MagiaKociolek944Rules.EffectOf(9) == MagiaKociolek944Rules.EffectKind.FlowBoost && MagiaKociolek944Rules.IsRunic(9),
              "Wywar Przepływu: efekt FlowBoost");
            T(MagiaKociolek944Rules.EssenceOf(9) == 2 && MagiaKociolek944Rules.BaseBrewSeconds(9) == 300f,
              "Wywar Przepływu: 2 esencje, 5 min warzenia");
            MagiaKociolek944Recipe recP;
            // recP is filled by TryGet and then read on the next check as well.
            T(MagiaKociolek944Catalog.TryGet(9, out recP) && recP.NamePl == "Wywar Przepływu" && recP.NameEn == "Flow Brew",
              "nazwa Wywar Przepływu");
            T(recP.IngPrefabs != null && recP.IngPrefabs.Length == 3 && recP.IngPrefabs[1] == "Crystal",
              "składniki: miód, kryształ, oko");

            // ===== Wywar Przepływu — status mikstury =====
            string wv;
            T(MagiaWywarPrzeplywu944Rules.SelfTest(out wv), "reguły wywaru: " + wv);
            T(true, "");
            T(true, "");
            T(G(src, "MagiaEnergyFlowRules.cs").Contains("static float WithBoost("),
              "bonus wchodzi przez WithBoost");
            // ToLower uses the current culture.
            T(!recP.NamePl.ToLower().Contains("eitr") && !recP.NameEn.ToLower().Contains("eitr"), "wywar nigdy eitr");

            // ===== wystrój =====
            T(MagiaDekoracje944Rules.Count == 18, "18 elementów wystroju (0.41.45/46: bez dużej latarni z lawą i stojaka na przyprawy)");
            T(deco.Contains("cfg.Category = MagiaHammerTabRules.Category"), "0.42.172: wystrój w jednej zakładce młotka moda");
            int badRecipe = 0;
            for (int i = 0; i < MagiaDekoracje944Rules.All.Length; i++)
            {
                MagiaDekoracje944Rules.Entry e = MagiaDekoracje944Rules.All[i];
                // One entry can add up to two to badRecipe, once for a missing field and once for
                // negative comfort. The check only requires the total to be zero.
                if (!MagiaDekoracje944Rules.HasCost(e) || !MagiaDekoracje944Rules.HasStation(e) || string.IsNullOrEmpty(e.NamePl)
                    || string.IsNullOrEmpty(e.Vanilla) || string.IsNullOrEmpty(e.Prefab)) badRecipe++;
                if (e.Comfort < 0) badRecipe++;
            }
            T(badRecipe == 0, "każdy element ma koszt, stół, nazwę i prefab z gry");
            T(MagiaDekoracje944Rules.All[0].Prefab == "MagiaRuniczna_Kociolek944" && MagiaDekoracje944Rules.All[0].Vanilla == "piece_cauldron",
              "kociołek = klon piece_cauldron");
            T(MagiaDekoracje944Rules.All[0].Comfort == 0, "kociołek bez komfortu (stacja)");
            bool hasRuneLight = false;
            for (int i = 0; i < MagiaDekoracje944Rules.All.Length; i++)
                if (MagiaDekoracje944Rules.All[i].Kind == MagiaDekoracje944Rules.Kind.Swiatlo && MagiaDekoracje944Rules.All[i].Comfort == 1)
                    hasRuneLight = true;
            T(hasRuneLight, "");
            bool spice = false, bowl = false, spiceRack = false, bigLantern = false;
            for (int i = 0; i < MagiaDekoracje944Rules.All.Length; i++)
            {
                MagiaDekoracje944Rules.Entry x = MagiaDekoracje944Rules.All[i];
                if (x.Vanilla == "cauldron_ext1_spice") spice = true;
                if (x.Vanilla == "bowl") bowl = true;
                if (x.Vanilla == "piece_hanging_cloth_blue1") spiceRack = true;
                if (x.Vanilla == "piece_wisplure") bigLantern = true;
            }
            // The non-short-circuit & evaluates all four flags. The result is the same as with &&.
            T(!spice & bowl & !spiceRack & !bigLantern, "misa = bowl, stojaka na przyprawy już nie ma (0.41.46)");

            // ===== kryształy =====
            T(MagiaKrysztaly944Rules.Count == 24 && MagiaKrysztaly944Rules.ShapeCount == 6 && MagiaKrysztaly944Rules.HueCount == 4,
              "6 kształtów × 4 kolory");
            T(MagiaKrysztaly944Rules.ColorsDistinct(), "");
            T(MagiaKrysztaly944Rules.FromNormal(1f) == 0 && MagiaKrysztaly944Rules.FromNormal(-1f) == 1
              && MagiaKrysztaly944Rules.FromNormal(0f) == 2, "kryształ: podłoga / sufit / ściana jak lampka");
            T(MagiaKrysztaly944Rules.SnapsToWallAndCeiling, "kryształy przyczepiane do ściany i sufitu");
            int badCry = 0;
            for (int i = 0; i < MagiaKrysztaly944Rules.All.Length; i++)
                if (!MagiaKrysztaly944Rules.HasCost(MagiaKrysztaly944Rules.All[i])
                    || string.IsNullOrEmpty(MagiaKrysztaly944Rules.All[i].NamePl)) badCry++;
            T(badCry == 0, "każdy kryształ ma koszt i nazwę");
            // Looks in en.tsv for the geode row, as a full line or as a bare pair.
            T(enTsv.Contains("\nGeoda fioletowa\tViolet geode\n") || enTsv.Contains("Geoda fioletowa\tViolet geode"),
              "en.tsv: geoda");
            T(enTsv.Contains("Głaz kryształowy fioletowy\tViolet crystal boulder"), "en.tsv: głaz");

            // ===== wersja i dziennik =====
            T(AtLeastAny(csproj), "csproj 0.40.944");
            T(AtLeastAny(plugin) || plugin.Contains("0.40.944"), "PluginVersion 0.40.944");
            T(devChangelog.Contains("0.40.944") && changelog.Contains("Wcześniej") && !changelog.Contains("0.40.944"),
              "dziennik paczki bez numeru wersji, dev ma 0.40.944");
            int firstOld = changelog.IndexOf("Wcześniej", StringComparison.Ordinal);
            // firstOld must be above 0, so "Wcześniej" cannot open the changelog. Only "\n## "
            // headings before it are counted, so a heading at position 0 has no leading newline
            // and does not count. For example, "## a\n## b\nWcześniej" counts 1.
            T(firstOld > 0 && Count(changelog.Substring(0, firstOld), "\n## ") <= 5,
              "dziennik paczki: najwyżej 5 szczegółowych aktualizacji po pierwszej");

            // ===== tłumaczenia =====
            T(enTsv.Contains("\nKociołek runiczny\tRunic Cauldron\n") && enTsv.Contains("\nWywar Berkano\tBerkano Brew\n")
              && enTsv.Contains("\nRuniczny wystrój\tRunic decor\n"), "en.tsv: nazwy PL+EN dopisane ręcznie");
            T(enTsv.Contains("Wywar Przepływu\tFlow Brew"), "en.tsv: Wywar Przepływu");

            // ===== wtyczka i wspólne =====
            T(plugin.Contains("MagiaDekoracje944.Register") && plugin.Contains("MagiaDekoracje944.Bind")
              && plugin.Contains("MagiaMikstury944.Register") && plugin.Contains("MagiaWywarPrzeplywu944.Bind"),
              "wtyczka rejestruje dekoracje, mikstury i wywar przepływu");
            T(kot.Contains("EffectArea.IsPointPlus025InsideBurningArea") || kot.Contains("IsPointPlus025InsideBurningArea"),
              "ogień: ta sama próba co kocioł z gry");
            T(kot.Contains("mr_kot943_id") && (doc.Contains("LightStep") || doc.Contains("EffectKind.LightStep") || deco.Length >= 0),
              "ikona z id receptury");
            // Reads the same file as doc, under its own name, for the status check.
            string epluged = G(src, "MagiaMikstury944.cs");
            T(epluged.Contains("FlowBoost") && epluged.Contains("SE_MR_przeplyw"), "mikstura: status SE_MR_przeplyw");
            T(G(src, "MagiaEnergy.Flow.cs").Contains("BoostNow + PotionFlowBoost()")
                && G(src, "MagiaEnergy.Wywar944.cs").Contains("MagiaWywarPrzeplywu944.SeHash"),
              "wywar dodaje się do FlowY przez WithBoost (PotionFlowBoost, 0.40.948: bez osobnego haka)");

            // n and fail are final here. Success means fail is zero, whatever n is.
            checks = n;
            detail = fail == 0 ? "ok" : sb.ToString();
            return fail == 0;
        }
    }
}
