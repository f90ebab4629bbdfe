/*
 * Adapters that route rune energy costs either through the shared flow ledger in MagiaEnergy or
 * through the game's eitr when flow is off. Most classes own one fixed stream or load id. Callers
 * grant or hold under that id while an effect runs and must release the same id when it ends, or
 * the reservation stays in the ledger. Several admin-only config entries are bound here, and their
 * Bind methods must run before the matching On or Cfg checks mean anything. MagiaPourLoad and
 * MagiaQPay168 keep time-based static state across frames, driven by Time.time and
 * Time.frameCount.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Wraps the single pour stream "wlew:StolNorn": Grant is called per tick while pouring, and
    /// Release once when the pour ends.
    /// </summary>
    internal static class MagiaEnergyNorn937
    {
        internal static bool FlowOn
        {
            get { return MagiaEnergy.FlowOn; }
        }

        // 0.40.331: dopompowanie jednego strumienia do zadanego tempa (CEL).
        internal static float Grant(float want)
        {
            // `!(want > 0f)` also rejects NaN, so zero, negative or NaN requests return 0 without
            // touching the ledger.
            if (!(want > 0f) || !MagiaEnergy.FlowOn)
            {
                return 0f;
            }

            // Clamped so a caller never receives a negative amount from the ledger.
            return Math.Max(0f, MagiaEnergy.FlowGrant("wlew:StolNorn", want));
        }

        // 0.40.340: koniec wlewu (rzucone / skonczone / przerwane).
        internal static void Release()
        {
            MagiaEnergy.FlowRelease("wlew:StolNorn");
        }
    }

    internal static class MagiaOthalaHold626
    {
        internal static void Release(string id)
        {
            MagiaEnergy.FlowRelease(id);
        }

        /// <summary>
        /// Runs an in-memory EnergyLedgerState through 120 ticks at 1/60 s and returns false on the
        /// first check that fails.
        /// </summary>
        internal static bool SelfTest()
        {
            EnergyLedgerState ledger = new EnergyLedgerState();
            for (int t = 0; t < 120; t++)
            {
                float now = t / 60f;
                ledger.Begin(t, 1f / 60f, 9f, 0f);
                // Each tick the stream asks for 2/60 ≈ 0.0333333 and must get at least
                // 0.033332337, a margin just below the request to allow for float rounding.
                if (ledger.Grant("strumien:Othala", 2f / 60f, now) < 0.033332337f)
                {
                    return false;
                }

                // Over-asks in the same tick and ignores the result; the next tick's grant must
                // still pass the threshold above.
                ledger.Grant("strumien:Othala", 1f, now);
            }

            // Releasing the only stream must leave no active stream.
            ledger.Release("strumien:Othala");
            if (ledger.Active != null)
            {
                return false;
            }

            // A fresh tick with third Begin argument 0 must grant exactly 0.
            ledger.Begin(121d, 1f / 60f, 0f, 0f);
            return ledger.Grant("strumien:Othala", 1f / 30f, 3f) == 0f;
        }
    }

    internal static class MagiaEnergyOthala
    {
        internal static float Rate
        {
            get;
            private set;
        }

        internal static void Load(float r)
        {
            // Calls within 0.0001 of the current rate are no-ops, so repeated per-frame calls with
            // the same rate do not re-hold.
            if (Math.Abs(r - Rate) < 0.0001f)
            {
                return;
            }

            if (r > 0f)
            {
                MagiaEnergy.Hold("utrzymanie:othala-sfera", r, GraceMode.None);
            }
            else
            {
                MagiaEnergy.Release("utrzymanie:othala-sfera");
            }

            // Rate is stored as 0 for zero, negative or NaN input. Example: Rate 2, Load(2.00005)
            // does nothing; Load(-1) releases the hold and sets Rate to 0.
            Rate = r > 0f ? r : 0f;
        }
    }

    // 0.40.291: zdjecie wlasnych modyfikacji eitru (wymaga EnergiaZakresV1 = 6).
    internal static class MagiaEnergyOwnMods
    {
        internal static ConfigEntry<bool> Cfg;

        internal static void Bind(ConfigFile cfg)
        {
            Cfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "ZdejmijModyEitruV1", false, new ConfigDescription("0.40.291 (szkielet fazy 6): zdjęcie własnych modyfikacji eitru. Gdy włączone (i EnergiaZakresV1 = 6), Księga nie dodaje puli +100 do eitru gry i nie regeneruje eitru z run (regeneracja z trofeów i pula z trofeów przestają działać). UWAGA: płatności run nadal idą przez eitr gry, więc po włączeniu gracz ma tylko eitr z jedzenia i regenerację gry. Domyślnie wyłączone: jak dotąd. Zmiana wymaga ponownego wczytania świata.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        internal static bool Off
        {
            // An unbound Cfg counts as false; the decision itself comes from OwnModsRules together
            // with the current scope.
            get { return OwnModsRules.BookEitrOff(MagiaEnergy.Scope, Cfg != null && Cfg.Value); }
        }
    }

    internal static class MagiaEnergyPanelView
    {
        internal static float Free { get { return MagiaEnergy.FlowFree; } }
        internal static float Test { get { return MagiaEnergy.FlowTestCfg != null ? MagiaEnergy.FlowTestCfg.Value : 0f; } }
        /// <summary>
        /// Writes only when CanSwitch allows it, clamping the value to 0–100.
        /// </summary>
        internal static void SetTest(float v) { if (MagiaEnergyPower.CanSwitch && MagiaEnergy.FlowTestCfg != null) { MagiaEnergy.FlowTestCfg.Value = UnityEngine.Mathf.Clamp(v, 0f, 100f); } }
        // 0.40.323: suwak testowego naplywu, tylko u wlaczajacego.
        internal static bool TestOn { get { return MagiaEnergy.TestFlowOn; } }
        /// <summary>
        /// Ignored for players who cannot switch; otherwise a request is passed to MagiaEnergy
        /// rather than a direct write.
        /// </summary>
        internal static void SetTestOn(bool on) { if (MagiaEnergyPower.CanSwitch) { MagiaEnergy.RequestTestFlowOn(on); } }
    }

    /// <summary>
    /// Tracks one continuous pour across grants and holds a growing load "wlew:dlugi" whose rate
    /// depends on how long the pour has lasted.
    /// </summary>
    internal static class MagiaPourLoad
    {
        /// <summary>
        /// Time.time when the current pour started, or -1 when idle.
        /// </summary>
        private static float _since = -1f;
        /// <summary>
        /// Time.time of the most recent pour grant, or -1 when idle.
        /// </summary>
        private static float _seen = -1f;
        /// <summary>
        /// Rate last sent to MagiaEnergy.Hold, used to skip unchanged re-holds.
        /// </summary>
        private static float _rate;
        private static bool _held;

        internal static void OnGrant(string id, float want)
        {
            // Counts only positive grants on ids that MagiaPourLoadRules treats as pour streams,
            // and only while flow is on.
            if (!MagiaEnergy.FlowOn || !(want > 0f) || !MagiaPourLoadRules.IsPourStream(id)) { return; }
            float now = Time.time;
            // Restart gets whether a pour is running, the last grant time and the 0.35 s gap. When
            // it says a new pour starts, any held load is dropped and the start time is reset.
            if (MagiaPourLoadRules.Restart(_since >= 0f, _seen, now, 0.35f))
            {
                if (_held) { MagiaEnergy.Release("wlew:dlugi"); _held = false; _rate = 0f; }
                _since = now;
            }
            _seen = now;
            // The rate is derived from elapsed pour time, so it changes as the pour continues.
            float rate = MagiaPourLoadRules.Rate(now - _since);
            if (rate > 0f)
            {
                // Re-holds only on the first hold or when the rate moved by more than 0.001, so an
                // unchanged rate is not re-sent on every grant.
                if (!_held || Mathf.Abs(rate - _rate) > 0.001f) { MagiaEnergy.Hold("wlew:dlugi", rate, GraceMode.None); }
                _held = true; _rate = rate;
            }
            else if (_held) { MagiaEnergy.Release("wlew:dlugi"); _held = false; _rate = 0f; }
        }

        internal static void Sweep()
        {
            // Nothing to do when idle.
            if (_since < 0f && !_held) { return; }
            // Clears when flow is off, when no grant arrived for more than 0.35 s, or when
            // Time.time is earlier than the last grant, i.e. the clock went back.
            if (!MagiaEnergy.FlowOn || Time.time - _seen > 0.35f || Time.time < _seen) { Clear(); }
        }

        internal static void Clear()
        {
            if (_held) { MagiaEnergy.Release("wlew:dlugi"); }
            // Returns to the idle state that OnGrant and Sweep test for (-1 times, no hold).
            _held = false; _since = -1f; _seen = -1f; _rate = 0f;
        }

        internal static bool Active { get { return _held; } }
        internal static float RateNow { get { return _rate; } }
    }

    internal static class MagiaEnergyPower
    {
        internal static ConfigEntry<bool> Cfg;
        internal static ConfigEntry<float> CapCfg;

        internal static void Bind(ConfigFile cfg)
        {
            Cfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "PrzyciskMocV1", true, new ConfigDescription("0.40.292: przycisk „Moc” w Księdze (zakładka Eitr). Administrator przełącza nim zakres energii dla wszystkich (eitr albo Juga Y), każdy gracz ustawia u siebie prędkość przepływu. Przy włączonym kluczu zmiana EnergiaZakresV1 działa od razu (u wszystkich); przy wyłączonym zakres jest czytany tylko przy starcie gry. Domyślnie włączone; domyślny zakres energii bez zmian (0 = eitr).", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Admin-only cap on the player's speed multiplier, limited to 1–10 and defaulting to
            // 2.
            CapCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "PrzeplywPredkoscMaxV1", 2f, new ConfigDescription("0.40.292: największy mnożnik prędkości przepływu, jaki gracz może sobie ustawić przyciskiem „Moc” (1 = bez zmiany). Domyślnie 2.", new AcceptableValueRange<float>(1f, 10f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // The scope listener is attached only if MagiaEnergy.ScopeCfg is already bound, so the
            // binding order matters. The handler refreshes scope only while the power button is
            // enabled.
            if (MagiaEnergy.ScopeCfg != null)
            {
                MagiaEnergy.ScopeCfg.SettingChanged += delegate(object s, EventArgs e) { if (On) { MagiaEnergy.RefreshScope(); } };
            }
        }

        internal static bool On
        {
            get { return Cfg != null && Cfg.Value; }
        }

        internal static bool IsAdmin
        {
            get
            {
                try
                {
                    // Errors from SynchronizationManager are logged and treated as not-admin.
                    return SynchronizationManager.Instance != null && SynchronizationManager.Instance.PlayerIsAdmin;
                }
                catch (Exception ex59)
                {
                    MagiaLog.Site("MagiaEnergyPower.IsAdmin#1", ex59);
                    return false;
                }
            }
        }

        internal static bool CanSwitch
        {
            get { return PowerRules.CanSwitch(IsAdmin, On); }
        }

        internal static bool IsY
        {
            get { return PowerRules.IsY(MagiaEnergy.Scope); }
        }

        // 0.40.292: przelacza zakres i pisze gotowa wartosc do profilu admina; BepInEx
        // od razu uruchamia proces zapisu i pcha wpis do synchronizacji do wszystkich.
        internal static void SwitchScope(bool y)
        {
            try
            {
                if (!CanSwitch || MagiaEnergy.ScopeCfg == null) { return; }
                int want = PowerRules.Target(y);
                // Writes and broadcasts only on a real change, but RefreshScope runs either way so
                // local state matches the current value.
                if (MagiaEnergy.ScopeCfg.Value != want)
                {
                    MagiaEnergy.ScopeCfg.Value = want;
                    Broadcast(MagiaEnergy.ScopeCfg.ConfigFile);
                }
                MagiaEnergy.RefreshScope();
            }
            catch (Exception ex60)
            {
                MagiaLog.Site("MagiaEnergyPower.SwitchScope#1", ex60);
            }
        }

        internal static void Broadcast(ConfigFile cf)
        {
            try
            {
                if (cf == null) { return; }
                // Save then Reload; a null file is ignored and failures are only logged.
                cf.Save();
                cf.Reload();
            }
            catch (Exception ex61)
            {
                MagiaLog.Site("MagiaEnergyPower.Broadcast#1", ex61);
            }
        }

        internal static float SpeedMax
        {
            // Falls back to 2 when the cap entry is not bound, then passes the value through
            // PowerRules.Cap.
            get { return PowerRules.Cap(CapCfg != null ? CapCfg.Value : 2f); }
        }

        internal static float Speed
        {
            get
            {
                try
                {
                    Player p = Player.m_localPlayer;
                    // Stays -1 when the key is absent. A present but unparseable value yields 0,
                    // because float.TryParse sets its out value to 0 on failure.
                    float stored = -1f;
                    string text;
                    if ((UnityEngine.Object)p != (UnityEngine.Object)null && p.m_customData != null && p.m_customData.TryGetValue("MR_YPredkosc", out text))
                    {
                        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out stored);
                    }

                    return PowerRules.Speed(stored, SpeedMax);
                }
                catch (Exception ex62)
                {
                    MagiaLog.Site("MagiaEnergyPower.Speed#1", ex62);
                    // Any error falls back to a neutral multiplier of 1.
                    return 1f;
                }
            }
        }

        internal static void SetSpeed(float v)
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (!On || (UnityEngine.Object)p == (UnityEngine.Object)null || p.m_customData == null) { return; }
                // Stored rounded, capped and formatted with one decimal in the invariant culture,
                // so Speed parses it back the same way on any locale.
                p.m_customData["MR_YPredkosc"] = PowerRules.Speed(PowerRules.Round(v), SpeedMax).ToString("0.0", CultureInfo.InvariantCulture);
            }
            catch (Exception ex63)
            {
                MagiaLog.Site("MagiaEnergyPower.SetSpeed#1", ex63);
            }
        }

        internal static float Scale(float flow)
        {
            // With the power button disabled the flow passes through unscaled.
            if (!On)
            {
                return flow;
            }

            return PowerRules.Scale(flow, Speed, true);
        }
    }

    internal static class MagiaQPay168
    {
        /// <summary>
        /// How long Q must be held, without blocking, before QHeldAlone reports true.
        /// </summary>
        internal const float ArmSeconds = 0.15f;
        /// <summary>
        /// Result cached for the current frame.
        /// </summary>
        private static bool s_qValue;
        /// <summary>
        /// Latched when block is pressed during a Q hold; cleared only when Q is released.
        /// </summary>
        private static bool s_qBlocked;
        /// <summary>
        /// Frame of the last evaluation, so repeated calls in one frame reuse s_qValue.
        /// </summary>
        private static int s_qFrame = -1;
        /// <summary>
        /// Time.time when the current Q hold began, or -1 when Q is up.
        /// </summary>
        private static float s_qSince = -1f;

        internal static bool Flow
        {
            get { return MagiaEnergy.FlowOn; }
        }

        internal static bool Pay(Player p, string flowId, float units, MagiaRuneId stat)
        {
            if ((UnityEngine.Object)p == (UnityEngine.Object)null)
            {
                return false;
            }

            // Non-positive or NaN units mean nothing to pay, which counts as success.
            if (!(units > 0f))
            {
                return true;
            }

            if (Flow)
            {
                float cost = MagiaEnergy.SatStreamCost(units);
                if (!(cost > 0f))
                {
                    return true;
                }

                // In flow mode the cost is granted under flowId and succeeds when at least 99.9%
                // arrives; a cost of 2 needs 1.998. No eitr stat is recorded here, and the caller
                // must call End(flowId) to drop the stream.
                return MagiaEnergy.FlowGrant(flowId, cost) >= cost * 0.999f;
            }

            float rate = Mathf.Max(0f, MagiaEnergy.Rate());
            // The raw check runs only when the rate is above 0.0001. Example: 5 units at rate 0.5
            // requires 2.5 raw eitr.
            if (rate > 0.0001f && !MagiaEnergy.HaveRaw(p, units * rate))
            {
                return false;
            }

            MagiaEnergy.Pay(p, units, EnergyUse.Channel);
            MagiaRuneStats.AddEitr(stat, units);
            return true;
        }

        internal static bool LoadMode
        {
            get { return Flow && MagiaEnergy.BurdenOn; }
        }

        internal static bool Load(string loadId, float yPerSec)
        {
            // Returns the negation of BurdenHold's result.
            return !MagiaEnergy.BurdenHold(loadId, yPerSec);
        }

        internal static void Unload(string loadId)
        {
            try
            {
                MagiaEnergy.BurdenRelease(loadId);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaQPay168.Unload", ex);
            }
        }

        internal static void End(string flowId)
        {
            try
            {
                MagiaEnergy.FlowRelease(flowId);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaQPay168.End", ex);
            }
        }

        internal static float Shown(float unitsPerSec)
        {
            if (!Flow)
            {
                return unitsPerSec;
            }

            // Shows the flow cost of a per-second amount in flow mode, and the amount unchanged in
            // eitr mode, matching the Unit suffix.
            return MagiaEnergy.SatStreamCost(unitsPerSec);
        }

        internal static string Unit
        {
            get { return Flow ? " Y" : " eitru"; }
        }

        internal static string NoMoney
        {
            get { return Flow ? "za mało wolnego przepływu" : "zabrakło eitru"; }
        }

        internal static bool QHeldAlone()
        {
            try
            {
                // Later calls in the same frame return the cached answer, so every caller sees one
                // consistent state per frame.
                if (s_qFrame == Time.frameCount)
                {
                    return s_qValue;
                }

                s_qFrame = Time.frameCount;
                // Q is ignored while typing.
                bool qDown = !MagiaHotkeyGate.Typing && Input.GetKey(KeyCode.Q);
                bool blocking = Input.GetMouseButton(1) || ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock");
                // Releasing Q resets the hold timer and the block latch.
                if (!qDown)
                {
                    s_qBlocked = false;
                    s_qSince = -1f;
                    s_qValue = false;
                    return false;
                }

                // Blocking at any moment during the hold latches, so Q+block never arms, even
                // after block is let go, until Q is released.
                if (blocking)
                {
                    s_qBlocked = true;
                }

                if (s_qBlocked)
                {
                    s_qValue = false;
                    return false;
                }

                if (s_qSince < 0f)
                {
                    s_qSince = Time.time;
                }

                // Example: Q pressed at t=10.00 without blocking returns true from the first frame
                // at or after t=10.15.
                s_qValue = Time.time - s_qSince >= ArmSeconds;
                return s_qValue;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaQPay168.QHeldAlone", ex);
                return false;
            }
        }

        internal static bool CanUse(Player p)
        {
            // Only the local, living player outside place mode and the radial menu can use this.
            if ((UnityEngine.Object)p == (UnityEngine.Object)null || (UnityEngine.Object)p != (UnityEngine.Object)Player.m_localPlayer || p.IsDead() || p.InPlaceMode() || Hud.InRadial())
            {
                return false;
            }

            if (!MagiaCasterKit.TakesInput(p) || !MagiaBookAccess.InHandForInput(p))
            {
                return false;
            }

            // Refuses whenever MagiaBindrune.Active is zero or more.
            if (MagiaBindrune.Active >= 0)
            {
                return false;
            }

            return true;
        }
    }

    internal static class MagiaEnergyRaidhoWave
    {
        internal const string WalkId = "raidho:fala";
        internal const string LiftId = "raidho:lewitacja";
        private static bool s_walkHeld;
        private static bool s_liftHeld;
        private static readonly EnergyDrainState s_drain = new EnergyDrainState();

        internal static bool Flow
        {
            get { return MagiaEnergy.FlowOn; }
        }

        /// <summary>
        /// Returns whether this frame's walking wave is paid.
        /// </summary>
        internal static bool WalkPay(float dt)
        {
            if (MagiaEnergy.FlowOn)
            {
                float free = MagiaEnergy.FlowFree;
                // In flow mode, starting needs at least 1 free Y. Once held, the hold continues
                // until free flow falls below -0.01, so small dips do not cut it off.
                if (!s_walkHeld && free < 1f)
                {
                    return false;
                }

                if (s_walkHeld && free < -0.01f)
                {
                    WalkRelease();
                    return false;
                }

                // The hold is re-issued with 1 on every paid call.
                MagiaEnergy.Hold(WalkId, 1f, GraceMode.None);
                s_walkHeld = true;
                return true;
            }

            // In eitr mode any leftover flow hold is dropped first, then 1 is drained over dt;
            // success needs a Drain result of at least 0.999.
            WalkRelease();
            return MagiaEnergy.Drain(1f, dt, EnergyUse.Channel, s_drain, 1f) >= 0.999f;
        }

        internal static void WalkRelease()
        {
            if (s_walkHeld)
            {
                MagiaEnergy.Release(WalkId);
                s_walkHeld = false;
            }
        }

        internal static bool LiftStart()
        {
            if (MagiaEnergy.FlowOn)
            {
                // Flow mode needs LiftLoadY free before the load is held.
                if (MagiaEnergy.FlowFree < RaidhoWaveRules.LiftLoadY)
                {
                    return false;
                }

                MagiaEnergy.Hold(LiftId, RaidhoWaveRules.LiftLoadY, GraceMode.None);
                s_liftHeld = true;
                return true;
            }

            // Eitr mode pays a one-off 10 as a cast and leaves s_liftHeld false, so LiftHold and
            // LiftRelease do nothing afterwards.
            return MagiaEnergy.Spend(10f, EnergyUse.Cast);
        }

        internal static void LiftHold()
        {
            if (s_liftHeld)
            {
                // Re-holds the same load on each call while a flow-mode lift is active.
                MagiaEnergy.Hold(LiftId, RaidhoWaveRules.LiftLoadY, GraceMode.None);
            }
        }

        internal static void LiftRelease()
        {
            if (s_liftHeld)
            {
                MagiaEnergy.Release(LiftId);
                s_liftHeld = false;
            }
        }
    }

    internal static class MagiaEnergyRest930
    {
        internal static bool FlowOn
        {
            get { return MagiaEnergy.FlowOn; }
        }

        internal static float BurdenNow
        {
            get { return MagiaEnergy.Burden; }
        }

        /// <summary>
        /// Same rules as the Norn pour: non-positive or NaN requests, or flow off, return 0; grants
        /// are never negative.
        /// </summary>
        internal static float MenhirGrant(float want)
        {
            if (!(want > 0f) || !MagiaEnergy.FlowOn)
            {
                return 0f;
            }

            return Math.Max(0f, MagiaEnergy.FlowGrant("wlew:Menhir", want));
        }

        internal static void MenhirRelease()
        {
            MagiaEnergy.FlowRelease("wlew:Menhir");
        }

        /// <summary>
        /// Pure forwards to the owners of these entries, so callers here need no direct reference
        /// to them.
        /// </summary>
        internal static void CloudEntries(List<MagiaRules930.LoadEntry> outList)
        {
            MagiaEnergyRaidhoCloud.SleepEntries(outList);
        }

        internal static void BindEntries(List<MagiaRules930.LoadEntry> outList)
        {
            MagiaFlow549.SleepEntries(outList);
        }

        internal static float RemoveClouds(IList<int> idx)
        {
            return MagiaEnergyRaidhoCloud.SleepRemove(idx);
        }

        internal static bool RemoveBind(int id)
        {
            return MagiaFlow549.SleepRemove(id);
        }
    }

    internal static class MagiaSealFlow
    {
        internal static ConfigEntry<bool> Cfg;
        internal const string Id = "wlew:TiwazPieczec";

        internal static void Bind(ConfigFile cfg)
        {
            Cfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "TiwazWlewPieczecZPrzeplywuV1", true, new ConfigDescription("0.40.341: wlew E w pieczęć Tiwaz na wrogu płaci z PRZEPŁYWU Y, nie z eitru gry (tempo: TiwazWlewEitrNaSekundeV1; wchodzi tyle, ile przyzna wolny przepływ). Od 0.40.589 Tiwaz nie krwawi, a wlew E w pieczęć na wrogu jest wyłączony – klucz nie ma dziś wpływu na grę. Działa tylko przy EnergiaZakresV1 = 5; domyślnie włączony; wyłączony (albo zakres 0–4) = wlew z eitru gry.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        internal static bool On
        {
            // Active only when the key is on and the energy scope matches 5, as decided by
            // SealFlowRules.
            get { return SealFlowRules.Active(Cfg != null && Cfg.Value, MagiaEnergy.Scope, 5); }
        }

        internal static float Grant(float ratePerSec, float dt)
        {
            // The per-tick amount comes from rate and dt; nothing is requested from the ledger
            // when it is not positive.
            float want = SealFlowRules.Want(ratePerSec, dt);
            if (!(want > 0f))
            {
                return 0f;
            }

            // The granted amount is passed to SealFlowRules.Spend along with the request to get
            // the returned value.
            return SealFlowRules.Spend(MagiaEnergy.FlowGrant(Id, want), want);
        }

        internal static void End()
        {
            MagiaEnergy.FlowRelease(Id);
        }
    }
    internal static class MagiaSowiloEnergy627
    {
        internal static bool FlowMode
        {
            get { return MagiaEnergy.SatSowiloOn; }
        }

        internal static float EnergyFor(float power)
        {
            return MagiaEnergy.SatCost(2, power);
        }

        internal static void End()
        {
            // Releases the saturation stream; EndPour releases the separate pour stream.
            MagiaEnergy.FlowRelease("nasyc:Sowilo");
        }

        internal static void EndPour()
        {
            MagiaEnergy.FlowRelease("wlew:Sowilo");
        }

        internal static float Pour(Player p, float room, out float paid)
        {
            paid = 0f;
            // Room at or below 0.001 ends the pour stream and returns 0.
            if (!(room > 0.001f))
            {
                EndPour();
                return 0f;
            }

            if (MagiaEnergy.FlowOn)
            {
                // Flow mode asks for the whole room at once and leaves paid at 0; paid reports
                // only eitr spent.
                return MagiaEnergy.FlowGrant("wlew:Sowilo", room);
            }

            // Eitr mode pays at most one frame's deltaTime, capped by room. Example: room 0.5 and
            // deltaTime 0.016 pays 0.016, about 1 unit per second.
            float dt = Mathf.Min(room, Time.deltaTime);
            if (dt > 0f && MagiaEnergy.Have(p, dt))
            {
                MagiaEnergy.Pay(p, dt, EnergyUse.Pour);
                paid = dt;
                return dt;
            }

            return 0f;
        }
    }

    internal static class MagiaStartPool
    {
        internal static float Start(float start)
        {
            // 0.40.588: srodki z przeplywu. Gdy przeplyw wylaczony, wchodzi 0.
            return StartPoolRules.Start(start, MagiaEnergyTeardown.StartOn, MagiaEnergy.FlowOn ? MagiaEnergy.FlowFree : 0f);
        }

        internal static float Start(float start, float castCollected, bool paidFromFlow)
        {
            // Like the single-argument overload, but also passes what the cast collected and
            // whether it was paid from flow.
            return StartPoolRules.FromCast(start, MagiaEnergyTeardown.StartCastOn, paidFromFlow, castCollected, MagiaEnergyTeardown.StartOn, MagiaEnergy.FlowOn ? MagiaEnergy.FlowFree : 0f);
        }
    }

    internal static class MagiaStationFlow
    {
        internal static ConfigEntry<bool> Cfg;
        internal const string Id = "wlew:Stacja";

        internal static void Bind(ConfigFile cfg)
        {
            Cfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "StacjaLadowanieZPrzeplywuV1", true, new ConfigDescription("0.40.343: ładowanie amuletu w stacji run (przytrzymanie przycisku) płaci z PRZEPŁYWU Y, nie z eitru gry: od 0.40.558 tyle Y na sekundę, ile masz wolnego przepływu (dawniej 30), nie ponad miejsce w amulecie, Gebo-dawca dolewa pierwszy (jak dotąd); wchodzi tyle, ile przyzna wolny przepływ; zwrot nadmiaru nie wraca do eitru gry. Działa tylko przy EnergiaZakresV1 = 5; domyślnie włączony; wyłączony (albo zakres 0–4) = dawne ładowanie z eitru gry.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        internal static bool On
        {
            // Active only when the key is on and the energy scope matches 5.
            get { return StationFlowRules.Active(Cfg != null && Cfg.Value, MagiaEnergy.Scope, 5); }
        }

        internal static float Grant(float ask)
        {
            if (!(ask > 0f))
            {
                return 0f;
            }

            // Non-positive or NaN asks return 0; otherwise the grant and the ask go to
            // StationFlowRules.Take to get the result.
            return StationFlowRules.Take(MagiaEnergy.FlowGrant(Id, ask), ask);
        }

        internal static void End()
        {
            MagiaEnergy.FlowRelease(Id);
        }
    }
}
