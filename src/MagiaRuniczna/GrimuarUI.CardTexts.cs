/*
 * Builds the Polish text for the rune grimoire and draws its IMGUI window. Static helpers assemble
 * per-step lines for the Pertho and Mannaz pages, resolve each card's description and controls
 * from generated book text, add an English display pass, and compose per-rune eitr cost lines plus
 * a hand-circle versus pillar comparison. DrawGui lays out the window each frame and, on the Runy
 * tab, hands a rect to DrawDetail. DrawDetail runs a card through Resolved, TryFindRune and Shown
 * in that order before drawing it. BreakTextsHold is a self-check that reads the same resolved
 * texts through ControlsOf and AllBookText.
 */
using System;
using RuneOfFehu;
using RuneOfDanceMacabre;
using RuneOfShelter;
using RuneOfCalming;
using RuneOfHealing;
using RuneOfIsaz;
using RuneOfJeran;
using RuneOfKenaz;
using RuneOfRaidho;
using RuneOfThurisaz;
using RuneOfLight;
using RuneOfTiwaz;
using RuneOfAlgiz;
using RuneOfLaguz;
using RuneOfIngwaz;
using RuneOfDagaz;
using RuneOfGebo;
using RuneOfEihwaz;
using RuneOfUruz;
using RuneOfNaudiz;
using RuneOfMannaz;
using UnityEngine;

namespace MagiaRuniczna
{
    public partial class GrimuarUI : MonoBehaviour
    {
        // Per-step lines for the Pertho page.
        internal static string[] PerthoStepLines()
        {
            // Five slots: steps 1–4 fill indices 0–3 (lines[s - 1]), and index 4 holds one closing
            // line shared by all steps.
            var lines = new string[5];
            for (int s = 1; s <= 4; s++)
            {
                // Step 1 is available at once; later steps show the wait from StepSec formatted by
                // MinSec.
                string when = s == 1 ? "od razu" : "po " + MinSec(PerthoLuckRules.StepSec(s)) + " czekania";
                // DodgeOf and SoftOf take the 1-based step, while SoftCut is an array and is
                // indexed s - 1.
                lines[s - 1] = "Stopień " + s + " (" + when + "): unik " + PerthoLuckRules.Pct(PerthoLuckRules.DodgeOf(s)) + "% (cios chybia, 0 obrażeń), w przeciwnym razie " + PerthoLuckRules.Pct(PerthoLuckRules.SoftOf(s)) + "% szansy na cios słabszy o " + PerthoLuckRules.Pct(PerthoLuckRules.SoftCut[s - 1]) + "%.";
            }
            // This line is fixed text and is not derived from PerthoLuckRules.
            lines[4] = "Powrót do grobu 120, znak odrodzenia 700. Po przejściu 3 sekundy nietykalności i 8 minut odnowienia; przygotowanie trwa 1,5–3 sekundy.";
            return lines;
        }

        private static string MinSec(float sec)
        {
            // Rounds to whole seconds before splitting, so 119.6 s becomes 120 and prints "2 min",
            // 90 s prints "1 min 30 s", and 45 s prints "0 min 45 s".
            int t = (int)Math.Round(sec);
            int m = t / 60, s = t % 60;
            return s == 0 ? m + " min" : m + " min " + s + " s";
        }

        internal static string[] MannazStepLines()
        {
            var lines = new string[5];
            // Reach grows linearly from 50 m to 100 m with the saturation percent of the step.
            float lo = 50f, hi = 100f;
            for (int i = 1; i <= 4; i++)
            {
                // A step covers its own start percent up to one below the next step's start, and
                // step 4 runs to 100. For example, if StepPct(2) were 25 and StepPct(3) 50, step 2
                // would read 25–49% with reach 50+50·0.25 = 62.5 to 50+50·0.49 = 74.5 m.
                int steps = MannazPlaceRules.StepPct(i);
                int nextSteps = i < 4 ? MannazPlaceRules.StepPct(i + 1) - 1 : 100;
                // A positive fuzz radius selects the misty "?" zone wording; zero or less selects
                // the exact-marker wording.
                float detail = MannazPlaceRules.StepFuzz(i);
                // Step 4 shows only the full 100 m reach instead of a range.
                string reach = i < 4
                    ? Num(lo + (hi - lo) * steps / 100f) + "–" + Num(lo + (hi - lo) * nextSteps / 100f) + " m"
                    : Num(hi) + " m";
                lines[i - 1] = "Stopień " + i + " – „" + MannazPlaceRules.StepName(i) + "” (nasycenie " + (i < 4 ? steps + "–" + nextSteps + "%" : "od " + steps + "%, pełny pierścień") + "): " + (detail > 0f ? "stwory i rzeczy jako mglista strefa „?” o promieniu " + Num(detail) + " m" : "znacznik dokładnie na stworze (mały, wysoko, idzie za nim) i dokładnie na rudzie, miejscu czy kamieniu, bez strefy") + "; zasięg " + reach + ".";
            }
            // Fixed closing text, independent of the step rules above.
            lines[4] = "Koszt skanu nie zależy od stopnia i jest pobierany raz; oznaczenia trwają 2 minuty na każdym stopniu.";
            return lines;
        }

