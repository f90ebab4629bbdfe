/*
 * Keeps the local player on a moving ship's deck when the ship jumps or a frame stalls, and
 * suppresses fall damage after leaving a ship flagged as flying. ShipDeckGuardRules holds the
 * thresholds as pure functions. MagiaSaveCalm.Apply patches save methods with a prefix that stamps
 * the time into a calm window and then creates the guard, so Apply is the entry point.
 * MagiaShipDeckGuard is one persistent component that runs every LateUpdate. It tracks the ship
 * last stood on, predicts its position from velocity, flags jumps, and puts the player back at the
 * remembered local deck position.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // Gracz na pokładzie statku może spaść z pokładu, gdy statek skoczy przy zapisie
    // lub przycięciu klatki. Strażnik pamięta ostatnią pozycję lokalną na pokładzie
    // i po świeżym skoku statku przywraca gracza na to samo miejsce.
    // Po zejściu z latającego statku (mr_lot=1) przez 5 s nie ma obrażeń od upadku.
    // Po sygnale zapisu lot przez 3 s trzyma wysokość i ogranicza przyspieszenie.
    internal static class ShipDeckGuardRules
    {
        /// <summary>
        /// JumpMeters is compared with the distance between the ship's actual position and its
        /// predicted position. HitchSeconds is compared with the unscaled frame time.
        /// </summary>
        internal const float JumpMeters = 1f;
        internal const float HitchSeconds = 0.5f;
        internal const float Window = 1f;
        internal const float DeckRecent = 1.5f;
        internal const float FlightNoFall = 5f;
        internal const float CalmSeconds = 3f;
        internal const float CalmHAccel = 1.5f;
        internal const float CalmVGain = 2f;
        internal const float CalmVMax = 2f;

        internal static bool Jump(float deviation, float unscaledDt)
        {
            // Each term ignores NaN on its own, so a NaN deviation can still count as a jump
            // through a long frame. Examples: 1.5 m counts as a jump; 0.5 m with 0.02 s does not.
            return (!float.IsNaN(deviation) && deviation > JumpMeters) ||
                   (!float.IsNaN(unscaledDt) && unscaledDt > HitchSeconds);
        }

        internal static bool ShouldRestore(bool lostDeck, bool dead, bool attached,
                                            float sinceJump, float sinceDeck)
        {
            // Negative elapsed times are rejected. Both windows must hold, which means a jump
            // within 1 s and deck contact within 1.5 s. Examples: 0.4 s and 0.6 s restore; 1.2 s
            // since the jump does not.
            return lostDeck && !dead && !attached &&
                   sinceJump >= 0f && sinceJump <= Window &&
                   sinceDeck >= 0f && sinceDeck <= DeckRecent;
        }

        internal static bool NoFall(bool leftFlyingShip, float sinceDeck)
        {
            // The window is inclusive: 4.9 s suppresses the fall, 5.1 s does not.
            return leftFlyingShip && sinceDeck >= 0f && sinceDeck <= FlightNoFall;
        }

        internal static bool CalmActive(float sinceMark)
        {
            // The window is inclusive at 3 s. A negative value, such as a mark stamped in the
            // future, counts as inactive.
            return sinceMark >= 0f && sinceMark <= CalmSeconds;
        }

        // Pion dąży do zatrzymania prędkości pionowej (±2 m/s² wokół g),
        // poziome przyspieszenie ograniczone do 1,5 m/s².
        internal static void Calm(ref float ax, ref float ay, ref float az, float vy, float g)
        {
            // The incoming ay is discarded. The vertical term is -2·vy clamped to ±2 and added to
            // g. Example: vy 3 gives -6, clamped to -2, so ay = 9.81 - 2 = 7.81. A NaN vy acts as
            // 0 and yields plain g.
            float climb = -2f * (float.IsNaN(vy) ? 0f : vy);
            ay = g + Math.Max(-CalmVGain, Math.Min(CalmVMax, climb));
            // The horizontal vector keeps its direction but is scaled down to length 1.5. Example:
            // (6, 8) has length 10, so the factor is 0.15 and the result is (0.9, 1.2). Smaller
            // vectors are left unchanged.
            float h = (float)Math.Sqrt(ax * ax + az * az);
            if (h > CalmHAccel && h > 1E-5f)
            {
                float f = CalmHAccel / h;
                ax = ax * f;
                az = az * f;
            }
        }

        internal static bool SelfTest(out string detail)
        {
            string bad = null;
            int n = 0;
            // T counts every check and keeps only the first failing message, which becomes detail.
            Action<bool, string> T = (ok, w) => { n++; if (!ok && bad == null) bad = w; };
            T(Jump(1.5f, 0.02f) && Jump(0.1f, 0.8f) && !Jump(0.5f, 0.02f) && !Jump(float.NaN, float.NaN),
                "skok statku: > 1 m albo przycięcie > 0,5 s");
            T(ShouldRestore(true, false, false, 0.4f, 0.6f) &&
                  !ShouldRestore(true, false, false, 1.2f, 0.6f) &&
                  !ShouldRestore(true, false, false, 0.4f, 2f) &&
                  !ShouldRestore(false, false, false, 0.4f, 0.6f) &&
                  !ShouldRestore(true, true, false, 0.4f, 0.6f) &&
                  !ShouldRestore(true, false, true, 0.4f, 0.6f),
                "powrót na pokład tylko po skoku statku (1 s) i z pokładu (1,5 s)");
            T(NoFall(true, 4.9f) && !NoFall(true, 5.1f) && !NoFall(false, 1f),
                "lot: 5 s bez obrażeń od upadku");
            float cax = 6f, cay = 30f, caz = 8f;
            Calm(ref cax, ref cay, ref caz, 3f, 9.81f);
            T(Math.Abs(Math.Sqrt(cax * cax + caz * caz) - CalmHAccel) < 0.001 &&
                  Math.Abs(cay - (9.81f - CalmVGain)) < 0.001 && CalmActive(2.9f) && !CalmActive(3.1f),
                "zapis: wysokość trzymana, przyspieszenie ograniczone przez 3 s");
            detail = bad != null ? bad
                : n + " sprawdzeń (skok > 1 m / przycięcie > 0,5 s, okno 1 s, lot 5 s bez upadku, zapis 3 s: ±2 m/s² pion, 1,5 m/s² poziom)";
            return bad == null;
        }
    }

    internal static class MagiaSaveCalm
    {
        /// <summary>
        /// Marks counts calls to Mark, and Hooked counts the save methods actually patched.
        /// </summary>
        internal static int Marks;
        internal static int Steps;   // klatki spokojnego lotu
        internal static int Hooked;
        internal static bool Active
        {
            // Active compares game time with the last stamp, so it turns true right after a save
            // or hitch and false 3 s later.
            get { return ShipDeckGuardRules.CalmActive(Time.time - s_mark); }
        }

        internal static void Mark(string why)
        {
            // Each call restarts the 3 s window, and repeated signals simply extend it. The log
            // line is throttled under a fixed key.
            s_mark = Time.time;
            Marks++;
            MagiaLog.Throttled("statek.zapis",
                "Statek (0.40.603): sygnał zapisu (" + why + ") – lot trzyma wysokość przez 3 s, strażnik pokładu czuwa",
                5f, LogLevel.Info);
        }

        private static void PreSave()
        {
            // Exceptions are caught so that this prefix never throws into the patched save method.
            try { Mark("zapis"); }
            catch (Exception ex) { MagiaLog.Site("MagiaSaveCalm.PreSave", ex); }
        }

        internal static void Apply(Harmony h)
        {
            // All five targets share one prefix. A target that is missing or fails is skipped
            // inside Try, and the guard is created whether or not anything was patched.
            var pre = new HarmonyMethod(AccessTools.Method(typeof(MagiaSaveCalm), "PreSave"));
            Try(h, typeof(Game), "RPC_SavePlayerProfile", pre);
            Try(h, typeof(Game), "SavePlayerProfile", pre);
            Try(h, typeof(ZNet), "RPC_Save", pre);
            Try(h, typeof(ZNet), "SaveOtherPlayerProfiles", pre);
            Try(h, typeof(Minimap), "SaveMapData", pre);
            MagiaShipDeckGuard.Ensure();
            MagiaRunicznaPlugin.Log?.LogInfo(
                "Statek (0.40.603): strażnik pokładu i spokojny lot przy zapisie – podpięte łatki zapisu: " + Hooked);
        }

        private static void Try(Harmony h, Type t, string name, HarmonyMethod pre)
        {
            try
            {
                MethodInfo m = null;
                // Walks up the base types until a declared method with this name is found.
                // Overloads that make the lookup ambiguous fall back to AccessTools.Method on the
                // original type and stop the walk.
                for (Type cur = t; cur != null && m == null; cur = cur.BaseType)
                {
                    try { m = cur.GetMethod(name, AccessTools.allDeclared); }
                    catch (AmbiguousMatchException)
                    { m = AccessTools.Method(t, name); break; }
                }
                // A name found nowhere is skipped silently. Hooked only counts patches that
                // succeeded.
                if (m == null) return;
                h.Patch(m, prefix: pre);
                Hooked++;
            }
            catch (Exception ex)
            { MagiaLog.Site("MagiaSaveCalm.Try#" + name, ex); }
        }

        /// <summary>
        /// Starts far in the past, so the calm window stays inactive until the first Mark.
        /// </summary>
        private static float s_mark = -100f;
    }

    internal sealed class MagiaShipDeckGuard : MonoBehaviour
    {
        /// <summary>
        /// There is a single instance, created by Ensure and never replaced while it lives.
        /// </summary>
        private static MagiaShipDeckGuard s_inst;

        /// <summary>
        /// Restores, Jumps and NoFallFrames are cumulative counters, incremented in Restore, Tick
        /// and NoFall respectively.
        /// </summary>
        internal static int Restores;
        internal static int Jumps;
        internal static int NoFallFrames;

        private Ship _ship;
        /// <summary>
        /// _local is the player's position in the ship's local space, taken at the last grounded
        /// deck contact.
        /// </summary>
        private Vector3 _local;
        /// <summary>
        /// _prevShip and _shipVel predict where the ship should be next frame; _have says whether
        /// they come from this same ship.
        /// </summary>
        private Vector3 _prevShip;
        private Vector3 _shipVel;
        /// <summary>
        /// _deckAt and _jumpAt start at -100 so that neither window is open before the first real
        /// event.
        /// </summary>
        private float _deckAt = -100f;
        private float _jumpAt = -100f;
        private bool _flying;
        private bool _have;

        internal static void Ensure()
        {
            // No guard is created in headless mode or when one already exists. DontDestroyOnLoad
            // keeps it alive across scene loads.
            if (s_inst != null || MagiaSmokeTest.Headless) return;
            var go = new GameObject("MagiaShipDeckGuard");
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_inst = go.AddComponent<MagiaShipDeckGuard>();
        }

        internal static bool Running
        {
            get { return s_inst != null; }
        }

        private static bool FlyingShip(Ship s)
        {
            try
            {
                ZNetView nv = s != null ? s.GetComponent<ZNetView>() : null;
                ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                // The ship counts as flying only when its ZDO int "mr_lot" is exactly 1. A missing
                // or invalid view, or any error, gives false.
                return z != null && z.GetInt("mr_lot", 0) == 1;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaShipDeckGuard.Flying", ex);
                return false;
            }
        }

        private void LateUpdate()
        {
            try { Tick(); }
            catch (Exception ex) { MagiaLog.Site("MagiaShipDeckGuard.Tick", ex); }
        }

        private void Tick()
        {
            float now = Time.time;
            // A long frame starts the calm window too, not only a save.
            if (Time.unscaledDeltaTime > ShipDeckGuardRules.HitchSeconds)
                MagiaSaveCalm.Mark("przycięcie klatki " + Time.unscaledDeltaTime.ToString("0.0") + " s");
            Player p = Player.m_localPlayer;
            // Death or teleport drops all tracking, so no restore can pull the player back
            // afterwards.
            if (p == null || p.IsDead() || p.IsTeleporting())
            {
                _ship = null;
                _have = false;
                return;
            }
            if (_ship != null)
            {
                Vector3 now0 = _ship.transform.position;
                // dt is floored at 1e-4 to keep the velocity division finite.
                float dt = Mathf.Max(1E-4f, Time.deltaTime);
                if (_have)
                {
                    // Deviation is measured from the extrapolated position. Example: at 10 m/s and
                    // dt 0.02 the ship should move 0.2 m, so a landing 1.5 m away from that point
                    // counts as a jump. A frame over 0.5 s counts as a jump even without any
                    // deviation.
                    float dev = (now0 - (_prevShip + _shipVel * dt)).magnitude;
                    if (ShipDeckGuardRules.Jump(dev, Time.unscaledDeltaTime))
                    { _jumpAt = now; Jumps++; }
                }
                var rb = _ship.GetComponent<Rigidbody>();
                // The rigidbody velocity is used when there is one; otherwise the velocity is a
                // finite difference of positions.
                _shipVel = rb != null ? rb.linearVelocity : (now0 - _prevShip) / dt;
                _prevShip = now0;
                _have = true;
            }
            Ship local = null;
            try { local = Ship.GetLocalShip(); }
            catch (Exception ex) { MagiaLog.Site("MagiaShipDeckGuard.Local", ex); }
            bool onMyDeck = local != null && local.IsPlayerInBoat(p);
            bool attached = p.IsAttached();

            // Deck contact counts when the player is on the local ship and either grounded or
            // attached. While attached, the old local position is kept and only the time and
            // flying flag refresh.
            if (onMyDeck && (p.IsOnGround() || attached))
            {
                if (local != _ship)
                {
                    _ship = local;
                    // Switching ships clears _have, so the jump in position between two ships is
                    // not read as a ship jump.
                    _have = false;
                }
                if (!attached)
                    _local = _ship.transform.InverseTransformPoint(p.transform.position);
                _deckAt = now;
                _flying = FlyingShip(_ship);
                return;
            }

            if (_ship == null)
                return;
            // Nadal na pokładzie tego samego statku (np. w powietrzu po skoku): nic do zrobienia.
            if (onMyDeck && local == _ship && !p.IsSwimming())
                return;

            // Deck counts as lost when the player is off the deck, on a different ship, or
            // swimming. A restore is tried before fall suppression.
            if (ShipDeckGuardRules.ShouldRestore(!onMyDeck || local != _ship || p.IsSwimming(),
                                                 p.IsDead(), attached,
                                                 now - _jumpAt, now - _deckAt))
            { Restore(p); return; }

            // Fall suppression follows the flying flag read at the last deck contact. It continues
            // every frame within 5 s of that contact.
            if (ShipDeckGuardRules.NoFall(_flying, now - _deckAt))
            { NoFall(p); return; }
            if (now - _deckAt > 5f) // dawno nie widzieliśmy pokładu: przestajemy pilnować statku
            {
                _ship = null;
                _have = false;
            }
        }

        private void Restore(Player p)
        {
            // The player is placed 0.15 m above the remembered deck point and given the ship's
            // velocity, so the deck does not slide away underneath.
            Vector3 pos = _ship.transform.TransformPoint(_local) + Vector3.up * 0.15f;
            var rb = p.GetComponent<Rigidbody>();
            p.transform.position = pos;
            if (rb != null)
            {
                rb.position = pos;
                var shipRb = _ship.GetComponent<Rigidbody>();
                rb.linearVelocity = shipRb != null ? shipRb.linearVelocity : Vector3.zero;
            }
            // Suppresses fall damage for the restore itself. Resetting _deckAt reopens the deck
            // and no-fall windows from this moment.
            NoFall(p);
            _jumpAt = -100f; // konsumujemy skok - jeden powrót na pokład
            _deckAt = Time.time;
            Restores++;
            MagiaRunicznaPlugin.Log?.LogInfo(
                "Statek (0.40.603): skok statku (zapis/przycięcie) zrzucił mnie z pokładu – wracam na to samo miejsce na pokładzie " +
                _ship.name + (_flying ? " (lot)" : ""));
        }

        /// <summary>
        /// The field accessor is built lazily on the first call and reused afterwards.
        /// </summary>
        private static AccessTools.FieldRef<Character, float> s_airAlt;

        private static void NoFall(Player p)
        {
            try
            {
                if (s_airAlt == null)
                    s_airAlt = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
                // Overwrites the private m_maxAirAltitude with the current height, so the height
                // reference for a fall starts again here. Reflection errors are logged and the
                // frame is not counted.
                s_airAlt(p) = p.transform.position.y;
                NoFallFrames++;
            }
            catch (Exception ex)
            { MagiaLog.Site("MagiaShipDeckGuard.NoFall", ex); }
        }
    }
}
