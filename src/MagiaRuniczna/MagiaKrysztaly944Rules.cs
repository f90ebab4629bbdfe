/*
 * Defines crystal building blocks as every combination of six shapes and four colours, built once
 * into the static All table. Make turns a shape and colour into a prefab name, a name token,
 * Polish and English names and descriptions, and parallel arrays of material names and counts.
 * ColorOf and ScaleOf give per-colour base and emission colours and per-shape scale. FromNormal
 * sorts a surface normal's y component into an attachment direction, and the remaining helpers
 * expose fixed counts and simple checks over the table.
 */
namespace MagiaRuniczna
{
    /// <summary>
    /// 0.41.0 – reguły bloków kryształowych „Runiczne kryształy”.
    /// Dwie niezależne cechy: KSZTAŁT (pojedynczy/kępa/duży/geoda/mała geoda/głaz)
    /// i KOLOR (fiolet/błękit/zieleń/złoto). Każdy blok przyczepia się do podłogi, ściany
    /// i sufitu i ma własny token nazwy.
    /// </summary>
    internal static class MagiaKrysztaly944Rules
    {
        internal const string LogPrefix = "Kryształy 944: ";

        /// <summary>
        /// Start of every prefab name; Make appends the shape and colour slugs.
        /// </summary>
        internal const string PrefabPrefix = "MagiaRuniczna_Krysztal944_";

        /// <summary>Kierunek przyczepienia z normalnej: 0 – w górę, 1 – w dół, 2 – w bok.</summary>
        internal static int FromNormal(float ny)
        {
            // Thresholds of ±0.6 on y: ny = 0.7 gives 0 (up), −0.8 gives 1 (down), and 0.3 or −0.5
            // gives 2 (side).
            if (ny > 0.6f) return 0;
            if (ny < -0.6f) return 1;
            return 2;
        }

        /// <summary>Kształty. Skala: Pojedynczy ×1.15, Duży ×2, Mała geoda ×0.62, reszta ×1.</summary>
        internal enum Shape { Pojedynczy, Kepa, Duzy, Geoda, MalaGeoda, Glaz }

        /// <summary>Kolory kryształów.</summary>
        internal enum Hue { Fiolet, Blekit, Zielony, Zloty }

        /// <summary>
        /// Channels are stored as integers; every value ColorOf returns lies in 0..255.
        /// </summary>
        internal struct Col
        {
            public int R, G, B;          // kolor bazowy
            public int EmR, EmG, EmB;    // kolor emisji
            public float Light;          // natężenie blasku
        }

        internal static Col ColorOf(Hue h)
        {
            switch (h)
            {
                case Hue.Blekit:   return new Col { R = 70, G = 140, B = 230, EmR = 80,  EmG = 160, EmB = 255, Light = 1.05f };
                case Hue.Zielony:  return new Col { R = 60, G = 190, B = 90,  EmR = 70,  EmG = 230, EmB = 110, Light = 1.0f };
                case Hue.Zloty:    return new Col { R = 232, G = 196, B = 80,  EmR = 255, EmG = 210, EmB = 90,  Light = 1.1f };
                // Fiolet, and any value not listed above, falls to this branch.
                default:           return new Col { R = 122, G = 60, B = 184, EmR = 170, EmG = 90,  EmB = 255, Light = 1.15f };
            }
        }

        internal static float ScaleOf(Shape s)
        {
            switch (s)
            {
                case Shape.Duzy: return 2.0f;
                case Shape.MalaGeoda: return 0.62f;
                case Shape.Geoda: return 1.0f;
                case Shape.Glaz: return 1.0f;
                case Shape.Kepa: return 1.0f;
                // Pojedynczy, and any value not listed above, scales by 1.15.
                default: return 1.15f;
            }
        }

