/*
 * Moves the local player in a straight line or along a route of vertices by taking over the
 * character's motion step. Apply patches Character.UpdateMotion so that, while Local holds a
 * flight for the local player, MotionPrefix calls Advance and skips the game's own movement for
 * that step. Begin checks CanStart, attaches the component, saves the rigidbody's gravity,
 * interpolation and collision mode, and publishes the flight in Local. Each step then sets a
 * velocity that covers only the capsule-cast clear distance. Stop, OnDisable and OnDestroy all
 * pass through Restore, which puts the saved rigidbody settings back once.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace RuneOfRaidho
{
    internal sealed class RaidhoFlight : MonoBehaviour
    {
        /// <summary>
        /// Shared non-alloc buffers for all casts. A result count equal to the buffer size means
        /// results may have been dropped, so callers treat it as blocked.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];
        private static readonly Collider[] Overlaps = new Collider[32];
        /// <summary>
        /// The single active flight. Begin sets it, only that same flight's Restore clears it, and
        /// CanStart checks it so a second flight cannot start.
        /// </summary>
        internal static RaidhoFlight Local;
        /// <summary>
        /// Set only after the patch is in place; CanStart refuses every flight until then.
        /// </summary>
        internal static bool MotionHooked;

        private Player _player;
        private Rigidbody _body;
        private Vector3 _target;
        private float _speed;
        private float _expires;
        // Trasa lotu: jeżeli ustawiona, silnik idzie po niej wierzchołek za wierzchołkiem.
        // Bez niej - jeden odcinek do _target.
        private Vector3[] _route;
        private int _routeAt;
        /// <summary>
        /// Set when the last route step was shortened by an obstacle; the next AdvanceRoute call
        /// then stops the flight.
        /// </summary>
        private bool _routeBlocked;
        private bool _gravity;
        /// <summary>
        /// Guards Restore so the saved rigidbody settings are written back once, even though Stop,
        /// OnDisable and OnDestroy all call it.
        /// </summary>
        private bool _started;
        private RigidbodyInterpolation _interpolation;
        private CollisionDetectionMode _collisionMode;
        /// <summary>
        /// Gap kept between the capsule and anything it hits; also the divisor that slows the final
        /// approach in Advance and AdvanceRoute.
        /// </summary>
        private const float Skin = 0.08f;

        private static int Mask
        {
            // Blocking layers plus character layers, so other characters stop a flight; the
            // caster's own colliders are filtered out later by Foreign.
            get { return RaidhoBlink.Mask() | LayerMask.GetMask("character", "character_net", "character_ghost"); }
        }

        // Jedno miejsce pisania prędkości gracza. To patch na Character.UpdateMotion, bo Humanoid
        // ustawia rigidbody.velocity w Jump, UpdateWalking i UpdateRun z własnych lokalnych vektorów.
        internal static void Apply(Harmony harmony)
        {
            var method = AccessTools.Method(typeof(Character), "UpdateMotion");
            if (method == null)
            {
                // Bez tego patcha Raidho nie może poprawnie wyłączyć silnika fizyki.
                throw new InvalidOperationException("Raidho: brak sterowania ruchem postaci.");
            }

            harmony.Patch(method, new HarmonyMethod(typeof(RaidhoFlight).GetMethod("MotionPrefix", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Static)));
            MotionHooked = true;
        }

        private static bool MotionPrefix(Character __instance, float dt)
        {
            // Any character other than the local player who owns the active flight runs the game's
            // normal motion.
            if (Local == null || __instance != Player.m_localPlayer || __instance != Local._player)
                return true;
            Local.Advance(dt);
            return false; // silnik gry ruchu fizycznego nie tyka postaci przez ten krok
        }

        internal static bool CanStart(Player p, Vector3 target)
        {
            if (!MotionHooked || p == null || p != Player.m_localPlayer || p.IsDead() || p.IsTeleporting() ||
                p.IsAttached() || RuneOfAnsuz.AnsuzFlight.LocalFlying || RuneOfAnsuz.AnsuzDrake.LocalOn ||
                RuneOfAnsuz.AnsuzWolf.LocalOn || RuneOfAnsuz.AnsuzSerpent.LocalOn ||
                RuneOfAnsuz.AnsuzExtraForm.LocalOn || p.GetComponent<Rigidbody>() == null ||
                p.GetComponent<Rigidbody>().isKinematic || Local != null ||
                !MagiaRuniczna.MagiaBiomeRules.Finite(target.x) || !MagiaRuniczna.MagiaBiomeRules.Finite(target.y) ||
                !MagiaRuniczna.MagiaBiomeRules.Finite(target.z))
                return false;
            // The squared distance must be from 0.25 to 10000, so the target lies 0.5 m to 100 m
            // away.
            float d2 = (target - p.GetComponent<Rigidbody>().position).sqrMagnitude;
            return d2 >= 0.25f && d2 <= 10000f;
        }

        private static bool Foreign(Player p, Collider c)
        {
            // Colliders in the caster's own hierarchy are ignored so the capsule never blocks on
            // itself; null colliders do not block either.
            return c != null && !c.transform.IsChildOf(p.transform);
        }

        internal static float ClearDistance(Player p, Vector3 from, Vector3 direction, float distance)
        {
            // Capsule from 0.4 m to 1.5 m above the feet with radius 0.32 m. The cast reaches Skin
            // further than asked so a hit just past the step still shortens it.
            int n = Physics.CapsuleCastNonAlloc(from + Vector3.up * 0.4f, from + Vector3.up * 1.5f, 0.32f,
                direction, Hits, distance + Skin, Mask, QueryTriggerInteraction.Ignore);
            if (n >= Hits.Length)
                return 0f;
            float r = distance;
            for (int i = 0; i < n; i++)
            {
                if (Foreign(p, Hits[i].collider))
                    r = Mathf.Min(r, Mathf.Max(0f, Hits[i].distance - Skin));
            }
            return r;
        }

        internal static bool TryDestination(Player p, Vector3 direction, float range, out Vector3 target, bool aimed = false)
        {
            var body = p.GetComponent<Rigidbody>();
            Vector3 from = body.position;
            target = from;
            if (!MagiaRuniczna.MagiaBiomeRules.Finite(direction.x) || !MagiaRuniczna.MagiaBiomeRules.Finite(direction.y) ||
                !MagiaRuniczna.MagiaBiomeRules.Finite(direction.z) || direction.sqrMagnitude < 0.01f)
                return false;
            // A non-finite range becomes 0 and then fails the 0.5 m check below; other values are
            // clamped to 0–100 m.
            range = RaidhoFlightRules.Setting(range, 0f, 0f, 100f);
            // Aimed casts keep the exact direction; otherwise LaunchDirection flattens shallow
            // downward aim on the ground.
            direction = aimed ? direction.normalized : LaunchDirection(p, from, direction.normalized);

            float d = ClearDistance(p, from, direction, range);
            if (d < 0.5f)
                return false;
            target = from + direction * d;

            // Finalne miejsce ma własne sprawdzenie kapsułą.
            int n = Physics.OverlapCapsuleNonAlloc(target + Vector3.up * 0.4f, target + Vector3.up * 1.5f, 0.32f,
                Overlaps, Mask, QueryTriggerInteraction.Ignore);
            if (n >= Overlaps.Length)
                return false;
            for (int i = 0; i < n; i++)
            {
                if (Foreign(p, Overlaps[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Same overlap test as at the end of TryDestination, for any point the caller supplies.
        /// </summary>
        internal static bool ClearAt(Player p, Vector3 point)
        {
            int n = Physics.OverlapCapsuleNonAlloc(point + Vector3.up * 0.4f, point + Vector3.up * 1.5f, 0.32f, Overlaps, Mask, QueryTriggerInteraction.Ignore);
            if (n >= Overlaps.Length) return false;
            for (int i = 0; i < n; i++) if (Foreign(p, Overlaps[i])) return false;
            return true;
        }

        internal static Vector3 LaunchDirection(Player p, Vector3 from, Vector3 direction)
        {
            // Płytkie celowanie w dół na ziemi jest spłaszczane wzdłuż podłoża.
            if (p.IsOnGround() && direction.y < 0f && direction.y > -0.5f)
            {
                direction.y = 0f;
                RaycastHit down;
                // The ray starts 0.5 m above the feet and reaches 0.5 m below them. Slopes whose
                // normal has y under 0.5 keep the flat direction. Example: aim (0.8, −0.3, 0)
                // becomes (0.8, 0, 0), then follows the ground slope and is renormalized.
                if (Physics.Raycast(from + Vector3.up * 0.5f, new Vector3(0f, -1f, 0f), out down, 1f, RaidhoBlink.Mask(), QueryTriggerInteraction.Ignore) &&
                    down.normal.y >= 0.5f)
                    direction = Vector3.ProjectOnPlane(direction, down.normal);
            }
            return direction.normalized;
        }

        internal static RaidhoFlight Begin(Player p, Vector3 target, float speed, Vector3[] route = null)
        {
            if (!CanStart(p, target))
                return null;
            var flight = p.gameObject.AddComponent<RaidhoFlight>();
            flight._player = p;
            flight._body = p.GetComponent<Rigidbody>();
            flight._target = target;
            // A route needs at least two vertices. Vertex 0 is treated as the start, so the first
            // goal is index 1.
            if (route != null && route.Length > 1) { flight._route = route; flight._routeAt = 1; }
            // Non-finite speed falls back to 20; other values are clamped to 5–40 m/s.
            flight._speed = RaidhoFlightRules.Setting(speed, 20f, 5f, 40f);
            // The time budget is straight distance over speed plus one second. Example: 30 m at 20
            // m/s expires after 2.5 s, after which Valid fails and the flight stops.
            flight._expires = Time.unscaledTime + Vector3.Distance(flight._body.position, target) / flight._speed + 1f;
            flight._gravity = flight._body.useGravity;
            flight._interpolation = flight._body.interpolation;
            flight._collisionMode = flight._body.collisionDetectionMode;
            // The original settings are captured before they are overwritten below, so Restore can
            // put them back.
            flight._started = true;
            Local = flight;
            flight._body.useGravity = false;
            flight._body.interpolation = RigidbodyInterpolation.Interpolate;
            // With gravity off and continuous collision detection on, the velocity set each step
            // moves the body without it dropping or passing through colliders.
            flight._body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            flight._body.linearVelocity = Vector3.zero;
            return flight;
        }

        private void Update()
        {
            // Also checked every frame, so the flight ends even on frames without a motion step.
            if (!Valid()) Stop();
        }

        private bool Valid()
        {
            // FlightValid combines the started flag, whether time remains, the player state and
            // the rune and book checks.
            return _player != null && _body != null && !_body.isKinematic && _player == Player.m_localPlayer &&
                MagiaRuniczna.RaidhoUiFlightRules.FlightValid(_started, Time.unscaledTime < _expires,
                    !_player.IsDead() && !_player.IsTeleporting() && !_player.IsAttached(),
                    RuneCaster.IsRuneEquipped(_player), MagiaRuniczna.MagiaBookAccess.InHandForInput(_player), true);
        }

        // Wywoływane przez jedyny patch ruchu.
        internal void Advance(float dt)
        {
            try
            {
                if (!Valid())
                {
                    Stop();
                    return;
                }
                Vector3 from = _body.position;
                if (_route != null) { AdvanceRoute(from, dt); return; }
                Vector3 delta = _target - from;
                float remaining = delta.magnitude;
                if (remaining < 0.02f || !MagiaRuniczna.MagiaBiomeRules.Finite(dt) || dt <= 0f)
                {
                    Stop();
                    return;
                }
                // The final approach slows to remaining / Skin but never below 0.5 m/s. Example:
                // 0.8 m left gives 10 m/s, so a 20 m/s flight halves its speed there.
                float claimedSpeed = Mathf.Min(_speed, Mathf.Max(0.5f, remaining / Skin));
                float step = RaidhoFlightRules.Step(remaining, claimedSpeed, dt);
                Vector3 direction = delta.normalized;
                float allowed = ClearDistance(_player, from, direction, step);
                // Przeszkoda bliżej niż pięć milimetrów kończy lot.
                if (allowed < 0.005f)
                {
                    Stop();
                    return;
                }
                // The velocity is chosen so one step of length dt covers exactly the cleared
                // distance.
                _body.linearVelocity = direction * (allowed / dt);
            }
            catch (Exception ex)
            {
                // Any exception ends the flight so the rigidbody is not left without gravity.
                MagiaRuniczna.MagiaLog.Site("RaidhoFlight.Advance", ex);
                Stop();
            }
        }

        // Ten sam krok silnika, idący wierzchołek za wierzchołkiem po wszystkich załamaniach.
        private void AdvanceRoute(Vector3 from, float dt)
        {
            // Remaining distance is measured straight to the final vertex, not along the route.
            Vector3 goal = _route[_route.Length - 1];
            float remaining = Vector3.Distance(from, goal);
            // Zablokowana trasa kończy lot.
            if (_routeBlocked || remaining < 0.02f || !MagiaRuniczna.MagiaBiomeRules.Finite(dt) || dt <= 0f)
            { Stop(); return; }
            // Ostatni odcinek zwalnia jak zwykły lot; środkowe odcinki lecą pełną prędkością.
            float allowed = (_routeAt == _route.Length - 1
                ? Mathf.Min(_speed, Mathf.Max(0.5f, remaining / Skin)) : _speed) * Mathf.Min(dt, 0.05f);
            int seg = _routeAt; Vector3 cur = from; Vector3 next;
            // Walks the step budget along the vertices. Example: a 1.0 m budget with 0.6 m to the
            // next vertex lands on it and spends the remaining 0.4 m along the following segment.
            while (seg < _route.Length && allowed > 0f)
            {
                Vector3 diff = _route[seg] - cur;
                float len = diff.magnitude;
                if (len <= allowed) { cur = _route[seg]; allowed -= len; seg++; }
                else { cur += diff.normalized * allowed; allowed = 0f; }
            }
            // Movement is the straight chord from the current position to the walked point, cast
            // once as a whole.
            next = cur - from;
            float step = next.magnitude;
            if (step < 0.001f) { Stop(); return; }
            float ok = ClearDistance(_player, from, next.normalized, step);
            if (ok < 0.005f) { Stop(); return; }
            // A cast shortened by more than 1 mm marks the route blocked, but the body still moves
            // the cleared part this step.
            _routeBlocked = ok + 0.001f < step;
            // Keeps the index on the last vertex when the walk passed the end, so the
            // final-segment slowdown applies.
            _routeAt = Math.Min(seg, _route.Length - 1);
            _body.linearVelocity = next.normalized * (ok / dt);
        }

        internal void Stop()
        {
            Restore();
            // Restore runs first so Local is freed and the body restored before the component goes
            // away.
            Destroy(this);
        }

        private void Restore()
        {
            // Local is cleared even when this flight never started, but only if it still points at
            // this flight.
            if (ReferenceEquals(Local, this)) Local = null;
            if (!_started) return;
            _started = false;
            if (_body != null)
            {
                _body.useGravity = _gravity;
                _body.linearVelocity = Vector3.zero;
                _body.collisionDetectionMode = _collisionMode;
                _body.interpolation = _interpolation;
            }
        }

        private void OnDisable() { Restore(); }
        private void OnDestroy() { Restore(); }
    }
}
