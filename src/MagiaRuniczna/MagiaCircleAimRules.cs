/*
 * Decides who handles the E key in the mage circle. HoverOwnsE settles pickup priority first, and
 * its result feeds CapturesE and GlyphPicked as hoverOwnsE. CapturesE checks vetoes in a fixed
 * order (Raidho, light orb, Isaz), then lets Tiwaz win outright; otherwise it needs E held, an
 * aimed circle with the book open or an aimed pillar, and no hover ownership. SelfTest checks
 * named scenarios, then walks all 512 argument combinations as a 9-bit mask and checks that
 * ownership outside Tiwaz always has a reason.
 */
namespace MagiaRuniczna;

/// <summary>Czysta geometria wyboru znaku i zachłanność E w Kręgu Magów.</summary>
internal static class MagiaCircleAimRules
{
    /// <summary>E należy do Hovera, gdy jest co podnieść, a Magia nie trzyma klawisza sama.</summary>
    internal static bool HoverOwnsE(bool hasHover, bool magiaOwn, bool pickup)
        => hasHover && !magiaOwn && pickup;

    /// <summary>E należy do Magii przy Tiwazie albo gdy gracz trzyma E i celuje w krąg
    /// (z otwartą Księgą) lub w słup, a Hover nie ma pierwszeństwa.
    /// Raidho, świetlik i Isaz nigdy nie oddają E Magii.</summary>
    internal static bool CapturesE(bool raidhoUsesE, bool lightOrbPicks, bool isazDigs,
        bool tiwazPours, bool bookGateOpen, bool circleAimed, bool pillarAimed,
        bool useHeld, bool hoverOwnsE)
    {
        // The vetoes come before Tiwaz, so Tiwaz pouring while Raidho uses E still returns false.
        if (raidhoUsesE) return false;
        if (lightOrbPicks) return false;
        if (isazDigs) return false;
        if (tiwazPours) return true;
        // && binds tighter than ||, so the condition reads (circle && book) || pillar, and a
        // pillar needs no open book: circle aimed, book closed and E held gives false, while
        // pillar aimed, book closed and E held gives true.
        return (circleAimed && bookGateOpen || pillarAimed) && useHeld && !hoverOwnsE;
    }

    /// <summary>Znak wybiera wyłącznie celownik, chyba że E należy do Hovera.</summary>
    internal static bool GlyphPicked(bool glyphOnCrosshair, bool hoverOwnsE)
        => !hoverOwnsE && glyphOnCrosshair;

    /// <summary>Tabela reguł bez gry oraz pełna tablica prawdy na wszystkich
    /// 512 kombinacjach argumentów <see cref="CapturesE"/>.</summary>
    internal static bool SelfTest(out string detail)
    {
        bool pickupFirst = HoverOwnsE(true, false, true)
            && !HoverOwnsE(false, false, true)
            && !HoverOwnsE(true, true, true)
            && !HoverOwnsE(true, false, false);
        bool crosshairOnly = GlyphPicked(true, false)
            && !GlyphPicked(false, false)
            && !GlyphPicked(true, true)
            && !GlyphPicked(false, true);
        // The light orb vetoes even with the circle aimed, the book open and E held.
        bool sowiloNear = !CapturesE(false, true, false, false, true, true, false, true, false)
            && !CapturesE(false, true, false, false, true, false, false, true, false);
        bool circleAtGlyph = CapturesE(false, false, false, false, true, true, false, true, false);
        bool tiwaz = CapturesE(false, false, false, true, true, false, false, false, false);
        bool isaz = !CapturesE(false, false, true, false, true, true, false, true, false);
        bool raidho = !CapturesE(true, false, false, false, true, true, false, true, false);
        bool standInCircle = !CapturesE(false, false, false, false, true, false, false, true, false);
        bool noBook = !CapturesE(false, false, false, false, false, true, false, true, false);
        // An item to pick up in the circle hands E to Hover, even though every other condition
        // holds.
        bool itemInCircle = !CapturesE(false, false, false, false, true, true, false, true, true);
        bool pillar = CapturesE(false, false, false, false, false, false, true, true, false);
        bool released = !CapturesE(false, false, false, false, true, true, false, false, false);
        bool glyphPick = !GlyphPicked(false, false) && GlyphPicked(true, false)
            && !GlyphPicked(true, true) && !GlyphPicked(false, true);

        bool truth = true;
        int checkedCount = 0;
        // Bits 0–8 map to the arguments in order; for example, i = 176 (16 + 32 + 128) means book
        // open, circle aimed and E held, and gives true.
        for (int i = 0; i < 512; i++)
        {
            bool raidhoUsesE = (i & 1) != 0;
            bool lightOrb = (i & 2) != 0;
            bool isazDigs = (i & 4) != 0;
            bool tiwazPours = (i & 8) != 0;
            bool bookGateOpen = (i & 16) != 0;
            bool circleAimed = (i & 32) != 0;
            bool pillarAimed = (i & 64) != 0;
            bool useHeld = (i & 128) != 0;
            bool hoverOwns = (i & 256) != 0;
            bool owns = CapturesE(raidhoUsesE, lightOrb, isazDigs, tiwazPours,
                                  bookGateOpen, circleAimed, pillarAimed, useHeld, hoverOwns);
            checkedCount++;
            // Outside Tiwaz, ownership must come with E held, no Hover, a valid target and no
            // veto; any such case failing CapturesE clears truth.
            if (owns && !tiwazPours && !useHeld) truth = false;
            if (owns && !tiwazPours && hoverOwns) truth = false;
            if (owns && !tiwazPours && !pillarAimed && !bookGateOpen) truth = false;
            if (owns && !tiwazPours && !pillarAimed && !circleAimed) truth = false;
            if (owns && !tiwazPours && (raidhoUsesE || lightOrb || isazDigs)) truth = false;
        }
        // Confirms the loop covered every combination.
        truth &= checkedCount == 512;

        detail = "podniesienie ma pierwszeństwo " + pickupFirst
            + ", wybór znaku tylko celownikiem (bez stożka) " + crosshairOnly
            + ", Sowilo z bliska " + sowiloNear
            + ", krąg przy znaku " + circleAtGlyph
            + ", Tiwaz " + tiwaz
            + ", Isaz " + isaz
            + ", Raidho " + raidho
            + ", stoję w kręgu " + standInCircle
            + ", bez Księgi " + noBook
            + ", przedmiot w kręgu " + itemInCircle
            + ", słup " + pillar
            + ", E puszczone " + released
            + ", wybór znaku " + glyphPick
            + ", 512 kombinacji " + truth;
        return pickupFirst && crosshairOnly && sowiloNear && circleAtGlyph && tiwaz
            && isaz && raidho && standInCircle && noBook && itemInCircle && pillar
            && released && glyphPick && truth;
    }
}
