/*
 * Defines a seven-valued enum; values number from zero in declaration order.
 */
namespace MagiaRuniczna
{
    internal enum EnergyUse
    {
        Cast,
        Charge,
        Channel,
        Pour,
        Station,
        Bindrune,
        Reserve,
    }
}
