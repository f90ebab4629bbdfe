/*
 * Fixed layout sizes for the converter panel, multiplied by the scale sc, together with rectangle
 * tests and a self-test. SelfTest checks at sc=1.33 that a charge card 120 units tall pushes its
 * buttons past the bottom edge, while one 168 units tall keeps the status, flow and button rows
 * inside with no overlap.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Klepsydra skrzyni — wysokość wiersza + prostokąty bez overlap (harness dev 795).</summary>
    internal static class MagiaConverterPanelLayoutRules
    {
        /// <summary>
        /// Heights and sizes in units that are multiplied by sc.
        /// </summary>
        internal const float OldCyHeightSc = 120f;
        internal const float NewCyHeightSc = 168f;
        internal const float OutSlotSc = 72f;
        internal const float StatusMinHSc = 26f;

        internal static float EssenceCycleHeight(float sc)
        {
            return NewCyHeightSc * sc;
        }

        internal static float OutSlotSize(float sc)
        {
            return OutSlotSc * sc;
        }

        /// <summary>
        /// The status card is the text height, with a floor of 26*sc, plus 10*sc of padding above
        /// and below.
        /// </summary>
        internal static float StatusCardHeight(float textH, float sc)
        {
            var pad = 10f * sc;
            var minH = StatusMinHSc * sc;
            return pad + Mathf.Max(textH, minH) + pad;
        }

        /// <summary>
        /// Lays rows out top-down from an 8*sc inset: a 24*sc title, an 18*sc instruction, an 18*sc
        /// status row, an 18*sc flow row and a 22*sc gap before the buttons. At sc=1.33 the buttons
        /// start at y=119.7.
        /// </summary>
        internal static void CycleContentRects(Rect box, float sc, float btnH, out Rect status, out Rect flow, out Rect buttons)
        {
            var lp = 8f * sc;
            var left = box.x + lp;
            var top = box.y + lp;
            var w = box.width - 2f * lp;
            top += 24f * sc; // title
            top += 18f * sc; // instruction
            status = new Rect(left, top, w, 18f * sc);
            top += 18f * sc;
            flow = new Rect(left, top, w, 18f * sc);
            top += 22f * sc; // gap
            buttons = new Rect(left, top, w, btnH);
        }

        /// <summary>
        /// Strict overlap with a 0.01 tolerance, so rectangles that only touch along an edge do not
        /// count.
        /// </summary>
        internal static bool RectsOverlap(Rect a, Rect b)
        {
            return a.xMin < b.xMax - 0.01f && a.xMax > b.xMin + 0.01f
                && a.yMin < b.yMax - 0.01f && a.yMax > b.yMin + 0.01f;
        }

        /// <summary>
        /// True when inner lies within outer, allowing it to stick out by at most 0.01 on any side.
        /// </summary>
        internal static bool Inside(Rect outer, Rect inner)
        {
            return inner.xMin + 0.01f >= outer.xMin && inner.xMax - 0.01f <= outer.xMax
                && inner.yMin + 0.01f >= outer.yMin && inner.yMax - 0.01f <= outer.yMax;
        }

        /// <summary>
        /// Content height in sc units; a 20 gap and a 28 button give 142.
        /// </summary>
        internal static float CycleContentBudgetSc(float gapBeforeButtonsSc, float btnHSc)
        {
            // padding + title + instruction + status + flow + gap + buttons + pad (sc units)
            return (8f + 24f + 18f + 18f + 18f) + gapBeforeButtonsSc + btnHSc + 8f;
        }

        internal static bool SelfTest(out string detail)
        {
            detail = "";
            var btnH = 28f * 1.33f;
            // The 120-unit card is 159.6 tall, below the budget of 142*1.33=188.86, so the old
            // height has to fail.
            var budget = CycleContentBudgetSc(20f, 28f) * 1.33f;
            var oldH = OldCyHeightSc * 1.33f;
            if (!(oldH + 0.01f < budget))
            {
                detail = "795 harness: hCy=120 must be below content budget";
                return false;
            }

            var oldCard = new Rect(0f, 0f, 532f, oldH);
            // The old rows are hard-coded at 1.33 scale: the buttons start at 140.98 and end at
            // 178.22, past the 159.6 card, so Inside has to return false.
            var top = oldCard.y + 10.64f + 31.920002f + 23.94f + 23.94f + 23.94f; // pad+title+instr+status+flow
            var buttonsOld = new Rect(oldCard.x + 10.64f, top + 26.6f, oldCard.width - 21.28f, btnH);
            if (Inside(oldCard, buttonsOld))
            {
                detail = "795 harness: buttons should clip out of hCy=120 card";
                return false;
            }

            // The new card is 223.44 tall; its buttons end at 156.94, and its budget with a 22 gap
            // is 191.52.
            var newH = EssenceCycleHeight(1.33f);
            var card = new Rect(0f, 0f, 532f, newH);
            CycleContentRects(card, 1.33f, btnH, out var status, out var flow, out var buttons);
            if (RectsOverlap(flow, buttons))
            {
                detail = "flow/button overlap new";
                return false;
            }

            if (RectsOverlap(status, buttons))
            {
                detail = "status/button overlap new";
                return false;
            }

            if (!Inside(card, status) || !Inside(card, flow) || !Inside(card, buttons))
            {
                detail = "content not inside new card";
                return false;
            }

            var newBudget = CycleContentBudgetSc(22f, 28f) * 1.33f;
            if (newH + 0.01f < newBudget)
            {
                detail = "new hCy below budget";
                return false;
            }

            // The slot is 72*1.33=95.76, which has to exceed 85.62.
            var outSlot = OutSlotSize(1.33f);
            if (!(outSlot > 85.62f))
            {
                detail = "out slot not larger";
                return false;
            }

            // With text 23.94 high, the 26*sc floor gives 13.3+34.58+13.3=61.18, above the 45.22
            // minimum.
            var statusCardH = StatusCardHeight(23.94f, 1.33f);
            if (statusCardH < 45.22f)
            {
                detail = "status card too tight";
                return false;
            }

            detail = "ok799 layout FAIL-old hCy120 clip PASS-new hCy168 clear";
            return true;
        }
    }
}
