/*
 * Computes rectangles for a quantity-taking bar on a card: a name, an input field, a slider and
 * the Weź, Maks and Anuluj buttons, all scaled by sc. LayoutSingleRow places the parts left to
 * right in one row inside the card's ContentInset, and TakePanelHeight sizes the card for that
 * row. LayoutOld798 and TakePanelHeightOld798 give a stacked arrangement at fixed offsets.
 * SelfTest803TakeBarSingleRow lays out both with fixed numbers, expects the stacked one to cross
 * the inset rails, and uses RectsOverlap, Inside and SameRow to check that the single-row one
 * fits.
 */
using System;

namespace MagiaRuniczna;

/// <summary>
/// Testable layout pieces for the Kolektor «Weź» ilość bar (build 803).
/// Panel height comes from <see cref="TakePanelHeight"/> (inset + row + inset),
/// and layout is a compact single row inset from the Card.
/// </summary>
internal static class MagiaSzafaCollectorTakeBarRules
{
    /// <summary>
    /// Float rectangle with its origin at X,Y; XMax and YMax are X+W and Y+H.
    /// </summary>
    internal struct R
    {
        public float X, Y, W, H;

        public R(float x, float y, float w, float h)
        {
            X = x;
            Y = y;
            W = w;
            H = h;
        }

        public float XMin => X;
        public float XMax => X + W;
        public float YMin => Y;
        public float YMax => Y + H;
    }

    // ── Build 803 dimensions (sc multipliers) ──
    /// <summary>Build 798 fixed bar height.</summary>
    internal const float OldTakePanelHSc = 110f;
    internal const float GapSc = 8f;
    internal const float FieldWSc = 56f;
    internal const float SliderMinWSc = 64f;
    internal const float NameMinWSc = 80f;
    /// <summary>Inset from Card edges.</summary>
    internal const float ContentInsetSc = 18f;

    private static float Max(float a, float b) => a > b ? a : b;
    private static float Min(float a, float b) => a < b ? a : b;

    internal static float ContentInset(float sc) => ContentInsetSc * sc;

    /// <summary>
    /// Example: rowH 45.22 at sc 1.33 gives 23.94 + 45.22 + 23.94 = 93.1. The row is never counted
    /// as shorter than 28*sc, so rowH 30 at sc 1.33 gives 23.94 + 37.24 + 23.94 = 85.12.
    /// </summary>
    internal static float TakePanelHeight(float rowH, float sc)
    {
        float pad = ContentInset(sc);
        return pad + Max(rowH, 28f * sc) + pad;
    }

    internal static float TakePanelHeightOld798(float sc) => OldTakePanelHSc * sc;

    /// <summary>Short-only bottom hint; no modifier-click training for Weź.</summary>
    internal static string ShortHint() => "Klik = wybór  ·  Weź = pobierz";

    internal static string HintOld798() =>
        "Klik kafla = wybór  ·  Weź pobiera  ·  Shift/dwuklik NIE bierze całości";

    /// <summary>
    /// Widths are assigned left to right. The name gets its wanted width, limited to at least
    /// NameMinWSc*sc and at most what remains after the buttons, field, minimum slider and three
    /// gaps. The field is at least FieldWSc*sc, and the slider takes the rest before the buttons.
    /// The buttons always keep their given widths, so any shortage comes out of the name and the
    /// slider.
    /// </summary>
    internal static void LayoutSingleRow(float cardX, float cardY, float cardW, float cardH, float sc,
        float nameWantW, float fieldW, float btnWezW, float btnMaksW, float btnAnulujW, float rowH,
        out R name, out R field, out R slider, out R btnWez, out R btnMaks, out R btnAnuluj)
    {
        float inset = ContentInset(sc), gap = GapSc * sc;
        float left = cardX + inset;
        float right = cardX + cardW - inset;
        // This centres the row vertically. When cardH comes from TakePanelHeight and rowH is at
        // least 28*sc, y lands exactly on the top inset.
        float y = cardY + (cardH - rowH) * 0.5f;
        // contentW stays at least 8 even when the two insets are wider than the card.
        float contentW = Max(8f, right - left);
        float btnSum = btnWezW + gap + btnMaksW + gap + btnAnulujW;
        float fw = Max(FieldWSc * sc, fieldW);
        float nameMinW = NameMinWSc * sc;
        float sliderMinW = SliderMinWSc * sc;
        // nameMaxW is the room left for the name after the fixed parts. It never drops below the
        // minimum name width, so on narrow cards the overflow branch below has to recover the
        // space.
        float nameMaxW = Max(nameMinW, contentW - btnSum - fw - sliderMinW - 3 * gap);
        float nw = Min(Max(nameMinW, nameWantW), nameMaxW);
        float x = left;

        name = new R(x, y, nw, rowH);
        x += nw + gap;
        field = new R(x, y, fw, rowH);
        x += fw + gap;

        float sliderW = Max(sliderMinW, right - x - btnSum - gap);
        // Example at sc 1 on a 480-wide card with buttons 70, 70 and 88 and a 120 name: the name
        // starts at 80, x reaches 170, and the slider clamps to 64. The sum is 494 against right
        // 462, so the excess is 32. The name shrinks to 48, and the slider is recomputed to 72.
        // Anuluj then ends exactly at 462.
        if (x + gap + sliderW + gap + btnSum > right + 0.01f)
        {
            float excess = x + gap + sliderW + gap + btnSum - right;
            nw = Max(40f * sc, nw - excess);
            name = new R(left, y, nw, rowH);
            field = new R(left + nw + gap, y, fw, rowH);
            x = left + nw + gap + fw + gap;
            sliderW = Max(40f * sc, right - x - gap - btnSum);
        }

        // The slider is half the row tall, with a quarter-row margin above and below, so it stays
        // inside the row band that the self-test checks.
        slider = new R(x, y + rowH * 0.25f, sliderW, rowH * 0.5f); // vertical center rail of rowH
        x += sliderW + gap;
        btnWez = new R(x, y, btnWezW, rowH);
        x += btnWezW + gap;
        btnMaks = new R(x, y, btnMaksW, rowH);
        x += btnMaksW + gap;
        btnAnuluj = new R(x, y, btnAnulujW, rowH);
    }

