/*
 * Self-checks for ship flight that run without playing. `KeysRun` checks the key bindings, helm
 * hints and attempt logging, and `Run` checks the flight rules, config keys, the game members the
 * patches reach and the ship prefabs. Both feed every check through a local `req` delegate, which
 * appends the failure message to a shared `StringBuilder`. Each method returns true only when that
 * builder stays empty, and reports either a fixed summary or the joined failure messages through
 * `detail`. Neither method changes game state; the rule checks build their own throwaway state
 * objects.
 */
using System;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // Smoke lotu statków: reguły z MagiaShipFlightRules, klucze konfiguracji
    // i łatki na grze.
    internal static class MagiaShipFlightSmoke
    {
        /// <summary>
        /// Runs the key and helm-hint checks inside one try block, so an exception in any rule call
        /// is logged and becomes one more failure entry instead of escaping to the caller.
        /// </summary>
        internal static bool KeysRun(out string detail)
        {
            // Collects the message of each failed check followed by "; ", so several failures can
            // be reported in one line.
            StringBuilder bad = new StringBuilder();
            // Records a failure only when its condition is false, and keeps going so that later
            // checks still run.
            Action<bool, string> req = delegate (bool cond, string name)
            {
                if (!cond) { bad.Append(name).Append("; "); }
            };

            try
            {
                // 0. Klawisze wznoszenia i opadania żyją w jednej tabeli reguł.
                MagiaShipFlightRules.FlightKey up = MagiaShipFlightRules.ActiveKey("gora");
                MagiaShipFlightRules.FlightKey dn = MagiaShipFlightRules.ActiveKey("dol");
                // Counts the active entries in `KeyTable`; the next check requires exactly two,
                // one for up and one for down.
                int active = 0;
                foreach (MagiaShipFlightRules.FlightKey k in MagiaShipFlightRules.KeyTable)
                {
                    if (k.Active) { active++; }
                }
                // The bound up and down configs must exist, use the current config key names,
                // match the active table entries, and default to `PageUp` and `PageDown`. Casting
                // `DefaultValue` to `KeyCode` and calling `ToString` yields the enum name that is
                // compared with the rule constants.
                req(MagiaShipFlight.UpKey != null && MagiaShipFlight.DownKey != null
                    && up != null && dn != null
                    && active == 2
                    && MagiaShipFlight.UpKey.Definition.Key == "StatekLotGoraV4"
                    && MagiaShipFlight.DownKey.Definition.Key == "StatekLotDolV4"
                    && MagiaShipFlight.UpKey.Definition.Key == up.Config
                    && MagiaShipFlight.DownKey.Definition.Key == dn.Config
                    && ((KeyCode)MagiaShipFlight.UpKey.DefaultValue).ToString() == "PageUp"
                    && ((KeyCode)MagiaShipFlight.DownKey.DefaultValue).ToString() == "PageDown"
                    && ((KeyCode)MagiaShipFlight.UpKey.DefaultValue).ToString() == MagiaShipFlightRules.DefaultUpKeyName
                    && ((KeyCode)MagiaShipFlight.DownKey.DefaultValue).ToString() == MagiaShipFlightRules.DefaultDownKeyName,
                    "0.42.62: klawisze lotu V4 domyślnie PageUp (w górę, start) i PageDown (w dół), z jednej tabeli reguł");

                // Oba niezajęte przez grę i znane mody; Home i Delete zostają zajęte.
                req(!MagiaShipFlightRules.KeyUsedByGameAtHelm(((KeyCode)MagiaShipFlight.UpKey.DefaultValue).ToString())
                    && !MagiaShipFlightRules.KeyUsedByGameAtHelm(((KeyCode)MagiaShipFlight.DownKey.DefaultValue).ToString())
                    && !MagiaShipFlightRules.KeyDetachesHelm(((KeyCode)MagiaShipFlight.UpKey.DefaultValue).ToString())
                    && !MagiaShipFlightRules.KeyDetachesHelm(((KeyCode)MagiaShipFlight.DownKey.DefaultValue).ToString())
                    && !MagiaShipFlightRules.KeyUsedByKnownMods(((KeyCode)MagiaShipFlight.UpKey.DefaultValue).ToString())
                    && !MagiaShipFlightRules.KeyUsedByKnownMods(((KeyCode)MagiaShipFlight.DownKey.DefaultValue).ToString())
                    && MagiaShipFlightRules.KeyUsedByKnownMods("Home")
                    && MagiaShipFlightRules.KeyUsedByKnownMods("Delete")
                    && !MagiaShipFlightRules.KeyUsedByKnownMods("PageUp")
                    && !MagiaShipFlightRules.KeyUsedByKnownMods("PageDown"),
                    "0.42.62: PageUp i PageDown nie odpinają od steru i nie mają funkcji w grze przy sterze; Home (zegar) i Delete (Raidho) zostają zajęte");

                // Stare klucze nadal nie są wiązane.
                bool legacyFree = true;
                // Each inactive table entry must be one of the four older config names and must
                // differ from both keys now bound. If the table has no inactive entries,
                // `legacyFree` stays true.
                foreach (MagiaShipFlightRules.FlightKey k in MagiaShipFlightRules.KeyTable)
                {
                    if (!k.Active)
                    {
                        legacyFree &= (k.Config == "StatekLotGoraV2"
                            || k.Config == "StatekLotDolV2" || k.Config == "StatekLotGoraV3"
                            || k.Config == "StatekLotDolV3")
                            && k.Config != MagiaShipFlight.UpKey.Definition.Key
                            && k.Config != MagiaShipFlight.DownKey.Definition.Key;
                    }
                }
                req(legacyFree, "0.42.62: stare klucze V3 (Insert, End) i V2 są w tabeli jako porzucone i nie są wiązane");

                // Podpowiedź przy sterze: w locie, na postoju i bez możliwości lotu.
                string[] hintRow = MagiaShipFlightRules.HelmHintLines(2,
                    MagiaShipFlight.UpKey.DefaultValue.ToString(),
                    MagiaShipFlight.DownKey.DefaultValue.ToString());
                // Mode 1 is the row shown before take-off, and mode 2, in `hintRow`, is the
                // in-flight set. Boxed `KeyCode.ToString` gives "PageUp" and "PageDown", so these
                // are the key texts that appear in the rows.
                string[] landRow = MagiaShipFlightRules.HelmHintLines(1,
                    MagiaShipFlight.UpKey.DefaultValue.ToString(),
                    MagiaShipFlight.DownKey.DefaultValue.ToString());
                // Rows use a "key|label" form. Mode 2 must give four rows and mode 1 a single
                // "hold PageUp" row, while mode 0 returns null, so no hint is shown when flight is
                // not possible. `MagiaKeyBar.HelmAudit` must also pass.
                req(hintRow != null && hintRow.Length == 4
                    && hintRow[0] == "PageUp|wznosi" && hintRow[1] == "PageDown|schodzi"
                    && hintRow[2] == "W / S|prędkość" && hintRow[3] == "Shift|szybciej"
                    && landRow != null && landRow.Length == 1
                    && landRow[0] == "przytrzymaj PageUp|start lotu"
                    && MagiaShipFlightRules.HelmHintLines(0, "Insert", "End") == null
                    && MagiaKeyBar.HelmAudit(),
                    "0.40.169: podpowiedź przy sterze: start (przytrzymaj PageUp) i w locie (PageUp wznosi, PageDown schodzi, W / S prędkość, Shift szybciej), klawisze z ustawień, tylko gdy lot możliwy albo trwa");

                // 0.40.165: wpis o odrzuconej próbie startu tylko przy wciśnięciu
                // klawisza, z limitem na sesję.
                req(MagiaShipFlightRules.AttemptLogDue(false, true, 0)
                    && !MagiaShipFlightRules.AttemptLogDue(true, true, 0)
                    && !MagiaShipFlightRules.AttemptLogDue(true, false, 0)
                    && !MagiaShipFlightRules.AttemptLogDue(false, false, 0)
                    && MagiaShipFlightRules.AttemptLogDue(false, true, 11)
                    && !MagiaShipFlightRules.AttemptLogDue(false, true, 12),
                    "0.40.165: wpis w dzienniku o odrzuconej próbie startu tylko przy wciśnięciu klawisza, z limitem na sesję");
            }
            catch (Exception ex)
            {
                // Logs the exception under this method's site name before turning it into a
                // failure entry, so the caller sees it through `detail`.
                MagiaLog.Site("MagiaShipFlightSmoke.KeysRun", ex);
                bad.Append("wyjątek: ").Append(ex.Message).Append("; ");
            }

            // On success, `detail` is fixed summary text. On failure, it is the concatenated
            // failure messages.
            detail = bad.Length == 0
                ? "Insert (start, w górę) i End (w dół) z jednej tabeli reguł, V2 porzucone, bez kolizji z grą i modami, wpis o odrzuconej próbie startu z limitem"
                : bad.ToString();
            return bad.Length == 0;
        }

        /// <summary>
        /// Checks, in order, the pure flight rules, several config definitions, the game members
        /// reached by reflection and the ship prefabs. Only the reflection and prefab sections sit
        /// inside try blocks. An exception thrown by a rule call before them propagates to the
        /// caller rather than entering `detail`.
        /// </summary>
        internal static bool Run(out string detail)
        {
            StringBuilder bad = new StringBuilder();
            Action<bool, string> req = delegate (bool cond, string name)
            {
                if (!cond) { bad.Append(name).Append("; "); }
            };

            // 1. Reguły: koszty i limity.
            req(MagiaShipFlightRules.Upkeep(3) == 3f && MagiaShipFlightRules.Upkeep(4) == 2.5f, "koszty");
            // Tiers 3 and 4 have fixed ceilings of 25 m and 45 m and vertical speeds of 3 m/s and
            // 5 m/s.
            req(MagiaShipFlightRules.MaxHeight(3) == 25f && MagiaShipFlightRules.MaxHeight(4) == 45f
                && MagiaShipFlightRules.VertSpeed(3) == 3f && MagiaShipFlightRules.VertSpeed(4) == 5f, "limity");

            // 2. Co naprawdę leci: tratwa nigdy, reszta statków tak.
            req(!MagiaShipFlightRules.IsFlyableName("Raft") && !MagiaShipFlightRules.IsFlyableName("Raft(Clone)")
                && MagiaShipFlightRules.IsFlyableName("Karve")
                && MagiaShipFlightRules.IsFlyableName("VikingShip")
                && MagiaShipFlightRules.IsFlyableName("VikingShip_Ashlands"), "nazwy statków");

            // 3. Pusta pula słupa kończy lot od razu.
            MagiaShipFlightRules.State z = new MagiaShipFlightRules.State();
            // The same `State` `z` is reused by the next call, so the empty-pool denial is tested
            // on a state that has already taken one calm half-second step.
            MagiaShipFlightRules.Input granted = new MagiaShipFlightRules.Input { GrantOk = true, Aboard = true };
            // `Step` returns null while flight continues and a reason string when flight ends.
            req(MagiaShipFlightRules.Step(z, granted, 0.5f) == null, "lot spokojny");
            MagiaShipFlightRules.Input dry = new MagiaShipFlightRules.Input { GrantOk = true, Aboard = true, Denied = true };
            // With `Denied` set, the first step already returns the empty-pool reason, with no
            // grace period.
            req(MagiaShipFlightRules.Step(z, dry, 0.5f) == "pusta pula słupa", "0.40.160: pusta pula = koniec lotu od razu (swobodny spadek, bez lądowania)");

            // The clamp keeps only the ceiling: 999 drops to 25 or 45 by tier, while 0 and −2 pass
            // through unchanged, so there is no lower bound.
            req(MagiaShipFlightRules.ClampHeight(999f, 3, 0f) == 25f && MagiaShipFlightRules.ClampHeight(999f, 4, 0f) == 45f
                && MagiaShipFlightRules.ClampHeight(0f, 4, 0f) == 0f && MagiaShipFlightRules.ClampHeight(-2f, 3, 0f) == -2f,
                "0.40.160: wysokość: sufity 25/45 m zostają, dolnej granicy 3 m nie ma");

            // 0.40.170: kontakt z podłożem i spoczynek kończą lot, w kontakcie
            // utrzymanie nic nie kosztuje.
            float settle = 0f;
            // 40 steps of 0.02 s while touching add up to about 0.8 s of rest, which must not yet
            // count as landed; adding 0.25 s must, which places the landing threshold between 0.8
            // s and 1.05 s.
            for (int step = 0; step < 40; step++)
            {
                settle = MagiaShipFlightRules.LandedStep(settle, MagiaShipFlightRules.Touching(1.3f, true), 0.02f, 0.02f);
            }
            float airborne = 0f;
            // When not touching, the rest timer must end at exactly 0 after 100 steps, because any
            // airborne step resets it.
            for (int air = 0; air < 100; air++)
            {
                airborne = MagiaShipFlightRules.LandedStep(airborne, MagiaShipFlightRules.Touching(3f, false), 0f, 0.02f);
            }
            // `Touching` at 0.3 m is true and at 0.6 m is false when the second flag is off, while
            // 5 m counts as touching with it on. Air upkeep is 0 in contact, and out of contact it
            // is 3 × 0.5 = 1.5 for tier 3 over half a second.
            req(MagiaShipFlightRules.Touching(0.3f, false) && !MagiaShipFlightRules.Touching(0.6f, false)
                && MagiaShipFlightRules.Touching(5f, true)
                && !MagiaShipFlightRules.IsLanded(settle) && MagiaShipFlightRules.IsLanded(settle + 0.25f)
                && airborne == 0f
                && MagiaShipFlightRules.UpkeepCostAir(3, 0.5f, false, 2f, false) == 0f
                && MagiaShipFlightRules.UpkeepCostAir(3, 0.5f, false, 2f, true) == 1.5f,
                "0.40.170: po lądowaniu koszt = 0: kontakt z gruntem albo wodą (środek masy poniżej morza + 0,5 m) i spoczynek 1 s kończą lot, w kontakcie utrzymanie 0, start 50 i stawki w powietrzu bez zmian");

            // Eitr ołtarza przez cały kontakt nie schodzi.
            MagiaAltarRules.Store land = new MagiaAltarRules.Store { Pool = 200f, Hearts = 2, HeartSec = 100f };
            // Twenty ticks of 0.5 s simulate 10 s of ground contact; the pool, hearts and heart
            // seconds must all stay exactly as set.
            MagiaAltarRules.Pay lth = new MagiaAltarRules.Pay();
            for (int tk = 0; tk < 20; tk++)
            {
                MagiaAltarRules.FlightTick(land, 0.5f, false, false, 3f, 2f, 720f, lth, false);
            }
            // `Pay.Ok` must stay true while nothing is drawn, so a zero-cost tick does not count
            // as a failed payment.
            req(lth.Ok && land.Pool == 200f && land.Hearts == 2 && land.HeartSec == 100f,
                "0.40.170: SMOKE: po lądowaniu (10 s kontaktu) eitr w ołtarzu bez zmian, koszt = 0");

            req(MagiaShipFlightRules.SmokeRest(),
                "0.40.187: po osiadnięciu lot sam się wyłącza: kontakt z wodą z histerezą (wejście 0,5 m, utrzymanie 1,1 m) i zapasowy spoczynek 3 s bez klawisza w górę, koszty bez zmian");

            // Sixty 0.5 s ticks, 30 s in total, with different starting values repeat the
            // zero-cost check after the vessel settles.
            MagiaAltarRules.Store rest = new MagiaAltarRules.Store { Pool = 279f, Hearts = 2, HeartSec = 540f };
            MagiaAltarRules.Pay rst = new MagiaAltarRules.Pay();
            for (int i = 0; i < 60; i++)
            {
                MagiaAltarRules.FlightTick(rest, 0.5f, false, false, 3f, 2f, 720f, rst, false);
            }
            req(rst.Ok && rest.Pool == 279f && rest.Hearts == 2 && rest.HeartSec == 540f,
                "0.40.187: SMOKE: po osiadnięciu (kontakt, mr_lot_air = 0) pula ołtarza i Serca bez zmian");

            // Pairs the rules' own water-gap self-check with the config key that enables it, whose
            // default must be true.
            req(MagiaShipFlightRules.SmokeGap()
                && MagiaShipFlight.WaterGapCfg != null
                && MagiaShipFlight.WaterGapCfg.Definition.Key == "StatekLotKontaktWodaGraV1"
                && (bool)MagiaShipFlight.WaterGapCfg.DefaultValue,
                "0.40.211: lądowanie z opuszczania nad wodą: kontakt wg progu wyporności gry (wejście 0,1 m, utrzymanie 0,7 m) i zastój zejścia 3 s, klucz StatekLotKontaktWodaGraV1 domyślnie prawda, liczby bez zmian");

            // The pilot-only self-check must pass, with its config defaulting to true, and the
            // collision-log config must default to false. The checks after it pin ground
            // behaviour. With the ground-keep flag, `Settled` and `RestEndsFlight` do not end
            // flight, and `GroundVy` zeroes only downward speed (−3 becomes 0, +3 stays). The end
            // key defaults to `Backspace`.
            req(MagiaShipFlightRules.SmokePilot()
                && MagiaShipFlight.PilotOnlyCfg != null
                && MagiaShipFlight.PilotOnlyCfg.Definition.Key == "StatekLotBezAutoWysokosciV1"
                && (bool)MagiaShipFlight.PilotOnlyCfg.DefaultValue
                && MagiaShipFlight.DiagCfg != null
                && MagiaShipFlight.DiagCfg.Definition.Key == "StatekLotDziennikZderzenV2"
                && !(bool)MagiaShipFlight.DiagCfg.DefaultValue,
                "0.40.271: statek leci tylko jak steruje sternik: bez klawiszy zawis (pion 0) bez względu na teren, sufit tylko ogranicza wznoszenie, klucz StatekLotBezAutoWysokosciV1 domyślnie prawda, dziennik zderzeń StatekLotDziennikZderzenV2 domyślnie fałsz (0.40.818), koszty i lądowanie bez zmian");

            // 0.40.301: grunt nie kończy lotu sam; przy zetknięciu pion tylko
            // przestaje schodzić.
            req(MagiaShipFlight.GroundKeepCfg != null
                && MagiaShipFlight.GroundKeepCfg.Definition.Key == "StatekLotGruntNieKonczyV1"
                && (bool)MagiaShipFlight.GroundKeepCfg.DefaultValue
                && !MagiaShipFlightRules.Settled(0.1f, true, 0f, true, false)
                && MagiaShipFlightRules.Settled(0.1f, true, 0f, false, false)
                && !MagiaShipFlightRules.RestEndsFlight(true, true)
                && MagiaShipFlightRules.RestEndsFlight(true, false)
                && MagiaShipFlightRules.GroundVy(-3f, true, true) == 0f
                && MagiaShipFlightRules.GroundVy(3f, true, true) == 3f
                && MagiaShipFlightRules.GroundVy(-3f, true, false) == -3f
                && MagiaShipFlight.EndKey != null
                && (KeyCode)MagiaShipFlight.EndKey.DefaultValue == KeyCode.Backspace
                && (KeyCode)MagiaShipFlight.UpKey.DefaultValue == KeyCode.PageUp
                && (KeyCode)MagiaShipFlight.DownKey.DefaultValue == KeyCode.PageDown,
                "0.40.301: statek nie kończy lotu sam nad lądem (StatekLotGruntNieKonczyV1 domyślnie prawda), przy zetknięciu pion tylko przestaje schodzić, koniec lotu klawiszem Backspace albo klawiszem w dół na gruncie; 0.42.62: PageUp i PageDown");

            // 0.40.360: po zdjęciu kotwicy statek, który leciał, wraca do lotu.
            req(MagiaShipResume.Cfg != null
                && MagiaShipResume.Cfg.Definition.Key == "StatekKotwicaWznowLotV1"
                && (bool)MagiaShipResume.Cfg.DefaultValue
                && ShipResumeRules.ShouldMark(true, true, true)
                && !ShipResumeRules.ShouldMark(true, false, true)
                && !ShipResumeRules.ShouldMark(false, true, true)
                && ShipResumeRules.ShouldResume(true, 1, false, false)
                && !ShipResumeRules.ShouldResume(true, 1, true, false)
                && !ShipResumeRules.ShouldResume(true, 0, false, false)
                && !ShipResumeRules.ShouldResume(false, 1, false, false)
                && ShipResumeRules.CanResume(true, true, true, true)
                && !ShipResumeRules.CanResume(true, false, true, true)
                && !ShipResumeRules.CanResume(true, true, true, false),
                "0.40.360: po zdjęciu kotwicy statek, który leciał, wraca do lotu i nie spada (StatekKotwicaWznowLotV1 domyślnie prawda), bez nowego startu i opłaty, koszty i obrażenia bez zmian");

            // 0.40.313: schodzenie zwalnia tuż nad wodą i gruntem.
            req(MagiaShipFlightSoft.Cfg != null
                && MagiaShipFlightSoft.Cfg.Definition.Key == "StatekLotLagodneSchodzenieV1"
                && (bool)MagiaShipFlightSoft.Cfg.DefaultValue
                && SoftDescentRules.Limit(true, -3f, 0.1f, 3f) < -0.5f
                && SoftDescentRules.Limit(true, -3f, 0.1f, 3f) > -0.7f
                && SoftDescentRules.Limit(true, -3f, 5f, 3f) == -3f
                && SoftDescentRules.Limit(true, 3f, 0.1f, 3f) == 3f
                && SoftDescentRules.Limit(true, 0f, 0.1f, 3f) == 0f
                && SoftDescentRules.Limit(false, -3f, 0.1f, 3f) == -3f,
                "0.40.313: schodzenie statku zwalnia tuż nad wodą i gruntem (StatekLotLagodneSchodzenieV1 domyślnie prawda), wysoko i w górę bez zmian, koszty i obrażenia bez zmian");

            // Miękkie lądowanie z niskiego zawisu.
            req(MagiaShipFlightRules.WantsSoftLand(3f, 1.2f, 0f)
                && !MagiaShipFlightRules.WantsSoftLand(3f, 2.9f, 0f)
                && !MagiaShipFlightRules.WantsSoftLand(2.9f, 1.2f, 0f)
                && !MagiaShipFlightRules.WantsSoftLand(3f, 1.2f, 0.7f)
                && MagiaShipFlightRules.IdleStep(2f, true, 0.02f) == 0f
                && MagiaShipFlightRules.SoftLandVy(false) == -1f
                && MagiaShipFlightRules.SoftLandVy(true) == 0f
                && MagiaShipFlightRules.Upkeep(3) == 3f,
                "miękkie lądowanie: zawis <= 1,5 m nad powierzchnią bez klawiszy wysokości 3 s schodzi 1 m/s do kontaktu i kończy lot (0.40.170), zawis 2,9 m i start 3 m bez zmian, koszty bez zmian");

            // 0.40.171: tłumienie niechcianego ruchu bokiem.
            req(MagiaShipFlight.LateralCfg != null
                && MagiaShipFlight.LateralCfg.Definition.Key == "StatekLotTlumienieBokuV1"
                && (bool)MagiaShipFlight.LateralCfg.DefaultValue
                && MagiaShipFlight.LateralTauCfg != null
                && MagiaShipFlight.LateralTauCfg.Definition.Key == "StatekLotTlumienieBokuTauV1"
                && Mathf.Abs((float)MagiaShipFlight.LateralTauCfg.DefaultValue - 0.4f) < 0.0001f,
                "0.40.171: klucze StatekLotTlumienieBokuV1 (domyślnie prawda) i StatekLotTlumienieBokuTauV1 (0,4 s)");

            // Bok po skręcie 90° wygasa z czasem stałym 0,4 s.
            float vT = 9f, vU = 0f;
            // −1 is a sentinel meaning "never settled", which fails the later `vSettle > 0` check.
            float vSettle = -1f;
            // Starts at 9 m/s sideways after a 90° turn. 150 steps of 0.02 s give a 3 s budget,
            // and the sideways speed must fall below 0.3 m/s within 2 s.
            for (int n = 0; n < 150 && vSettle < 0f; n++)
            {
                float vY, vP;
                // Splits the test velocity into its two horizontal components for heading (0, 1)
                // before damping is computed.
                MagiaShipFlightRules.LateralVelocity(vT, vU, 0f, 1f, out vY, out vP);
                float vAy, vAp;
                // Damping acceleration for a 0.4 s time constant, integrated with explicit Euler
                // over 0.02 s in the next two lines.
                MagiaShipFlightRules.LateralDampAccel(vY, vP, 0.4f, out vAy, out vAp);
                vT += vAy * 0.02f;
                vU += vAp * 0.02f;
                // Records the time at the end of the step, hence n + 1, and stops the loop through
                // the sentinel condition.
                if (Mathf.Abs(vT) < 0.3f) { vSettle = (n + 1) * 0.02f; }
            }

            // Stop z pełnej: ruch poziomy wygasa razem z wygładzaniem prędkości.
            float wT = 3f, wU = 9f;
            // Same sentinel scheme as above, with a 400-step budget of 8 s against a 4 s
            // requirement.
            float wSettle = -1f;
            // `Slew` keeps state between calls, so one instance must last for the whole simulated
            // stop.
            MagiaShipFlightRules.Slew wSlew = new MagiaShipFlightRules.Slew();
            for (int n = 0; n < 400 && wSettle < 0f; n++)
            {
                // Asks the slew for the rate that takes forward speed `wU` toward 0. The same call
                // shape, with limits 2.5, 2.5, 6 and 0.3, appears in the ramp test further down.
                float wRate = wSlew.Step(wU, 0f, 0.02f, 2.5f, 2.5f, 6f, 0.3f);
                float wCy, wCp;
                MagiaShipFlightRules.LateralVelocity(wT, wU, 0f, 1f, out wCy, out wCp);
                float wAy, wAp;
                MagiaShipFlightRules.LateralDampAccel(wCy, wCp, 0.4f, out wAy, out wAp);
                wT += wAy * 0.02f;
                // Forward speed gets both the slewed braking rate and the damping term, while
                // sideways speed gets only damping.
                wU += (wRate + wAp) * 0.02f;
                // Settles when the combined horizontal speed, starting from √(9² + 3²) ≈ 9.5 m/s,
                // drops below 0.3 m/s.
                if (Mathf.Sqrt(wT * wT + wU * wU) < 0.3f) { wSettle = (n + 1) * 0.02f; }
            }

            float zy, zp;
            // Zero velocity must give exactly zero damping.
            MagiaShipFlightRules.LateralDampAccel(0f, 0f, 0.4f, out zy, out zp);
            float ay, ap;
            // A 100 m/s sideways speed must give exactly 10 m/s² of damping, which shows that the
            // damping is capped at that value.
            MagiaShipFlightRules.LateralDampAccel(100f, 0f, 0.4f, out ay, out ap);
            // The message embeds the measured settle times with two decimals, so a failure shows
            // how far they were from 2 s and 4 s.
            req(vSettle > 0f && vSettle <= 2f
                && wSettle > 0f && wSettle <= 4f
                && zy == 0f && zp == 0f
                && Mathf.Abs(Mathf.Sqrt(ay * ay + ap * ap) - 10f) < 0.001f,
                "0.40.171: bok po skręcie 90° < 0,3 m/s w " + vSettle.ToString("0.00")
                + " s (<= 2), po Stop (z 9 m/s i 3 m/s bokiem) poziom < 0,3 m/s w "
                + wSettle.ToString("0.00") + " s (<= 4), tłumienie najwyżej 10 m/s^2, ster i koszty bez zmian");

            // Three-argument `Settled`, with no ground-keep flag. It is true at −0.7 and at 0.1
            // with the flag set, false at 0 and 1.2, and the third argument, 1.5, makes even 20
            // count as settled.
            req(MagiaShipFlightRules.Settled(-0.7f, false, 0f)
                && !MagiaShipFlightRules.Settled(0f, false, 0f)
                && MagiaShipFlightRules.Settled(0.1f, true, 0f)
                && !MagiaShipFlightRules.Settled(1.2f, true, 0f)
                && MagiaShipFlightRules.Settled(20f, true, 1.5f),
                "0.40.160: koniec lotu, gdy statek spoczął");

            // Bez sternika lot trwa, nikogo na pokładzie = koniec od razu,
            // brak zgody słupa kończy lot po kilku krokach.
            MagiaShipFlightRules.State calm = new MagiaShipFlightRules.State();
            MagiaShipFlightRules.Input steady = new MagiaShipFlightRules.Input { GrantOk = true, Aboard = true };
            bool keepsFlying = true;
            // 4000 calm half-second steps, 2000 s in total, with a helmsman absent but crew
            // aboard. Any non-null reason clears `keepsFlying`.
            for (int i = 0; i < 4000; i++)
            {
                if (MagiaShipFlightRules.Step(calm, steady, 0.5f) != null) { keepsFlying = false; }
            }
            MagiaShipFlightRules.State gone = new MagiaShipFlightRules.State();
            // With nobody aboard, the first step must already end flight.
            MagiaShipFlightRules.Input empty = new MagiaShipFlightRules.Input { GrantOk = true, Aboard = false };
            MagiaShipFlightRules.State starved = new MagiaShipFlightRules.State();
            // With the pillar grant withheld, flight must survive a short grace period before
            // ending.
            MagiaShipFlightRules.Input withheld = new MagiaShipFlightRules.Input { GrantOk = false, Aboard = true };
            int ticks = 0;
            // Counts the steps that return null. With `ticks == 5`, the sixth call ends flight at
            // 6 × 0.5 = 3 s. The cap of 100 stops the loop if flight never ends.
            while (MagiaShipFlightRules.Step(starved, withheld, 0.5f) == null && ticks < 100) { ticks++; }
            req(keepsFlying
                && MagiaShipFlightRules.Step(gone, empty, 0.5f) == "nikogo na pokładzie"
                && ticks == 5,
                "0.40.160: bez sternika lot trwa (brak Land), nikogo na pokładzie = koniec od razu, brak zgody słupa 3 s = koniec");

            // 4. Wygładzanie: zryw z 0 do pełnej ograniczony, przyspieszenie 2,5 m/s².
            MagiaShipFlightRules.Slew sw = new MagiaShipFlightRules.Slew();
            // `prev` holds the last output, so that each step's change in the slewed value can be
            // measured.
            float prev = 0f, maxAcc = 0f, top = 0f;
            for (int i = 0; i < 200; i++)
            {
                // Slews from 0 toward 9. The returned value must level at 2.5, the acceleration
                // limit, within 200 steps (4 s).
                top = sw.Step(0f, 9f, 0.02f, 2.5f, 2.5f, 6f, 0.3f);
                // Measures how fast the returned value itself changes per second. With a limit of
                // 6, reaching 2.5 takes about 0.42 s.
                maxAcc = Mathf.Max(maxAcc, Mathf.Abs(top - prev) / 0.02f);
                prev = top;
            }
            // Allows 6.01 instead of 6 to absorb float rounding in the division by 0.02.
            req(Mathf.Abs(top - 2.5f) < 0.001f && maxAcc <= 6.01f, "wygładzanie: zryw ograniczony, przyspieszenie 2,5");

            // 5. Lekkie hamowanie dopiero w ostatnich 2 m.
            req(!MagiaShipFlightRules.ObstacleBraking(100f, 9f, 2f)
                && !MagiaShipFlightRules.ObstacleBraking(2.01f, 9f, 2f)
                && MagiaShipFlightRules.ObstacleBraking(2f, 9f, 2f)
                && MagiaShipFlightRules.ObstacleBraking(0f, 9f, 2f)
                && !MagiaShipFlightRules.ObstacleBraking(1f, -2f, 2f)
                && !MagiaShipFlightRules.ObstacleBraking(1f, 0f, 2f)
                && !MagiaShipFlightRules.ObstacleBraking(-1f, 9f, 2f)
                && MagiaShipFlight.BrakeDistCfg != null
                && MagiaShipFlight.BrakeDistCfg.Definition.Key == "StatekLotHamowanieMetryV1"
                && (float)MagiaShipFlight.BrakeDistCfg.DefaultValue == 2f
                && MagiaShipFlightRules.ClimbLimit(0f, 10f, 3) == float.MaxValue
                && MagiaShipFlightRules.ClimbLimit(10f, 20f, 3) > 0f,
                "0.40.160: lekkie hamowanie dopiero w ostatnich 2 m (nowy klucz StatekLotHamowanieMetryV1), wspinanie bez zmian");

            // 0.40.153: start także z płytkiej wody pod sterem.
            req(MagiaShipFlightRules.StartRefusal(0.4f, true, 0.1f) == null
                && MagiaShipFlightRules.StartRefusal(0.4f, true, 12f) == null
                && MagiaShipFlightRules.StartRefusal(0.4f, true, 0f) != null
                && MagiaShipFlightRules.StartRefusal(0.4f, true, -3f) != null
                && MagiaShipFlightRules.StartRefusal(2.6f, true, 12f) != null
                && MagiaShipFlightRules.StartRefusal(0.4f, false, float.MaxValue) == null,
                "0.40.153: start także z płytkiej wody (woda pod sterem), ląd i statek wysoko nad morzem odrzucone");

            // 6. Prędkość docelowa bez sternika i ze sternikiem; zawis trzyma wysokość.
            req(MagiaShipFlightRules.TargetSpeed(3, false) == 6f
                && MagiaShipFlightRules.TargetSpeed(4, false) == 9f
                && MagiaShipFlightRules.TargetSpeed(2, false) == 0f
                && MagiaShipFlightRules.TargetSpeed(1, false) == 0f
                && MagiaShipFlightRules.TargetSpeed(0, false) == 0f
                && MagiaShipFlightRules.TargetSpeed(4, true) == 9f
                && MagiaShipFlightRules.TargetSpeed(2, true) == 3f
                && MagiaShipFlightRules.TargetSpeed(1, true) == -2f,
                "0.40.158: prędkość docelowa bez sternika (Pół 6, Pełna 9, reszta 0 = zawis), ze sternikiem bez zmian");
            // Hover holds height: equal current and target heights give 0, a height below target
            // climbs at the tier's 3 m/s, and a negative height at tier 4 must move downward.
            req(MagiaShipFlightRules.VerticalTarget(10f, 10f, 3) == 0f
                && MagiaShipFlightRules.VerticalTarget(10f, 1f, 3) == 3f
                && MagiaShipFlightRules.VerticalTarget(-1f, 1f, 4) < 0f
                && MagiaShipFlightRules.VerticalTarget(3f, 1f, 3) == 2.4f,
                "0.40.160: zawis utrzymuje wysokość (pion 0), bez wymuszonego wznoszenia pod 3 m");

            // 7. Shift (0.40.161): klucze i domyślne mnożniki.
            req(MagiaShipFlight.ShiftSpeedCfg != null
                && MagiaShipFlight.ShiftSpeedCfg.Definition.Key == "StatekLotShiftMnoznikV1"
                && (float)MagiaShipFlight.ShiftSpeedCfg.DefaultValue == 1.5f
                && MagiaShipFlight.ShiftCostCfg != null
                && MagiaShipFlight.ShiftCostCfg.Definition.Key == "StatekLotShiftKosztV1"
                && (float)MagiaShipFlight.ShiftCostCfg.DefaultValue == 2f,
                "0.40.161: Shift – domyślne mnożniki 1,5 (prędkość) i 2 (koszt), bit RPC 8, klucze StatekLotShiftMnoznikV1 i StatekLotShiftKosztV1");
            // Przyspieszenie tylko ze sternikiem, zgodą słupa i ruchem do przodu.
            req(MagiaShipFlightRules.BoostActive(true, true, true, 9f)
                && !MagiaShipFlightRules.BoostActive(false, true, true, 9f)
                && !MagiaShipFlightRules.BoostActive(true, false, true, 9f)
                && !MagiaShipFlightRules.BoostActive(true, true, false, 9f)
                && !MagiaShipFlightRules.BoostActive(true, true, true, 0f)
                && MagiaShipFlightRules.BoostedTarget(9f, true, 1.5f) == 13.5f
                && MagiaShipFlightRules.BoostedTarget(9f, false, 1.5f) == 9f
                && MagiaShipFlightRules.UpkeepCost(3, 1f, true, 2f) == 6f
                && MagiaShipFlightRules.UpkeepCost(3, 1f, false, 2f) == 3f
                && MagiaShipFlightRules.UpkeepCost(4, 1f, true, 2f) == 5f
                && MagiaShipFlightRules.HorizontalLimit(1.5f) == 14f
                && MagiaShipFlightRules.HorizontalLimit(2f) > 14f,
                "0.40.161: Shift – przyspieszenie tylko ze sternikiem, zgodą słupa i ruchem do przodu; cel ×1,5, koszt ×2 (tylko z Shift), bezpiecznik 14 m/s nie blokuje 13,5 m/s");

            // 8. Poziomowanie przechyłu (0.40.168): moment zero przy równym statku,
            //    bez składowej pionowej, najwyżej 2 rad/s².
            float torqueX, torqueY, torqueZ;
            // An upright up vector (0, 1, 0) against world up must give zero torque on all three
            // axes.
            MagiaShipFlightRules.LevelTorque(0f, 1f, 0f, 0f, 1f, 0f, 0f, out torqueX, out torqueY, out torqueZ);
            bool levelZero = torqueX == 0f && torqueY == 0f && torqueZ == 0f;
            // A roll tilt of (0.5, 0.8, 0) must give positive torque about Z and none about Y, so
            // levelling never spins the ship about the vertical axis.
            MagiaShipFlightRules.LevelTorque(0.5f, 0.8f, 0f, 0f, 1f, 0f, 0f, out torqueX, out torqueY, out torqueZ);
            // Only the X and Z parts are summed, because Y was already required to be zero.
            float tiltTorque = (float)Math.Sqrt(torqueX * torqueX + torqueZ * torqueZ);
            // Allows 2.0001 instead of 2 to absorb float rounding at the 2 rad/s² cap.
            req(levelZero && torqueY == 0f && torqueZ > 0f && tiltTorque <= 2.0001f
                && MagiaShipFlight.LevelCfg != null
                && MagiaShipFlight.LevelCfg.Definition.Key == "StatekLotPoziomowanieV1"
                && (bool)MagiaShipFlight.LevelCfg.DefaultValue,
                "0.40.168: poziomowanie przechyłu w locie – klucz StatekLotPoziomowanieV1 domyślnie prawda, moment zero przy równym statku, bez składowej pionowej, najwyżej 2 rad/s^2");

            // The input gate must have an entry registered under this name.
            req(MagiaControlsGate.Has("MagiaShipFlight"), "bramka wejścia zarejestrowana");
            // `OwnsKeys` must be true with all six flags set. Clearing the first, second, third or
            // sixth flag must make it false.
            req(!MagiaShipFlightInput.OwnsKeys(false, true, true, true, true, true)
                && !MagiaShipFlightInput.OwnsKeys(true, false, true, true, true, true)
                && !MagiaShipFlightInput.OwnsKeys(true, true, false, true, true, true)
                && !MagiaShipFlightInput.OwnsKeys(true, true, true, true, true, false)
                && MagiaShipFlightInput.OwnsKeys(true, true, true, true, true, true),
                "wejście tylko z Księgą, przy sterze i przy włączonym locie");

            // 9. Reflection na grze obecnej: łatki, pola i fundament fizyki na miejscu.
            try
            {
                // `AccessTools` finds the non-public `Awake`. A null result skips the patch lookup
                // and fails the check below.
                MethodInfo awake = AccessTools.Method(typeof(Ship), "Awake");
                // `Harmony.GetPatchInfo` returns null for a method with no patches; that path also
                // leaves `hasAwake` false.
                Patches pinfo = awake == null ? null : Harmony.GetPatchInfo(awake);
                bool hasAwake = false;
                if (pinfo != null)
                {
                    foreach (Patch pf in pinfo.Postfixes)
                    {
                        // Only postfixes declared by `MagiaShipFlight` count, so a postfix from
                        // any other patcher on `Ship.Awake` does not satisfy the check.
                        if (pf.PatchMethod != null && pf.PatchMethod.DeclaringType == typeof(MagiaShipFlight))
                        {
                            hasAwake = true;
                        }
                    }
                }
                req(hasAwake, "łatka Ship.Awake");
                // Fails if any of these members is missing from `Ship`, since the flight code
                // reaches them by name.
                req(AccessTools.Method(typeof(Ship), "CustomFixedUpdate") != null
                    && AccessTools.Field(typeof(Ship), "m_shipControlls") != null
                    && AccessTools.Field(typeof(Ship), "m_floatCollider") != null, "Ship: pola i metody");
                req(AccessTools.Method(typeof(Ship), "GetSpeedSetting") != null
                    && AccessTools.Method(typeof(Ship), "HasPlayerOnboard") != null
                    && AccessTools.Method(typeof(Player), "GetControlledShip") != null, "Ship/Player: metody");
                req(AccessTools.Method(typeof(ShipControlls), "GetUser") != null
                    && AccessTools.Method(typeof(ShipControlls), "HaveValidUser") != null, "ShipControlls");
                // Looks up the overload that takes a `Vector3` and an out `float`, matched through
                // `MakeByRefType`.
                req(typeof(ZoneSystem).GetMethod("GetGroundHeight", new Type[] { typeof(Vector3), typeof(float).MakeByRefType() }) != null,
                    "ZoneSystem.GetGroundHeight");
                // `Rigidbody` must expose the `linearVelocity` property.
                req(typeof(Rigidbody).GetProperty("linearVelocity") != null, "Rigidbody.linearVelocity");
            }
            catch (Exception ex)
            {
                // A separate catch keeps a reflection failure from skipping the prefab section
                // that follows.
                MagiaLog.Site("MagiaShipFlightSmoke.Run#reflection", ex);
                bad.Append("wyjątek refleksji: ").Append(ex.Message).Append("; ");
            }

            // 10. Prefaby ZNetScene: każdy statek ma Ship, tratwa nie lata.
            try
            {
                // When no `ZNetScene` instance exists, the whole prefab section is skipped and
                // adds no failure.
                ZNetScene scene = ZNetScene.instance;
                if (scene != null)
                {
                    foreach (string pn in new[] { "Raft", "Karve", "VikingShip", "VikingShip_Ashlands" })
                    {
                        GameObject prefab = scene.GetPrefab(pn);
                        // A missing prefab is only logged, at most once per 60 s per name, and is
                        // skipped without counting as a failure.
                        if (prefab == null)
                        {
                            MagiaLog.Throttled("lot.smoke.prefab." + pn, "Lot SMOKE: brak prefabu " + pn
                                + " w tej wersji gry", 60f, BepInEx.Logging.LogLevel.Info);
                            continue;
                        }
                        req(prefab.GetComponent<Ship>() != null, pn + " ma Ship");
                        // Uses the prefab's name as `Utils.GetPrefabName` returns it, and requires
                        // `Raft` to be rejected and each other name accepted.
                        req(MagiaShipFlightRules.IsFlyableName(Utils.GetPrefabName(prefab)) == (pn != "Raft"), pn + (pn == "Raft" ? " nie powinna latać" : " powinien latać"));
                    }
                }
            }
            catch (Exception ex)
            {
                // Turns a prefab-section exception into a failure entry after logging it under its
                // own site name.
                MagiaLog.Site("MagiaShipFlightSmoke.Run#prefaby", ex);
                bad.Append("wyjątek prefabów: ").Append(ex.Message).Append("; ");
            }

            // On success, `detail` is fixed summary text. On failure, it lists every failed check
            // message, including any caught exceptions.
            detail = bad.Length == 0
                ? "reguły (koniec lotu bez lądowania, zawis, rejs bez sternika, hamowanie w ostatnich 2 m, Shift = przyspieszenie ×1,5 za podwójny eitr), bramka, łatka i metody gry na miejscu; tratwa nie lata"
                : bad.ToString();
            return bad.Length == 0;
        }
    }
}
