using System.Text;

namespace MagiaRuniczna
{
    // Czysta część pamięci pikseli — bez Unity i bez systemu plików, żeby regułę nazw dało
    // się sprawdzić w SelfTest.
    internal static class MagiaPixelCacheRules
    {
        // Nazwa pliku z klucza i wersji pluginu — znaki inne niż litery, cyfry, '_' i '.' zamieniane na '_'.
        internal static string FileName(string key, string version)
        {
            var sb = new StringBuilder();
            // A null version becomes "0", so the name is still well formed.
            var k = key + "_" + (version ?? "0");
            for (int i = 0; i < k.Length; i++)
            {
                char c = k[i];
                // Characters such as '|' or path separators become '_', so a key cannot escape the
                // cache folder or produce an invalid file name.
                sb.Append(System.Char.IsLetterOrDigit(c) || c == '_' || c == '.' ? c : '_');
            }
            return sb.Append(".px").ToString();
        }

        internal static bool SelfTest(out string why)
        {
            why = "nazwa pamięci tekstur";
            var n1 = FileName("kamien|768x384", "0.42.30");
            // "kamien|768x384" with "0.42.30" must become "kamien_768x384_0.42.30.px", keeping the
            // dots of the version.
            if (n1.IndexOf('|') >= 0 || !n1.EndsWith(".px") || n1.IndexOf("0.42.30", System.StringComparison.Ordinal) < 0) return false;
            // ten sam klucz w nowej wersji pluginu to nowy plik
            if (FileName("x", "0.42.30") == FileName("x", "0.42.31")) return false;
            why = "pamięć tekstur ok";
            return true;
        }
    }
}
