/*
 * Answers whether text entry has focus, so that hotkeys can ignore keystrokes, and caches the
 * answer per frame. Compute checks the console, the text input dialog and chat focus first. It
 * then checks the EventSystem's selected object for a focused TMP or legacy InputField on the
 * object itself, its children (inactive ones included) or its parents. An exception in either
 * group is logged, and that group counts as not typing.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    // Czy gracz pisze w polu tekstowym - wtedy globalne skróty nie reagują.
    // Jedno pytanie dla wszystkich stanów: konsola/czat/dowolne InputField UI.
    internal static class MagiaHotkeyGate
    {
        private static int s_frame = -1;
        private static bool s_typing;

        /// <summary>
        /// Computed at most once per frame. Later reads in the same frame return the cached value,
        /// so a focus change made mid-frame shows up in the next frame.
        /// </summary>
        internal static bool Typing
        {
            get
            {
                int f = Time.frameCount;
                if (s_frame == f) return s_typing;
                s_frame = f;
                s_typing = Compute();
                return s_typing;
            }
        }

        private static bool Compute()
        {
            try
            {
                if (Console.IsVisible()) return true;
                if (TextInput.IsVisible()) return true;
                if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            }
            catch (Exception ex) { MagiaLog.Site("HotkeyGate.Vanilla", ex); }
            try
            {
                EventSystem es = EventSystem.current;
                if (es == null) return false;
                GameObject sel = es.currentSelectedGameObject;
                if (sel == null) return false;
                // Sprawdzamy zaznaczony obiekt, jego dzieci i rodziców.
                if (FieldFocused(sel.GetComponent<TMP_InputField>()) || FieldFocused(sel.GetComponent<InputField>())) return true;
                if (FieldFocused(sel.GetComponentInChildren<TMP_InputField>(true)) || FieldFocused(sel.GetComponentInChildren<InputField>(true))) return true;
                if (FieldFocused(sel.GetComponentInParent<TMP_InputField>()) || FieldFocused(sel.GetComponentInParent<InputField>())) return true;
            }
            catch (Exception ex) { MagiaLog.Site("HotkeyGate.Pole", ex); }
            return false;
        }

        /// <summary>
        /// Being selected is not enough: the field must report isFocused.
        /// </summary>
        private static bool FieldFocused(TMP_InputField f) => f != null && f.isFocused;
        private static bool FieldFocused(InputField f) => f != null && f.isFocused;
    }
}
