namespace MagiaRuniczna
{
    /// <summary>Więź Naudiz+Tiwaz: sfera Naudiz w kręgu Tiwaz zwalnia wrogów i pije eitr z kręgu.</summary>
    internal static class MagiaNaudizTiwazRules
    {
        /// <summary>Eitr na sekundę pobierany z naładowanego kręgu Tiwaz.</summary>
        internal const float DrainPerSec = MagiaDesignConstants.NaudizBondEitrPerSec;

        /// <summary>Mnożnik prędkości wroga w sferze (0,7 = o 30% wolniej).</summary>
        internal const float RegularSlow = 1f - MagiaDesignConstants.NaudizTiwazSlowPct;
    }
}