        internal struct Entry
        {
            public string Prefab;
            public string NamePl, NameEn;
            public string DescPl, DescEn;
            public string Token;
            public Shape Shape; public Hue Hue;
            /// <summary>
            /// Mats and Counts are parallel arrays: Counts[i] is the amount of Mats[i].
            /// </summary>
            public string[] Mats; public int[] Counts;
            public int Comfort;
        }

        private static Entry[] Build()
        {
            // Shape-major order: shape index s and colour index h land at s*4 + h, e.g. Duzy (2)
            // with Zloty (3) is All[11]; the table holds 24 entries.
            Hue[] hues = { Hue.Fiolet, Hue.Blekit, Hue.Zielony, Hue.Zloty };
            Shape[] shapes = { Shape.Pojedynczy, Shape.Kepa, Shape.Duzy, Shape.Geoda, Shape.MalaGeoda, Shape.Glaz };
            var list = new Entry[shapes.Length * hues.Length];
            int i = 0;
            for (int s = 0; s < shapes.Length; s++)
                for (int h = 0; h < hues.Length; h++)
                    list[i++] = Make(shapes[s], hues[h]);
            return list;
        }

        static Entry Make(Shape s, Hue h)
        {
            // For Duzy and Zloty the slug is duzy_zloty, giving prefab
            // MagiaRuniczna_Krysztal944_duzy_zloty and token piece_mr_krysztal944_duzy_zloty, so
            // each pair gets its own name and token.
            string slug = Slug(s) + "_" + Slug(h);
            string prefab = PrefabPrefix + slug;
            // Kępa, Geoda and Mała geoda are feminine nouns in Polish, so the colour adjective
            // takes the feminine ending.
            bool fem = s == Shape.Kepa || s == Shape.Geoda || s == Shape.MalaGeoda;
            string colPl = ColPl(h, fem);
            string colEn = h == Hue.Zloty ? "gold" : h == Hue.Zielony ? "green" : h == Hue.Blekit ? "azure" : "violet";

            string namePl, nameEn, descPl, descEn;
            string[] mats;
            int[] counts;

            // Shape picks name, description and cost; Pojedynczy is handled by the final else,
            // which also takes any unlisted value.
            if (s == Shape.Kepa)
            {
                namePl = "Kępa kryształów"; nameEn = "Crystal Cluster";
                descPl = "Kępa runicznych kryształów. Przyczepia się do podłogi, ściany i sufitu.";
                descEn = "A cluster of runic crystals. Snaps to floor, wall and ceiling.";
                mats = new[] { "Crystal", "MagiaRuniczna_Esencja" }; counts = new[] { 3, 1 };
            }
            else if (s == Shape.Duzy)
            {
                namePl = "Duży kryształ"; nameEn = "Large Crystal";
                descPl = "Duży runiczny kryształ. Przyczepia się do podłogi, ściany i sufitu.";
                descEn = "A large runic crystal. Snaps to floor, wall and ceiling.";
                mats = new[] { "Crystal", "MagiaRuniczna_Esencja" }; counts = new[] { 2, 1 };
            }
            else if (s == Shape.Geoda)
            {
                namePl = "Geoda"; nameEn = "Geode";
                descPl = "Otwarta geoda z kryształami w środku. Przyczepia się do podłogi, ściany i sufitu.";
                descEn = "An open geode with crystals inside. Snaps to floor, wall and ceiling.";
                mats = new[] { "Stone", "Crystal", "MagiaRuniczna_Esencja" }; counts = new[] { 6, 3, 1 };
            }
            else if (s == Shape.MalaGeoda)
            {
                namePl = "Mała geoda"; nameEn = "Small Geode";
                descPl = "Mała otwarta geoda. Przyczepia się do podłogi, ściany i sufitu.";
                descEn = "A small open geode. Snaps to floor, wall and ceiling.";
                mats = new[] { "Stone", "Crystal", "MagiaRuniczna_Esencja" }; counts = new[] { 3, 1, 1 };
            }
            else if (s == Shape.Glaz)
            {
                namePl = "Głaz kryształowy"; nameEn = "Crystal boulder";
                descPl = "Głaz z kępą kryształów. Przyczepia się do podłogi, ściany i sufitu.";
                descEn = "A boulder with a cluster of crystals. Snaps to floor, wall and ceiling.";
                mats = new[] { "Stone", "Crystal", "MagiaRuniczna_Esencja" }; counts = new[] { 5, 2, 1 };
            }
            else
            {
                namePl = "Kryształ"; nameEn = "Crystal";
                descPl = "Pojedynczy runiczny kryształ. Świeci od środka, przyczepia się do podłogi, ściany i sufitu.";
                descEn = "A single runic crystal. Glows from within, snaps to floor, wall and ceiling.";
                mats = new[] { "Crystal", "MagiaRuniczna_Esencja" }; counts = new[] { 1, 1 };
            }

            // Polish puts the colour after the noun ("Geoda zielona"), English before it ("green
            // Geode"); every entry gets comfort 1.
            return new Entry
            {
                Prefab = prefab,
                NamePl = namePl + " " + colPl, NameEn = colEn + " " + nameEn,
                DescPl = descPl, DescEn = descEn,
                Token = "piece_mr_krysztal944_" + slug,
                Shape = s, Hue = h, Mats = mats, Counts = counts,
                Comfort = 1
            };
        }

