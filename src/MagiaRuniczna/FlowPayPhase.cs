/*
 * Defines a six-valued enum, implicitly numbered zero through five.
 */
namespace MagiaRuniczna
{
    internal enum FlowPayPhase
    {
        Idle,
        Started,
        Charging,
        Done,
        Aborted,
        Free,
    }
}
