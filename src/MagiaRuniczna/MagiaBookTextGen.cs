/*
 * Builds the Magic Book's descriptive text for a rune from live numbers: fire-rune plugin values,
 * damage rules and spec values, all taken at level 4. Only Kenaz has a text; For returns null for
 * every other rune. Results are cached per rune, and the cache is dropped every 2 seconds of real
 * time or whenever BookY changes, so the text follows config changes after a short delay. The same
 * BookY flag switches the wording between flow-pool and eitr variants.
 */
using System.Collections.Generic;
using System.Globalization;
using MagiaRuniczna.Core;
using RuneOfKenaz;
using UnityEngine;

namespace MagiaRuniczna;

/// <summary>Per-rune book text, reading the actual fire values by level and mode.</summary>
internal static class MagiaBookTextGen
{
    /// <summary>
    /// How holds the main description and Controls the key summary; Kenaz leaves Levels null.
    /// </summary>
    internal sealed class Text
    {
        public string How, Controls;
        public string[] Levels;
    }

    public static Text For(MagiaRuneId id)
    {
        if (id != MagiaRuneId.Kenaz) return null;
        // The legacy fixture mode builds a fresh text on each call and bypasses the cache.
        if (MagiaSmokeFixtureState.Legacy) return Kenaz();
        float now = Time.unscaledTime;
        bool y = MagiaEnergyLabels.BookY;
        // The initial s_cacheAt of -99 makes the first call clear the still-empty cache and start
        // the 2-second window.
        if (now - s_cacheAt > 2f || y != s_cacheY)
        {
            s_cache.Clear();
            s_cacheAt = now;
            s_cacheY = y;
        }

        if (s_cache.TryGetValue(id, out Text cached)) return cached;
        // cached is null after the failed lookup. Whatever the guarded delegate leaves in it, null
        // included, is stored and reused until the next clear.
        MrLog.Guard("Ksiega", "Tekst." + id, delegate { cached = Kenaz(); });
        s_cache[id] = cached;
        return cached;
    }
    private static readonly Dictionary<MagiaRuneId, Text> s_cache = new Dictionary<MagiaRuneId, Text>();
    private static float s_cacheAt = -99f;
    private static bool s_cacheY;

    internal static string N(float v)
    {
        // Rounds to one decimal. Whole results print without a decimal part; others use the Polish
        // decimal comma. For example, 2.96 gives "3", 1.27 gives "1,3" and 0.5 gives "0,5".
        float r = Mathf.Round(v * 10f) / 10f;
        return Mathf.Abs(r - Mathf.Round(r)) < 0.01f
            ? Mathf.RoundToInt(r).ToString(CultureInfo.InvariantCulture)
            : r.ToString("0.0", CultureInfo.GetCultureInfo("pl-PL"));
    }

