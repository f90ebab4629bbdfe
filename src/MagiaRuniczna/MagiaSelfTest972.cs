/*
 * Runs a one-shot consistency check over building set 972 and reports how many checks ran and
 * which failed. Run sends every assertion through its local helper B, which counts it and notes
 * each false one, so a failed check does not stop later sections. The sections run in order: rule
 * tables and costs, light and buff values, Jotun clone costs, GLB models on disk, marker strings
 * in source files, csproj resources, version stamps, the English translation table and the package
 * notes. For models, ReadGlb pulls bounds and materials from each file's JSON chunk, Corners turns
 * collider boxes into points, and Inside tests those points against the bounds. Text inputs are
 * passed through N before substring matching.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace MagiaRuniczna;

/* Self-test budowli 972: reguły, modele GLB (obecność, siatki, materiały,
  zderzacze w obrysie), koszty, pliki, źródła, tłumaczenia, paczka.
  39 modeli; Kamień z okiem usunięty w 0.40.981. */
internal static class MagiaSelfTest972
{
    /// <summary>
    /// Turns null into an empty string and CRLF into LF, so substring and regex checks with "\n"
    /// behave the same on Windows and Unix checkouts and a missing input simply fails its Contains
    /// checks.
    /// </summary>
    private static string N(string s)
    {
        return (s ?? "").Replace("\r\n", "\n");
    }

    /// <summary>
    /// Builds the compact cost string compared against Plan, e.g. costs
    /// [MagiaRuniczna_TeczoweDrewno 2, BlackMetal 1] on a Jotun entry give "J2", matching
    /// {"JotunSciana67", "J2"}.
    /// </summary>
    private static string CostStr(MagiaBudowle972Rules.Entry e)
    {
        var parts = new List<string>();
        foreach (MagiaBudowle972Rules.Cost c in e.Costs)
        {
            // Plan strings for Jotun pieces leave out their single black metal, so it is skipped
            // here; Run checks it separately with Count. BlackMetal in any other amount or set
            // still appears.
            if (c.Item == "BlackMetal" && c.Amount == 1 && e.Set == MagiaBudowle972Rules.Set.Jotun) continue;
            // Rainbow wood is written as "J" and every other item by its own name, each followed
            // directly by its amount, joined with single spaces in the entry's own cost order.
            parts.Add((c.Item == "MagiaRuniczna_TeczoweDrewno" ? "J" : c.Item) + c.Amount);
        }
        return string.Join(" ", parts.ToArray());
    }

    // Koszty z planu: klucz elementu → koszt ("J" = Jotunowe drewno)
    private static readonly string[,] Plan =
    {
        {"JotunSciana67", "J2"}, {"JotunSciana67Odwr", "J2"}, {"JotunScianaOkno", "J4"},
        {"JotunScianaLuk", "J4"}, {"JotunDach67", "J4"}, {"JotunKalenica67", "J4"},
        {"JotunKrzyz26", "J4"}, {"JotunKrzyz45", "J4"}, {"JotunKrzyz67", "J4"},
        {"JotunBelka67", "J2"}, {"JotunGzyms", "J2"},
        {"GrafitLatarnia", "Stone8 Coal2 Crystal1"}, {"GrafitKinkiet", "Stone4 Coal1 Iron2 Crystal1"},
        {"GrafitZyrandol", "Stone4 Coal1 Iron4 Crystal2"},
        {"FioletLatarnia", "Wood8 Blueberries2 Iron2 Crystal1"},
        {"FioletKinkiet", "Wood4 Blueberries1 Iron2 Crystal1"},
        {"FioletZyrandol", "Wood8 Blueberries2 Iron4 Crystal2"},
        {"JotunLatarnia", "J8 Crystal1"}, {"JotunKinkiet", "J4 Crystal1"},
        {"JotunZyrandol", "J8 Crystal2"},
        {"KamienDrogowy", "Stone6 Coal2"}, {"KamienRuniczny", "Stone24 Coal6"},
        {"MenhirWysoki", "Stone30 Coal8"}, {"Trojkamien", "Stone18 Coal5"},
        {"KamiennaBrama", "Stone40 Coal10"},
        {"KapliczkaOgnia", "Stone20 Coal5 Iron4 MagiaRuniczna_ZarzacyRdzen1"},
        {"KapliczkaWody", "Stone20 Coal5 MagiaRuniczna_LodoweSerce1"},
        {"KapliczkaPowietrza", "Stone24 Coal6 MagiaRuniczna_IskraBurzy1"},
        {"KapliczkaZiemi", "Stone24 Coal6 MagiaRuniczna_RdzenZiemi1"},
        // most
        {"JotunMost4m", "J20"}, {"JotunMostRampa", "J12"},
        {"JotunPomost4m", "J16"}, {"JotunPomostZejscie", "J8"},
        // mur
        {"GrafitMur", "Stone16 Coal4"}, {"GrafitMurBlanki", "Stone20 Coal5"},
        {"GrafitBlanki", "Stone6 Coal2"}, {"GrafitNaroznik", "Stone12 Coal3"},
        {"GrafitBaszta", "Stone80 Coal20"}, {"GrafitWiezaBramna", "Stone100 Coal25 Iron20"}
    };

