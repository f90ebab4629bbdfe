using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>0.40.616 – skala glifu kręgu: poprzednie duże glify bywały przycinane/błędnie dopasowane.</summary>
    public static class CircleGlyphScale
    {
        /// <summary>Bazowa skala glifu kręgu (0.40.1100 – niższa baza, żeby krąg nie przykrywał modelu gracza).</summary>
        public const float Base = 0.6f;

        /// <summary>0.40.616 – powiększenie po najechaniu kursorem przez gracza.</summary>
        public const float HoverMul = 1.08f;

        /// <summary>0.40.616 – jeszcze wyraźniejsze powiększenie przy aktywnym ruchu kreśleniem.</summary>
        public const float PourMul = 1.12f;

        /// <summary>0.40.616 – skala docelowa (domyślny parametr Pour = false).</summary>
        public static float Target(bool hover, bool pour = false)
            => Base * (pour ? PourMul : (hover ? HoverMul : 1f));

        /// <summary>0.40.616 – natychmiast ustawia skalę lokalną glifu.</summary>
        public static void Apply(Transform glyph, bool hover, bool pour = false)
        {
            if (glyph == null) return;
            // Pour replaces hover rather than stacking with it. With Base 0.6 the scale is 0.6
            // idle, 0.648 on hover and 0.672 while pouring, uniform on all axes.
            glyph.localScale = Vector3.one * Target(hover, pour);
        }
    }
}
