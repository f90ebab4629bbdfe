/*
 * Builds the grimoire texts for the bound runes and runs the per-frame loop that charges the
 * chosen bindrune from the shared energy flow and casts it when the left button is released.
 * FlowTick starts a charge on a fresh press, draws energy through MagiaBindFlow.Grant and updates
 * the reveal, HUD label and charge bar. It ends either through FlowAbort or by firing the matching
 * cast. The charge lives in static fields (s_flowCharging, s_flowId, s_flowE, s_flowPct and time
 * stamps) shared by FlowTick, FlowAbort, FlowRateNote and FlowHint. Each path that ends a charge
 * clears them and releases the flow held for that id. Mgielny Całun casting with its peer message,
 * and the Spokojne Niebo config, cast and text, sit alongside.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Wiązane runy: mocne zaklęcia wybierane tylko przez rysowanie znaku, ładowane z przepływu energii.</summary>
    public static partial class MagiaBindrune
    {
        /// <summary>
        /// Picks the grimoire description for a rune id. Both runes of a pair lead to the same
        /// text, and Light (Sowilo) shares Brama Nieba with Dagaz. Any id that is not handled returns null.
        /// </summary>
        private static string GrimuarTextBase(MagiaRuneId id)
        {
            // Each pair of runes resolves to one shared description builder, so either rune of a
            // drawn bindrune opens the same grimoire page.
            if (id == MagiaRuneId.Algiz || id == MagiaRuneId.Ingwaz) return PalisadaText();
            if (id == MagiaRuneId.Raidho) return WodaText();
            if (id == MagiaRuneId.Uruz || id == MagiaRuneId.Tiwaz) return ZnakText();
            if (id == MagiaRuneId.Thurisaz) return PozogaText();
            if (id == MagiaRuneId.Wunjo) return NieboText();
            // Cost and cooldown come from config when bound, otherwise from the literal defaults;
            // with the 600 s default, 600 / 60 rounds to 10, giving "10 minut".
            if (id == MagiaRuneId.Dagaz || id == MagiaRuneId.Light) return
                "Brama Nieba (Dagaz i Sowilo – klepsydra Dagaz z błyskawicą Sowilo przez środek). " +
                "Przytrzymaj lewy Alt i narysuj znak. Wymaga założonej Księgi Run i odblokowanych run Dagaz i Sowilo. " +
                "Lewy przycisk myszy: czas całego świata przesuwa się o dokładnie 12 godzin – z dnia robi się noc albo z nocy dzień. " +
                "Niebo zmienia się płynnie przez " + Mathf.RoundToInt(SunSeconds).ToString() + " sekund, a z całego twojego ciała bije w niebo jasny słup energii; gdy gaśnie, zaklęcie się kończy. " +
                "Czas zmienia serwer, więc działa dla wszystkich graczy naraz, także dla gościa na serwerze dedykowanym; każdy widzi słup. " +
                "Jeśli przeskok przejdzie przez północ, licznik dni rośnie jak po śnie. " +
                "Gdy czas już płynie (sen albo inny przeskok), nie da się rzucić. " + (BookFlow ?
                    "Brama to zawias dnia i nocy: kto ją pcha, oddaje niebu długi oddech przepływu. " : "") +
                MagiaFlow549Book(BookFlow) +
                MagiaBookFlowRules.BindCost(BookFlow, SunCost != null ? SunCost.Value : 300f,
                    Mathf.RoundToInt((SunCooldown != null ? SunCooldown.Value : 600f) / 60f) +
                    " minut", BookFree) +
                " Administrator serwera może go wyłączyć.";
            // The fog sizes (3 m ahead, 6 m radius, 20 s) are literals here and must match the
            // values hardcoded in CastFog; changing one without the other makes the text wrong.
            if (id == MagiaRuneId.Laguz || id == MagiaRuneId.Kenaz) return
                "Mgielny Całun (Laguz i Kenaz na wspólnym pniu). Przytrzymaj lewy Alt i narysuj znak: pionowy pień z hakiem " +
                "Laguz u góry w prawo, a u dołu po lewej strzałka Kenaz (od środka pnia w lewo i z powrotem do jego stopy). " +
                "Wymaga założonej Księgi Run i odblokowanych run Laguz i Kenaz. " +
                "Lewy przycisk myszy (nie w trybie budowania): przed tobą (środek " + Mathf.RoundToInt(3f).ToString() + " m w kierunku patrzenia, stoisz w jej tylnej części) powstaje gęsta biało-szara mgła o promieniu " + Mathf.RoundToInt(6f).ToString() + " m na " + Mathf.RoundToInt(20f).ToString() + " s. " +
                "Stwory w mgle gubią cel, a gracze w mgle (każdy, nie tylko rzucający) są dla stworów niewidoczni i niesłyszalni. " +
                (BookFlow ? "Mgła przychodzi cicho, jak oddech morza nad ogniskiem: zbierasz ją powoli i wypuszczasz naraz. " : "") +
                MagiaFlow549Book(BookFlow) +
                MagiaBookFlowRules.BindCost(BookFlow, FogCost != null ? FogCost.Value : 80f,
                    Mathf.RoundToInt((FogCooldown != null ? FogCooldown.Value : 120f) / 60f) +
                    " minuty", BookFree);
            // Every id not handled above, other than Eihwaz and Jeran, gets null, so callers must
            // handle a missing page.
            if (id != MagiaRuneId.Eihwaz && id != MagiaRuneId.Jeran) return null;
            // Korzenie Starca reads Count, Range, Damage and RootSeconds with fallbacks; for
            // example the default 180 s cooldown becomes 3 and "minuty", and RootSeconds 4 prints
            // as "4" because of the "0.#" format.
            return
                "Korzenie Starca (Eihwaz i Jeran na wspólnym pniu). Wiązane runy to mocne zaklęcia, które wybiera się tylko " +
                "rysowaniem: przytrzymaj lewy Alt i narysuj znak – pionowy pień, u góry hak w prawo, u dołu hak w lewo, a przy pniu " +
                "dwa haki Jeran (wyżej po lewej, niżej po prawej). Nie stawiają kręgów ani słupów. Wymaga odblokowanych run Eihwaz i Jeran. " +
                "Lewy przycisk myszy: z dłoni wystrzeliwuje salwa " + (Count != null ? Count.Value : 5).ToString() + " korzeni w celownik (do " +
                Mathf.RoundToInt(Range != null ? Range.Value : 30f).ToString() + " metrów). " +
                "Każdy korzeń zadaje około " + Mathf.RoundToInt(Damage != null ? Damage.Value : 45f).ToString() +
                " obrażeń, a trafiony wróg stoi w miejscu przez " + (RootSeconds != null ? RootSeconds.Value : 4f).ToString("0.#") + " sekundy. " +
                "Sojusznicy, oswojone stwory i przywołańce są bezpieczne. " + (BookFlow ?
                    "Korzenie Starca pamiętają czasy przed ludźmi; budzą się powoli, ale gdy chwycą, nie puszczają. " : "") +
                MagiaFlow549Book(BookFlow) +
                MagiaBookFlowRules.BindCost(BookFlow, Cost != null ? Cost.Value : 100f,
                    Mathf.RoundToInt((Cooldown != null ? Cooldown.Value : 180f) / 60f) +
                    " minuty", BookFree) +
                " Wybranie zwykłej runy (kółko myszy albo rysunek) odkłada Korzenie Starca.";
        }

        private static void FlowRateNote()
        {
            // Pomiar faktycznie zebranej energii na sekundę, obok całki wolnego przepływu z tego samego czasu.
            double age = Time.realtimeSinceStartupAsDouble - s_flowStarted;
            // The note is skipped for charges younger than one second, where energy per second
            // would be dominated by a single frame; otherwise it logs the collected Y, the rate,
            // and s_flowExpected, the sum of free flow accumulated in FlowTick over the same span.
            if (age >= 1) FlowLog("pomiar: " + s_flowE.ToString("0.##") + " Y / " + age.ToString("0.##") +
                " s = " + (s_flowE / age).ToString("0.##") + " Y/s; całka wolnego przepływu " +
                s_flowExpected.ToString("0.##") + " Y");
        }

        private static void FlowLog(string msg)
        {
            // Logging failures are caught and routed to MagiaLog.Site, so a log problem can never
            // interrupt charging or casting.
            try { MagiaRunicznaPlugin.Log?.LogInfo("Bindruna z przepływu: " + msg); }
            catch (Exception e) { MagiaLog.Site("MagiaBindrune.FlowLog#1", e); }
        }

        /// <summary>
        /// Returns the first reason the cast is not allowed, or null when it may proceed; it is
        /// checked both when the press starts a charge and again at release, so conditions that
        /// change during charging still block the cast.
        /// </summary>
        private static string FlowRefusal(Player p, bool fog, bool sun, bool poz, bool nie, float left)
        {
            // The remaining cooldown wins over every other reason; CeilToInt makes 0.2 s left show
            // as 1 s rather than 0.
            if (left > 0f) return Name(Active) + ": Odnowienie jeszcze " + Mathf.CeilToInt(left) + " s";
            // For Znak the result of ZnakRefusal is returned as is, even null, so none of the
            // later checks run for it.
            if (Active == MagiaBindrune.ZnakId) return ZnakRefusal(p);
            // Palisada returns only when its own check objects; otherwise evaluation falls through
            // to the generic checks below.
            if (Active == MagiaBindrune.PalisadaId) { string pr = PalisadaRefusal(p); if (pr != null) return pr; }
            // Build mode blocks only the fog, Pozoga and Niebo casts; the flags come from the
            // caller.
            if ((fog || poz || nie) && p.InPlaceMode()) return Name(Active) + ": nie w trybie budowania";
            if (sun && !MagiaBindrune.SunAllowed.Value) return "Brama Nieba jest wyłączona na tym serwerze";
            // A second time skip cannot start while the game is already skipping time (sleep) or a
            // local skip flag is set.
            if (sun && EnvMan.instance != null && (EnvMan.instance.IsTimeSkipping() || s_localSkip))
                return "Brama Nieba: czas już płynie";
            if (nie && !MagiaBindrune.NieboAllowed.Value) return "Spokojne Niebo jest wyłączone na tym serwerze";
            if (nie && MagiaCalmSky.CastRefused(p.InInterior(), MagiaWeatherLog.ForcedNow())) return
                "Spokojne Niebo: pogodę tu zmienia jaskinia albo inny mod";
            return null;
        }

        /// <summary>
        /// Ends a charge without casting: the collected energy is discarded, the optional screen
        /// message is shown, and the reason plus reached percent are logged.
        /// </summary>
        private static void FlowAbort(string reason, string screen = null)
        {
            // Safe to call when nothing is charging; it then does nothing, so callers need not
            // check first.
            if (!s_flowCharging) return;
            // The id is copied before the reset below sets s_flowId to -1, because Release still
            // needs it.
            int id = s_flowId;
            if (screen != null) Msg(screen);
            FlowRateNote();
            FlowLog("anulowanie: " + Name(id) + ", " + BindFlowRules.Percent(s_flowE, FlowCostOf(id)) + "% (" +
                reason + "), energia rozproszona");
            // All charge fields go back to their idle values together, which is what makes the
            // next press start a fresh charge.
            s_flowCharging = false; s_flowE = 0f; s_flowPct = 0; s_flowId = -1;
            MagiaBindReveal.Hide();
            // Release returns the flow held for this bindrune to the pool; a failure is logged and
            // does not stop the abort.
            try { MagiaBindFlow.Release(id); } catch (Exception e) { MagiaLog.Site("MagiaBindrune.FlowAbort#1", e); }
        }

        /// <summary>
        /// Builds the coloured HUD label for the charge, cached so the rich-text string is only
        /// rebuilt when something visible changes.
        /// </summary>
        private static string FlowHint(int id, float collected, float cost)
        {
            // The cache key uses whole Y collected, or int.MaxValue once a non-Niebo charge is
            // complete; for example collected 37.4 then 37.9 with cost 100 both give 37, so the
            // second frame reuses the cached text.
            int furnaceY = id != MagiaBindrune.NieboId && BindFlowRules.Complete(collected, cost) ? int.MaxValue
                : Mathf.FloorToInt(Mathf.Max(0f, collected));
            int costR = Mathf.RoundToInt(cost);
            // A hit requires the same id, whole Y and rounded cost as the last build.
            if (s_hintText != null && s_hintId == id && s_hintY == furnaceY && s_hintC == costR) return s_hintText;
            bool isNieboH = id == MagiaBindrune.NieboId, isPozogaH = id == MagiaBindrune.PozogaId;
            bool isSunH = id == MagiaBindrune.SunId, isFogH = id == MagiaBindrune.FogId;
            bool isPalH = id == MagiaBindrune.PalisadaId, isZnakH = id == MagiaBindrune.ZnakId;
            s_hintId = id; s_hintY = furnaceY; s_hintC = costR;
            // Each bindrune has its own colour, with the green shade as the fallback for Korzenie
            // Starca; Niebo has no fixed cost, so it shows only the collected Y, while others use
            // YText against the cost.
            s_hintText = "<color=" + (isZnakH ? "#FFD27A" : isPalH ? "#C4A574" : isNieboH ? "#9FD1FF" : isPozogaH ? "#FF9A4A" :
                isSunH ? "#FFDC73" : isFogH ? "#DCE0EA" : "#A8E070") + ">" + Name(id) + "  •  " +
                (isNieboH ? collected.ToString("0") + " Y" : BindRevealRules.YText(collected, cost)) + "</color>";
            return s_hintText;
        }

        /// <summary>Zasady 5.49: dopisek o obciążeniu przepływu po użyciu bindruny.</summary>
        private static string MagiaFlow549Book(bool flow)
        {
            // The note about the flow load after use appears only when the book shows flow rules
            // and the 5.49 rules are active; otherwise it contributes an empty string to the
            // description.
            if (!flow || !AnsuzFlowFormRules.Rules549) return "";
            return "Po użyciu bindruna obciąża przepływ o 2 Y/s przez 5 minut; ponowne użycie tej samej odświeża 5 minut, różne bindruny sumują się. ";
        }

        /// <summary>
        /// Maps the bindrune id to its configured cost, with Korzenie Starca's Cost as the fallback
        /// for any other id, then passes it through BindFlowRules.Cost.
        /// </summary>
        private static float FlowCostOf(int id)
        {
            float raw = id == MagiaBindrune.PalisadaId ? PalisadaCostNow
                : id == MagiaBindrune.ZnakId ? ZnakCostNow
                : id == MagiaBindrune.NieboId ? NieboCost.Value : id == MagiaBindrune.PozogaId ? PozogaCost.Value
                : id == MagiaBindrune.SunId ? SunCost.Value : id == MagiaBindrune.FogId ? FogCost.Value : Cost.Value;
            // All charge arithmetic (Want, Add, Percent, Progress) uses this adjusted value, not
            // the raw config number.
            return BindFlowRules.Cost(raw);
        }

        /// <summary>
        /// Called every frame while a bindrune is active; can says whether input is free, the flags
        /// say which spell is selected, and left is the remaining cooldown.
        /// </summary>
        private static void FlowTick(Player p, bool can, bool fog, bool sun, bool poz, bool nie, float left)
        {
            bool down = Input.GetMouseButton(0);
            // The press edge relies on s_hold.PrevDown being updated every call, including calls
            // that return early below.
            bool edge = down && !s_hold.PrevDown;
            s_hold.PrevDown = down;
            if (!s_flowCharging)
            {
                // A press while the bindrune is still arming gives a hint at most once per second
                // instead of starting a charge.
                if (edge && can && Time.time < s_armedAt && Time.time - s_armNoticeAt > 1f)
                {
                    s_armNoticeAt = Time.time;
                    Msg(Name(Active) + ": jeszcze się uzbraja – puść i naciśnij ponownie");
                }
                // A charge starts only on a new press, with input free and arming finished;
                // holding the button from before does not count.
                if (!(edge && can && Time.time >= s_armedAt)) return;
                string refuse = FlowRefusal(p, fog, sun, poz, nie, left);
                if (refuse != null) { FlowLog("odmowa: " + Name(Active) + ": " + refuse); Msg(refuse); return; }
                s_flowPressedAt = Time.time; // 0.35.44: chwila wciśnięcia, do oceny długości przytrzymania
                s_flowStarted = Time.realtimeSinceStartupAsDouble; // 0.35.44: start pomiaru zebranej energii
                s_flowExpected = 0f;
                // After starting, the code falls through into the charging part below in the same
                // frame, so energy is already requested on the first frame.
                s_flowCharging = true; s_flowId = Active; s_flowE = 0f; s_flowPct = 0; s_flowGainAt = Time.time;
                s_flowNoticeAt = -999f; // pierwsze info o braku przepływu od razu
                FlowLog("start: " + Name(Active) + ", koszt " + Mathf.RoundToInt(FlowCostOf(Active)) + " Y, wolny przepływ " +
                    MagiaBindFlow.FreeNow.ToString("0.##", CultureInfo.InvariantCulture) + " Y/s");
            }
            // The cost is recomputed every frame, so a config change during charging changes the
            // target.
            float cost = FlowCostOf(s_flowId);
            // Switching to another bindrune mid-charge discards the energy instead of moving it to
            // the new spell.
            if (Active != s_flowId) { FlowAbort("zmiana bindruny"); return; }
            if (ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock"))
            {
                FlowAbort("prawy przycisk", Name(s_flowId) + ": anulowano (prawy przycisk) – energia rozproszona");
                return;
            }
            if (!can) { FlowAbort("menu, rysowanie albo okno"); return; }
            if (!down)
            {
                // The fired id and amount are copied before the state is reset below, because the
                // cast and log still need them.
                int fired = s_flowId; float collectedAtRelease = s_flowE;
                // 0.35.44: pełny licznik nie wystarcza, liczy się też czas przytrzymania przycisku.
                if (!MagiaBindSureRules.ChargeReleaseReady(Time.time - s_flowPressedAt))
                { FlowAbort("za krótkie przytrzymanie", Name(fired) + ": za krótko – przytrzymaj lewy przycisk do 100%"); return; }
                // Niebo fires on any amount NieboScaleRules accepts and scales with it, while the
                // others must be full according to FireOnRelease; failing either aborts with its
                // own message.
                if (!(nie ? NieboScaleRules.Ready(collectedAtRelease) : BindFlowRules.FireOnRelease(collectedAtRelease, cost)))
                { FlowAbort("puszczono przed 100%", nie ? Name(fired) + ": puszczono za wcześnie – energia rozproszona" :
                    BindFlowRules.EarlyReleaseText(Name(fired), collectedAtRelease, cost)); return; }
                FlowRateNote();
                // The refusal is evaluated before the reset but acted on after it, so a refused
                // release still clears the charge and releases the flow.
                string refuse = FlowRefusal(p, fog, sun, poz, nie, left);
                s_flowCharging = false; s_flowE = 0f; s_flowPct = 0; s_flowId = -1;
                MagiaBindReveal.Hide();
                try { MagiaBindFlow.Release(fired); } catch (Exception e) { MagiaLog.Site("MagiaBindrune.FlowTick#1", e); }
                // A refusal at release means the full charge is lost; the energy is not kept for
                // another try.
                if (refuse != null) { FlowLog("odmowa przy odpaleniu: " + Name(fired) + ": " + refuse + ", energia rozproszona"); Msg(refuse); return; }
                // 5.49: użyta bindruna obciąża przepływ.
                try { MagiaFlow549.OnBindFired(fired, Name(fired)); } catch (Exception e) { MagiaLog.Site("MagiaBindrune.FlowTick#549", e); }
                FlowLog("odpalenie: " + Name(fired) + (nie ? ", zebrano " + collectedAtRelease.ToString("0.##") : " przy 100%, koszt " +
                    Mathf.RoundToInt(cost)) + " Y z przepływu (eitr gry nietknięty)");
                // Palisada and Znak are chosen by the fired id, the rest by the caller's flags,
                // with Korzenie Starca as the final branch; each branch sets its own cooldown
                // stamp before casting.
                if (fired == MagiaBindrune.PalisadaId) { s_palReadyAt = Time.time + PalisadaCooldownNow; CastPalisada(p, cost); }
                else if (fired == MagiaBindrune.ZnakId) { s_znakReadyAt = Time.time + ZnakCooldownNow; CastZnak(p, cost); }
                else if (sun) { s_sunReadyAt = Time.time + MagiaBindrune.SunCooldown.Value; CastSun(p); }
                else if (fog) { s_fogReadyAt = Time.time + MagiaBindrune.FogCooldown.Value; CastFog(p); }
                else if (nie) { s_niebReadyAt = Time.time + MagiaBindrune.NieboCooldown.Value; CastNiebo(p, collectedAtRelease); }
                else if (poz) { s_pozogaReadyAt = Time.time + MagiaBindrune.PozogaCooldown.Value; CastPozoga(p); }
                else { s_readyAt = Time.time + MagiaBindrune.Cooldown.Value; Fire(p); }
                return;
            }
            // Niebo has no cap and keeps asking for as much as it can get; the others ask only for
            // the part still missing from the cost.
            float want = nie ? float.MaxValue : BindFlowRules.Want(s_flowE, cost);
            if (want > 0f)
            {
                // The expected-flow sum clamps the frame time to 0.25 s, so a 2 s hitch adds at
                // most FreeNow × 0.25 to the comparison value logged by FlowRateNote.
                s_flowExpected += MagiaBindFlow.FreeNow * Mathf.Clamp(Time.deltaTime, 0f, 0.25f);
                float granted = MagiaBindFlow.Grant(s_flowId, want);
                // The granted amount is added by the matching rules; the non-Niebo variant
                // receives the cost so the total stays bounded by it.
                s_flowE = nie ? NieboScaleRules.Add(s_flowE, granted) : BindFlowRules.Add(s_flowE, granted, cost);
                if (granted > 0f) s_flowGainAt = Time.time;
                else if (BindFlowRules.StallNotice(Time.time - s_flowGainAt, Time.time - s_flowNoticeAt))
                {
                    // 0.35.44: przy słabym przepływie ładowanie wygląda na zawieszenie: informacja zamiast cichego czekania.
                    s_flowNoticeAt = Time.time;
                    Msg(BindFlowRules.StallText(Name(s_flowId), MagiaBindFlow.FreeNow));
                }
                // While nothing is granted, a log line is written at most every 5 s of unscaled
                // time, independent of the on-screen stall notice.
                if (granted <= 0f && Time.unscaledTime - s_flowLogAt > 5f)
                {
                    s_flowLogAt = Time.unscaledTime;
                    FlowLog("czekam na przepływ: " + Name(s_flowId) + ", " + BindFlowRules.Percent(s_flowE, cost) +
                        "%, wolny przepływ " + MagiaBindFlow.FreeNow.ToString("0.##", CultureInfo.InvariantCulture) +
                        " Y/s");
                }
            }
            else MagiaBindFlow.Release(s_flowId);
            // When a full charge asks for nothing, the branch above releases its flow; the
            // progress display below still runs every frame.
            int pct = BindFlowRules.Percent(s_flowE, cost);
            // Milestone compares the previous and current percent and reports a crossed step;
            // storing pct afterwards keeps each step from being logged twice.
            int mile = BindFlowRules.Milestone(s_flowPct, pct);
            if (mile > 0) FlowLog("ładowanie: " + Name(s_flowId) + " " + mile + "%");
            s_flowPct = pct;
            // The drawn-sign reveal follows the same progress fraction as the charge bar below.
            MagiaBindReveal.Show(s_flowId, BindFlowRules.Progress(s_flowE, cost));
            // 0.35.45: etykieta w kolorze bindruny z zebraną energią.
            MagiaHintHud.Set("Bind.stan", FlowHint(s_flowId, s_flowE, cost), 40f);
            // Pasek ładowania przy klawiszu.
            try
            {
                // The charge bar failing is logged and does not break the charging loop.
                MagiaActionCharge.Show(BindFlowRules.Progress(s_flowE, cost), Name(s_flowId), s_flowE, cost);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBindrune.FlowTick#ActionCharge", e); }
        }

        // ----------------------------------------------------------------- Mgielny Całun (ładunek pogody 20 s)
        /// <summary>Mgielny Całun: gęsta mgła przed rzucającym na 20 s, wysyłana też do innych graczy.</summary>
        private static void CastFog(Player p)
        {
            // Places the fog cloud locally first, then tells other players so each client spawns
            // its own copy.
            MagiaOdyn.NoteActiveMagic();
            // The centre lies 3 m ahead of the feet along the flat view direction, so the caster
            // stands in the back part of the 6 m cloud.
            Vector3 centre = FogCenter(p.transform.position, LookFlat(p), 3f);
            MagiaFogCloud.Spawn(centre, 6f, 20f, true);
            try
            {
                // Chmura powstaje lokalnie u rzucającego, innym graczom idzie wiadomość.
                ZPackage pkg = MagiaPeerFx.Begin(MagiaPeerFx.Kind.BindFog);
                // The write order centre, radius, seconds must match the read order in OnFogPeer.
                pkg.Write(centre);
                pkg.Write(6f);
                pkg.Write(20f);
                MagiaPeerFx.Send(p, pkg);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBindrune.CastFog#send", e); }
            // Zużyty eitr liczony po połowie na obie runy.
            try
            {
                // The rune statistics use the configured fog cost split evenly between the two
                // runes, not the energy actually collected from the flow.
                MagiaRuneStats.AddEitr(MagiaRuneId.Laguz, MagiaBindrune.FogCost.Value * 0.5f);
                MagiaRuneStats.AddEitr(MagiaRuneId.Kenaz, MagiaBindrune.FogCost.Value * 0.5f);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBindrune.CastFog#stats", e); }
            MagiaRunicznaPlugin.Log?.LogInfo("Mgielny Całun: mgła " + 6f.ToString("0") +
                " m na " + 20f.ToString("0") + " s, koszt " + Mathf.RoundToInt(MagiaBindrune.FogCost.Value) + " eitru");
        }

        /// <summary>Kierunek patrzenia w płaszczyźnie (kamera, w razie braku: kierunek postaci).</summary>
        private static Vector3 LookFlat(Player p)
        {
            // Prefers the camera's forward direction; a missing camera or an exception leaves a
            // zero vector, which the fallback below handles.
            Vector3 f = Vector3.zero;
            try { if (GameCamera.instance != null) f = GameCamera.instance.transform.forward; }
            catch (Exception e) { MagiaLog.Site("MagiaBindrune.LookFlat", e); }
            f.y = 0f;
            // Looking almost straight up or down leaves a flat length under 0.1 (squared 0.01), so
            // the character's forward is used instead.
            if (f.sqrMagnitude < 0.01f) { f = p.transform.forward; f.y = 0f; }
            // If even that is degenerate, world forward is returned, so callers always receive a
            // unit vector.
            return f.sqrMagnitude < 0.0001f ? Vector3.forward : f.normalized;
        }

        /// <summary>Środek chmury: <paramref name="forward"/> metrów przed stopami w płaszczyźnie kierunku patrzenia.</summary>
        internal static Vector3 FogCenter(Vector3 feet, Vector3 lookFlat, float forward)
        {
            // Dropping y keeps the cloud at foot height; for feet (10, 0, 5), look (0, 0, 2) and
            // forward 3 the result is (10, 0, 8), and a zero look returns the feet.
            lookFlat.y = 0f;
            return lookFlat.sqrMagnitude < 0.0001f ? feet : feet + lookFlat.normalized * forward;
        }

        /// <summary>
        /// Handles the fog message from another player, reading fields in the order CastFog wrote
        /// them.
        /// </summary>
        private static void OnFogPeer(Player p, ZPackage pkg)
        {
            try
            {
                Vector3 c = pkg.ReadVector3();
                // Radius is clamped to 1–30 m and duration to 1–60 s, so incoming values outside
                // those ranges are pulled into them before spawning.
                float r = Mathf.Clamp(pkg.ReadSingle(), 1f, 30f);
                float sec = Mathf.Clamp(pkg.ReadSingle(), 1f, 60f);
                MagiaFogCloud.Spawn(c, r, sec, true);
                MagiaRunicznaPlugin.Log?.LogInfo("Mgielny Całun: mgła od innego gracza " +
                    r.ToString("0") + " m na " + sec.ToString("0") + " s");
            }
            catch (Exception e) { MagiaLog.Site("MagiaBindrune.OnFogPeer", e); }
        }

        // ------------------------------------------------------------- Spokojne Niebo 0.40.110 (Wunjo + Dagaz)
        /// <summary>Spokojne Niebo: w kole wokół gracza, idącym razem z nim, znikają deszcz i śnieg, mgła rzednie,
        /// a fale są niższe. Strefa zapisana na ZDO rzucającego. Administrator serwera może je wyłączyć.</summary>
        internal static void BindNiebo(ConfigFile cfg)
        {
            // Every Niebo entry is marked admin-only and lives in the synchronised section.
            ConfigurationManagerAttributes Adm() => new ConfigurationManagerAttributes { IsAdminOnly = true };
            // The minimum of both cost and duration is SunSeconds, whatever value that holds.
            NieboCost = cfg.Bind("0 - Ksiega Run (synchronizowane)", "SpokojneNieboKosztEitrV1", 200f,
                new ConfigDescription("0.40.110: koszt Spokojnego Nieba (Wunjo + Dagaz) w eitrze.",
                    new AcceptableValueRange<float>(SunSeconds, 2000f), Adm()));
            NieboSeconds = cfg.Bind("0 - Ksiega Run (synchronizowane)", "SpokojneNieboCzasSekundyV1",
                180f,
                new ConfigDescription("0.40.110: ile sekund trwa Spokojne Niebo.",
                    new AcceptableValueRange<float>(SunSeconds, 1800f), Adm()));
            NieboCooldown = cfg.Bind("0 - Ksiega Run (synchronizowane)", "SpokojneNieboOdnowienieSekundyV1",
                300f,
                new ConfigDescription("0.40.110: Odnowienie Spokojnego Nieba w sekundach.",
                    new AcceptableValueRange<float>(5f, 1800f), Adm()));
            NieboRadius = cfg.Bind("0 - Ksiega Run (synchronizowane)", "SpokojneNieboPromienMetryV1", 20f,
                new ConfigDescription("0.40.110: promień strefy Spokojnego Nieba w metrach (idzie z rzucającym; pełny efekt do 75 procent promienia, na krawędzi wygasa).",
                    new AcceptableValueRange<float>(5f, 60f), Adm()));
            NieboFogPct = cfg.Bind("0 - Ksiega Run (synchronizowane)", "SpokojneNieboMglaProcentV1", 15f,
                new ConfigDescription("0.40.110: ile gęstości mgły pogody zostaje w strefie (w procentach, 15 = prawie czysto, 100 = bez zmian).",
                    new AcceptableValueRange<float>(0f, 100f), Adm()));
            NieboWavePct = cfg.Bind("0 - Ksiega Run (synchronizowane)", "SpokojneNieboFaleProcentV1", 25f,
                new ConfigDescription("0.40.110: jak wysokie zostają fale morskie w strefie (w procentach, 25 = ćwierć, 100 = bez zmian). Łódź płynie gładziej i mniej się obija.",
                    new AcceptableValueRange<float>(0f, 100f), Adm()));
            NieboAllowed = cfg.Bind("0 - Ksiega Run (synchronizowane)", "SpokojneNieboGraczeMogaUzywacV1",
                true,
                new ConfigDescription("0.40.110: czy gracze mogą rzucać Spokojne Niebo na tym serwerze (administrator może wyłączyć).",
                    null, Adm()));
        }

        /// <summary>
        /// The -1 marks the absence of a collected amount, so the cast uses the configured
        /// duration, radius and cost.
        /// </summary>
        private static void CastNiebo(Player p) => CastNiebo(p, -1f);

        /// <summary>
        /// Stores the zone on the caster's ZDO as a radius and an end time in milliseconds, then
        /// refreshes the effects and records rune statistics.
        /// </summary>
        private static void CastNiebo(Player p, float collected)
        {
            MagiaOdyn.NoteActiveMagic();
            // Strefa zapisana na ZDO rzucającego.
            try
            {
                ZNetView view = p != null ? p.GetComponent<ZNetView>() : null;
                if (view != null && view.IsValid() && ZNet.instance != null)
                {
                    // A charged cast derives duration and radius from the collected energy through
                    // NieboScaleRules instead of the config values.
                    float seconds = collected >= 0f ? NieboScaleRules.Seconds(collected) : NieboSeconds.Value;
                    float radius = collected >= 0f ? NieboScaleRules.Radius(collected) : NieboRadius.Value;
                    view.GetZDO().Set("mr_niebo_promien", radius);
                    // With a collected amount the end time is server seconds plus duration, times
                    // 1000; for example 5000 s now and 180 s gives 5180000. Otherwise
                    // MagiaCalmSky.EndMs computes it.
                    view.GetZDO().Set("mr_niebo_do", collected >= 0f ? (long)((ZNet.instance.GetTimeSeconds() + seconds) * 1000d) :
                        MagiaCalmSky.EndMs(ZNet.instance.GetTimeSeconds(), seconds));
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaBindrune.CastNiebo#zdo", e); }
            // Efekty odświeżane od razu po zapisie ZDO.
            try { MagiaCalmSkyFx.Refresh(); }
            catch (Exception e) { MagiaLog.Site("MagiaBindrune.CastNiebo#fx", e); }
            // Zużyty eitr liczony po połowie na obie runy.
            try
            {
                // The statistics split the collected energy evenly between Wunjo and Dagaz, or the
                // configured cost when no amount was passed.
                MagiaRuneStats.AddEitr(MagiaRuneId.Wunjo, (collected >= 0f ? collected : NieboCost.Value) * 0.5f);
                MagiaRuneStats.AddEitr(MagiaRuneId.Dagaz, (collected >= 0f ? collected : NieboCost.Value) * 0.5f);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBindrune.CastNiebo#stats", e); }
        }

        /// <summary>
        /// Builds the Niebo page from current config, falling back to the same defaults BindNiebo
        /// uses when entries are not yet bound.
        /// </summary>
        internal static string NieboText()
        {
            // With the default 300 s cooldown the text shows 300 / 60 = 5 minutes.
            float cost = NieboCost != null ? NieboCost.Value : 200f;
            float cd = NieboCooldown != null ? NieboCooldown.Value : 300f;
            float sec = NieboSeconds != null ? NieboSeconds.Value : 180f;
            float rad = NieboRadius != null ? NieboRadius.Value : 20f;
            float fog = NieboFogPct != null ? NieboFogPct.Value : 15f;
            float wave = NieboWavePct != null ? NieboWavePct.Value : 25f;
            return
                "Spokojne Niebo (Wunjo i Dagaz na wspólnym pniu). Przytrzymaj lewy Alt i narysuj znak: pionowy pień, " +
                "u góry po prawej flaga Wunjo, a po lewej od środka pnia trójkąt – połowa klepsydry Dagaz. " +
                "Wymaga założonej Księgi Run oraz odblokowanych run Wunjo i Dagaz. " +
                "Lewy przycisk myszy (nie w trybie budowania): wokół ciebie, w promieniu " + Mathf.RoundToInt(rad).ToString() +
                " m, przez " + Mathf.RoundToInt(sec).ToString() + " sekund znikają deszcz i śnieg, mgła pogody robi się rzadka (zostaje " +
                Mathf.RoundToInt(fog).ToString() + " procent), deszcz cię nie moczy, śnieg nie zamraża, a fale na morzu są niższe (zostaje " +
                Mathf.RoundToInt(wave).ToString() + " procent), więc łódź płynie gładziej. " +
                "Strefa idzie z tobą, także na łodzi, i działa na każdego gracza w niej, także na gościa na serwerze dedykowanym; na brzegu słabnie do zera. " +
                "Wiatr zostaje, żagle działają jak zwykle. " +
                "Ciemne niebo i błyski burzy zostają, a zimno biomu (Chłód) też. " +
                "Nie działa w jaskini, w lochu ani gdy pogodę zmienia inny mod. " +
                (BookFlow ? "Niebo słucha tylko cierpliwych: burzę ucisza się długim, równym oddechem przepływu. " : "") +
                MagiaFlow549Book(BookFlow) +
                MagiaBookFlowRules.BindCost(BookFlow, cost, Mathf.RoundToInt(cd / 60f) + " minut", BookFree) + " Administrator serwera może go wyłączyć.";
        }
    }
}