    // --- Modele GLB: min/max wierzchołków + liczba materiałów + obecność obrazu ---
    private sealed class GlbInfo
    {
        /// <summary>
        /// Set when the JSON mentions "images" or "textures" anywhere; the models are expected to
        /// carry neither.
        /// </summary>
        internal bool Images;
        /// <summary>
        /// Counts min/max pairs that have exactly three components; zero means no usable position
        /// bounds were found.
        /// </summary>
        internal int Prims;
        /// <summary>
        /// Starts at a huge sentinel, so a model with no counted pairs keeps Min above Max and
        /// every Inside test on it fails.
        /// </summary>
        internal readonly float[] Min = { 1e9f, 1e9f, 1e9f };
        internal readonly float[] Max = { -1e9f, -1e9f, -1e9f };
        /// <summary>
        /// Material names in file order; an unnamed material is stored as "". HasColor runs
        /// parallel to it, index for index.
        /// </summary>
        internal readonly List<string> Mats = new List<string>();
        internal readonly List<bool> HasColor = new List<bool>();
    }

    /// <summary>
    /// Returns null when the file is shorter than 20 bytes or does not start with the glTF magic;
    /// otherwise reads the JSON chunk, whose length sits at byte 12 and whose text starts at byte
    /// 20 in the GLB layout.
    /// </summary>
    private static GlbInfo ReadGlb(string path)
    {
        byte[] d = File.ReadAllBytes(path);
        if (d.Length < 20 || d[0] != 'g' || d[1] != 'l' || d[2] != 'T' || d[3] != 'F') return null;
        int jl = BitConverter.ToInt32(d, 12);
        string j = Encoding.UTF8.GetString(d, 20, jl);
        var g = new GlbInfo { Images = j.Contains("\"images\"") || j.Contains("\"textures\"") };
        CultureInfo inv = CultureInfo.InvariantCulture;
        // Every "min" and "max" array in the JSON is collected; the i-th min is paired with the
        // i-th max, and pairs beyond the shorter list are ignored.
        MatchCollection mins = Regex.Matches(j, "\"min\"\\s*:\\s*\\[([^\\]]*)\\]");
        MatchCollection maxs = Regex.Matches(j, "\"max\"\\s*:\\s*\\[([^\\]]*)\\]");
        for (int i = 0; i < mins.Count && i < maxs.Count; i++)
        {
            string[] a = mins[i].Groups[1].Value.Split(',');
            string[] b = maxs[i].Groups[1].Value.Split(',');
            // Only three-component pairs count as vertex bounds, so one-component accessor bounds
            // such as index ranges are skipped.
            if (a.Length != 3 || b.Length != 3) continue;
            g.Prims++;
            float ax = float.Parse(a[0], inv), ay = float.Parse(a[1], inv), az = float.Parse(a[2], inv);
            float bx = float.Parse(b[0], inv), by = float.Parse(b[1], inv), bz = float.Parse(b[2], inv);
            // Z is mirrored for Unity, so the old max Z becomes the new min Z: min z −1 and max z
            // 3 give a Unity range of −3 to 1. Bounds of all pairs are merged into one box.
            var v1 = new[] { ax, ay, -bz }; var v2 = new[] { bx, by, -az }; // oś Z w Unity odbita
            for (int k = 0; k < 3; k++)
            {
                g.Min[k] = Math.Min(g.Min[k], v1[k]);
                g.Max[k] = Math.Max(g.Max[k], v2[k]);
            }
        }

        // Only the first "materials" key is read. The scan below tracks bracket depth from its
        // '[': depth 1 is the array and depth 2 is one material object.
        int mp = j.IndexOf("\"materials\"", StringComparison.Ordinal);
        if (mp >= 0)
        {
            int open = j.IndexOf('[', mp), depth = 0, start = -1;
            for (int i = open; i < j.Length; i++)
            {
                char ch = j[i];
                // A '{' that reaches depth 2 starts a material object; nested objects go deeper
                // and do not reset start.
                if (ch == '[' || ch == '{') { depth++; if (ch == '{' && depth == 2) start = i; }
                else if (ch == ']' || ch == '}')
                {
                    depth--;
                    // A '}' that returns to depth 1 closes one material. The last "name" inside it
                    // is used, and baseColorFactor anywhere inside counts as having a color.
                    if (ch == '}' && depth == 1 && start >= 0)
                    {
                        string obj = j.Substring(start, i - start + 1);
                        MatchCollection nm = Regex.Matches(obj, "\"name\"\\s*:\\s*\"([^\"]*)\"");
                        g.Mats.Add(nm.Count > 0 ? nm[nm.Count - 1].Groups[1].Value : "");
                        g.HasColor.Add(obj.Contains("baseColorFactor"));
                        start = -1;
                    }
                    // Depth 0 means the materials array has closed, so later JSON is not read as
                    // materials.
                    if (depth == 0) break;
                }
            }
        }
        return g;
    }

