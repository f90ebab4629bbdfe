using System;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// MagiaTextEntry — zgłasza grze, że trwa wpisywanie tekstu w polu IMGUI moda.
    ///
    /// Mark(nazwa) zapamiętuje klatkę, w której kontrolka o tej nazwie ma fokus;
    /// postfix na TextInput.IsVisible zwraca wtedy true, więc Valheim traktuje
    /// to pole jak własne okno wpisywania tekstu.
    internal static class MagiaTextEntry
    {
        /// <summary>
        /// Starts far enough back that Active is false before the first Mark.
        /// </summary>
        private static int s_frame = -10;

        /// Aktywne w klatce ostatniego Mark i w klatce następnej.
        internal static bool Active => Time.frameCount - s_frame <= 1;

        internal static void Mark(string controlName)
        {
            // Only records focus; a control that is not focused leaves the last frame as it was,
            // so activity fades after one frame.
            try { if (GUI.GetNameOfFocusedControl() == controlName) s_frame = Time.frameCount; }
            catch (Exception ex) { MagiaLog.Site("MagiaTextEntry.Mark", ex); }
        }

        /// Postfix na TextInput.IsVisible: przy aktywnym wpisie wynik zmienia się na true.
        internal static void Apply(Harmony h)
        {
            try { h.Patch(AccessTools.Method(typeof(TextInput), nameof(TextInput.IsVisible)), postfix: new HarmonyMethod(typeof(MagiaTextEntry), nameof(Postfix))); }
            catch (Exception ex) { MagiaLog.Site("MagiaTextEntry.Apply", ex); }
        }

        /// <summary>
        /// Only turns false into true; a real text input that is already visible is never hidden.
        /// </summary>
        private static void Postfix(ref bool __result) { if (!__result && Active) __result = true; }

        /// TEST: wymusza stan wpisu jako aktywny/(off).
        internal static void TestSet(bool on) => s_frame = on ? Time.frameCount : -10;
    }
}
