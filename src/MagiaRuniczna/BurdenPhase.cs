/*
 * Defines a three-valued phase enum, numbered from zero in declaration order.
 */
namespace MagiaRuniczna
{
    internal enum BurdenPhase
    {
        Ok,
        Grace,
        Decay,
    }
}
