/*
 * Public six-valued enum; Skeleton is the implicit zero default.
 */
namespace RuneOfDanceMacabre
{
    public enum SummonKind
    {
        Skeleton,
        Archer,
        Draugr,
        Wraith,
        Ghost,
        Ulv
    }
}
