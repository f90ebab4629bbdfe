namespace MagiaRuniczna
{
    /// <summary>
    /// 0.40.941: szybki pasek na środku wnęk lewej ramy. W 940 pola stały na środkach z grafiki
    /// (QsCx 381,5 … 867, cy 237,5), a wnęki są gdzie indziej: pole 0 i 3 za bardzo w prawo,
    /// pole 5 w lewo, wszystkie 2 px za nisko. Środki wnęk zmierzone na grafice ramy.
    /// </summary>
    internal static class MagiaHud941Rules
    {
        /// <summary>Środki 940 (z grafiki), do porównania.</summary>
        private static readonly float[] Qs940Cx = { 381.5f, 472.5f, 572.5f, 673f, 774f, 867f };
        private const float Qs940Cy = 237.5f;

        /// <summary>Środki wnęk w pikselach grafiki lewej ramy.</summary>
        internal static readonly float[] QsHoleCx = { 370.5f, 468.5f, 569.5f, 669f, 772.5f, 871.5f };

        internal const float DrawCy = 235.5f;

        /// <summary>Dopuszczalne odchylenie pola od środka wnęki (px ekranu).</summary>
        internal const float MaxOffPx = 1f;

        internal static float DrawCx(int i)
        {
            if (i < 0) i = 0; else if (i > 5) i = 5;
            return QsHoleCx[i];
        }

        /// <summary>O ile 940 rysowało pole w prawo od wnęki (px grafiki).</summary>
        internal static float Old940OffX(int i)
        {
            if (i < 0) i = 0; else if (i > 5) i = 5;
            return Qs940Cx[i] - QsHoleCx[i];
        }

        internal static float Old940OffY { get { return Qs940Cy - DrawCy; } }
    }
}
