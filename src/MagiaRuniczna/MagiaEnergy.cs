/*
 * Provides the energy calls that rune magic uses. A scope number turns features on in steps: the
 * energy bar from 1, flow from 2 and burdens from 4. The scope is read from config in Bind and
 * read again in RefreshScope. Paying, refunding and checking always go to game eitr, on the given
 * player or the local one. Burdens are named holds that cost so much per second. BurdenHold
 * records a hold, stamps when it was last refreshed, sweeps holds that have gone stale, and steps
 * a shared grace state against the player's own flow to decide whether the calling form must end.
 * BurdenRelease, the sweep and CircleDue550 keep s_burdens, s_burdenSeen and s_spent in step, and
 * they settle or restart grace after a change. The test-flow switch goes to the server by RPC,
 * where the sender is checked for admin rights and the change is broadcast.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static partial class MagiaEnergy
    {
        /// <summary>
        /// Master switch for burdens. It counts only together with scope 4 or higher (see
        /// BurdenOn), and StartupLine also reports it.
        /// </summary>
        internal static ConfigEntry<bool> BurdenCfg;
        internal static ConfigEntry<float> BurdenGraceCfg;
        /// <summary>
        /// Holds the text of the last dumped burden line. Together with s_obcC, s_obcO and s_obcAt
        /// it keeps DumpBurden686 from logging the same state over and over.
        /// </summary>
        private static string s_obcLog;
        internal static ConfigEntry<int> ScopeCfg;

        /// <summary>
        /// Binds the two burden entries as admin-only. The grace length is limited to 0–60 seconds
        /// and defaults to 5.
        /// </summary>
        internal static void BindBurden(ConfigFile cfg)
        {
            BurdenCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "ObciazenieV1", true,
                new ConfigDescription("0.40.276: obciążenia. Gdy włączone (i EnergiaZakresV1 = 4 albo więcej), formy Ansuz (kruk, wilk, smok, wąż) nie zdejmują ciągłego kosztu z eitru, tylko zajmują przepływ Y: obciążenie = dzisiejszy koszt na sekundę (kruk 5, z Shift, wodą i górami jak dotąd; wilk 2 w biegu; smok 3; wąż jak kruk). Wejście w formę nadal kosztuje eitr. Gdy obciążenie przekracza przepływ, po łasce forma się kończy. Domyślnie włączone od 0.40.441 (administrator może wyłączyć; wartość zapisana już w pliku konfiguracji zostaje).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            BurdenGraceCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "ObciazenieLaskaSekundyV1", 5f,
                new ConfigDescription("0.40.276: łaska w sekundach: tyle trwa forma, gdy obciążenie przekracza przepływ, zanim się rozpadnie (od najnowszego wpisu). Domyślnie 5 (propozycja, do potwierdzenia). 0 = bez zwłoki. Działa dopiero przy EnergiaZakresV1 = 4 i ObciazenieV1 = prawda.",
                    new AcceptableValueRange<float>(0f, 60f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Reads as off before BindBurden has run (the entry is still null), and also at any scope
        /// below 4.
        /// </summary>
        internal static bool BurdenOn
        {
            get { return s_scope >= 4 && BurdenCfg != null && BurdenCfg.Value; }
        }

        /// <summary>
        /// Forms call this every tick with their id and their current cost per second. It returns
        /// true when that form must end now. When burdens are off or the id is null, nothing is
        /// recorded and the result is false.
        /// </summary>
        internal static bool BurdenHold(string id, float ratePerSec)
        {
            if (!BurdenOn || id == null)
            {
                return false;
            }
            float now = Time.time;
            // A NaN rate is stored as 0, so one bad cost cannot poison the burden total.
            s_burdens.Set(id, float.IsNaN(ratePerSec) ? 0 : ratePerSec, GraceMode.Decay);
            // This time stamp is what BurdenSweep checks, so a form that stops calling in is
            // dropped once MagiaEnergyBurdenRules.Stale says its stamp is old.
            s_burdenSeen[id] = now;
            // With a single entry, that entry is the one just stamped with now, so the sweep is
            // skipped.
            if (s_burdenSeen.Count > 1)
            {
                BurdenSweep();
            }
            // The player's own share of flow (FlowY scaled by MagiaEnergyPower.Scale) is the
            // budget that the grace state and victim choice compare against the total.
            float mine = FlowYMine;
            // The grace length falls back to 5 seconds when the config is not bound.
            BurdenPhase phase = s_burdenGrace.Step(now, mine, s_burdens.Total,
                BurdenGraceCfg != null ? BurdenGraceCfg.Value : 5f);

            // Under the 550 rules, one form ends per grace period. An Ok phase empties s_spent
            // and ends nothing. Entries already picked keep answering true on every call until
            // released.
            if (Keep550Rules.On)
            {
                if (phase == BurdenPhase.Ok)
                {
                    s_spent.Clear();
                    return false;
                }
                if (s_spent.Contains(id))
                {
                    return true;
                }
                // Only in the Decay phase, and only for the single id that NextVictim550 picks
                // from the entries not yet spent, does the form end. Every other caller gets false
                // on this call.
                if (phase != BurdenPhase.Decay || s_burdens.NextVictim550(mine, s_spent) != id)
                {
                    return false;
                }
                // The victim is marked as spent and grace restarts from now, so the next form can
                // only be picked after a further full grace period of overload.
                s_spent.Add(id);
                s_burdenGrace.Restart550(now, mine, s_burdens.Total);
                MagiaAnsuzPenalty553.OnFormOverload(id);
                return true;
            }

            // Without those rules, each caller asks IsVictim for itself in the Decay phase. The
            // overload penalty fires on every call that returns true.
            bool dec = phase == BurdenPhase.Decay && s_burdens.IsVictim(id, mine);
            if (dec)
            {
                MagiaAnsuzPenalty553.OnFormOverload(id);
            }
            return dec;
        }

        /// <summary>
        /// Null ids and unknown ids return early, so grace is only settled when something was
        /// really held. The id is removed from all three collections, then grace is settled against
        /// the new total and count.
        /// </summary>
        internal static void BurdenRelease(string id)
        {
            if (id == null || !s_burdens.Has(id))
            {
                return;
            }
            s_burdens.Remove(id);
            s_burdenSeen.Remove(id);
            s_spent.Remove(id);
            s_burdenGrace.Settle(Time.time, FlowYMine, s_burdens.Total, s_burdens.Count);
        }

        /// <summary>
        /// Circle upkeep asks here whether a circle should be dropped under the 550 rules. It
        /// returns false unless circle upkeep is held and AnyDecay(s_spent) is false. It steps the
        /// same grace state as BurdenHold, and a true result restarts grace just as picking a form
        /// victim does.
        /// </summary>
        internal static bool CircleDue550()
        {
            if (!Keep550Rules.On || !BurdenOn || !s_burdens.Has("utrzymanie:kregi")
                || s_burdens.AnyDecay(s_spent))
            {
                return false;
            }
            float now = Time.time;
            float mine = FlowYMine;
            BurdenPhase phase = s_burdenGrace.Step(now, mine, s_burdens.Total,
                BurdenGraceCfg != null ? BurdenGraceCfg.Value : 5f);
            // The Ok phase clears s_spent here as well, so both paths reset the same set.
            if (phase == BurdenPhase.Ok)
            {
                s_spent.Clear();
            }
            if (phase != BurdenPhase.Decay)
            {
                return false;
            }
            s_burdenGrace.Restart550(now, mine, s_burdens.Total);
            return true;
        }

        /// <summary>
        /// Logs one info line with the circle and object counts and rates, the burden total and a
        /// dump of each entry. Exceptions are logged and swallowed, so a caller in a game loop
        /// never sees them.
        /// </summary>
        internal static void DumpBurden686(int circles, int objects, float rateC, float rateO)
        {
            try
            {
                float now = Time.unscaledTime;
                // Same counts within 30 s of unscaled time are skipped. For example, counts logged
                // at t=100 and repeated at t=120 are skipped, while at t=131 the line is rebuilt.
                // The now >= s_obcAt test stops a backwards clock from muting the log.
                if (circles == s_obcC && objects == s_obcO && now - s_obcAt < 30f && now >= s_obcAt)
                {
                    return;
                }

                System.Text.StringBuilder sb = new System.Text.StringBuilder(192);
                sb.Append("[686-obc] kregi=").Append(circles)
                  .Append("(").Append(rateC.ToString("0.##")).Append(")")
                  .Append(" obiekty=").Append(objects)
                  .Append("(").Append(rateO.ToString("0.##")).Append(")")
                  .Append(" total=").Append(s_burdens.Total.ToString("0.##"))
                  .Append(" |");
                s_burdens.AppendDump(sb);
                string line = sb.ToString();
                // Identical text is not logged again. Because s_obcAt is not moved in that case,
                // every later call rebuilds the string until something changes.
                if (line == s_obcLog)
                {
                    return;
                }
                s_obcLog = line;
                s_obcC = circles;
                s_obcO = objects;
                s_obcAt = now;
                MagiaRunicznaPlugin.Log?.LogInfo(line);
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaEnergy.DumpBurden686", e);
            }
        }

        /// <summary>
        /// FlowFree and FlowGrant call this, so stale holds never count against free flow.
        /// </summary>
        private static void BurdenSweepIfAny()
        {
            if (s_burdenSeen.Count > 0)
            {
                BurdenSweep();
            }
        }

        /// <summary>
        /// Uses two passes with s_burdenTmp because removing from s_burdenSeen while enumerating it
        /// would throw. The temp list is kept between calls and cleared at the start. Grace is
        /// settled only if something was actually removed.
        /// </summary>
        private static void BurdenSweep()
        {
            float now = Time.time;
            s_burdenTmp.Clear();
            foreach (KeyValuePair<string, float> seen in s_burdenSeen)
            {
                if (MagiaEnergyBurdenRules.Stale(now, seen.Value))
                {
                    s_burdenTmp.Add(seen.Key);
                }
            }
            for (int i = 0; i < s_burdenTmp.Count; i++)
            {
                s_burdens.Remove(s_burdenTmp[i]);
                s_burdenSeen.Remove(s_burdenTmp[i]);
                s_spent.Remove(s_burdenTmp[i]);
            }
            if (s_burdenTmp.Count > 0)
            {
                s_burdenGrace.Settle(now, FlowYMine, s_burdens.Total, s_burdens.Count);
            }
        }

        /// <summary>
        /// This one grace timer is shared by BurdenHold, CircleDue550, BurdenRelease and
        /// BurdenSweep.
        /// </summary>
        private static readonly BurdenGraceState s_burdenGrace = new BurdenGraceState();
        private static readonly Dictionary<string, float> s_burdenSeen = new Dictionary<string, float>();
        private static readonly List<string> s_burdenTmp = new List<string>();
        /// <summary>
        /// Ids already ended during the current overload under the 550 rules. It is cleared when a
        /// grace step returns Ok, and an id leaves it when it is released or swept.
        /// </summary>
        private static readonly HashSet<string> s_spent = new HashSet<string>();
        /// <summary>
        /// These sentinels (-1 counts, time -1000) make sure the first DumpBurden686 call always
        /// logs.
        /// </summary>
        private static int s_obcC = -1;
        private static int s_obcO = -1;
        private static float s_obcAt = -1000f;

        /// <summary>
        /// Stays 0 (plain game eitr) until Bind or RefreshScope sets it.
        /// </summary>
        private static int s_scope = 0;
        private static readonly EnergyBurdens s_burdens = new EnergyBurdens();
        internal const string RpcTestFlowOn = "MR_PrzeplywTestWlacz";
        /// <summary>
        /// Remembers the ZRoutedRpc instance the handler was registered on. The comparison is by
        /// reference.
        /// </summary>
        private static object s_testFlowRpc;
        internal static int Scope
        {
            get { return s_scope; }
        }

        /// <summary>
        /// True only at scope 0. Scope 1 still pays with eitr but also shows the bar.
        /// </summary>
        internal static bool IsEitr
        {
            get { return s_scope == 0; }
        }

        internal static bool BarOn
        {
            get { return s_scope >= 1; }
        }

        /// <summary>
        /// The config value is normalised and then mapped to an effective scope. When normalising
        /// rejects the value, range54 is set and the warning is logged once under a fixed key. The
        /// scope is chosen here at bind time, and RefreshScope repeats the same steps without the
        /// warning.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            ScopeCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)",
                "EnergiaZakresV1", 6,
                new ConfigDescription("0.40.524: wartości 2, 3 i 4 działają jak 5 (pełny przepływ: wszystkie runy płacą z przepływu, także Ansuz); 0 i 1 = eitr gry; 6 = jak 5 plus ZdejmijModyEitruV1. 0.40.502: domyślnie 6 = pełny przepływ Y (to samo co przycisk Moc → Juga); 0 = eitr gry zostaje jako opcja; wartość zapisana już w pliku się nie zmienia. 0.40.189: zakres energii run (0 do 6). 0 = dzisiejszy eitr gry (1 Y = 1 eitr, bez żadnej zmiany w grze). Od 0.40.224: 1 = dodatkowo pasek Y obok paska eitru gry (tylko wskaźnik, nic nie płaci, wartość = dzisiejszy eitr). Od 0.40.225: 2 = dodatkowo liczony przepływ Y (jeszcze nic z niego nie płaci). Od 0.40.237: 3 = dodatkowo nasycanie. Od 0.40.276: 4 = dodatkowo obciążenia (klucz ObciazenieV1: formy Ansuz zajmują przepływ). Od 0.40.586 runy nie mają poziomów (odblokowana = pełna moc w każdym zakresie). Zakres 6 jeszcze nie istnieje: jest odrzucany z wpisem w dzienniku i zostaje 0. Zakres jest wybierany raz przy starcie gry.",
                    new AcceptableValueRange<int>(0, 6),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));

            bool range54;
            s_scope = MagiaEnergyRules.EffectiveScope(
                MagiaEnergyRules.NormalizeScope(ScopeCfg.Value, out range54));
            // From scope 2 upward, the chronicle records costs in the flow unit, and below that in
            // eitr.
            MagiaChronicle.RememberCostUnit(s_scope >= 2 ? "flow" : "eitr");
            if (range54)
            {
                MagiaLog.Once("energia.zakres.odrzucony", "Energia: zakres " + ScopeCfg.Value.ToString()
                    + " w kluczu EnergiaZakresV1 jest odrzucony (na razie dozwolone 0 = dzisiejszy eitr, 1 = pasek Y, 2 = przepływ Y, 3 = nasycanie, 4 = obciążenia, 5 = poziom wirtualny); używam zakresu 0",
                    LogLevel.Warning);
            }
        }

        /// <summary>
        /// Available and Capacity read the local player's game eitr, which is 0 without a player.
        /// Burden and FormBurden read the holds whatever the scope.
        /// </summary>
        internal static float Available { get { return EitrAvailable(); } }
        internal static float Capacity { get { return EitrCapacity(); } }
        internal static float Flow { get { return EitrFlow(); } }
        internal static float Burden { get { return s_burdens.Total; } }
        /// <summary>
        /// Sums only the holds whose id starts with "forma:".
        /// </summary>
        internal static float FormBurden { get { return s_burdens.RateOfPrefix("forma:"); } }
        /// <summary>
        /// Net combines the current flow with the burden total through MagiaEnergyRules.Net.
        /// </summary>
        internal static float Net { get { return MagiaEnergyRules.Net(Flow, Burden); } }
        internal static float Rate() { return EitrRate(); }
        internal static float Scale { get { return EitrScale(); } }

        // Sam odczyt dostępnego eitru bez płacenia.
        internal static float Peek(Player p)
        {
            return p == null ? 0f : p.GetEitr();
        }

        /// <summary>
        /// True from scope 2, the same condition as FlowOn.
        /// </summary>
        internal static bool UsesFlowUnits()
        {
            try
            {
                return s_scope >= 2;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaEnergy.UsesFlowUnits", e);
                return false;
            }
        }

        /// <summary>
        /// Passes a null stat, so no rune statistic is recorded.
        /// </summary>
        internal static float Take(Player p, float want, EnergyUse why)
        {
            return Take(p, want, why, null);
        }

        /// <summary>
        /// Returns what was taken. That is 0 with no player or when CanTake refuses; otherwise it
        /// is the whole amount asked for, never a part of it.
        /// </summary>
        internal static float Take(Player p, float want, EnergyUse why, MagiaRuneId? stat)
        {
            if (p == null)
            {
                return 0f;
            }
            return EitrTake(p, want, stat);
        }

        internal static bool Have(float y) { return EitrHave(y); }

        internal static float Cap(Player p)
        {
            return EitrCap(p);
        }

        /// <summary>
        /// Have passes the amount through MagiaEnergyRules.HaveArg before checking. HaveRaw checks
        /// the amount exactly as given.
        /// </summary>
        internal static bool Have(Player p, float real)
        {
            return EitrHave(p, MagiaEnergyRules.HaveArg(real));
        }

        internal static bool HaveRaw(Player p, float amount)
        {
            return EitrHave(p, amount);
        }

        internal static void Pay(Player p, float y, EnergyUse use)
        {
            EitrPay(p, y);
        }

        internal static void GainRaw(Player p, float y)
        {
            EitrGainRaw(p, y);
        }

        /// <summary>
        /// The amount put back is decided by FlowRefundRules.Amount, given whether flow refund mode
        /// is on. The result then goes through MagiaEitrCap.Allow and AddEitr.
        /// </summary>
        internal static void RefundFor(Player p, float y, RefundKind kind)
        {
            EitrRefundFor(p, FlowRefundRules.Amount(y, kind, FlowRefundOn));
        }

        /// <summary>
        /// Needs scope 2 or higher and the config set to true. It reads as off before
        /// BindFlowRefund has run.
        /// </summary>
        internal static bool FlowRefundOn
        {
            get { return s_scope >= 2 && FlowRefundCfg != null && FlowRefundCfg.Value; }
        }

        internal static ConfigEntry<bool> FlowRefundCfg;

        /// <summary>
        /// Binds the admin-only switch that RefundFor consults through FlowRefundOn.
        /// </summary>
        internal static void BindFlowRefund(ConfigFile cfg)
        {
            FlowRefundCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "ZwrotPoWlewieZPrzeplywuV1", true,
                new ConfigDescription("0.40.455: zwrot po wlewie z przepływu nie tworzy eitru gry. Gdy włączone (i EnergiaZakresV1 ≥ 2, czyli wlew do Gebo, słupa i ołtarza płaci przepływem), zerwanie lub wygaśnięcie kręgu Gebo, zdjęcie runy ze słupa oraz rozbiórka słupa i ołtarza NIE oddają eitru gry (zapas się rozprasza), a Dawca Gebo nie oddaje zapasu do eitru. Wyłączone: zwrot jak dotąd. Domyślnie włączone; na istniejącym pliku konfiguracji zostaje wartość z pliku. Zmiana wymaga ponownego wczytania świata.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Combines the player's eitr, the game eitr rate, a base cost and a cost per charge in
        /// MagiaEnergyRules.Afford. The overload at 332 does the same with the local player.
        /// </summary>
        internal static float Afford(Player p, float baseY, float perCharge)
        {
            return MagiaEnergyRules.Afford(EitrAvailable(p), EitrScale(), baseY, perCharge);
        }

        /// <summary>
        /// A cost of zero or less succeeds without touching eitr. The check uses y times EitrScale,
        /// while the spend passes y itself.
        /// </summary>
        internal static bool Spend(float y, EnergyUse use)
        {
            if (y <= 0f) return true;
            if (!EitrHave(y * EitrScale())) return false;
            EitrSpend(y);
            return true;
        }

        internal static float Afford(float baseY, float perCharge)
        {
            return MagiaEnergyRules.Afford(EitrAvailable(), EitrScale(), baseY, perCharge);
        }

        /// <summary>
        /// Uses a new state on every call, so WasFull never carries over from one call to the next.
        /// </summary>
        internal static float Drain(float ratePerSec, float dt, EnergyUse use)
        {
            var state = new EnergyDrainState();
            return Drain(ratePerSec, dt, use, state, 0f);
        }

        /// <summary>
        /// WasFull goes round through the caller's state so MagiaEnergyRules.Drain can tell one
        /// frame from the next. The rules return the full result and the amount to take, and only a
        /// positive amount is spent from the local player.
        /// </summary>
        internal static float Drain(float ratePerSec, float dt, EnergyUse use, EnergyDrainState state, float resumeSeconds)
        {
            bool wasFull = state != null && state.WasFull;
            float take;
            float full = MagiaEnergyRules.Drain(ratePerSec, dt, EitrScale(), EitrAvailable(), resumeSeconds,
                ref wasFull, out take);
            if (state != null)
            {
                state.WasFull = wasFull;
            }
            if (take > 0f)
            {
                EitrSpend(take);
            }
            return full;
        }

        /// <summary>
        /// Amounts of zero or less are ignored. Otherwise the amount goes to the local player
        /// through EitrAdd, the same as Grant.
        /// </summary>
        internal static void Refund(float y, RefundKind kind)
        {
            if (y > 0f)
            {
                EitrAdd(y);
            }
        }

        internal static void Grant(float y, GrantKind kind)
        {
            if (y > 0f)
            {
                EitrAdd(y);
            }
        }

        /// <summary>
        /// Returns a new EnergyLoad built with the threshold only.
        /// </summary>
        internal static EnergyLoad BeginLoad(EnergyUse use, float threshold)
        {
            return new EnergyLoad(threshold);
        }

        /// <summary>
        /// Writes to s_burdens without stamping s_burdenSeen, so BurdenSweep never drops these
        /// holds. Release does not settle grace either.
        /// </summary>
        internal static void Hold(string id, float ratePerSec, GraceMode grace)
        {
            s_burdens.Set(id, ratePerSec, grace);
        }

        internal static void Release(string id)
        {
            s_burdens.Remove(id);
        }

        private static float EitrAvailable()
        {
            Player p = Player.m_localPlayer;
            return p != null ? p.GetEitr() : 0f;
        }

        private static float EitrCapacity()
        {
            Player p = Player.m_localPlayer;
            return p != null ? p.GetMaxEitr() : 0f;
        }

        private static float EitrFlow()
        {
            return MagiaEitrProgress.Regen();
        }

        private static float EitrRate()
        {
            return Game.m_eitrRate;
        }

        /// <summary>
        /// The game's eitr rate, clamped at 0 so a negative rate cannot flip checks. It returns 1
        /// if reading the rate throws.
        /// </summary>
        private static float EitrScale()
        {
            try
            {
                float rate = Mathf.Max(0f, EitrRate());
                return rate;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaEnergy.EitrScale", e);
                return 1f;
            }
        }

        private static float EitrAvailable(Player p)
        {
            return p.GetEitr();
        }

        private static float EitrCap(Player p)
        {
            return p != null ? p.GetMaxEitr() : 0f;
        }

        private static bool EitrHave(Player p, float arg)
        {
            return p.HaveEitr(arg);
        }

        private static void EitrPay(Player p, float y)
        {
            p.UseEitr(y);
        }

        private static void EitrGainRaw(Player p, float y)
        {
            p.AddEitr(y);
        }

        /// <summary>
        /// Calls MagiaEitrCap.Allow with the amount before AddEitr, in the same order as EitrAdd.
        /// </summary>
        private static void EitrRefundFor(Player p, float y)
        {
            MagiaEitrCap.Allow(y);
            p.AddEitr(y);
        }

        private static bool EitrHave(float y)
        {
            Player p = Player.m_localPlayer;
            return p != null && p.HaveEitr(MagiaEnergyRules.HaveArg(y));
        }

        /// <summary>
        /// All or nothing. The rune statistic, when given, is updated only after the eitr has been
        /// used.
        /// </summary>
        private static float EitrTake(Player p, float want, MagiaRuneId? stat)
        {
            if (!MagiaEnergyRules.CanTake(p.GetEitr(), want, EitrScale()))
            {
                return 0f;
            }
            p.UseEitr(want);
            if (stat.HasValue)
            {
                MagiaRuneStats.AddEitr(stat.Value, want);
            }
            return want;
        }

        private static void EitrSpend(float y)
        {
            Player p = Player.m_localPlayer;
            if (p != null)
            {
                p.UseEitr(y);
            }
        }

        /// <summary>
        /// Does nothing when there is no local player.
        /// </summary>
        private static void EitrAdd(float y)
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                return;
            }
            MagiaEitrCap.Allow(y);
            p.AddEitr(y);
        }

        internal static bool FlowOn
        {
            get { return s_scope >= 2; }
        }

        /// <summary>
        /// Treats an unbound entry as on. Only an explicit false turns the test floor off.
        /// </summary>
        internal static bool TestFlowOn
        {
            get { return FlowTestOnCfg == null || FlowTestOnCfg.Value; }
        }

        /// <summary>
        /// Registers the handler once per ZRoutedRpc instance. When a different instance appears,
        /// the reference check fails and it registers again.
        /// </summary>
        internal static void EnsureTestFlowRpc()
        {
            if (ZRoutedRpc.instance == null || s_testFlowRpc == ZRoutedRpc.instance)
            {
                return;
            }

            ZRoutedRpc.instance.Register<bool>(RpcTestFlowOn, OnTestFlowOnRpc);
            s_testFlowRpc = ZRoutedRpc.instance;
        }

        /// <summary>
        /// On the server the change is applied at once, with the server's own session id. A client
        /// sends the request to the server peer instead. Nothing happens when
        /// MagiaEnergyPower.CanSwitch is false, when the entry is unbound, or when there is no
        /// server peer or RPC.
        /// </summary>
        internal static void RequestTestFlowOn(bool on)
        {
            try
            {
                EnsureTestFlowRpc();
                if (!MagiaEnergyPower.CanSwitch || FlowTestOnCfg == null)
                {
                    return;
                }
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    ApplyTestFlowOn(on, ZDOMan.GetSessionID());
                    return;
                }
                ZNetPeer host = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                if (host == null || ZRoutedRpc.instance == null)
                {
                    return;
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(host.m_uid, RpcTestFlowOn, on);
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaEnergy.RequestTestFlowOn", e);
            }
        }

        /// <summary>
        /// Runs only on the server. Senders that are not admins are logged and ignored.
        /// </summary>
        private static void OnTestFlowOnRpc(long sender, bool on)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer())
                {
                    return;
                }
                if (!TestFlowSenderAdmin(sender))
                {
                    MagiaRunicznaPlugin.Log?.LogInfo("0.40.624: odrzucono PrzeplywTestWlaczonyV1"
                        + " od peer " + sender + " (nie administrator)");
                    return;
                }
                ApplyTestFlowOn(on, sender);
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaEnergy.OnTestFlowOnRpc", e);
            }
        }

        /// <summary>
        /// Returns early when the value is unchanged, so the config is broadcast and the change is
        /// logged only on a real switch.
        /// </summary>
        private static void ApplyTestFlowOn(bool on, long who)
        {
            if (FlowTestOnCfg == null)
            {
                return;
            }
            if (FlowTestOnCfg.Value == on)
            {
                return;
            }
            FlowTestOnCfg.Value = on;
            MagiaEnergyPower.Broadcast(FlowTestOnCfg.ConfigFile);
            MagiaRunicznaPlugin.Log?.LogInfo("0.40.624: PrzeplywTestWlaczonyV1 = " + (on ? "WŁĄCZONY" : "WYŁĄCZONY") + " (peer " + who + ")");
        }

        /// <summary>
        /// A sender equal to our own session id is the local host. It counts as admin when
        /// MagiaEnergyPower.IsAdmin is true, or when the server is not dedicated. A remote peer
        /// counts only if its socket host name is on the ZNet admin list. Any exception answers
        /// false.
        /// </summary>
        internal static bool TestFlowSenderAdmin(long sender)
        {
            try
            {
                if (ZNet.instance == null)
                {
                    return false;
                }
                if (sender == ZDOMan.GetSessionID())
                {
                    return MagiaEnergyPower.IsAdmin || !ZNet.instance.IsDedicated();
                }
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                return peer != null && peer.m_socket != null
                    && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaEnergy.TestFlowSenderAdmin", e);
                return false;
            }
        }

        /// <summary>
        /// Returns 0 unless flow is on and there is a local player with a status effect manager.
        /// The bed and mushroom bonuses are always added. The brew amount is added only while its
        /// status effect is present.
        /// </summary>
        internal static float PotionFlowBoost()
        {
            if (!FlowOn)
            {
                return 0f;
            }
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null)
                {
                    return 0f;
                }
                SEMan m = p.GetSEMan();
                if (m == null)
                {
                    return 0f;
                }
                float sen = MagiaLozko4156Sen.Bonus();
                float grzyb = MagiaKraina4192Grzyb.FlowNow(m);
                float extra = sen + grzyb;
                if (m.GetStatusEffect(MagiaWywarPrzeplywu944.SeHash) == null)
                {
                    return extra;
                }
                return MagiaWywarPrzeplywu944.AmountNow() + extra;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaEnergy.PotionFlowBoost", e);
                return 0f;
            }
        }
    }
}
