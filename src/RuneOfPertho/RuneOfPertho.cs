/*
 * Manages the Pertho rune's respawn-at-sign behaviour and the player's Pertho reserve, keeping
 * both in the character profile's custom data. PerthoSpawn mirrors the position of the player's
 * own bound sign into a per-world profile entry through Ensure and a throttled Tick. OnDeath
 * forces a final sync. A Harmony prefix on Game.FindSpawnPoint then holds the respawn while the
 * area around the saved position loads, and afterwards spawns at the sign, drops a stale record or
 * hands the choice back to the game. PerthoState loads, charges and refunds the reserve flag and
 * mode. PerthoSygnal keeps a deduplicated diary log and plays the respawn effects, followed by a
 * delayed message.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using MagiaRuniczna;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RuneOfPertho
{
    // Pertho (Odrodzenie): po śmierci gracz pojawia się przy swoim znaku z ustawionym powrotem.
    // Pozycja znaku jest zapisana w profilu postaci (osobno dla każdego świata).
    internal static class PerthoSpawn
    {
        internal static ConfigEntry<bool> Cfg;
        /// <summary>
        /// Reads as enabled while Cfg is still null, so code that runs before Bind behaves as if
        /// the setting were on.
        /// </summary>
        internal static bool On => Cfg == null || Cfg.Value;
        internal static void Bind(ConfigFile cfg)
        {
            Cfg = cfg.Bind("0 - Ksiega Run", "PerthoOdrodzenieV1", true,
                new ConfigDescription("0.40.220: Pertho (Odrodzenie): po śmierci pojawiasz się dokładnie przy swoim znaku Pertho (z ustawionym powrotem), także gdy znak stoi daleko i wymaga wczytania okolicy; pierwszeństwo przed łóżkiem. Znaku nie ma (zdjęty, zniszczony) = zwykłe odrodzenie gry. Zapis jest w twoim profilu, działa też na cudzym serwerze. false = dawne przeniesienie po odrodzeniu."));
        }

        /// <summary>
        /// Returns the current world's m_uid, or 0 when there is no ZNet instance or world, or the
        /// lookup throws. Callers treat 0 as "no world yet" and skip all profile work.
        /// </summary>
        private static long WorldUid()
        {
            try { World w = ZNet.instance != null ? ZNet.instance.GetWorld() : null; return w != null ? w.m_uid : 0L; }
            catch (Exception ex) { MagiaLog.Site("PerthoSpawn.WorldUid", ex); return 0L; }
        }

        // Wczytanie zapisu przy zmianie postaci albo świata.
        private static long _pid = 0, _world = 0;
        /// <summary>
        /// True when a saved sign position is cached in _pos for the player and world held in
        /// _pid/_world.
        /// </summary>
        private static bool _have;
        private static Vector3 _pos;
        /// <summary>
        /// Deferred removal request for the profile entry, carried out by the next Tick. It is set
        /// when Forget cannot reach the profile or when the saved sign proved stale during respawn.
        /// </summary>
        private static bool _dropData;
        /// <summary>
        /// Set when the respawn hook gives up, so later calls in the same respawn go straight to
        /// the game. OnDeath and TakePending clear it.
        /// </summary>
        private static bool _gaveUp;
        /// <summary>
        /// Unscaled time before which a non-forced Tick does nothing.
        /// </summary>
        private static float _nextSync;
        /// <summary>
        /// Death position, kept only for diary distances; _deathKnown tells whether it has been
        /// set.
        /// </summary>
        private static Vector3 _deathPos;
        private static bool _deathKnown;

        /// <summary>
        /// Reloads the cache only when the player id or world uid differs from the cached pair. A
        /// world uid of 0 returns early and keeps the old cache, so nothing is read before a world
        /// exists. A reload resets every respawn flag, including Pending, and then reads the
        /// world-keyed profile entry.
        /// </summary>
        internal static void Ensure(Player p)
        {
            if (p == null) { return; }
            long pid = p.GetPlayerID();
            long world = WorldUid();
            if (world == 0 || (pid == _pid && world == _world)) { return; }
            _pid = pid; _world = world; _have = false; _dropData = false; _gaveUp = false; Pending = false;
            try
            {
                string raw;
                float x, y, z;
                // The key lookup and the parse must both succeed. A malformed string leaves _have
                // false, just as if no record existed.
                if (p.m_customData != null && p.m_customData.TryGetValue(MagiaPerthoSpawnRules.DataKey(world), out raw)
                    && MagiaPerthoSpawnRules.TryParsePos(raw, out x, out y, out z))
                {
                    _have = true; _pos = new Vector3(x, y, z);
                }
                PerthoSygnal.Dz("zapis", "wczytano postać " + pid + ", świat " + world + ": zapis pozycji znaku w profilu = "
                    + (_have ? _pos.ToString("0.0") : "BRAK"));
            }
            catch (Exception ex) { MagiaLog.Site("PerthoSpawn.Ensure", ex); }
        }

        // Podciąganie zapisu z własnego znaku (najwyżej raz na sekundę, chyba że wymuszone).
        internal static void Tick(Player p, bool force)
        {
            if (p == null || !On) { return; }
            Ensure(p);
            // _world stays 0 until Ensure has seen a world, so no entry is ever written or removed
            // under world 0's key.
            if (_world == 0) { return; }
            // Throttle of one sync per second of unscaled time unless forced. For example, a sync
            // at 10.2 sets _nextSync to 11.2, so a call at 10.9 returns early.
            if (!force && Time.unscaledTime < _nextSync) { return; }
            _nextSync = Time.unscaledTime + 1f;
            try
            {
                // The deferred removal runs before the sign check, so a Record later in the same
                // tick can write the key again.
                if (_dropData)
                {
                    _dropData = false;
                    if (p.m_customData != null) { p.m_customData.Remove(MagiaPerthoSpawnRules.DataKey(_world)); }
                }
                // When the own sign is not loaded, wherep is zero and same is false. SyncAction
                // decides from the four flags, and only its Record and Forget results change
                // anything here.
                PerthoSign own = PerthoSign.OwnOf(p.GetPlayerID());
                Vector3 wherep = own != null ? own.transform.position : Vector3.zero;
                bool same = own != null && _have
                    && MagiaPerthoSpawnRules.SamePos(wherep.x, wherep.y, wherep.z, _pos.x, _pos.y, _pos.z);
                MagiaPerthoSpawnRules.Sync act = MagiaPerthoSpawnRules.SyncAction(
                    own != null, own != null && own.BoundZdo, _have, same);
                PerthoSygnal.Dz("znak", own == null
                    ? "własny znak Pertho nie jest wczytany (zapis w profilu: "
                        + (_have ? _pos.ToString("0.0") : "brak") + ")"
                    : "własny znak " + wherep.ToString("0.0") + ": powrót przypisany=" + own.BoundZdo
                        + ", wlane " + Mathf.RoundToInt(own.Poured) + "/700, zapis w profilu="
                        + (_have ? _pos.ToString("0.0") : "brak") + ", akcja=" + act);
                if (act == MagiaPerthoSpawnRules.Sync.Record) { Record(p, wherep); }
                else if (act == MagiaPerthoSpawnRules.Sync.Forget) { Forget(p); }
            }
            catch (Exception ex) { MagiaLog.Site("PerthoSpawn.Tick", ex); }
        }

        /// <summary>
        /// Without profile data or a world, nothing changes, not even the cache. Otherwise the
        /// cache and the profile entry are updated together.
        /// </summary>
        private static void Record(Player p, Vector3 pos)
        {
            if (p.m_customData == null || _world == 0) { return; }
            _have = true;
            _pos = pos;
            PerthoSygnal.Dz("zapis", "ZAPISANO pozycję znaku w profilu: " + pos.ToString("0.0") + " (świat " + _world + ")", true);
            p.m_customData[MagiaPerthoSpawnRules.DataKey(_world)] = MagiaPerthoSpawnRules.FormatPos(pos.x, pos.y, pos.z);
        }

        /// <summary>
        /// Clears the cache at once. When the profile cannot be reached, removal is deferred
        /// through _dropData to the next Tick.
        /// </summary>
        internal static void Forget(Player p)
        {
            _have = false;
            PerthoSygnal.Dz("zapis", "SKASOWANO zapis pozycji znaku w profilu (znak zdjęty, zużyty albo powrót zdjęty)", true);
            if (p == null || p.m_customData == null || _world == 0) { _dropData = true; return; }
            p.m_customData.Remove(MagiaPerthoSpawnRules.DataKey(_world));
        }

        // Śmierć: ostatnie świeże podciągnięcie. Diagnostyka: co było w profilu w chwili śmierci.
        internal static void OnDeath(Player p)
        {
            // Ensure runs first so the cache belongs to this player. Respawn state is reset next,
            // so a give-up from an earlier death cannot carry over. A forced Tick then catches a
            // sign bound moments before death, and the death position is stored for the diary.
            Ensure(p);
            _gaveUp = false;
            Pending = false;
            _readySince = -1f;
            _seenSince = -1f;
            Tick(p, true);
            _deathKnown = true;
            _deathPos = p.transform.position;
            PerthoSign own = PerthoSign.OwnOf(p.GetPlayerID());
            PerthoSygnal.Dz("śmierć", "gracz " + p.GetPlayerID() + " zginął w " + _deathPos.ToString("0.0")
                + "; zapis znaku=" + (_have ? _pos.ToString("0.0") + " (" + Vector3.Distance(_deathPos, _pos).ToString("0") + " m stąd)" : "BRAK – odrodzenie przy znaku nie nastąpi")
                + "; znak wczytany=" + (own != null) + (own != null ? ", powrót przypisany=" + own.BoundZdo + ", wlane " + Mathf.RoundToInt(own.Poured) + "/700" : "") + "; klucz=" + On, true);
        }

        // ── Odrodzenie przy znaku ────────────────────────────────────────────────────────────
        // Pending: gra wybrała punkt odrodzenia przy znaku Pertho.
        internal static bool Pending;
        /// <summary>
        /// Returns whether the last spawn point was chosen at the sign, and clears that flag
        /// together with the give-up and readiness state, so each result is consumed once.
        /// </summary>
        internal static bool TakePending()
        {
            bool go = Pending;
            Pending = false;
            _gaveUp = false;
            _readySince = -1f;
            return go;
        }

        /// <summary>
        /// The wait value at which the area first counted as ready in the current run, or -1 while
        /// it is not ready. _seenSince works the same way for the bound sign being visible.
        /// </summary>
        private static float _readySince = -1f;
        private static float _seenSince = -1f;

        // Prefiks Game.FindSpawnPoint: dopóki okolica znaku się wczytuje, odrodzenie czeka;
        // potem gracz staje przy znaku, a gdy znaku nie ma albo czas minął – decyduje gra.
        private static int _respNo = 0;

        /// <summary>
        /// Harmony prefix. Returning true lets the original FindSpawnPoint run; returning false
        /// skips it, and __result becomes its result. The ___ parameters are the Game's private
        /// fields injected by name, and ref on m_respawnWait lets this code advance the game's own
        /// wait counter.
        /// </summary>
        internal static bool OnFindSpawnPoint(ref Vector3 point, ref bool usedLogoutPoint, float dt,
            ref bool __result, bool ___m_respawnAfterDeath, ref float ___m_respawnWait, float ___m_respawnLoadDuration)
        {
            try
            {
                // Numbers respawn attempts for the diary. The wait grows within one respawn, so a
                // value below the previous one means a new respawn has started: 12.4 followed by
                // 0.02 increments _respNo. Because _lastWait starts at -1, the first respawn of a
                // session is numbered 0.
                float wakt = ___m_respawnWait + dt;
                if (wakt < _lastWait) { _respNo++; }
                _lastWait = wakt;
                // Any failed precondition leaves the choice to the game untouched.
                if (!On || !___m_respawnAfterDeath || !_have || _gaveUp || ZNet.instance == null
                    || ZNetScene.instance == null || ZoneSystem.instance == null)
                {
                    PerthoSygnal.Dz("wybór", "odrodzenie #" + _respNo + ": zostawiam wybór grze – "
                        + (MagiaPerthoSpawnRules.VanillaWhy(On, ___m_respawnAfterDeath, _have, _gaveUp, true) ?? "sieć albo świat jeszcze niegotowe"));
                    return true;
                }
                PlayerProfile prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                // The cache must match the current profile and world. Otherwise the saved position
                // could belong to another character.
                if (prof == null || prof.GetPlayerID() != _pid || WorldUid() != _world)
                {
                    PerthoSygnal.Dz("wybór", "odrodzenie #" + _respNo + ": zostawiam wybór grze – "
                        + MagiaPerthoSpawnRules.VanillaWhy(true, true, true, false, false));
                    return true;
                }
                float wait = ___m_respawnWait + dt;
                // Moving the network reference position to the saved sign makes the area around it
                // stream in while the player waits dead, even when it is far away.
                ZNet.instance.SetReferencePosition(_pos);
                // Exact readiness only counts once the game's own load duration has passed.
                bool exact = wait > ___m_respawnLoadDuration && ZNetScene.instance.IsAreaReady(_pos);
                bool zone = false;
                // Errors from the zone check are logged, and zone stays false.
                try { zone = ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(_pos)); }
                catch (Exception zex) { MagiaLog.Site("PerthoSpawn.IsZoneLoaded", zex); }
                PerthoSign atSign = PerthoSign.FindBoundOf(_pid);
                // Znak widoczny po czasie wczytywania – liczymy, jak długo go widać.
                bool seen = atSign != null && wait > ___m_respawnLoadDuration;
                if (seen)
                {
                    if (_seenSince < 0f) { _seenSince = wait; }
                }
                else { _seenSince = -1f; }
                bool ready = MagiaPerthoSpawnRules.AreaOk(exact, zone, seen, seen ? wait - _seenSince : 0f);
                // Tracks how long the area has stayed ready without a break; Decide receives that
                // span.
                if (!ready) { _readySince = -1f; }
                else if (_readySince < 0f) { _readySince = wait; }
                if (!ready)
                {
                    // The wait in this line is floored to 5 s steps (12.7 becomes 10), so the
                    // repeat filter in Dz lets through at most one new waiting line every 5 s.
                    PerthoSygnal.Dz("czekanie", "odrodzenie #" + _respNo + ": czekam na znak "
                        + _pos.ToString("0.0") + (_deathKnown ? " (" + Vector3.Distance(_deathPos, _pos).ToString("0") + " m od miejsca śmierci)" : "")
                        + " – " + (Mathf.FloorToInt(wait / 5f) * 5) + " s: ścisła gotowość okolicy=" + exact
                        + ", strefa wczytana=" + zone + ", znak widoczny=" + (atSign != null));
                }
                // The first four flags are fixed because the checks above already proved them.
                // Results this method does not handle fall through to the game.
                MagiaPerthoSpawnRules.Pick pick = MagiaPerthoSpawnRules.Decide(true, true, true, false,
                    wait, ___m_respawnLoadDuration, ready, ready ? wait - _readySince : 0f, ready && atSign != null);
                // Skips the original, which reports no spawn point. The accumulated wait is stored
                // back into the game's counter, so the next call continues from it.
                if (pick == MagiaPerthoSpawnRules.Pick.Wait) { ___m_respawnWait = wait; usedLogoutPoint = false; point = Vector3.zero; __result = false; return false; }
                // Spawns at the sign's x and z. The height comes from SpawnY, given the sign
                // height and the ground probe. Pending marks that the point came from the sign.
                if (pick == MagiaPerthoSpawnRules.Pick.AtSign)
                {
                    Vector3 sp = atSign.transform.position;
                    float gy; bool hit = ZoneSystem.instance.GetGroundHeight(sp, out gy);
                    ___m_respawnWait = wait;
                    usedLogoutPoint = false;
                    point = new Vector3(sp.x, MagiaPerthoSpawnRules.SpawnY(sp.y, hit, gy), sp.z);
                    __result = true;
                    Pending = true;
                    PerthoSygnal.Dz("wybór", "odrodzenie #" + _respNo + ": ODRODZENIE PRZY ZNAKU po " + wait.ToString("0.0")
                        + " s, punkt " + point.ToString("0.0") + " (ścisła gotowość=" + exact + ", strefa=" + zone + ")", true);
                    return false;
                }
                // The area loaded but no bound sign was found there. The cache is cleared, the
                // profile entry is removed by the next Tick, and the game picks the point.
                if (pick == MagiaPerthoSpawnRules.Pick.StaleSign)
                {
                    _have = false;
                    _dropData = true;
                    PerthoSygnal.Dz("wybór", "odrodzenie #" + _respNo + ": okolica wczytana, a znaku z ustawionym powrotem nie ma – zwykłe odrodzenie, zapis skasowany", true);
                    MagiaLog.Throttled("pertho.odrodzenie.brak", "Pertho: w zapisanym miejscu nie ma znaku z ustawionym powrotem – zwykłe odrodzenie, zapis skasowany", 30f, BepInEx.Logging.LogLevel.Info);
                    return true;
                }
                // _gaveUp sends every later call in this respawn straight to the game. _have stays
                // true, so the record survives for the next death.
                if (pick == MagiaPerthoSpawnRules.Pick.GiveUp)
                {
                    _gaveUp = true;
                    PerthoSygnal.Dz("wybór", "odrodzenie #" + _respNo + ": poddaję się po " + wait.ToString("0")
                        + " s – ścisła gotowość=" + exact + ", strefa wczytana=" + zone + ", znak widoczny=" + (atSign != null) + " – zwykłe odrodzenie", true);
                    MagiaLog.Throttled("pertho.odrodzenie.czas", "Pertho: okolica znaku nie wczytała się w 45 s – zwykłe odrodzenie (zapis zostaje)", 30f, BepInEx.Logging.LogLevel.Warning);
                    return true;
                }
                return true;
            }
            catch (Exception ex) { MagiaLog.Site("PerthoSpawn.OnFindSpawnPoint", ex); return true; }
        }

        /// <summary>
        /// Previous wait value, used by the respawn counter.
        /// </summary>
        private static float _lastWait = -1f;
        /// <summary>
        /// Finds the method by name through reflection. If it is missing, the feature stays
        /// inactive and only a warning is logged.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            MethodInfo m = AccessTools.Method(typeof(Game), "FindSpawnPoint");
            if (m == null)
            {
                RuneOfPerthoPlugin.Log.LogWarning("Pertho: nie znaleziono Game.FindSpawnPoint – odrodzenie przy znaku nieaktywne");
                PerthoSygnal.Dz("łatka", "NIE znaleziono Game.FindSpawnPoint – odrodzenie przy znaku nieaktywne", true);
                return;
            }
            // The prefix's parameter names point, usedLogoutPoint and dt must match the original's
            // for Harmony to bind them.
            harmony.Patch(m, prefix: new HarmonyMethod(typeof(PerthoSpawn), nameof(OnFindSpawnPoint)));
            PerthoSygnal.Dz("łatka", "łatka Game.FindSpawnPoint założona (klucz PerthoOdrodzenieV1 = " + On + ")", true);
        }
    }

    // Stan Pertho gracza: tryb, rezerwa Reanimacji i okno ratunku; zapis w profilu postaci.
    internal static class PerthoState
    {
        internal const float PourPerSec = 25f;

        /// <summary>
        /// Starts at -1 so the first EnsureLoaded call always loads.
        /// </summary>
        private static long _pid = -1;
        /// <summary>
        /// Mode is 0 or 1 and is saved as "0" or "1".
        /// </summary>
        internal static int Mode = 0;
        internal static bool ReanimReady = false;
        /// <summary>
        /// Time.time when a rescue started, or 0 when none is active.
        /// </summary>
        internal static float RescueStart = 0f;
        /// <summary>
        /// Cached reflection handle to Player's private m_eitr field, used by Clamp.
        /// </summary>
        private static System.Reflection.FieldInfo _eitr;

        internal const string KeyReady = "PerthoReanim", KeyMode = "PerthoMode";
        /// <summary>
        /// Base 150 scaled by the belt multiplier. If the multiplier throws, the base value is
        /// used; SignNeed (700) and PlaceCost (10) follow the same pattern.
        /// </summary>
        internal static float Lock
        {
            get
            {
                float v = 150f;
                try { v *= MagiaBeltPas684.PerthoLockMul(); }
                catch (Exception ex) { MagiaLog.Site("Pertho.LockPas", ex); }
                return v;
            }
        }
        internal static float SignNeed
        {
            get
            {
                float v = 700f;
                try { v *= MagiaBeltPas684.PerthoFillMul(); }
                catch (Exception ex) { MagiaLog.Site("Pertho.FillPas", ex); }
                return v;
            }
        }
        internal static float PlaceCost
        {
            get
            {
                float v = 10f;
                try { v *= MagiaBeltPas684.PerthoPlaceMul(); }
                catch (Exception ex) { MagiaLog.Site("Pertho.PlacePas", ex); }
                return v;
            }
        }
        /// <summary>
        /// A rescue starting at 100 is active until 115, and Immortal lasts until 105.
        /// </summary>
        internal static bool Rescuing => RescueStart > 0f && Time.time < RescueStart + 15f;
        // 5 s nietykalności po ratunku.
        internal static bool Immortal => RescueStart > 0f && Time.time < RescueStart + 5f;

        // Tryb przepływu: rezerwa nie jest blokowana z energii.
        internal static bool FlowMode => MagiaFlowCharge.On(MagiaFlowKeys.Pertho);

        // Rezerwa trzymana: gotowa Reanimacja albo trwający ratunek (poza trybem przepływu).
        internal static bool HoldsReserve => !FlowMode && (ReanimReady || Rescuing);

        /// <summary>
        /// Reloads only when the player id changes, resetting state and loading luck first. Any
        /// stored value other than "1" counts as off. A saved ready flag is refunded at once, so a
        /// loaded character never starts with the reserve held. If the refund throws, the flag is
        /// cleared anyway.
        /// </summary>
        internal static void EnsureLoaded(Player p)
        {
            if (p == null) { return; }
            long pid = 0;
            // If reading the id fails, the cached player is left unchanged.
            try { pid = p.GetPlayerID(); } catch (Exception ex) { MagiaLog.Site("PerthoState.L32", ex); return; }
            if (_pid == pid) { return; }
            _pid = pid;
            ReanimReady = false;
            Mode = 0;
            RescueStart = 0f;
            PerthoLuck.Load(p);
            try
            {
                if (p.m_customData == null) { return; }
                if (p.m_customData.TryGetValue(KeyReady, out string v)) { ReanimReady = v == "1"; }
                if (p.m_customData.TryGetValue(KeyMode, out string mv)) { Mode = mv == "1" ? 1 : 0; }
            }
            catch (Exception ex) { MagiaLog.Site("PerthoState.EnsureLoaded#1", ex); }
            if (ReanimReady)
            {
                // Migracja: zapisana Reanimacja zostaje zdjęta, a rezerwa oddana.
                try { Refund(p); MagiaLog.Once("pertho.reanim.migr", "[Pertho] 0.42.202: zapisana Reanimacja zdjęta (zastąpiona Powrotem do grobu), rezerwa oddana", BepInEx.Logging.LogLevel.Info); }
                catch (Exception ex) { MagiaLog.Site("PerthoState.EnsureLoaded#202", ex); ReanimReady = false; }
            }
        }

        /// <summary>
        /// Writes both keys as "1" or "0", and does nothing without profile data.
        /// </summary>
        internal static void Save(Player p)
        {
            if (p == null || p.m_customData == null) { return; }
            p.m_customData[KeyReady] = ReanimReady ? "1" : "0";
            p.m_customData[KeyMode] = Mode == 1 ? "1" : "0";
        }

        /// <summary>
        /// Clamps the unlock level to 1–4. An unlock of 0, or a failure, yields 1.
        /// </summary>
        internal static int Level()
        {
            try { return Mathf.Clamp(MagiaBookState.GetUnlock(MagiaRuneId.Pertho), 1, 4); }
            catch (Exception ex) { MagiaLog.Site("PerthoState.L59", ex); return 1; }
        }

        /// <summary>
        /// Level 4 or higher gives 1.5 s, level 3 gives 2, level 2 gives 2.5, and anything else 3.
        /// ResistLeft below uses 0.7, 0.8, 0.85 and 0.9 on the same steps.
        /// </summary>
        internal static float PrepSeconds(int level) => level >= 4 ? 1.5f
            : level == 3 ? 2f : level == 2 ? 2.5f : 3f;

        internal static float ResistLeft(int level) => level >= 4 ? 0.7f
            : level == 3 ? 0.8f : level == 2 ? 0.85f : 0.9f;

        // Wariant przepływu: gotowość bez pobierania energii.
        internal static bool TryLockFlow(Player p)
        {
            if (p == null || ReanimReady || Rescuing) { return false; }
            ReanimReady = true;
            Save(p);
            return true;
        }

        /// <summary>
        /// Both current energy and capacity must reach Lock, within 0.01: with Lock 150, energy
        /// 149.995 passes. The order is pay, mark, save, then clamp eitr.
        /// </summary>
        internal static bool TryLock(Player p)
        {
            if (p == null || ReanimReady || Rescuing) { return false; }
            if (MagiaEnergy.Peek(p) + 0.01f < Lock || MagiaEnergy.Cap(p) + 0.01f < Lock) { return false; }
            MagiaEnergy.Pay(p, Lock, EnergyUse.Reserve);
            ReanimReady = true;
            Save(p);
            Clamp(p);
            return true;
        }

        /// <summary>
        /// The flag is cleared and saved before any return. In flow mode nothing is refunded;
        /// otherwise the refund is Lock capped by free space. With cap 200, current 120 and Lock
        /// 150, 80 is returned, and amounts of 0.01 or less are skipped.
        /// </summary>
        internal static void Refund(Player p)
        {
            if (!ReanimReady || p == null) { return; }
            ReanimReady = false;
            Save(p);
            // Tryb przepływu: blokada nie pobrała energii – nic do zwrotu.
            if (FlowMode) { return; }
            float space = Mathf.Max(0f, MagiaEnergy.Cap(p) - MagiaEnergy.Peek(p));
            float ret = Mathf.Min(Lock, space);
            if (ret > 0.01f) { MagiaEnergy.RefundFor(p, ret, RefundKind.Pertho); }
        }

        /// <summary>
        /// Consumes the ready flag, opens the rescue window and sets health to 1. Each effect has
        /// its own try, so a failing effect does not stop the rest, and the result is still true.
        /// </summary>
        internal static bool TryRescue(Player p)
        {
            if (p == null || !ReanimReady) { return false; }
            ReanimReady = false;
            MagiaRuneFx.PerthoRescue(p);
            RescueStart = Time.time;
            Save(p);
            try { p.SetHealth(1f); } catch (Exception ex) { MagiaLog.Site("PerthoState.TryRescue#1", ex); }
            p.Message(MessageHud.MessageType.Center, "Pertho trzyma cię przy życiu.");
            try { MagiaGameFx.Show(new[] { "vfx_Potion_health_medium", "fx_DvergerMage_Support_hit" }, p.GetCenterPoint(), 1.6f, 1f); }
            catch (Exception ex) { MagiaLog.Site("PerthoState.TryRescue#2", ex); }
            // Błysk widoczny dla graczy w pobliżu.
            try { MagiaPeerLook.Pulse(p, p.transform.position, 3f, new Color(1f, 0.82f, 0.4f, 1f)); }
            catch (Exception ex) { MagiaLog.Site("PerthoState.TryRescue#3", ex); }
            return true;
        }

        /// <summary>
        /// Closes the rescue window early and saves when a player is given.
        /// </summary>
        internal static void EndRescue(Player p)
        {
            RescueStart = 0f;
            if (p != null) { Save(p); }
        }

        /// <summary>
        /// After a payment, lowers eitr to its maximum through the private field when it is above
        /// it. If the field is not found, nothing happens.
        /// </summary>
        private static void Clamp(Player p)
        {
            try
            {
                if (_eitr == null) { _eitr = AccessTools.Field(typeof(Player), "m_eitr"); }
                if (_eitr == null) { return; }
                float max = p.GetMaxEitr();
                if (p.GetEitr() > max) { _eitr.SetValue(p, max); }
            }
            catch (Exception ex) { MagiaLog.Site("PerthoState.Clamp#1", ex); }
        }
    }

    // Wygląd znaku Pertho, efekt odrodzenia przy znaku i dziennik odrodzenia.
    internal static class PerthoSygnal
    {
        internal static ConfigEntry<bool> Cfg;
        internal static ConfigEntry<bool> AutoCfg;
        internal static bool On => Cfg == null || Cfg.Value;
        /// <summary>
        /// Both switches read as enabled while unbound.
        /// </summary>
        internal static bool AutoOn => AutoCfg == null || AutoCfg.Value;
        internal static readonly Color Tint = new Color(0.78f, 0.74f, 0.95f, 1f);
        internal static void Bind(ConfigFile cfg)
        {
            Cfg = cfg.Bind("0 - Ksiega Run", "PerthoSygnalV1", true,
                new ConfigDescription("0.40.223: Pertho: pełny, przypisany znak ma spokojną poświatę w kolorze Pertho (widzą ją wszyscy), a odrodzenie przy znaku daje błysk i dźwięk przy znaku i przy tobie. Bez nowego tekstu. false = wygląd i odrodzenie jak w 0.40.222."));
            AutoCfg = cfg.Bind("0 - Ksiega Run", "PerthoAutoPowrotV1", true,
                new ConfigDescription("0.40.223: Pertho (Odrodzenie): znak napełniony do 700 przypisuje się sam (jak krótkie E na pełnym znaku), gdy nie czeka Reanimacja. false = powrót ustawiasz sam krótkim E na pełnym znaku."));
        }

        // Dziennik odrodzenia: każdy krok osobną linią z czasem (najwyżej 400 linii, powtórki pomijane).
        private static int s_lines = 0;
        private static readonly Dictionary<string, string> s_last = new Dictionary<string, string>();
        /// <summary>
        /// Stops after 400 lines; nothing here resets the counter. A non-event line is skipped when
        /// its text equals the last text for the same step. Events are always written and still
        /// count toward the cap.
        /// </summary>
        internal static void Dz(string krok, string tekst, bool zdarzenie = false)
        {
            try
            {
                if (s_lines >= 400) { return; }
                if (!zdarzenie && s_last.TryGetValue(krok, out string last) && last == tekst) { return; }
                s_last[krok] = tekst;
                s_lines++;
                RuneOfPerthoPlugin.Log?.LogInfo("Pertho dziennik [" + krok + "] " + System.DateTime.Now.ToString("HH:mm:ss") + ": " + tekst);
            }
            catch (Exception ex) { MagiaLog.Site("PerthoSygnal.Dz", ex); }
        }


        private static Texture2D s_halo;

        // Miękka, biała łuna (tekstura 64×64).
        internal static Texture2D HaloTexture()
        {
            // Built once and cached. Each pixel centre maps to -1..1, and alpha is 1 minus the
            // distance from the centre, clamped and then smoothstepped. The centre pixel gets
            // about 0.999, a left-edge middle pixel about 0.0007, and the corners 0.
            if (s_halo != null) { return s_halo; }
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float dx = (x + 0.5f) / 64f * 2f - 1f, dy = (y + 0.5f) / 64f * 2f - 1f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Clamp01(1f - d);
                    a = a * a * (3f - 2f * a);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            tex.Apply();
            s_halo = tex;
            return tex;
        }

        private static string _msg;
        private static float _due = -1f;

        // Odrodzenie: błysk i dźwięk przy znaku i przy graczu, komunikat po chwili.
        internal static void Respawned(Player p, Vector3 signPos, string message)
        {
            // Always logs the event. Effects and the delayed message only follow when the signal
            // setting is on.
            if (p == null) { return; }
            Dz("odrodzenie", "efekt: znak " + signPos.ToString("0.0") + ", gracz " + p.transform.position.ToString("0.0") + ", sygnał " + (On ? "włączony" : "wyłączony"), true);
            if (!On) { return; }
            try
            {
                Vector3 signTop = signPos + Vector3.up * 1.15f;
                Vector3 chest = p.GetCenterPoint();
                MagiaGameFx.Show(new[] { "fx_DvergerMage_Support_hit", "vfx_Potion_health_medium" }, signTop, 2.5f, 1.5f);
                MagiaGameFx.Show(new[] { "vfx_Potion_health_medium", "fx_DvergerMage_Support_hit" }, chest, 2.5f, 1f);
                MagiaGameFx.ShowSoundOnly(new[] { "sfx_crystal_destroyed", "sfx_glass_break" }, signTop, 2.5f, 0.6f);
                MagiaGameFx.ShowSoundOnly(new[] { "sfx_wishbone_ping", "sfx_sparkle" }, signTop, 2.5f, 0.9f);
                MagiaGameFx.ShowSoundOnly(new[] { "sfx_dverger_heal_start", "sfx_StaffHeal_start" }, chest, 3f, 0.8f);
                MagiaPeerLook.Pulse(p, signPos, 3f, Tint);
            }
            catch (Exception ex) { MagiaLog.Site("PerthoSygnal.Respawned", ex); }
            // The message is shown 1.2 s later by Tick, not immediately.
            _msg = message;
            _due = Time.time + 1.2f;
        }

        /// <summary>
        /// Fires once when the due time passes. _due is reset before the null check, so a null
        /// player drops the pending message.
        /// </summary>
        internal static void Tick(Player p)
        {
            if (_due < 0f || Time.time < _due) { return; }
            _due = -1f;
            if (p == null) { return; }
            try
            {
                MagiaGameFx.Show(new[] { "vfx_Potion_health_medium", "fx_DvergerMage_Support_hit" }, p.GetCenterPoint(), 2f, 0.8f);
                if (!string.IsNullOrEmpty(_msg)) { p.Message(MessageHud.MessageType.Center, _msg); }
            }
            catch (Exception ex) { MagiaLog.Site("PerthoSygnal.Tick", ex); }
        }
    }
}
