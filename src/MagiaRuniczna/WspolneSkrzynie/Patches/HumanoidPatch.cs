/*
 * Adds a HumanoidExtend component to every Humanoid right after its Awake runs, through a Harmony
 * postfix.
 */
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna.WspolneSkrzynie.Patches
{
    [HarmonyPatch]
    public static class HumanoidPatch
    {
        [HarmonyPatch(typeof(Humanoid), "Awake")]
        [HarmonyPostfix]
        public static void HumanoidAwakePatch(Humanoid __instance)
        {
            __instance.gameObject.AddComponent<HumanoidExtend>();
        }
    }
}
