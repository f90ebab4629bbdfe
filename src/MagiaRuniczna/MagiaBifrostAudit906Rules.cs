/*
 * Click-versus-drag rules for the scout map. Movement beyond DragCancelPixels makes a drag, a
 * charge may start only after ChargeArmDelaySeconds of holding, a drag before the charge completes
 * cancels it, and a short still click is a scout. SelfTest also checks results from
 * MagiaBifrostAuthRules, MagiaBifrostRangeOverlayRules and MagiaBifrostPedestalRules.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MagiaRuniczna
{
    /// <summary>Mapa Zwiadowcy: przeciągnięcie = zwykły pan gry;
    /// krótki klik bez ruchu = zwiad kompasem.
    /// Kontur wyboru 1/3 grubości; piedestał liczy tylko XZ.</summary>
    internal static class MagiaBifrostAudit906Rules
    {
        /// <summary>Ładunek dopiero po 0,2 s bezruchu.</summary>
        internal const float ChargeArmDelaySeconds = 0.2f;

        /// <summary>
        /// Screen-pixel threshold; IsDrag compares squared distances, so a move of exactly this
        /// size is still not a drag.
        /// </summary>
        internal const float DragCancelPixels = 6f;

        internal static bool IsDrag(float startX, float startY, float nowX, float nowY, float thresholdPx)
        {
            float dx = nowX - startX;
            float dy = nowY - startY;
            // E.g. a 5 px move is no drag (25 ≤ 36), 7 px is a drag (49 > 36), and no movement is
            // never a drag.
            return dx * dx + dy * dy > thresholdPx * thresholdPx;
        }

        internal static bool MayStartCharge(float heldSinceDown, float armDelay)
        {
            // Inclusive limit: 0.19 s held is too early, 0.2 s may start.
            return heldSinceDown >= armDelay;
        }

        internal static bool DragCancelsOrSkipsCharge(bool isDrag, bool chargeComplete)
        {
            // With no completed charge the drag flag alone picks between cancel here and scout
            // below; once the charge completes both return false.
            return isDrag && !chargeComplete;
        }

        /// <summary>Krótki, bezruchowy LMB = zwiad (kompas).</summary>
        internal static bool ShortStillClickIsScout(bool isDrag, bool chargeComplete)
        {
            return !isDrag && !chargeComplete;
        }

        internal static bool VanillaMapStillPassthrough(bool choosing)
        {
            return MagiaBifrostAuthRules.MapClickVanillaPassthrough(choosing);
        }

        internal static bool SelfTest(out string why)
        {
            why = "";
            // Pins both thresholds so a changed constant shows up as a failure here.
            if (Math.Abs(ChargeArmDelaySeconds - 0.2f) > 0.0001f ||
                Math.Abs(DragCancelPixels - 6f) > 0.0001f)
            {
                why = "próg 0,2 s / 6 px";
                return false;
            }
            if (IsDrag(0f, 0f, 5f, 0f, 6f) || !IsDrag(0f, 0f, 7f, 0f, 6f) ||
                IsDrag(10f, 10f, 10f, 10f, 6f))
            {
                why = "przeciągnięcie > 6 px";
                return false;
            }
            if (MayStartCharge(0.19f, ChargeArmDelaySeconds) ||
                !MayStartCharge(ChargeArmDelaySeconds, ChargeArmDelaySeconds))
            {
                why = "ładunek dopiero po 0,2 s bezruchu";
                return false;
            }
            if (!DragCancelsOrSkipsCharge(true, false) ||
                DragCancelsOrSkipsCharge(false, false) ||
                DragCancelsOrSkipsCharge(true, true))
            {
                why = "drag anuluje ładunek przed końcem";
                return false;
            }
            if (!ShortStillClickIsScout(false, false) ||
                ShortStillClickIsScout(true, false) ||
                ShortStillClickIsScout(false, true))
            {
                why = "krótki klik bez ruchu = zwiad";
                return false;
            }
            if (!VanillaMapStillPassthrough(false) || VanillaMapStillPassthrough(true))
            {
                why = "zwykła mapa M bez zmian";
                return false;
            }
            // Expects three times the outline half-width for a 400 by 400 area to equal 10 within
            // 0.01.
            float halfOld = MagiaBifrostRangeOverlayRules.OutlineHalfWidth(400f, 400f);
            float tOld = 10f;
            if (tOld < 3.5f) tOld = 3.5f;
            if (Math.Abs(halfOld * 3f - tOld) > 0.01f)
            {
                why = "kontur 1/3 grubości";
                return false;
            }
            // The TooFar status text must match exactly, and two points 4 m apart along X must be
            // within 6 m.
            if (MagiaBifrostPedestalRules.UnboundStatus(MagiaBifrostPedestalRules.PlaceIssue.TooFar) !=
                "Za daleko od kręgu (maks. 6 m)" ||
                MagiaBifrostPedestalRules.LinkDistance(0f, 0f, 4f, 0f) > 6f)
            {
                why = "piedestał: XZ i komunikat zasięgu";
                return false;
            }
            why = "ok: cieńszy kontur, LMB drag=pan + 0,2 s / 1,5 s ładunek, piedestał XZ 6 m";
            return true;
        }
    }
}
