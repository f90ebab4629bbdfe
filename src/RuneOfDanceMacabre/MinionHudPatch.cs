/*
 * Keeps the enemy health bar of each living summon on screen and shows DanceMinion.HudLabel() as
 * its name. TryApply resolves EnemyHud.m_huds and the nested HudData fields by reflection, and
 * only then adds a postfix to EnemyHud.UpdateHuds. After every UpdateHuds call, the postfix walks
 * the HUD dictionary. For each entry whose character carries a live DanceMinion, it rewrites the
 * hover timer, the visibility and the name text. m_hoverTimer and m_character are required, while
 * m_gui and m_name are optional and only skip their own step when absent.
 */
using HarmonyLib;
using MagiaRuniczna;
using System;
using System.Collections;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace RuneOfDanceMacabre
{
    /// <summary>
    /// Czas życia przywołań na pasku wroga:
    /// HudData.m_hoverTimer = 0 co tick UpdateHuds, by pasek nie znikał,
    /// nazwa ustawiana na etykietę z DanceMinion.HudLabel().
    /// Reflection na ukrytych polach — brak pól = patch pominięty z ostrzeżeniem.
    /// </summary>
    internal static class MinionHudPatch
    {
        /// <summary>
        /// Reflection handles cached once by TryApply. s_ready is set only after the patch is
        /// installed, and the postfix does nothing until then.
        /// </summary>
        private static FieldInfo s_huds, s_hoverTimer, s_character, s_gui, s_name;
        private static bool s_ready;

        public static void TryApply(Harmony harmony)
        {
            try
            {
                s_huds = AccessTools.Field(typeof(EnemyHud), "m_huds");
                Type hudType = AccessTools.Inner(typeof(EnemyHud), "HudData");
                // Without the dictionary field or the nested type there is nothing to walk, so the
                // patch is not installed.
                if (s_huds == null || hudType == null)
                {
                    RuneOfDanceMacabrePlugin.Log.LogWarning("MinionHudPatch: brak EnemyHud.m_huds / HudData.");
                    return;
                }
                s_hoverTimer = AccessTools.Field(hudType, "m_hoverTimer");
                s_character = AccessTools.Field(hudType, "m_character");
                s_gui = AccessTools.Field(hudType, "m_gui");
                s_name = AccessTools.Field(hudType, "m_name");
                // m_gui and m_name are not checked here; the postfix handles their null case per
                // entry.
                if (s_hoverTimer == null || s_character == null)
                {
                    RuneOfDanceMacabrePlugin.Log.LogWarning("MinionHudPatch: brak pól HudData.");
                    return;
                }
                MethodInfo target = AccessTools.Method(typeof(EnemyHud), "UpdateHuds");
                if (target == null)
                {
                    RuneOfDanceMacabrePlugin.Log.LogWarning("MinionHudPatch: brak EnemyHud.UpdateHuds.");
                    return;
                }
                harmony.Patch(target,
                    postfix: new HarmonyMethod(typeof(MinionHudPatch), nameof(PostfixUpdateHuds)));
                s_ready = true;
                RuneOfDanceMacabrePlugin.Log.LogInfo("Patch HUD przywołań (czas życia) aktywny.");
            }
            catch (Exception e)
            {
                RuneOfDanceMacabrePlugin.Log.LogWarning("Patch HUD przywołań pominięty: " + e.Message);
            }
        }

        private static void PostfixUpdateHuds(EnemyHud __instance)
        {
            if (!s_ready || __instance == null) { return; }
            try
            {
                // Read as a non-generic IDictionary so the private HudData type never has to be
                // named; entries come out as DictionaryEntry.
                IDictionary huds = s_huds.GetValue(__instance) as IDictionary;
                if (huds == null) { return; }
                foreach (DictionaryEntry entry in huds)
                {
                    object hud = entry.Value;
                    if (hud == null) { continue; }
                    Character ch = s_character.GetValue(hud) as Character;
                    if (ch == null) { continue; }
                    DanceMinion minion = ch.GetComponent<DanceMinion>();
                    // Hosts that are not summons, and summons that died, keep the game's own HUD
                    // behaviour.
                    if (minion == null || !minion.IsAlive) { continue; }

                    // Zeruje licznik hovera, by pasek nie znikał.
                    s_hoverTimer.SetValue(hud, 0f);
                    // Aktywuj nasz HUD gdy coś go ukryło.
                    if (s_gui != null)
                    {
                        GameObject gui = s_gui.GetValue(hud) as GameObject;
                        if (gui != null && !gui.activeSelf) { gui.SetActive(true); }
                    }
                    // Etykieta z DanceMinion.HudLabel().
                    if (s_name != null)
                    {
                        TextMeshProUGUI txt = s_name.GetValue(hud) as TextMeshProUGUI;
                        if (txt != null)
                        {
                            string label = minion.HudLabel();
                            // Text is assigned only when the label differs, not on every
                            // UpdateHuds call.
                            if (txt.text != label) { txt.text = label; }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The whole pass shares one try, so an exception ends the current pass but not
                // later ones. It is reported through MagiaLog.Throttled under the key
                // dance.minionhud at warning level.
                MagiaRuniczna.MagiaLog.Throttled(
                    RuneOfDanceMacabrePlugin.Log, "dance.minionhud",
                    "MinionHudPatch tick: " + e.Message,
                    30f, BepInEx.Logging.LogLevel.Warning);
            }
        }
    }
}
