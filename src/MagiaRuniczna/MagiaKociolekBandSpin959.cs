/*
 * Spins the cauldron band around world up at 24 degrees per second, but only while the parent
 * ZNetView's ZDO holds 1 under "mr_kot943_stan"; errors are logged each frame, not thrown.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    // Obraca obręcz kociołka, gdy jego stan w ZDO wynosi 1.
    public sealed class MagiaKociolekBandSpin959 : MonoBehaviour
    {
        private void LateUpdate()
        {
            try
            {
                var nv = GetComponentInParent<ZNetView>();
                var z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                if (z == null || z.GetInt("mr_kot943_stan", 0) != 1) return;
                transform.Rotate(Vector3.up, 24f * Time.deltaTime, Space.World);
            }
            catch (Exception e) { MagiaLog.Site("Kociolek959.BandSpin", e); }
        }
    }
}
