/*
 * Four-valued enum; Ignored is the implicit zero default.
 */
namespace MagiaRuniczna
{
    internal enum SummonAdopt
    {
        Ignored,
        Added,
        Held,
        Condemned,
    }
}
