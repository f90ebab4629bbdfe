/*
 * Draws several parts of the rune-book window with Unity's immediate-mode GUI and builds the
 * reference texts and table rows shown in it. Each draw method lays controls out top to bottom
 * with a running y offset scaled by UiScale. The scrolling tabs size their content from a height
 * measured and stored on the previous frame. Static helpers collect flow numbers, rewrite card
 * texts through MagiaBookFlowRules, and build per-rune amulet, weapon, armour, pillar and bindrune
 * texts in Cards order. RootRect, InnerOf, HeaderBottomOf and ColorRowRect repeat the window and
 * header geometry for a given screen size without drawing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using RuneOfShelter;
using RuneOfFehu;

namespace MagiaRuniczna
{
    public partial class GrimuarUI : MonoBehaviour
    {
        /// <summary>
        /// Shows the features tab in a scroll view. Each entry of MagiaFeatures.Sections is a key
        /// array: element 0 is the heading and the remaining elements are body lines, all
        /// translated through MagiaLang.T.
        /// </summary>
        void DrawFeaturesTab(Rect area)
        {
            float k = UiScale;
            // Content is 24 scaled pixels narrower than the area, and every label and height
            // measurement in this method uses this width w.
            float w = area.width - 24f * k;
            // The view height comes from _featHeight, which was measured on the previous frame.
            // Until that first measurement exists, the view is at least as tall as the visible
            // area.
            var view = new Rect(0f, 0f, w, Mathf.Max(area.height, _featHeight));
            _refScroll = GUI.BeginScrollView(area, _refScroll, view);
            // The finally block keeps BeginScrollView and EndScrollView paired even if drawing a
            // label throws, so the GUI layout stack is not left unbalanced.
            try
            {
                float y = 0f;
                GUI.Label(new Rect(0f, y, w, 45f * k), MagiaLang.T("feat.title"), _detailHead);
                y += 54f * k;
                string intro = MagiaLang.T("feat.intro");
                // CalcH measures the wrapped height of the intro at width w, so a longer
                // translation pushes the sections down instead of overlapping them.
                float ih = CalcH(intro, _detailMutedLeft, w);
                GUI.Label(new Rect(0f, y, w, ih), intro, _detailMutedLeft);
                y += ih + 18f * k;
                foreach (var s in MagiaFeatures.Sections)
                {
                    GUI.Label(new Rect(0f, y, w, 40f * k), MagiaLang.T(s[0]), _detailHead);
                    y += 46f * k;
                    // The loop starts at 1 because index 0 of each section array already served as
                    // the heading above.
                    for (int i = 1; i < s.Length; i++)
                    {
                        string line = MagiaLang.T(s[i]);
                        float h = CalcH(line, _detailBody, w);
                        GUI.Label(new Rect(0f, y, w, h), line, _detailBody);
                        y += h + 10f * k;
                    }
                    y += 12f * k;
                }
                // Saves the total drawn height plus bottom padding, and the next frame uses it to
                // size the scroll view.
                _featHeight = y + 24f * k;
            }
            finally { GUI.EndScrollView(); }
        }

        /// <summary>
        /// Fills a BookFlowNums snapshot in three separate try blocks. If one group throws, the
        /// error is logged under its own site tag and the other groups are still filled. Any field
        /// the failing group did not reach keeps the value that new BookFlowNums() gave it.
        /// </summary>
        internal static BookFlowNums FlowNums()
        {
            var n = new BookFlowNums();
            try
            {
                // Circle upkeep and the Isaz step cost are only reported while CircleUpkeepOn is
                // true; otherwise both are 0.
                n.Circle = MagiaEnergyLabels.CircleUpkeepOn ? MagiaEnergyLabels.CircleYps : 0f;
                n.LifeMin = MagiaEnergyLabels.CircleLifeMin;
                n.FormPerMin = MagiaEnergyLabels.FormYpsPerMin;
                n.FormShiftPerMin = MagiaEnergyLabels.FormShiftYpsPerMin;
                n.Form549 = AnsuzFlowFormRules.Rules549;
                n.IsazPer5s = MagiaEnergyLabels.CircleUpkeepOn ? MagiaEnergyLabels.IsazYpsPerStep : 0f;
                if (MagiaEnergyLabels.CircleUpkeepOn)
                {
                    // Each grow value falls back to a fixed default when its config entry is null:
                    // 0.5 for Naudiz, stream, summon and Ehwaz, and 10 for Uruz.
                    n.GrowNaudiz = GrowRules.Naudiz(10f, MagiaGrowLoad.NaudizCfg != null ? MagiaGrowLoad.NaudizCfg.Value : 0.5f);
                    n.GrowStream = GrowRules.Stream(15f, MagiaGrowLoad.StreamCfg != null ? MagiaGrowLoad.StreamCfg.Value : 0.5f);
                    n.GrowSummon = MagiaGrowLoad.SummonCfg != null ? GrowRules.Clean(MagiaGrowLoad.SummonCfg.Value, 0.5f, 20f) : 0.5f;
                    n.GrowEihwaz = MagiaEnergyLabels.EihwazGrowPerSec;
                    n.GrowUruzPct = MagiaGrowLoad.UruzCfg != null ? GrowRules.Clean(MagiaGrowLoad.UruzCfg.Value, 10f, 100f) : 10f;
                    n.GrowEhwaz = GrowRules.Ehwaz(300f, MagiaGrowLoad.EhwazCfg != null ? MagiaGrowLoad.EhwazCfg.Value : 0.5f);
                    // GrowRaven is 0 in both branches.
                    n.GrowRaven = 0f;
                }
                else
                {
                    // With circle upkeep off, every grow figure is zeroed in one chained
                    // assignment.
                    n.GrowNaudiz = n.GrowStream = n.GrowSummon = n.GrowEihwaz = n.GrowUruzPct = n.GrowEhwaz = n.GrowRaven = 0f;
                }
                n.SummonMin = MagiaEnergyLabels.SummonMinYps;
                n.SummonMax = MagiaEnergyLabels.SummonMaxYps;
                n.Ulv = MagiaEnergyLabels.UlvYps;
                n.Stream = MagiaEnergyLabels.StreamYps(1f);
                n.Light = MagiaEnergyLabels.LightThrowOn;
                // The Uruz excess per Y is a fixed 50, not read from config.
                n.UruzExcessPerY = 50f;
            }
            catch (Exception e) { MagiaLog.Site("GrimuarUI.FlowNums#energia", e); }
            // Othala and Fehu come from static methods of RuneOfShelterPlugin and
            // RuneOfFehuPlugin, so an exception from either only loses this group.
            try
            {
                n.Berkano = 8f;
                n.Jeran = 6f;
                n.Othala = RuneOfShelterPlugin.ShellEitrPerSec();
                n.Fehu = RuneOfFehuPlugin.TempoEitrPerSec();
            }
            catch (Exception e) { MagiaLog.Site("GrimuarUI.FlowNums#strumienie", e); }
            try
            {
                n.LightY = MagiaEnergyLabels.EihwazEntryY;
                n.LightSeconds = MagiaEnergyLabels.EihwazStepSeconds;
                n.LightSecondsMax = MagiaEnergyLabels.EihwazStepMaxSeconds;
            }
            catch (Exception e) { MagiaLog.Site("GrimuarUI.FlowNums#udzwig", e); }
            return n;
        }

        /// <summary>
        /// Passes each text field of card c through MagiaBookFlowRules.Field, keyed by the card's
        /// ShortName and a field tag. Bond tags are "Bond0", "Bond1" and so on, and level tags
        /// start at "L1". Null Bonds or LevelLines are left as they are.
        /// </summary>
        static RuneCard FlowCard(RuneCard c, BookFlowNums n)
        {
            string id = c.ShortName;
            c.OneLiner = MagiaBookFlowRules.Field(id, "One", c.OneLiner, n);
            c.LoreNordic = MagiaBookFlowRules.Field(id, "Lore", c.LoreNordic, n);
            c.HowItWorks = MagiaBookFlowRules.Field(id, "How", c.HowItWorks, n);
            c.ControlsE = MagiaBookFlowRules.Field(id, "Ctl", c.ControlsE, n);
            c.Synergy = MagiaBookFlowRules.Field(id, "Syn", c.Synergy, n);
            c.Troubleshoot = MagiaBookFlowRules.Field(id, "Fix", c.Troubleshoot, n);
            if (c.Bonds != null)
            {
                // Edits the array returned by Clone and assigns that array back, so the array c
                // held before is not written through.
                var b = (SynergyBond[])c.Bonds.Clone();
                for (int i = 0; i < b.Length; i++)
                    b[i].Short = MagiaBookFlowRules.Field(id, "Bond" + i, b[i].Short, n);
                c.Bonds = b;
            }
            if (c.LevelLines != null)
            {
                // A fresh string array receives the rewritten level lines. Tag numbering is
                // one-based: index 0 becomes "L1".
                var l = new string[c.LevelLines.Length];
                for (int i = 0; i < l.Length; i++)
                    l[i] = MagiaBookFlowRules.Field(id, "L" + (i + 1), c.LevelLines[i], n);
                c.LevelLines = l;
            }
            return c;
        }

        /// <summary>
        /// Joins every resolved text of each card with newlines, including bonds and level lines.
        /// It returns the ShortNames whose joined text MagiaBookFlowRules.HasEitr flags, separated
        /// by spaces, or an empty string when no card is flagged.
        /// </summary>
        internal static string FlowCardsWithEitr()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var card in Cards)
            {
                var r = Resolved(card);
                string all = r.OneLiner + "\n" + r.LoreNordic + "\n" + r.HowItWorks + "\n"
                    + r.ControlsE + "\n" + r.Synergy + "\n" + r.Troubleshoot;
                if (r.Bonds != null) foreach (var b in r.Bonds) all += "\n" + b.Short;
                if (r.LevelLines != null) foreach (var l in r.LevelLines) all += "\n" + l;
                if (MagiaBookFlowRules.HasEitr(all)) sb.Append(r.ShortName).Append(' ');
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Scans every book text through MagiaFlowWords.Pl and LeftoverPl. The local T skips null
        /// or empty texts, counts the rest, and records only the first leftover it finds, together
        /// with its location tag.
        /// </summary>
        internal static bool FlowWordsOk(out string detail)
        {
            int n = 0;
            string bad = null;
            void T(string where, string s)
            {
                if (string.IsNullOrEmpty(s)) return;
                n++;
                string left = MagiaFlowWords.LeftoverPl(MagiaFlowWords.Pl(s));
                if (left != null && bad == null) bad = where + ": „" + left + "”";
            }
            foreach (var card in Cards)
            {
                var r = Resolved(card);
                // Checks book sections 0 through 4 inclusive. The two strings of each section are
                // joined so they are tested as one text.
                for (int i = 0; i <= 4; i++)
                {
                    string a, b;
                    BookSectionText(r, i, out a, out b);
                    T(r.StatsId + "/" + i, a + "\n" + b);
                }
                T(r.StatsId + "/Gdzie", WhereText(r.StatsId));
                string up;
                T(r.StatsId + "/słup", PillarText(r.StatsId, out up));
                T(r.StatsId + "/słup-utrzymanie", up);
            }
            // Tabs whose RefHeader is an empty string are skipped by T's empty check and are not
            // counted.
            foreach (MainTab t in Enum.GetValues(typeof(MainTab))) T("zakładka " + t, RefHeader(t));
            // This line indexes MainTabNames[5], so MainTabNames must have at least six entries.
            T("zakładka", MagiaFlowWords.Pl(MainTabNames[5]));
            // On success, detail reports the count, for example "134 tekstów czystych".
            detail = bad ?? (n + " tekstów czystych");
            // The check passes only with no leftover and more than 100 checked texts, so an empty
            // or mostly missing book fails even when nothing is flagged.
            return bad == null && n > 100;
        }

        /// <summary>
        /// Shows the graphics tab with the same scroll pattern as the features tab, using
        /// _graphicsHeight measured on the previous frame.
        /// </summary>
        void DrawGraphicsTab(Rect area)
        {
            float k = UiScale;
            float w = area.width - 24f * k;
            var view = new Rect(0f, 0f, w, Mathf.Max(area.height, _graphicsHeight));
            _refScroll = GUI.BeginScrollView(area, _refScroll, view);
            try
            {
                float y = 0f;
                GUI.Label(new Rect(0f, y, w, 45f * k), "Grafika i wydajność", _detailHead);
                y += 54f * k;
                string intro = "Wybierz profil dla tego komputera. Ustawienie zapisuje się lokalnie i działa od razu. Runy zachowują swoje znaki, kolory, granice oraz działanie.";
                float ih = CalcH(intro, _detailBody, w);
                GUI.Label(new Rect(0f, y, w, ih), intro, _detailBody);
                y += ih + 24f * k;
                // Descriptions are indexed by profile number. The loop runs over
                // MagiaGraphics.Names, so there must be a description for every profile name.
                string[] descriptions = {
                    "Pełna liczba cząstek, dotychczasowe światła ozdobne i animacja kuli przepływu około 30 razy na sekundę.",
                    "Około 65% cząstek. Do 8 najbliższych świateł ozdobnych oświetla otoczenie do 30 m; dalsze znaki zachowują własny blask. Animacja kuli: 20 razy na sekundę.",
                    "Około 40% cząstek. Do 3 najbliższych świateł ozdobnych oświetla otoczenie do 18 m; znaki i granice nadal są widoczne. Animacja kuli: 12 razy na sekundę."
                };
                for (int i = 0; i < MagiaGraphics.Names.Length; i++)
                {
                    // The current profile gets a filled marker and the _lvlOn style. Clicking any
                    // profile button calls SetProfile with its index, even if it is already
                    // current.
                    bool on = MagiaGraphics.Profile == i;
                    if (GUI.Button(new Rect(0f, y, Mathf.Min(w, 360f * k), 38f * k),
                        (on ? "● " : "○ ") + MagiaGraphics.Names[i], on ? _lvlOn : _lvlOff)) MagiaGraphics.SetProfile(i);
                    y += 46f * k;
                    float h = CalcH(descriptions[i], _detailBody, w);
                    GUI.Label(new Rect(0f, y, w, h), descriptions[i], _detailBody);
                    y += h + 24f * k;
                }
                // The hand-effects button shows the current state and flips it with SetEnabled on
                // click.
                bool anim = MagiaCastPresentation.Enabled;
                if (GUI.Button(new Rect(0f, y, Mathf.Min(w, 360f * k), 38f * k),
                    "Efekty przy dłoni: " + (anim ? "włączone" : "wyłączone"), anim ? _lvlOn : _lvlOff))
                    MagiaCastPresentation.SetEnabled(!anim);
                y += 48f * k;
                string note = "Profile obejmują ozdobne efekty słupów, ołtarzy, przetwornika, kręgu zaklinania, medytacji, ładowania przedmiotów i Pożogi. Światło użytkowe Sowilo oraz podstawowa grafika Valheim zachowują własne ustawienia. Dane o przepływie odświeżają się z tą samą częstotliwością w każdym profilu.";
                float nh = CalcH(note, _detailMutedLeft, w);
                GUI.Label(new Rect(0f, y, w, nh), note, _detailMutedLeft);
                // Records the full height, including the final note, for the next frame's scroll
                // view.
                _graphicsHeight = y + nh + 24f * k;
            }
            finally { GUI.EndScrollView(); }
        }

        /// <summary>
        /// Draws the power panel at (x, y) and returns the y below it. It returns y unchanged when
        /// MagiaEnergyPower.On is false, and only the toggle row when the panel is closed.
        /// Switching to Y is immediate, while switching to eitr takes a second confirming click.
        /// </summary>
        float DrawMocButton(float x, float y, float w, float k)
        {
            if (!MagiaEnergyPower.On) return y;
            float ls = _detailBody.lineHeight + 6f;
            if (GUI.Button(new Rect(x, y, 90f * k, 28f * k), "Moc", _btnGrant)) _mocOpen = !_mocOpen;
            y += 34f * k;
            if (!_mocOpen) return y;

            bool isY = MagiaEnergyPower.IsY;
            // GUI.enabled gates the scope buttons on CanSwitch. It is reset to true afterwards so
            // later controls are not left disabled.
            GUI.enabled = MagiaEnergyPower.CanSwitch;
            if (GUI.Button(new Rect(x, y, 140f * k, 28f * k), (isY ? "○ " : "● ") + "Eitr", _btnGrant))
            {
                // In Y mode the Eitr button only arms the confirmation row; in eitr mode a click
                // clears any pending confirmation.
                if (isY) _mocConfirmEitr = true; else _mocConfirmEitr = false;
            }
            if (GUI.Button(new Rect(x + 150f * k, y, 140f * k, 28f * k), (isY ? "● " : "○ ") + "Juga (Y)", _btnGrant))
            { MagiaEnergyPower.SwitchScope(true); _mocConfirmEitr = false; }   // przywrócenie — prosto
            GUI.enabled = true;
            y += 34f * k;
            // The confirmation row appears only while the mode is still Y. If the mode changed
            // elsewhere, a leftover _mocConfirmEitr flag draws nothing.
            if (_mocConfirmEitr && isY)
            {
                GUI.Label(new Rect(x, y, w, ls), "Przełączyć na eitr i wyłączyć przepływ?", _detailBody);
                y += ls;
                GUI.enabled = MagiaEnergyPower.CanSwitch;
                if (GUI.Button(new Rect(x, y, 140f * k, 28f * k), "Potwierdź", _btnGrant))
                { MagiaEnergyPower.SwitchScope(false); _mocConfirmEitr = false; }
                GUI.enabled = true;
                if (GUI.Button(new Rect(x + 150f * k, y, 140f * k, 28f * k), "Anuluj", _btnGrant)) _mocConfirmEitr = false;
                y += 34f * k;
            }
            // The free-flow value uses the current culture's format, unlike the speed label below,
            // which uses the invariant culture.
            GUI.Label(new Rect(x, y, w, ls), "Wolny przepływ teraz: " + MagiaEnergyPanelView.Free.ToString("0.0") + " Y/s", _detailBody);
            y += ls;
            bool testOn = MagiaEnergyPanelView.TestOn;
            GUI.enabled = MagiaEnergyPower.CanSwitch;
            if (GUI.Button(new Rect(x, y, w, 28f * k),
                (testOn ? "● " : "○ ") + "Przepływ testowy (podłoga): " + (testOn ? "włączony" : "wyłączony"), _btnGrant))
                MagiaEnergyPanelView.SetTestOn(!testOn);
            GUI.enabled = true;
            y += 34f * k;
            float test = MagiaEnergyPanelView.Test;
            GUI.Label(new Rect(x, y, w, ls), "Przepływ testowy (Y/s): " + test.ToString("0.0"), _detailBody);
            y += ls;
            // The test-flow slider is enabled only when switching is allowed and test flow is on.
            GUI.enabled = MagiaEnergyPower.CanSwitch && testOn;
            // The slider shows the value clamped to 0..100. Because a write needs a move of more
            // than 0.001, a stored value above 100 is not overwritten just by drawing it at 100.
            float testShown = Mathf.Clamp(test, 0f, 100f);
            float nTest = GUI.HorizontalSlider(new Rect(x, y + 4f, w, 18f * k), testShown, 0f, 100f);
            if (Mathf.Abs(nTest - testShown) > 0.001f) MagiaEnergyPanelView.SetTest(nTest);
            GUI.enabled = true;
            y += 32f * k;
            float spMax = MagiaEnergyPower.SpeedMax, sp = MagiaEnergyPower.Speed;
            GUI.Label(new Rect(x, y, w * 0.6f, ls), "Prędkość przepływu", _detailBody);
            // InvariantCulture keeps a dot in the multiplier, for example "×1.5", whatever the
            // system locale.
            GUI.Label(new Rect(x + w * 0.45f, y, w * 0.55f, ls), "×" + sp.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture), _detailMutedLeft);
            y += ls + 2f;
            // Speed is set between 0 and SpeedMax, and written only when the slider moves more
            // than 0.001.
            float nsp = GUI.HorizontalSlider(new Rect(x, y + 4f, w, 18f * k), sp, 0f, spMax);
            if (Mathf.Abs(nsp - sp) > 0.001f) MagiaEnergyPower.SetSpeed(nsp);
            return y + 32f * k;
        }

        internal static string RuneName(MagiaRuneId id)
        {
            return MagiaBookAccess.DisplayName(id);
        }

        /// <summary>
        /// Maps a rune id to its key in MagiaCharges. Light maps to "Sowilo", Dance to "Hagalaz"
        /// and Raidho to "RaidhoMigniecie". Every other id returns null, which ChargesText treats
        /// as a rune without charges.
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

        /// <summary>Maksimum i tempo naboju; null = runa bez naboju.</summary>
        internal static string ChargesText(MagiaRuneId id)
        {
            string k = ChargeKey(id);
            if (k == null) return null;
            // Example: with MaxOf 3 and RechargeOf 2.5, this returns "3, 1 wraca co 2,5 s".
            return MagiaCharges.MaxOf(k) + ", 1 wraca co " + Num(MagiaCharges.RechargeOf(k)) + " s";
        }

        /// <summary>
        /// Values within 0.05 of an integer print as that integer, so 4.97 gives "5". Other values
        /// keep up to three decimals with a comma, so 2.345 gives "2,345".
        /// </summary>
        internal static string Num(float v)
        {
            return Mathf.Abs(v - Mathf.Round(v)) < 0.05f
                ? Mathf.RoundToInt(v).ToString()
                : v.ToString("0.###").Replace('.', ',');
        }

        /// <summary>Tekst biernego bonusu runy (null = runa bez biernego) — z rejestru MagiaAmuletPassive.</summary>
        internal static string AmuletText(MagiaRuneId id)
        {
            // An empty description is treated like a missing one, so callers only ever get text or
            // null.
            string ctl = MagiaAmuletPassive.Has(id) ? MagiaAmuletPassive.Describe(id) : null;
            if (!string.IsNullOrEmpty(ctl)) return ctl;
            return null;
        }

        internal static string WeaponText(MagiaRuneId id)
        {
            // Scope 1 is the weapon effect and scope 2 the armour effect, matching the Broń and
            // Zbroja labels in ArmsRows.
            return MagiaEnchant.Effect((byte)id, 1);
        }

        internal static string ArmourText(MagiaRuneId id)
        {
            return MagiaEnchant.Effect((byte)id, 2);
        }

        /// <summary>Bierny efekt runy w słupie (null — nie osadza się) + ewentualne utrzymanie z eitru.</summary>
        internal static string PillarText(MagiaRuneId id, out string upkeep)
        {
            upkeep = null;
            PillarRune def;
            // Returns null, with upkeep left null, when the rune has no PillarRune entry or the
            // entry is null.
            if (!PillarRune.All.TryGetValue(id, out def) || def == null) return null;
            // Upkeep text is set only for a positive Upkeep, for example "do 1,5 eitru/s".
            if (def.Upkeep > 0f) upkeep = "do " + Num(def.Upkeep) + " eitru/s";
            return def.Desc;
        }

        /// <summary>
        /// Copies the bindrune numbers that MagiaBindrune lists for this card into a new list.
        /// </summary>
        internal static List<int> BindrunesOf(MagiaRuneId id)
        {
            var r = new List<int>(2);
            foreach (int b in MagiaBindrune.BindsForCard(id)) r.Add(b);
            return r;
        }

        /// <summary>Wszystkie runy karcianej księgi w kolejności kart.</summary>
        internal static IEnumerable<MagiaRuneId> AllRunes()
        {
            for (int i = 0; i < Cards.Length; i++) yield return Cards[i].StatsId;
        }

        /// <summary>
        /// Builds one row per card in Cards order. Runes without an amulet effect get placeholder
        /// text and Muted set to true.
        /// </summary>
        internal static List<RefRow> AmuletRows()
        {
            var rows = new List<RefRow>();
            foreach (var id in AllRunes())
            {
                string a = AmuletText(id);
                rows.Add(new RefRow { Rune = id, Name = RuneName(id), Text1 = a ?? "brak działania amuletu", Muted = a == null });
            }
            return rows;
        }

        /// <summary>
        /// Every card gets a row with weapon and armour text; these rows are never muted.
        /// </summary>
        internal static List<RefRow> ArmsRows()
        {
            var rows = new List<RefRow>();
            foreach (var id in AllRunes())
                rows.Add(new RefRow { Rune = id, Name = RuneName(id), Label1 = "Broń", Text1 = WeaponText(id), Label2 = "Zbroja", Text2 = ArmourText(id) });
            return rows;
        }

        /// <summary>
        /// Pillar rows put the upkeep text, or null, in Right, and are muted when the rune cannot
        /// be set in a pillar.
        /// </summary>
        internal static List<RefRow> PillarRows()
        {
            var rows = new List<RefRow>();
            foreach (var id in AllRunes())
            {
                string upkeep;
                string pillar = PillarText(id, out upkeep);
                rows.Add(new RefRow { Rune = id, Name = RuneName(id), Text1 = pillar ?? "Nie osadza się w słupie.",
                    Right = upkeep, Muted = pillar == null });
            }
            return rows;
        }

        /// <summary>
        /// Tabs other than Amulety, Bronie and Slupy get an empty header, which FlowWordsOk skips.
        /// </summary>
        internal static string RefHeader(MainTab t)
        {
            switch (t)
            {
                case MainTab.Amulety: return "Działanie bierne amuletu / wisiora wg runy – działa sam po założeniu, gdy naładowany (wyłączysz go w panelu U). Zużycie " + Num(5f) + "/100 ładunku na sekundę, także podczas oczekiwania na okazję. Efekt i poziom (P1–P3) wybierasz w Kręgu runicznym (Zaklinanie); amulet i pierścień mają własny zapas. Pierścień z tą samą runą czeka bez zużycia, gdy działa ona już z amuletu. Gebo przekazuje energię zgodnie ze swoim opisem.";
                case MainTab.Bronie: return "Zaklęcie runą na broni lub zbroi. Koszt: broń " + MagiaEnchant.CostText(1) + "; zbroja " + MagiaEnchant.CostText(2) + ".";
                case MainTab.Slupy: return "Działanie runy osadzonej w słupie (2 pola, wspólna pula eitru).";
                default: return "";
            }
        }

        internal static string EnchantChoicesText(MagiaRuneId id)
        {
            // Starts with a blank line so the result can be appended straight after other text.
            return "\n\nWybór efektu (Krąg runiczny → Zaklinanie)\n" + MagiaEnchantLevels.BookText((byte)id);
        }

        /// <summary>
        /// Produces four lines: amulet, weapon, armour and pillar. Pillar upkeep, when present,
        /// follows in parentheses on the last line.
        /// </summary>
        internal static string PassiveScopesText(MagiaRuneId id)
        {
            var sb = new System.Text.StringBuilder();
            string a = AmuletText(id);
            sb.Append("Amulet: ").Append(a != null ? a : "brak działania");
            sb.Append("\nBroń: ").Append(WeaponText(id));
            sb.Append("\nZbroja: ").Append(ArmourText(id));
            string up;
            string pillar = PillarText(id, out up);
            sb.Append("\nSłup: ").Append(pillar != null ? pillar : "nie osadza się w słupie.");
            if (up != null) sb.Append(" (").Append(up).Append(")");
            return sb.ToString();
        }

        /// <summary>
        /// Lists one bindrune per line as name and pair, with no trailing newline. A rune in no
        /// bindrune gets a single sentence instead.
        /// </summary>
        internal static string BindrunesText(MagiaRuneId id)
        {
            var bs = BindrunesOf(id);
            if (bs.Count == 0) return RuneName(id) + " nie należy do żadnej bindruny.";
            var sb = new System.Text.StringBuilder();
            foreach (int b in bs)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(MagiaBindrune.Name(b)).Append(" (").Append(MagiaBindrune.Pair(b)).Append(")");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Draws the title block on the left and the tab buttons on the right, then returns the y
        /// just below the gold rule. Tabs are placed from the right edge leftwards, starting with
        /// the last index, so they read in index order from left to right.
        /// </summary>
        float DrawHeader(Rect root, float inner)
        {
            float top = root.y + 14f, k = UiScale;
            GUI.Label(new Rect(root.x + inner * 2f, top, root.width * 0.4f, 46f * k), "Grimuar Run", _titleStyle);
            GUI.Label(new Rect(root.x + inner * 2f + 2f, top + 46f * k, root.width * 0.4f, 24f * k), "Magia Runiczna 0.40.624", _subStyle);
            float btnH = 46f * k;
            float tx = root.xMax - inner * 2f;
            for (int i = MainTabNames.Length - 1; i >= 0; i--)
            {
                // Each button is as wide as its translated label plus 36 scaled pixels, with 8
                // pixels between buttons.
                float bw = _lvlOff.CalcSize(new GUIContent(MagiaLang.Tr(MainTabNames[i]))).x + 36f * k;
                tx -= bw;
                var r = new Rect(tx, top + 6f, bw, btnH);
                bool on = (int)_mainTab == i;
                // Switching tabs resets the shared _refScroll, so a new tab starts at the top.
                if (GUI.Button(r, MagiaLang.Tr(MainTabNames[i]), on ? _lvlOn : _lvlOff)) { _mainTab = (MainTab)i; _refScroll = Vector2.zero; }
                if (on) DrawBorder(r, 2f, _goldSoft);
                tx -= 8f;
            }
            // The rule sits 76 scaled pixels below top, the same value that HeaderBottomOf
            // computes.
            float bottom = top + 76f * k;
            GUI.DrawTexture(new Rect(root.x + inner * 2f, bottom, root.width - inner * 4f, 2f), _goldSoft);
            return bottom + 12f;
        }

        /// <summary>
        /// The scale is the screen height divided by 1080, clamped to 1..1.55. For example, 1440
        /// gives about 1.33, 720 gives 1, and 2160 gives 1.55.
        /// </summary>
        static float UiScale { get { return Mathf.Clamp(Screen.height / 1080f, 1f, 1.55f); } }

        /// <summary>Skala UI przy zadanej wysokości ekranu — to samo wyliczenie co UiScale.</summary>
        internal static float UiScaleFor(float screenHeight) { return Mathf.Clamp(screenHeight / 1080f, 1f, 1.55f); }

        /// <summary>Prostokąt karty wewnątrz ekranu (sw×sh).</summary>
        internal static Rect RootRect(float sw, float sh)
        {
            // The padding is 3% of each dimension, rounded. At 1920×1080 that gives padX 58 and
            // padY 32, and a rect of (58, 32, 1804, 1016).
            float padX = Mathf.Round(sw * 0.03f), padY = Mathf.Round(sh * 0.03f);
            return new Rect(padX, padY, sw - padX * 2f, sh - padY * 2f);
        }

        internal static float InnerOf(Rect root)
        {
            // Inner padding is 1.2% of the root width, clamped to 16..36 and rounded. A width of
            // 1804 gives 21.648, which rounds to 22.
            return Mathf.Round(Mathf.Clamp(root.width * 0.012f, 16f, 36f));
        }

        /// <summary>Dolna linia belki nagłówka karty.</summary>
        internal static float HeaderBottomOf(Rect root, float k) { return root.y + 14f + 76f * k; }

        /// <summary>
        /// Computes the colour row rectangle without drawing. Its y is the header bottom plus the
        /// 12 that DrawHeader adds, plus the 2·k offset that DrawColorRow applies, and its width
        /// comes from MagiaRuneColorRow.Width.
        /// </summary>
        internal static Rect ColorRowRect(float sw, float sh)
        {
            Rect root = RootRect(sw, sh);
            float k = UiScaleFor(sh);
            float cell = 44f * k, gap = 10f * k;
            float y = HeaderBottomOf(root, k) + 12f + 2f * k;
            return new Rect(root.x + InnerOf(root), y, MagiaRuneColorRow.Width(cell, gap), cell);
        }

        float DrawColorRow(Rect area)
        {
            float k = UiScale;
            float cell = 44f * k, gap = 10f * k;
            // Draw returns the clicked colour index, or a negative value when nothing was picked.
            int picked = MagiaRuneColorRow.Draw(area.x, area.y + 2f * k, cell, gap, MagiaRuneColor.LocalNo, true);
            // The colour is stored and logged only for a new choice. The log is throttled under
            // its key to once per 0.5 s.
            if (picked >= 0 && picked != MagiaRuneColor.LocalNo)
            {
                bool saved = MagiaRuneColor.Store(MagiaRuneColor.Own, picked);
                MagiaLog.Throttled("kolor.ksiega.klik", "Księga: wybrano kolor run " + MagiaRuneColor.LocalNo + " (KolorRunV1 " + (saved ? "zapisany" : "NIE zapisany") + ")", 0.5f, BepInEx.Logging.LogLevel.Info);
            }
            // Diagnose runs on every draw, and each non-null result is logged as a warning.
            var why = MagiaRuneColorClick.Diagnose();
            if (why != null) MagiaRunicznaPlugin.Log.LogWarning(why);
            return area.y + cell + 12f * k;
        }

        /// <summary>
        /// Draws one clickable icon per card, with a level bar under each unlocked one. It falls
        /// back to a horizontal scroll view when the icons are wider than the area, and returns the
        /// y below the strip.
        /// </summary>
        float DrawIconStrip(Rect area)
        {
            float k = UiScale;
            float cell = 52f * k, gap = 10f * k;
            float barH = 5f * k;
            // With k = 1 and 20 cards, the content width is 20 × 62 − 10 = 1230.
            float contentW = Cards.Length * (cell + gap) - gap;
            bool scroll = contentW > area.width;
            // 18 extra pixels are reserved for the horizontal scroll bar only when scrolling is
            // needed.
            float stripH = cell + barH + 8f + (scroll ? 18f : 0f);   // belka poziomu + pasek przewijania (gdy trzeba)
            Rect rect = new Rect(area.x, area.y, area.width, stripH);
            if (scroll)
                _stripScroll = GUI.BeginScrollView(rect, _stripScroll, new Rect(0f, 0f, contentW, cell + barH + 8f), true, false);
            // Inside the scroll view, coordinates are local to the view, so the icons start at 0
            // instead of at the area origin.
            float baseX = scroll ? 0f : area.x, baseY = scroll ? 0f : area.y;
            for (int i = 0; i < Cards.Length; i++)
            {
                Rect box = new Rect(baseX + i * (cell + gap), baseY, cell, cell);
                bool sel = i == _selected;
                bool unlocked = TryFindRune(Cards[i], out int lvl);
                GUI.DrawTexture(box, sel ? _cardSel : _slotBg);
                DrawBorder(box, sel ? 3f : 1f, sel ? _goldSoft : _silverDim);
                DrawIcon(new Rect(box.x + 2f, box.y + 2f, box.width - 4f, box.height - 4f), i, Cards[i]);
                if (unlocked && lvl >= 1)
                    GUI.DrawTexture(new Rect(box.x + 6f, box.yMax + 3f, (box.width - 12f) * Mathf.Clamp01(lvl / 4f), barH), _lvlBgOn);
                var content = new GUIContent("", Cards[i].ShortName + (unlocked ? "  ·  odblokowana" : "  ·  zablokowana"));
                // An invisible button over each box carries the tooltip text and handles
                // selection.
                if (GUI.Button(box, content, GUIStyle.none)) SelectRune(i);
            }
            if (scroll) GUI.EndScrollView();
            // The tooltip is drawn after EndScrollView, at the mouse position, so it is not
            // clipped by the strip.
            if (!string.IsNullOrEmpty(GUI.tooltip))
            {
                Vector2 m = Event.current.mousePosition;
                Vector2 ts = _barLabel.CalcSize(new GUIContent(GUI.tooltip));
                Rect tr = new Rect(m.x + 16f, m.y + 18f, ts.x + BookTextPad, ts.y + 8f);
                GUI.DrawTexture(tr, _panelBg); DrawBorder(tr, 1f, _goldSoft);
                GUI.Label(new Rect(tr.x + 10f, tr.y + 4f, ts.x, ts.y), GUI.tooltip, _barLabel);
            }
            return rect.yMax + 8f;
        }
    }
}
