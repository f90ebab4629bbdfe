/*
 * Reads a major.minor.patch version out of C# source, a csproj, a manifest or a changelog heading,
 * and compares it with a minimum. Try pulls the text between known markers with Pick and hands it
 * to Parse. AtLeast and ChangelogAtLeast both end in NotOlder, which compares the parts one by
 * one. SameEverywhere uses these to require one number across the plugin source, the project and
 * the manifests, and SelfTest runs fixed samples through the same path.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// Znaczniki wersji żyjące obok kodu, a nie wewnątrz dziennika zmian.
    /// </summary>
    internal static class MagiaVersionStamp
    {
        /// <summary>True, gdy wersja w <paramref name="src"/> jest co najmniej <paramref name="minimum"/>.</summary>
        internal static bool AtLeast(string src, string minimum)
        {
            int a, b, c;
            // If no marker is found, the whole string is parsed as a bare version, so "0.41.14" on
            // its own also passes through.
            if (!Try(src, out a, out b, out c) && !Parse(src, out a, out b, out c)) return false;
            return NotOlder(a, b, c, minimum);
        }

        private static bool NotOlder(int a, int b, int c, string minimum)
        {
            int m, n, o;
            // An unparseable minimum makes every comparison return false instead of throwing.
            if (!Parse(minimum, out m, out n, out o)) return false;
            // The first part that differs decides: 0.41.14 against 0.40.972 stops at minor 41 > 40
            // and returns true. Equal versions reach the patch check and pass.
            if (a != m) return a > m;
            if (b != n) return b > n;
            return c >= o;
        }

        /// <summary>Odczyt ze źródła C#, csproj, pliku zbioru lub manifestu.</summary>
        internal static bool Try(string src, out int major, out int minor, out int patch)
        {
            major = minor = patch = 0;
            // Markers are tried in this order. The first one present wins even if its text then
            // fails to parse, because ?? skips only null.
            string v = Pick(src, "PluginVersion = \"", "\"")
                    ?? Pick(src, "<Version>", "</Version>")
                    ?? Pick(src, "\"version_number\": \"", "\"");
            return Parse(v, out major, out minor, out patch);
        }

        private static string Pick(string src, string a, string b)
        {
            if (string.IsNullOrEmpty(src)) return null;
            int i = src.IndexOf(a, StringComparison.Ordinal);
            if (i < 0) return null;
            i += a.Length;
            int j = src.IndexOf(b, i, StringComparison.Ordinal);
            // An empty value between the markers (j == i) or a missing end marker gives null.
            return j <= i ? null : src.Substring(i, j - i);
        }

        private static bool Parse(string v, out int major, out int minor, out int patch)
        {
            major = minor = patch = 0;
            if (string.IsNullOrEmpty(v)) return false;
            var parts = v.Split('.');
            if (parts.Length != 3) return false;
            return int.TryParse(parts[0], out major)
                && int.TryParse(parts[1], out minor)
                && int.TryParse(parts[2], out patch);
        }

        /// <summary>True, gdy <paramref name="text"/> zaczyna się nagłówkiem
        /// <c>## x.y.z …</c>, a ten nagłówek jest co najmniej <paramref name="minimum"/>.</summary>
        internal static bool ChangelogAtLeast(string text, string minimum)
        {
            if (string.IsNullOrEmpty(text)) return false;
            // CRLF is turned into '\n' so the first line ends at '\n', and leading blank lines are
            // skipped.
            string t = text.Replace("\r\n", "\n").TrimStart();
            if (!t.StartsWith("## ", StringComparison.Ordinal)) return false;
            int end = t.IndexOf('\n');
            if (end < 0) end = t.Length;
            string head = t.Substring(3, end - 3).Trim();
            // The version ends at the first space, or else at an em dash: "## 0.41.14 — tytuł"
            // yields "0.41.14".
            int sep = head.IndexOf(' ');
            if (sep < 0) sep = head.IndexOf('—');
            int ma, mi, pa;
            return Parse(sep > 0 ? head.Substring(0, sep).Trim() : head, out ma, out mi, out pa)
                && NotOlder(ma, mi, pa, minimum);
        }

        /// <summary>True, gdy wszystko, co tu wolno czytać, mówi tym samym numerem.</summary>
        internal static bool SameEverywhere(string plugin, string project, string manifestA,
            string manifestB, string manifestC)
        {
            int a, b, c;
            if (!Try(plugin, out a, out b, out c)) return false;
            int x, y, z;
            if (!Try(project, out x, out y, out z) || a != x || b != y || c != z) return false;
            // Besides matching each other, the shared number must reach a fixed floor.
            if (!AtLeast(plugin, "0.40.939")) return false;
            string want = a + "." + b + "." + c;
            string token = "\"version_number\": \"" + want + "\"";
            // Each manifest must contain the exact token, spacing included. manifestA is required,
            // while B and C are checked only when they are not null.
            if (manifestA == null || manifestA.IndexOf(token, StringComparison.Ordinal) < 0) return false;
            if (manifestB != null && manifestB.IndexOf(token, StringComparison.Ordinal) < 0) return false;
            if (manifestC != null && manifestC.IndexOf(token, StringComparison.Ordinal) < 0) return false;
            return true;
        }

        /// <summary>Żywy test samego znacznika i nagłówka dziennika — bez manifestów.</summary>
        internal static bool SelfTest(out string why)
        {
            string denial = "public const string PluginVersion = \"0.41.14\";";
            // The samples test both directions, so a comparison that always passed or always
            // failed is caught. why names the first case that failed.
            if (!AtLeast(denial, "0.40.972")) { why = "nowa wersja nie spełnia progu"; return false; }
            if (AtLeast("public const string PluginVersion = \"0.40.100\";", "0.41.0"))
                { why = "stara wersja przeszła próg"; return false; }
            if (!AtLeast("<Version>0.41.14</Version>", "0.41.13")) { why = "projekt"; return false; }
            if (!ChangelogAtLeast("## 0.41.14 — tytuł\n", "0.40.990"))
                { why = "nagłówek dziennika"; return false; }
            if (ChangelogAtLeast("## 0.40.100\n", "0.41.0")) { why = "stary nagłówek"; return false; }
            why = "wersja czytana ze źródła, próg bez listy numerów";
            return true;
        }
    }
}
