/*
 * Charges a player's flow for the circles and Raidho/Pertho objects they own, for a held Isaz beam
 * and for the Eihwaz step, and binds the admin-only settings that tune these loads. Tick drives
 * it: it keeps the RPC pair registered and, every two seconds, counts the local player's circles
 * and objects and hands them to Apply, which holds or releases one named load per kind in
 * MagiaEnergy. The server counts from its own circle index, while a guest asks the server by RPC
 * and uses its own count when no answer is fresh. TickDrop550 removes the newest own circle when
 * MagiaEnergy says one is due, then waits for OnFlowDeleteResult.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaCircleUpkeep
    {
        internal static ConfigEntry<bool> OnCfg;
        /// <summary>
        /// Bound in Bind. Members that read these fall back to the same defaults while they are
        /// still null, so they also work before Bind has run.
        /// </summary>
        internal static ConfigEntry<float> RateCfg, LifeCfg, FormCfg, FormCfgV1, IsazCfg, GrowCfg, GrowShiftCfg, Grow549Cfg, GrowShift549Cfg;
        internal static ConfigEntry<bool> LifeMigratedCfg;
        internal static ConfigEntry<bool> Rules549Cfg, Keep550Cfg, Keep551Cfg;
        /// <summary>
        /// Request and answer RPC names: the guest sends RpcReq and the server answers with RpcAns,
        /// so both sides must use the same pair.
        /// </summary>
        private const string RpcReq = "MR_UtrzymanieProsba", RpcAns = "MR_UtrzymanieOdp";
        /// <summary>
        /// Seconds. Every spaces the counts in Tick, ReplyFresh is how old a server answer may be
        /// before it is ignored, and SrvEvery spaces the rebuilds of each count map.
        /// </summary>
        private const float Every = 2f, ReplyFresh = 8f, SrvEvery = 5f;
        /// <summary>
        /// ZRoutedRpc instance the handlers were last registered on. A different instance means a
        /// new session, and EnsureRpc registers again.
        /// </summary>
        private static ZRoutedRpc s_reg;
        /// <summary>
        /// The starting value of -100 makes the first time checks treat the data as stale.
        /// </summary>
        private static float s_lastReply = -100f, s_next, s_srvAt = -100f, s_askPause;
        /// <summary>
        /// s_unanswered counts requests sent since the last answer. Ask pauses after three of them.
        /// </summary>
        private static int s_srvCircles, s_srvObjects, s_unanswered;
        internal static int EihwazLevel { get; private set; }
        /// <summary>
        /// -1 means no value. Apply adds the guest suffix to its log only when s_dbgLocal is 0 or
        /// more.
        /// </summary>
        private static int s_dbgSrv = -1, s_dbgLocal = -1; // diagnostyka gościa 0.40.549: srv = odpowiedź serwera, local = własny odczyt

        /// <summary>
        /// Binds every entry under one section. Each migration step is wrapped so that a failure is
        /// logged and binding continues.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            const string S = "11 - Eitr z run (synchronizowane z serwera)";
            ConfigurationManagerAttributes admin = new ConfigurationManagerAttributes { IsAdminOnly = true };
            OnCfg = cfg.Bind(S, "ObciazenieKregowV1", true, new ConfigDescription("0.40.502: utrzymanie z przepływu (tylko zakres przepływu, EnergiaZakresV1 = 5 albo 6, i ObciazenieV1). Każdy aktywny krąg (Kenaz, Tiwaz, Berkano, Jeran, Fehu, Wunjo, Othala, Laguz, Ingwaz, Dagaz, Gebo) oraz każda kotwica Raidho i znak Pertho zajmuje stałe obciążenie przepływu gracza, który go postawił (ObciazenieKraguYnaSekundeV1). Krąg żyje najwyżej MaksCzasKraguPrzeplywSekundyV1 sekund. Krąg w Słupie runicznym płaci z puli słupa i stoi bez końca. Przemiana Ansuz: ObciazeniePrzemianyYnaMinuteV2. Wyłączone = jak w 0.40.501.", null, admin));
            RateCfg = cfg.Bind(S, "ObciazenieKraguYnaSekundeV1", 0.5f, new ConfigDescription("0.40.502: ile Y/s przepływu zajmuje jeden aktywny krąg albo obiekt Raidho/Pertho (sumuje się). Domyślnie 0,5. 0 = bez obciążenia.", new AcceptableValueRange<float>(0f, 20f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            LifeCfg = cfg.Bind(S, "MaksCzasKraguPrzeplywSekundyV1", 480f, new ConfigDescription("0.40.502 / 0.40.688: w zakresie przepływu krąg żyje najwyżej tyle sekund od postawienia (domyślnie 480 = 8 minut; 0.40.568–687 było 900), potem gaśnie. Krąg w Słupie runicznym bez limitu. W zakresie eitr nadal MaksCzasIstnieniaSekundyV2.", new AcceptableValueRange<float>(60f, 7200f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            LifeMigratedCfg = cfg.Bind(S, "MaksCzasKraguMigracja688V1", false, new ConfigDescription("0.40.688: znacznik jednorazowej migracji MaksCzasKraguPrzeplywSekundyV1 (stara domyślna 900 → 480). Nie zmieniaj ręcznie.", null, new ConfigurationManagerAttributes { IsAdminOnly = true, Browsable = false }));
            // 0.40.688: migracja jednorazowa – zapisana stara domyślna 900 → 480.
            try
            {
                // Runs once. The flag is set whether or not the value changed, so a lifetime set
                // by hand later is left alone. If LifeMigrate throws, the flag stays false and the
                // check repeats on the next Bind.
                if (!LifeMigratedCfg.Value)
                {
                    float life = CircleUpkeepRules.LifeMigrate(LifeCfg.Value, false);
                    if (life != LifeCfg.Value)
                    {
                        LifeCfg.Value = life;
                        MagiaRunicznaPlugin.Log?.LogInfo("0.40.688: czas życia kręgu 900 → 480 s (8 min)");
                    }
                    LifeMigratedCfg.Value = true;
                }
            }
            catch (Exception migErr) { MagiaLog.Site("MagiaCircleUpkeep.LifeMigrate688", migErr); }
            FormCfg = cfg.Bind(S, "ObciazeniePrzemianyYnaMinuteV2", 1.5f, new ConfigDescription("NIEUŻYWANY od 0.40.523 (zastąpiony przez ObciazeniePrzemianyWzrostYnaMinuteV1 i ...ShiftYnaMinuteV1). 0.40.516: przemiana Ansuz – za każdą pełną minutę w innej postaci obciążenie przepływu rośnie o tyle Y/s (domyślnie 1,5: pierwsza minuta 0, po minucie 1,5, po dwóch 3…; zastępuje ObciazeniePrzemianyYnaMinuteV1, gdzie domyślnie było 1), znika po powrocie do ludzkiej postaci. Gdy wolny przepływ nie wystarcza, forma kończy się jak przy braku przepływu. 0 = bez tej opłaty.", new AcceptableValueRange<float>(0f, 20f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            FormCfgV1 = cfg.Bind(S, "ObciazeniePrzemianyYnaMinuteV1", 1f, new ConfigDescription("0.40.502–0.40.515: dawna stawka przemiany (domyślnie 1). Od 0.40.516 czytany jest ObciazeniePrzemianyYnaMinuteV2; wartość tu inna niż 1 przechodzi raz do V2, o ile V2 jest jeszcze domyślne.", new AcceptableValueRange<float>(0f, 20f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // This step has no flag and runs on every Bind. It needs FormCfgV1 and FormCfg to be
            // bound before it.
            try
            {
                float form = CircleUpkeepRules.FormMigrate(FormCfgV1.Value, FormCfg.Value);
                if (form != FormCfg.Value)
                {
                    FormCfg.Value = form;
                    MagiaRunicznaPlugin.Log?.LogInfo("0.40.516: stawka przemiany przeniesiona z V1: " + form.ToString("0.##") + " Y/s na minutę");
                }
            }
            catch (Exception migErr) { MagiaLog.Site("MagiaCircleUpkeep.FormMigrate", migErr); }
            GrowCfg = cfg.Bind(S, "ObciazeniePrzemianyWzrostYnaMinuteV1", 0.5f, new ConfigDescription("0.40.523 (Telnoza): przemiana Ansuz – obciążenie przepływu formy (wilk/troll 2 Y/s, kruk/wąż/smok/inne 3 Y/s) rośnie płynnie o tyle Y/s na minutę w postaci (domyślnie 0,5); zeruje się po powrocie do ludzkiej postaci. Zastępuje ObciazeniePrzemianyYnaMinuteV2 (+1,5 za pełną minutę) i wzrost Shift kruka co 20 s. 0 = bez wzrostu.", new AcceptableValueRange<float>(0f, 20f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            GrowShiftCfg = cfg.Bind(S, "ObciazeniePrzemianyWzrostShiftYnaMinuteV1", 1f, new ConfigDescription("0.40.523 (Telnoza): jak ObciazeniePrzemianyWzrostYnaMinuteV1, ale gdy trzymasz Shift (domyślnie 1 Y/s na minutę). Shift sam nic nie kosztuje – tylko przyspiesza wzrost.", new AcceptableValueRange<float>(0f, 20f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Rules549Cfg = cfg.Bind(S, "ObciazenieFormIBindrun549V1", true, new ConfigDescription("0.40.549 (Telnoza): tryb przepływu – formy Ansuz (wszystkie) nie mają stałego obciążenia: przemiana płaci jednorazowy koszt wejścia, obciążenie startuje od 0 i rośnie jak w ObciazeniePrzemianyWzrost* (więź Eihwaz ×0,7 dotyczy wzrostu); przemiana wymaga co najmniej 1 Y/s wolnego przepływu (inaczej odmowa bez pobierania energii); po użyciu bindruny (Pożoga, Brama Nieba, Spokojne Niebo, Korzenie Starca, Mgielny Całun) stałe obciążenie 2 Y/s przez 5 minut – ponowne użycie tej samej odświeża 5 minut, różne się sumują, Świetlisty Emblemat bez obciążenia. Fałsz = jak w 0.40.548.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Each switch is copied into a static flag of the code that reads it: once now and
            // again on every change. That code never reads the config entry itself.
            Rules549Cfg.SettingChanged += (s, e) => { AnsuzFlowFormRules.Rules549 = Rules549Cfg.Value; };
            AnsuzFlowFormRules.Rules549 = Rules549Cfg.Value;
            Grow549Cfg = cfg.Bind(S, "ObciazeniePrzemianyWzrostYnaMinuteV2", 1f, new ConfigDescription("0.40.549 (Telnoza 18:40): przy ObciazenieFormIBindrun549V1 – obciążenie formy Ansuz startuje od 0 i rośnie płynnie o tyle Y/s na minutę w postaci (domyślnie 1); zeruje się po powrocie do ludzkiej postaci; więź Eihwaz ×0,7. Przy wyłączonym kluczu 549 działa ObciazeniePrzemianyWzrostYnaMinuteV1.", new AcceptableValueRange<float>(0f, 20f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            GrowShift549Cfg = cfg.Bind(S, "ObciazeniePrzemianyWzrostShiftYnaMinuteV2", 1.5f, new ConfigDescription("0.40.549 (Telnoza 18:40): jak ObciazeniePrzemianyWzrostYnaMinuteV2, ale gdy trzymasz Shift (domyślnie 1,5 Y/s na minutę). Shift sam nic nie kosztuje – tylko przyspiesza wzrost.", new AcceptableValueRange<float>(0f, 20f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Keep550Cfg = cfg.Bind(S, "RaidhoPerthoTrwaja550V1", true, new ConfigDescription("0.40.550 (Telnoza 19:23/19:25): kolejność przy przekroczeniu obciążenia albo spadku przepływu (np. wyłączona Moc), każdy krok po własnej łasce (ObciazenieLaskaSekundyV1, domyślnie 5 s): 1) forma Ansuz, 2) inne wpisy z rozpadem od najnowszego (przywołańce, więzi i przejęcie Ehwaz, Uruz, łącze Odyna), 3) kręgi od najnowszego (po jednym). Kotwice Raidho i znaki Pertho NIGDY nie gasną (ich utrzymanie nadal zajmuje przepływ); bindruny, udźwig Eihwaz i wiązka Isaz też nie gasną z tego powodu. Gdy zostają tylko takie wpisy – nic nie gaśnie, dolny pasek ostrzega. Ręczne zdejmowanie i Reset bez zmian. Fałsz = jak w 0.40.549 (wszystkie wpisy z rozpadem naraz, kręgi nigdy).", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Keep550Cfg.SettingChanged += (s, e) => { Keep550Rules.On = Keep550Cfg.Value; };
            Keep550Rules.On = Keep550Cfg.Value;
            Keep551Cfg = cfg.Bind(S, "BindrunaPelne5Min551V1", true, new ConfigDescription("0.40.551 (Telnoza): obciążenie po bindrunie (2 Y/s) trwa zawsze pełne 5 minut od ostatniego użycia – nie skraca go usunięcie ani zgaszenie kręgu, koniec efektu bindruny, Reset Raidho, Moc, śmierć ani chwilowa zmiana zakresu. Bez postaci w świecie (menu, ładowanie, ekran śmierci) zegar stoi; pozostały czas jest zapisany w danych postaci (relog i wyjście z gry), inna postać go nie dziedziczy. Fałsz = jak w 0.40.550.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Keep551Cfg.SettingChanged += (s, e) => { MagiaFlow549.Keep551 = Keep551Cfg.Value; };
            MagiaFlow549.Keep551 = Keep551Cfg.Value;
            // These bind their own entries in the same section.
            MagiaCircleBurst.Bind(cfg, S);
            MagiaAnsuzPenalty553.Bind(cfg, S);
            IsazCfg = cfg.Bind(S, "ObciazenieWiazkiIsazYna5sV1", 1f, new ConfigDescription("0.40.516: trzymana wiązka Isaz – za każde pełne 5 s ciągłego strumienia obciążenie przepływu rośnie o tyle Y/s (domyślnie 1: 5 s = 1, 10 s = 2…); koniec strumienia (puszczenie LPM, brak przepływu) zeruje. Tylko zakres przepływu, ObciazenieV1 i ObciazenieKregowV1, jak kręgi. 0 = bez obciążenia.", new AcceptableValueRange<float>(0f, 20f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MagiaGrowLoad.Bind(cfg, S);
        }

        /// <summary>
        /// Before Bind, OnCfg is null and the switch counts as on.
        /// </summary>
        private static bool Key { get { return OnCfg == null || OnCfg.Value; } }
        internal static bool LifeCapOn { get { return MagiaEnergy.Scope >= 5 && Key; } }
        // 0.40.568: liczymy TYLKO w zakresie przepływu (5+) i z wyłącznikiem rodziny.
        internal static bool On { get { return LifeCapOn && MagiaEnergy.BurdenOn; } }
        internal static int Circles { get; private set; }
        internal static int Objects { get; private set; }
        /// <summary>
        /// CircleUpkeepRules.Life chooses between the old life and the capped one. The fallback of
        /// 480 s matches LifeCfg's default.
        /// </summary>
        internal static float LifeSeconds(float oldLife) { return CircleUpkeepRules.Life(LifeCapOn, oldLife, LifeCfg != null ? LifeCfg.Value : 480f); }
        internal static float Per { get { return CircleUpkeepRules.Per(RateCfg != null ? RateCfg.Value : 0.5f); } }
        // 0.40.549: rules549 → 1 Y/s na minutę (shift 1,5).
        internal static float FormGrowStep(float g, float dt, bool shift) { return On ? AnsuzFlowFormRules.GrowStep(g, dt, shift, FormGrowPerMin, FormGrowShiftPerMin) : 0.0f; }
        /// <summary>
        /// The Rules549 switch picks which pair of settings is read. Each fallback equals the
        /// default of the entry it stands in for.
        /// </summary>
        internal static float FormGrowPerMin { get { return AnsuzFlowFormRules.Rules549 ? (Grow549Cfg != null ? Grow549Cfg.Value : 1f) : (GrowCfg != null ? GrowCfg.Value : 0.5f); } }
        internal static float FormGrowShiftPerMin { get { return AnsuzFlowFormRules.Rules549 ? (GrowShift549Cfg != null ? GrowShift549Cfg.Value : 1.5f) : (GrowShiftCfg != null ? GrowShiftCfg.Value : 1f); } }
        // 0.40.516: przemiana Ansuz – obciążenie formy (wilk/troll 2, reszta 3 Y/s) rośnie skokiem FormCfg Y/s
        // na KAŻDĄ pełną minutę w danej postaci (1 min = +stawka, 2 min = +2×, …) – MagiaEnergy zalicza minuty.
        internal static float FormRate(float seconds) { return On ? CircleUpkeepRules.FormRate(seconds, FormCfg != null ? FormCfg.Value : 1.5f) : 0.0f; }

        // ---- trzymana wiązka Isaz: skok +IsazCfg Y/s na każde pełne 5 s ciągłego strumienia ----

        private static float s_isazSince = -1f, s_isazRate;

        /// <summary>
        /// -1 while no beam is held. Otherwise it gives the seconds since the stream started.
        /// </summary>
        internal static float IsazSeconds { get { return s_isazSince < 0f ? -1f : Time.time - s_isazSince; } }

        /// <summary>
        /// Called with the beam state. It touches MagiaEnergy only when the computed rate changes,
        /// so a steady beam adds no per-frame work.
        /// </summary>
        internal static void TickIsaz(bool beamOn)
        { // 0.40.428: skoki wyliczane w CircleUpkeepRules.IsazRate.
            float now = Time.time;
            // Ending the beam or leaving flow mode resets the start. The non-zero check keeps the
            // Release to a single call.
            if (!beamOn || !On)
            {
                s_isazSince = -1f;
                if (s_isazRate != 0f) { s_isazRate = 0f; MagiaEnergy.Release("utrzymanie:isaz-wiazka"); }
                return;
            }
            // A start time later than now means Time.time has restarted, so the stream is counted
            // again from now.
            if (s_isazSince < 0f || now < s_isazSince) s_isazSince = now;
            float rate = CircleUpkeepRules.IsazRate(now - s_isazSince, IsazCfg != null ? IsazCfg.Value : 1f);
            if (rate == s_isazRate) return;
            float old = s_isazRate;
            s_isazRate = rate;
            if (rate > 0f) MagiaEnergy.Hold("utrzymanie:isaz-wiazka", rate, GraceMode.None); else MagiaEnergy.Release("utrzymanie:isaz-wiazka");
            if (MagiaFix818B.IsazLog_NEW(old, rate)) try { MagiaRunicznaPlugin.Log.LogInfo("0.40.516: wiązka Isaz trwa " + (now - s_isazSince).ToString("0") + " s – obciążenie przepływu " + rate.ToString("0.##") + " Y/s"); } catch (Exception lgErr) { MagiaLog.Site("MagiaCircleUpkeep.TickIsaz", lgErr); }
        }

        /// <summary>
        /// Registers both handlers once per ZRoutedRpc instance. On a new instance it also drops
        /// the reply time, the unanswered count and the server map, so nothing from the last
        /// session is used.
        /// </summary>
        private static void EnsureRpc()
        {
            if (ZRoutedRpc.instance == null || s_reg == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<ZPackage>(RpcReq, OnReq);
            ZRoutedRpc.instance.Register<ZPackage>(RpcAns, OnAns);
            s_reg = ZRoutedRpc.instance;
            s_lastReply = -100f; s_unanswered = 0; s_srvAt = -100f; s_srvMap.Clear();
        }

        /// <summary>
        /// Called every frame. Only the counting is throttled, by s_next.
        /// </summary>
        internal static void Tick()
        {
            EnsureRpc();
            // These run before the On check, so they keep going when flow mode is off or no player
            // exists.
            MagiaCircleBurst.Tick();
            MagiaPourLoad.Sweep();
            Player p = Player.m_localPlayer;
            // Releases the circle, object and Eihwaz loads and clears the grow loads while flow
            // mode is off or no player exists.
            if (!On || (UnityEngine.Object)p == null) { Clear(); MagiaGrowLoad.Clear(); return; }
            MagiaGrowLoad.Sweep();
            // Both run every frame. TickDrop550 spaces itself at 0.25 s.
            TickEihwaz(p); TickDrop550(p);
            if (Time.time < s_next) return;
            s_next = Time.time + Every;
            long id = p.GetPlayerID();
            int c, o;
            // The server counts from its own index. The debug values go to -1 so that the Apply
            // log has no guest suffix.
            if (ZNet.instance != null && ZNet.instance.IsServer()) { Count(id, out c, out o); s_dbgSrv = -1; s_dbgLocal = -1; }
            else
            {
                // Ask throttles itself. The local count is taken every time so that a fallback
                // value always exists.
                Ask(id);
                bool fresh = Time.time - s_lastReply <= ReplyFresh;
                // 0.40.549: gość pyta serwer; lokalny odczyt tylko gdy serwer milczy.
                int l1, l2; Count(id, out l1, out l2);
                c = CircleUpkeepRules.Merge(fresh, s_srvCircles, l1);
                o = CircleUpkeepRules.Merge(fresh, s_srvObjects, l2);
                // The server value is shown only while its answer is fresh.
                s_dbgSrv = fresh ? s_srvCircles : -1; s_dbgLocal = l1;
            }
            Apply(c, o);
        }

        /// <summary>
        /// Stores the counts and turns each into a rate with Per. Circles and Raidho/Pertho are
        /// held under separate keys, and a rate of zero releases the key instead of holding zero.
        /// </summary>
        private static void Apply(int c, int o)
        {
            // The log line is written only when a count changed.
            if (c != Circles || o != Objects)
                try { MagiaRunicznaPlugin.Log.LogInfo("0.40.502: utrzymanie z przepływu – kręgi " + c + ", Raidho/Pertho " + o + " (po " + Per.ToString("0.##") + " Y/s)" + (s_dbgLocal >= 0 ? " [gość: serwer " + (s_dbgSrv >= 0 ? s_dbgSrv.ToString() : "brak odpowiedzi") + ", tu " + s_dbgLocal + "]" : "")); } catch (Exception lgErr) { MagiaLog.Site("MagiaCircleUpkeep.Apply#1", lgErr); }
            Circles = c; Objects = o;
            float a = CircleUpkeepRules.Rate(c, Per), b = CircleUpkeepRules.Rate(o, Per);
            if (a > 0f) MagiaEnergy.Hold("utrzymanie:kregi", a, GraceMode.None); else MagiaEnergy.Release("utrzymanie:kregi");
            if (b > 0f) MagiaEnergy.Hold("utrzymanie:raidho-pertho", b, GraceMode.None); else MagiaEnergy.Release("utrzymanie:raidho-pertho");
            // Passes the counts and both rates to MagiaEnergy.DumpBurden686.
            MagiaEnergy.DumpBurden686(c, o, a, b);
        }

        // ---- 0.40.550: przy spadku obciążenia/przepływu gaśnie najnowszy krąg ----

        private static float s_dropCheck;
        private static ZDOID s_flowDrop;
        /// <summary>
        /// True while a removal request is waiting for its result. s_flowDrop holds that circle's
        /// id.
        /// </summary>
        private static bool s_flowPending;

        /// <summary>
        /// Runs only with the Keep550 rules on and at least one counted circle, and at most every
        /// 0.25 s. Each time it removes no more than one circle, the newest own one within
        /// CircleLifetime.MaxLife.
        /// </summary>
        private static void TickDrop550(Player p)
        {
            if (!Keep550Rules.On || Circles <= 0 || Time.time < s_dropCheck) return;
            s_dropCheck = Time.time + 0.25f;
            // MagiaEnergy decides whether a circle has to go now.
            if (!MagiaEnergy.CircleDue550()) return;
            if (s_flowPending) return; // czeka na odpowiedź serwera
            ZDOID id;
            // With no own circle found, nothing is sent.
            if (!MagiaCircleIndex.NewestOwnCircle(p.GetPlayerID(), CircleLifetime.MaxLife, out id)) return;
            s_flowDrop = id; s_flowPending = true;
            MagiaMyCircles.RemoveForFlow(id);
        }

        /// <summary>
        /// Returns false when the result is not for the pending circle, so only its own requests
        /// are consumed. A rejected removal just clears the pending state, and the next check may
        /// pick the same circle again.
        /// </summary>
        internal static bool OnFlowDeleteResult(ZDOID id, bool accepted)
        {
            if (!s_flowPending || id != s_flowDrop) return false;
            s_flowPending = false; s_flowDrop = ZDOID.None;
            if (!accepted) return true;
            MagiaCircleIndex.MarkDropped(id);
            s_lastReply = -100f; // lokalny stan pobieżnie; serwer przyśle faktyczny przy odświeżeniu
            // Lowers the circle load at once, without waiting for the next count. Math.Max keeps
            // the count from going below zero.
            Apply(Math.Max(0, Circles - 1), Objects);
            try { MagiaRunicznaPlugin.Log.LogInfo("0.40.550: za mało przepływu – gaśnie najnowszy krąg (zostaje kręgów " + Circles + ", Raidho/Pertho " + Objects + " trwają)"); } catch (Exception lgErr) { MagiaLog.Site("MagiaCircleUpkeep.TickDrop550", lgErr); }
            try { MagiaFlow549.Note("Za mało przepływu – zgasł najnowszy krąg.", 5f); } catch (Exception noteErr) { MagiaLog.Site("MagiaCircleUpkeep.TickDrop550#2", noteErr); }
            return true;
        }

        /// <summary>
        /// The -100 values make both count maps stale, and an s_next of 0 lets the next Tick count
        /// at once.
        /// </summary>
        internal static void Recount() { s_srvAt = -100f; s_localAt = -100f; s_next = 0f; } // wywołuj przy zmianie postaci/świata

        /// <summary>
        /// Holds the load from MagiaGrowLoad.Eihwaz and releases it when that load is 0.
        /// </summary>
        private static void TickEihwaz(Player p)
        {
            // A failing check counts as inactive.
            int v = 0; try { v = MagiaEihwazLightStep.Active(p) ? 1 : 0; } catch (Exception lgErr) { MagiaLog.Site("MagiaCircleUpkeep.TickEihwaz", lgErr); }
            float loadNow = MagiaGrowLoad.Eihwaz(v > 0);
            if (loadNow > 0f) MagiaEnergy.Hold("utrzymanie:eihwaz-zwinny-krok", loadNow, GraceMode.None); else MagiaEnergy.Release("utrzymanie:eihwaz-zwinny-krok");
            // Logs only when the state flips.
            if (v != EihwazLevel) try { MagiaRunicznaPlugin.Log.LogInfo("0.40.595: Zwinny krok Eihwaz " + (v > 0 ? "działa – obciążenie rośnie co sekundę" : "koniec – obciążenie zwolnione")); } catch (Exception lgErr) { MagiaLog.Site("MagiaCircleUpkeep.TickEihwaz#1", lgErr); }
            EihwazLevel = v;
        }

        /// <summary>
        /// The early return stops it from releasing again every frame while nothing is held.
        /// </summary>
        private static void Clear() { if (EihwazLevel != 0) { EihwazLevel = 0; MagiaEnergy.Release("utrzymanie:eihwaz-zwinny-krok"); } if (Circles == 0 && Objects == 0) return; Circles = 0; Objects = 0; MagiaEnergy.Release("utrzymanie:kregi"); MagiaEnergy.Release("utrzymanie:raidho-pertho"); }

        // ---- udział gościa: serwer przechowuje kręgi, więc gość pyta raz na kilka sekund ----

        private static void Ask(long pid)
        {
            try
            {
                if (ZNet.instance == null || ZRoutedRpc.instance == null) return;
                if (Time.time < s_askPause) return; // serwer nie odpowiada – nie zalewamy
                // Example: three requests sent 2 s apart get no answer. The fourth attempt resets
                // the counter and stops asking for 60 s.
                if (s_unanswered >= 3) { s_unanswered = 0; s_askPause = Time.time + 60f; return; }
                ZNetPeer srv = ZNet.instance.GetServerPeer();
                if (srv == null) return;
                // The request carries only the player id.
                ZPackage pkg = new ZPackage(); pkg.Write(pid);
                ZRoutedRpc.instance.InvokeRoutedRPC(srv.m_uid, RpcReq, pkg);
                s_unanswered++;
            }
            catch (Exception e) { MagiaLog.Site("MagiaCircleUpkeep.Ask#1", e); }
        }

        /// <summary>
        /// Runs on the server. It answers with the circle and object counts of the asking player's
        /// character.
        /// </summary>
        private static void OnReq(long sender, ZPackage pkg)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                long pid = pkg.ReadLong();
                // 0.40.659: odpowiedź tylko o własnej postaci pytającego.
                if (!MagiaPeerIdentity.OwnsCharacter(sender, pid)) return;
                // The map is rebuilt at most every 5 s, so frequent requests share one count.
                Fresh();
                int[] v; s_srvMap.TryGetValue(pid, out v);
                // Circles are written first, then objects; OnAns reads them in that order. An
                // unknown player gets 0 and 0.
                ZPackage r = new ZPackage(); r.Write(v != null ? v[0] : 0); r.Write(v != null ? v[1] : 0);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAns, r);
            }
            catch (Exception lgErr) { MagiaLog.Site("MagiaCircleUpkeep.OnReq#1", lgErr); }
        }

        /// <summary>
        /// Runs on a guest and stores the server's counts together with the time of the answer.
        /// </summary>
        private static void OnAns(long sender, ZPackage pkg)
        {
            try
            {
                if (ZNet.instance == null || ZNet.instance.IsServer()) return;
                ZNetPeer srv = ZNet.instance.GetServerPeer();
                // Accepts answers only from the server peer.
                if (srv == null || sender != srv.m_uid) return;
                // Clamping keeps a bad packet from setting negative or huge counts.
                s_srvCircles = Mathf.Clamp(pkg.ReadInt(), 0, 100000);
                s_srvObjects = Mathf.Clamp(pkg.ReadInt(), 0, 100000);
                // An answer marks the counts fresh and cancels the unanswered count.
                s_lastReply = Time.time; s_unanswered = 0;
            }
            catch (Exception lgErr) { MagiaLog.Site("MagiaCircleUpkeep.OnAns#1", lgErr); }
        }

        // ---- liczenie: tani indeks kręgów ----

        private static readonly Dictionary<long, int[]> s_srvMap = new Dictionary<long, int[]>();

        /// <summary>
        /// Rebuilds the given map, keyed by player id with [circles, objects], from
        /// MagiaCircleIndex.
        /// </summary>
        private static void CountAll(Dictionary<long, int[]> map) { MagiaCircleIndex.CountInto(map, CircleLifetime.MaxLife); }

        private static float s_localAt = -100f;

        /// <summary>
        /// Rebuilds the server map when it is older than SrvEvery, or when s_srvAt lies in the
        /// future after a clock restart.
        /// </summary>
        private static void Fresh()
        {
            if (Time.time - s_srvAt > SrvEvery || Time.time < s_srvAt)
            { s_srvAt = Time.time; CountAll(s_srvMap); }
        }

        /// <summary>
        /// Looks the player up in the map that fits the role. A missing entry gives 0 and 0.
        /// </summary>
        private static void Count(long pid, out int circles, out int objects)
        {
            Dictionary<long, int[]> map;
            if (ZNet.instance != null && ZNet.instance.IsServer()) { Fresh(); map = s_srvMap; }
            else
            { // gość – również tani
                // The guest keeps its own map and timer, so its count never overwrites the server
                // map.
                if (Time.time - s_localAt > SrvEvery || Time.time < s_localAt)
                { s_localAt = Time.time; CountAll(s_local); }
                map = s_local;
            }
            int[] v; map.TryGetValue(pid, out v);
            circles = v != null ? v[0] : 0; objects = v != null ? v[1] : 0;
        }

        private static readonly Dictionary<long, int[]> s_local = new Dictionary<long, int[]>();
    }
}
