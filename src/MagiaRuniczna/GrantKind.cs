/*
 * Three-valued enum with implicit values zero through two.
 */
namespace MagiaRuniczna
{
    internal enum GrantKind
    {
        Shelter,
        GeboHit,
        Other,
    }
}