    /// <summary>Pre-803 stacked layout — title, quantity row and buttons on separate rows.</summary>
    internal static void LayoutOld798(float cardX, float cardY, float cardW, float cardH, float sc,
        out R title, out R qtyLabel, out R field, out R slider,
        out R btnWez, out R btnAnuluj, out R btnMaks)
    {
        // Every part is pinned to small fixed offsets from the card top and bottom rather than to
        // ContentInset. On a 146.3 card at sc 1.33, the title starts at 5.32 and the buttons end
        // at 138.32, both within the 23.94 inset the self-test treats as the rails.
        title = new R(cardX + 8f * sc, cardY + 4f * sc, cardW - 16f * sc, 22f * sc);
        var row2Y = cardY + 28f * sc;
        qtyLabel = new R(cardX + 8f * sc, row2Y, 70f * sc, 28f * sc);
        field = new R(cardX + NameMinWSc * sc, row2Y, 70f * sc, 28f * sc);
        var sliderX = cardX + 160f * sc;
        var sliderW = Max(60f, cardW - 170f * sc - 8f * sc);
        slider = new R(sliderX, row2Y + 8f * sc, sliderW, 20f * sc);
        var btnH = 30f * sc;
        var btnY = cardY + cardH - btnH - 6f * sc;
        var btnX = cardX + 8f * sc;
        btnWez = new R(btnX, btnY, 90f * sc, btnH);
        btnX += 90f * sc + 8f * sc;
        btnAnuluj = new R(btnX, btnY, 100f * sc, btnH);
        btnX += 100f * sc + 8f * sc;
        btnMaks = new R(btnX, btnY, 90f * sc, btnH);
    }

    /// <summary>
    /// Edges must cross by more than 0.01 to count, so neighbours that only touch do not overlap.
    /// </summary>
    internal static bool RectsOverlap(R a, R b)
        => a.XMin < b.XMax - 0.01f && a.XMax > b.XMin + 0.01f
        && a.YMin < b.YMax - 0.01f && a.YMax > b.YMin + 0.01f;

    /// <summary>
    /// inner may extend past outer by up to 0.01 on any side, which absorbs float rounding in the
    /// summed positions.
    /// </summary>
    internal static bool Inside(R outer, R inner)
        => inner.XMin + 0.01f >= outer.XMin && inner.XMax - 0.01f <= outer.XMax
        && inner.YMin + 0.01f >= outer.YMin && inner.YMax - 0.01f <= outer.YMax;

    /// <summary>
    /// Rows match when the tops are within tol and the heights within twice tol; X plays no part.
    /// </summary>
    internal static bool SameRow(R a, R b, float tol)
        => Abs(a.Y - b.Y) <= tol && Abs(a.H - b.H) <= tol * 2f;

    private static float Abs(float v) => v < 0 ? -v : v;

