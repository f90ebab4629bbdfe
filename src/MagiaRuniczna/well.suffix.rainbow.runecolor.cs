/*
 * Self-test for the colour row and its storage. For seven screen sizes it takes the book layout
 * from GrimuarUI and checks that the row lies inside the window, starts below the header and ends
 * above the icon bar. It also checks that every swatch centre hits its own index, that gaps and
 * points outside the row hit nothing, and that Width matches the last swatch. It then checks the Y
 * flip and the lost-event rule. Finally it round-trips Store through a temporary config file.
 * Failures are collected by name, and it returns true only when none were recorded.
 */
using System;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaRuneColorClickSmoke
    {
        internal static bool Run(out string detail)
        {
            StringBuilder bad = new StringBuilder();
            // Records the name of each failed condition instead of stopping, so one run reports
            // every failure.
            Action<bool, string> req = delegate(bool ok, string name) { if (!ok) bad.Append(name).Append("; "); };
            string path = null;
            try
            {
                float[][] caps = new float[][] { new float[] { 1280f, 720f }, new float[] { 1366f, 768f }, new float[] { 1600f, 900f },
                    new float[] { 1920f, 1080f }, new float[] { 2560f, 1440f }, new float[] { 3440f, 1440f }, new float[] { 3840f, 2160f } };
                foreach (float[] c in caps)
                {
                    float sw = c[0], sh = c[1];
                    Rect r = GrimuarUI.RootRect(sw, sh);
                    float s = GrimuarUI.UiScaleFor(sh);
                    float inner = GrimuarUI.InnerOf(r);
                    Rect row = GrimuarUI.ColorRowRect(sw, sh);
                    // Expected header bottom and icon bar top, rebuilt from fixed offsets scaled
                    // by s, so they follow the UI scale.
                    float headerTop = r.y + 14f + 6f + 46f * s;
                    float iy = row.y - 2f * s + 44f * s + 12f * s;
                    string label = ((int)sw).ToString() + "x" + ((int)sh).ToString();
                    req(row.x >= r.x + inner - 0.01f && row.xMax <= r.xMax - inner + 0.01f && row.yMax <= r.yMax && row.width > 0f, "rząd próbek poza oknem Księgi " + label);
                    req(row.y >= headerTop && row.y >= GrimuarUI.HeaderBottomOf(r, s), "rząd próbek zasłonięty przez zakładki " + label);
                    req(iy > row.yMax && iy + 52f * s < r.yMax, "pasek ikon zachodzi na rząd próbek lub wychodzi z okna " + label);
                    // Same scaling as the book row, so at s = 1 swatches are 44 with a gap of 10.
                    float size = 44f * s, gap = 10f * s;
                    for (int n = 0; n <= MagiaRuneColorRules.Count; n++)
                    {
                        Rect t = MagiaRuneColorRow.SwatchRect(row.x, row.y, size, gap, n);
                        req(MagiaRuneColorRow.SwatchAt(row.x, row.y, size, gap, t.center.x, t.center.y) == n,
                            "środek próbki " + n.ToString() + " nie trafia w próbkę " + label);
                        req(t.xMax <= row.xMax + 0.01f && t.yMax <= row.yMax + 0.01f, "próbka " + n.ToString() + " poza rzędem " + label);
                        if (n > 0)
                        {
                            Rect prev = MagiaRuneColorRow.SwatchRect(row.x, row.y, size, gap, n - 1);
                            // The midpoint between neighbouring swatches must hit nothing, proving
                            // the gap is really empty.
                            req(MagiaRuneColorRow.SwatchAt(row.x, row.y, size, gap, (prev.xMax + t.x) * 0.5f, t.center.y) == -1,
                                "przerwa przed próbką " + n.ToString() + " trafia w próbkę " + label);
                        }
                    }
                    // The right edge of the last swatch, measured from row.x, must equal Width, so
                    // layout and drawing agree on the row length.
                    req(Mathf.Abs(MagiaRuneColorRow.SwatchRect(row.x, row.y, size, gap, MagiaRuneColorRules.Count).xMax - row.x - MagiaRuneColorRow.Width(size, gap)) < 0.01f,
                        "szerokość rzędu różni się od położenia ostatniej próbki " + label);
                    req(MagiaRuneColorRow.SwatchAt(row.x, row.y, size, gap, row.x - 1f, row.center.y) == -1
                        && MagiaRuneColorRow.SwatchAt(row.x, row.y, size, gap, row.center.x, row.yMax + 1f) == -1,
                        "punkt poza rzędem trafia w próbkę " + label);
                }
                req(Mathf.Abs(MagiaRuneColorClick.GuiY(1080f, 1f) - 1079f) < 0.001f
                    && Mathf.Abs(MagiaRuneColorClick.GuiY(1080f, 1079f) - 1f) < 0.001f, "oś Y myszy (Input od dołu, IMGUI od góry)");
                req(!MagiaRuneColorClick.ImguiLost(-1000, -1000, 50)
                    && !MagiaRuneColorClick.ImguiLost(10, 10, 12)
                    && !MagiaRuneColorClick.ImguiLost(10, 11, 13)
                    && !MagiaRuneColorClick.ImguiLost(10, -1000, 11)
                    && MagiaRuneColorClick.ImguiLost(10, -1000, 12)
                    && MagiaRuneColorClick.ImguiLost(10, 5, 12), "reguła zgubionego zdarzenia IMGUI");
                // A unique temporary file keeps parallel or repeated runs apart. It is deleted in
                // finally.
                path = Path.Combine(Path.GetTempPath(), "magia-kolor-smoke-" + Guid.NewGuid().ToString("N") + ".cfg");
                // SaveOnConfigSet is turned off so the test exercises Store's own explicit Save
                // path.
                ConfigFile cfg = new ConfigFile(path, true) { SaveOnConfigSet = false };
                ConfigEntry<int> e = cfg.Bind("1 - Grimuar", "KolorRunV1", 0, "smoke");
                req(MagiaRuneColor.Store(e, 3) && e.Value == 3, "zapis koloru w pamięci");
                req(File.Exists(path) && File.ReadAllText(path).Contains("KolorRunV1 = 3"), "zapis koloru do pliku przy wyłączonym SaveOnConfigSet");
                // With SaveOnConfigSet on, the file is written by the library on set, and the 99
                // must land on disk clamped to 10.
                cfg.SaveOnConfigSet = true;
                req(MagiaRuneColor.Store(e, 99) && e.Value == MagiaRuneColorRules.Clamp(99) && File.ReadAllText(path).Contains("KolorRunV1 = " + MagiaRuneColorRules.Clamp(99)),
                    "zapis koloru spoza zakresu przycinany i zapisany");
                // A fresh ConfigFile over the same path must read back the stored 10.
                ConfigFile back = new ConfigFile(path, true);
                req(back.Bind("1 - Grimuar", "KolorRunV1", 0, "smoke").Value == MagiaRuneColorRules.Clamp(99), "wybór wraca po ponownym wczytaniu pliku");
                // A null entry must make Store return false without throwing.
                req(!MagiaRuneColor.Store(null, 1), "zapis do braku wpisu nie wyrzuca wyjątku");
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaRuneColorClickSmoke.Run", ex);
                bad.Append("wyjątek: ").Append(ex.Message).Append("; ");
            }
            finally
            {
                // A failed cleanup is logged and does not turn the result into a failure.
                try { if (path != null && File.Exists(path)) File.Delete(path); }
                catch (Exception ex) { MagiaLog.Site("MagiaRuneColorClickSmoke.Cleanup", ex); }
            }
            // On success the detail is a summary. Otherwise it is the list of failed checks.
            detail = bad.Length == 0 ? "rząd próbek widoczny i klikalny od 1280x720 do 3840x2160, jedna geometria rysowania i trafiania, zapis do pliku" : bad.ToString();
            return bad.Length == 0;
        }
    }
}
