/*
 * The plugin's entry component: Unity calls Awake, then Start, then Update every frame, all on
 * this one object. Awake binds configuration with per-change saving switched off and runs
 * AwakeCore. AwakeCore registers content, binds keys, creates the shared Harmony instance, applies
 * patches and attaches helper components to the plugin's game object. A single Config.Save follows
 * in Awake's finally. Start uses that Harmony instance and logs the startup lines. UpdateBody then
 * runs a fixed chain of per-frame ticks, mostly isolated by try/catch and timed through
 * MagiaPomiar, plus an RPC-ensure group at most once per two seconds.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using RuneOfPertho;
using MagiaRuniczna;
using MagiaRuniczna.Core;
using MagiaRuniczna.WspolneSkrzynie;

namespace MagiaRuniczna
{
    // BepInPlugin registers the plugin under the three constants below. The hard dependency on
    // Jotunn means BepInEx loads this plugin only when Jotunn is present, and loads it after
    // Jotunn. Each soft dependency only affects load order: when that plugin is installed it loads
    // first, and when it is absent this plugin still loads.
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("telnoza.runeoflight", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("telnoza.runeofcalming", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("telnoza.danceofmacabre", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("telnoza.runeofshelter", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("telnoza.runeofhealing", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("telnoza.runeofisaz", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("telnoza.runeofjeran", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("telnoza.runeofeihwaz", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("telnoza.runeofkenaz", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("telnoza.runeofraidho", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("telnoza.runeoffehu", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("telnoza.runeoftiwaz", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("telnoza.runeofmannaz", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("telnoza.runeofuruz", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("telnoza.runeofthurisaz", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("telnoza.runeofnaudiz", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class MagiaRunicznaPlugin : BaseUnityPlugin
    {
        // BepInEx names the plugin's configuration file after this GUID, and the same string is
        // the Harmony id created in AwakeCore. Changing it therefore points the plugin at a
        // different config file and a different patch owner.
        public const string PluginGUID = "telnoza.magiaruniczna";
        // Used as the {0} argument of the string.Format release-note lines near the end of
        // AwakeCore, so it appears in the log rather than being hard-coded there.
        public const string PluginName = "Rune World";
        // Besides the BepInPlugin attribute, this value feeds the Jotunn network compatibility
        // check declared on the class, where patch strictness compares all three parts between
        // server and clients. Many LogHist lines below spell the same version out as literal text
        // instead of reading this constant, so those lines keep their own copy.
        public const string PluginVersion = "0.42.218";

        // Assigned in AwakeCore right after the font cache and cast-busy resets. It stays null
        // before that, so static code reading it earlier gets null.
        internal static MagiaRunicznaPlugin Instance;
        // Set to the plugin's BepInEx Logger in AwakeCore. LogHist uses a null-conditional call,
        // so history lines issued before that assignment are dropped, while Start and AwakeCore
        // call Log.LogInfo and Log.LogError directly after it is set.
        internal static ManualLogSource Log;
        // Bound in AwakeCore under section "1 - Grimuar" with KeyCode.BackQuote as default. The
        // key name ends in V2, so a saved value under an older key name is not read.
        internal static ConfigEntry<KeyCode> CodexKey;

        // Wspolny flag logow historii zmian (0.40.787): jedna wlasciwosc
        // zamiast setki surowych Log.LogInfo("Rune World ... – 0.40.xxx:").
        internal static ConfigEntry<bool> HistoriaZmianCfg;
        // Bound in AwakeCore with default true; its description calls it a local setting that
        // switches the open-book layout.
        internal static ConfigEntry<bool> BookDesignV1;
        // Bound with default false; per its description it only takes effect after a game restart,
        // because it is read when the pillar is built rather than every frame.
        internal static ConfigEntry<bool> PillarStandardShader;
        // Holds the GrimuarUI component added as the last component in AwakeCore; the component
        // itself lives on the plugin's game object.
        private GrimuarUI _grimuar;
        // The main Harmony instance, created in AwakeCore under PluginGUID and passed to nearly
        // every Apply, Init and ApplyHooks call there, and again to MagiaEitrCap.Reorder in Start.
        // The log limiter uses a separate Harmony instance with its own id.
        private Harmony _harmony;
        // Time.time after which the throttled RPC-ensure block of UpdateBody may run again. It
        // starts at 0, so the block runs on the first frame and then at most once per two seconds.
        private float _rpcCheck;

        // Writes a release-note line only when the history key exists and is true. The string is
        // built by the caller before this check, so disabling the key saves the log write but not
        // the formatting.
        internal static void LogHist(string s)
        {
            // HistoriaZmianCfg is null until AwakeCore binds it, and its default is false, so on a
            // fresh config every call logs nothing until a player turns the key on.
            if (HistoriaZmianCfg != null && HistoriaZmianCfg.Value)
            {
                Log?.LogInfo(s);
            }
        }

        // Brackets the whole per-frame work with MagiaPomiar.Begin and EndFrame, so the per-tick
        // Mark calls inside UpdateBody fall within one measured frame. The early return inside
        // UpdateBody still reaches EndFrame, because that return only leaves UpdateBody.
        private void Update()
        {
            MagiaPomiar.Begin();
            UpdateBody();
            MagiaPomiar.EndFrame();
        }

        // Runs the mod's per-frame ticks in a fixed order. Most calls sit in their own try/catch
        // and report through MagiaLog.Site with a distinct label, so a throw in one tick skips
        // only that tick for the frame and the rest of the chain continues. The labels identify
        // the call site in the log, which is why each one differs.
        private void UpdateBody()
        {
            // First tick of the frame; the Mark(0) after it closes the segment labelled by
            // s_pomiarNazwy[0], which names this same call.
            try { MagiaShader949.TickGlass4144(); }
            catch (Exception e) { MagiaLog.Site("MagiaRunicznaPlugin.Update#Szklo", e); }
            // The index given to Mark matches the position of the preceding call in s_pomiarNazwy,
            // which is how the timing for this segment gets its name.
            MagiaPomiar.Mark(0);
            try { MagiaMaterialyGry.Straznik(); }
            catch (Exception e) { MagiaLog.Site("MagiaRunicznaPlugin.Update#Straznik", e); }
            MagiaPomiar.Mark(1);
            try { MagiaUsunietePrefaby.Tick(); }
            catch (Exception e) { MagiaLog.Site("MagiaRunicznaPlugin.Update#UsunietePrefaby", e); }
            MagiaPomiar.Mark(2);
            try { MagiaTestGra.Tick(); }
            catch (Exception e) { MagiaLog.Site("MagiaRunicznaPlugin.Update#TestGra", e); }
            MagiaPomiar.Mark(3);
            try { MagiaConfigPorzadek.Tick(); }
            catch (Exception e) { MagiaLog.Site("MagiaRunicznaPlugin.Update#Ustawienia", e); }
            MagiaPomiar.Mark(3);
            // This call has no try/catch, unlike its neighbours, so an exception from it leaves
            // UpdateBody for this frame and every tick after it is skipped until the next frame.
            MagiaStarRitual.Tick();
            MagiaPomiar.Mark(4);
            try { MagiaCircleDiag4162.Tick(); }
            catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#4162", e); }
            MagiaPomiar.Mark(5);
            try { MagiaChronicle.Tick(); }
            catch (Exception e) { MagiaLog.Site("MagiaRunicznaPlugin.Update#Kronika", e); }
            MagiaPomiar.Mark(6);
            // Also called without try/catch, so a throw here ends the rest of UpdateBody for the
            // frame in the same way.
            MrNet.Tick();
            MagiaPomiar.Mark(7);
            try { MagiaTrailEditor.Tick(); }
            catch (Exception e) { MagiaLog.Site("MagiaRunicznaPlugin.Update#Szlaki", e); }
            MagiaPomiar.Mark(8);
            try { MagiaExtraSlotsDrive.TickRefresh(); }
            catch (Exception e) { MagiaLog.Site("MagiaRunicznaPlugin.Update#ESRefresh", e); }
            MagiaPomiar.Mark(9);
            try { MannazVision.Tick(); }
            catch (Exception e) { MagiaLog.Site("MagiaRunicznaPlugin.Update#Wzrok", e); }
            MagiaPomiar.Mark(10);
            try { MagiaPentagramPins.Tick(); }
            catch (Exception e) { MagiaLog.Site("MagiaRunicznaPlugin.Update#Pieczec", e); }
            MagiaPomiar.Mark(11);
            // UpiornyGon, MagiaZjawy and MagiaEhwazCalm run before the next Mark, so their
            // combined time lands in the single segment that s_pomiarNazwy labels with
            // UpiornyGon.Tick.
            try { UpiornyGon.Tick(); }
            catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#Gon", e); }
            try { MagiaZjawy.Tick(); }
            catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#Zjawy", e); }
            try { MagiaEhwazCalm.Tick(); }
            catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#EhwazCalm", e); }
            MagiaPomiar.Mark(12);
            try { MagiaItemBadge.Tick(); }
            catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#U604", e); }
            MagiaPomiar.Mark(13);
            try { MagiaFlow549.Tick(); }
            catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#U549", e); }
            MagiaPomiar.Mark(14);
            try { MagiaLifeSweep.Tick(); }
            catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#W568", e); }
            MagiaPomiar.Mark(15);
            try { MagiaObjSpell.Tick(); }
            catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#O567", e); }
            MagiaPomiar.Mark(16);
            try { MagiaRedukcja.Tick(); }
            catch (Exception e) { MagiaLog.Site("MagiaRunicznaPlugin.Update#Redukcja703", e); }
            MagiaPomiar.Mark(17);
            try { MagiaEnergyRaidhoCloud.TickLoad(); }
            catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#L926", e); }
            MagiaPomiar.Mark(18);
            try { MagiaCircleUpkeep.Tick(); }
            catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#U502", e); }
            MagiaPomiar.Mark(19);
            try { MagiaPasEssenceAuth.Tick(); }
            catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#U688Ess", e); }
            MagiaPomiar.Mark(20);
            try { MagiaEnergySummons.Tick(); }
            catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#S42", e); }
            MagiaPomiar.Mark(21);
            // The regen step that follows uses the same class, so this plain Tick runs first each
            // frame and the regeneration second.
            try { MagiaEitrProgress.Tick(); }
            catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#1", e); }
            MagiaPomiar.Mark(22);
            // Regeneration is skipped entirely while MagiaEnergyOwnMods.Off is true. The local
            // player is passed as is, without a null check here, together with the frame's
            // Time.deltaTime, so the amount scales with frame duration.
            try { if (!MagiaEnergyOwnMods.Off) MagiaEitrProgress.TickRegen(Player.m_localPlayer, Time.deltaTime); }
            catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#2", e); }
            MagiaPomiar.Mark(23);
            try { MagiaTeleportWatch.Tick(); }
            catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#tp", e); }
            MagiaPomiar.Mark(24);
            try { MagiaHudGate.Tick(); }
            catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#6", e); }
            MagiaPomiar.Mark(25);
            try { MagiaPoolHover.Tick(); }
            catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#5", e); }
            MagiaPomiar.Mark(26);
            // Ensure is called every frame rather than once, so whatever it sets up is re-checked
            // continuously; the catch keeps a failing check from stopping the later ticks.
            try { MagiaSupplyDelivery.Ensure(); }
            catch (Exception ex) { MagiaLog.Site("SupplyDelivery.Ensure", ex); }
            MagiaPomiar.Mark(27);
            try { PillarAnsuz.Tick(); }
            catch (Exception ex) { MagiaLog.Site("PillarAnsuz.Tick", ex); }
            MagiaPomiar.Mark(28);
            try { MagiaOdyn.Tick(); }
            catch (Exception ex) { MagiaLog.Site("MagiaOdyn.Tick", ex); }
            MagiaPomiar.Mark(29);
            try { MagiaSmokeTest.TickReady(); }
            catch (Exception ex) { MagiaLog.Site("Smoke.TickReady", ex); }
            MagiaPomiar.Mark(30);
            try { MagiaBifrostMapView.Tick(); }
            catch (Exception ex) { MagiaLog.Site("Bifrost.Mapa.Tick", ex); }
            MagiaPomiar.Mark(31);

            // Called every frame on every instance of the game, not only on a server; any
            // server-only behaviour depends on the method itself.
            try { MagiaBifrostPiece.ServerPulse(); }
            catch (Exception ex) { MagiaLog.Site("Bifrost.Puls", ex); }
            MagiaPomiar.Mark(32);
            try { MagiaStones930.Tick(); }
            catch (Exception ex) { MagiaLog.Site("Stones930.Tick", ex); }
            MagiaPomiar.Mark(33);

            try { MagiaNornBoot.Tick(); }
            catch (Exception ex) { MagiaLog.Site("Norn937.Tick", ex); }
            MagiaPomiar.Mark(34);

            try { MagiaEngineer946.Tick(); }
            catch (Exception ex) { MagiaLog.Site("Engineer946.Tick", ex); }
            MagiaPomiar.Mark(35);

            try { MagiaTeczoweBackfill965.Tick(); }
            catch (Exception ex) { MagiaLog.Site("Teczowe965.Tick", ex); }
            MagiaPomiar.Mark(36);

            try { MagiaZywiolaki989.Tick(); }
            catch (Exception ex) { MagiaLog.Site("Zyw989.Tick", ex); }
            MagiaPomiar.Mark(37);

            // Called without try/catch; a throw here returns from UpdateBody before the throttled
            // RPC block, so that block also does not run on such a frame.
            MagiaPaproc978.Tick();

            MagiaPomiar.Mark(38);
            // Everything below is throttled: on frames where Time.time has not reached _rpcCheck,
            // UpdateBody stops here and Marks 38 to 47 are not hit, but Update still calls
            // EndFrame.
            if (Time.time < _rpcCheck)
                return;
            // The next allowed run is set before the calls, so a throwing call does not make the
            // block repeat every frame. For example, a run at Time.time 10.0 sets 12.0, and the
            // block next runs on the first frame whose time is 12.0 or later.
            _rpcCheck = Time.time + 2f;
            // Each EnsureRpc is retried every two seconds for the whole session rather than once
            // at startup, so a registration that was not possible earlier, or that needs redoing,
            // is picked up on a later pass.
            try { MagiaNornBoot.EnsureRpc(); }
            catch (Exception ex) { MagiaLog.Site("Norn937.EnsureRpc", ex); }
            MagiaPomiar.Mark(39);
            try { MagiaStones930.EnsureRpc(); }
            catch (Exception ex) { MagiaLog.Site("MagiaRunicznaPlugin.Update#930", ex); }
            MagiaPomiar.Mark(40);
            try { MagiaAmuletCharge.EnsureRpc(); }
            catch (Exception ex) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#7", ex); }
            MagiaPomiar.Mark(41);
            try { MagiaMyCircles.EnsureRpc(); }
            catch (Exception ex) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#3", ex); }
            MagiaPomiar.Mark(42);
            try { MagiaAltarPiece.EnsureRpc(); }
            catch (Exception ex) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#altar", ex); }
            MagiaPomiar.Mark(43);
            try { MagiaEnergy.EnsureTestFlowRpc(); }
            catch (Exception ex) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#testflow", ex); }
            MagiaPomiar.Mark(44);
            // Both Studnia calls share one try, so when EnsureRpc throws, TickPending966 is
            // skipped for this pass. Pending work handled there advances only at the two-second
            // cadence, never per frame.
            try
            {
                MagiaStudnia963Piece.EnsureRpc();
                MagiaStudnia963Piece.TickPending966();
            }
            catch (Exception ex) { MagiaLog.Site("Studnia966.Rpc", ex); }
            MagiaPomiar.Mark(45);
            // Deferred jewelry retries happen at most once per two seconds because they sit behind
            // the throttle.
            try { MagiaJewelryEquip.RetryEsDeferred966(); }
            catch (Exception ex) { MagiaLog.Site("Jewelry966.Retry", ex); }
            MagiaPomiar.Mark(46);
            // Although named Tick, this call is inside the throttled block, so it runs at most
            // once per two seconds rather than every frame.
            try { MagiaGlyphLimits.Tick(); }
            catch (Exception ex) { MagiaLog.Site("MagiaRuniczna/MagiaRunicznaPlugin.Update#glyph", ex); }
            MagiaPomiar.Mark(47);
        }

        // Unity calls Start after Awake and before the first Update, so everything AwakeCore
        // created, including _harmony and the bound history key, is already in place here. Each
        // step has its own try/catch, so a failure in one does not stop the others.
        private void Start()
        {
            // Passes the Harmony instance created in AwakeCore. The error is logged with a fixed
            // prefix and startup continues.
            try { MagiaEitrCap.Reorder(_harmony); } catch (Exception e) { Log.LogError("Limit eitru – kolejność: " + e); }
            // Prebuild runs here, once Awake has completed, rather than during Awake; failures are
            // logged and Start continues.
            try { MagiaRuneStationPanel.Prebuild(); } catch (Exception e) { Log.LogError("Stacja run – krążki: " + e); }
            try
            {
                // These five lines go through LogHist and appear only when the history key is
                // true; the Log.LogInfo startup line after them always prints.
                LogHist("Rune World 0.42.218 - CraftTake/Kolektor overflow→ground + blank rune tip; [809]");
                LogHist("Rune World 0.42.218 - szafa MayUseNow claim+take + Przetwornik hold-latch; [810]");
                LogHist("Rune World 0.42.218 - Przetwornik klik Ładuj/Wstrzymaj + Krąg Twórz mimo zajętego gniazda + szafa: stary znacznik „w użyciu”/stare wpisy nie blokują, liczba w młotku (TMP); [812]");
                LogHist("Rune World 0.42.218 - szafa/skrzynie w młotku i warsztatach NAPRAWDĘ podpięte (dotąd łatki nie wchodziły – brak PatchAll), materiał z szafy/skrzyni do plecaka tuż przed zużyciem, zwykłe skrzynie bez CFC; [813]");
                LogHist("Rune World 0.42.218 - T1-T6 + hold-latch FAIL-old/PASS-new harness; [811]");
                // Always logged, regardless of the history key; the text comes from
                // MagiaEnergy.StartupLine at the moment Start runs, after every energy Bind in
                // AwakeCore.
                Log.LogInfo($"Rune World {PluginVersion} – {MagiaEnergy.StartupLine()}");
            }
            catch (Exception e) { Log.LogError("Linia startowa energii: " + e); }
            try
            {
                // Debug key, default false. When true it only sets MagiaSmokeTest.Requested; the
                // per-frame MagiaSmokeTest.TickReady in UpdateBody is the entry point of the same
                // class.
                if (Config.Bind("Debug", "TestyStartoweSmokeV1", false, "Uruchom MagiaSmokeTest przy starcie (log spam). Domyślnie wyłączone.").Value)
                    MagiaSmokeTest.Requested = true;
                // These binds run after Awake has restored SaveOnConfigSet, so they are not
                // covered by Awake's single Config.Save and follow whatever save-on-set setting
                // the config had before.
                MagiaFoodDecay.Bind(Config);
                // Binding the same section and key again makes BepInEx return the entry already
                // bound in AwakeCore, so this reassigns the same object. AwakeCore's earlier bind
                // is what lets LogHist work during startup.
                HistoriaZmianCfg = Config.Bind("Debug", "HistoriaZmianWLoguV1", false,
                    new ConfigDescription("0.40.787: loguj historię zmian wersji przy starcie (domyślnie wyłączone)."));
            }
            catch (Exception e) { Log.LogError("Testy startowe: " + e); }
        }

        // Sets up timing, turns off save-on-set, binds the creature flag, runs AwakeCore, and in a
        // finally block saves once and restores the save setting. Because the finally has no
        // catch, an exception from AwakeCore still propagates after the save and restore.
        private void Awake()
        {
            // Start timestamp for the Awake duration; the matching subtraction happens in the
            // finally below, so the duration is recorded even when AwakeCore throws.
            MagiaPomiar.StartAwakeTicks = System.Diagnostics.Stopwatch.GetTimestamp();
            // Hands the per-tick label table to MagiaPomiar before any Mark call can occur, since
            // Update only starts after Awake.
            MagiaPomiar.Init(s_pomiarNazwy);
            // Jeden zapis konfiguracji po całym starcie moda zamiast po każdym Bind.
            // Wszystkie Binds wykonuje ten sam wątek, więc tymczasowe SaveOnConfigSet=false
            // obejmuje je wszystkie; wyjątek nie zostawia wyłączonego zapisu.
            bool zapiszOnConfigSet = Config.SaveOnConfigSet;
            // The previous value was saved into a local first so the finally can restore it
            // exactly. While this is off, Bind calls and .Value assignments in AwakeCore do not
            // write the file one at a time.
            Config.SaveOnConfigSet = false;
            try
            {
                // Read before AwakeCore so the resulting MagiaZywiolaki970Rules.Enabled is already
                // set when the registration and patch calls in AwakeCore run. Its description says
                // the change needs a game restart and the same value on server and all players.
                bool bindFlag = Config.Bind(
                    "Zywiolaki",
                    "ZywiolakiWlaczoneV1",
                    true,
                    new ConfigDescription(
                        "0.40.973: Żywiołaki w grze (rejestracja stworów, dzikie pojawianie się, " +
                        "Przywołanie w Studni Odyna, kapliczki). Działa po ponownym uruchomieniu gry; " +
                        "ustaw tak samo na serwerze i u wszystkich graczy."))
                    .Value;
                // The final flag is combined by EnabledOf from the config value and
                // MagiaSwiat955.ZywiolakiTest970(), so the config value alone does not decide it.
                // If this block throws, the failure is logged and Enabled is left as it was.
                MagiaZywiolaki970Rules.Enabled = MagiaZywiolaki970Rules.EnabledOf(bindFlag, MagiaSwiat955.ZywiolakiTest970());
            }
            catch (Exception e) { MagiaLog.Site("Plugin.Zyw970Flag", e); }
            // AwakeCore has no catch of its own around most steps, so the finally guarantees the
            // save and restore even when a step throws partway.
            try { AwakeCore(); } finally
            {
                // A failing save is only logged as a warning, and because it has its own try, the
                // restore on the next line still runs.
                try { Config.Save(); } catch (Exception e) { base.Logger.LogWarning("Zapis konfiguracji po starcie: " + e.Message); }
                // Restores the caller's setting; from here on, later binds such as those in Start
                // save according to that original value.
                Config.SaveOnConfigSet = zapiszOnConfigSet;
                // Elapsed Awake time in Stopwatch ticks, not milliseconds: divide by
                // Stopwatch.Frequency for seconds. For example, 25,000,000 ticks at a frequency of
                // 10,000,000 is 2.5 seconds.
                MagiaPomiar.AwakeTicks = System.Diagnostics.Stopwatch.GetTimestamp() - MagiaPomiar.StartAwakeTicks;
            }
        }

        // Order matters throughout: statics and the logger first, then config binds, then content
        // registration, then more binds, then one Harmony instance and every patch, then
        // components attached to this game object. Calls without try/catch abort the rest of
        // AwakeCore when they throw; the guarded ones log through MagiaLog.Site and let startup
        // continue.
        private void AwakeCore()
        {
            // Both resets run before Instance is assigned, so static state left over from an
            // earlier load is cleared before anything can use it.
            MagiaTmpFont.ClearCache();
            MagiaCastBusy.Reset();
            // Instance and Log are set before any Log.LogInfo call below; LogHist needs Log plus
            // the history key bound a few lines later.
            Instance = this;
            Log = Logger;
            try
            {
                // Read before the log limiter is applied, so MagiaLogLimit.Apply already sees
                // whether full logging was requested. The description says the default keeps at
                // most three ordinary entries of the same kind.
                MagiaLogLimit.Szczegolowo = Config.Bind("Debug", "SzczegolowyDziennikV1", false,
                    new ConfigDescription("0.42.30: pełny dziennik moda (domyślnie zwykłe wpisy tego samego rodzaju zapisują się najwyżej 3 razy).")).Value;
                // Uses its own Harmony id, separate from _harmony, so these patches are owned
                // separately and exist before the main instance is created.
                MagiaLogLimit.Apply(new Harmony("magiaruniczna.loglimit"));
            }
            catch (Exception e) { base.Logger.LogError("LogLimit: " + e); }
            try
            {
                // Bound here, early, so LogHist calls during AwakeCore and Start can see the
                // value; the same bind in Start later returns this entry.
                HistoriaZmianCfg = Config.Bind("Debug", "HistoriaZmianWLoguV1", false,
                    new ConfigDescription("0.40.787: loguj historię zmian wersji przy starcie (domyślnie wyłączone)."));
            }
            catch (Exception e) { base.Logger.LogError("HistoriaZmian cfg: " + e); }
            // base.Logger is the same object just stored in Log; this line prints unconditionally.
            base.Logger.LogInfo("Rune World " + PluginVersion + " – start");
            try
            {
                // Receives the plugin itself; a failure is reported under its own site label and
                // AwakeCore continues.
                MagiaVersionLog.LogAtStart(this);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaRunicznaPlugin.Awake#VersionLog", ex); }
            // MrSpec.Load is passed as a method group to MrLog.Guard together with two labels, so
            // Guard decides how and whether it runs.
            Core.MrLog.Guard("Spec", "Awake", Core.MrSpec.Load);

            // Setting and key names are the identifiers in the config file; a new key name creates
            // a new entry with the default, and the old value stays unused.
            BookDesignV1 = Config.Bind(
                "1 - Grimuar",
                "KsiegaAtlasV1",
                true,
                "Ciemna otwarta Księga: spis znaków, menu górne i zakładki zastosowań runy. Ustawienie lokalne; " +
                "wyłącz, aby wrócić do poprzedniego układu.");
            CodexKey = Config.Bind(
                "1 - Grimuar",
                "KlawiszGrimuaruV2",
                KeyCode.BackQuote,
                "Otwórz / zamknij Grimuar Runów. Domyślnie tylda / BackQuote (klawisz ` ~, zwykle lewy od 1).");
            // Section, key, default and description are fixed here; the description states the
            // effect needs a restart.
            PillarStandardShader = Config.Bind(
                "1 - Grimuar",
                "SlupShaderStandardV1",
                false,
                "0.36.97: Słup runiczny rysowany wbudowanym shaderem Standard zamiast materiału drewna z gry " +
                "(zapasowo, gdyby słup dalej był zły). Działa po ponownym uruchomieniu gry.");
            // Unguarded binds: an exception in MagiaSynergy or CircleLifetime ends AwakeCore,
            // while the two wrapped binds beside them only log.
            MagiaSynergy.BindConfig(Config);
            try { MagiaTeczoweBackfill965.Bind(Config); } catch (Exception e) { MagiaLog.Site("Plugin.Backfill965", e); }
            CircleLifetime.Bind(Config);
            try { MagiaPoolDiag.Bind(Config); } catch (Exception e) { MagiaLog.Site("Plugin.PoolDiag879", e); }

            // These registrations have no try/catch, so a failure stops AwakeCore and nothing
            // after it is registered, bound or patched. The Awake finally still saves the config.
            MagiaHammerTab.Register();
            MagiaPillar.Register();
            MagiaNightLamp.Register();
            MagiaRuneStation.Register();
            MagiaAmulet.Register();
            MagiaAltar.Register();
            MagiaEssence.Register();
            MagiaOdlamek955.Register();
            MagiaWardStone.Register();
            MagiaPasItem.Register();
            MagiaWardGunPiece.Register();
            MagiaEmblem.Register();
            MagiaConverter.Register();
            MagiaSzafa.Register();
            // From here each registration is wrapped, so one failing module is logged under its
            // own site name and the rest still register.
            try { MagiaNornBoot.Register(); } catch (Exception e) { MagiaLog.Site("Plugin.Norn937", e); }
            try { MagiaStones930.Register(); } catch (Exception e) { MagiaLog.Site("Plugin.Kamienie930", e); }
            try { MagiaBudowle938.Register(); } catch (Exception e) { MagiaLog.Site("Plugin.Budowle938", e); }
            try { MagiaPodesty411.Register(); } catch (Exception e) { MagiaLog.Site("Plugin.Podesty411", e); }
            try { MagiaPieceAudit418.Hook(); } catch (Exception e) { MagiaLog.Site("Plugin.Piece418", e); }
            try { MagiaTeczowe960.Register(); } catch (Exception e) { MagiaLog.Site("Plugin.Teczowe960", e); }
            try { MagiaStudnia963.Register(); } catch (Exception e) { MagiaLog.Site("Plugin.Studnia963", e); }
            try { MagiaRosliny971.Register(); } catch (Exception e) { MagiaLog.Site("Plugin.Rosliny971", e); }
            try { MagiaPalisada971.Register(); } catch (Exception e) { MagiaLog.Site("Plugin.Palisada971", e); }
            try { MagiaKraina4177.Register(); } catch (Exception e) { MagiaLog.Site("Plugin.Kraina4177", e); }
            try { MagiaZywiolaki970.Register(); } catch (Exception e) { MagiaLog.Site("Plugin.Zywiolaki970", e); }
            try { MagiaChaos4156.Register(); } catch (Exception e) { MagiaLog.Site("Plugin.Chaos4156", e); }
            try { MagiaBudowle972.Register(); } catch (Exception e) { MagiaLog.Site("Plugin.Budowle972", e); }
            try { MagiaEngineer946.Register(); } catch (Exception e) { MagiaLog.Site("Plugin.Engineer946", e); }
            try { MagiaDekoracje944.Register(); } catch (Exception e) { MagiaLog.Site("Plugin.Dekoracje944", e); }
            try { MagiaLozko4156.Register(); } catch (Exception e) { MagiaLog.Site("Plugin.Lozko4156", e); }
            try { MagiaPalenisko4156.Register(); } catch (Exception e) { MagiaLog.Site("Plugin.Palenisko4156", e); }
            try { MagiaDrzwi4156.Register(); } catch (Exception e) { MagiaLog.Site("Plugin.Drzwi4156", e); }
            try { MagiaSwiat955.Register(); } catch (Exception e) { MagiaLog.Site("Plugin.Swiat955", e); }
            try { MagiaIkony951.Register(); } catch (Exception e) { MagiaLog.Site("Plugin.Ikony951", e); }
            try { MagiaMikstury944.Register(); } catch (Exception e) { MagiaLog.Site("Plugin.Mikstury944", e); }
            try { MagiaKociolek964Recipes.Register(); } catch (Exception e) { MagiaLog.Site("Plugin.Kociolek964", e); }
            try { MagiaMlotek4209.Register(); } catch (Exception e) { MagiaLog.Site("Plugin.Mlotek4209", e); }

            // Bulk config binding. Unwrapped binds abort AwakeCore on failure; the wrapped groups
            // below log and continue.
            MagiaBookItem.Bind(Config);
            MagiaBookInventory.Bind(Config);
            MagiaDiag.Bind(Config);
            MagiaBookExtras.Bind(Config);
            MagiaRuneDraw.Bind(Config);
            MagiaDrawSketch.Bind(Config);
            MagiaGlyphPlace.Bind(Config);
            MagiaRuneColor.Bind(Config);
            MagiaDeathKeep.Bind(Config);
            MagiaShipFlight.Bind(Config);
            MagiaShipFlightSoft.Bind(Config);
            MagiaShipResume.Bind(Config);
            MagiaRemoveDiag.Bind(Config);
            MagiaAmulet.BindRings(Config);
            MagiaAmulet.BindIron(Config);
            MagiaStructureDesign.Bind(Config);
            MagiaMyCircles.Bind(Config);
            MagiaAltar.Bind(Config);
            // One try covers Bind, Report and two event subscriptions, so a throw in Bind or
            // Report also skips subscribing. The two Build methods are added to Jotunn's
            // OnVanillaPrefabsAvailable and run, in this order, once the game's prefabs are
            // available rather than now.
            try { MagiaBifrostBoot.Bind(Config); MagiaBifrostBoot.Report(Info.Location); Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += MagiaBifrostPiece.Build; Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += MagiaBifrostPedestalPiece.Build; } catch (Exception e) { MagiaLog.Site("MagiaRunicznaPlugin.Awake#BifrostBind", e); }
            MagiaPourFx.Bind(Config);
            MagiaPillarLimit.Bind(Config);
            try { MagiaNornBoot.Bind(Config); } catch (Exception e) { MagiaLog.Site("Plugin.Bind937", e); }
            try { MagiaBudowle938.Bind(Config); } catch (Exception e) { MagiaLog.Site("Plugin.Bind938", e); }
            try { MagiaTeczowe960.Bind(Config); } catch (Exception e) { MagiaLog.Site("Plugin.Bind960", e); }
            try { MagiaStudnia963.Bind(Config); } catch (Exception e) { MagiaLog.Site("Plugin.Bind963", e); }
            try { MagiaRosliny971.Bind(Config); } catch (Exception e) { MagiaLog.Site("Plugin.Bind971r", e); }
            try { MagiaKraina4177.Bind(Config); } catch (Exception e) { MagiaLog.Site("Plugin.Bind4177", e); }
            try { MagiaPalisada971.Bind(Config); } catch (Exception e) { MagiaLog.Site("Plugin.Bind971p", e); }
            try { MagiaBudowle972.Bind(Config); } catch (Exception e) { MagiaLog.Site("Plugin.Bind972", e); }
            try { MagiaZywiolaki970.Bind(Config); } catch (Exception e) { MagiaLog.Site("Plugin.Bind970", e); }
            try { MagiaChaos4156.Bind(Config); } catch (Exception e) { MagiaLog.Site("Plugin.BindChaos4156", e); }
            try { MagiaRunWyglad952.Bind(Config); } catch (Exception e) { MagiaLog.Site("Plugin.Bind952", e); }
            try { MagiaIkony951.Bind(Config); } catch (Exception e) { MagiaLog.Site("Plugin.Bind951", e); }
            try { MagiaEngineer946.Bind(Config); } catch (Exception e) { MagiaLog.Site("Plugin.Bind946", e); }
            // Three binds share one try: if the first throws, the two flow binds after it are
            // skipped.
            try { MagiaDekoracje944.Bind(Config); MagiaKociolek944.BindFlow(Config); MagiaWywarPrzeplywu944.Bind(Config); } catch (Exception e) { MagiaLog.Site("Plugin.Bind944", e); }
            try { MagiaMapaHiRes950.Bind(Config); } catch (Exception e) { MagiaLog.Site("Plugin.Bind950", e); }
            try { MagiaKragHover945.Bind(Config); } catch (Exception e) { MagiaLog.Site("Plugin.Bind945", e); }
            // Same grouping: a throw from MagiaSleep930.Bind skips the Stones and menhir binds.
            try { MagiaSleep930.Bind(Config); MagiaStones930.Bind(Config); MagiaMenhirTex933.Bind(Config); } catch (Exception e) { MagiaLog.Site("Plugin.Bind930", e); }
            CirclePresenceCfg.Bind(Config);
            MagiaHandLimits.Bind(Config);
            MagiaCharges.Bind(Config);
            MagiaLmbExtras.Bind(Config);
            // This bind takes an explicit section title as well as the config file, so its keys go
            // under that section.
            MagiaEihwazLightStep.Bind(Config,
                "10 - Lewy przycisk: kosc, zryw, odstraszenie, pietno (synchronizowane z serwera)");
            MagiaEitrProgress.Bind(Config);
            MagiaEitrPlayer.Bind(Config);
            // Pertho binds live in another namespace; only the grave bind is guarded.
            RuneOfPertho.PerthoSpawn.Bind(Config);
            RuneOfPertho.PerthoSygnal.Bind(Config);
            try { RuneOfPertho.PerthoGrave.Bind(Config); } catch (Exception e) { MagiaLog.Site("Plugin.BindPerthoGrave", e); }
            MagiaTx.Bind(Config);
            MagiaEnchantPolicy.Bind(Config);
            MagiaEnergy.Bind(Config);
            MagiaEnergy.BindSat(Config);
            UpiornyGonAudio.Bind(Config);
            UpiornyGon.Bind(Config);
            // Called with the config file, placed among the UpiornyGon binds, between its Bind and
            // Register.
            MagiaSync937.Mannaz(Config);
            // Register runs after both UpiornyGon binds, the same bind-then-register order used
            // for Zjawy, ObjSpell and the Ulv boss.
            UpiornyGon.Register();
            MagiaZjawy.Bind(Config);
            MagiaZjawy.Register();
            MagiaNiedzwiedz.Bind(Config);
            MagiaLang.Bind(Config);
            MagiaObjSpell.Bind(Config);
            MagiaObjSpell.Register();
            // Bind and Register share one try, so a failed bind also skips registration.
            try { MagiaUlvBoss4156.Bind(Config); MagiaUlvBoss4156.Register(); } catch (Exception e) { MagiaLog.Site("Plugin.UlvBoss4156", e); }
            MagiaEnergy.BindBurden(Config);
            MagiaEnergyEhwaz.Bind(Config);
            MagiaTxRelay.Bind(Config);
            MagiaEnergy.BindFlowRefund(Config);
            MagiaEnergyTeardown.Bind(Config);
            MagiaMigrationY.Bind(Config);
            MagiaEnergyOwnMods.Bind(Config);
            MagiaShipAnchor.Bind(Config);
            MagiaWorldHit.BindRock(Config);
            MagiaPasItem.Bind(Config);
            MagiaPasStoneCharge.Bind(Config);
            MagiaBeltRules.Bind(Config);
            MagiaEssence.Bind(Config);
            MagiaOdlamek955.Bind(Config);
            MagiaStarRitual.Bind(Config);
            MagiaWildSigns.Bind(Config);
            MagiaGlyphWorld.Register();
            MagiaStarRitual.Register();
            MagiaConverter.Bind(Config);
            MagiaSzafa.Bind(Config);
            MagiaFpsProbe.Bind(Config);
            MagiaEnergyUruz.Bind(Config);
            MagiaEnergyUruzCost.Bind(Config);
            MagiaSealFlow.Bind(Config);
            MagiaLimits.Bind(Config);
            MagiaGeboFlow.Bind(Config);
            MagiaStationFlow.Bind(Config);
            MagiaExtendFlow.Bind(Config);
            MagiaBindFlow.Bind(Config);
            MagiaFlowKeys.Bind(Config);
            MagiaLightThrow.Bind(Config);
            MagiaCastFlow.Bind(Config);
            MagiaEnergyPower.Bind(Config);
            MagiaEnergyGolem.Bind(Config);
            MagiaCircleUpkeep.Bind(Config);
            MagiaEnergySummons.Bind(Config);

            MagiaMeditationFx.Bind(Config);
            MagiaUiRevision.Bind(Config);
            // Takes the plugin's game object as well as the config, so that module is tied to this
            // object.
            MagiaGraphics.Bind(Config, gameObject);
            MagiaHudBottomScale.Bind(Config);
            MagiaCastPresentation.Bind(Config);
            MagiaFlowOrb.Bind(Config);
            MagiaHealthOrb.Bind(Config);
            MagiaEnergy.BindFlow(Config);
            MagiaBindrune.Bind(Config);
            // Status-effect registration follows the bindrune bind on the line before.
            MagiaBindrune.RegisterStatusEffect();
            MagiaEnchantSowilo.Register();
            MagiaBeltSowiloBlind.Register();
            MagiaEnchantWeapons.Register();
            MagiaEnchantLevelFx.Register();
            MagiaEnchantKenaz.Register();
            MagiaEnchantIsaz.Register();
            MagiaEnchantAlgiz.Register();
            MagiaOthalaShieldFx.Register();
            MagiaEnchantAnsuz.Bind(Config);
            MagiaEnchantAnsuz.Register();
            // Each enchant module here is bound before it registers; MagiaEnchant596 is bound here
            // but registered last, after MagiaRules599 and the 598 and 597 modules.
            MagiaEnchant593.Bind(Config);
            MagiaEnchant593.Register();
            MagiaEnchant594.Register();
            MagiaEnchant595.Bind(Config);
            MagiaEnchant595.Register();
            MagiaEnchant596.Bind(Config);
            MagiaRules599.Bind(Config);
            MagiaEnchant598.Bind(Config);
            MagiaEnchant598.Register();
            MagiaEnchant597.Bind(Config);
            MagiaEnchant597.Register();
            MagiaEnchant596.Register();
            MagiaAmuletCleanse.Bind(Config);
            MagiaAmuletPassive.RegisterArmour();
            RuneOfUruz.UruzEffects.RegisterFrenzy();
            MagiaEihwazLightStep.Register();
            // Forces migration off whenever the book item is disabled, and leaves it unchanged
            // otherwise. For example, IsEnabled false with Migration true gives false, while true
            // and true stays true. Because save-on-set is off, the change reaches disk through
            // Awake's single save.
            if (MagiaBookInventory.MigrationEnabled != null) {
                MagiaBookInventory.MigrationEnabled.Value =
                    MagiaBookItem.IsEnabled && MagiaBookInventory.MigrationEnabled.Value;
            }
            // Registers the book item after the migration flag is settled, then hooks recipes.
            MagiaBookItem.Register();
            MagiaBookRecipes.Hook();
            // The single main Harmony instance; every patch below uses it unless noted, and Start
            // reuses it. Before this line _harmony is null.
            _harmony = new Harmony(PluginGUID);
            // Each patch application from here is either wrapped, so a failure is logged under its
            // own site name, or unwrapped, so a failure stops the rest of AwakeCore.
            try { MagiaMapaHiRes950.Apply(_harmony); } catch (Exception e) { MagiaLog.Site("Plugin.Apply950", e); }
            try { MagiaOdblokowania951.Apply(_harmony); } catch (Exception e) { MagiaLog.Site("Plugin.Apply951", e); }
            try { MagiaBudowle972.Apply(_harmony); } catch (Exception e) { MagiaLog.Site("Plugin.Apply972", e); }
            try { MagiaHammerTab.Apply(_harmony); } catch (Exception e) { MagiaLog.Site("Plugin.ApplyHammerTab", e); }
            try { MagiaZywiolakSanctuary.Apply(_harmony); } catch (Exception e) { MagiaLog.Site("Plugin.ApplySanctuary", e); }
            try { MagiaKraina4177.Apply(_harmony); } catch (Exception e) { MagiaLog.Site("Plugin.ApplyKraina4177", e); }

            // Unwrapped hook applications: any throw here means none of the later patches or
            // components are installed.
            MagiaStarRitual.ApplyHooks(_harmony);
            MagiaEnchantAnsuz.ApplyHooks(_harmony);
            MagiaAmuletCleanse.ApplyHooks(_harmony);
            GrimuarInputPatch.Apply(_harmony);
            MagiaRuneDraw.Apply(_harmony);
            MagiaAstralRestore937.Apply(_harmony);
            MagiaEnergyWords.Apply(_harmony);
            MagiaObjRegistry.Apply(_harmony);
            MagiaCircleIndex.Apply(_harmony);
            MagiaWildSigns.Apply(_harmony);
            MagiaSaveCalm.Apply(_harmony);
            MagiaBookEnchantStrip.Apply(_harmony);
            MagiaOldEnchantStrip.Apply(_harmony);
            MagiaJewelryEquip.Apply(_harmony);
            // Some Apply calls receive the config file as well as Harmony, so they bind their own
            // keys during patching.
            MagiaDeathAlert.Apply(_harmony, Config);
            MagiaCreatureAI.Apply(_harmony, Config);
            MagiaKall4166.Apply(_harmony);
            MagiaDrawSketch.Apply(_harmony);
            MagiaGlyphPlace.Apply(_harmony);
            MannazVision.Apply(_harmony);
            MagiaMigrationY.Apply(_harmony);
            MagiaTextEntry.Apply(_harmony);
            MagiaElderRoots.Apply(_harmony);
            MagiaWardGun.Apply(_harmony, Config);
            MagiaFoodSlots.Apply(_harmony);
            try { MagiaSwimWield.Apply(_harmony); } catch (Exception e) { MagiaLog.Site("Plugin.SwimWield", e); }
            try { MagiaSloty.Apply(_harmony, Config); } catch (Exception e) { MagiaLog.Site("Plugin.Sloty", e); }
            // Receives the config and the logger rather than the Harmony instance.
            try { WspolneSkrzynieBoot.Apply(Config, Logger); } catch (Exception e) { MagiaLog.Site("Plugin.WspolneSkrzynie", e); }
            try { CraftZeSkrzyn.Apply(_harmony, Config); } catch (Exception e) { MagiaLog.Site("Plugin.ZeSkrzyn", e); }
            try { MagiaProgiUmiejetnosci.Apply(_harmony, Config); } catch (Exception e) { MagiaLog.Site("Plugin.Progi", e); }
            try { MagiaDrzewka.Apply(_harmony, Config); } catch (Exception e) { MagiaLog.Site("Plugin.Drzewka", e); }
            try { MagiaOdpornosc.Apply(_harmony, Config); } catch (Exception e) { MagiaLog.Site("Plugin.Odpornosc", e); }
            // Uses Init instead of Apply but still patches through the shared instance.
            try { MagiaOdynRozwoj.Init(_harmony); } catch (Exception e) { MagiaLog.Site("Plugin.OdynRozwoj", e); }
            try { MagiaSkilledCarry.Apply(_harmony); } catch (Exception e) { MagiaLog.Site("Plugin.SkilledCarry", e); }
            // Bind and Attach share one try: a failed bind also skips attaching the clock HUD to
            // this game object.
            try
            {
                MagiaClockHud.Bind(Config);
                MagiaClockHud.Attach(gameObject);
            }
            catch (Exception e) { MagiaLog.Site("Plugin.ClockHud", e); }
            MagiaAllyHud.Apply(_harmony);
            PillarEhwaz.Apply(_harmony);
            MagiaLangHooks.Apply(_harmony);
            MagiaObjSpell.Apply(_harmony);
            UpiornyGonWalker.Apply(_harmony);
            MagiaNiedzwiedz.Apply(_harmony);
            MagiaEhwazCalm.Apply(_harmony);
            PillarPertho.Apply(_harmony);
            MagiaPillarLimit.Apply(_harmony);
            try { MagiaNornBoot.Apply(_harmony); } catch (Exception e) { MagiaLog.Site("Plugin.Apply937", e); }
            try { MagiaEngineer946.Apply(_harmony); } catch (Exception e) { MagiaLog.Site("Plugin.Apply946", e); }
            try { MagiaDekoracje944.ApplyGhostPatch(_harmony); } catch (Exception e) { MagiaLog.Site("Plugin.Ghost944", e); }
            try { MagiaSleep930.Apply(_harmony); MagiaStones930.Apply(_harmony); } catch (Exception e) { MagiaLog.Site("Plugin.Apply930", e); }
            // Patches the Harmony-annotated methods of that single class instead of scanning the
            // whole assembly.
            try { _harmony.PatchAll(typeof(MagiaLozko4156Sen)); } catch (Exception e) { MagiaLog.Site("Plugin.ApplyLozko4156Sen", e); }
            try { MagiaChronicle.Apply(_harmony); } catch (Exception e) { MagiaLog.Site("Plugin.Kronika873", e); }
            try { MagiaOdlamek955.Apply(_harmony); } catch (Exception e) { MagiaLog.Site("Plugin.Odlamek955", e); }
            try { MagiaEngineer955.Apply(_harmony); } catch (Exception e) { MagiaLog.Site("Plugin.Kowadlo955", e); }
            try { MagiaNightLampPiece.ApplyGhostPatch866(_harmony); } catch (Exception e) { MagiaLog.Site("Plugin.LampGhost866", e); }
            MagiaShipFlight.Apply(_harmony);
            MagiaAltar.Apply(_harmony);
            MagiaEmblem.Apply(_harmony);
            // Registering the scrolls depends on MagiaOdyn.Apply succeeding, because both share
            // one try. Failure goes to Log.LogError rather than MagiaLog.Site.
            try { MagiaOdyn.Apply(_harmony); MagiaOdynScrolls.Register(); }
            catch (Exception oex) { Log.LogError("Sieć Odyna: " + oex); }
            MagiaDeathKeep.Apply(_harmony);
            MagiaRemoveDiag.Apply(_harmony);
            MagiaConverter.Apply(_harmony);
            MagiaSzafaCollector.Apply(_harmony);
            MagiaSzafaCellBox.Apply(_harmony);
            // These two wardrobe patch groups log full exceptions with LogError, and one failing
            // does not stop the other.
            try { MagiaSzafaStations.Apply(_harmony); }
            catch (Exception papEx) { Log.LogError("Szafa – urządzenia: " + papEx); }
            try { MagiaSzafaCraftPatches.Apply(_harmony); }
            catch (Exception papEx) { Log.LogError("Szafa – łatki młotka/warsztatów: " + papEx); }
            // Craft-from-containers patches are applied through the same Harmony instance.
            try { MagiaCraftFromContainers.ApplyHarmony(_harmony); } catch (Exception e) { MagiaLog.Site("Plugin.CFC.Harmony", e); }
            MagiaSzafaDropOnDestroy.Apply(_harmony);
            MagiaLmbExtras.Apply(_harmony);
            MagiaEihwazLightStep.Apply(_harmony);
            MagiaEnchant598.Apply(_harmony);
            MagiaEnchant597.Apply(_harmony);
            MagiaEnchant596.Apply(_harmony);
            MagiaBookLoadGuard.Apply(_harmony);
            MagiaBookModel.ApplyHand(_harmony);
            MagiaEitrProgress.Apply(_harmony);
            MagiaEitrHudBar.Apply(_harmony);
            try { MagiaTrailEditor.Apply(_harmony); } catch (Exception e) { MagiaLog.Site("MagiaRunicznaPlugin.Awake#SzlakiHaki", e); }
            try { MagiaBifrostMapView.Apply(_harmony); } catch (Exception e) { MagiaLog.Site("MagiaRunicznaPlugin.Awake#BifrostMapa", e); }
            try { MagiaBifrostPiece.ApplyPlace(_harmony); } catch (Exception e) { MagiaLog.Site("MagiaRunicznaPlugin.Awake#BifrostMlotek", e); }
            try { MagiaBifrostPedestalPiece.ApplyPlace(_harmony); } catch (Exception e) { MagiaLog.Site("MagiaRunicznaPlugin.Awake#BifrostPiedestalMlotek", e); }
            try { MagiaPassageEssence936.ApplyPatches(_harmony); } catch (Exception e) { MagiaLog.Site("MagiaRunicznaPlugin.Awake#Przejscie937", e); }

            // Each component added here gets Unity callbacks from this object and shares its
            // lifetime; each is wrapped so one failure does not block the others.
            try { gameObject.AddComponent<MagiaLmbExtras.BrandTicker>(); }
            catch (Exception papEx) { MagiaLog.Site("MagiaRunicznaPlugin.Awake#1", papEx); }
            try { gameObject.AddComponent<MagiaAltarCounterGui>(); }
            catch (Exception papEx) { MagiaLog.Site("MagiaRunicznaPlugin.Awake#AltarCounter", papEx); }
            try { gameObject.AddComponent<MagiaTrailGui>(); }
            catch (Exception papEx) { MagiaLog.Site("MagiaRunicznaPlugin.Awake#Szlaki", papEx); }
            try { gameObject.AddComponent<MagiaKeyBarGui>(); }
            catch (Exception papEx) { MagiaLog.Site("MagiaRunicznaPlugin.Awake#KeyBar", papEx); }
            try { gameObject.AddComponent<MagiaRuneDrawGui>(); }
            catch (Exception papEx) { MagiaLog.Site("MagiaRunicznaPlugin.Awake#2", papEx); }

            // Unwrapped block: icon, badge, enchant reaction and level setup. Reaction keys are
            // bound just before their patch is applied.
            RuneIconQualityPatch.Apply(_harmony);
            MagiaItemBadge.Apply(_harmony);
            MagiaEnchantReactions.Bind(Config);
            MagiaEnchantLevels.Bind(Config);
            MagiaEnchantReactions.Apply(_harmony);

            MagiaUpgradeKeep.Apply(_harmony);

            RuneStatusHud.Apply(_harmony);

            // Bound before Apply, so the patch can read its key from the first call.
            RunePermanentPatch.Bind(Config);
            RunePermanentPatch.Apply(_harmony);

            MagiaSynergyPatches.Apply(_harmony);
            MagiaKenazCookedDrops.Apply(_harmony);
            // Unwrapped patch applications continue here; a throw skips everything below,
            // including the book branch and the HUD components.
            ZNetSceneNullGuard.Apply(_harmony);
            MagiaTerrainOpFix.Apply(_harmony);
            MagiaCirclePour.Apply(_harmony);
            MagiaJeraFoodHud.Apply(_harmony);
            MagiaCalmSkyFx.Apply(_harmony);
            MagiaBindrune.ApplyWoda(_harmony);
            MagiaPeerFx.Apply(_harmony);
            MagiaBookQ627.Apply(_harmony);
            MagiaPeerLook.Register();
            // Wrapped with a Log.LogError fallback.
            try { MagiaEditLock.Apply(_harmony); } catch (Exception e) { Log.LogError("Blokada run: " + e); }
            // Added without try/catch, so an AddComponent failure here would end AwakeCore.
            gameObject.AddComponent<MagiaTerrainOpDriver>();
            gameObject.AddComponent<MagiaWeatherLog>();
            // IsEnabled is read once here, so these patches and MagiaBookDriver are installed only
            // for a session that starts with the book enabled; changing it later needs a restart.
            if (MagiaBookItem.IsEnabled)
            {
                gameObject.AddComponent<MagiaBookDriver>();
                MagiaBookPickupPatch.Apply(_harmony);
                MagiaBookChestOpenPatch.Apply(_harmony);
                MagiaBookExtras.Apply(_harmony);
                MagiaAmuletCharge.Apply(_harmony);
                MagiaEnchantEffects.Apply(_harmony);
                // BeltFx and FoodDecay init are individually wrapped inside the branch; the other
                // book-branch patches are not.
                try { MagiaBeltFx.Init(_harmony); } catch (Exception e) { MagiaLog.Site("Plugin.BeltFx", e); }
                try { MagiaFoodDecay.Init(_harmony); } catch (Exception e) { MagiaLog.Site("Plugin.FoodDecay", e); }
                MagiaEnchantLevelFx.Apply(_harmony);
                MagiaEnchantIcons.Apply(_harmony);
                MagiaEnchantLoot.Apply(_harmony);
                MagiaEnchantFx.Apply(_harmony);
                MagiaAmulet.Apply(_harmony);
                MagiaEitrCap.Apply(_harmony, Config);
                MagiaBookZoomBlock.Apply(_harmony);
                // Logged unconditionally; the test-mode suffix is added only when
                // MagiaBookItem.IsTestMode is true.
                Log.LogInfo("Księga Run WŁĄCZONA V3" + (MagiaBookItem.IsTestMode ? " + TRYB TESTOWY (wszystkie L4)" : "") + ". Kill switch: KsiegaWlaczoneV3=false.");
            }
            else
            {
                // The disabled branch only logs; none of the book patches or MagiaBookDriver are
                // installed.
                Log.LogInfo("Księga Run WYŁĄCZONA (KsiegaWlaczoneV3=false). Tryb 0.31.2: 12 osobnych run.");
            }
            // Added regardless of the book setting.
            gameObject.AddComponent<MagiaBindPeerDriver>();
            // The meditation effect component exists only when MagiaMeditationFx.On was true at
            // this moment; the flag is not re-checked later.
            if (MagiaMeditationFx.On)
                gameObject.AddComponent<MagiaMeditationFx>();
            // These HUD components are always attached to this object. The Ensure and EnsureGui
            // calls after them set up further HUD pieces once at startup.
            gameObject.AddComponent<MagiaMedHudGui>();
            gameObject.AddComponent<RuneStatusHud>();
            gameObject.AddComponent<MagiaFlowOrb>();
            gameObject.AddComponent<MagiaHealthOrb>();
            MagiaHudLayout.Ensure();
            MagiaHud2Frames.EnsureGui();
            MagiaBeltHud.EnsureGui();
            MagiaSzafaHud.EnsureGui();
            MagiaSzafaCollectorHud.EnsureGui();
            // The outer check skips the whole block when history logging is off; LogHist repeats
            // the same test for each line.
            if (HistoriaZmianCfg != null && HistoriaZmianCfg.Value)
            {
                // Fixed release-note text passed to LogHist; it is only written to the log and
                // drives no behaviour.
                LogHist("Rune World 0.42.218 - hammer icons szafa/kolektor/pochodnia + Przetwornik heart VFX + SelfTest801; [801]");
                LogHist("Rune World 0.42.218 - Fehu zasila rafinerie eitru (piece_eitrrefinery) + SelfTest800 (2.3); [800]");
                LogHist("Rune World 0.42.218 - Przetwornik flow charge reclaim+layout + SelfTest799 (2.3); [799]");
                LogHist("Rune World 0.42.218 - Kolektor kafle jak runy Pas (prostokat, ikona gora, ilosc dol) + SelfTest798 (2.3); [798]");
                LogHist("Rune World 0.42.218 - status effects LEFT of minimap (world corners) + SelfTest797 (2.3); [797]");
                LogHist("Rune World 0.42.218 - Kolektor+Przetwornik visuals: altar procedural stone (no vanilla atlas) + SelfTest796 (2.3); [796]");
                LogHist("Rune World 0.42.218 - Moje kregi native map white ambient + ForceDaylight after copy + SelfTest795 (2.3); [795]");
                LogHist("Rune World 0.42.218 - jewelry bar/label clear of Card rails + SelfTest794 (2.3); [794]");
                LogHist("Rune World 0.42.218 - Przetwornik flow bank + Frustum caps/BodyW + vanilla body mat (2.3); [793]");
                LogHist("Rune World 0.42.218 – Moje kręgi skip fog when native + cluster cache; Kolektor hammer text (2.3); [790]");
                LogHist("Rune World 0.42.218 – Kolektor glow timeout + SMOKE AcceptRule 1000 (2.3); [789]");
                LogHist("Rune World 0.42.218 – JedzenieLiniowySpadekV1 + cache SetMax + HudFoodCircles Max (2.3); [788]");
                LogHist("Rune World 0.42.218 – 0.40.787: HistoriaZmianWLoguV1 off + IsAdminOnly Dzialko/Pas (#2.3); [787]");
                LogHist("Rune World 0.42.218 – 0.40.786: Pas grant high-water+CD×0.9+virgin+logout (#33); [786]");
                LogHist("Rune World 0.42.218 - 0.40.792: szafa front outward Z + count inset + kafle=CellLocal; [792]");
                LogHist("Rune World 0.42.218 – 0.40.785: Szafa WriteCells dirty-only (#25); [785]");
                LogHist("Rune World 0.42.218 – 0.40.784: CyPay seq+owner (#31); [784]");
                LogHist("Rune World 0.42.218 – 0.40.783: DistanceOf PlayerList (#32); [783]");
                LogHist("Rune World 0.42.218 – 0.40.782: DeathKeep busy+OnSpawned+ES (#37); [782]");
                LogHist("Rune World 0.42.218 – 0.40.781: VanillaMute heavy every 30f + Restore (#35); [781]");
                LogHist("Rune World 0.42.218 – 0.40.780: DropItem/Save for ward Return+Recover (#30); [780]");
                LogHist("Rune World 0.42.218 – 0.40.779: Ansuz ZDO mr_ansuz_until + Pertho pending timeout/ward (#28); [779]");
                LogHist("Rune World 0.42.218 – 0.40.778: Ehwaz heal 1s pulse (not every frame) (#27); [778]");
                LogHist("Rune World 0.42.218 – 0.40.777: ward refused stone local-destroy + no second ReturnItem (#26); [777]");
                LogHist("Rune World 0.42.218 – 0.40.776: szafa CFC/MUC filter+MUC_Ignore+Ensure clear (#23); [776]");
                LogHist("Rune World 0.42.218 – 0.40.775: szafa TakeCraftable owner-only no ClaimOwnership (#22); [775]");
                LogHist("Rune World 0.42.218 – 0.40.774: szafa RPC dist/count/prefab auth (#24 SHARED no totem); [774]");
                LogHist("Rune World 0.42.218 – 0.40.773: old-enchant strip preserve charge+marker; chest owner-only; [773]");
                LogHist("Rune World 0.42.218 – 0.40.771: Gebo Put/Take dziennik mr_gb_ops (Diff+ApplyOnce, zwrot przy NACK); [771]");
                LogHist("Rune World 0.42.218 – 0.40.770: stacja pending PlayerID+itemDone64; charge≠done; Odyn grant-flight+pentagram seq; jewelry fresh clone; [770]");
                LogHist("Rune World 0.42.218 – 0.40.769: Przetwornik FlowGrant+PlayerID; Ingwaz RPC heal; SMOKE 1000/100; GunAuth limit_5; [769]");
                LogHist("Rune World 0.42.218 – 0.40.768: Weź w drodze + Gebo spill/zwrot; Ingwaz bez skrzyń; Fehu refund tylko NACK; [768]");
                LogHist("Rune World 0.42.218 – 0.40.767: Kolektor Weź/Depozyt dziennik ZDO mr_sz_ops + OpQuery (nie Complete(0)); payload Weź; room clamp; [767]");
                LogHist("Rune World 0.42.218 – 0.40.766: szafa payload match (bez FindSlot po nazwie); 999 split→restore suma; Kolektor skip ExtraSlots y≥4; [766]");
                LogHist("Rune World 0.42.218 – 0.40.765: szafa three-way merge (nie max) + RemoveAll po zamknięciu + DropItem z Payload; [765]");
                LogHist("Rune World 0.42.218 – 0.40.764: szafa front fix (kierunek kolumn, bez lustra, bieżąca siatka okna, ponawianie ikon); [764]");
                LogHist("Rune World 0.42.218 – 0.40.763: food StackAll block+restore 999 split; szafa front live=okno; TransformPoint corners; [763]");
                LogHist("Rune World 0.42.218 – 0.40.762: Przetwornik hold Update+draw-only; Kolektor Do rozłożenia+W magazynie Ilość/Weź; PlanDeposit §4; [762]");
                LogHist("Rune World 0.42.218 – 0.40.760: ward G1 Gebo PPM+rev+payload; P1 Pertho RPC/ack; R1 Raidho pay→jump; W1 Wunjo +2 once; M1b/I1b/J1/F7/C1; [760]");
                LogHist("Rune World 0.42.218 – 0.40.759: szafa FindSlot plain≡null T1-T4; Kolektor payload; AssignedPrefab; pending-per-piece; [759]");
                LogHist("Rune World 0.42.218 – 0.40.753: jewelry dedupe ExtraSlots + Fehu RPC no sm-owner + szafa Y180 + WindowThin + map native M + converter hold-Es; [753]");
                LogHist("Rune World 0.42.218 – 0.40.751: biżuteria WindowWide (panel_wide); CHANGELOG items 2–8 z briefu; [751]");
                LogHist("Rune World 0.42.218 – 0.40.750: ward owner←626 writes KGun (Ask RPC never reached dedicated); charge hover when Gun set; [750]");
                LogHist("Rune World 0.42.218 – 0.40.749: Zamień runę←743 on 655 jewelry; energy-only ApplyRune; [749]");
                LogHist("Rune World 0.42.218 – 0.40.748: jewelry enchant←655 Przemiana; ward Ask←626+744/745; GUI.Button←743; PanelBizuterii −1000; [748]");
                LogHist("Rune World 0.42.218 – 0.40.746: Pas 9-slice; biżuteria kolumny+stopka; przyciski tekst obok ikony; [746]");
                LogHist("Rune World 0.42.218 – 0.40.744: UseItem=user; szafa mat prefab+X flip; ward KGun Ack; [744]");
                LogHist("Rune World 0.42.218 – 0.40.743: ward+Zamień; szafa mat/rząd/ikony; Container.character; SMOKE off; [743]");
                LogHist("Rune World 0.42.218 – 0.40.741: biżuteria Trinket max2 + Eihwaz udźwig + panel J + Zamień runę; [741]");
                LogHist("Rune World 0.42.218 – 0.40.740: szafa chest999 + woodwall/tangents + orb map + med timer grow + Odyn ring/beams + ward ReturnItem + recover audit; [740]");
                LogHist("Rune World 0.42.218 – 0.40.737: Moc Strażnika – Othala/Jeran/Ansuz/Mannaz/Ingwaz/Ehwaz/Pertho/Raidho/Gebo, MaxPerPlayer 5; [737]");
                LogHist("Rune World 0.42.218 – 0.40.736: 4 sloty jedzenia (ustępuj MaxFoodSlots), Kolektor bez Sweep z ziemi, profiler FPS MagiaFpsProbeV1; [736]");
                LogHist("Rune World 0.42.218 – 0.40.735: FPS – rejestr szaf, Sweep overlap, HUD dirty, WardGun skan/input, Fehu bez ObjectDB; [735]");
                LogHist("Rune World 0.42.218 – 0.40.729: Szafa płaski mock (vanilla mat) + E=okno przedziału; bez Ingwaz (craft 30 m); Kolektor E=depozyt+drain; [729]");
                LogHist("Rune World 0.42.218 – 0.40.728: kruk woda=lądem; hint chowa na mapie; wąż ×3; bite w wodzie; Pas Aktywuj per slot; [728]");
                LogHist("Rune World 0.42.218 – 0.40.714: Przetwornik – jedzenie vs tabela (NRE SMOKE 602); test-lotu HUD rules; SMOKE SideHint/glyph/Eihwaz 0,28; [714]");
                LogHist("Rune World 0.42.218 – 0.40.711: UI scale below 1080; Fit above scaled HUD2; pour +N; PerMin ×0.25; [711]");
                LogHist("Rune World 0.42.218 – 0.40.710: med keep to 9th; grant +1 (pause drain); hurt≥8; kamien log on change; [710]");
                LogHist("Rune World 0.42.218 – 0.40.709: Wlej readable; Pas click keeps meditation; HUD2 hide on teleport/loading/Ctrl+F3/death/cut; [709]");
                LogHist("Rune World 0.42.218 – 0.40.708: QS count nudge right (−3.5px h-inset) + down (bottom 1.5px); [708]");
                LogHist("Rune World 0.42.218 – 0.40.707: QS count baseline bottom-right (inset 3px @1920); [707]");
                LogHist("Rune World 0.42.218 – 0.40.706: Ulv flee 45 m + trees; SE list visible; Ward Cap 400; drain right-anchor; HP FullDrawFrac 1.05; [706]");
                LogHist("Rune World 0.42.218 – 0.40.705: Krąg opis runy w centrum pod kręgiem; Pas panel −40px @1080 (topSafe 32); [705]");
                LogHist("Rune World 0.42.218 – 0.40.703: FitAboveHud2 translate-only; HUD2 L/R align; SoftRim regen-only; Redukcja 2–6s all runes ≤8m; food circle fill; [703]");
                LogHist("Rune World 0.42.218 – 0.40.701: Sowilo Redukcja ≤8 m; weakest light 2 s / full ~40 s; [701]");
                LogHist("Rune World 0.42.218 – 0.40.700: QS inset; FitAboveHud2; Sowilo light 0 Y/s Obiekty; HP SoftRim heal pulse Berkano; [700]");
                LogHist("Rune World 0.42.218 – 0.40.695: med grant requestId/sessionId/idempotencja; crystal pending; H-stop reset protect; test-med695; [695-ess]");
                LogHist("Rune World 0.42.218 – 0.40.694: Pas Utility (BeltStrength, bez SE); HUD chrome gdy założony; bez Pasa drain lewo od kuli; [694-pas]");
                LogHist("Rune World 0.42.218 – 0.40.693: Pas pierwszy AKTYWUJ (OnPanelOpen sync); drain POD Pas (676d); glify ink 60%; mapa terrain-compose [693-map]; kula FullDrawFrac 1,015; [693-pas]");
                LogHist("Rune World 0.42.218 – 0.40.692: HUD2 food live; 4 sloty; Pas EffectIsOn; kula radial+grafit; med +3 Y/s, grant≠koniec, limit 9×90s [692-med]; cap→kryształ [692-ess-item]; mapa dzień; vanilla mute [692-hud]");
                LogHist("Rune World 0.42.218 – 0.40.691: „!” wyśrodkowany w kuli (fontSize z średnicy, bez ScaleAroundPivot); podgląd food/bang");
                LogHist("Rune World 0.42.218 – 0.40.690: kula HP naprzemiennie liczba↔duży „!” (≤30:1s, ≤10:0,5s); wyjątkowe zakresy Pasa; Ratunek Berkano");
                LogHist("Rune World 0.42.218 – 0.40.689: kula HP rozmiar/kolor/obrys 400+; ComposeFull; „!” przy HP≤30");
                LogHist("Rune World 0.42.218 – 0.40.688: Esencja Pasa auth serwer, stuby Pas usunięte (96), Pas Sowilo SE osobne, bindruna kółko celownika, kręgi 480 s");
                LogHist("Rune World 0.42.218 – 0.40.687: food hide zawsze (panele), Moje kręgi nad Księgą, Pas AKTYWUJ ze szczelinami, aktywny glif lit+rim");
                LogHist("Rune World 0.42.218 – 0.40.686: HUD2 food/GetFoods, hide KeyHints/status, MedHud dół+gate, HP pierścień, Dagaz kopuła obecność, Esencja 180/90s, Moje kręgi OnList, drain pod Pas, [686-obc]");
                LogHist("Rune World 0.42.218 – 0.40.684: Pas 4×24 efekty end-to-end (tematyczne mnożniki w kodzie run), harness test-pas684 Apply*; bez generycznych SE poza motywem runy");
                LogHist("Rune World 0.42.218 – 0.40.683: QS→HUD2 (UpdateIcons Last+cam), GP ikona+timer, food blink/chrome, H medytacja, Pas equipped, Esencja liczba, kamień log");
                LogHist("Rune World 0.42.218 – 0.40.682: ikona Księgi front +Z; 0.40.681: ikona Księgi = model 3D; 0.40.680: Pas opis gracza + glyph Kamień; 0.40.679: Pas runiczny przedmiot (MagiaPas, BeltStrength, skóra+żelazo+Esencja); Esencja przy kamieniu 90s/8m; bramka U/HUD/efekty");
                LogHist("Rune World 0.42.218 – Pas ≥4 efekty/runa (SE hooks), Sowilo+14 bez zmian [677-pas]/");
                LogHist("Rune World 0.42.218 – 0.40.673: Pas – NudgeY −0,07; X +30% lekko na obręczy; dolny rząd=672; Wlej h=Zapisz");
                LogHist("Rune World 0.42.218 – 0.40.672: Pas – Wlej w stopce (bez napisu Esc); EssStrip pełna szer.; X pod runą zdejmuje (Flush); PPM jak 671; pusty slot zostaje");
                LogHist("Rune World 0.42.218 – 0.40.671: Pas – przycisk Wlej Esencję (1 / Shift=do cap, 1 kryształ=1); EnsureLoaded nie finalizuje pustego/pid-0, re-read MR_Pas629");
                LogHist("Rune World 0.42.218 – 0.40.670: MagiaHintHud CanvasScaler 1920×1080 (Raidho hint size); ShowFacing ring camera-facing + Raidho snap visibility");
                LogHist("Rune World 0.42.218 – 0.40.670: Przetwornik pełna tabela Material/Misc (~289), PrzetwornikDomyslnePunktyV1 (domyślnie 4), auto-upgrade starej TableCfg");
                LogHist("Rune World 0.42.218 – 0.40.669: HUD GP whole-root below HP; food icon+time column; hide foodBars/fork; Krąg SafeStyle");
                LogHist("Rune World 0.42.218 – 0.40.668: panel orb no UV-scroll; Zamknij outline CalcSize; HUD GP under HP + quick labels margin");
                LogHist("Rune World 0.42.218 – 0.40.667: panel native-aspect + Stan pasek_ikona + przycisk_pasek + Serce Kostka/runy (UV); HUD shared Compute");
                LogHist("Rune World 0.42.218 – 0.40.666: Ołtarz HUD/panel WZOR+orb, pasek fill+liczba (Aimed|lot), FPS HudLayout, style-null, Kenaz dzik, Serce Kostka");
                LogHist("Rune World 0.42.218 – 0.40.665: Ołtarz lotu – paski stanu Artura (pusty/kruk/błyskawica/upadek≤20%), slot_kwadrat, kotwice, shimmer UV");
                LogHist("Rune World 0.42.218 – 0.40.664: HUD ES width 70+Priority.Last; dirty-on-change; Esc orbs; Serce jasne");
                LogHist("Rune World 0.42.218 – 0.40.660: Pas glif ~85%+nudge; HP zawsze; HUD bez kolizji; kolory klas; esencja shine×3; Serce Kostka+atlas; panele nad HUD; Ingwaz SoftLine");
            }
            // Synergy runs as a component on this object for the whole session.
            gameObject.AddComponent<MagiaSynergy>();
            // The meditation and energy HUD components are added only when MagiaEnergy.MedOn and
            // BarOn are true here, after MagiaEnergy's binds have run.
            if (MagiaEnergy.MedOn)
                gameObject.AddComponent<MagiaEnergyMeditation>();
            if (MagiaEnergy.BarOn)
                gameObject.AddComponent<MagiaEnergyHud>();
            gameObject.AddComponent<MagiaRuneStats>();
            // Added last among the components and kept in _grimuar.
            _grimuar = gameObject.AddComponent<GrimuarUI>();
            // From here to the end of AwakeCore, most lines only format and log release notes.
            // Lines outside the history check above run LogHist, which still discards them when
            // the key is false.
            LogHist("Rune World 0.42.218 – zgodność 1.0: pokrywa śnieżna Kenaz, materiały Ingwaz, Upadli Wojownicy Mannaz, zachowanie run przy ulepszaniu");
            LogHist("Rune World 0.42.218 – 0.40.298: przetwornik esencji: po dzwigni czeka 5-7 s (okno zablokowane), potem blyskawica i grzmot; kostka zmienia barwy (fiolet, cyjan, magenta, bursztyn, biel), krag run rozbłyska, opcjonalne male swiatlo (PrzetwornikSwiatloV1, domyslnie wylaczone); PrzetwornikTrybV1 = 0 daje stara pauze 0,5 s.");
            LogHist("Rune World 0.42.218 – 0.40.297: przetwornik esencji dziala: filtr siatki (tylko przyjmowane przedmioty), dzwignia z boku (E), przetwarzanie po 0,5 s na Esencje (100 punktow = 1, reszta zostaje), blokada okna w pracy; blyskawica po 5-7 s dopiero w 0.40.298");
            LogHist("Rune World 0.42.218 – 0.40.296: obiekt Przetwornik esencji w mlotku (Misc): siatka 3x3 jak skrzynia, korpus i krag run, kostka z runami nad kregiem (obrot i drzenie do 80 m), okno bez tekstow gry; przetwarzanie dopiero w 0.40.297");
            LogHist("Rune World 0.42.218 – 0.40.295: przedmiot Esencja (fioletowy kryształ, stos 50, waga 0,2) i klucz PrzetwornikEsencjiV1 (domyslnie wlaczony); przetwornik: etap 1 z 4");
            LogHist("Rune World 0.42.218 – 0.40.288: mapa kregow (Moje kregi): odkryty teren gry (lad, woda, brzegi, las, wzgorza) i skala w metrach, lokalne klucze MapaTerenV1 i MapaSkalaV1, domyslnie wlaczone");
            LogHist("Rune World 0.42.218 – 0.40.285: Gebo Dawca: dziennik decyzji wobec Othali (widzi Othale, czas, prog, decyzja), amulet Gebo zasila tez Othale (ZasilanieOthalaV1, liczby bez zmian)");
            LogHist("Rune World 0.42.218 – 0.40.279: S4.4 Ehwaz: kanal przejecia z przeplywu i rezerwa wiezi jako obciazenie (PrzejecieEhwazV1, domyslnie wylaczone, zakres 4 i ObciazenieV1)");
            LogHist("Rune World 0.42.218 – 0.40.280: S5.1 poziom wirtualny (PoziomWirtualnyV1, domyslnie wylaczone, zakres 5): poziom runy z jednego zrodla, wylaczone = poziom z przedmiotu i z Ksiegi jak dotad");
            LogHist("Rune World 0.42.218 – 0.40.281: S5.2 progi nasycenia per runa (szkielet: tabela E_ref z planu, ProgiNasycaniaV1, domyslnie wylaczone, jeszcze niepodlaczone do efektow)");
            LogHist("Rune World 0.42.218 – 0.40.286: S5.3 pobranie ze slupa z kredytem od wlasciciela (TransakcjePrzekaznikiV1, domyslnie wylaczone, naprawa A06)");
            LogHist("Rune World 0.42.218 – 0.40.287: S5.4 rozbiorka slupa i oltarza bez zwrotu (RozbiorkaZwrotV1, domyslnie wylaczone, zakres 5), StartPuliZNasycaniaV1 tylko szkielet");
            LogHist("Rune World 0.42.218 – 0.40.289: S5.5 bindruny wymagaja naladowania (BindruneLadowanieV1, domyslnie wylaczone, zakres 5, szkielet: zrodlo ladunku niezdefiniowane)");
            LogHist("Rune World 0.42.218 – 0.40.290: S6.1 migracja zapisu postaci do trybu Y (MigracjaYV1, domyslnie wylaczone, tylko dopisuje MR_YWersja i kopie suwakow)");
            LogHist("Rune World 0.42.218 – 0.40.291: S6.2 zakres 6 przyjety, ZdejmijModyEitruV1 (domyslnie wylaczone) zdejmuje pule Ksiegi i regeneracje z run; domyslny zakres bez zmian");
            LogHist("Rune World 0.42.218 – 0.40.360: zdjecie kotwicy statku w powietrzu wznawia lot, statek nie spada (StatekKotwicaWznowLotV1 domyslnie wlaczony, bez nowego startu i bez nowej oplaty)");
            LogHist("Rune World 0.42.218 – 0.40.400: Ansuz kruk: machanie z przeplywu tansze o 40% (AnsuzKrukMachanieTaniejV1 domyslnie wlaczony, zakres 5): 2 Y/s -> 1,2 Y/s oraz 1,5 Y/s -> 0,9 Y/s");
            LogHist("Rune World 0.42.218 – 0.40.430: Naszyjnik z zelaza – trzeci rodzaj amuletu (200 eitru, przepis 3 zelaza + rdzen surtlinga + 2 krysztaly tylko w Kregu runicznym, NaszyjnikZelazoV1 domyslnie wlaczony)");
            LogHist("Rune World 0.42.218 – 0.40.329: Ansuz kruk: machanie (Spacja w locie) placone z PRZEPLYWU, nie z eitru gry (AnsuzKrukMachanieZPrzeplywuV1 domyslnie wlaczony, zakres 5): ta sama liczba w Y na sekunde (2 lub 1,5 wg poziomu) pobierana co klatke z wolnego przeplywu, wznoszenie slabsze tyle razy, ile brakuje przeplywu");
            LogHist("Rune World 0.42.218 – 0.40.328: Ansuz waz morski: lapanie ryb placone z PRZEPLYWU, nie z eitru gry (AnsuzWazRybyZPrzeplywuV1 domyslnie wlaczony, zakres 5): po echu kazda wybrana ryba (najwyzej 3) placona po kolei z wolnego przeplywu, 10 Y za ryba, dopiero zaplacona jest sciagana do pyska");
            LogHist("Rune World 0.42.218 – 0.40.327: Ansuz smok: lodowy pocisk (LPM, 15) i mrozny oddech (PPM, 40) placone z PRZEPLYWU, nie z eitru gry (AnsuzSmokPociskZPrzeplywuV1 i AnsuzSmokOddechZPrzeplywuV1 domyslnie wlaczone, zakres 5): przytrzymanie przycisku laduje z wolnego przeplywu, akcja odpala raz przy 100%, puszczenie wczesniej rozprasza energie");
            LogHist("Rune World 0.42.218 – 0.40.326: Ansuz waz morski: echo (LPM, 12) i odpychanie (PPM, 8) placone z PRZEPLYWU, nie z eitru gry (AnsuzWazEchoZPrzeplywuV1 i AnsuzWazOdpychanieZPrzeplywuV1 domyslnie wlaczone, zakres 5): przytrzymanie przycisku laduje z wolnego przeplywu, akcja odpala raz przy 100%, puszczenie wczesniej rozprasza energie");
            LogHist("Rune World 0.42.218 – 0.40.325: Ansuz wilk: zwęszenie (LPM, 12) i wycie (PPM, 8) placone z PRZEPLYWU, nie z eitru gry (AnsuzWilkWezenieZPrzeplywuV1 i AnsuzWilkWycieZPrzeplywuV1 domyslnie wlaczone, zakres 5): przytrzymanie przycisku laduje z wolnego przeplywu, akcja odpala raz przy 100%, puszczenie wczesniej rozprasza energie");
            LogHist("Rune World 0.42.218 – 0.40.324: Ansuz kruk: znak (LPM) i ukrycie (PPM) placone z PRZEPLYWU, nie z eitru gry (AnsuzZnakZPrzeplywuV1 i AnsuzUkrycieZPrzeplywuV1 domyslnie wlaczone, zakres 5): przytrzymanie przycisku laduje z wolnego przeplywu, koszt w Y = dotychczasowe 25 i 40, akcja odpala raz przy 100%, puszczenie wczesniej rozprasza energie");
            LogHist("Rune World 0.42.218 – 0.40.323: Ansuz smok: wejscie w forme (przytrzymanie E) placone z PRZEPLYWU, nie z eitru gry (AnsuzSmokWejscieZPrzeplywuV1 domyslnie wlaczony, zakres 5): jak kruk, wilk i waz, koszt w Y = dotychczasowa liczba kosztu wejscia, przemiana przy 100%, puszczenie wczesniej rozprasza energie");
            LogHist("Rune World 0.42.218 – 0.40.322: Ansuz waz morski: wejscie w forme (przytrzymanie E) placone z PRZEPLYWU, nie z eitru gry (AnsuzWazWejscieZPrzeplywuV1 domyslnie wlaczony, zakres 5): jak kruk i wilk, koszt w Y = dotychczasowa liczba kosztu wejscia, przemiana przy 100%, puszczenie wczesniej rozprasza energie");
            LogHist("Rune World 0.42.218 – 0.40.321: Ansuz wilk: wejscie w forme (przytrzymanie E) placone z PRZEPLYWU, nie z eitru gry (AnsuzWilkWejscieZPrzeplywuV1 domyslnie wlaczony, zakres 5): jak kruk, koszt w Y = dotychczasowa liczba kosztu wejscia, przemiana przy 100%, puszczenie wczesniej rozprasza energie");
            LogHist("Rune World 0.42.218 – 0.40.320: Ansuz kruk: wejscie w forme (przytrzymanie E) placone z PRZEPLYWU, nie z eitru gry (AnsuzKrukWejscieZPrzeplywuV1 domyslnie wlaczony, zakres 5): pierscien napelnia sie z wolnego przeplywu, koszt w Y = dotychczasowa liczba kosztu wejscia, przemiana przy 100%, puszczenie wczesniej rozprasza energie, dziennik \"Ansuz z przeplywu\"");
            LogHist("Rune World 0.42.218 – 0.40.313: lagodne schodzenie statku tuz nad powierzchnia (StatekLotLagodneSchodzenieV1 domyslnie wlaczony, schodzenie najwyzej 0,6 m/s + 0,5 m/s na metr wysokosci)");
            LogHist("Rune World 0.42.218 – 0.40.302: Isaz kopie lod brzegowy (IceShore) i czarny lod (BlackIce) jak zwykla skale (WiazkaLodV1, domyslnie wlaczony, liczby obrazen bez zmian)");
            LogHist("Rune World 0.42.218 – 0.40.303: Jeran przyspiesza korzenie Yggdrasila (ResourceRoot) w kregu z wlanym Eitrem dokladnie 1,5x (JeranKorzeniePrzyspieszenieV1 domyslnie wlaczony, JeranKorzenieMnoznikV1 = 1,5), poza kregiem bez zmian");
            LogHist("Rune World 0.42.218 – 0.40.304: runy biją skały-Destructible (kości giganta, klify, highstone) kilofem z poziomem narzędzia z runy (SkalyKilofV1 domyslnie wlaczony), obrazenia swiata x 50%, mury Fortecy (poziom 5) nietykalne");
            LogHist("Rune World 0.42.218 – 0.40.305: Isaz kopie giganckie kosci (giant_brain/skull/ribs/arm, poziom narzedzia 3) i klify (cliff_*) jak zwykla skale (WiazkaOlbrzymieSkalyV1 domyslnie wlaczony, liczby obrazen bez zmian)");
            LogHist("Rune World 0.42.218 – 0.40.362: Uruz placi z PRZEPLYWU: rzut (10 Y, pasek z przeplywu, odpalenie przy 100%), krwawienie (2 Y za cios) i wlew w odpornosc (UruzZPrzeplywuV1 domyslnie wlaczony, zakres 5), eitr gry nietkniety");
            LogHist("Rune World 0.42.218 – 0.40.363: Ehwaz placi z PRZEPLYWU domyslnie: kanal przejecia, rezerwa wiezi (obciazenie ciagle) i opor wiezi w Y na sekunde (EhwazZPrzeplywuV1 domyslnie wlaczony, zakres 5 i ObciazenieV1), eitr gry nietkniety");
            LogHist("Rune World 0.42.218 – 0.40.398: Uruz placi z PRZEPLYWU: rzut (10 Y, pasek z przeplywu, odpalenie przy 100%), krwawienie (2 Y za cios) i wlew w odpornosc (UruzZPrzeplywuV1 domyslnie wlaczony, zakres 5), eitr gry nietkniety");
            LogHist("Rune World 0.42.218 – 0.40.316: Uruz placi za nadwyzke ciezaru ponad udzwig z PRZEPLYWU jako obciazenie ciagle, 1 Y/s na kazde 50 nadwyzki (UruzObciazenieV1 domyslnie wlaczony, zakres 5 i ObciazenieV1), eitr gry nietkniety");
            LogHist("Rune World 0.42.218 – 0.40.306: bindruny ladowane z PRZEPLYWU, nie w sekundach (BindrunaZPrzeplywuV1 domyslnie wlaczony, zakres 5): pasek 0-100% z wolnego przeplywu, koszt w Y = dotychczasowa liczba kosztu, odpalenie przy puszczeniu na 100%, eitr gry nietkniety, dziennik z powodem odmowy");
            LogHist("Rune World 0.42.218 – 0.40.341: wlew E w pieczec Tiwaz na wrogu placi z PRZEPLYWU (TiwazWlewPieczecZPrzeplywuV1 domyslnie wlaczony, zakres 5): tempo wlewu 5 na sekunde i krwawienie 0,18 za Y z limitem 12 bez zmian, eitr gry nietkniety");
            LogHist("Rune World 0.42.218 – 0.40.342: amulet Gebo przelewa do kregow w 8 m z PRZEPLYWU (GeboAmuletZPrzeplywuV1 domyslnie wlaczony, zakres 5): do 2 Y na sekunde, tylko krag, 1 ladunku za 10 przelanych Y bez zmian, bez progu 5 eitru, tylko tyle ile kregi przyjmą, eitr gry nietkniety");
            LogHist("Rune World 0.42.218 – 0.40.343: ladowanie amuletu w stacji run z PRZEPLYWU (StacjaLadowanieZPrzeplywuV1 domyslnie wlaczony, zakres 5): 30 Y na sekunde, nie ponad miejsce w amulecie, Gebo-dawca dolewa pierwszy, wchodzi tyle ile przyzna przeplyw, zwrot nadmiaru nie wraca do eitru gry, eitr gry nietkniety");
            LogHist("Rune World 0.42.218 – 0.40.340: wlew E przedluzajacy krag Oswajania i Schronienia placi z PRZEPLYWU (WlewPrzedluzenieZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt pelnego odswiezenia bez zmian w Y, czas dopisuje sie tak szybko, jak pozwala wolny przeplyw, eitr gry nietkniety");
            LogHist("Rune World 0.42.218 – 0.40.373: Wycie spokoju Wunjo z PRZEPLYWU (WycieWunjoZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt baza + doplata x ladunek zbiera wolny przeplyw, ladunek ogranicza zebrana energia, eitr gry nietkniety");
            LogHist("Rune World 0.42.218 – 0.40.372: Portal i skupienie Raidho z PRZEPLYWU (PortalRaidhoZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt 150/130/110/90 Y ladowany z wolnego przeplywu (portal po kliknieciu, skupienie razem z czasem), eitr gry nietkniety");
            LogHist("Rune World 0.42.218 – 0.40.371: Mignięcie Raidho z PRZEPLYWU (MigniecieZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt 10 Y ladowany z wolnego przeplywu od 0,25 s trzymania, skok przy czasie 0,8 s i pelnym pasku, eitr gry nietkniety");
            LogHist("Rune World 0.42.218 – 0.40.370: Pertho z PRZEPLYWU (PerthoZPrzeplywuV1 domyslnie wlaczony, zakres 5): Reanimacja 150 Y i znak 10 Y ladowane z wolnego przeplywu (pasek 0-100%, czas = koszt / przeplyw), eitr gry nietkniety");
            LogHist("Rune World 0.42.218 – 0.40.307: lekki rzut z ladunku (LekkiRzutZLadunkuV1 domyslnie wlaczony, zakres 5): Kenaz, Tiwaz, Sowilo, Laguz, Thurisaz – szybki klik ponizej bazy = lekki rzut za 1 ladunek bez przeplywu, trzymanie do bazy i wiecej = rzut ladowany z przeplywu, ktory nie zuzywa ladunku; dziennik decyzji");
            LogHist("Rune World 0.42.218 – 0.40.390: rzut kregu Kenaz z PRZEPLYWU (RzutKregKenazZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt postawienia kregu w Y zbierany z wolnego przeplywu podczas przytrzymania (ta sama liczba co dotad), krag powstaje po zebraniu calego kosztu, puszczenie wczesniej rozprasza energie, eitr gry nietkniety, start puli bez zmian (0.40.299)");
            LogHist("Rune World 0.42.218 – 0.40.431: rzut kregu Swiatla Sowilo z PRZEPLYWU (RzutKregSowiloZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt postawienia kregu w Y (ta sama liczba co dotad: baza 40/60/80/100 + 60/80/100/120 za rozmiar) zbierany z wolnego przeplywu podczas przytrzymania, rozmiar bez zmian i bez limitu, krag powstaje po zebraniu calego kosztu, puszczenie wczesniej rozprasza energie, eitr gry nietkniety");
            LogHist("Rune World 0.42.218 – 0.40.432: wzmocnienie Eihwaz z PRZEPLYWU (RzutEihwazZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt w Y (ta sama liczba co dotad: baza 15/20/25/30 + 25/35/45/55 za realnie dodane ladowanie) zbierany z wolnego przeplywu podczas przytrzymania LPM, czas wzmocnienia i tempo ladowania bez zmian, wzmocnienie po zebraniu calego kosztu, puszczenie wczesniej rozprasza energie, eitr gry nietkniety");
            LogHist("Rune World 0.42.218 – 0.40.525: kregi Kenaz, Tiwaz, Berkano, Jeran, Fehu – po nasyceniu rozmiaru trzymanie LPM dalej pobiera przeplyw do puli startowej (pula = wszystko zebrane, limit puli respektowany, napis pula N Y)");
            LogHist("Rune World 0.42.218 – 0.40.526: przelew do puli po nasyceniu takze dla znakow Dagaz (banka), Laguz, Ingwaz, Gebo (limit puli reki); napis kregu zebrane / koszt przed nasyceniem (takze po powiekszeniu w trakcie)");
            LogHist("Rune World 0.42.218 – 0.40.527: emblemat Uruz-Tiwaz – naklejka (przykleja sie do powierzchni, Ctrl + kolko = wielkosc), sztandar ze skosem, tarcze Uruz-Tiwaz (drewniana, okuta, wiezowa); ozdoby bez efektu w grze");
            LogHist("Rune World 0.42.218 – 0.40.528: po smierci zostaje pasek 1-8 (te same pola) i wszystkie sloty Extra Slots; reszta do nagrobka jak w grze (klucze administratora, domyslnie wlaczone)");
            LogHist("Rune World 0.42.218 – 0.40.529: Sowilo, Wunjo, Othala – przeplyw po nasyceniu rozmiaru = dodatkowy czas kregu (kurs czas nominalny / koszt rzutu, do 2x, Wunjo i Othala nie ponad zegar kregu); sztandar: gladki skos bez kola, emblemat 2048 na osobnej plycie");
            LogHist("Rune World 0.42.218 – 0.40.530: Swietlisty Emblemat (Uruz + Tiwaz) – bindruna rysowana z Ksiegi, wypala na powierzchni swiecacy znak byka z wezem (Ctrl/Shift + kolko: wielkosc/obrot, ZDO, zdejmowany mlotkiem).");
            LogHist("Rune World 0.42.218 – 0.40.531: Swietlisty Emblemat – nowy znak: Uruz (lewa noga, skosna gora, prawa noga), posrodku pien Tiwaz z grotem ponad Uruz.");
            LogHist("Rune World 0.42.218 – 0.40.532: Swietlisty Emblemat – rozpoznawanie tolerancyjne: dodatkowy wzorzec (plaska gora Uruz, Tiwaz wyzej).");
            LogHist("Rune World 0.42.218 – 0.40.533: podpowiedzi tylko w dolnym pasku, czytelne napisy HUD, dzwieki postaci Ansuz (u wszystkich), wilk mniejszy, skok Poszukiwacza na dachy i stoki.");
            LogHist("Rune World 0.42.218 – 0.40.534: paski postaci Ansuz: wlasne obciazenie formy osobno od razem i wolnego, m/s; status Uruz nie nachodzi na dolny pasek.");
            LogHist("Rune World 0.42.218 – 0.40.535: Siec Odyna: pentagram na kamieniu runicznym (po Eikthyrze 150 Y, 15 min), Hugin z dwiema ukrytymi ofertami, jedno zadanie na swiat, 20 min przerwy, warunki, Zwoje Odyna.");
            LogHist("Rune World 0.42.218 – 0.40.536: Siec Odyna po przegladzie: wir bierze tylko brakujace i zwraca reszte, warunek bez run i lasek (tylko czynne rzuty i laski), upadek/statusy/drzwi nie lamia, pentagram pelne 15 min, zwoje znikaja po czasie takze po powrocie, burza i plyta sprzatane");
            LogHist("Rune World 0.42.218 – 0.40.537: Siec Odyna – panel Hugina (wybor zakrytych kart, zadanie, uczestnicy), zgoda kazdego gracza (Dolacz/Opusc, stan na serwerze), 31 nietypowych prob, 5 nowych wyzwan, dary przedmiotem (bron, tarcza, strzaly)");
            LogHist("Rune World 0.42.218 – 0.40.538: panel Hugina w wymiarach, czcionkach i kolorach okna kupca (OdynPanelStyle), skala jak UI gry (GuiScaler), 3 rozmiary 32/20/18, przy celowniku tylko [E] Hugin");
            LogHist("Rune World 0.42.218 – 0.40.539: test-form-ansuz naprawiony, Sieć Odyna przy pasku postaci (krótka linia), komunikat odbioru daru do uczestników, ofiara zabierana dopiero po potwierdzeniu serwera, wąskie Pertho vs Raidho, „eitr” → energia/Y w trybie przepływu");
            // string.Format evaluates every argument before LogHist checks the flag, so these
            // config-derived values are read even when history logging is off. Formatting uses the
            // current culture, so a value such as 0.5 may print with a comma decimal separator.
            LogHist(string.Format("{0} {1} – 0.40.593: zbroja Uruz +{2:0} udzwigu z jednej czesci; zbroja Raidho - miekkie ladowanie {3:0.##} Y za metr ponad 4 m (bez energii ochrona proporcjonalnie mniejsza); bron Hagalaz nieumarli x{4:0.##}; zbroja Hagalaz - wrodzy nieumarli w 5 m -20%; bron Laguz mokry/w wodzie +{5:0}% (bez moczenia); amulet Wunjo oswajanie x0,7; premie do obrazen sumowane.",
                PluginName, PluginVersion, 100f, MagiaEnchant593.FallPerMetre, MagiaEnchant593.UndeadMul, MagiaEnchant593.WetBonus * 100f));
            LogHist("Rune World 0.42.218 – 0.40.617: Moc Strażnika – Tworzenie (kamień+Serce)/Zaklinanie (Moc), glyph ZDO, Wunjo +2 komfortu, Esencja ikona/mesh/tooltip+SMOKE");
            LogHist("Rune World 0.42.218 – 0.40.621: Uruz TK (pełne kłody, rzut vs nasycenie, bez bańki demolisher), LPM ±25° + młode drzewka, Brama Nieba przed postacią, Zapas kamienia jak słup (bez Księgi, 14 run), bez HUD odporności");
            LogHist("Rune World 0.42.218 – 0.40.622: Uruz TK – nasycenie wyrzutu z trzymania PPM (12–22 m, czasy 0,5/0,8/1,2/1,7/2,3 s), bez związku z Szałem; PPM kończy Szał (gdy brak telekinezy)");
            // Uses Log.LogInfo directly, so this line prints regardless of the history key.
            Log.LogInfo("MP625: zgodna wersja serwera i klientów; pokwitowania przelewów, bezpieczny zwrot kamienia, walidacja łowienia; test dwóch graczy wymagany");
            LogHist("Rune World 0.42.218 – 0.40.628: długi wlew E – obciążenie 0,1 Y/s / 10 s (tylko przepływ, znika po puszczeniu E); ołtarz lotu LOD FX (~40 m off, lite w locie u nie-właściciela); MagiaShipPin LateUpdate u nie-właściciela; PrzeplywTestWlaczonyV1 (Moc); Przetwornik: Wishbone/CryptKey/Demister + zaklęte; Berkano ruszt TrySpendPool; słup wspólny");
            LogHist("Rune World 0.42.218 – 0.40.629: Pas runiczny (zakładka Pas zamiast Zaklinania), katalog 196 efektów, Esencja, zwój, HUD Alt+1..7; stare zaklęcia bez efektów; Moc Strażnika w Pas");
            LogHist("Rune World 0.42.218 – 0.40.630: Pas – layout MagiaBeltLayout (sloty na środkach pasa, siatka 24 run, karty 3-kol., podsumowanie, przyciski w komórkach, czcionki 26/20/16)");
            LogHist("Rune World 0.42.218 – 0.40.631: Pas – prawdziwe glify run, karty bez nakładania (2 kol.), ramka zaznaczenia, podsumowanie z odstępami, przyciski na wysokość komórki");
            LogHist("Rune World 0.42.218 – 0.40.632: Pas – layout referencyjny (prostokątne runy, lista efektów, detal, Esencja na dole, pierścienie slotów, AKTYWUJ/DEZAKTYWUJ, iconKey)");
            LogHist("Rune World 0.42.218 – 0.40.639: Pas – botL jeden pasek Esencja anim; botR 3 równe SCHEMAT+AKTYWUJ; lista bez opisów; lore 24 run; silny select pasa");
            LogHist("Rune World 0.42.218 – 0.40.640: Pas – równe botR+FitBtn; pas glify kolor gracza (nie większe); CellPad 16; AAA Esencja; Othala LPM osłona 4–15 s");
            LogHist("Rune World 0.42.218 – 0.40.657: kręgi cienkie (RingFlat); panel_bg Pas; Compress%4; GUIStyle lazy; HUD wyżej; Serce ikona Tworzenia; LoadSprite readable");
            LogHist("Rune World 0.42.218 – 0.40.658: krąg softLine+cap; Pas U-only; koszty neutralne; bez tytułu; Ess soft edge; Krąg bez Nasycanie/Przemiana");
            LogHist("Rune World 0.42.218 – 0.40.656: Runiczne Serce = bryła Kostka z przetwornika (przedmiot + wnęki Serce0/1 ołtarza; ikona bez zmian)");
            LogHist("Rune World 0.42.218 – 0.40.655: Pas UI (HUD/layout/Wybrany/Ess/Aktywuj); stacking; Zaklinanie=Ward; Pas pod U; delikatne granice; kontrast prawej kolumny; LoadTexture cpuReadable");
            LogHist("Rune World 0.42.218 – 0.40.645: Pas pełna treść jak 643 w ~1600×900; przyciski jedna grafika; dolny rząd 644");
            LogHist("Rune World 0.42.218 – 0.40.644: Pas ~1600×900; dolny rząd wyższy (divider w górę); Esencja natywne proporcje");
            LogHist("Rune World 0.42.218 – 0.40.643: Pas – fill 100% + gradient; bot w rynnie; ikony Zapisz/Wczytaj kwadratowe");
            LogHist("Rune World 0.42.218 – 0.40.619: Moc Strażnika – Naudiz (kradzież życia 8 HP/3 s → sojusznik 15 m, 2 Y) i Uruz (pchnięcie graw. 5 m/5 s, 2 Y; boss ×0,25); 14 run");
            LogHist("Rune World 0.42.218 – 0.40.618: Zaklęty kamień – oddanie tylko właściciel ZDO (raz, runa z ZDO→customData); limit 2 Mocy – autoryzacja serwera (globalny skan ZDO), 3. odrzut + zwrot");
            LogHist("Rune World 0.42.218 – 0.40.616: Przetwornik – Esencja nie znika po przetworzeniu (filtr nie rusza Inventory.Load/ZDO sync; tylko wstawki gracza); SMOKE SelfTest616");
            LogHist("Rune World 0.42.218 – 0.40.615: slup – hardening SpawnZone/RemoveZone (3 s, bez resetu NextSpawnAt przy dolewaniu), znaki prosto z transformu slupa (ReleasePillar, bez Probe sciany), hover tytul + Gebo Dawca do 4 Y/s");
            LogHist("Rune World 0.42.218 – 0.40.614: znaki ksztaltu bez obciazenia; Szlaki – wyrazny wybor; Uruz – telekineza (sphere 0,35 m, ItemDrop kinematic, kandydat w trakcie LPM, 30 s, kolko Take), pchniecie kierunkowe (przod 100%, boki 50%, tyl 20%/2,5 m) z nasyceniem na HUD");
            LogHist("Rune World 0.42.218 – 0.40.613: zbroja Uruz Siła tura – maks. zdrowie +25/część (było +40; P1/P2/P3 = 9,375/15,625/25), udźwig +100/część bez zmian");
            LogHist("Rune World 0.42.218 – 0.40.613: Krag – OrbsMatch ignoruje puste kule (przepis 1–2 materialow, np. Pierscien z brazu); powod blokady Tworz zawsze widoczny");
            LogHist("Rune World 0.42.218 – 0.40.612 HOTFIX serwer: SMOKE nie blokuje watku po Opened Steam (yield + 15 s pauza na dedykowanym)");
            LogHist("Rune World 0.42.218 – 0.40.610: Moc Straznika – limit 2 globalny (skan ZDO), wlew/wyrycie z Ack (Y po potwierdzeniu), cieplo PerShot(CD); Laguz woda – reguly (speka out/laguz_woda.md)");
            LogHist("Rune World 0.42.218 – 0.40.609: pierścień Kręgu – runy jaśniejsze z obrysem, wybrana ×1,3 ze złotą poświatą (bez nachodzenia); Laguz woda odłożona");
            LogHist("Rune World 0.42.218 – 0.40.608: Krag runiczny na teksturze tlo_krag2 (zakladki nad panelem, Wyryj/Zetrzyj na dolnej desce), Uruz telekineza do 30 s (kolko myszy 2-10 m, staly pobor 2 Y/s, PPM rzut), Hagala zbroja krotko, slup bez L+poziom (nasycenie)");
            LogHist("Rune World 0.42.218 – 0.40.607: Moc Straznika na kamieniu straznika (przytrzymaj E z Ksiega; bojowe Kenaz/Isaz/Thurisaz/Sowilo/Hagalaz/Laguz/Tiwaz tylko na wrogie potwory i bossow, wsparcie Eihwaz/Berkano/Algiz/Wunjo/Dagaz dla graczy w 15 m; Zapas 100/200/400 Y, 2 na gracza), kamien z Moca nie blokuje budowania ani skrzyn");
            LogHist("Rune World 0.42.218 – 0.40.606: Zaklinanie - kazdy napis w swoim polu (20/18/16, wielokropek tylko na granicy slowa, wiersz akcji 40 px, blok 184 px), dluga nazwa w 2 wierszach, pole nazwy obok licznika; Ksiega run nigdy nie dostaje danych zaklecia");
            LogHist("Rune World 0.42.218 – 0.40.605: amulet Eihwaz - Zwinnosc cisu (skok i hak -30% kondycji) i kondycja maks. +15%");
            LogHist("Rune World 0.42.218 – 0.40.604: Zaklinanie - wiekszy krag run i przedmiot (runy 52 px, blok opisu 180 px), mniejsze kafelki materialow (x0,55), Wyryj/Zetrzyj 120x30 obok uwagi; ikona zakletego przedmiotu nigdy pusta (odznaka skladana poza OnGUI, atlas z UV)");
            LogHist("Rune World 0.42.218 – 0.40.601: po logach 0.40.600 - slupy Mannaz/Naudiz/Algiz/Dance placa tylko przy wrogu (Ansuz/Zwiad stale), amulet Uruz - lapka krwawienia na AddStatusEffect z 5 parametrami, progi Ingwaz 10%/25% bez bledu zaokraglenia, SMOKE sprawdza podpiete lapki (GetPatchInfo), porzadki logu i konfiguracji");
            LogHist("Rune World 0.42.218 – 0.40.600: SMOKE po logu serwera 0.40.598 - stara zbroja Raidho czyta sie jako Raidho (bez przekierowania na Eihwaz), 0.40.584 SKIP przy tekstach EN, 0.40.586 bez trybu surowego, 22 przestarzale oczekiwania zgodne z kodem");
            LogHist("Rune World 0.42.218 – 0.40.599: wspolny arbiter E (drzwi/skrzynia/podnoszenie > znak, slup, glif > E na sobie; jedno nacisniecie = jedna akcja), Gebo krotkie E na obiekcie bez zmiany formy, pasek klawiszy bez poziomow (Eihwaz - Zwinny krok), teksty bez poziomow run, slup podwojny, Raidho LPM - sus, slownik przeplywu na liniach stanu, Berkano - przy nakladajacych sie kregach placi jeden; decyzje Artura: postac Ansuz blokuje zmiane runy, Sila Uruz addytywnie, bez Ingwaz na kamieniarzu, Pertho najwyzej 25%, zapas wszedzie, jedna tabela limitow (Sowilo/Thurisaz 0,5 Y/s), slup Ansuz - Zwiad, slup Raidho - stala kotwica portalu");
            // Reads live values from MagiaEnchant598 after its Bind in this method, so the text
            // shows the configured numbers. The boolean flags choose between the two short words
            // through the ternaries.
            LogHist(string.Format("{0} {1} – 0.40.598: amulet Raidho - przeskok do kotwicy (panel U, min. {2:0} ladunku, caly ladunek), bron Raidho - zawieszenie {3:0}% ({4:0.#} s, raz na {5:0} s), sfera Othala {6} ({7:0.##} Y/s), Berkano +{8:0} HP, kamien Ingwaz bez kamieniarza {9}",
                PluginName, PluginVersion, MagiaEnchant598.JumpMin, MagiaEnchant598.HangChance * 100f, MagiaEnchant598.HangSec, MagiaEnchant598.HangCd, MagiaEnchant598.SphereOn ? "wl" : "wyl", MagiaEnchant598.SphereRate, MagiaEnchant598.BerkanoHp, MagiaEnchant598.SignStoneOn ? "wl" : "wyl"));
            // Fourteen format arguments: placeholders {2} to {15} map in order to the
            // MagiaEnchant597 values after name and version. Chances are multiplied by 100f so a
            // fraction prints as a percentage.
            LogHist(string.Format("{0} {1} – 0.40.597: amulet Ehwaz - odebrane zycie {2:0}% ({3:0} zdrowia jako oslona {4:0} s); amulet Ansuz - niewidzialny w bezruchu po {5:0.#} s; bron Thurisaz - Rozprysk {6:0}% w {7:0} m; bron Ingwaz - Wysyp {8:0}% (najwyzej {9} ze stwora); narzedzie Ingwaz - Zyla surowca {10:0} m, {11:0.#} s; amulet Isaz - lodowe okowy {12:0} m, mroz +{13:0}%; Eihwaz - Zwinny krok; Pozoga EN Wildfire.",
                PluginName, PluginVersion, MagiaEnchant597.StealChance * 100f, MagiaEnchant597.StealHp, MagiaEnchant597.StealSec, MagiaEnchant597.StillSec, MagiaEnchant597.SplashShare * 100f, MagiaEnchant597.SplashRadius, MagiaEnchant597.DropChance * 100f, MagiaEnchant597.DropPerCreature, MagiaEnchant597.VeinRadius, MagiaEnchant597.VeinSec, MagiaEnchant597.WaterRadius, MagiaEnchant597.FrostWeak * 100f));
            // Same scheme for MagiaEnchant596: fraction fields are multiplied by 100f for percent
            // output, and counts and seconds are passed as they are.
            LogHist(string.Format("{0} {1} – 0.40.596: bron Ehwaz - Zamet {2:0}% ({3:0} s, raz na {4:0} s); zbroja Ehwaz - Dominacja {5:0}% ({6:0} m, {7:0} s, raz na {8:0} s); bron Wunjo - Zew dziczy {9:0}% ({10:0} m, {11:0} s); amulet Algiz - nietoperze {12:0}% x{13} ({14:0} s, raz na {15:0} s); bron Algiz - Ostroznosc +{16:0.#} s ({17:0} s); zbroja Algiz - chowance +{18:0}%; amulet Hagalaz - przywolance +{19:0}% czasu; usuniete: Szarza, Lekka zbroja, Radosc walki, Straz, Oslona przed pociskami, tarcza Algiz, Bez pogody",
                PluginName, PluginVersion, MagiaEnchant596.ConfuseChance * 100f, MagiaEnchant596.ConfuseSec, MagiaEnchant596.ConfuseCd, MagiaEnchant596.DomChance * 100f, MagiaEnchant596.DomRadius, MagiaEnchant596.DomSec, MagiaEnchant596.DomCd, MagiaEnchant596.WildChance * 100f, MagiaEnchant596.WildRadius, MagiaEnchant596.WildSec, MagiaEnchant596.BatChance * 100f, MagiaEnchant596.BatCount, MagiaEnchant596.BatSec, MagiaEnchant596.BatCd, MagiaEnchant596.WaryPause, MagiaEnchant596.WarySec, MagiaEnchant596.PetBonus * 100f, MagiaEnchant596.SummonShare * 100f));
            // Mixes values from MagiaEnchant595, MagiaEihwazLightStep and static calls on
            // RuneOfUruz.RuneOfUruzPlugin; all of these calls run even when the line is not
            // written.
            LogHist(string.Format("{0} {1} – 0.40.595: bron Dagaz - Brzask (+{2:0}% od kazdej zakletej broni, boss +{3:0}%, {4:0} s; zamiast Switu); bron Jera - Lowy {5:0}% (zwierzeta, nie bossy), narzedzie Jera (kosa, motyka) - Plon {6:0}%; zbroja Ingwaz - Budowniczy (drzewo i budowle nie rania, czesci +{7:0}%); Spichrz usuniety; zbroja Kenaz - ogien -{8:0}%, lawa -{9:0}%; Berkano leczy nie-wrogie stworzenia (nie bossy); Eihwaz E - Zwinny krok {10:0} s bez kondycji (przeplyw {11:0} Y + {12:0.##} Y/s co sekunde, eitr {13:0}), udzwig Eihwaz usuniety; Uruz LPM - Szal +{14:0.#}-{15:0.#}% obrazen bronia, {16:0.#}-{17:0.#}% zdrowia co 2 s (min 5 HP), {18:0} s (zamiast premii wytrzymalosci)",
                PluginName, PluginVersion, MagiaEnchant595.DawnBonus * 100f, MagiaEnchant595.DawnBoss * 100f, MagiaEnchant595.DawnSec, MagiaEnchant595.HuntChance * 100f, MagiaEnchant595.HarvestChance * 100f, MagiaEnchant595.BuildShare * 100f, MagiaEnchant595.FireCut * 100f, MagiaEnchant595.LavaCut * 100f, MagiaEihwazLightStep.Seconds, MagiaEihwazLightStep.EntryY, MagiaEihwazLightStep.GrowPerSec, MagiaEihwazLightStep.Eitr, RuneOfUruz.RuneOfUruzPlugin.FrenzyMinDmg(), RuneOfUruz.RuneOfUruzPlugin.FrenzyMaxDmg(), RuneOfUruz.RuneOfUruzPlugin.FrenzyMinHp(), RuneOfUruz.RuneOfUruzPlugin.FrenzyMaxHp(), RuneOfUruz.RuneOfUruzPlugin.FrenzySeconds()));
            // Mostly literal numbers. {2} of 2 prints "2", {4:0} of 10f prints "10", {6:0.##} of
            // 0.5f prints "0.5" or "0,5" depending on culture, and {7:0} of 30.000002f rounds to
            // "30". Only the two UpiornyGon594Rules.FirstWave calls are computed.
            LogHist(string.Format("{0} {1} – 0.40.594: lewitacja Raidho podwojnym skokiem (druga Spacja w powietrzu po skoku, bez okna czasu); zbroja Laguz - nigdy Mokry; amulet Ingwaz - komfort +{2} i samonaprawa {3:0}%/s w {4:0} m; amulet Tiwaz - latajace w {5:0} m nizej x{6:0.##} i -{7:0}%; Uruz LPM +7 co 10 s do +70 (1 Y/s na +20, spadek bez przeplywu); Upiorny Gon - start {8}-{9} naraz, posilki co {10:0} s, boss x{11:0.0} HP, cios do {12:0}%; Sowilo - oslepienie bez zachwiania i bez premii z zaskoczenia",
                PluginName, PluginVersion, 2, 2f, 10f, 20f, 0.5f, 30.000002f, UpiornyGon594Rules.FirstWave(0), UpiornyGon594Rules.FirstWave(7), 10f, 1.5f, 12f));
            // Literal millimetre and centimetre values with fixed formats, for example {3:0.#} of
            // 3f prints "3"; {6} is the length of MagiaEnchantFxRules.Removed592.
            LogHist(string.Format("{0} {1} – 0.40.592: znaki run na scianach i slupach odsuniete od powierzchni (znak {2:0} mm -> {3:0.#} cm + wypuklosci pod calym znakiem, granica {4:0} mm -> {5:0.#} cm + pol grubosci linii); arkusz Artura - udzwig tylko ze zbroi Uruz (+25 na czesc, do +100), {6} opcji usunietych (Juczny szlak, Brzemie cisu, Serce i Barki tura, Oddech drogi, Dlugi marsz, Wedrowiec, Susy), zbroja Eihwaz sprint i plywanie +15%, Sowilo oslepienie 40%, amulet Kenaz 8 m / 5 s, Ciernie Thurisaz krwawienie, zbroja Tiwaz bez zachwiania (trucizna -50% znika), bron Tiwaz szybszy atak po ciosie.",
                PluginName, PluginVersion, 8f, 3f, 6f, 2f, MagiaEnchantFxRules.Removed592.Length));
            // {2} is the count of entries in MagiaEnchantFxRules.Removed591, so the text follows
            // that array's length.
            LogHist(string.Format("{0} {1} – 0.40.591: arkusz Artura - Bogactwo na bron Fehu, Zniwa na bron Jera, handel na amulet Fehu (lepsza jakosc zostaje na Pertho), miekkie ladowanie na zbroje Raidho, oslona przed pociskami 30% na amulet Othala, lodowy kilof na kilof Isaz; {2} opcji spoza arkusza usunietych (stare przedmioty przechodza na efekt slotu); Othala bez zdejmowania celu i bez kary za wyjscie, kazdy zatrzymany cios kosztuje; Ingwaz - kazda funkcja placi z puli, gasnie komfort, naprawa, na koncu podtrzymanie; bron Ansuz - kazdy cios naznacza, +1% za cios do +15%, bez zerowania po czasie; z banki Othala mozna strzelac (oslona zatrzymuje i placi tylko za wrogie pociski), granica Thurisaz zatrzymuje kazdy pocisk; bron Mannaz - cios oznacza cel +20% (sumuje sie z Ansuz); bron Uruz - +2% szansy na wytracenie za cios do 20%; amulet Dagaz oczyszcza za 3 Y, amulet Uruz blokuje krwawienie za 5 Y; lista poborow przy kuli przeplywu",
                PluginName, PluginVersion, MagiaEnchantFxRules.Removed591.Length));
            LogHist("Rune World 0.42.218 – 0.40.590: Raidho - Droga po fali (1 Y/s nad woda, kucniecie = do wody) i Lewitacja (4 m, 6 s, 10 Y, odnowienie 8 s); czar Uruz bez krwawienia; klucze krwawienia Tiwaz usuniete; karty bez wierszy Poziom 1-4");
            LogHist("Rune World 0.42.218 – 0.40.589: role run (Telnoza 13:23) - plywanie w zbroi Eihwaz, spokoj dziczy w amulecie Wunjo, krwawienie tylko Naudiz (bron: Rana), Tiwaz zdziera pancerz i obniza odpornosci, handel/monety/sztabek/zniwa w Pertho; stare zaklecia przechodza do nowych run bez utraty mocy");
            // The key count comes from ConfigCleanupRules.Removed.Length rather than a literal.
            LogHist(string.Format("{0} {1} – 0.40.588: konfiguracja uporzadkowana - {2} kluczy nieczytanych i 3 szkielety (PoziomWirtualnyV1, ProgiNasycaniaV1, BindruneLadowanieV1) usuniete; stare wpisy w plikach graczy zostaja jako osierocone i nic nie zmieniaja",
                PluginName, PluginVersion, ConfigCleanupRules.Removed.Length));
            LogHist("Rune World 0.42.218 – 0.40.587: bez poziomow czesc 2 - zaklinanie bez P1-P3 (zawsze najlepsza wartosc, stare przedmioty bez zmian w zapisie), Mannaz jeden koszt (najtanszy), podsumowania energii w Ksiedze bez L1-L4");
            LogHist("Rune World 0.42.218 – 0.40.586: bez poziomow run - odblokowana runa = pelna moc (dawny L4) w kazdym zakresie, jedno odblokowanie w Ksiedze, bindruny wymagaja obu run odblokowanych, Ksiega bez Poziom 1-4 (tabela stalych wartosci), stare zapisy 1-3 -> pelna moc");
            LogHist("Rune World 0.42.218 – 0.40.585: zdarzenia - zdrowie ludozercy x4 po Attach (SetLevel), burza Olbrzyma wg pogody klienta (prosba v2), ludozerca zostaje 60 s dla innych graczy po wyjsciu/portalu/smierci ofiary, wpis przy nieudanym postawieniu");
            LogHist("Rune World 0.42.218 – 0.40.585: jeden slownik energii w trybie przeplywu - Przeplyw, Obciazenie, Nasycenie, Zapas (bez eitr/pula/rezerwa/magazyn w oknach moda), koszty w Y, zakladka Moc = Przeplyw, PL+EN");
            LogHist("Rune World 0.42.218 – 0.40.584: karty run - jedno zdanie tozsamosci i Gdzie dziala (reka, E, krag, slup, amulet, bron, zbroja, obiekt, bindruna) z liczbami z konfiguracji, PL+EN");
            LogHist("Rune World 0.42.218 – 0.40.583: Pertho - lut szczescia: gdy Reanimacja czeka, unik 5/8/12/15% i slabszy cios 10/15/20/25% (o 40/40/50/50%) wg 4 stopni nasycenia (pelne po 5 min); tylko ciosy stworow i graczy; Ehwaz - spokoj dziczy tylko z noszonego amuletu Ehwaz (bez Ksiegi, wiezi i slupa); Eihwaz - amulet: skok i podciaganie hakiem -30% kondycji zamiast usunietego ocalenia Cis nie lamie sie (przezycie smiertelnego ciosu tylko Pertho)");
            LogHist("Rune World 0.42.218 – 0.40.582: Ehwaz - dziki i niedzwiedzie nie atakuja gracza z Ehwaz (Ksiega, wiez, stajnia), dopoki ich nie zaatakuje (ludozerca zawsze); Mannaz - 4 stopnie nasycenia: strefa 45/22/9 m, Dokladnie tutaj tylko przy pelnym, takze stwory; 5 starych testow SMOKE zgodnych z kodem; Berkano bez slowa szkielet; amulet Isaz - lodowy kilof (zamach x1,2, kilof +30%, zyla 1,5 m po 50%, max 4)");
            LogHist("Rune World 0.42.218 – 0.40.581: Niedzwiedz ludozerca - zdarzenie swiata: krwistoczerwony niedzwiedz z gry (Bjorn) w gestym lesie kazdego biomu, poluje na gracza, x1,3, x4 zdrowia, mocniejsze ciosy wg pokonanych bossow, bez gwiazdek, lupy; raz na dobe (3%, suwak 0-20%), Przywolaj i Odwolaj zjawy w zakladce Swiat");
            LogHist("Rune World 0.42.218 – 0.40.580: Szlaki - podpowiedzi w panelu, zamkniete obszary z wypelnieniem i nazwa, styl strzalka, dlugosc trasy; Thurisaz - energia sciany takze przy wybranej runie; Upiorny Gon - boss po >=4 falach i 2,5 min, >=3 szkielety, boss x2 HP, koniec tylko po bossie/Odwolaj, mgla 60 m, kotwica przy brzegu; Mannaz - prawdziwe kamienie (bez obozow kupcow), koszt raz; Tiwaz - wyrazny pocisk; Lodowe ciecie - wybuch lodu; Ulv - widoczne miejsce, drzenie przy spojrzeniu, Hugin, log klienta, ok. 5 m, warczenie; Tiwaz - cel dokladnie w celowniku (woda, start z linii celownika); zaklecie obiektu - PPM 1,5 s zdejmuje, pozostaly czas na liscie i znaku; Olbrzym x2, ciemna sylwetka, gesta mgla, burza, blyskawice, ponury zew, wynurza sie i cofa; zjawy raz na dobe (0-20%), glosnosc zjaw w zakladce Swiat");
            LogHist("Rune World 0.42.218 – 0.40.579: kregi na scianie/suficie naprawde plasko (normalna zapisywana przy swiezym ZDO), zaklecie obiektu wyglada jak zwykly krag (ten sam znak i granica, 2 m, w punkcie celownika)");
            LogHist("Rune World 0.42.218 – 0.40.578: zjawiska swiata - Ulv (wielki wilkolak na grani w gorach, patrzy i ucieka ku szczytowi) i Olbrzym na morzu (w burzy, znika we mgle); zakladka Swiat");
            LogHist("Rune World 0.42.218 – 0.40.577: z Ksiega w rece zwykle E dziala dla drzwi, zbierania/podnoszenia i skrzyn (poza ladowaniem runy); reszta jak 0.40.576");
            LogHist("Rune World 0.42.218 – 0.40.576: zaklecia obiektow – obciazenie konczy sie po 5 min takze w niewczytanej strefie, limit 5 ze wszystkich ZDO, przy dwoch znakach na obiekcie dziala jeden, dalekie znaki bez rysowania; Ksiega w rece przejmuje E (interakcje gry i napisy [E] wylaczone, obiekty Magii dzialaja, klucz KsiegaPrzejmujeEV1); przeglad 574/575 – Naudiz 2 m i wybuch Kenaz licza odleglosc takze do niewypuklych bryl (granice kolidera, nie 0 m), znak/krag na statku i wozku bez unoszenia nad pokladem, blokada E bez skanu co klatke, 4 przestarzale warunki SMOKE poprawione");
            LogHist("Rune World 0.42.218 – 0.40.575: Naudiz na murze/drzwiach odbija obrazenia tylko napastnikom w 2 m od zakletego obiektu (dalsi, np. lucznicy, nic); pale Thurisaz i balista Tiwaz bez zmian");
            LogHist("Rune World 0.42.218 – 0.40.574: Szlaki na serwerze dedykowanym – kreska zostaje po puszczeniu LPM (serwer bral ID gracza z ZNetPeer.m_playerID, ktorego gra nie wysyla = 0, i odrzucal kazda kreske; teraz ID z ZDO postaci); znaki zaklec obiektow w punkcie celownika przed widoczna siatka (nie w scianie / pod blatem), kregi na scianie tez; E w trakcie rzutu (Ksiega + LPM) na obiekt przyjmujacy rune nie otwiera stacji/drzwi (napis najechania ukryty); zaklecie obiektu wyglada jak krag (znak + granica 2 m) w punkcie celownika; wybuch kuli Kenaz rani stwory tuz obok (odleglosc do ciala), efekt naprawde w skali promienia");
            LogHist("Rune World 0.42.218 – 0.40.573: tooltipy przedmiotów, nazwy statusów, napisy HUD i stan Upiornego Gonu po angielsku; tryb EN w teście Księgi; szerszy przycisk Usuń w oknie kręgów.");
            LogHist("Rune World 0.42.218 – 0.40.563: nazwa Rune World (paczka RuneWorld, README po angielsku dla Thunderstore); GUID telnoza.magiaruniczna, MagiaRuniczna.dll i telnoza.magiaruniczna.cfg bez zmian");
            LogHist("Rune World 0.42.218 – 0.40.562: Szlaki na duzej mapie – przycisk 'Szlaki' (prawy gorny rog) otwiera pasek: LPM rysuje wygladzona linie (start przy koncu szlaku = ciag dalszy), PPM gumka (tylko kawalek pod kursorem, swoje; admin wszystkie), Ctrl+Z cofa wlasna ostatnia kreske; styl ciagla/kreskowana/kropkowana, 6 kolorow run z ciemnym obrysem, grubosc suwakiem 1-4 px co 0,25 (domyslnie 1,25 px); mapa i minimapa jedna siatka UI; serwer trzyma szlaki w pliku <swiat>.mr_szlaki obok zapisu swiata (bez ZDO) i rozsyla je wszystkim");
            LogHist("Rune World 0.42.218 – 0.40.561: Hugin zawsze przodem do gracza, ktory uruchomil pentagram (pozycja w ZDO pentagramu, ten sam obrot u wszystkich, tylko w poziomie; bez aktywujacego – przod kamienia); obrot modelu kruka z prefabu zachowany (przyczyna: byl zerowany), animacja bez root motion; awaryjnie HuginKorektaObrotuV1; napisy oltarza/slupa: energia raz (hover), stan i dolewanie nad linia runy, jeden font i rozmiar; Upiorny Gon: koniec tylko po pokonaniu bossa (boss zawsze, fale do jego smierci, awaryjnie swit bez graczy), upiory ida w glab ladu i atakuja kazdego stwora, kula ok. 1,5x dalej; granice kregow cienkie i delikatne (najechanie 0,10/0,03 m, spoczynek 0,035/0,018 m, Laguz i kopula bledsze); pinezki pentagramow na mapie (Siec Odyna / Pieczec, z ZDO przez serwer)");
            LogHist("Rune World 0.42.218 – 0.40.560: zwoj w dloni podczas czytania widoczny dla wszystkich graczy (flaga mr_zwoj_czyta w ZDO postaci, zapas czasu, znika po koncu/przerwaniu/smierci/rozlaczeniu); bron z prawej reki wizualnie schowana na czas czytania");
            LogHist("Rune World 0.42.218 – 0.40.559: Zwoje Odyna – model zwoju od Artura (glb w DLL, wlasny czytnik, ~2,6 tys. trojkatow, 0,35 m, lezy z colliderem), w dloni podczas czytania; czytanie przytrzymaniem (ZwojPrzytrzymanieV1, 5 s) z paskiem, przerwanie bez zuzycia");
            LogHist("Rune World 0.42.218 – 0.40.558: Krag runiczny – nasycanie z przeplywu tyle Y/s, ile wolnego przeplywu (wspolne z panelem U); z eitru 30/s");
            LogHist("Rune World 0.42.218 – 0.40.557: panel zaklec (U) – Doladuj w trybie przeplywu laduje tyle Y/s, ile wolnego przeplywu (bez stalych 30/s); 0 albo blokada Ansuz = nic i komunikat; Krag runiczny bez zmian");
            // The null-conditional with ?? prints false when BossOnCfg was never bound, instead of
            // throwing. The two chance values are formatted with no decimals.
            LogHist(string.Format("{0} {1} – 0.40.556: Upiorny Gon (etap 3) – boss z ostatnia fala (Koscany Olbrzym bez miecza / Topielczy Jarl, UpiornyGonBossV1 = {2}, szansa {3:0}%), na brzeg wyrzuca wnetrznosci, worki krwi i kosci, mgla odplywa wczesniej po pokonaniu wszystkich; plyta pod upiorem nie nosi gracza; jedno losowanie na noc ({4:0}%), najwyzej 3 noce z rzedu i 7 nocy przerwy, Przywolaj/Odwolaj; Siec Odyna: pentagram 4 cm przed kamieniem, snop 10 m, zadanie do 20 min",
                PluginName, PluginVersion, UpiornyGon.BossOnCfg?.Value ?? false, UpiornyGon.BossChance, UpiornyGon.Chance));
            // Shows the walker config flag (false when the entry is null) and
            // UpiornyGonWalker.Patched, which reflects UpiornyGonWalker.Apply called earlier in
            // this method.
            LogHist(string.Format("{0} {1} – 0.40.555: Upiorny Gon (etap 2) – z mgly wychodza fale szkieletow, draugrow i upiorow, ida PO wodzie (nie tona, nie plywaja), na ladzie zostaja i walcza, z cofajaca sie mgla uciekaja i w niej znikaja (UpiornyGonUpioryV1 = {2}, haki {3})",
                PluginName, PluginVersion, UpiornyGon.WalkersCfg?.Value ?? false, UpiornyGonWalker.Patched));
            // ClaimSeconds / 60 gives the minutes shown; for example, 300 seconds prints as 5.
            LogHist(string.Format("{0} {1} – 0.40.554: Upiorny Gon (etap 1) – nocą przy spokojnym morzu zielona kula na morzu rosnie w chmure zielonej mgly i nadciaga ku brzegowi; zakladka Swiat w Ksiedze (UpiornyGonV1 = {2}); Siec Odyna: pinezka zadania na mapie i minimapie przez caly czas zadania, {3} min na odbior daru (OdynCzasNaOdbiorMin), pentagram przed czolem kamienia, snop swiatla nad kamieniem (OdynSnopSwiatlaV1)",
                PluginName, PluginVersion, UpiornyGon.OnCfg?.Value ?? false, MagiaOdynRules.ClaimSeconds / 60));
            // Falls back to 30, 60 and false when the MagiaAnsuzPenalty553 entries are null, so
            // the line prints even if that module did not bind.
            LogHist(string.Format("{0} {1} – 0.40.553: kara za przeciazenie formy Ansuz w trybie przeplywu – blokada przeplywu {2:0} s i cooldown przemiany {3:0} s (KaraPrzeciazeniaAnsuz553V1 = {4}); dobrowolne wyjscie bez kary",
                PluginName, PluginVersion, MagiaAnsuzPenalty553.BlockCfg?.Value ?? 30f, MagiaAnsuzPenalty553.CooldownCfg?.Value ?? 60f, MagiaAnsuzPenalty553.OnCfg?.Value ?? false));
            LogHist("Rune World 0.42.218 – 0.40.552: Mannaz wykrywa do wyboru stwory, rudy, miejsca albo kamienie runiczne (kolko myszy); strefa ? na mapie zweza sie z ladowaniem; zasieg 50-100 m od punktu rzutu; znaczniki stworow mniejsze i wyzej; MannazMiejscaV1; zerwanie kregu PPM = impuls na wrogow (ZerwanieKreguV1)");
            // These three lines use Log.LogInfo instead of LogHist, so they are written on every
            // start whatever the history key says.
            Log.LogInfo("Rune World – 0.40.551: obciazenie po bindrunie trwa pelne 5 min (nie skraca go usuniecie kregu ani koniec efektu; zegar stoi bez postaci; zapis w danych postaci; BindrunaPelne5Min551V1)");
            Log.LogInfo("Rune World – 0.40.550: kotwice Raidho i znaki Pertho nie gasna przy braku przeplywu (wpis bez rozpadu, przy przekroczeniu padaja formy/przywolance, same kotwice = tylko ostrzezenie; RaidhoPerthoTrwaja550V1)");
            Log.LogInfo("Rune World – 0.40.549: przeplyw: formy Ansuz bez stalego obciazenia (wzrost od 0: 1 Y/s/min, z Shiftem 1,5; wiez Eihwaz x0,7 na wzroscie), przemiana od 1 Y/s wolnego (odmowa bez pobrania), bindruna 2 Y/s przez 5 min (odswiezanie, Emblemat bez), ostrzezenie zamiast blokady (ObciazenieFormIBindrun549V1)");
            LogHist("Rune World 0.42.218 – 0.40.548: rozpoznawanie run: Laguz/Naudiz z przeciecia pnia, Eihwaz->Ansuz i Tiwaz/Thurisaz->Fehu z budowy, niepewna bindruna daje nie rozpoznano zamiast cudzej runy (RunyRozpoznawanie548V1), test macierzy pomylek 548");
            LogHist("Rune World 0.42.218 – 0.40.547: Siec Odyna: wir z czastek aktywnego portalu na pentagramie (srodek, plaszczyzna i srednica znaku), smuga laczenia z malych zlotych portali, Hugin siedzi na szczycie kamienia i jest widoczny; kula Kenaz leci do trafienia (bezpiecznik 300 m / 15 s, wybuch zamiast znikania), wybuch 1,2-3,5 m z ladowaniem (do 4,5 m z nasyceniem), przy 0 ladunkach bez rzutu; Dagaz rozwiewa mgle tylko do krawedzi kregu");
            LogHist("Rune World 0.42.218 – 0.40.546: kolo i kwadrat jak pentagram - wybrany kolor run, a przy KolorRunV1 = 0 zloto linii rysowania; jednakowe liczby najechania wszystkich znakow");
            LogHist("Rune World 0.42.218 – 0.40.545: Siec Odyna: zbieranie 150 Y jako obciazenie przeplywu (najwyzej 12,5 Y/s = 12 s, nie ponad wolny przeplyw), do 5 m od kamienia, zlote iskry od gracza do pentagramu");
            LogHist("Rune World 0.42.218 – 0.40.544: Siec Odyna: polaczenie pentagramu z przeplywu (150 Y, stoj przy kamieniu), powod braku polaczenia na pasku i w logu, Odczytaj runy zablokowane przy aktywnym pentagramie; pentagram bez wybranego koloru zloty jak linia rysowania");
            LogHist("Rune World 0.42.218 – 0.40.543: Siec Odyna: 5 minut na odbior daru (pentagram i Hugin trzymane, po wykonaniu nic nie lamie, 20 min od odbioru albo konca okna), jedna bron od nowa po smierci, Oko sokola 50/60/70/85/100 m wg bossow");
            LogHist("Rune World 0.42.218 – 0.40.542: Krag runiczny w skorze okna gry (czcionki z polskimi literami, 32/20/18, jeden kolor opisu z obrysem, ikony 64, koszt w prawej kolumnie, podpowiedzi w dolnym pasku); Siec Odyna: smierc nie przerywa (poza bez smierci), wir bez podwojnego liczenia, mlotek/wedka poza ofertami");
            LogHist("Rune World 0.42.218 – 0.40.541: rozpoznawanie run: Fehu/Wunjo i Ansuz/Laguz rozstrzygane budowa rysunku (RunyParyBudowaV1), test macierzy pomylek; foka.krok z zapasem, sonda dzwieku czeka na opoznienie ZSFX, log Ansuz z przeplywu bez powtorzen, glaz trolla wprost z troll_throw_projectile + log widocznosci");
            LogHist("Rune World 0.42.218 – 0.40.540: skok Poszukiwacza przodem w poziomym kierunku lotu (obrót ciała po ruchu gry, synchronizowany)");
            LogHist("Rune World 0.42.218 – 0.40.540: dzwieki Ansuz z jawnych prefabow sfx_* (bron stworow: listy z SharedData), odmiana/ladowanie/skrzydla, sfora bez losowego wycia, glaz trolla widoczny (siatka gry), kruk wraca z glebokiej wody");
            LogHist("Rune World 0.42.218 – 0.40.524: Ehwaz w trybie przeplywu – opor wiezi nic nie kosztuje (bez poboru co klatke); Pertho lista 150/700 w Y przy przeplywie; panel slupa mowi energia/energii zamiast eitr przy przeplywie; EnergiaZakresV1 2-4 dziala jak 5 (pelny przeplyw, takze Ansuz), 0-1 eitr; udzwig Eihwaz bez zmian");
            LogHist("Rune World 0.42.218 – 0.40.523: Ansuz w trybie przeplywu – stale obciazenie formy (mniej wolnego przeplywu): wilk/troll 2 Y/s, kruk/waz/smok i inne 3 Y/s (x wiez Eihwaz 0,7), bez wody/burzy x2,5 i bez Shift; wzrost plynny 0,5 Y/s na minute, z Shiftem 1 Y/s na minute (zastepuje +1,5 za pelna minute i Shift kruka co 20 s), zero po powrocie do czlowieka; Tiwaz bez kolka przy znaku; Uruz LPM: wytrzymalosc + szybsza regeneracja; Wunjo: podpis odnawiania z nazwa Wunjo; Gebo-Dawca w przeplywie nie oddaje energii graczowi");
            LogHist("Rune World 0.42.218 – 0.40.522: Ansuz w trybie przeplywu – forme obciaza tylko czas w postaci (+1,5 Y/s za pelna minute) i Shift kruka (+0,5 Y/s za 20 s); dawny koszt eitru na sekunde (kruk/waz 5 Y/s x Shift x woda/burza x Eihwaz, wilk 2, smok 3, inne formy) nie obciaza przeplywu; laska 5 s zaczyna sie od nowa po zdjeciu wpisu, gdy reszta miesci sie w przeplywie; napisy \"za malo przeplywu\" zamiast \"koniec eitru\"; Laguz na lodzi: wiatr w plecy w kregu (zapas +20% od wiekszego z: obecny ciag albo ciag z wiatrem w plecy), ciemniejsza obrecz i kopula; kregi: znak podswietla sie tylko celownikiem na znaku (bez stozka 12 st., przejscia i pelnej obecnosci przy miganiu <= 15 jednostek); efekty gry z run bez ZDO (wyjscie z krypty bez czekania 25 s)");
            LogHist("Rune World 0.42.218 – 0.40.521: w trybie przeplywu (EnergiaZakresV1 >= 2) Ksiega nie dodaje puli do maks. eitru ani regeneracji z run – eitr gry jak w czystej grze; tryb eitru bez zmian; limity 2500 / 160/s zostaja");
            LogHist("Rune World 0.42.218 – 0.40.520: bez System.ValueTuple (SMOKE dziala w grze; Straznik IL blokuje build), licznik energii Oltarza lotu na statku (karta nad wskaznikiem statku) i w hoverze, ikona Przetwornika esencji z modelu, Krag runiczny o polowe mniejszy (srednica 1 m)");
            LogHist("Rune World 0.42.218 – 0.40.519: maszyny Smelter (huta, piec, wypalarka, kolowrotek, wiatrak, rafineria eitru...) w aktywnym kregu Kenaz pomijaja zablokowany dym i wymog dachu; poza Kenaz jak w grze; Fehu bez zmian");
            LogHist("Rune World 0.42.218 – 0.40.518: pasek skrotow – \"dolej energie\" zamiast \"dolej eitr\" (tylko etykieta)");
            LogHist("Rune World 0.42.218 – 0.40.517: utrzymanie liczy kregi z indeksu (bez przejscia po wszystkich ZDO; wlasne flagi zgaszenia), Fehu czysci wpisy huty po jej zniszczeniu; obciazenia rosnace z czasem: Naudiz +0,5 Y/s co 10 s, strumienie Berkano/Othala/Jeran/Fehu +0,5 co 15 s, przywolance +0,5 co 2 min (do 2x), Eihwaz +1 po 90 s, Uruz +10% na minute, wiez Ehwaz +0,5 co 5 min, kruk z Shiftem +0,5 co 20 s");
            LogHist("Rune World 0.42.218 – 0.40.516: ekran ladowania Valheim (wejscie do swiata, portal, teleport, podroz Raidho, sen) chowa kule przeplywu i inne nakladki Magii na wierzchu (pasek Y, podpowiedzi klawiszy, status medytacji, rysowanie run, paski rezerwy Algiz/Dance, napisy Ksiegi, podpowiedzi, listy i ladowanie run); po ekranie wracaja; Fehu: miganie 30 s przed limitem, komunikat konca kregu, dziennik huty; utrzymanie goscia liczy tez wlasne kregi lokalnie; Ansuz przemiana 1,5 Y/s na minute (ObciazeniePrzemianyYnaMinuteV2); Isaz wiazka +1 Y/s co 5 s ciaglego strumienia");
            // Prints CircleLifetime.WarnUnits with no decimals; the value comes from
            // CircleLifetime.Bind earlier in AwakeCore.
            LogHist(string.Format("{0} {1} – 0.40.515: miganie ostrzegawcze kregow od JEDNOSTEK puli (MiganieOstrzezenieJednostkiV1 = {2:0}, 0 = bez migania; migracja z MiganieOstrzezenieSekundyV1): Othala (pula w jednostkach: ulamek czasu x pelne odnowienie, L4 120 s = 120), Kenaz i Berkano (dawniej 40% puli, Kenaz tez < 25) - Gebo Dawca trzymajacy 40 nie wywoluje migania",
                PluginName, PluginVersion, CircleLifetime.WarnUnits));
            LogHist("Rune World 0.42.218 – 0.40.514: poprawki po SMOKE z serwera dedykowanego – stara zbroja Raidho pokazuje Juczny szlak P2 przed zalozeniem (migracja z zapisanej runy), efekt/poziom/Esencja/wl. zaklecia i amuletu przezywaja ulepszenie na stole, testy wygladu i dzwieku na serwerze bez grafiki = SKIP, test 0.37.37 na wersje danych 2, diagnostyka lopaty Kenaz; ikona zakletego przedmiotu z jedna runa (czerwona po prawej swieci, gdy aktywny); Othala miga dopiero przy <= 15 s (od 0.40.515: 15 jednostek puli)");
            // All six numbers come from MagiaEnchantLevels after its Bind; RefundShare keeps up to
            // two decimals and the carry caps none.
            LogHist(string.Format("{0} {1} – 0.40.513: nowe zaklinanie – jeden efekt runy na przedmiot z poziomami P1-P3 (Esencja P2 {2}, P3 {3}, przestrojenie {4}, zwrot zmiany runy {5:0.##}), migracja starych zaklec na P2 (zbroja Raidho -> Eihwaz Juczny szlak), udzwig zaklec max {6:0}, limit koncowego udzwigu {7:0}; amulet i pierscien dzialaja po zalozeniu; U = panel zakletych przedmiotow bez Ksiegi; Alt + 1 / Alt + 2 usuniete (wolne dla Extra Slots); ikony z runa i blaskiem",
                PluginName, PluginVersion, MagiaEnchantLevels.CostP2, MagiaEnchantLevels.CostP3, MagiaEnchantLevels.RetuneCost, MagiaEnchantLevels.RefundShare, MagiaEnchantLevels.EnchantCarryCap, MagiaEnchantLevels.TotalCarryCap));
            LogHist("Rune World 0.42.218 – 0.40.475: Isaz E (koncentracja i kopanie) z PRZEPLYWU jako jedna trzymana wiazka - kopanie placi tym samym odbiorca w ksiedze przeplywu co wiazka (strumien:Isaz), wiazka nie gasnie Brak Eitru przy wolnym przeplywie; liczby, klucze i zakresy bez zmian");
            LogHist("Rune World 0.42.218 – 0.40.463: HUD Uruz - jedna krotka linia \"Uruz: odpornosc 10% - wlano 162/600\" z ciemnym obrysem nad paskiem pod celownikiem, bez nachodzenia na pasek klawiszy i panel zdrowia; druga linia instrukcji usunieta (klawisze w pasku klawiszy), szczegoly w podpowiedzi efektu; bez nowego klucza");
            LogHist("Rune World 0.42.218 – 0.40.464: ladowanie rzutow BEZ BAZY - efekt od zebranego wiecej niz 1 Y (Eihwaz, Algiz, Thurisaz, Laguz, kregi, Sowilo, wycie Wunjo, Hagalaz, Mannaz), sila rosnie z zebranym Y od zera, komunikat tylko przy 1 Y lub mniej");
            LogHist("Rune World 0.42.218 – 0.40.462: SMOKE - HasMember bez AmbiguousMatchException (TryHarvest), kazda grupa asercji w try/catch (SmokeCrash), koncowa linia SMOKE: ALL PASS albo SMOKE: N FAIL; bez zmiany zachowania gry, bez nowego klucza");
            LogHist("Rune World 0.42.218 – 0.40.461: ikony listy amuletow w panelu stacji run wieksze (do 64 px, najwyzej 30% szerokosci wiersza; Nasycanie i Przemiana), tylko uklad, bez nowego klucza");
            LogHist("Rune World 0.42.218 – 0.40.472: Thurisaz: poszerzanie granicy kolkiem rosnie Z ZEBRANEJ doplaty na biezaco (nie dopiero po zebraniu calosci), granica postawiona OD ILOSCI > 1 Y (ScianaOdIlosciV1 domyslnie wlaczony, zakres 5): szerokosc z zebranego Y, pula startowa = zebrane Y, napis tylko zebrane Y i szerokosc; limit puli sciany ScianaPulaMaksV1 (0 = bez limitu), Fehu i Jeran bez zmian");
            LogHist("Rune World 0.42.218 – 0.40.460: naprawa regresji 0.40.432+: ladowanie wyznacza moc, nie prog wszystko-albo-nic (Eihwaz, Algiz stwor, Thurisaz salwa, krag Kenaz/Tiwaz/Berkano/Jeran/Fehu/Shelter/Wunjo/Sowilo): wczesne puszczenie daje slabszy efekt za zebrany przeplyw (CastFlowRules.PartialCharge), bez nowego klucza");
            // The ternary picks the status text from MagiaCastFlow.IsazShapeOn at this moment, so
            // the log shows the state after the flow binds above; the concatenation runs even when
            // history logging is off.
            LogHist("Rune World 0.42.218 – 0.40.459: Isaz (rzezbienie terenu) placi przeplywem, koszt dotkniecia zbierany podczas przytrzymania LPM (klucz RzezbienieIsazZPrzeplywuV1, domyslnie wlaczony, zakres 5): " + (MagiaCastFlow.IsazShapeOn ? "aktywny" : "nieaktywny (zakres < 5 albo klucz wylaczony)"));
            LogHist("Rune World 0.42.218 – 0.40.458: Mannaz (skan) placi przeplywem, koszt oczekujacy po puszczeniu LPM bez trzymania (klucz RzutMannazZPrzeplywuV1, domyslnie wlaczony, zakres 5): " + (MagiaCastFlow.MannazOn ? "aktywny" : "nieaktywny (zakres < 5 albo klucz wylaczony)"));
            LogHist("Rune World 0.42.218 – 0.40.457: Hagalaz (przywolanie) placi przeplywem, koszt oczekujacy po puszczeniu LPM bez trzymania (klucz RzutHagalazZPrzeplywuV1, domyslnie wlaczony, zakres 5): " + (MagiaCastFlow.HagalazOn ? "aktywny" : "nieaktywny (zakres < 5 albo klucz wylaczony)"));
            LogHist("Rune World 0.42.218 – 0.40.456: osobne klawisze noszenia: lewy Alt + 1 naszyjnik/amulet/wisior, lewy Alt + 2 pierscien (Alt + 3 wolny), U bez zmian; klucz OsobneKlawiszeNoszeniaV1 (klient, domyslnie wlaczony); Alt + 1/2 nie uzywa slotow 1-2 paska gry");
            // Same pattern: MagiaEnergy.FlowRefundOn at startup decides which status text is
            // appended.
            LogHist("Rune World 0.42.218 – 0.40.455: zwrot po wlewie z przeplywu (Gebo, slup, oltarz) nie tworzy eitru gry (klucz ZwrotPoWlewieZPrzeplywuV1, domyslnie wlaczony, od zakresu 2): " + (MagiaEnergy.FlowRefundOn ? "aktywny" : "nieaktywny (zakres < 2 albo klucz wylaczony)"));
            LogHist("Rune World 0.42.218 – 0.40.454: pierscien w osobnym slocie noszenia (Trinket): mozna nosic razem z amuletem/wisiorem/naszyjnikiem, jeden pierscien naraz, obie runy dzialaja (Active i Active2); U przelacza oba (bez nowego klucza)");
            LogHist("Rune World 0.42.218 – 0.40.453: Pierscien z czarnego metalu ma jedna rune (drugi slot usuniety: bez mr_amulet_runa2/mr_amulet_slot, bez przelaczania U, Przemiana zmienia jedyna rune), pojemnosc 200 (bez nowego klucza)");
            LogHist("Rune World 0.42.218 – 0.40.452: asercje startowe SMOKE po domyslnie wlaczonych kluczach z 0.40.441 (KeyOk, bez FAIL, bez skutkow ubocznych) i linia startowa z zakresem energii oraz stanem 17 kluczy nasycania/strumieni/obciazen (bez nowego klucza)");
            LogHist("Rune World 0.42.218 – 0.40.445: Przemiana runy (stol run, 50) z PRZEPLYWU (PrzemianaRunZPrzeplywuV1 domyslnie wlaczony, zakres 5): przytrzymanie przycisku zbiera 50 Y z wolnego przeplywu, po zebraniu przemiana, puszczenie wczesniej rozprasza, ladunki bez zmian, eitr gry nietkniety");
            LogHist("Rune World 0.42.218 – 0.40.444: dodatki LPM (Hagalaz, Mannaz, Ehwaz, Eihwaz zryw i udzwig) z PRZEPLYWU (DodatkiLpmZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt oczekujacy po kliknieciu bez trzymania, akcja i ladunek po zebraniu calosci, brak postepu 3 s rozprasza, eitr gry nietkniety");
            LogHist("Rune World 0.42.218 – 0.40.443: Thurisaz: poszerzanie granicy kolkiem z PRZEPLYWU (PoszerzanieThurisazZPrzeplywuV1 domyslnie wlaczony, zakres 5): ta sama doplata (6 Y za metr) zbiera sie z wolnego przeplywu po kliknieciu, granica rosnie po zebraniu calosci, eitr gry nietkniety");
            LogHist("Rune World 0.42.218 – 0.40.442: Dagaz z PRZEPLYWU (RzutDagazZPrzeplywuV1 domyslnie wlaczony, zakres 5): oczyszczenie 20 Y i banka 40 Y zbierane z wolnego przeplywu podczas przytrzymania LPM, efekt przy puszczeniu tylko przy pelnym koszcie, ladunki bez zmian, eitr gry nietkniety");
            LogHist("Rune World 0.42.218 – 0.40.441: domyslnie WLACZONE klucze nasycania, strumieni i obciazen (Nasycanie Kenaz/Tiwaz/Sowilo/Thurisaz/Laguz, Strumien Naudiz/Othala/Berkano/Jeran/Fehu/Isaz/Uruz, ObciazenieV1, ObciazenieStworyV1, NasycanieGolemV1, PrzejecieEhwazV1): sama zmiana wartosci domyslnej, zakresy bez zmian");
            LogHist("Rune World 0.42.218 – 0.40.440: Kenaz: poszerzanie kregu kolkiem z PRZEPLYWU (PoszerzanieKenazZPrzeplywuV1 domyslnie wlaczony, zakres 5): ta sama doplata w Y zbiera sie z wolnego przeplywu po kliknieciu, promien rosnie po zebraniu calosci, eitr gry nietkniety");
            LogHist("Rune World 0.42.218 – 0.40.439: Naudiz z PRZEPLYWU (NaudizZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt na sekunde (liczby bez zmian) w Y z wolnego przeplywu co klatke trzymania LPM, start bez eitru, brak przeplywu konczy zaklecie jak dawny brak eitru, eitr gry nietkniety");
            LogHist("Rune World 0.42.218 – 0.40.438: Isaz: kopanie terenu z PRZEPLYWU (KopanieIsazZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt kopniecia (0,40-0,75 x promien/bazowy, liczby bez zmian) w Y zbierany z wolnego przeplywu w trakcie kopania, kopniecie po zebraniu calego kosztu, wiazka (strumien) bez zmian, eitr kopania nietkniety");
            LogHist("Rune World 0.42.218 – 0.40.437: Gebo z PRZEPLYWU (RzutGeboZPrzeplywuV1 domyslnie wlaczony, zakres 5): postawienie kregu (koszt 15, liczba bez zmian) w Y zbierane z wolnego przeplywu podczas przytrzymania LPM, krag po zebraniu calego kosztu, puszczenie wczesniej rozprasza energie, wlew E bez zmian, eitr gry nietkniety");
            LogHist("Rune World 0.42.218 – 0.40.436: Laguz z PRZEPLYWU (RzutLaguzZPrzeplywuV1 domyslnie wlaczony, zakres 5): fala LPM (ShoveCost wg poziomu i ladunku) i postawienie znaku (40) w Y zbierane z wolnego przeplywu podczas przytrzymania, liczby bez zmian, fala z ladunkiem na jaki wystarcza zebrane, minimalny klik 0,12 s bez zmian, NasycanieLaguzV1 i wlew bez zmian, eitr gry nietkniety");
            LogHist("Rune World 0.42.218 – 0.40.435: Ingwaz z PRZEPLYWU (RzutIngwazZPrzeplywuV1 domyslnie wlaczony, zakres 5): postawienie znaku (koszt 40, liczba bez zmian) w Y zbierane z wolnego przeplywu podczas przytrzymania LPM, znak po zebraniu calego kosztu, puszczenie wczesniej rozprasza energie, wlew E bez zmian, eitr gry nietkniety");
            LogHist("Rune World 0.42.218 – 0.40.434: Thurisaz z PRZEPLYWU (RzutThurisazZPrzeplywuV1 domyslnie wlaczony, zakres 5): salwa LPM (12 + 18 x ladunek) i postawienie granicy (20 + 6 x metr ponad start) w Y zbierane z wolnego przeplywu podczas przytrzymania, liczby bez zmian, po zebraniu calego kosztu, puszczenie wczesniej rozprasza energie, salwa z NasycanieThurisazV1 i uwolnienie granicy bez zmian, eitr gry nietkniety");
            LogHist("Rune World 0.42.218 – 0.40.433: przywolanie Algiz z PRZEPLYWU (RzutAlgizZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt w Y (ta sama liczba co dotad: baza 40/60/80/100 + 60/80/100/120 za ladowanie, rój 120) zbierany z wolnego przeplywu podczas przytrzymania LPM, ladowanie (gwiazdki, czas) bez zmian, stwor po zebraniu calego kosztu, puszczenie wczesniej rozprasza energie, Golem z NasycanieGolemV1 bez zmian, eitr gry nietkniety");
            LogHist("Rune World 0.42.218 – 0.40.391: rzut kregu Tiwaz z PRZEPLYWU (RzutKregTiwazZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt postawienia kregu w Y zbierany z wolnego przeplywu podczas przytrzymania (ta sama liczba co dotad), krag powstaje po zebraniu calego kosztu, puszczenie wczesniej rozprasza energie, eitr gry nietkniety, start puli bez zmian (0.40.299)");
            LogHist("Rune World 0.42.218 – 0.40.392: rzut kręgu Berkano z PRZEPLYWU (RzutKregBerkanoZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt postawienia kregu w Y zbierany z wolnego przeplywu podczas przytrzymania (ta sama liczba co dotad), krag powstaje po zebraniu calego kosztu, puszczenie wczesniej rozprasza energie, eitr gry nietkniety, start puli bez zmian (0.40.299)");
            LogHist("Rune World 0.42.218 – 0.40.393: rzut kręgu Jeran z PRZEPLYWU (RzutKregJeranZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt postawienia kregu w Y zbierany z wolnego przeplywu podczas przytrzymania (ta sama liczba co dotad), krag powstaje po zebraniu calego kosztu, puszczenie wczesniej rozprasza energie, eitr gry nietkniety, start puli bez zmian (0.40.299)");
            LogHist("Rune World 0.42.218 – 0.40.394: rzut kręgu Fehu z PRZEPLYWU (RzutKregFehuZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt postawienia kregu w Y zbierany z wolnego przeplywu podczas przytrzymania (ta sama liczba co dotad), krag powstaje po zebraniu calego kosztu, puszczenie wczesniej rozprasza energie, eitr gry nietkniety, start puli bez zmian (0.40.299)");
            LogHist("Rune World 0.42.218 – 0.40.395: rzut kręgu Calming z PRZEPLYWU (RzutKregCalmingZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt postawienia kregu w Y zbierany z wolnego przeplywu podczas przytrzymania (ta sama liczba co dotad), krag powstaje po zebraniu calego kosztu, puszczenie wczesniej rozprasza energie, eitr gry nietkniety, start puli bez zmian (0.40.299)");
            LogHist("Rune World 0.42.218 – 0.40.396: rzut kręgu Shelter z PRZEPLYWU (RzutKregShelterZPrzeplywuV1 domyslnie wlaczony, zakres 5): koszt postawienia kregu w Y zbierany z wolnego przeplywu podczas przytrzymania (ta sama liczba co dotad), krag powstaje po zebraniu calego kosztu, puszczenie wczesniej rozprasza energie, eitr gry nietkniety, start puli bez zmian (0.40.299)");
            LogHist("Rune World 0.42.218 – 0.40.300: wyglad medytacji (MedytacjaWygladV1, domyslnie wlaczony, lokalny): unoszenie do 0,35 m, pentagram, pierscien, poswiata, iskry do 120, do 8 run krazacych, 1 swiatlo do 6 m, Ksiega ze zmiennymi runami; stan w ZDO gracza mr_med (0-10), widoczny dla innych w 80 m");
            LogHist("Rune World 0.42.218 – 0.40.301: lot statku nie konczy sie sam nad ladem (StatekLotGruntNieKonczyV1 domyslnie wlaczony); koniec lotu: klawisz Backspace (1 s) albo klawisz w dol na gruncie; dodatkowe klawisze PageUp i PageDown");
            LogHist("Rune World 0.42.218 – 0.40.311: samouczek Ksiegi: strona Statek z lista sterowania statkiem (klawisze z ustawien lotu, czego nie naciskac przy sterze); tylko tekst, zachowanie lotu bez zmian");
            LogHist("Rune World 0.42.218 – 0.40.299: start puli kregow z przeplywu w zakresie 5 (StartPuliZNasycaniaV1 domyslnie wlaczony): Kenaz, Tiwaz, Thurisaz, Berkano, Jeran, Fehu zaczynaja z najwyzej 1 s wolnego przeplywu");
            LogHist("Rune World 0.42.218 – 0.40.293: kotwica statku w Oltarzu lotu: zakotwiczony statek stoi w miejscu (takze w powietrzu), koszt jednorazowy z puli oltarza (StatekKotwicaKosztV1 = 100), zdjecie za darmo (StatekKotwicaV1 domyslnie wlaczony)");
            LogHist("Rune World 0.42.218 – 0.40.292: przycisk Moc w Ksiedze (zakladka Eitr): administrator przelacza zakres eitr/Juga dla wszystkich, kazdy gracz ustawia predkosc przeplywu u siebie (PrzyciskMocV1 domyslnie wlaczony, domyslny zakres bez zmian)");
            LogHist("Rune World 0.42.218 – 0.40.278: S4.3 Golem Algiz ladowany z przeplywu zamiast eitru (NasycanieGolemV1, cena 400, domyslnie wylaczone, zakres 3)");
            LogHist("Rune World 0.42.218 – 0.40.277: S4.2 stwory Algiz i Hagalaz jako obciazenie przeplywu zamiast rezerwy eitru (ObciazenieStworyV1, domyslnie wylaczone, zakres 4 i ObciazenieV1)");
            LogHist("Rune World 0.42.218 – 0.40.276: S4.1 obciazenia: formy Ansuz (kruk, wilk, smok, waz) zajmuja przeplyw zamiast eitru (ObciazenieV1, domyslnie wylaczone, zakres 4)");
            LogHist("Rune World 0.42.218 – 0.40.274: znaki kształtu (koło, kwadrat, pentagram) w dokładnie wybranej barwie (ZnakiBarwaDokladnaV1)");
            LogHist("Rune World 0.42.218 – 0.40.270: Isaz: starozytny miecz/helm (zardzewialy metal) jako zloze, dziennik odrzuconych celow (WiazkaStarozytnyMetalV1)");
            LogHist("Rune World 0.42.218 – 0.40.249: wąż morski: ryba w 0,5 m od ciała trafia od razu do ekwipunku (klucz WazRybaDoEkwipunkuV1)");
            LogHist("Rune World 0.42.218 – 0.40.273: dawca Gebo doladowuje tez Othale (czas zamiast puli; klucz ZasilanieOthalaV1, domyslnie wlaczony)");
            LogHist("Rune World 0.42.218 – 0.40.272: S3.7c wygląd nasyconej kuli Kenaz (NasycanieKulaWygladV1, domyślnie wyłączone, lokalny: rdzeń ×1,6, powłoka ×2, ślad ≤24, iskry ≤120, światło ≤14 m)");
            LogHist("Rune World 0.42.218 – 0.40.271: lot statkiem tylko z klawiszy sternika (StatekLotBezAutoWysokosciV1, domyslnie wlaczony) + dziennik zderzen (StatekLotDziennikZderzenV1)");
            LogHist("Rune World 0.42.218 – DeathKeep busy≠pending + OnSpawned restore + ES blacklist (#37); [782]");
            LogHist("Rune World 0.42.218 – Przetwornik DistanceOf PlayerList when peer null (#32); [783]");
            LogHist("Rune World 0.42.218 – Przetwornik CyPay seq+cap + owner-only pause/take (#31); [784]");
            LogHist("Rune World 0.42.218 – Szafa WriteCells dirty-only + seq bump (#25); [785]");
            LogHist("Rune World 0.42.218 – Pas grant high-water+CD×0.9+virgin claim+logout clear (#33); [786]");
            LogHist("Rune World 0.42.218 – MagiaLog.Guard skips tripped site body (2.3); [791]");
            LogHist("Rune World 0.42.218 – 0.40.263: S3.6c: okno rytmu strzalow z ladunkow (ChargeBurstWindowV1, domyslnie 0)");
        }

        // Labels handed to MagiaPomiar.Init at the start of Awake. They run from the glass tick to
        // the glyph-limit tick in the order UpdateBody calls them, 48 entries for Mark indices 0
        // to 47, so adding a timed call means inserting its label here at the matching position.
        private static readonly string[] s_pomiarNazwy = new [] {
                "MagiaShader949.TickGlass4144", "MagiaMaterialyGry.Straznik", "MagiaUsunietePrefaby.Tick", "MagiaTestGra.Tick", "MagiaStarRitual.Tick", "MagiaCircleDiag4162.Tick", "MagiaChronicle.Tick", "MrNet.Tick", "MagiaTrailEditor.Tick", "MagiaExtraSlotsDrive.TickRefresh", "MannazVision.Tick", "MagiaPentagramPins.Tick", "UpiornyGon.Tick", "MagiaItemBadge.Tick", "MagiaFlow549.Tick", "MagiaLifeSweep.Tick", "MagiaObjSpell.Tick", "MagiaRedukcja.Tick", "MagiaEnergyRaidhoCloud.TickLoad", "MagiaCircleUpkeep.Tick", "MagiaPasEssenceAuth.Tick", "MagiaEnergySummons.Tick", "MagiaEitrProgress.Tick", "MagiaEitrProgress.TickRegen", "MagiaTeleportWatch.Tick", "MagiaHudGate.Tick", "MagiaPoolHover.Tick", "MagiaSupplyDelivery.Ensure", "PillarAnsuz.Tick", "MagiaOdyn.Tick", "MagiaSmokeTest.TickReady", "MagiaBifrostMapView.Tick", "MagiaBifrostPiece.ServerPulse", "MagiaStones930.Tick", "MagiaNornBoot.Tick", "MagiaEngineer946.Tick", "MagiaTeczoweBackfill965.Tick", "MagiaZywiolaki989.Tick", "MagiaPaproc978.Tick", "MagiaNornBoot.EnsureRpc", "MagiaStones930.EnsureRpc", "MagiaAmuletCharge.EnsureRpc", "MagiaMyCircles.EnsureRpc", "MagiaAltarPiece.EnsureRpc", "MagiaEnergy.EnsureTestFlowRpc", "MagiaStudnia963Piece.EnsureRpc", "MagiaJewelryEquip.RetryEsDeferred966", "MagiaGlyphLimits.Tick"
            };
    }
}
