using System;
using HarmonyLib;
using UnityEngine;

namespace RuneOfLaguz
{
    // Pushes the ship it is attached to along its facing for a short while after being armed.
    // The force is duration-normalised (F*dt = push) and applied once per physics step, never per frame.
    public class LaguzPush : MonoBehaviour
    {
        private float _push = 1.1f;
        private float _until;
        private Rigidbody _body;
        private Ship _ship;
        private static System.Reflection.FieldInfo s_sailForce;
        private static bool s_sailLookedUp;
        private static bool s_warned;

        public void Arm(float push)
        {
            // A re-arm after expiry takes the new push outright; one while still active keeps the
            // larger of the two, so overlapping arms never weaken the effect.
            _push = Time.time > _until ? push : Mathf.Max(_push, push);
            // Each arm restarts a 0.4 second window, so repeated arming keeps the component alive.
            _until = Time.time + 0.4f;
            if (_body == null) _body = GetComponent<Rigidbody>();
            if (_ship == null) _ship = GetComponent<Ship>();
        }

        // The ship's own sail contribution this step, and the most the amulet may add on top.
        // -1 when it cannot be read, in which case no force is applied.
        private float ExtraThrust()
        {
            try
            {
                if (_ship == null) return -1f;
                // The reflection lookup runs once per process; a missing field stays null and
                // every later call returns -1 without retrying.
                if (!s_sailLookedUp)
                {
                    s_sailLookedUp = true;
                    s_sailForce = AccessTools.Field(typeof(Ship), "m_sailForce");
                }
                if (s_sailForce == null) return -1f;
                Vector3 fwd = transform.forward;
                float ownThrust = Vector3.Dot((Vector3)s_sailForce.GetValue(_ship), fwd);
                // Rowing at slow speed is rudder-scaled on the ship's side too.
                float own = _ship.GetSpeedSetting() == Ship.Speed.Slow
                    ? _ship.m_backwardForce * (1f - Mathf.Abs(_ship.GetRudderValue())) * Time.fixedDeltaTime
                    : 0f;
                int bits = MagiaRuniczna.MagiaAmuletTravel.SteererBits(_ship);
                float headTilt = (bits & 1) != 0 ? 1.2f : 1f;
                float bowTilt = (bits & 2) != 0 ? 1.2f : 1f;
                float gear = _ship.GetSpeedSetting() == Ship.Speed.Full ? 1f
                           : _ship.GetSpeedSetting() == Ship.Speed.Half ? 0.5f
                           : 0f;
                // The ship's own tailwind effect.
                float wind = EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0f;
                float tailwind = LaguzBoatBudget.TailwindThrust(wind, _ship.m_sailForceFactor, gear);
                return LaguzBoatBudget.MaxExtraThrustFav(ownThrust, own,
                    headTilt, bowTilt, tailwind);
            }
            catch (Exception e)
            {
                // Only the first failure is logged, since this runs every physics step and would
                // otherwise flood the log.
                if (!s_warned) { s_warned = true; MagiaRuniczna.MagiaLog.Site("LaguzPush.ExtraThrust", e); }
                return -1f;
            }
        }

        private void FixedUpdate()
        {
            // The component removes itself once the window ends, so an unarmed push never lingers
            // on the ship.
            if (Time.time > _until) { Destroy(this); return; }
            if (_body == null) return;
            // The broomstick drives a vessel completely: flying speed would bleed into the
            // thrust and the boat would follow the aim into the sea.
            if (MagiaRuniczna.MagiaShipFlight.IsFlying(_ship)) return;
            Vector3 fwd = transform.forward;
            // Flattening the heading keeps a pitched bow from driving the hull up or down; a
            // near-vertical facing is skipped rather than normalised.
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) return;
            float dt = Time.fixedDeltaTime;
            float extra = ExtraThrust();
            // A negative budget means the thrust could not be read, so no force is added, but the
            // upward damping below still runs.
            float clamped = extra < 0f ? 0f : LaguzBoatBudget.ClampPush(_push, dt, extra);
            if (clamped > 0f && dt > 0f)
                _body.AddForce(fwd.normalized * (clamped / dt), ForceMode.Acceleration);

            // Do not let it launch itself into the air.
            Vector3 v = _body.linearVelocity;
            // Each step keeps 55% of vertical speed, so 2 m/s upward becomes 1.1 m/s; downward
            // speed is damped alike.
            v.y *= 0.55f;
            _body.linearVelocity = v;
        }
    }
}
