/*
 * Destroys the object once the end time stored on its network object has passed, checking only on
 * the owning client, first 0.5 to 2 seconds after Awake and then every 2 seconds.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Niszczy obiekt po upływie czasu zapisanego pod kluczem <c>mr_odyn_end</c>.</summary>
    internal sealed class MagiaOdynTimed : MonoBehaviour
    {
        private ZNetView _nv;
        private float _at;

        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            _at = Time.time + UnityEngine.Random.Range(0.5f, 2f);
        }

        private void Update()
        {
            if (Time.time < _at) return;
            // Rescheduling before the try means a check that throws still waits 2 seconds before
            // retrying.
            _at = Time.time + 2f;
            try
            {
                // Non-owners and invalid views skip the check but keep polling, so they take over
                // if they become owner.
                if (_nv == null || !_nv.IsValid() || !_nv.IsOwner()) return;
                long end = _nv.GetZDO().GetLong("mr_odyn_end", 0L);
                double now = CircleLifetime.NowMs();
                if (MagiaOdynRules.TimedOver(end, (long)now))
                    MagiaOwn.Destroy(gameObject);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaOdynTimed.Update", ex);
            }
        }
    }
}
