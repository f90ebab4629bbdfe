/*
 * Byte-backed enum with twenty-four rune identifiers given explicit contiguous values zero through
 * twenty-three; Light is the zero value, so an unset field of this type reads as Light.
 */
namespace MagiaRuniczna
{
    public enum MagiaRuneId : byte
    {
        Light = 0,
        Wunjo = 1,
        Dance = 2,
        Shelter = 3,
        Berkano = 4,
        Isaz = 5,
        Jeran = 6,
        Eihwaz = 7,
        Kenaz = 8,
        Raidho = 9,
        Fehu = 10,
        Tiwaz = 11,
        Ansuz = 12,
        Algiz = 13,
        Mannaz = 14,
        Uruz = 15,
        Thurisaz = 16,
        Naudiz = 17,
        Laguz = 18,
        Ingwaz = 19,
        Dagaz = 20,
        Gebo = 21,
        Ehwaz = 22,
        Pertho = 23
    }
}
