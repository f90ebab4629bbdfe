/*
 * Byte-backed enum whose explicit values reserve zero for None.
 */
namespace MagiaRuniczna
{
    public enum GlyphKind : byte
    {
        None = 0,
        Triangle = 1,
        Circle = 2,
        Square = 3,
        Pentagram = 4
    }
}
