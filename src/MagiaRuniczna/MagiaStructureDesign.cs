/*
 * Holds the one setting for the dark Pillar and Altar panels, their shared colours and small IMGUI
 * drawing helpers. Bind must run for the setting to be read from the config; before that the style
 * counts as on. EnergyText swaps eitr wording for energy and Y only when the style is on and eitr
 * mode is off.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Jedyny przełącznik i pomocnicze style słupa oraz ołtarza. Wyłączenie przywraca poprzednie
    /// wyglądy okien; mechanika, zużycie i RPC pozostają bez zmian.</summary>
    internal static class MagiaStructureDesign
    {
        private static ConfigEntry<bool> s_on;
        internal static readonly Color Background = new Color(0.055f, 0.06f, 0.07f, 0.99f);
        internal static readonly Color Card = new Color(0.085f, 0.09f, 0.10f, 1f);
        internal static readonly Color Bronze = new Color(0.48f, 0.37f, 0.22f, 1f);
        internal static readonly Color Gold = new Color(0.86f, 0.73f, 0.49f, 1f);

        /// <summary>
        /// Until Bind has run, s_on is null and the style counts as on.
        /// </summary>
        internal static bool On => s_on == null || s_on.Value;
        internal static void Bind(ConfigFile config) =>
            s_on = config.Bind("1 - Grimuar", "BudowleCiemnePaneleV1", true,
                "0.40.486: ciemna oprawa paneli Słupa i Ołtarza, czytelna energia oraz układ dopasowany do ekranu. Lokalny wygląd; wyłączenie przywraca poprzednie panele.");

        internal static string Unit => MagiaEnergy.IsEitr ? "eitru" : "Y";
        internal static string EnergyText(string text)
        {
            // Poza trybem eitru napisy mówią o energii i jednostce Y.
            if (!On || MagiaEnergy.IsEitr || text == null) return text;
            // The order matters: "eitru" must be replaced before "eitr", or it would turn into
            // "energięu". The capitalised "Eitr:" is not matched by the lowercase replacements.
            return text.Replace("Eitr:", "Energia:").Replace("eitru", "Y").Replace("eitr", "energię");
        }

        /// <summary>
        /// Uses the hover texture for the active and focused states too, and replaces any border
        /// and padding the style had before.
        /// </summary>
        internal static void Button(GUIStyle style, Texture2D idle, Texture2D hover)
        {
            style.normal.background = style.onNormal.background = idle;
            style.hover.background = style.onHover.background = hover;
            style.active.background = style.onActive.background = hover;
            style.focused.background = style.onFocused.background = hover;
            style.normal.textColor = style.hover.textColor = style.active.textColor = style.focused.textColor =
                new Color(0.91f, 0.88f, 0.81f);
            style.border = new RectOffset(0, 0, 0, 0);
            style.padding = new RectOffset(10, 10, 5, 5);
            style.wordWrap = true;
        }

        /// <summary>
        /// The fill width is the track width times the value clamped to 0–1, e.g. 200 × 0.4 = 80;
        /// GUI.color is restored so later drawing is not tinted.
        /// </summary>
        internal static void Bar(Rect rect, float value, Texture2D track, Texture2D fill, Color color)
        {
            GUI.DrawTexture(rect, track);
            var old = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width * Mathf.Clamp01(value), rect.height), fill);
            GUI.color = old;
        }
    }
}
