/*
 * Virtual level rules are switched off for exactly the frame in which SmokeRaw was set to true.
 * Clamp and Unlock pass the resulting On flag to VirtualLevelRules.
 */
using UnityEngine;
namespace MagiaRuniczna
{
    internal static class MagiaEnergyLevel
    {
        private static bool s_raw;
        private static int s_rawFrame = -1;
        internal static bool SmokeRaw
        {
            // The flag expires on its own: on any later frame, frameCount no longer matches and
            // the getter returns false.
            get { return s_raw && s_rawFrame == Time.frameCount; }
            set
            {
                s_raw = value;
                if (value) s_rawFrame = Time.frameCount;
            }
        }
        internal static bool On
        {
            get { return !SmokeRaw; }
        }
        internal static int Clamp(int level, int max)
        {
            return VirtualLevelRules.Clamp(level, max, On);
        }
        internal static int Unlock(int level, int max)
        {
            return VirtualLevelRules.Unlock(level, max, On);
        }
    }
}
