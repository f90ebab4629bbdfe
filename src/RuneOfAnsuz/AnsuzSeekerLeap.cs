/*
 * Aims a leap while the left button is held and requests it on release. Tick runs each frame with
 * the current and previous button state: while held, it calls Aim, which casts from the camera for
 * a landable spot within range; it then shows a ring there and pays the cost once per hold. On
 * release after a paid hold, it passes the target to AnsuzExtraForm.RequestLeap. Aim checks each
 * candidate with AnsuzSeekerPath, which rebuilds a gravity arc to the spot and sweeps the player's
 * capsule along it. Cancel clears the hold, ring and pending flow action whenever aiming stops.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace RuneOfAnsuz
{
    // Skok: celownik pokazuje, gdzie wylądujemy, zanim ruch zostanie wykonany.
    internal static class AnsuzSeekerLeap
    {
        /// <summary>
        /// Target ring, created on the first held frame and disposed in Cancel.
        /// </summary>
        static RuneOfRaidho.SurfaceRing _ring;
        /// <summary>
        /// _holding means a press was accepted; _ready means the cost for this hold is paid.
        /// </summary>
        static bool _ready, _holding;
        static Vector3 _target, _normal;
        /// <summary>
        /// Hint text Aim leaves for why no target was found; null after success.
        /// </summary>
        static string _reason;
        /// <summary>
        /// Earliest unscaled time for the next hint, so hints appear at most every 0.5 s.
        /// </summary>
        static float _hintAt;
        const string Id = "forma4lewy";

        /// <summary>
        /// Returns true only on a release that follows a paid hold and when RequestLeap accepts;
        /// all other paths return false.
        /// </summary>
        internal static bool Tick(Player p, bool held, bool previous, bool available)
        {
            // Does nothing while the button is up and no hold is in progress.
            if (!held && !_holding) return false;

            if (!available && held && Time.unscaledTime >= _hintAt)
            {
                _hintAt = Time.unscaledTime + 0.5f;
                MagiaRuniczna.MagiaHintHud.Set("Ansuz.skok", "Skok: trwa odnowienie", 0.55f);
            }

            // Aim runs last, only when every other condition passes, and refreshes _target and
            // _reason.
            if (!available || p == null || p.IsDead() || p.IsTeleporting()
                || !MagiaRuniczna.MagiaCasterKit.TakesInput(p)
                || (!p.IsOnGround() && !p.IsSwimming()) || !Aim(p, out _target))
            {
                // Aim's reason is shown only when cooldown is not the cause, because cooldown has
                // its own hint above.
                if (held && available && !string.IsNullOrEmpty(_reason)
                    && Time.unscaledTime >= _hintAt)
                {
                    _hintAt = Time.unscaledTime + 0.5f;
                    MagiaRuniczna.MagiaHintHud.Set("Ansuz.skok", _reason, 0.55f);
                }
                Cancel();
                return false;
            }

            // A button already down before the hold began is ignored, so after a Cancel the player
            // must release and press again.
            if (held && !_holding && previous) return false;

            if (held)
            {
                _holding = true;
                if (_ring == null) _ring = new RuneOfRaidho.SurfaceRing("AnsuzSkokCel");
                // Radius 0.6; the ring is brighter and green once paid, dimmer and blue before.
                _ring.ShowSurface(_target, _normal, 0.6f,
                    _ready ? 0.85f : 0.45f, 0.04f,
                    _ready ? new Color(0.65f, 1f, 0.75f) : new Color(0.7f, 0.8f, 1f));
                _ring.Tick();
                // !previous is true only on the press frame. When the flow allows it, prepaid
                // credit is used first; otherwise energy is checked against the cost scaled by
                // Rate and the plain cost is paid.
                if (!_ready && MagiaRuniczna.AnsuzFlowPay.Action(Id, true, !previous, true,
                    AnsuzFormsConfig.LeapCost.Value))
                {
                    if (MagiaRuniczna.AnsuzFlowPay.TakePrepaid()) _ready = true;
                    else if (MagiaRuniczna.MagiaEnergy.Have(p, AnsuzFormsConfig.LeapCost.Value * Mathf.Max(0f,
                        MagiaRuniczna.MagiaEnergy.Rate())))
                    { MagiaRuniczna.MagiaEnergy.Pay(p, AnsuzFormsConfig.LeapCost.Value,
                        MagiaRuniczna.EnergyUse.Cast); _ready = true; }
                }
                if (_ready) MagiaRuniczna.MagiaActionCharge.Show(
                    1f, "Puść LPM: skok", AnsuzFormsConfig.LeapCost.Value, AnsuzFormsConfig.LeapCost.Value);
                return false;
            }

            // On the release frame previous is true, and a paid hold is still required.
            bool execute = _holding && previous && _ready;
            Vector3 target = _target;
            // Cancel runs before the request, so the hold ends whether or not the leap is
            // accepted.
            Cancel();
            return execute && AnsuzExtraForm.RequestLeap(p, target);
        }

        static bool Aim(Player p, out Vector3 target)
        {
            float range = AnsuzFormsConfig.LeapRange.Value;
            // Default reason; it is replaced only when some spot is landable and in range but
            // every candidate is blocked.
            _reason = "Skok: brak miejsca na lądowanie";
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            Vector3 o = cam != null ? cam.position : p.GetEyePoint();
            Vector3 view = cam != null ? cam.forward : p.GetLookDir();
            Vector3 d = view.normalized;
            // Ray length comes from the camera's offset from the player and range − 0.5; zero or
            // less means no aim.
            float length = RuneOfRaidho.RaidhoAimRules.RayLength(
                (o - p.transform.position).sqrMagnitude,
                Vector3.Dot(o - p.transform.position, d), range - 0.5f);
            if (length <= 0f) { target = Vector3.zero; return false; }
            int mask = MagiaRuniczna.MagiaCasterKit.GroundMask;
            // Horizontal look direction used for nudges; looking straight up or down falls back to
            // the player's forward.
            Vector3 flat = d;
            flat.y = 0f;
            if (flat.sqrMagnitude < 1e-4f) flat = p.transform.forward;
            flat.Normalize();
            RaycastHit ground;
            bool found;
            // A direct hit counts if its slope is landable, else TopOver looks for a top beyond a
            // steep face; with no hit, a downward ray from just above the ray's end finds the
            // ground below.
            if (Physics.Raycast(o, d, out RaycastHit first, length, mask, QueryTriggerInteraction.Ignore))
            {
                ground = first;
                found = AnsuzSeekerRules.Landable(first.normal.y)
                    || TopOver(first.point, flat, mask, out ground);
            }
            else found = Physics.Raycast(o + d * length + Vector3.up * 0.2f,
                Vector3.down, out ground, range + 0.5f, mask, QueryTriggerInteraction.Ignore);
            target = Vector3.zero;
            if (!found) return false;

            // Capsule radius, used to lift the destination above the surface.
            float radius = AnsuzSeekerPath.Radius(p);
            bool reliefFound = false;
            // Each nudge shifts the spot along flat and re-probes from 2.5 m above, while nudge 0
            // reuses the original hit; the first candidate that is landable, in range and passes
            // Clear wins.
            foreach (float nudge in AnsuzSeekerRules.Nudges)
            {
                RaycastHit write = ground;
                if (nudge != 0f && !Physics.Raycast(ground.point + flat * nudge + Vector3.up * 2.5f,
                        Vector3.down, out write, 5f, mask, QueryTriggerInteraction.Ignore)) continue;
                if (!AnsuzSeekerRules.Landable(write.normal.y)) continue;
                Vector3 destination = write.point + Vector3.up * AnsuzSeekerRules.Lift(write.normal.y, radius);
                Vector3 delta = destination - p.transform.position;
                if (!AnsuzSeekerRules.Target(delta.x, delta.y, delta.z, range)) continue;
                reliefFound = true;
                // Flight time from distance, height change and gravity drives the arc that Clear
                // checks.
                float duration = AnsuzSeekerRules.FlightTime(delta.magnitude,
                    delta.y, Physics.gravity.y);
                if (!AnsuzSeekerPath.Clear(p, destination, duration, write.collider)) continue;
                _normal = write.normal;
                target = destination;
                _reason = null;
                return true;
            }
            if (reliefFound) _reason = "Skok: przeszkoda na torze lub przy lądowaniu";
            return false;
        }

        /// <summary>
        /// Probes 0.35, 0.8 and 1.4 m past the hit, each from 3 m up over 6 m down; the first
        /// landable surface wins, so aiming at a wall can land on its top.
        /// </summary>
        static bool TopOver(Vector3 point, Vector3 flat, int mask, out RaycastHit top)
        {
            top = default(RaycastHit);
            foreach (float over in new[] { 0.35f, 0.8f, 1.4f })
                if (Physics.Raycast(point + flat * over + Vector3.up * 3f,
                        Vector3.down, out top, 6f, mask, QueryTriggerInteraction.Ignore)
                    && AnsuzSeekerRules.Landable(top.normal.y)) return true;
            return false;
        }

        internal static void Cancel()
        {
            // The flow action is cancelled only if a hold had been accepted.
            if (_holding) MagiaRuniczna.AnsuzFlowPay.CancelAction(Id);
            _holding = false;
            _ready = false;
            if (_ring != null) { _ring.Dispose(); _ring = null; }
        }
    }

    /// <summary>
    /// Capsule tests for the leap; the 32-entry buffers are shared by every call, and a full buffer
    /// counts as blocked or not clear, since further hits are unseen.
    /// </summary>
    internal static class AnsuzSeekerPath
    {
        static readonly RaycastHit[] Hits = new RaycastHit[32];
        static readonly Collider[] Overlaps = new Collider[32];

        /// <summary>
        /// Works only with a vertical capsule (direction 1); for example, height 1.8, radius 0.4
        /// and scale 1 give cast radius 0.38 and sphere centres 0.5 m above and below a centre
        /// raised 0.025 m.
        /// </summary>
        static bool Shape(Player p, out Vector3 low, out Vector3 high, out float radius)
        {
            low = high = Vector3.zero;
            radius = 0f;
            CapsuleCollider c = p != null ? p.GetComponent<CapsuleCollider>() : null;
            if (c == null || c.direction != 1) return false;
            Vector3 s = c.transform.lossyScale;
            float r = c.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
            // Kapsuła o drobny margines cieńsza od kolizji gracza.
            radius = Mathf.Max(0.05f, r - 0.02f);
            // Half the distance between the capsule's sphere centres: height/2 − radius, never
            // below zero.
            float half = Mathf.Max(0f, c.height * Mathf.Abs(s.y) * 0.5f - r);
            Vector3 center = c.transform.TransformPoint(c.center) + Vector3.up * 0.025f;
            low = center - Vector3.up * half;
            high = center + Vector3.up * half;
            return true;
        }

        static bool Other(Player p, Collider c)
        {
            return c != null && !c.transform.IsChildOf(p.transform);
        }

        internal static bool Blocked(Player p, Vector3 offset, Vector3 step)
        {
            return Blocked(p, offset, step, null);
        }

        internal static bool Blocked(Player p, Vector3 offset, Vector3 step, Collider landing)
        {
            // Without a vertical capsule the path counts as blocked, while a near-zero step is
            // free.
            if (!Shape(p, out Vector3 low, out Vector3 high, out float radius)) return true;
            if (step.sqrMagnitude < 1e-6f) return false;
            radius = AnsuzSeekerRules.PathRadius(radius);
            int n = Physics.CapsuleCastNonAlloc(low + offset, high + offset, radius,
                step.normalized, Hits, step.magnitude, MagiaRuniczna.MagiaCasterKit.GroundMask,
                QueryTriggerInteraction.Ignore);
            if (n >= Hits.Length) return true;
            for (int i = 0; i < n; i++)
            {
                RaycastHit hit = Hits[i];
                if (!Other(p, hit.collider)) continue;
                // Hits reported as overlapping at the start and hits on the landing collider do
                // not block.
                if (AnsuzSeekerRules.StartOverlap(hit.distance)) continue;
                if (landing != null && hit.collider == landing) continue;
                return true;
            }
            return false;
        }

        internal static float Radius(Player p)
        {
            // Falls back to 0.4 when the player has no vertical capsule.
            return Shape(p, out _, out _, out float radius) ? radius : 0.4f;
        }

        internal static bool Clear(Player p, Vector3 target, float duration)
        {
            return Clear(p, target, duration, null);
        }

        internal static bool Clear(Player p, Vector3 target, float duration, Collider landing)
        {
            // First the capsule must fit at the destination, touching nothing but the landing
            // collider.
            if (!Shape(p, out Vector3 low, out Vector3 high, out float radius)) return false;
            Vector3 offset = target - p.transform.position;
            int n = Physics.OverlapCapsuleNonAlloc(low + offset, high + offset,
                AnsuzSeekerRules.PathRadius(radius), Overlaps,
                MagiaRuniczna.MagiaCasterKit.GroundMask, QueryTriggerInteraction.Ignore);
            if (n >= Overlaps.Length) return false;
            for (int i = 0; i < n; i++)
                if (Other(p, Overlaps[i]) && Overlaps[i] != landing) return false;

            // Initial velocity makes the position after duration equal offset, since initial·T +
            // ½gT² = offset; with T = 1 and a flat 5 m offset, it is 5 m/s forward plus 4.905 m/s
            // up.
            Vector3 initial = offset / duration - Physics.gravity * (duration * 0.5f);
            Vector3 previous = Vector3.zero;
            // Samples the arc at 16 points and sweeps between neighbours; the first segment,
            // leaving the start, is not swept.
            for (int i = 1; i <= 16; i++)
            {
                float t = duration * i / 16f;
                Vector3 next = initial * t + Physics.gravity * (0.5f * t * t);
                if (i > 1 && Blocked(p, previous, next - previous, landing)) return false;
                previous = next;
            }
            return true;
        }
    }
}
