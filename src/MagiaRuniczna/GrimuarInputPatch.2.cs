using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Gdy Grimuar albo inny panel magii jest otwarty, gra nie może przejmować myszy ani wejścia
    /// postaci. Prefix `GameCamera.UpdateMouseCapture` zwalnia kursor, postfix `TakeInput` blokuje
    /// sterowanie, a prefix `Menu.Update` pomija menu, dopóki panel je blokuje. Każdy patch jest
    /// best-effort, żeby zmiana w grze nie wywracała uruchomienia.
    /// </summary>
    internal static class GrimuarInputPatch
    {
        internal static bool CameraPatched { get; private set; }

        public static void Apply(Harmony harmony)
        {
            // Only the camera patch result is kept; the other patches fail silently apart from
            // their warning.
            CameraPatched = TryPatch(harmony, typeof(GameCamera), "UpdateMouseCapture",
                prefix: nameof(PrefixMouseCapture), postfix: null);
            // TakeInput istnieje zarówno w PlayerController, jak i w Player – postfix na obu, żeby
            // otwarty panel blokował całe wejście.
            TryPatch(harmony, typeof(PlayerController), "TakeInput", prefix: null, postfix: nameof(PostfixTakeInput));
            TryPatch(harmony, typeof(Player), "TakeInput", prefix: null, postfix: nameof(PostfixTakeInput));

            // Prefix Menu.Update pomija menu gry, dopóki któryś panel je blokuje.
            TryPatch(harmony, typeof(global::Menu), "Update", prefix: nameof(PrefixMenuUpdate), postfix: null);
        }

        /// <summary>Zwraca true, jeśli patch założony. Niepowodzenie loguje jawnie, żeby diagnostyka
        /// pokazała, czego brakuje w bieżącej wersji gry.</summary>
        private static bool TryPatch(Harmony harmony, System.Type type, string method, string prefix, string postfix)
        {
            try
            {
                // A method missing in this game build returns null here and is logged instead of
                // throwing.
                MethodInfo target = AccessTools.Method(type, method);
                if (target == null)
                {
                    MagiaRunicznaPlugin.Log.LogWarning("Grimuar: brak metody " + type.Name + "." + method + " – pomijam patch.");
                    return false;
                }
                harmony.Patch(target,
                    prefix: prefix == null ? null : new HarmonyMethod(typeof(GrimuarInputPatch), prefix),
                    postfix: postfix == null ? null : new HarmonyMethod(typeof(GrimuarInputPatch), postfix));
                return true;
            }
            catch (System.Exception e)
            {
                // Any Harmony error is caught, so one failed patch never stops the others or
                // plugin startup.
                MagiaRunicznaPlugin.Log.LogWarning("Grimuar: patch " + type.Name + "." + method + " nieudany: " + e.Message);
                return false;
            }
        }

        // Gdy panel jest otwarty, pomijamy całe `UpdateMouseCapture` i wymuszamy wolny kursor.
        // Przy zamkniętych panelach oryginał działa normalnie (true).
        private static bool PrefixMouseCapture()
        {
            // The panel list here must match the one in PostfixTakeInput, or a panel would free
            // the cursor without blocking input, or the reverse.
            if (!GrimuarUI.IsOpen && !MagiaPillarPanel.IsOpen && !MagiaPortalPanel.IsOpen && !MagiaMyCirclesPanel.IsOpen
                && !MagiaRuneStationPanel.IsOpen && !MagiaAltarPanel.IsOpen && !MagiaEnchantPanel.IsOpen
                && !MagiaOdynPanel.IsOpen) return true;
            GrimuarUI.EnsureCursorFree();
            // Returning false skips the game's own cursor capture for this frame.
            return false;
        }

        // Odbiera grze wejście (ruch/atak/interakcja), gdy któryś panel jest otwarty.
        private static void PostfixTakeInput(ref bool __result)
        {
            if (GrimuarUI.IsOpen || MagiaPillarPanel.IsOpen || MagiaPortalPanel.IsOpen || MagiaMyCirclesPanel.IsOpen
                || MagiaRuneStationPanel.IsOpen || MagiaAltarPanel.IsOpen || MagiaEnchantPanel.IsOpen
                || MagiaOdynPanel.IsOpen) __result = false;
        }

        /// <summary>
        /// Pomija Menu.Update, dopóki któryś panel blokuje menu.
        /// </summary>
        private static bool PrefixMenuUpdate()
        {
            // The menu runs only when none of these panels blocks it; MagiaRuneStationPanel is not
            // among them.
            return !GrimuarUI.BlocksMenu && !MagiaPillarPanel.BlocksMenu && !MagiaPortalPanel.BlocksMenu
                && !MagiaMyCirclesPanel.BlocksMenu
                && !MagiaAltarPanel.BlocksMenu && !MagiaEnchantPanel.BlocksMenu && !MagiaOdynPanel.BlocksMenu;
        }
    }
}
