/*
 * Slides a character horizontally for a set distance at a set speed, one frame step at a time.
 * Each step is raised to the ground height where the terrain is higher, and the rigidbody's
 * horizontal velocity is steered the same way. The component removes itself once the distance is
 * used up, or when the character is missing or dead.
 */
using System;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfLaguz;

internal class LaguzRepel : MonoBehaviour
{
    private Vector3 _dir;
    private float _speed = 8f;
    private float _left;

    internal void Arm(Vector3 dir, float meters, float speed)
    {
        _dir = dir; _dir.y = 0f;
        if (_dir.sqrMagnitude < 0.01f) _dir = transform.forward;
        _dir.Normalize();
        // Taking the larger distance means a second hit on a creature that is already sliding
        // never shortens its slide.
        _left = Mathf.Max(_left, meters);
        // The speed is clamped to 6–16 m/s.
        _speed = Mathf.Clamp(speed, 6f, 16f);
    }

    /// <summary>
    /// Keep a horizontal body displacement above the loaded native ground.
    /// </summary>
    internal static Vector3 AboveGround(Vector3 next, float ground)
    {
        // This only raises the point: a point already above the ground keeps its height.
        if (next.y < ground) next.y = ground;
        return next;
    }

    private void Update()
    {
        if (_left <= 0.001f) { Destroy(this); return; }
        var ch = GetComponent<Character>();
        if (ch == null || ch.IsDead())
        {
            Destroy(this);
            return;
        }

        float step = _speed * Time.deltaTime;
        // At speed 8 and 60 fps a step is 0.133 m. The last step moves only what is left.
        if (step > _left) step = _left;

        // clamp the position to ground on every frame
        Vector3 next = transform.position + _dir * step;
        try
        {
            if (ZoneSystem.instance != null)
                next = AboveGround(next, ZoneSystem.instance.GetGroundHeight(next));
        }
        catch (Exception ex) { MagiaLog.Site("RuneOfLaguz/LaguzShove.Update#ground", ex); }
        transform.position = next;
        _left -= step;

        try
        {
            var rb = GetComponent<Rigidbody>();
            if (rb != null)
            {
                // Only overwrite the horizontal axes. Gravity already fills Y.
                var lv = rb.linearVelocity;
                lv.x = _dir.x * _speed;
                lv.z = _dir.z * _speed;
                rb.linearVelocity = lv;
            }
        }
        catch (Exception ex) { MagiaLog.Site("RuneOfLaguz/LaguzShove.Update#1", ex); }
    }
}
