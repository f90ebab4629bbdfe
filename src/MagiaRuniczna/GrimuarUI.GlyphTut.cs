/*
 * Builds the four tutorial pages for shape signs and draws their illustrations. GlyphTutorialPages
 * returns fresh TutPage objects whose Kind is what DrawTutIllustration switches on to pick a
 * drawing. Triangle and pentagram go through one-line wrappers, and circle and square are routed
 * straight to IllShapeAndDrawing by that switch. That routine traces the sign's outline from
 * MagiaGlyphShape and sets out the left-Alt-plus-left-mouse hint under it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    // Grimuar: cztery strony samouczka znaków kształtu (trójkąt, koło, kwadrat, pentagram) i ich
    // ilustracje. Znaki rysuje się lewym Altem jak runy, ale nie ładują Przepływu.
    public partial class GrimuarUI
    {
        /// <summary>
        /// A new list is built on every call, and the durations in the text are read from
        /// MagiaGlyphRules.Seconds at that time, so the pages follow the current rule values. The
        /// square page gives no duration because it describes the square as lasting until erased.
        /// </summary>
        internal static List<TutPage> GlyphTutorialPages()
        {
            return new List<TutPage>
            {
                new TutPage
                {
                    // This Kind decides which illustration DrawTutIllustration draws for the page.
                    Kind = TutKind.GlyphTriangle,
                    Title = "Znak trójkąta",
                    Body = "Z Księgą w ręce przytrzymaj lewy Alt i narysuj trójkąt. Znak staje nad tobą i trwa " + Num(MagiaGlyphRules.Seconds(GlyphKind.Triangle)) + " s. Znaki kształtu nie ładują Przepływu.",
                    Example = "Lewy Alt + trzy proste kreski zamknięte w trójkąt = złoty trójkąt nad głową.",
                },
                new TutPage
                {
                    Kind = TutKind.GlyphCircle,
                    Title = "Znak koła",
                    Body = "Przytrzymaj lewy Alt i narysuj okrąg. Koło kładzie się na ziemi pod celownikiem i trwa " + Num(MagiaGlyphRules.Seconds(GlyphKind.Circle)) + " s.",
                    Example = "Lewy Alt + jedno okrążenie bez odrywania przycisku = koło na ziemi.",
                },
                new TutPage
                {
                    Kind = TutKind.GlyphSquare,
                    Title = "Znak kwadratu",
                    Body = "Przytrzymaj lewy Alt i narysuj kwadrat albo prostokąt – znak zachowa jego proporcje (najwyżej 4 : 1). Kwadrat zostaje na stałe, aż go zetrzesz.",
                    Example = "Lewy Alt + cztery boki, dłuższe poziome = wydłużona płyta na ziemi.",
                },
                new TutPage
                {
                    Kind = TutKind.GlyphPentagram,
                    Title = "Pentagram",
                    Body = "Przytrzymaj lewy Alt i narysuj gwiazdę pięcioramienną jednym pociągnięciem. Trwa " + Num(MagiaGlyphRules.Seconds(GlyphKind.Pentagram)) + " s. Przy kamieniu runicznym otwiera Sieć Odyna, a z pięcioma pochodniami rytualnymi na ramionach – rytuał gwiezdny.",
                    Example = "Lewy Alt + pięć prostych kresek od ramienia do ramienia = pentagram; wrzuć do środka 100 Esencji i naciśnij E z Księgą.",
                },
            };
        }

        /// <summary>
        /// Named wrappers so the illustration switch can call IllTriangle and IllPentagram. Circle
        /// and square call IllShapeAndDrawing directly.
        /// </summary>
        private void IllTriangle() => IllShapeAndDrawing(GlyphKind.Triangle);
        private void IllPentagram() => IllShapeAndDrawing(GlyphKind.Pentagram);

        // The sign's outline in gold in the middle of the canvas, and under it the keys that draw it.
        private void IllShapeAndDrawing(GlyphKind kind)
        {
            // The stroke never drops below 3 however small the illustration scale _is gets.
            float w = Mathf.Max(3f, 5f * _is);
            // Each outline is a flat array x0, y0, x1, y1, and so on. Consecutive points are
            // joined, i + 3 < Length makes sure a whole next point exists, and an odd trailing
            // value is ignored. Points are scaled by 360 around the centre (300, 250), and y is
            // negated so positive outline y goes upward. Example: (0.5, 0.5) lands at (480, 70).
            foreach (float[] line in MagiaGlyphShape.Outline(kind))
                for (int i = 0; i + 3 < line.Length; i += 2)
                    TutLine(Pv(300f + line[i] * 360f, 250f - line[i + 1] * 360f),
                            Pv(300f + line[i + 2] * 360f, 250f - line[i + 3] * 360f), w, TutGold);
            // Bottom row in design units: the key, a plus sign, the mouse with its left button
            // lit, then the caption.
            TutKeycap(60, 540, TutWallY, 76, "lewy Alt", 26);
            TutText(250, 540, 40, 76, "+", 34, TutCream, TextAnchor.MiddleCenter, true);
            TutMouse(PillarCx, 532, 'L');
            TutText(384, 532, 210, 100, "narysuj znak", 22, TutCream, TextAnchor.MiddleLeft, false);
        }
    }
}
