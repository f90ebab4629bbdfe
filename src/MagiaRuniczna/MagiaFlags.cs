/*
 * Holds global switches: one compile-time constant, and static fields that any code can set, each
 * starting false and shared by every caller.
 */
namespace MagiaRuniczna
{
    internal static class MagiaKrag951Flags
    {
        internal const bool SmoothUnderside = true;
    }

    internal static class MagiaPanelInput
    {
        internal static bool ConverterOpen;
        internal static bool CollectorOpen;
        internal static bool ConverterHolding;
    }

    internal static class MagiaSmokeFixtureState
    {
        internal static bool Legacy;
    }
}
