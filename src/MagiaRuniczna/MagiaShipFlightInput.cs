/*
 * Turns keyboard and gamepad input at a ship's helm into flight commands and helm hints for the
 * local player. Apply registers Rule with MagiaControlsGate, which hands it the player's input
 * flags by reference. Rule checks book, caster kit, helm seat, whether flight is already active in
 * the ZDO and whether the ship has a flight source. When all pass, it clears jump, crouch and
 * dodge and sends key bits through MagiaShipFlight.SendKeys. HelmHintState repeats these checks so
 * the hints match Rule. MagiaShipFlightPillar picks a ship's flight source, preferring an altar
 * over a pillar, and Read packs that source into a reusable Grant.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    // Sterowanie lotem statku. Klawisze nie są akcjami ZInputa, więc lot rejestruje
    // pełną regułę w MagiaControlsGate; sam lot tylko ODCZYTUJE stan klawiszy.
    internal static class MagiaShipFlightInput
    {
        /// <summary>
        /// Name under which Rule is registered with the controls gate.
        /// </summary>
        private const string Name = "MagiaShipFlight";
        /// <summary>
        /// Seconds the start key has been held before flight is active; Rule adds fixedDeltaTime
        /// per call and zeroes it on release, Reset or active flight.
        /// </summary>
        private static float s_hold;
        /// <summary>
        /// Last key bitmask sent during flight, kept so Rule sends only on change or on the
        /// periodic resend.
        /// </summary>
        private static int s_lastBits;
        /// <summary>
        /// Count of logged rejected start attempts; it is passed to AttemptLogDue and printed in
        /// each entry.
        /// </summary>
        private static int s_attemptLogs;
        /// <summary>
        /// Keyboard-only state of the up key on the previous Rule call, so AttemptLogDue can
        /// compare it with the current state.
        /// </summary>
        private static bool s_upWas;
        /// <summary>
        /// Cache for HelmHintState: the last HasSource result, the ship id it was computed for, and
        /// when it was computed.
        /// </summary>
        private static bool s_srcVal;
        private static long s_srcShip;
        /// <summary>
        /// Starting at -99 makes the first check older than 0.5 s, so it always runs.
        /// </summary>
        private static float s_srcAt = -99f;

        internal static void Apply(Harmony h)
        {
            MagiaControlsGate.RegisterFull(h, Name, Rule);
        }

        // Klawisz z klawiatury albo, gdy nie wciśnięty, przycisk ZInputa (np. pad).
        private static bool Held(KeyCode k, string zinput)
        {
            bool down = false;
            // GetKey is skipped for KeyCode.None, so an unset alternate key reads as not held
            // instead of querying Unity.
            try { if (k != KeyCode.None) down = Input.GetKey(k); }
            catch (Exception ex) { MagiaLog.Site("MagiaShipFlightInput.Held#key", ex); }
            // The ZInput button is queried only when the keyboard key is not down. A null name
            // makes the check keyboard-only. An exception in either lookup is logged and leaves
            // the result as it was.
            if (!down && zinput != null)
            {
                try { down = ZInput.GetButton(zinput); }
                catch (Exception ex) { MagiaLog.Site("MagiaShipFlightInput.Held#zinput", ex); }
            }
            return down;
        }

        private static void Reset()
        {
            // Clears the hold timer and the last sent bits, so the next owned frame neither
            // resumes a partial hold nor skips sending bits that match the stale value.
            s_hold = 0f; s_lastBits = 0;
        }

        // Stan podpowiedzi dla lokalnego gracza przy sterze:
        // 0 — brak (lot nie przejmuje klawiszy),
        // 1 — lot możliwy, ale jeszcze nie trwa (przytrzymaj klawisz startu),
        // 2 — lot trwa.
        internal static int HelmHintState(Player p)
        {
            // Hints exist only for the local player; any other player, or none, yields state 0.
            if (p == null || p != Player.m_localPlayer) return 0;
            Ship ship = p.GetControlledShip();
            if (ship == null) return 0;
            var fly = ship.GetComponent<MagiaShipFlight>();
            if (fly == null) return 0;
            bool bookOk = MagiaBookAccess.InHandForInput(p);
            bool kitOk = MagiaCasterKit.TakesInput(p);
            bool atHelm = ship.m_shipControlls != null
                && ship.m_shipControlls.GetUser() == p.GetPlayerID();
            // fromZdo set means flight is already running; the source check below is skipped
            // because a source is needed only to start.
            bool fromZdo = fly.ZdoActive;
            // Defaults to true so the source requirement does not block when the other conditions
            // already fail or flight is active.
            bool gotten = true;
            if (!fromZdo && bookOk && kitOk && atHelm && MagiaShipFlight.EnabledNow)
            {
                if (!MagiaPillarShip.TryShipId(ship, out long hUser, out long hId))
                    gotten = false;
                else
                {
                    // Źródło lotu sprawdzane najwyżej co 0,5 s albo przy zmianie statku.
                    if (UnityEngine.Time.unscaledTime - s_srcAt > 0.5f || s_srcShip != hId)
                    {
                        s_srcAt = UnityEngine.Time.unscaledTime; s_srcShip = hId;
                        // HasSource scans every altar and pillar, so its result is cached. Calls
                        // within 0.5 s on the same ship reuse s_srcVal.
                        s_srcVal = MagiaShipFlightPillar.HasSource(hUser, hId);
                    }
                    gotten = s_srcVal;
                }
            }
            string why = MagiaShipFlightRules.WhyKeysNotOwned(
                MagiaShipFlight.EnabledNow, bookOk, kitOk, atHelm, fromZdo, gotten);
            // A non-null reason means flight does not own the keys, so no hint is shown. Otherwise
            // state 2 means flying and state 1 means ready to start.
            if (why != null) return 0;
            return fromZdo ? 2 : 1;
        }

        // Odczyt puli ołtarza na statku sterowanym przez lokalnego gracza; null, gdy
        // nie ma statku albo ołtarza. Odświeżany najwyżej co 0,5 s.
        private static float s_poolAt = -99f;
        private static long s_poolShip;
        private static string s_poolText;

        internal static string HelmPoolText(Player p)
        {
            try
            {
                if (p == null || p != Player.m_localPlayer) return null;
                var ship = p.GetControlledShip();
                // Leaving the helm clears the cached text but not the timestamp. A later call on
                // the same ship id within 0.5 s would return this null.
                if (ship == null || !MagiaPillarShip.TryShipId(ship, out var u, out var i))
                { s_poolText = null; return null; }
                float now = UnityEngine.Time.unscaledTime;
                // Cache hit only when both fresh and for the same ship id. Switching ships forces
                // a new lookup immediately.
                if (now - s_poolAt < 0.5f && s_poolShip == i) return s_poolText;
                s_poolAt = now; s_poolShip = i;
                // Reads the same altar that Read would prefer as the flight source. A ship with
                // only a pillar gets no pool text.
                var alt = MagiaShipFlightPillar.PickAltar(u, i);
                s_poolText = alt != null
                    ? MagiaAltarRules.PoolReadout(alt.Pool, MagiaAltar.Cap)
                    : null;
                return s_poolText;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaShipFlightInput.HelmPoolText", ex); return null; }
        }

        // Linie podpowiedzi z aktualnymi klawiszami, przeliczane tylko przy zmianie
        // stanu albo klawiszy.
        private static string s_hintSig;
        private static string[] s_hintLines;

        internal static string[] HelmHintLines(Player p)
        {
            // State 0 returns null before any key names are built.
            int st = HelmHintState(p);
            if (st == 0) return null;
            string up = (MagiaShipFlight.UpKey != null
                    ? MagiaShipFlight.UpKey.Value
                    : MagiaShipFlight.ParseKey(MagiaShipFlightRules.DefaultUpKeyName, KeyCode.PageUp))
                .ToString();
            string down = (MagiaShipFlight.DownKey != null
                    ? MagiaShipFlight.DownKey.Value
                    : MagiaShipFlight.ParseKey(MagiaShipFlightRules.DefaultDownKeyName, KeyCode.PageDown))
                .ToString();
            // Signature of everything the lines depend on, such as "1|PageUp|PageDown". Rebinding
            // a key or a state change produces a new signature.
            string sig = st + "|" + up + "|" + down;
            if (sig != s_hintSig)
            {
                s_hintSig = sig;
                s_hintLines = MagiaShipFlightRules.HelmHintLines(st, up, down);
            }
            // The same array instance is returned until the signature changes, so callers share
            // it.
            return s_hintLines;
        }

        // Wspólny warunek przejęcia klawiszy przez lot.
        internal static bool OwnsKeys(bool bookInHand, bool takesInput, bool atHelm,
            bool flyableShip, bool pillarOrFlying, bool enabled)
        {
            return bookInHand && takesInput && atHelm && flyableShip && pillarOrFlying && enabled;
        }

        // Dziennik odrzuconych prób startu, najwyżej jeden wpis na 2 s.
        private static float s_lastAttemptLog = -99f;
        private static void LogAttempt(KeyCode key, string shipName, string why)
        {
            // A null reason means the attempt was not rejected, so nothing is logged.
            if (why == null) return;
            float now = Time.unscaledTime;
            // Throttle: with a last entry at 10.0 s, calls before 12.0 s are dropped without
            // counting.
            if (now - s_lastAttemptLog < 2f) return;
            s_lastAttemptLog = now;
            s_attemptLogs++;
            MagiaRunicznaPlugin.Log?.LogInfo("Lot: próba startu (klawisz "
                + key + ") odrzucona"
                + (string.IsNullOrEmpty(shipName) ? "" : " na statku " + shipName)
                + ": " + why + " [" + s_attemptLogs + "/" + 12 + "]");
        }

        // Lot nie przejmuje klawiszy: stan zerowany, skok zostaje grze (odpina od steru).
        private static void NotOwned(bool jump, string why)
        {
            Reset();
            // Only a jump pressed while keys are not owned is logged. The jump flag itself is left
            // untouched, so the game still handles it.
            if (jump && why != null)
                MagiaLog.Throttled("lot.spacja.odpina",
                    "Lot: skok (Spacja) przy sterze statku, który mógłby latać, odpina od steru (gra), bo lot nie przejmuje klawiszy: "
                    + why,
                    3f, LogLevel.Info);
        }

        private static void Rule(Player p, ref Vector3 movedir,
            ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool run,
            ref bool autoRun, ref bool dodge)
        {
            // Input of remote players is never altered.
            if (p == null || p != Player.m_localPlayer) return;

            var up = MagiaShipFlight.UpKey != null
                ? MagiaShipFlight.UpKey.Value
                : MagiaShipFlight.ParseKey(MagiaShipFlightRules.DefaultUpKeyName, KeyCode.PageUp);
            // Keyboard-only read of the start key, used just to decide whether a rejected attempt
            // is logged.
            bool upNow = Held(up, null);
            bool attemptLog = MagiaShipFlightRules.AttemptLogDue(
                s_upWas, upNow, s_attemptLogs);
            s_upWas = upNow;
            Ship ship = p.GetControlledShip();
            // Without a controlled ship, a due attempt is logged only if the player stands on a
            // ship, hinting they must sit at the helm.
            if (ship == null) { Reset(); if (attemptLog) try { var on = ((Character)p).GetStandingOnShip(); if (on != null) LogAttempt(up, null, "nie siedzisz przy sterze statku (start lotu tylko ze steru)"); } catch (Exception ex) { MagiaLog.Site("MagiaShipFlightInput.Attempt#ship", ex); } return; }
            var fly = ship.GetComponent<MagiaShipFlight>();
            // A controlled ship without a MagiaShipFlight component cannot fly; state is reset and
            // input passes through.
            if (fly == null) { Reset(); if (attemptLog) LogAttempt(up, ship.name, "ten statek nie lata (tratwa)"); return; }
            // Captured before jump is cleared below, so the NotOwned and blocked-jump messages see
            // the player's original press.
            bool jumpWas = jump;
            // Te same warunki co podpowiedź przy sterze (HelmHintState).
            bool bookOk = MagiaBookAccess.InHandForInput(p);
            bool kitOk = MagiaCasterKit.TakesInput(p);
            bool atHelm = ship.m_shipControlls != null
                && ship.m_shipControlls.GetUser() == p.GetPlayerID();
            bool fromZdo = fly.ZdoActive;
            // Przed startem lot wymaga źródła na statku: ołtarza albo słupa.
            bool gotten = true;
            // Source lookup runs only when it can change the outcome: not yet flying and every
            // other condition met. Unlike the hint, it is not cached here.
            if (!fromZdo && bookOk && kitOk && atHelm && MagiaShipFlight.EnabledNow)
                gotten = MagiaPillarShip.TryShipId(ship, out long gUser, out long gId)
                    && MagiaShipFlightPillar.HasSource(gUser, gId);
            string why = MagiaShipFlightRules.WhyKeysNotOwned(
                MagiaShipFlight.EnabledNow, bookOk, kitOk, atHelm, fromZdo, gotten);
            // Any refusal returns before input flags are modified, leaving the game's controls
            // intact.
            if (why != null)
            {
                NotOwned(jumpWas, why);
                if (attemptLog) LogAttempt(up, ship.name, why);
                return;
            }
            // Start/up is the configured key or the JoyJump button, or an optional alternate key.
            // Down works the same with JoyCrouch.
            bool upKey = Held(up, "JoyJump") || Held(MagiaShipFlight.UpAltKey != null ? MagiaShipFlight.UpAltKey.Value : KeyCode.None, null);
            bool downKey = Held(MagiaShipFlight.DownKey != null
                    ? MagiaShipFlight.DownKey.Value
                    : MagiaShipFlight.ParseKey(MagiaShipFlightRules.DefaultDownKeyName, KeyCode.PageDown), "JoyCrouch")
                || Held(MagiaShipFlight.DownAltKey != null ? MagiaShipFlight.DownAltKey.Value : KeyCode.None, null);
            // Lot przejmuje klawisze: skok, kucanie i unik nie trafiają do gry.
            jump = false;
            // Cleared every owned frame, including before takeoff, so holding the start key cannot
            // also trigger crouch or dodge.
            crouch = false;
            dodge = false;
            // Schodzenie (End) i szybszy lot (Shift) tylko podczas lotu.
            bool downNow = false;
            bool fastNow = false;
            // Descend and fast are only read once flight is active. Before takeoff they stay false
            // and run is left alone.
            if (fromZdo)
            {
                downNow = Held(MagiaShipFlight.EndKey != null ? MagiaShipFlight.EndKey.Value : KeyCode.None, null);
                fastNow = Held(KeyCode.LeftShift, null) || Held(KeyCode.RightShift, null);
                if (fastNow) run = false; // Shift przyspiesza lot, nie włącza biegu
            }
            // Logged even before takeoff, since the jump was swallowed either way.
            if (jumpWas)
                MagiaLog.Throttled("lot.spacja.zablokowana",
                    "Lot: skok (Spacja) przy sterze zablokowany, nie odpina od steru (lot "
                    + (fromZdo ? "trwa" : "możliwy") + ")",
                    3f, LogLevel.Info);
            // Game time, unlike the unscaled time used for hints, drives the request and resend
            // intervals.
            float now = Time.time;
            if (!fromZdo)
            {
                // Przytrzymanie ≥ 0,6 s → prośba do właściciela statku o start.
                s_hold = upKey ? s_hold + Time.fixedDeltaTime : 0f;
                // Start key held for at least 0.6 s sends a start request. While held, repeats go
                // out at most every 0.6 s; e.g. if fixedDeltaTime is 0.02, the first goes out
                // after 30 calls.
                if (s_hold >= 0.6f && now - s_lastReq >= 0.6f)
                {
                    s_lastReq = now;
                    MagiaLog.Throttled("lot.start.klawisz", "Lot: sternik przytrzymał start – prośba do właściciela statku " + ship.name, 3f, LogLevel.Info);
                    // Powód odmowy startu pokazany graczowi najwyżej raz na 2 s.
                    try {
                        long u = 0, i = 0;
                        // Without a resolvable ship id there is no refusal to show; the start
                        // request is still sent below.
                        string refusal = MagiaPillarShip.TryShipId(ship, out u, out i)
                            ? MagiaAltarPiece.StartRefusalFor(u, i) : null;
                        // At most one on-screen refusal per 2 s, independent of the 0.6 s request
                        // interval.
                        if (refusal != null && now - s_lastRefuseMsg >= 2f) {
                            s_lastRefuseMsg = now;
                            ((Character)p).Message(MessageHud.MessageType.Center, refusal, 0, null, false);
                        }
                    } catch (Exception ex) { MagiaLog.Site("MagiaShipFlightInput.Refusal", ex); }
                    // Bit 4 is sent alone; the flight bits 1, 2, 8 and 16 are used only once
                    // flight is active.
                    fly.SendKeys(4); // bit START – właściciel startuje, u wszystkich
                }
                // Keeps the last bits at zero until takeoff, so the first held key after flight
                // begins differs and is sent at once.
                s_lastBits = 0;
                return;
            }
            // An active flight must not keep a leftover hold time for the next takeoff.
            s_hold = 0f;
            // Bits: 1 up, 2 down, 8 fast, 16 End-descend. Up with Shift gives 1|8 = 9.
            int bits = (upKey ? 1 : 0) | (downKey ? 2 : 0) | (fastNow ? 8 : 0) | (downNow ? 16 : 0);
            // Sent on any change, including release to 0, and resent every 0.25 s while any key
            // stays held. A steady 0 is not repeated.
            if (bits != s_lastBits || (bits != 0 && now - s_lastSend >= 0.25f))
            {
                s_lastBits = bits;
                s_lastSend = now;
                fly.SendKeys(bits);
            }
        }

        /// <summary>
        /// Timestamps start at -99 so the first send, request and refusal message are never
        /// throttled.
        /// </summary>
        private static float s_lastSend = -99f;
        private static float s_lastReq = -99f;
        private static float s_lastRefuseMsg = -99f;
    }

    // Źródło lotu na statku: ołtarz ma pierwszeństwo przed słupem.
    internal static class MagiaShipFlightPillar
    {
        // Najlepszy słup z poziomem lotu na tym statku (kolejność wg ShipOrderKey).
        internal static MagiaPillarPiece Pick(long user, long id)
        {
            MagiaPillarPiece best = null;
            // Because best is null for the first match, the starting key never wins; it only sets
            // the variable's type.
            var bestKey = new MagiaPillarShipRules.Key(long.MaxValue, 0, 0);
            foreach (var p in MagiaPillarPiece.All)
            {
                if (p == null || !p.Placed) continue;
                if (!p.ShipKey(out long u, out long i)) continue;
                if (u != user || i != id) continue;
                // Pillars with flight level 0 are not flight sources.
                if (p.FlightLevel() == 0) continue;
                var k = p.ShipOrderKey();
                // Strictly smaller key wins, so on a tie the pillar met earlier in All is kept.
                if (best == null || MagiaPillarShipRules.Compare(k, bestKey) < 0)
                { best = p; bestKey = k; }
            }
            return best;
        }

        // Słup płaci za lot, gdy na statku nie ma ołtarza i to on został wybrany.
        internal static bool IsPayer(MagiaPillarPiece me, long user, long id)
            => PickAltar(user, id) == null && Pick(user, id) == me;

        // Najlepszy ołtarz na tym statku (kolejność wg ShipOrderKey).
        internal static MagiaAltarPiece PickAltar(long user, long id)
        {
            // Same selection as Pick but without a level filter; any placed altar on the ship
            // qualifies.
            MagiaAltarPiece best = null;
            var bestKey = new MagiaPillarShipRules.Key(long.MaxValue, 0, 0);
            foreach (var p in MagiaAltarPiece.All)
            {
                if (p == null || !p.Placed) continue;
                if (!p.ShipKey(out long u, out long i)) continue;
                if (u != user || i != id) continue;
                var k = p.ShipOrderKey();
                if (best == null || MagiaPillarShipRules.Compare(k, bestKey) < 0) { best = p; bestKey = k; }
            }
            return best;
        }

        /// <summary>
        /// True if the ship has any placed altar, or any placed pillar with a nonzero flight level.
        /// </summary>
        internal static bool HasSource(long user, long id)
            => PickAltar(user, id) != null || Pick(user, id) != null;

        /// <summary>
        /// Snapshot of a ship's flight source. Found is false when there is none, and then Piece
        /// and Altar stay null.
        /// </summary>
        internal sealed class Grant
        {
            public bool Found, Ok, Fresh;
            public int Level;
            public float Ceiling, Pool;
            public MagiaPillarPiece Piece;
            public MagiaAltarPiece Altar;
            public bool Ready, NoHeart;
        }

        internal static Grant Read(long user, long id, Grant into)
        {
            // Reuses a caller's Grant to avoid allocating each call. Every field is reset first so
            // values from a previous ship cannot leak through.
            var g = into ?? new Grant();
            g.Found = false; g.Ok = false; g.Fresh = false; g.Level = 0;
            g.Ceiling = 0f; g.Pool = 0f; g.Piece = null; g.Altar = null;
            g.Ready = false; g.NoHeart = false;
            var alt = PickAltar(user, id);
            if (alt != null)
            {
                // An altar always reports level 3, and its ceiling is based on
                // MagiaAltar.FlightCeiling rather than a per-piece level.
                g.Found = true; g.Altar = alt; g.Level = 3;
                g.Ceiling = MagiaShipFlightRules.CeilingFor(true, g.Level, MagiaAltar.FlightCeiling);
                g.Pool = alt.Pool; g.Ok = alt.FlightOk; g.Ready = alt.ReadyToStart();
                // NoHeart is set only for altars; the pillar branch leaves it false.
                g.NoHeart = alt.Hearts <= 0;
                long ms = alt.FlightBeatMs;
                // Fresh means a heartbeat within 2500 ms. With NowMs 10000 and a beat at 8000, the
                // gap is 2000 and counts as fresh; a beat of 0 never does.
                g.Fresh = ms > 0 && (CircleLifetime.NowMs() - ms) <= 2500;
                return g;
            }
            var pil = Pick(user, id);
            // No altar and no eligible pillar: the Grant stays cleared with Found false.
            if (pil == null) return g;
            g.Found = true; g.Piece = pil; g.Level = pil.FlightLevel();
            g.Ceiling = MagiaShipFlightRules.CeilingFor(false, g.Level, 0f);
            g.Pool = pil.Pool; g.Ok = pil.FlightOk;
            // A pillar is ready once its pool reaches the threshold for its own flight level.
            g.Ready = g.Pool >= MagiaShipFlightRules.ReadyPool(g.Level);
            long b = pil.FlightBeatMs;
            g.Fresh = b > 0 && (CircleLifetime.NowMs() - b) <= 2500;
            return g;
        }
    }
}