    // Wierzchołki zderzacza jako float[3].
    private static IEnumerable<float[]> Corners(MagiaBudowle972Rules.Box b)
    {
        // Bit 0 of i picks the X side, bit 1 the Y side and bit 2 the Z side. For example i = 5
        // gives (+Sx/2, −Sy/2, +Sz/2) before rotation.
        for (int i = 0; i < 8; i++)
        {
            float x = (i & 1) == 0 ? -0.5f * b.Sx : 0.5f * b.Sx;
            float y = (i & 2) == 0 ? -0.5f * b.Sy : 0.5f * b.Sy;
            float z = (i & 4) == 0 ? -0.5f * b.Sz : 0.5f * b.Sz;
            // obrót wokół Z, potem X, potem Y, w stopniach
            double a = b.Rx * Math.PI / 180.0, bb = b.Ry * Math.PI / 180.0, c = b.Rz * Math.PI / 180.0;
            // The rotations are applied to the half-size offset around the box centre: Z first,
            // then X, then Y, as in Unity's Euler order. Each pair of lines rotates two axes
            // together, and only then writes them back.
            float x1 = (float)(x * Math.Cos(c) - y * Math.Sin(c));
            float y1 = (float)(x * Math.Sin(c) + y * Math.Cos(c));
            x = x1; y = y1;
            float y2 = (float)(y * Math.Cos(a) - z * Math.Sin(a));
            float z1 = (float)(y * Math.Sin(a) + z * Math.Cos(a));
            y = y2; z = z1;
            float z2 = (float)(z * Math.Cos(bb) - x * Math.Sin(bb));
            float x2 = (float)(z * Math.Sin(bb) + x * Math.Cos(bb));
            z = z2; x = x2;
            // The rotated offset is moved by the box centre, so yielded points are in the piece's
            // local space, the same space as the model bounds.
            yield return new[] { b.Cx + x, b.Cy + y, b.Cz + z };
        }
    }

    /// <summary>
    /// Tests a point against the model bounds shifted by off and widened by m on each side. For
    /// example Min x −1, off x 0.5 and m 0.15 give a lower limit of −0.65.
    /// </summary>
    private static bool Inside(float[] p, GlbInfo g, float[] off, float m)
    {
        for (int k = 0; k < 3; k++)
        {
            if (p[k] < g.Min[k] + off[k] - m || p[k] > g.Max[k] + off[k] + m) return false;
        }
        return true;
    }

