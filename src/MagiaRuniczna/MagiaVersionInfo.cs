/*
 * Gathers the facts used to tell which plugin build is running and whether players share it.
 * Md5OfFile hashes a DLL to uppercase hex, FindCopies lists plugin DLLs under a folder, and
 * DuplicateWarning combines both, marking the loaded file through SamePath. InfoLine formats the
 * startup line, while Verdict and PeerLine compare this client's version and MD5 with another
 * player's. Failures come back as an empty result plus an error text rather than as exceptions,
 * and SelfTest checks everything on throwaway files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MagiaRuniczna;

internal static class MagiaVersionInfo
{
    /// <summary>
    /// Caps how many found paths are kept, which bounds the length of the duplicate warning.
    /// </summary>
    internal const int MaxCopies = 24;
    /// <summary>
    /// Matches the name prefix and the .dll extension; the self-test checks that a .dll.old file is
    /// not picked up.
    /// </summary>
    internal const string Pattern = "MagiaRuniczna*.dll";

    // MD5 of the file, opened with Read|Write|Delete sharing so the loaded plugin file can be read too.
    internal static string Md5OfFile(string path, out string error)
    {
        // An empty path, a missing file and any I/O exception all return "" with a non-empty
        // error, so callers can test either one.
        error = "";
        try
        {
            if (string.IsNullOrEmpty(path)) { error = "pusta ścieżka"; return ""; }
            if (!File.Exists(path)) { error = "brak pliku"; return ""; }
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(fs);
                var sb = new StringBuilder(32);
                // X2 gives two uppercase hex digits per byte, which is 32 characters for the
                // 16-byte digest.
                for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("X2"));
                return sb.ToString();
            }
        }
        catch (Exception ex) { error = ex.GetType().Name + ": " + ex.Message; return ""; }
    }

    // All MagiaRuniczna*.dll (only .dll, not .dll.old) under root, recursively, sorted, at most MaxCopies.
    internal static List<string> FindCopies(string root, out string error)
    {
        error = "";
        var list = new List<string>();
        try
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) { error = "brak katalogu"; return list; }
            // All subfolders are searched, so copies nested at any depth are found.
            string[] found = Directory.GetFiles(root, Pattern, SearchOption.AllDirectories);
            foreach (string f in found) list.Add(Path.GetFullPath(f));
            // Sorting before trimming makes the kept copies the first 24 paths in case-insensitive
            // order, the same on every run.
            list.Sort(StringComparer.OrdinalIgnoreCase);
            if (list.Count > MaxCopies) list.RemoveRange(MaxCopies, list.Count - MaxCopies);
        }
        catch (Exception ex) { error = ex.GetType().Name + ": " + ex.Message; }
        // After an exception, the paths collected so far are returned together with the error
        // text.
        return list;
    }

    internal static bool SamePath(string a, string b)
    {
        // An empty path never matches anything, not even another empty path.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        // Both sides are normalized to full paths and compared case-insensitively, so relative and
        // absolute forms of one file match. If normalization throws, the error is logged and the
        // raw strings are compared case-insensitively instead.
        try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch (Exception e) { MagiaLog.Site("MagiaVersionInfo#L58", e); return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    }

    // One info line: name, version, DLL path and MD5; an unknown path or MD5 is marked as such.
    internal static string InfoLine(string name, string version, string dllPath, string md5)
    {
        return name + " " + version
            + " | DLL: " + (string.IsNullOrEmpty(dllPath) ? "(nieznana ścieżka)" : dllPath)
            + " | MD5: " + (string.IsNullOrEmpty(md5) ? "(nie udało się policzyć)" : md5);
    }

    // Warning when there is more than one copy: every file with its MD5, the loaded one marked [ZAŁADOWANY].
    // The loaded file's known MD5 is reused, the others are hashed.
    internal static List<string> DuplicateWarning(string loadedPath, List<string> copies, string loadedMd5)
    {
        var lines = new List<string>();
        // Zero or one copy gives an empty list, so nothing is logged for a single install.
        if (copies == null || copies.Count <= 1) return lines;
        lines.Add("UWAGA: w BepInEx\\plugins jest więcej niż jeden plik MagiaRuniczna*.dll (razem: "
            + copies.Count + "; ma być jeden). Gra ładuje tylko jeden z nich, a MD5 pokazuje, czy to ta sama wersja:");
        foreach (string file in copies)
        {
            // If loadedPath is not among the copies, no line is marked as loaded.
            bool loaded = SamePath(file, loadedPath);
            string error;
            // The loaded file's MD5 is reused only when it is known. An empty one falls back to
            // hashing the file, and a failed hash shows the "could not compute" text.
            string md5 = loaded && !string.IsNullOrEmpty(loadedMd5) ? loadedMd5 : Md5OfFile(file, out error);
            lines.Add("  " + (loaded ? "[ZAŁADOWANY] " : "[drugi plik]  ") + file + " | MD5: "
                + (string.IsNullOrEmpty(md5) ? "(nie udało się policzyć)" : md5));
        }
        return lines;
    }

    // Different version or different MD5 gives "niezgodny"; same version with an unknown MD5 has its own verdict.
    internal static string Verdict(string myVer, string myMd5, string theirVer, string theirMd5)
    {
        // Versions are trimmed and compared ordinally, with null treated as empty. A version
        // difference decides the result before any MD5 is looked at.
        if (!string.Equals((myVer ?? "").Trim(), (theirVer ?? "").Trim(), StringComparison.Ordinal))
            return "niezgodny";
        // When the versions match but either MD5 is missing, the files cannot be confirmed equal,
        // so this case gets its own verdict instead of "zgodny".
        if (string.IsNullOrEmpty(myMd5) || string.IsNullOrEmpty(theirMd5))
            return "zgodna wersja, MD5 nieznany";
        // Case is ignored, so an uppercase and a lowercase digest of the same bytes agree.
        return string.Equals(myMd5, theirMd5, StringComparison.OrdinalIgnoreCase) ? "zgodny" : "niezgodny";
    }

    internal static string PeerLine(string player, string theirVer, string theirMd5, string myVer, string myMd5)
    {
        string verdict = Verdict(myVer, myMd5, theirVer, theirMd5);
        string line = "Gracz " + (string.IsNullOrEmpty(player) ? "?" : player) + ": wersja "
            + (string.IsNullOrEmpty(theirVer) ? "?" : theirVer) + ", MD5 "
            + (string.IsNullOrEmpty(theirMd5) ? "(brak)" : theirMd5) + ", " + verdict;
        // Only a mismatch appends this client's own version and MD5 for comparison.
        if (verdict == "niezgodny")
            line += " (u mnie: wersja " + myVer + ", MD5 " + (string.IsNullOrEmpty(myMd5) ? "(brak)" : myMd5) + ")";
        return line;
    }

    // Runs the checks on files in a fresh temporary directory, removed afterwards.
    internal static bool SelfTest(out string detail)
    {
        // A GUID in the folder name keeps each run apart, and the finally block removes the folder
        // even when a check fails or throws.
        string dir = Path.Combine(Path.GetTempPath(), "mr-wersja-test-" + Guid.NewGuid().ToString("N"));
        try { return SelfTestIn(dir, out detail); }
        finally { TryDelete(dir); }
    }

    private static bool TryDelete(string dir)
    {
        // Deletes recursively; a failure is logged and returned as false, and the caller ignores
        // the result.
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); return true; }
        catch (Exception e) { MagiaLog.Site("MagiaVersionInfo#L113", e); return false; }
    }

    private static bool SelfTestIn(string dir, out string detail)
    {
        try
        {
            // Builds a copy at the root, a copy two levels down, and two decoys: a DLL with
            // another name and a .dll.old file.
            Directory.CreateDirectory(Path.Combine(dir, "Obca", "Glebiej"));
            string one = Path.Combine(dir, "MagiaRuniczna.dll");
            string two = Path.Combine(dir, "Obca", "Glebiej", "MagiaRuniczna-stara.dll");
            File.WriteAllBytes(one, new byte[] { (byte)'a', (byte)'b', (byte)'c' });
            File.WriteAllBytes(two, new byte[] { (byte)'a', (byte)'b', (byte)'d' });
            File.WriteAllBytes(Path.Combine(dir, "Inna.dll"), new byte[] { 1 });
            File.WriteAllBytes(Path.Combine(dir, "MagiaRuniczna.dll.old"), new byte[] { 2 });

            string error;
            string md5one = Md5OfFile(one, out error);
            // The expected digests are fixed uppercase hex strings, so this also checks the case
            // and length of the output.
            if (md5one != "900150983CD24FB0D6963F7D28E17F72" || error != "") { detail = "MD5 pliku abc = " + md5one + " " + error; return false; }
            string md5two = Md5OfFile(two, out error);
            if (md5two != "4911E516E5AA21D327512E0C8B197616" || error != "") { detail = "MD5 pliku abd = " + md5two + " " + error; return false; }
            if (Md5OfFile(Path.Combine(dir, "brak.dll"), out error) != "" || error == "") { detail = "brak pliku powinien dać pusty MD5 i opis błędu"; return false; }
            if (Md5OfFile(null, out error) != "" || error == "") { detail = "null powinien dać pusty MD5 i opis błędu"; return false; }

            var copies = FindCopies(dir, out error);
            // Sorted full paths put the root file first, because "MagiaRuniczna.dll" sorts before
            // the "Obca" folder.
            if (copies.Count != 2 || !SamePath(copies[0], one) || !SamePath(copies[1], two))
            { detail = "FindCopies: " + copies.Count + " plików zamiast 2 (rekurencyjnie, bez Inna.dll i .dll.old)"; return false; }
            var nested = FindCopies(Path.Combine(dir, "Obca"), out error);
            if (nested.Count != 1) { detail = "FindCopies w podkatalogu: " + nested.Count + " zamiast 1"; return false; }
            // The nested folder holds one copy, which must produce no warning.
            if (DuplicateWarning(one, nested, md5one).Count != 0) { detail = "jedna kopia nie może dawać ostrzeżenia"; return false; }
            if (FindCopies(Path.Combine(dir, "nie-ma"), out error).Count != 0 || error == "") { detail = "brak katalogu: pusta lista i opis błędu"; return false; }

            var duplicate = DuplicateWarning(one, copies, md5one);
            string joined = string.Join("\n", duplicate.ToArray());
            // Expects the header plus one line per copy, containing both paths, both digests and
            // the loaded marker on the root file.
            if (duplicate.Count != 1 + copies.Count || joined.IndexOf(one, StringComparison.Ordinal) < 0
                || joined.IndexOf(two, StringComparison.Ordinal) < 0 || joined.IndexOf(md5one, StringComparison.Ordinal) < 0
                || joined.IndexOf(md5two, StringComparison.Ordinal) < 0 || joined.IndexOf("[ZAŁADOWANY] " + one, StringComparison.Ordinal) < 0)
            { detail = "ostrzeżenie o dwóch kopiach nie ma ścieżek, MD5 albo znacznika: " + joined; return false; }

            string info = InfoLine("Magia Runiczna", "0.0.1", one, md5one);
            if (info.IndexOf(one, StringComparison.Ordinal) < 0 || info.IndexOf(md5one, StringComparison.Ordinal) < 0 || info.IndexOf('\n') >= 0)
            { detail = "linia informacyjna: " + info; return false; }

            // Covers a lowercase matching MD5, a different MD5, a different version, and a missing
            // MD5 on either side.
            if (Verdict("1.0", md5one, "1.0", md5one.ToLowerInvariant()) != "zgodny"
                || Verdict("1.0", md5one, "1.0", md5two) != "niezgodny"
                || Verdict("1.0", md5one, "1.1", md5one) != "niezgodny"
                || Verdict("1.0", md5one, "1.0", "") != "zgodna wersja, MD5 nieznany"
                || Verdict("1.0", "", "1.0", md5two) != "zgodna wersja, MD5 nieznany")
            { detail = "werdykt zgodny/niezgodny"; return false; }
            string line = PeerLine("Bjorn", "1.0", md5two, "1.0", md5one);
            if (line.IndexOf("Gracz Bjorn: wersja 1.0, MD5 " + md5two + ", niezgodny", StringComparison.Ordinal) != 0)
            { detail = "linia gracza: " + line; return false; }

            detail = "MD5 abc/abd, 2 kopie rekurencyjnie (bez .dll.old), 1 kopia bez ostrzeżenia, brak pliku i katalogu bez wyjątku, werdykt zgodny/niezgodny";
            return true;
        }
        catch (Exception ex) { detail = "wyjątek testu: " + ex.GetType().Name + ": " + ex.Message; return false; }
    }
}
