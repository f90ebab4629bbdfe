using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.40.942: zapasowe dźwięki Stołu Norn, gdy żaden z nazwanych klipów nie istnieje:
    /// najpierw budowle gry, które niosą pętlę (z miksem), potem klip po podpowiedzi nazwy.
    /// </summary>
    internal static class MagiaSfx942Rules
    {
        internal static readonly string[] ChargePieces = { "eitrrefinery", "blastfurnace", "smelter", "fire_pit" };
        internal static readonly string[] ChargeHints = { "refinery", "furnace", "smelter", "fire_loop", "fire" };
        internal static readonly string[] QuietPieces = { "piece_bathtub", "charcoal_kiln", "fire_pit" };
        internal static readonly string[] QuietHints = { "frost", "ice_loop", "steam", "hiss", "wind" };

        /// <summary>Indeks pierwszej nazwy pasującej do najwcześniejszej podpowiedzi; −1 = brak.</summary>
        internal static int PickClip(string[] names, string[] hints)
        {
            if (names == null || hints == null) return -1;
            for (int h = 0; h < hints.Length; h++)
            {
                if (string.IsNullOrEmpty(hints[h])) continue;
                for (int i = 0; i < names.Length; i++)
                    if (names[i] != null && names[i].IndexOf(hints[h], StringComparison.OrdinalIgnoreCase) >= 0) return i;
            }
            return -1;
        }
    }
}
