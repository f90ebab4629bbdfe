/*
 * Builds the grimoire's "where it works" page for each rune. BuildWhere returns a table of Polish
 * and English texts per rune, with tokens in braces standing for numbers. WhereLines reads the
 * WhereDef entries from s_where and calls WhereFill to swap those tokens for live config values,
 * via WhereCfg, or for fixed values. It then builds nine rows: hand, E and circle from the table;
 * pillar, amulet, weapon and armour cut to their first sentence; object reactions grouped by
 * ObjectWhere; and bindrunes. WhereText puts the identity line first, then these rows as bullets,
 * then a closing note.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace MagiaRuniczna
{
    public partial class GrimuarUI : MonoBehaviour
    {
        /// <summary>
        /// Returns a new dictionary on each call. Each W call passes one rune and four text pairs,
        /// Polish first and English second. Runes such as Uruz, Ansuz, Dance, Naudiz, Isaz, Eihwaz,
        /// Ehwaz and Mannaz pass null for the last pair. The texts hold tokens, not numbers, so
        /// values changed in the config show up without rebuilding this table.
        /// </summary>
        private static Dictionary<MagiaRuneId, WhereDef> BuildWhere()
        {
            Dictionary<MagiaRuneId, WhereDef> m = new Dictionary<MagiaRuneId, WhereDef>();

            // The {c:Key} tokens name config entries of the rune's plugin. The {p:Key} tokens name
            // fractions that are shown as percentages when WhereFill expands them.
            W(m, MagiaRuneId.Fehu,
                "Praca: szybsze urządzenia i tańszy wytop.",
                "Work: faster devices and cheaper smelting.",
                "strumień przyspiesza jedno urządzenie pod celownikiem (zasięg {c:ZasiegCelowaniaPoziom4} m).",
                "a stream speeds up one device under the crosshair (range {c:ZasiegCelowaniaPoziom4} m).",
                "w trakcie ładowania stawia krąg pracy.",
                "while charging, places a work circle.",
                "piece biorą z niego paliwo ({c:EitrZaWegielPoziom4} energii za węgiel), wypalarka ma {p:SzansaExtraWegielKilnPoziom4}% szansy na dodatkowy węgiel; najwyżej {c:MaksKregowV3} kręgi.",
                "furnaces take fuel from it ({c:EitrZaWegielPoziom4} energy per coal), the kiln has a {p:SzansaExtraWegielKilnPoziom4}% chance of extra coal; at most {c:MaksKregowV3} circles.");

            // The first pair is the rune's identity line, which IdentityOf returns and WhereText
            // puts at the top of the page.
            W(m, MagiaRuneId.Uruz,
                "Siła tura: szał w walce, odporność na ciosy i udźwig ponad miarę.",
                "Strength of the aurochs: battle frenzy, resistance to blows and carrying beyond your limit.",
                "pchnięcie grawitacyjne: wąski stożek ±25° do przodu, {c:LPMPchniecieZasiegMinV1}–{c:LPMPchniecieZasiegMaksV1} m, {c:LPMPchniecieObrazeniaMinV1}–{c:LPMPchniecieObrazeniaMaksV1} obrażeń, mocny odrzut wzdłuż patrzenia; długie trzymanie na przedmiocie lub małej istocie = telekineza do 30 s (kółko – dalej / bliżej, prawy przycisk – rzut; bez błękitnych cząstek).",
                "gravity push: narrow ±25° forward cone, {c:LPMPchniecieZasiegMinV1}–{c:LPMPchniecieZasiegMaksV1} m, {c:LPMPchniecieObrazeniaMinV1}–{c:LPMPchniecieObrazeniaMaksV1} damage, knockback along look; a long hold on an item or small creature = telekinesis for up to 30 s (wheel – farther / closer, right button – throw; no blue particles).",
                "Szał: przytrzymaj i puść – do +{c:LPMSzalObrazeniaMaksProcentV1}% obrażeń bronią (bez łuków, kusz i magii), zdrowie ucieka, ale nie poniżej 5; dłuższe trzymanie = silniejszy; włącza Uruz.",
                "Frenzy: hold and release – up to +{c:LPMSzalObrazeniaMaksProcentV1}% weapon damage (no bows, crossbows or magic), health drains but never below 5; holding longer = stronger; switches Uruz on.",
                null, null);

            W(m, MagiaRuneId.Thurisaz,
                "Ciernie: kolce ranią, a granica zatrzymuje wrogów.",
                "Thorns: spikes wound and a barrier stops enemies.",
                "salwa 1–5 kolców, pełna {c:ObrazeniaSalwyV6Poziom4} obrażeń i zatrzymanie do {c:CzasZatrzymaniaV2Poziom4} s.",
                "a volley of 1–5 spikes, full {c:ObrazeniaSalwyV6Poziom4} damage and a stop of up to {c:CzasZatrzymaniaV2Poziom4} s.",
                "w trakcie ładowania przełącza na granicę wokół ciebie.",
                "while charging, switches to a barrier around you.",
                "granica (ściana) do {c:MaxSzerokoscMetryPoziom4} m szerokości, {c:ScianaObrazeniaNaTykV2Poziom4} obrażeń na sekundę; ty i sojusznicy przechodzicie, wrogowie nie.",
                "a barrier (wall) up to {c:MaxSzerokoscMetryPoziom4} m wide, {c:ScianaObrazeniaNaTykV2Poziom4} damage per second; you and allies pass, enemies do not.");

            W(m, MagiaRuneId.Ansuz,
                "Przemiana: osiem postaci do podróży i walki.",
                "Transformation: eight forms for travel and battle.",
                "kółko wybiera postać; w postaci lewy i prawy przycisk to jej umiejętności (lot do {c:MaxWysokoscMetryPoziomV2_4} m, do {c:PredkoscSprintMetryNaSekPoziom4} m/s).",
                "the wheel picks a form; in a form the left and right buttons are its skills (flight up to {c:MaxWysokoscMetryPoziomV2_4} m, up to {c:PredkoscSprintMetryNaSekPoziom4} m/s).",
                "przytrzymane = przemiana albo powrót.",
                "held = transform or return.",
                null, null);

            W(m, MagiaRuneId.Raidho,
                "Droga: portale, sus i przelot.",
                "The road: portals, bound and flight.",
                "krótko = sus z ładunku; przytrzymaj i puść = przelot z nasycenia.",
                "short = a bound from a charge; hold and release = flight from saturation.",
                "przytrzymane stawia nowy portal z nazwą; krótko w kręgu portalu = lista celów.",
                "held, places a new named portal; short inside a portal circle = list of destinations.",
                "kotwica portalu; najwyżej {c:LimitKotwicV3} portale.",
                "a portal anchor; at most {c:LimitKotwicV3} portals.");

            W(m, MagiaRuneId.Kenaz,
                "Ogień: pali wrogów, grzeje i podtrzymuje palenisko.",
                "Fire: burns enemies, warms and keeps the hearth going.",
                "kula ognia, {c:ObrazeniaOgniaPociskuV3Poziom4} obrażeń od ognia na sekundę.",
                "a fireball, {c:ObrazeniaOgniaPociskuV3Poziom4} fire damage per second.",
                "w trakcie ładowania stawia krąg ognia.",
                "while charging, places a circle of fire.",
                "krąg ognia {c:ObrazeniaOgniaKraguV3Poziom4} obrażeń na sekundę, spowolnienie {p:SpowolnienieKrawedzPoziom4}% na krawędzi, ciepło w zimnie; najwyżej {c:MaksKregowV3} kręgi.",
                "a circle of fire {c:ObrazeniaOgniaKraguV3Poziom4} damage per second, {p:SpowolnienieKrawedzPoziom4}% slow at the edge, warmth in the cold; at most {c:MaksKregowV3} circles.");

            // Gebo uses the short tokens {g} and {gp}, not config keys. WhereFill fills them from
            // MagiaHandLimits.GeboHandCap(1000f) and a fixed 1000.
            W(m, MagiaRuneId.Gebo,
                "Dar: przechowuje i przekazuje energię.",
                "Gift: stores and passes on energy.",
                "przytrzymaj, naciśnij E i puść = postaw znak.",
                "hold, press E and release = place the sign.",
                "krótko na znaku = Biorca albo Dawca, przytrzymane = przelew.",
                "short on the sign = Taker or Giver, held = transfer.",
                "zapas {g} z ręki, {gp} w słupie.",
                "store {g} by hand, {gp} in a pillar.");

            W(m, MagiaRuneId.Wunjo,
                "Radość: spokój zwierząt łownych i dzikiej zwierzyny.",
                "Joy: calm for game animals and wild beasts.",
                "wycie spokoju: wrogowie porzucają pościg, słabsi uciekają.",
                "a howl of calm: enemies drop the chase, weaker ones flee.",
                "w trakcie ładowania stawia krąg spokoju; na glifie odnawia czas.",
                "while charging, places a circle of calm; on the glyph it renews the time.",
                "wzywa jelenie i dziki z {c:ZasiegPrzyciaganiaPoziom4} m, do {c:MaksZwierzatPoziom4} zwierząt, oswajanie {c:CzasOswajaniaPoziom4} s.",
                "calls deer and boars from {c:ZasiegPrzyciaganiaPoziom4} m, up to {c:MaksZwierzatPoziom4} animals, taming {c:CzasOswajaniaPoziom4} s.");

            W(m, MagiaRuneId.Dance,
                "Grad i śmierć: nieumarli słudzy.",
                "Hail and death: undead servants.",
                "przywołanie (kółko wybiera rodzaj), do {c:MaksPrzyzwanPoziom4} naraz na {c:CzasPrzyzwaniaPoziom4} s; krótko = kość do 50 obrażeń.",
                "a summon (the wheel picks the kind), up to {c:MaksPrzyzwanPoziom4} at once for {c:CzasPrzyzwaniaPoziom4} s; short = a bone up to 50 damage.",
                "na wrogu = rozkaz Do ataku!",
                "on an enemy = the Attack! order.",
                null, null);

            W(m, MagiaRuneId.Naudiz,
                "Potrzeba: wysysa życie z wrogów.",
                "Need: drains life from enemies.",
                "runa wysysa {c:KradziezZyciaNaSekundeV2Poziom4} zdrowia na sekundę z każdego wroga w sferze, do {c:NajwiecejCelowV1Poziom4} wrogów; na koniec wraca 15% wyssanego.",
                "the rune drains {c:KradziezZyciaNaSekundeV2Poziom4} health per second from each enemy in the sphere, up to {c:NajwiecejCelowV1Poziom4} enemies; at the end 15% of the drain comes back.",
                "przytrzymane (z lewym przyciskiem) poszerza sferę do {c:NajwiekszyPromienMetryV1Poziom4} m.",
                "held (with the left button) widens the sphere up to {c:NajwiekszyPromienMetryV1Poziom4} m.",
                null, null);

            W(m, MagiaRuneId.Isaz,
                "Lód: kruszy skałę i mrozi.",
                "Ice: crushes rock and freezes.",
                "wiązka kruszy skałę i rudę do {c:ZasiegWiazkiV2Poziom4} m; rzeźbienie kulą do {c:RzezbaPromienMaksV4L4} m.",
                "a beam crushes rock and ore up to {c:ZasiegWiazkiV2Poziom4} m; carving with a sphere up to {c:RzezbaPromienMaksV4L4} m.",
                "razem z lewym przyciskiem kopie grunt (dół {c:KopanieGruntuPromienV3L4} m, głębokość {c:KopanieGruntuGlebokoscV3L4} m na krok).",
                "together with the left button digs ground (hole {c:KopanieGruntuPromienV3L4} m, depth {c:KopanieGruntuGlebokoscV3L4} m per step).",
                null, null);

            W(m, MagiaRuneId.Jeran,
                "Plon: wzrost roślin i dłużej sycące jedzenie.",
                "Harvest: plant growth and longer-lasting food.",
                "strumień wzrostu do {c:ZasiegStrumieniaV2Poziom4} m.",
                "a growth stream up to {c:ZasiegStrumieniaV2Poziom4} m.",
                "w trakcie ładowania stawia krąg wzrostu; na glifie wlewa energię.",
                "while charging, places a growth circle; on the glyph it pours in energy.",
                "rośliny rosną od ×{c:MnoznikCzasuBazowyPoziom4} szybciej, krąg stoi najwyżej 15 minut.",
                "plants grow from ×{c:MnoznikCzasuBazowyPoziom4} faster, the circle stands at most 15 minutes.");

            W(m, MagiaRuneId.Eihwaz,
                "Cis: wytrwałość, kondycja i korzenie.",
                "Yew: endurance, stamina and roots.",
                "wzmocnienie do {c:CzasMaxV4Poziom4} s: kondycja ×{c:ZuzycieKondycjiMnoznikPoziom4}, bieg i pływanie +{p:SprintPredkoscBonusPoziom4}%, upadek −{p:UpadekRedukcjaPoziom4}%; krótko = zryw 7 m.",
                "a boost up to {c:CzasMaxV4Poziom4} s: stamina ×{c:ZuzycieKondycjiMnoznikPoziom4}, running and swimming +{p:SprintPredkoscBonusPoziom4}%, falling −{p:UpadekRedukcjaPoziom4}%; short = a 7 m dash.",
                "przytrzymane = Zwinny krok: 60–150 s skoków, haka i sprintu bez kondycji (ładuj dłużej).",
                "held = Nimble Step: 60–150 s of jumping, grappling and sprinting without stamina (hold longer).",
                null, null);

            // The short tokens {pl} and {ps} are filled from RuneOfPertho.PerthoState.Lock and
            // SignNeed. The Pertho text therefore follows those values, not a config entry.
            W(m, MagiaRuneId.Pertho,
                "Los: druga szansa, powrót i szczęście w łupach i handlu.",
                "Fate: a second chance, a way back and luck with loot and trade.",
                "przygotowanie: Reanimacja (rezerwa {pl}) albo znak odrodzenia ({ps}); kółko wybiera.",
                "preparation: Reanimation (reserve {pl}) or a respawn mark ({ps}); the wheel picks.",
                "na znaku wlewa z paska, krótko na pełnym ustawia powrót.",
                "on the mark pours from the bar, short on a full one sets the return.",
                "znak odrodzenia zamiast kręgu.",
                "a respawn mark instead of a circle.");

            W(m, MagiaRuneId.Algiz,
                "Łoś-strażnik: żywe chowańce natury.",
                "The elk guardian: living familiars of nature.",
                "przywołanie chowańca (kółko wybiera), do {c:MaksPrzyzwanPoziom4} naraz na {c:CzasPrzyzwaniaPoziom4} s.",
                "summons a familiar (the wheel picks), up to {c:MaksPrzyzwanPoziom4} at once for {c:CzasPrzyzwaniaPoziom4} s.",
                "na wrogu = rozkaz Do ataku!",
                "on an enemy = the Attack! order.",
                "znak roju: nietoperze pilnują go do 8 m.",
                "a swarm sign: bats guard it up to 8 m.");

            W(m, MagiaRuneId.Light,
                "Słońce: światło, oślepienie i odstraszenie.",
                "Sun: light, blinding and scaring off.",
                "pocisk światła: trafiony wróg stoi w miejscu; na ziemi świeci (3 energii na sekundę).",
                "a light bolt: a hit enemy stands still; on the ground it shines (3 energy per second).",
                "w trakcie ładowania stawia krąg światła; na kuli podnosi ją.",
                "while charging, places a light circle; on the orb it lifts it.",
                "kula świeci {c:CzasSwieceniaPoziom4} s, daje komfort, słabe stwory uciekają.",
                "the orb shines {c:CzasSwieceniaPoziom4} s, gives comfort, weak creatures flee.");

            W(m, MagiaRuneId.Tiwaz,
                "Prawo wojny: pieczęć ciężaru, zdarty pancerz i niższe odporności.",
                "Law of war: a seal of weight, stripped armour and lowered resistances.",
                "pocisk ciężaru w celownik.",
                "a weight bolt at the crosshair.",
                "w trakcie ładowania stawia krąg pieczęci; na glifie wlewa energię.",
                "while charging, places a seal circle; on the glyph it pours in energy.",
                "wróg w kręgu: ciężar −{p:CiezarPoziom4}% na {c:PieczecCzasPoziom4} s, zdarty pancerz (obrażenia fizyczne +15%) i odporności o stopień niżej; najwyżej {c:MaksKregowV3} kręgi.",
                "an enemy in the circle: weight −{p:CiezarPoziom4}% for {c:PieczecCzasPoziom4} s, stripped armour (physical damage +15%) and resistances one step lower; at most {c:MaksKregowV3} circles.");

            W(m, MagiaRuneId.Berkano,
                "Brzoza: leczenie i odnowa.",
                "Birch: healing and renewal.",
                "strumień leczenia w celownik do {c:ZasiegStrumieniaV2Poziom4} m.",
                "a healing stream at the crosshair up to {c:ZasiegStrumieniaV2Poziom4} m.",
                "w trakcie ładowania stawia krąg leczenia; na glifie dolewa energii.",
                "while charging, places a healing circle; on the glyph it adds energy.",
                "sojusznicy w kręgu leczą się {c:LeczenieHPNaSekundePoziom4} zdrowia na sekundę i odzyskują kondycję; najwyżej {c:MaksKregowV3} kręgi.",
                "allies in the circle heal {c:LeczenieHPNaSekundePoziom4} health per second and regain stamina; at most {c:MaksKregowV3} circles.");

            // {eb} is always replaced by the literal "6".
            W(m, MagiaRuneId.Ehwaz,
                "Koń: więź ze stworzeniem i wierzchowcem.",
                "Horse: a bond with a creature and a mount.",
                "przytrzymaj na stworzeniu = przejęcie (do {eb} więzi, bez limitu zdrowia stworzenia); krótko = odstraszenie w 6 m.",
                "hold on a creature = take it over (up to {eb} bonds, no limit on the creature's health); short = scare off within 6 m.",
                "na wrogu = rozkaz Do ataku!",
                "on an enemy = the Attack! order.",
                null, null);
            // {mr0} and {mr1} are filled with fixed numbers (50 and 100). They do not come from
            // the config.
            W(m, MagiaRuneId.Mannaz,
                "Człowiek: wykrywanie i pomoc drużynie.",
                "Man: detection and help for the party.",
                "oznacza cele w promieniu {mr0}–{mr1} m na 2 minuty (kółko: stwory, rudy, miejsca, kamienie); krótko na wrogu = Piętno +20% obrażeń.",
                "marks targets within {mr0}–{mr1} m for 2 minutes (wheel: creatures, ores, places, stones); short on an enemy = Brand +20% damage.",
                "brak osobnego działania E.",
                "no separate E action.",
                null, null);
            W(m, MagiaRuneId.Laguz,
                "Woda: łódź, morze i lodowe cięcie.",
                "Water: the boat, the sea and the ice slash.",
                "lodowe cięcie: {c:ObrazeniaMrozuCieciaV1Poziom4} obrażeń od mrozu i odepchnięcie.",
                "an ice slash: {c:ObrazeniaMrozuCieciaV1Poziom4} frost damage and a push.",
                "w trakcie ładowania stawia znak wody; na znaku dolewa energii.",
                "while charging, places a water sign; on the sign it adds energy.",
                "wiatr pcha łódź, morze spokojniejsze, deszcz nie niszczy drewna.",
                "the wind pushes the boat, the sea is calmer, rain does not harm wood.");
            W(m, MagiaRuneId.Ingwaz,
                "Dom: warsztat, naprawa i budowa.",
                "Home: workshop, repair and building.",
                "przytrzymaj, naciśnij E i puść = postaw znak warsztatu.",
                "hold, press E and release = place the workshop sign.",
                "na znaku dolewa energii.",
                "on the sign it adds energy.",
                "sam łata budowle, trzyma dom bez belek, daje darmowe zwykłe drewno.",
                "repairs buildings by itself, holds the house without beams, gives free plain wood.");
            W(m, MagiaRuneId.Dagaz,
                "Świt: przejrzystość i oczyszczenie.",
                "Dawn: clarity and cleansing.",
                "pocisk oczyszczenia zdejmuje złe skutki z ciebie i trafionego sojusznika.",
                "a cleansing bolt removes bad effects from you and a hit ally.",
                "w trakcie ładowania stawia krąg przejrzystości; na znaku odpycha obłok.",
                "while charging, places a circle of clarity; on the sign it pushes the cloud away.",
                "rozsuwa mgłę i dym, osłabia trujące obłoki.",
                "parts fog and smoke, weakens poisonous clouds.");
            W(m, MagiaRuneId.Shelter,
                "Dziedzictwo: bańka domu i obrona bazy.",
                "Heritage: the home bubble and base defence.",
                "przytrzymane = osłona na tobie (zatrzymuje ciosy i pociski).",
                "held = a shield on you (stops blows and missiles).",
                "w trakcie ładowania stawia bańkę; na glifie odnawia czas.",
                "while charging, places a bubble; on the glyph it renews the time.",
                "bańka {c:CzasSchronieniaV6Poziom4} s: sucho, ciepło, komfort {c:KomfortPoziom4}, +{c:RegenZdrowiePoziom4} zdrowia i +{c:RegenStaminaPoziom4} kondycji na sekundę.",
                "a bubble for {c:CzasSchronieniaV6Poziom4} s: dry, warm, comfort {c:KomfortPoziom4}, +{c:RegenZdrowiePoziom4} health and +{c:RegenStaminaPoziom4} stamina per second.");

            return m;
        }

        // The live value of a config entry of the rune's plugin; percentages are
        // multiplied by 100. A missing key is logged once and shown as "?".
        internal static string WhereCfg(MagiaRuneId id, string key, bool pct)
        {
            try
            {
                // Finds the plugin that owns this rune's settings. If the plugin is null or the
                // key is not found, execution falls through to the warning and "?" below.
                BaseUnityPlugin plugin = MagiaLevelTable.PluginOf(id);
                if (plugin != null)
                {
                    // Compares only the key name, not the section, so the first entry with this
                    // key in any section is used.
                    foreach (ConfigDefinition cd in plugin.Config.Keys)
                    {
                        if (cd.Key != key)
                        {
                            continue;
                        }
                        // The boxed value is widened to float: a float as is, an int by implicit
                        // conversion, a double by cast. Any other type gives NaN as a marker.
                        object box = plugin.Config[cd].BoxedValue;
                        float raw = box is float
                            ? (float)box
                            : (box is int
                                ? (int)box
                                : (box is double ? (float)(double)box : float.NaN));
                        // A value that is not numeric, such as a bool or string, is formatted as
                        // it is, and the percent flag is ignored.
                        if (float.IsNaN(raw))
                        {
                            return MagiaLevelTable.Fmt(box);
                        }
                        // Example: a key holding 0.25 with pct true returns Num(25); with pct
                        // false it returns Num(0.25).
                        return Num(pct ? raw * 100f : raw);
                    }
                }
            }
            catch (Exception e)
            {
                // An exception while reading the config is logged here. Execution then continues
                // to the missing-key warning, so a failed read also shows "?".
                MagiaLog.Site("GrimuarUI.WhereCfg", e);
            }
            // The key combines the rune id and config key, so each missing pair has its own
            // warning key.
            MagiaLog.Once("where.cfg." + id.ToString() + "." + key, "Księga – Gdzie działa: brak klucza " + key + " (" + id.ToString() + ")", LogLevel.Warning);
            return "?";
        }

        // Every {c:Key} and {p:Key} in the text is the live configured value; the
        // short placeholders ({hr}, {pr}, {g}, {gp}, {pl}, {ps}, {eb}, {mr0}, {mr1})
        // are filled here.
        private static string WhereFill(MagiaRuneId id, string t)
        {
            // Null or empty text is returned unchanged. WhereLines depends on null staying null so
            // it can show its own fallback text.
            if (string.IsNullOrEmpty(t))
            {
                return t;
            }
            // Every match of s_tok is replaced by what the delegate returns. Group 1 marks the
            // long {c:...} or {p:...} form and group 2 is the config key. Group 3 is a short
            // token.
            return s_tok.Replace(t, delegate (Match m)
            {
                // A "p" prefix asks WhereCfg to scale by 100 for a percentage; "c" shows the raw
                // value.
                if (m.Groups[1].Success)
                {
                    return WhereCfg(id, m.Groups[2].Value, m.Groups[1].Value == "p");
                }
                switch (m.Groups[3].Value)
                {
                    case "hr":
                        // {hr} and {pr} use the same HandR(id, 4) and PillarR(id, 4, 0f) calls as
                        // the circle suffix in WhereLines.
                        return Num(MagiaHandLimits.HandR(id, 4));
                    case "pr":
                        return Num(MagiaHandLimits.PillarR(id, 4, 0f));
                    case "g":
                        return Num(MagiaHandLimits.GeboHandCap(1000f));
                    case "gp":
                        return Num(1000f);
                    case "pl":
                        return Num(RuneOfPertho.PerthoState.Lock);
                    case "ps":
                        return Num(RuneOfPertho.PerthoState.SignNeed);
                    case "eb":
                        return "6";
                    case "mr0":
                        return Num(50f);
                    case "mr1":
                        return Num(100f);
                    default:
                        // An unknown short token is left in the text as written, braces included,
                        // so it stays visible.
                        return m.Value;
                }
            });
        }

        /// <summary>
        /// Returns "" when the rune has no entry. Otherwise it passes both identity texts to
        /// MagiaLang.L.
        /// </summary>
        internal static string IdentityOf(MagiaRuneId id)
        {
            WhereDef d;
            if (!s_where.TryGetValue(id, out d))
            {
                return "";
            }
            return MagiaLang.L(d.IdPl, d.IdEn);
        }

        // One line per place of use: hand, E, circle, pillar, amulet, weapon,
        // armour, object and bindrunes.
        internal static string[] WhereLines(MagiaRuneId id)
        {
            // The language is read once, so every row of one call uses the same language.
            bool en = MagiaLang.En;
            WhereDef wd;
            // A rune without an entry leaves wd null. The hand and E rows then show "–." and the
            // circle row shows the no-circle text.
            s_where.TryGetValue(id, out wd);
            List<string> rows = new List<string>(9);

            // Hand, E and circle texts have their placeholders filled from the config.
            rows.Add(Row(en ? "Hand (LMB)" : "Ręka (LPM)", wd != null ? WhereFill(id, en ? wd.HandEn : wd.HandPl) : null, en));
            // The E header is the same in both languages.
            rows.Add(Row("E", wd != null ? WhereFill(id, en ? wd.EEn : wd.EPl) : null, en));
            string circle = wd != null ? WhereFill(id, en ? wd.CircleEn : wd.CirclePl) : null;
            // The extra radius text is added only when the rune has a circle text and
            // MagiaHandLimits.Has(id) is true.
            if (circle != null && MagiaHandLimits.Has(id))
            {
                // Trailing dots are trimmed before the suffix is added, so the row does not end
                // with a doubled dot. Example: "at most 3 circles." becomes "at most 3 circles;
                // largest circle … m in a pillar."
                circle = circle.TrimEnd('.') + (en
                    ? "; largest circle " + Num(MagiaHandLimits.HandR(id, 4)) + " m by hand, " + Num(MagiaHandLimits.PillarR(id, 4, 0f)) + " m in a pillar."
                    : "; największy krąg " + Num(MagiaHandLimits.HandR(id, 4)) + " m z ręki, " + Num(MagiaHandLimits.PillarR(id, 4, 0f)) + " m w słupie.");
            }
            rows.Add(Row(en ? "Circle" : "Krąg", circle ?? (en ? "no circle." : "brak kręgu."), en));
            string plNed;
            // PillarText returns null when the rune cannot be set into a pillar. The row then
            // shows the fixed "not set" text.
            string pillar = PillarText(id, out plNed);
            // Pillar, amulet, weapon and armour texts are run through MagiaLang.Tr and then cut by
            // FirstSentence. Each row keeps only the opening sentence of the longer description.
            rows.Add(Row(en ? "Pillar" : "Słup", pillar != null ? FirstSentence(MagiaLang.Tr(pillar)) : (en ? "is not set into a pillar." : "nie osadza się w słupie."), en));
            string amulet = AmuletText(id);
            rows.Add(Row(en ? "Amulet" : "Amulet", amulet != null ? FirstSentence(MagiaLang.Tr(amulet)) : (en ? "no amulet effect." : "brak działania amuletu."), en));
            rows.Add(Row(en ? "Weapon" : "Broń", FirstSentence(MagiaLang.Tr(WeaponText(id))), en));
            rows.Add(Row(en ? "Armour" : "Zbroja", FirstSentence(MagiaLang.Tr(ArmourText(id))), en));
            rows.Add(Row(en ? "Object" : "Obiekt", ObjectWhere(id, en), en));
            // BindrunesOf returns indexes into MagiaBindrune. An empty list gives "none."
            List<int> binds = BindrunesOf(id);
            string bindText;
            if (binds.Count == 0)
            {
                bindText = en ? "none." : "brak.";
            }
            else
            {
                StringBuilder b = new StringBuilder();
                foreach (int idx in binds)
                {
                    if (b.Length > 0)
                    {
                        b.Append(", ");
                    }
                    // Each bindrune is written as its name followed by MagiaBindrune.Pair in
                    // parentheses, with ", " between entries. Example for two entries: "A (x), B
                    // (y)".
                    b.Append(MagiaLang.Tr(MagiaBindrune.Name(idx))).Append(" (").Append(MagiaBindrune.Pair(idx)).Append(')');
                }
                // One dot is added at the end of the whole list. Row then leaves it alone, since
                // the text already ends with a dot.
                bindText = b.Append('.').ToString();
            }
            rows.Add(Row(en ? "Bindrune" : "Bindruna", bindText, en));
            // The order is fixed: hand, E, circle, pillar, amulet, weapon, armour, object,
            // bindrune. That makes nine rows, the capacity given to the list.
            return rows.ToArray();
        }

        /// <summary>
        /// Joins a header and a body as "head: body" and makes the body end with punctuation.
        /// </summary>
        private static string Row(string head, string body, bool en)
        {
            // A null or empty body becomes "–", which then gets a dot, giving "Hand (LMB): –.".
            if (string.IsNullOrEmpty(body))
            {
                body = "–";
            }
            body = body.Trim();
            // A body ending in ".", "!" or ")" is left as it is. Example: "none" becomes "none.";
            // "Attack!" stays "Attack!".
            if (!body.EndsWith(".") && !body.EndsWith("!") && !body.EndsWith(")"))
            {
                body += ".";
            }
            return head + ": " + body;
        }

        // The text up to its first sentence end; a dot after a digit or after the
        // abbreviations "maks", "np" and "ok" does not end a sentence.
        internal static string FirstSentence(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }
            // Newlines are turned into spaces first, so a sentence end at a line break is still
            // seen as ". ".
            s = s.Replace("\n", " ").Trim();
            // The loop stops one character before the end so s[i + 1] stays in range. A dot at the
            // very end is not matched here, and the whole string is returned below.
            for (int i = 0; i < s.Length - 1; i++)
            {
                if (s[i] == '.' || s[i] == '!')
                {
                    // A sentence ends only at "." or "!" followed by a space, not at index 0, and
                    // not right after a digit. Example: "range 2. more" does not end at that dot.
                    if (s[i + 1] == ' ' && i > 0 && !char.IsDigit(s[i - 1]))
                    {
                        // When i is below 3 the abbreviation checks are skipped, which also keeps
                        // Substring(i - 2, 2) from going out of range. The four-letter "maks" test
                        // runs only when i is at least 4. Example: "maks. 5 m. Rest" skips the dot
                        // after "maks" and returns "maks. 5 m.".
                        if (i < 3 || ((i < 4 || s.Substring(i - 4, 4) != "maks") && s.Substring(i - 2, 2) != "np" && s.Substring(i - 2, 2) != "ok"))
                        {
                            return s.Substring(0, i + 1);
                        }
                    }
                }
            }
            return s;
        }

        // Objects with the same reaction share one entry; entries are joined
        // with "; ".
        internal static string ObjectWhere(MagiaRuneId id, bool en)
        {
            // The mask combines all 19 object kinds that this page can describe.
            // MagiaObjSpellRules.Accepts narrows it to the kinds this rune reacts to.
            MagiaObjSpellRules.Obj all = MagiaObjSpellRules.Obj.Fireplace | MagiaObjSpellRules.Obj.Cooking | MagiaObjSpellRules.Obj.Smelter | MagiaObjSpellRules.Obj.Bed | MagiaObjSpellRules.Obj.Beehive | MagiaObjSpellRules.Obj.Door | MagiaObjSpellRules.Obj.Wall | MagiaObjSpellRules.Obj.Ship | MagiaObjSpellRules.Obj.Cart | MagiaObjSpellRules.Obj.Sap | MagiaObjSpellRules.Obj.Fermenter | MagiaObjSpellRules.Obj.Refinery | MagiaObjSpellRules.Obj.Cauldron | MagiaObjSpellRules.Obj.Ballista | MagiaObjSpellRules.Obj.Stakes | MagiaObjSpellRules.Obj.Piece | MagiaObjSpellRules.Obj.Ore | MagiaObjSpellRules.Obj.Craft | MagiaObjSpellRules.Obj.Stonecutter;
            MagiaObjSpellRules.Obj objs = MagiaObjSpellRules.Accepts(id, all);
            if (objs == MagiaObjSpellRules.Obj.None)
            {
                return en ? "no object spell." : "brak zaklęcia obiektu.";
            }
            List<string> order = new List<string>();
            Dictionary<string, string> reaction = new Dictionary<string, string>();
            // Enum.GetValues lists members in value order, which sets the order of objects inside
            // an entry. None and any member equal to the full mask are skipped, so only single
            // kinds are named.
            foreach (MagiaObjSpellRules.Obj o in Enum.GetValues(typeof(MagiaObjSpellRules.Obj)))
            {
                if (o == MagiaObjSpellRules.Obj.None || o == all || (objs & o) == 0)
                {
                    continue;
                }
                string eff = en ? MagiaObjSpellRules.EffectEn(id, o) : MagiaObjSpellRules.Effect(id, o);
                string names;
                // The effect text is the grouping key. The first object with a new effect starts
                // an entry, and later objects with the same text are added to it. Example: if
                // fireplace and spit/oven give the same effect, the result is "fireplace,
                // spit/oven – effect".
                if (reaction.TryGetValue(eff, out names))
                {
                    reaction[eff] = names + ", " + ObjName(o, en);
                }
                else
                {
                    reaction[eff] = ObjName(o, en);
                    // order keeps effects in the order they are first seen, so the output does not
                    // depend on dictionary enumeration order.
                    order.Add(eff);
                }
            }
            StringBuilder sb = new StringBuilder();
            foreach (string eff in order)
            {
                if (sb.Length > 0)
                {
                    sb.Append("; ");
                }
                sb.Append(reaction[eff]).Append(" – ").Append(eff);
            }
            // Entries are separated by "; " and the whole text ends with one dot.
            return sb.Append('.').ToString();
        }

        /// <summary>
        /// Gives a display name for one object kind. Some kinds stand for several stations, such as
        /// Smelter and Craft.
        /// </summary>
        private static string ObjName(MagiaObjSpellRules.Obj o, bool en)
        {
            switch (o)
            {
                case MagiaObjSpellRules.Obj.Fireplace:
                    return en ? "fireplace" : "ognisko";
                case MagiaObjSpellRules.Obj.Cooking:
                    return en ? "spit/oven" : "rożen/piec";
                case MagiaObjSpellRules.Obj.Smelter:
                    return en ? "smelter, windmill, spinning wheel, kiln" : "huta, wiatrak, kołowrotek, wypalarka";
                case MagiaObjSpellRules.Obj.Bed:
                    return en ? "bed" : "łóżko";
                case MagiaObjSpellRules.Obj.Beehive:
                    return en ? "beehive" : "ul";
                case MagiaObjSpellRules.Obj.Door:
                    return en ? "door" : "drzwi";
                case MagiaObjSpellRules.Obj.Wall:
                    return en ? "wall" : "mur";
                case MagiaObjSpellRules.Obj.Ship:
                    return en ? "ship" : "statek";
                case MagiaObjSpellRules.Obj.Cart:
                    return en ? "cart" : "wózek";
                case MagiaObjSpellRules.Obj.Sap:
                    return en ? "sap extractor" : "zbieracz soku";
                case MagiaObjSpellRules.Obj.Fermenter:
                    return en ? "fermenter" : "fermentor";
                case MagiaObjSpellRules.Obj.Refinery:
                    return en ? "eitr refinery" : "rafineria";
                case MagiaObjSpellRules.Obj.Cauldron:
                    return en ? "cauldron" : "kocioł";
                case MagiaObjSpellRules.Obj.Ballista:
                    return en ? "ballista" : "balista";
                case MagiaObjSpellRules.Obj.Stakes:
                    return en ? "stakes" : "pale";
                case MagiaObjSpellRules.Obj.Piece:
                    return en ? "any building piece" : "dowolny element budowli";
                case MagiaObjSpellRules.Obj.Ore:
                    return en ? "smelter/blast furnace" : "huta/piec hutniczy";
                case MagiaObjSpellRules.Obj.Craft:
                    return en ? "crafting stations" : "stacje rzemieślnicze";
                case MagiaObjSpellRules.Obj.Stonecutter:
                    return en ? "stonecutter" : "kamieniarz";
                default:
                    // A kind with no case here is shown by its enum name.
                    return o.ToString();
            }
        }

        /// <summary>
        /// If the rune has no entry, IdentityOf returns "", and the page starts with the two
        /// newlines.
        /// </summary>
        internal static string WhereText(MagiaRuneId id)
        {
            bool en = MagiaLang.En;
            StringBuilder b = new StringBuilder();
            b.Append(IdentityOf(id)).Append("\n\n");
            b.Append(en ? "Where it works" : "Gdzie działa").Append('\n');
            foreach (string line in WhereLines(id))
            {
                // Each row from WhereLines gets its own bullet line.
                b.Append("• ").Append(line).Append('\n');
            }
            // The closing note is fixed text that does not depend on the rune.
            b.Append(en ? "Numbers: full rune strength, from the configuration (from the server when on one)." : "Liczby: pełna moc runy, z konfiguracji (na serwerze – z serwera).");
            return b.ToString();
        }
    }
}
