/*
 * Produces the grimoire's "where it works" text for each rune. A static table built by BuildWhere
 * maps each rune id to paired Polish and English text for identity, hand, E and circle. That text
 * carries placeholders that WhereFill resolves when the page is built, from the rune plugin's
 * running config and from hand and pillar limit helpers. WhereLines joins the table with pillar,
 * amulet, weapon, armour, object-spell and bindrune text into nine labelled rows in fixed order,
 * and each row goes through Row to get its final punctuation.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace MagiaRuniczna;

public partial class GrimuarUI : MonoBehaviour
{
    /// <summary>
    /// Stores one rune's text pairs (Polish then English for each slot) under its id. The
    /// dictionary indexer is used, so a second call for the same id replaces the first entry
    /// instead of throwing.
    /// </summary>
    private static void W(Dictionary<MagiaRuneId, WhereDef> d, MagiaRuneId id, string idPl, string idEn,
        string handPl, string handEn, string ePl, string eEn, string circlePl, string circleEn)
    {
        d[id] = new WhereDef { Id = id, IdPl = idPl, IdEn = idEn, HandPl = handPl, HandEn = handEn, EPl = ePl, EEn = eEn, CirclePl = circlePl, CircleEn = circleEn };
    }

    /// <summary>
    /// Builds the full rune-to-text table in one pass. Each W call passes identity, hand, E and
    /// circle text, Polish before English. A circle pair of null means the rune has no circle, and
    /// WhereLines then shows its "no circle" line. Placeholders in braces are left as written here
    /// and are only replaced later by WhereFill.
    /// </summary>
    private static Dictionary<MagiaRuneId, WhereDef> BuildWhere()
    {
        Dictionary<MagiaRuneId, WhereDef> d = new Dictionary<MagiaRuneId, WhereDef>();
        // {c:Key} is replaced with the config value of that key, {p:Key} with that value times
        // 100. The Polish and English strings of a pair must use the same keys, because they are
        // filled independently for whichever language is active.
        W(d, MagiaRuneId.Fehu,
            "Praca: szybsze urządzenia i tańszy wytop.", "Work: faster devices and cheaper smelting.",
            "strumień przyspiesza jedno urządzenie pod celownikiem (zasięg {c:ZasiegCelowaniaPoziom4} m).",
            "a stream speeds up one device under the crosshair (range {c:ZasiegCelowaniaPoziom4} m).",
            "w trakcie ładowania stawia krąg pracy.",
            "while charging, places a work circle.",
            "piece biorą z niego paliwo ({c:EitrZaWegielPoziom4} energii za węgiel), wypalarka ma {p:SzansaExtraWegielKilnPoziom4}% szansy na dodatkowy węgiel; najwyżej {c:MaksKregowV3} kręgi.",
            "furnaces take fuel from it ({c:EitrZaWegielPoziom4} energy per coal), the kiln has a {p:SzansaExtraWegielKilnPoziom4}% chance of extra coal; at most {c:MaksKregowV3} circles.");
        // Null circle text for this rune. WhereLines replaces it with its fixed "no circle"
        // sentence, and no radius suffix is appended.
        W(d, MagiaRuneId.Uruz,
            "Siła tura: szał w walce, odporność na ciosy i udźwig ponad miarę.", "Strength of the aurochs: battle frenzy, resistance to blows and carrying beyond your limit.",
            "pchnięcie grawitacyjne: wąski stożek ±25° do przodu, {c:LPMPchniecieZasiegMinV1}–{c:LPMPchniecieZasiegMaksV1} m, {c:LPMPchniecieObrazeniaMinV1}–{c:LPMPchniecieObrazeniaMaksV1} obrażeń, mocny odrzut wzdłuż patrzenia; długie trzymanie na przedmiocie lub małej istocie = telekineza do 30 s (kółko – dalej / bliżej, prawy przycisk – rzut; bez błękitnych cząstek).",
            "gravity push: narrow ±25° forward cone, {c:LPMPchniecieZasiegMinV1}–{c:LPMPchniecieZasiegMaksV1} m, {c:LPMPchniecieObrazeniaMinV1}–{c:LPMPchniecieObrazeniaMaksV1} damage, knockback along look; a long hold on an item or small creature = telekinesis for up to 30 s (wheel – farther / closer, right button – throw; no blue particles).",
            "Szał: przytrzymaj i puść – do +{c:LPMSzalObrazeniaMaksProcentV1}% obrażeń bronią (bez łuków, kusz i magii), zdrowie ucieka, ale nie poniżej 5; dłuższe trzymanie = silniejszy; włącza Uruz.",
            "Frenzy: hold and release – up to +{c:LPMSzalObrazeniaMaksProcentV1}% weapon damage (no bows, crossbows or magic), health drains but never below 5; holding longer = stronger; switches Uruz on.",
            null, null);
        W(d, MagiaRuneId.Thurisaz,
            "Ciernie: kolce ranią, a granica zatrzymuje wrogów.", "Thorns: spikes wound and a barrier stops enemies.",
            "salwa 1–5 kolców, pełna {c:ObrazeniaSalwyV6Poziom4} obrażeń i zatrzymanie do {c:CzasZatrzymaniaV2Poziom4} s.",
            "a volley of 1–5 spikes, full {c:ObrazeniaSalwyV6Poziom4} damage and a stop of up to {c:CzasZatrzymaniaV2Poziom4} s.",
            "w trakcie ładowania przełącza na granicę wokół ciebie.",
            "while charging, switches to a barrier around you.",
            "granica (ściana) do {c:MaxSzerokoscMetryPoziom4} m szerokości, {c:ScianaObrazeniaNaTykV2Poziom4} obrażeń na sekundę; ty i sojusznicy przechodzicie, wrogowie nie.",
            "a barrier (wall) up to {c:MaxSzerokoscMetryPoziom4} m wide, {c:ScianaObrazeniaNaTykV2Poziom4} damage per second; you and allies pass, enemies do not.");
        W(d, MagiaRuneId.Ansuz,
            "Przemiana: osiem postaci do podróży i walki.", "Transformation: eight forms for travel and battle.",
            "kółko wybiera postać; w postaci lewy i prawy przycisk to jej umiejętności (lot do {c:MaxWysokoscMetryPoziomV2_4} m, do {c:PredkoscSprintMetryNaSekPoziom4} m/s).",
            "the wheel picks a form; in a form the left and right buttons are its skills (flight up to {c:MaxWysokoscMetryPoziomV2_4} m, up to {c:PredkoscSprintMetryNaSekPoziom4} m/s).",
            "przytrzymane = przemiana albo powrót.",
            "held = transform or return.",
            null, null);
        W(d, MagiaRuneId.Raidho,
            "Droga: portale, sus i przelot.", "The road: portals, bound and flight.",
            "krótko = sus z ładunku; przytrzymaj i puść = przelot z nasycenia.", "short = a bound from a charge; hold and release = flight from saturation.",
            "przytrzymane stawia nowy portal z nazwą; krótko w kręgu portalu = lista celów.",
            "held, places a new named portal; short inside a portal circle = list of destinations.",
            "kotwica portalu; najwyżej {c:LimitKotwicV3} portale.", "a portal anchor; at most {c:LimitKotwicV3} portals.");
        W(d, MagiaRuneId.Kenaz,
            "Ogień: pali wrogów, grzeje i podtrzymuje palenisko.", "Fire: burns enemies, warms and keeps the hearth going.",
            "kula ognia, {c:ObrazeniaOgniaPociskuV3Poziom4} obrażeń od ognia na sekundę.", "a fireball, {c:ObrazeniaOgniaPociskuV3Poziom4} fire damage per second.",
            "w trakcie ładowania stawia krąg ognia.", "while charging, places a circle of fire.",
            "krąg ognia {c:ObrazeniaOgniaKraguV3Poziom4} obrażeń na sekundę, spowolnienie {p:SpowolnienieKrawedzPoziom4}% na krawędzi, ciepło w zimnie; najwyżej {c:MaksKregowV3} kręgi.",
            "a circle of fire {c:ObrazeniaOgniaKraguV3Poziom4} damage per second, {p:SpowolnienieKrawedzPoziom4}% slow at the edge, warmth in the cold; at most {c:MaksKregowV3} circles.");
        // {g} and {gp} are bare tokens with no c: or p: prefix, so they go through the switch in
        // WhereFill instead of the config lookup.
        W(d, MagiaRuneId.Gebo,
            "Dar: przechowuje i przekazuje energię.", "Gift: stores and passes on energy.",
            "przytrzymaj, naciśnij E i puść = postaw znak.", "hold, press E and release = place the sign.",
            "krótko na znaku = Biorca albo Dawca, przytrzymane = przelew.", "short on the sign = Taker or Giver, held = transfer.",
            "zapas {g} z ręki, {gp} w słupie.", "store {g} by hand, {gp} in a pillar.");
        W(d, MagiaRuneId.Wunjo,
            "Radość: spokój zwierząt łownych i dzikiej zwierzyny.", "Joy: calm for game animals and wild beasts.",
            "wycie spokoju: wrogowie porzucają pościg, słabsi uciekają.", "a howl of calm: enemies drop the chase, weaker ones flee.",
            "w trakcie ładowania stawia krąg spokoju; na glifie odnawia czas.", "while charging, places a circle of calm; on the glyph it renews the time.",
            "wzywa jelenie i dziki z {c:ZasiegPrzyciaganiaPoziom4} m, do {c:MaksZwierzatPoziom4} zwierząt, oswajanie {c:CzasOswajaniaPoziom4} s.",
            "calls deer and boars from {c:ZasiegPrzyciaganiaPoziom4} m, up to {c:MaksZwierzatPoziom4} animals, taming {c:CzasOswajaniaPoziom4} s.");
        W(d, MagiaRuneId.Dance,
            "Grad i śmierć: nieumarli słudzy.", "Hail and death: undead servants.",
            "przywołanie (kółko wybiera rodzaj), do {c:MaksPrzyzwanPoziom4} naraz na {c:CzasPrzyzwaniaPoziom4} s; krótko = kość do 50 obrażeń.",
            "a summon (the wheel picks the kind), up to {c:MaksPrzyzwanPoziom4} at once for {c:CzasPrzyzwaniaPoziom4} s; short = a bone up to 50 damage.",
            "na wrogu = rozkaz Do ataku!", "on an enemy = the Attack! order.",
            null, null);
        W(d, MagiaRuneId.Naudiz,
            "Potrzeba: wysysa życie z wrogów.", "Need: drains life from enemies.",
            "runa wysysa {c:KradziezZyciaNaSekundeV2Poziom4} zdrowia na sekundę z każdego wroga w sferze, do {c:NajwiecejCelowV1Poziom4} wrogów; na koniec wraca 15% wyssanego.",
            "the rune drains {c:KradziezZyciaNaSekundeV2Poziom4} health per second from each enemy in the sphere, up to {c:NajwiecejCelowV1Poziom4} enemies; at the end 15% of the drain comes back.",
            "przytrzymane (z lewym przyciskiem) poszerza sferę do {c:NajwiekszyPromienMetryV1Poziom4} m.", "held (with the left button) widens the sphere up to {c:NajwiekszyPromienMetryV1Poziom4} m.",
            null, null);
        W(d, MagiaRuneId.Isaz,
            "Lód: kruszy skałę i mrozi.", "Ice: crushes rock and freezes.",
            "wiązka kruszy skałę i rudę do {c:ZasiegWiazkiV2Poziom4} m; rzeźbienie kulą do {c:RzezbaPromienMaksV4L4} m.", "a beam crushes rock and ore up to {c:ZasiegWiazkiV2Poziom4} m; carving with a sphere up to {c:RzezbaPromienMaksV4L4} m.",
            "razem z lewym przyciskiem kopie grunt (dół {c:KopanieGruntuPromienV3L4} m, głębokość {c:KopanieGruntuGlebokoscV3L4} m na krok).", "together with the left button digs ground (hole {c:KopanieGruntuPromienV3L4} m, depth {c:KopanieGruntuGlebokoscV3L4} m per step).",
            null, null);
        W(d, MagiaRuneId.Jeran,
            "Plon: wzrost roślin i dłużej sycące jedzenie.", "Harvest: plant growth and longer-lasting food.",
            "strumień wzrostu do {c:ZasiegStrumieniaV2Poziom4} m.", "a growth stream up to {c:ZasiegStrumieniaV2Poziom4} m.",
            "w trakcie ładowania stawia krąg wzrostu; na glifie wlewa energię.", "while charging, places a growth circle; on the glyph it pours in energy.",
            "rośliny rosną od ×{c:MnoznikCzasuBazowyPoziom4} szybciej, krąg stoi najwyżej 15 minut.", "plants grow from ×{c:MnoznikCzasuBazowyPoziom4} faster, the circle stands at most 15 minutes.");
        W(d, MagiaRuneId.Eihwaz,
            "Cis: wytrwałość, kondycja i korzenie.", "Yew: endurance, stamina and roots.",
            "wzmocnienie do {c:CzasMaxV4Poziom4} s: kondycja ×{c:ZuzycieKondycjiMnoznikPoziom4}, bieg i pływanie +{p:SprintPredkoscBonusPoziom4}%, upadek −{p:UpadekRedukcjaPoziom4}%; krótko = zryw 7 m.",
            "a boost up to {c:CzasMaxV4Poziom4} s: stamina ×{c:ZuzycieKondycjiMnoznikPoziom4}, running and swimming +{p:SprintPredkoscBonusPoziom4}%, falling −{p:UpadekRedukcjaPoziom4}%; short = a 7 m dash.",
            "przytrzymane = Zwinny krok: 60–150 s skoków, haka i sprintu bez kondycji (ładuj dłużej).", "held = Nimble Step: 60–150 s of jumping, grappling and sprinting without stamina (hold longer).",
            null, null);
        // {pg} and {ps} come from RuneOfPertho's grave cost and sign requirement through
        // WhereFill, not from config keys.
        W(d, MagiaRuneId.Pertho,
            "Los: druga szansa, powrót i szczęście w łupach i handlu.", "Fate: a second chance, a way back and luck with loot and trade.",
            "przejście: Powrót do grobu z mapy ({pg}) albo znak odrodzenia ({ps}); kółko wybiera.", "transition: Return to a grave from the map ({pg}) or a respawn mark ({ps}); the wheel picks.",
            "na znaku wlewa z paska, krótko na pełnym ustawia powrót.", "on the mark pours from the bar, short on a full one sets the return.",
            "znak odrodzenia zamiast kręgu.", "a respawn mark instead of a circle.");
        W(d, MagiaRuneId.Algiz,
            "Łoś-strażnik: żywe chowańce natury.", "The elk guardian: living familiars of nature.",
            "przywołanie chowańca (kółko wybiera), do {c:MaksPrzyzwanPoziom4} naraz na {c:CzasPrzyzwaniaPoziom4} s.",
            "summons a familiar (the wheel picks), up to {c:MaksPrzyzwanPoziom4} at once for {c:CzasPrzyzwaniaPoziom4} s.",
            "na wrogu = rozkaz Do ataku!", "on an enemy = the Attack! order.",
            "znak roju: nietoperze pilnują go do 8 m.", "a swarm sign: bats guard it up to 8 m.");
        W(d, MagiaRuneId.Light,
            "Słońce: światło, oślepienie i odstraszanie.", "Sun: light, blindness and deterrence.",
            "pocisk zostawia światło na 60–90 s; nasyć LPM, zatrzymaj PPM przed puszczeniem LPM. Q dodaje odstraszanie, przytrzymane Q + PPM rozwija stożek naprzód i stopniowo wygasza objęte nim światła.",
            "a bolt leaves light for 60–90 s; hold LMB to saturate, press RMB before releasing LMB to keep it. Q adds deterrence; held Q + RMB expands a forward cone that dims and shrinks the lights within it.",
            "na kręgu wlewa energię; podczas ładowania nadal stawia krąg.", "pours energy into a circle; while charging still places a circle.",
            "zakotwiczone światło trwa 8 minut i odpędza słabe stworzenia. Kółko reguluje wysokość wskazanego własnego światła.", "anchored light lasts 8 minutes and repels weak creatures. The wheel adjusts the height of your targeted light.");
        W(d, MagiaRuneId.Tiwaz,
            "Prawo wojny: pieczęć ciężaru, zdarty pancerz i niższe odporności.", "Law of war: a seal of weight, stripped armour and lowered resistances.",
            "pocisk ciężaru w celownik.", "a weight bolt at the crosshair.",
            "w trakcie ładowania stawia krąg pieczęci; na glifie wlewa energię.", "while charging, places a seal circle; on the glyph it pours in energy.",
            "wróg w kręgu: ciężar −{p:CiezarPoziom4}% na {c:PieczecCzasPoziom4} s, zdarty pancerz (obrażenia fizyczne +15%) i odporności o stopień niżej; najwyżej {c:MaksKregowV3} kręgi.",
            "an enemy in the circle: weight −{p:CiezarPoziom4}% for {c:PieczecCzasPoziom4} s, stripped armour (physical damage +15%) and resistances one step lower; at most {c:MaksKregowV3} circles.");
        W(d, MagiaRuneId.Berkano,
            "Brzoza: leczenie i odnowa.", "Birch: healing and renewal.",
            "strumień leczenia w celownik do {c:ZasiegStrumieniaV2Poziom4} m.", "a healing stream at the crosshair up to {c:ZasiegStrumieniaV2Poziom4} m.",
            "w trakcie ładowania stawia krąg leczenia; na glifie dolewa energii.", "while charging, places a healing circle; on the glyph it adds energy.",
            "sojusznicy w kręgu leczą się {c:LeczenieHPNaSekundePoziom4} zdrowia na sekundę i odzyskują kondycję; najwyżej {c:MaksKregowV3} kręgi.",
            "allies in the circle heal {c:LeczenieHPNaSekundePoziom4} health per second and regain stamina; at most {c:MaksKregowV3} circles.");
        // {eb} is filled by WhereFill with a fixed literal, so changing the bond count shown here
        // means editing that switch case.
        W(d, MagiaRuneId.Ehwaz,
            "Koń: więź ze stworzeniem i wierzchowcem.", "Horse: a bond with a creature and a mount.",
            "przytrzymaj na stworzeniu = przejęcie (do {eb} więzi, bez limitu zdrowia stworzenia); krótko = odstraszenie w 6 m.", "hold on a creature = take it over (up to {eb} bonds, no limit on the creature's health); short = scare off within 6 m.",
            "na wrogu = rozkaz Do ataku!", "on an enemy = the Attack! order.",
            null, null);
        // {mr0} and {mr1} resolve to fixed numbers in WhereFill and are not read from config.
        W(d, MagiaRuneId.Mannaz,
            "Człowiek: wykrywanie i pomoc drużynie.", "Man: detection and help for the party.",
            "oznacza cele w promieniu {mr0}–{mr1} m na 2 minuty (kółko: stwory, rudy, miejsca, kamienie); krótko na wrogu = Piętno +20% obrażeń.", "marks targets within {mr0}–{mr1} m for 2 minutes (wheel: creatures, ores, places, stones); short on an enemy = Brand +20% damage.",
            "brak osobnego działania E.", "no separate E action.",
            null, null);
        W(d, MagiaRuneId.Laguz,
            "Woda: łódź, morze i lodowe cięcie.", "Water: the boat, the sea and the ice slash.",
            "lodowe cięcie: {c:ObrazeniaMrozuCieciaV1Poziom4} obrażeń od mrozu i odepchnięcie.", "an ice slash: {c:ObrazeniaMrozuCieciaV1Poziom4} frost damage and a push.",
            "w trakcie ładowania stawia znak wody; na znaku dolewa energii.", "while charging, places a water sign; on the sign it adds energy.",
            "wiatr pcha łódź, morze spokojniejsze, deszcz nie niszczy drewna.", "the wind pushes the boat, the sea is calmer, rain does not harm wood.");
        W(d, MagiaRuneId.Ingwaz,
            "Dom: warsztat, naprawa i budowa.", "Home: workshop, repair and building.",
            "przytrzymaj, naciśnij E i puść = postaw znak warsztatu.", "hold, press E and release = place the workshop sign.",
            "na znaku dolewa energii.", "on the sign it adds energy.",
            "sam łata budowle, trzyma dom bez belek, daje darmowe zwykłe drewno.", "repairs buildings by itself, holds the house without beams, gives free plain wood.");
        W(d, MagiaRuneId.Dagaz,
            "Świt: przejrzystość i oczyszczenie.", "Dawn: clarity and cleansing.",
            "pocisk oczyszczenia zdejmuje złe skutki z ciebie i trafionego sojusznika.", "a cleansing bolt removes bad effects from you and a hit ally.",
            "w trakcie ładowania stawia krąg przejrzystości; na znaku odpycha obłok.", "while charging, places a circle of clarity; on the sign it pushes the cloud away.",
            "rozsuwa mgłę i dym, osłabia trujące obłoki.", "parts fog and smoke, weakens poisonous clouds.");
        W(d, MagiaRuneId.Shelter,
            "Dziedzictwo: bańka domu i obrona bazy.", "Heritage: the home bubble and base defence.",
            "przytrzymane = osłona na tobie (zatrzymuje ciosy i pociski).", "held = a shield on you (stops blows and missiles).",
            "w trakcie ładowania stawia bańkę; na glifie odnawia czas.", "while charging, places a bubble; on the glyph it renews the time.",
            "bańka {c:CzasSchronieniaV6Poziom4} s: sucho, ciepło, komfort {c:KomfortPoziom4}, +{c:RegenZdrowiePoziom4} zdrowia i +{c:RegenStaminaPoziom4} kondycji na sekundę.", "a bubble for {c:CzasSchronieniaV6Poziom4} s: dry, warm, comfort {c:KomfortPoziom4}, +{c:RegenZdrowiePoziom4} health and +{c:RegenStaminaPoziom4} stamina per second.");
        // The returned dictionary holds one entry per W call above. A rune id missing here makes
        // IdentityOf return an empty string and gives WhereLines null hand and E bodies.
        return d;
    }

    /// <summary>
    /// Looks up a config entry by key name in the plugin that owns the rune and formats it for
    /// display. pct multiplies by 100, so a stored 0.25 is shown through Num as 25. Every failure
    /// path ends in a logged warning and the string "?", so the page text never throws.
    /// </summary>
    internal static string WhereCfg(MagiaRuneId id, string key, bool pct)
    {
        try
        {
            // The plugin can be null for a rune without a registered plugin. Then the loop is
            // skipped and the method falls through to the warning.
            BepInEx.BaseUnityPlugin pl = MagiaLevelTable.PluginOf(id);
            // Only the key name is compared, not the section. If several sections hold the same
            // key, the first one in Config.Keys order is used.
            if (pl != null)
                foreach (BepInEx.Configuration.ConfigDefinition def in pl.Config.Keys)
                    if (def.Key == key)
                    {
                        object o = pl.Config[def].BoxedValue;
                        // float, int and double values are all turned into float. Any other type
                        // gets NaN as a marker and is formatted as text on the next line.
                        float d = o is float f ? f : o is int iv ? iv : o is double dv ? (float)dv : float.NaN;
                        // A float setting whose stored value is itself NaN also lands here and is
                        // formatted through Fmt instead of Num.
                        if (float.IsNaN(d)) return MagiaLevelTable.Fmt(o);
                        // Example: a setting of 12 with pct false gives Num(12). A setting of 0.3
                        // with pct true gives Num(30).
                        return Num(pct ? d * 100f : d);
                    }
        }
        catch (Exception e) { MagiaLog.Site("GrimuarUI.WhereCfg", e); }
        // This is reached when there is no plugin, when no key matches, and after a caught
        // exception. On that last path both the site log and this warning are written. The log key
        // combines rune id and config key.
        MagiaLog.Once("where.cfg." + id + "." + key, "Księga – Gdzie działa: brak klucza " + key + " (" + id + ")", BepInEx.Logging.LogLevel.Warning);
        return "?";
    }

    /// <summary>
    /// Wstawia w moc runy {c:klucz}/{p:klucz} z biegnącego configu oraz {hr}/{pr}/{g}/{mr0}/…
    /// </summary>
    private static string WhereFill(MagiaRuneId id, string t)
    {
        // Null and empty text are returned unchanged. WhereLines then passes them on to Row, which
        // shows a dash.
        if (string.IsNullOrEmpty(t)) return t;
        // Each token match is replaced by its resolved value, and the rest of the text is copied
        // as is.
        return s_tok.Replace(t, m =>
        {
            // Group 1 holds the c or p prefix when one is present, and group 2 holds the key. Only
            // "p" turns on percent scaling, so any other prefix is read as a plain value.
            if (m.Groups[1].Success) return WhereCfg(id, m.Groups[2].Value, m.Groups[1].Value == "p");
            // Bare tokens are resolved here by name. Several are computed from the rune's hand and
            // pillar limits or from Pertho state on every call, not from the table.
            switch (m.Groups[3].Value)
            {
                case "hr": return Num(MagiaHandLimits.HandR(id, 4));
                case "pr": return Num(MagiaHandLimits.PillarR(id, 4, 0f));
                case "g": return Num(MagiaHandLimits.GeboHandCap(1000f));
                case "gp": return Num(1000f);
                case "pl": return Num(RuneOfPertho.PerthoState.Lock);
                case "pg": return Num(RuneOfPertho.PerthoGrave.Cost);
                case "ps": return Num(RuneOfPertho.PerthoState.SignNeed);
                // A fixed string rather than a computed or config value.
                case "eb": return "6";
                case "mr0": return Num(50f);
                case "mr1": return Num(100f);
                // An unknown bare token is left in the text as written, braces included, so a typo
                // in the table shows up on the page rather than vanishing.
                default: return m.Value;
            }
        });
    }

    /// <summary>
    /// Returns the identity line in the current language through MagiaLang.L, or an empty string
    /// for a rune with no table entry. No placeholder filling is applied to identity text.
    /// </summary>
    internal static string IdentityOf(MagiaRuneId id) { WhereDef d; return s_where.TryGetValue(id, out d) ? MagiaLang.L(d.IdPl, d.IdEn) : ""; }

    /// <summary>
    /// Builds the nine page rows in fixed order: hand, E, circle, pillar, amulet, weapon, armour,
    /// object and bindrune. The language is read once at the start, so every row uses the same
    /// language even if it changes during the call.
    /// </summary>
    internal static string[] WhereLines(MagiaRuneId id)
    {
        bool en = MagiaLang.En;
        // The TryGetValue result is ignored. A missing entry leaves d null, and every use below
        // checks for that.
        WhereDef d; s_where.TryGetValue(id, out d);
        List<string> pages = new List<string>(9);
        // With no table entry the body is null, and Row turns it into a dash followed by a period.
        pages.Add(Row(en ? "Hand (LMB)" : "Ręka (LPM)", d != null ? WhereFill(id, en ? d.HandEn : d.HandPl) : null, en));
        pages.Add(Row("E", d != null ? WhereFill(id, en ? d.EEn : d.EPl) : null, en));
        // Circle text is filled before the radius suffix is added, so the suffix itself is never
        // scanned for tokens.
        string cir = d != null ? WhereFill(id, en ? d.CircleEn : d.CirclePl) : null;
        // For runes with hand limits, the trailing periods are trimmed and a clause with both
        // radii is appended. For example, "at most 3 circles." becomes "at most 3 circles; largest
        // circle <hand> m by hand, <pillar> m in a pillar."
        if (cir != null && MagiaHandLimits.Has(id))
            cir = cir.TrimEnd('.') + (en ? "; largest circle " + Num(MagiaHandLimits.HandR(id, 4)) + " m by hand, " + Num(MagiaHandLimits.PillarR(id, 4, 0f)) + " m in a pillar."
                : "; największy krąg " + Num(MagiaHandLimits.HandR(id, 4)) + " m z ręki, " + Num(MagiaHandLimits.PillarR(id, 4, 0f)) + " m w słupie.");
        // A null circle, whether from the table or from a missing entry, becomes the fixed "no
        // circle" sentence.
        pages.Add(Row(en ? "Circle" : "Krąg", cir ?? (en ? "no circle." : "brak kręgu."), en));
        string pillarExtra;
        string pil = PillarText(id, out pillarExtra);
        // pillarExtra is filled by PillarText but not used in this method. Pillar, amulet, weapon
        // and armour text is translated first and then cut to its first sentence.
        pages.Add(Row(en ? "Pillar" : "Słup", pil != null ? FirstSentence(MagiaLang.Tr(pil)) : en ? "is not set into a pillar." : "nie osadza się w słupie.", en));
        string and = AmuletText(id);
        pages.Add(Row(en ? "Amulet" : "Amulet", and != null ? FirstSentence(MagiaLang.Tr(and)) : en ? "no amulet effect." : "brak działania amuletu.", en));
        // Weapon and armour text has no null fallback here. It goes straight through Tr and
        // FirstSentence, and Row handles an empty result.
        pages.Add(Row(en ? "Weapon" : "Broń", FirstSentence(MagiaLang.Tr(WeaponText(id))), en));
        pages.Add(Row(en ? "Armour" : "Zbroja", FirstSentence(MagiaLang.Tr(ArmourText(id))), en));
        pages.Add(Row(en ? "Object" : "Obiekt", ObjectWhere(id, en), en));
        // Each bindrune index in the list is shown as its translated name with its pair in
        // parentheses, comma separated, with one period at the end.
        List<int> br = BindrunesOf(id);
        string bindrune;
        if (br.Count == 0) bindrune = en ? "none." : "brak.";
        else
        {
            StringBuilder bb = new StringBuilder();
            // The separator is added only after the first item, so two bindrunes give "A (x), B
            // (y)." without a leading comma.
            foreach (int k in br) { if (bb.Length > 0) bb.Append(", "); bb.Append(MagiaLang.Tr(MagiaBindrune.Name(k))).Append(" (").Append(MagiaBindrune.Pair(k)).Append(')'); }
            bindrune = bb.Append('.').ToString();
        }
        pages.Add(Row(en ? "Bindrune" : "Bindruna", bindrune, en));
        // The array always has nine elements, in the order they were added.
        return pages.ToArray();
    }

    /// <summary>
    /// Normalises one row body and prefixes it with the label. The en parameter is not read here.
    /// </summary>
    private static string Row(string head, string body, bool en)
    {
        // The dash placeholder is set before trimming, so null, empty and (after the period rule
        // below) missing text all end up as "–.".
        if (string.IsNullOrEmpty(body)) body = "–";
        body = body.Trim();
        // A period is added only when the body does not already end in '.', '!' or ')'. "…the
        // Attack! order." stays as it is, and a body ending in ")" gets no period.
        if (!body.EndsWith(".") && !body.EndsWith("!") && !body.EndsWith(")")) body += ".";
        return head + ": " + body;
    }

    /// <summary>
    /// "Zdanie" kończy się kropką/wykrzyknikiem i spacją po nim; wyjątki - nienaturalne cięcia ("maks. 5."),
    /// liczby ("7.5 s", "2.5.") i skróty ("np.", "ok.").
    /// </summary>
    internal static string FirstSentence(string s)
    {
        // Newlines become spaces first, so a sentence break across lines is still found by the
        // space check.
        if (string.IsNullOrEmpty(s)) return s;
        s = s.Replace("\n", " ").Trim();
        for (int i = 0; i < s.Length - 1; i++)
        {
            // A stop is accepted only when it is followed by a space, is not the first character,
            // and is not preceded by a digit. Before index 3 the abbreviation checks are skipped,
            // and "maks" is only checked from index 4. Trace for "maks. 5 s. Dalej": the period at
            // 4 follows "maks" and is skipped, and the period at 9 follows "s", so the result is
            // "maks. 5 s.".
            if ((s[i] == '.' || s[i] == '!') && s[i + 1] == ' ' && i > 0 && !char.IsDigit(s[i - 1])
                && (i < 3 || !(i >= 4 && s.Substring(i - 4, 4) == "maks") && !(s.Substring(i - 2, 2) == "np")
                && !(s.Substring(i - 2, 2) == "ok"))) return s.Substring(0, i + 1);
        }
        // The loop stops before the last character, so a final period is never a cut point. Text
        // with a single sentence comes back whole, after trimming.
        return s;
    }

    /// <summary>
    /// Lists the object kinds this rune's object spell accepts. Kinds with the same effect text are
    /// merged into one group, in the form "kind, kind – effect; kind – effect.". It returns the "no
    /// object spell" sentence when the accepted mask is None.
    /// </summary>
    internal static string ObjectWhere(MagiaRuneId id, bool en)
    {
        // Accepts returns the subset of AllKnown that this rune can be cast on, as a flags mask
        // tested bit by bit below.
        MagiaObjSpellRules.Obj acc = MagiaObjSpellRules.Accepts(id, MagiaObjSpellRules.Obj.AllKnown);
        if (acc == MagiaObjSpellRules.Obj.None) return en ? "no object spell." : "brak zaklęcia obiektu.";
        List<string> groups = new List<string>();
        Dictionary<string, string> names = new Dictionary<string, string>();
        // Enum.GetValues returns values in ascending value order, so groups appear in the order
        // their first member kind is declared by value, not alphabetically.
        foreach (MagiaObjSpellRules.Obj o in Enum.GetValues(typeof(MagiaObjSpellRules.Obj)))
        {
            if (o == MagiaObjSpellRules.Obj.None || o == MagiaObjSpellRules.Obj.AllKnown || (acc & o) == 0) continue;
            string eff = en ? MagiaObjSpellRules.EffectEn(id, o) : MagiaObjSpellRules.Effect(id, o);
            string ex;
            // Grouping uses the exact effect string as the key. Two kinds whose effect texts
            // differ only by punctuation stay in separate groups. The groups list keeps first-seen
            // order, because the dictionary order is not used for output.
            if (names.TryGetValue(eff, out ex)) names[eff] = ex + ", " + ObjName(o, en); else { names[eff] = ObjName(o, en); groups.Add(eff); }
        }
        StringBuilder sb = new StringBuilder();
        // The output is built from the groups list and not by iterating the names dictionary,
        // which keeps the group order stable.
        foreach (string eff in groups) { if (sb.Length > 0) sb.Append("; "); sb.Append(names[eff]).Append(" – ").Append(eff); }
        return sb.Append('.').ToString();
    }

    /// <summary>
    /// Gives display names for object kinds in the chosen language. One flag can stand for several
    /// stations, as Smelter does.
    /// </summary>
    private static string ObjName(MagiaObjSpellRules.Obj o, bool en)
    {
        switch (o)
        {
            case MagiaObjSpellRules.Obj.Fireplace: return en ? "fireplace" : "ognisko";
            case MagiaObjSpellRules.Obj.Cooking: return en ? "spit/oven" : "rożen/piec";
            case MagiaObjSpellRules.Obj.Smelter: return en ? "smelter, windmill, spinning wheel, kiln" : "huta, wiatrak, kołowrotek, wypalarka";
            case MagiaObjSpellRules.Obj.Bed: return en ? "bed" : "łóżko";
            case MagiaObjSpellRules.Obj.Beehive: return en ? "beehive" : "ul";
            case MagiaObjSpellRules.Obj.Door: return en ? "door" : "drzwi";
            case MagiaObjSpellRules.Obj.Wall: return en ? "wall" : "mur";
            case MagiaObjSpellRules.Obj.Ship: return en ? "ship" : "statek";
            case MagiaObjSpellRules.Obj.Cart: return en ? "cart" : "wózek";
            case MagiaObjSpellRules.Obj.Sap: return en ? "sap extractor" : "zbieracz soku";
            case MagiaObjSpellRules.Obj.Fermenter: return en ? "fermenter" : "fermentor";
            case MagiaObjSpellRules.Obj.Refinery: return en ? "eitr refinery" : "rafineria";
            case MagiaObjSpellRules.Obj.Cauldron: return en ? "cauldron" : "kocioł";
            case MagiaObjSpellRules.Obj.Ballista: return en ? "ballista" : "balista";
            case MagiaObjSpellRules.Obj.Stakes: return en ? "stakes" : "pale";
            case MagiaObjSpellRules.Obj.Piece: return en ? "any building piece" : "dowolny element budowli";
            case MagiaObjSpellRules.Obj.Ore: return en ? "smelter/blast furnace" : "huta/piec hutniczy";
            case MagiaObjSpellRules.Obj.Craft: return en ? "crafting stations" : "stacje rzemieślnicze";
            case MagiaObjSpellRules.Obj.Stonecutter: return en ? "stonecutter" : "kamieniarz";
            // A kind with no case here is shown by its enum name, untranslated, instead of being
            // dropped.
            default: return o.ToString();
        }
    }

    /// <summary>
    /// Empties s_whereCache818. This method only clears the collection; nothing here fills it
    /// again.
    /// </summary>
    internal static void WhereTextInvalidate() { s_whereCache818.Clear(); }
}
