/*
 * Postfix on ItemData.GetIcon that replaces the returned sprite for two kinds of item. Book items
 * take an icon from the active bind rune when one is set, otherwise from the active book state,
 * both depending on whether the book is equipped. Rune items take the entry of their shared icon
 * array that matches their quality. Any other item, a missing sprite, or an exception leaves the
 * original result.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // Ikona runy w ekwipunku — wg aktualnej jakości:
    // ItemData.GetIcon() używa ItemDrop.ItemData.Shared.m_icons,
    // a ikona zależy od m_quality.
    internal static class RuneIconQualityPatch
    {
        public static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo m = AccessTools.Method(typeof(ItemDrop.ItemData), "GetIcon");
                if (m == null)
                {
                    MagiaRunicznaPlugin.Log.LogWarning("RuneIconQualityPatch: brak ItemData.GetIcon.");
                    return;
                }

                // If GetIcon cannot be found or patching throws, a warning is logged and icons
                // stay as the game returns them.
                harmony.Patch(m, postfix: new HarmonyMethod(typeof(RuneIconQualityPatch),
                    nameof(Postfix)));
                MagiaRunicznaPlugin.Log.LogInfo("RuneIconQualityPatch: ikony L1–L4 wg jakości.");
            }
            catch (Exception e)
            {
                MagiaRunicznaPlugin.Log.LogWarning("RuneIconQualityPatch pominięty: " + e.Message);
            }
        }

        static void Postfix(ItemDrop.ItemData __instance, ref Sprite __result)
        {
            try
            {
                // Książki: ikona dynamiczna wg aktywnego bindu/stanu; podmiana pisze lokalny __result.
                if (MagiaBookItem.IsEnabled && MagiaBookAccess.IsBookItem(__instance))
                {
                    // Aktywny bind > aktywny stan.
                    Sprite bind = MagiaBindrune.Active >= 0
                        ? MagiaBookIcon.ForBind(MagiaBindrune.Active, __instance.m_equipped)
                        : null;
                    Sprite s = bind != null ? bind
                        : MagiaBookIcon.For(MagiaBookState.Active, __instance.m_equipped);
                    // When neither source yields a sprite, execution continues to the rune check
                    // below.
                    if (s != null) { __result = s; return; }
                }
                if (!SharedRuneItemSetup.IsMagiaRune(__instance)) return;

                Sprite[] icons = __instance.m_shared.m_icons;
                if (icons == null || icons.Length == 0) return;

                // Quality 1 maps to index 0; quality 0 is treated as 1 and high values are capped
                // at the last icon. With 4 icons: quality 3 → 2, quality 0 → 0, quality 9 → 3.
                int idx = Mathf.Clamp(Mathf.Max(1, __instance.m_quality) - 1, 0, icons.Length - 1);

                // A null slot keeps the original icon instead of returning null.
                if (icons[idx] != null)
                    __result = icons[idx];
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaRuniczna/RuneIconQualityPatch.Postfix#1", e);
            }
        }
    }
}
