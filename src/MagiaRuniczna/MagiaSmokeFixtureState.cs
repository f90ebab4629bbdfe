/*
 * Holds one process-wide mutable flag, false until some code sets it.
 */
namespace MagiaRuniczna
{
    internal static class MagiaSmokeFixtureState
    {
        internal static bool Legacy;
    }
}
