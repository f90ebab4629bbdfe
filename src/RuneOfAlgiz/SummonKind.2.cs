/*
 * Public six-valued enum; Neck is the implicit zero default.
 */
namespace RuneOfAlgiz
{
    public enum SummonKind
    {
        Neck,
        Boar,
        Wolf,
        Hatchling,
        Golem,
        Bat
    }
}
