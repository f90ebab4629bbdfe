/*
 * Static catalogue for the book's capabilities tab: keys for the title, intro and tab label, plus
 * a jagged array of sections. Each section is a list of localisation keys whose first element is
 * the section title and whose remaining elements are its entries.
 */
namespace MagiaRuniczna
{
    // Spis możliwości moda (karta księgi „Możliwości"). Pojedyncze wpisy to klucze lokalizacji;
    // pierwszy klucz każdej sekcji to jej tytuł.
    internal static class MagiaFeatures
    {
        internal const string TitleKey = "feat.title";
        internal const string IntroKey = "feat.intro";
        internal const string TabKey = "book.tab.features";

        /// <summary>
        /// Twelve sections of two to five keys each, so code reading them has to use each inner
        /// array's Length rather than a fixed count.
        /// </summary>
        internal static readonly string[][] Sections = new string[][]
        {
            new string[] { "feat.flow.t", "feat.flow.1", "feat.flow.2", "feat.flow.3", "feat.flow.4" },
            new string[] { "feat.book.t", "feat.book.1", "feat.book.2", "feat.book.3" },
            new string[] { "feat.circ.t", "feat.circ.1", "feat.circ.2", "feat.circ.3" },
            new string[] { "feat.glyph.t", "feat.glyph.1" },
            new string[] { "feat.bind.t", "feat.bind.1" },
            new string[] { "feat.ench.t", "feat.ench.1", "feat.ench.2", "feat.ench.3", "feat.ench.4" },
            new string[] { "feat.travel.t", "feat.travel.1", "feat.travel.2" },
            new string[] { "feat.forms.t", "feat.forms.1", "feat.forms.2" },
            new string[] { "feat.map.t", "feat.map.1", "feat.map.2" },
            new string[] { "feat.odin.t", "feat.odin.1", "feat.odin.2" },
            new string[] { "feat.world.t", "feat.world.1", "feat.world.2" },
            new string[] { "feat.mp.t", "feat.mp.1", "feat.mp.2" },
        };
    }
}
