/*
 * Works out what fraction of an action a resource pool can pay for, and what is left over; any
 * partial payment empties the pool.
 */
using System;

namespace MagiaRuniczna
{
    public static class MagiaPartialAction
    {
        public static float Scale(float pool, float cost)
        {
            if (pool <= 0.0001f || cost <= 0f) return pool > 0.0001f ? 1f : 0f;
            return pool >= cost - 0.01f ? 1f : pool / cost;
        }

        public static float After(float pool, float cost, float scale)
        {
            return scale < 1f ? 0f : Math.Max(0f, pool - cost);
        }
    }
}