    private static Text Kenaz()
    {
        MrScaleRule cap = MrDamage.Rule("kenaz_krag");
        // Pct[3] is the fourth entry of the kenaz_krag rule; a value of 0.02 would show as "2".
        string capPct = N(cap.Pct[3] * 100f);
        // Every plugin value here is read at level 4, the same as MagiaBookState.MaxLevel.
        string tickBase = N(RuneOfKenazPlugin.FireDamageFor(4));
        string perDmg = N(RuneOfKenazPlugin.EitrPerDamageFor(4));
        string hit = N(RuneOfKenazPlugin.ChargedImpact(4, 1f));
        // Total burn damage is fire DPS × fire duration, taken at charge 0 for a short release and
        // charge 1 for a full charge.
        float shortBurn = RuneOfKenazPlugin.ChargedFireDps(4, 0f) * RuneOfKenazPlugin.ChargedFireSeconds(0f);
        float fullBurn = RuneOfKenazPlugin.ChargedFireDps(4, 1f) * RuneOfKenazPlugin.ChargedFireSeconds(1f);
        int maxZones = RuneOfKenazPlugin.MaxZonesFor(4);
        float maxZ = MrSpec.Num("stos.max", 1.5f);
        float stepZ = MrSpec.Num("stos.krok", 0.25f);
        float burn = MrSpec.Num("palenie.sekundy", 5f);
        float perHp = MrSpec.Num("procent.koszt", 0.5f);
        bool y = MagiaEnergyLabels.BookY;
        // FlowNums is fetched only in flow mode. Every later fn access sits behind y, so a null fn
        // is never read.
        BookFlowNums fn = y ? GrimuarUI.FlowNums() : null;

        // Light-throw text appears only in flow mode; when light throws are off, a shorter
        // sentence about gathering flow is used instead.
        string light = "";
        if (y && fn.Light)
            light =
                "Szybkie kliknięcie lewym przyciskiem to lekki rzut: 1 ładunek, bez przepływu, uderzenie " +
                N(RuneOfKenazPlugin.LightImpact(4)) + ". Dłuższe trzymanie nasyca kulę z wolnego przepływu i nie zużywa ładunku. ";
        else if (y)
            light = "Energię kuli zbierasz z wolnego przepływu, póki trzymasz przycisk. ";

        // Suffix for the per-damage cost: the Y unit in flow mode, eitr otherwise.
        string yOr = y ? " Y" : " eitru";

        Text t = new Text();
        // The wet reduction prints as the percent 1 − WetMul(true), so a multiplier of 0.6 reads
        // "40". The lingering wet burn is 1 + WetAfterPulses seconds.
        t.How =
            "Załóż runę albo wybierz ją w Księdze Run. " +
            light +
            "Puść lewy przycisk: kula ognia leci w celownik. Przy trzymaniu rośnie w dłoni. " +
            "Trafiony wróg zapala się ogniem z gry (widzą go wszyscy). Palenie zadaje razem około " +
            N(shortBurn) + " przy krótkim puszczeniu i " + N(fullBurn) +
            " przy pełnym ładowaniu, rozłożone na kilka sekund. " +
            "Pełne ładowanie dodaje uderzenie od razu: " + hit + " obrażeń. " +
            "Podłoga zostawia ognisko. Naciśnij E w trakcie, żeby postawić krąg. " +
            "Podczas ładowania kręgu kółko myszy ustawia wielkość. " +
            (y ? (MagiaBookFlowRules.Cast("krąg staje") + " Zebrany koszt trafia do puli. Patrząc na glif, przytrzymaj E, aby dolewać do puli z wolnego przepływu. ")
               : "Koszt postawienia trafia do puli. Patrząc na glif, przytrzymaj E, aby wlewać eitr do puli. ") +
            "Co sekundę krąg podpala wrogów w środku ogniem z gry. " +
            "Płoną, póki stoją w kręgu, i jeszcze około " + N(burn) + " sekund po wyjściu. " +
            "Siła ognia na sekundę = " + tickBase + " + " + capPct +
            "% maksymalnego zdrowia celu, ta druga część najwyżej " + N(cap.Cap) +
            " na sekundę, a na bossach najwyżej " + N(cap.BossCap) + ". " +
            "Kilka kręgów na jednym celu: liczy się najsilniejszy, każdy kolejny dodaje " +
            N(stepZ * 100f) + "%, razem najwyżej " + N(maxZ) + " raza. " +
            "Każdy punkt obrażeń kosztuje z puli " + perDmg + yOr +
            "; część od zdrowia celu kosztuje " + N(perHp * 100f) +
            "% tej stawki. " +
            "W deszczu albo na mokrym celu krąg zadaje " +
            N((1f - FireZone.WetMul(true)) * 100f) + "% mniej, ale mokry cel pali się jeszcze około " +
            N(1 + FireZone.WetAfterPulses()) +
            " sekund po wyjściu (w grze mokry gaśnie po około sekundzie). " +
            "Pocisk działa w deszczu tak samo. Krawędź spowalnia i odpycha. " +
            (y ? "W zimnie krąg grzeje z puli. " : "W zimnie krąg grzeje za eitr. ") +
            "Prawy przycisk myszy trzymany 1,5 sekundy (patrząc na glif) łamie krąg. " +
            "Najwyżej " + maxZones + " kręgi naraz (piąty usuwa najstarszy). " +
            (y ? MagiaBookFlowRules.New15(fn) + " "
               : "Krąg stoi najwyżej 15 minut od postawienia (dolewanie tego nie przedłuża) i sam z siebie nie traci eitru (schodzi tylko przy pracy); pusta pula znika od razu. ") +
            "Huta, piec, wypalarka, kołowrotek, wiatrak i inne przetwarzanie w kręgu pracują mimo zablokowanego dymu i bez dachu. " +
            "Krąg rani też gniazda i spawnery w zasięgu. " +
            "Pocisk rani też świat: drzewa i krzaki (jak topór z czarnego metalu), skały (kilof, 50%), " +
            "budowle bez twórcy oraz gniazda i spawnery; budowli graczy nigdy.";
        // Controls repeat How in short form. The light-throw clause is added only when flow mode
        // has light throws on.
        t.Controls =
            (y
                ? "Sterowanie: lewy przycisk myszy " + (fn.Light ? "krótko = lekki rzut z ładunku; " : "") + "ładuj i puść = kula ognia z przepływu w celownik. " +
                  "E w trakcie ładowania = krąg ognia (koszt zbierany z przepływu trafia do puli; najwyżej " + maxZones.ToString() + " kręgi, piąty usuwa najstarszy). " +
                  "Celownik na glifie: E = dolewaj do puli z przepływu, prawy przycisk myszy przytrzymaj 1,5 sekundy = złam krąg."
                : "Sterowanie: lewy przycisk myszy ładuj i puść = kula ognia w celownik. " +
                  "E w trakcie ładowania = krąg ognia (koszt trafia do puli; najwyżej " + maxZones.ToString() + " kręgi, piąty usuwa najstarszy). " +
                  "Celownik na glifie: E = wlewaj eitr do puli, prawy przycisk myszy przytrzymaj 1,5 sekundy = złam krąg.");
        // The Q stream sentence is appended only when the stream is enabled. Its cost shows as a
        // load in Y under load mode; otherwise it is the per-second cost passed through
        // MagiaQPay168.Shown, followed by MagiaQPay168.Unit.
        if (RuneOfKenazPlugin.StreamQEnabled)
            t.Controls +=
                " Przytrzymaj Q (bez prawego przycisku myszy) = strumień ognia przed tobą: " +
                N(RuneOfKenazPlugin.StreamQDps(4)) + " ognia na sekundę na każdy cel (połowa od razu, połowa jako Palenie gry), " +
                "do " + N(RuneOfKenazPlugin.StreamQRangeValue()) + " metrów, najwyżej " +
                RuneOfKenazPlugin.StreamQMaxTargetsValue() + " celów naraz; koszt " +
                (MagiaQPay168.LoadMode
                    ? "obciążenie " + N(RuneOfKenazPlugin.StreamQLoadValue()) + " Y"
                    : N(MagiaQPay168.Shown(RuneOfKenazPlugin.StreamQCostPerSec(4))) + MagiaQPay168.Unit) + " na sekundę. " +
                "Puść Q albo naciśnij prawy przycisk myszy, aby zgasić (Q razem z prawym przyciskiem to dalej Redukcja).";
        // No per-level lines are produced, so callers reading Levels must handle null.
        t.Levels = null;
        return t;
    }
}
