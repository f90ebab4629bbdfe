/*
 * Caps an amount at 400. Clamp400 limits a value to 0..400, and Room400 returns the space left
 * below 400, never negative (350 gives 50, 420 gives 0).
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    public static class MagiaPoolCaps
    {
        public const float FehuJeraThurisaz = 400f;

        public static float Clamp400(float poured)
        {
            return Mathf.Clamp(poured, 0f, FehuJeraThurisaz);
        }

        public static float Room400(float have)
        {
            return Mathf.Max(0f, FehuJeraThurisaz - have);
        }
    }
}
