/*
 * Two-valued enum; None is the implicit zero default.
 */
namespace MagiaRuniczna
{
    internal enum GraceMode
    {
        None,
        Decay,
    }
}
