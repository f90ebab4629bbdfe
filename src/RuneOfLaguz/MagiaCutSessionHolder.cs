/*
 * A holder that lets a wave cache a null cut as "already decided".
 */
using MagiaRuniczna;

namespace RuneOfLaguz;

    internal sealed class MagiaCutSessionHolder
    {
        internal MagiaLaguzCut Cut;
    }
