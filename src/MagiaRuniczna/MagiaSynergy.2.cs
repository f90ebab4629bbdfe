/*
 * Binds the rune-synergy config entries, answers the queries other rune code makes about them, and
 * runs a per-frame component that shows a bond hint. BindConfig has to run before anything else.
 * It binds every entry and resets several of them to fixed values. Most queries treat an unbound
 * flag as off, but the Thurisaz and Naudiz checks treat it as on. Each frame Tick pushes the link
 * distance into RuneCircleCore, refreshes its bond list and, when the aimed circle is one end of
 * an enabled bond, posts that bond's label to MagiaHintHud under HintId. The other queries mix the
 * global switch and a per-bond flag with RuneCircleCore bond and zone lookups or with the owner's
 * own Tiwaz and Jeran zones. When nothing applies they return a neutral result: 1, false or the
 * caller's base value.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Runs as a Unity component. Awake publishes it through Instance, and Update drives the hint
    /// each frame. Everything else is static and works whether or not an instance exists.
    /// </summary>
    public class MagiaSynergy : MonoBehaviour
    {
        /// <summary>
        /// The key under which this component sets and clears its MagiaHintHud text. OnDestroy
        /// clears the same key so the hint does not outlive the component.
        /// </summary>
        public const string HintId = "magia.synergy";

        /// <summary>
        /// Set in Awake. OnDestroy clears it only while it still points at the component being
        /// destroyed.
        /// </summary>
        internal static MagiaSynergy Instance;
        /// <summary>
        /// Global switch read through On. While it is false, Tick hides everything and every
        /// synergy query returns its neutral result.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Bond link distance in metres on the XZ plane. SyncLinkMax copies it into RuneCircleCore
        /// before bonds are refreshed or queried.
        /// </summary>
        internal static ConfigEntry<float> LinkMaxMeters;

        /// <summary>
        /// Flag and heat cost for the Kenaz+Shelter bond. The cost acts only as an upper bound in
        /// HeatEitrPerSecForKenaz.
        /// </summary>
        internal static ConfigEntry<bool> KenazShelterOn;
        internal static ConfigEntry<float> KenazShelterHeatEitr;

        /// <summary>
        /// Flag and growth multiplier for Jeran+Light. JeranPlantMulAt never lets the multiplier
        /// drop below 1.
        /// </summary>
        internal static ConfigEntry<bool> JeranLightOn;
        internal static ConfigEntry<float> JeranLightMul;

        /// <summary>
        /// Wunjo+Jeran flag plus tame and procreation speed-ups. Only the flag is read in this
        /// file, inside WunjoJeranAt.
        /// </summary>
        internal static ConfigEntry<bool> WunjoJeranOn;
        internal static ConfigEntry<float> WunjoJeranTameMul;
        internal static ConfigEntry<float> WunjoJeranProcMul;

        /// <summary>
        /// Berkano+Shelter flag and heal cost multiplier. HealEitrMul clamps the multiplier to
        /// 0.5–1.
        /// </summary>
        internal static ConfigEntry<bool> BerkanoShelterOn;
        internal static ConfigEntry<float> BerkanoShelterEitrMul;

        /// <summary>
        /// BindConfig writes false into this entry right after binding it, and BondEnabled never
        /// enables the Kenaz+Wunjo pair.
        /// </summary>
        internal static ConfigEntry<bool> KenazWunjoOn;

        internal static ConfigEntry<bool> FehuKenazOn;
        // Fehu+Kenaz tempo: while both zones cover the working station, the Kiln/Furnace stream
        // runs 1.25x faster and drains eitr per second proportionally faster, so eitr per unit
        // produced is unchanged. Default ON; false restores the previous tempo.
        internal static ConfigEntry<bool> FehuKenazTempoOn;
        /// <summary>
        /// Tiwaz+Kenaz flag and seal duration multiplier. Only the flag is read here, in
        /// TiwazKenazLonger.
        /// </summary>
        internal static ConfigEntry<bool> TiwazKenazOn;
        internal static ConfigEntry<float> TiwazKenazDurationMul;

        /// <summary>
        /// Hagalaz+Tiwaz flag, summon boosts and the one-off eitr price that
        /// TrySpendOwnerTiwazForWarMark takes from the owner's Tiwaz pool.
        /// </summary>
        internal static ConfigEntry<bool> HagalazTiwazOn;
        internal static ConfigEntry<float> HagalazTiwazDmgMul;
        internal static ConfigEntry<float> HagalazTiwazSpeedMul;
        internal static ConfigEntry<float> HagalazTiwazWarMarkEitr;

        /// <summary>
        /// Algiz+Jeran counterpart of the Hagalaz+Tiwaz entries. Its price is paid from the owner's
        /// Jeran pool by TrySpendOwnerJeranForNatureMark.
        /// </summary>
        internal static ConfigEntry<bool> AlgizJeranOn;
        internal static ConfigEntry<float> AlgizJeranHpMul;
        internal static ConfigEntry<float> AlgizJeranSpeedMul;
        internal static ConfigEntry<float> AlgizJeranNatureMarkEitr;

        // Eihwaz+Ansuz TRAVEL bond (0.34.89). NO glyph-distance link: caster Eihwaz self-buff,
        // then Ansuz transform -> while Eihwaz is ACTIVE the travel drain AND the flight landing
        // clapka are discounted. Latched at flight start.
        internal static ConfigEntry<bool> EihwazAnsuzOn;
        /// <summary>
        /// Travel cost multiplier. BindConfig resets it to 0.70, and EihwazAnsuzTravelMul clamps it
        /// to 0.40–1.
        /// </summary>
        internal static ConfigEntry<float> EihwazAnsuzTravelCostMul;
        // 0.30.91 Uruz+Eihwaz STATUS bond. No nitka: caster Eihwaz self-buff active ->
        // Uruz weight drain from glyph/charge use is scaled DOWN (default -30%).
        // Cast cost 10 unchanged (no Cast discount). OFF = current behavior (no discount).
        internal static ConfigEntry<bool> UruzEihwazOn;
        /// <summary>
        /// Uruz drain multiplier. BindConfig resets it to 0.70, and UruzEihwazDrainMultiplier
        /// clamps it to 0.40–1.
        /// </summary>
        internal static ConfigEntry<float> UruzEihwazDrainMul;

        // Thurisaz STATUS bonds (0.34.96; repaired 0.40.1 after nitka removal).
        // No glyph-distance requirement and no thread rendering: Thurisaz is damage/control
        // itself. Kenaz adds fire, Tiwaz adds slow; each pays from the active partner ring.
        internal static ConfigEntry<bool> ThurisazKenazOn;
        /// <summary>
        /// When the flags are unbound, the Thurisaz checks count them as on, unlike most other
        /// bonds here.
        /// </summary>
        internal static ConfigEntry<bool> ThurisazTiwazOn;
        /// <summary>
        /// Eitr per second drawn from the partner ring. It is reset to 2 after binding, and
        /// ThurisazBondDrainPerSec floors it at 0.
        /// </summary>
        internal static ConfigEntry<float> ThurisazBondEitrPerSec;
        // Naudiz+Tiwaz STATUS bond (0.35.4). Partner-ward controls naudiz-enemy speed while
        // active. No nitka.
        internal static ConfigEntry<bool> NaudizTiwazOn;

        // Nitka Więzi Run: 0.27.0+ uses STATUS BONDS.
        // No render; tekst w HintHud gdy celownik na glifie końcu pary (.55/65).
        internal static ConfigEntry<bool> ShowThreads;
        /// <summary>
        /// Hint switch. BindConfig resets it to true, and a null entry also counts as on in Tick.
        /// </summary>
        internal static ConfigEntry<bool> ShowHint;

        public static void BindConfig(ConfigFile cfg)
        {
            // All entries share one config section. Bind returns the value already stored in the
            // config file when the key exists, so the defaults here apply only to new keys.
            Enabled = cfg.Bind("2 - Synergie (0.27.0)", "SynergieWlaczone", true,
                "Globalny włącznik synergii run. Bez skilla.");

            // AcceptableValueRange keeps the distance between 0.5 and 8 metres before SyncLinkMax
            // forwards it.
            LinkMaxMeters = cfg.Bind("2 - Synergie (0.27.0)", "OdlegloscWieziMetry", 1.5f,
                new ConfigDescription("Glify łączą się gdy ich środki są w tej odległości (XZ).", new AcceptableValueRange<float>(0.5f, 8f)));

            KenazShelterOn = cfg.Bind("2 - Synergie (0.27.0)", "KenazOthalaWlaczone", true,
                "Kenaz+Schronienie: tańsze ciepło (glify ≤ dystans więzi).");
            // Range 0–10. The value is a ceiling: HeatEitrPerSecForKenaz never returns more than
            // the caller's base heat.
            KenazShelterHeatEitr = cfg.Bind("2 - Synergie (0.27.0)", "KenazOthalaCieploEitrNaSekunde", 1f,
                new ConfigDescription("Koszt ciepła Kenaza gdy związany ze Schronieniem.", new AcceptableValueRange<float>(0f, 10f)));

            JeranLightOn = cfg.Bind("2 - Synergie (0.27.0)", "JeranSwiatloWlaczone", true,
                "Jeran+Światło: ×1.15 wzrostu (glify ≤ dystans więzi).");
            JeranLightMul = cfg.Bind("2 - Synergie (0.27.0)", "JeranSwiatloMnoznik", 1.15f,
                new ConfigDescription("Mnożnik wzrostu na wierzchu Jerana w zasięgu Światła.", new AcceptableValueRange<float>(1f, 1.5f)));

            WunjoJeranOn = cfg.Bind("2 - Synergie (0.27.0)", "WunjoJeranWlaczone", true,
                "Wunjo+Jeran: oswajanie/rozmnażanie (glify ≤ dystans więzi).");
            WunjoJeranTameMul = cfg.Bind("2 - Synergie (0.27.0)", "WunjoJeranOswajanieMnoznik", 1.5f,
                new ConfigDescription("Przyspieszenie Tameable.DecreaseRemainingTime.", new AcceptableValueRange<float>(1f, 2f)));
            WunjoJeranProcMul = cfg.Bind("2 - Synergie (0.27.0)", "WunjoJeranRozmnazanieMnoznik", 1.25f,
                new ConfigDescription("Przyspieszenie Procreation.", new AcceptableValueRange<float>(1f, 2f)));

            BerkanoShelterOn = cfg.Bind("2 - Synergie (0.27.0)", "BerkanoOthalaWlaczone", true,
                "Berkano+Schronienie: tańsze leczenie w bańce.");
            BerkanoShelterEitrMul = cfg.Bind("2 - Synergie (0.27.0)", "BerkanoOthalaEitrMnoznik", 0.75f,
                new ConfigDescription("Mnożnik kosztu eitru leczenia w Schronieniu.", new AcceptableValueRange<float>(0.5f, 1f)));

            // Kenaz+Wunjo is retired: the entry is kept but always forced off.
            KenazWunjoOn = cfg.Bind("2 - Synergie (0.27.0)", "KenazWunjoWlaczone", false,
                "WYŁĄCZONE (0.34.49): więź Kenaz+Wunjo nieużywana. Oswojone i tak bezpieczne (IsTamed); dzikie płoną bez więzi.");
            // Writing Value after Bind overrides whatever the file held. KenazWunjoWildsBurn
            // therefore returns false unless something switches the entry on later.
            if (KenazWunjoOn != null) KenazWunjoOn.Value = false;

            FehuKenazOn = cfg.Bind("2 - Synergie (0.27.0)", "FehuKenazWlaczone", true,
                "Fehu+Kenaz: −20% eitr/węgiel (glify ≤ dystans więzi).");

            // Fehu+Kenaz tempo: 1.25x stream rate and eitr per second; eitr per unit of work unchanged.
            // `false` restores the previous tempo (2.0 u/s, 4 eitr/s).
            FehuKenazTempoOn = cfg.Bind("2 - Synergie (0.27.0)", "FehuKenazTempoV1", true,
                new ConfigDescription("0.40.219: Fehu+Kenaz: strumień tempa Fehu jest 1,25 raza szybszy (2 → 2,5), eitr na sekundę rośnie tak samo (4 → 5), koszt eitru na jednostkę pracy ten sam. false = dawne tempo i koszt.", (AcceptableValueBase)null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

            TiwazKenazOn = cfg.Bind("2 - Synergie (0.27.0)", "TiwazKenazWlaczone", true,
                "Tiwaz+Kenaz: dłuższa pieczęć gdy glify związane i cel w ogniu.");
            TiwazKenazDurationMul = cfg.Bind("2 - Synergie (0.27.0)", "TiwazKenazCzasMnoznik", 1.25f,
                new ConfigDescription("Mnożnik czasu pieczęci Tiwaz przy więzi z Kenaz.", new AcceptableValueRange<float>(1f, 2f)));

            // Only the flag and the numbers below are read here. Which summons qualify, and
            // applying the boost, are up to the callers.
            HagalazTiwazOn = cfg.Bind("2 - Synergie (0.27.0)", "HagalazTiwazWlaczone", true,
                "Hagalaz+Tiwaz (bez więzi glifów — Hagalaz nie stawia kręgu): TYLKO własne przywołania Dance Macabre, gdy wejdą w krąg Tiwaz właściciela → pieczęć wojny do śmierci (+10% dmg / +15% prędkość). Nie bagienne szkielety/zombie.");
            HagalazTiwazDmgMul = cfg.Bind("2 - Synergie (0.27.0)", "HagalazTiwazObrazeniaMnoznik", 1.10f,
                new ConfigDescription("Mnożnik obrażeń przywołań z pieczęcią wojny.", new AcceptableValueRange<float>(1f, 1.5f)));
            HagalazTiwazSpeedMul = cfg.Bind("2 - Synergie (0.27.0)", "HagalazTiwazPredkoscMnoznik", 1.15f,
                new ConfigDescription("Mnożnik prędkości przywołań z pieczęcią wojny.", new AcceptableValueRange<float>(1f, 1.5f)));
            // With a price of 0, TrySpendOwnerTiwazForWarMark succeeds without touching any pool,
            // even with no owner.
            HagalazTiwazWarMarkEitr = cfg.Bind("2 - Synergie (0.27.0)", "HagalazTiwazPieczecWojnyEitr", 12f,
                new ConfigDescription("0.34.86: jednorazowy koszt eitru z puli kręgu Tiwaz właściciela przy nadaniu pieczęci wojny. Brak eitru = bez boostu.", new AcceptableValueRange<float>(0f, 100f)));

            // Algiz+Jeran (0.34.52): status only — owner's own Algiz familiar in their Jeran circle.
            // No nitka layer.
            AlgizJeranOn = cfg.Bind("2 - Synergie (0.27.0)", "AlgizJeranWlaczone", true,
                "Algiz+Jeran (bez więzi glifów — jak Hagalaz+Tiwaz): TYLKO własne chowańce Algiz, gdy wejdą w krąg wzrostu Jeran właściciela → pieczęć natury do śmierci (+25% HP / +15% prędkość, zielony ↑). Nie dzikie zwierzęta.");
            AlgizJeranHpMul = cfg.Bind("2 - Synergie (0.27.0)", "AlgizJeranZycieMnoznik", 1.25f,
                new ConfigDescription("Mnożnik max HP chowańca przy pieczęci natury (jednorazowo).", new AcceptableValueRange<float>(1f, 2f)));
            AlgizJeranSpeedMul = cfg.Bind("2 - Synergie (0.27.0)", "AlgizJeranPredkoscMnoznik", 1.15f,
                new ConfigDescription("Mnożnik prędkości chowańca z pieczęcią natury.", new AcceptableValueRange<float>(1f, 1.5f)));
            AlgizJeranNatureMarkEitr = cfg.Bind("2 - Synergie (0.27.0)", "AlgizJeranPieczecNaturyEitr", 12f,
                new ConfigDescription("0.34.86: jednorazowy koszt eitru z puli kręgu Jeran właściciela przy nadaniu pieczęci natury. Brak eitru = bez boostu.", new AcceptableValueRange<float>(0f, 100f)));

            // Eihwaz+Ansuz TRAVEL bond (0.34.89). Default ON, moderate 30% discount. Affects
            // flight-travel drain + landing cost only while an Eihwaz buff is active during a
            // latched flight. Does NOT touch Mark/Stealth/Dive or the summon-in cost.
            EihwazAnsuzOn = cfg.Bind("2 - Synergie (0.27.0)", "EihwazAnsuzWlaczone", true,
                "0.34.89: Eihwaz+Ansuz (bez więzi glifów — jak Hagalaz+Tiwaz): Eihwaz na siebie, potem przemiana Ansuz → więź podróży: tańszy drain/klapa lotu do lądowania. Latch przy starcie lotu; wygaszenie Eihwaz w locie NIE zrywa więzi.");
            UruzEihwazOn = cfg.Bind("2 - Synergie (0.27.0)", "UruzEihwazWlaczone", true,
                "0.34.91: Uruz+Eihwaz (więź statusowa): aktywny Eihwaz na magu → drain Uruz ×0.70 (−30%). Cast 10 eitr bez zniżki.");
            UruzEihwazDrainMul = cfg.Bind("2 - Synergie (0.27.0)", "UruzEihwazDrainMnoznik", 0.70f,
                "Mnożnik drainu Uruz przy Eihwaz (0.70 = −30%).");
            // Resetting Value after Bind means an edited file value does not survive into play. It
            // always starts at 0.70 (−30% drain).
            if (UruzEihwazDrainMul != null) UruzEihwazDrainMul.Value = 0.70f;
            EihwazAnsuzTravelCostMul = cfg.Bind("2 - Synergie (0.27.0)", "EihwazAnsuzKosztPodrozyMnoznik", 0.70f,
                new ConfigDescription("0.34.89: mnożnik kosztu eitru podróży (drain + klapa) przy latched więzi. 0.70 = 30% taniej. Nie dotyczy Mark/Stealth/wejścia.", new AcceptableValueRange<float>(0.4f, 1f)));
            // Same reset as the Uruz multiplier: the travel discount starts at 0.70 whatever the
            // file says.
            if (EihwazAnsuzTravelCostMul != null) EihwazAnsuzTravelCostMul.Value = 0.70f;

            ThurisazKenazOn = cfg.Bind("2 - Synergie (0.27.0)", "ThurisazKenazWlaczone", true,
                "0.34.96: Thurisaz+Kenaz (więź statusowa, bez nitek): mag stoi we WŁASNYM naładowanym kręgu Kenaz → kolce i ściana Thurisaz podpalają wrogów. Koszt z puli kręgu (EitrNaSekunde).");
            ThurisazTiwazOn = cfg.Bind("2 - Synergie (0.27.0)", "ThurisazTiwazWlaczone", true,
                "0.34.96: Thurisaz+Tiwaz (więź statusowa, bez nitek): mag stoi we WŁASNYM naładowanym kręgu Tiwaz → kolce i ściana Thurisaz spowalniają (0.40.589: bez krwawienia). Koszt z puli kręgu.");
            ThurisazBondEitrPerSec = cfg.Bind("2 - Synergie (0.27.0)", "ThurisazWiezEitrNaSekunde", 2f,
                new ConfigDescription("0.34.96: eitr/s z puli kręgu Kenaz/Tiwaz, gdy więź z Thurisaz jest aktywna (ładowanie / trafienia).", new AcceptableValueRange<float>(0f, 20f)));
            // The per-second bond drain starts at 2 regardless of the file. The range still allows
            // runtime edits of 0–20.
            if (ThurisazBondEitrPerSec != null) ThurisazBondEitrPerSec.Value = 2f;

            NaudizTiwazOn = cfg.Bind("2 - Synergie (0.27.0)", "NaudizTiwazWlaczone", true,
                "0.35.4: Naudiz+Tiwaz (więź statusowa, bez nitek): mag stoi we WŁASNYM naładowanym kręgu Tiwaz → wrogowie w sferze Naudiz zwalniają o 30% (ciężcy i bossowie 15%). Koszt 2 eitru na sekundę z puli kręgu podczas zaklęcia.");

            ShowThreads = cfg.Bind("2 - Synergie (0.27.0)", "PokazNitkiWiezi", false,
                "0.34.37 design lock: nitki WYŁĄCZONE — tylko tekst Więź. Zostawione w cfg dla kompat.");
            // .65+: tekst Więź > nitki (celownik; distance+kind gate).
            ShowHint = cfg.Bind("2 - Synergie (0.27.0)", "PokazHintWiezi", true,
                "0.34.57/65: Więź tekst gdy celownik na glifie końcu pary (id+kind). Nitki wyłączone.");
            // The hint is forced on and the threads forced off, matching Tick, which hides every
            // thread each frame.
            if (ShowHint != null) ShowHint.Value = true;
            if (ShowThreads != null) ShowThreads.Value = false;
        }

        /// <summary>
        /// True only when BindConfig has run and the global switch is on. Every query that is not a
        /// pure owner lookup starts from it.
        /// </summary>
        public static bool On => Enabled != null && Enabled.Value;

        /// <summary>
        /// Called at the top of each Tick and again before the Kenaz heat query, so a runtime
        /// change to the distance reaches RuneCircleCore before bonds are recomputed.
        /// </summary>
        private static void SyncLinkMax()
        {
            if (LinkMaxMeters != null)
                RuneCircleCore.LinkMaxMeters = LinkMaxMeters.Value;
        }

        // ---------------- thread visuals (pool of 12) ----------------

        private struct ThreadVisual
        {
            /// <summary>
            /// Kept in an array of structs, so each field must be written through _threads[i], as
            /// HideAllThreads does. Writing to a local copy would be lost.
            /// </summary>
            public LineRenderer Core;
            public LineRenderer Halo;
            /// <summary>
            /// Bond identity from BondKey. 0 means the slot holds no bond.
            /// </summary>
            public long Key;
            /// <summary>
            /// Fade is reset to 0 on hide. Seed is a random value in 0–10, drawn once per slot in
            /// EnsureThreads.
            /// </summary>
            public float Fade;
            public float Seed;
            public bool Alive;
        }

        /// <summary>
        /// Fixed pool size. EnsureThreads creates this many core/halo pairs, 24 GameObjects in all.
        /// </summary>
        private const int MaxThreads = 12;
        // Straight 2-pt segment (smoothed via the LineRenderer width curve edge fade).
        private const int CurvePoints = 2;
        private const float CoreWidth = 0.022f;
        private ThreadVisual[] _threads;
        private Material _coreMat;
        private Material _haloMat;
        private Texture2D _flowTex;
        /// <summary>
        /// Width multiplier along the line: 0.35 at each end, rising to full width between 12% and
        /// 88% of the length, so the segment tapers at both ends.
        /// </summary>
        private static readonly AnimationCurve s_widthCurve = new AnimationCurve(
            new Keyframe(0f, 0.35f), new Keyframe(0.12f, 1f), new Keyframe(0.88f, 1f), new Keyframe(1f, 0.35f));
        private readonly GradientColorKey[] _colKeys = new GradientColorKey[3];
        private readonly GradientAlphaKey[] _aKeys = new GradientAlphaKey[4];
        /// <summary>
        /// Bond keys seen this frame and last frame. When synergies are off, Tick empties both.
        /// </summary>
        private readonly HashSet<long> _activeKeys = new HashSet<long>();
        private readonly HashSet<long> _prevKeys = new HashSet<long>();
        /// <summary>
        /// Starts far in the past so the first Tick counts as due. Each due or layout-changed tick
        /// moves it 0.10 s ahead of unscaled time.
        /// </summary>
        private float _nextThreadVisual = -999f;
        /// <summary>
        /// −1 never equals a real bond count, so the first Tick always sees a layout change.
        /// </summary>
        private int _lastBondCount = -1;
        /// <summary>
        /// Timestamp of the last form cue. Starting at −999 lets the first cue play at once.
        /// </summary>
        private float _lastFormSfx = -999f;
        /// <summary>
        /// Latched when no line shader is found, so EnsureThreads does not retry the search on
        /// later calls.
        /// </summary>
        private bool _failed;

        // Shader fallback chain: first one found wins.
        private Shader FindLineShader()
        {
            // Tried in order. The first name Shader.Find resolves is returned, and null comes back
            // only when none exists in the build.
            string[] names = { "Sprites/Default", "Unlit/Transparent", "UI/Default", "Unlit/Color",
                               "Particles/Additive", "Legacy Shaders/Particles/Additive", "Mobile/Particles/Additive" };
            for (int i = 0; i < names.Length; i++)
            {
                // Each lookup has its own try, so an exception on one name is logged and the
                // search moves on to the next.
                try { Shader sh = Shader.Find(names[i]); if (sh != null) return sh; }
                catch (Exception e) { MagiaLog.Site("MagiaSynergy.FindLineShader#1", e); }
            }
            return null;
        }

        private Texture2D BuildFlowTexture()
        {
            // Two soft peaks along U = double soliton pulses flowing forward.
            const int w = 64;
            const int h = 4;
            // A 64×4 strip with no mipmaps. Repeat wrap lets the pattern tile along a stretched
            // line.
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "MagiaBondFlow" };
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Bilinear;
            Texture2D tex = t;
            for (int x = 0; x < w; x++)
            {
                // u runs 0–1 across the 63 gaps between columns. Each peak is a Gaussian,
                // exp(−((u−c)·8)²), centred at 0.25 and 0.75.
                float u = x / (float)(w - 1);
                float p1 = Mathf.Exp(-Mathf.Pow((u - 0.25f) * 8f, 2f));
                float p2 = Mathf.Exp(-Mathf.Pow((u - 0.75f) * 8f, 2f));
                // Brightness floor 0.22 plus 0.78 times the stronger peak. At u=0.25 this is 1.0.
                // At u=0 or u=0.5 the peak is exp(−4)≈0.018, giving about 0.234. Alpha equals
                // brightness.
                float bright = Mathf.Clamp01(0.22f + 0.78f * Mathf.Max(p1, p2));
                Color c = new Color(bright, bright, bright, bright);
                for (int y = 0; y < h; y++)
                    tex.SetPixel(x, y, c);
            }
            // Uploads the pixels to the GPU without mipmaps and keeps the texture readable.
            tex.Apply(false, false);
            return tex;
        }

        private void EnsureThreads()
        {
            // Lazy, one-time build. Once the pool exists or the shader search has failed, later
            // calls do nothing.
            if (_threads != null || _failed) return;
            Shader sh = FindLineShader();
            if (sh == null) { _failed = true; return; }
            _flowTex = BuildFlowTexture();
            // The core sits in a higher render queue than the halo (3105 vs 3100) and, in MakeLr,
            // a higher sorting order (2 vs 1), so it draws over its halo.
            _coreMat = new Material(sh) { name = "MagiaBondCore", renderQueue = 3105 };
            _haloMat = new Material(sh) { name = "MagiaBondHalo", renderQueue = 3100 };
            // Some fallback shaders lack _MainTex. The check skips assigning the flow texture, or
            // the plain white one for the halo, on those.
            if (_coreMat.HasProperty("_MainTex")) _coreMat.mainTexture = _flowTex;
            if (_haloMat.HasProperty("_MainTex")) _haloMat.mainTexture = Texture2D.whiteTexture;
            _threads = new ThreadVisual[MaxThreads];
            for (int i = 0; i < MaxThreads; i++)
            {
                // Each slot gets its own pair of renderers sharing the two materials. All start
                // inactive with no key.
                _threads[i] = new ThreadVisual
                {
                    Core = MakeLr("MagiaBondCore_" + i, _coreMat, 2),
                    Halo = MakeLr("MagiaBondHalo_" + i, _haloMat, 1),
                    Key = 0L,
                    Fade = 0f,
                    Seed = UnityEngine.Random.value * 10f,
                    Alive = false
                };
            }
        }

        private static LineRenderer MakeLr(string name, Material mat, int sortingOrder)
        {
            GameObject go = new GameObject(name);
            // DontDestroyOnLoad keeps the line objects across scene loads. DestroyThreads is what
            // removes them.
            UnityEngine.Object.DontDestroyOnLoad(go);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = mat;
            lr.useWorldSpace = true;
            lr.positionCount = 2;
            lr.numCapVertices = 4;
            lr.numCornerVertices = 3;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            // View alignment turns the line to face the camera. Stretch maps the flow texture once
            // over the whole length.
            lr.alignment = LineAlignment.View;
            lr.textureMode = LineTextureMode.Stretch;
            lr.sortingOrder = sortingOrder;
            // Turning off lighting data is wrapped in try and only logged if it throws. The
            // renderer is still returned.
            try { lr.generateLightingData = false; } catch (Exception lrEx) { MagiaLog.Site("MagiaSynergy.MakeLr#1", lrEx); }
            // Created inactive, so a slot stays invisible until something activates it.
            go.SetActive(false);
            return lr;
        }

        private void PlayFormCue(Vector3 at)
        {
            // Throttled to at most one cue every 0.45 s of game time. Later calls inside that
            // window return without a message.
            if (Time.time - _lastFormSfx < 0.45f) return; _lastFormSfx = Time.time;
            try {
                var me = Player.m_localPlayer;
                // The null-conditional skips the message when there is no local player, such as on
                // a dedicated server or before spawn.
                me?.Message(MessageHud.MessageType.TopLeft, "Więź runiczna");
            } catch (Exception fxEx) { MagiaLog.Site("MagiaSynergy.PlayFormCue#1", fxEx); }
        }

        private void HideAllThreads()
        {
            // Nothing to hide before EnsureThreads has built the pool.
            if (_threads == null) return;
            for (int i = 0; i < _threads.Length; i++)
            {
                _threads[i].Alive = false;
                _threads[i].Fade = 0f;
                _threads[i].Key = 0L;
                // SetActive is called only on objects still active, so the per-frame hide in Tick
                // costs little once everything is already off.
                if (_threads[i].Core != null && _threads[i].Core.gameObject.activeSelf)
                    _threads[i].Core.gameObject.SetActive(false);
                if (_threads[i].Halo != null && _threads[i].Halo.gameObject.activeSelf)
                    _threads[i].Halo.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Packs both ids into one long: IdA in the high 32 bits and IdB in the low 32. For
        /// example, IdA=1, IdB=2 gives 0x1_0000_0002. The uint cast stops a negative IdB from
        /// sign-extending over the IdA bits.
        /// </summary>
        private static long BondKey(RuneCircleCore.Bond bond) { return ((long)bond.IdA << 32) ^ (uint)bond.IdB; }
        /// <summary>
        /// Last instance to wake wins the static slot.
        /// </summary>
        private void Awake() { Instance = this; }

        private void OnDestroy()
        {
            // Only clears the static slot if a newer instance has not replaced this one.
            if (Instance == this) Instance = null;
            try { MagiaHintHud.Clear(HintId); } catch (Exception e) { MagiaLog.Site("MagiaSynergy.OnDestroy#1", e); }
            // Destroys the line objects and the materials and texture this component created.
            DestroyThreads();
        }

        private void DestroyThreads()
        {
            if (_threads != null)
            {
                for (int i = 0; i < _threads.Length; i++)
                {
                    if (_threads[i].Core != null) UnityEngine.Object.Destroy(_threads[i].Core.gameObject);
                    if (_threads[i].Halo != null) UnityEngine.Object.Destroy(_threads[i].Halo.gameObject);
                }
            }
            _threads = null;
            // Unity's bool conversion skips objects that are already destroyed. The fields are
            // then nulled so EnsureThreads could build a fresh pool.
            if (_coreMat) UnityEngine.Object.Destroy(_coreMat);
            if (_haloMat) UnityEngine.Object.Destroy(_haloMat);
            if (_flowTex) UnityEngine.Object.Destroy(_flowTex);
            _coreMat = _haloMat = null;
            _flowTex = null;
        }

        /// <summary>
        /// Unordered pair test: true when {a, b} equals {x, y} in either order, so bond ends can be
        /// stored either way round.
        /// </summary>
        private static bool Match(RuneCircleCore.CircleKind a, RuneCircleCore.CircleKind b, RuneCircleCore.CircleKind x, RuneCircleCore.CircleKind y)
        {
            return (a == x && b == y) || (a == y && b == x);
        }

        /// <summary>
        /// Player-facing text for the six glyph-distance bonds, checked in a fixed order. Any other
        /// pair, including Kenaz+Wunjo, returns null.
        /// </summary>
        internal static string BondLabel(RuneCircleCore.CircleKind a, RuneCircleCore.CircleKind b)
        {
            if (Match(a, b, RuneCircleCore.CircleKind.Kenaz, RuneCircleCore.CircleKind.Shelter))
                return "Więź: Kenaz+Othala (ciepło taniej)";
            if (Match(a, b, RuneCircleCore.CircleKind.Jeran, RuneCircleCore.CircleKind.Light))
                return "Więź: Jeran+Sowilo (szybszy wzrost)";
            if (Match(a, b, RuneCircleCore.CircleKind.Wunjo, RuneCircleCore.CircleKind.Jeran))
                return "Więź: Wunjo+Jeran (oswajanie)";
            if (Match(a, b, RuneCircleCore.CircleKind.Fehu, RuneCircleCore.CircleKind.Kenaz))
                return "Więź: Fehu+Kenaz (−20% eitr/węgiel)";
            if (Match(a, b, RuneCircleCore.CircleKind.Tiwaz, RuneCircleCore.CircleKind.Kenaz))
                return "Więź: Tiwaz+Kenaz (pieczęć dłużej w ogniu)";
            if (Match(a, b, RuneCircleCore.CircleKind.Berkano, RuneCircleCore.CircleKind.Shelter))
                return "Więź: Berkano+Othala (leczenie −25% eitru)";
            // A null label also makes IsSynergyPair false and makes UpdateHint skip the bond.
            return null;
        }

        /// <summary>
        /// Per-bond flag check for glyph bonds. An unbound flag counts as enabled, and pairs not
        /// listed return false.
        /// </summary>
        private static bool BondEnabled(RuneCircleCore.CircleKind a, RuneCircleCore.CircleKind b)
        {
            if (Match(a, b, RuneCircleCore.CircleKind.Kenaz, RuneCircleCore.CircleKind.Shelter))
                return KenazShelterOn == null || KenazShelterOn.Value;
            if (Match(a, b, RuneCircleCore.CircleKind.Jeran, RuneCircleCore.CircleKind.Light))
                return JeranLightOn == null || JeranLightOn.Value;
            if (Match(a, b, RuneCircleCore.CircleKind.Wunjo, RuneCircleCore.CircleKind.Jeran))
                return WunjoJeranOn == null || WunjoJeranOn.Value;
            // Checked before the Fehu and Tiwaz lines. Kenaz+Wunjo always reports disabled,
            // whatever its config entry holds.
            if (Match(a, b, RuneCircleCore.CircleKind.Kenaz, RuneCircleCore.CircleKind.Wunjo))
                return false;
            if (Match(a, b, RuneCircleCore.CircleKind.Fehu, RuneCircleCore.CircleKind.Kenaz))
                return FehuKenazOn == null || FehuKenazOn.Value;
            if (Match(a, b, RuneCircleCore.CircleKind.Tiwaz, RuneCircleCore.CircleKind.Kenaz))
                return TiwazKenazOn == null || TiwazKenazOn.Value;
            if (Match(a, b, RuneCircleCore.CircleKind.Berkano, RuneCircleCore.CircleKind.Shelter))
                return BerkanoShelterOn == null || BerkanoShelterOn.Value;
            return false;
        }

        /// <summary>
        /// A pair counts as a synergy exactly when BondLabel has text for it. The enable flags are
        /// not consulted.
        /// </summary>
        public static bool IsSynergyPair(RuneCircleCore.CircleKind a, RuneCircleCore.CircleKind b)
        {
            return BondLabel(a, b) != null;
        }

        // ---------------- per-frame ----------------

        private void Update()
        {
            // Any exception from Tick is caught here and reported through MagiaLog.Once under a
            // fixed key, so the Update loop keeps running.
            try { Tick(); }
            catch (Exception e) { MagiaLog.Once(MagiaRunicznaPlugin.Log, "synergy.tick", "Synergie: " + e.Message, BepInEx.Logging.LogLevel.Warning); }
        }

        private void Tick()
        {
            // Player cast locks are ticked first, even when synergies are off, and in their own
            // try so a failure there does not stop the rest of Tick.
            try { MagiaCastBusy.TickPlayerLocks(Player.m_localPlayer); } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaSynergy.Tick#1", e); }
            SyncLinkMax();
            // With synergies off, threads and hint are cleared and key tracking is reset. Bonds
            // are not refreshed at all.
            if (!On)
            {
                HideAllThreads();
                MagiaHintHud.Clear(HintId);
                _prevKeys.Clear();
                _activeKeys.Clear();
                return;
            }

            // Unscaled time keeps the bond refresh schedule running when the game's time scale
            // changes. RuneCircleCore decides when a refresh is due.
            RuneCircleCore.RefreshBondsIfDue(Time.unscaledTime);
            int n = RuneCircleCore.BondCount;
            // Compares the bond count with the previous frame's. A change, or the 0.10 s timer
            // expiring, moves the next visual deadline forward.
            bool layoutChanged = n != _lastBondCount; _lastBondCount = n;
            if (layoutChanged || Time.unscaledTime >= _nextThreadVisual) { _nextThreadVisual = Time.unscaledTime + 0.10f; }
            // Every thread slot is hidden each frame, so bonds show only as hint text.
            HideAllThreads();
            // Więź hint when aim is on an end of a pair (id+kind), distance-gated. Threads stay hidden.
            if (ShowHint == null || ShowHint.Value) UpdateHint(); else MagiaHintHud.Clear(HintId);
            // Lets MagiaHintHud update its display after this frame's Set or Clear.
            MagiaHintHud.Tick();
        }

        private void UpdateHint()
        {
            Player p = Player.m_localPlayer;
            if (p == null) { MagiaHintHud.Clear(HintId); return; }
            // The hint is suppressed while a cast is in progress, as it is when there is no local
            // player.
            if (MagiaCastBusy.IsBusy) { MagiaHintHud.Clear(HintId); return; }
            RuneCircleCore.CircleKind k;
            int id;
            Vector3 pos;
            // Needs the circle under the player's aim. If nothing is aimed at, or the id is 0, any
            // earlier hint is cleared.
            if (!CircleAimHover.TryGetAimedCircle(out k, out id, out pos)) { MagiaHintHud.Clear(HintId); return; }
            if (id == 0) { MagiaHintHud.Clear(HintId); return; }
            // best starts at 40, so a bond is shown only when its nearer end is within 40 m of the
            // player's centre. The nearest qualifying bond wins.
            string msg = null; float best = 40f; Vector3 me = p.GetCenterPoint();
            int bn = RuneCircleCore.BondCount;
            for (int i = 0; i < bn; i++)
            {
                RuneCircleCore.Bond bb = RuneCircleCore.GetBond(i);
                // The aimed circle must match one end by both id and kind. A matching id on a
                // circle of another kind does not count.
                if ((id == bb.IdA && k == bb.A) || (id == bb.IdB && k == bb.B))
                {
                    if (!BondEnabled(bb.A, bb.B)) continue;
                    string label = BondLabel(bb.A, bb.B);
                    if (label == null) continue;
                    // Distance to the closer of the two bond ends. For example, ends at 3 m and 10
                    // m give 3, which replaces a previous best of 5.
                    float dist = Mathf.Min(Vector3.Distance(me, bb.PosA), Vector3.Distance(me, bb.PosB));
                    if (dist < best) { best = dist; msg = label; }
                }
            }
            // The label is wrapped in a rich-text colour tag. The distance goes along with it to
            // MagiaHintHud.
            if (msg != null) MagiaHintHud.Set(HintId, "<color=#D8C8FF>" + msg + "</color>", best);
            else MagiaHintHud.Clear(HintId);
        }

        // ---------------- public API ----------------

        public static float HeatEitrPerSecForKenaz(int kenazId, float baseHeat)
        {
            // Returns the caller's base heat unchanged when synergies or this bond are off.
            if (!On || KenazShelterOn == null || !KenazShelterOn.Value) return baseHeat;
            SyncLinkMax();
            // Needs the given Kenaz circle to overlap a Shelter circle, with the distance synced
            // just before the check.
            if (!RuneCircleCore.OverlapsOther(kenazId, RuneCircleCore.CircleKind.Shelter)) return baseHeat;
            // Can only lower the cost. With base 3 and config 1 the result is 1. With base 0.5 it
            // stays 0.5. A negative config value is treated as 0.
            return Mathf.Min(baseHeat, Mathf.Max(0f, KenazShelterHeatEitr.Value));
        }

        public static float JeranPlantMulAt(Vector3 plantPos, float baseMul, float cap)
        {
            if (!On || JeranLightOn == null || !JeranLightOn.Value) return baseMul;
            // Two checks: some Jeran+Light bond must exist, and the plant must lie inside a Light
            // circle. The plant's Jeran circle is not checked.
            if (!RuneCircleCore.HasBond(RuneCircleCore.CircleKind.Jeran, RuneCircleCore.CircleKind.Light)) return baseMul;
            if (!RuneCircleCore.PointInKind(RuneCircleCore.CircleKind.Light, plantPos)) return baseMul;
            // With baseMul 1.2 and the default 1.15, the result is 1.38. A cap of 1.3 would cut it
            // to 1.3. A cap of 0.01 or less means no cap.
            float m = baseMul * Mathf.Max(1f, JeranLightMul.Value);
            if (cap > 0.01f) m = Mathf.Min(cap, m);
            return m;
        }

        public static float HealEitrMul(Vector3 healerPos, Vector3 targetPos)
        {
            // Returns 1, meaning full price, unless the flag is on and the healer or the target
            // stands inside a Shelter circle.
            if (!On || BerkanoShelterOn == null || !BerkanoShelterOn.Value) return 1f;
            // Only Shelter membership is tested here. Whether a Berkano bond exists does not
            // affect the discount.
            if (RuneCircleCore.PointInKind(RuneCircleCore.CircleKind.Shelter, healerPos) ||
                RuneCircleCore.PointInKind(RuneCircleCore.CircleKind.Shelter, targetPos))
                return Mathf.Clamp(BerkanoShelterEitrMul.Value, 0.5f, 1f);
            return 1f;
        }

        public static bool ProtectAnimalFromKenaz(Character animal)
        {
            // Protects an animal by its OWN identity: oswojone (IsTamed — player rope OR Tameable)
            // and the pet familiars Algiz / Dance-Macabre summons (components, not Tameable).
            // Wild animals return false so the shared circle still burns / tames them.
            if (animal == null) return false;
            // Each check sits in its own try, so an exception in one is logged and the later
            // checks still run.
            try
            {
                if (animal.IsTamed()) return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSynergy.ProtectAnimalFromKenaz#1", e); }

            // Also asks the Tameable component directly, in case the first check threw.
            try
            {
                Tameable tameable = animal.GetComponent<Tameable>();
                if (tameable != null && tameable.IsTamed()) return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSynergy.ProtectAnimalFromKenaz#2", e); }

            // Familiars are detected by component type name, so they need no compile-time
            // reference to those types.
            try
            {
                if (animal.GetComponent("AlgizFamiliar") != null) return true;
                if (animal.GetComponent("DanceMinion") != null) return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSynergy.ProtectAnimalFromKenaz#3", e); }
            // Reached only when every check failed or threw, so a wild animal is not protected.
            return false;
        }

        public static bool KenazWunjoWildsBurn(Vector3 animalPos)
        {
            // Returns true only when the retired flag is on, a Kenaz+Wunjo bond exists and the
            // animal stands in a Wunjo circle.
            if (!On || KenazWunjoOn == null || !KenazWunjoOn.Value) return false;
            if (!RuneCircleCore.HasBond(RuneCircleCore.CircleKind.Kenaz, RuneCircleCore.CircleKind.Wunjo)) return false;
            return RuneCircleCore.PointInKind(RuneCircleCore.CircleKind.Wunjo, animalPos);
        }

        public static bool WunjoJeranAt(Vector3 pos)
        {
            if (!On || WunjoJeranOn == null || !WunjoJeranOn.Value) return false;
            if (!RuneCircleCore.HasBond(RuneCircleCore.CircleKind.Wunjo, RuneCircleCore.CircleKind.Jeran)) return false;
            // Needs a bond anywhere and the point inside both a Wunjo and a Jeran circle.
            return RuneCircleCore.PointInBoth(RuneCircleCore.CircleKind.Wunjo, RuneCircleCore.CircleKind.Jeran, pos);
        }

        // ---------------- additional runtime entry points -----------------

        /// <summary>Fehu+Kenaz status bond active at worldPos (Cooking station path).</summary>
        public static bool FehuKenazDiscount(Vector3 worldPos)
        {
            if (!On || FehuKenazOn == null || !FehuKenazOn.Value) return false;
            if (!RuneCircleCore.HasBond(RuneCircleCore.CircleKind.Fehu, RuneCircleCore.CircleKind.Kenaz)) return false;
            // The position only has to lie inside some Fehu circle once any Fehu+Kenaz bond
            // exists. It need not be the bonded circle itself.
            return RuneCircleCore.PointInKind(RuneCircleCore.CircleKind.Fehu, worldPos);
        }

        /// <summary>
        /// Multiplicative factor for the Fehu Kiln/Furnace stream rate at the station.
        /// 1.0 when the tempo flag is off or the covering Fehu circle has no Kenaz bond.
        /// </summary>
        public static float FehuKenazTempoFactor(Vector3 stationPos)
        {
            // With the tempo flag off, or unbound, the factor is 1 and no zones are searched.
            if (FehuKenazTempoOn == null || !FehuKenazTempoOn.Value) return 1f;
            // Find the Fehu circle covering this station and check whether it is itself bonded to a Kenaz.
            bool paired = false;
            try
            {
                // The global switch and the Fehu+Kenaz flag must both be on for a pairing to
                // count. Otherwise paired stays false.
                if (On && FehuKenazOn != null && FehuKenazOn.Value)
                {
                    int c;
                    RuneOfFehu.WorkZone fehu = RuneOfFehu.WorkZone.FindCovering(stationPos, out c);
                    // Takes the Fehu zone covering the station and looks for a bond through its
                    // Unity instance id. A bond is found only if that id was recorded for the Fehu
                    // end.
                    if (fehu != null) paired = FehuKenazBondOfCircle(fehu.GetInstanceID());
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSynergy.FehuKenazTempoFactor#1", e); }
            // The factor itself comes from MagiaFehuKenazTempoRules.FactorFor. At this point the
            // flag is always true, so only paired varies.
            return MagiaFehuKenazTempoRules.FactorFor(FehuKenazTempoOn.Value, paired);
        }

        /// <summary>Does a synced Fehu+Kenaz bond pair THIS Fehu instance id with a Kenaz?
        /// Used only by the oven tempo (bond mirror; no RPC).</summary>
        private static bool FehuKenazBondOfCircle(int fehuCircleId)
        {
            // Linear scan of the current bond list, checking both storage orders. The id is
            // compared only on the Fehu end.
            int n = RuneCircleCore.BondCount;
            for (int i = 0; i < n; i++)
            {
                RuneCircleCore.Bond b = RuneCircleCore.GetBond(i);
                if (b.A == RuneCircleCore.CircleKind.Fehu && b.B == RuneCircleCore.CircleKind.Kenaz && b.IdA == fehuCircleId)
                    return true;
                if (b.A == RuneCircleCore.CircleKind.Kenaz && b.B == RuneCircleCore.CircleKind.Fehu && b.IdB == fehuCircleId)
                    return true;
            }
            return false;
        }

        /// <summary>Tiwaz+Kenaz status bond active and worldPos inside Kenaz circle (Tiwaz seal duration).</summary>
        public static bool TiwazKenazLonger(Vector3 worldPos)
        {
            if (!On || TiwazKenazOn == null || !TiwazKenazOn.Value) return false;
            if (!RuneCircleCore.HasBond(RuneCircleCore.CircleKind.Tiwaz, RuneCircleCore.CircleKind.Kenaz)) return false;
            // Needs a bond anywhere and the target point inside a Kenaz circle.
            return RuneCircleCore.PointInKind(RuneCircleCore.CircleKind.Kenaz, worldPos);
        }

        // ---------------- 0.34.52 owner-aware own-asset seam ----------------------------------
        // Per owner rule: synergies only between OWN runes. These helpers combine the flag with the
        // caster's own zones.

        public static bool HagalazTiwazEnabled()
        {
            // Unlike the glyph bonds, an unbound flag here counts as off.
            return On && HagalazTiwazOn != null && HagalazTiwazOn.Value;
        }

        /// <summary>True if the given player owns at least one active Tiwaz seal (own-asset gate).</summary>
        public static bool OwnerHasTiwazZone(long ownerPid)
        {
            // Pid 0 means no owner and never matches.
            if (ownerPid == 0L) return false;
            try
            {
                // Skips zones that are null, inactive or dispelling. Any exception during the scan
                // is logged and reported as no zone.
                foreach (RuneOfTiwaz.SealZone z in RuneOfTiwaz.SealZone.s_all)
                {
                    if (z == null || !z.IsActive || z.IsDispelling) continue;
                    if (z.OwnerPid == ownerPid) return true;
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaSynergy.OwnerHasTiwazZone#1", e);
            }
            return false;
        }

        /// <summary>True if worldPos is inside one of the owner's Tiwaz seal circles.</summary>
        public static bool PointInOwnerTiwaz(long ownerPid, Vector3 worldPos)
        {
            // Same filter as OwnerHasTiwazZone, plus a containment test. The first owned zone
            // containing the point answers true.
            try
            {
                foreach (RuneOfTiwaz.SealZone z in RuneOfTiwaz.SealZone.s_all)
                {
                    if (z == null || !z.IsActive || z.IsDispelling) continue;
                    if (z.OwnerPid != ownerPid) continue;
                    if (z.ContainsPoint(worldPos)) return true;
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaSynergy.PointInOwnerTiwaz#1", e);
            }
            return false;
        }

        // ---------------- Algiz+Jeran (0.34.52) ------------------

        public static bool AlgizJeranEnabled()
        {
            // Like the Hagalaz check, an unbound flag counts as off.
            return On && AlgizJeranOn != null && AlgizJeranOn.Value;
        }

        // ---------------- Eihwaz+Ansuz travel bond (0.34.89) ---------------------------------
        // Bool self-buff on the caster — NO glyph link. Exceptions degrade to "no bond".

        public static bool EihwazAnsuzEnabled()
        {
            // Off when synergies are off or the flag is unbound.
            return On && EihwazAnsuzOn != null && EihwazAnsuzOn.Value;
        }

        public static bool PlayerHasActiveEihwaz(Player p)
        {
            // Asks RuneOfEihwaz for the buff. If that throws, the player is treated as having no
            // buff.
            try { return RuneOfEihwaz.EnduranceEffects.PlayerHasBuff(p); }
            catch (Exception e) { MagiaLog.Site("MagiaSynergy.L318", e); return false; }
        }

        public static float EihwazAnsuzTravelMul(bool latched)
        {
            // 1 when the flight did not latch the bond or the bond is off. Otherwise the
            // configured multiplier, or 0.70 if unbound, clamped to 0.40–1.
            if (!latched || !EihwazAnsuzEnabled()) return 1f;
            return Mathf.Clamp(EihwazAnsuzTravelCostMul != null ? EihwazAnsuzTravelCostMul.Value : 0.70f, 0.40f, 1f);
        }

        // ---------------- Uruz+Eihwaz status bond (0.30.91) -----------------------------------
        // Player Eihwaz EFFECT buff + rune cast -> Uruz weight drain scale-down.

        public static bool UruzEihwazEnabled()
        {
            // Only the flag is checked here. Whether the caster has an active Eihwaz buff is for
            // the caller to test.
            return On && UruzEihwazOn != null && UruzEihwazOn.Value;
        }

        public static float UruzEihwazDrainMultiplier()
        {
            if (!UruzEihwazEnabled()) return 1f;
            // 0.70 takes 30% off the Uruz drain. The clamp keeps the discount between none (1) and
            // 60% (0.40).
            return Mathf.Clamp(UruzEihwazDrainMul != null ? UruzEihwazDrainMul.Value : 0.70f, 0.40f, 1f);
        }

        // ---------------- Thurisaz STATUS bonds (0.34.96) -------------------------------------
        // Bool self-bonds on the mage caster: Thurisaz + Kenaz (flame) or Thurisaz + Tiwaz (slow).

        public static bool ThurisazKenazEnabled()
        {
            // Null counts as on here, so with the global switch on these bonds work even before
            // their flags are bound.
            return On && (ThurisazKenazOn == null || ThurisazKenazOn.Value);
        }

        public static bool ThurisazTiwazEnabled()
        {
            return On && (ThurisazTiwazOn == null || ThurisazTiwazOn.Value);
        }

        public static float ThurisazBondDrainPerSec()
        {
            // Falls back to 2 when unbound and floors a negative setting at 0.
            if (ThurisazBondEitrPerSec == null) return 2f;
            return Mathf.Max(0f, ThurisazBondEitrPerSec.Value);
        }

        public static string ThurisazBondLabel(bool kenaz, bool tiwaz)
        {
            // Rounded for display, so 2.4 shows as 2. With both partners active, each ring is
            // shown paying the same rate, for example "2+2".
            int perSec = Mathf.RoundToInt(ThurisazBondDrainPerSec());
            if (kenaz && tiwaz)
                return string.Format("Więź: Thurisaz+Kenaz+Tiwaz (podpalenie, spowolnienie · {0}+{1} eitru na sekundę z kręgów)", perSec, perSec);
            if (kenaz)
                return string.Format("Więź: Thurisaz+Kenaz (podpalenie · {0} eitru na sekundę z kręgu)", perSec);
            if (tiwaz)
                return string.Format("Więź: Thurisaz+Tiwaz (spowolnienie · {0} eitru na sekundę z kręgu)", perSec);
            // null when neither partner is active, for callers to treat as no bond.
            return null;
        }

        // ---------------- Naudiz+Tiwaz status bond (0.35.4) ------------------------------------
        // Bool self-bond on the mage caster: Naudiz+Tiwaz. Consumer applies naudiz-enemy speed slow.

        public static bool NaudizTiwazEnabled()
        {
            return On && (NaudizTiwazOn == null || NaudizTiwazOn.Value);
        }

        public static string NaudizBondLabel()
        {
            int perSec = UnityEngine.Mathf.RoundToInt(MagiaNaudizTiwazRules.DrainPerSec);
            // Shows the slow as a percentage taken off speed. For example, a RegularSlow of 0.7
            // would show 30.
            int slowPct = UnityEngine.Mathf.RoundToInt((1f - MagiaNaudizTiwazRules.RegularSlow) * 100f);
            return string.Format(
                "Więź: Naudiz+Tiwaz (wrogowie w sferze zwalniają o {0}% · {1} eitru na sekundę z kręgu)",
                slowPct,
                perSec);
        }

        /// <summary>
        /// Jeran version of OwnerHasTiwazZone: pid 0 never matches, and inactive or dispelling
        /// zones are skipped.
        /// </summary>
        public static bool OwnerHasJeranZone(long ownerPid)
        {
            if (ownerPid == 0L) return false;
            try
            {
                foreach (RuneOfJeran.GrowthZone z in RuneOfJeran.GrowthZone.s_all)
                {
                    if (z == null || !z.IsActive || z.IsDispelling) continue;
                    if (z.OwnerPid == ownerPid) return true;
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaSynergy.OwnerHasJeranZone#1", e);
            }
            return false;
        }

        /// <summary>
        /// The first owned, active Jeran zone containing the point answers true. Exceptions count
        /// as false.
        /// </summary>
        public static bool PointInOwnerJeran(long ownerPid, Vector3 worldPos)
        {
            try
            {
                foreach (RuneOfJeran.GrowthZone z in RuneOfJeran.GrowthZone.s_all)
                {
                    if (z == null || !z.IsActive || z.IsDispelling) continue;
                    if (z.OwnerPid != ownerPid) continue;
                    if (z.ContainsPoint(worldPos)) return true;
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaSynergy.PointInOwnerJeran#1", e);
            }
            return false;
        }

        /// <summary>Spends Tiwaz pool from the owner's seal zone under the summon for war-mark. Returns false if unaffordable.</summary>
        public static bool TrySpendOwnerTiwazForWarMark(long ownerPid, Vector3 worldPos)
        {
            // A negative price counts as 0, and an unbound entry defaults to 12. A price of 0.01
            // or less succeeds at once, without an owner or a zone.
            float need = HagalazTiwazWarMarkEitr != null ? Mathf.Max(0f, HagalazTiwazWarMarkEitr.Value) : 12f;
            if (need <= 0.01f) return true;
            if (ownerPid == 0L) return false;
            try
            {
                RuneOfTiwaz.SealZone pay = null;
                float best = -1f;
                // Among the owner's active zones that contain the point, the one with the most
                // poured eitr pays.
                foreach (RuneOfTiwaz.SealZone z in RuneOfTiwaz.SealZone.s_all)
                {
                    if (z == null || !z.IsActive || z.IsDispelling) continue;
                    if (z.OwnerPid != ownerPid) continue;
                    if (!z.ContainsPoint(worldPos)) continue;
                    if (z.PouredEitr > best) { best = z.PouredEitr; pay = z; }
                }
                if (pay == null) return false;
                // Allows 0.01 of slack. With a price of 12, a pool of 11.995 still pays and is set
                // to 0, not below.
                if (pay.PouredEitr < need - 0.01f) return false;
                pay.SetPouredLocal(Mathf.Max(0f, pay.PouredEitr - need));
                return true;
            }
            catch (Exception e)
            {
                // Any exception counts as unaffordable, so no mark is granted.
                MagiaLog.Site("MagiaSynergy.L436", e);
                return false;
            }
        }

        /// <summary>Spends Jeran pool from owner's zone under the summon for nature-mark. Returns false if unaffordable.</summary>
        public static bool TrySpendOwnerJeranForNatureMark(long ownerPid, Vector3 worldPos)
        {
            // Jeran counterpart of the war-mark spend, with the same defaulting, zone choice and
            // 0.01 slack. The price is taken from the richest qualifying growth zone.
            float need = AlgizJeranNatureMarkEitr != null ? Mathf.Max(0f, AlgizJeranNatureMarkEitr.Value) : 12f;
            if (need <= 0.01f) return true;
            if (ownerPid == 0L) return false;
            try
            {
                RuneOfJeran.GrowthZone pay = null;
                float best = -1f;
                foreach (RuneOfJeran.GrowthZone z in RuneOfJeran.GrowthZone.s_all)
                {
                    if (z == null || !z.IsActive || z.IsDispelling) continue;
                    if (z.OwnerPid != ownerPid) continue;
                    if (!z.ContainsPoint(worldPos)) continue;
                    if (z.PouredEitr > best) { best = z.PouredEitr; pay = z; }
                }
                if (pay == null) return false;
                if (pay.PouredEitr < need - 0.01f) return false;
                pay.SetPouredLocal(Mathf.Max(0f, pay.PouredEitr - need));
                return true;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaSynergy.L465", e);
                return false;
            }
        }
    }
}
