/*
 * Fixed layout numbers, colours and labels for the Odyn panel, defined at 1920×1080 and sized for
 * other screens through Scale. The derived widths make a row of three buttons and a pair of cards
 * exactly fill their areas. SelfTest checks those fits, the left-right symmetry of positions and
 * how Scale reacts to resolution and GUI scale.
 */
using System;

namespace MagiaRuniczna
{
    // Uklad i stale panelu Sieci Odyna, skalowane z rozdzielczoscia.
    internal static class OdynPanelStyle
    {
        // Bazowa rozdzielczosc (1920 x 1080), na nia skalowane wszystko.
        public const float RefWidth   = 1920f;
        public const float RefHeight  = 1080f;
        public const float WindowLeft = 166f;

        public const float WindowTop       = 180f;
        public const float WindowWidth     = 540f;
        public const float WindowMinHeight = 300f;

        public const float FrameOverhang = 20f;

        public const float Pad        = 10f;     // margines od krawedzi
        public const float ContentTop = 35f;     // miejsce pod tytul
        public const float TitleCenter= 12f;
        public const float TitleHeight = 30f;   // tytuł na gorze
        public const float Gap        = 10f;     // odstep miedzy blokami
        public const float SubGap     = 4f;      // tekst-pasek
        public const float InnerPad   = 10f;     // margines wewnatrz ramki i tekstu
        public const float TitleSize  = 32f;
        public const float HeaderSize = 20f;
        public const float TextSize   = 18f;

        public const float ButtonHeight = 45f;
        public const float ButtonGap    = 10f;
        public const float ButtonLabelInset = 10f;
        public const int   MaxButtons   = 3;
        public const float CardGap    = 10f;
        public const float BarHeight  = 24f;
        public const float IconSize   = 20f;
        public const float IconGap    = 8f;      // odstep ikony od tekstu

        /// <summary>
        /// Sizes lists the title, header and text sizes in that order, and SelfTest expects exactly
        /// three.
        /// </summary>
        public static readonly float[] Sizes = { TitleSize, HeaderSize, TextSize };

        /// <summary>
        /// 540 - 2·10 gives a content width of 520, and ColumnWidth is then 500.
        /// </summary>
        public static float ContentWidth => WindowWidth - 2f * Pad;
        public static float ColumnWidth => ContentWidth - InnerPad * 2f;
        /// <summary>
        /// Each button is (520 - 20)/3 ≈ 166.67 wide. Three of them with two gaps fill 520 exactly
        /// because ButtonGap equals InnerPad.
        /// </summary>
        public static float ButtonWidth => (ContentWidth - 2f * InnerPad) / 3f;
        /// <summary>
        /// Button centre offset from the middle: the index minus half of n-1, times width plus gap.
        /// For n=3 this gives -176.67, 0 and +176.67, so the outer edges land at ±260.
        /// </summary>
        public static float ButtonX(int i, int n) =>
            (i - (n - 1) * 0.5f) * (ButtonWidth + ButtonGap);
        /// <summary>
        /// Two cards of (500 - 10)/2 = 245 with a 10 gap fill the column; CardX puts their centres
        /// at ±127.5.
        /// </summary>
        public static float CardWidth => (ColumnWidth - CardGap) / 2f;
        // i=0 lewa, i=1 prawa
        public static float CardX(int i) =>
            (i == 0 ? -1f : 1f) * (CardWidth + CardGap) * 0.5f;

        // skala geometryczna
        public static float Scale(float screenW, float screenH, float guiScale) =>
            Math.Min(screenW / RefWidth, screenH / RefHeight) * guiScale;

        // Kolory.
        public static readonly float[] TitleColor    = { 1f, 0.720f, 0.36f, 1f };
        /// <summary>
        /// Colours are red, green, blue, alpha arrays in 0–1, and HeaderColor repeats TitleColor.
        /// </summary>
        public static readonly float[] HeaderColor   = { 1f, 0.720f, 0.36f, 1f };
        public static readonly float[] ButtonTextColor = { 1f, 0.630f, 0.24f, 1f };
        public static readonly float[] TextColor     = { 0.910f, 0.863f, 0.753f, 1f };
        public static readonly float[] NoteColor     = { 1f, 0.81f, 0f, 1f };
        public static readonly float[] DarkBox       = { 0f, 0f, 0f, 0.56f };
        // Pasek: tlo ciemne, wypelnienie cieple.
        public static readonly float[] BarBack       = { 0f, 0f, 0f, 0.70f };
        public static readonly float[] BarFill       = { 1f, 0.630f, 0.24f, 0.90f };

        /// <summary>
        /// SelfTest requires the $KEY_Use token to stay in the text and the text to end with "]
        /// Hugin".
        /// </summary>
        public const string HoverText = "[<color=yellow><b>$KEY_Use</b></color>] Hugin";

        public const string LJoin    = "Dołącz";
        public const string LLeave   = "Opuść";
        public const string LAbort   = "Przerwij";
        public const string LConfirm = "Potwierdź";
        public const string LClaim   = "Odbierz dar";

        // Test samokontrolny: przyciski i karty wzajemnie sie nie zachodza,
        // skala rosnie z rozdzielczoscia.
        internal static bool SelfTest538()
        {
            if (Sizes.Length != 3) return false;
            if (Math.Abs(ButtonWidth * 3 + 2 * InnerPad - ContentWidth) >= 0.01f) return false;
            if (Math.Abs(ButtonX(0, 3) - ButtonWidth / 2f + ContentWidth / 2f) >= 0.01f) return false;
            if (Math.Abs(ButtonX(2, 3) + ButtonWidth / 2f - ContentWidth / 2f) >= 0.01f) return false;
            if (Math.Abs(ButtonX(0, 2) + ButtonX(1, 2)) >= 0.01f) return false;
            if (ButtonX(0, 1) != 0f) return false;
            if (Math.Abs(CardWidth * 2 + CardGap - ColumnWidth) >= 0.01f) return false;
            if (Math.Abs(CardX(0) + CardX(1)) >= 0.01f) return false;
            // Scale takes the smaller of the two ratios, so 2560×1440 gives 1.333 while 2560×1080
            // stays 1 because the height limits it. guiScale then multiplies the result.
            if (Math.Abs(Scale(2560f, 1440f, 1f) / Scale(RefWidth, RefHeight, 1f) - 1.3333334f) >= 0.0001f) return false;
            if (Scale(RefWidth, RefHeight, 1.2f) != 1.2f) return false;
            if (Math.Abs(Scale(2560f, RefHeight, 1f) - 1f) >= 0.0001f) return false;
            return HoverText.Contains("$KEY_Use") &&
                   HoverText.EndsWith("] Hugin", StringComparison.Ordinal);
        }
    }
}
