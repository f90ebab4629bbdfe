/*
 * Sphere casts into a reused hit buffer and sorts the valid entries by distance. When a cast fills
 * the buffer the results may be incomplete, so the buffer doubles and the cast repeats, up to 256
 * entries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    internal sealed class MagiaProjectileQuery
    {
        // Stały bufor cast, sortowany po odległości; rozrasta się przy
        // przepełnieniu.
        internal RaycastHit[] Hits { get { return _hits; } }

        /// <summary>
        /// Returns the count of valid entries at the start of Hits. Filling the buffer exactly
        /// triggers a retry (64 → 128 → 256), and a full 256-entry result returns -1.
        /// </summary>
        internal int Cast(Vector3 origin, float radius, Vector3 direction,
            float distance, int mask)
        {
            while (true)
            {
                int n = Physics.SphereCastNonAlloc(origin, radius, direction,
                    _hits, distance, mask, QueryTriggerInteraction.Ignore);
                if (n < _hits.Length)
                {
                    Array.Sort(_hits, 0, n, Sorter);
                    return n;
                }
                if (_hits.Length >= 256)
                {
                    return -1;
                }
                _hits = new RaycastHit[_hits.Length * 2];
            }
        }

        private RaycastHit[] _hits = new RaycastHit[64];

        private static readonly Order Sorter = new Order();

        private sealed class Order : IComparer<RaycastHit>
        {
            public int Compare(RaycastHit a, RaycastHit b)
            {
                return a.distance.CompareTo(b.distance);
            }
        }
    }
}
