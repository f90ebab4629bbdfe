/*
 * Turns pairs of nearby rune circles, and some rune-on-status combinations, into gameplay bonuses.
 * A single MonoBehaviour ticks every frame: it copies the bond distance from config into
 * RuneCircleCore, lets it refresh its bond list, and shows a HUD hint naming the bond whose circle
 * the local player is aiming at. The static hooks read the config entries bound in BindConfig
 * together with RuneCircleCore and the zone lists of the Tiwaz, Jeran and Fehu classes, and return
 * multipliers, yes/no answers or eitr spends that rune classes apply to their own costs and
 * effects. Most hooks first check the master switch and their own entry, and a null entry
 * (BindConfig not yet run) falls back to a fixed default.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Generic run↔run bond plugin for the cast×run axis. Reads the <see cref="RuneCircleCore"/> bond graph
    /// and the zone lists of the run classes; run classes call THIN static hooks keyed on their own live data.
    /// The bond name is shown as a HUD hint when aiming at a bonded glyph.
    /// </summary>
    public class MagiaSynergy : MonoBehaviour
    {
        /// <summary>
        /// Key under which this class sets and clears its hint in MagiaHintHud, so clearing it
        /// removes only the bond text and no other hint.
        /// </summary>
        public const string HintId = "magia.synergy";
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when it still points at the destroyed object,
        /// so a newer instance is not unset by an older one being torn down.
        /// </summary>
        internal static MagiaSynergy Instance;

        /// <summary>
        /// Master switch read through On; when false, Tick hides everything and most hooks return
        /// their neutral value (1, false or the base input).
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Copied into RuneCircleCore.LinkMaxMeters on every tick and before the Kenaz heat query,
        /// so a change in the config applies without a restart.
        /// </summary>
        internal static ConfigEntry<float> LinkMaxMeters;

        internal static ConfigEntry<bool> KenazShelterOn;
        internal static ConfigEntry<float> KenazShelterHeatEitr;

        internal static ConfigEntry<bool> JeranLightOn;
        internal static ConfigEntry<float> JeranLightMul;

        internal static ConfigEntry<bool> WunjoJeranOn;
        internal static ConfigEntry<float> WunjoJeranTameMul;
        internal static ConfigEntry<float> WunjoJeranProcMul;

        internal static ConfigEntry<bool> BerkanoShelterOn;
        internal static ConfigEntry<float> BerkanoShelterEitrMul;

        /// <summary>0.34.49: Kenaz+Wunjo WYŁĄCZONE w tym buildzie — więź nie wpływa na gry. Zostawione
        /// w configu wyłącznie dla kompatybilności starych plików — wartość wymuszana na false.</summary>
        internal static ConfigEntry<bool> KenazWunjoOn;

        /// <summary>0.34.30: Fehu+Kenaz tańsze przetapianie (eitr i węgiel) gdy glify związane i stoisz w kręgu Fehu.</summary>
        internal static ConfigEntry<bool> FehuKenazOn;
        /// <summary>0.40.219: Fehu+Kenaz TEMPO: więź nie tylko tania, ale i szybka —
        /// strumień tempa (2 u/s) biegnie 1,25× szybciej, eitru na sekundę rośnie o tyle samo, koszt eitru
        /// na jednostkę pracy BEZ ZMIAN (tylko szybciej).
        /// false = dawne ×1 (eitr 4/s, tempo 2 u/s). Decyzja w czystym helperze MagiaFehuKenazTempoRules.</summary>
        internal static ConfigEntry<bool> FehuKenazTempoOn;

        /// <summary>0.34.30: Tiwaz+Kenaz pieczęć trwa dłużej gdy w naładowanym kręgu Kenaz.</summary>
        internal static ConfigEntry<bool> TiwazKenazOn;
        /// <summary>
        /// Bound with a 1–2 range; the hooks in this file only answer whether the longer seal
        /// applies, and the caller multiplies the duration.
        /// </summary>
        internal static ConfigEntry<float> TiwazKenazDurationMul;

        /// <summary>0.34.33: Hagalaz+Tiwaz — bez więzi słowotwórczej. Przywołania Dance Macabre (nie bagienne
        /// szkielety/zombie) z pieczęcią wojny, gdy są w naładowanym kręgu Tiwaz właściciela.</summary>
        internal static ConfigEntry<bool> HagalazTiwazOn;
        /// <summary>
        /// Damage factor for war-marked summons, range 1–1.5; read by the calling class, not by
        /// this one.
        /// </summary>
        internal static ConfigEntry<float> HagalazTiwazDmgMul;
        /// <summary>
        /// Movement speed factor for war-marked summons, range 1–1.5.
        /// </summary>
        internal static ConfigEntry<float> HagalazTiwazSpeedMul;
        /// <summary>0.34.86: koszt eitru z puli kręgu Tiwaz na pieczęć własnych przywołań Hagalaz. Brak eitru →
        /// brak boostu. 0 = bez kosztu.</summary>
        internal static ConfigEntry<float> HagalazTiwazWarMarkEitr;

        /// <summary>0.34.34: Algiz+Jeran — bez więzi słowotwórczej. Własne chowańce Algiz (nie dzikie zwierzęta)
        /// z pieczęcią natury, gdy są w naładowanym kręgu wzrostu (Jeran) właściciela.</summary>
        internal static ConfigEntry<bool> AlgizJeranOn;
        /// <summary>
        /// Max HP factor applied once when the nature mark is given, range 1–2.
        /// </summary>
        internal static ConfigEntry<float> AlgizJeranHpMul;
        /// <summary>
        /// Speed factor for nature-marked familiars, range 1–1.5.
        /// </summary>
        internal static ConfigEntry<float> AlgizJeranSpeedMul;
        /// <summary>0.34.86: koszt eitru z puli kręgu Jeran na pieczęć natury. Analogicznie — brak eitru = bez boostu.</summary>
        internal static ConfigEntry<float> AlgizJeranNatureMarkEitr;

        // ── Eihwaz × Ansuz: więź podróży (bez więzi słowotwórczej — jak Hagalaz×Tiwaz/Algiz×Jeran) ────
        /// <summary>0.34.89: Eihwaz na siebie wytrzymałość + przemiana Ansuz w locie → więź podróży:
        /// koszt drainu i klapy lotu ×<see cref="EihwazAnsuzTravelCostMul"/>. Latched przy
        /// starcie lotu, trwa do lądowania; wygaszenie Eihwaz w locie nie zrywa więzi.</summary>
        internal static ConfigEntry<bool> EihwazAnsuzOn;
        /// <summary>0.34.89: mnożnik kosztu eitru (drain + klapa) podróży przy aktywnej Eihwaz+Ansuz.</summary>
        internal static ConfigEntry<float> EihwazAnsuzTravelCostMul;

        // ── 0.34.91: Uruz × Eihwaz — statusowa więź wytrzymałości ──
        internal static ConfigEntry<bool> UruzEihwazOn;
        /// <summary>
        /// BindConfig resets this to 0.70 after binding, and UruzEihwazDrainMultiplier clamps it to
        /// 0.4–1.
        /// </summary>
        internal static ConfigEntry<float> UruzEihwazDrainMul;

        // ── 0.34.96: Thurisaz × Kenaz/Tiwaz — statusowa więź (bez nitek), jak Uruz×Eihwaz ────────────────
        internal static ConfigEntry<bool> ThurisazKenazOn;
        /// <summary>
        /// Like ThurisazKenazOn, a null entry counts as enabled in ThurisazTiwazEnabled, unlike
        /// most switches here where null means off.
        /// </summary>
        internal static ConfigEntry<bool> ThurisazTiwazOn;
        /// <summary>eitr/s z puli kręgu Kenaz/Tiwaz gdy więź Thurisaz aktywna (rysowanie runy, trafienia kolcami,
        /// ściana).</summary>
        internal static ConfigEntry<float> ThurisazBondEitrPerSec;

        /// <summary>0.35.4: Naudiz × Tiwaz — statusowa więź (bez nitek), jak Thurisaz×Kenaz/Tiwaz.</summary>
        internal static ConfigEntry<bool> NaudizTiwazOn;

        /// <summary>0.34.37 design lock: świetlne nitki MAGII WYŁĄCZONE. Domyślnie off; tylko tekst Więź (HUD)
        /// na glifie w parze.</summary>
        internal static ConfigEntry<bool> ShowThreads;
        /// <summary>
        /// BindConfig forces this to true on each load; Tick treats null as on as well.
        /// </summary>
        internal static ConfigEntry<bool> ShowHint;

        /// <summary>
        /// The pool holds at most 12 core/halo line pairs; with 2 points per line, each thread is a
        /// straight segment between the two circle centres.
        /// </summary>
        const int MaxThreads = 12, CurvePoints = 2;
        const float CoreWidth = 0.022f;

        /// <summary>
        /// Pool of line visuals, null until EnsureThreads builds it and set back to null by
        /// DestroyThreads.
        /// </summary>
        ThreadVisual[] _threads;
        /// <summary>
        /// Shared by every pooled renderer through sharedMaterial; this object creates them and
        /// destroys them in DestroyThreads.
        /// </summary>
        Material _coreMat, _haloMat;
        Texture2D _flowTex;
        /// <summary>
        /// Set once when no usable shader is found, so EnsureThreads stops trying on every later
        /// call.
        /// </summary>
        bool _failed;
        /// <summary>0.34.42: termin kolejnego odświeżenia nitek (10 Hz), przesuwany od razu gdy zmienia się liczba par.</summary>
        float _nextThreadVisual = -999f;
        /// <summary>
        /// Starts at -1 so that the first tick counts as a change even when there are zero bonds.
        /// </summary>
        int _lastBondCount = -1;

        /* no-alloc scratch */
        readonly GradientColorKey[] _colKeys = new GradientColorKey[3];
        readonly GradientAlphaKey[] _aKeys = new GradientAlphaKey[4];
        /// <summary>
        /// Emptied together with _prevKeys whenever synergies are switched off, so no bond keys
        /// carry over to the next time they are on.
        /// </summary>
        readonly HashSet<long> _activeKeys = new HashSet<long>();
        readonly HashSet<long> _prevKeys = new HashSet<long>();
        /// <summary>0.34.40: krótki komunikat gdy powstaje nowa para (jeden cue naraz, nie za każdą nitkę).</summary>
        float _lastFormSfx = -999f;
        /// <summary>
        /// Width profile along a line: 35% width at both ends, rising to full width between 12% and
        /// 88% of the length, so the ends taper.
        /// </summary>
        static readonly AnimationCurve s_widthCurve = new AnimationCurve(
            new Keyframe(0f, 0.35f), new Keyframe(0.12f, 1f), new Keyframe(0.88f, 1f), new Keyframe(1f, 0.35f));

        /// <summary>
        /// Binds every synergy entry under one config section, most of them through MagiaSync937.B.
        /// Several entries are bound directly and then overwritten right away (Kenaz+Wunjo off,
        /// Uruz and Eihwaz+Ansuz multipliers 0.70, Thurisaz drain 2, hint on, lines off), so
        /// whatever the file holds for them is replaced on each load. This must run before the
        /// hooks can return configured values.
        /// </summary>
        public static void BindConfig(ConfigFile cfg)
        {
            // Master switch, default on.
            Enabled = MagiaSync937.B(cfg, "2 - Synergie (0.27.0)", "SynergieWlaczoneV1", true,
                "Globalny włącznik synergii run. Bez skilla.", null);
            // Bond range on the XZ plane, default 1.5 m, allowed 0.5–8 m; SyncLinkMax passes it to
            // RuneCircleCore.
            LinkMaxMeters = MagiaSync937.B(cfg, "2 - Synergie (0.27.0)", "OdlegloscWieziMetryV1", 1.5f,
                "Glify łączą się gdy ich środki są w tej odległości (XZ).",
                new AcceptableValueRange<float>(0.5f, 8f));

            KenazShelterOn = MagiaSync937.B(cfg, "2 - Synergie (0.27.0)", "KenazOthalaWlaczoneV1", true,
                "Kenaz+Schronienie: tańsze ciepło (glify ≤ dystans więzi).", null);
            // Heat cost while bonded, 0–10; HeatEitrPerSecForKenaz takes the smaller of this and
            // the base cost, so it can only lower the cost.
            KenazShelterHeatEitr = MagiaSync937.B(cfg, "2 - Synergie (0.27.0)", "KenazOthalaCieploEitrNaSekundeV1", 1f,
                "Koszt ciepła Kenaza gdy związany ze Schronieniem.",
                new AcceptableValueRange<float>(0f, 10f));

            JeranLightOn = MagiaSync937.B(cfg, "2 - Synergie (0.27.0)", "JeranSwiatloWlaczoneV1", true,
                "Jeran+Światło: ×1.15 wzrostu (glify ≤ dystans więzi).", null);
            // Range 1–1.5, and JeranPlantMulAt also floors it at 1, so the bond never slows
            // growth.
            JeranLightMul = MagiaSync937.B(cfg, "2 - Synergie (0.27.0)", "JeranSwiatloMnoznikV1", 1.15f,
                "Mnożnik wzrostu na wierzchu Jerana w zasięgu Światła.",
                new AcceptableValueRange<float>(1f, 1.5f));

            WunjoJeranOn = MagiaSync937.B(cfg, "2 - Synergie (0.27.0)", "WunjoJeranWlaczoneV1", true,
                "Wunjo+Jeran: oswajanie/rozmnażanie (glify ≤ dystans więzi).", null);
            WunjoJeranTameMul = MagiaSync937.B(cfg, "2 - Synergie (0.27.0)", "WunjoJeranOswajanieMnoznikV1", 1.5f,
                "Przyspieszenie Tameable.DecreaseRemainingTime.",
                new AcceptableValueRange<float>(1f, 2f));
            WunjoJeranProcMul = MagiaSync937.B(cfg, "2 - Synergie (0.27.0)", "WunjoJeranRozmnazanieMnoznikV1", 1.25f,
                "Przyspieszenie Procreation.",
                new AcceptableValueRange<float>(1f, 2f));

            BerkanoShelterOn = MagiaSync937.B(cfg, "2 - Synergie (0.27.0)", "BerkanoOthalaWlaczoneV1", true,
                "Berkano+Schronienie: tańsze leczenie w bańce.", null);
            // Range 0.5–1; HealEitrMul clamps to the same range, so healing inside a shelter costs
            // at most the same as outside.
            BerkanoShelterEitrMul = MagiaSync937.B(cfg, "2 - Synergie (0.27.0)", "BerkanoOthalaEitrMnoznikV1", 0.75f,
                "Mnożnik kosztu eitru leczenia w Schronieniu.",
                new AcceptableValueRange<float>(0.5f, 1f));

            // Bound directly and then forced to false, so KenazWunjoWildsBurn always returns false
            // and the hint never shows this pair.
            KenazWunjoOn = cfg.Bind("2 - Synergie (0.27.0)", "KenazWunjoWlaczone", false,
                "WYŁĄCZONE (0.34.49): więź Kenaz+Wunjo nieużywana. Oswojone i tak bezpieczne (IsTamed); dzikie płoną bez więzi.");
            /* Stara wartość z pliku configu (np. 0.34.40) zostawałaby w cfg mimo nowego false w kodzie. */
            if (KenazWunjoOn != null) KenazWunjoOn.Value = false;

            // The tempo entry bound next is marked IsAdminOnly in ConfigurationManagerAttributes
            // and, unlike the cost entry, is not forced to a value.
            FehuKenazOn = MagiaSync937.B(cfg, "2 - Synergie (0.27.0)", "FehuKenazWlaczoneV1", true,
                "Fehu+Kenaz: −20% eitr/węgiel (glify ≤ dystans więzi).", null);
            /* 0.40.219 Fehu×Kenaz TEMPO: więź szybsza, nie tylko tańsza. Domyślnie ON; wpis tylko dla admina. */
            FehuKenazTempoOn = cfg.Bind("2 - Synergie (0.27.0)", "FehuKenazTempoV1", true,
                new ConfigDescription(
                    "0.40.219: Fehu+Kenaz: strumień tempa Fehu jest 1,25 raza szybszy (2 → 2,5), eitr na sekundę " +
                    "rośnie tak samo (4 → 5), koszt eitru na jednostkę pracy ten sam. false = dawne tempo i koszt.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

            TiwazKenazOn = MagiaSync937.B(cfg, "2 - Synergie (0.27.0)", "TiwazKenazWlaczoneV1", true,
                "Tiwaz+Kenaz: dłuższa pieczęć gdy glify związane i cel w ogniu.", null);
            TiwazKenazDurationMul = MagiaSync937.B(cfg, "2 - Synergie (0.27.0)", "TiwazKenazCzasMnoznikV1", 1.25f,
                "Mnożnik czasu pieczęci Tiwaz przy więzi z Kenaz.",
                new AcceptableValueRange<float>(1f, 2f));

            HagalazTiwazOn = MagiaSync937.B(cfg, "2 - Synergie (0.27.0)", "HagalazTiwazWlaczoneV1", true,
                "Hagalaz+Tiwaz (bez więzi glifów — Hagalaz nie stawia kręgu): TYLKO własne przywołania Dance Macabre, " +
                "gdy wejdą w krąg Tiwaz właściciela → pieczęć wojny do śmierci (+10% dmg / +15% prędkość). " +
                "Nie bagienne szkielety/zombie.", null);
            HagalazTiwazDmgMul = MagiaSync937.B(cfg, "2 - Synergie (0.27.0)", "HagalazTiwazObrazeniaMnoznikV1", 1.1f,
                "Mnożnik obrażeń przywołań z pieczęcią wojny.",
                new AcceptableValueRange<float>(1f, 1.5f));
            HagalazTiwazSpeedMul = MagiaSync937.B(cfg, "2 - Synergie (0.27.0)", "HagalazTiwazPredkoscMnoznikV1", 1.15f,
                "Mnożnik prędkości przywołań z pieczęcią wojny.",
                new AcceptableValueRange<float>(1f, 1.5f));
            // One-time eitr taken from the owner's Tiwaz pool when a war mark is given; 0 disables
            // the cost, and TrySpendOwnerTiwazForWarMark falls back to 12 if the entry is null.
            HagalazTiwazWarMarkEitr = MagiaSync937.B(cfg, "2 - Synergie (0.27.0)", "HagalazTiwazPieczecWojnyEitrV1", 12f,
                "0.34.86: jednorazowy koszt eitru z puli kręgu Tiwaz właściciela przy nadaniu pieczęci wojny. " +
                "Brak eitru = bez boostu.",
                new AcceptableValueRange<float>(0f, 100f));

            AlgizJeranOn = MagiaSync937.B(cfg, "2 - Synergie (0.27.0)", "AlgizJeranWlaczoneV1", true,
                "Algiz+Jeran (bez więzi glifów — jak Hagalaz+Tiwaz): TYLKO własne chowańce Algiz, gdy wejdą w krąg " +
                "wzrostu Jeran właściciela → pieczęć natury do śmierci (+25% HP / +15% prędkość, zielony ↑). Nie dzikie zwierzęta.", null);
            AlgizJeranHpMul = MagiaSync937.B(cfg, "2 - Synergie (0.27.0)", "AlgizJeranZycieMnoznikV1", 1.25f,
                "Mnożnik max HP chowańca przy pieczęci natury (jednorazowo).",
                new AcceptableValueRange<float>(1f, 2f));
            AlgizJeranSpeedMul = MagiaSync937.B(cfg, "2 - Synergie (0.27.0)", "AlgizJeranPredkoscMnoznikV1", 1.15f,
                "Mnożnik prędkości chowańca z pieczęcią natury.",
                new AcceptableValueRange<float>(1f, 1.5f));
            // Same shape as the war mark cost, taken from the owner's Jeran pool by
            // TrySpendOwnerJeranForNatureMark.
            AlgizJeranNatureMarkEitr = MagiaSync937.B(cfg, "2 - Synergie (0.27.0)", "AlgizJeranPieczecNaturyEitrV1", 12f,
                "0.34.86: jednorazowy koszt eitru z puli kręgu Jeran właściciela przy nadaniu pieczęci natury. " +
                "Brak eitru = bez boostu.",
                new AcceptableValueRange<float>(0f, 100f));

            EihwazAnsuzOn = MagiaSync937.B(cfg, "2 - Synergie (0.27.0)", "EihwazAnsuzWlaczoneV1", true,
                "0.34.89: Eihwaz+Ansuz (bez więzi glifów — jak Hagalaz+Tiwaz): Eihwaz na siebie, potem przemiana " +
                "Ansuz → więź podróży: tańszy drain/klapa lotu do lądowania. Latch przy starcie lotu; wygaszenie " +
                "Eihwaz w locie NIE zrywa więzi.", null);
            UruzEihwazOn = MagiaSync937.B(cfg, "2 - Synergie (0.27.0)", "UruzEihwazWlaczoneV1", true,
                "0.34.91: Uruz+Eihwaz (więź statusowa): aktywny Eihwaz na magu → drain Uruz ×0.70 (−30%). Cast 10 eitr bez zniżki.", null);
            UruzEihwazDrainMul = cfg.Bind("2 - Synergie (0.27.0)", "UruzEihwazDrainMnoznik", 0.70f,
                "Mnożnik drainu Uruz przy Eihwaz (0.70 = −30%).");
            // Overwrites the stored value, so the drain factor is 0.70 on every load whatever the
            // file says.
            if (UruzEihwazDrainMul != null) UruzEihwazDrainMul.Value = 0.70f;

            EihwazAnsuzTravelCostMul = cfg.Bind("2 - Synergie (0.27.0)", "EihwazAnsuzKosztPodrozyMnoznik", 0.70f,
                new ConfigDescription(
                    "0.34.89: mnożnik kosztu eitru podróży (drain + klapa) przy latched więzi. " +
                    "0.70 = 30% taniej. Nie dotyczy Mark/Stealth/wejścia.",
                    new AcceptableValueRange<float>(0.4f, 1f)));
            // Forced to 0.70, inside the declared 0.4–1 range.
            if (EihwazAnsuzTravelCostMul != null) EihwazAnsuzTravelCostMul.Value = 0.70f;

            ThurisazKenazOn = MagiaSync937.B(cfg, "2 - Synergie (0.27.0)", "ThurisazKenazWlaczoneV1", true,
                "0.34.96: Thurisaz+Kenaz (więź statusowa, bez nitek): mag stoi we WŁASNYM naładowanym kręgu Kenaz → " +
                "kolce i ściana Thurisaz podpalają wrogów. Koszt z puli kręgu (EitrNaSekunde).", null);
            ThurisazTiwazOn = MagiaSync937.B(cfg, "2 - Synergie (0.27.0)", "ThurisazTiwazWlaczoneV1", true,
                "0.34.96: Thurisaz+Tiwaz (więź statusowa, bez nitek): mag stoi we WŁASNYM naładowanym kręgu Tiwaz → " +
                "kolce i ściana Thurisaz spowalniają (0.40.589: bez krwawienia). Koszt z puli kręgu.", null);
            ThurisazBondEitrPerSec = cfg.Bind("2 - Synergie (0.27.0)", "ThurisazWiezEitrNaSekunde", 2f,
                new ConfigDescription(
                    "0.34.96: eitr/s z puli kręgu Kenaz/Tiwaz, gdy więź z Thurisaz jest aktywna (ładowanie / trafienia).",
                    new AcceptableValueRange<float>(0f, 20f)));
            // Forced to 2 eitr per second, the same value ThurisazBondDrainPerSec uses when the
            // entry is null.
            if (ThurisazBondEitrPerSec != null) ThurisazBondEitrPerSec.Value = 2f;

            NaudizTiwazOn = MagiaSync937.B(cfg, "2 - Synergie (0.27.0)", "NaudizTiwazWlaczoneV1", true,
                "0.35.4: Naudiz+Tiwaz (więź statusowa, bez nitek): mag stoi we WŁASNYM naładowanym kręgu Tiwaz → " +
                "wrogowie w sferze Naudiz zwalniają o 30% (ciężcy i bossowie 15%). Koszt 2 eitru na sekundę z puli kręgu podczas zaklęcia.", null);

            ShowThreads = cfg.Bind("2 - Synergie (0.27.0)", "PokazNitkiWiezi", false,
                "0.34.37 design lock: nitki WYŁĄCZONE — tylko tekst Więź. Zostawione w cfg dla kompat.");
            ShowHint = cfg.Bind("2 - Synergie (0.27.0)", "PokazHintWiezi", true,
                "0.34.57/65: Więź tekst gdy celownik na glifie końcu pary (id+kind). Nitki wyłączone.");
            // The hint and the lines are forced to on and off respectively, so only the text form
            // of a bond is shown.
            if (ShowHint != null) ShowHint.Value = true;
            if (ShowThreads != null) ShowThreads.Value = false;
        }

        /// <summary>
        /// False before BindConfig has run, because Enabled is still null.
        /// </summary>
        public static bool On => Enabled != null && Enabled.Value;

        static void SyncLinkMax()
        {
            // Skipped when the entry is null, which leaves RuneCircleCore on its own value.
            if (LinkMaxMeters != null) RuneCircleCore.LinkMaxMeters = LinkMaxMeters.Value;
        }

        /// <summary>
        /// The last component to wake becomes the shared instance.
        /// </summary>
        void Awake() { Instance = this; }

        void OnDestroy()
        {
            // Clears the static only when it still refers to this component.
            if (Instance == this) Instance = null;
            // The hint is cleared inside a try, so a failing HUD call does not stop the line
            // objects from being destroyed on the next line.
            try { MagiaHintHud.Clear(HintId); } catch (Exception logEx) { MagiaLog.Site("MagiaSynergy.OnDestroy#1", logEx); }
            DestroyThreads();
        }

        /// <summary>
        /// Destroys the GameObjects of both renderers in each pooled slot, then the shared
        /// materials and the flow texture. Everything is set back to null so EnsureThreads would
        /// build fresh objects. The checks on the materials and texture use Unity's object truth
        /// test, so already-destroyed objects are skipped.
        /// </summary>
        void DestroyThreads()
        {
            if (_threads != null)
                for (int i = 0; i < _threads.Length; i++)
                {
                    if (_threads[i].Core != null) Destroy(_threads[i].Core.gameObject);
                    if (_threads[i].Halo != null) Destroy(_threads[i].Halo.gameObject);
                }
            _threads = null;
            if (_coreMat) Destroy(_coreMat);
            if (_haloMat) Destroy(_haloMat);
            if (_flowTex) Destroy(_flowTex);
            _coreMat = _haloMat = null;
            _flowTex = null;
        }

        /// <summary>
        /// Any exception from Tick is caught and logged as a warning, so one failing frame does not
        /// stop later frames.
        /// </summary>
        void Update()
        {
            try { Tick(); }
            catch (Exception e) { MagiaLog.Once(MagiaRunicznaPlugin.Log, "synergy.tick", "Synergie: " + e.Message, LogLevel.Warning); }
        }

        void Tick()
        {
            // Player cast locks are updated before the master switch is checked, so they keep
            // running even while synergies are off.
            try { MagiaCastBusy.TickPlayerLocks(Player.m_localPlayer); } catch (Exception txEx) { MagiaLog.Site("MagiaRuniczna/MagiaSynergy.Tick#1", txEx); }
            // The distance is synced before RefreshBondsIfDue so that any refresh it does uses the
            // current config range.
            SyncLinkMax();
            // While disabled, lines are hidden, the hint is cleared and both key sets are emptied,
            // then the tick ends before any bond work.
            if (!On)
            {
                HideAllThreads();
                MagiaHintHud.Clear(HintId);
                _prevKeys.Clear();
                _activeKeys.Clear();
                return;
            }

            // Unscaled time keeps the refresh schedule moving when the game's time scale is slowed
            // or set to zero.
            RuneCircleCore.RefreshBondsIfDue(Time.unscaledTime);

            // A change in the bond count moves the next visual refresh to 0.10 s from now instead
            // of waiting for the 10 Hz deadline.
            int bondCount = RuneCircleCore.BondCount;
            bool countChanged = bondCount != _lastBondCount;
            _lastBondCount = bondCount;
            if (countChanged || Time.unscaledTime >= _nextThreadVisual)
                _nextThreadVisual = Time.unscaledTime + 0.10f;

            // Every enabled tick hides all pooled lines, so bonds appear only as HUD text.
            HideAllThreads();
            // A null entry counts as on; when the hint is off it is cleared so no old bond name
            // stays on screen.
            if (ShowHint == null || ShowHint.Value) UpdateHint();
            else MagiaHintHud.Clear(HintId);

            // HUD tick runs after this frame's Set or Clear.
            MagiaHintHud.Tick();
        }

        /// <summary>
        /// Shows the name of the nearest enabled, labelled bond that has the aimed circle as one of
        /// its ends. It clears the hint when there is no player, while a cast is busy, when nothing
        /// is aimed at, or when no bond matches.
        /// </summary>
        void UpdateHint()
        {
            Player p = Player.m_localPlayer;
            if (p == null) { MagiaHintHud.Clear(HintId); return; }
            // No bond hint while a cast is in progress.
            if (MagiaCastBusy.IsBusy) { MagiaHintHud.Clear(HintId); return; }

            if (!CircleAimHover.TryGetAimedCircle(out RuneCircleCore.CircleKind kind, out int id, out Vector3 _))
            { MagiaHintHud.Clear(HintId); return; }
            // A circle id of 0 is treated as no circle.
            if (id == 0) { MagiaHintHud.Clear(HintId); return; }

            string best = null;
            // Only bonds with an end closer than 40 m can win; a bond exactly 40 m away is
            // rejected by the >= test.
            float bestDist = 40f;
            Vector3 from = p.GetCenterPoint();
            int n = RuneCircleCore.BondCount;
            for (int i = 0; i < n; i++)
            {
                RuneCircleCore.Bond b = RuneCircleCore.GetBond(i);
                // Both the id and the kind must match on the same end, so two circles of different
                // kinds with equal ids are not confused.
                bool hit = (id == b.IdA && kind == b.A) || (id == b.IdB && kind == b.B);
                // Pairs whose switch is off, and Kenaz+Wunjo, are skipped; pairs with no label are
                // skipped on the next lines.
                if (!hit || !BondEnabled(b.A, b.B)) continue;
                string label = BondLabel(b.A, b.B);
                if (label == null) continue;
                // Distance to the nearer end of the bond; with ends at 3 m and 5 m, d is 3, and
                // the smallest d over all matching bonds wins.
                float d = Mathf.Min(Vector3.Distance(from, b.PosA), Vector3.Distance(from, b.PosB));
                if (d >= bestDist) continue;
                bestDist = d;
                best = label;
            }

            // The label is wrapped in a rich-text color tag, and the winning distance is passed to
            // MagiaHintHud along with it.
            if (best != null) MagiaHintHud.Set(HintId, "<color=#D8C8FF>" + best + "</color>", bestDist);
            else MagiaHintHud.Clear(HintId);
        }

        // ── public hooks used by run classes ──────────────────────────────────
        /// <summary>Kenaz heat cost per second; cheap when bonded to Othala.</summary>
        public static float HeatEitrPerSecForKenaz(int kenazId, float baseHeat)
        {
            // The base cost is returned unchanged unless synergies and this pair are both on.
            if (!On || KenazShelterOn == null || !KenazShelterOn.Value) return baseHeat;
            // Synced here too, because this hook can run before this frame's Tick.
            SyncLinkMax();
            // Checks that this Kenaz circle overlaps some Shelter circle; there is no test of
            // where the heated target stands.
            if (!RuneCircleCore.OverlapsOther(kenazId, RuneCircleCore.CircleKind.Shelter)) return baseHeat;
            // Can only lower the cost: base 3 with config 1 gives 1, base 0.5 gives 0.5, and a
            // negative config gives 0.
            return Mathf.Min(baseHeat, Mathf.Max(0f, KenazShelterHeatEitr.Value));
        }

        /// <summary>Growth multiplier for Jeran plants standing inside a Light circle while a Jeran–Light bond
        /// exists; capped by <paramref name="cap"/> when positive.</summary>
        public static float JeranPlantMulAt(Vector3 plantPos, float baseMul, float cap)
        {
            // The plant must pass three gates: switches on, some Jeran–Light bond anywhere, and
            // the plant standing inside a Light circle.
            if (!On || JeranLightOn == null || !JeranLightOn.Value) return baseMul;
            // HasBond only checks that some such bond exists, not that it belongs to the Jeran
            // circle that covers this plant.
            if (!RuneCircleCore.HasBond(RuneCircleCore.CircleKind.Jeran, RuneCircleCore.CircleKind.Light)) return baseMul;
            if (!RuneCircleCore.PointInKind(RuneCircleCore.CircleKind.Light, plantPos)) return baseMul;
            // The config factor is floored at 1; base 1.2 with factor 1.15 gives 1.38.
            float m = baseMul * Mathf.Max(1f, JeranLightMul.Value);
            // A cap above 0.01 limits the result, so with cap 1.3 the 1.38 above becomes 1.3; a
            // cap of 0 or less means no limit.
            if (cap > 0.01f) m = Mathf.Min(cap, m);
            return m;
        }

        /// <summary>Berkano heal eitr multiplier inside Othala zone.</summary>
        public static float HealEitrMul(Vector3 healerPos, Vector3 targetPos)
        {
            // Returns 1 (no discount) when synergies or this pair are off.
            if (!On || BerkanoShelterOn == null || !BerkanoShelterOn.Value) return 1f;
            // Either the healer or the target standing in any Shelter circle is enough; no
            // Berkano–Shelter bond is checked.
            if (RuneCircleCore.PointInKind(RuneCircleCore.CircleKind.Shelter, healerPos)
                || RuneCircleCore.PointInKind(RuneCircleCore.CircleKind.Shelter, targetPos))
                return Mathf.Clamp(BerkanoShelterEitrMul.Value, 0.5f, 1f);
            return 1f;
        }

        /// <summary>Czy ogień Kenaza ma oszczędzić tę postać: oswojone zwierzęta, chowańce Algiz
        /// i przywołania Dance Macabre.</summary>
        public static bool ProtectAnimalFromKenaz(Character animal)
        {
            // A null character is not protected.
            if (animal == null) return false;
            // Each check has its own try, so an exception in one still lets the later checks run.
            try { if (animal.IsTamed()) return true; }
            catch (Exception logEx) { MagiaLog.Site("MagiaSynergy.ProtectAnimalFromKenaz#1", logEx); }
            try
            {
                // Checks the Tameable component as well as the character's own tamed state.
                Tameable tame = animal.GetComponent<Tameable>();
                if (tame != null && tame.IsTamed()) return true;
            }
            catch (Exception logEx) { MagiaLog.Site("MagiaSynergy.ProtectAnimalFromKenaz#2", logEx); }
            try
            {
                // Components are looked up by type name string, so these two checks need no
                // compile-time reference to those types.
                if (animal.GetComponent("AlgizFamiliar") != null) return true;
                if (animal.GetComponent("DanceMinion") != null) return true;
            }
            catch (Exception logEx) { MagiaLog.Site("MagiaSynergy.ProtectAnimalFromKenaz#3", logEx); }
            return false;
        }

        /// <summary>0.34.33: Kenaz–Wunjo. Czy punkt leży w kręgu Wunjo związanym z Kenazem (więź włączona).
        /// Od 0.34.49 więź jest wyłączona, więc zwraca false.</summary>
        public static bool KenazWunjoWildsBurn(Vector3 animalPos)
        {
            // BindConfig forces this entry to false, so the first check returns false whenever
            // config has been bound.
            if (!On || KenazWunjoOn == null || !KenazWunjoOn.Value) return false;
            if (!RuneCircleCore.HasBond(RuneCircleCore.CircleKind.Kenaz, RuneCircleCore.CircleKind.Wunjo)) return false;
            return RuneCircleCore.PointInKind(RuneCircleCore.CircleKind.Wunjo, animalPos);
        }

        /// <summary>0.34.35: predykat „tu Wunjo+Jeran związane" (bond + punkt w obu kręgach + więź włączona).
        /// Caller interpretuje: Tameable = `if (WunjoJeranAt(pos)) decrease *= tameMul`; Procreation analogicznie.</summary>
        public static bool WunjoJeranAt(Vector3 pos)
        {
            // True only when the switches are on, some Wunjo–Jeran bond exists, and the point lies
            // inside both a Wunjo and a Jeran circle.
            if (!On || WunjoJeranOn == null || !WunjoJeranOn.Value) return false;
            if (!RuneCircleCore.HasBond(RuneCircleCore.CircleKind.Wunjo, RuneCircleCore.CircleKind.Jeran)) return false;
            return RuneCircleCore.PointInBoth(RuneCircleCore.CircleKind.Wunjo, RuneCircleCore.CircleKind.Jeran, pos);
        }

        /// <summary>0.34.30: Fehu×Kenaz. Czy punkt leży w kręgu Fehu, gdy istnieje więź Fehu+Kenaz i jest włączona.</summary>
        public static bool FehuKenazDiscount(Vector3 worldPos)
        {
            // The point must lie in a Fehu circle while some Fehu–Kenaz bond exists anywhere; the
            // caller applies the discount itself.
            if (!On || FehuKenazOn == null || !FehuKenazOn.Value) return false;
            if (!RuneCircleCore.HasBond(RuneCircleCore.CircleKind.Fehu, RuneCircleCore.CircleKind.Kenaz)) return false;
            return RuneCircleCore.PointInKind(RuneCircleCore.CircleKind.Fehu, worldPos);
        }

        /// <summary>0.40.219: Fehu×Kenaz TEMPO. Szuka strefy pracy Fehu obejmującej stanowisko i sprawdza,
        /// czy jej krąg jest związany z Kenazem; mnożnik tempa wylicza <see cref="MagiaFehuKenazTempoRules"/>.
        /// Wyłączone tempo = 1.</summary>
        public static float FehuKenazTempoFactor(Vector3 stationPos)
        {
            // The tempo switch is checked before the master switch; with tempo on and synergies
            // off, FactorFor still runs, with discount false.
            if (FehuKenazTempoOn == null || !FehuKenazTempoOn.Value) return 1f;
            bool discount = false;
            // Any exception while looking up the zone leaves discount false instead of breaking
            // the caller.
            try
            {
                if (On && FehuKenazOn != null && FehuKenazOn.Value)
                {
                    // Finds the Fehu work zone that covers the station; its Unity instance id is
                    // then matched against the circle ids stored in the bonds.
                    RuneOfFehu.WorkZone zone = RuneOfFehu.WorkZone.FindCovering(stationPos, out int _);
                    if (zone != null) discount = FehuKenazBondOfCircle(zone.GetInstanceID());
                }
            }
            catch (Exception logEx) { MagiaLog.Site("MagiaSynergy.FehuKenazTempoFactor#1", logEx); }
            // The first argument is always true here, because the tempo-off case has already
            // returned 1.
            return MagiaFehuKenazTempoRules.FactorFor(true, discount);
        }

        /// <summary>
        /// Unlike HasBond, this checks that the given Fehu circle itself is an end of a Fehu–Kenaz
        /// bond, trying both orders of the pair.
        /// </summary>
        static bool FehuKenazBondOfCircle(int fehuCircleId)
        {
            int n = RuneCircleCore.BondCount;
            for (int i = 0; i < n; i++)
            {
                RuneCircleCore.Bond b = RuneCircleCore.GetBond(i);
                if (b.A == RuneCircleCore.CircleKind.Fehu && b.B == RuneCircleCore.CircleKind.Kenaz
                    && b.IdA == fehuCircleId) return true;
                if (b.A == RuneCircleCore.CircleKind.Kenaz && b.B == RuneCircleCore.CircleKind.Fehu
                    && b.IdB == fehuCircleId) return true;
            }
            return false;
        }

        /// <summary>0.34.30: Tiwaz×Kenaz. Czy pieczęć w punkcie leży w kręgu Kenaz + więź włączona.</summary>
        public static bool TiwazKenazLonger(Vector3 worldPos)
        {
            // Same pattern as the Fehu check: some Tiwaz–Kenaz bond must exist and the seal point
            // must lie in a Kenaz circle.
            if (!On || TiwazKenazOn == null || !TiwazKenazOn.Value) return false;
            if (!RuneCircleCore.HasBond(RuneCircleCore.CircleKind.Tiwaz, RuneCircleCore.CircleKind.Kenaz)) return false;
            return RuneCircleCore.PointInKind(RuneCircleCore.CircleKind.Kenaz, worldPos);
        }

        /// <summary>0.34.33: Hagalaz-Tiwaz włączona (bez bond check — Hagalaz nie ma kręgu).</summary>
        public static bool HagalazTiwazEnabled() => On && HagalazTiwazOn != null && HagalazTiwazOn.Value;

        /// <summary>0.34.33: Czy ownerPid ma JAKĄKOLWIEK aktywną, nie-rozpraszaną pieczęć Tiwaz?
        /// Używane jako wczesne wyjście (nie odpytujemy pozycji dopóki właściciel
        /// nie ma żadnego kręgu Tiwaz w świecie).</summary>
        public static bool OwnerHasTiwazZone(long ownerPid)
        {
            // Pid 0 is treated as no owner.
            if (ownerPid == 0L) return false;
            try
            {
                // Zones that are null, inactive or being dispelled are skipped; the first zone
                // owned by the pid returns true.
                foreach (RuneOfTiwaz.SealZone z in RuneOfTiwaz.SealZone.s_all)
                {
                    if (z == null || !z.IsActive || z.IsDispelling) continue;
                    if (z.OwnerPid == ownerPid) return true;
                }
            }
            catch (Exception logEx) { MagiaLog.Site("MagiaSynergy.OwnerHasTiwazZone#1", logEx); }
            return false;
        }

        /// <summary>0.34.33: Czy pointWorld leży w aktywnym zasięgu Tiwaz właściciela? Deleguje do
        /// <see cref="RuneOfTiwaz.SealZone.ContainsPoint"/>.</summary>
        public static bool PointInOwnerTiwaz(long ownerPid, Vector3 worldPos)
        {
            // Filters the same way as OwnerHasTiwazZone, then asks each owned zone whether it
            // contains the point.
            try
            {
                foreach (RuneOfTiwaz.SealZone z in RuneOfTiwaz.SealZone.s_all)
                {
                    if (z == null || !z.IsActive || z.IsDispelling || z.OwnerPid != ownerPid) continue;
                    if (z.ContainsPoint(worldPos)) return true;
                }
            }
            catch (Exception logEx) { MagiaLog.Site("MagiaSynergy.PointInOwnerTiwaz#1", logEx); }
            return false;
        }

        /// <summary>0.34.34: Algiz-Jeran włączona (bez bond check — Algiz nie ma kręgu).</summary>
        public static bool AlgizJeranEnabled() => On && AlgizJeranOn != null && AlgizJeranOn.Value;

        // ═══ 0.34.89 Eihwaz × Ansuz ═══

        public static bool EihwazAnsuzEnabled() => On && EihwazAnsuzOn != null && EihwazAnsuzOn.Value;

        public static bool PlayerHasActiveEihwaz(Player p)
        {
            // Any exception from the buff lookup is logged and counts as no buff.
            try { return RuneOfEihwaz.EnduranceEffects.PlayerHasBuff(p); }
            catch (Exception logEx) { MagiaLog.Site("MagiaSynergy.L318", logEx); return false; }
        }

        public static float EihwazAnsuzTravelMul(bool latched)
        {
            // Returns 1 unless the caller passes a latched bond and the pair is on; the caller
            // owns the latch.
            if (!latched || !EihwazAnsuzEnabled()) return 1f;
            // Falls back to 0.7 when the entry is null and clamps to 0.4–1, so travel cost never
            // drops below 40% or goes above full.
            return Mathf.Clamp(EihwazAnsuzTravelCostMul?.Value ?? 0.7f, 0.4f, 1f);
        }

        // ═══ 0.34.91 Uruz × Eihwaz (statusowa więź wytrzymałości) ═══

        public static bool UruzEihwazEnabled() => On && UruzEihwazOn != null && UruzEihwazOn.Value;

        public static float UruzEihwazDrainMultiplier()
        {
            // Off gives 1; otherwise the drain is multiplied by the clamped factor, for example 10
            // eitr/s × 0.70 = 7.
            if (!UruzEihwazEnabled()) return 1f;
            return Mathf.Clamp(UruzEihwazDrainMul?.Value ?? 0.70f, 0.4f, 1f);
        }

        // ═══ 0.34.96 Thurisaz × Kenaz/Tiwaz (statusowa więź ognia/spowolnienia, analog Uruz×Eihwaz) ═══

        public static bool ThurisazKenazEnabled() => On && (ThurisazKenazOn == null || ThurisazKenazOn.Value);

        /// <summary>
        /// A null switch counts as enabled here, so only the master switch can turn it off before
        /// config is bound.
        /// </summary>
        public static bool ThurisazTiwazEnabled() => On && (ThurisazTiwazOn == null || ThurisazTiwazOn.Value);

        /// <summary>Nominal więź eitr/s z puli kręgu Kenaz/Tiwaz gdy Thurisaz aktywna (klamra config).</summary>
        public static float ThurisazBondDrainPerSec()
        {
            // Falls back to 2 when unbound and floors at 0, so a negative config cannot turn the
            // drain into a gain.
            if (ThurisazBondEitrPerSec == null) return 2f;
            return Mathf.Max(0f, ThurisazBondEitrPerSec.Value);
        }

        /// <summary>0.34.96 hint tekst: nazwa więzi + koszt z puli kręgu (bez nitek).</summary>
        public static string ThurisazBondLabel(bool kenaz, bool tiwaz)
        {
            // The drain is rounded for display only; 2.4 shows as 2. With both flags set, the text
            // shows one cost per circle.
            int e = Mathf.RoundToInt(ThurisazBondDrainPerSec());
            if (kenaz && tiwaz) return $"Więź: Thurisaz+Kenaz+Tiwaz (podpalenie, spowolnienie · {e}+{e} eitru na sekundę z kręgów)";
            if (kenaz) return $"Więź: Thurisaz+Kenaz (podpalenie · {e} eitru na sekundę z kręgu)";
            if (tiwaz) return $"Więź: Thurisaz+Tiwaz (spowolnienie · {e} eitru na sekundę z kręgu)";
            // With neither circle, there is no bond and no label.
            return null;
        }

        // ═══ 0.35.4 Naudiz × Tiwaz (statusowa więź spowolnienia, analog Thurisaz×Tiwaz) ═══

        public static bool NaudizTiwazEnabled() => On && (NaudizTiwazOn == null || NaudizTiwazOn.Value);

        /// <summary>0.35.4 hint tekst: spowolnienie 30% i koszt 2 eitru na sekundę z kręgu.</summary>
        public static string NaudizBondLabel()
        {
            // The displayed numbers are fixed at 2 eitr and 30% and do not read any config entry.
            int e = Mathf.RoundToInt(2f);
            int p = Mathf.RoundToInt(30f);
            return $"Więź: Naudiz+Tiwaz (wrogowie w sferze zwalniają o {p}% · {e} eitru na sekundę z kręgu)";
        }

        /// <summary>0.34.35: Czy ownerPid ma JAKĄKOLWIEK aktywną Jeran-zone? Mirror <see cref="OwnerHasTiwazZone"/>
        /// — wczesne wyjście gdy właściciel nie ma kręgu Jeran.</summary>
        public static bool OwnerHasJeranZone(long ownerPid)
        {
            // Same scan as OwnerHasTiwazZone over the Jeran growth zones.
            if (ownerPid == 0L) return false;
            try
            {
                foreach (RuneOfJeran.GrowthZone z in RuneOfJeran.GrowthZone.s_all)
                {
                    if (z == null || !z.IsActive || z.IsDispelling) continue;
                    if (z.OwnerPid == ownerPid) return true;
                }
            }
            catch (Exception logEx) { MagiaLog.Site("MagiaSynergy.OwnerHasJeranZone#1", logEx); }
            return false;
        }

        /// <summary>0.34.35: Czy pointWorld leży w aktywnym zasięgu Jeran właściciela? Deleguje do
        /// <see cref="RuneOfJeran.GrowthZone.ContainsPoint"/> — mirror <see cref="PointInOwnerTiwaz"/>.</summary>
        public static bool PointInOwnerJeran(long ownerPid, Vector3 worldPos)
        {
            // Same scan as PointInOwnerTiwaz over the Jeran growth zones.
            try
            {
                foreach (RuneOfJeran.GrowthZone z in RuneOfJeran.GrowthZone.s_all)
                {
                    if (z == null || !z.IsActive || z.IsDispelling || z.OwnerPid != ownerPid) continue;
                    if (z.ContainsPoint(worldPos)) return true;
                }
            }
            catch (Exception logEx) { MagiaLog.Site("MagiaSynergy.PointInOwnerJeran#1", logEx); }
            return false;
        }

        /// <summary>0.34.86: czy mag (ownerPid) ma eitr na nadanie pieczęci wojny Hagalaz (Tiwaz). Szuka pieczęci
        /// Tiwaz właściciela (nie rozpraszanej, z największą pulą) obejmującej pointWorld; zużywa
        /// <see cref="HagalazTiwazWarMarkEitr"/> z puli JEGO kręgu (PouredEitr). Brak pieczęci/eitru → false (bez
        /// boostu). Koszt 0 → true bez zużycia. Ten sam kształt co
        /// <see cref="TrySpendOwnerJeranForNatureMark"/>.</summary>
        public static bool TrySpendOwnerTiwazForWarMark(long ownerPid, Vector3 worldPos)
        {
            // A null entry falls back to 12, and negative values count as 0.
            float cost = HagalazTiwazWarMarkEitr != null ? Mathf.Max(0f, HagalazTiwazWarMarkEitr.Value) : 12f;
            // A cost of 0.01 or less succeeds without touching any pool.
            if (cost <= 0.01f) return true;
            if (ownerPid == 0L) return false;
            try
            {
                RuneOfTiwaz.SealZone best = null;
                float bestP = -1f;
                // Among the owner's live zones that contain the point, the one with the largest
                // pool is picked.
                foreach (RuneOfTiwaz.SealZone z in RuneOfTiwaz.SealZone.s_all)
                {
                    if (z == null || !z.IsActive || z.IsDispelling || z.OwnerPid != ownerPid) continue;
                    if (!z.ContainsPoint(worldPos)) continue;
                    if (z.PouredEitr > bestP) { bestP = z.PouredEitr; best = z; }
                }
                if (best == null) return false;
                // Allows 0.01 of rounding slack: a pool of 11.995 pays a cost of 12, and the pool
                // then clamps to 0 instead of going negative.
                if (best.PouredEitr < cost - 0.01f) return false;
                // A pool of 30 paying 12 is left at 18.
                best.SetPouredLocal(Mathf.Max(0f, best.PouredEitr - cost));
                return true;
            }
            catch (Exception logEx) { MagiaLog.Site("MagiaSynergy.L436", logEx); return false; }
        }

        /// <summary>0.34.86: eitr na pieczęć natury Algiz (Jeran), analogicznie do <see cref="TrySpendOwnerTiwazForWarMark"/>.
        /// Krąg Jeran właściciela (nie rozpraszany, z największą pulą) obejmujący punkt; zużywa
        /// <see cref="AlgizJeranNatureMarkEitr"/> z puli kręgu. Brak kręgu/eitru → false.</summary>
        public static bool TrySpendOwnerJeranForNatureMark(long ownerPid, Vector3 worldPos)
        {
            // Same defaults as the war mark: null gives 12, and a cost of 0.01 or less is free.
            float cost = AlgizJeranNatureMarkEitr != null ? Mathf.Max(0f, AlgizJeranNatureMarkEitr.Value) : 12f;
            if (cost <= 0.01f) return true;
            if (ownerPid == 0L) return false;
            try
            {
                RuneOfJeran.GrowthZone best = null;
                float bestP = -1f;
                // Picks the owner's live Jeran zone that contains the point and has the largest
                // pool.
                foreach (RuneOfJeran.GrowthZone z in RuneOfJeran.GrowthZone.s_all)
                {
                    if (z == null || !z.IsActive || z.IsDispelling || z.OwnerPid != ownerPid) continue;
                    if (!z.ContainsPoint(worldPos)) continue;
                    if (z.PouredEitr > bestP) { bestP = z.PouredEitr; best = z; }
                }
                if (best == null) return false;
                // Same 0.01 slack and floor at 0 as the Tiwaz spend.
                if (best.PouredEitr < cost - 0.01f) return false;
                best.SetPouredLocal(Mathf.Max(0f, best.PouredEitr - cost));
                return true;
            }
            catch (Exception logEx) { MagiaLog.Site("MagiaSynergy.L465", logEx); return false; }
        }

        /// <summary>
        /// Display name for each circle pair, in either order. Pairs not listed, Kenaz+Wunjo among
        /// them, return null, which makes both the hint and IsSynergyPair skip them.
        /// </summary>
        internal static string BondLabel(RuneCircleCore.CircleKind a, RuneCircleCore.CircleKind b)
        {
            if (Match(a, b, RuneCircleCore.CircleKind.Kenaz, RuneCircleCore.CircleKind.Shelter)) return "Więź: Kenaz+Othala (ciepło taniej)";
            if (Match(a, b, RuneCircleCore.CircleKind.Jeran, RuneCircleCore.CircleKind.Light)) return "Więź: Jeran+Sowilo (szybszy wzrost)";
            if (Match(a, b, RuneCircleCore.CircleKind.Wunjo, RuneCircleCore.CircleKind.Jeran)) return "Więź: Wunjo+Jeran (oswajanie)";
            if (Match(a, b, RuneCircleCore.CircleKind.Fehu, RuneCircleCore.CircleKind.Kenaz)) return "Więź: Fehu+Kenaz (−20% eitr/węgiel)";
            if (Match(a, b, RuneCircleCore.CircleKind.Tiwaz, RuneCircleCore.CircleKind.Kenaz)) return "Więź: Tiwaz+Kenaz (pieczęć dłużej w ogniu)";
            if (Match(a, b, RuneCircleCore.CircleKind.Berkano, RuneCircleCore.CircleKind.Shelter)) return "Więź: Berkano+Othala (leczenie −25% eitru)";
            return null;
        }

        /// <summary>
        /// Order does not matter: (Kenaz, Shelter) and (Shelter, Kenaz) both match.
        /// </summary>
        static bool Match(RuneCircleCore.CircleKind a, RuneCircleCore.CircleKind b,
            RuneCircleCore.CircleKind x, RuneCircleCore.CircleKind y)
            => (a == x && b == y) || (a == y && b == x);

        /// <summary>
        /// Checks the switch for each circle pair; a null entry counts as on, Kenaz+Wunjo is always
        /// false, and unknown pairs are false.
        /// </summary>
        static bool BondEnabled(RuneCircleCore.CircleKind a, RuneCircleCore.CircleKind b)
        {
            if (Match(a, b, RuneCircleCore.CircleKind.Kenaz, RuneCircleCore.CircleKind.Shelter)) return KenazShelterOn == null || KenazShelterOn.Value;
            if (Match(a, b, RuneCircleCore.CircleKind.Jeran, RuneCircleCore.CircleKind.Light)) return JeranLightOn == null || JeranLightOn.Value;
            if (Match(a, b, RuneCircleCore.CircleKind.Wunjo, RuneCircleCore.CircleKind.Jeran)) return WunjoJeranOn == null || WunjoJeranOn.Value;
            if (Match(a, b, RuneCircleCore.CircleKind.Kenaz, RuneCircleCore.CircleKind.Wunjo)) return false; // 0.34.49: wyłączona, nie świeci jako Więź
            if (Match(a, b, RuneCircleCore.CircleKind.Fehu, RuneCircleCore.CircleKind.Kenaz)) return FehuKenazOn == null || FehuKenazOn.Value;
            if (Match(a, b, RuneCircleCore.CircleKind.Tiwaz, RuneCircleCore.CircleKind.Kenaz)) return TiwazKenazOn == null || TiwazKenazOn.Value;
            if (Match(a, b, RuneCircleCore.CircleKind.Berkano, RuneCircleCore.CircleKind.Shelter)) return BerkanoShelterOn == null || BerkanoShelterOn.Value;
            return false;
        }

        /// <summary>
        /// True exactly for the pairs that BondLabel names; the switches are not consulted.
        /// </summary>
        public static bool IsSynergyPair(RuneCircleCore.CircleKind a, RuneCircleCore.CircleKind b)
            => BondLabel(a, b) != null;

        /// <summary>
        /// Packs both ids into one long, IdA in the high 32 bits. The uint cast stops a negative
        /// IdB from sign-extending over them: IdA 1 and IdB -1 give 0x00000001FFFFFFFF.
        /// </summary>
        static long BondKey(RuneCircleCore.Bond b) => ((long)b.IdA << 32) | (uint)b.IdB;

        /// <summary>
        /// Tries shader names in this order and returns the first one Shader.Find resolves; each
        /// lookup has its own try, and null means none was found.
        /// </summary>
        Shader FindLineShader()
        {
            string[] names = {
                "Sprites/Default", "Unlit/Transparent", "UI/Default", "Unlit/Color",
                "Particles/Additive", "Legacy Shaders/Particles/Additive", "Mobile/Particles/Additive"
            };
            for (int i = 0; i < names.Length; i++)
            {
                try { Shader s = Shader.Find(names[i]); if (s != null) return s; }
                catch (Exception logEx) { MagiaLog.Site("MagiaSynergy.FindLineShader#1", logEx); }
            }
            return null;
        }

        /// <summary>Bipolar flow: bright core at p≈0.25 (toward A) and p≈0.75 (toward B), dim between.</summary>
        Texture2D BuildFlowTexture()
        {
            // 64×4 RGBA texture, set to repeat and bilinear filtering, that the core lines stretch
            // along their length.
            Texture2D tex = new Texture2D(64, 4, TextureFormat.RGBA32, false) { name = "MagiaBondFlow" };
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            for (int x = 0; x < 64; x++)
            {
                // u runs from 0 at x 0 to 1 at x 63.
                float u = x / 63f;
                // Gaussian peaks centred at u 0.25 and 0.75; at u 0.5 each term is exp(-4), about
                // 0.018.
                float dA = Mathf.Exp(-Mathf.Pow((u - 0.25f) * 8f, 2f));
                float dB = Mathf.Exp(-Mathf.Pow((u - 0.75f) * 8f, 2f));
                // Brightness floor 0.22 plus the stronger peak: 1 at a peak, about 0.236 midway
                // between them. The same value goes into all four channels.
                float a = Mathf.Clamp01(0.22f + 0.78f * Mathf.Max(dA, dB));
                Color col = new Color(a, a, a, a);
                for (int y = 0; y < 4; y++) tex.SetPixel(x, y, col);
            }
            // Uploads the pixels without mipmaps and keeps the texture readable.
            tex.Apply(false, false);
            return tex;
        }

        /// <summary>
        /// Builds the line pool once. It does nothing when the pool exists or a previous attempt
        /// found no shader, and it marks the failure when FindLineShader returns null.
        /// </summary>
        void EnsureThreads()
        {
            if (_threads != null || _failed) return;
            Shader s = FindLineShader();
            if (s == null) { _failed = true; return; }
            _flowTex = BuildFlowTexture();
            // The core queue (3105) is higher than the halo queue (3100) and its sorting order is
            // higher (2 vs 1), so the core draws over its halo.
            _coreMat = new Material(s) { name = "MagiaBondCore", renderQueue = 3105 };
            _haloMat = new Material(s) { name = "MagiaBondHalo", renderQueue = 3100 };
            // The texture is set only when the shader has a _MainTex property: the flow texture
            // for cores, plain white for halos.
            if (_coreMat.HasProperty("_MainTex")) _coreMat.mainTexture = _flowTex;
            if (_haloMat.HasProperty("_MainTex")) _haloMat.mainTexture = Texture2D.whiteTexture;
            _threads = new ThreadVisual[MaxThreads];
            for (int i = 0; i < MaxThreads; i++)
            {
                // Each slot starts empty (key 0, no fade, not alive) with a random seed between 0
                // and 10.
                _threads[i] = new ThreadVisual
                {
                    Core = MakeLr("MagiaBondCore_" + i, _coreMat, 2),
                    Halo = MakeLr("MagiaBondHalo_" + i, _haloMat, 1),
                    Key = 0L, Fade = 0f, Seed = UnityEngine.Random.value * 10f, Alive = false
                };
            }
        }

        /// <summary>
        /// Creates an inactive world-space line renderer with the given shared material. It faces
        /// the camera, stretches its texture over the whole length and casts and receives no
        /// shadows.
        /// </summary>
        static LineRenderer MakeLr(string name, Material mat, int sortingOrder)
        {
            GameObject go = new GameObject(name);
            // Keeps the line object when a scene loads; DestroyThreads removes it.
            UnityEngine.Object.DontDestroyOnLoad(go);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = mat;
            lr.useWorldSpace = true;
            lr.positionCount = CurvePoints;
            lr.numCapVertices = 4;
            lr.numCornerVertices = 3;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.alignment = LineAlignment.View;
            lr.textureMode = LineTextureMode.Stretch;
            lr.sortingOrder = sortingOrder;
            // Lighting data is turned off inside a try, so a renderer that throws here is still
            // returned.
            try { lr.generateLightingData = false; } catch (Exception logEx) { MagiaLog.Site("MagiaSynergy.MakeLr#1", logEx); }
            // Lines start hidden until a caller activates them.
            go.SetActive(false);
            return lr;
        }

        void PlayFormCue(Vector3 at)
        {
            // At most one message per 0.45 s of scaled game time, however many bonds form at once.
            if (Time.time - _lastFormSfx < 0.45f) return;
            _lastFormSfx = Time.time;
            try
            {
                Player p = Player.m_localPlayer;
                // The cue is a top-left text message to the local player; the position argument is
                // not used.
                p?.Message(MessageHud.MessageType.TopLeft, "Więź runiczna");
            }
            catch (Exception logEx) { MagiaLog.Site("MagiaSynergy.PlayFormCue#1", logEx); }
        }

        /// <summary>
        /// Resets every slot to empty and deactivates only objects that are active, which avoids
        /// redundant SetActive calls on already-hidden lines.
        /// </summary>
        void HideAllThreads()
        {
            if (_threads == null) return;
            for (int i = 0; i < _threads.Length; i++)
            {
                _threads[i].Alive = false;
                _threads[i].Fade = 0f;
                _threads[i].Key = 0L;
                if (_threads[i].Core != null && _threads[i].Core.gameObject.activeSelf)
                    _threads[i].Core.gameObject.SetActive(false);
                if (_threads[i].Halo != null && _threads[i].Halo.gameObject.activeSelf)
                    _threads[i].Halo.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// One pooled thread: the two renderers, the bond key it shows (0 when empty), its fade
        /// level, a random seed and an alive flag.
        /// </summary>
        struct ThreadVisual
        {
            public LineRenderer Core, Halo;
            public long Key;
            public float Fade, Seed;
            public bool Alive;
        }
    }
}
