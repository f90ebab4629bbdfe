/*
 * Makes Ansuz form entry, serpent fish catching, raven flapping and the per-form mouse actions
 * draw on the shared flow pool through MagiaEnergy.FlowGrant and FlowRelease instead of game eitr.
 * Each of these is behind an admin-only config switch, which is checked together with
 * MagiaEnergy.Scope and the threshold 5. Entry and fish each keep one AnsuzFlowPayState, stepped
 * once per frame with a grant callback. The phase that comes back drives logging and releases the
 * grant on Done, Free or abort. Actions keep one AnsuzActionPayState per id, and a paid action
 * stamps the frame so the firing code can claim it with TakePrepaid. Flapping grants flow every
 * frame and returns the paid share of lift.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using RuneOfAnsuz;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.40.320 / 0.40.321 / 0.40.322 / 0.40.323: wejście w formę Ansuza płaci z PRZEPŁYWU, nie z eitru gry.
    /// Koszt w Y = dotychczasowy koszt wejścia (bez mnożnika świata).
    /// Pierścień napełnia się WYŁĄCZNIE z wolnego przepływu (bez stałych sekund), wejście następuje dopiero PO zebraniu
    /// 100% przy trzymanym przycisku; puszczenie przed – energia się rozprasza (bez zwrotu) i przycisk trzeba wcisnąć od nowa.
    /// Eitr gry nie jest ruszany.
    /// Dotyczy kruka, wilka, węża morskiego i smoka.
    /// Działa tylko przy EnergiaZakresV1 = 5; wyłączony = dawny kod (przytrzymanie czasu i eitr gry) bez zmian.
    /// </summary>
    internal static class AnsuzFlowPay
    {
        /// <summary>
        /// Every key bound here sits in this one section, and BepInEx finds an entry by section
        /// plus key. Renaming the section would therefore stop previously saved values from being
        /// read under these keys.
        /// </summary>
        const string Sec = "11 - Eitr z run (synchronizowane z serwera)";
        internal static ConfigEntry<bool> KrukCfg;
        internal static ConfigEntry<bool> WolfCfg;
        internal static ConfigEntry<bool> SerpentCfg;
        internal static ConfigEntry<bool> DrakeCfg;
        internal static ConfigEntry<bool> MarkCfg;
        internal static ConfigEntry<bool> StealthCfg;
        internal static ConfigEntry<bool> ScentCfg;
        internal static ConfigEntry<bool> HowlCfg;
        internal static ConfigEntry<bool> EchoCfg;
        internal static ConfigEntry<bool> PushCfg;
        internal static ConfigEntry<bool> ShotCfg;
        internal static ConfigEntry<bool> NovaCfg;
        internal static ConfigEntry<bool> FishCfg;
        internal static ConfigEntry<bool> FlapCfg;
        internal static ConfigEntry<bool> FlapCheapCfg;

        /// <summary>
        /// Grant ids for entry, fish and flap. Action grants instead build their id at call time as
        /// "ansuz:" plus the short action id.
        /// </summary>
        const string EntryId = "ansuz:wejscie";
        const string FishId = "ansuz:ryba";
        const string FlapId = "ansuz:machanie";

        /// <summary>
        /// Every form shares this single entry state, so only one entry charge can be in progress
        /// at a time. The same holds for the fish state below.
        /// </summary>
        static readonly AnsuzFlowPayState s_entry = new AnsuzFlowPayState();
        static readonly AnsuzFlowPayState s_fish = new AnsuzFlowPayState();
        // Klatka, w której akcja została zapłacona z przepływu (-1 = brak).
        static int s_prepaidFrame = -1;
        /// <summary>
        /// Maps each message prefix (the text before the first colon) to the last message logged
        /// under it. It grows by one entry per distinct prefix.
        /// </summary>
        static readonly Dictionary<string, string> s_lastLog = new Dictionary<string, string>();

        /// <summary>
        /// Must run before any step method. Until then every ConfigEntry field is null, and Key
        /// passes false for a null entry.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            KrukCfg = cfg.Bind(Sec, "AnsuzKrukWejscieZPrzeplywuV1", true,
                new ConfigDescription("0.40.320: wejście w formę kruka (Ansuz, przytrzymanie E) płacone z PRZEPŁYWU, nie z " +
                    "eitru gry: koszt w Y = dotychczasowy koszt wejścia (bez mnożnika świata), pierścień napełnia się wyłącznie " +
                    "z wolnego przepływu (tempo = przepływ, bez stałych sekund), przemiana następuje po zebraniu 100% przy " +
                    "trzymanym E; puszczenie wcześniej = energia się rozprasza (bez zwrotu). Eitr gry nie jest ruszany. " +
                    "Działa tylko przy EnergiaZakresV1 = 5; domyślnie włączony; wyłączony (albo zakres 0–4) = dawne " +
                    "przytrzymanie czasu i eitr gry.", null, Serwerowe()));
            WolfCfg = cfg.Bind(Sec, "AnsuzWilkWejscieZPrzeplywuV1", true,
                new ConfigDescription("0.40.321: wejście w formę wilka (Ansuz, przytrzymanie E) płacone z PRZEPŁYWU, nie z " +
                    "eitru gry: koszt w Y = dotychczasowy koszt wejścia (bez mnożnika świata), pierścień napełnia się wyłącznie " +
                    "z wolnego przepływu (bez stałych sekund), przemiana po zebraniu 100% przy trzymanym E; puszczenie wcześniej = " +
                    "energia się rozprasza (bez zwrotu). Eitr gry nie jest ruszany. Działa tylko przy EnergiaZakresV1 = 5; " +
                    "domyślnie włączony; wyłączony (albo zakres 0–4) = dawne przytrzymanie czasu i eitr gry.", null, Serwerowe()));
            SerpentCfg = cfg.Bind(Sec, "AnsuzWazWejscieZPrzeplywuV1", true,
                new ConfigDescription("0.40.322: wejście w formę węża morskiego (Ansuz, przytrzymanie E) płacone z PRZEPŁYWU, " +
                    "nie z eitru gry: koszt w Y = dotychczasowy koszt wejścia (bez mnożnika świata), pierścień napełnia się " +
                    "wyłącznie z wolnego przepływu (bez stałych sekund), przemiana po zebraniu 100% przy trzymanym E; puszczenie " +
                    "wcześniej = energia się rozprasza (bez zwrotu). Eitr gry nie jest ruszany. Działa tylko przy EnergiaZakresV1 = 5; " +
                    "domyślnie włączony; wyłączony (albo zakres 0–4) = dawne przytrzymanie czasu i eitr gry.", null, Serwerowe()));
            DrakeCfg = cfg.Bind(Sec, "AnsuzSmokWejscieZPrzeplywuV1", true,
                new ConfigDescription("0.40.323: wejście w formę smoka (Ansuz, przytrzymanie E) płacone z PRZEPŁYWU, nie z " +
                    "eitru gry: koszt w Y = dotychczasowy koszt wejścia (bez mnożnika świata), pierścień napełnia się wyłącznie " +
                    "z wolnego przepływu (bez stałych sekund), przemiana po zebraniu 100% przy trzymanym E; puszczenie wcześniej = " +
                    "energia się rozprasza (bez zwrotu). Eitr gry nie jest ruszany. Działa tylko przy EnergiaZakresV1 = 5; " +
                    "domyślnie włączony; wyłączony (albo zakres 0–4) = dawne przytrzymanie czasu i eitr gry.", null, Serwerowe()));
            MarkCfg = BindAction(cfg, "AnsuzZnakZPrzeplywuV1", "znak Ansuz (lewy przycisk myszy w locie kruka)", "324");
            StealthCfg = BindAction(cfg, "AnsuzUkrycieZPrzeplywuV1", "ukrycie Ansuz (prawy przycisk myszy w locie kruka)", "324");
            ScentCfg = BindAction(cfg, "AnsuzWilkWezenieZPrzeplywuV1", "zwęszenie wilka (lewy przycisk myszy w formie wilka)", "325");
            HowlCfg = BindAction(cfg, "AnsuzWilkWycieZPrzeplywuV1", "wycie wilka (prawy przycisk myszy w formie wilka)", "325");
            EchoCfg = BindAction(cfg, "AnsuzWazEchoZPrzeplywuV1", "echo węża (lewy przycisk myszy w formie węża)", "326");
            PushCfg = BindAction(cfg, "AnsuzWazOdpychanieZPrzeplywuV1", "odpychanie węża (prawy przycisk myszy w formie węża)", "326");
            ShotCfg = BindAction(cfg, "AnsuzSmokPociskZPrzeplywuV1", "lodowy pocisk smoka (lewy przycisk myszy w formie smoka)", "327");
            NovaCfg = BindAction(cfg, "AnsuzSmokOddechZPrzeplywuV1", "mroźny oddech smoka (prawy przycisk myszy w formie smoka)", "327");
            FishCfg = cfg.Bind(Sec, "AnsuzWazRybyZPrzeplywuV1", true,
                new ConfigDescription("0.40.328: łapanie ryb przez węża (po echu, 10 za rybę) płacone z PRZEPŁYWU, nie z eitru gry: " +
                    "koszt w Y = dotychczasowe 10 za rybę (bez mnożnika świata), każda ryba po kolei napełnia się wyłącznie z wolnego " +
                    "przepływu (bez stałych sekund), dopiero zapłacona ryba jest ściągana do pyska; koniec formy przed zapłatą = energia " +
                    "się rozprasza (bez zwrotu). Eitr gry nie jest ruszany. Działa tylko przy EnergiaZakresV1 = 5; domyślnie włączony; " +
                    "wyłączony (albo zakres 0–4) = dawne łapanie z eitru gry (do tylu ryb, na ile starcza eitru).", null, Serwerowe()));
            FlapCfg = cfg.Bind(Sec, "AnsuzKrukMachanieZPrzeplywuV1", true,
                new ConfigDescription("0.40.329: machanie krukiem (Spacja w locie, dotąd 2 lub 1,5 eitru gry na sekundę zależnie od " +
                    "poziomu) płacone z PRZEPŁYWU, nie z eitru gry: koszt w Y na sekundę = dotychczasowa liczba (bez mnożnika świata), " +
                    "pobierany co klatkę z wolnego przepływu; gdy wolnego przepływu jest mniej niż trzeba, wznoszenie jest tyle razy słabsze, " +
                    "ile brakuje (przy zerze brak wznoszenia, bez stałych sekund i bez eitru gry). Działa tylko od zakresu 5 " +
                    "(EnergiaZakresV1); klucz wyłączony albo zakres 0–4 = dawny kod z eitrem gry. Płaci gracz, który macha (lokalnie).",
                    null, Serwerowe()));
            FlapCheapCfg = cfg.Bind(Sec, "AnsuzKrukMachanieTaniejV1", true,
                new ConfigDescription("0.40.400: machanie krukiem (Spacja w locie) płacone z przepływu jest TAŃSZE o 40%: 2 Y/s " +
                    "(poziomy 1–2) → 1,2 Y/s oraz 1,5 Y/s (poziomy 3–4) → 0,9 Y/s (mnożnik 0,6 na dotychczasowy koszt). Działa tylko razem " +
                    "z kluczem AnsuzKrukMachanieZPrzeplywuV1 i od zakresu 5 (EnergiaZakresV1); wyłączony = koszt z 0.40.329; zakres 0–4 " +
                    "i dawny eitr gry bez zmian (tam koszt nadal 2 / 1,5). Wyłącznie koszt machania, żadne inne liczby.",
                    null, Serwerowe()));
        }

        /// <summary>
        /// One description template is shared by all eight mouse actions. Only the key, the action
        /// text and the version suffix differ.
        /// </summary>
        static ConfigEntry<bool> BindAction(ConfigFile cfg, string key, string opis, string ver)
        {
            return cfg.Bind(Sec, key, true,
                new ConfigDescription("0.40." + ver + ": " + opis + " płacone z PRZEPŁYWU, nie z eitru gry: koszt w Y = dotychczasowy " +
                    "koszt (bez mnożnika świata), przytrzymany przycisk napełnia pasek wyłącznie z wolnego przepływu (bez stałych " +
                    "sekund), akcja odpala RAZ po zebraniu 100% (potem trzeba puścić przycisk); puszczenie wcześniej = energia się " +
                    "rozprasza (bez zwrotu). Eitr gry nie jest ruszany. Działa tylko przy EnergiaZakresV1 = 5; domyślnie włączony; " +
                    "wyłączony (albo zakres 0–4) = dawny jednorazowy przycisk i eitr gry.", null, Serwerowe()));
        }

        /// <summary>
        /// Builds a new attributes object on each call, so every entry gets its own instance marked
        /// IsAdminOnly.
        /// </summary>
        static ConfigurationManagerAttributes Serwerowe()
        {
            return new ConfigurationManagerAttributes { IsAdminOnly = true };
        }

        /// <summary>
        /// A missing entry and a false value are both passed to AnsuzFlowPayRules.Active as
        /// switched off. The rules also get the current energy scope and the threshold 5.
        /// </summary>
        static bool Key(ConfigEntry<bool> e)
        {
            return AnsuzFlowPayRules.Active(e != null && e.Value, MagiaEnergy.Scope, 5);
        }

        /// <summary>
        /// Forms 0 to 3 each have their own switch. Any other form number has no switch of its own.
        /// It needs AnsuzFormsConfig.On, AnsuzFormRules.Extra(form) and a scope of at least 5.
        /// Example: form 5 at scope 4 returns false whatever the other two give.
        /// </summary>
        internal static bool EntryOn(int form)
        {
            switch (form)
            {
                case 3: return Key(DrakeCfg);
                case 2: return Key(SerpentCfg);
                case 1: return Key(WolfCfg);
                case 0: return Key(KrukCfg);
            }
            return AnsuzFormsConfig.On && AnsuzFormRules.Extra(form) && !(MagiaEnergy.Scope < 5);
        }

        /// <summary>
        /// Used only in log text. Every form outside 0 to 2 is named "smok", including extra forms
        /// above 3.
        /// </summary>
        static string FormName(int form)
        {
            switch (form)
            {
                case 2: return "wąż";
                case 1: return "wilk";
                case 0: return "kruk";
            }
            return "smok";
        }

        /// <summary>
        /// The key is the text before the first colon. If there is no colon, or the colon is at
        /// index 0, the whole message is the key. Example: "ryba: 40%" logged twice returns false
        /// the second time, then "ryba: 60%" returns true and replaces the stored message.
        /// </summary>
        internal static bool LogChanged(string msg)
        {
            var kat = msg.IndexOf(':');
            var cel = kat > 0 ? msg.Substring(0, kat) : msg;
            string prev;
            if (s_lastLog.TryGetValue(cel, out prev) && prev == msg) return false;
            s_lastLog[cel] = msg;
            return true;
        }

        /// <summary>
        /// Repeated identical messages are dropped, so per-frame calls only log changes. A failure
        /// inside the logger goes to MagiaLog.Site instead of escaping into the frame update.
        /// </summary>
        static void Log(string msg)
        {
            if (!LogChanged(msg)) return;
            try { MagiaRunicznaPlugin.Log?.LogInfo("Ansuz z przepływu: " + msg); }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlowPay.Log#1", ex); }
        }

        /// <summary>Wejście w formę: krok trzymania. Zwraca true, gdy wejście płaci z przepływu; t = postęp pierścienia.</summary>
        internal static bool EntryStep(int form, float cost, ref float t)
        {
            // If the switch turns off while a charge is running, the charge is aborted first. Its
            // energy is dropped and its grant released before the caller falls back to the
            // game-eitr path.
            if (!EntryOn(form))
            {
                if (s_entry.Charging) EntryAbort();
                return false;
            }
            // Called with held = true and the current frame number. The lambda is this step's only
            // way to draw flow, always under EntryId.
            var phase = s_entry.Step(true, cost, Time.frameCount,
                want => MagiaEnergy.FlowGrant(EntryId, want));
            // The free flow shown in the log is read at start time, formatted with the invariant
            // culture so the decimal separator is always a dot.
            if (phase == FlowPayPhase.Started)
                Log("wejście " + FormName(form) + ": start, koszt " + Mathf.RoundToInt(cost) + " Y, wolny przepływ "
                    + MagiaEnergy.FlowFree.ToString("0.##", CultureInfo.InvariantCulture) + " Y/s");
            // Milestone logs are skipped on the Done frame because Done writes its own 100% line.
            // LogChanged also suppresses a milestone that repeats.
            if (s_entry.Milestone > 0 && phase != FlowPayPhase.Done) Log("wejście " + FormName(form) + ": " + s_entry.Milestone + "%");
            if (phase == FlowPayPhase.Done)
            {
                Log("wejście " + FormName(form) + ": 100%, koszt " + Mathf.RoundToInt(cost) + " Y z przepływu (eitr gry nietknięty)");
                // Releasing at Done ends the reservation under EntryId, so no further flow is held
                // once the ring is full.
                MagiaEnergy.FlowRelease(EntryId);
            }
            // A Free phase also releases the reservation.
            if (phase == FlowPayPhase.Free) MagiaEnergy.FlowRelease(EntryId);
            // The ring value comes from AnsuzFlowPayRules.RingProgress using the phase and the
            // collected share of cost. The caller's t is overwritten on every enabled step.
            t = AnsuzFlowPayRules.RingProgress(phase, s_entry.Progress(cost));
            return true;
        }

        /// <summary>Przemiana przerwana: energia rozproszona (bez zwrotu).</summary>
        internal static void EntryAbort()
        {
            // The percentage is read before the releasing step, so the log shows the value the
            // charge had when the button was let go.
            var was = s_entry.Percent;
            // The step gets held = false and a null grant callback, so it cannot draw flow.
            // Logging and release happen only when it reports Aborted, so a call with nothing
            // charging leaves no log line.
            if (s_entry.Step(false, 1f, Time.frameCount, null) == FlowPayPhase.Aborted)
            {
                Log("wejście: anulowanie przy " + was + "%, energia rozproszona");
                MagiaEnergy.FlowRelease(EntryId);
            }
        }

        /// <summary>Czy wąż łapie rybę z przepływu (0.40.328: dotąd z eitru gry przy każdej rybie).</summary>
        internal static bool FishOn { get { return Key(FishCfg); } }

        /// <summary>0.40.328: krok płacenia za rybę. Zwraca fazę; Done = zapłacono (ryba ściągana jak dotąd).</summary>
        internal static FlowPayPhase FishStep(float cost)
        {
            // There is no switch check here; callers test FishOn first. Each call is one frame of
            // payment for the current fish, drawing under FishId.
            var phase = s_fish.Step(true, cost, Time.frameCount, want => MagiaEnergy.FlowGrant(FishId, want));
            if (phase == FlowPayPhase.Started)
                Log("ryba: start, koszt " + Mathf.RoundToInt(cost) + " Y, wolny przepływ "
                    + MagiaEnergy.FlowFree.ToString("0.##", CultureInfo.InvariantCulture) + " Y/s");
            // Same milestone rule as entry: no percentage line on the Done frame.
            if (s_fish.Milestone > 0 && phase != FlowPayPhase.Done) Log("ryba: " + s_fish.Milestone + "%");
            if (phase == FlowPayPhase.Done)
            {
                Log("ryba: 100%, koszt " + Mathf.RoundToInt(cost) + " Y z przepływu (eitr gry nietknięty)");
                MagiaEnergy.FlowRelease(FishId);
            }
            // As with entry, Free also releases the fish reservation.
            if (phase == FlowPayPhase.Free) MagiaEnergy.FlowRelease(FishId);
            return phase;
        }

        /// <summary>Forma wygasa: bieżąca ryba – energia rozproszona (bez zwrotu).</summary>
        internal static void FishAbort()
        {
            // Unlike EntryAbort, this checks Charging up front. Once past that check it logs and
            // releases whatever phase the releasing step returns.
            if (!s_fish.Charging) return;
            var was = s_fish.Percent;
            s_fish.Step(false, 1f, Time.frameCount, null);
            Log("ryba: anulowanie przy " + was + "%, energia rozproszona");
            MagiaEnergy.FlowRelease(FishId);
        }

        /// <summary>0.40.329: czy machanie krukiem płaci z przepływu (dotąd eitrem gry co sekundę).</summary>
        internal static bool FlapOn { get { return Key(FlapCfg); } }

        // Machanie: przepływ pobierany co klatkę; zwracany ułamek 0–1 opłaconej siły wznoszenia.
        static bool s_flapOn;
        /// <summary>
        /// Running total granted since the current flap began. It is zeroed at start and reported
        /// when the flap is released.
        /// </summary>
        static float s_flapPaid;

        /// <summary>
        /// want is a per-frame amount; the start log divides it by deltaTime to show a rate.
        /// Example: want 0.012 at deltaTime 0.01 logs 1.2 Y/s. FlapCheap runs first, so both the
        /// request and the log use the adjusted amount.
        /// </summary>
        internal static float FlapStep(float want)
        {
            want = AnsuzFlowPayRules.FlapCheap(want, Key(FlapCheapCfg)); // 0.40.400: tańszy wariant (zakres ≥ 5)
            // Flow is granted every frame with no state machine. An underfunded frame is not
            // carried forward; it only lowers that frame's ratio.
            var granted = MagiaEnergy.FlowGrant(FlapId, want);
            if (!s_flapOn)
            {
                s_flapOn = true;
                s_flapPaid = 0f;
                // The 0.001 floor stops a division by zero on a frame with zero deltaTime.
                Log("machanie: start, koszt " + (want / Mathf.Max(0.001f, Time.deltaTime)).ToString("0.##", CultureInfo.InvariantCulture)
                    + " Y/s, wolny przepływ " + MagiaEnergy.FlowFree.ToString("0.##", CultureInfo.InvariantCulture) + " Y/s");
            }
            s_flapPaid += granted;
            // AnsuzFlowPayRules.FlapRatio turns the grant and the request into the fraction of
            // lift the caller applies this frame.
            return AnsuzFlowPayRules.FlapRatio(granted, want);
        }

        /// <summary>
        /// Does nothing while not flapping, so it can be called every frame. Clearing s_flapOn
        /// makes the next FlapStep log a new start and reset the paid total.
        /// </summary>
        internal static void FlapRelease()
        {
            if (!s_flapOn) return;
            s_flapOn = false;
            MagiaEnergy.FlowRelease(FlapId);
            Log("machanie: koniec, zapłacono " + s_flapPaid.ToString("0.##", CultureInfo.InvariantCulture) + " Y z przepływu (eitr gry nietknięty)");
        }

        /// <summary>
        /// Short action ids, used as dictionary keys and log prefixes. Prefixed with "ansuz:" they
        /// become flow grant ids.
        /// </summary>
        internal const string MarkId = "znak", StealthId = "ukrycie", ScentId = "wezenie", HowlId = "wycie";
        internal const string EchoId = "echo", PushId = "odpychanie", ShotId = "pocisk", NovaId = "oddech";

        /// <summary>
        /// Ids that match none of the eight known actions are enabled only if they start with
        /// "forma" (ordinal comparison), AnsuzFormsConfig.On is set and the scope is at least 5.
        /// All other unknown ids return false.
        /// </summary>
        internal static bool ActionOn(string id)
        {
            if (id == MarkId) return Key(MarkCfg);
            if (id == StealthId) return Key(StealthCfg);
            if (id == ScentId) return Key(ScentCfg);
            if (id == HowlId) return Key(HowlCfg);
            if (id == EchoId) return Key(EchoCfg);
            if (id == PushId) return Key(PushCfg);
            if (id == ShotId) return Key(ShotCfg);
            if (id == NovaId) return Key(NovaCfg);
            return id.StartsWith("forma", StringComparison.Ordinal) && AnsuzFormsConfig.On && !(MagiaEnergy.Scope < 5);
        }

        /// <summary>Krok trzymanego przycisku akcji: napełnia pasek z przepływu. Zwraca true, gdy akcja odpala się teraz.</summary>
        static readonly Dictionary<string, AnsuzActionPayState> s_act = new Dictionary<string, AnsuzActionPayState>();

        /// <summary>
        /// held, edge and ok are passed unchanged to the state machine, together with whether the
        /// action is enabled. Its result is returned as proceed. The phase it reports only drives
        /// logging, releasing and the progress bar here.
        /// </summary>
        internal static bool Action(string id, bool held, bool edge, bool ok, float cost)
        {
            AnsuzActionPayState st;
            if (!s_act.TryGetValue(id, out st)) s_act[id] = st = new AnsuzActionPayState();
            FlowPayPhase phase;
            var proceed = st.Step(ActionOn(id), held, edge, ok, cost, Time.frameCount,
                want => MagiaEnergy.FlowGrant("ansuz:" + id, want), out phase);
            // Milestones, progress and the collected amount are read from the inner machine, not
            // from the per-action wrapper.
            var m = st.Machine;
            if (phase == FlowPayPhase.Started)
                Log(id + ": start, koszt " + Mathf.RoundToInt(cost) + " Y, wolny przepływ "
                    + MagiaEnergy.FlowFree.ToString("0.##", CultureInfo.InvariantCulture) + " Y/s");
            if (m.Milestone > 0 && phase != FlowPayPhase.Done) Log(id + ": " + m.Milestone + "%");
            if (phase == FlowPayPhase.Done)
            {
                Log(id + ": 100%, koszt " + Mathf.RoundToInt(cost) + " Y z przepływu (eitr gry nietknięty)");
                MagiaEnergy.FlowRelease("ansuz:" + id);
                // The frame is stamped after release, so the code that fires the action in this
                // same frame can call TakePrepaid and skip the game-eitr charge.
                MarkPrepaid();
            }
            // Aborted and Free both release the grant, but only Aborted is logged as dissipated
            // energy.
            if (phase == FlowPayPhase.Aborted || phase == FlowPayPhase.Free)
            {
                if (phase == FlowPayPhase.Aborted) Log(id + ": anulowanie, energia rozproszona");
                MagiaEnergy.FlowRelease("ansuz:" + id);
            }
            // The bar is shown only while charging and hidden on the Done frame. Its values are
            // progress, the action's display name, the collected amount and the full cost.
            if (m.Charging && phase != FlowPayPhase.Done)
                MagiaActionCharge.Show(m.Progress(cost), AnsuzFlowPayRules.ActionName(id), m.Collected, cost);
            return proceed;
        }

        /// <summary>Akcja przerwana: energia rozproszona, stan akcji usunięty.</summary>
        internal static void CancelAction(string id)
        {
            // Besides dropping the state and releasing the grant, this clears the prepaid stamp
            // even if another action set it.
            s_act.Remove(id);
            MagiaEnergy.FlowRelease("ansuz:" + id);
            ClearPrepaid();
        }

        /// <summary>Znacznik akcji zapłaconej z przepływu w bieżącej klatce.</summary>
        internal static void MarkPrepaid() { s_prepaidFrame = Time.frameCount; }
        /// <summary>
        /// Resets to -1, which never matches Time.frameCount, so any pending prepayment is
        /// discarded.
        /// </summary>
        internal static void ClearPrepaid() { s_prepaidFrame = -1; }
        /// <summary>
        /// Returns true only if MarkPrepaid ran in this same frame, and it always clears the stamp.
        /// Example: marked at frame 120, the first call at frame 120 returns true and a second call
        /// in that frame returns false. A call at frame 121 also returns false.
        /// </summary>
        internal static bool TakePrepaid()
        {
            var ok = s_prepaidFrame == Time.frameCount;
            s_prepaidFrame = -1;
            return ok;
        }
    }
}
