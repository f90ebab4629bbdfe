/*
 * Catches clicks on the swatch row even when IMGUI mouse events do not reach it. Press claims a
 * raw left MouseDown. Fallback polls Input once per frame and maps the mouse position through the
 * shared row geometry. Frame numbers from both paths let Diagnose report a click that arrived only
 * through Input.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaRuneColorClick
    {
        /// <summary>
        /// Frame stamps for the last fallback poll, the last IMGUI hit and the last fallback hit.
        /// Negative values mean none yet.
        /// </summary>
        static int s_fbFrame = -1;
        static int s_imFrame = -1000;
        static int s_fbPendingFrame = -1000;

        internal static float GuiY(float screenHeight, float inputY)
        {
            // Input measures Y from the bottom and IMGUI from the top. With a height of 1080,
            // input Y 1 becomes 1079.
            return screenHeight - inputY;
        }

        internal static bool Press(Rect r)
        {
            Event e = Event.current;
            if (e == null || e.type != EventType.MouseDown || e.button != 0 || !r.Contains(e.mousePosition)) return false;
            NoteImgui();
            e.Use();
            return true;
        }

        internal static void NoteImgui()
        {
            s_imFrame = Time.frameCount;
        }

        /// <summary>
        /// Runs at most once per frame, so a second row draw in the same frame returns -1. A hit
        /// records the frame for later diagnosis.
        /// </summary>
        internal static int Fallback(float x, float y, float size, float gap)
        {
            try
            {
                int f = Time.frameCount;
                if (f == s_fbFrame || !Input.GetMouseButtonDown(0)) return -1;
                s_fbFrame = f;
                Vector3 m = Input.mousePosition;
                int n = MagiaRuneColorRow.SwatchAt(x, y, size, gap, m.x, GuiY(Screen.height, m.y));
                if (n >= 0) s_fbPendingFrame = f;
                return n;
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaRuneColorClick.Fallback", ex); }
            return -1;
        }

        /// <summary>
        /// True once more than one frame has passed since the fallback hit and no IMGUI hit was
        /// noted in that frame or the next. For example, (10, 5, 12) is true, (10, 11, 13) is
        /// false, and (10, -1000, 11) is false because it is still too early.
        /// </summary>
        internal static bool ImguiLost(int fallbackFrame, int imguiFrame, int nowFrame)
        {
            return fallbackFrame >= 0 && nowFrame > fallbackFrame + 1 && (imguiFrame < fallbackFrame || imguiFrame > fallbackFrame + 1);
        }

        /// <summary>
        /// Returns the message once per lost click and then clears the pending frame. It returns
        /// null otherwise.
        /// </summary>
        internal static string Diagnose()
        {
            if (!ImguiLost(s_fbPendingFrame, s_imFrame, Time.frameCount)) return null;
            s_fbPendingFrame = -1000;
            return "Księga: kliknięcie w rząd próbek koloru dotarło tylko zapasową drogą (Input) – zdarzenie myszy IMGUI nie doszło do rzędu (zjadł je inny element interfejsu albo inny mod).";
        }
    }
}
