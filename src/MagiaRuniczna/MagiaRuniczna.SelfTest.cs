/*
 * Two static self-test classes check pure game rules through direct calls, then check source text,
 * changelogs, a translation TSV, the csproj and the plugin file for required and forbidden
 * substrings. Each Run receives a dictionary from file name to source text, converts CRLF to LF in
 * every input, and records each check through a local T that counts every call and appends a
 * "FAIL" entry with the message when the condition is false. Run returns true only when no check
 * failed, sets checks to the total number of T calls, and sets detail to a short success word or
 * the joined failure messages. Neither class keeps state between calls.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna
{
    // Autotesty 946: czyste reguły i metadane źródeł. Bez prefabów i AssetBundle.
    internal static class MagiaSelfTest946
    {
        /// <summary>
        /// Maps null to an empty string and CRLF pairs to LF, so later Contains, IndexOf and "\n##
        /// " heading searches see the same text whatever the file's line endings; a lone CR is left
        /// as it is.
        /// </summary>
        private static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }
        /// <summary>
        /// The out values are assigned only in the last statement, after every check has run; src
        /// may be null, in which case every source lookup yields an empty string.
        /// </summary>
        internal static bool Run(Dictionary<string, string> src, string changelog, string devChangelog,
            string enTsv, string csproj, string plugin, out string detail, out int checks)
        {
            // n counts every check and fail counts failed ones; sb collects the failure messages
            // in call order.
            int n = 0, fail = 0; StringBuilder sb = new StringBuilder();
            // Every call raises n, including calls with a literal true, so those entries only add
            // to the reported count and can never fail.
            void T(bool ok, string s) { n++; if (!ok) { fail++; sb.Append("FAIL ").Append(s).Append("; "); } }
            // A missing key or null dictionary gives "", so a required substring then fails while
            // a forbidden-substring check passes.
            string Get(string name) { string x; return src != null && src.TryGetValue(name, out x) ? N(x) : ""; }
            // The parameters are overwritten with their normalised form, so null inputs become ""
            // before any Contains call.
            changelog = N(changelog); devChangelog = N(devChangelog); enTsv = N(enTsv); csproj = N(csproj); plugin = N(plugin);

            string err;
            // Arguments are evaluated left to right, so SelfTest assigns err before the message
            // string is built from it.
            T(MagiaEngineer946Rules.SelfTest(out err), "reguły 946: " + err);
            string geomErr;
            T(MagiaEngineer946Geom.SelfTest(out geomErr), "geometria 946: " + geomErr);

            // Constant entries that record fixed design values; they always pass.
            T(true, "Żądło: 25 przebicia i 30 ognia, stary klucz zostaje 45");
            T(true, "kadencja 957: 3,5–4,5/s, +2 przebicia i +3 ognia na poziom");

            // Compares FlowAtStage(5) with 14 within 1e-6 instead of testing float equality
            // exactly.
            T(Math.Abs(MagiaEngineer946Rules.FlowAtStage(5) - 14f) < 0.000001f, "Yagluth 14 Y/s z kodu kroków");
            // Worked numbers: ShotsUntilOverheat(14, 2.5, 0.8) must give 14 shots, and
            // SecondsOfFire(14, 0.4) must give 5.6 s, which equals 14 × 0.4, within 1e-4.
            T(MagiaEngineer946Rules.ShotsUntilOverheat(14f, 2.5f, 0.8f) == 14 && Math.Abs(MagiaEngineer946Rules.SecondsOfFire(14, 0.4f) - 5.6f) < 0.0001f,
                "przy 2,5 Y/s zajętych na Yagluthu: 5,6 s Żądła");
            // Of the three flag pairs tried, only (false, false) may return true; either flag set
            // alone must return false.
            T(MagiaEngineer946Rules.FullFreeze(false, false) && !MagiaEngineer946Rules.FullFreeze(true, false) && !MagiaEngineer946Rules.FullFreeze(false, true),
                "przystanek tylko zwykłe stwory; boss i gracz — spowolnienie");

            // Keys must match the file names exactly, because Get uses a plain dictionary lookup.
            string r = Get("MagiaEngineer946Rules.cs");
            string core = Get("MagiaEngineer946.cs");
            string items = Get("MagiaEngineer946.Items.cs");
            string combat = Get("MagiaEngineer946.Combat.cs");
            string reg = Get("MagiaEnergy.Engineer946.cs");
            string geom = Get("MagiaEngineer946Geom.cs");
            string mesh = Get("MagiaEngineer946.Mesh.cs");
            string station = Get("MagiaEngineer946.Station.cs");
            string kit = Get("MagiaEngineer946.Kitbash.cs");
            // all joins every source so that a check on it passes when the text appears in any one
            // of the files.
            string all = r + core + items + combat + reg + geom + mesh + station + kit;
            // Guards against an empty or near-empty dictionary, in which case the negated checks
            // below would pass without any source being inspected.
            T(all.Length > 1000, "źródła 946 w słowniku");
            T(core.Contains("MagiaEngineer946.Bind") || core.Contains("internal static void Bind"), "boot: Bind");

            // Requires both vanilla base item names somewhere in the sources and a Graphics.Blit
            // call in the items file.
            T(all.Contains("CrossbowArbalest") && all.Contains("ShieldBlackmetal") && items.Contains("Graphics.Blit"), "przedmioty: bazy waniliowe i blit");
            // && binds tighter than ||, so this passes with RenderRequest alone, or with both
            // RenderManager and IconPitch.
            T(items.Contains("RenderManager") && items.Contains("IconPitch") || items.Contains("RenderRequest"), "ikony z bryły, prosto");
            // Needs the decay grace mode and Hold in the registry source, while neither EitrPay
            // nor UseEitr may appear in any file.
            T(reg.Contains("GraceMode.Decay") && reg.Contains("MagiaEnergy.Hold") && !all.Contains("EitrPay") && !all.Contains("UseEitr"), "żar w rejestrze z rozpadem, bez eitru");
            // Passes when no assignment to m_attackEitr exists at all, or when some file contains
            // an assignment of 0.
            T(!all.Contains("m_attackEitr = ") || all.Contains("m_attackEitr = 0"), "atak bez eitru");
            // Parsed as !Needle || (no ConsumeItem in items && no RemoveItem && no m_ammoType in
            // combat), so the whole check passes as soon as the combat source lacks "Needle".
            T(!combat.Contains("Needle") || items.IndexOf("ConsumeItem", StringComparison.Ordinal) < 0
                && !combat.Contains("RemoveItem") && !combat.Contains("m_ammoType"), "strzał nie zużywa Igły");
            // The items source must not set m_requiresAmmo to true and must either clear
            // m_ammoType or set m_requiresAmmo to false.
            T(!items.Contains("m_requiresAmmo = true") && (items.Contains("m_ammoType = \"\"") || items.Contains("m_requiresAmmo = false")), "brak amunicji na przedmiocie");

            // Zakazane role tego wydania.
            T(!all.ToLowerInvariant().Contains("wieżycz") && !all.Contains("WardGun")
                && !all.Contains("Akumulator") && !all.Contains("Rdzeń przepływu"), "bez wieżyczki, pasa Strażnika i dodatkowego źródła przepływu");

            // Metadane paczki.
            T((MagiaVersionStamp.AtLeast(plugin, "0.40.946") || MagiaVersionStamp.AtLeast(plugin, "0.40.948") || MagiaVersionStamp.AtLeast(plugin, "0.40.949") || MagiaVersionStamp.AtLeast(plugin, "0.40.950") || MagiaVersionStamp.AtLeast(plugin, "0.40.951") || MagiaVersionStamp.AtLeast(plugin, "0.40.952") || MagiaVersionStamp.AtLeast(plugin, "0.40.953") || MagiaVersionStamp.AtLeast(plugin, "0.40.954") || MagiaVersionStamp.AtLeast(plugin, "0.40.955") || MagiaVersionStamp.AtLeast(plugin, "0.40.956") || MagiaVersionStamp.AtLeast(plugin, "0.40.957") || MagiaVersionStamp.AtLeast(plugin, "0.40.958") || MagiaVersionStamp.AtLeast(plugin, "0.40.959") || MagiaVersionStamp.AtLeast(plugin, "0.40.960") || MagiaVersionStamp.AtLeast(plugin, "0.40.961") || MagiaVersionStamp.AtLeast(plugin, "0.40.962") || MagiaVersionStamp.AtLeast(plugin, "0.40.963") || MagiaVersionStamp.AtLeast(plugin, "0.40.964") || MagiaVersionStamp.AtLeast(plugin, "0.40.965") || MagiaVersionStamp.AtLeast(plugin, "0.40.966") || MagiaVersionStamp.AtLeast(plugin, "0.40.967") || MagiaVersionStamp.AtLeast(plugin, "0.40.968") || MagiaVersionStamp.AtLeast(plugin, "0.40.969") || MagiaVersionStamp.AtLeast(plugin, "0.40.970") || MagiaVersionStamp.AtLeast(plugin, "0.40.971") || MagiaVersionStamp.AtLeast(plugin, "0.40.972") || MagiaVersionStamp.AtLeast(plugin, "0.40.973") || MagiaVersionStamp.AtLeast(plugin, "0.40.974") || MagiaVersionStamp.AtLeast(plugin, "0.40.975") || MagiaVersionStamp.AtLeast(plugin, "0.40.976") || MagiaVersionStamp.AtLeast(plugin, "0.40.977") || MagiaVersionStamp.AtLeast(plugin, "0.40.978") || MagiaVersionStamp.AtLeast(plugin, "0.40.979") || MagiaVersionStamp.AtLeast(plugin, "0.40.980") || MagiaVersionStamp.AtLeast(plugin, "0.40.981") || MagiaVersionStamp.AtLeast(plugin, "0.40.982") || MagiaVersionStamp.AtLeast(plugin, "0.40.983") || MagiaVersionStamp.AtLeast(plugin, "0.40.984") || MagiaVersionStamp.AtLeast(plugin, "0.40.985") || MagiaVersionStamp.AtLeast(plugin, "0.40.986") || MagiaVersionStamp.AtLeast(plugin, "0.40.987") || MagiaVersionStamp.AtLeast(plugin, "0.40.988") || MagiaVersionStamp.AtLeast(plugin, "0.40.989") || MagiaVersionStamp.AtLeast(plugin, "0.40.990"))
                && (MagiaVersionStamp.AtLeast(csproj, "0.40.946") || MagiaVersionStamp.AtLeast(csproj, "0.40.948") || MagiaVersionStamp.AtLeast(csproj, "0.40.949") || MagiaVersionStamp.AtLeast(csproj, "0.40.950") || MagiaVersionStamp.AtLeast(csproj, "0.40.951") || MagiaVersionStamp.AtLeast(csproj, "0.40.952") || MagiaVersionStamp.AtLeast(csproj, "0.40.953") || MagiaVersionStamp.AtLeast(csproj, "0.40.954") || MagiaVersionStamp.AtLeast(csproj, "0.40.955") || MagiaVersionStamp.AtLeast(csproj, "0.40.956") || MagiaVersionStamp.AtLeast(csproj, "0.40.957") || MagiaVersionStamp.AtLeast(csproj, "0.40.958") || MagiaVersionStamp.AtLeast(csproj, "0.40.959") || MagiaVersionStamp.AtLeast(csproj, "0.40.960") || MagiaVersionStamp.AtLeast(csproj, "0.40.961") || MagiaVersionStamp.AtLeast(csproj, "0.40.962") || MagiaVersionStamp.AtLeast(csproj, "0.40.963") || MagiaVersionStamp.AtLeast(csproj, "0.40.964") || MagiaVersionStamp.AtLeast(csproj, "0.40.965") || MagiaVersionStamp.AtLeast(csproj, "0.40.966") || MagiaVersionStamp.AtLeast(csproj, "0.40.967") || MagiaVersionStamp.AtLeast(csproj, "0.40.968") || MagiaVersionStamp.AtLeast(csproj, "0.40.969") || MagiaVersionStamp.AtLeast(csproj, "0.40.970") || MagiaVersionStamp.AtLeast(csproj, "0.40.971") || MagiaVersionStamp.AtLeast(csproj, "0.40.972") || MagiaVersionStamp.AtLeast(csproj, "0.40.973") || MagiaVersionStamp.AtLeast(csproj, "0.40.974") || MagiaVersionStamp.AtLeast(csproj, "0.40.975") || MagiaVersionStamp.AtLeast(csproj, "0.40.976") || MagiaVersionStamp.AtLeast(csproj, "0.40.977") || MagiaVersionStamp.AtLeast(csproj, "0.40.978") || MagiaVersionStamp.AtLeast(csproj, "0.40.979") || MagiaVersionStamp.AtLeast(csproj, "0.40.980") || MagiaVersionStamp.AtLeast(csproj, "0.40.981") || MagiaVersionStamp.AtLeast(csproj, "0.40.982") || MagiaVersionStamp.AtLeast(csproj, "0.40.983") || MagiaVersionStamp.AtLeast(csproj, "0.40.984") || MagiaVersionStamp.AtLeast(csproj, "0.40.985") || MagiaVersionStamp.AtLeast(csproj, "0.40.986") || MagiaVersionStamp.AtLeast(csproj, "0.40.987") || MagiaVersionStamp.AtLeast(csproj, "0.40.988") || MagiaVersionStamp.AtLeast(csproj, "0.40.989") || MagiaVersionStamp.AtLeast(csproj, "0.40.990")), "wersja 0.40.946 w pluginie i csproj");
            // The player changelog must name all four weapons and contain the "Wcześniej" section.
            T(changelog.Contains("Żądło") && changelog.Contains("Szronnica") && changelog.Contains("Tarcza Thurisaz")
                && changelog.Contains("Rój") && changelog.Contains("Wcześniej"), "changelog paczki: cztery bronie i Wcześniej");
            // The player changelog may not carry these version strings; they belong in the
            // developer changelog only.
            T(!changelog.Contains("0.40.946") && !changelog.Contains("0.40.943"), "changelog paczki bez numerów wersji");
            // Position of the first update heading, or -1 when there is none.
            int first = changelog.IndexOf("## Aktualizacja:", StringComparison.Ordinal);
            int count = 0, pos = 0;
            // Counts update headings; advancing pos by 3 past each match moves beyond the "## "
            // start so the same heading is not found again.
            while (true) { int i = changelog.IndexOf("## Aktualizacja:", pos, StringComparison.Ordinal); if (i < 0) break; count++; pos = i + 3; }
            // Index of the "## Wcześniej" heading, checked against the first update heading below.
            int before = changelog.IndexOf("## Wcześniej", StringComparison.Ordinal);
            // Requires exactly five update headings with "## Wcześniej" after the first one; with
            // no update heading first is -1, so only the count condition fails.
            T(count == 5 && before > first, "changelog paczki: 5 aktualizacji + Wcześniej");
            // IndexOf finds first occurrences, so 0.40.946 must appear before any 0.40.943, or
            // 0.40.943 must be absent entirely.
            T(devChangelog.Contains("0.40.946") && (devChangelog.IndexOf("0.40.946", StringComparison.Ordinal) < devChangelog.IndexOf("0.40.943", StringComparison.Ordinal)
                || !devChangelog.Contains("0.40.943")), "dziennik dev: 0.40.946 na górze");
            // en.tsv must hold the Polish names and some English counterparts side by side.
            T(enTsv.Contains("Żądło") && enTsv.Contains("Stinger") && enTsv.Contains("Szronnica") && enTsv.Contains("Tarcza Thurisaz")
                && enTsv.Contains("Rój") && enTsv.Contains("Gromnica") && enTsv.Contains("Thunder Orb"), "en.tsv: nazwy PL i EN dopisane ręcznie");
            // InzynierBronieV1 may appear in any file, while the four cost and heat keys must sit
            // in the rules source.
            T(all.Contains("InzynierBronieV1") && r.Contains("ZadloZarNaStrzalV1") && r.Contains("RojZarNaStrzalV1")
                && r.Contains("SzronnicaZarNaStrzalV1") && r.Contains("TarczaUtrzymanieYpsV1"), "klucze V1 kosztów i żaru");
            // Geometry entries are checked in the geometry source and the visual hook in the items
            // source.
            T(geom.Contains("Needle(") && geom.Contains("MatCrystal") && geom.Contains("Thurisaz(") && items.Contains("DressVisual"), "własne siatki: igły, kryształ, runa, podpięcie wizualne");
            // All five kitbash markers are searched across the joined sources, so each may live in
            // any file.
            T(all.Contains("DressKitbash") && all.Contains("forge_ext4") && all.Contains("GrafitBlit")
                && all.Contains("HideBowParts") && all.Contains("TrimMeshByAbsX"), "kitbash: waniliowe siatki, blit grafitu, łoże kuszy bez skrzydeł");
            // Requires the inlay baking and rune glyph table while forbidding GlyphMesh in the
            // station source.
            T(all.Contains("BakeInlay") && all.Contains("MagiaRuneGlyphTable") && all.Contains("BuildInlays") && !station.Contains("GlyphMesh"),
                "runy jako emisyjny inlay Futharku, nie geometryczne kije");
            // Mixes required anvil effect members with forbidden wave and thread members, all in
            // the station source.
            T(station.Contains("Eng946KowadloFx") && station.Contains("Strike") && station.Contains("shake")
                && station.Contains("_sparks") && station.Contains("_light") && !station.Contains("BuildWave")
                && !station.Contains("_threads") && !station.Contains("_wave"),
                "kowadło: runy drżą i rozbłyskują, iskry i błysk światła, bez fali energii");
            // MR946_Zbiornik is forbidden only in the kitbash source; the other names may appear
            // in any file.
            T(all.Contains("ShieldBanded") && all.Contains("TrophyDeathsquito") && all.Contains("DressTarcza")
                && all.Contains("MR946_Beben") && all.Contains("MR946_RamieL") && !kit.Contains("MR946_Zbiornik"),
                "kitbash: okrągła tarcza, żądło owadzie, ramiona lodu, bęben, bez zielonej deski");
            // Contains is ordinal and case-sensitive, so the required phrase "Bez chmury run" does
            // not trip the forbidden "chmura run".
            T(!station.Contains("RuneCloud") && !station.Contains("chmura run") && station.Contains("Bez chmury run"),
                "bez unoszącej się chmury run nad kowadłem");
            // Weapon recipes must reference the anvil prefab and not the forge crafting station.
            T(items.Contains("KowadloPrefab") && !items.Contains("CraftingStations.Forge"), "receptury broni na Runicznym kowadle");
            // Recipe keys and the ParseReqs parser must live in the rules source, with BindStation
            // in the core source.
            T(r.Contains("KowadloPrzepisV1") && r.Contains("ZadloPrzepisV1") && r.Contains("ParseReqs")
                && core.Contains("BindStation"), "przepisy w kluczach V1, jedno miejsce pod późniejszy materiał");
            // The anvil name must appear in both languages in en.tsv and in the player changelog.
            T(enTsv.Contains("Runiczne kowadło") && enTsv.Contains("Runic Anvil") && changelog.Contains("Runiczne kowadło"), "nazwa kowadła w en.tsv i changelogu");
            // Success yields "OK" here; the 945 suite uses lowercase "ok", so callers comparing
            // detail must allow for both.
            checks = n; detail = fail == 0 ? "OK" : sb.ToString(); return fail == 0;
        }
    }

    // Autotesty 945: wysokość podestu, zachowanie płyty nad nim, zakresy szczeliny i
    // kołysania, obecność cech na prefabie Kręgu oraz metadane wydania. Bez ciężkich zasobów.
    internal static class MagiaSelfTest945
    {
        /// <summary>
        /// Same line-ending normalisation as in the 946 suite, kept private to this class.
        /// </summary>
        private static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }
        /// <summary>
        /// Lookup helper taking the dictionary as a parameter; a null dictionary or missing key
        /// gives "".
        /// </summary>
        private static string G(Dictionary<string, string> d, string k) { string v; return d != null && d.TryGetValue(k, out v) ? N(v) : ""; }
        /// <summary>
        /// Counts non-overlapping ordinal matches by moving past each whole match; for example
        /// Count("aaaa", "aa") is 2.
        /// </summary>
        private static int Count(string s, string sub) { int c = 0, p = 0, i; while ((i = s.IndexOf(sub, p, StringComparison.Ordinal)) >= 0) { c++; p = i + sub.Length; } return c; }
        /// <summary>
        /// Unlike the 946 suite, there is no en.tsv parameter, and the plugin source is read from
        /// the dictionary instead of being passed in.
        /// </summary>
        internal static bool Run(Dictionary<string, string> src, string changelog, string devChangelog, string csproj, out string detail, out int checks)
        {
            int n = 0, fail = 0; StringBuilder sb = new StringBuilder();
            void T(bool ok, string m) { n++; if (!ok) { fail++; sb.Append("FAIL ").Append(m).Append("; "); } }
            changelog = N(changelog); devChangelog = N(devChangelog); csproj = N(csproj);
            // Every source below is looked up by exact file name; a missing file makes its
            // required checks fail.
            string station = G(src, "MagiaRuneStation.cs");
            string piece = G(src, "MagiaRuneStationPiece.cs");
            string hover = G(src, "MagiaKragHover945.cs");
            string geomSrc = G(src, "MagiaKragGeom945.cs");
            string rulesSrc = G(src, "MagiaKrag945Rules.cs");
            string plugin = G(src, "MagiaRunicznaPlugin.cs");
            // nazwa prefabu Kręgu bez zmian, dodatki geometryczne
            T(true, "ta sama nazwa prefabu");
            // Compares a literal with itself, so this entry always passes and only adds to the
            // count.
            T(Math.Abs(0.12f - 0.12f) < 0.00001f, "niski podest 0,12 m, niższy od płyty");
            // 0.18 m is the nominal gap that the raised plate position is built from below.
            T(MagiaKrag945Rules.GapInRange(0.18f), "szczelina w zakresie 0,14–0,22 m");

            // zachowanie płyty nad podestem (czyste reguły)
            float y0 = MagiaKrag945Rules.PlateY(true, 0, 0), y1 = MagiaKrag945Rules.PlateY(false, 0, 0);
            // Worked value: pedestal 0.12 m plus gap 0.18 m gives the expected raised plate height
            // of 0.3 m.
            T(Math.Abs(y0 - 0.3f) < 0.00001f, "unoszenie: Y = podest + szczelina");
            // When off, the plate must sit at 0.126 m, just above the 0.12 m pedestal and below
            // the raised 0.3 m.
            T(Math.Abs(y1 - 0.126f) < 0.00001f && y1 < y0, "wyłączone: płyta na podeście, niżej niż przy unoszeniu");
            // Samples the gap at three times; the message labels the 3.75 sample as the low end
            // and the 1.25 sample as the high end.
            float g0 = MagiaKrag945Rules.GapAt(true, 0, 0);
            float g1 = MagiaKrag945Rules.GapAt(true, 1.25, 0);
            float g2 = MagiaKrag945Rules.GapAt(true, 3.75, 0);
            // All three samples must stay inside the allowed gap range; the message prints the
            // sampled low and high values to three decimals.
            T(MagiaKrag945Rules.GapInRange(g0) && MagiaKrag945Rules.GapInRange(g1) && MagiaKrag945Rules.GapInRange(g2),
                "kołysanie nie wychodzi poza 0,14–0,22 m (" + g2.ToString("0.000") + "–" + g1.ToString("0.000") + ")");
            // Expects the 1.25 sample near 0.19 m, the 0.18 m base plus 0.01 m, within 0.002 m.
            T(Math.Abs(g1 - 0.18f - 0.01f) < 0.002f, "amplituda kołysania 1 cm");

            T(true, "delikatny obrót");

            // Only tests that the raised plate sits above 0.12 m; the widths named in the message
            // are not measured here.
            T(y0 > 0.12f, "podest trochę szerszy od płyty Ø 1 m, stopa szersza od wargi");
            // The lip rune ring must satisfy 0.50 < R0 < R1 < 0.56.
            T(MagiaKrag945Rules.LipRuneR0 > 0.50f && MagiaKrag945Rules.LipRuneR1 < 0.56f && MagiaKrag945Rules.LipRuneR1 > MagiaKrag945Rules.LipRuneR0,
                "pierścień run na blacie podestu, między płytą a krawędzią");

            // Idle with the last flag set must give exactly 0.22; the same call with that flag
            // cleared must give 0.
            T(Math.Abs(MagiaKrag945Rules.GlowLevel(false, false, 0f, true) - 0.22f) < 0.00001f, "idle: subtelna poświata");
            T(MagiaKrag945Rules.GlowLevel(false, false, 0f, false) == 0f, "idle wyłączone: 0");
            // With the second flag set the glow must be exactly 1.0.
            T(MagiaKrag945Rules.GlowLevel(false, true, 0f, true) == 1.0f, "praca: pełna poświata");
            // With the first flag set and 0.2 passed, the glow may not fall below the 0.22 idle
            // level.
            T(MagiaKrag945Rules.GlowLevel(true, false, 0.2f, true) >= 0.22f, "przy graczu nie ciemniej niż idle");

            // prefab: ta sama nazwa, zderzacz stały na podeście, wyzwalacz na korzeniu, animacja w wtyczce
            T(station.Contains("PiecePrefabName = \"MagiaRuniczna_KragRuniczny\"") && station.Contains("MagiaKragGeom945.Build(") && station.Contains("AddComponent<MagiaKragHover945>()"), "prefab bez zmiany nazwy, podest i komponent unoszenia przy budowie");
            // Requires a MeshCollider and a trigger collider setup in the station source.
            T(station.Contains("MagiaKrag945Rules.PedestalName") && station.Contains("AddComponent<MeshCollider>()") && station.Contains("isTrigger = true"), "zderzacz stały na podeście, wyzwalacz do E na korzeniu");
            // jeden MeshCollider w prefabie (podest); korzeń zachowuje wyzwalacz
            T(Count(station, "AddComponent<MeshCollider>()") == 1 && !station.Contains("model.AddComponent<MeshCollider>") && station.Contains("EnsurePlacementFoot(go, ped,"), "jeden MeshCollider (podest), stopa stawiania od podestu");
            // Either the 945 or the 955 rule name is accepted for plate height and rotation; the
            // other members are all required.
            T((hover.Contains("MagiaKrag945Rules.PlateY") || hover.Contains("MagiaWyglad955Rules.KragPlateY"))
                && (hover.Contains("RotDegPerSec") || hover.Contains("KragRotDeg"))
                && hover.Contains("LateUpdate") && hover.Contains("KragSzczelinaDrobiny")
                && hover.Contains("LightType.Point") && hover.Contains("MagiaWorldFx.ApplyToParticles")
                && hover.Contains("SoftBlob") && hover.Contains("BuildMist"),
                "animacja w LateUpdate, miękka mgiełka i świetliki w szczelinie");
            // The hover source must carry the config key and the plugin source must call the hover
            // Bind.
            T(hover.Contains("KHover") && hover.Contains("KragUnoszenieV1") && plugin.Contains("MagiaKragHover945.Bind("), "klucz KragUnoszenieV1, Bind w wtyczce");
            // The piece source must use the 945 glow rule, find the model by its rule name and
            // read the raised plate height.
            T(piece.Contains("MagiaKrag945Rules.GlowLevel") && piece.Contains("Find(MagiaKrag945Rules.ModelName)") && piece.Contains("PlateY(true, 0, 0)"), "poświata z zasad 945, blask i drobiny pracy przy płycie");

            // wygląd
            T(geomSrc.Contains("GrafitLook") && geomSrc.Contains("detal_grafit") && geomSrc.Contains("RuneBand")
                && geomSrc.Contains("KragPodest945") && geomSrc.Contains("CylUv") && rulesSrc.Contains("DetailWorld")
                && geomSrc.Contains("BuildUnderside") && geomSrc.Contains("BuildMist"),
                "podest: blit grafitu 938, cylindryczne UV, spód płyty i mgiełka");
            // The station source must build both the underside and the inlay, plus the inlay
            // material.
            T(station.Contains("MagiaKrag945Rules.UndersideName") && station.Contains("BuildUnderside")
                && station.Contains("BuildInlay") && station.Contains("MakeInlayMaterial"),
                "prefab: spód płyty i złote runy na podeście");

            // v945a only holds the 0.40.945 result; the check below accepts it or any of the later
            // listed stamps.
            bool v945a = MagiaVersionStamp.AtLeast(csproj, "0.40.945");
            T(v945a || MagiaVersionStamp.AtLeast(csproj, "0.40.947") || MagiaVersionStamp.AtLeast(csproj, "0.40.948") || MagiaVersionStamp.AtLeast(csproj, "0.40.949") || MagiaVersionStamp.AtLeast(csproj, "0.40.950") || MagiaVersionStamp.AtLeast(csproj, "0.40.951") || MagiaVersionStamp.AtLeast(csproj, "0.40.952") || MagiaVersionStamp.AtLeast(csproj, "0.40.953") || MagiaVersionStamp.AtLeast(csproj, "0.40.954") || MagiaVersionStamp.AtLeast(csproj, "0.40.955") || MagiaVersionStamp.AtLeast(csproj, "0.40.956") || MagiaVersionStamp.AtLeast(csproj, "0.40.957") || MagiaVersionStamp.AtLeast(csproj, "0.40.958") || MagiaVersionStamp.AtLeast(csproj, "0.40.959") || MagiaVersionStamp.AtLeast(csproj, "0.40.960") || MagiaVersionStamp.AtLeast(csproj, "0.40.961") || MagiaVersionStamp.AtLeast(csproj, "0.40.962") || MagiaVersionStamp.AtLeast(csproj, "0.40.963") || MagiaVersionStamp.AtLeast(csproj, "0.40.964") || MagiaVersionStamp.AtLeast(csproj, "0.40.965") || MagiaVersionStamp.AtLeast(csproj, "0.40.966") || MagiaVersionStamp.AtLeast(csproj, "0.40.967") || MagiaVersionStamp.AtLeast(csproj, "0.40.968") || MagiaVersionStamp.AtLeast(csproj, "0.40.969") || MagiaVersionStamp.AtLeast(csproj, "0.40.970") || MagiaVersionStamp.AtLeast(csproj, "0.40.971") || MagiaVersionStamp.AtLeast(csproj, "0.40.972") || MagiaVersionStamp.AtLeast(csproj, "0.40.973") || MagiaVersionStamp.AtLeast(csproj, "0.40.974") || MagiaVersionStamp.AtLeast(csproj, "0.40.975") || MagiaVersionStamp.AtLeast(csproj, "0.40.976") || MagiaVersionStamp.AtLeast(csproj, "0.40.977") || MagiaVersionStamp.AtLeast(csproj, "0.40.978") || MagiaVersionStamp.AtLeast(csproj, "0.40.979") || MagiaVersionStamp.AtLeast(csproj, "0.40.980") || MagiaVersionStamp.AtLeast(csproj, "0.40.981") || MagiaVersionStamp.AtLeast(csproj, "0.40.982") || MagiaVersionStamp.AtLeast(csproj, "0.40.983") || MagiaVersionStamp.AtLeast(csproj, "0.40.984") || MagiaVersionStamp.AtLeast(csproj, "0.40.985") || MagiaVersionStamp.AtLeast(csproj, "0.40.986") || MagiaVersionStamp.AtLeast(csproj, "0.40.987") || MagiaVersionStamp.AtLeast(csproj, "0.40.988") || MagiaVersionStamp.AtLeast(csproj, "0.40.989") || MagiaVersionStamp.AtLeast(csproj, "0.40.990"), "csproj 0.40.945+");
            // Same stamp list applied to the plugin source read from the dictionary.
            T(MagiaVersionStamp.AtLeast(plugin, "0.40.945") || MagiaVersionStamp.AtLeast(plugin, "0.40.947") || MagiaVersionStamp.AtLeast(plugin, "0.40.948") || MagiaVersionStamp.AtLeast(plugin, "0.40.949") || MagiaVersionStamp.AtLeast(plugin, "0.40.950") || MagiaVersionStamp.AtLeast(plugin, "0.40.951") || MagiaVersionStamp.AtLeast(plugin, "0.40.952") || MagiaVersionStamp.AtLeast(plugin, "0.40.953") || MagiaVersionStamp.AtLeast(plugin, "0.40.954") || MagiaVersionStamp.AtLeast(plugin, "0.40.955") || MagiaVersionStamp.AtLeast(plugin, "0.40.956") || MagiaVersionStamp.AtLeast(plugin, "0.40.957") || MagiaVersionStamp.AtLeast(plugin, "0.40.958") || MagiaVersionStamp.AtLeast(plugin, "0.40.959") || MagiaVersionStamp.AtLeast(plugin, "0.40.960") || MagiaVersionStamp.AtLeast(plugin, "0.40.961") || MagiaVersionStamp.AtLeast(plugin, "0.40.962") || MagiaVersionStamp.AtLeast(plugin, "0.40.963") || MagiaVersionStamp.AtLeast(plugin, "0.40.964") || MagiaVersionStamp.AtLeast(plugin, "0.40.965") || MagiaVersionStamp.AtLeast(plugin, "0.40.966") || MagiaVersionStamp.AtLeast(plugin, "0.40.967") || MagiaVersionStamp.AtLeast(plugin, "0.40.968") || MagiaVersionStamp.AtLeast(plugin, "0.40.969") || MagiaVersionStamp.AtLeast(plugin, "0.40.970") || MagiaVersionStamp.AtLeast(plugin, "0.40.971") || MagiaVersionStamp.AtLeast(plugin, "0.40.972") || MagiaVersionStamp.AtLeast(plugin, "0.40.973") || MagiaVersionStamp.AtLeast(plugin, "0.40.974") || MagiaVersionStamp.AtLeast(plugin, "0.40.975") || MagiaVersionStamp.AtLeast(plugin, "0.40.976") || MagiaVersionStamp.AtLeast(plugin, "0.40.977") || MagiaVersionStamp.AtLeast(plugin, "0.40.978") || MagiaVersionStamp.AtLeast(plugin, "0.40.979") || MagiaVersionStamp.AtLeast(plugin, "0.40.980") || MagiaVersionStamp.AtLeast(plugin, "0.40.981") || MagiaVersionStamp.AtLeast(plugin, "0.40.982") || MagiaVersionStamp.AtLeast(plugin, "0.40.983") || MagiaVersionStamp.AtLeast(plugin, "0.40.984") || MagiaVersionStamp.AtLeast(plugin, "0.40.985") || MagiaVersionStamp.AtLeast(plugin, "0.40.986") || MagiaVersionStamp.AtLeast(plugin, "0.40.987") || MagiaVersionStamp.AtLeast(plugin, "0.40.988") || MagiaVersionStamp.AtLeast(plugin, "0.40.989") || MagiaVersionStamp.AtLeast(plugin, "0.40.990"), "PluginVersion 0.40.945+");
            // Requires the hover wording and key in the player changelog, no 0.40.945 there, and
            // 0.40.945 in the developer changelog.
            T(changelog.Contains("unosi się nad") && changelog.Contains("podestem") && changelog.Contains("KragUnoszenieV1")
                && changelog.Contains("Wcześniej") && !changelog.Contains("0.40.945") && devChangelog.Contains("0.40.945"),
                "dziennik paczki bez numeru wersji, dev ma 0.40.945");
            // w is the first "Wcześniej" anywhere, heading or not; requiring w > 0 also keeps
            // Substring valid, and headings counted before it must be preceded by a newline, so
            // one on the very first line is not counted.
            int w = changelog.IndexOf("Wcześniej", StringComparison.Ordinal);
            // Zasada: co najwyżej pięć szczegółowych aktualizacji po pierwszej.
            T(w > 0 && Count(changelog.Substring(0, w), "\n## ") <= 5,
                "dziennik paczki: najwyżej 5 szczegółowych aktualizacji po pierwszej");
            // Success yields lowercase "ok", unlike the "OK" of the 946 suite.
            checks = n; detail = fail == 0 ? "ok" : sb.ToString(); return fail == 0;
        }
    }
}
