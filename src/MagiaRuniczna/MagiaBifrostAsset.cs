using System.IO;

namespace MagiaRuniczna
{
    /// <summary>
    /// Plik modelu urządzenia Bifrost (jeszcze niepodłączony).
    /// </summary>
    internal static class MagiaBifrostAsset
    {
        internal const string RelativePath = "assets/bifrost-urzadzenie.glb";

        /// <summary>Diag pliku modelu: brak albo jest, ale niepodłączony.</summary>
        internal static string Look(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath)) return "brak";
            if (!File.Exists(fullPath)) return "brak";
            if (!fullPath.EndsWith(".glb", System.StringComparison.OrdinalIgnoreCase)) return "brak";
            return "jest-niepodlaczony";
        }
    }
}