        static string ColPl(Hue h, bool fem)
        {
            switch (h)
            {
                case Hue.Blekit:  return fem ? "błękitna" : "błękitny";
                case Hue.Zielony: return fem ? "zielona"  : "zielony";
                case Hue.Zloty:   return fem ? "złota"    : "złoty";
                default:          return fem ? "fioletowa": "fioletowy";
            }
        }

        internal static string Slug(Shape s)
        {
            switch (s)
            {
                case Shape.Kepa: return "kepa";
                case Shape.Duzy: return "duzy";
                case Shape.Geoda: return "geoda";
                case Shape.MalaGeoda: return "malageoda";
                case Shape.Glaz: return "glaz";
                default: return "pojedynczy";
            }
        }

        internal static string Slug(Hue h)
        {
            switch (h)
            {
                case Hue.Blekit: return "blekit";
                case Hue.Zielony: return "zielony";
                case Hue.Zloty: return "zloty";
                default: return "fiolet";
            }
        }

        /// <summary>
        /// True only when both arrays exist, have equal length and are not empty; every entry Make
        /// builds meets this.
        /// </summary>
        internal static bool HasCost(Entry e) { return e.Mats != null && e.Counts != null && e.Mats.Length == e.Counts.Length && e.Mats.Length > 0; }

        /// <summary>
        /// Built during static initialisation, before any member of the class is used; the readonly
        /// field cannot be reassigned.
        /// </summary>
        internal static readonly Entry[] All = Build();

        /// <summary>Floor + Wall + Ceiling – wszystkie kryształy snapują do podłogi, ściany i sufitu.</summary>
        internal static bool SnapsToWallAndCeiling { get { return true; } }

        internal static int Count { get { return All.Length; } }
        /// <summary>
        /// Fixed numbers matching the lengths of the shapes and hues arrays in Build, so Count
        /// equals 6 × 4 = 24.
        /// </summary>
        internal static int ShapeCount { get { return 6; } }
        internal static int HueCount { get { return 4; } }

        /// <summary>Kolory bazowe muszą się od siebie różnić.</summary>
        internal static bool ColorsDistinct()
        {
            // Compares base RGB only, not emission: violet against each of the other three
            // colours, and azure against green.
            Col f = ColorOf(Hue.Fiolet), b = ColorOf(Hue.Blekit), z = ColorOf(Hue.Zielony), g = ColorOf(Hue.Zloty);
            return !(f.R == b.R && f.G == b.G && f.B == b.B) && !(f.R == z.R && f.G == z.G && f.B == z.B)
                && !(f.R == g.R && f.G == g.G && f.B == g.B) && !(b.R == z.R && b.G == z.G && b.B == z.B);
        }
    }
}
