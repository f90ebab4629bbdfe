/*
 * Hides the vanilla food display on the game HUD while keeping the status list visible. Apply
 * disables every food bar image, the base bar, each timer along with its MagiaJeraIkona child, the
 * icons, and the single food icon and text. It then sets the food root's CanvasGroup alpha to zero
 * and stops it taking input. Writes to enabled, active and alpha are guarded by a check of the
 * current state, so repeat calls change nothing once the display is hidden. EnsureHook installs
 * MagiaHudVanillaMute's hooks at most once.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    /// <summary>
    /// 687: wanilijne paski, czasy i ikony jedzenia są zawsze wyciszone (niezależnie od paneli);
    /// lista statusów pozostaje widoczna.
    /// </summary>
    internal static class MagiaHudFoodHide
    {
        private static CanvasGroup s_foodCg;
        private static CanvasGroup s_statusCg;
        private static bool s_hooked;
        private static bool s_logged;

        internal static void Apply(Hud hud)
        {
            // A null HUD is ignored. Each array and each element is null-checked on its own.
            if (hud == null) return;
            if (hud.m_foodBars != null)
            {
                for (int i = 0; i < hud.m_foodBars.Length; i++)
                {
                    Image img = hud.m_foodBars[i];
                    if (img == null) continue;
                    if (img.enabled) img.enabled = false;
                    GameObject go = img.gameObject;
                    if (go != null && go.activeSelf) go.SetActive(false);
                }
            }
            if (hud.m_foodBaseBar != null)
            {
                GameObject bg = hud.m_foodBaseBar.gameObject;
                if (bg != null && bg.activeSelf) bg.SetActive(false);
            }
            if (hud.m_foodTime != null)
            {
                for (int i = 0; i < hud.m_foodTime.Length; i++)
                {
                    TMP_Text txt = hud.m_foodTime[i];
                    if (txt == null) continue;
                    if (txt.enabled) txt.enabled = false;
                    GameObject go = txt.gameObject;
                    if (go != null && go.activeSelf) go.SetActive(false);
                    // The timer's child named MagiaJeraIkona is hidden along with the timer.
                    Transform jera = txt.transform.Find("MagiaJeraIkona");
                    if (jera != null && jera.gameObject.activeSelf) jera.gameObject.SetActive(false);
                }
            }
            if (hud.m_foodIcons != null)
            {
                for (int i = 0; i < hud.m_foodIcons.Length; i++)
                {
                    Image img = hud.m_foodIcons[i];
                    if (img == null) continue;
                    if (img.enabled) img.enabled = false;
                    GameObject go = img.gameObject;
                    if (go != null && go.activeSelf) go.SetActive(false);
                }
            }
            if (hud.m_foodIcon != null)
            {
                if (hud.m_foodIcon.enabled) hud.m_foodIcon.enabled = false;
                GameObject go = hud.m_foodIcon.gameObject;
                if (go != null && go.activeSelf) go.SetActive(false);
            }
            if (hud.m_foodText != null && hud.m_foodText.enabled) hud.m_foodText.enabled = false;
            if (hud.m_foodBarRoot != null)
            {
                // The CanvasGroup is fetched or added on the first call that has a food root, then
                // reused. Unity's == null check lets a destroyed cached group be fetched again.
                if (s_foodCg == null)
                {
                    s_foodCg = hud.m_foodBarRoot.GetComponent<CanvasGroup>()
                               ?? hud.m_foodBarRoot.gameObject.AddComponent<CanvasGroup>();
                }
                // Alpha 0 with raycasts off hides the root's whole subtree without deactivating it
                // and keeps it from catching clicks.
                if (s_foodCg.alpha > 0f) s_foodCg.alpha = 0f;
                s_foodCg.blocksRaycasts = false;
                s_foodCg.interactable = false;
            }
            // The status list is handed to MagiaHudVanillaMute so it stays visible while the food
            // elements are hidden.
            MagiaHudVanillaMute.EnsureStatusListVisible(hud);
            // Logged once. A logging failure goes to MagiaLog.Site and doesn't stop Apply.
            if (!s_logged)
            {
                s_logged = true;
                try
                {
                    MagiaRunicznaPlugin.Log?.LogInfo(
                        "[687-hide] foodBars/foodTime/foodIcon/MagiaJeraIkona always muted (panel-independent)");
                }
                catch (Exception e)
                {
                    MagiaLog.Site("MagiaHudFoodHide.Log", e);
                }
            }
        }

        internal static void EnsureHook(Harmony h)
        {
            if (s_hooked || h == null) return;
            // The flag is set before installing, so a failed install is logged and not retried.
            s_hooked = true;
            try
            {
                MagiaHudVanillaMute.EnsureHooks(h);
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaHudFoodHide.EnsureHook", e);
            }
        }

        /// <summary>
        /// Has no checks and always reports ok.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "ok";
            return true;
        }
    }
}
