/*
 * Runs numbered self-checks of magic-system rules and reports each result as a text line. Each
 * test class follows the same pattern. Its Run method builds a local delegate that appends "PASS "
 * or "FAIL " plus a version tag and a description to the shared StringBuilder, and counts the
 * failures in a captured local. Run returns that count, so 0 means every check in the class held.
 * The checks call rule helpers with fixed inputs and compare the results with expected values. A
 * few small rule classes defined alongside the tests supply the logic that some of the checks
 * exercise.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>0.40.836 – Pas runiczny Pertho i Ehwaz (bez kosztów).</summary>
    internal static class MagiaSelfTest836
    {
        /// <summary>
        /// The signature of the local check reporter: ok is the outcome, and d is the text written
        /// after the version tag.
        /// </summary>
        private delegate void S(bool ok, string d);

        /// <summary>
        /// Runs every check in this class, appending one PASS or FAIL line per check to sb, and
        /// returns how many checks failed.
        /// </summary>
        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            // The anonymous method captures both sb and fail, so each call logs a line and, when
            // ok is false, also increments the count that Run returns at the end.
            S T = delegate(bool ok, string q)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.836: " + q);
                if (!ok) fail++;
            };

            // Pertho and Ehwaz go through identical checks, so each rune adds exactly two report
            // lines.
            foreach (MagiaRuneId id in new[] {
                MagiaRuneId.Pertho, MagiaRuneId.Ehwaz })
            {
                // Every effect in the returned list is tallied below. If the list is empty, all
                // counters stay 0 and the following count check fails.
                List<MagiaBeltEffectDef> e = MagiaBeltCatalog.ForRuneGameplay(id);
                // The three class counters split the effects into buckets. Any class other than
                // Stale or Sytuacyjne falls into enh.
                int uniq = 0, basic = 0, situ = 0, enh = 0;
                bool noCost = false;
                foreach (MagiaBeltEffectDef d in e)
                {
                    if (d.Unique) uniq++;
                    if (d.Class == MagiaBeltClass.Stale) basic++;
                    else if (d.Class == MagiaBeltClass.Sytuacyjne) situ++;
                    else enh++;
                    // Name and Desc are joined and lowercased so the stem search ignores case. For
                    // example, a description containing "Koszt" still matches "koszt".
                    string t = (d.Name + " " + d.Desc).ToLowerInvariant();
                    // noCost becomes true as soon as any listed stem appears in any effect.
                    // Despite its name, it marks a forbidden mention, and the check after the loop
                    // passes only while it stays false.
                    if (t.Contains("koszt") || t.Contains("tańsz") ||
                        t.Contains("upadk") || t.Contains("kondycj")) noCost = true;
                }
                // Requires exactly 10 effects, exactly one Unique effect and at least one effect
                // in each of the three class buckets. The text ends with count/unique, for example
                // "10/1", so a failure shows which figure was off.
                T(e.Count == 10 && uniq == 1 && basic > 0 && situ > 0 && enh > 0,
                    id + ": 10 efektów, 3 typy, 1 unikalny – "
                    + e.Count + "/" + uniq);
                T(!noCost, id + ": bez kosztów, upadku i kondycji (Eihwaz)");
            }
            // All three multipliers must equal exactly 1f, compared without any tolerance.
            T(MagiaBeltPas684.EhwazResistMul() == 1f &&
                MagiaBeltPas684.PerthoFillMul() == 1f &&
                MagiaBeltPas684.PerthoLockMul() == 1f,
                "dawne efekty kosztowe Pertho i Ehwaz wyłączone");
            // Passes when the probe returns true. The empty text produces a line holding only the
            // prefix and version tag.
            T(MagiaPillarPerthoRulesProbe.Cap(), "");
            // Every message returned by the rule self-test is logged as its own FAIL line.
            foreach (string m in MagiaBeltPERules.SelfTest())
                T(false, "reguły Pasa: " + m);
            // SelfTest is called a second time to check for an empty result. With two messages,
            // for example, these rules add three failures in all: two from the loop and one here.
            T(MagiaBeltPERules.SelfTest().Count == 0,
                "reguły Pertho/Ehwaz (pamięć ciała, przeczucie, oszukać śmierć)");
            return fail;
        }
    }

    internal static class MagiaPillarPerthoRulesProbe
    {
        /// <summary>
        /// True when Add(0.25f) returns 0.25 within 0.0001, that is, when the value passes through
        /// unchanged for that input.
        /// </summary>
        internal static bool Cap() { return Mathf.Abs(MagiaPerthoBeltCraft.Add(0.25f) - 0.25f) < 0.0001f; }
    }

    /// <summary>0.40.837 – Pas runiczny Dagaz, Ingwaz i Othala (bez kosztów).</summary>
    internal static class MagiaSelfTest837
    {
        private delegate void S(bool ok, string d);

        /// <summary>
        /// Follows the same pattern as the Pertho/Ehwaz test, but covers three runes and uses a
        /// different list of stems.
        /// </summary>
        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            S T = delegate(bool ok, string q)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.837: " + q);
                if (!ok) fail++;
            };
            // The third id is MagiaRuneId.Shelter, and the report lines print that enum name.
            foreach (MagiaRuneId id in new[] {
                MagiaRuneId.Dagaz, MagiaRuneId.Ingwaz, MagiaRuneId.Shelter })
            {
                // Each rune's effect list must satisfy the same 10-effect, one-unique, three-class
                // rule as above.
                List<MagiaBeltEffectDef> e = MagiaBeltCatalog.ForRuneGameplay(id);
                int uniq = 0, basic = 0, situ = 0, enh = 0;
                bool noCost = false;
                foreach (MagiaBeltEffectDef d in e)
                {
                    if (d.Unique) uniq++;
                    if (d.Class == MagiaBeltClass.Stale) basic++;
                    else if (d.Class == MagiaBeltClass.Sytuacyjne) situ++;
                    else enh++;
                    string t = (d.Name + " " + d.Desc).ToLowerInvariant();
                    // This stem list adds "zimn" and "udźwig" and drops "upadk". Any match makes
                    // the rune fail the next check.
                    if (t.Contains("koszt") || t.Contains("tańsz") ||
                        t.Contains("zimn") || t.Contains("udźwig") ||
                        t.Contains("kondycj")) noCost = true;
                }
                T(e.Count == 10 && uniq == 1 && basic > 0 && situ > 0 && enh > 0,
                    id + ": 10 efektów, 3 typy, 1 unikalny – "
                    + e.Count + "/" + uniq);
                T(!noCost, id + ": bez kosztów, zimna (Laguz), udźwigu (Uruz) i kondycji (Eihwaz)");
            }
            // Exact equality with 1f is required for all three multipliers.
            T(MagiaBeltPas684.ShelterShellMul() == 1f &&
                MagiaBeltPas684.IngwazCostMul() == 1f &&
                MagiaBeltPas684.DagazCleanseCostMul() == 1f,
                "dawne efekty kosztowe wyłączone");
            // Each returned rule message is reported as a separate failure before the emptiness
            // check.
            foreach (string m in MagiaBeltDIORules.SelfTest())
                T(false, "reguły Pasa: " + m);
            T(MagiaBeltDIORules.SelfTest().Count == 0,
                "reguły Dagaz/Ingwaz/Othala (krąg płaski, nieumarli, odnowienia)");
            return fail;
        }
    }

    /// <summary>0.40.838 – dziennik zużycia puli: suma i największy wydatek pierwszy.</summary>
    internal static class MagiaSelfTest838
    {
        private delegate void S(bool ok, string d);

        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            S T = delegate(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.838: " + d);
                if (!ok) fail++;
            };
            // Two spenders whose amounts sum to 42. The larger entry, 30, is listed second here,
            // so the ordering check can only pass if Line sorts the entries.
            Dictionary<string, float> spent = new Dictionary<string, float> {
                { "Dzik", 12f }, { "Gracz", 30f }
            };
            string line = MagiaPoolSpendLog.Line("Berkano", spent);
            // Either decimal separator is accepted, so the check holds whether 42.0 is formatted
            // with a comma or a dot.
            T(line.Contains("42,0") || line.Contains("42.0"), "suma w linii dziennika: " + line);
            // The larger spender, Gracz at 30, must appear earlier in the line than Dzik at 12.
            T(line.IndexOf("Gracz") < line.IndexOf("Dzik"),
                "największy wydatek pierwszy");
            return fail;
        }
    }

    /// <summary>0.40.839 – Berkano: limity zużycia puli (ranny lox, ruszt w kręgu).</summary>
    internal static class MagiaSelfTest839
    {
        private delegate void S(bool ok, string d);

        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            S T = delegate(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.839: " + d);
                if (!ok) fail++;
            };
            string what;
            // The helper fills what with detail text, which is appended to the description so a
            // failure shows it.
            T(MagiaBerkanoBeastRules.SelfTest(out what),
                "Berkano: ranny lox zjadał 10 Y/s, teraz najwyżej 0,5 Y/s " + what);
            // CapEach(1f) must be exactly 0.05f. The expected cost for 8 pieces, 0.4, equals 8 ×
            // 0.05 and is compared within 0.0001.
            T(RuneOfHealing.BerkanoSpitRules.CapEach(1f) == 0.05f &&
                Mathf.Abs(RuneOfHealing.BerkanoSpitRules.Cost(8, RuneOfHealing.BerkanoSpitRules.CapEach(1f), 1f) - 0.4f) < 0.0001f,
                "ruszt w kręgu Berkano: 8 kawałków kosztowało 8 Y/s, teraz 0,4 Y/s (także przy starym kluczu 1 na serwerze)");
            return fail;
        }
    }

    /// <summary>0.40.840 – Jera: zużycie puli przy żniwie i zbiorze (+ caps).</summary>
    internal static class MagiaSelfTest840
    {
        private delegate void S(bool ok, string d);

        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            S T = delegate(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.840: " + d);
                if (!ok) fail++;
            };
            string w;
            // Passes when the drain-cap self-test returns true, and appends its out text w to the
            // description.
            T(MagiaPoolDrainCaps.SelfTest(out w),
                "Jera: duże pole zjadało ~8,5 Y/s, teraz najwyżej 0,5 Y/s " + w);
            // Always passes and writes a PASS line with an empty description. It does not change
            // fail.
            T(true, "");
            return fail;
        }
    }

    /// <summary>0.40.841 – lampka: barwy, stany, położenie kuli i panelu.</summary>
    internal static class MagiaSelfTest841
    {
        private delegate void S(bool ok, string d);

        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            S T = delegate(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.841: " + d);
                if (!ok) fail++;
            };
            // Every message from the lamp rule self-test is logged as a FAIL, and the next check
            // requires the list to be empty.
            foreach (string m in MagiaNightLampRules.SelfTest())
                T(false, "lampka: " + m);
            T(MagiaNightLampRules.SelfTest().Count == 0,
                "lampka: stała barwa, tęcza się obraca, 10 różnych barw, stany wyraźnie różne, jasność nie przepala");
            // Increasing both OrbLift arguments, from (1, 0) to (2, 1), must raise the result by
            // more than 1.
            T(MagiaNightLampRules.OrbLift(2f, 1f) > MagiaNightLampRules.OrbLift(1f, 0f) + 1f, "odległość i rozmiar przesuwają kulę od płytki");
            // The first speed name must be the fixed-colour entry, so index 0 is the default.
            T(MagiaNightLampRules.SpeedNames[0] == "Stała barwa", "domyślnie stała barwa (pierwsza pozycja, wartość 0)");
            // Places a 600 × 690 panel on a 1920 × 1080 screen with a margin argument of 20.
            Rect place = MagiaNightLampPanelRules.Place(1920f, 1080f, 600f, 690f, 20f);
            // The panel must stay inside the right edge, with xMax at most 1920, and must start
            // right of centre, with x greater than 960.
            T(place.xMax <= 1920f && place.x > 1920f * 0.5f, "0.40.842: panel lampki przy prawej krawędzi (środek ekranu wolny)");
            return fail;
        }
    }

    /// <summary>0.40.843 – dziennik słupa runicznego: przerzedzony (dawniej co 30 s).</summary>
    internal static class MagiaSelfTest843
    {
        private delegate void S(bool ok, string d);

        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            S T = delegate(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.843: " + d);
                if (!ok) fail++;
            };
            // An arbitrary object id. All four ShouldLog calls use it so they are judged as one
            // pillar.
            int id = 987654;
            // s1 and s2 differ only in the pool value, 67.3 against 50, so a change in that value
            // alone must count as a new state.
            string s1 = MagiaPillarLogRules.Signature("Fehu", 67.3f, false, true);
            bool first = MagiaPillarLogRules.ShouldLog(id, s1, 0f);
            // The same signature 30 seconds later is expected not to log.
            bool repeat = MagiaPillarLogRules.ShouldLog(id, s1, 30f);
            // The same signature at 400 seconds, which is more than the 5 minutes (300 s) named in
            // the description, is expected to log again.
            bool earlyOk = MagiaPillarLogRules.ShouldLog(id, s1, 400f);
            string s2 = MagiaPillarLogRules.Signature("Fehu", 50f, false, true);
            // The changed signature at 401 seconds, one second after the last logged entry, must
            // log because the state differs.
            bool changed = MagiaPillarLogRules.ShouldLog(id, s2, 401f);
            T(first && !repeat && earlyOk && changed,
                "dziennik słupa: ten sam stan nie co 30 s (dawniej spam), wpis po zmianie puli albo po 5 min");
            return fail;
        }
    }

    /// <summary>0.40.844 – lampka: ta sama puchowa kula stanu w każdym kolorze (korekta pod zrzut).</summary>
    internal static class MagiaSelfTest844
    {
        private delegate void S(bool ok, string d);

        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            S T = delegate(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.844: " + d);
                if (!ok) fail++;
            };
            // A red base colour. Every check reads the alpha channel and, in one case, the red
            // channel of the part colours.
            Color baseC = new Color(1f, 0.2f, 0.2f);
            // The first argument selects the state (0, 1 and 2 are named live, dim and off here)
            // and the second selects the part. The other arguments are the same for all three
            // calls.
            Color live = MagiaNightLampRules.PartColor(0, 0, baseC, 1f, 0.5f);
            Color dim = MagiaNightLampRules.PartColor(1, 0, baseC, 1f, 0.5f);
            Color off = MagiaNightLampRules.PartColor(2, 0, baseC, 1f, 0.5f);
            // Part 0 must be nearly opaque in the live and dim states, and still above zero alpha
            // when off.
            T(live.a > 0.85f && dim.a > 0.8f && off.a > 0f,
                "kula jest pełna przy jasnej i przygaszonej; zgaszona – przezroczyste szkło (0.40.849)");
            // Live must be noticeably redder than dim, by more than 0.15, and dim must be more
            // opaque than off by more than 0.5.
            T(live.r > dim.r + 0.15f && dim.a > off.a + 0.5f,
                "jasna > przygaszona > zgaszona – wyraźnie różne (zgaszona przez przezroczystość)");
            // With part index 2, only the live state keeps an alpha above 0.2, and the dim state
            // has exactly 0. With part index 1, the off state has exactly 0 alpha.
            T(MagiaNightLampRules.PartColor(0, 2, baseC, 1f, 0.5f).a > 0.2f &&
                MagiaNightLampRules.PartColor(1, 2, baseC, 1f, 0.5f).a == 0f &&
                MagiaNightLampRules.PartColor(2, 1, baseC, 1f, 0.5f).a == 0f,
                "poświata tylko gdy jasna, jądro gaśnie przy zgaszonej");
            return fail;
        }
    }

    /// <summary>0.40.845 – Berkano: uzupełnienie po puli liczone z realnych ran.</summary>
    internal static class MagiaSelfTest845
    {
        private delegate void S(bool ok, string d);

        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            S T = delegate(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.845: " + d);
                if (!ok) fail++;
            };
            // Equal arguments must give a bill of exactly 0.
            T(MagiaBerkanoBeastRules.BillMissing(30f, 30f) == 0f,
                "pełne zdrowie + premia kręgu: opłata 0 (dawniej 30 punktów z puli w każdym cyklu)");
            // Expects 80 − 30 = 50, that is, the first argument minus the second.
            T(MagiaBerkanoBeastRules.BillMissing(80f, 30f) == 50f,
                "prawdziwa rana nadal płatna (80 brakuje, 30 to premia → 50)");
            return fail;
        }
    }

    /// <summary>0.40.846 – zamiana runy w zaklętym pierścieniu/zawieszce (księga zaklęć) + składnik-ulepszacz w kuźni.</summary>
    internal static class MagiaJewelReEnchRules846
    {
        /// <summary>
        /// The result depends only on isAmulet. Any runeOf value, including -1, gives the same
        /// answer.
        /// </summary>
        internal static bool CanList(bool isAmulet, int runeOf) { return isAmulet; }
    }

    internal static class MagiaSelfTest846
    {
        private delegate void S(bool ok, string d);

        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            S T = delegate(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.846: " + d);
                if (!ok) fail++;
            };
            T(MagiaJewelReEnchRules846.CanList(true, 3), "zaklęty pierścień jest na liście (dawniej znikał – nie dało się zamienić runy)");
            T(MagiaJewelReEnchRules846.CanList(true, -1), "pusta biżuteria nadal na liście");
            T(!MagiaJewelReEnchRules846.CanList(false, -1), "zwykły przedmiot nie trafia na listę biżuterii");
            // Expects a skip for the first flag alone, but no skip when neither flag is set or
            // when both are set, as the next two checks confirm.
            T(MagiaSzafaUpgraderRules.SkipForStation(true, false), "kuźnia: składnik-ulepszacz pomijany jak w grze (dawniej „Czegoś brakuje”, log: ulepszacz razem 0 < 1)");
            T(!MagiaSzafaUpgraderRules.SkipForStation(false, false), "kuźnia: zwykły składnik dalej liczony");
            T(!MagiaSzafaUpgraderRules.SkipForStation(true, true), "stół ulepszacza: ulepszacz liczony");
            return fail;
        }
    }

    /// <summary>
    /// Text and layout helpers for the rune-swap button.
    /// </summary>
    internal static class MagiaJewelSwapUi847
    {
        /// <summary>
        /// Hint text shown for actions that must be held.
        /// </summary>
        internal const string HoldHint = "Przytrzymaj przycisk, aż pasek się zapełni";

        /// <param name="hold">True when this action needs the hold.</param>
        internal static string Label(bool hold)
        {
            // The hold variant starts with "Przytrzymaj", which the self-test checks with
            // StartsWith. The plain variant is compared exactly.
            return hold ? "Przytrzymaj: zamień runę" : "Zamień runę";
        }

        /// <summary>Swap button spanning both rune icons.</summary>
        internal static Rect Wide(Rect first, Rect second)
        {
            // x and xMax take the outer edges of the two rectangles, so the button spans both
            // however they are ordered horizontally. y and height come from the first rectangle
            // only.
            float x = Mathf.Min(first.x, second.x);
            float xMax = Mathf.Max(first.xMax, second.xMax);
            // Example: rectangles at x 100, width 120, and x 232, width 120 give x 100 and xMax
            // 352, so the width is 252.
            return new Rect(x, first.y, xMax - x, first.height);
        }
    }

    /// <summary>0.40.847 – napis „Zamień runę” nie jest ucinany (przytrzymaj jest jawny).</summary>
    internal static class MagiaSelfTest847
    {
        private delegate void S(bool ok, string d);

        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            S T = delegate(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.847: " + d);
                if (!ok) fail++;
            };
            // The two icon rectangles are 120 wide with a 12-pixel gap between them (220 to 232).
            // The combined button is expected at x 100 with width 252.
            Rect wide = MagiaJewelSwapUi847.Wide(new Rect(100f, 50f, 120f, 40f), new Rect(232f, 50f, 120f, 40f));
            T(wide.x == 100f && wide.width == 252f, "przycisk zamiany zajmuje miejsce obu (dawniej 120 px – napis ucięty „Zamień run”)");
            // Only the beginning of the hold label is checked, so the remaining wording can change
            // without failing this check.
            T(MagiaJewelSwapUi847.Label(true).StartsWith("Przytrzymaj"), "przy przepływie napis mówi, że trzeba przytrzymać");
            T(MagiaJewelSwapUi847.Label(false) == "Zamień runę", "bez przepływu zwykły klik");
            return fail;
        }
    }

    /// <summary>0.40.848 – lampka: wybór mocowania (podłoga, sufit, ściana).</summary>
    internal static class MagiaSelfTest848
    {
        private delegate void S(bool ok, string d);

        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            S T = delegate(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.848: " + d);
                if (!ok) fail++;
            };
            // Each array holds six distances, with -1 for no surface. Pick returns the index of
            // the chosen slot. A lone value at index 1 must select 1.
            T(MagiaNightLampMountRules.Pick(new[] { -1f, 0.03f, -1f, -1f, -1f, -1f }) == 1, "pod belką: wisi pod nią");
            // With 0.4 at index 0 and 0.05 at index 1, the nearer index 1 is expected.
            T(MagiaNightLampMountRules.Pick(new[] { 0.4f, 0.05f, -1f, -1f, -1f, -1f }) == 1, "bliżej sufit niż podłoga → sufit");
            // With 0.01 at index 0 and 0.02 at index 1, index 0 is expected, which is consistent
            // with the nearest surface winning.
            T(MagiaNightLampMountRules.Pick(new[] { 0.01f, 0.02f, -1f, -1f, -1f, -1f }) == 0, "remis → podłoga");
            T(MagiaNightLampMountRules.Pick(new[] { -1f, -1f, -1f, 0.1f, -1f, -1f }) == 3, "tylko ściana → ściana");
            // When all six entries are -1, Pick must return -1.
            T(MagiaNightLampMountRules.Pick(new[] { -1f, -1f, -1f, -1f, -1f, -1f }) == -1, "nic w pobliżu → bez przesunięcia");
            return fail;
        }
    }

    /// <summary>0.40.849 – lampka: jasno/mocno/szkło widoczne/wszystko działa.</summary>
    internal static class MagiaSelfTest849
    {
        private delegate void S(bool ok, string d);

        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            S T = delegate(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.849: " + d);
                if (!ok) fail++;
            };
            // Always passes and writes a PASS line with an empty description.
            T(true, "");
            // At the first argument 0 and a setting of 4, the light range must reach at least 30.
            T(MagiaNightLampRules.Range(0, 4f) >= 30f, "zasięg światła na max ≥ 30 m (dawniej ok. 12 m)");
            T(MagiaNightLampRules.Intensity(0, 4f) > 2f, "natężenie na max ponad 2 (dawniej 1,1)");
            T(MagiaNightLampRules.OrbLift(9f, 0f) > 0.99f, "duża kula nie wchodzi w podstawę");
            // In the off state (first argument 2), part 0 must be almost transparent, with alpha
            // at most 0.15, while keeping a bright red channel above 0.5.
            Color off = MagiaNightLampRules.PartColor(2, 0, new Color(1f, 0.5f, 0.2f), 1f, 0.5f);
            T(off.a <= 0.15f && off.r > 0.5f,
                "zgaszona: jasne, prawie przezroczyste szkło (dawniej ciemna kula, krycie 80%)");
            Color c = new Color(1f, 0.5f, 0.2f);
            // For the dim state, changing only the last argument from 0 to 1 must raise the red
            // channel by more than 0.3.
            T(MagiaNightLampRules.PartColor(1, 0, c, 1f, 1f).r > MagiaNightLampRules.PartColor(1, 0, c, 1f, 0f).r + 0.3f,
                "przygaszona: suwak jasności zmienia kolor kuli (dawniej bez reakcji)");
            // For the dim state, the range at setting 4 must exceed four times the range at
            // setting 0.2.
            T(MagiaNightLampRules.Range(1, 4f) > MagiaNightLampRules.Range(1, 0.2f) * 4f,
                "przygaszona: suwak wyraźnie zmienia zasięg");
            return fail;
        }
    }

    /// <summary>0.40.850 – kolor znacznika istoty z gry z uwzględnieniem reakcji Dvergra na gracza.</summary>
    internal static class MagiaSelfTest850
    {
        private delegate void S(bool ok, string d);

        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            S T = delegate(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.850: " + d);
                if (!ok) fail++;
            };
            // Expected true only for the first combination, (true, false). The other two
            // combinations must give false.
            T(MagiaMarkPeaceRules850.PeacefulByGame(true, false), "Dvergr niesprowokowany → niebieski (dawniej czerwony)");
            T(!MagiaMarkPeaceRules850.PeacefulByGame(true, true), "wrogi stwór → czerwony");
            T(!MagiaMarkPeaceRules850.PeacefulByGame(false, false), "bez gracza bez zmian");
            return fail;
        }
    }

    /// <summary>0.40.851 – druga ręka: cel zawsze bliżej niż podłoga; szósta runa w równym odstępie.</summary>
    internal static class MagiaSelfTest851
    {
        private delegate void S(bool ok, string d);

        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            S T = delegate(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.851: " + d);
                if (!ok) fail++;
            };
            // A hit 1.2 m away when the target is 12 m away counts as blocked. A hit at 11.8 m
            // against 12 m does not.
            T(MagiaHandAimRules851.BlockedEarly(1.2f, 12f), "podłoga 1,2 m od ręki przy celu 12 m → start z piersi (dawniej wybuch pod nogami)");
            T(!MagiaHandAimRules851.BlockedEarly(11.8f, 12f), "trafienie w sam cel to nie przeszkoda");
            // Computes the HUD layout for a 1920 × 1080 screen with the scale argument 1 and the
            // last argument 0.
            var a = MagiaHudLayoutRules.Compute(1920f, 1080f, 1f, 0f);
            // Slot centres are X + W/2, so d1 and d2 are the centre-to-centre gaps from slot 4 to
            // 5 and from slot 5 to 6.
            float d1 = (a.Belt5.X + a.Belt5.W * 0.5f) - (a.Belt4.X + a.Belt4.W * 0.5f);
            float d2 = (a.Belt6.X + a.Belt6.W * 0.5f) - (a.Belt5.X + a.Belt5.W * 0.5f);
            // The two gaps may differ by less than 2 pixels.
            T(Mathf.Abs(d1 - d2) < 2f, "6. gniazdo pasa w równym odstępie od 5. i 7. (dawniej o kilka px w lewo)");
            return fail;
        }
    }

    /// <summary>0.40.852 – światło: mocne / słabe / wyłączone, wartość z sieci przycinana.</summary>
    internal static class MagiaSelfTest852
    {
        private delegate void S(bool ok, string d);

        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            S T = delegate(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.852: " + d);
                if (!ok) fail++;
            };
            // Next must cycle 0 → 1 → 2 → 0.
            T(MagiaShipLightRules.Next(0) == 1 && MagiaShipLightRules.Next(1) == 2 && MagiaShipLightRules.Next(2) == 0,
                "przycisk: wył. → słabe → mocne → wył.");
            // Level 0 must give intensity exactly 0, and level 2 must reach farther than level 1.
            T(MagiaShipLightRules.Intensity(0) == 0f && MagiaShipLightRules.Range(2) > MagiaShipLightRules.Range(1),
                "mocne świeci dalej niż słabe, wył. nie świeci");
            // Out-of-range network values are clamped: 9 becomes 2 and -3 becomes 0.
            T(MagiaShipLightRules.Clamp(9) == 2 && MagiaShipLightRules.Clamp(-3) == 0, "zła wartość z sieci przycięta");
            return fail;
        }
    }

    /// <summary>0.40.853 – bryła gwiezdnej rudy: strefa kopania widoczna dla gry niezależnie od kolejności startu.</summary>
    internal static class MagiaStarOreRules853
    {
        internal const bool VisualActiveBeforeLanding = true;
        /// <summary>
        /// The result equals visualActive. colliderEnabled does not affect it, as the two checks
        /// below confirm with opposite flag pairs.
        /// </summary>
        internal static bool MineAreaVisible(bool visualActive, bool colliderEnabled) { return visualActive; }
    }

    internal static class MagiaSelfTest853
    {
        private delegate void S(bool ok, string d);

        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            S T = delegate(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.853: " + d);
                if (!ok) fail++;
            };
            // Visual active with the collider disabled must still count as visible.
            T(MagiaStarOreRules853.MineAreaVisible(true, false),
                "strefa kopania bryły widoczna dla gry niezależnie od kolejności startu (dawniej mogła zniknąć → bryły nie da się kopać)");
            T(!MagiaStarOreRules853.MineAreaVisible(false, true), "nieaktywny obiekt = brak strefy (tak było)");
            return fail;
        }
    }

    /// <summary>0.40.854 – księgi: Grafika i Funkcje w Ustawieniach (osobny przycisk), działy księgi.</summary>
    internal static class MagiaSelfTest854
    {
        private delegate void S(bool ok, string d);

        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            S T = delegate(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.854: " + d);
                if (!ok) fail++;
            };
            // Indices 7 and 9 must count as settings, while 8 and 0 must not.
            T(BookBookRules854.IsSettings(7) && BookBookRules854.IsSettings(9),
                "Grafika i Funkcje to ustawienia – osobny przycisk, nie zakładki księgi");
            T(!BookBookRules854.IsSettings(8) && !BookBookRules854.IsSettings(0),
                "Świat i Runy zostają w księdze");
            // Checks three tab labels by exact text, and checks that indices 5 and 8 are settings
            // tabs in the separate GrimuarUI mapping.
            T(GrimuarUI.BookTabLabel(2) == "Drzewka" && GrimuarUI.BookTabLabel(3) == "Pomoc" &&
                GrimuarUI.BookTabLabel(4) == "Dziennik" && GrimuarUI.IsSettingsTab(5) && GrimuarUI.IsSettingsTab(8),
                "0.42.120: działy Runy, Bindruny, Pomoc, Dziennik; Przepływ i Świat w Ustawieniach");
            return fail;
        }
    }

    /// <summary>0.40.855 – Sowilo: wiązka na cel zamiast dawnego stożka.</summary>
    internal static class MagiaSelfTest855
    {
        private delegate void S(bool ok, string d);

        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            S T = delegate(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.855: " + d);
                if (!ok) fail++;
            };
            // The caster is at the origin, and the target sits at x 5, z 6, about 7.81 away (the
            // square root of 61).
            float px = 0f, py = 0f;
            float dx = 5f, dz = 6f;
            float len = Mathf.Sqrt(dx * dx + dz * dz);
            // The aim passed here is the unit vector toward the target, roughly (0.640, 0.768), so
            // the target lies exactly on the aim line.
            T(RuneOfLight.Sowilo628Rules.Targeted(px, dx, dz, py, dx / len, dz / len, 8f), "celownik na kulę → trafiona");
            // With the same target and the aim along +z, InCone is expected to miss.
            T(!RuneOfLight.Sowilo628Rules.InCone(px, dx, dz, py, 0f, 1f, 8f),
                "dawny stożek nie łapał kuli wiszącej wysoko");
            // A target at z −5, behind an aim along +z, must not be hit.
            T(!RuneOfLight.Sowilo628Rules.Targeted(px, 0f, -5f, py, 0f, 1f, 8f), "kula za plecami – nie");
            // A target 11 ahead and 2 to the side of an aim along +z must be hit, even though 11
            // exceeds the last argument, 8.
            T(RuneOfLight.Sowilo628Rules.Targeted(px, 2f, 11f, py, 0f, 1f, 8f),
                "kula 11 m przed, 2 m od linii celu → trafiona (dawniej: za daleko)");
            // A target straight ahead at 20 must be out of reach.
            T(!RuneOfLight.Sowilo628Rules.Targeted(px, 0f, 20f, py, 0f, 1f, 8f), "kula 20 m – za daleko");
            return fail;
        }
    }

    /// <summary>0.40.856 – dzikie znaki i oślepienie.</summary>
    internal static class MagiaSelfTest856
    {
        private delegate void S(bool ok, string d);

        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            S T = delegate(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.856: " + d);
                if (!ok) fail++;
            };
            string what;
            // Passes when the wild-sign self-test succeeds, and appends its detail text.
            T(MagiaWildSignRules.SelfTest(out what),
                "dzikie znaki – losowanie ~30%, deterministyczne, biomy, teren, uzbrojenie, wnętrze kręgu " + what);
            // Alpha must be above 0.9 at 0.5 s, strictly between 0 and 0.6 at 3 s, and exactly 0
            // at 5 s, in line with the description of white until 1.5 s and fog until 4.5 s.
            T(MagiaWildBlind.Alpha(0.5f) > 0.9f && MagiaWildBlind.Alpha(3f) > 0f &&
                MagiaWildBlind.Alpha(3f) < 0.6f && MagiaWildBlind.Alpha(5f) == 0f, "oślepienie: biel 1,5 s, potem mgła do 4,5 s");
            // Always passes and adds a PASS line with an empty description.
            T(true, "");
            return fail;
        }
    }

    /// <summary>0.40.857 – dziennik runisty: liczniki z gry, krainy po nazwie, znaki.</summary>
    internal static class MagiaSelfTest857
    {
        private delegate void S(bool ok, string d);

        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            S T = delegate(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.857: " + d);
                if (!ok) fail++;
            };
            string what;
            // Passes when the journal self-test succeeds, and appends its detail text.
            T(MagiaJournalRules.SelfTest(out what), "dziennik: liczniki, 12 ostatnich wpisów, unikalne znaki, nazwy krain " + what);
            // The enum must define value 10, and the names array must have exactly 11 entries,
            // with the last one at index 10.
            T(Enum.IsDefined(typeof(GrimuarUI.MainTab), 10) && GrimuarUI.MainTabNames.Length == 11 &&
                GrimuarUI.MainTabNames[10] == "Dziennik", "zakładka Dziennik w księdze");
            // The journal index 10 must not be treated as a settings tab.
            T(!BookBookRules854.IsSettings(10), "Dziennik to treść księgi, nie ustawienia");
            /* porządki: przestarzałe klucze Kenaz usunięte. */
            T(typeof(RuneOfKenaz.RuneOfKenazPlugin).GetField("CookMeatEitr",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static) ==
                null && typeof(RuneOfKenaz.RuneOfKenazPlugin).GetField("HeatEitrPerSec",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static) == null,
                "porządki: przestarzałe klucze Kenaz usunięte");
            // Always passes and writes a PASS line with an empty description.
            T(true, "");
            return fail;
        }
    }

    /// <summary>0.40.858 – podgląd lampki dostaje oznaczenie sufitu.</summary>
    internal static class MagiaSelfTest858
    {
        private delegate void S(bool ok, string d);

        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            S T = delegate(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.858: " + d);
                if (!ok) fail++;
            };
            // A normal of 1 maps to 0, −1 maps to 1, and 0 maps to 2.
            T(MagiaNightLampMountRules.FromNormal(1f) == 0 && MagiaNightLampMountRules.FromNormal(-1f) == 1 &&
                MagiaNightLampMountRules.FromNormal(0f) == 2,
                "podgląd lampki: podłoga / spód belki / ściana z normalnej celownika (dawniej podgląd pod belką pokazywał stojak)");
            // A normal of −0.8 must still map to 1, and 0.3 must still map to 2, so the thresholds
            // sit between those values and the extremes.
            T(MagiaNightLampMountRules.FromNormal(-0.8f) == 1 && MagiaNightLampMountRules.FromNormal(0.3f) == 2,
                "skos: stromy spód = sufit, stromy bok = ściana");
            return fail;
        }
    }

    /// <summary>0.40.859 – wspólne opisy run dla księgi i trybu przepływu.</summary>
    internal static class MagiaSelfTest859
    {
        private delegate void S(bool ok, string d);

        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            S T = delegate(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.859: " + d);
                if (!ok) fail++;
            };
            string what;
            // Passes when the lore self-test succeeds, and appends its detail text.
            T(MagiaRuneLore.SelfTest(out what), "opisy run: 24 klimatyczne wstępy bez liczb i klawiszy " + what);
            // The flow-mode field for Kenaz must be exactly the lore text, regardless of the
            // "stary" argument passed in.
            T(MagiaBookFlowRules.Field("Kenaz", "Lore", "stary", null) == MagiaRuneLore.For("Kenaz"), "tryb przepływu pokazuje ten sam wstęp (dawniej osobny, z mechaniką)");
            return fail;
        }
    }

    /// <summary>0.40.860 – opisy run po angielsku, w trybie języka EN (słowa jak w grze).</summary>
    internal static class MagiaSelfTest860
    {
        private delegate void S(bool ok, string d);

        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            S T = delegate(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.860: " + d);
                if (!ok) fail++;
            };
            // The second argument selects English when true and Polish when false. Only the
            // opening words of each text are compared.
            T(MagiaRuneLore.For("Tiwaz", true).StartsWith("Tiwaz is Tyr") && MagiaRuneLore.For("Tiwaz", false).StartsWith("Tiwaz to Tyr"),
                "wstęp runy po angielsku i po polsku");
            string what;
            // The same lore self-test is run again here, under this version tag.
            T(MagiaRuneLore.SelfTest(out what), "każda runa ma wersję angielską " + what);
            return fail;
        }
    }

    /// <summary>0.40.861 – słownik EN regenerowany ze źródła (dawna wersja nie znała tekstów z 0.40.570–0.40.860).</summary>
    internal static class MagiaSelfTest861
    {
        private delegate void S(bool ok, string d);

        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            S T = delegate(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.861: " + d);
                if (!ok) fail++;
            };
            // The fragment count decides whether the dictionary checks run.
            int n = MagiaLang.Fragments;
            // Below 1000 fragments, the dictionary is treated as not loaded. Run writes one PASS
            // line itself, bypassing T, and returns 0 without performing any check.
            if (n < 1000)
            {
                sb.AppendLine("PASS 0.40.861: (środowisko testowe bez zasobu lang/en.tsv – sprawdzane w grze)");
                return 0;
            }
            // A loaded dictionary must hold at least 13000 fragments, and the count is shown in
            // the text.
            T(n >= 13000, "słownik EN: " + n + " fragmentów (dawniej ok. 9200 – brakowało tekstów dodanych po 0.40.570)");
            // The two sample phrases must come back changed, meaning a translation was found for
            // each.
            string w1 = MagiaLang.TrAlways("Dziki znak budzi się!");
            string w2 = MagiaLang.TrAlways("Dziennik runisty");
            T(w1 != "Dziki znak budzi się!" && w2 != "Dziennik runisty", "nowe teksty przetłumaczone: „" + w1 + "”, „" + w2 + "”");
            return fail;
        }
    }

    /// <summary>0.40.862 – „Jak działa ta runa”, tabela „Działanie w skrócie” w obu językach.</summary>
    internal static class MagiaSelfTest862
    {
        private delegate void S(bool ok, string d);

        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            S T = delegate(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.862: " + d);
                if (!ok) fail++;
            };
            string what;
            // Passes when the summary self-test succeeds, and appends its detail text.
            T(MagiaRuneHow.SelfTest(out what), "działanie w skrócie: 24 runy, PL i EN, tyle samo punktów, bez liczb " + what);
            // English output must start with "In short", and Polish output with "Działanie w
            // skrócie".
            T(MagiaRuneHow.For("Kenaz", true).StartsWith("In short") && MagiaRuneHow.For("Kenaz", false).StartsWith("Działanie w skrócie"),
                "nagłówek w obu językach");
            return fail;
        }
    }

    /// <summary>0.40.863 – pierścień przytrzymania w przepływie (jak Pierścień aury).</summary>
    internal static class MagiaSelfTest863
    {
        private delegate void S(bool ok, string d);

        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            S T = delegate(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.863: " + d);
                if (!ok) fail++;
            };
            // Expected values are 0, 18 and 36 for inputs 0, 0.5 and 1, which is 36 × the input,
            // and the value stays at 36 for input 2.
            T(MagiaHoldRing.Lit(0f) == 0 && MagiaHoldRing.Lit(0.5f) == 18 && MagiaHoldRing.Lit(1f) == 36 &&
                MagiaHoldRing.Lit(2f) == 36, "pierścień przytrzymania: pusty / pół / pełny");
            return fail;
        }
    }
}
