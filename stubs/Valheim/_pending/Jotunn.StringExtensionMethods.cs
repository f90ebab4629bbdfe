// The game's stand-in: StringExtensionMethods placeholder for the Jotunn replacement (the world part owns it).
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}