    /// <summary>
    /// Returns false with a detail at the first failed check, and true with a summary otherwise. It
    /// first expects the stacked layout at sc 1.33 to use more than one row, with the title above
    /// the top inset and the buttons below the bottom inset. It then runs the single-row layout on
    /// a 691.6 card and requires one row, the slider inside the row band, each part inside the
    /// inset area, no pairwise overlap and strict left-to-right order. Finally it repeats the fit
    /// checks at sc 1 on a 480 card.
    /// </summary>
    internal static bool SelfTest803TakeBarSingleRow(out string detail)
    {
        detail = "";
        float cardW = 691.6f, takeHOld = TakePanelHeightOld798(1.33f);
        R cardOld = new R(0, 0, cardW, takeHOld);
        LayoutOld798(0, 0, cardW, takeHOld, 1.33f, out var o1, out var o2, out var o3, out var o4, out var o5, out var o6, out _);
        // The title starts at 5.32 and Weź at 98.42, far beyond the 5.32 tolerance, so SameRow is
        // false as expected.
        bool multiRow = !SameRow(o1, o5, 5.32f);
        float insetOld = ContentInset(1.33f);
        bool titleClips = o1.YMin < cardOld.YMin + insetOld - 0.01f;
        bool buttonsClip = o5.YMax > cardOld.YMax - insetOld + 0.01f;
        if (!multiRow) { detail = "798 harness: expect multi-row title vs buttons"; return false; }
        if (!titleClips) { detail = "798 harness: title must clip into top Card rail"; return false; }
        if (!buttonsClip) { detail = "798 harness: buttons must clip into bottom Card rail"; return false; }

        float rowH = 45.22f;
        float takeH = TakePanelHeight(rowH, 1.33f);
        // At sc 1.33 the stacked height is 146.3 and the single-row height is 93.1, a difference
        // of 53.2, which exceeds the required 26.6.
        if (!(takeHOld > takeH + 26.6f)) { detail = "798 takeH should dwarf single-row height"; return false; }

        R cardNew = new R(10f, 20f, cardW, takeH);
        float inset = ContentInset(1.33f);
        // innerNew is the card shrunk by the inset on every side. Passing Inside against it means
        // no part reaches the rails.
        R innerNew = new R(cardNew.X + inset, cardNew.Y + inset, cardNew.W - 2f * inset, cardNew.H - 2f * inset);
        LayoutSingleRow(10f, 20f, cardW, takeH, 1.33f, 239.4f, 74.48f, 95.76f, 95.76f, 119.7f, rowH,
            out var nName, out var nField, out var nSlider, out var nWez, out var nMaks, out var nAnuluj);
        if (!SameRow(nName, nWez, 1f) || !SameRow(nField, nMaks, 1f) || !SameRow(nName, nField, 1f))
        {
            detail = "not single row";
            return false;
        }

        if (nSlider.YMin + 0.01f < nName.YMin || nSlider.YMax - 0.01f > nName.YMax)
        {
            detail = "slider outside row band";
            return false;
        }

        R[] bars = { nName, nField, nSlider, nWez, nMaks, nAnuluj };

        for (int i = 0; i < bars.Length; i++)
        {
            if (!Inside(cardNew, bars[i])) { detail = "part " + i + " outside card"; return false; }
            if (!Inside(innerNew, bars[i])) { detail = "part " + i + " intersects card rail inset"; return false; }
            for (int j = i + 1; j < bars.Length; j++)
                if (RectsOverlap(bars[i], bars[j])) { detail = "overlap " + i + "/" + j; return false; }
        }

        if (!(nName.XMax <= nField.XMin + 0.01f && nField.XMax <= nSlider.XMin + 0.01f
            && nSlider.XMax <= nWez.XMin + 0.01f && nWez.XMax <= nMaks.XMin + 0.01f
            && nMaks.XMax <= nAnuluj.XMin + 0.01f))
        {
            detail = "bad X order";
            return false;
        }

        // Both hint checks are ordinal substring tests: ShortHint must not contain "Shift", and
        // HintOld798 must.
        if (ShortHint().IndexOf("Shift", StringComparison.Ordinal) >= 0)
        {
            detail = "hint still mentions Shift";
            return false;
        }

        if (HintOld798().IndexOf("Shift", StringComparison.Ordinal) < 0)
        {
            detail = "old hint harness";
            return false;
        }

        // With rowH 30 at sc 1 the card is 66 tall, and the row starts at y 18. This is the case
        // that takes the overflow branch in LayoutSingleRow.
        float takeP = TakePanelHeight(30f, 1f);
        LayoutSingleRow(0, 0, 480f, takeP, 1f, 120f, FieldWSc, 70f, 70f, 88f, 30f,
            out nName, out nField, out nSlider, out nWez, out nMaks, out nAnuluj);
        cardNew = new R(0, 0, 480f, takeP);
        innerNew = new R(cardNew.X + ContentInset(1f), cardNew.Y + ContentInset(1f),
            cardNew.W - 2f * ContentInset(1f), cardNew.H - 2f * ContentInset(1f));
        if (!Inside(innerNew, nName) || !Inside(innerNew, nAnuluj) || !Inside(innerNew, nSlider)
            || RectsOverlap(nName, nField) || RectsOverlap(nSlider, nWez))
        {
            detail = "sc1 layout fail";
            return false;
        }

        detail = "FAIL-old798 multirow+sliderRail PASS-new singleRow insideCard";
        return true;
    }
}
