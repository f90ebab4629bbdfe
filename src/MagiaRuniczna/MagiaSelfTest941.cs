/*
 * Runs the 0.42.1 self-test pass. It checks the drawn quick-slot centres from MagiaHud941Rules
 * against the hole centres, then checks exact fragments in the layout source, the geometry JSON
 * and the rules source, plus the section order of the changelog. Checks go through the T delegate,
 * which counts each one and collects failure labels. The result is true only when none failed.
 */
using System;
using System.Text;

namespace MagiaRuniczna
{
    // Testy 0.42.1: pola szybkiego paska na środku swoich wnęk, układ i changelog.
    internal static class MagiaSelfTest941
    {
        /// <summary>
        /// Null reads as empty and CRLF as LF, so the Contains and IndexOf results below do not
        /// depend on line endings.
        /// </summary>
        private static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }

        internal static bool Run(string layoutSrc, string geometriaJson, string rules941Src, string changelog, out string detail, out int checks)
        {
            int n = 0, fail = 0; var sb = new StringBuilder();
            Action<bool, string> T = delegate (bool ok, string what) { n++; if (!ok) { fail++; sb.Append("FAIL ").Append(what).Append("; "); } };
            layoutSrc = N(layoutSrc); geometriaJson = N(geometriaJson); rules941Src = N(rules941Src); changelog = N(changelog);

            T(MagiaHud941Rules.Old940OffX(0) > 10f, "przyczyna: pole 0 w 940 w prawo o " + MagiaHud941Rules.Old940OffX(0).ToString("0.0") + " px grafiki");
            T(MagiaHud941Rules.Old940OffX(3) > 3.5f, "przyczyna: pole 3 (Alt+Z) w 940 w prawo o " + MagiaHud941Rules.Old940OffX(3).ToString("0.0"));
            T(MagiaHud941Rules.Old940OffX(5) < -4f && MagiaHud941Rules.Old940OffY > 1.5f, "przyczyna: pole 5 w lewo, wszystkie za nisko");
            T(geometriaJson.Contains("\"cx\": 381.5") && geometriaJson.Contains("\"side\": 79.0"), "przyczyna: geometria.json – pole 0 wykryte węższe (bok 79)");

            // każde z 6 pól siedzi w środku swojej wnęki
            bool all = true; var det = new StringBuilder();
            // For each of the 6 slots, dx is the drawn centre minus the hole centre and dy is
            // DrawCy minus 235.5. Every offset goes into the label, but the check fails if any
            // exceeds 1 in either axis.
            for (int i = 0; i < 6; i++)
            {
                float dx = MagiaHud941Rules.DrawCx(i) - MagiaHud941Rules.QsHoleCx[i];
                float dy = MagiaHud941Rules.DrawCy - 235.5f;
                det.Append(i).Append(':').Append(dx.ToString("0.0")).Append('/').Append(dy.ToString("0.0")).Append(' ');
                if (Math.Abs(dx) > 1f || Math.Abs(dy) > 1f) all = false;
            }
            T(all, "każde pole ≤ 1 px od środka wnęki (" + det.ToString().Trim() + ")");
            bool okArt = true;
            // The same X offsets scaled by 1.5 must also stay within 1, so each offset must be at
            // most about 0.67 before scaling.
            for (int i = 0; i < 6; i++)
                if (Math.Abs((MagiaHud941Rules.DrawCx(i) - MagiaHud941Rules.QsHoleCx[i]) * 1.5f) > 1f) okArt = false;
            T(okArt, "");
            bool rosnace = true;
            // Neighbouring hole centres must be 95 to 106 apart, which also forces QsHoleCx to
            // increase from slot to slot.
            for (int i = 1; i < 6; i++)
            {
                float pitch = MagiaHud941Rules.QsHoleCx[i] - MagiaHud941Rules.QsHoleCx[i - 1];
                if (pitch < 95f || pitch > 106f) rosnace = false;
            }
            T(rosnace, "");
            T(Math.Abs(MagiaHud941Rules.DrawCy - 235.5f) < 0.01f, "środek pionowy wnęk 235,5 (było 237,5)");
            T(layoutSrc.Contains("QsCx = { 381.5f, 472.5f, 572.5f, 673f, 774f, 867f }"), "QsCx w układzie = QsAssetCx (kotwica skali bez zmian)");
            bool loopOk = true;
            // Expects one literal assignment per slot, e.g. for i = 2: L.Q2 = SqRect(lx, ly, sL,
            // MagiaHud941Rules.DrawCx(2), MagiaHud941Rules.DrawCy, qSide);
            for (int i = 0; i < 6; i++)
                if (!layoutSrc.Contains("L.Q" + i + " = SqRect(lx, ly, sL, MagiaHud941Rules.DrawCx(" + i + "), MagiaHud941Rules.DrawCy, qSide);")) loopOk = false;
            T(loopOk, "");
            T(layoutSrc.Contains("L.EsFoodX = lx + QsCx[0] * sL - qSide * 0.5f;")
              && layoutSrc.Contains("L.EsBottom = FromBottom(sh, ly + QsCy * sL - qSide * 0.5f, qSide);")
              && layoutSrc.Contains("float qsPitchAsset = (QsCx[5] - QsCx[0]) / 5f;"), "układ: skala i pasek ES jak w 940");
            T(layoutSrc.Contains("\"941 quick \"") && layoutSrc.Contains("MagiaHud941Rules.MaxOffPx"),
                "test w grze: każde pole ≤ 1 px od wnęki (X i Y)");
            T(changelog.Contains("Alt+Q") && changelog.Contains("Alt+Z")
              && (changelog.Contains("środku swoich ram") || changelog.Contains("na środku ram")),
                "changelog paczki: wszystkie pola na środku (0.40.973: także jako linia w „Wcześniej”)");
            // If the phrase is found, the quick-bar update heading must appear at or before it,
            // another "## " heading must follow it, and the Norn table heading, if present, must
            // come after it. Without the phrase the check passes.
            int inc = changelog.IndexOf("środku swoich ram", StringComparison.Ordinal);
            int secFix = inc >= 0 ? changelog.LastIndexOf("## Aktualizacja: szybki pasek na środku ram", inc, StringComparison.Ordinal) : -1;
            int secFixEnd = inc >= 0 ? changelog.IndexOf("## ", inc, StringComparison.Ordinal) : -1;
            int secStol = changelog.IndexOf("## Aktualizacja: Stół Norn stoi na ziemi", StringComparison.Ordinal);
            T(inc < 0 || (secFix >= 0 && secFixEnd > inc && (secStol < 0 || secStol > inc)),
                "changelog paczki: poprawka 941 w osobnej aktualizacji (nad 940), dopóki nie zeszła do „Wcześniej” (zasada 5 aktualizacji)");
            // stol must be past index 0, and the text from stol up to the next "## " heading must
            // not contain the quick-bar phrase. The heading search starts 3 characters after stol.
            int stol = changelog.IndexOf("Stół Norn stoi na ziemi", StringComparison.Ordinal);
            int nextSec = stol >= 0 ? changelog.IndexOf("## ", stol + 3, StringComparison.Ordinal) : -1;
            T(stol > 0 && (nextSec < 0 || (nextSec > stol && changelog.Substring(stol, nextSec - stol).IndexOf("środku swoich ram", StringComparison.Ordinal) < 0)),
                "changelog paczki: wgrana aktualizacja 940 bez zmian");
            T(rules941Src.Length > 0 && !rules941Src.Contains("UnityEngine") && !rules941Src.Contains("catch { }"), "strażnik: reguły 941 bez Unity i pustych catch");

            checks = n; detail = fail == 0 ? "OK" : sb.ToString(); return fail == 0;
        }
    }
}
