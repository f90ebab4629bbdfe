/*
 * Three-valued enum; Old is the implicit zero default.
 */
namespace MagiaRuniczna
{
    internal enum LightKind
    {
        Old,
        Light,
        Charged,
    }
}