        private static RuneCard Resolved(RuneCard c)
        {
            // Assigned only after the Dance hold-cast edit, so that edit works on the card's own
            // text.
            MagiaBookTextGen.Text t;
            // Applies only to the Dance card while the hold cast is enabled. If "Ulv (" is missing
            // (i = -1), the whole existing text is kept and the hold-cast paragraph is appended
            // after it.
            if (c.StatsId == MagiaRuneId.Dance && MagiaCastFlow.HagalazHoldOn)
            {
                // With the hold cast on, the Ulv part of the text is replaced.
                int i = c.HowItWorks != null ? c.HowItWorks.IndexOf("Ulv (") : -1;
                if (i >= 0) c.HowItWorks = c.HowItWorks.Substring(0, i);
                // The "full saturation" figures use level 4 and factor 1: a cost of 120 plus
                // EitrChargeFor(4), and the life and health from UlvFlowLife/UlvFlowHp at those
                // values.
                c.HowItWorks += "Przywołanie zbiera energię podczas trzymania LPM. Pełne kółko oznacza opłacony koszt bazowy; dalsza energia zwiększa zdrowie i czas życia. Ulv: podstawa " + Num(120f) + " Y daje " + Num(60f) + " s i " + Num(80f) + " zdrowia. Przy pełnym nasyceniu: " + Num(120f + RuneOfDanceMacabrePlugin.EitrChargeFor(4)) + " Y, " + Num(RuneOfDanceMacabrePlugin.UlvFlowLife(4, 1f)) + " s, " + Num(RuneOfDanceMacabrePlugin.UlvFlowHp(4, 1f)) + " zdrowia. Ugryzienie " + Num(UlvRules.Bite(4)) + "; Ulv pozostaje bez gwiazdek.";
                c.ControlsE = "Krótkie LPM = kość. Przytrzymaj LPM, aby zbierać przepływ na przywołanie; puść po zebraniu minimum albo nasycaj dalej dla silniejszego efektu. Kółko myszy wybiera rodzaj. Celownik na wrogu: E = rozkaz Do ataku! Celownik na swoim przywołańcu: PPM przez 1,5 s = odeślij.";
            }
            // Generated text is looked up by StatsId, the same key used for the Dance check above.
            t = MagiaBookTextGen.For(c.StatsId);
            // With no generated text but an existing description, the card keeps its own texts and
            // still goes on to the Y-cost conversion below.
            if (t == null)
            {
                // No generated text: never an empty page.
                if (c.HowItWorks == null)
                {
                    // Placeholder page; the early return skips FlowCard because there are no cost
                    // figures to convert.
                    c.HowItWorks = "(opis chwilowo niedostępny – błąd zapisany w dzienniku)";
                    c.ControlsE = "";
                    return c;
                }
            }
            else
            {
                // Generated text replaces the description, controls and level lines together.
                c.HowItWorks = t.How;
                c.ControlsE = t.Controls;
                c.LevelLines = t.Levels;
            }
            // When the book shows costs in Y (MagiaEnergyLabels.BookY), the card is rewritten by
            // FlowCard using FlowNums; otherwise it is returned as built.
            return BookCostInY ? FlowCard(c, FlowNums()) : c;
        }

        // Display pass: rune "how" text first, then the English lens.
        private static RuneCard Shown(RuneCard c)
        {
            // The language is read once, so the heading and the translation below always agree.
            bool en = MagiaLang.En;
            // The rune's own "how" text goes first. Any existing description follows under a
            // "Details"/"Szczegóły" heading after a blank line, and an empty description adds
            // nothing.
            string how = MagiaRuneHow.For(c.ShortName, en);
            if (how != null)
                c.HowItWorks = how + (string.IsNullOrEmpty(c.HowItWorks) ? "" : "\n\n" + (en ? "Details\n" : "Szczegóły\n") + c.HowItWorks);
            // Polish cards are returned after the how-text merge with no further changes.
            if (!en) return c;
            // Only the name and one-liner pass through MagiaLang.Tr. The lore is replaced by the
            // English Nordic lore when MagiaRuneLore has one, and otherwise keeps its current
            // value.
            c.Name = MagiaLang.Tr(c.Name);
            c.OneLiner = MagiaLang.Tr(c.OneLiner);
            c.LoreNordic = MagiaRuneLore.For(c.ShortName, true) ?? c.LoreNordic;
            return c;
        }

