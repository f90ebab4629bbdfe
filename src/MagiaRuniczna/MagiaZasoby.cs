using System;
using System.IO;

namespace MagiaRuniczna
{
    // Wspólny czytnik danych z folderu zasoby. Kolejność: plik w folderze zasoby obok DLL,
    // potem zasób osadzony w DLL. Dzięki temu plik PNG da się poprawiać bez budowania DLL.
    internal static class MagiaZasoby
    {
        private static string s_dir;
        private static bool s_dirTried, s_loggedMissingDir;

        // Katalog DLL pluginu. Policzony raz (katalog się nie zmienia w trakcie sesji);
        // błąd ustalenia ścieżki trafia do logu, a dane idą wtedy z zasobu w DLL.
        internal static string Dir
        {
            get
            {
                // Even a null result is cached, so after one failure every later call skips the
                // file lookup and goes to the embedded resource.
                if (s_dirTried) return s_dir;
                s_dirTried = true;
                try { s_dir = Path.GetDirectoryName(typeof(MagiaZasoby).Assembly.Location); }
                catch (Exception e) { MagiaLog.Site("Zasoby.Dir", e); }
                return s_dir;
            }
        }

        internal static bool Exists(string nazwa)
        {
            try
            {
                var path = MagiaZasobyRules.Sciezka(Dir, nazwa);
                if (path != null && File.Exists(path)) return true;
                // The file and the embedded resource share one name, e.g.
                // "MagiaRuniczna.Pas.panel_large.png".
                return typeof(MagiaZasoby).Assembly.GetManifestResourceInfo(nazwa) != null;
            }
            catch (Exception e) { MagiaLog.Site("Zasoby.Exists", e); return false; }
        }

        // Strumień danych. Lokalny plik w folderze zasoby obok DLL wygrywa nad zasobem
        // osadzonym; bez pliku wczytuje się zasób z DLL, a bez obu wynik to null.
        internal static Stream Open(string nazwa)
        {
            try
            {
                var path = MagiaZasobyRules.Sciezka(Dir, nazwa);
                if (path != null && File.Exists(path)) return File.OpenRead(path);
                var s = typeof(MagiaZasoby).Assembly.GetManifestResourceStream(nazwa);
                if (s != null) return s;
                // Missing is called with path null when the name was rejected or the folder is
                // unknown; the warning then shows the bare name.
                Missing(nazwa, path);
            }
            catch (Exception e) { MagiaLog.Site("Zasoby.Open", e); }
            return null;
        }

        // Brakujące dane zgłaszamy w dzienniku: brak folderu raz jako błąd,
        // brak pliku co najwyżej jedno ostrzeżenie na nazwę na sesję.
        private static readonly System.Collections.Generic.HashSet<string> s_missing =
            new System.Collections.Generic.HashSet<string>();

        private static void Missing(string nazwa, string p)
        {
            try
            {
                // Sam folder: bez niego nie wczyta się żaden z modeli i tekstur naraz.
                if (!s_loggedMissingDir && Dir != null &&
                    !System.IO.Directory.Exists(System.IO.Path.Combine(Dir, MagiaZasobyRules.Folder)))
                {
                    // The flag is set only after the folder is found to be absent, so a folder
                    // that appears later is still checked.
                    s_loggedMissingDir = true;
                    MagiaRunicznaPlugin.Log?.LogError("[zasoby] BRAK folderu „" + MagiaZasobyRules.Folder +
                        "” obok MagiaRuniczna.dll (" + Dir + "). Modele i tekstury nie wczytają się – wgraj folder " +
                        MagiaZasobyRules.Folder + " razem z DLL.");
                }
                // A null name is recorded as "", so it warns only once.
                if (s_missing.Add(nazwa ?? ""))
                    MagiaRunicznaPlugin.Log?.LogWarning("[zasoby] brak pliku: " + (p ?? nazwa));
            }
            catch (Exception e) { MagiaLog.Site("Zasoby.Missing", e); }
        }
    }

    internal static class MagiaZasobyRules
    {
        internal const string Folder = "zasoby";

        internal static string Sciezka(string dllDir, string nazwa)
        {
            if (string.IsNullOrEmpty(dllDir) || string.IsNullOrEmpty(nazwa)) return null;
            // Any separator or ".." makes the name unusable, so lookups cannot leave the resource
            // folder; such names fall back to the embedded resource.
            if (nazwa.IndexOf('/') >= 0 || nazwa.IndexOf('\\') >= 0 || nazwa.Contains("..")) return null;
            return System.IO.Path.Combine(System.IO.Path.Combine(dllDir, Folder), nazwa);
        }

        internal static bool SelfTest(out string why)
        {
            var p = Sciezka(@"C:\gra\plugins\Telnoza-testmod", "MagiaRuniczna.Pas.panel_large.png");
            bool ok = p != null && p.EndsWith("MagiaRuniczna.Pas.panel_large.png") && p.Contains(Folder) &&
                Sciezka("x", "../a.png") == null && Sciezka("x", "a/b.png") == null && Sciezka(null, "a.png") == null;
            why = ok ? "zasoby: plik w folderze " + Folder + " obok DLL, bez wychodzenia poza folder" : "zła ścieżka zasobu: " + p;
            return ok;
        }
    }
}
