/*
 * Draws three IMGUI tabs of the rune book (features, graphics and journal) and a collapsible power
 * panel, and provides static helpers that fill rune-card text with live energy figures and check
 * that text. Each tab lays out its rows top to bottom with a running y coordinate scaled by
 * UiScale. Every tab shares the single scroll position _refScroll. Each tab measures its own
 * content height during a pass and stores it in its own field, which sizes that tab's scroll view
 * on the next frame. FlowNums gathers the figures into a BookFlowNums, and FlowCard substitutes
 * them into a card's text fields; FlowCardsWithEitr and FlowWordsOk scan every resolved card;
 * OpenFromLectern opens the book for the local player when the access checks pass.
 */
using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    public partial class GrimuarUI : MonoBehaviour
    {
        /// <summary>
        /// Draws the hammer button and its hint, then a title, an intro and every MagiaFeatures
        /// section, inside a scroll view whose content is kept 24 scaled units narrower than the
        /// area.
        /// </summary>
        private void DrawFeaturesTab(Rect area)
        {
            float s = UiScale;
            float w = area.width - 24f * s;
            // The content height is the larger of the visible area and _featHeight, which is
            // written at the end of this same pass, so the scroll extent lags one frame behind the
            // text; before any pass it simply equals the area height.
            _refScroll = GUI.BeginScrollView(area, _refScroll, new Rect(0f, 0f, w, Mathf.Max(area.height, _featHeight)));
            // The finally block pairs EndScrollView with BeginScrollView even when drawing throws,
            // which keeps IMGUI's group stack balanced for the rest of the frame.
            try
            {
                float y = 0f;
                bool en = MagiaLang.En;
                // The button is capped at 320 scaled units wide; the message returned by Give is
                // kept in _mlotekMsg and replaces the default hint from then on.
                if (GUI.Button(new Rect(0f, y, Mathf.Min(w, 320f * s), 30f * s), en ? "Take the creative hammer" : "Weź młotek twórczy", _btnGrant))
                    _mlotekMsg = MagiaMlotek4209.Give();
                y += 36f * s;
                // The default description in the current language shows only while _mlotekMsg is
                // null or empty; once Give returns text, that text is shown instead and persists
                // across frames.
                string hint = string.IsNullOrEmpty(_mlotekMsg) ? (en
                    ? "Builds everything from the mod for free (no materials, no workbench). Taking pieces down gives nothing back."
                    : "Buduje wszystko z moda za darmo (bez materiałów i stołu). Rozbiórka nic nie zwraca.") : _mlotekMsg;
                // CalcH measures the wrapped height at width w, so a long hint pushes every later
                // row down by its real height plus a 14-unit gap.
                float hh = CalcH(hint, _detailMutedLeft, w);
                GUI.Label(new Rect(0f, y, w, hh), hint, _detailMutedLeft);
                y += hh + 14f * s;

                GUI.Label(new Rect(0f, y, w, 45f * s), MagiaLang.T("feat.title"), _detailHead);
                y += 54f * s;
                string intro = MagiaLang.T("feat.intro");
                float ih = CalcH(intro, _detailMutedLeft, w);
                GUI.Label(new Rect(0f, y, w, ih), intro, _detailMutedLeft);
                y += ih + 18f * s;
                // In each section array, element 0 is the heading key and the remaining elements
                // are line keys, all translated through MagiaLang.T; a one-element section draws
                // only its heading.
                foreach (string[] section in MagiaFeatures.Sections)
                {
                    GUI.Label(new Rect(0f, y, w, 40f * s), MagiaLang.T(section[0]), _detailHead);
                    y += 46f * s;
                    for (int i = 1; i < section.Length; i++)
                    {
                        string line = MagiaLang.T(section[i]);
                        float lh = CalcH(line, _detailBody, w);
                        GUI.Label(new Rect(0f, y, w, lh), line, _detailBody);
                        y += lh + 10f * s;
                    }
                    y += 12f * s;
                }
                // Stored with 24 scaled units of bottom padding for the next frame's content rect.
                _featHeight = y + 24f * s;
            }
            finally
            {
                GUI.EndScrollView();
            }
        }

        /// <summary>
        /// Three separate try blocks mean a failure in one group is logged under its own site tag
        /// while the other groups still fill their fields; any field not reached keeps the default
        /// of a new BookFlowNums.
        /// </summary>
        internal static BookFlowNums FlowNums()
        {
            var n = new BookFlowNums();
            try
            {
                // With circle upkeep off, Circle and IsazPer5s become 0 and the else branch below
                // zeroes every Grow field as well.
                n.Circle = MagiaEnergyLabels.CircleUpkeepOn ? MagiaEnergyLabels.CircleYps : 0f;
                n.LifeMin = MagiaEnergyLabels.CircleLifeMin;
                n.FormPerMin = MagiaEnergyLabels.FormYpsPerMin;
                n.FormShiftPerMin = MagiaEnergyLabels.FormShiftYpsPerMin;
                n.Form549 = AnsuzFlowFormRules.Rules549;
                n.IsazPer5s = MagiaEnergyLabels.CircleUpkeepOn ? MagiaEnergyLabels.IsazYpsPerStep : 0f;
                if (MagiaEnergyLabels.CircleUpkeepOn)
                {
                    // Each config entry may be null, in which case 0.5 is used as the setting; the
                    // first argument passed to GrowRules differs per rune (10 for Naudiz, 15 for
                    // Stream, 300 for Ehwaz).
                    n.GrowNaudiz = GrowRules.Naudiz(10f,
                        MagiaGrowLoad.NaudizCfg != null ? MagiaGrowLoad.NaudizCfg.Value : 0.5f);
                    n.GrowStream = GrowRules.Stream(15f,
                        MagiaGrowLoad.StreamCfg != null ? MagiaGrowLoad.StreamCfg.Value : 0.5f);
                    n.GrowSummon = MagiaGrowLoad.SummonCfg != null ? GrowRules.Clean(MagiaGrowLoad.SummonCfg.Value, 0.5f, BookTextPad) : 0.5f;
                    n.GrowEihwaz = MagiaEnergyLabels.EihwazGrowPerSec;
                    // The Uruz percentage goes through GrowRules.Clean with 10 and 100, and falls
                    // back to 10 when the config entry is null.
                    n.GrowUruzPct = MagiaGrowLoad.UruzCfg != null ? GrowRules.Clean(MagiaGrowLoad.UruzCfg.Value, 10f, 100f) : 10f;
                    n.GrowEhwaz = GrowRules.Ehwaz(300f,
                        MagiaGrowLoad.EhwazCfg != null ? MagiaGrowLoad.EhwazCfg.Value : 0.5f);
                    n.GrowRaven = 0f;
                }
                else
                    n.GrowNaudiz = n.GrowStream = n.GrowSummon = n.GrowEihwaz = n.GrowUruzPct = n.GrowEhwaz = n.GrowRaven = 0f;
                n.SummonMin = MagiaEnergyLabels.SummonMinYps;
                n.SummonMax = MagiaEnergyLabels.SummonMaxYps;
                n.Ulv = MagiaEnergyLabels.UlvYps;
                n.Stream = MagiaEnergyLabels.StreamYps(1f);
                n.Light = MagiaEnergyLabels.LightThrowOn;
                n.UruzExcessPerY = 50f;
            }
            catch (Exception e) { MagiaLog.Site("GrimuarUI.FlowNums#energia", e); }
            try
            {
                // Berkano and Jeran are fixed numbers, while Othala and Fehu are read from the
                // other plugins' static methods; an exception there is caught here and does not
                // undo the energy fields set above.
                n.Berkano = 8f;
                n.Jeran = 6f;
                n.Othala = RuneOfShelter.RuneOfShelterPlugin.ShellEitrPerSec();
                n.Fehu = RuneOfFehu.RuneOfFehuPlugin.TempoEitrPerSec();
            }
            catch (Exception e) { MagiaLog.Site("GrimuarUI.FlowNums#strumienie", e); }
            try
            {
                // The light figures form their own guarded group, so a failure here leaves the
                // earlier groups intact.
                n.LightY = MagiaEnergyLabels.EihwazEntryY;
                n.LightSeconds = MagiaEnergyLabels.EihwazStepSeconds;
                n.LightSecondsMax = MagiaEnergyLabels.EihwazStepMaxSeconds;
            }
            catch (Exception e) { MagiaLog.Site("GrimuarUI.FlowNums#udzwig", e); }
            return n;
        }

        /// <summary>
        /// Rewrites every text field of the card through MagiaBookFlowRules.Field, keyed by the
        /// card's ShortName and a field tag ("One", "Lore", "How", "Ctl", "Syn", "Fix"), and
        /// returns the modified card.
        /// </summary>
        private static RuneCard FlowCard(RuneCard c, BookFlowNums n)
        {
            string k = c.ShortName;
            c.OneLiner = MagiaBookFlowRules.Field(k, "One", c.OneLiner, n);
            c.LoreNordic = MagiaBookFlowRules.Field(k, "Lore", c.LoreNordic, n);
            c.HowItWorks = MagiaBookFlowRules.Field(k, "How", c.HowItWorks, n);
            c.ControlsE = MagiaBookFlowRules.Field(k, "Ctl", c.ControlsE, n);
            c.Synergy = MagiaBookFlowRules.Field(k, "Syn", c.Synergy, n);
            c.Troubleshoot = MagiaBookFlowRules.Field(k, "Fix", c.Troubleshoot, n);
            if (c.Bonds != null)
            {
                // Bond texts are written into a cloned array that then replaces c.Bonds; bond tags
                // are zero-based ("Bond0", "Bond1"…).
                var bonds = (SynergyBond[])c.Bonds.Clone();
                for (int i = 0; i < bonds.Length; i++)
                    bonds[i].Short = MagiaBookFlowRules.Field(k, "Bond" + i, bonds[i].Short, n);
                c.Bonds = bonds;
            }
            if (c.LevelLines != null)
            {
                // Level lines go into a new array with one-based tags, so the third entry is
                // looked up as "L3".
                var lines = new string[c.LevelLines.Length];
                for (int i = 0; i < lines.Length; i++)
                    lines[i] = MagiaBookFlowRules.Field(k, "L" + (i + 1), c.LevelLines[i], n);
                c.LevelLines = lines;
            }
            return c;
        }

        /// <summary>
        /// Returns the ShortNames, separated by spaces, of every resolved card whose combined text
        /// passes MagiaBookFlowRules.HasEitr; it returns an empty string when no card matches.
        /// </summary>
        internal static string FlowCardsWithEitr()
        {
            var sb = new System.Text.StringBuilder();
            foreach (RuneCard raw in Cards)
            {
                RuneCard r = Resolved(raw);
                // The fields are joined with newlines so HasEitr sees all of a card's text at
                // once; a null field adds nothing to the concatenation.
                string all = r.OneLiner + "\n" + r.LoreNordic + "\n" + r.HowItWorks + "\n" + r.ControlsE + "\n" + r.Synergy + "\n" + r.Troubleshoot;
                if (r.Bonds != null)
                    foreach (SynergyBond b in r.Bonds)
                        all += "\n" + b.Short;
                if (r.LevelLines != null)
                    foreach (string ln in r.LevelLines)
                        all += "\n" + ln;
                if (MagiaBookFlowRules.HasEitr(all))
                    sb.Append(r.ShortName).Append(' ');
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Checks every generated book text with MagiaFlowWords and reports the first leftover
        /// found, or the number of texts checked.
        /// </summary>
        internal static bool FlowWordsOk(out string detail)
        {
            int n = 0;
            string bad = null;
            // Skips null or empty text, counts every other text, and records only the first
            // leftover together with where it came from; later leftovers are ignored.
            void T(string where, string s)
            {
                if (string.IsNullOrEmpty(s))
                    return;
                n++;
                string l = MagiaFlowWords.LeftoverPl(MagiaFlowWords.Pl(s));
                if (l != null && bad == null)
                    bad = where + ": „" + l + "”";
            }
            foreach (RuneCard raw in Cards)
            {
                RuneCard r = Resolved(raw);
                // Indices 0 to 4 inclusive cover five book sections per card, each checked as
                // heading plus body.
                for (int i = 0; i <= 4; i++)
                {
                    BookSectionText(r, i, out string head, out string body);
                    T(r.StatsId + "/" + i, head + "\n" + body);
                }
                T(r.StatsId + "/Gdzie", WhereText(r.StatsId));
                string m;
                // PillarText also yields the upkeep text through m, which is checked as a separate
                // entry.
                T(r.StatsId + "/słup", PillarText(r.StatsId, out m));
                T(r.StatsId + "/słup-utrzymanie", m);
            }
            // Every MainTab value's header is checked; the tab name at index 5 is converted with
            // Pl before being passed in.
            foreach (MainTab t in (MainTab[])Enum.GetValues(typeof(MainTab)))
                T("zakładka " + t, RefHeader(t));
            T("zakładka", MagiaFlowWords.Pl(MainTabNames[5]));
            // Success needs no leftover and more than 100 checked texts, so exactly 100 clean
            // texts still returns false, with detail reading "100 tekstów czystych".
            detail = bad ?? n + " tekstów czystych";
            return bad == null && n > 100;
        }

        /// <summary>
        /// Draws the language switch, the bottom-HUD scale row, one button per graphics profile
        /// with its description, and the hand-effects toggle, sized from _graphicsHeight the same
        /// way as the features tab.
        /// </summary>
        private void DrawGraphicsTab(Rect area)
        {
            float s = UiScale;
            float w = area.width - 24f * s;
            _refScroll = GUI.BeginScrollView(area, _refScroll,
                new Rect(0f, 0f, w, Mathf.Max(area.height, _graphicsHeight)));
            try
            {
                float y = 0f;
                GUI.Label(new Rect(0f, y, w, 45f * s), "Grafika i wydajność", _detailHead);
                y += 54f * s;
                if (GUI.Button(new Rect(0f, y, Mathf.Min(w, 360f * s), 38f * s), MagiaLang.SwitchText(), _lvlOff))
                    MagiaLang.Cycle();
                y += 48f * s;
                {
                    // The row uses height hbh, button width hbb and gap hbg; the label width
                    // leaves room for both buttons, e.g. at s=1 and w=500 it is min(500−104,
                    // 280)=280, the minus button sits at x=288 and the plus button at 340.
                    float hbh = 38f * s, hbb = 44f * s, hbg = 8f * s;
                    string hsLabel = MagiaLang.En
                        ? "Bottom HUD scale: " + MagiaHudBottomScaleRules.PercentLabel(MagiaHudBottomScale.Mul)
                        : "Skala dolnego HUD: " + MagiaHudBottomScaleRules.PercentLabel(MagiaHudBottomScale.Mul);
                    float labW = Mathf.Min(w - 2f * (hbb + hbg), 280f * s);
                    GUI.Label(new Rect(0f, y, labW, hbh), hsLabel, _detailBody);
                    float bx = labW + hbg;
                    if (GUI.Button(new Rect(bx, y, hbb, hbh), "−", _lvlOff))
                        MagiaHudBottomScale.Nudge(-1);
                    if (GUI.Button(new Rect(bx + hbb + hbg, y, hbb, hbh), "+", _lvlOff))
                        MagiaHudBottomScale.Nudge(1);
                }
                y += 48f * s;
                string note = "Wybierz profil dla tego komputera. Ustawienie zapisuje się lokalnie i działa od razu. Runy zachowują swoje znaki, kolory, granice oraz działanie.";
                float noteH = CalcH(note, _detailBody, w);
                GUI.Label(new Rect(0f, y, w, noteH), note, _detailBody);
                y += noteH + 24f * s;
                // Descriptions are indexed by profile number, so there must be at least as many
                // entries here as in MagiaGraphics.Names.
                string[] descriptions =
                {
                    "Pełna liczba cząstek, dotychczasowe światła ozdobne i animacja kuli przepływu około 30 razy na sekundę.",
                    "Około 65% cząstek. Do 8 najbliższych świateł ozdobnych oświetla otoczenie do 30 m; dalsze znaki zachowują własny blask. Animacja kuli: 20 razy na sekundę.",
                    "Około 40% cząstek. Do 3 najbliższych świateł ozdobnych oświetla otoczenie do 18 m; znaki i granice nadal są widoczne. Animacja kuli: 12 razy na sekundę."
                };
                for (int i = 0; i < MagiaGraphics.Names.Length; i++)
                {
                    // The current profile gets a filled marker and the _lvlOn style; clicking any
                    // profile button calls SetProfile, including the one already active.
                    bool active = MagiaGraphics.Profile == i;
                    if (GUI.Button(new Rect(0f, y, Mathf.Min(w, 360f * s), 38f * s),
                        (active ? "● " : "○ ") + MagiaGraphics.Names[i], active ? _lvlOn : _lvlOff))
                        MagiaGraphics.SetProfile(i);
                    y += 46f * s;
                    float h = CalcH(descriptions[i], _detailBody, w);
                    GUI.Label(new Rect(0f, y, w, h), descriptions[i], _detailBody);
                    y += h + 24f * s;
                }
                // Reads the flag once, so the click sets the opposite of what was drawn this
                // frame.
                bool cast = MagiaCastPresentation.Enabled;
                if (GUI.Button(new Rect(0f, y, Mathf.Min(w, 360f * s), 38f * s),
                    "Efekty przy dłoni: " + (cast ? "włączone" : "wyłączone"), cast ? _lvlOn : _lvlOff))
                    MagiaCastPresentation.SetEnabled(!cast);
                y += 48f * s;
                string note2 = "Profile obejmują ozdobne efekty słupów, ołtarzy, przetwornika, kręgu zaklinania, medytacji, ładowania przedmiotów i Pożogi. "
                    + "Światło użytkowe Sowilo oraz podstawowa grafika Valheim zachowują własne ustawienia. Dane o przepływie odświeżają się z tą samą częstotliwością w każdym profilu.";
                float h2 = CalcH(note2, _detailMutedLeft, w);
                GUI.Label(new Rect(0f, y, w, h2), note2, _detailMutedLeft);
                // The content height includes the last note plus 24 scaled units of padding.
                _graphicsHeight = y + h2 + 24f * s;
            }
            finally
            {
                GUI.EndScrollView();
            }
        }

        /// <summary>
        /// Draws a wrapped paragraph at y and returns the y just below it, plus a 4·k gap, so calls
        /// can be chained.
        /// </summary>
        private float Para(float y, float width, float k, string text, GUIStyle st)
        {
            float h = CalcH(text, st, width);
            GUI.Label(new Rect(0f, y, width, h), text, st);
            return y + h + 4f * k;
        }

        /// <summary>
        /// Draws one quest stage as a header with a done/total count, then a line for each quest;
        /// an empty stage shows "0/0" and its doneText, because done equals shown.
        /// </summary>
        private float DrawQuestStage975(float y, float width, float k, System.Collections.Generic.List<MagiaQuests.Q> stage, string head, bool current, string doneText)
        {
            int done = MagiaQuests.DoneCount(stage);
            int shown = stage.Count;
            GUI.Label(new Rect(0f, y, width, 34f * k), head + "  ·  " + done + "/" + shown, _detailHead);
            y += 42f * k;
            // Only the current stage gives hints, and only for its first two unfinished quests;
            // e.g. with 5 quests of which 1 is done, the first two open quests get a hint line in
            // body style and the other two are muted without hints.
            int hintsLeft = current ? 2 : 0;
            foreach (MagiaQuests.Q q in stage)
            {
                bool d = MagiaQuests.IsDone(q);
                string line = MagiaLang.L(q.Pl, q.En);
                if (d)
                    y = Para(y, width, k, "✓ " + line, _detailMutedLeft);
                else if (hintsLeft > 0)
                {
                    hintsLeft--;
                    y = Para(y, width, k, "◇ " + line, _detailBody);
                    // A hint line is indented with spaces and followed by 4·k of extra space.
                    y = Para(y, width, k, "     " + MagiaLang.L(q.HintPl, q.HintEn), _detailMutedLeft) + 4f * k;
                }
                else
                    y = Para(y, width, k, "◇ " + line, _detailMutedLeft);
            }
            if (done == shown)
                y = Para(y, width, k, doneText, _detailBody);
            return y + 8f * k;
        }

        /// <summary>
        /// Draws the journal: the next quest, both quest stages, today's entry, the chronicle of
        /// days, milestones, tallies and small notes, sized from _journalHeight.
        /// </summary>
        private void DrawJournalTab(Rect area)
        {
            float s = UiScale;
            float w = area.width - 24f * s;
            _refScroll = GUI.BeginScrollView(area, _refScroll,
                new Rect(0f, 0f, w, Mathf.Max(area.height, _journalHeight)));
            try
            {
                float y = 0f;
                GUI.Label(new Rect(0f, y, w, 45f * s), MagiaLang.L("Dziennik runisty", "Runecaster's Journal"), _detailHead);
                y += 54f * s;
                string lede = MagiaLang.L(
                    "Każdy runista prowadzi zapiski. Co dzień świat zostawia ślad – co stanęło pod twoimi rękami, kto padł, dokąd zaprowadziła droga, co bulgotało w kotle i co zrobiły runy. O świcie wczorajszy dzień staje się kartą kroniki.",
                    "Every runecaster keeps notes. Each day the world leaves a trace – what rose under your hands, who fell, where the road led, what bubbled in the cauldron and what the runes did. At dawn, yesterday becomes a page of the chronicle.");
                float lh = CalcH(lede, _detailMutedLeft, w);
                GUI.Label(new Rect(0f, y, w, lh), lede, _detailMutedLeft);
                y += lh + 18f * s;

                // The "Next step" block appears only when MagiaQuests.Next returns a quest.
                MagiaQuests.Q nxt = MagiaQuests.Next();
                if (nxt != null)
                {
                    GUI.Label(new Rect(0f, y, w, 34f * s), MagiaLang.L("Następny krok", "Next step"), _detailHead);
                    y += 42f * s;
                    y = Para(y, w, s, "◆ " + MagiaLang.L(nxt.Pl, nxt.En), _detailBody);
                    y = Para(y, w, s, "     " + MagiaLang.L(nxt.HintPl, nxt.HintEn), _detailMutedLeft) + 14f * s;
                }
                bool s1done = MagiaQuests.DoneCount(MagiaQuests.Stage1) == MagiaQuests.Stage1.Count;
                y = DrawQuestStage975(y, w, s, MagiaQuests.Stage1, MagiaLang.L("Ścieżka runisty – etap I", "Runecaster's path – stage I"), !s1done,
                    MagiaLang.L("Etap I ukończony. Runy znają już twoje imię.", "Stage I complete. The runes know your name now."));
                y = DrawQuestStage975(y, w, s, MagiaQuests.Stage2, MagiaLang.L("Ścieżka runisty – etap II", "Runecaster's path – stage II"), s1done,
                    MagiaLang.L("Etap II ukończony. Świat, kociołek i runy pracują dla ciebie razem.", "Stage II complete. The world, the cauldron and the runes now work for you together."));
                y += 14f * s;

                // Today's text is rebuilt at most once per second of unscaled time and cached in
                // _todayText and _todayDay, so the refresh continues even when the game's time
                // scale is paused.
                if (Time.unscaledTime >= _todayAt)
                {
                    _todayAt = Time.unscaledTime + 1f;
                    _todayText = MagiaChronicle.Today(out _todayDay);
                }
                // The heading shows a day number only when Today reported a non-negative day.
                y = Section(y, w, s, _todayDay >= 0 ? MagiaLang.L("Dziś – dzień ", "Today – day ") + _todayDay : MagiaLang.L("Dziś", "Today"),
                    string.IsNullOrEmpty(_todayText)
                        ? MagiaLang.L("Dzień dopiero się zaczyna. Runy jeszcze milczą.", "The day has only begun. The runes are still silent.")
                        : _todayText);

                GUI.Label(new Rect(0f, y, w, 34f * s), MagiaLang.L("Kronika", "Chronicle"), _detailHead);
                y += 40f * s;
                System.Collections.Generic.List<string> days = MagiaChronicle.Days();
                if (days.Count == 0)
                    y = Para(y, w, s, MagiaLang.L("Pierwsza karta zapisze się o świcie następnego dnia.", "The first page will be written at the next dawn."), _detailMutedLeft);
                // Without _chronAll, only the first 12 entries of Days are drawn; e.g. with 15
                // days, 12 are shown and the button reads "Older days (3)".
                int shown = _chronAll ? days.Count : Mathf.Min(days.Count, 12);
                for (int i = 0; i < shown; i++)
                {
                    // SplitDay separates a stored entry into its day number and its text.
                    MagiaChronicleRules.SplitDay(days[i], out int dayNo, out string text);
                    GUI.Label(new Rect(0f, y, w, 28f * s), MagiaLang.L("Dzień ", "Day ") + dayNo, _detailMutedLeft);
                    y += 26f * s;
                    y = Para(y, w, s, text, _detailBody) + 6f * s;
                }
                if (days.Count > 12)
                {
                    string more = _chronAll
                        ? MagiaLang.L("Pokaż tylko ostatnie dni", "Show only recent days")
                        : MagiaLang.L("Starsze dni (" + (days.Count - 12) + ")", "Older days (" + (days.Count - 12) + ")");
                    // The toggle button is as wide as its current label plus 30 scaled units, so
                    // it resizes when the label changes.
                    float bw = _lvlOff.CalcSize(new GUIContent(more)).x + 30f * s;
                    if (GUI.Button(new Rect(0f, y, bw, 34f * s), more, _lvlOff))
                        _chronAll = !_chronAll;
                    y += 46f * s;
                }

                System.Collections.Generic.List<string> miles = MagiaChronicle.Milestones();
                if (miles.Count > 0)
                {
                    GUI.Label(new Rect(0f, y, w, 34f * s), MagiaLang.L("Kamienie milowe", "Milestones"), _detailHead);
                    y += 40f * s;
                    foreach (string e in miles)
                    {
                        MagiaChronicleRules.SplitDay(e, out int dayNo, out string text);
                        y = Para(y, w, s, "◆ " + MagiaLang.L("Dzień ", "Day ") + dayNo + " – " + text, _detailBody) + 2f * s;
                    }
                    y += 14f * s;
                }

                GUI.Label(new Rect(0f, y, w, 34f * s), MagiaLang.L("Liczniki", "Tallies"), _detailHead);
                y += 44f * s;
                y = Section(y, w, s, "Wędrówki", JournalBiomes());
                // Counts every MagiaRuneId value and those that MagiaBookState reports as
                // unlocked, e.g. "Poznane runy: 4 z 20."
                int known = 0, totalRunes = 0;
                foreach (MagiaRuneId rid in Enum.GetValues(typeof(MagiaRuneId)))
                {
                    totalRunes++;
                    if (MagiaBookState.IsUnlocked(rid)) known++;
                }
                y = Section(y, w, s, "Runy", "Poznane runy: " + known + " z " + totalRunes + ".");
                // Each count of wild signs is followed by its per-kind breakdown from KindSplit,
                // which is empty when all three kinds are zero.
                string wild = string.Concat(new[] {
                    "Odsłonięte we wzroku Mannaz: ", MagiaJournal.Count("znak.odkryty").ToString(),
                    "\nRozbrojone Redukcją: ", MagiaJournal.CountPrefix("znak.rozbrojony.").ToString(), KindSplit("znak.rozbrojony."),
                    "\nObudzone pod stopami: ", MagiaJournal.CountPrefix("znak.uruchomiony.").ToString(), KindSplit("znak.uruchomiony.") });
                y = Section(y, w, s, "Dzikie znaki", wild);
                y = Section(y, w, s, "Gwiazdy", "Gwiezdne bryły ściągnięte rytuałem pentagramu: " + MagiaJournal.Count("gwiazda") + ".");

                GUI.Label(new Rect(0f, y, w, 34f * s), MagiaLang.L("Drobne zapiski", "Small notes"), _detailHead);
                y += 40f * s;
                System.Collections.Generic.List<string> es = MagiaJournal.Entries();
                if (es.Count == 0)
                {
                    GUI.Label(new Rect(0f, y, w, 30f * s), "Karty są jeszcze puste.", _detailMutedLeft);
                    y += 34f * s;
                }
                // Each journal entry gets its own measured height, so multi-line entries do not
                // overlap.
                foreach (string e in es)
                {
                    string line = "• " + e;
                    float eh = CalcH(line, _detailBody, w);
                    GUI.Label(new Rect(0f, y, w, eh), line, _detailBody);
                    y += eh + 4f * s;
                }
                _journalHeight = y + 24f * s;
            }
            finally
            {
                GUI.EndScrollView();
            }
        }

        /// <summary>
        /// Draws a heading 34·k tall and, 40·k below it, a wrapped body; it returns y below the
        /// body plus a 16·k gap.
        /// </summary>
        private float Section(float y, float width, float k, string head, string body)
        {
            GUI.Label(new Rect(0f, y, width, 34f * k), head, _detailHead);
            y += 40f * k;
            float h = CalcH(body, _detailBody, width);
            GUI.Label(new Rect(0f, y, width, h), body, _detailBody);
            return y + h + 16f * k;
        }

        /// <summary>
        /// Falls back to a fixed sentence when no biome is recorded; otherwise it lists the biomes
        /// joined by commas.
        /// </summary>
        private static string JournalBiomes()
        {
            System.Collections.Generic.List<string> bs = MagiaJournal.Biomes();
            return bs.Count == 0 ? "Jeszcze nigdzie nie zabawiłeś dłużej." : "Krainy, w których spędziłeś czas: " + string.Join(", ", bs) + ".";
        }

        /// <summary>
        /// Counts the journal keys prefix+"1", "2" and "3"; e.g. counts 2, 0 and 1 give " (korzenie
        /// 2, rój 0, blask 1)", and all zeros give an empty string.
        /// </summary>
        private static string KindSplit(string prefix)
        {
            int n1 = MagiaJournal.Count(prefix + "1");
            int n2 = MagiaJournal.Count(prefix + "2");
            int n3 = MagiaJournal.Count(prefix + "3");
            return n1 + n2 + n3 == 0 ? "" : " (korzenie " + n1 + ", rój " + n2 + ", blask " + n3 + ")";
        }

        /// <summary>
        /// Opens the book for the local player only. why is "-" for refusals that carry no message,
        /// and a translated sentence when the book isn't ready or access is refused; an exception
        /// is logged and counts as a refusal.
        /// </summary>
        internal static bool OpenFromLectern(Player p, out string why)
        {
            why = "";
            try
            {
                if (p == null || p != Player.m_localPlayer) { why = "-"; return false; }
                GrimuarUI ui = s_instance;
                if (ui == null) { why = MagiaLang.Tr("Księga Run nie jest gotowa"); return false; }
                // An already open book reports success without opening it again.
                if (ui._open) return true;
                // CanToggle is checked before OpenAllowed, so only the second refusal explains
                // itself to the player.
                if (!CanToggle(p)) { why = "-"; return false; }
                if (!OpenAllowed(p))
                { why = MagiaLang.Tr("Grimoire milczy – potrzebna Księga Run albo choć jedna odblokowana runa"); return false; }
                ui.Open("Grimoire na pulpicie");
                return true;
            }
            catch (Exception e) { MagiaLog.Site("GrimuarUI.OpenFromLectern", e); why = "-"; return false; }
        }

        /// <summary>
        /// Draws the collapsible power panel at x and returns the y below it; when
        /// MagiaEnergyPower.On is false nothing is drawn and y comes back unchanged.
        /// </summary>
        private float DrawMocButton(float x, float y, float w, float k)
        {
            if (!MagiaEnergyPower.On)
                return y;
            float rowH = _detailBody.lineHeight + 6f;
            if (GUI.Button(new Rect(x, y, 90f * k, 28f * k), "Moc", _btnGrant))
                _mocOpen = !_mocOpen;
            y += 34f * k;
            if (!_mocOpen)
                return y;
            bool cur = MagiaEnergyPower.IsY;
            // While switching is not allowed, the scope buttons are greyed out; GUI.enabled is
            // reset to true after each group so that later controls stay active.
            GUI.enabled = MagiaEnergyPower.CanSwitch;
            // When the Y scope is active, the Eitr button only raises a confirmation flag instead
            // of switching; when Eitr is already active, it clears the flag.
            if (GUI.Button(new Rect(x, y, 140f * k, 28f * k), (cur ? "○ " : "● ") + "Eitr", _btnGrant))
            {
                if (!cur) _mocConfirmEitr = false;
                else _mocConfirmEitr = true;
            }
            // Choosing Juga switches at once and drops any pending Eitr confirmation.
            if (GUI.Button(new Rect(x + 150f * k, y, 140f * k, 28f * k), (cur ? "● " : "○ ") + "Juga (Y)", _btnGrant))
            {
                MagiaEnergyPower.SwitchScope(true);
                _mocConfirmEitr = false;
            }
            GUI.enabled = true;
            y += 34f * k;
            // The confirm row appears only while the flag is set and Y is still active; Confirm
            // switches the scope to eitr, and both Confirm and Cancel clear the flag.
            if (_mocConfirmEitr && cur)
            {
                GUI.Label(new Rect(x, y, w, rowH), "Przełączyć na eitr i wyłączyć przepływ?", _detailBody);
                y += rowH;
                GUI.enabled = MagiaEnergyPower.CanSwitch;
                if (GUI.Button(new Rect(x, y, 140f * k, 28f * k), "Potwierdź", _btnGrant))
                {
                    MagiaEnergyPower.SwitchScope(false);
                    _mocConfirmEitr = false;
                }
                GUI.enabled = true;
                if (GUI.Button(new Rect(x + 150f * k, y, 140f * k, 28f * k), "Anuluj", _btnGrant))
                    _mocConfirmEitr = false;
                y += 34f * k;
            }
            GUI.Label(new Rect(x, y, w, rowH), "Wolny przepływ teraz: " + MagiaEnergyPanelView.Free.ToString("0.0") + " Y/s", _detailBody);
            y += rowH;
            bool on = MagiaEnergyPanelView.TestOn;
            GUI.enabled = MagiaEnergyPower.CanSwitch;
            if (GUI.Button(new Rect(x, y, w, 28f * k), (on ? "● " : "○ ") + "Przepływ testowy (podłoga): " + (on ? "włączony" : "wyłączony"), _btnGrant))
                MagiaEnergyPanelView.SetTestOn(!on);
            GUI.enabled = true;
            y += 34f * k;
            float cur2 = MagiaEnergyPanelView.Test;
            GUI.Label(new Rect(x, y, w, rowH), "Przepływ testowy (Y/s): " + cur2.ToString("0.0"), _detailBody);
            y += rowH;
            GUI.enabled = MagiaEnergyPower.CanSwitch && on;
            // The test slider shows the value clamped to 0–100, is enabled only when switching is
            // allowed and the test flow is on, and calls SetTest only when moved by more than
            // 0.001, so an untouched slider writes nothing.
            float v = GUI.HorizontalSlider(new Rect(x, y + 4f, w, 18f * k), Mathf.Clamp(cur2, 0f, 100f), 0f, 100f);
            if (Mathf.Abs(v - Mathf.Clamp(cur2, 0f, 100f)) > 0.001f)
                MagiaEnergyPanelView.SetTest(v);
            GUI.enabled = true;
            y += 32f * k;
            // The speed slider runs from 0 to SpeedMax; its value label uses the invariant
            // culture, so the decimal separator is always a dot.
            float speedLow = MagiaEnergyPower.SpeedMax;
            float speed = MagiaEnergyPower.Speed;
            GUI.Label(new Rect(x, y, w * 0.6f, rowH), "Prędkość przepływu", _detailBody);
            GUI.Label(new Rect(x + w * 0.45f, y, w * 0.55f, rowH), "×" + speed.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture), _detailMutedLeft);
            y += rowH + 2f;
            float sv = GUI.HorizontalSlider(new Rect(x, y + 4f, w, 18f * k), speed, 0f, speedLow);
            if (Mathf.Abs(sv - speed) > 0.001f)
                MagiaEnergyPower.SetSpeed(sv);
            return y + 32f * k;
        }

        /// <summary>
        /// Delegates to MagiaBookAccess.DisplayName.
        /// </summary>
        internal static string RuneName(MagiaRuneId id)
        {
            return MagiaBookAccess.DisplayName(id);
        }

        /// <summary>
        /// Maps a rune to the key used by MagiaCharges; some keys differ from the enum name (Light
        /// to "Sowilo", Dance to "Hagalaz", Raidho to "RaidhoMigniecie"), and any other rune gets
        /// null, meaning it has no charges.
        /// </summary>
        internal static string ChargeKey(MagiaRuneId id)
        {
            switch (id)
            {
                case MagiaRuneId.Kenaz: return "Kenaz";
                case MagiaRuneId.Tiwaz: return "Tiwaz";
                case MagiaRuneId.Light: return "Sowilo";
                case MagiaRuneId.Dagaz: return "Dagaz";
                case MagiaRuneId.Thurisaz: return "Thurisaz";
                case MagiaRuneId.Laguz: return "Laguz";
                case MagiaRuneId.Dance: return "Hagalaz";
                case MagiaRuneId.Eihwaz: return "Eihwaz";
                case MagiaRuneId.Ehwaz: return "Ehwaz";
                case MagiaRuneId.Mannaz: return "Mannaz";
                case MagiaRuneId.Raidho: return "RaidhoMigniecie";
                default: return null;
            }
        }

        /// <summary>
        /// Returns null for runes without a charge key; otherwise it gives the maximum number of
        /// charges and the recharge time per charge, e.g. a maximum of 3 with 20 s gives "3, 1
        /// wraca co " followed by Num of 20 and " s".
        /// </summary>
        internal static string ChargesText(MagiaRuneId id)
        {
            string key = ChargeKey(id);
            if (key == null) return null;
            int n = MagiaCharges.MaxOf(key);
            float rech = MagiaCharges.RechargeOf(key);
            return n + ", 1 wraca co " + Num(rech) + " s";
        }
    }
}