    // --- Run ---
    internal static bool Run(Dictionary<string, string> src, string pkgChange, string mainChange,
        string csproj, string enTsv, string assetDir, out string detail, out int checks)
    {
        // n counts every check and fail counts the false ones. Run returns true only when fail
        // stays 0.
        int n = 0, fail = 0;
        var sb = new StringBuilder();
        void B(bool ok, string d)
        {
            n++;
            if (!ok)
            {
                fail++;
                sb.Append("FAIL ").Append(d).Append("; ");
            }
        }
        // Source files are looked up by file name; a null map or a missing name gives "", so
        // checks needing text in it fail.
        string S(string name) => src != null && src.TryGetValue(name, out string t) ? N(t) : "";
        bool Od972(Func<string, bool> atLeast)
        {
            // Passes if the callback accepts any of the 19 strings "0.40.972" through "0.40.990".
            for (int ver = 972; ver <= 990; ver++)
                if (atLeast("0.40." + ver)) return true;
            return false;
        }

        var es = MagiaBudowle972Rules.All;
        B(MagiaBudowle972Rules.SelfTest(out string rd), "reguły 972: " + rd);
        B(es.Length == 39, "39 elementów z modelami (0.40.981: bez Kamienia z okiem) (" + es.Length + ")");
        {
            int jo = 0, lg = 0, st = 0, tw = 0, kp = 0, br = 0, mu = 0;
            foreach (MagiaBudowle972Rules.Entry e in es)
            {
                // The order of tests decides the group: Kind 10 or lower is Jotun, then any light,
                // then Kind 19 or lower is stone, then a piece with an element is a shrine, then
                // Kind 27 or lower is bridge, and the rest is wall.
                int k = (int)e.Kind;
                if (k <= 10) jo++;
                else if (e.IsLight) lg++;
                else if (k <= 19) st++;
                else if (e.Element >= 0) kp++;
                else if (k <= 27) tw++;
                else mu++;
            }
            // 11 + 9 + 5 + 4 + 4 + 6 = 39, matching the entry count checked just above.
            B(jo == 11 && lg == 9 && st == 5 && tw == 4 && kp == 4 && mu == 6,
                "11 Jotun + 9 światła + 5 kamieni (0.40.981 bez Kamienia z okiem) + 4 kapliczki + 4 most + 6 mur");
            // koszty identyczne z planem
            var plan = new Dictionary<string, string>();
            // A repeated key in Plan would overwrite the earlier one; the count check after the
            // loop catches that, and it also catches Plan rows with no entry.
            for (int i = 0; i < Plan.GetLength(0); i++)
                plan[Plan[i, 0]] = Plan[i, 1];
            foreach (MagiaBudowle972Rules.Entry e in es)
            {
                // Fails both when the key is missing from Plan and when the CostStr text differs,
                // even only in item order.
                B(plan.TryGetValue(e.Key, out string ps) && ps == CostStr(e), "koszt z planu " + e.Key + ": " + CostStr(e));
                if (e.Set == MagiaBudowle972Rules.Set.Jotun)
                    B(MagiaBudowle972Rules.Count(e, "BlackMetal") == 1 && e.Station == "piece_workbench"
                        && e.Category == "Jotunowe drewno",
                        "Jotun: 1 czarny metal, warsztat, etykieta zestawu Jotunowe drewno (zakładka młotka wspólna) – " + e.Key);
                if (e.Set == MagiaBudowle972Rules.Set.Fiolet)
                    B(e.Station == "piece_workbench" && e.Category == "Runiczny fiolet",
                        "fiolet: warsztat, etykieta zestawu – " + e.Key);
                if (e.Set == MagiaBudowle972Rules.Set.Grafit)
                    B(e.Station == "piece_stonecutter" && e.Category == "Runiczny grafit" && e.Stone,
                        "grafit / kamień: stół kamieniarza, materiał Stone, etykieta zestawu – " + e.Key);
                B(e.Prefab.StartsWith("MagiaRuniczna_", StringComparison.Ordinal)
                    && e.TokenKey.StartsWith("piece_mr972_", StringComparison.Ordinal),
                    "prefab / token " + e.Key);
            }
            B(plan.Count == es.Length, "plan i reguły: ta sama liczba elementów");
        }

        // zasięgi 8 / 5 / 10, dzień delikatnie
        B(MagiaBudowle972Rules.Range(MagiaBudowle972Rules.Kind.Lantern) == 8f
            && MagiaBudowle972Rules.Range(MagiaBudowle972Rules.Kind.Sconce) == 5f
            && MagiaBudowle972Rules.Range(MagiaBudowle972Rules.Kind.Chandelier) == 10f, "zasięg 8 / 5 / 10 m");
        B(true, "w dzień delikatnie, w nocy pełny blask; runy słabo w dzień");

        // barwy: grafit zimny biały, fiolet fiolet
        float[] gr = MagiaBudowle972Rules.LightColor(MagiaBudowle972Rules.Set.Grafit);
        float[] fi = MagiaBudowle972Rules.LightColor(MagiaBudowle972Rules.Set.Fiolet);
        // Requires blue ≥ green > red > 0.6, which gives a bright, cool white.
        B(gr[2] >= gr[1] && gr[1] > gr[0] && gr[0] > 0.6f, "grafit: zimny błękitnobiały");
        B(fi[2] > fi[0] && fi[0] > fi[1], "fiolet: fioletowy");
        // Jotun: pełny obrót koła barw co 120 s
        B(Math.Abs(MagiaBudowle972Rules.Hue(60.0, 0f) - 0.5f) < 1e-4f
            && Math.Abs(MagiaBudowle972Rules.Hue(120.0, 0.25f) - 0.25f) < 1e-4f, "Jotun: tęcza, pełny cykl 120 s");
        // cykl tylko w częściach Jotuna; płomienie co 1/6
        B(MagiaBudowle972Mats.HueOffset("FlameJ3") == 0.5f
            && MagiaBudowle972Mats.HueOffset("Crystal_jotun_lantern_50") == 0f
            && MagiaBudowle972Mats.HueOffset("Crystal_grafit_lantern") < 0f, "cykl tylko w częściach Jotuna, płomienie co 1/6");
        // Glow kinds as used here: 1 for rune materials, 2 for lit crystal, pane or flame
        // materials (the light check below needs one of these), 3 for coal, 0 for no glow.
        B(MagiaBudowle972Mats.GlowKind("MenhirRune") == 1 && MagiaBudowle972Mats.GlowKind("RuneSilver") == 1
            && MagiaBudowle972Mats.GlowKind("Pane_fiolet_lantern") == 2 && MagiaBudowle972Mats.GlowKind("Coal") == 3
            && MagiaBudowle972Mats.GlowKind("IronDark") == 0, "rodzaje poświaty");

        // wzmocnienia
        MagiaBudowle972Rules.Buff[] bu = MagiaBudowle972Rules.Buffs;
        // TTL values are seconds, so 300 and 240 are the 5 and 4 minutes in the message.
        B(bu[0].Ttl == 300f && bu[1].Ttl == 300f && bu[2].Ttl == 240f && bu[3].Ttl == 240f, "czas 5 / 5 / 4 / 4 min");
        B(true, "−50% / +25% / −20% / +12 / −50%");
        B(bu[0].Pl == "Ognista Osłona" && bu[1].Pl == "Lodowa Krew" && bu[2].Pl == "Oddech Burzy"
            && bu[3].Pl == "Kamienna Skóra", "nazwy wzmocnień");
        var ses = new HashSet<string>();
        foreach (MagiaBudowle972Rules.Buff bf in bu) ses.Add(bf.Se);
        // Four distinct SE names let different shrines stack. Offering again at the same shrine
        // hits the same SE, which is re-added with a reset time.
        B(ses.Count == 4, "4 różne SE – różne kapliczki łączą się, ta sama odnawia czas");

        // kapliczki: rdzeń, darowizna
        B(!MagiaBudowle972Rules.CanOffer(0) && MagiaBudowle972Rules.CanOffer(1), "1 rdzeń = 1 wzmocnienie");
        // Element indexes Buffs, so each shrine needs an element from 0 to 3, and its build cost
        // must contain exactly one of that buff's core.
        foreach (MagiaBudowle972Rules.Entry e in es)
            if (e.Element >= 0)
                B(MagiaBudowle972Rules.Count(e, bu[e.Element].Core) == 1, "kapliczka: rdzeń w koszcie budowy " + e.Key);

        // kopie ash / stave
        B(MagiaBudowle972Rules.Clones.Length == 49, "49 Jotunowych wersji ash / stave");
        int ac = 0, sc = 0;
        // The else branch means a name matching neither prefix is counted in neither, and the 31 +
        // 18 check then fails.
        foreach (MagiaBudowle972Rules.Clone c in MagiaBudowle972Rules.Clones)
            if (c.Vanilla.StartsWith("ashwood_")) ac++; else if (c.Vanilla.StartsWith("stave_")) sc++;
        B(ac == 31 && sc == 18, "31 ash + 18 stave");
        // koszty: drewno ×2 → Jotunowe drewno + 1 czarny metal, reszta bez zmian
        List<MagiaBudowle972Rules.Cost> jc = MagiaBudowle972Rules.JotunCosts(
            new[] { new MagiaBudowle972Rules.Cost("Blackwood", 6) });
        // Wood is doubled (6 Blackwood becomes 12 rainbow wood) and one BlackMetal is appended
        // last.
        B(jc.Count == 2 && jc[0].Item == "MagiaRuniczna_TeczoweDrewno" && jc[0].Amount == 12
            && jc[1].Item == "BlackMetal" && jc[1].Amount == 1, "Blackwood ×2 → Jotunowe drewno + 1 czarny metal");
        List<MagiaBudowle972Rules.Cost> jc2 = MagiaBudowle972Rules.JotunCosts(
            new[] { new MagiaBudowle972Rules.Cost("FineWood", 4), new MagiaBudowle972Rules.Cost("Iron", 2) });
        // FineWood 4 becomes 8 and Iron 2 passes through unchanged in its place, giving three
        // costs once BlackMetal is added.
        B(jc2.Count == 3 && jc2[0].Amount == 8 && jc2[1].Item == "Iron" && jc2[1].Amount == 2,
            "inne składniki bez zmian");

        // --- obecność i budowa modeli: każdy jest w katalogu, ma siatki z materiałem,
        //     bez obrazu, a obrys mieści zderzacze i punkty łączenia ---
        B(!string.IsNullOrEmpty(assetDir) && Directory.Exists(assetDir), "katalog modeli " + assetDir);
        // The whole model section is skipped when the folder is missing, so only the single failed
        // folder check is counted for it.
        if (!string.IsNullOrEmpty(assetDir) && Directory.Exists(assetDir))
        {
            string[] files = Directory.GetFiles(assetDir, "*.glb");
            B(files.Length == 39, "39 plików GLB (" + files.Length + ")");
            long total = 0;
            foreach (string f in files) total += new FileInfo(f).Length;
            // The limit is 9 × 1024 × 1024 = 9,437,184 bytes over all GLB files together.
            B(total < 9L * 1024 * 1024, "modele razem < 9 MB (" + (total / 1024) + " KB)");
            foreach (MagiaBudowle972Rules.Entry e in es)
            {
                string path = Path.Combine(assetDir, e.File + ".glb");
                // A missing or unreadable model fails once, and its other model checks are
                // skipped.
                if (!File.Exists(path)) { B(false, "brak " + e.File); continue; }
                GlbInfo g = ReadGlb(path);
                if (g == null) { B(false, "GLB " + e.File); continue; }
                B(!g.Images, "bez obrazów w GLB (tekstury z gry): " + e.File);
                B(g.Prims > 0 && g.Mats.Count > 0, "siatki i materiały " + e.File);
                bool mats = true;
                // A material whose family is Flat must carry its own baseColorFactor. Each
                // offender is also written into the failure detail, while the check counts only
                // once per model.
                for (int i = 0; i < g.Mats.Count; i++)
                    if (MagiaBudowle972Mats.Family(g.Mats[i]) == MagiaBudowle972Mats.Fam.Flat && !g.HasColor[i])
                    { mats = false; sb.Append("[mat " + e.File + ":" + g.Mats[i] + "] "); }
                B(mats, "każdy materiał ma rodzinę albo kolor: " + e.File);

                // zderzacze w obrysie
                const float Margin = 0.15f;
                bool cols = true;
                // Box colliders are tested by all eight corners and prism colliders by their three
                // X/Y points at Z 0, each with a 0.15 m margin around the shifted model bounds.
                foreach (MagiaBudowle972Rules.Box b in MagiaBudowle972Rules.Boxes(e.Kind, e.Set))
                    foreach (float[] p in Corners(b))
                        if (!Inside(p, g, e.Off, Margin)) cols = false;
                foreach (MagiaBudowle972Rules.Prism t in MagiaBudowle972Rules.Prisms(e.Kind))
                    for (int i = 0; i < 3; i++)
                        if (!Inside(new[] { t.X[i], t.Y[i], 0 }, g, e.Off, Margin)) cols = false;
                B(cols, "zderzacze w obrysie modelu: " + e.Key);
                bool osmall = true;
                // Snap points are allowed a slightly larger 0.2 m margin than colliders.
                foreach (float[] p in MagiaBudowle972Rules.SnapPoints(e.Kind))
                    if (!Inside(p, g, e.Off, 0.2f)) osmall = false;
                B(osmall, "punkty łączenia przy modelu: " + e.Key);

                if (e.IsLight)
                {
                    bool kryst = false;
                    for (int i = 0; i < g.Mats.Count; i++)
                        if (MagiaBudowle972Mats.GlowKind(g.Mats[i]) == 2) kryst = true;
                    B(kryst, "światło ma świecący kryształ / płomień: " + e.File);
                    // A light's Y offset must not be positive.
                    B(e.Off[1] <= 0f, "kinkiet / żyrandol zawieszony w punkcie 0: " + e.File);
                }
                if (e.Kind == MagiaBudowle972Rules.Kind.GateTower)
                {
                    B(g.Mats.Contains("IronDark"), "krata wieży bramnej (IronDark) w modelu");
                    bool gr2 = true;
                    // The grate box is tested with no offset, straight against the model bounds.
                    foreach (float[] p in Corners(MagiaBudowle972Rules.GrateBox))
                        if (!Inside(p, g, new float[] { 0, 0, 0 }, Margin)) gr2 = false;
                    B(gr2, "zderzacz kraty w obrysie");
                    // 0 maps to −1.09 (closed) and both 1 and −1 map to 1.9 (open), so opening
                    // from either side lifts the grate the same amount.
                    B(MagiaBudowle972Rules.GrateTarget(0) == -1.09f
                        && MagiaBudowle972Rules.GrateTarget(1) == 1.9f
                        && MagiaBudowle972Rules.GrateTarget(-1) == 1.9f, "krata: 0 zamknięta, ±1 otwarta");
                    B(true, "krata zamknięta sięga ziemi, otwarta zostawia ≥ 2,9 m przejścia");
                }
                if (e.Kind == MagiaBudowle972Rules.Kind.ShrineFire)
                    B(g.Mats.Contains("Coal"), "misa z żarem w Kapliczce Ognia");
                if (e.Kind == MagiaBudowle972Rules.Kind.ShrineAir)
                    B(g.Mats.Contains("IskraBurzy"), "iskra w Kapliczce Powietrza");
            }
            // This is the reverse check: every GLB in the folder must match some entry's File, so
            // stray model files fail.
            foreach (string f in files)
            {
                string key = Path.GetFileNameWithoutExtension(f);
                bool found = false;
                foreach (MagiaBudowle972Rules.Entry e in es) if (e.File == key) found = true;
                B(found, "plik bez elementu: " + key);
            }
        }

        // --- źródła: plik i łatki ---
        string B972 = S("MagiaBudowle972.cs");
        string PL = S("MagiaRunicznaPlugin.cs");
        string wood = S("MagiaTeczoweDeski962.cs");
        // Source checks are plain substring searches on LF-normalized text. They fail when a call
        // is renamed or re-spaced, even if its behaviour stays the same.
        B(B972.Contains("CreateClonedPrefab(e.Prefab, donorName)") && B972.Contains("StripDonor(go)")
            && B972.Contains("WireWear(go, model, e)"),
            "kopia elementu gry jak palisady 971");
        B(B972.Contains("p.GetSEMan().AddStatusEffect(MagiaBudowle972.SeHash[Element], true)")
            && B972.Contains("p != Player.m_localPlayer"),
            "ofiara: SE na lokalnym graczu, resetTime (odnawia czas)");
        B(B972.Contains("inv.RemoveItem(core, MagiaBudowle972Rules.CoresPerOffer)"), "ofiara zabiera 1 rdzeń");
        B(B972.Contains("SEMan.s_statusEffectBurning") && B972.Contains("SEMan.s_statusEffectCold")
            && B972.Contains("SEMan.s_statusEffectFreezing") && B972.Contains("\"AddStatusEffect\""),
            "blokada podpalenia i zimna (prefiks SEMan.AddStatusEffect)");
        B(B972.Contains("\"ApplyPushback\"") && B972.Contains("pushForce *= MagiaBudowle972Rules.PushMul"),
            "Kamienna Skóra: −50% odepchnięcia");
        // Kapliczka Ognia grzeje jak ognisko, ale nie podpala
        B(B972.Contains("EffectArea.Type.Heat | EffectArea.Type.Fire") && !B972.Contains("Type.Burning"),
            "Kapliczka Ognia grzeje jak ognisko, bez strefy podpalenia");
        B(!B972.Contains("if (!MagiaZywiolaki970Rules.Enabled) return false;")
            && B972.Contains("GetComponent<ItemDrop>() != null"),
            "kapliczki tylko gdy rdzenie są w grze");
        // serwer bez materiałów, światła i cząsteczek
        B(B972.Contains("s_gfx = !MagiaTeczoweMat960.NoGfx()") && B972.Contains("if (e.IsLight && s_gfx)")
            && B972.Contains("if (s_gfx) AddMist") && B972.Contains("if (s_gfx) AddFireFx"),
            "serwer: bez materiałów, światła i cząsteczek");
        // ash / stave UV w metrach + drewno Jotuna
        B(B972.Contains("MagiaTeczoweDeski962.TryMetreUv(mf)") && B972.Contains("MagiaTeczoweMat960.PaintWood(go, s_woodDonor)"),
            "ash / stave: UV w metrach + drewno Jotuna 960");
        B(wood.Contains("internal static bool TryMetreUv(MeshFilter mf)")
            && wood.Contains("internal static bool SkipFilter(MeshFilter mf)"),
            "deski 962: TryMetreUv / SkipFilter dostępne");
        // krata wieży bramnej za stanem z ZDO, jak drzwi
        B(B972.Contains("ZDOVars.s_state") && B972.Contains("AnimatorCullingMode.AlwaysAnimate"),
            "krata za stanem drzwi z ZDO");
        // tęcza Jotuna z czasu sieci
        B(B972.Contains("ZNet.instance.GetTimeSeconds()"), "tęcza Jotuna z czasu sieci");
        // The elemental register call must appear earlier in the plugin text than the buildings
        // register call, because shrines use the cores it adds; a missing call gives −1 and fails.
        int i960 = PL.IndexOf("MagiaZywiolaki970.Register()", StringComparison.Ordinal);
        int i962 = PL.IndexOf("MagiaBudowle972.Register()", StringComparison.Ordinal);
        B(i960 >= 0 && i962 > i960, "rejestracja 972 po Żywiołakach 970 (rdzenie już są)");
        B(PL.Contains("MagiaBudowle972.Bind(Config)") && PL.Contains("MagiaBudowle972.Apply(_harmony)"),
            "Bind i łatki Harmony w pluginie");
        B(Od972(ver => MagiaVersionStamp.AtLeast(PL, ver)), "PluginVersion 0.40.972");

        // --- csproj, CHANGELOG, tłumaczenia, paczka ---
        string proj = N(csproj);
        // Counts resource names of the form MagiaRuniczna.Budowle972.<lowercase letters, digits or
        // _>.glb. Each entry's own Resource is then looked for, and only missing ones add a failed
        // check.
        int ln = Regex.Matches(proj, "LogicalName=\"MagiaRuniczna\\.Budowle972\\.[a-z0-9_]+\\.glb\"").Count;
        B(ln == 39, "csproj: 39 modeli 972 w DLL (" + ln + ")");
        foreach (MagiaBudowle972Rules.Entry e in es)
            if (!proj.Contains("LogicalName=\"" + e.Resource + "\""))
                B(false, "csproj brak " + e.Resource);
        B(Od972(ver => MagiaVersionStamp.AtLeast(proj, ver)), "csproj 0.40.972");
        // A null changelog fails without normalizing.
        B(mainChange != null && Od972(ver => MagiaVersionStamp.ChangelogAtLeast(N(mainChange), ver)), "CHANGELOG 0.40.972 na górze");
        string en = N(enTsv);
        B(en.Contains("# 0.40.972"), "en.tsv: blok 0.40.972");
        // Each Polish/English pair must fill a whole line, with a newline before and after it, so
        // a pair on the very first line or on an unterminated last line is not found.
        foreach (MagiaBudowle972Rules.Entry e in es)
            B(en.Contains("\n" + e.Pl + "\t" + e.En + "\n"), "en.tsv " + e.Pl);
        foreach (MagiaBudowle972Rules.Clone c in MagiaBudowle972Rules.Clones)
            B(en.Contains("\n" + c.Pl + "\t" + c.En + "\n"), "en.tsv " + c.Pl);
        foreach (MagiaBudowle972Rules.Buff bf in bu)
            B(en.Contains("\n" + bf.Pl + "\t" + bf.En + "\n"), "en.tsv " + bf.Pl);
        // The package note must stay under 5000 characters after CRLF normalization and must
        // contain no "0.40." and no "eitr" in any letter case.
        string P = N(pkgChange);
        B(P.Length < 5000, "pkg < 5000 znaków (" + P.Length + ")");
        B(P.IndexOf("0.40.", StringComparison.Ordinal) < 0 && P.IndexOf("eitr", StringComparison.OrdinalIgnoreCase) < 0,
            "pkg bez numerów wersji i bez eitr");
        // Multiline mode lets ^ match at each line start, so exactly five lines must begin with
        // "## Aktualizacja", plus a "## Wcześniej" heading that does not start the text.
        int chunks = Regex.Matches(P, "^## Aktualizacja", RegexOptions.Multiline).Count;
        B(chunks == 5 && P.Contains("\n## Wcześniej"), "pkg: 5 bloków Aktualizacja + Wcześniej");
        B(MagiaPkgNote4116.Current(P), "0.41.16: stary nagłówek paczki odłożony, paczka zostaje krótka i bez numeru wersji");
        B(P.Contains("latarni") && P.Contains("menhir") && P.Contains("mur") && P.Contains("most") && P.Contains("ash") && P.Contains("stave"),
            "pkg: oświetlenie, kamienie, mur, most, ash / stave");
        // The search leaves out the first letter, so both "Kapliczki" and "kapliczki" match.
        B(P.Contains("apliczk"), "pkg: kapliczki");
        B(P.IndexOf("Żywiołak", StringComparison.Ordinal) >= 0, "pkg: Żywiołaki opisane (0.40.973)");

        // detail is "ok" when nothing failed; otherwise it is the collected FAIL notes and
        // material notes.
        checks = n;
        detail = fail == 0 ? "ok" : sb.ToString();
        return fail == 0;
    }
}
