/*
 * Detects moments when the game saves or a frame stalls, and puts the local player back on the
 * ship deck if such a moment threw them off. MagiaSaveCalm patches save-related methods of Game,
 * ZNet and Minimap with a prefix that timestamps the event, and its Active flag stays true for
 * three seconds after each mark. MagiaShipDeckGuard runs in a persistent object on every
 * LateUpdate and tracks the ship the player last stood on. It spots sudden ship jumps, then either
 * moves the player back to their last deck spot or clears fall damage after they leave a flying
 * ship. Thresholds come from ShipDeckGuardRules.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaSaveCalm
    {
        /// <summary>
        /// Marks counts save signals, and Hooked counts methods that were actually patched.
        /// </summary>
        internal static int Marks;
        internal static int Steps;
        internal static int Hooked;
        /// <summary>
        /// Starts at -100, so Active is false until the first mark because the elapsed time is far
        /// beyond the 3 s window.
        /// </summary>
        private static float s_mark = -100f;

        internal static bool Active
        {
            get { return ShipDeckGuardRules.CalmActive(Time.time - s_mark); }
        }

        internal static void Mark(string why)
        {
            // Each mark restarts the window, so saves that follow one another extend it.
            s_mark = Time.time;
            Marks++;
            MagiaLog.Throttled("statek.zapis", "Statek (0.40.603"
                + "): sygnał zapisu (" + why + ") – lot trzyma wysokość przez 3 s"
                + ", strażnik pokładu czuwa", 5f, LogLevel.Info);
        }

        private static void PreSave()
        {
            // Exceptions are caught here, so the patched save method still runs.
            try { Mark("zapis"); }
            catch (Exception e) { MagiaLog.Site("MagiaSaveCalm.PreSave", e); }
        }

        internal static void Apply(HarmonyLib.Harmony h)
        {
            HarmonyMethod pre =
                new HarmonyMethod(AccessTools.Method(typeof(MagiaSaveCalm), "PreSave"));
            // Each target is tried on its own: a missing method is skipped and a failed patch is
            // logged, while the other targets still get the prefix.
            Try(h, typeof(Game), "RPC_SavePlayerProfile", pre);
            Try(h, typeof(Game), "SavePlayerProfile", pre);
            Try(h, typeof(ZNet), "RPC_Save", pre);
            Try(h, typeof(ZNet), "SaveOtherPlayerProfiles", pre);
            Try(h, typeof(Minimap), "SaveMapData", pre);
            // The deck guard is created here, whatever number of patches succeeded.
            MagiaShipDeckGuard.Ensure();
            MagiaRunicznaPlugin.Log?.LogInfo("Statek (0.40.603"
                + "): strażnik pokładu i spokojny lot przy zapisie – podpięte łatki zapisu: "
                + Hooked);
        }

        private static void Try(HarmonyLib.Harmony h, Type t, string name, HarmonyMethod pre)
        {
            try
            {
                MethodInfo m = AccessTools.Method(t, name);
                // A name that does not exist on the type gives null and is skipped without being
                // counted.
                if (m == null) return;
                h.Patch(m, prefix: pre);
                Hooked++;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSaveCalm.Try#" + name, e); }
        }
    }

    internal sealed class MagiaShipDeckGuard : MonoBehaviour
    {
        internal static int Restores;
        internal static int Jumps;
        internal static int NoFallFrames;

        private static MagiaShipDeckGuard s_inst;

        internal static void Ensure()
        {
            // At most one instance, and none in headless runs; DontDestroyOnLoad keeps it across
            // scene changes.
            if (s_inst != null || MagiaSmokeTest.Headless) return;
            GameObject go = new GameObject("MagiaShipDeckGuard");
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_inst = go.AddComponent<MagiaShipDeckGuard>();
        }

        internal static bool Running { get { return s_inst != null; } }

        private Ship _ship;
        /// <summary>
        /// _local is the player's last standing spot in ship space, so it follows the ship as it
        /// moves and turns.
        /// </summary>
        private Vector3 _local;
        /// <summary>
        /// _prevShip and _shipVel predict where the ship should be next frame, and _have stays
        /// false until the current ship has one sample.
        /// </summary>
        private Vector3 _prevShip;
        private Vector3 _shipVel;
        private bool _flying;
        /// <summary>
        /// _deckAt is when the player last stood on deck and _jumpAt is when the ship last jumped;
        /// both start at -100, so no window is open at first.
        /// </summary>
        private float _deckAt = -100f;
        private float _jumpAt = -100f;
        private bool _have;

        // Kanon lotu w ZDO statku (mr_lot)
        private static bool FlyingShip(Ship s)
        {
            try
            {
                ZNetView nv = s != null ? s.GetComponent<ZNetView>() : null;
                ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                // Only a flag of exactly 1 counts as flying; a missing view or ZDO gives false.
                return z != null && z.GetInt("mr_lot", 0) == 1;
            }
            catch (Exception e) { MagiaLog.Site("MagiaShipDeckGuard.Flying", e); return false; }
        }

        /// <summary>
        /// Field accessor, created on first use in NoFall and then reused.
        /// </summary>
        private static HarmonyLib.AccessTools.FieldRef<Character, float> s_airAlt;

        private void LateUpdate()
        {
            try { Tick(); }
            catch (Exception e) { MagiaLog.Site("MagiaShipDeckGuard.Tick", e); }
        }

        private void Tick()
        {
            float now = Time.time;
            // Przycięcie klatki działa jak sygnał zapisu
            if (Time.unscaledDeltaTime > ShipDeckGuardRules.HitchSeconds)
                MagiaSaveCalm.Mark("przycięcie klatki "
                    + Time.unscaledDeltaTime.ToString("0.0") + " s");
            // A dead, teleporting or absent player clears the tracked ship, so a teleport is never
            // taken for a fall.
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || p.IsTeleporting())
            {
                _ship = null;
                _have = false;
                return;
            }
            if (_ship != null)
            {
                Vector3 sp = _ship.transform.position;
                float dt = Mathf.Max(0.0001f, Time.deltaTime);
                if (_have)
                {
                    // Example: a ship at x=0 moving 10 m/s with dt 0.02 should reach 0.2. If it
                    // reads 1.5, the 1.3 m deviation is over JumpMeters and a jump is recorded.
                    Vector3 pred = _prevShip + _shipVel * dt;
                    if (ShipDeckGuardRules.Jump((sp - pred).magnitude, Time.unscaledDeltaTime))
                    {
                        _jumpAt = now;
                        Jumps++;
                    }
                }
                Rigidbody rb = _ship.GetComponent<Rigidbody>();
                // Rigidbody velocity is preferred; without a body, velocity is the position change
                // over the frame.
                _shipVel = rb != null ? rb.linearVelocity : (sp - _prevShip) / dt;
                _prevShip = sp;
                _have = true;
            }
            Ship local = null;
            try { local = Ship.GetLocalShip(); }
            catch (Exception e) { MagiaLog.Site("MagiaShipDeckGuard.Local", e); }
            bool onDeckNow = local != null && local.IsPlayerInBoat(p);
            bool attached = p.IsAttached();
            if (onDeckNow && (p.IsOnGround() || attached))
            {
                // Gracz stoi na pokładzie albo siedzi: zapamiętujemy jego
                // miejsce względem statku
                if (local != _ship)
                {
                    _ship = local;
                    _have = false;
                }
                // While attached, the last standing spot is kept instead of the sitting position.
                if (!attached)
                    _local = _ship.transform.InverseTransformPoint(p.transform.position);
                _deckAt = now;
                _flying = FlyingShip(_ship);
                return;
            }
            if (_ship == null) return;
            // Still on the same deck and not swimming, for example mid-jump on deck: there is
            // nothing to do.
            if (onDeckNow && local == _ship && !p.IsSwimming()) return;
            float fall = now - _jumpAt;
            // Example: the ship jumped 0.3 s ago and the player was on deck 0.4 s ago but is now
            // off it, so they are restored. If the jump was 1.2 s ago, they are not.
            if (ShipDeckGuardRules.ShouldRestore(!onDeckNow || local != _ship || p.IsSwimming(),
                p.IsDead(), attached, fall, now - _deckAt))
            {
                Restore(p);
                return;
            }
            // After the player leaves a flying ship, fall damage is cleared every frame for up to
            // 5 s. Past 5 s the ship is forgotten whether or not it was flying.
            if (ShipDeckGuardRules.NoFall(_flying, now - _deckAt))
                NoFall(p);
            else if (now - _deckAt > ShipDeckGuardRules.FlightNoFall)
            {
                _ship = null;
                _have = false;
            }
        }

        private void Restore(Player p)
        {
            // The target is the stored deck point in its current world position, raised by 0.15 m.
            Vector3 wp = _ship.transform.TransformPoint(_local) + Vector3.up * 0.15f;
            Rigidbody rb = p.GetComponent<Rigidbody>();
            // Both the transform and the rigidbody position are set, and velocity is matched to
            // the ship's, so the player moves with the deck at once.
            p.transform.position = wp;
            if (rb != null)
            {
                rb.position = wp;
                Rigidbody sb = _ship.GetComponent<Rigidbody>();
                rb.linearVelocity = sb != null ? sb.linearVelocity : Vector3.zero;
            }
            NoFall(p);
            // Resetting _jumpAt closes the jump window, so one ship jump restores at most once;
            // _deckAt is refreshed as if the player had just stood on deck.
            _jumpAt = -100f;
            _deckAt = Time.time;
            Restores++;
            MagiaRunicznaPlugin.Log?.LogInfo("Statek (0.40.603"
                + "): skok statku (zapis/przycięcie) zrzucił mnie z pokładu – wracam na to "
                + "samo miejsce na pokładzie " + _ship.name
                + (_flying ? " (lot)" : ""));
        }

        // Ustawienie m_maxAirAltitude na bieżącą wysokość gracza kasuje
        // obrażenia od upadku (GetFallDamage)
        private static void NoFall(Player p)
        {
            try
            {
                if (s_airAlt == null)
                    s_airAlt = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
                s_airAlt(p) = p.transform.position.y;
                NoFallFrames++;
            }
            catch (Exception e) { MagiaLog.Site("MagiaShipDeckGuard.NoFall", e); }
        }
    }
}
