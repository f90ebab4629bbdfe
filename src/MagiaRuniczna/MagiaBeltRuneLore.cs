/*
 * Supplies a fixed Polish description for each rune, chosen by its integer index, covering the
 * rune's theme and what its belt effects offer.
 */
namespace MagiaRuniczna
{
    /// <summary>
    /// Stateless and read-only: the array is built once with the class and never changed
    /// afterwards.
    /// </summary>
    internal static class MagiaBeltRuneLore
    {
        /// <summary>
        /// Twenty-four texts in a fixed order. Each text's position is the rune index For uses, so
        /// reordering the array changes which rune gets which description.
        /// </summary>
        private static readonly string[] Texts = new string[]
        {
            "Sowilo to runa światła i komfortu: kule, pochodnie i widzenie w nocy. Na pasie daje stałe światła i odporności oraz sytuacyjne odstraszanie i ujawnianie, a bojowo — oślepienia i bonusy vs cienie.",
            "Wunjo uspokaja stada i łagodzi agresję w kręgu. Pas oferuje stały spokojny krok i odporność na strach, sytuacyjne aury zgody oraz bojowe efekty ciszy po walce.",
            "Hagalaz prowadzi taniec przywołań i cieni. Na pasie wzmacnia chowańce (stałe), daje sytuacyjny chłód grobu i bojowe echo rzutu kością oraz fale przy przełamaniu gardy.",
            "Othala strzeże domu, bazy i komfortu ojcowizny. Pas daje stały komfort i bastion, sytuacyjne alarmy oraz bojowe progi spowalniające wroga w Twojej bazie.",
            "Berkano leczy i regeneruje — strumień, mikstury, max HP. Pas dokłada stałą żywotność i regenerację, sytuacyjnie tani strumień oraz bojową odnowę po zabiciu.",
            "Isaz to lód, wiązka górnicza i spowolnienia. Na pasie: stała odporność na mróz i górnictwo lodu, sytuacyjny ślizg oraz bojowe szron i wstrzymanie celu.",
            "Jeran przyspiesza wzrost, łowy i kondycję w dziczy. Pas wzmacnia regenerację i obrażenia wręcz (stałe), tanie pnącza (sytuacyjne) oraz plon i łupy (bojowe).",
            "Eihwaz to zwinność, sprint i lżejsze upadki. Pas obniża koszt kondycji ruchu, daje lekkość i dłuższy oddech — głównie efekty stałe pod eksplorację.",
            "Kenaz pali, grzeje i wspomaga hutnictwo. Pas: stała odporność na ogień i żar, sytuacyjne ciepło runy oraz bojowe podpalenia i wybuchy żaru.",
            "Raidho przyspiesza podróż, wózki i dystans. Na pasie obniża zmęczenie drogi, wzmacnia tempo marszu i daje sytuacyjne ułatwienia podróży oraz bojowe echo szarży.",
            "Fehu to bogactwo, wytop i handel surowcami. Pas przyspiesza piece, zwiększa plon rudy i daje sytuacyjne bonusy rzemiosła oraz bojowe iskry przy trafieniu.",
            "Tiwaz to honor walki, celność i twardość szyku. Pas zwiększa obrażenia i odporność w boju, daje sytuacyjne wzmocnienia szyku oraz bojowe krytyki i kary dla wroga.",
            "Ansuz rządzi formami (kruk, wilk, wąż, smok) i znakami z Przepływu. Pas taniej otwiera formy, wzmacnia echa i znaki oraz dodaje bojowe efekty po transformacji.",
            "Algiz chroni — tarcze, totemy i opieka sojuszników. Pas daje stałe pancerze i aury obronne, sytuacyjne wzmocnienie chowańców oraz bojowe odbicia ciosów.",
            "Mannaz buduje społeczność, markery i współpracę. Pas wzmacnia sojuszników w pobliżu, sytuacyjnie ułatwia markery i daje bojowe bonusy w grupie.",
            "Uruz to siła, udźwig i krwawienie. Pas zwiększa carry i wytrzymałość (stałe), sytuacyjnie zmniejsza obciążenie oraz bojowo dokłada krwawienie i szarże.",
            "Thurisaz stawia ściany, kolce i surową siłę. Pas wzmacnia bariery, daje sytuacyjny opór i bojowe przebicia oraz odrzuty przy uderzeniu.",
            "Naudiz to potrzeba, przetrwanie i odporność na brak. Pas pomaga w głodzie/zimnie (stałe), sytuacyjnie oszczędza zasoby i bojowo karze cel osłabieniem.",
            "Laguz rządzi wodą, łodzią i rybami. Pas poprawia pływanie i łódź (stałe), sytuacyjnie taniej łowi i bojowo wykorzystuje wilgoć przeciw wrogom.",
            "Ingwaz to nasiona, ładunek i potencjalny wybuch mocy. Pas magazynuje ładunki (stałe), sytuacyjnie przyspiesza nabój i bojowo spuszcza zapas przy ciosie.",
            "Dagaz przełamuje cykl dnia i nocy — progi, przebudzenia. Pas daje stałe bonusy o świcie/zmierzchu, sytuacyjne przełamania i bojowe impulsy zmiany fazy.",
            "Gebo dzieli dar: Przepływ, leczenie i więzi. Pas zasila sojuszników (stałe/sytuacyjne) i bojowo zwraca część mocy przy złamaniu więzi lub śmierci.",
            "Ehwaz to więź, przejęcie i wspólny ruch. Pas wzmacnia kanał przejęcia i rezerwę więzi, sytuacyjnie taniej utrzymuje więź i bojowo synchronizuje ciosy.",
            "Pertho to los, kości i niepewny wynik. Pas zwiększa szanse krytyczne i drop (stałe/sytuacyjne) oraz bojowo dokłada rzuty kością przy trafieniu."
        };

        /// <summary>
        /// Any index outside 0 to 23, negative or too large, falls back to the first text instead
        /// of throwing, so For(-1) and For(24) both return Texts[0]. Since the array holds only
        /// literals, callers always receive a non-null string.
        /// </summary>
        internal static string For(int rune)
        {
            int index = rune < 0 || rune >= Texts.Length ? 0 : rune;
            return Texts[index];
        }
    }
}