        internal static string ControlsOf(MagiaRuneId id)
        {
            // Uses the first card whose StatsId matches and resolves it, so the hold-cast override
            // and generated controls apply. A missing card or null controls gives "".
            foreach (var c in Cards)
                if (c.StatsId == id) return Resolved(c).ControlsE ?? "";
            return "";
        }
        /// <summary>
        /// Returns false at the first listed rune whose controls lack "1,5", the Polish decimal
        /// form of the 1.5 s hold. It then rejects the whole book if any resolved text still has
        /// one of the three right-button phrases.
        /// </summary>
        internal static bool BreakTextsHold()
        {
            // Every control text must name the 1,5 s hold gesture.
            MagiaRuneId[] ids = { MagiaRuneId.Light, MagiaRuneId.Wunjo, MagiaRuneId.Dance,
                                  MagiaRuneId.Shelter, MagiaRuneId.Berkano, MagiaRuneId.Jeran,
                                  MagiaRuneId.Kenaz, MagiaRuneId.Raidho, MagiaRuneId.Fehu,
                                  MagiaRuneId.Tiwaz, MagiaRuneId.Algiz, MagiaRuneId.Thurisaz,
                                  MagiaRuneId.Laguz, MagiaRuneId.Ingwaz, MagiaRuneId.Dagaz,
                                  MagiaRuneId.Gebo, MagiaRuneId.Ehwaz, MagiaRuneId.Pertho };
            // ControlsOf returns "" for an id with no card, so every listed id must have a card in
            // Cards for this check to pass.
            foreach (var id in ids)
                if (!ControlsOf(id).Contains("1,5")) return false;
            // Book cards must not retain break wording.
            string all = AllBookText();
            // The search runs over AllBookText, which is built from Resolved only and not Shown,
            // so it covers the Polish texts.
            return !all.Contains("prawy przycisk myszy = złam")
                && !all.Contains("prawy przycisk myszy = zgaś")
                && !all.Contains("prawy przycisk myszy = odeślij")
                && Mathf.Approximately(1.5f, 1.5f);
        }
        /// <summary>
        /// Joins every card's resolved one-liner, description, controls and level lines, one per
        /// line, as the searchable text for BreakTextsHold.
        /// </summary>
        internal static string AllBookText()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var c in Cards)
            {
                var r = Resolved(c);
                // StringBuilder.Append adds nothing for a null string, so a missing part leaves
                // just its newline.
                sb.Append(r.OneLiner).Append('\n').Append(r.HowItWorks).Append('\n').Append(r.ControlsE).Append('\n');
                // Level lines are optional; a card without them contributes only its three main
                // lines.
                if (r.LevelLines != null)
                    foreach (var l in r.LevelLines) sb.Append(l).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Joins the core cost line and the circle/pillar line with a newline when both exist, uses
        /// whichever one exists otherwise, then converts units with BookUnits according to
        /// BookCostInY.
        /// </summary>
        private static string FormatEitrSummary(RuneCard card, int levelHint)
        {
            string core = FormatEitrSummaryCore(card, levelHint);
            string circlePillar = CircleVsPillar(card, levelHint);
            return MagiaYLabelRules.BookUnits(string.IsNullOrEmpty(circlePillar) ? core :
                string.IsNullOrEmpty(core) ? circlePillar : core + "\n" + circlePillar, BookCostInY);
        }

        /// <summary>
        /// Read on every call, so switching the label setting takes effect on the next draw.
        /// </summary>
        internal static bool BookCostInY { get { return MagiaEnergyLabels.BookY; } }

        // Hand circle limit next to the pillar limit for the same rune.
        private static string CircleVsPillar(RuneCard card, int levelHint)
        {
            // Any exception is logged through MagiaLog.Site and returns null, so the summary falls
            // back to the core line alone.
            try
            {
                if (card.PrefabName == null) return null;
                // A level hint of 0 or below becomes 1, and values above 4 become 4; for example,
                // 7 becomes 4.
                int lvl = Mathf.Clamp(levelHint > 0 ? levelHint : 1, 1, 4);
                MagiaRuneId id;
                // Only twelve prefabs map to an id. RuneOfHealing maps to Berkano and
                // RuneOfCalming to Wunjo. Any other prefab, for example RuneOfIsaz, gets no
                // comparison line.
                switch (card.PrefabName)
                {
                    case "RuneOfKenaz": id = MagiaRuneId.Kenaz; break;
                    case "RuneOfTiwaz": id = MagiaRuneId.Tiwaz; break;
                    case "RuneOfHealing": id = MagiaRuneId.Berkano; break;
                    case "RuneOfJeran": id = MagiaRuneId.Jeran; break;
                    case "RuneOfFehu": id = MagiaRuneId.Fehu; break;
                    case "RuneOfCalming": id = MagiaRuneId.Wunjo; break;
                    case "RuneOfShelter": id = MagiaRuneId.Shelter; break;
                    case "RuneOfLight": id = MagiaRuneId.Light; break;
                    case "RuneOfLaguz": id = MagiaRuneId.Laguz; break;
                    case "RuneOfIngwaz": id = MagiaRuneId.Ingwaz; break;
                    case "RuneOfDagaz": id = MagiaRuneId.Dagaz; break;
                    case "RuneOfGebo": id = MagiaRuneId.Gebo; break;
                    default: return null;
                }
                PillarRune pr;
                // A rune with no pillar entry or no MaxR function gets no comparison line.
                if (!PillarRune.All.TryGetValue(id, out pr) || pr.MaxR == null) return null;
                float maxR = pr.MaxR(lvl);
                float handR = MagiaHandLimits.HandR(id, lvl);
                // A value of -1 means "no cap"; only positive caps are printed. Gebo's pool cap
                // depends on the level, while Laguz, Ingwaz and Dagaz use a single pool cap.
                float handCap = -1f, poolCap = -1f;
                if (id == MagiaRuneId.Gebo)
                {
                    poolCap = RuneOfGeboPlugin.CapFor(lvl);
                    handCap = MagiaHandLimits.GeboHandCap(poolCap);
                }
                else if (id == MagiaRuneId.Laguz) poolCap = RuneOfLaguzPlugin.PoolCap();
                else if (id == MagiaRuneId.Ingwaz) poolCap = RuneOfIngwazPlugin.PoolCap();
                else if (id == MagiaRuneId.Dagaz) poolCap = RuneOfDagazPlugin.PoolCap();
                // Derives the hand cap from the pool cap for Laguz, Ingwaz and Dagaz. Gebo already
                // has its hand cap here, so the handCap < 0 test skips it.
                if (poolCap > 0f && handCap < 0f) handCap = MagiaHandLimits.HandPool(id, poolCap);
                // The "0" format rounds radii and caps to whole numbers.
                string hand = "Krąg z ręki: do " + handR.ToString("0") + " m" + (handCap > 0f ? ", " + handCap.ToString("0") + " eitru" : "");
                string pillar = "w słupie runicznym: do " + maxR.ToString("0") + " m" + (poolCap > 0f ? ", " + poolCap.ToString("0") + " eitru" : "");
                return hand + "  ·  " + pillar + " (słup to najmocniejsza forma runy)";
            }
            catch (Exception e) { MagiaLog.Site("GrimuarUI.L1671", e); return null; }
        }
        private static string FormatEitrSummaryCore(RuneCard card, int levelHint)
        {
            try
            {
                // Clamp the level hint into the data row's range up front.
                int lvl = Mathf.Clamp(levelHint > 0 ? levelHint : 1, 1, 4);
                // Dispatches on PrefabName. A prefab with no case, or a null name, leaves the try
                // block and gets the generic line at the end.
                switch (card.PrefabName)
                {
                    // Most cases print a cost range by passing charge 0 and charge 1 as the second
                    // argument of EitrCostFor at the clamped level.
                    case "RuneOfLight":
                        return "Koszt rzutu: około "
                            + RuneOfLightPlugin.EitrCostFor(lvl, 0f).ToString("0") + "–"
                            + RuneOfLightPlugin.EitrCostFor(lvl, 1f).ToString("0") + " Eitru (im dłużej ładujesz, tym jaśniejsza i droższa kula).";
                    case "RuneOfCalming":
                        return "Koszt rzutu: około "
                            + RuneOfCalmingPlugin.EitrCostFor(lvl, 0f).ToString("0") + "–"
                            + RuneOfCalmingPlugin.EitrCostFor(lvl, 1f).ToString("0") + " Eitru (większy krąg = drożej).";
                    case "RuneOfDanceMacabre":
                    {
                        // The reserve config entries may be null. The printed fallbacks, 60 and
                        // 100 here and 350 and 130 for Algiz, are used for display only.
                        float sk = RuneOfDanceMacabrePlugin.ReserveSkeleton != null ? RuneOfDanceMacabrePlugin.ReserveSkeleton.Value : 60f;
                        float ar = RuneOfDanceMacabrePlugin.ReserveArcher != null ? RuneOfDanceMacabrePlugin.ReserveArcher.Value : 100f;
                        return "Rzut: "
                            + RuneOfDanceMacabrePlugin.EitrCostFor(lvl, 0f).ToString("0") + "–"
                            + RuneOfDanceMacabrePlugin.EitrCostFor(lvl, 1f).ToString("0")
                            + "  ·  rezerwa np. Szkielet " + sk.ToString("0")
                            + " / Łucznik " + ar.ToString("0") + " (zajęta póki żyje).";
                    }
                    case "RuneOfAlgiz":
                    {
                        float gol = RuneOfAlgizPlugin.ReserveGolem != null ? RuneOfAlgizPlugin.ReserveGolem.Value : 350f;
                        float wolf = RuneOfAlgizPlugin.ReserveWolf != null ? RuneOfAlgizPlugin.ReserveWolf.Value : 130f;
                        return "Rzut: "
                            + RuneOfAlgizPlugin.EitrCostFor(lvl, 0f).ToString("0") + "–"
                            + RuneOfAlgizPlugin.EitrCostFor(lvl, 1f).ToString("0")
                            + "  ·  rezerwa np. Wilk " + wolf.ToString("0")
                            + " / Golem " + gol.ToString("0") + " (zajęta póki żyje).";
                    }
                    // Mannaz has one cost per level. Its radius range comes from level-independent
                    // min and max values, and its mark duration depends on the level.
                    case "RuneOfMannaz":
                        return "Koszt radaru: " + RuneOfMannazPlugin.EitrCostFor(lvl).ToString("0")
                            + " Eitru · promień " + RuneOfMannazPlugin.MinRadiusMeters().ToString("0")
                            + "–" + RuneOfMannazPlugin.RadiusMeters().ToString("0")
                            + " m · cele oznaczone przez " + RuneOfMannazPlugin.DurationFor(lvl).ToString("0") + " sekund.";
                    case "RuneOfUruz":
                        return "Start " + RuneOfUruzPlugin.CastEitrCost().ToString("0")
                            + " Eitru · E: Szał " + RuneOfUruzPlugin.FrenzySeconds().ToString("0")
                            + " s, +" + RuneOfUruzPlugin.FrenzyMinDmg().ToString("0.#") + "–" + RuneOfUruzPlugin.FrenzyMaxDmg().ToString("0.#") + "% obrażeń bronią, " + UruzFrenzyRules.Pct(RuneOfUruzPlugin.FrenzyMinHp() / 100f) + "–" + UruzFrenzyRules.Pct(RuneOfUruzPlugin.FrenzyMaxHp() / 100f) + "% zdrowia co 2 s (nie poniżej 5), obciążenie 1–2 Y/s, pełne nasycenie +" + RuneOfUruzPlugin.SatCarry().ToString("0")
                            + " udźwigu · LPM: pchnięcie " + RuneOfUruzPlugin.PushRangeMin().ToString("0") + "–" + RuneOfUruzPlugin.PushRangeMax().ToString("0") + " m, " + RuneOfUruzPlugin.PushDmgMin().ToString("0") + "–" + RuneOfUruzPlugin.PushDmgMax().ToString("0") + " obrażeń, " + RuneOfUruzPlugin.PushCostMin().ToString("0") + "–" + RuneOfUruzPlugin.PushCostMax().ToString("0") + " Y, odnowienie " + RuneOfUruzPlugin.PushCooldown().ToString("0")
                            + " s; długie LPM: telekineza 2 Y/s, do 30 s · bez limitu czasu" + (lvl < 4 ? ". Bez zużycia eitru poza Szałem." : " · noszenie ponad udźwig: nadwyżka × " + RuneOfUruzPlugin.DrainPerExcess().ToString("0.##") + " eitru na sekundę · Siła Uruz (+5% zadawanych obrażeń, +5% odporności) · Wspólny ciężar (2 osoby / 10 m).");
                    // Eitr per second is evaluated at the start radius and at the level's maximum
                    // radius to give the range.
                    case "RuneOfNaudiz":
                        return RuneOfNaudizPlugin.DrainFor(lvl).ToString("0.#")
                            + " zdrowia na sekundę z każdego wroga · sfera "
                            + RuneOfNaudizPlugin.StartRadiusValue().ToString("0.#") + "–"
                            + RuneOfNaudizPlugin.MaxRadiusFor(lvl).ToString("0") + " metrów · "
                            + RuneOfNaudizPlugin.EitrPerSecFor(RuneOfNaudizPlugin.StartRadiusValue()).ToString("0.#") + "–"
                            + RuneOfNaudizPlugin.EitrPerSecFor(RuneOfNaudizPlugin.MaxRadiusFor(lvl)).ToString("0.#")
                            + " eitru na sekundę · na koniec 15% wyssanego zdrowia wraca do ciebie.";
                    // WaveCost takes charge 0 and 1 and not the level. The pool uses the StartPool
                    // config, or 100 when it is null, and level 4 adds the Release suffix.
                    case "RuneOfThurisaz":
                        return "Salwa: ~" + RuneOfThurisazPlugin.WaveCost(0f).ToString("0") + "–"
                            + RuneOfThurisazPlugin.WaveCost(1f).ToString("0") + " Eitru · pełna salwa "
                            + RuneOfThurisazPlugin.DamageFor(lvl).ToString("0.#") + " obrażeń · stop "
                            + RuneOfThurisazPlugin.StopSecondsFor(lvl).ToString("0.#") + " s · ściana 2–"
                            + RuneOfThurisazPlugin.MaxWidthFor(lvl).ToString("0") + " m (kółko) · "
                            + RuneOfThurisazPlugin.WallDpsFor(lvl).ToString("0.#") + " obrażeń co 1 s · pula "
                            + (RuneOfThurisazPlugin.StartPool != null ? RuneOfThurisazPlugin.StartPool.Value : 100f).ToString("0")
                            + (lvl >= 4 ? " · Uwolnienie." : ".");
                    case "RuneOfShelter":
                        return "Koszt bańki: około "
                            + RuneOfShelterPlugin.EitrCostFor(lvl, 0f).ToString("0") + "–"
                            + RuneOfShelterPlugin.EitrCostFor(lvl, 1f).ToString("0") + " Eitru. E przy glifie odnawia czas.";
                    case "RuneOfHealing":
                    {
                        float a = RuneOfHealingPlugin.EitrCostFor(lvl, 0f);
                        float b = RuneOfHealingPlugin.EitrCostFor(lvl, 1f);
                        float rMin = RuneOfHealingPlugin.RadiusMinFor();
                        float rMax = RuneOfHealingPlugin.RadiusMaxFor(lvl);
                        return "Koszt postawienia kręgu: około "
                            + a.ToString("0") + "–"
                            + b.ToString("0")
                            + " Eitru (pula). Promień "
                            + rMin.ToString("0.#") + "–" + rMax.ToString("0.#")
                            + " m. E przy glifie dolewa Eitr — leczenie silniejsze.";
                    }
                    case "RuneOfIsaz":
                        return "Zużycie: około "
                            + RuneOfIsazPlugin.EitrPerSecFor(lvl).ToString("0.#")
                            + " Eitru na sekundę wiązki. Z E — mocniejsza, ale droższa koncentracja.";
                    case "RuneOfJeran":
                        return "Koszt postawienia: około "
                            + RuneOfJeranPlugin.EitrCostFor(lvl, 0f).ToString("0") + "–"
                            + RuneOfJeranPlugin.EitrCostFor(lvl, 1f).ToString("0")
                            + " Eitru. Potem E dolewa Eitr — im więcej w glifie, tym szybciej rosną rośliny.";
                    case "RuneOfEihwaz":
                        return RuneOfEihwazPlugin.EitrCostFor(lvl, 0f).ToString("0") + "–"
                            + RuneOfEihwazPlugin.EitrCostFor(lvl, 1f).ToString("0") + " Eitru  ·  czas "
                            + RuneOfEihwazPlugin.DurationFor(lvl, 0f).ToString("0") + "–"
                            + RuneOfEihwazPlugin.DurationFor(lvl, 1f).ToString("0") + " s.";
                    case "RuneOfKenaz":
                        return "Rzut " + RuneOfKenazPlugin.EitrCostFor(lvl, 0f).ToString("0") + "–"
                            + RuneOfKenazPlugin.EitrCostFor(lvl, 1f).ToString("0")
                            + " → pula  ·  najwyżej "
                            + RuneOfKenazPlugin.RadiusMaxFor(lvl).ToString("0") + " m @ "
                            + RuneOfKenazPlugin.PoolForFullRadius(lvl).ToString("0")
                            + " eitr  ·  ogień " + RuneOfKenazPlugin.FireDamageFor(lvl).ToString("0") + "/s.";
                    // The cooldown from CooldownFor, in seconds, is shown in minutes with one
                    // decimal, for example 90 s → 1.5. The double-jump cooldown is fixed text.
                    case "RuneOfRaidho":
                        return "Skupienie " + RuneOfRaidhoPlugin.FocusFor(lvl).ToString("0")
                            + " s  ·  Eitr " + RuneOfRaidhoPlugin.EitrFor(lvl).ToString("0")
                            + "  ·  odnowienie " + (RuneOfRaidhoPlugin.CooldownFor(lvl) / 60f).ToString("0.#")
                            + " min" + "  ·  podwójny skok: "
                            + RaidhoWaveRules.CostBoth() + ", odnowienie " + 8f.ToString("0") + " s.";
                    case "RuneOfFehu":
                        return "Zasięg " + RuneOfFehuPlugin.RadiusFor(lvl).ToString("0")
                            + " m  ·  eitr/węgiel " + RuneOfFehuPlugin.EitrPerCoalFor(lvl).ToString("0.#") + ".";
                    // SlowMaxFor returns a fraction, and multiplying by 100 gives the percent
                    // shown, for example 0.35 → 35.
                    case "RuneOfTiwaz":
                    {
                        float rMin = RuneOfTiwazPlugin.RadiusMinFor();
                        float rMax = RuneOfTiwazPlugin.RadiusMaxFor(lvl);
                        string armour = "";
                        return "Krąg " + rMin.ToString("0.#") + "–" + rMax.ToString("0.#")
                            + " m  ·  ciężar −" + (RuneOfTiwaz.RuneOfTiwazPlugin.SlowMaxFor(lvl) * 100f).ToString("0")
                            + "%  ·  " + RuneOfTiwazPlugin.DurationMaxFor(lvl).ToString("0")
                            + " s" + armour + "  ·  Eitr " + RuneOfTiwazPlugin.EitrCostFor(lvl, 0f).ToString("0")
                            + "–" + RuneOfTiwazPlugin.EitrCostFor(lvl, 1f).ToString("0") + ".";
                    }
                }
            }
            catch (Exception e)
            {
                // Logs only the exception message and falls through to the generic line, so a
                // failing rune still gets some summary.
                MagiaRunicznaPlugin.Log.LogWarning("Grimuar eitr: " + e.Message);
            }
            // rows without their own summary
            return "Eitr: (cfg runy)";
        }

        // ---------------------------------------------------------------
        // Live GUI.
        // ---------------------------------------------------------------
        private void DrawGui()
        {
            // Does nothing while the window is closed.
            if (!_open) return;
            // Leaving the game closes the window outright, so it stays closed until it is opened
            // again.
            if (!MagiaHudGate.InGame) { _open = false; return; } // title screen / dead menus
            // Styles and icons must exist before any drawing, including the alternative book
            // layout.
            EnsureStyles();
            EnsureIcons();
            // With the BookDesignV1 option on, DrawBookGui draws everything instead. GUI.color has
            // not been changed yet, so returning here leaves nothing to restore.
            if (MagiaRunicznaPlugin.BookDesignV1 != null && MagiaRunicznaPlugin.BookDesignV1.Value) { DrawBookGui(); return; }
            // The previous GUI color is restored at the end of the method.
            Color oldColor = GUI.color;
            GUI.color = Color.white; // never inherit tint from other GUI panels
            float w = Screen.width, h = Screen.height;

            if (_veil != null) GUI.DrawTexture(new Rect(0, 0, w, h), _veil);
            Rect root = RootRect(w, h);
            GUI.DrawTexture(root, _panelBg);
            DrawBorder(root, 2f, _silverDim);
            // Two frames: an outer 2 px dim border and an inner 1 px border inset by 4 px.
            DrawBorder(new Rect(root.x + 4, root.y + 4, root.width - 8, root.height - 8), 1f, _silver);
            float inner = InnerOf(root);
            float brandTop = DrawHeader(root, inner);
            // Minion status panel under the page while summons are alive.
            bool anyLive = false;
            // Errors while counting summons are logged and treated as no summons, so the minion
            // panel is simply not shown.
            try
            {
                var lp = Player.m_localPlayer;
                if (lp != null)
                    anyLive = (DanceMinion.CountFor(lp.GetPlayerID()) > 0)
                        || (AlgizFamiliar.CountFor(lp.GetPlayerID()) > 0);
            }
            catch (Exception e) { MagiaLog.Site("MagiaRuniczna/GrimuarUI.OnGUI#1", e); }
            // footY reserves the 34 px hint bar, the dock plus a 10 px gap when summons exist, and
            // a 6 px margin. For example, with root.yMax = 1000, it is 1000−34−114−6 = 846 with
            // summons and 960 without.
            float dockH = anyLive ? 104f : 0f;
            float footY = root.yMax - 34f - (anyLive ? dockH + 10f : 0f) - 6f;
            Rect body;
            // The Runy tab stacks the color row, the icon strip and the detail card, each starting
            // at the bottom edge returned by the previous draw. Other tabs draw the reference page
            // straight under the header. The body height is never below PillarCx.
            if (_mainTab == MainTab.Runy)
            {
                float detailTop = DrawColorRow(new Rect(root.x + inner, brandTop, root.width - inner * 2f, 0f));
                float slotsTop = DrawIconStrip(new Rect(root.x + inner, detailTop, root.width - inner * 2f, 0f));
                body = new Rect(root.x + inner, slotsTop, root.width - inner * 2f, Mathf.Max(PillarCx, footY - slotsTop));
                DrawDetail(body);
            }
            else
            {
                body = new Rect(root.x + inner, brandTop, root.width - inner * 2f, Mathf.Max(PillarCx, footY - brandTop));
                DrawReference(body);
            }
            if (anyLive)
            {
                // The minion panel starts 10 px below the body, inside the space footY kept free.
                Rect statusRect = new Rect(root.x + inner, body.yMax + 10f, root.width - inner * 2f, dockH);
                DrawMinionPanel(statusRect);
            }
            // Hint strip
            string hint = FormatKeyName(MagiaRunicznaPlugin.CodexKey.Value);
            // Bar sits against the bottom edge (footY already excludes its band).
            GUI.Label(new Rect(root.x, root.yMax - 34f - 4f, root.width, 34f),
                "[" + hint + "]  /  Esc  —  zamknij", _hintStyle);
            // Mouse and scroll events are marked used once the window is drawn, so later handlers
            // see them as consumed.
            if (Event.current.isMouse || Event.current.type == EventType.ScrollWheel) Event.current.Use();
            // Restores the color saved at the start; the early-return paths above exit before it
            // is changed.
            GUI.color = oldColor;
        }

        private void DrawIcon(Rect iconR, int index, RuneCard card)
        {
            Texture2D tex = null;
            // Looks up rune art only for an index inside the icon array and draws it inset by 4 px
            // on every side of the slot.
            if (_runeIcons != null && index >= 0 && index < _runeIcons.Length) tex = _runeIcons[index];
            if (tex != null) // rune art inset in its slot
            {
                Rect art = new Rect(iconR.x + 4, iconR.y + 4, iconR.width - 8, iconR.height - 8);
                GUI.DrawTexture(art, tex, ScaleMode.ScaleToFit);
                return;
            }

            // Glyph fallback when no rune art is loaded.
            Texture2D marker = (_glyphFallback != null && index < _glyphFallback.Length) ? _glyphFallback[index] : null;
            if (marker != null) GUI.DrawTexture(iconR, marker);
            // The color index is clamped, so an index beyond GlyphColors reuses the last color
            // instead of failing.
            Color col = GlyphColors[Mathf.Clamp(index, 0, GlyphColors.Length - 1)];
            GUI.color = col;
            _glyphStyle.normal.textColor = col;
            GUI.Label(iconR, card.Glyph, _glyphStyle);
            // Resets to white, the baseline DrawGui sets, so the glyph tint does not carry into
            // later drawing.
            GUI.color = Color.white;
        }

        // Left column: rune art, name and status; right column: tabs with
        // scrolling text; rune actions along the bottom.
        private void DrawDetail(Rect area)
        {
            GUI.DrawTexture(area, _cardBg);
            DrawBorder(area, 1f, _silver);
            // With no valid selection, only the empty card background and border are drawn.
            if (_selected < 0 || _selected >= Cards.Length) return;
            // Ownership is looked up on the resolved card before Shown runs, so English name
            // translation cannot affect the lookup.
            RuneCard card = Resolved(Cards[_selected]);
            int level;
            bool owned = TryFindRune(card, out level);
            card = Shown(card);
            float pad = 24f;
            // The left column takes 30% of the width, clamped between PillarCx and 620 px.
            float leftW = Mathf.Clamp(area.width * 0.3f, PillarCx, 620f);
            // Column height leaves room for the top pad, the 92 px action bar and BookTextPad.
            float colH = area.height - pad - 92f - BookTextPad;
            Rect left = new Rect(area.x + pad, area.y + pad, leftW - pad, colH);
            Rect right = new Rect(area.x + leftW + 24f, area.y + pad, area.width - leftW - pad - 24f, colH);
            GUI.DrawTexture(new Rect(area.x + leftW + 8f, area.y + pad, 1f, colH), _silverDim);
            // The name area is at least two lines plus 8 px, and taller if the name wraps further.
            float nameH = Mathf.Max(_detailName.lineHeight * 2f + 8f, _detailName.CalcHeight(new GUIContent(card.Name), left.width));
            float lineH = 34f;
            // The art is as large as the column width (minus 16) and the height left after name
            // and status allow, clamped to 96–PillarCx.
            float artSize = Mathf.Clamp(Mathf.Min(left.width - 16f, colH - nameH - lineH - 36f), 96f, PillarCx);
            float blockH = artSize + 16f + nameH + lineH;
            // The art-name-status block sits 35% of the way into the spare height, or at the top
            // when there is none.
            float top = left.y + Mathf.Max(0f, (left.height - blockH) * 0.35f);
            Rect slot = new Rect(left.x + (left.width - artSize) * 0.5f, top, artSize, artSize);
            GUI.DrawTexture(slot, _slotBg);
            DrawBorder(slot, 2f, _goldSoft);
            DrawIcon(slot, _selected, card);
            GUI.Label(new Rect(left.x, slot.yMax + 16f, left.width, nameH), card.Name, _detailName);
            string status;
            // With the book item enabled, the status depends on the unlocked level and on whether
            // this rune is the active one. Otherwise it shows only inventory ownership.
            if (MagiaBookItem.IsEnabled)
                status = level >= 1 ? (MagiaBookState.Active == card.StatsId ? "AKTYWNA  ·  " : "") + "odblokowana" : "zablokowana w Księdze";
            else
                status = owned ? "POSIADASZ" : "Brak w ekwipunku";
            GUI.Label(new Rect(left.x, slot.yMax + 16f + nameH, left.width, lineH), status, _detailMuted);
            // The charges line appears only when ChargesText returns non-null.
            string charges = ChargesText(card.StatsId);
            if (charges != null)
                GUI.Label(new Rect(left.x, slot.yMax + 16f + nameH + lineH, left.width, lineH), "Ładunki: " + charges, _detailMuted);
            float tabsH = 44f;
            float textW = right.width - PillarRuneGap;
            // Owned runes use their own level and others use _grantLevel. FormatEitrSummary clamps
            // either value into 1–4.
            string eitr = FormatEitrSummary(card, owned ? level : _grantLevel);
            Rect tabs = new Rect(right.x, right.y, right.width, tabsH);
            DrawTabs(tabs, ref _detailTab);
            Rect view = new Rect(right.x, right.y + tabsH + 8f, right.width, right.height - tabsH - 8f);
            // Content is measured with the same card, width and tab it is drawn with. A scrollbar
            // appears only when the content is taller than the view, and 24 px of width is kept
            // for it.
            float contentH = MeasureDetailTab(card, eitr, textW, _detailTab);
            bool scroll = contentH > view.height;
            _detailScroll = GUI.BeginScrollView(view, _detailScroll, new Rect(0f, 0f, right.width - (scroll ? 24f : 4f), Mathf.Max(contentH, view.height - 4f)), false, scroll);
            DrawDetailTabContent(card, eitr, textW, _detailTab);
            GUI.EndScrollView();
            // The action bar is 92 px tall and sits 14 px above the card's bottom edge, within the
            // 92 px that colH keeps free.
            Rect actions = new Rect(area.x + pad, area.yMax - 92f - 14f, area.width - pad * 2f, 92f);
            DrawRuneActions(actions, card);
        }
    }
}
