/*
 * Adds a postfix to EnemyHud.UpdateHuds so that HUD entries for living Algiz familiars stay on
 * screen and show the familiar's own label. The private HUD fields are looked up by reflection
 * once in TryApply. s_ready is set only when m_huds, HudData, m_hoverTimer, m_character and
 * UpdateHuds are all found, while m_gui and m_name are optional and checked before each use. After
 * each UpdateHuds call, every familiar entry has its hover timer reset, its GUI object reactivated
 * if hidden, and its name text replaced by HudLabel.
 */
using System;
using System.Collections;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfAlgiz;

/// <summary>Przywołania pokazują pasek zdrowia i czas życia na stałe.</summary>
internal static class MinionHudPatch
{
    private static System.Reflection.FieldInfo s_huds, s_hoverTimer, s_character, s_gui, s_name;
    private static bool s_ready;

    public static void TryApply(Harmony harmony)
    {
        try
        {
            s_huds = AccessTools.Field(typeof(EnemyHud), "m_huds");
            var hudType = AccessTools.Inner(typeof(EnemyHud), "HudData");
            if (s_huds == null || hudType == null) { RuneOfAlgizPlugin.Log.LogWarning("MinionHudPatch: brak EnemyHud.m_huds / HudData."); return; }
            s_hoverTimer = AccessTools.Field(hudType, "m_hoverTimer");
            s_character = AccessTools.Field(hudType, "m_character");
            s_gui = AccessTools.Field(hudType, "m_gui");
            s_name = AccessTools.Field(hudType, "m_name");
            if (s_hoverTimer == null || s_character == null) { RuneOfAlgizPlugin.Log.LogWarning("MinionHudPatch: brak pól HudData."); return; }
            var target = AccessTools.Method(typeof(EnemyHud), "UpdateHuds");
            if (target == null) { RuneOfAlgizPlugin.Log.LogWarning("MinionHudPatch: brak EnemyHud.UpdateHuds."); return; }
            harmony.Patch(target, postfix: new HarmonyMethod(typeof(MinionHudPatch), nameof(PostfixUpdateHuds)));
            s_ready = true;
            RuneOfAlgizPlugin.Log.LogInfo("Patch HUD przywołań (czas życia) aktywny.");
        }
        catch (Exception ex) { RuneOfAlgizPlugin.Log.LogWarning($"Patch HUD przywołań pominięty: {ex.Message}"); }
    }

    private static void PostfixUpdateHuds(EnemyHud __instance)
    {
        if (!s_ready || __instance == null) return;
        try
        {
            // Read as a non-generic IDictionary, so the private HudData type is never referenced
            // directly.
            if (!(s_huds.GetValue(__instance) is IDictionary map)) return;
            foreach (DictionaryEntry kv in map)
            {
                var hd = kv.Value;
                if (hd == null) continue;
                var ch = s_character.GetValue(hd) as Character;
                if (ch == null) continue;
                var fam = ch.GetComponent<AlgizFamiliar>();
                if (fam == null || !fam.IsAlive) continue;
                s_hoverTimer.SetValue(hd, 0f);                 // nie zdąży wygasnąć (patch po UpdateHuds)
                // Reactivates a GUI object that is hidden.
                if (s_gui != null && s_gui.GetValue(hd) is GameObject g && g != null && !g.activeSelf) g.SetActive(true);
                if (s_name != null && s_name.GetValue(hd) is TMPro.TextMeshProUGUI nameText && nameText != null)
                {
                    var lbl = fam.HudLabel();
                    // Compared first so the text is not reassigned on every call when it is
                    // already correct.
                    if (nameText.text != lbl) nameText.text = lbl;
                }
            }
        }
        catch (Exception e) { MagiaLog.Throttled(RuneOfAlgizPlugin.Log, "dance.minionhud", $"MinionHudPatch tick: {e.Message}", 30f, BepInEx.Logging.LogLevel.Warning); }
    }
}
