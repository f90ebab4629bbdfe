/*
 * Eight-valued enum; Cancel is the implicit zero default.
 */
namespace MagiaRuniczna
{
    internal enum RefundKind
    {
        Cancel,
        Raidho,
        Pertho,
        Pillar,
        Altar,
        Gebo,
        Station,
        Bindrune
    }
}
